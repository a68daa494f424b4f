/*
 * Keeps one stash car and the grams of each drug in its trunk. VehicleSave records the car's model
 * hash, plate, position and heading, and a nonzero ModelHash marks a stash car as set. Tick
 * respawns the car at the saved spot when it is gone and the player is within 150 m. It also
 * refreshes that spot every 5 s, adds a blip and offers the trunk menu to a player on foot within
 * 6 m. Save and Load carry the same data through the caller's save XML.
 */
using System;
using System.Collections.Generic;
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
    /// The stash car: one of the player's cars whose trunk holds drugs (grams per drug key) out
    /// of reach of a search. The car's model, plate and last spot are kept so it is put back in
    /// the world when the player comes near it again.
    /// </summary>
    public class StashVehicle
    {
        /// <summary>
        /// May be null while ModelHash is set; Tick then respawns the car once the player comes
        /// within range.
        /// </summary>
        public Vehicle drugCar;
        public Dictionary<string, int> Stash = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public int ModelHash;
        public string Plate = "";
        public Vector3 SavedPos;
        public float SavedHeading;
        private Blip _blip;
        private UIMenu _menu;
        private int _lastPosSaveAt;

        public bool HasSavedStashVehicle { get { return ModelHash != 0; } }

        public void VehicleSave(Vehicle v)
        {
            if (v == null || !v.Exists()) return;
            drugCar = v;
            v.IsPersistent = true;
            ModelHash = v.Model.Hash;
            try { Plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v) ?? ""; } catch { }
            SavedPos = v.Position;
            SavedHeading = v.Heading;
            SaveToFile();
        }

        /// <summary>Stops using the current car; the trunk contents stay with the stash for the next car.</summary>
        public void RemoveOldCar()
        {
            try { if (_blip != null && _blip.Exists()) _blip.Delete(); } catch { }
            _blip = null;
            // Only the car is released. Stash is kept, so the trunk contents move to the next car
            // saved.
            try { if (drugCar != null && drugCar.Exists()) { drugCar.IsPersistent = false; drugCar.MarkAsNoLongerNeeded(); } } catch { }
            drugCar = null;
            ModelHash = 0;
            Plate = "";
            SaveToFile();
        }

        public void AddGrams(string k, int g)
        {
            // Zero or negative amounts are ignored; taking product out goes through the stash
            // menu.
            if (string.IsNullOrEmpty(k) || g <= 0) return;
            int cur; Stash.TryGetValue(k, out cur);
            Stash[k] = cur + g;
        }

        /// <summary>
        /// Uses 28 grams per ounce, so 3 oz adds 84 g.
        /// </summary>
        public void AddOunces(string k, int oz) { AddGrams(k, oz * 28); }

        public int TotalGrams { get { return Stash.Values.Where(v => v > 0).Sum(); } }

        /// <summary>Brings the trunk menu's rows up to date with the stash.</summary>
        public void UpdateCarStash()
        {
            EnsureMenu();
            // IsNearCar gates the menu's moves. The menu can be opened from any distance, but
            // product moves only within 6 m of the car.
            if (_menu != null) LsFunctions.BuildStashMenu(_menu, Stash, IsNearCar, SaveToFile);
        }

        public void SaveToFile() { LSL.PersistRaldaLiaSave(); }

        /// <summary>Opens the trunk menu; moving drugs still needs the player at the car.</summary>
        public void OpenStashFromPhone()
        {
            if (!HasSavedStashVehicle) { UI.Notify("~o~No stash car yet.~s~ Press F2 in a car to set one."); return; }
            UpdateCarStash();
            if (_menu != null) _menu.Visible = true;
            if (!IsNearCar()) UI.Notify("~b~Stash car:~s~ " + TotalGrams + "g in the trunk. Go to the car to move product.");
        }

        private bool IsNearCar()
        {
            // Any exception counts as not near.
            try { return drugCar != null && drugCar.Exists() && Game.Player.Character.Position.DistanceTo(drugCar.Position) < 6f; }
            catch { return false; }
        }

        private void EnsureMenu()
        {
            if (_menu != null || LSL.LsMenuPool == null) return;
            _menu = new UIMenu("Stash Car", "TRUNK", LSL.RightMenuOffset());
            LSL.LsMenuPool.Add(_menu);
        }

        public void Tick()
        {
            if (!HasSavedStashVehicle) return;
            Ped pc = Game.Player.Character;
            if (pc == null || !pc.Exists()) return;
            if (drugCar == null || !drugCar.Exists())
            {
                drugCar = null;
                // When the player is too far away, drugCar stays null and the respawn is tried
                // again on a later Tick.
                if (pc.Position.DistanceTo(SavedPos) > 150f) return;
                Model m = new Model(ModelHash);
                if (!m.Request(1000)) return;
                drugCar = World.CreateVehicle(m, SavedPos, SavedHeading);
                m.MarkAsNoLongerNeeded();
                if (drugCar == null) return;
                drugCar.IsPersistent = true;
                if (!string.IsNullOrEmpty(Plate)) Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, drugCar, Plate);
            }
            // Stash is cleared before RemoveOldCar is called, so the save that RemoveOldCar writes
            // records the empty trunk.
            if (drugCar.IsDead) { UI.Notify("~r~Your stash car was wrecked.~s~ The trunk is gone."); Stash.Clear(); RemoveOldCar(); return; }
            if (LSL.EnableBlips && (_blip == null || !_blip.Exists()))
            {
                _blip = drugCar.AddBlip();
                _blip.Color = BlipColor.Yellow;
                _blip.Name = "Stash Car";
                _blip.IsShortRange = true;
            }
            // _lastPosSaveAt starts at 0, so the first Tick records the spot. This only updates
            // memory; the spot is written out with the next persisted save.
            if (Game.GameTime - _lastPosSaveAt > 5000)
            {
                _lastPosSaveAt = Game.GameTime;
                SavedPos = drugCar.Position;
                SavedHeading = drugCar.Heading;
            }
            if (!pc.IsInVehicle() && IsNearCar() && !(LSL.LsMenuPool != null && LSL.LsMenuPool.IsAnyMenuOpen()))
            {
                LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to open the stash car trunk (" + TotalGrams + "g).");
                if (GameCompat.IsControlJustPressed(2, Control.Context)) OpenStashFromPhone();
            }
        }

        public XElement Save()
        {
            XElement el = new XElement("StashVehicle",
                new XAttribute("model", ModelHash), new XAttribute("plate", Plate ?? ""),
                new XAttribute("x", SavedPos.X), new XAttribute("y", SavedPos.Y), new XAttribute("z", SavedPos.Z),
                new XAttribute("h", SavedHeading));
            foreach (var kv in Stash.Where(kv => kv.Value > 0))
                el.Add(new XElement("Drug", new XAttribute("key", kv.Key), new XAttribute("grams", kv.Value)));
            return el;
        }

        public void Load(XElement el)
        {
            if (el == null) return;
            ModelHash = (int?)el.Attribute("model") ?? 0;
            Plate = (string)el.Attribute("plate") ?? "";
            // x, y and z are read from this same element, where Save writes them.
            SavedPos = LsFunctions.ReadPos(el);
            SavedHeading = LsFunctions.ReadFloat(el, "h");
            Stash.Clear();
            foreach (XElement d in el.Elements("Drug"))
                Stash[(string)d.Attribute("key")] = (int?)d.Attribute("grams") ?? 0;
        }
    }
}
