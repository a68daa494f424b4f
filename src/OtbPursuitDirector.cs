/*
 * Turns the player's wanted level, polled once per tick through OnTick, into scripted police
 * escalation: a pursuit opens when wanted rises above zero, each tick may attempt a PIT or fire
 * one-shot spawns of a roadblock, helicopter, NOOSE team or K-9 pair, and the pursuit closes when
 * wanted returns to zero. All state lives in static fields shared by every method, so StartPursuit
 * must reset the per-pursuit gates before TickPursuit reads them, and EndPursuit releases the
 * spawned entities by handle. Each spawn first asks OtbLEDispatch for a unit and stands down when
 * none is returned; otherwise it loads models, creates entities, marks them persistent and records
 * their handles. The deployment ticks for roadblock, helicopter, K-9 and NOOSE run on every tick
 * whether or not a pursuit is active, handling timeouts, line-of-sight loss, re-tasking and
 * release. Nearly every engine call sits in its own try/catch, so a failing native skips that step
 * rather than aborting the tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// OtbPursuitDirector — lifecycle orchestration for an OTB wanted chain.
    /// Watches player.WantedLevel; each escalation asset is requested through
    /// OtbLEDispatch before it is spawned. Threshold-gated escalation:
    ///   wanted>=2  → PIT attempt by a cruiser holding behind the player
    ///   wanted>=3 + 60s  → spike roadblock 600m ahead along player heading
    ///   wanted>=4 + 30s  → police helicopter spawn
    ///   wanted>=4 + 120s → NOOSE tactical team dispatch
    ///   90s after a vehicle ditch → K-9 dispatch
    /// All entities get IsPersistent + MarkAsNoLongerNeeded cleanup when
    /// the pursuit ends so we don't leak handles.
    /// </summary>
    internal static class OtbPursuitDirector
    {
        /// <summary>
        /// When false, OnTick returns before anything else, so no pursuit starts and no deployment
        /// upkeep or cleanup runs until it is set true again.
        /// </summary>
        public static bool Enabled = true;

        // ---------------- state ----------------
        private static bool _inPursuit;
        /// <summary>
        /// Environment.TickCount at pursuit start. Every escalation gate in TickPursuit measures
        /// elapsed time from here, not from the moment the wanted level reached that gate's
        /// threshold.
        /// </summary>
        private static int _pursuitStartedAtMs;
        /// <summary>
        /// Highest wanted level seen in the current pursuit. Every spawn passes it to
        /// OtbLEDispatch.RequestUnit, and EndPursuit logs it before zeroing it.
        /// </summary>
        private static int _peakWanted;

        // Escalation gates — one-shot per pursuit so we don't respawn the
        // same asset every tick.
        private static bool _roadblockSent;
        /// <summary>
        /// Set true before TrySpawnHelicopter runs, so a spawn that bails (no unit, model not
        /// loaded) is not retried within the same pursuit. Only StartPursuit clears it.
        /// </summary>
        private static bool _heliSent;
        private static bool _nooseSent;
        /// <summary>
        /// Once the post-ditch delay has passed, this gate fires; unlike the roadblock, helicopter
        /// and NOOSE gates it does not require a recent police visual.
        /// </summary>
        private static bool _k9Sent;

        // Ditch detection
        private static int _lastVehicleHandle;
        /// <summary>
        /// Time the player was first seen out of their last vehicle; 0 means no ditch is pending.
        /// Re-entering any vehicle resets it to 0, which restarts the K-9 delay.
        /// </summary>
        private static int _vehicleDitchAtMs;
        /// <summary>
        /// Where the abandoned vehicle stood when the ditch was recorded. Vector3.Zero means none,
        /// and TrySpawnK9 then falls back to the knowledge search center.
        /// </summary>
        private static Vector3 _vehicleDitchPos = Vector3.Zero;

        // PIT
        private static int _pitBehindSinceMs;
        /// <summary>
        /// When the last PIT fired; 0 means none yet. Neither StartPursuit nor EndPursuit clears
        /// it, so the 30 s cooldown carries across back-to-back pursuits.
        /// </summary>
        private static int _lastPitAtMs;

        // Roadblock spawns
        private static RoadblockState _roadblock;
        // Helicopter
        private static int _heliHandle;
        /// <summary>
        /// The pilot is tracked apart from the aircraft so CleanupHeli can release both, and
        /// TickHelicopter can pass the pilot as the source of air visuals.
        /// </summary>
        private static int _heliPilotHandle;
        /// <summary>
        /// Time of the last "Air-3" tracking toast. TickHelicopter throttles these to one per 20 s,
        /// and this value is never reset.
        /// </summary>
        private static int _lastHeliCalloutAtMs;
        // Heli lost-visual memory: lets us call "lost visual" if no contact
        // for a sustained window.
        private static int _heliLostLosSinceMs;
        // Persisted noose handles so we can clean up after pursuit ends.
        private static readonly List<int> _nooseHandles = new List<int>();
        // K-9 handles
        private static readonly List<int> _k9Handles = new List<int>();

        // ---------------- thresholds ----------------
        private const int ROADBLOCK_AFTER_MS = 60000;
        /// <summary>
        /// Like the other gate delays, this is measured from pursuit start. If a pursuit opens at
        /// wanted 1 and reaches 4 at 45 s, the helicopter gate is already past 30 s and fires on
        /// that tick.
        /// </summary>
        private const int HELI_AFTER_MS      = 30000;
        private const int NOOSE_AFTER_MS     = 120000;
        /// <summary>
        /// Measured from the ditch time, not from pursuit start, and restarted whenever the player
        /// gets back into a vehicle.
        /// </summary>
        private const int K9_AFTER_DITCH_MS  = 90000;
        /// <summary>
        /// A cop cruiser must be found behind the target on every check for this long before a PIT
        /// fires. Any failed check restarts the count.
        /// </summary>
        private const int PIT_HOLD_MS        = 10000;
        /// <summary>
        /// Minimum gap between PITs. While the cooldown runs, TryPit keeps the hold timer at 0, so
        /// a new 10 s hold can only begin after the cooldown ends.
        /// </summary>
        private const int PIT_COOLDOWN_MS    = 30000;

        /// <summary>
        /// Age after which TickRoadblock releases a roadblock, counted from
        /// RoadblockState.SpawnedAtMs, whether or not its spikes were hit.
        /// </summary>
        private const int CLEANUP_TTL_MS     = 300000; // 5 min

        // ---------------- tick ----------------
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // The null-conditional guards a missing Player. An absent or despawned character
                // skips the whole tick, including deployment upkeep.
                Ped player = GTA.Game.Player?.Character;
                if (player == null || !player.Exists()) return;

                // Always run the knowledge feeder so it sees real cop visuals
                // even between pursuits.
                try { OtbPoliceKnowledge.OnTick(player); } catch { }

                // A failed read leaves wanted at 0. The branch below treats that as no pursuit
                // and, if one was active, ends it.
                int wanted = 0;
                try { wanted = GTA.Game.Player.WantedLevel; } catch { }

                // Millisecond timestamp shared by every timer check in this tick; all stored *AtMs
                // fields hold values from this same counter.
                int now = Environment.TickCount;

                if (wanted > 0)
                {
                    // StartPursuit runs before the peak update and TickPursuit, so the first tick
                    // of a pursuit already evaluates PIT and gates against freshly reset state.
                    if (!_inPursuit) StartPursuit(now, wanted, player);
                    if (wanted > _peakWanted) _peakWanted = wanted;
                    TickPursuit(now, wanted, player);
                }
                else if (_inPursuit)
                {
                    // The pursuit ends here, and in the same tick TickNooseCleanup below sees
                    // _inPursuit false and releases the NOOSE handles.
                    EndPursuit();
                }

                // Always tick deployments so K-9 / roadblocks still
                // get cleaned up after the pursuit ends naturally.
                TickRoadblock(now, player);
                // Runs even with no helicopter; it returns at once while _heliHandle is 0.
                TickHelicopter(now, player);
                TickK9(now, player);
                TickNooseCleanup(now);
            }
            catch (Exception ex)
            {
                // Only failures outside the inner try/catch blocks reach this log; most native
                // errors are swallowed silently where they occur.
                try { OtbCrashTrail.Log("PursuitDirector.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Resets every per-pursuit gate and the ditch and PIT-hold timers. It also seeds
        /// _lastVehicleHandle from the car the player is in, so a player who starts the pursuit
        /// driving and then steps out gets a ditch recorded. _lastPitAtMs and _roadblock are left
        /// untouched.
        /// </summary>
        private static void StartPursuit(int now, int wanted, Ped player)
        {
            _inPursuit = true;
            _pursuitStartedAtMs = now;
            _peakWanted = wanted;
            _roadblockSent = false;
            _heliSent = false;
            _nooseSent = false;
            _k9Sent = false;
            _vehicleDitchAtMs = 0;
            _lastVehicleHandle = 0;
            _pitBehindSinceMs = 0;
            try
            {
                if (player.IsInVehicle() && player.CurrentVehicle != null)
                    _lastVehicleHandle = player.CurrentVehicle.Handle;
            }
            catch { }
            try { OtbCrashTrail.Log("PursuitDirector.start", "wanted=" + wanted); } catch { }
        }

        /// <summary>
        /// Runs on each tick while wanted is above zero. Ditch tracking comes first so the K-9 gate
        /// sees an exit on the same tick, and PIT runs before the spawn gates.
        /// </summary>
        private static void TickPursuit(int now, int wanted, Ped player)
        {
            int elapsed = now - _pursuitStartedAtMs;

            // Track player's discarded vehicle so we can call K-9 when the
            // player bails out and continues on foot.
            TrackVehicleDitch(now, player);

            // PIT logic — only attempted while police have a recent visual
            // on the player.
            if (OtbPoliceKnowledge.HasRecentVisual)
            {
                TryPit(now, wanted, player);
            }

            Vector3 pp = player.Position;

            Vector3 searchCenter = OtbPoliceKnowledge.GetSearchCenter(pp);

            // Roadblock, helicopter and NOOSE all require a recent police visual on this tick.
            // Without one, their gates simply wait and re-check on the next tick.
            bool hasContact = OtbPoliceKnowledge.HasRecentVisual;

            // One-shot spawn gates.
            if (!_roadblockSent && hasContact && wanted >= 3 && elapsed >= ROADBLOCK_AFTER_MS)
            {
                // The flag flips before the attempt, so a roadblock that fails to place is not
                // retried this pursuit.
                _roadblockSent = true;
                TrySpawnRoadblock(player, pp);
            }
            // Helicopter and NOOSE both need wanted 4. With wanted 4 from the start, they open 30
            // s and 120 s into the pursuit respectively.
            if (!_heliSent && hasContact && wanted >= 4 && elapsed >= HELI_AFTER_MS)
            {
                _heliSent = true;
                TrySpawnHelicopter(player, pp);
            }
            if (!_nooseSent && hasContact && wanted >= 4 && elapsed >= NOOSE_AFTER_MS)
            {
                _nooseSent = true;
                TrySpawnNoose(player, pp);
            }
            // Example: ditch at 200000 ms; once now reaches 290000 the difference hits 90000 and
            // the K-9 fires once, with or without a visual.
            if (!_k9Sent && _vehicleDitchAtMs != 0
                && (now - _vehicleDitchAtMs) >= K9_AFTER_DITCH_MS)
            {
                _k9Sent = true;
                TrySpawnK9(player);
                // Called even if TrySpawnK9 stood down for lack of a unit, provided
                // OtbK9Unit.Enabled is set.
                try { if (OtbK9Unit.Enabled) OtbK9Unit.Begin(LSL.player.Character); } catch { }
            }
        }

        // ---------------- vehicle ditch ----------------
        private static void TrackVehicleDitch(int now, Ped player)
        {
            // Keeps _lastVehicleHandle pointing at the vehicle the player is in. The first tick
            // the player is on foot with a remembered vehicle records one ditch: time, position,
            // toast and feed posts. Later on-foot ticks do nothing because _vehicleDitchAtMs is no
            // longer 0.
            try
            {
                if (player.IsInVehicle())
                {
                    Vehicle v = player.CurrentVehicle;
                    if (v != null && v.Exists())
                    {
                        // Being in a vehicle cancels any pending ditch, so bailing and jumping
                        // into another car stops the K-9 countdown.
                        _lastVehicleHandle = v.Handle;
                        _vehicleDitchAtMs = 0;
                    }
                }
                else if (_lastVehicleHandle != 0 && _vehicleDitchAtMs == 0)
                {
                    // Player just left the vehicle. Capture its position so
                    // K-9 can search from it.
                    Entity ent = Entity.FromHandle(_lastVehicleHandle);
                    // If the abandoned vehicle is gone, nothing is recorded, and the check repeats
                    // next tick while the player stays on foot.
                    if (ent == null || !ent.Exists()) return;
                    _vehicleDitchPos = ent.Position;
                    _vehicleDitchAtMs = now;
                    try
                    {
                        OtbToast.Show(OtbToast.Severity.Police,
                            "Perimeter forming",
                            OtbLECallouts.PickLine(OtbLECallouts.Scenario.PerimeterSet),
                            "police", 5500);
                    }
                    catch { }
                    // Phase C.5: WorldWide perimeter-set post
                    try
                    {
                        string zone = "";
                        // The zone label falls back to an empty string when the lookup throws or
                        // returns null.
                        try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(_vehicleDitchPos) ?? ""; } catch { }
                        // Two feed posts go out: the news perimeter item, then a civilian reaction
                        // whose display name is its handle with leading '@' characters stripped.
                        var pp = OtbLECallouts.NewsPerimeter(zone);
                        OtbTwitterFeed.Post(pp.Handle, pp.Display, pp.Body,
                            "Civilian");
                        var hood = OtbLECallouts.HoodReactToPursuit("foot pursuit");
                        OtbTwitterFeed.Post(hood.Handle, hood.Handle.TrimStart('@'), hood.Body,
                            "Civilian");
                    }
                    catch { }
                    try { OtbCrashTrail.Log("PursuitDirector.vehicle_ditch", _vehicleDitchPos.ToString()); } catch { }
                }
            }
            catch { }
        }

        // ---------------- PIT ----------------
        private static void TryPit(int now, int wanted, Ped player)
        {
            // Fires at most one PIT per call. Every disqualifying check zeroes _pitBehindSinceMs,
            // so the 10 s hold only completes if a cop cruiser stays behind a moving target on
            // every tick of that window.
            try
            {
                // Wanted below 2 or an active cooldown aborts. A _lastPitAtMs of 0 means no PIT
                // yet, so the cooldown test is skipped.
                if (wanted < 2 || (_lastPitAtMs != 0 && (now - _lastPitAtMs) < PIT_COOLDOWN_MS))
                {
                    _pitBehindSinceMs = 0;
                    return;
                }
                if (!player.IsInVehicle())
                {
                    _pitBehindSinceMs = 0;
                    return;
                }
                Vehicle target = player.CurrentVehicle;
                if (target == null || !target.Exists())
                {
                    _pitBehindSinceMs = 0;
                    return;
                }

                // Speed is in metres per second, and 2.23694 converts it to mph. So 20 m/s reads
                // as about 44.7 mph and qualifies, while 40 m/s (about 89 mph) is too fast.
                float mph = target.Speed * 2.23694f;
                if (mph > 80f || mph < 15f)
                {
                    _pitBehindSinceMs = 0;
                    return;
                }

                // A different cruiser may satisfy this on each tick. The hold only tracks that
                // some cruiser is behind, not that it is the same one.
                Vehicle cop = FindCopVehicleBehind(target, player);
                if (cop == null)
                {
                    _pitBehindSinceMs = 0;
                    return;
                }

                // The first qualifying tick starts the hold, and later ones return until 10 s have
                // passed. For example, a hold starting at 5000 fires at 15000 or later.
                if (_pitBehindSinceMs == 0) _pitBehindSinceMs = now;
                if ((now - _pitBehindSinceMs) < PIT_HOLD_MS) return;

                Ped copPed = null;
                try { copPed = cop.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                // A cruiser with no driver resets the hold rather than waiting.
                if (copPed == null || !copPed.Exists())
                {
                    _pitBehindSinceMs = 0;
                    return;
                }

                // Temporary driving action for the pursuing cruiser.
                try
                {
                    Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION,
                        copPed, cop, 28, 1800);
                }
                catch { }
                // Lateral shove on the target vehicle so the contact reads
                // as a spin-out.
                try
                {
                    Vector3 side = target.RightVector;
                    // The force is the target's right vector scaled by 5, plus a small upward 0.2.
                    // It therefore always pushes toward the target's right side, regardless of
                    // which side the cruiser is on.
                    Function.Call(Hash.APPLY_FORCE_TO_ENTITY,
                        target, 1, side.X * 5f, side.Y * 5f, 0.2f, 0f, 0f, 0f, 0, false, true, true, false, true);
                }
                catch { }

                // Recording the time starts the cooldown. Clearing the hold means the next PIT
                // needs a fresh 10 s hold after the cooldown.
                _lastPitAtMs = now;
                _pitBehindSinceMs = 0;
                try
                {
                    OtbToast.Show(OtbToast.Severity.Threat,
                        "PIT attempt",
                        OtbLECallouts.PickLine(OtbLECallouts.Scenario.PitAttempt),
                        "threat", 4000);
                }
                catch { }
                try { OtbCrashTrail.Log("PursuitDirector.pit", "mph=" + (int)mph); } catch { }
            }
            catch
            {
                // Any exception also drops the hold, so a half-checked state never carries over to
                // the next tick.
                _pitBehindSinceMs = 0;
            }
        }

        /// <summary>
        /// Scans vehicles within 45 m of the target and returns the first one, in array order
        /// rather than by distance, whose driver OtbCopRegister classifies as any cop kind and
        /// which sits behind the target between 7 and 35 m away. Returns null when none qualify or
        /// anything throws.
        /// </summary>
        private static Vehicle FindCopVehicleBehind(Vehicle target, Ped player)
        {
            try
            {
                Vector3 tp = target.Position;
                Vector3 forward = target.ForwardVector;
                Vehicle[] all = World.GetNearbyVehicles(tp, 45f);
                if (all == null) return null;
                foreach (var v in all)
                {
                    if (v == null || !v.Exists()) continue;
                    if (v == target) continue;
                    Ped driver = null;
                    try { driver = v.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                    if (driver == null || !driver.Exists()) continue;
                    bool isCop = false;
                    try
                    {
                        OtbCopRegister.CopKind k = OtbCopRegister.ClassifyPed(driver);
                        isCop = (k != OtbCopRegister.CopKind.None);
                    }
                    catch { }
                    if (!isCop) continue;
                    // Behind = negative dot product in forward direction.
                    Vector3 rel = v.Position - tp;
                    // Dot of the unit offset with the target's forward vector. A value of -0.45 or
                    // less means the cruiser is at least about 117 degrees off the nose, i.e.
                    // inside a rear cone roughly 63 degrees either side of straight back.
                    float d = Vector3.Dot(rel.Normalized, forward);
                    if (d > -0.45f) continue; // not behind enough
                    // Cruiser must be close-ish — within 35m to count
                    // as an active rear-end contact.
                    if (rel.Length() > 35f) continue;
                    // Example: a cruiser 20 m straight behind gives d = -1 and length 20, so it
                    // qualifies; the same cruiser at 5 m is skipped.
                    if (rel.Length() < 7f) continue;  // already touching
                    return v;
                }
            }
            catch { }
            return null;
        }

        // ---------------- Roadblock ----------------
        private sealed class RoadblockState
        {
            /// <summary>
            /// Road node point the spike strip sits on. TickRoadblock bursts tires when the
            /// player's vehicle comes within 12 m of it.
            /// </summary>
            public Vector3 SpikeCenter;
            /// <summary>
            /// Base time for the CLEANUP_TTL_MS release.
            /// </summary>
            public int SpawnedAtMs;
            /// <summary>
            /// Once true, the strip is spent and this roadblock causes no further bursts.
            /// </summary>
            public bool TiresHit;
            /// <summary>
            /// Vehicles, Peds and Props hold every handle created for this roadblock, including
            /// dressing that OtbWorldVisuals appends to Props, so CleanupRoadblock can release them
            /// together.
            /// </summary>
            public readonly List<int> Vehicles = new List<int>();
            public readonly List<int> Peds = new List<int>();
            public readonly List<int> Props = new List<int>();
        }

        /// <summary>
        /// Requests a unit, projects 600 m along the facing of the player or their vehicle, snaps
        /// that point to a road node, and builds the block there: two cruisers, a spike prop,
        /// dressing and three armed officers. Every stand-down happens before _roadblock is
        /// assigned, so a failed placement leaves it as it was.
        /// </summary>
        private static void TrySpawnRoadblock(Ped player, Vector3 pp)
        {
            try
            {
                // Acquire a unit first; if none is available we silently
                // stand down.
                var unit = OtbLEDispatch.RequestUnit(
                    "pursuit roadblock", pp, _peakWanted, "roadblock");
                if (unit == null) return;

                // Example: a player at (0,0) facing +Y gives a seed at (0,600). SnapToRoad then
                // returns the nearest node within 140 m of that seed, or Vector3.Zero.
                Vector3 ahead = ProjectAhead(player, 600f);
                float road;
                Vector3 spikePos = SnapToRoad(ahead, out road);
                // Vector3.Zero is SnapToRoad's failure value.
                if (spikePos == Vector3.Zero) return;
                // Too close to the player to set up a roadblock in time.
                if (spikePos.DistanceTo(pp) < 120f) return;

                // Once this is assigned, TickRoadblock starts watching the spike and the TTL on
                // its next call, which comes later in this same OnTick.
                _roadblock = new RoadblockState
                {
                    SpikeCenter = spikePos,
                    SpawnedAtMs = Environment.TickCount
                };

                // Two cruisers perpendicular to the road heading, spaced 5m
                // either side of the spike center.
                SpawnRoadblockVehicle("police3", spikePos, road + 90f, -5f, _roadblock);
                // Passing road + 90 as the vehicle heading, SpawnRoadblockVehicle subtracts 90
                // again to get the across-road axis. The two cars therefore sit 10 m apart across
                // the road, each turned crosswise.
                SpawnRoadblockVehicle("police3", spikePos, road + 90f, 5f, _roadblock);
                // Spike prop dead-center.
                SpawnSpikeProp(spikePos, road, _roadblock);
                // Plus a barricade + light bar composite for stand-off dressing
                try
                {
                    OtbWorldVisuals.SpawnRoadblockDressing(
                        spikePos, road, _roadblock.Props);
                }
                catch { }

                // Three officers spread across the block,
                // weapons drawn at spawn so the player reads the standoff.
                SpawnRoadblockOfficer("s_m_y_cop_01", spikePos, road, -9f, player,
                    WeaponHash.PumpShotgun, _roadblock);
                // Officers stand at -9, 0 and +9 m across the road, further out than the cruisers
                // at ±5. Each is 5 m back against the road heading, as SpawnRoadblockOfficer
                // places them.
                SpawnRoadblockOfficer("s_m_y_swat_01", spikePos, road, 0f, player,
                    WeaponHash.SMG, _roadblock);
                SpawnRoadblockOfficer("s_m_y_cop_01", spikePos, road, 9f, player,
                    WeaponHash.CarbineRifle, _roadblock);

                try
                {
                    OtbToast.Show(OtbToast.Severity.Police,
                        "Roadblock ahead",
                        OtbLECallouts.PickLine(OtbLECallouts.Scenario.RoadblockAhead),
                        "police", 5500);
                }
                catch { }
                // Phase C.5: WorldWide roadblock-deployed post
                try
                {
                    // The news post uses the player's current position for the zone, not the spike
                    // position.
                    Ped sp = GTA.Game.Player?.Character;
                    Vector3 sPos = sp != null ? sp.Position : Vector3.Zero;
                    string zone = "";
                    try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(sPos) ?? ""; } catch { }
                    var nr = OtbLECallouts.NewsRoadblock(zone);
                    OtbTwitterFeed.Post(nr.Handle, nr.Display, nr.Body,
                        "Civilian");
                }
                catch { }
                try { OtbCrashTrail.Log("PursuitDirector.roadblock",
                    "agency=" + OtbLEDispatch.AgencyLabel(unit.Agency) + " pos=" + spikePos.ToString()); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PursuitDirector.roadblock.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Called every tick. Releases the roadblock once it is older than CLEANUP_TTL_MS. Until
        /// then, and until the strip is spent, it bursts the tires of the player's vehicle when
        /// that vehicle is within 12 m of SpikeCenter; a player on foot never triggers it.
        /// </summary>
        private static void TickRoadblock(int now, Ped player)
        {
            try
            {
                if (_roadblock == null) return;
                // Example: a roadblock spawned at 100000 is released on the first tick after
                // 400000.
                if (now - _roadblock.SpawnedAtMs > CLEANUP_TTL_MS)
                {
                    CleanupRoadblock();
                    return;
                }
                if (_roadblock.TiresHit) return;
                if (!player.IsInVehicle()) return;
                Vehicle v = player.CurrentVehicle;
                if (v == null || !v.Exists()) return;
                // 12m radius around the spike center triggers the strip.
                if (v.Position.DistanceTo(_roadblock.SpikeCenter) > 12f) return;
                // Only the player's own vehicle is checked; pursuing cruisers crossing the same
                // spot are unaffected.
                BurstTires(v);
                _roadblock.TiresHit = true;
                try
                {
                    OtbToast.Show(OtbToast.Severity.Threat,
                        "Spike strip hit",
                        OtbLECallouts.PickLine(OtbLECallouts.Scenario.SpikeHit),
                        "threat", 4500);
                }
                catch { }
                try { OtbCrashTrail.Log("PursuitDirector.spikes.hit", ""); } catch { }
            }
            catch { }
        }

        // ---------------- Helicopter ----------------
        private static void TrySpawnHelicopter(Ped player, Vector3 pp)
        {
            // Requests an air unit. If no helicopter is already tracked, it spawns one offset from
            // the player, powers it up, seats a pilot with a follow task and announces it.
            // _heliHandle is set before the pilot step, so a helicopter without a pilot is still
            // tracked and later released by CleanupHeli.
            try
            {
                var unit = OtbLEDispatch.RequestUnit(
                    "air support", pp, _peakWanted, "helicopter");
                if (unit == null) return;
                // A non-zero handle means TickHelicopter still tracks an aircraft. It returns to 0
                // only in CleanupHeli.
                if (_heliHandle != 0) return; // already airborne

                Model heliModel = new Model("polmav");
                if (!RequestModel(heliModel, 120)) return;
                // The spawn point is +90 on X and Y and +75 on Z from the player. For example, a
                // player at (100,200,30) gives (190,290,105).
                Vector3 spawn = new Vector3(pp.X + 90f, pp.Y + 90f, pp.Z + 75f);
                Vehicle heli = World.CreateVehicle(heliModel, spawn, 0f);
                try { heliModel.MarkAsNoLongerNeeded(); } catch { }
                if (heli == null || !heli.Exists()) return;
                _heliHandle = heli.Handle;
                try { heli.IsPersistent = true; } catch { }
                try { Function.Call((Hash)1506555638038451522L, heli, true, true); } catch { }
                try { Function.Call(unchecked((Hash)(-823518585696636035L)), heli, true); } catch { }
                try { Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, heli); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, heli, true, true, true); } catch { }

                // Add a pilot and seat them at the controls.
                Model pilotModel = new Model("s_m_y_swat_01");
                // If the pilot model fails to load, the helicopter still exists, empty, and is
                // still tracked.
                if (RequestModel(pilotModel, 120))
                {
                    Ped pilot = World.CreatePed(pilotModel, spawn, 0f);
                    if (pilot != null && pilot.Exists())
                    {
                        _heliPilotHandle = pilot.Handle;
                        try { pilot.IsPersistent = true; } catch { }
                        try { Function.Call(Hash.SET_PED_AS_COP, pilot, true); } catch { }
                        try { pilot.SetIntoVehicle(heli, VehicleSeat.Driver); } catch { }
                        // Heli mission: follow the player from the air.
                        try
                        {
                            Function.Call(Hash.TASK_HELI_MISSION, pilot, heli, 0,
                                player, 0f, 0f, 0f, 6, 42.0f, 8.0f, -1.0f, 120, 60);
                        }
                        catch { }
                    }
                    try { pilotModel.MarkAsNoLongerNeeded(); } catch { }
                }

                try
                {
                    OtbToast.Show(OtbToast.Severity.Police,
                        "Air unit overhead",
                        OtbLECallouts.PickLine(OtbLECallouts.Scenario.AirOnScene),
                        "police", 5500);
                }
                catch { }
                // Phase C.5: WorldWide heli-requested post
                try
                {
                    Ped hp = GTA.Game.Player?.Character;
                    Vector3 hPos = hp != null ? hp.Position : Vector3.Zero;
                    string zone = "";
                    try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(hPos) ?? ""; } catch { }
                    var nh = OtbLECallouts.NewsHelicopter(zone);
                    OtbTwitterFeed.Post(nh.Handle, nh.Display, nh.Body,
                        "Civilian");
                    var hood = OtbLECallouts.HoodReactToPursuit("police pursuit");
                    OtbTwitterFeed.Post(hood.Handle, hood.Handle.TrimStart('@'), hood.Body,
                        "Civilian");
                }
                catch { }
                try { OtbCrashTrail.Log("PursuitDirector.heli",
                    "agency=" + OtbLEDispatch.AgencyLabel(unit.Agency)); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PursuitDirector.heli.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Runs each tick while a helicopter is tracked. A dead or missing aircraft is released.
        /// Otherwise it tests line of sight to the player, releases the unit after more than 30 s
        /// of continuous lost sight, feeds visual contact to OtbPoliceKnowledge while sight holds,
        /// and shows a tracking toast at most every 20 s.
        /// </summary>
        private static void TickHelicopter(int now, Ped player)
        {
            try
            {
                if (_heliHandle == 0) return;
                Vehicle heli = Entity.FromHandle(_heliHandle) as Vehicle;
                if (heli == null || !heli.Exists() || heli.IsDead)
                {
                    CleanupHeli();
                    return;
                }
                // Defaults to true, so a failing line-of-sight native counts as contact rather
                // than starting the lost-visual timer.
                bool los = true;
                try
                {
                    los = Function.Call<bool>(
                        Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, heli, player, 17);
                }
                catch { }
                if (!los)
                {
                    if (_heliLostLosSinceMs == 0) _heliLostLosSinceMs = now;
                    // Example: sight lost at 50000; the first tick after 80000 ends the air unit.
                    // Regaining sight at any point before then zeroes the timer.
                    if ((now - _heliLostLosSinceMs) > 30000)
                    {
                        try
                        {
                            OtbToast.Show(OtbToast.Severity.Info,
                                "Air unit lost visual",
                                OtbLECallouts.PickLine(OtbLECallouts.Scenario.AirLost),
                                "police", 4000);
                        }
                        catch { }
                        // _heliSent stays true, so no new helicopter comes for the rest of this
                        // pursuit.
                        CleanupHeli();
                        return;
                    }
                }
                else
                {
                    _heliLostLosSinceMs = 0;
                    // Heli visual feeds the knowledge model too — useful
                    // when player is on foot and cruisers have rotated off.
                    try
                    {
                        Ped pilot = _heliPilotHandle != 0
                            ? Entity.FromHandle(_heliPilotHandle) as Ped : null;
                        // The pilot may be null if it never spawned or its handle no longer
                        // resolves, and it is passed on as is.
                        OtbPoliceKnowledge.ReportVisualContact(pilot, player, "air unit");
                    }
                    catch { }
                }
                // This throttle is also reached on ticks without sight, as long as the 30 s limit
                // has not yet been hit.
                if (_lastHeliCalloutAtMs != 0 && (now - _lastHeliCalloutAtMs) < 20000) return;
                _lastHeliCalloutAtMs = now;
                try
                {
                    OtbToast.Show(OtbToast.Severity.Police,
                        "Air-3",
                        OtbLECallouts.PickLine(OtbLECallouts.Scenario.AirTracking),
                        "police", 3500);
                }
                catch { }
            }
            catch { }
        }

        // ---------------- NOOSE ----------------
        private static void TrySpawnNoose(Ped player, Vector3 pp)
        {
            // Forces the NOOSE agency on the unit request, places a riot truck on the road node
            // nearest a point 170 m ahead, and fills it with four armed operators tasked to fight
            // the player. Every handle goes into _nooseHandles, which is released only after the
            // pursuit has ended.
            try
            {
                // Forced NOOSE agency for the tactical response.
                var unit = OtbLEDispatch.RequestUnit(
                    "NOOSE tactical response", pp, _peakWanted, "noose",
                    OtbLEDispatch.LEAgency.NOOSE);
                if (unit == null) return;

                Vector3 spawn = ProjectAhead(player, 170f);
                float road;
                Vector3 pos = SnapToRoad(spawn, out road);
                // If no road node is found near the projected point, the deployment is dropped,
                // and the gate is already closed.
                if (pos == Vector3.Zero) return;

                Model truckModel = new Model("riot");
                // Waits up to 150 ms for the model. A timeout abandons the deployment after the
                // unit was already granted.
                if (!RequestModel(truckModel, 150)) return;
                Vehicle truck = World.CreateVehicle(truckModel, pos, road);
                try { truckModel.MarkAsNoLongerNeeded(); } catch { }
                if (truck == null || !truck.Exists()) return;
                _nooseHandles.Add(truck.Handle);
                try { truck.IsPersistent = true; } catch { }
                try { Function.Call(unchecked((Hash)(-823518585696636035L)), truck, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, truck, true, true, true); } catch { }

                // 4 NOOSE operators: driver + 3 gun. Armed standoff.
                Model soldierModel = new Model("s_m_y_swat_01");
                if (RequestModel(soldierModel, 150))
                {
                    // Operators spawn 0.7 m apart along world X from the node (0, 0.7, 1.4 and 2.1
                    // m) before being placed in seats.
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 jit = pos + new Vector3(i * 0.7f, 0f, 0f);
                        Ped s = World.CreatePed(soldierModel, jit, 0f);
                        if (s == null || !s.Exists()) continue;
                        _nooseHandles.Add(s.Handle);
                        try { s.IsPersistent = true; } catch { }
                        try { s.BlockPermanentEvents = true; } catch { }
                        try { Function.Call(Hash.SET_PED_AS_COP, s, true); } catch { }
                        // Operator 0 gets a carbine rifle and the others SMGs, each with 300
                        // rounds.
                        try { s.Weapons.Give(i == 0 ? WeaponHash.CarbineRifle : WeaponHash.SMG, 300, true, true); }
                        catch { }
                        try
                        {
                            // Index 0 drives; indices 1, 2 and 3 take the seats cast from 0, 1 and
                            // 2.
                            if (i == 0)
                                s.SetIntoVehicle(truck, VehicleSeat.Driver);
                            else
                                s.SetIntoVehicle(truck, (VehicleSeat)(i - 1));
                        }
                        catch { }
                        // Combat is tasked after seating, so operators start the fight from inside
                        // the truck.
                        try { s.Task.Combat(player); } catch { }
                    }
                    try { soldierModel.MarkAsNoLongerNeeded(); } catch { }
                }

                try
                {
                    OtbToast.Show(OtbToast.Severity.Police,
                        "NOOSE deployed",
                        OtbLECallouts.PickLine(OtbLECallouts.Scenario.NooseDeployed),
                        "police", 6500);
                }
                catch { }
                // Phase C.5: WorldWide NOOSE-deployed post
                try
                {
                    Ped np = GTA.Game.Player?.Character;
                    Vector3 nPos = np != null ? np.Position : Vector3.Zero;
                    string zone = "";
                    try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(nPos) ?? ""; } catch { }
                    var nn = OtbLECallouts.NewsNoose(zone, "violent felony pursuit");
                    OtbTwitterFeed.Post(nn.Handle, nn.Display, nn.Body,
                        "Civilian");
                    // Civilian reacts in chat
                    var hood = OtbLECallouts.HoodReactToPursuit("violent felony pursuit");
                    OtbTwitterFeed.Post(hood.Handle, hood.Handle.TrimStart('@'), hood.Body,
                        "Civilian");
                    // Opp side reacts ~50% of the time
                    if (new Random().Next(0, 2) == 0)
                    {
                        var opp = OtbLECallouts.OppReactToPursuit();
                        OtbTwitterFeed.Post(opp.Handle, opp.Handle.TrimStart('@'), opp.Body,
                            "Civilian");
                    }
                }
                catch { }
                try { OtbCrashTrail.Log("PursuitDirector.noose",
                    "pos=" + pos.ToString()); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PursuitDirector.noose.ex", ex.Message); } catch { }
            }
        }

        // ---------------- K-9 ----------------
        private static void TrySpawnK9(Ped player)
        {
            // Picks a search point: the ditch position, or the knowledge search center when none
            // is recorded. It requests a unit there, then spawns a pistol-armed handler and a dog
            // near a road node offset from that point. Each goes to the player if police have a
            // recent visual, otherwise navigates to the search point, and both handles join
            // _k9Handles for TickK9 and CleanupK9.
            try
            {
                Vector3 searchAt = _vehicleDitchPos == Vector3.Zero
                    ? OtbPoliceKnowledge.GetSearchCenter(player.Position)
                    : _vehicleDitchPos;

                var unit = OtbLEDispatch.RequestUnit(
                    "K-9 track from abandoned vehicle", searchAt, _peakWanted, "k9");
                if (unit == null) return;

                // Snap spawn to a road offset from the vehicle so cops arrive
                // searching, not zipping past.
                float road;
                // The seed is 45 m on X and 20 m on Y from the search point. If no road node lies
                // within 140 m of it, the fallback is 25 m on X with no snapping.
                Vector3 spawn = SnapToRoad(searchAt + new Vector3(45f, 20f, 0f), out road);
                if (spawn == Vector3.Zero) spawn = searchAt + new Vector3(25f, 0f, 0f);

                Model cop = new Model("s_m_y_cop_01");
                Model dog = new Model("a_c_shepherd");
                // If either model times out, the spawn is abandoned after the unit was already
                // granted.
                if (!RequestModel(cop, 120) || !RequestModel(dog, 120)) return;

                Ped handler = World.CreatePed(cop, spawn, 0f);
                Ped k9 = World.CreatePed(dog, spawn + new Vector3(1f, 0f, 0f), 0f);
                try { cop.MarkAsNoLongerNeeded(); } catch { }
                try { dog.MarkAsNoLongerNeeded(); } catch { }

                // Handler and dog are added independently, so one can exist without the other.
                if (handler != null && handler.Exists())
                {
                    _k9Handles.Add(handler.Handle);
                    try { handler.IsPersistent = true; } catch { }
                    try { handler.BlockPermanentEvents = true; } catch { }
                    try { Function.Call(Hash.SET_PED_AS_COP, handler, true); } catch { }
                    try { handler.Weapons.Give(WeaponHash.Pistol, 120, true, true); } catch { }
                    try
                    {
                        if (OtbPoliceKnowledge.HasRecentVisual)
                            Function.Call(Hash.TASK_GO_TO_ENTITY, handler, player, -1, 12.0f, 3.0f, 1073741824, 0);
                        else
                            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                                handler, searchAt.X, searchAt.Y, searchAt.Z,
                                2.0f, -1, 0f, 0f);
                    }
                    catch { }
                }
                if (k9 != null && k9.Exists())
                {
                    _k9Handles.Add(k9.Handle);
                    try { k9.IsPersistent = true; } catch { }
                    // K-9 closes in tight on the player when seen, otherwise
                    // heads for the search point.
                    try
                    {
                        if (OtbPoliceKnowledge.HasRecentVisual)
                            Function.Call(Hash.TASK_GO_TO_ENTITY, k9, player, -1, 4.0f, 5.0f, 1073741824, 0);
                        else
                            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                                k9, searchAt.X, searchAt.Y, searchAt.Z,
                                3.0f, -1, 0f, 0f);
                    }
                    catch { }
                }

                try
                {
                    OtbToast.Show(OtbToast.Severity.Threat,
                        "K-9 tracking",
                        OtbLECallouts.PickLine(OtbLECallouts.Scenario.K9Tracking),
                        "threat", 5500);
                }
                catch { }
                try { OtbCrashTrail.Log("PursuitDirector.k9",
                    "agency=" + OtbLEDispatch.AgencyLabel(unit.Agency)); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PursuitDirector.k9.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Keeps _k9Handles current by removing dead or missing peds. Each remaining ped that has
        /// stopped within 220 m of the current search center is re-tasked, toward the player on a
        /// recent visual or otherwise to that center. Moving peds and distant ones keep their
        /// current task.
        /// </summary>
        private static void TickK9(int now, Ped player)
        {
            try
            {
                if (_k9Handles.Count == 0) return;
                // Drop dead or despawned K-9 peds; re-task the rest while
                // they are near the search center.
                for (int i = _k9Handles.Count - 1; i >= 0; i--)
                {
                    // Walking the list backward lets RemoveAt drop entries without skipping the
                    // next one.
                    Ped p = Entity.FromHandle(_k9Handles[i]) as Ped;
                    if (p == null || !p.Exists() || p.IsDead) { _k9Handles.RemoveAt(i); continue; }
                    // Hot-update target with the freshest search center.
                    Vector3 cone = OtbPoliceKnowledge.GetSearchCenter(player.Position);
                    // Peds more than 220m from the current search center keep their last task;
                    // only nearer ones that have stopped moving are re-tasked.
                    if (p.Position.DistanceTo(cone) > 220f) continue;
                    // Example: a dog standing still 150 m from the center is re-tasked, while the
                    // same dog still walking is left alone.
                    if (!p.IsStopped) continue;
                    try
                    {
                        if (OtbPoliceKnowledge.HasRecentVisual)
                            Function.Call(Hash.TASK_GO_TO_ENTITY, p, player, -1, 5.0f, 3.5f, 1073741824, 0);
                        else
                            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                                p, cone.X, cone.Y, cone.Z,
                                2.5f, -1, 0f, 0f);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ---------------- helpers ----------------
        private static Vector3 ProjectAhead(Ped player, float meters)
        {
            // Projects from the vehicle when the player is in one, and from the player otherwise.
            // A thrown error yields Vector3.Zero, which callers then pass to SnapToRoad as an
            // ordinary seed.
            try
            {
                Entity e = player.IsInVehicle() && player.CurrentVehicle != null
                    ? (Entity)player.CurrentVehicle
                    : player;
                Vector3 pos = e.Position;
                Vector3 fwd = e.ForwardVector;
                // Example: position (10,20,5), forward (0,1,0) and 170 m give (10,190,5).
                return pos + fwd * meters;
            }
            catch { return Vector3.Zero; }
        }

        /// <summary>
        /// Returns the nearest vehicle node to the seed, with its heading. On failure it returns
        /// Vector3.Zero with heading 0: when the native reports no node, when the node is over 140
        /// m away, or when anything throws. Every caller tests for that Zero.
        /// </summary>
        private static Vector3 SnapToRoad(Vector3 seed, out float heading)
        {
            heading = 0f;
            try
            {
                OutputArgument outPos = new OutputArgument();
                OutputArgument outHead = new OutputArgument();
                bool got = Function.Call<bool>(
                    Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                    seed.X, seed.Y, seed.Z,
                    outPos, outHead,
                    1, 3.0f, 0);
                if (!got) return Vector3.Zero;
                Vector3 v = outPos.GetResult<Vector3>();
                heading = outHead.GetResult<float>();
                // If the road snap moved us too far, the seed was off-road.
                if (v.DistanceTo(seed) > 140f) return Vector3.Zero;
                // Pin Z to the road surface so the spawner doesn't drop the
                // ped into ground geometry that hasn't streamed in.
                try
                {
                    OutputArgument outZ = new OutputArgument();
                    // The probe starts 3 m above the node. The ground height is adopted only if it
                    // lies within 30 m of the node's Z; otherwise the node's own Z is kept.
                    bool gz = Function.Call<bool>(
                        Hash.GET_GROUND_Z_FOR_3D_COORD,
                        v.X, v.Y, v.Z + 3f, outZ, false);
                    if (gz)
                    {
                        float gzv = outZ.GetResult<float>();
                        if (Math.Abs(gzv - v.Z) < 30f)
                            v = new Vector3(v.X, v.Y, gzv);
                    }
                }
                catch { }
                return v;
            }
            catch { return Vector3.Zero; }
        }

        /// <summary>
        /// Spawns a cruiser at center plus lateral metres along HeadingRight(heading - 90), engine
        /// on and forward speed 0, and records its handle in the roadblock state. Any failure just
        /// skips this car.
        /// </summary>
        private static void SpawnRoadblockVehicle(string modelName, Vector3 center,
            float heading, float lateral, RoadblockState state)
        {
            try
            {
                Model m = new Model(modelName);
                if (!RequestModel(m, 100)) return;
                // Lateral offset runs across the road, which lies 90 degrees off the vehicle heading.
                Vector3 right = HeadingRight(heading - 90f);
                Vector3 spawn = center + right * lateral;
                Vehicle v = World.CreateVehicle(m, spawn, heading);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (v == null || !v.Exists()) return;
                state.Vehicles.Add(v.Handle);
                try { v.IsPersistent = true; } catch { }
                try { Function.Call(unchecked((Hash)(-823518585696636035L)), v, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, v, true, true, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, v, 0f); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Spawns one officer at center, offset by lateral across the road and 5 m against the road
        /// heading. The officer is made a cop, given the weapon with 250 rounds and told to aim at
        /// the player, and the handle is recorded in Peds.
        /// </summary>
        private static void SpawnRoadblockOfficer(string modelName, Vector3 center,
            float heading, float lateral, Ped player, WeaponHash weapon,
            RoadblockState state)
        {
            try
            {
                Model m = new Model(modelName);
                if (!RequestModel(m, 100)) return;
                // Offset sideways, then back behind the cruiser line.
                Vector3 right = HeadingRight(heading);
                Vector3 fwd = HeadingForward(heading);
                // Example: road heading 0 gives right (1,0,0) and forward (0,1,0), so lateral 9
                // yields center + (9,-5,0).
                Vector3 spawn = center + right * lateral + fwd * (-5f);
                Ped p = World.CreatePed(m, spawn, 0f);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (p == null || !p.Exists()) return;
                state.Peds.Add(p.Handle);
                try { p.IsPersistent = true; } catch { }
                try { p.BlockPermanentEvents = true; } catch { }
                try { Function.Call(Hash.SET_PED_AS_COP, p, true); } catch { }
                try { p.Weapons.Give(weapon, 250, true, true); } catch { }
                // Aim at player.
                try
                {
                    Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, p, player, -1, false);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Lays the stinger prop 5 cm above the node, turned to the road heading, and records it in
        /// Props. The tire burst comes from TickRoadblock's distance check, not from the prop.
        /// </summary>
        private static void SpawnSpikeProp(Vector3 center, float heading,
            RoadblockState state)
        {
            try
            {
                Model m = new Model("p_ld_stinger_s");
                if (!RequestModel(m, 100)) return;
                Vector3 spawn = center + new Vector3(0f, 0f, 0.05f);
                Prop p = World.CreateProp(m, spawn, false, false);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (p == null || !p.Exists()) return;
                state.Props.Add(p.Handle);
                try { p.Heading = heading; } catch { }
                try { p.IsPersistent = true; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Ground-plane unit vector for a heading in degrees: 0 gives (0,1,0) and 90 gives
        /// (-1,0,0).
        /// </summary>
        private static Vector3 HeadingForward(float heading)
        {
            double rad = heading * Math.PI / 180.0;
            return new Vector3(
                -(float)Math.Sin(rad),
                (float)Math.Cos(rad),
                0f);
        }

        /// <summary>
        /// Perpendicular to HeadingForward at the same heading, since their dot product is 0: 0
        /// gives (1,0,0) and 90 gives (0,1,0).
        /// </summary>
        private static Vector3 HeadingRight(float heading)
        {
            double rad = heading * Math.PI / 180.0;
            return new Vector3(
                (float)Math.Cos(rad),
                (float)Math.Sin(rad),
                0f);
        }

        /// <summary>
        /// Requests the model and polls every 20 ms until it is loaded or maxMs is reached. Because
        /// Script.Wait yields the script, the calling tick stalls for up to maxMs; for example,
        /// maxMs 120 allows six waits. Returns false on timeout or error.
        /// </summary>
        private static bool RequestModel(Model model, int maxMs)
        {
            try
            {
                model.Request();
                int t = 0;
                while (!model.IsLoaded && t < maxMs)
                {
                    Script.Wait(20);
                    t += 20;
                }
                return model.IsLoaded;
            }
            catch { return false; }
        }

        /// <summary>
        /// Bursts tyre indices 0 through 7, each in its own try, so an index the vehicle lacks
        /// doesn't stop the rest.
        /// </summary>
        private static void BurstTires(Vehicle v)
        {
            try
            {
                // Burst all 8 tires.
                for (int i = 0; i < 8; i++)
                {
                    try { Function.Call(Hash.SET_VEHICLE_TYRE_BURST, v, i, true,
                        1000.0f); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs the peak, clears the pursuit timers and ditch data, and releases helicopter, K-9
        /// and roadblock entities. The one-shot gates are left alone because StartPursuit clears
        /// them, and NOOSE handles are left for TickNooseCleanup.
        /// </summary>
        private static void EndPursuit()
        {
            try { OtbCrashTrail.Log("PursuitDirector.end", "peak=" + _peakWanted); }
            catch { }
            _inPursuit = false;
            _pursuitStartedAtMs = 0;
            _peakWanted = 0;
            _pitBehindSinceMs = 0;
            _lastVehicleHandle = 0;
            _vehicleDitchAtMs = 0;
            _vehicleDitchPos = Vector3.Zero;

            // Drop persistence on dispatched units so they don't stand on
            // the player forever. They'll despawn naturally when GTA's
            // pools need them.
            CleanupHeli();
            CleanupK9();
            CleanupRoadblock();
        }

        /// <summary>
        /// Runs every tick but does nothing while a pursuit is active; on the first tick after one
        /// ends, it releases every NOOSE entity.
        /// </summary>
        private static void TickNooseCleanup(int now)
        {
            // NOOSE handles live until the pursuit ends, then get released.
            try
            {
                if (_nooseHandles.Count == 0) return;
                if (_inPursuit) return; // active pursuit owns them
                CleanupHandles(_nooseHandles, markOnly: true);
            }
            catch { }
        }

        /// <summary>
        /// Releases the current roadblock's peds, vehicles and props and forgets it. The null
        /// assignment also happens if a release throws.
        /// </summary>
        private static void CleanupRoadblock()
        {
            try
            {
                if (_roadblock == null) return;
                CleanupHandles(_roadblock.Peds, markOnly: true);
                CleanupHandles(_roadblock.Vehicles, markOnly: true);
                CleanupHandles(_roadblock.Props, markOnly: true);
                _roadblock = null;
            }
            catch { _roadblock = null; }
        }

        /// <summary>
        /// Marks the pilot and aircraft as no longer needed if they still exist. In every case it
        /// zeroes their handles and the lost-sight timer, so TickHelicopter returns early from its
        /// next call.
        /// </summary>
        private static void CleanupHeli()
        {
            try
            {
                if (_heliPilotHandle != 0)
                {
                    Ped p = Entity.FromHandle(_heliPilotHandle) as Ped;
                    if (p != null && p.Exists()) p.MarkAsNoLongerNeeded();
                }
                if (_heliHandle != 0)
                {
                    Vehicle h = Entity.FromHandle(_heliHandle) as Vehicle;
                    if (h != null && h.Exists()) h.MarkAsNoLongerNeeded();
                }
            }
            catch { }
            _heliHandle = 0;
            _heliPilotHandle = 0;
            _heliLostLosSinceMs = 0;
        }

        private static void CleanupK9()
        {
            CleanupHandles(_k9Handles, markOnly: true);
        }

        /// <summary>
        /// Walks the list backward, clearing persistence on each still-existing entity and marking
        /// it no longer needed, and deletes it only when markOnly is false. Every handle is
        /// removed, whether its entity exists or not, and all callers here pass markOnly: true. On
        /// an outer error the list is cleared outright.
        /// </summary>
        private static void CleanupHandles(List<int> handles, bool markOnly)
        {
            try
            {
                for (int i = handles.Count - 1; i >= 0; i--)
                {
                    Entity e = null;
                    try { e = Entity.FromHandle(handles[i]); } catch { }
                    if (e != null && e.Exists())
                    {
                        try { e.IsPersistent = false; } catch { }
                        try { e.MarkAsNoLongerNeeded(); } catch { }
                        if (!markOnly)
                        {
                            try { e.Delete(); } catch { }
                        }
                    }
                    handles.RemoveAt(i);
                }
            }
            catch { handles.Clear(); }
        }
    }
}
