using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace RaldaLia
{
    /// <summary>
    /// Validates a paid-supporter license for premium features.
    ///
    /// Flow in Initialize:
    ///   - Generate a stable machine fingerprint (MachineGuid + machine name + user name).
    ///   - Check disk cache at scripts\OnTheBlock\RaldaLia_License.cache:
    ///       * If cache matches and ValidatedAt &lt; 168h old, trust it.
    ///       * Otherwise fall through to network re-validation.
    ///   - Network: POST JSON {key, discord_id, machine_id, mod, version} to
    ///     the validator endpoint with a 5s timeout. Parse the response
    ///     for "valid" + "tier" + "expires_at" + "reason".
    ///   - Persist result to cache so subsequent launches skip the network call.
    ///
    /// Offline tolerance:
    ///   - Network failure with no usable cache → Tier = "demo" (premium
    ///     blocked, free features still work).
    ///   - Network failure with a matching cache &lt; 336h old → trust the cache.
    ///
    /// Exposed API:
    ///   PremiumLicense.IsLicensed   - Master "user has paid" toggle.
    ///   PremiumLicense.Tier         - Tier reported by the validator (or "demo"/"dev").
    ///   PremiumLicense.ExpiresAt    - Expiry reported by the validator.
    /// </summary>
    internal static class PremiumLicense
    {
        // ----------------------------------------------------------------
        // Public state
        // ----------------------------------------------------------------
        public static bool IsLicensed { get; private set; } = false;
        public static string Tier { get; private set; } = "demo";
        public static DateTime ExpiresAt { get; private set; } = DateTime.MinValue;
        public static string LastError { get; private set; } = "";

        // Locked features that have already shown their one-shot nudge this session.
        private static readonly HashSet<string> _lockNotices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ----------------------------------------------------------------
        // Locked-feature nudge
        // When a supporter-only feature is declined for an unpaid player, fire one
        // friendly toast so they know why it didn't turn on - without nagging. Each
        // feature notifies AT MOST once per session.
        // ----------------------------------------------------------------
        public static void NotifyLockedOnce(string featureName)
        {
            try
            {
                // A null or empty name is stored as "feature", so all unnamed callers share one
                // notice. The set ignores case, so "Foo" and "foo" also count as one feature.
                string feature = string.IsNullOrEmpty(featureName) ? "feature" : featureName;
                if (_lockNotices.Contains(feature)) return;
                // The name is recorded before the toast is shown, so a toast that throws still
                // counts as the one notice for this session.
                _lockNotices.Add(feature);
                OtbToast.Show(OtbToast.Severity.System,
                    "Supporter feature",
                    feature + " unlocks with the supporter build. patreon.com/Lorravik",
                    "tap", 6000);
            }
            catch { }
        }

        /// <summary>
        /// Validate the license and populate IsLicensed/Tier/ExpiresAt/LastError.
        /// devMode=true bypasses validation only in a dev-bypass build.
        /// </summary>
        public static void Initialize(string licenseKey, string discordId, string endpoint, bool devMode)
        {
            try
            {
                if (devMode && IsDevBypassBuild())
                {
                    IsLicensed = true;
                    Tier = "dev";
                    ExpiresAt = DateTime.UtcNow.AddYears(1);
                    LastError = "";
                    return;
                }
                if (devMode)
                {
                    LastError = "dev mode ignored in public build";
                }

                if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(discordId))
                {
                    IsLicensed = false;
                    Tier = "demo";
                    LastError = "no license configured";
                    return;
                }

                string machineId = MachineFingerprint();

                // Step 1: cache lookup
                CacheRecord cache;
                if (TryLoadCache(out cache))
                {
                    // The hash check ties the cache to this key, id and machine together, so
                    // changing any one of them forces a new check. A cached rejection is reused
                    // just like an approval until it is 168 hours old.
                    if (cache.MatchesKey(licenseKey, discordId, machineId) && cache.IsFresh())
                    {
                        IsLicensed = cache.Valid;
                        Tier = cache.Tier;
                        ExpiresAt = cache.ExpiresAt;
                        LastError = cache.Valid ? "" : "cached license invalid";
                        return;
                    }
                }

                // Step 2: cache miss or stale - try validator.
                string url = ResolveEndpoint(endpoint);
                ValidateResponse resp = CallValidator(url, licenseKey, discordId);

                // A null response means the request, the HTTP status or the parsing failed. A
                // reply that parsed but was rejected does not take this path.
                if (resp == null)
                {
                    // Step 3: network failure - accept stale cache within grace.
                    if (cache != null && cache.MatchesKey(licenseKey, discordId, machineId) && cache.WithinGracePeriod())
                    {
                        IsLicensed = cache.Valid;
                        Tier = cache.Tier;
                        ExpiresAt = cache.ExpiresAt;
                        LastError = "network down, using cached license";
                        return;
                    }
                    IsLicensed = false;
                    Tier = "demo";
                    LastError = "network down and no fresh cache";
                    return;
                }

                IsLicensed = resp.Valid;
                // The tier is null when the reply has no string "tier" value.
                Tier = resp.Tier ?? "demo";
                ExpiresAt = resp.ExpiresAt;
                LastError = resp.Valid ? "" : (resp.Reason ?? "validator rejected");

                // Persist for future launches.
                SaveCache(new CacheRecord
                {
                    KeyHash = HashKey(licenseKey, discordId, machineId),
                    MachineHash = machineId,
                    Valid = resp.Valid,
                    Tier = Tier,
                    ExpiresAt = ExpiresAt,
                    ValidatedAt = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // Never propagate - a license failure must not crash the script.
                IsLicensed = false;
                Tier = "demo";
                LastError = "init error: " + ex.Message;
            }
        }

        // ----------------------------------------------------------------
        // Validator HTTP call - HttpWebRequest, 5s timeout.
        // Returns null on any network/parse failure; caller decides fallback.
        // ----------------------------------------------------------------
        private static ValidateResponse CallValidator(string url, string licenseKey, string discordId)
        {
            try
            {
                // Force TLS 1.2 / 1.3.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                // A timeout throws a WebException, which the catch below turns into null.
                req.Timeout = 5000; // 5 seconds
                req.UserAgent = "OnTheBlock/3.2";

                // This gives the same value as the machineId used for the cache hash in
                // Initialize, because both come from the same inputs.
                string machineId = MachineFingerprint();
                string payload = "{\"key\":\"" + Escape(licenseKey) +
                                 "\",\"discord_id\":\"" + Escape(discordId) +
                                 "\",\"machine_id\":\"" + Escape(machineId) +
                                 "\",\"mod\":\"ontheblock\",\"version\":\"3.2\"}";

                byte[] data = Encoding.UTF8.GetBytes(payload);
                // The length must be the UTF-8 byte count, not the character count, because
                // non-ASCII ids take more than one byte.
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);

                // A non-2xx status throws here, so error bodies are never parsed and the caller
                // treats the server as unreachable.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    return ValidateResponse.ParseLenient(body);
                }
            }
            catch
            {
                return null;
            }
        }

        // ----------------------------------------------------------------
        // Dev-bypass detection. Always false for the shipped release.
        // ----------------------------------------------------------------
        private static bool IsDevBypassBuild()
        {
            return false;
        }

        private static string ResolveEndpoint(string endpoint)
        {
            return DEFAULT_ENDPOINT;
        }

        // ----------------------------------------------------------------
        // Minimal JSON string escape (key/discord/machine ids only)
        // ----------------------------------------------------------------
        private static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        // ----------------------------------------------------------------
        // Hash key so the cache file doesn't store the raw token.
        // ----------------------------------------------------------------
        private static string HashKey(string licenseKey, string discordId, string machineId)
        {
            using (var sha = SHA256.Create())
            {
                // With "::" between the parts, key "a" and id "b" on machine "m" hash "a::b::m".
                // The result is 64 lowercase hex characters.
                byte[] b = Encoding.UTF8.GetBytes(licenseKey + "::" + discordId + "::" + machineId);
                byte[] h = sha.ComputeHash(b);
                var sb = new StringBuilder();
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // ----------------------------------------------------------------
        // Machine fingerprint - SHA-256 of MachineGuid + machine name + user name.
        // Sent to the validator and used for cache binding.
        // ----------------------------------------------------------------
        private static string MachineFingerprint()
        {
            try
            {
                string guid = "";
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        // A missing key or a non-string value leaves the guid empty, and the
                        // fingerprint then rests on machine name and user name alone.
                        guid = key?.GetValue("MachineGuid") as string ?? "";
                    }
                }
                catch { }

                string raw = guid + "|" + Environment.MachineName + "|" + Environment.UserName;
                using (var sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder();
                    for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch
            {
                // Every machine that reaches this fallback gets the same fingerprint.
                return "unknown";
            }
        }

        // ----------------------------------------------------------------
        // Cache I/O - simple key=value text file at scripts\OnTheBlock\RaldaLia_License.cache.
        // ----------------------------------------------------------------
        private const string CACHE_FILENAME = "RaldaLia_License.cache";
        private const string DEFAULT_ENDPOINT =
            "https://ontheblock-license.drataren.workers.dev/validate";

        private static string CachePath()
        {
            try
            {
                // If the scripts directory cannot be resolved, the bare file name is used,
                // relative to the process's current directory.
                return Path.Combine(LSL.ScriptsDirectory, "OnTheBlock", CACHE_FILENAME);
            }
            catch { return CACHE_FILENAME; }
        }

        private static bool TryLoadCache(out CacheRecord cache)
        {
            cache = null;
            try
            {
                string p = CachePath();
                if (!File.Exists(p)) return false;
                string[] lines = File.ReadAllLines(p);
                cache = CacheRecord.Parse(lines);
                return cache != null;
            }
            catch { return false; }
        }

        private static void SaveCache(CacheRecord c)
        {
            try
            {
                string p = CachePath();
                string dir = Path.GetDirectoryName(p);
                // The directory is empty when the path is only the bare file name, and then there
                // is nothing to create.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // The whole file is replaced, so the cache only ever holds the last result.
                File.WriteAllText(p, c.Serialize(), Encoding.UTF8);
            }
            catch { }
        }

        // 7 days. Long enough to avoid hammering the validator on every launch.
        private static int CacheLifetimeHours() { return 168; }
        // 14 days - stale cache is tolerated this long when the validator is unreachable.
        private static int GraceLifetimeHours() { return 336; }

        // ----------------------------------------------------------------
        // Internal models
        // ----------------------------------------------------------------
        private class CacheRecord
        {
            public string KeyHash;
            public string MachineHash;
            public bool Valid;
            public string Tier;
            public DateTime ExpiresAt;
            public DateTime ValidatedAt;

            /// <summary>
            /// An empty KeyHash never matches, so a file without key_hash is ignored rather than
            /// accepted.
            /// </summary>
            public bool MatchesKey(string licenseKey, string discordId, string machineId)
                => !string.IsNullOrEmpty(KeyHash) &&
                   KeyHash == HashKey(licenseKey, discordId, machineId);

            /// <summary>
            /// If validated_at failed to parse, ValidatedAt is MinValue, and the age is far beyond
            /// both limits.
            /// </summary>
            public bool IsFresh()
                => (DateTime.UtcNow - ValidatedAt).TotalHours < CacheLifetimeHours();

            public bool WithinGracePeriod()
                => (DateTime.UtcNow - ValidatedAt).TotalHours < GraceLifetimeHours();

            public string Serialize()
            {
                return "key_hash=" + KeyHash + "\n"
                     + "machine_hash=" + MachineHash + "\n"
                     + "valid=" + (Valid ? "1" : "0") + "\n"
                     + "tier=" + Tier + "\n"
                     + "expires_at=" + ExpiresAt.ToString("o") + "\n"
                     + "validated_at=" + ValidatedAt.ToString("o") + "\n";
            }

            public static CacheRecord Parse(string[] lines)
            {
                try
                {
                    var c = new CacheRecord();
                    foreach (var raw in lines)
                    {
                        string line = (raw ?? "").Trim();
                        int eq = line.IndexOf('=');
                        // Lines with no '=' or with an empty key are skipped.
                        if (eq <= 0) continue;
                        string k = line.Substring(0, eq).Trim().ToLowerInvariant();
                        string v = line.Substring(eq + 1).Trim();
                        switch (k)
                        {
                            case "key_hash":     c.KeyHash = v; break;
                            case "machine_hash": c.MachineHash = v; break;
                            // Only "1" or "true" in any case counts as valid. Anything else, or a
                            // missing line, counts as invalid.
                            case "valid":        c.Valid = (v == "1" || v.ToLowerInvariant() == "true"); break;
                            case "tier":         c.Tier = v; break;
                            // If parsing fails, the out value is reset to DateTime.MinValue.
                            case "expires_at":   DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out c.ExpiresAt); break;
                            case "validated_at": DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out c.ValidatedAt); break;
                        }
                    }
                    return c;
                }
                catch { return null; }
            }
        }

        private class ValidateResponse
        {
            public bool Valid;
            public string Tier;
            public DateTime ExpiresAt;
            public string Reason;

            // Minimal hand-rolled JSON parse.
            public static ValidateResponse ParseLenient(string json)
            {
                try
                {
                    var r = new ValidateResponse();
                    r.Valid = ExtractBool(json, "valid");
                    r.Tier = ExtractString(json, "tier");
                    string e = ExtractString(json, "expires_at");
                    // This uses the current culture. If parsing fails, ExpiresAt is left at
                    // MinValue.
                    if (!string.IsNullOrEmpty(e)) DateTime.TryParse(e, out r.ExpiresAt);
                    r.Reason = ExtractString(json, "reason");
                    return r;
                }
                catch { return null; }
            }

            private static bool ExtractBool(string json, string key)
            {
                // Keys are matched without regard to case. A missing key means false.
                int i = json.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
                if (i < 0) return false;
                int colon = json.IndexOf(':', i);
                if (colon < 0) return false;
                string rest = json.Substring(colon + 1).TrimStart();
                // Only a literal true counts. "1" or a quoted "true" is treated as false.
                return rest.StartsWith("true", StringComparison.OrdinalIgnoreCase);
            }

            private static string ExtractString(string json, string key)
            {
                int i = json.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
                if (i < 0) return null;
                int colon = json.IndexOf(':', i);
                if (colon < 0) return null;
                // The value is read from the first quote after the colon up to the next quote. A
                // missing key or missing quotes give null.
                int q1 = json.IndexOf('"', colon + 1);
                if (q1 < 0) return null;
                int q2 = json.IndexOf('"', q1 + 1);
                if (q2 < 0) return null;
                return json.Substring(q1 + 1, q2 - q1 - 1);
            }
        }
    }
}
