/*
 * Times each frame, splits that time into labelled sections and writes the figures to a log file.
 * FrameStart is to be called once at the start of every frame and Mark(label) after each timed
 * section; each Mark charges the time since the previous Mark or FrameStart to its label. The next
 * FrameStart hands the finished frame to CloseFrame, which adds its section totals to a rolling
 * window, queues a line when the frame ran past the slow-frame threshold, and queues a summary of
 * per-frame averages once the window reaches 5 seconds. Queued lines are written at most every 2
 * seconds; the log is restarted on the first write of a session and whenever it passes about 512
 * KB.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using GTA;

namespace RaldaLia {
    // Performance-triage probe. Default ON; when turned off every call is just a bool check.
    // Configure via Scripts/OnTheBlock.ini:  [PERF]  PERF_LOG=true/false  (and optionally PERF_SLOW_FRAME_MS=40)
    // Output: Scripts/OnTheBlock_perf.log  — a rolling averages summary every ~5s plus a line for
    // any single frame that exceeds the slow-frame threshold, so stutter can be attributed to the
    // exact timed section.
    internal static class OtbPerfProbe {
        /// <summary>
        /// When false, FrameStart and Mark return on this check and nothing is measured or written.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// In milliseconds; LoadFromIni only accepts values from 10 to 500.
        /// </summary>
        public static int SlowFrameMs = 45;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds for any timer frequency, e.g. at 10,000,000
        /// ticks per second one tick is 0.0001 ms.
        /// </summary>
        private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

        // per-frame accumulation
        private static long _frameStartTs;
        /// <summary>
        /// Zero until a second FrameStart, which is how FrameStart knows there is no finished frame
        /// to close yet.
        /// </summary>
        private static long _prevFrameStartTs;
        private static long _lastMarkTs;
        /// <summary>
        /// Label to milliseconds for the current frame only; cleared at each FrameStart.
        /// </summary>
        private static readonly Dictionary<string, double> _frame = new Dictionary<string, double>(48);

        // rolling window for averages
        private static int _windowFrames;
        private static double _windowFrameMsTotal;
        private static double _windowFrameMsMax;
        private static int _windowSlowFrames;
        /// <summary>
        /// Label to summed milliseconds over the window; divided by _windowFrames when the summary
        /// is written.
        /// </summary>
        private static readonly Dictionary<string, double> _window = new Dictionary<string, double>(48);
        /// <summary>
        /// Zero means the window has not started; CloseFrame stamps it on the first closed frame.
        /// </summary>
        private static long _windowStartedMs;

        private static readonly StringBuilder _pending = new StringBuilder(2048);
        private static long _lastWriteMs;
        private const int WRITE_THROTTLE_MS = 2000;
        private const int SUMMARY_INTERVAL_MS = 5000;
        private const long LOG_MAX_BYTES = 512L * 1024;
        private static bool _truncatedThisSession;
        /// <summary>
        /// Counts characters, not bytes, so the size limit check is approximate.
        /// </summary>
        private static long _approxLogBytes;

        /// <summary>
        /// Puts the log in the directory of the resolved ini path, falling back to "scripts", or to
        /// a bare file name if building the path throws.
        /// </summary>
        private static string LogPath {
            get {
                try {
                    string scripts = "scripts";
                    try { scripts = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? scripts; } catch { }
                    return Path.Combine(scripts, "OnTheBlock_perf.log");
                } catch { return "OnTheBlock_perf.log"; }
            }
        }

        /// <summary>
        /// Keys that are missing or empty leave the current values; any other PERF_LOG text such as
        /// "off" disables. A slow-frame value that fails to parse or falls outside 10–500 is
        /// ignored, e.g. "5" keeps 45.
        /// </summary>
        public static void LoadFromIni(Func<string, string, string> get) {
            try {
                string v = get != null ? (get("PERF", "PERF_LOG") ?? "") : "";
                if (!string.IsNullOrEmpty(v)) {
                    v = v.Trim().ToLowerInvariant();
                    Enabled = (v == "true" || v == "1" || v == "yes" || v == "on");
                }
                string s = get != null ? (get("PERF", "PERF_SLOW_FRAME_MS") ?? "") : "";
                int ms;
                if (!string.IsNullOrEmpty(s) && int.TryParse(s.Trim(), out ms) && ms >= 10 && ms <= 500) SlowFrameMs = ms;
            } catch { }
        }

        public static void FrameStart() {
            if (!Enabled) return;
            try {
                long now = Stopwatch.GetTimestamp();
                _prevFrameStartTs = _frameStartTs;
                // The span between two FrameStart calls is the whole previous frame, including
                // time spent outside these sections.
                if (_prevFrameStartTs != 0) {
                    double frameMs = (now - _prevFrameStartTs) * TicksToMs;
                    CloseFrame(frameMs);
                }
                _frameStartTs = now;
                // Resets the mark cursor so the first Mark of a frame counts from the frame start.
                _lastMarkTs = now;
                _frame.Clear();
            } catch { }
        }

        public static void Mark(string label) {
            if (!Enabled) return;
            try {
                long now = Stopwatch.GetTimestamp();
                // Time since the previous Mark, so call order decides attribution: FrameStart at 0
                // ms, Mark("a") at 3 ms and Mark("b") at 7 ms give a=3 and b=4.
                double ms = (now - _lastMarkTs) * TicksToMs;
                _lastMarkTs = now;
                double acc;
                _frame.TryGetValue(label, out acc);
                // A label marked several times in one frame adds up.
                _frame[label] = acc + ms;
            } catch { }
        }

        private static void CloseFrame(double frameMs) {
            // section totals this frame + "other" (render, other-mod natives) = frame - sectionSum
            double sectionSum = 0;
            foreach (KeyValuePair<string, double> kv in _frame) {
                sectionSum += kv.Value;
                double w;
                _window.TryGetValue(kv.Key, out w);
                _window[kv.Key] = w + kv.Value;
            }
            // Frame time not covered by any Mark, e.g. a 20 ms frame with 12 ms of sections gives
            // 8 ms; clamped at zero.
            double other = frameMs - sectionSum;
            if (other < 0) other = 0;
            double otherW;
            _window.TryGetValue("frame.other(render+other mods)", out otherW);
            _window["frame.other(render+other mods)"] = otherW + other;

            _windowFrames++;
            _windowFrameMsTotal += frameMs;
            if (frameMs > _windowFrameMsMax) _windowFrameMsMax = frameMs;
            long nowMs = Environment.TickCount;
            if (_windowStartedMs == 0) _windowStartedMs = nowMs;

            // The slow-frame line lists up to the 8 largest sections of this frame plus the
            // uncovered remainder.
            if (frameMs >= SlowFrameMs) {
                _windowSlowFrames++;
                try {
                    _pending.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(" SLOW FRAME ").Append(frameMs.ToString("F1")).Append("ms | ");
                    AppendTop(_pending, _frame, 8, frameMs - sectionSum);
                    _pending.AppendLine();
                } catch { }
            }

            // After at least 5000 ms the summary is queued and the window resets, even if
            // formatting it threw.
            if ((nowMs - _windowStartedMs) >= SUMMARY_INTERVAL_MS && _windowFrames > 0) {
                try {
                    double avg = _windowFrameMsTotal / _windowFrames;
                    // E.g. an average of 16.7 ms reports about 60 fps.
                    double fpsLike = avg > 0 ? 1000.0 / avg : 0;
                    _pending.Append(DateTime.Now.ToString("HH:mm:ss")).Append(" SUMMARY ")
                        .Append(_windowFrames).Append(" frames | avg ").Append(avg.ToString("F1")).Append("ms (~")
                        .Append(fpsLike.ToString("F0")).Append(" fps) | worst ").Append(_windowFrameMsMax.ToString("F1"))
                        .Append("ms | slow(>" + SlowFrameMs.ToString() + "ms) ").Append(_windowSlowFrames).Append(" | top: ");
                    AppendTopAveraged(_pending, _window, _windowFrames, 8);
                    _pending.AppendLine();
                } catch { }
                _window.Clear();
                _windowFrames = 0;
                _windowFrameMsTotal = 0;
                _windowFrameMsMax = 0;
                _windowSlowFrames = 0;
                _windowStartedMs = nowMs;
            }

            // First write happens at once; after that writes are at least 2000 ms apart and lines
            // pile up in _pending between them.
            if (_pending.Length > 0 && (_lastWriteMs == 0 || (nowMs - _lastWriteMs) >= WRITE_THROTTLE_MS)) {
                _lastWriteMs = nowMs;
                FlushPending();
            }
        }

        private static void AppendTop(StringBuilder sb, Dictionary<string, double> src, int n, double otherMs) {
            List<KeyValuePair<string, double>> items = new List<KeyValuePair<string, double>>(src);
            // Sorted largest first, so the loop can stop at the first section under 0.05 ms; the
            // remainder is added only above 0.5 ms.
            items.Sort((a, b) => b.Value.CompareTo(a.Value));
            int take = Math.Min(n, items.Count);
            for (int i = 0; i < take; i++) {
                if (items[i].Value < 0.05) break;
                if (i > 0) sb.Append(", ");
                sb.Append(items[i].Key).Append('=').Append(items[i].Value.ToString("F1")).Append("ms");
            }
            if (otherMs > 0.5) sb.Append(", other(render+mods)=").Append(otherMs.ToString("F1")).Append("ms");
        }

        /// <summary>
        /// The window includes the uncovered-time entry, so it competes for a place in the top 8;
        /// listing stops at the first average under 0.02 ms per frame.
        /// </summary>
        private static void AppendTopAveraged(StringBuilder sb, Dictionary<string, double> src, int frames, int n) {
            if (frames <= 0) return;
            List<KeyValuePair<string, double>> items = new List<KeyValuePair<string, double>>(src);
            items.Sort((a, b) => b.Value.CompareTo(a.Value));
            int take = Math.Min(n, items.Count);
            for (int i = 0; i < take; i++) {
                double avgPerFrame = items[i].Value / frames;
                if (avgPerFrame < 0.02) return;
                if (i > 0) sb.Append(", ");
                sb.Append(items[i].Key).Append('=').Append(avgPerFrame.ToString("F2")).Append("ms/f");
            }
        }

        private static void FlushPending() {
            try {
                string path = LogPath;
                // The first flush of the session overwrites the file with a header line instead of
                // appending.
                if (!_truncatedThisSession) {
                    // start the log fresh at the beginning of each game session so it doesn't grow unbounded across sessions
                    _truncatedThisSession = true;
                    string header = "=== OnTheBlock perf log, session " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===\r\n";
                    OtbLogWriter.WriteAll(path, header);
                    _approxLogBytes = header.Length;
                } else if (_approxLogBytes > LOG_MAX_BYTES) {
                    // well into a session and the log got big (slow-frame spam) — start a fresh log so it can't grow unbounded or slow later writes
                    string note = "=== truncated " + DateTime.Now.ToString("HH:mm:ss") + " ===\r\n";
                    OtbLogWriter.WriteAll(path, note);
                    _approxLogBytes = note.Length;
                }
                string chunk = _pending.ToString();
                OtbLogWriter.Append(path, chunk);
                _approxLogBytes += chunk.Length;
            } catch { } finally {
                // Pending text is cleared even if the write failed, so lines are dropped rather
                // than left to grow the buffer.
                _pending.Clear();
            }
        }
    }
}
