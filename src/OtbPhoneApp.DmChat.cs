/*
 * Draws the phone's direct-message screens and sends the player's replies. One method lists
 * conversation threads, and four others draw one open conversation in different layouts. Each
 * conversation view reads the current thread through OtbTwitterFeed.GetDmThread(activeDmHandle)
 * and places message bubbles with the newest at the bottom; the last of them instead measures
 * every bubble first so the thread can scroll. The conversation views and ComposeDmReply share the
 * activeDmHandle field, so it must name the open thread before any of them runs; the list reads
 * dmListSelectedIdx and the scrolling view reads dmChatScrollOffset. Every drawing method wraps
 * its body in a catch-all, so a failure ends that call's drawing silently instead of reaching the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.UI;
using Font = GTA.UI.Font;

namespace RaldaLia
{
    internal static partial class OtbPhoneApp
    {
        /// <summary>
        /// Draws the thread list in a fixed panel: background, top and bottom edge lines, a header
        /// with the player's handle, a footer of key hints, then one row per thread. Rows start at
        /// index 0 with no scroll offset, so only the first maxRows threads appear. The row whose
        /// index equals dmListSelectedIdx gets a lighter fill and a left accent bar.
        /// </summary>
        private static void RenderTwitterDMListLegacy(System.Collections.Generic.List<OtbTwitterFeed.DmThreadInfo> threads)
        {
            try
            {
                // Drawing is in painter's order, so the full background comes first and every
                // later rectangle and text lands on top of it.
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, V3_W, V3_H, Color.FromArgb(255, 0, 0, 0));
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, 580, 2, Color.FromArgb(255, V4_AY, V4_AY, V4_AY));
                DrawRect(V3_ANCHOR_X, 978, 580, 2, Color.FromArgb(255, V4_AY, V4_AY, V4_AY));

                // The header height also sets where the list begins, through listTop below.
                int headerH = 72;
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, 580, headerH, Color.FromArgb(255, 0, 0, 0));
                DrawText("Messages", 1322, 78, 0.82f, Color.White, Font.ChaletComprimeCologne, Alignment.Left);
                // A null handle draws as an empty string instead of failing the whole frame.
                DrawText(OtbTwitterFeed.PlayerHandle ?? "", 1858, 92, 0.26f, Color.FromArgb(255, 130, 145, 165), Font.ChaletComprimeCologne, Alignment.Right);
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y + headerH, 580, 1, Color.FromArgb(255, 45, 45, MAX_MESSAGES_PER_THREAD));

                int footerH = 36;
                // The footer sits against the bottom line at 980, so a 36-pixel footer starts at
                // 944.
                int footerY = 980 - footerH;
                DrawRect(V3_ANCHOR_X, footerY, 580, footerH, Color.FromArgb(255, 0, 0, 0));
                DrawRect(V3_ANCHOR_X, footerY, 580, 1, Color.FromArgb(255, 45, 45, MAX_MESSAGES_PER_THREAD));
                DrawText("UP/DOWN move   ·   ENTER open   ·   ESC back", 1590, footerY + 9, 0.26f, Color.FromArgb(255, 180, 195, 210), Font.ChaletComprimeCologne, Alignment.Center);

                // A null list and an empty list both count as zero threads; the early return after
                // the placeholder text skips the row loop.
                int n = threads?.Count ?? 0;
                if (n == 0)
                {
                    DrawText("no messages", 1590, 340, 0.56f, Color.FromArgb(255, 150, 160, 175), Font.ChaletComprimeCologne, Alignment.Center);
                    DrawText("reply to a tweet or wait for opps to slide.", 1590, 380, 0.28f, Color.FromArgb(255, 100, V4_ROW_H, 125), Font.ChaletComprimeCologne, Alignment.Center);
                    return;
                }

                int rowH = 80;
                int listTop = V3_ANCHOR_Y + headerH + 4;
                int listBottom = footerY - 4;
                // Integer division drops a partial row, so a row is drawn only if it fits fully
                // between header and footer.
                int maxRows = (listBottom - listTop) / rowH;

                // Math.Min keeps i below both the thread count and the visible row count, so
                // threads[i] stays in range.
                for (int i = 0; i < Math.Min(n, maxRows); i++)
                {
                    var t = threads[i];
                    bool sel = i == dmListSelectedIdx;
                    // Rows stack in fixed 80-pixel steps; for example, the third row (i = 2)
                    // starts at listTop + 160.
                    int y = listTop + i * rowH;
                    int rx = V3_ANCHOR_X, rw = 580;
                    Color rowC = sel ? Color.FromArgb(255, 22, V4_AY, 42) : Color.FromArgb(255, 0, 0, 0);
                    DrawRect(rx, y, rw, rowH, rowC);
                    if (sel) DrawRect(rx, y, 6, rowH, Color.FromArgb(255, 31, 224, 168));
                    DrawRect(rx + 22, y + rowH - 1, rw - 44, 1, Color.FromArgb(255, 35, 38, 45));

                    int avR = 48;
                    int avX = rx + 22;
                    // Centres the 48-pixel avatar square vertically in the row: (80 - 48) / 2 = 16
                    // pixels below the row top.
                    int avY = y + (rowH - avR) / 2;
                    // Hostile threads get one fixed colour; all others take HashAvatarColor of
                    // their handle.
                    Color avC = t.Hostile ? Color.FromArgb(255, 230, V3_ANCHOR_Y, 80) : HashAvatarColor(t.Handle);
                    DrawRect(avX, avY, avR, avR, avC);

                    string letter = "?";
                    try
                    {
                        // Prefers the display name and falls back to the handle; a leading "@" is
                        // dropped, so "@bob" shows "B". The local catch leaves "?" instead of
                        // aborting the list.
                        string display = t.Name ?? t.Handle ?? "?";
                        if (display.StartsWith("@")) display = display.Substring(1);
                        if (display.Length > 0) letter = display.Substring(0, 1).ToUpperInvariant();
                    }
                    catch { }
                    // Picks black text on light avatars: channels 230, 200 and 150 sum to 580,
                    // which is above 550, so the letter is black; darker colours get white.
                    bool light = (avC.R + avC.G + avC.B) > 550;
                    DrawText(letter, avX + avR / 2, avY + 7, 0.54f, light ? Color.Black : Color.White, Font.ChaletComprimeCologne, Alignment.Center);

                    int col = avX + avR + 14;
                    string contentName = t.Name ?? t.Handle ?? "";
                    Color nameCol = sel ? Color.White : Color.FromArgb(255, 235, 240, 248);
                    DrawText(contentName, col, y + 12, 0.38f, nameCol, Font.ChaletComprimeCologne, Alignment.Left);
                    // Clamped at zero, so a thread time ahead of Game.GameTime shows no elapsed
                    // time instead of a negative value.
                    int rel = Math.Max(0, Game.GameTime - t.LastTime);
                    DrawText(FormatGameTimeRelative(rel), rx + rw - 22 - 24, y + 14, 0.24f, Color.FromArgb(255, 130, 145, 165), Font.ChaletComprimeCologne, Alignment.Right);
                    string last = t.LastBody ?? "";
                    // Previews longer than 58 characters are cut to 58 plus "...", so a
                    // 70-character message shows as 61 characters.
                    if (last.Length > 58) last = last.Substring(0, 58) + "...";
                    DrawText(last, col, y + 40, 0.28f, Color.FromArgb(255, 150, 165, 185), Font.ChaletComprimeCologne, Alignment.Left);

                    // Unread threads get a 10-pixel square at the right of the preview line; the
                    // unread count itself is not drawn.
                    if (t.Unread > 0)
                    {
                        int badgeX = rx + rw - 22 - 12;
                        int badgeY = y + 42;
                        DrawRect(badgeX, badgeY, 10, 10, Color.FromArgb(255, V4_AY, 130, 240));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws the open conversation in the V4 layout: a top bar with back text, avatar and name,
        /// then messages stacked upward from just above the input bar, then a static input bar.
        /// Messages are walked from the last list entry backward, so the newest sits lowest and
        /// older ones are dropped once they would cross contentTop.
        /// </summary>
        private static void RenderTwitterDMChat()
        {
            try
            {
                V4R(0, 0, V4_W, V4_H, V4_Bg);

                // The thread is fetched again on every call for whatever activeDmHandle currently
                // names.
                var thread = OtbTwitterFeed.GetDmThread(activeDmHandle);
                string displayName = activeDmHandle ?? "";
                // The first message supplies the thread's display name; with no messages, the raw
                // handle is shown.
                if (thread.Count > 0) displayName = thread[0].ThreadName ?? activeDmHandle; // use thread's display name
                string avLetter = displayName.Length > 0 ? displayName.Substring(0, 1).ToUpperInvariant() : "?";

                // TopNav
                V4R(0, 0, V4_W, V4_TOP_H, V4_Bg);
                V4R(0, V4_TOP_H, V4_W, 1, V4_Hair);
                V4T("< Back", 22, 20, 0.30f, V4_Teal, Alignment.Left);
                V4R(528, 14, 44, 44, HashAvatarColor(activeDmHandle));
                V4T(avLetter, 550, 22, 0.46f, V4_Bg, Alignment.Center);
                V4T(displayName, 580, 16, 0.28f, V4_Fg, Alignment.Left);
                V4T("online  " + activeDmHandle, 580, 36, 0.20f, V4_Teal, Alignment.Left);

                // Bubbles fill the band from 104 down to 956, which is eight pixels above the
                // input bar at 964.
                int contentTop = 56 + 48;
                int inputTop = 964;
                int contentBottom = inputTop - 8;

                if (thread.Count == 0)
                {
                    V4T("Start the conversation.", 550, contentTop + 100, 0.40f, V4_Fg2, Alignment.Center);
                    V4T("Press T to message " + displayName, 550, contentTop + 150, 0.26f, V4_Fg3, Alignment.Center);
                }
                else
                {
                    // yCursor holds the top of the bubble just placed and moves up as each older
                    // one is added.
                    int yCursor = contentBottom;
                    for (int i = thread.Count - 1; i >= 0; i--)
                    {
                        var msg = thread[i];
                        if (msg == null) continue;
                        bool fromPlayer = msg.FromPlayer;
                        string body = msg.Body ?? "";
                        // Bodies are capped at 280 characters, which also caps the computed bubble
                        // height.
                        if (body.Length > 280) body = body.Substring(0, 280);

                        // The width grows by 7 pixels per character; the growth is capped at 380
                        // and the total at 440.
                        int msgW = Math.Min(440, V3_ANCHOR_Y + Math.Min(380, body.Length * 7));
                        int charCap = 36;
                        // The line count assumes 36 characters per line: an 80-character body
                        // gives ceil(80 / 36) = 3 lines and msgH = 22 + 3 * 22 = 88, and the
                        // cursor then moves up 94 including the 6-pixel gap.
                        int lines = Math.Max(1, (int)Math.Ceiling((double)body.Length / charCap));
                        int lineH = 22;
                        int msgH = 22 + lines * lineH;
                        yCursor -= msgH + 6;
                        // Breaking here rather than skipping means every older message is left out
                        // too, once one no longer fits.
                        if (yCursor < contentTop) break;

                        // Player messages hug the right edge at 1084, and incoming ones start at x
                        // = 16.
                        int mx = fromPlayer ? (1084 - msgW) : 16;
                        Color bg = fromPlayer ? V4_Out : V4_Card;
                        V4R(mx, yCursor, msgW, msgH, bg);

                        string remaining = body;
                        int li = 0;
                        // This is a greedy word wrap of at most four segments; any text after the
                        // fourth segment is not drawn.
                        while (remaining.Length > 0 && li < 4)
                        {
                            string seg;
                            if (remaining.Length <= charCap) { seg = remaining; remaining = ""; }
                            else
                            {
                                // LastIndexOf searches backward from index 35 over 36 characters,
                                // finding the last space among the first 36. A result of -1 (no
                                // space) or a space before index 14 falls back to a hard cut at
                                // 36, so no line is left very short.
                                int breakAt = remaining.LastIndexOf(' ', charCap - 1, charCap);
                                if (breakAt < 14) breakAt = charCap;
                                seg = remaining.Substring(0, breakAt);
                                // Trim drops the space at the break, so the next segment does not
                                // start with it.
                                remaining = remaining.Substring(breakAt).Trim();
                            }
                            // Each segment sits 22 pixels below the previous one, matching the
                            // lineH used in the height.
                            V4T(seg, mx + 12, yCursor + 8 + li * lineH, 0.30f, V4_Fg, Alignment.Left);
                            li++;
                        }

                        // Same clamp as in the list, so a future timestamp shows as zero elapsed.
                        int relT = Math.Max(0, Game.GameTime - msg.CreatedAtGameTime);
                        // Player messages add a double check whose colour reflects msg.Read;
                        // incoming messages show only the time.
                        V4T(FormatGameTimeRelative(relT) + (fromPlayer ? "  ✓✓" : ""),
                            mx + msgW - 8, yCursor + msgH - 18, 0.20f,
                            fromPlayer ? (msg.Read ? V4_Blue : Color.FromArgb(180, 245, 247, 252)) : V4_Fg3, Alignment.Right);
                    }
                }

                // Input bar
                V4R(0, inputTop, V4_W, 56, V4_Card);
                // The input bar only draws a placeholder and key hints; no input is read in this
                // method.
                V4R(0, inputTop, V4_W, 1, V4_Hair);
                V4R(16, inputTop + 10, V4_H, 36, V4_Bg);
                V4T("Message " + displayName + "...", 28, inputTop + 18, 0.26f, V4_Fg3, Alignment.Left);
                V4R(1044, inputTop + 10, 22, 22, V4_Hair);
                V4T("T", 1055, inputTop + 12, 0.26f, V4_Fg, Alignment.Center);
                V4R(1050, inputTop + 10, 36, 36, V4_Teal);
                V4T(">", 1068, inputTop + 14, 0.36f, V4_Bg, Alignment.Center);
            }
            catch { }
        }

        /// <summary>
        /// Draws the open conversation in the V3 layout: status bar, a header with back glyph,
        /// avatar, name and a fixed "online" label, a "TODAY · NOW" chip, bubbles stacked upward
        /// from above the input bar at 800, then the input bar and the tab bar with the unread DM
        /// count. It uses the same newest-at-bottom walk as RenderTwitterDMChat, but with 20-pixel
        /// lines, up to five wrapped segments, and hairline borders on incoming bubbles.
        /// </summary>
        private static void RenderDMChatV3Layout()
        {
            try
            {
                // The status bar is drawn first so the header and feed paint over the same
                // surface.
                V3_StatusBar();
                var thread = OtbTwitterFeed.GetDmThread(activeDmHandle);
                string displayName = activeDmHandle ?? "";
                string handle = activeDmHandle ?? "";
                if (thread.Count > 0) displayName = thread[0].ThreadName ?? activeDmHandle;

                V3_Rect(0, 87, 580, 1, V3_Hairline);
                V3_Text("‹", 26, 46, 0.5f, V3_Fg, Alignment.Center);
                string avLetter = displayName.Length > 0 ? displayName.Substring(0, 1).ToUpperInvariant() : "?";
                // The avatar colour is computed once and reused by the larger empty-state avatar
                // further down.
                Color avC = HashAvatarColor(handle);
                V3_Rect(46, 42, 44, 44, avC);
                V3_Text(avLetter, 68, 47, 0.45f, V3_Bg, Alignment.Center);
                // This small teal square beside the avatar goes with the constant "online" text;
                // no presence is looked up.
                V3_Rect(82, 78, 10, 10, V3_Teal);
                V3_Text(displayName, 102, 46, 0.32f, V3_Fg, Alignment.Left);
                V3_Text("online", 102, 70, 0.22f, V3_Teal, Alignment.Left);
                V3_Rect(490, 42, CD_STATUS_H, CD_STATUS_H, V3_Panel);
                V3_Text("☎", 506, 46, 0.32f, V3_Fg2, Alignment.Center);
                V3_Rect(526, 42, CD_STATUS_H, CD_STATUS_H, V3_Panel);
                V3_Text("⋯", 542, 46, 0.36f, V3_Fg2, Alignment.Center);
                V3_Rect(232, 104, 116, 22, V3_Panel);
                V3_Text("TODAY · NOW", 290, 108, 0.20f, V3_Fg3, Alignment.Center);

                // Bubbles fill from 792 up to 132, and the first one that would start above 132
                // ends the loop.
                int contentTop = 132;
                int inputTop = 800;
                int contentBottom = inputTop - 8;
                int yCursor = contentBottom;

                int n = thread.Count;
                for (int i = n - 1; i >= 0; i--)
                {
                    var msg = thread[i];
                    if (msg == null) continue;
                    bool fromPlayer = msg.FromPlayer;
                    string body = msg.Body ?? "";
                    if (body.Length > 280) body = body.Substring(0, 280);
                    int charCap = 36;
                    int lines = Math.Max(1, (int)Math.Ceiling((double)body.Length / charCap));
                    // With 20-pixel lines, a 100-character body gives ceil(100 / 36) = 3 lines and
                    // msgH = 84, and the cursor moves up 88.
                    int msgH = 24 + lines * 20;
                    // The width is an 80-pixel base plus 7 per character: 20 characters give 220,
                    // while 100 characters give 80 + 380 = 460, capped to 450.
                    int msgW = Math.Min(450, 80 + Math.Min(380, body.Length * 7));
                    yCursor -= msgH + 4;
                    if (yCursor < contentTop) break;

                    int mx = fromPlayer ? (566 - msgW) : 14;
                    if (fromPlayer) { V3_Rect(mx, yCursor, msgW, msgH, V3_Out); }
                    else { V3_Rect(mx, yCursor, msgW, msgH, V3_Panel2); V3_Rect(mx, yCursor, msgW, 1, V3_Hairline); V3_Rect(mx, yCursor + msgH - 1, msgW, 1, V3_Hairline); V3_Rect(mx, yCursor, 1, msgH, V3_Hairline); V3_Rect(mx + msgW - 1, yCursor, 1, msgH, V3_Hairline); }

                    string remaining = body;
                    int li = 0;
                    // Up to five segments are drawn, and the split rule matches the V4 view except
                    // that a space before index 16 forces the hard cut at 36.
                    while (remaining.Length > 0 && li < 5)
                    {
                        string seg;
                        if (remaining.Length <= charCap) { seg = remaining; remaining = ""; }
                        else { int breakAt = remaining.LastIndexOf(' ', charCap - 1, charCap); if (breakAt < 16) breakAt = charCap; seg = remaining.Substring(0, breakAt); remaining = remaining.Substring(breakAt).Trim(); }
                        // Player text uses V3_OutText so it stands out against the V3_Out fill.
                        V3_Text(seg, mx + 14, yCursor + 10 + li * 20, 0.28f, fromPlayer ? V3_OutText : V3_Fg, Alignment.Left);
                        li++;
                    }

                    int rel = Math.Max(0, Game.GameTime - msg.CreatedAtGameTime);
                    string ts = FormatGameTimeRelative(rel);
                    // Player bubbles show the time and then a double check that turns V3_ReadCheck
                    // once read; incoming bubbles show only the time.
                    if (fromPlayer)
                    {
                        V3_Text(ts, mx + msgW - 46, yCursor + msgH - 18, 0.20f, V3_Alpha(V3_OutText, 166), Alignment.Left);
                        V3_Text("✓✓", mx + msgW - 20, yCursor + msgH - 18, 0.20f, msg.Read ? V3_ReadCheck : V3_Alpha(V3_OutText, 166), Alignment.Left);
                    }
                    else
                    {
                        V3_Text(ts, mx + msgW - V4_AY, yCursor + msgH - 18, 0.20f, V3_Fg3, Alignment.Left);
                    }
                }

                // The empty state comes after the loop, which draws nothing when n is zero, and
                // shows a 96-pixel avatar with the name.
                if (n == 0)
                {
                    V3_Rect(242, 320, 96, 96, avC);
                    V3_Text(avLetter, 290, 348, 1.0f, V3_Bg, Alignment.Center);
                    V3_Text(displayName, 290, 432, 0.40f, V3_Fg, Alignment.Center);
                    V3_Text("Start the conversation. Press T to type.", 290, 472, 0.24f, V3_Fg2, Alignment.Center);
                }

                // The input bar is purely visual: a bordered pill, a "T" key hint and icon
                // buttons, with nothing here reading input.
                V3_Rect(0, inputTop, 580, 56, V3_Bg);
                V3_Rect(0, inputTop, 580, 1, V3_Hairline);
                V3_Rect(14, inputTop + 10, 36, 36, V3_Panel);
                V3_Text("+", CD_STATUS_H, inputTop + 14, 0.40f, V3_Fg2, Alignment.Center);
                V3_Rect(58, inputTop + 10, 416, 36, V3_Panel);
                V3_Rect(58, inputTop + 10, 416, 1, V3_Hairline);
                V3_Rect(58, inputTop + 45, 416, 1, V3_Hairline);
                V3_Rect(58, inputTop + 10, 1, 36, V3_Hairline);
                V3_Rect(473, inputTop + 10, 1, 36, V3_Hairline);
                V3_Text("Message " + displayName + "...", 72, inputTop + 20, 0.24f, V3_Fg3, Alignment.Left);
                V3_Rect(444, inputTop + 18, 22, 20, V3_Panel3);
                V3_Text("T", 455, inputTop + 20, 0.22f, V3_Fg, Alignment.Center);
                V3_Rect(482, inputTop + 10, 36, 36, V3_Panel);
                V3_Text("⌘", 500, inputTop + 14, 0.36f, V3_Fg2, Alignment.Center);
                V3_Rect(530, inputTop + 10, 36, 36, V3_Teal);
                V3_Text("▶", 548, inputTop + 15, 0.34f, V3_Bg, Alignment.Center);

                // The tab bar marks "chats" as active and passes OtbTwitterFeed.UnreadDmCount; the
                // other three counts are zero.
                V3_TabBar("chats", OtbTwitterFeed.UnreadDmCount, 0, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Draws the open conversation in the ColorDeck layout as a 580 by 920 panel whose left
        /// edge is x = 1920 - 580 - 40 = 1300. The drawing order is status bar, thread header, a
        /// message feed laid out upward from above the input bar, the input bar, then the tab bar.
        /// Bubble text is cut into at most three lines, and the third ends in "..." when it
        /// overflows.
        /// </summary>
        private static void RenderDMChatColorDeck()
        {
            try
            {
                int w = 580, h = 920;
                int x = 1920 - w - 40, y = V3_ANCHOR_Y;
                DrawRect(x, y, w, h, CD_Bg);
                CD_DrawStatusBar(x, y, w);

                // === THREAD HEADER ===
                var thread = OtbTwitterFeed.GetDmThread(activeDmHandle);
                string displayName = activeDmHandle ?? "";
                string handle = activeDmHandle ?? "";
                if (thread.Count > 0) displayName = thread[0].ThreadName ?? activeDmHandle;
                // Presence is a fixed string; no online state is queried.
                string presence = "online";
                // The header height reuses TAB_BAR_H, and the header starts right below the status
                // bar.
                int headerH = TAB_BAR_H;
                int headerY = y + CD_STATUS_H;
                DrawRect(x, headerY, w, headerH, CD_Panel);
                DrawRect(x, headerY + headerH, w, 1, CD_Hairline);
                DrawText("‹", x + 20, headerY + 14, 0.6f, CD_Fg2, Font.ChaletComprimeCologne, Alignment.Left);

                // Avatar 44x44 circle
                Color avC = HashAvatarColor(handle);
                int avR = 44;
                // The avatar is centred on the header's vertical midpoint. Its letter is the
                // display name's first character uppercased, without the "@" stripping done in the
                // legacy views.
                CD_DrawAvatar(x + 56, headerY + headerH / 2, avR, displayName.Length > 0 ? displayName.Substring(0, 1).ToUpperInvariant() : "?", avC, true, false);

                // Display name + presence — single-line only
                DrawText(displayName, x + V4_TOP_H, headerY + 14, 0.38f, CD_Fg, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText(presence, x + V4_TOP_H, headerY + 36, 0.24f, CD_Teal, Font.ChaletComprimeCologne, Alignment.Left);

                // Action icons
                int actX = x + w - 22;
                DrawText("⋯", actX, headerY + 16, 0.42f, CD_Fg2, Font.ChaletComprimeCologne, Alignment.Right);
                DrawText("☏", actX - V4_AY, headerY + 16, 0.34f, CD_Fg2, Font.ChaletComprimeCologne, Alignment.Right);

                // === MESSAGE FEED ===
                int feedTop = headerY + headerH + 8;
                // Reserved bottom: input bar above the tab bar.
                int inputH = 56;
                // The feed's lower limit leaves room for the tab bar, the 56-pixel input bar and
                // an 8-pixel gap.
                int inputY = y + h - TAB_BAR_H - inputH - 8;

                var msgs = thread;
                int n = msgs.Count;
                if (n == 0)
                {
                    DrawText("Start the conversation.", x + w / 2, feedTop + 80, 0.4f, CD_Fg2, Font.ChaletComprimeCologne, Alignment.Center);
                    DrawText("press T", x + w / 2, feedTop + 120, 0.28f, CD_Fg3, Font.ChaletComprimeCologne, Alignment.Center);
                }
                else
                {
                    // Render bottom-up to keep newest visible.
                    int bubbleBottom = inputY - 8;
                    // The loop stops once the running bottom reaches the feed top, and the check
                    // after the subtraction also stops a bubble that would cross it.
                    for (int i = n - 1; i >= 0 && bubbleBottom > feedTop; i--)
                    {
                        var msg = msgs[i];
                        if (msg == null) continue;
                        bool fromPlayer = msg.FromPlayer;
                        string body = msg.Body ?? "";
                        if (body.Length > 280) body = body.Substring(0, 280);

                        int charCap = 36;
                        // The width grows 7 pixels per character over an 80-pixel base, with the
                        // growth capped at 380 and the total capped at w - V3_ANCHOR_Y.
                        int bubbleW = Math.Min(w - V3_ANCHOR_Y, 80 + Math.Min(380, body.Length * 7));
                        int lines = Math.Max(1, (int)Math.Ceiling((double)body.Length / charCap));
                        // The height counts every 36-character line even though at most three are
                        // drawn; a 100-character body gives 3 lines and 18 + 66 + 14 = 98 pixels.
                        int bubbleH = 18 + lines * 22 + 14;

                        bubbleBottom -= bubbleH + 4;
                        if (bubbleBottom < feedTop) break;

                        // Player bubbles sit 22 pixels in from the panel's right edge, and
                        // incoming ones 22 pixels in from its left.
                        int bubbleX = fromPlayer ? (x + w - 22 - bubbleW) : (x + 22);
                        Color bgc = fromPlayer ? CD_Out : CD_Panel2;
                        DrawRect(bubbleX, bubbleBottom, bubbleW, bubbleH, bgc);
                        // Border 1px hairline
                        DrawRect(bubbleX, bubbleBottom, bubbleW, 1, fromPlayer ? Color.FromArgb(V3_ANCHOR_Y, 255, 255, 255) : CD_HairlineHard);
                        DrawRect(bubbleX, bubbleBottom + bubbleH - 1, bubbleW, 1, fromPlayer ? CD_OutDeep : CD_Bg);

                        // Wrap text into up to 3 lines.
                        string line1 = body, line2 = "", line3 = "";
                        if (body.Length > charCap)
                        {
                            int breakAt = body.LastIndexOf(' ', Math.Min(charCap, body.Length - 1), charCap);
                            if (breakAt < 16) breakAt = charCap;
                            line1 = body.Substring(0, breakAt);
                            string rest = body.Substring(breakAt).Trim();
                            if (rest.Length > charCap)
                            {
                                int breakAt2 = rest.LastIndexOf(' ', Math.Min(charCap, rest.Length - 1), charCap);
                                if (breakAt2 < 16) breakAt2 = charCap;
                                line2 = rest.Substring(0, breakAt2);
                                line3 = rest.Substring(breakAt2).Trim();
                                // The third line is clipped to 33 characters plus "...", so it
                                // never exceeds 36.
                                if (line3.Length > charCap - 3) line3 = line3.Substring(0, charCap - 3) + "...";
                            }
                            else line2 = rest;
                        }

                        // Body text
                        DrawText(line1, bubbleX + 12, bubbleBottom + 8, 0.28f, Color.White, Font.ChaletComprimeCologne, Alignment.Left);
                        if (line2.Length > 0) DrawText(line2, bubbleX + 12, bubbleBottom + V4_AY, 0.28f, Color.White, Font.ChaletComprimeCologne, Alignment.Left);
                        // The third line sits at 52, two 22-pixel steps below the first line at 8,
                        // matching the per-line height in bubbleH.
                        if (line3.Length > 0) DrawText(line3, bubbleX + 12, bubbleBottom + 52, 0.28f, Color.White, Font.ChaletComprimeCologne, Alignment.Left);

                        // Timestamp + check
                        int rel = Math.Max(0, Game.GameTime - msg.CreatedAtGameTime);
                        string ts = FormatGameTimeRelative(rel);
                        // The time is right-aligned 12 pixels inside the bubble's right edge, near
                        // its bottom.
                        DrawText(ts, bubbleX + bubbleW - 12, bubbleBottom + bubbleH - 16, 0.20f, fromPlayer ? Color.FromArgb(180, 235, 247, 240) : CD_Fg3, Font.ChaletComprimeCologne, Alignment.Right);

                        // Read checks at bottom-right of player messages.
                        if (fromPlayer)
                        {
                            // Read state is drawn as two 2-by-6 bars, 4 pixels apart, bright when
                            // msg.Read is set and faded otherwise.
                            int checkX = bubbleX + bubbleW - CD_STATUS_H;
                            int checkY = bubbleBottom + bubbleH - 14;
                            DrawRect(checkX, checkY, 2, 6, msg.Read ? Color.FromArgb(255, 103, 226, 255) : Color.FromArgb(150, 235, 247, 240));
                            DrawRect(checkX + 4, checkY, 2, 6, msg.Read ? Color.FromArgb(255, 103, 226, 255) : Color.FromArgb(150, 235, 247, 240));
                        }
                    }
                }

                // === INPUT BAR ===
                int inBarH = 56;
                // The input bar is drawn after the feed, just above the tab bar, and only shows
                // hints and buttons.
                int inBarY = y + h - TAB_BAR_H - inBarH - 6;
                int inBarTop = inBarY;
                DrawRect(x, inBarTop, w, inBarH, CD_Panel);
                DrawRect(x, inBarTop, w, 1, CD_Hairline);
                DrawText("+", x + 24, inBarTop + 14, 0.44f, CD_Fg2, Font.ChaletComprimeCologne, Alignment.Center);

                // Pill input
                int pillX = x + 48;
                int pillW = w - 130;
                // The pill top works out to inBarTop + 10, leaving 10 pixels above and below its
                // 36-pixel height inside the 56-pixel bar.
                DrawRect(pillX, inBarTop + 42 - 32, pillW, 36, CD_Panel2);
                DrawText("Message " + displayName + "...", pillX + 16, inBarTop + 18, 0.26f, CD_Fg3, Font.ChaletComprimeCologne, Alignment.Left);

                // T key hint in pill right
                DrawRect(pillX + pillW - V4_AY, inBarTop + 17, 20, 22, CD_Panel3);
                DrawText("T", pillX + pillW - 20, inBarTop + 18, 0.28f, CD_Fg, Font.ChaletComprimeCologne, Alignment.Center);

                // Send button 36x36 Teal right edge
                int sendX = x + w - MAX_MESSAGES_PER_THREAD;
                DrawRect(sendX, inBarTop + 10, 36, 36, CD_Teal);
                DrawText("▶", sendX + 18, inBarTop + 14, 0.36f, Color.FromArgb(255, 6, 8, 14), Font.ChaletComprimeCologne, Alignment.Center);

                // === BOTTOM TAB BAR ===
                DrawTabBar(x, y, w, h, "chats", OtbTwitterFeed.UnreadDmCount, 0, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Draws the open conversation in the legacy layout with scrolling. It first measures every
        /// bubble, then either bottom-aligns the whole thread when it fits or places it by
        /// dmChatScrollOffset, and finally draws only the bubbles that overlap the visible list.
        /// Unlike the other conversation views, it walks messages oldest first, from top to bottom.
        /// </summary>
        private static void RenderTwitterDMChatLegacy()
        {
            try
            {
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, V3_W, V3_H, Color.FromArgb(255, 0, 0, 0));
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, 580, 2, Color.FromArgb(255, V4_AY, V4_AY, V4_AY));
                DrawRect(V3_ANCHOR_X, 978, 580, 2, Color.FromArgb(255, V4_AY, V4_AY, V4_AY));

                // The header is 80 pixels tall, and the list starts 14 pixels below it.
                int headerH = 80;
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, 580, headerH, Color.FromArgb(255, 18, 18, 22));
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y + headerH, 580, 1, Color.FromArgb(255, 45, 45, MAX_MESSAGES_PER_THREAD));

                var thread = OtbTwitterFeed.GetDmThread(activeDmHandle);
                string displayName = activeDmHandle ?? "";
                string handle = activeDmHandle ?? "";
                if (thread.Count > 0) displayName = thread[0].ThreadName ?? activeDmHandle;

                DrawText("◀", 1318, 84, 0.62f, Color.FromArgb(255, 100, 180, 240), Font.ChaletComprimeCologne, Alignment.Left);

                int avSize = 36;
                // The avatar square is centred on x = 1590, the same centre line the title texts
                // use, so it starts at 1590 - 18 = 1572.
                int avX = 1590 - avSize / 2;
                int avY = 66;
                Color avC = HashAvatarColor(handle);
                DrawRect(avX, avY, avSize, avSize, avC);

                string letter = "?";
                try
                {
                    // As in the thread list, a leading "@" is dropped before the initial is taken,
                    // and the inner catch leaves "?" on failure.
                    string display = displayName ?? "?";
                    if (display.StartsWith("@")) display = display.Substring(1);
                    if (display.Length > 0) letter = display.Substring(0, 1).ToUpperInvariant();
                }
                catch { }
                // This is the same brightness test as in the list: a channel sum above 550 draws a
                // black initial.
                bool light = (avC.R + avC.G + avC.B) > 550;
                DrawText(letter, avX + avSize / 2, avY + 4, 0.46f, light ? Color.Black : Color.White, Font.ChaletComprimeCologne, Alignment.Center);
                DrawText(displayName, 1590, 106, 0.36f, Color.White, Font.ChaletComprimeCologne, Alignment.Center);
                DrawText(handle, 1590, 124, 0.22f, Color.FromArgb(255, 130, 145, 165), Font.ChaletComprimeCologne, Alignment.Center);

                int footerH = 38;
                // The footer spans 942 to 980.
                int footerY = 980 - footerH;
                DrawRect(V3_ANCHOR_X, footerY, 580, footerH, Color.FromArgb(255, 18, 18, 22));
                DrawRect(V3_ANCHOR_X, footerY, 580, 1, Color.FromArgb(255, 45, 45, MAX_MESSAGES_PER_THREAD));
                DrawText("T reply   ·   UP/DOWN scroll   ·   ESC back", 1590, footerY + 10, 0.26f, Color.FromArgb(255, 180, 195, 210), Font.ChaletComprimeCologne, Alignment.Center);

                int listTop = V3_ANCHOR_Y + headerH + 14;
                int listBottom = footerY - 8;
                // listH is the visible height, and it decides between bottom alignment and
                // scrolling.
                int listH = listBottom - listTop;

                int n = thread.Count;
                // An empty thread shows a prompt and returns before any layout work.
                if (n == 0)
                {
                    DrawText("no messages yet", 1590, listTop + 80, 0.46f, Color.FromArgb(255, 150, 160, 175), Font.ChaletComprimeCologne, Alignment.Center);
                    DrawText("press T to start the thread.", 1590, listTop + 120, 0.28f, Color.FromArgb(255, 100, V4_ROW_H, 125), Font.ChaletComprimeCologne, Alignment.Center);
                    return;
                }

                // Measure every bubble first so the thread can be bottom-aligned or scrolled.
                var laidOut = new List<(OtbTwitterFeed.DirectMessage Msg, int Height)>();
                // This is the widest a bubble can be; at 7 pixels per character it gives a wrap
                // width of 494 / 7 = 70 characters.
                int maxBubbleW = 494;
                foreach (var msg in thread)
                {
                    if (msg == null) continue;
                    string body = msg.Body ?? "";
                    int lines = Math.Max(1, (int)Math.Ceiling(body.Length / 50d));
                    // The estimate assumes 50 characters per line and clamps the result between 56
                    // and 160. An empty body gives 60, 120 characters give 3 lines and 38 + 66 =
                    // 104, and 300 characters give 6 lines and 170, clamped to 160.
                    int bubbleH = 18 + lines * 22 + 20;
                    if (bubbleH < 56) bubbleH = 56;
                    if (bubbleH > 160) bubbleH = 160;
                    laidOut.Add((msg, bubbleH));
                }

                int totalH = 0;
                // Each bubble takes its height plus a 6-pixel gap, which matches the cursor step
                // in the drawing loop.
                foreach (var item in laidOut) totalH += item.Height + 6;
                int startY;
                // A thread that fits is pushed down so its last bubble ends at listBottom. An
                // overflowing one starts higher by V4_AY pixels per dmChatScrollOffset step.
                if (totalH < listH) startY = listBottom - totalH;
                else startY = listTop - dmChatScrollOffset * V4_AY;
                // This bounds scrolling so the last bubble never rises above listBottom: with
                // listH 700 and totalH 900, startY cannot go below listTop - 200. For a thread
                // that fits, the bound equals listBottom - totalH, so it changes nothing.
                if (startY < listTop - (totalH - listH)) startY = listTop - (totalH - listH);

                int cursorY = startY;
                foreach (var item in laidOut)
                {
                    var msg = item.Msg;
                    int bubbleH = item.Height;
                    // Bubbles wholly above the list are skipped but still advance the cursor, so
                    // later ones keep their measured positions.
                    if (cursorY + bubbleH < listTop)
                    {
                        cursorY += bubbleH + 6;
                        continue;
                    }
                    // Once the cursor passes listBottom, every remaining bubble lies below the
                    // view, so the loop ends.
                    if (cursorY > listBottom) break;

                    bool fromPlayer = msg.FromPlayer;
                    // The width grows 7 pixels per character over V4_TOP_H, with the growth capped
                    // at 380 and the total at maxBubbleW.
                    int bubbleW = Math.Min(maxBubbleW, V4_TOP_H + Math.Min(380, (msg.Body?.Length ?? 0) * 7));
                    int bubbleX = fromPlayer ? 1862 - bubbleW : 1318;
                    // A translucent black rectangle, offset 2 right and 3 down, is drawn first as
                    // a shadow. Fills are bubbleH - 18 tall, leaving the bottom 18 pixels for the
                    // timestamp below the bubble.
                    DrawRect(bubbleX + 2, cursorY + 3, bubbleW, bubbleH - 18, Color.FromArgb(160, 0, 0, 0));
                    Color bg = fromPlayer ? Color.FromArgb(255, 22, 133, 89) : Color.FromArgb(255, 27, 33, 48);
                    DrawRect(bubbleX, cursorY, bubbleW, bubbleH - 18, bg);
                    DrawRect(bubbleX, cursorY, bubbleW, 1, fromPlayer ? Color.FromArgb(255, 31, 168, V4_ROW_H) : Color.FromArgb(255, 42, MAX_MESSAGES_PER_THREAD, 74));
                    DrawRect(bubbleX, cursorY + bubbleH - 19, bubbleW, 1, fromPlayer ? Color.FromArgb(255, 15, 100, 67) : Color.FromArgb(255, 16, 20, V4_AY));

                    string body = msg.Body ?? "";
                    // The wrap width follows the bubble width at 7 pixels per character, so a
                    // 300-pixel bubble wraps at 42. A space before index 20 is ignored in favour
                    // of a hard cut.
                    int charCap = bubbleW / 7;
                    string line1 = body, line2 = "", line3 = "";
                    if (body.Length > charCap)
                    {
                        int breakAt = body.LastIndexOf(' ', Math.Min(charCap, body.Length - 1), charCap);
                        if (breakAt < 20) breakAt = charCap;
                        line1 = body.Substring(0, breakAt);
                        string rest = body.Substring(breakAt).Trim();
                        if (rest.Length > charCap)
                        {
                            int breakAt2 = rest.LastIndexOf(' ', Math.Min(charCap, rest.Length - 1), charCap);
                            if (breakAt2 < 20) breakAt2 = charCap;
                            line2 = rest.Substring(0, breakAt2);
                            line3 = rest.Substring(breakAt2).Trim();
                            // The third line is clipped to charCap - 3 characters plus "...".
                            if (line3.Length > charCap - 3) line3 = line3.Substring(0, charCap - 3) + "...";
                        }
                        else
                        {
                            line2 = rest;
                        }
                    }

                    DrawText(line1, bubbleX + 12, cursorY + 8, 0.3f, Color.White, Font.ChaletComprimeCologne, Alignment.Left);
                    if (line2.Length > 0) DrawText(line2, bubbleX + 12, cursorY + V4_AY, 0.3f, Color.White, Font.ChaletComprimeCologne, Alignment.Left);
                    if (line3.Length > 0) DrawText(line3, bubbleX + 12, cursorY + 52, 0.3f, Color.White, Font.ChaletComprimeCologne, Alignment.Left);

                    int rel = Math.Max(0, Game.GameTime - msg.CreatedAtGameTime);
                    string ts = FormatGameTimeRelative(rel);
                    // Player timestamps right-align to the bubble's right edge and incoming ones
                    // left-align to its left edge, each 4 pixels in.
                    int tsX = fromPlayer ? bubbleX + bubbleW - 4 : bubbleX + 4;
                    DrawText(ts, tsX, cursorY + bubbleH - 16, 0.2f, Color.FromArgb(255, V4_ROW_H, 120, 135), Font.ChaletComprimeCologne, fromPlayer ? Alignment.Right : Alignment.Left);
                    // The cursor advances by the same height plus 6 that went into totalH, so the
                    // drawing matches the measured layout.
                    cursorY += bubbleH + 6;
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks the player for a reply and sends it into the open thread. It needs a non-empty
        /// activeDmHandle and at least one message, because the thread details passed to
        /// OtbTwitterFeed.OnPlayerSendDM (handle, name, fingerprint, archetype, gang, hostile flag)
        /// are copied from an existing message.
        /// </summary>
        private static void ComposeDmReply()
        {
            try
            {
                // With no open thread there is nothing to reply to, so it returns before showing
                // the keyboard.
                if (string.IsNullOrEmpty(activeDmHandle)) return;
                var msgs = OtbTwitterFeed.GetDmThread(activeDmHandle);
                // An empty thread has no message to copy thread details from, so nothing is sent.
                if (msgs.Count == 0) return;

                // Reply to the most recent opp message on this thread (either direction).
                var opp = msgs.FindLast(m => m != null && !m.FromPlayer);
                // Falls back to the newest entry when every message in the thread is from the
                // player.
                if (opp == null) opp = msgs[msgs.Count - 1];
                // The keyboard input is capped at 280 characters, the same cap the chat views
                // apply to bodies.
                string body = ReadOnScreenKeyboard("FMMC_KEY_TIP9", "", 280);
                // A null or empty result sends nothing and shows no notice.
                if (string.IsNullOrEmpty(body)) return;
                // The reply goes out with the chosen message's thread fields, so it is filed under
                // that same thread.
                OtbTwitterFeed.OnPlayerSendDM(opp.ThreadHandle, opp.ThreadName, opp.ThreadFingerprint, opp.ThreadArchetype, opp.ThreadGang, opp.ThreadHostile, body);
                // The notification has its own catch, so a failure there cannot hide that the
                // message was already sent.
                try { UI.Notify("~b~DM sent~s~"); } catch { }
            }
            catch { }
        }
    }
}
