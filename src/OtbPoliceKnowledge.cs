/*
 * Holds the police side's memory of where a crime happened and where the player was last known,
 * plus a short window during which officers may use the player's live position. Reporters such as
 * OtbPoliceBrandishing write through ReportCrimeScene, and officers with line of sight refresh it
 * through CanUseLivePlayerLocation. Readers ask GetSearchCenter or GetCrimeSceneOrFallback for a
 * position. OnTick follows the wanted level: it seeds a scene when a chase starts, expires
 * positions after five minutes and wipes everything when the level returns to zero. Vector3.Zero
 * stands for unset throughout.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Shared police-state brain. Keeps "where the player/crime was last known"
    /// separate from "where police are coming from", so chases do not lose the
    /// shooter just because the responding unit is behind cover or out of swarm.
    /// </summary>
    internal static class OtbPoliceKnowledge
    {
        private static Vector3 _crimeScene = Vector3.Zero;
        private static Vector3 _lastKnown = Vector3.Zero;
        private static int _sceneAtMs = 0;
        private static int _lastKnownAtMs = 0;
        /// <summary>
        /// TickCount at which the visual window ends, with 0 meaning no window.
        /// </summary>
        private static int _visualUntilMs = 0;
        private static string _reason = "";

        private const int VISUAL_GRACE_MS = 12000;
        /// <summary>
        /// 300000 ms, five minutes after a report, before its positions stop being used.
        /// </summary>
        private const int SCENE_TTL_MS = 300000;

        public static void OnTick(Ped player)
        {
            try
            {
                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { }
                int now = Environment.TickCount;

                if (wanted <= 0)
                {
                    if (_lastWanted > 0) Clear("wanted cleared");
                    _lastWanted = 0;
                    return;
                }

                // Seeds a scene only on the pass where the wanted level rises from zero, and only
                // if no last-known position exists, so an earlier report keeps its location.
                if (_lastWanted <= 0 && _lastKnown == Vector3.Zero && player != null)
                {
                    Vector3 start = Vector3.Zero;
                    try { start = player.Position; } catch { }
                    if (start != Vector3.Zero) ReportCrimeScene(start, "wanted start", false);
                }

                // The crime scene expires first; the last-known position is dropped only if it is
                // also stale, so a later sighting keeps the search going.
                if (_sceneAtMs != 0 && now - _sceneAtMs > SCENE_TTL_MS)
                {
                    _crimeScene = Vector3.Zero;
                    if (now - _lastKnownAtMs > SCENE_TTL_MS) _lastKnown = Vector3.Zero;
                }
                if (now > _visualUntilMs) _visualUntilMs = 0;
                _lastWanted = wanted;
            }
            catch { }
        }

        public static void ReportCrimeScene(Vector3 scene, string reason, bool strongDescription)
        {
            try
            {
                if (scene == Vector3.Zero) return;
                int now = Environment.TickCount;
                _crimeScene = scene;
                _lastKnown = scene;
                _sceneAtMs = now;
                _lastKnownAtMs = now;
                _reason = reason ?? "";
                // A strong description opens or extends the window to at least 3500 ms from now
                // and never shortens a longer one; a window already ending in 10 s still ends in
                // 10 s.
                if (strongDescription) _visualUntilMs = _visualUntilMs == 0 ? now + 3500 : Math.Max(_visualUntilMs, now + 3500);
                try { OtbCrashTrail.Log("PoliceKnowledge.scene", _reason + " pos=" + scene.ToString()); } catch { }
            }
            catch { }
        }

        public static void ReportVisualContact(Ped cop, Ped player, string reason)
        {
            try
            {
                if (player == null || !player.Exists()) return;
                Vector3 p = player.Position;
                if (p == Vector3.Zero) return;
                int now = Environment.TickCount;
                _lastKnown = p;
                _lastKnownAtMs = now;
                // Unlike ReportCrimeScene, this sets the window to exactly 12 s from now and
                // leaves the crime scene alone.
                _visualUntilMs = now + VISUAL_GRACE_MS;
                _reason = reason ?? "visual";
            }
            catch { }
        }

        public static void LoseVisual(string reason)
        {
            try
            {
                // Positions are kept; only live tracking ends.
                _visualUntilMs = 0;
                _reason = reason ?? "";
                try { OtbCrashTrail.Log("PoliceKnowledge.lost", _reason); } catch { }
            }
            catch { }
        }

        public static bool HasRecentVisual
        {
            get
            {
                try
                {
                    return _visualUntilMs != 0 && Environment.TickCount <= _visualUntilMs;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// A cop with sight now refreshes the last-known position and the 12 s window; without
        /// sight, the live position stays usable until that window runs out.
        /// </summary>
        public static bool CanUseLivePlayerLocation(Ped cop, Ped player)
        {
            try
            {
                if (cop != null && player != null && CanSeePlayer(cop, player))
                {
                    ReportVisualContact(cop, player, "cop LOS");
                    return true;
                }
                return HasRecentVisual;
            }
            catch { return false; }
        }

        public static bool CanSeePlayer(Ped cop, Ped player)
        {
            try
            {
                if (cop == null || player == null) return false;
                if (!cop.Exists() || !player.Exists()) return false;
                if (cop.IsDead || player.IsDead) return false;
                // The range is 90 m on foot and 150 m when the player is in a vehicle. The
                // engine's LOS check follows, and LsFunctions.CanSee is used only if that native
                // call throws.
                float maxDist = 90f;
                try
                {
                    if (player.IsInVehicle() && player.CurrentVehicle != null) maxDist = 150f;
                }
                catch { }
                if (cop.Position.DistanceTo(player.Position) > maxDist) return false;
                try
                {
                    return Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, cop, player, 17);
                }
                catch
                {
                    try { return LsFunctions.CanSee(cop, player); } catch { return false; }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the last-known position, then the crime scene, each only within five minutes.
        /// Example: a scene reported at t=0 and a sighting at t=60 s; the sighting is returned
        /// until t=360 s.
        /// </summary>
        public static Vector3 GetSearchCenter(Vector3 fallback)
        {
            try
            {
                int now = Environment.TickCount;
                if (_lastKnown != Vector3.Zero && now - _lastKnownAtMs <= SCENE_TTL_MS) return _lastKnown;
                if (_crimeScene != Vector3.Zero && now - _sceneAtMs <= SCENE_TTL_MS) return _crimeScene;
            }
            catch { }
            return fallback;
        }

        public static Vector3 GetCrimeSceneOrFallback(Vector3 fallback)
        {
            try
            {
                if (_crimeScene != Vector3.Zero && Environment.TickCount - _sceneAtMs <= SCENE_TTL_MS) return _crimeScene;
            }
            catch { }
            return fallback;
        }

        private static int _lastWanted = 0;
        /// <summary>
        /// Used when the wanted level returns to zero; the caller resets _lastWanted.
        /// </summary>
        private static void Clear(string reason)
        {
            try
            {
                _crimeScene = Vector3.Zero;
                _lastKnown = Vector3.Zero;
                _sceneAtMs = 0;
                _lastKnownAtMs = 0;
                _visualUntilMs = 0;
                _reason = reason ?? "";
            }
            catch { }
        }
    }
}
