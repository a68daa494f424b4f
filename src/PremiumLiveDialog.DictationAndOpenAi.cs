/*
 * Turns push-to-talk microphone audio into text and sends chat requests to OpenAI-style endpoints.
 * StartDictation records 16 kHz mono 16-bit PCM into an in-memory WAV under dictationLock, and
 * StopDictationAndTranscribe must follow it. Stop closes the recorder and then, on a thread-pool
 * task, conditions the audio with PreprocessWavForWhisper and uploads it to a transcription
 * endpoint. It rejects blank or filtered text, remembers what remains for continuity, optionally
 * polishes it through an LLM and hands the result to the caller's callbacks.
 * CallOpenAiCompatibleSync builds a chat-completions request whose output-token, system-prompt,
 * per-message and history budgets depend on whether the base URL or model name points at Groq or
 * Gemini, shortening text with TrimForPrompt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Recognition;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GTA;
using GTA.Native;
using NAudio.Wave;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// Live AI dialog (premium): mic dictation through Whisper speech-to-text with an
    /// optional LLM cleanup pass, plus OpenAI-compatible chat completion calls.
    /// </summary>
    internal static partial class PremiumLiveDialog
    {
        /// <summary>True while any mic capture (hands-free, Whisper recording or dictation) is active.</summary>
        public static bool MicBusy { get { return handsfreeActive || whisperRecording || dictationActive; } }

        public static bool IsDictationActive { get { return dictationActive; } }

        /// <summary>
        /// Keeps a rolling window of the two most recent user utterances, each trimmed and cut to
        /// RecentUtteranceMaxCharsEach characters. Blank input is ignored, and any exception is
        /// swallowed so continuity tracking can never break dictation.
        /// </summary>
        private static void NoteUserUtteranceForContinuity(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            string t = text.Trim();
            if (t.Length > RecentUtteranceMaxCharsEach)
                t = t.Substring(0, RecentUtteranceMaxCharsEach);
            try
            {
                lock (recentUtterancesLock)
                {
                    // Enqueue first, then drop from the front until two remain, so a third
                    // utterance pushes out the oldest one.
                    recentUserUtterances.Enqueue(t);
                    while (recentUserUtterances.Count > 2)
                        recentUserUtterances.Dequeue();
                }
            }
            catch { }
        }

        /// <summary>
        /// Whisper PCM conditioning before upload: DC-center, one-shot peak gain
        /// (capped), then trim leading/trailing silence keeping a short preroll and tail.
        /// Only mono 16-bit PCM is processed; anything else or any failure returns
        /// the original WAV unchanged.
        /// </summary>
        private static byte[] PreprocessWavForWhisper(byte[] wavBytes)
        {
            try
            {
                // Input this small is not worth parsing and is passed through as is, which is also
                // how null is handled.
                if (wavBytes == null || wavBytes.Length < 64) return wavBytes;

                // Parse RIFF / WAVE / fmt / data.
                if (!(wavBytes[0] == 'R' && wavBytes[1] == 'I' && wavBytes[2] == 'F' && wavBytes[3] == 'F')) return wavBytes;
                if (!(wavBytes[8] == 'W' && wavBytes[9] == 'A' && wavBytes[10] == 'V' && wavBytes[11] == 'E')) return wavBytes;

                int fmtOff = -1, fmtLen = 0;
                int dataOff = -1, dataLen = 0;
                int p = 12;
                // Walks the chunks starting at byte 12, after the RIFF size and the WAVE tag. Each
                // chunk is a 4-byte ASCII id followed by a little-endian 32-bit size. A negative
                // size or one that runs past the buffer stops the walk, so truncated files reach
                // the unchanged-return check below.
                while (p + 8 <= wavBytes.Length)
                {
                    string id = Encoding.ASCII.GetString(wavBytes, p, 4);
                    int sz = BitConverter.ToInt32(wavBytes, p + 4);
                    if (sz < 0 || p + 8 + sz > wavBytes.Length) break;
                    // The walk stops at the first data chunk, so a fmt chunk is only recorded when
                    // it comes before the data.
                    if (id == "fmt ") { fmtOff = p + 8; fmtLen = sz; }
                    else if (id == "data") { dataOff = p + 8; dataLen = sz; break; }
                    // Chunk bodies are padded to an even length, so a size of 17 advances p by 8 +
                    // 17 + 1 = 26 bytes.
                    p += 8 + sz + (sz % 2);
                }
                // The fmt body must hold at least the 16 bytes of PCM fields read below.
                if (fmtOff < 0 || dataOff < 0 || fmtLen < 16) return wavBytes;

                // The fields sit at fixed offsets in the fmt body: format tag at 0, channel count
                // at 2, sample rate at 4 and bits per sample at 14.
                short audioFormat = BitConverter.ToInt16(wavBytes, fmtOff);
                short channels = BitConverter.ToInt16(wavBytes, fmtOff + 2);
                int sampleRate = BitConverter.ToInt32(wavBytes, fmtOff + 4);
                short bits = BitConverter.ToInt16(wavBytes, fmtOff + 14);
                if (audioFormat != 1 || channels != 1 || bits != 16) return wavBytes; // mono PCM s16 only
                // Fewer than 320 bytes is less than one 160-sample RMS window, so there is nothing
                // to condition.
                if (dataLen < 320) return wavBytes;

                int sampleCount = dataLen / 2;
                var pcm = new short[sampleCount];
                Buffer.BlockCopy(wavBytes, dataOff, pcm, 0, dataLen);
                // Sums all samples in a long so the total cannot overflow, then subtracts the mean
                // to remove DC offset. With a mean of 300, a sample of 1000 becomes 700, and
                // results are clamped to the short range.
                long sampleAccum = 0;
                for (int i = 0; i < pcm.Length; i++) sampleAccum += pcm[i];
                int globalBias = (int)(sampleAccum / sampleCount);
                if (globalBias != 0)
                {
                    for (int i = 0; i < pcm.Length; i++)
                    {
                        int v = pcm[i] - globalBias;
                        if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
                        pcm[i] = (short)v;
                    }
                }

                // Gentle global peak gain (cap) before the utterance trim.
                int globalPeak = 0;
                for (int i = 0; i < pcm.Length; i++)
                {
                    int av = pcm[i] < 0 ? -pcm[i] : pcm[i];
                    if (av > globalPeak) globalPeak = av;
                }
                // Only audible but not already loud signals are boosted: the peak must be above
                // 100 and below 27852. The gain is 27852 / peak, capped at 4. A peak of 5000 gives
                // 5.57, which is capped to 4, for a new peak of 20000. A peak of 10000 gives about
                // 2.79 and lands near 27852.
                if (globalPeak > 100 && globalPeak < 27852)
                {
                    double g = 27852.0 / globalPeak;
                    if (g > 4.0) g = 4.0;
                    for (int i = 0; i < pcm.Length; i++)
                    {
                        int v = (int)(pcm[i] * g);
                        if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
                        pcm[i] = (short)v;
                    }
                }

                // RMS window of 160 samples (10 ms @ 16 kHz). Threshold scales from
                // the peak measured after gain.
                int windowFrames = 160;
                // The peak is measured again because gain and clamping have changed it.
                int peak = 0;
                for (int i = 0; i < pcm.Length; i++)
                {
                    int av = pcm[i] < 0 ? -pcm[i] : pcm[i];
                    if (av > peak) peak = av;
                }
                // The silence threshold is 1/33 of the peak, but never below 200. A peak of 20000
                // gives 606, while a peak of 3000 gives 90, which is raised to 200.
                int threshold = Math.Max(200, peak / 33);

                int first = 0, last = sampleCount;
                // Scans forward in 160-sample windows for the first one whose RMS is above the
                // threshold. If none is, first stays 0.
                for (int ch = 0; ch + windowFrames <= sampleCount; ch += windowFrames)
                {
                    long sum = 0;
                    for (int i = 0; i < windowFrames; i++)
                    {
                        int s = pcm[ch + i];
                        sum += s * s;
                    }
                    int rms = (int)Math.Sqrt(sum / (double)windowFrames);
                    if (rms > threshold) { first = ch; break; }
                }
                // Backs up 1280 samples from the first loud window so word onsets are not clipped,
                // stopping at 0.
                first = Math.Max(0, first - 1280); // ~80 ms preroll

                // Scans backward from the last full window. If no window is loud, last stays at
                // sampleCount and nothing is cut from the end.
                for (int ch = sampleCount - windowFrames; ch >= 0; ch -= windowFrames)
                {
                    long sum = 0;
                    for (int i = 0; i < windowFrames; i++)
                    {
                        int s = pcm[ch + i];
                        sum += s * s;
                    }
                    int rms = (int)Math.Sqrt(sum / (double)windowFrames);
                    if (rms > threshold)
                    {
                        // Keeps 1920 samples after the end of the last loud window, limited to the
                        // buffer length.
                        last = Math.Min(sampleCount, ch + windowFrames + 1920); // ~120 ms tail
                        break;
                    }
                }
                // A crossed range can occur when the only loud audio sits within the preroll
                // distance of the end, and it leaves the original untouched.
                if (first >= last) return wavBytes;

                int trimmedFrames = last - first;
                // A trimmed span under 1600 samples returns the original WAV rather than a
                // fragment.
                if (trimmedFrames < 1600) return wavBytes; // keep ultra-short taps intact
                int dataOut = trimmedFrames * 2;
                // Rebuilds a canonical 44-byte header for mono 16-bit PCM at the input sample
                // rate. Every multi-byte field is written little-endian one byte at a time, and
                // the samples kept start at byte offset first * 2 of the short buffer.
                var outBytes = new byte[44 + dataOut];
                // RIFF header
                outBytes[0] = (byte)'R'; outBytes[1] = (byte)'I'; outBytes[2] = (byte)'F'; outBytes[3] = (byte)'F';
                // The RIFF size counts everything after its own 8-byte prefix: 36 header bytes
                // plus the data.
                int riffSize = 36 + dataOut;
                outBytes[4] = (byte)(riffSize & 0xFF);
                outBytes[5] = (byte)((riffSize >> 8) & 0xFF);
                outBytes[6] = (byte)((riffSize >> 16) & 0xFF);
                outBytes[7] = (byte)((riffSize >> 24) & 0xFF);
                outBytes[8] = (byte)'W'; outBytes[9] = (byte)'A'; outBytes[10] = (byte)'V'; outBytes[11] = (byte)'E';
                outBytes[12] = (byte)'f'; outBytes[13] = (byte)'m'; outBytes[14] = (byte)'t'; outBytes[15] = (byte)' ';
                outBytes[16] = 16; outBytes[17] = 0; outBytes[18] = 0; outBytes[19] = 0;
                outBytes[20] = 1; outBytes[21] = 0;
                outBytes[22] = 1; outBytes[23] = 0;
                outBytes[24] = (byte)(sampleRate & 0xFF);
                outBytes[25] = (byte)((sampleRate >> 8) & 0xFF);
                outBytes[26] = (byte)((sampleRate >> 16) & 0xFF);
                outBytes[27] = (byte)((sampleRate >> 24) & 0xFF);
                // Byte rate for mono 16-bit audio is the sample rate times 2, so 16000 Hz gives
                // 32000 bytes per second, and block align is 2.
                int byteRate = sampleRate * 2;
                outBytes[28] = (byte)(byteRate & 0xFF);
                outBytes[29] = (byte)((byteRate >> 8) & 0xFF);
                outBytes[30] = (byte)((byteRate >> 16) & 0xFF);
                outBytes[31] = (byte)((byteRate >> 24) & 0xFF);
                outBytes[32] = 2; outBytes[33] = 0;
                outBytes[34] = 16; outBytes[35] = 0;
                // data header
                outBytes[36] = (byte)'d'; outBytes[37] = (byte)'a'; outBytes[38] = (byte)'t'; outBytes[39] = (byte)'a';
                outBytes[40] = (byte)(dataOut & 0xFF);
                outBytes[41] = (byte)((dataOut >> 8) & 0xFF);
                outBytes[42] = (byte)((dataOut >> 16) & 0xFF);
                outBytes[43] = (byte)((dataOut >> 24) & 0xFF);
                // sample bytes (PCM s16 LE preserved)
                Buffer.BlockCopy(pcm, first * 2, outBytes, 44, dataOut);
                return outBytes;
            }
            catch
            {
                // Any exception during parsing or copying yields the original bytes, so the upload
                // still goes ahead with unconditioned audio.
                return wavBytes;
            }
        }

        /// <summary>
        /// Short fixed context phrase for the Whisper prompt, kept under 600 chars.
        /// </summary>
        private static string BuildWhisperPrompt()
        {
            // Builds a fixed style hint sent as the transcription prompt. The 600-character clip
            // only takes effect if more text is ever appended to the builder.
            var sb = new StringBuilder();
            sb.Append("Casual American English conversation.");
            string clip;
            clip = sb.ToString();
            if (clip.Length > 600) clip = clip.Substring(0, 600);
            return clip;
        }

        public static bool StartDictation()
        {
            // The premium check runs before the lock, so a false result from RequirePremium
            // returns without touching the microphone.
            if (!OtbEdition.RequirePremium("Live AI Dialog")) return false;
            lock (dictationLock)
            {
                // Refuses to start while any capture is running, which keeps a single recorder on
                // the microphone.
                if (MicBusy) return false;
                try
                {
                    // Audio goes into a memory stream as 16 kHz mono 16-bit PCM, the only layout
                    // PreprocessWavForWhisper conditions.
                    dictationBuffer = new MemoryStream();
                    // Force Whisper-friendly 16k mono PCM.
                    var wf = new WaveFormat(16000, 16, 1);
                    dictationWriter = new WaveFileWriter(dictationBuffer, wf);
                    // With 50 ms buffers, DataAvailable fires about twenty times a second, and
                    // each call appends the recorded bytes to the WAV writer.
                    dictationWaveIn = new WaveInEvent
                    {
                        WaveFormat = wf,
                        BufferMilliseconds = 50
                    };
                    dictationWaveIn.DataAvailable += (s, e) =>
                    {
                        // Write errors are swallowed, and the null-conditional call covers the
                        // writer having been cleared during stop.
                        try { dictationWriter?.Write(e.Buffer, 0, e.BytesRecorded); } catch { }
                    };
                    dictationWaveIn.StartRecording();
                    // dictationActive is set only after StartRecording has succeeded.
                    dictationActive = true;
                    return true;
                }
                catch
                {
                    // On any failure, every partly built object is disposed and nulled so the next
                    // StartDictation starts from a clean state.
                    try { dictationWaveIn?.Dispose(); } catch { }
                    try { dictationWriter?.Dispose(); } catch { }
                    try { dictationBuffer?.Dispose(); } catch { }
                    dictationWaveIn = null;
                    dictationWriter = null;
                    dictationBuffer = null;
                    dictationActive = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Reports only through the callbacks. "not_recording" and "too_short" fire on the caller's
        /// thread, and every later outcome fires from a thread-pool task. Callback exceptions are
        /// swallowed.
        /// </summary>
        public static void StopDictationAndTranscribe(Action<string> onResult, Action<string> onError)
        {
            byte[] wav = null;
            lock (dictationLock)
            {
                if (!dictationActive) { try { onError?.Invoke("not_recording"); } catch { } return; }
                // The flag is cleared first, so MicBusy drops at once and a second Stop call gets
                // "not_recording".
                dictationActive = false;
                try { dictationWaveIn?.StopRecording(); } catch { }
                // The writer is flushed and disposed before the bytes are copied out, so it has
                // finished writing the WAV.
                try { dictationWriter?.Flush(); } catch { }
                try { dictationWriter?.Dispose(); } catch { }
                try { wav = dictationBuffer?.ToArray(); } catch { wav = null; }
                try { dictationBuffer?.Dispose(); } catch { }
                try { dictationWaveIn?.Dispose(); } catch { }
                dictationWaveIn = null; dictationWriter = null; dictationBuffer = null;
            }

            // 4096 bytes is about 0.13 s of 16 kHz 16-bit audio once the 44-byte header is taken
            // off; anything shorter is treated as an accidental tap.
            if (wav == null || wav.Length < 4096)
            {
                try { onError?.Invoke("too_short"); } catch { }
                return;
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    byte[] sttWav;
                    // Falls back to the raw WAV if preprocessing throws or returns null.
                    try { sttWav = PreprocessWavForWhisper(wav); } catch { sttWav = wav; }
                    if (sttWav == null) sttWav = wav;

                    string text;
                    // A transcription exception is reported as "stt_failed: " plus its message,
                    // and processing stops.
                    try { text = TranscribeAccurateSync(sttWav); }
                    catch (Exception ex)
                    {
                        try { onError?.Invoke("stt_failed: " + ex.Message); } catch { }
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        try { onError?.Invoke("blank_transcript"); } catch { }
                        return;
                    }
                    // Whisper hallucinates filler on silence/noise; drop it before
                    // it reaches the LLM or the pasted field.
                    if (IsWhisperHallucination(text))
                    {
                        try { onError?.Invoke("hallucination_filtered"); } catch { }
                        return;
                    }
                    // Only text that passed the blank and hallucination checks is remembered, and
                    // it is the raw transcript, not the polished one.
                    NoteUserUtteranceForContinuity(text);

                    string finalText = text;
                    // Cleanup needs the setting on and either an Anthropic key or the
                    // OpenAI-compatible mode.
                    if (DictationLlmCleanup && (!string.IsNullOrEmpty(AnthropicApiKey) || UseOpenAiCompat))
                    {
                        try
                        {
                            string polished = CleanupTranscriptWithHaikuSync(text);
                            // A blank cleanup result keeps the raw transcript, and cleanup
                            // exceptions are ignored, so cleanup can only replace the text, never
                            // block it.
                            if (!string.IsNullOrWhiteSpace(polished)) finalText = polished;
                        }
                        catch { }
                    }
                    try { onResult?.Invoke(finalText); } catch { }
                }
                catch (Exception ex)
                {
                    // Any exception not handled above becomes an onError call carrying its
                    // message.
                    try { onError?.Invoke(ex.Message); } catch { }
                }
            });
        }

        /// <summary>Higher-accuracy pass for the FINAL send (after key-up).</summary>
        private static string TranscribeAccurateSync(byte[] wavBytes)
        {
            // Prefer Groq whisper-large-v3, fallback OpenAI gpt-4o-mini-transcribe.
            string postUrl;
            string apiKey;
            string model;
            // A Groq key takes priority over an OpenAI key, and each falls back to a default model
            // name when the configured one is empty. With neither key set it throws, which the
            // caller reports as stt_failed.
            if (!string.IsNullOrEmpty(GroqApiKey))
            {
                postUrl = "https://api.groq.com/openai/v1/audio/transcriptions";
                apiKey = GroqApiKey;
                model = string.IsNullOrEmpty(AccurateWhisperModel) ? "whisper-large-v3" : AccurateWhisperModel;
            }
            else if (!string.IsNullOrEmpty(OpenAiApiKey))
            {
                postUrl = "https://api.openai.com/v1/audio/transcriptions";
                apiKey = OpenAiApiKey;
                model = string.IsNullOrEmpty(WhisperModel) ? "gpt-4o-mini-transcribe" : WhisperModel;
            }
            else
                throw new InvalidOperationException("No Whisper API key configured.");

            // These ServicePointManager settings are process-wide. TLS 1.2 is OR-ed in so
            // protocols already enabled stay on, and Expect: 100-continue and Nagle are turned off
            // to avoid an extra round trip and small-packet delays.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            try { System.Net.ServicePointManager.Expect100Continue = false; } catch { }
            try { System.Net.ServicePointManager.UseNagleAlgorithm = false; } catch { }

            // The current tick count makes the multipart boundary unlikely to appear inside the
            // audio bytes.
            string boundary = "----OtbDict" + DateTime.Now.Ticks.ToString();
            var webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(postUrl);
            webReq.Method = "POST";
            webReq.Headers.Add("Authorization", "Bearer " + apiKey);
            webReq.Accept = "application/json";
            webReq.ContentType = "multipart/form-data; boundary=" + boundary;
            // The 20 s limits apply to both the request and the stream reads, and redirects are
            // not followed.
            webReq.Timeout = 20000;
            webReq.ReadWriteTimeout = 20000;
            webReq.KeepAlive = true;
            webReq.AllowAutoRedirect = false;
            try { webReq.ServicePoint.Expect100Continue = false; } catch { }
            try { webReq.ServicePoint.UseNagleAlgorithm = false; } catch { }

            using (var requestStream = webReq.GetRequestStream())
            {
                // Asks for JSON output, English and temperature 0 for deterministic decoding, then
                // adds the prompt and the WAV file part. The closing boundary with its trailing
                // dashes ends the body.
                WriteFormField(requestStream, boundary, "model", model);
                WriteFormField(requestStream, boundary, "response_format", "json");
                WriteFormField(requestStream, boundary, "language", "en");
                WriteFormField(requestStream, boundary, "temperature", "0");
                string prompt = BuildWhisperPrompt();
                WriteFormField(requestStream, boundary, "prompt", prompt);
                WriteFormFile(requestStream, boundary, "file", "audio.wav", "audio/wav", wavBytes);
                byte[] closer = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                requestStream.Write(closer, 0, closer.Length);
            }
            string resp;
            using (var webResp = (System.Net.HttpWebResponse)webReq.GetResponse())
            using (var reader = new StreamReader(webResp.GetResponseStream()))
                resp = reader.ReadToEnd();
            // A null extraction becomes an empty string, which the caller reports as
            // blank_transcript.
            return ExtractWhisperText(resp) ?? "";
        }

        /// <summary>
        /// Cheap LLM pass that tidies a raw transcript into a quick text-message line.
        /// Uses the OpenAI-compatible endpoint when configured, otherwise Anthropic.
        /// Falls back to the raw transcript when the result looks wrong.
        /// </summary>
        private static string CleanupTranscriptWithHaikuSync(string rawTranscript)
        {
            // Blank input is returned as is, and so is any input when no provider is configured.
            if (string.IsNullOrWhiteSpace(rawTranscript)) return rawTranscript;
            if (string.IsNullOrEmpty(AnthropicApiKey) && !UseOpenAiCompat) return rawTranscript;

            string systemInstr = "Clean up this voice transcription so it reads as a quick text message.\n" +
                "RULES:\n" +
                "- Fix obvious word-recognition errors using context (their/there, your/you're, hear/here, etc).\n" +
                "- Add minimal punctuation and capitalize only the first word + proper nouns.\n" +
                "- KEEP slang exactly as intended: yo, bruh, twin, cuh, fam, ima, finna, fasho, on God, no cap, lowkey, lemme.\n" +
                "- KEEP profanity exactly as intended.\n" +
                "- DO NOT add greetings, sign-offs, or emojis.\n" +
                "- DO NOT change the meaning or add words.\n" +
                "- If the transcript is already fine, return it unchanged.\n" +
                "- Output ONLY the cleaned text. No quotes, no explanation, no markdown.\n" +
                "\n" +
                "Transcript: " + rawTranscript;

            // The instructions and the transcript go together as one user message; no separate
            // system prompt is used on either path.
            var cleanMessages = new List<object>
            {
                new Dictionary<string, object>
                {
                    { "role", "user" },
                    { "content", systemInstr }
                }
            };

            // The OpenAI-compatible path wins even when an Anthropic key is also set. Any error
            // there returns the raw transcript, and a non-empty reply is only trimmed, without the
            // quote and length checks below.
            if (UseOpenAiCompat)
            {
                var cleanTurns = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "role", "user" }, { "content", systemInstr } }
                };
                try
                {
                    // Empty system text means no system message is sent. The 400 requested tokens
                    // may be lowered by OpenAiCompatMaxTokens, for example to 140 on Groq, and the
                    // timeout is 8 s.
                    string c = CallOpenAiCompatibleSync("", cleanTurns, LlmModel, 400, 8000);
                    return string.IsNullOrEmpty(c) ? rawTranscript : c.Trim();
                }
                catch { return rawTranscript; }
            }

            // An empty Model setting falls back to a Haiku model name.
            var reqObj = new Dictionary<string, object>
            {
                { "model", string.IsNullOrEmpty(Model) ? "claude-haiku-4-5" : Model },
                { "max_tokens", 400 },
                { "messages", cleanMessages }
            };
            string requestJson = MinimalJson.Serialize(reqObj);
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            try { System.Net.ServicePointManager.Expect100Continue = false; } catch { }
            try { System.Net.ServicePointManager.UseNagleAlgorithm = false; } catch { }
            var webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                "https://api.anthropic.com/v1/messages");
            webReq.Method = "POST";
            webReq.ContentType = "application/json";
            webReq.Headers.Add("x-api-key", AnthropicApiKey);
            webReq.Headers.Add("anthropic-version", "2023-06-01");
            // These 8 s limits are not caught here, so timeouts and HTTP errors propagate to the
            // caller, which keeps the raw text.
            webReq.Timeout = 8000;
            webReq.ReadWriteTimeout = 8000;
            webReq.KeepAlive = true;
            webReq.AllowAutoRedirect = false;
            try { webReq.ServicePoint.Expect100Continue = false; } catch { }
            try { webReq.ServicePoint.UseNagleAlgorithm = false; } catch { }
            byte[] payload = Encoding.UTF8.GetBytes(requestJson);
            webReq.ContentLength = payload.Length;
            using (var reqStream = webReq.GetRequestStream())
                reqStream.Write(payload, 0, payload.Length);
            string respJson;
            using (var webResp = (System.Net.HttpWebResponse)webReq.GetResponse())
            using (var reader = new StreamReader(webResp.GetResponseStream()))
                respJson = reader.ReadToEnd();

            string cleaned = MinimalJson.ExtractAnthropicResponseText(respJson) ?? "";
            cleaned = (cleaned ?? "").Trim();
            // Strips one layer of matching double quotes and then one of single quotes, in case
            // the model wrapped its answer.
            if (cleaned.Length >= 2 && cleaned[0] == '"' && cleaned[cleaned.Length - 1] == '"')
                cleaned = cleaned.Substring(1, cleaned.Length - 2).Trim();
            if (cleaned.Length >= 2 && cleaned[0] == '\'' && cleaned[cleaned.Length - 1] == '\'')
                cleaned = cleaned.Substring(1, cleaned.Length - 2).Trim();

            // A reply more than four times the raw length is treated as the model rambling and
            // discarded, for example anything over 80 characters for a 20-character transcript.
            if (cleaned.Length > rawTranscript.Length * 4) return rawTranscript;
            // A short reply (under 80 characters) containing "transcript" and a colon looks like a
            // label or an echo of the prompt, so the raw text is used instead.
            if (cleaned.IndexOf("transcript", StringComparison.OrdinalIgnoreCase) >= 0 &&
                cleaned.IndexOf(":", StringComparison.Ordinal) >= 0 && cleaned.Length < 80)
            {
                return rawTranscript;
            }
            return cleaned;
        }

        // ---------------- Provider helpers (BYOK / premium) ----------------

        private static bool IsGeminiOpenAiCompat(string model)
        {
            // Gemini is recognized by the base URL host or a "gemini-" model prefix, and a null
            // model falls back to LlmModel.
            string baseUrl = (LlmBaseUrl ?? "").Trim().ToLowerInvariant();
            string m = (model ?? LlmModel ?? "").Trim().ToLowerInvariant();
            return baseUrl.Contains("generativelanguage.googleapis.com") || m.StartsWith("gemini-");
        }

        private static bool IsGroqOpenAiCompat(string model)
        {
            // Groq is recognized by the base URL alone; the model name plays no part.
            string baseUrl = (LlmBaseUrl ?? "").Trim().ToLowerInvariant();
            return baseUrl.Contains("api.groq.com") || baseUrl.Contains("groq.com/openai");
        }

        // Provider-specific output token caps (Groq's free tier has a small
        // tokens-per-minute window).
        private static int OpenAiCompatMaxTokens(string model, int requested)
        {
            try
            {
                // A request of 0 or less defaults to 120, and the result is clamped between 64 and
                // the provider cap. On Groq, 500 becomes 140; 30 becomes 64 anywhere; 200 stays
                // 200 on other providers.
                int want = requested > 0 ? requested : 120;
                if (IsGroqOpenAiCompat(model)) return Math.Max(64, Math.Min(want, 140));
                if (IsGeminiOpenAiCompat(model)) return Math.Max(64, Math.Min(want, 160));
                return Math.Max(64, Math.Min(want, 400));
            }
            catch { return Math.Max(48, Math.Min(requested > 0 ? requested : 96, 160)); }
        }

        // Provider-specific system prompt size caps.
        private static int OpenAiCompatSystemCharLimit(string model)
        {
            try
            {
                // Groq and Gemini get smaller system-prompt budgets than other endpoints; the
                // catch value applies only if detection throws.
                if (IsGroqOpenAiCompat(model)) return 4600;
                if (IsGeminiOpenAiCompat(model)) return 2600;
                return 5000;
            }
            catch { return 1800; }
        }

        private static int OpenAiCompatMessageCharLimit(string model)
        {
            try
            {
                // Per-message content budgets. CompactOpenAiMessage never trims below 120
                // characters whatever limit is passed in.
                if (IsGroqOpenAiCompat(model)) return 360;
                if (IsGeminiOpenAiCompat(model)) return 360;
                return 700;
            }
            catch { return 220; }
        }

        private static int OpenAiCompatHistoryTurnLimit(string model)
        {
            try
            {
                // The configured turn count is forced to at least 1. Groq then clamps it between 2
                // and 3, so a setting of 1 becomes 2 and a setting of 10 becomes 3.
                int configured = Math.Max(1, LlmCompactHistoryTurns);
                if (IsGroqOpenAiCompat(model)) return Math.Max(2, Math.Min(configured, 3));
                return configured;
            }
            catch { return 2; }
        }

        // JSON response_format only on providers/models known to accept it.
        private static bool SupportsJsonResponseFormat(string model)
        {
            try
            {
                // Adds JSON mode only for Gemini, OpenAI or gpt- models, and on Groq only for the
                // listed model-name prefixes; any other combination returns false.
                string baseUrl = (LlmBaseUrl ?? "").Trim().ToLowerInvariant();
                string m = (model ?? LlmModel ?? "").Trim().ToLowerInvariant();
                if (baseUrl.Contains("generativelanguage.googleapis.com") || m.StartsWith("gemini-"))
                    return true;
                if (baseUrl.Contains("api.openai.com") || m.StartsWith("gpt-"))
                    return true;
                if (baseUrl.Contains("api.groq.com") || baseUrl.Contains("groq.com/openai"))
                {
                    if (m.StartsWith("llama-") || m.StartsWith("meta-llama/")) return true;
                    if (m.StartsWith("groq/compound")) return true;
                    if (m.StartsWith("openai/gpt-oss-")) return true;
                    if (m.StartsWith("qwen/")) return true;
                }
                return false;
            }
            catch { return false; }
        }

        // OpenAI Chat Completions wire format.
        public static string CallOpenAiCompatibleSync(string systemText, List<Dictionary<string, object>> turns, string model, int maxTokens, int timeoutMs)
        {
            // Provider-aware prompt budget.
            bool groq = IsGroqOpenAiCompat(model);
            // All four budgets come from the same model argument, so Groq and Gemini requests get
            // tighter caps than other endpoints.
            int outTokens = OpenAiCompatMaxTokens(model, maxTokens);
            int sysLimit = OpenAiCompatSystemCharLimit(model);
            int msgLimit = OpenAiCompatMessageCharLimit(model);
            int historyLimit = OpenAiCompatHistoryTurnLimit(model);
            // The system text is cut to the provider's budget, and one that is empty after
            // trimming is left out entirely.
            string sys = TrimForPrompt(systemText ?? "", sysLimit);

            var messages = new List<object>();
            if (!string.IsNullOrWhiteSpace(sys))
                messages.Add(new Dictionary<string, object> { { "role", "system" }, { "content", sys } });

            int msgChars = 0;
            if (turns != null)
            {
                int start = 0;
                // History is cut to the last historyLimit turns only when LlmCompactPrompt is on,
                // so 7 turns with a limit of 3 start at index 4. Each kept turn is reduced to role
                // and content and trimmed to msgLimit.
                if (LlmCompactPrompt && turns.Count > historyLimit)
                    start = Math.Max(0, turns.Count - historyLimit);
                for (int fi = start; fi < turns.Count; fi++)
                {
                    var compact = CompactOpenAiMessage(turns[fi], msgLimit);
                    try { object c; if (compact.TryGetValue("content", out c) && c != null) msgChars += c.ToString().Length; } catch { }
                    messages.Add(compact);
                }
            }

            // The logged msgCount leaves out the system message, so it counts history turns only.
            try { OtbConvoLog.Log("LlmCompat.requestBudget", "groq=" + groq + " model=" + (string.IsNullOrEmpty(model) ? "(default)" : model) + " sysChars=" + sys.Length + " msgCount=" + Math.Max(0, messages.Count - (string.IsNullOrWhiteSpace(sys) ? 0 : 1)) + " msgChars=" + msgChars + " maxTokens=" + outTokens); } catch { }

            // An empty model name falls back to a gpt-4o-mini default.
            var req = new Dictionary<string, object>
            {
                { "model", string.IsNullOrEmpty(model) ? "gpt-4o-mini" : model },
                { "max_tokens", outTokens },
                { "messages", messages }
            };
            // JSON mode only on providers known to support response_format.
            if (LlmJsonMode && SupportsJsonResponseFormat(model))
            {
                req["response_format"] = new Dictionary<string, object> { { "type", "json_object" } };
            }
            // A reasoning effort of "default" or "auto" (in any case) sends no field. An empty
            // setting on Gemini becomes "none", and any other value is passed through unchanged.
            string reasoning = (LlmReasoningEffort ?? "").Trim();
            if (string.IsNullOrEmpty(reasoning) && IsGeminiOpenAiCompat(model))
                reasoning = "none"; // Gemini: reasoning off by default for fast replies
            if (!string.IsNullOrEmpty(reasoning) &&
                !string.Equals(reasoning, "default", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(reasoning, "auto", StringComparison.OrdinalIgnoreCase))
            {
                req["reasoning_effort"] = reasoning;
            }

            string requestJson = MinimalJson.Serialize(req);
            string baseUrl = (LlmBaseUrl ?? "").Trim();
            if (baseUrl.Length > 0 && !baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                baseUrl = "https://" + baseUrl;
            string url = baseUrl.TrimEnd('/') + "/chat/completions";
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                throw new Exception("LLM_BASE_URL looks malformed: \"" + LlmBaseUrl + "\". In OnTheBlock.ini write it without https://, e.g. api.groq.com/openai/v1");

            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            try { System.Net.ServicePointManager.Expect100Continue = false; } catch { }
            try { System.Net.ServicePointManager.UseNagleAlgorithm = false; } catch { }
            var webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            webReq.Method = "POST";
            webReq.ContentType = "application/json";
            webReq.Headers.Add("Authorization", "Bearer " + LlmApiKey);
            // The caller's timeout covers both the connection and the stream reads.
            webReq.Timeout = timeoutMs;
            webReq.ReadWriteTimeout = timeoutMs;
            webReq.KeepAlive = true;
            webReq.AllowAutoRedirect = false;
            try { webReq.ServicePoint.Expect100Continue = false; } catch { }
            try { webReq.ServicePoint.UseNagleAlgorithm = false; } catch { }
            byte[] payload = Encoding.UTF8.GetBytes(requestJson);
            webReq.ContentLength = payload.Length;
            using (var reqStream = webReq.GetRequestStream())
                reqStream.Write(payload, 0, payload.Length);
            string respJson;
            try
            {
                using (var webResp = (System.Net.HttpWebResponse)webReq.GetResponse())
                using (var reader = new StreamReader(webResp.GetResponseStream()))
                    respJson = reader.ReadToEnd();
            }
            catch (System.Net.WebException wex)
            {
                // On an HTTP error, reads the status and body from the error response when there
                // is one. The status stays 0 when there is no response, for example on a timeout
                // or DNS failure.
                string body = "";
                int statusCode = 0;
                try
                {
                    var hr = wex.Response as System.Net.HttpWebResponse;
                    if (hr != null)
                    {
                        statusCode = (int)hr.StatusCode;
                        using (var s = hr.GetResponseStream())
                        using (var r = new StreamReader(s)) body = r.ReadToEnd() ?? "";
                    }
                }
                catch { }
                // The body is cut to 200 characters plus "..." for the log and for user-facing
                // messages.
                string info = body.Length > 200 ? body.Substring(0, 200) + "..." : body;
                try { OtbCrashTrail.Log("LlmCompat.error", "status=" + statusCode + " body=" + info); } catch { }
                bool hugeRequest = (body ?? "").IndexOf("request too large", StringComparison.OrdinalIgnoreCase) >= 0
                    || (body ?? "").IndexOf("tokens per minute", StringComparison.OrdinalIgnoreCase) >= 0
                    || (body ?? "").IndexOf("rate_limit_exceeded", StringComparison.OrdinalIgnoreCase) >= 0;
                // Statuses are matched in order: 401/403 for the key, then 413 or a size or rate
                // wording in the body, then 429, 404, 402, any 5xx, then 400, and otherwise the
                // body or the exception text. So a 429 whose body mentions rate_limit_exceeded
                // gets the token-window message.
                string msg = (statusCode == 401 || statusCode == 403) ? "Invalid LLM_API_KEY for your LLM_BASE_URL - check it"
                    : (statusCode == 413 || hugeRequest) ? "Groq token window hit - OnTheBlock capped the prompt; wait 10 seconds and talk again"
                    : (statusCode == 429) ? "LLM provider rate limited (429) - wait a few seconds"
                    : (statusCode == 404) ? "LLM endpoint 404 - check LLM_BASE_URL (usually ends at /v1): " + info
                    : (statusCode == 402) ? "LLM provider out of credits/quota"
                    : (statusCode >= 500) ? "LLM server error " + statusCode + " - try again"
                    : (statusCode == 400) ? "LLM 400 bad request - model name or context issue: " + info
                    : string.IsNullOrEmpty(body) ? wex.Message : info;
                // Only WebException is translated into a readable message; other exceptions
                // propagate unchanged.
                throw new Exception(msg);
            }
            return MinimalJson.ExtractOpenAiResponseText(respJson) ?? "";
        }

        private static Dictionary<string, object> CompactOpenAiMessage(Dictionary<string, object> msg, int maxChars)
        {
            try
            {
                // A null message becomes an empty user turn and a missing role defaults to "user".
                // Keys other than role and content are dropped, and content is never trimmed below
                // 120 characters.
                if (msg == null) return new Dictionary<string, object> { { "role", "user" }, { "content", "" } };
                string role = "user";
                string content = "";
                try { object r; if (msg.TryGetValue("role", out r) && r != null) role = r.ToString(); } catch { }
                try { object c; if (msg.TryGetValue("content", out c) && c != null) content = c.ToString(); } catch { }
                content = TrimForPrompt(content, Math.Max(120, maxChars));
                return new Dictionary<string, object> { { "role", role }, { "content", content } };
            }
            catch
            {
                return new Dictionary<string, object> { { "role", "user" }, { "content", "" } };
            }
        }

        private static string TrimForPrompt(string text, int maxChars)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return "";
                string s = text.Trim();
                // Null or whitespace gives an empty string. A maxChars of zero or less means no
                // limit, so the trimmed text is returned whole.
                if (maxChars <= 0 || s.Length <= maxChars) return s;
                // Keep a short opening and a longer ending (the latest content).
                int tail = Math.Max(400, (int)(maxChars * 0.62));
                // With maxChars 700, tail = max(400, 434) = 434 and head = max(200, 218) = 218. A
                // 1000-character text then becomes its first 218 characters, the marker and its
                // last 434. When head + tail + 48 reaches the text length, a plain prefix of
                // maxChars is returned instead.
                int head = Math.Max(200, maxChars - tail - 48);
                if (head + tail + 48 >= s.Length) return s.Substring(0, maxChars);
                return s.Substring(0, head).TrimEnd() + "\n...[context trimmed for fast BYOK model]...\n" + s.Substring(s.Length - tail).TrimStart();
            }
            catch { return text == null || text.Length <= maxChars ? (text ?? "") : text.Substring(0, Math.Max(0, maxChars)); }
        }
    }
}
