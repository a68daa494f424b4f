/*
 * Draws an in-game controls reference as a full-screen overlay, toggled by F10 or opened from
 * other code, plus a small control-map panel while Tab is held. OnTick runs each frame. It
 * edge-detects F10 to flip the open flag; while the overlay is open it checks close inputs, blocks
 * a set of game controls and draws, skipping the Tab panel entirely. When the overlay is closed it
 * times a Tab hold through the shared _openedAtMs stamp. The overlay lists the static Rows table
 * in three columns by group, and all drawing goes through DrawRect and DrawText, which convert
 * 1920 by 1080 layout coordinates before issuing native draw calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RaldaLia.Compat;
using GTA;
using GTA.Native;
using GTA.UI;
using Font = GTA.UI.Font;
using Control = GTA.Control;

namespace RaldaLia
{
    internal static class OtbControlHub
    {
        /// <summary>
        /// Master switch checked at the top of OnTick; Wipe leaves it unchanged.
        /// </summary>
        public static bool Enabled = true;
        private static bool _open;
        /// <summary>
        /// Previous-frame key states, so a held F10 toggles only once and a Tab press is stamped
        /// only on its first frame.
        /// </summary>
        private static bool _f10HeldLast;
        private static bool _tabHeldLast;
        /// <summary>
        /// Tick count of the last F10 toggle, external open or Tab press; the Tab panel measures
        /// its hold delay from this value.
        /// </summary>
        private static int _openedAtMs;

        /// <summary>
        /// One help entry: Group picks the column, Key fills the badge, Action and Note are the two
        /// text lines, and Primary switches the badge to accent colours.
        /// </summary>
        private sealed class ControlRow
        {
            public string Group = "";
            public string Key = "";
            public string Action = "";
            public string Note = "";
            public bool Primary;
        }

        /// <summary>
        /// Order here is draw order inside each column. Every Group value must be named in one of
        /// the RenderColumn calls in RenderFull, or that row is never shown.
        /// </summary>
        private static readonly List<ControlRow> Rows = new List<ControlRow>
        {
            new ControlRow { Group = "Core", Key = "D-pad Left / Left Arrow", Action = "Open OnTheBlock phone", Note = "main controller hub", Primary = true },
            new ControlRow { Group = "Core", Key = "LB / RB", Action = "Phone tab switch", Note = "Feed, DMs, Contacts, Money, Hood, More", Primary = true },
            new ControlRow { Group = "Core", Key = "A / B", Action = "Select / close", Note = "works across phone tabs and controller menus", Primary = true },
            new ControlRow { Group = "Core", Key = "Tab hold", Action = "Quick status HUD", Note = "cash, heat, rep, nearby state", Primary = true },
            new ControlRow { Group = "Core", Key = "F10", Action = "Controls help", Note = "this screen", Primary = true },

            new ControlRow { Group = "Money", Key = "Phone Money / F9", Action = "Money Owed hub", Note = "warrants, cases, bills, plug debt", Primary = true },
            new ControlRow { Group = "Money", Key = "E", Action = "World context", Note = "impound clerk, stash, gas pump, prompts", Primary = true },

            new ControlRow { Group = "Clique", Key = "Phone Hood / Shift+C", Action = "My Clique", Note = "homies, beef, diss tracks, hits", Primary = true },
            new ControlRow { Group = "Clique", Key = "Hold Alt", Action = "Crew commands", Note = "R follow, V attack who you aim at, X hold, Z stand down", Primary = true },
            new ControlRow { Group = "Clique", Key = "P", Action = "Drop pin or attach photo", Note = "tap pin, photo pipeline uses feed context", Primary = false },

            new ControlRow { Group = "Police", Key = "Phone More / Shift+L", Action = "Saul Goodman", Note = "lawyer, buy off case, witness pressure", Primary = false },
            new ControlRow { Group = "Police", Key = "F6 / F7", Action = "Detective response and cases", Note = "respond, review evidence", Primary = false },
            new ControlRow { Group = "Police", Key = "Phone More / Shift+M", Action = "Disguise mask", Note = "reduces witness ID quality", Primary = false },

            new ControlRow { Group = "Drugs", Key = "F2", Action = "Set stash car", Note = "vehicle storage for drugs and heat", Primary = false },
            new ControlRow { Group = "Drugs", Key = "Phone More / Shift+B", Action = "Drug toggles", Note = "enable or disable drug catalog", Primary = false },
            new ControlRow { Group = "Drugs", Key = "F8", Action = "Recruit worker", Note = "trap house runner", Primary = false },

            new ControlRow { Group = "Social", Key = "J / H / G / T", Action = "Emote, hangout, flirt, sit", Note = "roleplay actions", Primary = false },
            new ControlRow { Group = "System", Key = "Shift+F3", Action = "Selective wipe menu", Note = "testing only", Primary = false }
        };

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // A failed key read counts as not pressed.
                bool f10 = false;
                try { f10 = Game.IsKeyPressed(Keys.F10); } catch { }
                // Rising edge only: the first frame of a press toggles, so holding F10 doesn't
                // flicker the overlay. The toast appears only when opening.
                if (f10 && !_f10HeldLast)
                {
                    _open = !_open;
                    _openedAtMs = Environment.TickCount;
                    if (_open)
                        OtbToast.Show(OtbToast.Severity.System, "Controls", "F10 closes this screen.", "tap", 2400);
                }
                _f10HeldLast = f10;

                // While open, the method returns here every frame, so the Tab panel can't draw on
                // top of the overlay.
                if (_open)
                {
                    // Closing returns before drawing, so the overlay disappears on the same frame.
                    if (ShouldClose()) { _open = false; return; }
                    SuppressControls();
                    RenderFull();
                    return;
                }

                bool tab = false;
                try { tab = Game.IsKeyPressed(Keys.Tab); } catch { }
                // Restamped on the first Tab frame. The panel shows once Tab has been held for
                // more than 650 ms; for example, if Tab is pressed at tick 10000, the panel first
                // draws at tick 10651 or later, and only while neither the phone nor a
                // conversation is up.
                if (tab && !_tabHeldLast)
                {
                    _openedAtMs = Environment.TickCount;
                }
                _tabHeldLast = tab;
                if (tab && Environment.TickCount - _openedAtMs > 650 && CanRenderCompact())
                    RenderCompact();
            }
            catch (Exception ex)
            {
                // Any exception ends this frame's work and is logged rather than rethrown to the
                // script host.
                try { OtbCrashTrail.Log("ControlHub.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns all overlay state to closed and idle.
        /// </summary>
        public static void Wipe()
        {
            _open = false;
            _f10HeldLast = false;
            _tabHeldLast = false;
            _openedAtMs = 0;
        }

        /// <summary>
        /// Opens the overlay without a key press; the next OnTick handles closing and drawing.
        /// </summary>
        public static void OpenExternal()
        {
            try
            {
                _open = true;
                _openedAtMs = Environment.TickCount;
            }
            catch { }
        }

        /// <summary>
        /// Escape or Backspace, a cancel control, or a missing or dead player character closes the
        /// overlay. Both the enabled and the disabled just-pressed checks are made, so a cancel
        /// still counts when that control is disabled. An exception leaves the overlay open.
        /// </summary>
        private static bool ShouldClose()
        {
            try
            {
                if (Game.IsKeyPressed(Keys.Escape) || Game.IsKeyPressed(Keys.Back)) return true;
                if (GameCompat.IsControlJustPressed(2, Control.PhoneCancel) || GameCompat.IsDisabledControlJustPressed(2, Control.PhoneCancel) ||
                    GameCompat.IsControlJustPressed(2, Control.FrontendCancel) || GameCompat.IsDisabledControlJustPressed(2, Control.FrontendCancel))
                    return true;
                Ped p = Game.Player?.Character;
                if (p == null || !p.Exists() || !p.IsAlive) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Allows the Tab panel only while the big phone UI is closed and no live conversation is
        /// active. An exception from the phone check hides the panel, while one from the
        /// conversation check is ignored.
        /// </summary>
        private static bool CanRenderCompact()
        {
            try
            {
                if (OtbBigPhoneUI.IsOpen) return false;
                try { if (PremiumLiveDialog.IsConversationActive()) return false; } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Must run every frame the overlay is open, because a control disabled with
        /// DISABLE_CONTROL_ACTION stays disabled only for the frame it is issued in.
        /// </summary>
        private static void SuppressControls()
        {
            try
            {
                int[] controls = new int[] { 24, 25, 263, 264, 22, 44, 23, 69, 68, 37, 27, 201 };
                for (int i = 0; i < controls.Length; i++)
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, controls[i], true);
            }
            catch { }
        }

        /// <summary>
        /// Draw order matters: the dimmed backdrop comes first, then the panel, accent strip and
        /// divider, and then text and columns on top. The right-aligned hint ends at x 1580, which
        /// is 40 inside the panel's right edge at 1620.
        /// </summary>
        private static void RenderFull()
        {
            try
            {
                DrawRect(0, 0, 1920, 1080, Color.FromArgb(215, OtbDesign.Obsidian));
                DrawRect(300, 108, 1320, 864, Color.FromArgb(235, OtbDesign.ObsidianElevated));
                DrawRect(300, 108, 1320, 4, OtbDesign.Magenta);
                DrawRect(300, 184, 1320, 1, OtbDesign.ObsidianBorder);
                DrawText("ONTHEBLOCK CONTROLS", 340, 128, 0.72f, OtbDesign.TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("controller path: D-pad Left opens phone, LB/RB tabs, D-pad moves, A selects, B closes.", 340, 164, 0.32f, OtbDesign.TextMuted, Font.ChaletLondon, Alignment.Left);
                DrawText("F10 toggle  |  B/Esc closes most menus  |  D-pad Left / Left Arrow phone", 1580, 136, 0.30f, OtbDesign.TextDim, Font.ChaletLondon, Alignment.Right);

                // Column left edges sit 420 apart, at 340, 760 and 1180.
                RenderColumn("Daily Use", 340, 220, "Core");
                RenderColumn("Money And Police", 760, 220, "Money", "Police");
                RenderColumn("Street Work", 1180, 220, "Clique", "Drugs", "Social", "System");

                // The footer box starts at y 860, inside the panel that ends at 972; it sits below
                // the tallest column, whose last badge ends at 688.
                DrawRect(340, 860, 1240, 72, Color.FromArgb(210, OtbDesign.ObsidianFloating));
                DrawText("Recommendation", 364, 874, 0.36f, OtbDesign.Gold, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("Use the phone as the controller hub. Keyboard F-keys still work as backup or testing shortcuts.", 364, 902, 0.32f, OtbDesign.TextMuted, Font.ChaletLondon, Alignment.Left);
            }
            catch { }
        }

        /// <summary>
        /// Walks Rows once and draws every row whose Group matches any given group, ignoring case,
        /// so rows keep table order rather than the order the groups are passed in. Rows start 42
        /// below the title and step 56 apart; with y at 220, the eight Street Work rows put the
        /// last one at y 654.
        /// </summary>
        private static void RenderColumn(string title, int x, int y, params string[] groups)
        {
            try
            {
                DrawText(title, x, y, 0.44f, OtbDesign.Magenta, Font.ChaletComprimeCologne, Alignment.Left);
                int yy = y + 42;
                foreach (ControlRow r in Rows)
                {
                    bool matches = false;
                    for (int i = 0; i < groups.Length; i++)
                        if (string.Equals(groups[i], r.Group, StringComparison.OrdinalIgnoreCase)) matches = true;
                    if (!matches) continue;

                    Color fg = r.Primary ? OtbDesign.TextOnAccent : OtbDesign.TextPrimary;
                    Color bg = r.Primary ? OtbDesign.Magenta : OtbDesign.ObsidianFloating;
                    // The badge is 116 wide and its key text is centred at x + 58, the badge's
                    // midpoint. The action and note lines start 16 past the badge, at x + 132.
                    DrawRect(x, yy, 116, 34, bg);
                    DrawText(r.Key, x + 58, yy + 8, 0.28f, fg, Font.ChaletComprimeCologne, Alignment.Center);
                    DrawText(r.Action, x + 132, yy, 0.34f, OtbDesign.TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
                    DrawText(r.Note, x + 132, yy + 21, 0.24f, OtbDesign.TextMuted, Font.ChaletLondon, Alignment.Left);
                    yy += 56;
                }
            }
            catch { }
        }

        /// <summary>
        /// Fixed bottom-right panel. The first rect is a translucent shadow offset 5 right and 7
        /// down; it is drawn before the panel, so only its edges show. Right-aligned text ends 18
        /// inside the right edge, at 1862.
        /// </summary>
        private static void RenderCompact()
        {
            try
            {
                int x = 1210, y = 812, w = 670, h = 132;
                DrawRect(x + 5, y + 7, w, h, Color.FromArgb(90, 0, 0, 0));
                DrawRect(x, y, w, h, Color.FromArgb(222, OtbDesign.ObsidianElevated));
                DrawRect(x, y, 4, h, OtbDesign.Magenta);
                DrawText("CONTROL MAP", x + 18, y + 14, 0.34f, OtbDesign.TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("F10 full help", x + w - 18, y + 14, 0.26f, OtbDesign.TextDim, Font.ChaletLondon, Alignment.Right);
                DrawText("N talk   |   D-pad Left / Left Arrow phone   |   LB/RB tabs   |   A select   |   B close", x + 18, y + 52, 0.30f, OtbDesign.TextMuted, Font.ChaletLondon, Alignment.Left);
                DrawText("Active Situations on the left tells you what needs attention right now.", x + 18, y + 84, 0.28f, OtbDesign.TextDim, Font.ChaletLondon, Alignment.Left);
            }
            catch { }
        }

        /// <summary>
        /// DRAW_RECT takes a centre point and a size, so the top-left layout rect is converted to
        /// its centre before normalising; for example, the rect 300,108,1320,864 is centred at
        /// 960,540. A rect that IsFullscreenRect accepts is drawn with centre 0.5 and size 1.
        /// </summary>
        private static void DrawRect(int x, int y, int w, int h, Color c)
        {
            try
            {
                float nx = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 0.5f : OtbUiSprites.NormX(x + w / 2f);
                float ny = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 0.5f : OtbUiSprites.NormY(y + h / 2f);
                float nw = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 1f : OtbUiSprites.NormW(w);
                float nh = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 1f : OtbUiSprites.NormH(h);
                Function.Call(Hash.DRAW_RECT, nx, ny, nw, nh, (int)c.R, (int)c.G, (int)c.B, (int)c.A);
            }
            catch { }
        }

        /// <summary>
        /// Null or empty text draws nothing. Each call resets font, scale, colour, shadow, outline,
        /// centring, right justification and wrap, because these settings apply only to the next
        /// text draw.
        /// </summary>
        private static void DrawText(string text, int x, int y, float scale, Color color, Font font, Alignment align)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                float nx = OtbUiSprites.NormX(x);
                float ny = OtbUiSprites.NormY(y);
                // Maps the Font value to a native font id; any font not listed here falls back to
                // 0.
                int f = font == Font.ChaletComprimeCologne ? 4 : font == Font.Pricedown ? 7 : font == Font.Monospace ? 2 : 0;
                Function.Call(Hash.SET_TEXT_FONT, f);
                float s = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, s, s);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_DROPSHADOW, 0, 0, 0, 0, 255);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.SET_TEXT_CENTRE, false);
                Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, false);
                Function.Call(Hash.SET_TEXT_WRAP, 0f, 1f);
                if (align == Alignment.Center) Function.Call(Hash.SET_TEXT_CENTRE, true);
                else if (align == Alignment.Right)
                {
                    // Right justification aligns text to the wrap end, so the wrap end is set to
                    // x, which makes x the text's right edge.
                    Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
                    Function.Call(Hash.SET_TEXT_WRAP, 0f, nx);
                }
                // The "STRING" command takes the text as a substring component, so any string can
                // be shown without a text label lookup.
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, nx, ny);
            }
            catch { }
        }
    }
}
