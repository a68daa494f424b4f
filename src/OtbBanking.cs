/*
 * Runs an in-game bank: it shows branch and ATM prompts near the player, opens menus that move
 * money between cash on hand, a bank balance, a loan and an investment pool, and applies daily and
 * weekly changes as the game clock advances. OnTick is the main driver and must be called
 * regularly; it places the blips, runs the calendar catch-up, persists pending changes and opens
 * menus when the context key is pressed. PumpEveryFrame must also run every frame so the active
 * menu is drawn and takes input. All money state lives in static fields, which Save and Load write
 * to and read from one XML element. Every action sets a dirty flag, and FlushIfDirty turns that
 * into a throttled save call.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;

namespace RaldaLia
{
    internal static class OtbBanking
    {
        public static bool Enabled = true;
        public static bool BlipsEnabled = true;

        /// <summary>
        /// Distances in world units. A branch prompt appears only within BANK_RADIUS of one of that
        /// branch's interaction points; the ATM search radius is ATM_RADIUS.
        /// </summary>
        private const float BANK_RADIUS = 3.6f;
        private const float ATM_RADIUS = 2.1f;
        /// <summary>
        /// TICK_MS spaces out OnTick passes, and PERSIST_THROTTLE_MS is the shortest gap between
        /// two save calls made by FlushIfDirty.
        /// </summary>
        private const int TICK_MS = 250;
        private const int PERSIST_THROTTLE_MS = 5000;

        /// <summary>
        /// Tunables, which LoadFromIni can overwrite. Integer limits are floored at 0, and every
        /// percentage is a fraction (0.01 means 1%) that ClampPct holds within 0 to 0.25.
        /// </summary>
        private static int _atmDailyLimit = 9000;
        private static int _citizenPaycheck = 50;
        private static int _loanCap = 50000;
        private static int _vipThreshold = 2000000;
        private static float _atmFeePct = 0.015f;
        private static float _dailyInterestPct = 0.01f;
        private static float _weeklyTaxPct = 0.01f;
        private static float _vipDailyReturnPct = 0.005f;
        private static float _loanDailyInterestPct = 0.0025f;

        /// <summary>
        /// Account state. _balance, _loan and _invested are whole dollars. _lastDailyStamp and
        /// _lastWeeklyStamp record the last day and week stamp that ProcessCalendar has applied,
        /// and 0 means the calendar is not yet initialized.
        /// </summary>
        private static int _balance;
        private static int _loan;
        private static int _invested;
        private static int _atmWithdrawnToday;
        private static int _lastDailyStamp;
        private static int _lastWeeklyStamp;
        private static int _lastTickAtMs;
        /// <summary>
        /// _dirty is set by MarkDirty after any change and cleared when FlushIfDirty saves. A
        /// _lastPersistAtMs of 0 means no save yet, so the throttle is skipped.
        /// </summary>
        private static bool _dirty;
        private static int _lastPersistAtMs;

        /// <summary>
        /// Only one menu exists at a time. Each Build method replaces both the pool and the menu,
        /// and CloseMenu swaps in an empty pool so ProcessMenus has nothing left to draw.
        /// </summary>
        private static MenuPool _pool;
        private static UIMenu _menu;
        private static bool _blipsSpawned;
        private static readonly List<Blip> _blips = new List<Blip>();
        /// <summary>
        /// Model hashes of the ATM prop names, built lazily by EnsureAtmHashes and compared against
        /// nearby props in FindNearestAtm.
        /// </summary>
        private static int[] _atmHashes;
        private static readonly string[] ATM_PROP_NAMES = { "prop_atm_01", "prop_atm_02", "prop_atm_03", "prop_fleeca_atm" };

        /// <summary>
        /// A bank location. Pos places the map blip and is the fallback spot when Points is null or
        /// empty; Points are the spots where the player can open the menu.
        /// </summary>
        private sealed class Branch
        {
            public string Name;
            public Vector3 Pos;
            public Vector3[] Points;
        }

        /// <summary>
        /// Result of NearestBranchPoint: the branch, which of its points was closest, and the
        /// distance to that point.
        /// </summary>
        private sealed class BranchHit
        {
            public Branch Branch;
            public Vector3 Point;
            public float Distance;
        }

        private static readonly Branch[] BRANCHES =
        {
            new Branch { Name = "Fleeca Legion Square", Pos = new Vector3(149.96f, -1040.78f, 29.37f), Points=new[]{new Vector3(149.96f,-1040.78f,29.37f), new Vector3(148.6f,-1041.35f,29.37f), new Vector3(146.92f,-1038.76f,29.37f)} },
            new Branch { Name = "Fleeca Rockford", Pos = new Vector3(-1212.99f, -330.8f, 37.79f), Points=new[]{new Vector3(-1212.99f,-330.8f,37.79f), new Vector3(-1211.82f,-332.16f,37.78f), new Vector3(-1209.9f,-333.54f,37.78f)} },
            new Branch { Name = "Fleeca Great Ocean", Pos = new Vector3(-2962.6f, 482.17f, 15.7f), Points=new[]{new Vector3(-2962.6f,482.17f,15.7f), new Vector3(-2961.13f,483.08f,15.7f), new Vector3(-2957.78f,480.73f,15.7f)} },
            new Branch { Name = "Fleeca Paleto", Pos = new Vector3(-112.2f, 6469.3f, 31.63f), Points=new[]{new Vector3(-112.2f,6469.3f,31.63f), new Vector3(-111.09f,6468.28f,31.63f), new Vector3(-109.46f,6466.63f,31.63f)} },
            new Branch { Name = "Fleeca Hawick", Pos = new Vector3(314.19f, -278.62f, 54.17f), Points=new[]{new Vector3(314.19f,-278.62f,54.17f), new Vector3(313.6f,-280.18f,54.17f), new Vector3(311.35f,-281.01f,54.17f)} },
            new Branch { Name = "Fleeca Burton", Pos = new Vector3(-351.53f, -49.53f, 49.04f), Points=new[]{new Vector3(-351.53f,-49.53f,49.04f), new Vector3(-352.76f,-50.98f,49.04f), new Vector3(-354.38f,-52.7f,49.04f)} },
            new Branch { Name = "Pacific Standard Vinewood", Pos = new Vector3(241.82f, 220.79f, 106.29f), Points=new[]{new Vector3(241.82f,220.79f,106.29f), new Vector3(247.28f,223.39f,106.29f), new Vector3(252.22f,225.04f,106.29f)} }
        };

        /// <summary>
        /// Guarded because the menu library may throw if the menu is in a bad state; a failure
        /// reads as closed.
        /// </summary>
        public static bool IsOpen { get { try { return _menu != null && _menu.Visible; } catch { return false; } } }
        /// <summary>
        /// Public getters never report a negative amount, even though the raw fields are not
        /// clamped at every write.
        /// </summary>
        public static int Balance { get { return Math.Max(0, _balance); } }
        public static int LoanBalance { get { return Math.Max(0, _loan); } }

        /// <summary>
        /// Reads the BANKING section. Each key has its own try, so one bad value keeps only that
        /// field's current value and the rest still load. A null settings object changes nothing.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("BANKING", "ENABLED", true); } catch { }
            try { BlipsEnabled = ini.GetValue<bool>("BANKING", "BLIPS_ENABLED", true); } catch { }
            try { _atmDailyLimit = Math.Max(0, ini.GetValue<int>("BANKING", "ATM_DAILY_LIMIT", 9000)); } catch { }
            try { _citizenPaycheck = Math.Max(0, ini.GetValue<int>("BANKING", "CITIZEN_PAYCHECK", 50)); } catch { }
            try { _loanCap = Math.Max(0, ini.GetValue<int>("BANKING", "LOAN_CAP", 50000)); } catch { }
            try { _vipThreshold = Math.Max(0, ini.GetValue<int>("BANKING", "VIP_THRESHOLD", 2000000)); } catch { }
            try { _atmFeePct = ClampPct(ini.GetValue<float>("BANKING", "ATM_WITHDRAW_FEE_PCT", 0.015f)); } catch { }
            try { _dailyInterestPct = ClampPct(ini.GetValue<float>("BANKING", "DAILY_INTEREST_PCT", 0.01f)); } catch { }
            try { _weeklyTaxPct = ClampPct(ini.GetValue<float>("BANKING", "WEEKLY_TAX_PCT", 0.01f)); } catch { }
            try { _vipDailyReturnPct = ClampPct(ini.GetValue<float>("BANKING", "VIP_DAILY_RETURN_PCT", 0.005f)); } catch { }
            try { _loanDailyInterestPct = ClampPct(ini.GetValue<float>("BANKING", "LOAN_DAILY_INTEREST_PCT", 0.0025f)); } catch { }
        }

        /// <summary>
        /// Must run every frame, not on the throttled tick, or the open menu would not be drawn or
        /// take input. Escape or Backspace closes the menu through CloseMenu, which also drops the
        /// pool.
        /// </summary>
        public static void PumpEveryFrame()
        {
            if (!Enabled) return;
            try { _pool?.ProcessMenus(); } catch { }
            try
            {
                if (_menu != null && _menu.Visible && (Game.IsKeyPressed(Keys.Escape) || Game.IsKeyPressed(Keys.Back)))
                    CloseMenu();
            }
            catch { }
        }

        /// <summary>
        /// Order matters here: the world setup, calendar and save steps run even while a menu is
        /// open, but prompts and key handling stop once IsOpen is true. A branch within 42 units
        /// takes priority over an ATM, and if the player is inside BANK_RADIUS the ATM check is
        /// skipped entirely.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Throttles all work to one pass per 250 ms, except on the frame E is pressed. Subtracting TickCount values keeps
                // the check correct when the counter wraps past int.MaxValue.
                if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_MS && !Pressed()) return;
                _lastTickAtMs = now;

                Ped pc = LSL.player?.Character;
                if (pc == null || !pc.Exists() || pc.IsDead) return;
                // Banking is paused while either of these transitions is active, so balances and
                // prompts do not change during them.
                try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }

                EnsureAtmHashes();
                EnsureBlips();
                ProcessCalendar();
                FlushIfDirty(now);

                if (IsOpen) return;

                Vector3 pp = pc.Position;
                // The 42-unit search radius matches the marker draw distance in DrawBranchMarkers,
                // so markers show for every point of the nearest branch within that range.
                BranchHit hit = NearestBranchPoint(pp, 42f);
                if (hit != null && hit.Branch != null)
                {
                    DrawBranchMarkers(hit.Branch, pp);
                    if (hit.Distance <= BANK_RADIUS)
                    {
                        ShowHelp("Press ~INPUT_CONTEXT~ for " + hit.Branch.Name);
                        if (Pressed()) OpenBank(hit.Branch);
                        return;
                    }
                }

                Prop atm = FindNearestAtm(pp, ATM_RADIUS);
                if (atm != null)
                {
                    ShowHelp("Press ~INPUT_CONTEXT~ to use the ATM");
                    if (Pressed()) OpenAtm();
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Banking.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Gives the payments hub at most one row, and only when banking is enabled and a loan is
        /// outstanding. The Pay delegate reads _loan when it is invoked, not when the row is built,
        /// so it pays whatever the balance is then, capped by cash in PayLoan.
        /// </summary>
        public static List<OtbPaymentsHub.DebtRow> CollectDebtRows()
        {
            var rows = new List<OtbPaymentsHub.DebtRow>();
            try
            {
                if (!Enabled || _loan <= 0) return rows;
                rows.Add(new OtbPaymentsHub.DebtRow
                {
                    Category = "Bank Loans",
                    Label = "Fleeca loan balance",
                    Detail = "Pays down your active bank loan. Loans grow a little every in-game day.",
                    Amount = Math.Max(0, _loan),
                    Priority = 45,
                    Pay = () => PayLoan(_loan)
                });
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Builds a fresh ATM menu, shows it, then plays the ATM scenario on the player.
        /// </summary>
        private static void OpenAtm()
        {
            try
            {
                BuildAtmMenu();
                if (_menu != null) _menu.Visible = true;
                TryPlayAtmAnim();
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Banking.openAtm.ex", ex.Message); } catch { } }
        }

        private static void OpenBank(Branch b)
        {
            try
            {
                BuildBankMenu(b);
                if (_menu != null) _menu.Visible = true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Banking.openBank.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Safe to call when nothing is open; it always leaves _menu null and an empty pool.
        /// </summary>
        private static void CloseMenu()
        {
            try { if (_menu != null) _menu.Visible = false; } catch { }
            _menu = null;
            _pool = new MenuPool();
        }

        /// <summary>
        /// The first item shows only information. The remaining daily allowance is the limit minus
        /// today's withdrawals, floored at 0; for example, a 9000 limit with 7000 already withdrawn
        /// shows 2000.
        /// </summary>
        private static void BuildAtmMenu()
        {
            _pool = new MenuPool();
            _menu = new UIMenu("Fleeca ATM", "ACCOUNT ACCESS", MenuOffset());
            _pool.Add(_menu);
            _menu.AddItem(new UIMenuItem("Balance: $" + _balance.ToString("N0"), "ATM remaining today: $" + Math.Max(0, _atmDailyLimit - _atmWithdrawnToday).ToString("N0") + ". Fee " + (_atmFeePct * 100f).ToString("0.0") + "%."));
            AddAtmWithdrawItem(100);
            AddAtmWithdrawItem(500);
            AddAtmWithdrawItem(1000);
            AddAtmWithdrawItem(5000);
            // The "daily max" amount is the smaller of the balance and the remaining allowance;
            // when that is 0 the item is left out because AddAtmWithdrawItem skips amounts of 0 or
            // less.
            AddAtmWithdrawItem(Math.Max(0, Math.Min(_balance, _atmDailyLimit - _atmWithdrawnToday)), "Withdraw daily max");
            UIMenuItem close = new UIMenuItem("Log out", "Close ATM.");
            _menu.AddItem(close);
            // Each item adds its own OnItemSelect handler, so every handler runs on each selection
            // and acts only when the selected item is the same object it created.
            _menu.OnItemSelect += (m, item, idx) => { if (item == close) CloseMenu(); };
            _menu.RefreshIndex();
        }

        /// <summary>
        /// A null branch gives the subtitle "BANK". "Deposit all cash", "Pay loan in full" and
        /// "Cash out investment" use the current cash, loan and invested amounts, so they vanish
        /// when those amounts are zero.
        /// </summary>
        private static void BuildBankMenu(Branch b)
        {
            _pool = new MenuPool();
            _menu = new UIMenu("Fleeca", (b?.Name ?? "BANK").ToUpperInvariant(), MenuOffset());
            _pool.Add(_menu);
            int cash = SafeCash();
            // VIP is active from exactly the threshold upward; for a 2,000,000 threshold, a
            // balance of 2,000,000 counts as VIP.
            string vipState = _balance >= _vipThreshold ? "VIP active" : "VIP at $" + _vipThreshold.ToString("N0");
            _menu.AddItem(new UIMenuItem("Cash $" + cash.ToString("N0") + " | Bank $" + _balance.ToString("N0"), vipState + ". Loan $" + _loan.ToString("N0") + ". Invested $" + _invested.ToString("N0") + "."));
            AddDepositItem(1000);
            AddDepositItem(5000);
            AddDepositItem(25000);
            AddDepositItem(cash, "Deposit all cash");
            AddBankWithdrawItem(1000);
            AddBankWithdrawItem(5000);
            AddBankWithdrawItem(25000);
            AddBorrowItem(5000);
            AddBorrowItem(25000);
            AddLoanPayItem(1000);
            AddLoanPayItem(5000);
            AddLoanPayItem(_loan, "Pay loan in full");
            AddInvestItem(5000);
            AddInvestItem(25000);
            AddDivestItem(5000);
            AddDivestItem(_invested, "Cash out investment");
            UIMenuItem close = new UIMenuItem("Leave bank", "Close account menu.");
            _menu.AddItem(close);
            _menu.OnItemSelect += (m, item, idx) => { if (item == close) CloseMenu(); };
            _menu.RefreshIndex();
        }

        /// <summary>
        /// Amounts of 0 or less add nothing. After a withdrawal the whole ATM menu is rebuilt and
        /// shown again, so the balance line and the remaining allowance reflect the new state.
        /// </summary>
        private static void AddAtmWithdrawItem(int amount, string label = null)
        {
            if (amount <= 0) return;
            UIMenuItem item = new UIMenuItem((label ?? "Withdraw $" + amount.ToString("N0")) + " (ATM)", "ATM withdrawals are capped per in-game day and charge a small convenience fee.");
            _menu.AddItem(item);
            _menu.OnItemSelect += (m, selected, idx) => { if (selected == item) { Withdraw(amount, true); BuildAtmMenu(); if (_menu != null) _menu.Visible = true; } };
        }

        /// <summary>
        /// Rebuilds the bank menu for the nearest branch within 9999 units of the player so the
        /// labels update. If no branch is found, the menu still opens with the "BANK" subtitle.
        /// </summary>
        private static void AddBankWithdrawItem(int amount)
        {
            if (amount <= 0) return;
            UIMenuItem item = new UIMenuItem("Withdraw $" + amount.ToString("N0"), "No branch limit and no ATM fee.");
            _menu.AddItem(item);
            _menu.OnItemSelect += (m, selected, idx) => { if (selected == item) { Withdraw(amount, false); BuildBankMenu(NearestBranch(SafePlayerPos(), 9999f)); if (_menu != null) _menu.Visible = true; } };
        }

        private static void AddDepositItem(int amount, string label = null)
        {
            if (amount <= 0) return;
            UIMenuItem item = new UIMenuItem(label ?? "Deposit $" + amount.ToString("N0"), "Move street cash into the bank so it survives chaos.");
            _menu.AddItem(item);
            _menu.OnItemSelect += (m, selected, idx) => { if (selected == item) { Deposit(amount); BuildBankMenu(NearestBranch(SafePlayerPos(), 9999f)); if (_menu != null) _menu.Visible = true; } };
        }

        private static void AddBorrowItem(int amount)
        {
            if (amount <= 0) return;
            UIMenuItem item = new UIMenuItem("Take loan $" + amount.ToString("N0"), "Adds cash now, but interest grows daily.");
            _menu.AddItem(item);
            _menu.OnItemSelect += (m, selected, idx) => { if (selected == item) { Borrow(amount); BuildBankMenu(NearestBranch(SafePlayerPos(), 9999f)); if (_menu != null) _menu.Visible = true; } };
        }

        private static void AddLoanPayItem(int amount, string label = null)
        {
            if (amount <= 0) return;
            UIMenuItem item = new UIMenuItem(label ?? "Pay loan $" + amount.ToString("N0"), "Pays from cash on hand.");
            _menu.AddItem(item);
            _menu.OnItemSelect += (m, selected, idx) => { if (selected == item) { PayLoan(amount); BuildBankMenu(NearestBranch(SafePlayerPos(), 9999f)); if (_menu != null) _menu.Visible = true; } };
        }

        private static void AddInvestItem(int amount)
        {
            if (amount <= 0) return;
            UIMenuItem item = new UIMenuItem("Fleeca Invest $" + amount.ToString("N0"), "Moves bank balance into a slow daily investment pool.");
            _menu.AddItem(item);
            _menu.OnItemSelect += (m, selected, idx) => { if (selected == item) { Invest(amount); BuildBankMenu(NearestBranch(SafePlayerPos(), 9999f)); if (_menu != null) _menu.Visible = true; } };
        }

        private static void AddDivestItem(int amount, string label = null)
        {
            if (amount <= 0) return;
            UIMenuItem item = new UIMenuItem(label ?? "Cash out $" + amount.ToString("N0"), "Moves invested money back to bank balance.");
            _menu.AddItem(item);
            _menu.OnItemSelect += (m, selected, idx) => { if (selected == item) { Divest(amount); BuildBankMenu(NearestBranch(SafePlayerPos(), 9999f)); if (_menu != null) _menu.Visible = true; } };
        }

        /// <summary>
        /// Deposits at most the cash on hand. For example, asking for 5000 with 3200 cash deposits
        /// 3200 and leaves 0 cash.
        /// </summary>
        private static bool Deposit(int amount)
        {
            try
            {
                int cash = SafeCash();
                int n = Math.Max(0, Math.Min(amount, cash));
                if (n <= 0) { UI.Notify("~y~No cash to deposit."); return false; }
                Game.Player.Money = Math.Max(0, cash - n);
                _balance += n;
                MarkDirty();
                UI.Notify("~g~Deposited $" + n.ToString("N0") + "~s~. Bank $" + _balance.ToString("N0") + ".");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The amount is first capped by the balance and, at an ATM, by what remains of today's
        /// allowance. The fee is rounded up and is taken from the balance as well.
        /// </summary>
        private static bool Withdraw(int amount, bool atm)
        {
            try
            {
                int n = Math.Max(0, Math.Min(amount, _balance));
                if (atm)
                {
                    int left = Math.Max(0, _atmDailyLimit - _atmWithdrawnToday);
                    n = Math.Min(n, left);
                }
                if (n <= 0) { UI.Notify(atm ? "~y~ATM limit reached or balance empty." : "~y~Bank balance empty."); return false; }
                int fee = atm ? (int)Math.Ceiling(n * _atmFeePct) : 0;
                // If the balance cannot cover both the amount and the fee, the fee shrinks to what
                // is left. With balance 505, amount 500 and a 1.5% fee, the fee rounds up from 7.5
                // to 8, is cut to 5, and the balance ends at 0.
                if (_balance < n + fee) fee = Math.Max(0, _balance - n);
                _balance = Math.Max(0, _balance - n - fee);
                // Only the withdrawn amount counts toward the daily ATM limit; the fee does not.
                if (atm) _atmWithdrawnToday += n;
                Game.Player.Money = SafeCash() + n;
                MarkDirty();
                UI.Notify("~g~Withdrew $" + n.ToString("N0") + "~s~" + (fee > 0 ? " fee $" + fee.ToString("N0") : "") + ".");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The loan can grow only up to _loanCap. With a cap of 50000 and a 40000 loan, a request
        /// for 25000 funds 10000. Daily interest added in ProcessCalendar can still push the loan
        /// past the cap.
        /// </summary>
        private static bool Borrow(int amount)
        {
            try
            {
                int room = Math.Max(0, _loanCap - _loan);
                int n = Math.Max(0, Math.Min(amount, room));
                if (n <= 0) { UI.Notify("~y~Loan cap reached.~s~ Pay down the balance first."); return false; }
                _loan += n;
                Game.Player.Money = SafeCash() + n;
                MarkDirty();
                UI.Notify("~g~Loan funded: $" + n.ToString("N0") + "~s~. Balance $" + _loan.ToString("N0") + ".");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Pays the smallest of the requested amount, the cash on hand and the loan. It returns
        /// false without a notice when that is 0, because the payments hub also calls it.
        /// </summary>
        private static bool PayLoan(int amount)
        {
            try
            {
                int cash = SafeCash();
                int n = Math.Max(0, Math.Min(amount, Math.Min(cash, _loan)));
                if (n <= 0) return false;
                Game.Player.Money = Math.Max(0, cash - n);
                _loan = Math.Max(0, _loan - n);
                MarkDirty();
                try { UI.Notify("~g~Loan payment $" + n.ToString("N0") + "~s~. Balance $" + _loan.ToString("N0") + "."); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Moves money only from the bank balance, never from cash, and never more than the balance
        /// holds.
        /// </summary>
        private static bool Invest(int amount)
        {
            try
            {
                int n = Math.Max(0, Math.Min(amount, _balance));
                if (n <= 0) { UI.Notify("~y~No bank balance to invest."); return false; }
                _balance -= n;
                _invested += n;
                MarkDirty();
                UI.Notify("~b~Fleeca Invest:~s~ $" + n.ToString("N0") + " moved into the market.");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The reverse of Invest, capped at the invested amount; it fails without a notice when
        /// nothing is invested.
        /// </summary>
        private static bool Divest(int amount)
        {
            try
            {
                int n = Math.Max(0, Math.Min(amount, _invested));
                if (n <= 0) return false;
                _invested -= n;
                _balance += n;
                MarkDirty();
                UI.Notify("~b~Fleeca Invest:~s~ $" + n.ToString("N0") + " cashed back to bank.");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Applies one day of effects for each stamp between _lastDailyStamp and today. The first
        /// call after a reset or a load with no stamp only records today, so no back pay is
        /// applied.
        /// </summary>
        private static void ProcessCalendar()
        {
            try
            {
                int today = TodayStamp();
                if (today <= 0) return;
                if (_lastDailyStamp <= 0)
                {
                    _lastDailyStamp = today;
                    _lastWeeklyStamp = today / 7;
                    MarkDirty();
                    return;
                }
                int guard = 0;
                // Applies at most 14 days per call. Any remaining days are picked up on later
                // ticks, because _lastDailyStamp stays behind today.
                while (_lastDailyStamp < today && guard++ < 14)
                {
                    _lastDailyStamp++;
                    _atmWithdrawnToday = 0;
                    // The paycheck is added before interest is computed, so it earns interest the
                    // same day. Starting at 950 with a 50 paycheck and 1% interest gives 1000,
                    // then 1010.
                    if (_citizenPaycheck > 0) _balance += _citizenPaycheck;
                    // Each growth step adds at least 1. A balance of 20 at 1% rounds to 0, and
                    // Math.Max raises that to 1.
                    if (_balance > 0 && _dailyInterestPct > 0f) _balance += Math.Max(1, (int)Math.Round(_balance * _dailyInterestPct));
                    if (_balance >= _vipThreshold && _vipDailyReturnPct > 0f) _balance += Math.Max(1, (int)Math.Round(_balance * _vipDailyReturnPct));
                    // Investments grow at a fixed 0.15% a day that is not read from the INI; for
                    // example, 10000 earns 15.
                    if (_invested > 0) _invested += Math.Max(1, (int)Math.Round(_invested * 0.0015f));
                    if (_loan > 0 && _loanDailyInterestPct > 0f) _loan += Math.Max(1, (int)Math.Round(_loan * _loanDailyInterestPct));
                    MarkDirty();
                }

                // Weeks are the day stamp divided by 7, so a week boundary falls where the stamp
                // crosses a multiple of 7, not on a fixed weekday. Each missed week charges the
                // tax again, for example 50 on a balance of 5000 at 1%.
                int week = today / 7;
                if (_lastWeeklyStamp <= 0) _lastWeeklyStamp = week;
                while (_lastWeeklyStamp < week)
                {
                    _lastWeeklyStamp++;
                    if (_balance > 0 && _weeklyTaxPct > 0f)
                    {
                        int tax = Math.Max(1, (int)Math.Round(_balance * _weeklyTaxPct));
                        _balance = Math.Max(0, _balance - tax);
                        try { UI.Notify("~o~Fleeca weekly tax:~s~ $" + tax.ToString("N0") + " deducted."); } catch { }
                    }
                    MarkDirty();
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets _blipsSpawned even when creation throws partway through, so blips are attempted
        /// only once per session. If BlipsEnabled is false at first, blips are created on the first
        /// tick after it becomes true.
        /// </summary>
        private static void EnsureBlips()
        {
            if (_blipsSpawned || !BlipsEnabled) return;
            try
            {
                foreach (Branch b in BRANCHES)
                {
                    Blip blip = World.CreateBlip(b.Pos);
                    if (blip == null || !blip.Exists()) continue;
                    try { blip.Sprite = BlipSprite.DollarSign; } catch { }
                    try { blip.Color = BlipColor.Green; } catch { }
                    try { blip.Name = b.Name; } catch { }
                    // Makes the blips short-range, so they show on the minimap only when nearby.
                    try { Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, blip, true); } catch { }
                    _blips.Add(blip);
                }
            }
            catch { }
            _blipsSpawned = true;
        }

        /// <summary>
        /// Recomputes when the array is missing or empty. A name whose hash call throws is left
        /// out.
        /// </summary>
        private static void EnsureAtmHashes()
        {
            if (_atmHashes != null && _atmHashes.Length > 0) return;
            List<int> hs = new List<int>();
            foreach (string n in ATM_PROP_NAMES)
            {
                try { hs.Add(Game.GenerateHash(n)); } catch { }
            }
            _atmHashes = hs.ToArray();
        }

        /// <summary>
        /// Returns the closest existing prop within range whose model hash matches an ATM model;
        /// props that throw while being checked are skipped.
        /// </summary>
        private static Prop FindNearestAtm(Vector3 pos, float range)
        {
            try
            {
                Prop[] props = World.GetNearbyProps(pos, range);
                if (props == null || props.Length == 0) return null;
                Prop best = null;
                float bestD = float.MaxValue;
                foreach (Prop p in props)
                {
                    try
                    {
                        if (p == null || !p.Exists()) continue;
                        int hash = p.Model.Hash;
                        bool ok = false;
                        foreach (int h in _atmHashes) if (hash == h) { ok = true; break; }
                        if (!ok) continue;
                        float d = p.Position.DistanceTo(pos);
                        if (d < bestD) { bestD = d; best = p; }
                    }
                    catch { }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only a branch strictly closer than range is returned, measured to its nearest
        /// interaction point; otherwise the result is null.
        /// </summary>
        private static Branch NearestBranch(Vector3 pos, float range)
        {
            Branch best = null;
            float bestD = range;
            try
            {
                foreach (Branch b in BRANCHES)
                {
                    float d = NearestBranchPointDistance(b, pos);
                    if (d < bestD) { bestD = d; best = b; }
                }
            }
            catch { }
            return best;
        }

        /// <summary>
        /// Like NearestBranch but keeps the winning point and its distance. A point exactly at
        /// range does not count.
        /// </summary>
        private static BranchHit NearestBranchPoint(Vector3 pos, float range)
        {
            BranchHit best = null;
            float bestD = range;
            try
            {
                foreach (Branch b in BRANCHES)
                {
                    foreach (Vector3 p in BranchPoints(b))
                    {
                        float d = p.DistanceTo(pos);
                        if (d < bestD)
                        {
                            bestD = d;
                            best = new BranchHit { Branch = b, Point = p, Distance = d };
                        }
                    }
                }
            }
            catch { }
            return best;
        }

        private static float NearestBranchPointDistance(Branch b, Vector3 pos)
        {
            float best = float.MaxValue;
            try
            {
                foreach (Vector3 p in BranchPoints(b))
                {
                    float d = p.DistanceTo(pos);
                    if (d < best) best = d;
                }
            }
            catch { }
            return best;
        }

        /// <summary>
        /// Yields every entry in Points, or Pos alone when Points is null or empty, so each branch
        /// has at least one point.
        /// </summary>
        private static IEnumerable<Vector3> BranchPoints(Branch b)
        {
            if (b == null) yield break;
            bool any = false;
            if (b.Points != null)
            {
                foreach (Vector3 p in b.Points)
                {
                    any = true;
                    yield return p;
                }
            }
            if (!any) yield return b.Pos;
        }

        private static void DrawBranchMarkers(Branch b, Vector3 playerPos)
        {
            try
            {
                foreach (Vector3 p in BranchPoints(b))
                {
                    // Markers are drawn 0.95 units below each point.
                    if (p.DistanceTo(playerPos) <= 42f) Marker(p, 30, 144, 255);
                }
            }
            catch { }
        }

        private static void TryPlayAtmAnim()
        {
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc == null || !pc.Exists()) return;
                // Starts the ATM scenario and clears the player's tasks 1400 ms later through the
                // main-thread scheduler, if the ped still exists then.
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, pc, "PROP_HUMAN_ATM", 0, true);
                OtbMainThread.ScheduleIn(1400, () =>
                {
                    try { if (pc != null && pc.Exists()) pc.Task.ClearAll(); } catch { }
                });
            }
            catch { }
        }

        private static int SafeCash()
        {
            // Negative or unreadable cash counts as 0, so deposits and payments never take more
            // than the player actually has.
            try { return Math.Max(0, Game.Player.Money); } catch { return 0; }
        }

        private static Vector3 SafePlayerPos()
        {
            // Falls back to the world origin, so menu rebuilds then pick whichever branch is
            // nearest the origin.
            try { return LSL.player.Character.Position; } catch { return Vector3.Zero; }
        }

        /// <summary>
        /// Builds an ordered day number from the in-game clock as year times 372 (12 times 31) plus
        /// month times 31 plus day. Stamps always increase with the date but have gaps for months
        /// shorter than 31 days, and ProcessCalendar steps through each stamp value in a gap as a
        /// day. A failure returns 0, which makes ProcessCalendar do nothing.
        /// </summary>
        private static int TodayStamp()
        {
            try
            {
                int d = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
                int m = Function.Call<int>(Hash.GET_CLOCK_MONTH);
                int y = Function.Call<int>(Hash.GET_CLOCK_YEAR);
                return y * 372 + m * 31 + d;
            }
            catch { return 0; }
        }

        /// <summary>
        /// NaN or infinity becomes 0, and other values are clamped to the range 0 to 0.25; for
        /// example, 0.4 becomes 0.25 and -0.1 becomes 0.
        /// </summary>
        private static float ClampPct(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return 0f;
            return Math.Max(0f, Math.Min(0.25f, v));
        }

        private static void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Saves at most once every 5000 ms. Changes made inside that window stay dirty and are
        /// saved on a later tick.
        /// </summary>
        private static void FlushIfDirty(int now)
        {
            try
            {
                if (!_dirty || (_lastPersistAtMs != 0 && now - _lastPersistAtMs < PERSIST_THROTTLE_MS)) return;
                _dirty = false;
                _lastPersistAtMs = now;
                LSL.PersistRaldaLiaSave();
            }
            catch { }
        }

        /// <summary>
        /// Amounts are written floored at 0. The stamps are written as they are, so a 0 stamp makes
        /// the calendar start over on the next load.
        /// </summary>
        public static XElement Save()
        {
            try
            {
                return new XElement("Banking",
                    new XAttribute("balance", Math.Max(0, _balance)),
                    new XAttribute("loan", Math.Max(0, _loan)),
                    new XAttribute("invested", Math.Max(0, _invested)),
                    new XAttribute("atmToday", Math.Max(0, _atmWithdrawnToday)),
                    new XAttribute("daily", _lastDailyStamp),
                    new XAttribute("weekly", _lastWeeklyStamp));
            }
            catch { return new XElement("Banking"); }
        }

        /// <summary>
        /// Zeroes every value first, so a null element or any missing attribute leaves that value
        /// at 0. A malformed attribute throws and is caught, and the fields read before it keep
        /// their loaded values.
        /// </summary>
        public static void Load(XElement el)
        {
            _balance = 0; _loan = 0; _invested = 0; _atmWithdrawnToday = 0; _lastDailyStamp = 0; _lastWeeklyStamp = 0;
            if (el == null) return;
            try
            {
                _balance = Math.Max(0, (int?)el.Attribute("balance") ?? 0);
                _loan = Math.Max(0, (int?)el.Attribute("loan") ?? 0);
                _invested = Math.Max(0, (int?)el.Attribute("invested") ?? 0);
                _atmWithdrawnToday = Math.Max(0, (int?)el.Attribute("atmToday") ?? 0);
                _lastDailyStamp = (int?)el.Attribute("daily") ?? 0;
                _lastWeeklyStamp = (int?)el.Attribute("weekly") ?? 0;
            }
            catch { }
        }

        /// <summary>
        /// Stamps are set to today so the next ProcessCalendar applies no catch-up. Clearing _dirty
        /// means this reset is saved only when a later change or the main save writes it.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                _balance = 0; _loan = 0; _invested = 0; _atmWithdrawnToday = 0;
                _lastDailyStamp = TodayStamp();
                _lastWeeklyStamp = _lastDailyStamp / 7;
                _dirty = false;
                CloseMenu();
            }
            catch { }
        }

        /// <summary>
        /// Resetting _lastPersistAtMs skips the save throttle, so the next OnTick pass saves the
        /// cleared loan at once.
        /// </summary>
        public static void ClearLoanDebt()
        {
            try
            {
                _loan = 0;
                _dirty = true;
                _lastPersistAtMs = 0;
                CloseMenu();
            }
            catch { }
        }

        public static void Reset()
        {
            try { CloseMenu(); } catch { }
        }

        private static void Marker(Vector3 p, int r, int g, int b)
        {
            try { World.DrawMarker(MarkerType.VerticalCylinder, new Vector3(p.X, p.Y, p.Z - 0.95f), Vector3.Zero, Vector3.Zero, new Vector3(0.75f, 0.75f, 0.6f), Color.FromArgb(155, r, g, b)); }
            catch { }
        }

        private static void ShowHelp(string s)
        {
            try
            {
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, false, -1);
            }
            catch { }
        }

        private static bool Pressed()
        {
            try { return RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.Context); }
            catch { return false; }
        }

        /// <summary>
        /// Places the menu horizontally from the screen aspect, limited to at most 16:9. At 16:9 x
        /// is 1080 times 1.778 (1920) minus 431 minus 25, which is 1464; at 4:3 it is 1440 minus
        /// 456, which is 984. A wider screen uses the 16:9 value.
        /// </summary>
        private static Point MenuOffset()
        {
            try
            {
                float aspect = 16f / 9f;
                try
                {
                    Size res = GTA.UI.Screen.Resolution;
                    if (res.Width > 0 && res.Height > 0) aspect = (float)res.Width / (float)res.Height;
                }
                catch { }
                float designAspect = aspect < 16f / 9f ? aspect : 16f / 9f;
                int x = (int)(1080f * designAspect - 431f - 25f);
                return new Point(Math.Max(0, x), 0);
            }
            catch { return new Point(0, 0); }
        }
    }
}
