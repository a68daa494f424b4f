/*
 * Draws the phone's contact list in four alternative layouts (a V4 look, a V3 look, a colour-deck
 * look and a legacy panel), plus the low-level text, rectangle and PNG helpers that several of
 * them call and small lookups for avatar colours and relationship tiers. Each layout reads a
 * contact's message thread through GetThread and counts "unread" messages: incoming messages sent
 * within the last 180000 ms of the game timer. Three of the layouts clamp the shared selectedIdx
 * into the list's range as they draw. The legacy layout only reads selectedIdx. Every renderer
 * wraps its body in a catch-all, so a failure just cuts that frame's drawing short.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.XPath;
using GTA;
using GTA.Native;
using GTA.UI;
using NativeUI;

namespace RaldaLia
{
    internal static partial class OtbPhoneApp
    {
        /// <summary>
        /// V4 layout: fills the phone background, draws the top strip and a header with contact and
        /// unread totals, then draws a window of rows that scrolls so the selected contact stays
        /// near the middle.
        /// </summary>
        private static void RenderContactList(List<Contact> contacts)
        {
            try
            {
                V4R(0, 0, V4_W, V4_H, V4_Bg);
                int n = contacts?.Count ?? 0;
                int unread = 0;
                // Totals incoming messages younger than 180000 game-timer ms across all threads.
                // If any thread throws, the count keeps whatever it had reached and drawing goes
                // on.
                try { foreach (var c in contacts ?? new List<Contact>()) { var th = GetThread(c.Fingerprint); if (th != null) foreach (var m in th) if (m != null && !m.FromPlayer && Game.GameTime - m.SentAtGameTime < 180000) unread++; } } catch { }
                V4_TopStrip("chats", unread);
                int headerY = 102;
                V4T("CONTACTS", 22, headerY, 0.46f, V4_Fg, GTA.UI.Alignment.Left);
                V4T(n.ToString() + " numbers  " + unread.ToString() + " unread", 22, headerY + 34, 0.24f, V4_Fg3, GTA.UI.Alignment.Left);
                int listTopY = 200;
                // Integer division drops any partial row that would not fit between listTopY and
                // the bottom of the phone.
                int visibleRows = (V4_H - listTopY) / V4_ROW_H;
                // Writes the clamped value back to the shared field so input handling sees a valid
                // index. With an empty list it becomes 0.
                selectedIdx = Math.Max(0, Math.Min(selectedIdx, Math.Max(0, n - 1)));
                // Centres the selection in the window. For example, visibleRows 8, selectedIdx 10
                // and n 20 give min(12, 6) = 6, so rows 6–13 show and the selection is fifth. When
                // n is smaller than visibleRows, n − visibleRows is negative and the outer Max
                // forces 0.
                int firstShown = Math.Max(0, Math.Min(n - visibleRows, selectedIdx - visibleRows / 2));
                // The empty state returns early, so no rows are drawn.
                if (n == 0)
                {
                    V4T("No numbers yet.", 550, listTopY + 100, 0.5f, V4_Fg2, GTA.UI.Alignment.Center);
                    V4T("Get someone's number first.", 550, listTopY + 170, 0.36f, V4_Fg3, GTA.UI.Alignment.Center);
                    return;
                }
                var palette = new Color[] { V4_Blue, V4_Gold, V4_Teal, V4_Purple, V4_Fg2, V4_Red };
                for (int i = firstShown; i < Math.Min(n, firstShown + visibleRows); i++)
                {
                    var c = contacts[i];
                    int y = listTopY + (i - firstShown) * V4_ROW_H;
                    bool sel = (i == selectedIdx);
                    // The avatar letter is the first character of the first space-separated word.
                    // A null name or a name with a leading space ends up as "?".
                    string first = (c.DisplayName ?? "?").Split(' ')[0];
                    string letter = string.IsNullOrEmpty(first) ? "?" : first.Substring(0, 1).ToUpperInvariant();
                    string preview = "(no messages yet)";
                    int unreadN = 0;
                    try
                    {
                        var th = GetThread(c.Fingerprint);
                        // The last message in the thread becomes the preview, prefixed "you: "
                        // when the player sent it. The same pass counts this thread's recent
                        // incoming messages for the row badge.
                        if (th != null && th.Count > 0)
                        { var m = th[th.Count - 1]; preview = (m.FromPlayer ? "you: " : "") + m.Text; foreach (var x in th) if (x != null && !x.FromPlayer && Game.GameTime - x.SentAtGameTime < 180000) unreadN++; }
                    }
                    catch { }
                    // Clamped at 0 in case LastSeenGameTime is ahead of the current game timer.
                    int age = Math.Max(0, Game.GameTime - c.LastSeenGameTime);
                    var avCol = palette[i % palette.Length];
                    // Female contacts get the "GF" tag by default. A matching NPC record with a
                    // category replaces both tag and colour.
                    string avName = c.IsFemale ? "GF" : null;
                    // Scans every NPC record for each drawn row, stopping at the first exact
                    // (case-sensitive) fingerprint match even when that record has no category.
                    try { foreach (var r in OtbCore.AllNpcRecords()) { if (r != null && r.Fingerprint == c.Fingerprint) { var cat = OtbContactCategory.For(r); if (cat != null) { avCol = cat.Color; avName = cat.Tag; } break; } } } catch { }
                    V4_Row(y, letter, avCol, c.DisplayName ?? "(unknown)", avName, avCol, preview, FormatGameTimeRelative(age), c.PhoneNumber, unreadN, sel, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// V3 layout: status bar, a header with totals, a drawn "+" button and a search-field
        /// placeholder (drawing only, no input), then rows from the top of the list, with the tab
        /// bar drawn last over everything.
        /// </summary>
        private static void RenderContactsV3Layout(List<Contact> contacts)
        {
            try
            {
                V3_StatusBar();
                int n = contacts?.Count ?? 0;
                int unread = 0;
                try { foreach (var c in contacts ?? new List<Contact>()) { var th = GetThread(c.Fingerprint); if (th != null) foreach (var m in th) if (m != null && !m.FromPlayer && Game.GameTime - m.SentAtGameTime < 180000) unread++; } } catch { }
                V3_Text("CONTACTS", 22, 50, 0.55f, V3_Fg, GTA.UI.Alignment.Left);
                V3_Text(n.ToString() + " NUMBERS · " + unread.ToString() + " UNREAD", 22, 94, 0.20f, V3_Fg3, GTA.UI.Alignment.Left);
                V3_Rect(526, 50, 32, 32, V3_Panel);
                V3_Text("+", 544, 54, 0.42f, V3_Fg2, GTA.UI.Alignment.Center);
                V3_Rect(22, 120, 536, 38, V3_Panel);
                V3_Rect(22, 120, 536, 1, V3_Hairline); V3_Rect(22, 157, 536, 1, V3_Hairline);
                V3_Text("Search contacts", 62, 132, 0.26f, V3_Fg3, GTA.UI.Alignment.Left);
                V3_Rect(528, 128, 18, 22, V3_Panel3); V3_Text("/", 537, 130, 0.30f, V3_Fg2, GTA.UI.Alignment.Center);
                selectedIdx = Math.Max(0, Math.Min(selectedIdx, Math.Max(0, n - 1)));
                int listTopY = 174;
                // (856 − 174) / 72 = 9 whole rows fit in this layout.
                int visibleRows = (856 - listTopY) / 72;
                var palette = new Color[] { V3_Verified, V3_Gold, V3_Teal, V3_Purple, V3_Fg2, V3_Red };
                if (n == 0)
                {
                    V3_Text("No contacts yet — meet someone first.", 290, 440, 0.26f, V3_Fg3, GTA.UI.Alignment.Center);
                }
                else
                {
                    // Always starts at index 0, so only the first nine contacts are drawn and the
                    // list does not scroll to follow selectedIdx.
                    for (int i = 0; i < Math.Min(n, visibleRows); i++)
                    {
                        var c = contacts[i];
                        int y = 174 + i * 72;
                        bool sel = (i == selectedIdx);
                        // A hairline on the last pixel of each 72-px row separates it from the
                        // next.
                        V3_Rect(0, y + 71, 580, 1, V3_Hairline);
                        string first = (c.DisplayName ?? "?").Split(' ')[0];
                        string letter = string.IsNullOrEmpty(first) ? "?" : first.Substring(0, 1).ToUpperInvariant();
                        var avCol = palette[i % palette.Length];
                        V3_Rect(22, y + 12, 48, 48, avCol);
                        V3_Text(letter, 46, y + 20, 0.50f, V3_Bg, GTA.UI.Alignment.Center);
                        V3_Text(c.DisplayName ?? "(unnamed)", 84, y + 14, 0.32f, V3_Fg, GTA.UI.Alignment.Left);
                        V3_Text(c.PhoneNumber ?? "", 240, y + 15, 0.20f, V3_Fg3, GTA.UI.Alignment.Left);
                        string preview = "(no messages yet)";
                        int unreadN = 0;
                        try
                        {
                            var th = GetThread(c.Fingerprint);
                            if (th != null && th.Count > 0)
                            {
                                // A null last message leaves the "(no messages yet)" placeholder.
                                var m = th[th.Count - 1]; if (m != null) preview = (m.FromPlayer ? "you: " : "") + m.Text;
                                foreach (var x in th) if (x != null && !x.FromPlayer && Game.GameTime - x.SentAtGameTime < 180000) unreadN++;
                            }
                        }
                        catch { }
                        // Previews over 58 characters are cut to 58 and get "...", so a
                        // 70-character preview is shown as 61 characters.
                        if (preview.Length > 58) preview = preview.Substring(0, 58) + "...";
                        V3_Text(preview, 84, y + 40, 0.24f, V3_Fg2, GTA.UI.Alignment.Left);
                        int ageSec = Math.Max(0, Game.GameTime - c.LastSeenGameTime);
                        string ageStr = FormatGameTimeRelative(ageSec);
                        // Whether the age is tinted teal depends only on the text
                        // FormatGameTimeRelative returns: anything ending in "m", or exactly
                        // "now".
                        bool isNew = ageStr.EndsWith("m") || ageStr == "now";
                        V3_Text(ageStr, 558, y + 14, 0.20f, isNew ? V3_Teal : V3_Fg3, GTA.UI.Alignment.Right);
                        if (unreadN > 0)
                        {
                            V3_Rect(536, y + 40, 22, 18, V3_Teal); V3_Text(unreadN.ToString(), 547, y + 41, 0.22f, V3_Bg, GTA.UI.Alignment.Center);
                        }
                        // The selection highlight is drawn after the row's contents so it overlays
                        // them.
                        if (sel) V3_Selection(0, y, 580, 72);
                    }
                }
                V3_TabBar("chats", unread);
            }
            catch { }
        }

        /// <summary>
        /// Colour-deck layout: a fixed 580×920 panel placed 40 px from the right edge of an assumed
        /// 1920-px-wide screen (x = 1920 − 580 − 40 = 1300), with the status bar, header, search
        /// bar, rows and tab bar drawn through the CD_ helpers.
        /// </summary>
        private static void RenderContactListColorDeck(List<Contact> contacts)
        {
            try
            {
                const int W = 580, H = 920;
                int scrW = 1920;
                int x = scrW - W - 40, y = V3_ANCHOR_Y;
                DrawRect(x, y, W, H, CD_Bg);
                CD_DrawStatusBar(x, y, W);

                int n = contacts?.Count ?? 0;
                int unread = 0;
                try { foreach (var c in contacts ?? new List<Contact>()) { var th = GetThread(c.Fingerprint); if (th != null) foreach (var m in th) if (m != null && !m.FromPlayer && Game.GameTime - m.SentAtGameTime < 180000) unread++; } } catch { }
                // The header subtitle carries the contact count and the unread total, and "+" is
                // passed as the header's action glyph.
                CD_DrawPageHeader(x, y + CD_STATUS_H + 6, W, "Contacts", n.ToString() + " numbers · " + unread.ToString() + " unread", "+");
                int searchY = y + CD_STATUS_H + 88;
                CD_DrawSearchBar(x, searchY, W, "Search contacts");

                int listTop = searchY + 54;
                // The list ends 6 px above the tab bar, so rows never run under it.
                int listBottom = y + H - TAB_BAR_H - 6;
                int rowH = 72;
                // Rows that fit between the search bar and the tab bar; a partial row is dropped.
                int visibleRows = (listBottom - listTop) / rowH;
                selectedIdx = Math.Max(0, Math.Min(selectedIdx, Math.Max(0, n - 1)));
                var avatarPal = new Color[] { CD_Verified, CD_Gold, CD_Teal, CD_Purple, CD_Fg2, CD_Red };

                if (n == 0)
                {
                    DrawText("No numbers saved yet", x + W / 2, listTop + 40, 0.40f, CD_Fg2, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    DrawText("Earn trust and real contacts show up here", x + W / 2, listTop + 78, 0.26f, CD_Fg3, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                }
                else
                {
                    // Like the V3 layout, this draws from index 0 with no scrolling.
                    for (int i = 0; i < Math.Min(n, visibleRows); i++)
                    {
                        var c = contacts[i];
                        string first = (c.DisplayName ?? "?").Split(' ')[0];
                        string letter = string.IsNullOrEmpty(first) ? "?" : first.Substring(0, 1).ToUpperInvariant();
                        var avCol = avatarPal[i % avatarPal.Length];
                        string preview = "(no messages yet)";
                        int unreadN = 0;
                        try
                        {
                            var th = GetThread(c.Fingerprint);
                            if (th != null && th.Count > 0)
                            {
                                var m = th[th.Count - 1]; if (m != null) preview = (m.FromPlayer ? "you: " : "") + m.Text;
                                foreach (var msg in th) if (msg != null && !msg.FromPlayer && Game.GameTime - msg.SentAtGameTime < 180000) unreadN++;
                            }
                        }
                        catch { }
                        int ageSec = Math.Max(0, Game.GameTime - c.LastSeenGameTime);
                        string ageStr = FormatGameTimeRelative(ageSec);
                        bool sel = (i == selectedIdx);
                        // Only female contacts get a badge: gold "WOMAN" text on a mostly
                        // transparent gold background (alpha 36).
                        string badge = c.IsFemale ? "WOMAN" : null;
                        var badgeCol = CD_Gold;
                        var badgeBg = Color.FromArgb(36, 224, 185, 92);
                        CD_DrawThreadRow(x, listTop + i * rowH, W, letter, avCol, c.DisplayName, badge, badgeCol, badgeBg, preview, ageStr, unreadN, false, sel, false);
                    }
                }
                // The tab bar is drawn after the rows and receives the same unread total shown in
                // the header.
                DrawTabBar(x, y, W, H, "chats", unread);
            }
            catch { }
        }

        /// <summary>
        /// Legacy panel: 540 px wide at x = 1340, with a header, a CONTACTS/ROSTER section strip,
        /// up to eight rows, a key-hint footer and the tab bar. Its height is 44 + 36 + 8×72 + 36 +
        /// 12 = 704 px. This layout reads contacts.Count directly, so it needs a non-null list.
        /// </summary>
        private static void RenderContactListLegacy(List<Contact> contacts)
        {
            try
            {
                int rowH = 72; int rowPad = 18; int headerH = 44; int sectionH = 36; int footerH = 36; int rowsVisible = 8;
                int w = 540; int x = 1340;
                int panelH = headerH + sectionH + rowsVisible * rowH + footerH + 12;
                DrawRect(x, V3_ANCHOR_Y, w, panelH, BgPanel);
                DrawRect(x, V3_ANCHOR_Y, w, headerH, BgRaised);
                DrawRect(x, V3_ANCHOR_Y + headerH, w, 1, AccentTealDim);
                DrawText("MESSAGES", x + rowPad, V3_ANCHOR_Y + 11, 0.50f, TextPrimary, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                // The count badge appears only for a non-empty list. It is vertically centred in
                // the 44-px header: (44 − 20) / 2 + 1 = 13 px down.
                if (contacts.Count > 0) { var cStr = contacts.Count.ToString(); var badgePad = 36; DrawRect(x + w - rowPad - badgePad, V3_ANCHOR_Y + (headerH - 20) / 2 + 1, badgePad, 20, BgInput); DrawText(cStr, x + w - rowPad - badgePad / 2, V3_ANCHOR_Y + (headerH - 20) / 2 + 3, 0.30f, AccentTeal, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center); }
                int secY = V3_ANCHOR_Y + headerH + 1;
                DrawRect(x, secY, w, sectionH, BgRaised);
                DrawText("CONTACTS", x + 135, secY + 9, 0.36f, TextPrimary, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                DrawText("ROSTER", x + 405, secY + 9, 0.32f, TextMuted, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                // The teal underline spans x+97 to x+173, centred on x+135 under the active
                // CONTACTS label.
                DrawRect(x + 97, secY + sectionH - 2, 76, 2, AccentTeal);
                int listStartY = secY + sectionH + 6;
                // 1610 is the panel's horizontal centre (1340 + 540/2). The empty message starts
                // 8×72/2 − 40 = 248 px below the list top.
                if (contacts.Count == 0) { int emptyY = listStartY + rowsVisible * rowH / 2 - 40; DrawText("No numbers saved yet", 1610, emptyY, 0.42f, TextSecondary, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center); DrawText("Earn trust and real contacts show up here", 1610, emptyY + 32, 0.28f, TextMuted, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center); DrawText("press TAB to see everyone you've met", 1610, emptyY + 76, 0.26f, AccentTealDim, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center); }
                else
                {
                    // Same centring window as the V4 layout with 8 rows, but selectedIdx is read
                    // without clamping here. For example, selectedIdx 3 with 20 contacts gives
                    // min(12, −1), which becomes 0.
                    int firstShown = Math.Max(0, Math.Min(contacts.Count - rowsVisible, selectedIdx - rowsVisible / 2));
                    int lastShown = Math.Min(contacts.Count, firstShown + rowsVisible);
                    int y = listStartY;
                    // The game timer is read once so every row's online check uses the same
                    // instant.
                    int now = Game.GameTime;
                    for (int i = firstShown; i < lastShown; i++)
                    {
                        var c = contacts[i];
                        bool selected = (i == selectedIdx);
                        OtbCore.NpcRecord rec = null;
                        // Looks up the contact's NPC record for the avatar and the online dot. If
                        // no record matches, rec stays null and DrawAvatar receives null.
                        try { foreach (var r in OtbCore.AllNpcRecords()) { if (r != null && r.Fingerprint == c.Fingerprint) { rec = r; break; } } } catch { }
                        if (selected) { DrawRect(x, y, w, rowH, BgRaised); DrawRect(x, y, 3, rowH, AccentTeal); }
                        // The divider is left off under the last drawn row.
                        if (i < lastShown - 1) { DrawRect(x + rowPad, y + rowH - 1, w - rowPad * 2, 1, Divider); }
                        int avSize = 48, avX = x + rowPad, avY = y + (rowH - avSize) / 2;
                        DrawAvatar(rec, avX, avY, avSize);
                        // A contact seen within the last 300000 ms gets a 12-px teal dot at the
                        // avatar's lower-right corner. A 16-px square in the panel colour is drawn
                        // behind it first to make a ring, and the dot sticks out 2 px past the
                        // avatar edge.
                        if (rec != null && (now - rec.LastSeenGameTime) < 300000) { var dotSize = 12; var dotX = avX + avSize - dotSize + 2; var dotY = avY + avSize - dotSize + 2; DrawRect(dotX - 2, dotY - 2, dotSize + 4, dotSize + 4, BgPanel); DrawRect(dotX, dotY, dotSize, dotSize, AccentTeal); }
                        int textLeft = x + rowPad + avSize + 14; int textW = w - (avSize + rowPad * 2 + 14) - 70;
                        DrawText(c.DisplayName, textLeft, y + 12, 0.42f, TextPrimary, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                        string prev = "";
                        int lastSentTime = 0;
                        bool lastFrom = false;
                        // From the last message: its text becomes the preview, its send time
                        // drives the age label, and lastFrom is true only when the message came in
                        // from the contact. Messages the player sent get a "You: " prefix.
                        try { var th = GetThread(c.Fingerprint); if (th != null && th.Count > 0) { var last = th[th.Count - 1]; prev = last?.Text ?? ""; lastSentTime = last?.SentAtGameTime ?? 0; lastFrom = last != null && !last.FromPlayer; if (last != null && last.FromPlayer) prev = "You: " + prev; } } catch { }
                        // With no usable message text, the preview falls back to the contact's
                        // tier, or "Stranger" when the tier is null.
                        if (string.IsNullOrEmpty(prev)) prev = c.Tier ?? "Stranger";
                        // Cut to 38 characters plus "..." to fit beside the right-hand label.
                        if (prev.Length > 38) prev = prev.Substring(0, 38) + "...";
                        DrawText(prev, textLeft, y + 40, 0.30f, lastFrom ? TextPrimary : TextSecondary, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Left);
                        // The right-hand label shows the last message's relative time, or the
                        // phone number when there is no send time.
                        if (lastSentTime > 0) { var ageText = FormatRelativeTime(lastSentTime); DrawText(ageText, x + w - rowPad, y + 14, 0.26f, TextMuted, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Right); } else { DrawText(c.PhoneNumber, x + w - rowPad, y + 14, 0.26f, TextMuted, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Right); }
                        // A small teal dot marks rows whose last message is incoming.
                        if (lastFrom && lastSentTime > 0) { var dotSize = 8; DrawRect(x + w - rowPad - dotSize - 2, y + 42, dotSize, dotSize, AccentTeal); }
                        y += rowH;
                    }
                }
                // The footer sits on the panel's bottom 36 px, at 704 − 36 = 668 px below the
                // anchor.
                int footerY = V3_ANCHOR_Y + panelH - footerH;
                DrawRect(x, footerY, w, footerH, BgRaised); DrawRect(x, footerY, w, 1, Divider);
                DrawText("↑↓  navigate    ENTER  chat    TAB  roster    →  close", 1610, footerY + 11, 0.28f, TextMuted, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center);
                // The legacy tab bar is always given an unread count of 0.
                DrawTabBar(x, V3_ANCHOR_Y, w, panelH, "chats", 0);
            }
            catch { }
        }

        /// <summary>
        /// Shortcut that draws left-aligned text in ChaletLondon.
        /// </summary>
        private static void DrawText(string text, int x, int y, float scale, Color color)
        {
            DrawText(text, x, y, scale, color, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Left);
        }

        /// <summary>
        /// Draws one string through the native text commands. Pixel coordinates are converted to
        /// the normalised screen space by OtbUiSprites, font and style state are set, and then the
        /// BEGIN/ADD/END display sequence runs.
        /// </summary>
        private static void DrawText(string text, int x, int y, float scale, Color color, GTA.UI.Font font, GTA.UI.Alignment align)
        {
            try
            {
                // Null or empty text draws nothing and sets no native text state.
                if (string.IsNullOrEmpty(text))
                    return;
                float cx = OtbUiSprites.NormX(x);
                float cy = OtbUiSprites.NormY(y);
                int fontInt = 0;
                // Maps the managed font enum to native font ids. Fonts not listed fall back to 0.
                switch (font)
                {
                    case GTA.UI.Font.ChaletLondon: fontInt = 0; break;
                    case GTA.UI.Font.HouseScript: fontInt = 1; break;
                    case GTA.UI.Font.Monospace: fontInt = 2; break;
                    case GTA.UI.Font.ChaletComprimeCologne: fontInt = 4; break;
                    case GTA.UI.Font.Pricedown: fontInt = 7; break;
                    default: fontInt = 0; break;
                }
                Function.Call(Hash.SET_TEXT_FONT, fontInt);
                float s = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, s, s);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_DROP_SHADOW);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                // Centre, justification and wrap are reset on every call because native text
                // settings carry over only to the next draw. A wrap of 0..1 spans the whole screen
                // width.
                Function.Call(Hash.SET_TEXT_CENTRE, false);
                Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, false);
                Function.Call(Hash.SET_TEXT_WRAP, 0f, 1f);
                switch (align)
                {
                    case GTA.UI.Alignment.Center:
                        Function.Call(Hash.SET_TEXT_CENTRE, true);
                        break;
                    case GTA.UI.Alignment.Right:
                        Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
                        // For right alignment the wrap's right edge is set to cx, so the text ends
                        // at x instead of starting there.
                        Function.Call(Hash.SET_TEXT_WRAP, 0f, cx);
                        break;
                }
                // The "STRING" format with a player-name substring displays the text as given.
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, cx, cy);
            }
            catch { }
        }

        /// <summary>
        /// DRAW_RECT takes a normalised centre and size, so the top-left pixel box is converted to
        /// its centre. For example, x 100 and w 50 give a centre of 125 px before normalising.
        /// </summary>
        private static void DrawRect(int x, int y, int w, int h, Color color)
        {
            try
            {
                // A rectangle that OtbUiSprites treats as full-screen is drawn at exact centre 0.5
                // and size 1 on each axis, so it covers the whole screen.
                float cx = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 0.5f : OtbUiSprites.NormX(x + w / 2f);
                float cy = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 0.5f : OtbUiSprites.NormY(y + h / 2f);
                float cw = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 1f : OtbUiSprites.NormW(w);
                float ch = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 1f : OtbUiSprites.NormH(h);
                Function.Call(Hash.DRAW_RECT, cx, cy, cw, ch, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
            }
            catch { }
        }

        /// <summary>
        /// Builds the phone sprite folder once and caches it in _phoneSpriteDir. Later calls return
        /// the cached path.
        /// </summary>
        private static string PhoneSpriteDir
        {
            get
            {
                if (_phoneSpriteDir != null) return _phoneSpriteDir;
                try
                {
                    string scriptsDir = "scripts";
                    // If LSL.ScriptsDirectory throws or is null, the relative folder "scripts" is
                    // used instead.
                    try { scriptsDir = LSL.ScriptsDirectory ?? "scripts"; } catch { }
                    _phoneSpriteDir = System.IO.Path.Combine(scriptsDir, "OnTheBlock", "sprites", "phone");
                }
                catch { _phoneSpriteDir = "scripts\\OnTheBlock\\sprites\\phone"; }
                return _phoneSpriteDir;
            }
        }

        // Draws a PNG from sprites/phone/<fileName> at the given
        // screen coords (w × h).
        private static void DrawPng(string fileName, int x, int y, int w, int h, int alpha = 255)
        {
            try
            {
                string path = System.IO.Path.Combine(PhoneSpriteDir, fileName);
                // A missing image file is skipped silently.
                if (!System.IO.File.Exists(path))
                    return;
                var sprite = new GTA.UI.CustomSprite(path, new System.Drawing.SizeF(w, h),
                    new System.Drawing.PointF(x, y), Color.FromArgb(alpha, 255, 255, 255));
                sprite.Draw();
            }
            catch { }
        }

        // Plants the mockup at its design left/top.
        private static void DrawPhoneBackdrop(string fileName)
        {
            DrawPng(fileName, V4_AX, V4_AY, V4_W, V4_H, 255);
        }

        // Renders a letter-keyed avatar sprite at (x, y). Falls back to a
        // gray square with "?" when the letter isn't A–Z.
        private static void DrawAvatarPng(string letter, string colorName, int x, int y, int size)
        {
            if (string.IsNullOrEmpty(letter))
                letter = "?";
            // Only the first character counts, upper-cased. For example, "bob" with colour "gold"
            // loads avatars\gold_B.png.
            char ch = char.ToUpperInvariant(letter[0]);
            if (ch < 'A' || ch > 'Z')
                ch = '?';
            if (ch == '?')
            {
                Color fallback = Color.FromArgb(255, 90, 100, 120);
                DrawRect(x, y, size, size, fallback);
                // The question mark's scale grows with the square: size 48 gives 48/200 + 0.30 =
                // 0.54.
                DrawText("?", x + size / 2, y + size / 5, size / 200f + 0.30f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                return;
            }
            // The path is relative to the phone sprite folder. A null colour name means "teal".
            string rel = "avatars\\" + (colorName ?? "teal") + "_" + ch + ".png";
            DrawPng(rel, x, y, size, size, 255);
        }

        /// <summary>
        /// Maps a V4 palette colour to the sprite colour prefix used by DrawAvatarPng. Any other
        /// colour, V4_Teal included, maps to "teal".
        /// </summary>
        private static string AvatarColorName(Color c)
        {
            if (c == V4_Gold) return "gold";
            if (c == V4_Blue) return "blue";
            if (c == V4_Purple) return "purple";
            if (c == V4_Red) return "red";
            if (c == V4_Fg2) return "gray";
            return "teal";
        }

        // Deterministic color per-contact via fingerprint hash. Picks from
        // an 8-color avatar palette.
        private static Color AvatarColor(Contact c)
        {
            int h = 0;
            // A polynomial hash over the fingerprint, with int overflow wrapping. For example,
            // "ab" gives 97×31 + 98 = 3105, and 3105 % 8 = 1 selects the second colour. A null
            // fingerprint hashes to 0, the first colour.
            try { string fp = c.Fingerprint ?? ""; foreach (char ch in fp) h = h * 31 + (int)ch; } catch { }
            Color[] palette = new Color[]
            {
                Color.FromArgb(255, 230, 92, 92),
                Color.FromArgb(255, 240, 152, 60),
                Color.FromArgb(255, 240, 200, 70),
                Color.FromArgb(255, 100, 200, 100),
                Color.FromArgb(255, 70, 160, 220),
                Color.FromArgb(255, 170, 100, 220),
                Color.FromArgb(255, 220, 110, 170),
                Color.FromArgb(255, 110, 200, 200)
            };
            return palette[Math.Abs(h) % palette.Length];
        }

        /// <summary>
        /// Badge text for the five named tiers. Any other value, including null, shows the Stranger
        /// badge.
        /// </summary>
        private static string TierBadge(string tier)
        {
            switch (tier)
            {
                case "Soulmate": return "💖 Soulmate";
                case "Steady": return "❤️ Steady";
                case "Dating": return "💛 Dating";
                case "Talking": return "🟢 Talking";
                case "Flirting": return "🟡 Flirting";
                default: return "⚪ Stranger";
            }
        }

        /// <summary>
        /// Colours match TierBadge's five tiers. Anything else is light gray.
        /// </summary>
        private static Color TierColor(string tier)
        {
            switch (tier)
            {
                case "Soulmate": return Color.FromArgb(255, 255, 130, 200);
                case "Steady": return Color.FromArgb(255, 240, 100, 100);
                case "Dating": return Color.FromArgb(255, 240, 200, 80);
                case "Talking": return Color.FromArgb(255, 130, 220, 130);
                case "Flirting": return Color.FromArgb(255, 240, 220, 120);
                default: return Color.FromArgb(255, 180, 180, 180);
            }
        }

        /// <summary>
        /// Finds the NPC record for the chat that is currently open, matching fingerprints
        /// case-insensitively, unlike the exact matches in the row lookups. Returns null when no
        /// chat is active, nothing matches, or enumerating the records throws.
        /// </summary>
        private static OtbCore.NpcRecord ActiveChatRecord()
        {
            if (string.IsNullOrEmpty(activeChatFingerprint)) return null;
            try
            {
                foreach (var r in OtbCore.AllNpcRecords())
                {
                    if (r != null && string.Equals(r.Fingerprint, activeChatFingerprint, StringComparison.OrdinalIgnoreCase))
                        return r;
                }
            }
            catch { }
            return null;
        }
    }
}
