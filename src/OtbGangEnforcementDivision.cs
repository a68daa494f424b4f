using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia;

namespace RaldaLia
{
    /// <summary>
    /// GED - Gang Enforcement Division. The LS equivalent of LAPD's Rampart CRASH unit:
    /// corrupt plainclothes gang squad. Builds a local dossier on player's
    /// gang-related activity and conducts:
    ///   - Surveillance sweeps (unmarked sedan detail parks near player's hood)
    ///   - Field interviews (detectives approach specifically to interrogate)
    ///   - Crooked-cop corruption pitches (bribes, snitch recruitment, evidence-plant threats)
    /// </summary>
    internal static class OtbGangEnforcementDivision
    {
        public static bool Enabled = true;

        // Dossier - per-session record on player.
        public sealed class Dossier
        {
            public int CrimesObserved;          // total gang/drug events seen
            public int GangAffiliation_Strength; // 0-100 how tagged as gang member
            public int LastInteractionGameTime;
            public int BribesAcceptedFromPlayer;
            public int BribesOfferedToPlayer;
            public int SnitchAttempts;
            public bool PlayerHasFlipped;       // they recruited player as CI
            public int LastSurveillanceAtMs;
            public int LastFieldInterviewAtMs;
            public int LastCorruptionOfferAtMs;
            public int DrugSalesObserved;       // separate counter for facilitating-drugs detection
            public int LastDrugInterviewAtMs;
            public string KnownFaction = "";    // best-guess affiliation
            public List<string> RecentZonesActive = new List<string>();
        }

        private static readonly Dossier _dossier = new Dossier();
        // Cadence defaults — bumped to survive late testing / open-world pressure without hard-spamming spawns.
        private const int POLL_INTERVAL_MS = 30000;
        private const int SURVEIL_COOLDOWN_MS = 240000;
        private const int FIELD_INTERVIEW_COOLDOWN_MS = 360000;
        private const int CORRUPTION_COOLDOWN_MS = 900000;
        private static int _lastPollMs = 0;
        // fires once per save-session to announce GED's presence.
        private static bool _firstSightingShown = false;

        // Active surveillance vehicle spawn. One active unit per session.
        private static int _activeSurveillanceVehicleHandle = 0;

        // GED detective ped models.
        private static readonly int[] GED_DETECTIVE_MODELS = new int[]
        {
            1850924338,
            1329648346,
            -1063325247,
            588969535,
        };
        private static readonly int UNMARKED_VEH_HASH = Game.GenerateHash("fugitive"); // black sedan

        // per-ped-handle last live-approach re-task so detectives follow the moving
        // player instead of walking to a stale snapshot.
        private static readonly Dictionary<int, int> _gedApproachRetaskAtMs = new Dictionary<int, int>();
        private static readonly Random _rng = new Random(Environment.TickCount + 382);

        public static void NoteDrugSaleObserved()
        {
            try
            {
                // The other dossier fields are plain writes, so this atomic increment does not
                // make the dossier as a whole thread-consistent.
                System.Threading.Interlocked.Increment(ref _dossier.DrugSalesObserved);
                // Every observed drug sale also counts as a general crime, which keeps
                // CrimesObserved at or above the drug-sale tally from this session.
                _dossier.CrimesObserved = _dossier.CrimesObserved + 1;
            }
            catch { }
        }

        public static Dossier GetDossier() { return _dossier; }

        /// <summary>Called on slow tick. Decides whether to spawn a GED op based on observed gang activity + random chance.</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Subtraction handles TickCount wraparound, because the difference of two ints
                // stays correct across the sign flip. _lastPollMs starts at 0, so the first poll
                // fires at once.
                if (_lastPollMs != 0 && now - _lastPollMs < POLL_INTERVAL_MS) return;
                _lastPollMs = now;
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return;
                // Respect active/open dialog.
                // also skip combat-hot grace window. Ambient GED pressure interrupts gunfight/chase
                // gameplay.
                {
                    bool convActive = false;
                    try { convActive = PremiumLiveDialog.IsConversationActive(); } catch { }
                    if (convActive) return;
                    bool combatHot = false;
                    try { combatHot = OtbCombatPressure.IsHotOrGrace(); } catch { }
                    if (combatHot) return;
                }
                string zone = "";
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                if (!string.IsNullOrEmpty(zone)) AddZoneToRecent(zone);

                int crimeRate = 0;
                try { crimeRate = OtbPlayerProfile.NotorietyScore(); } catch { }
                string faction = "";
                try { faction = OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
                _dossier.KnownFaction = faction;

                // Having any umbrella faction adds a flat 20, so a zero-notoriety player in a
                // faction still passes the 15 floor. Example: notoriety 10 plus faction gives 30,
                // which yields surveil 10, interview 2 and corrupt 0.
                int pressure = crimeRate + (string.IsNullOrEmpty(faction) ? 0 : 20);
                if (pressure < 15) return;
                // A single roll is shared by all three ops, so the bands stack: corrupt is [0,c),
                // interview [c,c+i), surveil [c+i,c+i+s). At most one op fires per poll, and the
                // best case is 18+28+40 = 86 of 100.
                int roll = _rng.Next(100);
                // The surveil chance is pressure/3, capped at 40. Example: pressure 60 gives 20,
                // and pressure 120 or more gives 40.
                int surveilChance = Math.Min(40, pressure / 3);
                // Interviews start only above pressure 20. Example: pressure 60 gives (60-20)/4 =
                // 10, and the value caps at 28 from pressure 132 upward.
                int interviewChance = Math.Min(28, Math.Max(0, (pressure - 20) / 4));
                // Corruption starts only above pressure 40. Example: pressure 60 gives (60-40)/4 =
                // 5, and the value caps at 18 from pressure 112 upward.
                int corruptChance = Math.Min(18, Math.Max(0, (pressure - 40) / 4));

                // 1) Corruption knock
                if (corruptChance > 0 && roll < corruptChance && (_dossier.LastCorruptionOfferAtMs == 0 || (now - _dossier.LastCorruptionOfferAtMs) > CORRUPTION_COOLDOWN_MS))
                {
                    TryCorruptionOffer(player, now);
                }
                // 2) Field interview
                else if (interviewChance > 0 && roll < corruptChance + interviewChance && (_dossier.LastFieldInterviewAtMs == 0 || (now - _dossier.LastFieldInterviewAtMs) > FIELD_INTERVIEW_COOLDOWN_MS))
                {
                    TryFieldInterview(player, now);
                }
                // 3) Surveillance detail
                else if (roll < corruptChance + interviewChance + surveilChance && (_dossier.LastSurveillanceAtMs == 0 || (now - _dossier.LastSurveillanceAtMs) > SURVEIL_COOLDOWN_MS))
                {
                    TrySurveillance(player, now);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GED.tick.ex", ex.Message); } catch { } }
        }

        private static void AddZoneToRecent(string zone)
        {
            try
            {
                // An entry is appended only when the zone differs from the last one, ignoring
                // case, so staying in one zone never fills the list. A→B→A still records A twice.
                if (_dossier.RecentZonesActive.Count == 0 || !string.Equals(_dossier.RecentZonesActive[_dossier.RecentZonesActive.Count - 1], zone, StringComparison.OrdinalIgnoreCase))
                {
                    _dossier.RecentZonesActive.Add(zone);
                    while (_dossier.RecentZonesActive.Count > 5) _dossier.RecentZonesActive.RemoveAt(0);
                }
            }
            catch { }
        }

        /// <summary>Spawns an unmarked black sedan ~24-70m away on a paved road node, with 2 plainclothes officers inside.
        /// They sit. Don't move. The point is psychological - player sees the car, knows GED's keeping an eye.
        /// After ~35s they pull off. Stays on dossier so this fires at most once per ~4 min.</summary>
        private static void TrySurveillance(Ped player, int nowMs)
        {
            try
            {
                Vector3 playerPos = player.Position;
                // STALE-CAR LEAK FIX: dossier cadence (SURVEIL_COOLDOWN_MS) is not enough to stop multiple black
                // sedans stacking over a long session. Skip while an existing surveillance unit is still nearby
                // (ReleaseSurveillanceCar frees the slot).
                if (_activeSurveillanceVehicleHandle != 0)
                {
                    try
                    {
                        Vehicle existing = Entity.FromHandle(_activeSurveillanceVehicleHandle) as Vehicle;
                        // A live car farther than 140m does not block a new spawn. The old handle
                        // is overwritten, and the earlier car is then only released by its own
                        // scheduled ReleaseSurveillanceCar.
                        if (existing != null && existing.Exists() && existing.Position.DistanceTo(playerPos) < 140f) return;
                    }
                    catch { }
                }
                // Spawn ~40m out-of-sight on a road node
                Vector3 spawn = FindSurveillanceRoadNode(playerPos, out float heading);
                // Vector3.Zero is the "not found" sentinel from the node search, and that search
                // never returns the origin itself.
                if (spawn == Vector3.Zero) return;

                int detModel = GED_DETECTIVE_MODELS[_rng.Next(GED_DETECTIVE_MODELS.Length)];
                Model vehModel = new Model(UNMARKED_VEH_HASH);
                Model detModel2 = new Model(detModel);
                try { if (!vehModel.IsLoaded) vehModel.Request(); } catch { }
                try { if (!detModel2.IsLoaded) detModel2.Request(); } catch { }
                // Request() does not load the model synchronously, so a cold model aborts this
                // attempt. The cooldown stamp is not set on any early return, so a later poll can
                // retry once the model is resident.
                if (!vehModel.IsLoaded || !detModel2.IsLoaded)
                {
                    try { OtbCrashTrail.Log("GED.surveillance.modelPending", "veh=" + vehModel.IsLoaded + " ped=" + detModel2.IsLoaded); } catch { }
                    return;
                }

                Vehicle car = World.CreateVehicle(vehModel, spawn, heading);
                if (car == null) return;
                try { vehModel.MarkAsNoLongerNeeded(); } catch { }
                // The slot is claimed before the crew is seeded, so a failure further down still
                // leaves the car blocking new spawns until it is released or leaves the 140m
                // radius.
                _activeSurveillanceVehicleHandle = car.Handle;
                try { car.IsPersistent = true; } catch { }
                try { car.Mods.PrimaryColor = VehicleColor.MetallicBlack; } catch { }
                try { car.Mods.SecondaryColor = VehicleColor.MetallicBlack; } catch { }
                try { Function.Call(Hash.SET_VEHICLE_COLOURS, car, 0, 0); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_EXTRA_COLOURS, car, 0, 0); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_WINDOW_TINT, car, 1); } catch { }
                // UNDERCOVER POSTURE: parked, engine off, handbrake on, lights off, doors locked.
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, car, false, true, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_HANDBRAKE, car, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_LIGHTS, car, 1); } catch { } // 1 = force OFF
                try { Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, car, 4); } catch { }

                // Crew: 2 detectives. Driver parks, observer sits in passenger seat. After timeout, driver pulls off.
                Ped driver = World.CreatePed(detModel2, spawn + new Vector3(0, 0, 1f), 0f);
                if (driver != null) { try { Function.Call(Hash.SET_PED_INTO_VEHICLE, driver, car, -1); } catch { } }
                Ped passenger = World.CreatePed(detModel2, spawn + new Vector3(0, 0, 1f), 0f);
                if (passenger != null) { try { Function.Call(Hash.SET_PED_INTO_VEHICLE, passenger, car, 0); } catch { } }
                // This is released only after both peds are created, because both use the same
                // model.
                try { detModel2.MarkAsNoLongerNeeded(); } catch { }
                if (driver != null) { try { driver.IsPersistent = true; driver.BlockPermanentEvents = true; } catch { } }
                if (passenger != null) { try { passenger.IsPersistent = true; passenger.BlockPermanentEvents = true; } catch { } }
                // Idle them - look at the player (passive surveillance)
                if (driver != null) { try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, driver, player, 30000, 2048, 3); } catch { } }
                if (passenger != null) { try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, passenger, player, 30000, 2048, 3); } catch { } }

                // Soft notify - vague, deniable
                try { UI.Notify("~o~Black sedan across the street.~s~ Could be nothing."); } catch { }
                // one-time GED introduction so it stops being invisible.
                try { ShowFirstSightingToast(); } catch { }

                // After ~35s, detectives drive off
                int vehHandle = car.Handle;
                // The captured handle is re-resolved later because the car may be gone by then.
                // Total lifetime is about 35s parked plus 18s driving before release.
                OtbMainThread.ScheduleIn(35000, () =>
                {
                    try
                    {
                        Vehicle v = Entity.FromHandle(vehHandle) as Vehicle;
                        if (v != null && v.Exists())
                        {
                            Ped drv = null;
                            try { drv = v.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                            if (drv != null && drv.Exists())
                            {
                                // start the engine so they actually pull off.
                                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, v, true, true, true); } catch { }
                                // EXIT FIX: real exit node ~110m away in a random direction.
                                Vector3 exitTarget = FindSurveillanceExitNode(v.Position);
                                if (exitTarget != Vector3.Zero)
                                {
                                    try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, drv, v, exitTarget.X, exitTarget.Y, exitTarget.Z, 12f, 0, UNMARKED_VEH_HASH, 786603, 15f, 1f); } catch { }
                                }
                                else
                                {
                                    // Fallback: wander aimlessly if no navigable node found.
                                    try { Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, drv, v, 12f, 786603); } catch { }
                                }
                            }
                            // despawn window widened so the car has time to clear the area before it can vanish.
                            OtbMainThread.ScheduleIn(18000, () => ReleaseSurveillanceCar(vehHandle));
                        }
                    }
                    catch { }
                });

                // The cooldown is stamped only after a successful spawn, so early returns above
                // never consume the 4-minute window.
                _dossier.LastSurveillanceAtMs = nowMs;
                try { OtbCrashTrail.Log("GED.surveillance", "spawned road=" + spawn); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GED.surveillance.ex", ex.Message); } catch { } }
        }

        // release helper so the crew and car can despawn and the active slot is freed.
        private static void ReleaseSurveillanceCar(int vehHandle)
        {
            try
            {
                Entity e = Entity.FromHandle(vehHandle);
                Vehicle v = e as Vehicle;
                if (v != null && v.Exists())
                {
                    try
                    {
                        Ped drv = v.GetPedOnSeat(VehicleSeat.Driver);
                        if (drv != null) { try { drv.MarkAsNoLongerNeeded(); } catch { } }
                        Ped passen = v.GetPedOnSeat(VehicleSeat.Passenger);
                        if (passen != null) { try { passen.MarkAsNoLongerNeeded(); } catch { } }
                    }
                    catch { }
                    try { v.IsPersistent = false; } catch { }
                    try { v.MarkAsNoLongerNeeded(); } catch { }
                }
            }
            catch { }
            // The slot is cleared only if it still points at this car, so a late release for an
            // older car cannot free a newer car's slot. This runs even when the car has already
            // despawned.
            if (_activeSurveillanceVehicleHandle == vehHandle) _activeSurveillanceVehicleHandle = 0;
        }

        private static Vector3 FindSurveillanceRoadNode(Vector3 playerPos, out float heading)
        {
            heading = 0f;
            try
            {
                // There are 10 evenly spaced bearings, each jittered by up to 0.35 rad. Probe
                // radii cycle 34/40/46/52m with attempt%4.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    double ang = (Math.PI * 2.0 * attempt / 10.0) + (_rng.NextDouble() * 0.35);
                    float dist = 34f + (attempt % 4) * 6f;
                    Vector3 probe = playerPos + new Vector3((float)Math.Cos(ang) * dist, (float)Math.Sin(ang) * dist, 0f);
                    OutputArgument outNode = new OutputArgument();
                    OutputArgument outHead = new OutputArgument();
                    bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, probe.X, probe.Y, probe.Z, outNode, outHead, 1, 3f, 0);
                    Vector3 node = outNode.GetResult<Vector3>();
                    if (ok && node != Vector3.Zero)
                    {
                        float placedDist = node.DistanceTo(playerPos);
                        // Probes sit 34–52m out but snap to the nearest road node, so the snapped
                        // node is rechecked against the 24–70m window advertised in the summary.
                        if (placedDist < 24f || placedDist > 70f) continue;
                        heading = outHead.GetResult<float>();
                        return Ground(node);
                    }
                }
            }
            catch { }
            return Vector3.Zero;
        }

        /// <summary>EXIT NODE: find a real road node ~110m away in a random direction, for
        /// detectives to drive toward and despawn. Returns Vector3.Zero on failure (caller falls back to wander).</summary>
        private static Vector3 FindSurveillanceExitNode(Vector3 carPos)
        {
            try
            {
                double ang = _rng.NextDouble() * Math.PI * 2.0;
                Vector3 probe = carPos + new Vector3((float)Math.Cos(ang) * 110f, (float)Math.Sin(ang) * 110f, 0f);
                OutputArgument outNode = new OutputArgument();
                Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE, probe.X, probe.Y, probe.Z, outNode, 1, 3f, 0);
                Vector3 node = outNode.GetResult<Vector3>();
                if (node == Vector3.Zero) return Vector3.Zero;
                return Ground(node);
            }
            catch { return Vector3.Zero; }
        }

        private static Vector3 Ground(Vector3 pos)
        {
            try
            {
                OutputArgument outZ = new OutputArgument();
                // The ground probe starts 3m above the node so that a node slightly below the
                // surface still finds ground.
                bool found = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, pos.X, pos.Y, pos.Z + 3f, outZ, false);
                if (found)
                {
                    float z = outZ.GetResult<float>();
                    // A hit more than 35m away from the node's own height is treated as the wrong
                    // surface (a roof or underpass), and the raw node is kept.
                    if (Math.Abs(z - pos.Z) < 35f) return new Vector3(pos.X, pos.Y, z);
                }
            }
            catch { }
            return pos;
        }

        /// <summary>Plainclothes detective approaches on foot, initiates a "field interview" by walking up to player.
        /// The opener fires once the detective is within talking distance.</summary>
        private static void TryFieldInterview(Ped player, int nowMs)
        {
            try
            {
                // Only on-foot players are interviewed. A skip here returns before the cooldown
                // stamp, so the next eligible poll can try again.
                if (player.IsInVehicle()) return; // foot interviews only
                // Spawn detective ~15m out in a random direction.
                Vector3 playerPos = player.Position;
                float ang = (float)(_rng.NextDouble() * Math.PI * 2);
                // The spawn point is a raw 15m offset at the player's height with no road or
                // ground check, so it can land inside geometry.
                Vector3 spawn = playerPos + new Vector3((float)Math.Cos(ang) * 15f, (float)Math.Sin(ang) * 15f, 0f);

                int detModel = GED_DETECTIVE_MODELS[_rng.Next(GED_DETECTIVE_MODELS.Length)];
                Model detModel2 = new Model(detModel);
                try { if (!detModel2.IsLoaded) detModel2.Request(); } catch { }
                if (!detModel2.IsLoaded)
                {
                    try { OtbCrashTrail.Log("GED.interview.modelPending", detModel.ToString()); } catch { }
                    return;
                }
                Ped det = World.CreatePed(detModel2, spawn, 0f);
                // The model is released right after CreatePed, even if det is null, so the request
                // never leaks on a failed spawn.
                try { detModel2.MarkAsNoLongerNeeded(); } catch { }
                if (det == null) return;
                try { det.IsPersistent = true; det.BlockPermanentEvents = true; } catch { }

                // Walk to player. TASK_GO_TO_ENTITY(ped, target, duration, distance, speed, p5, p6)
                try { Function.Call(Hash.TASK_GO_TO_ENTITY, det, player, -1, 1.8f, 1.5f, 0, 0); } catch { }
                int detHandle = det.Handle;
                int approachStart = nowMs;
                // The first contact check runs 1.5s in. Later checks run every 0.8s until the
                // detective is within 3.5m or 20s have passed since the spawn time.
                OtbMainThread.ScheduleIn(1500, () => TickFieldInterviewApproach(detHandle, approachStart));

                _dossier.LastFieldInterviewAtMs = nowMs;
                try { OtbCrashTrail.Log("GED.interview", "spawned"); } catch { }
                try { ShowFirstSightingToast(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GED.interview.ex", ex.Message); } catch { } }
        }

        private static void ShowFirstSightingToast()
        {
            // The flag is static and never reset in this class, so the toast shows once per script
            // load, whichever op spawns first.
            if (_firstSightingShown) return;
            _firstSightingShown = true;
            try { UI.Notify("~r~Gang Enforcement Division~s~ pulled your file. ~o~Plainclothes detectives in unmarked black sedans.~s~ Watch your back."); } catch { }
            try { OtbCrashTrail.Log("GED.firstSighting", ""); } catch { }
        }

        // wait until the detective actually reaches conversational distance, then hand off to
        // PremiumLiveDialog.PublicSpeakAsPed and start handsfree with the ped. The hail fires ON CONTACT;
        // until then the check re-runs every 0.8s, giving up after 20s.
        private static void TickFieldInterviewApproach(int detHandle, int startedAtMs)
        {
            int age = Environment.TickCount - startedAtMs;
            // On timeout, or when the detective is dead or gone, the detective is released.
            if (age > 20000) { ReleaseGedDetective(detHandle); return; } // gave up
            try
            {
                Ped player = LSL.player?.Character;
                Entity e = Entity.FromHandle(detHandle);
                // Entity.FromHandle can return null or a non-ped for a reused handle, and the
                // pattern match rejects both.
                if (player == null || !(e is Ped det)) return;
                if (!det.Exists() || det.IsDead) { ReleaseGedDetective(detHandle); return; }
                float d = player.Position.DistanceTo(det.Position);
                if (d > 3.5f)
                {
                    // follow a MOVING player instead of stopping at the stale approach snapshot.
                    RefreshGedApproach(det, player, detHandle);
                    OtbMainThread.ScheduleIn(800, () => TickFieldInterviewApproach(detHandle, startedAtMs));
                    return;
                }
                // Close enough - have the detective hail.
                try { det.Task.ClearAll(); } catch { }
                try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, det, player, 1500); } catch { }
                string opener = PickFieldInterviewOpener();
                try { PremiumLiveDialog.PublicSpeakAsPed(det, opener); } catch { }
                try { PremiumLiveDialog.TryStartHandsfreeWithPed(det); } catch { }
                // The throttle entry is dropped on contact or timeout, and ped handles can be
                // reused by the game.
                ReleaseGedDetective(detHandle);
                try { OtbCrashTrail.Log("GED.interview.opened", ""); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GED.interview.approach.ex", ex.Message); } catch { } }
        }

        // OFFICER MOVEMENT FIX. Re-issues the go-to task (at most every 2s per detective) so the
        // detective tracks a moving player, and has them look at the player.
        private static void RefreshGedApproach(Ped det, Ped player, int detHandle)
        {
            try
            {
                if (det == null || player == null) return;
                int now = Environment.TickCount;
                int lastRetask;
                // The go-to task is re-issued at most once every 2s per handle, even though the
                // contact check runs every 0.8s. The first call for a handle always goes through.
                if (_gedApproachRetaskAtMs.TryGetValue(detHandle, out lastRetask) && now - lastRetask < 2000) return;
                _gedApproachRetaskAtMs[detHandle] = now;
                // Re-tasks use a larger stop distance and speed (2.4m, 2.0) than the initial
                // approach (1.8m, 1.5), so the detective closes in faster on a moving player.
                Function.Call(Hash.TASK_GO_TO_ENTITY, det, player, -1, 2.4f, 2.0f, 0, 0);
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, det, player, 3500, 2048, 3);
            }
            catch { }
        }

        private static void ReleaseGedDetective(int detHandle)
        {
            try
            {
                Ped p = Entity.FromHandle(detHandle) as Ped;
                if (p != null && p.Exists()) { p.IsPersistent = false; p.MarkAsNoLongerNeeded(); }
            }
            catch { }
            _gedApproachRetaskAtMs.Remove(detHandle);
        }

        private static string PickFieldInterviewOpener()
        {
            try { return FIELD_INTERVIEW_OPENERS[_rng.Next(FIELD_INTERVIEW_OPENERS.Length)]; }
            catch { return "GED detective. We need to talk."; }
        }

        private static readonly string[] FIELD_INTERVIEW_OPENERS = new string[]
        {
            "GED. We've been keeping an eye on you. Got a minute?",
            "Hey. Walk with me. We need to talk about some things.",
            "Detective with the Gang Enforcement Division. You know why I'm here.",
            "We've been hearing your name a lot lately. Wanna explain that?",
            "I got a file on you with your name on every page. Lemme see your ID.",
            "Sweep team. We're not patrol. You're gonna wanna pay attention.",
            "GED. Got some questions about that situation in Strawberry last week.",
            "Just stopping by for a chat. You're not in cuffs YET. Don't make me change that.",
        };

        /// <summary>Crooked cop pitch - they know something about player, set up a deal.</summary>
        private static void TryCorruptionOffer(Ped player, int nowMs)
        {
            try
            {
                // As with interviews, in-vehicle players are skipped before the cooldown and bribe
                // counter are touched.
                if (player.IsInVehicle()) return;
                Vector3 playerPos = player.Position;
                float ang = (float)(_rng.NextDouble() * Math.PI * 2);
                Vector3 spawn = playerPos + new Vector3((float)Math.Cos(ang) * 12f, (float)Math.Sin(ang) * 12f, 0f);

                int detModel = GED_DETECTIVE_MODELS[_rng.Next(GED_DETECTIVE_MODELS.Length)];
                Model detModel2 = new Model(detModel);
                try { if (!detModel2.IsLoaded) detModel2.Request(); } catch { }
                if (!detModel2.IsLoaded)
                {
                    try { OtbCrashTrail.Log("GED.corruption.modelPending", detModel.ToString()); } catch { }
                    return;
                }
                Ped det = World.CreatePed(detModel2, spawn, 0f);
                try { detModel2.MarkAsNoLongerNeeded(); } catch { }
                if (det == null) return;
                try { det.IsPersistent = true; det.BlockPermanentEvents = true; } catch { }

                // the approach tick just walks the detective in; the corruption opener fires
                // via OtbMainThread.ScheduleIn once the detective is within ~3.5m.
                try { Function.Call(Hash.TASK_GO_TO_ENTITY, det, player, -1, 1.8f, 1.5f, 0, 0); } catch { }
                int detHandle = det.Handle;
                int startMs = nowMs;
                OtbMainThread.ScheduleIn(1500, () =>
                {
                    TickFieldInterviewApproach_Corruption(detHandle, startMs);
                });

                _dossier.LastCorruptionOfferAtMs = nowMs;
                // This counts pitches spawned, not pitches delivered, so it goes up even if the
                // detective never reaches the player.
                _dossier.BribesOfferedToPlayer++;
                try { OtbCrashTrail.Log("GED.corruption.spawned", ""); } catch { }
                try { ShowFirstSightingToast(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GED.corruption.ex", ex.Message); } catch { } }
        }

        // same deferred handoff for the corruption pitch (see TickFieldInterviewApproach note).
        private static void TickFieldInterviewApproach_Corruption(int detHandle, int startedAtMs)
        {
            try
            {
                int age = Environment.TickCount - startedAtMs;
                if (age > 20000) { ReleaseGedDetective(detHandle); return; }
                Ped player = LSL.player?.Character;
                Entity e = Entity.FromHandle(detHandle);
                if (player == null || !(e is Ped det)) return;
                if (!det.Exists() || det.IsDead) { ReleaseGedDetective(detHandle); return; }
                float d = player.Position.DistanceTo(det.Position);
                if (d > 3.5f)
                {
                    // re-task the corruption detective too.
                    RefreshGedApproach(det, player, detHandle);
                    OtbMainThread.ScheduleIn(800, () => TickFieldInterviewApproach_Corruption(detHandle, startedAtMs));
                    return;
                }
                try { det.Task.ClearAll(); } catch { }
                try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, det, player, 1500); } catch { }
                string opener = PickCorruptionOpener();
                try { PremiumLiveDialog.PublicSpeakAsPed(det, opener); } catch { }
                try { PremiumLiveDialog.TryStartHandsfreeWithPed(det); } catch { }
                ReleaseGedDetective(detHandle);
                try { OtbCrashTrail.Log("GED.corruption.opened", ""); } catch { }
            }
            catch { }
        }

        private static string PickCorruptionOpener()
        {
            try
            {
                // The drug pitch needs at least 5 logged sales and is then chosen 60% of the time.
                // Otherwise the general pool is used.
                if (_dossier.DrugSalesObserved >= 5 && _rng.Next(100) < 60)
                {
                    return DRUG_CORRUPTION_OPENERS[_rng.Next(DRUG_CORRUPTION_OPENERS.Length)];
                }
                return CORRUPTION_OPENERS[_rng.Next(CORRUPTION_OPENERS.Length)];
            }
            catch { return "We can make a deal. Talk to me."; }
        }

        private static readonly string[] CORRUPTION_OPENERS = new string[]
        {
            "Look. We can make that case in Strawberry go away. Cost you fifteen grand. Think about it.",
            "I'm gonna level with you. Help us pin one on your boys, and that file on my desk disappears.",
            "Easy way or hard way. Cash in my pocket and you walk. Or I drag this out a year.",
            "Twenty grand, the witness recants. You decide.",
            "We can be friends or we can be enemies. Friends pay better.",
            "Snitch on the OG for me, you get protection plus five grand a month. Think about it.",
            "You're not stupid. We BOTH know how this works. What's in your pocket says how this goes.",
        };

        /// <summary>drug-trafficker pitch variant - picked 60% of the time when player has 5+ DrugSalesObserved.</summary>
        private static readonly string[] DRUG_CORRUPTION_OPENERS = new string[]
        {
            "We been watching your corner. Twenty grand a month and that corner stays open. We protect it.",
            "Give us your supplier and that whole operation is YOURS — no LSPD pressure, no rival pressure. Just a cut to us.",
            "You're moving real weight. That's federal time. Or it's twenty-five grand a month and we look the other way.",
            "Your plug is sloppy. We been peeping his moves for weeks. Give him up and you get his territory plus protection.",
            "Pay the tax. Fifteen percent of monthly to us, your corner doesn't get raided. Easy math.",
            "We can lock up your competition tomorrow. All we need is what you tell us about Hector and your network.",
        };

        /// <summary>True if a ped model hash is one of the GED detective bodies.</summary>
        public static bool IsGedDetective(Ped p)
        {
            if (p == null) return false;
            try
            {
                int hash = p.Model.Hash;
                // Detection is by model hash only, so any ped using one of these models gets the
                // GED override, including ones not spawned here.
                foreach (int m in GED_DETECTIVE_MODELS) if (m == hash) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Context block injected into PremiumLiveDialog when the speaking ped is a GED detective.
        /// Forces crooked-cop corp vocabulary + locks them out of friendly/casual register and tells them what they know.</summary>
        public static string BuildGedContextBlock(Ped target)
        {
            // An empty string means "not GED", and callers can append the result unconditionally.
            if (!IsGedDetective(target)) return "";
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("=== GED DETECTIVE OVERRIDE — HARD RULE ===");
                sb.AppendLine("YOU ARE A GED (Gang Enforcement Division) detective — LSPD's corrupt plainclothes anti-gang unit, the LS equivalent of LAPD's Rampart CRASH. Suit + earpiece. You are NOT regular patrol. You are brutal, cynical, well-informed, and willing to take a bribe if the price is right.");
                sb.AppendLine("YOUR SPEECH STYLE: corporate-cop with corrupt undertones. 'We been watchin you', 'we know about that thing in Strawberry', 'don't waste my time lying — your file is on my desk'. Drop names of zones the player frequents. Reference the dossier confidently. Imply you have witnesses, photos, surveillance. Use cop jargon: 'subject', 'POI', 'CI' (confidential informant), 'flip' (snitch).");
                sb.AppendLine("BEHAVIORS: (1) intimidate first, (2) offer a deal — either a bribe to clear a case ($5K-$25K), or recruitment as a snitch on the player's gang for protection + money. (3) escalate to threats if player smart-mouths — 'we can plant evidence', 'we can make your boys think you flipped already', 'we can take you for a ride'. (4) NEVER be friendly without ulterior motive.");
                sb.Append("DOSSIER ON PLAYER: ");
                sb.Append("crimes_observed=").Append(_dossier.CrimesObserved);
                sb.Append(", gang=").Append(string.IsNullOrEmpty(_dossier.KnownFaction) ? "unclear" : _dossier.KnownFaction);
                if (_dossier.RecentZonesActive.Count > 0)
                {
                    sb.Append(", recent_zones=").Append(string.Join("/", _dossier.RecentZonesActive.ToArray()));
                }
                sb.Append(", prior_bribes_taken=").Append(_dossier.BribesAcceptedFromPlayer);
                sb.Append(", flipped_already=").Append(_dossier.PlayerHasFlipped);
                sb.Append(", drug_sales_logged=").Append(_dossier.DrugSalesObserved);
                sb.AppendLine();
                // The drug block appears from 5 sales, and the heavy-dealer deal is added from 15.
                if (_dossier.DrugSalesObserved >= 5)
                {
                    sb.AppendLine();
                    sb.AppendLine("=== KNOWN DRUG OPERATION ===");
                    sb.AppendLine("Player has " + _dossier.DrugSalesObserved + " confirmed drug sales logged. You KNOW they're slangin. Lean into this:");
                    sb.AppendLine("- 'We been watching your corner.'");
                    sb.AppendLine("- 'We know who your plug is. Don't insult my intelligence.'");
                    sb.AppendLine("- 'You're moving real weight. Real weight catches federal time.'");
                    if (_dossier.DrugSalesObserved >= 15)
                    {
                        sb.AppendLine("HEAVY DEALER — offer them THE deal: 'Twenty grand a month, we look the other way on your operation. You touch our cut, we bury you.' OR 'Give us your supplier, we give you the whole corner with our blessing.'");
                    }
                }
                sb.AppendLine("FORBIDDEN: hood slang ('twin', 'on god', 'fasho'), country drawl, friendly civilian chat. You are NOT a regular cop. NOT SWAT. NOT FIB. You are GED — your own thing.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// The format is 8 pipe-separated fields, with zones comma-joined. Faction or zone names
        /// containing '|' or ',' would shift the fields on load.
        /// </summary>
        public static string SerializeDossier()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(_dossier.CrimesObserved).Append('|');
                sb.Append(_dossier.GangAffiliation_Strength).Append('|');
                sb.Append(_dossier.KnownFaction ?? "").Append('|');
                sb.Append(string.Join(",", _dossier.RecentZonesActive.ToArray())).Append('|');
                sb.Append(_dossier.BribesAcceptedFromPlayer).Append('|');
                sb.Append(_dossier.BribesOfferedToPlayer).Append('|');
                sb.Append(_dossier.SnitchAttempts).Append('|');
                // DrugSalesObserved and all the timestamps are not saved, so drug-sale history and
                // cooldowns reset on restore.
                sb.Append(_dossier.PlayerHasFlipped);
                return sb.ToString();
            }
            catch { return ""; }
        }

        public static void DeserializeDossier(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            try
            {
                string[] parts = s.Split('|');
                // Fewer than 8 fields leaves the dossier untouched. Extra fields are ignored.
                if (parts.Length < 8) return;
                // A TryParse failure writes 0 or false into that field instead of keeping the old
                // value.
                int.TryParse(parts[0], out _dossier.CrimesObserved);
                int.TryParse(parts[1], out _dossier.GangAffiliation_Strength);
                _dossier.KnownFaction = parts[2] ?? "";
                // An empty zones field restores as an empty list, because empty entries are
                // removed. The list is not trimmed to 5 on load.
                _dossier.RecentZonesActive = new List<string>(parts[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                int.TryParse(parts[4], out _dossier.BribesAcceptedFromPlayer);
                int.TryParse(parts[5], out _dossier.BribesOfferedToPlayer);
                int.TryParse(parts[6], out _dossier.SnitchAttempts);
                bool.TryParse(parts[7], out _dossier.PlayerHasFlipped);
            }
            catch { }
        }

        public static string DiagSummary()
        {
            try
            {
                return "crimes=" + _dossier.CrimesObserved + " faction=" + _dossier.KnownFaction
                    + " bribesTaken=" + _dossier.BribesAcceptedFromPlayer
                    + " flipped=" + _dossier.PlayerHasFlipped;
            }
            catch { return "?"; }
        }
    }
}
