namespace RaldaLia
{
    using System;
    using GTA;
    using GTA.Native;
    using NativeUI;
    using System.Windows.Forms;
    using System.Xml.Linq;

    /// <summary>
    /// OTB — Player Gang Menu.
    ///
    /// Lets the player explicitly pick an umbrella faction (and optionally a
    /// specific set within it). Until a pick is made, gang membership is
    /// inferred from the player's kills.
    ///
    /// Behavior: Shift+G opens "Your Gang" to pick a mob from the umbrella list.
    /// From that pick onwards:
    ///   * The player's UmbrellaFaction is LOCKED until they pick another
    ///   * OtbFactionGrudges.AdjustGrudge(myUmbrella, +30)
    ///   * Optional torso tint in the faction's palette row
    ///   * Optional set name within the umbrella, e.g. "Forum Drive Ballas".
    ///
    /// Persisted via ToXml / FromXml together with the rest of the save.
    /// </summary>
    internal static class OtbPlayerGang
    {
        /// <summary>
        /// Master switch checked first in OnTick, so turning it off stops the hotkeys, the NativeUI
        /// pump and the tint reapply together.
        /// </summary>
        public static bool Enabled = true;

        // NativeUI menu cached after first OpenMenu. Pool is the outer
        // NativeUI container that owns the menu for per-frame Render/Process.
        // By caching _menu and _pool ONCE, NativeUI's own item navigation
        // state persists across open/close cycles.
        private static NativeUI.UIMenu _menu;
        /// <summary>
        /// Stays null until the first OpenMenu, so IsMenuOpen reports false and ProcessMenus is
        /// skipped before then.
        /// </summary>
        private static NativeUI.MenuPool _pool;

        // The user's explicit gang pick. UmbrellaFaction wins over the inferred
        // gang membership when set. Cleared by picking "Unaffiliated".
        public static string PlayerUmbrellaFaction = "";
        /// <summary>
        /// Empty means no set was picked. The umbrella-only item in each submenu stores "" here.
        /// </summary>
        public static string PlayerSetName = ""; // optional finer detail e.g. "Forum Drive Ballas"

        // Hotkeys: Shift+G = open gang menu, Shift+H = change handle. Two-key
        // chords so they don't conflict with bare keys used by gameplay.
        private static bool _wasComboHeld = false;
        /// <summary>
        /// Key state from the previous tick, used for edge detection so a held chord fires only
        /// once.
        /// </summary>
        private static bool _wasHandleComboHeld = false;

        // Umbrella factions and the set names offered under each.
        private static readonly (string, string[])[] Lineup = new (string, string[])[]
        {
            ("Families", new[] {
                "Davis Neighborhood Crips (DNC)",
                "Chamberlain Gangster Crips (CGC)",
                "Carson Avenue Crips (CAC)",
                "Grove Street Families"
            }),
            ("Ballas", new[] {
                "Forum Drive Ballas",
                "Front Yard Ballas",
                "Kilo Tray Ballas"
            }),
            ("Vagos", new[] {
                "East Side Playboys (ESP)",
                "Rancho Vagos",
                "La Mesa 13"
            }),
            ("Marabunta Grande", new[] {
                "Marabunta Grande (MS13)",
                "Rancho Cucamonga Bloods (RCB)",
                "Florencia 13 (F13)"
            }),
            ("Aztecas", new[] {
                "Vagos Aztecas",
                "Sur Trece Aztecas"
            }),
            ("The Lost MC", new[] {
                "Lost MC LS chapter",
                "Lost MC Stab City chapter"
            }),
            ("Triads", new[] {
                "Wei Cheng Triads",
                "Cheng family enforcers"
            }),
        };

        // Appearance toggles.
        public static bool ApplyHeadProp = false;
        public static bool ApplyTorsoTint = false;

        /// <summary>
        /// Driven only by the umbrella. A set name alone never counts as a manual pick.
        /// </summary>
        public static bool IsManuallySet { get { return !string.IsNullOrEmpty(PlayerUmbrellaFaction); } }

        // True while this menu (or one of its submenus) is open.
        public static bool IsMenuOpen { get { return _pool != null && _pool.IsAnyMenuOpen(); } }

        public static void OnTick()
        {
            // Everything below is wrapped so a throw can never escape into the script's tick loop.
            if (!Enabled) return;
            try
            {
                bool comboHeld = false;
                try
                {
                    // G plus either Shift key. Any of the three Shift codes counts, since which
                    // one is reported can differ by keyboard path.
                    comboHeld = Game.IsKeyPressed(Keys.G) &&
                                (Game.IsKeyPressed(Keys.ShiftKey) || Game.IsKeyPressed(Keys.LShiftKey) || Game.IsKeyPressed(Keys.RShiftKey));
                }
                catch { }
                // Rising edge only. Holding Shift+G opens the menu once, not every frame.
                if (comboHeld && !_wasComboHeld)
                {
                    OpenMenu();
                }
                // Stored on every tick, even when nothing fired, so releasing and pressing again
                // is needed to reopen.
                _wasComboHeld = comboHeld;

                bool handleComboHeld = false;
                try
                {
                    handleComboHeld = Game.IsKeyPressed(Keys.H) &&
                                      (Game.IsKeyPressed(Keys.ShiftKey) || Game.IsKeyPressed(Keys.LShiftKey) || Game.IsKeyPressed(Keys.RShiftKey));
                }
                catch { }
                // Same rising-edge rule as the gang chord, so one press prompts once.
                if (handleComboHeld && !_wasHandleComboHeld)
                {
                    ChangeHandle();
                }
                _wasHandleComboHeld = handleComboHeld;

                // Pump NativeUI ONLY via the outer pool driver. The pool handles
                // per-frame Render+Process for every submenu it owns.
                try { _pool?.ProcessMenus(); } catch { }

                // Called every tick while a pick is set. The 60-second throttle inside
                // ApplyGangColorsToPlayer keeps this cheap.
                if (IsManuallySet) { try { ApplyGangColorsToPlayer(); } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// Prompts for a new Twitter handle on the on-screen keyboard. The
        /// current handle (without its leading @) is used as the prefill.
        /// </summary>
        public static void ChangeHandle()
        {
            try
            {
                // A null handle falls back to "@YOU", so the prefill is never null.
                string current = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                // Strip the leading @ so the keyboard shows only the editable text. For "@YOU" the
                // prefill is "YOU".
                string prefill = current.StartsWith("@") ? current.Substring(1) : current;
                string typed = "";
                // 24 is the keyboard's character limit. If the keyboard throws, typed stays "" and
                // is treated as a cancel.
                try { typed = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", prefill, 24); } catch { }
                // Blank or whitespace input keeps the old handle and skips the save.
                if (string.IsNullOrWhiteSpace(typed)) { try { UI.Notify("~y~Handle change cancelled.~s~"); } catch { } return; }
                try { OtbTwitterFeed.SetPlayerHandle(typed); } catch { }
                try { OtbPlayerClique.RefreshAllMemberHandles(); } catch { }
                // Re-read the handle after SetPlayerHandle so the notify shows the stored value
                // rather than the raw typed text.
                try { UI.Notify("~b~Twitter handle changed to:~s~ " + (OtbTwitterFeed.PlayerHandle ?? "@YOU")); } catch { }
                // Saved last, only after a non-blank handle has been applied.
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception e) { try { OtbCrashTrail.Log("PlayerGang.changeHandle.fail", e.Message); } catch { } }
        }

        // Public entry point so other menus can open the same gang picker.
        public static void OpenMenuExternal()
        {
            // Exceptions are swallowed here as well as inside OpenMenu, so callers never need
            // their own guard.
            try { OpenMenu(); } catch { }
        }

        private static void OpenMenu()
        {
            try
            {
                // The pool is created once. Its per-frame processing runs from OnTick.
                if (_pool == null) _pool = new NativeUI.MenuPool();
                // Build the menu ONCE. Subsequent opens reuse the same
                // UIMenu instance so NativeUI's internal Index state survives.
                if (_menu == null)
                {
                    // Added to the pool only on first build. Adding it again on later opens would
                    // register it twice.
                    _menu = new NativeUI.UIMenu("Your Gang", "Pick your umbrella faction", LSL.RightMenuOffset());
                    LSL.TrySetBanner(_menu, "banner_ontheblock.png"); _pool.Add(_menu);
                }
                // Clear items so the "Currently" header reflects the latest pick.
                _menu.Clear();

                string label = IsManuallySet
                    ? "Currently: " + PlayerUmbrellaFaction + (string.IsNullOrEmpty(PlayerSetName) ? "" : " — " + PlayerSetName)
                    : "Currently: ~y~auto-inferred~s~ from your kills";
                // Disabled, so it is a label only and cannot be selected.
                NativeUI.UIMenuItem currentItem = new NativeUI.UIMenuItem(label, "Pick a gang below to LOCK your set in. Pick Unaffiliated to clear + auto-detect again.");
                currentItem.Enabled = false;
                _menu.AddItem(currentItem);

                foreach (var u in Lineup)
                {
                    // Copied into locals so each OnItemSelect lambda captures its own umbrella and
                    // sets, not a shared loop variable.
                    string umbrellaCopy = u.Item1;
                    string[] setsCopy = u.Item2;
                    // The submenu is added to the pool and linked from _menu as an item, which
                    // sits between the header and the Unaffiliated item.
                    NativeUI.UIMenu sub = _pool.AddSubMenu(_menu, u.Item1, LSL.RightMenuOffset());
                    LSL.TrySetBanner(sub, "banner_ontheblock.png");
                    // Top of submenu = umbrella pick (no set); then each set name.
                    NativeUI.UIMenuItem pickUmbrella = new NativeUI.UIMenuItem("Just " + umbrellaCopy + " (no specific set)", "Set yourself as " + umbrellaCopy + " without picking a real-life set name.");
                    // Added first, so it is index 0. The set names follow from index 1.
                    sub.AddItem(pickUmbrella);
                    foreach (string setName in setsCopy)
                    {
                        NativeUI.UIMenuItem si = new NativeUI.UIMenuItem(setName, "Pick " + setName + " as your specific set. Tweets + dialog will reference this name.");
                        sub.AddItem(si);
                    }
                    sub.OnItemSelect += (s, item, idx) =>
                    {
                        PlayerUmbrellaFaction = umbrellaCopy;
                        // Index 0 clears the set. Index n maps to setsCopy[n - 1]; for example,
                        // idx 2 under Ballas gives "Front Yard Ballas".
                        PlayerSetName = idx == 0 ? "" : setsCopy[idx - 1];

                        // The +30 is applied on every pick, including picking the same gang again.
                        try { OtbFactionGrudges.AdjustGrudge(PlayerUmbrellaFaction, 30); } catch { }
                        try { _menu.Visible = false; } catch { }
                        try { sub.Visible = false; } catch { }
                        // Saved before the notify, so the pick is on disk even if the initiation
                        // lookup throws.
                        try { LSL.PersistRaldaLiaSave(); } catch { }
                        // Picking a gang only notifies; there is no initiation teleport.
                        try
                        {
                            // Both branches end in the same notify. Only the first-time branch
                            // also logs the pick.
                            if (!OtbGangInitiation.HasBeenInitiated(PlayerUmbrellaFaction))
                            {
                                UI.Notify("~g~You're with " + PlayerUmbrellaFaction + (string.IsNullOrEmpty(PlayerSetName) ? "." : " - " + PlayerSetName + "."));
                                OtbCrashTrail.Log("PlayerGang.pick", "set=" + PlayerUmbrellaFaction + " detail=" + PlayerSetName + " no_initiation_teleport");
                            }
                            else
                            {
                                // Already initiated before — just the standard notify
                                try { UI.Notify("~g~You're with " + PlayerUmbrellaFaction + (string.IsNullOrEmpty(PlayerSetName) ? "." : " — " + PlayerSetName + "."));  } catch { }
                            }
                        }
                        catch { }
                    };
                }

                // Appended after all umbrella submenus, so it is the last gang-related entry.
                NativeUI.UIMenuItem clearItem = new NativeUI.UIMenuItem("~y~Unaffiliated~s~ (clear pick)", "Drop your explicit gang. The system will go back to inferring your set from your kill history.");
                _menu.AddItem(clearItem);

                // Live preview shows what handle tweets will use.
                string curHandlePreview = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                NativeUI.UIMenuItem handleItem = new NativeUI.UIMenuItem("Change Twitter handle (" + curHandlePreview + ")", "Open the keyboard and type a new handle. Sanitizer adds @ + strips spaces.");
                _menu.AddItem(handleItem);

                // Matched by object reference, not index, so the handler does not depend on where
                // these items sit among the submenus.
                _menu.OnItemSelect += (s, item, idx) =>
                {
                    if (item == clearItem)
                    {
                        // Emptying the umbrella makes IsManuallySet false, which stops OnTick from
                        // reapplying the tint. A tint already on the torso is left as it is.
                        PlayerUmbrellaFaction = "";
                        PlayerSetName = "";
                        try { UI.Notify("~y~Gang cleared.~s~ Set will auto-infer again."); } catch { }
                        try { _menu.Visible = false; } catch { }
                        try { LSL.PersistRaldaLiaSave(); } catch { }
                    }
                    else if (item == handleItem)
                    {
                        // Hide the menu first so the keyboard doesn't draw on
                        // top of the still-open menu.
                        try { _menu.Visible = false; } catch { }
                        // The menu is hidden before ChangeHandle blocks on the keyboard, so the
                        // keyboard opens over a closed menu.
                        ChangeHandle();
                    }
                };

                // Resets the highlighted item after Clear and the rebuild, so the cursor points at
                // a valid item.
                _menu.RefreshIndex();
                _menu.Visible = true;
            }
            catch (Exception e)
            {
                try { OtbCrashTrail.Log("PlayerGang.openMenu.fail", e.Message); } catch { }
            }
        }

        // ------------------------------------------------------------------
        // TORSO TINT — apply the gang's palette row to the player's torso.
        // Hard 60-second throttle on reapply, plus a one-shot
        // ForceClearHeadAndEarProps on the first call.
        // ------------------------------------------------------------------
        private const int COLOR_REAPPLY_THROTTLE_MS = 60000;
        /// <summary>
        /// Environment.TickCount values. The subtraction stays correct across the int wraparound
        /// because C# int arithmetic is unchecked by default.
        /// </summary>
        private static int _lastColorAppliedAtMs = 0;
        /// <summary>
        /// Set before the clear runs, so a throw inside the clear does not make it retry on every
        /// tick.
        /// </summary>
        private static bool _ranStartupCleanup = false;

        public static void ApplyGangColorsToPlayer()
        {
            try
            {
                if (!_ranStartupCleanup)
                {
                    _ranStartupCleanup = true;
                    try { ForceClearHeadAndEarProps(); } catch { }
                }
                int now = Environment.TickCount;
                // Returns before any ped checks. A call inside the 60-second window does nothing
                // at all.
                if (_lastColorAppliedAtMs != 0 && now - _lastColorAppliedAtMs < COLOR_REAPPLY_THROTTLE_MS) return;
                // The timestamp moves even when the ped is missing or the faction has no tint, so
                // those cases also wait a full 60 s before the next try.
                _lastColorAppliedAtMs = now;

                Ped p = LSL.player?.Character;
                if (p == null || !p.Exists()) return;
                // Matched case-insensitively. Saved values such as "Families" or "The Lost MC"
                // reach the switch as lowercase.
                string uf = (PlayerUmbrellaFaction ?? "").ToLowerInvariant();
                if (string.IsNullOrEmpty(uf)) return;

                // Map umbrella → torso TINT index (component 11). ONLY torso gets
                // tinted — head slot stays native, and helmet/headset props are
                // cleared below.
                int tintIdx;
                // Each umbrella in Lineup has a case here. The short aliases "marabunta" and
                // "lost" share an index with their full names.
                switch (uf)
                {
                    case "families":          tintIdx = 1; break;
                    case "ballas":            tintIdx = 4; break;
                    case "vagos":             tintIdx = 2; break;
                    case "marabunta grande":
                    case "marabunta":         tintIdx = 6; break;
                    case "the lost mc":
                    case "lost":              tintIdx = 0; break;
                    case "aztecas":           tintIdx = 5; break;
                    case "triads":            tintIdx = 3; break;
                    // An unknown faction leaves the ped untouched: no tint, no prop clear, no log.
                    default:                  return;
                }

                // Off by default. With it off, only the prop clear and the log run.
                if (ApplyTorsoTint)
                {
                    try
                    {
                        // GET_PED_DRAWABLE_VARIATION returns the CURRENT drawable
                        // for (ped, component) — paired with SET_PED_COMPONENT_VARIATION.
                        int curDrawable = Function.Call<int>((Hash)0x67F3780DD425D4FCL, p, /*Torso*/ 11);
                        // Reuses the current drawable and changes only the texture index, so the
                        // torso model stays the same and only its colour changes.
                        Function.Call((Hash)0x262B14F48D29DE80L, p, /*Torso*/ 11, curDrawable, tintIdx, /*palette*/ 0);
                    }
                    catch { /* if either native signature mismatches, body stays untinted */ }
                }

                // Defensive: clear any leftover helmet/headset prop.
                ForceClearHeadAndEarProps();

                // Logged at most once per throttle window, only when a known faction reached this
                // point.
                try { OtbCrashTrail.Log("PlayerGang.colors", PlayerUmbrellaFaction + " (torso only)"); } catch { }
            }
            catch { }
        }

        // Clear the player's head, eye and ear prop slots so leftover prop ids
        // don't bleed into the player's look. Runs on ApplyGangColorsToPlayer.
        public static void ForceClearHeadAndEarProps()
        {
            try
            {
                Ped p = LSL.player?.Character;
                if (p == null || !p.Exists()) return;
                // CLEAR_PED_PROP via its native hash.
                try { Function.Call((Hash)0x0943E5B8E078E76EL, p, /*head*/ 0); } catch { }
                // Each slot is cleared in its own try, so a failure on one slot does not skip the
                // others.
                try { Function.Call((Hash)0x0943E5B8E078E76EL, p, /*eyes*/ 1); } catch { }
                try { Function.Call((Hash)0x0943E5B8E078E76EL, p, /*ear*/  2); } catch { }
            }
            catch { }
        }

        public static void ClearTorsoTint()
        {
            try
            {
                Ped p = LSL.player?.Character;
                if (p == null || !p.Exists()) return;
                // If the read fails, drawable 0 is used, which can change the torso model as well
                // as the tint.
                int curDrawable = 0;
                try { curDrawable = Function.Call<int>((Hash)0x67F3780DD425D4FCL, p, 11); } catch { }
                // Texture 0 and palette 0 reset the torso colour. Lost MC also maps to texture 0,
                // so its tint looks the same as a cleared one.
                try { Function.Call((Hash)0x262B14F48D29DE80L, p, 11, curDrawable, 0, 0); }
                catch { }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // PERSISTENCE — XML <PlayerGang u="Families" s="CAC"/>
        // ------------------------------------------------------------------
        public static XElement ToXml() =>
            new XElement("PlayerGang",
                new XAttribute("u", PlayerUmbrellaFaction ?? ""),
                new XAttribute("s", PlayerSetName ?? ""));

        /// <summary>
        /// A missing element, a missing attribute or any parse error leaves both fields "", which
        /// reads as unaffiliated.
        /// </summary>
        public static void FromXml(XElement x)
        {
            try
            {
                if (x == null) { PlayerUmbrellaFaction = ""; PlayerSetName = ""; return; }
                // The explicit string cast yields null for a missing attribute instead of
                // throwing, hence the ?? "".
                PlayerUmbrellaFaction = (string)x.Attribute("u") ?? "";
                PlayerSetName = (string)x.Attribute("s") ?? "";
            }
            catch { PlayerUmbrellaFaction = ""; PlayerSetName = ""; }
        }

        /// <summary>
        /// Resets the in-memory pick and both toggles, then removes the tint. It does not save.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                PlayerUmbrellaFaction = "";
                PlayerSetName = "";
                ApplyHeadProp = false;
                ApplyTorsoTint = false;
                // Runs even though ApplyTorsoTint is now false, so a tint already applied does not
                // stay on the ped.
                try { ClearTorsoTint(); } catch { }
                try { OtbCrashTrail.Log("OtbPlayerGang.wipe", "membership cleared"); } catch { }
            }
            catch { }
        }
    }
}
