using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Linq;
using System.Windows.Forms;
using System.Speech.Synthesis;
using NativeUI;
using GTA.UI;
using System.Media;
using NAudio.Wave;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    // ============================================================
    // Demand map: each drug is HOT in its hood(s) (path-zone substring match
    // on the player's current zone) and COLD in other drugs' hoods, so the same
    // unit sells for more where there's real demand.
    // ============================================================
    internal static class OtbDrugMarket
    {
        /// <summary>
        /// The neutral 1.0 return paths use literals; this constant is not read.
        /// </summary>
        private const float BaseMult = 1f;

        public static bool Enabled = true;
        public static float HotMult = 1.35f;
        /// <summary>
        /// Read from the INI unchecked, so values above 1 or below 0 are taken as-is.
        /// </summary>
        public static float ColdMult = 0.80f;
        // Normalize legacy product keys so the map hits the per-product keys.
        private static string NormalizeDrug(string key)
        {
            string k = (key ?? "").Trim().ToLowerInvariant();
            // Prefix matches run in order: "cocaine", "coca" and "coke" all land on "cocaine";
            // unknown keys pass through lowercased.
            if (k.StartsWith("coc") || k == "coke") return "cocaine";
            if (k.StartsWith("fent")) return "fentanyl";
            if (k.StartsWith("weed") || k == "marijuana" || k == "ganja") return "weed";
            if (k.StartsWith("crack")) return "crack";
            if (k.StartsWith("meth")) return "meth";
            if (k.StartsWith("hero") || k == "dope" || k == "smack") return "heroin";
            return k;
        }
        // Substrings matched against the lowercased current zone path.
        private static readonly Dictionary<string, string[]> HotZones =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "weed",     new string[] { "davis", "chamh", "straw", "vesp", "vcana", "chamberlain", "strawberry", "vespucci" } },
            { "crack",    new string[] { "rancho", "eburo", "cypre", "lmesa", "el burro", "cypress", "la mesa" } },
            { "cocaine",  new string[] { "vine", "wvine", "dtvine", "rockf", "richm", "delpe", "morn", "vinewood", "rockford", "richman", "del perro", "morningwood" } },
            { "meth",     new string[] { "sandy", "grapes", "harmo", "paleto", "canny", "grapeseed", "harmony", "raton" } },
            { "heroin",   new string[] { "texti", "legsqu", "pbox", "downt", "textile", "legion", "pillbox", "downtown" } },
            { "fentanyl", new string[] { "texti", "pbox", "downt", "legsqu", "textile", "pillbox", "downtown" } },
        };

        /// <summary>HOT multiplier when <paramref name="area"/> (zone path)
        /// matches the drug's high-demand hood, COLD when it matches another
        /// drug's hood, else 1.0. Returns 1.0 when the system is Off.</summary>
        public static float DemandMultiplier(string area, string drugKey)
        {
            try
            {
                if (!Enabled) return 1.0f;
                string a = (area ?? "").ToLowerInvariant();
                if (a.Length == 0) return 1.0f;
                // Normalization runs before lookup so legacy keys such as "coke" or "dope" reach
                // their hot list.
                string drug = NormalizeDrug(drugKey);
                string[] hoods;
                // A drug's own HOT match wins before any COLD check, so a shared hood never
                // deflates it.
                if (HotZones.TryGetValue(drug, out hoods))
                {
                    foreach (string h in hoods)
                        if (a.Contains(h)) return HotMult;
                }
                // No HOT claim for this drug → COLD only against zones that
                // ARE some other drug's HOT hood (never deflate the untracked).
                foreach (KeyValuePair<string, string[]> kv in HotZones)
                {
                    if (string.Equals(kv.Key, drug, StringComparison.OrdinalIgnoreCase))
                        continue;
                    foreach (string h in kv.Value)
                        if (a.Contains(h)) return ColdMult;
                }
                return 1.0f;
            }
            catch { return 1.0f; }
        }

        /// <summary>Which drug (normalized key) is HOT in this zone path, else "".</summary>
        public static string LocalHotDrug(string area)
        {
            try
            {
                string a = (area ?? "").ToLowerInvariant();
                if (a.Length == 0) return "";
                // Returns the first matching entry in dictionary enumeration order; for shared
                // hoods which drug wins depends on that order, not on match strength.
                foreach (KeyValuePair<string, string[]> kv in HotZones)
                    foreach (string h in kv.Value)
                        if (a.Contains(h)) return kv.Key;
            }
            catch { }
            return "";
        }

        public static void LoadFromIni(ScriptSettings ini)
        {
            try
            {
                Enabled = ini.GetValue<bool>("DRUG_MARKET", "ENABLED", true);
                HotMult = ini.GetValue<float>("DRUG_MARKET", "HOT_MULTIPLIER", HotMult);
                // A failed read keeps the current values, and any earlier successful reads in this
                // block still apply.
                ColdMult = ini.GetValue<float>("DRUG_MARKET", "COLD_MULTIPLIER", ColdMult);
            }
            catch { }
        }
    }
}
