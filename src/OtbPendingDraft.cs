/*
 * Keeps one pending recap text and lets the player review it in a NativeUI menu that opens and
 * closes when Shift and F5 are pressed together. SetDraft stores the text; OnTick must run every
 * frame to drive the menu pool and catch the hotkey; ToggleOpen and OpenExternal rebuild the menu
 * from the current draft before showing it. Picking send, a non-empty edit, or discard in the menu
 * clears the draft, and the menu then hides. The draft string is the only state shared between
 * these entry points and the menu's select handler.
 */
using GTA; using GTA.Math; using NativeUI; using System; using System.Windows.Forms;
namespace RaldaLia {
    // When beef confrontations resolve, the engine queues a recap TextBlast draft. The draft is parked
    // here and surfaced through a tiny menu (opened with Shift+F5):
    //   [preview] / [Send as-is] / [Edit before send] / [Discard]
    internal static class OtbPendingDraft {
        public static bool Enabled = true;

        /// <summary>
        /// Starts as an empty string rather than null, so HasDraft and the Length check in
        /// BuildMenu work before any SetDraft call.
        /// </summary>
        private static string _draft = "";
        private static int _draftSetAtMs;
        /// <summary>
        /// Combo state from the previous tick, so the toggle fires only on the frame the combo
        /// first goes down; holding both keys for many frames toggles once.
        /// </summary>
        private static bool _hotkeyHeldLastFrame;

        private static MenuPool _pool;
        private static UIMenu _menu;

        /// <summary>
        /// A null body becomes an empty string, which HasDraft treats as no draft; a new call
        /// overwrites any earlier draft.
        /// </summary>
        public static void SetDraft(string body) {
            _draft = body ?? "";
            _draftSetAtMs = Environment.TickCount;
        }

        public static bool HasDraft {
            get {
                // Whitespace-only text also counts as no draft, so the menu shows the placeholder
                // item instead of Send/Edit/Discard.
                return !string.IsNullOrWhiteSpace(_draft);
            }
        }

        public static void OnTick() {
            if (!Enabled) return;
            try {
                // The pool is created lazily here or in OpenExternal, so either entry point can
                // run first.
                if (_pool == null) _pool = new MenuPool();
                // ProcessMenus must run each frame for menus to draw and take input; a failure
                // there is swallowed so the hotkey check below still runs.
                try { _pool.ProcessMenus(); } catch { }
                bool shiftDown = Game.IsKeyPressed(Keys.ShiftKey);
                bool f5Down = Game.IsKeyPressed(Keys.F5);
                bool combo = shiftDown && f5Down;
                // Rising edge only: if the combo reads false, true, true, false on four ticks,
                // ToggleOpen runs once, on the second tick.
                if (combo && !_hotkeyHeldLastFrame) ToggleOpen();
                _hotkeyHeldLastFrame = combo;
            } catch { }
        }

        private static void ToggleOpen() {
            try {
                // A second press while the menu is shown closes it instead of rebuilding it.
                if (_menu != null && _menu.Visible) { _menu.Visible = false; return; }
                // Rebuilding on every open means the preview always shows the latest draft.
                BuildMenu();
                if (_menu != null) _menu.Visible = true;
            } catch { }
        }

        // Right-side menu, same convention as the GPS / Missions menus.
        public static void OpenExternal() {
            // Unlike ToggleOpen, this never closes a shown menu; it rebuilds and shows.
            try {
                if (_pool == null) _pool = new MenuPool();
                BuildMenu();
                if (_menu != null) _menu.Visible = true;
            } catch { }
        }

        private static void BuildMenu() {
            try {
                // A fresh menu is built and added to the pool on every open.
                _menu = new UIMenu("Tweet Draft", "REVIEW + SEND", LSL.RightMenuOffset());
                _pool.Add(_menu);
                if (!HasDraft) {
                    // The placeholder gets no select handler; the method returns before one is
                    // attached.
                    _menu.AddItem(new NativeUI.UIMenuItem("No draft pending.", "Recaps draft after beef confrontations resolve."));
                    _menu.RefreshIndex();
                    return;
                }
                // Draft is shortened to 60 characters plus "..." for the item label, e.g. a
                // 100-character draft shows its first 60; the full text goes into the item
                // description.
                string preview = _draft.Length > 60 ? _draft.Substring(0, 60) + "..." : _draft;
                _menu.AddItem(new NativeUI.UIMenuItem(preview, _draft));
                NativeUI.UIMenuItem sendItem = new NativeUI.UIMenuItem("Send as-is", "Post the draft to your timeline.");
                NativeUI.UIMenuItem editItem = new NativeUI.UIMenuItem("Edit before send", "Open the on-screen keyboard pre-filled with the draft.");
                NativeUI.UIMenuItem discardItem = new NativeUI.UIMenuItem("Discard", "Throw away the draft.");
                _menu.AddItem(sendItem);
                _menu.AddItem(editItem);
                _menu.AddItem(discardItem);
                // Items are matched by reference to the ones made in this build, and _draft is
                // read when an item is picked, not when the menu was built.
                _menu.OnItemSelect += (m, item, idx) => {
                    try {
                        if (item == sendItem) {
                            // The draft is cleared after Send even if the post throws, because the
                            // exception is swallowed here.
                            try { OtbTwitterFeed.PostPlayerTweet(_draft); } catch { }
                            try { UI.Notify("~g~Recap tweet sent.~s~"); } catch { }
                            _draft = "";
                        } else if (item == editItem) {
                            string edited = "";
                            // The keyboard is pre-filled with the draft and given a 280 limit; an
                            // empty or failed result leaves the draft in place.
                            try { edited = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", _draft, 280); } catch { }
                            if (!string.IsNullOrWhiteSpace(edited)) {
                                // The trimmed edited text is posted, not the stored draft.
                                try { OtbTwitterFeed.PostPlayerTweet(edited.Trim()); } catch { }
                                try { UI.Notify("~g~Edited tweet sent.~s~"); } catch { }
                                _draft = "";
                            } else {
                                try { UI.Notify("~y~Cancelled.~s~"); } catch { }
                            }
                        } else if (item == discardItem) {
                            _draft = "";
                            try { UI.Notify("~y~Draft discarded.~s~"); } catch { }
                        }
                        // Runs for every selection, including the preview item, so picking
                        // anything hides the menu.
                        try { _menu.Visible = false; } catch { }
                    } catch { }
                };
                _menu.RefreshIndex();
            } catch { }
        }
    }
}
