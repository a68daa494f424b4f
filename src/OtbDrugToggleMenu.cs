/*
 * Shows a paged on-screen list of the drug catalog and flips each entry's flag in
 * LSL.DrugEnabledByIni. OnTick handles all input. It detects the Shift+B chord and keyboard keys
 * on their press edge through the HeldLast flags, reads pad buttons through just-pressed checks,
 * and moves the shared _page and _selectedRow. PumpEveryFrame runs while the menu is open: it
 * disables game controls for the frame and draws the page those same fields select. Both methods
 * re-read the catalog on every call, so page counts and row bounds are recomputed and clamped
 * whenever the catalog changes size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using GTA;
using GTA.Native;
using RaldaLia;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// In-game drug toggle menu. Open with [Shift+B]; close with [Esc].
    /// Lets the player toggle each catalog drug on/off for live sessions without
    /// editing the INI. Pages 10 rows at a time.
    ///
    /// Controls (keyboard + gamepad):
    ///   1-9, 0       toggle the corresponding row on this page
    ///   ← / →        page prev / next (also pad left / right)
    ///   ↑ / ↓        row select (also pad up / down)
    ///   Accept       toggle selected row
    ///   A            enable all (also pad Y)
    ///   X            disable all (also pad X)
    ///   R            reset to the 5 working names (Weed/Crack/Cocaine/Meth/Heroin)
    ///   Esc / Back   close menu
    /// </summary>
    internal static class OtbDrugToggleMenu
    {
        public static bool Enabled = true;

        /// <summary>
        /// Shared between OnTick, which changes it, and PumpEveryFrame, which draws only while it
        /// is true.
        /// </summary>
        private static bool _menuOpen = false;
        private static bool _shiftBHeldLast = false;
        private static bool _leftHeldLast = false;
        private static bool _rightHeldLast = false;
        private static bool _aHeldLast = false;
        private static bool _xHeldLast = false;
        private static bool _rHeldLast = false;
        /// <summary>
        /// One press-edge flag per number row. Index 9 belongs to the 0 key.
        /// </summary>
        private static readonly bool[] _numKeyHeld = new bool[10];
        private static int _page = 0;
        private static int _selectedRow = 0;
        private const int ROWS_PER_PAGE = 10;

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // --- Open/close toggle: Shift+B -------------------------------------
                bool shiftDown = false;
                bool openChord = false;
                try { shiftDown = Game.IsKeyPressed(Keys.ShiftKey); } catch { }
                try { openChord = Game.IsKeyPressed(Keys.B); } catch { }
                bool nowOpenPressed = shiftDown && openChord;
                // Game.IsKeyPressed reports the held level, so the comparison with the previous
                // frame flips the menu once per press instead of every frame the chord is held.
                if (nowOpenPressed && !_shiftBHeldLast)
                {
                    _menuOpen = !_menuOpen;
                    // Opening always starts at the first page and row, while closing keeps
                    // nothing.
                    if (_menuOpen) { _page = 0; _selectedRow = 0; }
                }
                _shiftBHeldLast = nowOpenPressed;

                if (!_menuOpen) return;

                // --- Esc / Back / B closes ------------------------------------------
                try
                {
                    // Close is checked before any other input, so a cancel press in the same frame
                    // never also toggles a drug.
                    if (Game.IsKeyPressed(Keys.Escape) || PadPressed(GTA.Control.PhoneCancel) || PadPressed(GTA.Control.FrontendCancel))
                    {
                        _menuOpen = false;
                        return;
                    }
                }
                catch { }

                List<DrugInfo> catalog = null;
                try { catalog = LSL.DrugCatalog?.ToList(); } catch { }
                if (catalog == null) catalog = new List<DrugInfo>();

                int totalDrugs = catalog.Count;
                // Always at least 1 page, so the modulo arithmetic below cannot divide by zero.
                // For example, 23 drugs give 3 pages, and an empty catalog gives 1 page with 0
                // rows.
                int totalPages = Math.Max(1, (int)Math.Ceiling(totalDrugs / (double)ROWS_PER_PAGE));

                // --- Page navigation: ← / → (PC) or left / right (pad) -------------
                bool leftDown = false;
                bool rightDown = false;
                try { leftDown = Game.IsKeyPressed(Keys.Left); } catch { }
                try { rightDown = Game.IsKeyPressed(Keys.Right); } catch { }
                bool padLB = PadPressed(GTA.Control.PhoneLeft) || PadPressed(GTA.Control.FrontendLeft);
                bool padRB = PadPressed(GTA.Control.PhoneRight) || PadPressed(GTA.Control.FrontendRight);
                if ((leftDown && !_leftHeldLast) || padLB)
                {
                    // Wraps around: with 3 pages, going left from page 0 gives (0 - 1 + 3) % 3 =
                    // 2. The row resets because the new page may have fewer rows.
                    _page = (_page - 1 + totalPages) % totalPages;
                    _selectedRow = 0;
                }
                if ((rightDown && !_rightHeldLast) || padRB)
                {
                    _page = (_page + 1) % totalPages;
                    _selectedRow = 0;
                }
                _leftHeldLast = leftDown;
                _rightHeldLast = rightDown;

                int pageStart = _page * ROWS_PER_PAGE;
                // On the last page of 23 drugs, pageStart is 20, which gives 3 rows. The clamp to
                // 0 covers a page left past the end after the catalog shrank.
                int rows = Math.Min(ROWS_PER_PAGE, totalDrugs - pageStart);
                if (rows < 0) rows = 0;

                // --- Row select: up / down ------------------------------------------
                if (rows > 0)
                {
                    // Pulls the selection back inside the current row count before it is moved or
                    // used as an index.
                    if (_selectedRow >= rows) _selectedRow = rows - 1;
                    if (_selectedRow < 0) _selectedRow = 0;
                    // Pad navigation uses just-pressed checks, so it needs no held flags of its
                    // own. Moving up from row 0 wraps to the last row.
                    if (PadPressed(GTA.Control.PhoneUp) || PadPressed(GTA.Control.FrontendUp))
                        _selectedRow = (_selectedRow - 1 + rows) % rows;
                    if (PadPressed(GTA.Control.PhoneDown) || PadPressed(GTA.Control.FrontendDown))
                        _selectedRow = (_selectedRow + 1) % rows;

                    // --- Accept toggles selected row -----------------------------
                    if (PadPressed(GTA.Control.PhoneSelect) || PadPressed(GTA.Control.FrontendAccept))
                        ToggleDrug(catalog[pageStart + _selectedRow].Key);
                }

                // --- Numeric direct toggle: 1-9, 0 ---------------------------------
                for (int rowIdx = 0; rowIdx < Math.Min(ROWS_PER_PAGE, rows); rowIdx++)
                {
                    // Rows 0..8 map to D1..D9 and row 9 maps to D0, matching the labels drawn in
                    // DrawMenu.
                    Keys keyNum = rowIdx == 9 ? Keys.D0 : (Keys)((int)Keys.D1 + rowIdx);
                    bool kDown = false;
                    // Keys count only without Shift, so releasing the Shift+B chord or holding
                    // Shift does not also fire a row toggle.
                    try { kDown = Game.IsKeyPressed(keyNum) && !shiftDown; } catch { }
                    if (kDown && !_numKeyHeld[rowIdx]) ToggleDrug(catalog[pageStart + rowIdx].Key);
                    _numKeyHeld[rowIdx] = kDown;
                }

                // --- Bulk: A all-on, X all-off, R reset (5 drugs) ------------
                bool aKey = false, xKey = false, rKey = false;
                try { aKey = Game.IsKeyPressed(Keys.A) && !shiftDown; } catch { }
                try { xKey = Game.IsKeyPressed(Keys.X) && !shiftDown; } catch { }
                try { rKey = Game.IsKeyPressed(Keys.R) && !shiftDown; } catch { }

                // Pad Y and pad X act as all-on and all-off. R has no pad binding.
                if ((aKey && !_aHeldLast) || PadPressed(GTA.Control.FrontendY)) SetAll(catalog, true);
                if ((xKey && !_xHeldLast) || PadPressed(GTA.Control.FrontendX)) SetAll(catalog, false);
                if (rKey && !_rHeldLast) ResetToDemoFive(catalog);

                _aHeldLast = aKey;
                _xHeldLast = xKey;
                _rHeldLast = rKey;
            }
            catch (Exception e)
            {
                // Any failure in this frame's input handling is logged by message, and the menu
                // keeps running on the next frame.
                try { OtbCrashTrail.Log("DrugToggleMenu.tick.ex", e.Message); } catch { }
            }
        }

        /// <summary>External entry point that opens the toggle menu.</summary>
        public static void OpenExternal()
        {
            try
            {
                // Sets the same fields as the Shift+B open. The chord's press-edge flag is left
                // untouched.
                _menuOpen = true;
                _page = 0;
                _selectedRow = 0;
            }
            catch { }
        }

        /// <summary>Per-frame disable of every game control while this menu is open,
        /// then draws the menu. Re-asserted every frame because the engine re-enables
        /// controls each frame.</summary>
        public static void PumpEveryFrame()
        {
            if (!Enabled || !_menuOpen) return;
            try
            {
                // Disable all control actions of group 0 this frame.
                try
                {
                    // Group 0 is turned off for this frame only, which keeps the player's movement
                    // and actions from reacting to menu keys. Menu buttons are still read in
                    // PadPressed through its disabled-control checks.
                    Function.Call(GTA.Native.Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);
                }
                catch { }

                List<DrugInfo> catalog = null;
                try { catalog = LSL.DrugCatalog?.ToList(); } catch { }
                if (catalog == null) catalog = new List<DrugInfo>();
                int totalPages = Math.Max(1, (int)Math.Ceiling(catalog.Count / (double)ROWS_PER_PAGE));
                // OnTick and this draw pass each re-read the catalog, so _page is clamped here in
                // case the catalog shrank in between.
                if (_page >= totalPages) _page = totalPages - 1;
                if (_page < 0) _page = 0;

                int pageStart = _page * ROWS_PER_PAGE;
                int rows = Math.Min(ROWS_PER_PAGE, catalog.Count - pageStart);
                if (rows < 0) rows = 0;

                DrawMenu(catalog, pageStart, rows, totalPages);
            }
            catch (Exception e)
            {
                try { OtbCrashTrail.Log("DrugToggleMenu.pump.ex", e.Message); } catch { }
            }
        }

        // ---------- helpers ----------

        private static void ToggleDrug(string key)
        {
            try
            {
                if (string.IsNullOrEmpty(key)) return;
                // The new value is the inverse of the one IsDrugEnabledByIni reports, and the
                // notice names the state that was just left.
                bool current = LSL.IsDrugEnabledByIni(key);
                LSL.DrugEnabledByIni[key] = !current;
                try { UI.Notify((current ? "~r~Disabled~s~ " : "~g~Enabled~s~ ") + key); } catch { }
            }
            catch { }
        }

        private static void SetAll(List<DrugInfo> catalog, bool on)
        {
            try
            {
                foreach (DrugInfo d in catalog)
                {
                    // Null entries and entries with empty keys are skipped, so they never become
                    // dictionary keys.
                    if (d == null || string.IsNullOrEmpty(d.Key)) continue;
                    LSL.DrugEnabledByIni[d.Key] = on;
                }
                try { UI.Notify(on ? "~g~All drugs enabled~s~" : "~r~All drugs disabled~s~"); } catch { }
            }
            catch { }
        }

        private static void ResetToDemoFive(List<DrugInfo> catalog)
        {
            try
            {
                // Names match case-insensitively against catalog keys. Every other valid catalog
                // entry is explicitly set to false, not left as it was.
                HashSet<string> proven = new HashSet<string>(
                    new[] { "Weed", "Crack", "Cocaine", "Meth", "Heroin" },
                    StringComparer.OrdinalIgnoreCase);
                foreach (DrugInfo d in catalog)
                {
                    if (d == null || string.IsNullOrEmpty(d.Key)) continue;
                    LSL.DrugEnabledByIni[d.Key] = proven.Contains(d.Key);
                }
                try { UI.Notify("~y~Reset~s~ \u2014 only the 5 iconic drugs enabled."); } catch { }
            }
            catch { }
        }

        private static void DrawMenu(List<DrugInfo> catalog, int pageStart, int rows, int totalPages)
        {
            try
            {
                // Panel geometry.
                int panelW = 760;
                // The layout uses a 1920-wide pixel grid with the panel flush right and a 20 px
                // margin: 1920 - 760 - 20 = 1140.
                int baseX = 1920 - panelW - 20;
                int baseY = 170;
                // The panel runs from the top of the screen to below the last row. Ten rows give
                // 170 + 300 + 40 = 510, with a thin accent line drawn at that edge.
                int panelH = baseY + rows * 30 + 40;
                DrawRect(baseX, 0, panelW, panelH, Color.FromArgb(235, 12, 14, 20));
                DrawRect(baseX, panelH, panelW, 2, Color.FromArgb(255, 120, 230, 160));

                DrawText("DRUG TOGGLES", baseX + 20, 14, 0.7f, Color.FromArgb(255, 120, 230, 160), GTA.UI.Font.Pricedown);

                int enabledCount = 0;
                foreach (DrugInfo d in catalog) if (d != null && LSL.IsDrugEnabledByIni(d.Key)) enabledCount++;
                DrawText(enabledCount + " of " + catalog.Count + " drugs enabled   ·   page " + (_page + 1) + "/" + totalPages,
                    baseX + 20, 60, 0.34f, Color.FromArgb(255, 168, 178, 192), GTA.UI.Font.ChaletLondon);
                DrawText("[1-9,0] toggle row  ·  [<-/->] page  ·  [A] all on  ·  [X] all off  ·  [R] reset 5  ·  [Esc] close",
                    baseX + 20, 90, 0.26f, Color.FromArgb(255, 168, 178, 192), GTA.UI.Font.ChaletLondon);

                // Rows start at y 148 and step 28 px, so ten rows end near 428, inside the panel
                // height worked out above.
                int yRow = 148;
                for (int rIdx = 0; rIdx < rows; rIdx++)
                {
                    DrugInfo d = catalog[pageStart + rIdx];
                    if (d == null) continue;
                    bool on = false;
                    try { on = LSL.IsDrugEnabledByIni(d.Key); } catch { }

                    if (rIdx == _selectedRow)
                    {
                        DrawRect(baseX + 14, yRow - 2, panelW - 28, 28, Color.FromArgb(255, 34, 42, 54));
                        DrawRect(baseX + 14, yRow - 2, 4, 28, Color.FromArgb(255, 120, 230, 160));
                    }

                    string tick = on ? "[X]" : "[ ]";
                    // The key label uses the same row-to-key mapping as the number-key loop in
                    // OnTick.
                    string numLbl = rIdx == 9 ? "0" : (rIdx + 1).ToString();
                    // Renders as, for example, "[1] [X]  " followed by the display name and the
                    // normal dealer price. Disabled rows get a dimmer colour.
                    string row = "[" + numLbl + "] " + tick + "  " + d.DisplayName + "   ($" + d.DealerPriceNormal + ")";
                    Color rowColor = on ? Color.FromArgb(255, 220, 224, 230) : Color.FromArgb(255, 140, 140, 145);
                    DrawText(row, baseX + 24, yRow, 0.32f, rowColor, GTA.UI.Font.ChaletLondon);
                    yRow += 28;
                }
            }
            catch { }
        }

        private static bool PadPressed(GTA.Control control)
        {
            try
            {
                // Checks control groups 2 and 0, each in both the normal and the disabled-control
                // form. Group 0 is disabled every frame while the menu is open, so the disabled
                // form is what still reports those presses.
                return GameCompat.IsControlJustPressed(2, control)
                    || GameCompat.IsDisabledControlJustPressed(2, control)
                    || GameCompat.IsControlJustPressed(0, control)
                    || GameCompat.IsDisabledControlJustPressed(0, control);
            }
            catch { return false; }
        }

        // Local draw helpers.
        private static void DrawRect(float x, float y, float w, float h, Color c)
        {
            try
            {
                // DRAW_RECT takes a normalized centre and size, so the top-left pixel rectangle is
                // converted through its centre point. A rectangle that OtbUiSprites reports as
                // fullscreen maps straight to centre 0.5 and size 1.
                float nx = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h)
                    ? 0.5f : OtbUiSprites.NormX(x + w / 2f);
                float ny = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h)
                    ? 0.5f : OtbUiSprites.NormY(y + h / 2f);
                float nw = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 1f : OtbUiSprites.NormW(w);
                float nh = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 1f : OtbUiSprites.NormH(h);
                Function.Call(GTA.Native.Hash.DRAW_RECT,
                    nx, ny, nw, nh, (int)c.R, (int)c.G, (int)c.B, (int)c.A);
            }
            catch { }
        }

        private static void DrawText(string text, float x, float y, float scale,
                                     Color color, GTA.UI.Font font)
        {
            try
            {
                // The style settings apply to the text command that follows, so they are set again
                // on every call, before BEGIN.
                Function.Call(GTA.Native.Hash.SET_TEXT_FONT, (int)font);
                float s = OtbUiSprites.TextScale(scale);
                Function.Call(GTA.Native.Hash.SET_TEXT_SCALE, s, s);
                Function.Call(GTA.Native.Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(GTA.Native.Hash.SET_TEXT_EDGE, 0, 0, 0, 0, 255);
                Function.Call(GTA.Native.Hash.SET_TEXT_OUTLINE);
                // The string is passed as a single player-name substring component and drawn at
                // the normalized top-left point in END.
                Function.Call(GTA.Native.Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(GTA.Native.Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text ?? "");
                Function.Call(GTA.Native.Hash.END_TEXT_COMMAND_DISPLAY_TEXT, OtbUiSprites.NormX(x), OtbUiSprites.NormY(y));
            }
            catch { }
        }
    }
}
