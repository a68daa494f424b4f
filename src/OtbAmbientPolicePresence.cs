/*
 * Spawns and runs a small pool of ambient police cars near the player, and lends them to other
 * code for traffic stops and witness checks. OnTick is throttled to one pass every five seconds.
 * Each pass drops units that are dead, too far away or too old, then re-tasks the rest, then may
 * spawn one more car on a hidden road node. The static `_units` list is the shared state, and
 * every method re-resolves its stored handles before using them. The claim methods pick the
 * best-scoring free unit, or else a nearby cop car from world traffic, and mark a chosen unit busy
 * for three minutes.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using Math = System.Math;
using Vector3 = GTA.Math.Vector3;

namespace RaldaLia
{
    internal static class OtbAmbientPolicePresence
    {
        /// <summary>
        /// Master switch: OnTick, both claim methods and CanAnyUnitObserveVehicle return at once
        /// while it is false.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Zero means OnTick has not run yet, so the first call is never throttled.
        /// </summary>
        private static int _lastTickAtMs;
        /// <summary>
        /// Set only when a spawn succeeds, so a failed spawn is retried on the next five-second
        /// pass instead of waiting out the full spawn gap.
        /// </summary>
        private static int _lastSpawnAtMs;
        private const int TICK_GAP_MS = 5000;
        private const int SPAWN_GAP_MS = 35000;
        private const int MAX_UNITS   = 2;
        /// <summary>
        /// Cleanup measures age from SpawnedAtMs, so a claim does not extend a unit's lifetime and
        /// a claimed unit can still expire or be dropped for distance.
        /// </summary>
        private const int UNIT_TTL_MS = 420000; // 7 minutes

        /// <summary>
        /// One spawned police car and its crew. The entities are kept as raw handles, and
        /// ResolveVehicle, ResolveDriver and ResolvePassenger turn them back into live objects or
        /// null on each use.
        /// </summary>
        private sealed class Unit
        {
            public int VehicleHandle;
            public int DriverHandle;
            /// <summary>
            /// Zero unless an undercover unit got a passenger; marked units never carry one.
            /// </summary>
            public int PassengerHandle;
            /// <summary>
            /// Zero when no blip exists. Only undercover units that spawn moving get a blip, and
            /// DeleteBlip resets this to zero.
            /// </summary>
            public int BlipHandle;
            public bool Undercover;
            public bool Parked;
            /// <summary>
            /// Point the undercover orbit circles. RouteUndercoverUnit moves it to the player when
            /// it is zero or more than 110 m from them.
            /// </summary>
            public Vector3 SearchCenter;
            /// <summary>
            /// Incremented on each route attempt, so successive orbit targets step about 0.9 rad
            /// around SearchCenter.
            /// </summary>
            public int RouteIndex;
            public int SpawnedAtMs;
            /// <summary>
            /// Throttle stamp for re-tasking: every 25 s for marked wanderers and every 14 s for
            /// undercover routing. Claims also set it.
            /// </summary>
            public int LastTaskAtMs;
            public int LastLookAtMs;
            /// <summary>
            /// While this lies in the future the unit is on loan: TickUnits leaves it alone and
            /// neither claim method picks it again. Zero means it has never been claimed.
            /// </summary>
            public int ClaimedUntilMs;
        }

        private static readonly List<Unit> _units = new List<Unit>();
        /// <summary>
        /// Seeded from the tick count mixed with a constant. All spawn, parking, model and route
        /// randomness draws from this one generator.
        /// </summary>
        private static readonly Random _rng = new Random(unchecked(Environment.TickCount ^ 0x5031));

        public static void OnTick()
        {
            if (!Enabled) return;

            int now = Environment.TickCount;
            // Tick subtraction keeps the gap check working as a difference even when the raw
            // counter values are large.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_GAP_MS) return;
            _lastTickAtMs = now;

            try
            {
                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return;

                // Cleanup runs before TickUnits so that no task is issued to a unit that is about
                // to be released.
                Cleanup(now, player);
                TickUnits(now, player);

                // Only low-volume roaming. Enough to feel real; not a police invasion.
                if (_units.Count >= MAX_UNITS) return;
                // Example: a spawn succeeded at t=100000 ms; a pass at t=130000 is 30000 ms later,
                // under the 35000 ms gap, so it returns; the pass at t=135000 may spawn.
                if (_lastSpawnAtMs != 0 && now - _lastSpawnAtMs < SPAWN_GAP_MS) return;

                bool driving = false;
                try { driving = player.IsInVehicle(); } catch { }
                // A player on foot skips 20% of spawn chances, so cars appear more slowly around a
                // walking player.
                if (!driving && _rng.Next(100) < 20) return;

                // At most one undercover unit exists at a time; when none exists, each spawn has a
                // 35% chance to be undercover.
                bool wantUndercover =
                    !_units.Exists(u => u.Undercover) &&
                    _rng.Next(100) < 35;

                if (TrySpawnUnit(player, wantUndercover))
                    _lastSpawnAtMs = now;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AmbientPolice.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Picks a police car and driver to stage a traffic stop on the player, preferring managed
        /// units and falling back to world traffic. On success the crew is made persistent,
        /// reactive and aggressive with the siren on, and a managed unit is marked busy for 180 s.
        /// On any failure both outputs are null and the result is false.
        /// </summary>
        public static bool TryClaimTrafficStopUnit(Ped player, out Ped copPed, out Vehicle copVeh, string reason)
        {
            copPed = null;
            copVeh = null;
            if (!Enabled) return false;

            try
            {
                int now = Environment.TickCount;
                Unit best = null;
                float bestScore = float.MaxValue;
                Vector3 playerPos = player.Position;

                foreach (Unit u in _units)
                {
                    if (u == null) continue;
                    // Claimed units are skipped until their claim runs out, so two stops never
                    // share a unit.
                    if (u.ClaimedUntilMs != 0 && u.ClaimedUntilMs > now) continue; // already busy with another stop

                    Vehicle v = ResolveVehicle(u);
                    Ped d     = ResolveDriver(u);
                    if (v == null || d == null) continue;
                    if (!IsTrafficOfficerPed(d)) continue;

                    float dist = v.Position.DistanceTo(playerPos);
                    // Only cars between 25 and 230 m qualify. A car that is both on screen and
                    // closer than 80 m is also skipped, so the stop comes from a car the player
                    // has not just been watching.
                    if (dist < 25f || dist > 230f) continue;
                    if (IsVisibleOnScreen(v) && dist < 80f) continue; // skip units close enough and on screen

                    // Lower is better, and parked and undercover units are penalised. Example: a
                    // parked undercover car at 100 m scores 130 and a moving marked car at 120 m
                    // scores 120, so the marked car wins.
                    float score = dist + (u.Parked ? 20f : 0f) + (u.Undercover ? 10f : 0f);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = u;
                        copVeh = v;
                        copPed = d;
                    }
                }

                // Fall back to a nearby world cop vehicle.
                if (best == null)
                {
                    // In this branch the outputs come from world traffic, `best` stays null, and
                    // no unit state is updated below.
                    if (!TryFindVanillaCopVehicle(player, out copPed, out copVeh)) return false;
                }

                try
                {
                    copPed.IsPersistent = true;
                    // Ambient spawns block permanent events, so this turns reactions back on for
                    // the stop.
                    copPed.BlockPermanentEvents = false;
                }
                catch { }

                try { Function.Call(Hash.SET_PED_AS_COP, copPed, true); } catch { }
                try { Function.Call(Hash.SET_DRIVER_ABILITY, copPed, 1.00f); } catch { }
                try { Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, copPed, 0.58f); } catch { }      // aggressive-ish routine stop
                try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, copVeh, true, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, true); } catch { }

                if (best != null)
                {
                    best.Parked = false;
                    // Holds the unit for three minutes. TickUnits skips it until then, after which
                    // it goes back to patrol as a moving unit because Parked was cleared.
                    best.ClaimedUntilMs = now + 180_000;
                    best.LastTaskAtMs = now;
                    // The surveillance blip is removed once the unit is working a stop.
                    try { DeleteBlip(best); } catch { }
                }

                try { OtbCrashTrail.Log("AmbientPolice.claim", "reason=" + reason + " dist=" + ((int)bestScore).ToString()); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AmbientPolice.claim.ex", ex.Message); } catch { }
                copPed = null;
                copVeh = null;
                return false;
            }
        }

        /// <summary>
        /// Picks a police crew that can actually see the player's current vehicle, for a quiet
        /// observation rather than a stop. It returns false at once if the player is not in a
        /// vehicle. Units must be 18–190 m from the player and pass UnitCanObserveVehicle, and the
        /// crew is set up with lower aggressiveness and no siren.
        /// </summary>
        public static bool TryClaimObservationUnit(Ped player, out Ped copPed, out Vehicle copVeh, string reason)
        {
            copPed = null;
            copVeh = null;
            if (!Enabled) return false;

            try
            {
                int now = Environment.TickCount;
                Unit best = null;
                float bestScore = float.MaxValue;
                Vector3 playerPos = player.Position;
                Vehicle observedPedVeh = null;
                try { if (player.IsInVehicle()) observedPedVeh = player.CurrentVehicle; } catch { }
                // Observation is about a vehicle, so a player on foot never yields a claim.
                if (observedPedVeh == null || !observedPedVeh.Exists()) return false;

                foreach (Unit u in _units)
                {
                    if (u == null) continue;
                    if (u.ClaimedUntilMs != 0 && u.ClaimedUntilMs > now) continue;

                    Vehicle v = ResolveVehicle(u);
                    Ped d     = ResolveDriver(u);
                    if (v == null || d == null) continue;
                    if (!IsTrafficOfficerPed(d)) continue;

                    float dist = v.Position.DistanceTo(playerPos);
                    if (dist < 18f || dist > 190f) continue;

                    bool real;
                    float coneScore;
                    string basis;
                    real = UnitCanObserveVehicle(u, observedPedVeh, out basis);
                    if (!real) continue;

                    // Unlike the traffic-stop score, undercover units get a bonus here. Example:
                    // undercover at 100 m scores 92 and marked at 95 m scores 95, so the
                    // undercover car wins.
                    coneScore = dist + (u.Parked ? 10f : 0f) + (u.Undercover ? -8f : 0f);
                    if (coneScore < bestScore)
                    {
                        bestScore = coneScore;
                        best = u;
                        copVeh = v;
                        copPed = d;
                    }
                }

                if (best == null)
                {
                    // The fallback requires the world car's driver to pass the same line-of-sight
                    // check, with no on-screen exclusion.
                    if (!TryFindVanillaCopVehicleVisibleEnough(player, observedPedVeh, out copPed, out copVeh)) return false;
                }

                try
                {
                    copPed.IsPersistent = true;
                    copPed.BlockPermanentEvents = false;
                }
                catch { }

                try { Function.Call(Hash.SET_PED_AS_COP, copPed, true); } catch { }
                try { Function.Call(Hash.SET_DRIVER_ABILITY, copPed, 1.00f); } catch { }
                try { Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, copPed, 0.42f); } catch { } // do not look actively hostile at first; this is observation
                try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, copVeh, true, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, false); } catch { }

                if (best != null)
                {
                    best.Parked = false;
                    best.ClaimedUntilMs = now + 180_000;
                    best.LastTaskAtMs = now;
                    try { DeleteBlip(best); } catch { }
                }

                try { OtbCrashTrail.Log("AmbientPolice.observeClaim", "reason=" + reason + " dist=" + ((int)bestScore).ToString()); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AmbientPolice.observeClaim.ex", ex.Message); } catch { }
                copPed = null;
                copVeh = null;
                return false;
            }
        }

        /// <summary>
        /// Reports whether any managed unit within `range` metres, measured from the unit's car to
        /// the target, can witness the vehicle. It returns on the first match in list order rather
        /// than the nearest, and claimed units are included. `basis` is the match description from
        /// UnitCanObserveVehicle, or empty on false or on an exception.
        /// </summary>
        public static bool CanAnyUnitObserveVehicle(Vehicle observedVeh, float range, out string basis)
        {
            basis = "";
            if (!Enabled || observedVeh == null) return false;

            try
            {
                if (!observedVeh.Exists()) return false;
                foreach (Unit u in _units)
                {
                    if (u == null) continue;
                    Vehicle v = ResolveVehicle(u);
                    if (v == null || !v.Exists()) continue;
                    float dist = v.Position.DistanceTo(observedVeh.Position);
                    if (dist > range) continue;
                    if (!UnitCanObserveVehicle(u, observedVeh, out basis)) continue;
                    return true;
                }
            }
            catch { }

            basis = "";
            return false;
        }

        /// <summary>
        /// Checks in a fixed order: driver sight, then passenger sight, then the car itself facing
        /// the target. The first pass decides the result and sets basis, for example
        /// "marked_driver_" followed by the ped handle.
        /// </summary>
        private static bool UnitCanObserveVehicle(Unit u, Vehicle observedVeh, out string basis)
        {
            basis = "";
            try
            {
                if (u == null || observedVeh == null || !observedVeh.Exists()) return false;
                Vehicle pv = ResolveVehicle(u);
                if (pv == null || !pv.Exists()) return false;

                Ped driver = ResolveDriver(u);
                Ped pass = ResolvePassenger(u);

                if (PedCanObserveVehicle(driver, observedVeh))
                {
                    basis = (u.Undercover ? "undercover_driver_" : "marked_driver_") + driver.Handle.ToString();
                    return true;
                }

                if (PedCanObserveVehicle(pass, observedVeh))
                {
                    basis = (u.Undercover ? "undercover_passenger_" : "marked_passenger_") + pass.Handle.ToString();
                    return true;
                }

                // Last fallback: a cop vehicle facing the target counts as a local witness, but only close enough to matter.
                float dist = pv.Position.DistanceTo(observedVeh.Position);
                if (dist <= 45f)
                {
                    Vector3 toTarget = observedVeh.Position - pv.Position;
                    // Skips normalising a near-zero vector when the two cars occupy the same
                    // point.
                    if (toTarget.LengthSquared() > 0.0001f)
                    {
                        toTarget.Normalize();
                        Vector3 fwd = pv.ForwardVector;
                        // Horizontal dot product only; Z is ignored. Above 0.15 means roughly
                        // within 80° either side of the car's nose, before allowing for pitch in
                        // the forward vector.
                        float dot = fwd.X * toTarget.X + fwd.Y * toTarget.Y;
                        if (dot > 0.15f)
                        {
                            basis = (u.Undercover ? "undercover_vehicle_" : "marked_vehicle_") + pv.Handle.ToString();
                            return true;
                        }
                    }
                }
            }
            catch { }
            basis = "";
            return false;
        }


        /// <summary>
        /// Ped-level witness test: the ped must be alive, an accepted officer kind, within 130 m,
        /// and have native line of sight. Passing line of sight alone is not enough unless the
        /// target is also broadly ahead or very close.
        /// </summary>
        private static bool PedCanObserveVehicle(Ped ped, Vehicle observedVeh)
        {
            try
            {
                if (ped == null || observedVeh == null) return false;
                if (!ped.Exists() || !observedVeh.Exists()) return false;
                if (ped.IsDead) return false;
                if (!IsTrafficOfficerPed(ped)) return false;

                float dist = ped.Position.DistanceTo(observedVeh.Position);
                if (dist > 130f) return false;

                // Native LOS is authoritative enough for local AI witness. If they cannot see it, no busted.
                bool los = false;
                try
                {
                    // If the native call throws, `los` stays false and the ped cannot witness.
                    los = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ped, observedVeh, 17);
                }
                catch { }
                if (!los) return false;

                Vector3 toTarget = observedVeh.Position - ped.Position;
                // A target at the same spot counts as seen without a facing test.
                if (toTarget.LengthSquared() <= 0.0001f) return true;
                toTarget.Normalize();
                Vector3 fwd = ped.ForwardVector;
                float dot = fwd.X * toTarget.X + fwd.Y * toTarget.Y;
                // The dot threshold of -0.25 accepts about 105° either side of facing. Inside 28 m
                // any direction passes, so a close target behind the ped still counts.
                return dot > -0.25f || dist < 28f;
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts exactly five officer kinds from OtbCopRegister.ClassifyPed. A null, missing or
        /// dead ped, or any exception, gives false.
        /// </summary>
        private static bool IsTrafficOfficerPed(Ped p)
        {
            try
            {
                if (p == null || !p.Exists() || p.IsDead) return false;
                OtbCopRegister.CopKind k = OtbCopRegister.ClassifyPed(p);
                return k == OtbCopRegister.CopKind.LspdPatrol ||
                       k == OtbCopRegister.CopKind.Sheriff ||
                       k == OtbCopRegister.CopKind.Swat ||
                       k == OtbCopRegister.CopKind.Fib ||
                       k == OtbCopRegister.CopKind.ParkRanger;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Model whitelist of eleven police, sheriff, federal, ranger and riot vehicles, used only
        /// to filter world traffic in the fallback searches. The hashes are recomputed on every
        /// call.
        /// </summary>
        private static bool IsTrafficStopVehicle(Vehicle v)
        {
            try
            {
                if (v == null || !v.Exists()) return false;
                int mh = v.Model.Hash;
                return mh == Game.GenerateHash("police") ||
                       mh == Game.GenerateHash("police2") ||
                       mh == Game.GenerateHash("police3") ||
                       mh == Game.GenerateHash("police4") ||
                       mh == Game.GenerateHash("policeb") ||
                       mh == Game.GenerateHash("sheriff") ||
                       mh == Game.GenerateHash("sheriff2") ||
                       mh == Game.GenerateHash("fbi") ||
                       mh == Game.GenerateHash("fbi2") ||
                       mh == Game.GenerateHash("pranger") ||
                       mh == Game.GenerateHash("riot");
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that have not been visited yet. A
        /// unit is dropped when its car or driver no longer resolves (ResolveDriver already returns
        /// null for a dead driver), when it is beyond 420 m, when it is older than UNIT_TTL_MS, or
        /// when it is dead. Its entities are released to the game rather than deleted.
        /// </summary>
        private static void Cleanup(int now, Ped player)
        {
            for (int i = _units.Count - 1; i >= 0; i--)
            {
                Unit u = _units[i];
                Vehicle v = ResolveVehicle(u);
                Ped d     = ResolveDriver(u);

                bool remove = false;
                try
                {
                    if (v == null || d == null) remove = true;
                    else
                    {
                        float dist = v.Position.DistanceTo(player.Position);
                        if (dist > 420f || now - u.SpawnedAtMs > UNIT_TTL_MS) remove = true;
                        if (d.IsDead || v.IsDead) remove = true;
                    }
                }
                catch { remove = true; }

                if (!remove) continue;

                try { if (d != null) d.MarkAsNoLongerNeeded(); } catch { }
                try
                {
                    Ped pass = ResolvePassenger(u);
                    if (pass != null) pass.MarkAsNoLongerNeeded();
                }
                catch { }
                try { DeleteBlip(u); } catch { }
                try { if (v != null) v.MarkAsNoLongerNeeded(); } catch { }
                _units.RemoveAt(i);
            }
        }

        /// <summary>
        /// Re-tasks free units by kind. Parked units only glance at the player, undercover units
        /// glance and orbit, and marked units get a fresh wander task every 25 s.
        /// </summary>
        private static void TickUnits(int now, Ped player)
        {
            foreach (Unit u in _units)
            {
                try
                {
                    // Claimed units belong to whoever claimed them until the claim expires.
                    if (u.ClaimedUntilMs != 0 && u.ClaimedUntilMs > now) continue; // on a traffic stop

                    Vehicle v = ResolveVehicle(u);
                    Ped d     = ResolveDriver(u);
                    if (v == null || d == null) continue;

                    if (u.Parked)
                    {
                        // Parked cop car watches the player, no driving.
                        LookAtPlayerFromVehicle(u, player, now);
                        continue;
                    }

                    if (u.Undercover)
                    {
                        // Undercover sedan: circles the area slowly, occasional look at player.
                        LookAtPlayerFromVehicle(u, player, now);
                        RouteUndercoverUnit(u, v, d, player, now, false);
                        continue;
                    }

                    // Marked units: ambient patrol. Does not chase or drive to player unless a stop/pursuit claims them.
                    if (now - u.LastTaskAtMs < 25_000) continue;
                    u.LastTaskAtMs = now;
                    int flags = (int)DrivingStyle.Normal;
                    float sp = 13f; // slow, believable
                    try { Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, d, v, sp, flags); } catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds one unit: first a hidden road node, then models, the car, the driver, and for
        /// undercover an extra passenger. It then sets the parked or moving state, records the unit
        /// and gives the first task. A failure after the car exists but before the driver resolves
        /// deletes the car. The finally block releases both ped models on every exit path.
        /// </summary>
        private static bool TrySpawnUnit(Ped player, bool undercover)
        {
            try
            {
                Vector3 playerPos = player.Position;

                // Undercover units park more often.
                bool parked = undercover
                    ? (_rng.Next(100) < 65)
                    : (_rng.Next(100) < 30);

                Vector3 road;
                float heading;
                // The road is found before any model is requested, so a failed search costs no
                // model load.
                if (!FindSpawnRoad(playerPos, out road, out heading)) return false;

                int vehicleHash = undercover
                    ? PickUndercoverSedanHash()
                    : PickMarkedVehicleHash();

                int pedHash = undercover
                    ? Game.GenerateHash("s_m_m_ciasec_01")
                    : Game.GenerateHash("s_m_y_cop_01");

                // RequestModel can block this script for up to about 500 ms per model.
                if (!RequestModel(vehicleHash) || !RequestModel(pedHash)) return false;

                Vehicle veh = World.CreateVehicle(new Model(vehicleHash), road, heading);
                if (veh == null || !veh.Exists()) return false;

                try { Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, veh); } catch { }
                try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, veh, true, true); } catch { }

                // Undercover: plain dark sedan.
                if (undercover)
                {
                    try { Function.Call(Hash.SET_VEHICLE_COLOURS, veh, 0, 0); } catch { }
                    try { Function.Call(Hash.SET_VEHICLE_EXTRA_COLOURS, veh, 0, 0); } catch { }
                    try { Function.Call(Hash.SET_VEHICLE_WINDOW_TINT, veh, 1); } catch { }
                    try { Function.Call(Hash.SET_VEHICLE_DIRT_LEVEL, veh, 1.0f + (float)_rng.NextDouble() * 2.0f); } catch { } // dirty
                    try { Function.Call(Hash.SET_VEHICLE_LIGHTS, veh, 1); } catch { }
                }

                // Driver goes into seat -1; the returned handle is zero on failure.
                int pedHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, veh, 6, pedHash, -1, true, true);
                if (pedHandle == 0)
                {
                    try { veh.Delete(); } catch { }
                    return false;
                }

                Ped d = Entity.FromHandle(pedHandle) as Ped;
                if (d == null || !d.Exists())
                {
                    try { veh.Delete(); } catch { }
                    return false;
                }

                try { Function.Call(Hash.SET_PED_AS_COP, d, true); } catch { }
                try { Function.Call(Hash.SET_DRIVER_ABILITY, d, 0.85f); } catch { }
                try { Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, d, 0.28f); } catch { }
                try { d.IsPersistent = true; } catch { }
                // Ambient crews ignore permanent events; the claim methods turn this back off.
                try { d.BlockPermanentEvents = true; } catch { }
                try { veh.IsPersistent = true; } catch { }

                int passHandle = 0;
                if (undercover)
                {
                    passHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, veh, 6, pedHash, 0, true, true);
                    if (passHandle != 0)
                    {
                        try
                        {
                            Ped pass = Entity.FromHandle(passHandle) as Ped;
                            if (pass != null && pass.Exists())
                            {
                                pass.IsPersistent = true;
                                pass.BlockPermanentEvents = true;
                                Function.Call(Hash.SET_PED_AS_COP, pass, true);
                                Function.Call(Hash.TASK_LOOK_AT_ENTITY, pass, player, 30000, 2048, 3);
                            }
                        }
                        catch { }
                    }
                }

                if (parked)
                {
                    // Parked with cop ped inside watching the player.
                    try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, undercover ? false : true, true, false); } catch { }
                    try { Function.Call(Hash.SET_VEHICLE_HANDBRAKE, veh, true); } catch { }
                    try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, d, player, 30000, 2048, 3); } catch { }
                }
                else
                {
                    try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, true, true, false); } catch { }
                    // A small push so a moving car is already rolling before its driving task
                    // takes over.
                    try { Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, veh, 6.0f); } catch { }
                }

                Unit u = new Unit
                {
                    VehicleHandle = veh.Handle,
                    DriverHandle  = d.Handle,
                    PassengerHandle = passHandle,
                    Undercover = undercover,
                    Parked     = parked,
                    SearchCenter = playerPos,
                    SpawnedAtMs  = Environment.TickCount,
                    LastTaskAtMs = Environment.TickCount,
                    LastLookAtMs = 0,
                };

                // A moving undercover unit gets a blip and an immediate forced route. A parked one
                // gets neither here, and TickUnits only makes it look at the player.
                if (undercover && !parked)
                {
                    try { AddUndercoverBlip(u, veh); } catch { }
                    RouteUndercoverUnit(u, veh, d, player, Environment.TickCount, true);
                }
                else if (!undercover)
                {
                    try { Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, d, veh, 12f, (int)DrivingStyle.Normal); } catch { }
                }

                _units.Add(u);
                try { OtbCrashTrail.Log("AmbientPolice.spawn", (undercover ? "undercover" : "marked") + " parked=" + parked.ToString() + " pos=" + road.ToString()); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AmbientPolice.spawn.ex", ex.Message); } catch { }
                return false;
            }
            finally
            {
                try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, Game.GenerateHash("s_m_y_cop_01")); } catch { }
                try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, Game.GenerateHash("s_m_m_ciasec_01")); } catch { }
            }
        }

        /// <summary>
        /// Finds the nearest world police car, from the model whitelist with an accepted officer
        /// driving, between 20 and 220 m from the player. Cars on screen within 90 m are skipped.
        /// </summary>
        private static bool TryFindVanillaCopVehicle(Ped player, out Ped copPed, out Vehicle copVeh)
        {
            copPed = null;
            copVeh = null;
            try
            {
                Vector3 playerPos = player.Position;
                Vehicle[] nearby = World.GetNearbyVehicles(playerPos, 220f, Array.Empty<Model>());
                if (nearby == null) return false;

                float best = float.MaxValue;
                foreach (Vehicle v in nearby)
                {
                    if (v == null || !v.Exists()) continue;
                    if (!IsTrafficStopVehicle(v)) continue;

                    Ped d = null;
                    try { d = v.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                    if (d == null || !d.Exists()) continue;
                    if (!IsTrafficOfficerPed(d)) continue;

                    float dist = v.Position.DistanceTo(playerPos);
                    if (dist < 20f || dist > 220f) continue;
                    // Example: an on-screen car at 70 m is skipped, while an on-screen car at 95 m
                    // is still eligible.
                    if (IsVisibleOnScreen(v) && dist < 90f) continue;

                    if (dist < best)
                    {
                        best = dist;
                        copPed = d;
                        copVeh = v;
                    }
                }
                return copPed != null && copVeh != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same search as TryFindVanillaCopVehicle, but within 15–190 m, with no on-screen filter,
        /// and the driver must pass PedCanObserveVehicle against the observed vehicle.
        /// </summary>
        private static bool TryFindVanillaCopVehicleVisibleEnough(Ped player, Vehicle observedVeh, out Ped copPed, out Vehicle copVeh)
        {
            copPed = null;
            copVeh = null;
            try
            {
                if (observedVeh == null || !observedVeh.Exists()) return false;
                Vector3 playerPos = player.Position;
                Vehicle[] nearby = World.GetNearbyVehicles(playerPos, 190f, Array.Empty<Model>());
                if (nearby == null) return false;

                float best = float.MaxValue;
                foreach (Vehicle v in nearby)
                {
                    if (v == null || !v.Exists()) continue;
                    if (!IsTrafficStopVehicle(v)) continue;

                    Ped d = null;
                    try { d = v.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                    if (d == null || !d.Exists()) continue;
                    if (!IsTrafficOfficerPed(d)) continue;

                    float dist = v.Position.DistanceTo(playerPos);
                    if (dist < 15f || dist > 190f) continue;
                    if (!PedCanObserveVehicle(d, observedVeh)) continue;

                    if (dist < best)
                    {
                        best = dist;
                        copPed = d;
                        copVeh = v;
                    }
                }
                return copPed != null && copVeh != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries up to eight random bearings. Each probe lies 140–269 m from the player and snaps
        /// to the nearest road node with its heading. A node is accepted only if it is 120–310 m
        /// away and its 10 m sphere is not visible, so cars never pop in on screen. It returns
        /// false with a zero road if all eight attempts fail.
        /// </summary>
        private static bool FindSpawnRoad(Vector3 playerPos, out Vector3 road, out float heading)
        {
            road = Vector3.Zero;
            heading = 0f;

            try
            {
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    double a = _rng.NextDouble() * Math.PI * 2.0;
                    float dist = 140f + _rng.Next(130);
                    Vector3 probe = new Vector3(
                        playerPos.X + (float)Math.Cos(a) * dist,
                        playerPos.Y + (float)Math.Sin(a) * dist,
                        playerPos.Z);

                    OutputArgument node = new OutputArgument();
                    OutputArgument hd   = new OutputArgument();
                    bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, probe.X, probe.Y, probe.Z, node, hd, 1, 3.0f, 0);
                    if (!ok) continue;

                    Vector3 p = node.GetResult<Vector3>();
                    if (p.DistanceTo(playerPos) < 120f) continue;
                    if (p.DistanceTo(playerPos) > 310f) continue;

                    if (IsPointVisible(p)) continue; // must not spawn in view of the player

                    road = p;
                    heading = hd.GetResult<float>();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Each of the three marked models is equally likely.
        /// </summary>
        private static int PickMarkedVehicleHash()
        {
            switch (_rng.Next(3))
            {
                case 0:  return Game.GenerateHash("police");
                case 1:  return Game.GenerateHash("police2");
                default: return Game.GenerateHash("sheriff");
            }
        }

        /// <summary>
        /// Each of the seven civilian sedan models has a 1-in-7 chance.
        /// </summary>
        private static int PickUndercoverSedanHash()
        {
            switch (_rng.Next(7))
            {
                case 0:  return Game.GenerateHash("fugitive");
                case 1:  return Game.GenerateHash("premier");
                case 2:  return Game.GenerateHash("stanier");
                case 3:  return Game.GenerateHash("oracle");
                case 4:  return Game.GenerateHash("tailgater");
                case 5:  return Game.GenerateHash("asea");
                default: return Game.GenerateHash("primo");
            }
        }

        /// <summary>
        /// Throttled to once per 6 s per unit. Each look lasts 9 s, so consecutive looks overlap
        /// and the gaze stays on the player.
        /// </summary>
        private static void LookAtPlayerFromVehicle(Unit u, Ped player, int now)
        {
            try
            {
                if (u == null || player == null) return;
                if (u.LastLookAtMs != 0 && now - u.LastLookAtMs < 6000) return;
                u.LastLookAtMs = now;

                Ped d = ResolveDriver(u);
                if (d != null)
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, d, player, 9000, 2048, 3);

                Ped pass = ResolvePassenger(u);
                if (pass != null)
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, pass, player, 9000, 2048, 3);
            }
            catch { }
        }

        /// <summary>
        /// Sends an undercover car to the next orbit node around SearchCenter at 8.5 speed. `force`
        /// bypasses the 14 s throttle for the spawn-time call. LastTaskAtMs is set only when a node
        /// was found, so a failed search retries on the next pass.
        /// </summary>
        private static void RouteUndercoverUnit(Unit u, Vehicle v, Ped d, Ped player, int now, bool force)
        {
            try
            {
                if (u == null || v == null || d == null || player == null) return;
                if (!force && now - u.LastTaskAtMs < 14000) return;

                Vector3 playerPos = player.Position;
                // Re-anchors the orbit when the player has moved more than 110 m from it. A zero
                // center is treated as unset.
                if (u.SearchCenter == Vector3.Zero || playerPos.DistanceTo(u.SearchCenter) > 110f)
                    u.SearchCenter = playerPos;

                // The post-increment advances RouteIndex even when no node is found, so the next
                // attempt tries a new bearing.
                Vector3 node = FindOrbitRoadNode(u.SearchCenter, u.RouteIndex++);
                if (node == Vector3.Zero) return;

                u.LastTaskAtMs = now;
                // Releases the handbrake a parked spawn set, for a unit that is moving again after
                // a claim.
                try { Function.Call(Hash.SET_VEHICLE_HANDBRAKE, v, false); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, v, true, true, false); } catch { }

                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, d, v, node.X, node.Y, node.Z, 8.5f, 0, 0, (int)DrivingStyle.Normal, 12f, 1.0f);
            }
            catch { }
        }

        /// <summary>
        /// Probes a ring around `center`. The bearing is (routeIndex + attempt) × 0.9 rad plus up
        /// to 0.35 rad of jitter, and the radius is 45–129 m. Example: routeIndex 3, attempt 0
        /// gives about 2.7–3.05 rad. A node counts only if it is 32–150 m from the center, and the
        /// result is Vector3.Zero after eight misses.
        /// </summary>
        private static Vector3 FindOrbitRoadNode(Vector3 center, int routeIndex)
        {
            try
            {
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    double a = ((routeIndex + attempt) * 0.9) + (_rng.NextDouble() * 0.35);
                    float dist = 45f + _rng.Next(85);
                    Vector3 probe = new Vector3(
                        center.X + (float)Math.Cos(a) * dist,
                        center.Y + (float)Math.Sin(a) * dist,
                        center.Z);

                    OutputArgument node = new OutputArgument();
                    bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, probe.X, probe.Y, probe.Z, node, 1, 3.0f, 0);
                    if (!ok) continue;

                    Vector3 p = node.GetResult<Vector3>();
                    // A zero node is skipped because callers use zero to mean not found.
                    if (p == Vector3.Zero) continue;
                    if (p.DistanceTo(center) < 32f || p.DistanceTo(center) > 150f) continue;
                    return p;
                }
            }
            catch { }
            return Vector3.Zero;
        }

        private static void AddUndercoverBlip(Unit u, Vehicle v)
        {
            try
            {
                if (u == null || v == null) return;
                Blip b = v.AddBlip();
                if (b == null || !b.Exists()) return;
                b.Sprite = BlipSprite.Standard;
                try { b.Color = (BlipColor)55; } catch { }
                try { Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, b, true); } catch { }
                try { Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING"); } catch { }
                try { Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "Possible surveillance sedan"); } catch { }
                try { Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, b); } catch { }
                // Stored so DeleteBlip can rebuild the blip from its handle later.
                u.BlipHandle = b.Handle;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the blip from its stored handle, deletes it if it still exists, and clears the
        /// handle, so a second call does nothing.
        /// </summary>
        private static void DeleteBlip(Unit u)
        {
            try
            {
                if (u == null || u.BlipHandle == 0) return;
                Blip b = new Blip(u.BlipHandle);
                if (b.Exists()) b.Delete();
                u.BlipHandle = 0;
            }
            catch { }
        }

        /// <summary>
        /// Requests the model, then waits in 25 ms steps for up to 20 checks. It calls Script.Wait,
        /// so it must run on the script's own thread. The final check decides the result.
        /// </summary>
        private static bool RequestModel(int hash)
        {
            try
            {
                Function.Call(Hash.REQUEST_MODEL, hash);
                int tries = 0;
                while (tries++ < 20 && !Function.Call<bool>(Hash.HAS_MODEL_LOADED, hash)) Script.Wait(25);
                return Function.Call<bool>(Hash.HAS_MODEL_LOADED, hash);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for a zero handle, a non-vehicle entity or a missing one. Unlike the ped
        /// resolvers it does not filter out dead vehicles, so Cleanup checks IsDead itself.
        /// </summary>
        private static Vehicle ResolveVehicle(Unit u)
        {
            try
            {
                if (u == null || u.VehicleHandle == 0) return null;
                Entity e = Entity.FromHandle(u.VehicleHandle);
                Vehicle v = e as Vehicle;
                return v != null && v.Exists() ? v : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// A dead driver resolves to null, which makes the claim methods and TickUnits skip the
        /// unit and Cleanup remove it.
        /// </summary>
        private static Ped ResolveDriver(Unit u)
        {
            try
            {
                if (u == null || u.DriverHandle == 0) return null;
                Entity e = Entity.FromHandle(u.DriverHandle);
                Ped d = e as Ped;
                return d != null && d.Exists() && !d.IsDead ? d : null;
            }
            catch { return null; }
        }


        private static Ped ResolvePassenger(Unit u)
        {
            try
            {
                if (u == null || u.PassengerHandle == 0) return null;
                Entity e = Entity.FromHandle(u.PassengerHandle);
                Ped d = e as Ped;
                return d != null && d.Exists() && !d.IsDead ? d : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// An exception counts as off screen.
        /// </summary>
        private static bool IsVisibleOnScreen(Entity e)
        {
            try { return e != null && Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, e); }
            catch { return false; }
        }

        /// <summary>
        /// An exception counts as not visible, which lets FindSpawnRoad accept the node.
        /// </summary>
        private static bool IsPointVisible(Vector3 p)
        {
            try { return Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, p.X, p.Y, p.Z, 10f); }
            catch { return false; }
        }
    }
}
