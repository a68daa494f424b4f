/*
 * Tracks recurring bills (rent, phone, streaming, vehicle insurance, gun permit) on an in-game day
 * counter, charging the player's cash when each falls due and carrying unpaid amounts as a balance
 * with a miss count. OnTick runs at most every five seconds: it syncs the bill list with settings,
 * charges every bill whose due day has passed, then settles any carried balance in full once cash
 * covers it. Missed rent escalates to collections and then to house eviction plus a warrant, and
 * settling rent reverses both. Changes set a dirty flag that OnTick turns into a throttled save,
 * and Save/Load round-trip all bill and eviction state through XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GTA;

namespace RaldaLia
{
    // Recurring household obligations that create law pressure when unpaid.
    internal static class OtbBills
    {
        /// <summary>
        /// Master switch read from the ini; when false, OnTick and the permit-stop check do
        /// nothing, though listing and paying still work.
        /// </summary>
        public static bool Enabled = true;
        private enum BillKind { Rent, Phone, Streaming, Insurance, GunPermit }
        /// <summary>
        /// Read-only snapshot handed out by GetUnpaid; KindKey holds the enum name, which
        /// TryPayUnpaid parses back to find the bill.
        /// </summary>
        public sealed class UnpaidBill
        {
            public string KindKey = "";
            public string Label = "";
            public int Amount = 0;
            public int MissedPayments = 0;
            public bool IsCollections = false;
        }

        private const int TICK_MS = 5000;
        /// <summary>
        /// 240000 ms is four minutes between gun-permit stops.
        /// </summary>
        private const int PERMIT_STOP_COOLDOWN_MS = 240000;
        /// <summary>
        /// Minimum spacing between saves triggered by OnTick; TryPayUnpaid and ClearOutstandingDebt
        /// adjust the same timestamp.
        /// </summary>
        private const int PERSIST_THROTTLE_MS = 5000;

        private sealed class BillState
        {
            public BillKind Kind;
            /// <summary>
            /// Charge per period; MissedPayments counts consecutive misses and is reset by any
            /// successful payment, while Balance accumulates every missed Amount.
            /// </summary>
            public int Amount;
            public int PeriodDays;
            /// <summary>
            /// A TodayStamp value; zero or less is treated as unset and replaced by EnsureBill with
            /// today plus one period.
            /// </summary>
            public int NextDueDay;
            public int MissedPayments;
            public int Balance;
        }

        /// <summary>
        /// EnsureBill only adds a kind when Find has none, and Find, DropBill and IsCurrent all act
        /// on the first entry of a kind.
        /// </summary>
        private static readonly List<BillState> _bills = new List<BillState>();
        /// <summary>
        /// Houses taken away by rent escalation; saved with the bills, and emptied and reapplied
        /// whenever rent is settled.
        /// </summary>
        private static readonly HashSet<int> _evictedHouseIds = new HashSet<int>();
        private static int _lastTickAtMs;
        /// <summary>
        /// Zero means no stop has fired yet, so the first eligible check passes.
        /// </summary>
        private static int _lastPermitPretextStopAtMs;
        /// <summary>
        /// Defaults until LoadFromIni overwrites them; EnsureDefaults copies the current values
        /// onto existing bills on each pass.
        /// </summary>
        private static int _rentAmount = 1800;
        private static int _phoneAmount = 120;
        private static int _streamingAmount = 45;
        private static int _insuranceAmount = 650;
        private static int _gunPermitAmount = 850;
        private static bool _rentEnabled = true;
        private static bool _phoneEnabled = true;
        private static bool _streamingEnabled = true;
        private static bool _insuranceEnabled = true;
        private static bool _gunPermitEnabled = true;
        private static bool _dirty;
        /// <summary>
        /// Zero lets the next dirty OnTick pass save without waiting for the throttle.
        /// </summary>
        private static int _lastPersistAtMs;

        public static bool HasValidGunPermit
        {
            // False when the permit bill is disabled, because EnsureDefaults drops it and Find
            // then returns null; IsCurrent returns true if it throws.
            get { return IsCurrent(BillKind.GunPermit); }
        }

        public static bool HasVehicleInsurance
        {
            get
            {
                // With the auto-insurance system on, the insurance bill is dropped, so coverage
                // comes from that system or the vehicle registry instead.
                if (OtbAutoInsurance.Enabled)
                    return OtbAutoInsurance.IsCovered || OtbVehicleRegistry.CurrentVehicleHasCoveredPolicy();
                return IsCurrent(BillKind.Insurance);
            }
        }

        public static void LoadFromIni(ScriptSettings ini)
        {
            // Each key is read in its own try, so a bad value keeps the previous setting rather
            // than aborting the rest; amounts are clamped to zero or more.
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("OTB_BILLS", "ENABLED", true); } catch { }
            try { _rentAmount = Math.Max(0, ini.GetValue<int>("OTB_BILLS", "RENT_AMOUNT", 1800)); } catch { }
            try { _phoneAmount = Math.Max(0, ini.GetValue<int>("OTB_BILLS", "PHONE_AMOUNT", 120)); } catch { }
            try { _streamingAmount = Math.Max(0, ini.GetValue<int>("OTB_BILLS", "STREAMING_AMOUNT", 45)); } catch { }
            try { _insuranceAmount = Math.Max(0, ini.GetValue<int>("OTB_BILLS", "INSURANCE_AMOUNT", 650)); } catch { }
            try { _gunPermitAmount = Math.Max(0, ini.GetValue<int>("OTB_BILLS", "GUN_PERMIT_AMOUNT", 850)); } catch { }
            try { _rentEnabled = ini.GetValue<bool>("OTB_BILLS", "RENT_ENABLED", true); } catch { }
            try { _phoneEnabled = ini.GetValue<bool>("OTB_BILLS", "PHONE_ENABLED", true); } catch { }
            try { _streamingEnabled = ini.GetValue<bool>("OTB_BILLS", "STREAMING_ENABLED", true); } catch { }
            try { _insuranceEnabled = ini.GetValue<bool>("OTB_BILLS", "INSURANCE_ENABLED", true); } catch { }
            try { _gunPermitEnabled = ini.GetValue<bool>("OTB_BILLS", "GUN_PERMIT_ENABLED", true); } catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Environment.TickCount wraps to negative after about 24.8 days; the subtraction
                // still gives the right elapsed time across the wrap. A first tick always runs
                // because a last tick time of 0 skips the elapsed check.
                if (_lastTickAtMs != 0 && (now - _lastTickAtMs) < TICK_MS) return;
                _lastTickAtMs = now;

                // All due-day comparisons use TodayStamp units, not real days.
                int today = TodayStamp();
                EnsureDefaults(today);
                bool changed = false;
                foreach (BillState bill in _bills)
                {
                    int guard = 0;
                    // Catches up missed periods, capped at 12 per bill per pass; a phone bill due
                    // at 100 with today at 200 is charged 12 times, moving its due day to 184, and
                    // the rest follow on the next pass.
                    while (bill.NextDueDay <= today && guard++ < 12)
                    {
                        ProcessDueBill(bill);
                        // Math.Max keeps the due day advancing even if a period of zero slipped
                        // in, so the loop cannot spin in place.
                        bill.NextDueDay += Math.Max(1, bill.PeriodDays);
                        changed = true;
                    }

                    // Runs after the due charges, so a carried balance is paid off as soon as cash
                    // covers all of it.
                    if (TrySettlePastDue(bill))
                        changed = true;
                }

                if (changed)
                    _dirty = true;

                if (_dirty && (_lastPersistAtMs == 0 || (now - _lastPersistAtMs) >= PERSIST_THROTTLE_MS))
                {
                    _lastPersistAtMs = now;
                    // The flag is cleared before saving, so a save that throws is not retried
                    // until something else changes.
                    _dirty = false;
                    try { LSL.PersistRaldaLiaSave(); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Bills.tick.ex", ex.Message); } catch { }
            }
        }

        // Keep one cooldown gate so permit stops never repeat constantly.
        public static bool ShouldFireGunPermitPretextStop(Ped player, int nowMs)
        {
            try
            {
                if (!Enabled || HasValidGunPermit) return false;
                // Uses the caller's clock; subtraction keeps the comparison right across a
                // TickCount wrap.
                if (_lastPermitPretextStopAtMs != 0 && (nowMs - _lastPermitPretextStopAtMs) < PERMIT_STOP_COOLDOWN_MS) return false;
                if (player == null || !player.Exists()) return false;
                // Only a player holding a weapon other than bare fists qualifies.
                if (player.Weapons == null || player.Weapons.Current == null
                    || player.Weapons.Current.Hash == WeaponHash.Unarmed) return false;

                string zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? "";
                // The zone label must contain "vinewood hills" in any letter case.
                if (zone.IndexOf("vinewood hills", StringComparison.OrdinalIgnoreCase) < 0) return false;

                // The cooldown starts only when a stop is approved, so rejected checks never delay
                // the next one.
                _lastPermitPretextStopAtMs = nowMs;
                return true;
            }
            catch { return false; }
        }

        public static List<UnpaidBill> GetUnpaid()
        {
            List<UnpaidBill> list = new List<UnpaidBill>();
            try
            {
                EnsureDefaults(TodayStamp());
                foreach (BillState b in _bills)
                {
                    // Only bills with a carried balance are listed; a bill paid on time after
                    // earlier misses still shows until that balance is settled.
                    if (b == null || b.Balance <= 0) continue;
                    // Rent at two or more consecutive misses is reported as collections, matching
                    // the point where EscalateRent warns.
                    bool collections = b.Kind == BillKind.Rent && b.MissedPayments >= 2;
                    string label = Pretty(b.Kind);
                    if (collections) label = "rent collections";
                    list.Add(new UnpaidBill
                    {
                        KindKey = b.Kind.ToString(),
                        Label = label,
                        Amount = Math.Max(0, b.Balance),
                        MissedPayments = Math.Max(0, b.MissedPayments),
                        IsCollections = collections
                    });
                }
            }
            catch { }
            return list;
        }

        public static bool TryPayUnpaid(string kindKey)
        {
            try
            {
                if (string.IsNullOrEmpty(kindKey)) return false;
                BillKind kind;
                // Enum.TryParse is case-sensitive here, so KindKey from GetUnpaid matches exactly.
                if (!Enum.TryParse(kindKey, out kind)) return false;

                EnsureDefaults(TodayStamp());
                BillState b = Find(kind);
                if (b == null || b.Balance <= 0) return false;

                int money = 0;
                try { money = Game.Player.Money; } catch { }
                // Payment is all-or-nothing; partial cash leaves the balance untouched.
                if (money < b.Balance) return false;

                int amount = b.Balance;
                // If the cash change throws, the balance is kept so the bill is not cleared
                // without being charged.
                try { Game.Player.Money = money - amount; } catch { return false; }

                b.Balance = 0;
                b.MissedPayments = 0;
                _dirty = true;
                // Saving now and stamping the time means OnTick's throttle counts from this save;
                // _dirty stays set, so OnTick saves again once the throttle passes.
                _lastPersistAtMs = Environment.TickCount;
                try { LSL.PersistRaldaLiaSave(); } catch { }

                // Settling rent also withdraws the collections warrants and gives back evicted
                // houses.
                if (b.Kind == BillKind.Rent)
                {
                    try { OtbWarrantSystem.ClearWarrantsByReason("Rent collections"); } catch { }
                    ReleaseEvictions();
                }

                try { UI.Notify("~g~Bill paid:~s~ " + Pretty(b.Kind) + " $" + amount.ToString("N0") + "."); } catch { }
                try { OtbCrashTrail.Log("Bills.payManual", "kind=" + b.Kind + " amount=" + amount); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Bills.payManual.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Zeroes every balance and miss count without touching cash or due days, then lifts rent
        /// consequences.
        /// </summary>
        public static void ClearOutstandingDebt()
        {
            try
            {
                EnsureDefaults(TodayStamp());
                foreach (BillState b in _bills)
                {
                    if (b == null) continue;
                    b.Balance = 0;
                    b.MissedPayments = 0;
                }
                try { OtbWarrantSystem.ClearWarrantsByReason("Rent collections"); } catch { }
                try { ReleaseEvictions(); } catch { }
                _dirty = true;
                // Resetting the timestamp makes the next OnTick pass save immediately.
                _lastPersistAtMs = 0;
            }
            catch { }
        }

        /// <summary>
        /// Reapplies stored eviction ids once the house handler exists; Load only fills the set and
        /// does not apply it.
        /// </summary>
        public static void OnHouseHandlerReady()
        {
            try
            {
                var hh = LSL.HouseHandler;
                if (hh != null) hh.ApplyEvictions(_evictedHouseIds, false);
            }
            catch { }
        }

        public static XElement Save()
        {
            try
            {
                EnsureDefaults(TodayStamp());
                XElement x = new XElement("Bills");
                foreach (BillState b in _bills)
                {
                    // Each bill is one B element whose attribute names Load reads back.
                    x.Add(new XElement("B",
                        new XAttribute("kind", b.Kind),
                        new XAttribute("amount", b.Amount),
                        new XAttribute("period", b.PeriodDays),
                        new XAttribute("next", b.NextDueDay),
                        new XAttribute("missed", b.MissedPayments),
                        new XAttribute("balance", b.Balance)));
                }
                foreach (int id in _evictedHouseIds)
                    x.Add(new XElement("EvictedHouse", new XAttribute("id", id)));
                return x;
            }
            catch
            {
                // An empty element loads as fresh default bills with no evictions.
                return new XElement("Bills");
            }
        }

        public static void Load(XElement el)
        {
            // Clearing first means a null or empty element resets everything to defaults.
            _bills.Clear();
            _evictedHouseIds.Clear();
            if (el != null)
            {
                try
                {
                    foreach (XElement node in el.Elements("B"))
                    {
                        BillKind kind;
                        // Unknown kind names are skipped; missing numbers fall back to zero, and a
                        // zero due day is later reset to a full period from today.
                        if (!Enum.TryParse((string)node.Attribute("kind") ?? "", out kind)) continue;
                        _bills.Add(new BillState
                        {
                            Kind = kind,
                            Amount = Math.Max(0, (int?)node.Attribute("amount") ?? 0),
                            PeriodDays = Math.Max(1, (int?)node.Attribute("period") ?? 1),
                            NextDueDay = (int?)node.Attribute("next") ?? 0,
                            MissedPayments = Math.Max(0, (int?)node.Attribute("missed") ?? 0),
                            Balance = Math.Max(0, (int?)node.Attribute("balance") ?? 0)
                        });
                    }
                    foreach (XElement eh in el.Elements("EvictedHouse"))
                    {
                        // A missing id becomes -1 and is dropped.
                        int id = (int?)eh.Attribute("id") ?? -1;
                        if (id >= 0) _evictedHouseIds.Add(id);
                    }
                }
                catch { }
            }
            // Adds kinds absent from the save, drops disabled ones and overwrites saved amounts
            // and periods with current settings.
            EnsureDefaults(TodayStamp());
        }

        public static void Wipe()
        {
            try
            {
                _bills.Clear();
                _evictedHouseIds.Clear();
                _lastTickAtMs = 0;
                _lastPermitPretextStopAtMs = 0;
                _dirty = false;
                _lastPersistAtMs = 0;
                try
                {
                    var hh = LSL.HouseHandler;
                    // Applying the now-empty set releases any houses held by earlier evictions.
                    if (hh != null) hh.ApplyEvictions(_evictedHouseIds, false);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Periods are fixed here: rent 30 days, phone and streaming 7, insurance and gun permit
        /// 14; dropping a kind discards its balance and misses.
        /// </summary>
        private static void EnsureDefaults(int today)
        {
            if (_rentEnabled) EnsureBill(BillKind.Rent, _rentAmount, 30, today); else DropBill(BillKind.Rent);
            if (_phoneEnabled) EnsureBill(BillKind.Phone, _phoneAmount, 7, today); else DropBill(BillKind.Phone);
            if (_streamingEnabled) EnsureBill(BillKind.Streaming, _streamingAmount, 7, today); else DropBill(BillKind.Streaming);
            // Vehicle insurance is handled by OtbAutoInsurance when that is enabled.
            if (_insuranceEnabled && !OtbAutoInsurance.Enabled) EnsureBill(BillKind.Insurance, _insuranceAmount, 14, today);
            else DropBill(BillKind.Insurance);
            if (_gunPermitEnabled) EnsureBill(BillKind.GunPermit, _gunPermitAmount, 14, today);
            else DropBill(BillKind.GunPermit);
        }

        private static void DropBill(BillKind kind)
        {
            try
            {
                BillState existing = Find(kind);
                if (existing != null) _bills.Remove(existing);
            }
            catch { }
        }

        /// <summary>
        /// A new bill is first due one full period from today, so enabling a kind never charges at
        /// once; existing bills keep their due day.
        /// </summary>
        private static void EnsureBill(BillKind kind, int amount, int periodDays, int today)
        {
            BillState existing = Find(kind);
            if (existing == null)
            {
                _bills.Add(new BillState { Kind = kind, Amount = amount, PeriodDays = periodDays, NextDueDay = today + periodDays });
                return;
            }
            existing.Amount = amount;
            existing.PeriodDays = periodDays;
            if (existing.NextDueDay <= 0) existing.NextDueDay = today + periodDays;
        }

        /// <summary>
        /// Charges the full Amount when cash covers it; otherwise adds Amount to Balance and counts
        /// a miss, so three missed 1800 rents leave a 5400 balance.
        /// </summary>
        private static void ProcessDueBill(BillState bill)
        {
            try
            {
                int money = 0;
                try { money = Game.Player.Money; } catch { }
                if (money >= bill.Amount)
                {
                    // If setting cash throws, the bill is neither marked paid nor missed, though
                    // OnTick still moves its due day on.
                    try { Game.Player.Money = money - bill.Amount; } catch { return; }
                    // Only the miss count resets; any older Balance stays until TrySettlePastDue
                    // or a manual payment clears it.
                    bill.MissedPayments = 0;
                    try { UI.Notify("~g~Bill paid:~s~ " + Pretty(bill.Kind) + " $" + bill.Amount + "."); } catch { }
                    try { OtbCrashTrail.Log("Bills.paid", "kind=" + bill.Kind + " amount=" + bill.Amount); } catch { }
                    return;
                }

                bill.MissedPayments++;
                bill.Balance += bill.Amount;
                try { UI.Notify("~r~Bill past due:~s~ " + Pretty(bill.Kind) + " $" + bill.Amount + ". Balance $" + bill.Balance + "."); } catch { }
                try { OtbCrashTrail.Log("Bills.missed", "kind=" + bill.Kind + " missed=" + bill.MissedPayments + " balance=" + bill.Balance); } catch { }

                if (bill.Kind == BillKind.Rent)
                    EscalateRent(bill);
            }
            catch { }
        }

        private static bool TrySettlePastDue(BillState bill)
        {
            if (bill == null || bill.Balance <= 0) return false;
            try
            {
                // Reading cash is not wrapped on its own, so a failure here ends in the outer
                // catch and reports no change.
                int money = Game.Player.Money;
                if (money < bill.Balance) return false;
                Game.Player.Money = money - bill.Balance;
                int paid = bill.Balance;
                bill.Balance = 0;
                bill.MissedPayments = 0;
                try { UI.Notify("~g~Past due cleared:~s~ " + Pretty(bill.Kind) + " $" + paid + "."); } catch { }
                try { OtbCrashTrail.Log("Bills.collectionsPaid", "kind=" + bill.Kind + " amount=" + paid); } catch { }
                if (bill.Kind == BillKind.Rent)
                {
                    try { OtbWarrantSystem.ClearWarrantsByReason("Rent collections"); } catch { }
                    ReleaseEvictions();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Two misses only warn; every miss from the third on evicts houses and adds a warrant
        /// worth at least 2500, so a 5400 balance gives 5400 and a 1500 balance gives 2500.
        /// </summary>
        private static void EscalateRent(BillState rent)
        {
            try
            {
                if (rent.MissedPayments == 2)
                {
                    try { UI.Notify("~r~~h~RENT COLLECTIONS~h~~s~ Property access is at risk."); } catch { }
                    try { OtbCrashTrail.Log("Bills.rent.collections", "balance=" + rent.Balance); } catch { }
                }
                if (rent.MissedPayments >= 3)
                {
                    EvictPurchasedHouses();
                    try { OtbWarrantSystem.AddCollectionsWarrant("Rent collections", Math.Max(2500, rent.Balance)); } catch { }
                }
            }
            catch { }
        }

        private static void EvictPurchasedHouses()
        {
            try
            {
                var hh = LSL.HouseHandler;
                // Records whatever ids the handler reports as evicted; a missing handler or null
                // result leaves the set as it was.
                var removed = hh == null ? null : hh.EvictPurchasedHouses();
                if (removed == null) return;
                foreach (int id in removed)
                    _evictedHouseIds.Add(id);
                // The notice is shown only when at least one house was actually removed.
                if (removed.Count > 0)
                {
                    try { UI.Notify("~r~~h~EVICTION FILED~h~~s~ Stash house access is locked."); } catch { }
                    try { OtbCrashTrail.Log("Bills.rent.evicted", "houses=" + removed.Count); } catch { }
                }
            }
            catch { }
        }

        private static void ReleaseEvictions()
        {
            try
            {
                // Nothing happens, not even the notice, when no house is held.
                if (_evictedHouseIds.Count == 0) return;
                _evictedHouseIds.Clear();
                var hh = LSL.HouseHandler;
                // Applying the emptied set tells the house handler to restore access.
                if (hh != null) hh.ApplyEvictions(_evictedHouseIds, false);
                try { UI.Notify("~g~Rent collections cleared.~s~ Property access restored."); } catch { }
            }
            catch { }
        }

        private static bool IsCurrent(BillKind kind)
        {
            try
            {
                EnsureDefaults(TodayStamp());
                BillState b = Find(kind);
                // Current means the bill exists, owes nothing and has no consecutive misses.
                return b != null && b.Balance == 0 && b.MissedPayments == 0;
            }
            catch { return true; }
        }

        private static BillState Find(BillKind kind)
        {
            return _bills.FirstOrDefault(x => x.Kind == kind);
        }

        private static string Pretty(BillKind kind)
        {
            switch (kind)
            {
                case BillKind.GunPermit: return "gun permit";
                case BillKind.Insurance: return "vehicle insurance";
                case BillKind.Streaming: return "streaming";
                case BillKind.Phone: return "phone";
                // Rent falls to the default branch.
                default: return "rent";
            }
        }

        private static int TodayStamp()
        {
            try
            {
                int year = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_YEAR);
                int month = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_MONTH);
                int day = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_DAY_OF_MONTH);
                // Each month counts as 31 days and each year as 372 (12 times 31), so stamps rise
                // with the date but jump at short month ends: day 30 of a 30-day month to day 1 of
                // the next adds 2, not 1.
                return year * 372 + month * 31 + day;
            }
            catch { return 0; }
        }
    }
}
