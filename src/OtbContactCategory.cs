/*
 * Assigns an NPC record one contact category with a color, a short tag and a long name, testing
 * rules in priority order and returning at the first match. For reads the record's fingerprint,
 * gender, Interest, KeyEvents, AssignedName, EncounterCount and RepWithMe, and asks
 * OtbSugarContract and OtbStable about the fingerprint. A throwing lookup is swallowed and treated
 * as false, and any other exception yields Acquaintance. ForFingerprint finds the record among
 * OtbCore.AllNpcRecords and delegates to For.
 */
using System;
using System.Drawing;

namespace RaldaLia
{
    /// <summary>
    /// OTB contact list — slot color + tag classifier.
    ///
    /// Categories in priority order:
    ///   contract > stable > steady > romance > paid_history > crew > cop > friend > acquaintance
    ///
    /// Each category has its own color, tag and long name so the Contacts
    /// and Call List views stay in sync.
    /// </summary>
    internal static class OtbContactCategory
    {
        /// <summary>Classifies an NPC record into its contact category.</summary>
        public static CategoryInfo For(OtbCore.NpcRecord rec)
        {
            // A null record is classified as Acquaintance.
            if (rec == null) return Default();
            try
            {
                // A null fingerprint becomes "", which makes the contract and stable checks below
                // short-circuit to false.
                string fp = rec.Fingerprint ?? "";

                // 1) Sugar Contract — highest tier. Anyone with a fingerprint
                //    that's currently under contract wears this color.
                bool onContract = false;
                // If the contract lookup throws, the record is treated as not under contract and
                // falls through to the lower tiers.
                try { onContract = !string.IsNullOrEmpty(fp) && OtbSugarContract.IsUnderContract(fp); } catch { }
                if (onContract) return new CategoryInfo
                {
                    Cat = Category.Contract, Color = C_Contract, Tag = "SUGAR", LongName = "Sugar Contract"
                };

                // 2) Stable.
                bool inStable = false;
                // Same swallow-and-continue handling as the contract check.
                try { inStable = !string.IsNullOrEmpty(fp) && OtbStable.IsInStable(fp); } catch { }
                if (inStable) return new CategoryInfo
                {
                    Cat = Category.Stable, Color = C_Stable, Tag = "PAID", LongName = "Your Stable"
                };

                // 3) Steady — high-interest girlfriends.
                bool isFem = string.Equals(rec.Gender, "f", StringComparison.OrdinalIgnoreCase);
                // Only records whose Gender is "f", ignoring case, reach steps 3 and 4. Interest
                // 85 gives Steady, 60 gives Romance, and 39 falls through.
                if (isFem && rec.Interest >= 80) return new CategoryInfo
                {
                    Cat = Category.SteadyGF, Color = C_SteadyGF, Tag = "BAE", LongName = "Steady"
                };

                // 4) Romance — interest in the 40-79 range.
                if (isFem && rec.Interest >= 40) return new CategoryInfo
                {
                    Cat = Category.Romance, Color = C_Romance, Tag = "GF", LongName = "Romance"
                };

                // 5) PaidHistory — paid_car_, paid_sex_, paid_bed_ and trick_ events.
                if (rec.KeyEvents != null)
                {
                    // The event prefixes are compared ignoring case, and the first hit ends the
                    // scan.
                    bool paid = false;
                    foreach (var ev in rec.KeyEvents)
                    {
                        if (string.IsNullOrEmpty(ev)) continue;
                        if (ev.StartsWith("paid_car_", StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("paid_sex_", StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("paid_bed_", StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("trick_",   StringComparison.OrdinalIgnoreCase)) { paid = true; break; }
                    }
                    if (paid) return new CategoryInfo
                    {
                        Cat = Category.PaidHistory, Color = C_PaidHistory, Tag = "HKUP", LongName = "Paid Hookup"
                    };
                }

                // 6) Crew — crew/gang events.
                if (rec.KeyEvents != null)
                {
                    // "ride_or_die" counts anywhere in the event. "drug_partner" has no trailing
                    // underscore, so "drug_partners" also matches.
                    bool crew = false;
                    foreach (var ev in rec.KeyEvents)
                    {
                        if (string.IsNullOrEmpty(ev)) continue;
                        if (ev.StartsWith("crew_",         StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("gang_",         StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("homie_",        StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("drug_partner",  StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("initiated_",    StringComparison.OrdinalIgnoreCase)
                         || ev.IndexOf("ride_or_die", StringComparison.OrdinalIgnoreCase) >= 0) { crew = true; break; }
                    }
                    if (crew) return new CategoryInfo
                    {
                        Cat = Category.Crew, Color = C_Crew, Tag = "CREW", LongName = "Crew Member"
                    };
                }

                // 7) Cop — assigned name OR interrogation events.
                bool cop = false;
                try
                {
                    // The lowercased name is tested for title prefixes with plain StartsWith.
                    // "Officer Smith" becomes "officer smith" and marks the record as a cop.
                    string nm = (rec.AssignedName ?? "").ToLowerInvariant();
                    if (nm.StartsWith("det.") || nm.StartsWith("detective") ||
                        nm.StartsWith("officer") || nm.StartsWith("sgt") ||
                        nm.StartsWith("lt.")     || nm.StartsWith("agent"))
                        cop = true;
                } catch { }
                // Events are scanned only when the name did not already match.
                if (!cop && rec.KeyEvents != null)
                {
                    foreach (var ev in rec.KeyEvents)
                    {
                        if (string.IsNullOrEmpty(ev)) continue;
                        if (ev.StartsWith("detective_",  StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("cop_",        StringComparison.OrdinalIgnoreCase)
                         || ev.StartsWith("interrogated_", StringComparison.OrdinalIgnoreCase)) { cop = true; break; }
                    }
                }
                if (cop) return new CategoryInfo
                {
                    Cat = Category.Cop, Color = C_Cop, Tag = "COP", LongName = "Law Enforcement"
                };

                // 8) Friend — repeated encounters with good rep.
                if (rec.EncounterCount >= 5 && rec.RepWithMe >= 10)
                    return new CategoryInfo
                    {
                        Cat = Category.Friend, Color = C_Friend, Tag = "FRND", LongName = "Friend"
                    };

                // 9) Acquaintance.
                return Default();
            }
            catch { return Default(); }
        }

        /// <summary>Lookup convenience for the call/slot path that only has
        /// a fingerprint string. Returns Acquaintance if the record can't be
        /// resolved.</summary>
        public static CategoryInfo ForFingerprint(string fingerprint)
        {
            // An empty fingerprint returns Acquaintance without scanning the records.
            if (string.IsNullOrEmpty(fingerprint)) return Default();
            try
            {
                // Linear scan with case-sensitive ordinal string equality. If several records
                // share a fingerprint, the first one found decides.
                foreach (var rec in OtbCore.AllNpcRecords())
                {
                    if (rec != null && rec.Fingerprint == fingerprint) return For(rec);
                }
            }
            catch { }
            // Reached when no record matched or when the enumeration threw.
            return Default();
        }

        /// <summary>
        /// Builds a new instance on each call, like every return in For.
        /// </summary>
        private static CategoryInfo Default()
        {
            return new CategoryInfo
            {
                Cat = Category.Acquaintance, Color = C_Acquaintance, Tag = "----", LongName = "Acquaintance"
            };
        }

        // Color constants, one per category.
        private static readonly Color C_Contract     = Color.FromArgb(255, 220, 70, 230);
        private static readonly Color C_Stable       = Color.FromArgb(255, 255, 90, 170);
        private static readonly Color C_SteadyGF     = Color.FromArgb(255, 180, 110, 240);
        private static readonly Color C_Romance      = Color.FromArgb(255, 255, 160, 200);
        private static readonly Color C_PaidHistory  = Color.FromArgb(255, 255, 140, 60);
        private static readonly Color C_Crew         = Color.FromArgb(255, 235, 70, 70);
        private static readonly Color C_Cop          = Color.FromArgb(255, 80, 150, 240);
        private static readonly Color C_Friend       = Color.FromArgb(255, 240, 220, 90);
        private static readonly Color C_Acquaintance = Color.FromArgb(255, 200, 200, 200);

        /// <summary>
        /// Lower values match the higher priority tiers, but For picks by its own check order, not
        /// by these numbers.
        /// </summary>
        public enum Category
        {
            Contract = 0,
            Stable,
            SteadyGF,
            Romance,
            PaidHistory,
            Crew,
            Cop,
            Friend,
            Acquaintance,
        }

        /// <summary>
        /// A plain holder with public fields. Each call returns a fresh instance, so changing one
        /// affects only that caller.
        /// </summary>
        public sealed class CategoryInfo
        {
            public Category Cat;
            public Color Color;
            public string Tag;
            public string LongName;
        }
    }
}
