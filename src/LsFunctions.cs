using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// Helpers of the drug-dealing gameplay: the areas, street sales and their price, blips, help
    /// text, Hector's texts and rep, and small ped/world queries used across the mod.
    /// </summary>
    public static class LsFunctions
    {
        /// <summary>
        /// What a street sale pays. BasePrice is grams times the street price per gram;
        /// DemandMultiplier is the hood demand for the drug; FinalMultiplier also carries the
        /// buyer, the area reputation and the premium bonuses; FinalPrice is what the player gets.
        /// </summary>
        public class SaleEconomy
        {
            public int BasePrice;
            public float DemandMultiplier = 1f;
            public float FinalMultiplier = 1f;
            public int FinalPrice;

            public static SaleEconomy Compute(int grams, int pricePerG, float demandMultiplier, float otherMultiplier)
            {
                SaleEconomy e = new SaleEconomy();
                e.BasePrice = Math.Max(0, grams) * Math.Max(0, pricePerG);
                e.DemandMultiplier = demandMultiplier;
                e.FinalMultiplier = demandMultiplier * otherMultiplier;
                e.FinalPrice = (int)Math.Round(e.BasePrice * e.FinalMultiplier);
                return e;
            }
        }

        // ---------------- areas ----------------

        /// <summary>The fixed dealing areas, each a group of the game's map zones.</summary>
        public static List<Area> BuildAreas()
        {
            return new List<Area>
            {
                new Area("Davis", new Vector3(110f, -1700f, 29f), "DAVIS", "CHAMH"),
                new Area("Strawberry", new Vector3(-20f, -1450f, 30f), "STRAW"),
                new Area("Rancho", new Vector3(450f, -1700f, 29f), "RANCHO"),
                new Area("La Mesa", new Vector3(800f, -1200f, 26f), "LMESA", "CYPRE", "EBURO"),
                new Area("Downtown", new Vector3(200f, -900f, 30f), "DOWNT", "TEXTI", "LEGSQU", "PBOX"),
                new Area("Vespucci", new Vector3(-1150f, -1400f, 5f), "VESP", "VCANA", "BEACH"),
                new Area("Vinewood", new Vector3(300f, 200f, 104f), "VINE", "DTVINE", "WVINE"),
                new Area("Sandy Shores", new Vector3(1850f, 3700f, 33f), "SANDY"),
                new Area("Grapeseed", new Vector3(1700f, 4800f, 42f), "GRAPES"),
                new Area("Paleto Bay", new Vector3(-200f, 6300f, 31f), "PALETO"),
            };
        }

        /// <summary>Index in LSL.areas of the area that holds the zone at pos, or -1.</summary>
        public static int AreaIndexAt(Vector3 pos)
        {
            string zone = "";
            try { zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pos.X, pos.Y, pos.Z) ?? ""; } catch { }
            return AreaIndexForZone(zone);
        }

        public static int AreaIndexForZone(string zone)
        {
            if (string.IsNullOrEmpty(zone) || LSL.areas == null) return -1;
            for (int i = 0; i < LSL.areas.Count; i++)
                if (LSL.areas[i] != null && LSL.areas[i].HasZone(zone)) return i;
            return -1;
        }

        /// <summary>The area named s, or the area that holds the zone code s; null if none.</summary>
        public static Area GetAreaFromString(string s)
        {
            if (string.IsNullOrEmpty(s) || LSL.areas == null) return null;
            Area a = LSL.areas.FirstOrDefault(x => x != null && string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase));
            if (a != null) return a;
            int i = AreaIndexForZone(s);
            return i >= 0 ? LSL.areas[i] : null;
        }

        /// <summary>Centre of the named area (or zone code); Vector3.Zero when unknown.</summary>
        public static Vector3 GetZoneCentroid(string area)
        {
            Area a = GetAreaFromString(area);
            return a != null ? a.Center : Vector3.Zero;
        }

        /// <summary>Reads OnTheBlock_Spawns.xml: &lt;Spawn area="Davis" x="" y="" z=""/&gt; customer spawn points.</summary>
        public static void LoadSpawns(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                foreach (XElement s in XDocument.Load(path).Root.Elements("Spawn"))
                {
                    Area a = GetAreaFromString((string)s.Attribute("area"));
                    if (a != null) a.SpawnPoints.Add(ReadPos(s));
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("dealing.spawns.ex", ex.Message); } catch { } }
        }

        public static Vector3 ReadPos(XElement e)
        {
            return new Vector3(ReadFloat(e, "x"), ReadFloat(e, "y"), ReadFloat(e, "z"));
        }

        public static float ReadFloat(XElement e, string name)
        {
            float v;
            string s = (string)e.Attribute(name);
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        public static void SaveAreaData() { LSL.PersistRaldaLiaSave(); }

        // ---------------- drugs and sales ----------------

        /// <summary>The enabled catalog drugs as street customers ask for them.</summary>
        public static List<Drug> LsDrugs()
        {
            List<Drug> list = new List<Drug>();
            foreach (DrugInfo d in LSL.DrugCatalog)
                if (LSL.IsDrugEnabledByIni(d.Key)) list.Add(new Drug(d.Key, d.StreetPricePerG));
            return list;
        }

        /// <summary>
        /// The price a customer would pay in an area: base street price, times the hood demand
        /// (OtbDrugMarket, on the area name and zone code), the buyer's factor, the area reputation
        /// bonus (up to +25 %) and the premium bonuses (owned turf, supply shortage, fresh cargo,
        /// regular's tip).
        /// </summary>
        public static SaleEconomy ProjectEconomy(Area area, Customer c)
        {
            string key = c.Drug.Name;
            string zonePath = "";
            try
            {
                zonePath = (area != null ? area.Name : "") + "|" +
                    (Function.Call<string>(Hash.GET_NAME_OF_ZONE, c.Ped.Position.X, c.Ped.Position.Y, c.Ped.Position.Z) ?? "");
            }
            catch { zonePath = area != null ? area.Name : ""; }
            float demand = 1f;
            try { demand = OtbDrugMarket.DemandMultiplier(zonePath, key); } catch { }
            float other = c.Archetype != null ? c.Archetype.PriceMultiplier : 1f;
            if (area != null) other *= 1f + Math.Min(0.25f, Math.Max(0f, area.Reputation) / 400f);
            try { other *= PremiumTurfWars.GetSaleMultiplier(area != null ? area.Name : null); } catch { }
            try { other *= PremiumDynamicEvents.GetDrugSalePriceMultiplier(key); } catch { }
            try { string ck; if (LSL.TryResolveDrugKey(PremiumCaribbean.DrugKey, out ck) && string.Equals(ck, key, StringComparison.OrdinalIgnoreCase)) other *= PremiumCaribbean.GetSalePriceMultiplier(); } catch { }
            try { other *= PremiumCustomerMemory.GetTipBonusMultiplier(c.Ped, c.Archetype); } catch { }
            return SaleEconomy.Compute(c.amount, c.Drug.PricePerG, demand, other);
        }

        /// <summary>
        /// Sells the customer's order: the grams leave the inventory, the price goes to the
        /// player's cash, the area gains reputation and heat, and the sale hooks of the other
        /// modules are told. A buyer may still back out; a cop who sees it starts an investigation.
        /// </summary>
        public static void MakeStreetSale(Customer c, bool inVeh)
        {
            if (c == null || c.Drug == null || c.amount <= 0) return;
            string key; int have;
            if (!LSL.TryGetInventoryEntry(c.Drug.Name, out key, out have) || have < c.amount)
            {
                UI.Notify("~r~Sale failed:~s~ you don't have " + c.amount + "g of " + c.Drug.Name + ".");
                return;
            }
            Area area = c.Area;
            if (area == null && LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count) area = LSL.areas[LSL.areaIndex];
            SaleEconomy econ = ProjectEconomy(area, c);
            c.ProjectedEconomy = econ;

            float walk = c.Archetype != null ? c.Archetype.WalkawayChance : 0f;
            try { walk -= PremiumCustomerMemory.GetWalkawayDiscount(c.Ped, c.Archetype); } catch { }
            if (area != null && area.Heat > 500f) walk += 0.1f;
            if (LSL.rnd.NextDouble() < walk)
            {
                UI.Notify("~o~Customer backed out~s~ of the " + c.Drug.Name + " deal.");
                LSL.RemoveCustomer(c);
                return;
            }

            LSL.PlayerInventory[key] = have - c.amount;
            Game.Player.Money += econ.FinalPrice;
            try { if (c.Ped != null && c.Ped.Exists()) c.Ped.Money = Math.Max(0, c.Ped.Money - econ.FinalPrice); } catch { }
            string areaName = area != null ? area.Name : "the street";
            if (area != null)
            {
                area.Reputation += Math.Min(5f, 0.5f + c.amount * 0.25f);
                area.Heat = Math.Min(1000f, area.Heat + (inVeh ? 2f : 4f) + c.amount * 0.5f);
            }
            Dealer1AddRep(MoneyToRep(econ.FinalPrice, false));
            LSL.isDealing = true;

            bool copSaw = false;
            try
            {
                foreach (Ped p in World.GetNearbyPeds(Game.Player.Character, 30f))
                    if (p != null && p.Exists() && !p.IsDead && IsPolice(p) && CanSee(p, Game.Player.Character)) { copSaw = true; break; }
            }
            catch { }

            string arch = c.Archetype != null ? c.Archetype.DisplayName : "Unknown";
            try { RivalEventManager.OnSale(area, econ, c); } catch { }
            try { PremiumTurfWars.NoteSale(areaName, c.amount); } catch { }
            try { PremiumCustomerMemory.NoteSale(c.Ped, c.Archetype, econ.FinalPrice); } catch { }
            try { PremiumPersistentRegulars.NoteSale(c.Ped, c.Archetype, key, areaName); } catch { }
            try { PremiumStatsHud.NoteSale(arch, econ.FinalPrice); } catch { }
            try { if (PremiumDynamicEvents.GetDrugSalePriceMultiplier(key) > 1f) PremiumStatsHud.NoteSupplyShortageUsed(); } catch { }
            try { OtbHeadlines.NotifySale(econ.FinalPrice, c.Drug.Name, areaName); } catch { }
            try { OtbRepDimensions.OnDrugDealCompleted(); } catch { }
            if (copSaw) try { OtbGangEnforcementDivision.NoteDrugSaleObserved(); } catch { }

            UI.Notify("~g~Sold~s~ " + c.amount + "g " + c.Drug.Name + " for ~g~$" + IntToMoney(econ.FinalPrice) + "~s~ in " + areaName +
                (area != null ? " (rep " + area.Reputation.ToString("0") + ", heat " + area.Heat.ToString("0") + ")" : "") + ".");
            LSL.RemoveCustomer(c);
            if (copSaw) LSL.TriggerDrugInvestigation("A cop saw the deal. Police are coming to question you.");
        }

        // ---------------- the dealer (Hector) ----------------

        /// <summary>Rep earned for money: $1 per rep point every $100, every $50 when paying debt.</summary>
        public static int MoneyToRep(int money, bool debtPayment)
        {
            return Math.Max(0, money) / (debtPayment ? 50 : 100);
        }

        public static void Dealer1AddRep(int rep)
        {
            LSL.dealer1Rep = Math.Max(0.0, LSL.dealer1Rep + rep);
        }

        public static void SaveDealer() { LSL.PersistRaldaLiaSave(); }

        /// <summary>A text from a contact, shown as a feed notice with the phone tone.</summary>
        public static void TextMsg(string sender, string subject, string body)
        {
            UI.Notify("~b~" + (sender ?? "Unknown") + "~s~ | " + subject + "~n~" + body);
            PlayTheSound();
        }

        public static void PlayTheSound()
        {
            GameCompat.PlaySound("Text_Arrive_Tone", "Phone_SoundSet_Default");
        }

        // ---------------- text and numbers ----------------

        public static void DisplayHelpText(string s)
        {
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, -1);
        }

        public static string IntToMoney(int v) { return v.ToString("N0", CultureInfo.InvariantCulture); }

        /// <summary>Grams as ounces with one decimal, e.g. 84 gives "3 oz", 14 gives "0.5 oz".</summary>
        public static string GramsToOz(int g)
        {
            return (g / 28f).ToString("0.#", CultureInfo.InvariantCulture) + " oz";
        }

        // ---------------- peds, blips, world ----------------

        /// <summary>Ped type 6 is a cop and 27 SWAT.</summary>
        public static bool IsPolice(Ped p)
        {
            if (p == null || !p.Exists()) return false;
            int t = Function.Call<int>(Hash.GET_PED_TYPE, p);
            return t == 6 || t == 27;
        }

        public static bool CanSee(Ped a, Ped b)
        {
            if (a == null || b == null) return false;
            return Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, a, b, 17);
        }

        public static Blip AddBlip(Ped p, BlipColor c, string name, bool shortRange, bool route)
        {
            if (p == null || !p.Exists()) return null;
            Blip b = p.AddBlip();
            if (b == null) return null;
            b.Color = c;
            b.Name = name;
            b.IsShortRange = shortRange;
            b.ShowRoute = route;
            return b;
        }

        public static Blip EnsureBlip(Ped p)
        {
            if (p == null || !p.Exists()) return null;
            Blip b = p.AttachedBlip;
            if (b != null && b.Exists()) return b;
            return p.AddBlip();
        }

        public static void DeleteBlip(Ped p)
        {
            if (p == null || !p.Exists()) return;
            Blip b = p.AttachedBlip;
            if (b != null && b.Exists()) b.Delete();
        }

        /// <summary>Deletes the ped (and its blip); with keepBody it is only released to the game.</summary>
        public static void RemovePedFromWorld(Ped p, bool keepBody)
        {
            if (p == null || !p.Exists()) return;
            DeleteBlip(p);
            if (keepBody) p.MarkAsNoLongerNeeded();
            else p.Delete();
        }

        public static float GetGroundHeightOrDefault(Vector3 p, GetGroundHeightMode mode = GetGroundHeightMode.Normal)
        {
            OutputArgument outZ = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, p.X, p.Y, p.Z + 100f, outZ, false))
                return outZ.GetResult<float>();
            return p.Z;
        }

        public static Vector3 GetClosestRoadPos(Vector3 p)
        {
            OutputArgument outNode = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, p.X, p.Y, p.Z, outNode, 1, 3.0f, 0f))
                return outNode.GetResult<Vector3>();
            return Vector3.Zero;
        }

        /// <summary>The ped (or the driver of the vehicle) that killed p, or null.</summary>
        public static Ped GetKiller(Ped p)
        {
            if (p == null || !p.Exists()) return null;
            Entity e = Entity.FromHandle(Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, p));
            if (e is Ped) return (Ped)e;
            if (e is Vehicle) return ((Vehicle)e).Driver;
            return null;
        }

        public static void SetRandomCombatStats(Ped p)
        {
            if (p == null || !p.Exists()) return;
            p.Accuracy = LSL.rnd.Next(20, 61);
            p.Armor = LSL.rnd.Next(0, 51);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, LSL.rnd.Next(0, 3));
            Function.Call(Hash.SET_PED_COMBAT_RANGE, p, LSL.rnd.Next(0, 3));
        }

        public static void SpawnDriveBy(Ped target, bool ambush)
        {
            if (LSL.driveByHandler != null) LSL.driveByHandler.Spawn(target, ambush);
        }

        /// <summary>
        /// Fills a stash menu: "Store all drugs" moves everything carried into the stash, and one
        /// row per stashed drug takes as much of it as the pockets and bag can hold. The rows only
        /// act when canReach() is true.
        /// </summary>
        private static readonly Dictionary<UIMenu, ItemSelectEvent> _stashHandlers = new Dictionary<UIMenu, ItemSelectEvent>();

        public static void BuildStashMenu(UIMenu menu, Dictionary<string, int> stash, Func<bool> canReach, Action changed)
        {
            menu.Clear();
            UIMenuItem store = new UIMenuItem("Store all drugs", "Put everything you carry in the stash.");
            store.SetRightLabel(LSL.TotalDrugsCarried() + "g");
            menu.AddItem(store);
            List<KeyValuePair<UIMenuItem, string>> rows = new List<KeyValuePair<UIMenuItem, string>>();
            foreach (var kv in stash.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key))
            {
                UIMenuItem it = new UIMenuItem("Take " + kv.Key, "Take as much as you can carry.");
                it.SetRightLabel(kv.Value + "g");
                menu.AddItem(it);
                rows.Add(new KeyValuePair<UIMenuItem, string>(it, kv.Key));
            }
            ItemSelectEvent old;
            if (_stashHandlers.TryGetValue(menu, out old)) menu.OnItemSelect -= old;
            ItemSelectEvent handler = (m, item, idx) =>
            {
                if (!canReach()) { UI.Notify("~o~Stash:~s~ you need to be at the stash."); return; }
                if (item == store)
                {
                    int moved = 0;
                    foreach (string k in LSL.PlayerInventory.Keys.ToList())
                    {
                        int g = LSL.PlayerInventory[k];
                        if (g <= 0) continue;
                        int cur; stash.TryGetValue(k, out cur);
                        stash[k] = cur + g;
                        LSL.PlayerInventory[k] = 0;
                        moved += g;
                    }
                    UI.Notify("~g~Stash:~s~ stored " + moved + "g.");
                }
                else
                {
                    foreach (var r in rows)
                    {
                        if (r.Key != item) continue;
                        int inStash; stash.TryGetValue(r.Value, out inStash);
                        int pocket, bag, overflow;
                        LSL.TryAddPlayerDrugCarry(r.Value, inStash, out pocket, out bag, out overflow);
                        stash[r.Value] = overflow;
                        UI.Notify("~g~Stash:~s~ took " + (pocket + bag) + "g " + r.Value + (overflow > 0 ? " (" + overflow + "g didn't fit)." : "."));
                    }
                }
                menu.Visible = false;
                changed();
            };
            _stashHandlers[menu] = handler;
            menu.OnItemSelect += handler;
            menu.RefreshIndex();
        }
    }
}
