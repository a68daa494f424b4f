using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace RaldaLia
{
    /// <summary>
    /// RaldaLia — lazy LLM variant cache + bounded background worker.
    ///
    ///   Cache   : templateKey → up to VARIANT_HARD_CAP model variants, kept in memory for the session.
    ///   Get     : GetOrQueueFill returns a random cached variant INSTANTLY, or the deterministic
    ///             fallback while the worker warms the key.
    ///   Worker  : a bounded task pool (`_genGate`, ≤3 in-flight LLM calls) off the frame loop.
    ///             Keys keep being topped up until they hold VARIANT_TARGET variants.
    /// </summary>
    internal static class OtbLlmWorker
    {
        /// <summary>Cached variants per key below which a read queues another generation.</summary>
        private const int VARIANT_TARGET = 8;
        private const int VARIANT_HARD_CAP = 30;

        /// <summary>
        /// Global on/off (default on).
        /// </summary>
        public static bool Enabled = true;

        // ── cache (session-local — a lost entry only costs re-generation). ──

        private static readonly Random rng = new Random();

        /// <summary>
        /// In-flight generation gate.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _genGate = new System.Threading.SemaphoreSlim(3, 3);

        /// <summary>
        /// templateKey → cached variants (up to VARIANT_HARD_CAP, refilled while below VARIANT_TARGET).
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<string>> _cache = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// templateKeys a worker task is currently generating (dedup so we never double-spend).
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _inFlight = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // ─────────────────────────── worker ───────────────────────────
        /// <summary>
        /// One-shot ThreadPool floor bump (ensure workers are runnable).
        /// </summary>
        private static bool _poolBumped;

        /// <summary>
        /// Returns a random cached variant INSTANTLY, or a fallback pool pick while a worker fills the key.
        /// Both paths get {{key}} substitution from vars.
        /// </summary>
        public static string GetOrQueueFill(string templateKey, Dictionary<string, string> vars, Func<string> generator, string[] fallbackPool)
        {
            // Every early exit still substitutes vars, so a disabled worker yields the same text
            // shape as a cache hit.
            if (!Enabled) return ApplyVars(PickFromPool(fallbackPool), vars);
            if (OtbSafeMode.ShouldSkip("llm_workers")) return ApplyVars(PickFromPool(fallbackPool), vars);
            if (string.IsNullOrEmpty(templateKey)) return ApplyVars(PickFromPool(fallbackPool), vars);

            try
            {
                List<string> list;
                if (_cache.TryGetValue(templateKey, out list) && list != null)
                {
                    string picked = null;
                    lock (list)
                    {
                        // Shares the unsynchronised Random with PickFromPool and the worker
                        // threads; a corrupted generator would only skew the pick, and
                        // PickFromPool falls back to pool[0] if it throws.
                        if (list.Count > 0) picked = list[rng.Next(list.Count)];
                    }

                    // The count is read outside the lock, so it can be momentarily stale; at worst
                    // one extra or one missed top-up, and the in-flight guard still keeps a key to
                    // one generation at a time.
                    if (list.Count < VARIANT_TARGET && generator != null) QueueGeneration(templateKey, generator);
                    // A cached list that is still empty falls through to the pool pick at the end,
                    // after top-up has been queued.
                    if (!string.IsNullOrEmpty(picked)) return ApplyVars(picked, vars);
                }
                else if (generator != null)
                {
                    QueueGeneration(templateKey, generator);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("LlmWorker.get.ex", ex.Message);
                }
                catch
                {
                    // best-effort
                }
            }

            // Reached on a cache miss, an empty cached list, or any exception, so the caller
            // always gets a pool line with vars applied, or "" when the pool is null or empty.
            return ApplyVars(PickFromPool(fallbackPool), vars);
        }

        /// <summary>
        /// Runs a one-off (uncached) generation in the background and hands the result to onReady
        /// ("" on failure or when safe mode skips workers).
        /// </summary>
        public static void RequestUnique(Func<string> generator, Action<string> onReady)
        {
            // With generator null or the worker disabled, onReady is never invoked; only the
            // safe-mode path reports "" back.
            if (!Enabled || generator == null) return;
            if (OtbSafeMode.ShouldSkip("llm_workers"))
            {
                try
                {
                    onReady?.Invoke("");
                }
                catch
                {
                    // best-effort
                }

                return;
            }

            Task.Run(() =>
            {
                string text = "";
                try
                {
                    // A throwing or null generator still reaches onReady with "", so the callback
                    // fires exactly once per accepted request.
                    text = generator() ?? "";
                }
                catch (Exception ex)
                {
                    try
                    {
                        OtbCrashTrail.Log("LlmWorker.unique.ex", ex.Message);
                    }
                    catch
                    {
                        // best-effort
                    }
                }

                try
                {
                    onReady?.Invoke(text);
                }
                catch (Exception ex)
                {
                    try
                    {
                        OtbCrashTrail.Log("LlmWorker.uniqueCb.ex", ex.Message);
                    }
                    catch
                    {
                        // best-effort
                    }
                }
            });
        }

        /// <summary>
        /// Number of distinct templateKeys currently cached (observability/tests).
        /// </summary>
        public static int CacheKeyCount => _cache.Count;

        /// <summary>
        /// Total cached bodies across all keys (sum of per-key lists).
        /// </summary>
        public static int CacheVariantTotal
        {
            get
            {
                var total = 0;
                foreach (var kv in _cache)
                {
                    var list = kv.Value;
                    if (list == null) continue;
                    lock (list)
                    {
                        total += list.Count;
                    }
                }

                return total;
            }
        }

        /// <summary>
        /// Number of in-flight generation keys (dedup guard size).
        /// </summary>
        public static int InFlightCount => _inFlight.Count;

        /// <summary>
        /// Cache report — key count + total variants + in-flight count for validation tests.
        /// </summary>
        public static string CacheReport()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("LlmWorker cache: ").Append(_cache.Count).Append(" keys, ");
                sb.Append(CacheVariantTotal).Append(" variants, ");
                sb.Append(_inFlight.Count).Append(" in-flight");
                return sb.ToString();
            }
            catch
            {
                // best-effort
                return "";
            }
        }

        /// <summary>
        /// Drops in-memory cache and in-flight markers (validation reset).
        /// </summary>
        public static void Reset()
        {
            try
            {
                _cache.Clear();
                _inFlight.Clear();
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Raises ThreadPool min threads once — background workers need runnable min threads.
        /// </summary>
        public static void EnsureThreadPoolBumped()
        {
            // Flag is neither locked nor volatile; two racing first calls may both raise the
            // minimum, which is harmless because both set the same values.
            if (_poolBumped) return;
            _poolBumped = true;
            try
            {
                int w, io;
                System.Threading.ThreadPool.GetMinThreads(out w, out io);
                // Only raises the floor: for example a minimum of 8 worker threads becomes 64,
                // while an existing 100 stays 100.
                int nw = Math.Max(w, 64);
                int ni = Math.Max(io, 32);
                System.Threading.ThreadPool.SetMinThreads(nw, ni);
                try
                {
                    OtbCrashTrail.Log("LlmWorker.threadpool", "min worker " + w + " → " + nw + " | min io " + io + " → " + ni);
                }
                catch
                {
                    // best-effort
                }
            }
            catch
            {
                // best-effort — bump is an optimization, not a ship blocker
            }
        }

        /// <summary>
        /// Standalone single-turn LLM call. System prompt = persona/rules, user message = the actual ask.
        /// Uses the OpenAI-compatible path when enabled, otherwise the Anthropic Messages API.
        /// Returns trimmed text, or "" on absent key / empty prompt / refusal / any exception
        /// (caller always keeps its fallback).
        /// </summary>
        public static string SimpleClaudeCall(string systemPrompt, string userPrompt, int maxTokens = 200, string model = null)
        {
            try
            {
                if (OtbSafeMode.ShouldSkip("llm_workers")) return "";
            }
            catch
            {
                // best-effort
            }

            // Compat path — checked FIRST so an empty Claude key never blocks it. Only when compat is
            // off do we fall through to the Anthropic key gate below.
            try
            {
                // Compat path returns from every branch, including failure, so the Anthropic key
                // is never read while compat is on.
                if (PremiumLiveDialog.UseOpenAiCompat)
                {
                    string compatModel = string.IsNullOrEmpty(PremiumLiveDialog.LlmModel) ? "gpt-4o-mini" : PremiumLiveDialog.LlmModel;
                    // A blank user prompt is replaced with "Write it." here; the Anthropic path
                    // substitutes it only for null, and rejects the call when both prompts are
                    // blank.
                    var compatMsgs = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "role", "user" }, { "content", string.IsNullOrWhiteSpace(userPrompt) ? "Write it." : userPrompt } } };
                    string cout = PremiumLiveDialog.CallOpenAiCompatibleSync(systemPrompt ?? "", compatMsgs, compatModel, maxTokens, 12000);
                    // Surrounding quotes are stripped with whitespace trimmed on both sides of
                    // them, so "  \"Hi\"  " becomes Hi.
                    cout = (cout ?? "").Trim().Trim('"').Trim();
                    if (string.IsNullOrWhiteSpace(cout)) return "";
                    // Same refusal prefixes as the Anthropic path below; they must stay in step or
                    // one backend will let refusals into scenes.
                    if (cout.StartsWith("I cannot", StringComparison.OrdinalIgnoreCase) || cout.StartsWith("I can't", StringComparison.OrdinalIgnoreCase) || cout.StartsWith("I'm unable", StringComparison.OrdinalIgnoreCase) || cout.StartsWith("As an AI", StringComparison.OrdinalIgnoreCase)) return "";
                    return cout;
                }
            }
            catch (Exception ce)
            {
                // best-effort — compat path failed; soft fallback ("" == no useful reply)
                try { OtbCrashTrail.Log("LlmWorker.compat.ex", ce.Message); } catch { }
                return "";
            }

            // A failure reading the key falls through to the empty-key return below.
            string apiKey = "";
            try { apiKey = PremiumLiveDialog.AnthropicApiKey ?? ""; } catch { }
            if (string.IsNullOrEmpty(apiKey)) return "";
            // Model and maxTokens are concatenated raw into the JSON, so only the two prompt
            // strings pass through JsonEscape.
            if (string.IsNullOrWhiteSpace(systemPrompt) && string.IsNullOrWhiteSpace(userPrompt)) return "";
            try
            {
                string useModel = model;
                if (string.IsNullOrEmpty(useModel))
                {
                    try
                    {
                        useModel = PremiumLiveDialog.Model ?? "claude-haiku-4-5";
                    }
                    catch
                    {
                        useModel = "claude-haiku-4-5";
                    }
                }

                // Prompt text is escaped so quotes/backslashes inside it don't break the JSON body.
                string body = "{\"model\": \"" + useModel + "\"," +
                              "\"max_tokens\": " + maxTokens + "," +
                              "\"system\": \"" + JsonEscape(systemPrompt ?? "") + "\"," +
                              "\"messages\": [{\"role\": \"user\", \"content\": \"" + JsonEscape(userPrompt ?? "Write it.") + "\"}]}";
                var req = (HttpWebRequest)WebRequest.Create("https://api.anthropic.com/v1/messages");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["x-api-key"] = apiKey;
                req.Headers["anthropic-version"] = "2023-06-01";
                // Timeout covers connecting and getting the response, ReadWriteTimeout covers
                // stream reads; both match the 12000 ms used on the compat path.
                req.Timeout = 12000;
                req.ReadWriteTimeout = 12000;
                var bodyBytes = Encoding.UTF8.GetBytes(body);
                // ContentLength is the UTF-8 byte count, not the character count; "é" is one char
                // but two bytes.
                req.ContentLength = bodyBytes.Length;
                using (var os = req.GetRequestStream())
                {
                    os.Write(bodyBytes, 0, bodyBytes.Length);
                }

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var sr = new StreamReader(stream))
                {
                    var raw = sr.ReadToEnd();
                    string text = (MinimalJson.ExtractAnthropicResponseText(raw) ?? "").Trim().Trim('"').Trim();
                    if (string.IsNullOrWhiteSpace(text)) return "";
                    // Refusal disguised as text — discard so the caller's deterministic fallback
                    // stands instead of surfacing "I cannot help with that..." inside a scene.
                    if (text.StartsWith("I cannot", StringComparison.OrdinalIgnoreCase)
                        || text.StartsWith("I can't", StringComparison.OrdinalIgnoreCase)
                        || text.StartsWith("I'm unable", StringComparison.OrdinalIgnoreCase)
                        || text.StartsWith("As an AI", StringComparison.OrdinalIgnoreCase))
                    {
                        return "";
                    }

                    return text;
                }
            }
            catch (Exception ex)
            {
                // best-effort — network/API failure drops to the honest empty string
                try { OtbCrashTrail.Log("LlmWorker.simpleCall.ex", ex.Message); } catch { }
                return "";
            }
        }

        internal static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Worker path: bounded generation pool (skips when the gate is full).
        /// </summary>
        private static void QueueGeneration(string templateKey, Func<string> generator)
        {
            if (string.IsNullOrEmpty(templateKey) || generator == null) return;
            // Only one task per key may be generating; a second reader of a warming key gets the
            // fallback and queues nothing, so one key never costs two calls at once.
            if (!_inFlight.TryAdd(templateKey, 1)) return;

            Task.Run(() =>
            {
                bool got = false;
                try
                {
                    // Wait(0) never blocks: with three calls already running the task gives up
                    // immediately instead of queuing, and the key is simply retried on a later
                    // read.
                    got = _genGate.Wait(0);
                }
                catch
                {
                    // best-effort
                }

                if (!got)
                {
                    byte _;
                    // The in-flight marker must be dropped on the skip path too, or the key could
                    // never be queued again for the rest of the session.
                    _inFlight.TryRemove(templateKey, out _);
                    try
                    {
                        OtbCrashTrail.Log("LlmWorker.skip", templateKey + " (gate full)");
                    }
                    catch
                    {
                        // best-effort
                    }

                    return;
                }

                try
                {
                    string body = "";
                    try
                    {
                        body = generator() ?? "";
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            OtbCrashTrail.Log("LlmWorker.gen.ex", templateKey + " " + ex.Message);
                        }
                        catch
                        {
                            // best-effort
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        // A key's list is created only once a non-blank body arrives, so a key
                        // whose generations keep failing never gets an empty entry and keeps
                        // taking the queue-on-miss branch.
                        var list = _cache.GetOrAdd(templateKey, _ => new List<string>());
                        lock (list)
                        {
                            // append-only, capped at VARIANT_HARD_CAP.
                            if (list.Count < VARIANT_HARD_CAP) list.Add(body.Trim());
                        }

                        try
                        {
                            // list.Count is read outside the lock here, so the logged total is
                            // approximate.
                            OtbCrashTrail.Log("LlmWorker.cached", templateKey + " → +1 variant (total=" + list.Count + ")");
                        }
                        catch
                        {
                            // best-effort
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // Release runs only when the gate was actually taken, since the skip path
                        // returns before this try; releasing without a matching Wait would push
                        // the semaphore past its limit of 3 and throw.
                        _genGate.Release();
                    }
                    catch
                    {
                        // best-effort
                    }

                    byte _;
                    // Cleared after the gate release and after the variant is stored, so the next
                    // read sees the new count before it may queue another generation.
                    _inFlight.TryRemove(templateKey, out _);
                }
            });
        }

        /// <summary>
        /// Substitutes {{key}} tokens in a model/pool variant.
        /// </summary>
        private static string ApplyVars(string template, Dictionary<string, string> vars)
        {
            if (string.IsNullOrEmpty(template)) return "";
            if (vars == null || vars.Count == 0) return template;
            try
            {
                var result = new StringBuilder(template);
                foreach (var kv in vars)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    // Keys are replaced in dictionary order, and a value that itself contains
                    // {{other}} can be substituted again by a later key.
                    result.Replace("{{" + kv.Key + "}}", kv.Value ?? "");
                }

                return result.ToString();
            }
            catch
            {
                // On any failure the raw template is returned with its {{key}} tokens left in
                // place.
                return template;
            }
        }

        /// <summary>
        /// Random pick from fallback pool (never empty if pool valid).
        /// </summary>
        private static string PickFromPool(string[] pool)
        {
            // A null or empty pool yields "", which ApplyVars also returns as "".
            if (pool == null || pool.Length == 0) return "";
            try
            {
                return pool[rng.Next(pool.Length)];
            }
            catch
            {
                return pool[0];
            }
        }
    }
}
