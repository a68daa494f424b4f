using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// The city's memory of what happened: kills, arrests, wanted spikes, warrants, crash
    /// disputes, narcotics stops and detective cases (recorded by OtbLifeDirector). Each incident
    /// carries two director beats that OtbLifeDirector delivers in turn (stage 0 a social post,
    /// stage 1 the neighbourhood mood), and the ledger feeds the morning brief and the per-zone
    /// block of the NPC prompt. Saved as its own &lt;OtbIncidentLedger&gt; section (Save / Load).
    /// </summary>
    internal static class OtbIncidentLedger
    {
        public static bool Enabled = true;

        public enum IncidentKind { Kill, Arrest, Wanted, Warrant, Collision, DrugInvestigation, Detective, Police }

        /// <summary>Ordered: callers compare with &gt;= High.</summary>
        public enum IncidentSeverity { Low, Medium, High, Critical }

        public sealed class Incident
        {
            public IncidentKind Kind;
            public IncidentSeverity Severity;
            public string Title = "";
            public string Detail = "";
            public string Zone = "";
            public Vector3 Position;
            public string Gang = "";
            public string Plate = "";
            /// <summary>Victim fingerprint, case id or warrant reason, whichever the recorder had.</summary>
            public string RefId = "";
            public int RecordedAtMs;
            /// <summary>Beats delivered so far; the director delivers stages 0 and 1.</summary>
            public int DirectorStage;
            public int NextBeatAtMs;
        }

        private const int DIRECTOR_STAGES = 2;
        private const int MAX_INCIDENTS = 60;
        /// <summary>Incidents are kept for two in-game days (48 real minutes each).</summary>
        private const int RETAIN_MS = 2 * 48 * 60 * 1000;
        /// <summary>A repeat of the same incident in the same zone inside this window, before its first beat, updates it instead of adding one.</summary>
        private const int MERGE_WINDOW_MS = 120000;
        private const int PRUNE_INTERVAL_MS = 30000;

        private static readonly object _lock = new object();
        private static readonly List<Incident> _incidents = new List<Incident>();
        private static readonly Random _rng = new Random(Environment.TickCount + 911);
        private static int _lastPruneAtMs;
        private static int _lastBriefAtMs;
        private static bool _briefEverBuilt;

        private static int Now()
        {
            return Game.GameTime;
        }

        public static void Record(IncidentKind kind, IncidentSeverity severity, string title, string detail, string zone,
            Vector3 pos, string gang, string plate, string refId)
        {
            if (!Enabled) return;
            int now = Now();
            lock (_lock)
            {
                Incident same = _incidents.LastOrDefault(i => i.Kind == kind && i.DirectorStage == 0
                    && string.Equals(i.Zone, zone ?? "", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(i.Title, title ?? "", StringComparison.Ordinal)
                    && now - i.RecordedAtMs < MERGE_WINDOW_MS);
                if (same != null)
                {
                    if (severity > same.Severity) same.Severity = severity;
                    same.Detail = detail ?? "";
                    same.Position = pos;
                    same.RecordedAtMs = now;
                    return;
                }
                _incidents.Add(new Incident
                {
                    Kind = kind,
                    Severity = severity,
                    Title = title ?? "",
                    Detail = detail ?? "",
                    Zone = zone ?? "",
                    Position = pos,
                    Gang = gang ?? "",
                    Plate = plate ?? "",
                    RefId = refId ?? "",
                    RecordedAtMs = now,
                    DirectorStage = 0,
                    // The city takes a little while to start talking.
                    NextBeatAtMs = now + _rng.Next(30000, 90000),
                });
                if (_incidents.Count > MAX_INCIDENTS) _incidents.RemoveAt(0);
            }
            try { OtbCrashTrail.Log("IncidentLedger.record", kind + " " + severity + " " + (title ?? "") + " @" + (zone ?? "")); } catch { }
        }

        /// <summary>Drops incidents older than the retention window (checked every 30 s).</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            int tick = Environment.TickCount;
            if (_lastPruneAtMs != 0 && tick - _lastPruneAtMs < PRUNE_INTERVAL_MS) return;
            _lastPruneAtMs = tick;
            int now = Now();
            lock (_lock) _incidents.RemoveAll(i => now - i.RecordedAtMs > RETAIN_MS);
        }

        /// <summary>Incidents whose next beat is due, most severe first, then oldest; at most max.</summary>
        public static List<Incident> PendingDirectorBeats(int now, int max)
        {
            lock (_lock)
            {
                return _incidents
                    .Where(i => i.DirectorStage < DIRECTOR_STAGES && now - i.NextBeatAtMs >= 0)
                    .OrderByDescending(i => i.Severity)
                    .ThenBy(i => i.RecordedAtMs)
                    .Take(Math.Max(0, max))
                    .ToList();
            }
        }

        /// <summary>Marks the current beat delivered and schedules the next one delayMs from now.</summary>
        public static void AdvanceDirectorBeat(Incident i, int delayMs)
        {
            if (i == null) return;
            int now = Now();
            lock (_lock)
            {
                i.DirectorStage++;
                i.NextBeatAtMs = now + Math.Max(0, delayMs);
            }
        }

        /// <summary>
        /// Up to two incidents recorded since the last brief (worst first), e.g. "Last night:
        /// officer killed in Davis; warrant issued in Strawberry." "" when nothing new happened.
        /// </summary>
        public static string BuildMorningBriefLine()
        {
            int now = Now();
            List<Incident> picked;
            lock (_lock)
            {
                int since = _lastBriefAtMs;
                bool all = !_briefEverBuilt;
                picked = _incidents
                    .Where(i => all || i.RecordedAtMs - since > 0)
                    .OrderByDescending(i => i.Severity)
                    .ThenByDescending(i => i.RecordedAtMs)
                    .Take(2)
                    .ToList();
                _lastBriefAtMs = now;
                _briefEverBuilt = true;
            }
            if (picked.Count == 0) return "";
            return "Last night: " + string.Join("; ", picked.Select(i =>
                i.Title.ToLowerInvariant() + (string.IsNullOrEmpty(i.Zone) ? "" : " in " + i.Zone))) + ".";
        }

        /// <summary>
        /// Prompt block for an NPC at location: the latest incidents in that zone, then the
        /// critical ones elsewhere in the city. "" when there is nothing to tell.
        /// </summary>
        public static string BuildPromptBlock(string location)
        {
            int now = Now();
            List<Incident> local, elsewhere;
            lock (_lock)
            {
                string loc = location ?? "";
                local = loc.Length == 0 ? new List<Incident>() : _incidents
                    .Where(i => string.Equals(i.Zone, loc, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(i => i.RecordedAtMs)
                    .Take(4)
                    .ToList();
                elsewhere = _incidents
                    .Where(i => i.Severity == IncidentSeverity.Critical && !local.Contains(i))
                    .OrderByDescending(i => i.RecordedAtMs)
                    .Take(2)
                    .ToList();
            }
            if (local.Count == 0 && elsewhere.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== INCIDENT LEDGER (what people know happened lately; street talk, not proof) ===");
            if (local.Count > 0)
            {
                sb.AppendLine("Around " + location + ":");
                foreach (var i in local) sb.AppendLine(Line(i, now));
            }
            if (elsewhere.Count > 0)
            {
                sb.AppendLine("Elsewhere in the city:");
                foreach (var i in elsewhere) sb.AppendLine(Line(i, now) + (string.IsNullOrEmpty(i.Zone) ? "" : " (" + i.Zone + ")"));
            }
            return sb.ToString();
        }

        private static string Line(Incident i, int now)
        {
            int mins = Math.Max(0, (now - i.RecordedAtMs) / 60000);
            string ago = mins < 2 ? "just now" : mins + " min ago";
            string detail = string.IsNullOrEmpty(i.Detail) ? "" : " - " + (i.Detail.Length > 120 ? i.Detail.Substring(0, 120) : i.Detail);
            return "- " + ago + ": " + i.Title + " [" + i.Severity.ToString().ToLowerInvariant() + "]" + detail;
        }

        public static void Wipe()
        {
            lock (_lock)
            {
                _incidents.Clear();
                _lastBriefAtMs = 0;
                _briefEverBuilt = false;
            }
        }

        /// <summary>Times are stored relative to now (age, beat due-in), since game time restarts each session.</summary>
        public static XElement Save()
        {
            int now = Now();
            var el = new XElement("OtbIncidentLedger");
            lock (_lock)
            {
                foreach (var i in _incidents)
                {
                    el.Add(new XElement("I",
                        new XAttribute("k", i.Kind.ToString()),
                        new XAttribute("s", i.Severity.ToString()),
                        new XAttribute("t", i.Title ?? ""),
                        new XAttribute("d", i.Detail ?? ""),
                        new XAttribute("z", i.Zone ?? ""),
                        new XAttribute("g", i.Gang ?? ""),
                        new XAttribute("p", i.Plate ?? ""),
                        new XAttribute("r", i.RefId ?? ""),
                        new XAttribute("x", i.Position.X),
                        new XAttribute("y", i.Position.Y),
                        new XAttribute("zz", i.Position.Z),
                        new XAttribute("age", Math.Max(0, now - i.RecordedAtMs)),
                        new XAttribute("stage", i.DirectorStage),
                        new XAttribute("due", i.NextBeatAtMs - now)));
                }
            }
            return el;
        }

        /// <summary>Clears the ledger, then reads the element; a null element leaves it empty.</summary>
        public static void Load(XElement el)
        {
            Wipe();
            if (el == null) return;
            int now = Now();
            lock (_lock)
            {
                foreach (var x in el.Elements("I"))
                {
                    try
                    {
                        IncidentKind kind;
                        IncidentSeverity sev;
                        if (!Enum.TryParse((string)x.Attribute("k") ?? "", out kind)) continue;
                        if (!Enum.TryParse((string)x.Attribute("s") ?? "", out sev)) sev = IncidentSeverity.Medium;
                        _incidents.Add(new Incident
                        {
                            Kind = kind,
                            Severity = sev,
                            Title = (string)x.Attribute("t") ?? "",
                            Detail = (string)x.Attribute("d") ?? "",
                            Zone = (string)x.Attribute("z") ?? "",
                            Gang = (string)x.Attribute("g") ?? "",
                            Plate = (string)x.Attribute("p") ?? "",
                            RefId = (string)x.Attribute("r") ?? "",
                            Position = new Vector3((float?)x.Attribute("x") ?? 0f, (float?)x.Attribute("y") ?? 0f, (float?)x.Attribute("zz") ?? 0f),
                            RecordedAtMs = now - ((int?)x.Attribute("age") ?? 0),
                            DirectorStage = (int?)x.Attribute("stage") ?? DIRECTOR_STAGES,
                            NextBeatAtMs = now + ((int?)x.Attribute("due") ?? 0),
                        });
                    }
                    catch { }
                }
                while (_incidents.Count > MAX_INCIDENTS) _incidents.RemoveAt(0);
            }
        }
    }
}
