using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using GTA.Native;

using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// Follow-up home invasion against an NPC the player already robbed.
    ///
    /// Mechanics:
    ///   1. Refused when the player is dead/missing, the victim is gone,
    ///      the wanted level is 3+, or the same victim was hit within the
    ///      per-victim cooldown.
    ///   2. Screen fades out; player and victim are moved to a home coord
    ///      picked by the victim's archetype (luxury / hood / middle).
    ///      The victim puts his hands up.
    ///   3. After the fade-in the player gets an archetype-based loot bonus.
    ///      10% chance the victim fights back.
    ///   4. Consequences: robbery heat, canon Robbery fact, possible
    ///      snitch / neighbor police call, and a witness post.
    ///
    /// Public API:
    ///   bool TryStart(Ped victim, int alreadyTakenAmount) — returns true if invasion started
    /// </summary>
    internal static class OtbHomeInvasion
    {
        public static bool Enabled = true;

        /// <summary>Tick time of the last invasion per victim handle, for the per-victim cooldown.</summary>
        private static readonly Dictionary<int, int> _alreadyInvadedAtMs = new Dictionary<int, int>();
        /// <summary>
        /// Five minutes of real tick time per victim handle.
        /// </summary>
        private const int PER_VICTIM_COOLDOWN_MS = 5 * 60 * 1000;

        /// <summary>Loot range by victim archetype keyword (first match wins).</summary>
        private static readonly Dictionary<string, (int minLoot, int maxLoot)> _lootByArchetype =
            new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase)
        {
            // wealthy
            { "luxury",       (8000, 25000) },
            { "wealthy",      (8000, 25000) },
            { "rich",         (8000, 25000) },
            { "business",     (4000, 15000) },
            { "office",       (4000, 15000) },
            { "suit",         (4000, 15000) },

            // beach / tourist
            { "tourist",      (1500, 6000) },
            { "beachgoer",    (800, 4000) },
            { "college",      (600, 3500) },

            // neutral_middle = LS standard, in-between
            { "civilian",     (1500, 8000) },
            { "middle",       (1500, 8000) },
            { "worker",       (1000, 5000) },

            // hood = pocket cash
            { "hood",         (200, 2500) },
            { "bum",          (50, 500) },
            { "junkie",       (50, 600) },
        };

        /// <summary>Home anchor coords by victim archetype.</summary>
        private static readonly Vector3[] HOMES_LUXURY = new Vector3[]
        {
            new Vector3(-804f,  173f, 76f),
            new Vector3(-700f,  590f, 138f),
            new Vector3(-1296f, 442f, 100f),
            new Vector3(-1666f, 72f , 64f )
        };
        /// <summary>
        /// The default for any archetype not matched as luxury or hood, including an empty label.
        /// </summary>
        private static readonly Vector3[] HOMES_MIDDLE = new Vector3[]
        {
            new Vector3(-150f, -1707f, 29f),
            new Vector3( 180f, -1925f, 27f),
            new Vector3(-995f, -1170f, 3f),
            new Vector3(-360f, -1547f, 27f),
            new Vector3( 888f, -1480f, 30f)
        };
        private static readonly Vector3[] HOMES_HOOD = new Vector3[]
        {
            new Vector3( 100f, -1925f, 21f),
            new Vector3( 140f, -1680f, 29f),
            new Vector3(-200f, -1455f, 31f),
            new Vector3( 452f, -1665f, 29f)
        };

        /// <summary>
        /// Relocate BOTH player + victim to the victim's home behind a fade,
        /// then award the loot and apply the consequences.
        ///
        /// `alreadyTakenAmount` = the cash the player already ran with in the
        /// first robbery; it is added to this loot for the reported total.
        /// </summary>
        public static bool TryStart(Ped victim, int alreadyTakenAmount)
        {
            if (!Enabled) return false;
            if (victim == null) return false;
            try
            {
                var p = LSL.player?.Character;
                // Each early refusal returns before the fade, so the screen is never left black.
                if (p == null || !p.Exists() || p.IsDead) { try { UI.Notify("~r~Can't invade right now.~s~"); } catch { } return false; }
                if (!victim.Exists() || victim.IsDead) { try { UI.Notify("~y~He's already gone or dead.~s~"); } catch { } return false; }

                // ~~ Wanted gate — no running with covers on your tail. ~~
                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { }
                // Level 3 and up refuses the invasion; 1 and 2 are allowed.
                if (wanted >= 3)
                {
                    try { UI.Notify("~r~Cops on you heavy.~s~ Lose 'em before pulling this."); } catch { }
                    return false;
                }

                // Keyed by entity handle, which the game can reuse for a different ped later.
                int key = victim.Handle;
                int nowMs = Environment.TickCount;
                // ~~ Per-victim cooldown — no two invasions on same dude back-to-back. ~~
                if (_alreadyInvadedAtMs.TryGetValue(key, out int lastTime)
                    && (nowMs - lastTime) < PER_VICTIM_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Already hit his crib.~s~"); } catch { }
                    return false;
                }

                // ~~ Pick home destination by victim archetype. ~~
                string arch = "";
                try { arch = (OtbMaterialistic.GetArchetypeLabel(victim) ?? "").ToLowerInvariant(); } catch { }
                Vector3 home = PickHomeFor(arch);

                Vector3 destPlayer = home;                      // dude's front door
                // Offset 1.2 m along X so the two peds are not spawned on top of each other.
                Vector3 destVictim = home + new Vector3(1.2f, 0f, 0f); // he's next to me meanwhile

                // ~~ Pick the cash bonus for THIS invade (ranges by
                //    archetype). Lives outside the lambda so it's
                //    computed once + captured cleanly. ~~
                var (minLoot, maxLoot) = LootRangeFor(arch);
                // The upper bound of Random.Next is exclusive, so +1 makes maxLoot reachable; e.g.
                // (200, 2500) gives 200 to 2500 inclusive.
                int loot = new Random().Next(minLoot, maxLoot + 1);

                // ~~ Victim's nickname for notifications + crash trail. ~~
                string victimNick = "the dude";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(victim);
                    if (rec != null && !string.IsNullOrEmpty(rec.AssignedName)) victimNick = rec.AssignedName;
                }
                catch { }

                try { UI.Notify("~y~Forcing " + victimNick + " back to his place...~s~"); } catch { }

                // ~~ Fade out, teleport while the screen is black, then loot after the fade-in. ~~
                string victimNickC = victimNick;
                // The reported total is fixed now, before the loot is actually paid out after the
                // fades.
                int totalTakenC = alreadyTakenAmount + loot;
                string archC = arch;
                // Handles are captured instead of the Ped objects so the delayed callback can
                // re-resolve them and check they still exist.
                int playerHandle = p.Handle;
                int victimHandle = victim.Handle;
                // A 1.5 s fade, so the 2 s delay below teleports only after the screen is fully
                // black.
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 1500); } catch { }

                // Phase A: at 2 s, with the fade fully opaque, do the teleport.
                OtbMainThread.ScheduleIn(2000, () =>
                {
                    try
                    {
                        var pp = Entity.FromHandle(playerHandle) as Ped;
                        var pv = Entity.FromHandle(victimHandle) as Ped;
                        if (pp == null || !pp.Exists())
                        {
                            // Without the player the invasion is dropped, but the fade is still
                            // undone so the screen does not stay black.
                            try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1000); } catch { }
                            return;
                        }
                        // Vehicle eject is fine inside the fade.
                        try { if (pp.IsInVehicle()) Function.Call(Hash.TASK_LEAVE_VEHICLE, pp, 0, 0); } catch { }
                        try { pp.Position = destPlayer; } catch { }
                        try { pp.Heading = 90f; } catch { }
                        // A dead or missing victim is not moved, but the player is still
                        // teleported and still gets the loot.
                        if (pv != null && pv.Exists() && !pv.IsDead)
                        {
                            try { pv.Position = destVictim; } catch { }
                            try { pv.Heading = 270f; } catch { }
                            try { pv.Task.ClearAll(); } catch { }
                            try { pv.Task.HandsUp(60000); } catch { }
                        }
                        try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1500); } catch { }

                        // Phase B: after the fade-in completes, do the
                        // loot + reaction work.
                        OtbMainThread.ScheduleIn(2500, () =>
                        {
                            try
                            {
                                int curBank = 0;
                                try { curBank = Game.Player.Money; } catch { }
                                // Money is re-read at payout so spending made during the fades is
                                // kept.
                                try { Game.Player.Money = curBank + loot; } catch { }
                                try { UI.Notify("~g~+$" + loot + "~s~ from " + victimNickC + "'s stash."); } catch { }

                                // 10% chance dude fights back when reality
                                // sets in.
                                bool dudeAttacks = (new Random().Next(100) < 10);
                                if (dudeAttacks && pv != null && pv.Exists() && !pv.IsDead)
                                {
                                    try { pv.Task.ClearAll(); } catch { }
                                    try { pv.Task.FightAgainst(pp); } catch { }
                                    try { UI.Notify("~r~" + victimNickC + " is making a move.~s~"); } catch { }
                                }

                                // Consequences run even when the victim is gone, with a null or
                                // dead victim.
                                ApplyConsequences(pp, pv, victimNickC, totalTakenC, archC);
                            }
                            catch (Exception ex) { try { OtbCrashTrail.Log("HomeInvasion.loot.ex", ex.Message); } catch { } }
                        });
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("HomeInvasion.fade.ex", ex.Message); } catch { }
                        // Fade-in even on failure so the UI doesn't hang black.
                        try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1000); } catch { }
                    }
                });

                // The cooldown is recorded when the schedule is set, not when the teleport runs,
                // so a failed teleport still uses up the cooldown.
                _alreadyInvadedAtMs[key] = nowMs;
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("HomeInvasion.ex", ex.Message); } catch { }
                // Undoes a fade-out that may already have started before the exception.
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1000); } catch { }
                return false;
            }
        }

        private static Vector3 PickHomeFor(string archetype)
        {
            var rng = new Random();
            // Unlike the loot table, "wealth" here also matches "wealthy", and "broke" picks hood
            // homes although it has no loot entry.
            if (archetype.Contains("luxury") || archetype.Contains("wealth") || archetype.Contains("rich") || archetype.Contains("business") || archetype.Contains("suit"))
                return HOMES_LUXURY[rng.Next(HOMES_LUXURY.Length)];
            else if (archetype.Contains("hood") || archetype.Contains("broke") || archetype.Contains("bum") || archetype.Contains("junkie"))
                return HOMES_HOOD[rng.Next(HOMES_HOOD.Length)];
            else
                return HOMES_MIDDLE[rng.Next(HOMES_MIDDLE.Length)];
        }

        private static (int min, int max) LootRangeFor(string archetype)
        {
            try
            {
                foreach (var kv in _lootByArchetype)
                {
                    if (archetype.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    return kv.Value;
                }
            }
            catch { }
            // The same range as the middle/civilian entries, used when no keyword matches or the
            // label is empty.
            return (1500, 8000);
        }

        /// <summary>
        /// Aftermath of a successful invasion: robbery heat, canonical
        /// Robbery fact, possible snitch call, witness post and neighbor
        /// police call. Wanted levels set here never exceed 2.
        /// </summary>
        private static void ApplyConsequences(Ped player, Ped victim, string nick,
                                              int totalTaken, string archetype)
        {
            try
            {
                // ~~ Robbery heat, noted twice for the repeat crime. ~~
                try { OtbPlayerProfile.NoteRobbery(); } catch { }
                // Called twice so one invasion counts as two robberies toward the profile's heat.
                try { OtbPlayerProfile.NoteRobbery(); } catch { } // 2nd bump = 2-crime heat
                // ~~ Canonical Robbery fact ~~
                try
                {
                    var cc = player.Position;
                    string zn = "";
                    try { zn = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(cc) ?? ""; } catch { }
                    OtbCanon.Publish(OtbCanon.FactKind.Robbery, "@you", "", "", zn, cc,
                        "Player ran a home invasion on " + nick + " for $" + totalTaken + "." +
                        (string.IsNullOrEmpty(zn) ? "" : (" " + zn + " heard about it.")), null);
                }
                catch { }

                // ~~ Possible snitch: 30% chance the wanted level is raised to 2
                //    5-10 min later (only if it is below 2 by then). ~~
                int playerHandle = player.Handle;
                var rng = new Random();
                // One rng drives all three consequence rolls, so they are independent draws from a
                // single sequence.
                if (rng.Next(100) < 30)
                {
                    // Next(6) gives 0 to 5, so the delay is 5 to 10 whole minutes.
                    int heatDelayMs = (5 + rng.Next(6)) * 60 * 1000; // 5-10 min
                    OtbMainThread.ScheduleIn(heatDelayMs, () =>
                    {
                        try
                        {
                            int cur = 0;
                            try { cur = Game.Player.WantedLevel; } catch { }
                            // Only raises the level, never lowers an existing level of 2 or
                            // higher.
                            if (cur < 2)
                            {
                                try { Game.Player.WantedLevel = 2; } catch { }
                                try { UI.Notify("~r~" + nick + " snitched.~s~ Cops know your face."); } catch { }
                            }
                        }
                        catch { }
                    });
                }

                // ~~ Witness post: fires in 60% of cases after 1-4 min. ~~
                if (rng.Next(100) < 60)
                {
                    int tweetDelay = 60000 + rng.Next(180000); // 1-4 min
                    string nickC = nick;
                    int amountC = totalTaken;
                    // Runs on a thread-pool task, not the main-thread scheduler, so it must not
                    // touch game entities; only strings and numbers captured here are used.
                    Task.Run(async () =>
                    {
                        try { await Task.Delay(tweetDelay); } catch { }
                        try
                        {
                            string body = "some dude pushed up on " + nickC + " AT HIS HOUSE today and ran off w $" + amountC + ". sick world we live in.";
                            // The handle number comes from the shared rng after the delay, on a
                            // background thread.
                            OtbTwitterFeed.Post(
                                "@ls_alert_" + rng.Next(100, 9999),
                                "Witness", body, "Civilian",
                                "", "",
                                true, false,
                                "", null, false, false);
                        }
                        catch { }
                    });
                }

                // ~~ Neighbor detection. Every other live NPC within 35 m
                //    counts as a witness and raises the chance of a
                //    1-star police call. ~~
                try
                {
                    var nearby = World.GetNearbyPeds(player, 35f);
                    int hotCount = 0;
                    if (nearby != null)
                    {
                        foreach (var npc in nearby)
                        {
                            if (npc == null) continue;
                            try
                            {
                                if (!npc.Exists() || npc.IsDead) continue;
                                if (npc.IsPlayer) continue;
                                // The victim is excluded so he does not count as his own
                                // neighbour.
                                if (victim != null && npc.Handle == victim.Handle) continue;
                                hotCount++;
                            }
                            catch { }
                        }
                    }
                    if (hotCount > 0)
                    {
                        try { UI.Notify("~o~" + hotCount + " neighbor(s) saw you.~s~ Word spreads."); } catch { }
                        // ~15% per nearby neighbor — at 5 neighbors that's a 75% hit,
                        // at 1 it's 15%. Keeps single-witness scenes sane.
                        int roll = rng.Next(100);
                        // For example 3 neighbours gives roll < 45, a 45% chance; 7 or more makes
                        // it certain.
                        if (roll < (hotCount * 15))
                        {
                            // 45s LSPD response: fast enough that the player
                            // gets cause-and-effect feedback, slow enough that
                            // the crime already feels 'done' before cops roll.
                            int hatchDelay = 45 * 1000;
                            OtbMainThread.ScheduleIn(hatchDelay, () =>
                            {
                                try
                                {
                                    int cur = 0;
                                    try { cur = Game.Player.WantedLevel; } catch { }
                                    // Only sets 1 star when the player has no wanted level, so it
                                    // never lowers a level set by the snitch call.
                                    if (cur < 1)
                                    {
                                        try { Game.Player.WantedLevel = 1; } catch { }
                                        try { UI.Notify("~r~Neighbor called LSPD.~s~"); } catch { }
                                    }
                                }
                                catch { }
                            });
                        }
                    }
                }
                catch { }

                // ~~ Crash trail entry for last-minute debug ~~
                try { OtbCrashTrail.Log("HomeInvasion.consequences", "victim=" + nick + " loot=$" + totalTaken + " archetype=" + archetype); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("HomeInvasion.consequences.ex", ex.Message); } catch { }
            }
        }

        /// <summary>Diag string: victims already invaded.</summary>
        public static string DiagSummary()
        {
            try
            {
                // Counts every victim ever recorded; entries are never removed, even after the
                // cooldown ends.
                return "victims=" + _alreadyInvadedAtMs.Count.ToString();
            }
            catch { return "?"; }
        }
    }
}
