/*
 * Runs a car-insurance and driving-record system on the game clock. A plan bought from the menu
 * sets the carrier, tier and first due date, and OnTick then bills each week. Missed weeks build
 * up a balance and lapse cover after two misses. Accident claims, tickets and the Payments Hub
 * rows all read and change the same static fields. Any change sets _dirty, and OnTick saves it
 * through a throttled call. Save and Load turn that state into an AutoIns XML element and back,
 * and TodayStamp supplies the day numbers that every age check compares.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    // Auto Insurance and driving record.
    // Two halves:
    //   1) INSURANCE: three carriers (Davis Discount Auto / Pillbox Mutual /
    //      Vinewood Shield) x three tiers, sold from a menu. Weekly premiums
    //      bill on the game clock, an accident while insured becomes a claim
    //      you pay the DEDUCTIBLE on, and recent claims raise the premium.
    //   2) DRIVING RECORD: TICKETS are a fine plus POINTS; points stack until
    //      the license is SUSPENDED and multiply premiums until they age off.
    //      Tickets left unpaid 21 days become arrest warrants.
    internal static class OtbAutoInsurance
    {
        public static bool Enabled = true;

        /// <summary>
        /// OnTick does its work at most once per 5000 ms of real time, and writes a save at most
        /// once per 5000 ms.
        /// </summary>
        private const int TICK_MS = 5000;
        private const int PERSIST_THROTTLE_MS = 5000;
        /// <summary>
        /// Day counts below are differences between TodayStamp values, not real time.
        /// </summary>
        private const int BILLING_PERIOD_DAYS = 7;
        private const int POINT_EXPIRY_DAYS = 60;
        private const int TICKET_WARRANT_DAYS = 21;
        /// <summary>
        /// ActivePoints at or above this suspends the license, and AddTicket starts warning three
        /// points earlier (9 to 11).
        /// </summary>
        private const int SUSPENSION_POINTS = 12;

        public enum Tier { Liability, Standard, Full }

        public sealed class Plan
        {
            public string Provider = "";
            public Tier Tier;
            public int WeeklyPremium;
            public int Deductible;
            public string Blurb = "";
            public bool AccidentForgiveness;
            /// <summary>
            /// Identifies a catalog entry, for example "Pillbox Mutual|Standard"; BuildMenu
            /// compares it to mark the active plan.
            /// </summary>
            public string Key { get { return Provider + "|" + Tier; } }
        }

        // Carrier catalog. Figures are a week at a time, just like rent.
        private static readonly Plan[] CATALOG = new Plan[]
        {
            new Plan { Provider = "Davis Discount Auto", Tier = Tier.Liability, WeeklyPremium = 175,  Deductible = 2500,
                Blurb = "Cheapest legal cover in the county. They pay the other driver, eventually." },
            new Plan { Provider = "Davis Discount Auto", Tier = Tier.Standard,  WeeklyPremium = 340,  Deductible = 1500,
                Blurb = "Budget cover with a lower deductible." },
            new Plan { Provider = "Davis Discount Auto", Tier = Tier.Full,      WeeklyPremium = 560,  Deductible = 900,
                Blurb = "Davis's best. Still Davis." },

            new Plan { Provider = "Pillbox Mutual", Tier = Tier.Liability, WeeklyPremium = 220,  Deductible = 1800,
                Blurb = "Solid liability cover from a real adjuster's office." },
            new Plan { Provider = "Pillbox Mutual", Tier = Tier.Standard,  WeeklyPremium = 420,  Deductible = 1000,
                Blurb = "The plan most of Los Santos drives on." },
            new Plan { Provider = "Pillbox Mutual", Tier = Tier.Full,      WeeklyPremium = 690,  Deductible = 600,
                Blurb = "Low deductible, fast claims." },

            new Plan { Provider = "Vinewood Shield", Tier = Tier.Liability, WeeklyPremium = 290,  Deductible = 1200,
                Blurb = "Concierge liability. They answer on the first ring." },
            new Plan { Provider = "Vinewood Shield", Tier = Tier.Standard,  WeeklyPremium = 540,  Deductible = 700,
                Blurb = "Premium cover for premium drivers." },
            new Plan { Provider = "Vinewood Shield", Tier = Tier.Full,      WeeklyPremium = 880,  Deductible = 300, AccidentForgiveness = true,
                Blurb = "Lowest deductible in the city plus ACCIDENT FORGIVENESS: your first at-fault claim never raises your rate." }
        };

        // ---- Persisted state ----
        private static string _policyProvider = "";
        /// <summary>
        /// HasPolicy needs both a tier of 0 or more and a non-empty provider, so clearing either
        /// makes the player uninsured.
        /// </summary>
        private static int _policyTier = -1; // Tier cast; -1 = uninsured
        /// <summary>
        /// Zero means nothing is scheduled, and OnTick's billing loop skips it.
        /// </summary>
        private static int _nextDueDay = 0;  // game-date serial of next premium
        /// <summary>
        /// Reset to zero by any paid week; at two or more IsCovered turns false and the policy
        /// shows as lapsed.
        /// </summary>
        private static int _missedPayments = 0;
        /// <summary>
        /// Total of unpaid premiums, which is cleared only by PayPremiumBalance,
        /// ClearOutstandingDebt, BuyPlan or a wipe/load.
        /// </summary>
        private static int _premiumBalance = 0;
        private static int _claimCount = 0;
        /// <summary>
        /// Starts far in the past so that "today - _lastClaimDay" is over 60 for any real stamp,
        /// and no claim surcharge applies.
        /// </summary>
        private static int _lastClaimDay = -9999;
        /// <summary>
        /// Set once forgiveness is spent; BuyPlan clears it, so each purchase grants it again on a
        /// forgiving plan.
        /// </summary>
        private static bool _forgivenessUsed = false;

        public sealed class TicketEntry
        {
            public string Label = "";
            public int Fine;
            public int Points;
            /// <summary>
            /// Compared with TodayStamp for both the 60-day point window and the 21-day warrant
            /// deadline.
            /// </summary>
            public int IssuedDay;  // game-date serial
            /// <summary>
            /// Paid tickets stop showing as debts but still count points until they age out.
            /// </summary>
            public bool Paid;
        }
        private static readonly List<TicketEntry> _tickets = new List<TicketEntry>();

        private static MenuPool _pool;
        private static UIMenu _menu;
        /// <summary>
        /// Maps each plan row of the current menu to its catalog entry; it is rebuilt with the menu
        /// and cleared on close.
        /// </summary>
        private static readonly Dictionary<UIMenuItem, Plan> _planItems = new Dictionary<UIMenuItem, Plan>();

        /// <summary>
        /// Zero means OnTick has not run yet, so the first call is never throttled.
        /// </summary>
        private static int _lastTickAtMs;
        /// <summary>
        /// Set by every state change and cleared only when OnTick or a wipe handles it.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Zero forces the next dirty OnTick to save at once, skipping the throttle.
        /// </summary>
        private static int _lastPersistAtMs;

        public static bool IsOpen
        {
            // Any exception from the menu object is reported as closed.
            get { try { return _menu != null && _menu.Visible; } catch { return false; } }
        }

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            // A missing or unreadable key leaves Enabled at its current value.
            try { Enabled = ini.GetValue<bool>("AUTO_INSURANCE", "ENABLED", true); }
            catch { }
        }

        /// <summary>
        /// Everything insurance-related reads as uninsured while the feature is disabled.
        /// </summary>
        public static bool HasPolicy { get { return Enabled && _policyTier >= 0 && !string.IsNullOrEmpty(_policyProvider); } }
        /// <summary>
        /// A policy with one missed week still covers, acting as one week on credit; the second
        /// miss drops cover.
        /// </summary>
        public static bool IsCovered { get { return HasPolicy && _missedPayments < 2; } }
        /// <summary>
        /// Suspension is derived from live points rather than stored, so it lifts by itself once
        /// enough tickets age past 60 days.
        /// </summary>
        public static bool IsSuspended { get { return Enabled && ActivePoints() >= SUSPENSION_POINTS; } }

        public static int Deductible
        {
            // Zero when there is no active plan.
            get { Plan p = ActivePlan(); return p != null ? p.Deductible : 0; }
        }

        /// <summary>Point load that still counts (tickets age off after 60 days).</summary>
        public static int ActivePoints()
        {
            // Paid and unpaid tickets both count. A ticket issued on stamp 800 still counts
            // through stamp 860 and drops at 861. Any failure counts as zero points.
            try
            {
                int today = TodayStamp();
                return _tickets.Where(t => t != null && (today - t.IssuedDay) <= POINT_EXPIRY_DAYS)
                               .Sum(t => Math.Max(0, t.Points));
            }
            catch { return 0; }
        }

        /// <summary>1.0x clean, rising each claim (capped) and each open point (capped).</summary>
        public static float PremiumMultiplier()
        {
            // Claims only count while the latest claim is within 60 days, and then all of them
            // count, up to three. For example, 5 points and 2 recent claims give 1 + 0.5 + 0.4 =
            // 1.9. 12 points and 3 claims give 2.8, and 20 points hit the 3.0 cap.
            try
            {
                int today = TodayStamp();
                int claims = (_claimCount > 0 && (today - _lastClaimDay) <= POINT_EXPIRY_DAYS)
                    ? Math.Min(3, _claimCount) : 0;
                float m = 1f + 0.10f * ActivePoints() + 0.20f * claims;
                return Math.Min(3f, Math.Max(1f, m));
            }
            catch { return 1f; }
        }

        public static int CurrentWeeklyPremium()
        {
            Plan p = ActivePlan();
            if (p == null) return 0;
            // Truncated to whole dollars: a 420 premium at x1.9 bills 798.
            return (int)(p.WeeklyPremium * PremiumMultiplier());
        }

        // -------------------------------------------------------------
        // Claims: an accident while insured becomes a claim, and you pay
        // the deductible. Returns true when insurance handled the bill.
        // -------------------------------------------------------------
        public static bool TryFileClaim(int otherPartyDamages, out int playerPays)
        {
            // Defaults to the full damages, so a false return tells the caller the player owes
            // everything.
            playerPays = Math.Max(0, otherPartyDamages);
            try
            {
                // Vehicle-level claim first; falls through to the personal
                // policy when the vehicle registry does not handle it.
                try
                {
                    // The vehicle registry decides first and sets playerPays itself. If it throws,
                    // the amount is reset before falling back to the personal policy.
                    if (OtbVehicleRegistry.TryFileVehicleClaimForCurrentCar(otherPartyDamages, out playerPays))
                        return true;
                }
                catch { playerPays = Math.Max(0, otherPartyDamages); }

                // A lapsed policy (two misses) handles no claims even though the plan still
                // exists.
                if (!IsCovered) return false;
                Plan p = ActivePlan();
                if (p == null) return false;

                // Covered: you pay up to the deductible, insurance eats the rest.
                playerPays = Math.Min(Math.Max(0, otherPartyDamages), p.Deductible);

                int today = TodayStamp();
                // Only catalog plans flagged AccidentForgiveness can skip the claim count, and
                // only once per purchase.
                bool forgiven = p.AccidentForgiveness && !_forgivenessUsed;
                if (forgiven)
                {
                    _forgivenessUsed = true; // first at-fault claim is free
                    try { UI.Notify("~b~Accident forgiveness used.~s~ This claim will not raise your rate."); } catch { }
                }
                else
                {
                    // Every non-forgiven claim restarts the 60-day window for the claim surcharge,
                    // so all counted claims stay active together.
                    _claimCount++;
                    _lastClaimDay = today;
                }

                _dirty = true;
                // The logged "deductible" is the amount the player pays, which can be below the
                // plan's deductible.
                try { OtbCrashTrail.Log("AutoIns.claim", "damages=" + otherPartyDamages + " deductible=" + playerPays + " forgiven=" + forgiven); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AutoIns.claim.ex", ex.Message); } catch { }
                return false;
            }
        }

        // -------------------------------------------------------------
        // Traffic tickets.
        // -------------------------------------------------------------
        public static void AddTicket(string label, int fine, int points)
        {
            try
            {
                // A zero or negative fine makes the ticket born paid, so it never becomes a debt
                // or warrant but its points still count.
                TicketEntry t = new TicketEntry
                {
                    Label = string.IsNullOrEmpty(label) ? "traffic violation" : label,
                    Fine = Math.Max(0, fine),
                    Points = Math.Max(0, points),
                    IssuedDay = TodayStamp(),
                    Paid = fine <= 0
                };
                _tickets.Add(t);
                _dirty = true;

                // Read after the add so the message and thresholds include the new ticket's
                // points.
                int pts = ActivePoints();
                try { UI.Notify("~o~TICKET:~s~ " + t.Label + " - $" + t.Fine.ToString("N0") + (t.Points > 0 ? " (+" + t.Points + " pts, now " + pts + ")" : "") + ". Pay it in F9."); } catch { }
                if (pts >= SUSPENSION_POINTS)
                {
                    try { UI.Notify("~r~~h~LICENSE SUSPENDED~h~~s~ " + pts + " points. Get caught driving and it gets worse."); } catch { }
                }
                else if (pts >= SUSPENSION_POINTS - 3)
                {
                    try { UI.Notify("~o~License at risk:~s~ " + pts + "/" + SUSPENSION_POINTS + " points."); } catch { }
                }
                try { OtbCrashTrail.Log("AutoIns.ticket", t.Label + " fine=" + t.Fine + " pts=" + t.Points); } catch { }
            }
            catch { }
        }

        /// <summary>Payments Hub rows: unpaid tickets plus any lapsed-policy amount.</summary>
        public static List<OtbPaymentsHub.DebtRow> CollectDebtRows()
        {
            // Returns an empty list when disabled or on error, never null.
            List<OtbPaymentsHub.DebtRow> rows = new List<OtbPaymentsHub.DebtRow>();
            try
            {
                if (!Enabled) return rows;
                // ToList snapshots the matching tickets, so a Pay callback run later does not
                // change this loop.
                foreach (TicketEntry t in _tickets.Where(t => t != null && !t.Paid && t.Fine > 0).ToList())
                {
                    // The lambda captures tt, so each row's Pay action settles its own ticket.
                    TicketEntry tt = t;
                    rows.Add(new OtbPaymentsHub.DebtRow
                    {
                        Category = "Traffic Tickets",
                        Label = tt.Label + (tt.Points > 0 ? " (" + tt.Points + " pts)" : ""),
                        Detail = "Unpaid tickets become arrest warrants after " + TICKET_WARRANT_DAYS + " days. Points age off " + POINT_EXPIRY_DAYS + " days after the stop.",
                        Amount = tt.Fine,
                        Priority = 15,
                        Pay = () => PayTicket(tt)
                    });
                }
                // Only the unpaid premium balance appears here; the running weekly premium is
                // charged by OnTick.
                if (_premiumBalance > 0)
                {
                    rows.Add(new OtbPaymentsHub.DebtRow
                    {
                        Category = "Bills",
                        Label = "insurance premium past due" + (_missedPayments >= 2 ? " (POLICY LAPSED)" : ""),
                        Detail = _missedPayments >= 2
                            ? "Your policy LAPSED after two missed payments. Pay the balance to reinstate cover."
                            : "Pay before a second miss or the policy lapses.",
                        Amount = _premiumBalance,
                        Priority = 45,
                        Pay = PayPremiumBalance
                    });
                }
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Settles every ticket and the premium balance without charging cash, and resets the miss
        /// count, which restores cover. Points are untouched.
        /// </summary>
        public static void ClearOutstandingDebt()
        {
            try
            {
                foreach (TicketEntry t in _tickets.Where(t => t != null && !t.Paid && t.Fine > 0).ToList()) t.Paid = true;
                _premiumBalance = 0;
                _missedPayments = 0;
                _dirty = true;
                // Forces the next OnTick to save immediately.
                _lastPersistAtMs = 0;
                CloseMenu();
            }
            catch { }
        }

        /// <summary>
        /// Returns false without changes when already paid, when cash is short, or when setting
        /// money fails, so a partial payment never happens.
        /// </summary>
        private static bool PayTicket(TicketEntry t)
        {
            try
            {
                if (t == null || t.Paid) return false;
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                if (cash < t.Fine) return false;
                try { Game.Player.Money = cash - t.Fine; } catch { return false; }
                t.Paid = true;
                _dirty = true;
                try { UI.Notify("~g~Ticket paid:~s~ " + t.Label + " $" + t.Fine.ToString("N0") + "."); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Pays the whole balance at once or nothing.
        /// </summary>
        private static bool PayPremiumBalance()
        {
            try
            {
                if (_premiumBalance <= 0) return false;
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                if (cash < _premiumBalance) return false;
                try { Game.Player.Money = cash - _premiumBalance; } catch { return false; }
                // Read before the reset, so the message can tell reinstatement apart from a simple
                // clear.
                bool reinstate = _missedPayments >= 2;
                _premiumBalance = 0;
                _missedPayments = 0;
                _dirty = true;
                try { UI.Notify(reinstate ? "~g~Policy reinstated.~s~ You are covered again." : "~g~Premium balance cleared.~s~"); } catch { }
                return true;
            }
            catch { return false; }
        }

        // -------------------------------------------------------------
        // Clock: premiums due, ticket escalation and throttled saving.
        // -------------------------------------------------------------
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int nowMs = Environment.TickCount;
                // Environment.TickCount differences give the real-time throttle, independent of
                // the game clock.
                if (_lastTickAtMs != 0 && nowMs - _lastTickAtMs < TICK_MS) return;
                _lastTickAtMs = nowMs;
                int today = TodayStamp();

                if (HasPolicy)
                {
                    int guard = 0;
                    // Catches up one billing period per pass, each charged at the current
                    // multiplier. The guard caps this at 8 periods per tick, and any later ones
                    // wait for following ticks.
                    while (_nextDueDay > 0 && _nextDueDay <= today && guard++ < 8)
                    {
                        ProcessPremiumDue();
                        _nextDueDay += BILLING_PERIOD_DAYS;
                        _dirty = true;
                    }
                }

                // Escalate stale tickets into warrants through the warrant pipeline.
                foreach (TicketEntry t in _tickets.Where(t => t != null && !t.Paid && t.Fine > 0).ToList())
                {
                    // Escalates on day 22 after issue; a ticket issued on stamp 800 becomes a
                    // warrant once today reaches 822.
                    if (today - t.IssuedDay <= TICKET_WARRANT_DAYS) continue;
                    // Marking it paid keeps it off the debt list and stops it escalating again,
                    // while its points still apply.
                    t.Paid = true; // escalated; cleared in the Payments Hub instead
                    _dirty = true;
                    // Warrant amount is double the fine with a 500 floor: a 150 fine becomes 500
                    // and a 400 fine becomes 800.
                    try { OtbWarrantSystem.AddWarrant("Unpaid traffic ticket - " + t.Label, Math.Max(500, t.Fine * 2), "", false, false); } catch { }
                    try { UI.Notify("~r~Unpaid ticket escalated:~s~ " + t.Label + " is now a warrant at double the fine."); } catch { }
                    try { OtbCrashTrail.Log("AutoIns.ticketWarrant", t.Label); } catch { }
                }

                // Prune long-paid tickets to keep the save small.
                if (_tickets.Count > 40)
                {
                    _tickets.RemoveAll(t => t == null || (t.Paid && (today - t.IssuedDay) > POINT_EXPIRY_DAYS));
                    _dirty = true;
                }

                // Several changes inside the throttle window become one save; the flag stays set
                // until a save is allowed.
                if (_dirty && (_lastPersistAtMs == 0 || nowMs - _lastPersistAtMs >= PERSIST_THROTTLE_MS))
                {
                    _lastPersistAtMs = nowMs;
                    _dirty = false;
                    try { LSL.PersistRaldaLiaSave(); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AutoIns.tick.ex", ex.Message); } catch { }
            }
        }

        private static void ProcessPremiumDue()
        {
            try
            {
                // Premium is priced at billing time, so points or claims gained during the week
                // affect the next charge.
                int prem = CurrentWeeklyPremium();
                if (prem <= 0) return;
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                if (cash >= prem)
                {
                    try { Game.Player.Money = cash - prem; } catch { return; }
                    // A paid week resets the miss count but leaves any earlier balance owed.
                    _missedPayments = 0;
                    try { UI.Notify("~g~Insurance paid:~s~ " + _policyProvider + " $" + prem.ToString("N0") + "/wk."); } catch { }
                }
                else
                {
                    _missedPayments++;
                    // The missed amount is added to the balance and the miss count rises; the
                    // policy fields are kept, so paying the balance reinstates the same plan.
                    _premiumBalance += prem; // stays covered one week on credit
                    if (_missedPayments >= 2)
                    {
                        try { UI.Notify("~r~~h~POLICY LAPSED~h~~s~ Two missed payments. You are driving UNINSURED until the balance is paid."); } catch { }
                    }
                    else
                    {
                        try { UI.Notify("~r~Insurance past due:~s~ $" + _premiumBalance.ToString("N0") + ". One more miss and the policy lapses."); } catch { }
                    }
                    try { OtbCrashTrail.Log("AutoIns.missed", "missed=" + _missedPayments + " balance=" + _premiumBalance); } catch { }
                }
            }
            catch { }
        }

        // -------------------------------------------------------------
        // Menu pump, called every frame; Escape or Backspace closes the menu.
        // -------------------------------------------------------------
        public static void PumpEveryFrame()
        {
            if (!Enabled) return;
            // NativeUI needs ProcessMenus each frame to draw the menu and handle input.
            try { if (_pool != null) _pool.ProcessMenus(); } catch { }
            try
            {
                if (_menu != null && _menu.Visible &&
                    (Game.IsKeyPressed(Keys.Escape) || Game.IsKeyPressed(Keys.Back)))
                {
                    CloseMenu();
                }
            }
            catch { }
        }

        public static void OpenMenu()
        {
            try
            {
                BuildMenu();
                if (_menu != null) _menu.Visible = true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AutoIns.open.ex", ex.Message); } catch { }
            }
        }

        private static void CloseMenu()
        {
            // A new empty pool leaves ProcessMenus nothing to draw, and clearing _planItems drops
            // the old rows' plan mapping.
            try { if (_menu != null) _menu.Visible = false; } catch { }
            _menu = null;
            _planItems.Clear();
            _pool = new MenuPool();
        }

        private static void BuildMenu()
        {
            // Builds a fresh pool and menu each time, so prices and labels reflect the state at
            // the moment it opens.
            _pool = new MenuPool();
            _menu = new UIMenu("Auto Insurance", "POLICIES + DRIVING RECORD", PaymentsHubOffset());
            _pool.Add(_menu);

            _planItems.Clear();
            int pts = ActivePoints();
            // Three states: SUSPENDED at 12 or more points, AT RISK at 9 to 11, otherwise valid.
            string license = IsSuspended ? "SUSPENDED" : (pts >= SUSPENSION_POINTS - 3 ? "AT RISK" : "valid");
            string multNow = PremiumMultiplier().ToString("0.00");
            _menu.AddItem(new UIMenuItem(
                "License: " + license + "  |  " + pts + " pts  |  rate x" + multNow,
                "Points raise every carrier's price (x" + multNow + " now). " + SUSPENSION_POINTS + "+ points = suspended license. Points age off " + POINT_EXPIRY_DAYS + " days after each ticket."));

            Plan current = ActivePlan();
            if (current != null)
            {
                string st = _missedPayments >= 2 ? "LAPSED (pay balance in F9)" : "active";
                _menu.AddItem(new UIMenuItem(
                    "Current: " + current.Provider + " " + current.Tier + " - $" + CurrentWeeklyPremium().ToString("N0") + "/wk [" + st + "]",
                    "Deductible $" + current.Deductible.ToString("N0") + ". " + current.Blurb));
            }
            else
            {
                _menu.AddItem(new UIMenuItem("Current: UNINSURED", "At-fault accidents come out of your pocket, and cops ticket you for no insurance."));
            }

            string lastProviderSeen = "";
            foreach (Plan p in CATALOG)
            {
                // Carrier headings appear when the provider changes, which relies on CATALOG
                // listing each carrier's plans together.
                if (p.Provider != lastProviderSeen)
                {
                    lastProviderSeen = p.Provider;
                    _menu.AddItem(new UIMenuItem("-- " + p.Provider.ToUpperInvariant() + " --", "Carrier."));
                }
                // Shows each plan at the player's own multiplier, the same price BuyPlan would
                // charge.
                int prem = (int)(p.WeeklyPremium * PremiumMultiplier());
                bool isCurrent = current != null && current.Key == p.Key;
                string marker = isCurrent ? "[ACTIVE] " : "";
                UIMenuItem item = new UIMenuItem(
                    marker + p.Tier + " - $" + prem.ToString("N0") + "/wk, ded $" + p.Deductible.ToString("N0"),
                    p.Blurb + (p.AccidentForgiveness ? " Includes accident forgiveness." : ""));
                _menu.AddItem(item);
                // Header and status rows are not in this map, so selecting them does nothing.
                _planItems[item] = p;
            }

            if (current != null)
            {
                UIMenuItem cancel = new UIMenuItem("Cancel policy", "Drop cover entirely. No refunds, no cover.");
                _menu.AddItem(cancel);
                // This handler and the general one below both receive every selection; each acts
                // only on its own rows.
                _menu.OnItemSelect += (m, item, idx) =>
                {
                    if (item == cancel) DoCancel();
                };
            }
            UIMenuItem close = new UIMenuItem("Close", "Close insurance.");
            _menu.AddItem(close);

            _menu.OnItemSelect += (m, item, idx) =>
            {
                try
                {
                    if (item == close) { CloseMenu(); return; }
                    Plan p;
                    // Rows not found here, such as headers, fall through with no action.
                    if (!_planItems.TryGetValue(item, out p) || p == null) return;
                    BuyPlan(p);
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("AutoIns.select.ex", ex.Message); } catch { }
                }
            };

            _menu.RefreshIndex();
        }

        private static void BuyPlan(Plan plan)
        {
            try
            {
                // The first week is charged up front at the current multiplier, and the next
                // charge is due one billing period later.
                int prem = (int)(plan.WeeklyPremium * PremiumMultiplier());
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                if (cash < prem)
                {
                    try { UI.Notify("~r~Need $" + prem.ToString("N0") + "~s~ for the first week of " + plan.Provider + " " + plan.Tier + "."); } catch { }
                    return;
                }
                try { Game.Player.Money = cash - prem; } catch { return; }

                // Read before the fields change, so the message tells a switch apart from a new
                // policy.
                bool wasInsured = HasPolicy;
                _policyProvider = plan.Provider;
                _policyTier = (int)plan.Tier;
                _nextDueDay = TodayStamp() + BILLING_PERIOD_DAYS;
                _missedPayments = 0;
                // Buying any plan, even the same one again, sets the balance and miss count to
                // zero without collecting the old balance. Claim history is kept.
                _premiumBalance = 0;
                _forgivenessUsed = false; // also earned fresh per carrier switch
                _dirty = true;
                // Saves at once instead of waiting for OnTick's throttle.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { UI.Notify("~g~" + (wasInsured ? "Switched to" : "Insured with") + "~s~ " + plan.Provider + " " + plan.Tier + ". $" + prem.ToString("N0") + "/wk, deductible $" + plan.Deductible.ToString("N0") + "."); } catch { }
                try { OtbCrashTrail.Log("AutoIns.buy", plan.Key + " weekly=" + prem); } catch { }

                // Reopens a rebuilt menu so the [ACTIVE] marker and status row update right away.
                BuildMenu();
                if (_menu != null) _menu.Visible = true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AutoIns.buy.ex", ex.Message); } catch { }
            }
        }

        private static void DoCancel()
        {
            try
            {
                // Any premium balance and the claim history are kept, so a balance still shows as
                // a Payments Hub debt after cancelling.
                _policyProvider = "";
                _policyTier = -1;
                _nextDueDay = 0;
                _missedPayments = 0;
                _forgivenessUsed = false;
                _dirty = true;
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { UI.Notify("~o~Policy cancelled.~s~ You are uninsured."); } catch { }
                BuildMenu();
                if (_menu != null) _menu.Visible = true;
            }
            catch { }
        }

        // Places the menu column against the right edge of the screen, with
        // the aspect ratio capped at 16:9.
        private static Point PaymentsHubOffset()
        {
            try
            {
                const float WIDTH = 431f;
                const float OFFSET_X = 25f;
                const float OFFSET_Y = 0f;
                const float MAX_ASPECT = 16f / 9f;

                // Falls back to 16:9 when the resolution cannot be read.
                float aspect = 16f / 9f;
                try
                {
                    Size res = GTA.UI.Screen.Resolution;
                    if (res.Width > 0 && res.Height > 0)
                    {
                        aspect = (float)res.Width / res.Height;
                    }
                }
                catch { }

                float effAspect = Math.Min(aspect, MAX_ASPECT);
                // Works in a space 1080 units high. At 1920x1080 this gives 1920 - 431 - 25 =
                // 1464. Wider screens are capped at 16:9 and also give 1464, while 4:3 gives 1440
                // - 456 = 984.
                int targetRightWall = (int)(1080f * effAspect - WIDTH - OFFSET_X);
                return new Point(Math.Max(0, targetRightWall), (int)OFFSET_Y);
            }
            catch
            {
                return new Point(0, 0);
            }
        }

        private static Plan ActivePlan()
        {
            try
            {
                if (!HasPolicy) return null;
                // Returns null if the stored provider and tier match no catalog entry, and then
                // the player is treated as having no plan for pricing and claims.
                return CATALOG.FirstOrDefault(p => p.Provider == _policyProvider && (int)p.Tier == _policyTier);
            }
            catch { return null; }
        }

        // -------------------------------------------------------------
        // Persistence.
        // -------------------------------------------------------------
        public static System.Xml.Linq.XElement Save()
        {
            try
            {
                // Attribute names here must match the ones Load reads.
                var el = new System.Xml.Linq.XElement("AutoIns",
                    new System.Xml.Linq.XAttribute("provider", _policyProvider ?? ""),
                    new System.Xml.Linq.XAttribute("tier", _policyTier),
                    new System.Xml.Linq.XAttribute("next", _nextDueDay),
                    new System.Xml.Linq.XAttribute("missed", _missedPayments),
                    new System.Xml.Linq.XAttribute("balance", _premiumBalance),
                    new System.Xml.Linq.XAttribute("claims", _claimCount),
                    new System.Xml.Linq.XAttribute("lastClaim", _lastClaimDay),
                    new System.Xml.Linq.XAttribute("forgiven", _forgivenessUsed));
                foreach (TicketEntry t in _tickets)
                {
                    if (t == null) continue;
                    el.Add(new System.Xml.Linq.XElement("T",
                        new System.Xml.Linq.XAttribute("label", t.Label ?? ""),
                        new System.Xml.Linq.XAttribute("fine", t.Fine),
                        new System.Xml.Linq.XAttribute("pts", t.Points),
                        new System.Xml.Linq.XAttribute("day", t.IssuedDay),
                        new System.Xml.Linq.XAttribute("paid", t.Paid)));
                }
                return el;
            }
            catch { return new System.Xml.Linq.XElement("AutoIns"); }
        }

        public static void Load(System.Xml.Linq.XElement el)
        {
            // Every field is reset before parsing, so a null element or a missing attribute loads
            // as the default rather than keeping old values.
            _tickets.Clear();
            _policyProvider = "";
            _policyTier = -1;
            _nextDueDay = 0;
            _missedPayments = 0;
            _premiumBalance = 0;
            _claimCount = 0;
            _lastClaimDay = -9999;
            _forgivenessUsed = false;
            if (el == null) return;
            // Nullable casts give defaults for missing attributes. A malformed value throws, and
            // parsing stops there, keeping the fields and tickets read before it.
            try
            {
                _policyProvider = (string)el.Attribute("provider") ?? "";
                _policyTier = (int?)el.Attribute("tier") ?? -1;
                _nextDueDay = (int?)el.Attribute("next") ?? 0;
                // Counts and money are clamped to zero or more; day stamps are taken as they are.
                _missedPayments = Math.Max(0, (int?)el.Attribute("missed") ?? 0);
                _premiumBalance = Math.Max(0, (int?)el.Attribute("balance") ?? 0);
                _claimCount = Math.Max(0, (int?)el.Attribute("claims") ?? 0);
                _lastClaimDay = (int?)el.Attribute("lastClaim") ?? -9999;
                _forgivenessUsed = (bool?)el.Attribute("forgiven") ?? false;
                foreach (var e in el.Elements("T"))
                {
                    _tickets.Add(new TicketEntry
                    {
                        Label = (string)e.Attribute("label") ?? "traffic violation",
                        Fine = Math.Max(0, (int?)e.Attribute("fine") ?? 0),
                        Points = Math.Max(0, (int?)e.Attribute("pts") ?? 0),
                        IssuedDay = (int?)e.Attribute("day") ?? 0,
                        Paid = (bool?)e.Attribute("paid") ?? false
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets the same fields as Load(null), and also clears the pending-save flag and closes
        /// the menu.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                _tickets.Clear();
                _policyProvider = "";
                _policyTier = -1;
                _nextDueDay = 0;
                _missedPayments = 0;
                _premiumBalance = 0;
                _claimCount = 0;
                _lastClaimDay = -9999;
                _forgivenessUsed = false;
                _dirty = false;
                CloseMenu();
            }
            catch { }
        }

        /// <summary>Cheap monotonic "today" from the game clock.</summary>
        private static int TodayStamp()
        {
            try
            {
                // Combines the clock date into one rising integer, 31 slots per month and 372 per
                // year; for example year 2, month 3, day 5 gives 744 + 93 + 5 = 842. Within a
                // month, consecutive days differ by exactly 1, and any failure gives 0.
                unchecked
                {
                    int day = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
                    int month = Function.Call<int>(Hash.GET_CLOCK_MONTH);
                    int year = Function.Call<int>(Hash.GET_CLOCK_YEAR);
                    return year * 372 + month * 31 + day;
                }
            }
            catch { return 0; }
        }
    }
}
