/*
 * Draws the phone screens for the in-game social feed: a notifications list, a first-launch screen
 * for choosing an @handle, and the DM inbox, with more than one layout for most of them. The V4
 * renderers use the V4R, V4T and V4_* helpers with panel-local coordinates. The V3 renderers use
 * either V3_ANCHOR_X/Y offsets or the V3_* helpers. The colour-deck renderers compute their own
 * right-aligned panel position. Every renderer reads OtbTwitterFeed state, and the list screens
 * clamp the shared notifScrollOffset or dmListSelectedIdx fields before drawing so the visible
 * window stays in range. Each body sits in a try with an empty catch, so an exception stops that
 * call's drawing partway without reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using GTA.UI;
using NativeUI;
using NAudio.Wave;
using Keys = System.Windows.Forms.Keys;

namespace RaldaLia
{
    internal static partial class OtbPhoneApp
    {
        /// <summary>
        /// Renders the notifications page at the V3 anchor, with a scrollable list of reply, quote
        /// and mention rows windowed by notifScrollOffset.
        /// </summary>
        private static void RenderTwitterNotificationsLegacy()
        {
            try
            {
                // Background panel
                DrawVerticalGradient(V3_ANCHOR_X, V3_ANCHOR_Y, V3_W, V3_H, Color.FromArgb(255, 0x0E, 0x12, 0x1C), Color.FromArgb(255, 0x04, 0x06, 0x0C));
                // Two 3px black bands frame the panel, one at the anchor and one 917px below it.
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, 580, 3, Color.FromArgb(255, 0x00, 0x00, 0x00));
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y + 900 + 17, 580, 3, Color.FromArgb(255, 0x00, 0x00, 0x00));

                // Cell status bar
                int SB_H = V3_ANCHOR_Y;
                // SB_H is set to V3_ANCHOR_Y, so the status bar is as tall as the anchor's y
                // offset and its teal underline lands at twice that offset.
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, 580, SB_H, Color.FromArgb(255, 0x08, 0x0c, 0x14));
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y + SB_H, 580, 2, Color.FromArgb(255, 0x1F, 0xE0, 0xA8));
                DrawText("Notifications", V3_ANCHOR_X + 22, V3_ANCHOR_Y + 14, 0.62f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                // Right: player handle teal
                DrawText(OtbTwitterFeed.PlayerHandle ?? "", V3_ANCHOR_X + 558, V3_ANCHOR_Y + 22, 0.30f, Color.FromArgb(255, 0x1F, 0xE0, 0xA8), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Right);

                // Notifications list
                var notifs = OtbTwitterFeed.GetNotifications(V3_ANCHOR_Y);
                // GetNotifications is given V3_ANCHOR_Y as its argument, and a null result is
                // treated as an empty list.
                int total = notifs?.Count ?? 0;
                if (total == 0)
                {
                    // The empty-state lines use absolute y values of 340 and 380 instead of anchor
                    // offsets, centred at the panel's horizontal midpoint.
                    DrawText("No notifications yet.", V3_ANCHOR_X + 290, 340, 0.46f, Color.FromArgb(255, 0xAA, 0xB9, 0xD2), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    DrawText("Get some attention. Post. Stir the city.", V3_ANCHOR_X + 290, 380, 0.30f, Color.FromArgb(255, 0x6E, 0x7D, 0x96), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                }
                else
                {
                    // Each row takes rowH + gap = 88px, and this pitch sets both the row positions
                    // and how many rows fit.
                    int rowH = 82;
                    int gap = 6;
                    int listY = V3_ANCHOR_Y + SB_H + 14;
                    // The list height is 920 minus twice the anchor offset, because SB_H equals
                    // V3_ANCHOR_Y; with an anchor of 60, for example, listH is 800 and visible is
                    // 800 / 88 = 9.
                    int listH = 920 - SB_H - V3_ANCHOR_Y;
                    int visible = listH / (rowH + gap);
                    // Clamps the scroll offset to the range 0 to total − visible, so the last page
                    // is always full. For example, with total 12 and visible 9 an offset of 5
                    // becomes 3; when everything fits, the offset becomes 0.
                    notifScrollOffset = Math.Max(0, Math.Min(notifScrollOffset, Math.Max(0, total - visible)));
                    for (int i = notifScrollOffset; i < Math.Min(total, notifScrollOffset + visible); i++)
                    {
                        var n = notifs[i];
                        // The row slot is counted from the scroll offset, so the first visible
                        // notification always sits at listY.
                        int y = listY + (i - notifScrollOffset) * (rowH + gap);
                        int x = V3_ANCHOR_X + 12;
                        int w = 580 - 24;
                        // panel
                        DrawRect(x, y, w, rowH, Color.FromArgb(200, 0x12, 0x18, 0x24));
                        DrawRect(x, y, w, 1, Color.FromArgb(50, 255, 255, 255));
                        DrawRect(x, y + rowH - 1, w, 1, Color.FromArgb(120, 0, 0, 0));
                        // Kind picks the accent colour: "reply" is blue, "quote" is purple, and
                        // any other value, including null, falls through to gold and the
                        // "mentioned you" label.
                        Color accent = n.Kind == "reply" ? Color.FromArgb(255, 0x3C, 0xAA, 0xF0)
                                     : n.Kind == "quote" ? Color.FromArgb(255, 0xC8, 0x82, 0xFF)
                                     : Color.FromArgb(255, 0xF0, 0xC8, 0x3C);
                        DrawRect(x, y, 4, rowH, accent);
                        string actionLabel = n.Kind == "reply" ? "replied" : n.Kind == "quote" ? "quoted you" : "mentioned you";
                        DrawText(n.ActorName + "   " + n.ActorHandle, x + 16, y + 8, 0.36f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                        DrawText(actionLabel, x + 16, y + 32, 0.26f, accent, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                        string body = n.RefTweet?.Body ?? "";
                        // Bodies longer than 64 characters are cut to 64 and given "...", so a
                        // 70-character body shows as 67 characters.
                        if (body.Length > 64) body = body.Substring(0, 64) + "...";
                        DrawText(body, x + 16, y + 54, 0.26f, Color.FromArgb(255, 0xAA, 0xB9, 0xD2), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                        // Clamped at zero, so a timestamp later than the current game time reads
                        // as age 0 instead of a negative value.
                        int ageMs = Math.Max(0, GTA.Game.GameTime - n.Time);
                        DrawText(FormatGameTimeRelative(ageMs), x + w - 14, y + 10, 0.26f, Color.FromArgb(255, 0x6E, 0x7D, 0x96), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Right);
                    }
                }

                // Nav hints
                int hintY = V3_ANCHOR_Y + 920 - 44;
                // The hint strip sits 44px above the panel's 920px bottom and is 34px tall, so it
                // ends 10px above the bottom edge.
                DrawRect(V3_ANCHOR_X + 12, hintY, 580 - 24, 34, Color.FromArgb(160, 0, 0, 0));
                DrawRect(V3_ANCHOR_X + 12, hintY, 580 - 24, 1, Color.FromArgb(80, 255, 255, 255));
                DrawText("UP/DOWN scroll   ESC back to timeline", V3_ANCHOR_X + 290, hintY + 10, 0.28f, Color.FromArgb(255, 0xDC, 0xE6, 0xF0), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
            }
            catch { }
        }

        /// <summary>
        /// First-launch onboarding overlay: shows the player's @handle with
        /// hints to edit it with T and confirm with ENTER.
        /// </summary>
                private static void RenderTwitterOnboarding()
        {
            try
            {
                // Coordinates are panel-local: the full V4_W × V4_H background starts at 0,0, and
                // the top band is split off by a 1px hairline at V4_TOP_H.
                V4R(0, 0, V4_W, V4_H, V4_Bg);
                V4R(0, 0, V4_W, V4_TOP_H, V4_Bg);
                V4R(0, V4_TOP_H, V4_W, 1, V4_Hair);
                V4T("ONTHEBLOCK", V4_W / 2, 18, 0.34f, V4_Teal, GTA.UI.Alignment.Center);
                // Three nested, horizontally centred squares of 60, 40 and 16px form the logo
                // mark. Because they share no common centre vertically, they step down the panel.
                V4R(V4_W / 2 - 30, 130, 60, 60, V4_Teal);
                V4R(V4_W / 2 - 40/2, 145, 40, 40, V4_Out);
                V4R(V4_W / 2 - 16/2, 158, 16, 16, V4_Fg);
                V4T("Welcome to STREETS.", V4_W / 2, 230, 0.62f, V4_Fg, GTA.UI.Alignment.Center);
                V4T("Pick your @handle.", V4_W / 2, 286, 0.30f, V4_Fg2, GTA.UI.Alignment.Center);
                int handleW = 440, handleH = 80;
                // The 440×80 handle box is centred horizontally with hx = (V4_W − 440) / 2.
                int hx = (V4_W - handleW) / 2, hy = 360;
                V4R(hx, hy, handleW, handleH, V4_Card);
                V4R(hx, hy, handleW, 3, V4_Teal);
                V4R(hx, hy + handleH - 3, handleW, 3, V4_Teal);
                // Shows "@YOU" when no handle is set yet.
                string hs = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                V4T(hs, V4_W / 2, hy + 20, 0.70f, V4_Fg, GTA.UI.Alignment.Center);
                // The cursor is shown while GameTime / 450 is even, so it blinks in 450 ms phases.
                // Its x estimates 13px per character to the right of centre; for "@YOU" that is
                // 52px right of centre.
                if ((GTA.Game.GameTime / 450) % 2 == 0) V4R(V4_W / 2 + hs.Length * 13, hy + 22, 3, 40, V4_Teal);
                int cy = hy + 140;
                V4R(V4_W / 2 - 130, cy, 260, 56, V4_Teal);
                V4T("ENTER  CONFIRM", V4_W / 2, cy + 14, 0.36f, V4_Bg, GTA.UI.Alignment.Center);
                // The hint mentions T for editing and ESC for cancelling. This method only draws
                // and does not read those keys.
                V4T("press T to edit  ESC to cancel", V4_W / 2, 600, 0.26f, V4_Fg3, GTA.UI.Alignment.Center);
            }
            catch { }
        }

        /// <summary>
        /// Onboarding in the V3 helper style. The local W = 580 matches the panel width used
        /// elsewhere, and all x values are panel-local.
        /// </summary>
        private static void RenderOnboardingV3Layout()
        {
            const int W = 580;
            try
            {
                // The status bar is drawn first, so everything after it is layered on top.
                V3_StatusBar();
                // X wordmark
                V3_Rect(W/2 - 32, 256, 28, 28, V3_Teal);
                // The wordmark is three 28px squares stepped 18px right and 18px down from each
                // other, in teal, deep teal and foreground.
                V3_Rect(W/2 - 14, 274, 28, 28, V3_TealDeep);
                V3_Rect(W/2 + 4, 292, 28, 28, V3_Fg);
                // The two halves of the welcome line are centred 50px either side of the midpoint,
                // so "Welcome to " and "Streets." sit side by side.
                V3_Text("Welcome to ", W/2 - 50, 384, 0.65f, V3_Fg, Alignment.Center);
                V3_Text("Streets.", W/2 + 50, 384, 0.65f, V3_Teal, Alignment.Center);
                V3_Text("Pick your @handle. This is how the city will know you.", W/2, 444, 0.26f, V3_Fg2, Alignment.Center);
                // handle compose
                V3_Rect(W/2 - 226, 488, 452, 60, V3_Panel);
                // The four 2px teal edges outline the 452×60 box spanning x 64 to 516.
                V3_Rect(W/2 - 226, 488, 452, 2, V3_Teal);
                V3_Rect(W/2 - 226, 546, 452, 2, V3_Teal);
                V3_Rect(W/2 - 226, 488, 2, 60, V3_Teal);
                V3_Rect(W/2 + 224, 488, 2, 60, V3_Teal);
                string h = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                // The handle is left-aligned at x 82, 18px inside the box's left edge, so the
                // cursor can follow its length.
                V3_Text(h, 82, 502, 0.48f, V3_Fg, Alignment.Left);
                if ((GTA.Game.GameTime / 450) % 2 == 0)
                {
                    // The cursor x estimates 14px per character; "@YOU" puts it at 82 + 56 = 138.
                    // It blinks in 450 ms phases like the V4 version.
                    int cw = 82 + h.Length * 14;
                    V3_Rect(cw, 502, 2, 38, V3_Teal);
                }
                V3_Rect(W/2 - 110, 576, 220, 40, V3_Teal);
                // A small background-coloured square inside the button holds the "↵" glyph drawn
                // at its centre.
                V3_Rect(W/2 - 98, 586, 22, 20, V3_Bg);
                V3_Text("↵", W/2 - 87, 588, 0.26f, V3_Teal, Alignment.Center);
                V3_Text("CONFIRM HANDLE", W/2, 588, 0.24f, V3_Bg, Alignment.Center);
                V3_Text("PRESS  T  TO EDIT", W/2, 640, 0.22f, V3_Fg3, Alignment.Center);
                // The tab bar is drawn last with "streets" active and all counters at zero.
                V3_TabBar("streets", 0, 0, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Colour-deck onboarding. Unlike the V3 helpers, it computes absolute screen coordinates
        /// itself.
        /// </summary>
        private static void RenderOnboardingColorDeck()
        {
            try
            {
                int PANEL_W = 580, PANEL_H = 920;
                // The panel is right-aligned with a 40px margin on a 1920px-wide layout, giving
                // panelX = 1920 − 580 − 40 = 1300.
                int panelX = 1920 - PANEL_W - 40;
                int panelY = V3_ANCHOR_Y;

                DrawRect(panelX, panelY, PANEL_W, PANEL_H, CD_Bg);
                CD_DrawStatusBar(panelX, panelY, PANEL_W);

                // X logo wordmark
                int wmCx = panelX + PANEL_W / 2;
                // The logo blocks are placed around a centre point 220px below the panel top.
                int wmCy = panelY + 220;
                DrawRect(wmCx - 36, wmCy - 24, 32, 24, CD_Teal);
                DrawRect(wmCx - 32, wmCy - 4, 28, 48, Color.FromArgb(255, 0x0f, 0x64, 0x4b));
                DrawRect(wmCx, wmCy - 4, 36, 48, CD_TealDeep);
                DrawRect(wmCx - 22, wmCy + 4, 16, 12, CD_Teal);

                DrawText("Welcome to STREETS.", panelX + PANEL_W / 2, panelY + 320, 0.72f, CD_Fg, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                DrawText("Pick your @handle. This is how the city will know you.", panelX + PANEL_W / 2, panelY + 374, 0.28f, CD_Fg2, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                string cur = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                int hbW = 380, hbH = 64;
                // Centres the 380px handle box, giving panelX + 100.
                int hbX = panelX + (PANEL_W - hbW) / 2;
                int hbY = panelY + 440;
                DrawRect(hbX, hbY, hbW, hbH, CD_Panel);
                DrawRect(hbX, hbY, hbW, 2, CD_Teal);
                DrawRect(hbX, hbY + hbH - 2, hbW, 2, CD_Teal);
                DrawText(cur, hbX + hbW / 2, hbY + 14, 0.78f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                // The blink period here is 500 ms. The "|" cursor is drawn 9px per character right
                // of the centred text, so "@YOU" places it 36px right of centre.
                if ((GTA.Game.GameTime / 500) % 2 == 0)
                {
                    DrawText("|", hbX + hbW / 2 + cur.Length * 9, hbY + 14, 0.74f, CD_Teal, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                }

                int btnY = panelY + 540;
                // The 192×36 confirm button is centred on the panel midpoint.
                DrawRect(panelX + PANEL_W / 2 - 96, btnY, 192, 36, CD_Panel2);
                DrawText("ENTER  CONFIRM HANDLE", panelX + PANEL_W / 2, btnY + 8, 0.30f, CD_Teal, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                DrawText("PRESS  T  TO EDIT", panelX + PANEL_W / 2, panelY + 620, 0.26f, CD_Fg3, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                // DrawTabBar receives the panel rectangle, with "streets" active and zero counts.
                DrawTabBar(panelX, panelY, PANEL_W, PANEL_H, "streets", 0, 0, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Older onboarding layout at the V3 anchor, using plain DrawText and DrawRect with inline
        /// colours, a large "X" glyph as the logo, and no blinking cursor.
        /// </summary>
        private static void RenderTwitterOnboardingLegacy()
        {
            try
            {
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, V3_W, V3_H, Color.FromArgb(255, 0x04, 0x06, 0x0C));
                // The same 3px black framing bands as the legacy notifications page.
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y, 580, 3, Color.FromArgb(255, 0x00, 0x00, 0x00));
                DrawRect(V3_ANCHOR_X, V3_ANCHOR_Y + 900 + 17, 580, 3, Color.FromArgb(255, 0x00, 0x00, 0x00));

                int logoY = V3_ANCHOR_Y + 120;
                // The logo is a single "X" glyph at text scale 2.6, centred 290px in, which is
                // half of 580.
                DrawText("X", V3_ANCHOR_X + 290, logoY, 2.6f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                DrawText("Welcome to X.", V3_ANCHOR_X + 290, V3_ANCHOR_Y + 280, 0.78f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                DrawText("First, pick your @handle.", V3_ANCHOR_X + 290, V3_ANCHOR_Y + 340, 0.38f, Color.FromArgb(255, 0xAA, 0xB9, 0xD2), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                string cur = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                int hbW = 440, hbH = 70;
                int hbX = V3_ANCHOR_X + (580 - hbW) / 2;
                // The handle box top is anchor + 410, which is half of 900 minus 40.
                int hbY = V3_ANCHOR_Y + 900 / 2 - 40;
                DrawRect(hbX, hbY, hbW, hbH, Color.FromArgb(255, 0x12, 0x16, 0x20));
                DrawRect(hbX, hbY, hbW, 2, Color.FromArgb(255, 0x1F, 0xE0, 0xA8));
                DrawRect(hbX, hbY + hbH - 2, hbW, 2, Color.FromArgb(255, 0x1F, 0xE0, 0xA8));
                // The handle or "@YOU" placeholder is centred in the box at scale 0.86.
                DrawText(cur, hbX + hbW / 2, hbY + 18, 0.86f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                DrawText("Press T to set your handle.", V3_ANCHOR_X + 290, V3_ANCHOR_Y + 520, 0.34f, Color.FromArgb(255, 0xB4, 0xC3, 0xDC), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                DrawText("Press ENTER when you're ready.", V3_ANCHOR_X + 290, V3_ANCHOR_Y + 560, 0.34f, Color.FromArgb(255, 0xB4, 0xC3, 0xDC), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                DrawText("Your feed will start fresh.", V3_ANCHOR_X + 290, V3_ANCHOR_Y + 660, 0.28f, Color.FromArgb(255, 0x78, 0x85, 0xA0), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                DrawText("Posts you make ripple across the city.", V3_ANCHOR_X + 290, V3_ANCHOR_Y + 690, 0.28f, Color.FromArgb(255, 0x78, 0x85, 0xA0), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                // The hint strip uses the same geometry as the legacy notifications page.
                int hintY = V3_ANCHOR_Y + 920 - 44;
                DrawRect(V3_ANCHOR_X + 12, hintY, 580 - 24, 34, Color.FromArgb(160, 0, 0, 0));
                DrawRect(V3_ANCHOR_X + 12, hintY, 580 - 24, 1, Color.FromArgb(80, 255, 255, 255));
                DrawText("T set handle   ENTER continue   ESC back", V3_ANCHOR_X + 290, hintY + 10, 0.28f, Color.FromArgb(255, 0xDC, 0xE6, 0xF0), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
            }
            catch { }
        }

        /// <summary>
        /// Renders the DM inbox list page.
        /// </summary>
        private static void RenderTwitterDMList(System.Collections.Generic.List<OtbTwitterFeed.DmThreadInfo> threads)
        {
            // V4 inbox. Rows scroll so the selected thread stays visible, and an empty inbox
            // returns early after its message.
            try
            {
                V4R(0, 0, V4_W, V4_H, V4_Bg);
                int total = threads?.Count ?? 0;
                // Total unread is the sum of each thread's Unread count; for example, threads with
                // 2, 0 and 5 unread give 7.
                int unread = threads != null ? System.Linq.Enumerable.Sum(threads, t => t.Unread) : 0;
                // The unread total is passed to the top strip, and the other three counters are
                // zero.
                V4_TopStrip("chats", unread, 0, 0, 0);
                int mastH = 108;
                V4T("DMS", 28, mastH, 0.68f, V4_Fg, GTA.UI.Alignment.Left);
                V4T(unread + " unread  " + total + " threads", 28, mastH + 50, 0.34f, V4_Fg3, GTA.UI.Alignment.Left);
                V4T("back", V4_W - 28, mastH + 6, 0.38f, V4_Teal, GTA.UI.Alignment.Right);
                int listY = 200;
                int listH = V4_H - listY;
                int rowH = V4_ROW_H;
                // The number of rows that fit is integer division of the space below y 200 by
                // V4_ROW_H.
                int visible = listH / rowH;
                // Clamps the selection to 0..total − 1. With no threads it becomes 0, and the
                // early return below then skips the rows.
                dmListSelectedIdx = Math.Max(0, Math.Min(dmListSelectedIdx, Math.Max(0, total - 1)));
                if (total == 0)
                {
                    V4T("No DMs waiting.", V4_W / 2, listY + 80, 0.50f, V4_Fg2, GTA.UI.Alignment.Center);
                    V4T("Reply to a tweet or wait for opps.", V4_W / 2, listY + 160, 0.36f, V4_Fg3, GTA.UI.Alignment.Center);
                    // Returns before the avatar palette and row loop, so nothing else is drawn for
                    // an empty inbox.
                    return;
                }
                Color[] avColors = new Color[]{V4_Gold, V4_Blue, V4_Teal, V4_Purple, V4_Red, V4_Fg2};
                // Rows are drawn from the first index that keeps the selected thread inside the
                // "visible" window.
                int first = Math.Max(0, dmListSelectedIdx - visible + 1);
                // For example, with visible 8 and selection 10, first is 3 and rows 3 to 10 are
                // drawn, with the selected row in the last slot. When the selection is below
                // visible, first is 0.
                for (int i = first; i < Math.Min(total, first + visible); i++)
                {
                    var t = threads[i];
                    int y = listY + (i - first) * rowH;
                    bool sel = i == dmListSelectedIdx;
                    // For a null Name the lifted comparison null > 0 is false, so both a null and
                    // an empty name give "?".
                    string letter = t.Name?.Length > 0 ? t.Name.Substring(0, 1).ToUpperInvariant() : "?";
                    // Hostile threads are always red. Other threads cycle through the six-colour
                    // palette by list index, so a thread's colour changes if its position changes.
                    Color av = t.Hostile ? V4_Red : avColors[i % avColors.Length];
                    // Hostile threads show "BEEF". Otherwise a non-empty Gang is shown
                    // upper-cased, and null means no badge.
                    string badge = t.Hostile ? "BEEF" : (!string.IsNullOrEmpty(t.Gang) ? t.Gang.ToUpperInvariant() : null);
                    Color badgeCol = t.Hostile ? V4_Red : V4_Purple;
                    int ageMs = Math.Max(0, GTA.Game.GameTime - t.LastTime);
                    // The display name falls back from Name to Handle to "?". The preview falls
                    // back to an empty string.
                    V4_Row(y, letter, av, t.Name ?? t.Handle ?? "?", badge, badgeCol, t.LastBody ?? "", FormatGameTimeRelative(ageMs), null, t.Unread, sel, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// V3 inbox with a static header, search box and filter chips. The chip row only draws ALL
        /// as active and does not filter the list.
        /// </summary>
        private static void RenderDMListV3Layout(System.Collections.Generic.List<OtbTwitterFeed.DmThreadInfo> threads)
        {
            const int W = 580, P3 = 22;
            try
            {
                V3_StatusBar();
                int total = threads?.Count ?? 0;
                int unread = threads != null ? System.Linq.Enumerable.Sum(threads, t => t.Unread) : 0;
                V3_Text("CHATS", P3, 50, 0.55f, V3_Fg, Alignment.Left);
                // The header counts use the same unread sum as the V4 inbox.
                V3_Text(unread + " UNREAD · " + total + " THREADS", P3, 94, 0.20f, V3_Fg3, Alignment.Left);
                V3_Rect(W - 54, 50, 32, 32, V3_Panel);
                V3_Text("+", W - 36, 54, 0.42f, V3_Fg2, Alignment.Center);
                V3_Rect(P3, 120, 536, 38, V3_Panel);
                V3_Rect(P3, 120, 536, 1, V3_Hairline);
                V3_Rect(P3, 157, 536, 1, V3_Hairline);
                V3_Rect(P3, 120, 1, 38, V3_Hairline);
                // The search box outline is four 1px hairlines around the 536×38 panel, with the
                // right edge at W − P3 − 1.
                V3_Rect(W - P3 - 1, 120, 1, 38, V3_Hairline);
                V3_Text("Search chats", 62, 132, 0.26f, V3_Fg3, Alignment.Left);
                V3_Rect(W - 52, 128, 18, 22, V3_Panel3);
                V3_Text("/", W - 43, 130, 0.30f, V3_Fg2, Alignment.Center);
                // Each chip is a (label, active) tuple, and only the first is marked active.
                var chips = new[]{("ALL", true), ("UNREAD · " + unread, false), ("GANGS", false), ("BEEFS", false), ("PINNED", false)};
                int cx = 22;
                foreach (var chip in chips)
                {
                    string label = chip.Item1;
                    bool active = chip.Item2;
                    // Chip width is 7px per character plus 16, with a minimum of 50. "ALL" gives
                    // 37, raised to 50; "UNREAD · 3" gives 86. Each next chip starts 6px after the
                    // previous one.
                    int cw = Math.Max(50, label.Length * 7 + 16);
                    if (active)
                    {
                        V3_Rect(cx, 170, cw, 22, V3_TealDim);
                        V3_Rect(cx, 170, cw, 1, V3_Teal);
                        V3_Rect(cx, 191, cw, 1, V3_Teal);
                        V3_Rect(cx, 170, 1, 22, V3_Teal);
                        V3_Rect(cx + cw - 1, 170, 1, 22, V3_Teal);
                    }
                    else
                        V3_Rect(cx, 170, cw, 22, V3_Panel);
                    V3_Text(label, cx + cw / 2, 174, 0.20f, active ? V3_Teal : V3_Fg2, Alignment.Center);
                    cx += cw + 6;
                }
                V3_Rect(0, 204, W, 1, V3_Hairline);
                // The same selection clamp as the V4 inbox, so an empty list leaves the index at
                // 0.
                dmListSelectedIdx = Math.Max(0, Math.Min(dmListSelectedIdx, Math.Max(0, total - 1)));
                int rowTop = 212;
                int rowBot = 920 - TAB_BAR_H;
                int rowH = 72;
                // Rows fit between y 212 and the tab bar top, 920 − TAB_BAR_H, at 72px each.
                int visible = (rowBot - rowTop) / rowH;
                var avColors = new[]{V3_Gold, V3_Verified, V3_Teal, V3_Purple, V3_Fg2, V3_Red};
                if (total == 0)
                {
                    V3_Text("No DMs yet. Meet people and make noise.", W/2, 440, 0.26f, V3_Fg3, Alignment.Center);
                }
                else
                {
                    // Rows are always drawn from index 0 with no scroll window, so a selected
                    // index at or past visible is clamped but gets no highlight on screen.
                    for (int i = 0; i < Math.Min(total, visible); i++)
                    {
                        var t = threads[i];
                        int y = rowTop + i * rowH;
                        bool sel = i == dmListSelectedIdx;
                        V3_Rect(0, y + 71, W, 1, V3_Hairline);
                        string letter = "?";
                        // Uses the first character of Name upper-cased, or "?" for a null or empty
                        // Name. Any exception from the substring is swallowed, which keeps "?".
                        try { if (!string.IsNullOrEmpty(t.Name)) letter = t.Name.Substring(0, 1).ToUpperInvariant(); } catch { }
                        Color av = t.Hostile ? V3_Red : avColors[i % avColors.Length];
                        V3_Rect(P3, y + 12, 48, 48, av);
                        V3_Text(letter, P3 + 24, y + 20, 0.50f, V3_Bg, Alignment.Center);
                        V3_Text(t.Name ?? "?", 84, y + 14, 0.32f, V3_Fg, Alignment.Left);
                        if (t.Hostile)
                        {
                            // The BEEF badge background is the red at alpha 60 from V3_Alpha,
                            // behind full-red text.
                            V3_Rect(220, y + 18, 36, 14, V3_Alpha(V3_Red, 60));
                            V3_Text("BEEF", 238, y + 19, 0.18f, V3_Red, Alignment.Center);
                        }
                        string preview = t.LastBody ?? "";
                        // Previews are cut to 58 characters plus "...".
                        if (preview.Length > 58) preview = preview.Substring(0, 58) + "...";
                        V3_Text(preview, 84, y + 40, 0.24f, V3_Fg2, Alignment.Left);
                        int ageMs = Math.Max(0, GTA.Game.GameTime - t.LastTime);
                        string ageStr = FormatGameTimeRelative(ageMs);
                        // The age text is teal when FormatGameTimeRelative returns a string ending
                        // in "m" or exactly "now", and dim otherwise.
                        bool ageFresh = ageStr.EndsWith("m") || ageStr == "now";
                        V3_Text(ageStr, W - P3, y + 14, 0.20f, ageFresh ? V3_Teal : V3_Fg3, Alignment.Right);
                        if (t.Unread > 0)
                        {
                            V3_Rect(W - P3 - 22, y + 40, 22, 18, V3_Teal);
                            // Counts above 99 show as "99+" so they fit the 22px badge.
                            V3_Text(t.Unread > 99 ? "99+" : t.Unread.ToString(), W - P3 - 11, y + 41, 0.22f, V3_Bg, Alignment.Center);
                        }
                        // The selection overlay is drawn after the row's contents, so it layers
                        // over them.
                        if (sel) V3_Selection(0, y, W, 72);
                    }
                }
                // The tab bar gets "chats" and the unread total, drawn after the list so it covers
                // any overlap.
                V3_TabBar("chats", unread, 0, 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Colour-deck inbox at the same right-aligned 1300px panel x as the colour-deck
        /// onboarding, built from the CD_* header, search, row and tab-bar helpers.
        /// </summary>
        private static void RenderDMListColorDeck(System.Collections.Generic.List<OtbTwitterFeed.DmThreadInfo> threads)
        {
            try
            {
                int PANEL_W = 580, PANEL_H = 920;
                int panelX = 1920 - PANEL_W - 40;
                int panelY = V3_ANCHOR_Y;

                DrawRect(panelX, panelY, PANEL_W, PANEL_H, CD_Bg);
                CD_DrawStatusBar(panelX, panelY, PANEL_W);

                int total = threads?.Count ?? 0;
                // Same unread sum as the other inbox layouts, using the LINQ extension form.
                int totalUnread = threads != null ? threads.Sum(t => t.Unread) : 0;

                // The header sits 6px below the status bar, and "+" is passed as its action glyph.
                CD_DrawPageHeader(panelX, panelY + CD_STATUS_H + 6, PANEL_W, "Chats", totalUnread + " Unread · " + total + " Threads", "+");

                int searchY = panelY + CD_STATUS_H + 88;
                CD_DrawSearchBar(panelX, searchY, PANEL_W, "Search chats");

                // Chips sit 56px below the search bar, and the rows start 36px below the chips.
                int chipY = searchY + 56;
                int cx = panelX + 22;
                var chips = new[] { ("All", true), ("Unread · " + totalUnread, false), ("Gangs", false), ("Beefs", false), ("Pinned", false) };
                foreach (var chip in chips)
                {
                    string lbl = chip.Item1;
                    bool active = chip.Item2;
                    int cw = Math.Max(50, lbl.Length * 7 + 16);
                    // Active chips get a teal fill at alpha 40 with teal top and bottom lines.
                    // Inactive chips use the panel fill with hairlines. Labels are left-aligned
                    // 8px in.
                    DrawRect(cx, chipY, cw, 22, active ? Color.FromArgb(40, 0x1F, 0xE0, 0xA8) : CD_Panel);
                    DrawRect(cx, chipY, cw, 1, active ? CD_Teal : CD_Hairline);
                    DrawRect(cx, chipY + 21, cw, 1, active ? CD_Teal : CD_Hairline);
                    DrawText(lbl, cx + 8, chipY + 3, 0.22f, active ? CD_Teal : CD_Fg2, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                    cx += cw + 6;
                }

                int rowTop = chipY + 36;
                // The row area ends 6px above the tab bar.
                int rowBot = panelY + PANEL_H - TAB_BAR_H - 6;
                int rowH = 72;
                int visible = (rowBot - rowTop) / rowH;
                // The selection is clamped before the empty check, just as in the V3 layout.
                dmListSelectedIdx = Math.Max(0, Math.Min(dmListSelectedIdx, Math.Max(0, total - 1)));

                if (total == 0)
                {
                    DrawText("No DMs waiting.", panelX + PANEL_W / 2, rowTop + 60, 0.40f, CD_Fg2, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    DrawText("Opps will slide. Sit tight.", panelX + PANEL_W / 2, rowTop + 100, 0.26f, CD_Fg3, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                }
                else
                {
                    // As in the V3 layout, rows start at index 0 with no scroll window.
                    for (int i = 0; i < Math.Min(total, visible); i++)
                    {
                        var t = threads[i];
                        string letter = "?";
                        // The initial comes from Name, or Handle, or "?", with a leading "@"
                        // dropped first, so "@vex" gives "V". A lone "@" leaves an empty string
                        // and keeps "?".
                        try { string n = t.Name ?? t.Handle ?? "?"; if (n.StartsWith("@")) n = n.Substring(1); if (n.Length > 0) letter = n.Substring(0, 1).ToUpperInvariant(); } catch { }
                        // Non-hostile avatar colours come from HashAvatarColor applied to the
                        // handle, not from the row index as in the other layouts.
                        Color avCol = t.Hostile ? CD_Red : HashAvatarColor(t.Handle);
                        int ageMs = Math.Max(0, GTA.Game.GameTime - t.LastTime);
                        string ageStr = FormatGameTimeRelative(ageMs);
                        // Only hostile threads get a badge. Gang names are not shown in this
                        // layout.
                        string badge = t.Hostile ? "BEEF" : null;
                        Color badgeFg = CD_Red;
                        Color badgeBg = Color.FromArgb(36, 0xFF, 0x4A, 0x5C);
                        // Each row is drawn at rowTop + i × 72. The display name falls back from
                        // Name to Handle, and the selected flag comes from comparing i with
                        // dmListSelectedIdx.
                        CD_DrawThreadRow(panelX, rowTop + i * rowH, PANEL_W,
                            letter, avCol,
                            t.Name ?? t.Handle, badge, badgeFg, badgeBg,
                            t.LastBody, ageStr, t.Unread, false,
                            i == dmListSelectedIdx, false);
                    }
                }

                // The tab bar is drawn last, with "chats" active and the unread total.
                DrawTabBar(panelX, panelY, PANEL_W, PANEL_H, "chats", totalUnread, 0, 0, 0);
            }
            catch { }
        }
    }
}
