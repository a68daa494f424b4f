/*
 * While the player drives, every 3 seconds the car's paint is classified into a Hue bucket and
 * compared with the per-gang own and rival color tables for each gang NPC within 60 units. A rival
 * match registers the ped with OtbGangIntent and may raise a notification and a feed post, each
 * gated by its own cooldown. An own-gang match clears the ped's enemy flag and makes it look at
 * the player. pedStateByHandle remembers the last reaction per ped handle, so effects fire only
 * when that reaction changes, and it is emptied whenever the player is on foot.
 * PlayerSignaledFaction reuses the same paint classification, plus a clothing check, to name one
 * faction for the player.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace RaldaLia
{
    /// <summary>
    /// Self-marking via vehicle color: while the player drives, the car's
    /// paint is bucketed into a hue and compared against the gang colors
    /// of nearby gang NPCs. Own-gang colors make the NPC friendly; rival
    /// colors make the NPC hostile and can fire a feed post.
    ///
    /// Detection reads the custom primary RGB when set, otherwise the
    /// stock primary + secondary color indexes.
    /// </summary>
    internal static class OtbGangColors
    {
        /// <summary>
        /// Tick returns at once when this is false; PlayerSignaledFaction does not check it.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// None means the paint could not be bucketed; Tick skips the whole scan for that interval
        /// when the player's car classifies as None.
        /// </summary>
        public enum Hue { None, Purple, Green, Yellow, Blue, Red, Black, White, Aqua, Orange, Pink, Gray }

        /// <summary>Map gang name → array of accepted hue colors (player
        /// matches if their car's classified hue is in the array).</summary>
        private static readonly Dictionary<string, Hue[]> GangColors = new Dictionary<string, Hue[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Families",      new[] { Hue.Blue, Hue.Aqua } },
            { "Ballas",        new[] { Hue.Red, Hue.Purple, Hue.Pink } },
            { "Vagos",         new[] { Hue.Yellow, Hue.Orange } },
            { "Aztecas",       new[] { Hue.Blue, Hue.Black } },
            { "Marabunta Grande", new[] { Hue.Blue, Hue.White, Hue.Aqua } },
            { "The Lost MC",   new[] { Hue.Black } },
            { "Madrazo Cartel", new[] { Hue.Black, Hue.Gray } },
            { "Professionals",  new[] { Hue.Black, Hue.Gray, Hue.White } },
            { "Rednecks",       new[] { Hue.Green, Hue.Gray } },
            { "Triads",         new[] { Hue.White, Hue.Red } },
            { "Armenian Mob",   new[] { Hue.Black, Hue.Gray } },
            { "Kkangpae (Korean Mob)", new[] { Hue.Black } },
        };

        /// <summary>Colors that mark the player's ride as a rival's to
        /// this gang; a match makes the NPC hostile. Checked before the
        /// own-gang colors.</summary>
        private static readonly Dictionary<string, Hue[]> GangRivalColors = new Dictionary<string, Hue[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Families",    new[] { Hue.Red, Hue.Yellow, Hue.Purple, Hue.Pink } },
            { "Ballas",      new[] { Hue.Blue, Hue.Aqua, Hue.Green } },
            { "Vagos",       new[] { Hue.Blue, Hue.Red, Hue.Aqua, Hue.Pink } },
            { "Aztecas",     new[] { Hue.Yellow, Hue.Red } },
            { "Marabunta Grande", new[] { Hue.Yellow, Hue.Red } },
            { "The Lost MC", new[] { Hue.Yellow, Hue.Blue } },
            { "Madrazo Cartel", new Hue[1] },
            { "Professionals",  new Hue[1] },
            { "Rednecks",       new Hue[1] },
            { "Triads",      new[] { Hue.Black } },
            { "Armenian Mob", new[] { Hue.Red } },
            { "Kkangpae (Korean Mob)", new[] { Hue.Red, Hue.White } },
        };

        /// <summary>
        /// Game.GameTime of the last scan. It starts at 0, so the first scan runs once GameTime
        /// reaches SCAN_INTERVAL_MS.
        /// </summary>
        private static int lastScanAtMs;
        private const int SCAN_INTERVAL_MS = 3000;
        /// <summary>
        /// Search radius passed to World.GetNearbyPeds around the player.
        /// </summary>
        private const float SCAN_RADIUS = 60f;

        /// <summary>Player primary faction inferred from the vehicle they
        /// are driving, falling back to the player ped's component 7
        /// drawable/texture. Returns empty when neither signals a
        /// faction.</summary>
        public static string PlayerSignaledFaction()
        {
            // Any exception in the lookups below ends in the empty-string result at the bottom.
            try
            {
                Ped pp = LSL.player != null ? LSL.player.Character : null;
                if (pp == null || !pp.Exists()) return "";
                if (pp.IsInVehicle())
                {
                    Vehicle pv = null;
                    // A failed CurrentVehicle read leaves pv null, which skips straight to the
                    // clothing check.
                    try { pv = pp.CurrentVehicle; } catch { }
                    if (pv != null && pv.Exists())
                    {
                        Hue pHue = ClassifyVehicleHue(pv);
                        string pFaction = PrimaryFactionForHue(pHue);
                        // Hues with no canonical faction, such as Orange or Gray, give "" here, so
                        // control falls through to the clothing check instead of returning.
                        if (!string.IsNullOrEmpty(pFaction)) return pFaction;
                    }
                }
                // Fall through to the ped's component 7 drawable + texture.
                try
                {
                    // Only drawable 9 of component 7 is recognised. Texture 0 maps to Families and
                    // texture 1 to Ballas; any other texture leaves the method returning "".
                    int pFoot = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, pp, 7);
                    if (pFoot == 9)
                    {
                        int pTex = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, pp, 7);
                        if (pTex == 0) return "Families";
                        if (pTex == 1) return "Ballas";
                    }
                }
                catch { }
            }
            catch { }
            return "";
        }

        /// <summary>Convert hue to a single canonical faction name (for
        /// the few hues that map unambiguously to one gang). Used by the
        /// player-side sanity check, not the rival classification (which
        /// stays one-vehicle-multiple-factions).</summary>
        private static string PrimaryFactionForHue(Hue h)
        {
            // Pink, Aqua, Orange, Gray and None have no case, so they return "", which
            // PlayerSignaledFaction treats as no signal.
            switch (h)
            {
                case Hue.Green:  return "Families";
                case Hue.Purple: return "Ballas";
                case Hue.Yellow: return "Vagos";
                case Hue.Red:    return "Marabunta Grande";
                case Hue.Blue:   return "Aztecas";
                case Hue.Black:  return "The Lost MC";
                case Hue.White:  return "Triads";
                default:         return "";
            }
        }

        /// <summary>
        /// Ped handle to "hostile" or "friendly", the reaction last applied to that ped. An entry
        /// is removed when the ped stops matching either table, so matching again later re-fires
        /// its effects.
        /// </summary>
        private static readonly Dictionary<int, string> pedStateByHandle = new Dictionary<int, string>();

        public static void Tick()
        {
            if (!Enabled) return;
            try
            {
                int now = Game.GameTime;
                // The timestamp is updated before any of the early returns below, so a scan that
                // bails out still waits the full 3 s before the next attempt.
                if (now - lastScanAtMs < SCAN_INTERVAL_MS) return;
                lastScanAtMs = now;

                Ped player = LSL.player != null ? LSL.player.Character : null;
                if (player == null || !player.Exists()) return;

                Vehicle veh = null;
                bool playerInVehicle = false;
                // A vehicle that no longer exists counts as being on foot.
                try { if (player.IsInVehicle()) { veh = player.CurrentVehicle; playerInVehicle = veh != null && veh.Exists(); } } catch { }
                if (!playerInVehicle)
                {
                    // Player not in a vehicle — clear the per-ped state.
                    if (pedStateByHandle.Count > 0) pedStateByHandle.Clear();
                    return;
                }

                Hue playerHue = ClassifyVehicleHue(veh);
                // For example, a stock car whose primary and secondary indexes both fall outside
                // StockColorToHue's table classifies as None, and no NPC is checked.
                if (playerHue == Hue.None) return;

                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(player, SCAN_RADIUS); } catch { }
                if (nearby == null) return;

                foreach (Ped ped in nearby)
                {
                    if (ped == null || !ped.Exists() || ped == player || ped.IsDead) continue;
                    // Second self check by handle, in case the equality test above did not catch
                    // the player's own ped.
                    try { if (ped.Handle == player.Handle) continue; } catch { }
                    int handle = ped.Handle;
                    PremiumNightlife.GangProfile profile = null;
                    // Peds without a gang profile, or whose lookup throws, are ignored.
                    try { profile = PremiumNightlife.GetGangProfile(ped); } catch { }
                    if (profile == null) continue;

                    // Check: player's car color matches one of this gang's
                    // hues OR is a known rival hue?

                    bool isOwnGang = GangColors.TryGetValue(profile.Name, out Hue[] ownHues) && Array.IndexOf(ownHues, playerHue) >= 0;
                    // Both tables are keyed case-insensitively by profile name. The "new Hue[1]"
                    // entries hold a single Hue.None, and playerHue is never None here, so those
                    // gangs only ever match through their own colors.
                    bool isRival   = GangRivalColors.TryGetValue(profile.Name, out Hue[] rivalHues) && Array.IndexOf(rivalHues, playerHue) >= 0;
                    // A non-matching ped loses its cached state, so a later match counts as a
                    // change again.
                    if (!isOwnGang && !isRival) { pedStateByHandle.Remove(handle); continue; }

                    string cached;
                    pedStateByHandle.TryGetValue(handle, out cached);
                    // Rival is tested first, so a hue listed in both of a gang's tables would make
                    // the ped hostile.
                    string newState = isRival ? "hostile" : "friendly";
                    // Same reaction as last time, so nothing is repeated. Registration, look-at
                    // and notifications happen only when the cached state changes.
                    if (cached == newState) continue;
                    pedStateByHandle[handle] = newState;

                    if (isRival)
                    {
                        // Rival car → NPC clocks you → mark hostile + notify.
                        try { OtbGangIntent.Register(ped, profile.Name, player.Position); } catch { }
                        // The 10 s cooldown is shared by all rival gangs. For example, a rival
                        // match at 12000 ms notifies, while a different gang's match at 15000 ms
                        // still registers intent but stays silent.
                        if (now - lastClockedNotifyAtMs > NOTIFY_COOLDOWN_MS)
                        {
                            lastClockedNotifyAtMs = now;
                            try { UI.Notify("~r~" + profile.Name + " clocked your colors~s~ — " + HueName(playerHue) + " ride in their hood."); } catch { }
                            // Feed post from an opp's account about the
                            // player's colors.
                            try { MaybeFireColorClockTweet(profile.Name, playerHue); } catch { }
                        }
                    }
                    else if (isOwnGang)
                    {
                        // Player rolling in own gang's color → NPC stops
                        // treating the player as an enemy and looks over.
                        try
                        {
                            // The look-at task lasts 2000 ms. The enemy flag is cleared on every
                            // transition to friendly.
                            Function.Call(Hash.SET_PED_AS_ENEMY, ped, false);
                            Function.Call(Hash.TASK_LOOK_AT_ENTITY, ped, player, 2000, 0, 2);
                        }
                        catch { }
                        // Allied notifications keep their own timestamp, so a friendly notice does
                        // not delay a hostile one.
                        if (now - lastAlliedNotifyAtMs > NOTIFY_COOLDOWN_MS)
                        {
                            lastAlliedNotifyAtMs = now;
                            try { UI.Notify("~g~" + profile.Name + " saw your color~s~ — they cool with you."); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GangColors.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>Read primary + secondary colors and pick a hue.</summary>
        private static Hue ClassifyVehicleHue(Vehicle veh)
        {
            // A custom primary RGB takes priority, and the secondary color is ignored on that
            // path. If the custom-paint natives throw, the stock color indexes are tried instead.
            try
            {
                // RGB extraction for custom-painted vehicles first, then
                // the stock color IDs.
                try
                {
                    bool isCustom = Function.Call<bool>(Hash.GET_IS_VEHICLE_PRIMARY_COLOUR_CUSTOM, veh);
                    if (isCustom)
                    {
                        OutputArgument r = new OutputArgument();
                        OutputArgument g = new OutputArgument();
                        OutputArgument b = new OutputArgument();
                        Function.Call(Hash.GET_VEHICLE_CUSTOM_PRIMARY_COLOUR, veh, r, g, b);
                        // The custom paint is read as 0–255 channels, which ClassifyRgb
                        // normalises.
                        int rr = r.GetResult<int>(), gg = g.GetResult<int>(), bb = b.GetResult<int>();
                        return ClassifyRgb(rr, gg, bb);
                    }
                }
                catch { }
                // Stock vehicle path — match against known GTA V color IDs.
                try
                {
                    OutputArgument pri = new OutputArgument();
                    OutputArgument sec = new OutputArgument();
                    Function.Call(Hash.GET_VEHICLE_COLOURS, veh, pri, sec);
                    int priC = pri.GetResult<int>();
                    int secC = sec.GetResult<int>();
                    // Check primary first; fall back to secondary if no match.
                    Hue primH = StockColorToHue(priC);
                    // The secondary index is used only when the primary index is missing from
                    // StockColorToHue's table.
                    if (primH != Hue.None) return primH;
                    return StockColorToHue(secC);
                }
                catch { }
            }
            catch { }
            // Reached only when both paths throw.
            return Hue.None;
        }

        /// <summary>RGB → hue bucket by HSV hue angle.</summary>
        private static Hue ClassifyRgb(int r, int g, int b)
        {
            // Channels are scaled to 0–1. d is the spread between the brightest and dimmest
            // channel and decides whether the paint counts as neutral.
            float R = r / 255f, G = g / 255f, B = b / 255f;
            float mx = Math.Max(R, Math.Max(G, B));
            float mn = Math.Min(R, Math.Min(G, B));
            float d = mx - mn;
            // The brightest channel must be below 0.10 (about 25 of 255). This is tested before
            // white or gray, so any very dark color is Black.
            if (mx < 0.10f) return Hue.Black;
            if (mn > 0.85f && d < 0.10f) return Hue.White;
            // Low-spread colors that are neither dark nor near-white, such as (128,128,128), are
            // Gray. This guarantees d is at least 0.10 below, so the divisions are safe.
            if (d < 0.10f) return Hue.Gray;
            float hue;
            // This is the usual HSV hue sector formula. The % 6 can leave a negative value when B
            // exceeds G, and that value is wrapped to positive after scaling.
            if (mx == R) hue = ((G - B) / d) % 6f;
            else if (mx == G) hue = ((B - R) / d) + 2f;
            else hue = ((R - G) / d) + 4f;
            hue *= 60f;
            if (hue < 0) hue += 360f;
            // Bucket by hue range.
            if (hue < 15 || hue >= 345) return Hue.Red;
            if (hue < 35) return Hue.Orange;
            if (hue < 70) return Hue.Yellow;
            if (hue < 160) return Hue.Green;
            if (hue < 195) return Hue.Aqua;
            if (hue < 250) return Hue.Blue;
            if (hue < 290) return Hue.Purple;
            if (hue < 345) return Hue.Pink;
            return Hue.None;
        }

        /// <summary>GTA V stock color index → hue bucket. Subset covering
        /// the most-common gang-coded factory paints.</summary>
        private static Hue StockColorToHue(int colorIndex)
        {
            // Indexes not listed return None, which makes ClassifyVehicleHue fall back to the
            // secondary color, or skip the scan.
            switch (colorIndex)
            {
                // Greens
                case 49: case 50: case 51: case 52: case 53: case 55: case 56:
                case 57: case 92: case 125: case 126: case 128: case 132:
                case 133: case 134: case 151:
                    return Hue.Green;
                // Yellows
                case 42: case 88: case 89: case 91: case 99:
                    return Hue.Yellow;
                // Oranges
                case 17: case 38: case 41: case 123: case 124: case 130: case 138:
                    return Hue.Orange;
                // Reds
                case 27: case 28: case 29: case 30: case 31: case 32: case 33:
                case 34: case 35: case 36: case 37: case 39: case 40: case 43:
                case 44: case 46: case 143: case 150:
                    return Hue.Red;
                // Pinks
                case 135: case 136: case 137: case 162:
                    return Hue.Pink;
                // Purples
                case 75: case 76: case 142: case 145: case 148:
                    return Hue.Purple;
                // Blues
                case 54: case 58: case 59: case 60: case 61: case 62: case 63:
                case 64: case 65: case 66: case 67: case 68: case 69: case 70:
                case 71: case 72: case 73: case 74: case 77: case 78: case 79:
                case 80: case 83: case 84: case 85: case 86: case 87: case 127:
                case 140: case 141: case 146: case 157:
                    return Hue.Blue;
                // Aquas
                case 81: case 82: case 152: case 153:
                    return Hue.Aqua;
                // Whites
                case 106: case 111: case 112: case 113: case 121: case 131:
                    return Hue.White;
                // Blacks
                case 0: case 1: case 11: case 12: case 22: case 23: case 24: case 159:
                    return Hue.Black;
                // Grays
                case 2: case 3: case 4: case 5: case 6: case 7: case 8: case 9:
                case 10: case 14: case 15: case 16: case 18: case 19: case 20:
                case 21: case 26: case 90: case 156:
                    return Hue.Gray;
                default:
                    return Hue.None;
            }
        }

        /// <summary>
        /// Shared source for template, opp name and handle tag picks.
        /// </summary>
        private static readonly Random rng = new Random(Environment.TickCount + 31);

        /// <summary>Feed post fired when a rival NPC clocks the player's
        /// vehicle paint. 30s cooldown so rapid loops past opps don't spam
        /// the feed. Author = random opp first name + handle tag.</summary>
        private static int lastClockTweetAtMs = 0;
        private const int  CLOCK_TWEET_COOLDOWN_MS = 30000;
        /// <summary>
        /// Turns a Hue into notification and post text. Aqua reads as "teal".
        /// </summary>
        private static string HueName(Hue h)
        {
            switch (h)
            {
                case Hue.Purple: return "purple";
                case Hue.Green:  return "green";
                case Hue.Yellow: return "yellow";
                case Hue.Blue:   return "blue";
                case Hue.Red:    return "red";
                case Hue.Black:  return "black";
                case Hue.White:  return "white";
                case Hue.Aqua:   return "teal";
                case Hue.Orange: return "orange";
                case Hue.Pink:   return "pink";
                case Hue.Gray:   return "gray";
                default:         return "neutral";
            }
        }
        /// <summary>
        /// The first name is used as the display name and, lowercased, as the start of the handle.
        /// </summary>
        private static readonly string[] OPP_FIRST_NAMES = new string[]
        {
            "Trey", "Lonzo", "Smoke", "Ace", "JuJu", "K-Dot", "Slim", "Spazz",
            "Reek", "Twin", "Choppa", "Murk", "BG", "Lil Tre", "Glizzy", "Big Drac",
            "Stretch", "Marvo", "Quan", "Bando", "Roach", "Cuzzo", "Yung Dro"
        };
        private static readonly string[] OPP_HANDLE_TAGS = new string[]
        {
            "world", "set", "block", "gang", "bg", "tg", "300", "600", "ent", "tmh", "demon", "k"
        };
        private static void MaybeFireColorClockTweet(string gangName, Hue playerHue)
        {
            int now = Game.GameTime;
            // This 30 s gate is separate from Tick's 10 s notify cooldown and is reached only
            // after that one passes. The timestamp is set even if building or posting the entry
            // then fails.
            if (now - lastClockTweetAtMs < CLOCK_TWEET_COOLDOWN_MS) return;
            lastClockTweetAtMs = now;
            try
            {
                string hueTxt = HueName(playerHue);
                // Only four gangs get a named place. Every other gang's posts say "our hood".
                string place = gangName == "Ballas" ? "Forum" :
                               gangName == "Families" ? "Grove" :
                               gangName == "Vagos" ? "Rancho" :
                               gangName == "Marabunta Grande" ? "El Burro" : "our hood";
                // Hostile templates referencing the player's paint.
                string[] templates = new string[]
                {
                    hueTxt + " rag rollin thru our block. boy got a death wish",
                    "who is this " + hueTxt + " car bro 😂 wrong neighborhood",
                    hueTxt + " ride out here. y'all see this?",
                    "some clown in a " + hueTxt + " whip on the set. pull up",
                    hueTxt + " thru " + place + ". cap quick",
                    "opps got a " + hueTxt + " car drivin thru " + place + " like we sweet",
                    hueTxt + " car deep on " + place + ". whoever that is, salute or lay down"
                };
                // Templates are rebuilt on every call so they embed the current hue and place.
                string tpl = templates[rng.Next(templates.Length)];
                string opp = OPP_FIRST_NAMES[rng.Next(OPP_FIRST_NAMES.Length)];
                string tag = OPP_HANDLE_TAGS[rng.Next(OPP_HANDLE_TAGS.Length)];
                // Example: "Lil Tre" with tag "300" becomes author "lil_tre_300" and handle
                // "@lil_tre_300".
                string author = opp.ToLowerInvariant().Replace(" ", "_") + "_" + tag;
                string handle = "@" + author;
                // The remainder of the hash by 99999 lies between -99998 and 99998, and taking its
                // absolute value gives 0–99998, padded to five digits. For example, a remainder of
                // -42 yields "SYN-COLOR-00042".
                string cid = "SYN-COLOR-" + (Math.Abs((opp + gangName + now.ToString()).GetHashCode() % 99999)).ToString("D5");
                OtbTwitterFeed.Post(handle, opp, tpl, "GangYN", gangName, null, true, false, cid);
            }
            catch { }
        }

        /// <summary>
        /// Game.GameTime of the last hostile and allied notifications. Both start at 0 and are
        /// compared against NOTIFY_COOLDOWN_MS in Tick.
        /// </summary>
        private static int lastClockedNotifyAtMs = 0;
        private static int lastAlliedNotifyAtMs = 0;
        private const int NOTIFY_COOLDOWN_MS = 10000;
    }
}
