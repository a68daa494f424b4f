/*
 * Draws the phone's home screen in three visual styles: an anchored layout built from the V3
 * helpers, a right-aligned colour-deck card, and an app-list card. The two contact-based layouts
 * follow the same path. Each reads the game clock and the player's model, calls BuildContactList,
 * and counts incoming messages from the last three minutes through GetThread. It then draws recent
 * avatars, up to four conversation rows, four app tiles and a tab bar. The only field written here
 * is homeSelectedIdx, which those two layouts clamp to the rows they actually show. The V3 and V4
 * helpers at the end offset relative coordinates by fixed anchors before calling DrawRect and
 * DrawText.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NAudio.Wave;
namespace RaldaLia
{
    internal static partial class OtbPhoneApp
    {
        /// <summary>
        /// Renders the anchored home layout. Every coordinate passed to V3_Rect and V3_Text is
        /// relative to the V3 anchor, and FX/FY add that anchor. Contact data, thread messages and
        /// feed counters are only read here, except for homeSelectedIdx, which gets clamped.
        /// </summary>
        private static void RenderHomeV3Layout()
        {
            // Any exception in the body is swallowed, so a failure stops drawing for this call and
            // never reaches the caller.
            try
            {
                V3_StatusBar();

                // Used when the native clock call throws; 21 falls into the "Late night" branch
                // below.
                int gameHour = 21;
                try
                {
                    gameHour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
                }
                catch
                {
                }
                // Hour buckets are half-open ranges: 5–11 morning, 12–16 afternoon, 17–20 evening,
                // everything else late night. For example, hour 14 gives "Good afternoon" and hour
                // 3 gives "Late night".
                string greetWord = (gameHour >= 5 && gameHour < 12) ? "Good morning"
                    : (gameHour >= 12 && gameHour < 17) ? "Good afternoon"
                    : (gameHour >= 17 && gameHour < 21) ? "Good evening"
                    : "Late night";
                // Stays "Player" unless the player ped's model hash equals one of the three values
                // checked below; any other model keeps the fallback.
                string playerCharName = "Player";
                try
                {
                    GTA.Ped playerPed = LSL.player?.Character;
                    if (playerPed != null)
                    {
                        int modelHash = playerPed.Model.Hash;
                        if (modelHash == -1692214353) playerCharName = "Franklin";
                        else if (modelHash == 225514697) playerCharName = "Michael";
                        else if (modelHash == -1686040670) playerCharName = "Trevor";
                    }
                }
                catch
                {
                }
                V3_Text(greetWord + ", ", 22, MAX_MESSAGES_PER_THREAD, 0.55f, V3_Fg, GTA.UI.Alignment.Left);
                // The name is placed after the greeting using a fixed 12 units per character
                // estimate. For "Good evening" (12 chars), x = 22 + (12 + 2) * 12 = 190, where the
                // +2 covers the ", " suffix.
                V3_Text(playerCharName, 22 + (greetWord.Length + 2) * 12, MAX_MESSAGES_PER_THREAD, 0.55f, V3_Teal, GTA.UI.Alignment.Left);
                // The date line is upper-cased, and any bullet separator is swapped for a middle
                // dot.
                V3_Text(BuildDateLine().ToUpperInvariant().Replace("•", "·"), 22, 96, 0.22f, V3_Fg3, GTA.UI.Alignment.Left);

                // Search box: a filled panel with four 1-unit hairlines forming its border, from x
                // 22 to 557 and y 130 to 167.
                V3_Rect(22, 130, 536, 38, V3_Panel);
                V3_Rect(22, 130, 536, 1, V3_Hairline);
                V3_Rect(22, 167, 536, 1, V3_Hairline);
                V3_Rect(22, 130, 1, 38, V3_Hairline);
                V3_Rect(557, 130, 1, 38, V3_Hairline);
                // A 10x10 outline square built from four 1-unit lines acts as the search icon.
                V3_Rect(38, 142, 10, 1, V3_Fg3);
                V3_Rect(38, 151, 10, 1, V3_Fg3);
                V3_Rect(38, 142, 1, 10, V3_Fg3);
                V3_Rect(47, 142, 1, 10, V3_Fg3);
                V3_Text("Search people, posts, places...", 62, 142, 0.26f, V3_Fg3, GTA.UI.Alignment.Left);
                V3_Rect(528, 138, 18, 22, V3_Panel3);
                V3_Text("/", 537, 140, 0.3f, V3_Fg2, GTA.UI.Alignment.Center);

                V3_Rect(22, 196, 16, 2, V3_Fg3);
                V3_Text("RECENTS", 44, 188, 0.2f, V3_Fg3, GTA.UI.Alignment.Left);
                V3_Text("EDIT ►", 558, 188, 0.2f, V3_Teal, GTA.UI.Alignment.Right);
                var contacts = BuildContactList();
                // Slot 0 holds the "+ you" tile drawn just below, and slots 1–5 hold contacts, so
                // at most five contacts appear in the recents strip.
                int[] avX = { 22, 84, 146, 208, 270, 332 };
                var avColors = new Color[] { V3_Gold, V3_Verified, V3_Teal, V3_Purple, V3_Fg2, V3_Red };
                V3_Rect(22, 210, 48, 48, V3_Panel);
                V3_Text("+", 46, 218, 0.55f, V3_Fg3, GTA.UI.Alignment.Center);
                V3_Text("you", 46, 270, 0.2f, V3_Fg2, GTA.UI.Alignment.Center);
                // Loop index i starts at 1 to match the avX slot. Contact index i - 1 reads
                // contacts 0..4, and the loop stops early when the list is null or shorter.
                for (int i = 1; i < 6; i++)
                {
                    if (contacts == null || i - 1 >= contacts.Count) break;
                    var c = contacts[i - 1];
                    string firstName = (c.DisplayName ?? "?").Split(' ')[0];
                    string initial = string.IsNullOrEmpty(firstName) ? "?" : firstName.Substring(0, 1).ToUpperInvariant();
                    // The colour comes from the slot index, not the contact index, so contact 0 in
                    // slot 1 gets avColors[1].
                    var avColor = avColors[i % avColors.Length];
                    int avX_ = avX[i];
                    V3_Rect(avX_, 210, 48, 48, avColor);
                    V3_Text(initial, avX_ + 24, 218, 0.5f, V3_Bg, GTA.UI.Alignment.Center);
                    // A contact counts as online when its last-seen time is under 600,000 ms
                    // behind the current game timer. Online contacts get a teal dot on a
                    // background-coloured ring.
                    bool isOnline = GTA.Game.GameTime - c.LastSeenGameTime < 600000;
                    if (isOnline)
                    {
                        V3_Rect(avX_ + 38, 246, 14, 14, V3_Bg);
                        V3_Rect(avX_ + 40, 248, 10, 10, V3_Teal);
                    }
                    // Names longer than 7 characters are cut to their first 7, with no ellipsis.
                    string truncName = firstName.Length > 7 ? firstName.Substring(0, 7) : firstName;
                    V3_Text(truncName, avX_ + 24, 270, 0.2f, V3_Fg2, GTA.UI.Alignment.Center);
                }

                // Total of non-player messages sent within the last 180,000 ms across all
                // contacts' threads. Null threads and null messages are skipped, and any exception
                // leaves the partial count as it was.
                int newMsgCount = 0;
                try
                {
                    foreach (var c in contacts ?? new List<OtbPhoneApp.Contact>())
                    {
                        var thread = GetThread(c.Fingerprint);
                        if (thread == null) continue;
                        foreach (var m in thread)
                            if (m != null && !m.FromPlayer && GTA.Game.GameTime - m.SentAtGameTime < 180_000)
                                newMsgCount++;
                    }
                }
                catch
                {
                }
                V3_Rect(22, 320, 16, 2, V3_Fg3);
                V3_Text("CONVERSATIONS", 44, 312, 0.2f, V3_Fg3, GTA.UI.Alignment.Left);
                if (newMsgCount > 0)
                    V3_Text(newMsgCount + " NEW ●", 558, 312, 0.2f, V3_Teal, GTA.UI.Alignment.Right);

                // Rows are taken from the contact list itself, one per contact, capped at four.
                var threads = contacts?.Count ?? 0;
                int shown = Math.Min(4, threads);
                // Clamps the shared selection into 0..shown-1. With no contacts it becomes 0, and
                // with three contacts a stored 7 becomes 2, so key handling elsewhere can never
                // leave it past the last row.
                homeSelectedIdx = Math.Max(0, Math.Min(homeSelectedIdx, Math.Max(0, shown - 1)));
                for (int i = 0; i < shown; i++)
                {
                    var c = contacts[i];
                    // Each row is 72 units tall starting at y 336, so four rows end at 624, just
                    // above the APPS header at 636.
                    int ty = 336 + i * 72;
                    bool sel = (i == homeSelectedIdx);
                    V3_Rect(0, ty + 71, 580, 1, V3_Hairline);
                    string firstName = (c.DisplayName ?? "?").Split(' ')[0];
                    string initial = string.IsNullOrEmpty(firstName) ? "?" : firstName.Substring(0, 1).ToUpperInvariant();
                    // Here the colour is indexed by the row number i, so row 0 uses V3_Gold.
                    var avColor = avColors[i % avColors.Length];
                    V3_Rect(22, ty + 12, 48, 48, avColor);
                    V3_Text(initial, 46, ty + 20, 0.5f, V3_Bg, GTA.UI.Alignment.Center);
                    V3_Text(c.DisplayName ?? "(unnamed)", 84, ty + 14, 0.32f, V3_Fg, GTA.UI.Alignment.Left);
                    // Contacts flagged female get a small "GF" tag after the name.
                    if (c.IsFemale)
                    {
                        V3_Rect(190, ty + 18, 22, 14, V3_TealDim);
                        V3_Text("GF", 201, ty + 19, 0.18f, V3_Teal, GTA.UI.Alignment.Center);
                    }
                    // The preview is the last message in the thread, prefixed with "you: " when
                    // the player sent it. It stays at the placeholder if the thread is empty,
                    // missing, ends in null or throws.
                    string preview = "(no messages yet)";
                    int newCount = 0;
                    bool isNew = false;
                    try
                    {
                        var thread = GetThread(c.Fingerprint);
                        if (thread != null && thread.Count > 0)
                        {
                            var last = thread[thread.Count - 1];
                            if (last != null) preview = (last.FromPlayer ? "you: " : "") + last.Text;
                            // Same three-minute incoming-message rule as the header total, but
                            // limited to this contact's thread.
                            foreach (var m in thread)
                                if (m != null && !m.FromPlayer && GTA.Game.GameTime - m.SentAtGameTime < 180_000)
                                    newCount++;
                        }
                    }
                    catch
                    {
                    }
                    // Previews over 58 characters are cut to 58 and end with "...", so the shown
                    // text is at most 61 characters.
                    if (preview.Length > 58) preview = preview.Substring(0, 58) + "...";
                    V3_Text(preview, 84, ty + 40, 0.24f, isNew ? V3_Teal : V3_Fg2, GTA.UI.Alignment.Left);
                    // Clamped at 0 so a last-seen time ahead of the game timer formats as zero age
                    // rather than a negative.
                    int ageMs = Math.Max(0, GTA.Game.GameTime - c.LastSeenGameTime);
                    string lastSeenText = FormatGameTimeRelative(ageMs);
                    // Highlights the relative time in teal when the formatted text ends in "m" or
                    // is exactly "now".
                    bool lastSeenIsNew = lastSeenText.EndsWith("m") || lastSeenText == "now";
                    V3_Text(lastSeenText, 558, ty + 14, 0.2f, lastSeenIsNew ? V3_Teal : V3_Fg3, GTA.UI.Alignment.Right);
                    if (newCount > 0)
                    {
                        V3_Rect(536, ty + 40, 22, 18, V3_Teal);
                        // Per-row counts above 99 display as "99+".
                        V3_Text(newCount > 99 ? "99+" : newCount.ToString(), 547, ty + 41, 0.22f, V3_Bg, GTA.UI.Alignment.Center);
                    }
                    // The selection highlight is drawn last in the row, after the avatar, texts
                    // and badge.
                    if (sel) V3_Selection(0, ty, 580, 72);
                }

                V3_Rect(22, 644, 16, 2, V3_Fg3);
                V3_Text("APPS", 44, 636, 0.2f, V3_Fg3, GTA.UI.Alignment.Left);
                V3_Text("[1-4]", 558, 636, 0.2f, V3_Fg3, GTA.UI.Alignment.Right);
                int[] appLeftXs = { 22, 160, 298, 436 };
                // The STREETS badge shows OtbTwitterFeed.Count, the ALERTS badge shows the unread
                // DM count, and ROSTER and FEED never show a badge.
                var tabs = new (string label, string icon, int badge, Color accent)[]
                {
                    ("STREETS", "streets", OtbTwitterFeed.Count > 0 ? OtbTwitterFeed.Count : 0, V3_Teal),
                    ("ROSTER", "roster", 0, V3_Gold),
                    ("FEED", "feed", 0, V3_Verified),
                    ("ALERTS", "bell", OtbTwitterFeed.UnreadDmCount, V3_Red),
                };
                for (int i = 0; i < 4; i++)
                {
                    int tx = appLeftXs[i];
                    V3_Rect(tx, 660, 130, 88, V3_Panel);
                    V3_Rect(tx, 660, 130, 1, V3_Hairline);
                    V3_Rect(tx, 747, 130, 1, V3_Hairline);
                    V3_Rect(tx, 660, 1, 88, V3_Hairline);
                    V3_Rect(tx + 129, 660, 1, 88, V3_Hairline);
                    // DrawTabIcon takes absolute coordinates, so this call applies FX/FY itself
                    // instead of going through V3_Rect/V3_Text.
                    DrawTabIcon(FX(tx + 25), FY(685), tabs[i].icon, tabs[i].accent);
                    V3_Text(tabs[i].label, tx + 12, 720, 0.22f, V3_Fg, GTA.UI.Alignment.Left);
                    V3_Text("[" + (i + 1) + "]", tx + 114, 670, 0.18f, V3_Fg4, GTA.UI.Alignment.Right);
                    if (tabs[i].badge > 0)
                    {
                        V3_Rect(tx + 106, 668, 18, 14, V3_Red);
                        // Tile badges cap at "9+", unlike the row badges, which cap at "99+".
                        V3_Text(tabs[i].badge > 9 ? "9+" : tabs[i].badge.ToString(), tx + 115, 669, 0.2f, V3_Fg, GTA.UI.Alignment.Center);
                    }
                }

                // Only the chats tab receives a badge value, the same three-minute total counted
                // above.
                V3_TabBar("chats", newMsgCount, 0, 0, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renders the colour-deck home card with the CD_ drawing helpers. Its content mirrors the
        /// V3 layout: greeting, search, recents, conversations and apps. It works in absolute
        /// coordinates computed from a card origin rather than through FX/FY.
        /// </summary>
        private static void RenderHomeColorDeck()
        {
            try
            {
                const int W = 580;
                const int H = 920;
                // The card is pinned 40 units from the right edge of a 1920-wide space: 1920 - 580
                // - 40 = 1300.
                int cX = 1920 - W - 40;
                int cY = V3_ANCHOR_Y;
                DrawRect(cX, cY, W, H, CD_Bg);
                DrawRect(cX, cY, W, 2, CD_Bg2);
                DrawRect(cX, cY + H - 2, W, 2, CD_Bg2);
                CD_DrawStatusBar(cX, cY, W);
                // Content starts 14 units below the status bar, and every later section's y is
                // derived from this value.
                int y = cY + CD_STATUS_H + 14;

                int gameHour = 21;
                try
                {
                    gameHour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
                }
                catch
                {
                }
                string greetWord = BuildGreeting(gameHour);
                string dateText = BuildDateLine();
                string firstName = null;
                try
                {
                    GTA.Ped playerPed = LSL.player?.Character;
                    if (playerPed != null)
                    {
                        int modelHash = playerPed.Model.Hash;
                        if (modelHash == -1692214353) firstName = "Franklin";
                        else if (modelHash == 225514697) firstName = "Michael";
                        else if (modelHash == -1686040670) firstName = "Trevor";
                    }
                }
                catch
                {
                }

                // If a first name was found, ", Name" is removed from the greeting text and the
                // name is drawn separately in teal. If the greeting does not contain that pattern,
                // Replace leaves it unchanged.
                string postFirstHome = string.IsNullOrEmpty(firstName) ? greetWord : greetWord.Replace(", " + firstName, ", ");
                DrawText(postFirstHome, cX + 22, y, 0.62f, CD_Fg, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                if (!string.IsNullOrEmpty(firstName))
                {
                    // The name's x offset is estimated at 11 units per character of the remaining
                    // greeting.
                    int postFirstLenHome = postFirstHome.Length * 11;
                    DrawText(firstName, cX + 22 + postFirstLenHome, y, 0.62f, CD_Teal, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                }
                DrawText((dateText ?? "").ToUpperInvariant(), cX + 22, y + 38, 0.24f, CD_Fg3, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);

                int yS = y + 72;
                CD_DrawSearchBar(cX, yS, W, "Search people, posts, places...");

                int yRecents = yS + 58;
                CD_DrawSectionLabel(cX, yRecents, W, "Recents", "EDIT");
                int yAvatars = yRecents + 22;
                var avatarColors = new Color[] { CD_Gold, CD_Verified, CD_Teal, CD_Purple, CD_Fg2 };
                var contacts = BuildContactList();
                // Up to five contact avatars follow the "+ you" tile, and each one advances the x
                // position by TAB_BAR_H.
                int avCount = Math.Min(5, contacts?.Count ?? 0);
                int acx = cX + 22;
                CD_DrawAvatar(acx + 24, yAvatars + 24, 48, "+", CD_Panel, false, false);
                DrawText("you", acx + 24, yAvatars + 56, 0.22f, CD_Fg2, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                acx += TAB_BAR_H;
                for (int i = 0; i < avCount; i++)
                {
                    var c = contacts[i];
                    string fn = (c.DisplayName ?? "?").Split(' ')[0];
                    string initial = string.IsNullOrEmpty(fn) ? "?" : fn.Substring(0, 1).ToUpperInvariant();
                    // Five colours cycle here, so the sixth contact would reuse the first colour.
                    var avc = avatarColors[i % avatarColors.Length];
                    bool onlineAv = GTA.Game.GameTime - c.LastSeenGameTime < 600_000;
                    CD_DrawAvatar(acx + 24, yAvatars + 24, 48, initial, avc, onlineAv, false);
                    DrawText(fn.Length > 7 ? fn.Substring(0, 7) : fn, acx + 24, yAvatars + 56, 0.22f, CD_Fg2, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    acx += TAB_BAR_H;
                }

                int ySec2 = yAvatars + 88;
                int newMsgCount = 0;
                // Counts non-player messages from the last 180,000 ms across every contact, not
                // only the ones shown. A thrown exception keeps the count reached so far.
                try
                {
                    foreach (var c in contacts ?? new List<OtbPhoneApp.Contact>())
                    {
                        var thread = GetThread(c.Fingerprint);
                        if (thread == null) continue;
                        foreach (var m in thread)
                            if (m != null && !m.FromPlayer && GTA.Game.GameTime - m.SentAtGameTime < 180_000)
                                newMsgCount++;
                    }
                }
                catch
                {
                }
                // The section header's right-hand text is omitted (null) when there are no recent
                // incoming messages.
                CD_DrawSectionLabel(cX, ySec2, W, "Conversations", newMsgCount > 0 ? (newMsgCount + " NEW") : null);
                int yThreads = ySec2 + 22;
                int threads = contacts?.Count ?? 0;
                int shown2 = Math.Min(4, threads);
                // Same clamp as the V3 layout: selection is kept within the up-to-four rows
                // actually drawn, or 0 when none are.
                homeSelectedIdx = Math.Max(0, Math.Min(homeSelectedIdx, Math.Max(0, shown2 - 1)));
                for (int i = 0; i < shown2; i++)
                {
                    var c = contacts[i];
                    string cfn = (c.DisplayName ?? "?").Split(' ')[0];
                    string cinit = string.IsNullOrEmpty(cfn) ? "?" : cfn.Substring(0, 1).ToUpperInvariant();
                    var cavc = avatarColors[i % avatarColors.Length];
                    bool cOnline = GTA.Game.GameTime - c.LastSeenGameTime < 600_000;
                    string preview = "(no messages yet)";
                    int newCount = 0;
                    try
                    {
                        var thread = GetThread(c.Fingerprint);
                        if (thread != null && thread.Count > 0)
                        {
                            var last = thread[thread.Count - 1];
                            if (last != null) preview = (last.FromPlayer ? "you: " : "") + last.Text;
                            foreach (var m in thread)
                                if (m != null && !m.FromPlayer && GTA.Game.GameTime - m.SentAtGameTime < 180_000)
                                    newCount++;
                        }
                    }
                    catch
                    {
                    }
                    int ageMs = Math.Max(0, GTA.Game.GameTime - c.LastSeenGameTime);
                    string rel = FormatGameTimeRelative(ageMs);
                    bool selected = (i == homeSelectedIdx);
                    // Thread rows are 72 units apart. The row helper receives the preview, the
                    // relative last-seen text, the unread count, the online flag and whether this
                    // row is selected.
                    CD_DrawThreadRow(cX, yThreads + i * 72, W, cinit, cavc, c.DisplayName, null, CD_Fg2, CD_Panel2, preview, rel, newCount, cOnline, selected, false);
                }

                // The Apps section follows directly after however many thread rows were drawn, so
                // it moves up when there are fewer than four contacts.
                int yRec = yThreads + shown2 * 72 + 8;
                CD_DrawSectionLabel(cX, yRec, W, "Apps", "[1-4]");
                int yTiles = yRec + 22;
                int tileLeft = cX + 22;
                // Four tiles with three 12-unit gaps fit the card minus 22-unit margins: (580 - 44
                // - 36) / 4 = 125, so tiles sit 137 units apart.
                int tileW = (W - 44 - 36) / 4;
                int tileH = TAB_BAR_H;
                string[] tileLabels = { "STREETS", "ROSTER", "FEED", "ALERTS" };
                string[] tileIcons = { "streets", "roster", "feed", "bell" };
                int[] tileBadges = { OtbTwitterFeed.Count > 0 ? OtbTwitterFeed.Count : 0, 0, 0, OtbTwitterFeed.UnreadDmCount };
                for (int t = 0; t < 4; t++)
                {
                    int tx = tileLeft + t * (tileW + 12);
                    DrawRect(tx, yTiles, tileW, tileH, CD_Panel);
                    DrawRect(tx, yTiles, tileW, 1, CD_Hairline);
                    DrawRect(tx, yTiles + tileH - 1, tileW, 1, CD_Hairline);
                    DrawTabIcon(tx + tileW / 2, yTiles + 18, tileIcons[t], CD_Fg2);
                    DrawText(tileLabels[t], tx + tileW / 2, yTiles + 36, 0.22f, CD_Fg, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    DrawText("[" + (t + 1) + "]", tx + tileW / 2, yTiles + MAX_MESSAGES_PER_THREAD, 0.2f, CD_Teal, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    if (tileBadges[t] > 0)
                    {
                        DrawRect(tx + tileW - 18, yTiles + 4, 16, 14, CD_Red);
                        // Tile badges here cap at "99+" and use white text on red.
                        DrawText(tileBadges[t] > 99 ? "99+" : tileBadges[t].ToString(), tx + tileW - 10, yTiles + 4, 0.22f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                    }
                }
                DrawTabBar(cX, cY, W, H, "chats", newMsgCount, 0, 0, 0);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Renders the app-list card, which has four fixed app rows instead of contacts. It draws
        /// its own status bar with absolute screen coordinates.
        /// </summary>
        private static void RenderHomeLegacy()
        {
            try
            {
                const int cardX = V3_ANCHOR_X, cardY = V3_ANCHOR_Y, cardW = 580, cardH = 920;
                // The card background fades vertically between two dark colours, and 3-unit black
                // strips mark its top and bottom edges.
                DrawVerticalGradient(cardX, cardY, cardW, cardH,
                    Color.FromArgb(255, 16, 22, 36),
                    Color.FromArgb(255, 6, 8, 14));
                DrawRect(cardX, cardY, cardW, 3, Color.FromArgb(255, 0, 0, 0));
                DrawRect(cardX, cardY + cardH - 3, cardW, 3, Color.FromArgb(255, 0, 0, 0));

                int statusBarH = CD_STATUS_H;
                DrawRect(cardX, cardY, cardW, statusBarH, Color.FromArgb(230, 4, 6, 10));
                DrawRect(cardX, cardY + statusBarH, cardW, 1, Color.FromArgb(80, 255, 255, 255));

                int gameHour;
                // If the native clock calls throw, the time falls back to 12:00, which formats as
                // 12:00 PM.
                try { gameHour = Function.Call<int>(Hash.GET_CLOCK_HOURS); } catch { gameHour = 12; }
                int gameMinute;
                try { gameMinute = Function.Call<int>(Hash.GET_CLOCK_MINUTES); } catch { gameMinute = 0; }
                // Converts to 12-hour time: hour 0 gives 12 AM, 13 gives 1 PM, 12 gives 12 PM, and
                // minutes are zero-padded, so 13:05 becomes "1:05 PM".
                string timeText = ((gameHour % 12 == 0 ? 12 : gameHour % 12)).ToString() + ":" + gameMinute.ToString("D2") + " " + (gameHour >= 12 ? "PM" : "AM");

                // The status-bar items use fixed screen positions rather than values derived from
                // cardX.
                DrawText("LS Mobile", 1322, 67, 0.26f, Color.FromArgb(255, 220, 230, 240), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                int fiveGX = 1398;
                DrawRect(fiveGX, 69, 22, 14, Color.FromArgb(255, 0, 200, 150));
                DrawText("5G", fiveGX + 11, 68, 0.22f, Color.Black, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                DrawText(timeText, 1590, 67, 0.32f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Center);
                int battX = 1858;
                DrawRect(battX - 24, 71, 24, 12, Color.FromArgb(255, V3_ANCHOR_Y, 70, 80));
                DrawRect(battX - 23, 72, 22, 10, Color.FromArgb(255, 14, 18, 24));
                DrawRect(battX - 22, 73, 18, 8, Color.FromArgb(255, MAX_MESSAGES_PER_THREAD, 220, 130));
                DrawRect(battX, 74, 2, 6, Color.FromArgb(255, V3_ANCHOR_Y, 70, 80));
                // The Wi-Fi icon is three stacked bars narrowing upward, placed 20 units left of
                // the battery.
                int wifiX = battX - 24 - 20;
                DrawRect(wifiX, 78, 12, 3, Color.White);
                DrawRect(wifiX + 2, 74, 8, 3, Color.White);
                DrawRect(wifiX + 4, 70, 4, 3, Color.White);
                // Four signal bars, each 3 units taller and 5 units further right than the one
                // before.
                int sigX = wifiX - 24;
                DrawRect(sigX, 78, 3, 4, Color.White);
                DrawRect(sigX + 5, 75, 3, 7, Color.White);
                DrawRect(sigX + 10, 72, 3, 10, Color.White);
                DrawRect(sigX + 15, 69, 3, 13, Color.White);

                int leftX = 1322;
                int headY = cardY + statusBarH + 24;
                string greeting = BuildGreeting(gameHour);
                string dateText = BuildDateLine();
                DrawText(greeting, leftX, headY, 0.62f, Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                DrawText(dateText, leftX, headY + 38, 0.28f, Color.FromArgb(255, 130, 145, 170), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                // A thin separator sits 72 units below the greeting line.
                DrawRect(leftX, headY + 72, 536, 1, Color.FromArgb(V3_ANCHOR_Y, 255, 255, 255));

                int rowX = 1312;
                int rowW = 556;
                int rowH = 96;
                int rowGap = 10;
                // App rows are 96 tall with a 10-unit gap, so row i starts at rowY0 + i * 106.
                int rowY0 = headY + 96;
                var rows = new[]
                {
                    ("Messages", "Your inbox", "1", "M", Color.FromArgb(255, V4_AY, 170, 96)),
                    ("Twitter", "Live feed of the streets", "2", "X", Color.FromArgb(255, 26, 26, V4_AY)),
                    ("Roster", "Everyone you've ever met", "3", "R", Color.FromArgb(255, 220, 168, V3_ANCHOR_Y)),
                    ("Feed", "What people are posting", "4", "#", Color.FromArgb(255, 140, V4_TOP_H, 220)),
                };
                for (int i = 0; i < rows.Length; i++)
                {
                    int ry = rowY0 + i * (rowH + rowGap);
                    // Selection is matched against row indices 0–3. This method does not clamp
                    // homeSelectedIdx, so any other value highlights no row.
                    bool sel = (homeSelectedIdx == i);
                    DrawAppRow(rowX, ry, rowW, rowH, rows[i].Item1, rows[i].Item2, rows[i].Item3, rows[i].Item4, rows[i].Item5, sel);
                }

                // Unlike the other two layouts, the tab bar marks "home" as active and passes no
                // badge counts.
                DrawTabBar(V3_ANCHOR_X, V3_ANCHOR_Y, V3_W, V3_H, "home", 0, 0, 0, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// X4 and Y4 shift coordinates relative to the V4 anchor, and V4R and V4T draw through them
        /// the same way V3_Rect and V3_Text use FX/FY.
        /// </summary>
        private static int X4(int rx) { return (V4_AX) + rx; }
        private static int Y4(int ry) { return (V4_AY) + ry; }
        private static void V4R(int x, int y, int w, int h, Color c)
        {
            DrawRect(X4(x), Y4(y), w, h, c);
        }
        private static void V4T(string s, int x, int y, float scale, Color c, Alignment align = Alignment.Left)
        {
            // Null text is drawn as an empty string, so DrawText never receives null from here.
            DrawText(s ?? "", X4(x), Y4(y), scale, c, GTA.UI.Font.ChaletComprimeCologne, align);
        }

        /// <summary>
        /// Draws the V4 top strip: a background band with a hairline, a 24-hour clock, a title, a
        /// "LIVE" marker and four tabs. The active tab gets an underline and teal text, and any tab
        /// with a positive badge gets a red count pill.
        /// </summary>
        private static void V4_TopStrip(string activeTab, int chatsBadge, int streetsBadge = 0, int rosterBadge = 0, int feedBadge = 0)
        {
            V4R(0, 0, V4_W, V4_TOP_H, V4_Bg);
            V4R(0, V4_TOP_H, V4_W, 1, V4_Hair);

            // These defaults are what is shown when the corresponding native clock call throws.
            int gameHour = 21;
            int gameMin = 33;
            try
            {
                gameHour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
            }
            catch
            {
            }
            try
            {
                gameMin = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_MINUTES);
            }
            catch
            {
            }
            // A 24-hour, zero-padded clock, so hour 9 and minute 5 give "09:05".
            string timeText = (gameHour % 24).ToString("D2") + ":" + gameMin.ToString("D2");
            V4T(timeText, 22, 10, 0.40f, V4_Fg, Alignment.Left);
            V4T("ONTHEBLOCK", 550, 10, 0.34f, V4_Teal, Alignment.Center);
            V4R(1010, 18, 14, 14, V4_Teal);
            V4T("LIVE", 1078, 10, 0.32f, V4_Teal, Alignment.Right);

            var tabs = new (string id, string label, int badge)[]
            {
                ("chats", "CHATS", chatsBadge),
                ("streets", "STREETS", streetsBadge),
                ("people", "PEOPLE", rosterBadge),
                ("feed", "FEED", feedBadge),
            };
            // Four tabs at 275 units each span 1100 units from the left of the strip.
            int tabW = 275;
            int tabY = MAX_MESSAGES_PER_THREAD;
            for (int i = 0; i < 4; i++)
            {
                int tx = i * tabW;
                // Matching is case-insensitive, so "CHATS" and "chats" select the same tab. An
                // unknown id leaves every tab unselected.
                bool sel = string.Equals(tabs[i].id, activeTab, StringComparison.OrdinalIgnoreCase);
                if (sel)
                {
                    V4R(tx + 20, 86, tabW - 40, 4, V4_Teal);
                }
                V4T(tabs[i].label, tx + tabW / 2, tabY, 0.42f, sel ? V4_Teal : V4_Fg3, Alignment.Center);
                if (tabs[i].badge > 0)
                {
                    // Counts above 9 get a wider pill, and the text caps at "99+".
                    int badgeW = tabs[i].badge > 9 ? V4_AY : 24;
                    int bx = tx + tabW - badgeW - 14;
                    V4R(bx, tabY - 2, badgeW, 22, V4_Red);
                    V4T(tabs[i].badge > 99 ? "99+" : tabs[i].badge.ToString(), bx + badgeW / 2, tabY, 0.30f, V4_Fg, Alignment.Center);
                }
            }
        }

        /// <summary>
        /// Draws one V4 list row with an avatar letter, a name, an optional coloured tag pill, a
        /// preview, right-aligned top and bottom texts, and an unread pill. A selected row gets a
        /// highlight band with a teal left edge and inverted text colours.
        /// </summary>
        private static void V4_Row(int rowY, string letter, Color avColor,
            string name, string tagText, Color tagColor,
            string preview, string rightTop, string rightBottom,
            int unread, bool selected, bool typing = false)
        {
            var s = selected;
            var nameColor = s ? V4_Bg : V4_Fg;
            var previewColor = s ? Color.FromArgb(255, 18, V3_ANCHOR_Y, MAX_MESSAGES_PER_THREAD) : V4_Fg2;
            var lastSeenColor = s ? V4_Bg : V4_Fg3;

            int rowH = V4_ROW_H;
            if (s)
            {
                V4R(0, rowY, V4_W, rowH, V4_Sel);
                V4R(0, rowY, 6, rowH, V4_Teal);
            }

            int avSize = 76;
            V4R(24, rowY + 17, avSize, avSize, avColor);
            V4T(letter ?? "?", 24 + avSize / 2, rowY + 28, 0.86f, Color.FromArgb(255, 6, 8, 14), Alignment.Center);

            int tx = 24 + avSize + 18;
            V4T(name ?? "", tx, rowY + 18, 0.54f, nameColor, Alignment.Left);
            if (!string.IsNullOrEmpty(tagText))
            {
                // Tag placement estimates the name's width as 16 units per character, capped at
                // 420.
                int nameW = Math.Min(420, (name?.Length ?? 0) * 16);
                // Tag pills are at least 56 wide. "GF" gives 2 * 13 + 18 = 44, which rises to 56,
                // while a 5-letter tag gives 83.
                int pillW_ = Math.Max(56, tagText.Length * 13 + 18);
                V4R(tx + nameW + 12, rowY + 24, pillW_, 24, tagColor);
                V4T(tagText, tx + nameW + 12 + pillW_ / 2, rowY + 25, 0.30f, V4_Bg, Alignment.Center);
            }

            string p = preview ?? "";
            // Previews longer than 70 characters are cut to 70 plus "...".
            if (p.Length > 70) p = p.Substring(0, 70) + "...";
            // Typing rows show the preview in teal, but only when the row is not selected.
            V4T(p, tx, rowY + 62, 0.42f, typing && !s ? V4_Teal : previewColor, Alignment.Left);

            if (!string.IsNullOrEmpty(rightTop))
                V4T(rightTop, 1074, rowY + 18, 0.34f, lastSeenColor, Alignment.Right);
            // An unread pill and rightBottom never appear together. When unread is above 0 the
            // pill replaces the bottom text, and above 9 the pill widens to 40.
            if (unread > 0)
            {
                int pillW = unread > 9 ? 40 : CD_STATUS_H;
                V4R(1074 - pillW, rowY + TAB_BAR_H, pillW, 28, s ? V4_Bg : V4_Teal);
                V4T(unread > 99 ? "99+" : unread.ToString(), 1074 - pillW / 2, rowY + 66, 0.38f, s ? V4_Teal : V4_Bg, Alignment.Center);
            }
            else if (!string.IsNullOrEmpty(rightBottom))
            {
                V4T(rightBottom, 1074, rowY + 70, 0.30f, lastSeenColor, Alignment.Right);
            }

            // The bottom hairline is drawn only on unselected rows, starting at the text column
            // rather than the row's left edge.
            if (!s)
            {
                V4R(tx, rowY + rowH - 1, V4_W - tx - 26, 1, V4_Hair);
            }
        }

        /// <summary>
        /// A full-width V4 hairline, 1060 long with a 20-unit left inset.
        /// </summary>
        private static void V4_Divider(int y)
        {
            V4R(20, y, 1060, 1, V4_Hair);
        }

        /// <summary>
        /// FX and FY convert layout coordinates into screen coordinates by adding the V3 anchor.
        /// Every V3_Rect and V3_Text call goes through them.
        /// </summary>
        private static int FX(int relX)
        {
            return V3_ANCHOR_X + relX;
        }

        private static int FY(int relY)
        {
            return V3_ANCHOR_Y + relY;
        }

        private static void V3_Rect(int x, int y, int w, int h, Color c)
        {
            DrawRect(FX(x), FY(y), w, h, c);
        }

        /// <summary>
        /// Null text is drawn as an empty string, and the font is always ChaletComprimeCologne.
        /// </summary>
        private static void V3_Text(string s, int x, int y, float scale, Color c, GTA.UI.Alignment align = GTA.UI.Alignment.Left)
        {
            DrawText(s ?? "", FX(x), FY(y), scale, c, GTA.UI.Font.ChaletComprimeCologne, align);
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces only its alpha. For example, a = 102 gives about 40%
        /// opacity out of 255.
        /// </summary>
        private static Color V3_Alpha(Color c, int a)
        {
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        /// <summary>
        /// Draws the V3 status bar: a carrier label with a 5G chip, a centred 24-hour clock, and
        /// signal, Wi-Fi and battery icons built from small rectangles.
        /// </summary>
        private static void V3_StatusBar()
        {
            V3_Rect(0, 0, 580, CD_STATUS_H, V3_Bg);
            V3_Rect(0, 31, 580, 1, V3_Hairline);

            V3_Text("LS MOBILE", 20, 9, 0.22f, V3_Fg2, GTA.UI.Alignment.Left);
            V3_Rect(92, 9, V4_AY, 14, V3_TealDeep);
            V3_Text("5G", 107, 9, 0.20f, V3_Bg, GTA.UI.Alignment.Center);

            // These defaults are shown when the corresponding native clock call throws.
            int gameHour = 21;
            int gameMin = 33;
            try
            {
                gameHour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
            }
            catch
            {
            }
            try
            {
                gameMin = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_MINUTES);
            }
            catch
            {
            }
            string timeText = (gameHour % 24).ToString("D2") + ":" + gameMin.ToString("D2");
            V3_Text(timeText, 290, 7, 0.28f, V3_Fg, GTA.UI.Alignment.Center);

            // Four rising signal bars 5 units apart, with the tallest drawn at reduced alpha.
            int sX = 497;
            V3_Rect(sX, 20, 3, 4, V3_Fg);
            V3_Rect(sX + 5, 17, 3, 7, V3_Fg);
            V3_Rect(sX + 10, 14, 3, 10, V3_Fg);
            V3_Rect(sX + 15, 11, 3, 13, V3_Alpha(V3_Fg, 102));
            // The Wi-Fi icon has four narrowing bars stacked downward, and only its widest top bar
            // is dimmed.
            V3_Rect(518, 13, 14, 2, V3_Alpha(V3_Fg, 102));
            V3_Rect(520, 16, 10, 2, V3_Fg);
            V3_Rect(522, 19, 6, 2, V3_Fg);
            V3_Rect(524, 22, 2, 2, V3_Fg);
            // The battery is a 28x13 outline with a small terminal nub on the right, partly filled
            // with an 18-wide teal bar.
            V3_Rect(536, 10, 28, 2, V3_Fg);
            V3_Rect(536, 21, 28, 2, V3_Fg);
            V3_Rect(536, 10, 2, 13, V3_Fg);
            V3_Rect(562, 10, 2, 13, V3_Fg);
            V3_Rect(564, 14, 3, 5, V3_Fg);
            V3_Rect(538, 12, 18, 9, V3_Teal);
        }
    }
}
