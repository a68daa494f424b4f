/*
 * Turns an NPC's line of dialogue into spoken audio, with a chain of fallbacks so the ped still
 * says something when a service fails. ResolveCartesiaVoiceId picks a voice id for a ped and
 * writes new picks back to the ped's record. SpeakViaCartesia takes the shared TTS lock, posts the
 * text to Cartesia, buffers the MP3 reply in memory and plays it through NAudio WASAPI output with
 * lip-sync and a subtitle reveal. On a short reply or any error it releases the lock and hands the
 * text to SpeakViaStreamElements, which fetches MP3 by GET and plays it the same way, or falls
 * back to the game's own ambient speech. Both players share the currentTts* fields, pedSpeaking
 * and the pendingWasapiDisposes counter, which makes a new output wait briefly while earlier
 * outputs are still being disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        // Voice resolution order:
        //   1. if record exists:
        //      a. persisted id that looks like a UUID → ValidateOrRepick (keep or repick)
        //      b. otherwise PickVoiceForPed from the record fingerprint, persisted back
        //   2. PickVoiceForPed fallback keyed on the ped handle
        //   3. target.Gender + CartesiaVoiceIdMale/Female
        //   4. CartesiaDefaultVoiceId
        private static string ResolveCartesiaVoiceId(GTA.Ped target)
        {
            // A null ped skips every lookup and gets the default id, so the later steps can use
            // target without null checks.
            if (target == null) return CartesiaDefaultVoiceId;

            try
            {
                // Any exception in the record branch is swallowed and control drops to the
                // handle-keyed fallback below, so a record failure still yields a voice.
                var rec = OtbCore.GetOrCreateRecord(target);
                if (rec != null)
                {
                    string persisted = rec.AssignedVoiceId;
                    // Shape test only: 36 characters with the first hyphen at index 8, as in the
                    // 8-4-4-4-12 UUID layout. The digits are not checked, so any 36-character
                    // string with a hyphen at index 8 passes.
                    bool persistedLooksValid = !String.IsNullOrEmpty(persisted)
                                                && persisted.Length == 36
                                                && persisted.IndexOf('-') == 8;
                    if (persistedLooksValid)
                    {
                        try
                        {
                            // ValidateOrRepick may return the persisted id unchanged or a
                            // replacement. Only a different result is written back to the record.
                            string repicked = OtbCartesiaVoices.ValidateOrRepick(
                                target,
                                rec.Fingerprint,
                                persisted,
                                CartesiaVoiceIdMale,
                                CartesiaVoiceIdFemale,
                                CartesiaDefaultVoiceId);
                            if (!String.IsNullOrEmpty(repicked))
                            {
                                // The comparison ignores case, so an id that differs only in
                                // letter case does not overwrite the stored value.
                                if (!String.Equals(repicked, persisted, StringComparison.OrdinalIgnoreCase))
                                    rec.AssignedVoiceId = repicked;
                                return repicked;
                            }
                        }
                        catch { }
                        // Reached when ValidateOrRepick throws or returns empty. The persisted id
                        // is used as is, and the record-free fallbacks are skipped.
                        return persisted;
                    }

                    // No usable persisted id: pick from the record fingerprint and store it, so
                    // the next call takes the UUID branch above.
                    string picked = OtbCartesiaVoices.PickVoiceForPed(
                        target, rec.Fingerprint,
                        CartesiaVoiceIdMale,
                        CartesiaVoiceIdFemale,
                        CartesiaDefaultVoiceId);
                    if (!String.IsNullOrEmpty(picked))
                    {
                        rec.AssignedVoiceId = picked;
                        return picked;
                    }
                }
            }
            catch { }

            try
            {
                // The handle string is the fallback key. If reading Handle throws, the key stays
                // empty and PickVoiceForPed is still called with it.
                string handle = "";
                try { handle = target.Handle.ToString(); } catch { }
                string picked = OtbCartesiaVoices.PickVoiceForPed(
                    target, handle,
                    CartesiaVoiceIdMale,
                    CartesiaVoiceIdFemale,
                    CartesiaDefaultVoiceId);
                if (!String.IsNullOrEmpty(picked)) return picked;
            }
            catch { }

            try
            {
                // A female ped with no female id configured falls through to the male id. If both
                // are empty, the default id is returned.
                if (target.Gender == GTA.Gender.Female && !String.IsNullOrEmpty(CartesiaVoiceIdFemale))
                    return CartesiaVoiceIdFemale;
                if (!String.IsNullOrEmpty(CartesiaVoiceIdMale))
                    return CartesiaVoiceIdMale;
            }
            catch { }
            return CartesiaDefaultVoiceId;
        }

        // Audio path:
        //   HTTP POST → Cartesia API → mp3 bytes → StopCurrentTts → Thread.Sleep(250)
        //   → new Mp3FileReader(memoryStream) → new WasapiOut(Shared, 200ms)
        //   → StartLipSync + RevealPendingPedSubtitle + Play
        // The TTS lock is released when playback stops.
        private static void SpeakViaCartesia(string text, string voiceId, GTA.Ped speakingPed, int speakingPedHandleSnapshot = 0)
        {
            // Logs only the API key's length, never its value.
            try { OtbConvoLog.Log("Cartesia.enter", "textLen=" + (text != null ? text.Length : 0) + " voiceId=" + (voiceId ?? "null") + " keyLen=" + ((CartesiaApiKey ?? "").Length)); } catch { }
            try
            {
                // The lip-movement notice is sent before the lock is tried, so it fires even when
                // the call then bails on a busy lock. The estimate is 60 ms per character with an
                // 800 ms floor: 10 characters gives 600, raised to 800, and 50 characters gives
                // 3000.
                if (speakingPedHandleSnapshot != 0 && !String.IsNullOrEmpty(text))
                {
                    int estMs = Math.Max(800, text.Length * 60);
                    try { OtbLipMovement.NotifyNpcSpeaking(speakingPedHandleSnapshot, estMs); } catch { }
                }
            }
            catch { }
            // When another clip holds the lock, this line is dropped without audio or fallback.
            // Only its first 40 characters are logged.
            if (!TryAcquireTtsLock())
            {
                try { OtbCrashTrail.Log("Cartesia.lock_busy", (text != null && text.Length > 40) ? text.Substring(0, 40) : (text ?? "")); } catch { }
                try { OtbConvoLog.Log("Cartesia.lock_busy", "TTS lock held — bailing"); } catch { }
                return;
            }
            try { OtbConvoLog.Log("Cartesia.lock_acquired", ""); } catch { }
            try
            {
                // The |= adds TLS 1.2 to the enabled protocols without removing others.
                // Expect100Continue off sends the body without waiting for a 100-continue reply.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                try { ServicePointManager.Expect100Continue = false; } catch { }

                // An empty or null voiceId falls back to the default id. The JSON body below is
                // nested dictionaries: voice is {mode:"id", id}, and output_format asks for mp3 at
                // the configured sample rate and bit rate.
                string useVoiceId = String.IsNullOrEmpty(voiceId) ? CartesiaDefaultVoiceId : voiceId;
                try { OtbConvoLog.Log("Cartesia.useVoiceId", useVoiceId); } catch { }

                var voiceField = new Dictionary<string, object>
                {
                    { "mode", "id" },
                    { "id", useVoiceId }
                };
                var outputField = new Dictionary<string, object>
                {
                    { "container", "mp3" },
                    { "sample_rate", CartesiaSampleRate },
                    { "bit_rate", CartesiaMp3Bitrate }
                };
                var bodyDict = new Dictionary<string, object>
                {
                    { "model_id", CartesiaModelId ?? "sonic-3.5" },
                    { "transcript", text ?? "" },
                    { "voice", voiceField },
                    { "output_format", outputField },
                    { "language", "en" }
                };
                // The serialized JSON length is logged below. The same string is UTF-8 encoded for
                // the request body.
                string json = MinimalJson.Serialize(bodyDict);

                try { OtbConvoLog.Log("Cartesia.json_built", "len=" + json.Length + " endpoint=" + (CartesiaEndpoint ?? "null")); } catch { }

                var req = (HttpWebRequest)WebRequest.Create(CartesiaEndpoint);
                try { OtbConvoLog.Log("Cartesia.req_created", ""); } catch { }
                req.Method = "POST";
                req.ContentType = "application/json";
                // If adding a header fails, the failure is logged and rethrown, so it reaches the
                // outer generic catch, which releases the lock and falls back to StreamElements.
                try { req.Headers.Add("X-API-Key", CartesiaApiKey); OtbConvoLog.Log("Cartesia.hdr.apikey_ok", ""); }
                catch (Exception eH1) { try { OtbConvoLog.Log("Cartesia.hdr.apikey_FAIL", eH1.GetType().Name + ": " + eH1.Message); } catch { } throw; }
                try { req.Headers.Add("Cartesia-Version", CartesiaApiVersion ?? "2024-11-13"); OtbConvoLog.Log("Cartesia.hdr.version_ok", ""); }
                catch (Exception eH2) { try { OtbConvoLog.Log("Cartesia.hdr.version_FAIL", eH2.GetType().Name + ": " + eH2.Message); } catch { } throw; }
                // A 10-second timeout covers GetRequestStream and GetResponse. A timeout surfaces
                // as a WebException handled at the bottom.
                req.Timeout = 10000;
                req.KeepAlive = true;
                var bodyBytes = Encoding.UTF8.GetBytes(json);
                // ContentLength must be the UTF-8 byte count, not text.Length. Non-ASCII
                // characters take several bytes each.
                req.ContentLength = bodyBytes.Length;
                // Only the first 8 characters of the voice id go to the crash trail; the convo log
                // below records it in full.
                try { OtbCrashTrail.Danger("Cartesia.send", "bytes=" + bodyBytes.Length + " voice=" + useVoiceId.Substring(0, Math.Min(8, useVoiceId.Length))); } catch { }
                try { OtbConvoLog.Log("HTTP.cartesia.send", "bytes=" + bodyBytes.Length + " voice=" + useVoiceId + " model=" + CartesiaModelId); } catch { }

                // The request body must be fully written before GetResponse.
                try { OtbConvoLog.Log("HTTP.cartesia.reqStream.acquire", ""); } catch { }
                // The using block closes the request stream, which finishes sending the body
                // before GetResponse is called.
                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(bodyBytes, 0, bodyBytes.Length);
                }
                try { OtbConvoLog.Log("HTTP.cartesia.reqStream.dispose_done", ""); } catch { }

                try { OtbConvoLog.Log("HTTP.cartesia.recv.start", ""); } catch { }
                // The whole reply is buffered in memory so the MP3 decoder gets a complete,
                // seekable stream. A non-success HTTP status makes GetResponse throw a
                // WebException instead.
                MemoryStream mp3Buf = new MemoryStream();
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream respStream = resp.GetResponseStream())
                {
                    respStream.CopyTo(mp3Buf);
                }
                try { OtbConvoLog.Log("HTTP.cartesia.recv.dispose_done", "audio_bytes=" + mp3Buf.Length); } catch { }
                try { OtbCrashTrail.Log("Cartesia.recv_done", "audio_bytes=" + mp3Buf.Length); } catch { }

                // Under 1000 bytes is treated as unplayable. The lock is released before falling
                // back, because nothing else would release it on this path.
                if (mp3Buf.Length < 1000)
                {
                    try { OtbCrashTrail.Log("Cartesia.shortBuf", "len=" + mp3Buf.Length); } catch { }
                    try { mp3Buf.Dispose(); } catch { }
                    ReleaseTtsLock();
                    try
                    {
                        // Cartesia unavailable or unexpectedly short — fall back to StreamElements
                        // so the conversation does not go silent.
                        SpeakViaStreamElements(text, speakingPed, null);
                    }
                    catch { }
                    return;
                }

                // CopyTo left the position at the end; rewind so the decoder reads from byte 0.
                mp3Buf.Position = 0;
                // The previous clip is stopped, ambient speech silenced, then a 250 ms pause, a
                // creation-floor wait and a handle purge run before any new WASAPI output is
                // built.
                StopCurrentTts();

                SilenceAmbientSpeechOnMainThread(speakingPed);

                try { Thread.Sleep(250); } catch { }
                WaitForWasapiCreationFloor();
                try { MaybePurgeAudioHandles(); } catch { }
                // Drain queue BEFORE we add a new WASAPI construction.
                int drainMs = 0;
                // CompareExchange with 0,0 is an atomic read of the counter. The loop polls every
                // 50 ms and gives up after 800 ms (16 polls), then continues even if disposes are
                // still pending.
                while (Interlocked.CompareExchange(ref pendingWasapiDisposes, 0, 0) > 0 && drainMs < 800)
                {
                    try { Thread.Sleep(50); } catch { }
                    drainMs += 50;
                }
                if (drainMs > 0)
                {
                    try { OtbConvoLog.Log("Cartesia.serializeWait", "waited " + drainMs + "ms"); } catch { }
                }

                try
                {
                    // Gain defaults to 1 if normalization throws. It is applied only above 1.01:
                    // 1.005 plays unscaled, 1.8 plays through a VolumeSampleProvider at 1.8x.
                    // Values below 1 are never applied.
                    float gain = 1f;
                    try { gain = ComputeTtsPeakNormalizationGain(mp3Buf); } catch { }
                    try { OtbConvoLog.Log("Cartesia.autoGain", "gain=" + gain.ToString("F2") + "x"); } catch { }
                    try { OtbCrashTrail.Danger("Cartesia.newReader", ""); } catch { }
                    NAudio.Wave.Mp3FileReader mp3Reader = new NAudio.Wave.Mp3FileReader(mp3Buf);
                    try { OtbCrashTrail.Danger("Cartesia.newWasapiOut", ""); } catch { }
                    try { OtbConvoLog.Log("Cartesia.newWasapiOut", "creating WasapiOut(Shared, 200ms)"); } catch { }
                    NAudio.Wave.IWavePlayer output = new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 200);
                    try { OtbCrashTrail.Danger("Cartesia.waveOutInit", ""); } catch { }
                    if (gain > 1.01f)
                    {
                        // Volume scaling needs a sample provider. Init with false keeps float
                        // samples instead of converting to 16-bit.
                        NAudio.Wave.ISampleProvider samples = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(mp3Reader);
                        var volume = new NAudio.Wave.SampleProviders.VolumeSampleProvider(samples) { Volume = gain };
                        NAudio.Wave.WaveExtensionMethods.Init(output, volume, false);
                    }
                    else
                    {
                        output.Init(mp3Reader);
                    }
                    try { OtbCrashTrail.Danger("Cartesia.initDone", ""); } catch { }

                    // pedSpeaking and its timestamp are set before playback starts. The
                    // PlaybackStopped handler and the 7-second guard below clear it.
                    pedSpeaking = true;
                    pedSpeakingSetAtMs = Environment.TickCount;

                    // Clears the speaking flag after 7 s if PlaybackStopped never fired for a clip
                    // that is still current and no longer playing.
                    ScheduleIn(7000, delegate { try { if (ReferenceEquals(currentTtsOutput, output) && output.PlaybackState != NAudio.Wave.PlaybackState.Playing) pedSpeaking = false; } catch { } });

                    GTA.Ped lipSyncPed = speakingPed;
                    // EstimateSpeechDurationMs uses 55 ms per character clamped to 800–12000 ms.
                    // Lip-sync runs for that estimate plus MIN_WASAPI_GAP_MS.
                    int estMsCartesia = EstimateSpeechDurationMs(text);
                    if (lipSyncPed != null)
                    {
                        try { StartLipSync(lipSyncPed, estMsCartesia + MIN_WASAPI_GAP_MS); } catch { }
                        // This 13-second stop is unconditional. It fires even if PlaybackStopped
                        // already stopped lip-sync, and it bounds lip-sync whatever the estimate
                        // was.
                        ScheduleIn(13000, delegate { try { StopLipSync(lipSyncPed); } catch { } });
                    }

                    // ownsCurrent is false when a newer clip has already replaced
                    // currentTtsOutput. Then this handler leaves the newer clip's references and
                    // the VAD grace window alone, but pedSpeaking is still cleared.
                    output.PlaybackStopped += (sender, e) =>
                    {
                        try { OtbCrashTrail.Log("Cartesia.PlaybackStopped", ""); } catch { }
                        try { OtbConvoLog.Log("Cartesia.PlaybackStopped", "queued deferred dispose"); } catch { }
                        try { Interlocked.Increment(ref ttsClipsPlayed); } catch { }
                        bool ownsCurrent = ReferenceEquals(currentTtsOutput, output);
                        pedSpeaking = false;
                        if (ownsCurrent) vadPostTtsGraceUntil = Environment.TickCount + VadPostTtsGraceMs;
                        if (lipSyncPed != null)
                        {
                            // StopLipSync goes through OnMainThread because this handler is raised
                            // by the audio output, not by the script thread.
                            try { OnMainThread(() => { try { StopLipSync(lipSyncPed); } catch { } }); }
                            catch { }
                        }
                        if (ownsCurrent)
                        {
                            try
                            {
                                if (ReferenceEquals(currentTtsOutput, output)) currentTtsOutput = null;
                                if (ReferenceEquals(currentTtsReader, mp3Reader)) currentTtsReader = null;
                                if (ReferenceEquals(currentTtsStream, mp3Buf)) currentTtsStream = null;
                            }
                            catch { }
                        }
                        // The counter goes up before the delayed dispose is queued and down only
                        // after all three objects are disposed 5 seconds later. The drain loops in
                        // both speak methods wait on it.
                        Interlocked.Increment(ref pendingWasapiDisposes);
                        // The locals capture this clip's objects for the background task, separate
                        // from the currentTts* fields.
                        NAudio.Wave.IWavePlayer disposeOutput = output;
                        NAudio.Wave.Mp3FileReader disposeReader = mp3Reader;
                        MemoryStream disposeStream = mp3Buf;
                        Task.Run(async () =>
                        {
                            try { await Task.Delay(5000); } catch { }
                            try { disposeOutput?.Dispose(); } catch { }
                            try { disposeReader?.Dispose(); } catch { }
                            try { disposeStream?.Dispose(); } catch { }
                            try { Interlocked.Decrement(ref pendingWasapiDisposes); } catch { }
                            try { OtbConvoLog.Log("Cartesia.deferredDispose", "5s-deferred cleanup done"); } catch { }
                        });
                        // The TTS lock is released only when playback stops, so the next line
                        // cannot start while this clip is still playing.
                        try { ReleaseTtsLock(); } catch { }
                    };

                    // The current fields are set before Play so StopCurrentTts, the 7-second guard
                    // and the stop handler can match this clip by reference.
                    currentTtsOutput = output;
                    currentTtsReader = mp3Reader;
                    currentTtsStream = mp3Buf;

                    try { OtbCrashTrail.Danger("Cartesia.waveOutPlay", ""); } catch { }
                    // The subtitle is revealed just before Play, using the same length estimate as
                    // lip-sync.
                    try { RevealPendingPedSubtitle(estMsCartesia); } catch { }
                    output.Play();
                    try { OtbCrashTrail.Danger("Cartesia.playReturned", ""); } catch { }
                    // Play returns while audio continues in the background. The lock stays held
                    // until PlaybackStopped.
                    return;
                }
                catch (Exception ex)
                {
                    // Any failure in decoder, output or handler setup releases the lock and hands
                    // the text to StreamElements.
                    try { OtbCrashTrail.Log("Cartesia.Play.fail", ex.Message); } catch { }
                    ReleaseTtsLock();
                    try
                    {
                        SpeakViaStreamElements(text, speakingPed, null);
                    }
                    catch { }
                    return;
                }
            }
            catch (WebException wex)
            {
                string bodyS = "";
                // The error body, such as the API's JSON error text, is read when the server
                // replied. With no response, as on a timeout, the null stream makes the reader
                // throw, which is caught, and the body stays empty.
                try { using (var s = wex.Response?.GetResponseStream()) using (var sr = new StreamReader(s)) bodyS = sr.ReadToEnd(); } catch { }
                // The body is cut to 200 characters for the crash trail and 300 for the convo log.
                try { OtbCrashTrail.Log("Cartesia.webex", wex.Status + " " + (bodyS.Length > 200 ? bodyS.Substring(0, 200) : bodyS)); } catch { }
                try { OtbConvoLog.Log("Cartesia.webex_OUTER", wex.Status + " " + (bodyS.Length > 300 ? bodyS.Substring(0, 300) : bodyS)); } catch { }
                ReleaseTtsLock();
                try
                {
                    SpeakViaStreamElements(text, speakingPed, null);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Errors not raised by the web stack land here, including rethrown header
                // failures. The inner exception message is logged when there is one.
                try { OtbCrashTrail.Log("Cartesia.ex", ex.Message); } catch { }
                try { OtbConvoLog.Log("Cartesia.ex_OUTER", ex.GetType().FullName + ": " + ex.Message + " | inner=" + (ex.InnerException != null ? ex.InnerException.Message : "null")); } catch { }
                ReleaseTtsLock();
                try
                {
                    // Generic failure → fall back to StreamElements so conversations
                    // keep running even when Cartesia has a transient hiccup.
                    SpeakViaStreamElements(text, speakingPed, null);
                }
                catch { }
            }
        }

        // StreamElements fallback: same NAudio Mp3FileReader → WasapiOut pipeline as
        // SpeakViaCartesia, falling back to native ambient speech on any failure.
        private static void SpeakViaStreamElements(string text, GTA.Ped speakingPed, string preferredVoice = null)
        {
            try
            {
                // After two consecutive failures StreamElements is skipped. The counter is reset
                // only after a successful download, which can no longer happen once skipping
                // starts.
                if (streamElementsConsecutiveFailures >= 2)
                {
                    try { OtbCrashTrail.Log("StreamElements.skip", "session_disabled n=" + streamElementsConsecutiveFailures); } catch { }
                    PlayNativeSpeech(speakingPed, "talk_only");
                    return;
                }
                // Blank or whitespace-only text goes straight to native speech without a request.
                if (string.IsNullOrWhiteSpace(text))
                {
                    PlayNativeSpeech(speakingPed, "talk_only");
                    return;
                }

                // The default voice is "Joey". The voice name goes into the query string
                // unescaped; only the text is escaped.
                string voice = string.IsNullOrEmpty(preferredVoice) ? "Joey" : preferredVoice;
                string escapedStmt = Uri.EscapeDataString(text);
                // The 1600 cap applies to the escaped length, so text with many escaped characters
                // keeps fewer source characters: each space becomes "%20", three characters.
                if (escapedStmt.Length > 1600)
                {
                    escapedStmt = escapedStmt.Substring(0, 1600);
                }

                string url = "https://api.streamelements.com/kappa/v2/speech?voice=" + voice + "&text=" + escapedStmt;

                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method    = "GET";
                // Unlike the 10-second Cartesia timeout, this request uses SCENE_MAX_ANIM_MS.
                req.Timeout   = SCENE_MAX_ANIM_MS;
                req.KeepAlive = true;
                req.AllowAutoRedirect = true;
                req.UserAgent = "OnTheBlock/3.2.129";
                try { OtbCrashTrail.Danger("StreamElements.send", "voice=" + voice + " chars=" + text.Length); } catch { }

                MemoryStream mp3Buf;
                using (var resp   = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                {
                    mp3Buf = new MemoryStream();
                    stream.CopyTo(mp3Buf);
                }
                try { OtbCrashTrail.Log("StreamElements.recv_done", "bytes=" + mp3Buf.Length); } catch { }
                // Any completed download resets the failure streak, even one that then proves too
                // short to play.
                streamElementsConsecutiveFailures = 0;

                // A reply under 1000 bytes is treated as unplayable. It plays native speech but
                // does not count as a failure.
                if (mp3Buf.Length < 1000)
                {
                    try { mp3Buf.Dispose(); } catch { }
                    PlayNativeSpeech(speakingPed, "talk_only");
                    return;
                }

                mp3Buf.Position = 0;
                // After stopping the current clip there is a 220 ms pause, a forced generation-0
                // collection, a finalizer wait and a yield. This lets finalizers of earlier audio
                // objects run before a new output is built.
                StopCurrentTts();

                try { Thread.Sleep(220); } catch { }
                try { GC.Collect(0, GCCollectionMode.Forced, false, false); } catch { }
                try { GC.WaitForPendingFinalizers(); } catch { }
                try { Thread.Yield(); } catch { }

                SilenceAmbientSpeechOnMainThread(speakingPed);

                try
                {
                    try { OtbCrashTrail.Danger("SE.Audio.NewReader", ""); } catch { }
                    // Each build step has its own catch that disposes whatever already exists,
                    // newest first, and then plays native speech. An error there never reaches the
                    // failure counter.
                    NAudio.Wave.Mp3FileReader mp3Reader = null;
                    try
                    {
                        mp3Reader = new NAudio.Wave.Mp3FileReader(mp3Buf);
                    }
                    catch (Exception mp3ex)
                    {
                        try { OtbCrashTrail.Log("SE.Audio.NewReader.fail", mp3ex.Message); } catch { }
                        try { mp3Buf.Dispose(); } catch { }
                        PlayNativeSpeech(speakingPed, "talk_only");
                        return;
                    }
                    try { MaybePurgeAudioHandles(); }
                    catch { }
                    int SecDrainMs = 0;
                    // Same 800 ms drain as in SpeakViaCartesia, polled every 50 ms, but nothing is
                    // logged here.
                    while (Interlocked.CompareExchange(ref pendingWasapiDisposes, 0, 0) > 0 && SecDrainMs < 800)
                    {
                        try { Thread.Sleep(50); } catch { }
                        SecDrainMs += 50;
                    }

                    try { OtbCrashTrail.Danger("SE.Audio.NewOutput", ""); } catch { }
                    NAudio.Wave.IWavePlayer output = null;
                    try
                    {
                        output = new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 200);
                    }
                    catch (Exception ouex)
                    {
                        try { OtbCrashTrail.Log("SE.Audio.NewOutput.fail", ouex.Message); } catch { }
                        try { mp3Reader.Dispose(); } catch { }
                        try { mp3Buf.Dispose(); } catch { }
                        PlayNativeSpeech(speakingPed, "talk_only");
                        return;
                    }
                    try
                    {
                        // No gain stage here: the decoder feeds the output directly.
                        output.Init(mp3Reader);
                    }
                    catch (Exception initex)
                    {
                        try { OtbCrashTrail.Log("SE.Audio.Init.fail", initex.Message); } catch { }
                        try { output.Dispose(); } catch { }
                        try { mp3Reader.Dispose(); } catch { }
                        try { mp3Buf.Dispose(); } catch { }
                        PlayNativeSpeech(speakingPed, "talk_only");
                        return;
                    }

                    // pedSpeaking setup, the 7-second guard and the 13-second lip-sync stop follow
                    // the Cartesia path.
                    pedSpeaking = true;
                    pedSpeakingSetAtMs = Environment.TickCount;

                    // Timeout guard: symmetric to SpeakViaCartesia.
                    ScheduleIn(7000, delegate { try { if (ReferenceEquals(currentTtsOutput, output) && output.PlaybackState != NAudio.Wave.PlaybackState.Playing) pedSpeaking = false; } catch { } });

                    GTA.Ped lipSyncPed = speakingPed;
                    // Lip-sync runs for the estimate plus MIN_WASAPI_GAP_MS; the subtitle below
                    // gets the plain estimate.
                    int estMsSE = EstimateSpeechDurationMs(text);
                    if (lipSyncPed != null)
                    {
                        try { StartLipSync(lipSyncPed, estMsSE + MIN_WASAPI_GAP_MS); } catch { }
                        ScheduleIn(13000, delegate { try { StopLipSync(lipSyncPed); } catch { } });
                    }

                    // Same stop handling as the Cartesia path, except the TTS lock is not
                    // released, because this method never takes it.
                    output.PlaybackStopped += (sender, e) =>
                    {
                        try { OtbCrashTrail.Log("SE.Audio.PlaybackStopped", ""); } catch { }
                        try { OtbConvoLog.Log("SE.Audio.PlaybackStopped", "queued deferred dispose"); } catch { }
                        try { Interlocked.Increment(ref ttsClipsPlayed); } catch { }
                        bool seOwnsCurrent = ReferenceEquals(currentTtsOutput, output);
                        pedSpeaking = false;
                        if (seOwnsCurrent) vadPostTtsGraceUntil = Environment.TickCount + VadPostTtsGraceMs;
                        if (lipSyncPed != null)
                        {
                            try { OnMainThread(() => { try { StopLipSync(lipSyncPed); } catch { } }); }
                            catch { }
                        }
                        if (seOwnsCurrent)
                        {
                            try
                            {
                                if (ReferenceEquals(currentTtsOutput, output)) currentTtsOutput = null;
                                if (ReferenceEquals(currentTtsReader, mp3Reader)) currentTtsReader = null;
                                if (ReferenceEquals(currentTtsStream, mp3Buf)) currentTtsStream = null;
                            }
                            catch { }
                        }
                        // Decremented by the background task after the 5-second delayed dispose,
                        // which the drain loops wait on.
                        Interlocked.Increment(ref pendingWasapiDisposes);
                        NAudio.Wave.IWavePlayer disposeOutput = output;
                        NAudio.Wave.Mp3FileReader disposeReader = mp3Reader;
                        MemoryStream disposeStream = mp3Buf;
                        Task.Run(async () =>
                        {
                            try { await Task.Delay(5000); } catch { }
                            try { disposeOutput?.Dispose(); } catch { }
                            try { disposeReader?.Dispose(); } catch { }
                            try { disposeStream?.Dispose(); } catch { }
                            try { Interlocked.Decrement(ref pendingWasapiDisposes); } catch { }
                        });
                    };

                    // Registered before Play so later stop requests and the stop handler can match
                    // this clip by reference.
                    currentTtsOutput = output;
                    currentTtsReader = mp3Reader;
                    currentTtsStream = mp3Buf;

                    try { OtbCrashTrail.Danger("SE.Audio.Play", ""); } catch { }
                    // Reveal here so subtitle always appears with audio.
                    try { RevealPendingPedSubtitle(EstimateSpeechDurationMs(text)); } catch { }
                    // If Play throws, this clip's objects are disposed. The current fields are
                    // cleared without an ownership check and pedSpeaking reset before native
                    // speech plays. The scheduled 7- and 13-second callbacks still run later.
                    try
                    {
                        output.Play();
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("SE.Audio.Play.fail", ex.Message); } catch { }
                        try { output.Dispose(); } catch { }
                        try { mp3Reader.Dispose(); } catch { }
                        try { mp3Buf.Dispose(); } catch { }
                        try { currentTtsOutput = null; currentTtsReader = null; currentTtsStream = null; } catch { }
                        try { pedSpeaking = false; } catch { }
                        PlayNativeSpeech(speakingPed, "talk_only");
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures not handled by the per-step catches above. The buffer is
                    // disposed and native speech plays. The failure counter is not touched.
                    try { OtbCrashTrail.Log("SE.Audio.outer.fail", ex.Message); } catch { }
                    try { mp3Buf.Dispose(); } catch { }
                    PlayNativeSpeech(speakingPed, "talk_only");
                }
            }
            catch (Exception ex)
            {
                // Only errors before the audio block, such as request, network or download errors,
                // count toward the consecutive-failure limit.
                try { OtbCrashTrail.Log("StreamElements.exception", ex.Message); } catch { }
                streamElementsConsecutiveFailures++;
                // The notice is shown once per session: at 2 the skip check returns early, so the
                // counter never moves again.
                if (streamElementsConsecutiveFailures == 2)
                {
                    // Notify once when we first disable, so the user knows StreamElements is dead
                    // and conversations will keep using Windows' built-in voices for this session.
                    NotifyOnMainThread("~o~StreamElements unavailable~s~ — falling back to Windows voices for the session.");
                }
                PlayNativeSpeech(speakingPed, "talk_only");
            }
        }

        // Native speech runs in a single main-thread hop.
        private static void PlayNativeSpeech(GTA.Ped ped, string action)
        {
            // Reads and calls on the game ped happen inside the main-thread callback, not on the
            // calling thread.
            OnMainThread(() => PlayNativeSpeechMainThread(ped, action));
        }

        private static void PlayNativeSpeechMainThread(GTA.Ped ped, string action)
        {
            // A missing or despawned ped gets nothing, not even the subtitle.
            if (ped == null || !ped.Exists()) return;
            // The pending subtitle is revealed for SCENE_MAX_TAKE_AMOUNT before the label lookup,
            // so it still shows when no label is found.
            try { RevealPendingPedSubtitle(SCENE_MAX_TAKE_AMOUNT); } catch { }
            // The native's argument order is in the comment below; it receives the ped, this
            // label, "SPEECH_PARAMS_STANDARD" and 0.
            string speechLabel = ActionToSpeechLabel(action);
            if (string.IsNullOrEmpty(speechLabel)) return;
            try
            {
                // Param order: ped, speechName, "SPEECH_PARAMS_STANDARD", 0. Returns void.
                Function.Call(NativeHashHelper.FromLong(-8213159594590722974L), ped, speechLabel, "SPEECH_PARAMS_STANDARD", 0);
            }
            catch { }
        }

        /// <summary>
        /// Maps a conversation action to a game speech label. Null, empty and unknown actions get
        /// "GENERIC_HOWS_IT_GOING".
        /// </summary>
        private static string ActionToSpeechLabel(string action)
        {
            if (string.IsNullOrEmpty(action)) return "GENERIC_HOWS_IT_GOING";
            // Matching is case-insensitive via ToLowerInvariant: "Attack" and "attack" both pick
            // from the three hostile labels.
            switch (action.ToLowerInvariant())
            {
                // Actions with several labels pick one at random on each call, so repeated lines
                // vary.
                case "talk_only":      return PickRandomLabel("GENERIC_HOWS_IT_GOING", "CHAT_STATE", "GENERIC_HI");
                case "give_info":      return PickRandomLabel("CHAT_STATE", "GENERIC_HOWS_IT_GOING");
                case "buy":            return PickRandomLabel("GENERIC_HI", "GENERIC_HOWS_IT_GOING", "CHAT_STATE");
                case "execute_sale":   return PickRandomLabel("GENERIC_THANKS", "THANKS");
                case "agree_price":    return PickRandomLabel("GENERIC_THANKS", "GENERIC_HOWS_IT_GOING");
                case "negotiate":      return PickRandomLabel("CHAT_STATE", "GENERIC_HOWS_IT_GOING");
                case "quote_service":  return PickRandomLabel("CHAT_STATE", "GENERIC_HOWS_IT_GOING");
                case "accept_deal":    return PickRandomLabel("GENERIC_THANKS", "THANKS");
                case "accept_service": return PickRandomLabel("GENERIC_THANKS", "THANKS");
                case "refuse_act":     return PickRandomLabel("GENERIC_WHATEVER", "GENERIC_CURSE_MED");
                case "refuse":         return PickRandomLabel("GENERIC_WHATEVER", "GENERIC_CURSE_MED");
                case "walk_away":      return PickRandomLabel("GENERIC_BYE", "GENERIC_FUCK_OFF");
                case "attack":         return PickRandomLabel("GENERIC_FUCK_YOU", "GENERIC_INSULT_HIGH", "GENERIC_CURSE_HIGH");
                case "tip":            return PickRandomLabel("GENERIC_THANKS", "THANKS");
                case "give_drug":      return PickRandomLabel("GENERIC_THANKS", "GENERIC_HOWS_IT_GOING");
                case "give_cash":      return PickRandomLabel("GENERIC_THANKS", "THANKS");
                case "recruit_dealer": return PickRandomLabel("GENERIC_HI", "GENERIC_HOWS_IT_GOING");
                default:               return "GENERIC_HOWS_IT_GOING";
            }
        }

        /// <summary>
        /// With no options it returns "GENERIC_HI". Otherwise it picks a uniform index from the
        /// shared LSL.rnd.
        /// </summary>
        private static string PickRandomLabel(params string[] options)
        {
            if (options == null || options.Length == 0) return "GENERIC_HI";
            return options[LSL.rnd.Next(options.Length)];
        }

        private static int EstimateSpeechDurationMs(string text)
        {
            // 55 ms per character clamped to 800–12000 ms: 10 characters gives 550, raised to 800;
            // 100 gives 5500; 300 gives 16500, capped at 12000. Empty or null text gives 0.
            if (string.IsNullOrEmpty(text)) return 0;
            int est = text.Length * 55;
            if (est < 800) est = 800;
            if (est > 12000) est = 12000;
            return est;
        }

        // Lip-sync entry point hops onto the main thread.
        private static void StartLipSync(GTA.Ped p, int durationMs)
        {
            // The duration passes through unchanged; the ped is used only inside the main-thread
            // callback.
            OnMainThread(() => StartLipSyncMainThread(p, durationMs));
        }
    }
}
