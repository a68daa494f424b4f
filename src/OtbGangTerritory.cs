/*
 * Tracks which gang holds the neighborhood the player is standing in, and reacts to it. Each Tick
 * first builds the map overlay once. At most every four seconds of game time, it then reads the
 * game's zone code at the player's position and looks it up in the zone-to-gang table. When the
 * holder changes and the cooldown has passed, it shows a feed notice and an on-screen subtitle,
 * and it may also post a graffiti message. The marker table supplies blip anchors and positions
 * for other modules. All state is static and shared, and blip handles stay alive until
 * ClearTerritoryBlips runs.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// Gang territory system — marks gang-held neighborhoods on the map and, when
    /// you walk into one, announces whose turf it is and occasionally posts a
    /// graffiti message to the in-game feed.
    ///
    /// Uses the game's zone name at the player position (Chamberlain Hills /
    /// El Burro Heights / La Mesa etc.) and matches it against a hardcoded
    /// {Zone -> Gang} table.
    internal static class OtbGangTerritory
    {
        /// <summary>
        /// Master switch checked first in Tick; when false, nothing runs, including building the
        /// blips.
        /// </summary>
        public static bool Enabled = true;
        public static bool ShowMapBlips = false;
        /// <summary>
        /// Checked only by EnsureTerritoryBlips. Turning it off stops new blips from being built
        /// but does not remove ones that already exist; ClearTerritoryBlips does that.
        /// </summary>
        public static bool MapBlipsEnabled = true;

        private const int SCAN_INTERVAL_MS = 4000;
        /// <summary>
        /// These timestamps start at zero and are compared against Game.GameTime. Because of that,
        /// the first announcement needs game time above 60000 ms and the first graffiti post needs
        /// game time above 90000 ms.
        /// </summary>
        private static int  lastScanAtMs = 0;
        private static int  lastAnnounceAtMs = 0;
        private const int   ANNOUNCE_COOLDOWN_MS = 60_000;
        /// <summary>
        /// Holds the last announced state key: the set name, prefixed with "MINE:" when the player
        /// owns the zone. An announcement fires only when this key changes.
        /// </summary>
        private static string lastAnnouncedSet = "";
        private static int  lastGraffitiTweetAtMs = 0;
        private const int   GRAFFITI_TWEET_COOLDOWN_MS = 90_000;
        /// <summary>
        /// One shared generator, seeded from the tick count, used to pick graffiti variants.
        /// </summary>
        private static readonly Random rng = new Random(Environment.TickCount + 401);

        /// <summary>
        /// The comparer makes lookups case-insensitive. The codes here match TERRITORY_MARKERS and
        /// HumanZoneName one for one. A code added to only one of these lists would get
        /// announcements without a blip, or a blip without announcements.
        /// </summary>
        static readonly Dictionary<string, string> ZONE_TO_GANG = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "DAVIS",     "Families" },
            { "CHAMH",     "Families" },
            { "STRAW",     "Families" },
            { "FORUM",     "Ballas" },
            { "RANCHO",    "Vagos" },
            { "EBURO",     "Vagos" },
            { "LMESA",     "Vagos" },
            { "ELYSIAN",   "Marabunta Grande" },
            { "BANNING",   "18th Street Gang" },
            { "SANDY",     "The Lost MC" },
            { "GRAPES",    "The Lost MC" },
            { "PALETO",    "The Lost MC" },
            { "PROCOB",    "Madrazo Cartel" },
            { "GREATC",    "Madrazo Cartel" },
            { "LITTLEY",   "Kkangpae (Korean Mob)" },
            { "DOWNT",     "Triads" },
            { "BURTON",    "Armenian Mob" },
        };

        // Territory map blips: for each anchor a translucent radar-area circle
        // (alpha 70, or 130 for the player's own blocks) and a small named marker
        // dot. Colored by gang.
        private static void EnsureTerritoryBlips()
        {
            // Runs on every Tick, so this flag keeps the overlay to a single build until
            // ClearTerritoryBlips resets it.
            if (!MapBlipsEnabled) return;
            if (_blipsCreated) return;
            try
            {
                var ped = LSL.player?.Character;
                // Returns without setting _blipsCreated, so the build is retried on the next Tick
                // once the player character exists.
                if (ped == null || !ped.Exists()) return;
                foreach (var t in TERRITORY_MARKERS)
                {
                    // Color: if player owns this zone (OtbBlockTakeover), use player set color.
                    bool isMine = false;
                    // If the takeover lookup throws, the zone is treated as not owned by the
                    // player and gets the gang's color.
                    try { isMine = OtbBlockTakeover.IsPlayerCaptured(t.Code); } catch { }
                    // Color and label are fixed when the blip is created. A later capture changes
                    // them only after ClearTerritoryBlips and a rebuild.
                    int color = isMine ? OtbBlockTakeover.PlayerBlipColor() : BlipColorForGang(t.Gang);
                    int alpha = isMine ? 130 : 70;
                    // Resolve the actual set name for label.
                    string setName = OtbGangSets.GetRealLifeSet(t.Gang, HumanZoneName(t.Code), "zone-" + t.Code);
                    // Falls back to the plain gang name when no real-life set name comes back.
                    if (string.IsNullOrEmpty(setName)) setName = t.Gang;
                    string label = isMine
                        ? HumanZoneName(t.Code) + " \u2014 YOUR BLOCK (" + OtbBlockTakeover.PlayerSet() + ")"
                        : setName + " turf";
                    // 1) Radar-area circle (translucent).
                    try
                    {
                        // The radius overload gives the translucent area circle. Each marker adds
                        // up to two handles, so 17 markers leave at most 34.
                        var b = World.CreateBlip(t.Pos, t.Radius);
                        if (b != null)
                        {
                            try { Function.Call(Hash.SET_BLIP_COLOUR, b, color); } catch { }
                            try { b.Alpha = alpha; } catch { }
                            try { b.IsShortRange = true; } catch { }
                            // Only the integer handle is kept; ClearTerritoryBlips rebuilds a Blip
                            // from it to delete it.
                            _territoryBlips.Add(b.Handle);
                        }
                    }
                    catch { }
                    // 2) Small marker dot at the anchor.
                    try
                    {
                        var dot = World.CreateBlip(t.Pos);
                        if (dot != null)
                        {
                            try { Function.Call(Hash.SET_BLIP_COLOUR, dot, color); } catch { }
                            try { dot.Scale = 0.85f; } catch { }
                            try { dot.IsShortRange = true; } catch { }
                            try
                            {
                                // Name the dot with the territory label.
                                Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING");
                                // Gives the dot a custom name string in place of a localized text
                                // key, so the label shows on the map legend.
                                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, label);
                                Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, dot);
                            }
                            catch { }
                            _territoryBlips.Add(dot.Handle);
                        }
                    }
                    catch { }
                }
                // Set even when individual blips failed inside their own try blocks. Those are not
                // retried until the overlay is cleared.
                _blipsCreated = true;
                // one-shot diagnostic so the crash trail shows whether the overlay
                // was actually built on this load.
                try { OtbCrashTrail.Log("GangTerritory.blips", "created=" + _territoryBlips.Count); } catch { }
            }
            catch (Exception e) { try { OtbCrashTrail.Log("GangTerritory.blips.fail", e.Message); } catch { } }
        }

        public static void ClearTerritoryBlips()
        {
            try
            {
                foreach (var h in _territoryBlips)
                {
                    // Each delete is isolated, so one stale handle does not stop the others from
                    // being removed.
                    try { new Blip(h).Delete(); } catch { }
                }
                _territoryBlips.Clear();
                // Resetting the flag lets the next Tick rebuild the whole overlay, which also
                // picks up new colors after a capture.
                _blipsCreated = false;
            }
            catch { }
        }

        // Accessors so other modules can use these territory anchors.
        internal static bool TryGetTerritoryAnchor(string code, out Vector3 pos)
        {
            pos = Vector3.Zero;
            if (string.IsNullOrEmpty(code)) return false;
            try
            {
                foreach (var t in TERRITORY_MARKERS)
                {
                    // Case-insensitive linear scan over the markers; the first match wins.
                    if (!string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase)) continue;
                    pos = t.Pos;
                    return true;
                }
            }
            catch { }
            return false;
        }

        internal static Vector3 TerritoryAnchorOrZero(string code)
        {
            Vector3 p;
            // Vector3.Zero also comes back for an unknown code, so callers cannot tell a miss from
            // a real origin anchor.
            return TryGetTerritoryAnchor(code, out p) ? p : Vector3.Zero;
        }

        // Accessors so other modules can read zone names and zone ownership
        // without duplicating code.
        internal static string HumanZoneName(string code)
        {
            // A null code becomes an empty string. An unknown code is returned unchanged; for
            // example, "VINE" returns "VINE".
            switch ((code ?? "").ToUpperInvariant())
            {
                case "DAVIS": return "Davis";
                case "CHAMH": return "Chamberlain Hills";
                case "STRAW": return "Strawberry";
                case "FORUM": return "Forum Drive";
                case "RANCHO": return "Rancho";
                case "EBURO": return "El Burro Heights";
                case "LMESA": return "La Mesa";
                case "ELYSIAN": return "Elysian Island";
                case "BANNING": return "Banning";
                case "SANDY": return "Sandy Shores";
                case "GRAPES": return "Grapeseed";
                case "PALETO": return "Paleto Bay";
                case "PROCOB": return "Procopio Promenade";
                case "GREATC": return "Great Chaparral";
                case "LITTLEY": return "Little Seoul";
                case "DOWNT": return "Downtown LS";
                case "BURTON": return "Burton";
                default: return code ?? "";
            }
        }

        internal static string ZoneOwnerGang(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            try
            {
                string gang;
                // Case-insensitive because of the dictionary's comparer. An unlisted zone returns
                // an empty string.
                if (ZONE_TO_GANG.TryGetValue(code, out gang)) return gang ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Precedence is: player capture, then AI owner, then the static table. For a captured zone
        /// with an empty player set name, the check falls through to the AI owner. Any exception
        /// drops straight to the static table.
        /// </summary>
        internal static string EffectiveOwner(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            try
            {
                // Player takeover overrides everything.
                if (OtbBlockTakeover.IsPlayerCaptured(code))
                {
                    var ps = OtbBlockTakeover.PlayerSet();
                    if (!string.IsNullOrEmpty(ps)) return ps;
                }
                string aiOwner = OtbTurfAI.AiOwner(code);
                if (!string.IsNullOrEmpty(aiOwner)) return aiOwner;
                return ZoneOwnerGang(code);
            }
            catch { return ZoneOwnerGang(code); }
        }

        internal static int BlipColorForGang(string gang)
        {
            // The match is exact and case-sensitive, and unknown names return 0. Several gangs
            // share a value, so color alone does not identify a gang.
            switch (gang)
            {
                case "Families":               return 3;
                case "Ballas":                 return 19;
                case "Vagos":                  return 5;
                case "Marabunta Grande":       return 1;
                case "18th Street Gang":       return 17;
                case "The Lost MC":            return 40;
                case "Madrazo Cartel":         return 3;
                case "Kkangpae (Korean Mob)":  return 4;
                case "Triads":                 return 1;
                case "Armenian Mob":           return 40;
                default:                       return 0;
            }
        }

        private readonly struct TerritoryMarker
        {
            public readonly string  Code;
            public readonly string  Gang;
            public readonly Vector3 Pos;
            /// <summary>
            /// Radius is in meters and is passed as the size of the radar-area circle.
            /// </summary>
            public readonly float   Radius;
            public TerritoryMarker(string code, string gang, float x, float y, float z, float radius)
            {
                Code = code; Gang = gang;
                Pos = new Vector3(x, y, z);
                Radius = radius;
            }
        }

        // Approximate territory anchors. Radii of 150-400 m so they read as a
        // neighborhood, not a street.
        private static readonly TerritoryMarker[] TERRITORY_MARKERS = new[]
        {
            new TerritoryMarker("DAVIS",     "Families",                 86f,  -1923f,  21f,  180f),
            new TerritoryMarker("CHAMH",     "Families",               -219f, -1666f,  34f,  160f),
            new TerritoryMarker("STRAW",     "Families",                255f, -1740f,  29f,  180f),
            new TerritoryMarker("FORUM",     "Ballas",                  -77f,  -1485f,  32f,  150f),
            new TerritoryMarker("RANCHO",    "Vagos",                   435f,  -1907f,  25f,  200f),
            new TerritoryMarker("EBURO",     "Vagos",                  1278f,  -1742f,  53f,  220f),
            new TerritoryMarker("LMESA",     "Vagos",                   750f,  -1220f,  24f,  200f),
            new TerritoryMarker("ELYSIAN",   "Marabunta Grande",        484f,  -3050f,   6f,  250f),
            new TerritoryMarker("BANNING",   "18th Street Gang",        117f,  -2225f,   6f,  220f),
            new TerritoryMarker("SANDY",     "The Lost MC",            1850f,   3700f,  34f,  350f),
            new TerritoryMarker("GRAPES",    "The Lost MC",            1690f,   4920f,  42f,  300f),
            new TerritoryMarker("PALETO",    "The Lost MC",            -105f,   6469f,  31f,  300f),
            new TerritoryMarker("PROCOB",    "Madrazo Cartel",         2630f,   2930f,  40f,  250f),
            new TerritoryMarker("GREATC",    "Madrazo Cartel",         1540f,   2235f,  78f,  400f),
            new TerritoryMarker("LITTLEY",   "Kkangpae (Korean Mob)", -732f,   -909f,  19f,  180f),
            new TerritoryMarker("DOWNT",     "Triads",                 -560f,  -583f,  34f,  200f),
            new TerritoryMarker("BURTON",    "Armenian Mob",           -507f,  -143f,  39f,  200f),
        };

        // Cached blip index so we can clear them again.
        private static bool _blipsCreated = false;
        /// <summary>
        /// Holds the handles of every blip created by EnsureTerritoryBlips, in both radius and dot
        /// form.
        /// </summary>
        private static readonly List<int> _territoryBlips = new List<int>();

        public static void Tick()
        {
            // Crash containment: the blip system allocates native handles, so the
            // whole tick is wrapped so a native hiccup can't take the session down.
            if (!Enabled) return;
            try
            {
                EnsureTerritoryBlips();
                int now = Game.GameTime;
                // Throttles the zone scan. With lastScanAtMs at 10000, a tick at 13999 returns (a
                // gap of 3999), and a tick at 14000 scans.
                if (now - lastScanAtMs < SCAN_INTERVAL_MS) return;
                lastScanAtMs = now;

                var ped = LSL.player?.Character; if (ped == null) return;
                Vector3 pos = ped.Position;

                // Query the game's zone name at the player position.
                string zone = "";
                try
                {
                    // GET_NAME_OF_ZONE returns the short zone code, such as "CHAMH", and that code
                    // is the key for both tables.
                    zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pos.X, pos.Y, pos.Z) ?? "";
                }
                catch { }
                if (string.IsNullOrEmpty(zone)) return;

                // Outside a listed zone the tick ends here. lastAnnouncedSet stays as it was, so
                // re-entering the same set after leaving it does not announce again.
                if (!ZONE_TO_GANG.TryGetValue(zone, out string gang)) return;

                // Announce-on-zone-entry, using the real-life set name via OtbGangSets.
                string ownerKey = "zone-" + zone;
                string realSet = OtbGangSets.GetRealLifeSet(gang, HumanZoneName(zone), ownerKey);
                string setTag  = OtbGangSets.GetSetTag(realSet);

                bool isPlayerMine = false;
                try { isPlayerMine = OtbBlockTakeover.IsPlayerCaptured(zone); } catch { }

                // The "MINE:" prefix makes a capture of the current zone count as a new state,
                // which triggers a fresh announcement even though the set name is the same.
                string stateKey = (isPlayerMine ? "MINE:" : "") + realSet;
                // Both conditions must hold: a different state key, and more than 60 s since the
                // last announcement. A change that arrives during the cooldown is shown only if it
                // is still current at the first scan after the cooldown ends.
                if (stateKey != lastAnnouncedSet && now - lastAnnounceAtMs > ANNOUNCE_COOLDOWN_MS)
                {
                    lastAnnouncedSet = stateKey;
                    lastAnnounceAtMs = now;
                    try {
                        if (isPlayerMine)
                        {
                            string ps = OtbBlockTakeover.PlayerSet();
                            UI.Notify("~g~YOUR BLOCK~s~  ·  " + HumanZoneName(zone) + " flies " + ps);
                            try
                            {
                                string roomTxt = HumanZoneName(zone) + " — " + ps + " UP";
                                Function.Call(Hash.BEGIN_TEXT_COMMAND_PRINT, "STRING");
                                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, roomTxt);
                                // Shows the subtitle for SCAN_INTERVAL_MS, so it lasts about as
                                // long as the gap until the next scan.
                                Function.Call(Hash.END_TEXT_COMMAND_PRINT, SCAN_INTERVAL_MS, true);
                            }
                            catch { }
                        }
                        else
                        {
                            string notice = "~r~" + realSet.ToUpperInvariant() + " TERRITORY~s~  ·  " + setTag + " UP";
                            UI.Notify(notice);
                            try
                            {
                                string roomTxt = realSet + " — " + setTag + " UP";
                                Function.Call(Hash.BEGIN_TEXT_COMMAND_PRINT, "STRING");
                                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, roomTxt);
                                Function.Call(Hash.END_TEXT_COMMAND_PRINT, SCAN_INTERVAL_MS, true);
                            }
                            catch { }
                        }
                    } catch { }
                }

                // Runs on every scan inside a listed zone, whether or not an announcement fired.
                try { OtbBlockTakeover.MaybeShowEntryHint(zone); } catch { }

                // Graffiti tweet at most every ~90s
                if (now - lastGraffitiTweetAtMs > GRAFFITI_TWEET_COOLDOWN_MS)
                {
                    lastGraffitiTweetAtMs = now;
                    FireGraffitiTweet(realSet, setTag, HumanZoneName(zone));
                }
            }
            catch (Exception e) { try { OtbCrashTrail.Log("GangTerritory.tick.fail", e.Message); } catch { } }
        }

        private static void FireGraffitiTweet(string realSet, string setTag, string hood)
        {
            try
            {
                string[] variants = new[]
                {
                    "fresh " + setTag + " tag on the wall by liquor store in " + hood,
                    setTag + " up forever — see it on every block out here",
                    "new graffiti went up in " + hood + " last night. somebody crossed it out by morning",
                    setTag + "4LIFE all over " + hood + " walls. ain't going nowhere",
                    "city tried to paint over the " + setTag + " on " + hood + ". it's back today",
                    realSet.ToUpperInvariant() + " in " + hood + " — they own these blocks",
                };
                // Chooses one of the six lines with equal odds.
                string content = variants[rng.Next(variants.Length)];
                // Builds the handle from the neighborhood name: "Chamberlain Hills" becomes
                // "@chamberlainhills_watch", and the display name becomes "Chamberlain Hills
                // Watch".
                string tag = "@" + hood.Replace(" ", "").ToLowerInvariant() + "_watch";
                string display = hood + " Watch";
                OtbTwitterFeed.Post(tag, display, content, "Civilian", "", null, false, false, "GRAFFITI-" + setTag, null, false, false);
            }
            catch { }
        }
    }
}
