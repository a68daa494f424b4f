using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// Cooperative idle animations between the player and a nearby street
    /// NPC.
    ///
    /// "Kick it with the homies on the block." The NPC walks up to a meet
    /// point between the two, the player turns toward them, and after a
    /// short delay both peds play the same scenario (smoke or drink).
    /// No combat, no money exchange. The NPC's rep with the player goes
    /// up a little and the hangout is published as a witnessed deal.
    ///
    /// Shift+H fires a smoke hangout with the locked dialog ped if there
    /// is one, otherwise with the closest eligible ped.
    ///
    /// SAFETY RULES
    ///   - Not while the NPC is in combat or fleeing
    ///   - Not while combat pressure is hot
    ///   - Not with NPCs whose rep with the player is below -20
    ///   - Per-NPC and per-player cooldowns prevent spam
    /// </summary>
    internal static class OtbHangoutActions
    {
        public static bool Enabled = true;

        /// <summary>How long both peds hold the shared scenario.</summary>
        private const int ACTION_DURATION_MS = 18000;

        /// <summary>1-minute cooldown per NPC.</summary>
        private const int PER_NPC_COOLDOWN_MS = 60000;

        /// <summary>12-second cooldown per player. Prevents spam-farming.</summary>
        private const int PLAYER_COOLDOWN_MS = 12000;

        /// <summary>Max distance NPC can be from player for hangout to feel
        /// shared.</summary>
        private const float MAX_PED_DISTANCE = 4.5f;

        /// <summary>Spacing between the two peds for each kind.</summary>
        private const float FACE_OFFSET_SMOKE = 1.4f;
        private const float FACE_OFFSET_DRINK = 1.2f;

        private static readonly Dictionary<int, int> _lastActionPerPedAtMs = new Dictionary<int, int>();
        private static int _lastPlayerActionAtMs = unchecked(Environment.TickCount - PLAYER_COOLDOWN_MS);
        /// <summary>
        /// Edge detection: holding Shift+H fires once, and the combo must be released before it can
        /// fire again.
        /// </summary>
        private static bool _comboHeldLastFrame = false;

        public enum HangoutKind { Smoke, Drink }

        /// <summary>Called from tick loop. Listens for our action hotkey.</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // Any Shift variant counts, so either physical Shift key works with H.
                bool combo = (Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey) ||
                              Game.IsKeyPressed(System.Windows.Forms.Keys.LShiftKey) ||
                              Game.IsKeyPressed(System.Windows.Forms.Keys.RShiftKey))
                          && Game.IsKeyPressed(System.Windows.Forms.Keys.H);
                if (combo && !_comboHeldLastFrame)
                {
                    // Target = the ped LSL is paired with (from the dialog
                    // lock) if there is one, otherwise the nearest
                    // eligible ped. Kind = smoke. Fires immediately
                    // without a confirm.
                    TryHotkeyHangout();
                }
                // Updated every tick, including ticks where nothing fires, so releasing the keys
                // re-arms the hotkey.
                _comboHeldLastFrame = combo;
            }
            catch { }
        }

        /// <summary>Immediate Shift+H hangout. No menu.</summary>
        private static void TryHotkeyHangout()
        {
            try
            {
                int lockedHandle = 0;
                // If the dialog lock lookup throws, the handle stays 0 and the nearest eligible
                // ped is used instead.
                try { lockedHandle = PremiumLiveDialog.GetLockedPedHandlePublic(); } catch { }
                GTA.Ped chosen = null;
                if (lockedHandle != 0)
                {
                    try
                    {
                        var ent = GTA.Entity.FromHandle(lockedHandle);
                        // A locked handle may point at a despawned entity or a non-ped, so it is
                        // accepted only when it resolves to a ped that still exists.
                        if (ent is GTA.Ped lp && lp.Exists()) chosen = lp;
                    }
                    catch { chosen = null; }
                }
                // Falls back to the nearest ped when there is no lock or the locked handle is
                // unusable.
                if (chosen == null) chosen = FindEligibleNearby();
                if (chosen == null)
                {
                    try { UI.Notify("~y~Nobody close to hang with.~s~"); } catch { }
                    return;
                }
                // The hotkey always requests a smoke hangout; every eligibility check happens
                // inside Trigger.
                Trigger(chosen, HangoutKind.Smoke);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Hangout.hotkey.ex", ex.Message); } catch { }
            }
        }

        /// <summary>Entry point: trigger a shared idle animation with a
        /// nearby NPC. Validates eligibility and cooldowns, then applies
        /// the animation pair.</summary>
        public static bool Trigger(Ped npc, HangoutKind kind)
        {
            if (!Enabled) return false;
            try
            {
                // Elapsed times are computed as int subtraction from this value, so the cooldown
                // checks keep working across a TickCount wrap.
                int now = Environment.TickCount;

                // Player cooldown.
                if (now - _lastPlayerActionAtMs < PLAYER_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Hangin' on cooldown.~s~"); } catch { }
                    return false;
                }

                // Player checks come after the cooldown check, so a cooldown notice can show even
                // with no live player.
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return false;
                if (player.IsDead) return false;
                if (npc == null || !npc.Exists()) return false;
                if (npc.IsDead) return false;

                // Hard blocks — don't smoke with NPC mid-fight or fleeing.
                if (npc.IsInCombat || npc.IsFleeing)
                {
                    try { UI.Notify("~r~Not the time.~s~"); } catch { }
                    return false;
                }
                // Centralized pressure gate.
                try
                {
                    // If the pressure check throws, the hangout is allowed; it is blocked only on
                    // a definite hot result, and without a notice.
                    if (OtbCombatPressure.IsHot())
                    {
                        return false;
                    }
                }
                catch { }

                // Distance check.
                float dist = npc.Position.DistanceTo(player.Position);
                if (dist > MAX_PED_DISTANCE)
                {
                    try { UI.Notify("~y~Too far. Get closer.~s~"); } catch { }
                    return false;
                }

                // NPC rep gate.
                try
                {
                    // This also creates a record for a ped with none. A null record or a failed
                    // lookup skips the rep gate.
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(npc);
                    // A rep of exactly -20 still passes; only -21 and below are refused.
                    if (rec != null && rec.RepWithMe < -20)
                    {
                        try { UI.Notify("~r~They ain't tryna kick it with you.~s~"); } catch { }
                        return false;
                    }
                }
                catch { }

                // NPC cooldown.
                int handle = 0;
                try { handle = npc.Handle; } catch { }
                // A zero handle skips both the per-NPC cooldown check and its later stamp, leaving
                // only the player cooldown.
                if (handle != 0 && _lastActionPerPedAtMs.TryGetValue(handle, out int last))
                {
                    if (now - last < PER_NPC_COOLDOWN_MS)
                    {
                        try { UI.Notify("~y~Already kicked it with them recently.~s~"); } catch { }
                        return false;
                    }
                }

                // Apply: both peds do the same idle scenario.
                // Scenario chosen by kind:
                //   Smoke -> WORLD_HUMAN_SMOKING_POT
                //   Drink -> WORLD_HUMAN_DRINKING
                // The NPC's rep with player goes up by 3 (cap 100).
                ApplyShared(player, npc, kind);

                // Cooldowns are stamped only after all checks pass, so a refused attempt does not
                // start either cooldown.
                _lastPlayerActionAtMs = now;
                if (handle != 0) _lastActionPerPedAtMs[handle] = now;

                // dist is formatted to one decimal place, e.g. 3.46 logs as "3.5".
                try { OtbCrashTrail.Log("Hangout.fired", kind.ToString() + " with h=" + handle.ToString() + " dist=" + dist.ToString("F1")); } catch { }

                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Hangout.fire.ex", ex.Message); } catch { }
                return false;
            }
        }

        private static void ApplyShared(Ped player, Ped npc, HangoutKind kind)
        {
            // Phase 1: NPC walks into a position near the player facing
            // them. Phase 2 (after timer): same idle scenario for both.
            Vector3 playerPos = player.Position;
            Vector3 npcPos = npc.Position;
            // Worked example: player at (0,0), NPC at (4,0). Mid is (2,0), npcDir is (1,0), and
            // the smoke offset 1.4 gives ideal (2.7,0), so the NPC ends 2.7 m from the player.
            Vector3 mid = (playerPos + npcPos) * 0.5f;

            // Determine the meet-point: midpoint between the two peds so
            // neither has to cross the other's personal space.
            Vector3 npcDir = (npcPos - playerPos);
            // Height is flattened so the meet point and headings use only the horizontal
            // direction.
            npcDir.Z = 0f;
            // If normalizing throws, +X is used as the direction.
            try { npcDir = npcDir.Normalized; } catch { npcDir = new Vector3(1f, 0f, 0f); }
            float offset = (kind == HangoutKind.Smoke) ? FACE_OFFSET_SMOKE : FACE_OFFSET_DRINK;
            Vector3 ideal = mid + npcDir * (offset * 0.5f);

            // Have NPC walk to ideal location, facing the player.
            try
            {
                // -npcDir points from the NPC back toward the player, so the NPC arrives facing
                // them. 2000 is the time allowed for the walk.
                npc.Task.GoStraightTo(ideal, 2000, GetHeadingFromVector(-npcDir), 0.1f);
            }
            catch { }
            // Player also turns to face NPC.
            try
            {
                // npcDir points from the player toward the NPC, turning the player over up to 1500
                // ms.
                Function.Call(Hash.TASK_ACHIEVE_HEADING, player, GetHeadingFromVector(npcDir), 1500);
            }
            catch { }

            // Phase 2 deferred to the main thread. On start: clear ALL
            // tasks on both peds the same frame so leftover tasks don't
            // block the scenario.
            OtbMainThread.ScheduleIn(2200, () =>
            {
                try
                {
                    // Either ped can die or despawn during the 2.2 s delay, so both are checked
                    // again before any task is issued.
                    if (!player.Exists() || player.IsDead) return;
                    if (!npc.Exists() || npc.IsDead) return;

                    // The same scenario goes to both peds so their animations match.
                    string scenario = (kind == HangoutKind.Smoke) ? "WORLD_HUMAN_SMOKING_POT" : "WORLD_HUMAN_DRINKING";
                    // Kill any existing native task on player + NPC so
                    // both peds are in a known state, then immediately
                    // fire the hangout scenario.
                    try { player.Task.ClearAll(); } catch { }
                    try { npc.Task.ClearAll(); } catch { }
                    // Both scenarios run for ACTION_DURATION_MS (18 s).
                    try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, scenario, ACTION_DURATION_MS, true); } catch { }
                    try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, npc, scenario, ACTION_DURATION_MS, true); } catch { }

                    // actionText is used in the notice and in the key event tag, e.g.
                    // "hangout_smoke@<game time>".
                    string actionText = (kind == HangoutKind.Smoke) ? "smoke" : "drink";
                    string header = (kind == HangoutKind.Smoke) ? "~g~" : "~b~";
                    try { UI.Notify(header + "Kickin' it~s~ — " + actionText + " on the block."); } catch { }

                    // Rep nudge: a hangout is a deliberate, sustained
                    // social action.
                    try
                    {
                        var rec = OtbCore.GetOrCreateRecord(npc);
                        if (rec != null)
                        {
                            // Capped at 100: a rep of 99 becomes 100, and 100 stays 100.
                            rec.RepWithMe = Math.Min(100, rec.RepWithMe + 3);
                            if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                            rec.KeyEvents.Add("hangout_" + actionText + "@" + Game.GameTime);
                            // Keeps only the 12 newest key events by dropping the oldest, which
                            // sits at index 0.
                            if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                        }
                    }
                    catch { }

                    // Publish the hangout as a witnessed Deal into
                    // regional canon, naming both participants and the
                    // zone, so later dialogue can come back to it.
                    try
                    {
                        string zoneName = "";
                        // A failed or null zone lookup leaves the name empty, and the summary then
                        // omits the " on <zone>" part.
                        try { zoneName = Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                        OtbCanon.Publish(OtbCanon.FactKind.Deal,
                            "@you", "homie",
                            "",
                            zoneName,
                            player.Position,
                            "Player and a homie kicked it" + (string.IsNullOrEmpty(zoneName) ? "" : " on " + zoneName) + ".",
                            null);
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("Hangout.apply.ex", ex.Message); } catch { }
                }
            });
        }

        /// <summary>Compute heading (degrees) from a direction vector. GTA
        /// convention: 0 = north (+Y), headings grow counter-clockwise.
        /// Heading from vector (x, y, 0): atan2(-x, y).</summary>
        private static float GetHeadingFromVector(Vector3 dir)
        {
            try
            {
                // Worked values: (0,1) gives 0°. (-1,0) gives atan2(1,0) = 90°. (1,0) gives -90°,
                // which is wrapped to 270°.
                double rad = Math.Atan2(-dir.X, dir.Y);
                float deg = (float)(rad * 180.0 / Math.PI);
                // Wraps negative results so the returned heading is always in [0, 360).
                if (deg < 0f) deg += 360f;
                return deg;
            }
            catch { return 0f; }
        }

        /// <summary>Find closest eligible ped within MAX_PED_DISTANCE and
        /// not in combat, not in a vehicle, not fleeing. Used by the
        /// hotkey-pick path.</summary>
        private static Ped FindEligibleNearby()
        {
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null) return null;
                // The nearby query can return peds just outside the radius or the player, so both
                // are filtered again below.
                Ped[] peds = GTA.World.GetNearbyPeds(player, MAX_PED_DISTANCE, System.Array.Empty<GTA.Model>());
                if (peds == null) return null;
                Ped best = null;
                float bestDist = float.MaxValue;
                Vector3 playerPos = player.Position;
                foreach (Ped p in peds)
                {
                    if (p == null) continue;
                    // The player is skipped, and so is any ped whose comparison throws.
                    try { if (p.Equals(player)) continue; } catch { continue; }
                    try { if (!p.Exists() || p.IsDead) continue; } catch { continue; }
                    // Unlike the existence check, a throw here or on the vehicle check does not
                    // exclude the ped.
                    try { if (p.IsInCombat || p.IsFleeing) continue; } catch { }
                    try { if (p.IsInVehicle()) continue; } catch { }
                    float d;
                    try { d = p.Position.DistanceTo(playerPos); } catch { continue; }
                    if (d > MAX_PED_DISTANCE) continue;
                    // A strict less-than keeps the first ped found when two are at equal distance.
                    if (d < bestDist) { bestDist = d; best = p; }
                }
                return best;
            }
            catch { return null; }
        }

        // ==================== AI INTERACTIONS API ====================

        /// <summary>Map an idea action name to a hangout kind. Returns
        /// null when the name isn't a hangout.</summary>
        public static HangoutKind? ResolveAction(string actionName)
        {
            if (string.IsNullOrEmpty(actionName)) return null;
            // Matching ignores case and surrounding whitespace, so " Spark " maps to Smoke.
            string a = actionName.ToLowerInvariant().Trim();
            switch (a)
            {
                case "share_smoke":
                case "smoke_together":
                case "pass_blunt":
                case "spark": return HangoutKind.Smoke;
                case "share_drink":
                case "drink_together":
                case "shots":
                case "toast": return HangoutKind.Drink;
            }
            return null;
        }

        /// <summary>Diagnostic: how many peds currently have a hangout
        /// cooldown entry.</summary>
        public static string DiagSummary()
        {
            try
            {
                // Entries are never removed in this class, so this counts every ped handle ever
                // stamped, including expired cooldowns.
                int p2 = _lastActionPerPedAtMs.Count;
                return "active_peds=" + p2.ToString();
            }
            catch { return "?"; }
        }

    }
}
