/*
 * Sends the player's spawned crew peds after a chosen ped and keeps them fighting until they
 * regroup. CommandTarget checks the target and builds or resets one UnitState per crew ped in the
 * shared _units list. Each unit is then either ordered out of its vehicle or engaged at once.
 * OnTick must run repeatedly: it orders riders out, gives on-foot units a short grace period, and
 * then calls EngageTick, which picks the nearest active threat, moves to a flank point and issues
 * combat tasks under throttles. A dead target, an expired assist window or too much distance
 * switches a unit to regrouping with the player, and the unit is dropped from _units after a fixed
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    internal static class OtbCrewTacticalAssist
    {
        /// <summary>
        /// Master switch. When false, CommandTarget returns 0 and OnTick does nothing, but existing
        /// unit states are kept.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// All timings are Game.GameTime milliseconds. An engaged unit is sent to regroup once this
        /// long has passed since CommandTarget stamped StartedAt.
        /// </summary>
        private const int MAX_ASSIST_MS = 85000;
        /// <summary>
        /// After a unit is first seen on foot, EngageTick waits this long so the vehicle exit can
        /// finish.
        /// </summary>
        private const int EXIT_GRACE_MS = 850;
        /// <summary>
        /// Minimum gap between combat task rounds. LastTaskAt is also read by IssueExitIfNeeded to
        /// repeat exit orders.
        /// </summary>
        private const int TASK_THROTTLE_MS = 1350;
        /// <summary>
        /// Minimum gap between flank move orders.
        /// </summary>
        private const int MOVE_THROTTLE_MS = 2600;
        /// <summary>
        /// How long a regrouping unit stays in _units before OnTick removes it.
        /// </summary>
        private const int REGROUP_TTL_MS = 15000;
        /// <summary>
        /// If the chosen threat is farther than this from the unit, EngageTick starts a regroup.
        /// </summary>
        private const float ENGAGE_RADIUS_M = 85f;

        /// <summary>
        /// Per-crew-ped assist state, keyed by Handle. Timestamp fields use 0 for "never", so `now
        /// - 0` passes every throttle on the first check.
        /// </summary>
        private sealed class UnitState
        {
            /// <summary>
            /// Ped handle captured when the state was created. StateFor and IsActivelyEngaging
            /// match on it.
            /// </summary>
            public int Handle;
            public Ped Ped;
            public Ped Target;
            public string TargetGang;
            public string TargetName;
            /// <summary>
            /// Order of the ped within the command (0, 1, 2…). It spreads flank points, follow
            /// offsets and the staggered extra call in EngageTick.
            /// </summary>
            public int Slot;
            public int StartedAt;
            /// <summary>
            /// Time the unit was first seen out of its vehicle. IssueExitIfNeeded resets it to 0 on
            /// every exit order so the grace period restarts.
            /// </summary>
            public int FirstOnFootAt;
            public int LastTaskAt;
            public int LastMoveAt;
            public int LastThreatScanAt;
            public int LastRegroupTaskAt;
            public bool ExitIssued;
            public bool Regrouping;
            public int RegroupStartedAt;
            /// <summary>
            /// Cached result of PickCurrentThreat, reused for up to 1200 ms. It starts as the
            /// commanded target.
            /// </summary>
            public Ped CurrentThreat;
            /// <summary>
            /// Target position when the command was given, or Vector3.Zero if it could not be read.
            /// </summary>
            public Vector3 ScenePos;
        }

        /// <summary>
        /// Shared between command and tick. OnTick removes entries whose ped is gone and regrouping
        /// entries past REGROUP_TTL_MS.
        /// </summary>
        private static readonly List<UnitState> _units = new List<UnitState>();
        /// <summary>
        /// Handles of targets already credited, so several units on one target report the kill only
        /// once. Entries are never removed.
        /// </summary>
        private static readonly HashSet<int> _notedDownTargets = new HashSet<int>();

        /// <summary>
        /// True while an assigned crew member is in tactical engagement (exiting the car or
        /// actively moving/firing at the command target), i.e. no longer riding.
        /// A regrouping / completed assist reports false.
        /// </summary>
        public static bool IsActivelyEngaging(Ped p)
        {
            if (p == null) return false;
            try
            {
                // The first state with a matching handle decides the result. A unit still in its
                // car after an exit order also counts, because Target is set and Regrouping is
                // false.
                int h = p.Handle;
                foreach (var u in _units)
                {
                    if (u == null || u.Handle != h) continue;
                    return !u.Regrouping && u.Target != null;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns how many crew peds were put on the target, or 0 when disabled, rejected or on
        /// error.
        /// </summary>
        public static int CommandTarget(Ped target)
        {
            if (!Enabled) return 0;
            try
            {
                string reject;
                if (!IsValidCommandTarget(target, out reject))
                {
                    try { UI.Notify("~y~Crew:~s~ " + reject); } catch { }
                    return 0;
                }
                // OtbCrew.RideWithPlayer is called before crew peds are collected. A failure there
                // is ignored.
                try { OtbCrew.RideWithPlayer(); } catch { }
                Ped player = LSL.player != null ? LSL.player.Character : null;
                if (!ValidPed(player)) return 0;

                // The gang name stays empty if no gang profile is found. IsActiveThreat and
                // NoteTargetDown then skip their gang-based logic.
                string gangName = "";
                string targetName = "target";
                try
                {
                    PremiumNightlife.GangProfile gp = PremiumNightlife.GetGangProfile(target);
                    if (gp != null) gangName = gp.Name ?? "";
                }
                catch { }
                try
                {
                    OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(target);
                    if (r != null && !string.IsNullOrWhiteSpace(r.AssignedName)) targetName = r.AssignedName;
                }
                catch { }

                try { PrimeTarget(target); } catch { }

                int assigned = 0;
                int slot = 0;
                // Only members whose LastSpawnedHandle resolves to a live ped get a unit. Slot
                // counts just those, so a member without a ped leaves no gap in the numbering.
                foreach (var m in OtbCrew.Members)
                {
                    if (m == null) continue;
                    Ped p = FindPedByHandle(m.LastSpawnedHandle);
                    if (!ValidPed(p)) continue;
                    PrimeCrewPed(p, m);
                    // Reuses any existing state for this ped, so a repeated command resets it in
                    // place rather than adding a duplicate. Every field is then reset below.
                    UnitState u = StateFor(p);
                    u.Ped = p;
                    u.Target = target;
                    u.TargetGang = gangName;
                    u.TargetName = targetName;
                    u.Slot = slot++;
                    u.StartedAt = Game.GameTime;
                    u.FirstOnFootAt = 0;
                    u.LastTaskAt = 0;
                    u.LastMoveAt = 0;
                    u.LastThreatScanAt = 0;
                    u.LastRegroupTaskAt = 0;
                    u.ExitIssued = false;
                    u.Regrouping = false;
                    u.RegroupStartedAt = 0;
                    u.CurrentThreat = target;
                    try { u.ScenePos = target.Position; } catch { u.ScenePos = Vector3.Zero; }

                    // A ped still in a vehicle gets an exit order and counts as assigned. OnTick
                    // begins engaging it only after it is on foot and the grace period has passed.
                    if (IssueExitIfNeeded(u))
                    {
                        assigned++;
                        continue;
                    }
                    EngageTick(u, Game.GameTime);
                    assigned++;
                }

                // Police dispatch, the reaction event and the notification happen once per
                // command, and only if at least one ped was assigned.
                if (assigned > 0)
                {
                    Vector3 scenePos = Vector3.Zero;
                    try { scenePos = target.Position; } catch { }
                    try
                    {
                        OtbGunshotPoliceDispatch.NotifyGunshot(
                            scenePos,
                            "911 callers reporting shots fired near a gang dispute",
                            4);
                    }
                    catch { }
                    try { OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.Gunshot, 0, scenePos, 55f); } catch { }
                    try { UI.Notify("~r~Crew:~s~ " + assigned + " homie(s) moving tactically on " + targetName + "."); } catch { }
                }
                return assigned;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrewTactical.command.ex", ex.Message); } catch { }
                return 0;
            }
        }

        public static void OnTick()
        {
            if (!Enabled || _units.Count == 0) return;
            try
            {
                int now = Game.GameTime;
                // Iterates backwards so RemoveAt(i) does not skip the next entry.
                for (int i = _units.Count - 1; i >= 0; i--)
                {
                    UnitState u = _units[i];
                    if (u == null || !ValidPed(u.Ped))
                    {
                        _units.RemoveAt(i);
                        continue;
                    }
                    if (u.Regrouping)
                    {
                        TickRegroup(u, now);
                        // The unit keeps regrouping every tick until REGROUP_TTL_MS has passed
                        // since StartRegroup, and is then dropped. A later command can recreate it
                        // through StateFor.
                        if (now - u.RegroupStartedAt > REGROUP_TTL_MS) _units.RemoveAt(i);
                        continue;
                    }
                    // A target that no longer exists, is dead, or throws when read counts as down.
                    bool down = !ValidPed(u.Target);
                    if (!down)
                    {
                        try { down = u.Target.IsDead; } catch { down = true; }
                    }
                    if (down)
                    {
                        NoteTargetDown(u);
                        StartRegroup(u, now, "target down");
                        continue;
                    }
                    // MAX_ASSIST_MS is measured from the command, not from when the ped reached
                    // the fight.
                    if (now - u.StartedAt > MAX_ASSIST_MS)
                    {
                        StartRegroup(u, now, "heat window closed");
                        continue;
                    }

                    // While the ped is still in a vehicle, IssueExitIfNeeded returns true and
                    // engagement is skipped for this tick.
                    if (IssueExitIfNeeded(u)) continue;
                    bool inVeh = false;
                    try { inVeh = u.Ped.IsInVehicle(); } catch { }
                    if (!inVeh)
                    {
                        // The first on-foot tick only records the time, so at least EXIT_GRACE_MS
                        // passes before the first EngageTick.
                        if (u.FirstOnFootAt == 0)
                        {
                            u.FirstOnFootAt = now;
                            continue;
                        }
                        if (now - u.FirstOnFootAt < EXIT_GRACE_MS) continue;
                    }
                    EngageTick(u, now);
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrewTactical.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Runs one engagement step: choose a threat, regroup if out of range, reposition if far or
        /// blocked, then re-prime and reissue combat tasks at most every TASK_THROTTLE_MS.
        /// </summary>
        private static void EngageTick(UnitState u, int now)
        {
            if (u == null || !ValidPed(u.Ped) || !ValidPed(u.Target)) return;
            try
            {
                Ped threat = PickCurrentThreat(u, now);
                if (!ValidPed(threat)) return;
                Vector3 enemy = threat.Position;
                Vector3 mePos = u.Ped.Position;
                float d = mePos.DistanceTo(enemy);
                // Distance is measured to the current threat, which may be a nearby gang member
                // rather than the commanded target.
                if (d > ENGAGE_RADIUS_M)
                {
                    StartRegroup(u, now, "too far from scene");
                    return;
                }
                bool hasLos = false;
                try
                {
                    hasLos = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
                        u.Ped, threat, 17);
                }
                catch { }

                // A move is ordered when the threat is over 24 m away or line of sight fails,
                // throttled separately from combat tasks. Example: at d = 30 with a last move 3000
                // ms ago, the move is ordered.
                if ((d > 24f || !hasLos) && now - u.LastMoveAt > MOVE_THROTTLE_MS)
                {
                    Vector3 flank = FlankPoint(u, threat);
                    // If the native call throws, the managed GoTo with no timeout is used instead.
                    try { Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, u.Ped, flank.X, flank.Y, flank.Z, 2.2f, 0, 0, 786603, 0f); }
                    catch
                    {
                        try { u.Ped.Task.GoTo(flank, -1); } catch { }
                    }
                    u.LastMoveAt = now;
                }

                // Everything below runs at most once per TASK_THROTTLE_MS per unit. Exit orders
                // also stamp LastTaskAt.
                if (now - u.LastTaskAt < TASK_THROTTLE_MS) return;
                u.LastTaskAt = now;

                try { AutoWeapon(u.Ped, null); } catch { }
                try { PrimeCrewPedForCombat(u.Ped); } catch { }
                try { PrimeTarget(threat); } catch { }

                // Only between 9 and 42 m, and only in one whole second out of five, offset by
                // Slot so units alternate. Example: at now = 12000 ms, slot 3 gives (12 + 3) % 5 =
                // 0 and fires, while slot 0 gives 2 and does not.
                if (d > 9f && d < 42f && ((now / 1000) + u.Slot) % 5 == 0)
                {
                    try { Function.Call(unchecked((Hash)(-8875702904249183452L)), u.Ped, threat, 2200, false); } catch { }
                }

                try
                {
                    Function.Call(NativeHashHelper.FromLong(637987121588266866L), u.Ped, threat, 1700,
                        HashConstants.FiringPattern.RifleFullAuto);
                }
                catch { }

                try
                {
                    // The combat task is reissued every task round. If the native call throws, the
                    // managed Combat task is used instead.
                    Function.Call(Hash.TASK_COMBAT_PED, u.Ped, threat, 0, 16);
                }
                catch
                {
                    try { u.Ped.Task.Combat(threat); } catch { }
                }

                try
                {
                    // Reports gunfire at the threat's position on every task round, not just once
                    // per command.
                    OtbGunshotPoliceDispatch.NotifyGunshot(enemy, "911 callers reporting active gunfire", 4);
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrewTactical.engage.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns the nearest active threat to the unit, taken from peds within 38 m of the
        /// commanded target. It falls back to the target itself.
        /// </summary>
        private static Ped PickCurrentThreat(UnitState u, int now)
        {
            try
            {
                // The cached threat is reused for 1200 ms while it remains valid. A dead cached
                // threat forces an immediate rescan.
                if (now - u.LastThreatScanAt < 1200 && ValidPed(u.CurrentThreat)) return u.CurrentThreat;
                u.LastThreatScanAt = now;
                Ped best = u.Target;
                // bestD starts at MaxValue, so if no ped qualifies the result stays u.Target.
                float bestD = float.MaxValue;
                Vector3 center = u.Target.Position;
                Ped[] around = null;
                try { around = World.GetNearbyPeds(center, 38f); } catch { }
                if (around != null)
                {
                    foreach (Ped p in around)
                    {
                        if (!ValidPed(p)) continue;
                        // Crew peds, the player and police are never chosen, even if shooting.
                        if (OtbCrew.IsInCrewPed(p)) continue;
                        try { if (LSL.player != null && p == LSL.player.Character) continue; } catch { }
                        try { if (LsFunctions.IsPolice(p)) continue; } catch { }
                        bool active = IsActiveThreat(p, u);
                        if (!active) continue;
                        float dd = 9999f;
                        // If the distance cannot be read it defaults to 9999, so such a ped is
                        // chosen only when nothing closer qualifies.
                        try { dd = p.Position.DistanceTo(u.Ped.Position); } catch { }
                        if (dd < bestD)
                        {
                            bestD = dd;
                            best = p;
                        }
                    }
                }
                u.CurrentThreat = best;
                return best;
            }
            catch
            {
                return u.Target;
            }
        }

        /// <summary>
        /// A ped qualifies if any of these hold: it is the commanded target, it is in combat
        /// against the player, it is shooting (by either check), or it belongs to the target's gang
        /// (case-insensitive name match) and holds a weapon other than unarmed.
        /// </summary>
        private static bool IsActiveThreat(Ped p, UnitState u)
        {
            if (!ValidPed(p)) return false;
            try { if (p == u.Target) return true; } catch { }
            Ped player = null;
            try { player = LSL.player != null ? LSL.player.Character : null; } catch { }
            try { if (player != null && p.IsInCombatAgainst(player)) return true; } catch { }
            try { if (p.IsShooting) return true; } catch { }
            try
            {
                if (Function.Call<bool>(Hash.IS_PED_SHOOTING, p)) return true;
            }
            catch { }
            bool gangishDrawn = false;
            try
            {
                var gp = PremiumNightlife.GetGangProfile(p);
                gangishDrawn = gp != null && !string.IsNullOrEmpty(u.TargetGang)
                    && string.Equals(gp.Name ?? "", u.TargetGang, StringComparison.OrdinalIgnoreCase)
                    && HasWeaponDrawn(p);
            }
            catch { }
            return gangishDrawn;
        }

        /// <summary>
        /// Places each unit on the player's side of the threat: `behind` metres back along the
        /// player-to-threat direction, shifted sideways by `sideDist`. Example: player at (0,0) and
        /// threat at (0,20) give inbound (0,1) and side (-1,0); slot 0 yields (0,20) − (0,12) +
        /// (6,0) = (6,8).
        /// </summary>
        private static Vector3 FlankPoint(UnitState u, Ped threat)
        {
            try
            {
                Ped player = LSL.player != null ? LSL.player.Character : null;
                Vector3 etPos = threat.Position;
                // Without a valid player, the threat is treated as approached from 12 m south,
                // which gives inbound (0,1).
                Vector3 playerPos = ValidPed(player) ? player.Position : (etPos + new Vector3(0f, -12f, 0f));
                Vector3 inbound = etPos - playerPos;
                inbound.Z = 0f;
                // Guards Normalize against a zero vector when the player stands on the threat.
                if (inbound.Length() < 0.1f) inbound = new Vector3(0f, 1f, 0f);
                inbound.Normalize();
                Vector3 side = new Vector3(-inbound.Y, inbound.X, 0f);
                // Even slots go to one side and odd slots to the other. sideDist cycles 6/8/10 m
                // by Slot % 3, and behind grows 2 m for every pair of slots (slot 3: 14 m back, 6
                // m over).
                float side01 = (u.Slot % 2 == 0) ? -1f : 1f;
                float sideDist = 6f + ((u.Slot % 3) * 2f);
                float behind = 12f + ((u.Slot / 2) * 2f);
                Vector3 flank = etPos - (inbound * behind) + (side * side01 * sideDist);
                // The height is taken from the threat, so the point sits at its ground level
                // rather than the player's.
                flank.Z = etPos.Z;
                return flank;
            }
            catch
            {
                // On any failure, a point around the threat within 12 m is used, or Vector3.Zero
                // if the threat cannot be read.
                try { return threat.Position.Around(12f); } catch { return Vector3.Zero; }
            }
        }

        /// <summary>
        /// Returns true while the ped is in a vehicle, so callers skip engaging. Returns false on
        /// foot or on error.
        /// </summary>
        private static bool IssueExitIfNeeded(UnitState u)
        {
            if (u == null || !ValidPed(u.Ped)) return false;
            try
            {
                bool inVeh = false;
                try { inVeh = u.Ped.IsInVehicle(); } catch { }
                if (!inVeh) return false;
                int now = Game.GameTime;
                // The exit order is repeated if more than 2500 ms have passed since LastTaskAt.
                // That covers a ped still seated after the first order.
                if (!u.ExitIssued || now - u.LastTaskAt > 2500)
                {
                    Vehicle v = null;
                    try { v = u.Ped.CurrentVehicle; } catch { }
                    try
                    {
                        if (v != null && v.Exists())
                        {
                            Function.Call(Hash.TASK_LEAVE_VEHICLE, u.Ped, v,
                                (int)LeaveVehicleFlags.BailOut);
                        }
                        else
                        {
                            u.Ped.Task.LeaveVehicle(LeaveVehicleFlags.None);
                        }
                    }
                    catch
                    {
                        try { u.Ped.Task.LeaveVehicle(); } catch { }
                    }
                    u.ExitIssued = true;
                    u.LastTaskAt = now;
                    // Restarts the on-foot grace period for the exit just ordered.
                    u.FirstOnFootAt = 0;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Switches the unit into regroup mode. It stays in _units until OnTick removes it after
        /// REGROUP_TTL_MS, and IsActivelyEngaging reports false from now on.
        /// </summary>
        private static void StartRegroup(UnitState u, int now, string reason)
        {
            if (u == null) return;
            try
            {
                u.Regrouping = true;
                u.RegroupStartedAt = now;
                // Zero makes the first TickRegroup issue its order immediately.
                u.LastRegroupTaskAt = 0;
                u.CurrentThreat = null;
                if (ValidPed(u.Ped))
                {
                    try { PremiumLiveDialog.ProtectPedAsAllyPublic(u.Ped); } catch { }
                    // Clears the combat tasks so the regroup orders are not overridden.
                    try { u.Ped.Task.ClearAll(); } catch { }
                }
                try { OtbCrashTrail.Log("CrewTactical.regroup", reason); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Every 2500 ms, either puts the unit into the player's vehicle or has it follow the
        /// player on foot.
        /// </summary>
        private static void TickRegroup(UnitState u, int now)
        {
            if (u == null || !ValidPed(u.Ped)) return;
            if (now - u.LastRegroupTaskAt < 2500) return;
            u.LastRegroupTaskAt = now;
            try
            {
                Ped player = LSL.player != null ? LSL.player.Character : null;
                if (!ValidPed(player)) return;
                Vehicle pv = null;
                bool playerInVeh = false;
                try { playerInVeh = player.IsInVehicle(); } catch { }
                try { if (playerInVeh) pv = player.CurrentVehicle; } catch { }
                if (playerInVeh && pv != null && pv.Exists())
                {
                    bool unitInSame = false;
                    try { unitInSame = u.Ped.IsInVehicle(pv); } catch { }
                    if (!unitInSame)
                    {
                        // A ped in some other vehicle is told to leave it, and the enter order is
                        // issued in the same step. If no seat is free, nothing more is ordered.
                        try { if (u.Ped.IsInVehicle()) u.Ped.Task.LeaveVehicle(); } catch { }
                        VehicleSeat? seat = PickFreeSeat(pv);
                        if (seat.HasValue)
                        {
                            try { u.Ped.Task.EnterVehicle(pv, seat.Value, -1, 3.0f); } catch { }
                        }
                    }
                }
                else
                {
                    try
                    {
                        // The follow offset alternates left and right by slot parity and trails
                        // further back per slot. Slot 0 gets (-1.2, -2.0); slot 3 gets (1.2,
                        // -3.2).
                        u.Ped.Task.FollowToOffsetFromEntity(player,
                            new Vector3(u.Slot % 2 == 0 ? -1.2f : 1.2f, -2.0f - u.Slot * 0.4f, 0f),
                            2.4f, -1, 1.5f, true);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Credits a downed target once per handle. Kill credit goes out only when a gang name was
        /// resolved, while the notification is shown for any newly noted handle.
        /// </summary>
        private static void NoteTargetDown(UnitState u)
        {
            if (u == null || u.Target == null) return;
            int h = 0;
            try { h = u.Target.Handle; } catch { }
            // A handle that could not be read (0) is neither recorded nor announced.
            if (h == 0 || _notedDownTargets.Contains(h)) return;
            _notedDownTargets.Add(h);
            try
            {
                if (!string.IsNullOrWhiteSpace(u.TargetGang))
                {
                    // "opp" is the label when no assigned name was found.
                    string opp = string.IsNullOrWhiteSpace(u.TargetName) ? "opp" : u.TargetName;
                    try { OtbPlayerClique.NoteRivalKill(u.TargetGang, opp, u.Target, true); } catch { }
                    try { OtbBodyCount.RegisterGangKill(u.TargetGang, opp, u.Target); } catch { }
                }
            }
            catch { }
            try { UI.Notify("~g~Crew:~s~ target down, regrouping to the car."); } catch { }
        }

        /// <summary>
        /// Rejects invalid peds, the player, crew peds and police. Accepts a ped that is hostile or
        /// shooting, or that has any gang profile. `reject` is empty on acceptance and holds the
        /// user-facing reason otherwise.
        /// </summary>
        private static bool IsValidCommandTarget(Ped target, out string reject)
        {
            reject = "aim at a real hostile or recognized opp.";
            try
            {
                if (!ValidPed(target)) return false;
                Ped player = LSL.player != null ? LSL.player.Character : null;
                if (player != null && target == player)
                {
                    reject = "that's you.";
                    return false;
                }
                if (OtbCrew.IsInCrewPed(target))
                {
                    reject = "that's one of your homies.";
                    return false;
                }
                try
                {
                    if (LsFunctions.IsPolice(target))
                    {
                        reject = "not sending crew at police from this command.";
                        return false;
                    }
                }
                catch { }
                // Each check is guarded separately, so one failing read does not block the others.
                bool active = false;
                try { if (player != null) active = target.IsInCombatAgainst(player); } catch { }
                try { active = active || target.IsShooting; } catch { }
                try { active = active || Function.Call<bool>(Hash.IS_PED_SHOOTING, target); } catch { }
                if (active) { reject = ""; return true; }
                bool gang = false;
                try { gang = PremiumNightlife.GetGangProfile(target) != null; } catch { }
                if (gang) { reject = ""; return true; }
                reject = "I only send homies at opps or active threats, not random civilians.";
                return false;
            }
            catch
            {
                reject = "couldn't verify that target.";
                return false;
            }
        }

        /// <summary>
        /// Prepares the target to be fought: sets the rival relationship group, lets it react to
        /// events, and applies the flee and combat attribute settings shown.
        /// </summary>
        private static void PrimeTarget(Ped target)
        {
            if (!ValidPed(target)) return;
            try { target.RelationshipGroup = LSL.rival_enemy; } catch { }
            try { target.BlockPermanentEvents = false; } catch { }
            try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, target, 0, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, target, 17, false); } catch { }
        }

        /// <summary>
        /// One-time setup when a ped is assigned. It keeps the ped persistent and on its task, arms
        /// it, and then applies the combat settings.
        /// </summary>
        private static void PrimeCrewPed(Ped p, OtbCrew.CrewMember member)
        {
            if (!ValidPed(p)) return;
            try { PremiumLiveDialog.ProtectPedAsAllyPublic(p); } catch { }
            try { p.BlockPermanentEvents = false; } catch { }
            try { p.AlwaysKeepTask = true; } catch { }
            try { p.CanSwitchWeapons = true; } catch { }
            try { p.IsPersistent = true; } catch { }
            try { AutoWeapon(p, member); } catch { }
            try { PrimeCrewPedForCombat(p); } catch { }
        }

        /// <summary>
        /// Called at assignment and again on every task round, so any drift in these settings is
        /// corrected repeatedly.
        /// </summary>
        private static void PrimeCrewPedForCombat(Ped p)
        {
            if (!ValidPed(p)) return;
            try { p.RelationshipGroup = LSL.playerRelationship; } catch { }
            try { p.FiringPattern = HashConstants.FiringPattern.RifleFullAuto; } catch { }
            // Raises accuracy to at least 70 and never lowers a higher value.
            try { p.Accuracy = Math.Max(70, p.Accuracy); } catch { }
            try { p.ShootRate = 650; } catch { }
            try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 0, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 1, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 5, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 20, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 38, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 41, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 52, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_RANGE, p, 2); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, p, 2); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, 2); } catch { }
        }

        /// <summary>
        /// Leaves a ped alone if it already holds any weapon other than unarmed. Otherwise it gives
        /// and equips a pistol with 250 rounds.
        /// </summary>
        private static void AutoWeapon(Ped p, OtbCrew.CrewMember member)
        {
            if (!ValidPed(p)) return;
            bool held = HasWeaponDrawn(p);
            if (held) return;
            var wep = WeaponHash.Pistol;
            try
            {
                if (member != null && member.Role == OtbCrew.Role.Shooter)
                {
                    var drawn = new[] { WeaponHash.MicroSMG, WeaponHash.MachinePistol, WeaponHash.Pistol };
                    // A Shooter's gun is picked from three by the hash of its Fingerprint string.
                    // If Math.Abs throws for int.MinValue, the catch keeps the pistol.
                    wep = drawn[Math.Abs((member.Fingerprint ?? "").GetHashCode()) % drawn.Length];
                }
            }
            catch { }
            try { p.Weapons.Give(wep, 250, true, true); } catch { }
            try { p.CanSwitchWeapons = true; } catch { }
        }

        private static bool HasWeaponDrawn(Ped p)
        {
            if (!ValidPed(p)) return false;
            try { return p.Weapons != null && p.Weapons.Current != null && p.Weapons.Current.Hash != WeaponHash.Unarmed; }
            catch { }
            return false;
        }

        /// <summary>
        /// Finds the state by handle or appends a new one. If the handle cannot be read, 0 is used
        /// as the key.
        /// </summary>
        private static UnitState StateFor(Ped p)
        {
            int h = 0;
            try { h = p.Handle; } catch { }
            foreach (var u in _units) if (u != null && u.Handle == h) return u;
            var nu = new UnitState { Handle = h, Ped = p };
            _units.Add(nu);
            return nu;
        }

        /// <summary>
        /// Linear scan of all world peds. It returns null for handle 0, for no match, or on error.
        /// </summary>
        private static Ped FindPedByHandle(int handle)
        {
            if (handle == 0) return null;
            try
            {
                Ped[] peds = World.GetAllPeds();
                if (peds == null) return null;
                foreach (Ped p in peds)
                {
                    if (p == null) continue;
                    try { if (p.Exists() && p.Handle == handle) return p; }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        private static bool ValidPed(Ped p)
        {
            // Missing, dead, or throwing peds all count as invalid.
            try { return p != null && p.Exists() && !p.IsDead; } catch { return false; }
        }

        /// <summary>
        /// Tries the front passenger seat, then the two rear seats, then seat indices from 3 up to
        /// the passenger capacity. Returns null if none is free or the vehicle is gone.
        /// </summary>
        private static VehicleSeat? PickFreeSeat(Vehicle v)
        {
            try
            {
                if (v == null || !v.Exists()) return null;
                if (v.IsSeatFree(VehicleSeat.Passenger)) return VehicleSeat.Passenger;
                if (v.IsSeatFree(VehicleSeat.LeftRear)) return VehicleSeat.LeftRear;
                if (v.IsSeatFree(VehicleSeat.RightRear)) return VehicleSeat.RightRear;
                try
                {
                    int cap = v.PassengerCapacity;
                    for (int i = 3; i < cap; i++)
                    {
                        VehicleSeat s = (VehicleSeat)i;
                        if (v.IsSeatFree(s)) return s;
                    }
                }
                catch { }
            }
            catch { }
            return null;
        }
    }
}
