/*
 * Now and then writes a social post from a known NPC, keeps a bounded list for the phone feed, and
 * saves and loads it as XML. OnTick is throttled by game time. When it is due, it narrows all NPC
 * records to named ones with enough interest or a strong standing. It then picks one at random,
 * chooses a caption by substring match on the archetype, appends the post and trims the oldest
 * beyond the cap. FromXml replaces the whole list and fills missing attributes with defaults.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Social feed (IG-style post stream) for the phone's SNS panel. Every ~3 game hours,
    /// pick a random known person with high enough interest or standing with the player and
    /// generate a fresh post from them.
    ///
    /// Posts are short caption-style lines picked by the person's archetype.
    ///
    /// Up to 40 posts persist; oldest get pruned.
    /// </summary>
    internal static class OtbSocialFeed
    {
        /// <summary>
        /// OnTick returns immediately when false; saving and loading still work.
        /// </summary>
        public static bool Enabled = true;
        internal sealed class Post
        {
            /// <summary>
            /// Copied from the NPC record; written as an empty string in XML when null.
            /// </summary>
            public string AuthorFingerprint;
            public string AuthorName;
            public string AuthorArchetype;
            public string Body;
            /// <summary>
            /// Game time in milliseconds when the post was made; it defaults to 0 when a loaded
            /// element has no t attribute.
            /// </summary>
            public int CreatedAtGameTime;
        }

        /// <summary>
        /// Oldest post first, since new posts are appended and trimming removes index 0.
        /// </summary>
        private static readonly List<Post> posts = new List<Post>();
        /// <summary>
        /// Exposes the live list through a read-only interface, so readers see later additions and
        /// prunes.
        /// </summary>
        public static IReadOnlyList<Post> RecentPosts => posts;

        private const int MAX_POSTS = 40;
        private const int TICK_INTERVAL_MS = 180000; // 3 game hours
        /// <summary>
        /// Starting at 0 means the first post can only appear once game time reaches the interval.
        /// </summary>
        private static int lastTickAtGameTime = 0;
        private static readonly Random rng = new Random(Environment.TickCount + 99);

        // Template post bodies per archetype — short caption-style lines.
        private static readonly string[] GangPosts =
        {
            "on the block tonight, slatt 💯",
            "my plug came thru with the new pack 🔥",
            "long live my twin 🕊️ never forget",
            "posted up wit the homies, smoking on dat gas",
            "opps mad cause we eatin'",
            "can't trust nobody fr",
            "new pack, new wave",
            "missed calls don't equal missed opportunities — gang",
        };
        /// <summary>
        /// Used for any archetype containing "bougie" or "white".
        /// </summary>
        private static readonly string[] BougiePosts =
        {
            "morning yoga then açaí bowl, perfect day ✨",
            "new fit hit different",
            "my trainer's killing me but it's worth it 💪",
            "dinner at that new spot on Vinewood Blvd 🍷",
            "finally booked the Cabo trip 🌴",
            "manifesting peace in 2026",
        };
        private static readonly string[] HustlerPosts =
        {
            "new bag, who dis",
            "if you not eating you not trying",
            "the grind don't stop",
            "appreciate every customer 💼",
            "my plug just leveled me up, salute",
        };
        private static readonly string[] CopPosts =
        {
            "another long shift on the books",
            "shoutout to the citizens who called in — appreciate y'all",
            "stay safe out there, watch your six",
            "finally home, dog's been waiting",
        };
        private static readonly string[] CivilianPosts =
        {
            "traffic was a nightmare today",
            "new haircut, who this",
            "mom called — she's worried again 😅",
            "finally finished that show",
            "life been weird this week",
            "thinking about going back to school",
        };
        private static readonly string[] ElderPosts =
        {
            "the kids today, I swear",
            "my back is killing me but I'm grateful",
            "grandbaby came by, she growing fast",
            "praying for everybody out here",
        };
        private static readonly string[] JunkiePosts =
        {
            "...",
            "need to get right",
            "shit's hard out here",
            "anybody seen my homie?",
        };
        private static readonly string[] SexWorkerPosts =
        {
            "night's gonna be a long one 💋",
            "working the strip, hit me up",
            "new sugar daddy, who this 😏",
            "got the rent paid early this month",
        };

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Game.GameTime;
                // Throttle: with 180000 ms between posts, a tick at 100000 after the last post
                // returns without changing anything.
                if (now - lastTickAtGameTime < TICK_INTERVAL_MS) return;
                lastTickAtGameTime = now;

                // Pick a random named person we know about. Doesn't have to be physically
                // nearby: a social post from across the map is realistic.
                List<OtbCore.NpcRecord> candidates = new List<OtbCore.NpcRecord>();
                try
                {
                    foreach (OtbCore.NpcRecord r in OtbCore.AllNpcRecords())
                    {
                        if (r == null || string.IsNullOrEmpty(r.AssignedName)) continue;
                        // Only keep high-interest / high-social people. Use RepWithMe as
                        // a proxy for "social engagement" since it tracks how much they
                        // like/know the player.
                        if (r.Interest < 5 && r.RepWithMe < 5 && r.RepWithMe > -10) continue;
                        // Kept when Interest is 5 or more, RepWithMe is 5 or more, or RepWithMe is
                        // -10 or less. Interest 2 with rep 0 is skipped, while rep -12 is kept, so
                        // strongly disliked people post too.
                        candidates.Add(r);
                    }
                }
                catch { }
                if (candidates.Count == 0) return;

                // Uniform pick among the filtered candidates.
                OtbCore.NpcRecord author = candidates[rng.Next(candidates.Count)];
                // A null archetype is both stored and matched as Civilian.
                string arch = author.SoulArchetype ?? "Civilian";
                string body = PickPostFor(arch);
                // An empty body, which PickPostFor returns only on failure, skips the post while
                // the throttle has already advanced.
                if (string.IsNullOrEmpty(body)) return;

                // Appended at the end; the loop below trims from the front until 40 remain.
                posts.Add(new Post
                {
                    AuthorFingerprint = author.Fingerprint,
                    AuthorName        = author.AssignedName,
                    AuthorArchetype   = arch,
                    Body              = body,
                    CreatedAtGameTime = now,
                });
                while (posts.Count > MAX_POSTS) posts.RemoveAt(0);

                try { OtbCrashTrail.Log("SocialFeed.post", author.AssignedName + " arch=" + arch); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SocialFeed.tick.ex", ex.Message); } catch { }
            }
        }

        private static string PickPostFor(string archetype)
        {
            string[] choices;
            string a = (archetype ?? "").ToLowerInvariant();
            // Order matters: the first substring match wins, so "gang hustler" gets gang lines and
            // anything unmatched gets civilian lines.
            if      (a.Contains("gang"))          choices = GangPosts;
            else if (a.Contains("hustler"))       choices = HustlerPosts;
            else if (a.Contains("cop"))           choices = CopPosts;
            else if (a.Contains("bougie") || a.Contains("white")) choices = BougiePosts;
            else if (a.Contains("elder"))         choices = ElderPosts;
            else if (a.Contains("junkie"))        choices = JunkiePosts;
            else if (a.Contains("sex"))           choices = SexWorkerPosts;
            else                                  choices = CivilianPosts;
            // Returns "" on failure, which OnTick treats as no post.
            try { return choices[rng.Next(choices.Length)]; }
            catch { return ""; }
        }

        public static XElement ToXml()
        {
            // Each post becomes a P element with short attribute names. Null fields are written as
            // empty strings, so the element is always well formed.
            XElement root = new XElement("SocialFeed");
            try
            {
                foreach (Post p in posts)
                {
                    if (p == null) continue;
                    root.Add(new XElement("P",
                        new XAttribute("fp", p.AuthorFingerprint ?? ""),
                        new XAttribute("n",  p.AuthorName ?? ""),
                        new XAttribute("a",  p.AuthorArchetype ?? ""),
                        new XAttribute("b",  p.Body ?? ""),
                        new XAttribute("t",  p.CreatedAtGameTime)));
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(XElement x)
        {
            // Cleared first, so a null element leaves an empty feed, and an exception partway
            // through keeps only the posts read so far.
            posts.Clear();
            if (x == null) return;
            try
            {
                // Entries are loaded in saved order with no cap check, and the throttle timer is
                // not restored.
                foreach (XElement e in x.Elements("P"))
                {
                    posts.Add(new Post
                    {
                        AuthorFingerprint = (string)e.Attribute("fp") ?? "",
                        AuthorName        = (string)e.Attribute("n")  ?? "Someone",
                        AuthorArchetype   = (string)e.Attribute("a")  ?? "Civilian",
                        Body              = (string)e.Attribute("b")  ?? "",
                        CreatedAtGameTime = (int?)e.Attribute("t") ?? 0,
                    });
                }
            }
            catch { }
        }
    }
}
