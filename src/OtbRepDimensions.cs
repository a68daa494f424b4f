using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace RaldaLia {
    /// <summary>
    /// Multi-axis reputation. Replaces the single signed "respect" number with
    /// 9 independent dimensions — all signed -100..+100 so the neutral state
    /// is zero, and negative values mean the axis is *disparaged* rather
    /// than absent. This is how "solo grinder with 0 respect bc students
    /// don't go back to school" and "Ballas bitch put a body on Vagos +
    /// 5 Ballas killed student heavy" can coexist as TRUE simultaneously.
    ///
    /// Axes:
    ///   Respect      — wider crew/NPC respect (positive = earned, negative = disrespected)
    ///   Fear         — fear magnitude (negative = nobody fears you, positive = dangerous)
    ///   Clout        — networking + public-figure respect (tweets, lead-outs, vendor cred)
    ///   Heat         — police awareness (positive = wanted, negative unrealistic but tolerated for cleanliness)
    ///   Loyalty      — held homies up (positive = reliable, negative = unreliable to own crew)
    ///   SnitchSusp   — how much you've been seen around police/informants (positive = snitch risk)
    ///   PlugTrust    — fence/dealer reliability (positive = trusted weight mover, negative = unreliable)
    ///   WomenAppeal  — modest sex/romance signal
    ///   CivilianHate — civilians view you negatively (positive = "that cunt killed civs")
    ///
    /// Storage: dictionary, persisted as a &lt;RepDimensions&gt; element.
    ///
    /// All decay: every 30s, axes with no bump in the last 2 hours drift 1 toward 0.
    /// So one-off bad acts don't permanently poison the dimension.
    /// </summary>
    internal static class OtbRepDimensions {

        public static bool Enabled = true;

        /// <summary>
        /// Enum order sets the order of the XML children and of the items in the context block.
        /// Persisted data is matched by name, so renaming a member orphans its saved value.
        /// </summary>
        public enum Axis {
            Respect,
            Fear,
            Clout,
            Heat,
            Loyalty,
            SnitchSusp,
            PlugTrust,
            WomenAppeal,
            CivilianHate,
        }

        private static readonly Dictionary<Axis, int> _values = new Dictionary<Axis, int>();
        /// <summary>
        /// An axis missing from this map reads as last bumped at time 0. Once game time passes 2h,
        /// such an axis decays on the next decay tick.
        /// </summary>
        private static readonly Dictionary<Axis, int> _lastBumpAtGameTime = new Dictionary<Axis, int>();
        private const int DECAY_THRESHOLD_MS = 2 * 60 * 60 * 1000; // 2 hours of game time.
        private const int DECAY_TICK_INTERVAL_MS = 30 * 1000;     // Check decay every 30s.
        private static int _lastDecayTickAtMs = 0;

        static OtbRepDimensions() {
            // Seeding every axis to 0 lets Get and OnTick rely on a value being present. Get still
            // falls back to 0 through TryGetValue.
            foreach (Axis a in Enum.GetValues(typeof(Axis))) _values[a] = 0;
        }

        // -------- Read --------

        public static int Get(Axis a) {
            int v;
            _values.TryGetValue(a, out v);
            return v;
        }

        // -------- Write --------

        public static void Bump(Axis a, int delta, string reason = "") {
            if (!Enabled) return;
            try {
                int cur;
                if (!_values.TryGetValue(a, out cur)) cur = 0;
                // Clamped to -100..+100. For example, at 95 a +20 cop-kill Heat bump stores 100,
                // and at -90 a -30 plea Heat bump stores -100.
                int neu = Math.Max(-100, Math.Min(100, cur + delta));
                _values[a] = neu;
                // Every bump restarts the axis's 2h decay grace, even one of size 0. A failed
                // game-time read records 0.
                _lastBumpAtGameTime[a] = TryGameTime();
                // Logging is nested inside its own try, so a logging failure never undoes the
                // stored value.
                try { OtbCrashTrail.Log("Rep." + a.ToString(), (delta >= 0 ? "+" : "") + delta + " → " + neu + " (" + reason + ")"); } catch { }
            } catch { }
        }

        // --- Tier classifier for prompt readability ---
        // Bracket lookup so the LLM gets a human-readable signpost
        // alongside the raw -100..+100 number.
        //
        //   LEGENDARY: >= 80
        //   STRONG:    >= 50
        //   RISING:    >= 25
        //   EMERGING:  >= 10
        //   NEUTRAL:   >= -9
        //   WEAK:      >= -24
        //   POOR:      >= -49
        //   BROKEN:    >= -79
        //   DEAD:      < -79
        //
        // For CivilianHate, SnitchSusp and Heat (by magnitude):
        //   CRITICAL: >= 80
        //   HIGH:     >= 50
        //   MODERATE: >= 25
        //   LOW:      >= 10
        //   CLEAN:    < 10
        public static string TierFor(Axis a) {
            int v = Get(a);
            // These three axes are graded by absolute value, so Heat -60 reads HIGH, the same as
            // +60.
            if (a == Axis.CivilianHate || a == Axis.SnitchSusp || a == Axis.Heat) {
                int mag = Math.Abs(v);
                if (mag >= 80) return "CRITICAL";
                if (mag >= 50) return "HIGH";
                if (mag >= 25) return "MODERATE";
                if (mag >= 10) return "LOW";
                return "CLEAN";
            }
            // Standard bracket for reputation axes (Respect, Fear, Clout,
            // Loyalty, PlugTrust, WomenAppeal).
            if (v >= 80) return "LEGENDARY";
            if (v >= 50) return "STRONG";
            if (v >= 25) return "RISING";
            if (v >= 10) return "EMERGING";
            // NEUTRAL covers -9..+9. This matches the |v| < 10 filter in BuildContextBlock, so a
            // NEUTRAL axis never appears in the prompt.
            if (v >= -9) return "NEUTRAL";
            if (v >= -24) return "WEAK";
            if (v >= -49) return "POOR";
            if (v >= -79) return "BROKEN";
            return "DEAD";
        }

        public static string BuildContextBlock() {
            if (!Enabled) return "";
            try {
                List<string> lines = new List<string>();
                // Show ONLY non-neutral axes in the prompt block — keeps the
                // LLM context tight and bounded as the player's history deepens.
                foreach (Axis a in Enum.GetValues(typeof(Axis))) {
                    int v = Get(a);
                    // Any axis with |v| of 10 or more is listed. For example, Respect 12 gives
                    // "Respect=12 (EMERGING)".
                    if (Math.Abs(v) < 10) continue;
                    string tier = TierFor(a);
                    lines.Add(a.ToString() + "=" + v + " (" + tier + ")");
                }
                // Returns an empty string, not a header with no rows, so callers can append the
                // result unconditionally.
                if (lines.Count == 0) return ""; // nothing meaningful yet — stay silent.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== PLAYER REP DIMENSIONS ===");
                sb.AppendLine(string.Join(" · ", lines));
                sb.AppendLine("This NPC weights the axis that matters to THEIR archetype: women → WomenAppeal, plugs → PlugTrust, civilians → CivilianHate + Fear, opps → Respect + Fear, cops → Heat + SnitchSusp, homies → Loyalty + Respect.");
                return sb.ToString();
            } catch { return ""; }
        }

        // -------- Decay --------
        public static void OnTick() {
            if (!Enabled) return;
            try {
                // The decay cadence uses wall-clock TickCount, while the 2h freshness test uses
                // GameTime, so the two clocks are compared separately and never mixed.
                int now = Environment.TickCount;
                // The first call after start decays at once, because _lastDecayTickAtMs starts at
                // 0, which means never.
                if (_lastDecayTickAtMs != 0 && now - _lastDecayTickAtMs < DECAY_TICK_INTERVAL_MS) return;
                _lastDecayTickAtMs = now;
                int gt = TryGameTime();
                foreach (Axis a in Enum.GetValues(typeof(Axis))) {
                    int v = Get(a);
                    if (v == 0) continue;
                    int lastBump;
                    _lastBumpAtGameTime.TryGetValue(a, out lastBump);
                    // An axis bumped within the last 2h of game time is left alone. After that it
                    // moves one step per 30s tick, so an axis at 100 takes about 50 minutes to
                    // reach 0.
                    if (gt - lastBump < DECAY_THRESHOLD_MS) {
                        // Recent reinforcement keeps the signal fresh.
                        continue;
                    }
                    // Drift 1 toward 0 per decay tick.
                    int step = (v > 0) ? -1 : 1;
                    // Decay writes the value directly and does not touch the bump time, so decay
                    // never extends its own grace window.
                    _values[a] = v + step;
                }
            } catch { }
        }

        private static int TryGameTime() {
            try { return GTA.Game.GameTime; } catch { return 0; }
        }

        // -------- Event hooks (called from kill/case/plea/etc. handlers) --------

        public static void OnGangKill(string victimGang) {
            Bump(Axis.Fear, +4, "gang kill " + victimGang);
            Bump(Axis.Respect, +2, "earned a body on " + victimGang);
            Bump(Axis.Heat, +2, "police awareness");
        }

        public static void OnCivilianKill() {
            Bump(Axis.Heat, +8, "civ kill");
            Bump(Axis.CivilianHate, +6, "civ kill");
            Bump(Axis.Respect, -3, "civ kill is uncool in the streets");
        }

        public static void OnCopKill() {
            Bump(Axis.Heat, +20, "cop kill");
            Bump(Axis.Fear, +8, "cop killer");
            Bump(Axis.CivilianHate, +5, "cop kill scares civilians");
        }

        public static void OnViralTweet() {
            Bump(Axis.Clout, +5, "viral tweet");
        }

        public static void OnPlea() {
            Bump(Axis.SnitchSusp, +25, "accepted plea");
            // The Heat drop is clamped at -100, which is why Heat can go negative in the first
            // place.
            Bump(Axis.Heat, -30, "case closed");
        }

        public static void OnInformantDmAccepted() {
            Bump(Axis.SnitchSusp, +15, "bought tip");
        }

        public static void OnLawyerUp() {
            Bump(Axis.Heat, -15, "lawyer");
        }

        public static void OnConfess() {
            Bump(Axis.SnitchSusp, +5, "confessed"); // actual snitching
            Bump(Axis.Heat, +40, "self-incriminated");
        }

        public static void OnDissTrack() {
            Bump(Axis.Clout, +8, "diss track");
            Bump(Axis.Respect, +3, "spitting");
        }

        public static void OnRomance() {
            Bump(Axis.WomenAppeal, +4, "romance");
        }

        public static void OnDrugDealCompleted() {
            Bump(Axis.PlugTrust, +5, "moved weight");
        }

        public static void OnHomieHelped() {
            Bump(Axis.Loyalty, +4, "homie helped");
            Bump(Axis.Respect, +1, "loyalty");
        }

        // -------- Persistence --------

        public static XElement ToXml() {
            XElement root = new XElement("RepDimensions");
            try {
                foreach (Axis a in Enum.GetValues(typeof(Axis))) {
                    root.Add(new XElement(a.ToString(), Get(a)));
                }
            } catch { }
            return root;
        }

        public static void FromXml(XElement x) {
            if (x == null) return;
            try {
                foreach (Axis a in Enum.GetValues(typeof(Axis))) {
                    XElement e = x.Element(a.ToString());
                    if (e == null) continue;
                    int v;
                    // Loaded values are clamped to the same range as Bump. Missing or non-numeric
                    // entries keep their current value instead of being zeroed.
                    if (int.TryParse(e.Value, out v)) _values[a] = Math.Max(-100, Math.Min(100, v));
                }
            } catch { }
        }

        public static void Reset() {
            try {
                foreach (Axis a in Enum.GetValues(typeof(Axis))) _values[a] = 0;
                // Clearing the bump times means the reset axes start at 0 and then decay right
                // away if bumped before the grace expires. Each new bump sets a fresh timestamp.
                _lastBumpAtGameTime.Clear();
            } catch { }
        }
    }
}
