using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// A stash house from OnTheBlock_StashHouses.xml: bought at its entrance, entered to an
    /// interior (exitPos is the spot inside by the door), with a drug stash at stashPos.
    /// </summary>
    public class StashHouse
    {
        public int id;
        public string Name;
        public int Price;
        public Vector3 entrancePos;
        public Vector3 exitPos;
        public Vector3 stashPos;
        public bool IsPurchased;
        /// <summary>Locked by a rent eviction (OtbBills).</summary>
        public bool Evicted;
        public Dictionary<string, int> Drugs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Blip Blip;

        public int GetDrugAmount(string key)
        {
            int g;
            return key != null && Drugs.TryGetValue(key, out g) ? g : 0;
        }

        /// <summary>Adds delta grams (negative takes), never going below zero.</summary>
        public void AdjustDrugAmount(string key, int delta)
        {
            if (string.IsNullOrEmpty(key)) return;
            Drugs[key] = Math.Max(0, GetDrugAmount(key) + delta);
        }

        /// <summary>A scene moved the player into this house's interior: he is now inside it.</summary>
        public void MarkInsideFromRomanceScene()
        {
            if (LSL.HouseHandler != null) LSL.HouseHandler.CurrentHouse = this;
        }
    }
}
