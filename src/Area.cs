using System;
using System.Collections.Generic;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// A dealing area: a group of the game's map zones with its own street reputation, police heat
    /// (0-1000), territory control (0-1), gang presence (0-10) and rival pressure (0-1).
    /// </summary>
    public class Area
    {
        public string Name;
        /// <summary>Zone codes (GET_NAME_OF_ZONE) that belong to this area.</summary>
        public string[] Zones;
        public Vector3 Center;
        public float Reputation;
        public float Heat;
        public float TerritoryControl;
        public float GangPresance;
        public float RivalPressure;
        public List<AreaDrug> Drugs = new List<AreaDrug>();
        /// <summary>Customer spawn points from OnTheBlock_Spawns.xml.</summary>
        public List<Vector3> SpawnPoints = new List<Vector3>();

        public Area(string name, Vector3 center, params string[] zones)
        {
            Name = name;
            Center = center;
            Zones = zones;
        }

        public bool HasZone(string zoneCode)
        {
            foreach (string z in Zones)
                if (string.Equals(z, zoneCode, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public void ModifyTerritoryControl(float d) { SetTerritoryControl(TerritoryControl + d); }

        public void SetTerritoryControl(float v) { TerritoryControl = Math.Max(0f, Math.Min(1f, v)); }

        public void IncreaseRivalPressure(float a) { RivalPressure = Math.Min(1f, RivalPressure + a); }

        public void DecreaseRivalPressure(float a) { RivalPressure = Math.Max(0f, RivalPressure - a); }

        /// <summary>
        /// Time passing: heat cools by 1 point, rival pressure eats territory and slowly fades, and
        /// gang presence thins out. Called every 10 seconds.
        /// </summary>
        public void Decay()
        {
            Heat = Math.Max(0f, Heat - 1f);
            if (RivalPressure > 0f) ModifyTerritoryControl(-RivalPressure * 0.002f);
            DecreaseRivalPressure(0.005f);
            GangPresance = Math.Max(0f, GangPresance - 0.01f);
        }
    }
}
