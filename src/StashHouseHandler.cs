/*
 * Manages buyable stash houses. The constructor reads their definitions (id, name, price,
 * entrance, exit and stash points) from an XML file. Load and Save carry only each house's
 * purchase flag and positive drug grams, matched by id, through the caller's save XML. On each
 * call Tick refreshes the map blips and then works in one of two modes. With CurrentHouse null it
 * offers buy or enter at a nearby entrance; with CurrentHouse set it offers the stash menu or the
 * exit inside that house. Evicted is set only through ApplyEvictions or EvictPurchasedHouses, is
 * not written by Save, and blocks entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using NativeUI;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// The stash houses: read from OnTheBlock_StashHouses.xml, bought at the entrance, entered and
    /// left with the context key, and the stash inside opened as a menu. CurrentHouse is the house
    /// the player is inside, or null.
    /// </summary>
    public class StashHouseHandler
    {
        /// <summary>
        /// List order matters: Tick acts on the first house in this list whose entrance is within
        /// 1.5 m.
        /// </summary>
        public List<StashHouse> Houses = new List<StashHouse>();
        public StashHouse CurrentHouse;
        private UIMenu _stashMenu;
        private readonly Dictionary<UIMenuItem, string> _cookRows = new Dictionary<UIMenuItem, string>();
        /// <summary>
        /// Holds labels such as "30g" for the batch picker. OnCookSelect turns the chosen index
        /// back into grams using the same start and step.
        /// </summary>
        private readonly List<object> _cookSizes = new List<object>();
        private UIMenuListItem _cookSize;

        /// <summary>&lt;House id="" name="" price=""&gt;&lt;Entrance x y z/&gt;&lt;Exit x y z/&gt;&lt;Stash x y z/&gt;&lt;/House&gt;</summary>
        public StashHouseHandler(string path)
        {
            // One try covers the whole file. A bad House element, such as one with a missing id
            // whose int cast throws, stops loading there; houses read before it are kept.
            try
            {
                if (File.Exists(path))
                {
                    foreach (XElement h in XDocument.Load(path).Root.Elements("House"))
                    {
                        StashHouse s = new StashHouse();
                        s.id = (int)h.Attribute("id");
                        s.Name = (string)h.Attribute("name") ?? ("Stash house " + s.id);
                        s.Price = (int?)h.Attribute("price") ?? 0;
                        s.entrancePos = LsFunctions.ReadPos(h.Element("Entrance"));
                        s.exitPos = LsFunctions.ReadPos(h.Element("Exit"));
                        s.stashPos = LsFunctions.ReadPos(h.Element("Stash"));
                        Houses.Add(s);
                    }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("dealing.houses.ex", ex.Message); } catch { } }
            // Without a menu pool no stash menu exists. Tick then still shows the stash prompt but
            // opens nothing.
            if (LSL.LsMenuPool != null)
            {
                _stashMenu = new UIMenu("Stash", "STASH HOUSE", LSL.RightMenuOffset());
                LSL.LsMenuPool.Add(_stashMenu);
                // This one handler sees every row, including the stash rows from BuildStashMenu.
                // OnCookSelect ignores any row that is not in _cookRows.
                _stashMenu.OnItemSelect += OnCookSelect;
            }
        }

        public void Load(XElement el)
        {
            if (el == null) return;
            foreach (XElement h in el.Elements("House"))
            {
                // A save entry for an id the file no longer has is skipped. A missing id maps to
                // -1, which matches only a house with that id.
                StashHouse s = Houses.FirstOrDefault(x => x.id == ((int?)h.Attribute("id") ?? -1));
                if (s == null) continue;
                s.IsPurchased = (bool?)h.Attribute("purchased") ?? false;
                // Cleared first, so a loaded house holds exactly the saved drugs rather than a
                // merge with what it had before.
                s.Drugs.Clear();
                foreach (XElement d in h.Elements("Drug"))
                    s.Drugs[(string)d.Attribute("key")] = (int?)d.Attribute("grams") ?? 0;
            }
        }

        public XElement Save()
        {
            XElement el = new XElement("StashHouses");
            foreach (StashHouse s in Houses)
            {
                XElement h = new XElement("House", new XAttribute("id", s.id), new XAttribute("purchased", s.IsPurchased));
                // Only positive amounts are written, so a drug at zero grams is gone after a
                // reload.
                foreach (var kv in s.Drugs.Where(kv => kv.Value > 0))
                    h.Add(new XElement("Drug", new XAttribute("key", kv.Key), new XAttribute("grams", kv.Value)));
                el.Add(h);
            }
            return el;
        }

        public void SaveHouse(StashHouse h) { LSL.PersistRaldaLiaSave(); }

        /// <summary>Locks exactly the houses in ids and unlocks the rest.</summary>
        public void ApplyEvictions(HashSet<int> ids, bool notify)
        {
            foreach (StashHouse s in Houses)
            {
                // A null set unlocks every house. The notice appears only when a house changes
                // from unlocked to evicted.
                bool ev = ids != null && ids.Contains(s.id);
                if (ev && !s.Evicted && notify) UI.Notify("~r~Evicted~s~ from " + s.Name + ".");
                s.Evicted = ev;
            }
        }

        /// <summary>Locks every purchased house and returns their ids.</summary>
        public List<int> EvictPurchasedHouses()
        {
            List<int> ids = new List<int>();
            // Houses that are already evicted are skipped, so the list holds only newly locked
            // ids. Example: with houses 1 and 2 bought and house 2 already evicted, the result is
            // [1].
            foreach (StashHouse s in Houses.Where(x => x.IsPurchased && !x.Evicted))
            {
                s.Evicted = true;
                ids.Add(s.id);
            }
            return ids;
        }

        /// <summary>The safehouse cook (OtbDrugLab): a batch-size picker and one "Cook" row per enabled drug.</summary>
        private void AddCookRows()
        {
            // The menu is rebuilt on every open, so old rows and their drug keys are dropped
            // before new ones are added.
            _cookRows.Clear();
            _cookSizes.Clear();
            // Math.Max keeps a zero or negative step from looping forever. With MinGrams 10,
            // MaxGrams 50 and GramStep 20, the labels are 10g, 30g and 50g.
            for (int g = OtbDrugLab.MinGrams; g <= OtbDrugLab.MaxGrams; g += Math.Max(1, OtbDrugLab.GramStep)) _cookSizes.Add(g + "g");
            _cookSize = new UIMenuListItem("Cook batch", _cookSizes, 0, "Grams to cook.");
            _stashMenu.AddItem(_cookSize);
            foreach (DrugInfo d in LSL.DrugCatalog.Where(x => LSL.IsDrugEnabledByIni(x.Key)))
            {
                UIMenuItem it = new UIMenuItem("Cook " + d.DisplayName, "Buy the chemicals and cook a batch here.");
                _cookRows[it] = d.Key;
                _stashMenu.AddItem(it);
            }
            _stashMenu.RefreshIndex();
        }

        private void OnCookSelect(UIMenu menu, UIMenuItem item, int index)
        {
            string key;
            if (!_cookRows.TryGetValue(item, out key) || CurrentHouse == null) return;
            // Converts the index back to grams. In the example above, index 2 gives 10 + 2 * 20 =
            // 50. Nothing cooks once the player has left the house.
            OtbDrugLab.TryStartCook(key, OtbDrugLab.MinGrams + _cookSize.Index * Math.Max(1, OtbDrugLab.GramStep));
        }

        public void Tick()
        {
            Ped pc = Game.Player.Character;
            if (pc == null || !pc.Exists() || pc.IsDead) return;
            Vector3 pos = pc.Position;
            bool menuOpen = LSL.LsMenuPool != null && LSL.LsMenuPool.IsAnyMenuOpen();
            // Read once per Tick and suppressed while any menu is open, so a key used in a menu
            // does not also act on a house.
            bool press = !menuOpen && GameCompat.IsControlJustPressed(2, Control.Context);

            foreach (StashHouse s in Houses)
            {
                // Missing blips are recreated on each Tick while EnableBlips is on. Turning it off
                // stops new blips but leaves existing ones.
                if (LSL.EnableBlips && (s.Blip == null || !s.Blip.Exists()))
                {
                    s.Blip = World.CreateBlip(s.entrancePos);
                    s.Blip.Sprite = (BlipSprite)40; // safehouse
                    s.Blip.IsShortRange = true;
                }
                if (s.Blip != null && s.Blip.Exists())
                {
                    s.Blip.Color = s.IsPurchased ? BlipColor.Green : BlipColor.White;
                    s.Blip.Name = s.IsPurchased ? s.Name : s.Name + " (for sale)";
                }
            }

            if (CurrentHouse != null)
            {
                StashHouse h = CurrentHouse;
                // The stash is checked before the exit, so where both points are within 1.5 m the
                // stash prompt wins.
                if (pos.DistanceTo(h.stashPos) < 1.5f)
                {
                    LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to open the stash.");
                    if (press && _stashMenu != null)
                    {
                        LsFunctions.BuildStashMenu(_stashMenu, h.Drugs, () => CurrentHouse == h, () => SaveHouse(h));
                        AddCookRows();
                        _stashMenu.Visible = true;
                    }
                }
                else if (pos.DistanceTo(h.exitPos) < 1.5f)
                {
                    LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to leave.");
                    if (press)
                    {
                        // The player lands exactly on the entrance point, so the next Tick shows
                        // that house's enter prompt.
                        pc.Position = h.entrancePos;
                        CurrentHouse = null;
                        try { OtbCharisma.MoveRegisteredStashCompanionOutside(h); } catch { }
                    }
                }
                else if (pos.DistanceTo(h.exitPos) > 60f) CurrentHouse = null; // left some other way
                return;
            }

            foreach (StashHouse s in Houses)
            {
                if (pos.DistanceTo(s.entrancePos) > 1.5f) continue;
                if (!s.IsPurchased)
                {
                    LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to buy " + s.Name + " for $" + LsFunctions.IntToMoney(s.Price) + ".");
                    if (press)
                    {
                        // With too little money the player gets a notice and nothing changes.
                        if (Game.Player.Money < s.Price) { UI.Notify("~r~Stash house:~s~ you need $" + LsFunctions.IntToMoney(s.Price) + "."); return; }
                        Game.Player.Money -= s.Price;
                        s.IsPurchased = true;
                        UI.Notify("~g~Bought~s~ " + s.Name + " for $" + LsFunctions.IntToMoney(s.Price) + ".");
                        SaveHouse(s);
                    }
                }
                else if (s.Evicted)
                {
                    // A bought but evicted house only shows this text. Entry needs Evicted cleared
                    // through ApplyEvictions.
                    LsFunctions.DisplayHelpText("Evicted: pay your rent to get back in.");
                }
                else
                {
                    LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to enter " + s.Name + ".");
                    if (press)
                    {
                        // Entry puts the player on the exit point, so the next Tick shows the
                        // leave prompt, unless the stash is also within 1.5 m.
                        pc.Position = s.exitPos;
                        CurrentHouse = s;
                        try { OtbStreetJustice.NoteSafehouseEntered(s.entrancePos); } catch { }
                    }
                }
                return;
            }
        }
    }
}
