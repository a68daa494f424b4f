/*
 * Throttles optional work when RecordingMode is on, and leaves timing as the caller gave it
 * otherwise. LoadFromIni reads the mode and intervals from the PERF section, clamping each to a
 * range. ShouldRunPremiumWorldB is a time gate with its own last-run stamp, using the recording
 * interval or the normal 500 ms; the feed helpers only raise the caller's interval to a floor
 * while recording.
 */
using System;
using GTA;

namespace RaldaLia {
    internal static class OtbPerformanceMode {
        public static bool RecordingMode = false;

        // Defaults are gameplay-safe on purpose: this is a performance-only guard
        // and must not change existing feed/dispatch timing when RecordingMode is off.
        private static int _worldBIntervalMs = 500;
        private static int _recordingWorldBIntervalMs = 2000;
        private static int _recordingFeedIntervalMs = 1000;
        private static int _recordingSlowFeedIntervalMs = 5000;

        /// <summary>
        /// Zero means never run, which lets the first gate call pass.
        /// </summary>
        private static int _lastPremiumWorldBAtMs = 0;

        public static void LoadFromIni(ScriptSettings ini) {
            if (ini == null) return;
            try { RecordingMode = ini.GetValue<bool>("PERF", "RECORDING_MODE", false); } catch { }
            // Out-of-range values are pulled into range, e.g. 50 becomes 100.
            try { _worldBIntervalMs = Clamp(ini.GetValue<int>("PERF", "WORLD_B_INTERVAL_MS", 500), 100, 10000); } catch { }
            try { _recordingWorldBIntervalMs = Clamp(ini.GetValue<int>("PERF", "RECORDING_WORLD_B_INTERVAL_MS", 2000), 250, 30000); } catch { }
            try { _recordingFeedIntervalMs = Clamp(ini.GetValue<int>("PERF", "RECORDING_FEED_INTERVAL_MS", 1000), 250, 30000); } catch { }
            try { _recordingSlowFeedIntervalMs = Clamp(ini.GetValue<int>("PERF", "RECORDING_SLOW_FEED_INTERVAL_MS", 5000), 1000, 60000); } catch { }
        }

        public static bool ShouldRunPremiumWorldB(int nowMs) {
            int interval = RecordingMode ? _recordingWorldBIntervalMs : _worldBIntervalMs;
            return Gate(ref _lastPremiumWorldBAtMs, nowMs, interval);
        }

        public static int FeedLogicIntervalMs(int normalMs) {
            // While recording, a caller's 300 ms becomes 1000 ms, but 1500 ms stays 1500 ms.
            return RecordingMode ? Math.Max(normalMs, _recordingFeedIntervalMs) : normalMs;
        }

        public static int SlowFeedLogicIntervalMs(int normalMs) {
            return RecordingMode ? Math.Max(normalMs, _recordingSlowFeedIntervalMs) : normalMs;
        }

        private static bool Gate(ref int lastAtMs, int nowMs, int intervalMs) {
            // A non-positive interval turns the gate off; the clamps keep loaded intervals at 100
            // ms or more.
            if (intervalMs <= 0) return true;
            // With a 500 ms interval and last run at 1000: now 1400 returns false, now 1500
            // returns true and the stamp becomes 1500.
            if (lastAtMs == 0 || (nowMs - lastAtMs) >= intervalMs) {
                lastAtMs = nowMs;
                return true;
            }
            return false;
        }

        private static int Clamp(int value, int min, int max) {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
