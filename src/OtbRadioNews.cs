/*
 * Holds a bounded, save-able queue of templated news stories. Each story is scheduled on the game
 * clock. Delivery is throttled separately by real elapsed milliseconds, and each pass releases
 * only the first due story in queue order. Delivered stories stay in the list, so they count
 * toward the 60-item cap and are also written out by ToXml. FromXml replaces the list completely.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Fictive news about what happens in the world — gang kills,
    /// civilian kills, assaults.
    ///
    /// Kill-site hooks call the Report* methods, which queue a templated
    /// story with a random broadcast delay. OnTick delivers at most one
    /// due story per run as a notification plus a post from a news
    /// account on the Twitter feed. The queue is saved and loaded via
    /// ToXml / FromXml.
    /// </summary>
    internal static class OtbRadioNews
    {
        /// <summary>
        /// Gates the Report* calls and delivery; ToXml and FromXml still run when this is false.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Trimming removes from the front, so the oldest entries go first, delivered or not.
        /// </summary>
        private const int MAX_NEWS = 60;
        /// <summary>
        /// Measured on Environment.TickCount (real ms), not on the game clock used for delivery
        /// times.
        /// </summary>
        private const int TICK_INTERVAL_MS = 8000;

        /// <summary>
        /// Both time fields are Game.GameTime milliseconds.
        /// </summary>
        internal sealed class NewsItem
        {
            public string Headline;
            public string Body;
            public int CreatedAtGameTime;
            public int DeliverAtGameTime;
            public bool Delivered;
            /// <summary>
            /// Kills queue as breaking and assaults as report; delivery does not read this value.
            /// </summary>
            public string Severity; // breaking|report
        }

        private static readonly List<NewsItem> news = new List<NewsItem>();
        /// <summary>
        /// Zero means the first OnTick call runs immediately.
        /// </summary>
        private static int lastTickAtMs = 0;
        private static readonly System.Random rng = new System.Random(System.Environment.TickCount + 31);

        /// <summary>
        /// Returns the live list itself behind a read-only type, so callers see later changes.
        /// </summary>
        public static IReadOnlyList<NewsItem> Recent => news;

        // ---- Templated headlines ----

        private static readonly string[] GangKillHeadlines = new[] {
            "BREAKING — {gang} member down on {zone}",
            "LSPR — Another body in {zone}, set affiliation: {gang}",
            "LIVE — Shooting in {zone}, victim believed {gang}",
            "WLS NEWS — {gang} casualty in {zone}, third this week",
            "LS WIRE — Gang violence claims {gang} member in {zone}"
        };

        /// <summary>
        /// Picked independently of the headline, so any body can pair with any gang headline.
        /// </summary>
        private static readonly string[] GangKillBodies = new[] {
            "Witnesses report a single shooter, no suspect description. Police canvasing the area.",
            "LSPD source says no IDs yet. Set's expected to retaliate.",
            "Detectives at the scene tell us 'we know more than we're saying'.",
            "Streets been talking. Whoever it was knew exactly who they came for.",
            "Mission Row's working a list of names. No arrests."
        };

        private static readonly string[] CivKillHeadlines = new[] {
            "BREAKING — Civilian shot dead in {zone}",
            "LSPR — Bystander killed in {zone} shooting",
            "WLS — Civvy down in {zone}, no apparent gang ties",
            "LIVE — Innocent victim in {zone}, community in shock"
        };

        private static readonly string[] AssaultHeadlines = new[] {
            "REPORT — Public assault in {zone}, victim hospitalized",
            "LSPR — Witnesses describe brutal beatdown in {zone}",
            "WLS — Assault in broad daylight at {zone}, no arrests"
        };

        // ---- Public reporters (called from kill-site hooks) ----

        public static void ReportGangKill(string gangName, string zone)
        {
            if (!Enabled) return;
            try
            {
                // Null inputs fall back to fixed words: a null gang with zone Davis turns the
                // first template into "BREAKING — gang member down on Davis".
                string h = GangKillHeadlines[rng.Next(GangKillHeadlines.Length)]
                    .Replace("{gang}", gangName ?? "gang")
                    .Replace("{zone}", zone ?? "the city");
                string b = GangKillBodies[rng.Next(GangKillBodies.Length)];
                Enqueue(h, b, "breaking");
            }
            catch { }
        }

        public static void ReportCivilianKill(string zone)
        {
            if (!Enabled) return;
            try
            {
                string h = CivKillHeadlines[rng.Next(CivKillHeadlines.Length)]
                    .Replace("{zone}", zone ?? "the city");
                Enqueue(h, "Police searching for suspect, no description yet.", "breaking");
            }
            catch { }
        }

        public static void ReportAssault(string zone)
        {
            if (!Enabled) return;
            try
            {
                string h = AssaultHeadlines[rng.Next(AssaultHeadlines.Length)]
                    .Replace("{zone}", zone ?? "the city");
                Enqueue(h, "LSPD detective sources call it 'street-level dispute'. Investigation ongoing.", "report");
            }
            catch { }
        }

        // ---- Queue management ----

        private static void Enqueue(string headline, string body, string severity)
        {
            try
            {
                // Next's upper bound is exclusive, so at GameTime 100000 the story becomes due
                // somewhere between 130000 and 279999.
                var n = new NewsItem
                {
                    Headline = headline,
                    Body = body,
                    CreatedAtGameTime = Game.GameTime,
                    // Broadcast 30 s to 3 min after the event.
                    DeliverAtGameTime = Game.GameTime + rng.Next(30000, 180000),
                    Delivered = false,
                    Severity = severity
                };
                news.Add(n);
                while (news.Count > MAX_NEWS) news.RemoveAt(0);
                try { OtbCrashTrail.Log("RadioNews.queued", severity + " — " + headline); } catch { }
            }
            catch { }
        }

        // ---- Delivery (called each tick) ----

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = System.Environment.TickCount;
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                lastTickAtMs = now;

                int gt = Game.GameTime;
                // Scans in enqueue order, so an older due story goes out before a newer one even
                // if the newer one's time is earlier.
                foreach (var n in news)
                {
                    if (n == null || n.Delivered) continue;
                    // Deliver times are in GameTime; after a load the game clock may differ from
                    // when they were saved, so items can fire early (later ones are capped on load).
                    if (gt < n.DeliverAtGameTime) continue;
                    // Marked before the notify and post calls, so a failing call does not make the
                    // story repeat on the next pass.
                    n.Delivered = true;

                    // Visible to player as a UI notification + a Twitter
                    // post under a neutral news account handle.
                    try { UI.Notify("~b~LS NEWS~s~: " + n.Headline); } catch { }
                    try
                    {
                        OtbTwitterFeed.Post(
                            "@LSNews_official",
                            "LS News",
                            n.Headline + " — " + n.Body,
                            "News",
                            "", null, false, false, "", null, false, false);
                    }
                    catch { }
                    try { OtbCrashTrail.Log("RadioNews.delivered", n.Headline); } catch { }
                    // Releases at most one story per pass, so a backlog drains at about one story
                    // per 8 s.
                    break; // one delivery per tick to avoid spam
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("RadioNews.tick.ex", ex.Message); } catch { }
            }
        }

        // ---- Serialization ----

        public static XElement ToXml()
        {
            var root = new XElement("RadioNews");
            try
            {
                foreach (var n in news)
                {
                    if (n == null) continue;
                    // Writes every entry, delivered ones included; Delivered is stored as 1 or 0,
                    // and a null Severity is written as report.
                    root.Add(new XElement("N",
                        new XAttribute("h", n.Headline ?? ""),
                        new XAttribute("b", n.Body ?? ""),
                        new XAttribute("c", n.CreatedAtGameTime),
                        new XAttribute("d", n.DeliverAtGameTime),
                        new XAttribute("dl", n.Delivered ? 1 : 0),
                        new XAttribute("s", n.Severity ?? "report")));
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(XElement x)
        {
            // Clears before the null check, so a null element leaves an empty queue.
            news.Clear();
            if (x == null) return;
            try
            {
                foreach (var n in x.Elements("N"))
                {
                    // Missing attributes default to empty text, 0 or report, and a missing deliver
                    // time of 0 makes the story due at once. The cap pulls far-off times in: a
                    // saved 5000000 loaded at GameTime 20000 becomes 200000. Only a dl of 1 counts
                    // as delivered. A non-numeric c, d or dl attribute makes its cast throw; the
                    // catch then ends the loop and keeps the stories read before it.
                    news.Add(new NewsItem
                    {
                        Headline = (string)n.Attribute("h") ?? "",
                        Body = (string)n.Attribute("b") ?? "",
                        CreatedAtGameTime = (int?)n.Attribute("c") ?? 0,
                        // A deliver time from an earlier session's clock is pulled in to the
                        // longest delay.
                        DeliverAtGameTime = Math.Min((int?)n.Attribute("d") ?? 0, Game.GameTime + 180000),
                        Delivered = ((int?)n.Attribute("dl") ?? 0) == 1,
                        Severity = (string)n.Attribute("s") ?? "report"
                    });
                }
            }
            catch { }
        }
    }
}
