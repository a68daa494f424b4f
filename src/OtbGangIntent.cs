/*
 * Takes over a hostile gang ped and, from the gang's grudge, decides whether he hunts the player
 * with a pistol or walks up for a face-to-face confrontation. Register and TryStartAgreedFade
 * prepare the ped, record him in the shared handle-to-expiry table and build an OppState. Tick
 * then queues a callback every POLL_MS on OtbMainThread that reads distance, line of sight and
 * player aggression, and moves that state between phases. Engage and BackOff retask the ped
 * without queuing another poll, so polling ends there. EngageFists calls Tick again, so a fist
 * fight keeps polling and can still turn into gunplay.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static class OtbGangIntent
    {
        private const uint WEAPON_PISTOL = 453432689;
        /// <summary>
        /// Together these cap polling at 160 × 320 = 51200 ms, about 51 seconds; MarkManaged builds
        /// its expiry window from the same figure.
        /// </summary>
        private const int POLL_MS = 160;
        private const int MAX_POLLS = 320;
        private const float CONFRONT_RANGE = 6.5f;
        private const float LETHAL_LOS_RANGE = 30f;
        private const int CONFRONT_HOLD_MS = 12000;
        private const float CONFRONT_LEAVE_DIST = 40f;
        private const double CONFRONT_POPOFF_CHANCE = 0.35;

        public static bool Enabled = true;
        /// <summary>
        /// Compared against the absolute grudge value in DecideIntent, so a strong grudge of either
        /// sign selects the lethal path.
        /// </summary>
        public static int LethalGrudge = 60;

        private static readonly string[] _confrontLines = new string[]
        {
            "The fuck you doin round here?",
            "You got a lotta nerve showin your face.",
            "You know what you did. Don't play stupid.",
            "We been lookin for you, fool.",
            "You really thought it was sweet?",
            "Run me my respect or catch the fade.",
            "Yeah it's you. We ain't forget.",
            "You owe us, and you know it.",
            "Talk that same talk now, tough guy."
        };

        private static readonly string[] _lethalLines = new string[]
        {
            "No more talkin. You done.",
            "This for my homie.",
            "Caught you slippin.",
            "You been marked, fool.",
            "Should'a stayed off the block."
        };

        private static readonly Random rng = new Random();
        /// <summary>
        /// Maps a ped handle to the Game.GameTime after which IsManaged stops reporting him as
        /// controlled here; shared by every opp this class handles.
        /// </summary>
        private static readonly Dictionary<int, int> _managedUntil = new Dictionary<int, int>();

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            // Each read has its own try, so a bad or missing entry leaves that setting at its
            // current value and the other setting still loads.
            try { Enabled = ini.GetValue<bool>("GANG_INTENT", "ENABLED", true); } catch { }
            try { LethalGrudge = ini.GetValue<int>("GANG_INTENT", "LETHAL_GRUDGE", 60); } catch { }
        }

        public enum Intent
        {
            Confront,
            Lethal
        }

        private enum Phase
        {
            Lurk,
            Confront,
            Fade,
            Engaged,
            BackOff
        }

        public static Intent DecideIntent(string gang)
        {
            int grudge = 0;
            // If the grudge lookup throws, grudge stays 0 and the result is Confront unless
            // LethalGrudge is 0 or less.
            try { grudge = OtbFactionGrudges.GetGrudge(gang); } catch { }
            // Example with the default threshold of 60: a grudge of -75 gives 75 ≥ 60 and Lethal,
            // while 40 gives Confront.
            return Math.Abs(grudge) >= LethalGrudge ? Intent.Lethal : Intent.Confront;
        }

        public static bool IsManaged(int handle)
        {
            try
            {
                int until;
                if (_managedUntil.TryGetValue(handle, out until))
                {
                    // Expired entries are removed here when queried, so the table does not depend
                    // only on the pruning in MarkManaged.
                    if (Game.GameTime < until) return true;
                    _managedUntil.Remove(handle);
                }
            }
            catch { }
            return false;
        }

        private static void MarkManaged(Ped opp)
        {
            try
            {
                int handle = opp.Handle;
                // 51200 is MAX_POLLS × POLL_MS, the longest the poll can run; the extra 3000 ms
                // keeps the ped marked slightly past the final poll.
                _managedUntil[handle] = Game.GameTime + 51200 + 3000;
                // Pruning runs only once the table holds more than 128 entries and drops entries
                // already expired, so live marks are kept.
                if (_managedUntil.Count > 128)
                {
                    int now = Game.GameTime;
                    var dead = new List<int>();
                    foreach (var kv in _managedUntil)
                        if (now >= kv.Value) dead.Add(kv.Key);
                    foreach (var d in dead) _managedUntil.Remove(d);
                }
            }
            catch { }
        }

        public static Intent Register(Ped opp, string gang, Vector3 lastKnownPlayerPos)
        {
            // Starts as Lethal so that every early fallback path reports the same intent that
            // FallbackEngage acts on: armed combat.
            Intent decided = Intent.Lethal;
            try
            {
                if (!Enabled || opp == null || !opp.Exists() || opp.IsDead)
                {
                    FallbackEngage(opp);
                    return decided;
                }
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists())
                {
                    FallbackEngage(opp);
                    return decided;
                }

                decided = DecideIntent(gang);
                // Marked before any retasking, so IsManaged is already true while the ped is being
                // reconfigured.
                MarkManaged(opp);

                try { OtbThreatTier.Apply(opp, OtbThreatTier.Tier.GangSeasoned); } catch { }
                // Clears whatever the ped was doing, so the go-to task below is not queued behind
                // an earlier task.
                try { opp.Task.ClearAllImmediately(); } catch { }

                if (decided == Intent.Lethal)
                {
                    try { Function.Call(Hash.GIVE_WEAPON_TO_PED, opp, WEAPON_PISTOL, 200, false, true); } catch { }
                }
                else
                {
                    // For a confrontation, weapon switching is locked and the given weapon is
                    // forced, so the ped cannot draw the pistol until Engage turns switching back
                    // on.
                    try { Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, opp, false); } catch { }
                    try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, opp, 2725352035u, true); } catch { }
                }

                Vector3 toward = lastKnownPlayerPos;
                // Sends the ped toward where the player was last seen, not the player's current
                // spot; the lethal branch of Tick later redirects him once.
                try { Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, opp, toward.X, toward.Y, toward.Z, 2.0f, 0, 0, 0, 0); } catch { }

                var st = new OppState
                {
                    Opp = opp.Handle,
                    Player = player.Handle,
                    Gang = gang,
                    Intent = decided,
                    LastKnown = toward,
                    StartMs = Environment.TickCount,
                    PhaseMs = Environment.TickCount
                };

                // Starts the poll loop and returns at once; every later decision happens in
                // scheduled callbacks.
                Tick(st);
            }
            catch
            {
                try { FallbackEngage(opp); } catch { }
            }
            return decided;
        }

        public static bool TryStartAgreedFade(Ped opp, string gang = "")
        {
            try
            {
                if (opp == null || !opp.Exists() || opp.IsDead) return false;
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return false;
                try { if (LsFunctions.IsPolice(opp)) return false; } catch { }

                // When no gang name is passed in, it is taken from the ped's gang profile; any
                // failure there falls through to the "Opp" label below.
                if (string.IsNullOrWhiteSpace(gang))
                {
                    try
                    {
                        var prof = PremiumNightlife.GetGangProfile(opp);
                        if (prof != null) gang = prof.Name ?? "";
                    }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(gang)) gang = "Opp";

                MarkManaged(opp);
                try { OtbThreatTier.Apply(opp, OtbThreatTier.Tier.GangSeasoned); } catch { }
                try { opp.BlockPermanentEvents = false; } catch { }
                try { opp.Task.ClearAllImmediately(); } catch { }

                try { Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, opp, false); } catch { }
                try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, opp, 2725352035u, true); } catch { }
                try { OtbFactionRel.MakeCopHuntedAttacker(opp); } catch { }

                // Phase is set to Confront here, but EngageFists immediately replaces it with
                // Fade. CalledOut is true, so this ped is never cursed out a second time through
                // the Lurk path.
                var st = new OppState
                {
                    Opp = opp.Handle,
                    Player = player.Handle,
                    Gang = gang,
                    Intent = Intent.Confront,
                    Phase = Phase.Confront,
                    LastKnown = player.Position,
                    StartMs = Environment.TickCount,
                    PhaseMs = Environment.TickCount,
                    CalledOut = true
                };
                EngageFists(opp, player, st);

                try { UI.Notify("~r~Fade accepted.~s~ Hands only unless somebody draws."); } catch { }
                try { OtbCrashTrail.Log("GangIntent.agreedFade", gang + " h=" + opp.Handle); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("GangIntent.agreedFade.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Per-opp state captured by the scheduled callbacks; it stores entity handles and turns
        /// them back into peds on each poll.
        /// </summary>
        private sealed class OppState
        {
            public int Opp;
            public int Player;
            public string Gang;
            public Intent Intent;
            public Phase Phase = Phase.Lurk;
            public Vector3 LastKnown;
            public int StartMs;
            /// <summary>
            /// Set from Environment.TickCount and compared only with it in Tick; Game.GameTime is a
            /// separate clock used for the managed table.
            /// </summary>
            public int PhaseMs;
            public int Polls;
            public bool CalledOut;
            /// <summary>
            /// Ensures the one-time redirect from the last known position to the player's live
            /// position happens at most once.
            /// </summary>
            public bool PushedToCurrent;
            /// <summary>
            /// Ensures the respect penalty for walking away is applied at most once.
            /// </summary>
            public bool DuckPenalized;
        }

        private static void Tick(OppState st)
        {
            if (st == null) return;
            // Polls is incremented before scheduling, so callbacks see values 1 through 321; a
            // call made with Polls already above 320 schedules nothing and the ped stays marked
            // until his entry expires.
            if (st.Polls++ > MAX_POLLS) return; // give up, leave him managed

            OtbMainThread.ScheduleIn(POLL_MS, () =>
            {
                try
                {
                    Ped opp = Entity.FromHandle(st.Opp) as Ped;
                    Ped player = Entity.FromHandle(st.Player) as Ped;
                    // Each of these early returns queues no further poll, so a missing or dead ped
                    // or player, or an engaged opp, ends the loop.
                    if (opp == null || player == null) return;
                    if (!opp.Exists() || !player.Exists()) return;
                    if (opp.IsDead || player.IsDead) return;
                    if (st.Phase == Phase.Engaged) return;

                    Vector3 oppPos = opp.Position;
                    Vector3 playerPos = player.Position;
                    float dist = oppPos.DistanceTo(playerPos);
                    bool oppSees = false;
                    try { oppSees = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, opp, player, 17); } catch { }

                    bool playerStrikes = false;
                    try
                    {
                        // Shooting, or aiming from within 28 m, counts as the player starting the
                        // fight whatever the intent or phase.
                        playerStrikes = (player.IsShooting || Game.Player.IsAiming) && dist < 28f;
                    }
                    catch { }

                    // During a fist fight, only a gun threat from the player escalates to armed
                    // combat; anything else just keeps polling.
                    if (st.Phase == Phase.Fade)
                    {
                        if (playerStrikes) { Engage(opp, player, st, callout: false); return; }
                        Tick(st);
                        return;
                    }

                    // universal triggers that preempt the intent choice
                    bool oppHit = false;
                    try { oppHit = opp.HasBeenDamagedBy(player); } catch { }
                    // Gunplay escalates straight to armed combat. Otherwise, a hit from the player
                    // turns a lethal opp into a shooter and a confronting opp into a fist fighter.
                    if (playerStrikes) { Engage(opp, player, st, callout: false); return; }
                    if (oppHit)
                    {
                        if (st.Intent == Intent.Lethal) Engage(opp, player, st, callout: false);
                        else EngageFists(opp, player, st);
                        return;
                    }
                    if (st.Phase == Phase.BackOff)
                    {
                        Tick(st);
                        return;
                    }

                    if (st.Intent == Intent.Lethal)
                    {
                        // serious grudge: press the search, shoot on sight of the player
                        if (oppSees && dist <= LETHAL_LOS_RANGE) { Engage(opp, player, st, callout: true); return; }
                        // The hunt timeout fires on the callback where Polls reaches 317, about
                        // 317 × 160 = 50720 ms in, just before the cap, so a lethal opp attacks
                        // rather than quietly timing out.
                        if (st.Polls >= (MAX_POLLS - 3)) { Engage(opp, player, st, callout: true); return; } // hunt timeout
                        // Redirects once, when the opp reaches within 7 m of the last known spot
                        // or after 60 polls (about 9.6 s) without seeing the player.
                        if (!st.PushedToCurrent && (oppPos.DistanceTo(st.LastKnown) < 7f || st.Polls > 60) && !oppSees)
                        {
                            st.PushedToCurrent = true;
                            try { Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, opp, playerPos.X, playerPos.Y, playerPos.Z, 2.0f, 0, 0, 0, 0); } catch { }
                        }
                        Tick(st);
                        return;
                    }

                    // confrontation intent: lurk, approach, curse out, then one of two verdicts
                    if (st.Phase == Phase.Lurk)
                    {
                        // Moves to Confront only when the opp is within 6.5 m and has line of
                        // sight; otherwise the follow task is reissued on every poll.
                        if (dist <= CONFRONT_RANGE && oppSees)
                        {
                            st.Phase = Phase.Confront;
                            st.PhaseMs = Environment.TickCount;
                            try { opp.Task.LookAt(player, 9000); } catch { }
                            if (!st.CalledOut)
                            {
                                st.CalledOut = true;
                                CurseOut(opp, st.Gang);
                            }
                        }
                        else
                        {
                            // Follows at a 2.4 m offset from the player, keeping the opp at
                            // talking distance rather than in contact.
                            try { opp.Task.GoTo(player, new Vector3(0f, 2.4f, 0f), CONFRONT_HOLD_MS); } catch { }
                        }
                        Tick(st);
                        return;
                    }

                    if (st.Phase == Phase.Confront)
                    {
                        // Past 40 m, the player counts as having walked away; after BackOff no
                        // further poll is queued.
                        if (dist > CONFRONT_LEAVE_DIST)
                        {
                            // player walked away without choosing, that is a duck
                            if (!st.DuckPenalized)
                            {
                                st.DuckPenalized = true;
                                try { OtbTwitterFeed.OnGangDuck(st.Gang, opp); } catch { }
                                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Respect, -5, "ducked " + st.Gang + " fade"); } catch { }
                                try { UI.Notify("~o~You ducked " + st.Gang + ".~s~ Respect dropped. The block heard."); } catch { }
                            }
                            BackOff(opp, st);
                            return;
                        }
                        // PhaseMs was set on entering Confront, so this fires 12 s after the opp
                        // got in range.
                        if ((Environment.TickCount - st.PhaseMs) > CONFRONT_HOLD_MS)
                        {
                            // he kept jawing and never got an answer, small chance of a scuffle
                            if (rng.NextDouble() < CONFRONT_POPOFF_CHANCE) EngageFists(opp, player, st);
                            else BackOff(opp, st);
                            return;
                        }
                        // Follows again only if the player drifts past 8 m, so the ped does not
                        // jitter around while close.
                        try { if (dist > 8f) opp.Task.GoTo(player, new Vector3(0f, 2.0f, 0f), 6000); } catch { }
                        Tick(st);
                        return;
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Turns the opp into an armed attacker. Setting Phase.Engaged and not calling Tick ends
        /// the poll loop for this ped.
        /// </summary>
        private static void Engage(Ped opp, Ped player, OppState st, bool callout)
        {
            st.Phase = Phase.Engaged;
            // Undoes the weapon lock set for confrontations, so the pistol given next can actually
            // be drawn.
            try { Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, opp, true); } catch { }
            try { Function.Call(Hash.GIVE_WEAPON_TO_PED, opp, WEAPON_PISTOL, 200, false, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, opp, 5, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, opp, 46, false); } catch { }
            try { OtbFactionRel.MakeCopHuntedAttacker(opp); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, opp, 2); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, opp, 2); } catch { }
            try { opp.Task.Combat(player, (TaskCombatFlags)0, (TaskThreatResponseFlags)16); } catch { }
            if (callout) { try { CurseOut(opp, st.Gang, lethal: true); } catch { } }
        }

        private static void EngageFists(Ped opp, Ped player, OppState st)
        {
            // Puts the opp into unarmed combat and keeps polling through Tick, so the Fade branch
            // can still escalate to Engage if the player draws.
            st.Phase = Phase.Fade;
            // The same lock and forced weapon as in Register, so the fist fight stays unarmed.
            try { Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, opp, false); } catch { }
            try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, opp, 2725352035u, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, opp, 5, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, opp, 46, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, opp, 2); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, opp, 3); } catch { }
            // Close combat range and a different movement style than Engage, so the ped closes in
            // instead of keeping distance.
            try { Function.Call(Hash.SET_PED_COMBAT_RANGE, opp, 0); } catch { }
            try { opp.Task.Combat(player, (TaskCombatFlags)0, (TaskThreatResponseFlags)16); } catch { }
            try { CurseOut(opp, st.Gang); } catch { }
            Tick(st);
        }

        private static void BackOff(Ped opp, OppState st)
        {
            // Clears the opp's tasks and lets him wander off. No Tick is queued, so the poll loop
            // ends and the managed mark simply expires.
            st.Phase = Phase.BackOff;
            try { opp.Task.ClearAll(); } catch { }
            try { opp.Task.WanderAround(); } catch { }
            try { OtbCrashTrail.Log("GangIntent.backoff", st.Gang ?? ""); } catch { }
        }

        private static void CurseOut(Ped opp, string gang, bool lethal = false)
        {
            try
            {
                // Lethal callouts draw from the short threat list; every other callout draws from
                // the confrontation taunts.
                string[] lines = lethal ? _lethalLines : _confrontLines;
                string line = lines[rng.Next(lines.Length)];
                string who = string.IsNullOrWhiteSpace(gang) ? "Opp" : gang;
                // Shows the line as a subtitle for 4000 ms, labelled with the gang name or "Opp"
                // when the name is blank.
                try { GTA.UI.Screen.ShowSubtitle("~r~" + who + "~s~: \"" + line + "\"", 4000); } catch { }
                try { PremiumLiveDialog.PublicSpeakAsPed(opp, line); } catch { }
                try { OtbCrashTrail.Log("GangIntent.curseout", (lethal ? "lethal " : "confront ") + who + ": " + line); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Used when the full setup cannot run: it arms the ped and orders plain combat with no
        /// polling. It does not check whether the ped is dead.
        /// </summary>
        private static void FallbackEngage(Ped opp)
        {
            try
            {
                if (opp == null || !opp.Exists()) return;
                Ped player = LSL.player?.Character;
                if (player == null) return;
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, opp, WEAPON_PISTOL, 200, false, true); } catch { }
                try { opp.Task.Combat(player, (TaskCombatFlags)0, (TaskThreatResponseFlags)16); } catch { }
            }
            catch { }
        }
    }
}
