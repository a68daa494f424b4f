namespace RaldaLia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using NAudio.CoreAudioApi;
    using NAudio.Wave;

    /// <summary>
    /// Single, persistent NAudio output device used for ALL OTB clip playback
    /// (sweeteners, B-roll, free-talk, combined-prompt ambient).
    ///
    /// Why: spawning and disposing a fresh WasapiOut per clip races the
    /// previous clip's disposal when clips are chained within a few hundred
    /// ms, hitting WASAPI shared mode's "only one managed session per
    /// device" rule ("Stream is not available").
    ///
    /// Pattern: ONE pooled WasapiOut, created on first PlayMp3(), never
    /// disposed until game unload. Caller's MemoryStream is wrapped in a
    /// fresh Mp3FileReader per play (NAudio requires a readable stream
    /// positioned at 0); the previous reader is disposed just before the
    /// new one is created.
    /// </summary>
    internal static class OtbAudioPool
    {
        public static bool Enabled = true;
        private static readonly object _lock = new object();

        // Persistent output, lazy-init.
        private static IWavePlayer _output;
        private static Mp3FileReader _currentReader;
        private static MemoryStream _currentStream;
        /// <summary>
        /// Set per clip and cleared by the stop handler, so each clip's callback fires at most
        /// once.
        /// </summary>
        private static Action _currentOnPlaybackStopped;
        /// <summary>
        /// Callbacks of preempted clips, in stop order; each pending stop event takes the
        /// oldest one instead of the current clip's callback.
        /// </summary>
        private static readonly Queue<Action> _preemptedOnPlaybackStopped = new Queue<Action>();

        // Telemetry — surfaces in /diag and the audio test pages.
        public static int  TotalClipsPlayed        = 0;
        public static int  TotalPoolRecreations    = 0;
        public static int  TotalErrors             = 0;

        /// <summary>
        /// Play an MP3 stream through the pooled WasapiOut.
        ///
        /// Sequence:
        ///   1. Ensure the pooled output exists (create once).
        ///   2. If currently playing, STOP it gracefully (does NOT dispose) and
        ///      wait for PlaybackStopped before swapping readers.
        ///   3. Dispose the PREVIOUS reader+stream, then bind the new reader
        ///      to _output.
        ///   4. Wire the per-clip onPlaybackStopped callback (a preempted
        ///      clip's callback is queued for its own pending stop event).
        ///   5. Init + Play.
        ///
        /// Returns true if Play() was issued. The callback fires from the
        /// audio thread on PlaybackStopped; caller's job to dispatch to
        /// game thread via OtbScheduler if needed.
        /// </summary>
        public static bool PlayMp3(MemoryStream mp3Stream, Action onPlaybackStopped)
        {
            if (!Enabled) return false;
            if (mp3Stream == null) return false;
            lock (_lock)
            {
                try
                {
                    EnsureOutput();

                    // Graceful preempt of any clip currently in-flight. We do
                    // NOT call Dispose() here — that was the source of the
                    // "Stream is not available" race when chained clips
                    // (sweetener -> Free_Talk -> combined Play_MP3) ran within
                    // a few hundred ms of each other.
                    if (_output.PlaybackState == PlaybackState.Playing)
                    {
                        // Stop only, with no Dispose, so the pooled device stays alive for the
                        // next clip.
                        try { _output.Stop(); } catch { }
                        // Its stop event cannot run until _lock is released, so it is
                        // handed the old callback through the queue.
                        _preemptedOnPlaybackStopped.Enqueue(_currentOnPlaybackStopped);
                        _currentOnPlaybackStopped = null;
                        // Spin up to 200 ms for PlaybackStopped to fire so the
                        // upstream Free_Talk loop / END-frame watchdog / hold
                        // timer see the boundary cleanly.
                        int waited = 0;
                        // Polls every 20 ms, up to 200 ms in total, while holding _lock. If the
                        // state is still Playing after that, the code carries on and replaces the
                        // reader anyway.
                        while (_output.PlaybackState == PlaybackState.Playing && waited < 200)
                        {
                            try { System.Threading.Thread.Sleep(20); } catch { }
                            waited += 20;
                        }
                        try { OtbConvoLog.Log("AudioPool.preempt", "stopped previous clip waited=" + waited + "ms"); }
                        catch { }
                    }

                    // Now safe to release the previous reader (if any).
                    DisposeCurrentReaderAndStream();

                    // The caller's stream is reset to the start, because a stream left at its end
                    // would give the reader no frames.
                    mp3Stream.Position = 0;
                    var reader = new Mp3FileReader(mp3Stream);
                    // The pool takes ownership of mp3Stream here. It is disposed when the next
                    // clip starts, on StopCurrent, or on teardown.
                    _output.Init(reader);
                    _currentReader = reader;
                    _currentStream = mp3Stream;
                    // The old clip's late PlaybackStopped takes its queued callback, not this
                    // one.
                    _currentOnPlaybackStopped = onPlaybackStopped;
                    _output.Play();
                    TotalClipsPlayed++;

                    try { OtbConvoLog.Log("AudioPool.play",
                        "clip#" + TotalClipsPlayed + " mp3=" + mp3Stream.Length + "B"); }
                    catch { }
                    return true;
                }
                catch (Exception ex)
                {
                    TotalErrors++;
                    try { OtbConvoLog.Log("AudioPool.play.fail", ex.GetType().Name + ": " + ex.Message); } catch { }
                    // Tear down so the next attempt starts fresh — leaving a
                    // partially-broken _output reference would turn this into a
                    // permanent silence event for the rest of the game session.
                    DisposeOutputLocked();
                    return false;
                }
            }
        }

        /// <summary>
        /// Stop the currently-playing clip immediately (used by e.g. an EXIT
        /// prefab cutting a sweetener clip mid-flight). Does NOT dispose the
        /// pooled output — the next PlayMp3 reuses the device.
        /// </summary>
        public static void StopCurrent()
        {
            if (!Enabled) return;
            lock (_lock)
            {
                try
                {
                    if (_output == null) return;
                    if (_output.PlaybackState == PlaybackState.Playing)
                    {
                        try { _output.Stop(); } catch { }
                        int waited = 0;
                        while (_output.PlaybackState == PlaybackState.Playing && waited < 200)
                        {
                            try { System.Threading.Thread.Sleep(20); } catch { }
                            waited += 20;
                        }
                        try { OtbConvoLog.Log("AudioPool.stopCurrent", "cut clip waited=" + waited + "ms"); }
                        catch { }
                    }
                    // Runs even when nothing was playing, so a clip that finished on its own still
                    // releases its reader and stream here.
                    DisposeCurrentReaderAndStream();
                }
                catch (Exception ex)
                {
                    TotalErrors++;
                    try { OtbConvoLog.Log("AudioPool.stopCurrent.fail", ex.GetType().Name + ": " + ex.Message); }
                    catch { }
                    DisposeOutputLocked();
                }
            }
        }

        /// <summary>
        /// Tear down the pooled output at game shutdown. Call once on
        /// OnShutdown / before forcing a fresh recreate.
        /// </summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                DisposeOutputLocked();
            }
            try { OtbConvoLog.Log("AudioPool.shutdown",
                "torn down (totalClips=" + TotalClipsPlayed + " recreations=" + TotalPoolRecreations + " errors=" + TotalErrors + ")"); }
            catch { }
        }

        // ---------------------------
        // internals — call only under _lock
        // ---------------------------

        private static void EnsureOutput()
        {
            if (_output != null) return;
            try
            {
                // Shared mode + 200 ms latency. Shared mode because we don't
                // need exclusive device access (no DAW, no live capture) and
                // shared avoids the "another program is using the audio device"
                // failure mode that exclusive Wasapi mode hits when other games
                // or apps hold the session. 200 ms latency is sub-perceptible
                // for the sweetener pop-in path; lower would buffer-underrun on
                // modest CPU spikes.
                _output = new WasapiOut(AudioClientShareMode.Shared, 200);
                // Attached once per created device. A disposed device takes its subscription with
                // it, so handlers never stack.
                _output.PlaybackStopped += OnPooledPlaybackStopped;
                TotalPoolRecreations++;
                try { OtbConvoLog.Log("AudioPool.ensure", "created pooled WasapiOut (recreation#" + TotalPoolRecreations + ")"); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbConvoLog.Log("AudioPool.ensure.fail", ex.Message); } catch { }
                _output = null;
                // Rethrown so PlayMp3's catch counts the error and returns false.
                throw;
            }
        }

        // PlaybackStopped handler — fires from the audio thread. Captures the
        // caller's callback and invokes it. Does NOT touch _output —
        // the device stays warm for the next Play_MP3.
        private static void OnPooledPlaybackStopped(object sender,
            NAudio.Wave.StoppedEventArgs e)
        {
            Action cb;
            // The callback is read and cleared under _lock but invoked outside it, so a callback
            // that calls back into the pool cannot deadlock. The catch also keeps callback
            // exceptions off the audio thread.
            lock (_lock)
            {
                if (_preemptedOnPlaybackStopped.Count > 0)
                {
                    cb = _preemptedOnPlaybackStopped.Dequeue();
                }
                else
                {
                    cb = _currentOnPlaybackStopped;
                    // Clear callback so a duplicate stop event (rare but seen
                    // under WasapiOut when Stop() is called) doesn't fire the
                    // listener twice.
                    _currentOnPlaybackStopped = null;
                }
            }

            try { OtbConvoLog.Log("AudioPool.playbackStopped",
                "ex=" + (e != null && e.Exception != null
                    ? e.Exception.Message : "null")); }
            catch { }

            try { if (cb != null) cb(); } catch { }
        }

        private static void DisposeCurrentReaderAndStream()
        {
            try { _currentReader?.Dispose(); } catch { }
            try { _currentStream?.Dispose(); } catch { }
            _currentReader = null;
            _currentStream = null;
        }

        private static void DisposeOutputLocked()
        {
            // Stop is called before Dispose. The stop handler is still attached, so a pending
            // callback may fire, but the callback is cleared below.
            try { _output?.Stop(); } catch { }
            try { ((IDisposable)_output)?.Dispose(); } catch { }
            _output = null;
            DisposeCurrentReaderAndStream();
            _currentOnPlaybackStopped = null;
        }

        public static string DiagSummary()
        {
            try
            {
                lock (_lock)
                {
                    string state = "?";
                    try { state = _output?.PlaybackState.ToString() ?? "null"; } catch { }
                    return "clips=" + TotalClipsPlayed + " recreations=" + TotalPoolRecreations
                         + " errors=" + TotalErrors + " state=" + state;
                }
            }
            catch { return "?"; }
        }
    }
}
