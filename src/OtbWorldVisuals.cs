/*
 * Spawns and tracks temporary police-scene dressing. SpawnCrimeScene puts four frozen barriers on
 * a square around a position, then tries to add a van parked on the nearest street and a crew
 * member filming near the tape. Every handle goes into a Scene, and the static list holds at most
 * three scenes. OnTick runs at most every two seconds and deletes scenes older than five minutes
 * or more than 300 m from the player. SpawnRoadblockDressing instead adds its prop handles to the
 * caller's list and keeps no record of them. Both use SpawnProp to load, ground, freeze and
 * persist each prop.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// World dressing for police scenes: crime-scene barriers with a Weazel News van and
    /// camera crew, and barricade/light props for roadblocks. Crime scenes clear themselves
    /// after SCENE_TTL_MS or once the player is far away; roadblock props go into the caller's
    /// list, which cleans them up.
    /// </summary>
    internal static class OtbWorldVisuals
    {
        public static bool Enabled = true;

        private const int SCENE_TTL_MS = 300000;
        private const float DESPAWN_DIST = 300f;
        private const int MAX_SCENES = 3;
        private const int CHECK_GAP_MS = 2000;

        private sealed class Scene
        {
            public Vector3 Pos;
            public int SpawnedAtMs;
            /// <summary>
            /// Only raw handles are kept, so ClearScene rebuilds each entity with Entity.FromHandle
            /// before deleting it.
            /// </summary>
            public readonly List<int> Handles = new List<int>();
        }

        private static readonly List<Scene> _scenes = new List<Scene>();
        private static int _lastCheckAtMs = 0;

        public static void SpawnCrimeScene(Vector3 pos, string zone, string kind)
        {
            if (!Enabled || pos == Vector3.Zero) return;
            try
            {
                // One dressing per spot: a second call within 30 m of a live scene is ignored.
                foreach (var sc in _scenes) if (sc.Pos.DistanceTo(pos) < 30f) return;
                // Scenes are appended at the end, so index 0 is the oldest; it is cleared first so
                // that no more than MAX_SCENES stay live.
                if (_scenes.Count >= MAX_SCENES) ClearScene(_scenes[0]);

                var s = new Scene { Pos = pos, SpawnedAtMs = Environment.TickCount };
                // Four barriers squared off around the scene.
                for (int i = 0; i < 4; i++)
                {
                    // Angles of 45, 135, 225 and 315 degrees put one barrier at each corner of a
                    // square, 7 m from the centre (about 4.95 m along each axis). Each barrier
                    // gets a heading of its angle plus 90, so the first one, at 45 degrees, is
                    // given heading 135.
                    double a = Math.PI / 4 + i * Math.PI / 2;
                    Vector3 slot = pos + new Vector3((float)(Math.Cos(a) * 7.0), (float)(Math.Sin(a) * 7.0), 0f);
                    Prop p = SpawnProp("prop_barrier_work05", slot, (float)(a * 180.0 / Math.PI) + 90f);
                    if (p != null) s.Handles.Add(p.Handle);
                }

                // The news crew parks on the nearest road and films from the tape line.
                Vector3 vanPos = pos.Around(18f);
                // If the street lookup throws, the van keeps the random offset from Around.
                try { vanPos = World.GetNextPositionOnStreet(vanPos, true); } catch { }
                Vehicle van = null;
                try
                {
                    Model vm = new Model("rumpo");
                    // Request waits up to 1500 ms. If the van model fails to load, the crew member
                    // is skipped as well, because the crew is only spawned inside the van branch.
                    if (vm.Request(1500) && vm.IsLoaded)
                    {
                        van = World.CreateVehicle(vm, vanPos, 0f);
                        vm.MarkAsNoLongerNeeded();
                    }
                }
                catch { }
                if (van != null && van.Exists())
                {
                    // Weazel News livery (taken to be the rumpo's livery 0).
                    try { Function.Call(Hash.SET_VEHICLE_LIVERY, van, 0); } catch { }
                    try { van.IsPersistent = true; } catch { }
                    s.Handles.Add(van.Handle);
                    try
                    {
                        Model cm = new Model("s_m_y_grip_01");
                        if (cm.Request(1500) && cm.IsLoaded)
                        {
                            Ped cam = World.CreatePed(cm, pos.Around(9f));
                            cm.MarkAsNoLongerNeeded();
                            if (cam != null && cam.Exists())
                            {
                                try { cam.IsPersistent = true; } catch { }
                                try { cam.BlockPermanentEvents = true; } catch { }
                                try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, cam, "WORLD_HUMAN_PAPARAZZI", 0, true); } catch { }
                                s.Handles.Add(cam.Handle);
                            }
                        }
                    }
                    catch { }
                }

                // A scene where nothing spawned is not recorded, so it takes no slot and does not
                // block the 30 m check for later calls.
                if (s.Handles.Count == 0) return;
                _scenes.Add(s);
                try { OtbCrashTrail.Log("WorldVisuals.scene", (kind ?? "") + " @" + (zone ?? "") + " n=" + s.Handles.Count); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("WorldVisuals.scene.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Barricades on either side of the spike line and a light tower behind it. The handles
        /// go into props, which the roadblock owner deletes.
        /// </summary>
        public static void SpawnRoadblockDressing(Vector3 pos, float heading, List<int> props)
        {
            if (!Enabled || props == null) return;
            try
            {
                double rad = heading * Math.PI / 180.0;
                // Engine heading: forward is (-sin, cos); right is (cos, sin).
                Vector3 fwd = new Vector3((float)-Math.Sin(rad), (float)Math.Cos(rad), 0f);
                Vector3 right = new Vector3((float)Math.Cos(rad), (float)Math.Sin(rad), 0f);
                // Worked example for heading 0: fwd is (0,1) and right is (1,0), so the barricades
                // sit at (-8,-3) and (8,-3) from pos, and the light sits at (0,-7).
                foreach (float side in new[] { -8f, 8f })
                {
                    Prop b = SpawnProp("prop_barrier_work06a", pos + right * side - fwd * 3f, heading + 90f);
                    if (b != null) props.Add(b.Handle);
                }
                Prop light = SpawnProp("prop_worklight_03b", pos - fwd * 7f, heading);
                if (light != null) props.Add(light.Handle);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("WorldVisuals.roadblock.ex", ex.Message); } catch { } }
        }

        public static void OnTick()
        {
            if (_scenes.Count == 0) return;
            int now = Environment.TickCount;
            if (_lastCheckAtMs != 0 && now - _lastCheckAtMs < CHECK_GAP_MS) return;
            _lastCheckAtMs = now;
            try
            {
                Vector3 pp = Vector3.Zero;
                // If the player position cannot be read, pp stays zero and only the age test can
                // expire a scene.
                try { pp = LSL.player?.Character?.Position ?? Vector3.Zero; } catch { }
                // The loop runs backwards because ClearScene removes the scene from _scenes while
                // it is being iterated.
                for (int i = _scenes.Count - 1; i >= 0; i--)
                {
                    var s = _scenes[i];
                    bool expired = now - s.SpawnedAtMs > SCENE_TTL_MS
                        || (pp != Vector3.Zero && pp.DistanceTo(s.Pos) > DESPAWN_DIST);
                    if (expired) ClearScene(s);
                }
            }
            catch { }
        }

        private static void ClearScene(Scene s)
        {
            foreach (int h in s.Handles)
            {
                try
                {
                    // Each handle is deleted in its own try, so an entity that is already gone or
                    // fails to delete does not stop the rest.
                    Entity e = Entity.FromHandle(h);
                    if (e != null && e.Exists()) e.Delete();
                }
                catch { }
            }
            s.Handles.Clear();
            _scenes.Remove(s);
        }

        private static Prop SpawnProp(string model, Vector3 at, float heading)
        {
            try
            {
                Model m = new Model(model);
                if (!m.Request(1000) || !m.IsLoaded) return null;
                Prop p = World.CreateProp(m, at, false, false);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (p == null || !p.Exists()) return null;
                try { p.Heading = heading; } catch { }
                // The heading is set before the prop is placed on the ground, and it is frozen
                // only afterwards, so it settles first and then stays put. Being persistent keeps
                // the engine from removing it, which leaves deletion to ClearScene or the
                // roadblock owner.
                try { Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, p); } catch { }
                try { p.IsPositionFrozen = true; } catch { }
                try { p.IsPersistent = true; } catch { }
                return p;
            }
            catch { return null; }
        }
    }
}
