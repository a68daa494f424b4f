/*
 * Keeps a short-lived list of law-enforcement unit requests, choosing an agency for each and
 * refusing near-duplicates. RequestUnit picks the agency through PickAgency unless one is forced,
 * compares the request with recent entries in _recent, and adds a new DispatchedUnit when nothing
 * matches. OnTick prunes that same list by age, so it should run regularly to keep the dedupe scan
 * short. All timing uses Environment.TickCount milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GTA;
using GTA.Math;
using RaldaLia.Compat;

namespace RaldaLia
{
    internal static class OtbLEDispatch
    {
        public enum LEAgency
        {
            LSPD,
            LASD,
            CHP,
            FIB,
            NOOSE,
            GED
        }

        /// <summary>
        /// One accepted request; RequestedAtMs is the Environment.TickCount value at creation and
        /// drives both dedupe and expiry.
        /// </summary>
        public sealed class DispatchedUnit
        {
            public int Id;
            public LEAgency Agency;
            public string Reason = "";
            public string Kind = "";
            public Vector3 ScenePos;
            public int Severity;
            public int RequestedAtMs;
        }

        private static readonly List<DispatchedUnit> _recent = new List<DispatchedUnit>();
        /// <summary>
        /// Ids start at 1 and rise by one per accepted request; dedupe-rejected requests consume no
        /// id.
        /// </summary>
        private static int _nextId = 1;
        /// <summary>
        /// A request is rejected if a prior one with the same agency and kind came within this
        /// window (8 s) and within 90 units.
        /// </summary>
        private const int DEDUPE_MS = 8000;
        /// <summary>
        /// Entries older than 5 minutes are dropped by OnTick.
        /// </summary>
        private const int TTL_MS = 300000;

        public static void OnTick()
        {
            try
            {
                int now = Environment.TickCount;
                // Walks backwards so RemoveAt does not shift entries not yet visited.
                for (int i = _recent.Count - 1; i >= 0; i--)
                {
                    if (_recent[i] == null || now - _recent[i].RequestedAtMs > TTL_MS)
                        _recent.RemoveAt(i);
                }
            }
            catch { }
        }

        public static DispatchedUnit RequestUnit(string reason, Vector3 scenePos, int severity, string kind, LEAgency? agencyOverride = null)
        {
            try
            {
                int now = Environment.TickCount;
                // An explicit agency skips the keyword and zone rules, and dedupe then compares
                // against that agency.
                LEAgency agency = agencyOverride ?? PickAgency(scenePos, reason, severity, kind);
                string safeReason = reason ?? "";
                string safeKind = kind ?? "";
                // A prior entry counts as a duplicate only when every test holds: same agency,
                // same kind ignoring case, requested within DEDUPE_MS, and scene within 90 units.
                // For example, two "robbery" calls to LSPD 3 s and 40 units apart yield one unit
                // and then a null.
                foreach (DispatchedUnit prior in _recent)
                {
                    if (prior == null) continue;
                    if (prior.Agency != agency) continue;
                    if (!string.Equals(prior.Kind ?? "", safeKind, StringComparison.OrdinalIgnoreCase)) continue;
                    if (now - prior.RequestedAtMs > DEDUPE_MS) continue;
                    if (prior.ScenePos.DistanceTo(scenePos) > 90f) continue;
                    try { OtbCrashTrail.Log("LEDispatch.dedupe", agency + " " + safeKind + " " + safeReason); } catch { }
                    // Null means the request is already covered; callers also get null when
                    // anything throws.
                    return null;
                }

                DispatchedUnit unit = new DispatchedUnit
                {
                    Id = _nextId++,
                    Agency = agency,
                    Reason = safeReason,
                    Kind = safeKind,
                    ScenePos = scenePos,
                    Severity = Math.Max(0, severity),
                    RequestedAtMs = now
                };
                _recent.Add(unit);
                try { OtbCrashTrail.Log("LEDispatch.request", "#" + unit.Id + " " + agency + " sev=" + severity + " kind=" + safeKind + " reason=" + safeReason); } catch { }
                return unit;
            }
            catch { return null; }
        }

        public static LEAgency PickAgency(Vector3 scenePos, string reason, int severity, string kind)
        {
            try
            {
                string r = (reason ?? "").ToLowerInvariant();
                string k = (kind ?? "").ToLowerInvariant();
                // Checks run in a fixed order and the first match wins: a reason containing
                // "federal" gives FIB even at severity 5, while severity 5 or more with no federal
                // keyword gives NOOSE.
                if (r.Contains("federal") || r.Contains("fib") || k.Contains("federal"))
                    return LEAgency.FIB;
                if (r.Contains("noose") || r.Contains("swat") || k.Contains("noose") || severity >= 5)
                    return LEAgency.NOOSE;
                // Whole-word match: "ged unit" matches, but "charged" does not because a letter
                // precedes "ged".
                if (Regex.IsMatch(r, "(?<![a-z0-9])ged(?![a-z0-9])") || Regex.IsMatch(k, "(?<![a-z0-9])ged(?![a-z0-9])"))
                    return LEAgency.GED;
                // Zone and street lookups each fall back to empty text on failure, which lets the
                // code reach the LSPD default.
                string zone = "";
                try { zone = WorldCompat.GetZoneNameLabel(scenePos) ?? ""; } catch { }
                string z = zone.ToLowerInvariant();
                string street = "";
                try { street = World.GetStreetName(new Vector2(scenePos.X, scenePos.Y)) ?? ""; } catch { }
                string s = street.ToLowerInvariant();
                // Road-name words decide CHP before any county zone check, so a freeway inside a
                // county zone still returns CHP.
                if (s.Contains("freeway") || s.Contains("highway") || s.Contains("route") || z.Contains("chu") || z.Contains("zancudo"))
                    return LEAgency.CHP;
                if (z.Contains("sandy") || z.Contains("paleto") || z.Contains("grapes") || z.Contains("harmo") || z.Contains("chil") || z.Contains("greatc") || z.Contains("sanand") || z.Contains("mtgordo"))
                    return LEAgency.LASD;
            }
            catch { }
            // Reached when no rule matched or an exception was swallowed.
            return LEAgency.LSPD;
        }

        public static string AgencyLabel(LEAgency agency)
        {
            // Any value not named here, LSPD included, yields "LSPD".
            return agency == LEAgency.LASD ? "LASD" :
                agency == LEAgency.CHP ? "CHP" :
                agency == LEAgency.FIB ? "FIB" :
                agency == LEAgency.NOOSE ? "NOOSE" :
                agency == LEAgency.GED ? "GED" :
                "LSPD";
        }
    }
}
