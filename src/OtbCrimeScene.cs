/*
 * Builds a ring of frozen props around a scene point and later deletes them. LoadFromIni overrides
 * the public settings, and Spawn places the props and records their handles, the scene position
 * and the start time. OnTick expires the scene on timeout or player distance and calls Clear.
 * Clear deletes the props by handle and resets the state, which lets a later Spawn run again.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using GTA.Math;

namespace RaldaLia
{
    // Crime-scene tape-off visual: a ring of cones, with a barrier in every third slot,
    // around the scene. Self-despawns after a 240s timeout or once the player is far away.
    internal static class OtbCrimeScene
    {
        /// <summary>
        /// Milliseconds, compared against the Game.GameTime elapsed since Spawn.
        /// </summary>
        private const int TIMEOUT_MS = 240000;
        /// <summary>
        /// One distance serves two checks: Spawn refuses a scene farther away than this, and OnTick
        /// clears a scene once the player is farther away.
        /// </summary>
        private const float DESPAWN_DIST = 250f;

        public static bool Enabled = true;
        public static float Radius = 5.0f;
        public static int RingCount = 9;

        /// <summary>
        /// Holds entity handles rather than Prop objects; Clear turns them back into entities with
        /// Entity.FromHandle.
        /// </summary>
        private static readonly List<int> _props = new List<int>();
        private static Vector3 _scene = Vector3.Zero;
        private static int _startedAtMs = 0;
        /// <summary>
        /// Set by Spawn only when at least one prop was created, and reset by Clear.
        /// </summary>
        private static bool _active = false;

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            // Each key is read in its own try, so a value that fails to parse leaves only that
            // setting at its prior value.
            try { Enabled = ini.GetValue<bool>("CRIME_SCENE", "ENABLED", true); } catch { }
            try { Radius = ini.GetValue<float>("CRIME_SCENE", "RADIUS", Radius); } catch { }
            try { RingCount = ini.GetValue<int>("CRIME_SCENE", "RING_COUNT", RingCount); } catch { }
        }

        public static void Spawn(Vector3 scenePos)
        {
            if (!Enabled || scenePos == Vector3.Zero) return;
            // A second Spawn is ignored even for a new position until Clear resets the flag.
            if (_active) return; // already spawned for this scene
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                try { if (player.Position.DistanceTo(scenePos) > DESPAWN_DIST) return; } catch { }
                try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }

                _scene = scenePos;
                _startedAtMs = Game.GameTime;
                _props.Clear();

                // Clamps the count to 4..16: the default 9 stays 9, 20 becomes 16 and 2 becomes 4.
                int n = Math.Max(4, Math.Min(16, RingCount));
                Model cone = new Model("prop_roadcone02a");
                Model barrier = new Model("prop_barrier_work06a");
                try { cone.Request(); barrier.Request(); } catch { }

                for (int i = 0; i < n; i++)
                {
                    // Spaces the slots evenly; with n = 9 the step is 40°, and i = 0 sits at
                    // Radius along +X, e.g. (scene.X + 5, scene.Y).
                    double angle = (2.0 * Math.PI * i) / n;
                    Vector3 slot = scenePos + new Vector3(
                        (float)(Math.Cos(angle) * Radius),
                        (float)(Math.Sin(angle) * Radius),
                        0.0f);
                    // Barriers go in slots 0, 3 and 6 when n = 9, so the ring has three barriers
                    // and six cones.
                    Model use = (i % 3 == 0) ? barrier : cone;
                    try
                    {
                        // If creation throws, that slot is skipped and the loop goes on to the
                        // next one.
                        Prop p = World.CreateProp(use, slot, false, false);
                        if (p != null)
                        {
                            try { Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, p); } catch { }
                            try { p.IsPositionFrozen = true; } catch { }
                            _props.Add(p.Handle);
                        }
                    }
                    catch { }
                }

                // If no prop was created, the scene stays inactive, so the next Spawn call can try
                // again.
                _active = _props.Count > 0;
                if (_active)
                {
                    try { UI.Notify("~b~LSPD:~s~ scene taped off. Coroner inbound."); } catch { }
                    try { OtbCrashTrail.Log("CrimeScene.spawn", "props=" + _props.Count.ToString()); } catch { }
                }

                try { cone.MarkAsNoLongerNeeded(); barrier.MarkAsNoLongerNeeded(); } catch { }
            }
            catch { }
        }

        public static void OnTick()
        {
            if (!_active) return;
            try
            {
                bool expired = (Game.GameTime - _startedAtMs) > TIMEOUT_MS;
                if (!expired)
                {
                    try
                    {
                        Ped player = LSL.player?.Character;
                        // A missing player never expires the scene; only the timeout can then
                        // clear it.
                        if (player != null && player.Exists() && player.Position.DistanceTo(_scene) > DESPAWN_DIST) expired = true;
                    }
                    catch { }
                }
                if (expired) Clear();
            }
            catch { }
        }

        public static void Clear()
        {
            try
            {
                foreach (int h in _props)
                {
                    try
                    {
                        Entity ent = Entity.FromHandle(h);
                        if (ent != null && ent.Exists()) ent.Delete();
                    }
                    catch { }
                }
            }
            catch { }
            // The state is reset even when a deletion throws, and _scene returns to zero.
            _props.Clear();
            _active = false;
            _scene = Vector3.Zero;
        }

        public static void Wipe() { Clear(); }
        public static void Reset() { Clear(); }
    }
}
