/*
 * Builds two text outputs from the kill counters: a reputation summary string, and occasional
 * random civilian posts about the player's standing. BuildContextBlock reads the gang and civilian
 * totals, per-gang counts, faction settings and kill streaks, then adds a tier label picked from
 * fixed thresholds. OnTick is meant to be called often. Once at least 5 bodies exist and a random
 * cooldown has passed, it calls FireAmbientRepTweet, which fills a random template and posts it to
 * the feed. The two static fields track the last post time and total, and they persist between
 * calls.
 */
using System;
using System.Collections.Generic;

namespace RaldaLia
{
    // Player reputation context block: confirmed kill counts per gang,
    // civilian kills, faction, active kill streaks and notoriety tier.
    //
    // Also fires an occasional random "rep-tracker" civ tweet that comments
    // on the player's current standing — gives the persona a feeling of
    // living in a city that's actively tracking him.
    internal static class OtbPlayerRep
    {
        /// <summary>
        /// Checked at the start of both BuildContextBlock and OnTick, so turning it off blanks the
        /// block and stops ambient posts.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Returns an empty string when disabled, when there are fewer than 3 total bodies, or when
        /// anything throws. With 8 gang and 2 civilian kills, total is 10, so the block ends with
        /// the EARNING STRIPES tier.
        /// </summary>
        public static string BuildContextBlock()
        {
            if (!Enabled) return "";
            try
            {
                int totalGang = 0, civs = 0;
                // Each counter is read in its own try, so a failing read counts as 0 instead of
                // dropping the whole block.
                try { totalGang = OtbBodyCount.TotalGangKills; } catch { }
                try { civs = OtbBodyCount.CivilianKills; } catch { }
                int total = totalGang + civs;
                if (total < 3) return ""; // too early — civs don't know him yet

                string handle = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                // A manually set name wins, with the umbrella faction as fallback; when the name
                // is not manually set, this stays empty and the faction label is used.
                string reputation = (OtbPlayerGang.IsManuallySet) ? (OtbPlayerGang.PlayerSetName ?? OtbPlayerGang.PlayerUmbrellaFaction) : "";
                string factionLabel = OtbPlayerGang.PlayerUmbrellaFaction ?? "";

                var sb = new System.Text.StringBuilder();
                sb.Append("REP CONTEXT for " + handle + ": ");
                sb.Append(total.ToString() + " confirmed bodies (");
                var parts = new List<string>();
                // Only these gangs get a per-gang breakdown. Kills against gangs outside the list
                // still count toward total but are not listed.
                string[] gangNames = { "Ballas", "Families", "Vagos", "Marabunta Grande",
                                       "Aztecas", "The Lost MC", "Triads" };
                foreach (string g in gangNames)
                {
                    int n = 0; try { n = OtbBodyCount.GetCountForGang(g); } catch { }
                    if (n > 0) parts.Add(n.ToString() + " " + g);
                }
                if (civs > 0) parts.Add(civs.ToString() + " civilian");
                sb.Append(string.Join(", ", parts));
                sb.Append("). ");
                if (!string.IsNullOrEmpty(factionLabel))
                {
                    // The Reps sentence appears only when the umbrella faction is non-empty, even
                    // if a manual name exists.
                    sb.Append("Reps " + (string.IsNullOrEmpty(reputation) ? factionLabel : reputation) + ". ");
                }
                // Add streak context if any
                try
                {
                    var ranking = OtbBeefStats.AllRecords;
                    if (ranking != null && ranking.Count > 0)
                    {
                        var streaks = new List<string>();
                        foreach (var kv in ranking)
                        {
                            if (kv.Value == null) continue;
                            // Only streaks of 3 or more are mentioned, and streaks against several
                            // opponents are joined into one sentence.
                            if (kv.Value.CurrentStreak >= 3)
                                streaks.Add(kv.Value.CurrentStreak.ToString() + "-kill streak vs " + kv.Key);
                        }
                        if (streaks.Count > 0) sb.Append("On a " + string.Join(", ", streaks) + ". ");
                    }
                }
                catch { }
                // Tier hint
                string tier;
                // These thresholds match NotorietyTier. Change both together so the block and the
                // ambient posts agree on the tier.
                if (total >= 200) tier = "CITY LEGEND. Everybody knows him.";
                else if (total >= 100) tier = "TOP 5 IN THE CITY. Drill-scene household name.";
                else if (total >= 50) tier = "RISING DEMON. Timeline already respects/fears him.";
                else if (total >= 25) tier = "KNOWN SHOOTER. Hood eyes on him.";
                else if (total >= 10) tier = "EARNING STRIPES. Hood whispers his name.";
                else tier = "ON THE COME UP. Few bodies but the timeline noticed.";
                sb.Append("STATUS: " + tier);

                return sb.ToString();
            }
            catch { return ""; }
        }

        public static int TotalBodies
        {
            get
            {
                int t = 0;
                // Both counters are read in one try, so if either throws, the whole total falls
                // back to 0.
                try { t = OtbBodyCount.TotalGangKills + OtbBodyCount.CivilianKills; } catch { }
                return t;
            }
        }

        public static string NotorietyTier
        {
            get
            {
                int total = TotalBodies;
                if (total >= 200) return "city legend";
                if (total >= 100) return "top 5";
                if (total >= 50) return "rising demon";
                if (total >= 25) return "known shooter";
                if (total >= 10) return "earning stripes";
                return "on the come up";
            }
        }

        /// <summary>
        /// Starts at zero, meaning never posted, so the first post can come as soon as the
        /// player reaches 5 bodies.
        /// </summary>
        private static int _lastAmbientAtMs = 0;
        private static readonly System.Random _ambRng = new System.Random();

        /// <summary>
        /// Under 5 bodies nothing is posted. The first eligible tick posts at once because the
        /// last-post time starts at 0.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int total = TotalBodies;
                if (total < 5) return;
                int now = Environment.TickCount;
                // A new cooldown between 180,000 and 419,999 ms is drawn on every call; it is not
                // stored from the previous post.
                int cooldown = 180_000 + _ambRng.Next(240_000);  // 3-7 min
                // The int subtraction still gives the elapsed milliseconds after
                // Environment.TickCount wraps to negative.
                if (_lastAmbientAtMs != 0 && now - _lastAmbientAtMs < cooldown) return;
                _lastAmbientAtMs = now;
                FireAmbientRepTweet(total);
            }
            catch { }
        }

        /// <summary>
        /// Source for made-up author names in the negative and positive branches. Spaces become
        /// underscores in the handle.
        /// </summary>
        private static readonly string[] AMB_NAMES = new string[] {
            "Big Mouth", "Eyez", "Snitch Bear", "Tony Cash", "Slim", "Reek", "Tre",
            "Cousin Ant", "Hood Mike", "Auntie Pat", "Lil Cuz", "Demon", "Smurf",
            "Glizzy", "K-Dot", "Cuzzo", "Twin", "Loc"
        };
        private static readonly string[] AMB_TEMPLATES_POS = new string[] {
            "{{HANDLE}} at {{N}} bodies. and y'all STILL talking like he ain't him? 💀",
            "{{N}} confirmed under {{HANDLE}}'s belt. drill scene history",
            "y'all not safe long as {{HANDLE}} got a pulse. {{N}} deep already",
            "{{HANDLE}} keep eating. {{N}} and still hungry",
            "city pressed but {{HANDLE}} doing what {{HANDLE}} do. salute. {{N}} bodies",
            "respectfully? {{HANDLE}} a problem. {{N}} explanations for it",
            "ain't nobody touching {{HANDLE}}. {{N}} bodies in the way",
            "we watching {{HANDLE}} build a Hall of Fame run rn. {{N}} entries",
        };
        private static readonly string[] AMB_TEMPLATES_NEG = new string[] {
            "{{HANDLE}} at {{N}} bodies and brodie still ain't beat a real one head up",
            "{{N}} ain't shit when half of em was civilians. {{HANDLE}} a clown",
            "{{HANDLE}} need to be locked up. {{N}} families ruined for what",
            "anybody else tired of {{HANDLE}}'s body count tweets? {{N}} or whatever",
            "{{HANDLE}} ain't real. {{N}} clout chasers piled up that's all",
            "soon as {{HANDLE}} get found slipping the {{N}} count don't matter no more",
        };
        /// <summary>
        /// These are the only templates that use TIER and DELTA, but every template gets all four
        /// replacements.
        /// </summary>
        private static readonly string[] AMB_TEMPLATES_NEWS = new string[] {
            "drillscene tracker: {{HANDLE}} at {{N}}. up {{DELTA}} this week",
            "{{HANDLE}} just crossed {{N}}. new tier unlocked: {{TIER}}",
        };

        /// <summary>
        /// Starts at 0, so the first post's delta equals the whole total.
        /// </summary>
        private static int _lastTotalAtTweet = 0;

        private static void FireAmbientRepTweet(int total)
        {
            try
            {
                string handle = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                string tier = NotorietyTier;
                // The value is clamped to 0 so that a counter that dropped since the last post
                // does not show a negative gain.
                int delta = Math.Max(0, total - _lastTotalAtTweet);
                _lastTotalAtTweet = total;
                int r = _ambRng.Next(100);
                string[] tmpls;
                string author, authorName;
                // r is 0 to 99. 0–14 (15%) picks news from a fixed account, 15–49 (35%) picks
                // negative, and 50–99 (50%) picks positive.
                if (r < 15)
                {
                    tmpls = AMB_TEMPLATES_NEWS;
                    author = "@DrillScene_LS";
                    authorName = "Drill Scene LS";
                }
                else if (r < 50)
                {
                    tmpls = AMB_TEMPLATES_NEG;
                    string nm = AMB_NAMES[_ambRng.Next(AMB_NAMES.Length)];
                    authorName = nm;
                    // For example, "Cousin Ant" becomes "@cousin_ant" followed by a number from 10
                    // to 998.
                    author = "@" + nm.ToLowerInvariant().Replace(" ", "_") + _ambRng.Next(10, 999);
                }
                else
                {
                    tmpls = AMB_TEMPLATES_POS;
                    string nm = AMB_NAMES[_ambRng.Next(AMB_NAMES.Length)];
                    authorName = nm;
                    author = "@" + nm.ToLowerInvariant().Replace(" ", "_") + _ambRng.Next(10, 999);
                }
                string raw = tmpls[_ambRng.Next(tmpls.Length)];
                string content = raw
                    .Replace("{{HANDLE}}", handle)
                    .Replace("{{N}}", total.ToString())
                    .Replace("{{TIER}}", tier)
                    .Replace("{{DELTA}}", delta.ToString());
                // Uses the same range as the negative branch, so the flag marks exactly the
                // negative posts.
                bool isNegative = (r >= 15 && r < 50);
                try
                {
                    // The only flag argument that varies besides isNegative is true just for the
                    // news account.
                    OtbTwitterFeed.Post(author, authorName, content, "Civilian", "", "", isNegative, false, "", null, author == "@DrillScene_LS", false);
                    try { OtbPersonaVoice.RecordTweet(author, content); } catch { }
                    // The log entry keeps only the first 60 characters of the post.
                    try { OtbCrashTrail.Log("PlayerRep.ambient", content.Length > 60 ? content.Substring(0, 60) : content); } catch { }
                }
                catch { }
            }
            catch { }
        }
    }
}
