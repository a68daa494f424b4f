/*
 * Runs at most one K-9 stop at a time. Begin spawns a cop handler and a shepherd beside each other
 * near the target, sends both walking to it, and stores a Job that holds only entity handles.
 * OnTick runs at most every 250 ms, pauses while a surrender or sentence transition is active, and
 * steps each job through Advance's numbered states. Advance resolves the handles to live peds on
 * every tick. When Advance returns true or throws, Despawn removes the dog's blip and releases
 * both peds to the engine; Reset and Wipe do the same for every job.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// K-9 unit as a third track off the same Begin() pattern as Sniff and
    /// Patdown. A cop handler and a K-9 dog spawn near the target; both walk
    /// up and the dog runs a sniff-scene. On alert, the handler cuffs. If the
    /// target runs, the dog is set on them before the cuff. On clean, the
    /// unit leaves.
    /// State machine parallel to OtbPatdown.Job but with the dog's controller
    /// instead of the cop's hands.
    /// </summary>
    internal static class OtbK9Unit
    {
        /// <summary>
        /// Only Begin checks this flag. OnTick does not, so a job that is already running keeps
        /// advancing after the flag is turned off.
        /// </summary>
        public static bool Enabled = false;
        private const int  TICK_MS = 250;
        /// <summary>
        /// With a cap of 1, any Begin call made while a unit is active returns false, even when the
        /// target is a different ped.
        /// </summary>
        private const int  MAX_JOBS = 1;

        private sealed class Job
        {
            /// <summary>
            /// Only handles are stored here. GetPed turns each one back into a ped on every tick
            /// and returns null once the ped is dead or gone.
            /// </summary>
            public int         Target;     // identity anchor; resolved live as Pool.Ped
            public int         Handler;
            public int         Dog;
            public int         BlipHandle;
            /// <summary>
            /// Any state below 5 that has run longer than 90 s is forced into state 5, and an
            /// unknown value ends the job.
            /// </summary>
            public int         State;      // 0=walk_to, 1=sniff, 2=alert?, 3=cuff, 4=done, 5=leave
            /// <summary>
            /// This is the tick count when the current state was entered. Every timeout is measured
            /// from it, so each transition must reset it together with State.
            /// </summary>
            public int         StateAtMs;
            public bool        Dirty;      // true if the dog alerted on contraband
            public Vector3     SpawnPos;
        }

        // CopUnitCap claim semantics. K-9 units share the cap envelope with
        // patrol/transport/backup. Without the claim, a stop-and-frisk + K-9 +
        // cover-detail in one chase could spawn 6+ peds.
        public static bool Begin(Ped target)
        {
            if (!Enabled || (Entity)target == null) return false;
            try
            {
                if (!target.Exists() || target.IsDead) return false;
                if (_jobs.Count >= MAX_JOBS) return false;
                int th = target.Handle;
                foreach (Job j in _jobs) if (j.Target == th) return false; // target-dedupe
                // If TryClaim returns false, the spawn is aborted. If TryClaim throws, the catch
                // swallows the error and the spawn goes ahead.
                try { if (!OtbSpawnQuota.TryClaim("k9_sniff")) return false; } catch { }

                Vector3 center = target.Position;
                // A random point 14 units around the target is snapped to the closest vehicle node
                // when one is found.
                Vector3 spawn = center.Around(14.0f);
                try
                {
                    var out0 = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, spawn.X, spawn.Y, spawn.Z,
                                            out0, 1, 3.0f, 0.0f))
                    {
                        Vector3 s = out0.GetResult<Vector3>();
                        // A zero vector is treated as "no node found", so the random point is
                        // kept.
                        if (s != Vector3.Zero) spawn = s;
                    }
                }
                catch { }

                Ped handler = null;
                try
                {
                    Model hmod = new Model("s_m_y_cop_01");
                    if (hmod.Request(1500) && hmod.IsLoaded)
                    {
                        handler = World.CreatePed(hmod, spawn, 0f);
                        try { hmod.MarkAsNoLongerNeeded(); } catch { }
                    }
                }
                catch { }
                // If the handler fails to spawn, Begin returns before any dog model is requested.
                if ((Entity)handler == null || !handler.Exists()) return false;

                Ped dog = null;
                try
                {
                    Model dmod = new Model("a_c_shepherd");
                    if (dmod.Request(1500) && dmod.IsLoaded)
                    {
                        dog = World.CreatePed(dmod, spawn + new Vector3(1f, 0f, 0f), 0f);
                        try { dmod.MarkAsNoLongerNeeded(); } catch { }
                    }
                }
                catch { }
                // If the dog fails to spawn, the handler that was already created is deleted so it
                // is not left standing in the world.
                if ((Entity)dog == null || !dog.Exists())
                {
                    try { handler.Delete(); } catch { }
                    return false;
                }

                try { handler.IsPersistent = true; } catch { }
                // Blocking permanent events keeps the handler on the scripted tasks instead of
                // reacting to the world around it.
                try { handler.BlockPermanentEvents = true; } catch { }
                try { Function.Call(Hash.SET_PED_AS_COP, (Entity)handler, true); } catch { }
                try { handler.Weapons.Give(WeaponHash.Pistol, 120, false, true); } catch { }

                try { dog.IsPersistent = true; } catch { }

                try { Function.Call(Hash.TASK_GO_TO_ENTITY, (Entity)handler, (Entity)target,
                                    -1, 4.0f, 2.0f, 0x40000000, 0); } catch { }
                try { Function.Call(Hash.TASK_GO_TO_ENTITY, (Entity)dog, (Entity)target,
                                    -1, 1.5f, 4.0f, 0x40000000, 0); } catch { }

                Job j2 = new Job
                {
                    Target = th,
                    Handler = handler.Handle,
                    Dog = dog.Handle,
                    State = 0,
                    StateAtMs = NowMs(),
                    Dirty = false,
                    SpawnPos = spawn,
                };

                try
                {
                    // The blip goes on the dog. If it cannot be created, BlipHandle stays 0, and
                    // Despawn uses that value to skip blip removal.
                    Blip dblip = dog.AddBlip();
                    if (dblip != null)
                    {
                        dblip.Color   = BlipColor.Blue;
                        dblip.Scale   = 0.7f;
                        dblip.IsShortRange = true;
                        j2.BlipHandle = dblip.Handle;
                    }
                }
                catch { }

                // The job is registered only after both peds exist, so every Job in the list holds
                // a real handler and dog handle.
                _jobs.Add(j2);
                try { OtbToast.Show(OtbToast.Severity.Police, "K-9 unit",
                    OtbLECallouts.PickLine(OtbLECallouts.Scenario.K9Tracking), sound:"police", durationMs:5000); }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("K9Unit.begin.ex", ex.Message); } catch { }
                return false;
            }
        }

        public static void OnTick()
        {
            try
            {
                if (_jobs.Count == 0) return;
                int now = NowMs();
                // The first tick always runs because _lastTickMs starts at 0. After that, with a
                // last tick at 1000, a call at 1200 returns early and a call at 1250 runs.
                if (_lastTickMs != 0 && now - _lastTickMs < TICK_MS) return;
                _lastTickMs = now;
                // Hold while a surrender or sentence transition is running.
                try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; }
                catch { }

                // The loop runs backwards so that RemoveAt(i) does not shift jobs that have not
                // been visited yet.
                for (int i = _jobs.Count - 1; i >= 0; i--)
                {
                    Job j = _jobs[i];
                    // Wrap per-job Advance in try/catch so one
                    // pool-deleted entity can't skip subsequent jobs.
                    bool done;
                    try { done = Advance(j, now); }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("K9Unit.adv.ex", ex.Message); } catch { }
                        // A job whose step throws is treated as finished, so it is despawned
                        // instead of failing on every later tick.
                        done = true;
                    }
                    if (done)
                    {
                        Despawn(j);
                        _jobs.RemoveAt(i);
                    }
                }
            }
            catch { }
        }

        private static bool Advance(Job j, int now)
        {
            Ped target  = GetPed(j.Target);
            Ped handler = GetPed(j.Handler);
            Ped dog     = GetPed(j.Dog);

            // Losing the dog ends the job at once. A missing handler or target is handled
            // separately inside each state.
            if ((Entity)dog == null) return true;

            // 90-second hard cap on any in-flight state. After that the dog
            // walks home.
            if (now - j.StateAtMs > 90000 && j.State < 5)
            {
                // For example, a job that entered state 2 at 10000 and is ticked at 100001 moves
                // to state 5. State 5 then has its own 25 s limit.
                j.State = 5;
                j.StateAtMs = now;
            }

            switch (j.State)
            {
                case 0: // walk_to
                {
                    if ((Entity)target == null) { j.State = 5; j.StateAtMs = now; break; }
                    float dist = dog.Position.DistanceTo(target.Position);
                    // The sniff starts once the dog is within 2.5 units of the target, or after 20
                    // s in this state even if it never got that close.
                    if (dist < 2.5f || (now - j.StateAtMs) > 20000)
                    {
                        try { dog.Task.StandStill(4000); } catch { }
                        j.State = 1; j.StateAtMs = now;
                    }
                    break;
                }
                case 1: // sniff (3.5s scene)
                {
                    if (now - j.StateAtMs > 3500)
                    {
                        bool dirty = false;
                        // The alert depends on LSL.TotalDrugsCarried() being above zero, not on
                        // anything read from the target ped. If that call throws, the result
                        // counts as clean.
                        try { dirty = LSL.TotalDrugsCarried() > 0; } catch { }
                        j.Dirty = dirty;
                        try
                        {
                            if (dirty) OtbToast.Show(OtbToast.Severity.Threat, "K-9 ALERT",
                                "The dog hit on contraband. The handler's moving in.", sound:"threat", durationMs:6000);
                            else OtbToast.Show(OtbToast.Severity.Police, "K-9 clear",
                                "Nothing on the dog. You're clear to go.", sound:"police", durationMs:4500);
                        }
                        catch { }
                        j.State = 2; j.StateAtMs = now;
                    }
                    break;
                }
                case 2: // alert? -> handler decides
                {
                    // A clean sniff goes straight to the leave state, so a target is only ever
                    // pursued or cuffed after an alert.
                    if (!j.Dirty) { j.State = 5; j.StateAtMs = now; break; }
                    if ((Entity)target == null) { j.State = 5; j.StateAtMs = now; break; }
                    bool suspectFleeing = false;
                    try
                    {
                        float dist = dog.Position.DistanceTo(target.Position);
                        // The target counts as fleeing if it is running, is sprinting, or is more
                        // than 6 units from the dog. This check is repeated on every tick spent in
                        // state 2.
                        suspectFleeing = target.IsRunning || target.IsSprinting || dist > 6.0f;
                    }
                    catch { }

                    if (suspectFleeing)
                    {
                        // Dog tracks the runner — bite behavior.
                        try { Function.Call(Hash.TASK_COMBAT_PED, (Entity)dog, (Entity)target, 0, 16); }
                        catch { }
                        j.State = 3; j.StateAtMs = now;
                    }
                    else
                    {
                        // Cuff after a brief hold-down moment
                        if (now - j.StateAtMs > 12000)
                        {
                            // The cuff happens only after 12 s in state 2 without the target
                            // fleeing. If the target starts running before then, a later tick
                            // takes the bite path instead.
                            if ((Entity)handler != null)
                            {
                                try { OtbPedRealism.TryPlaySyncedScene(handler, target, "cuff"); }
                                catch { }
                            }
                            // Without a handler no cuff scene plays, but the job still moves on to
                            // the hold state.
                            j.State = 4; j.StateAtMs = now;
                        }
                    }
                    break;
                }
                case 3: // dog bites (5s), then cuff
                {
                    // The dog attacks for 5 s. The cuff then plays only if both the handler and
                    // the target are still alive.
                    if (now - j.StateAtMs > 5000)
                    {
                        if ((Entity)handler != null && (Entity)target != null)
                        {
                            try { OtbPedRealism.TryPlaySyncedScene(handler, target, "cuff"); }
                            catch { }
                        }
                        j.State = 4; j.StateAtMs = now;
                    }
                    break;
                }
                case 4: // hold + finish
                {
                    // This is a 4.5 s hold after the cuff before the unit starts leaving.
                    if (now - j.StateAtMs > 4500) { j.State = 5; j.StateAtMs = now; }
                    break;
                }
                case 5: // leave
                {
                    if ((Entity)handler != null)
                    {
                        // The follow task is issued again on every tick spent in state 5, so the
                        // dog keeps heading toward the handler.
                        try { Function.Call(Hash.TASK_GO_TO_ENTITY, (Entity)dog, (Entity)handler,
                                            -1, 2.0f, 2.0f, 0x40000000, 0); }
                        catch { }
                    }
                    Ped player = LSL.player?.Character;
                    float dd = 9999f;
                    try { if ((Entity)player != null) dd = dog.Position.DistanceTo(player.Position); }
                    catch { }
                    // The job finishes when the dog is more than 80 units from the player or after
                    // 25 s. If there is no player ped, dd stays at 9999, so the job finishes on
                    // the first tick.
                    if (dd > 80f || (now - j.StateAtMs) > 25000)
                        return true;
                    break;
                }
                default:
                    // An unknown state ends the job.
                    return true;
            }
            return false;
        }

        private static void Despawn(Job j)
        {
            try
            {
                if (j.BlipHandle != 0)
                {
                    var b = new Blip(j.BlipHandle);
                    if (b.Exists()) b.Delete();
                }
            }
            catch { }
            // Both peds are only marked as no longer needed, not deleted, so the engine removes
            // them in its own time.
            int[] parts = new int[] { j.Handler, j.Dog };
            foreach (int h in parts)
            {
                try
                {
                    Entity e = Entity.FromHandle(h);
                    if (e != null && e.Exists()) e.MarkAsNoLongerNeeded();
                }
                catch { }
            }
        }

        public static void Reset()
        {
            try
            {
                // Every job is despawned before the list is cleared. _lastTickMs is not reset, so
                // the next tick may still be throttled.
                for (int i = _jobs.Count - 1; i >= 0; i--) Despawn(_jobs[i]);
                _jobs.Clear();
            }
            catch { }
        }

        // Scenario wipe entry.
        public static void Wipe()
        {
            Reset();
        }

        private static int NowMs()
        {
            // TickCount becomes negative after wrapping. Differences such as now minus StateAtMs
            // still come out correct under unchecked int subtraction.
            try { return Environment.TickCount; } catch { return 0; }
        }

        private static Ped GetPed(int h)
        {
            try
            {
                Entity e = Entity.FromHandle(h);
                Ped p = e as Ped;
                // A dead ped counts as absent. A dead target sends walk_to and alert into the
                // leave state, and a dead dog ends the job.
                if (p != null && p.Exists() && !p.IsDead) return p;
            }
            catch { }
            return null;
        }

        private static readonly List<Job> _jobs = new List<Job>();
        private static int _lastTickMs = 0;
    }
}
