/*
 * Runs the drug-dealing game inside the main class. InitDealing builds the catalog, areas,
 * Hector's spot and the stash and drive-by handlers, then loads saved state and builds Hector's
 * menu; it must run before TickDealing. TickDealing ticks Hector, customers, stash houses, stash
 * car, drive-bys, investigations and hotkeys, each in its own try so that one failing does not
 * stop the others. Slower work is gated on game time: area decay every 10 s, and dealing status,
 * gym bag, workers and the rival dealer every second. PlayerInventory is the shared carry in grams
 * that orders fill and that customers, workers and police searches read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// The drug-dealing state of the main class: the drug catalog and the player's carry, Hector
    /// (dealer 1) with his order menu, debt and rep, the areas and their street customers, the
    /// stash houses and stash car, rival drive-bys, trap-house workers and drug investigations.
    /// </summary>
    public partial class LSL
    {
        // ---------------- catalog and carry ----------------
        public static List<DrugInfo> DrugCatalog = new List<DrugInfo>();
        /// <summary>
        /// Case-insensitive lookup from drug key to catalog entry; BuildCatalog replaces it.
        /// </summary>
        public static Dictionary<string, DrugInfo> DrugsByKey = new Dictionary<string, DrugInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>[DRUGS] KEY=true/false, changed live by the drug toggle menu.</summary>
        public static Dictionary<string, bool> DrugEnabledByIni = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Grams carried per drug key (pockets and gym bag together).</summary>
        public static Dictionary<string, int> PlayerInventory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 112 g is 4 oz and 896 g is 32 oz at 28 g an ounce, so the player can carry 1008 g in
        /// all.
        /// </summary>
        public static int PocketCapacityGrams = 112;
        public static int GymBagCapacityGrams = 896;

        // ---------------- Hector ----------------
        public static string DealerMenuName = "Hector";
        /// <summary>
        /// The default ped model, replaced when OnTheBlock_Dealers.xml gives a model.
        /// </summary>
        public static PedHash DealerPedHash = (PedHash)(uint)Game.GenerateHash("g_m_m_mexboss_01");
        /// <summary>
        /// These three are saved under dealer1. Rep sets both the ounce discount and the size of
        /// the credit line, debt eats into that credit line, and money is what the player has paid
        /// Hector.
        /// </summary>
        public static int dealer1Debt;
        public static int dealer1Money;
        public static double dealer1Rep;
        /// <summary>
        /// The single order being built, placed, paid and picked up; ResetOrder empties it after a
        /// pickup.
        /// </summary>
        public static DrugOrder NewOrder = new DrugOrder();
        public static UIMenuItem payDebt;
        /// <summary>
        /// Credit line at zero rep, before the rep bonus in DealerCreditLeft.
        /// </summary>
        public static int CreditBase = 2000;
        /// <summary>
        /// Selecting a drug row past this many ounces wraps that row back to 0.
        /// </summary>
        public static int MaxOrderOunces = 10;
        /// <summary>
        /// Delay between placing an order and Hector having it ready.
        /// </summary>
        public static int OrderReadySeconds = 30;
        private static Vector3 _dealerPos;
        private static float _dealerHeading;
        private static Ped _dealerPed;
        private static Blip _dealerBlip;
        /// <summary>
        /// Makes sure the ready text goes out only once per placed order; it resets while no order
        /// is placed.
        /// </summary>
        private static bool _orderReadyTexted;
        private static UIMenu _dealerMenu;
        private static UIMenuItem _placeOrder;
        private static UIMenuItem _cancelOrder;
        /// <summary>
        /// Drug key to its order row, used to find the row a selection hit and to refresh each
        /// row's text.
        /// </summary>
        private static readonly Dictionary<string, UIMenuItem> _orderRows = new Dictionary<string, UIMenuItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The reverse direction for lab rows: menu row to the lab key passed to
        /// PremiumProduction.TryBuy.
        /// </summary>
        private static readonly Dictionary<UIMenuItem, string> _labRows = new Dictionary<UIMenuItem, string>();
        private static UIMenuItem _smugglingRun;

        // ---------------- areas, customers, the rest ----------------
        public static List<Area> areas = new List<Area>();
        /// <summary>
        /// -1 means the player is outside every area; customers, worker hiring and dealing status
        /// all check for it.
        /// </summary>
        public static int areaIndex = -1;
        public static AreaDealer aDealer;
        public static List<Customer> customers = new List<Customer>();
        public static StashHouseHandler HouseHandler;
        public static StashVehicle pStashVehicle;
        public static DriveByHandler driveByHandler;
        public static bool isDealing;
        public static bool DrugInvestigationActive;
        public static int MaxCustomers = 2;
        /// <summary>
        /// Base seconds between customer checks, shortened by the area's reputation in
        /// TickCustomers.
        /// </summary>
        public static int CustomerIntervalSeconds = 25;
        public static int WorkerFee = 500;
        /// <summary>
        /// Game time of the next customer check; it is pushed forward even when the spawn roll
        /// fails.
        /// </summary>
        private static int _nextCustomerAt;
        private static int _lastSlowTick;
        private static int _lastAreaDecay;
        /// <summary>
        /// Last seen key states, so F2 and F8 act once per press and not on every tick while held.
        /// </summary>
        private static bool _f2Held, _f8Held;
        /// <summary>
        /// Each worker ped with the name of the area he was hired in; his stock and drug are kept
        /// by ped handle in the two dictionaries below.
        /// </summary>
        private static readonly List<KeyValuePair<Ped, string>> _workers = new List<KeyValuePair<Ped, string>>();
        private static readonly Dictionary<int, int> _workerStock = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> _workerDrug = new Dictionary<int, string>();
        private static int _nextWorkerSaleAt;
        private static Prop _gymBag;
        /// <summary>
        /// Unarmed doubles as "nothing to restore" in RemoveGymBag.
        /// </summary>
        private static WeaponHash _weaponBeforeBag = WeaponHash.Unarmed;
        private static readonly List<Ped> _investigators = new List<Ped>();
        private static Vehicle _investigatorCar;
        private static int _investigationUntil;
        private static bool _investigatorsArrived;

        // =====================================================================
        // start-up, tick, save
        // =====================================================================

        static void InitDealing()
        {
            ScriptSettings ini = iniSettings;
            // All four are zeroed so the first customer check can happen at once, while decay and
            // the one-second work wait until game time passes their gaps.
            _nextCustomerAt = _lastSlowTick = _lastAreaDecay = _nextWorkerSaleAt = 0; // timers of this session's game clock
            // The catalog must exist before the toggles, the inventory entries and the area drug
            // slots, all of which loop over it.
            BuildCatalog();
            foreach (DrugInfo d in DrugCatalog)
            {
                // The five core drugs default to on and the rest to off unless the INI says
                // otherwise, e.g. FENTANYL=true under [DRUGS] turns Fentanyl on.
                bool core = d.Key == "Weed" || d.Key == "Crack" || d.Key == "Cocaine" || d.Key == "Meth" || d.Key == "Heroin";
                DrugEnabledByIni[d.Key] = ini.GetValue<bool>("DRUGS", d.Key.ToUpperInvariant(), core);
                // Every catalog drug gets an inventory entry, so later lookups find 0 instead of
                // nothing; an entry already there is kept.
                if (!PlayerInventory.ContainsKey(d.Key)) PlayerInventory[d.Key] = 0;
            }

            areas = LsFunctions.BuildAreas();
            foreach (Area a in areas)
                foreach (DrugInfo d in DrugCatalog) a.Drugs.Add(new AreaDrug(d.Key));
            LsFunctions.LoadSpawns(DataFile("OnTheBlock_Spawns.xml"));
            LoadDealer(DataFile("OnTheBlock_Dealers.xml"));
            // The stash handlers must exist before LoadDealing, which calls their Load methods.
            HouseHandler = new StashHouseHandler(DataFile("OnTheBlock_StashHouses.xml"));
            pStashVehicle = new StashVehicle();
            driveByHandler = new DriveByHandler(DataFile("OnTheBlock_Vehicles.xml"), DataFile("OnTheBlock_Weapons.xml"));

            // Without a save, debt, rep, inventory and area values stay at their defaults.
            LoadDealing(RaldaLiaSave != null ? RaldaLiaSave.Root : null);
            // Built after loading so the first row prices already use the loaded rep.
            BuildDealerMenu();
        }

        /// <summary>Prices: Hector's per ounce, the street's per gram.</summary>
        private static void BuildCatalog()
        {
            // Ecstasy and Oxy are the only entries created with supportsOunces false.
            DrugCatalog = new List<DrugInfo>
            {
                new DrugInfo("Weed", "Weed", 240, 15, true),
                new DrugInfo("Crack", "Crack", 700, 40, true),
                new DrugInfo("Cocaine", "Cocaine", 900, 50, true),
                new DrugInfo("Meth", "Meth", 600, 35, true),
                new DrugInfo("Heroin", "Heroin", 1000, 55, true),
                new DrugInfo("Fentanyl", "Fentanyl", 1200, 65, true),
                new DrugInfo("Ecstasy", "Ecstasy", 500, 30, false),
                new DrugInfo("Oxy", "Oxy", 800, 45, false),
            };
            // A fresh dictionary is built so keys left over from an earlier catalog disappear.
            DrugsByKey = new Dictionary<string, DrugInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (DrugInfo d in DrugCatalog) DrugsByKey[d.Key] = d;
        }

        /// <summary>OnTheBlock_Dealers.xml: the first &lt;Dealer name model x y z heading/&gt; is Hector.</summary>
        private static void LoadDealer(string path)
        {
            // Default spot, kept when the file is missing or has no Dealer element.
            _dealerPos = new Vector3(85f, -1960f, 20.75f);
            try
            {
                if (!File.Exists(path)) return;
                XElement d = XDocument.Load(path).Root.Elements("Dealer").FirstOrDefault();
                if (d == null) return;
                // A Dealer without a name attribute keeps the current menu name.
                DealerMenuName = (string)d.Attribute("name") ?? DealerMenuName;
                string model = (string)d.Attribute("model");
                if (!string.IsNullOrEmpty(model)) DealerPedHash = (PedHash)(uint)Game.GenerateHash(model);
                _dealerPos = LsFunctions.ReadPos(d);
                _dealerHeading = LsFunctions.ReadFloat(d, "heading");
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("dealing.dealers.ex", ex.Message); } catch { } }
        }

        private static void LoadDealing(XElement root)
        {
            if (root == null) return;
            XElement d1 = root.Element("dealer1");
            if (d1 != null)
            {
                // Missing elements fall back to zero through the nullable casts.
                dealer1Debt = (int?)d1.Element("debt") ?? 0;
                dealer1Money = (int?)d1.Element("money") ?? 0;
                dealer1Rep = (double?)d1.Element("rep") ?? 0.0;
            }
            XElement inv = root.Element("DealingInventory");
            if (inv != null)
                foreach (XElement e in inv.Elements("Drug"))
                {
                    string key;
                    // Keys go through TryResolveDrugKey, so a display name or a different case
                    // maps to the catalog key; unknown drugs are dropped and negative grams become
                    // 0.
                    if (TryResolveDrugKey((string)e.Attribute("key"), out key)) PlayerInventory[key] = Math.Max(0, (int?)e.Attribute("grams") ?? 0);
                }
            XElement ar = root.Element("Areas");
            if (ar != null)
                foreach (XElement e in ar.Elements("Area"))
                {
                    // Saved areas are matched by name; names no longer built are skipped.
                    Area a = LsFunctions.GetAreaFromString((string)e.Attribute("name"));
                    if (a == null) continue;
                    a.Reputation = LsFunctions.ReadFloat(e, "rep");
                    a.Heat = LsFunctions.ReadFloat(e, "heat");
                    // Territory goes through SetTerritoryControl and so is clamped to 0-1; the
                    // other values are taken as saved.
                    a.SetTerritoryControl(LsFunctions.ReadFloat(e, "territory"));
                    a.GangPresance = LsFunctions.ReadFloat(e, "gang");
                    a.RivalPressure = LsFunctions.ReadFloat(e, "pressure");
                }
            HouseHandler.Load(root.Element("StashHouses"));
            pStashVehicle.Load(root.Element("StashVehicle"));
        }

        static void SaveDealing(XElement root)
        {
            // Element and attribute names mirror LoadDealing, so the two must change together.
            root.Add(new XElement("dealer1",
                new XElement("debt", dealer1Debt), new XElement("money", dealer1Money), new XElement("rep", dealer1Rep)));
            XElement inv = new XElement("DealingInventory");
            // Only positive amounts are written; InitDealing recreates the zero entries on the
            // next load.
            foreach (var kv in PlayerInventory.Where(kv => kv.Value > 0))
                inv.Add(new XElement("Drug", new XAttribute("key", kv.Key), new XAttribute("grams", kv.Value)));
            root.Add(inv);
            XElement ar = new XElement("Areas");
            foreach (Area a in areas)
                ar.Add(new XElement("Area", new XAttribute("name", a.Name), new XAttribute("rep", a.Reputation),
                    new XAttribute("heat", a.Heat), new XAttribute("territory", a.TerritoryControl),
                    new XAttribute("gang", a.GangPresance), new XAttribute("pressure", a.RivalPressure)));
            root.Add(ar);
            if (HouseHandler != null) root.Add(HouseHandler.Save());
            // The stash car is written only when one has been set.
            if (pStashVehicle != null && pStashVehicle.HasSavedStashVehicle) root.Add(pStashVehicle.Save());
        }

        static void UpdateAreaIndex()
        {
            // Gets -1 when the player's position is in no area.
            areaIndex = LsFunctions.AreaIndexAt(playerPos);
        }

        static void TickDealing()
        {
            Ped pc = player != null ? player.Character : null;
            // Without a live player character none of the dealing work runs.
            if (pc == null || !pc.Exists()) return;
            int now = Game.GameTime;

            // Each subsystem has its own try; most failures are logged under their own key, while
            // drive-by and key errors are swallowed.
            try { TickDealer(pc, now); } catch (Exception ex) { try { OtbCrashTrail.Log("dealing.dealer.tick", ex.Message); } catch { } }
            try { TickCustomers(pc, now); } catch (Exception ex) { try { OtbCrashTrail.Log("dealing.customers.tick", ex.Message); } catch { } }
            try { HouseHandler.Tick(); } catch (Exception ex) { try { OtbCrashTrail.Log("dealing.houses.tick", ex.Message); } catch { } }
            try { pStashVehicle.Tick(); } catch (Exception ex) { try { OtbCrashTrail.Log("dealing.stashcar.tick", ex.Message); } catch { } }
            try { driveByHandler.Tick(); } catch { }
            try { TickInvestigation(pc, now); } catch (Exception ex) { try { OtbCrashTrail.Log("dealing.investigation.tick", ex.Message); } catch { } }
            try { TickKeys(pc); } catch { }

            // Every 10 s of game time each area decays, so heat drops by 6 a minute.
            if (now - _lastAreaDecay > 10000)
            {
                _lastAreaDecay = now;
                foreach (Area a in areas) a.Decay();
            }
            if (now - _lastSlowTick > 1000)
            {
                _lastSlowTick = now;
                // The player counts as dealing only alive, inside an area and carrying product;
                // this gates customer spawning.
                isDealing = !pc.IsDead && areaIndex >= 0 && TotalDrugsCarried() > 0;
                try { UpdateGymBag(pc); } catch { }
                try { TickWorkers(now); } catch (Exception ex) { try { OtbCrashTrail.Log("dealing.workers.tick", ex.Message); } catch { } }
                try { TickAreaDealer(pc); } catch { }
            }
        }

        private static void TickKeys(Ped pc)
        {
            bool f2 = Game.IsKeyPressed(Keys.F2);
            // Acts only on the tick the key goes down.
            if (f2 && !_f2Held)
            {
                Vehicle v = pc.CurrentVehicle;
                if (v == null || !v.Exists()) UI.Notify("~o~Stash car:~s~ get in the car you want to use first.");
                else
                {
                    // Switching to another car first removes the old stash car.
                    if (pStashVehicle.drugCar != null && pStashVehicle.drugCar.Exists() && pStashVehicle.drugCar.Handle != v.Handle) pStashVehicle.RemoveOldCar();
                    pStashVehicle.VehicleSave(v);
                    UI.Notify("~g~This car is now your stash car.~s~ Press E at the trunk to stash product.");
                }
            }
            _f2Held = f2;
            bool f8 = Game.IsKeyPressed(Keys.F8);
            if (f8 && !_f8Held) TryRecruitNearbyWorker();
            _f8Held = f8;
        }

        // =====================================================================
        // catalog and carry
        // =====================================================================

        public static bool IsDrugEnabledByIni(string key)
        {
            bool on;
            // Null, unknown or unset keys all count as disabled.
            return key != null && DrugEnabledByIni.TryGetValue(key, out on) && on;
        }

        /// <summary>Maps a key or display name (any case) to the catalog key.</summary>
        public static bool TryResolveDrugKey(string raw, out string key)
        {
            key = null;
            if (string.IsNullOrEmpty(raw)) return false;
            string r = raw.Trim();
            // Lets the short name Coke resolve to Cocaine.
            if (string.Equals(r, "Coke", StringComparison.OrdinalIgnoreCase)) r = "Cocaine"; // [SMUGGLING_RUN] DRUG=Coke
            DrugInfo d;
            // The catalog key is tried first, then the display names, both ignoring case.
            if (DrugsByKey.TryGetValue(r, out d)) { key = d.Key; return true; }
            d = DrugCatalog.FirstOrDefault(x => string.Equals(x.DisplayName, r, StringComparison.OrdinalIgnoreCase));
            if (d == null) return false;
            key = d.Key;
            return true;
        }

        public static int GetPlayerInventoryAmount(string key)
        {
            string k; int g;
            // An unknown drug reads as 0 grams.
            return TryResolveDrugKey(key, out k) && PlayerInventory.TryGetValue(k, out g) ? g : 0;
        }

        /// <summary>Sets the grams carried of one drug (not below zero); false for a drug not in the catalog.</summary>
        public static bool TrySetPlayerInventoryAmount(string key, int grams)
        {
            string k;
            if (!TryResolveDrugKey(key, out k)) return false;
            PlayerInventory[k] = Math.Max(0, grams);
            return true;
        }

        public static bool TryGetInventoryEntry(string name, out string key, out int grams)
        {
            grams = 0;
            if (!TryResolveDrugKey(name, out key)) return false;
            // A known drug without an inventory entry still returns true, with grams left at 0.
            PlayerInventory.TryGetValue(key, out grams);
            return true;
        }

        public static int TotalDrugsCarried()
        {
            return PlayerInventory.Values.Where(v => v > 0).Sum();
        }

        public static int AvailableDrugCarryCapacityGrams()
        {
            // With the default caps the total is 1008 g, so carrying 200 g leaves 808 g; never
            // below 0.
            return Math.Max(0, PocketCapacityGrams + GymBagCapacityGrams - TotalDrugsCarried());
        }

        /// <summary>
        /// How grams split over the free pocket room, then the free gym-bag room; what is left
        /// over does not fit.
        /// </summary>
        public static void SplitCarry(int grams, int carried, int pocketCap, int bagCap, out int pocket, out int bag, out int overflow)
        {
            // Worked example with the default caps: carrying 100 g and adding 50 g gives pocket
            // room 12 and bag room 896, so 12 g pocket, 38 g bag, 0 overflow. Carrying 1000 g
            // leaves bag room 896 - 888 = 8.
            grams = Math.Max(0, grams);
            int pocketRoom = Math.Max(0, pocketCap - carried);
            int bagRoom = Math.Max(0, bagCap - Math.Max(0, carried - pocketCap));
            pocket = Math.Min(grams, pocketRoom);
            bag = Math.Min(grams - pocket, bagRoom);
            overflow = grams - pocket - bag;
        }

        /// <summary>Adds what fits to the carry; false when nothing could be added.</summary>
        public static bool TryAddPlayerDrugCarry(string key, int grams, out int pocket, out int bag, out int overflow)
        {
            string k;
            // An unknown drug adds nothing and reports every gram as overflow.
            if (!TryResolveDrugKey(key, out k)) { pocket = 0; bag = 0; overflow = Math.Max(0, grams); return false; }
            SplitCarry(grams, TotalDrugsCarried(), PocketCapacityGrams, GymBagCapacityGrams, out pocket, out bag, out overflow);
            int cur; PlayerInventory.TryGetValue(k, out cur);
            // Only what fits is added; the overflow is just reported back. PickupDrugsAt checks
            // the room first, so it has no overflow there.
            PlayerInventory[k] = cur + pocket + bag;
            return pocket + bag > 0;
        }

        /// <summary>Takes every drug off the player and puts the gym bag away, restoring the weapon held before it.</summary>
        public static void ClearPlayerDrugCarry(bool restoreWeapon = false)
        {
            foreach (string k in PlayerInventory.Keys.ToList()) PlayerInventory[k] = 0;
            RemoveGymBag(restoreWeapon);
        }

        /// <summary>Over pocket capacity the product goes in a gym bag carried in the right hand.</summary>
        private static void UpdateGymBag(Ped pc)
        {
            // The bag is needed only above the pocket cap, on foot and alive; getting into a
            // vehicle removes it and restores the weapon.
            bool need = TotalDrugsCarried() > PocketCapacityGrams && !pc.IsInVehicle() && !pc.IsDead;
            if (need && (_gymBag == null || !_gymBag.Exists()))
            {
                Model m = new Model("prop_cs_heist_bag_02");
                // If the model doesn't load in 500 ms, the next one-second tick tries again.
                if (!m.Request(500)) return;
                // The weapon in hand is remembered so RemoveGymBag can hand it back.
                try { _weaponBeforeBag = pc.Weapons.Current.Hash; } catch { }
                pc.Weapons.Select(WeaponHash.Unarmed);
                _gymBag = World.CreateProp(m, pc.Position, false, false);
                m.MarkAsNoLongerNeeded();
                if (_gymBag == null) return;
                int bone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, pc, 57005);
                Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, _gymBag, pc, bone, 0.3f, 0f, 0f, 0f, 270f, 60f, true, true, false, true, 1, true);
            }
            else if (!need && _gymBag != null) RemoveGymBag(true);
        }

        private static void RemoveGymBag(bool restoreWeapon)
        {
            try { if (_gymBag != null && _gymBag.Exists()) _gymBag.Delete(); } catch { }
            _gymBag = null;
            // Only a remembered weapon is reselected, and the memory is cleared either way.
            if (restoreWeapon && _weaponBeforeBag != WeaponHash.Unarmed)
                try { Game.Player.Character.Weapons.Select(_weaponBeforeBag); } catch { }
            _weaponBeforeBag = WeaponHash.Unarmed;
        }

        // =====================================================================
        // Hector: the order menu, pickup, debt
        // =====================================================================

        /// <summary>Hector's price for an ounce: 8 % off from 300 rep, 15 % off from 1000 rep.</summary>
        public static int GetDealerUnitPrice(string key)
        {
            string k; DrugInfo d;
            if (!TryResolveDrugKey(key, out k) || !DrugsByKey.TryGetValue(k, out d)) return 0;
            // Example: Cocaine at 900 costs 828 from rep 300 (8 % off) and 765 from rep 1000 (15 %
            // off). An unknown drug costs 0.
            double off = dealer1Rep >= 1000 ? 0.15 : dealer1Rep >= 300 ? 0.08 : 0.0;
            return (int)Math.Round(d.DealerPriceNormal * (1.0 - off));
        }

        /// <summary>Credit Hector still extends: CREDIT_BASE plus $10 per rep point, less the debt.</summary>
        public static int DealerCreditLeft()
        {
            // The rep bonus stops at 48000 (rep 4800). Example: rep 150 and debt 1000 give 2000 +
            // 1500 - 1000 = 2500 credit left; it never goes below 0.
            int limit = CreditBase + (int)Math.Min(48000.0, dealer1Rep * 10.0);
            return Math.Max(0, limit - dealer1Debt);
        }

        public static void RefreshPayDebtText()
        {
            if (payDebt != null) payDebt.Text = "Pay Debt $" + LsFunctions.IntToMoney(dealer1Debt);
        }

        private static void BuildDealerMenu()
        {
            // Without a menu pool no menu is built, and OpenDealerMenu then does nothing.
            if (LsMenuPool == null) return;
            _dealerMenu = new UIMenu(DealerMenuName, "ORDER PRODUCT", RightMenuOffset());
            TrySetBanner(_dealerMenu, "banner_ontheblock.png");
            LsMenuPool.Add(_dealerMenu);
            _orderRows.Clear();
            // One row per catalog drug, registered in _orderRows for selection and refresh.
            foreach (DrugInfo d in DrugCatalog)
            {
                UIMenuItem it = new UIMenuItem(d.DisplayName, "Select to add an ounce (up to " + MaxOrderOunces + ").");
                _orderRows[d.Key] = it;
                _dealerMenu.AddItem(it);
            }
            _placeOrder = new UIMenuItem("Place Order $0", "Hector gets it ready; pay and pick it up with him.");
            _cancelOrder = new UIMenuItem("Clear Order", "Start the order over.");
            payDebt = new UIMenuItem("Pay Debt $0", "Pay Hector what you owe, as far as your cash goes.");
            _dealerMenu.AddItem(_placeOrder);
            _dealerMenu.AddItem(_cancelOrder);
            _dealerMenu.AddItem(payDebt);
            // Premium: buying a production lab and the smuggling run (refused without a licence).
            _labRows.Clear();
            // One purchase row per lab in the premium catalog, registered in _labRows.
            foreach (PremiumProduction.FacilitySpec f in PremiumProduction.Catalog)
            {
                UIMenuItem it = new UIMenuItem("Buy " + f.DisplayName, "A lab that makes product around the clock.");
                it.SetRightLabel("$" + LsFunctions.IntToMoney(f.BuyCost));
                _labRows[it] = f.Key;
                _dealerMenu.AddItem(it);
            }
            _smugglingRun = new UIMenuItem("Smuggling Run", "Pick up " + PremiumCaribbean.UnitsPerTrip + "g " + PremiumCaribbean.DrugKey + " off the coast.");
            // The right label shows the whole run's cost, price per unit times units per trip.
            _smugglingRun.SetRightLabel("$" + LsFunctions.IntToMoney(PremiumCaribbean.WholesalePricePerUnit * PremiumCaribbean.UnitsPerTrip));
            _dealerMenu.AddItem(_smugglingRun);
            _dealerMenu.OnItemSelect += OnDealerMenuSelect;
            RefreshPlaceOrderText();
        }

        private static void OnDealerMenuSelect(UIMenu sender, UIMenuItem item, int index)
        {
            // The fixed rows are checked first, then lab rows and the smuggling run; anything else
            // is treated as a drug row.
            if (item == _placeOrder) PlaceOrder();
            else if (item == _cancelOrder)
            {
                // A paid order can't be cleared; it can only be picked up.
                if (NewOrder.Paid) { UI.Notify("~o~Hector:~s~ that order is paid. Pick it up."); return; }
                // A placed but unpaid order goes back on the shelf, any lab pickup is cancelled,
                // and all quantities go to 0.
                if (NewOrder.Placed) NewOrder.PutBackDrugs();
                try { PremiumProduction.CancelHectorLabPickup(true); } catch { }
                NewOrder.ResetOrder();
            }
            else if (item == payDebt) PayDebtFromMenu();
            else if (_labRows.ContainsKey(item))
            {
                if (!IsPremium) { PremiumLicense.NotifyLockedOnce("Production labs"); return; }
                // The menu closes only when the purchase goes through.
                if (PremiumProduction.TryBuy(_labRows[item])) _dealerMenu.Visible = false;
            }
            else if (item == _smugglingRun)
            {
                if (!IsPremium) { PremiumLicense.NotifyLockedOnce("Smuggling run"); return; }
                int cost = PremiumCaribbean.WholesalePricePerUnit * PremiumCaribbean.UnitsPerTrip;
                // Cash is checked here before the run starts; credit doesn't count for it.
                if (Game.Player.Money < cost) { UI.Notify("~r~Smuggling run:~s~ you need $" + LsFunctions.IntToMoney(cost) + " for the supplier."); return; }
                if (PremiumCaribbean.TryStartRun()) _dealerMenu.Visible = false;
            }
            else
            {
                // Quantities are locked once the order is placed.
                if (NewOrder.Placed) { UI.Notify("~o~Hector:~s~ your order is already in."); return; }
                foreach (var kv in _orderRows)
                {
                    if (kv.Value != item) continue;
                    int q; NewOrder.Quantities.TryGetValue(kv.Key, out q);
                    // Each selection adds an ounce, and past the cap it wraps: 9 goes to 10, 10
                    // goes to 0.
                    NewOrder.Quantities[kv.Key] = q >= MaxOrderOunces ? 0 : q + 1;
                }
            }
            // Runs after every selection so row texts and the order total stay current.
            RefreshPlaceOrderText();
        }

        public static void RefreshPlaceOrderText()
        {
            foreach (var kv in _orderRows)
            {
                int q; NewOrder.Quantities.TryGetValue(kv.Key, out q);
                // Disabled drugs show "off" and can't be selected; a quantity picked before is
                // kept until PlaceOrder clears it.
                bool on = IsDrugEnabledByIni(kv.Key);
                kv.Value.Text = DrugsByKey[kv.Key].DisplayName + ": " + q + " oz";
                kv.Value.SetRightLabel(on ? "$" + LsFunctions.IntToMoney(GetDealerUnitPrice(kv.Key)) + "/oz" : "off");
                kv.Value.Enabled = on;
            }
            // The order row has three states: building (total), placed unpaid (total), or paid and
            // waiting for pickup.
            if (_placeOrder != null)
                _placeOrder.Text = NewOrder.Placed ? (NewOrder.Paid ? "Order Paid - pick it up" : "Order Placed $" + LsFunctions.IntToMoney(NewOrder.Bill))
                    : "Place Order $" + LsFunctions.IntToMoney(NewOrder.Bill);
            RefreshPayDebtText();
        }

        private static void PlaceOrder()
        {
            if (NewOrder.Placed) { UI.Notify("~o~Hector:~s~ your order is already in."); return; }
            // Drugs switched off since they were selected are dropped from the order before the
            // checks.
            foreach (string k in NewOrder.Quantities.Keys.ToList())
                if (!IsDrugEnabledByIni(k)) NewOrder.Quantities[k] = 0;
            if (NewOrder.IsEmpty) { UI.Notify("~o~Hector:~s~ pick what you want first."); return; }
            int bill = NewOrder.Bill;
            // Cash plus credit must cover the bill when the order is placed; PayBill checks again
            // at pickup, since both can change meanwhile. Example: 3 oz Cocaine is 2700, and 500
            // cash with 2000 credit is refused.
            if (bill > Game.Player.Money + DealerCreditLeft())
            {
                UI.Notify("~r~Hector:~s~ $" + LsFunctions.IntToMoney(bill) + " is more than your cash and credit.");
                return;
            }
            NewOrder.Placed = true;
            _dealerMenu.Visible = false;
            bool lab = false;
            // When a lab pickup takes the order over, no ready time or text is set, so
            // TickDealer's ready prompt never fires for it.
            try { lab = PremiumProduction.TryStartHectorLabPickup(NewOrder); } catch { }
            if (lab) return;
            NewOrder.ReadyAt = Game.GameTime + OrderReadySeconds * 1000;
            LsFunctions.TextMsg(DealerMenuName, "Order", "Got it. $" + LsFunctions.IntToMoney(bill) + ". Give me " + OrderReadySeconds + " seconds, then come see me.");
        }

        private static void PayDebtFromMenu()
        {
            if (dealer1Debt <= 0) { UI.Notify("~g~Hector:~s~ you don't owe me anything."); return; }
            // Pays as much of the debt as the cash allows, so partial payments are accepted.
            int pay = Math.Min(dealer1Debt, Game.Player.Money);
            if (pay <= 0) { UI.Notify("~r~Hector:~s~ come back with cash."); return; }
            Game.Player.Money -= pay;
            dealer1Debt -= pay;
            dealer1Money += pay;
            LsFunctions.Dealer1AddRep(LsFunctions.MoneyToRep(pay, true));
            LsFunctions.TextMsg(DealerMenuName, "Work", dealer1Debt == 0 ? "Debt paid off. We straight." : "Got $" + LsFunctions.IntToMoney(pay) + ". You still owe $" + LsFunctions.IntToMoney(dealer1Debt) + ".");
            LsFunctions.SaveDealer();
        }

        /// <summary>Opens Hector's order menu.</summary>
        public static void OpenDealerMenu()
        {
            // The menu may not exist when there was no menu pool at start-up.
            if (_dealerMenu == null) return;
            RefreshPlaceOrderText();
            _dealerMenu.Visible = true;
        }

        /// <summary>Hector stands at his spot while the player is near; E talks to him or collects a ready order.</summary>
        private static void TickDealer(Ped pc, int now)
        {
            float dist = pc.Position.DistanceTo(_dealerPos);
            // The blip is made once and made again if it stops existing while blips are enabled.
            if (EnableBlips && (_dealerBlip == null || !_dealerBlip.Exists()))
            {
                _dealerBlip = World.CreateBlip(_dealerPos);
                _dealerBlip.Sprite = (BlipSprite)140; // weed leaf
                _dealerBlip.Color = BlipColor.Green;
                _dealerBlip.Name = DealerMenuName;
                _dealerBlip.IsShortRange = true;
            }
            // Hector is spawned within 120 m and deleted beyond 200 m; the gap between the two
            // stops him from being spawned and deleted over and over at one distance.
            if (dist < 120f && (_dealerPed == null || !_dealerPed.Exists()))
            {
                Model m = new Model(DealerPedHash);
                if (m.Request(1000))
                {
                    // A model that fails to load is retried on the next tick.
                    _dealerPed = World.CreatePed(m, _dealerPos, _dealerHeading);
                    m.MarkAsNoLongerNeeded();
                    if (_dealerPed != null)
                    {
                        _dealerPed.IsPersistent = true;
                        _dealerPed.BlockPermanentEvents = true;
                        _dealerPed.RelationshipGroup = CustomerRel;
                        _dealerPed.Task.StandStill(-1);
                    }
                }
            }
            else if (dist > 200f && _dealerPed != null)
            {
                try { if (_dealerPed.Exists()) _dealerPed.Delete(); } catch { }
                _dealerPed = null;
            }
            if (NewOrder.Placed && NewOrder.ReadyAt > 0 && now >= NewOrder.ReadyAt && !_orderReadyTexted)
            {
                _orderReadyTexted = true;
                LsFunctions.TextMsg(DealerMenuName, "Order", "Your order is ready. Come through.");
            }
            // Clearing the flag once no order is placed lets the next order get its own ready
            // text.
            if (!NewOrder.Placed) _orderReadyTexted = false;
            // Blip, ped and ready text are handled at any distance; the prompts need the player on
            // foot within 2.5 m with no menu open.
            if (dist > 2.5f || pc.IsInVehicle() || (LsMenuPool != null && LsMenuPool.IsAnyMenuOpen())) return;
            bool ready = NewOrder.Placed && NewOrder.ReadyAt > 0 && now >= NewOrder.ReadyAt;
            if (ready)
            {
                LsFunctions.DisplayHelpText(NewOrder.Paid ? "Press ~INPUT_CONTEXT~ to pick up your order."
                    : "Press ~INPUT_CONTEXT~ to pay $" + LsFunctions.IntToMoney(NewOrder.Bill) + " and pick up your order.");
                // PayBill returns at once for a paid order, so a pickup refused for distance or
                // room leaves the order paid and the next press only retries the pickup.
                if (!GameCompat.IsControlJustPressed(2, GTA.Control.Context)) return;
                if (!NewOrder.PayBill()) { UI.Notify("~r~Hector:~s~ you don't have enough cash/credit for this order."); return; }
                NewOrder.PickupDrugsAt(_dealerPos);
                if (NewOrder.pickedUp)
                {
                    LsFunctions.TextMsg(DealerMenuName, "Order", "Pickup complete. Move smart.");
                    // The order is cleared only after the goods actually moved into the carry.
                    NewOrder.ResetOrder();
                    RefreshPlaceOrderText();
                }
                return;
            }
            LsFunctions.DisplayHelpText(NewOrder.Placed ? "Hector is getting your order ready." : "Press ~INPUT_CONTEXT~ to talk to " + DealerMenuName + ".");
            // While an order is placed but not ready, the menu doesn't open.
            if (!NewOrder.Placed && GameCompat.IsControlJustPressed(2, GTA.Control.Context)) OpenDealerMenu();
        }

        // =====================================================================
        // customers
        // =====================================================================

        /// <summary>True when the ped belongs to the dealing game: a customer, drive-by crew, a cop of an investigation, and with workers/dealers also those.</summary>
        public static bool CheckIfPedUsed(Ped p, bool workers, bool dealers)
        {
            if (p == null) return false;
            int h = p.Handle;
            // Peds are compared by handle; customers, drive-by crews and investigators always
            // count, while workers and dealers count only when asked for.
            if (customers.Any(c => c.Ped != null && c.Ped.Handle == h)) return true;
            if (driveByHandler != null && driveByHandler.IsCrew(p)) return true;
            if (_investigators.Any(c => c != null && c.Handle == h)) return true;
            if (workers && _workers.Any(w => w.Key != null && w.Key.Handle == h)) return true;
            if (dealers && ((_dealerPed != null && _dealerPed.Handle == h) || (aDealer != null && aDealer.dPed != null && aDealer.dPed.Handle == h))) return true;
            return false;
        }

        public static void RemoveCustomer(Customer c)
        {
            if (c == null) return;
            // Besides dismissing the ped, any area slot still pointing at him is freed so that
            // drug can get a new customer.
            c.Dismiss();
            customers.Remove(c);
            foreach (Area a in areas)
                foreach (AreaDrug d in a.Drugs)
                    if (d.Customer != null && c.Ped != null && d.Customer.Handle == c.Ped.Handle) d.Customer = null;
        }

        private static void TickCustomers(Ped pc, int now)
        {
            Customer nearest = null;
            float nearestDist = float.MaxValue;
            // Loops over a copy because RemoveCustomer changes the list.
            foreach (Customer c in customers.ToList())
            {
                if (c.Ped == null || !c.Ped.Exists() || c.Ped.IsDead) { RemoveCustomer(c); continue; }
                float d = c.Ped.Position.DistanceTo(pc.Position);
                // A customer gives up beyond 100 m or after 120 s of game time.
                if (d > 100f || now - c.SpawnedAt > 120000)
                {
                    UI.Notify("~o~Customer~s~ got tired of waiting.");
                    RemoveCustomer(c);
                    continue;
                }
                // The walk-to task is given again every 4 s while the customer is farther than 2.5
                // m, so he keeps following a moving player.
                if (d > 2.5f && now - c.LastTaskAt > 4000)
                {
                    c.LastTaskAt = now;
                    Function.Call(Hash.TASK_GO_TO_ENTITY, c.Ped, pc, -1, 1.5f, 1.0f, 0, 0);
                }
                if (d < nearestDist) { nearest = c; nearestDist = d; }
            }
            // Only the nearest customer is offered a sale, and only within 2.5 m with no menu
            // open.
            if (nearest != null && nearestDist <= 2.5f && !(LsMenuPool != null && LsMenuPool.IsAnyMenuOpen()))
            {
                LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to sell " + nearest.amount + "g " + nearest.Drug.Name + " for $" +
                    LsFunctions.IntToMoney(nearest.ProjectedEconomy != null ? nearest.ProjectedEconomy.FinalPrice : 0) + ".");
                if (GameCompat.IsControlJustPressed(2, GTA.Control.Context)) LsFunctions.MakeStreetSale(nearest, pc.IsInVehicle());
            }

            // A new customer needs dealing status, a valid area, a free customer place and the
            // timer run out.
            if (!isDealing || areaIndex < 0 || areaIndex >= areas.Count || customers.Count >= MaxCustomers || now < _nextCustomerAt) return;
            Area area = areas[areaIndex];
            // Reputation shortens the gap by up to 15 s: with the base 25 s, rep 100 gives 20 s
            // and rep 300 or more gives 10 s. The 8 s floor applies only with a base below 23.
            _nextCustomerAt = now + Math.Max(8, CustomerIntervalSeconds - (int)Math.Min(15f, area.Reputation / 20f)) * 1000;
            // Heat lowers the spawn chance: 70 % at heat 0, 50 % at heat 400, 20 % at heat 1000.
            if (LSL.rnd.NextDouble() > 0.7 - area.Heat / 2000.0) return;
            TrySpawnCustomer(pc, area);
        }

        private static void TrySpawnCustomer(Ped pc, Area area)
        {
            // A slot is usable only when it has no customer yet, its drug is enabled and the
            // player carries some of it.
            List<AreaDrug> slots = area.Drugs.Where(s => s.Customer == null && IsDrugEnabledByIni(s.Key) && GetPlayerInventoryAmount(s.Key) > 0).ToList();
            if (slots.Count == 0) return;
            AreaDrug slot = slots[rnd.Next(slots.Count)];
            Ped ped = null;
            bool spawned = false;
            try
            {
                // A ped already on the street between 8 and 45 m away is preferred, as long as he
                // isn't a cop, in a vehicle, or already used by the dealing game.
                List<Ped> cands = World.GetNearbyPeds(pc, 45f).Where(p => p != null && p.Exists() && !p.IsDead && p.IsHuman && !p.IsPlayer
                    && !p.IsInVehicle() && !LsFunctions.IsPolice(p) && !CheckIfPedUsed(p, true, true) && p.Position.DistanceTo(pc.Position) > 8f).ToList();
                if (cands.Count > 0) ped = cands[rnd.Next(cands.Count)];
            }
            catch { }
            if (ped == null)
            {
                // Otherwise the first spawn point of the area between 15 and 120 m away is used;
                // with none there, no customer comes.
                Vector3 sp = area.SpawnPoints.Where(p => p.DistanceTo(pc.Position) < 120f && p.DistanceTo(pc.Position) > 15f).DefaultIfEmpty(Vector3.Zero).First();
                if (sp == Vector3.Zero) return;
                ped = World.CreateRandomPed(sp);
                spawned = true;
            }
            if (ped == null || !ped.Exists()) return;
            CustomerArchetype arch = CustomerArchetype.All[rnd.Next(CustomerArchetype.All.Count)];
            int have = GetPlayerInventoryAmount(slot.Key);
            // Random grams between the archetype's min and max inclusive, capped by what the
            // player carries: a Gangster (7-14) facing a player with 5 g asks for 5.
            int grams = Math.Min(have, rnd.Next(arch.MinGrams, arch.MaxGrams + 1));
            // Starts from the base street price; ProjectEconomy works out the final price shown
            // and offered.
            Drug drug = new Drug(slot.Key, DrugsByKey[slot.Key].StreetPricePerG);
            Customer c = new Customer(ped, drug, grams, arch, area) { Spawned = spawned };
            ped.IsPersistent = true;
            ped.BlockPermanentEvents = true;
            ped.RelationshipGroup = CustomerRel;
            Function.Call(Hash.TASK_GO_TO_ENTITY, ped, pc, -1, 1.5f, 1.0f, 0, 0);
            if (EnableBlips) c.Blip = LsFunctions.AddBlip(ped, BlipColor.Green, "Customer", true, false);
            c.ProjectedEconomy = LsFunctions.ProjectEconomy(area, c);
            // The slot stays taken until RemoveCustomer frees it.
            slot.Customer = ped;
            customers.Add(c);
            string badge = "";
            // The regulars badge is optional; an error just leaves it empty.
            try { badge = PremiumCustomerMemory.BadgeText(ped, arch); } catch { }
            UI.Notify("~b~Customer~s~ (" + arch.DisplayName + ")" + badge + " coming for " + grams + "g " + drug.Name + ", $" + LsFunctions.IntToMoney(c.ProjectedEconomy.FinalPrice) + ".");
        }

        // =====================================================================
        // trap-house workers
        // =====================================================================

        /// <summary>
        /// Hires the closest free ped within 6 m as a corner worker for the current area: the fee
        /// is paid, he takes up to an ounce of the drug the player carries most, and every minute
        /// sells a few grams and passes on 75 % of the take.
        /// </summary>
        public static void TryRecruitNearbyWorker()
        {
            Ped pc = Game.Player.Character;
            // The checks run in order, and the fee is charged only after a ped has been found.
            if (areaIndex < 0) { UI.Notify("~o~Worker:~s~ you need to be on a block you deal in."); return; }
            if (_workers.Count >= 3) { UI.Notify("~o~Worker:~s~ you already run three workers."); return; }
            // On an empty carry FirstOrDefault gives a default pair with value 0, which the next
            // check rejects.
            var top = PlayerInventory.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).FirstOrDefault();
            if (top.Value <= 0) { UI.Notify("~o~Worker:~s~ you've got no product to front him."); return; }
            if (Game.Player.Money < WorkerFee) { UI.Notify("~r~Worker:~s~ you need $" + LsFunctions.IntToMoney(WorkerFee) + " to put him on."); return; }
            Ped w = World.GetNearbyPeds(pc, 6f).Where(p => p != null && p.Exists() && !p.IsDead && p.IsHuman && !p.IsPlayer && !p.IsInVehicle()
                && !LsFunctions.IsPolice(p) && !CheckIfPedUsed(p, true, true)).OrderBy(p => p.Position.DistanceTo(pc.Position)).FirstOrDefault();
            if (w == null) { UI.Notify("~o~Worker:~s~ nobody close enough to recruit."); return; }
            Game.Player.Money -= WorkerFee;
            // Up to 28 g is fronted and taken out of the carry at once.
            int front = Math.Min(28, top.Value);
            PlayerInventory[top.Key] = top.Value - front;
            w.IsPersistent = true;
            w.BlockPermanentEvents = true;
            // Put into the player's relationship group, so he stands with the player.
            w.RelationshipGroup = playerRelationship;
            w.Task.ClearAll();
            w.Task.GuardCurrentPosition();
            if (EnableBlips) LsFunctions.AddBlip(w, BlipColor.Blue, "Worker", true, false);
            // The area name is stored, and the area is looked up again by name at each sale.
            string area = areas[areaIndex].Name;
            _workers.Add(new KeyValuePair<Ped, string>(w, area));
            _workerStock[w.Handle] = front;
            _workerDrug[w.Handle] = top.Key;
            UI.Notify("~g~Worker hired~s~ in " + area + " for $" + LsFunctions.IntToMoney(WorkerFee) + ", fronted " + front + "g " + top.Key + ".");
        }

        private static void TickWorkers(int now)
        {
            // One sale round for all workers every 60 s of game time.
            if (_workers.Count == 0 || now < _nextWorkerSaleAt) return;
            _nextWorkerSaleAt = now + 60000;
            foreach (var kv in _workers.ToList())
            {
                Ped w = kv.Key;
                if (w == null || !w.Exists() || w.IsDead)
                {
                    UI.Notify("~r~Your worker in " + kv.Value + " is gone.~s~");
                    _workers.Remove(kv);
                    continue;
                }
                int h = w.Handle;
                int stock = _workerStock[h];
                string key = _workerDrug[h];
                // 3 to 7 grams a round, capped by the stock left.
                int sold = Math.Min(stock, rnd.Next(3, 8));
                Area a = LsFunctions.GetAreaFromString(kv.Value);
                // The player's cut is 75 % of the street price, truncated: 5 g Weed at 15 is 75,
                // so the cut is 56.
                int take = (int)(sold * DrugsByKey[key].StreetPricePerG * 0.75f);
                Game.Player.Money += take;
                _workerStock[h] = stock - sold;
                // Each round adds 0.5 reputation and 2 heat to the area, with heat capped at 1000.
                if (a != null) { a.Reputation += 0.5f; a.Heat = Math.Min(1000f, a.Heat + 2f); }
                UI.Notify("~g~Worker~s~ in " + kv.Value + " sold " + sold + "g " + key + ", your cut $" + LsFunctions.IntToMoney(take) + ".");
                // An empty worker loses his blip, goes back to normal ped behaviour and leaves the
                // list.
                if (_workerStock[h] <= 0)
                {
                    UI.Notify("~o~Your worker in " + kv.Value + " is out of product and walks off.~s~");
                    LsFunctions.DeleteBlip(w);
                    w.BlockPermanentEvents = false;
                    w.MarkAsNoLongerNeeded();
                    _workers.Remove(kv);
                }
            }
        }

        // =====================================================================
        // drug investigation
        // =====================================================================

        /// <summary>
        /// A patrol car comes to question the player. If they search him with product on him he is
        /// wanted; if he runs he is wanted; clean, they let him go.
        /// </summary>
        public static void TriggerDrugInvestigation(string msg)
        {
            // Only one investigation runs at a time.
            if (DrugInvestigationActive) return;
            Ped pc = Game.Player.Character;
            UI.Notify("~r~Police:~s~ " + msg);
            try { OtbLifeDirector.RecordDrugInvestigation(msg, pc.Position); } catch { }
            DrugInvestigationActive = true;
            _investigatorsArrived = false;
            // The investigation gives up after 180 s of game time.
            _investigationUntil = Game.GameTime + 180000;
            Vector3 pos = World.GetNextPositionOnStreet(pc.Position.Around(70f), false);
            Model car = new Model("police");
            Model cop = new Model("s_m_y_cop_01");
            // If a model or the car fails, the investigation stays flagged with no officers, and
            // TickInvestigation ends it on its next tick.
            if (!car.Request(1000) || !cop.Request(1000)) return;
            _investigatorCar = World.CreateVehicle(car, pos, 0f);
            car.MarkAsNoLongerNeeded();
            if (_investigatorCar == null) { cop.MarkAsNoLongerNeeded(); return; }
            _investigatorCar.IsPersistent = true;
            _investigatorCar.IsSirenActive = true;
            // Two officers, driver and passenger, each given a pistol.
            foreach (VehicleSeat s in new[] { VehicleSeat.Driver, VehicleSeat.Passenger })
            {
                Ped p = _investigatorCar.CreatePedOnSeat(s, cop);
                if (p == null) continue;
                p.IsPersistent = true;
                p.BlockPermanentEvents = true;
                Function.Call(Hash.SET_PED_AS_COP, p, true);
                p.Weapons.Give(WeaponHash.Pistol, 60, false, true);
                _investigators.Add(p);
            }
            cop.MarkAsNoLongerNeeded();
            // The driver heads for where the player stood when the investigation began.
            if (_investigators.Count > 0)
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, _investigators[0], _investigatorCar, pc.Position.X, pc.Position.Y, pc.Position.Z, 20f, 0, _investigatorCar.Model.Hash, 786603, 8f, 1f);
        }

        private static void TickInvestigation(Ped pc, int now)
        {
            if (!DrugInvestigationActive) return;
            List<Ped> cops = _investigators.Where(p => p != null && p.Exists() && !p.IsDead).ToList();
            // Losing every officer or running out of time ends it quietly.
            if (cops.Count == 0 || now > _investigationUntil) { EndInvestigation(false); return; }
            float d = cops.Min(p => p.Position.DistanceTo(pc.Position));
            if (!_investigatorsArrived)
            {
                // Within 20 m the officers get out and walk up to the player.
                if (d < 20f)
                {
                    _investigatorsArrived = true;
                    foreach (Ped p in cops) { p.Task.LeaveVehicle(); Function.Call(Hash.TASK_GO_TO_ENTITY, p, pc, -1, 1.5f, 1.0f, 0, 0); }
                    UI.Notify("~b~Police:~s~ stay where you are, we need to ask you some questions.");
                }
                return;
            }
            // After they have arrived, getting more than 80 m from the closest officer counts as
            // running: at least one star, and the officers fight.
            if (d > 80f)
            {
                UI.Notify("~r~You ran from the police.~s~");
                Game.Player.WantedLevel = Math.Max(Game.Player.WantedLevel, 1);
                EndInvestigation(true);
            }
            else if (d < 2.5f)
            {
                // The search happens when an officer is within 2.5 m; any carried product counts.
                if (TotalDrugsCarried() > 0)
                {
                    UI.Notify("~r~Police searched you and found " + TotalDrugsCarried() + "g of product!~s~");
                    // The searching officer and his cruiser go over to the custody flow; the partner is released.
                    Ped officer = cops.OrderBy(p => p.Position.DistanceTo(pc.Position)).First();
                    bool arrested = false;
                    // When the custody flow takes over, the officer and car are taken out of the
                    // investigation so EndInvestigation releases only the partner.
                    try { arrested = OtbPlayerArrestTransport.BeginDrugContrabandArrest(officer, _investigatorCar, TotalDrugsCarried()); } catch { }
                    if (arrested)
                    {
                        _investigators.Remove(officer);
                        _investigatorCar = null;
                        EndInvestigation(false);
                        return;
                    }
                    // Otherwise the player gets at least two stars and the officers fight.
                    Game.Player.WantedLevel = Math.Max(Game.Player.WantedLevel, 2);
                    EndInvestigation(true);
                }
                else
                {
                    UI.Notify("~g~Police searched you and found nothing.~s~ They let you go.");
                    EndInvestigation(false);
                }
            }
        }

        /// <summary>
        /// The rival dealer of an area (adopted by RivalEventManager) is dropped once he is dead, gone,
        /// or left 300 m behind after his area's retaliation has ended; the manager is told whether
        /// he was killed.
        /// </summary>
        private static void TickAreaDealer(Ped pc)
        {
            if (aDealer == null) return;
            Ped d = aDealer.dPed;
            string area = aDealer.Area;
            // A dead dealer counts as killed; a missing one, or one beyond 300 m once his area no
            // longer forces a dealer, counts as gone.
            bool killed = d != null && d.Exists() && d.IsDead;
            bool gone = d == null || !d.Exists() || (!RivalEventManager.ShouldForceDealerSpawn(area) && d.Position.DistanceTo(pc.Position) > 300f);
            if (!killed && !gone) return;
            // Cleared before the manager is told, so the next tick won't handle the same dealer
            // again.
            aDealer = null;
            RivalEventManager.NotifyDealerRemoved(area, killed);
            LsFunctions.RemovePedFromWorld(d, killed);
        }

        private static void EndInvestigation(bool hostile)
        {
            foreach (Ped p in _investigators)
                try
                {
                    if (p == null || !p.Exists()) continue;
                    // Hostile officers attack the player; otherwise they wander off, and either
                    // way they go back to normal ped behaviour.
                    if (hostile) p.Task.Combat(Game.Player.Character);
                    else p.Task.WanderAround();
                    p.BlockPermanentEvents = false;
                    p.MarkAsNoLongerNeeded();
                }
                catch { }
            try { if (_investigatorCar != null && _investigatorCar.Exists()) _investigatorCar.MarkAsNoLongerNeeded(); } catch { }
            // The lists and the flag are cleared so the next trigger can start a new
            // investigation.
            _investigators.Clear();
            _investigatorCar = null;
            DrugInvestigationActive = false;
        }
    }
}
