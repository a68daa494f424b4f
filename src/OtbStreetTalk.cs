using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    // OtbStreetTalk — the world reacts when you brag about your killings.
    //
    // Without this, NPCs only know about a kill if YOU remember it and
    // bring it up. With it, every NPC you talk to gets a snapshot of
    // the OTB world's collective awareness:
    //   - Recent victim dossiers (last 6 kills with name/age/gang/persona)
    //   - Player's own recent tweets (so the hood reads what you
    //     posted as if they read it too)
    //   - Reputation context
    //   - Awareness INTENSITY based on gang ties, proximity and turf:
    //       HIGH   — NPC's gang matches a recent victim's set, or within 200m of the player
    //       MEDIUM — NPC within 1000m of the player, or bumped up by home turf
    //       LOW    — NPC just saw a post on the timeline
    //
    // The result: the player's killing career has social consequences.
    internal static class OtbStreetTalk
    {
        public static bool Enabled = true;
        private const int RECENT_TWEET_COUNT = 5;
        private const int RECENT_VICTIM_COUNT = 6;
        // "Recent" for the kill set: same in-game WEEK window we use for
        // the nightlife and victim-revisit semantics.
        private const int RECENT_KILL_WINDOW_MS = 604_800_000; // 7 in-game days
        private const float HIGH_AWARENESS_RADIUS = 200f;   // m from the player
        private const float MEDIUM_AWARENESS_RADIUS = 1000f; // m = same neighborhood

        public static string BuildContextSection(Ped target)
        {
            // Returns an empty string, never null, when disabled or given no target, so callers
            // can append the result straight into a prompt.
            if (!Enabled || target == null) return "";
            // Only NPCs in the life get street talk.
            try { if (!OtbSouls.IsInTheLife(target)) return ""; } catch { }

            // Any exception not caught by an inner block lands in the outer catch and yields an
            // empty section rather than a half-built one.
            try
            {
                // Skip cold-start: no kills recorded = no victims to mention.
                int totalKills = 0;
                // Gang and civilian kills both count; if the counter throws, the total stays 0 and
                // only player tweets can open the section.
                try { totalKills = OtbBodyCount.TotalGangKills + OtbBodyCount.CivilianKills; }
                catch { }
                // Brag-detection: only fires when the player has actually
                // brought something up. With 0 player tweets and 0 kills,
                // there's nothing interesting to say — keep the context
                // empty so the system prompt is minimal.
                int playerTweetCount = 0;
                try
                {
                    var tw = OtbTwitterFeed.Recent;
                    // Counts only player-authored entries and skips null ones.
                    if (tw != null) foreach (var t in tw) if (t != null && t.IsPlayer) playerTweetCount++;
                }
                catch { }
                // With no kills and no player tweets there is nothing to report, so the whole
                // section is dropped.
                if (totalKills < 1 && playerTweetCount < 1) return "";

                var sb = new StringBuilder();
                sb.AppendLine();
                // Falls back to a fixed handle when the feed has none, so the header always names
                // someone.
                sb.AppendLine("=== STREET TALK (what the hood heard about " + (OtbTwitterFeed.PlayerHandle ?? "@choppa_frank") + ") ===");

                // Reputation summary first — sets the tone.
                try
                {
                    string rep = OtbPlayerRep.BuildContextBlock();
                    if (!string.IsNullOrEmpty(rep)) sb.AppendLine(rep);
                }
                catch { }

                // Player tweets (the player's own bragging) — feeds the
                // "hood reads my timeline" mechanic.
                try
                {
                    var tw  = OtbTwitterFeed.Recent;
                    if (tw != null)
                    {
                        var hit = new List<string>();
                        // Walks from the end of the list backwards and stops at 5 player tweets,
                        // so the last entries in the list are the ones quoted.
                        for (int n = tw.Count - 1; n >= 0 && hit.Count < RECENT_TWEET_COUNT; n--)
                        {
                            var t = tw[n];
                            if (t == null || !t.IsPlayer) continue;
                            string body = (t.Body ?? "").Trim();
                            // Trims first, then cuts to 80 characters plus "..."; a 100-character
                            // post becomes 83 characters.
                            if (body.Length > 80) body = body.Substring(0, 80) + "...";
                            hit.Add("  - \"" + body + "\"");
                        }
                        if (hit.Count > 0)
                        {
                            sb.AppendLine("RECENT TWEETS by the player (the hood reads these):");
                            foreach (string h in hit) sb.AppendLine(h);
                        }
                    }
                }
                catch { }

                // Where this NPC is right now — used to compute proximity.
                var here = Vector3.Zero;
                // Stays Vector3.Zero if the position can't be read; the proximity check below
                // treats zero as unknown and skips itself.
                try { here = target.Position; } catch { }

                // Recent victim dossiers — the deep list the NPC can reference.
                try
                {
                    // Shows up to 6 dossiers, while the gang check below scans 20, so a gang can
                    // match a victim who is not listed here.
                    var dossiers = OtbVictimBackstory.RecentDossiers(RECENT_VICTIM_COUNT);
                    if (dossiers != null && dossiers.Count > 0)
                    {
                        sb.AppendLine("RECENT VICTIMS this week (by name + persona):");
                        foreach (var d in dossiers)
                        {
                            if (d == null) continue;
                            // Each optional field is added only when non-empty, and the notoriety
                            // tag only when it is not Nobody.
                            string line = "  - " + d.Nickname + " (" + d.Age + ")" +
                                          (string.IsNullOrEmpty(d.SetTag)       ? "" : " · " + d.SetTag) +
                                          (string.IsNullOrEmpty(d.PublicPersona) ? "" : " · " + d.PublicPersona) +
                                          (string.IsNullOrEmpty(d.Origin)        ? "" : " · " + d.Origin) +
                                          (d.NotorietyTier != OtbVictimBackstory.Notoriety.Nobody ? " · [" + d.NotorietyTier + "]" : "");
                            sb.AppendLine(line);
                        }
                    }
                }
                catch { }

                // Awareness level — how close THIS NPC is to the lore.
                // Each of the checks below bumps the level independently.
                string awareness = "LOW";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(target);
                    string gang = "";
                    try { var prof = PremiumNightlife.GetGangProfile(target); if (prof != null) gang = prof.Name ?? ""; }
                    catch { }

                    // Same gang-lore boost — NPC is in a gang the player
                    // recently vicked on. They KNOW about it.
                    if (!string.IsNullOrEmpty(gang))
                    {
                        var dossiers = OtbVictimBackstory.RecentDossiers(20);
                        if (dossiers != null)
                        {
                            foreach (var d in dossiers)
                            {
                                if (d == null) continue;
                                // Matches the first 3 characters of the gang name,
                                // case-insensitive, anywhere in the set tag. For example, gang
                                // "Ballas" matches any tag containing "bal". A shorter name uses
                                // all of its characters.
                                if (!string.IsNullOrEmpty(d.SetTag) &&
                                    d.SetTag.IndexOf(gang.Substring(0, Math.Min(3, gang.Length)),
                                                     StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // The first matching victim decides the level, so the scan
                                    // stops here.
                                    awareness = "HIGH";
                                    break;
                                }
                            }
                        }
                    }

                    // Proximity to player — distance-based awareness independent
                    // of the lore boost above. NPC standing near the player
                    // after a kill knows something happened.
                    if (awareness != "HIGH")
                    {
                        var pl = LSL.player?.Character;
                        // A zero position means the read failed, and then distance gives no bump.
                        if (pl != null && pl.Exists() && here != Vector3.Zero)
                        {
                            var plPos = pl.Position;
                            float dist = here.DistanceTo(plPos);
                            // For example, 150 m gives HIGH, 600 m gives MEDIUM, and 1500 m leaves
                            // the level as it was.
                            if (dist   <= HIGH_AWARENESS_RADIUS)   awareness = "HIGH";
                            else if (dist <= MEDIUM_AWARENESS_RADIUS) awareness = "MEDIUM";
                        }
                    }

                    // Zone familiarity — in a gang-known neighborhood, locals
                    // know more. Davis, El Burro etc count as
                    // "the hood" for any gang-set members walking around.
                    try
                    {
                        // The zone is taken from the player's position, not this NPC's.
                        var pl = LSL.player?.Character;
                        string zoneName = "";
                        if (pl != null && pl.Exists())
                        {
                            var p = pl.Position;
                            zoneName = (Compat.WorldCompat.GetZoneNameLabel(p) ?? "").ToLowerInvariant();
                        }
                        // Plain substring test on the lowercased zone label; an empty label never
                        // counts as home.
                        bool isHomeTerritory = !string.IsNullOrEmpty(zoneName) &&
                            (zoneName.Contains("davis") || zoneName.Contains("chamh") ||
                             zoneName.Contains("forum") || zoneName.Contains("straw") ||
                             zoneName.Contains("vesp") || zoneName.Contains("vine") ||
                             zoneName.Contains("rancho") || zoneName.Contains("lmesa") ||
                             zoneName.Contains("eburo"));
                        if (isHomeTerritory)
                        {
                            // A home zone raises the level one step, and HIGH stays HIGH.
                            if (awareness == "LOW") awareness = "MEDIUM";
                            else if (awareness == "MEDIUM") awareness = "HIGH";
                        }
                    }
                    catch { }
                }
                catch { }

                sb.AppendLine();
                sb.AppendLine("THIS NPC's AWARENESS LEVEL: " + awareness);
                sb.AppendLine();
                sb.AppendLine("INSTRUCTION FOR THIS NPC:");
                // awareness only ever holds one of these three values, so exactly one instruction
                // block is written.
                switch (awareness)
                {
                    case "HIGH":
                        sb.AppendLine("  You're DEEP in the action — same set / same block as the player's recent work.");
                        sb.AppendLine("  When they bring up their kills or ask 'you hear what I been doing?', you KNOW about it.");
                        sb.AppendLine("  Reference specific victims by NICKNAME from the list above. Speak with weight — these were people you knew or whose names you knew.");
                        sb.AppendLine("  If you're a rival gang member, this is grudge fuel. If you're an ally, this is salute energy. If you're a civilian, this is fear or awe.");
                        break;
                    case "MEDIUM":
                        sb.AppendLine("  You're in the area but not on the block where it went down.");
                        sb.AppendLine("  You've heard rumors. You've seen the tweets. You might say 'I heard about that shit' but don't claim eyewitness certainty.");
                        sb.AppendLine("  Reference the most viral / Popular-tier victims if the conversation goes there. Speak like someone who saw it on social media.");
                        break;
                    case "LOW":
                        sb.AppendLine("  You're far from the action — you only know what's online or what your homies told you.");
                        sb.AppendLine("  If the player brags, you can say 'yeah I heard somethin about that' but you're vague. Don't pretend to know details.");
                        sb.AppendLine("  Some NPCs in this tier honestly DON'T know — feel free to say 'nah I ain't seen nothin' if it fits.");
                        break;
                }
                sb.AppendLine();
                // This closing rule keeps the model's references limited to the victims printed
                // above.
                sb.AppendLine("If the player asks open-ended questions like 'you hear about me?' or 'you seen me out here?', respond in character based on your awareness level above. NEVER reference a kill that isn't in the RECENT VICTIMS list.");

                return sb.ToString();
            }
            catch { return ""; }
        }
    }
}
