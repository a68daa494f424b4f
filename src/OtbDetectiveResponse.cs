/*
 * Opens a menu of replies to open police cases when SHIFT+F6 is pressed, and can also be opened by
 * other panels. OnTick runs the shared MenuPool every tick and watches for the key combo.
 * ToggleOpen and OpenExternal both call BuildRoot, which rebuilds the root menu from
 * OtbDetectiveCases each time it opens, so the list matches the current case data. BuildRoot adds
 * a plea-deal item when enough cases are open and gives each replyable case its own submenu. Every
 * choice is passed to OtbDetectiveCases by case id.
 */
using System;
using GTA;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// Player-side menu that lets you respond to open police cases.
    ///
    /// Hotkey: SHIFT+F6 — opens the Detective Responses submenu.
    ///
    /// The submenu lists every replyable open case. Each entry, when
    /// expanded, offers:
    ///   * Deny everything
    ///   * Lawyer up (-$5,000)
    ///   * Confess
    ///   * Threaten the detective
    ///   * Ghost (no reply)
    /// </summary>
    internal static class OtbDetectiveResponse
    {
        /// <summary>
        /// Holds whether SHIFT+F6 was down on the previous tick, so holding the keys toggles the
        /// menu once and not every frame.
        /// </summary>
        private static bool _hotkeyHeldLastFrame = false;

        public static bool Enabled = true;

        private static MenuPool _pool;
        private static UIMenu _root;

        /// <summary>
        /// Must be called every frame, because menus in the pool are only drawn and given input
        /// while ProcessMenus runs here.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // The pool is created lazily; BuildRoot adds menus to it, so it has to exist
                // before any build.
                if (_pool == null) _pool = new MenuPool();
                // Menu processing has its own catch, so an error inside a menu does not skip the
                // hotkey check below.
                try { _pool.ProcessMenus(); } catch { }

                bool shiftDown = Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey);
                bool f6Down    = Game.IsKeyPressed(System.Windows.Forms.Keys.F6);
                bool combo     = shiftDown && f6Down;
                // Only a rising edge counts. For example, if both keys are held for 30 frames,
                // ToggleOpen runs on the first frame only; the keys must be released before
                // another toggle.
                if (combo && !_hotkeyHeldLastFrame)
                {
                    ToggleOpen();
                }
                _hotkeyHeldLastFrame = combo;
            }
            catch { }
        }

        /// <summary>
        /// With any pool menu open, including a case submenu, this closes them all; otherwise it
        /// rebuilds and shows the root.
        /// </summary>
        private static void ToggleOpen()
        {
            try
            {
                if (_pool != null && _pool.IsAnyMenuOpen())
                {
                    _pool.CloseAllMenus();
                    return;
                }
                BuildRoot();
                if (_root != null) _root.Visible = true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DetectiveResponse.toggle.ex", ex.Message); } catch { }
            }
        }

        /// <summary>Public hook for other panels to open this submenu directly.</summary>
        public static void OpenExternal()
        {
            // Unlike the hotkey this never closes; it always rebuilds and shows the root, and
            // creates the pool itself if OnTick has not run yet.
            try
            {
                if (_pool == null) _pool = new MenuPool();
                BuildRoot();
                if (_root != null) _root.Visible = true;
            }
            catch { }
        }

        /// <summary>
        /// Replaces _root with a new menu on each call, so the items and handlers are always built
        /// from the current open cases.
        /// </summary>
        private static void BuildRoot()
        {
            try
            {
                _root = new UIMenu("Detective Responses",
                                   "REPLY TO OPEN CASES",
                                   LSL.RightMenuOffset());
                _pool.Add(_root);

                // Bulk plea deal — only shown if there are 10+ open cases.
                // Cost scales with the count.
                try
                {
                    int openCount = OtbDetectiveCases.OpenCaseCount;
                    if (openCount >= 10)
                    {
                        // Cost is 7,500 per open case. For example, 12 open cases give a total of
                        // 90,000, shown with digit grouping from the current culture.
                        int totalCost = openCount * 7500;
                        var pleaItem = new UIMenuItem(
                            "Accept plea deal (-$" + totalCost.ToString("N0") + ")",
                            "Pay to close all " + openCount + " open cases at once.");
                        _root.AddItem(pleaItem);
                        // OnItemSelect fires for every item in the root, so the handler compares
                        // against pleaItem and ignores the case entries.
                        _root.OnItemSelect += (UIMenu m, UIMenuItem item, int idx) =>
                        {
                            if (item == pleaItem)
                            {
                                try { OtbDetectiveCases.AcceptPleaDeal(); } catch { }
                                try { _root.Visible = false; } catch { }
                            }
                        };
                    }
                }
                catch { /* panel build is best-effort */ }

                var replyable = OtbDetectiveCases.GetReplyableCases();
                // Both a null list and an empty list end here, with one informational item and no
                // submenus.
                if (replyable == null || replyable.Count == 0)
                {
                    // Still show an empty-state item so the user sees the
                    // panel opened (and knows why nothing is listed) rather
                    // than the hotkey silently doing nothing.
                    var empty = new UIMenuItem("No detectives waiting on you.",
                                               "Cases without a sent DM, or no cases open.");
                    _root.AddItem(empty);
                    _root.RefreshIndex();
                    return;
                }

                foreach (var c in replyable)
                {
                    // A case with no zone label is shown as being in "town".
                    string label = c.DetectiveName + " — " + c.CrimeKind +
                                   " in " + (string.IsNullOrEmpty(c.ZoneLabel) ? "town" : c.ZoneLabel);
                    var sub = new UIMenu("Reply", label, LSL.RightMenuOffset());
                    _pool.Add(sub);

                    // Inline bind submenu from the case entry.
                    _root.AddItem(new UIMenuItem(label, "Open reply choices"));
                    // The entry just added is the last item in MenuItems, so binding to that index
                    // links this case's submenu to its own row.
                    _root.BindMenuToItem(sub, _root.MenuItems[_root.MenuItems.Count - 1]);

                    BuildCaseSubmenu(sub, c);
                }

                _root.RefreshIndex();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DetectiveResponse.build.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Adds the five reply choices for a single case; they act on that case's id only.
        /// </summary>
        private static void BuildCaseSubmenu(UIMenu sub, OtbDetectiveCases.Case c)
        {
            try
            {
                string fp = c.DetectiveFingerprint ?? "";

                var deny     = new UIMenuItem("Deny everything",
                                              "Tell the detective you don't know what they're talking about. Buys time, case stays open.");
                var lawyer   = new UIMenuItem("Lawyer up (-$5,000)",
                                              "Pay a lawyer. Case auto-closes within ~1 in-game day.");
                var confess  = new UIMenuItem("Confess",
                                              "Admit it. Fires a 3-star wanted level immediately.");
                var threat   = new UIMenuItem("Threaten the detective",
                                              "Tell them to fall back. They might come for you in person.");
                var ghost    = new UIMenuItem("Ghost (no reply)",
                                              "Ignore the DM. Cases pile up faster.");

                sub.AddItem(deny);
                sub.AddItem(lawyer);
                sub.AddItem(confess);
                sub.AddItem(threat);
                sub.AddItem(ghost);

                // The lambda captures this call's c, so each submenu's handler answers only its
                // own case even though all are built in one loop.
                sub.OnItemSelect += (UIMenu m, UIMenuItem item, int idx) =>
                {
                    try
                    {
                        // Each of the five items maps to one response key passed with the case id;
                        // after any of them, every menu in the pool is closed.
                        if (item == deny)    OtbDetectiveCases.ApplyResponse(c.Id, "deny");
                        else if (item == lawyer)  OtbDetectiveCases.ApplyResponse(c.Id, "lawyer");
                        else if (item == confess) OtbDetectiveCases.ApplyResponse(c.Id, "confess");
                        else if (item == threat)  OtbDetectiveCases.ApplyResponse(c.Id, "threaten");
                        else if (item == ghost)   OtbDetectiveCases.ApplyResponse(c.Id, "ghost");
                        // Close the panel after a real action so the player
                        // sees the result instead of just a stale menu.
                        try { _pool.CloseAllMenus(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("DetectiveResponse.select.ex", ex.Message); } catch { }
                    }
                };

                // RefreshIndex resets the highlighted row after the items are added.
                sub.RefreshIndex();
            }
            catch { }
        }
    }
}
