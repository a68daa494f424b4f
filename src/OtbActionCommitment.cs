/*
 * Keeps one record per ped of an ordered action (enter a vehicle, follow the player, wait at a
 * spot, walk to a point, ride with the player) and re-issues the matching task when the ped drifts
 * from it. The Commit* methods write an entry into a shared dictionary keyed by ped handle, stamp
 * its expiry and first verify time, and apply persistence and event-blocking settings to the ped.
 * OnTick must be called repeatedly. It prunes expired entries and peds that are gone, dead,
 * fighting, fleeing or ragdolled, and every 1500 ms per entry it hands off to the Verify* method
 * for that verb. Those methods release the entry on success or after too many retries, and limit
 * retasks to one per 2500 ms. An entered vehicle that the player shares is turned into a ride
 * commitment.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using RaldaLia;

namespace RaldaLia
{
    internal static class OtbActionCommitment
    {
        /// <summary>
        /// Mutable per-ped record. The Verify* methods change its timers, counters and vehicle
        /// handle in place, so those changes persist without writing the record back to the
        /// dictionary.
        /// </summary>
        private sealed class Commitment
        {
            /// <summary>
            /// Same value as the dictionary key; the Verify* methods use it to remove their own
            /// entry.
            /// </summary>
            public int        PedHandle;
            public Verb       Verb;
            /// <summary>
            /// Tick-count deadline. OnTick removes the entry once now passes it, and the ride
            /// verifier pushes it forward while the ride continues.
            /// </summary>
            public int        ExpiresAtMs;
            /// <summary>
            /// Tick-count time of the next verifier run; it is first set 1500 ms after the commit.
            /// </summary>
            public int        NextVerifyAtMs;
            /// <summary>
            /// Used by WaitHere, where it holds the ped's position at commit (or Vector3.Zero if
            /// reading it failed), and by GoToCoord, where it holds the destination; other verbs
            /// leave it zero.
            /// </summary>
            public Vector3    TargetCoord;
            /// <summary>
            /// Target vehicle for EnterVehicle. For RideWithPlayer it is 0 when no vehicle was
            /// found, and it is overwritten with the player's vehicle once the ped sits in it.
            /// </summary>
            public int        VehicleHandle;
            public int        IssuedAtMs;
            /// <summary>
            /// A value of 0 means no retask yet, which lets the first retask through the 2500 ms
            /// throttle.
            /// </summary>
            public int        LastRetaskAtMs;
            /// <summary>
            /// Counted against MAX_RETASKS by EnterVehicle, GoToCoord and the vehicle branch of
            /// RideWithPlayer; the follow and wait paths never increment it.
            /// </summary>
            public int        RetaskCount;
        }

        /// <summary>
        /// Keyed by ped handle, so each ped holds at most one commitment. A new Commit* call
        /// replaces the old entry, resetting its retry count and timers.
        /// </summary>
        private static readonly Dictionary<int, Commitment> _by = new Dictionary<int, Commitment>();

        /// <summary>
        /// When false, Commit* calls do nothing, IsCommitted and IsCommittedTo return false and
        /// OnTick skips its work. Existing entries stay stored, and Release still removes them.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Default lifetimes in milliseconds, used when the caller passes durationMs of 0 or less:
        /// 90 s to enter a vehicle, 10 min to follow, 15 min to wait, 60 s to walk and 30 min to
        /// ride.
        /// </summary>
        private const int DEFAULT_ENTER_VEHICLE_MS   = 90000;
        private const int DEFAULT_FOLLOW_MS          = 600000;
        private const int DEFAULT_WAIT_HERE_MS       = 900000;
        private const int DEFAULT_GO_TO_COORD_MS     = 60000;
        private const int DEFAULT_RIDE_WITH_PLAYER_MS = 1800000;

        /// <summary>
        /// Spacing between verifier runs for one entry. Combined with the 2500 ms retask throttle,
        /// a ped that keeps failing is retasked about every 3000 ms: retask at t, check skipped at
        /// t+1500 (1500 &lt; 2500), next retask at t+3000.
        /// </summary>
        private const int VERIFY_INTERVAL_MS         = 1500;
        /// <summary>
        /// Retask limit for the capped verbs. The check comes before the increment, so six retasks
        /// are issued and the entry is dropped on the next failed check.
        /// </summary>
        private const int MAX_RETASKS                = 6;

        public enum Verb
        {
            EnterVehicle   = 1,
            FollowPlayer   = 2,
            WaitHere       = 3,
            GoToCoord      = 4,
            RideWithPlayer = 5,
        }

        /// <summary>
        /// Handles of 0 are rejected, and any exception thrown while reading handles or storing the
        /// entry is swallowed, so the caller never sees a failure.
        /// </summary>
        public static void CommitEnterVehicle(Ped ped, Vehicle veh, int durationMs = 0)
        {
            if (!Enabled || ped == null || veh == null) return;
            try
            {
                int pedH = ped.Handle;
                int vehH = veh.Handle;
                if (pedH == 0 || vehH == 0) return;

                // Example: durationMs 0 gives ttl 90000, so with now = 10000 the entry expires at
                // 100000 and is first verified at 11500.
                int ttl = durationMs > 0 ? durationMs : DEFAULT_ENTER_VEHICLE_MS;
                int now = Environment.TickCount;

                _by[pedH] = new Commitment
                {
                    PedHandle     = pedH,
                    Verb          = Verb.EnterVehicle,
                    ExpiresAtMs   = now + ttl,
                    NextVerifyAtMs= now + VERIFY_INTERVAL_MS,
                    VehicleHandle = vehH,
                    IssuedAtMs    = now,
                    RetaskCount   = 0,
                };
                // Hardening runs after the entry is stored, so the commitment exists even if the
                // ped settings cannot be applied.
                HardenPedForCommitment(ped);
                try { OtbCrashTrail.Log("ActCommit.enterVeh", "h=" + pedH + " veh=" + vehH + " ttl=" + ttl); } catch { }
            }
            catch { }
        }

        public static void CommitFollowPlayer(Ped ped, int durationMs = 0)
        {
            if (!Enabled || ped == null) return;
            try
            {
                int pedH = ped.Handle;
                if (pedH == 0) return;

                int ttl = durationMs > 0 ? durationMs : DEFAULT_FOLLOW_MS;
                int now = Environment.TickCount;

                _by[pedH] = new Commitment
                {
                    PedHandle      = pedH,
                    Verb           = Verb.FollowPlayer,
                    ExpiresAtMs    = now + ttl,
                    NextVerifyAtMs = now + VERIFY_INTERVAL_MS,
                    IssuedAtMs     = now,
                    RetaskCount    = 0,
                };
                HardenPedForCommitment(ped);
                try { OtbCrashTrail.Log("ActCommit.follow", "h=" + pedH + " ttl=" + ttl); } catch { }
            }
            catch { }
        }

        public static void CommitWaitHere(Ped ped, int durationMs = 0)
        {
            if (!Enabled || ped == null) return;
            try
            {
                int pedH = ped.Handle;
                if (pedH == 0) return;

                int ttl = durationMs > 0 ? durationMs : DEFAULT_WAIT_HERE_MS;
                int now = Environment.TickCount;
                // The position captured here becomes the spot the ped is walked back to; if
                // reading it throws, the anchor stays at Vector3.Zero.
                Vector3 here = Vector3.Zero;
                try { here = ped.Position; } catch { }

                _by[pedH] = new Commitment
                {
                    PedHandle      = pedH,
                    Verb           = Verb.WaitHere,
                    ExpiresAtMs    = now + ttl,
                    NextVerifyAtMs = now + VERIFY_INTERVAL_MS,
                    TargetCoord    = here,
                    IssuedAtMs     = now,
                    RetaskCount    = 0,
                };
                HardenPedForCommitment(ped);
                try { OtbCrashTrail.Log("ActCommit.wait", "h=" + pedH + " ttl=" + ttl); } catch { }
            }
            catch { }
        }

        public static void CommitGoToCoord(Ped ped, Vector3 dest, int durationMs = 0)
        {
            if (!Enabled || ped == null) return;
            try
            {
                int pedH = ped.Handle;
                if (pedH == 0) return;

                int ttl = durationMs > 0 ? durationMs : DEFAULT_GO_TO_COORD_MS;
                int now = Environment.TickCount;

                _by[pedH] = new Commitment
                {
                    PedHandle      = pedH,
                    Verb           = Verb.GoToCoord,
                    ExpiresAtMs    = now + ttl,
                    NextVerifyAtMs = now + VERIFY_INTERVAL_MS,
                    TargetCoord    = dest,
                    IssuedAtMs     = now,
                    RetaskCount    = 0,
                };
                HardenPedForCommitment(ped);
                try { OtbCrashTrail.Log("ActCommit.goto", "h=" + pedH + " ttl=" + ttl); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// With no vehicle given, this falls back to the player's current vehicle. If neither
        /// exists, the entry is stored with VehicleHandle 0, and the verifier picks up the player's
        /// vehicle later.
        /// </summary>
        public static void CommitRideWithPlayer(Ped ped, Vehicle veh = null, int durationMs = 0)
        {
            if (!Enabled || ped == null) return;
            try
            {
                int pedH = ped.Handle;
                if (pedH == 0) return;

                int vehH = 0;
                try
                {
                    if (veh == null)
                    {
                        Ped pl = LSL.player?.Character;
                        if (pl != null && pl.Exists()) veh = pl.CurrentVehicle;
                    }
                    if (veh != null && veh.Exists()) vehH = veh.Handle;
                }
                catch { }

                int ttl = durationMs > 0 ? durationMs : DEFAULT_RIDE_WITH_PLAYER_MS;
                int now = Environment.TickCount;

                _by[pedH] = new Commitment
                {
                    PedHandle      = pedH,
                    Verb           = Verb.RideWithPlayer,
                    ExpiresAtMs    = now + ttl,
                    NextVerifyAtMs = now + VERIFY_INTERVAL_MS,
                    VehicleHandle  = vehH,
                    IssuedAtMs     = now,
                    RetaskCount    = 0,
                };
                HardenPedForCommitment(ped);
                // Ride commitments also stop the ped being dragged out; the ride verifier
                // reapplies this on every check.
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CAN_BE_DRAGGED_OUT, ped, false); } catch { }
                try { OtbCrashTrail.Log("ActCommit.ride", "h=" + pedH + " veh=" + vehH + " ttl=" + ttl); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns true for any stored entry, including one past its expiry that OnTick has not
        /// pruned yet.
        /// </summary>
        public static bool IsCommitted(int pedHandle)
        {
            if (!Enabled) return false;
            if (pedHandle == 0) return false;
            return _by.ContainsKey(pedHandle);
        }

        /// <summary>
        /// There is no zero-handle guard here; a handle of 0 misses the lookup because Commit*
        /// never stores it.
        /// </summary>
        public static bool IsCommittedTo(int pedHandle, Verb verb)
        {
            if (!Enabled) return false;
            Commitment c;
            return _by.TryGetValue(pedHandle, out c) && c.Verb == verb;
        }

        /// <summary>
        /// Works even when Enabled is false; removing an absent handle does nothing.
        /// </summary>
        public static void Release(int pedHandle)
        {
            try { _by.Remove(pedHandle); } catch { }
        }

        public static void Release(GTA.Ped ped)
        {
            if (ped == null) return;
            try { Release(ped.Handle); } catch { }
        }

        /// <summary>
        /// Counts stored entries regardless of Enabled, including expired ones not yet pruned.
        /// </summary>
        public static int ActiveCount { get { return _by.Count; } }

        /// <summary>
        /// Each setting sits in its own try, so one failing call does not skip the rest. The ped is
        /// made persistent, keeps its task when released and has non-temporary events blocked; the
        /// flee and combat attributes are set to the values shown.
        /// </summary>
        private static void HardenPedForCommitment(GTA.Ped ped)
        {
            try
            {
                try { ((GTA.Entity)ped).IsPersistent = true; } catch { }
                try { ped.BlockPermanentEvents = true; } catch { }
                try { ped.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_KEEP_TASK,
                    ped,
                    true); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_FLEE_ATTRIBUTES, ped, 0, false); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_COMBAT_ATTRIBUTES,
                    ped,
                    17,
                    false); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
                    ped,
                    true); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// A commitment ends only through expiry, a verifier's removal, Release, or the ped-gone
        /// check below.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            if (_by.Count == 0) return;

            try
            {
                int now = Environment.TickCount;
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }

                // The keys are copied because verifiers remove entries during the loop, and
                // CommitRideWithPlayer replaces one. Changing a Dictionary while enumerating it
                // directly would throw.
                var snapshot = new List<int>(_by.Keys);
                foreach (int h in snapshot)
                {
                    Commitment c;
                    // An earlier iteration may already have removed this key.
                    if (!_by.TryGetValue(h, out c)) continue;

                    // Expiry is checked on every tick, before the verify throttle, so an entry can
                    // end between verifies.
                    if (now > c.ExpiresAtMs) { _by.Remove(h); continue; }
                    if (now < c.NextVerifyAtMs) continue;
                    // The next verify time is moved forward before verifying, so a verifier that
                    // throws or returns early still waits 1500 ms.
                    c.NextVerifyAtMs = now + VERIFY_INTERVAL_MS;

                    Ped p = null;
                    // If the handle no longer resolves to a ped, the cast throws and p stays null,
                    // which counts as gone below.
                    try { p = (Ped)(object)GTA.Entity.FromHandle(h); } catch { }
                    // A dead, fighting, fleeing or ragdolled ped loses its commitment outright
                    // instead of being retasked. The null test comes first, so the property reads
                    // only run on a non-null ped.
                    bool pedGone = (p == null || !((GTA.PoolObject)p).Exists() || p.IsDead || p.IsInCombat || p.IsFleeing) || p.IsRagdoll;
                    if (pedGone)
                    {
                        _by.Remove(h);
                        continue;
                    }

                    switch (c.Verb)
                    {
                        case Verb.EnterVehicle:  VerifyEnterVehicle(p, c, now); break;
                        case Verb.FollowPlayer:  VerifyFollowPlayer(p, c, player, now); break;
                        case Verb.WaitHere:      VerifyWaitHere(p, c, now); break;
                        case Verb.GoToCoord:     VerifyGoToCoord(p, c, now); break;
                        case Verb.RideWithPlayer: VerifyRideWithPlayer(p, c, player, now); break;
                    }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("ActCommit.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Ends the entry when the vehicle is gone, when the ped reaches it (possibly turning it
        /// into a ride), or when retries run out; otherwise it re-issues the enter task while that
        /// task is not running.
        /// </summary>
        private static void VerifyEnterVehicle(Ped p, Commitment c, int now)
        {
            try
            {
                Vehicle v = null;
                // A handle that no longer resolves to a vehicle makes the cast throw, so v stays
                // null and the commitment is dropped.
                try { v = (Vehicle)(object)GTA.Entity.FromHandle(c.VehicleHandle); } catch { }
                bool vehGone = (v == null || !((GTA.PoolObject)v).Exists());
                if (vehGone) { _by.Remove(c.PedHandle); return; }

                bool inTargetVeh = false;
                int vehH = c.VehicleHandle;
                try
                {
                    if (p.IsInVehicle())
                    {
                        Vehicle pv = p.CurrentVehicle;
                        inTargetVeh = (pv != null && ((GTA.PoolObject)pv).Exists() && ((GTA.PoolObject)pv).Handle == vehH);
                    }
                }
                catch { }

                // If the player is also in that vehicle, the entry becomes a ride commitment with
                // the default 30 min lifetime; otherwise it is released. If the player lookup
                // throws, the catch falls through to the release.
                if (inTargetVeh)
                {
                    try
                    {
                        Ped pl = LSL.player?.Character;
                        Vehicle plVeh = null;
                        try { plVeh = pl?.CurrentVehicle; } catch { }
                        bool playerSameVeh = (plVeh != null && ((GTA.PoolObject)plVeh).Exists() && ((GTA.PoolObject)plVeh).Handle == vehH);
                        if (playerSameVeh)
                        {
                            // CommitRideWithPlayer overwrites this ped's dictionary entry, so the
                            // old EnterVehicle record is discarded.
                            CommitRideWithPlayer(p, v, 0);
                            return;
                        }
                    }
                    catch { }
                    _by.Remove(c.PedHandle);
                    return;
                }

                // A ped sitting in some other vehicle is left where it is rather than retasked.
                try { if (p.IsInVehicle()) return; } catch { }
                // While OtbCarIntimacy.IsActive() returns true, no enter-vehicle retask is issued
                // for any ped.
                try { if (OtbCarIntimacy.IsActive()) return; } catch { }

                int taskStatus = -1;
                try { taskStatus = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SCRIPT_TASK_STATUS, p, 1148975570); } catch { }
                // On status 0 or 1 the method returns without retasking. Any other value,
                // including -1 when the call throws, falls through to a retask.
                if (taskStatus == 0 || taskStatus == 1) return;

                if (c.RetaskCount >= MAX_RETASKS)
                {
                    _by.Remove(c.PedHandle);
                    return;
                }
                // Throttle: skip if the last retask was under 2500 ms ago.
                if (c.LastRetaskAtMs != 0 && now - c.LastRetaskAtMs < 2500) return;
                c.LastRetaskAtMs = now;
                c.RetaskCount++;

                // The seat is chosen fresh on each retry, so a seat taken since the last attempt
                // is passed over.
                VehicleSeat freeSeat = PickFreeSeat(v);
                try { GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_PED_TASKS, p); } catch { }
                try { p.Task.EnterVehicle(v, freeSeat, -1, 2.0f, EnterVehicleFlags.None); } catch { }
                try { OtbCrashTrail.Log("ActCommit.enterVeh.retask", "h=" + c.PedHandle + " try=" + c.RetaskCount + " seat=" + freeSeat); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Never releases the entry itself; it runs until expiry or until OnTick drops the ped.
        /// When the player is in a vehicle the ped is sent into it, otherwise it is told to follow
        /// the player on foot.
        /// </summary>
        private static void VerifyFollowPlayer(Ped p, Commitment c, Ped player, int now)
        {
            try
            {
                // With no player, nothing happens on this check, but the commitment stays.
                if (player == null || !((GTA.PoolObject)player).Exists()) return;

                if (player.IsInVehicle())
                {
                    Vehicle pv = player.CurrentVehicle;
                    if (pv != null && ((GTA.PoolObject)pv).Exists())
                    {
                        bool inThatVeh = false;
                        try
                        {
                            Vehicle myVeh = p.CurrentVehicle;
                            inThatVeh = (myVeh != null && ((GTA.PoolObject)myVeh).Exists() && ((GTA.PoolObject)myVeh).Handle == ((GTA.PoolObject)pv).Handle);
                        }
                        catch { }
                        // The ped already shares the player's vehicle, so nothing is needed.
                        if (inThatVeh) return;

                        int taskStatus = -1;
                        try { taskStatus = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SCRIPT_TASK_STATUS, p, 1148975570); } catch { }
                        if (taskStatus == 0 || taskStatus == 1) return;

                        // Unlike EnterVehicle there is no retry cap here; only the 2500 ms
                        // throttle limits how often the ped is sent to the player's vehicle.
                        if (c.LastRetaskAtMs != 0 && now - c.LastRetaskAtMs < 2500) return;
                        c.LastRetaskAtMs = now;
                        try { GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_PED_TASKS, p); } catch { }
                        try { p.Task.EnterVehicle(pv, PickFreeSeat(pv), -1, 2.0f, EnterVehicleFlags.None); } catch { }
                        return;
                    }
                }

                // On foot, a different task is queried; status 0 or 1 again returns without
                // retasking.
                int taskStatus2 = -1;
                try { taskStatus2 = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SCRIPT_TASK_STATUS, p, 810214447); } catch { }
                if (taskStatus2 == 0 || taskStatus2 == 1) return;

                if (c.LastRetaskAtMs != 0 && now - c.LastRetaskAtMs < 2500) return;
                c.LastRetaskAtMs = now;
                try { GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_PED_TASKS, p); } catch { }
                try { p.Task.FollowToOffsetFromEntity(player, new Vector3(0f, -1f, 0f), 2.5f, -1, 1.5f, true); } catch { }
                try { OtbCrashTrail.Log("ActCommit.follow.retask", "h=" + c.PedHandle); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// The wait lasts until expiry. Drift is measured on X and Y only, so height changes do not
        /// count. Example: a ped at (3, 4) with the anchor at (0, 0) is 5 units away, beyond the
        /// 3-unit radius, so it is walked back.
        /// </summary>
        private static void VerifyWaitHere(Ped p, Commitment c, int now)
        {
            try
            {
                Vector3 pos = Vector3.Zero;
                try { pos = p.Position; } catch { }
                float dx = pos.X - c.TargetCoord.X;
                float dy = pos.Y - c.TargetCoord.Y;
                float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                // Inside the radius, the ped is told again to stand still only when the queried
                // task reports status 1, and the throttle still applies.
                if (dist < 3f)
                {
                    int taskStatus = -1;
                    try { taskStatus = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SCRIPT_TASK_STATUS, p, 893857510); } catch { }
                    if (taskStatus == 1)
                    {
                        if (c.LastRetaskAtMs != 0 && now - c.LastRetaskAtMs < 2500) return;
                        c.LastRetaskAtMs = now;
                        try { GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_PED_TASKS, p); } catch { }
                        try { p.Task.StandStill(-1); } catch { }
                    }
                    return;
                }

                // Outside the radius, the walk-back shares the throttle but has no retry cap.
                if (c.LastRetaskAtMs != 0 && now - c.LastRetaskAtMs < 2500) return;
                c.LastRetaskAtMs = now;
                try { GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_PED_TASKS, p); } catch { }
                try { p.Task.FollowNavMeshTo(c.TargetCoord, null, -1, 0.25f, FollowNavMeshFlags.Default, 40000f); } catch { }
                try { OtbCrashTrail.Log("ActCommit.wait.retask", "h=" + c.PedHandle + " drift=" + dist.ToString("F1")); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Arrival within 2.5 horizontal units ends the commitment. Otherwise the walk task is
        /// re-issued when it is not running, up to MAX_RETASKS times.
        /// </summary>
        private static void VerifyGoToCoord(Ped p, Commitment c, int now)
        {
            try
            {
                Vector3 pos = Vector3.Zero;
                try { pos = p.Position; } catch { }
                float dx = pos.X - c.TargetCoord.X;
                float dy = pos.Y - c.TargetCoord.Y;
                float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                // Example: a ped at (1.5, 2) from a target at (0, 0) gives sqrt(2.25 + 4) = 2.5,
                // which is not below 2.5, so the commitment continues.
                if (dist < 2.5f)
                {
                    _by.Remove(c.PedHandle);
                    return;
                }

                int taskStatus = -1;
                try { taskStatus = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SCRIPT_TASK_STATUS, p, 1078362974); } catch { }
                if (taskStatus == 0 || taskStatus == 1) return;

                // The cap is checked only after the status check, so a walk that keeps running
                // never uses up retries.
                if (c.RetaskCount >= MAX_RETASKS)
                {
                    _by.Remove(c.PedHandle);
                    return;
                }

                if (c.LastRetaskAtMs != 0 && now - c.LastRetaskAtMs < 2500) return;
                c.LastRetaskAtMs = now;
                c.RetaskCount++;
                try { GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_PED_TASKS, p); } catch { }
                try { p.Task.FollowNavMeshTo(c.TargetCoord, null, -1, 0.25f, FollowNavMeshFlags.Default, 40000f); } catch { }
                try { OtbCrashTrail.Log("ActCommit.goto.retask", "h=" + c.PedHandle + " try=" + c.RetaskCount + " dist=" + dist.ToString("F1")); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Renews its own lifetime while the ped rides with the player, or sits in any vehicle
        /// while the player is on foot. It ends when the player is missing or dead, when boarding
        /// retries run out, or through OnTick's checks.
        /// </summary>
        private static void VerifyRideWithPlayer(Ped p, Commitment c, Ped player, int now)
        {
            try
            {
                if (player == null || !((GTA.PoolObject)player).Exists() || player.IsDead)
                {
                    _by.Remove(c.PedHandle);
                    return;
                }

                // Hardening and drag-out protection are reapplied on every verify, not just at
                // commit.
                HardenPedForCommitment(p);
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CAN_BE_DRAGGED_OUT,
                    p,
                    false); } catch { }

                Vehicle plVeh = null;
                bool plInVeh = false;
                try { plInVeh = player.IsInVehicle(); } catch { }
                try { if (plInVeh) plVeh = player.CurrentVehicle; } catch { }

                bool plVehValid = false;
                try { plVehValid = plVeh != null && ((GTA.PoolObject)plVeh).Exists(); } catch { }

                bool myInVeh = false;
                try { myInVeh = p.IsInVehicle(); } catch { }

                if (plVehValid)
                {
                    int plVehH = 0;
                    try { plVehH = ((GTA.PoolObject)plVeh).Handle; } catch { }
                    bool inSameVeh = false;
                    try
                    {
                        Vehicle myVeh = p.CurrentVehicle;
                        inSameVeh = (myInVeh && myVeh != null && ((GTA.PoolObject)myVeh).Exists() && ((GTA.PoolObject)myVeh).Handle == plVehH);
                    }
                    catch { }

                    // Riding together refreshes the vehicle handle, resets the lifetime to 30 min
                    // from now and clears the retry count. Each later boarding attempt therefore
                    // starts with a fresh set of six tries.
                    if (inSameVeh)
                    {
                        c.VehicleHandle = plVehH;
                        c.ExpiresAtMs = now + DEFAULT_RIDE_WITH_PLAYER_MS;
                        c.RetaskCount = 0;
                        return;
                    }

                    // A ped in a vehicle other than the player's is left there.
                    if (myInVeh) return;

                    // Unlike the enter-vehicle verifier, this intimacy check is made for this ped
                    // specifically.
                    try { if (OtbCarIntimacy.IsActiveFor(p)) return; } catch { }

                    if (c.RetaskCount >= MAX_RETASKS)
                    {
                        _by.Remove(c.PedHandle);
                        return;
                    }
                    if (c.LastRetaskAtMs != 0 && now - c.LastRetaskAtMs < 2500) return;
                    c.LastRetaskAtMs = now;
                    c.RetaskCount++;

                    VehicleSeat freeSeat = PickFreeSeat(plVeh);
                    try { p.Task.EnterVehicle(plVeh, freeSeat, -1, 2.0f, EnterVehicleFlags.None); } catch { }
                    try { OtbCrashTrail.Log("ActCommit.ride.reenter", "h=" + c.PedHandle + " try=" + c.RetaskCount + " seat=" + freeSeat); } catch { }
                    return;
                }

                // The player is on foot but the ped is in a vehicle, so the lifetime is extended
                // without moving the ped.
                if (myInVeh)
                {
                    c.ExpiresAtMs = now + DEFAULT_RIDE_WITH_PLAYER_MS;
                    return;
                }

                // Both are on foot: the follow retask uses 2.2 where the follow verb uses 2.5, and
                // it has no retry cap.
                int taskStatus = -1;
                try { taskStatus = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SCRIPT_TASK_STATUS, p, 810214447); } catch { }
                if (taskStatus == 0 || taskStatus == 1) return;

                if (c.LastRetaskAtMs != 0 && now - c.LastRetaskAtMs < 2500) return;
                c.LastRetaskAtMs = now;
                try { p.Task.FollowToOffsetFromEntity(player, new Vector3(0f, -1f, 0f), 2.2f, -1, 1.5f, true); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Tries the front passenger seat, then left rear, then right rear, and returns the first
        /// with no ped; the driver seat is never chosen. It falls back to Passenger when the
        /// vehicle is missing, all three seats are taken, or a lookup throws.
        /// </summary>
        private static VehicleSeat PickFreeSeat(Vehicle v)
        {
            try
            {
                if (v == null || !((GTA.PoolObject)v).Exists()) return VehicleSeat.Passenger;
                if (v.GetPedOnSeat(VehicleSeat.Passenger)  == null) return VehicleSeat.Passenger;
                if (v.GetPedOnSeat(VehicleSeat.LeftRear)   == null) return VehicleSeat.LeftRear;
                if (v.GetPedOnSeat(VehicleSeat.RightRear)  == null) return VehicleSeat.RightRear;
            }
            catch { }
            return VehicleSeat.Passenger;
        }

        /// <summary>
        /// Returns "commits=" followed by the entry count, or "?" if reading the count throws.
        /// </summary>
        public static string DiagSummary()
        {
            try
            {
                return "commits=" + _by.Count;
            }
            catch { return "?"; }
        }
    }
}
