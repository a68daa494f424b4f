/*
 * Appends timestamped lines to a conversation log beside the ini file, and moves the previous log
 * aside on the first write of each run. A lock serializes writes, and every failure is swallowed,
 * so logging never throws to the caller.
 */
using System;
using System.IO;

namespace RaldaLia
{
    internal static class OtbConvoLog
    {
        /// <summary>
        /// Falls back to a scripts folder when the ini path can't be resolved, and to a bare file
        /// name if building the path fails.
        /// </summary>
        private static string LogPath
        {
            get
            {
                try
                {
                    string dir = "scripts";
                    try { dir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? dir; } catch { }
                    return Path.Combine(dir, "OnTheBlock_convo.log");
                }
                catch { return "OnTheBlock_convo.log"; }
            }
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Set before rotation is attempted, so rotation runs at most once per process, even if it
        /// fails.
        /// </summary>
        private static bool _rotated = false;

        public static void Log(string tag, string detail = "")
        {
            try
            {
                string stamp = DateTime.Now.ToString("HH:mm:ss.fff");
                // Each line holds the time with milliseconds, then the tag, then the detail only
                // when it is non-empty, joined by " | ".
                string line = stamp + " | " + tag + (string.IsNullOrEmpty(detail) ? "" : " | " + detail) + Environment.NewLine;

                lock (_lock)
                {
                    if (!_rotated)
                    {
                        _rotated = true;
                        try
                        {
                            string p = LogPath;
                            string bak = p + ".1";
                            // Keeps one older log as .1, deleting any previous .1 first; the fresh
                            // file starts with a header line.
                            if (File.Exists(p))
                            {
                                try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                                try { File.Move(p, bak); } catch { }
                            }
                            File.WriteAllText(p,
                                "=== OnTheBlock CONVO log @ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===" + Environment.NewLine);
                        }
                        catch { }
                    }
                    File.AppendAllText(LogPath, line);
                }
            }
            catch { }
        }
    }
}
