/*
 * Keeps a per-zone reading of six crowd moods, each on a 0..100 scale, and feeds it into prompt
 * text. Canon facts arrive through a subscription that OnTick sets up on its first call. Each fact
 * pushes mood values by a severity-scaled amount, and Trauma facts also permanently raise that
 * zone's baselines. OnTick loads the saved snapshot once, then about once a second pulls every
 * value a fixed fraction of the way back to its baseline, and writes the values to a tab-separated
 * file about every 30 seconds. All zone state is shared static data guarded by one lock, and the
 * read methods only report zones that already exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RaldaLia
{
    internal static class OtbSocialTemperature
    {
        /// <summary>
        /// Gates Push, OnTick and BuildPromptBlock. Trauma baseline drift and the read methods Get,
        /// DominantAboveBaseline and TryGetSnapshot do not check it.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// The numeric values 0..5 set the column order used by ZONE_BASELINES rows, snapshot
        /// arrays, persisted columns and MoodLabels.
        /// </summary>
        public enum Mood { Fear = 0, Tension = 1, PolicePressure = 2, Celebration = 3, Grief = 4, Instability = 5 }

        // Per-zone values that move in response to canon facts. The decay
        // function settles each mood toward its zone baseline so a single
        // murder doesn't permanently freeze Davis. Values 0..100.
        public sealed class ZoneTemp
        {
            public string ZoneName = "";
            /// <summary>
            /// Current reading per mood, kept within 0..100 by Push. Decay moves it toward the
            /// matching Baselines entry.
            /// </summary>
            public Dictionary<Mood, float> Values = new Dictionary<Mood, float>();
            /// <summary>
            /// Decay target and the reference point for the "above baseline" reads. It is the table
            /// row plus any accumulated Trauma drift.
            /// </summary>
            public Dictionary<Mood, float> Baselines = new Dictionary<Mood, float>();
            public int LastDecayAtMs;
        }
        /// <summary>
        /// Enum.GetValues sorts by underlying value, so index i here lines up with column i of
        /// every baseline row and persisted line.
        /// </summary>
        private static readonly Mood[] ALL_MOODS = (Mood[])Enum.GetValues(typeof(Mood));
        /// <summary>
        /// Zone keys ignore case, so "davis" and "Davis" share one ZoneTemp. ZoneName keeps the
        /// spelling seen first, and that spelling is what Persist writes.
        /// </summary>
        private static readonly Dictionary<string, ZoneTemp> _zones = new Dictionary<string, ZoneTemp>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _zones, the dictionaries inside each ZoneTemp, and the creation of entries in
        /// _baselineDrift.
        /// </summary>
        private static readonly object _lock = new object();

        // Per-mood decay rate (fraction of the gap to the zone baseline
        // closed on each tick). Tension fades fastest, grief is the
        // stickiest.
        private static readonly Dictionary<Mood, float> DECAY_RATE = new Dictionary<Mood, float>()
        {
            { Mood.Fear,           0.008f },
            { Mood.Tension,        0.010f },
            { Mood.PolicePressure, 0.004f },
            { Mood.Celebration,    0.006f },
            { Mood.Grief,          0.002f },
            { Mood.Instability,    0.005f }
        };

        // Baseline mood per zone. Drives both the at-rest reading and the
        // decay target so a quiet Davis day still smells rougher than a
        // quiet Vinewood day.
        private static readonly Dictionary<string, float[]> ZONE_BASELINES = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase)
        {
            // Hood zones — elevated Fear/Tension/Instability/Police at baseline
            { "Davis",              new float[] { 18, 28, 12,  8, 10, 22 } },
            { "Strawberry",         new float[] { 20, 32, 15,  6, 12, 28 } },
            { "Chamberlain Hills",  new float[] { 17, 28, 12,  8, 10, 22 } },
            { "Forum Drive",        new float[] { 18, 28, 12,  8, 10, 22 } },
            { "Grove Street",       new float[] { 14, 22, 10, 12,  8, 18 } },
            { "Rancho",             new float[] { 18, 30, 14, 10, 10, 24 } },
            { "Innocence Boulevard",new float[] { 20, 32, 15,  8, 10, 28 } },
            { "La Mesa",            new float[] { 18, 28, 14, 10, 10, 22 } },
            { "El Burro Heights",   new float[] { 16, 26, 12, 10,  8, 20 } },
            { "Cypress Flats",      new float[] { 16, 24, 10,  8,  8, 20 } },
            // Downtown — higher police, moderate tension
            { "Mission Row",        new float[] { 12, 20, 25,  6,  6, 15 } },
            { "Pillbox Hill",       new float[] { 10, 18, 18, 14,  4, 12 } },
            { "Textile City",       new float[] { 12, 20, 15, 10,  6, 15 } },
            // West LS coast — chill, low heat, high celebration
            { "Vespucci Beach",     new float[] {  8, 12, 12, 32,  4, 10 } },
            { "Vinewood",           new float[] {  8, 14, 14, 30,  4, 12 } },
            { "Vinewood Hills",     new float[] {  6, 10,  8, 18,  4,  8 } },
            { "Del Perro",          new float[] {  8, 12, 10, 24,  4, 10 } },
            { "Rockford Hills",     new float[] {  4,  8,  6, 20,  2,  6 } },
            // Outskirts
            { "Sandy Shores",       new float[] { 14, 22,  8, 12,  6, 22 } },
            { "Paleto Bay",         new float[] {  6, 12,  6, 14,  4, 10 } },
            // Fallback
            { "__default__",        new float[] { 10, 18, 10, 12,  6, 14 } }
        };

        // Baseline drift — Trauma facts permanently raise a zone's
        // baseline for that mood. A "block where stuff happens" stays
        // elevated even after the acute drift decays away.
        private static readonly Dictionary<string, Dictionary<Mood, float>> _baselineDrift = new Dictionary<string, Dictionary<Mood, float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caps the total drift any one mood can gain in one zone. The same value also sets the
        /// size of the Tension push for Kill and Beef facts.
        /// </summary>
        private const float MAX_DRIFT_PER_AXIS = 25f;

        // Event-driven push impulses, scaled by the fact's severity.
        private static float SeverityMultiplier(OtbCanon.Severity sev)
        {
            // Scales every impulse in OnCanonFact. For example, a Heavy robbery pushes Fear by 15
            // × 1.3 = 19.5. Any severity not listed uses 1.
            switch (sev)
            {
                case OtbCanon.Severity.Trivial:  return 0.4f;
                case OtbCanon.Severity.Light:    return 0.7f;
                case OtbCanon.Severity.Moderate: return 1.0f;
                case OtbCanon.Severity.Heavy:    return 1.3f;
                case OtbCanon.Severity.Trauma:   return 1.6f;
                default:                         return 1f;
            }
        }

        /// <summary>
        /// Runs for every Trauma fact with a zone, whatever its Kind, and runs before the acute
        /// pushes. The drift map persists even for zones that have no ZoneTemp yet, so GetOrCreate
        /// can apply it later.
        /// </summary>
        private static void ApplyBaselineDriftIfTrauma(string zone, OtbCanon.Fact f)
        {
            if (f.Sev != OtbCanon.Severity.Trauma) return;
            if (string.IsNullOrEmpty(zone)) return;
            try
            {
                Dictionary<Mood, float> driftMap;
                lock (_lock)
                {
                    // Creates the zone's drift map under the lock, so two facts for a new zone
                    // share a single map.
                    if (!_baselineDrift.TryGetValue(zone, out driftMap))
                    {
                        driftMap = new Dictionary<Mood, float>();
                        _baselineDrift[zone] = driftMap;
                    }
                }
                // Adds to the drift, capped at MAX_DRIFT_PER_AXIS, and moves a live baseline only
                // by the amount actually gained. For example, Tension drift at 24.5 plus 3.5 caps
                // at 25, so the baseline rises by just 0.5. After that, further Trauma adds
                // nothing to that mood.
                Action<Mood, float> bump = (m, delta) =>
                {
                    float cur;
                    if (!driftMap.TryGetValue(m, out cur)) cur = 0f;
                    float next = Math.Min(MAX_DRIFT_PER_AXIS, cur + delta);
                    driftMap[m] = next;
                    lock (_lock)
                    {
                        ZoneTemp zt;
                        if (_zones.TryGetValue(zone, out zt))
                        {
                            // Falls back to 10 if the baseline is missing, matching the fallback
                            // in the decay loop.
                            float b = zt.Baselines.ContainsKey(m) ? zt.Baselines[m] : 10f;
                            zt.Baselines[m] = b + (next - cur);
                        }
                    }
                };
                // Trauma profile: spikes Tension, Fear, PolicePressure,
                // Instability and Grief.
                bump(Mood.Tension,        3.5f);
                // One Trauma fact adds 12.5 in total across five moods. Celebration is never
                // drifted.
                bump(Mood.Fear,           3.0f);
                bump(Mood.PolicePressure, 2.5f);
                bump(Mood.Instability,    2.0f);
                bump(Mood.Grief,          1.5f);

                try { OtbCrashTrail.Log("SocialTemp.trauma_drift", zone + " kind=" + f.Kind.ToString()); } catch { }
            }
            catch { }
        }

        private static bool _subscribed = false;
        /// <summary>
        /// The flag is set before subscribing, so a subscription that throws is logged once and
        /// never retried.
        /// </summary>
        private static void EnsureCanonSubscribed()
        {
            if (_subscribed) return;
            _subscribed = true;
            try
            {
                OtbCanon.Subscribe(OnCanonFact);
                try { OtbCrashTrail.Log("SocialTemp.subscribed", ""); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SocialTemp.sub.ex", ex.Message); } catch { }
            }
        }

        private static void OnCanonFact(OtbCanon.Fact f)
        {
            if (f == null) return;
            // A fact with a null or empty ZoneLabel is dropped completely, with no drift and no
            // pushes.
            string zone = string.IsNullOrEmpty(f.ZoneLabel) ? "" : f.ZoneLabel;
            if (string.IsNullOrEmpty(zone)) return;
            float sevMult = SeverityMultiplier(f.Sev);
            // Drift is applied first, so the acute pushes below land on top of a baseline that has
            // already risen.
            ApplyBaselineDriftIfTrauma(zone, f);
            try
            {
                switch (f.Kind)
                {
                    case OtbCanon.FactKind.Kill:
                        // Worked example for a Moderate kill in a fresh Davis zone: Tension goes
                        // 28→53, Fear 18→36, Instability 22→37, Grief 10→30 and PolicePressure
                        // 12→24. Kinds not listed in this switch push nothing.
                        Push(zone, Mood.Tension,        +MAX_DRIFT_PER_AXIS * sevMult, "kill");
                        Push(zone, Mood.Fear,           +18f * sevMult,     "kill");
                        Push(zone, Mood.Instability,    +15f * sevMult,     "kill");
                        Push(zone, Mood.Grief,          +20f * sevMult,     "kill");
                        Push(zone, Mood.PolicePressure, +12f * sevMult,     "kill");
                        break;
                    case OtbCanon.FactKind.Robbery:
                        Push(zone, Mood.Fear,           +15f * sevMult, "robbery");
                        Push(zone, Mood.Tension,        +10f * sevMult, "robbery");
                        Push(zone, Mood.Instability,    +8f * sevMult,  "robbery");
                        break;
                    case OtbCanon.FactKind.Arrest:
                        // Negative deltas drop values below baseline. Decay then raises them back
                        // toward it.
                        Push(zone, Mood.PolicePressure, -8f * sevMult, "arrest_relief");
                        Push(zone, Mood.Instability,    -5f * sevMult, "arrest_relief");
                        break;
                    case OtbCanon.FactKind.Detective:
                        Push(zone, Mood.PolicePressure, +22f * sevMult, "detective");
                        Push(zone, Mood.Tension,        +10f * sevMult, "detective");
                        break;
                    case OtbCanon.FactKind.Beef:
                        Push(zone, Mood.Tension,        +MAX_DRIFT_PER_AXIS * sevMult, "beef_opened");
                        Push(zone, Mood.Instability,    +12f * sevMult, "beef_opened");
                        break;
                    case OtbCanon.FactKind.FederalRaid:
                        // Heavy and Trauma raids exceed the 0..100 range before clamping. A Trauma
                        // raid adds 60 × 1.6 = 96, so PolicePressure in Mission Row reaches the
                        // clamp at 100.
                        Push(zone, Mood.PolicePressure, +60f * sevMult, "federal");
                        Push(zone, Mood.Fear,           +50f * sevMult, "federal");
                        Push(zone, Mood.Tension,        +40f * sevMult, "federal");
                        Push(zone, Mood.Instability,    +35f * sevMult, "federal");
                        break;
                    case OtbCanon.FactKind.BlockEvent:
                        Push(zone, Mood.Instability,    +18f * sevMult, "block_event");
                        Push(zone, Mood.Tension,        +10f * sevMult, "block_event");
                        break;
                    case OtbCanon.FactKind.Tweet:
                        Push(zone, Mood.Tension, +6f * sevMult, "hostile_tweet");
                        break;
                    case OtbCanon.FactKind.Deal:
                        // Quiet positive — block keeps humming.
                        Push(zone, Mood.Celebration, +3f * sevMult, "deal");
                        break;
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SocialTemp.canon.ex", ex.Message); } catch { }
            }
        }

        // Direct impulse. Used both by the canon-fact listener and by any
        // caller that wants to nudge a specific zone.
        public static void Push(string zone, Mood mood, float delta, string reason = "")
        {
            // Pushing to an unknown zone creates it. Names missing from ZONE_BASELINES get the
            // "__default__" row.
            if (!Enabled || string.IsNullOrEmpty(zone)) return;
            try
            {
                lock (_lock)
                {
                    ZoneTemp zt = GetOrCreate(zone);
                    // Seeds a missing mood from its baseline so the delta applies to a sensible
                    // starting point. GetOrCreate normally fills all six moods.
                    if (!zt.Values.ContainsKey(mood)) zt.Values[mood] = zt.Baselines[mood];
                    // The clamp keeps each value in 0..100 however many impulses stack up.
                    zt.Values[mood] = Clamp(zt.Values[mood] + delta, 0f, 100f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Callers must hold _lock. Push and EnsureLoaded do. A new zone starts with Values equal
        /// to the table row, while Baselines also include any drift recorded earlier.
        /// </summary>
        private static ZoneTemp GetOrCreate(string zone)
        {
            ZoneTemp zt;
            if (_zones.TryGetValue(zone, out zt)) return zt;
            zt = new ZoneTemp { ZoneName = zone, LastDecayAtMs = Environment.TickCount };
            float[] baseline = null;
            // Lookup falls back from the exact zone name to "__default__", and then to the literal
            // row below.
            if (!ZONE_BASELINES.TryGetValue(zone, out baseline)) ZONE_BASELINES.TryGetValue("__default__", out baseline);
            if (baseline == null) baseline = new float[] { 10, 18, 10, 12, 6, 14 };
            // Both bounds keep a short or long baseline row from overrunning either array.
            for (int i = 0; i < ALL_MOODS.Length && i < baseline.Length; i++)
            {
                zt.Baselines[ALL_MOODS[i]] = baseline[i];
                zt.Values[ALL_MOODS[i]] = baseline[i];
            }
            Dictionary<Mood, float> drift;
            // Only Baselines take the drift. For example, a Davis Tension drift of 7 gives a
            // baseline of 35 and a starting value of 28, and decay then lifts the value toward 35.
            if (_baselineDrift.TryGetValue(zone, out drift))
            {
                foreach (KeyValuePair<Mood, float> kv in drift)
                {
                    if (zt.Baselines.ContainsKey(kv.Key)) zt.Baselines[kv.Key] += kv.Value;
                }
            }
            // Registering the zone here makes it visible to decay, the read methods and Persist.
            _zones[zone] = zt;
            return zt;
        }

        // ---- decay -------------------------------------------------
        private static int _lastTickAtMs = Environment.TickCount - TICK_GAP_MS;
        private const int TICK_GAP_MS = 1000;

        /// <summary>
        /// Meant to be called often. Subscription and the snapshot load happen once, before the
        /// first decay, so restored values decay like live ones.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            EnsureCanonSubscribed();
            EnsureLoaded();
            int now = Environment.TickCount;
            // Subtracting two int tick counts stays correct when Environment.TickCount wraps past
            // int.MaxValue, because C# int arithmetic is unchecked by default. The first call
            // always passes the gap check, because _lastTickAtMs starts one gap behind.
            if (now - _lastTickAtMs < TICK_GAP_MS) return;
            // At most one decay pass per second runs, however often OnTick is called.
            _lastTickAtMs = now;
            try
            {
                lock (_lock)
                {
                    // Every known zone decays, including zones loaded from the snapshot that have
                    // seen no fact this session.
                    foreach (ZoneTemp zt in _zones.Values)
                    {
                        foreach (Mood m in ALL_MOODS)
                        {
                            // Fills any mood still missing from its baseline, or from 10, so the
                            // subtraction below has a value to use.
                            if (!zt.Values.ContainsKey(m)) zt.Values[m] = zt.Baselines.ContainsKey(m) ? zt.Baselines[m] : 10f;
                            float baseline = zt.Baselines.ContainsKey(m) ? zt.Baselines[m] : 10f;
                            float cur = zt.Values[m];
                            // The gap shrinks by the factor (1 − rate) each pass. Tension, at
                            // 0.010, halves its gap in about 69 passes. Grief, at 0.002, takes
                            // about 346.
                            float rate = DECAY_RATE.ContainsKey(m) ? DECAY_RATE[m] : 0.005f;
                            // A Davis Tension of 53 gives delta 25, so the next value is 53 − 0.25
                            // = 52.75. A value below baseline has a negative delta and rises.
                            float delta = cur - baseline; // signed
                            // Per-tick decay: cur moves rate * delta toward baseline
                            zt.Values[m] = cur - delta * rate;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SocialTemp.decay.ex", ex.Message); } catch { }
            }
            // Persist snapshot every ~30s.
            const int PERSIST_GAP_MS = 30000;
            // This check is only reached on passes that cleared the one-second gate above.
            if (now - _lastPersistAtMs > PERSIST_GAP_MS)
            {
                _lastPersistAtMs = now;
                try { Persist(); } catch { }
            }
        }

        /// <summary>
        /// Starts at type initialisation, so the first snapshot is written at least 30 seconds
        /// later.
        /// </summary>
        private static int _lastPersistAtMs = Environment.TickCount;

        // ---- read API ----------------------------------------------
        public static float Get(string zone, Mood mood)
        {
            // Returns 0 for a zone nobody has pushed or loaded, not its table baseline. Get never
            // creates a zone.
            if (string.IsNullOrEmpty(zone)) return 0f;
            try
            {
                lock (_lock)
                {
                    ZoneTemp zt;
                    // Unlike Push, this lookup does not create the zone.
                    if (!_zones.TryGetValue(zone, out zt)) return 0f;
                    float v;
                    if (!zt.Values.TryGetValue(mood, out v)) return 0f;
                    return v;
                }
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Returns the mood furthest above its baseline. Ties go to the earlier mood in enum order,
        /// because the comparison is strict. If no mood is above baseline, or the zone is unknown
        /// or null, the result is (Tension, 0).
        /// </summary>
        public static KeyValuePair<Mood, float> DominantAboveBaseline(string zone)
        {
            try
            {
                lock (_lock)
                {
                    ZoneTemp zt;
                    if (!_zones.TryGetValue(zone, out zt)) return new KeyValuePair<Mood, float>(Mood.Tension, 0f);
                    Mood best = Mood.Tension;
                    float bestDelta = 0f;
                    foreach (Mood m in ALL_MOODS)
                    {
                        float cur = zt.Values.ContainsKey(m) ? zt.Values[m] : 0f;
                        float b = zt.Baselines.ContainsKey(m) ? zt.Baselines[m] : 0f;
                        float d = cur - b;
                        // Only positive gaps can win, since bestDelta starts at 0.
                        if (d > bestDelta) { bestDelta = d; best = m; }
                    }
                    return new KeyValuePair<Mood, float>(best, bestDelta);
                }
            }
            catch { return new KeyValuePair<Mood, float>(Mood.Tension, 0f); }
        }

        // Snapshot pass-through for UI / debug.
        public static bool TryGetSnapshot(string zone, out float[] values, out float[] baselines, out float[] drifts)
        {
            // The out arrays are null whenever the method returns false.
            values = null; baselines = null; drifts = null;
            if (string.IsNullOrEmpty(zone)) return false;
            try
            {
                lock (_lock)
                {
                    ZoneTemp zt;
                    if (!_zones.TryGetValue(zone, out zt)) return false;
                    values    = new float[ALL_MOODS.Length];
                    baselines = new float[ALL_MOODS.Length];
                    drifts    = new float[ALL_MOODS.Length];
                    Dictionary<Mood, float> dmap = null;
                    // A zone with no Trauma history has no drift map, so its drifts stay 0.
                    _baselineDrift.TryGetValue(zone, out dmap);
                    for (int i = 0; i < ALL_MOODS.Length; i++)
                    {
                        Mood m = ALL_MOODS[i];
                        values[i]    = zt.Values.ContainsKey(m)    ? zt.Values[m]    : 0f;
                        baselines[i] = zt.Baselines.ContainsKey(m) ? zt.Baselines[m] : 0f;
                        drifts[i]    = (dmap != null && dmap.ContainsKey(m)) ? dmap[m] : 0f;
                    }
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Abbreviations in ALL_MOODS order, matching the TryGetSnapshot arrays index for index.
        /// </summary>
        public static string[] MoodLabels() => new string[] { "Fear", "Tens", "Pol", "Cel", "Grf", "Inst" };

        /// <summary>
        /// Returns an empty string unless at least one mood sits 15 or more above baseline. In the
        /// Moderate-kill Davis example, Fear, Tension, Grief and Instability qualify, and
        /// PolicePressure (12 over) does not.
        /// </summary>
        public static string BuildPromptBlock(string zone)
        {
            if (!Enabled || string.IsNullOrEmpty(zone)) return "";
            try
            {
                lock (_lock)
                {
                    ZoneTemp zt;
                    if (!_zones.TryGetValue(zone, out zt)) return "";
                    // Only inject moods that are meaningfully ABOVE baseline.
                    // Below 15 over baseline → don't surface (avoids firehosing
                    // the prompt on a quiet day).
                    List<string> bits = new List<string>();
                    foreach (Mood m in ALL_MOODS)
                    {
                        float cur = zt.Values.ContainsKey(m) ? zt.Values[m] : 0f;
                        float b = zt.Baselines.ContainsKey(m) ? zt.Baselines[m] : 0f;
                        float d = cur - b;
                        // The gap is measured against the drifted baseline, so a zone with Trauma
                        // history needs a larger spike to show up.
                        if (d < 15f) continue;
                        string bit = DescribeMoodLevel(m, cur, d);
                        if (!string.IsNullOrEmpty(bit)) bits.Add(bit);
                    }
                    if (bits.Count == 0) return "";
                    StringBuilder sb = new StringBuilder();
                    // The leading blank line separates this block from whatever text it is
                    // appended to.
                    sb.AppendLine();
                    sb.AppendLine("=== ZONE MOOD (how this block FEELS right now — let it color your tone, body language, what you bring up) ===");
                    foreach (string b in bits) sb.Append("  * ").AppendLine(b);
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        // Per-mood descriptive fragment for prompt injection. Calibrated
        // at the ~30+ delta tier and the ~50+ tier.
        private static string DescribeMoodLevel(Mood m, float val, float delta)
        {
            // Gaps of 15 up to 30 read ELEVATED, 30 up to 50 read HIGH, and 50 or more read
            // EXTREME. For example, a gap of 25 gives ELEVATED.
            string tier = delta >= 50f ? "EXTREME"
                        : delta >= 30f ? "HIGH"
                        : "ELEVATED";
            switch (m)
            {
                case Mood.Fear:           return tier + " FEAR: people are spooked. Curtains drawn. Folks watching from windows but not coming outside.";
                case Mood.Tension:        return tier + " TENSION: feels like it could pop off any minute. Everyone's on edge, scanning the block.";
                case Mood.PolicePressure: return tier + " POLICE HEAT: blues been crawling all over here. Choppers low. Everyone's whispering.";
                case Mood.Celebration:    return tier + " GOOD ENERGY: people are out, music's on, vibes high. Block is alive.";
                case Mood.Grief:          return tier + " GRIEF: block is mourning. RIP shirts, candles, somebody's auntie crying on the corner.";
                case Mood.Instability:    return tier + " INSTABILITY: nothing feels normal. Routines broken. Anything goes right now.";
            }
            return "";
        }

        // ---- helpers -----------------------------------------------
        private static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Uses the directory of the ini path from LSL.ResolveIniPath, falls back to a relative
        /// "scripts" folder, and as a last resort uses the bare file name.
        /// </summary>
        private static string FilePath
        {
            get
            {
                try
                {
                    string folder = "scripts";
                    // GetDirectoryName can return null, and the ?? keeps "scripts" in that case.
                    try { folder = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? folder; } catch { }
                    return Path.Combine(folder, "OtbSocialTemperature.txt");
                }
                catch { return "OtbSocialTemperature.txt"; }
            }
        }

        // Snapshot load — restores Values per zone but not Baselines (those
        // come from the zone table).
        public static void EnsureLoaded()
        {
            // The flag is set before reading, so a missing or broken file is not retried. Later
            // zones start from their baselines.
            if (_loaded) return;
            _loaded = true;
            try
            {
                string p = FilePath;
                if (!File.Exists(p)) return;
                string[] lines = File.ReadAllLines(p);
                foreach (string raw in lines)
                {
                    // Skips blank lines and the "#" header lines that Persist writes.
                    if (string.IsNullOrEmpty(raw) || raw.StartsWith("#")) continue;
                    string[] parts = raw.Split('\t');
                    // A valid line needs the zone name plus six values. Shorter lines are ignored.
                    if (parts.Length < 7) continue;
                    string zone = parts[0];
                    lock (_lock)
                    {
                        ZoneTemp zt = GetOrCreate(zone);
                        // A field that fails to parse leaves that mood at the baseline value
                        // GetOrCreate gave it.
                        for (int i = 0; i < ALL_MOODS.Length && i + 1 < parts.Length; i++)
                        {
                            float v;
                            // Invariant culture matches the format Persist writes, so decimal
                            // points read back the same on any locale.
                            if (float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                                zt.Values[ALL_MOODS[i]] = v;
                        }
                    }
                }
                try { OtbCrashTrail.Log("SocialTemp.load", "zones=" + _zones.Count); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Set once by EnsureLoaded and never cleared.
        /// </summary>
        private static bool _loaded = false;

        /// <summary>
        /// Overwrites the whole file with current Values only. Baselines and drift are not written,
        /// so the table and fresh Trauma facts rebuild them.
        /// </summary>
        public static void Persist()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Lines starting with "#" are skipped on load, so these two header lines are never
                // parsed.
                sb.AppendLine("# OtbSocialTemperature snapshot " + DateTime.Now.ToString());
                sb.AppendLine("# zone\tfear\ttension\tpolice\tcelebration\tgrief\tinstability");
                lock (_lock)
                {
                    foreach (ZoneTemp zt in _zones.Values)
                    {
                        // A line looks like the zone name followed by six tab-separated values,
                        // such as "Davis\t18.00\t28.00\t12.00\t8.00\t10.00\t22.00".
                        sb.Append(zt.ZoneName);
                        foreach (Mood m in ALL_MOODS)
                        {
                            sb.Append('\t');
                            // Two decimal places in invariant culture keep the file readable by
                            // EnsureLoaded on any locale.
                            sb.Append((zt.Values.ContainsKey(m) ? zt.Values[m] : 0f).ToString("F2", CultureInfo.InvariantCulture));
                        }
                        sb.AppendLine();
                    }
                }
                // The file is written after the lock is released, so disk I/O does not block Push
                // or decay.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }
    }
}
