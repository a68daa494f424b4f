using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Crash-trail logger. Every script finishStack / tick error / known heavy event
    /// appends one line to OnTheBlock_crashtrail.log (next to the ini) so we can
    /// reconstruct the last ~300 events before a game crash. The log is rotated on the
    /// first write of each session (OnTheBlock_crashtrail.log -> OnTheBlock_crashtrail.log.1).
    /// </summary>
    internal static class OtbCrashTrail
    {
        public static bool Enabled = true;
        /// <summary>
        /// The capacity is only an initial size; the 300-line limit is enforced by trimming in Log.
        /// </summary>
        private static readonly Queue<string> ring = new Queue<string>(300);
        private const int MAX_ENTRIES = 300;

        private static string LogPath
        {
            get
            {
                try
                {
                    string dir = "scripts";
                    // Falls back to the relative "scripts" folder if the ini path cannot be
                    // resolved.
                    try { dir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? dir; } catch { }
                    return Path.Combine(dir, "OnTheBlock_crashtrail.log");
                }
                catch { return "OnTheBlock_crashtrail.log"; }
            }
        }

        private const int FLUSH_INTERVAL_MS = 3000;
        private const int HEARTBEAT_INTERVAL_MS = 5000;
        private static readonly object ringLock = new object();
        private static int lastFlushAtMs = 0;
        private static int lastHeartbeatAtMs = 0;
        private static int _lastDangerFlushAtMs = 0;
        /// <summary>Max rate at which a "danger" event can push a synchronous flush.
        /// Every DANGER Log is always appended to the ring buffer; this only throttles
        /// how often we force the file to disk, so bursts of dangers can't each pay a
        /// file-write cost while the GTA command queue is hot.</summary>
        private const int DANGER_FLUSH_THROTTLE_MS = 250;
        /// <summary>Floor on how soon two high-frequency dangers can flush
        /// (e.g. CopChase.orphan.drop fires every 1s while a copped vehicle despawns).
        /// Keeps the line in the ring but stops the file-write from running every tick.</summary>
        private const int HF_DANGER_INTERVAL_MS = 350;
        /// <summary>
        /// Stored but not read by the logic shown here.
        /// </summary>
        private static string lastHfTag = "";
        private static int lastHfFlushAtMs = 0;

        /// <summary>Append a single crash-trail line. Cheap — buffered in-memory, flushed
        /// every FLUSH_INTERVAL_MS by OnTick or by Danger-tagged lines that must reach
        /// disk immediately. Do NOT call in tight loops (every-frame tasks, per-ped sweeps).</summary>
        public static void Log(string tag, string detail = "")
        {
            if (!Enabled) return;
            try
            {
                // Wall-clock time is used for readability in the file; the throttles use TickCount
                // instead.
                var line = DateTime.Now.ToString("HH:mm:ss.fff") + " | " + tag + (string.IsNullOrEmpty(detail) ? "" : " | " + detail);
                lock (ringLock)
                {
                    ring.Enqueue(line);
                    while (ring.Count > MAX_ENTRIES) ring.Dequeue();
                }
            }
            catch { }
        }

        /// <summary>Tagged danger event — always appended to the ring buffer (so the
        /// log keeps full context), but the immediate flush is throttled to a few Hz.
        /// This avoids the main-thread stall we were getting when every danger landed
        /// in a synchronous file write; the throttle still flushes within
        /// DANGER_FLUSH_THROTTLE_MS so the next crash leaves a fresh trail.</summary>
        public static void Danger(string tag, string detail = "")
        {
            Log("DANGER: " + tag, detail);
            var now = Environment.TickCount;
            // The line is already in the ring, so a throttled call loses no data; it reaches disk
            // at the next flush.
            if (_lastDangerFlushAtMs != 0 && now - _lastDangerFlushAtMs < DANGER_FLUSH_THROTTLE_MS) return;
            _lastDangerFlushAtMs = now;
            FlushNow();
        }

        /// <summary>Like Danger but always flushes regardless of throttle. Reserve for
        /// truly rare events (script-finishStack, tick exception) — anything that could
        /// fire in a burst should use Danger instead.</summary>
        public static void DangerForce(string tag, string detail = "")
        {
            Log("DANGER: " + tag, detail);
            _lastDangerFlushAtMs = Environment.TickCount;
            FlushNow();
        }

        /// <summary>Rate-limited danger for high-frequency callers (per-tick cop chase
        /// watchdogs, dispatch defer, etc.). Each call still appends to the ring buffer,
        /// but the synchronous file flush only happens if the last flush was at least
        /// <see cref="HF_DANGER_INTERVAL_MS"/> ago. Don't use for rare one-off events —
        /// use Danger / DangerForce instead.</summary>
        public static void HighFreqDanger(string tag, string detail = "")
        {
            if (!Enabled) return;
            try
            {
                Log("DANGER: " + tag, detail);
                int now = Environment.TickCount;
                // This timer is separate from the Danger throttle, so HighFreqDanger and Danger
                // can each flush within the same interval.
                bool stale = lastHfFlushAtMs == 0 || now - lastHfFlushAtMs >= HF_DANGER_INTERVAL_MS;
                if (stale)
                {
                    lastHfTag = tag;
                    lastHfFlushAtMs = now;
                    FlushNow();
                }
            }
            catch { }
        }

        private static bool rotatedThisSession = false;

        /// <summary>Periodic flush — call once per game tick.
        /// Also writes a periodic 'heartbeat' entry every HEARTBEAT_INTERVAL_MS so that
        /// even on a totally silent script (no events) we can detect a hard game crash
        /// or full script-host wedge from the log: the last file mtime will lag GTA.Time.</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // The heartbeat is added before the flush check, so it is written out on the next
                // periodic flush.
                if (lastHeartbeatAtMs == 0 || now - lastHeartbeatAtMs >= HEARTBEAT_INTERVAL_MS)
                {
                    lastHeartbeatAtMs = now;
                    Log("heartbeat", "");
                }
                if (lastFlushAtMs != 0 && now - lastFlushAtMs < FLUSH_INTERVAL_MS) return;
                lastFlushAtMs = now;
                FlushNow();
            }
            catch { }
        }

        public static void FlushNow()
        {
            if (!Enabled) return;
            try
            {
                string[] snapshot;
                lock (ringLock)
                {
                    snapshot = ring.ToArray();
                }
                // An empty ring skips the write, so rotation waits until there is something to
                // write.
                if (snapshot.Length == 0) return;
                // Rotate previous session log (last-write-only).
                if (!rotatedThisSession)
                {
                    // Set before the file operations so a failed move is not retried on every
                    // flush.
                    rotatedThisSession = true;
                    try
                    {
                        string baseP = LogPath;
                        string rot = baseP + ".1";
                        if (File.Exists(baseP))
                        {
                            try { if (File.Exists(rot)) File.Delete(rot); } catch { }
                            // The .1 copy is deleted first because File.Move throws when the
                            // destination exists.
                            try { File.Move(baseP, rot); } catch { }
                        }
                    }
                    catch { }
                }
                var sb = new StringBuilder();
                sb.AppendLine("=== OnTheBlock crash trail @ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
                foreach (var l in snapshot) sb.AppendLine(l);
                sb.AppendLine();
                // The whole ring is rewritten each flush, so the file always holds the latest up
                // to 300 lines rather than growing.
                OtbLogWriter.WriteAll(LogPath, sb.ToString());
            }
            catch { }
        }
    }
}
