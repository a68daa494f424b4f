/*
 * Adds a visual description to NPC dialogue when the player's line reads like a question about
 * something on screen. ShouldAnalyze matches the padded lower-case text against fixed cue phrases,
 * and CaptureIfNeeded limits captures to one per MinIntervalMs and gets an image path from
 * OtbPhotoCapture. AnalyzeCapturedFrameSync sends that image, the question and raycast metadata to
 * the chat-completions endpoint and wraps the reply as a prompt block. Static fields hold the
 * settings read by LoadFromIni and the last question and answer reused for 12 seconds. Every
 * failure returns an empty string, meaning no visual context.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using GTA.Math;

namespace RaldaLia
{
    internal static class OtbVisionPerception
    {
        /// <summary>
        /// Defaults until LoadFromIni runs; TimeoutMs sets both the request timeout and the
        /// read/write timeout.
        /// </summary>
        public static bool Enabled = true;
        public static string Model = "gpt-4o-mini";
        public static int TimeoutMs = 6500;
        public static int MinIntervalMs = 3500;
        /// <summary>
        /// Cache for the last successful answer and its tick time; _lastCaptureAt stays 0 until the
        /// first capture.
        /// </summary>
        private static string _lastQuestion = "";
        private static string _lastContext = "";
        private static int _lastCaptureAt = 0;
        private static int _lastContextAt = 0;

        /// <summary>
        /// Each key is read in its own try, so one bad value keeps only that setting's default.
        /// Timeout is clamped to 2500–12000 ms and interval to 1500–15000 ms; a timeout of 20000
        /// becomes 12000. A null model keeps the current one.
        /// </summary>
        public static void LoadFromIni(GTA.ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("AI_VISION", "ENABLED", true); } catch { }
            try { Model = (ini.GetValue<string>("AI_VISION", "MODEL", Model) ?? Model).Trim(); } catch { }
            try { TimeoutMs = Math.Max(2500, Math.Min(12000, ini.GetValue<int>("AI_VISION", "TIMEOUT_MS", TimeoutMs))); } catch { }
            try { MinIntervalMs = Math.Max(1500, Math.Min(15000, ini.GetValue<int>("AI_VISION", "MIN_INTERVAL_MS", MinIntervalMs))); } catch { }
        }

        public static bool ShouldAnalyze(string playerText)
        {
            if (!Enabled) return false;
            if (string.IsNullOrWhiteSpace(playerText)) return false;
            // Without a key no request could be made, so no frame is captured either.
            try { if (string.IsNullOrWhiteSpace(PremiumLiveDialog.OpenAiApiKey)) return false; }
            catch { return false; }

            // Padding with spaces lets cues match at the start or end and blocks matches inside
            // words: "oversee that" has no space before "see", so " see that" does not match.
            string t = " " + playerText.Trim().ToLowerInvariant() + " ";
            string[] visualCues = new string[] {
                " look at ", " look right there", " see that", " see this", " what is that",
                " what's that", " whats that", " what am i looking at", " what are we looking at", " read that",
                " read this", " what does that say", " what does it say", " what does this say",
                " what kind of car", " what car is that", " what color", " what colour",
                " what is on the wall", " what's on the wall", " whats on the wall",
                " that picture", " this picture", " that poster", " this poster", " that sign", " this sign",
                " that bench", " this bench", " over there", " right there"};
            foreach (string cue in visualCues) if (t.Contains(cue)) return true;
            return false;
        }

        public static string CaptureIfNeeded(string playerText)
        {
            if (!ShouldAnalyze(playerText)) return "";
            try
            {
                int now = Environment.TickCount;
                // Unchecked int subtraction keeps the interval test correct when TickCount wraps.
                // The stamp is set before capturing, so a failed capture still starts the
                // interval.
                if (_lastCaptureAt != 0 && now - _lastCaptureAt < MinIntervalMs) return "";
                _lastCaptureAt = now;
                return OtbPhotoCapture.CaptureFrameForVision();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns an empty string when disabled, the file is missing, there is no key, the file is
        /// empty, the reply is empty or any error occurs.
        /// </summary>
        public static string AnalyzeCapturedFrameSync(string imagePath, string playerText, string lookAtDescription, string lookAtTag)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return "";
            string key = "";
            try { key = PremiumLiveDialog.OpenAiApiKey ?? ""; } catch { }
            if (string.IsNullOrWhiteSpace(key)) return "";

            try
            {
                string q = (playerText ?? "").Trim();
                // The same question within 12 s of the last answer reuses the previous answer
                // instead of sending the new frame again.
                if (!string.IsNullOrEmpty(_lastContext) && string.Equals(_lastQuestion, q, StringComparison.OrdinalIgnoreCase) && (Environment.TickCount - _lastContextAt) < 12000)
                {
                    return _lastContext;
                }

                // The whole file is read into memory and sent as a base64 data URL labelled as
                // JPEG, with low detail.
                byte[] bytes = File.ReadAllBytes(imagePath);
                if (bytes.Length == 0) return "";
                string b64 = Convert.ToBase64String(bytes);

                string meta = "";
                if (!string.IsNullOrWhiteSpace(lookAtDescription))
                {
                    // A non-blank tag puts the description in parentheses, so tag "car" with "red
                    // sedan" gives "car (red sedan)"; a blank tag uses the description alone.
                    meta = "Game metadata: the player's camera raycast is pointed at " + (string.IsNullOrWhiteSpace(lookAtTag) ? lookAtDescription : lookAtTag + " (" + lookAtDescription + ")") + ". Use this metadata for GTA entity identity/color/model if the screenshot is ambiguous.";
                }
                string userText = "Player asked the NPC: \"" + q + "\"\n" + meta + "\nDescribe only visible facts that help this NPC answer. If text/signage is legible, read it exactly. If it is not legible, say it is not clear enough instead of inventing exact wording. Keep it to 1-3 short sentences.";
                var userContent = new List<object>
                {
                    new Dictionary<string, object> { { "type", "text" }, { "text", userText } },
                    new Dictionary<string, object>
                    {
                        { "type", "image_url" },
                        { "image_url", new Dictionary<string, object> {
                            { "url", "data:image/jpeg;base64," + b64 },
                            { "detail", "low" }
                        } }
                    }
                };
                var messages = new List<object>
                {
                    new Dictionary<string, object> { { "role", "system" }, { "content", "You are a visual perception layer for a GTA V NPC. Return factual visual observations only. No roleplay, no safety lecture, no guesses beyond visible evidence." } },
                    new Dictionary<string, object> { { "role", "user" }, { "content", userContent } }
                };
                // A blank Model falls back to the default name; max_tokens 180 bounds the reply
                // length.
                var req = new Dictionary<string, object> { { "model", string.IsNullOrWhiteSpace(Model) ? "gpt-4o-mini" : Model }, { "max_tokens", 180 }, { "messages", messages } };
                string body = MinimalJson.Serialize(req);
                // These ServicePointManager settings apply to the whole process; the OR adds TLS
                // 1.2 without dropping protocols already enabled.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                try { ServicePointManager.Expect100Continue = false; } catch { }
                try { ServicePointManager.UseNagleAlgorithm = false; } catch { }
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create("https://api.openai.com/v1/chat/completions");
                http.Method = "POST";
                http.ContentType = "application/json";
                http.Headers.Add("Authorization", "Bearer " + key);
                http.Timeout = TimeoutMs;
                http.ReadWriteTimeout = TimeoutMs;
                http.KeepAlive = true;
                try { http.ServicePoint.Expect100Continue = false; } catch { }
                try { http.ServicePoint.UseNagleAlgorithm = false; } catch { }
                byte[] payload = Encoding.UTF8.GetBytes(body);
                // ContentLength is the UTF-8 byte count, which differs from the string length for
                // non-ASCII text.
                http.ContentLength = payload.Length;
                using (Stream rs = http.GetRequestStream()) rs.Write(payload, 0, payload.Length);
                string resp;
                using (HttpWebResponse r = (HttpWebResponse)http.GetResponse())
                using (StreamReader sr = new StreamReader(r.GetResponseStream())) resp = sr.ReadToEnd();
                string txt = (MinimalJson.ExtractOpenAiResponseText(resp) ?? "").Trim();
                if (string.IsNullOrWhiteSpace(txt)) return "";
                // The reply is capped at 900 characters before wrapping.
                if (txt.Length > 900) txt = txt.Substring(0, 900);
                // The block starts with a newline so it can be appended to a prompt, and this
                // wrapped text is what the cache returns.
                string ctx = "\n=== AI VISION SNAPSHOT (what you can see right now) ===\nThe player asked a visual question. Treat these as your own current visual observations. Answer naturally from them; do not mention screenshots, AI, APIs, or vision systems.\n- " + txt + "\n";
                // The cache is updated only on success, so a failed request leaves the earlier
                // answer reusable.
                _lastQuestion = q;
                _lastContext = ctx;
                _lastContextAt = Environment.TickCount;
                try { OtbCrashTrail.Log("Vision.ai.ok", "chars=" + txt.Length); } catch { }
                return ctx;
            }
            catch (WebException wex)
            {
                // Reads the server's error body if there is one and logs at most 180 characters of
                // it, or the exception message when there is none.
                string body = "";
                try
                {
                    if (wex.Response != null) using (Stream s = wex.Response.GetResponseStream()) using (StreamReader sr = new StreamReader(s)) body = sr.ReadToEnd() ?? "";
                }
                catch { }
                string msg = string.IsNullOrEmpty(body) ? wex.Message : body;
                if (msg.Length > 180) msg = msg.Substring(0, 180);
                try { OtbCrashTrail.Log("Vision.ai.webex", msg); } catch { }
                return "";
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Vision.ai.ex", ex.Message); } catch { }
                return "";
            }
        }
    }
}
