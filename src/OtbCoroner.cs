/*
 * Runs a timed coroner call for one scene at a time. Dispatch stores a scene position and the time
 * it was queued. OnTick, which must run every tick, turns that into a Job after the delay, but
 * only if the player is still near and dead peds are present. StartJob spawns a van with two
 * persistent techs and sends it toward the scene; OnTick then moves the Job through its phases
 * each tick, using distances, time since the phase began and a total cap. FindBody picks the
 * bodies, which are deleted, and every exit goes through Finish, which hands the entities back to
 * the game and clears the shared job state.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Queue a county coroner to arrive and bag the bodies left on a scene.
    ///
    /// The van is dispatched 20s after a scene is queued. It drives to the scene,
    /// the techs get out, walk to each body, play the kneel animation, and the
    /// corpse is deleted (up to 3 bodies per call).
    ///
    /// State machine:
    ///   EnRoute ---(van within 18m)---> WalkToBody ---(tech within 2.2m)---> Bagging
    ///   Bagging ---(8s per body)---> if more bodies: WalkToBody, else Returning
    ///   Returning ---(both techs back in the van)---> Departing
    ///   Departing ---(10s later)---> MarkAsNoLongerNeeded; job cleared
    /// </summary>
    internal static class OtbCoroner
    {
        /// <summary>
        /// Checked at the top of OnTick and Dispatch; while false, a scene that is already queued
        /// or a job in progress is left untouched until it turns true again.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Environment.TickCount at queue time; elapsed times come from unchecked int subtraction,
        /// so the difference stays correct when TickCount wraps.
        /// </summary>
        private static int _queuedAtMs;
        /// <summary>
        /// Vector3.Zero means "nothing queued", which is why Dispatch ignores a scene at exactly
        /// the origin.
        /// </summary>
        private static Vector3 _queuedScene = Vector3.Zero;
        /// <summary>
        /// The active call, null when idle; together with _queuedScene it limits the system to one
        /// pending or running call.
        /// </summary>
        private static Job _job;

        /// <summary>
        /// Measured from Job.StartedAtMs and checked before any phase logic, so it ends the job in
        /// whatever phase it is in.
        /// </summary>
        private const int TOTAL_TIMEOUT_MS = 180000; // 3 min hard cap for the whole call
        /// <summary>
        /// Measured from PhaseStartedAtMs; EnRoute, WalkToBody and Bagging treat a stale phase as a
        /// forced move to the next step, only Returning ends the job on it, and Departing ignores
        /// it.
        /// </summary>
        private const int PHASE_TIMEOUT_MS = 45000;  // per-phase watchdog
        /// <summary>
        /// Serves both as the Bagging wait and as the length of the kneel animation.
        /// </summary>
        private const int BAG_DURATION_MS = 8000;    // 8s per body
        /// <summary>
        /// The wait between Dispatch and promotion in OnTick; Returning also passes this value as
        /// the enter-vehicle timeout.
        /// </summary>
        private const int DISPATCH_DELAY_MS = 20000;

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            // A missing key falls back to true; a read exception leaves the current value as it
            // was.
            try { Enabled = ini.GetValue<bool>("CORONER", "ENABLED", true); } catch { }
        }

        /// <summary>
        /// Called from a storm sweep after damage is done. We don't create a van
        /// immediately — the player needs to first see their work on the screen
        /// (the dust settling, the aftermath). 20s delay before dispatch.
        /// </summary>
        public static void Dispatch(Vector3 scenePos)
        {
            try
            {
                if (!Enabled || scenePos == Vector3.Zero) return;
                // A scene that arrives while another is queued or being worked is dropped, not
                // stored for later.
                if (_job != null || _queuedScene != Vector3.Zero) return;
                _queuedScene = scenePos;
                _queuedAtMs = Environment.TickCount;
                // "F0" rounds the coordinates to whole units for the log line.
                try { OtbCrashTrail.Log("Coroner.queued", scenePos.X.ToString("F0") + "," + scenePos.Y.ToString("F0")); } catch { }
            }
            catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // One timestamp for the whole tick, so every elapsed-time test below compares
                // against the same moment.
                var now = Environment.TickCount;

                // ── Dispatch: queue head -> active job ──
                if (_job == null && _queuedScene != Vector3.Zero)
                {
                    // Returns before clearing the queue, so the scene waits; queued at 1000, a
                    // tick at 15000 waits and a tick at 21000 goes on.
                    if (now - _queuedAtMs < DISPATCH_DELAY_MS) return;
                    var p = LSL.player?.Character;
                    // With no player ped the distance becomes 9999, which is over the 220 limit
                    // and drops the call.
                    var dist = p != null ? p.Position.DistanceTo(_queuedScene) : 9999f;
                    var scene = _queuedScene;
                    // The queue is cleared before the checks below, so a scene that fails them is
                    // thrown away rather than tried again.
                    _queuedScene = Vector3.Zero;
                    // If the player has moved far away from the scene, the call is dropped.
                    if (dist > 220f)
                    {
                        try { OtbCrashTrail.Log("Coroner.skip", "player too far " + dist.ToString("F0")); } catch { }
                        return;
                    }
                    // Bodies are counted at dispatch, not at queue time, so bodies removed during
                    // the delay can cancel the call.
                    if (CountBodiesNear(scene) == 0)
                    {
                        try { OtbCrashTrail.Log("Coroner.skip", "no bodies on scene"); } catch { }
                        return;
                    }
                    // StartJob can return without setting _job if a model fails to load or the
                    // spawn fails; the system then stays idle until the next Dispatch.
                    StartJob(scene);
                    return;
                }

                if (_job == null) return;

                if (now - _job.StartedAtMs > TOTAL_TIMEOUT_MS) { Finish("total_timeout"); return; }
                var phaseStale = now - _job.PhaseStartedAtMs > PHASE_TIMEOUT_MS;

                // Handles are resolved again on every tick, so an entity that has despawned shows
                // up here as missing.
                var van = Entity.FromHandle(_job.VanHandle) as Vehicle;
                var tech = Entity.FromHandle(_job.Tech1Handle) as Ped;
                // Only the van and the first tech, the driver, are required; the second tech may
                // vanish or die and the job carries on.
                if (van == null || !van.Exists() || tech == null || !tech.Exists() || tech.IsDead)
                {
                    Finish("entities_gone"); return;
                }

                switch (_job.Phase)
                {
                    case Phase.EnRoute:
                    {
                        var dist = van.Position.DistanceTo(_job.ScenePos);
                        // The techs get out either when the van arrives or when the 45 s watchdog
                        // fires, in which case they leave the van wherever it is.
                        if (dist < 18f || phaseStale)
                        {
                            // Gives the driver a 1500 ms temporary vehicle action before the exit
                            // task below.
                            try { Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, tech, van, 27, 1500); } catch { }
                            try { tech.Task.LeaveVehicle(LeaveVehicleFlags.None); } catch { }
                            var p2 = Entity.FromHandle(_job.Tech2Handle) as Ped;
                            try { if (p2 != null && p2.Exists()) p2.Task.LeaveVehicle(LeaveVehicleFlags.None); } catch { }
                            SetPhase(Phase.WalkToBody);
                            try { UI.Notify("~b~County coroner on scene.~s~"); } catch { }
                        }
                        else if (now - _job.PhaseStartedAtMs > 10000 && SafeSpeed(van) < 0.5f)
                        {
                            // Stuck on curb (driven against a wall)? reposition to the side of the street.
                            try { van.Position = World.GetNextPositionOnStreet(_job.ScenePos, true); } catch { }
                        }
                        break;
                    }
                    case Phase.WalkToBody:
                    {
                        // Passing the current body's handle keeps the techs on the same corpse
                        // across ticks while it stays dead; otherwise any dead ped within 22 m is
                        // chosen.
                        var body = FindBody(_job.ScenePos, _job.CurrentBodyHandle);
                        // No body left means nothing to bag, so the techs go straight to getting
                        // back in the van.
                        if (body == null)
                        {
                            SetPhase(Phase.Returning);
                            break;
                        }
                        _job.CurrentBodyHandle = body.Handle;
                        var d = tech.Position.DistanceTo(body.Position);
                        // On the watchdog, bagging starts even if the tech never reached the body.
                        if (d < 2.2f || phaseStale)
                        {
                            try { tech.Task.ClearAll(); } catch { }
                            try
                            {
                                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, tech, body, 1200);
                            }
                            catch { }
                            // The dictionary is requested now and the animation is played 1300 ms
                            // later, which gives the load and the turn-to-face time to run first.
                            try { Function.Call(Hash.REQUEST_ANIM_DICT, "amb@medic@standing@kneel@base"); } catch { }
                            // Captures the handle's value rather than _job, because the job may be
                            // finished or replaced before the scheduled action runs.
                            int techH = _job.Tech1Handle;
                            OtbMainThread.ScheduleIn(1300, () =>
                            {
                                try
                                {
                                    var b = Entity.FromHandle(techH) as Ped;
                                    if (b == null || !b.Exists()) return;
                                    Function.Call(Hash.TASK_PLAY_ANIM, b, "amb@medic@standing@kneel@base", "base",
                                        8f, -8f, BAG_DURATION_MS, 1, 0f, false, false, false);
                                } catch { }
                            });
                            // The 8 s bagging clock starts here, 1300 ms before the kneel
                            // animation begins.
                            SetPhase(Phase.Bagging);
                        }
                        else if ((now - _job.PhaseStartedAtMs) % 3000 < 250)
                        {
                            // Re-issue the walk in case the NavMesh path went stale.
                            // The partner follows to a spot just beside the body.
                            try { tech.Task.FollowNavMeshTo(body.Position, null, -1, 0.25f, FollowNavMeshFlags.Default, 40000f); } catch { }
                            // This branch runs while elapsed phase time modulo 3000 is below 250:
                            // 6100 gives 100 and the walk is sent again, 6400 gives 400 and it
                            // waits; several ticks in one window may each send it. A partner that
                            // is missing or dead is skipped.
                            var partner = Entity.FromHandle(_job.Tech2Handle) as Ped;
                            try { if (partner != null && partner.Exists() && !partner.IsDead) partner.Task.FollowNavMeshTo(body.Position + new Vector3(1.2f, 1.2f, 0f), null, -1, 0.25f, FollowNavMeshFlags.Default, 40000f); } catch { }
                        }
                        break;
                    }
                    case Phase.Bagging:
                    {
                        if (now - _job.PhaseStartedAtMs >= BAG_DURATION_MS || phaseStale)
                        {
                            // Bag the body: delete the ped entirely. Prefer this
                            // over MarkAsNoLongerNeeded — that just unloads the entity and
                            // the corpse stays in the world until the next streaming pass.
                            var ped = Entity.FromHandle(_job.CurrentBodyHandle) as Ped;
                            try
                            {
                                if (ped != null && ped.Exists())
                                {
                                    // The blip is removed first, while the ped still exists.
                                    try { LsFunctions.DeleteBlip(ped); } catch { }
                                    ped.Delete();
                                }
                            }
                            catch { }
                            // Cleared so the next FindBody does not look for the handle of a
                            // corpse that is gone.
                            _job.CurrentBodyHandle = 0;
                            // Counted even if the corpse had already disappeared, so the
                            // three-body cap counts attempts.
                            _job.BodiesBagged++;
                            // Three bodies at most per call: after the third, the techs return
                            // even if more remain. A handle of 0 lets FindBody take any dead ped.
                            if (_job.BodiesBagged < 3 && FindBody(_job.ScenePos, 0) != null)
                            {
                                SetPhase(Phase.WalkToBody);
                            }
                            else
                            {
                                SetPhase(Phase.Returning);
                                try { UI.Notify("~b~Coroner:~s~ " + _job.BodiesBagged + " deceased transported."); } catch { }
                            }
                        }
                        break;
                    }
                    case Phase.Returning:
                    {
                        // Get both techs back in the van. Once both are in, drive off.
                        var ped = Entity.FromHandle(_job.Tech2Handle) as Ped;
                        // passIn starts true so a missing or dead second tech does not hold the
                        // van back; pilotIn starts false so a failed check means keep waiting.
                        bool pilotIn = false, passIn = true;
                        try { pilotIn = tech.IsInVehicle(); } catch { }
                        try { if (ped != null && ped.Exists() && !ped.IsDead) passIn = ped.IsInVehicle(); } catch { }
                        if (pilotIn && passIn)
                        {
                            try
                            {
                                // Drive off: wander away from the scene so the van leaves
                                // the area and despawns.
                                Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, tech, van, 13f, 786603);
                            }
                            catch { }
                            // Departing gives the wander task 10 s before everything is released.
                            SetPhase(Phase.Departing);
                        }
                        else if ((now - _job.PhaseStartedAtMs) % 4000 < 250 || _job.PhaseStartedAtMs == now)
                        {
                            // Periodic re-issue: re-task every 4s so an interrupted
                            // enter attempt gets another try.
                            try
                            {
                                // Enter tasks are sent during the first 250 ms of every 4000 ms of
                                // phase time; the driver targets seat -1 and the second tech seat
                                // 0, matching how they were spawned.
                                if (!pilotIn)
                                    Function.Call(Hash.TASK_ENTER_VEHICLE, tech, van, DISPATCH_DELAY_MS, -1, 1.6f, 1, 0);
                            }
                            catch { }
                            try
                            {
                                if (!passIn && ped != null)
                                    Function.Call(Hash.TASK_ENTER_VEHICLE, ped, van, DISPATCH_DELAY_MS, 0, 1.6f, 1, 0);
                            }
                            catch { }
                        }
                        // Uses the staleness computed at the top of the tick, so it can end the
                        // job on the same tick that just switched to Departing.
                        if (phaseStale)
                        {
                            Finish("return_timeout");
                        }
                        break;
                    }
                    case Phase.Departing:
                        // After 10 s of wandering, the entities are released and the job is
                        // cleared.
                        if (now - _job.PhaseStartedAtMs > 10000) Finish("done");
                        break;
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Coroner.tick.ex", ex.Message); } catch { }
                // Any unexpected error ends the job, so the same failure is not hit again on every
                // tick.
                Finish("tick_exception");
            }
        }

        // ── Lifecycle helpers ──

        private static void StartJob(Vector3 scene)
        {
            try
            {
                int vanH = Game.GenerateHash("speedo");
                int pedH = Game.GenerateHash("s_m_y_autopsy_01");
                // Each RequestModel can block the script for about 1 s; if either fails, nothing
                // is spawned and no job is set.
                if (!RequestModel(vanH) || !RequestModel(pedH)) return;

                // Spawn a block away on the street.
                Vector3 spawn = Vector3.Zero;
                // A point offset (65, 35) from the scene, moved to the nearest street position.
                try { spawn = World.GetNextPositionOnStreet(scene + new Vector3(65f, 35f, 0f), true); } catch { }
                // A zero result, from a failed or throwing call, falls back to a raw offset that
                // is not placed on a street.
                if (spawn == Vector3.Zero) spawn = scene + new Vector3(60f, 30f, 0f);

                var van = World.CreateVehicle(new Model(vanH), spawn, 0f);
                if (van == null || !van.Exists()) return;
                try { Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, van); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_COLOURS, van, 111, 111); } catch { }
                // Persistent so the game does not despawn the van during the call; Finish releases
                // it with MarkAsNoLongerNeeded.
                try { van.IsPersistent = true; } catch { }

                // Seat -1 puts the first tech in the driving seat, and every driving task goes to
                // him; the second tech takes seat 0.
                int tech1H = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, van, 6, pedH, -1, true, true);
                int tech2H = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, van, 6, pedH, 0, true, true);
                var tech = tech1H != 0 ? Entity.FromHandle(tech1H) as Ped : null;
                // Only the driver must exist; if the second tech fails to spawn, later checks
                // treat him as absent.
                if (tech == null || !tech.Exists())
                {
                    try { van.Delete(); } catch { }
                    return;
                }
                foreach (int h in new[] { tech1H, tech2H })
                {
                    try
                    {
                        var p = Entity.FromHandle(h) as Ped;
                        if (p == null) continue;
                        p.IsPersistent = true;
                        // Stops the techs from reacting to ambient events that would replace their
                        // scripted tasks; Finish turns this off again.
                        p.BlockPermanentEvents = true;
                    }
                    catch { }
                }

                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, tech, van, scene.X, scene.Y, scene.Z, 15f, 0, vanH, 786603, 12f, 0f); } catch { }

                // The job is set only after the spawns and the drive task succeed, so a failure
                // above leaves _job null.
                _job = new Job
                {
                    ScenePos = scene,
                    VanHandle = van.Handle,
                    Tech1Handle = tech1H,
                    Tech2Handle = tech2H,
                    Phase = Phase.EnRoute,
                    StartedAtMs = Environment.TickCount,
                    PhaseStartedAtMs = Environment.TickCount
                };
                try { OtbCrashTrail.Log("Coroner.dispatched", "bodies=" + CountBodiesNear(scene).ToString()); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Coroner.start.ex", ex.Message); } catch { }
                // Makes sure a partial start leaves no job behind.
                _job = null;
            }
        }

        /// <summary>Find a body near the scene: the preferred one if it is still there
        /// and dead, else any nearby dead ped. Skips the two techs in case they died.</summary>
        private static Ped FindBody(Vector3 scene, int preferHandle)
        {
            try
            {
                if (preferHandle != 0)
                {
                    var prefer = Entity.FromHandle(preferHandle) as Ped;
                    // The preferred body is used only while it is still dead; one that has been
                    // revived or deleted falls through to the search.
                    if (prefer != null && prefer.Exists() && prefer.IsDead) return prefer;
                }
                var peds = World.GetNearbyPeds(scene, 22f);
                if (peds == null) return null;
                foreach (var p in peds)
                {
                    try
                    {
                        if (p == null || !p.Exists() || !p.IsDead) continue;
                        // Skips the tech handles; while _job is null the nullable comparison is
                        // false, so no ped is skipped.
                        if (p.Handle == _job?.Tech1Handle || p.Handle == _job?.Tech2Handle) continue;
                        return p;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        private static int CountBodiesNear(Vector3 scene)
        {
            int n = 0;
            try
            {
                var peds = World.GetNearbyPeds(scene, 22f);
                // Counts every dead ped within 22 m without excluding the techs.
                if (peds != null) foreach (var p in peds) { try { if (p != null && p.Exists() && p.IsDead) n++; } catch { } }
            }
            catch { }
            return n;
        }

        private static void SetPhase(Phase p)
        {
            if (_job == null) return;
            _job.Phase = p;
            // Every phase change restarts the phase clock used by the watchdog and the timed
            // re-tasks.
            _job.PhaseStartedAtMs = Environment.TickCount;
        }

        private static void Finish(string reason)
        {
            try
            {
                try
                {
                    // Works on a local copy of the job being ended.
                    var j = _job;
                    if (j != null)
                    {
                        foreach (int h in new[] { j.Tech1Handle, j.Tech2Handle })
                        {
                            try
                            {
                                var p = Entity.FromHandle(h) as Ped;
                                if (p != null && p.Exists())
                                {
                                    // Undoes the settings from StartJob so the game can take the
                                    // techs back.
                                    try { p.BlockPermanentEvents = false; } catch { }
                                    try { p.MarkAsNoLongerNeeded(); } catch { }
                                }
                            }
                            catch { }
                        }
                        try
                        {
                            var v = Entity.FromHandle(j.VanHandle) as Vehicle;
                            if (v != null && v.Exists()) v.MarkAsNoLongerNeeded();
                        }
                        catch { }
                    }
                    try { OtbCrashTrail.Log("Coroner.finish", reason); } catch { }
                }
                catch { }
            }
            finally
            {
                // Runs in finally so the job is cleared even if cleanup throws, which lets
                // Dispatch accept the next scene.
                _job = null;
            }
        }

        private static bool RequestModel(int hash)
        {
            try
            {
                Function.Call(Hash.REQUEST_MODEL, hash);
                // Checks up to 40 times with 25 ms waits in between, about 1 s in all, giving
                // control back each wait; it returns false on timeout or on any error.
                for (int i = 0; i < 40; i++)
                {
                    if (Function.Call<bool>(Hash.HAS_MODEL_LOADED, hash)) return true;
                    Script.Wait(25);
                }
            }
            catch { }
            return false;
        }

        private static float SafeSpeed(Entity e)
        {
            // Returns 0 for null or on error, which EnRoute reads as the van standing still.
            try { return e != null ? Function.Call<float>(Hash.GET_ENTITY_SPEED, e) : 0f; } catch { return 0f; }
        }

        private enum Phase { EnRoute, WalkToBody, Bagging, Returning, Departing }

        private sealed class Job
        {
            public Vector3 ScenePos;
            public int VanHandle, Tech1Handle, Tech2Handle;
            public Phase Phase = Phase.EnRoute;
            /// <summary>
            /// CurrentBodyHandle is 0 whenever no body is targeted.
            /// </summary>
            public int PhaseStartedAtMs, StartedAtMs, CurrentBodyHandle;
            /// <summary>
            /// Compared with the cap of three in Bagging and shown in the completion notice.
            /// </summary>
            public int BodiesBagged;
        }
    }
}
