/*
 * Turns a player's recorded speech or typed text into a dialog turn with a nearby ped, and runs
 * quick command shortcuts without the chat model. TranscribeWithWhisper picks Groq or OpenAI from
 * the settings and posts the WAV as a multipart body built by WriteFormField and WriteFormFile. It
 * reads the text out of the JSON reply with ExtractWhisperText, drops blank or hallucinated
 * results, and hands the rest to HandleUserText on the main thread through OnMainThread. If a Groq
 * call throws, TranscribeFallback retries once on OpenAI. Every callback compares the captured
 * session id with currentSessionId, so InterruptCurrentResponse discards stale work.
 * requestInFlight is cleared only by the worker's finally or by the callback that takes ownership.
 */
using GTA;
using RaldaLia.Compat;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>Cheap, fast OpenAI Whisper STT. Passes the transcribed text back to the main
        /// thread via OnMainThread. Uses raw HttpWebRequest + multipart body to avoid IKVM
        /// type-load edge cases around System.Net.Http.</summary>
        private static void TranscribeWithWhisper(byte[] wavBytes, GTA.Ped target, int mySessionId)
        {
            // Pick the STT backend + matching key/endpoint/model.
            // "groq"                                → Groq (much cheaper+faster)
            // Anything else gets treated as OpenAI.
            string providerName;
            string endpoint;
            string apiKey;
            string model;
            // A null SttEngine counts as "whisper", and the lowercasing makes values such as
            // "Groq" or "GROQ" match the "groq" checks below.
            string engineKey = (SttEngine ?? "whisper").ToLowerInvariant();
            // Groq is used only when its key is present, and its model defaults when GroqModel is
            // empty.
            if (engineKey == "groq" && !String.IsNullOrEmpty(GroqApiKey))
            {
                endpoint = "https://api.groq.com/openai/v1/audio/transcriptions";
                apiKey   = GroqApiKey;
                model    = String.IsNullOrEmpty(GroqModel) ? "whisper-large-v3-turbo" : GroqModel;
                providerName = "Groq";
            }
            else if (engineKey == "groq" && String.IsNullOrEmpty(GroqApiKey))
            {
                // Groq selected but no key — fall back to OpenAI so voice still works.
                if (!String.IsNullOrEmpty(OpenAiApiKey))
                {
                    // Groq was chosen but has no key, so the request goes to OpenAI instead. The
                    // provider label carries a hint that the log line and the subtitle timing tag
                    // show.
                    endpoint = "https://api.openai.com/v1/audio/transcriptions";
                    apiKey   = OpenAiApiKey;
                    model    = String.IsNullOrEmpty(WhisperModel) ? "gpt-4o-mini-transcribe" : WhisperModel;
                    providerName = "OpenAI (fallback — set GROQ_API_KEY for speed)";
                }
                else
                {
                    // With neither key set, this returns before any request is built, so nothing
                    // is sent and the handoff logic below never runs.
                    try { UI.Notify("~r~STT_ENGINE=groq but no GROQ_API_KEY set in OnTheBlock.ini."); } catch { }
                    return;
                }
            }
            else
            {
                // Any engine value other than "groq" lands here, including "whisper". OpenAiApiKey
                // is used as it is, and an empty key still sends the request, which then fails
                // into the catch block.
                endpoint = "https://api.openai.com/v1/audio/transcriptions";
                apiKey   = OpenAiApiKey;
                model    = String.IsNullOrEmpty(WhisperModel) ? "gpt-4o-mini-transcribe" : WhisperModel;
                providerName = "OpenAI";
            }

            // Ownership rule for requestInFlight: the outer finally clears it unless this flag is
            // true. The flag is set only just before the success callback is queued, and that
            // callback then clears the flag itself when it does not start a chat turn.
            bool handedOff = false; // set once a main-thread callback owns clearing requestInFlight
            var sttStopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // These ServicePointManager settings are process-wide. Each is wrapped on its own
                // so that one failing setter does not skip the rest. The OR keeps any protocols
                // already enabled and adds TLS 1.2.
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                try { System.Net.ServicePointManager.Expect100Continue = false; } catch { }
                try { System.Net.ServicePointManager.UseNagleAlgorithm = false; } catch { }
                try { System.Net.ServicePointManager.DefaultConnectionLimit = 20; } catch { }
                // The boundary must match exactly the one in the Content-Type header and in every
                // part delimiter. Tick count makes it differ between requests.
                string boundary = "----OtbStt" + DateTime.Now.Ticks.ToString();
                // Bias the decoder AWAY from Whisper's stock Bible/YouTube/podcast hallucination
                // corpus. Names, profanity, and gang slang are also primed in
                // so they don't come out as garbled noise either.
                string prompt = BuildWhisperPrompt();

                // Only sizes and identifiers are logged here, never the key or the audio.
                try { OtbConvoLog.Log("HTTP.stt.send", "provider=" + providerName + " model=" + model + " bytes=" + wavBytes.Length.ToString() + " promptChars=" + (prompt != null ? prompt.Length : 0).ToString()); } catch { }
                // Each of the two timeouts is 15 seconds, one for getting the request stream and
                // response and one for stream reads. A timeout throws and goes to the catch block,
                // and redirects are not followed.
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(endpoint);
                req.Method = "POST";
                req.Headers.Add("Authorization", "Bearer " + apiKey);
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.KeepAlive = true;
                req.AllowAutoRedirect = false;
                req.ServicePoint.Expect100Continue = false;
                req.ServicePoint.UseNagleAlgorithm = false;
                try { OtbConvoLog.Log("HTTP.stt.reqStream.acquire", ""); } catch { }
                // Part order is model, format, language, temperature, prompt, then the file, then
                // the closing delimiter. Disposing the stream ends the body before GetResponse is
                // called.
                using (var stream = req.GetRequestStream())
                {
                    WriteFormField(stream, boundary, "model", model);
                    WriteFormField(stream, boundary, "response_format", "json");
                    // Pin the language to English explicitly. Without this Whisper's multilingual
                    // codepath grabs random short utterances and returns them in French/Spanish/
                    // Italian. Hard-pinning to "en" stops the language classifier
                    // from drifting on low-energy input.
                    WriteFormField(stream, boundary, "language", "en");
                    // Temperature 0 = greedy decoding = same audio → same transcript every time.
                    WriteFormField(stream, boundary, "temperature", "0");
                    // Steer away from the training-data hallucination modes (Bible citations,
                    // gospel quotes, YouTube outros). The prompt is a hint, not a hard filter —
                    // the IsWhisperHallucination post-filter below is the actual safety net.
                    WriteFormField(stream, boundary, "prompt", prompt);
                    WriteFormFile(stream, boundary, "file", "audio.wav", "audio/wav", wavBytes);
                    // The closing delimiter adds a trailing "--" after the boundary. Without it
                    // the server cannot tell that the multipart body is complete.
                    byte[] closer = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                    stream.Write(closer, 0, closer.Length);
                }
                try { OtbConvoLog.Log("HTTP.stt.reqStream.dispose_done", ""); } catch { }
                try { OtbConvoLog.Log("HTTP.stt.recv.start", ""); } catch { }
                string respJson;
                // HttpWebRequest.GetResponse throws WebException on an error status, so a rejected
                // key or a server error reaches the catch block rather than being parsed as a
                // transcript.
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var reader = new System.IO.StreamReader(resp.GetResponseStream()))
                {
                    respJson = reader.ReadToEnd();
                }
                try { OtbConvoLog.Log("HTTP.stt.recv.dispose_done", "bytes=" + (respJson != null ? respJson.Length : 0).ToString()); } catch { }
                // This returns null when the reply is empty or has no "text" key, and the blank
                // check below treats that case the same as an empty transcript.
                string transcript = ExtractWhisperText(respJson);
                try { OtbConvoLog.Log("STT.transcript", "provider=" + providerName + " model=" + model + " ms=" + sttStopwatch.ElapsedMilliseconds.ToString() + " chars=" + (transcript != null ? transcript.Trim().Length : 0).ToString()); } catch { }

                // A blank result still clears the pending subtitle, even for a stale session. The
                // notification is shown only if the session is still current.
                if (String.IsNullOrWhiteSpace(transcript))
                {
                    try { OtbConvoLog.Log("STT.blank", "provider=" + providerName + " model=" + model + " ms=" + sttStopwatch.ElapsedMilliseconds.ToString() + " rawBytes=" + (respJson != null ? respJson.Length : 0).ToString()); } catch { }
                    // OnMainThread defers the delegate, so only values captured now are used.
                    // Session state is read again when the delegate runs.
                    OnMainThread(delegate {
                        try { UI.ShowSubtitle("", 1); } catch { }
                        if (mySessionId != currentSessionId) return;
                        try { UI.Notify("~o~" + providerName + ": blank transcript. Try again."); } catch { }
                    });
                    return;
                }
                // Reject known Whisper hallucinations on near-silent input. An open mic with nobody
                // speaking can yield "Thank you." over and over; this hook drops those before they
                // hit the chat LLM. Friendly notify asks the player to actually re-speak.
                if (IsWhisperHallucination(transcript))
                {
                    // The transcript is copied into a local so the delegate shows the exact text
                    // that was dropped.
                    string droppedText = transcript;
                    try { OtbConvoLog.Log("STT.hallucination", "provider=" + providerName + " model=" + model + " text=" + droppedText); } catch { }
                    OnMainThread(delegate {
                        try { UI.ShowSubtitle("", 1); } catch { }
                        if (mySessionId != currentSessionId) return;
                        try { UI.Notify("~o~Mic noise filtered:~s~ heard '" + droppedText + "' — say it again."); } catch { }
                    });
                    return;
                }
                // This runs on the worker thread before the session check, so it records the
                // utterance even if the player cancels before the callback runs.
                NoteUserUtteranceForContinuity(transcript);
                // Copies are captured for the delegate so it uses the values from this moment,
                // including the elapsed STT time shown in the subtitle.
                string txtCopy = transcript;
                long sttMs2 = sttStopwatch.ElapsedMilliseconds;
                string providerNameCopy = providerName;
                // The flag is set before the callback is queued so the outer finally leaves
                // requestInFlight set. From here on, the callback alone decides when to clear it.
                handedOff = true;
                OnMainThread(delegate {
                    bool dispatchedChatTurn = false;
                    try
                    {
                        try { UI.ShowSubtitle("", 1); } catch { }
                        if (mySessionId != currentSessionId) return; // user hit T→cancel (or new dialog) — discard
                        try { UI.ShowSubtitle("~y~You:~s~ " + txtCopy + "  ~c~[" + providerNameCopy + " " + sttMs2.ToString() + "ms]~s~", 4500); } catch { }
                        // When the ped still exists, HandleUserText runs and requestInFlight is
                        // left set for that chat turn. Otherwise the finally below releases it.
                        if (target != null && target.Exists())
                        {
                            dispatchedChatTurn = true;
                            HandleUserText(target, txtCopy);
                        }
                    }
                    finally
                    {
                        // This clears the flag on a stale session, a missing ped, or an exception
                        // before dispatch, so text input and push-to-talk are not blocked forever.
                        if (!dispatchedChatTurn) requestInFlight = false;
                    }
                });
            }
            catch (Exception ex)
            {
                // The message is copied because the delegates below run later on the main thread.
                string failedMessage  = ex.Message;
                // Only a label starting with "Groq" gets the OpenAI retry. The "OpenAI (fallback —
                // …)" label does not match, so an OpenAI failure is reported straight away.
                bool wasGroq = (providerName ?? "").StartsWith("Groq");
                if (wasGroq && !String.IsNullOrEmpty(OpenAiApiKey))
                {
                    // Safety net: if the Groq request died (bad key / network / capacity), recover the
                    // user's utterance on OpenAI rather than failing the turn.
                    try
                    {
                        OnMainThread(delegate {
                            if (mySessionId != currentSessionId) return;
                            try { UI.Notify("~o~Groq STT failed (" + failedMessage + ") — retrying on OpenAI..."); } catch { }
                        });
                        // handedOff is passed by ref so that a successful fallback handoff also
                        // stops the outer finally from clearing requestInFlight.
                        TranscribeFallback(wavBytes, target, mySessionId, ref handedOff);
                    }
                    catch (Exception ex2)
                    {
                        // TranscribeFallback does not catch its own errors. Any network or HTTP
                        // failure there ends up here, and both messages are shown together.
                        string capturedSecondFail = ex2.Message;
                        OnMainThread(delegate {
                            try { UI.ShowSubtitle("", 1); } catch { }
                            if (mySessionId != currentSessionId) return;
                            try { UI.Notify("~r~Both STT providers failed.~s~ Groq: " + failedMessage + "  OpenAI: " + capturedSecondFail); } catch { }
                        });
                    }
                }
                else
                {
                    // A non-Groq failure, or a Groq failure with no OpenAI key, is only reported.
                    // The finally then releases requestInFlight.
                    OnMainThread(delegate {
                        try { UI.ShowSubtitle("", 1); } catch { }
                        if (mySessionId != currentSessionId) return;
                        try { UI.Notify("~r~" + providerName + " STT failed:~s~ " + failedMessage); } catch { }
                    });
                }
            }
            finally
            {
                // This runs on every exit of the try, including early returns and exceptions, and
                // releases the request only when no callback has taken ownership.
                if (!handedOff) requestInFlight = false;
            }
        }

        /// <summary>One-shot OpenAI fallback used when Groq fails (capacity, key invalid, network, etc).
        /// Caller has access to wavBytes so we don't need to re-record.</summary>
        private static void TranscribeFallback(byte[] wavBytes, GTA.Ped target, int mySessionId, ref bool handedOff)
        {
            // A single OpenAI attempt with no catch of its own, so exceptions go back to the
            // caller's catch block. Its success path mirrors the primary path and sets the
            // caller's handedOff through the ref.
            string endpoint = "https://api.openai.com/v1/audio/transcriptions";
            string apiKey   = OpenAiApiKey;
            string model    = String.IsNullOrEmpty(WhisperModel) ? "gpt-4o-mini-transcribe" : WhisperModel;
            string providerName = "OpenAI (fallback)";

            var sttStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Only the TLS setting is repeated here. The other process-wide ServicePointManager
            // settings were already applied by the caller.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }

            // A new boundary is made for this request, and its header and part delimiters below
            // must use the same value.
            string boundary = "----OtbStt" + DateTime.Now.Ticks.ToString();

            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(endpoint);
            req.Method = "POST";
            req.Headers.Add("Authorization", "Bearer " + apiKey);
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.KeepAlive = true;
            req.AllowAutoRedirect = false;
            // These setters are wrapped here, unlike in the primary path, so a failure cannot stop
            // the retry before it is sent.
            try { req.ServicePoint.Expect100Continue = false; } catch { }
            try { req.ServicePoint.UseNagleAlgorithm = false; } catch { }
            using (var stream = req.GetRequestStream())
            {
                WriteFormField(stream, boundary, "model", model);
                WriteFormField(stream, boundary, "response_format", "json");
                WriteFormField(stream, boundary, "language", "en");
                WriteFormField(stream, boundary, "temperature", "0");
                // Same prompt as the primary path, so the fallback avoids stock Whisper hallucinations too.
                WriteFormField(stream, boundary, "prompt", BuildWhisperPrompt());
                WriteFormFile(stream, boundary, "file", "audio.wav", "audio/wav", wavBytes);
                byte[] closer = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                stream.Write(closer, 0, closer.Length);
            }
            string respJson;
            using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (var reader = new System.IO.StreamReader(resp.GetResponseStream()))
            {
                respJson = reader.ReadToEnd();
            }
            string transcript = ExtractWhisperText(respJson);
            // A blank fallback result returns without setting handedOff, so the caller's finally
            // clears requestInFlight.
            if (String.IsNullOrWhiteSpace(transcript))
            {
                OnMainThread(delegate {
                    try { UI.ShowSubtitle("", 1); } catch { }
                    if (mySessionId != currentSessionId) return;
                    try { UI.Notify("~o~OpenAI fallback: blank transcript. Try again."); } catch { }
                });
                return;
            }
            // Same gibberish filter the primary path uses — applies to the fallback too.
            if (IsWhisperHallucination(transcript))
            {
                // Here a hallucinated result only clears the subtitle. No notification is shown
                // and no session check is made, and requestInFlight is again released by the
                // caller's finally.
                OnMainThread(delegate {
                    try { UI.ShowSubtitle("", 1); } catch { }
                });
                return;
            }
            NoteUserUtteranceForContinuity(transcript);
            string txtCopy = transcript;
            long sttMs2 = sttStopwatch.ElapsedMilliseconds;
            string providerNameCopy = providerName;
            // This writes through to the caller's variable, so the caller's finally sees the
            // handoff.
            handedOff = true;
            OnMainThread(delegate {
                bool dispatchedChatTurn = false;
                try
                {
                    try { UI.ShowSubtitle("", 1); } catch { }
                    if (mySessionId != currentSessionId) return;
                    try { UI.ShowSubtitle("~y~You:~s~ " + txtCopy + "  ~c~[" + providerNameCopy + " " + sttMs2.ToString() + "ms]~s~", 4500); } catch { }
                    if (target != null && target.Exists())
                    {
                        dispatchedChatTurn = true;
                        HandleUserText(target, txtCopy);
                    }
                }
                finally
                {
                    // Same release rule as the primary callback: the flag is cleared unless a chat
                    // turn was actually started.
                    if (!dispatchedChatTurn) requestInFlight = false;
                }
            });
        }

        // ----- multipart helpers -----
        private static void WriteFormField(System.IO.Stream s, string boundary, string name, string value)
        {
            // One text part is written as "--boundary", a Content-Disposition line, a blank line,
            // then the value and CRLF. The name and value go in as they are, without escaping. A
            // null value becomes an empty field, because string concatenation treats null as "".
            string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n";
            byte[] headB = System.Text.Encoding.UTF8.GetBytes(head);
            s.Write(headB, 0, headB.Length);
            byte[] valB = System.Text.Encoding.UTF8.GetBytes(value + "\r\n");
            s.Write(valB, 0, valB.Length);
        }
        private static void WriteFormFile(System.IO.Stream s, string boundary, string name, string filename, string contentType, byte[] data)
        {
            // A file part also carries the filename and a Content-Type line. The raw bytes follow
            // with no encoding, and the trailing CRLF separates them from the next delimiter.
            string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"; filename=\"" + filename + "\"\r\nContent-Type: " + contentType + "\r\n\r\n";
            byte[] headB = System.Text.Encoding.UTF8.GetBytes(head);
            s.Write(headB, 0, headB.Length);
            s.Write(data, 0, data.Length);
            byte[] tail = System.Text.Encoding.UTF8.GetBytes("\r\n");
            s.Write(tail, 0, tail.Length);
        }

        // Returns true if the transcript text is one of the well-known empty-audio hallucinations
        // Whisper emits when the mic is open but no real speech is present. GPT-4o-Mini-Transcribe
        // can return "Thank you." for many consecutive turns while the player is silent.
        // This filter kills the downstream garbage by treating those
        // outputs as if the STT call failed — re-record instead of feeding them to the chat LLM.
        //
        // Match strategy: trim, lowercase, strip leading/trailing punctuation (so "Thank you." and
        // "Thank you" both hit), then do a case-insensitive check against the hallucination set.
        private static bool IsWhisperHallucination(string text)
        {
            // Null or whitespace counts as a hallucination, so callers can treat the result as "do
            // not send".
            if (String.IsNullOrWhiteSpace(text)) return true;
            // Quotes are trimmed from the transcript but not from the list entries. For example,
            // "\"Thank you.\"" becomes thank you, and that still matches a list entry "Thank
            // you.".
            string normalized = text.Trim().ToLowerInvariant();
            // Strip leading/trailing punctuation for the comparison.
            normalized = normalized.Trim(new char[] { '.', ',', '!', '?', ' ', '"', '\'' });
            foreach (string hallu in WhisperHallucinations)
            {
                // List entries have their end punctuation trimmed, and the comparison ignores
                // case, so entries can be stored in any case or punctuation.
                if (String.Equals(normalized, hallu.Trim(new char[] { '.', ',', '!', '?', ' ' }), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // Also drop very short transcripts (<2 chars) — almost always mic noise.
            if (normalized.Length < 2) return true;
            // Drop strings made of a single repeated character (spaces aside).
            if (normalized.Length > 1) {
                // Text made of one repeated character is rejected, and spaces are ignored. "aaa"
                // and "h h h" are rejected, while "ha" passes, because 'a' differs from 'h'.
                bool allSymbol = true;
                char first = normalized[0];
                for (int i = 1; i < normalized.Length; i++) {
                    if (normalized[i] != first && normalized[i] != ' ') { allSymbol = false; break; }
                }
                if (allSymbol) return true;
            }
            return false;
        }

        // Extract "text" field from Whisper response JSON body without taking a dependency on a JSON library.
        // Whisper response shape: {"text":"...","language":"english"}
        private static string ExtractWhisperText(string json)
        {
            // A hand-rolled parse that takes the first string after the first "text" key anywhere
            // in the body. It returns null for empty input or when the key or an opening quote is
            // missing.
            if (String.IsNullOrEmpty(json)) return null;
            // Find "text":
            int idx = json.IndexOf("\"text\"");
            if (idx < 0) return null;
            int colon = json.IndexOf(':', idx);
            if (colon < 0) return null;
            // The value starts at the first quote after the colon, so leading whitespace before
            // the string is skipped.
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return null;
            // Walk to closing quote, handling JSON \" and \\ escapes
            var sb = new System.Text.StringBuilder();
            int p = q1 + 1;
            while (p < json.Length)
            {
                char c = json[p];
                // A backslash uses two characters. Known escapes are translated, and any other
                // escaped character is appended as it is. For example, the JSON "say \"hi\"" gives
                // say "hi".
                if (c == '\\' && p + 1 < json.Length)
                {
                    char nx = json[p + 1];
                    switch (nx) {
                        case '"':  sb.Append('"');  break;
                        case '\\': sb.Append('\\'); break;
                        case 'n':  sb.Append('\n'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 't':  sb.Append('\t'); break;
                        case '/':  sb.Append('/');  break;
                        default:   sb.Append(nx);   break;
                    }
                    p += 2;
                    continue;
                }
                // The first unescaped quote ends the value. If no quote ends it, the loop runs out
                // and whatever was collected is returned.
                if (c == '"') return sb.ToString();
                sb.Append(c);
                p++;
            }
            return sb.ToString();
        }

        // Hard cancel — player pressed T mid-dialog. Whatever NPC is currently speaking
        // (TTS + any follow-up async LLM response) should go silent NOW, not finish its
        // reply. Also bumps the session so any stray callbacks see themselves as stale.
        private static void InterruptCurrentResponse()
        {
            // Each stop is wrapped on its own so a failing synthesizer cannot prevent the session
            // bump.
            try { if (synthesizer != null) synthesizer.SpeakAsyncCancelAll(); } catch { }
            try { StopCurrentTts(); } catch { }
            // Bumping the id makes every pending callback that captured the old value return
            // early. For example, callbacks holding 5 are ignored once the counter reaches 6.
            currentSessionId++;
        }

        private static void TickTextInput()
        {
            // Typed input is ignored while push-to-talk is listening or another request is
            // pending, so only one turn runs at a time.
            if (listening || requestInFlight) return;
            bool pressed = false;
            try { pressed = RaldaLia.Compat.GameCompat.IsControlJustPressed(2, (GTA.Control)TextDialogControl); } catch { }
            if (!pressed) return;
            // The premium check comes after the key press, so its gate runs only when the player
            // actually asks for dialog.
            if (!OtbEdition.RequirePremium("Live AI Dialog")) return;

            // The nearest ped is found before the typing prompt opens, and that ped becomes the
            // conversation partner.
            Ped target = FindNearestTalkablePed();
            if (target == null) { try { UI.Notify("~o~Live Dialog:~s~ no ped in range."); } catch { } return; }
            // An Anthropic key is needed unless the OpenAI-compatible chat mode is on.
            if (String.IsNullOrEmpty(AnthropicApiKey) && !UseOpenAiCompat) { try { UI.Notify("~r~Live Dialog:~s~ no API key in OnTheBlock.ini."); } catch { } return; }
            string text = PromptForTypedInput();
            if (String.IsNullOrWhiteSpace(text)) return; // no-mic / no-speech / cancelled
            // The target is stored and locked before HandleUserText runs, so later code sees the
            // same partner.
            currentTalkTarget = target;
            LockPedInConversation(target);
            HandleUserText(target, text);
        }

        /// <summary>Fires when the System.Speech recognizer finishes parsing a phrase. Echoes the
        /// transcript to chat, then pipes it through the same HandleUserText path as the typed-text mode.</summary>
        private static void OnSpeechRecognized(object sender, System.Speech.Recognition.SpeechRecognizedEventArgs e)
        {
            // Everything is wrapped, and game calls go through OnMainThread, so an error in this
            // event handler is swallowed instead of escaping the recognizer.
            try
            {
                string txt = e?.Result?.Text;
                // Confidence is scaled to a percentage and truncated, so 0.873 is shown as 87.
                float conf = e?.Result?.Confidence ?? 0f;
                if (String.IsNullOrWhiteSpace(txt))
                {
                    OnMainThread(delegate { try { UI.Notify("~o~Live Dialog:~s~ heard nothing intelligible — speak clearly."); } catch { } });
                    return;
                }
                // Show what the engine heard so the player understands AI knows what they said
                int pct = (int)(conf * 100f);
                string txtCopy = txt;
                OnMainThread(delegate { try { UI.ShowSubtitle("~y~You (" + pct + "%):~s~ " + txtCopy, 4500); } catch { } });
                // Proceed to AI exchange — REUSING whatever ped was captured at PTT start.
                // Do NOT call FindNearestTalkablePed() here, because by now
                // the player has walked up and the nearest ped may be a different one.
                if (requestedThisSession) return;     // one call per session
                requestedThisSession = true;
                // This uses the ped captured when push-to-talk began, and a null target drops the
                // utterance after the subtitle is shown.
                Ped target = currentTalkTarget;
                if (target == null) return;
                OnMainThread(delegate
                {
                    try
                    {
                        // The ped's existence is checked again on the main thread, because it may
                        // have despawned while the callback waited.
                        if (target == null || !target.Exists()) return;
                        HandleUserText(target, txtCopy);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>Fire fast-path actions for recognised player commands. Must be
        /// called ON the main GTA thread.</summary>
        private static bool FireFastPathAction(GTA.Ped target, OtbCommandFastPath.Intent intent, string playerText = "")
        {
            // Returns true only when SendToTalk starts an NPC-to-NPC conversation. Every other
            // intent returns false, even after its action has run. Errors are swallowed, and the
            // method then returns false.
            if (target == null) return false;
            try
            {
                switch (intent)
                {
                    case OtbCommandFastPath.Intent.FollowMe:
                        // Fixed actions go through ExecuteAction with only the action name set and
                        // every other argument blank or zero.
                        ExecuteAction(target, "follow_me", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.EnterVehicle:
                        ExecuteAction(target, "enter_player_vehicle", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.WaitHere:
                        ExecuteAction(target, "wait_here", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.WalkAway:
                        ExecuteAction(target, "walk_away", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.CommandShoot:
                        ExecuteAction(target, "command_shoot", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.CommandHoldFire:
                        ExecuteAction(target, "command_hold_fire", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.CommandDismiss:
                        ExecuteAction(target, "command_dismiss", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.GiveWeapon:
                        ExecuteAction(target, "give_weapon", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.StealVehicle:
                        ExecuteAction(target, "steal_vehicle", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.DriveToWaypoint:
                        ExecuteAction(target, "drive_to_waypoint", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.DriveFaster:
                        ExecuteAction(target, "drive_faster", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.DriveSlower:
                        ExecuteAction(target, "drive_slower", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.DrawWeapon:
                        ExecuteAction(target, "draw_weapon", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.AimWeapon:
                        ExecuteAction(target, "aim_weapon", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.HolsterWeapon:
                        ExecuteAction(target, "holster_weapon", "", 0, 0, 0, "", 0, "", "", "", 0, "", "", "", "", "", "", 0, "", 0, "", "");
                        break;
                    case OtbCommandFastPath.Intent.SquareUp:
                        // The result of the agreed fade is not used here, so SquareUp always
                        // returns false.
                        TryStartAgreedFadeFromDialog(target, "fastpath");
                        break;
                    case OtbCommandFastPath.Intent.SendToTalk:
                        // "go talk to him/her" / "go ask her" / "go say hi to him".
                        // Prefer the player's present crosshair/target ped when available, then resolve
                        // the nearest recipient around the actor.
                        try
                        {
                            // This search uses a wider radius than the targeted animations, 32 m
                            // against 12 m, because the recipient may be farther away.
                            var recipient = ResolveFastPathTargetPed(target, 32f);
                            if (recipient != null)
                            {
                                int actorHandle = 0;
                                int recipientHandle = 0;
                                try { actorHandle = target.Handle; } catch { }
                                try { recipientHandle = recipient.Handle; } catch { }
                                try
                                {
                                    OtbCrashTrail.Danger(
                                        "FastPath.sendToTalk",
                                        "actor=" + actorHandle.ToString() +
                                        " recipient=" + recipientHandle.ToString() +
                                        " text=" + (playerText ?? "").Trim());
                                }
                                catch { }
                                try
                                {
                                    // The actor's conversation lock is released before it is
                                    // handed to the NPC-to-NPC layer, so the locked-ped logic does
                                    // not hold it in place.
                                    if (actorHandle != 0 && lockedPedHandle == actorHandle)
                                    {
                                        ReleaseLockedPed(actorHandle);
                                        lockedPedHandle = 0;
                                    }
                                }
                                catch { }
                                // Any pending deal for this actor is dropped, because the player's
                                // dialog with it ends here.
                                try { pendingDealsByPed.Remove(actorHandle); } catch { }
                                string payload = BuildNpcToNpcCommandPayload(target, playerText ?? "");
                                // If TryStart fails, the case falls through to break and returns
                                // false.
                                if (OtbNpcToNpcConversation.TryStart(target, recipient, payload))
                                {
                                    // Do NOT play reaction animations; the conversation layer owns dialogue.
                                    return true;
                                }
                            }
                            else
                            {
                                try { UI.Notify("~o~NPC-to-NPC:~s~ look at the person you want them to approach."); } catch { }
                                try { OtbCrashTrail.Log("FastPath.sendToTalk.noTarget", (playerText ?? "").Trim()); } catch { }
                            }
                        }
                        catch { }
                        break;
                    // Targeted animations — "slap him", "punch her", "kick that guy" — use the most-recently-
                    // looked-at ped (LOOK-AT CONTEXT) as the recipient, else the nearest other ped.
                    case OtbCommandFastPath.Intent.SlapTarget:
                    case OtbCommandFastPath.Intent.PunchTarget:
                    case OtbCommandFastPath.Intent.KickTarget:
                    case OtbCommandFastPath.Intent.SpitTarget:
                    case OtbCommandFastPath.Intent.ShoveTarget:
                    case OtbCommandFastPath.Intent.HugTarget:
                    case OtbCommandFastPath.Intent.HandshakeTarget:
                    case OtbCommandFastPath.Intent.DapTarget:
                    case OtbCommandFastPath.Intent.HighFiveTarget:
                        try
                        {
                            // The intent is mapped to the animation key that PlayTargeted expects.
                            // The final "slap" default cannot be reached from these case labels.
                            string targetedIntent = intent == OtbCommandFastPath.Intent.SlapTarget ? "slap"
                                : intent == OtbCommandFastPath.Intent.PunchTarget ? "punch"
                                : intent == OtbCommandFastPath.Intent.KickTarget ? "kick"
                                : intent == OtbCommandFastPath.Intent.SpitTarget ? "spit"
                                : intent == OtbCommandFastPath.Intent.ShoveTarget ? "shove"
                                : intent == OtbCommandFastPath.Intent.HugTarget ? "hug"
                                : intent == OtbCommandFastPath.Intent.HandshakeTarget ? "handshake"
                                : intent == OtbCommandFastPath.Intent.DapTarget ? "dap"
                                : intent == OtbCommandFastPath.Intent.HighFiveTarget ? "high_five"
                                : "slap";
                            // The recipient is the look-at ped if it is valid, otherwise the
                            // nearest other live ped within 12 m. With neither, only a log entry
                            // is written.
                            GTA.Ped recipient = ResolveFastPathTargetPed(target, 12f);
                            if (recipient != null)
                            {
                                try { OtbCrashTrail.Danger("FastPath.targetedAnim", "intent=" + targetedIntent + " actor=" + target.Handle.ToString() + " tgt=" + recipient.Handle.ToString()); } catch { }
                                OtbAnimDispatcher.PlayTargeted(target, recipient, "", "", targetedIntent, -1);
                            }
                            else
                            {
                                try { OtbCrashTrail.Log("FastPath.targetedAnim.noTarget", "intent=" + targetedIntent); } catch { }
                            }
                        }
                        catch { }
                        break;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the player's look-at ped when it is alive, not a player and not the actor.
        /// Otherwise it returns the closest qualifying ped within the radius, or null.
        /// </summary>
        private static GTA.Ped ResolveFastPathTargetPed(GTA.Ped actor, float fallbackRadiusM = 12f)
        {
            if (actor == null) return null;
            try
            {
                int actorHandle = 0;
                // Without a readable actor handle the actor cannot be excluded, so the method
                // gives up.
                try { actorHandle = actor.Handle; } catch { return null; }

                // Prefer the player's crosshair/cursor target. This is the intended "address this ped"
                // semantic for lip sync, scenes, and G/F9 cursor dialogue.
                if (lookAtHandle != 0 && lookAtHandle != actorHandle)
                {
                    try
                    {
                        // The look-at handle is matched against all world peds, and only a live
                        // non-player ped is accepted. If none matches, the search falls through to
                        // the proximity search.
                        var peds = GTA.World.GetAllPeds();
                        if (peds != null)
                        {
                            foreach (var p in peds)
                            {
                                if (p == null) continue;
                                bool ok = false;
                                try { ok = p.Exists() && !p.IsDead && !p.IsPlayer; } catch { }
                                if (!ok) continue;
                                int h = 0;
                                try { h = p.Handle; } catch { }
                                if (h == lookAtHandle) return p;
                            }
                        }
                    }
                    catch { }
                }

                // Reasonable semantic fallback: the closest other live ped to the actor.
                try
                {
                    // The nearest-ped search excludes the actor, handle 0, dead peds and players.
                    var peds = GTA.World.GetNearbyPeds(actor, fallbackRadiusM);
                    if (peds != null)
                    {
                        GTA.Ped best = null;
                        float bestDist = float.MaxValue;
                        foreach (var p in peds)
                        {
                            if (p == null) continue;
                            bool ok = false;
                            try { ok = p.Exists() && !p.IsDead && !p.IsPlayer; } catch { }
                            if (!ok) continue;
                            int h = 0;
                            try { h = p.Handle; } catch { }
                            if (h == 0 || h == actorHandle) continue;
                            float d = float.MaxValue;
                            // If the distance cannot be read, it stays at MaxValue, so that ped
                            // can never win the comparison.
                            try { d = p.Position.DistanceTo(actor.Position); } catch { }
                            if (d < bestDist) { bestDist = d; best = p; }
                        }
                        return best;
                    }
                }
                catch { }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Starts an agreed fight only with a live, non-police ped that is known to be in a gang.
        /// It returns the result from OtbGangIntent, or false if any check or call fails.
        /// </summary>
        private static bool TryStartAgreedFadeFromDialog(GTA.Ped target, string reason)
        {
            if (target == null) return false;
            try
            {
                bool live = false;
                try { live = target.Exists() && !target.IsDead; } catch { }
                if (!live) return false;
                try { if (LsFunctions.IsPolice(target)) return false; } catch { }

                string gangName = "";
                bool gangKnown = false;
                try
                {
                    // A gang profile gives both membership and a name. The OtbGangSpeech check
                    // below only confirms membership, so the name stays empty.
                    var profile = PremiumNightlife.GetGangProfile(target);
                    if (profile != null) { gangKnown = true; gangName = profile.Name ?? ""; }
                }
                catch { }
                try
                {
                    if (!gangKnown && OtbGangSpeech.IsGangMember(target)) gangKnown = true;
                }
                catch { }
                if (!gangKnown) return false;

                int handle = 0;
                try { handle = target.Handle; } catch { }
                // The conversation lock is released so the ped can move and fight. Clearing
                // BlockPermanentEvents lets it react to world events again.
                if (handle != 0 && lockedPedHandle == handle)
                {
                    try { ReleaseLockedPed(handle); } catch { }
                    lockedPedHandle = 0;
                }
                try { target.BlockPermanentEvents = false; } catch { }
                // Any pending deal with this ped is dropped before the fight starts.
                try { pendingDealsByPed.Remove(handle); } catch { }

                bool started = false;
                try { started = OtbGangIntent.TryStartAgreedFade(target, gangName); }
                catch { started = false; }
                if (started)
                {
                    // Only a started fade is logged, with the reason the caller gave, such as
                    // "fastpath".
                    try { OtbCrashTrail.Log("Dialog.agreedFade", "reason=" + reason + " gang=" + gangName + " h=" + handle.ToString()); } catch { }
                }
                return started;
            }
            catch { return false; }
        }
    }
}
