/*
 * Spawns and runs rival drive-bys. The constructor reads car models and weapon names from two XML
 * files, and falls back to one model and one gun when either list ends up empty. Spawn puts a car
 * of rival peds on a street about 120 m from the target and adds it to GetDriveBies. Tick, called
 * repeatedly, takes each drive-by from attacking to breaking off to released, and drops it from
 * the list. IsCrew lets other code recognise the crew's peds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Rival drive-bys: a car of rivals (models from OnTheBlock_Vehicles.xml, guns from
    /// OnTheBlock_Weapons.xml) comes at the target and shoots from the windows. After a while, or
    /// when the crew is down, it breaks off and is released.
    /// </summary>
    public class DriveByHandler
    {
        /// <summary>
        /// One car of rivals. Active is true while it attacks and false once it has broken off and
        /// is only waiting to be released.
        /// </summary>
        public class DriveBy
        {
            public Vehicle Car;
            public List<Ped> Crew = new List<Ped>();
            public int StartedAt;
            public bool Active = true;
        }

        /// <summary>
        /// Measured from StartedAt: after 90 s of game time the attack is called off, and after 150
        /// s a drive-by that has broken off is released.
        /// </summary>
        private const int ATTACK_MS = 90000;
        private const int RELEASE_MS = 150000;
        private readonly List<string> _vehicles = new List<string>();
        private readonly List<int> _weapons = new List<int>();
        /// <summary>
        /// Holds both attacking and breaking-off drive-bys until Tick releases them;
        /// AmountOfDriveBy counts either all of them or only the active ones.
        /// </summary>
        public List<DriveBy> GetDriveBies = new List<DriveBy>();

        public DriveByHandler(string vehiclesPath, string weaponsPath)
        {
            // A missing file is skipped. A load error is logged and keeps whatever was read before
            // it, so one list can be filled while the other is empty.
            try
            {
                if (File.Exists(vehiclesPath))
                    foreach (XElement v in XDocument.Load(vehiclesPath).Root.Elements("Vehicle"))
                        _vehicles.Add((string)v.Attribute("model"));
                if (File.Exists(weaponsPath))
                    foreach (XElement w in XDocument.Load(weaponsPath).Root.Elements("Weapon"))
                        _weapons.Add(Game.GenerateHash((string)w.Attribute("hash")));
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("dealing.driveby.ex", ex.Message); } catch { } }
            // The fallbacks keep both lists non-empty, so the random picks in Spawn always have
            // something to choose from.
            if (_vehicles.Count == 0) _vehicles.Add("baller");
            if (_weapons.Count == 0) _weapons.Add(Game.GenerateHash("WEAPON_MICROSMG"));
        }

        /// <summary>Drive-bys in the list; with activeOnly only those still attacking.</summary>
        public int AmountOfDriveBy(bool activeOnly)
        {
            return activeOnly ? GetDriveBies.Count(d => d.Active) : GetDriveBies.Count;
        }

        /// <summary>Sends a car at the target from about 120 m away: two shooters, four for an ambush.</summary>
        public void Spawn(Ped target, bool ambush)
        {
            if (target == null || !target.Exists()) return;
            // A random angle on a 120 m circle around the target, then snapped to the nearest
            // street; a Vector3.Zero result cancels the spawn.
            double a = LSL.rnd.NextDouble() * Math.PI * 2;
            Vector3 around = target.Position + new Vector3((float)Math.Cos(a) * 120f, (float)Math.Sin(a) * 120f, 0f);
            Vector3 pos = World.GetNextPositionOnStreet(around, false);
            if (pos == Vector3.Zero) return;
            Model m = new Model(_vehicles[LSL.rnd.Next(_vehicles.Count)]);
            Model pm = new Model("g_m_y_ballaorig_01");
            // Each model gets up to 1 s to load; if either fails, nothing is spawned.
            if (!m.Request(1000) || !pm.Request(1000)) return;
            DriveBy d = new DriveBy { StartedAt = Game.GameTime };
            d.Car = World.CreateVehicle(m, pos, 0f);
            m.MarkAsNoLongerNeeded();
            // When the car can't be made, the crew model is still released before giving up.
            if (d.Car == null || !d.Car.Exists()) { pm.MarkAsNoLongerNeeded(); return; }
            d.Car.IsPersistent = true;
            int shooters = ambush ? 3 : 1;
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
            // The bound is inclusive: shooters 1 fills the driver and front passenger seats (2
            // peds), 3 fills all four seats (4 peds).
            for (int i = 0; i <= shooters && i < seats.Length; i++)
            {
                Ped p = d.Car.CreatePedOnSeat(seats[i], pm);
                // A seat whose ped fails is skipped, so the crew can be smaller than planned.
                if (p == null) continue;
                p.IsPersistent = true;
                p.RelationshipGroup = LSL.rival_enemy;
                p.BlockPermanentEvents = true;
                p.Weapons.Give((WeaponHash)_weapons[LSL.rnd.Next(_weapons.Count)], 250, true, true);
                LsFunctions.SetRandomCombatStats(p);
                // Seat 0 drives the car at the target; everyone else shoots at the target from the
                // car.
                if (i == 0)
                    Function.Call(Hash.TASK_VEHICLE_MISSION_PED_TARGET, p, d.Car, target, 7, 30f, 786468, 8f, 5f, true);
                else
                    Function.Call(Hash.TASK_DRIVE_BY, p, target, 0, 0f, 0f, 0f, 60f, 100, false, unchecked((int)0xC6EE6B4C));
                d.Crew.Add(p);
            }
            pm.MarkAsNoLongerNeeded();
            if (LSL.EnableBlips) LsFunctions.AddBlip(d.Crew.FirstOrDefault(), BlipColor.Red, ambush ? "Ambush" : "Drive-by", false, false);
            GetDriveBies.Add(d);
            UI.Notify(ambush ? "~r~Ambush!~s~ A car full of rivals is rolling up on you." : "~r~Drive-by~s~ incoming, rivals are rolling through.");
        }

        public void Tick()
        {
            int now = Game.GameTime;
            // Runs backwards so RemoveAt doesn't shift the entries still to be visited.
            for (int i = GetDriveBies.Count - 1; i >= 0; i--)
            {
                DriveBy d = GetDriveBies[i];
                // All is true on an empty crew, so a car whose seats all failed counts as down.
                bool crewDown = d.Crew.All(p => p == null || !p.Exists() || p.IsDead);
                bool carGone = d.Car == null || !d.Car.Exists() || d.Car.IsDead;
                if (d.Active && (crewDown || carGone || now - d.StartedAt > ATTACK_MS))
                {
                    d.Active = false;
                    foreach (Ped p in d.Crew)
                        if (p != null && p.Exists() && !p.IsDead && p.IsInVehicle())
                            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, p, p.CurrentVehicle, 40f, 786468);
                    if (crewDown) UI.Notify("~g~Drive-by crew is down.~s~");
                }
                // When the crew is down or the car is gone, the drive-by is deactivated and
                // released in the same tick. After a plain timeout the crew wanders off from 90 s
                // and is released at 150 s.
                if (!d.Active && (crewDown || carGone || now - d.StartedAt > RELEASE_MS))
                {
                    foreach (Ped p in d.Crew)
                        try { if (p != null && p.Exists()) { LsFunctions.DeleteBlip(p); p.MarkAsNoLongerNeeded(); } } catch { }
                    try { if (d.Car != null && d.Car.Exists()) d.Car.MarkAsNoLongerNeeded(); } catch { }
                    GetDriveBies.RemoveAt(i);
                }
            }
        }

        public bool IsCrew(Ped p)
        {
            // Peds are matched by handle, not by reference.
            return p != null && GetDriveBies.Any(d => d.Crew.Any(c => c != null && c.Handle == p.Handle));
        }
    }
}
