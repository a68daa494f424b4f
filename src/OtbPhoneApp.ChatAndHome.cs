/*
 * Draws the phone's chat-thread screen and unified inbox, and sends typed texts to a language
 * model for the contact's reply. ComposeAndSendText reads text from the game's on-screen keyboard
 * and adds it to the thread at once. It then calls AskNpcOverText on a background task and appends
 * the reply when it arrives. RenderChatView is drawn every frame from the same thread plus the
 * shared flags textRequestInFlight and dictating, so the "Sending..." status and typing bubble
 * follow the request's life. The inbox merges text contacts and DM threads into one newest-first
 * list. WrapText, FormatRelativeTime and SafeTrim format text for both screens.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using GTA;
using GTA.Native;
using GTA.UI;


namespace RaldaLia
{
    internal static partial class OtbPhoneApp
    {
        // ============================================================
        // RenderChatView
        // ============================================================
        private static void RenderChatView()
        {
            // The whole view sits in a try with an empty catch, so an exception skips the rest of
            // that frame's drawing without any message; the next frame tries again.
            try
            {
                var rec = ActiveChatRecord();
                // With no active record the view switches back to the contact list, so the next
                // frame draws that list instead.
                if (rec == null) { state = AppState.ContactList; return; }

                // The invite counts as pending only while its expiry game time is still ahead of
                // the clock; once it passes, the banner falls back to the plain "invite her" form
                // with no other cleanup.
                bool pending = rec.PendingInviteUntilGameTime > Game.GameTime;

                // ---- Layout constants ----
                int title_h = 36;
                int header_h = 96;
                int compose_y = 898;             // bottom of the message area
                int compose_h = 56;
                int hint_y = 958;                 // instructions bar

                // Message area: after header+invite, before compose
                int msgArea_top = 182 + title_h + 6; // 182+36+6 = 224
                // Height budget for bubbles: 898 - 224 = 674 pixels, which the measuring loop
                // below must not exceed.
                int msgArea_h = compose_y - msgArea_top;

                // Panel
                DrawRect(1280, MAX_MESSAGES_PER_THREAD, 600, 940, BgPanel);
                DrawRect(1280, MAX_MESSAGES_PER_THREAD, 600, title_h, BgRaised);
                DrawRect(1280, 86, 600, 1, AccentTealDim);
                DrawText("MESSAGES", V3_ANCHOR_X, 58, 0.34f, TextSecondary, GTA.UI.Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("ESC", 1860, 58, 0.28f, TextMuted, GTA.UI.Font.ChaletComprimeCologne, Alignment.Right);

                // ---- Profile header: 56px avatar ----
                int headerY = 86;
                DrawRect(1280, headerY, 600, header_h, BgRaised);
                DrawRect(1280, headerY + header_h, 600, 1, Divider);

                // This fallback name is reused for the header, the bubble sender captions and the
                // typing label.
                string c_name = string.IsNullOrEmpty(rec.AssignedName) ? "Unknown" : rec.AssignedName;
                int av_sz = 56;
                int av_x = V3_ANCHOR_X;
                // Centres the avatar vertically in the header: 86 + (96 - 56) / 2 = 106.
                int av_y = headerY + (header_h - av_sz) / 2;
                DrawAvatar(rec, av_x, av_y, av_sz);

                // Name: single line
                DrawText(c_name, av_x + av_sz + 16, headerY + 16, 0.64f, TextPrimary, GTA.UI.Font.ChaletComprimeCologne, Alignment.Left);

                // Subtitle: teal dot + online + phone
                DrawRect(av_x + av_sz + 16, headerY + 52, 6, 6, AccentTeal);
                DrawText("online  ·  " + rec.PhoneNumber, av_x + av_sz + 28, headerY + 48, 0.26f, TextSecondary, GTA.UI.Font.ChaletLondon, Alignment.Left);

                // Pill badges (top-right): booty first, then plain tier
                string pillTier = rec.Tier ?? "Stranger";
                string bootyTier = OtbCore.ComputeBootyTier(rec);
                // The booty tier, when set, wins over the plain tier and is drawn in teal; e.g.
                // with no booty tier and a null Tier the pill reads "STRANGER" in the muted
                // colour.
                string pill_text = !string.IsNullOrEmpty(bootyTier) ? bootyTier.ToUpper() : pillTier.ToUpper();
                Color pill_color = !string.IsNullOrEmpty(bootyTier) ? AccentTeal : TextMuted;
                DrawText(pill_text, 1860, headerY + 16, 0.30f, pill_color, GTA.UI.Font.ChaletComprimeCologne, Alignment.Right);

                // Night count caption under the pill
                if (rec.WentHomeWithCount > 0)
                {
                    // Picks singular or plural: 1 gives "1 night", 3 gives "3 nights".
                    string ic = rec.WentHomeWithCount.ToString() + (rec.WentHomeWithCount == 1 ? " night" : " nights");
                    DrawText(ic, 1860, headerY + 42, 0.24f, TextMuted, GTA.UI.Font.ChaletLondon, Alignment.Right);
                }

                // ---- Invite banner ----
                int pending_y = headerY + header_h + 6;
                // Both banner forms draw the same box and differ only in accent colour, text and
                // key hint.
                if (pending)
                {
                    DrawRect(V3_ANCHOR_X, pending_y, 560, V4_AY, BgInput);
                    DrawRect(V3_ANCHOR_X, pending_y, 3, V4_AY, AccentGold);
                    string where = string.IsNullOrEmpty(rec.HomeSpotZone) ? "their spot" : rec.HomeSpotZone;
                    DrawText("Invite pending - " + where, 1314, pending_y + 6, 0.30f, TextPrimary, GTA.UI.Font.ChaletLondon, Alignment.Left);
                    DrawText("G / reply yes", 1846, pending_y + 6, 0.30f, AccentGold, GTA.UI.Font.ChaletComprimeCologne, Alignment.Right);
                }
                else
                {
                    DrawRect(V3_ANCHOR_X, pending_y, 560, V4_AY, BgInput);
                    DrawRect(V3_ANCHOR_X, pending_y, 3, V4_AY, AccentTealDim);
                    DrawText("Invite her to your spot", 1314, pending_y + 6, 0.30f, TextSecondary, GTA.UI.Font.ChaletLondon, Alignment.Left);
                    DrawText("PRESS H", 1846, pending_y + 6, 0.30f, AccentTeal, GTA.UI.Font.ChaletComprimeCologne, Alignment.Right);
                }

                // A missing or empty thread shows a centred placeholder in place of bubbles.
                var thread = GetThread(activeChatFingerprint);
                if (thread == null || thread.Count == 0)
                {
                    // Centres the two placeholder lines in the message area: 224 + 674 / 2 - 24 =
                    // 537.
                    int empty_y = msgArea_top + msgArea_h / 2 - 24;
                    DrawText("No thread history yet", 1580, empty_y, 0.42f, TextSecondary, GTA.UI.Font.ChaletLondon, Alignment.Center);
                    DrawText("Press T to type · Hold V to dictate", 1580, empty_y + V4_AY, 0.28f, TextMuted, GTA.UI.Font.ChaletLondon, Alignment.Center);
                }
                else
                {
                    int total = thread.Count;
                    // chatScrollOffset counts the newest messages hidden below the view; e.g.
                    // total 10 and offset 2 give start 8, so messages 8 and 9 are hidden and "more
                    // below" appears. An offset at or above total gives start 0 and draws no
                    // bubbles.
                    int start = Math.Max(0, total - chatScrollOffset);
                    var rendered = new List<(int idx, List<string> lines, bool showTs)>();
                    int accHeight = 0;
                    // Measures from the newest visible message backwards so recent messages claim
                    // the space first; the loop stops at the first message that doesn't fit.
                    for (int i = start - 1; i >= 0; i--)
                    {
                        var m = thread[i];
                        if (m == null) continue;
                        string txt = m.Text ?? "";
                        var lines = WrapText(txt, 46);
                        // Whitespace-only text makes WrapText return an empty list, so one blank
                        // line is forced here to give the bubble a height.
                        if (lines.Count == 0) lines.Add("");

                        // Compares with the next-newer message already measured, so a bubble gets
                        // the timestamp footer and the wider gap only when it is the newest drawn
                        // or the sender changes below it; e.g. her, her, you (oldest first) puts
                        // footers on the second "her" and on "you".
                        bool isNewGroup = true;
                        if (rendered.Count > 0)
                        {
                            var prev = thread[rendered[rendered.Count - 1].idx];
                            if (prev != null && prev.FromPlayer == m.FromPlayer)
                            { isNewGroup = false; }
                        }

                        // Worked height: two lines give 9 + 32 = 41, then 69 with a footer (item
                        // 79) or 47 without (item 51).
                        int bubbleTextH = 9 + lines.Count * 16;
                        int bubbleH = bubbleTextH + (isNewGroup ? 28 : 6);
                        int itemH = bubbleH + (isNewGroup ? 10 : 4);

                        // This is a break, not a continue, so a shorter older message never fills
                        // the space left after a tall one.
                        if (accHeight + itemH > msgArea_h) break;
                        accHeight += itemH;
                        rendered.Add((i, lines, isNewGroup));
                    }

                    // Index of the oldest message that fit; with nothing rendered it falls back to
                    // start.
                    int lastIdx = rendered.Count > 0 ? rendered[rendered.Count - 1].idx : start;
                    int drawY = msgArea_top + 8;  // top padding within message area

                    // Any index above 0 means older messages exist that did not fit.
                    if (lastIdx > 0)
                        DrawText("˄  more above", 1580, msgArea_top - 6, 0.24f, TextMuted, GTA.UI.Font.ChaletLondon, Alignment.Center);

                    // Draws in reverse so the oldest fitted message is at the top; the height
                    // formulas here must match the measuring pass or bubbles overflow the
                    // 674-pixel area.
                    for (int ri = rendered.Count - 1; ri >= 0; ri--)
                    {
                        var r = rendered[ri];
                        var msg = thread[r.idx];
                        if (msg == null) continue;
                        var lines = r.lines;
                        bool showTs = r.showTs;

                        bool fromMe = msg.FromPlayer;
                        // Player bubbles sit at x 1450 with the accent strip on their right edge;
                        // hers sit at the anchor with the strip on the left.
                        int bubX = fromMe ? 1450 : V3_ANCHOR_X;
                        Color bubC = fromMe ? BubbleMe : BubbleHer;

                        int textH = 9 + lines.Count * 16;
                        int bubH = textH + (showTs ? 28 : 6);

                        DrawRect(bubX, drawY, V4_AX, bubH, bubC);
                        if (fromMe)
                            DrawRect(bubX + V4_AX - 2, drawY, 2, bubH, AccentTealDim);
                        else
                            DrawRect(bubX, drawY, 2, bubH, TextMuted);

                        // Text starts 9 pixels down and steps 16 per line, the same 9 + lines * 16
                        // used for the bubble height.
                        int ty = drawY + 9;
                        foreach (var ln in lines)
                        {
                            DrawText(ln, bubX + 14, ty, 0.34f, TextPrimary, GTA.UI.Font.ChaletLondon, Alignment.Left);
                            ty += 16;
                        }

                        if (showTs)
                        {
                            // The footer names the sender and a relative age from
                            // FormatRelativeTime.
                            string rel = FormatRelativeTime(msg.SentAtGameTime);
                            string sender = fromMe ? ("You · " + rel) : (c_name + " · " + rel);
                            DrawText(sender, fromMe ? bubX + V4_AX - 8 : bubX + 14, drawY + textH + 2, 0.22f, TextMuted, GTA.UI.Font.ChaletLondon, fromMe ? Alignment.Right : Alignment.Left);
                        }

                        // Advances by the same item height the measuring pass counted.
                        drawY += bubH + (showTs ? 10 : 4);
                    }

                    // Typing indicator bubble
                    int ty_msg_h = TAB_BAR_H;
                    // The typing bubble appears only while a reply request is running and there is
                    // still room above the compose bar.
                    if (textRequestInFlight && drawY + V4_AY < compose_y)
                    {
                        int bub_y = drawY + 4;
                        int bub_h = ty_msg_h - 18;
                        int bub_w = 70;
                        // Cycles through three dot patterns, one step every 400 ms of game time;
                        // e.g. GameTime 1000 gives 1000 / 400 = 2, so three dots.
                        int phase = (int)(Game.GameTime / 400) % 3;
                        string dots = phase == 0 ? "·" : phase == 1 ? "· ·" : "· · ·";
                        DrawRect(V3_ANCHOR_X, bub_y, bub_w, bub_h, BubbleHer);
                        DrawRect(V3_ANCHOR_X, bub_y, 2, bub_h, TextMuted);
                        DrawText(dots, 1314, drawY + 10, 0.40f, TextSecondary, GTA.UI.Font.ChaletLondon, Alignment.Left);
                        DrawText(c_name + " is typing", V3_ANCHOR_X + bub_w + 10, drawY + 14, 0.22f, TextMuted, GTA.UI.Font.ChaletLondon, Alignment.Left);
                    }

                    // start below total means the scroll offset hides newer messages.
                    if (start < total)
                        DrawText("˅  more below", 1580, compose_y + 2, 0.24f, TextMuted, GTA.UI.Font.ChaletLondon, Alignment.Center);
                }

                // ---- Shared-memory footer (between messages and compose bar) ----
                try
                {
                    // The memory footer has its own try so a failure here does not stop the
                    // compose bar and hint bar from drawing.
                    var mems = OtbCore.GetMemoriesFor(activeChatFingerprint, 3);
                    if (mems != null && mems.Count > 0)
                    {
                        // Height grows 18 pixels per memory; e.g. 3 memories give 18 + 54 + 6 =
                        // 78, placing the box at 902 - 78 - 4 = 820, over the bottom of the
                        // message area.
                        int mf_h = 18 + mems.Count * 18 + 6;
                        int mem_y = 902 - mf_h - 4;
                        DrawRect(1280, mem_y, 600, mf_h, BgRaised);
                        DrawRect(1280, mem_y, 600, 1, Divider);
                        DrawText("SHE REMEMBERS", V3_ANCHOR_X, mem_y + 4, 0.24f, AccentTeal, GTA.UI.Font.ChaletComprimeCologne, Alignment.Left);
                        int my = mem_y + 22;
                        foreach (var mm in mems)
                        {
                            string mmt = mm;
                            // Lines over 78 characters are cut to 78 and marked with "...".
                            if (mmt.Length > 78) mmt = mmt.Substring(0, 78) + "...";
                            DrawText("·  " + mmt, V3_ANCHOR_X, my, 0.26f, TextSecondary, GTA.UI.Font.ChaletLondon, Alignment.Left);
                            my += 18;
                        }
                    }
                }
                catch { }

                // ---- Compose bar (fixed bottom) ----
                int cb_y = 902;
                DrawRect(1280, cb_y, 600, compose_h, BgRaised);
                DrawRect(1280, cb_y, 600, 1, Divider);
                DrawRect(V3_ANCHOR_X, cb_y + 12, 560, CD_STATUS_H, BgInput);
                DrawRect(V3_ANCHOR_X, cb_y + compose_h - 13, 560, 1, AccentTealDim);
                // Status priority: recording first, then a running request, else the idle prompt
                // with the T and V key hints.
                if (dictating)
                {
                    DrawText("RECORDING — release V to send", 1314, cb_y + 20, 0.34f, Color.FromArgb(255, 240, 80, 80), GTA.UI.Font.ChaletLondon, Alignment.Left);
                    DrawRect(1834, cb_y + 22, 10, 10, Color.FromArgb(255, 240, 80, 80));
                }
                else if (textRequestInFlight)
                {
                    DrawText("Sending...", 1314, cb_y + 20, 0.34f, AccentTeal, GTA.UI.Font.ChaletLondon, Alignment.Left);
                }
                else
                {
                    DrawText("Type a message...", 1314, cb_y + 20, 0.32f, TextMuted, GTA.UI.Font.ChaletLondon, Alignment.Left);
                    DrawText("T  TYPE   ·   V  VOICE", 1846, cb_y + 20, 0.28f, AccentTeal, GTA.UI.Font.ChaletComprimeCologne, Alignment.Right);
                }

                // ---- Instructions bar (bottommost) ----
                int it_y = hint_y;
                DrawRect(1280, it_y, 600, CD_STATUS_H, BgPanel);
                DrawRect(1280, it_y, 600, 1, Divider);
                string hint;
                // The pending hint adds the "G go to her" action; the rest of the keys are the
                // same.
                if (pending)
                    hint = "T type   ·   V voice   ·   G go to her   ·   H invite her   ·   ↑↓ scroll   ·   ESC back";
                else
                    hint = "T type   ·   V hold to talk   ·   H invite her   ·   ↑↓ scroll   ·   ESC back";
                DrawText(hint, 1580, it_y + 8, 0.24f, TextMuted, GTA.UI.Font.ChaletLondon, Alignment.Center);
            }
            catch { }
        }

        /// <summary>
        /// Avatar colour takes the three booty tiers first, matching BootyPillColor, and otherwise
        /// uses TierColor with a missing tier treated as "Stranger".
        /// </summary>
        private static Color AvatarColorForRecord(OtbCore.NpcRecord rec)
        {
            string booty = OtbCore.ComputeBootyTier(rec);
            if (booty == "Girlfriend") return Color.FromArgb(255, 255, 130, 200);
            if (booty == "Regular")    return Color.FromArgb(255, 240, 100, 100);
            if (booty == "Booty")      return Color.FromArgb(255, 240, 200, 80);
            return TierColor(rec.Tier ?? "Stranger");
        }

        /// <summary>
        /// Any other value, including an empty or null tier, falls to the default green.
        /// </summary>
        private static Color BootyPillColor(string tier)
        {
            switch (tier)
            {
                case "Girlfriend": return Color.FromArgb(255, 255, 130, 200);
                case "Regular":    return Color.FromArgb(255, 240, 100, 100);
                case "Booty":      return Color.FromArgb(255, 240, 200, 80);
                default:           return AccentGreen;
            }
        }

        /// <summary>Word-wrap text to fit within a max char width per line. Handles long single-word lines
        /// by force-breaking them. Caps at 18 lines to avoid runaway panels.</summary>
        private static List<string> WrapText(string text, int maxChars)
        {
            var result = new List<string>();
            // Empty text or a non-positive width returns a one-element list holding the text, or
            // "" for null, without wrapping.
            if (string.IsNullOrEmpty(text) || maxChars <= 0) { result.Add(text ?? ""); return result; }
            // Honor newlines
            string[] paras = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            foreach (var para in paras)
            {
                if (string.IsNullOrEmpty(para)) { result.Add(""); continue; }
                // Splits on spaces only: runs of spaces give empty words that are skipped,
                // collapsing the spacing, and tabs stay inside words.
                string[] words = para.Split(' ');
                var cur = new StringBuilder();
                foreach (var w in words)
                {
                    if (w.Length == 0) continue;
                    // Force-break super-long words
                    string mw = w;
                    // A word longer than the width is chopped into full-width pieces after
                    // flushing the current line; e.g. width 46 and a 100-character word give lines
                    // of 46 and 46, and the last 8 characters continue as an ordinary word.
                    while (mw.Length > maxChars)
                    {
                        if (cur.Length > 0) { result.Add(cur.ToString()); cur.Clear(); }
                        result.Add(mw.Substring(0, maxChars));
                        mw = mw.Substring(maxChars);
                    }
                    // Counts the separating space only when the line already has text; e.g. width
                    // 8 with "hello world": "hello" fits (5), then 5 + 6 = 11 exceeds 8, so
                    // "hello" is emitted and "world" starts a new line.
                    int needed = (cur.Length == 0 ? 0 : 1) + mw.Length;
                    if (cur.Length + needed > maxChars)
                    {
                        result.Add(cur.ToString());
                        cur.Clear();
                        cur.Append(mw);
                    }
                    else
                    {
                        if (cur.Length > 0) cur.Append(' ');
                        cur.Append(mw);
                    }
                }
                // Flushes the paragraph's last partial line.
                if (cur.Length > 0) result.Add(cur.ToString());
            }
            // Cap
            if (result.Count > 18)
            {
                var capped = result.GetRange(0, 18);
                // Keeps the first 18 lines and appends " …" to the 18th, which can make that line
                // up to two characters longer than the width.
                capped[17] = capped[17] + " …";
                return capped;
            }
            return result;
        }

        /// <summary>
        /// Turns a game-time gap in milliseconds into a label; thresholds are 30 s, 60 s, then
        /// whole minutes, hours and days.
        /// </summary>
        private static string FormatRelativeTime(int sentAtGameTime)
        {
            try
            {
                int now = Game.GameTime;
                int delta = now - sentAtGameTime;
                // A send time ahead of the clock gives a negative gap and is shown as "just now".
                if (delta < 0) return "just now";
                if (delta < 30000) return "just now";
                if (delta < 60000) return "less than a min ago";
                // Integer division truncates at each step; e.g. 7,500,000 ms gives 125 minutes,
                // then 2 hours, so "2 hours ago".
                int minutes = delta / 60000;
                if (minutes < 60) return minutes.ToString() + (minutes == 1 ? " min ago" : " mins ago");
                int hours = minutes / 60;
                if (hours < 24) return hours.ToString() + (hours == 1 ? " hour ago" : " hours ago");
                int days = hours / 24;
                return days.ToString() + (days == 1 ? " day ago" : " days ago");
            }
            catch { return ""; }
        }

        // ============================================================
        // HTTP — text messaging via OpenAI / Anthropic
        // ============================================================
        private static void ComposeAndSendText()
        {
            // Any exception outside the background task lands in the final catch, which clears the
            // in-flight flag.
            try
            {
                var rec = ActiveChatRecord();
                if (rec == null) return;

                // The flag is raised before the keyboard opens so the chat view shows "Sending..."
                // and the typing bubble; every exit path below clears it again.
                textRequestInFlight = true;
                textRequestStartedAtGameTime = Game.GameTime;

                // Use GTA V's native on-screen keyboard for text entry.
                string typed = "";
                try
                {
                    // DISPLAY_ONSCREEN_KEYBOARD(windowType, gxtEntryName, pHandle, gunName, caption,
                    //                            a4, a5, maxInputLength)
                    Function.Call(Hash.DISPLAY_ONSCREEN_KEYBOARD, 0,
                        "FMMC_KEY_TIP9", "", "", "", "", "", 280);

                    // Wait until the keyboard finishes editing (status transitions from 0
                    // PENDING → 1 FINISHED, or 2 CANCELLED). Cap with a hard timeout so we
                    // never freeze the script if something's wrong.
                    int safety = 0;
                    // Each pass yields one frame with Script.Wait(0); the postfix counter caps the
                    // wait at 6000 passes, after which whatever result the keyboard holds is read.
                    while (Function.Call<int>(Hash.UPDATE_ONSCREEN_KEYBOARD) == 0 && safety++ < 6000)
                    {
                        Script.Wait(0);
                    }
                    // A null result becomes empty, and an empty or whitespace-only entry ends the
                    // send without adding anything.
                    typed = Function.Call<string>(Hash.GET_ONSCREEN_KEYBOARD_RESULT) ?? "";
                    typed = (typed ?? "").Trim();
                }
                catch { typed = ""; }
                if (string.IsNullOrEmpty(typed)) { textRequestInFlight = false; return; }

                // Synchronous echo so the bubble appears in the next render frame
                // instead of after the API roundtrip.
                AddMessage(activeChatFingerprint, true, typed);

                // Player invite-yes path (synchronous so the invite state flips before next render)
                if (TryHandlePlayerInviteDecision(rec, activeChatFingerprint, typed))
                {
                    // A handled invite decision saves on the main thread and returns without any
                    // model request, so no reply bubble follows.
                    try { OtbMainThread.ScheduleOnMainThread(() => { try { LSL.PersistRaldaLiaSave(); } catch { } }); } catch { }
                    textRequestInFlight = false;
                    return;
                }

                // The fingerprint is copied so the reply and its invite check go to the thread
                // that was active at send time, even if the player opens another chat meanwhile.
                string fpCopy = activeChatFingerprint;
                // The blocking HTTP call runs on a worker task so the script thread keeps
                // rendering while the reply is awaited.
                Task.Run(() =>
                {
                    try
                    {
                        string reply = AskNpcOverText(rec, typed);
                        if (!string.IsNullOrWhiteSpace(reply))
                        {
                            try { reply = OtbSpeechSanitizer.Sanitize(reply); } catch { }
                            // A reply that is blank after sanitising, or exactly "...", is dropped
                            // with no bubble added.
                            if (!string.IsNullOrWhiteSpace(reply) && reply != "...")
                            {
                                AddMessage(fpCopy, false, reply);
                                // The contact's reply is checked for an invite answer only after
                                // it has been added to the thread.
                                TryHandleInviteReply(rec, fpCopy, reply);
                                // Saving is queued onto the main thread since this code runs on
                                // the worker task.
                                try { OtbMainThread.ScheduleOnMainThread(() => { try { LSL.PersistRaldaLiaSave(); } catch { } }); } catch { }
                            }
                        }
                    }
                    catch { }
                    // Placed after the catch so the flag clears whether the request succeeded,
                    // failed or was dropped.
                    textRequestInFlight = false;
                });
            }
            catch { textRequestInFlight = false; }
        }

        /// <summary>One-shot LLM call to reply to a text message (OpenAI-compatible or Anthropic),
        /// with a short prompt + short max_tokens.
        /// Always returns a string (possibly empty on failure) — never throws.</summary>
        private static string AskNpcOverText(OtbCore.NpcRecord rec, string playerText)
        {
            try
            {
                // The prompt carries identity, relationship figures, tier-specific tone,
                // remembered events, style rules and the recent thread, ending with an open
                // "[you]:" turn for the model to finish.
                var sb = new StringBuilder();
                sb.AppendLine("This is a TEXT MESSAGE conversation, NOT in-person dialogue.");
                sb.AppendLine("You are " + (string.IsNullOrEmpty(rec.AssignedName) ? "a woman" : rec.AssignedName) + ", texting back from your phone.");
                sb.AppendLine("Phone number on file: " + rec.PhoneNumber);
                // A null Tier or other null field concatenates as empty text rather than failing.
                sb.AppendLine("Player's relationship tier with you: " + rec.Tier + " (interest " + rec.Interest + "/100)");
                sb.AppendLine("You've met him " + rec.EncounterCount + " times in person.");
                if (rec.WentHomeWithCount > 0) sb.AppendLine("You've been home with him " + rec.WentHomeWithCount + " times.");

                string bootyTier = OtbCore.ComputeBootyTier(rec);
                if (!string.IsNullOrEmpty(bootyTier))
                {
                    sb.AppendLine("BOOTY-CALL TIER: " + bootyTier + ".");
                    if (bootyTier == "Booty")
                    {
                        sb.AppendLine("  Texts are casual + sexual. You can proposition him directly ('come thru tonight?').");
                    }
                    else if (bootyTier == "Regular")
                    {
                        sb.AppendLine("  Texts are familiar + a little possessive. Mention missing him, ask where he's been.");
                    }
                    else if (bootyTier == "Girlfriend")
                    {
                        sb.AppendLine("  Texts read like a real girlfriend's. Pet names (baby/bae/daddy), check-ins, jealousy if he hints at another woman, openly intimate. You expect daily contact.");
                    }
                }
                if (rec.KeyEvents != null && rec.KeyEvents.Count > 0)
                {
                    sb.AppendLine("Things you remember about him:");
                    int shown = 0;
                    // Lists key events newest first, at most five; e.g. 8 events print indices 7
                    // down to 3.
                    for (int i = rec.KeyEvents.Count - 1; i >= 0 && shown < 5; i--, shown++)
                    {
                        sb.AppendLine("  * " + rec.KeyEvents[i]);
                    }
                }
                sb.AppendLine();
                sb.AppendLine("STYLE: write like a REAL text message — short, casual, lowercase ok, ellipsis ok, emoji ONLY if it fits her (no corporate emojis). One line. 1-15 words. NEVER write 'as an AI' or assistant-coded phrases. NEVER include stage directions like (smiles).");
                sb.AppendLine("If she's in a flirty tier (Talking+), texts can be flirty/raunchy — same adult rules as in person.");
                sb.AppendLine("If she's Stranger tier, she's distant or short.");
                sb.AppendLine("Respond ONLY with the text message body. No JSON, no quotes, just the message.");
                sb.AppendLine();
                sb.AppendLine("Recent text history (most recent last):");
                var thread = GetThread(rec.Fingerprint);
                // Includes up to the last 10 thread messages, oldest first, labelled from the
                // contact's point of view.
                int start = Math.Max(0, thread.Count - 10);
                for (int i = start; i < thread.Count; i++)
                {
                    var m = thread[i];
                    if (m == null) continue;
                    sb.AppendLine((m.FromPlayer ? "[him]: " : "[you]: ") + m.Text);
                }
                sb.AppendLine();
                // The player's new text is repeated as the final "[him]" line, followed by the
                // open "[you]:" cue.
                sb.AppendLine("[him]: " + playerText);
                sb.AppendLine("[you]:");

                string prompt = sb.ToString();
                string userMsg = "Reply with one short text message.";

                // The compatible-endpoint path is used when that setting is on; otherwise the
                // request goes straight to the Messages API below.
                if (PremiumLiveDialog.UseOpenAiCompat)
                {
                    try
                    {
                        var messages = new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>{ { "role", "user" }, { "content", userMsg } }
                        };
                        // The built prompt and a single short user turn are passed along with 200
                        // and 20000; the result is trimmed, and null or empty becomes "".
                        string outStr = PremiumLiveDialog.CallOpenAiCompatibleSync(prompt, messages,
                            PremiumLiveDialog.LlmModel, 200, 20000);
                        return string.IsNullOrEmpty(outStr) ? "" : outStr.Trim();
                    }
                    catch { return ""; }
                }

                // Anthropic direct
                string key = PremiumLiveDialog.AnthropicApiKey ?? "";
                // Without an API key the method returns "" and makes no request.
                if (string.IsNullOrEmpty(key)) return "";
                // The JSON body is built by concatenation, with the prompt and user message passed
                // through JsonEscape; the model falls back to a fixed name when none is set.
                string json = "{\"model\": \"" + (PremiumLiveDialog.Model ?? "claude-haiku-4-5") + "\","
                            + "\"max_tokens\": 200,"
                            + "\"system\": \"" + OtbLlmWorker.JsonEscape(prompt) + "\","
                            + "\"messages\": [{\"role\": \"user\", \"content\": \"" + OtbLlmWorker.JsonEscape(userMsg) + "\"}]}";
                var req = (HttpWebRequest)WebRequest.Create("https://api.anthropic.com/v1/messages");
                req.Method = "POST";
                req.ContentType = "application/json";
                // The Messages API requires both the key header and the version header on every
                // request.
                req.Headers["x-api-key"] = key;
                req.Headers["anthropic-version"] = "2023-06-01";
                // Timeout covers getting the request and response streams and ReadWriteTimeout
                // covers the reads, each 20 seconds.
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                byte[] body = Encoding.UTF8.GetBytes(json);
                // ContentLength is set before the request stream is opened, and the body is
                // written in one call.
                req.ContentLength = body.Length;
                using (var rs = req.GetRequestStream()) { rs.Write(body, 0, body.Length); }
                // HttpWebRequest throws a WebException for a non-success status, which the outer
                // catch turns into "".
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    string outStr = reader.ReadToEnd();
                    // Pulls the reply text out of the response JSON; a null result becomes "".
                    return MinimalJson.ExtractAnthropicResponseText(outStr) ?? "";
                }
            }
            catch { return ""; }
        }

        // ============================================================
        // unified inbox renderers
        // ============================================================
        private static void RenderHome()
        {
            try
            {
                // Clears the whole inbox area before drawing.
                V4R(0, 0, V4_W, V4_H, V4_Bg);

                // Build unified list: text contacts + Twitter DM threads, newest first.
                var contacts = BuildContactList() ?? new List<Contact>();
                var dmThreads = OtbTwitterFeed.GetDmThreads() ?? new List<OtbTwitterFeed.DmThreadInfo>();

                // Sortable union: (sortKey, kind, payload)
                var rows = new List<(int lastTime, string kind, object payload)>();
                // Each row keeps its sort time, a kind tag and the original object, so contacts
                // and DM threads can share one list.
                foreach (var c in contacts) rows.Add((c.LastSeenGameTime, "contact", c));
                foreach (var t in dmThreads) rows.Add((t.LastTime, "dm", t));
                // Sorts newest first by comparing b to a; e.g. a contact at 5000 and a DM at 9000
                // put the DM on top.
                rows.Sort((a, b) => b.lastTime.CompareTo(a.lastTime));

                // Unread across all kinds
                int unread = 0;
                try
                {
                    // For contacts, any message from her sent within the last 180000 ms of game
                    // time counts as new, so this count drops back as time passes; DM threads add
                    // their own Unread field.
                    foreach (var c in contacts)
                    {
                        var thread = GetThread(c.Fingerprint);
                        if (thread != null)
                            foreach (var m in thread) if (m != null && !m.FromPlayer && (Game.GameTime - m.SentAtGameTime) < 180000) unread++;
                    }
                    foreach (var t in dmThreads) unread += t.Unread;
                }
                catch { }

                // Tab strip: chats active
                V4_TopStrip("chats", unread, 0, 0, 0);

                // "INBOX" hero at y=108
                int hy = 108;
                V4T("INBOX", 28, hy, 0.68f, V4_Fg, Alignment.Left);
                // Shows the merged row count beside the new-message total.
                V4T(rows.Count.ToString() + " conversations  " + unread.ToString() + " new", 28, hy + MAX_MESSAGES_PER_THREAD, 0.34f, V4_Fg3, Alignment.Left);
                V4R(V4_H, hy, 52, 52, V4_Card);
                V4T("+", 1046, hy + 4, 0.6f, V4_Teal, Alignment.Center);

                // Row list from y=200
                int listTop = 200;
                int rowH = V4_ROW_H;
                // Only as many rows as fit below y 200 are drawn; later rows are left off.
                int maxVis = (V4_H - listTop) / rowH;
                int n = rows.Count;
                // Clamps the selection into 0..n-1, or to 0 when the list is empty, so it stays
                // valid after rows disappear.
                if (homeSelectedIdx >= n) homeSelectedIdx = Math.Max(0, n - 1);
                if (homeSelectedIdx < 0) homeSelectedIdx = 0;

                // With no rows the empty-state text is drawn and the method returns before the row
                // loop.
                if (n == 0)
                {
                    V4T("No conversations yet.", 550, listTop + 80, 0.52f, V4_Fg2, Alignment.Center);
                    V4T("Meet someone in the street, get a number,", 550, listTop + 160, 0.36f, V4_Fg3, Alignment.Center);
                    V4T("or wait for opps to slide into your DMs.", 550, listTop + 200, 0.36f, V4_Fg3, Alignment.Center);
                    return;
                }

                // Avatar colours cycle by row position.
                Color[] avCols = new[] { V4_Gold, V4_Blue, V4_Teal, V4_Purple, V4_Red, V4_Fg2 };

                for (int i = 0; i < Math.Min(n, maxVis); i++)
                {
                    var row = rows[i];
                    int ry = listTop + i * rowH;
                    bool sel = (i == homeSelectedIdx);

                    string letter = "?";
                    string name = "?";
                    string preview = "";
                    string time = "";
                    string tag = null;
                    Color tagColor = V4_Fg3;
                    // Picks by position; e.g. row 7 gives 7 % 6 = 1, so blue.
                    Color avCol = avCols[i % avCols.Length];
                    int unrd = 0;
                    bool typ = false;

                    if (row.kind == "contact")
                    {
                        var c = (Contact)row.payload;
                        // The letter comes from the first space-separated word; a name starting
                        // with a space gives an empty first word and "?".
                        var scrub = (c.DisplayName ?? "?").Split(' ')[0];
                        letter = string.IsNullOrEmpty(scrub) ? "?" : scrub.Substring(0, 1).ToUpperInvariant();
                        name = c.DisplayName ?? "(unknown)";
                        // Contacts with IsFemale get a gold "GF" tag.
                        if (c.IsFemale) { tag = "GF"; tagColor = V4_Gold; }
                        try
                        {
                            var thread = GetThread(c.Fingerprint);
                            if (thread != null && thread.Count > 0)
                            {
                                // The preview is the newest message, prefixed "you: " when the
                                // player sent it.
                                var last = thread[thread.Count - 1];
                                preview = (last.FromPlayer ? "you: " : "") + last.Text;
                                // Per-row count uses the same three-minute rule as the header
                                // total.
                                foreach (var m in thread) if (m != null && !m.FromPlayer && (Game.GameTime - m.SentAtGameTime) < 180000) unrd++;
                            }
                        }
                        catch { }
                        // Clamps a negative gap to zero before formatting.
                        time = FormatGameTimeRelative(Math.Max(0, Game.GameTime - c.LastSeenGameTime));
                    }
                    else
                    {
                        var t = (OtbTwitterFeed.DmThreadInfo)row.payload;
                        letter = (t.Name?.Length > 0) ? t.Name.Substring(0, 1).ToUpperInvariant() : "?";
                        name = t.Name ?? t.Handle ?? "?";
                        // Hostile threads get a red "BEEF" tag and a red avatar, overriding the
                        // positional colour; otherwise a gang name, if present, becomes an
                        // upper-case purple tag.
                        if (t.Hostile) { tag = "BEEF"; tagColor = V4_Red; avCol = V4_Red; }
                        else if (!string.IsNullOrEmpty(t.Gang)) { tag = t.Gang.ToUpperInvariant(); tagColor = V4_Purple; }
                        preview = t.LastBody ?? "";
                        unrd = t.Unread;
                        // DM rows take their preview and unread count straight from the thread
                        // info.
                        time = FormatGameTimeRelative(Math.Max(0, Game.GameTime - t.LastTime));
                    }

                    V4_Row(ry, letter, avCol, name, tag, tagColor, preview, time, null, unrd, sel, typ);
                }
            }
            catch { }
        }

        private static void DrawTabBadge(int tabIdx, int count)
        {
            // A zero or negative count draws no badge.
            if (count <= 0) return;
            int tabW = 275;
            // Tabs are 275 pixels wide; the badge sits just inside the right edge of tab tabIdx.
            int cx = tabIdx * tabW + tabW - CD_STATUS_H; // just inside the right edge of the tab
            int cy = 38;
            // Badge width grows with digit count: 22, 28 or 36 pixels.
            int w = count < 10 ? 22 : (count < 100 ? 28 : 36);
            V4R(cx, cy, w, 18, V4_Red);
            // Counts above 99 are shown as "99+".
            string t = count > 99 ? "99+" : count.ToString();
            V4T(t, cx + w / 2, cy + 1, 0.22f, V4_Fg, Alignment.Center);
        }

        // Row with a PNG avatar
        private static void DrawPngRow(int rowY, int rowH,
                                       string letter, Color avColor, string name, string tagText, Color tagColor,
                                       string preview, string time, int unread, bool selected, bool typing)
        {
            // A selected row gets a filled highlight, and its text colours switch to a dark shade
            // to stay readable on it.
            if (selected) { V4R(0, rowY, V4_W, rowH, V4_Sel); }

            int avSize = 56;
            int avX = 20;
            int avY = rowY + (rowH - avSize) / 2;
            DrawAvatarPng(letter, AvatarColorName(avColor), avX, avY, avSize);

            int textX = avX + avSize + 14;
            Color nameC = selected ? Color.FromArgb(255, 8, 11, 18) : V4_Fg;
            Color prevC = selected ? Color.FromArgb(255, 8, 11, 18) : V4_Fg2;
            Color timeC = selected ? Color.FromArgb(255, 8, 11, 18) : V4_Fg3;

            V4T(SafeTrim(name, 22), textX, rowY + 14, 0.36f, nameC, Alignment.Left);

            if (!string.IsNullOrEmpty(tagText))
            {
                // The tag's x is estimated at 11 pixels per character of the name, capped at 22
                // like the SafeTrim call above; e.g. "Nina" puts it at textX + 48.
                int nameLen = Math.Min((name?.Length ?? 0), 22);
                int tagX = textX + nameLen * 11 + 4;
                // Tag width is 9 pixels per character plus 12; e.g. "BEEF" gives 48.
                int tw = tagText.Length * 9 + 12;
                V4R(tagX, rowY + 18, tw, 18, tagColor);
                V4T(tagText, tagX + tw / 2, rowY + 19, 0.22f, Color.Black, Alignment.Center);
            }

            // While typing, the preview is replaced by a teal "typing..." label.
            string preTxt = typing ? "typing..." : SafeTrim(preview, 38);
            Color preC = typing ? V4_Teal : prevC;
            V4T(preTxt, textX, rowY + 44, 0.28f, preC, Alignment.Left);

            V4T(time ?? "", 1082, rowY + 14, 0.24f, timeC, Alignment.Right);

            if (unread > 0)
            {
                // The unread pill is right-aligned 18 pixels from the edge, sized from its text;
                // e.g. "99+" gives 3 * 9 + 12 = 39.
                string cnt = unread > 99 ? "99+" : unread.ToString();
                int w = cnt.Length * 9 + 12;
                V4R(V4_W - w - 18, rowY + 44, w, 20, selected ? Color.FromArgb(255, 8, 11, 18) : V4_Teal);
                V4T(cnt, V4_W - (w / 2) - 18, rowY + 46, 0.24f, selected ? V4_Sel : Color.Black, Alignment.Center);
            }

            // The divider hairline is drawn only under unselected rows.
            if (!selected) { V4R(20, rowY + rowH - 1, 1060, 1, V4_Hair); }
        }

        private static string SafeTrim(string s, int max)
        {
            // Null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length <= max) return s;
            // Longer text keeps max - 1 characters plus "…", so the result is exactly max long;
            // e.g. max 22 on a 30-character name keeps 21. The Math.Max guard makes max 0 return
            // just "…".
            return s.Substring(0, Math.Max(0, max - 1)) + "…";
        }
    }
}
