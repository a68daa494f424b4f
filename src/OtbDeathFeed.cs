/*
 * Watches the player ped on each tick and, on the tick it first reads as dead, records the
 * killer's gang against the death zone and then runs a paced cascade of feed posts and a family
 * DM. OnTick does the edge detection and cooldown on the script thread and calls
 * RecordLossToKiller before FireDeathCoverage. FireDeathCoverage shows one notification, then
 * hands RunBurst to a thread-pool task, whose sleeps between posts do not stall the tick. Nearly
 * every outside call has its own catch, so a failing step skips only itself.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// DEATH DETECTION + "ALL SIDES.EXE" COVERAGE.
    ///   When the player dies in-game, fires a BURST of coverage:
    ///     1. @LSNewsDesk — "BREAKING: [HANDLE] killed in Los Santos"
    ///     2. Rival gang accounts — taunts
    ///     3. Allied accounts — mourning posts
    ///     4. @DrillScene_LS — "FINAL: ... confirmed bodies. RIP."
    ///     5. Player family member sends death DM (Mama devastated)
    ///   Each post arrives in TIMED BURSTS so player sees the cascade
    ///   unfold like ALL SIDES.EXE flooding them with coverage.
    /// </summary>
    internal static class OtbDeathFeed
    {
        public static bool Enabled = true;
        /// <summary>
        /// Edge flag: coverage is considered only on a not-dead to dead change, so a body that
        /// stays dead for many ticks triggers at most once.
        /// </summary>
        private static bool _wasDeadLastFrame = false;
        private static int _lastDeathAtMs = 0;
        /// <summary>
        /// Worked example: coverage at 10000 ms, next death at 35000 gives 25000, not over 30000,
        /// so it is skipped; a death at 40001 fires.
        /// </summary>
        private const int DEATH_COOLDOWN_MS = 30000; // 30s between coverage bursts
        /// <summary>
        /// Shared with RunBurst, which draws from it on the background task.
        /// </summary>
        private static readonly Random rng = new Random();

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // A null player wrapper or character ends the tick without touching the edge flag.
                Ped player = LSL.player?.Character;
                if (player == null) return;
                bool exists = false;
                // A throwing Exists() counts as missing, and that early return also leaves
                // _wasDeadLastFrame at its previous value.
                try { exists = player.Exists(); } catch {}
                if (!exists) return;

                bool isDead = false;
                // If IsDead throws, the tick reads as alive and clears the edge flag, so the next
                // dead reading counts as a fresh death, still subject to the cooldown.
                try { isDead = player.IsDead; } catch {}

                int now = Environment.TickCount;
                if (isDead && !_wasDeadLastFrame)
                {
                    // Player just died
                    if (_lastDeathAtMs == 0 || now - _lastDeathAtMs > DEATH_COOLDOWN_MS)
                    {
                        // Stamped before the loss record and coverage, so the cooldown holds even
                        // if either of them throws.
                        _lastDeathAtMs = now;
                        // derive WHO killed the player + record the loss
                        //           BEFORE coverage fires.
                        try { RecordLossToKiller(player); } catch {}
                        FireDeathCoverage();
                    }
                }
                // Updated even when the cooldown suppressed coverage, so a skipped death still
                // uses up its edge and cannot fire later while the ped stays dead.
                _wasDeadLastFrame = isDead;
            }
            catch {}
        }

        /// <summary>take the player's source of death; if it is a ped with
        /// a gang profile, record the loss against that gang in AdaptiveOppAI.</summary>
        private static void RecordLossToKiller(Ped player)
        {
            try
            {
                // Position is read first for the zone lookup; if it fails the zone is looked up at
                // the origin.
                Vector3 pPos = Vector3.Zero;
                try { pPos = player.Position; } catch {}

                int killer = 0;
                try { killer = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, player); } catch {}
                // Zero means no source of death, such as a fall, so no gang is credited.
                if (killer == 0) return;

                Entity ke = Entity.FromHandle(killer);
                // A vehicle or object as killer fails the cast and ends here; only peds are
                // credited.
                Ped kp = ke as Ped;
                if (kp == null || !kp.Exists()) return;

                string killerGang = "";
                try
                {
                    PremiumNightlife.GangProfile gp = PremiumNightlife.GetGangProfile(kp);
                    if (gp != null) killerGang = gp.Name;
                }
                catch {}

                // Killers without a gang profile, or with an empty name, leave no record and no
                // log line.
                if (string.IsNullOrEmpty(killerGang)) return;

                string zoneName = "";
                // A failed zone lookup keeps the empty name, and the fight is still recorded.
                try { zoneName = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pPos.X, pPos.Y, pPos.Z); } catch {}

                // Record loss snapshot
                try { OtbAdaptiveOppAI.RecordFight(killerGang, zoneName, OtbAdaptiveOppAI.FightOutcome.Loss); } catch {}
                try { OtbCrashTrail.Log("DeathFeed.loss", killerGang + " downed the player @" + zoneName); } catch {}
            }
            catch {}
        }

        private static void FireDeathCoverage()
        {
            int totalBodies = 0;
            // Either read throwing leaves the total at 0 rather than half-summed.
            try { totalBodies = OtbBodyCount.TotalGangKills + OtbBodyCount.CivilianKills; } catch {}
            string tier = "";
            try { tier = OtbPlayerRep.NotorietyTier; } catch {}
            // Only a null handle gets the fallback; an empty one passes through.
            string handle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";

            // Single notify on player side
            try { UI.Notify("~r~" + handle + " DROPPED~s~ — " + totalBodies.ToString() + " final bodies. Timeline reacting..."); } catch {}

            // Background coverage burst — paced so player sees the cascade unfold
            System.Threading.Tasks.Task.Run(() =>
            {
                try { RunBurst(handle, totalBodies, tier); }
                catch (Exception ex) { try { OtbCrashTrail.Log("DeathFeed.run.ex", ex.Message); } catch {} }
            });
        }

        /// <summary>
        /// Runs on a background thread and blocks it with sleeps: 1000 ms, then 600 to 1399 ms
        /// after each taunt and mourn post, then 800 ms. Three taunts and two mourns at about 1000
        /// ms each take roughly 6.8 s.
        /// </summary>
        private static void RunBurst(string handle, int totalBodies, string tier)
        {
            // (1) LS News Desk — first wave (immediate)
            try
            {
                string body = "BREAKING: " + handle + " killed in Los Santos. " +
                              "Suspected of " + totalBodies.ToString() + " murders this year, including high-profile drill scene targets. " +
                              "LSPD confirms identity. Multiple gangs taking credit.";
                OtbTwitterFeed.Post("@LSNewsDesk", "LS News Desk", body, "Civilian", "", "", false, false, "DF-NEWS", null, true, false);
                try { OtbPersonaVoice.RecordTweet("@LSNewsDesk", body); } catch {}
            }
            catch {}

            // 1s delay
            System.Threading.Thread.Sleep(1000);

            // (2) Rival gang accounts — taunts (2-4 posts)
            try
            {
                // Next(3) yields 0 to 2, so 2 to 4 taunts.
                int n = 2 + rng.Next(3);
                string[] rivals = new string[]
                {
                    "@trey_300", "@bg_demon_la", "@kdot_set", "@yung_glock_west", "@lil_chop_ofb", "@reek_dnf", "@cuzzo_300", "@spazz_demon"
                };
                // Tier and handle are spliced in when the array is built; {{H}}, {{N}} and {{P}}
                // are replaced per post below.
                string[] tauntTemplates = new string[]
                {
                    "WE GOT {{H}}! {{N}} bodies didn't save him. {{P}} WORK",
                    "{{H}} food. " + tier + " in life, casket in death. salute the shooters",
                    "told yall " + handle + " was sleep on us. caught him. {{N}} bodies wasn't enough",
                    "RIP {{H}} (rolling on the floor crying emoji absent). he ran outta lives",
                    "ya boy {{H}} just got dropped. the city slept good tonight",
                    "yall said {{H}} couldn't be touched. how that workin out"
                };
                for (int i = 0; i < n; i++)
                {
                    // Next(10, 99) excludes 99, giving suffixes 10 to 98; the same base may be
                    // picked twice in one burst.
                    string h = rivals[rng.Next(rivals.Length)] + rng.Next(10, 99).ToString();
                    // Drops the first character and swaps underscores: "@bg_demon_la42" becomes
                    // "bg demon la42".
                    string disp = h.Substring(1).Replace("_", " ");
                    // {{P}} is always replaced with "Ballas", whoever is taunting.
                    string body = tauntTemplates[rng.Next(tauntTemplates.Length)].Replace("{{H}}", handle).Replace("{{N}}", totalBodies.ToString()).Replace("{{P}}", "Ballas");
                    try
                    {
                        // Post ids carry the loop index, so ids differ within one burst but repeat
                        // across deaths.
                        OtbTwitterFeed.Post(h, disp, body, "GangYN", "", "", true, false, "DF-OPP-" + i.ToString(), null, false, false);
                        try { OtbPersonaVoice.RecordTweet(h, body); } catch {}
                    }
                    catch {}
                    System.Threading.Thread.Sleep(600 + rng.Next(800));
                }
            }
            catch {}

            // (3) Allied accounts — mourning posts (2-3 posts)
            try
            {
                // Next(2) yields 0 or 1, so 2 or 3 mourning posts.
                int n = 2 + rng.Next(2);
                string[] allies = new string[]
                {
                    "@twin_300", "@bigs_dnf", "@cuz_real", "@marlo_set", "@ace_west", "@trigga_la", "@loaf_blk"
                };
                // Fully built here with no placeholders; the emoji are followed by a variation
                // selector.
                string[] mournTemplates = new string[]
                {
                    "long live " + handle + ". real one. " + totalBodies.ToString() + " deep when he went out 🕊\uFE0F",
                    "they finally caught " + handle + ". took " + totalBodies.ToString() + " of em. salute the legend",
                    "we lost " + handle + " tonight. " + tier + " 4ever. on bro",
                    handle + " just got dropped. ain't tweetin no more today. my brother",
                    "RIP " + handle + ". the streets gon miss u my dawg 🕯\uFE0F"
                };
                for (int i = 0; i < n; i++)
                {
                    string h = allies[rng.Next(allies.Length)] + rng.Next(10, 99).ToString();
                    string disp = h.Substring(1).Replace("_", " ");
                    string body = mournTemplates[rng.Next(mournTemplates.Length)];
                    try
                    {
                        OtbTwitterFeed.Post(h, disp, body, "Ally", "", "", false, false, "DF-ALLY-" + i.ToString(), null, false, false);
                        try { OtbPersonaVoice.RecordTweet(h, body); } catch {}
                    }
                    catch {}
                    System.Threading.Thread.Sleep(600 + rng.Next(800));
                }
            }
            catch {}

            // (4) Drill scene posts — RIP + body count rollup
            try
            {
                int total = totalBodies;
                string body = "FINAL: " + handle + " (" + tier + ") — " + total.ToString() + " confirmed bodies. RIP. " +
                              "Drill scene history book updated.";
                OtbTwitterFeed.Post("@DrillScene_LS", "Drill Scene LS", body, "Civilian", "", "", false, false, "DF-DS", null, true, false);
                try { OtbPersonaVoice.RecordTweet("@DrillScene_LS", body); } catch {}
            }
            catch {}

            // (5) DM from a family member — Mama notices
            System.Threading.Thread.Sleep(800);
            try
            {
                // A fixed id makes every death reuse the same contact; creating it first gives the
                // message a thread to land in.
                string mamaId = "system_player_mom_001";
                try { OtbCore.GetOrCreateSynthetic(mamaId, "Mama", "Family", "555-0100"); } catch {}
                string dmText = "baby. please tell me they wrong. please tell me it ain't true. lord please. " +
                                "i told you. i told you. why didn't you listen";
                try { OtbPhoneApp.AddMessage(mamaId, false, dmText); } catch {}
                try { OtbTwitterFeed.FireImportantTweetFeedback("Mama messaged you", "dm"); } catch {}
            }
            catch {}

            // Logged even if earlier steps failed, because each one catches its own errors.
            try { OtbCrashTrail.Log("DeathFeed", handle + " coverage fired @ " + totalBodies.ToString() + " bodies"); } catch {}
        }
    }
}
