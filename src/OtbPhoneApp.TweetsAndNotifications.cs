/*
 * Reads player text through the game's on-screen keyboard to post or quote tweets, and draws the
 * feed and notification screens at fixed pixel positions on each call. ReadOnScreenKeyboard blocks
 * the script with one-frame waits, so ComposeTweet and QuoteRetweetSelected stall the calling
 * script until the keyboard closes. The renderers read OtbTwitterFeed fresh on each call and clamp
 * the shared fields twitterScrollOffset, twitterSelectedIdx and notifScrollOffset to the current
 * counts before drawing. The three notification layouts share one notifScrollOffset. Each renderer
 * swallows its exceptions, so a failure drops the rest of that call's drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.UI;

namespace RaldaLia
{
    internal static partial class OtbPhoneApp
    {
        /// <summary>
        /// Opens the game's on-screen keyboard and blocks the calling script, yielding one frame
        /// per poll, until the keyboard reports a non-zero state. Returns the trimmed text, or an
        /// empty string on cancel or any exception, so callers only need an IsNullOrEmpty
        /// check.
        /// </summary>
        private static string ReadOnScreenKeyboard(string title, string prefill, int maxLen)
        {
            // Any exception escaping the inner guards, including one thrown while opening the
            // keyboard, is logged and turned into an empty result.
            try
            {
                // A null title falls back to the same text key the callers pass, and a null
                // prefill becomes empty; maxLen is the character limit the keyboard enforces.
                GTA.Native.Function.Call(GTA.Native.Hash.DISPLAY_ONSCREEN_KEYBOARD, 0, title ?? "FMMC_KEY_TIP9", "", prefill ?? "", "", "", "", maxLen);
                int t = 0;
                while (true)
                {
                    int s = 0;
                    // If the poll itself throws, the state is forced to 2, which is non-zero and
                    // so ends the wait instead of looping forever on a broken call.
                    try { s = GTA.Native.Function.Call<int>(GTA.Native.Hash.UPDATE_ONSCREEN_KEYBOARD); }
                    catch { s = 2; }
                    // State 0 means the keyboard is still open. Any other state ends the loop, and
                    // the code does not tell confirm from cancel. It reads whatever the result
                    // call returns, with null becoming empty.
                    if (s != 0) break;
                    // Logs once after 1500 polls. With one Wait(0) per poll that is 1500 frames,
                    // about 25 seconds at 60 fps; the wait then carries on until the player
                    // confirms or cancels.
                    if (++t == 1500) { try { OtbCrashTrail.Log("Phone.kbTimeout", title ?? ""); } catch { } }
                    // Wait(0) yields the script for one frame so the game keeps running and the
                    // keyboard can update. Without it the loop would spin inside a single frame.
                    GTA.Script.Wait(0);
                }
                string result = "";
                try { result = GTA.Native.Function.Call<string>(GTA.Native.Hash.GET_ONSCREEN_KEYBOARD_RESULT) ?? ""; }
                catch { result = ""; }
                // Trimming makes whitespace-only input empty, so callers treat it the same as a
                // cancel.
                return result.Trim();
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Phone.kb.ex", ex.Message); } catch { } return ""; }
        }

        /// <summary>
        /// Posts a player tweet of up to 280 characters typed on the on-screen keyboard. It blocks
        /// until the keyboard closes and swallows any failure.
        /// </summary>
        private static void ComposeTweet()
        {
            try
            {
                string result = ReadOnScreenKeyboard("FMMC_KEY_TIP9", "", 280);
                // An empty result covers cancel and errors, so nothing is posted and no
                // notification is shown in those cases.
                if (!string.IsNullOrEmpty(result))
                {
                    OtbTwitterFeed.PostPlayer(result, null);
                    // The notification has its own guard, so a failing notify cannot reach the
                    // outer catch after the tweet has already been posted.
                    try { UI.Notify("~b~Tweet posted~s~"); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Posts typed text, capped at 240 characters, as a quote of the given tweet. A null tweet
        /// returns before the keyboard opens, and empty input posts nothing.
        /// </summary>
        private static void QuoteRetweetSelected(OtbTwitterFeed.Tweet quoted)
        {
            try
            {
                if (quoted == null) return;
                string result = ReadOnScreenKeyboard("FMMC_KEY_TIP9", "", 240);
                if (string.IsNullOrEmpty(result)) return;
                OtbTwitterFeed.QuoteRetweet(result, quoted);
                try { UI.Notify("~b~Quote posted~s~"); } catch { }
            }
            catch { }
        }

        // ─────────────────────────────────────────────
        // V3 (canvas 580×920) — solid black X feed.
        // ─────────────────────────────────────────────
        private static void RenderTwitterLegacy()
        {
            try
            {
                // Entries are drawn from the end of this list backwards, so the last entry appears
                // at the top of the stream.
                IReadOnlyList<OtbTwitterFeed.Tweet> feed = OtbTwitterFeed.Recent;
                int n = feed?.Count ?? 0;

                // Draws a black 580×920 panel with 2-pixel borders on its top and bottom edges.
                // Everything after is layered over it in drawing order.
                DrawRect(1300, 60, 580, 920, Color.FromArgb(255, 0, 0, 0));
                DrawRect(1300, 60, 580, 2, Color.FromArgb(255, V4_AY,V4_AY,V4_AY));
                DrawRect(1300, 60 + 920 - 2, 580, 2, Color.FromArgb(255, V4_AY,V4_AY,V4_AY));

                int titleH = 56;
                DrawRect(1300, 60, 580, titleH, Color.FromArgb(255, 0, 0, 0));
                DrawText("𝕏", 1590, 60 + 6, 0.92f, Color.White,
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                DrawRect(1300, 60 + titleH, 580, 1, Color.FromArgb(255, 45, 45, 50));

                // The actor bar starts right under the 56-pixel title, at y 116, and holds the
                // handle on one line and the stats row 38 pixels lower.
                int actorBarH = 64;
                int actorBarY = 60 + titleH;
                DrawRect(1300, actorBarY, 580, actorBarH, Color.FromArgb(255, 0, 0, 0));

                DrawText(OtbTwitterFeed.PlayerHandle, 1320, actorBarY + 8, 0.42f, Color.White,
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

                int statY = actorBarY + 38;
                int statW = 145;
                int postCount     = OtbTwitterFeed.PostCount;
                int followers     = OtbTwitterFeed.FollowerCount;
                int followingCount= OtbTwitterFeed.FollowingCount;
                int dmCount       = OtbTwitterFeed.UnreadDmCount;
                // The four stat labels sit in 145-pixel columns starting at x 1314, 1449, 1594 and
                // 1739.
                DrawText(postCount + "  Posts",     1300 + 14,              statY, 0.26f, Color.FromArgb(255, 200, 210, 220),
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                DrawText(followers + "  Followers", 1300 + statW + 4,       statY, 0.26f, Color.FromArgb(255, 200, 210, 220),
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                DrawText(followingCount + "  Following", 1300 + statW * 2 + 4, statY, 0.26f, Color.FromArgb(255, 200, 210, 220),
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                // The DM count turns teal only while unread messages exist, and stays the same
                // grey as the other stats at zero.
                Color dmColor = dmCount > 0 ? Color.FromArgb(255, 31, 224, 168) : Color.FromArgb(255, 200, 210, 220);
                DrawText(dmCount + "  DMs (M)",   1300 + statW * 3 + 4, statY, 0.26f, dmColor,
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

                DrawRect(1300, actorBarY + actorBarH, 580, 1, Color.FromArgb(255, 45, 45, 50));

                // Trends strip below the actor bar.
                int trendsH = 24;
                // trendsY is 116 + 64 = 180, directly below the actor bar.
                int trendsY = actorBarY + actorBarH;
                DrawRect(1300, trendsY, 580, trendsH, Color.FromArgb(255, 0, 0, 0));
                // The trends get their own guard, so a failing trends lookup leaves the strip
                // empty but still lets the footer and the stream draw.
                try
                {
                    var trends = OtbTwitterFeed.GetTrends(3);
                    int tx = 1300 + 20;
                    DrawText("trends:", tx, trendsY + 4, 0.22f, Color.FromArgb(255, 31, 224, 168),
                             GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                    tx += 56;
                    foreach (var tr in trends)
                    {
                        // Adds a leading '#' only when the trend text does not already start with
                        // one, so it never shows twice.
                        string lbl = tr.Item1.StartsWith("#") ? tr.Item1 : "#" + tr.Item1;
                        DrawText(lbl, tx, trendsY + 4, 0.22f, Color.FromArgb(255, 170, 185, 210),
                                 GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                        // Advances about 7 pixels per character plus an 8-pixel gap. For example
                        // "#heat" moves the next label 8 + 5 × 7 = 43 pixels right. Long trends
                        // are not clipped at the panel edge.
                        tx += 8 + lbl.Length * 7;
                    }
                }
                catch { }

                DrawRect(1300, trendsY + trendsH, 580, 1, Color.FromArgb(255, 45, 45, 50));

                // Bottom footer (keyboard hints).
                int footerH = 28;
                // The footer sits directly above the tab bar, so its position depends on
                // TAB_BAR_H.
                int footerY = 60 + 920 - TAB_BAR_H - footerH;
                DrawRect(1300, footerY, 580, footerH, Color.FromArgb(180, 8, 11, 18));
                DrawRect(1300, footerY, 580, 1, Color.FromArgb(255, 29, 36, 51));
                DrawText("T post · R reply · Q quote · L ♥ · Y RT · F follow · N notifs · M DMs",
                         1300 + 580 / 2, footerY + 7, 0.22f, Color.FromArgb(255, 180, 195, 210),
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                DrawTabBar(1300, 60, 580, 920, "streets", 0, 0, 0, 0);

                // The stream runs from 12 pixels below the trends strip (216) to 8 pixels above
                // the footer. Its height sets how many cards fit.
                int streamTop  = trendsY + trendsH + 12;
                int streamEnd  = footerY - 8;
                int streamH    = streamEnd - streamTop;

                // The empty state returns early, after the header, footer and tab bar are already
                // drawn, so the scroll and selection fields are not clamped when there are no
                // tweets.
                if (n == 0)
                {
                    DrawText("nothing yet", 1590, streamTop + 60, 0.50f, Color.FromArgb(255, 150, 160, 175),
                             GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    DrawText("kills, beef, gossip — it'll all surface here.",
                             1590, streamTop + 100, 0.28f, Color.FromArgb(255, 100, 110, 125),
                             GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    DrawText("press T to post.",
                             1590, streamTop + 130, 0.28f, Color.FromArgb(255, 100, 110, 125),
                             GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    return;
                }

                int cardH = 116;
                int cardPad = 6;
                // Each card takes 116 + 6 = 122 pixels, and integer division drops any partial
                // card at the bottom.
                int rowMax = streamH / (cardH + cardPad);
                // Clamps the scroll to between 0 and n - rowMax, so the last page stays full. For
                // example n = 10 with rowMax = 5 allows offsets 0 to 5. A negative n - rowMax
                // collapses the range to 0.
                twitterScrollOffset = Math.Max(0, Math.Min(twitterScrollOffset, Math.Max(0, n - rowMax)));
                // Keeps the selection inside 0 to n - 1. The selection is counted from the newest
                // entry, not from the list start.
                twitterSelectedIdx  = Math.Max(0, Math.Min(twitterSelectedIdx,  Math.Max(0, n - 1)));

                int rowY = streamTop;
                int rows = 0;
                // Starts at list index n - 1 - offset and walks backwards. origIdx = n - 1 - idx
                // turns that back into a newest-first position. For example n = 10, offset 2 gives
                // idx 7 and origIdx 2, which is compared with twitterSelectedIdx.
                for (int idx = n - 1 - twitterScrollOffset; idx >= 0 && rows < rowMax; idx--)
                {
                    var t = feed[idx];
                    // A null entry uses up one of the rowMax slots without moving rowY, so the
                    // next card draws at the same height and one fewer card is shown.
                    if (t == null) { rows++; continue; }
                    int origIdx = n - 1 - idx;
                    bool isSelected = (origIdx == twitterSelectedIdx);
                    DrawXTweetCard(1300, rowY, 580, cardH, t, isSelected, 20);
                    rowY += cardH + cardPad;
                    rows++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws one tweet card at (x, y) of size W×H. It shows the avatar square, the author line,
        /// the age, the status tags, a body of up to two lines, an optional quote card and a footer
        /// with counts. Each call looks up like, retweet and follow state from OtbTwitterFeed.
        /// </summary>
        private static void DrawXTweetCard(int x, int y, int W, int H, OtbTwitterFeed.Tweet t, bool selected, int padding)
        {
            Color bg = selected
                ? Color.FromArgb(255, 22, V4_AY, 42)
                : Color.FromArgb(255, 0, 0, 0);
            DrawRect(x, y, W, H, bg);
            DrawRect(x, y + H - 1, W, 1, Color.FromArgb(255, 35, 38, 45));
            // A selected card also gets a 6-pixel teal bar on its left edge in addition to its
            // tinted background.
            if (selected) DrawRect(x, y, 6, H, Color.FromArgb(255, 31, 224, 168));

            int avatarSize = 44;
            int avX = x + padding;
            int avY = y + 12;
            // The avatar colour is chosen in priority order: player, then hostile, then verified,
            // then a colour hashed from the handle.
            Color avC = t.IsPlayer
                ? Color.FromArgb(255, 31, 224, 168)
                : (t.IsHostile ? Color.FromArgb(255, 230, 60, 80) :
                    (t.Verified ? Color.FromArgb(255, 100, 180, 240) : HashAvatarColor(t.AuthorHandle)));
            DrawRect(avX, avY, avatarSize, avatarSize, avC);
            string initials = "?";
            try
            {
                // The initial comes from the name, falling back to the handle. A leading '@' is
                // skipped, and an empty remainder keeps "?".
                string nm = t.AuthorName ?? t.AuthorHandle ?? "?";
                if (nm.StartsWith("@")) nm = nm.Substring(1);
                if (nm.Length > 0) initials = nm.Substring(0, 1).ToUpperInvariant();
            }
            catch { }
            // The RGB channel sum picks the text contrast. The teal player colour sums to 423 and
            // gets white text, while (130, 220, 220) sums to 570 and gets black text.
            bool lightText = (avC.R + avC.G + avC.B) > 550;
            DrawText(initials, avX + avatarSize / 2, avY + 5, 0.60f,
                     lightText ? Color.Black : Color.White,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

            int nameX = avX + avatarSize + 14;
            // nameW is the width left of the card after the padding, the avatar and the 14-pixel
            // gap. With W 580 and padding 20 it is 580 - 20 - 20 - 44 - 14 = 482.
            int nameW = W - padding - (avX - x) - avatarSize - 14;
            string authorName = t.AuthorName ?? "Someone";
            Color nc = selected ? Color.White : Color.FromArgb(255, 235, 240, 248);
            DrawText(authorName, nameX, y + 10, 0.36f, nc,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
            // The handle's x is estimated at 9 pixels per name character and capped at 180 pixels.
            // Long names can therefore run under the handle.
            int handleX = nameX + Math.Min(180, authorName.Length * 9);
            if (t.Verified)
            {
                DrawText("✓", handleX, y + 10, 0.34f, Color.FromArgb(255, 100, 180, 240),
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                handleX += 14;
            }
            DrawText(t.AuthorHandle ?? "", handleX, y + 12, 0.26f, Color.FromArgb(255, 130, 145, 165),
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

            // The age is clamped at zero, so a creation time later than the current game time
            // shows as no age instead of a negative one.
            int ageGT = Math.Max(0, GTA.Game.GameTime - t.CreatedAtGameTime);
            string timeStr = "· " + FormatGameTimeRelative(ageGT);
            DrawText(timeStr, x + W - padding, y + 12, 0.24f, Color.FromArgb(255, 130, 145, 165),
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Right);

            // Gang and subtweet tags share one line, separated by two spaces when both are
            // present. A non-empty tag pushes the body down 8 pixels.
            string statusTag = "";
            if (!string.IsNullOrEmpty(t.AuthorGang)) statusTag += "[" + t.AuthorGang + "]";
            if (t.IsSubtweet) statusTag += (statusTag.Length > 0 ? "  " : "") + "(subtweet)";
            if (statusTag.Length > 0)
                DrawText(statusTag, nameX, y + 32, 0.22f, Color.FromArgb(255, 110, 125, 145),
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

            string body = t.Body ?? "";
            int maxCharsPerLine = 78;
            string line1 = body;
            string line2 = "";
            // The body is split only when it is over 78 characters. Anything that does not fit on
            // the second line is cut off.
            if (body.Length > maxCharsPerLine)
            {
                // Searches backwards from index 78 over 78 characters, covering indices 78 down to
                // 1, for the last space to break at.
                int cutAt = body.LastIndexOf(' ', Math.Min(maxCharsPerLine, body.Length - 1), maxCharsPerLine);
                // If no space is found (-1) or the space falls before index 30, the split is a
                // hard cut at 78 so the first line is not too short.
                if (cutAt < 30) cutAt = maxCharsPerLine;
                line1 = body.Substring(0, cutAt);
                // The second line is trimmed to drop the break space. If it still exceeds 78
                // characters it becomes 75 characters plus "...", which is 78 in total.
                line2 = body.Substring(cutAt).Trim();
                if (line2.Length > maxCharsPerLine) line2 = line2.Substring(0, maxCharsPerLine - 3) + "...";
            }
            Color fc = selected ? Color.White : Color.FromArgb(255, 220, 228, 240);
            DrawText(line1, nameX, y + (statusTag.Length > 0 ? 52 : 44), 0.30f, fc,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
            if (line2.Length > 0)
                DrawText(line2, nameX, y + (statusTag.Length > 0 ? 72 : 64), 0.30f, fc,
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

            // Inline quote card below the body when this tweet quotes another.
            if (!string.IsNullOrEmpty(t.QuotedTweetId))
            {
                // The quote card is drawn only when the quoted id still resolves to a tweet.
                // Otherwise nothing is drawn in its place.
                OtbTwitterFeed.Tweet quoted = OtbTwitterFeed.GetTweetById(t.QuotedTweetId);
                if (quoted != null)
                {
                    // The quote card sits at 88 pixels into the card after two body lines, or 68
                    // after one. It is 22 pixels tall and 8 pixels narrower than the text column,
                    // which is 474 with the default sizes.
                    int quoteY = y + (line2.Length > 0 ? 88 : 68);
                    int quoteW = nameW - 8;
                    int quoteH = 22;
                    // Thin frame around the quote card so it reads as a
                    // distinct nested element without overpowering the parent.
                    DrawRect(nameX, quoteY, quoteW, quoteH, Color.FromArgb(255, 14, 18, 26));
                    DrawRect(nameX, quoteY, quoteW, 1, Color.FromArgb(255, 60, 80, 110));
                    DrawRect(nameX, quoteY + quoteH - 1, quoteW, 1, Color.FromArgb(255, 60, 80, 110));
                    DrawRect(nameX, quoteY, 1, quoteH, Color.FromArgb(255, 60, 80, 110));
                    DrawRect(nameX + quoteW - 1, quoteY, 1, quoteH, Color.FromArgb(255, 60, 80, 110));
                    // The quoted handle falls back to "@". The verified mark is inserted between
                    // handle and body, and the body is cut to 50 characters plus "...".
                    string qLabel = (quoted.AuthorHandle ?? "@") + (quoted.Verified ? " ✓ " : "  ");
                    string qBody = quoted.Body ?? "";
                    if (qBody.Length > 50) qBody = qBody.Substring(0, 50) + "...";
                    DrawText(qLabel + qBody,
                             nameX + 6, quoteY + 3, 0.22f,
                             Color.FromArgb(255, 170, 185, 205),
                             GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                }
            }

            bool liked = OtbTwitterFeed.IsLikedByPlayer(t);
            bool rted = OtbTwitterFeed.IsRetweetedByPlayer(t);
            bool followingHandle = OtbTwitterFeed.IsFollowing(t.AuthorHandle);
            // The footer row sits 22 pixels above the card's bottom edge. Like and retweet counts
            // are placed at fixed 80-pixel steps from the text column.
            int footY = y + H - 22;
            Color likedC = liked
                ? Color.FromArgb(255, 230, 50, 80)
                : Color.FromArgb(255, 130, 145, 165);
            Color rtedC = rted
                ? Color.FromArgb(255, 31, 224, 168)
                : Color.FromArgb(255, 130, 145, 165);
            DrawText((liked ? "♥ " : "♡ ") + t.Likes, nameX, footY, 0.26f, likedC,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
            DrawText((rted ? "RT " : "rt ") + t.Retweets, nameX + 80, footY, 0.26f, rtedC,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
            if (!string.IsNullOrEmpty(t.InReplyToId))
                DrawText("↳ replying", nameX + 160, footY, 0.22f, Color.FromArgb(255, 130, 145, 165),
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
            // The following marker is suppressed on the player's own tweets even if the player's
            // handle is followed.
            if (followingHandle && !t.IsPlayer)
                DrawText("· following", x + W - padding, footY, 0.22f, Color.FromArgb(255, 31, 224, 168),
                         GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Right);
        }

        /// <summary>
        /// Maps a handle to one of eight palette colours using a multiply-by-31 character hash, so
        /// the same handle always gets the same colour. For example "ab" hashes to 97 × 31 + 98 =
        /// 3105, and 3105 % 8 = 1 selects the second entry. A null or empty handle gets a fixed
        /// colour.
        /// </summary>
        private static Color HashAvatarColor(string handle)
        {
            if (string.IsNullOrEmpty(handle)) return Color.FromArgb(255, V4_TOP_H, 100, 115);
            // The hash wraps on overflow under C#'s default unchecked arithmetic, so long handles
            // keep producing a value.
            int hash = 0;
            foreach (char c in handle)
                hash = hash * 31 + c;
            Color[] palette = new[]
            {
                Color.FromArgb(255, 240, 100, 120), Color.FromArgb(255, 240, 160, V3_ANCHOR_Y),
                Color.FromArgb(255, 230, 200,  80), Color.FromArgb(255, V4_ROW_H, 200, V4_ROW_H),
                Color.FromArgb(255, 100, 180, 240), Color.FromArgb(255, 170, 120, 230),
                Color.FromArgb(255, 130, 220, 220), Color.FromArgb(255, 220, 130, 180),
            };
            return palette[Math.Abs(hash) % palette.Length];
        }

        // ===== V4 notifications list =====
        private static void RenderTwitterNotifications()
        {
            // Draws the full-screen notifications list with up to 60 items from OtbTwitterFeed, in
            // 80-pixel rows starting at y 170, scrolled by notifScrollOffset.
            try
            {
                V4R(0, 0, V4_W, V4_H, V4_Bg);
                var items = OtbTwitterFeed.GetNotifications(60);
                int total = items?.Count ?? 0;
                V4_TopStrip("streets", 0, total > 99 ? 99 : 0, 0, 0);

                int headerY = 102;
                V4T("NOTIFICATIONS", 22, headerY, 0.46f, V4_Fg, GTA.UI.Alignment.Left);
                V4T(total + " items  from STREETS", 22, headerY + 34, 0.24f, V4_Fg3, GTA.UI.Alignment.Left);
                V4T("back", 1078, headerY + 4, 0.26f, V4_Teal, GTA.UI.Alignment.Right);

                int listTop = 170;
                int rowH = 80;
                // rowsVisible is the number of whole 80-pixel rows between the list top and the
                // screen height. The clamp on the next line keeps the last page full.
                int rowsVisible = (V4_H - listTop) / rowH;
                notifScrollOffset = Math.Max(0, Math.Min(notifScrollOffset, Math.Max(0, total - rowsVisible)));

                if (total == 0)
                {
                    V4T("No notifications.", 550, listTop + 80, 0.40f, V4_Fg2, GTA.UI.Alignment.Center);
                    V4T("Post something to stir the city.", 550, listTop + 130, 0.26f, V4_Fg3, GTA.UI.Alignment.Center);
                    return;
                }

                for (int i = notifScrollOffset; i < Math.Min(total, notifScrollOffset + rowsVisible); i++)
                {
                    var n = items[i];
                    int ry = listTop + (i - notifScrollOffset) * rowH;
                    Color kindC;
                    string tag, verb;
                    // The kind string picks the colour, verb and tag. Any kind other than reply,
                    // quote or mention, including null, is shown as a like.
                    if (n.Kind == "reply")        { kindC = V4_Blue;   verb = "replied";       tag = "REP"; }
                    else if (n.Kind == "quote")   { kindC = V4_Purple; verb = "quoted you";    tag = "QT"; }
                    else if (n.Kind == "mention") { kindC = V4_Gold;   verb = "mentioned you"; tag = "@"; }
                    else                          { kindC = V4_Red;    verb = "liked";         tag = "LIKE"; }

                    // A null or empty actor name makes the lifted comparison false, so the initial
                    // is "?".
                    string initial = n.ActorName?.Length > 0 ? n.ActorName.Substring(0, 1).ToUpperInvariant() : "?";
                    int ageGT = Math.Max(0, GTA.Game.GameTime - n.Time);
                    // A missing reference tweet concatenates as empty, so the preview shows just a
                    // pair of quote marks.
                    string preview = "\"" + n.RefTweet?.Body + "\"";
                    V4_Row(ry, initial, kindC, n.ActorName + " " + verb, tag, kindC, preview,
                           FormatGameTimeRelative(ageGT), null, 0, false, false);
                }
            }
            catch { }
        }

        // ===== V3 notifications list =====
        private static void RenderNotifsV3Layout()
        {
            // Draws the notification layout that uses the V3_ helpers: a header, a fixed row of
            // filter chips and 76-pixel rows from y 160 down to the tab bar, scrolled by the
            // shared notifScrollOffset.
            try
            {
                V3_StatusBar();
                var items = OtbTwitterFeed.GetNotifications(V3_ANCHOR_Y);
                int total = items?.Count ?? 0;

                V3_Text("NOTIFS", 22, MAX_MESSAGES_PER_THREAD, 0.55f, V3_Fg, GTA.UI.Alignment.Left);
                V3_Text(total + " NEW · FROM STREETS", 22, 94, 0.20f, V3_Fg3, GTA.UI.Alignment.Left);

                V3_Rect(526, MAX_MESSAGES_PER_THREAD, CD_STATUS_H, CD_STATUS_H, V3_Panel);
                V3_Text("⚙", 526 + CD_STATUS_H / 2, 54, 0.40f, V3_Fg2, GTA.UI.Alignment.Center);

                // The chip row is fixed, with only "ALL" marked active. No filtering is applied to
                // the items shown.
                var chips = new[] { ("ALL", true), ("MENTIONS", false), ("REPLIES", false), ("LIKES", false) };
                int chipX = 22;
                foreach (var (chip, active) in chips)
                {
                    // Chip width grows at 7 pixels per character plus 16, so "MENTIONS" needs 8 ×
                    // 7 + 16 = 72, but it never drops below MAX_MESSAGES_PER_THREAD.
                    int w = Math.Max(MAX_MESSAGES_PER_THREAD, chip.Length * 7 + 16);
                    if (active)
                    {
                        V3_Rect(chipX, 120, w, 22, V3_TealDim);
                        V3_Rect(chipX, 120, w, 1, V3_Teal);
                        V3_Rect(chipX, 120 + 21, w, 1, V3_Teal);
                    }
                    else V3_Rect(chipX, 120, w, 22, V3_Panel);
                    V3_Text(chip, chipX + w / 2, 120 + 4, 0.2f, active ? V3_Teal : V3_Fg2, GTA.UI.Alignment.Center);
                    chipX += w + 6;
                }

                int listTop = 60 + 100;
                int listBottom = 920 - TAB_BAR_H;
                int rowH = 76;
                // The visible row count comes from the space between y 160 and the tab bar,
                // divided by the 76-pixel row height with any remainder dropped.
                int rowsVisible = (listBottom - listTop) / rowH;
                notifScrollOffset = Math.Max(0, Math.Min(notifScrollOffset, Math.Max(0, total - rowsVisible)));

                if (total == 0)
                {
                    V3_Text("No notifications. You're a ghost out here.", 290, 440, 0.26f, V3_Fg3, GTA.UI.Alignment.Center);
                }
                else
                {
                    for (int i = notifScrollOffset; i < Math.Min(total, notifScrollOffset + rowsVisible); i++)
                    {
                        var n = items[i];
                        int ry = listTop + (i - notifScrollOffset) * rowH;
                        // One conditional chain picks the left stripe colour, the glyph and the
                        // glyph tint together. As in the other layouts, unknown kinds fall through
                        // to the like style.
                        var (stripe, glyph, tint) =
                            n.Kind == "reply"   ? (V3_Verified, "↳", V3_Verified) :
                            n.Kind == "quote"   ? (V3_Purple,   "↻", V3_Purple) :
                            n.Kind == "mention" ? (V3_Yellow,   "@", V3_Yellow) :
                                                  (V3_Red,      "♥", V3_Red);
                        V3_Rect(0, ry, 4, rowH, stripe);
                        V3_Rect(18, ry + 18, 36, 36, V3_Panel);
                        V3_Text(glyph, 18 + 36 / 2, ry + 18 + 4, 0.36f, tint, GTA.UI.Alignment.Center);
                        string verb = n.Kind == "reply"   ? "replied to your post" :
                                      n.Kind == "quote"   ? "quoted your post"   :
                                      n.Kind == "mention" ? "mentioned you"     :
                                                            "liked your post";
                        V3_Text(n.ActorName ?? "?", 64, ry + 18, 0.26f, V3_Fg, GTA.UI.Alignment.Left);
                        // The verb's x is estimated at 8 pixels per actor-name character and
                        // capped at 120, so the verb follows the name without measuring the text.
                        int handleLen = Math.Min(120, (n.ActorName?.Length ?? 0) * 8);
                        V3_Text(verb, 64 + handleLen + 8, ry + 19, 0.24f, V3_Fg2, GTA.UI.Alignment.Left);
                        // The quoted preview including its opening quote mark is cut to 64
                        // characters plus "...". A null reference tweet gives an empty pair of
                        // quotes.
                        string preview = "\"" + (n.RefTweet?.Body) + "\"";
                        if (preview.Length > 64) preview = preview.Substring(0, 64) + "...";
                        V3_Text(preview, 64, ry + 42, 0.24f, V3_Fg2, GTA.UI.Alignment.Left);
                        int ageGT = Math.Max(0, GTA.Game.GameTime - n.Time);
                        V3_Text(FormatGameTimeRelative(ageGT), 580 - 22, ry + 18, 0.20f, V3_Fg3, GTA.UI.Alignment.Right);
                        V3_Rect(0, ry + 75, 580, 1, V3_Hairline);
                    }
                }

                // The tab bar is drawn last so it sits on top of any row near the bottom.
                V3_TabBar("streets", 0, 0, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Draws the notification screen using the CD_ colours and helpers inside a 580×920 panel.
        /// The panel's left edge is 1920 - 580 - 40 = 1300, the same x as the feed panel. It has a
        /// chip row, scrolled rows and a closing tab bar.
        /// </summary>
        private static void RenderNotifsColorDeck()
        {
            try
            {
                int W = 580;
                int H = 920;
                int x = 1920 - W - 40;
                int y = 60;
                DrawRect(x, y, W, H, CD_Bg);
                CD_DrawStatusBar(x, y, W);

                var items = OtbTwitterFeed.GetNotifications(V3_ANCHOR_Y);
                int total = items?.Count ?? 0;
                CD_DrawPageHeader(x, y + CD_STATUS_H + 6, W, "Notifications",
                    total + " New · From STREETS", "⚙");

                // The chip row's y depends on both CD_STATUS_H and V4_TOP_H, and the list starts
                // 36 pixels below it.
                int fy = y + CD_STATUS_H + V4_TOP_H;
                int px = x + 22;
                var chips = new[] { ("All", true), ("Mentions", false), ("Replies", false), ("Likes", false), ("Quotes", false) };
                foreach (var (chip, active) in chips)
                {
                    int w = Math.Max(MAX_MESSAGES_PER_THREAD, chip.Length * 7 + 16);
                    // The active chip uses teal at alpha 40 for a dim fill with a solid teal top
                    // line. Inactive chips use the panel colour with a hairline top.
                    DrawRect(px, fy, w, 22, active ? Color.FromArgb(40, 31, 224, 168) : CD_Panel);
                    DrawRect(px, fy, w, 1, active ? CD_Teal : CD_Hairline);
                    DrawText(chip, px + 8, fy + 3, 0.22f, active ? CD_Teal : CD_Fg2,
                             GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                    px += w + 6;
                }

                int ly = fy + 36;
                // ly0 is the bottom limit, 6 pixels above the tab bar. Whole 76-pixel rows between
                // ly and ly0 set how many notifications show.
                int ly0 = y + H - TAB_BAR_H - 6;
                int rowH = 76;
                int rowsVisible = (ly0 - ly) / rowH;
                notifScrollOffset = Math.Max(0, Math.Min(notifScrollOffset, Math.Max(0, total - rowsVisible)));

                if (total == 0)
                {
                    DrawText("No notifications yet.", x + W / 2, ly + V3_ANCHOR_Y, 0.40f, CD_Fg2,
                             GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    DrawText("Stir the city. Post something.", x + W / 2, ly + 100, 0.26f, CD_Fg3,
                             GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                }
                else
                {
                    for (int i = notifScrollOffset; i < Math.Min(total, notifScrollOffset + rowsVisible); i++)
                    {
                        var n = items[i];
                        int ry = ly + (i - notifScrollOffset) * rowH;
                        // Each row repaints its own background before drawing its hairline, which
                        // is inset 22 pixels on each side.
                        DrawRect(x, ry, W, rowH, CD_Bg);
                        DrawRect(x + 22, ry + rowH - 1, W - 44, 1, CD_Hairline);
                        Color kindC = n.Kind == "reply"   ? CD_Blue :
                                      n.Kind == "quote"   ? CD_Purple :
                                      n.Kind == "mention" ? CD_Yellow :
                                                            CD_Teal;
                        string kindGlyph = n.Kind == "reply"   ? "↳" :
                                           n.Kind == "quote"   ? "↻" :
                                           n.Kind == "mention" ? "@" :
                                                                 "♥";
                        int glyX = x + 22;
                        // Centres the 36-pixel glyph box in the 76-pixel row, giving an offset of
                        // (76 - 36) / 2 = 20.
                        int glyY = ry + (rowH - 36) / 2;
                        DrawRect(glyX, glyY, 36, 36, kindC);
                        DrawText(kindGlyph, glyX + 18, glyY + 6, 0.42f,
                                 Color.FromArgb(255, 6, 8, 14),
                                 GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                        int textX = glyX + 48;
                        DrawText(n.ActorName + " " + (n.Kind == "reply" ? "replied to your post" :
                            n.Kind == "quote" ? "quoted your post" :
                            n.Kind == "mention" ? "mentioned you" : "liked your post"),
                            textX, ry + 12, 0.30f, CD_Fg, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                        // The preview is cut to TAB_BAR_H characters plus "...". A missing
                        // reference tweet leaves only the two quote marks.
                        string preview = "\"" + n.RefTweet?.Body + "\"";
                        if (preview.Length > TAB_BAR_H) preview = preview.Substring(0, TAB_BAR_H) + "...";
                        DrawText(preview, textX, ry + 38, 0.24f, CD_Fg2,
                            GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                        int ageGT = Math.Max(0, GTA.Game.GameTime - n.Time);
                        DrawText(FormatGameTimeRelative(ageGT), x + W - 22, ry + 12, 0.22f, CD_Fg3,
                            GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Right);
                    }
                }

                // The tab bar is drawn after the rows so it covers anything that reaches the panel
                // bottom.
                DrawTabBar(x, y, W, H, "streets", 0, 0, 0, 0);
            }
            catch { }
        }
    }
}
