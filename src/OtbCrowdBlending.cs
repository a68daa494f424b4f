/*
 * Counts living peds other than the player within 30 metres and turns the count into a penalty of
 * 0, 20 or 40. Both values are cached, so the public properties rescan at most once every 1.5
 * seconds. While Enabled is false, each property returns zero or false without scanning.
 */
using System;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// When the player is in a crowd, NPC witnesses are reluctant to snitch.
    /// This subtracts 20-40 points from witness snitch probability when the
    /// nearby ped count reaches a threshold.
    ///
    /// Heavy crowd (30+ nearby peds within 30m) drops it harder than a light
    /// crowd (15-29).
    /// </summary>
    internal static class OtbCrowdBlending
    {
        public const float SCAN_RADIUS = 30f;
        public const int CROWD_THRESHOLD_LIGHT = 15;
        public const int CROWD_THRESHOLD_HEAVY = 30;

        public const int PENALTY_LIGHT = 20;
        public const int PENALTY_HEAVY = 40;

        public static bool Enabled = true;

        public static int CurrentPenalty
        {
            get
            {
                if (!Enabled) return 0;
                RefreshIfStale();
                return _cachedPenalty;
            }
        }

        public static bool IsBlended
        {
            get
            {
                if (!Enabled) return false;
                RefreshIfStale();
                return _cachedPedCount >= CROWD_THRESHOLD_LIGHT;
            }
        }

        public static int CurrentPedCount
        {
            get
            {
                if (!Enabled) return 0;
                RefreshIfStale();
                return _cachedPedCount;
            }
        }

        private static int _lastCheckAtMs = 0;
        private static int _cachedPedCount = 0;
        private static int _cachedPenalty = 0;
        private const int CHECK_INTERVAL_MS = 1500;

        private static void RefreshIfStale()
        {
            int now = Environment.TickCount;
            // A zero timestamp forces the first scan, and subtracting keeps the interval check
            // correct across TickCount wrap. The timestamp is set before scanning, so a scan that
            // fails still waits a full interval before the next try.
            if (_lastCheckAtMs != 0 && now - _lastCheckAtMs < CHECK_INTERVAL_MS) return;
            _lastCheckAtMs = now;
            try
            {
                var p = LSL.player?.Character;
                if (p == null || !p.Exists())
                {
                    _cachedPedCount = 0;
                    _cachedPenalty = 0;
                    return;
                }
                Vector3 pos = p.Position;
                Ped[] nearby = null;
                try
                {
                    nearby = World.GetNearbyPeds(pos, SCAN_RADIUS);
                }
                catch { }
                int count = 0;
                if (nearby != null)
                {
                    int playerH = p.Handle;
                    foreach (var ped in nearby)
                    {
                        if (ped == null) continue;
                        try
                        {
                            if (!ped.Exists()) continue;
                            if (ped.IsDead) continue;
                            // The player's own ped is skipped by handle in case the scan returns
                            // it.
                            if (ped.Handle == playerH) continue;
                            count++;
                        }
                        catch { }
                    }
                }
                _cachedPedCount = count;
                // 14 peds give a penalty of 0, 15 to 29 give 20, and 30 or more give 40.
                if (count >= CROWD_THRESHOLD_HEAVY) _cachedPenalty = PENALTY_HEAVY;
                else if (count >= CROWD_THRESHOLD_LIGHT) _cachedPenalty = PENALTY_LIGHT;
                else _cachedPenalty = 0;
            }
            catch { }
        }
    }
}
