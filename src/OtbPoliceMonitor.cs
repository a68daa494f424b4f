/*
 * Scans each tweet the player posts for incriminating or threatening phrases and turns matches
 * into police reactions. A match of either kind adds evidence to detective cases near the player's
 * position. Incriminating tweets then have a 35% chance of a delayed detective DM quoting the
 * tweet, and threats a 20% chance of a delayed public reply posted to the feed under a police
 * account. The delayed replies run as thread-pool tasks, sleep for a random time and pass their
 * on-screen notifications to OtbMainThread.ScheduleOnMainThread. A set of tweet ids keeps a tweet
 * from being scanned twice.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Watches the player's tweets for content cops would read. If a tweet
    /// matches an INCRIMINATING_PHRASES entry and the player has an open
    /// detective case, the detective may fire back a Phone DM quoting the tweet
    /// (quote-RT vibe). Also picks up THREAT_PHRASES and lets LSPD reply.
    /// </summary>
    internal static class OtbPoliceMonitor
    {
        /// <summary>
        /// On by default; OnPlayerTweet returns at once when this is false.
        /// </summary>
        public static bool Enabled = true;

        private const string LSPD_PUBLIC_HANDLE = "@LSPD_Watch";
        private const string LSPD_PUBLIC_NAME = "LSPD Public Affairs";
        /// <summary>
        /// Compared with _rng.Next(100), which yields 0 to 99, so values 0 to 34 fire: 35 chances
        /// in 100. The 20 below works the same way.
        /// </summary>
        private const int QUOTE_BACK_CHANCE_PCT = 35;
        private const int LSPD_PUBLIC_CHANCE_PCT = 20;

        /// <summary>
        /// Matched as case-insensitive substrings anywhere in the tweet, so a phrase can also match
        /// across word edges: "i hit" is found inside "hi hit".
        /// </summary>
        private static readonly string[] INCRIMINATING_PHRASES = new string[]
        {
            "i smoked", "we smoked", "i clapped", "we clapped", "i hit", "we hit",
            "i bodied", "we bodied", "got him", "i got him", "smoked him",
            "splashed him", "i popped", "we popped", "popped him",
            "i'm the one", "im the one", "i did that", "we did that",
            "claimed that", "claim that", "i killed", "we killed",
            "i took him", "took him out", "took em out", "dropped him",
            "shots fired", "let it off", "let off the chopper",
            "left him slumped", "left em slumped", "slumped him",
            "i was the one", "you know it was me",
            "body count", "bodies on", "on the score",
        };

        private static readonly string[] THREAT_PHRASES = new string[]
        {
            "pull up to", "im sliding on", "i'm sliding on", "i'll smoke",
            "we gon smoke", "we gon hit", "i'm comin for", "im coming for",
            "send the addy", "drop the addy", "next one dead", "you next",
        };

        // Track tweets we've already scanned so a single tweet only triggers
        // one detective reaction (prevents re-firing on each tick).
        private static readonly HashSet<string> _scannedTweetIds =
            new HashSet<string>(StringComparer.Ordinal);

        private static readonly Random _rng = new Random();

        /// <summary>Scans a tweet the player posted.</summary>
        public static void OnPlayerTweet(string body, OtbTwitterFeed.Tweet origin)
        {
            if (!Enabled) return;
            // Needs both a tweet object and non-blank text.
            if (origin == null || string.IsNullOrWhiteSpace(body)) return;
            if (!string.IsNullOrEmpty(origin.Id))
            {
                // Add returns false for an id already scanned, which ends the call; tweets with an
                // empty id skip this check and can be scanned repeatedly.
                if (!_scannedTweetIds.Add(origin.Id)) return;
                // Once more than 500 ids are held the whole set is cleared, so any earlier tweet
                // could be scanned again.
                if (_scannedTweetIds.Count > 500) _scannedTweetIds.Clear();
            }

            // Only the first 60 characters go to the log.
            try { OtbCrashTrail.Log("PoliceMonitor.in", body.Length > 60 ? body.Substring(0, 60) : body); } catch { }

            // Phrase scan is INTENTIONALLY loose: any single match fires.
            string lower = (body ?? "").ToLowerInvariant();
            bool incriminating = ContainsAny(lower, INCRIMINATING_PHRASES);
            // The two flags are computed independently, so a tweet matching both lists can trigger
            // both replies.
            bool threat = ContainsAny(lower, THREAT_PHRASES);

            if (incriminating || threat)
            {
                try
                {
                    Ped ply = LSL.player?.Character;
                    if (ply != null && ply.Exists())
                    {
                        // Evidence is added only when the player's ped exists, and a failure here
                        // does not stop the replies below.
                        Vector3 scene = ply.Position;
                        // Open cases near the player within 500m get a rank-1 evidence entry.
                        OtbDetectiveCases.AddEvidenceForRecentScene(scene, 500f, 1, "police read tweet");
                    }
                }
                catch { }
            }

            // Detective quote-back for incriminating tweets.
            if (incriminating && _rng.Next(100) < QUOTE_BACK_CHANCE_PCT)
            {
                // Runs on a thread-pool thread after 8000 ms plus 0 to 14999 ms, about 8 to 23 s;
                // the lambda captures body.
                Task.Run(() =>
                {
                    try
                    {
                        Thread.Sleep(8000 + _rng.Next(15000));
                        FireDetectiveQuoteBack(body);
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("PoliceMonitor.quoteback.ex", ex.Message); } catch { }
                    }
                });
            }

            // LSPD public quote-back on threats.
            if (threat && _rng.Next(100) < LSPD_PUBLIC_CHANCE_PCT)
            {
                Task.Run(() =>
                {
                    try
                    {
                        // The delay is 5000 ms plus 0 to 9999 ms, so 5 to 15 s.
                        Thread.Sleep(5000 + _rng.Next(10000));
                        FireLspdPublicReply(body, origin.Id ?? "");
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("PoliceMonitor.lspdreply.ex", ex.Message); } catch { }
                    }
                });
            }
        }

        // -----------------------------------------------------------------------

        private static void FireDetectiveQuoteBack(string playerTweetBody)
        {
            try
            {
                // No replyable case means no DM; otherwise the last case in the returned list
                // answers.
                List<OtbDetectiveCases.Case> cs = OtbDetectiveCases.GetReplyableCases();
                if (cs == null || cs.Count == 0) return;
                OtbDetectiveCases.Case c = cs[cs.Count - 1];
                if (c == null) return;

                // Quote the player's tweet inside the DM to make it feel
                // like "you posted that and we saw it on your feed".
                string tweetExcerpt = playerTweetBody ?? "";
                // Example: a 150-character tweet is quoted as its first 120 characters followed by
                // "...".
                if (tweetExcerpt.Length > 120) tweetExcerpt = tweetExcerpt.Substring(0, 120) + "...";

                string[] replies = new string[]
                {
                    c.DetectiveName + ": Saw your post. \"" + tweetExcerpt + "\". Care to explain that down at the precinct?",
                    c.DetectiveName + ": We pulled a screenshot of \"" + tweetExcerpt + "\". Your timeline doesn't help your case.",
                    c.DetectiveName + ": You really posted \"" + tweetExcerpt + "\" with my case open? Make my job easier why don't you.",
                    c.DetectiveName + ": Tweet flagged. \"" + tweetExcerpt + "\". DA's office wants a chat.",
                    c.DetectiveName + ": That tweet is evidence now. Don't delete it. Won't help — we already archived it.",
                };
                // One of five lines is picked at random, and the last one does not quote the
                // tweet.
                string reply = replies[_rng.Next(replies.Length)];

                try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, false, reply); } catch { }
                try { OtbTwitterFeed.FireImportantTweetFeedback(c.DetectiveName + " saw your tweet", "dm"); } catch { }
                try
                {
                    string notifyMsg = "~r~DETECTIVE saw your tweet~s~ — " + c.DetectiveName + " on The Plug.";
                    // The notification is queued through ScheduleOnMainThread instead of calling
                    // UI.Notify from this worker thread.
                    OtbMainThread.ScheduleOnMainThread(() => { try { UI.Notify(notifyMsg); } catch { } });
                }
                catch { }
                try { OtbCrashTrail.Log("PoliceMonitor.quoteback", c.DetectiveName); } catch { }
            }
            catch { }
        }

        private static void FireLspdPublicReply(string playerTweetBody, string playerTweetId)
        {
            try
            {
                // Six canned replies; the last names the player's handle, with a fixed fallback
                // when PlayerHandle is null.
                string[] replies = new string[]
                {
                    "Reminder: threatening violence on social media is a federal offense. Tipsters call our anonymous line. (Re: your recent post.)",
                    "We've seen the tweet. We've archived the tweet. Deleting it doesn't help you.",
                    "Public Affairs note: bragging about violence online is admissible in court. Choose your words.",
                    "LSPD is aware of this account. Anonymous tips: 1-800-LS-TIPS. Reward offered.",
                    "Posting threats on a public timeline is a crime in itself. Multiple of our investigators are reviewing your feed.",
                    "@LSCrimestoppers reward up amplified on " + (OtbTwitterFeed.PlayerHandle ?? "@choppa_frank") + ". Tips: 1-800-LS-TIPS.",
                };
                string body = replies[_rng.Next(replies.Length)];

                try
                {
                    // Arguments are positional, and the player's tweet id is passed in two places.
                    OtbTwitterFeed.Post(
                        LSPD_PUBLIC_HANDLE,
                        LSPD_PUBLIC_NAME,
                        body,
                        "Civilian",
                        "",
                        playerTweetId,
                        true,
                        false,
                        "",
                        playerTweetId,
                        true,
                        false);
                    // The voice record, feedback and notification sit in the same try as Post, so
                    // they are skipped if posting throws.
                    try { OtbPersonaVoice.RecordTweet(LSPD_PUBLIC_HANDLE, body); } catch { }
                    try { OtbTwitterFeed.FireImportantTweetFeedback("LSPD Public Affairs quote-RT'd you", "dm"); } catch { }
                    try
                    {
                        OtbMainThread.ScheduleOnMainThread(() => { try { UI.Notify("~r~LSPD quote-RT'd you~s~ — check the feed."); } catch { } });
                    }
                    catch { }
                }
                catch { }

                try { OtbCrashTrail.Log("PoliceMonitor.lspdreply", body.Length > 60 ? body.Substring(0, 60) : body); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns on the first needle found by a case-insensitive ordinal search; empty text never
        /// matches.
        /// </summary>
        private static bool ContainsAny(string text, string[] needles)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string padded = " " + text + " ";
            foreach (string n in needles)
            {
                if (padded.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }
}
