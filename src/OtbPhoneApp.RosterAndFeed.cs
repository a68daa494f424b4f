/*
 * Draws the phone's People and Feed screens, sends tweet replies, spots invite phrases in a
 * contact's text and decides when a contact texts the player first. Both screens rebuild their
 * rows on every render and clamp their shared scroll and selection fields before drawing. The feed
 * list is read from its end, so display position 0 is the last element. The inbound-text check is
 * rate-limited by tick count. It marks the chosen contact and sets textRequestInFlight before
 * starting a worker task, which stores the message and then schedules the notification and save
 * back onto the main thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.UI;

namespace RaldaLia
{
    // Phone app: the short age label, the roster (People) and Feed screens, tweet replies,
    // invite detection in a contact's reply, and the inbound-text cadence.
    internal static partial class OtbPhoneApp
    {
        /// <summary>
        /// Age in game-time ms as a short label: "now" under a minute, then "5m", "3h", "2d".
        /// Callers treat a label ending in "m", or "now", as fresh.
        /// </summary>
        private static string FormatGameTimeRelative(int gameTimeMs)
        {
            // Negative ages clamp to 0 and read "now". Integer division truncates, so 5,399,000 ms
            // becomes 5399 s, which gives "1h", and 7,200,000 ms gives "2h".
            int s = Math.Max(0, gameTimeMs) / 1000;
            if (s < 60) return "now";
            if (s < 3600) return (s / 60) + "m";
            if (s < 86400) return (s / 3600) + "h";
            return (s / 86400) + "d";
        }

        // Everyone the player has met (with or without a number), most recently seen first.
        private static List<RosterEntry> BuildRoster()
        {
            var roster = new List<RosterEntry>();
            IEnumerable<OtbCore.NpcRecord> records = OtbCore.AllNpcRecords();
            if (records == null) return roster;
            foreach (OtbCore.NpcRecord rec in records)
            {
                if (rec == null) continue;
                string booty = "";
                // A throwing tier lookup leaves that entry's booty tier empty instead of dropping
                // the whole roster.
                try { booty = OtbCore.ComputeBootyTier(rec) ?? ""; } catch { }
                roster.Add(new RosterEntry
                {
                    Fingerprint = rec.Fingerprint ?? "",
                    DisplayName = string.IsNullOrEmpty(rec.AssignedName) ? "Unknown" : rec.AssignedName,
                    IsFemale = rec.Gender == "f",
                    EncounterCount = rec.EncounterCount,
                    CharismaTier = rec.Tier ?? "Stranger",
                    BootyTier = booty,
                    WentHomeWithCount = rec.WentHomeWithCount,
                    HasPhone = !string.IsNullOrEmpty(rec.PhoneNumber),
                    LastSeenGameTime = rec.LastSeenGameTime,
                    Zone = rec.FirstSeenZone ?? ""
                });
            }
            // Comparing b to a sorts by last-seen time in descending order. List.Sort is unstable,
            // so entries with equal times keep no fixed order.
            roster.Sort(delegate(RosterEntry a, RosterEntry b) { return b.LastSeenGameTime.CompareTo(a.LastSeenGameTime); });
            return roster;
        }

        private static void RenderRoster()
        {
            try
            {
                V4R(0, 0, V4_W, V4_H, V4_Bg);
                // The list is rebuilt from the records on every render, so it always matches the
                // current records.
                List<RosterEntry> roster = BuildRoster();
                int n = roster.Count;
                V4_TopStrip("people", 0);
                V4T("PEOPLE", 22, 102, 0.46f, V4_Fg);
                V4T(n + " met", 22, 136, 0.24f, V4_Fg3);
                int listTopY = 200;
                // Integer division drops a partial row at the bottom.
                int visibleRows = (V4_H - listTopY) / V4_ROW_H;
                // Clamps the offset to 0..n-visibleRows, so the last page stays full after the
                // list shrinks. With 3 entries and 8 visible rows the offset becomes 0.
                rosterScrollOffset = Math.Max(0, Math.Min(rosterScrollOffset, Math.Max(0, n - visibleRows)));
                if (n == 0)
                {
                    V4T("You haven't met anyone yet.", 550, listTopY + 100, 0.5f, V4_Fg2, Alignment.Center);
                    return;
                }
                for (int i = 0; i < visibleRows && rosterScrollOffset + i < n; i++)
                {
                    RosterEntry r = roster[rosterScrollOffset + i];
                    string name = r.DisplayName ?? "Unknown";
                    // "GF" takes precedence over "#", and an entry with neither gets no tag.
                    string tag = r.BootyTier == "Girlfriend" ? "GF" : (r.HasPhone ? "#" : null);
                    string meta = "Met " + r.EncounterCount + "x" + (string.IsNullOrEmpty(r.Zone) ? "" : "  ·  " + r.Zone)
                                + "  ·  " + TierBadge(r.CharismaTier) + (r.WentHomeWithCount > 0 ? "  ·  home " + r.WentHomeWithCount + "x" : "");
                    // Clamped so a stored time later than the game clock reads "now" instead of a
                    // negative age.
                    int age = Math.Max(0, Game.GameTime - r.LastSeenGameTime);
                    // The name is never empty here because BuildRoster substitutes "Unknown", so
                    // Substring(0, 1) has a character to take.
                    V4_Row(listTopY + i * V4_ROW_H, name.Substring(0, 1).ToUpperInvariant(), TierColor(r.CharismaTier),
                        name, tag, V4_Gold, meta, FormatGameTimeRelative(age), r.HasPhone ? "has number" : null, 0, false);
                }
            }
            catch { }
        }

        // Live tweet stream: newest first, feedSelectedIdx counts from the newest tweet.
        private static void RenderFeed()
        {
            try
            {
                V4R(0, 0, V4_W, V4_H, V4_Bg);
                // The last element of Recent is drawn at the top.
                var recent = OtbTwitterFeed.Recent;
                int count = recent != null ? recent.Count : 0;
                V4_TopStrip("feed", 0);
                V4T("FEED", 22, 102, 0.46f, V4_Fg);
                V4T(count + " posts  ·  Enter clapback  R reply  L like  Y RT  T compose", 22, 136, 0.24f, V4_Fg3);
                int listTopY = 200;
                int visibleRows = (V4_H - listTopY) / V4_ROW_H;
                // The selection is clamped to the list first, and 0 is used when the list is
                // empty.
                feedSelectedIdx = Math.Max(0, Math.Min(feedSelectedIdx, Math.Max(0, count - 1)));
                feedScrollOffset = Math.Max(0, Math.Min(feedScrollOffset, Math.Max(0, count - visibleRows)));
                // Scrolls down so the selection sits on the bottom row. With 8 visible rows,
                // selection 10 and offset 0, the offset becomes 3 and rows 3..10 are shown.
                if (feedSelectedIdx >= feedScrollOffset + visibleRows) feedScrollOffset = feedSelectedIdx - visibleRows + 1;
                if (count == 0)
                {
                    V4T("Nothing in the feed.", 550, listTopY + 100, 0.5f, V4_Fg2, Alignment.Center);
                    return;
                }
                for (int i = 0; i < visibleRows && feedScrollOffset + i < count; i++)
                {
                    int fromTop = feedScrollOffset + i;
                    // With count 20, fromTop 0 reads recent[19] and fromTop 19 reads recent[0].
                    OtbTwitterFeed.Tweet t = recent[count - 1 - fromTop];
                    if (t == null) continue;
                    string name = t.AuthorName ?? t.AuthorHandle ?? "@anon";
                    // The avatar colour is chosen in this order: player, hostile, verified, then a
                    // colour derived from the handle.
                    Color av = t.IsPlayer ? V4_Teal : t.IsHostile ? V4_Red : t.Verified ? V4_Blue : HashAvatarColor(t.AuthorHandle);
                    int age = Math.Max(0, Game.GameTime - t.CreatedAtGameTime);
                    // AuthorName can be an empty string, which passes the ?? chain, so the length
                    // check guards Substring.
                    V4_Row(listTopY + i * V4_ROW_H, name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?", av,
                        name, string.IsNullOrEmpty(t.AuthorGang) ? null : t.AuthorGang.ToUpperInvariant(), V4_Purple,
                        t.Body ?? "", FormatGameTimeRelative(age), "♥ " + t.Likes + "  ↻ " + t.Retweets, 0, fromTop == feedSelectedIdx);
                }
            }
            catch { }
        }

        // R on a tweet: type a reply; the author answers through the feed.
        private static void ReplyToTweet(OtbTwitterFeed.Tweet t)
        {
            try
            {
                if (t == null) return;
                string reply = ReadOnScreenKeyboard("FMMC_KEY_TIP9", "", 280);
                // A cancelled or empty keyboard entry returns before anything reaches the feed.
                if (string.IsNullOrEmpty(reply)) return;
                OtbTwitterFeed.OnPlayerReplyToTweet(reply, t);
                // This has its own catch, so a failing notification cannot hide that the reply was
                // already handed to the feed.
                try { UI.Notify("~b~Reply sent~s~ to " + (t.AuthorHandle ?? "@anon")); } catch { }
            }
            catch { }
        }

        // R in the tweets app: reply to the focused tweet (twitterSelectedIdx counts from the newest).
        private static void ReplyToSelectedTweet()
        {
            var recent = OtbTwitterFeed.Recent;
            int count = recent != null ? recent.Count : 0;
            // Uses the same newest-first mapping as the feed: index 0 picks the last element. An
            // index outside the list does nothing.
            int idx = count - 1 - twitterSelectedIdx;
            if (idx >= 0 && idx < count) ReplyToTweet(recent[idx]);
        }

        /// <summary>True when a contact's text asks the player to come to her (whole-token phrases).</summary>
        private static bool DetectInviteIntent(string reply)
        {
            string normalized = NormalizeInviteDecisionText(reply);
            string[] invites = { "come thru", "come through", "come over", "pull up", "slide thru", "slide through",
                                 "come see me", "come get me", "come to my place", "come to my crib", "pull up on me",
                                 "where you at", "i'm home alone", "im home alone", "you coming over" };
            // Returns on the first phrase found in the normalized text.
            foreach (string p in invites) if (HasInvitePhrase(normalized, p)) return true;
            return false;
        }

        /// <summary>
        /// Inbound-text cadence: every INBOUND_CHECK_INTERVAL_MS, and at most once per
        /// INBOUND_MIN_COOLDOWN_MS, the contact (past Stranger) who has waited longest texts the
        /// player first. The text is written by the live AI dialog, so it is premium.
        /// </summary>
        private static void MaybeFireIncomingText()
        {
            int now = Environment.TickCount;
            // Subtracting tick counts keeps the elapsed time correct across Environment.TickCount
            // wraparound.
            if (now - lastInboundCheckAtMs < INBOUND_CHECK_INTERVAL_MS) return;
            // The check is stamped before the eligibility tests, so a check that finds nothing
            // still waits a full interval.
            lastInboundCheckAtMs = now;
            if (!OtbEdition.IsPremium || textRequestInFlight) return;
            // A value of 0 means no text has fired yet, so the first text is not held back by the
            // cooldown.
            if (lastInboundFiredAtMs != 0 && now - lastInboundFiredAtMs < INBOUND_MIN_COOLDOWN_MS) return;
            int gt = CachedGameTime();
            OtbCore.NpcRecord pick = null;
            IEnumerable<OtbCore.NpcRecord> records = OtbCore.AllNpcRecords();
            if (records == null) return;
            foreach (OtbCore.NpcRecord r in records)
            {
                // Only contacts with a number and a tier other than Stranger qualify, and a null
                // tier counts as Stranger.
                if (r == null || string.IsNullOrEmpty(r.PhoneNumber) || (r.Tier ?? "Stranger") == "Stranger") continue;
                // A value of 0 means this contact never texted, so the per-contact cooldown on
                // game time is skipped.
                if (r.LastInboundTextAtGameTime != 0 && gt - r.LastInboundTextAtGameTime < INBOUND_MIN_COOLDOWN_MS) continue;
                // The smallest stamp wins, so contacts who never texted (0) go first, and ties
                // keep the earlier record.
                if (pick == null || r.LastInboundTextAtGameTime < pick.LastInboundTextAtGameTime) pick = r;
            }
            if (pick == null) return;
            // All three stamps are set before the task starts, so later checks skip this contact
            // and no second request starts while this one runs.
            lastInboundFiredAtMs = now;
            pick.LastInboundTextAtGameTime = gt;
            textRequestInFlight = true;
            OtbCore.NpcRecord rec = pick;
            string fp = rec.Fingerprint;
            // The fingerprint and display name are read here, before the worker task starts.
            string who = string.IsNullOrEmpty(rec.AssignedName) ? "Contact" : rec.AssignedName;
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    string text = AskNpcOverText(rec, "(he hasn't texted you; you text him first)");
                    try { text = OtbSpeechSanitizer.Sanitize(text); } catch { }
                    // Blank replies and a bare "..." are dropped: nothing is stored, notified or
                    // saved.
                    if (!string.IsNullOrWhiteSpace(text) && text != "...")
                    {
                        AddMessage(fp, false, text);
                        TryHandleInviteReply(rec, fp, text);
                        // The notification and save are queued to the main thread rather than run
                        // on the worker task.
                        OtbMainThread.ScheduleOnMainThread(delegate
                        {
                            try { UI.Notify("~b~New text~s~ from " + who + ": " + text); } catch { }
                            try { LSL.PersistRaldaLiaSave(); } catch { }
                        });
                    }
                }
                catch (Exception ex) { try { OtbCrashTrail.Log("Phone.inbound.ex", ex.Message); } catch { } }
                // The flag is cleared after both a success and a caught exception, which reopens
                // the cadence.
                textRequestInFlight = false;
            });
        }
    }
}
