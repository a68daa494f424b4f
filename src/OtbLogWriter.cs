using System.Collections.Concurrent;
using System.IO;
using System.Threading;

// OtbLogWriter — single-threaded async flush queue for OTB's disk log writes.
//
// Synchronous file writes on the game's main thread can stall a frame. This
// class gives OTB a write-back cache: the caller hands us a path + message
// body, we drop it on an in-memory queue, and a single background thread
// drains the queue. The caller returns immediately.
//
// Ordering and durability:
//   - Writes are applied in caller order, so event sequences stay
//     debuggable from the log file alone.
//   - If the process crashes before the queue drains, the queued lines are
//     lost.
//
// Thread safety: Enqueue is safe from any thread. The drain loop owns the
// disk. No locking on the hot path beyond ConcurrentQueue's internal
// atomics. Background thread is IsBackground = true so it does not block
// process exit.
namespace RaldaLia
{
    /// <summary>
    /// Every write goes through one background thread, so file operations run in enqueue order.
    /// </summary>
    internal static class OtbLogWriter
    {
        private sealed class Op
        {
            public string Path;
            public string Text;
            public bool   Append;
        }

        private static readonly ConcurrentQueue<Op> _queue = new ConcurrentQueue<Op>();
        private static readonly object              _startLock = new object();
        private static Thread                       _thread;
        private static readonly AutoResetEvent      _wake = new AutoResetEvent(false);

        // Queue depth cap. If a caller enqueues faster than we can drain,
        // older entries drop rather than growing unbounded. Logging is
        // strictly a diagnostic path.
        private const int MAX_QUEUE = 256;

        // Enqueue a full-file replace. If file exists, will overwrite.
        public static void WriteAll(string path, string text)
        {
            // A null text becomes an empty file rather than being skipped.
            Enqueue(new Op { Path = path, Text = text ?? "", Append = false });
        }

        // Enqueue a line/chunk append.
        public static void Append(string path, string text)
        {
            // Empty appends are dropped. This does not matter because they would write nothing.
            if (string.IsNullOrEmpty(text)) return;
            Enqueue(new Op { Path = path, Text = text, Append = true });
        }

        private static void Enqueue(Op op)
        {
            try
            {
                // Ops without a path are dropped here, so Loop never gets a null path.
                if (op == null || string.IsNullOrEmpty(op.Path)) return;
                _queue.Enqueue(op);
                // Trim the queue if we're over capacity. Dropping oldest is
                // correct because newest logs are most useful at crash time.
                Op drop;
                // The Count check and the TryDequeue are not atomic. Under concurrent enqueues the
                // queue can briefly go past 256 or drop a few extra entries.
                while (_queue.Count > MAX_QUEUE && _queue.TryDequeue(out drop)) { }
                // The thread starts lazily on the first write.
                EnsureThread();
                try { _wake.Set(); } catch { }
            }
            catch { }
        }

        private static void EnsureThread()
        {
            // Lock-free fast path. The second check inside the lock stops two threads from
            // starting two writers.
            if (_thread != null) return;
            lock (_startLock)
            {
                if (_thread != null) return;
                var t = new Thread(Loop);
                t.IsBackground = true;
                t.Name = "OtbLogWriter";
                // BelowNormal so a log flush never competes with the game
                // threads. If the disk is slow, OUR thread waits.
                t.Priority = ThreadPriority.BelowNormal;
                // _thread is set before Start, so later callers see it at once.
                _thread = t;
                t.Start();
            }
        }

        private static void Loop()
        {
            while (true)
            {
                try
                {
                    // Drain whatever's available, then pause. Batching is
                    // natural: one Set() from the enqueue side wakes us which
                    // picks up everything in the queue before next wait.
                    while (_queue.TryDequeue(out Op op))
                    {
                        try
                        {
                            if (op.Append) File.AppendAllText(op.Path, op.Text);
                            else           File.WriteAllText(op.Path, op.Text);
                        }
                        catch { /* disk-full / locked file shouldn't crash game */ }
                    }
                }
                catch { }
                // The 100ms timeout bounds how late a write can be if a Set arrives between
                // draining and waiting.
                try { _wake.WaitOne(100); }
                catch { try { Thread.Sleep(100); } catch { } }
            }
        }
    }
}
