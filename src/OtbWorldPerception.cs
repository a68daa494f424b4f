/*
 * Builds a block of prompt text that tells an on-foot NPC where it stands and what the place is
 * like right now. It reads the ped's position, street name and native zone code. The zone code
 * then serves as the key for the district name, the gang owner and the area class. Every lookup
 * sits in its own try, so a failure only drops the matching line, and the lines with data are
 * appended to a StringBuilder.
 */
using System;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Gives on-foot NPCs awareness of where they are: district, street, gang
    /// territory, the zone's character, time of day and weather.
    /// </summary>
    internal static class OtbWorldPerception
    {
        /// <summary>Feature switch. On by default.</summary>
        public static bool Enabled = true;

        /// <summary>
        /// Multi-line block for the NPC prompt describing the ped's surroundings.
        /// Returns "" on any failure.
        /// </summary>
        public static string BuildContextSection(Ped target)
        {
            // Returns early, before any game call, when the feature is off or there is no ped.
            if (!Enabled || target == null) return "";
            try
            {
                if (!target.Exists()) return "";
                Vector3 p = target.Position;

                // --- where they are ---
                string street = "";
                // Street lookup takes only the 2D point; height is ignored.
                try { street = World.GetStreetName(new GTA.Math.Vector2(p.X, p.Y)) ?? ""; } catch { }

                string zone = "";
                try
                {
                    // GET_NAME_OF_ZONE yields a short zone code. The code itself never reaches the
                    // prompt; it is only passed to the territory and area lookups below.
                    zone = Function.Call<string>(
                        Hash.GET_NAME_OF_ZONE, p.X, p.Y, p.Z) ?? "";
                }
                catch { }

                string districtName = "";
                try { districtName = OtbGangTerritory.HumanZoneName(zone); }
                catch { }
                // Falls back to WorldCompat when the readable-name helper gives nothing or hands
                // back the raw code unchanged, compared case-insensitively.
                if (string.IsNullOrEmpty(districtName) || string.Equals(districtName, zone, StringComparison.OrdinalIgnoreCase))
                {
                    try { districtName = RaldaLia.Compat.WorldCompat.GetZoneName(p) ?? ""; } catch { }
                }

                string ownerGang = "";
                try { ownerGang = OtbGangTerritory.ZoneOwnerGang(zone); } catch { }

                string area = "";
                try { area = OtbAmbientEncounters.ClassifyZone(zone); } catch { }

                // --- time & weather ---
                int hour = 12;
                // Defaults to 12, which maps to "afternoon" if the native fails. The buckets are:
                // 0–4 dead of night, 5–7 early morning, 8–11 morning, 12–16 afternoon, 17–20
                // evening, 21–23 night. For example, hour 20 gives "evening".
                try { hour = Function.Call<int>(Hash.GET_CLOCK_HOURS); } catch { }
                string tod = hour < 5 ? "dead of night" : hour < 8 ? "early morning" : hour < 12 ? "morning"
                           : hour < 17 ? "afternoon" : hour < 21 ? "evening" : "night";

                string weather = "";
                try { weather = DescribeWeather(World.Weather.ToString()); } catch { }

                var sb = new StringBuilder();
                // The leading blank line separates this block from whatever prompt text precedes
                // it.
                sb.AppendLine();
                sb.AppendLine("=== WHAT YOU SEE AROUND YOU (the area, right now) ===");
                sb.AppendLine("You are NOT blind to your surroundings. You can look around and describe what's here if the player asks (\"what do you think of this area?\", \"look around\", \"what's it like out here\", \"read that sign\").");

                // The district is preferred, with the street appended; the street alone is used
                // when there is no district. With neither, no location line is written.
                if (!string.IsNullOrEmpty(districtName))
                    sb.AppendLine("- You're in " + districtName + (string.IsNullOrEmpty(street) ? "" : ", around " + street) + ".");
                else if (!string.IsNullOrEmpty(street))
                    sb.AppendLine("- You're on " + street + ".");

                if (!string.IsNullOrEmpty(ownerGang))
                    sb.AppendLine("- This is " + ownerGang + " turf — their tags and graffiti are up on the walls, corner boys out, a rough lived-in look.");

                // Only the classes "wealthy", "hood" and "rural" produce a vibe line; any other
                // value adds nothing.
                if (area == "wealthy")
                    sb.AppendLine("- Vibe: upscale and clean, money lives here — nice cars, manicured, outsiders get noticed fast.");
                else if (area == "hood")
                    sb.AppendLine("- Vibe: rough working-class block — worn buildings, graffiti, bars on the windows, people posted up. gritty but alive.");
                else if (area == "rural")
                    sb.AppendLine("- Vibe: out in the county — dusty, spread out, trailers and dirt lots, sheriff country.");

                // An empty weather string drops the "and …" clause, leaving just the time of day.
                sb.AppendLine("- It's " + tod + (string.IsNullOrEmpty(weather) ? "" : " and " + weather) + ".");
                // When the street is unknown, the sample sign answer uses a generic cross-street
                // phrase instead of a name.
                sb.AppendLine("- If the player points at something and says 'read that sign' or 'what's that', you can't always make out fine print, but you DO know the street and what a block like this has, so answer from that, in character (e.g. 'that's just the liquor store, fam' or 'street sign says " + (string.IsNullOrEmpty(street) ? "whatever cross street we on" : street) + "'). Never say you 'can't see' — you're standing right there.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Matches lowercase substrings in order, and the first match wins. Thunder is grouped with
        /// rain, "xmas" counts as snowing, and any unmatched name returns "".
        /// </summary>
        private static string DescribeWeather(string w)
        {
            string s = (w ?? "").ToLowerInvariant();
            if (s.Contains("thunder") || s.Contains("rain")) return "raining";
            if (s.Contains("snow") || s.Contains("xmas")) return "snowing";
            if (s.Contains("fog")) return "foggy out";
            if (s.Contains("cloud") || s.Contains("overcast")) return "overcast";
            if (s.Contains("clear") || s.Contains("sunny")) return "clear skies";
            return "";
        }
    }
}
