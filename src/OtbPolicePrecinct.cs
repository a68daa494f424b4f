using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// POLICE PRECINCT DISPATCH SYSTEM.
    ///
    /// When a crime is reported, a police unit is spawned at the NEAREST
    /// precinct from a fixed list and drives to the scene, instead of cops
    /// appearing right next to the player. Vanilla dispatch is suppressed
    /// while the unit is en route. On arrival the officers leave the cruiser,
    /// interview the witnesses and finally question the player. Follow-up
    /// units are sent while the player stays wanted, up to
    /// MAX_WAVES_PER_INCIDENT per incident.
    /// </summary>
    internal static class OtbPolicePrecinct
    {
        // Maximum age of a dispatched unit before cleanup.
        private const int UNIT_TTL_MS = 300000;

        // How close the cruiser must be to its ScenePos before the officers
        // leave the vehicle.
        private const float ARRIVAL_RADIUS_M = 35f;

        // Offset from the precinct point where the cruiser is materialised.
        private const float COP_SPAWN_OFFSET_M = 5f;

        // Cap on dispatched units per incident and the spacing between them.
        public const int MAX_WAVES_PER_INCIDENT = 3;
        /// <summary>
        /// Follow-up waves are spaced this far apart, measured from the previous dispatch.
        /// </summary>
        private const int NEXT_WAVE_DELAY_MS = 45000;

        /// <summary>
        /// Given a scene location, return the closest police precinct by
        /// straight-line distance.
        /// </summary>
        public static (string Name, Vector3 Pos) GetNearest(Vector3 from)
        {
            (string Name, Vector3 Pos) best = Precincts[0];
            float bestDist = float.MaxValue;
            foreach (var p in Precincts)
            {
                float dx = p.Pos.X - from.X;
                float dy = p.Pos.Y - from.Y;
                float dz = p.Pos.Z - from.Z;
                // Squared distance ranks precincts in the same order as true distance and needs no
                // square root. Because the comparison is a strict <, a tie keeps the precinct
                // listed earlier.
                float d = dx*dx + dy*dy + dz*dz;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Dispatch the nearest precinct unit for a scene. The unit is
        /// stored internally in activeUnits and cleaned up by OnTick.
        ///
        /// The first call of an incident records the crime metadata;
        /// later calls near the same scene bump the wave counter. OnTick
        /// fires the next wave after NEXT_WAVE_DELAY_MS while the player
        /// is still wanted and the cap hasn't been reached.
        /// </summary>
        public static void DispatchToScene(Vector3 scenePos, int severity, string crimeDescription = "", List<int> witnessHandles = null)
        {
            // When Enabled is false nothing is spawned, and the wave and incident state do not
            // change.
            if (!Enabled) return;
            try
            {
                // Every dispatched cruiser also reports the scene to the police knowledge.
                try { OtbPoliceKnowledge.ReportCrimeScene(scenePos, "precinct dispatch", severity >= 2); } catch { }

                var nearest = GetNearest(scenePos);
                float nearestDist = nearest.Pos.DistanceTo(scenePos);
                var unit = SpawnUnitAt(nearest.Pos, nearest.Name, scenePos);
                if (unit == null)
                {
                    try { UI.Notify($"~o~Precinct dispatch:~s~ failed to spawn unit at {nearest.Name}."); } catch { }
                    return;
                }
                unit.CrimeSeverity = severity;
                unit.CrimeDescription = crimeDescription ?? "";
                if (witnessHandles != null)
                {
                    // The witness handles are copied into the unit's own list.
                    try { unit.WitnessHandles.AddRange(witnessHandles); } catch { }
                }
                // Units are added only after a successful spawn, so activeUnits holds only units
                // whose cruiser and both officers existed when created.
                activeUnits.Add(unit);

                // Multi-wave scheduling logic.
                float dist = lastIncidentScene.DistanceTo(scenePos);
                // A call counts as a new incident when no wave is active or the scene is more than
                // 80 m from the last one. After the reset in OnTick the count is 0, so the next
                // call always starts fresh. A call within 80 m only raises the wave count, and the
                // crime details recorded by the first call are kept.
                bool isNewIncident = wavesDispatchedThisIncident == 0 || dist > 80f;
                if (isNewIncident)
                {
                    wavesDispatchedThisIncident = 1;
                    lastIncidentScene = scenePos;
                    lastIncidentDesc = crimeDescription ?? "";
                    lastIncidentSeverity = severity;
                    // The stored list is a copy, so later changes to the caller's list do not
                    // change follow-up waves.
                    lastIncidentWitnesses = witnessHandles != null
                        ? new List<int>(witnessHandles)
                        : new List<int>();
                }
                else
                {
                    wavesDispatchedThisIncident++;
                }
                // Each dispatch, whether new or follow-up, restarts both the 45 s wave timer and
                // the 30 s reset timer.
                lastWaveAtMs = Environment.TickCount;

                // Suppress vanilla GTA dispatch so cops don't double-spawn
                // at 100-150m
                SuppressVanillaDispatch(true);
                // Vanilla dispatch stays off for 90 s from the latest dispatch. It is switched
                // back on by OnTick when that time passes, or earlier when any unit arrives on
                // scene.
                vanillaDispatchSuppressedUntilMs = Environment.TickCount + 90000;

                // UI flavor
                int etaSec = (int)Math.Max(20, Math.Min(120, nearestDist / 25f)); // ~25m/s avg GTA driving
                try
                {
                    UI.Notify($"~y~Unit dispatched from {nearest.Name}~s~ — ~{etaSec}s ETA.");
                    OtbCrashTrail.Danger("Precinct.dispatch", $"from={nearest.Name} dist={(int)nearestDist}m eta={etaSec}s");
                }
                catch { }
            }
            catch { }
        }

        private static DispatchedUnit SpawnUnitAt(
            Vector3 precinctPos, string precinctName, Vector3 scenePos)
        {
            try
            {
                // Offset spawn point so the cruiser doesn't materialise exactly
                // on the precinct point.
                Vector3 spawnPos = precinctPos + new Vector3(COP_SPAWN_OFFSET_M, 0, 0);

                // Police cruiser
                Vehicle cruiser = null;
                try
                {
                    var vmodel = new Model(VehicleHash.Police);
                    if (vmodel.Request(2000) && vmodel.IsLoaded)
                    {
                        cruiser = World.CreateVehicle(vmodel, spawnPos, 0f);
                        try { vmodel.MarkAsNoLongerNeeded(); } catch { }
                    }
                }
                catch { }
                // Without a cruiser the unit is not created, and no peds have been spawned yet.
                if (cruiser == null || !cruiser.Exists()) return null;
                try { cruiser.IsPersistent = true; } catch { }

                // Driver + passenger (police officer model)
                Ped drv = null, pass = null;
                try
                {
                    var pmodel = new Model(PedHash.Cop01SMY);
                    if (pmodel.Request(2000) && pmodel.IsLoaded)
                    {
                        drv = World.CreatePed(pmodel, spawnPos, 0f);
                        // The passenger spawns 0.5 m from the driver so the two peds do not share
                        // one point. Both are then placed in seats.
                        pass = World.CreatePed(pmodel, spawnPos + new Vector3(0.5f, 0, 0), 0f);
                        try { pmodel.MarkAsNoLongerNeeded(); } catch { }
                    }
                }
                catch { }
                if (drv == null || pass == null)
                {
                    // If either officer fails to spawn, the cruiser is deleted and null tells the
                    // caller the spawn failed.
                    try { if (cruiser != null) cruiser.Delete(); } catch { }
                    return null;
                }

                // Weapons + state
                try
                {
                    drv.Weapons.Give(WeaponHash.Pistol, 250, true, true);
                    pass.Weapons.Give(WeaponHash.Pistol, 250, true, true);
                }
                catch { }
                try { drv.SetIntoVehicle(cruiser, VehicleSeat.Driver); } catch { }
                try { pass.SetIntoVehicle(cruiser, VehicleSeat.Passenger); } catch { }
                try { drv.IsPersistent = true; } catch { }
                try { pass.IsPersistent = true; } catch { }
                // BlockPermanentEvents keeps the officers on their scripted drive instead of
                // reacting to ambient events on the way.
                try { drv.BlockPermanentEvents = true; } catch { }
                try { pass.BlockPermanentEvents = true; } catch { }
                try { cruiser.IsSirenActive = true; } catch { }
                try { cruiser.IsSirenSilent = false; } catch { }

                // Drive the cruiser to ScenePos with driving style 786603,
                // stopping within ARRIVAL_RADIUS_M of the scene.
                try
                {
                    // The arguments are the target speed 45, driving style 786603 and a stop
                    // distance of ARRIVAL_RADIUS_M.
                    Function.Call(
                        Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
                        drv, cruiser,
                        scenePos.X, scenePos.Y, scenePos.Z,
                        45.0f,
                        786603,
                        ARRIVAL_RADIUS_M);
                }
                catch { }

                return new DispatchedUnit
                {
                    Driver = drv,
                    Passenger = pass,
                    Cruiser = cruiser,
                    ScenePos = scenePos,
                    DispatchedAtMs = Environment.TickCount,
                    ArrivedAtScene = false,
                    PrecinctName = precinctName
                };
            }
            catch { return null; }
        }

        private static void SuppressVanillaDispatch(bool suppress)
        {
            try
            {
                int[] dTypes = { 1, 2, 4, 6, 7, 8, 9, 10, 12 };
                foreach (var d in dTypes)
                {
                    try
                    {
                        // Each dispatch service type in the list is enabled or disabled together;
                        // passing !suppress makes true mean "turn off".
                        Function.Call(
                            Hash.ENABLE_DISPATCH_SERVICE,
                            d, !suppress);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int nowTick = Environment.TickCount;
                // A value of 0 means dispatch is not suppressed, so the re-enable call runs only
                // once per suppression.
                if (vanillaDispatchSuppressedUntilMs != 0 && nowTick > vanillaDispatchSuppressedUntilMs)
                {
                    vanillaDispatchSuppressedUntilMs = 0;
                    SuppressVanillaDispatch(false);
                }

                // Multi-wave scheduler. While the player is still wanted,
                // the wave cap hasn't been hit and the wave spacing has
                // elapsed, spawn the next response unit at the original scene.
                try
                {
                    int wanted = 0;
                    try { wanted = Game.Player.WantedLevel; } catch { }
                    // Follow-up waves need all of these: the player still wanted, an incident
                    // already open (count > 0), the cap not reached, and more than
                    // NEXT_WAVE_DELAY_MS since the last wave.
                    if (wanted > 0 && wavesDispatchedThisIncident > 0
                        && wavesDispatchedThisIncident < MAX_WAVES_PER_INCIDENT
                        && (nowTick - lastWaveAtMs) > NEXT_WAVE_DELAY_MS)
                    {
                        try { OtbCrashTrail.Danger("Precinct.nextWave", $"wave={wavesDispatchedThisIncident+1}"); } catch { }
                        // This re-enters DispatchToScene with the stored scene, so the distance is
                        // 0 and the call is counted as a follow-up wave. That call also sets
                        // lastWaveAtMs again, so waves come at least 45 s apart. With a cap of 3,
                        // at most two follow-up waves follow the first unit. The wave suffix goes
                        // only into the new unit's description; lastIncidentDesc is left
                        // unchanged.
                        DispatchToScene(lastIncidentScene, lastIncidentSeverity,
                            lastIncidentDesc + $" (wave {wavesDispatchedThisIncident+1})",
                            lastIncidentWitnesses);
                    }
                    // Incident ended (not wanted and 30+ seconds since the last wave) -> reset state
                    // so a new crime is treated as a fresh incident
                    if (wanted == 0 && wavesDispatchedThisIncident > 0
                        && (nowTick - lastWaveAtMs) > 30000)
                    {
                        // The incident closes only after the player has been unwanted for more
                        // than 30 s since the last wave. Zeroing the count and the scene makes the
                        // next DispatchToScene treat its call as a new incident.
                        wavesDispatchedThisIncident = 0;
                        lastIncidentScene = Vector3.Zero;
                    }
                }
                catch { }

                // Update each unit: arrival detection, driver goes on-foot,
                // TTL cleanup
                for (int i = activeUnits.Count - 1; i >= 0; i--)
                {
                    var u = activeUnits[i];
                    if (u == null) { activeUnits.RemoveAt(i); continue; }

                    bool driverAlive = false;
                    bool cruiserAlive = false;
                    try { driverAlive = u.Driver != null && u.Driver.Exists() && !u.Driver.IsDead; } catch { }
                    try { cruiserAlive = u.Cruiser != null && u.Cruiser.Exists(); } catch { }

                    // A unit is dropped only when both the driver and the cruiser are gone. If
                    // either one remains, arrival and TTL handling continue.
                    if (!driverAlive && !cruiserAlive)
                    {
                        activeUnits.RemoveAt(i);
                        continue;
                    }

                    // Arrival detection + on-foot transition.
                    // When the cruiser is within ARRIVAL_RADIUS_M of scene,
                    // the officers get out and the siren is switched off.
                    if (!u.ArrivedAtScene && cruiserAlive)
                    {
                        float distToScene = float.MaxValue;
                        try { distToScene = u.Cruiser.Position.DistanceTo(u.ScenePos); } catch { }
                        // Arrival is judged by the cruiser's position, using the same radius given
                        // to the drive task as its stopping distance.
                        if (distToScene <= ARRIVAL_RADIUS_M)
                        {
                            u.ArrivedAtScene = true;
                            u.ArrivedAtMs = nowTick;
                            try { UI.Notify($"~r~{u.PrecinctName} unit on scene.~s~ Approaching for questions."); } catch { }
                            try { OtbCrashTrail.Danger("Precinct.arrived", u.PrecinctName); } catch { }

                            // Driver and passenger get out of the vehicle.
                            try
                            {
                                if (driverAlive) u.Driver.Task.LeaveVehicle();
                            }
                            catch { }
                            try
                            {
                                if (u.Passenger != null && u.Passenger.Exists())
                                    u.Passenger.Task.LeaveVehicle();
                            }
                            catch { }

                            // Kill the siren — the cruiser sits idle at the scene.
                            try
                            {
                                if (u.Cruiser != null && u.Cruiser.Exists())
                                    u.Cruiser.IsSirenActive = false;
                            }
                            catch { }

                            // The unit is on scene: re-enable vanilla dispatch.
                            SuppressVanillaDispatch(false);
                            // Any one arrival switches vanilla dispatch back on for everyone, even
                            // if other units are still driving.
                            vanillaDispatchSuppressedUntilMs = 0;
                        }
                    }

                    // Two seconds after arrival the driver, once on foot,
                    // announces himself and starts the witness interviews.
                    if (u.ArrivedAtScene && !u.AnnouncedArrival && (nowTick - u.ArrivedAtMs) > 2000)
                    {
                        // The flag is set before the in-vehicle check, so the announcement is
                        // attempted only once. If the driver is still seated at the 2 s mark, no
                        // line is spoken.
                        u.AnnouncedArrival = true;
                        try
                        {
                            if (driverAlive)
                            {
                                bool carDrv = true;
                                try { carDrv = u.Driver.IsInVehicle(); } catch { }
                                if (!carDrv)
                                {
                                    string coLine = "LSPD on scene. Looking for anyone who saw what went down.";
                                    try { PremiumLiveDialog.SpeakOneShotPublic(coLine, u.Driver, "talk_only"); } catch { }
                                    u.InterviewPhase = 0; // 0 = not yet started interviews
                                }
                            }
                        }
                        catch { }
                    }
                    // Witness interview loop. Runs after the cop has announced
                    // his arrival; each tick advances the interview state.
                    if (u.ArrivedAtScene && u.AnnouncedArrival && driverAlive)
                    {
                        // The interview runs only while the driver is alive, and the unit's driver
                        // is the one who conducts the interviews.
                        TickWitnessInterview(u, nowTick);
                    }

                    // Cleanup the spawned peds/vehicle after the TTL
                    if ((nowTick - u.DispatchedAtMs) > UNIT_TTL_MS)
                    {
                        // The TTL counts from dispatch, not from arrival. After 300 s the unit is
                        // released whatever interview phase it is in.
                        CleanupUnit(u);
                        activeUnits.RemoveAt(i);
                    }
                }
            }
            catch { }
        }

        // Witness interview state machine.
        // PHASES:
        //   0 = pick the next witness (or conclude when none is left)
        //   1 = walking to the witness (gives up after 15s)
        //   2 = speaking to the witness; the witness replies after 3s,
        //       the cop moves on after 5.5s
        //   3 = done — investigation concluded
        private static void TickWitnessInterview(DispatchedUnit u, int now)
        {
            try
            {
                // Phase 3 is final. Once the investigation is concluded, nothing runs again for
                // this unit.
                if (u.InterviewPhase >= 3) return;
                var cop = u.Driver;
                if (cop == null || !cop.Exists() || cop.IsDead) return;

                if (u.InterviewPhase == 0)
                {
                    // Pick first witness — if none found, conclude
                    int witnessHandle = PickNextWitness(u);
                    if (witnessHandle == 0)
                    {
                        // Setting phase 3 before concluding means ConcludeInvestigation runs once
                        // per unit.
                        u.InterviewPhase = 3;
                        ConcludeInvestigation(u, now);
                        return;
                    }
                    u.CurrentWitnessHandle = witnessHandle;
                    u.InterviewStartedAtMs = now;
                    u.InterviewPhase = 1;
                    try
                    {
                        var wEnt = Entity.FromHandle(witnessHandle);
                        if (wEnt != null && wEnt.Exists())
                        {
                            var pos = wEnt.Position;
                            // The cop walks to where the witness stood when picked. If the witness
                            // moves, the 4 m range check can fail and the 15 s give-up applies.
                            cop.Task.GoTo(pos, -1);
                        }
                    }
                    catch { }
                }
                else if (u.InterviewPhase == 1)
                {
                    int dt = now - u.InterviewStartedAtMs;
                    if (dt > 15000)
                    {
                        // Witness too far / cop got distracted — give up on them
                        u.InterviewedHandles.Add(u.CurrentWitnessHandle);
                        u.InterviewPhase = 0;
                        return;
                    }
                    try
                    {
                        var w = Entity.FromHandle(u.CurrentWitnessHandle);
                        if (w == null || !w.Exists() || w.IsDead)
                        {
                            u.InterviewedHandles.Add(u.CurrentWitnessHandle);
                            u.InterviewPhase = 0;
                            return;
                        }
                        float dist = cop.Position.DistanceTo(w.Position);
                        // Questioning starts once the cop is within 4 m of the witness.
                        if (dist <= 4.0f)
                        {
                            // In range — start interview
                            string line = CopInterviewLines[(now / 1000) % CopInterviewLines.Length];
                            try { PremiumLiveDialog.SpeakOneShotPublic(line, cop, "talk_only"); } catch { }
                            try { cop.Task.TurnTo(w); } catch { }
                            try { var wp = w as Ped; if (wp != null) wp.Task.TurnTo(cop); } catch { }
                            u.InterviewStartedAtMs = now;
                            u.WitnessReplied = false;
                            u.InterviewPhase = 2;
                        }
                    }
                    catch { }
                }
                else if (u.InterviewPhase == 2)
                {
                    // After 3s of speaking, witness responds, cop records, moves on
                    int dt = now - u.InterviewStartedAtMs;
                    // The reply fires only while 3000–3500 ms have passed since phase 2 began. The
                    // first tick in that window triggers it, once.
                    if (!u.WitnessReplied && dt >= 3000 && dt < 3500)
                    {
                        u.WitnessReplied = true;
                        // Witness responds — pick a generic reply line
                        try
                        {
                            var wEnt = Entity.FromHandle(u.CurrentWitnessHandle);
                            var wped = wEnt as Ped;
                            if (wped != null && wped.Exists() && !wped.IsDead)
                            {
                                // A divisor of 977 instead of 1000 keeps the reply index from
                                // moving in step with the cop line index.
                                string reply = WitnessReplyLines[(now / 977) % WitnessReplyLines.Length];
                                try { PremiumLiveDialog.SpeakOneShotPublic(reply, wped, "talk_only"); } catch { }
                                // Mark as keyEvent in the witness's memory
                                try { OtbCore.NoteKeyEvent(wped, "Talked to LSPD about what I saw."); } catch { }
                            }
                        }
                        catch { }
                    }
                    else if (dt >= 5500)
                    {
                        // After 5.5 s the witness is recorded and phase 0 picks the next one, or
                        // concludes when none are left.
                        u.InterviewedHandles.Add(u.CurrentWitnessHandle);
                        u.CurrentWitnessHandle = 0;
                        u.InterviewPhase = 0; // loop for next witness
                    }
                }
            }
            catch { }
        }

        // Pick next un-interviewed nearby ped who was actually a witness
        private static int PickNextWitness(DispatchedUnit u)
        {
            try
            {
                foreach (var h in u.WitnessHandles)
                {
                    if (h == 0) continue;
                    // Witnesses already handled are skipped, so every listed witness is approached
                    // at most once.
                    if (u.InterviewedHandles.Contains(h)) continue;
                    try
                    {
                        var ped = Entity.FromHandle(h);
                        if (ped == null || !ped.Exists() || ped.IsDead) continue;
                        float d = ped.Position.DistanceTo(u.ScenePos);
                        // Witnesses more than 80 m from the scene are skipped without being
                        // marked, so they can be chosen later if they come back in range.
                        if (d > 80f) continue; // witness walked away — skip
                        return h;
                    }
                    catch { }
                }
            }
            catch { }
            // 0 means no witness is available. Handle 0 is also skipped inside the loop.
            return 0;
        }

        // Final step — if the player is close and may be approached, the cop
        // walks over to question him; otherwise he searches the area.
        private static void ConcludeInvestigation(DispatchedUnit u, int now)
        {
            try
            {
                var cop = u.Driver;
                if (cop == null || !cop.Exists()) return;

                Ped playerPed = null;
                try { playerPed = LSL.player?.Character; } catch { }
                if (playerPed == null || !playerPed.Exists())
                {
                    // No player target
                    FireCopOneShot(cop, "Nothing more to do here. Heading back to the precinct.");
                    return;
                }

                float dist = float.MaxValue;
                try { dist = cop.Position.DistanceTo(playerPed.Position); } catch { }

                // If the player is far away or his live location may not be
                // used, investigate the search area instead of walking to him.
                bool canTalkHello = false;
                try { canTalkHello = OtbPoliceKnowledge.CanUseLivePlayerLocation(cop, playerPed); } catch { }

                // The cop approaches the player only when the player is within 60 m and
                // OtbPoliceKnowledge allows use of the live player location. Otherwise he wanders
                // around the search centre, which falls back to the scene.
                if (dist > 60f || !canTalkHello)
                {
                    GTA.Math.Vector3 sweepTarget = u.ScenePos;
                    try { sweepTarget = OtbPoliceKnowledge.GetSearchCenter(u.ScenePos); } catch { }
                    try { cop.Task.WanderAround(sweepTarget, 45f); } catch { }
                    FireCopOneShot(cop,
                        "Witnesses gave me what they had. I'm checking the area.");
                    return;
                }

                // Walk to player (short range, close-range conversation)
                try { cop.Task.GoTo(playerPed.Position, -1); } catch { }
                FireCopOneShot(cop,
                    "Sir, mind stepping over here? I need to ask you a few questions.");
            }
            catch { }
        }

        // Tiny helper to keep the conclusion code clean
        private static void FireCopOneShot(Ped cop, string line)
        {
            try { PremiumLiveDialog.SpeakOneShotPublic(line, cop, "talk_only"); } catch { }
        }

        private static void CleanupUnit(DispatchedUnit u)
        {
            try
            {
                if (u == null) return;
                // Clearing persistence and marking as no longer needed hands the peds and cruiser
                // back to the game to despawn. They are not deleted here.
                try { if (u.Driver != null && u.Driver.Exists()) u.Driver.IsPersistent = false; } catch { }
                try { if (u.Passenger != null && u.Passenger.Exists()) u.Passenger.IsPersistent = false; } catch { }
                try { if (u.Cruiser != null && u.Cruiser.Exists()) u.Cruiser.IsPersistent = false; } catch { }
                try { if (u.Driver != null && u.Driver.Exists()) u.Driver.MarkAsNoLongerNeeded(); } catch { }
                try { if (u.Passenger != null && u.Passenger.Exists()) u.Passenger.MarkAsNoLongerNeeded(); } catch { }
                try { if (u.Cruiser != null && u.Cruiser.Exists()) u.Cruiser.MarkAsNoLongerNeeded(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// AI prompt context for LSPD peds.
        ///
        /// When a precinct unit has arrived at a crime scene, its officers
        /// get the dispatch reason, the severity tier (1..5) and the
        /// precinct of origin, plus a dialogue protocol, so their lines
        /// become situation-aware.
        ///
        /// Returns empty string if this ped is NOT currently on a precinct
        /// call (so non-investigating cops keep their normal banter).
        /// </summary>
        public static string BuildInvestigationContext(Ped p)
        {
            // An empty string, never null, means this ped is not part of an arrived unit.
            if (!Enabled || p == null || !p.Exists()) return "";
            try
            {
                int handle = p.Handle;
                DispatchedUnit unit = null;
                foreach (var u in activeUnits)
                {
                    // Only units that have arrived give context, so officers still driving keep
                    // their normal dialogue.
                    if (u == null || !u.ArrivedAtScene) continue;
                    int drvH = 0, passH = 0;
                    try { if (u.Driver != null) drvH = u.Driver.Handle; } catch { }
                    try { if (u.Passenger != null) passH = u.Passenger.Handle; } catch { }
                    // The ped is matched by handle against both officers of each unit. A handle of
                    // 0 stands for a missing officer.
                    if (drvH == handle || passH == handle)
                    {
                        unit = u;
                        break;
                    }
                }
                if (unit == null) return "";

                var sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== INVESTIGATION CONTEXT — YOU ARE HERE ON A CALL ===");
                sb.AppendLine("You just rolled up from " + unit.PrecinctName + " responding to a dispatch call. You DO NOT know who did it yet — the witness gave dispatch a description, not a name. You need to figure out if the player you're looking at matches that description OR is just somebody who happened to be in the area.");
                sb.AppendLine("- Dispatch reason: " + (string.IsNullOrEmpty(unit.CrimeDescription) ? "a disturbance was reported" : unit.CrimeDescription));
                sb.AppendLine("- Severity tier: " + unit.CrimeSeverity + "/5");
                sb.AppendLine("- Precinct of origin: " + unit.PrecinctName);
                sb.AppendLine();
                sb.AppendLine("DIALOGUE PROTOCOL (HARD):");
                sb.AppendLine("- Open NEUTRAL. 'LSPD, we got a call. Mind telling me what you saw?' / 'Sir, just want to ask you a few questions.'");
                sb.AppendLine("- If they comply and seem clean → wrap up politely. 'Appreciate the time, we'll keep looking.'");
                sb.AppendLine("- If they get hostile / run / draw → match force ONE step at a time. Verbal warning first, then physical, then weapon.");
                sb.AppendLine("- DO NOT shoot first. Real cops don't open up on civilians who haven't shown a weapon.");
                sb.AppendLine("- DO NOT use street slang. Stay in clipped professional voice.");
                sb.AppendLine();
                sb.AppendLine("BOLO check: see the GANG/VEHICLE/WHEELS context above. If the player's description matches the BOLO from this dispatch, the conversation should escalate naturally — you have probable cause to detain. If not, treat them as a witness, not a suspect.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Cleanup all active units and re-enable vanilla dispatch.
        /// </summary>
        public static void ClearAllUnits()
        {
            try
            {
                SuppressVanillaDispatch(false);
                vanillaDispatchSuppressedUntilMs = 0;
                // All units are released and the list emptied, but the wave count and incident
                // data are left untouched.
                foreach (var u in activeUnits) CleanupUnit(u);
                activeUnits.Clear();
            }
            catch { }
        }

        // Tracking
        public static bool Enabled = true;

        // Police precinct list — station locations on the LS map.
        private static readonly (string Name, Vector3 Pos)[] Precincts = new (string, Vector3)[]
        {
            ("Mission Row PD",      new Vector3( 425.1f,  -979.5f,  30.7f)),
            ("Davis Sheriff's",     new Vector3( 360.4f, -1584.8f,  29.3f)),
            ("Vespucci PD",         new Vector3(-1095.3f, -828.7f,  19.3f)),
            ("Vinewood Sheriff",    new Vector3( 638.0f,    1.0f,   82.7f)),
            ("La Mesa Sheriff",     new Vector3( 826.3f, -1289.7f,  28.2f)),
            ("Rockford Hills PD",   new Vector3(-563.0f,   274.0f,  83.0f)),
            ("Sandy Shores Sheriff",new Vector3(1855.6f,  3683.5f,  34.2f)),
            ("Paleto Bay Sheriff",  new Vector3(-448.4f,  6014.8f,  31.7f)),
        };

        // Multi-wave state: how many cruisers were dispatched for the
        // current incident and its metadata for follow-up waves.
        // Cleared when the player is no longer wanted for 30+ seconds.
        private static int wavesDispatchedThisIncident = 0;
        private static int lastWaveAtMs = 0;
        private static GTA.Math.Vector3 lastIncidentScene = GTA.Math.Vector3.Zero;
        private static string lastIncidentDesc = "";
        private static int lastIncidentSeverity = 0;
        private static List<int> lastIncidentWitnesses = new List<int>();

        private static readonly List<DispatchedUnit> activeUnits = new List<DispatchedUnit>();
        private static int vanillaDispatchSuppressedUntilMs = 0;

        private static readonly string[] CopInterviewLines = new string[]
        {
            "Sir, did you see what happened here?",
            "Ma'am, can you describe what you saw?",
            "You witness the incident? Need a few details.",
            "Step over a sec — I just want to ask what you saw.",
            "Anything you can tell me about the suspect?",
            "What direction did they go after?",
            "Got a description of the vehicle?",
        };

        private static readonly string[] WitnessReplyLines = new string[]
        {
            "I just heard shots, officer. Didn't see who pulled.",
            "It happened fast. Some guy in a car, that's all I got.",
            "I didn't see his face but the ride was distinctive.",
            "I was running for cover, sorry. Didn't catch a plate.",
            "Just told dispatch what I told you. That's all I know.",
            "Yeah I saw em — I gave a description to the lady on the phone.",
            "I don't want to get involved, officer. I really don't.",
        };

        /// <summary>
        /// This holds one cruiser and its two officers, plus their arrival state, interview state
        /// and crime context. Times are Environment.TickCount values in milliseconds.
        /// </summary>
        private sealed class DispatchedUnit
        {
            public Ped Driver;
            public Ped Passenger;
            public Vehicle Cruiser;
            public Vector3 ScenePos;
            public int DispatchedAtMs;
            public bool ArrivedAtScene;
            public string PrecinctName;
            public int CrimeKindCode;

            // Crime-context fields so the investigating cop's
            // AI prompt can reference the actual dispatch reason.
            public int CrimeSeverity;

            // Arrival tracking + witness interview state.
            public int ArrivedAtMs;
            public bool AnnouncedArrival;                 // fired the on-scene announcement
            public string CrimeDescription;
            /// <summary>
            /// This is set when a witness is picked and cleared to 0 after a finished interview. A
            /// give-up leaves the old value until the next pick.
            /// </summary>
            public int CurrentWitnessHandle;              // 0 = none being interviewed
            public int InterviewStartedAtMs;              // start of the current interview phase
            public bool WitnessReplied;                   // witness reply already given in phase 2
            /// <summary>
            /// Every new unit starts in phase 0, which is the int default.
            /// </summary>
            public int InterviewPhase;                    // 0=pick next, 1=walking, 2=speaking, 3=done
            public List<int> WitnessHandles = new List<int>();
            public HashSet<int> InterviewedHandles = new HashSet<int>();
        }
    }
}
