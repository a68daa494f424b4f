/*
 * Runs short social scenes between the player character and a nearby ped. Each trigger first
 * checks eligibility, then walks the ped into place. Delayed callbacks then play animations or
 * scenarios, show notifications, raise the ped's stored reputation and, for some scenes, publish a
 * world fact. Text commands map to a BuddyKind through ResolveAction, and Trigger dispatches that
 * kind to the matching method. Shared static state is a player-wide cooldown timestamp and a
 * per-ped-handle cooldown map: Eligible reads both, and StampCooldown writes both as soon as a
 * trigger is accepted, before its delayed steps run. Delays go through OtbMainThread.ScheduleIn,
 * and delayed steps re-check that the peds still exist and are alive; nearly every game call is
 * wrapped in try/catch so a failure skips one step instead of throwing to the caller.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia;

namespace RaldaLia
{
    /// <summary>
    /// All state is static, so the cooldowns are shared by every caller and every ped.
    /// </summary>
    internal static class OtbBuddyActions
    {
        /// <summary>
        /// Each value maps one-to-one to a Trigger* method in Trigger; ResolveAction produces these
        /// from text aliases.
        /// </summary>
        public enum BuddyKind
        {
            Toast,
            PourOut,
            Dap,
            LeanTogether,
            SitTogether,
            CrouchCorner,
            LighterPass,
            DiceGame,
            PassBlunt,
        }

        /// <summary>
        /// Read only inside Eligible, so it gates every npc action; TriggerPourOut does not consult
        /// it.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Minimum gap between accepted actions with the same ped handle, whatever the kind: a dap
        /// at t=0 blocks a toast with that ped until t=45 s.
        /// </summary>
        private const int PER_NPC_COOLDOWN_MS = 45000;
        /// <summary>
        /// Minimum gap between any two accepted player actions; checked by Eligible and by
        /// TriggerPourOut.
        /// </summary>
        private const int PLAYER_COOLDOWN_MS = 10000;
        /// <summary>
        /// Largest distance between ped and player, in world units, that Eligible accepts.
        /// </summary>
        private const float MAX_PED_DISTANCE = 4.5f;
        /// <summary>
        /// Starts one full cooldown in the past so the first action after load passes the player
        /// check.
        /// </summary>
        private static int _lastPlayerActionAtMs = Environment.TickCount - PLAYER_COOLDOWN_MS;
        /// <summary>
        /// Maps ped handle to the tick count of the last accepted action with that ped; entries are
        /// only added or overwritten here.
        /// </summary>
        private static readonly Dictionary<int, int> _lastActionPerPedAtMs = new Dictionary<int, int>();
        /// <summary>
        /// Shared source for the dice outcome and payout, seeded from the tick count.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount ^ 28417);

        /// <summary>
        /// Returns true once the scene is scheduled, not when it ends. The animations, rep bump and
        /// canon fact all run in the delayed callback, so if either ped dies during the approach
        /// only the cooldown stamp takes effect.
        /// </summary>
        public static bool TriggerToast(GTA.Ped npc)
        {
            GTA.Ped player;
            if (!Eligible(npc, out player, "toast")) return false;
            try
            {
                int npcHandle = npc.Handle;
                // The 2000 ms delay below matches the 2000 ms walk timeout given to the npc.
                FacePedsAtOffset(player, npc, 1.0f);
                OtbMainThread.ScheduleIn(2000, new Action(() =>
                {
                    try
                    {
                        if (!Alive(player) || !Alive(npc)) return;
                        string dict = "anim@mp_player_intcelebrationmale@beer";
                        string playerAnim = "beer";
                        string npcAnim = "beer";
                        Vector3 mid = (player.Position + npc.Position) * 0.5f;
                        float toastHeading = HeadingFromVector((npc.Position - player.Position));
                        // If the beer dictionary loads within the polling window, both peds clink
                        // for 5.5 s and then drink for 14 s; otherwise they go straight into a 16
                        // s drinking scenario.
                        if (TryRequestDict(dict))
                        {
                            // Clearing tasks drops the approach and turning tasks from
                            // FacePedsAtOffset so they don't compete with the clip.
                            try { player.Task.ClearAll(); } catch { }
                            try { npc.Task.ClearAll(); } catch { }
                            Function.Call(Hash.TASK_PLAY_ANIM, player, dict, playerAnim, 8.0f, -8.0f, 5500, 49, 0f, false, false, false);
                            Function.Call(Hash.TASK_PLAY_ANIM, npc, dict, npcAnim, 8.0f, -8.0f, 5500, 49, 0f, false, false, false);
                            // A 300 ms gap after the 5500 ms clip lets it end before the scenario
                            // replaces it; each ped is re-checked alone, so a survivor still
                            // drinks.
                            OtbMainThread.ScheduleIn(5800, new Action(() =>
                            {
                                try
                                {
                                    if (Alive(player)) Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_DRINKING", 14000, true);
                                    if (Alive(npc)) Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_DRINKING", 14000, true);
                                }
                                catch { }
                            }));
                        }
                        else
                        {
                            try { player.Task.ClearAll(); } catch { }
                            try { npc.Task.ClearAll(); } catch { }
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_DRINKING", 16000, true);
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_DRINKING", 16000, true);
                        }
                        try { UI.Notify("~b~Cheers~s~ 🍻 to the homie."); } catch { }
                        // +3 rep, applied only if both peds were alive when this callback ran.
                        BumpRepAndLog(npc, "toast", 3);
                        PublishCanonDeal(player, "Toast with the homie");
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("Buddy.toast.ex", ex.Message); } catch { } }
                }));
                // Stamped at scheduling time, so the cooldown holds even if the delayed scene
                // aborts.
                StampCooldown(npc);
                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Buddy.toast.outer.ex", ex.Message); } catch { } return false; }
        }

        /// <summary>
        /// Solo action: takes no npc and bypasses Eligible, so only the player's existence, death
        /// and the shared player cooldown are checked; forName only changes the message and the
        /// published fact.
        /// </summary>
        public static bool TriggerPourOut(string forName)
        {
            try
            {
                GTA.Ped player = LSL.player?.Character;
                if (player == null || !((Entity)player).Exists() || ((Entity)player).IsDead) return false;
                int now = Environment.TickCount;
                // Uses the same player cooldown as the npc actions, so a pour-out within 10 s of a
                // dap is refused, and the reverse.
                if (now - _lastPlayerActionAtMs < PLAYER_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Already paid respects recently.~s~"); } catch { }
                    return false;
                }
                try { player.Task.ClearAll(); } catch { }
                string dict = "amb@world_human_drinking@male@idle_a";
                string anim = "idle_c";
                // Runs synchronously, so this call can stall for up to about 220 ms while the
                // dictionary is polled.
                bool flatOk = TryRequestDict(dict);
                if (flatOk)
                    Function.Call(Hash.TASK_PLAY_ANIM, player, dict, anim, 8.0f, -8.0f, 6500, 49, 0f, false, false, false);
                else
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_DRINKING", 8000, true);
                // A null or empty name falls back to the generic label, giving "pouring one out
                // for the fallen."
                string who = string.IsNullOrEmpty(forName) ? "the fallen" : forName;
                try { UI.Notify("~r~RIP~s~ — pouring one out for " + who + "."); } catch { }
                try
                {
                    string zone = "";
                    // A failing or null zone lookup leaves zone empty, which drops the " on
                    // <zone>" suffix from the fact text.
                    try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(((Entity)player).Position) ?? ""; } catch { }
                    OtbCanon.Publish(OtbCanon.FactKind.BlockEvent,
                        "@you", who,
                        "", zone,
                        ((Entity)player).Position,
                        "Player poured one out for " + who + (string.IsNullOrEmpty(zone) ? "" : " on " + zone) + ".", null);
                }
                catch { }
                // Stamped only on success; this path never touches the per-ped map.
                _lastPlayerActionAtMs = now;
                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Buddy.pourout.ex", ex.Message); } catch { } return false; }
        }

        /// <summary>
        /// Rep and cooldown are applied when the dap is scheduled, before the handshake plays, so
        /// they count even if the delayed step finds a ped gone.
        /// </summary>
        public static bool TriggerDap(GTA.Ped npc)
        {
            GTA.Ped player;
            if (!Eligible(npc, out player, "dap")) return false;
            try
            {
                FacePedsAtOffset(player, npc, 0.6f);
                OtbMainThread.ScheduleIn(1500, new Action(() =>
                {
                    try
                    {
                        if (!Alive(player) || !Alive(npc)) return;
                        string dict = "mp_ped_interaction";
                        bool dictOk = TryRequestDict(dict);
                        // Fallback chain: the handshake dictionary, then a hello gesture for both,
                        // then only the notification if neither loads. Tasks are not cleared on
                        // the fallback path.
                        if (!dictOk)
                        {
                            string fallback = "gestures@m@standing@casual";
                            if (TryRequestDict(fallback))
                            {
                                Function.Call(Hash.TASK_PLAY_ANIM, player, fallback, "gesture_hello", 8.0f, -8.0f, 3000, 49, 0f, false, false, false);
                                Function.Call(Hash.TASK_PLAY_ANIM, npc, fallback, "gesture_hello", 8.0f, -8.0f, 3000, 49, 0f, false, false, false);
                            }
                            try { UI.Notify("~g~Dap~s~ — respect."); } catch { }
                            return;
                        }
                        try { player.Task.ClearAll(); } catch { }
                        try { npc.Task.ClearAll(); } catch { }
                        // The player takes the left clip and the npc the right one of the paired
                        // handshake.
                        Function.Call(Hash.TASK_PLAY_ANIM, player, dict, "handshake_intro_left_facial", 8.0f, -8.0f, 3500, 49, 0f, false, false, false);
                        Function.Call(Hash.TASK_PLAY_ANIM, npc, dict, "handshake_intro_right_facial", 8.0f, -8.0f, 3500, 49, 0f, false, false, false);
                        try { UI.Notify("~g~Dap~s~ 🤝 — respect."); } catch { }
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("Buddy.dap.ex", ex.Message); } catch { } }
                }));
                BumpRepAndLog(npc, "dap", 2);
                StampCooldown(npc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Places the npc 1 m to the player's right, facing the same way as the player, then after
        /// 2.4 s runs a 22 s leaning scenario on both.
        /// </summary>
        public static bool TriggerLeanTogether(GTA.Ped npc)
        {
            GTA.Ped player;
            if (!Eligible(npc, out player, "lean")) return false;
            try
            {
                Vector3 wall = player.Position;
                // Example: heading 90 (facing -X) gives a right vector of (0,1,0), so the target
                // is 1 m along +Y from the player.
                Vector3 right = RightVectorFromHeading(player.Heading);
                Vector3 target = wall + right * 1.0f;
                // The target heading is the player's own heading, so the two end up side by side
                // facing the same direction, not each other.
                try { npc.Task.GoStraightTo(target, 2200, player.Heading, 0.1f); } catch { }
                try { Function.Call(Hash.TASK_ACHIEVE_HEADING, player, player.Heading, 1000); } catch { }
                // The 2400 ms delay leaves a margin over the 2200 ms walk timeout.
                OtbMainThread.ScheduleIn(2400, new Action(() =>
                {
                    try
                    {
                        if (!Alive(player) || !Alive(npc)) return;
                        try { player.Task.ClearAll(); } catch { }
                        try { npc.Task.ClearAll(); } catch { }
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_LEANING", 22000, true);
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_LEANING", 22000, true);
                        try { UI.Notify("~b~Posted up~s~ — chillin'."); } catch { }
                    }
                    catch { }
                }));
                BumpRepAndLog(npc, "lean_together", 2);
                StampCooldown(npc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same shape as the lean action, with a 0.8 m offset, a 2.5 s delay, a 30 s wall-sitting
        /// scenario and +3 rep.
        /// </summary>
        public static bool TriggerSitTogether(GTA.Ped npc)
        {
            GTA.Ped player;
            if (!Eligible(npc, out player, "sit")) return false;
            try
            {
                Vector3 stoop = player.Position;
                Vector3 right = RightVectorFromHeading(player.Heading);
                Vector3 target = stoop + right * 0.8f;
                try { npc.Task.GoStraightTo(target, 2200, player.Heading, 0.1f); } catch { }
                OtbMainThread.ScheduleIn(2500, new Action(() =>
                {
                    try
                    {
                        if (!Alive(player) || !Alive(npc)) return;
                        try { player.Task.ClearAll(); } catch { }
                        try { npc.Task.ClearAll(); } catch { }
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_SEAT_WALL", 30000, true);
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_SEAT_WALL", 30000, true);
                        try { UI.Notify("~b~On the stoop~s~ — kickin' it."); } catch { }
                    }
                    catch { }
                }));
                BumpRepAndLog(npc, "sit_together", 3);
                StampCooldown(npc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Faces the peds 1 m apart. After 2 s it plays the same crouching clip on both for 22 s,
        /// or a 22 s dealer scenario if the dictionary fails to load.
        /// </summary>
        public static bool TriggerCrouchCorner(GTA.Ped npc)
        {
            GTA.Ped player;
            if (!Eligible(npc, out player, "crouch")) return false;
            try
            {
                FacePedsAtOffset(player, npc, 1.0f);
                OtbMainThread.ScheduleIn(2000, new Action(() =>
                {
                    try
                    {
                        if (!Alive(player) || !Alive(npc)) return;
                        string dict = "rcmpaparazzo_2";
                        string anim = "shutter_cam_crouching";
                        if (!TryRequestDict(dict))
                        {
                            try { player.Task.ClearAll(); } catch { }
                            try { npc.Task.ClearAll(); } catch { }
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_DRUG_DEALER", 22000, true);
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_DRUG_DEALER", 22000, true);
                        }
                        else
                        {
                            try { player.Task.ClearAll(); } catch { }
                            try { npc.Task.ClearAll(); } catch { }
                            // Both peds play the identical clip for the full 22 s.
                            Function.Call(Hash.TASK_PLAY_ANIM, player, dict, anim, 8.0f, -8.0f, 22000, 1, 0f, false, false, false);
                            Function.Call(Hash.TASK_PLAY_ANIM, npc, dict, anim, 8.0f, -8.0f, 22000, 1, 0f, false, false, false);
                        }
                        try { UI.Notify("~y~On the corner~s~ — eyes up."); } catch { }
                    }
                    catch { }
                }));
                BumpRepAndLog(npc, "crouch_corner", 2);
                StampCooldown(npc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A short give/take exchange, after which the npc alone starts smoking; +1 rep, the
        /// smallest bump of any action.
        /// </summary>
        public static bool TriggerLighterPass(GTA.Ped npc)
        {
            GTA.Ped player;
            if (!Eligible(npc, out player, "lighter")) return false;
            try
            {
                FacePedsAtOffset(player, npc, 0.7f);
                OtbMainThread.ScheduleIn(1800, new Action(() =>
                {
                    try
                    {
                        if (!Alive(player) || !Alive(npc)) return;
                        string dict = "mp_common";
                        string playerAnim = "givetake1_a";
                        string npcAnim = "givetake1_b";
                        // Paired clips: the player plays the a side and the npc the b side. If
                        // this dictionary fails, only the player gestures and the npc gets no
                        // clip, though it still smokes below.
                        if (TryRequestDict(dict))
                        {
                            try { player.Task.ClearAll(); } catch { }
                            try { npc.Task.ClearAll(); } catch { }
                            Function.Call(Hash.TASK_PLAY_ANIM, player, dict, playerAnim, 8.0f, -8.0f, 2500, 49, 0f, false, false, false);
                            Function.Call(Hash.TASK_PLAY_ANIM, npc, dict, npcAnim, 8.0f, -8.0f, 2500, 49, 0f, false, false, false);
                        }
                        else
                        {
                            string dict2 = "gestures@m@standing@casual";
                            if (TryRequestDict(dict2))
                            {
                                Function.Call(Hash.TASK_PLAY_ANIM, player, dict2, "gesture_easy_now", 8.0f, -8.0f, 2500, 49, 0f, false, false, false);
                            }
                        }
                        // Reached on every path that gets past the alive check. It fires 200 ms
                        // after the 2500 ms exchange would end and checks only the npc, since the
                        // player takes no further part.
                        OtbMainThread.ScheduleIn(2700, new Action(() =>
                        {
                            try
                            {
                                if (Alive(npc)) Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_SMOKING", 22000, true);
                            }
                            catch { }
                        }));
                        try { UI.Notify("~o~Light~s~ — passed a flame."); } catch { }
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("Buddy.lighter.ex", ex.Message); } catch { } }
                }));
                BumpRepAndLog(npc, "lighter_pass", 1);
                StampCooldown(npc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs a 30 s dealer scenario on both, broken up by pointing gestures, and settles money
        /// after 28 s. The settle step does not re-check the peds.
        /// </summary>
        public static bool TriggerDiceGame(GTA.Ped npc)
        {
            GTA.Ped player;
            if (!Eligible(npc, out player, "dice")) return false;
            try
            {
                FacePedsAtOffset(player, npc, 0.9f);
                OtbMainThread.ScheduleIn(2200, new Action(() =>
                {
                    try
                    {
                        if (!Alive(player) || !Alive(npc)) return;
                        try { player.Task.ClearAll(); } catch { }
                        try { npc.Task.ClearAll(); } catch { }
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_DRUG_DEALER", 30000, true);
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_DRUG_DEALER", 30000, true);
                        try { UI.Notify("~y~Shooting dice~s~ — let's eat."); } catch { }
                        string dict = "gestures@m@standing@casual";
                        if (TryRequestDict(dict))
                        {
                            // Four gestures at 6.5, 13, 19.5 and 26 s after this callback, all
                            // inside the 30 s scenario and before the 28 s settlement.
                            for (int i = 1; i <= 4; i++)
                            {
                                int d = i * 6500;
                                OtbMainThread.ScheduleIn(d, new Action(() =>
                                {
                                    try
                                    {
                                        if (Alive(player)) Function.Call(Hash.TASK_PLAY_ANIM, player, dict, "gesture_point", 4.0f, -4.0f, 1200, 49, 0f, false, false, false);
                                        if (Alive(npc)) Function.Call(Hash.TASK_PLAY_ANIM, npc, dict, "gesture_point", 4.0f, -4.0f, 1200, 49, 0f, false, false, false);
                                    }
                                    catch { }
                                }));
                            }
                        }
                        OtbMainThread.ScheduleIn(28000, new Action(() =>
                        {
                            try
                            {
                                // Next(100) yields 0–99, so outcome < 55 is a 55% win chance; amt
                                // ranges over 25–99.
                                int outcome = _rng.Next(100);
                                int amt = 25 + _rng.Next(75);
                                if (outcome < 55)
                                {
                                    try { GTA.Game.Player.Money += amt; } catch { }
                                    try { UI.Notify("~g~Won the dice~s~ — +$" + amt + "."); } catch { }
                                }
                                else
                                {
                                    int cur = 0; try { cur = GTA.Game.Player.Money; } catch { }
                                    // The loss is capped at current money, so the balance floors
                                    // at zero: with $40 on hand and amt 90, the player loses $40
                                    // and is left with $0.
                                    int loss = Math.Min(amt, cur);
                                    try { GTA.Game.Player.Money = Math.Max(0, cur - loss); } catch { }
                                    try { UI.Notify("~r~Lost the dice~s~ — -$" + loss + "."); } catch { }
                                }
                            }
                            catch { }
                        }));
                    }
                    catch { }
                }));
                BumpRepAndLog(npc, "dice_game", 2);
                StampCooldown(npc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Three timed phases after the 2 s approach: the player smokes for 11 s while the npc
        /// leans, the roles swap at 11 s, and they swap back at 22 s for a final 9 s, about 31 s in
        /// all.
        /// </summary>
        public static bool TriggerPassBlunt(GTA.Ped npc)
        {
            GTA.Ped player;
            if (!Eligible(npc, out player, "pass_blunt")) return false;
            try
            {
                FacePedsAtOffset(player, npc, 1.2f);
                OtbMainThread.ScheduleIn(2000, new Action(() =>
                {
                    try
                    {
                        if (!Alive(player) || !Alive(npc)) return;
                        try { player.Task.ClearAll(); } catch { }
                        try { npc.Task.ClearAll(); } catch { }
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_SMOKING_POT", 11000, true);
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_LEANING", 11000, true);
                        try { UI.Notify("~g~Smokin'~s~ — pass-a-blunt rotation."); } catch { }
                        // Both offsets count from this callback, so 11000 and 22000 line up end to
                        // end with the 11 s scenario lengths; each phase re-checks both peds and
                        // skips itself if either is gone.
                        OtbMainThread.ScheduleIn(11000, new Action(() =>
                        {
                            try
                            {
                                if (!Alive(player) || !Alive(npc)) return;
                                try { player.Task.ClearAll(); } catch { }
                                try { npc.Task.ClearAll(); } catch { }
                                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_LEANING", 11000, true);
                                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_SMOKING_POT", 11000, true);
                                try { UI.Notify("~g~Passed it~s~ — your homie's turn."); } catch { }
                            }
                            catch { }
                        }));
                        OtbMainThread.ScheduleIn(22000, new Action(() =>
                        {
                            try
                            {
                                if (!Alive(player) || !Alive(npc)) return;
                                try { player.Task.ClearAll(); } catch { }
                                try { npc.Task.ClearAll(); } catch { }
                                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "WORLD_HUMAN_SMOKING_POT", 9000, true);
                                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, "WORLD_HUMAN_LEANING", 9000, true);
                                try { UI.Notify("~g~Back to you~s~ — finish it."); } catch { }
                            }
                            catch { }
                        }));
                    }
                    catch { }
                }));
                BumpRepAndLog(npc, "pass_blunt", 3);
                StampCooldown(npc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Gate shared by every npc action; checks stop at the first failure. Order: enabled flag,
        /// player cooldown, player and npc existence and death, npc combat or fleeing, global
        /// combat pressure, distance, stored rep, per-ped cooldown. The flag, existence, death and
        /// combat-pressure checks refuse silently, the rest notify, and an exception is logged and
        /// refused. Callers use player only after a true result.
        /// </summary>
        private static bool Eligible(GTA.Ped npc, out GTA.Ped player, string actionTag)
        {
            player = null;
            if (!Enabled) return false;
            try
            {
                int now = Environment.TickCount;
                if (now - _lastPlayerActionAtMs < PLAYER_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Cooldown — try again in a sec.~s~"); } catch { }
                    return false;
                }
                player = LSL.player?.Character;
                if (player == null || !((Entity)player).Exists()) return false;
                if (((Entity)player).IsDead) return false;
                if (npc == null || !((Entity)npc).Exists()) return false;
                if (((Entity)npc).IsDead) return false;
                if (npc.IsInCombat || npc.IsFleeing)
                {
                    try { UI.Notify("~r~Not the time.~s~"); } catch { }
                    return false;
                }
                // An exception from IsHot is ignored and the checks continue.
                try { if (OtbCombatPressure.IsHot()) return false; } catch { }
                // Full 3D distance, so a height gap also counts against the 4.5 limit.
                float dist = ((Entity)npc).Position.DistanceTo(((Entity)player).Position);
                if (dist > MAX_PED_DISTANCE)
                {
                    try { UI.Notify("~y~Too far. Get closer.~s~"); } catch { }
                    return false;
                }
                try
                {
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(npc);
                    // Threshold example: rep -11 refuses and -10 passes. A failing record lookup
                    // skips this check instead of refusing.
                    if (rec != null && rec.RepWithMe < -10)
                    {
                        try { UI.Notify("~r~They ain't tryna kick it.~s~"); } catch { }
                        return false;
                    }
                }
                catch { }
                // An unreadable handle stays 0 and skips the per-ped cooldown; StampCooldown
                // likewise never records handle 0.
                int h = 0; try { h = ((PoolObject)npc).Handle; } catch { }
                int last;
                if (h != 0 && _lastActionPerPedAtMs.TryGetValue(h, out last))
                {
                    if (now - last < PER_NPC_COOLDOWN_MS)
                    {
                        try { UI.Notify("~y~Just did this with them.~s~"); } catch { }
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Buddy.eligible.ex", actionTag + ": " + ex.Message); } catch { } return false; }
        }

        /// <summary>
        /// Null, missing or dead all count as not alive, and any exception while checking also
        /// returns false, so delayed steps skip quietly.
        /// </summary>
        private static bool Alive(GTA.Ped p) { if (p == null) return false; try { return ((PoolObject)p).Exists() && !((Entity)p).IsDead; } catch { return false; } }
        /// <summary>
        /// Writes both cooldowns with the same tick. The player stamp happens even if the handle
        /// read fails.
        /// </summary>
        private static void StampCooldown(GTA.Ped npc)
        {
            int now = Environment.TickCount;
            _lastPlayerActionAtMs = now;
            try { int h = ((PoolObject)npc).Handle; if (h != 0) _lastActionPerPedAtMs[h] = now; } catch { }
        }
        /// <summary>
        /// Places the npc at the offset distance from the player, on the npc side, facing the
        /// player. The player turns toward the npc. For example, peds 4 m apart with offset 1.0
        /// put the npc 1 m from the player.
        /// </summary>
        private static void FacePedsAtOffset(GTA.Ped player, GTA.Ped npc, float offset)
        {
            try
            {
                Vector3 p = player.Position;
                Vector3 n = npc.Position;
                Vector3 dir = n - p;
                // Flattening Z keeps the placement horizontal, so a height gap between the peds
                // doesn't shorten the ground offset or tilt the headings.
                dir.Z = 0f;
                // If normalizing throws, the npc is placed along +X from the player instead.
                try { dir = dir.Normalized; } catch { dir = new Vector3(1f, 0f, 0f); }
                Vector3 npcPos = p + dir * offset;
                // -dir points from the npc's spot back to the player, so the npc ends facing the
                // player; the player turns along dir toward the npc.
                try { npc.Task.GoStraightTo(npcPos, 2000, HeadingFromVector(-dir), 0.1f); } catch { }
                try { Function.Call(Hash.TASK_ACHIEVE_HEADING, player, HeadingFromVector(dir), 1200); } catch { }
            }
            catch { }
        }
        /// <summary>
        /// Converts a ground direction to a heading in 0–360, where (0,1) is 0 and angles grow
        /// counterclockwise: (-1,0) gives 90, and (1,0) gives atan2(-1,0) = -90, wrapped to 270.
        /// </summary>
        private static float HeadingFromVector(Vector3 dir)
        {
            try { double rad = Math.Atan2(-dir.X, dir.Y); float h = (float)(rad * 180.0 / Math.PI); if (h < 0f) h += 360f; return h; } catch { return 0f; }
        }
        /// <summary>
        /// Uses the same convention as HeadingFromVector: heading h faces (-sin h, cos h), and (cos
        /// h, sin h) lies 90 degrees clockwise of that, to the right; heading 0 gives (1,0,0).
        /// </summary>
        private static Vector3 RightVectorFromHeading(float headingDeg)
        {
            try { double r = headingDeg * Math.PI / 180.0; return new Vector3((float)Math.Cos(r), (float)Math.Sin(r), 0f); } catch { return new Vector3(1f, 0f, 0f); }
        }
        /// <summary>
        /// Requests the dictionary, then checks it at w = 0, 20, …, 200 (11 checks) with a 20 ms
        /// wait after each, so it gives up after about 220 ms. The waits block the calling script
        /// for that time. A dictionary still loading after the window counts as missing, and the
        /// caller takes its fallback.
        /// </summary>
        private static bool TryRequestDict(string dict)
        {
            try { Function.Call(Hash.REQUEST_ANIM_DICT, dict); int w = 0; while (w < 220) { bool has = false; try { has = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict); } catch { } if (has) return true; try { GTA.Script.Wait(20); } catch { } w += 20; } return false; }
            catch { return false; }
        }
        /// <summary>
        /// Adds repDelta capped at 100 (99 + 3 gives 100) and appends "tag@gametime" to KeyEvents;
        /// when a 13th entry arrives, index 0 is dropped so only the newest 12 remain. Every caller
        /// passes a positive delta, so only the upper cap comes into play.
        /// </summary>
        private static void BumpRepAndLog(GTA.Ped npc, string tag, int repDelta)
        {
            try
            {
                OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(npc);
                if (r != null)
                {
                    r.RepWithMe = Math.Min(100, r.RepWithMe + repDelta);
                    if (r.KeyEvents == null) r.KeyEvents = new List<string>();
                    r.KeyEvents.Add(tag + "@" + GTA.Game.GameTime);
                    if (r.KeyEvents.Count > 12) r.KeyEvents.RemoveAt(0);
                }
            }
            catch { }
        }
        private static void PublishCanonDeal(GTA.Ped player, string blurb)
        {
            try
            {
                string zone = "";
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(((Entity)player).Position) ?? ""; } catch { }
                OtbCanon.Publish(OtbCanon.FactKind.Deal, "@you", "homie", "", zone, ((Entity)player).Position,
                    blurb + (string.IsNullOrEmpty(zone) ? "" : " on " + zone) + ".", null);
            }
            catch { }
        }
        /// <summary>
        /// Lower-cases and then trims, so " Shoot_Dice " resolves to DiceGame; empty or unknown
        /// text returns null, not a default kind.
        /// </summary>
        public static BuddyKind? ResolveAction(string action)
        {
            if (string.IsNullOrEmpty(action)) return null;
            string a = action.ToLowerInvariant().Trim();
            switch (a)
            {
                case "cheers": case "toast_drink": return BuddyKind.Toast;
                case "pour_one_out": case "pour_out": case "rip_pour": return BuddyKind.PourOut;
                case "dap_up": case "dap": case "salute": case "handshake_dap": return BuddyKind.Dap;
                case "lean_together": case "post_up": case "lean_wall": return BuddyKind.LeanTogether;
                case "sit_together": case "sit_stoop": case "stoop_chill": return BuddyKind.SitTogether;
                case "crouch_corner": case "corner_crouch": return BuddyKind.CrouchCorner;
                case "lighter_pass": case "give_light": case "spark_me": return BuddyKind.LighterPass;
                case "dice_game": case "shoot_dice": case "throw_bones": return BuddyKind.DiceGame;
                case "pass_blunt_rotation": case "rotate_blunt": case "puff_pass": return BuddyKind.PassBlunt;
            }
            return null;
        }
        /// <summary>
        /// PourOut ignores npc and uses optionalForName; every other kind ignores optionalForName.
        /// An enum value outside the cases returns false.
        /// </summary>
        public static bool Trigger(BuddyKind kind, GTA.Ped npc, string optionalForName = null)
        {
            switch (kind)
            {
                case BuddyKind.Toast: return TriggerToast(npc);
                case BuddyKind.PourOut: return TriggerPourOut(optionalForName);
                case BuddyKind.Dap: return TriggerDap(npc);
                case BuddyKind.LeanTogether: return TriggerLeanTogether(npc);
                case BuddyKind.SitTogether: return TriggerSitTogether(npc);
                case BuddyKind.CrouchCorner: return TriggerCrouchCorner(npc);
                case BuddyKind.LighterPass: return TriggerLighterPass(npc);
                case BuddyKind.DiceGame: return TriggerDiceGame(npc);
                case BuddyKind.PassBlunt: return TriggerPassBlunt(npc);
            }
            return false;
        }
        /// <summary>
        /// Reports how many distinct ped handles have been stamped, since the map is only added to
        /// or overwritten.
        /// </summary>
        public static string DiagSummary()
        {
            try { return "tracked=" + _lastActionPerPedAtMs.Count; } catch { return "?"; }
        }
    }
}
