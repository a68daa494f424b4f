/*
 * Once per time window, shows one line of ambient chatter as a subtitle credited to one of two
 * NPCs standing near each other close to the player. OnTick throttles itself with a shared
 * timestamp and scans nearby peds for the first eligible pair. It stamps that pair's cooldown,
 * then asks PickChatterFor for a line based on both peds' SoulArchetype values and gender, with
 * the generic pool as fallback. TryGetName supplies the speaker name for a randomly chosen member
 * of the pair. All state is static: the tick timestamp, the per-pair timestamp map and one shared
 * Random.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    // Ambient NPC gossip. Every ~12s picks an NPC within 8m of the
    // player and a second NPC within 3.5m of that one, neither in a vehicle
    // and the pair not having just had a conversation, and fires one line of
    // their archetype's flavor of gossip as a chat-style subtitle. Reads
    // SoulArchetype for tone: gangYN talks gang lingo; Cop chats cop stuff;
    // bouge chats nice things; generic NPCs chat about the news / cars /
    // women / life. Pure polish — no quest hook, no rep.
    internal static class OtbAmbientGossip
    {
        /// <summary>
        /// Checked first in OnTick; setting it false stops all chatter without clearing the stored
        /// timestamps.
        /// </summary>
        public static bool Enabled = true;
        private const int TICK_INTERVAL_MS = 12000;
        /// <summary>
        /// Quiet period for a pair after it speaks, e.g. a pair that spoke at 100000 is skipped at
        /// 150000 (gap 50000) and allowed again at 160000.
        /// </summary>
        private const int PER_PAIR_COOLDOWN_MS = 60000;
        private static int lastTickAtMs = 0;
        /// <summary>
        /// Keyed by the two ped handles in ascending order, so the entry is the same whichever ped
        /// the scan meets first; values are TickCount stamps.
        /// </summary>
        private static readonly Dictionary<string, int> lastChatterAtByPair =
            new Dictionary<string, int>();
        /// <summary>
        /// Shared by every random pick in the class: the chosen line, the flirt roll and which ped
        /// gets the name.
        /// </summary>
        private static readonly Random rng = new Random(Environment.TickCount + 42);

        /// <summary>
        /// Default pool, used when no archetype matches and the flirt roll fails, and also when
        /// PickChatterFor returns empty.
        /// </summary>
        private static readonly string[] GenericChatter = new string[]
        {
            "yo did you see what happened on the news?",
            "shit, that's wild",
            "I'm tellin you, the city ain't the same no more",
            "man, prices going up on everything",
            "you been to that new spot on the boulevard?",
            "I'm trying to figure out my next move, dawg",
            "my cousin said the same thing last week",
            "swear to God, can't trust nobody these days",
            "rent went up again, I might gotta move",
            "my kid been stressing me out, gonna lose my mind",
            "the boss caught me on my phone twice today",
            "I told her, I'm not doing that no more",
            "you ever been to that new spot? the food crazy",
            "shoutout to my dawg, he just got his license back",
            "man it's hot today, I'm finna pass out",
            "the AC at my crib been broken for two weeks",
            "saw a fight at the gas station, two old ladies going at it",
            "my bro hit me up out the blue last night",
            "life been hitting hard but I'm still standing",
            "I gotta hit the gym tomorrow, swear",
            "that show last night was crazy, you watching?",
            "my dog escaped again, found him three blocks away"
        };
        /// <summary>
        /// Chosen when either ped's archetype is exactly GangYN; that check runs first, so it wins
        /// over Cop or Bougie on the other ped.
        /// </summary>
        private static readonly string[] GangChatter = new string[]
        {
            "opps was posted up on Forum last night, on God",
            "my plug raised prices again, that shit crazy",
            "twin caught a hat on the way home, you hear?",
            "set the meet for tonight, we gotta move smart",
            "the block been hot, cops ridin' through twice a day",
            "can't trust them new niggas with the work",
            "slatt slatt, on everything",
            "my hitter on call, just gotta say the word",
            "opps slid through, we sent 'em right back",
            "play stupid games, win stupid prizes — that's all I'm saying",
            "we eatin' good off them last few moves",
            "need to switch the spot up, getting too obvious",
            "my brother home next month, we gonna celebrate",
            "that boy popped up on the wrong block",
            "foenem said the drop coming Friday",
            "watch your mouth round these new kids, can't trust",
            "on my mama, I'm done with the regular shit",
            "that nigga said WHAT? oh nah we sliding tonight",
            "got the chopper in the trunk, ready when y'all is",
            "the OG put us up on game last week — listen to him"
        };
        /// <summary>
        /// Shared by the Bougie and WhiteCollar archetypes.
        /// </summary>
        private static readonly string[] BougieChatter = new string[]
        {
            "my trainer's been killing me this week",
            "have you tried the new place on Vinewood Blvd?",
            "I told my therapist about it and she just laughed",
            "the new collection drops Friday — I'm there at 9",
            "my ex called again last night, the audacity",
            "flight's at six, I'm already running late",
            "the Pilates studio raised their rates AGAIN",
            "my realtor called, the listing went pending in two days",
            "I'm thinking Tulum for spring, what do you think?",
            "the maid quit, can you believe that?",
            "my husband worked late again, suuuuure",
            "I had the BEST kombucha today",
            "the valet at the club is so flirty, it's adorable",
            "my dermatologist said my skin's the best he's seen",
            "the new G-Wagen drops next month, I'm getting it in matte black",
            "daddy paid off the boat, finally"
        };
        private static readonly string[] CopChatter = new string[]
        {
            "another shots-fired call on the south side this morning",
            "the rookie's gonna get someone killed, I'm tellin' ya",
            "my sergeant wants the report on his desk by EOD",
            "I told the detective the same thing — nobody listens",
            "my back's been killing me from this Kevlar",
            "the union meeting got moved to Thursday",
            "new chief's gonna shake things up, mark my words",
            "I had a stop go sideways yesterday, almost pulled my piece",
            "the new computer system is trash, I miss the old one",
            "twelve years on this beat and I still hate paperwork",
            "my partner won't shut up about his fantasy team",
            "got a callback for the K-9 unit, finally"
        };
        /// <summary>
        /// Reached only for pairs with no matching archetype whose IS_PED_MALE results differ, and
        /// then on 35 of every 100 rolls.
        /// </summary>
        private static readonly string[] FlirtChatter = new string[]
        {
            "you been working out? lookin' real different",
            "stop, you flirting with me?",
            "I'm just sayin', I'd put you on if you wanted",
            "that perfume you got on hittin'",
            "you tryna get a drink later or what?",
            "don't play with me, you know what I'm sayin'",
            "that smile bouta get you in trouble",
            "you single? cause this could go somewhere",
            "I been meaning to ask, what's your sign?",
            "you remind me of somebody — somebody I been dreaming about",
            "slide me your number real quick"
        };

        /// <summary>
        /// Meant to be called every script tick; it shows at most one subtitle per call.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Environment.TickCount wraps to negative after about 24.9 days; the subtraction
                // still gives the right elapsed time across the wrap because int arithmetic is
                // unchecked by default. A lastTickAtMs of 0 means never ticked, so the first tick
                // runs at once.
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                // Stamped before the conversation and player checks, so a tick that bails out
                // there still waits the full 12 seconds before scanning again.
                lastTickAtMs = now;
                // Don't talk over a real conversation.
                try { if (PremiumLiveDialog.IsConversationActive()) return; } catch { }
                Ped playerChar = null;
                // The null-conditional covers a missing player object; an exception also leaves
                // playerChar null and ends the tick.
                try { playerChar = LSL.player?.Character; } catch { }
                if (playerChar == null) return;
                Vector3 ppos = playerChar.Position;
                // Grab peds within 12m of the player to give chatter context.
                Ped[] near = null;
                // The 12m radius also covers the second ped: a is at most 8m from the player and b
                // at most 3.5m from a, so b can be up to 11.5m away.
                try { near = World.GetNearbyPeds(playerChar, 12f); } catch { }
                if (near == null) return;
                // Find a pair of NPCs: the first within 8m of the player, the
                // second within 3.5m of the first, neither in a vehicle.
                for (int i = 0; i < near.Length; i++)
                {
                    Ped a = near[i];
                    if (a == null) continue;
                    bool aAlive = false;
                    // A ped whose checks throw is treated as not alive and skipped; excluding the
                    // player keeps the player out of any pair.
                    try { aAlive = a.Exists() && !a.IsDead && !a.IsPlayer; } catch { }
                    if (!aAlive) continue;
                    Vector3 apos = a.Position;
                    // Strict greater-than, so a ped at exactly 8.0m still qualifies.
                    if (apos.DistanceTo(ppos) > 8f) continue;
                    try { if (a.IsInVehicle()) continue; } catch { }
                    // Starting j at i + 1 visits each unordered pair once, in list order, so the
                    // first eligible pair in the nearby list wins.
                    for (int j = i + 1; j < near.Length; j++)
                    {
                        Ped b = near[j];
                        if (b == null) continue;
                        bool bAlive = false;
                        try { bAlive = b.Exists() && !b.IsDead && !b.IsPlayer; } catch { }
                        if (!bAlive) continue;
                        try { if (b.IsInVehicle()) continue; } catch { }
                        if (b.Position.DistanceTo(apos) > 3.5f) continue;
                        // Per-pair cooldown so the same two NPCs don't gossip repeatedly.
                        int aH = a.Handle, bH = b.Handle;
                        // Lower handle first: handles 7 and 3 give "3:7" in either order.
                        string pairKey = aH < bH ? aH + ":" + bH : bH + ":" + aH;
                        int lastAt;
                        if (lastChatterAtByPair.TryGetValue(pairKey, out lastAt) &&
                            now - lastAt < PER_PAIR_COOLDOWN_MS) continue;
                        // The stamp is written before the line is chosen or shown, so a failed
                        // subtitle still starts the pair's 60 second cooldown.
                        lastChatterAtByPair[pairKey] = now;
                        // Pick flavor from either ped's archetype.
                        string flavor = PickChatterFor(a, b);
                        // Empty only when PickChatterFor caught an exception.
                        if (string.IsNullOrEmpty(flavor)) flavor = GenericChatter[rng.Next(GenericChatter.Length)];
                        // Next(0, 2) returns 0 or 1, so each ped is named about half the time,
                        // whichever one's archetype picked the pool.
                        string name = TryGetName(rng.Next(0, 2) == 0 ? a : b);
                        // Show it as a chat-subtitle with a grey name.
                        try { UI.ShowSubtitle("~c~" + name + ":~s~ " + flavor, 4500); } catch { }
                        try { OtbCrashTrail.Log("AmbientGossip.fire", pairKey + " " + name); } catch { }
                        // Returning here skips every remaining pair until the next window.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner wrappers let through; only the message is logged, and
                // the next window tries again.
                try { OtbCrashTrail.Log("AmbientGossip.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns a random line from one pool, picked in this priority: GangYN, then Cop, then
        /// Bougie or WhiteCollar on either ped, then a possible flirt line, then generic. Swapping
        /// a and b gives the same pool.
        /// </summary>
        private static string PickChatterFor(Ped a, Ped b)
        {
            try
            {
                string archA = TryGetArch(a);
                string archB = TryGetArch(b);
                // Comparisons are exact and case-sensitive, so an archetype spelled any other way
                // falls through to the later checks.
                if (archA == "GangYN" || archB == "GangYN") return GangChatter[rng.Next(GangChatter.Length)];
                if (archA == "Cop" || archB == "Cop") return CopChatter[rng.Next(CopChatter.Length)];
                if (archA == "Bougie" || archB == "Bougie" ||
                    archA == "WhiteCollar" || archB == "WhiteCollar") return BougieChatter[rng.Next(BougieChatter.Length)];
                // Two opposite-gender peds nearby => flirt-flavored line (occasional).
                bool aMale = false, bMale = false;
                // A throwing gender query leaves that value false, so a failure can make a pair
                // read as mixed or same gender depending on the other result.
                try { aMale = Function.Call<bool>(Hash.IS_PED_MALE, a); } catch { }
                try { bMale = Function.Call<bool>(Hash.IS_PED_MALE, b); } catch { }
                // Next(0, 100) < 35 passes for 0 through 34, a 35 percent chance; a failed roll
                // falls through to the generic pool.
                if (aMale != bMale && rng.Next(0, 100) < 35) return FlirtChatter[rng.Next(FlirtChatter.Length)];
                return GenericChatter[rng.Next(GenericChatter.Length)];
            }
            catch { return ""; }
        }

        /// <summary>
        /// A null record, a null SoulArchetype or an exception all give an empty string, which
        /// matches none of the named archetype checks.
        /// </summary>
        private static string TryGetArch(Ped p)
        {
            try
            {
                var rec = OtbCore.GetOrCreateRecord(p);
                return rec?.SoulArchetype ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the record's AssignedName when it is non-empty; otherwise, or if the lookup
        /// throws, the speaker is shown as Someone.
        /// </summary>
        private static string TryGetName(Ped p)
        {
            try
            {
                var rec = OtbCore.GetOrCreateRecord(p);
                if (rec != null && !string.IsNullOrEmpty(rec.AssignedName)) return rec.AssignedName;
            }
            catch { }
            return "Someone";
        }
    }
}
