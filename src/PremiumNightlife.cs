/*
 * Sorts peds into nightlife and gang roles and runs short player-to-ped interactions. Gang lookup
 * turns a ped's model into a lowercase name, either from the OtbPedProfiles cache or from
 * Model.ToString with any "prefix:" removed. It then tests the ordered GangModelMap for substring
 * hits, and only if none match does it guess from the ped's zone plus model-name fragments.
 * ClassifyPed ranks police first, then any gang profile, then exact stripper, hooker, bartender or
 * vendor model names, then a drawn weapon. RoleLabel turns that role into a descriptive sentence.
 * TurfController is a separate pure string lookup, and every action handler checks the ped exists
 * and swallows exceptions so a failed native call never reaches the caller.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    // ============================================================
    // PremiumNightlife — gang classification, turf lookup, ped roles
    // and nightlife action handlers.
    // ============================================================
    internal static class PremiumNightlife
    {
        // ============================================================
        // GangProfile + base classify.
        // ============================================================
        internal sealed class GangProfile
        {
            /// <summary>
            /// Plain text fields shown only in labels; each map entry below holds its own instance,
            /// even when several entries share the same gang Name.
            /// </summary>
            public string Name;
            public string Color;
            public string Hood;
            public string Rivals;
            public string Vibe;
            public string SignName;
        }

        // Map known gang models → gang profile. Keys are matched as
        // substrings of the lowercase model name; first match wins.
        private static readonly List<KeyValuePair<string, GangProfile>> GangModelMap = new List<KeyValuePair<string, GangProfile>>
        {
            // --- Ballas (purple, South LS, beefing with Families) ---
            new KeyValuePair<string, GangProfile>("ballaorig",  new GangProfile { Name="Ballas", Color="purple", Hood="Davis / Strawberry / Forum Drive projects", Rivals="Families, Vagos", Vibe="South LS Black set, beefing with Families since forever", SignName="Ballas B-sign" }),
            new KeyValuePair<string, GangProfile>("ballaeast",  new GangProfile { Name="Ballas", Color="purple", Hood="Davis / Strawberry / Forum Drive projects", Rivals="Families, Vagos", Vibe="South LS Black set, beefing with Families since forever", SignName="Ballas B-sign" }),
            new KeyValuePair<string, GangProfile>("ballasout",  new GangProfile { Name="Ballas", Color="purple", Hood="Davis / Strawberry / Forum Drive projects", Rivals="Families, Vagos", Vibe="South LS Black set, beefing with Families since forever", SignName="Ballas B-sign" }),
            new KeyValuePair<string, GangProfile>("balla",      new GangProfile { Name="Ballas", Color="purple", Hood="Davis / Strawberry / Forum Drive projects", Rivals="Families, Vagos", Vibe="South LS Black set, beefing with Families since forever", SignName="Ballas B-sign" }),
            // --- Families (green, South LS) ---
            new KeyValuePair<string, GangProfile>("famca",      new GangProfile { Name="Families", Color="green", Hood="Chamberlain Hills / Strawberry / Davis (Grove)", Rivals="Ballas, Vagos", Vibe="South LS Black set, OG hood, mortal enemies of Ballas", SignName="Families F-sign" }),
            new KeyValuePair<string, GangProfile>("famdnf",     new GangProfile { Name="Families", Color="green", Hood="Chamberlain Hills / Strawberry / Davis (Grove)", Rivals="Ballas, Vagos", Vibe="South LS Black set, OG hood, mortal enemies of Ballas", SignName="Families F-sign" }),
            new KeyValuePair<string, GangProfile>("famfor",     new GangProfile { Name="Families", Color="green", Hood="Chamberlain Hills / Strawberry / Davis (Grove)", Rivals="Ballas, Vagos", Vibe="South LS Black set, OG hood, mortal enemies of Ballas", SignName="Families F-sign" }),
            new KeyValuePair<string, GangProfile>("fam",        new GangProfile { Name="Families", Color="green", Hood="Chamberlain Hills / Strawberry / Davis (Grove)", Rivals="Ballas, Vagos", Vibe="South LS Black set, OG hood, mortal enemies of Ballas", SignName="Families F-sign" }),
            // --- Vagos (yellow, East LS / Mexican-American) ---
            new KeyValuePair<string, GangProfile>("mexgoon",    new GangProfile { Name="Vagos", Color="yellow", Hood="Rancho / El Burro Heights / La Mesa", Rivals="Ballas, Families, Marabunta Grande", Vibe="Mexican-American LS set, yellow rags, deep in East LS", SignName="Vagos V-sign" }),
            new KeyValuePair<string, GangProfile>("vagos",      new GangProfile { Name="Vagos", Color="yellow", Hood="Rancho / El Burro Heights / La Mesa", Rivals="Ballas, Families, Marabunta Grande", Vibe="Mexican-American LS set, yellow rags, deep in East LS", SignName="Vagos V-sign" }),
            // --- Marabunta Grande (blue, El Burro Heights / La Mesa, MS-13-style) ---
            new KeyValuePair<string, GangProfile>("salvagoon",  new GangProfile { Name="Marabunta Grande", Color="blue, white skull face tats", Hood="El Burro Heights / La Mesa industrial", Rivals="Vagos", Vibe="Salvadoran MS-13-style set, neck/face tats, hard violent", SignName="MS devil horns" }),
            // --- The Lost MC (outlaw biker, Sandy Shores / Stab City) ---
            new KeyValuePair<string, GangProfile>("lost01",     new GangProfile { Name="The Lost MC", Color="black leather, skull cuts", Hood="Sandy Shores / Stab City", Rivals="Vagos", Vibe="Outlaw biker club out in Blaine County, drug runners", SignName="biker fist" }),
            new KeyValuePair<string, GangProfile>("lost02",     new GangProfile { Name="The Lost MC", Color="black leather, skull cuts", Hood="Sandy Shores / Stab City", Rivals="Vagos", Vibe="Outlaw biker club out in Blaine County, drug runners", SignName="biker fist" }),
            new KeyValuePair<string, GangProfile>("lost03",     new GangProfile { Name="The Lost MC", Color="black leather, skull cuts", Hood="Sandy Shores / Stab City", Rivals="Vagos", Vibe="Outlaw biker club out in Blaine County, drug runners", SignName="biker fist" }),
            new KeyValuePair<string, GangProfile>("strpunk",    new GangProfile { Name="Lost Punks / Street Punks", Color="black, studs", Hood="Downtown LS / Strawberry alleys", Rivals="everyone", Vibe="younger punk-rock-adjacent crew, less organized", SignName="punk fist" }),
            // --- Armenian Mob (downtown Vinewood gold) ---
            new KeyValuePair<string, GangProfile>("armgoon",    new GangProfile { Name="Armenian Mob", Color="tracksuits, gold chains", Hood="Vinewood / Burton", Rivals="Russian / Kkangpae", Vibe="old-school East LA Armenian crew, suits + tracksuits, white collar muscle", SignName="(none — they shake hands)" }),
            // --- Kkangpae / Korean Mob ---
            new KeyValuePair<string, GangProfile>("korboss",    new GangProfile { Name="Kkangpae (Korean Mob)", Color="black suits", Hood="Little Seoul", Rivals="Triads, Armenians", Vibe="Korean organized crime, business not banging", SignName="(none — they shake hands)" }),
            new KeyValuePair<string, GangProfile>("korlieut",   new GangProfile { Name="Kkangpae (Korean Mob)", Color="black suits", Hood="Little Seoul", Rivals="Triads, Armenians", Vibe="Korean organized crime, business not banging", SignName="(none — they shake hands)" }),
            new KeyValuePair<string, GangProfile>("korean",     new GangProfile { Name="Kkangpae (Korean Mob)", Color="black suits", Hood="Little Seoul", Rivals="Triads, Armenians", Vibe="Korean organized crime, business not banging", SignName="(none — they shake hands)" }),
            // --- Triads ---
            new KeyValuePair<string, GangProfile>("chigoon",    new GangProfile { Name="Triads", Color="white shirts, red", Hood="Little Seoul / Chinatown", Rivals="Kkangpae", Vibe="Chinese organized crime, sharp, polite, deadly", SignName="(none — they shake hands)" }),
            // --- block loner ---
            new KeyValuePair<string, GangProfile>("baygor",     new GangProfile { Name="weirdo loner", Color="rags", Hood="wherever", Rivals="—", Vibe="schizophrenic homeless prophet, NOT a gangbanger but talks like one sometimes", SignName="—" }),
            // --- Aztecas ---
            new KeyValuePair<string, GangProfile>("azteca",     new GangProfile { Name="Aztecas", Color="blue, black", Hood="Banning / Cypress Flats / El Burro border", Rivals="Vagos, Marabunta Grande", Vibe="Mexican Aztecas set, blue rags, beefin with Vagos over La Mesa", SignName="Aztecas A-sign" }),
            // --- Madrazo Cartel ---
            new KeyValuePair<string, GangProfile>("martinmadrazo",new GangProfile { Name="Madrazo Cartel", Color="suits, gold chains", Hood="Vinewood Hills / Senora desert ranch", Rivals="Professionals, anyone in their way", Vibe="old-school Mexican cartel boss + his enforcers, polite but lethal, dress sharp", SignName="(none — they handle business)" }),
            new KeyValuePair<string, GangProfile>("juanstrickler",new GangProfile { Name="Madrazo Cartel", Color="suits, gold chains", Hood="Vinewood Hills / Senora desert ranch", Rivals="Professionals, anyone in their way", Vibe="Madrazo lieutenant", SignName="(none — they handle business)" }),
            new KeyValuePair<string, GangProfile>("xmech",      new GangProfile { Name="Madrazo Cartel", Color="suits, gold chains", Hood="Vinewood Hills / Senora desert ranch", Rivals="Professionals, anyone in their way", Vibe="Madrazo enforcer / mechanic", SignName="(none — they handle business)" }),
            new KeyValuePair<string, GangProfile>("pologoon",   new GangProfile { Name="Madrazo Cartel", Color="suits, gold chains", Hood="Vinewood Hills / Senora desert ranch", Rivals="Professionals, anyone in their way", Vibe="Madrazo polo-shirt soldier", SignName="(none — they handle business)" }),
            // --- Rednecks ---
            new KeyValuePair<string, GangProfile>("hillbilly",  new GangProfile { Name="Rednecks", Color="camo, confederate, denim", Hood="Sandy Shores / Paleto Bay / Stab City outskirts", Rivals="The Lost MC", Vibe="Sandy Shores rednecks, AR-15s in the truck, meth + propane economy", SignName="(none — they just nod)" }),
            new KeyValuePair<string, GangProfile>("rurmeth",    new GangProfile { Name="Rednecks", Color="camo, confederate, denim", Hood="Sandy Shores / Paleto Bay / Stab City outskirts", Rivals="The Lost MC", Vibe="Sandy Shores meth-cookin redneck", SignName="(none — they just nod)" }),
            new KeyValuePair<string, GangProfile>("methhead",   new GangProfile { Name="Rednecks", Color="camo, confederate, denim", Hood="Sandy Shores / Paleto Bay / Stab City outskirts", Rivals="The Lost MC", Vibe="Sandy Shores tweaker fringe of the redneck crew", SignName="(none — they just nod)" }),
            new KeyValuePair<string, GangProfile>("rural01",    new GangProfile { Name="Rednecks", Color="camo, confederate, denim", Hood="Sandy Shores / Paleto Bay / Stab City outskirts", Rivals="The Lost MC", Vibe="back-country rural redneck", SignName="(none — they just nod)" }),
            // --- Professionals ---
            new KeyValuePair<string, GangProfile>("highsec",    new GangProfile { Name="Professionals", Color="black suits, sunglasses", Hood="Downtown LS / Mile High Club / Vinewood corporate", Rivals="Madrazo Cartel", Vibe="white-collar heist pros, ex-mil contractors, suits + sunglasses, ride blacked-out SUVs", SignName="(none — they handle business)" }),
            new KeyValuePair<string, GangProfile>("armoured",   new GangProfile { Name="Professionals", Color="black suits, sunglasses", Hood="Downtown LS / Mile High Club / Vinewood corporate", Rivals="Madrazo Cartel", Vibe="armored truck professional, ex-mil", SignName="(none — they handle business)" }),
            // --- 18th Street Gang ---
            new KeyValuePair<string, GangProfile>("eighteenth", new GangProfile { Name="18th Street Gang", Color="black + blue", Hood="Pico Union / La Mesa / west of Marabunta turf", Rivals="Marabunta Grande, Vagos", Vibe="Calle 18 — largest Sureño-aligned set in LA, deep MS-13 beef, '18' tats, black + blue rags", SignName="18 hand (one + 8 fingers)" }),
            new KeyValuePair<string, GangProfile>("calle18",    new GangProfile { Name="18th Street Gang", Color="black + blue", Hood="Pico Union / La Mesa / west of Marabunta turf", Rivals="Marabunta Grande, Vagos", Vibe="Calle 18 set, Pico-Union, '18' tats", SignName="18 hand" })
        };

        // ---------- GetGangProfile (lookup by ped model name) ----------
        // Matches the model name against GangModelMap, then falls back to
        // the zone-based ambient guess.
        public static GangProfile GetGangProfile(Ped p)
        {
            // A null or despawned ped has no profile; ClassifyPed reads null as "not a gang
            // member".
            if (p == null || !p.Exists()) return null;
            try
            {
                // An empty name means no model could be resolved, so neither the map nor the zone
                // fallback is tried.
                string m = ResolveModelNameInternal(p);
                if (string.IsNullOrEmpty(m)) return null;
                // Entries are tested in list order and the first key found anywhere in the name
                // wins, so the longer keys sit before the shorter ones. For example, a name
                // containing "ballaeast" stops at that entry before "balla" is reached, and any
                // name containing "fam" falls to the generic Families entry if no longer Families
                // key matched.
                foreach (var kv in GangModelMap)
                    if (m.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                        return kv.Value;
                // The zone guess runs only when no map key occurs in the name.
                GangProfile ambient = ResolveAmbientGangProfile(p, m);
                if (ambient != null) return ambient;
            }
            catch { }
            // Reached on an exception or when the zone guess also fails.
            return null;
        }

        /// <summary>
        /// Guesses a gang from where an ambient ped stands; modelLower is the name already resolved
        /// by GetGangProfile.
        /// </summary>
        private static GangProfile ResolveAmbientGangProfile(Ped p, string modelLower)
        {
            try
            {
                string zone = "";
                // A failing zone lookup leaves the label empty, and an empty label means no guess
                // is made at all.
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(p.Position) ?? ""; } catch { }
                if (string.IsNullOrEmpty(zone)) return null;
                // Zone checks below use lowercase substrings, so label casing does not matter.
                string z = zone.ToLowerInvariant();

                bool blackClothes = modelLower.Contains("soucent") || modelLower.Contains("stbla") || modelLower.Contains("dhill") || modelLower.Contains("acult") || modelLower.Contains("blackbev");
                bool latinoStreet = modelLower.Contains("stlat") || modelLower.Contains("mexthug") || modelLower.Contains("mexrural") || modelLower.Contains("mexcntry") || modelLower.Contains("vagfun") || modelLower.Contains("mexlabor");
                // A "tramp" model counts as rural only if its name also contains "01".
                bool rural = modelLower.Contains("rurmeth") || modelLower.Contains("methhead") || modelLower.Contains("sbike") || (modelLower.Contains("tramp") && modelLower.Contains("01"));
                // Only these ambient prefixes may be assigned a gang by zone; any other model
                // returns null here, whatever its zone or fragments. For example, "a_m_y_stlat_01"
                // passes this check and also sets latinoStreet.
                bool safeCivilianModel = modelLower.StartsWith("a_m_y_") || modelLower.StartsWith("a_m_m_") || modelLower.StartsWith("a_f_y_") || modelLower.StartsWith("a_f_m_") || modelLower.StartsWith("mp_m_g_") || modelLower.StartsWith("mp_f_g_");
                if (!safeCivilianModel) return null;

                // Zone rules run top to bottom and the first hit returns. Davis, Chamberlain,
                // Forum, Strawberry, Mission Row, Rancho, La Mesa and El Burro decide the gang
                // from the zone alone, with no model condition.
                if (z.Contains("davis") || z.Contains("chamberlain")) return FindGangProfileByName("Families");
                if (z.Contains("forum") || z.Contains("strawberry") || z.Contains("mission row")) return FindGangProfileByName("Ballas");
                if (z.Contains("rancho") || z.Contains("la mesa")) return FindGangProfileByName("Vagos");
                if (z.Contains("el burro")) return FindGangProfileByName("Marabunta Grande");
                // Because this line runs before the Rednecks rule, a model containing "rurmeth" in
                // Sandy Shores or Stab City resolves to The Lost MC rather than Rednecks.
                if ((z.Contains("sandy shores") || z.Contains("stab city")) && (modelLower.Contains("sbike") || modelLower.Contains("rurmeth") || modelLower.Contains("biker"))) return FindGangProfileByName("The Lost MC");
                if ((z.Contains("paleto") || z.Contains("grapeseed") || z.Contains("sandy shores") || z.Contains("grand senora")) && rural) return FindGangProfileByName("Rednecks");
                if ((z.Contains("cypress") || z.Contains("banning")) && latinoStreet) return FindGangProfileByName("Aztecas");
                // Downtown-style zones give Professionals only for models whose name contains
                // "business" or "suit".
                if ((z.Contains("downtown") || z.Contains("textile") || z.Contains("legion square") || z.Contains("mile high")) && (modelLower.Contains("business") || modelLower.Contains("suit") || (modelLower.Contains("ig_") && modelLower.Contains("suit")))) return FindGangProfileByName("Professionals");
            }
            catch { }
            // No zone rule matched, or an exception was thrown.
            return null;
        }

        /// <summary>
        /// Returns the first map entry whose Name matches, ignoring case, so Vibe comes from that
        /// entry. For example, "Madrazo Cartel" yields the "martinmadrazo" entry and "Rednecks"
        /// yields the "hillbilly" entry. The returned object is the shared map instance, so
        /// changing it changes every later lookup.
        /// </summary>
        private static GangProfile FindGangProfileByName(string name)
        {
            try
            {
                foreach (var kv in GangModelMap)
                    if (kv.Value != null && string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Gives GetGangProfile a model name to test against map keys; an empty result stops gang
        /// lookup.
        /// </summary>
        private static string ResolveModelNameInternal(Ped p)
        {
            try
            {
                // Hot path: cached model name.
                string cached = OtbPedProfiles.GetModelName(p);
                // A non-empty cached name is returned as the cache holds it, with no lowercasing
                // or colon handling applied here.
                if (!string.IsNullOrEmpty(cached)) return cached;
                // Cold path: lowercase the Model native ToString.
                var m = p.Model;
                string s = m.ToString();
                if (s == null) return "";
                int colon = s.IndexOf(':');
                // Keeps only the trimmed text after the first colon, and only when text follows
                // it. For example, "abc: Def" becomes "Def" and then "def"; a string ending in a
                // colon is kept whole.
                if (colon >= 0 && colon < s.Length - 1) s = s.Substring(colon + 1).Trim();
                return s.ToLowerInvariant();
            }
            catch { }
            // Any exception yields an empty name, which makes GetGangProfile return null.
            return "";
        }

        // ---------- TurfController ----------
        // Maps a zone name to the gang that controls that turf.
        // Pure string match → no native, no allocation.
        public static string TurfController(string areaName)
        {
            // Null or empty input gives an empty string, the same as an unknown zone.
            if (string.IsNullOrEmpty(areaName)) return "";
            string z = areaName.ToLowerInvariant();
            // Tests run in order and the first substring hit returns. The results are descriptive
            // text, not GangProfile names; for example "Families (Grove St)" does not equal any
            // Name that FindGangProfileByName looks for.
            if (z.Contains("chamh")) return "Families (Grove St)";
            if (z.Contains("davis")) return "Families turf, contested by Ballas — active beef zone";
            if (z.Contains("straw")) return "Families, with Ballas pushing in";
            if (z.Contains("forum")) return "Ballas (Forum Drive)";
            if (z.Contains("rancho")) return "Vagos";
            if (z.Contains("eburo")) return "Vagos";
            if (z.Contains("lmesa")) return "Vagos";
            if (z.Contains("elysian")) return "Marabunta Grande";
            if (z.Contains("banning")) return "18th Street Gang";
            if (z.Contains("littley")) return "Kkangpae (Korean Mob) territory"; // Little Seoul
            if (z.Contains("downt")) return "Triads";
            if (z.Contains("burton")) return "Armenian Mob";
            if (z.Contains("procob") || z.Contains("greatc")) return "Madrazo Cartel";
            // Sandy, Stab, Grapeseed and Paleto fragments all map to The Lost MC here, although
            // the zone fallback in ResolveAmbientGangProfile can pick Rednecks for some of the
            // same zones.
            if (z.Contains("sandy") || z.Contains("stab") || z.Contains("grapes") || z.Contains("paleto")) return "The Lost MC";
            // Unmatched zones give an empty string.
            return "";
        }

        // ============================================================
        // ClassifyPed + RoleLabel.
        // ============================================================

        // Canonical model sets.
        private static readonly HashSet<string> StripperModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "s_f_y_stripper_01", "s_f_y_stripper_02", "s_f_y_stripperlite", "mp_f_stripperlite",
            "u_f_y_danceburl_01", "u_f_y_dancelthr_01", "u_f_y_dancerave_01"
        };

        /// <summary>
        /// Like the stripper set, these are whole-name matches under a case-insensitive comparer.
        /// ResolveModelName also hashes every name in the four sets to recognise them by model
        /// hash.
        /// </summary>
        private static readonly HashSet<string> HookerModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "s_f_y_hooker_01", "s_f_y_hooker_02", "s_f_y_hooker_03"
        };

        private static readonly HashSet<string> BartenderModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "s_m_y_barman_01", "s_f_y_bartender_01", "u_m_y_bartender_01"
        };

        private static readonly HashSet<string> VendorModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "s_m_m_linecook", "s_m_y_shop_mask", "mp_m_shopkeep_01", "s_m_m_strvend_01", "s_f_m_strvend_01"
        };

        /// <summary>
        /// Returns one of "cop", "gang_member", "stripper", "hooker", "bartender", "vendor", "gang"
        /// or "civilian", checked in that priority order.
        /// </summary>
        public static string ClassifyPed(Ped p)
        {
            // A missing ped falls into the default civilian role instead of throwing.
            if (p == null || !p.Exists()) return "civilian";
            try
            {
                bool isCop = false;
                // If the police check throws, the ped is treated as not police.
                try { isCop = LsFunctions.IsPolice(p); } catch { }
                if (isCop) return "cop";

                string m = "";
                // This uses the hash-table path, not the cached-name path, so set models resolve
                // to their exact set spelling.
                try { m = ResolveModelName(p); } catch { }

                GangProfile gang = null;
                // Any profile counts, including one guessed from the zone, so an ambient civilian
                // standing in Davis becomes "gang_member".
                try { gang = GetGangProfile(p); } catch { }
                if (gang != null) return "gang_member";

                // civilian / stripper / hooker / bartender / vendor classification
                if (!string.IsNullOrEmpty(m))
                {
                    // These are exact whole-name lookups, so a name with extra text (for example a
                    // leftover prefix) will not match.
                    if (StripperModels.Contains(m)) return "stripper";
                    if (HookerModels.Contains(m)) return "hooker";
                    if (BartenderModels.Contains(m)) return "bartender";
                    if (VendorModels.Contains(m)) return "vendor";
                }
                // Armed street civilian heuristic.
                try
                {
                    // Any current weapon other than Unarmed marks the ped as "gang", a role
                    // separate from "gang_member". A failure reading weapons falls through to
                    // civilian.
                    if (p.Weapons != null && p.Weapons.Current != null && p.Weapons.Current.Hash != WeaponHash.Unarmed)
                    {
                        return "gang";
                    }
                }
                catch { }
                return "civilian";
            }
            catch { return "civilian"; }
        }

        // RoleLabel — gang members get a gang-aware line.
        public static string RoleLabel(Ped p)
        {
            // RoleLabel takes the role string from ClassifyPed and maps it to a sentence; unknown
            // roles, including "civilian", reach the default.
            string role = ClassifyPed(p);
            switch (role)
            {
                case "cop":       return "police officer on duty";
                case "stripper":  return "exotic dancer at the strip club";
                case "hooker":    return "streetwalker working the block";
                case "bartender": return "bartender working a shift";
                case "vendor":    return "street vendor running a cart";
                case "gang_member":
                {
                    // The profile is looked up again instead of reusing ClassifyPed's result. If
                    // it comes back null, the generic affiliate text is used.
                    GangProfile gp = GetGangProfile(p);
                    if (gp != null)
                        return "active " + gp.Name + " gang member (set color: " + gp.Color + "; home turf: " + gp.Hood + "; mortal rivals: " + gp.Rivals + "; vibe: " + gp.Vibe + ")";
                    return "active gang affiliate";
                }
                case "gang":      return "armed street tough (no clear set)";
                default:          return "regular pedestrian";
            }
        }

        // Local ResolveModelName → lowercase short-name path.
        // Cheap: the model hash is looked up among the hashed names of the model sets first,
        // else Model.ToString + colon strip.
        private static Dictionary<int, string> _setModelNameByHash;
        /// <summary>
        /// Builds the name table on first use, then checks the ped's model hash against it. If the
        /// hash is not in the table, it falls back to the same ToString and colon handling as
        /// ResolveModelNameInternal.
        /// </summary>
        private static string ResolveModelName(Ped p)
        {
            try
            {
                if (_setModelNameByHash == null)
                {
                    // The table is filled locally and assigned only once complete, so the field is
                    // never seen holding a partial table. A name that appears in two sets keeps
                    // its later entry.
                    var d = new Dictionary<int, string>();
                    foreach (HashSet<string> set in new[] { StripperModels, HookerModels, BartenderModels, VendorModels })
                        foreach (string n in set) d[Game.GenerateHash(n)] = n;
                    _setModelNameByHash = d;
                }
                string known;
                // A hash hit returns the set's own spelling, so set models are recognised by hash
                // without depending on the text ToString produces.
                if (_setModelNameByHash.TryGetValue(p.Model.Hash, out known)) return known;
                var m = p.Model;
                string s = m.ToString();
                if (s == null) return "";
                int colon = s.IndexOf(':');
                if (colon >= 0 && colon < s.Length - 1) s = s.Substring(colon + 1).Trim();
                return s.ToLowerInvariant();
            }
            catch { }
            // Any failure gives an empty name, which skips the model-set checks in ClassifyPed.
            return "";
        }

        // ============================================================
        // Dance / service actions.
        // ============================================================
        public static void OnRequestDance(Ped target)
        {
            // A missing ped is ignored, and any exception from the performance call is swallowed.
            if (target == null || !target.Exists()) return;
            try
            {
                OtbDanceActions.TriggerStripperPerformance(target);
            }
            catch { }
        }

        // She comes to the player's car. If the player is in a vehicle, she
        // enters it as passenger; otherwise she is queued to ride along.
        public static void OnRequestService(Ped target)
        {
            // Uses LSL.player's character; a null or despawned target does nothing.
            if (target == null || !target.Exists()) return;
            try
            {
                Ped pp = LSL.player.Character;
                Vehicle pv = null;
                // CurrentVehicle is read defensively; a player on foot leaves pv null and takes
                // the queued-ride branch.
                try { pv = pp != null ? pp.CurrentVehicle : null; } catch { }
                if (pv != null && pv.Exists())
                {
                    try
                    {
                        // Existing tasks are cleared first so they do not compete with the
                        // enter-vehicle task. The call passes the passenger seat, a timeout of -1
                        // and a speed of 1.5.
                        target.Task.ClearAll();
                        target.Task.EnterVehicle(pv, VehicleSeat.Passenger, -1, 1.5f, 0);
                        try { UI.Notify("~p~She's coming to your car.~s~"); } catch { }
                    }
                    catch { }
                }
                else
                {
                    // On foot, the ride is handed to PremiumLiveDialog's queue, and the notice
                    // tells the player to walk to the car.
                    try { PremiumLiveDialog.QueuePedForRidePublic(target); } catch { }
                    try { UI.Notify("~p~She's coming with you — walk to the car.~s~"); } catch { }
                }
            }
            catch { }
        }

        // Decline: a playful "bye" gesture so declining has a visible beat.
        public static void OnDeclineService(Ped target)
        {
            if (target == null || !target.Exists()) return;
            try
            {
                // The dictionary is requested immediately before the play call; the clip blends in
                // at 8, blends out at -8 and runs for 2000 ms.
                const string brushoffDict = "gestures@m@standing@casual";
                try { Function.Call(Hash.REQUEST_ANIM_DICT, brushoffDict); } catch { }
                Function.Call(Hash.TASK_PLAY_ANIM, target, brushoffDict, "gesture_bye_soft", 8f, -8f, 2000, 49, 0f, false, false, false);
            }
            catch { }
        }

        // Handshake: both player and ped play a generic "mp_common"
        // give/take anim so the respect beat has a body.
        public static void OnHandshake(Ped target)
        {
            if (target == null || !target.Exists()) return;
            try
            {
                // Both bodies take part, so the handshake stops if the player ped is missing.
                Ped player = LSL.player.Character;
                if (player == null || !player.Exists()) return;
                const string hsDict = "mp_common";
                try { Function.Call(Hash.REQUEST_ANIM_DICT, hsDict); } catch { }
                // Each ped turns toward the other with a -1 duration before the clips start.
                try { player.Task.TurnTo(target, -1); } catch { }
                try { target.Task.TurnTo(player, -1); } catch { }
                // The two halves of one exchange are played: the "_a" clip on the target and the
                // "_b" clip on the player, each for 2500 ms.
                Function.Call(Hash.TASK_PLAY_ANIM, target, hsDict, "givetake1_a", 8f, -8f, 2500, 49, 0f, false, false, false);
                Function.Call(Hash.TASK_PLAY_ANIM, player, hsDict, "givetake1_b", 8f, -8f, 2500, 49, 0f, false, false, false);
            }
            catch { }
        }

        // High-five with the mp_player_intcelebrationmale dict. Two-way anim
        // so it reads as a shared beat on both bodies.
        public static void OnHighFive(Ped target)
        {
            if (target == null || !target.Exists()) return;
            try
            {
                Ped player = LSL.player.Character;
                if (player == null || !player.Exists()) return;
                const string hfDict = "anim@mp_player_intcelebrationmale@high_five";
                try { Function.Call(Hash.REQUEST_ANIM_DICT, hfDict); } catch { }
                try { player.Task.TurnTo(target, -1); } catch { }
                try { target.Task.TurnTo(player, -1); } catch { }
                // The same "high_five" clip plays on both peds for 2000 ms, after each has been
                // told to face the other.
                Function.Call(Hash.TASK_PLAY_ANIM, target, hfDict, "high_five", 8f, -8f, 2000, 49, 0f, false, false, false);
                Function.Call(Hash.TASK_PLAY_ANIM, player, hfDict, "high_five", 8f, -8f, 2000, 49, 0f, false, false, false);
            }
            catch { }
        }

        // Bribe. Reads the current wanted level, deducts the amount from the
        // player's money, and drops one star per $200 (at least one).
        // Returns true if the bribe was accepted.
        public static bool OnBribeCop(Ped cop, int amount)
        {
            // Only a ped that IsPolice confirms can take a bribe; a failing police check also
            // returns false.
            if (cop == null || !cop.Exists()) return false;
            try { if (!LsFunctions.IsPolice(cop)) return false; } catch { return false; }
            try
            {
                int wl = 0;
                // If reading the wanted level through Wanted throws, the older WantedLevel
                // property is tried, and the level stays 0 if both fail.
                try { wl = Game.Player.Wanted.WantedLevel; }
                catch { try { wl = Game.Player.WantedLevel; } catch { } }
                // With no stars there is nothing to clear: the bribe is refused and no money is
                // taken.
                if (wl < 1)
                {
                    try { UI.Notify("~o~Nothing to bribe for — you're clean."); } catch { }
                    return false;
                }
                // Amounts below 200 are rejected before the money check, so a small bribe never
                // touches the balance.
                if (amount < 200)
                {
                    try { UI.Notify("~r~Bribe too small.~s~ Cops want at least $200."); } catch { }
                    return false;
                }
                if (Game.Player.Money < amount)
                {
                    // The notice shows the shortfall; for example, offering 500 with 350 on hand
                    // reports short by $150.
                    try { UI.Notify("~r~Bribe failed:~s~ short by $" + (amount - Game.Player.Money)); } catch { }
                    return false;
                }
                // Money is taken before the wanted level changes. If both ways of setting the
                // level throw, the inner catch swallows it and the method still returns true.
                Game.Player.Money -= amount;

                // Every full 200 removes one star, at least one and never more than the current
                // level. For example, 3 stars and 450 gives 450/200 = 2 drops, leaving 1 star; 2
                // stars and 1000 gives 5, capped at 2, leaving 0.
                int drops = Math.Min(wl, Math.Max(1, amount / 200));
                int newWl = Math.Max(0, wl - drops);
                // ApplyWantedLevelChangeNow is called so the lowered level takes effect at once.
                // The fallback sets the WantedLevel property directly if the Wanted calls throw.
                try { Game.Player.Wanted.SetWantedLevel(newWl, false); Game.Player.Wanted.ApplyWantedLevelChangeNow(false); }
                catch { try { Game.Player.WantedLevel = newWl; } catch { } }
                return true;
            }
            catch { return false; }
        }
    }
}
