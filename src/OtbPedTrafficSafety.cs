/*
 * Watches ambient pedestrians near the player and, when one stays on the road or a moving vehicle
 * is closing on it, tasks it to walk to a nearby off-road point. OnTick is the only entry point.
 * It throttles itself to one pass per RUN_INTERVAL_MS, filters peds through IsEligibleAmbientPed,
 * and keeps two per-handle maps: when each ped was first seen on the road, and when it was last
 * redirected. IsOnRoad and HasApproachingVehicleThreat decide whether to act, FindBestSidewalk and
 * IsUsefulSidewalk pick the destination, and RedirectToSidewalk issues the walk task. Game calls
 * are wrapped one by one, so a failing call skips only its own step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Ambient pedestrians who linger on the road while traffic is moving get redirected
    /// to a nearby sidewalk destination.
    /// </summary>
    internal static class OtbPedTrafficSafety
    {
        /// <summary>
        /// Checked first in OnTick; when false no pass runs and both per-handle maps are left as
        /// they are.
        /// </summary>
        public static bool Enabled = true;

        private const float SCAN_RADIUS = 85f;
        /// <summary>
        /// Minimum game-time gap between passes: after a pass at 1000, a tick at 1200 is skipped
        /// and one at 1460 runs (460 is at least 450).
        /// </summary>
        private const int RUN_INTERVAL_MS = 450;
        /// <summary>Ped must be on-road for this long before we redirect (ignore brief crossings).</summary>
        private const int ROAD_LINGER_MS = 650;
        /// <summary>
        /// Once a handle has been redirected, it is not redirected again for this long, even if it
        /// is still on the road.
        /// </summary>
        private const int REDIRECT_COOLDOWN_MS = 3500;
        /// <summary>
        /// The loop stops once this many redirects are made, so peds later in the nearby array are
        /// not visited until a later pass.
        /// </summary>
        private const int MAX_REDIRECTS_PER_RUN = 8;

        /// <summary>
        /// Handle to the game time when the ped was first seen on the road; removed when it is seen
        /// off the road or after it is redirected.
        /// </summary>
        private static readonly Dictionary<int, int> _roadSinceByHandle = new Dictionary<int, int>();
        /// <summary>
        /// Handle to the game time of its last redirect; entries are only dropped by the size cap
        /// in OnTick.
        /// </summary>
        private static readonly Dictionary<int, int> _lastRedirectByHandle = new Dictionary<int, int>();
        /// <summary>
        /// Game time of the last pass; 0 until the first one.
        /// </summary>
        private static int _lastRunMs;

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // No pass runs while either transition flag is set; if reading the flags throws,
                // the pass goes ahead.
                if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive)
                    return;
            }
            catch { }

            int now;
            try { now = Game.GameTime; } catch { return; }
            if (now - _lastRunMs < RUN_INTERVAL_MS) return;
            _lastRunMs = now;

            // Entries for peds that disappear are never removed one by one, so each map is wiped
            // whole once it passes 2500 entries; a wipe restarts every linger timer or every
            // cooldown.
            if (_roadSinceByHandle.Count > 2500) _roadSinceByHandle.Clear();
            if (_lastRedirectByHandle.Count > 2500) _lastRedirectByHandle.Clear();

            Ped player = null;
            try { player = Game.Player?.Character; } catch { }
            // _lastRunMs is already updated here, so a missing player also delays the next attempt
            // by a full interval.
            if (player == null || !player.Exists()) return;

            Ped[] nearby = null;
            try { nearby = OtbNearbyCache.GetCached(SCAN_RADIUS); } catch { }
            if (nearby == null || nearby.Length == 0) return;

            int redirects = 0;
            for (int i = 0; i < nearby.Length && redirects < MAX_REDIRECTS_PER_RUN; i++)
            {
                var ped = nearby[i];
                if (!IsEligibleAmbientPed(ped, player)) continue;

                int handle;
                Vector3 pos;
                try
                {
                    handle = ped.Handle;
                    pos = ped.Position;
                }
                catch { continue; }

                bool onRoad = IsOnRoad(pos);
                if (!onRoad)
                {
                    _roadSinceByHandle.Remove(handle);
                    continue;
                }
                // The first on-road sighting only starts the timer, so a ped is never redirected
                // on the pass that first sees it on the road, even when a vehicle is closing.
                if (!_roadSinceByHandle.ContainsKey(handle))
                {
                    _roadSinceByHandle[handle] = now;
                    continue;
                }

                int firstRoad = _roadSinceByHandle[handle];
                // Example: first seen on the road at 10000; the pass at 10450 gives 450 ms, which
                // is not lingering, and the pass at 10900 gives 900 ms, which is. A closing
                // vehicle skips this wait.
                bool lingering = (now - firstRoad) >= ROAD_LINGER_MS;
                bool approachingThreat = HasApproachingVehicleThreat(pos);
                if (!lingering && !approachingThreat) continue;

                int lastRedirect;
                if (_lastRedirectByHandle.TryGetValue(handle, out lastRedirect)
                    && (now - lastRedirect) < REDIRECT_COOLDOWN_MS)
                    continue;

                var sidewalk = FindBestSidewalk(pos);
                // FindBestSidewalk returns only useful points or Vector3.Zero, so this mainly
                // rejects a miss; the ped keeps its road timer and is tried again next pass.
                if (!IsUsefulSidewalk(pos, sidewalk)) continue;

                RedirectToSidewalk(ped, sidewalk);
                _lastRedirectByHandle[handle] = now;
                // If the ped is still on the road after the cooldown, it must be seen and linger
                // again before another redirect.
                _roadSinceByHandle.Remove(handle);
                redirects++;

                try
                {
                    OtbCrashTrail.Log("PedTrafficSafety.redirect",
                        "h=" + handle + " threat=" + approachingThreat);
                }
                catch { }
            }
        }

        /// <summary>
        /// True only for a live, on-foot, non-player human that is not in a vehicle, combat, flee,
        /// ragdoll, injured, shooting or melee state, and for which none of the other systems'
        /// handle checks returns true. A throwing check from those systems is ignored, except for
        /// LSL.CheckIfPedUsed.
        /// </summary>
        private static bool IsEligibleAmbientPed(Ped ped, Ped player)
        {
            if (ped == null || player == null) return false;
            try
            {
                if (!ped.Exists() || ped.IsDead || !ped.IsAlive) return false;
                if (ped == player || ped.IsPlayer || !ped.IsHuman) return false;
                if (ped.IsInVehicle() || ped.IsInCombat || ped.IsFleeing || ped.IsRagdoll || ped.IsInjured)
                    return false;
            }
            catch { return false; }

            int handle;
            try { handle = ped.Handle; } catch { return false; }
            if (handle == 0) return false;

            try { if (PremiumLiveDialog.GetLockedPedHandlePublic() == handle) return false; }
            catch { }
            try { if (PremiumLiveDialog.IsActiveConvoTarget(handle)) return false; }
            catch { }
            try { if (OtbDailyRoutine.IsRoutingPed(handle)) return false; }
            catch { }
            try { if (OtbActionCommitment.IsCommitted(handle)) return false; }
            catch { }
            try { if (OtbActiveHunt.IsActiveHunter(handle)) return false; }
            catch { }
            try { if (OtbGangIntent.IsManaged(handle)) return false; }
            catch { }

            // Unlike the handle checks above, an exception here rejects the ped.
            try { if (LSL.CheckIfPedUsed(ped, false, false)) return false; }
            catch { return false; }
            try
            {
                if (Function.Call<bool>(Hash.IS_PED_SHOOTING, (Entity)ped)
                    || Function.Call<bool>(Hash.IS_PED_IN_MELEE_COMBAT, (Entity)ped))
                    return false;
            }
            catch { }

            int pedType = -1;
            try { pedType = Function.Call<int>(Hash.GET_PED_TYPE, (Entity)ped); } catch { }
            // Any other type, including -1 when the native call fails, counts as eligible.
            switch (pedType)
            {
                case 6:  // cops
                case 27: // SWAT
                case 28: // animals
                case 29: // army
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Two tests: the native road check first, then a fallback that counts the point as on the
        /// road when the closest vehicle node returned lies within 5.5 m. A zero node or any
        /// exception counts as off the road.
        /// </summary>
        private static bool IsOnRoad(Vector3 pos)
        {
            try
            {
                if (Function.Call<bool>(Hash.IS_POINT_ON_ROAD, pos.X, pos.Y, pos.Z, 0))
                    return true;
            }
            catch { }
            try
            {
                var arg = new OutputArgument();
                if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE,
                    pos.X, pos.Y, pos.Z, arg, 1, 3f, 0))
                {
                    var node = arg.GetResult<Vector3>();
                    if (node != Vector3.Zero && node.DistanceTo(pos) <= 5.5f)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>True when a vehicle is close and closing fast on the walker.</summary>
        private static bool HasApproachingVehicleThreat(Vector3 pedPos)
        {
            Vehicle[] near = null;
            try { near = World.GetNearbyVehicles(pedPos, 22f); } catch { }
            if (near == null || near.Length == 0) return false;

            for (int i = 0; i < near.Length; i++)
            {
                var veh = near[i];
                if (veh == null) continue;
                try
                {
                    if (!veh.Exists() || veh.IsDead) continue;
                    Vector3 vel = veh.Velocity;
                    float speed = vel.Length();
                    if (speed < 3f) continue; // ~11 km/h — slow traffic is ignored
                    Vector3 toPed = pedPos - veh.Position;
                    float dist = toPed.Length();
                    // The minimum distance skips a vehicle so close that the direction to the ped
                    // is meaningless to normalise.
                    if (dist < 0.5f || dist > 22f) continue;
                    vel.Normalize();
                    toPed.Normalize();
                    // Cosine between the vehicle's direction of travel and the direction to the
                    // ped. Driving straight at the ped gives 1 and passing at right angles gives
                    // 0; above 0.35 means heading within about 70 degrees of the ped.
                    float closing = vel.X * toPed.X + vel.Y * toPed.Y + vel.Z * toPed.Z;
                    if (closing > 0.35f) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Tries three sources in order and returns the first that passes IsUsefulSidewalk: a safe
        /// coordinate near the ped within 28 m, then safe coordinates near 32 probe points (4 rings
        /// of 8 directions 45 degrees apart, nearest ring first), then the world's next sidewalk
        /// position. Returns Vector3.Zero if all fail. SnapToSidewalk returns its input on a miss,
        /// so a probe point itself can be chosen when it is off the road.
        /// </summary>
        private static Vector3 FindBestSidewalk(Vector3 pos)
        {
            Vector3 best = Vector3.Zero;
            try { best = OtbPedRealism.SnapToSidewalk(pos, 28f); } catch { }
            if (IsUsefulSidewalk(pos, best)) return best;

            // Ring sample around the ped.
            float[] rings = { 4f, 7f, 10f, 14f };
            for (int ri = 0; ri < rings.Length; ri++)
            {
                float ring = rings[ri];
                for (int ai = 0; ai < 8; ai++)
                {
                    double angle = (Math.PI * 2.0 * ai) / 8.0;
                    var probe = pos + new Vector3(
                        (float)Math.Cos(angle) * ring,
                        (float)Math.Sin(angle) * ring,
                        0f);
                    Vector3 candidate = Vector3.Zero;
                    try { candidate = OtbPedRealism.SnapToSidewalk(probe, 20f); } catch { }
                    if (IsUsefulSidewalk(pos, candidate)) return candidate;
                }
            }

            try
            {
                Vector3 walk = World.GetNextPositionOnSidewalk(pos);
                if (IsUsefulSidewalk(pos, walk)) return walk;
            }
            catch { }

            return Vector3.Zero;
        }

        private static bool IsUsefulSidewalk(Vector3 from, Vector3 dest)
        {
            if (dest == Vector3.Zero) return false;
            float hop = dest.DistanceTo(from);
            // Example: a point 1 m away is too close to help and one 40 m away is too far; a point
            // 3 m away counts only when IsOnRoad reports it off the road.
            if (hop < 1.5f || hop > 35f) return false;
            try
            {
                if (!IsOnRoad(dest)) return true;
            }
            catch { }
            // Still on/near the road graph but far enough away to count as off the carriageway.
            return hop >= 4f;
        }

        /// <summary>
        /// Path preferences are set first. All tasks, including the secondary task, are then
        /// cleared so earlier tasks do not run alongside the walk, and SET_PED_KEEP_TASK is applied
        /// last. If the native nav-mesh call throws, the managed FollowNavMeshTo is used instead.
        /// </summary>
        private static void RedirectToSidewalk(Ped ped, Vector3 sidewalk)
        {
            try
            {
                try { Function.Call(Hash.SET_PED_PATH_CAN_USE_LADDERS, (Entity)ped, false); }
                catch { }
                try { Function.Call(Hash.SET_PED_PATH_PREFER_TO_AVOID_WATER, (Entity)ped, true); }
                catch { }
                try { Function.Call(Hash.SET_PED_PATH_AVOID_FIRE, (Entity)ped, true); }
                catch { }

                try { ped.Task.ClearAll(); } catch { }
                try { Function.Call(Hash.CLEAR_PED_SECONDARY_TASK, (Entity)ped); }
                catch { }
                try
                {
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                        (Entity)ped, sidewalk.X, sidewalk.Y, sidewalk.Z,
                        1.00f, 9000, 0.8f, false, 0f);
                }
                catch
                {
                    try
                    {
                        ped.Task.FollowNavMeshTo(sidewalk, null,
                            -1, 0.25f, default(FollowNavMeshFlags), 40000f);
                    }
                    catch { }
                }

                try { Function.Call(Hash.SET_PED_KEEP_TASK, (Entity)ped, true); }
                catch { }
            }
            catch { }
        }
    }
}
