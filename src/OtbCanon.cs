using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.IO;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Canonical Event Log — the SINGLE SOURCE OF TRUTH for "what
    /// happened in the world". Every system that reacts to a world event
    /// routes that event through OtbCanon.Publish(); subscribers read the
    /// canonical fact on the game thread.
    ///   - Every reactive line cites the same fact, and the LLM prompt embeds
    ///     the canonical fact text as ground truth (BuildPromptBlock), so the
    ///     model can't invent names or zones the rest of the world doesn't know.
    /// Persisted to OtbCanon.facts.txt next to the ini (real timestamp only)
    /// so the next session can resume mid-arc without re-canonicalising.
    /// Bounded ring (500 facts); ~30 min of recent play for prompt grounding.
    /// </summary>
    internal static class OtbCanon
    {
        /// <summary>
        /// When false, Publish returns null and OnTick leaves queued facts in the inbox.
        /// </summary>
        public static bool Enabled = true;

        public enum FactKind : int
        {
            Kill,        // someone beat/shot someone — victim, killer, gang, zone, how
            Robbery,     // a player hold-up / mugging event
            Deal,        // pill / drug deal observed
            Arrest,      // anyone got cuffed
            Beef,        // explicit beef declaration between gangs
            Detective,   // a case opened
            BlockEvent,  // a turf-pressure threshold crossed
            FederalRaid, // a D.E.A. vehicle convoy staged in a zone
            Tweet,       // an OEB tweet that the engine wants treated as fact
            Other        // generic
        }

        public enum Severity : int
        {
            Trivial = 0, // banter only
            Light   = 1, // banter + small rep
            Moderate= 2, // banter + cited by name + comet for high-tier NPC
            Heavy   = 3, // comet + zone hit
            Trauma  = 4  // human-feeling consequence (cop killed = witness arc)
        }

        public sealed class Fact
        {
            public string Id;            // "F" + 8 random hex chars, for citations
            public FactKind Kind;
            public Severity Sev;
            public int GameTimeMs;
            public DateTime RealTime;
            public string ActorName;     // who caused / fired (free text)
            public string TargetName;    // who got hit (free text)
            public string TargetGang;    // gang label of victim ("" if unknown)
            public string ZoneLabel;     // human zone name like "Azteca turf"
            public Vector3 ScenePos;     // world pos (best-effort; 0 = unknown)
            public string CanonText;     // the ground-truth one-sentence fact
            public Dictionary<string, string> Tags;
        }

        private const int MAX_KEPT_FACTS = 500;
        /// <summary>
        /// Caps the facts handled per OnTick so a burst is spread over frames.
        /// </summary>
        private const int DRAIN_PER_TICK = 8;

        // Bounded ring (cap 500, ~1-2k bytes each = 1 MB).
        // bumped 200 -> 500 tier2-batched so a busy session (kill +
        //   robbery + detective cases + block events + arrests, easily 30-60
        //   facts/hour at peak turf storm) doesn't FIFO-evict the canonical
        //   fact attached to a still-reacting emitter before its async LLM
        //   completion arrives. Disk log keeps full history; this list is
        //   the in-memory hot path only.
        private static readonly List<Fact> _facts = new List<Fact>(516);
        private static readonly object _factsLock = new object();
        private static readonly ConcurrentQueue<Fact> _inbox = new ConcurrentQueue<Fact>();

        private static readonly List<FactHandler> _subscribers = new List<FactHandler>();
        private static readonly object _subLock = new object();
        public delegate void FactHandler(Fact f);

        // ------------------------------------------------------------------

        /// <summary>Map fact kind -> default severity (so emitters don't have
        /// to consider it).</summary>
        public static Severity SeverityFor(FactKind kind, Dictionary<string, string> tags)
        {
            // A Kill is Trauma only when tags mark the victim as "cop". Civilian and untagged
            // kills are both Heavy.
            switch (kind)
            {
                case FactKind.Kill:
                    if (tags != null)
                    {
                        string vk;
                        if (tags.TryGetValue("victimKind", out vk))
                        {
                            if (vk == "cop") return Severity.Trauma;
                            if (vk == "civ" || vk == "civilian") return Severity.Heavy;
                        }
                    }
                    return Severity.Heavy;
                case FactKind.FederalRaid:  return Severity.Trauma;
                case FactKind.Robbery:      return Severity.Moderate;
                case FactKind.Detective:    return Severity.Moderate;
                case FactKind.BlockEvent:   return Severity.Moderate;
                case FactKind.Arrest:       return Severity.Light;
                case FactKind.Beef:         return Severity.Light;
                case FactKind.Tweet:        return Severity.Light;
                case FactKind.Deal:         return Severity.Trivial;
                default:                    return Severity.Light;
            }
        }

        /// <summary>Subscribe to canonical facts. Handlers are called on the game thread.</summary>
        public static void Subscribe(FactHandler h)
        {
            if (h == null) return;
            lock (_subLock) { _subscribers.Add(h); }
        }

        /// <summary>Publish a fact. Returns the assigned fact (for late
        /// attribution by the caller, e.g. attaching the factId to a pending
        /// async voice job). Safe to call from ANY thread — the inbox is a
        /// lock-free queue and the actual append happens on the game thread.</summary>
        public static Fact Publish(FactKind kind,
                                   string actor, string target, string targetGang,
                                   string zone, Vector3 scene, string canonText,
                                   Dictionary<string, string> tags = null)
        {
            if (!Enabled) return null;
            try
            {
                var f = new Fact();
                // The Id is "F" plus the first 8 hex digits of a new Guid, 9 characters in all.
                f.Id = "F" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                f.Kind = kind;
                f.Sev = SeverityFor(kind, tags);
                // Publish may run off the game thread. If reading game time throws there, the fact
                // gets 0.
                f.GameTimeMs = SafeGameTime();
                f.RealTime = DateTime.Now;
                f.ActorName = actor ?? "";
                f.TargetName = target ?? "";
                f.TargetGang = targetGang ?? "";
                f.ZoneLabel = zone ?? "";
                f.ScenePos = scene;
                f.CanonText = canonText ?? "";
                // The tags are copied, so the caller can reuse or change its dictionary after
                // Publish without touching the queued fact.
                f.Tags = tags != null ? new Dictionary<string, string>(tags) : new Dictionary<string, string>();
                _inbox.Enqueue(f);
                return f;
            }
            catch { return null; }
        }

        private static int SafeGameTime()
        {
            try { return Game.GameTime; } catch { return 0; }
        }

        /// <summary>MAIN THREAD ONLY. Drains the inbox: appends canonical
        /// facts, fans out to subscribers, persists, and trims the ring.</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            int drained = 0;
            Fact f;
            // At most DRAIN_PER_TICK (8) facts are handled per tick, so a burst of 20 publishes
            // takes three ticks. The rest stay queued in order, which bounds the per-frame cost of
            // subscriber calls and disk writes.
            while (drained < DRAIN_PER_TICK && _inbox.TryDequeue(out f))
            {
                drained++;
                // 1) ring append
                try
                {
                    lock (_factsLock)
                    {
                        // Trimming from the front keeps the newest MAX_KEPT_FACTS in publish
                        // order. The newest-first readers below rely on that order.
                        _facts.Add(f);
                        while (_facts.Count > MAX_KEPT_FACTS) _facts.RemoveAt(0);
                    }
                }
                catch { }

                // 2) subscribers
                FactHandler[] subs;
                // Handlers run on a snapshot taken under the lock and are called outside it. A
                // handler may therefore Subscribe without altering the list being iterated, and a
                // subscriber added mid-drain first sees the next fact.
                lock (_subLock) { subs = _subscribers.ToArray(); }
                foreach (var s in subs)
                {
                    // Each handler is isolated. One that throws is logged and skipped, and the
                    // rest still run and the fact is still persisted.
                    try { s(f); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("Canon.sub.ex", ex.Message); } catch { } }
                }

                // 3) persist
                try { AppendToDisk(f); } catch { }
            }
        }

        /// <summary>The most recent canonical fact, or null.</summary>
        public static Fact LatestFactForDiag()
        {
            try
            {
                lock (_factsLock)
                {
                    if (_facts.Count == 0) return null;
                    return _facts[_facts.Count - 1];
                }
            }
            catch { return null; }
        }

        /// <summary>Last N facts (newest first). Read-only snapshot.</summary>
        public static List<Fact> Recent(int n = 10)
        {
            lock (_factsLock)
            {
                // take is the lowest index returned. For example, 3 facts with n = 10 gives take 0
                // and returns all 3, newest first.
                int take = Math.Max(0, _facts.Count - n);
                var r = new List<Fact>(_facts.Count - take);
                for (int i = _facts.Count - 1; i >= take; i--) r.Add(_facts[i]);
                return r;
            }
        }

        /// <summary>Facts of a kind, newest first, search stopped at the first
        /// matching fact older than maxAgeMs.</summary>
        public static List<Fact> Find(FactKind kind, int maxAgeMs)
        {
            var r = new List<Fact>();
            int now = SafeGameTime();
            lock (_factsLock)
            {
                for (int i = _facts.Count - 1; i >= 0; i--)
                {
                    var f = _facts[i];
                    if (f.Kind != kind) continue;
                    // The scan stops at the first fact of this kind older than maxAgeMs, treating
                    // the ring as ordered by game time. Facts loaded from disk have GameTimeMs 0,
                    // so their age is the whole current game time.
                    if ((now - f.GameTimeMs) > maxAgeMs) break;
                    r.Add(f);
                }
            }
            return r;
        }

        /// <summary>Build the ground-truth block injected into per-NPC LLM
        /// prompts. Only facts within maxAgeMs (default 30 game-min) — older
        /// than that doesn't help and adds prompt noise. Caller may pass a
        /// zone label to bias to "right now, here" over "anywhere".</summary>
        public static string BuildPromptBlock(int maxFacts = 6, string zoneFilter = null, int maxAgeMs = 1800000)
        {
            var b = new StringBuilder();
            int inserted = 0;
            int now = SafeGameTime();
            lock (_factsLock)
            {
                for (int i = _facts.Count - 1; i >= 0 && inserted < maxFacts; i--)
                {
                    var f = _facts[i];
                    // This cutoff applies to any fact, whatever its zone or text, so no older fact
                    // behind it is reached.
                    if ((now - f.GameTimeMs) > maxAgeMs) break;
                    // Facts with an empty ZoneLabel pass any zone filter, and a null or empty
                    // filter admits every zone.
                    if (!string.IsNullOrEmpty(zoneFilter) && !string.IsNullOrEmpty(f.ZoneLabel) &&
                        !string.Equals(f.ZoneLabel, zoneFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        // skip facts in a different zone (no relevance)
                        continue;
                    }
                    if (string.IsNullOrEmpty(f.CanonText)) continue;
                    b.Append("  * ").AppendLine(f.CanonText);
                    inserted++;
                }
            }
            // Returns "" when nothing qualifies, so the header is never sent without facts beneath
            // it.
            if (inserted == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== CANONICAL RECENT EVENTS (single source of truth — quote / reference these accurately) ===");
            sb.Append(b.ToString());
            return sb.ToString();
        }

        // ----- persistence ---------------------------------------------------

        private static string LogPath
        {
            get
            {
                try
                {
                    string dir = "scripts";
                    // Falls back to the "scripts" directory when the ini path can't be resolved.
                    try { dir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? dir; } catch { }
                    return Path.Combine(dir, "OtbCanon.facts.txt");
                }
                catch { return "OtbCanon.facts.txt"; }
            }
        }

        private static void AppendToDisk(Fact f)
        {
            try
            {
                // There are seven tab-separated columns, whose order the loader reads as
                // cols[0..6]. Tabs and newlines in CanonText become spaces so a row stays one line
                // with seven columns.
                string row = f.RealTime.ToString("yyyy-MM-dd HH:mm:ss") + "\t" +
                             f.Kind.ToString() + "\t" +
                             f.ZoneLabel + "\t" + f.ActorName + "\t" + f.TargetName + "\t" +
                             f.TargetGang + "\t" + (f.CanonText ?? "").Replace('\t', ' ').Replace('\n', ' ');
                // This runs once per fact on the game thread, inside OnTick's drain.
                File.AppendAllText(LogPath, row + Environment.NewLine);
            }
            catch { }
        }

        private static bool _diskLoaded = false;
        private const int MAX_DISK_FACTS = 500; // matches MAX_KEPT_FACTS

        public static void EnsureLoadedFromDisk()
        {
            if (_diskLoaded) return;
            // The flag is set before loading, so a failed or partial load is not retried this
            // session.
            _diskLoaded = true;
            try
            {
                string p = LogPath;
                if (!File.Exists(p)) return;
                var lines = File.ReadAllLines(p);
                // Only the last MAX_DISK_FACTS lines are read. For example, a 1,200-line file
                // gives start 700 and loads rows 700–1199.
                var start = Math.Max(0, lines.Length - MAX_DISK_FACTS);
                for (int i = start; i < lines.Length; i++)
                {
                    var cols = lines[i].Split('\t');
                    // Rows with fewer than seven columns are skipped silently.
                    if (cols.Length < 7) continue;
                    FactKind k;
                    // A kind name that no longer parses becomes Other rather than dropping the
                    // row.
                    if (!Enum.TryParse(cols[1], out k)) k = FactKind.Other;
                    // Loaded facts get a fresh Id, so Ids are not stable across sessions. Sev is
                    // left at its default, which is Trivial (0), and the scene position stays
                    // zero.
                    var f = new Fact
                    {
                        Id = "F" + System.Guid.NewGuid().ToString("N").Substring(0, 8),
                        Kind = k,
                        GameTimeMs = 0,
                        RealTime = DateTime.TryParse(cols[0], out var dt) ? dt : DateTime.Now,
                        ZoneLabel = cols[2],
                        ActorName = cols[3],
                        TargetName = cols[4],
                        TargetGang = cols[5],
                        CanonText = cols[6],
                        Tags = new Dictionary<string, string>()
                    };
                    // Loaded facts are appended after anything already in the ring and are not
                    // trimmed here. The trim runs on the next OnTick append.
                    lock (_factsLock) { _facts.Add(f); }
                }
                // The count logged is the number of lines read, including any skipped as too
                // short.
                try { OtbCrashTrail.Log("Canon.load", "loaded " + (lines.Length - start)); } catch { }
            }
            catch (Exception e) { try { OtbCrashTrail.Log("Canon.load.ex", e.Message); } catch { } }
        }
    }
}
