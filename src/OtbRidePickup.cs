/*
 * Runs a one-at-a-time ride pickup for a civilian ped. Summon only records the ped and starts a
 * phone-call animation with a phone prop held in the hand. After DISPATCH_DELAY_MS, OnTick spawns
 * a taxi with a driver and sends the ped walking to a sidewalk point while the driver heads for a
 * nearby street point. OnTick then moves the shared _job through EnRoute, Boarding and Leaving,
 * using timeouts to force progress. Ending an active job, including on exceptions, Wipe and Reset,
 * goes through Finish, which hands the car, driver and ped back to the game and deletes the phone
 * prop.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia {
// when a civilian NPC gets into an active Uber-style request, the job
// should be physical, not cosmetic. This module owns the rideshare vehicle,
// makes sure the car can actually reach the NPC, drives it to a road/sidewalk
// pickup point, requests the boarding tasks, waits, then releases everything
// after the ride leaves.
internal static class OtbRidePickup {
    /// <summary>
    /// Checked at the top of both Summon and OnTick. Set false, it stops new requests and freezes
    /// any queued or active ride where it is.
    /// </summary>
    public static bool Enabled = true;

    /// <summary>
    /// Stores handles rather than entity references. OnTick resolves them again on every tick, so a
    /// despawned car or ped shows up as null or non-existent.
    /// </summary>
    private sealed class Job {
        public int NpcHandle;
        public int CarHandle;
        public int FriendHandle;
        public int PhonePropHandle;
        public Vector3 PickupPoint;
        public Vector3 CarStopPoint;
        public int StartedAtMs;
        /// <summary>
        /// Reset by SetPhase. Every in-phase timer measures from it: the phase timeout, the 14 s
        /// stall check, the 4 s boarding retry and the 12 s leaving delay.
        /// </summary>
        public int PhaseStartedAtMs;
        /// <summary>
        /// Throttle stamp for RetaskNpcToPickup, which re-issues the walk at most once every 3500
        /// ms.
        /// </summary>
        public int LastNpcRetaskAtMs;
        public Phase Phase = Phase.EnRoute;
    }

    private enum Phase { EnRoute = 0, Boarding = 1, Leaving = 2 }

    /// <summary>
    /// Non-null only between a successful StartJob and Finish. While it is set, or while a ped is
    /// queued, Summon ignores new requests.
    /// </summary>
    private static Job _job;
    // deferred dispatch queue. Summon() only records the NPC and lets
    // the vehicle/driver spawn on a later OnTick, after the dialog cleanup settles,
    // so no vehicle is created mid conversation.
    private static int _queuedNpcHandle;
    /// <summary>
    /// Also bounds how long OnTick keeps telling a seated queued ped to get out: 22000 ms from
    /// queuing.
    /// </summary>
    private static int _queuedAtMs;
    // give ~4.5s of calm after dialog close before the vehicle/driver burst.
    private const int DISPATCH_DELAY_MS = 4500;
    /// <summary>
    /// Measured from StartJob, not from Summon, so the 4.5 s dispatch delay does not count toward
    /// it.
    /// </summary>
    private const int TOTAL_TIMEOUT_MS = 130000;
    /// <summary>
    /// When this runs out in EnRoute, both readiness checks pass and boarding is ordered wherever
    /// the car and ped are. In Boarding, the car leaves even if the ped never got in.
    /// </summary>
    private const int PHASE_TIMEOUT_MS = 55000;
    /// <summary>
    /// PlayPhoneCall stores the prop here while the ride is queued. CapturePhonePropHandle moves it
    /// into Job.PhonePropHandle, and StopPhoneCall and Finish delete it from whichever slot holds
    /// it.
    /// </summary>
    private static int _queuedPhonePropHandle;

    public static void LoadFromIni(ScriptSettings ini) {
        if (ini == null) return;
        // If reading the key throws, Enabled keeps its current value.
        try { Enabled = ini.GetValue<bool>("RIDE_PICKUP", "ENABLED", true); } catch { }
    }

    private const int PHONE_BONE_RIGHT_HAND = 28422; // SKEL_R_Hand

    public static void Summon(Ped npc) {
        if (!Enabled) return;
        if (npc == null) return;
        try {
            if (!npc.Exists() || npc.IsDead) return;
            // A second request is dropped silently, with no notification.
            if (_job != null || _queuedNpcHandle != 0) return; // one ride at a time
            // do NOT spawn here. Just record the NPC; the actual
            // vehicle/driver spawn happens in OnTick once DISPATCH_DELAY_MS has elapsed.
            int h = 0;
            try { h = npc.Handle; } catch { }
            // Clear the Premium dialog first, then let the deferred ride service own the NPC.
            try { if (h != 0) PremiumLiveDialog.EndConversationForRide(h); } catch { }
            try { if (h != 0) OtbActionCommitment.Release(h); } catch { }
            // Holds the ped as a persistent mission entity through the dispatch delay, so the game
            // keeps it in the world until the job starts.
            HoldVisibleNpc(npc, true);
            try { npc.BlockPermanentEvents = false; } catch { }
            try { npc.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }
            try { Function.Call(Hash.SET_PED_CAN_BE_DRAGGED_OUT, npc, true); } catch { }
            try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, npc, false); } catch { }
            bool seated = false;
            try { seated = npc.IsInVehicle(); } catch { }
            // A seated ped is told to get out at once. OnTick keeps repeating this until the 22 s
            // window closes.
            if (seated) { try { npc.Task.LeaveVehicle(LeaveVehicleFlags.None); } catch { } }
            // If reading the handle above failed, it is read again here.
            _queuedNpcHandle = h != 0 ? h : npc.Handle;
            _queuedAtMs = Game.GameTime;
            // The 9000 ms animation outlasts the 4500 ms dispatch delay. PlayPhoneCall can wait up
            // to about 200 ms for the animation dictionary and up to 1 s for the prop model.
            try { PlayPhoneCall(npc, 9000); } catch { }
            try { UI.Notify("~b~Calling for a ride...~s~"); } catch { }
            try { OtbCrashTrail.Log("RidePickup.queued", "h=" + _queuedNpcHandle); } catch { }
        } catch { }
    }

    public static void OnTick() {
        if (!Enabled) return;
        try {
            int now = Game.GameTime;
            // Summon() queued the NPC earlier (post-dialog settle). Start the actual vehicle/driver job now, on a clean tick.
            if (_job == null && _queuedNpcHandle != 0) {
                // Example: a ride queued at game time 10000 is dispatched on the first tick at
                // 14500 or later.
                if (now - _queuedAtMs < DISPATCH_DELAY_MS) return;
                int qh = _queuedNpcHandle;
                Ped q = Entity.FromHandle(qh) as Ped;
                // A missing or dead queued ped clears the queue. StopPhoneCall(null) skips the
                // animation stop and, with no job active, deletes the queued prop.
                if (q == null || !q.Exists() || q.IsDead) { _queuedNpcHandle = 0; StopPhoneCall(null); return; }
                HoldVisibleNpc(q, true);
                try {
                    // For up to 22 s after queuing, a seated ped is told to leave again on each
                    // tick and the queue is kept. After that the job starts even if the ped is
                    // still seated.
                    if (q.IsInVehicle() && (now - _queuedAtMs) < 22000) {
                        try { q.Task.LeaveVehicle(LeaveVehicleFlags.None); } catch { }
                        return;
                    }
                } catch { }
                // The queue is cleared before the range and transition checks, so if either check
                // fails the request is dropped, not retried.
                _queuedNpcHandle = 0;
                try {
                    Ped pl = LSL.player?.Character;
                    // If the player is more than 230 m away, the ride is abandoned and the phone
                    // call stopped. An exception here is swallowed and dispatch continues.
                    if (pl == null || pl.Position.DistanceTo(q.Position) > 230f) { StopPhoneCall(q); return; }
                } catch { }
                try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }
                StartJob(q);
                return;
            }
            if (_job == null) return;
            // Checked before anything else, so it applies in every phase.
            if (now - _job.StartedAtMs > TOTAL_TIMEOUT_MS) { Finish("total_timeout"); return; }
            bool phaseTimeout = now - _job.PhaseStartedAtMs > PHASE_TIMEOUT_MS;

            Ped npc = Entity.FromHandle(_job.NpcHandle) as Ped;
            Vehicle car = Entity.FromHandle(_job.CarHandle) as Vehicle;
            Ped friend = Entity.FromHandle(_job.FriendHandle) as Ped;
            // A missing car or driver is checked before the ped. The two cases reach Finish with
            // different logged reasons.
            if (car == null || !car.Exists() || friend == null || !friend.Exists() || friend.IsDead) { Finish("entities_gone"); return; }
            if (npc == null || !npc.Exists() || npc.IsDead) { Finish("npc_gone"); return; }
            HoldVisibleNpc(npc, true);
            HoldVisibleNpc(friend, true);

            switch (_job.Phase) {
                case Phase.EnRoute: {
                    float dCar = SafeDistance(car, _job.CarStopPoint);
                    float dNpc = SafeDistance(npc, _job.PickupPoint);
                    // The walk is re-issued only while the ped is on foot and more than 3.2 m from
                    // the pickup point.
                    if (!npc.IsInVehicle() && dNpc > 3.2f) RetaskNpcToPickup(npc, now);
                    // The car counts as ready within 10 m of its stop point and the ped within 9 m
                    // of the pickup point. A phase timeout makes both true.
                    bool carReady = dCar < 10f || phaseTimeout;
                    bool npcReady = dNpc < 9f || phaseTimeout;
                    if (carReady && npcReady) {
                        try { Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, friend, car, 27, 3000); } catch { }
                        try { PremiumLiveDialog.EndConversationForRide(_job.NpcHandle); } catch { }
                        try { StopPhoneCall(npc); } catch { }
                        try { OtbActionCommitment.Release(_job.NpcHandle); } catch { }
                        // The walk task is cleared only when the ped is on foot, just before the
                        // enter-vehicle task is given.
                        try { if (!npc.IsInVehicle()) npc.Task.ClearAllImmediately(); } catch { }
                        try { Function.Call(Hash.TASK_ENTER_VEHICLE, npc, car, 25000, 0, 2f, 1, 0); } catch { }
                        SetPhase(Phase.Boarding);
                        try { UI.Notify("~b~Their ride pulled up.~s~"); } catch { }
                    } else if (carReady) {
                        // The car arrived first: the driver gets a fresh 2000 ms temporary action
                        // on each tick while the ped is still walking.
                        try { Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, friend, car, 27, 2000); } catch { }
                    } else if (now - _job.PhaseStartedAtMs > 14000 && SafeSpeed(car) < 0.5f) {
                        // Driver stalled: put the car on the street near the stop point and re-task the drive.
                        try { car.Position = World.GetNextPositionOnStreet(_job.CarStopPoint, true); } catch { }
                        // Reached only when the car is not ready, more than 14 s into EnRoute and
                        // moving slower than 0.5. The drive is re-issued at 13, against 14 at the
                        // first dispatch.
                        try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, friend, car, _job.CarStopPoint.X, _job.CarStopPoint.Y, _job.CarStopPoint.Z, 13f, 0, car.Model.Hash, 786603, 5f, 0f); } catch { }
                    }
                    break;
                }
                case Phase.Boarding: {
                    bool inside = false;
                    try { inside = npc.IsInVehicle(car); } catch { }
                    // The driver is sent wandering when the ped is inside this particular car, or
                    // when the phase timeout fires.
                    if (inside || phaseTimeout) {
                        try { Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, friend, car, 17f, 786603); } catch { }
                        try { HoldVisibleNpc(npc, true); } catch { }
                        // The ped is held once more and then handed back to the game as it rides
                        // off. Finish releases it again after Leaving.
                        try { npc.MarkAsNoLongerNeeded(); } catch { }
                        SetPhase(Phase.Leaving);
                        try { UI.Notify("~b~They rode out.~s~"); } catch { }
                    } else if (((now - _job.PhaseStartedAtMs) % 4000) < 250) {
                        try { Function.Call(Hash.TASK_ENTER_VEHICLE, npc, car, 20000, 0, 2f, 1, 0); } catch { }
                    }
                    break;
                }
                case Phase.Leaving: {
                    // Leaving gives the car 12 s to drive off before Finish releases everything.
                    if (now - _job.PhaseStartedAtMs > 12000) Finish("done");
                    break;
                }
            }
        } catch (Exception ex) {
            try { OtbCrashTrail.Log("RidePickup.tick.ex", ex.Message); } catch { }
            // With no active job, Finish only deletes the queued phone prop and leaves
            // _queuedNpcHandle untouched.
            Finish("tick_exception");
        }
    }

    private static void StartJob(Ped npc) {
        try {
            HoldVisibleNpc(npc, true);
            int carHash = Game.GenerateHash("taxi");
            int friendHash = Game.GenerateHash("s_m_m_gentransport");
            // Both models load synchronously. If either fails, no job is created, and since OnTick
            // already cleared the queue the request is gone.
            if (!RequestModel(carHash) || !RequestModel(friendHash)) return;

            Vector3 npcPos = npc.Position;
            Vector3 pickup = FindPickupPoint(npcPos);
            // The stop point comes from the pickup point, with the ped's own position as the
            // fallback.
            Vector3 stop = FindCarStopPoint(pickup, npcPos);
            Vector3 spawn = Vector3.Zero;
            // Example: a stop point at (100, 200, 30) spawns the car at the street point next to
            // (155, 230, 30). If that lookup returns zero, the raw (150, 225, 30) is used instead.
            try { spawn = World.GetNextPositionOnStreet(stop + new Vector3(55f, 30f, 0f), true); } catch { }
            if (spawn == Vector3.Zero) spawn = stop + new Vector3(50f, 25f, 0f);

            Vehicle car = World.CreateVehicle(new Model(carHash), spawn, 0f);
            if (car == null || !car.Exists()) return;
            try { Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, car); } catch { }
            try { car.IsPersistent = true; } catch { }
            try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, car, true, true); } catch { }
            try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, car, true, true, false); } catch { }

            int friendHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, car, 6, friendHash, -1, true, true);
            Ped friend = friendHandle != 0 ? (Ped)Entity.FromHandle(friendHandle) : null;
            // If the driver could not be created, the car is deleted so no empty taxi is left in
            // the world.
            if (friend == null || !friend.Exists()) {
                try { car.Delete(); } catch { }
                return;
            }
            try {
                friend.IsPersistent = true;
                // Finish clears BlockPermanentEvents again before releasing the driver.
                friend.BlockPermanentEvents = true;
            } catch { }
            HoldVisibleNpc(friend, true);

            int phonePropHandle = 0;
            // From here on the job owns the phone prop, and the queued slot is zeroed.
            try { phonePropHandle = CapturePhonePropHandle(npc); } catch { }

            try { npc.Task.FollowNavMeshTo(pickup, PedMoveBlendRatio.Walk, -1, 1.2f, FollowNavMeshFlags.None, 40000f); } catch { }
            try { OtbActionCommitment.CommitGoToCoord(npc, pickup, 90000); } catch { }
            try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, friend, car, stop.X, stop.Y, stop.Z, 14f, 0, carHash, 786603, 5f, 0f); } catch { }

            // The job is only recorded after every entity exists. Every early return above leaves
            // _job null.
            _job = new Job {
                NpcHandle = npc.Handle,
                CarHandle = car.Handle,
                FriendHandle = friendHandle,
                PhonePropHandle = phonePropHandle,
                PickupPoint = pickup,
                CarStopPoint = stop,
                Phase = Phase.EnRoute,
                StartedAtMs = Game.GameTime,
                PhaseStartedAtMs = Game.GameTime,
                LastNpcRetaskAtMs = Game.GameTime,
            };
            try { UI.Notify("~b~They are walking to the pickup spot.~s~"); } catch { }
            try { OtbCrashTrail.Log("RidePickup.spawned", "pickup=" + pickup + " stop=" + stop); } catch { }
        } catch (Exception ex) {
            try { OtbCrashTrail.Log("RidePickup.start.ex", ex.Message); } catch { }
            _job = null;
        }
    }

    /// <summary>
    /// Car, driver and ped are marked as no longer needed, not deleted; only the phone prop is
    /// deleted. The finally block clears _job even if the cleanup throws.
    /// </summary>
    private static void Finish(string reason) {
        try {
            if (_job != null) {
                try {
                    Ped f = Entity.FromHandle(_job.FriendHandle) as Ped;
                    if (f != null && f.Exists()) { try { f.BlockPermanentEvents = false; } catch { } f.MarkAsNoLongerNeeded(); }
                } catch { }
                try {
                    Vehicle v = Entity.FromHandle(_job.CarHandle) as Vehicle;
                    if (v != null && v.Exists()) v.MarkAsNoLongerNeeded();
                } catch { }
                try { DeletePhoneProp(_job.PhonePropHandle); } catch { }
                try { PremiumLiveDialog.EndConversationForRide(_job.NpcHandle); } catch { }
                try {
                    Ped n = Entity.FromHandle(_job.NpcHandle) as Ped;
                    if (n != null && n.Exists()) n.MarkAsNoLongerNeeded();
                } catch { }
            } else {
                // With no job, the only leftover is a prop created while queued.
                try { DeletePhoneProp(_queuedPhonePropHandle); _queuedPhonePropHandle = 0; } catch { }
            }
            try { OtbCrashTrail.Log("RidePickup.finish", reason); } catch { }
        } catch { }
        finally { _job = null; }
    }

    /// <summary>
    /// Restarting PhaseStartedAtMs resets the phase timeout and every in-phase timer for the new
    /// phase.
    /// </summary>
    private static void SetPhase(Phase p) {
        if (_job == null) return;
        _job.Phase = p;
        _job.PhaseStartedAtMs = Game.GameTime;
    }

    /// <summary>
    /// Tries the origin and six offsets of 5 to about 10 m, snapping each to a sidewalk. It keeps
    /// the result closest to the origin that is under 45 m away. Example: snapped results at 12 m
    /// and 7 m give the 7 m one.
    /// </summary>
    private static Vector3 FindPickupPoint(Vector3 origin) {
        try {
            Vector3[] candidates = new Vector3[] {
                origin,
                origin + new Vector3(5f, 0f, 0f),
                origin + new Vector3(-5f, 0f, 0f),
                origin + new Vector3(0f, 5f, 0f),
                origin + new Vector3(0f, -5f, 0f),
                origin + new Vector3(9f, 4f, 0f),
                origin + new Vector3(-9f, -4f, 0f),
            };
            Vector3 best = Vector3.Zero;
            float bestDist = 9999f;
            foreach (Vector3 c in candidates) {
                Vector3 sidewalk = Vector3.Zero;
                try { sidewalk = World.GetNextPositionOnSidewalk(c); } catch { }
                // A zero vector means the game found no sidewalk, so the snap helper is tried with
                // a 30 m range.
                if (sidewalk == Vector3.Zero) {
                    try { sidewalk = OtbPedRealism.SnapToSidewalk(c, 30f); } catch { }
                }
                if (sidewalk == Vector3.Zero) continue;
                float d = sidewalk.DistanceTo(origin);
                if (d < bestDist && d < 45f) { best = sidewalk; bestDist = d; }
            }
            if (best != Vector3.Zero) return best;
        } catch { }
        // Reached when no candidate produced a usable sidewalk. If this also throws, the raw
        // origin is returned.
        try { return OtbPedRealism.SnapToSidewalk(origin, 35f); } catch { }
        return origin;
    }

    /// <summary>
    /// Prefers a road point within 35 m of the pickup. Otherwise it takes a road point near the
    /// fallback at any distance, and finally the pickup point itself.
    /// </summary>
    private static Vector3 FindCarStopPoint(Vector3 pickup, Vector3 fallback) {
        try {
            Vector3 road = World.GetNextPositionOnStreet(pickup, false);
            if (road != Vector3.Zero && road.DistanceTo(pickup) < 35f) return road;
        } catch { }
        try {
            Vector3 road2 = World.GetNextPositionOnStreet(fallback, false);
            if (road2 != Vector3.Zero) return road2;
        } catch { }
        return pickup;
    }

    private static void RetaskNpcToPickup(Ped npc, int now) {
        try {
            if (_job == null || npc == null || !npc.Exists() || npc.IsDead) return;
            HoldVisibleNpc(npc, true);
            // Example: after a retask at 20000, a tick at 23000 is skipped and a tick at 23500
            // issues the walk again.
            if (now - _job.LastNpcRetaskAtMs < 3500) return;
            _job.LastNpcRetaskAtMs = now;
            try { npc.Task.FollowNavMeshTo(_job.PickupPoint, PedMoveBlendRatio.Walk, -1, 1.2f, FollowNavMeshFlags.None, 40000f); } catch { }
            try { OtbActionCommitment.CommitGoToCoord(npc, _job.PickupPoint, 90000); } catch { }
        } catch { }
    }

    /// <summary>
    /// Waits up to 20 × 10 ms for the animation dictionary, then plays the animation whether or not
    /// it has loaded. The prop is only created if its model loads.
    /// </summary>
    private static void PlayPhoneCall(Ped npc, int durationMs) {
        try {
            if (npc == null || !npc.Exists() || npc.IsDead) return;
            HoldVisibleNpc(npc, true);
            // Only one queued phone prop exists at a time; an earlier one is deleted first.
            if (_queuedPhonePropHandle != 0) { try { DeletePhoneProp(_queuedPhonePropHandle); } catch { } _queuedPhonePropHandle = 0; }
            Function.Call(Hash.REQUEST_ANIM_DICT, "cellphone@");
            for (int i = 0; i < 20; i++) {
                bool loaded = false;
                try { loaded = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "cellphone@"); } catch { }
                if (loaded) break;
                Script.Wait(10);
            }
            try { npc.Task.PlayAnimation("cellphone@", "cellphone_call_listen_base", 8f, durationMs, AnimationFlags.UpperBodyOnly); } catch { }
            int hash = Game.GenerateHash("prop_amb_phone");
            if (!RequestModel(hash)) return;
            Prop prop = null;
            // The prop is created 0.6 m above the ped's position and then attached to the hand.
            try { prop = World.CreateProp(new Model(hash), npc.Position + new Vector3(0f, 0f, 0.6f), false, false); } catch { }
            if (prop == null || !prop.Exists()) return;
            try { prop.IsPersistent = true; } catch { }
            // Attach the phone to the right hand so it is held, not floating at the ped's position.
            int bone = 0;
            // If the bone lookup throws, index 0 is used for the attach.
            try { bone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, npc, PHONE_BONE_RIGHT_HAND); } catch { }
            try {
                Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, prop, npc, bone, 0f, 0f, 0f, 0f, 0f, 0f, true, true, false, false, 2, true);
            } catch {
                // If the attach throws, the prop is deleted so it does not float loose.
                try { prop.Delete(); } catch { }
                return;
            }
            try { _queuedPhonePropHandle = prop.Handle; } catch { }
        } catch { }
    }

    private static int CapturePhonePropHandle(Ped npc) {
        int h = _queuedPhonePropHandle;
        _queuedPhonePropHandle = 0; // the phone belongs to the job from here on
        return h;
    }

    /// <summary>
    /// Prefers the job's prop. The queued prop is deleted only when no job prop is set.
    /// </summary>
    private static void StopPhoneCall(Ped npc) {
        try {
            if (npc != null && npc.Exists()) Function.Call(Hash.STOP_ANIM_TASK, npc, "cellphone@", "cellphone_call_listen_base", -4f);
        } catch { }
        try {
            if (_job != null && _job.PhonePropHandle != 0) { DeletePhoneProp(_job.PhonePropHandle); _job.PhonePropHandle = 0; }
            else if (_queuedPhonePropHandle != 0) { DeletePhoneProp(_queuedPhonePropHandle); _queuedPhonePropHandle = 0; }
        } catch { }
    }

    /// <summary>
    /// A zero or stale handle does nothing. The prop is detached before it is deleted.
    /// </summary>
    private static void DeletePhoneProp(int handle) {
        try {
            if (handle == 0) return;
            Entity e = Entity.FromHandle(handle);
            if (e == null || !e.Exists()) return;
            try { Function.Call(Hash.DETACH_ENTITY, e, true, true); } catch { }
            try { e.Delete(); } catch { }
        } catch { }
    }

    /// <summary>
    /// Polls up to 40 × 25 ms, about 1 s of blocking waits. Returns false on timeout or on any
    /// exception.
    /// </summary>
    private static bool RequestModel(int hash) {
        try {
            Function.Call(Hash.REQUEST_MODEL, hash);
            for (int i = 0; i < 40; i++) {
                if (Function.Call<bool>(Hash.HAS_MODEL_LOADED, hash)) return true;
                Script.Wait(25);
            }
        } catch { }
        return false;
    }

    /// <summary>
    /// 9999 acts as "far away", so a failed read never counts as arrival.
    /// </summary>
    private static float SafeDistance(Entity e, Vector3 pos) {
        try { return e != null ? e.Position.DistanceTo(pos) : 9999f; } catch { return 9999f; }
    }

    /// <summary>
    /// A failed read returns 0, which the EnRoute stall check treats as stopped.
    /// </summary>
    private static float SafeSpeed(Entity e) {
        try { return e != null ? Function.Call<float>(Hash.GET_ENTITY_SPEED, e) : 0f; } catch { return 0f; }
    }

    // Keeps a ride NPC owned by the script, visible and solid.
    private static void HoldVisibleNpc(Ped npc, bool mission) {
        try {
            if (npc == null || !npc.Exists()) return;
            try { if (mission) Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, npc, true, false); } catch { }
            // Every caller here passes true; false would clear persistence.
            try { npc.IsPersistent = mission; } catch { }
            try { Function.Call(Hash.SET_ENTITY_VISIBLE, npc, true, false); } catch { }
            try { Function.Call(Hash.RESET_ENTITY_ALPHA, npc); } catch { }
            try { Function.Call(Hash.SET_ENTITY_COLLISION, npc, true, true); } catch { }
        } catch { }
    }

    /// <summary>
    /// Both Wipe and Reset end any job and drop a queued request; the queue is cleared after Finish
    /// runs.
    /// </summary>
    public static void Wipe() { Finish("wipe"); _queuedNpcHandle = 0; }
    public static void Reset() { Finish("reset"); _queuedNpcHandle = 0; }
}
}
