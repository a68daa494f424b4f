/*
 * Runs an in-car police radar. While the player sits in a vehicle with no wanted level, it rescans
 * every 700 ms for the nearest vehicle with a police driver inside DetectRadius. It shows a notice
 * once each time such a vehicle comes into range, and plays a beep that repeats faster as that
 * vehicle gets closer. OnTick and the scan helper share their state through static fields.
 * LoadFromIni only overrides the defaults and clamps the radius.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static class OtbRadarDetector
    {
        public static bool Enabled = true;
        public static float DetectRadius = 70f;

        private const int RESCAN_MS = 700;
        private const int MIN_BEEP_MS = 300;
        private const int MAX_BEEP_MS = 2200;
        private static int _lastScanMs;
        private static int _lastBeepMs;
        /// <summary>
        /// Metres to the nearest police vehicle, or -1 when none was found or the state was reset;
        /// it is cached between rescans, so beeping keeps its pace between scans.
        /// </summary>
        private static float _nearestDist = -1f;
        /// <summary>
        /// Edge flag so the area notice fires only on entering range; clearing it when wanted or on
        /// foot lets the notice fire again later.
        /// </summary>
        private static bool _wasInRange;
        /// <summary>
        /// The sound bank is requested once per session; the flag is set whether or not the request
        /// call succeeded.
        /// </summary>
        private static bool _bankReq;
        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("RADAR", "ENABLED", Enabled); } catch { }
            try { DetectRadius = ini.GetValue<float>("RADAR", "DETECT_RADIUS", DetectRadius); } catch { }
            // Clamp to 10–100 m, so a value of 150 from the ini becomes 100.
            if (DetectRadius < 10f) DetectRadius = 10f;
            if (DetectRadius > 100f) DetectRadius = 100f;
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }
            int wanted = 0;
            try { wanted = Game.Player.WantedLevel; } catch { }
            // While wanted, the radar goes silent and forgets range, so the notice can show again
            // once the level drops.
            if (wanted > 0)
            {
                _nearestDist = -1f;
                _wasInRange = false;
                return;
            }
            Ped pc = null;
            try { pc = LSL.player?.Character; } catch { }
            if (pc == null || !pc.Exists() || pc.IsDead) return;

            bool inCar = false;
            try { inCar = pc.IsInVehicle(); } catch { }
            if (!inCar)
            {
                _nearestDist = -1f;
                _wasInRange = false;
                return;
            }

            int now;
            try { now = Game.GameTime; } catch { return; }
            // If GameTime falls below a stored stamp (clock restarted, e.g. after a load), zeroing
            // the stamp lets scanning and beeping resume at once instead of waiting for the clock
            // to catch up.
            if (now < _lastScanMs) _lastScanMs = 0;
            if (now < _lastBeepMs) _lastBeepMs = 0;
            if (now - _lastScanMs >= RESCAN_MS)
            {
                _lastScanMs = now;
                _nearestDist = NearestCopCarDistance(pc);

                bool inRange = _nearestDist >= 0f && _nearestDist <= DetectRadius;
                if (inRange && !_wasInRange)
                {
                    try { UI.Notify("~b~Radar:~s~ LSPD in the area."); } catch { }
                }
                _wasInRange = inRange;
            }

            if (_nearestDist < 0f || _nearestDist > DetectRadius) return;

            float ratio = _nearestDist / DetectRadius;
            if (ratio < 0f) ratio = 0f;
            if (ratio > 1f) ratio = 1f;
            // Linear between 300 and 2200 ms: with radius 70 and a car at 35 m, ratio 0.5 gives
            // 300 + 950 = 1250 ms; at 0 m it beeps every 300 ms.
            int interval = MIN_BEEP_MS + (int)(ratio * (MAX_BEEP_MS - MIN_BEEP_MS));
            if (now - _lastBeepMs < interval) return;
            _lastBeepMs = now;

            if (!_bankReq)
            {
                try { Function.Call(Hash.REQUEST_SCRIPT_AUDIO_BANK, "DLC_HEIST_HACKING_SNAKE_SOUNDS", false); } catch { }
                _bankReq = true;
            }
            try { Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Beep_Red", "DLC_HEIST_HACKING_SNAKE_SOUNDS", true); } catch { }
        }

        /// <summary>
        /// Ignores empty cars and cars whose driver is dead or not police; the first match seeds
        /// best because best starts at -1.
        /// </summary>
        private static float NearestCopCarDistance(Ped pc)
        {
            float best = -1f;
            try
            {
                Vector3 pp = pc.Position;
                Vehicle[] vehs = World.GetNearbyVehicles(pp, DetectRadius, Array.Empty<Model>());
                if (vehs == null) return -1f;
                foreach (var v in vehs)
                {
                    if (v == null || !v.Exists()) continue;
                    Ped drv = null;
                    try { drv = v.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                    if (drv == null || !drv.Exists() || drv.IsDead) continue;
                    bool isCop = false;
                    try { isCop = LsFunctions.IsPolice(drv); } catch { }
                    if (!isCop) continue;
                    float d = v.Position.DistanceTo(pp);
                    if (best < 0f || d < best) best = d;
                }
            }
            catch { }
            return best;
        }
    }
}
