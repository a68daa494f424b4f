using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA.Math;

namespace RaldaLia
{
    // Hand-curated intimate action set for romance-eligible NPC partners.
    // Each action triggers a short animation or scenario, bumps the
    // partner's Rep/Interest, logs a key event and publishes a canon fact
    // so the AI can reference the moment in dialog.
    //
    // Caller constructs the partner ped and calls
    // OtbIntimateActions.Trigger(kind, partnerPed). Returns true if the
    // action fired.
    //
    // Safety gates (each can veto):
    //   • Enabled flag set.
    //   • Per-player cooldown: 8s between any intimate actions.
    //   • Player and partner alive.
    //   • Partner not in combat / fleeing / vehicle.
    //   • Combat pressure not hot.
    //   • Partner is female.
    //   • Partner distance ≤ 4u (so anim is visible).
    //   • Per-NPC cooldown: max 1 intimate action per NPC per 30s.
    //   • Partner's Interest meets the per-kind gate.
    //
    // Animations:
    //   GIVE_HUG       — mp_ped_interaction "handshake_intro_left_facial" /
    //                    "handshake_intro_right_facial", reads as hug-ish.
    //   GIVE_KISS      — mp_safehouse "kiss_intro_01".
    //   MAKE_OUT       — mp_safehouse "kiss_loop_01" looped for 15s.
    //                    Heavier rep gain.
    //   HOLD_HANDS     — Native TASK_FOLLOW_TO_OFFSET_OF_ENTITY so the
    //                    partner walks just alongside the player.
    //                    No anim, just close walking.
    //   CUDDLE         — partner moves close, both sit on a wall scenario,
    //                    partner looks at the player.
    //   WHISPER        — both look at each other, player gestures briefly.
    internal static class OtbIntimateActions
    {
        /// <summary>
        /// Checked only at the start of Trigger. Delegates already scheduled still run after this
        /// is cleared.
        /// </summary>
        public static bool Enabled = true;

        // Per-NPC cooldown so spamming "hug" doesn't give 30 hugs/minute.
        // Different action types share the cooldown to keep things realistic.
        private const int PER_NPC_COOLDOWN_MS = 30_000;

        // Per-player cooldown so the player can't trigger hugs in a loop.
        private const int PLAYER_COOLDOWN_MS = 8_000;

        private static int _lastPlayerActionAtMs = 0;
        private static bool _playerActionStamped = false;
        /// <summary>
        /// Keyed by ped handle, with the value being the TickCount of that ped's last action.
        /// Entries are only added or overwritten in this class, so the count reported by
        /// DiagSummary is the number of distinct handles ever stamped.
        /// </summary>
        private static readonly Dictionary<int, int> _lastActionPerPedAtMs = new Dictionary<int, int>();

        // Maximum distance the intimate action can fire at.
        private const float MAX_PED_DISTANCE = 4.0f;

        public enum IntimateKind
        {
            Hug = 0,
            Kiss = 1,
            HoldHands = 2,
            Cuddle = 3,
            MakeOut = 4,
            Whisper = 5
        }

        // Trigger an intimate action on the given partner. Returns true on
        // actual fire, false if any eligibility check fails.
        public static bool Trigger(IntimateKind kind, GTA.Ped partner)
        {
            if (!Enabled) return false;
            // The object cast forces a plain reference check against null and bypasses any ==
            // overload on the ped type.
            if ((object)partner == null) return false;
            try
            {
                GTA.Ped player;
                int interest;
                if (!EligibleCommon(partner, out player, out interest)) return false;

                // Per-action gate uses the partner's Interest score.
                int minInterest = GateForKind(kind);
                // Interest is read before this action's own bump, so the gate always compares
                // against the value from before the action.
                if (interest < minInterest)
                {
                    try { UI.Notify("~y~She ain't there yet.~s~ (Need Interest " + minInterest + ", at " + interest + ")"); } catch { }
                    return false;
                }

                switch (kind)
                {
                    case IntimateKind.Hug:        return DoHug(player, partner);
                    case IntimateKind.Kiss:       return DoKiss(player, partner, false);
                    case IntimateKind.MakeOut:    return DoKiss(player, partner, true);
                    case IntimateKind.HoldHands:  return DoHoldHands(player, partner);
                    case IntimateKind.Cuddle:     return DoCuddle(player, partner);
                    case IntimateKind.Whisper:    return DoWhisper(player, partner);
                }
                return false;
            }
            catch (Exception ex)
            {
                // A throw anywhere in the gates or the action is reported as "not fired". A throw
                // after StampCooldown ran still leaves both cooldowns set.
                try { OtbCrashTrail.Log("Intimate.trigger.ex", kind + ": " + ex.Message); } catch { }
                return false;
            }
        }

        // Per-kind Interest gate — bigger affections require deeper rapport.
        private static int GateForKind(IntimateKind kind)
        {
            switch (kind)
            {
                case IntimateKind.Hug:       return 20;  // hug is light affection — Basic gate
                case IntimateKind.Kiss:      return 30;  // kiss needs more rapport
                case IntimateKind.HoldHands: return 30;
                case IntimateKind.Whisper:   return 30;
                case IntimateKind.Cuddle:    return 40;  // clingier — Romantic
                case IntimateKind.MakeOut:   return 60;  // Deep romance only
            }
            // Fallback for an enum value not listed above, such as a cast integer. It gates at 50.
            return 50;
        }

        // Shared preconditions: cooldowns, alive, distance, not
        // combat/fleeing/vehicle.
        private static bool EligibleCommon(GTA.Ped partner, out GTA.Ped player, out int interest)
        {
            player = null;
            interest = 0;
            try
            {
                // TickCount wraps after about 24.9 days, but int subtraction is unchecked by
                // default, so "now - last" still gives the true elapsed time across the wrap as
                // long as the gap is under about 24.9 days.
                int nowMs = Environment.TickCount;
                // The player-wide cooldown is checked first, so a rapid repeat is turned away
                // before any ped state is read and only the "Give it a sec" notice shows.
                if (_playerActionStamped && nowMs - _lastPlayerActionAtMs < PLAYER_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Give it a sec.~s~"); } catch { }
                    return false;
                }
                player = LSL.player?.Character;
                if ((object)player == null || !player.Exists() || player.IsDead) return false;
                if (!partner.Exists() || partner.IsDead) return false;

                // Partner must not be busy.
                if (partner.IsInCombat || partner.IsFleeing || partner.IsInVehicle())
                {
                    try { UI.Notify("~r~Not the moment.~s~"); } catch { }
                    return false;
                }
                // No intimate actions while combat pressure is hot.
                try
                {
                    if (OtbCombatPressure.IsHot()) return false;
                }
                catch
                { }
                // Female partner check — male-MC, female-partner only.
                bool isFemale = false;
                try { isFemale = partner.Gender == GTA.Gender.Female; } catch { }
                if (!isFemale)
                {
                    try { UI.Notify("~y~Not the dynamic for this.~s~"); } catch { }
                    return false;
                }

                // Distance check.
                float dist = partner.Position.DistanceTo(player.Position);
                if (dist > MAX_PED_DISTANCE)
                {
                    try { UI.Notify("~y~Too far. Get closer first.~s~"); } catch { }
                    return false;
                }

                // Per-NPC cooldown.
                int handle = 0;
                try { handle = partner.Handle; } catch { }
                int lastNpc;
                // Handle 0 is never stored by StampCooldown, so a ped whose handle can't be read
                // skips the per-NPC cooldown entirely.
                if (handle != 0 && _lastActionPerPedAtMs.TryGetValue(handle, out lastNpc))
                {
                    // One shared window for every kind. A hug at t=0 blocks a kiss on the same ped
                    // until t=30000ms, even though the player-wide window ends at t=8000ms.
                    if (nowMs - lastNpc < PER_NPC_COOLDOWN_MS)
                    {
                        try { UI.Notify("~y~Just shared a moment.~s~"); } catch { }
                        return false;
                    }
                }

                // Look up Interest via OtbCore. Soft-fail if OtbCore doesn't
                // have a record yet.
                try
                {
                    // Interest stays 0 when no record comes back, and 0 is below every gate (the
                    // lowest is 20), so such a partner can never pass.
                    var rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) interest = rec.Interest;
                }
                catch { }

                return true;
            }
            catch { return false; }
        }

        // ──────────────────────────────────────────────────────────
        // Action implementations
        // ──────────────────────────────────────────────────────────

        // GIVE_HUG — quick face-to-face hug using the facial-close-up
        // handshake variants from mp_ped_interaction.
        private static bool DoHug(GTA.Ped player, GTA.Ped partner)
        {
            // Face each other.
            FaceAtOffset(player, partner, 0.5f);

            // The anim starts 1.6s after the approach is issued. The approach allows up to 2s, so
            // ClearAll below cuts short any walk that is still running.
            OtbMainThread.ScheduleIn(1600, delegate
            {
                try
                {
                    if (!Alive(player) || !Alive(partner)) return;
                    // Use mp_ped_interaction handshake_intro_left_facial on
                    // player + handshake_intro_right_facial on partner — the
                    // facial-close-up variants push bodies together rather
                    // than full-arm extension. Reads as "hug-ish" hug.
                    string dict = "mp_ped_interaction";
                    if (TryRequestDict(dict))
                    {
                        try { player.Task.ClearAll(); } catch { }
                        try { partner.Task.ClearAll(); } catch { }
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM,
                            player, dict, "handshake_intro_left_facial",
                            8.0f, -8.0f, 4000, 49, 0f, false, false, false);
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM,
                            partner, dict, "handshake_intro_right_facial",
                            8.0f, -8.0f, 4000, 49, 0f, false, false, false);
                    }
                    else
                    {
                        // Anim missing — just hold both in place briefly.
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_STAND_STILL, player, 3000);
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_STAND_STILL, partner, 3000);
                    }
                    try { UI.Notify("~p~Hug~s~ \ud83e\udd17"); } catch { }
                }
                catch { }
            });

            // Rep bump + key event regardless of anim success.
            BumpAndLog(partner, "hug", repBump: 3, interestBump: 1);
            // Stamped as soon as the delegate is scheduled, so both cooldowns apply even if the
            // delayed anim later bails because a ped died.
            StampCooldown(partner);
            PublishCanonDeal(player, "Player hugged a partner");
            return true;
        }

        // GIVE_KISS / MAKE_OUT — uses real two-person kiss anims.
        // extended=false: 3s intro kiss, single peck.
        // extended=true:  15s kiss loop with bigger reps.
        private static bool DoKiss(GTA.Ped player, GTA.Ped partner, bool extended)
        {
            // Close the gap a touch so the kiss anim doesn't look strained.
            float facePullDist = 0.4f;
            FaceAtOffset(player, partner, facePullDist);

            // TryRequestDict runs inside this delegate and may block the script thread for up to
            // 220ms while it polls.
            OtbMainThread.ScheduleIn(1800, delegate
            {
                try
                {
                    if (!Alive(player) || !Alive(partner)) return;
                    string dict = "mp_safehouse";
                    string anim = extended ? "kiss_loop_01" : "kiss_intro_01";
                    int dur = extended ? 15000 : 3000;
                    if (TryRequestDict(dict))
                    {
                        try { player.Task.ClearAll(); } catch { }
                        try { partner.Task.ClearAll(); } catch { }
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM,
                            player, dict, anim,
                            8.0f, -8.0f, dur, extended ? 1 : 49, 0f, false, false, false);
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM,
                            partner, dict, anim,
                            8.0f, -8.0f, dur, extended ? 1 : 49, 0f, false, false, false);
                        // Only the 15s loop gets an explicit stop. The 3s intro relies on its
                        // duration argument alone.
                        if (extended)
                        {
                            // Stop after the loop so peds don't get stuck.
                            int partnerHandle = 0;
                            // Raw handles are captured so the stop can re-resolve both peds 15s
                            // later. If a ped is gone by then, FromHandle yields nothing usable
                            // and that ped is skipped.
                            try { partnerHandle = partner.Handle; } catch { }
                            int playerHandle = 0;
                            try { playerHandle = player.Handle; } catch { }
                            // Runs dur ms after the anim call, which is 1800 + 15000 = 16800ms
                            // after DoKiss returns.
                            OtbMainThread.ScheduleIn(dur, new Action(delegate
                            {
                                try
                                {
                                    var pe = GTA.Entity.FromHandle(partnerHandle);
                                    var pPed = pe as GTA.Ped;
                                    if (pPed != null && pPed.Exists() && !pPed.IsDead)
                                    {
                                        try { pPed.Task.ClearAnimation(dict, anim); } catch { }
                                    }
                                    var ple = GTA.Entity.FromHandle(playerHandle);
                                    var plPed = ple as GTA.Ped;
                                    if (plPed != null && plPed.Exists() && !plPed.IsDead)
                                    {
                                        try { plPed.Task.ClearAnimation(dict, anim); } catch { }
                                    }
                                }
                                catch { }
                            }));
                        }
                    }
                    else
                    {
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_STAND_STILL, player, dur);
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_STAND_STILL, partner, dur);
                    }
                    try { UI.Notify(extended ? "~p~Making out~s~ \ud83d\udc8b" : "~p~Kiss~s~ \ud83d\udc8b"); } catch { }
                }
                catch { }
            });

            // Make-out gives twice the kiss reward: rep +8 and interest +4, against +4 and +2.
            int repBump = extended ? 8 : 4;
            int interestBump = extended ? 4 : 2;
            BumpAndLog(partner, extended ? "make_out" : "kiss", repBump, interestBump);
            StampCooldown(partner);
            PublishCanonDeal(player, extended ? "Player made out with a partner" : "Player kissed a partner");
            return true;
        }

        // HOLD_HANDS — partner walks alongside the player locked to them.
        // Native TASK_FOLLOW_TO_OFFSET_OF_ENTITY keeps the partner holding
        // pace + close.
        private static bool DoHoldHands(GTA.Ped player, GTA.Ped partner)
        {
            try
            {
                try { partner.Task.ClearAll(); } catch { }
                // x=-0.5 places partner on player's left, close enough to
                // imply hand-holding.
                GTA.Native.Function.Call(GTA.Native.Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY,
                    partner, player, -0.5f, 0f, 0f, 1.0f, -1, 0.5f, true);
                try { UI.Notify("~p~Holding hands~s~ — she's walking with you."); } catch { }
            }
            catch { }

            // Light bump — hand-holding is sweet but not explicit.
            BumpAndLog(partner, "hold_hands", repBump: 2, interestBump: 1);
            StampCooldown(partner);
            PublishCanonDeal(player, "Player walked holding hands with a partner");
            return true;
        }

        // CUDDLE — partner moves close, both seated side by side,
        // hold for up to ~40s. Uses scenario for native ped seat positioning.
        private static bool DoCuddle(GTA.Ped player, GTA.Ped partner)
        {
            // Move partner 0.4u to the player's right.
            Vector3 pPos = player.Position;
            float pHead = 0f;
            try { pHead = player.Heading; } catch { }
            Vector3 right = RightVectorFromHeading(pHead);
            Vector3 target = pPos + right * 0.4f;
            // The approach is allowed up to 2200ms, and the seat scenario starts at 2400ms, so the
            // walk has timed out or finished before ClearAll runs.
            try { partner.Task.GoStraightTo(target, 2200, pHead, 0.1f); } catch { }

            OtbMainThread.ScheduleIn(2400, delegate
            {
                try
                {
                    if (!Alive(player) || !Alive(partner)) return;
                    try { player.Task.ClearAll(); } catch { }
                    try { partner.Task.ClearAll(); } catch { }
                    // Sit both on the same wall (they're close together).
                    GTA.Native.Function.Call(GTA.Native.Hash.TASK_START_SCENARIO_IN_PLACE,
                        player, "WORLD_HUMAN_SEAT_WALL", 40000, true);
                    GTA.Native.Function.Call(GTA.Native.Hash.TASK_START_SCENARIO_IN_PLACE,
                        partner, "WORLD_HUMAN_SEAT_WALL", 40000, true);
                    // Partner looks at the player while cuddled.
                    try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_LOOK_AT_ENTITY, partner, player, 40000, 2048, 2); } catch { }
                    try { UI.Notify("~p~Cuddled up~s~ \ud83d\udc95"); } catch { }
                }
                catch { }
            });

            BumpAndLog(partner, "cuddle", repBump: 5, interestBump: 3);
            StampCooldown(partner);
            PublishCanonDeal(player, "Player cuddled with a partner");
            return true;
        }

        // WHISPER — both look at each other and the player gestures
        // briefly; we just set up the visual.
        private static bool DoWhisper(GTA.Ped player, GTA.Ped partner)
        {
            FaceAtOffset(player, partner, 0.5f);

            OtbMainThread.ScheduleIn(1500, delegate
            {
                try
                {
                    if (!Alive(player) || !Alive(partner)) return;
                    try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_LOOK_AT_ENTITY, partner, player, 4000, 2048, 2); } catch { }
                    try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_LOOK_AT_ENTITY, player, partner, 4000, 2048, 2); } catch { }
                    string gDict = "gestures@m@standing@casual";
                    if (TryRequestDict(gDict))
                    {
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM,
                            player, gDict, "gesture_easy_now",
                            4.0f, -4.0f, 2500, 49, 0f, false, false, false);
                    }
                    try { UI.Notify("~p~Whispered~s~ in her ear."); } catch { }
                }
                catch { }
            });

            // Unlike the other kinds, whisper publishes no canon fact. It only bumps stats and
            // stamps the cooldowns.
            BumpAndLog(partner, "whisper", repBump: 2, interestBump: 2);
            StampCooldown(partner);
            return true;
        }

        // ──────────────────────────────────────────────────────────
        // Helpers
        // ──────────────────────────────────────────────────────────

        private static bool Alive(GTA.Ped p)
        {
            if ((object)p == null) return false;
            // Ped access can throw once the underlying entity is gone, which is reported here as
            // not alive.
            try { return p.Exists() && !p.IsDead; } catch { return false; }
        }

        private static void StampCooldown(GTA.Ped partner)
        {
            int nowMs = Environment.TickCount;
            // The player-wide stamp is set even when the partner handle can't be read.
            _lastPlayerActionAtMs = nowMs;
            _playerActionStamped = true;
            try
            {
                int h = partner.Handle;
                if (h != 0) _lastActionPerPedAtMs[h] = nowMs;
            }
            catch { }
        }

        private static void FaceAtOffset(GTA.Ped player, GTA.Ped partner, float offset)
        {
            try
            {
                Vector3 pPos = player.Position;
                Vector3 hPos = partner.Position;
                // The target lies beyond the midpoint toward the partner by offset/2. Example:
                // peds 2u apart with offset 0.5 gives a target 1.25u from the player, so the
                // partner closes in by 0.75u.
                Vector3 mid = (pPos + hPos) * 0.5f;
                Vector3 dir = hPos - pPos;
                dir.Z = 0f;
                // Z is zeroed first so a height difference between the peds doesn't tilt the
                // facing direction.
                try { dir = dir.Normalized; }
                catch { dir = new Vector3(1f, 0f, 0f); }
                // Pull partner toward midpoint by offset.
                Vector3 target = mid + dir * (offset * 0.5f);
                try
                {
                    // partner moves toward target while facing player.
                    partner.Task.GoStraightTo(target, 2000, HeadingFromVector(-dir), 0.1f);
                }
                catch { }
                // Player faces partner.
                try
                {
                    GTA.Native.Function.Call(GTA.Native.Hash.TASK_ACHIEVE_HEADING,
                        player, HeadingFromVector(dir), 1200);
                }
                catch { }
            }
            catch { }
        }

        private static float HeadingFromVector(Vector3 dir)
        {
            try
            {
                // This yields a heading counter-clockwise from +Y. Example: (0,1) gives 0°, (-1,0)
                // gives 90°, and (1,0) gives -90°, which is wrapped to 270°.
                double rad = System.Math.Atan2(-dir.X, dir.Y);
                float deg = (float)(rad * 180.0 / System.Math.PI);
                if (deg < 0f) deg += 360f;
                return deg;
            }
            catch { return 0f; }
        }

        private static Vector3 RightVectorFromHeading(float headingDeg)
        {
            try
            {
                // This is the inverse of HeadingFromVector's convention. Heading 0 (facing +Y)
                // gives (1,0,0), and heading 90 (facing -X) gives (0,1,0), which is the ped's
                // right side in both cases.
                double rad = headingDeg * System.Math.PI / 180.0;
                float x = (float)System.Math.Cos(rad);
                float y = (float)System.Math.Sin(rad);
                return new Vector3(x, y, 0f);
            }
            catch { return new Vector3(1f, 0f, 0f); }
        }

        private static bool TryRequestDict(string dict)
        {
            try
            {
                GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, dict);
                int waited = 0;
                // Polls up to 11 times at 20ms intervals (0 through 200ms). If the dict hasn't
                // loaded by then, the caller takes its fallback path.
                while (waited < 220)
                {
                    bool loaded = false;
                    try { loaded = GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, dict); } catch { }
                    if (loaded) return true;
                    try { GTA.Script.Wait(20); } catch { }
                    waited += 20;
                }
                return false;
            }
            catch { return false; }
        }

        private static void BumpAndLog(GTA.Ped partner, string tag, int repBump, int interestBump)
        {
            try
            {
                var rec = OtbCore.GetOrCreateRecord(partner);
                if (rec != null)
                {
                    // Both stats are capped at 100 but have no lower clamp. Example: rep 98 plus a
                    // bump of 4 gives 100.
                    rec.RepWithMe = System.Math.Min(100, rec.RepWithMe + repBump);
                    rec.Interest = System.Math.Min(100, rec.Interest + interestBump);
                    if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                    // The tag uses game time, not TickCount, so these stamps are on a different
                    // clock from the cooldowns.
                    rec.KeyEvents.Add(tag + "@" + GTA.Game.GameTime);
                    // Only the newest 12 events are kept. Adding the 13th drops the oldest.
                    if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                }
            }
            catch { }
            // Cross-link with RelationshipMemory so the named-partner ledger
            // tracks recency + relationship tier transitions for her too.
            try
            {
                GTA.Ped player = LSL.player?.Character;
                // This runs even when the record lookup above failed, so the relationship ledger
                // can still log the act.
                if ((object)player != null && player.Exists()) OtbRelationshipMemory.OnIntimateAct(player, partner, tag);
            }
            catch { }
        }

        private static void PublishCanonDeal(GTA.Ped player, string blurb)
        {
            try
            {
                string zoneName = "";
                // A null or failing zone lookup leaves the name empty, and the fact text then
                // omits the " on <zone>" suffix.
                try { zoneName = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                OtbCanon.Publish(
                    OtbCanon.FactKind.Deal,
                    "@you",
                    "partner",
                    "",
                    zoneName,
                    player.Position,
                    blurb + (string.IsNullOrEmpty(zoneName) ? "" : " on " + zoneName) + ".",
                    null);
            }
            catch { }
        }

        // Public routing: callers feed in an action string ("hug" / "kiss" /
        // "make_out" / "hold_hands" / "cuddle" / "whisper") and we resolve
        // to IntimateKind for the caller.
        public static IntimateKind? ResolveAction(string action)
        {
            if (string.IsNullOrEmpty(action)) return null;
            // Lowercased and trimmed before matching, so "  Hug " resolves to Hug, and a
            // whitespace-only string becomes "" and returns null.
            string a = action.ToLowerInvariant().Trim();
            switch (a)
            {
                case "hug":
                case "give_hug":
                case "embrace":
                    return IntimateKind.Hug;
                case "kiss":
                case "peck":
                case "give_kiss":
                    return IntimateKind.Kiss;
                case "make_out":
                case "makeout":
                case "deep_kiss":
                    return IntimateKind.MakeOut;
                case "hold_hands":
                case "take_hand":
                    return IntimateKind.HoldHands;
                case "cuddle":
                case "snuggle":
                case "lay_together":
                    return IntimateKind.Cuddle;
                case "whisper":
                case "whisper_in_ear":
                case "lean_in_close":
                    return IntimateKind.Whisper;
                default:
                    return null;
            }
        }

        // Diagnostics summary.
        public static string DiagSummary()
        {
            try
            {
                // Counts handles stamped since load. Those peds may no longer exist.
                return "tracked=" + _lastActionPerPedAtMs.Count.ToString();
            }
            catch { return "?"; }
        }
    }
}
