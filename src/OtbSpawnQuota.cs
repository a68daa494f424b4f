using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Cross-source spawn gate. Every NPC-spawn call site (OtbPulse social peds,
    /// OtbPulse mission peds, OtbPulse walk-to-spawn, OtbHeist spotters,
    /// OtbHeist extra cops, and any future spawn site) consults the gate before
    /// calling World.CreatePed. Each claim burns one slot in a rolling window;
    /// when the window is full, the call is denied and the caller skips the
    /// spawn this tick.
    ///
    /// The gate ALSO short-circuits when the scene is already too crowded. This
    /// catches the failure mode where multiple systems individually respect
    /// their own caps but combine to over-fill the area.
    /// </summary>
    internal static class OtbSpawnQuota
    {
        // Cap: peds allowed to spawn per rolling RateWindowMs window across ALL
        // systems combined. 3/5s = 0.6/sec ≈ 35/min across all systems.
        public static int MaxSpawnsPerWindow = 3;

        // Length of the rolling rate window, in milliseconds.
        public static int RateWindowMs = 5000;

        // Scene-cap threshold: refuse new spawns if there are already this
        // many world peds within 100m of the player.
        public static int ScenePedSoftCap = 80;

        // Scene-check poll interval, in milliseconds.
        public static int ScenePollIntervalMs = 1000;

        // Master toggle. Disable to make every spawn unconditional (legacy
        // behavior).
        public static bool Enabled = true;

        /// <summary>
        /// Holds the tick of each granted claim, oldest first, so stale entries can be dropped from
        /// the front.
        /// </summary>
        private static readonly Queue<int> _recentSpawnTicksMs = new Queue<int>(8);
        private static readonly object _lock = new object();
        private static int _lastSceneCheckMs = 0;
        private static int _lastScenePedCount = 0;
        /// <summary>
        /// Counters are keyed case-insensitively, so "OtbPulse.social" and "otbpulse.social" add to
        /// the same tally.
        /// </summary>
        private static readonly Dictionary<string, int> _claimsBySource = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> _denialsBySource = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true if the caller may spawn one ped right now. The caller
        /// MUST then call World.CreatePed; if CreatePed returns null the caller
        /// should call ReleaseClaim to give its slot back.
        ///
        /// source: short tag identifying the caller (e.g. "OtbPulse.social",
        /// "OtbHeist.spotter"). Used for telemetry only.
        /// </summary>
        public static bool TryClaim(string source)
        {
            // When disabled, claims are neither queued nor counted, so DiagSummary shows no
            // activity.
            if (!Enabled) return true;
            try
            {
                // Environment.TickCount wraps to negative after about 24.9 days, but the
                // subtractions below wrap with it and still give the right elapsed time for short
                // gaps.
                int now = Environment.TickCount;

                // Combat pressure short-circuit. If we're in the middle of a
                // firefight, defer this spawn; it will retry naturally on the
                // next cycle when combat clears.
                try
                {
                    // Combat is checked before the rate window, so a denial here uses no slot.
                    if (OtbCombatPressure.IsHot())
                    {
                        NoteDenial(source, "combat");
                        return false;
                    }
                }
                catch { /* if helper somehow unavailable, fall through */ }

                lock (_lock)
                {
                    // Entries older than the window are dropped before counting; at 3 per 5000ms a
                    // fourth claim 4s after the first is denied, and one at 5.1s is granted.
                    while (_recentSpawnTicksMs.Count > 0 && now - _recentSpawnTicksMs.Peek() > RateWindowMs)
                        _recentSpawnTicksMs.Dequeue();

                    if (_recentSpawnTicksMs.Count >= MaxSpawnsPerWindow)
                    {
                        NoteDenial(source, "rate");
                        return false;
                    }
                }

                // The nearby-ped query runs at most once per poll interval; between polls the
                // cached count is reused.
                if (_lastSceneCheckMs == 0 || now - _lastSceneCheckMs > ScenePollIntervalMs)
                {
                    _lastSceneCheckMs = now;
                    try
                    {
                        Ped player = Game.Player?.Character;
                        // With no valid player the count is left as it was, so an earlier high
                        // count keeps denying until a poll succeeds.
                        if (player != null && player.Exists())
                        {
                            Ped[] near = World.GetNearbyPeds(player, 100f);
                            _lastScenePedCount = near != null ? near.Length : 0;
                        }
                    }
                    catch { }
                }
                // The comparison is strictly greater, so exactly 80 peds nearby still allow
                // spawns.
                if (_lastScenePedCount > ScenePedSoftCap)
                {
                    NoteDenial(source, "scene:" + _lastScenePedCount);
                    return false;
                }

                // The slot is only taken after every check has passed, so denied calls never fill
                // the window.
                lock (_lock) { _recentSpawnTicksMs.Enqueue(now); }
                NoteClaim(source);
                return true;
            }
            catch
            {
                // An unexpected failure grants the spawn instead of blocking it.
                return true;
            }
        }

        /// <summary>
        /// Gives one claim back when the actual CreatePed call returned null.
        /// Lets the slot be re-burnt on the next attempt instead of being lost
        /// to a phantom spawn.
        /// </summary>
        public static void ReleaseClaim()
        {
            // This drops the oldest queued tick rather than the caller's own, so the window frees
            // a little sooner than the failed claim would have. It does nothing if the window has
            // already emptied.
            try { lock (_lock) { if (_recentSpawnTicksMs.Count > 0) _recentSpawnTicksMs.Dequeue(); } }
            catch { }
        }

        private static void NoteClaim(string source)
        {
            try
            {
                lock (_lock)
                {
                    if (string.IsNullOrEmpty(source)) source = "?";
                    int v;
                    _claimsBySource[source] = (_claimsBySource.TryGetValue(source, out v) ? v : 0) + 1;
                }
            }
            catch { }
        }

        private static void NoteDenial(string source, string reason)
        {
            try
            {
                lock (_lock)
                {
                    if (string.IsNullOrEmpty(source)) source = "?";
                    int v;
                    _denialsBySource[source] = (_denialsBySource.TryGetValue(source, out v) ? v : 0) + 1;
                }
                try { OtbCrashTrail.Log("SpawnQuota.deny", source + " (" + reason + ")"); } catch { }
            }
            catch { }
        }

        /// <summary>HUD-readable summary for the ops panel.</summary>
        public static string DiagSummary()
        {
            try
            {
                lock (_lock)
                {
                    int active = _recentSpawnTicksMs.Count;
                    return "active=" + active + "/" + MaxSpawnsPerWindow +
                           " scenePeds=" + _lastScenePedCount + "/" + ScenePedSoftCap +
                           " denials=" + TotalDenials();
                }
            }
            catch { return "?"; }
        }

        private static int TotalDenials()
        {
            int n = 0;
            // Called only from DiagSummary while _lock is held.
            foreach (var kv in _denialsBySource) n += kv.Value;
            return n;
        }
    }
}
