using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RaldaLia {
    /// <summary>
    /// Per-frame action queue. Game natives must not be called off the main thread:
    /// a worker thread that wants to do such work enqueues the action with
    /// <c>OtbMainThread.ScheduleOnMainThread(action)</c> or
    /// <c>OtbMainThread.ScheduleIn(delayMs, action)</c>, and the main thread
    /// runs queued actions on each <see cref="Drain"/> call.
    /// </summary>
    internal static class OtbMainThread {
        // Per-frame drain budget (ms). Bounds the cost of a single Drain call when
        // many actions are queued; whatever is left runs on a later frame.
        private const int DRAIN_BUDGET_MS = 30;
        private static readonly ConcurrentQueue<Action> _immediate = new ConcurrentQueue<Action>();

        // Delayed actions — fired by Drain once Environment.TickCount passes ``FireAtTickMs``.
        // List, not ConcurrentQueue, because we need to peek + remove non-FIFO.
        private static readonly object _delayedLock = new object();
        private static readonly List<Delayed> _delayed = new List<Delayed>();

        // Backpressure. A cheap counter tracks the immediate queue size. Both queues are
        // capped at 4096 items; further actions are dropped and counted in TotalDropped.
        private const int MAX_IMMEDIATE_ITEMS = 4096;
        private const int MAX_DELAYED_ITEMS = 4096;
        private static int _immediateCount = 0;

        public static void ScheduleOnMainThread(Action work) {
            if (work == null) return;
            try {
                // Increment first, then check, so racing producers can't all pass a stale count;
                // the one that overshoots undoes its own increment.
                if (System.Threading.Interlocked.Increment(ref _immediateCount) > MAX_IMMEDIATE_ITEMS) {
                    System.Threading.Interlocked.Decrement(ref _immediateCount);
                    System.Threading.Interlocked.Increment(ref TotalDropped);
                    return;
                }
                _immediate.Enqueue(work);
                System.Threading.Interlocked.Increment(ref TotalQueued);
            } catch {
                // The slot was reserved by the increment above; release it here so a failed
                // enqueue doesn't shrink capacity for good.
                System.Threading.Interlocked.Decrement(ref _immediateCount);
                System.Threading.Interlocked.Increment(ref TotalDropped);
            }
        }

        /// <summary>
        /// Schedule <paramref name="work"/> to run on the first <see cref="Drain"/> call
        /// whose ``Environment.TickCount`` is &gt;= ``Now + delayMs``. Delayed actions
        /// run before immediate actions within a Drain call.
        /// </summary>
        public static void ScheduleIn(int delayMs, Action work) {
            if (work == null) return;
            try {
                var d = new Delayed {
                    FireAtTickMs = Environment.TickCount + Math.Max(0, delayMs),
                    Work = work,
                };
                lock (_delayedLock) {
                    if (_delayed.Count >= MAX_DELAYED_ITEMS) {
                        System.Threading.Interlocked.Increment(ref TotalDropped);
                        return;
                    }
                    _delayed.Add(d);
                    System.Threading.Interlocked.Increment(ref TotalQueued);
                }
            } catch {
            }
        }

        /// <summary>
        /// Drain queued actions on the main thread, bounded by ``DRAIN_BUDGET_MS``.
        /// Order: delayed first (any that have reached their fire time), then immediate.
        /// </summary>
        public static void Drain() {
            // The delayed and immediate phases share this start time, so both together use one
            // budget.
            int started = Environment.TickCount;

            // ── Delayed actions first ────────────────────────────────────────────
            // Collect every delayed action that has reached its fire time, in list order.
            try {
                System.Collections.Generic.List<Delayed> ready = null;
                lock (_delayedLock) {
                    // One snapshot of the clock for the whole scan, so every item is judged
                    // against the same time.
                    int now = Environment.TickCount;
                    int i = 0;
                    while (i < _delayed.Count) {
                        var d = _delayed[i];
                        // A null entry is removed without counting as drained.
                        if (d == null) { _delayed.RemoveAt(i); continue; }
                        if (HasReached(now, d.FireAtTickMs)) {
                            if (ready == null) ready = new System.Collections.Generic.List<Delayed>();
                            ready.Add(d);
                            _delayed.RemoveAt(i);
                            // do not increment i — list shifted
                        } else i++;
                    }
                }
                if (ready != null) {
                    for (int i = 0; i < ready.Count; i++) {
                        // The budget is checked before each action, so one slow action can still
                        // run past it; the check only stops the actions after it.
                        if (ElapsedMs(started) > DRAIN_BUDGET_MS) {
                            // Put un-run items back; the rest fires next frame.
                            lock (_delayedLock) {
                                // Un-run items go back at the front, ahead of anything scheduled
                                // meanwhile, and fire first next frame because their fire time has
                                // already passed.
                                _delayed.InsertRange(0, ready.GetRange(i, ready.Count - i));
                            }
                            break;
                        }
                        // Each action gets its own try, so one throwing action is logged and the
                        // rest still run.
                        try { ready[i].Work?.Invoke(); System.Threading.Interlocked.Increment(ref TotalDrained); }
                        catch (Exception dx) { try { OtbCrashTrail.Log("MainThread.delayed.ex", dx.Message); } catch {} }
                    }
                }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("MainThread.delayedDrain.ex", ex.Message); } catch {}
            }

            // ── Immediate actions ────────────────────────────────────────────────
            try {
                while (_immediate.TryDequeue(out var a)) {
                    // The count drops on every dequeue, including one that is re-enqueued below,
                    // so the increment after the re-enqueue keeps it matched.
                    System.Threading.Interlocked.Decrement(ref _immediateCount);
                    // The budget is checked only after dequeuing, so the action in hand goes back
                    // at the tail, behind anything enqueued since.
                    if (ElapsedMs(started) > DRAIN_BUDGET_MS) {
                        // Defer remainder to the next frame.
                        _immediate.Enqueue(a);
                        System.Threading.Interlocked.Increment(ref _immediateCount);
                        break;
                    }
                    try { a(); System.Threading.Interlocked.Increment(ref TotalDrained); }
                    catch (Exception ix) { try { OtbCrashTrail.Log("MainThread.immediate.ex", ix.Message); } catch {} }
                }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("MainThread.immediateDrain.ex", ex.Message); } catch {}
            }
        }

        /// <summary>Wipe any queued actions.</summary>
        public static void Wipe() {
            try {
                while (_immediate.TryDequeue(out _)) { }
                // Reset to zero rather than subtract: a producer racing with Wipe may leave the
                // count briefly off from the real queue size.
                System.Threading.Interlocked.Exchange(ref _immediateCount, 0);
                // Wipe does not touch TotalQueued, TotalDrained or TotalDropped.
                lock (_delayedLock) { _delayed.Clear(); }
            } catch { }
        }

        // ── helpers ──────────────────────────────────────────────────────────────
        private static bool HasReached(int now, int target) {
            // Subtracting in unchecked int arithmetic keeps the comparison right across TickCount
            // wraparound: with now = int.MinValue + 5 and target = int.MaxValue - 4, diff is 10,
            // so the action is due.
            int diff = unchecked(now - target);
            return diff >= 0;
        }
        private static int ElapsedMs(int started) {
            return unchecked(Environment.TickCount - started);
        }

        // ── observability ─────────────────────────────────────────────────────────
        public static int TotalQueued = 0;
        public static int TotalDrained = 0;
        public static int TotalDropped = 0;

        private sealed class Delayed {
            public int FireAtTickMs;
            public Action Work;
        }
    }
}
