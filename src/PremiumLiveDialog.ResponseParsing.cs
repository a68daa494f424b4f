/*
 * Parses model replies for the conversation dialog. It pulls text fragments out of streamed event
 * lines and reads single string or integer fields out of JSON text by plain index scanning rather
 * than a full parser. It recovers the NPC's "speech" value whether that value is complete,
 * truncated, wrapped in a code fence or sent as bare prose. Keyword matchers run over lowercased,
 * space-padded player or NPC text and feed two bridges that can rewrite the action label and other
 * caller values through ref parameters. One bridge recovers a disclosed NPC name and stores it on
 * the NPC record; the other maps player phrases to ride, phone, date or go-home actions. Most
 * methods swallow exceptions and return "", null, -1 or false, so callers must read those results
 * as "not found".
 */
using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using GTA.UI;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>Incremental text deltas from streamed event lines.</summary>
        private static string ExtractStreamingTextDelta(string payload)
        {
            // The "text" field is tried before "partial_json", so a line holding both yields only
            // the text. A line with neither, or one that throws while parsing, gives "".
            try
            {
                // The key is matched by name anywhere in the line, not by its path inside the
                // JSON, so the first "text" key found wins.
                string t = ExtractJsonStringFieldLoose(payload, "text");
                if (!string.IsNullOrEmpty(t)) return t;
                // Anthropic streams tool input inside content_block_delta.delta.partial_json.
                string pj = ExtractJsonStringFieldLoose(payload, "partial_json");
                if (!string.IsNullOrEmpty(pj)) return pj;
                return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Rebuilds a whole streamed reply from a raw event dump. It walks the dump one line at a
        /// time and appends each line's delta fragment in order.
        /// </summary>
        private static string ExtractAnthropicStreamTextFromEvents(string rawEvents)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawEvents)) return "";
                StringBuilder sb = new StringBuilder();
                int pos = 0;
                while (pos < rawEvents.Length)
                {
                    int nl = rawEvents.IndexOf('\n', pos);
                    // The last line may have no trailing newline, so it runs to the end of the
                    // string. A '\r' left before '\n' stays in the line, which does no harm
                    // because only the quoted field value is read.
                    string line = nl >= 0 ? rawEvents.Substring(pos, nl - pos) : rawEvents.Substring(pos);
                    // Moving past the newline, or to Length when there is none, is what ends the
                    // loop.
                    pos = nl >= 0 ? nl + 1 : rawEvents.Length;
                    // Only lines that mention a content block start or delta can add text. For
                    // example, a line ending in "delta":{"type":"text_delta","text":"Hi"}}
                    // contributes "Hi".
                    if (line.IndexOf("content_block_delta", StringComparison.Ordinal) < 0 &&
                        line.IndexOf("content_block_start", StringComparison.Ordinal) < 0)
                        continue;
                    string frag = ExtractStreamingTextDelta(line);
                    if (!string.IsNullOrEmpty(frag)) sb.Append(frag);
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>Find <c>"fieldName":"value"</c> and return unescaped value.</summary>
        private static string ExtractJsonStringFieldLoose(string json, string fieldName)
        {
            // Finds the first quoted occurrence of the key, then the next colon, skips whitespace
            // and requires an opening quote. It returns "" when the value is a number, object,
            // literal or missing. For example, {"text": "a\"b"} gives a"b.
            try
            {
                if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(fieldName)) return "";
                string search = "\"" + fieldName + "\"";
                int idx = json.IndexOf(search, StringComparison.Ordinal);
                if (idx < 0) return "";
                // The colon is searched for from the end of the key, so anything between the key
                // and the colon is skipped over.
                int colon = json.IndexOf(':', idx + search.Length);
                if (colon < 0) return "";
                int pos = colon + 1;
                while (pos < json.Length && char.IsWhiteSpace(json[pos])) pos++;
                if (pos >= json.Length || json[pos] != '"') return "";
                pos++;
                StringBuilder sb = new StringBuilder();
                // Reads until an unescaped closing quote. If the input ends first, the text
                // decoded so far is returned at the end, so a truncated value comes back partial
                // rather than as "".
                while (pos < json.Length)
                {
                    char c = json[pos++];
                    if (c == '"') return sb.ToString();
                    // A backslash that is the very last character fails the length check and is
                    // appended as itself by the else branch.
                    if (c == '\\' && pos < json.Length)
                    {
                        char e = json[pos++];
                        switch (e)
                        {
                            case '"':  sb.Append('"');  break;
                            case '\\': sb.Append('\\'); break;
                            case '/':  sb.Append('/');  break;
                            case 'n':  sb.Append('\n'); break;
                            case 'r':  sb.Append('\r'); break;
                            case 't':  sb.Append('\t'); break;
                            // Four hex digits become one UTF-16 char, so a surrogate pair arrives
                            // as two escapes and is appended as two chars. If fewer than four
                            // characters remain or the hex fails to parse, nothing is appended and
                            // the following characters are read as ordinary text.
                            case 'u':
                                if (pos + 4 <= json.Length)
                                {
                                    string hex = json.Substring(pos, 4);
                                    int code;
                                    if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code))
                                    {
                                        sb.Append((char)code);
                                        pos += 4;
                                    }
                                }
                                break;
                            // Any other escaped character, such as b or f, is kept as just that
                            // letter.
                            default:   sb.Append(e); break;
                        }
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>Anthropic message_start.usage fields (diagnostic only).</summary>
        private static void LogAnthropicCacheUsage(string payload)
        {
            try
            {
                // Returns early unless a cache counter key is present, so only payloads that carry
                // usage data get logged. Any counter that is missing shows as -1 in the log line.
                if (string.IsNullOrEmpty(payload)) return;
                if (payload.IndexOf("cache_read_input_tokens", StringComparison.Ordinal) < 0 &&
                    payload.IndexOf("cache_creation_input_tokens", StringComparison.Ordinal) < 0)
                    return;
                int cacheRead = ExtractJsonIntLoose(payload, "cache_read_input_tokens");
                int cacheCreate = ExtractJsonIntLoose(payload, "cache_creation_input_tokens");
                // The search includes the leading quote, so "input_tokens" cannot match inside
                // "cache_read_input_tokens", where an underscore comes before the name.
                int inputTok = ExtractJsonIntLoose(payload, "input_tokens");
                int outTok = ExtractJsonIntLoose(payload, "output_tokens");
                // Logging failures are caught here on their own so they never escape this method.
                try { OtbConvoLog.Log("HTTP.anthropic.cache", "read=" + cacheRead + " create=" + cacheCreate + " input=" + inputTok + " output=" + outTok); }
                catch { }
            }
            catch { }
        }

        /// <summary>First integer after "key": in JSON text.</summary>
        private static int ExtractJsonIntLoose(string json, string key)
        {
            try
            {
                // Reads only unsigned digits right after the colon. A leading '-', a quoted number
                // or a value too large for int all give -1. For example, "output_tokens": 42,
                // gives 42.
                if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return -1;
                string search = "\"" + key + "\"";
                int idx = json.IndexOf(search, StringComparison.Ordinal);
                if (idx < 0) return -1;
                int colon = json.IndexOf(':', idx + search.Length);
                if (colon < 0) return -1;
                int pos = colon + 1;
                while (pos < json.Length && char.IsWhiteSpace(json[pos])) pos++;
                int start = pos;
                while (pos < json.Length && char.IsDigit(json[pos])) pos++;
                if (pos <= start) return -1;
                int n;
                if (int.TryParse(json.Substring(start, pos - start), out n)) return n;
            }
            catch { }
            return -1;
        }

        /// <summary>Complete <c>"speech"</c> JSON string (closing quote present only).</summary>
        private static string ExtractCompletedSpeech(string accumulated)
        {
            // Returns null rather than "" when nothing is found. A null input throws inside the
            // try and also ends as null. A value is returned only once its closing quote is
            // present, so truncated text gives null.
            try
            {
                int speechKeyIdx = accumulated.IndexOf("\"speech\"", StringComparison.Ordinal);
                if (speechKeyIdx < 0) return null;
                int colonIdx = accumulated.IndexOf(':', speechKeyIdx);
                if (colonIdx < 0) return null;
                int quoteStart = accumulated.IndexOf('"', colonIdx + 1);
                if (quoteStart < 0) return null;

                StringBuilder sb = new StringBuilder();
                int pos = quoteStart + 1;
                while (pos < accumulated.Length)
                {
                    char ch = accumulated[pos];
                    if (ch == '\\' && pos + 1 < accumulated.Length)
                    {
                        char esc = accumulated[pos + 1];
                        switch (esc)
                        {
                            case '"':  sb.Append('"');  break;
                            case '\\': sb.Append('\\'); break;
                            case 'n':  sb.Append('\n'); break;
                            case 'r':  sb.Append('\r'); break;
                            case 't':  sb.Append('\t'); break;
                            case '/':  sb.Append('/');  break;
                            default:   sb.Append(esc);  break;
                        }
                        pos += 2;
                        continue;
                    }
                    if (ch == '"') return sb.ToString();
                    sb.Append(ch);
                    pos++;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Partial speech while streaming (trimmed back to the last full sentence).</summary>
        private static string ExtractLenientSpeech(string accumulated)
        {
            try
            {
                // Uses the same scan as ExtractCompletedSpeech, but it stops at a closing quote or
                // at the end of the text, so a value that is still streaming is also returned.
                // Absent or blank speech gives "".
                if (string.IsNullOrWhiteSpace(accumulated)) return "";
                int speechKeyIdx = accumulated.IndexOf("\"speech\"", StringComparison.Ordinal);
                if (speechKeyIdx < 0) return "";
                int colonIdx = accumulated.IndexOf(':', speechKeyIdx);
                if (colonIdx < 0) return "";
                int quoteStart = accumulated.IndexOf('"', colonIdx + 1);
                if (quoteStart < 0) return "";

                StringBuilder sb = new StringBuilder();
                int pos = quoteStart + 1;
                while (pos < accumulated.Length)
                {
                    char ch = accumulated[pos];
                    if (ch == '\\' && pos + 1 < accumulated.Length)
                    {
                        char esc = accumulated[pos + 1];
                        switch (esc)
                        {
                            case '"':  sb.Append('"');  break;
                            case '\\': sb.Append('\\'); break;
                            case 'n':  sb.Append('\n'); break;
                            case 'r':  sb.Append('\r'); break;
                            case 't':  sb.Append('\t'); break;
                            case '/':  sb.Append('/');  break;
                            default:   sb.Append(esc);  break;
                        }
                        pos += 2;
                        continue;
                    }
                    if (ch == '"') break;
                    sb.Append(ch);
                    pos++;
                }

                string s = sb.ToString().Trim();
                if (string.IsNullOrWhiteSpace(s)) return "";
                // Avoid showing half-sentence JSON starts like {"speech":"hey baby — that's gonna be m
                int punct = Math.Max(s.LastIndexOf('.'), Math.Max(s.LastIndexOf('!'), s.LastIndexOf('?')));
                if (punct >= 12) s = s.Substring(0, punct + 1).Trim();
                else if (s.Length > 120)
                {
                    // With no late enough punctuation and more than 120 chars, the text is cut at
                    // the last space at or before index 120. This cut happens only when that space
                    // lies past index 40; otherwise the long text is returned uncut.
                    int sp = s.LastIndexOf(' ', Math.Min(s.Length - 1, 120));
                    if (sp > 40) s = s.Substring(0, sp).Trim();
                }
                return s;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Tries, in order, an exact speech value on the raw text, an exact value after stripping a
        /// code fence, a partial value, and finally the text as bare prose. The first non-blank
        /// result wins, and "" means nothing usable was found.
        /// </summary>
        private static string TrySalvageLooseSpeechResponse(string responseJson, int parsedKeyCount)
        {
            try
            {
                string trimmed = (responseJson ?? "").Trim();
                if (string.IsNullOrWhiteSpace(trimmed)) return "";

                string exact = ExtractCompletedSpeech(trimmed);
                if (!string.IsNullOrWhiteSpace(exact)) return exact.Trim();

                // For fenced replies, this drops the first line (the ``` line with any language
                // tag) and everything from the last ```. For example,
                // ```json\n{"speech":"Yo"}\n``` leaves {"speech":"Yo"}.
                if (trimmed.StartsWith("```", StringComparison.Ordinal))
                {
                    int nl = trimmed.IndexOf('\n');
                    if (nl >= 0) trimmed = trimmed.Substring(nl + 1).Trim();
                    int fence = trimmed.LastIndexOf("```", StringComparison.Ordinal);
                    if (fence >= 0) trimmed = trimmed.Substring(0, fence).Trim();
                    exact = ExtractCompletedSpeech(trimmed);
                    if (!string.IsNullOrWhiteSpace(exact)) return exact.Trim();
                }

                // A partial value only comes back when a "speech" key exists, so text without that
                // key falls through to the bare-prose checks.
                string lenient = ExtractLenientSpeech(trimmed);
                if (!string.IsNullOrWhiteSpace(lenient)) return lenient.Trim();

                string outsideJson = trimmed.Trim();
                if (string.IsNullOrWhiteSpace(outsideJson)) return "";
                // Text that still looks like JSON after both speech extractions failed is rejected
                // instead of being shown as dialogue.
                if (outsideJson.StartsWith("{", StringComparison.Ordinal) || outsideJson.StartsWith("[", StringComparison.Ordinal)) return "";
                // Lines that start like stream events, log tags or error prefixes are rejected, so
                // protocol text never reaches the player.
                if (outsideJson.StartsWith("event:", StringComparison.OrdinalIgnoreCase)
                    || outsideJson.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                    || outsideJson.StartsWith("HTTP.", StringComparison.OrdinalIgnoreCase)
                    || outsideJson.StartsWith("error:", StringComparison.OrdinalIgnoreCase))
                    return "";
                // Rejects error bodies: an "error" key together with either a "message" key or the
                // word invalid.
                if (outsideJson.IndexOf("\"error\"", StringComparison.OrdinalIgnoreCase) >= 0
                    && (outsideJson.IndexOf("\"message\"", StringComparison.OrdinalIgnoreCase) >= 0
                        || outsideJson.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "";
                // The prefixes are removed in this order, so "assistant: speech: \"Hi\"" ends as
                // Hi once the quotes are stripped below.
                if (outsideJson.StartsWith("assistant:", StringComparison.OrdinalIgnoreCase))
                    outsideJson = outsideJson.Substring("assistant:".Length).Trim();
                if (outsideJson.StartsWith("speech:", StringComparison.OrdinalIgnoreCase))
                    outsideJson = outsideJson.Substring("speech:".Length).Trim();
                // Surrounding quotes are stripped first, and the JSON check is then repeated on
                // the unwrapped text.
                if (outsideJson.Length >= 2 && outsideJson[0] == '"' && outsideJson[outsideJson.Length - 1] == '"')
                    outsideJson = outsideJson.Substring(1, outsideJson.Length - 2).Trim();
                if (outsideJson.StartsWith("{", StringComparison.Ordinal) || outsideJson.StartsWith("[", StringComparison.Ordinal)) return "";
                // Requires at least one letter, so text made only of digits, punctuation or
                // symbols is rejected.
                bool hasLetter = false;
                for (int li = 0; li < outsideJson.Length; li++)
                {
                    if (char.IsLetter(outsideJson[li])) { hasLetter = true; break; }
                }
                if (!hasLetter) return "";
                return outsideJson;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Scans this ped's history from newest to oldest and returns the first "user" turn that
        /// has text. The role is compared case-sensitively. Any failure or missing history gives
        /// "".
        /// </summary>
        private static string LastUserTextFromHistory(int handle)
        {
            try
            {
                List<Turn> list;
                if (!historyByPed.TryGetValue(handle, out list) || list == null) return "";
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    Turn t = list[i];
                    if (t == null) continue;
                    if (t.Role == "user" && !string.IsNullOrWhiteSpace(t.Text)) return t.Text;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Trimmed and lowercased first, so "Refuse " matches. A null action becomes "" and is not
        /// a refusal.
        /// </summary>
        private static bool IsRefusalActionLabel(string action)
        {
            string a = (action ?? "").Trim().ToLowerInvariant();
            return a == "refuse" || a == "decline_service" || a == "refuse_act" || a == "walk_away"
                || a == "flee_area" || a == "attack";
        }

        /// <summary>Generic chat/deal buckets xAI/Groq sometimes spam (even when they meant go_place).</summary>
        private static bool IsGenericGroqActionLabel(string action, string serviceTier, int tipAmount, int agreedPrice)
        {
            string a = (action ?? "").Trim().ToLowerInvariant();
            // An accept_deal that carries a service tier, tip or agreed price is treated as a real
            // deal rather than a generic label. No other label looks at those values. An empty or
            // null action counts as generic.
            if (a == "accept_deal" && (!string.IsNullOrWhiteSpace(serviceTier) || tipAmount > 0 || agreedPrice > 0))
                return false;
            return string.IsNullOrEmpty(a) || a == "talk_only" || a == "negotiate" || a == "flirt"
                || a == "accept_deal" || a == "accept_offer" || a == "thank" || a == "show_respect";
        }

        /// <summary>Cheap check whether the NPC reply reads as a refusal.</summary>
        private static bool NpcSpeechLooksNegative(string speech)
        {
            try
            {
                // Padding with spaces lets markers such as " no " or " can't " match at the start
                // or end of a reply. For example, "No way" becomes " no way ", which starts with "
                // no ".
                string t = " " + (speech ?? "").Trim().ToLowerInvariant() + " ";
                // After padding, this is true only when the speech itself was empty or blank.
                if (string.IsNullOrWhiteSpace(t)) return false;
                if (t.StartsWith(" nah") || t.StartsWith(" no ") || t.StartsWith(" nope") || t.StartsWith(" hell no"))
                    return true;
                // Checked against the padded text, so markers that begin with a space only match
                // where a word begins.
                return HasAny(t, new[]
                {
                    " can't ", " cannot ", " wont ", " won't ", " ain't ", " not interested", " not giving", " not getting",
                    " not coming", " don't know you", " dont know you", " leave me", " get away", " back up",
                    " stop playing", " you tripping", " you trippin", " i got a man", " my boyfriend", " my husband"
                });
            }
            catch { return false; }
        }

        /// <summary>
        /// The phrases are lowercase, and the callers here pass lowercased, space-padded player
        /// text.
        /// </summary>
        private static bool LooksLikeRideIntent(string text)
        {
            return HasAny(text, new[] {
                "get in", "hop in", "jump in", "ride with me", "ride wit me", "come ride", "come with me", "come wit me",
                "come to my car", "come to my whip", "get in the car", "get in my car", "roll with me", "slide with me",
                "load up", "pull up with me", "let's go", "lets go", "we out", "we gone"
            });
        }

        private static bool LooksLikePhoneIntent(string text)
        {
            return HasAny(text, new[] {
                "your number", "phone number", "give me your number", "let me get your number", "can i get your number",
                "can i have your number", "drop your number", "save your number", "what's your number", "whats your number",
                "your digits", "your contact", "text you", "call you", "hit you up"
            });
        }

        private static bool LooksLikeDateIntent(string text)
        {
            return HasAny(text, new[] {
                "go on a date", "take you out", "take u out", "link up later", "meet up later", "see you later", "see u later",
                "go out sometime", "let's meet", "lets meet", "grab food", "grab a drink"
            });
        }

        private static bool LooksLikeHomeTogetherIntent(string text)
        {
            return HasAny(text, new[] {
                "come back to my place", "come to my place", "go back to my place", "go to my place", "come to my house", "come back to my house",
                "come to my crib", "come back to my crib", "come home with me", "go home with me", "take you home", "take me home",
                "come over", "your place or mine", "let's get out of here", "lets get out of here"
            });
        }

        private static bool LooksLikeNameIntent(string text)
        {
            return HasAny(text, new[] {
                "what's your name", "whats your name", "what is your name", "your name", "tell me your name", "who are you",
                "who you be", "what do they call you", "what they call you", "what should i call you", "what can i call you",
                "can i get your name", "let me get your name"
            });
        }

        /// <summary>
        /// Turns a raw fragment into at most two name words, or returns "". For example, "Ace,
        /// baby" is cut at " baby" to "Ace,", trimmed to "Ace", and returned as Ace.
        /// </summary>
        private static string NormalizeNpcNameCandidate(string raw)
        {
            try
            {
                string value = (raw ?? "").Trim();
                if (string.IsNullOrWhiteSpace(value)) return "";
                char[] trimChars = new[] { ' ', '\t', '\r', '\n', '"', '\'', '.', ',', '!', '?', ';', ':', '(', ')', '[', ']', '{', '}', '“', '”', '‘', '’' };
                value = value.Trim(trimChars);
                if (string.IsNullOrWhiteSpace(value)) return "";

                string lower = value.ToLowerInvariant();
                string[] stopMarkers = new[] { " and ", " but ", " so ", " because ", " cause ", " if ", " when ", " though ",
                    " baby", " babe", " bro", " bruh", " twin", " cuz", " cuh", " homie", " fool", " man", " playa", " player" };
                foreach (string stopMarker in stopMarkers)
                {
                    int cut = lower.IndexOf(stopMarker, StringComparison.Ordinal);
                    // Each stop marker is applied to the value already shortened by earlier
                    // markers. A match at index 0 is ignored.
                    if (cut > 0)
                    {
                        value = value.Substring(0, cut).Trim(trimChars);
                        lower = value.ToLowerInvariant();
                    }
                }

                List<string> parts = new List<string>();
                string[] chunks = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string chunk in chunks)
                {
                    string part = chunk.Trim(trimChars);
                    if (string.IsNullOrWhiteSpace(part)) continue;
                    string partLower = part.ToLowerInvariant();
                    // Filler words are skipped without ending collection, so "is Ace" still yields
                    // Ace.
                    if (partLower == "is" || partLower == "the" || partLower == "a" || partLower == "an") continue;
                    if (partLower == "good" || partLower == "cool" || partLower == "chill" || partLower == "straight" ||
                        partLower == "from" || partLower == "here" || partLower == "there" || partLower == "taken" ||
                        partLower == "married" || partLower == "nobody" || partLower == "stranger")
                        break;
                    StringBuilder clean = new StringBuilder();
                    foreach (char ch in part)
                    {
                        // Keeps only letters, apostrophes and hyphens, then trims hyphens and
                        // apostrophes off the ends.
                        if (char.IsLetter(ch) || ch == '\'' || ch == '-')
                            clean.Append(ch);
                    }
                    string normalized = clean.ToString().Trim(new[] { '-', '\'' });
                    // A word shorter than 2 or longer than 18 chars ends collection. At most two
                    // words are kept.
                    if (normalized.Length < 2 || normalized.Length > 18) break;
                    parts.Add(normalized);
                    if (parts.Count >= 2) break;
                }

                if (parts.Count == 0) return "";
                string candidate = string.Join(" ", parts);
                // A lone pronoun or demonstrative such as "me" or "that" is rejected as a name.
                if (candidate.Length < 2 || candidate.Length > 32) return "";
                if (candidate.IndexOf(" ", StringComparison.Ordinal) < 0)
                {
                    string solo = candidate.ToLowerInvariant();
                    if (solo == "me" || solo == "you" || solo == "her" || solo == "him" || solo == "them" || solo == "that" || solo == "this")
                        return "";
                }
                return candidate;
            }
            catch
            {
                return "";
            }
        }

        private static string ExtractDisclosedNameFromSpeech(string speech)
        {
            try
            {
                string text = (speech ?? "").Trim();
                if (string.IsNullOrWhiteSpace(text)) return "";
                string lower = text.ToLowerInvariant();
                string[] cueMarkers = new[] { "my name is ", "name is ", "name's ", "names ", "they call me ", "everybody call me ", "people call me ",
                    "call me ", "i go by ", "i'm ", "im ", "i am ", "it's ", "its " };
                foreach (string cueMarker in cueMarkers)
                {
                    // Only the first place each cue starts a word is checked. The index taken from the
                    // lowercased copy is used to cut the original text, so the name keeps its
                    // case.
                    int idx = lower.IndexOf(cueMarker, StringComparison.Ordinal);
                    // Skips a match glued to a preceding letter. For example, "im " inside "him "
                    // is passed over and the search moves on.
                    while (idx > 0 && char.IsLetter(lower[idx - 1]))
                        idx = lower.IndexOf(cueMarker, idx + 1, StringComparison.Ordinal);
                    if (idx < 0) continue;
                    string tail = text.Substring(idx + cueMarker.Length);
                    string normalized = NormalizeNpcNameCandidate(tail);
                    if (!string.IsNullOrWhiteSpace(normalized)) return normalized;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Normalizes the name again and writes it to the NPC record. It returns true only when the
        /// name was not disclosed before or differs by ordinal, case-sensitive comparison, and only
        /// then shows the notification. Saving is attempted on every valid call, even when nothing
        /// changed.
        /// </summary>
        private static bool RegisterNpcDisclosedName(Ped target, string npcName, bool notify)
        {
            try
            {
                if (target == null || string.IsNullOrWhiteSpace(npcName)) return false;
                string normalized = NormalizeNpcNameCandidate(npcName);
                if (string.IsNullOrWhiteSpace(normalized)) return false;
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                if (rec == null) return false;
                bool changed = !rec.NameDisclosed || !string.Equals(rec.AssignedName ?? "", normalized, StringComparison.Ordinal);
                rec.AssignedName = normalized;
                rec.NameDisclosed = true;
                if (changed && notify)
                {
                    try { UI.Notify("~b~Name shared:~s~ " + rec.AssignedName); } catch { }
                }
                try { LSL.PersistRaldaLiaSave(); } catch { }
                return changed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs only when the action is disclose_name or the player's text asks for a name, and
        /// skips refusals and negative replies. A model-supplied npcName is preferred over parsing
        /// the speech, and the normalized name is written back through npcName.
        /// </summary>
        private static void ApplyNameDisclosureBridge(Ped target, int handle, string playerText, string npcSpeech, ref string action, ref string npcName,
            string serviceTier, int tipAmount, int agreedPrice)
        {
            try
            {
                if (target == null) return;
                string actionLower = (action ?? "").Trim().ToLowerInvariant();
                bool explicitAction = actionLower == "disclose_name";
                // Padded and lowercased the same way as the other intent checks.
                bool playerAskedName = LooksLikeNameIntent(" " + (playerText ?? "").Trim().ToLowerInvariant() + " ");
                if (!explicitAction && !playerAskedName) return;
                if (IsRefusalActionLabel(action) || NpcSpeechLooksNegative(npcSpeech)) return;
                string candidateName = !string.IsNullOrWhiteSpace(npcName)
                    ? NormalizeNpcNameCandidate(npcName)
                    : ExtractDisclosedNameFromSpeech(npcSpeech);
                if (string.IsNullOrWhiteSpace(candidateName)) return;
                npcName = candidateName;
                // A specific, non-generic action is left as it is, but the name is still stored
                // below.
                if (IsGenericGroqActionLabel(action, serviceTier, tipAmount, agreedPrice) || explicitAction)
                    action = "disclose_name";
                // The state line and the log entry are added only when registration changed the
                // stored name, so asking again does not fold the same line twice.
                if (RegisterNpcDisclosedName(target, candidateName, true))
                {
                    FoldConversationBrainLine(handle, "STATE: NPC told the player their name is " + candidateName + ".");
                    try { OtbConvoLog.Log("NameDisclosureBridge.registered", "h=" + handle + " name=" + candidateName + " action=" + action); }
                    catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recover obvious intent when the model emits a generic deal/chat action but the player clearly asked to ride/date/etc.
        /// Only applies to strong player text; never overrides refusals.
        /// </summary>
        private static void ApplyGroqIntentBridge(Ped target, int handle, string playerText, string npcSpeech,
            ref string action, ref string relMilestone, ref string phoneNumber, ref string dateVenue, ref int interestDelta,
            string serviceTier, int tipAmount, int agreedPrice)
        {
            try
            {
                // Acts only in OpenAI-compatible mode with a model accepted by IsGroqOpenAiCompat.
                // Only generic labels are rewritten, and refusals or negative replies are never
                // overridden.
                if (!UseOpenAiCompat || !IsGroqOpenAiCompat(LlmModel)) return;
                if (string.IsNullOrWhiteSpace(playerText)) return;
                if (IsRefusalActionLabel(action)) return;
                if (NpcSpeechLooksNegative(npcSpeech)) return;
                if (!IsGenericGroqActionLabel(action, serviceTier, tipAmount, agreedPrice)) return;

                string p = " " + playerText.Trim().ToLowerInvariant() + " ";
                string oldAction = (action ?? "").Trim().ToLowerInvariant();
                string forcedAction = "";
                string forcedMilestone = "";
                string forcedVenue = "";

                // Specific multi-word buckets are checked first, in a fixed order.
                if (LooksLikeHomeTogetherIntent(p))
                {
                    // Because go-home is checked first, "come with me, let's get out of here"
                    // becomes going_home_together rather than a vehicle entry.
                    forcedAction = "going_home_together";
                    forcedMilestone = "going_home_together";
                }
                else if (LooksLikePhoneIntent(p))
                {
                    forcedAction = "disclose_number";
                    forcedMilestone = "number_exchange";
                    if (string.IsNullOrWhiteSpace(phoneNumber))
                    {
                        // A number is generated only if the model gave none. If generation fails,
                        // the number is left as "".
                        try { phoneNumber = OtbCharisma.GeneratePhoneNumber(); } catch { phoneNumber = ""; }
                    }
                }
                else if (LooksLikeDateIntent(p))
                {
                    forcedAction = "agree_to_date";
                    forcedMilestone = "agree_to_date";
                    if (string.IsNullOrWhiteSpace(dateVenue))
                    {
                        // The default venue is used only when the model gave no venue.
                        forcedVenue = "Vespucci pier";
                    }
                }
                else if (LooksLikeRideIntent(p))
                {
                    // A ride sets no milestone, so relMilestone stays as the model left it.
                    forcedAction = "enter_player_vehicle";
                }
                if (string.IsNullOrWhiteSpace(forcedAction)) return;

                action = forcedAction;
                // The forced milestone only fills an empty or "none" value and never replaces a
                // milestone the model chose.
                if (!string.IsNullOrWhiteSpace(forcedMilestone) && (string.IsNullOrWhiteSpace(relMilestone) || relMilestone == "none"))
                    relMilestone = forcedMilestone;
                if (!string.IsNullOrWhiteSpace(forcedVenue) && string.IsNullOrWhiteSpace(dateVenue))
                    dateVenue = forcedVenue;
                // Interest is set to 6 only when the model left it at 0 and OtbCharisma.AppliesTo
                // accepts the target.
                if (interestDelta == 0)
                {
                    try { if (target != null && OtbCharisma.AppliesTo(target)) interestDelta = 6; } catch { }
                }
                try
                {
                    // The player's text is cut to 80 chars in the log line.
                    OtbConvoLog.Log("GroqIntentBridge.override", "old=" + (string.IsNullOrEmpty(oldAction) ? "(empty)" : oldAction)
                        + " new=" + action + " milestone=" + relMilestone + " text=" + (playerText.Length > 80 ? playerText.Substring(0, 80) : playerText));
                }
                catch { }
            }
            catch { }
        }
    }
}
