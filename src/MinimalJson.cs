using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RaldaLia
{
    /// <summary>
    /// Dependency-free JSON for the LLM and TTS HTTP calls. Serialize writes request bodies built
    /// from nested dictionaries and lists. The readers pull the reply text out of the Anthropic
    /// ({"content":[{"type":"text","text":...}]}) and OpenAI-style
    /// ({"choices":[{"message":{"content":...}}]}) response shapes, flatten the model's own JSON
    /// object into string fields, and read scene arrays of flat objects.
    /// </summary>
    internal static class MinimalJson
    {
        /// <summary>
        /// A number, true or false as read from the text. Flattened readers hand back the literal
        /// text, so "amount_grams":3 reads as "3" and "ok":true as "true".
        /// </summary>
        private sealed class Literal
        {
            public string Text;
        }

        // ---------------------------------------------------------------
        // Writing

        /// <summary>
        /// Serializes dictionaries (objects), lists and arrays, strings, numbers, bools and null.
        /// Numbers use the invariant culture; NaN and infinity, which JSON cannot carry, are written
        /// as null. Any other value is written as its string.
        /// </summary>
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string s) { WriteString(sb, s); return; }
            if (v is Literal lit) { sb.Append(lit.Text); return; }
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (v is char c) { WriteString(sb, c.ToString()); return; }
            if (v is double d)
            {
                if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
                else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is float f)
            {
                if (float.IsNaN(f) || float.IsInfinity(f)) sb.Append("null");
                else sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is decimal m) { sb.Append(m.ToString(CultureInfo.InvariantCulture)); return; }
            if (v is Enum) { WriteString(sb, v.ToString()); return; }
            if (v is int || v is long || v is short || v is byte || v is sbyte || v is uint || v is ulong || v is ushort)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            if (v is IDictionary dict)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture) ?? "");
                    sb.Append(':');
                    WriteValue(sb, e.Value);
                }
                sb.Append('}');
                return;
            }
            if (v is IEnumerable list)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']');
                return;
            }
            WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Other control characters, and the two line separators that break
                        // JavaScript string literals, go out as \u escapes. Everything else is sent
                        // as-is in the UTF-8 body.
                        if (ch < 0x20 || ch == '\u2028' || ch == '\u2029')
                            sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------------------------------------------------------------
        // Reading the API response shapes

        /// <summary>
        /// Anthropic Messages reply: the text blocks of "content", joined in order. Null when the
        /// body has no text block (an error body, a tool-only reply or text that is not JSON).
        /// </summary>
        public static string ExtractAnthropicResponseText(string json)
        {
            try
            {
                var root = ParseDocument(json) as Dictionary<string, object>;
                if (root == null) return null;
                object content;
                if (!root.TryGetValue("content", out content)) return null;
                return JoinTextBlocks(content);
            }
            catch { return null; }
        }

        /// <summary>
        /// OpenAI-compatible chat completion reply: choices[0].message.content, which is either a
        /// string or a list of text parts. Null when there is no such content.
        /// </summary>
        public static string ExtractOpenAiResponseText(string json)
        {
            try
            {
                var root = ParseDocument(json) as Dictionary<string, object>;
                if (root == null) return null;
                object choicesObj;
                if (!root.TryGetValue("choices", out choicesObj)) return null;
                var choices = choicesObj as List<object>;
                if (choices == null || choices.Count == 0) return null;
                var choice = choices[0] as Dictionary<string, object>;
                if (choice == null) return null;
                object msgObj;
                if (!choice.TryGetValue("message", out msgObj)) return null;
                var msg = msgObj as Dictionary<string, object>;
                if (msg == null) return null;
                object content;
                if (!msg.TryGetValue("content", out content)) return null;
                if (content is string cs) return cs;
                return JoinTextBlocks(content);
            }
            catch { return null; }
        }

        private static string JoinTextBlocks(object content)
        {
            if (content is string s) return s;
            var blocks = content as List<object>;
            if (blocks == null) return null;
            StringBuilder sb = null;
            foreach (object b in blocks)
            {
                var block = b as Dictionary<string, object>;
                if (block == null) continue;
                object type;
                // A block without a type still counts when it carries a text string.
                if (block.TryGetValue("type", out type) && type is string ts && ts != "text") continue;
                object text;
                if (!block.TryGetValue("text", out text) || !(text is string t)) continue;
                if (sb == null) sb = new StringBuilder();
                sb.Append(t);
            }
            return sb == null ? null : sb.ToString();
        }

        // ---------------------------------------------------------------
        // Reading the model's own JSON

        /// <summary>
        /// Reads the first JSON object in the text (anything before its opening brace, such as a
        /// code fence, is skipped) into a key to string map. Numbers and bools come back as their
        /// literal text, nested objects and arrays as their JSON text, and null values are left
        /// out. If the text breaks off, the fields read up to that point are returned.
        /// </summary>
        public static Dictionary<string, string> ParseFlat(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json)) return result;
            int i = json.IndexOf('{');
            if (i < 0) return result;
            try
            {
                WalkObject(json, ref i, (key, value) =>
                {
                    string flat = Flatten(value);
                    if (flat != null) result[key] = flat;
                    return true;
                });
            }
            catch { }
            return result;
        }

        /// <summary>
        /// JSON text of the array stored under key in the first object of the text, or null when
        /// the key is missing or does not hold an array.
        /// </summary>
        public static string ExtractArrayString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            int i = json.IndexOf('{');
            if (i < 0) return null;
            string found = null;
            try
            {
                WalkObject(json, ref i, (k, value) =>
                {
                    if (k == key && value is List<object>)
                    {
                        found = Serialize(value);
                        return false;
                    }
                    return true;
                });
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Reads the first JSON array in the text as a list of flat objects (values flattened as in
        /// ParseFlat, keys case-insensitive). Elements that are not objects are skipped, at most
        /// max objects are read (max of 0 or less means no cap), and if the text breaks off the
        /// objects completed so far are returned.
        /// </summary>
        public static List<Dictionary<string, string>> ParseObjectArray(string json, int max)
        {
            var result = new List<Dictionary<string, string>>();
            if (string.IsNullOrEmpty(json)) return result;
            int i = json.IndexOf('[');
            if (i < 0) return result;
            try
            {
                i++;
                SkipWs(json, ref i);
                if (i < json.Length && json[i] == ']') return result;
                while (true)
                {
                    if (max > 0 && result.Count >= max) break;
                    object item = ParseValue(json, ref i);
                    var obj = item as Dictionary<string, object>;
                    if (obj != null)
                    {
                        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var kv in obj)
                        {
                            string v = Flatten(kv.Value);
                            if (v != null) flat[kv.Key] = v;
                        }
                        result.Add(flat);
                    }
                    SkipWs(json, ref i);
                    if (i >= json.Length) break;
                    if (json[i] == ',') { i++; continue; }
                    break;
                }
            }
            catch { }
            return result;
        }

        private static string Flatten(object value)
        {
            if (value == null) return null;
            if (value is string s) return s;
            if (value is Literal lit) return lit.Text;
            return Serialize(value);
        }

        // ---------------------------------------------------------------
        // Parser

        /// <summary>Parses a whole document; text after the first value is ignored.</summary>
        private static object ParseDocument(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int i = 0;
            return ParseValue(json, ref i);
        }

        /// <summary>
        /// Walks the members of the object whose opening brace is at i, calling onMember for each
        /// one in order until it returns false. Throws on malformed or cut-off text, after the
        /// members before the fault have been handed over.
        /// </summary>
        private static void WalkObject(string s, ref int i, Func<string, object, bool> onMember)
        {
            SkipWs(s, ref i);
            Expect(s, ref i, '{');
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return; }
            while (true)
            {
                SkipWs(s, ref i);
                string key = ParseString(s, ref i);
                SkipWs(s, ref i);
                Expect(s, ref i, ':');
                object value = ParseValue(s, ref i);
                if (!onMember(key, value)) return;
                SkipWs(s, ref i);
                if (i >= s.Length) throw new FormatException("unterminated object");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return; }
                throw new FormatException("expected , or } at " + i);
            }
        }

        private static object ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                // A repeated key keeps its last value.
                WalkObject(s, ref i, (k, v) => { obj[k] = v; return true; });
                return obj;
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++;
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(ParseValue(s, ref i));
                    SkipWs(s, ref i);
                    if (i >= s.Length) throw new FormatException("unterminated array");
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return list; }
                    throw new FormatException("expected , or ] at " + i);
                }
            }
            if (c == '"') return ParseString(s, ref i);
            if (Word(s, ref i, "true")) return new Literal { Text = "true" };
            if (Word(s, ref i, "false")) return new Literal { Text = "false" };
            if (Word(s, ref i, "null")) return null;
            if (c == '-' || (c >= '0' && c <= '9'))
            {
                int start = i;
                i++;
                while (i < s.Length)
                {
                    char n = s[i];
                    if ((n >= '0' && n <= '9') || n == '.' || n == 'e' || n == 'E' || n == '+' || n == '-') i++;
                    else break;
                }
                return new Literal { Text = s.Substring(start, i - start) };
            }
            throw new FormatException("unexpected character '" + c + "' at " + i);
        }

        private static string ParseString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        {
                            int code;
                            if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                throw new FormatException("bad \\u escape at " + i);
                            // Surrogate pairs arrive as two escapes and are rebuilt by appending
                            // both halves.
                            sb.Append((char)code);
                            i += 4;
                            break;
                        }
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("unterminated string");
        }

        private static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("expected '" + c + "' at " + i);
            i++;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }
    }
}
