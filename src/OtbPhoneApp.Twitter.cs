/*
 * Draws the Streets social feed screen of the phone in three layouts: the active one
 * (RenderTwitter) and two older ones (RenderTwitterV3Layout and RenderTwitterColorDeck). Each
 * pulls counts, trends and the tweet list from OtbTwitterFeed, walks the list from its last
 * element backwards so the newest tweet is drawn first, and draws one row per tweet. Every layout
 * clamps the shared static twitterScrollOffset and twitterSelectedIdx each frame before drawing,
 * so input handlers can move them freely. The selected index counts from the newest tweet and not
 * from the top of the page. Each routine wraps its drawing in a try/catch that swallows
 * exceptions, so a failing frame is left partly drawn and nothing propagates.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using System.Speech.Synthesis;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Font = GTA.UI.Font;
using Alignment = GTA.UI.Alignment;

namespace RaldaLia {
    internal static partial class OtbPhoneApp {
        // ==================================================================
        // Streets Twitter
        // ==================================================================
        // Most-recent-first tweet list with a COMPOSE card at top. The
        // selected row gets a solid highlight fill.
        // Header: 'STREETS' label, blinking LIVE marker, and the stats
        // `N posts · N followers · N following`.
        // Tweet rows: 48px avatar (teal/red/verified/hash), name + handle +
        // relative time + optional gang chip + body (clamped to 2 lines).

        private static void RenderTwitter() {
            // Any exception thrown while drawing ends this frame's drawing silently; the screen
            // simply shows whatever was drawn before the failure.
            try {
                // The full-screen background fill goes first so every later rect and text draws
                // over it.
                V4R(0, 0, V4_W, V4_H, V4_Bg);

                // Top strip
                OtbPhoneApp.V4_TopStrip("streets", OtbTwitterFeed.UnreadDmCount);

                // Vertical layout chains from topY: the stats row sits at 142, the compose card at
                // 174, and the list at 224 (174 + 44 + 6).
                int topY = 102;
                V4T("STREETS", 22, topY, 0.46f, V4_Fg);
                // Integer division by 500 flips the parity every 500 game-time units. For example,
                // 1200 / 500 = 2 is even, so the marker is on; 1700 / 500 = 3 is odd, so it is
                // off. The marker therefore blinks.
                bool pulseOn = (Game.GameTime / 500) % 2 == 0;
                if (pulseOn) V4R(124, topY + 12, 8, 8, V4_Teal);
                // When the pulse is off, the square is skipped and the label switches to lower
                // case, so the marker still reads as alive between blinks.
                V4T(pulseOn ? "LIVE" : "live", 138, topY + 8, 0.22f, V4_Teal);

                // Stats row
                int statY = topY + 40;
                // The three counts are read once per frame from the feed; no value is cached
                // between frames.
                int posts     = OtbTwitterFeed.PostCount;
                int followers = OtbTwitterFeed.FollowerCount;
                int following = OtbTwitterFeed.FollowingCount;
                // The stat labels start at fixed x positions 100 and 120 pixels apart rather than
                // being measured, so very large counts can run into the next label.
                V4T(posts.ToString()     + " posts",     22,  statY, 0.22f, V4_Fg2);
                V4T(followers.ToString() + " followers", 122, statY, 0.22f, V4_Fg2);
                V4T(following.ToString() + " following", 242, statY, 0.22f, V4_Fg2);

                // A 1px hairline separates the stats from the compose card.
                V4R(0, statY + 26, V4_W, 1, V4_Hair);

                // Compose card (sticky under the stats)
                int composeY = statY + 32;
                int composeH = 44;
                // An index of -1 means the compose card itself is selected. Only this layout
                // allows -1; the older layouts clamp the index to 0 or more.
                bool composeSel = (twitterSelectedIdx == -1);

                // The highlight is drawn before the card content so the icon and text sit on top
                // of it.
                if (composeSel) V4R(0, composeY, V4_W, composeH, V4_Sel);
                // The square and its "+" swap colours when selected (background square with teal
                // glyph, instead of a teal square with a dark glyph), keeping contrast against the
                // highlight fill.
                V4R(20, composeY + 8, 28, 28,
                    composeSel ? V4_Bg : V4_Teal);
                V4T("+", 34, composeY + 10, 0.50f,
                    composeSel ? V4_Teal : Color.FromArgb(255, 6, 8, 14),
                    Alignment.Center);
                // Only the selected card shows the press-A prompt.
                V4T(composeSel ? "Compose tweet  ▶  press A" : "Compose tweet",
                    62, composeY + 14, 0.30f,
                    composeSel ? V4_Bg : V4_Fg);
                // While the card is selected, the hint switches from V4_Fg3 to a dark tint so it
                // stays readable on the selection fill.
                V4T("Shift+T or X-button anywhere works too",
                    62, composeY + 28, 0.18f,
                    composeSel ? Color.FromArgb(255, 30, 60, 50) : V4_Fg3);

                V4R(0, composeY + composeH, V4_W, 1, V4_Hair);

                // Tweet list
                var recent = OtbTwitterFeed.Recent;
                // A null feed list is treated the same as an empty one.
                int count = recent != null ? recent.Count : 0;

                int listTop = composeY + composeH + 6;
                int rowH    = 140;
                // The number of whole 140px rows that fit below listTop; a partial row at the
                // bottom is not drawn.
                int visible = (V4_H - listTop) / rowH;
                // Keeps the scroll offset between 0 and count - visible. For example, with 10
                // tweets and 4 visible rows the offset is held to 0..6. With 2 tweets and 4
                // visible rows, Max(0, -2) pins it to 0.
                twitterScrollOffset = Math.Max(0, Math.Min(twitterScrollOffset, Math.Max(0, count - visible)));
                // Keeps the selection between -1 (compose) and the last tweet. With an empty list,
                // the upper bound becomes Max(0, -1) = 0.
                twitterSelectedIdx  = Math.Max(-1,
                    Math.Min(twitterSelectedIdx, Math.Max(0, count - 1)));

                // The empty state returns early, so no row loop runs and the key legend is shown
                // in its place.
                if (count == 0) {
                    V4T("Timeline empty.", 550, listTop + 80, 0.40f, V4_Fg2, Alignment.Center);
                    V4T("Live the streets — beef, kills, gossip will all surface here.",
                        550, listTop + 130, 0.24f, V4_Fg3, Alignment.Center);
                    V4T("X compose · A select · R reply · L ♥ · Y RT · M dms · N notifs",
                        550, listTop + 200, 0.22f, V4_Fg3, Alignment.Center);
                    return;
                }

                // rowY advances 140px per drawn row, and drawn stops the loop once the page is
                // full.
                int rowY = listTop;
                int drawn = 0;
                // recent[count-1] is the newest tweet. Scrolling by N starts N entries earlier;
                // for example, with count 10 and offset 3 the walk starts at index 6.
                int i = count - 1 - twitterScrollOffset;
                while (i >= 0 && drawn < visible) {
                    OtbTwitterFeed.Tweet t = recent[i];
                    // A null entry still counts toward the visible quota but does not advance
                    // rowY, so the next tweet takes its slot and the page shows one row fewer.
                    if (t == null) { i--; drawn++; continue; }
                    // Converts the list index back into a newest-first position: index 6 of 10
                    // gives recencyIndex 3. That position is compared with twitterSelectedIdx.
                    int recencyIndex = count - 1 - i;
                    bool sel = (recencyIndex == twitterSelectedIdx);
                    // The selected row is filled before its content, so the text drawn next
                    // appears on the highlight.
                    if (sel) V4R(0, rowY, V4_W, rowH, V4_Sel);

                    // Avatar
                    string name = t.AuthorName ?? "Anon";
                    // The avatar letter is "@" for names starting with "@", the upper-cased first
                    // character otherwise, and "?" for an empty name. For example, "marcus" gives
                    // "M".
                    string init = name.StartsWith("@") ? "@" :
                        (name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?");
                    // Colour priority is player first, then hostile, then verified. Any other
                    // author gets a colour derived from the handle by HashAvatarColor.
                    Color avCol = t.IsPlayer  ? V4_Teal :
                                   t.IsHostile ? V4_Red :
                                   t.Verified  ? V4_Blue :
                                   OtbPhoneApp.HashAvatarColor(t.AuthorHandle);
                    V4R(20, rowY + 14, 48, 48, avCol);
                    V4T(init, 44, rowY + 22, 0.50f,
                        Color.FromArgb(255, 6, 8, 14), Alignment.Center);

                    // Author name + handle
                    int nameX = 80;
                    // Text and meta colours invert on the selected row so they contrast with the
                    // V4_Sel fill.
                    Color textC = sel ? V4_Bg : V4_Fg;
                    Color metaC = sel ? Color.FromArgb(255, 30, 60, 50) : V4_Fg3;
                    V4T(name, nameX, rowY + 14, 0.32f, textC);
                    // Rough estimation of string width using character count (V4T doesn't expose natural width)
                    int nameEstW = Math.Min(180, name.Length * 9);
                    int metaX    = nameX + nameEstW + 4;

                    // Verified check
                    if (t.Verified) {
                        // The 14px verified badge plus a 4px gap is why metaX moves by 18
                        // afterwards.
                        V4R(metaX, rowY + 18, 14, 14, sel ? V4_Bg : V4_Blue);
                        V4T("✓", metaX + 7, rowY + 19, 0.20f,
                            sel ? V4_Blue : V4_Bg, Alignment.Center);
                        metaX += 18;
                    }
                    // A null handle is shown as "@anon".
                    V4T(t.AuthorHandle ?? "@anon", metaX, rowY + 16, 0.22f, metaC);

                    // Relative time on right
                    int age_seconds = Math.Max(0, Game.GameTime - t.CreatedAtGameTime);
                    // The age is right-aligned at x 1080, so its right edge stays put however long
                    // the formatted string is.
                    V4T(OtbPhoneApp.FormatGameTimeRelative(age_seconds), 1080, rowY + 16,
                        0.22f, metaC, Alignment.Right);

                    // Gang chip below the name
                    if (!string.IsNullOrEmpty(t.AuthorGang)) {
                        // Chip width grows 7px per character plus 12px padding. For example, a
                        // 6-letter gang name gives 54px.
                        int chipW = (t.AuthorGang.Length * 7) + 12;
                        V4R(nameX, rowY + 40, chipW, 16, V4_Purple);
                        V4T(t.AuthorGang.ToUpperInvariant(),
                            nameX + chipW / 2, rowY + 41, 0.18f, V4_Bg, Alignment.Center);
                    }

                    // Body — wrap to 2 lines, max 50 chars per line
                    string body = t.Body ?? "";
                    // Without a gang chip the body starts at +42. The chip occupies +40 to +56, so
                    // with one the body is pushed to +60 to clear it.
                    int firstLineY = rowY +
                        (string.IsNullOrEmpty(t.AuthorGang) ? 42 : 60);
                    int maxChars = 50;
                    string line1 = body;
                    string line2 = "";
                    if (body.Length > maxChars) {
                        // Searches backwards for a space from index 50 over 50 characters, which
                        // covers indices 50 down to 1. Because this branch only runs for bodies
                        // longer than 50 characters, the start index is always 50.
                        int split = body.LastIndexOf(' ', Math.Min(maxChars, body.Length - 1), maxChars);
                        // No space found (-1), or one found before index 24, makes a hard cut at
                        // 50 characters so the first line is not left very short. For example, an
                        // 80-character body with its last space at 45 splits at 45; one whose only
                        // space is at 10 splits at 50.
                        if (split < 24) split = maxChars;
                        line1 = body.Substring(0, split);
                        // Trim drops the space left at the start of the second line. A second line
                        // still over 50 characters is cut to 47 characters plus "...", which is
                        // exactly 50.
                        line2 = body.Substring(split).Trim();
                        if (line2.Length > maxChars) line2 = line2.Substring(0, maxChars - 3) + "...";
                    }
                    Color bodyC = sel ? V4_Bg : V4_Fg;
                    V4T(line1, nameX, firstLineY, 0.30f, bodyC);
                    // Bodies of 50 characters or fewer stay on one line, and the second text call
                    // is skipped.
                    if (line2.Length > 0)
                        V4T(line2, nameX, firstLineY + 22, 0.30f, bodyC);

                    // Engagement row at bottom-right
                    int engY = rowY + rowH - 24;
                    // The like and retweet flags come from the feed's record of the player's own
                    // actions, not from the tweet's counters.
                    bool liked = OtbTwitterFeed.IsLikedByPlayer(t);
                    bool rt    = OtbTwitterFeed.IsRetweetedByPlayer(t);
                    // A filled heart and red colour mark a liked tweet. On the selected row every
                    // engagement label uses the background colour instead.
                    V4T((liked ? "♥ " : "♡ ") + t.Likes.ToString(),
                        nameX, engY, 0.26f,
                        sel ? V4_Bg : (liked ? V4_Red : V4_Fg3));
                    V4T((rt ? "↻ " : "↻ ") + t.Retweets.ToString(),
                        nameX + 90, engY, 0.26f,
                        sel ? V4_Bg : (rt ? V4_Teal : V4_Fg3));
                    V4T("↳ reply", nameX + 180, engY, 0.24f,
                        sel ? V4_Bg : V4_Fg3);

                    // The row step is applied only after a non-null tweet is drawn, which is what
                    // keeps null entries from leaving gaps.
                    rowY += rowH;
                    i--; drawn++;
                }
            } catch { }
        }

        // ---------------------------------------------------------------
        // LEGACY pre-port flat tweet list (kept for rollback).
        // ---------------------------------------------------------------
        private static void RenderTwitterV3Layout() {
            // Same data flow as RenderTwitter, but on a fixed 580px-wide canvas with a bottom key
            // strip and the V3 helpers.
            try {
                // Status bar
                V3_StatusBar();

                // ====== V3 HEADER ======
                // "STREETS" left, "FOR YOU | LIVE" under it; LIVE pulse right.
                V3_Text("STREETS", 22, 46, 0.72f, V3_Fg);
                // The "FOR YOU" label, the divider glyph and "LIVE · GROVE" sit on one line at y
                // 90 to 92, under the large title.
                V3_Text("FOR YOU", 22, 92, 0.22f, V3_Fg3);
                V3_Text("│", 112, 90, 0.24f, V3_Fg4);
                // The pulse uses the same 500-unit parity as the active layout, and drives both
                // the header dot and the filter-pill dot.
                bool pulseOn = (Game.GameTime / 500) % 2 == 0;
                if (pulseOn) V3_Rect(126, 92, 8, 8, V3_Teal);
                V3_Text("LIVE · GROVE", 142, 92, 0.22f, V3_Teal);

                // Settings gear icon (right)
                V3_Rect(526, 38, 32, 32, V3_Panel);
                V3_Text("⚙", 542, 42, 0.40f, V3_Fg2, Alignment.Center);

                V3_Rect(0, 110, 580, 1, V3_Hairline);

                // ====== STAT BLOCK ======
                V3_Rect(0, 112, 580, 56, V3_Panel);
                // The three vertical hairlines at 145, 290 and 435 split the 580px panel into four
                // equal columns.
                V3_Rect(0, 167, 580, 1, V3_Hairline);
                V3_Rect(145, 124, 1, 32, V3_Hairline);
                V3_Rect(290, 124, 1, 32, V3_Hairline);
                V3_Rect(435, 124, 1, 32, V3_Hairline);

                int posts     = OtbTwitterFeed.PostCount;
                int followers = OtbTwitterFeed.FollowerCount;
                int following = OtbTwitterFeed.FollowingCount;
                // Only this older layout and the ColorDeck layout show the unread DM count as a
                // fourth stat.
                int dms       = OtbTwitterFeed.UnreadDmCount;
                // Each tuple holds the value text, the caption, and whether the value is drawn in
                // teal. Only the DM count is highlighted, and only when it is above zero.
                var stats = new (string, string, bool)[] {
                    (posts.ToString(),     "POSTS",      false),
                    (followers.ToString(), "FOLLOWERS",  false),
                    (following.ToString(), "FOLLOWING",  false),
                    (dms.ToString(),       "NEW DMS",    dms > 0),
                };
                for (int i = 0; i < 4; i++) {
                    // Text is centred at 72, 217, 362 and 507. These are the column centres
                    // between the hairlines, offset by the 22px margin plus 50.
                    int x = 22 + i * 145 + 50;
                    V3_Text(stats[i].Item1, x, 124, 0.40f,
                        stats[i].Item3 ? V3_Teal : V3_Fg, Alignment.Center);
                    V3_Text(stats[i].Item2, x, 152, 0.18f, V3_Fg3, Alignment.Center);
                }

                // ====== FILTER PILLS ROW ======
                V3_Rect(22, 184, 102, 22, V3_TealDim);
                // A 1px outline is built from four rects around the 102x22 fill: top at y 184,
                // bottom at 205, left at x 22, right at 123.
                V3_Rect(22, 184, 102, 1, V3_Teal);
                V3_Rect(22, 205, 102, 1, V3_Teal);
                V3_Rect(22, 184, 1, 22, V3_Teal);
                V3_Rect(123, 184, 1, 22, V3_Teal);
                if (pulseOn) V3_Rect(31, 192, 6, 6, V3_Teal);
                V3_Text("LIVE · GROVE", 42, 188, 0.20f, V3_Teal);

                // Trends chips (right of the filter)
                int tx = 130;
                // The trend lookup has its own try/catch, so a failure there drops only the trend
                // chips and the rest of the screen still draws.
                try {
                    var trends = OtbTwitterFeed.GetTrends(3);
                    foreach (var tr in trends) {
                        // Tags are shown with exactly one leading "#" whether or not the feed
                        // already supplied it.
                        string tag = tr.Item1.StartsWith("#") ? tr.Item1 : ("#" + tr.Item1);
                        // Chips are at least 60px wide. For example, "#beef" is 5 characters,
                        // which gives 49px, so it is raised to 60. Each chip is followed by a 6px
                        // gap.
                        int w = Math.Max(60, tag.Length * 7 + 14);
                        V3_Rect(tx, 184, w, 22, V3_Panel);
                        V3_Text(tag, tx + w / 2, 188, 0.20f, V3_Fg2, Alignment.Center);
                        tx += w + 6;
                    }
                } catch { }

                V3_Rect(0, 222, 580, 1, V3_Hairline);

                // ====== SCROLLABLE TWEET FEED ======
                var recent = OtbTwitterFeed.Recent;
                int count = recent != null ? recent.Count : 0;
                int rowH = 144;
                int feedTop = 224;
                int feedBottom = 824;
                // (824 - 224) / 144 = 4 whole rows fit between the filter row and the bottom
                // strip.
                int visible = (feedBottom - feedTop) / rowH;
                twitterScrollOffset = Math.Max(0, Math.Min(twitterScrollOffset, Math.Max(0, count - visible)));
                // Unlike the active layout, the selection is clamped to 0 or more, so this layout
                // has no compose-card state.
                twitterSelectedIdx  = Math.Max(0, Math.Min(twitterSelectedIdx, Math.Max(0, count - 1)));

                if (count == 0) {
                    V3_Text("No posts yet. The city gets loud once something happens.",
                        290, feedTop + 216, 0.26f, V3_Fg3, Alignment.Center);
                } else {
                    int rowY = feedTop;
                    int drawn = 0;
                    int i = count - 1 - twitterScrollOffset;
                    while (i >= 0 && drawn < visible) {
                        OtbTwitterFeed.Tweet t = recent[i];
                        // A null entry uses up a visible slot without moving rowY, the same as in
                        // the active layout.
                        if (t == null) { i--; drawn++; continue; }
                        int recencyIndex = count - 1 - i;
                        bool sel = (recencyIndex == twitterSelectedIdx);

                        // Each row's bottom hairline is drawn first; the selection overlay comes
                        // last.
                        V3_Rect(0, rowY + rowH - 1, 580, 1, V3_Hairline);

                        // Avatar
                        string handle = t.AuthorName ?? "Anon";
                        string init = handle.StartsWith("@") ? "@" :
                            (handle.Length > 0 ? handle.Substring(0, 1).ToUpperInvariant() : "?");
                        Color avCol = t.IsPlayer ? V3_Teal :
                                       t.IsHostile ? V3_Red :
                                       t.Verified ? V3_Verified :
                                       OtbPhoneApp.HashAvatarColor(t.AuthorHandle);
                        // The avatar square is 44px. The initial letter is centred on x 44, the
                        // middle of the square that starts at 22.
                        V3_Rect(22, rowY + 14, 44, 44, avCol);
                        V3_Text(init, 44, rowY + 19, 0.45f, V3_Bg, Alignment.Center);

                        // YOU badge for player tweets
                        if (t.IsPlayer) {
                            V3_Rect(80, rowY + 14, 32, 12, V3_Teal);
                            V3_Text("YOU", 96, rowY + 15, 0.16f, V3_Bg, Alignment.Center);
                        }

                        // Name + handle + age
                        int nameY = rowY + 14;
                        // Player tweets shift the name right to 118 to clear the YOU badge, which
                        // spans x 80 to 112.
                        int nameX = t.IsPlayer ? 118 : 80;
                        V3_Text(handle, nameX, nameY, 0.30f, V3_Fg);
                        // The handle sits on the same row as the name with a 4px gap.
                        int nameEstW = System.Math.Min(180, handle.Length * 9);
                        int metaX = nameX + nameEstW + 4;
                        // Verified check after handle
                        if (t.Verified) {
                            V3_Rect(metaX, rowY + 18, 14, 14, V3_Verified);
                            V3_Text("✓", metaX + 7, rowY + 19, 0.22f, V3_Bg, Alignment.Center);
                            metaX += 18;
                        }
                        V3_Text(t.AuthorHandle ?? "@anon", metaX, rowY + 15, 0.24f, V3_Fg3);

                        // Age is clamped at zero and right-aligned at x 558, 22px in from the
                        // right edge.
                        int age_seconds = Math.Max(0, Game.GameTime - t.CreatedAtGameTime);
                        V3_Text(OtbPhoneApp.FormatGameTimeRelative(age_seconds), 558, rowY + 15,
                            0.22f, V3_Fg3, Alignment.Right);

                        // Gang chip (same row, after the handle)
                        if (!string.IsNullOrEmpty(t.AuthorGang)) {
                            // The chip is at least 48px wide, unlike the active layout, which has
                            // no minimum.
                            int chipW = System.Math.Max(48, t.AuthorGang.Length * 7 + 12);
                            // The chip colour is picked by case-insensitive substring tests on the
                            // gang name, checked in order "balla", "famil", "vagos"; any other
                            // name gets V3_Fg2.
                            Color chipCol = t.AuthorGang.ToLowerInvariant().Contains("balla") ? V3_Purple :
                                            t.AuthorGang.ToLowerInvariant().Contains("famil") ? V3_Teal :
                                            t.AuthorGang.ToLowerInvariant().Contains("vagos") ? V3_Gold : V3_Fg2;
                            // The chip is placed after the handle using a 7px-per-character
                            // estimate, with a null handle counted as 8 characters.
                            int chipX = metaX + (t.AuthorHandle?.Length ?? 8) * 7 + 8;
                            V3_Rect(chipX, rowY + 18, chipW, 14, chipCol);
                            V3_Text(t.AuthorGang.ToUpperInvariant(),
                                chipX + chipW / 2, rowY + 19, 0.18f, V3_Bg, Alignment.Center);
                        }

                        // Body text — wrap to ≤ 46 chars/line, max 2 lines
                        string body = t.Body ?? "";
                        // Wrapping works as in the active layout, but with a 46-character limit
                        // and a minimum split index of 20.
                        int maxChars = 46;
                        string l1 = body, l2 = "";
                        if (body.Length > maxChars) {
                            int split = body.LastIndexOf(' ',
                                System.Math.Min(maxChars, body.Length - 1), maxChars);
                            if (split < 20) split = maxChars;
                            l1 = body.Substring(0, split);
                            l2 = body.Substring(split).Trim();
                            // An overlong second line becomes 43 characters plus "...", so it is
                            // exactly 46.
                            if (l2.Length > maxChars) l2 = l2.Substring(0, maxChars - 3) + "...";
                        }
                        V3_Text(l1, 80, rowY + 40, 0.28f, V3_Fg);
                        if (l2.Length > 0) V3_Text(l2, 80, rowY + 60, 0.28f, V3_Fg);

                        // Engagement row
                        int engY = rowY + 110;
                        // The like, retweet and follow states all come from the feed's record of
                        // the player's actions.
                        bool liked = OtbTwitterFeed.IsLikedByPlayer(t);
                        bool rt    = OtbTwitterFeed.IsRetweetedByPlayer(t);
                        bool fwing = OtbTwitterFeed.IsFollowing(t.AuthorHandle);

                        V3_Text("♥ " + t.Likes.ToString(), 80,  engY, 0.22f,
                            liked ? V3_Red : V3_Fg3);
                        V3_Text("↻ " + t.Retweets.ToString(), 160, engY, 0.22f,
                            rt ? V3_Teal : V3_Fg3);
                        V3_Text("↳ reply", 240, engY, 0.22f, V3_Fg3);
                        // The outlined FOLLOWING pill is drawn only for authors the player follows
                        // and never on the player's own tweets.
                        if (fwing && !t.IsPlayer) {
                            // outlined FOLLOWING pill on right
                            V3_Rect(478, engY - 3, 80, 1, V3_Teal);
                            V3_Rect(478, engY + 13, 80, 1, V3_Teal);
                            V3_Rect(478, engY - 3, 1, 16, V3_Teal);
                            V3_Rect(557, engY - 3, 1, 16, V3_Teal);
                            V3_Text("FOLLOWING", 518, engY, 0.18f, V3_Teal, Alignment.Center);
                        }

                        // Selection
                        if (sel) V3_Selection(0, rowY, 580, rowH);

                        // Rows step a fixed 144px; nothing inside a row changes its height.
                        rowY += rowH;
                        i--; drawn++;
                    }
                }

                // ====== BOTTOM STRIP ======
                V3_Rect(0, 824, 580, 32, V3_Panel);
                V3_Rect(0, 824, 580, 1, V3_Hairline);

                var legends = new (string, string)[] {
                    ("L", "LIKE"), ("R", "REPLY"), ("Q", "QUOTE"),
                    ("M", "DMS"),  ("N", "NOTIFS"),
                };
                // Key legends are spaced 80px apart starting at x 16, so the five legends start at
                // 16, 96, 176, 256 and 336, leaving room for ESC at 524.
                int kx = 16;
                foreach (var l in legends) {
                    V3_Rect(kx, 830, 18, 14, V3_Panel3);
                    V3_Text(l.Item1, kx + 9, 830, 0.20f, V3_Fg, Alignment.Center);
                    V3_Text(l.Item2, kx + 26, 831, 0.18f, V3_Fg2);
                    kx += 80;
                }
                V3_Rect(524, 830, 30, 14, V3_Panel3);
                V3_Text("ESC", 539, 830, 0.20f, V3_Fg, Alignment.Center);

                // The DM count is passed to the tab bar alongside the active tab name.
                V3_TabBar("streets", dms);
            } catch { }
        }

        // ---------------------------------------------------------------
        // LEGACY CD port (kept for rollback).
        // ---------------------------------------------------------------
        private static void RenderTwitterColorDeck() {
            // Draws a 580x920 phone panel at absolute screen coordinates and hands each tweet row
            // to CD_DrawTweetCard.
            try {
                int px = 580;
                int py = 920;
                // Anchors the panel to the right edge: 1920 - 580 - 40 = 1300, so the panel spans
                // x 1300 to 1880, leaving a 40px margin.
                int anchorX = 1920 - px - 40;
                // The panel starts 28px below the status-bar height, and the header then sits a
                // further status-bar height plus 14 below that.
                int anchorY = CD_STATUS_H + 28;

                DrawRect(anchorX, anchorY, px, py, CD_Bg);
                CD_DrawStatusBar(anchorX, anchorY, px);

                // ====== HEADER ======
                // 'STREETS' title, then 'FOR YOU · LIVE' underneath.
                int hy = anchorY + CD_STATUS_H + 14;
                DrawText("STREETS", anchorX + 22, hy, 0.80f, CD_Fg, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("FOR YOU · ",          anchorX + 22, hy + 42, 0.24f, CD_Fg3, Font.ChaletComprimeCologne, Alignment.Left);
                // The 70px offset places "LIVE" right after the "FOR YOU · " prefix, which is
                // drawn separately in a dimmer colour.
                DrawText("LIVE", anchorX + 22 + 70, hy + 42, 0.24f, CD_Teal, Font.ChaletComprimeCologne, Alignment.Left);

                // Settings gear (right)
                int gearX = anchorX + px - 22 - 36;
                DrawRect(gearX, hy,  36, 36, CD_Panel);
                DrawText("⚙", gearX + 18, hy + 4, 0.46f, CD_Fg2, Font.ChaletComprimeCologne, Alignment.Center);

                // ====== STAT BLOCK ======
                int sy = hy + 70;
                // (580 - 44) / 4 = 134px per column. Each box is 6px narrower (128px), which
                // leaves the gaps, and its text is centred at sx + 64.
                int statW = (px - 44) / 4;
                int posts     = OtbTwitterFeed.PostCount;
                int followers = OtbTwitterFeed.FollowerCount;
                int following = OtbTwitterFeed.FollowingCount;
                int dms       = OtbTwitterFeed.UnreadDmCount;
                var stats = new (string, string, bool)[] {
                    (posts.ToString(),     "Posts",       false),
                    (followers.ToString(), "Followers",   false),
                    (following.ToString(), "Following",   false),
                    (dms.ToString(),       "New DMs",     dms > 0),
                };
                for (int i = 0; i < 4; i++) {
                    int sx = anchorX + 22 + i * (statW + 0);
                    // The DM box gets the lighter panel fill, as well as teal text, when there are
                    // unread DMs.
                    DrawRect(sx, sy, statW - 6, 48, stats[i].Item3 ? CD_Panel2 : CD_Panel);
                    DrawText(stats[i].Item1, sx + statW/2 - 3, sy + 4, 0.50f,
                        stats[i].Item3 ? CD_Teal : CD_Fg,
                        Font.ChaletComprimeCologne, Alignment.Center);
                    DrawText(stats[i].Item2.ToUpperInvariant(), sx + statW/2 - 3, sy + 30,
                        0.22f, CD_Fg3, Font.ChaletComprimeCologne, Alignment.Center);
                }

                // ====== FILTER PILLS ROW ======
                int fy = sy + 60;
                int fx = anchorX + 22;
                // LIVE · GROVE pill: dark-teal fill with a teal pulse dot.
                DrawRect(fx, fy, 80, 22, Color.FromArgb(40, 31, 224, 168));
                DrawRect(fx + 8, fy + 8, 6, 6, CD_Teal); // pulse-pill dot
                DrawText("LIVE · GROVE", fx + 18, fy + 3, 0.22f, CD_Teal,
                    Font.ChaletComprimeCologne, Alignment.Left);
                // Trend pills start 90px after the 80px LIVE pill, leaving a 10px gap.
                fx += 90;

                // Top-3 trends inline as outlined pills
                try {
                    var trends = OtbTwitterFeed.GetTrends(3);
                    foreach (var t in trends) {
                        string tag = t.Item1.StartsWith("#") ? t.Item1 : ("#" + t.Item1);
                        // Pills here are at least 64px wide, and their tag text is left-aligned
                        // 8px in.
                        int w = Math.Max(64, tag.Length * 7 + 14);
                        DrawRect(fx, fy, w, 22, CD_Panel);
                        DrawRect(fx, fy, w, 1, CD_Hairline);
                        DrawText(tag, fx + 8, fy + 3, 0.22f, CD_Fg2,
                            Font.ChaletComprimeCologne, Alignment.Left);
                        fx += w + 6;
                    }
                } catch { }

                // ====== TWEET FEED ======
                int feedTop    = fy + 36;
                // The feed stops 36px above the tab bar, which leaves room for the 30px hint strip
                // drawn later at py - TAB_BAR_H - 30.
                int feedBottom = anchorY + py - TAB_BAR_H - 36;
                int feedHeight = feedBottom - feedTop;
                var recent = OtbTwitterFeed.Recent;
                int count = recent != null ? recent.Count : 0;

                // The empty branch leaves twitterScrollOffset and twitterSelectedIdx untouched;
                // they are clamped only when there are tweets.
                if (count == 0) {
                    DrawText("Nothing on the wire right now.", anchorX + px/2, feedTop + 40,
                        0.46f, CD_Fg2, Font.ChaletComprimeCologne, Alignment.Center);
                    DrawText("kills, beef, gossip — it'll all post here.",
                        anchorX + px/2, feedTop + 80, 0.28f, CD_Fg3,
                        Font.ChaletComprimeCologne, Alignment.Center);
                    DrawText("T post  ·  R reply  ·  Q quote  ·  M DMs",
                        anchorX + px/2, feedTop + 120, 0.24f, CD_Fg3,
                        Font.ChaletComprimeCologne, Alignment.Center);
                } else {
                    int rowH = 108;
                    int spacing = 4;
                    // Each row takes 108px plus a 4px gap, so visible is feedHeight / 112, rounded
                    // down.
                    int visible = feedHeight / (rowH + spacing);
                    twitterScrollOffset = Math.Max(0, Math.Min(twitterScrollOffset,
                        Math.Max(0, count - visible)));
                    // The selection floor is 0 here, as in the V3 layout.
                    twitterSelectedIdx  = Math.Max(0, Math.Min(twitterSelectedIdx,
                        Math.Max(0, count - 1)));

                    int rowY  = feedTop;
                    int drawn = 0;
                    // Walks newest-first from the last element, shifted back by the scroll offset.
                    int iStart = count - 1 - twitterScrollOffset;
                    int i = iStart;
                    while (i >= 0 && drawn < visible) {
                        OtbTwitterFeed.Tweet t = recent[i];
                        // A null entry consumes a visible slot without moving rowY.
                        if (t == null) { i--; drawn++; continue; }
                        int recencyIndex = count - 1 - i;
                        bool sel = (recencyIndex == twitterSelectedIdx);

                        // All drawing for the row, including the selection look, happens inside
                        // CD_DrawTweetCard.
                        CD_DrawTweetCard(anchorX, rowY, px, rowH, t, sel);
                        rowY  += rowH + spacing;
                        i--;
                        drawn++;
                    }
                }

                // ====== BOTTOM-BAR HINTS ======
                int bhY = anchorY + py - TAB_BAR_H - 30;
                // The near-opaque strip (alpha 220) is drawn after the feed and sits over the
                // bottom of the feed area.
                DrawRect(anchorX, bhY, px, 30, Color.FromArgb(220, 10, 13, 20));
                DrawRect(anchorX, bhY, px, 1, CD_Hairline);

                var legends = new (string, string)[] {
                    ("L", "LIKE"), ("R", "REPLY"), ("Q", "QUOTE"),
                    ("M", "DMS"),  ("N", "NOTIFS"), ("T", "POST"),
                };
                // Six legends at an 80px step fill x from anchorX + 18 to about anchorX + 498.
                int kx = anchorX + 18;
                foreach (var l in legends) {
                    DrawRect(kx, bhY + 7, 18, 16, CD_Panel2);
                    DrawText(l.Item1, kx + 9, bhY + 7, 0.22f, CD_Fg,
                        Font.ChaletComprimeCologne, Alignment.Center);
                    DrawText(l.Item2, kx + 24, bhY + 7, 0.20f, CD_Fg2,
                        Font.ChaletComprimeCologne, Alignment.Left);
                    kx += 80;
                }

                DrawTabBar(anchorX, anchorY, px, py, "streets", 0, count > 99 ? 99 : 0, 0, 0);
            } catch { }
        }

        /// <summary>
        /// Draws one tweet card in the rect (x, y, w, h) using CD_ helpers, including a
        /// quoted-tweet preview. Catching exceptions here means a bad tweet blanks only its own
        /// card and does not stop the rest of the feed loop.
        /// </summary>
        private static void CD_DrawTweetCard(int x, int y, int w, int h,
                                              OtbTwitterFeed.Tweet t, bool selected) {
            try {
                // A selected card gets the selection style; any other card is filled with the
                // background so it covers whatever was drawn underneath.
                if (selected) CD_DrawSelection(x, y, w, h);
                else DrawRect(x, y, w, h, CD_Bg);
                DrawRect(x, y + h - 1, w, 1, CD_Hairline);

                // ====== AVATAR (left) ======
                int avSize = 44;
                int avX    = x + 22;
                // DrawAvatar takes a centre point: with a 44px avatar the centre is at (x + 44, y
                // + 44).
                int avCY   = y + 22 + avSize / 2;
                // A null name falls back to "Someone" here, where the other layouts use "Anon".
                string name = t.AuthorName ?? "Someone";
                string init = name.StartsWith("@") ? "@" :
                    (name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?");
                // The colour priority matches the other layouts: player, then hostile, then
                // verified, then a colour hashed from the handle.
                Color avatarCol;
                if (t.IsPlayer) avatarCol = CD_Teal;
                else if (t.IsHostile) avatarCol = CD_Red;
                else if (t.Verified) avatarCol = CD_Verified;
                else avatarCol = HashAvatarColor(t.AuthorHandle);

                CD_DrawAvatar(avX + avSize / 2, avCY, avSize, init, avatarCol, false, false);

                // Author name + chip rows below
                int nameX = avX + avSize + 12;
                int nameY = y + 14;
                DrawText(name, nameX, nameY, 0.34f, CD_Fg,
                    Font.ChaletComprimeCologne, Alignment.Left);

                // Verified + handle inline. estW reserves room for the name on the same row.
                int estW = Math.Min(180, name.Length * 9);
                int cx   = nameX + estW;
                if (t.Verified) {
                    DrawRect(cx, nameY + 2, 14, 14, CD_Verified);
                    DrawText("✓", cx + 7, nameY + 2, 0.24f,
                        Color.FromArgb(255, 6, 8, 14),
                        Font.ChaletComprimeCologne, Alignment.Center);
                    cx += 18;
                }
                // A null handle is drawn as an empty string.
                DrawText(t.AuthorHandle ?? "", cx, nameY + 2, 0.24f, CD_Fg3,
                    Font.ChaletComprimeCologne, Alignment.Left);

                // Time-ago right-aligned
                int age = Math.Max(0, Game.GameTime - t.CreatedAtGameTime);
                DrawText(FormatGameTimeRelative(age),
                    x + w - 22, nameY + 2, 0.22f, CD_Fg3,
                    Font.ChaletComprimeCologne, Alignment.Right);

                // Gang chip
                if (!string.IsNullOrEmpty(t.AuthorGang)) {
                    // The background is a translucent (alpha 80) tint, and the text colour is
                    // chosen by the same substring tests, so each gang gets a matching tint and
                    // foreground.
                    Color chipBg = t.AuthorGang.ToLowerInvariant().Contains("balla") ? Color.FromArgb(80, 188, 120, 255) :
                                   t.AuthorGang.ToLowerInvariant().Contains("famil") ? Color.FromArgb(80, 31, 224, 168) :
                                   t.AuthorGang.ToLowerInvariant().Contains("vagos") ? Color.FromArgb(80, 224, 185, 92) :
                                   Color.FromArgb(80, 142, 151, 172);
                    Color chipFg = t.AuthorGang.ToLowerInvariant().Contains("balla") ? CD_Purple :
                                   t.AuthorGang.ToLowerInvariant().Contains("famil") ? CD_Teal :
                                   t.AuthorGang.ToLowerInvariant().Contains("vagos") ? CD_Gold : CD_Fg2;
                    CD_DrawTagChip(nameX, nameY + 22, t.AuthorGang, chipFg, chipBg);
                }

                // Body
                string body = t.Body ?? "";
                // The body stays on a single line: anything over 90 characters is cut to 90
                // followed by an ellipsis.
                if (body.Length > 90) body = body.Substring(0, 90) + "…";
                // The body drops from +20 to +40 when a gang chip occupies the row below the name.
                int bodyY = nameY + (string.IsNullOrEmpty(t.AuthorGang) ? 20 : 40);
                DrawText(body, nameX, bodyY, 0.28f, CD_Fg,
                    Font.ChaletComprimeCologne, Alignment.Left);

                // QRT mini — small grey row with the original tweet truncated
                if (!string.IsNullOrEmpty(t.QuotedTweetId)) {
                    // The quoted tweet is looked up by id. If the lookup returns null, the quote
                    // preview is simply not drawn.
                    OtbTwitterFeed.Tweet q = OtbTwitterFeed.GetTweetById(t.QuotedTweetId);
                    if (q != null) {
                        int qy = bodyY + 22;
                        // The preview width runs from nameX to 22px before the card's right edge.
                        // With the default layout, nameX - x = 22 + 44 + 12 = 78, so on a 580px
                        // card the preview is 480px wide.
                        int qw = w - (nameX - x) - 22;
                        DrawRect(nameX, qy, qw, 24, CD_Panel2);
                        DrawRect(nameX, qy, qw, 1, CD_Hairline);
                        // The preview shows the quoted handle ("@" if null), a separator and the
                        // body, cut to 60 characters plus an ellipsis.
                        string qText = (q.AuthorHandle ?? "@") + " · " + q.Body;
                        if (qText.Length > 60) qText = qText.Substring(0, 60) + "…";
                        DrawText(qText, nameX + 8, qy + 4, 0.22f, CD_Fg2,
                            Font.ChaletComprimeCologne, Alignment.Left);
                    }
                }

                // Engagement row at the bottom of card
                int engY = y + h - 24;
                bool liked = OtbTwitterFeed.IsLikedByPlayer(t);
                bool rt    = OtbTwitterFeed.IsRetweetedByPlayer(t);
                bool fwing = OtbTwitterFeed.IsFollowing(t.AuthorHandle);
                DrawText((liked ? "♥ " : "♡ ") + t.Likes.ToString(), nameX,    engY, 0.24f,
                    liked ? CD_Red : CD_Fg3, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("↻ " + t.Retweets.ToString(), nameX + 70,  engY, 0.24f,
                    rt ? CD_Teal : CD_Fg3, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("↳ replies",                   nameX + 140, engY, 0.22f,
                    CD_Fg3, Font.ChaletComprimeCologne, Alignment.Left);
                // The FOLLOWING label is shown only for followed authors and never on the player's
                // own tweets. It is right-aligned 22px inside the card.
                if (fwing && !t.IsPlayer) {
                    DrawText("FOLLOWING", x + w - 22, engY, 0.20f, CD_Teal,
                        Font.ChaletComprimeCologne, Alignment.Right);
                }
            } catch { }
        }

        private static void RenderTwitterLegacyStub() { }
    }
}
