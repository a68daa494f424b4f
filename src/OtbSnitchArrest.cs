/*
 * Runs each arrest as a Job record of entity handles, driven by a timed state machine. Begin
 * spawns the cruiser and cops, orders the drive toward the target, holds the target in place and
 * stores a Job in the shared _jobs list. OnTick runs at most once per 250 ms and walks that list
 * backwards, calling Advance for each job. When Advance returns true or throws, it releases the
 * job's entities through Despawn and removes the job. Advance looks up every handle again on each
 * call, so entities that vanished or died between ticks show up as null rather than being reused.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// SNITCH ARREST. Sends one LSPD cruiser with two cops to bring a target
    /// ped in ALIVE.
    ///
    /// On Begin the script:
    ///   1. Spawns one LSPD cruiser + two cops on a road node ~55m from the target.
    ///   2. Drives the cruiser to the target; within 14m (or after 30s) the
    ///      siren goes off and the cops step out.
    ///   3. The driver walks up and cuffs the target within 1.9m (or after 12s).
    ///   4. Everyone gets into the cruiser, which drives back to its spawn point.
    ///   5. Despawns once the player is more than 90m away, or after 30s.
    ///
    /// A job stuck for more than 90s skips straight to the drive-off stage.
    /// </summary>
    internal static class OtbSnitchArrest
    {
        /// <summary>
        /// Checked only by Begin, so jobs already running keep ticking after this is turned off.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Minimum milliseconds between two passes of the state machine, so the timeouts in Advance
        /// are only checked this often.
        /// </summary>
        private const int TICK_MS = 250;
        private const int MAX_JOBS = 2;

        /// <summary>
        /// Live jobs: Begin appends them, and only OnTick removes them, after calling Despawn.
        /// </summary>
        private static readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// Time of the last state-machine pass. It starts at 0, so the first pass normally runs at
        /// once.
        /// </summary>
        private static int _lastTickMs = 0;

        /// <summary>
        /// Returns true only when a full job was created and queued. A target that is null,
        /// missing, dead or already assigned to a job is refused.
        /// </summary>
        public static bool Begin(Ped target)
        {
            if (!Enabled) return false;
            if (target == null) return false;
            try
            {
                if (!target.Exists() || target.IsDead) return false;

                // Cap concurrent arrest jobs at 2 — never pile more than 2
                // cruisers on him simultaneously.
                if (_jobs.Count >= MAX_JOBS) return false;

                // Jobs hold handles rather than objects, so a duplicate request for the same ped
                // is found by comparing handles.
                int targetHandle = target.Handle;
                foreach (Job j in _jobs)
                    if (j.Target == targetHandle) return false;

                // A refused quota claim stops the arrest, but an exception from the quota check is
                // swallowed and the arrest goes ahead.
                try { if (!OtbSpawnQuota.TryClaim("snitch_arrest")) return false; } catch { }

                // The spawn starts as a random point about 55 m from the target and is snapped to
                // the nearest vehicle node below, so the cruiser lands on a road.
                Vector3 anchor = target.Position;
                Vector3 spawn = anchor.Around(55f);
                try
                {
                    OutputArgument oa = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE,
                            spawn.X, spawn.Y, spawn.Z, oa, 1, 3.0f, 0.0f))
                    {
                        Vector3 sn = oa.GetResult<Vector3>();
                        // A zero result is treated as no node found, and the unsnapped point is
                        // kept.
                        if (sn != Vector3.Zero) spawn = sn;
                    }
                }
                catch { }

                Vehicle cruiser = null;
                try
                {
                    Model cm = new Model(VehicleHash.Police);
                    // The model is requested but not waited for. If it is not loaded by the next
                    // check, no cruiser is made and Begin returns false.
                    if (!cm.IsLoaded) cm.Request();
                    if (cm.IsLoaded)
                    {
                        cruiser = World.CreateVehicle(cm, spawn, 0f);
                        try { cm.MarkAsNoLongerNeeded(); } catch { }
                    }
                }
                catch { }
                if (cruiser == null || !cruiser.Exists()) return false;
                // Persistence stops the game from cleaning up the cruiser while the job still
                // refers to it by handle.
                try { cruiser.IsPersistent = true; cruiser.IsSirenActive = true; } catch { }

                Ped cop1 = null, cop2 = null;
                try
                {
                    Model pm = new Model(PedHash.Cop01SMY);
                    if (!pm.IsLoaded) pm.Request();
                    if (pm.IsLoaded)
                    {
                        cop1 = World.CreatePed(pm, spawn, 0f);
                        // The second cop is offset 0.6 m on X so the two peds are not created on
                        // the same spot; both are warped into seats right after.
                        cop2 = World.CreatePed(pm, spawn + new Vector3(0.6f, 0f, 0f), 0f);
                        try { pm.MarkAsNoLongerNeeded(); } catch { }
                    }
                }
                catch { }
                // Without both cops the job cannot run, so the cruiser and any lone cop are
                // deleted before giving up.
                if (cop1 == null || cop2 == null)
                {
                    try { cruiser.Delete(); } catch { }
                    try { if (cop1 != null) cop1.Delete(); } catch { }
                    return false;
                }

                foreach (Ped cp in new[] { cop1, cop2 })
                {
                    try { cp.IsPersistent = true; } catch { }
                    try { Function.Call(Hash.SET_PED_AS_COP, cp, true); } catch { }
                    try { cp.Weapons.Give(WeaponHash.Pistol, 250, false, true); } catch { }
                }

                // Seat -1 is the driver seat, so cop1 is the one tasked to drive; seat 0 is the
                // front passenger seat.
                try { Function.Call(Hash.SET_PED_INTO_VEHICLE, cop1, cruiser, -1); }       catch { }
                try { Function.Call(Hash.SET_PED_INTO_VEHICLE, cop2, cruiser, 0); }        catch { }

                try
                {
                    // The cruiser drives to where the target stands now. This destination is never
                    // refreshed, and Advance only measures the cruiser's distance to the target.
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
                        cop1,
                        cruiser,
                        target.Position.X, target.Position.Y, target.Position.Z,
                        18f, 786603, 8f);
                }
                catch { }

                // Holds the target for the arrest. It stops reacting to events, its flee
                // attributes are set and it stands still for 60 s, which is longer than the stage
                // timeouts up to cuffing (30 s + 3.5 s + 12 s = 45.5 s).
                try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, target, true); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, target, 0, false); } catch { }
                try { target.Task.StandStill(60000); } catch { }
                // Requested now, seconds before the cuff stage runs.
                try { Function.Call(Hash.REQUEST_ANIM_DICT, "mp_arresting"); } catch { }

                // State 0 is the drive-in stage. StateAtMs is the start time of the current stage
                // and feeds every timeout in Advance.
                Job job = new Job
                {
                    Target = targetHandle,
                    Cruiser = cruiser.Handle,
                    Cop1 = cop1.Handle,
                    Cop2 = cop2.Handle,
                    State = 0,
                    StateAtMs = NowMs(),
                    SpawnPos = spawn
                };

                try
                {
                    // The blip handle is stored so Despawn can delete it. A failed blip leaves
                    // BlipHandle at 0, which Despawn skips.
                    Blip blip = target.AddBlip();
                    if (blip != null)
                    {
                        blip.Color = BlipColor.Blue;
                        blip.Scale = 0.8f;
                        blip.IsShortRange = true;
                        job.BlipHandle = blip.Handle;
                    }
                }
                catch { }

                _jobs.Add(job);
                try { UI.Notify("~b~Units en route~s~ to make the arrest."); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SnitchArrest.begin.ex", ex.Message); } catch { }
                return false;
            }
        }

        // === Per-tick state machine ====================================

        public static void OnTick()
        {
            // The idle check comes before the throttle, so _lastTickMs is not touched while there
            // are no jobs.
            try
            {
                if (_jobs.Count == 0) return;
                int now = NowMs();
                // Subtracting as int and then casting to uint keeps the gap right when
                // Environment.TickCount wraps. For example, last 2147483600 and now -2147483596
                // give a difference of 100 ms.
                if ((uint)(now - _lastTickMs) < TICK_MS) return;
                _lastTickMs = now;
                try
                {
                    // While a surrender or sentencing transition runs, the jobs are frozen.
                    // StateAtMs keeps aging meanwhile, so timeouts can fire at once afterwards.
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive ||
                        OtbCriminalRecord.IsSentenceTransitionActive) return;
                }
                catch { }

                // Iterating backwards lets RemoveAt drop finished jobs without skipping the one
                // after.
                for (int i = _jobs.Count - 1; i >= 0; i--)
                {
                    Job j = _jobs[i];
                    bool done;
                    // An exception while advancing ends the job, so a broken job cannot throw
                    // again on every tick.
                    try   { done = Advance(j, now); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("SnitchArrest.adv.ex", ex.Message); } catch { } done = true; }
                    if (done)
                    {
                        Despawn(j);
                        _jobs.RemoveAt(i);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the job should be despawned. Each call makes at most one stage change:
        /// 0 drive in, 1 leave vehicle, 2 walk up, 3 cuff, 4 board, 5 drive off and wait for
        /// cleanup.
        /// </summary>
        private static bool Advance(Job j, int now)
        {
            Ped t = GetPed(j.Target);
            Vehicle v = GetVeh(j.Cruiser);
            Ped c1 = GetPed(j.Cop1);
            Ped c2 = GetPed(j.Cop2);
            // Without the cruiser, or with both cops gone or dead, nothing can continue, so the
            // job ends.
            if (v == null || (c1 == null && c2 == null)) return true;
            // GetPed hides dead peds, so if cop1 has died, cop2 becomes the one who walks up and
            // cuffs.
            Ped driver = c1 ?? c2;
            // StateAtMs resets on every stage change, so this measures time in the current stage.
            // Each stage's own timeout is shorter, so this rule fires when ticks were held back
            // for long, as during the transition pause in OnTick.
            if (now - j.StateAtMs > 90000 && j.State < 5)
            {
                j.State = 5;
                j.StateAtMs = now;
            }

            switch (j.State)
            {
                case 0:
                {
                    // A target that is gone or dead during the drive-in ends the job immediately.
                    if (t == null) return true;
                    float d = v.Position.DistanceTo(t.Position);
                    // For example, a cruiser still 20 m away moves on once 30 s have passed, while
                    // one 10 m away moves on at once.
                    if (d < 14f || now - j.StateAtMs > 30000)
                    {
                        try { v.IsSirenActive = false; }                                              catch { }
                        try { if (c1 != null) Function.Call(Hash.TASK_LEAVE_VEHICLE, c1, v, 0); } catch { }
                        try { if (c2 != null) Function.Call(Hash.TASK_LEAVE_VEHICLE, c2, v, 0); } catch { }
                        j.State = 1;
                        j.StateAtMs = now;
                    }
                    break;
                }
                case 1:
                {
                    // A 3.5 s pause gives the cops time to climb out before the driver is told to
                    // walk over.
                    if (now - j.StateAtMs > 3500)
                    {
                        if (t != null && driver != null)
                        {
                            try { driver.Task.GoTo(t); } catch { }
                        }
                        j.State = 2;
                        j.StateAtMs = now;
                    }
                    break;
                }
                case 2:
                {
                    // Losing the target here skips to stage 5 instead of ending the job. Cleanup
                    // then waits for the distance or time rule there.
                    if (t == null) { j.State = 5; j.StateAtMs = now; break; }
                    if (driver == null) return true;
                    float d = driver.Position.DistanceTo(t.Position);
                    // Cuffing starts when the driver is within 1.9 m or after 12 s, whichever
                    // comes first, so it can start even if the cop never reached the target.
                    if (d < 1.9f || now - j.StateAtMs > 12000)
                    {
                        // The target is disarmed and held in a 30 s hands-up pose before the
                        // synced cuff scene is attempted.
                        try { Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, t, true); } catch { }
                        try { Function.Call(Hash.TASK_HANDS_UP, t, 30000, 0, -1, false); } catch { }
                        try { OtbPedRealism.TryPlaySyncedScene(driver, t, "cuff"); } catch { }
                        j.State = 3;
                        j.StateAtMs = now;
                    }
                    break;
                }
                case 3:
                {
                    // After 4 s for the cuff scene, all three are sent to the cruiser with a 20 s
                    // enter timeout each: target to seat 2, cop1 to the driver seat and cop2 to
                    // the front passenger seat.
                    if (now - j.StateAtMs > 4000)
                    {
                        if (t != null)  { try { Function.Call(Hash.TASK_ENTER_VEHICLE, t, v, 20000, 2, 1.5f, 1, 0); } catch { } }
                        if (c1 != null) { try { Function.Call(Hash.TASK_ENTER_VEHICLE, c1, v, 20000, -1, 1.5f, 1, 0); } catch { } }
                        if (c2 != null) { try { Function.Call(Hash.TASK_ENTER_VEHICLE, c2, v, 20000, 0, 1.5f, 1, 0); } catch { } }
                        j.State = 4;
                        j.StateAtMs = now;
                    }
                    break;
                }
                case 4:
                {
                    bool tIn = false, copIn = false;
                    try { tIn = t != null && t.IsInVehicle(v); } catch { }
                    try { copIn = (c1 != null && c1.IsInVehicle(v)) || (c2 != null && c2.IsInVehicle(v)); } catch { }
                    // Moves on when the target and at least one cop are seated, or after 14 s.
                    // Anyone still outside is then warped into their seat, so the drive-off never
                    // waits longer.
                    if ((tIn && copIn) || now - j.StateAtMs > 14000)
                    {
                        try { if (t  != null && !tIn) Function.Call(Hash.SET_PED_INTO_VEHICLE, t,  v, 2); } catch { }
                        try { if (c1 != null && !c1.IsInVehicle(v)) Function.Call(Hash.SET_PED_INTO_VEHICLE, c1, v, -1); } catch { }
                        try { if (c2 != null && !c2.IsInVehicle(v)) Function.Call(Hash.SET_PED_INTO_VEHICLE, c2, v,  0); } catch { }
                        // Picks a seated cop to drive, preferring cop1, otherwise cop2. With no
                        // cop at all, no drive task is issued, but the stage still advances.
                        Ped inner = (c1 != null && c1.IsInVehicle(v)) ? c1 : c2;
                        if (inner != null)
                        {
                            try { v.IsSirenActive = true; } catch { }
                            try
                            {
                                // Heads back to the stored spawn point, faster than on the
                                // approach and with a wider arrival radius.
                                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
                                    inner,
                                    v,
                                    j.SpawnPos.X, j.SpawnPos.Y, j.SpawnPos.Z,
                                    22f, 786603, 15f);
                            }
                            catch { }
                        }
                        j.State = 5;
                        j.StateAtMs = now;
                    }
                    break;
                }
                case 5:
                {
                    // With no player ped the distance stays at 9999, so the job ends on this tick.
                    Ped pl = LSL.player?.Character;
                    float plDist = 9999f;
                    try { if (pl != null) plDist = v.Position.DistanceTo(pl.Position); } catch { }
                    // For example, a cruiser 120 m from the player ends the job now, while one 40
                    // m away is kept until 30 s have passed in this stage.
                    if (plDist > 90f || now - j.StateAtMs > 30000) return true;
                    break;
                }
                // Unknown state values end the job.
                default: return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the job's blip, but the cops, the target and the cruiser are only released to
        /// the game with MarkAsNoLongerNeeded, so the game removes them later rather than at once.
        /// </summary>
        private static void Despawn(Job j)
        {
            try
            {
                if (j.BlipHandle != 0)
                {
                    Blip b = new Blip(j.BlipHandle);
                    if (b.Exists()) b.Delete();
                }
            }
            catch { }
            foreach (int h in new[] { j.Cop1, j.Cop2, j.Target, j.Cruiser })
            {
                try
                {
                    Entity e = Entity.FromHandle(h);
                    if (e != null && e.Exists()) e.MarkAsNoLongerNeeded();
                }
                catch { }
            }
        }

        /// <summary>
        /// Milliseconds since system start; the value wraps to negative after about 24.9 days, and
        /// all intervals here are taken as wrapped int differences.
        /// </summary>
        private static int NowMs() { try { return Environment.TickCount; } catch { return 0; } }

        /// <summary>
        /// Returns null for a missing handle, a non-ped entity or a dead ped, so callers treat dead
        /// and vanished peds the same way.
        /// </summary>
        private static Ped GetPed(int h)
        {
            try
            {
                Entity e = Entity.FromHandle(h);
                Ped p = e as Ped;
                if (p != null && p.Exists() && !p.IsDead) return p;
            }
            catch { } return null;
        }

        /// <summary>
        /// Unlike GetPed, this does not check for death, so a wrecked cruiser still counts as
        /// present.
        /// </summary>
        private static Vehicle GetVeh(int h)
        {
            try
            {
                Entity e = Entity.FromHandle(h);
                Vehicle v = e as Vehicle;
                if (v != null && v.Exists()) return v;
            }
            catch { } return null;
        }

        /// <summary>
        /// Holds only handles and timing. The entities are looked up again on every Advance call.
        /// </summary>
        private sealed class Job
        {
            public int    Target;
            public int    Cruiser;
            public int    Cop1;
            public int    Cop2;
            public int    BlipHandle;
            /// <summary>
            /// Stage index, 0 to 5, used by the switch in Advance.
            /// </summary>
            public int    State;
            public int    StateAtMs;
            /// <summary>
            /// The road-snapped spawn point that the cruiser drives back to after boarding.
            /// </summary>
            public Vector3 SpawnPos;
        }
    }
}
