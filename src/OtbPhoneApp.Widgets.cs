// =====================================================================
// OtbPhoneApp.cs — "OnTheBlock" phone application: shared drawing
// helpers (status bar, headers, rows, tab bars, tiles, icons) and the
// greeting/date text.
// =====================================================================

using System;
using System.Drawing;

namespace RaldaLia
{
    internal static partial class OtbPhoneApp
    {
        // ═════════════════════════════════════════════════════════════
        //  CD v15 "Color Deck" SHARED CHROME HELPERS
        //  Shared by the CD apps (chats / streets / roster / feed) so the
        //  chrome stays identical across screens.
        // ═════════════════════════════════════════════════════════════

        // ── v3 TAB BAR HELPER ─────────────────────────────────────
        // v3-style tab: single cell with visible hairline dividers and large glyphs.
        private static void V3_TabBar(
            string activeTab,
            int chatsBadge = 0, int streetsBadge = 0, int rosterBadge = 0, int feedBadge = 0)
        {
            int y = 856;                       // bar top
            int h = TAB_BAR_H;                     // 64

            // Full bar background + top hairline
            V3_Rect(0,    y,   580, h, V3_Bg);
            V3_Rect(0,    y,   580, 1, V3_Hairline);
            // divider lines between cells
            V3_Rect(0*145 + 145, 868, 1, 40, V3_Hairline);
            V3_Rect(1*145 + 145, 868, 1, 40, V3_Hairline);
            V3_Rect(2*145 + 145, 868, 1, 40, V3_Hairline);

            var tabs = new System.ValueTuple<string, string, int>[] {
                ("chats",   "CHATS",   chatsBadge),
                ("streets", "STREETS", streetsBadge),
                ("roster",  "ROSTER",  rosterBadge),
                ("feed",    "FEED",    feedBadge)
            };

            for (int i = 0; i < 4; i++)
            {
                // Cells are at fixed x offsets from 0, not from a panel origin, so this bar fits
                // only a 580-wide panel whose bar top is at y=856.
                int cx = i * 145;              // 4 cells × 145 = 580 (full panel width)
                bool selected = string.Equals(tabs[i].Item1, activeTab, System.StringComparison.OrdinalIgnoreCase);
                System.Drawing.Color iconColor = selected ? V3_Teal : V3_Alpha(V3_Fg3, 140);
                System.Drawing.Color labelColor = selected ? V3_Teal : V3_Fg3;

                // Active tab top indicator
                if (selected)
                {
                    // The indicator spans cx+56..cx+88, so it is centred on cx+72, the cell centre
                    // (145/2 rounded down).
                    V3_Rect(cx + 56,   856, 32,   3, V3_Teal);
                }

                // ── Tab glyphs (V3_Alpha-dimmed when inactive) ──
                switch (tabs[i].Item1)
                {
                    // Speech bubble: 24x16 block with cut-out lines
                    case "chats":
                        V3_Rect(cx + 60,   873, 24,   16, iconColor);
                        V3_Rect(cx + 62,   875, 20,    2, V3_Bg);
                        V3_Rect(cx + 66,   878, 12,    2, V3_Bg);
                        V3_Rect(cx + 69,   881,  6,    2, V3_Bg);
                        break;
                    // Signpost: three horizontal bars with vertical post
                    case "streets":
                        V3_Rect(cx + 60,   871, 24,    5, iconColor);
                        V3_Rect(cx + 60,   879, 24,    5, iconColor);
                        V3_Rect(cx + 60,   887, 24,    5, iconColor);
                        V3_Rect(cx + 60,   871,  5,   13, V3_Bg);
                        V3_Rect(cx + 79,   879,  5,   13, V3_Bg);
                        break;
                    // Person silhouette: head + shoulders
                    case "roster":
                        V3_Rect(cx + 68,   870,  8,    8, iconColor);
                        V3_Rect(cx + 63,   880, 18,   12, iconColor);
                        break;
                    // Hash: two vertical + two horizontal bars
                    case "feed":
                        V3_Rect(cx + 66,   869,  3,   24, iconColor);  // left bar
                        V3_Rect(cx + 75,   869,  3,   24, iconColor);  // right bar
                        V3_Rect(cx + 60,   876, 24,    3, iconColor);  // top bar
                        V3_Rect(cx + 60,   884, 24,    3, iconColor);  // bottom bar
                        break;
                }

                // ── Label (centered, below glyph) ──
                V3_Text(tabs[i].Item2, cx + 72, 902, 0.2f, labelColor, GTA.UI.Alignment.Center);

                // ── Red badge chip (top-right of glyph) ──
                if (tabs[i].Item3 > 0)
                {
                    // The chip widens to 24 px once the count has two or more digits. "99+" also
                    // uses 24 px.
                    int bw = tabs[i].Item3 > 9 ? 24 : 18;
                    V3_Rect(cx + 76, 866, bw, 14, V3_Red);
                    // Counts above 99 are capped to the text "99+" so the chip width stays
                    // bounded.
                    V3_Text(tabs[i].Item3 > 99 ? "99+" : tabs[i].Item3.ToString(), 
                         cx + 76 + bw/2, 866, 0.2f, V3_Fg, GTA.UI.Alignment.Center);
                }
            }
        }
        // ── PHONE-ONLY SELECTION TREATMENT ────────────────────────
        // TealDim fill, 2px Teal border, 6px Teal left edge and four
        // ascending ticks near the right edge.
        private static void V3_Selection(int rowX, int rowY, int rowW, int rowH)
        {
            // TealDim fill
            V3_Rect(rowX, rowY, rowW, rowH, V3_TealDim);
            // 6px Teal wide left edge
            V3_Rect(rowX, rowY, 6, rowH, V3_Teal);
            // 2px Teal top/bottom line
            V3_Rect(rowX, rowY, rowW, 2, V3_Teal);
            // The bottom and right borders are placed at size minus 2 so that all four 2-px
            // borders stay inside the row rect.
            V3_Rect(rowX, rowY + rowH - 2, rowW, 2, V3_Teal);
            // 2px Teal solid left/right borders
            V3_Rect(rowX, rowY, 2, rowH, V3_Teal);
            V3_Rect(rowX + rowW - 2, rowY, 2, rowH, V3_Teal);
            // 4 ascending ticks, centered on the row's mid line
            int midY = rowY + rowH / 2;
            // Ticks 2 px wide, growing 2, 6, 10 and 14 px tall, each centred on midY, with their
            // right end 14 px inside the row.
            V3_Rect(rowX + rowW - 22, midY - 1, 2, 2, V3_Teal);    // tick 0
            V3_Rect(rowX + rowW - 20, midY - 3, 2, 6, V3_Teal);    // tick 1
            V3_Rect(rowX + rowW - 18, midY - 5, 2, 10, V3_Teal);   // tick 2
            V3_Rect(rowX + rowW - 16, midY - 7, 2, 14, V3_Teal);   // tick 3
        }


        private static void CD_DrawStatusBar(int x, int y, int w)
        {
            // The outer catch swallows any drawing error, so a failure ends the bar partway
            // through for this frame only and never reaches the caller. The other CD_ helpers
            // follow the same pattern.
            try
            {
                // Background first so the avatar pill blends into the bg.
                DrawRect(x, y, w, CD_STATUS_H, CD_Bg);

                // In-game clock; falls back to 21:33 if the natives fail.
                int hour;
                // Each native call has its own try, so if one fails the other value can still be
                // real. Minutes are padded to two digits with D2.
                try { hour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS); }
                catch { hour = 21; }
                int min;
                try { min = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_MINUTES); }
                catch { min = 33; }

                // Converts the 0..23 clock to 12-hour form with no AM/PM; hours 0 and 12 both show
                // as 12, and 13 shows as 1.
                int displayHour = hour % 12 == 0 ? 12 : hour % 12;
                string timeStr = displayHour + ":" + min.ToString("D2");

                // Left: 5G pill
                int lx = x + 20;
                DrawRect(lx, y + 10, 30, 14, System.Drawing.Color.FromArgb(255, 12, 56, 42));
                DrawText("5G", lx + 15, y + 10, 0.22f, CD_Teal,   GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                // Center: time
                DrawText(timeStr, x + w / 2, y + 8, 0.30f, CD_Fg, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                // Right: battery, hotspot icon and signal bars (cluster packed to the right inset)
                int rx = x + w - 20;

                // Battery outline 26x12 at right inset
                int battX = rx - 26;
                DrawRect(battX, y + 11, 26, 12, CD_Fg);                        // outline
                DrawRect(battX + 1, y + 12, 24, 10, CD_Bg);                      // inner fill bg
                // A fixed 19 of the 24 inner pixels is filled, so the battery always draws at
                // about 75 % and does not track any game value.
                DrawRect(battX + 2, y + 13, 19, 8, CD_Teal);                     // inner fill teal (75%)
                DrawRect(battX + 26, y + 14, 2, 4, CD_Fg);                     // nodule

                // Hotspot icon to the left of battery (3 bars + peak dot)
                int hotspotX = battX - 22;
                // The baseline and the fourth signal bar use a 0x66-alpha tint so they read as
                // dimmed, unlike the full-colour parts.
                DrawRect(hotspotX, y + 23, 14, 2, System.Drawing.Color.FromArgb(0x66, 0xF1, 0xF4, 0xFA));  // light baseline
                DrawRect(hotspotX + 2, y + 20, 10, 2, CD_Fg);                 // mid
                DrawRect(hotspotX + 4, y + 17, 6, 2, CD_Fg);                  // peak
                DrawRect(hotspotX + 6, y + 14, 2, 2, CD_Fg);                  // dot

                // Signal 4-bar (ascending heights)
                int wifiX = hotspotX - 24;
                DrawRect(wifiX, y + 22, 3, 4, CD_Fg);
                DrawRect(wifiX + 5, y + 19, 3, 7, CD_Fg);
                DrawRect(wifiX + 10, y + 16, 3, 10, CD_Fg);
                DrawRect(wifiX + 15, y + 13, 3, 13, System.Drawing.Color.FromArgb(0x66, 0xF1, 0xF4, 0xFA));
            }
            catch { }
        }

        private static void CD_DrawPageHeader(int x, int y, int w, string title, string sub, string iconBtnChar = null)
        {
            try
            {
                // Title left inset 22
                DrawText(title, x + 22, y + 20, 0.68f, CD_Fg, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                // Sub line below
                if (!string.IsNullOrEmpty(sub))
                {
                    DrawText(sub.ToUpperInvariant(), x + 22, y + 56, 0.24f, CD_Fg3, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                }
                // Right-side 36x36 icon button (panel bg)
                if (!string.IsNullOrEmpty(iconBtnChar))
                {
                    // The button's right edge sits at the same 22-px inset as the title's left
                    // edge, keeping the header symmetric.
                    int bx = x + w - 22 - 36;
                    int by = y + 22;
                    DrawRect(bx, by, 36, 36, CD_Panel);
                    DrawText(iconBtnChar, bx + 18, by + 6, 0.42f, CD_Fg2, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                }
            }
            catch { }
        }

        private static void CD_DrawSearchBar(int x, int y, int w, string placeholder)
        {
            try
            {
                int px = x + 22;      // 22px side margins
                int py = y;
                // Width minus 44 keeps 22 px free on each side.
                int pw = w - 44;
                int ph = 42;
                // Fill + hairline border
                DrawRect(px,       py,       pw, ph, CD_Panel);
                DrawRect(px,       py,       pw,  1, CD_Hairline);
                DrawRect(px,       py + ph - 1, pw,  1, CD_Hairline);
                // Magnifier glyph (ring + handle)
                DrawRect(px + 14, py + 14, 12, 12, CD_Fg3);
                // An 8x8 panel-coloured square inside the 12x12 fill leaves a 2-px ring, and the
                // handle hangs from its lower-right corner.
                DrawRect(px + 16, py + 16,  8,  8, CD_Panel);
                DrawRect(px + 22, py + 22,  2,  6, CD_Fg3);
                // Placeholder text
                DrawText(placeholder ?? "Search", px + 36, py + 12, 0.28f, CD_Fg3, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                // "/" hint chip on right padding
                int chipR = px + pw - 30;
                DrawRect(chipR, py + 11, 22, 20, CD_Panel2);
                DrawText("/", chipR + 11, py + 12, 0.30f, CD_Fg2, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
            }
            catch { }
        }

        private static void CD_DrawSectionLabel(int x, int y, int w, string label, string ctl = null)
        {
            try
            {
                // label is not null-checked, unlike ctl. A null label throws here, and the outer
                // catch skips the whole label.
                DrawText(label.ToUpperInvariant(), x + 22, y, 0.24f, CD_Fg3, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                if (!string.IsNullOrEmpty(ctl))
                    DrawText(ctl.ToUpperInvariant(), x + w - 22, y, 0.22f, CD_Teal, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Right);
            }
            catch { }
        }

        private static void CD_DrawAvatar(int cx, int cy, int size, string letter, System.Drawing.Color color, bool online = false, bool tealRing = false)
        {
            try
            {
                // r is size/2, rounded down, so an odd size leaves the square one pixel right of
                // and below the true centre.
                int r = size / 2;
                int x = cx - r;
                int y = cy - r;
                if (tealRing)
                {
                    // The teal layer extends 3 px past the avatar and the bg layer 1 px, leaving a
                    // 2-px teal ring with a 1-px gap.
                    DrawRect(x - 3, y - 3, size + 6, size + 6, CD_Teal);
                    DrawRect(x - 1, y - 1, size + 2, size + 2, CD_Bg);
                }
                DrawRect(x, y, size, size, color);
                // Corner radius clipping simulation (all four corners)
                int corner = Math.Max(2, size / 8);
                DrawRect(x, y, corner, 1, CD_Bg);
                DrawRect(x, y, 1, corner, CD_Bg);
                DrawRect(x + size - corner, y, corner, 1, CD_Bg);
                DrawRect(x + size - 1, y, 1, corner, CD_Bg);
                DrawRect(x, y + size - 1, corner, 1, CD_Bg);
                DrawRect(x, y + size - corner, 1, corner, CD_Bg);
                DrawRect(x + size - corner, y + size - 1, corner, 1, CD_Bg);
                DrawRect(x + size - 1, y + size - corner, 1, corner, CD_Bg);

                // Letter text scaled by size (>= 48 => 0.66f, >= 36 => 0.50f, else 0.42f)
                Color fg = (color.R + color.G + color.B > 500) ? Color.FromArgb(255, 6, 8, 14) : Color.White;
                float s = size >= 48 ? 0.66f : (size >= 36 ? 0.50f : 0.42f);
                // Raising the text by scale×24 roughly centres the glyph vertically on cy.
                // Example: a 0.66 scale lifts it 15 px.
                int ty = cy - (int)(s * 24f);
                DrawText(letter ?? "?", cx, ty, s, fg, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

                // Online dot: teal square bottom-right inset 1px, 2px bg ring
                if (online)
                {
                    // The dot is at least 8 px, or a fifth of the avatar, and sits 1 px inside the
                    // bottom-right corner. A 2-px bg margin separates it from the fill.
                    int dotSize = Math.Max(8, size / 5);
                    int dx = x + size - dotSize - 1;
                    int dy = y + size - dotSize - 1;
                    DrawRect(dx - 2, dy - 2, dotSize + 4, dotSize + 4, CD_Bg);
                    DrawRect(dx, dy, dotSize, dotSize, CD_Teal);
                }
            }
            catch { }
        }

        private static void CD_DrawSelection(int x, int y, int w, int h)
        {
            try
            {
                // Dimmed teal fill, bright teal border
                DrawRect(x, y, w, h, CD_TealDim);
                DrawRect(x, y, w, 2, CD_Teal);         // top border
                DrawRect(x, y + h - 2, w, 2, CD_Teal); // bottom border
                DrawRect(x, y, 2, h, CD_Teal);         // left border
                DrawRect(x + w - 2, y, 2, h, CD_Teal); // right border

                // Left edge vertical bars (4px left filler stripe)
                DrawRect(x, y, 4, h, CD_Teal);

                // Chevron at the right edge, vertically centered
                int wedgeX = x + w - 14;
                // The three 4-px squares form a right-pointing chevron 12 px tall, centred on the
                // row's middle (h/2 - 7 puts it about 1 px high).
                int wedgeY = y + h/2 - 7;
                DrawRect(wedgeX, wedgeY, 4, 4, CD_Teal);
                DrawRect(wedgeX + 4, wedgeY + 4, 4, 4, CD_Teal);
                DrawRect(wedgeX, wedgeY + 8, 4, 4, CD_Teal);
            }
            catch { }
        }

        private static void CD_DrawTagChip(int x, int y, string text, System.Drawing.Color textColor, System.Drawing.Color bgColor)
        {
            try
            {
                // Chip width: text based calculation (at least 38px) including 12px padding
                int chipWidth = Math.Max(38, (text?.Length ?? 0) * 7 + 12);
                DrawRect(x, y, chipWidth, 14, bgColor);
                // Only the width guards null text. A null text throws here, and the outer catch
                // drops the chip's label after the background is drawn.
                DrawText(text.ToUpperInvariant(), x + chipWidth / 2, y + 1, 0.22f, textColor, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
            }
            catch { }
        }

        private static void CD_DrawThreadRow(
            int x, int y, int w,
            string avLetter, System.Drawing.Color avColor,
            string name, string tagText, System.Drawing.Color tagFg, System.Drawing.Color tagBg,
            string preview, string time, int unread,
            bool online, bool selected, bool typing = false)
        {
            try
            {
                // Rows are a fixed 72 px high; callers must stack them at 72-px steps for the
                // dividers and highlights to line up.
                int rowH = 72;
                int lx = x;
                int ly = y;

                // Selection highlight
                if (selected)
                {
                    CD_DrawSelection(lx, ly, w, rowH);
                }

                // Avatar 48px left inset 22
                int avLeft = lx + 22;
                int avSz = 48;
                CD_DrawAvatar(avLeft + avSz / 2, ly + rowH / 2, avSz, avLetter, avColor, online, false);

                // Text stack left
                int textX = avLeft + avSz + 14;
                // Name at top of text stack offset +12
                DrawText(name ?? "", textX, ly + 12, 0.38f, CD_Fg, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

                // Inline Tag chip to the right of name
                if (!string.IsNullOrEmpty(tagText))
                {
                    // The name's width is estimated at 9 px per character, capped at 220, so the
                    // tag chip starts 8 px after it without measuring the text.
                    int tagApproxW = Math.Min(220, (name?.Length ?? 0) * 9);
                    CD_DrawTagChip(textX + tagApproxW + 8, ly + 14, tagText, tagFg, tagBg);
                }

                // One-line preview at textX, y offset +40 (teal if typing)
                Color pvColor = typing ? CD_Teal : CD_Fg2;
                string displayPreview = preview ?? "";
                // Previews longer than 56 characters are cut to 56 and given an ellipsis, which
                // keeps them to one line.
                if (displayPreview.Length > 56) displayPreview = displayPreview.Substring(0, 56) + "…";
                DrawText(displayPreview, textX, ly + 40, 0.28f, pvColor, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

                // Right: Time right-aligned (teal if "now" or ends with "m")
                int rightInset = lx + w - 22;
                // Times of "now" or ending in "m" show in teal; any other string in the dimmer
                // colour.
                Color timeColor = (time == "now" || (time != null && time.EndsWith("m"))) ? CD_Teal : CD_Fg3;
                DrawText(time ?? "", rightInset, ly + 14, 0.24f, timeColor, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Right);

                // Unread badge below time (teal bg, dark text)
                if (unread > 0)
                {
                    // The badge widens by digit count: 18, 20 or 24 px. Its right edge is aligned
                    // with the time above.
                    int bdgSize = unread > 99 ? 24 : (unread > 9 ? 20 : 18);
                    int bdgX = rightInset - bdgSize;
                    int bdgY = ly + 40;
                    DrawRect(bdgX, bdgY, bdgSize, 18, CD_Teal);
                    DrawText(unread > 99 ? "99+" : unread.ToString(), bdgX + bdgSize / 2, bdgY + 1, 0.26f, Color.FromArgb(255, 6, 8, 14), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                }

                // Hairline divider at the bottom (inset 22)
                DrawRect(lx + 22, ly + rowH - 1, w - 44, 1, CD_Hairline);
            }
            catch { }
        }

        private static void DrawTabBar(int panelX, int panelY, int panelW, int panelH, string activeTab, int chatsBadge = 0, int streetsBadge = 0, int rosterBadge = 0, int feedBadge = 0)
        {
            try
            {
                // The bar is anchored to the panel's bottom edge, so panelH must include it.
                int tabY = panelY + panelH - TAB_BAR_H; // TAB_BAR_H = 64 design-pixels
                DrawRect(panelX, tabY, panelW, TAB_BAR_H, TabBarBg);
                DrawRect(panelX, tabY, panelW, 1, TabBarHairline);

                // Integer division means panelW not divisible by 4 leaves up to 3 px unused on the
                // right.
                int tabW = panelW / 4;
                var tabs = new System.ValueTuple<string, string, int>[] {
                    ("chats",   "CHATS",   chatsBadge),
                    ("streets", "STREETS", streetsBadge),
                    ("roster",  "ROSTER",  rosterBadge),
                    ("feed",    "FEED",    feedBadge)
                };

                for (int i = 0; i < tabs.Length; i++)
                {
                    int cx = panelX + tabW * i + tabW / 2;
                    int cy = tabY;
                    bool active = string.Equals(tabs[i].Item1, activeTab, System.StringComparison.OrdinalIgnoreCase);
                    Color col = active ? TabActive : TabInactive;

                    // Active tab top teal indicator
                    if (active)
                    {
                        // The indicator reuses CD_STATUS_H as its width, so it changes whenever
                        // the status-bar height does.
                        int tabButtonW = CD_STATUS_H;
                        DrawRect(cx - tabButtonW / 2, cy, tabButtonW, 3, TabActive);
                    }

                    // Vector icon drawn at center y+18
                    int iconCx = cx;
                    int iconCy = cy + 18;
                    DrawTabIcon(iconCx, iconCy, tabs[i].Item1, col);

                    // Red notification badge positioned top-right (x+12, y+6)
                    if (tabs[i].Item3 > 0)
                    {
                        int badgeX = cx + 12;
                        int badgeY = cy + 6;
                        DrawRect(badgeX, badgeY, 18, 14, Color.FromArgb(255, 255, 74, 92));
                        string bStr = tabs[i].Item3 > 99 ? "99+" : tabs[i].Item3.ToString();
                        DrawText(bStr, badgeX + 9, badgeY + 1, 0.24f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    }

                    // Label centered at cy+38 with scale 0.24f
                    DrawText(tabs[i].Item2, cx, cy + 38, 0.24f, col, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws basic approximations of vector tab icons on the CD chrome.
        /// </summary>
        private static void DrawTabIcon(int cx, int cy, string kind, Color color)
        {
            try
            {
                // kind is lower-cased here, so mixed-case tab ids still match. Unknown kinds draw
                // nothing, and a null kind throws into the catch.
                switch (kind.ToLowerInvariant())
                {
                    case "chats":
                        // Chats: 22x16 speech bubble with cut-out text lines
                        int bw = 22, bh = 16;
                        int bx = cx - bw / 2;
                        int by = cy - bh / 2;
                        DrawRect(bx, by, bw, bh, color);     // bubble body
                        DrawRect(bx + 1, by + 1, bw - 2, 2, TabBarBg);  // cut-out lines
                        DrawRect(bx + 5, by + 4, 12, 2, TabBarBg);
                        DrawRect(bx + 7, by + 7, 8, 2, TabBarBg);
                        break;
                    case "streets":
                        // Streets: 20x22 signpost of three bars
                        int sw = 20, sh = 22;
                        int sx = cx - sw / 2;
                        int sy = cy - sh / 2;
                        DrawRect(sx, sy, sw, 4, color);           // top bar
                        DrawRect(sx, sy + 8, sw, 4, color);       // mid bar
                        DrawRect(sx, sy + 16, sw, 4, color);      // bottom bar
                        // cut-outs
                        DrawRect(sx, sy, 4, 12, TabBarBg);
                        DrawRect(sx + 16, sy + 8, 4, 12, TabBarBg);
                        break;
                    case "roster":
                        // Roster: 8x8 head + 18x11 shoulders
                        int rr = 8;
                        DrawRect(cx - rr / 2, cy - 10, rr, rr, color); // head
                        DrawRect(cx - 9, cy, 18, 11, color);           // shoulders
                        break;
                    case "feed":
                        // Feed: hash glyph (two vertical, two horizontal bars)
                        DrawRect(cx - 5, cy - 11, 3, 22, color); // left bar
                        DrawRect(cx + 4, cy - 11, 3, 22, color); // right bar
                        DrawRect(cx - 11, cy - 3, 22, 3, color); // top bar
                        DrawRect(cx - 11, cy + 5, 22, 3, color); // bottom bar
                        break;
                }
            }
            catch { }
        }

        // CycleTab — 4-entry rotation: [Chats, Streets, Roster, Feed].
        private static AppState CycleTab(AppState current, bool forward)
        {
            var tabs = new AppState[] { AppState.ContactList, AppState.Twitter, AppState.Roster, AppState.Feed };
            // A state outside the four tabs gives -1 and is treated as Chats, so cycling from any
            // other screen lands on Streets (forward) or Feed (back).
            int idx = System.Array.IndexOf(tabs, current);
            if (idx < 0) idx = 0;
            // Adding tabs.Length before the modulo keeps the index non-negative when stepping back
            // from 0, since C# % keeps the sign of the left operand. Example: (0 - 1 + 4) % 4 = 3.
            idx = (idx + (forward ? 1 : -1) + tabs.Length) % tabs.Length;
            return tabs[idx];
        }

        // ─── DrawAppRow — one full-width app row with tile, text and badge ───
        private static void DrawAppRow(int x, int y, int w, int h, string name, string tag,
                                        string num, string glyph, Color accent, bool selected)
        {
            // The two oversized layers are drawn first so the row body covers their middle,
            // leaving only a 4-px glow rim around the row.
            if (selected)
            {
                // focus rim: thick accent glow behind
                DrawRect(x - 4,  y - 4,  w + 8,  h + 8,  Color.FromArgb(180, 0x1F, 0xE0, 0xA8));
                DrawRect(x - 2,  y - 2,  w + 4,  h + 4,  Color.FromArgb( 80,   0,   0,   0));
            }
            Color rowBg = selected ? Color.FromArgb(245, 0x12, 0x38, 0x4E)
                                   : Color.FromArgb(180, 0x12, 0x18, 0x24);
            DrawRect(x, y, w, h, rowBg);
            // top inner highlight
            DrawRect(x, y, w, 1, Color.FromArgb(selected ? 200 : 50, 255, 255, 255));
            // bottom inner shadow band
            DrawRect(x, y + h - 1, w, 1, Color.FromArgb(120, 0, 0, 0));

            // selected: bright accent stripe on the left edge + a blinking
            // right-pointing arrow indicator near the left of the row.
            // GTA.Game.GameTime toggles every ~250 ms so the arrow blinks
            // without needing a per-app timer field.
            if (selected)
            {
                DrawRect(x, y, 8, h, Color.FromArgb(255, 0x1F, 0xE0, 0xA8));
                // GameTime/250 changes every 250 ms, and its parity switches the arrow on and off,
                // giving a 500 ms blink cycle with no stored state.
                int blinkOn = ((GTA.Game.GameTime / 250) % 2 == 0) ? 1 : 0;
                if (blinkOn == 1)
                {
                    int ax = x + 16;
                    int ay = y + h / 2;
                    DrawRect(ax,        ay - 6,  4, 4, Color.FromArgb(255, 0x1F, 0xE0, 0xA8));
                    DrawRect(ax + 4,    ay - 2,  4, 4, Color.FromArgb(255, 0x1F, 0xE0, 0xA8));
                    DrawRect(ax,        ay + 2,  4, 4, Color.FromArgb(255, 0x1F, 0xE0, 0xA8));
                }
            }

            // tile: 64×64 flat square, centered vertically in row.
            int t = 64;
            int tileX = x + 18;
            int tileY = y + (h - t) / 2;
            // The shadow is offset 2 px right and 3 px down and drawn before the tile so the tile
            // covers all but its edge.
            DrawRect(tileX + 2, tileY + 3, t, t,
                     Color.FromArgb(140, 0, 0, 0));
            DrawRect(tileX, tileY, t, t, accent);
            DrawRect(tileX, tileY + t * 3 / 4, t, t / 4, Color.FromArgb(0x3C, 0, 0, 0));
            DrawRect(tileX, tileY, t, 2, Color.FromArgb(120, 255, 255, 255));
            DrawRect(tileX, tileY + 2, t, t / 4, Color.FromArgb(28, 255, 255, 255));
            // The threshold here is 550, so only very light accents switch the glyph to black.
            Color glyphFg = (accent.R + accent.G + accent.B > 550) ? Color.Black : Color.White;
            DrawText(glyph, tileX + t / 2, tileY + t / 2 - 24, 1.0f, glyphFg,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

            // text block: name big, sub small.
            int textX = tileX + t + 18;
            Color nameFg = selected ? Color.White            : Color.FromArgb(255, 220, 228, 240);
            Color tagFg  = selected ? Color.FromArgb(255, 170, 200, 220)
                                    : Color.FromArgb(255, 120, 135, 158);
            DrawText(name, textX, y + 18, 0.46f, nameFg,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
            DrawText(tag,  textX, y + 56, 0.28f, tagFg,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

            // right side: the function number badge + a small marker
            int rx = x + w - 28;
            int numBaseX = x + w - 88;
            int numBadgeY = y + (h - 28) / 2;
            Color numBg = selected ? Color.FromArgb(255, 0x1F, 0xE0, 0xA8)
                                   : Color.FromArgb(170, 0, 0, 0);
            Color numFg = selected ? Color.Black : Color.FromArgb(255, 200, 215, 230);
            DrawRect(numBaseX, numBadgeY, 36, 28, numBg);
            DrawText(num, numBaseX + 18, numBadgeY + 5, 0.4f, numFg,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

            // tiny 4-pixel chevron cluster to the far right
            Color mk = selected ? Color.FromArgb(255, 0x1F, 0xE0, 0xA8)
                                : Color.FromArgb(255, 90, 110, 0x87);
            int mxx = rx;  int myy = y + h / 2;
            DrawRect(mxx - 4, myy - 10, 4, 4, mk);
            DrawRect(mxx,     myy -  6, 4, 4, mk);
            DrawRect(mxx + 4, myy -  2, 4, 4, mk);
            DrawRect(mxx,     myy +  2, 4, 4, mk);
            DrawRect(mxx - 4, myy +  6, 4, 4, mk);
        }

        // ─── v3: DrawAppTile — one square app tile ───────────────
        // Square tile with drop shadow, gradient body, gloss bands, a number
        // badge in the top-right corner and a white label below.
        private static void DrawAppTile(int x, int y, int size, Color top, Color bottom,
                                         int iconKind, string label, string numBadge,
                                         bool selected, int labelGap)
        {
            // The selected tile is raised 8 px; every later part uses ty so shadow, glow, badge
            // and label all move with it.
            int lift = selected ? 8 : 0;
            int ty = y - lift;

            // ── Shadow: two offset dark layers ──
            DrawRect(x + 5, ty + 10, size, size, Color.FromArgb(90, 0, 0, 0));
            DrawRect(x + 2, ty + 5,  size, size, Color.FromArgb(140, 0, 0, 0));

            // ── Selected: soft teal glow + bright teal border ──
            if (selected)
            {
                DrawRect(x - 6, ty - 6, size + 12, size + 12, Color.FromArgb(60, 31, 224, 168));
                DrawRect(x - 3, ty - 3, size + 6, size + 6, Color.FromArgb(255, 31, 224, 168));
            }

            // ── Background: linear gradient top→bottom + gloss bands ──
            DrawVerticalGradient(x, ty, size, size, top, bottom);
            DrawRect(x, ty, size, size * 40 / 100, Color.FromArgb(22, 255, 255, 255));
            DrawRect(x, ty, size, size * 10 / 100, Color.FromArgb(42, 255, 255, 255));
            // top highlight line + bottom shadow line
            DrawRect(x, ty, size, 2, Color.FromArgb(140, 255, 255, 255));
            DrawRect(x, ty + size - 2, size, 2, Color.FromArgb(160, 0, 0, 0));

            // ── Icon centered in the tile ──
            int cx = x + size / 2;
            int cy = ty + size / 2 - 2;
            // The icon scale is a sixth of the tile size, and icon kinds outside 0..3 draw
            // nothing.
            int iconR = size / 6;
            switch (iconKind)
            {
                case 0:  DrawIconChatBubble(cx, cy, iconR);          break;
                case 1:  DrawIconTwitterX(cx, cy, iconR);            break;
                case 2:  DrawIconPersonStar(cx, cy, iconR);          break;
                case 3:  DrawIconFeedHash(cx, cy, iconR);            break;
            }

            // ── Number badge: 22px dark square in the top-right corner ──
            int badge = 22;
            int badgeX = x + size - badge - 6;
            int badgeY = ty + 6;
            DrawRect(badgeX, badgeY, badge, badge, Color.FromArgb(200, 0, 0, 0));
            DrawRect(badgeX, badgeY, badge, 1, Color.FromArgb(140, 255, 255, 255));
            DrawText(numBadge, badgeX + badge / 2, badgeY + 3, 0.32f, Color.White,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);

            // ── Label: centered below the tile ──
            DrawText(label, x + size / 2, ty + size + labelGap, 0.32f, Color.White,
                     GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
        }
        // ── v3 GRADIENT HELPER ────────────────────────────────────
        // Linear gradient top-to-bottom from 2 colors.  Uses 16 rect
        // strips to approximate the CSS linear-gradient(topColor → bottomColor).
        private static void DrawVerticalGradient(int x, int y, int w, int h, Color top, Color bottom)
        {
            // Strip i spans from round(i·dh) to round((i+1)·dh) plus one extra pixel, so
            // neighbouring strips overlap by a pixel and rounding can never leave a gap. Example:
            // h=64 gives dh=4, strip 3 covers y+12 with height 5.
            float dh = (float)h / 16f;
            for (int i = 0; i < 16; i++)
            {
                // t runs 0..1 over the 16 strips (i/15), so the first strip is exactly the top
                // colour and the last exactly the bottom colour.
                float t = (float)i / 15f;
                Color col = LerpColor(top, bottom, t);
                int yy = y + (int)Math.Round(i * dh);
                int hh = (int)Math.Round((i + 1) * dh) - (int)Math.Round(i * dh) + 1;
                DrawRect(x, yy, w, hh, col);
            }
        }

        // Simple channel-wise linear blend (no GDI+ DrawLinearGradient needed).
        private static Color LerpColor(Color a, Color b, float t)
        {
            // t is clamped to 0..1 so each blended channel stays within 0..255, which
            // Color.FromArgb needs or it throws.
            if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
            // The cast to int truncates toward zero, so a blend lands one step short of the exact
            // value; t=1 still gives b exactly.
            int A = (int)(a.A + (b.A - a.A) * t);
            int R = (int)(a.R + (b.R - a.R) * t);
            int G = (int)(a.G + (b.G - a.G) * t);
            int B = (int)(a.B + (b.B - a.B) * t);
            return Color.FromArgb(A, R, G, B);
        }

        // ── v3 ICON GLYPH HELPERS ──────────────────────────────────
        private static void DrawIconChatBubble(int cx, int cy, int r)
        {
            // The bubble is 2r+14 wide and 1.5r tall, with a two-step tail under it. Example: r=16
            // gives 46×24.
            int bw = r * 2 + 14, bh = (int)(r * 1.5f);
            int bx = cx - bw / 2, by = cy - bh / 2;
            DrawRect(bx + 3, by + 5, bw, bh, Color.FromArgb(90, 0, 0, 0));
            DrawRect(bx, by, bw, bh, Color.White);
            DrawRect(bx + 8,  by + bh, 10, 6, Color.White);
            DrawRect(bx + 10, by + bh + 6, 6, 4, Color.White);
            // Three green dots inside the bubble
            int ty2 = by + bh / 2 - 3;
            int spacing = 14;
            DrawRect(cx - spacing - 3, ty2, 6, 6, Color.FromArgb(255, 12, 140, 70));
            DrawRect(cx - 3,           ty2, 6, 6, Color.FromArgb(255, 12, 140, 70));
            DrawRect(cx + spacing - 3, ty2, 6, 6, Color.FromArgb(255, 12, 140, 70));
        }

        private static void DrawIconTwitterX(int cx, int cy, int r)
        {
            int s = r + 6;
            int step = 4;
            int w = 8;
            // TL→BR diagonal
            for (int i = -s; i <= s; i += step)
            {
                DrawRect(cx + i - w / 2, cy + i - w / 2, w, w, Color.White);
            }
            // TR→BL diagonal
            for (int i = -s; i <= s; i += step)
            {
                DrawRect(cx + i - w / 2, cy - i - w / 2, w, w, Color.White);
            }
        }

        private static void DrawIconPersonStar(int cx, int cy, int r)
        {
            int dr = (int)(r * 0.85f);
            int dx = cx - dr / 2;
            int dy = cy - r - 2;
            DrawRect(dx, dy, dr, dr, Color.FromArgb(255, 40, 28, 8));
            // Shoulders, widening downwards
            int bw = (int)(r * 1.4f);
            int bh = (int)(r * 1.9f);
            int bw2 = (int)(r * 2.3f);
            int bx = cx - bw / 2;
            int by = cy - r + dr - 2;
            DrawRect(bx, by, bw, 8, Color.FromArgb(255, 40, 28, 8));
            DrawRect(cx - bh / 2, by + 8, bh, 10, Color.FromArgb(255, 40, 28, 8));
            DrawRect(cx - bw2 / 2, by + 18, bw2, 14, Color.FromArgb(255, 40, 28, 8));
            // Gold star
            int sc = cx + bw2 / 2;
            DrawRect(sc - 4, cy - r - 6, 12, 12, Color.FromArgb(255, 255, 230, 80));
            DrawRect(sc - 2, cy - r - 4,  8,  8, Color.FromArgb(255, 255, 250, 200));
        }

        private static void DrawIconFeedHash(int cx, int cy, int r)
        {
            // The bars sit s/3 from the centre on each axis, and t/2 centres each 7-px bar on that
            // line.
            int s = r * 2 + 8;
            int t = 7;
            int lx = cx - s / 3 - t / 2;
            int rx = cx + s / 3 - t / 2;
            DrawRect(lx, cy - s / 2, t, s, Color.White);
            DrawRect(rx, cy - s / 2, t, s, Color.White);
            DrawRect(cx - s / 2, cy - s / 3 - t / 2, s, t, Color.White);
            DrawRect(cx - s / 2, cy + s / 3 - t / 2, s, t, Color.White);
        }

        private static string BuildGreeting(int hour)
        {
            string g;
            // Hours outside the given ranges, including 21..4 and any invalid value, fall through
            // to "Late night".
            if (hour >= 5 && hour < 12) g = "Good morning";
            else if (hour >= 12 && hour < 17) g = "Good afternoon";
            else if (hour >= 17 && hour < 21) g = "Good evening";
            else g = "Late night";
            string who = "";
            try
            {
                GTA.Ped p = LSL.player?.Character;
                if (p != null)
                {
                    // Only the three story characters get a name. Any other model, or a failed
                    // lookup, leaves just the greeting with no trailing comma.
                    int mh = p.Model.Hash;
                    if (mh == unchecked((int)GTA.PedHash.Franklin)) who = "Franklin";
                    else if (mh == (int)GTA.PedHash.Michael) who = "Michael";
                    else if (mh == unchecked((int)GTA.PedHash.Trevor)) who = "Trevor";
                }
            }
            catch { }
            return string.IsNullOrEmpty(who) ? g : g + ", " + who;
        }

        private static string BuildDateLine()
        {
            try
            {
                int day  = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_DAY_OF_MONTH);
                int mon  = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_MONTH);
                int wday = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_DAY_OF_WEEK);
                string[] dow = { "Sunday","Monday","Tuesday","Wednesday","Thursday","Friday","Saturday" };
                string[] moy = { "January","February","March","April","May","June","July","August",
                                 "September","October","November","December" };
                // Indices outside the arrays fall back to "Today" and "Month", so a bad native
                // value never throws. Month is used as a 0-based index into moy.
                string d = (wday >= 0 && wday < 7)  ? dow[wday] : "Today";
                string m = (mon  >= 0 && mon  < 12) ? moy[mon ] : "Month";
                // If any of the three native calls throws, the whole line falls back to just "Los
                // Santos".
                return d + ", " + m + " " + day + "  •  Los Santos";
            }
            catch { return "Los Santos"; }
        }
    }
}
