/*
 * Runs gang hunts against the player on foot: every call to OnTick updates the hunter cars already
 * out, checks whether stopped engaged cars should bail out, and at most once per 90-second window
 * may send a new hunt. A new hunt picks one beefed gang that is off cooldown and rolls a find
 * chance from the player's zone. On success it spawns a crewed search car, arms up to three nearby
 * peds of that gang, and, inside the gang's turf, adds an ambush behind the player. Search cars
 * cruise road nodes chosen by their tactic until a crew member has line of sight, then they
 * engage. Shared handle lists and the per-car state dictionary are pruned by CleanupDeadHunters
 * and wiped by Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    internal static class OtbActiveHunt
    {
        /// <summary>
        /// Checked first in OnTick. When false, nothing runs: no new hunts and no upkeep of cars
        /// already spawned.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// One generator shared by every random choice here: spawn angles and distances, model
        /// picks, crew size fallback, find rolls, callouts and the gang shuffle.
        /// </summary>
        private static readonly Random rng = new Random();
        /// <summary>
        /// Zero means no spawn window has run yet, so the first eligible OnTick runs one at once.
        /// Reset sets it back to zero.
        /// </summary>
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// 90000 ms is 90 seconds between spawn windows. Per-car upkeep and bailout checks ignore
        /// this and run on every tick.
        /// </summary>
        private const int TICK_INTERVAL_MS = 90000;
        /// <summary>
        /// 300000 ms is five minutes. A gang whose last entry in _lastHuntAt is newer than this is
        /// skipped when picking who hunts.
        /// </summary>
        private const int PER_GANG_COOLDOWN_MS = 300000;
        /// <summary>
        /// Passed to OtbFactionGrudges.GetActiveBeefedGangs to choose which gangs may hunt at all.
        /// </summary>
        private const int GRUDGE_THRESHOLD = 30;
        private const int HUNTER_CAR_CHANCE_PCT = 25;
        /// <summary>
        /// Radius in metres around the player inside which RouseAmbientPeds looks for members of
        /// the hunting gang.
        /// </summary>
        private const float AMBIENT_ENGAGE_RADIUS = 80f;
        /// <summary>
        /// Compared with the tracked hunter ped count before a window starts. It gates whether a
        /// window spawns, not how many peds that window adds.
        /// </summary>
        private const int MAX_HUNTERS_AT_ONCE = 4;
        /// <summary>
        /// Colour of a car's blip while its crew is still looking. A sighting turns the blip red.
        /// </summary>
        private const BlipColor SearchingBlipColor = (BlipColor)66;
        /// <summary>
        /// Gang name to the TickCount of its last hunt or co-spawn. The case-insensitive comparer
        /// makes "Ballas" and "ballas" share one cooldown.
        /// </summary>
        private static readonly Dictionary<string, int> _lastHuntAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// TickCount of the last two-gang co-spawn, with zero meaning none yet. Co-spawns need
        /// 480000 ms (eight minutes) between them.
        /// </summary>
        private static int _lastCoSpawnAtMs = 0;

        // FORMAL-INVENTORY: entities the hunter-car pass has spawned. We
        // track persistent entities we own (hunter vehicles + hunter peds)
        // so we can clean them up on session-end / scenario-end without
        // leaking them into the next session.
        private static readonly List<int> _activeHunterHandles = new List<int>();
        /// <summary>
        /// Handles of tracked hunter vehicles, whether spawned here or handed in through
        /// RegisterSearchVehicle. CleanupDeadHunters drops a handle once the car is gone or more
        /// than 350 m from the player.
        /// </summary>
        private static readonly List<int> _activeHunterVehicles = new List<int>();
        /// <summary>
        /// Corpse handles that TryClearCorpse could not delete yet because they were close and on
        /// screen. Each CleanupDeadHunters pass retries them.
        /// </summary>
        private static readonly List<int> _deadPendingCleanup = new List<int>();

        /// <summary>
        /// Per-car search bookkeeping, stored in _hunterVehicleStates under the vehicle handle and
        /// created fresh by RegisterSearchVehicle.
        /// </summary>
        private sealed class HunterVehicleState
        {
            /// <summary>
            /// Gang name used for notifications, logs and ActiveHunterGangSummary. It is never null
            /// because registration turns null into "".
            /// </summary>
            public string Gang = "";
            /// <summary>
            /// Fixed at registration, where it is the player's position at that moment. Cruise
            /// routing and the fallbacks circle around it.
            /// </summary>
            public Vector3 SearchCenter = Vector3.Zero;
            /// <summary>
            /// TickCount at registration. TickHunterVehicles gives up the search 480000 ms (eight
            /// minutes) later.
            /// </summary>
            public int SpawnedAtMs;
            /// <summary>
            /// TickCount of the last driving order. RouteHunterCar waits 14 s between orders unless
            /// forced.
            /// </summary>
            public int LastRouteAtMs;
            /// <summary>
            /// Throttles line-of-sight probes to one per 1.2 s for each car.
            /// </summary>
            public int LastLosCheckAtMs;
            /// <summary>
            /// Throttles adaptive-AI pressure reports to one per 15 s for each car.
            /// </summary>
            public int LastPressureAtMs;
            /// <summary>
            /// Set by EngageHunterCar. Once true, TickHunterVehicles and RouteHunterCar leave the
            /// car alone, and CarBailoutTick starts watching it.
            /// </summary>
            public bool Engaged;
            /// <summary>
            /// One-shot flag so a DismountProbe crew is ordered out of the car only once.
            /// </summary>
            public bool ProbeDismounted;
            public bool InTurf;
            public bool PlayerInVehicleAtSpawn;
            /// <summary>
            /// Decides the routing ring, speed, driving flags and stop range, and whether a
            /// dismount probe can happen. Cruise uses the default branches.
            /// </summary>
            public OtbAdaptiveOppAI.Tactic Tactic = OtbAdaptiveOppAI.Tactic.Cruise;
            // SearchConeHUD - the blip standing on the search car while it is still looking.
            public int ConeBlip;            // searching-color blip handle; 0 = none
            public int LastLosOkAtMs;       // last time the crew had sight of the player
            public bool Searching = true;   // still looking (cone colored) vs spotted (turned red)
        }

        /// <summary>
        /// Vehicle handle to its search state. Counted by ActiveHunterVehicleCount.
        /// </summary>
        private static readonly Dictionary<int, HunterVehicleState> _hunterVehicleStates = new Dictionary<int, HunterVehicleState>();

        /// <summary>
        /// Zone codes each gang counts as home. IsInGangTurf matches them as case-insensitive
        /// substrings of the player's zone code. "The Lost MC" and "Lost" carry the same list so
        /// either spelling works.
        /// </summary>
        private static readonly Dictionary<string, string[]> _gangTurfZones = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Families", new[] { "DAVIS", "STRAW", "FORUM", "CHAMH", "RANCHO" } },
            { "Ballas",   new[] { "DAVIS", "RANCHO", "STRAW", "FORUM", "JAIL" } },
            { "Vagos",    new[] { "RANCHO", "EBURO", "LMESA", "ELYSIAN", "VESP" } },
            { "Marabunta",new[] { "ELYSIAN", "EBURO", "STRAW" } },
            { "Aztecas",  new[] { "STRAW", "VESP", "BANNING" } },
            { "The Lost MC", new[] { "STAB", "GRAPES", "PALETO", "SANDY" } },
            { "Lost",     new[] { "STAB", "GRAPES", "PALETO", "SANDY" } },
            { "Triads",   new[] { "DOWNT", "VINE", "ROCKF", "LITTLEY" } },
        };

        /// <summary>
        /// Lowercases the gang name, so null or an unknown gang falls to the two-model default
        /// pool.
        /// </summary>
        private static string[] HunterVehiclePool(string gang)
        {
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas":
                    return new[] { "manana", "primo", "tornado", "buccaneer" };
                case "families":
                    return new[] { "tornado", "peyote", "buccaneer", "manana" };
                case "vagos":
                    return new[] { "chino", "voodoo", "tornado", "manana" };
                case "marabunta":
                    return new[] { "primo", "chino", "manana" };
                case "aztecas":
                    return new[] { "chino", "voodoo", "manana" };
                case "the lost mc":
                case "lost":
                    return new[] { "daemon", "hexer", "wolfsbane" };
                case "triads":
                    return new[] { "primo2", "sentinel2", "schafter2" };
                default:
                    return new[] { "manana", "primo" };
            }
        }

        public static int ActiveHunterVehicleCount
        {
            // Counts state entries, not raw handles, after pruning dead and distant cars. Any
            // exception reports zero.
            get { try { CleanupDeadHunters(); return _hunterVehicleStates.Count; } catch { return 0; } }
        }

        public static int ActiveHunterPedCount
        {
            // Counts tracked hunter peds after pruning. Ambient peds roused by RouseAmbientPeds
            // are never added to that list, so they are not counted.
            get { try { CleanupDeadHunters(); return _activeHunterHandles.Count; } catch { return 0; } }
        }

        public static bool IsActiveHunter(int handle)
        {
            // Does no pruning first, so a ped that died since the last cleanup pass can still
            // report true.
            try { return _activeHunterHandles.Contains(handle); } catch { return false; }
        }

        public static string ActiveHunterGangSummary
        {
            get
            {
                try
                {
                    // Lists at most two distinct gang names among live search cars, for example
                    // "Vagos, Ballas". It returns "" when no car is tracked.
                    var gangs = _hunterVehicleStates.Values
                        .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Gang))
                        .Select(s => s.Gang)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(2)
                        .ToList();
                    return gangs.Count == 0 ? "" : string.Join(", ", gangs);
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Call once per game tick. Upkeep runs every call, while the spawn path below the window
        /// check runs at most once per TICK_INTERVAL_MS.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            if (OtbSafeMode.ShouldSkip("activehunt")) return;

            int now = Environment.TickCount;
            try
            {
                var player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                if (((Entity)player).IsDead) return;
                // Pruning before upkeep means the vehicle and bailout passes work on lists without
                // dead or distant entries.
                CleanupDeadHunters();
                // Upkeep and bailout each have their own catch, so a failure in one neither skips
                // the other nor stops the spawn window.
                try { TickHunterVehicles(player); }
                catch (Exception hex) { try { OtbCrashTrail.Log("ActiveHunt.searchTick.ex", hex.Message); } catch { } }
                try { CarBailoutTick(player); } catch (Exception ex) { try { OtbCrashTrail.Log("ActiveHunt.bailout.ex", ex.Message); } catch { } }
                // Subtracting TickCount values keeps working across wrap-around because int
                // arithmetic here is unchecked. Example: last 10000 and now 70000 gives 60000,
                // which is under 90000, so the tick returns.
                if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
                // Stamped before the remaining gates. A window blocked by combat, the spawn quota,
                // the wanted level, a vehicle or the hunter cap still uses up its 90 seconds.
                _lastTickAtMs = now;
                // When the player is already in a gunfight, skip both the ambient rouse and the turf ambush this tick
                // so new spawns don't pile onto the sustained combat.
                if (OtbCombatPressure.IsHot()) return;
                // join the cross-system spawn budget FIRST: it caps total offensive spawns, so the hunter/search
                // systems can't stack up with the other spawners. If we're at the cap this tick, skip the whole
                // roll - the next window re-evaluates.
                if (!OtbSpawnQuota.TryClaim("activehunt")) return;

                int wantedLevel = 0;
                try { wantedLevel = Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player); } catch { }
                // Wanted level 3 or higher skips the window, leaving the player to the police.
                if (wantedLevel >= 3) return;

                int vehicleHandle = 0;
                try { vehicleHandle = Function.Call<int>(Hash.GET_VEHICLE_PED_IS_IN, (Entity)player); } catch { }
                // Any nonzero vehicle handle counts as being in a vehicle. Hunts only begin while
                // the player is on foot.
                if (vehicleHandle != 0) return;

                if (_activeHunterHandles.Count >= MAX_HUNTERS_AT_ONCE) return;

                List<string> beefed = null;
                try { beefed = OtbFactionGrudges.GetActiveBeefedGangs(GRUDGE_THRESHOLD); } catch { }
                // No grudge list, or an empty one, ends the window with nothing spawned.
                if (beefed == null || beefed.Count == 0) return;

                var pos = ((Entity)player).Position;
                string zoneCode = "";
                // An empty zone code makes both IsInGangTurf and IsFarZone false. The find chance
                // then depends on the captured-block check and otherwise falls to the base 32.
                try { zoneCode = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pos) ?? ""; } catch { }

                // Shuffles the returned list in place, so the first gang off cooldown is a random
                // one rather than always the first listed.
                Shuffle(beefed);
                string pickedGang = null;
                foreach (var g in beefed)
                {
                    int lastAt;
                    // A gang with no entry is treated as last hunted at TickCount zero.
                    if (!_lastHuntAt.TryGetValue(g, out lastAt)) lastAt = 0;
                    if (now - lastAt < PER_GANG_COOLDOWN_MS) continue;
                    pickedGang = g;
                    break;
                }
                // Every beefed gang is still on its five-minute cooldown.
                if (pickedGang == null) return;

                try
                {
                    // Co-spawning two rival sets only happens when two-gang war is enabled.
                    if (OtbFactionHeat.TwoGangWarEnabled && (_lastCoSpawnAtMs == 0 || now - _lastCoSpawnAtMs >= 480000)
                        && _activeHunterHandles.Count == 0 && OtbFactionHeat.ShouldCoSpawn(out var cA, out var cB))
                    {
                        // Both rival gangs are stamped before spawning, so their cooldowns apply
                        // even if the pair spawn fails. The shuffled pick is stamped only if it is
                        // one of the pair.
                        _lastCoSpawnAtMs = now;
                        _lastHuntAt[cA] = now;
                        _lastHuntAt[cB] = now;
                        TryCoSpawnRivalPair(cA, cB, player, pos);
                        return;
                    }
                }
                catch (Exception cex) { try { OtbCrashTrail.Log("ActiveHunt.cospawn.ex", cex.Message); } catch { } }

                // Stamped before the roll, so a failed roll still cools the gang off for five
                // minutes, as the noFind log notes.
                _lastHuntAt[pickedGang] = now;

                bool inTurf = IsInGangTurf(pickedGang, zoneCode);
                int findChance = ComputeFindChance(pickedGang, zoneCode, inTurf);
                // Adds the gang's heat-tier bonus and caps the sum at 95. Example: an in-turf 85
                // plus a bonus of 15 gives 100, capped to 95. If the bonus lookup throws, the base
                // chance stands.
                try { findChance = Math.Min(95, findChance + OtbFactionHeat.FindBonusForTier(OtbFactionHeat.TierFor(pickedGang))); } catch { }
                int roll = rng.Next(100);
                // rng.Next(100) returns 0 to 99, so a find chance of 32 succeeds on 32 of the 100
                // rolls.
                if (roll >= findChance)
                {
                    try { OtbCrashTrail.Log("ActiveHunt.noFind", "gang=" + pickedGang + " zone=" + zoneCode + " roll=" + roll + "/" + findChance + " (cooling off)"); } catch { }
                    return;
                }

                // The car, rouse and ambush stages each catch their own exceptions, so one failing
                // does not cancel the others.
                try { SpawnHunterCar(pickedGang, player, pos, inTurf); }
                catch (Exception ex) { try { OtbCrashTrail.Log("ActiveHunt.car.ex", ex.Message); } catch { } }

                try { RouseAmbientPeds(pickedGang, player, pos, AMBIENT_ENGAGE_RADIUS); }
                catch (Exception ex) { try { OtbCrashTrail.Log("ActiveHunt.rouse.ex", ex.Message); } catch { } }

                if (inTurf)
                {
                    try { SpawnTurfAmbush(pickedGang, player, pos); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("ActiveHunt.ambush.ex", ex.Message); } catch { } }
                }

                try
                {
                    OtbCrashTrail.Log("ActiveHunt.tick", "gang=" + pickedGang + " zone=" + zoneCode + " inTurf=" + inTurf + " find=" + roll + "/" + findChance);
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("ActiveHunt.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Spawns one crewed search car on a road node 120 to 200 m from the player, then hands it
        /// to RegisterSearchVehicle. angleHint of zero or more fixes the bearing. perGang puts the
        /// crew in the gang's own relationship group instead of the shared attacker group.
        /// </summary>
        private static void SpawnHunterCar(string gang, Ped player, Vector3 pp, bool inTheirTurf, float angleHint = -1f, bool perGang = false)
        {
            var peds = ModelPoolForGang(gang);
            if (peds == null || peds.Length == 0) return;
            var vehicles = HunterVehiclePool(gang);
            if (vehicles == null || vehicles.Length == 0) return;

            bool playerInVehicle = false;
            try { playerInVehicle = player != null && player.IsInVehicle(); } catch { }
            // The tactic is chosen before anything spawns and is stored in the car's state for
            // routing.
            var tactic = OtbAdaptiveOppAI.ChooseHunterTactic(gang, inTheirTurf, playerInVehicle);

            // Tier 2 is used when the heat tier lookup throws. It feeds crew size and the spawn
            // log.
            int tier = 2;
            try
            {
                tier = OtbFactionHeat.TierFor(gang);
            }
            catch { }

            Vector3 searchPoint = Vector3.Zero;
            try
            {
                OutputArgument outPos = new OutputArgument();
                // Example: angle 0 with distance 150 gives a sweep point 150 m east of the player.
                // The closest vehicle node to that point becomes the spawn and search point.
                float angle = angleHint >= 0f ? angleHint : (float)(rng.NextDouble() * Math.PI * 2.0);
                float dist = 120f + (float)(rng.NextDouble() * 80f);
                Vector3 sweepPt = new Vector3(pp.X + (float)Math.Cos(angle) * dist, pp.Y + (float)Math.Sin(angle) * dist, pp.Z);
                Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE, sweepPt.X, sweepPt.Y, sweepPt.Z, outPos, 1, 3.0f, 0);
                searchPoint = outPos.GetResult<Vector3>();
            }
            catch { }
            // A zero node result aborts before any model is requested.
            if (searchPoint == Vector3.Zero) return;

            string vehModelName = vehicles[rng.Next(vehicles.Length)];
            var vehModel = new Model(vehModelName);
            // The model is requested once and checked again straight away with no wait. A model
            // not yet loaded aborts this car until a later hunt.
            if (!vehModel.IsLoaded) { try { vehModel.Request(); } catch { } }
            if (!vehModel.IsLoaded) { try { vehModel.MarkAsNoLongerNeeded(); } catch { } return; }

            Vehicle car = World.CreateVehicle(vehModel, searchPoint, 0f);
            try { vehModel.MarkAsNoLongerNeeded(); } catch { }
            if (car == null) return;
            try { car.IsPersistent = true; } catch { }
            // The car is tracked before its crew exists, which is why the zero-crew branch below
            // has to remove the handle again.
            _activeHunterVehicles.Add(car.Handle);

            int crewSize;
            try { crewSize = OtbFactionHeat.CrewSizeForTier(tier); }
            catch { crewSize = 2 + rng.Next(2); }
            uint gangHash = OtbFactionRel.HashFor(gang);
            int spawned = 0;

            for (int s = 0; s < crewSize; s++)
            {
                string pedModelName = peds[rng.Next(peds.Length)];
                var pedModel = new Model(pedModelName);
                if (!pedModel.IsLoaded) { try { pedModel.Request(); } catch { } }
                if (!pedModel.IsLoaded) { try { pedModel.MarkAsNoLongerNeeded(); } catch { } continue; }

                // Each crew member is created at the car's position and then placed into a seat.
                Ped hunter = World.CreatePed(pedModel, searchPoint, 0f);
                try { pedModel.MarkAsNoLongerNeeded(); } catch { }
                if (hunter == null) continue;
                try { hunter.IsPersistent = true; } catch { }
                try { OtbGangDrip.ApplyTo(hunter, gang); } catch { }
                try { OtbFactionGrudges.MarkAsGangPed(hunter, gang); } catch { }

                WeaponHash wh = WeaponHash.Pistol;
                try { wh = OtbAdaptiveOppAI.RetaliationWeapon(gang, rng); } catch { }
                // The weapon with 260 rounds is given both through the wrapper and through the
                // native call.
                try { hunter.Weapons.Give(wh, 260, true, true); } catch { }
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, (Entity)hunter, (uint)wh, 260, false, true); } catch { }

                try { OtbThreatTier.Apply(hunter, OtbAdaptiveOppAI.RetaliationThreatTier(gang)); } catch { }

                try
                {
                    // Co-spawned rivals use their own per-gang relationship group.
                    if (perGang) OtbFactionRel.MakeCopHuntedAttacker(hunter, gang);
                    else OtbFactionRel.MakeCopHuntedAttacker(hunter);
                }
                catch { }

                // The first ped drives. Ped s then takes seat s - 1 cast to VehicleSeat: ped 1 is
                // the front passenger, ped 2 left rear and ped 3 right rear.
                if (s == 0)
                {
                    try { hunter.SetIntoVehicle(car, VehicleSeat.Driver); } catch { }
                }
                else
                {
                    try { hunter.SetIntoVehicle(car, (VehicleSeat)(s - 1)); } catch { }
                }
                _activeHunterHandles.Add(hunter.Handle);
                spawned++;
            }

            // Every crew model was unavailable or failed to create, so the empty car is deleted,
            // or released if deletion throws, instead of being left as a searcher.
            if (spawned <= 0)
            {
                try { _activeHunterVehicles.Remove(car.Handle); } catch { }
                try { car.Delete(); } catch { try { ((Entity)car).MarkAsNoLongerNeeded(); } catch { } }
                try { OtbCrashTrail.Log("ActiveHunt.car.modelPending", gang); } catch { }
                return;
            }

            // The player's current position becomes the fixed search center, and the car gets its
            // blip and first route there.
            RegisterSearchVehicle(car, gang, pp, tactic, inTheirTurf, playerInVehicle);
            string cliqueName = IdentifyHunterClique(gang);
            try { OtbPlayerClique.PrimeHuntBackForFaction(gang, false); } catch { }
            string toast = cliqueName + " is moving " + OtbAdaptiveOppAI.Describe(tactic) + " (" + OtbAdaptiveOppAI.RetaliationLabel(gang) + ").";
            // The situation id "hunt_" plus the gang name is the same for every hunt by one gang.
            try { OtbSituationTracker.Register("hunt_" + gang, OtbSituationTracker.Kind.Threat, "Opps searching", toast, "Shift+C then D hunts their block back", 8, 7 * 60 * 1000); } catch { }
            try { OtbToast.Show(OtbToast.Severity.Threat, "Opps searching", toast, "threat", 5200); } catch { }
            try { OtbCrashTrail.Log("ActiveHunt.car.spawn", gang + " crew=" + crewSize + " tier=" + tier + " tactic=" + tactic); } catch { }
        }

        /// <summary>
        /// Sends two rival sets from opposite sides of the player after marking the gangs at war
        /// with each other.
        /// </summary>
        private static void TryCoSpawnRivalPair(string gA, string gB, Ped player, Vector3 pp)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gA) || string.IsNullOrWhiteSpace(gB)) return;
                float angleA = (float)(rng.NextDouble() * Math.PI * 2.0);
                // Adds half a turn and wraps. Example: angleA 4.0 rad gives 7.14 mod 6.283, which
                // is about 0.86 rad.
                float angleB = (float)(((double)angleA + Math.PI) % (Math.PI * 2.0));
                try { OtbFactionRel.SetGangsAtWar(gA, gB); } catch { }
                // Both cars are spawned as out of turf whatever zone the player is in.
                try { SpawnHunterCar(gA, player, pp, false, angleA, true); }
                catch (Exception ex) { try { OtbCrashTrail.Log("ActiveHunt.cospawn.a.ex", ex.Message); } catch { } }
                try { SpawnHunterCar(gB, player, pp, false, angleB, true); }
                catch (Exception ex) { try { OtbCrashTrail.Log("ActiveHunt.cospawn.b.ex", ex.Message); } catch { } }

                string cliqueA = IdentifyHunterClique(gA);
                string cliqueB = IdentifyHunterClique(gB);
                try
                {
                    // The toast and situation entry are posted even if one or both car spawns
                    // failed.
                    OtbToast.Show(OtbToast.Severity.Threat, "Two sets rolling", cliqueA + " and " + cliqueB + " both slid through and they're on each other too. Pick a side.", "threat", 6000);
                }
                catch { }
                try
                {
                    OtbSituationTracker.Register("factionwar", OtbSituationTracker.Kind.Threat, "Set war",
                        cliqueA + " vs " + cliqueB + " - ally one to flip it on the other.",
                        "Talk to a member to pick a side", 9, 7 * 60 * 1000);
                }
                catch { }
                try { OtbCrashTrail.Log("ActiveHunt.cospawn", gA + " vs " + gB); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("ActiveHunt.cospawn.ex2", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Entry point for cars spawned elsewhere. It picks a tactic as if outside turf, using
        /// whether the player is in a vehicle right now.
        /// </summary>
        public static void RegisterSearchVehicle(Vehicle veh, string gang, Vector3 searchCenter)
        {
            bool playerInVehicle = false;
            try { playerInVehicle = LSL.player?.Character != null && LSL.player.Character.IsInVehicle(); } catch { }
            var tactic = OtbAdaptiveOppAI.ChooseHunterTactic(gang, false, playerInVehicle);
            RegisterSearchVehicle(veh, gang, searchCenter, tactic, false, playerInVehicle);
        }

        /// <summary>
        /// Starts tracking a car as a searcher. It creates fresh state, replacing any older state
        /// for the same handle, then adds a named short-range blip, registers the car with the
        /// adaptive AI, adopts the peds in its four seats and issues the first route.
        /// </summary>
        public static void RegisterSearchVehicle(Vehicle veh, string gang, Vector3 searchCenter, OtbAdaptiveOppAI.Tactic tactic, bool inTurf, bool playerInVehicle)
        {
            try
            {
                if (veh == null || !veh.Exists()) return;
                int bh = veh.Handle;
                // The Contains check stops a car spawned by SpawnHunterCar, which already added
                // its handle, from being listed twice.
                if (!_activeHunterVehicles.Contains(bh)) _activeHunterVehicles.Add(bh);
                _hunterVehicleStates[bh] = new HunterVehicleState
                {
                    Gang = gang ?? "",
                    SearchCenter = searchCenter,
                    SpawnedAtMs = Environment.TickCount,
                    LastRouteAtMs = 0,
                    LastLosCheckAtMs = 0,
                    LastPressureAtMs = 0,
                    Engaged = false,
                    ProbeDismounted = false,
                    InTurf = inTurf,
                    PlayerInVehicleAtSpawn = playerInVehicle,
                    Tactic = tactic,
                    LastLosOkAtMs = 0,
                    Searching = true
                };
                try
                {
                    var blip = veh.AddBlip();
                    if (blip != null && blip.Exists())
                    {
                        try { blip.Sprite = BlipSprite.Standard; } catch { }
                        try { blip.Color = SearchingBlipColor; } catch { }
                        try { Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, blip, true); } catch { }
                        try { Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING"); } catch { }
                        try { Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "Opps searching"); } catch { }
                        try { Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, blip); } catch { }
                        // ConeBlip keeps its default of zero when the blip could not be created,
                        // and the recolor and remove helpers treat zero as no blip.
                        _hunterVehicleStates[bh].ConeBlip = blip.Handle;
                    }
                }
                catch { }
                try
                {
                    OtbAdaptiveOppAI.RegisterHunterVehicle(bh, gang, tactic);
                }
                catch { }

                VehicleSeat[] seats = new[] { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                foreach (var seat in seats)
                {
                    try
                    {
                        Ped pedOnSeat = veh.GetPedOnSeat(seat);
                        if (pedOnSeat == null || !pedOnSeat.Exists()) continue;
                        int ph = pedOnSeat.Handle;
                        // Seated peds are added to hunter tracking, so crews of cars handed in
                        // from elsewhere also count toward the cap, bailouts and cleanup.
                        if (!_activeHunterHandles.Contains(ph)) _activeHunterHandles.Add(ph);
                        try { Function.Call(Hash.CLEAR_PED_TASKS, (Entity)pedOnSeat); } catch { }
                        // Tasks are cleared and permanent events blocked so the crew follows the
                        // route instead of reacting to ambient events.
                        try { pedOnSeat.BlockPermanentEvents = true; } catch { }
                    }
                    catch { }
                }

                // Send the car on its first search route right away; LOS is checked every 1.2s from OnTick.
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                // force true skips the 14-second reroute wait. No route is issued if the car has
                // no driver or no road node is found.
                RouteHunterCar(veh, _hunterVehicleStates[bh], player, true);
            }
            catch { }
        }

        /// <summary>
        /// Per-tick upkeep for each tracked car. It drops state for vanished cars, expires searches
        /// after eight minutes, reports close pressure, checks sight every 1.2 s and then routes.
        /// </summary>
        private static void TickHunterVehicles(Ped player)
        {
            if (player == null) return;
            int now = Environment.TickCount;
            for (int i = _activeHunterVehicles.Count - 1; i >= 0; i--)
            {
                int carHandle = _activeHunterVehicles[i];
                Vehicle veh = null;
                try { veh = Entity.FromHandle(carHandle) as Vehicle; } catch { }
                // Only the state and blip are dropped here. The handle stays in the list until the
                // next CleanupDeadHunters pass removes it.
                if (veh == null || !veh.Exists())
                {
                    try
                    {
                        HunterVehicleState droppedState;
                        if (_hunterVehicleStates.TryGetValue(carHandle, out droppedState)) RemoveConeBlip(droppedState);
                    }
                    catch { }
                    _hunterVehicleStates.Remove(carHandle);
                    continue;
                }
                HunterVehicleState state;
                if (!_hunterVehicleStates.TryGetValue(carHandle, out state)) continue;
                // Engaged cars are left to their engage tasks and are handled only by
                // CarBailoutTick.
                if (state.Engaged) continue;

                // give up the search after 8 minutes - everybody walked home.
                if (now - state.SpawnedAtMs > 480000)
                {
                    try { OtbAdaptiveOppAI.NoteHunterExpired(carHandle); } catch { }
                    try { RemoveConeBlip(state); } catch { }   // SearchConeHUD: take the cone down with the search
                    VehicleSeat[] crewSeats = new[] { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                    foreach (var seat in crewSeats)
                    {
                        try
                        {
                            Ped crew = veh.GetPedOnSeat(seat);
                            if (crew == null || !crew.Exists() || !_activeHunterHandles.Contains(crew.Handle)) continue;
                            _activeHunterHandles.Remove(crew.Handle);
                            crew.MarkAsNoLongerNeeded();
                        }
                        catch { }
                    }
                    try { veh.MarkAsNoLongerNeeded(); } catch { }
                    // The state goes but the handle remains listed, so the loop at 468 skips the
                    // car until cleanup drops it.
                    _hunterVehicleStates.Remove(carHandle);
                    continue;
                }

                try
                {
                    float playerDist = veh.Position.DistanceTo(player.Position);
                    // Reported at most once every 15 s while within 65 m. Example: 30 m reports
                    // 0.18, 50 m reports 0.09, and 70 m reports nothing.
                    if (playerDist < 65f && (state.LastPressureAtMs == 0 || now - state.LastPressureAtMs > 15000))
                    {
                        state.LastPressureAtMs = now;
                        OtbAdaptiveOppAI.NoteHunterPressure(carHandle, playerDist < 35f ? 0.18f : 0.09f, "close");
                    }
                }
                catch { }

                if (state.LastLosCheckAtMs == 0 || now - state.LastLosCheckAtMs > 1200)
                {
                    state.LastLosCheckAtMs = now;
                    if (HunterCarHasLos(veh, player))
                    {
                        // SearchConeHUD - they have eyes on the player now: the cone turns red and they engage.
                        state.LastLosOkAtMs = now;
                        // The blip turns red on the first sighting only, because Searching is
                        // cleared straight after.
                        if (state.Searching) { SetConeBlipSpotted(state); state.Searching = false; }
                        EngageHunterCar(veh, player, state);
                        // An engaged car needs no search route, so routing is skipped.
                        continue;
                    }
                    // SearchConeHUD - lost sight for a while: back to the searching color.
                    if (!state.Searching && state.LastLosOkAtMs != 0 && now - state.LastLosOkAtMs > 6000)
                    {
                        SetConeBlipSearching(state);
                        state.Searching = true;
                    }
                }

                // Called every tick, but RouteHunterCar itself waits 14 s between driving orders.
                RouteHunterCar(veh, state, player, false);
            }
        }

        // SearchConeHUD - recolor the cone blip (red = spotted, searching color = still looking).
        // Best-effort and silent: an invalid/missing blip is ignored.
        private static void SetConeBlipSpotted(HunterVehicleState state)
        {
            try
            {
                if (state == null || state.ConeBlip == 0) return;
                var blip = new Blip(state.ConeBlip);
                // Does nothing when no blip was stored or the blip no longer exists.
                if (blip.Exists()) { try { blip.Color = BlipColor.Red; } catch { } }
            }
            catch { }
        }

        private static void SetConeBlipSearching(HunterVehicleState state)
        {
            try
            {
                if (state == null || state.ConeBlip == 0) return;
                var blip = new Blip(state.ConeBlip);
                // Sets the blip back to the searching colour, again only if the stored blip still
                // exists.
                if (blip.Exists()) { try { blip.Color = SearchingBlipColor; } catch { } }
            }
            catch { }
        }

        private static void RemoveConeBlip(HunterVehicleState state)
        {
            try
            {
                if (state == null || state.ConeBlip == 0) return;
                var blip = new Blip(state.ConeBlip);
                if (blip.Exists()) { try { blip.Delete(); } catch { } }
                // The handle is zeroed even when the blip had already gone, so later calls return
                // early.
                state.ConeBlip = 0;
            }
            catch { }
        }

        private static bool HunterCarHasLos(Vehicle v, Ped player)
        {
            try
            {
                if (v == null || player == null) return false;
                Vector3 pp = player.Position;
                // Sight range is 135 m when the player is in a vehicle and 95 m on foot. The car
                // itself is tested first so far-off cars skip the per-seat probes.
                if (v.Position.DistanceTo(pp) > (player.IsInVehicle() ? 135f : 95f)) return false;
                VehicleSeat[] seats = new[] { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                foreach (var seat in seats)
                {
                    try
                    {
                        // Only living peds still in one of the four seats count. A crew member who
                        // has left the car cannot spot the player here.
                        Ped d = v.GetPedOnSeat(seat);
                        if (d == null || !d.Exists() || d.IsDead) continue;
                        if (d.Position.DistanceTo(pp) > (player.IsInVehicle() ? 135f : 95f)) continue;
                        if (Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, (Entity)d, (Entity)player, 17)) return true;
                        // 17 = the hard LOS probe.
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        private static void EngageHunterCar(Vehicle v, Ped player, HunterVehicleState state)
        {
            try
            {
                if (v == null || player == null || state == null) return;
                // Set first, so the car stops being searched even if tasking below fails.
                state.Engaged = true;
                try { OtbAdaptiveOppAI.NoteHunterEngaged(v.Handle); } catch { }
                Ped drv = v.Driver;
                if (drv != null && drv.Exists())
                {
                    // The driver gets a vehicle mission aimed at the player.
                    Function.Call(Hash.TASK_VEHICLE_MISSION_PED_TARGET, (Entity)drv, (Entity)v, (Entity)player, 6, 25f, 1074528293, 6f, 5f, true);
                }
                VehicleSeat[] seats = new[] { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                // The seat loop includes the driver's seat, so the driver is also given the
                // drive-by task after the vehicle mission.
                foreach (var seat in seats)
                {
                    try
                    {
                        Ped ped = v.GetPedOnSeat(seat);
                        if (ped == null || !ped.Exists()) continue;
                        if (ped.IsDead) continue;
                        Function.Call(Hash.TASK_DRIVE_BY, (Entity)ped, (Entity)player, 0, 0f, 0f, 0f, 100.0f, 100, true, 0xC6EE6B4Cu);
                    }
                    catch { }
                }
                string cliqueName = IdentifyHunterClique(state.Gang);
                // Engagement always produces a "Spotted" notification naming the clique.
                try { UI.Notify("~r~Spotted~s~ - " + cliqueName + " just made you."); } catch { }
                try { OtbCrashTrail.Log("ActiveHunt.car.engaged", state.Gang + " veh=" + v.Handle); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Sends the driver to a road node picked for the car's tactic. Speed, driving flags and
        /// stop range come from the switch, and a Cruise car keeps the defaults of 11, 786603 and
        /// 22.
        /// </summary>
        private static void RouteHunterCar(Vehicle v, HunterVehicleState state, Ped player, bool force)
        {
            try
            {
                if (v == null || state == null || state.Engaged) return;
                int now = Environment.TickCount;
                // Without force, a car is rerouted at most every 14 s.
                if (!force && state.LastRouteAtMs != 0 && now - state.LastRouteAtMs < 14000) return;
                Ped drv = v.Driver;
                if (drv == null || !drv.Exists()) return;

                Vector3 playerPos = Vector3.Zero;
                try { if (player != null) playerPos = player.Position; } catch { }
                Vector3 pt = FindTacticRoadNode(state, player, playerPos);
                // LastRouteAtMs is stamped only after a node is found, so a failed search is tried
                // again on the next tick.
                if (pt == Vector3.Zero) return;

                state.LastRouteAtMs = now;
                float speed = 11f;
                int driveFlags = 786603;
                float stopZ = 22f;
                switch (state.Tactic)
                {
                    case OtbAdaptiveOppAI.Tactic.WideCircle:
                        speed = 12f; driveFlags = 786603; stopZ = 28f; break;
                    case OtbAdaptiveOppAI.Tactic.SlowRoll:
                        speed = 7f; driveFlags = 786603; stopZ = 16f; break;
                    case OtbAdaptiveOppAI.Tactic.Cutoff:
                        speed = 18f; driveFlags = 1074528293; stopZ = 18f; break;
                    case OtbAdaptiveOppAI.Tactic.DismountProbe:
                        speed = 9f; driveFlags = 786603; stopZ = 12f; break;
                    case OtbAdaptiveOppAI.Tactic.HardChase:
                        speed = 19f; driveFlags = 1074528293; stopZ = 16f; break;
                }
                try { Function.Call(Hash.CLEAR_PED_TASKS, (Entity)drv); } catch { }
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, (Entity)drv, (Entity)v, pt.X, pt.Y, pt.Z, speed, 0, 0, driveFlags, stopZ, 1.0f);
                // The dismount probe is checked only when a route is actually issued, so at most
                // once per reroute.
                TryDismountProbe(v, state, player);
            }
            catch { }
        }

        /// <summary>
        /// Picks a random ring around a tactic-specific center. WideCircle uses 105 to 210 m around
        /// the player, SlowRoll 35 to 90 m, DismountProbe 28 to 70 m, and Cruise 45 to 130 m around
        /// the fixed search center. Cutoff and HardChase aim ahead of the player.
        /// </summary>
        private static Vector3 FindTacticRoadNode(HunterVehicleState state, Ped player, Vector3 playerPos)
        {
            try
            {
                switch (state.Tactic)
                {
                    case OtbAdaptiveOppAI.Tactic.WideCircle:
                        // When the player position is unknown (zero), the ring centers on the
                        // search center instead.
                        return FindSearchRoadNode(playerPos != Vector3.Zero ? playerPos : state.SearchCenter, 105f, 210f);
                    case OtbAdaptiveOppAI.Tactic.SlowRoll:
                        return FindSearchRoadNode(playerPos != Vector3.Zero ? playerPos : state.SearchCenter, 35f, 90f);
                    case OtbAdaptiveOppAI.Tactic.Cutoff:
                        return FindSearchRoadNode(ProjectPlayerPosition(player, playerPos, 85f), 18f, 55f);
                    case OtbAdaptiveOppAI.Tactic.DismountProbe:
                        return FindSearchRoadNode(playerPos != Vector3.Zero ? playerPos : state.SearchCenter, 28f, 70f);
                    case OtbAdaptiveOppAI.Tactic.HardChase:
                        return FindSearchRoadNode(ProjectPlayerPosition(player, playerPos, 55f), 10f, 45f);
                    default:
                        return FindSearchRoadNode(state.SearchCenter, 45f, 130f);
                }
            }
            catch { }
            // Reached only when the switch throws. It falls back to the default 35 to 165 m ring
            // around the search center.
            return FindSearchRoadNode(state.SearchCenter);
        }

        /// <summary>
        /// Returns the point distance metres along the player's facing. Example: a player at (100,
        /// 200) facing +X with distance 85 gives (185, 200).
        /// </summary>
        private static Vector3 ProjectPlayerPosition(Ped player, Vector3 playerPos, float distance)
        {
            try
            {
                if (playerPos == Vector3.Zero) return Vector3.Zero;
                Vector3 forward = (player != null) ? player.ForwardVector : new Vector3(0f, 1f, 0f);
                // A near-zero forward vector is replaced with +Y so the projection never collapses
                // onto the player.
                if (forward.LengthSquared() < 0.0001f) forward = new Vector3(0f, 1f, 0f);
                return playerPos + forward * distance;
            }
            catch { return playerPos; }
        }

        /// <summary>
        /// For DismountProbe cars only: once the car is within 48 m of the player and moving 5 m/s
        /// or slower, every living tracked crew member gets out to fight on foot.
        /// </summary>
        private static void TryDismountProbe(Vehicle v, HunterVehicleState state, Ped player)
        {
            try
            {
                if (v == null || state == null || player == null) return;
                if (state.Tactic != OtbAdaptiveOppAI.Tactic.DismountProbe) return;
                if (state.ProbeDismounted || state.Engaged) return;
                float playerDist = v.Position.DistanceTo(player.Position);
                if (playerDist > 48f) return;
                float speed = 0f;
                try { speed = v.Speed; } catch { }
                if (speed > 5f) return;

                VehicleSeat[] seats = new[] { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                foreach (var seat in seats)
                {
                    Ped ped = null;
                    try { ped = v.GetPedOnSeat(seat); } catch { }
                    if (ped == null || !ped.Exists() || ped.IsDead) continue;
                    // Only peds in hunter tracking are sent out, so untracked occupants stay
                    // seated.
                    if (!_activeHunterHandles.Contains(ped.Handle)) continue;
                    try { ped.Task.LeaveVehicle(v, true); } catch { }
                    try { ped.Task.Combat(player, TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysCombat); } catch { }
                    try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, (Entity)ped, (Entity)player, 4000, 2048, 3); } catch { }
                }
                // Set even if no ped could be sent out, so a car makes only one probe attempt.
                state.ProbeDismounted = true;
                try { OtbAdaptiveOppAI.NoteHunterPressure(v.Handle, 0.22f, "probe"); } catch { }
                try { OtbCrashTrail.Log("ActiveHunt.probe", state.Gang + " veh=" + v.Handle); } catch { }
            }
            catch { }
        }

        private static Vector3 FindSearchRoadNode(Vector3 center)
        {
            // Default ring of 35 to 165 m.
            return FindSearchRoadNode(center, 35f, 165f);
        }

        /// <summary>
        /// Tries up to eight random points in the ring and snaps each to its closest vehicle node.
        /// It returns Vector3.Zero when none fits, and callers treat that as no route.
        /// </summary>
        private static Vector3 FindSearchRoadNode(Vector3 center, float minDist, float maxDist)
        {
            try
            {
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                    // Keeps the random spread at least 1 m, so a ring where min equals max still
                    // gets a spread.
                    float range = Math.Max(1f, maxDist - minDist);
                    float dist = minDist + (float)(rng.NextDouble() * range);
                    Vector3 probe = center + new Vector3((float)Math.Cos(angle) * dist, (float)Math.Sin(angle) * dist, 0f);
                    OutputArgument outPos = new OutputArgument();
                    Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE, probe.X, probe.Y, probe.Z, outPos, 1, 3.0f, 0);
                    Vector3 pt = outPos.GetResult<Vector3>();
                    if (pt == Vector3.Zero) continue;
                    // The snapped node must lie between 0.7 × min and 1.25 × max from the center.
                    // Example: for 35 to 90 m, nodes from 24.5 to 112.5 m are accepted.
                    if (pt.DistanceTo(center) < minDist * 0.7f) continue;
                    if (pt.DistanceTo(center) > maxDist * 1.25f) continue;
                    return pt;
                }
            }
            catch { }
            return Vector3.Zero;
        }

        /// <summary>
        /// Arms up to three living, non-fighting peds within radius whose relationship group equals
        /// the gang's hash and turns them on the player. These peds are not added to hunter
        /// tracking.
        /// </summary>
        private static void RouseAmbientPeds(string gang, Ped player, Vector3 pp, float radius)
        {
            uint gangHash = OtbFactionRel.HashFor(gang);
            // A gang with no known hash rouses nobody.
            if (gangHash == 0) return;

            var allPeds = World.GetAllPeds();
            if (allPeds == null) return;

            int roused = 0;
            foreach (var p in allPeds)
            {
                if (p == null) continue;
                bool okPed = false;
                try { okPed = p.Exists() && !((Entity)p).IsDead; } catch { }
                if (!okPed) continue;
                try { if (p.Equals(player)) continue; } catch { }
                Vector3 ppos;
                try { ppos = ((Entity)p).Position; } catch { continue; }
                if (ppos.DistanceTo(pp) > radius) continue;

                uint rel = 0;
                // The native returns a signed int, which is cast to uint to compare with the gang
                // hash.
                try { rel = (uint)Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, (Entity)p); } catch { }
                if (rel != gangHash) continue;

                try { if (p.IsInCombat) continue; } catch { }

                WeaponHash wh = WeaponHash.Pistol;
                try { wh = OtbAdaptiveOppAI.RetaliationWeapon(gang, rng); } catch { }
                try { p.Weapons.Give(wh, 220, true, true); } catch { }
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, (Entity)p, (uint)wh, 220, false, true); } catch { }

                try { OtbThreatTier.Apply(p, OtbAdaptiveOppAI.RetaliationThreatTier(gang)); } catch { }

                // If intent registration throws, the ped falls back to a plain combat task on the
                // player.
                try { OtbGangIntent.Register(p, gang, pp); }
                catch
                {
                    try { p.Task.Combat(player, TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysCombat); } catch { }
                }
                roused++;

                if (roused >= 3) break;
            }

            // Notification and log happen only when at least one ped was roused.
            if (roused > 0)
            {
                string cliqueName = IdentifyHunterClique(gang);
                try { OtbPlayerClique.PrimeHuntBackForFaction(gang, false); } catch { }
                try { UI.Notify("~r~" + cliqueName + " peeped you~s~ — they roused " + roused + " on the block."); } catch { }
                try { OtbCrashTrail.Log("ActiveHunt.rouse", gang + " n=" + roused); } catch { }
            }
        }

        /// <summary>
        /// Spawns one or two gang peds 15 to 25 m behind the player, with up to 3 m of sideways
        /// jitter, armed and tracked as hunters.
        /// </summary>
        private static void SpawnTurfAmbush(string gang, Ped player, Vector3 pp)
        {
            var peds = ModelPoolForGang(gang);
            if (peds == null || peds.Length == 0) return;

            int count = 1 + rng.Next(2);

            Vector3 behind;
            try
            {
                var fwd = ((Entity)player).ForwardVector;
                // Behind means the reverse of the player's facing. If reading the facing throws,
                // it falls back to -Y.
                behind = -fwd;
            }
            catch { behind = new Vector3(0f, -1f, 0f); }

            for (int i = 0; i < count; i++)
            {
                float dist = 15f + (float)(rng.NextDouble() * 10f);
                Vector3 spawnPos = pp + behind * dist + new Vector3(
                    (float)(rng.NextDouble() * 6f - 3f),
                    (float)(rng.NextDouble() * 6f - 3f),
                    0f);
                try
                {
                    OutputArgument outPos = new OutputArgument();
                    Function.Call(Hash.GET_SAFE_COORD_FOR_PED, spawnPos.X, spawnPos.Y, spawnPos.Z, true, outPos, 0);
                    Vector3 safe = outPos.GetResult<Vector3>();
                    // The safe coordinate is used only when it lies within 8 m of the intended
                    // spot. Otherwise the raw spot is kept.
                    if (safe != Vector3.Zero && safe.DistanceTo(spawnPos) <= 8f) spawnPos = safe;
                }
                catch { }

                string modelName = peds[rng.Next(peds.Length)];
                Model model = new Model(modelName);
                if (!model.IsLoaded) { try { model.Request(); } catch { } }
                if (!model.IsLoaded) { try { model.MarkAsNoLongerNeeded(); } catch { } continue; }

                Ped ped = World.CreatePed(model, spawnPos, 0f);
                try { model.MarkAsNoLongerNeeded(); } catch { }
                if (ped == null) continue;
                try { ped.IsPersistent = true; } catch { }
                try { OtbGangDrip.ApplyTo(ped, gang); } catch { }
                try { OtbFactionGrudges.MarkAsGangPed(ped, gang); } catch { }

                WeaponHash wh = WeaponHash.Pistol;
                try { wh = OtbAdaptiveOppAI.RetaliationWeapon(gang, rng); } catch { }
                try { ped.Weapons.Give(wh, 260, true, true); } catch { }
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, (Entity)ped, (uint)wh, 260, false, true); } catch { }

                try { OtbThreatTier.Apply(ped, OtbAdaptiveOppAI.RetaliationThreatTier(gang)); } catch { }

                try
                {
                    // Unlike hunter car crews, ambush peds always use the shared attacker group.
                    OtbFactionRel.MakeCopHuntedAttacker(ped);
                }
                catch { }

                try { OtbGangIntent.Register(ped, gang, pp); }
                catch
                {
                    try { ped.Task.Combat(player, TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysCombat); } catch { }
                }
                _activeHunterHandles.Add(ped.Handle);
            }

            // The ambush notice and log run after the loop whatever number of peds was actually
            // created.
            string cliqueName = IdentifyHunterClique(gang);
            try { OtbPlayerClique.PrimeHuntBackForFaction(gang, false); } catch { }
            try { UI.Notify("~r~AMBUSH~s~ — " + cliqueName + " coming up behind you (" + OtbAdaptiveOppAI.RetaliationLabel(gang) + ")."); } catch { }
            try { OtbCrashTrail.Log("ActiveHunt.ambush", gang + " n=" + count); } catch { }
        }

        /// <summary>
        /// One taunt timestamp shared by all gangs, so callouts are at most one every 14 s in
        /// total.
        /// </summary>
        private static int _lastTauntAtMs = 0;

        private static readonly string[] _gangCallouts = new[]
        {
            "Where you from?",
            "Where the fuck you from?",
            "Where you from, blood?",
            "Where you from, cuz?",
            "What set you claim, fool?",
            "What you bang, homie?",
            "You know where you at? This our block.",
            "Who you with, fool?",
            "You ain't from 'round here.",
            "Set trippin'? Wrong block, fool.",
            "This our turf. You lost, fool?",
            "Run that set. Where you from?",
            "Yeah you, fool. Where you from?",
            "You in the wrong hood, homie.",
        };

        /// <summary>
        /// Shows a random callout as a red-prefixed subtitle for 4.2 s and has the ped speak it.
        /// The timestamp is set only after the ped passes the alive checks.
        /// </summary>
        private static void TauntPlayer(Ped opp, string gang)
        {
            try
            {
                int now = Environment.TickCount;
                if (_lastTauntAtMs != 0 && now - _lastTauntAtMs < 14000) return;
                if (opp == null || !opp.Exists()) return;
                if (((Entity)opp).IsDead) return;

                _lastTauntAtMs = now;
                string line = _gangCallouts[rng.Next(_gangCallouts.Length)];
                // An empty or whitespace gang name is shown as "Opp".
                string who = string.IsNullOrWhiteSpace(gang) ? "Opp" : gang;

                try { GTA.UI.Screen.ShowSubtitle("~r~" + who + "~s~: \"" + line + "\"", 4200); } catch { }
                try { PremiumLiveDialog.PublicSpeakAsPed(opp, line); } catch { }
                try { OtbCrashTrail.Log("ActiveHunt.taunt", gang + ": " + line); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// True when any of the gang's turf codes appears inside the zone code, ignoring case.
        /// Unknown gangs and empty zone codes give false.
        /// </summary>
        private static bool IsInGangTurf(string gang, string zoneCode)
        {
            if (string.IsNullOrEmpty(zoneCode)) return false;
            string[] zones;
            if (!_gangTurfZones.TryGetValue(gang, out zones)) return false;
            foreach (var z in zones)
            {
                if (zoneCode.IndexOf(z, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Zones counted as far from the city. A match makes an out-of-turf hunt very unlikely.
        /// </summary>
        private static readonly string[] _farZones = new[]
        {
            "SANDY", "GRAPESEED", "GRAPES", "PALETO", "CHIL", "GREATC",
            "HARMO", "MTGORDO", "ZANCUDO", "ARMYB", "LAGO", "CHU", "NCHU",
            "TONGVAH", "TONGVAV", "BHAMCA", "GALLI", "DESRT", "SANAND",
            "ALAMO", "CANNY", "BAYTRE", "RTRAK", "STAB", "PROCOB", "JOAD", "JOSHTRE"
        };

        private static bool IsFarZone(string zoneCode)
        {
            if (string.IsNullOrEmpty(zoneCode)) return false;
            foreach (var z in _farZones)
            {
                // Substring matching means "CHU" also matches "NCHU", and "GRAPES" matches
                // "GRAPESEED".
                if (zoneCode.IndexOf(z, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters. A captured block owned by this gang wins, then its own turf at 85, then
        /// far zones at 4, otherwise 32. Example: Lost hunting in SANDY is in turf, so it gets 85
        /// even though SANDY is also a far zone.
        /// </summary>
        private static int ComputeFindChance(string gang, string zoneCode, bool inTheirTurf)
        {
            // A block the player captured from this gang uses the owned-turf find chance.
            try { if (OtbBlockTakeover.IsPlayerCaptured(zoneCode)
                   && string.Equals(OtbGangTerritory.ZoneOwnerGang(zoneCode), gang, StringComparison.OrdinalIgnoreCase))
                    return OtbBlockTakeover.OwnedTurfFindChance; } catch { }
            if (inTheirTurf) return 85;
            if (IsFarZone(zoneCode)) return 4;
            return 32;
        }

        // ActiveHunt bailout. When an engaged hunter-car is within 30m
        // of the player and hasn't moved more than ~1.2 m/s, the crew
        // gets out - one bail-out per vehicle so we don't spam the player.
        private static readonly Dictionary<int, int> _bailedVehicles = new Dictionary<int, int>();

        /// <summary>
        /// Tells the crews of engaged cars stopped within 30 m of the player to get out and fight.
        /// Cars without a state entry are checked as well.
        /// </summary>
        private static void CarBailoutTick(Ped player)
        {
            if (player == null) return;
            var pp = ((Entity)player).Position;
            int now = Environment.TickCount;

            for (int i = _activeHunterVehicles.Count - 1; i >= 0; i--)
            {
                int carHandle = _activeHunterVehicles[i];
                if (_bailedVehicles.ContainsKey(carHandle)) continue;

                Vehicle v = null;
                // A handle that is not a vehicle makes the cast throw. It is caught, so v stays
                // null and the car is skipped.
                try { v = (Vehicle)Entity.FromHandle(carHandle); } catch { }
                if (v == null || !v.Exists()) continue;
                HunterVehicleState bailState;
                // Only unengaged cars that still have state are skipped, so a car with no state
                // entry is treated like an engaged one.
                if (_hunterVehicleStates.TryGetValue(carHandle, out bailState) && !bailState.Engaged) continue;

                float dist = float.MaxValue;
                try { dist = ((Entity)v).Position.DistanceTo(pp); } catch { }
                float speed = 0f;
                try { speed = ((Entity)v).Speed; } catch { }

                if (dist > 30f) continue;
                // Example: a car 20 m away rolling at 2 m/s is skipped this tick, while one at 1
                // m/s bails.
                if (speed > 1.2f) continue;

                // The car is within 30m of the player and basically
                // not moving. Have the crew bail out and engage.
                try
                {
                    VehicleSeat[] seats = new[] { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                    foreach (var seat in seats)
                    {
                        Ped ped = null;
                        try { ped = v.GetPedOnSeat(seat); } catch { }
                        if (ped == null) continue;
                        bool pedOk = false;
                        try { pedOk = ped.Exists() && !((Entity)ped).IsDead; } catch { }
                        if (!pedOk) continue;
                        if (!_activeHunterHandles.Contains(ped.Handle)) continue;

                        try { ped.Task.LeaveVehicle(v, true); } catch { }
                        try { ped.Task.Combat(player, TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysCombat); } catch { }
                    }

                    // Marked as bailed even if no tracked ped was found to leave, which blocks
                    // further attempts for 60 s.
                    _bailedVehicles[carHandle] = now;
                    try { OtbAdaptiveOppAI.NoteHunterBailout(carHandle); } catch { }
                    try { OtbCrashTrail.Log("ActiveHunt.bailout", "veh=" + carHandle + " dist=" + dist.ToString("F1")); } catch { }
                    try { UI.Notify("~r~They bailed out coming for you.~s~"); } catch { }
                }
                catch { }
            }

            try
            {
                // Keys are collected first because a dictionary cannot be changed while it is
                // being enumerated.
                var toRemove = new List<int>();
                foreach (var kv in _bailedVehicles)
                {
                    if (now - kv.Value > 60000) toRemove.Add(kv.Key);
                }
                foreach (int k in toRemove) _bailedVehicles.Remove(k);
            }
            catch { }
        }

        // FORMAL-INVENTORY helpers.
        private static void CleanupDeadHunters()
        {
            try
            {
                // Pass one drops dead or vanished hunter peds. Dead ones that TryClearCorpse
                // refuses to delete yet go to the pending list.
                for (int i = _activeHunterHandles.Count - 1; i >= 0; i--)
                {
                    int h = _activeHunterHandles[i];
                    bool stillTracked = false;
                    try
                    {
                        var ped = (Ped)Entity.FromHandle(h);
                        stillTracked = ped != null && ped.Exists() && !((Entity)ped).IsDead;
                        if (!stillTracked && ped != null)
                        {
                            // DEAD-CLEAR: if the corpse can't be cleared yet, keep its handle
                            // for another sweep instead of forgetting it.
                            if (!TryClearCorpse(ped) && !_deadPendingCleanup.Contains(h))
                                _deadPendingCleanup.Add(h);
                        }
                    }
                    catch { }
                    // The handle leaves the live list whether or not its corpse was cleared.
                    if (!stillTracked) _activeHunterHandles.RemoveAt(i);
                }
                // BODY BLEEDER: drain corpses whose first clear attempt was deferred.
                for (int i = _deadPendingCleanup.Count - 1; i >= 0; i--)
                {
                    // Pass two retries pending corpses. An entry is dropped once the ped is gone
                    // or deleted, or when looking it up throws.
                    try
                    {
                        var corpse = (Ped)Entity.FromHandle(_deadPendingCleanup[i]);
                        if (corpse == null || !corpse.Exists() || TryClearCorpse(corpse)) _deadPendingCleanup.RemoveAt(i);
                    }
                    catch { _deadPendingCleanup.RemoveAt(i); }
                }
                // Pass three drops vanished cars and releases cars more than 350 m from the
                // player, removing their blip and state along with the handle.
                for (int i = _activeHunterVehicles.Count - 1; i >= 0; i--)
                {
                    int h = _activeHunterVehicles[i];
                    bool stillTracked = false;
                    try
                    {
                        var v = (Vehicle)Entity.FromHandle(h);
                        stillTracked = v != null && v.Exists();
                        if (stillTracked)
                        {
                            // If too far from the player, release it and drop from tracking.
                            try
                            {
                                var player = LSL.player?.Character;
                                var pPos = player != null ? ((Entity)player).Position : Vector3.Zero;
                                // Releasing the car only marks it as no longer needed. Its crew
                                // handles are left for pass one.
                                if (((Entity)v).Position.DistanceTo(pPos) > 350f)
                                {
                                    try { ((Entity)v).MarkAsNoLongerNeeded(); } catch { }
                                    stillTracked = false;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                    if (!stillTracked)
                    {
                        try
                        {
                            HunterVehicleState droppedState;
                            if (_hunterVehicleStates.TryGetValue(h, out droppedState)) RemoveConeBlip(droppedState);
                        }
                        catch { }
                        _hunterVehicleStates.Remove(h);
                        _activeHunterVehicles.RemoveAt(i);
                    }
                }
            }
            catch { }
        }

        // DEAD-CLEAR: deletes a corpse that is far away or off-screen and returns true once it is gone.
        private static bool TryClearCorpse(Ped p)
        {
            // Deletes the corpse unless it is both within 22 m of the player and on screen, so the
            // body does not vanish in view. Example: 10 m away on screen returns false, while 10 m
            // away off screen is deleted.
            try
            {
                if (p == null || !p.Exists()) return true;
                Ped player = LSL.player?.Character;
                Vector3 playerPos = player != null ? ((Entity)player).Position : Vector3.Zero;
                // An unknown player position counts as far, so the corpse is deleted.
                bool farAway = playerPos == Vector3.Zero || ((Entity)p).Position.DistanceTo(playerPos) > 22f;
                bool onScreen = false; try { onScreen = ((Entity)p).IsOnScreen; } catch { }
                if (farAway || !onScreen)
                {
                    try { ((Entity)p).MarkAsNoLongerNeeded(); } catch { }
                    try { p.Delete(); } catch { }
                    return true;
                }
            }
            catch { }
            return false;
        }

        // Public cleanup hook: session-end / scenario-end. Releases our
        // handles so the game can collect our peds / vehicles.
        public static void Reset()
        {
            // Hunters near the player are deleted; distant ones and all
            // vehicles are marked as no-longer-needed so the pools reclaim them.
            try
            {
                // Iterates over a copy of the list, since the lists are cleared at the end.
                foreach (var h in _activeHunterHandles.ToList())
                {
                    try
                    {
                        var ped = (Ped)Entity.FromHandle(h);
                        if (ped == null) continue;
                        bool ok = false;
                        try { ok = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, (Entity)ped); } catch { }
                        if (!ok) continue;
                        // The 9999 default means that with no player, every hunter is released
                        // rather than deleted.
                        float dist = 9999f;
                        try
                        {
                            var pl = LSL.player?.Character;
                            if (pl != null) dist = ((Entity)ped).Position.DistanceTo(((Entity)pl).Position);
                        }
                        catch { }
                        if (dist > 120f)
                        {
                            try { ((Entity)ped).MarkAsNoLongerNeeded(); } catch { }
                        }
                        else
                        {
                            try { ped.Delete(); } catch { try { ((Entity)ped).MarkAsNoLongerNeeded(); } catch { } }
                        }
                    }
                    catch { }
                }
                // Vehicles are always released, never deleted, whatever their distance.
                foreach (var h in _activeHunterVehicles.ToList())
                {
                    try
                    {
                        var v = (Vehicle)Entity.FromHandle(h);
                        if (v == null || !v.Exists()) continue;
                        try { ((Entity)v).MarkAsNoLongerNeeded(); } catch { }
                    }
                    catch { }
                }
                try
                {
                    // Blips are removed before the state dictionary is cleared, because the
                    // handles are kept only in the states.
                    foreach (var state in _hunterVehicleStates.Values.ToList()) RemoveConeBlip(state);
                }
                catch { }
            }
            catch { }
            // Each list clear has its own catch, so one failure cannot stop the rest from being
            // reset.
            try { _activeHunterHandles.Clear(); } catch { }
            try { _activeHunterVehicles.Clear(); } catch { }
            try { _deadPendingCleanup.Clear(); } catch { }
            try { _hunterVehicleStates.Clear(); } catch { }
            try { _lastHuntAt.Clear(); } catch { }
            try { _bailedVehicles.Clear(); } catch { }
            // With both timestamps zero, the next OnTick may open a spawn window at once and a
            // co-spawn is no longer held back by the eight-minute spacing.
            _lastTickAtMs = 0;
            _lastCoSpawnAtMs = 0;
        }

        /// <summary>
        /// Ped models per gang, matched on the lowercased name. Aztecas reuse Vagos models, and an
        /// unknown gang gets a single Ballas model.
        /// </summary>
        private static string[] ModelPoolForGang(string gang)
        {
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas":
                    return new[] { "g_m_y_ballaorig_01", "g_m_y_ballasout_01", "g_m_y_ballaeast_01" };
                case "families":
                    return new[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "vagos":
                    return new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "marabunta":
                    return new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" };
                case "aztecas":
                    return new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02" };
                case "the lost mc":
                case "lost":
                    return new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" };
                case "triads":
                    return new[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02" };
                default:
                    return new[] { "g_m_y_ballaorig_01" };
            }
        }

        /// <summary>
        /// Returns the player-facing clique label when one exists, otherwise the gang name, and
        /// "rivals" for a blank gang.
        /// </summary>
        private static string IdentifyHunterClique(string gang)
        {
            try
            {
                string labeled = OtbPlayerClique.RivalLabelForFaction(gang);
                if (!string.IsNullOrWhiteSpace(labeled)) return labeled;
            }
            catch { }
            return string.IsNullOrWhiteSpace(gang) ? "rivals" : gang;
        }

        /// <summary>
        /// Fisher-Yates shuffle in place. Each i from the end swaps with a random j from 0 to i.
        /// Example: with three items, i = 2 swaps with j from 0 to 2, then i = 1 swaps with j from
        /// 0 to 1.
        /// </summary>
        private static void Shuffle<T>(IList<T> list)
        {
            try
            {
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    T tmp = list[i];
                    list[i] = list[j];
                    list[j] = tmp;
                }
            }
            catch { }
        }
    }
}
