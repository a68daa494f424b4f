/*
 * Builds a NativeUI checkbox menu whose rows each set one static selection flag, then runs the
 * chosen wipes when a reset row is confirmed. OpenExternal rebuilds the menu and resets every flag
 * to its default. OnTick must keep running so the pool processes the menu and an armed reset
 * lapses after its window. OnItemSelect arms on the first select of a reset row and calls DoReset
 * on the second; DoReset walks the flags in a fixed order, calls each module's wipe, persists once
 * and reports how many categories ran.
 */
using System;
using System.Reflection;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

namespace RaldaLia {
    /// <summary>
    /// F3 Wipe &amp; Reset menu.
    ///
    /// Defaults: keep your MONEY and your CARS; wipe everything that has
    /// identity, memory, account state, or reputation. Asset rows
    /// (Money / Vehicle registry / Contacts) ship default-OFF so a stray
    /// "Reset" click never nukes the things the player has actually built.
    ///
    /// 2-step confirm: first click arms the row, second SAME-row click fires
    /// the wipe. Any other menu interaction disarms — player never accidentally
    /// resets by clicking elsewhere.
    ///
    /// Module-state wipes are each wrapped in their own try/catch inside
    /// DoReset, so a single failing module cannot strand the rest of the
    /// drops on the floor.
    /// </summary>
    internal static class OtbResetMenu {

        /// <summary>
        /// Created lazily by whichever of OnTick or OpenExternal runs first; every BuildRoot adds
        /// its new root menu to this same pool.
        /// </summary>
        private static MenuPool _pool;
        private static UIMenu _root;
        /// <summary>
        /// OnItemSelect tells these rows apart by reference, so they must be the items added by the
        /// latest BuildRoot.
        /// </summary>
        private static UIMenuItem _resetSelected;
        private static UIMenuItem _resetAll;

        /// <summary>
        /// True between the first and second select of a reset row. It is cleared by timeout, by
        /// any checkbox change, by selecting any other row, or by a rebuild.
        /// </summary>
        private static bool _armed = false;
        /// <summary>
        /// Records which reset row is armed; selecting the other row re-arms instead of firing.
        /// </summary>
        private static bool _armedAll = false;
        /// <summary>
        /// Holds Environment.TickCount at arming. A value of 0 means no timestamp, and OnTick then
        /// never times the arm out.
        /// </summary>
        private static int _armedAtMs = 0;
        /// <summary>
        /// OnTick disarms only once strictly more than this has passed: armed at 100,000 ms, still
        /// armed at 106,000, disarmed at 106,001.
        /// </summary>
        private const int CONFIRM_WINDOW_MS = 6000;

        // Selection toggles; BuildRoot sets their defaults on each open.
        // Asset rows default to false; everything else defaults to true.
        private static bool _rFeed;
        private static bool _rBody;
        private static bool _rRep;
        private static bool _rGrudges;
        private static bool _rBeef;
        private static bool _rCases;
        private static bool _rGang;
        private static bool _rNames;
        private static bool _rHeat;
        private static bool _rRecord;
        private static bool _rProfile;
        private static bool _rWorldMemory;
        private static bool _rMoneyOwed;

        /// <summary>
        /// Asset flags are read only in Reset Selected mode. DoReset skips them when all is true,
        /// so Reset Everything never touches cash, the registry or contacts.
        /// </summary>
        private static bool _dMoney = false;
        private static bool _dVeh = false;
        private static bool _dContacts = false;

        // -------- Tick --------

        public static void OnTick() {
            try {
                // ProcessMenus has to run every tick for the pool's menus to be processed.
                if (_pool == null) _pool = new MenuPool();
                try { _pool.ProcessMenus(); } catch { }

                if (_armed) {
                    int now = 0;
                    try { now = Environment.TickCount; } catch { }
                    if (_armedAtMs != 0 && (now - _armedAtMs) > CONFIRM_WINDOW_MS) {
                        _armed = false;
                    }
                }
            } catch { }
        }

        // -------- Open --------

        public static void OpenExternal() {
            try {
                if (_pool == null) _pool = new MenuPool();
                // Rebuilding on every open resets the flags and disarms; the menu is shown only if
                // a root was built.
                BuildRoot();
                if (_root != null) _root.Visible = true;
            } catch { }
        }

        // -------- Root build --------

        private static void BuildRoot() {
            try {
                // Disarming first stops an arm from an earlier open confirming on the new menu.
                _armed = false;
                _armedAtMs = 0;

                // Reset toggles to defaults on each fresh open — a previous
                // session's choices cannot leak into a new reset.
                _rFeed = true; _rBody = true; _rRep = true; _rGrudges = true;
                _rBeef = true; _rCases = true; _rGang = true; _rNames = true;
                _rHeat = true; _rRecord = true; _rProfile = true; _rWorldMemory = true;
                _rMoneyOwed = true;
                _dMoney = false; _dVeh = false; _dContacts = false;

                // A new root is made on each open; its offset comes from LSL.
                _root = new UIMenu("Fresh Start", "RESET STATS", LSL.RightMenuOffset());
                _pool.Add(_root);

                // ----- Wipe rows (default ON) -----
                AddToggle("Bleeter feed (tweets, DMs, likes, follows)", _rFeed,
                    delegate(bool v){ _rFeed = v; }, "Wipes your posts, DMs, likes, follows and follower count.");
                // The bool argument is only the row's starting tick; later changes reach the field
                // through the delegate.
                AddToggle("Body count (civ / cop / gang kills)", _rBody,
                    delegate(bool v){ _rBody = v; }, "Resets every kill tally. Drops your notoriety tier.");
                AddToggle("Reputation (Respect / Fear / Clout / Heat...)", _rRep,
                    delegate(bool v){ _rRep = v; }, "Zeros all 9 reputation axes.");
                AddToggle("Beefs & grudges (peds stop attacking on sight)", _rGrudges,
                    delegate(bool v){ _rGrudges = v; },
                    "Clears grudges, sets every gang back to neutral, stands down hunts/revenge/duels.");
                AddToggle("Beef win/loss streaks", _rBeef,
                    delegate(bool v){ _rBeef = v; }, "Clears your W/L record against each gang.");
                AddToggle("Detective cases", _rCases,
                    delegate(bool v){ _rCases = v; }, "Closes open investigations and despawns their detectives.");
                AddToggle("Gang membership / set / colors", _rGang,
                    delegate(bool v){ _rGang = v; },
                    "Drops your claimed set and crew and strips the gang-color shirt.");
                AddToggle("Victim names / voices / block state", _rNames,
                    delegate(bool v){ _rNames = v; },
                    "Frees the name pool, voice cache and ambient zone state.");
                AddToggle("Wanted heat / warrants", _rHeat,
                    delegate(bool v){ _rHeat = v; }, "Clears warrants, pursuit state and your current stars.");
                AddToggle("Criminal record / arrests", _rRecord,
                    delegate(bool v){ _rRecord = v; }, "Wipes convictions from your rap sheet.");
                AddToggle("Lifetime profile & AI memory", _rProfile,
                    delegate(bool v){ _rProfile = v; },
                    "Resets robbery/kill counters and opponent/police fight memory.");
                AddToggle("World memory / NPC memory (everyone forgets you)", _rWorldMemory,
                    delegate(bool v){ _rWorldMemory = v; },
                    "Scrubs met-ped crime/history memory, street gossip, hot zones, viral posts, vehicle recognition, news, witnesses and suspicion. Keeps cash, cars and contact shells.");
                AddToggle("Money owed (F9 hub balances)", _rMoneyOwed,
                    delegate(bool v){ _rMoneyOwed = v; },
                    "Clears outstanding fines, tickets, bills, loans and plug debt without touching cash or cars.");

                // ----- Asset rows (default OFF — keep your money and cars) -----
                AddToggle("[ASSETS] Money (cash on hand)", _dMoney,
                    delegate(bool v){ _dMoney = v; }, "OFF by default. Sets your GTA cash to $0. Only fires if you tick it AND use Reset Selected.");
                // Ticking this runs both OtbVehicleRegistry.Wipe and OtbImpoundSystem.Wipe,
                // counted as one area.
                AddToggle("[ASSETS] Vehicle registry / impound", _dVeh,
                    delegate(bool v){ _dVeh = v; }, "OFF by default. Clears plate and impound flags. Does NOT delete owned cars.");
                AddToggle("[ASSETS] Contacts + all relationships", _dContacts,
                    delegate(bool v){ _dContacts = v; }, "OFF by default. Erases every met-ped, contact and relationship.");

                // Both reset rows need two selects of the same row; Reset Everything ignores every
                // checkbox, asset rows included.
                _resetSelected = new UIMenuItem("Reset Selected", "Wipe only the ticked categories. Select twice to confirm.");
                _root.AddItem(_resetSelected);
                _resetAll = new UIMenuItem("Reset Everything (keeps money & cars)", "Wipe ALL non-asset stats. Your money, cars and stash are kept. Select twice to confirm.");
                _root.AddItem(_resetAll);

                // The handler is attached to the freshly built root, once per menu instance.
                _root.OnItemSelect += OnItemSelect;
                _root.RefreshIndex();
            } catch (Exception ex) {
                // A build failure is only logged; rows added before the throw stay, and
                // OpenExternal still shows the root if it was created.
                try { OtbCrashTrail.Log("ResetMenu.build.ex", ex.Message); } catch { }
            }
        }

        // Local helper — AddCheckboxItem with a remembered bool field.
        private static void AddToggle(string label, bool initial, Action<bool> set, string tip) {
            try {
                UIMenuCheckboxItem cb = new UIMenuCheckboxItem(label, initial, tip);
                _root.AddItem(cb);
                // Disarming happens before the flag is written, so a changed selection always
                // needs two fresh selects of a reset row.
                cb.CheckboxEvent += delegate(UIMenuCheckboxItem s, bool on) {
                    _armed = false; _armedAtMs = 0; // any change disarms a pending reset
                    try { set(on); } catch { }
                };
            } catch { }
        }

        // -------- Selection / 2-step confirm --------

        private static void OnItemSelect(UIMenu m, UIMenuItem item, int index) {
            try {
                // Selecting any non-reset row disarms and does nothing else.
                bool isReset = (item == _resetSelected) || (item == _resetAll);
                if (!isReset) {
                    _armed = false; _armedAtMs = 0;
                    return;
                }
                bool all = (item == _resetAll);

                // A first select, or a select of the other reset row, arms this row and restarts
                // the window. Example: Reset Selected then Reset Everything arms Everything and
                // wipes nothing.
                if (!_armed || _armedAll != all) {
                    _armed = true;
                    _armedAll = all;
                    try { _armedAtMs = Environment.TickCount; } catch { _armedAtMs = 0; }
                    try { UI.Notify("~o~Reset ARMED.~s~ Select the SAME row again to confirm."); } catch { }
                    return;
                }

                // Second click on the same armed row — fire the reset.
                _armed = false;
                _armedAtMs = 0;
                DoReset(all);
                // The menu hides after the wipe; the flags keep their values until the next open
                // rebuilds them.
                try { if (_root != null) _root.Visible = false; } catch { }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("ResetMenu.select.ex", ex.Message); } catch { }
            }
        }

        // -------- The actual wipe --------
        // Every module call is wrapped independently — one failure cannot
        // sink the rest. Anything escaping those is logged to the crash
        // trail and reported once.

        private static void DoReset(bool all) {
            // Counts categories, not module calls, and a block counts even if its wipes threw.
            // Example: Reset Everything runs the 13 non-asset blocks and reports 13; Reset
            // Selected with defaults plus Money ticked reports 14.
            int done = 0;

            try {
                // Social data.
                if (all || _rFeed) {
                    try { OtbTwitterFeed.WipeFeed(); } catch { }
                    // Phone thread state is cleared by reflection: each named non-public static
                    // field of OtbPhoneApp is read and its Clear method invoked. A missing field,
                    // null value or absent Clear is skipped without notice.
                    try {
                        // Phone threads / thread-unread buckets / dmHandle map —
                        // all private static dicts; reflect Clear() to reach them.
                        Type pt = typeof(OtbPhoneApp);
                        BindingFlags bf = BindingFlags.Static | BindingFlags.NonPublic;
                        string[] flds = new string[] { "threadsByFingerprint", "unreadMessagesByFingerprint", "dmHandleToFingerprint" };
                        for (int i = 0; i < flds.Length; i++) {
                            try {
                                FieldInfo f = pt.GetField(flds[i], bf);
                                object d = f != null ? f.GetValue(null) : null;
                                System.Reflection.MethodInfo clr = (d != null) ? d.GetType().GetMethod("Clear") : null;
                                if (clr != null) clr.Invoke(d, null);
                            } catch { }
                        }
                    } catch { }
                    done++;
                }

                // OtbBodyCount is reset again in the grudges block, so kill tallies are cleared
                // whenever grudges are, even with this row unticked.
                if (all || _rBody) { try { OtbBodyCount.Reset(); } catch { } done++; }
                // OtbRepDimensions.Reset zeros every axis and clears the bump timestamps that hold
                // off decay.
                if (all || _rRep)  { try { OtbRepDimensions.Reset(); } catch { } done++; }

                // Beef / grudges.
                if (all || _rGrudges) {
                    try { OtbFactionGrudges.Reset(); } catch { }
                    try { OtbBodyCount.Reset(); } catch { }
                    try { OtbFactionRel.ResetHostilityToNeutral(); } catch { }
                    try { OtbActiveHunt.Reset(); } catch { }
                    try { OtbStreetJustice.Reset(); } catch { }
                    try { OtbStickup.Reset(); } catch { }
                    try { OtbGangWar.Wipe(); } catch { }
                    try { OtbBeefDuel.Reset(); } catch { }
                    try { OtbRivalArcs.Reset(); } catch { }
                    done++;
                }
                if (all || _rBeef)  { try { OtbBeefStats.Reset(); } catch { } done++; }
                if (all || _rCases) { try { OtbDetectiveCases.Reset(); } catch { } done++; }

                // Gang / clique identity.
                if (all || _rGang) {
                    try { OtbPlayerGang.Wipe(); } catch { }
                    try { OtbPlayerClique.Wipe(); } catch { }
                    done++;
                }

                // Victim naming / voicing / ambient zone state.
                if (all || _rNames) {
                    try { OtbVictimNames.Reset(); } catch { }
                    try { OtbVictimBackstory.Reset(); } catch { }
                    try { OtbPersonaVoice.Reset(); } catch { }
                    try { OtbLivingBlock.Reset(); } catch { }
                    done++;
                }

                // Heat / crime record.
                if (all || _rHeat) {
                    try { OtbWarrantSystem.Wipe(); } catch { }
                    try { OtbSuspectProfile.Wipe(); } catch { }
                    try { OtbCopSearchBehavior.Wipe(); } catch { }
                    // Stars are set to 0 directly on the player, apart from the module wipes.
                    try { Game.Player.WantedLevel = 0; } catch { }
                    done++;
                }
                // Don't wipe mid-sentence — skip while the transition flag is set.
                if (all || _rRecord) {
                    // The block still counts as done when the wipe is skipped during an active
                    // sentence transition.
                    try { if (!OtbCriminalRecord.IsSentenceTransitionActive) OtbCriminalRecord.Wipe(); } catch { }
                    done++;
                }

                // AI memory + lifetime profile.
                if (all || _rProfile) {
                    try { OtbPlayerProfile.Wipe(); } catch { }
                    try { OtbAdaptiveOppAI.Wipe(); } catch { }
                    try { OtbAdaptivePoliceAI.Wipe(); } catch { }
                    try { OtbPoliceBrandishing.Wipe(); } catch { }
                    done++;
                }

                // World memory — the "everyone forgets you" path lives in OtbWorldMemoryReset.
                if (all || _rWorldMemory) { try { OtbWorldMemoryReset.Wipe(); } catch { } done++; }
                // ClearMoneyOwed wraps each of its own calls. It also wipes warrants, so unticking
                // Wanted heat does not keep warrants when this row is on.
                if (all || _rMoneyOwed) { ClearMoneyOwed(); done++; }

                // ASSETS — money / garage / contacts (only when EXPLICITLY ticked).
                if (!all && _dMoney) { try { Game.Player.Money = 0; } catch { } done++; }
                if (!all && _dVeh) {
                    try { OtbVehicleRegistry.Wipe(); } catch { }
                    try { OtbImpoundSystem.Wipe(); } catch { }
                    done++;
                }
                if (!all && _dContacts) { try { OtbCore.Wipe(); } catch { } done++; }

                // Single persist after all module wipes.
                try { LSL.PersistRaldaLiaSave(); } catch { }

                // The count is reported even when individual wipes failed without notice.
                try {
                    UI.Notify("~g~Fresh Start complete.~s~ " + done + " area(s) reset. Close + reopen the phone to refresh the feed.");
                } catch { }
            } catch (Exception ex) {
                // Reached only by exceptions outside the per-module tries; wipes that ran before
                // the throw stay applied.
                try { OtbCrashTrail.Log("ResetMenu.doreset.ex", ex.Message); } catch { }
                try { UI.Notify("~r~Reset failed.~s~ See crash trail."); } catch { }
            }
        }

        private static void ClearMoneyOwed() {
            // Each debt source is cleared in its own try, so one failing module does not stop the
            // rest.
            try { OtbWarrantSystem.Wipe(); } catch { }
            try { OtbAutoInsurance.ClearOutstandingDebt(); } catch { }
            try { OtbBills.ClearOutstandingDebt(); } catch { }
            try { OtbBanking.ClearLoanDebt(); } catch { }
            try { ClearHectorDebt(); } catch { }
        }

        /// <summary>
        /// Zeros this dealer debt in three places: the LSL field, the Pay Debt menu label and every
        /// dealer1 element of the save document.
        /// </summary>
        private static void ClearHectorDebt() {
            try { LSL.dealer1Debt = 0; } catch { }
            try { if (LSL.payDebt != null) LSL.payDebt.Text = "Pay Debt $0"; } catch { }
            try {
                XDocument save = LSL.RaldaLiaSave;
                XElement root = (save != null) ? save.Root : null;
                if (root != null) {
                    // SetElementValue adds a debt child where one is missing, so every dealer1
                    // element ends with debt 0.
                    foreach (XElement d in root.Descendants("dealer1")) {
                        try { d.SetElementValue("debt", "0"); } catch { }
                    }
                }
            } catch { }
            // LsFunctions.SaveDealer runs after the save document edit.
            try { LsFunctions.SaveDealer(); } catch { }
        }
    }
}
