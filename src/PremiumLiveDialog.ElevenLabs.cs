/*
 * Speaks NPC dialog lines through the ElevenLabs streaming text-to-speech endpoint and plays the
 * returned MP3 through NAudio WASAPI output. It falls back to StreamElements when the request
 * fails, the reply is too short to be audio, or the audio cannot be decoded. SpeakViaElevenLabs
 * holds a shared TTS lock for the whole request and stops the clip in the static currentTts fields
 * before starting a new one. It passes disposal of finished clips to a delayed background task
 * counted by pendingWasapiDisposes, which the next call waits on briefly. Smaller helpers turn
 * direction words into flat vectors, label a few control codes, spot gang-denial phrases and pick
 * a scripted gang retort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Speech.Recognition;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// Live voice conversation with NPCs.
    /// </summary>
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Runs synchronously, so the calling thread is blocked through the network round trip, the
        /// 220 ms pause and any drain wait. The raw text drives lip timing, the subtitle estimate
        /// and any StreamElements fallback. A non-empty formattedTextSnapshot replaces it only in
        /// the request body.
        /// </summary>
        static void SpeakViaElevenLabs(
            string text,
            string voiceId,
            Dictionary<string, object> voiceSettings,
            Ped speakingPed,
            int speakingPedHandleSnapshot = 0,
            string formattedTextSnapshot = null)
        {
            try
            {
                if (speakingPedHandleSnapshot != 0 && !string.IsNullOrEmpty(text))
                {
                    // Lip movement gets a length guess of 60 ms per character with an 800 ms
                    // floor. For example, 10 characters give 600, raised to 800, and 50 characters
                    // give 3000. It runs before the lock check, so lips move even when the line is
                    // later dropped.
                    int syntheticMs = Math.Max(800, text.Length * 60);
                    OtbLipMovement.NotifyNpcSpeaking(speakingPedHandleSnapshot, syntheticMs);
                }
            }
            catch { }

            // When another clip holds the lock, this line is dropped rather than queued, and no
            // fallback voice is used.
            if (!TryAcquireTtsLock())
            {
                try { OtbCrashTrail.Log("ElevenLabs.lock_busy", text != null && text.Length > 40 ? text.Substring(0, 40) : (text ?? "")); } catch { }
                return;
            }

            string model = ElevenLabsModel ?? "eleven_turbo_v2_5";
            // The loop body runs at most twice. Only a refused v3 model sets retryNow and
            // continues, and only once, because modelRetried blocks a second retry. Every other
            // path ends in break or return.
            bool modelRetried = false;
            bool retryNow = false;
            while (true)
            {
                try
                {
                    // Adds TLS 1.2 to the allowed protocols for the HTTPS call. It also turns off
                    // the Expect: 100-Continue handshake and Nagle batching, so the small POST is
                    // sent without an extra round trip or delay.
                    try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                    try { System.Net.ServicePointManager.Expect100Continue = false; } catch { }
                    try { System.Net.ServicePointManager.UseNagleAlgorithm = false; } catch { }

                    // voiceId is appended to the path as given, without escaping. The query asks
                    // for the highest latency optimization and a 22.05 kHz, 32 kbps MP3 stream.
                    string url = "https://api.elevenlabs.io/v1/text-to-speech/" + voiceId +
                                 "/stream?optimize_streaming_latency=4&output_format=mp3_22050_32";

                    // The defaults apply only when voiceSettings is null. An empty dictionary is
                    // sent as it is.
                    var safeVoiceSettings = voiceSettings ?? new Dictionary<string, object>
                    {
                        { "stability", 0.40 },
                        { "similarity_boost", 0.70 },
                        { "style", 0.15 },
                        { "speed", 1.05 }
                    };

                    string ttsText = string.IsNullOrEmpty(formattedTextSnapshot) ? text : formattedTextSnapshot;
                    var body = new Dictionary<string, object>
                    {
                        { "text",    ttsText },
                        { "model_id",    model },
                        { "voice_settings",  safeVoiceSettings }
                    };
                    string json = MinimalJson.Serialize(body);

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Headers.Add("xi-api-key", ElevenLabsApiKey);
                    // The 20 s timeout covers opening the request stream and getting the response.
                    // Redirects are not followed.
                    req.Timeout = 20000;
                    req.KeepAlive = true;
                    req.AllowAutoRedirect = false;
                    try { req.ServicePoint.Expect100Continue = false; } catch { }
                    try { req.ServicePoint.UseNagleAlgorithm = false; } catch { }
                    byte[] bodyBytes = Encoding.UTF8.GetBytes(json);
                    // ContentLength must be set before GetRequestStream so the body can be written
                    // in one piece.
                    req.ContentLength = bodyBytes.Length;

                    try { OtbCrashTrail.Danger("ElevenLabs.send", "bytes=" + bodyBytes.Length); } catch { }
                    using (Stream reqS = req.GetRequestStream()) { reqS.Write(bodyBytes, 0, bodyBytes.Length); }
                    try { OtbCrashTrail.Danger("ElevenLabs.recv", ""); } catch { }

                    // The whole streamed response is buffered in memory before any playback
                    // starts. CopyTo leaves Position at the end, which is why the stream is
                    // rewound to 0 afterward.
                    var mp3Buf = new System.IO.MemoryStream();
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream respStream = resp.GetResponseStream())
                        respStream.CopyTo(mp3Buf);

                    try { OtbCrashTrail.Log("ElevenLabs.recv_done", "audio_bytes=" + mp3Buf.Length); } catch { }
                    mp3Buf.Position = 0;

                    // Anything under 2000 bytes is treated as a text reply rather than audio, for
                    // example a 300-byte JSON error. Up to 200 characters of it are logged, and
                    // then the StreamElements fallback speaks the line. The reader uses leaveOpen
                    // so the buffer is disposed explicitly. The return still passes through the
                    // finally block, which releases the lock.
                    if (mp3Buf.Length < 2000)
                    {
                        string body2 = "";
                        try
                        {
                            mp3Buf.Position = 0;
                            using (var sr = new System.IO.StreamReader(mp3Buf, Encoding.UTF8, false, 1024, leaveOpen: true))
                                body2 = sr.ReadToEnd() ?? "";
                            if (body2.Length > 200) body2 = body2.Substring(0, 200);
                        }
                        catch { }
                        try { OtbCrashTrail.Log("ElevenLabs.shortBuf", "len=" + mp3Buf.Length + " body=" + body2); } catch { }
                        NotifyOnMainThread("~o~ElevenLabs returned " + mp3Buf.Length + "B (likely quota) — switching to StreamElements");
                        try { mp3Buf.Dispose(); } catch { }
                        FallbackToStreamElements(text, speakingPed);
                        return;
                    }

                    // The previous clip is stopped before this one starts. The short sleep, the
                    // gen-0 collection and the finalizer wait give the stopped output time to wind
                    // down before a new WASAPI device is opened.
                    StopCurrentTts();
                    try { System.Threading.Thread.Sleep(220); } catch { }
                    try { System.GC.Collect(0, System.GCCollectionMode.Forced, blocking: false, compacting: false); } catch { }
                    try { System.GC.WaitForPendingFinalizers(); } catch { }
                    try { System.Threading.Thread.Yield(); } catch { }

                    SilenceAmbientSpeechOnMainThread(speakingPed);

                    try
                    {
                        try { OtbCrashTrail.Danger("Audio.NewReader", ""); } catch { }
                        NAudio.Wave.Mp3FileReader mp3Reader = null;
                        try
                        {
                            mp3Reader = new NAudio.Wave.Mp3FileReader(mp3Buf);
                        }
                        catch (Exception mp3Ex)
                        {
                            try { OtbCrashTrail.Log("Audio.NewReader.fail", mp3Ex.Message); } catch { }
                            NotifyOnMainThread("~o~ElevenLabs returned bad audio — switching to StreamElements");
                            try { mp3Buf.Dispose(); } catch { }
                            FallbackToStreamElements(text, speakingPed);
                            return;
                        }
                        // Each failure from here to Play releases whatever this call created so
                        // far: buffer, reader and output.
                        if (mp3Reader == null) { try { mp3Buf.Dispose(); } catch { } return; }

                        try { MaybePurgeAudioHandles(); } catch { }

                        int drainWaitMs = 0;
                        // This waits for deferred disposes queued by earlier PlaybackStopped
                        // handlers. CompareExchange with 0,0 is an atomic read. Polling every 50
                        // ms gives up after 800 ms, which is 16 polls, and playback then goes
                        // ahead anyway.
                        while (System.Threading.Interlocked.CompareExchange(ref pendingWasapiDisposes, 0, 0) > 0 && drainWaitMs < 800)
                        {
                            try { System.Threading.Thread.Sleep(50); } catch { }
                            drainWaitMs += 50;
                        }

                        try { OtbCrashTrail.Danger("Audio.NewOutput", ""); } catch { }
                        NAudio.Wave.IWavePlayer output = null;
                        try
                        {
                            // Opens a shared-mode WASAPI output with 200 ms latency. If the device
                            // cannot be opened, the line stays silent, with no StreamElements
                            // fallback.
                            output = new NAudio.Wave.WasapiOut(
                                NAudio.CoreAudioApi.AudioClientShareMode.Shared, 200);
                        }
                        catch (Exception woEx)
                        {
                            try { OtbCrashTrail.Log("Audio.NewOutput.fail", woEx.Message); } catch { }
                            try { ((System.IO.Stream)mp3Reader).Dispose(); } catch { }
                            try { mp3Buf.Dispose(); } catch { }
                            return;
                        }
                        if (output == null) { try { ((System.IO.Stream)mp3Reader).Dispose(); } catch { } try { mp3Buf.Dispose(); } catch { } return; }

                        try { OtbCrashTrail.Danger("Audio.Init", ""); } catch { }
                        try { output.Init(mp3Reader); }
                        catch (Exception initEx)
                        {
                            try { OtbCrashTrail.Log("Audio.Init.fail", initEx.Message); } catch { }
                            try { ((IDisposable)output).Dispose(); } catch { }
                            try { ((System.IO.Stream)mp3Reader).Dispose(); } catch { }
                            try { mp3Buf.Dispose(); } catch { }
                            return;
                        }

                        pedSpeaking = true;
                        // Records when the speaking flag was raised, in Environment.TickCount
                        // milliseconds.
                        pedSpeakingSetAtMs = Environment.TickCount;
                        // Safety timers in case PlaybackStopped never fires. The speaking flag
                        // clears after 7 s once this clip, still current, is no longer playing,
                        // and lip sync stops after 13 s, whatever the clip length.
                        ScheduleIn(7000, () => { try { if (currentTtsOutput == output && output.PlaybackState != NAudio.Wave.PlaybackState.Playing) pedSpeaking = false; } catch { } });
                        // The ped is copied into a local so that both the timer and the stop
                        // handler capture this call's ped.
                        Ped lipSyncPed = speakingPed;
                        if (lipSyncPed != null) ScheduleIn(13000, () => { try { StopLipSync(lipSyncPed); } catch { } });
                        // isCurrent tells apart a clip that is still current from one that
                        // StopCurrentTts already replaced. The speaking flag and lip sync are
                        // cleared either way. Only a current clip sets the voice-activity grace
                        // deadline and schedules its own disposal.
                        output.PlaybackStopped += delegate (object s, NAudio.Wave.StoppedEventArgs e)
                        {
                            try { OtbCrashTrail.Log("Audio.PlaybackStopped", ""); } catch { }
                            try { System.Threading.Interlocked.Increment(ref ttsClipsPlayed); } catch { }
                            bool isCurrent = (currentTtsOutput == output);
                            pedSpeaking = false;
                            // Voice detection is held off until VadPostTtsGraceMs after the clip
                            // ends.
                            if (isCurrent) vadPostTtsGraceUntil = Environment.TickCount + VadPostTtsGraceMs;
                            if (lipSyncPed != null)
                            {
                                try { OnMainThread(() => { try { StopLipSync(lipSyncPed); } catch { } }); } catch { }
                            }
                            if (isCurrent)
                            {
                                try { OtbCrashTrail.Log("Audio.PlaybackStopped.orphan", ""); } catch { }
                                try { OtbConvoLog.Log("ElevenLabs.PlaybackStopped", "queued deferred dispose"); } catch { }
                                try
                                {
                                    // Each field is cleared only if it still points at this clip's
                                    // object, so references to a newer clip are never wiped.
                                    if (currentTtsOutput == output) currentTtsOutput = null;
                                    if (currentTtsReader == mp3Reader) currentTtsReader = null;
                                    if (currentTtsStream == mp3Buf) currentTtsStream = null;
                                }
                                catch { }
                                // The counter rises before the task is queued and falls only after
                                // all three objects are disposed. That is how the drain loop in
                                // the next call knows disposal is still pending. Disposal waits 5
                                // s after the stop.
                                System.Threading.Interlocked.Increment(ref pendingWasapiDisposes);
                                var disposeOutput = output;
                                var disposeReader = mp3Reader;
                                var disposeStream = mp3Buf;
                                System.Threading.Tasks.Task.Run(async () =>
                                {
                                    try { await System.Threading.Tasks.Task.Delay(5000); } catch { }
                                    try { ((IDisposable)disposeOutput)?.Dispose(); } catch { }
                                    try { ((System.IO.Stream)disposeReader)?.Dispose(); } catch { }
                                    try { disposeStream?.Dispose(); } catch { }
                                    try { System.Threading.Interlocked.Decrement(ref pendingWasapiDisposes); } catch { }
                                });
                            }
                            else
                            {
                                try { OtbCrashTrail.Log("Audio.PlaybackStopped.skip_dispose_stale", ""); } catch { }
                            }
                        };
                        // The current references are set after the handler is attached and before
                        // Play. As a result, the handler sees this clip as current unless another
                        // call has replaced it in the meantime.
                        currentTtsOutput = output;
                        currentTtsReader = mp3Reader;
                        currentTtsStream = mp3Buf;

                        try { OtbCrashTrail.Danger("Audio.Play", ""); } catch { }
                        // The pending subtitle is shown just before audio starts, timed by the
                        // duration estimated from the raw text.
                        try { RevealPendingPedSubtitle(EstimateSpeechDurationMs(text)); } catch { }
                        try { output.Play(); }
                        catch (Exception playEx)
                        {
                            try { OtbCrashTrail.Log("Audio.Play.fail", playEx.Message); } catch { }
                            try { ((IDisposable)output).Dispose(); } catch { }
                            try { ((System.IO.Stream)mp3Reader).Dispose(); } catch { }
                            try { mp3Buf.Dispose(); } catch { }
                            // After a Play failure, the current references and the speaking flag
                            // are cleared. The stop handler will not tidy them, because playback
                            // never started.
                            try { currentTtsOutput = null; currentTtsReader = null; currentTtsStream = null; } catch { }
                            try { pedSpeaking = false; } catch { }
                            return;
                        }
                        try { OtbCrashTrail.Log("Audio.Play_done", ""); } catch { }
                    }
                    catch (Exception ex)
                    {
                        // An unexpected error during audio setup disposes only the buffer. No
                        // fallback voice is tried.
                        NotifyOnMainThread("~o~Live Dialog audio playback failed:~s~ " + ex.Message);
                        mp3Buf.Dispose();
                    }
                }
                catch (WebException wex)
                {
                    string body = "";
                    // Reads the HTTP error body so that its wording can be matched below. A
                    // missing response leaves the body empty.
                    try { if (wex.Response != null) using (Stream s = wex.Response.GetResponseStream()) using (StreamReader sr = new StreamReader(s)) body = sr.ReadToEnd() ?? ""; } catch { }

                    // Needs the word "model" plus one of the refusal keywords. For example, "model
                    // not available" with a model of "eleven_v3" retries once on
                    // eleven_turbo_v2_5.
                    bool modelUnavailable = !string.IsNullOrEmpty(body)
                        && (body.IndexOf("model", StringComparison.OrdinalIgnoreCase) >= 0)
                        && (body.IndexOf("not available", StringComparison.OrdinalIgnoreCase) >= 0
                            || body.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) >= 0
                            || body.IndexOf("forbidden", StringComparison.OrdinalIgnoreCase) >= 0
                            || body.IndexOf("access_denied", StringComparison.OrdinalIgnoreCase) >= 0
                            || body.IndexOf("alpha", StringComparison.OrdinalIgnoreCase) >= 0);
                    // Any model id containing "v3", in any case, counts as the model family that
                    // may be refused.
                    bool isV3Alpha = !string.IsNullOrEmpty(model) && model.IndexOf("v3", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (modelUnavailable && isV3Alpha && !modelRetried)
                    {
                        modelRetried = true;
                        retryNow = true;
                        model = "eleven_turbo_v2_5";
                        NotifyOnMainThread("~o~ElevenLabs v3 not available on this plan — auto-falling back to turbo_v2_5. Set ELEVENLABS_MODEL=eleven_turbo_v2_5 in INI to silence this warning.");
                        continue;
                    }
                    string rawErr = string.IsNullOrEmpty(body) ? (wex.Message ?? "unknown") : body;
                    string err = rawErr;
                    // The error is capped at 220 characters for the log and at 60 for the
                    // on-screen notice.
                    if (err.Length > 220) err = err.Substring(0, 220) + "...";
                    try { OtbCrashTrail.Log("ElevenLabs.error", err); } catch { }
                    // A match on quota, credit or limit changes only the notice shown. Both
                    // branches fall back to StreamElements.
                    bool creditsLow = !string.IsNullOrEmpty(body) &&
                        (body.IndexOf("quota", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         body.IndexOf("credit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         body.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (creditsLow)
                    {
                        NotifyOnMainThread("~o~ElevenLabs out of credits~s~ — using free StreamElements TTS until you top up.");
                    }
                    else
                    {
                        NotifyOnMainThread("~r~ElevenLabs error~s~ — switching to StreamElements: " + (err.Length > 60 ? err.Substring(0, 60) + "..." : err));
                    }
                    FallbackToStreamElements(text, speakingPed);
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("ElevenLabs.exception", ex.Message); } catch { }
                    NotifyOnMainThread("~o~ElevenLabs: " + ex.Message + " — using StreamElements.");
                    FallbackToStreamElements(text, speakingPed);
                }
                finally
                {
                    // The continue above still runs this finally block. Skipping the release there
                    // keeps the lock held for the retry pass, and retryNow is then reset so that
                    // pass releases it normally.
                    if (!retryNow)
                    {
                        try { ReleaseTtsLock(); } catch { }
                        try { OtbCrashTrail.Log("ElevenLabs.lock_release", ""); } catch { }
                    }
                    retryNow = false;
                }
                break;
            }
        }
        /// <summary>
        /// Stops the audio pool clip and the current WASAPI output, logging a failed Stop. It then
        /// drops the three references without disposing them. If the stopped clip's PlaybackStopped
        /// handler runs after this, it sees the clip as stale and skips disposal.
        /// </summary>
        static void StopCurrentTts()
        {
            try { OtbCrashTrail.Danger("Audio.StopCurrentTts", ""); } catch { }
            try { OtbAudioPool.StopCurrent(); } catch { }
            try
            {
                NAudio.Wave.IWavePlayer o = currentTtsOutput;
                if (o != null) o.Stop();
            }
            catch (Exception stEx)
            {
                try { OtbCrashTrail.Log("Audio.StopCurrentTts.stopEx", stEx.Message); } catch { }
            }
            currentTtsOutput = null;
            currentTtsReader = null;
            currentTtsStream = null;
            try { OtbCrashTrail.Danger("Audio.StopCurrentTts.done_stopped", "current WasapiOut Stop()ed + refs nulled"); } catch { }
        }

        /// <summary>
        /// Trims and lowercases the word, so " Left " works. Relative words follow the player's
        /// current heading, and compass words are fixed world axes. Unknown or empty words, or any
        /// failure reading the player character, give Vector3.Zero.
        /// </summary>
        static Vector3 DirectionToVector(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return Vector3.Zero;
            try
            {
                string s = dir.Trim().ToLowerInvariant();
                // Z is dropped and the vectors are renormalized, so the results stay horizontal
                // unit vectors even when the player is tilted.
                Vector3 f = LSL.player.Character.ForwardVector; f = new Vector3(f.X, f.Y, 0f).Normalized;
                Vector3 r = LSL.player.Character.RightVector;    r = new Vector3(r.X, r.Y, 0f).Normalized;
                switch (s)
                {
                    case "forward":  return  f;
                    case "backward": return -f;
                    case "left":     return -r;
                    case "right":    return  r;
                    case "north":    return new Vector3( 0f,  1f, 0f);
                    case "south":    return new Vector3( 0f, -1f, 0f);
                    case "east":     return new Vector3( 1f,  0f, 0f);
                    case "west":     return new Vector3(-1f,  0f, 0f);
                }
            }
            catch { }
            return Vector3.Zero;
        }

        /// <summary>
        /// Returns a short label for the six listed control codes. Any other code is shown as its
        /// number, for example 22 gives "key #22".
        /// </summary>
        static string KeyName(int control)
        {
            switch (control)
            {
                case 249: return "N";
                case 121: return "F8";
                case 47:  return "G";
                case 75:  return "F";
                case 38:  return "E";
                case 21:  return "Shift";
                default:  return "key #" + control;
            }
        }

        /// <summary>
        /// Lowercases the speech and checks each pattern as an ordinal substring, returning true on
        /// the first hit. Patterns therefore only match if they are stored in lowercase. Null or
        /// empty speech, or any exception, returns false.
        /// </summary>
        private static bool IsGangDenial(string speech)
        {
            if (string.IsNullOrEmpty(speech)) return false;
            try
            {
                string lower = speech.ToLowerInvariant();
                foreach (string p in _gangDenialPatterns)
                {
                    if (lower.IndexOf(p, StringComparison.Ordinal) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Fills ten retort templates with the gang name and hood, using "the set" and "the block"
        /// when either is null. One is picked uniformly, since Next(10) returns 0 to 9. Any
        /// exception, such as a null profile, returns the fixed fallback line.
        /// </summary>
        private static string PickGangBangBack(PremiumNightlife.GangProfile gp)
        {
            try
            {
                string gang = gp.Name ?? "the set";
                string hood = gp.Hood ?? "the block";
                string[] lines = new string[]
                {
                    "nigga what u say? on " + gang + " I'll smoke u right here, this OUR block",
                    "watch ya mouth twin. " + gang + " run " + hood + ", ain't no folding here",
                    "oh u tryna trip? " + gang + " all day, on bro. step back fore u get touched",
                    "who u think u talkin to? I been " + gang + " since I was 14, you ain't bout it",
                    "you say that on " + hood + " block? say it again with ya chest",
                    gang + " til the wheels fall off cuh. you bout to find out the hard way",
                    "come hit " + hood + " with that energy. " + gang + " gon educate u real quick",
                    "fuck u say bout " + gang + "? we run this whole side. log off fore u get logged off",
                    "yeah I bang. " + gang + ". on " + hood + ". and? what u tryna do?",
                    "that's " + gang + " in front u runnin ya mouth at. think before you talk"
                };
                return lines[_gangGuardRng.Next(lines.Length)];
            }
            catch { return "watch ya mouth round me twin. on set."; }
        }
    }
}
