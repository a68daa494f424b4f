/*
 * Keeps a capped list of recent notification lines and builds a three-part phone menu from it on
 * demand: a notification list, on/off checkboxes for other modules' static flags, and a
 * direct-message composer. OnTick must run every frame; it creates the shared MenuPool, processes
 * it and toggles the root on the first frame Shift+F4 is held. Each open calls BuildRoot, which
 * builds the root and all three submenus again, so the list and checkbox states match the moment
 * of opening. The pool has to exist before BuildRoot runs; OpenExternal creates it itself for
 * callers that arrive before any tick.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.UI;
using GTA.Native;
using NativeUI;
using LSL = RaldaLia.LSL;

namespace RaldaLia
{
    /// <summary>
    /// Notification + settings + DM menu surface for the OTB phone UI.
    ///
    /// Banner toasts fade away, so this module gives the player:
    ///   - Notifications: scrolling buffer of the last N notifications
    ///   - Settings: per-session toggles for each module
    ///   - New DM: on-screen keyboard for a phone number, then the message
    /// </summary>
    internal static class OtbPhoneSettings
    {
        /// <summary>
        /// When false, OnTick returns at once, so the menus stop being processed and the hotkey is
        /// ignored; OpenExternal does not check this flag.
        /// </summary>
        public static bool Enabled = true;

        // Notification ring buffer (newest first). Capped to keep the menu
        // responsive even when many notifications stack up.
        private const int NOTIF_CAP = 30;
        /// <summary>
        /// The head holds the newest line and the tail the oldest, so AddFirst plus RemoveLast keep
        /// the newest NOTIF_CAP entries.
        /// </summary>
        private static readonly LinkedList<string> _notifs = new LinkedList<string>();

        /// <summary>
        /// Pushes a timestamped line into the notification buffer so the player
        /// can scroll past banners on the phone.
        /// </summary>
        public static void RecordNotification(string msg)
        {
            // Null or empty messages are dropped, so no row holds only a timestamp.
            if (string.IsNullOrEmpty(msg)) return;
            try
            {
                // The 24-hour time is prefixed with two spaces, e.g. "21:07  Beef started".
                string line = DateTime.Now.ToString("HH:mm") + "  " + msg;
                // On the 31st insert the tail is removed, so Count returns to 30 and the oldest
                // line is lost.
                _notifs.AddFirst(line);
                while (_notifs.Count > NOTIF_CAP) _notifs.RemoveLast();
            }
            catch { }
        }

        /// <summary>Read-only view of the recent notifications (newest first).</summary>
        public static IReadOnlyCollection<string> RecentNotifications => _notifs;

        /// <summary>
        /// Created lazily by OnTick or OpenExternal; BuildRoot adds menus to it without a null
        /// check.
        /// </summary>
        private static MenuPool _pool;
        private static UIMenu _root;
        private static UIMenu _notifMenu;
        private static UIMenu _settingsMenu;
        private static UIMenu _dmMenu;
        /// <summary>
        /// Previous frame's chord state, used to react only to the press edge.
        /// </summary>
        private static bool _hotkeyHeldLastFrame = false;

        /// <summary>
        /// Each frame: process menus and check for the dedicated open hotkey.
        /// Shift+F4 toggles this menu.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                if (_pool == null) _pool = new MenuPool();
                // Wrapped on its own so a menu error still lets the hotkey check below run.
                try { _pool.ProcessMenus(); } catch { }

                bool shift = Game.IsKeyPressed(Keys.ShiftKey);
                bool f4 = Game.IsKeyPressed(Keys.F4);
                bool combo = shift && f4;
                // Rising edge only: holding the chord for frames 10 to 40 toggles once, at frame
                // 10.
                if (combo && !_hotkeyHeldLastFrame)
                {
                    ToggleOpen();
                }
                _hotkeyHeldLastFrame = combo;
            }
            catch { }
        }

        private static void ToggleOpen()
        {
            try
            {
                // Closing only hides the root; opening always rebuilds the whole tree first.
                if (_root != null && _root.Visible)
                {
                    _root.Visible = false;
                    return;
                }
                BuildRoot();
                if (_root != null) _root.Visible = true;
            }
            catch { }
        }

        /// <summary>External opener for the phone app-grid (OtbPhoneApp).</summary>
        public static void OpenExternal()
        {
            try
            {
                // Creates the pool here because this path may be taken before OnTick has run.
                if (_pool == null) _pool = new MenuPool();
                BuildRoot();
                if (_root != null) _root.Visible = true;
            }
            catch { }
        }

        private static void BuildRoot()
        {
            try
            {
                // Each submenu below is created, added to the pool, filled, then bound to the root
                // item just added.
                _root = new UIMenu("Phone", "MENU", LSL.RightMenuOffset());
                _pool.Add(_root);

                _notifMenu = new UIMenu("Notifications", "RECENT BANNERS", LSL.RightMenuOffset());
                _pool.Add(_notifMenu);
                BuildNotifMenu();
                _root.AddItem(new UIMenuItem("Notifications", "Last " + NOTIF_CAP + " banner alerts."));
                // The item to bind is the last in MenuItems because AddItem appends.
                _root.BindMenuToItem(_notifMenu, _root.MenuItems[_root.MenuItems.Count - 1]);

                _settingsMenu = new UIMenu("Settings", "TOGGLE MODULES", LSL.RightMenuOffset());
                _pool.Add(_settingsMenu);
                BuildSettingsMenu();
                _root.AddItem(new UIMenuItem("Settings", "Toggle OnTheBlock modules on/off."));
                _root.BindMenuToItem(_settingsMenu, _root.MenuItems[_root.MenuItems.Count - 1]);

                _dmMenu = new UIMenu("New DM", "MESSAGE A NUMBER", LSL.RightMenuOffset());
                _pool.Add(_dmMenu);
                BuildDmMenu();
                _root.AddItem(new UIMenuItem("New DM", "Open a fresh DM thread to a phone number."));
                _root.BindMenuToItem(_dmMenu, _root.MenuItems[_root.MenuItems.Count - 1]);

                _root.RefreshIndex();
            }
            catch (Exception ex)
            {
                // _root is already assigned, so a failure midway can still leave a partly filled
                // root for the caller to show.
                try { OtbCrashTrail.Log("PhoneSettings.build.ex", ex.Message); } catch { }
            }
        }

        private static void BuildNotifMenu()
        {
            try
            {
                // Cleared first so a rebuild does not add rows twice.
                _notifMenu.Clear();
                if (_notifs.Count == 0)
                {
                    _notifMenu.AddItem(new UIMenuItem("No notifications yet.", "Banners will pile up here."));
                }
                else
                {
                    int i = 0;
                    foreach (string n in _notifs)
                    {
                        // Titles longer than 60 characters are cut to 60 plus "...", e.g. a
                        // 75-character line shows 63; the full line stays in the description.
                        string trimmed = n.Length > 60 ? n.Substring(0, 60) + "..." : n;
                        _notifMenu.AddItem(new UIMenuItem(trimmed, n));
                        i++;
                        // Stops at the cap even if the buffer held more.
                        if (i >= NOTIF_CAP) break;
                    }
                }
                _notifMenu.RefreshIndex();
            }
            catch { }
        }

        private static void BuildSettingsMenu()
        {
            // Pull current state from each module so toggles show the truth.
            // Toggles are per-session; nothing is written to disk.
            try
            {
                _settingsMenu.Clear();
                // Each entry reads and writes a module's static Enabled flag directly; the
                // mid-fight tweets row has its own OtbBeefDuel.LiveTweetsEnabled.
                var mods = new (string Label, Func<bool> Get, Action<bool> Set)[]
                {
                    ("Tweet reactor",     () => OtbTweetReactor.Enabled,  v => OtbTweetReactor.Enabled = v),
                    ("Beef duel",         () => OtbBeefDuel.Enabled,      v => OtbBeefDuel.Enabled = v),
                    ("Detective cases",   () => OtbDetectiveCases.Enabled, v => OtbDetectiveCases.Enabled = v),
                    ("Street justice",    () => OtbStreetJustice.Enabled, v => OtbStreetJustice.Enabled = v),
                    ("Street events",     () => OtbStreetEvents.Enabled,  v => OtbStreetEvents.Enabled = v),
                    ("Persona voice cache",() => OtbPersonaVoice.Enabled, v => OtbPersonaVoice.Enabled = v),
                    ("Homies hype tweets", () => OtbHomiesHype.Enabled,   v => OtbHomiesHype.Enabled = v),
                    ("Live mid-fight tweets (in beef)", () => OtbBeefDuel.LiveTweetsEnabled, v => OtbBeefDuel.LiveTweetsEnabled = v),
                    ("Player gang colors",  () => OtbPlayerGang.Enabled,   v => OtbPlayerGang.Enabled = v),
                    ("Photo capture",       () => OtbPhotoCapture.Enabled,  v => OtbPhotoCapture.Enabled = v),
                };
                // Each checkbox starts from Get() at build time, which is current because the menu
                // is rebuilt on every open.
                foreach (var mod in mods)
                {
                    var item = new UIMenuCheckboxItem(mod.Label, mod.Get(), "Toggle this module.");
                    _settingsMenu.AddItem(item);
                    // The foreach variable is fresh per pass, so each handler writes its own
                    // module's flag.
                    item.CheckboxEvent += delegate(UIMenuCheckboxItem sender, bool on)
                    {
                        // A throwing setter is ignored and the checkbox keeps its new state.
                        try { mod.Set(on); }
                        catch { }
                    };
                }
                _settingsMenu.RefreshIndex();
            }
            catch { }
        }

        private static void BuildDmMenu()
        {
            try
            {
                _dmMenu.Clear();
                var compose = new UIMenuItem("Type number + message", "Opens on-screen keyboard for the phone number, then again for the message.");
                _dmMenu.AddItem(compose);
                // The handler fires for any item in this menu, so it filters on the compose item
                // by reference.
                _dmMenu.OnItemSelect += delegate(UIMenu m, UIMenuItem item, int idx)
                {
                    if (!ReferenceEquals(item, compose)) return;
                    try
                    {
                        // The number prompt passes "555-" and 20, the message prompt "" and 280; a
                        // blank or whitespace answer to either cancels with a notice and nothing
                        // is created.
                        string number = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "555-", 20);
                        if (string.IsNullOrWhiteSpace(number)) { try { UI.Notify("~y~Cancelled.~s~"); } catch { } return; }
                        string msg = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "", 280);
                        if (string.IsNullOrWhiteSpace(msg)) { try { UI.Notify("~y~Cancelled.~s~"); } catch { } return; }
                        // Synthesize a one-off chat thread keyed on the number so the player can keep typing.
                        string key = "DM-DIRECT-" + (Math.Abs(number.GetHashCode()) % 99999).ToString("D5");
                        // The key uses the absolute hash of the untrimmed number modulo 99999,
                        // padded to five digits: a remainder of 42 gives "DM-DIRECT-00042";
                        // different numbers can share a key.
                        try { OtbCore.GetOrCreateSynthetic(key, "Number " + number.Trim(), "Civilian", number.Trim()); } catch { }
                        try { OtbPhoneApp.AddMessage(key, true, msg.Trim()); } catch { }
                        try { UI.Notify("~g~DM sent~s~ to " + number.Trim()); } catch { }
                        // Each step has its own try, so a failure in one still lets the later
                        // steps run.
                        try { LSL.PersistRaldaLiaSave(); } catch { }
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("PhoneSettings.dmCompose.ex", ex.Message); } catch { } }
                };
                _dmMenu.RefreshIndex();
            }
            catch { }
        }
    }
}
