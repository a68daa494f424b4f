/*
 * Gathers every outstanding debt the player owes from several game systems into one NativeUI menu,
 * and pays rows one at a time or all together from cash on hand. OnTick watches the hotkey for a
 * fresh press and toggles the menu. PumpEveryFrame runs the menu pool, blocks game controls and
 * closes the menu on Escape or Backspace. BuildMenu calls CollectAll, which merges the rows from
 * each source and lists them by category, and it records each pay item in _itemRows so a selection
 * can find its DebtRow; after any payment the whole menu is rebuilt. _pool, _menu, _itemRows and
 * _payAllItem are shared by all of these, and ForceClose resets them whenever the menu closes or a
 * world transition starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using GTA.UI;
using NativeUI;

namespace RaldaLia
{
    // Single in-game hub for the everyday "you owe money" routine:
    // warrant fines, detective-lawyer fees, Hector debt, and overdue bills.
    internal static class OtbPaymentsHub
    {
        /// <summary>
        /// ComputeOffset uses the width and margin to place the menu's right edge; at 16:9 the
        /// frame is 1920 wide, so x = 1920 - 431 - 25 = 1464.
        /// </summary>
        private const int MENU_WIDTH = 431;
        private const int RIGHT_MARGIN = 25;
        /// <summary>
        /// Truncate counts its "..." inside these limits, so a subject capped at 30 keeps at most
        /// 27 characters plus the ellipsis.
        /// </summary>
        private const int PAY_ROW_SUBJECT_MAX = 30;
        private const int INSURANCE_ROW_MAX = 48;
        private const int DESCRIPTION_MAX = 360;

        /// <summary>
        /// Both OnTick and PumpEveryFrame return at once when this is false.
        /// </summary>
        public static bool Enabled = true;
        // F9 is the hub hotkey.
        public static string Hotkey = "F9";
        // -1 derives a right-aligned x so the hub stays inside the screen;
        // any other value is used as the x offset as is.
        public static int OffsetX = -1;
        /// <summary>
        /// Only positive values move the hub down; zero or a negative value puts it at y = 0.
        /// </summary>
        public static int OffsetY = 0;

        /// <summary>
        /// Created lazily in OnTick and replaced by every BuildMenu and ForceClose, so it only ever
        /// holds the current menu.
        /// </summary>
        private static MenuPool _pool;
        private static UIMenu _menu;
        /// <summary>
        /// Links each pay-row menu item to its DebtRow. Summary, header, Pay All, insurance and
        /// Close items are never added, so selecting them does not lead to a payment lookup.
        /// </summary>
        private static readonly Dictionary<UIMenuItem, DebtRow> _itemRows = new Dictionary<UIMenuItem, DebtRow>();
        private static UIMenuItem _payAllItem;
        /// <summary>
        /// Set to true during a world transition, so a key still held when the transition ends does
        /// not count as a new press.
        /// </summary>
        private static bool _hotkeyHeldLastFrame = false;

        /// <summary>
        /// One payable entry. Category must match one of the seven section names in BuildMenu, or
        /// the row gets no menu item of its own, though it still counts toward totals and Pay All.
        /// A lower Priority is paid earlier by Pay All, and Pay returns true only when the payment
        /// went through.
        /// </summary>
        public sealed class DebtRow
        {
            public string Category = "";
            public string Label = "";
            public string Detail = "";
            public int Amount = 0;
            /// <summary>
            /// The default ranks a row after every Priority this class sets (10 to 50).
            /// </summary>
            public int Priority = 100;
            /// <summary>
            /// Rows that share a non-empty CaseId are treated as alternatives, and Pay All makes at
            /// most one of their payments.
            /// </summary>
            public string CaseId = "";
            /// <summary>
            /// Rows with no Pay delegate are dropped by CollectAll.
            /// </summary>
            public Func<bool> Pay;
        }

        /// <summary>
        /// Any exception while reading visibility counts as closed.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                try { return _menu != null && _menu.Visible; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Each key sits in its own try, so a read that throws keeps the current value and does not
        /// stop the others; a null ini changes nothing. A null hotkey string falls back to F9.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("LIVE_DIALOG", "PAYMENTS_HUB_ENABLED", true); }
            catch { }
            try { Hotkey = (ini.GetValue<string>("LIVE_DIALOG", "PAYMENTS_HUB_HOTKEY", "F9") ?? "F9").Trim(); }
            catch { }
            try { OffsetX = ini.GetValue<int>("LIVE_DIALOG", "PAYMENTS_HUB_OFFSET_X", -1); }
            catch { }
            try { OffsetY = ini.GetValue<int>("LIVE_DIALOG", "PAYMENTS_HUB_OFFSET_Y", 0); }
            catch { }
        }

        private static System.Drawing.Point ComputeOffset()
        {
            // Right-align to the 1080p logical frame so the hub column always
            // sits fully on screen. An explicit OffsetX is used as is.
            int x;
            // With the default -1, the x position is derived from the screen shape.
            if (OffsetX >= 0) x = OffsetX;
            else
            {
                // Assumes 16:9 when the resolution cannot be read or is zero.
                float aspect = 1.7777778f;
                try
                {
                    var res = GTA.UI.Screen.Resolution;
                    if (res.Width > 0 && res.Height > 0) aspect = (float)res.Width / res.Height;
                }
                catch { }
                // Wider screens are capped at 16:9 (width 1920); narrower ones shrink the frame.
                // At 4:3 the frame is 1440, so x = 1440 - 431 - 25 = 984.
                float frameW = 1080f * System.Math.Min(aspect, 1.7777778f);
                x = (int)(frameW - MENU_WIDTH - RIGHT_MARGIN);
                if (x < 0) x = 0;
            }
            int y = OffsetY > 0 ? OffsetY : 0;
            return new System.Drawing.Point(x, y);
        }

        /// <summary>
        /// If either check throws, no transition is assumed.
        /// </summary>
        private static bool IsWorldTransitionActive()
        {
            // A surrender or sentence transition closes and suppresses the hub.
            try { return OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive; }
            catch { return false; }
        }

        // ---------------- per-frame pump ----------------
        public static void PumpEveryFrame()
        {
            // Meant to run every frame, so the menu is drawn and its input handled without gaps.
            if (!Enabled) return;
            try
            {
                // An open hub is torn down during a transition and the pool is not processed.
                if (IsWorldTransitionActive())
                {
                    if (_menu != null && _menu.Visible) ForceClose();
                    return;
                }
                if (_pool != null)
                {
                    // ProcessMenus draws the menu and feeds it input; a failure here is swallowed
                    // so the rest of the pump still runs.
                    try { _pool.ProcessMenus(); }
                    catch { }
                }
                if (_menu != null && _menu.Visible)
                {
                    // Controls are blocked only while the hub is visible.
                    SuppressMenuControls();
                    try
                    {
                        // Both keys close the hub outright instead of going back a level. After
                        // ForceClose _menu is null, so a held key cannot fire again.
                        if (Game.IsKeyPressed(System.Windows.Forms.Keys.Escape) || Game.IsKeyPressed(System.Windows.Forms.Keys.Back))
                            ForceClose();
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ---------------- once per frame: hotkey ----------------
        public static void OnTick()
        {
            // The pool is made here if nothing has made one yet, so PumpEveryFrame has something
            // to process.
            if (!Enabled) return;
            try
            {
                if (_pool == null) _pool = new MenuPool();
                if (IsWorldTransitionActive())
                {
                    if (_menu != null && _menu.Visible) ForceClose();
                    _hotkeyHeldLastFrame = true;
                    return;
                }
                bool now = IsHotkeyPressed();
                // Toggles only on the frame the key goes down; holding it does not flicker the hub
                // open and shut.
                if (now && !_hotkeyHeldLastFrame)
                {
                    ToggleOpen();
                }
                _hotkeyHeldLastFrame = now;
            }
            catch (System.Exception ex)
            {
                try { OtbCrashTrail.Log("PaymentsHub.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Hides the menu and drops every reference to it. The fresh pool holds no menus, and the
        /// next open builds everything again.
        /// </summary>
        private static void ForceClose()
        {
            try
            {
                if (_menu != null) { try { _menu.Visible = false; } catch { } }
                _menu = null;
                _itemRows.Clear();
                _payAllItem = null;
                _pool = new MenuPool();
                try { _pool.FormatDescriptions = true; } catch { }
                // A fresh pool leaves no stale pay-row or Pay-All handler alive.
                try { OtbCrashTrail.Log("PaymentsHub.forceClose", ""); } catch { }
            }
            catch { }
        }

        // ---------------- debt collection ----------------
        public static List<DebtRow> CollectAll()
        {
            // Each source has its own try, so one source that throws is logged and the rest still
            // add rows. The order of sources sets the order of rows inside each section.
            var rows = new List<DebtRow>();
            try { rows.AddRange(CollectWarrants()); } catch (Exception ex) { LogCollect("warrants", ex); }
            try { rows.AddRange(OtbAutoInsurance.CollectDebtRows()); } catch (Exception ex) { LogCollect("autoins", ex); }
            try { rows.AddRange(OtbImpoundSystem.CollectDebtRows()); } catch (Exception ex) { LogCollect("impound", ex); }
            try { rows.AddRange(OtbVehicleRegistry.CollectDebtRows()); } catch (Exception ex) { LogCollect("vehreg", ex); }
            try { rows.AddRange(CollectCases()); } catch (Exception ex) { LogCollect("cases", ex); }
            try { rows.AddRange(CollectHectorDebt()); } catch (Exception ex) { LogCollect("hector", ex); }
            try { rows.AddRange(OtbBanking.CollectDebtRows()); } catch (Exception ex) { LogCollect("banking", ex); }
            try { rows.AddRange(CollectBills()); } catch (Exception ex) { LogCollect("bills", ex); }
            // Removes null rows, rows with an amount of zero or less, and rows with no payment
            // action.
            return rows.Where(r => r != null && r.Amount > 0 && r.Pay != null).ToList();
        }

        // Pays everything payable in priority order, skipping rows the cash cannot cover.
        public static int PayAllOutstanding()
        {
            // totalPaid adds up the rows' listed amounts, not the measured change in cash.
            int totalPaid = 0;
            int itemsPaid = 0;
            try
            {
                // Lowest Priority first, ties broken by the larger amount. Among this class's
                // rows, warrants (10) come first, then case options (20 to 22), dealer debt (30)
                // and bills (50).
                var rows = CollectAll().OrderBy(r => r.Priority).ThenByDescending(r => r.Amount).ToList();
                var paidCases = new HashSet<string>();
                foreach (var row in rows)
                {
                    // Only one payment per case is made in a single Pay All; the other rows for
                    // that case were built before it changed.
                    if (!string.IsNullOrEmpty(row.CaseId) && paidCases.Contains(row.CaseId)) continue;
                    // Cash is read again for every row. If each payment takes its amount, cash
                    // 1000 against rows of 600, 700 and 300 in that order pays 600, skips 700 (400
                    // left) and pays 300.
                    int money = 0;
                    try { money = Game.Player.Money; } catch { }
                    // A row that costs too much is skipped, not treated as the end, so cheaper
                    // rows further down can still be paid.
                    if (money < row.Amount) continue; // skip rows we cannot fully cover
                    bool paid = false;
                    try { paid = row.Pay(); }
                    catch { paid = false; }
                    // A failed payment does not mark its case, so another option for the same case
                    // can still be tried.
                    if (!paid) continue;
                    if (!string.IsNullOrEmpty(row.CaseId)) paidCases.Add(row.CaseId);
                    totalPaid += row.Amount;
                    itemsPaid++;
                    try { OtbCrashTrail.Log("PaymentsHub.payAll.row", row.Category + "|" + row.Label + "|amount=" + row.Amount); } catch { }
                }
                int remaining = 0;
                // A fresh collection, so the figure reflects state after the payments, including
                // case options not taken.
                try { remaining = CollectAll().Sum(r => System.Math.Max(0, r.Amount)); }
                catch { }
                if (totalPaid > 0)
                {
                    try
                    {
                        if (remaining > 0) UI.Notify("~g~Paid $" + totalPaid.ToString("N0") + "~s~ across " + itemsPaid + " debts. Still owed $" + remaining.ToString("N0") + ".");
                        else UI.Notify("~g~Paid $" + totalPaid.ToString("N0") + "~s~. Clean slate.");
                    }
                    catch { }
                }
                else
                {
                    try { UI.Notify(remaining > 0 ? "~y~No debts paid.~s~ Need more cash." : "~g~No outstanding debt."); }
                    catch { }
                }
                // The save runs even when nothing was paid.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { OtbCrashTrail.Log("PaymentsHub.payAll", "paid=" + totalPaid + " count=" + itemsPaid + " still=" + remaining); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PaymentsHub.payAll.ex", ex.Message); } catch { }
            }
            // If an exception stops the loop, this still returns the amount paid up to that point.
            return totalPaid;
        }

        // ---------------- menu build ----------------
        public static void OpenMenu()
        {
            try
            {
                // BuildMenu sets _menu early, so _menu can be non-null even if a later step fails.
                BuildMenu();
                if (_menu != null) _menu.Visible = true;
            }
            catch { }
        }

        private static void ToggleOpen()
        {
            try
            {
                // A second hotkey press while the hub is up simply closes it.
                if (_menu != null && _menu.Visible)
                {
                    ForceClose();
                    return;
                }
                OpenMenu();
            }
            catch { }
        }

        private static void BuildMenu()
        {
            try
            {
                // Each build starts with a new pool and menu, replacing the old ones instead of
                // editing them; this is how amounts refresh after a payment.
                _pool = new MenuPool();
                _menu = new UIMenu("Money Owed", "OUTSTANDING PAYMENTS", ComputeOffset());
                try { _menu.FormatDescriptions = true; } catch { }
                _pool.Add(_menu);
                _itemRows.Clear();
                _payAllItem = null;

                // Rows are collected once per build; the summary total adds up every row,
                // including those outside the seven sections.
                var rows = CollectAll();
                int total = rows.Sum(r => System.Math.Max(0, r.Amount));
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }

                var summary = new UIMenuItem("Outstanding $" + total.ToString("N0") + " | Cash $" + cash.ToString("N0"),
                    "Use Up/Down to choose a payment. Enter pays the highlighted item. Escape closes the hub.");
                // Disabled items show information only and cannot be selected for payment.
                summary.Enabled = false;
                _menu.AddItem(summary);

                if (rows.Count == 0)
                {
                    var clear = new UIMenuItem("No outstanding payments.", "Warrants, cases, Hector debt, and overdue bills are clear.");
                    clear.Enabled = false;
                    _menu.AddItem(clear);
                }
                else
                {
                    // Sections always appear in this fixed order; AddCategory skips any that has
                    // no rows.
                    AddCategory(_menu, rows, "Warrants");
                    AddCategory(_menu, rows, "Traffic Tickets");
                    AddCategory(_menu, rows, "Vehicle Liens");
                    AddCategory(_menu, rows, "Detective Cases");
                    AddCategory(_menu, rows, "Hector Debt");
                    AddCategory(_menu, rows, "Bank Loans");
                    AddCategory(_menu, rows, "Bills");

                    // Only added when there are rows; the label shows the total from before any
                    // payment.
                    _payAllItem = new UIMenuItem("Pay All Outstanding - $" + total.ToString("N0"),
                        "Pays full debts in priority order until your cash runs out.");
                    _menu.AddItem(_payAllItem);
                }

                // Auto-insurance is a shopping/management panel (carriers,
                // cover, license points), not a payment row: the hub just hands
                // off to OtbAutoInsurance.OpenMenu.
                UIMenuItem insuranceItem = null;
                // The insurance row appears even when there are no debts, as long as insurance is
                // enabled.
                if (OtbAutoInsurance.Enabled)
                {
                    int pts = 0;
                    try { pts = OtbAutoInsurance.ActivePoints(); } catch { }
                    string insState = "uninsured";
                    try
                    {
                        // Three states: covered shows the weekly premium, a policy that is not
                        // covering shows LAPSED, and no policy shows uninsured. If a call throws,
                        // the text stays "uninsured".
                        insState = OtbAutoInsurance.IsCovered
                            ? "insured, $" + OtbAutoInsurance.CurrentWeeklyPremium().ToString("N0") + "/wk"
                            : (OtbAutoInsurance.HasPolicy ? "policy LAPSED" : "uninsured");
                    }
                    catch { }
                    insuranceItem = new UIMenuItem(Truncate("Auto Insurance (" + insState + ", " + pts.ToString() + " pts)", INSURANCE_ROW_MAX),
                        "Browse carriers, buy or switch cover, and check your license points.");
                    _menu.AddItem(insuranceItem);
                }

                var close = new UIMenuItem("Close", "Close the Money Owed hub.");
                _menu.AddItem(close);

                // Items are matched by reference. close and insuranceItem are locals captured from
                // this build, while _payAllItem is read from the field when the selection happens.
                _menu.OnItemSelect += (m, item, idx) =>
                {
                    try
                    {
                        if (item == close) { ForceClose(); return; }
                        if (insuranceItem != null && item == insuranceItem)
                        {
                            // OpenMenu builds and opens its own independent panel; closing the
                            // hub first keeps a single open menu on screen instead of stacking.
                            ForceClose();
                            try { OtbAutoInsurance.OpenMenu(); } catch { }
                            return;
                        }
                        // After Pay All the hub is rebuilt and shown again; the rebuild replaces
                        // _menu, so the menu whose handler is running is discarded.
                        if (item == _payAllItem)
                        {
                            PayAllOutstanding();
                            BuildMenu();
                            if (_menu != null) _menu.Visible = true;
                            return;
                        }
                        DebtRow row;
                        // Items that are not in the map, such as disabled headers, do nothing.
                        if (!_itemRows.TryGetValue(item, out row) || row == null) return;
                        int money = 0;
                        try { money = Game.Player.Money; } catch { }
                        // Cash is checked before calling Pay, so a row the player cannot afford
                        // shows a message and no payment is tried.
                        if (money < row.Amount)
                        {
                            try { UI.Notify("~r~Not enough cash.~s~ Need $" + row.Amount.ToString("N0") + " for " + row.Label + "."); }
                            catch { }
                            return;
                        }
                        bool paid = false;
                        try { paid = row.Pay(); }
                        catch { paid = false; }
                        try { OtbCrashTrail.Log("PaymentsHub.pay", row.Category + "|" + row.Label + "|amount=" + row.Amount + "|ok=" + paid); } catch { }
                        if (!paid)
                        {
                            try { UI.Notify("~r~Payment failed.~s~ Try the original payment path."); }
                            catch { }
                        }
                        // Rebuilds after both success and failure, so amounts and cash reflect
                        // current state.
                        BuildMenu();
                        if (_menu != null) _menu.Visible = true;
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("PaymentsHub.select.ex", ex.Message); }
                        catch { }
                    }
                };
                // Called after all items are added so the menu's selection index matches the
                // finished item list.
                _menu.RefreshIndex();
                try { OtbCrashTrail.Log("PaymentsHub.open", "rows=" + rows.Count + " total=" + total); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PaymentsHub.build.ex", ex.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Writes a disabled header and then one pay item per row for a single category, recording
        /// each item in _itemRows.
        /// </summary>
        private static void AddCategory(UIMenu menu, List<DebtRow> rows, string category)
        {
            // Category names are compared ignoring case; a category with no rows adds nothing, not
            // even a header.
            var group = rows.Where(r => string.Equals(r.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
            if (group.Count == 0) return;
            int sectionTotal = group.Sum(r => System.Math.Max(0, r.Amount));
            var header = new UIMenuItem(SectionTitle(category, group.Count, sectionTotal),
                "Section total: $" + sectionTotal.ToString("N0") + ". Pick a payment below to see the full record.");
            header.Enabled = false;
            menu.AddItem(header);
            foreach (var row in group)
            {
                var menuItem = new UIMenuItem(PayRowTitle(row), PayRowDescription(row));
                menu.AddItem(menuItem);
                _itemRows[menuItem] = row;
            }
        }

        /// <summary>
        /// "Detective Cases" with 2 rows totaling 1500 gives "-- CASES (2) | $1,500" when the
        /// culture groups digits with commas. Names not in the short list are simply upper-cased.
        /// </summary>
        private static string SectionTitle(string category, int count, int total)
        {
            string display = CleanMenuText(category).ToUpperInvariant();
            if (display == "DETECTIVE CASES") display = "CASES";
            else if (display == "TRAFFIC TICKETS") display = "TICKETS";
            else if (display == "VEHICLE LIENS") display = "VEHICLE";
            return "-- " + display + " (" + count + ") | $" + total.ToString("N0");
        }

        /// <summary>
        /// Turns a row into a short one-line title: a lowercase category word, a compacted subject
        /// and the amount, with negative amounts shown as 0.
        /// </summary>
        private static string PayRowTitle(DebtRow row)
        {
            try
            {
                string category = CleanMenuText(row != null ? row.Category : "");
                if (string.Equals(category, "Detective Cases", StringComparison.OrdinalIgnoreCase)) category = "case";
                else if (string.Equals(category, "Traffic Tickets", StringComparison.OrdinalIgnoreCase)) category = "ticket";
                else if (string.Equals(category, "Vehicle Liens", StringComparison.OrdinalIgnoreCase)) category = "vehicle";
                else if (string.Equals(category, "Hector Debt", StringComparison.OrdinalIgnoreCase)) category = "hector";
                else if (string.Equals(category, "Bank Loans", StringComparison.OrdinalIgnoreCase)) category = "bank";
                else if (string.Equals(category, "Bills", StringComparison.OrdinalIgnoreCase)) category = "bill";
                else if (string.Equals(category, "Warrants", StringComparison.OrdinalIgnoreCase)) category = "warrant";
                else category = string.IsNullOrEmpty(category) ? "debt" : category.ToLowerInvariant();

                // A warrant labeled "Grand theft auto" for 2500 becomes "Pay warrant: GTA |
                // $2,500".
                string subject = CompactDebtSubject(CleanMenuText(row != null ? row.Label : ""));
                subject = Truncate(subject, PAY_ROW_SUBJECT_MAX);
                int amount = row != null ? System.Math.Max(0, row.Amount) : 0;
                return "Pay " + category + ": " + subject + " | $" + amount.ToString("N0");
            }
            catch { return "Pay debt"; }
        }

        /// <summary>
        /// The long form, with the full label and the source's detail text, shown when the item is
        /// highlighted.
        /// </summary>
        private static string PayRowDescription(DebtRow row)
        {
            try
            {
                if (row == null) return "Pays this item from cash on hand.";
                string subject = CleanMenuText(row.Label);
                string detail = CleanMenuText(row.Detail);
                string text = "Full record: " + subject + ". Amount: $" + System.Math.Max(0, row.Amount).ToString("N0") + ".";
                if (!string.IsNullOrEmpty(detail)) text += " " + detail;
                text += " Enter pays this item from cash on hand.";
                // The combined text is capped at DESCRIPTION_MAX so a long detail line cannot make
                // the description too big.
                return Truncate(text, DESCRIPTION_MAX);
            }
            catch { return "Pays this item from cash on hand."; }
        }

        /// <summary>
        /// Shortens labels built by the collectors. A case label "robbery in Downtown [evidence
        /// 3/5] - Saul motion" becomes "robbery in Downtown ev 3/5 - Saul". Replace is
        /// case-sensitive, which is why some phrases are listed in two cases.
        /// </summary>
        private static string CompactDebtSubject(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return "payment";
            string value = subject;
            value = value.Replace("Officer-witnessed ", "");
            value = value.Replace("officer-witnessed ", "");
            value = value.Replace("Felony evasion", "felony evasion");
            value = value.Replace("Grand theft auto", "GTA");
            value = value.Replace("grand theft auto", "GTA");
            value = value.Replace("witness recant", "recant");
            value = value.Replace("Saul motion", "Saul");
            value = value.Replace("full buyoff", "buyoff");
            value = StripParenthetical(value, "identified:");
            value = StripParenthetical(value, "vehicle BOLO");
            value = value.Replace(" [evidence ", " ev ");
            value = value.Replace("/5]", "/5");
            // The final trim removes leftover spaces, dashes and bars at either end after the
            // cuts.
            return CleanMenuText(value).Trim(new char[] { ' ', '-', '|' });
        }

        /// <summary>
        /// Removes the first "(marker ... )" group, matching the marker without regard to case;
        /// "Assault (vehicle BOLO sedan)" becomes "Assault". Any double space left behind is
        /// collapsed later by CleanMenuText.
        /// </summary>
        private static string StripParenthetical(string text, string marker)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(marker)) return text ?? "";
            int start = text.IndexOf("(" + marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return text;
            int end = text.IndexOf(")", start, StringComparison.Ordinal);
            // IndexOf returns -1 when there is no closing parenthesis; everything from the opening
            // one onward is then dropped.
            if (end < start) return text.Remove(start).Trim();
            return (text.Substring(0, start) + text.Substring(end + 1)).Trim();
        }

        /// <summary>
        /// Text is cleaned before it is measured. Limits of 3 or less return the text uncut. A
        /// 40-character text with max 30 keeps 27 characters, with trailing spaces trimmed, plus
        /// "...".
        /// </summary>
        private static string Truncate(string text, int max)
        {
            text = CleanMenuText(text);
            if (max <= 3 || text.Length <= max) return text;
            return text.Substring(0, max - 3).TrimEnd() + "...";
        }

        /// <summary>
        /// Turns each run of whitespace into a single space and trims both ends; null or empty
        /// input gives "".
        /// </summary>
        private static string CleanMenuText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            text = text.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            var chars = text.ToCharArray();
            var sb = new System.Text.StringBuilder(chars.Length);
            bool previousSpace = false;
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                bool isSpace = char.IsWhiteSpace(c);
                if (isSpace)
                {
                    if (!previousSpace) sb.Append(' ');
                    previousSpace = true;
                }
                else
                {
                    sb.Append(c);
                    previousSpace = false;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The disable native only lasts for the frame it is called in, which is why this runs from
        /// the per-frame pump.
        /// </summary>
        private static void SuppressMenuControls()
        {
            // While the hub is open, disable the gameplay and phone controls
            // each frame so menu input is not also picked up by the game.
            try
            {
                int[] controls = new int[]
                {
                    21, 22, 23, 24, 25, 26, 27, 28, 31, 32, 33, 34, 35, 37, 44, 45,
                    51, 52, 58, 75, 86, 140, 141, 142, 143, 244, 257, 263, 264,
                    14, 15, 16, 17, 59, 60, 61, 62, 63, 64, 68, 69, 70, 71, 72, 76,
                    80, 81, 82, 85, 87, 88, 89, 90, 91, 92, 99, 100, 114, 115, 116,
                    172, 173, 174, 175, 176, 177, 178, 179
                };
                for (int i = 0; i < controls.Length; i++)
                {
                    // Each control is disabled in both input groups 0 and 2.
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, controls[i], true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, controls[i], true);
                }
            }
            catch { }
        }

        // ---------------- row collectors ----------------
        private static IEnumerable<DebtRow> CollectWarrants()
        {
            // Iterates a copy of the warrant list. Warrants with no fine are skipped.
            var rows = new List<DebtRow>();
            foreach (var warrant in OtbWarrantSystem.All.ToList())
            {
                if (warrant == null || warrant.FineAmount <= 0) continue;
                var reason = warrant.Reason ?? "Unknown warrant";
                var plateNote = string.IsNullOrEmpty(warrant.PlateAtIssue) ? "" : " (plate " + warrant.PlateAtIssue + ")";
                // Add the BOLO vehicle description to the detail line the player sees.
                string detail = "";
                try
                {
                    // The BOLO detail is only looked up when the warrant has a model hash or a
                    // plate, and it is left out when the description is empty or just "vehicle".
                    if (warrant.VehicleModelHash != 0 || !string.IsNullOrEmpty(warrant.PlateAtIssue))
                    {
                        string veh = OtbWarrantSystem.DescribeVehicleBolo(warrant);
                        if (!string.IsNullOrEmpty(veh) && veh != "vehicle")
                            detail = "BOLO on file: " + veh + ". Pays this fine from cash on hand.";
                    }
                }
                catch { }
                // Pay captures reason, which holds the fallback text if the warrant had none, not
                // the label with the plate note.
                rows.Add(new DebtRow
                {
                    Category = "Warrants",
                    Label = reason + plateNote,
                    Detail = detail,
                    Amount = System.Math.Max(0, warrant.FineAmount),
                    Priority = 10,
                    Pay = () => OtbWarrantSystem.PayWarrant(reason, true)
                });
            }
            return rows;
        }

        /// <summary>
        /// An open case gives up to three options that share one CaseId. The motion and recant
        /// options are only offered when evidence is above zero; the buyoff is always offered.
        /// </summary>
        private static IEnumerable<DebtRow> CollectCases()
        {
            var rows = new List<DebtRow>();
            foreach (var c in OtbDetectiveCases.AllCases())
            {
                if (c == null || c.Closed) continue;
                string evidenceLabel = (string.IsNullOrEmpty(c.CrimeKind) ? "case" : c.CrimeKind)
                    + (string.IsNullOrEmpty(c.ZoneLabel) ? "" : " in " + c.ZoneLabel)
                    + " [evidence " + c.Evidence + "/5]";
                // A null Id becomes empty, which also turns off the one-payment-per-case rule for
                // that case's rows.
                string caseId = c.Id ?? "";
                if (c.Evidence > 0)
                {
                    // Pay All sorts on priority, so if the motion costs 2000, the recant 1500, the
                    // buyoff 5000 and cash is 1800, the motion is skipped, the recant is paid and
                    // the buyoff is then skipped for the same case.
                    rows.Add(new DebtRow
                    {
                        Category = "Detective Cases",
                        Label = evidenceLabel + " - Saul motion",
                        Amount = System.Math.Max(0, OtbLawyerService.LawyerFeeFor(c)),
                        Priority = 20,
                        CaseId = caseId,
                        Pay = () => OtbLawyerService.HireSaul(caseId)
                    });
                    rows.Add(new DebtRow
                    {
                        Category = "Detective Cases",
                        Label = evidenceLabel + " - witness recant",
                        Amount = System.Math.Max(0, OtbLawyerService.WitnessFeeFor(c)),
                        Priority = 21,
                        CaseId = caseId,
                        Pay = () => OtbLawyerService.PayWitnessRecant(caseId)
                    });
                }
                rows.Add(new DebtRow
                {
                    Category = "Detective Cases",
                    Label = evidenceLabel + " - full buyoff",
                    Amount = System.Math.Max(0, OtbLawyerService.BuyOffFeeFor(c)),
                    Priority = 22,
                    CaseId = caseId,
                    Pay = () => OtbLawyerService.BuyOffCase(caseId)
                });
            }
            return rows;
        }

        /// <summary>
        /// A single row for the whole of dealer1Debt; its Pay only settles the full amount.
        /// </summary>
        private static IEnumerable<DebtRow> CollectHectorDebt()
        {
            var rows = new List<DebtRow>();
            int debt = 0;
            try { debt = System.Math.Max(0, LSL.dealer1Debt); }
            catch { }
            // No row is added when the debt is zero, negative or cannot be read.
            if (debt <= 0) return rows;
            rows.Add(new DebtRow
            {
                Category = "Hector Debt",
                Label = "Pay down Hector debt",
                Amount = debt,
                Priority = 30,
                Pay = PayHectorDebt
            });
            return rows;
        }

        /// <summary>
        /// Each unpaid bill with a positive amount becomes a row, and payment is looked up by the
        /// bill's KindKey.
        /// </summary>
        private static IEnumerable<DebtRow> CollectBills()
        {
            var rows = new List<DebtRow>();
            foreach (var bill in OtbBills.GetUnpaid())
            {
                if (bill == null || bill.Amount <= 0) continue;
                string key = bill.KindKey ?? "";
                // The missed-payment count is shown in the label only when it is above zero.
                string suffix = bill.MissedPayments > 0 ? " (missed " + bill.MissedPayments + ")" : "";
                rows.Add(new DebtRow
                {
                    Category = "Bills",
                    Label = (bill.Label ?? "bill") + suffix,
                    Amount = System.Math.Max(0, bill.Amount),
                    Priority = 50,
                    Pay = () => OtbBills.TryPayUnpaid(key)
                });
            }
            return rows;
        }

        /// <summary>
        /// All-or-nothing: returns false without changing anything when there is no debt or cash is
        /// short. On success the debt is cleared, cash is moved to dealer1Money, reputation is
        /// added, and the debt menu text, the save and a text message follow.
        /// </summary>
        private static bool PayHectorDebt()
        {
            try
            {
                int owed = System.Math.Max(0, LSL.dealer1Debt);
                if (owed <= 0) return false;
                int cash = 0;
                // LSL.player is used when it is set; otherwise the game player's cash is read.
                try { cash = LSL.player != null ? LSL.player.Money : GTA.Game.Player.Money; }
                catch { }
                if (cash < owed) return false;
                LSL.dealer1Debt -= owed;
                // If changing LSL.player's cash throws, the game player's cash is set directly
                // instead, never below 0.
                try { LSL.player.Money -= owed; } catch { GTA.Game.Player.Money = System.Math.Max(0, cash - owed); }
                LSL.dealer1Money += owed;
                try { LsFunctions.Dealer1AddRep(LsFunctions.MoneyToRep(owed, true)); } catch { }
                try { if (LSL.payDebt != null) LSL.payDebt.Text = "Pay Debt $" + LsFunctions.IntToMoney(LSL.dealer1Debt); } catch { }
                try { LsFunctions.SaveDealer(); } catch { }
                try { LsFunctions.TextMsg(LSL.DealerMenuName, "Work", "Debt paid off. We straight."); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PaymentsHub.hector.ex", ex.Message); } catch { }
                return false;
            }
        }

        // ---------------- hotkey ----------------
        private static bool IsHotkeyPressed()
        {
            // Parsed again on every call. Case, "+", "_", "-" and spaces are ignored, and "shift"
            // means Shift must be held: "Shift+F9" becomes "shiftf9", so core "f9" gives Keys.F9.
            // Text that does not parse falls back to F9.
            try
            {
                string v = (Hotkey ?? "F9").Trim().ToLowerInvariant();
                v = v.Replace("+", "").Replace("_", "").Replace("-", "").Replace(" ", "");
                bool wantShift = v.Contains("shift");
                string core = v.Replace("shift", "");
                Keys key = Keys.F9;
                if (!string.IsNullOrEmpty(core))
                {
                    try { key = (Keys)Enum.Parse(typeof(Keys), core, true); }
                    catch { key = Keys.F9; }
                }
                // Shift is required only when asked for; if it is not, Shift being held does not
                // stop the hotkey.
                bool shiftDown = !wantShift || Game.IsKeyPressed(Keys.ShiftKey);
                bool keyDown = Game.IsKeyPressed(key);
                bool pressed = shiftDown && keyDown;
                // When the hotkey is M, control 244 is disabled in group 0 on the frames the key
                // is down.
                if (pressed && key == Keys.M)
                {
                    try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 244, true); } catch { }
                    try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 244, true); } catch { }
                }
                return pressed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Logs which source failed so the other collectors keep running.
        /// </summary>
        private static void LogCollect(string category, Exception ex)
        {
            try { OtbCrashTrail.Log("PaymentsHub.collect." + category + ".ex", ex.Message); }
            catch { }
        }
    }
}
