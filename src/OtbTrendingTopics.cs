/*
 * Ranks the topics mentioned in the newest posts of the feed. GetTop looks at up to the last 60
 * posts and counts two things in each body: hashtags, and case-insensitive substring hits from a
 * fixed name list. Each hit goes into a case-insensitive tally through Bump, and the tallies are
 * sorted by count. OneLine joins the top five into one display string, and returns an empty string
 * when there is nothing to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldaLia
{
    /// <summary>
    /// Ranks the topics people are posting about: hashtags plus a fixed list of gang and district names,
    /// counted over the most recent posts of the in-game feed.
    /// </summary>
    internal static class OtbTrendingTopics
    {
        public static bool Enabled = true;

        private static readonly string[] STATIC_TOPICS = new string[]
        {
            "Ballas", "Families", "Vagos", "Marabunta", "Lost MC", "Aztecas", "Triads", "Davis",
            "Forum", "Strawberry", "Vespucci", "Vinewood", "Grove", "Mission Row", "LSPD", "Crimestoppers"
        };

        public sealed class TrendItem
        {
            public string Topic;
            public int Count;
        }

        public static List<TrendItem> GetTop(int n = 5)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                IReadOnlyList<OtbTwitterFeed.Tweet> recent = OtbTwitterFeed.Recent;
                if (recent == null) return new List<TrendItem>();
                // Only the tail of the feed is scanned. With 100 posts, window is 60 and start is
                // 40, so indices 40 to 99 are read; a feed of 10 posts gives start 0.
                int window = Math.Min(60, recent.Count);
                int start = recent.Count - window;
                // A hashtag must have 2 to 32 letters, digits or underscores after the '#'. A
                // longer run counts only its first 32 characters. Because the tally ignores case,
                // #Grove and #grove land on one key.
                Regex hashtag = new Regex("#([A-Za-z0-9_]{2,32})", RegexOptions.Compiled);
                for (int i = start; i < recent.Count; i++)
                {
                    OtbTwitterFeed.Tweet tweet = recent[i];
                    if (tweet == null || string.IsNullOrEmpty(tweet.Body)) continue;
                    foreach (Match match in hashtag.Matches(tweet.Body))
                        Bump(counts, "#" + match.Groups[1].Value, 1);
                    foreach (string topic in STATIC_TOPICS)
                    {
                        // A substring hit counts once per post, however often the name repeats. A
                        // post saying "#Davis" bumps both "#Davis" and "Davis".
                        if (tweet.Body.IndexOf(topic, StringComparison.OrdinalIgnoreCase) >= 0) Bump(counts, topic, 1);
                    }
                }
            }
            catch { }
            // A non-positive n gives an empty list. If scanning throws partway, the counts
            // gathered before the failure are still ranked.
            return counts
                .Select(kv => new TrendItem { Topic = kv.Key, Count = kv.Value })
                .OrderByDescending(x => x.Count)
                .Take(n)
                .ToList();
        }

        private static void Bump(Dictionary<string, int> d, string k, int by)
        {
            int current;
            if (d.TryGetValue(k, out current)) d[k] = current + by; else d[k] = by;
        }

        public static string OneLine()
        {
            try
            {
                List<TrendItem> top = GetTop(5);
                if (top.Count == 0) return "";
                StringBuilder sb = new StringBuilder();
                sb.Append("Trending: ");
                for (int i = 0; i < top.Count; i++)
                {
                    // The separator goes between topics only, never before the first.
                    if (i > 0) sb.Append("  ·  ");
                    sb.Append(top[i].Topic);
                }
                return sb.ToString();
            }
            catch { return ""; }
        }
    }
}
