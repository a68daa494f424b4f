/*
 * Keeps an in-memory table of relationship records keyed by a fingerprint string. Milestone
 * strings advance each record's stage and counters, and a record can be turned into a prompt block
 * describing how the partner should behave. ApplyMilestone creates records through GetOrCreate,
 * stamps the game time, notifies only on a stage change, and logs through OtbCrashTrail.
 * BuildContextSection reads the same table and returns text only for stages past Acquaintance.
 * ToXml and FromXml save and restore the whole table, and all public methods swallow exceptions.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;

namespace RaldaLia {
    /// <summary>
    /// Relationship state machine. Tracks how far the player has progressed
    /// with each woman they've dated, and gives the LLM a system-prompt
    /// section that shifts her behaviour depending on the stage.
    ///
    /// Stages:
    ///   Stranger    — never met; standard chat
    ///   Acquaintance — met before but no romance
    ///   Flirting    — player has flirted, she's responding
    ///   Dating      — committed to being seen together
    ///   Exclusive   — official relationship
    ///   MovedIn     — now living together
    ///   Engaged     — ring on finger
    ///   Married     — vows done
    ///   Cheating    — caught doing something shady
    ///   BrokenUp    — that relationship ended
    ///   Estranged   — contact dropped
    /// </summary>
    internal static class OtbRomance {
        /// <summary>
        /// The integer values are what ToXml writes and FromXml casts back, so renumbering changes
        /// the meaning of saved data; the "&lt;" checks in ApplyMilestone also rely on Stranger
        /// through Exclusive being in ascending order.
        /// </summary>
        public enum Stage {
            Stranger = 0,
            Acquaintance = 1,
            Flirting = 2,
            Dating = 3,
            Exclusive = 4,
            MovedIn = 5,
            Engaged = 6,
            Married = 7,
            Cheating = 8,
            BrokenUp = 9,
            Estranged = 10
        }

        /// <summary>
        /// When false, ApplyMilestone does nothing and BuildContextSection returns an empty string;
        /// ToXml and FromXml do not check it.
        /// </summary>
        public static bool Enabled = true;

        internal sealed class Relationship {
            public string Fingerprint;
            public string PartnerName;     // "Someone" if not given
            public Stage Stage;
            /// <summary>
            /// Holds Game.GameTime from the last recognised milestone; it stays 0 until then, or
            /// when the saved "lm" attribute is missing.
            /// </summary>
            public int LastMilestoneGameTime;
            public int Dates;
            public int Gifts;
            public bool LiveTogether;
            public int Kids;
        }

        /// <summary>
        /// Shared by every method here; FromXml clears and refills it, so a load replaces rather
        /// than merges.
        /// </summary>
        private static readonly Dictionary<string, Relationship> rels =
            new Dictionary<string, Relationship>();

        public static Relationship Get(string fingerprint) {
            if (string.IsNullOrEmpty(fingerprint)) return null;
            // An unknown fingerprint leaves r as null, so callers get null for both an empty key
            // and a missing record.
            Relationship r; rels.TryGetValue(fingerprint, out r);
            return r;
        }

        /// <summary>
        /// partnerName is used only when the record is first made, so later calls with another name
        /// do not rename it; only null becomes "Someone", while an empty string is kept as is.
        /// </summary>
        public static Relationship GetOrCreate(string fingerprint, string partnerName) {
            if (string.IsNullOrEmpty(fingerprint)) return null;
            Relationship r;
            if (!rels.TryGetValue(fingerprint, out r)) {
                r = new Relationship {
                    Fingerprint = fingerprint,
                    PartnerName = partnerName ?? "Someone",
                    Stage = Stage.Stranger
                };
                rels[fingerprint] = r;
            }
            return r;
        }

        // Apply a milestone event. Backend can fire milestones like:
        //   "first_date", "exclusive", "moved_in", "engaged", "married",
        //   "broke_up", "caught_cheating", "estranged"
        public static void ApplyMilestone(string fingerprint, string milestone, string partnerName = "") {
            if (!Enabled) return;
            try {
                Relationship r = GetOrCreate(fingerprint, partnerName);
                if (r == null) return;
                // Lower-casing and trimming let input such as " First_Date" match the cases below;
                // null is treated as an unknown milestone.
                string m = (milestone ?? "").ToLowerInvariant().Trim();
                Stage prev = r.Stage;
                switch (m) {
                    case "first_date":
                    case "date":
                        // Only raises the stage, never lowers it. For example, "date" on a Married
                        // record keeps Married but still adds 1 to Dates.
                        if (r.Stage < Stage.Dating) r.Stage = Stage.Dating;
                        r.Dates++;
                        break;
                    case "second_date":
                    case "third_date":
                        r.Dates++;
                        if (r.Stage < Stage.Dating) r.Stage = Stage.Dating;
                        break;
                    case "exclusive":
                    case "official":
                        if (r.Stage < Stage.Exclusive) r.Stage = Stage.Exclusive;
                        break;
                    case "moved_in":
                        // Set without a comparison, so "moved_in" after "married" moves the stage
                        // back from Married to MovedIn.
                        r.Stage = Stage.MovedIn;
                        r.LiveTogether = true;
                        break;
                    case "engaged":
                    case "proposed":
                        r.Stage = Stage.Engaged;
                        break;
                    case "married":
                        r.Stage = Stage.Married;
                        break;
                    case "broke_up":
                    case "broken_up":
                        r.Stage = Stage.BrokenUp;
                        break;
                    case "caught_cheating":
                    case "cheating":
                        r.Stage = Stage.Cheating;
                        break;
                    case "estranged":
                        r.Stage = Stage.Estranged;
                        break;
                    // Gift and kid milestones change only counters, so the stage stays the same
                    // and no notification is shown.
                    case "gift":
                    case "got_a_gift":
                        r.Gifts++;
                        break;
                    case "had_kid":
                        r.Kids++;
                        break;
                    default:
                        // Unknown milestones return before the timestamp is stamped, but
                        // GetOrCreate has already added a Stranger record for a new fingerprint.
                        return;
                }
                // Stamped for every recognised milestone, including ones that change only a
                // counter.
                r.LastMilestoneGameTime = Game.GameTime;

                // Toast on stage transition — only when stage actually changed
                try {
                    // Example: a new record gets "first_date", so the stage goes from Stranger to
                    // Dating and "Dating" is shown; a later "second_date" leaves it at Dating, so
                    // nothing is shown.
                    if (prev != r.Stage) {
                        UI.Notify("~p~Relationship~s~: " + r.PartnerName + " — " + r.Stage.ToString());
                    }
                } catch {}
                try {
                    // Logs the raw milestone text, not the normalised one, together with the
                    // resulting stage.
                    OtbCrashTrail.Log("Romance.milestone", milestone + " → " + r.Stage.ToString());
                } catch {}
            } catch {}
        }

        // Build the LLM system-prompt section reflecting this player↔partner
        // relationship state. Returns "" if not in a romantic context.
        public static string BuildContextSection(string fingerprint) {
            if (!Enabled) return "";
            try {
                if (string.IsNullOrEmpty(fingerprint)) return "";
                Relationship r;
                // The null check also covers a null value stored under an existing key.
                if (!rels.TryGetValue(fingerprint, out r) || r == null) return "";
                // The early return means callers add no relationship block for these two stages,
                // which is why the switch below has no case for them.
                if (r.Stage == Stage.Stranger || r.Stage == Stage.Acquaintance) return "";
                var sb = new System.Text.StringBuilder();
                // The leading blank line keeps this block apart from whatever prompt text comes
                // before it.
                sb.AppendLine();
                sb.AppendLine("=== RELATIONSHIP STATUS — YOU ARE THE PLAYER'S PARTNER ===");
                sb.AppendLine("Stage: " + r.Stage.ToString());
                // Counters are listed only when positive, so a new Dating record shows just the
                // stage line and the Dating guidance.
                if (r.Dates > 0) sb.AppendLine("Dates we've had: " + r.Dates.ToString());
                if (r.Gifts > 0) sb.AppendLine("Gifts received: " + r.Gifts.ToString());
                if (r.LiveTogether) sb.AppendLine("We live together.");
                if (r.Kids > 0) sb.AppendLine("Kids together: " + r.Kids.ToString());
                switch (r.Stage) {
                    case Stage.Flirting:
                        sb.AppendLine("You're flirting back, but haven't committed yet. Tease, push back a little, make him work for it.");
                        break;
                    case Stage.Dating:
                        sb.AppendLine("You're dating. Affectionate, asks how his day was, wants to see him more. Not exclusive yet — you can mention seeing other people if upset.");
                        break;
                    case Stage.Exclusive:
                        sb.AppendLine("You're official. Refer to him as your man / boyfriend. Jealous if he flirts with other women.");
                        break;
                    case Stage.MovedIn:
                        sb.AppendLine("You live together. Mention domestic stuff — bills, laundry, dinner plans, who left the dishes. Real intimacy.");
                        break;
                    case Stage.Engaged:
                        sb.AppendLine("You're engaged. Refer to him as your fiancé. Wedding plans come up.");
                        break;
                    case Stage.Married:
                        sb.AppendLine("You're married. Refer to him as your husband. Long-haul intimacy and gripes.");
                        break;
                    case Stage.Cheating:
                        sb.AppendLine("You caught him cheating recently. You are FURIOUS. Cold, sarcastic, ready to walk.");
                        break;
                    case Stage.BrokenUp:
                        sb.AppendLine("You two broke up. You're cool but distant. Could be re-rekindled or could go nuclear depending on his energy.");
                        break;
                    case Stage.Estranged:
                        sb.AppendLine("You don't speak anymore. If he initiates, you're cold. Not interested.");
                        break;
                }
                sb.AppendLine("=== END RELATIONSHIP STATUS ===");
                return sb.ToString();
            } catch { return ""; }
        }

        // ── Serialisation ──
        public static XElement ToXml() {
            // The root is returned even if the loop throws, in which case it holds only the
            // records added before the failure.
            var root = new XElement("Romance");
            try {
                foreach (var kv in rels) {
                    if (kv.Value == null) continue;
                    root.Add(new XElement("R",
                        new XAttribute("fp", kv.Value.Fingerprint ?? ""),
                        new XAttribute("n", kv.Value.PartnerName ?? ""),
                        new XAttribute("s", (int)kv.Value.Stage),
                        new XAttribute("d", kv.Value.Dates),
                        new XAttribute("g", kv.Value.Gifts),
                        new XAttribute("lt", kv.Value.LiveTogether ? 1 : 0),
                        new XAttribute("k", kv.Value.Kids),
                        new XAttribute("lm", kv.Value.LastMilestoneGameTime)));
                }
            } catch {}
            return root;
        }

        public static void FromXml(XElement x) {
            // Clearing happens before the null check, so FromXml(null) leaves the table empty.
            rels.Clear();
            if (x == null) return;
            try {
                foreach (var el in x.Elements("R")) {
                    string fp = (string)el.Attribute("fp") ?? "";
                    // Entries with no fingerprint are skipped; if a fingerprint appears twice, the
                    // later element overwrites the earlier one.
                    if (string.IsNullOrEmpty(fp)) continue;
                    rels[fp] = new Relationship {
                        Fingerprint = fp,
                        PartnerName = (string)el.Attribute("n") ?? "Someone",
                        Stage = (Stage)((int?)el.Attribute("s") ?? 0),
                        Dates = (int?)el.Attribute("d") ?? 0,
                        Gifts = (int?)el.Attribute("g") ?? 0,
                        LiveTogether = ((int?)el.Attribute("lt") ?? 0) == 1,
                        Kids = (int?)el.Attribute("k") ?? 0,
                        LastMilestoneGameTime = (int?)el.Attribute("lm") ?? 0
                    };
                }
            } catch {}
        }
    }
}
