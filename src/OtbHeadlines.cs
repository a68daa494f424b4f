/*
 * Keeps a short, time-limited list of street-news headlines built from game events and hands one
 * to NPC dialogue prompts. Each Notify method builds text and a weight and passes them through
 * Add, which clamps the weight and prunes. PickRelevant scores what remains, and
 * BuildContextSection decides whether to use a headline at all. All methods share one static list,
 * ordered oldest first. Expiry happens lazily through Prune on each add and read, and Save and
 * Load round-trip the list through XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// World headlines — notable things that happened around town
    /// (drug deals, bodies, robberies, police hunts, favors, gang hits)
    /// that NPCs may bring up in dialogue as street news ("crazy, heard
    /// there was a bust on the block").
    ///
    /// The hearer never knows the player did it: to them it's just news
    /// on the block. Headlines expire after 30 in-game minutes and only
    /// the most recent ones are kept.
    /// </summary>
    internal static class OtbHeadlines
    {
        public static bool Enabled = true;

        public const int MAX_HEADLINES = 15;
        /// <summary>
        /// Lifetime in Game.GameTime milliseconds: 30 × 60000 = 1,800,000.
        /// </summary>
        public const int HEADLINE_TTL_MS = 30 * 60000;  // 30 minutes in-game

        public sealed class Headline
        {
            public string Text;
            public int OccurredAtGameTime;
            public string Zone;
            public string Category;
            public int Weight;
        }

        /// <summary>
        /// Entries are appended, so index 0 is always the oldest; Prune depends on this when
        /// trimming past MAX_HEADLINES.
        /// </summary>
        private static readonly List<Headline> headlines = new List<Headline>();

        public static void Add(string text, string zone, string category, int weight)
        {
            if (!Enabled) return;
            if (string.IsNullOrWhiteSpace(text)) return;
            try
            {
                // Weight is clamped to 1..10, so 15 becomes 10 and 0 becomes 1; a null zone
                // becomes empty and a null category becomes "other".
                headlines.Add(new Headline
                {
                    Text = text.Trim(),
                    OccurredAtGameTime = Game.GameTime,
                    Zone = zone ?? "",
                    Category = category ?? "other",
                    Weight = Math.Max(1, Math.Min(10, weight))
                });
                // Pruning on every add keeps the list at MAX_HEADLINES or fewer without any timer.
                Prune();
            }
            catch { }
        }

        // ============== PUBLIC API (called from event points) ==============

        /// <summary>Drug sale headline. Only sales of 1000 or more make
        /// the news.</summary>
        public static void NotifySale(int amount, string drugName, string zone)
        {
            if (amount < 1000) return;
            // Tiers: 1000–4999 gives "Notable" with weight 4, 5000–9999 gives "Major" with weight
            // 6, and 10000 or more gives "Massive" with weight 9.
            string verb = amount >= 10000 ? "Massive" : amount >= 5000 ? "Major" : "Notable";
            Add(verb + " drug deal goin down on " + (zone ?? "the block") +
                " — " + drugName + " moving in volume",
                zone, "drug_sale", amount >= 10000 ? 9 : amount >= 5000 ? 6 : 4);
        }

        public static void NotifyKill(string victimDesc, string zone)
        {
            Add("Body dropped on " + (zone ?? "the block") + " — " +
                (victimDesc ?? "someone caught one"), zone, "violence", 7);
        }

        public static void NotifyRobbery(int amount, string zone)
        {
            // The text and weight use different thresholds: 800 reads "big loss" but still gets
            // weight 3; only 1000 or more gets weight 6.
            Add("Armed robbery on " + (zone ?? "the block") + " — " +
                (amount > 500 ? "victim took a big loss" : "small score"),
                zone, "robbery", amount >= 1000 ? 6 : 3);
        }

        public static void NotifyWantedSpike(int stars, string zone)
        {
            if (stars < 3) return;
            string hunt = stars >= 4 ? "City-wide manhunt" : "Police hunt";
            // 3 stars gives "Police hunt" with weight 8, 4 stars gives "City-wide manhunt" with
            // weight 9, and 5 or more is capped at 10.
            Add(hunt + " on " + (zone ?? "the area") + " — " + stars.ToString() + "-star suspect on the loose",
                zone, "police", Math.Min(10, 5 + stars));
        }

        public static void NotifyFavorCompleted(string description, string zone)
        {
            Add("Word's out — somebody handled " + (description ?? "a job") + " on " + (zone ?? "the block"),
                zone, "favor", 3);
        }

        public static void NotifyGangAttack(string gangName, string zone)
        {
            Add(gangName + " caught beat on " + (zone ?? "the block") + " — one of theirs hit",
                zone, "violence", 7);
        }

        /// <summary>Public read for the dialogue system. Returns a
        /// random relevant headline within the last 30 in-game min.</summary>
        public static Headline PickRelevant(string currentZone)
        {
            if (!Enabled || headlines.Count == 0) return null;
            try
            {
                Prune();
                if (headlines.Count == 0) return null;
                List<KeyValuePair<Headline, double>> scored = new List<KeyValuePair<Headline, double>>();
                int now = Game.GameTime;
                foreach (Headline h in headlines)
                {
                    // Recency falls linearly from 1 when the headline is created to 0 at 30
                    // minutes. Example: 10 minutes old, weight 7, same zone: recency ≈ 0.667, so
                    // the score is (0.333 + 0.35) × 1.5 ≈ 1.025.
                    double recency = 1.0 - Math.Min(1.0, (now - h.OccurredAtGameTime) / (30.0 * 60000));
                    double baseWeight = h.Weight / 10.0;
                    double zoneBonus = string.Equals(h.Zone, currentZone, StringComparison.OrdinalIgnoreCase) ? 1.5 : 1.0;
                    double score = (recency * 0.5 + baseWeight * 0.5) * zoneBonus;
                    scored.Add(new KeyValuePair<Headline, double>(h, score));
                }
                // Sorts by descending score so the top candidates sit at the front.
                scored.Sort(delegate(KeyValuePair<Headline, double> a, KeyValuePair<Headline, double> b) { return b.Value.CompareTo(a.Value); });
                // Random pick among top 3.
                int poolN = Math.Min(3, scored.Count);
                // The upper bound is exclusive, so the index is 0..poolN-1; with a single headline
                // it is always 0.
                int idx = LSL.rnd.Next(0, poolN);
                return scored[idx].Key;
            }
            catch { return null; }
        }

        /// <summary>Build a per-NPC-dialogue addendum. ~25% chance per
        /// dialogue (more likely with gang/street/cop targets — they
        /// hear more of the news).</summary>
        public static string BuildContextSection(Ped target, string currentZone)
        {
            if (!Enabled) return "";
            if (headlines.Count == 0) return "";
            try
            {
                // Percent chance that this hearer has caught any news: 25 by default, 35 for gang
                // or junkie, 30 for bartender or vendor, 40 for cop.
                int hearerAwareness = 25;
                try
                {
                    string cls = PremiumNightlife.ClassifyPed(target) ?? "civilian";
                    if (cls == "gang_member" || cls == "gang" || cls == "junkie")
                        hearerAwareness = 35;       // talking streets
                    else if (cls == "bartender" || cls == "vendor")
                        hearerAwareness = 30;       // pick up lots of news
                    else if (cls == "cop")
                        hearerAwareness = 40;       // shop talk
                }
                catch { }
                // A roll of 0..99 passes only when it is below the awareness value, e.g. 0..39 for
                // a cop.
                if (LSL.rnd.Next(0, 100) >= hearerAwareness) return "";

                Headline h = PickRelevant(currentZone);
                if (h == null) return "";
                // Integer division floors to whole minutes; Math.Max stops a negative age when a
                // stored time is ahead of the clock.
                int minAgo = Math.Max(0, (Game.GameTime - h.OccurredAtGameTime) / 60000);
                System.Text.StringBuilder sb2 = new System.Text.StringBuilder();
                sb2.AppendLine();
                sb2.AppendLine("=== STREET NEWS YOU'VE HEARD (~" + minAgo.ToString() + " min ago) ===");
                sb2.AppendLine("- " + h.Text);
                sb2.AppendLine("- You DON'T know it was the player. To you it's just news on the block. Bring it up casually if the convo allows ('crazy, that bust the other day...'), or ignore if it doesn't fit. NEVER claim the player did it unless they tell you themselves.");
                return sb2.ToString();
            }
            catch { return ""; }
        }

        private static void Prune()
        {
            try
            {
                int now = Game.GameTime;
                // Expired entries go first, then the oldest survivors are dropped until at most
                // MAX_HEADLINES remain.
                headlines.RemoveAll(h => now - h.OccurredAtGameTime > HEADLINE_TTL_MS);
                while (headlines.Count > MAX_HEADLINES) headlines.RemoveAt(0);
            }
            catch { }
        }

        // ============== SAVE / LOAD ==============
        public static XElement Save()
        {
            try
            {
                XElement root = new XElement("OtbHeadlines");
                foreach (Headline h in headlines)
                {
                    // Short attribute names; Load reads back exactly these names.
                    root.Add(new XElement("H",
                        new XAttribute("t", h.Text ?? ""),
                        new XAttribute("oa", h.OccurredAtGameTime),
                        new XAttribute("z", h.Zone ?? ""),
                        new XAttribute("c", h.Category ?? "other"),
                        new XAttribute("w", h.Weight)));
                }
                return root;
            }
            catch { return new XElement("OtbHeadlines"); }
        }

        public static void Load(XElement el)
        {
            if (el == null) return;
            try
            {
                // Load replaces the current list rather than merging into it.
                headlines.Clear();
                foreach (XElement h in el.Elements("H"))
                {
                    try
                    {
                        // Missing attributes fall back to defaults, and an entry that fails to
                        // parse is skipped without stopping the rest.
                        headlines.Add(new Headline
                        {
                            Text = (string)h.Attribute("t") ?? "",
                            OccurredAtGameTime = (int?)h.Attribute("oa") ?? 0,
                            Zone = (string)h.Attribute("z") ?? "",
                            Category = (string)h.Attribute("c") ?? "other",
                            Weight = (int?)h.Attribute("w") ?? 1
                        });
                    }
                    catch { }
                }
                // Times from an earlier session's clock are shifted back so the newest lands on
                // now and relative ages are kept, letting old headlines expire.
                int newest = int.MinValue;
                foreach (Headline x in headlines) newest = Math.Max(newest, x.OccurredAtGameTime);
                int now = Game.GameTime;
                // A shift happens only when the newest stored time is ahead of the current clock.
                // Example: newest 5,000,000 and now 100,000 gives a shift of −4,900,000, so an
                // entry at 4,000,000 becomes −800,000. Its age stays 15 minutes, and it expires 15
                // minutes later.
                if (newest > now) foreach (Headline x in headlines) x.OccurredAtGameTime += now - newest;
            }
            catch { }
        }
    }
}
