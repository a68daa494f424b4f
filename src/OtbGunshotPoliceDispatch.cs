using System;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Shared gunfire -> simulated-police response moves.
    ///
    /// Important: this does NOT create an extra player-facing 7th-precinct
    /// sender. Normal responder deployment still goes through
    /// OtbPolicePrecinct.DispatchToScene, so 7th Precinct remains the
    /// only announced police caller on the TV/radio line.
    /// </summary>
    internal static class OtbGunshotPoliceDispatch
    {
        public static bool Enabled = true;

        /// <summary>
        /// The seed XORs the tick count, so two runs do not share a sequence.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount ^ 0x703);
        private const int DISPATCH_COOLDOWN_MS = 45000;
        private const float SAME_SCENE_RADIUS_M = 120f;
        private static int _lastDispatchAtMs = 0;
        private static GTA.Math.Vector3 _lastDispatchPos = GTA.Math.Vector3.Zero;

        /// <summary>Queue a police response toward gunfire. Safe to call from shooting/assault detectors.</summary>
        public static void NotifyGunshot(GTA.Math.Vector3 pos, string reason = "shots fired", int severity = 3)
        {
            if (!Enabled) return;
            // A zero position means no position, so it never dispatches.
            if (pos == GTA.Math.Vector3.Zero) return;
            try
            {
                int now = Environment.TickCount;
                // Throttled only when both conditions hold: another shot within 120m and within
                // 45s. A shot elsewhere dispatches at once and moves the scene.
                if (_lastDispatchAtMs > 0 && now - _lastDispatchAtMs < DISPATCH_COOLDOWN_MS
                    && _lastDispatchPos != GTA.Math.Vector3.Zero
                    && _lastDispatchPos.DistanceTo(pos) <= SAME_SCENE_RADIUS_M)
                {
                    return;
                }
                // The scene is recorded before the suppressor roll, so a suppressed shot that gets
                // no call still throttles follow-ups.
                _lastDispatchAtMs = now;
                _lastDispatchPos = pos;

                bool suppressed = false;
                try { suppressed = OtbWeaponEvidence.PlayerHasSuppressorEquippedNear(pos, 14.0f); } catch { }

                // Suppressors do NOT guarantee a silent call, but they do make
                // a 911 much less likely and usually delayed.
                if (suppressed && _rng.Next(100) >= 35)
                {
                    try { OtbCrashTrail.Log("GunshotDispatch.suppressed.no911", reason ?? "shots fired"); } catch { }
                    return;
                }

                // Suppressed calls wait 9 to 20s; normal calls wait 3.5 to 10s.
                int delayMs = suppressed ? (9000 + _rng.Next(0, 11000)) : (3500 + _rng.Next(0, 6500));
                string capturedReason = string.IsNullOrWhiteSpace(reason) ? "shots fired" : reason;
                if (suppressed) capturedReason = "muffled shots / possible suppressed gunfire";
                // Severity is clamped to 2..5, and suppressed shots to 2..3; for example, severity
                // 5 suppressed becomes 3.
                int capturedSeverity = Math.Max(2, Math.Min(5, suppressed ? Math.Min(severity, 3) : severity));
                // The values are captured now; the lambda runs later on the main thread and does
                // not re-check Enabled.
                OtbMainThread.ScheduleIn(delayMs, () => DispatchNow(pos, capturedReason, capturedSeverity, suppressed));
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("GunshotDispatch.notify.ex", ex.Message); } catch { }
            }
        }

        private static void DispatchNow(GTA.Math.Vector3 pos, string reason, int severity, bool suppressed)
        {
            try
            {
                // The third argument is false for suppressed shots, so how that report treats
                // muffled shots is decided there.
                try { OtbPoliceKnowledge.ReportCrimeScene(pos, suppressed ? "muffled shots" : "shots fired", !suppressed); } catch { }
                try { OtbPolicePrecinct.DispatchToScene(pos, severity, reason, null); } catch { }
                try { OtbCrashTrail.Log("GunshotDispatch.sent", reason + " sev=" + severity); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("GunshotDispatch.dispatch.ex", ex.Message); } catch { }
            }
        }
    }
}
