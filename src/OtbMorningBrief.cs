/*
 * Every 30 s of real time, reads the in-game clock and, once per game day during hours 8 to 10,
 * builds a single post from body counters, faction grudges, trending topics, the incident ledger,
 * a random weather line and the player's body tally. The post is sent through OtbTwitterFeed, then
 * echoed to the persona-voice and feedback hooks, and the result is logged. Body deltas come from
 * a running total kept in this class between briefs.
 */
using System;
using System.Collections.Generic;

namespace RaldaLia {
    /// <summary>
    /// Hood Morning Brief — once per in-game morning (between 08:00 and
    /// 11:00), fires a @HoodMorningBrief story-feed post summarizing the
    /// previous night's activity. Fake-network detail that reads as
    /// life-of-the-block chatter rather than mod announcements.
    ///
    /// Format example:
    ///   "Hood: 7 bodies overnight. Active beef: Ballas + Families.
    ///    Weather: rain expected."
    /// </summary>
    internal static class OtbMorningBrief {
        public static bool Enabled = true;

        private const string HANDLE = "@HoodMorningBrief";
        private const string NAME   = "Hood Morning Brief";

        private static int _lastTickAtMs = 0;
        private const int TICK_INTERVAL_MS = 30_000;

        /// <summary>
        /// Day key of the last brief. The initial -1 cannot equal a computed key, so the first
        /// morning always fires.
        /// </summary>
        private static int _lastFiredGameDay = -1;
        /// <summary>
        /// Total of gang and civilian kills at the previous brief. It starts at 0, so the first
        /// brief reports every body since the counters began.
        /// </summary>
        private static int _yesterdayBodyCount = 0;
        private static readonly Random rng = new Random();

        public static void OnTick() {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // The check runs every 30 s on Environment.TickCount. The first check waits 30 s
            // after the first tick, because the stamp is taken on that tick.
            if (_lastTickAtMs == 0) _lastTickAtMs = now;
            if (now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = now;
            try {
                // Morning window = hours 8 through 10 in-game.
                int hour = 12;
                int gameDayKey = 0;
                // If the clock read throws, hour stays 12 and the window check rejects the tick,
                // so a failed read never posts with a default key.
                try {
                    hour = GTA.Chrono.GameClock.TimeOfDay.Hour;
                    var now2 = GTA.Chrono.GameClock.Now;
                    // Day + Month*31 + Year*365 is a distinct number per calendar day, not a day
                    // count. For example, day 5 of month 3 in year 2020 gives 5 + 93 + 737300 =
                    // 737398.
                    gameDayKey = now2.Day + (now2.Month * 31) + (now2.Year * 365);
                } catch { }
                // Hours 8, 9 and 10 pass, covering 08:00 to 10:59 in game time.
                if (hour < 8 || hour > 10) return;
                if (gameDayKey == _lastFiredGameDay) return;
                // Stamped before FireBrief runs, so a brief that fails partway is not retried that
                // morning.
                _lastFiredGameDay = gameDayKey;
                FireBrief();
            } catch { }
        }

        private static void FireBrief() {
            try {
                int totalBodies = 0;
                try { totalBodies = OtbBodyCount.TotalGangKills + OtbBodyCount.CivilianKills; } catch { }
                // Clamped at 0 in case the counters drop below the stored total, for example after
                // a reset.
                int deltaBodies = Math.Max(0, totalBodies - _yesterdayBodyCount);
                _yesterdayBodyCount = totalBodies;

                List<string> activeBeef = null;
                try { activeBeef = OtbFactionGrudges.GetActiveBeefedGangs(30); } catch { }
                string beefStr = (activeBeef != null && activeBeef.Count > 0)
                    ? "Active beef: " + string.Join(", ", activeBeef) + "."
                    : "Beef levels: quiet (for now).";

                string topic = "";
                try { topic = OtbTrendingTopics.OneLine() ?? ""; } catch { }
                if (string.IsNullOrEmpty(topic)) topic = "Nothing trending this morning.";

                string[] weatherOpts = new string[] {
                    "rain expected",
                    "clear skies",
                    "cloudy with no chance of peace",
                    "muggy and tense",
                    "fog rolling in over the docks",
                    "wind cold like the streets",
                    "heat index rising — block gon be packed",
                };
                string weatherStr = "Weather: " + weatherOpts[rng.Next(weatherOpts.Length)] + ".";

                // Falls back to the fixed handle only when PlayerHandle is null. An empty string
                // is used as is.
                string watchOut = (OtbTwitterFeed.PlayerHandle)
                    ?? "@choppa_frank";
                int playerBodies = 0;
                try { playerBodies = OtbPlayerRep.TotalBodies; } catch { }
                string watchOutStr;
                // Tiers on the player's own body total: 50 or more, 20 or more, 5 or more, and a
                // generic line below 5.
                if (playerBodies >= 50) {
                    watchOutStr = "Watch out for: " + watchOut + " — " + playerBodies + " bodies and counting. If you see him, log off.";
                } else if (playerBodies >= 20) {
                    watchOutStr = "Watch out for: " + watchOut + " — making moves out here. " + playerBodies + " deep.";
                } else if (playerBodies >= 5) {
                    watchOutStr = "Watch out for: " + watchOut + " — small fish for now. but he eatin.";
                } else {
                    watchOutStr = "Watch out for: regular Tuesday in LS.";
                }

                // Incident Ledger integration. The brief recalls the
                // previous night's specific incidents instead of just a
                // body count.
                string ledgerLine = "";
                try { ledgerLine = OtbIncidentLedger.BuildMorningBriefLine() ?? ""; } catch { }

                // The ledger line and its trailing space are included only when the ledger
                // returned text, so an empty result leaves no double space.
                string post = "☀️ HOOD MORNING BRIEF — "
                    + (deltaBodies > 0 ? deltaBodies + " bodies in the last 24hrs. " : "Quiet night, no new bodies. ")
                    + beefStr + " " + topic + " " + (ledgerLine.Length > 0 ? ledgerLine + " " : "")
                    + weatherStr + " " + watchOutStr;

                try {
                    // The id is prefixed with MB- and uses the UTC tick count, so each brief gets
                    // a new id.
                    OtbTwitterFeed.Post(
                        HANDLE, NAME,
                        post,
                        "Civilian", "", "",
                        false, false,
                        "MB-" + DateTime.UtcNow.Ticks,
                        null,
                        true, false);
                    // Persona voice.
                    try { OtbPersonaVoice.RecordTweet(HANDLE, post); } catch { }
                    // Runs only if Post returned without throwing, since it sits inside the same
                    // try.
                    try { OtbTwitterFeed.FireImportantTweetFeedback("Morning brief: " + deltaBodies + " bodies overnight", "kill"); } catch { }
                } catch { }
                try { OtbCrashTrail.Log("MorningBrief", "delta=" + deltaBodies + " total=" + totalBodies); } catch { }
            } catch { }
        }
    }
}
