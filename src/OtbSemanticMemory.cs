/*
 * Keeps a per-NPC list of short text memories, each paired with an embedding vector fetched from
 * the OpenAI embeddings endpoint, and ranks them against new input by cosine similarity.
 * RecordMemory embeds on a background task, appends to the shared cache and marks the fingerprint
 * dirty. BuildContextSection loads the list from disk when it is not cached, embeds the query
 * synchronously and formats the best matches as a prompt block. OnTick throttles FlushDirty, which
 * writes the dirty lists in a compact JSON shape that LoadFromDisk reads back. The `store`
 * dictionary is the lock for both itself and `dirty`, because background tasks and callers of the
 * public methods touch both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// Semantic Memory — deep recall of past player-NPC interactions.
    ///
    /// Embeds a one-line summary of every notable exchange into a
    /// 1536-dim vector and stores it per-NPC. On the next conversation,
    /// we embed the player's current input, run cosine similarity against
    /// the NPC's memory entries, and inject the top 3 most topically
    /// similar past moments into the system prompt.
    ///
    /// Storage: per-NPC JSON in scripts/OnTheBlock_Memories/&lt;fp&gt;.json.
    /// Persists across sessions so deep callbacks survive game restart.
    ///
    /// Failure mode: if OpenAI key missing or API fails, the memory is
    /// just not recorded — game proceeds normally. No fake embeddings.
    ///
    /// Wipeable on New Game via OtbSemanticMemory.Wipe().
    /// </summary>
    internal static class OtbSemanticMemory
    {
        /// <summary>
        /// Vectors of any other length are dropped both when recorded and when loaded, so this has
        /// to equal the length the embedding model returns.
        /// </summary>
        public const int EmbedDim = 1536;
        /// <summary>
        /// Per-fingerprint cap. Once it is exceeded, the oldest entries are removed from the front,
        /// so the 61st add drops index 0.
        /// </summary>
        private const int MAX_MEMORIES_PER_PED = 60;
        private const int TOP_K_SEARCH = 3;
        /// <summary>
        /// Compared against the raw cosine value, which lies in -1..1.
        /// </summary>
        private const float MIN_SIMILARITY = 0.25f;   // skip memories below this
        /// <summary>
        /// Measured against Environment.TickCount deltas in OnTick, so this is real elapsed
        /// milliseconds, not game time.
        /// </summary>
        private const int FLUSH_INTERVAL_MS = 30_000; // batch writes

        /// <summary>
        /// When false, RecordMemory, BuildContextSection and OnTick return at once. Wipe does not
        /// check this flag.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>Embedding model used. Must match both stored vectors
        /// and query vectors — mixing models breaks cosine similarity.</summary>
        public static string EmbedModel = "text-embedding-3-small";

        // ========================================================================
        // IN-MEMORY CACHE
        // ========================================================================

        /// <summary>Fingerprint → loaded memory list. Lazy-loaded from disk on
        /// first access. Mutated under `store` lock.</summary>
        private static readonly Dictionary<string, List<MemoryEntry>> store
            = new Dictionary<string, List<MemoryEntry>>(StringComparer.Ordinal);

        /// <summary>Fingerprints with pending unsaved entries. Flushed on
        /// throttle (every FLUSH_INTERVAL_MS).</summary>
        private static readonly HashSet<string> dirty = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Tick count of the last flush attempt. OnTick compares against it with unsigned
        /// subtraction.
        /// </summary>
        private static int lastFlushAtMs = 0;

        /// <summary>
        /// One remembered moment. SaveToDisk writes the fields under the short keys t, s, g and e.
        /// </summary>
        internal sealed class MemoryEntry
        {
            public string Text;
            public float[] Embedding;
            /// <summary>
            /// Game.GameTime in milliseconds when the memory was recorded. BuildContextSection
            /// subtracts it from the current game time to produce the "ago" label.
            /// </summary>
            public int GameTimeAdded;
            public string Source;           // "Npc:Reply", "Player:Wrote", etc.
        }

        /// <summary>Called on New Game — pending memories from the old session
        /// are voided, and on-disk memories are wiped as well.</summary>
        public static void Wipe()
        {
            // The cache and the dirty set are cleared first, under the lock, so a later FlushDirty
            // finds nothing pending to rewrite into the folder that is emptied next.
            try
            {
                lock (store)
                {
                    store.Clear();
                    dirty.Clear();
                }
                try
                {
                    string dir = MemoriesDir;
                    if (System.IO.Directory.Exists(dir))
                    {
                        // Only .json files in the memories folder are removed. Each delete failure
                        // is ignored on its own, so one locked file does not stop the rest.
                        foreach (string f in System.IO.Directory.GetFiles(dir, "*.json"))
                        {
                            try { System.IO.File.Delete(f); } catch { }
                        }
                    }
                }
                catch { }
                try { OtbCrashTrail.Log("OtbSemanticMemory.wipe", "store + disk cleared"); } catch { }
            }
            catch { }
        }

        // ========================================================================
        // STORAGE
        // ========================================================================

        private static string MemoriesDir
        {
            // Creates the folder on every access, so callers can write without checking it. If the
            // scripts directory cannot be resolved, it falls back to a relative folder name.
            get
            {
                try
                {
                    string scripts = LSL.ScriptsDirectory ?? "scripts";
                    string dir = Path.Combine(scripts, "OnTheBlock_Memories");
                    try { Directory.CreateDirectory(dir); } catch { }
                    return dir;
                }
                catch { return "OnTheBlock_Memories"; }
            }
        }

        /// <summary>
        /// Returns null for a null or empty fingerprint, and SaveToDisk and LoadFromDisk treat null
        /// as nothing to do.
        /// </summary>
        private static string PathFor(string fingerprint)
        {
            try
            {
                if (string.IsNullOrEmpty(fingerprint)) return null;
                string safe = SafeFileName(fingerprint);
                return Path.Combine(MemoriesDir, safe + ".json");
            }
            catch { return null; }
        }

        // ========================================================================
        // RECORDING — public API
        // ========================================================================

        /// <summary>
        /// Record a memory for the given NPC. Embedding computed async via
        /// OpenAI; if the API fails, the entry is not recorded.
        /// </summary>
        public static void RecordMemory(OtbCore.NpcRecord rec, string text, string source)
        {
            // All guards run on the calling thread before any work is queued. A missing API key
            // means the memory is silently not recorded.
            if (!Enabled) return;
            if (rec == null || string.IsNullOrWhiteSpace(text)) return;
            if (string.IsNullOrEmpty(rec.Fingerprint)) return;
            string apiKey = PremiumLiveDialog.OpenAiApiKey;
            if (string.IsNullOrEmpty(apiKey)) return;

            string fp = rec.Fingerprint;
            string txt = text.Trim();
            // Caps the stored and embedded text at 280 characters. For example, a 300-character
            // reply keeps only its first 280.
            if (txt.Length > 280) txt = txt.Substring(0, 280);
            // Captured before Task.Run so the timestamp reflects when the exchange happened, not
            // when the embedding came back.
            int gameTime = Game.GameTime;
            string src = source ?? "memory";

            // The task is not awaited, so the caller never learns whether the entry was stored.
            // Every failure inside it is swallowed.
            Task.Run(() =>
            {
                try
                {
                    float[] emb = EmbedSync(txt, apiKey);
                    // Rejecting wrong-length vectors keeps every cached embedding at EmbedDim
                    // floats, which the loader also requires.
                    if (emb == null || emb.Length != EmbedDim) return;
                    lock (store)
                    {
                        List<MemoryEntry> list;
                        // If the list is not cached yet, the disk history is loaded first. The new
                        // entry then appends to it, instead of a fresh list overwriting the file
                        // on the next flush.
                        if (!store.TryGetValue(fp, out list))
                        {
                            list = LoadFromDisk(fp) ?? new List<MemoryEntry>();
                            store[fp] = list;
                        }
                        list.Add(new MemoryEntry
                        {
                            Text = txt,
                            Embedding = emb,
                            GameTimeAdded = gameTime,
                            Source = src
                        });
                        while (list.Count > MAX_MEMORIES_PER_PED) list.RemoveAt(0);
                        // Queues this fingerprint for the next throttled FlushDirty. Nothing is
                        // written here.
                        dirty.Add(fp);
                    }
                }
                catch { }
            });
        }

        // ========================================================================
        // RETRIEVAL — called from prompt assembly
        // ========================================================================

        /// <summary>
        /// Embed the player's current utterance, search this NPC's memory
        /// store, and return a context block of the most similar past
        /// moments. Empty string if embedding fails, no memories, or no
        /// past moments match above MIN_SIMILARITY.
        ///
        /// SYNCHRONOUS — blocks on the embedding request.
        /// </summary>
        public static string BuildContextSection(OtbCore.NpcRecord rec, string queryText)
        {
            // Every early exit returns an empty string, so callers can concatenate the result
            // unconditionally.
            if (!Enabled) return "";
            if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return "";
            if (string.IsNullOrWhiteSpace(queryText)) return "";
            string apiKey = PremiumLiveDialog.OpenAiApiKey;
            if (string.IsNullOrEmpty(apiKey)) return "";

            try
            {
                // Load (or get) this NPC's store
                List<MemoryEntry> list;
                // Only the lookup and disk load happen under the lock. A list is cached only when
                // the load returns non-null, so a missing file is re-checked on every call.
                lock (store)
                {
                    if (!store.TryGetValue(rec.Fingerprint, out list))
                    {
                        list = LoadFromDisk(rec.Fingerprint);
                        if (list != null) store[rec.Fingerprint] = list;
                    }
                }
                if (list == null || list.Count == 0) return "";

                // The network request is made outside the lock so a slow call, up to the 8 s
                // timeout, does not block background recorders.
                float[] qEmb = EmbedSync(queryText, apiKey);
                if (qEmb == null) return "";

                // Score every memory; keep top-K above threshold
                var scored = new List<(MemoryEntry m, float sim)>();
                // The lock is taken again because a background RecordMemory may be appending to,
                // or trimming, this same list while it is scored.
                lock (store)
                {
                    foreach (MemoryEntry m in list)
                    {
                        if (m?.Embedding == null) continue;
                        float sim = CosineSimilarity(qEmb, m.Embedding);
                        if (sim < MIN_SIMILARITY) continue;
                        scored.Add((m, sim));
                    }
                }
                if (scored.Count == 0) return "";

                // Sorts by descending similarity, then keeps the first TOP_K_SEARCH. For example,
                // scores 0.31, 0.62, 0.27 and 0.48 become 0.62, 0.48 and 0.31.
                scored.Sort((a, b) => b.sim.CompareTo(a.sim));
                if (scored.Count > TOP_K_SEARCH) scored.RemoveRange(TOP_K_SEARCH, scored.Count - TOP_K_SEARCH);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== DEEP MEMORY — RELATED THINGS YOU REMEMBER ===");
                sb.AppendLine("These are older memories from past conversations or events with this player. They came up because what they just said RESEMBLES them. Reference whichever feels natural — \"didn't you say something about that last week?\" / \"I remember you mentioned...\"");
                int nowMs = Game.GameTime;
                foreach ((MemoryEntry m, float sim) in scored)
                {
                    string ago = FormatRelative(nowMs - m.GameTimeAdded);
                    // Produces lines such as "- 2 hours ago (match 0.62): text".
                    sb.AppendLine("- " + ago + " (match " + sim.ToString("0.00") + "): " + m.Text);
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        // ========================================================================
        // EMBEDDING — synchronous OpenAI call
        // ========================================================================

        private static float[] EmbedSync(string text, string apiKey)
        {
            try
            {
                // These process-wide ServicePointManager settings are reapplied on every call. TLS
                // 1.2 is OR-ed in without removing other protocols.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                try { ServicePointManager.Expect100Continue = false; } catch { }

                var req = (HttpWebRequest)WebRequest.Create("https://api.openai.com/v1/embeddings");
                req.Method = "POST";
                req.Headers.Add("Authorization", "Bearer " + apiKey);
                req.ContentType = "application/json";
                // The same 8-second limit applies to getting the response and to stream reads. A
                // timeout throws, and the method returns null.
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.KeepAlive = true;
                req.AllowAutoRedirect = false;

                // The body is built by hand. The input text goes through JsonString, while
                // EmbedModel is inserted as is.
                string body = "{\"model\":\"" + EmbedModel + "\",\"input\":" + JsonString(text) + "}";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                req.ContentLength = bytes.Length;
                using (var rs = req.GetRequestStream())
                {
                    rs.Write(bytes, 0, bytes.Length);
                }
                string resp;
                using (var hr = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(hr.GetResponseStream()))
                {
                    resp = sr.ReadToEnd();
                }
                // A non-success status makes GetResponse throw, which the catch turns into null,
                // just like a network failure.
                return ParseEmbeddingResponse(resp);
            }
            catch { return null; }
        }

        /// <summary>
        /// Extract the first `"embedding":[...]` array from the response.
        /// Fast & dirty — splits on comma and parses floats. Returns null
        /// if no embedding found.
        /// </summary>
        private static float[] ParseEmbeddingResponse(string json)
        {
            try
            {
                if (string.IsNullOrEmpty(json)) return null;
                // OpenAI embeddings response shape:
                // {"object":"list","data":[{"object":"embedding","embedding":[0.123, -0.456,...],"index":0}],"model":"...","usage":{...}}
                int start = json.IndexOf("\"embedding\"", StringComparison.Ordinal);
                if (start < 0) return null;
                int arrStart = json.IndexOf('[', start);
                if (arrStart < 0) return null;
                int arrEnd = json.IndexOf(']', arrStart + 1);
                if (arrEnd < 0) return null;
                string arrText = json.Substring(arrStart + 1, arrEnd - arrStart - 1);
                // An empty array gives one empty token, so the result has length 1 and is later
                // rejected by the EmbedDim length checks.
                string[] tokens = arrText.Split(',');
                float[] result = new float[tokens.Length];
                for (int i = 0; i < tokens.Length; i++)
                {
                    // A token that does not parse becomes 0 instead of failing the whole vector.
                    if (!float.TryParse(tokens[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]))
                    {
                        result[i] = 0f;
                    }
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only the overlapping length is compared. Returns 0 when either vector has zero
        /// magnitude, which avoids dividing by zero. For example, (1,0) against (1,1) gives 1 / (1
        /// × 1.414) ≈ 0.707.
        /// </summary>
        private static float CosineSimilarity(float[] a, float[] b)
        {
            if (a == null || b == null) return 0f;
            int len = Math.Min(a.Length, b.Length);
            double dot = 0, na = 0, nb = 0;
            for (int i = 0; i < len; i++)
            {
                dot += a[i] * b[i];
                na += a[i] * a[i];
                nb += b[i] * b[i];
            }
            if (na <= 0 || nb <= 0) return 0f;
            return (float)(dot / (Math.Sqrt(na) * Math.Sqrt(nb)));
        }

        private static string JsonString(string s)
        {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"':  sb.Append("\\\""); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        // ========================================================================
        // DISK I/O
        // ========================================================================

        private static void SaveToDisk(string fingerprint, List<MemoryEntry> list)
        {
            // FileMode.Create truncates, so each save rewrites the whole list. The output looks
            // like [{"t":"hi","s":"Npc:Reply","g":12345,"e":[0.1,-0.2]}], with no whitespace,
            // which the loader's exact key searches depend on.
            try
            {
                string fp = PathFor(fingerprint);
                if (string.IsNullOrEmpty(fp)) return;
                using (var fs = new FileStream(fp, FileMode.Create, FileAccess.Write))
                using (var sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    sw.Write("[");
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0) sw.Write(",");
                        MemoryEntry m = list[i];
                        sw.Write("{\"t\":");
                        sw.Write(JsonString(m.Text ?? ""));
                        sw.Write(",\"s\":");
                        sw.Write(JsonString(m.Source ?? ""));
                        sw.Write(",\"g\":");
                        sw.Write(m.GameTimeAdded);
                        sw.Write(",\"e\":[");
                        float[] e = m.Embedding;
                        if (e != null)
                        {
                            for (int k = 0; k < e.Length; k++)
                            {
                                if (k > 0) sw.Write(",");
                                // The "0.######" format rounds to six decimal places with
                                // invariant culture, so -0.01234567 is written as -0.012346 with a
                                // '.' separator whatever the locale.
                                sw.Write(e[k].ToString("0.######", CultureInfo.InvariantCulture));
                            }
                        }
                        sw.Write("]}");
                    }
                    sw.Write("]");
                }
            }
            catch { }
        }

        private static List<MemoryEntry> LoadFromDisk(string fingerprint)
        {
            // Returns null when the file is missing or reading fails, and an empty list when the
            // file exists but holds no valid entries. Entries without exactly EmbedDim floats, or
            // with empty text, are dropped.
            try
            {
                string fp = PathFor(fingerprint);
                if (string.IsNullOrEmpty(fp)) return null;
                if (!File.Exists(fp)) return null;
                string raw = File.ReadAllText(fp);
                List<MemoryEntry> result = new List<MemoryEntry>();
                // Minimal hand-rolled JSON parse for our shape:
                // [{"t":"text","s":"source","g":gametime,"e":[0.1,-0.2,...]}, ...]
                int idx = 0;
                while (idx < raw.Length)
                {
                    int objOpen = raw.IndexOf('{', idx);
                    if (objOpen < 0) break;
                    // Brace matching skips quoted strings, so a '{' or '}' inside memory text does
                    // not split an object.
                    int objClose = FindMatchingBrace(raw, objOpen);
                    if (objClose < 0) break;
                    string obj = raw.Substring(objOpen, objClose - objOpen + 1);
                    // Parsing resumes after the matched brace. An unmatched brace ends the loop,
                    // keeping whatever entries were already parsed.
                    idx = objClose + 1;
                    MemoryEntry m = new MemoryEntry();
                    m.Text = ExtractStringField(obj, "t");
                    m.Source = ExtractStringField(obj, "s");
                    m.GameTimeAdded = ExtractIntField(obj, "g");
                    m.Embedding = ExtractFloatArrayField(obj, "e");
                    if (m.Embedding != null && m.Embedding.Length == EmbedDim && !string.IsNullOrEmpty(m.Text))
                    {
                        result.Add(m);
                    }
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the index of the '}' that brings depth back to zero, or -1 if the string ends
        /// first. A backslash makes the next character skip every check, so an escaped quote does
        /// not toggle the in-string state.
        /// </summary>
        private static int FindMatchingBrace(string s, int openIdx)
        {
            int depth = 0;
            bool inStr = false;
            bool esc = false;
            for (int i = openIdx; i < s.Length; i++)
            {
                char c = s[i];
                if (esc) { esc = false; continue; }
                if (c == '\\') { esc = true; continue; }
                if (c == '"') { inStr = !inStr; continue; }
                if (inStr) continue;
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Matches the key exactly as `"t":`, with no space, then reads from the next quote to the
        /// first unescaped quote. Backslash escapes for quote, backslash, n, r and t are turned
        /// back into their characters. A missing key or quote yields an empty string.
        /// </summary>
        private static string ExtractStringField(string obj, string field)
        {
            try
            {
                string key = "\"" + field + "\":";
                int idx = obj.IndexOf(key, StringComparison.Ordinal);
                if (idx < 0) return "";
                int qStart = obj.IndexOf('"', idx + key.Length);
                if (qStart < 0) return "";
                StringBuilder sb = new StringBuilder();
                for (int i = qStart + 1; i < obj.Length; i++)
                {
                    char c = obj[i];
                    if (c == '\\' && i + 1 < obj.Length)
                    {
                        char n = obj[i + 1];
                        if (n == '"') sb.Append('"');
                        else if (n == '\\') sb.Append('\\');
                        else if (n == 'n') sb.Append('\n');
                        else if (n == 'r') sb.Append('\r');
                        else if (n == 't') sb.Append('\t');
                        else sb.Append(n);
                        i++;
                        continue;
                    }
                    if (c == '"') return sb.ToString();
                    sb.Append(c);
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads only digits and '-' directly after the colon. Anything unparsable leaves v at 0,
        /// so a missing or bad "g" field loads as game time 0.
        /// </summary>
        private static int ExtractIntField(string obj, string field)
        {
            try
            {
                string key = "\"" + field + "\":";
                int idx = obj.IndexOf(key, StringComparison.Ordinal);
                if (idx < 0) return 0;
                int start = idx + key.Length;
                int end = start;
                while (end < obj.Length && (char.IsDigit(obj[end]) || obj[end] == '-')) end++;
                int.TryParse(obj.Substring(start, end - start), out int v);
                return v;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Requires the exact text `"e":[` and ends at the next ']'. An empty array returns null,
        /// and tokens that do not parse stay 0.
        /// </summary>
        private static float[] ExtractFloatArrayField(string obj, string field)
        {
            try
            {
                string key = "\"" + field + "\":[";
                int idx = obj.IndexOf(key, StringComparison.Ordinal);
                if (idx < 0) return null;
                int start = idx + key.Length;
                int end = obj.IndexOf(']', start);
                if (end < 0) return null;
                string inside = obj.Substring(start, end - start);
                if (string.IsNullOrEmpty(inside)) return null;
                string[] toks = inside.Split(',');
                float[] arr = new float[toks.Length];
                for (int i = 0; i < toks.Length; i++)
                {
                    float.TryParse(toks[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out arr[i]);
                }
                return arr;
            }
            catch { return null; }
        }

        /// <summary>
        /// Each character other than a letter, digit, '_' or '-' becomes '_', so "a:b/c" becomes
        /// "a_b_c". The result is cut to 96 characters, and an empty result becomes "unknown".
        /// </summary>
        private static string SafeFileName(string s)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in s)
                {
                    if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
                    else sb.Append('_');
                }
                string r = sb.ToString();
                if (r.Length > 96) r = r.Substring(0, 96);
                if (string.IsNullOrEmpty(r)) r = "unknown";
                return r;
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Every unit uses integer division, so values are floored. For example, 5,400,000 ms is 90
        /// minutes, which gives "1 hour ago". Any negative difference falls into "just now".
        /// </summary>
        private static string FormatRelative(int diffMs)
        {
            if (diffMs < 60_000) return "just now";
            int minutes = diffMs / 60_000;
            if (minutes < 60) return minutes + " min ago";
            int hours = minutes / 60;
            if (hours < 24) return hours + (hours == 1 ? " hour ago" : " hours ago");
            int days = hours / 24;
            if (days < 7) return days + (days == 1 ? " day ago" : " days ago");
            int weeks = days / 7;
            return weeks + (weeks == 1 ? " week ago" : " weeks ago");
        }

        /// <summary>Called periodically from main loop. Flushes dirty
        /// fingerprints to disk on the FLUSH_INTERVAL_MS throttle.</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // The unsigned cast keeps the elapsed-time check correct when Environment.TickCount
            // wraps to negative values.
            if (unchecked((uint)(now - lastFlushAtMs)) < FLUSH_INTERVAL_MS) return;
            // The timestamp is updated before flushing, so a failing flush still waits a full
            // interval before retrying.
            lastFlushAtMs = now;
            try { FlushDirty(); } catch { }
        }

        /// <summary>
        /// The dirty set is copied and cleared in one locked step. Each list is then copied under
        /// the lock and written outside it, so disk I/O never holds the lock. A RecordMemory
        /// arriving meanwhile just re-marks its fingerprint for the next flush.
        /// </summary>
        private static void FlushDirty()
        {
            string[] pending;
            lock (store)
            {
                if (dirty.Count == 0) return;
                pending = new string[dirty.Count];
                dirty.CopyTo(pending);
                dirty.Clear();
            }
            foreach (string fp in pending)
            {
                List<MemoryEntry> list;
                lock (store)
                {
                    // Skips fingerprints no longer in the cache, for example after Wipe cleared it
                    // between the two locks.
                    if (!store.TryGetValue(fp, out list) || list == null) continue;
                    // Snapshot under lock
                    list = new List<MemoryEntry>(list);
                }
                SaveToDisk(fp, list);
            }
        }
    }
}
