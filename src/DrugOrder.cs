using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// An order placed with Hector. Quantities are ounces per drug key; the bill is the ounces
    /// times Hector's unit price. Paying takes cash first and puts the rest on credit (debt) as far
    /// as Hector's credit line allows; picking up moves the grams into the player's carry.
    /// </summary>
    public class DrugOrder
    {
        public Dictionary<string, int> Quantities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public bool Placed;
        public bool Paid;
        public bool pickedUp;
        /// <summary>Game time the placed order is ready at Hector's.</summary>
        public int ReadyAt;

        public int Bill
        {
            get
            {
                int sum = 0;
                foreach (var kv in Quantities.Where(kv => kv.Value > 0))
                    sum += kv.Value * LSL.GetDealerUnitPrice(kv.Key);
                return sum;
            }
        }

        public int TotalGrams { get { return Quantities.Values.Where(v => v > 0).Sum() * 28; } }

        public bool IsEmpty { get { return !Quantities.Any(kv => kv.Value > 0); } }

        /// <summary>
        /// Splits a bill into cash and credit: cash covers what it can, the rest goes on credit if
        /// it fits in the credit left. False when it doesn't fit (nothing is split then).
        /// </summary>
        public static bool SplitPayment(int bill, int cash, int creditLeft, out int fromCash, out int onCredit)
        {
            fromCash = Math.Max(0, Math.Min(cash, bill));
            onCredit = bill - fromCash;
            if (onCredit > Math.Max(0, creditLeft)) { fromCash = 0; onCredit = 0; return false; }
            return true;
        }

        public bool PayBill()
        {
            if (Paid) return true;
            int bill = Bill;
            if (bill <= 0) return false;
            int fromCash, onCredit;
            if (!SplitPayment(bill, Game.Player.Money, LSL.DealerCreditLeft(), out fromCash, out onCredit)) return false;
            Game.Player.Money -= fromCash;
            LSL.dealer1Money += fromCash;
            LSL.dealer1Debt += onCredit;
            LsFunctions.Dealer1AddRep(LsFunctions.MoneyToRep(fromCash, false));
            Paid = true;
            UI.Notify("~g~Hector paid:~s~ $" + LsFunctions.IntToMoney(fromCash) + " cash" +
                (onCredit > 0 ? ", ~o~$" + LsFunctions.IntToMoney(onCredit) + " on credit~s~ (debt $" + LsFunctions.IntToMoney(LSL.dealer1Debt) + ")" : "") + ".");
            LSL.RefreshPayDebtText();
            LsFunctions.SaveDealer();
            return true;
        }

        /// <summary>
        /// Hands the paid order over at p: everything must fit in the pockets and gym bag, else
        /// the order stays waiting.
        /// </summary>
        public void PickupDrugsAt(Vector3 p)
        {
            if (!Paid) { UI.Notify("~o~Hector:~s~ pay first."); return; }
            try
            {
                if (Game.Player.Character.Position.DistanceTo(p) > 15f) { UI.Notify("~o~Hector:~s~ come to the pickup spot."); return; }
            }
            catch { }
            int need = TotalGrams;
            int room = LSL.AvailableDrugCarryCapacityGrams();
            if (need > room)
            {
                UI.Notify("~o~Pickup:~s~ you can't carry it all (" + need + "g, room for " + room + "g). Stash some first.");
                return;
            }
            List<string> parts = new List<string>();
            foreach (var kv in Quantities.Where(kv => kv.Value > 0))
            {
                int pocket, bag, overflow;
                LSL.TryAddPlayerDrugCarry(kv.Key, kv.Value * 28, out pocket, out bag, out overflow);
                parts.Add(kv.Value + " oz " + kv.Key);
            }
            pickedUp = true;
            UI.Notify("~g~Picked up:~s~ " + string.Join(", ", parts) + ".");
            LSL.PersistRaldaLiaSave();
        }

        /// <summary>Hector puts an unpaid order back on the shelf; the selection stays for a new order.</summary>
        public void PutBackDrugs()
        {
            if (Paid) return;
            Placed = false;
            ReadyAt = 0;
            UI.Notify("~o~Hector:~s~ order cancelled, product back on the shelf.");
        }

        public void ResetOrder()
        {
            foreach (string k in Quantities.Keys.ToList()) Quantities[k] = 0;
            Placed = false;
            Paid = false;
            pickedUp = false;
            ReadyAt = 0;
        }
    }
}
