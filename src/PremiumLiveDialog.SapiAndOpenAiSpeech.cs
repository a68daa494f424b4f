/*
 * Generates and voices NPC speech, with each line sent to one of several text-to-speech back ends.
 * SpeakContextualSceneBeatPublic asks the language model for a single reaction line and hands the
 * result to SpeakResponse. SpeakResponse cleans the text, marks the ped as speaking, starts acting
 * and lip sync, then dispatches by TtsEngine to ElevenLabs, StreamElements, OpenAI, Cartesia, SAPI
 * or native game speech. Missing keys move each engine down a fallback chain. The OpenAI path
 * shares a TTS lock, the current-playback fields and a pending-dispose counter with the rest of
 * the class, and those must be kept in step across playbacks.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GTA;
using GTA.Native;
using System.Speech.Synthesis;
using NAudio.Wave;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Proactive contextual speech: asks the model for a one-shot line reacting to a
        /// scene cue and speaks it, without the player having to press a key.
        /// The line is recorded in the conversation history but is not counted as a dialog turn.
        /// </summary>
        public static void SpeakContextualSceneBeatPublic(GTA.Ped target, string sceneCue, string action = "talk_only")
        {
            try
            {
                // A null ped or a blank cue ends the call silently. Nothing is logged and nothing
                // is spoken.
                if ((GTA.Entity)target == (GTA.Entity)null || string.IsNullOrWhiteSpace(sceneCue)) return;
                bool alive;
                // Any exception while checking existence or death counts as not alive, so the beat
                // is dropped rather than thrown.
                try { alive = ((GTA.PoolObject)target).Exists() && !((GTA.Entity)target).IsDead; } catch { alive = false; }
                if (!alive) return;
                // A model call needs either an Anthropic key or the OpenAI-compatible mode. With
                // neither, the beat is skipped without any fallback line.
                if (string.IsNullOrEmpty(AnthropicApiKey) && !UseOpenAiCompat) return;
                int handle = 0;
                try { handle = ((GTA.PoolObject)target).Handle; } catch { }
                // The handle keys the stored conversation history used below and in AppendTurn. A
                // zero handle means it could not be read, so the beat stops here.
                if (handle == 0) return;

                string contextBlock = "";
                // If the context block throws, the scene-beat instructions are still appended to
                // an empty string, so the model gets the cue without the NPC profile.
                try { contextBlock = BuildContextBlock(target); } catch { contextBlock = ""; }
                // Only the "speech" field of the requested JSON is read later. The spoken action
                // comes from this method's action parameter, not from the model's reply.
                contextBlock += "\n=== CONTEXTUAL SCENE BEAT ===\n" +
                    sceneCue.Trim() + "\n" +
                    "This is an optional one-shot line for a private in-game scene. Do not use canned romance copy. " +
                    "Answer as this exact NPC, based on their personality, attraction, trust, mood, memories, values, and what just happened. " +
                    "If they feel warm, be warm. If they feel unsure, awkward, bored, impressed, guarded, or annoyed, let that show. " +
                    "Keep it short enough for voice, but make it specific and human. No generic 'that was nice' filler. " +
                    "Return JSON only: {\"speech\":\"...\",\"action\":\"talk_only\"}.\n";

                // Build a thin history of the recent turns plus our synthetic cue (so the LLM has
                // context but the dialog state machine doesn't get advanced).
                var sceneHistory = new System.Collections.Generic.List<Turn>();
                try
                {
                    var existing = GetHistory(handle);
                    // The window takes at most the last six stored turns. With 10 stored turns,
                    // startIdx is 4 and turns 4 through 9 are copied. With 3 turns, startIdx is 0
                    // and all are copied.
                    int startIdx = Math.Max(0, existing.Count - 6);
                    for (int i = startIdx; i < existing.Count; i++)
                    {
                        var t = existing[i];
                        if (t == null || string.IsNullOrWhiteSpace(t.Text)) continue;
                        // Each turn is copied into a new Turn, so the synthetic cue added below
                        // goes only into this local list and never into the stored history.
                        sceneHistory.Add(new Turn { Role = t.Role, Text = t.Text, RecordedAtGameTime = t.RecordedAtGameTime });
                    }
                }
                catch { }
                // The cue is phrased as a user turn, so the model has something to answer, and it
                // is stamped with the current game time like a real turn.
                sceneHistory.Add(new Turn { Role = "user", Text = "(scene cue, not player dialogue) Say the line you would actually say right now.", RecordedAtGameTime = GTA.Game.GameTime });

                // The ped reference is captured for the nested delegates, which run after this
                // method has returned.
                GTA.Ped captured = target;
                // The model request and the parsing run on a thread-pool task, so the caller does
                // not wait for the network round trip.
                System.Threading.Tasks.Task.Run(delegate
                {
                    string speech = "";
                    try
                    {
                        // The reply is parsed as flat JSON. If the parse fails or the request
                        // throws, the failure is logged under SceneBeat.llm.fail and the task
                        // returns with nothing spoken.
                        string resp = CallAnthropic(contextBlock, sceneHistory, null);
                        var parsed = MinimalJson.ParseFlat(resp);
                        // A reply with no "speech" key leaves the text empty. The empty check
                        // further down then drops the beat.
                        string s; speech = parsed.TryGetValue("speech", out s) ? s : "";
                        // Inline action tags are removed from the spoken text. The tags that fired
                        // are thrown away here, so scene beats trigger no tagged actions.
                        try { List<OtbActionTags.FiredTag> _fired; speech = OtbActionTags.ExtractAndStrip(speech, out _fired); } catch { }
                        try { speech = OtbSpeechSanitizer.Sanitize(speech); } catch { }
                        // The length cap keeps the line short for voice. A 200-character reply
                        // keeps its first 180 characters, and Trim can shorten that further when
                        // it ends in whitespace.
                        if (!string.IsNullOrWhiteSpace(speech) && speech.Length > 180)
                            speech = speech.Substring(0, 180).Trim();
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("SceneBeat.llm.fail", ex.Message); } catch { } return; }
                    // An empty line after cleaning produces no speech and no history entry.
                    if (string.IsNullOrWhiteSpace(speech)) return;
                    // Ped access, subtitles, speech dispatch and history writes are all handed to
                    // OnMainThread instead of running on the pool thread.
                    OnMainThread(delegate
                    {
                        try
                        {
                            // The ped is checked again because it may have despawned or died while
                            // the model request was in flight.
                            if ((GTA.Entity)captured == (GTA.Entity)null || !((GTA.PoolObject)captured).Exists() || ((GTA.Entity)captured).IsDead) return;
                            // The subtitle is staged before dispatch. The OpenAI path reveals it
                            // through RevealPendingPedSubtitle just before playback starts.
                            try { _pendingPedSubtitleText  = speech; _pendingPedSubtitleLabel = BuildPedSubtitleLabel(captured); } catch { }
                            // A blank action falls back to "talk_only". The same action string
                            // goes on to TriggerSpeechActing and to native speech.
                            SpeakResponse(speech, captured, string.IsNullOrWhiteSpace(action) ? "talk_only" : action);
                            // Record under the "assistant" role so it lands in the convo log,
                            // but DON'T call IncrementTurnCount (scene cue isn't a real dialog turn).
                            try { AppendTurn(handle, "assistant", speech); } catch { }
                        }
                        catch { }
                    });
                });
            }
            catch { }
        }

        /// <summary>
        /// Single entry point that turns a finished text line into audible speech. Every branch
        /// returns right after dispatch, and any exception is swallowed so speech failures never
        /// reach the caller.
        /// </summary>
        private static void SpeakResponse(string text, GTA.Ped speakingPed, string action)
        {
            try
            {
                try
                {
                    int enterHandle = 0;
                    try { if (speakingPed != null) enterHandle = speakingPed.Handle; } catch { }
                    // Danger-level breadcrumbs are written before any work, so a crash during
                    // dispatch still shows the ped handle, engine and action.
                    OtbCrashTrail.Danger("SpeakResponse.enter", "h=" + enterHandle.ToString() + " engine=" + (TtsEngine ?? "native") + " action=" + action);
                    try { OtbConvoLog.Log("SpeakResponse.enter", "engine=" + (TtsEngine ?? "native") + " action=" + action + " textLen=" + (text != null ? text.Length : 0).ToString()); } catch { }
                }
                catch { }
                try
                {
                    // Nonverbal markup is converted for Cartesia only when the engine is Cartesia
                    // and nonverbals are enabled. Every other engine gets it stripped, so markers
                    // are not read aloud literally.
                    bool isCartesiaEngine = string.Equals(TtsEngine, "cartesia", System.StringComparison.OrdinalIgnoreCase);
                    text = (isCartesiaEngine && TtsNonverbalsEnabled)
                        ? OtbSpeechSanitizer.CartesiaNonverbal(text)
                        : OtbSpeechSanitizer.StripNonverbal(text);
                } catch { }
                // Hand the cleaned text (nonverbal sound tags stripped) to OtbCopCommandResponse
                // so the floater above the NPC's head matches what the player heard.
                try { OtbCopCommandResponse.OnCopSpeechReady(speakingPed, text); } catch { }
                // The speaking flag and its timestamp are set before any engine starts, so other
                // handlers treat the ped as busy even while audio is still being fetched.
                pedSpeaking = true;
                pedSpeakingSetAtMs = Environment.TickCount;
                // Acting starts before dispatch and regardless of engine, including the safe-mode
                // native fallback.
                TriggerSpeechActing(speakingPed, text, action);
                try { OtbCrashTrail.Log("SpeakResponse.afterTrigger", ""); } catch { }

                // TTS dispatch is per engine; each engine's download and playback runs from a
                // background Task.Run so the game main thread is not blocked.
                string eng = (TtsEngine ?? "native").ToLowerInvariant();
                try { OtbConvoLog.Log("SpeakResponse.dispatch", "engine=" + eng); } catch { }
                // Bail to native speech when ExtraSafeMode is on.
                if (OtbSafeMode.ShouldSkip("naudio_tts"))
                {
                    // Safe mode overrides the configured engine entirely, so even a valid
                    // ElevenLabs or Cartesia setup plays native game speech.
                    try { OtbCrashTrail.Log("SpeakResponse.extrasafe_force_native", "from=" + eng); } catch { }
                    try { OtbConvoLog.Log("SpeakResponse.bail", "naudio_tts skipped by ExtraSafeMode — using native"); } catch { }
                    PlayNativeSpeech(speakingPed, action);
                    return;
                }
                // Fall back to OpenAI, or StreamElements, when there is no ElevenLabs key.
                if (eng == "elevenlabs" && string.IsNullOrEmpty(ElevenLabsApiKey)) {
                    // ElevenLabs without a key becomes OpenAI when an OpenAI key exists, and
                    // StreamElements otherwise. StreamElements needs no key.
                    eng = !string.IsNullOrEmpty(OpenAiApiKey) ? "openai" : "streamelements";
                }
                // Fallback chain via goto: Cartesia without a key goes to OpenAI when that key
                // exists, else to StreamElements. OpenAI without a key goes to StreamElements. Any
                // unrecognized engine name ends in native speech.
                switch (eng)
                {
                    case "elevenlabs":
                        {
                            // The voice id, handle and text are all resolved on this thread before
                            // the task starts, so the background call does not touch the ped to
                            // look them up.
                            string voiceId = ResolveElevenLabsVoiceId(speakingPed);
                            // Pass voice settings per NPC so the voices don't sound flat.
                            var voiceSettings = false ? OtbVoices.VoiceSettingsFor(speakingPed) : null;
                            // If VoiceSettingsFor throws, voiceSettings stays null and the request
                            // goes out without per-NPC settings.
                            try { voiceSettings = OtbVoices.VoiceSettingsFor(speakingPed); } catch { }
                            int elCapturedPedHandle = 0;
                            try { elCapturedPedHandle = speakingPed?.Handle ?? 0; } catch { }
                            // Pre-format the text for the selected ElevenLabs model.
                            var capturedText = text;
                            string formattedText = capturedText;
                            // Formatting targets the configured model, or "eleven_turbo_v2_5" when
                            // none is set. A formatter failure leaves the raw text in place.
                            try { formattedText = OtbSpeechFormatter.Format(capturedText, speakingPed, ElevenLabsModel ?? "eleven_turbo_v2_5"); } catch { }
                            // Lip sync is estimated from the unformatted text and started
                            // immediately. It runs for the estimate plus MIN_WASAPI_GAP_MS, before
                            // any audio is downloaded.
                            int elEstDurMs = EstimateSpeechDurationMs(capturedText);
                            try { StartLipSync(speakingPed, elEstDurMs + MIN_WASAPI_GAP_MS); } catch { }
                            // The local function closes over values captured for this call, so a
                            // later SpeakResponse cannot change what this task sends.
                            void elTask(object _)
                            {
                                SpeakViaElevenLabs(formattedText, voiceId, voiceSettings, speakingPed, elCapturedPedHandle);
                            }
                            Task.Run(() => elTask(null));
                            return;
                        }
                    case "streamelements":
                        {
                            // Use the per-gender StreamElements voice pool with a fingerprint-deterministic
                            // pick so the SAME NPC always gets the SAME voice.
                            var capturedText = text;
                            // The voice is picked now from the ped's record, so the background
                            // task only needs the voice name.
                            string voice = PickStreamElementsVoice(speakingPed);
                            // The same estimate-plus-gap lip-sync pattern as ElevenLabs, started
                            // before the request goes out.
                            int estDurMs = EstimateSpeechDurationMs(capturedText);
                            try { StartLipSync(speakingPed, estDurMs + MIN_WASAPI_GAP_MS); } catch { }
                            void seTask(object _)
                            {
                                SpeakViaStreamElements(capturedText, speakingPed, voice);
                            }
                            Task.Run(() => seTask(null));
                            return;
                        }
                    case "openai":
                        {
                            var openAiText = text;
                            // A missing OpenAI key reached through the Cartesia fallback lands
                            // here as well, and goes on to StreamElements.
                            if (string.IsNullOrEmpty(OpenAiApiKey)) { goto case "streamelements"; }
                            string voice = PickOpenAiVoice(speakingPed);
                            int openAiCapturedPedHandle = 0;
                            try { openAiCapturedPedHandle = speakingPed?.Handle ?? 0; } catch { }
                            // The estimated duration started here is separate from the shorter
                            // lip-movement notice SpeakViaOpenAi sends on entry.
                            int openAiEstDurMs = EstimateSpeechDurationMs(openAiText);
                            try { StartLipSync(speakingPed, openAiEstDurMs + MIN_WASAPI_GAP_MS); } catch { }
                            void openaiTask(object _)
                            {
                                // Capture the text being sent so a concurrent speaker can't swap it.
                                SpeakViaOpenAi(openAiText, speakingPed, voice, openAiCapturedPedHandle);
                            }
                            Task.Run(() => openaiTask(null));
                            return;
                        }
                    case "cartesia":
                        {
                            var openAiText = text;
                            // Empty Cartesia key → fall back to OpenAI or SE.
                            try { OtbConvoLog.Log("SpeakResponse.case", "cartesia (keyLen=" + (CartesiaApiKey ?? "").Length.ToString() + ")"); } catch { }
                            if (string.IsNullOrEmpty(CartesiaApiKey)) {
                                try { OtbConvoLog.Log("SpeakResponse.cartesia.noKey", "falling back"); } catch { }
                                // OpenAI is preferred over StreamElements only when its key is
                                // set. The log entries above record which branch was taken.
                                if (!string.IsNullOrEmpty(OpenAiApiKey)) goto case "openai";
                                goto case "streamelements";
                            }
                            // The voice is resolved on the dispatching thread. The ped handle is
                            // snapshotted for the background Cartesia call.
                            string voiceId = ResolveCartesiaVoiceId(speakingPed);
                            int cartesiaCapturedPedHandle = 0;
                            try { cartesiaCapturedPedHandle = speakingPed?.Handle ?? 0; } catch { }
                            try { OtbConvoLog.Log("SpeakResponse.cartesia.voicePicked", voiceId); } catch { }
                            int cartesiaEstDurMs = EstimateSpeechDurationMs(openAiText);
                            try { StartLipSync(speakingPed, cartesiaEstDurMs + MIN_WASAPI_GAP_MS); } catch { }
                            void cartesiaTask(object _)
                            {
                                SpeakViaCartesia(openAiText, voiceId, speakingPed, cartesiaCapturedPedHandle);
                            }
                            Task.Run(() => cartesiaTask(null));
                            return;
                        }
                    // This branch calls SpeakViaSapi, which selects by name match on the shared
                    // synthesizer. It starts no lip sync and runs on the current thread, unlike
                    // SpeakViaSapiPerPed.
                    case "sapi":
                        // SAPI's SpeakAsync is non-blocking — voices change BEFORE each
                        // Speak via SelectVoice. For a distinct voice per NPC use SpeakViaSapiPerPed.
                        SpeakViaSapi(text, speakingPed);
                        return;
                    // "native" and any unknown engine string both play the game's own speech for
                    // the given action.
                    case "native":
                    default:
                        PlayNativeSpeech(speakingPed, action);
                        return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Speaks through the shared SAPI synthesizer. It picks the first enabled installed voice
        /// whose name contains the resolved name, ignoring case, and keeps the previous selection
        /// when nothing matches.
        /// </summary>
        private static void SpeakViaSapi(string text, GTA.Ped speakingPed)
        {
            // With no synthesizer the line is simply not spoken. Unlike SpeakViaSapiPerPed, there
            // is no native fallback here.
            if (synthesizer == null) return;
            try
            {
                // Pick voice for this NPC (gender + fingerprint → distinct voice if available)
                string voiceName = ResolveSapiVoiceName(speakingPed);
                if (!string.IsNullOrEmpty(voiceName))
                {
                    try
                    {
                        foreach (var v in synthesizer.GetInstalledVoices())
                        {
                            if (v.VoiceInfo.Name.IndexOf(voiceName, StringComparison.OrdinalIgnoreCase) >= 0 && v.Enabled)
                            {
                                synthesizer.SelectVoice(v.VoiceInfo.Name);
                                break;
                            }
                        }
                    }
                    catch { }
                }
                // Queued or playing SAPI speech is cancelled first, so a new line replaces the old
                // one instead of waiting behind it.
                synthesizer.SpeakAsyncCancelAll();
                synthesizer.SpeakAsync(text);
            }
            catch { }
        }

        /// <summary>
        /// Builds male, female and all-voice name arrays from the enabled installed SAPI voices,
        /// once per process.
        /// </summary>
        private static void EnsureSapiVoicePools()
        {
            // A non-null all-voices array marks the pools as built. If the synthesizer was null
            // the first time, empty arrays are stored and the pools are not rebuilt later.
            if (sapiAllVoices != null) return;
            try
            {
                var male = new System.Collections.Generic.List<string>();
                var female = new System.Collections.Generic.List<string>();
                var all = new System.Collections.Generic.List<string>();
                if (synthesizer != null)
                {
                    foreach (var v in synthesizer.GetInstalledVoices())
                    {
                        try
                        {
                            // Disabled voices never enter any pool, so PickSapiVoice can only
                            // return a name SelectVoice can use.
                            if (!v.Enabled) continue;
                            string n = v.VoiceInfo.Name;
                            all.Add(n);
                            var g = v.VoiceInfo.Gender;
                            // Voices whose gender is neither male nor female go only into the
                            // all-voices pool.
                            if (g == System.Speech.Synthesis.VoiceGender.Male) male.Add(n);
                            else if (g == System.Speech.Synthesis.VoiceGender.Female) female.Add(n);
                        }
                        catch { }
                    }
                }
                // The all-voices array is assigned last, so when the guard above sees it as
                // non-null, both gender pools are already set.
                sapiMaleVoices = male.ToArray();
                sapiFemaleVoices = female.ToArray();
                sapiAllVoices = all.ToArray();
                try { OtbCrashTrail.Log("Sapi.voicePools", "male=" + sapiMaleVoices.Length.ToString() + " female=" + sapiFemaleVoices.Length.ToString() + " all=" + sapiAllVoices.Length.ToString()); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Pick a SAPI voice deterministically by NPC fingerprint, so the same NPC always
        /// gets the same voice. Returns null if no voices declared.
        /// </summary>
        private static string PickSapiVoice(GTA.Ped speakingPed)
        {
            EnsureSapiVoicePools();
            try
            {
                string gender = "unknown";
                try
                {
                    // The stored record's gender wins. The native male check is consulted only
                    // when the record is missing, blank or throws.
                    var rec = OtbCore.GetOrCreateRecord(speakingPed);
                    if (rec != null && !string.IsNullOrEmpty(rec.Gender))
                        gender = rec.Gender.ToLowerInvariant();
                }
                catch { }
                if (gender == "unknown")
                {
                    try { gender = GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_PED_MALE, speakingPed) ? "male" : "female"; } catch { }
                }
                // Any gender other than "female", including an unresolved "unknown", uses the male
                // pool. An empty gender pool widens to all voices, and null means no voice at all.
                var pool = (gender == "female") ? sapiFemaleVoices : sapiMaleVoices;
                if (pool == null || pool.Length == 0) pool = sapiAllVoices;
                if (pool == null || pool.Length == 0) return null;
                // Stable hash from fingerprint → idx
                int h = 0;
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(speakingPed);
                    if (rec != null && !string.IsNullOrEmpty(rec.Fingerprint))
                    {
                        string s = rec.Fingerprint;
                        // A polynomial hash with multiplier 31 over the fingerprint characters.
                        // For "ab" it gives 97, then 97*31+98 = 3105. With six voices the index is
                        // 3105 % 6 = 3. Long fingerprints can wrap the int; any exception from the
                        // index math falls to the catch and returns null.
                        for (int i = 0; i < s.Length; i++) h = h * 31 + s[i];
                    }
                }
                catch { }
                // With no fingerprint, h stays 0, so every such NPC gets the first voice of its
                // pool.
                return pool[Math.Abs(h) % pool.Length];
            }
            catch { return null; }
        }

        /// <summary>
        /// Per-NPC SAPI voice as a QUICK differentiation (option 5 fallback). True pitch
        /// shifting would need direct IAudioSynthesizer access — expensive. Distinct
        /// voice per NPC is cheap and audibly distinct.
        /// </summary>
        private static void SpeakViaSapiPerPed(string text, GTA.Ped speakingPed)
        {
            try
            {
                // Either synthesizer null OR empty text → native speech fallback.
                if (string.IsNullOrWhiteSpace(text))
                {
                    PlayNativeSpeech(speakingPed, "talk_only");
                    return;
                }
                if (synthesizer == null)
                {
                    PlayNativeSpeech(speakingPed, "talk_only");
                    return;
                }
                // A null voice name means no pools had voices. The synthesizer then keeps whatever
                // voice is already selected.
                string voiceName = PickSapiVoice(speakingPed);
                // The estimate is computed once, outside the delegate, and drives both the
                // lip-sync start and the scheduled stop.
                int estDurMs = EstimateSpeechDurationMs(text);
                GTA.Ped lipSyncPed = speakingPed;
                try { OtbCrashTrail.Danger("Sapi.send", "voice=" + (voiceName ?? "(default)") + " chars=" + text.Length.ToString()); } catch { }
                // The synthesizer work is deferred through ScheduleIn with zero delay. The
                // synthesizer is checked again inside, since it may have changed before the
                // delegate runs.
                ScheduleIn(0, delegate
                {
                    try
                    {
                        if (synthesizer == null) { PlayNativeSpeech(lipSyncPed, "talk_only"); return; }
                        try { synthesizer.SpeakAsyncCancelAll(); } catch { }
                        if (!string.IsNullOrEmpty(voiceName))
                        {
                            try { synthesizer.SelectVoice(voiceName); } catch { }
                        }
                        if (lipSyncPed != null)
                        {
                            try { StartLipSync(lipSyncPed, estDurMs + MIN_WASAPI_GAP_MS); } catch { }
                            // Lip sync stops at the estimate plus FACE_PLAYER_REFRESH_MS, no
                            // matter how long SAPI actually speaks, because SpeakAsync raises no
                            // completion event here.
                            ScheduleIn(estDurMs + FACE_PLAYER_REFRESH_MS, delegate { try { StopLipSync(lipSyncPed); } catch { } });
                        }
                        try
                        {
                            synthesizer.SpeakAsync(text);
                            try { OtbCrashTrail.Log("Sapi.spoke", "len=" + text.Length.ToString()); } catch { }
                        }
                        catch (Exception e) { try { OtbCrashTrail.Log("Sapi.fail", e.Message); } catch { } PlayNativeSpeech(lipSyncPed, "talk_only"); }
                    }
                    catch (Exception e) { try { OtbCrashTrail.Log("Sapi.mainThread.fail", e.Message); } catch { } PlayNativeSpeech(lipSyncPed, "talk_only"); }
                });
            }
            catch (Exception e) { try { OtbCrashTrail.Log("Sapi.outer.fail", e.Message); } catch { } PlayNativeSpeech(speakingPed, "talk_only"); }
        }

        private static string PickStreamElementsVoice(GTA.Ped speakingPed)
        {
            // The first male voice is the default, returned when anything below throws.
            string voice = "Joey";
            try
            {
                string gender = "unknown";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(speakingPed);
                    if (rec != null && !string.IsNullOrEmpty(rec.Gender))
                        gender = rec.Gender.ToLowerInvariant();
                }
                catch { }
                // The record's gender is preferred. The native male check decides only when the
                // record has none.
                if (gender == "unknown")
                {
                    try
                    {
                        bool male = GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_PED_MALE, speakingPed);
                        gender = male ? "male" : "female";
                    }
                    catch { }
                }
                int h = 0;
                try
                {
                    var rec2 = OtbCore.GetOrCreateRecord(speakingPed);
                    if (rec2 != null && !string.IsNullOrEmpty(rec2.Fingerprint))
                    {
                        string s = rec2.Fingerprint;
                        // Same 31-multiplier hash as PickSapiVoice, so a fingerprint of "ab" gives
                        // 3105 and index 3105 % 6 = 3 in either six-name pool. A missing
                        // fingerprint picks index 0.
                        for (int i = 0; i < s.Length; i++) h = h * 31 + s[i];
                    }
                }
                catch { }
                string[] maleSe = { "Joey", "Matthew", "Brian", "Russell", "Geraint", "Justin" };
                string[] femSe = { "Salli", "Joanna", "Amy", "Emma", "Kendra", "Nicole" };
                // Only an exact "female" selects the female list. Every other value, including
                // "unknown", uses the male list.
                var pool = (gender == "female") ? femSe : maleSe;
                int idx = Math.Abs(h) % pool.Length;
                voice = pool[idx];   // SE voice names are case-sensitive on the public endpoint.
            }
            catch { }
            return voice;
        }

        /// <summary>
        /// Primary-engine TTS via OpenAI tts-1.
        /// Downloads the MP3 into memory and plays it with NAudio.WasapiOut.
        /// Falls back to StreamElements on any failure.
        /// </summary>
        private static void SpeakViaOpenAi(string text, GTA.Ped speakingPed, string preferredVoice = null, int speakingPedHandleSnapshot = 0)
        {
            // Notify lip movement with an estimated length, using the handle snapshot
            // captured when the speech was dispatched.
            try
            {
                // The lip-movement notice uses its own estimate of 60 ms per character, with an
                // 800 ms floor. 10 characters give 800 ms and 50 characters give 3000 ms.
                if (speakingPedHandleSnapshot != 0 && !string.IsNullOrEmpty(text))
                {
                    int hmsDurMs = Math.Max(800, text.Length * 60);
                    try { OtbLipMovement.NotifyNpcSpeaking(speakingPedHandleSnapshot, hmsDurMs); } catch { }
                }
            }
            catch { }
            // Acquire the dedicated TTS lock; it is released on playback stop or on any failure path.
            if (!TryAcquireTtsLock()) {
                // When the lock is busy, only the first 40 characters are logged and the line is
                // dropped, with no fallback engine.
                try { OtbCrashTrail.Log("OpenAiTts.lock_busy", (text ?? "").Length > 40 ? text.Substring(0, 40) : (text ?? "")); } catch { }
                return;
            }
            {
                try
                {
                    // TLS 1.2 is added to the enabled protocols with OR, leaving the others set.
                    // Expect100Continue is turned off so the body is sent without waiting for an
                    // interim reply.
                    try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                    try { System.Net.ServicePointManager.Expect100Continue = false; } catch { }
                    // "onyx" is used when no preferred voice is passed, matching PickOpenAiVoice's
                    // failure default.
                    string voice = string.IsNullOrEmpty(preferredVoice) ? "onyx" : preferredVoice;
                    var payload = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["model"]           = "tts-1",
                        ["input"]           = text ?? "",
                        ["voice"]           = voice,
                        ["response_format"] = "mp3",
                        ["speed"]           = 1.0,
                    };
                    // Fixed tts-1 model, MP3 output and normal speed. Only the input text and the
                    // voice vary per call.
                    string body = MinimalJson.Serialize(payload);
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://api.openai.com/v1/audio/speech");
                    req.Method      = "POST";
                    req.ContentType = "application/json";
                    req.Headers.Add("Authorization", "Bearer " + OpenAiApiKey);
                    // The 20-second timeout covers the connection and the response. A timeout
                    // surfaces as a WebException and takes the StreamElements fallback below.
                    req.Timeout     = 20000;
                    req.KeepAlive   = true;

                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    req.ContentLength = bytes.Length;
                    try { OtbCrashTrail.Danger("OpenAiTts.send", "bytes=" + bytes.Length.ToString() + " voice=" + voice); } catch { }
                    // Each HTTP step logs so a hang can be traced to the last step reached.
                    try { OtbConvoLog.Log("HTTP.openai_tts.send", "bytes=" + bytes.Length.ToString() + " voice=" + voice); } catch { }
                    try { OtbConvoLog.Log("HTTP.openai_tts.reqStream.acquire", ""); } catch { }
                    // The request stream is written and disposed before GetResponse, which sends
                    // the completed body.
                    using (var reqStream = req.GetRequestStream())
                    {
                        reqStream.Write(bytes, 0, bytes.Length);
                    }
                    try { OtbConvoLog.Log("HTTP.openai_tts.reqStream.dispose_done", ""); } catch { }
                    try { OtbConvoLog.Log("HTTP.openai_tts.recv.start", ""); } catch { }
                    // Drain the whole response into memory first so Mp3FileReader always sees a complete body.
                    MemoryStream mp3Buf = new MemoryStream();
                    using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                    {
                        using (var respStream = resp.GetResponseStream())
                        {
                            respStream.CopyTo(mp3Buf);
                        }
                    }
                    try { OtbConvoLog.Log("HTTP.openai_tts.recv.dispose_done", "audio_bytes=" + mp3Buf.Length.ToString()); } catch { }
                    try { OtbCrashTrail.Log("OpenAiTts.recv_done", "audio_bytes=" + mp3Buf.Length.ToString()); } catch { }
                    // Bodies under 2000 bytes are treated as unusable audio. An 1800-byte reply,
                    // for example, goes straight to the StreamElements fallback without touching
                    // any output device.
                    if (mp3Buf.Length < 2000)
                    {
                        try { OtbCrashTrail.Log("OpenAiTts.shortBuf", "len=" + mp3Buf.Length.ToString()); } catch { }
                        try { mp3Buf.Dispose(); } catch { }   // reclaim even on fallback path
                        ReleaseTtsLock();   // release before SE fallback so SE gets its own slot
                        try { SpeakViaStreamElements(text, speakingPed, null); } catch { }
                        return;
                    }
                    // The buffer is rewound after the copy left it at the end, so the reader
                    // starts decoding from byte zero.
                    mp3Buf.Position = 0;
                    // Stop old TTS before starting new, wait for WasapiOut resources to release
                    StopCurrentTts();
                    SilenceAmbientSpeechOnMainThread(speakingPed); // kill ambient speech so TTS is heard
                    // A fixed 250 ms pause follows stopping the previous clip and silencing
                    // ambient speech, before the creation floor and handle purge run.
                    try { System.Threading.Thread.Sleep(250); } catch { }
                    WaitForWasapiCreationFloor();
                    try { MaybePurgeAudioHandles(); } catch { }
                    int wait = 0;
                    // Polls every 50 ms, for at most 800 ms (16 polls), while earlier outputs are
                    // still waiting for their deferred dispose. After that, playback proceeds even
                    // if some are still pending.
                    while (Interlocked.CompareExchange(ref pendingWasapiDisposes, 0, 0) > 0 && wait < 800) {
                        try { System.Threading.Thread.Sleep(50); } catch { }
                        wait += 50;
                    }
                    if (wait > 0) try { OtbConvoLog.Log("OpenAiTts.serializeWait", "waited " + wait.ToString() + "ms for prev dispose (pending=" + Interlocked.CompareExchange(ref pendingWasapiDisposes, 0, 0).ToString() + ")"); } catch { }
                    try
                    {
                        try { OtbCrashTrail.Danger("OpenAiTts.newReader", ""); } catch { }
                        var mp3Reader = new Mp3FileReader(mp3Buf);
                        try { OtbCrashTrail.Danger("OpenAiTts.newWasapiOut", ""); } catch { }
                        try { OtbConvoLog.Log("OpenAiTts.newWasapiOut", "creating WasapiOut(Shared, 200ms)"); } catch { }
                        // Shared-mode output with 200 ms latency. Init binds the MP3 reader, and
                        // Play below starts it.
                        var output = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 200);
                        try { OtbCrashTrail.Danger("OpenAiTts.waveOutInit", ""); } catch { }
                        output.Init(mp3Reader);
                        try { OtbCrashTrail.Danger("OpenAiTts.initDone", ""); } catch { }
                        // Flag pedSpeaking=true for the full TTS playback duration
                        // so VAD + dialog-key handlers know the ped is speaking.
                        pedSpeaking = true;
                        // The speaking flag is set again with a fresh timestamp, so the window
                        // counts from playback setup rather than from dispatch.
                        pedSpeakingSetAtMs = Environment.TickCount;
                        // Fallback timer in case PlaybackStopped never fires
                        ScheduleIn(7000, delegate { try { if (object.ReferenceEquals(currentTtsOutput, output) && output.PlaybackState != PlaybackState.Playing) pedSpeaking = false; } catch { } });
                        GTA.Ped lipSyncPed = speakingPed;
                        // The lip-sync estimate is for the full clip, separate from the shorter
                        // entry notice. It also sets the subtitle duration below.
                        int estDur = EstimateSpeechDurationMs(text);
                        if (lipSyncPed != null)
                        {
                            try { StartLipSync(lipSyncPed, estDur + MIN_WASAPI_GAP_MS); } catch { }
                            // Fallback lip-sync stop in case PlaybackStopped never fires.
                            ScheduleIn(13000, delegate { try { StopLipSync(lipSyncPed); } catch { } });
                        }
                        // Runs when playback ends or fails. It clears the speaking state, stops
                        // lip sync, hands the native objects to a delayed dispose and releases the
                        // TTS lock.
                        output.PlaybackStopped += delegate(object s, StoppedEventArgs e)
                        {
                            try { OtbCrashTrail.Log("OpenAiTts.PlaybackStopped", ""); } catch { }
                            try { OtbConvoLog.Log("OpenAiTts.PlaybackStopped", "queued deferred dispose"); } catch { }
                            try { Interlocked.Increment(ref ttsClipsPlayed); } catch { }
                            // A stopped output that has already been replaced as current must not
                            // clear the newer clip's references or open the post-TTS
                            // voice-detection grace window.
                            bool isCurrentPlayback = object.ReferenceEquals(currentTtsOutput, output);
                            pedSpeaking = false;
                            if (isCurrentPlayback) vadPostTtsGraceUntil = Environment.TickCount + VadPostTtsGraceMs;
                            if (lipSyncPed != null)
                            {
                                // Lip sync is stopped through OnMainThread, because this event may
                                // arrive on an audio thread.
                                try { OnMainThread(delegate { try { StopLipSync(lipSyncPed); } catch { } }); } catch { }
                            }
                            // Drop our references synchronously when this playback is current so
                            // the next TTS gets a clean slot; the native resources are disposed later.
                            if (isCurrentPlayback) {
                                try {
                                    // Each field is cleared only if it still points at this clip's
                                    // object, so references belonging to a newer playback survive.
                                    if (object.ReferenceEquals(currentTtsOutput, output)) currentTtsOutput = null;
                                    if (object.ReferenceEquals(currentTtsReader, mp3Reader)) currentTtsReader = null;
                                    if (object.ReferenceEquals(currentTtsStream, mp3Buf)) currentTtsStream = null;
                                } catch { }
                            }
                            // Deferred dispose after 5s; new playback waits while disposes are pending.
                            Interlocked.Increment(ref pendingWasapiDisposes);
                            // Local copies pin the objects for the delayed task even after the
                            // shared fields are cleared.
                            var disposeOutput = output;
                            var disposeReader = mp3Reader;
                            var disposeStream = mp3Buf;
                            // Disposal waits 5 seconds. While the pending counter stays above
                            // zero, the next OpenAI clip waits in the polling loop above, for at
                            // most 800 ms.
                            System.Threading.Tasks.Task.Run(async delegate {
                                try { await System.Threading.Tasks.Task.Delay(5000); } catch { }
                                try { ((IDisposable)disposeOutput)?.Dispose(); } catch { }
                                try { ((System.IO.Stream)disposeReader)?.Dispose(); } catch { }
                                try { disposeStream?.Dispose(); } catch { }
                                try { Interlocked.Decrement(ref pendingWasapiDisposes); } catch { }
                                try { OtbConvoLog.Log("OpenAiTts.deferredDispose", "5s-deferred cleanup done"); } catch { }
                            });
                            // Release the TTS lock once playback has stopped.
                            try { ReleaseTtsLock(); } catch { }
                        };
                        // The current references are stored before Play, so StopCurrentTts, the
                        // fallback timers and the stop handler can all recognise this clip.
                        currentTtsOutput = output;
                        currentTtsReader = mp3Reader;
                        currentTtsStream = mp3Buf;
                        try { OtbCrashTrail.Danger("OpenAiTts.waveOutPlay", ""); } catch { }
                        // The staged subtitle is shown just before playback, for the estimated
                        // duration.
                        try { RevealPendingPedSubtitle(estDur); } catch { }  // subtitle tied to TTS audio start
                        output.Play();
                        try { OtbCrashTrail.Danger("OpenAiTts.playReturned", ""); } catch { }
                    }
                    catch (Exception pe)
                    {
                        try { OtbCrashTrail.Log("OpenAiTts.Play.fail", pe.Message); } catch { }
                        // Any failure in reader or output setup releases the lock first, then
                        // retries the line on StreamElements.
                        ReleaseTtsLock();
                        try { SpeakViaStreamElements(text, speakingPed, null); } catch { }
                    }
                }
                catch (System.Net.WebException wex)
                {
                    string body = "";
                    // The error body from the server is read when there is one. It is cut to 120
                    // characters for the log.
                    try { using (var s = wex.Response?.GetResponseStream()) using (var r = new System.IO.StreamReader(s)) body = r.ReadToEnd(); } catch { }
                    try { OtbCrashTrail.Log("OpenAiTts.webex", wex.Status.ToString() + " " + (body.Length > 120 ? body.Substring(0, 120) : body)); } catch { }
                    // Web errors follow the same release-then-fallback order as the other failure
                    // paths.
                    ReleaseTtsLock();
                    try { SpeakViaStreamElements(text, speakingPed, null); } catch { }
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("OpenAiTts.ex", ex.Message); } catch { }
                    ReleaseTtsLock();
                    try { SpeakViaStreamElements(text, speakingPed, null); } catch { }
                }
            }
        }

        /// Pick OpenAI voice deterministically from gender or fingerprint.
        private static string PickOpenAiVoice(GTA.Ped speakingPed)
        {
            // The seed starts as the ped handle and is replaced by the fingerprint's GetHashCode
            // when a fingerprint exists. The choice also depends on gender. Any exception returns
            // "onyx".
            try
            {
                string gender = "unknown";
                try { var rec = OtbCore.GetOrCreateRecord(speakingPed); if (rec != null && !string.IsNullOrEmpty(rec.Gender)) gender = rec.Gender.ToLowerInvariant(); } catch { }
                if (gender == "unknown" && speakingPed != null)
                {
                    // The native check yields "m" or "f". The pool selector below accepts those as
                    // well as the record's "female".
                    try { gender = Function.Call<bool>(GTA.Native.Hash.IS_PED_MALE, speakingPed) ? "m" : "f"; } catch { }
                }
                int h = 0;
                if (speakingPed != null) { try { h = speakingPed.Handle; } catch { } }
                try { var rec = OtbCore.GetOrCreateRecord(speakingPed); if (rec != null && !string.IsNullOrEmpty(rec.Fingerprint)) h = rec.Fingerprint.GetHashCode(); } catch { }
                // Only "f" or "female" picks the female list. "unknown", "m", "male" and any other
                // value use the male list.
                string[] pool = (gender == "f" || gender == "female") ? OPENAI_VOICES_FEMALE : OPENAI_VOICES_MALE;
                int idx = Math.Abs(h) % pool.Length;
                return pool[idx];
            }
            catch { return "onyx"; }
        }
        /// <summary>
        /// Cross-engine entry point to make a ped speak a given line. Speaks through
        /// Cartesia on a background task; skipped when there is no Cartesia key.
        /// </summary>
        public static void PublicSpeakAsPed(GTA.Ped speaker, string text)
        {
            // A null ped or blank text ends the call without logging.
            if (speaker == null || string.IsNullOrWhiteSpace(text)) return;
            // Only human peds speak.
            try { if (!speaker.IsHuman) { OtbCrashTrail.Log("PublicSpeak.notHuman", "skip"); return; } } catch { }
            // Without a Cartesia key the line is logged as skipped and nothing is spoken. No other
            // engine is tried.
            if (string.IsNullOrEmpty(CartesiaApiKey)) {
                try { OtbCrashTrail.Log("PublicSpeak.skip", "no cartesia key"); } catch { }
            } else {
                try
                {
                    string voiceId = ResolveCartesiaVoiceId(speaker);
                    int speakerHandle = 0; try { speakerHandle = speaker.Handle; } catch { }
                    // Acting runs on the calling thread before the request, so the ped starts
                    // gesturing while the audio is still being generated.
                    try { TriggerSpeechActing(speaker, text, "talk_only"); } catch { }
                    // Cartesia synthesis runs on a thread-pool task with the voice and handle
                    // captured beforehand. Its exceptions are logged and stop at the task.
                    System.Threading.Tasks.Task.Run(() => { try { SpeakViaCartesia(text, voiceId, speaker, speakerHandle); } catch (Exception e) { try { OtbCrashTrail.Log("PublicSpeak.bgFail", e.Message); } catch { } } });
                }
                catch (Exception x) { try { OtbCrashTrail.Log("PublicSpeak.outer.ex", x.Message); } catch { } }
            }
        }
    }
}
