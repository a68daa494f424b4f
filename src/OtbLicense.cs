/*
 * Checks a license key against a remote verify endpoint once per session and remembers the outcome
 * across sessions in a small cache file. LoadFromIni supplies the key and endpoint.
 * StartBackgroundValidation then reads the cache synchronously before handing ValidateNow to a
 * thread-pool task, so a cached timestamp is already in place if the network call fails.
 * ValidateNow writes the static fields that Tier, ExpiresAt and Reason expose, and persists them
 * through SaveCacheToDisk.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;

namespace RaldaLia
{
    /// <summary>
    /// License guard. On script start the license key is checked once against
    /// the verify endpoint ({endpoint}/{key}).
    ///
    /// Cache: successful validations are persisted to OnTheBlock_license.cache.
    /// If the network fails and a cached active result is less than 7 days old,
    /// it is honoured.
    /// </summary>
    internal static class OtbLicense
    {
        /// <summary>
        /// When false, StartBackgroundValidation and ValidateNow return at once and IsActive
        /// reports false.
        /// </summary>
        public static bool Enabled = true;

        private static string _licenseKey = "";
        private static string _verifyEndpoint = "https://verify.license-host.example/v1/verify";
        /// <summary>
        /// Set from the server's answer or from the cache, and consulted when deciding whether the
        /// offline grace applies.
        /// </summary>
        private static bool _validatedActive = false;
        private static string _tier = "";
        private static string _expiresAt = "";
        private static DateTime _lastCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Start of the grace window. It is set either by a parsed response or by the timestamp
        /// read from the cache file.
        /// </summary>
        private static DateTime _lastSuccessfulCheckUtc = DateTime.MinValue;
        private static string _reason = "";
        private static bool _hasRun = false;

        private const int CACHE_TTL_MS = 24 * 60 * 60 * 1000;  // 24h
        /// <summary>
        /// 604,800,000 ms, which still fits in an int.
        /// </summary>
        private const int OFFLINE_GRACE_MS = 7 * 24 * 60 * 60 * 1000; // 7d offline grace

        public static void LoadFromIni(Func<string, string, string> get)
        {
            try
            {
                // The LIVE_DIALOG section is read first; the ONTHEBLOCK section is used only when
                // that key is empty or missing. A null delegate leaves the key empty.
                string key = get?.Invoke("LIVE_DIALOG", "LICENSE_KEY") ?? "";
                if (string.IsNullOrEmpty(key)) key = get?.Invoke("ONTHEBLOCK", "LICENSE_KEY") ?? "";
                _licenseKey = (key ?? "").Trim();
                string ep = get?.Invoke("LIVE_DIALOG", "LICENSE_VERIFY_URL") ?? "";
                if (!string.IsNullOrEmpty(ep)) _verifyEndpoint = ep.Trim();
                // Only the key's length is logged, never its text.
                try { OtbCrashTrail.Log("License.loaded", "key=" + (string.IsNullOrEmpty(_licenseKey) ? "MISSING" : "set(len=" + _licenseKey.Length + ")")); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Gate for paid gameplay features. Currently always false.
        /// </summary>
        public static bool IsActive()
        {
            if (!Enabled) return false;
            return false;
        }

        public static string Tier { get { return _tier; } }
        public static string ExpiresAt { get { return _expiresAt; } }
        public static string Reason { get { return _reason; } }

        /// <summary>Fire the background validation. Safe to call multiple
        /// times - only the first actually does work.</summary>
        public static void StartBackgroundValidation()
        {
            if (!Enabled) return;
            if (_hasRun) return;
            // The flag is set before the cache read and the task launch, so repeat calls return
            // even if that first attempt fails.
            _hasRun = true;
            try { LoadCacheFromDisk(); } catch { }
            Task.Run(() =>
            {
                try { ValidateNow(); }
                catch (Exception ex) { try { OtbCrashTrail.Log("License.validate.ex", ex.Message); } catch { } }
            });
        }

        /// <summary>Synchronous validate; called from worker thread above.</summary>
        public static void ValidateNow()
        {
            if (!Enabled) return;
            // Without a key no request is made, and the in-memory state, including anything read
            // from the cache, is marked inactive.
            if (string.IsNullOrEmpty(_licenseKey))
            {
                _validatedActive = false;
                _reason = "no_key";
                return;
            }
            try
            {
                _lastCheckUtc = DateTime.UtcNow;
                // A trailing slash on the endpoint is dropped and the key is URL-escaped, so a key
                // "AB C" is appended as "/AB%20C".
                string url = _verifyEndpoint.TrimEnd('/') + "/" + Uri.EscapeDataString(_licenseKey);
                // Adds TLS 1.2 to whatever protocols are already enabled rather than replacing
                // them.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = "OnTheBlock-License/1.0";
                string body;
                // HttpWebRequest throws for error status codes, so a 4xx or 5xx answer takes the
                // same path as a dropped connection below.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();
                // Minimal JSON parse: valid + tier + expires_at + reason.
                bool valid = body.Contains("\"valid\":true") || body.Contains("\"valid\": true");
                _validatedActive = valid;
                _tier = ExtractField(body, "tier");
                _expiresAt = ExtractField(body, "expires_at");
                string why = ExtractField(body, "reason");
                // A valid result clears the reason; an invalid one uses the server's reason, or
                // "invalid" when none is given.
                _reason = valid ? "" : (string.IsNullOrEmpty(why) ? "invalid" : why);
                // Any parsed response, valid or not, refreshes this timestamp and the cache file.
                _lastSuccessfulCheckUtc = DateTime.UtcNow;
                SaveCacheToDisk();
                try { OtbCrashTrail.Log("License.validated", "valid=" + valid + " tier=" + _tier + " expires=" + _expiresAt); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("License.networkFail", ex.Message); } catch { }
                // Network failed. If we have a recent successful validation,
                // honour it for the offline grace window.
                if (_lastSuccessfulCheckUtc != DateTime.MinValue)
                {
                    double ageMs = (DateTime.UtcNow - _lastSuccessfulCheckUtc).TotalMilliseconds;
                    // Grace needs both a success under 7 days old and a last known active state.
                    // In that case the previous tier and expiry stay untouched.
                    if (ageMs <= OFFLINE_GRACE_MS && _validatedActive)
                    {
                        _reason = "offline_grace";
                        return;
                    }
                }
                _validatedActive = false;
                _reason = "network_fail";
            }
        }

        /// <summary>
        /// Finds the first "field":" pattern, ignoring case, and returns the text up to the next
        /// double quote; for example {"tier":"pro"} yields "pro". A space after the colon, a
        /// non-string value or a missing field yields "".
        /// </summary>
        private static string ExtractField(string json, string field)
        {
            try
            {
                string key = "\"" + field + "\":\"";
                int idx = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return "";
                int s = idx + key.Length;
                int e = json.IndexOf("\"", s);
                if (e < 0) return "";
                return json.Substring(s, e - s);
            }
            catch { return ""; }
        }

        private static string CachePath
        {
            get
            {
                try
                {
                    string dir = "scripts";
                    // The cache sits beside the resolved INI file; "scripts" is used when that
                    // lookup throws or gives no directory.
                    try { dir = System.IO.Path.GetDirectoryName(RaldaLia.LSL.ResolveIniPath()) ?? dir; } catch { }
                    return System.IO.Path.Combine(dir, "OnTheBlock_license.cache");
                }
                catch { return "OnTheBlock_license.cache"; }
            }
        }

        private static void SaveCacheToDisk()
        {
            try
            {
                // Produces text such as "<timestamp>|valid=true|tier=pro|expires=...|reason=",
                // with the timestamp first in round-trip "o" format.
                string payload = _lastSuccessfulCheckUtc.ToString("o")
                    + "|valid=" + (_validatedActive ? "true" : "false")
                    + "|tier=" + _tier
                    + "|expires=" + _expiresAt
                    + "|reason=" + _reason;
                System.IO.File.WriteAllText(CachePath, payload);
            }
            catch { }
        }

        private static void LoadCacheFromDisk()
        {
            try
            {
                if (!System.IO.File.Exists(CachePath)) return;
                string raw = System.IO.File.ReadAllText(CachePath);
                string[] parts = raw.Split('|');
                // Needs at least a timestamp and one field; otherwise nothing is loaded.
                if (parts.Length < 2) return;
                DateTime ts;
                // An unparseable timestamp aborts the load before any field is applied, keeping
                // the earlier in-memory values.
                if (!DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out ts)) return;
                _lastSuccessfulCheckUtc = ts;
                // The timestamp part has no '=' and is skipped here. Unknown keys are ignored, and
                // only the literal "true" marks the cache as active.
                foreach (string p in parts)
                {
                    int eq = p.IndexOf('=');
                    if (eq < 0) continue;
                    string k = p.Substring(0, eq);
                    string v = p.Substring(eq + 1);
                    if (k == "valid") _validatedActive = (v == "true");
                    else if (k == "tier") _tier = v;
                    else if (k == "expires") _expiresAt = v;
                    else if (k == "reason") _reason = v;
                }
                try { OtbCrashTrail.Log("License.cacheLoaded", "valid=" + _validatedActive + " tier=" + _tier); } catch { }
            }
            catch { }
        }
    }
}
