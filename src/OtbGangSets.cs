/*
 * Turns a base game gang name plus a zone name and a ped fingerprint into a named street set, then
 * derives a short tag and a colour word from that set name. GetRealLifeSet tries zone keywords
 * first and falls back to a hash-based pick from the gang's pool, so the same fingerprint keeps
 * the same set. GetSetTag and GetSetColor work only on the resulting string, through a lookup
 * table and initials for the tag and through ordered substring tests for the colour.
 */
using System;

namespace RaldaLia
{
    /// <summary>
    /// Mini OTB gang sub-sets / sets.
    /// Deterministic mapping of base GTA gang + zone -> real-world LA street gang sets.
    /// </summary>
    internal static class OtbGangSets
    {
        /// <summary>
        /// When false, GetRealLifeSet hands back the gang name unchanged.
        /// </summary>
        public static bool Enabled = true;

        private static readonly string[] CRIP_SETS = new[] { "Davis Neighborhood Crips", "Chamberlain Gangster Crips", "Carson Avenue Crips", "Front Street Crips", "Strawberry Original Crips", "Grove Street 8-Tray Crips", "Hoover Criminals (Davis HC)" };
        private static readonly string[] BLOOD_SETS = new[] { "Original Covenant Piru", "Eastside Piru", "Rancho City Bloods", "Forum Drive Bloods", "Bounty Hunter Bloods", "Vinewood Park Pirus" };
        private static readonly string[] SUREÑO_SETS = new[] { "Florencia 13", "Varrio Vagos 13", "Sureños 13", "East La Mesa 13", "Rancho Calle 18" };
        private static readonly string[] MS13_SETS = new[] { "MS-13 Park View Locos", "MS-13 Hollywood Locos", "MS-13 El Burro Locos" };
        private static readonly string[] AZTECA_SETS = new[] { "Varrio Aztecas", "Aztecas 13", "Mexican Aztecas Banning" };

        /// <summary>
        /// Returns an empty string for a missing or empty pool. Otherwise, equal fingerprint and
        /// salt give the same entry each time within a run.
        /// </summary>
        private static string StablePick(string[] pool, string fingerprint, int extraSalt = 0)
        {
            if (pool == null || pool.Length == 0) return "";
            int h = (fingerprint + extraSalt.ToString()).GetHashCode();
            // Example: a hash of -17 with the seven-entry Crip pool gives 17 % 7 = 3, the fourth
            // name, "Strawberry Original Crips".
            return pool[Math.Abs(h) % pool.Length];
        }

        /// <summary>
        /// Map base gang + zone + fingerprint to a stable real-life set.
        /// Fallback = original gang if unknown.
        /// </summary>
        public static string GetRealLifeSet(string gangName, string zone, string fingerprint)
        {
            if (!Enabled || string.IsNullOrEmpty(gangName)) return gangName ?? "";

            // Zone matching is a case-insensitive substring test. Gang names in the switch must
            // match exactly, including case.
            string z = (zone ?? "").ToLowerInvariant();
            switch (gangName)
            {
                case "Families":
                    // Tests run in order and the first keyword found wins; a zone containing
                    // "strawberry" maps Families to Carson Avenue Crips.
                    if (z.Contains("davis")) return "Davis Neighborhood Crips";
                    if (z.Contains("chamberlain")) return "Chamberlain Gangster Crips";
                    if (z.Contains("strawberry")) return "Carson Avenue Crips";
                    return StablePick(CRIP_SETS, fingerprint, 0);

                case "Ballas":
                    if (z.Contains("forum")) return "Original Covenant Piru";
                    if (z.Contains("strawberry")) return "Rancho City Bloods";
                    if (z.Contains("davis")) return "Eastside Piru";
                    if (z.Contains("vinewood")) return "Vinewood Park Pirus";
                    return StablePick(BLOOD_SETS, fingerprint, 0);

                case "Vagos":
                    if (z.Contains("rancho")) return "Florencia 13";
                    if (z.Contains("la mesa")) return "East La Mesa 13";
                    return StablePick(SUREÑO_SETS, fingerprint, 0);

                case "Marabunta Grande":
                    if (z.Contains("el burro")) return "MS-13 El Burro Locos";
                    return StablePick(MS13_SETS, fingerprint, 0);

                case "Aztecas":
                    return StablePick(AZTECA_SETS, fingerprint, 0);

                case "Madrazo Cartel":
                    return "Mexican Mafia (La Eme)";

                case "Rednecks":
                    return "Sandy Shores Rednecks";
                case "Professionals":
                    return "The Professionals";
                case "The Lost MC":
                    return "Mongols MC";
                case "Triads":
                    return "14K Triad";
                case "Armenian Mob":
                    return "Armenian Power 13";
                case "Kkangpae (Korean Mob)":
                    return "Kkangpae / Yakuza";
                case "O'Neil Brothers":
                    return "Aryan Brotherhood / PE1";
                case "18th Street Gang":
                    return "Calle 18 / Eighteenth Street";
                default:
                    return gangName; // unknown / generic own belts stay as provided
            }
        }

        /// <summary>
        /// Known set names get fixed tags. Any other name falls through to initials, and empty or
        /// null input gives "".
        /// </summary>
        public static string GetSetTag(string realLifeSet)
        {
            if (string.IsNullOrEmpty(realLifeSet)) return "";
            switch (realLifeSet)
            {
                case "Davis Neighborhood Crips": return "DNC";
                case "Chamberlain Gangster Crips": return "CGC";
                case "Carson Avenue Crips": return "CAC";
                case "Front Street Crips": return "FSC";
                case "Strawberry Original Crips": return "SOC";
                case "Grove Street 8-Tray Crips": return "8TC";
                case "Hoover Criminals (Davis HC)": return "HC";
                case "Original Covenant Piru": return "OCP";
                case "Eastside Piru": return "ESP";
                case "Rancho City Bloods": return "RCB";
                case "Forum Drive Bloods": return "FDB";
                case "Bounty Hunter Bloods": return "BHB";
                case "Vinewood Park Pirus": return "VPP";
                case "Florencia 13": return "F13";
                case "Varrio Vagos 13": return "VV13";
                case "Sureños 13": return "S13";
                case "East La Mesa 13": return "ELM13";
                case "Rancho Calle 18": return "C18";
                case "MS-13 Park View Locos": return "MS13";
                case "MS-13 Hollywood Locos": return "MS13H";
                case "MS-13 El Burro Locos": return "MS13EB";
                case "Varrio Aztecas": return "AZ";
                case "Aztecas 13": return "AZ13";
                case "Mexican Aztecas Banning": return "MAB";
                case "Cártel Madrazo": return "CM";
                case "Sandy Shores Rednecks": return "SSR";
                case "The Professionals": return "PROS";
                default:
                    // generate simple 3-4 letter code from capitals of words
                    var parts = realLifeSet.Split(' ');
                    string code = "";
                    foreach (var part in parts)
                        if (!string.IsNullOrEmpty(part) && char.IsLetterOrDigit(part[0]))
                            code += char.ToUpperInvariant(part[0]);
                    return code;
            }
        }

        /// <summary>
        /// Rough color/vibe hint for trucks, clothes, walls (still original gang for mechanical
        /// system; this is for flavor).
        /// </summary>
        public static string GetSetColor(string realLifeSet)
        {
            // The tests run top to bottom and the first match decides the colour, so any name
            // containing "13" returns blue at that test. For example, "Aztecas 13" returns blue
            // there, and "Bounty Hunter Bloods" returns red at the Blood test.
            if (string.IsNullOrEmpty(realLifeSet)) return "";
            if (realLifeSet.IndexOf("Crip", StringComparison.OrdinalIgnoreCase) >= 0) return "blue";
            if (realLifeSet.IndexOf("Piru", StringComparison.OrdinalIgnoreCase) >= 0 || realLifeSet.IndexOf("Blood", StringComparison.OrdinalIgnoreCase) >= 0) return "red";
            if (realLifeSet.IndexOf("13", StringComparison.OrdinalIgnoreCase) >= 0 || realLifeSet.IndexOf("Florencia", StringComparison.OrdinalIgnoreCase) >= 0 || realLifeSet.IndexOf("Sureños", StringComparison.OrdinalIgnoreCase) >= 0) return "blue";
            if (realLifeSet.IndexOf("MS-13", StringComparison.OrdinalIgnoreCase) >= 0) return "blue";
            if (realLifeSet.IndexOf("Azteca", StringComparison.OrdinalIgnoreCase) >= 0) return "blue";
            if (realLifeSet.IndexOf("Madrazo", StringComparison.OrdinalIgnoreCase) >= 0) return "";
            if (realLifeSet.IndexOf("Lost", StringComparison.OrdinalIgnoreCase) >= 0) return "black";
            if (realLifeSet.IndexOf("Triad", StringComparison.OrdinalIgnoreCase) >= 0) return "red";
            if (realLifeSet.IndexOf("Armenian", StringComparison.OrdinalIgnoreCase) >= 0) return "black";
            if (realLifeSet.IndexOf("Kkang", StringComparison.OrdinalIgnoreCase) >= 0) return "black";
            return "";
        }
    }
}
