// OtbFinePayment — a self-contained UI for paying outstanding warrant fines.
//
// Outstanding warrants live in OtbWarrantSystem.All; payment goes through
// OtbWarrantSystem.PayWarrant() / OtbWarrantSystem.PayAllOutstanding().
//
// This module gives the player a single press to open an in-game menu,
// see every outstanding warrant, and hit P to pay the highlighted one.
// Toggle with Shift+F.
//
// UI is drawn with DrawRect/DrawText primitives.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// Runs a keyboard-driven menu, called once per tick, that lists outstanding warrants and pays
    /// them. OnTick flips the open flag on a Shift+F press. While the menu is open, it takes a
    /// snapshot of OtbWarrantSystem.All, lets number keys move the selection and P or A pay one
    /// warrant or all of them, then redraws the panel. Every key keeps a held-last-frame flag, so
    /// an action fires once per press rather than on every frame the key stays down. The static
    /// fields carry the selection and key state between ticks, and each native call is wrapped so
    /// that one failed key read or draw does not stop the rest of the frame.
    /// </summary>
    internal static class OtbFinePayment
    {
        public static bool Enabled = true;
        private static bool _menuOpen = false;
        private static bool _shiftFHeldLastFrame = false;
        private static bool _pKeyHeldLast = false;
        private static bool _aKeyHeldLast = false;
        /// <summary>
        /// One held flag per number key 1–9, indexed the same way as the visible rows.
        /// </summary>
        private static readonly bool[] _numKeyHeld = new bool[9];
        /// <summary>
        /// A zero-based index into this tick's warrant snapshot. It persists across ticks, so it
        /// can point past the end after the list shrinks.
        /// </summary>
        private static int _selectedIdx = 0;

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // Toggle: hold Shift, tap F.
                bool shift = false, f = false;
                try { shift = Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey); } catch { }
                try { f = Game.IsKeyPressed(System.Windows.Forms.Keys.F); } catch { }
                bool combo = shift && f;
                // Edge detection: the menu toggles only on the frame the combo goes from up to
                // down, so holding Shift+F does not make it flicker.
                if (combo && !_shiftFHeldLastFrame)
                {
                    _menuOpen = !_menuOpen;
                    if (_menuOpen) _selectedIdx = 0;
                }
                // This is stored even when the menu stays closed, so the next press is still
                // recognised as a new one.
                _shiftFHeldLastFrame = combo;

                if (!_menuOpen) return;

                // Escape closes menu.
                try
                {
                    if (Game.IsKeyPressed(System.Windows.Forms.Keys.Escape))
                    {
                        _menuOpen = false;
                        return;
                    }
                }
                catch { }

                // The snapshot is taken once per tick, so selection, payment and drawing all index
                // the same list within a frame.
                List<OtbWarrantSystem.Warrant> warrants = OtbWarrantSystem.All.ToList();
                // 1-9 keys select row N (0-based index).
                for (int i = 0; i < Math.Min(9, warrants.Count); i++)
                {
                    // Digit keys in the Keys enum share their character codes, so '1' + 2 gives
                    // the key for 3.
                    System.Windows.Forms.Keys key = (System.Windows.Forms.Keys)('1' + i);
                    bool pressed = false;
                    try { pressed = Game.IsKeyPressed(key); } catch { }
                    // Only a fresh press moves the selection. Rows beyond the ninth can never be
                    // selected.
                    if (pressed && !_numKeyHeld[i]) _selectedIdx = i;
                    _numKeyHeld[i] = pressed;
                }

                // P = pay selected. A = pay all.
                bool pPressed = false, aPressed = false;
                // Requiring Shift to be up keeps Shift+P and Shift+A from paying, using the Shift
                // state read earlier in this tick.
                try { pPressed = Game.IsKeyPressed(System.Windows.Forms.Keys.P) && !shift; } catch { }
                try { aPressed = Game.IsKeyPressed(System.Windows.Forms.Keys.A) && !shift; } catch { }
                // The bounds check matters because _selectedIdx may be left over from a longer
                // list on an earlier tick.
                if (pPressed && !_pKeyHeldLast && warrants.Count > 0 && _selectedIdx < warrants.Count)
                {
                    PaySelected(warrants[_selectedIdx]);
                }
                if (aPressed && !_aKeyHeldLast && warrants.Count > 0)
                {
                    PayAll();
                }
                _pKeyHeldLast = pPressed;
                _aKeyHeldLast = aPressed;

                DrawMenu(warrants);
            }
            catch (Exception ex)
            {
                // The error is logged and the frame is dropped, while menu and key state stay as
                // they were.
                try { OtbCrashTrail.Log("FinePayment.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Checks the player's cash before asking the warrant system to pay. For example, with $300
        /// on hand and a $500 fine, it shows "need $500 (have $300)" and never calls PayWarrant.
        /// </summary>
        private static void PaySelected(OtbWarrantSystem.Warrant w)
        {
            try
            {
                if (w == null) return;
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                if (cash < w.FineAmount)
                {
                    try { UI.Notify("~r~Not enough cash~s~ — need $" + w.FineAmount + " (have $" + cash + ")."); } catch { }
                    return;
                }
                // The warrant is identified to PayWarrant by its Reason text, and a null reason is
                // sent as an empty string.
                bool success = OtbWarrantSystem.PayWarrant(w.Reason ?? "", true);
                if (!success) try { UI.Notify("~r~Payment failed.~s~"); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// No cash check is made here, and the only feedback is shown when PayAllOutstanding
        /// reports zero.
        /// </summary>
        private static void PayAll()
        {
            try
            {
                int paid = OtbWarrantSystem.PayAllOutstanding();
                if (paid == 0)
                    try { UI.Notify("~y~Couldn't afford any warrants~s~ — pay them individually."); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Draw natives show for one frame only, so this runs on every open tick. The panel height
        /// grows with the rows shown: with 3 warrants it is 120 + 3×38 + 40 = 274 pixels, and a
        /// green rule sits just below it.
        /// </summary>
        private static void DrawMenu(List<OtbWarrantSystem.Warrant> warrants)
        {
            try
            {
                int rowCount = Math.Min(9, warrants.Count);
                int menuH = 120 + rowCount * 38 + 40;
                DrawRect(0, 0, 640, menuH, Color.FromArgb(235, 12, 14, 20));
                DrawRect(0, menuH, 640, 2, Color.FromArgb(255, 60, 200, 90));
                DrawText("PAY OUTSTANDING FINES", 20, 14, 0.70f, Color.FromArgb(255, 60, 200, 90), GTA.UI.Font.Pricedown);

                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                int totalFines = OtbWarrantSystem.OutstandingFinesTotal;
                DrawText("Cash on hand: $" + cash + "   ·   Total owed: $" + totalFines, 20, 56, 0.36f, Color.FromArgb(255, 168, 178, 192), GTA.UI.Font.ChaletLondon);
                DrawText("[1-9] pick · [P] pay selected · [A] pay all · [Esc] close", 20, 82, 0.28f, Color.FromArgb(255, 168, 178, 192), GTA.UI.Font.ChaletLondon);

                int y = 116;
                if (warrants.Count == 0)
                {
                    DrawText("No outstanding fines. Clean slate.", 20, y, 0.42f, Color.FromArgb(255, 168, 178, 192), GTA.UI.Font.ChaletLondon);
                    return;
                }
                // Rows start at y = 116 and step 36 pixels apart, capped at nine like the number
                // keys.
                for (int i = 0; i < rowCount; i++)
                {
                    OtbWarrantSystem.Warrant w = warrants[i];
                    bool sel = i == _selectedIdx;
                    Color row = sel ? Color.FromArgb(255, 250, 230, 90) : Color.FromArgb(255, 220, 224, 230);
                    // A row reads, for example, "[2] $500   reason", with the plate appended only
                    // when one was recorded.
                    string line = "[" + (i + 1) + "] $" + w.FineAmount + "   " + (w.Reason ?? "(unknown)");
                    if (!string.IsNullOrEmpty(w.PlateAtIssue)) line += "   · plate " + w.PlateAtIssue;
                    DrawText(line, 24, y, 0.36f, row, GTA.UI.Font.ChaletLondon);
                    y += 36;
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes a top-left pixel rectangle, but DRAW_RECT positions by its centre. A 640×274 panel
        /// at the origin is therefore passed as the centre (320,137) through NormX/NormY. A
        /// rectangle that OtbUiSprites treats as fullscreen becomes the full screen: 0.5, 0.5, 1,
        /// 1.
        /// </summary>
        private static void DrawRect(float x, float y, float w, float h, Color c)
        {
            try
            {
                float nx = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 0.5f : OtbUiSprites.NormX(x + w / 2f);
                float ny = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 0.5f : OtbUiSprites.NormY(y + h / 2f);
                float nw = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 1f : OtbUiSprites.NormW(w);
                float nh = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 1f : OtbUiSprites.NormH(h);
                Function.Call(Hash.DRAW_RECT, nx, ny, nw, nh, (int)c.R, (int)c.G, (int)c.B, (int)c.A);
            }
            catch { }
        }

        private static void DrawText(string text, float x, float y, float scale, Color color, GTA.UI.Font font)
        {
            try
            {
                // The SET_TEXT_* calls configure only the next text draw, so they must all come
                // before the BEGIN/END command pair on every call.
                Function.Call(Hash.SET_TEXT_FONT, (int)font);
                float s = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, s, s);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_DROPSHADOW, 0, 0, 0, 0, 255);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text ?? "");
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, OtbUiSprites.NormX(x), OtbUiSprites.NormY(y));
            }
            catch { }
        }
    }
}
