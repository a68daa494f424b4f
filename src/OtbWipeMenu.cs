/*
 * Shows a SHIFT+F3 checkbox menu for resetting chosen parts of the mod's runtime state. OnTick
 * must run every frame: it creates the menu pool, processes it, and opens or closes the menu on
 * each new press of the key pair. Each checkbox writes straight into a static flag, so choices
 * survive closing and reopening. Choosing "Execute Wipe" combines every flag with the master flag
 * and calls each system's reset routine. Some of those resets reach non-public static collections
 * and counters through reflection. A master reset also deletes matching files under the scripts
 * folder, and every run ends by saving and showing a notification.
 */
using System;
using System.IO;
using System.Reflection;
using NativeUI;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Granular wipe menu. Player picks WHICH systems to wipe instead of all-or-nothing.
    /// Hotkey: SHIFT+F3.
    ///
    /// Systems to wipe:
    ///   - Twitter feed
    ///   - DM threads
    ///   - Body count (per-gang kill counters + last-kill-at)
    ///   - Gang relationships & beefs (faction grudges, hostility, active hunt squads)
    ///   - Victim names (released back to random pool)
    ///   - Detective cases
    ///   - Persona voice cache
    ///   - Beef W/L stats
    ///   - MASTER RESET (everything above)
    /// </summary>
    internal static class OtbWipeMenu
    {
        /// <summary>
        /// When false, OnTick returns at once, so the menu is neither processed nor opened by the
        /// hotkey.
        /// </summary>
        public static bool Enabled = true;
        private static MenuPool _pool;
        private static UIMenu _menu;
        /// <summary>
        /// Combined SHIFT+F3 state from the previous tick, compared against the current one so
        /// holding the keys toggles the menu only once.
        /// </summary>
        private static bool _hotkeyHeldLastFrame = false;

        // Per-system checkbox state
        private static bool _twitter     = true;
        private static bool _dms         = false;
        private static bool _body        = false;
        private static bool _grudges     = false;
        private static bool _names       = true;
        private static bool _cases       = false;
        private static bool _voice       = true;
        private static bool _beefStats   = false;
        /// <summary>
        /// When set, every per-system flag counts as checked at execute time, and the extra
        /// master-only systems and files are wiped as well.
        /// </summary>
        private static bool _masterReset = false;

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // The pool is created lazily here, before any path into ToggleOpen, so BuildMenu
                // can add to it without a null check.
                if (_pool == null) _pool = new MenuPool();
                try { _pool.ProcessMenus(); } catch { }

                bool shift = Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey);
                bool f3    = Game.IsKeyPressed(System.Windows.Forms.Keys.F3);
                bool held  = shift && f3;
                // Example: keys go down on tick 1 (held true, last false), so the menu toggles. On
                // tick 2 both are true and nothing happens. After release, last becomes false
                // again and the next press toggles once more.
                if (held && !_hotkeyHeldLastFrame)
                {
                    ToggleOpen();
                }
                _hotkeyHeldLastFrame = held;
            }
            catch { }
        }

        private static void ToggleOpen()
        {
            try
            {
                // Closing only hides the current menu; the menu is rebuilt only on the opening
                // path.
                if (_menu != null && _menu.Visible)
                {
                    _menu.Visible = false;
                    return;
                }
                // Opening builds a new menu, so each checkbox starts from the current static flag
                // values.
                BuildMenu();
                if (_menu != null) _menu.Visible = true;
            }
            catch { }
        }

        private static void BuildMenu()
        {
            try
            {
                _menu = new UIMenu("Selective Wipe", "PICK WHAT TO RESET");
                _pool.Add(_menu);

                // Granular toggles
                AddChk("Twitter feed",          () => _twitter,   v => _twitter = v,           "Wipe all tweets.");
                AddChk("DMs / messages",        () => _dms,       v => _dms = v,               "Wipe all DM threads.");
                AddChk("Body count",            () => _body,      v => _body = v,              "Reset kill counters.");
                AddChk("Gang relationships & beefs", () => _grudges, v => _grudges = v,        "Reset every gang grudge to neutral, neutralize the relationship groups, and stand down active hunt/revenge squads so opps stop coming on sight.");
                AddChk("Victim names",          () => _names,     v => _names = v,             "Free the unique-name pool.");
                AddChk("Detective cases",       () => _cases,     v => _cases = v,             "Drop all open cases.");
                AddChk("Persona voice cache",   () => _voice,     v => _voice = v,             "Forget every NPC handle's voice.");
                AddChk("Beef W/L stats",        () => _beefStats, v => _beefStats = v,         "Reset confrontation W/L per gang.");
                AddChk("** MASTER RESET (everything) **", () => _masterReset, v => _masterReset = v,
                    "Wipe EVERY system: clique, fame, warrants, criminal record, vehicle registry, killed-ped registry, player profile counters (kills/robs/sales/etc), tweets, body count, faction grudges, names, cases, voices, beef. Fresh start.");

                // Only this item runs the wipe; the checkboxes only change flags.
                var go = new UIMenuItem("Execute Wipe", "Wipe everything checked. Cannot be undone.");
                _menu.AddItem(go);

                _menu.OnItemSelect += (m, item, idx) =>
                {
                    // Selecting a checkbox row also raises OnItemSelect, so every item other than
                    // the execute button is ignored here.
                    if (item != go) return;
                    try
                    {
                        // Effective flags are worked out at execute time; for example, _names
                        // false with _masterReset true still wipes names.
                        bool twitter = _twitter || _masterReset;
                        bool dms     = _dms     || _masterReset;
                        bool body    = _body    || _masterReset;
                        bool grudges = _grudges || _masterReset;
                        bool names   = _names   || _masterReset;
                        bool cases   = _cases   || _masterReset;
                        bool voice   = _voice   || _masterReset;
                        bool beefStats = _beefStats || _masterReset;

                        if (twitter)
                        {
                            // The method is looked up by name; if no public static WipeFeed
                            // exists, the null-conditional skips the call silently.
                            try { typeof(OtbTwitterFeed).GetMethod("WipeFeed", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.Invoke(null, null); } catch { }
                        }
                        if (dms)
                        {
                            // Touch OtbPhoneApp's statics via reflection so we don't need to depend on its public API
                            ClearStaticField(typeof(OtbPhoneApp), "threadsByFingerprint");
                            ClearStaticField(typeof(OtbPhoneApp), "unreadMessagesByFingerprint");
                        }
                        if (body)
                        {
                            ClearStaticField(typeof(OtbBodyCount), "killsByGang");
                            ClearStaticField(typeof(OtbBodyCount), "lastKillAtByGang");
                            // Writes a boxed int 0; if the field has another numeric type,
                            // SetValue throws and ZeroStaticField swallows the error, leaving the
                            // value unchanged.
                            ZeroStaticField(typeof(OtbBodyCount), "civilianKills");
                            ZeroStaticField(typeof(OtbBodyCount), "copKills");
                        }
                        if (grudges)
                        {
                            // Each reset sits in its own try, so one failing system does not stop
                            // the rest. OtbBodyCount.Reset also runs here, so wiping grudges
                            // resets the body count even when that box is unchecked.
                            try { OtbFactionGrudges.Reset(); } catch { }
                            try { OtbBodyCount.Reset(); } catch { }
                            // Reset the hostility matrix and neutralize the
                            // relationship groups.
                            try { OtbFactionRel.ResetHostilityToNeutral(); } catch { }
                            // Drop active hunt/revenge squads and gang-war state.
                            try { OtbActiveHunt.Reset();        } catch { }
                            try { OtbStreetJustice.Reset();     } catch { }
                            try { OtbStickup.Wipe();            } catch { }
                            try { OtbGangWar.Wipe();            } catch { }
                            try { OtbBeefDuel.Reset();          } catch { }
                        }
                        if (names)
                        {
                            try { OtbVictimNames.Reset(); } catch { }
                        }
                        if (cases)
                        {
                            try { OtbDetectiveCases.Reset(); } catch { }
                        }
                        if (voice)
                        {
                            try { OtbPersonaVoice.Reset(); } catch { }
                        }
                        if (beefStats)
                        {
                            try { OtbBeefStats.Reset(); } catch { }
                        }
                        // Tests the raw master flag, because these systems have no checkbox of
                        // their own.
                        if (_masterReset)
                        {
                            // Master reset wipes EVERY system, including the player profile + adaptive AI.
                            try { OtbPlayerClique.Wipe();            } catch { }
                            try { OtbVehicleRegistry.Wipe();         } catch { }
                            try { OtbImpoundSystem.Wipe();           } catch { }
                            try { OtbWarrantSystem.Wipe();           } catch { }
                            try { OtbCriminalRecord.Wipe();          } catch { }
                            try { OtbKilledPedRegistry.Wipe();       } catch { }
                            try { OtbPlayerProfile.Wipe();           } catch { }
                            try { OtbAdaptiveOppAI.Wipe();           } catch { }
                            try { OtbAdaptivePoliceAI.Wipe();        } catch { }
                            try { OtbPoliceBrandishing.Wipe();       } catch { }
                            // Final safety: scrub the persistence files of the OTB suite.
                            try
                            {
                                // Relative path, resolved against the process working directory.
                                string scriptsDir = "scripts";
                                if (Directory.Exists(scriptsDir))
                                {
                                    int deleted = 0;
                                    // Only top-level files matching these name patterns are
                                    // deleted; subfolders other than OnTheBlock are not touched.
                                    foreach (string f in Directory.GetFiles(scriptsDir, "Otb*.txt"))
                                    {
                                        try { File.Delete(f); deleted++; } catch { }
                                    }
                                    foreach (string f in Directory.GetFiles(scriptsDir, "OnTheBlock_*.log"))
                                    {
                                        try { File.Delete(f); deleted++; } catch { }
                                    }
                                    // OTB tuning XMLs at scripts/OnTheBlock/
                                    string subDir = Path.Combine(scriptsDir, "OnTheBlock");
                                    if (Directory.Exists(subDir))
                                    {
                                        foreach (string f in Directory.GetFiles(subDir, "*.xml"))
                                        {
                                            try { File.Delete(f); deleted++; } catch { }
                                        }
                                        // Any other text/json files
                                        foreach (string f in Directory.GetFiles(subDir, "*.txt"))
                                        {
                                            try { File.Delete(f); deleted++; } catch { }
                                        }
                                        foreach (string f in Directory.GetFiles(subDir, "*.json"))
                                        {
                                            try { File.Delete(f); deleted++; } catch { }
                                        }
                                    }
                                    // The count includes only deletes that succeeded; files that
                                    // failed to delete are skipped and not counted.
                                    try { OtbCrashTrail.Log("WipeMenu.master_reset", "deleted persistence files=" + deleted); } catch { }
                                }
                            }
                            catch { }
                        }
                        // Runs after every execute, even when no system was selected, so the save
                        // reflects the wiped in-memory state.
                        try { LSL.PersistRaldaLiaSave(); } catch { }

                        try { UI.Notify("~g~Selective wipe complete.~s~"); } catch { }
                        // Hides the menu after a wipe, so the next SHIFT+F3 press rebuilds it.
                        try { _menu.Visible = false; } catch { }
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("WipeMenu.exec.ex", ex.Message); } catch { } }
                };

                // Resets the highlighted item after all items are added.
                _menu.RefreshIndex();
            }
            catch { }
        }

        /// <summary>
        /// The checkbox starts from get(), and its event writes each change back through set at
        /// once, so flags change before Execute is chosen.
        /// </summary>
        internal static void AddChk(string label, Func<bool> get, Action<bool> set, string desc)
        {
            var chk = new UIMenuCheckboxItem(label, get(), desc);
            _menu.AddItem(chk);
            chk.CheckboxEvent += (s, on) => set(on);
        }

        /// <summary>
        /// Looks only at non-public static fields. It returns without effect when the field is
        /// missing, holds null, or its type has no public Clear. Any exception, such as several
        /// Clear overloads, is swallowed.
        /// </summary>
        private static void ClearStaticField(Type t, string fieldName)
        {
            try
            {
                var flags = BindingFlags.NonPublic | BindingFlags.Static;
                var f = t.GetField(fieldName, flags);
                if (f == null) return;
                var val = f.GetValue(null);
                var clear = val?.GetType().GetMethod("Clear");
                if (clear != null) clear.Invoke(val, null);
            }
            catch { }
        }

        /// <summary>
        /// Non-public static fields only. A missing field is a no-op, and a type mismatch on
        /// SetValue is swallowed.
        /// </summary>
        private static void ZeroStaticField(Type t, string fieldName)
        {
            try
            {
                var flags = BindingFlags.NonPublic | BindingFlags.Static;
                var f = t.GetField(fieldName, flags);
                if (f != null) f.SetValue(null, 0);
            }
            catch { }
        }
    }
}
