/*
 * Turns crimes the officer witnessed into warrants, and escalates vehicle pursuits by spawning
 * police cruisers that chase the player. The ledger maps a free-text crime kind to a charge and a
 * fine. It skips repeats of that charge in the same 35-unit grid cell for 90 seconds of game time.
 * It then files a warrant against an identified person or against the player's current or last
 * vehicle, or only shows a toast. The pursuit class is driven by OnTick with a caller-supplied
 * millisecond clock, and keeps static timers plus two handle lists. DispatchBackup fills those
 * lists, while PruneBackups and Reset release the entities and drop their handles.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;
namespace RaldaLia
{
    // Records crimes the officer witnessed. Each crime becomes a warrant against an
    // identified person or, failing that, a vehicle BOLO. The same crime in the same
    // area is not issued twice within 90 seconds.
    internal static class OtbProvenCrimeLedger
    {
        /// <summary>
        /// Maps a "charge:cellX:cellY" key to the GameTime in milliseconds when it was last
        /// recorded. Nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, int> _lastIssuedByKey = new Dictionary<string, int>();

        /// <summary>
        /// The order is dedupe first, then gather evidence, then pick a branch: person warrant,
        /// vehicle warrant, or toast only. proofNote only reaches the log line.
        /// </summary>
        public static void RegisterOfficerWitnessedCrime(string crimeKind, Vector3 scenePos, string proofNote = "")
        {
            try
            {
                string charge = NormalizeCharge(crimeKind);
                string zone = "";
                // A failed or null zone lookup leaves zone empty, so reason drops its " - zone"
                // suffix. For example it becomes "Officer-witnessed shooting".
                try { zone = WorldCompat.GetZoneNameLabel(scenePos) ?? ""; } catch { }
                string reason = "Officer-witnessed " + charge + (string.IsNullOrWhiteSpace(zone) ? "" : " - " + zone);
                // The (int) cast truncates toward zero. For example X=100 gives 100/35=2.86, so
                // cell 2, and X=-10 gives -0.29, so cell 0. Cell 0 therefore covers both signs of
                // each axis.
                string key = charge + ":" + ((int)(scenePos.X / 35f)).ToString() + ":" + ((int)(scenePos.Y / 35f)).ToString();
                int now = Game.GameTime;
                int last;
                // 90000 ms is the 90-second repeat window. A key seen at 10000 is ignored until
                // GameTime reaches 100000.
                if (_lastIssuedByKey.TryGetValue(key, out last) && now - last < 90000) return;

                string personName = "";
                bool hasPerson = false;
                // Each evidence lookup is guarded, so a failure counts as no evidence. Both
                // searches use a 180-unit radius around the scene.
                try { hasPerson = OtbSuspectProfile.HasPersonIdentityEvidenceNear(scenePos, 180f, out personName); } catch { }
                string plate = "";
                bool hasPlate = false;
                // hasPlate does not choose the branch. The plate only adds text to the BOLO detail
                // and the log, and the vehicle branch depends on the vehicle found below.
                try { hasPlate = OtbSuspectProfile.HasVehiclePlateEvidenceNear(scenePos, 180f, out plate); } catch { }
                Vehicle vehicle = null;
                try
                {
                    // The vehicle is the player's current vehicle, falling back to LastVehicle.
                    // Any exception leaves it null, which rules out the BOLO branch.
                    Ped p = Game.Player == null ? null : Game.Player.Character;
                    if (p != null && p.Exists())
                    {
                        try { if (p.IsInVehicle()) vehicle = p.CurrentVehicle; } catch { }
                        if (vehicle == null) { try { vehicle = p.LastVehicle; } catch { } }
                    }
                }
                catch { }

                int fine = FineFor(charge);
                bool issued = false;
                if (hasPerson)
                {
                    string detail = reason + " (identified" + (string.IsNullOrWhiteSpace(personName) ? "" : ": " + personName) + ")";
                    // The duplicate check matches the bare reason, while the stored text is the
                    // longer detail. If the reason already exists, nothing is added and issued
                    // stays false.
                    if (!OtbWarrantSystem.HasWarrantReason(reason)) { OtbWarrantSystem.AddWarrant(detail, fine, "", true, true); issued = true; }
                }
                else if (vehicle != null && vehicle.Exists())
                {
                    string detail = reason + " (vehicle BOLO" + (string.IsNullOrWhiteSpace(plate) ? "" : ": " + plate) + ")";
                    // The vehicle object itself goes where the person branch passes an empty
                    // string, and the last flag is false instead of true.
                    if (!OtbWarrantSystem.HasWarrantReason(reason)) { OtbWarrantSystem.AddWarrant(detail, fine, vehicle, true, false); issued = true; }
                }
                else
                {
                    // This branch is reached when no person is identified and no existing player
                    // vehicle is found. It notifies only and records no warrant.
                    try { OtbToast.Show(OtbToast.Severity.Police, "Crime witnessed", "officer has the crime, but no solid ID/plate yet.", "police", 5200); } catch { }
                }

                // This timestamp is written on every pass that got past the cooldown, whether or
                // not a warrant was issued. A toast-only or duplicate-reason case still blocks the
                // key for 90 seconds.
                _lastIssuedByKey[key] = now;
                try { OtbCrashTrail.Log("ProvenCrime.officer", "charge=" + charge + " issued=" + issued + " person=" + hasPerson + " plate=" + hasPlate + " proof=" + proofNote); } catch { }
            }
            catch (Exception ex)
            {
                // An unexpected exception is logged by message only. If it is thrown before the
                // stamp above, no cooldown is recorded.
                try { OtbCrashTrail.Log("ProvenCrime.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// The first matching substring wins, so order matters. For example "Officer shooting"
        /// becomes "officer homicide" because "officer" is tested before "shooting". Null becomes
        /// "violent crime", and unmatched text is returned trimmed with its original casing.
        /// </summary>
        private static string NormalizeCharge(string crimeKind)
        {
            try
            {
                string raw = (crimeKind ?? "violent crime").Trim();
                string k = raw.ToLowerInvariant();
                if (k.Contains("officer")) return "officer homicide";
                if (k.Contains("headshot")) return "homicide";
                if (k.Contains("shooting")) return "shooting";
                if (k.Contains("stabbing")) return "stabbing homicide";
                if (k.Contains("beating") || k.Contains("blunt")) return "fatal assault";
                if (k.Contains("vehicle") || k.Contains("car")) return "vehicular homicide";
                if (k.Contains("arson")) return "arson murder";
                if (k.Contains("bomb")) return "bombing murder";
                if (k.Contains("drowning")) return "drowning homicide";
                if (k.Contains("fall")) return "fatal fall";
                if (k.Contains("homicide") || k.Contains("murder")) return "homicide";
                return raw;
            }
            catch { return "violent crime"; }
        }

        /// <summary>
        /// The rules are checked in order against the normalized charge. "officer homicide" gives
        /// 75000 and "arson murder" gives 50000. "stabbing homicide" gives 30000 because "homicide"
        /// is tested before "stabbing", and "shooting" gives 18000. Anything else gives 12000.
        /// </summary>
        private static int FineFor(string charge)
        {
            try
            {
                string k = (charge ?? "").ToLowerInvariant();
                if (k.Contains("officer")) return 75000;
                if (k.Contains("bomb") || k.Contains("arson")) return 50000;
                if (k.Contains("homicide") || k.Contains("murder")) return 30000;
                if (k.Contains("shooting") || k.Contains("stabbing")) return 18000;
                if (k.Contains("vehicle")) return 15000;
                return 12000;
            }
            catch { return 12000; }
        }
    }

    // Pursuit AI: when the player is fleeing in a vehicle and a police vehicle stays
    // behind them for a few seconds, dispatch additional cruisers so the simple
    // "drive away" escape is closed down.
    //
    // Behaviour summary:
    //   * Per-tick: scan vehicles within 70m. If a police-driven one is within 60m
    //     BEHIND the player (dot product of forward vector with cop-relative position
    //     is below -0.3), start counting "pursuit time".
    //   * After ~12s of pursuit, spawn up to 2 cruisers per wave on road nodes ahead
    //     of and beside the player. Cap on concurrent backup vehicles tied to wanted
    //     level: up to 2★=2, 3★=3, 4★+=4.
    //   * Cooldown between dispatch waves so the world doesn't flood.
    //   * Backup vehicles and drivers are released when dead or farther than ~350m.
    // Only ENABLED is read from [PURSUIT] in settings.ini.
    internal static class OtbPursuit
    {
        /// <summary>
        /// Defaults to true. LoadFromIni may override it, and while it is false OnTick returns
        /// before doing any work, including pruning.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Also reused in SpawnBackupCruiser as the maximum distance between a spawn seed and the
        /// road node chosen for it.
        /// </summary>
        private const float SCAN_RADIUS = 70f;
        private const float BEHIND_DIST = 60f;
        /// <summary>
        /// toCop is compared as a unit vector with the player's forward vector. A value below -0.30
        /// means the cop lies more than about 107 degrees from straight ahead.
        /// </summary>
        private const float BEHIND_DOT = -0.30f;
        /// <summary>
        /// Compared against Vehicle.Speed. At 8 the player must be moving at roughly 29 km/h for a
        /// pursuit to count.
        /// </summary>
        private const float PLAYER_MIN_SPEED = 8f;
        private const int PURSUIT_BACKUP_DELAY_MS = 12000;
        private const int BACKUP_COOLDOWN_MS = 20000;
        private const int PER_WAVE = 2;
        private const float DESPAWN_DIST = 350f;

        /// <summary>
        /// Model hashes shared by every spawned cruiser and driver. Both must be loaded before a
        /// wave spawns, and both are released after it.
        /// </summary>
        private static readonly int VEH_HASH = 2046537925;
        private static readonly int PED_HASH = 1581098148;

        /// <summary>
        /// 0 means no pursuit is being timed. It is set on the first qualifying tick and cleared
        /// when no cop is behind or the player is on foot.
        /// </summary>
        private static int _pursuitStartMs = 0;
        /// <summary>
        /// 0 means no wave has been dispatched yet, which skips the cooldown check entirely.
        /// </summary>
        private static int _lastBackupDispatchMs = 0;
        /// <summary>
        /// Keeps the dispatch notification to one per pursuit.
        /// </summary>
        private static bool _calledForBackup = false;
        /// <summary>
        /// Entity handles rather than objects, re-resolved through Entity.FromHandle on each use.
        /// Vehicles and drivers are pruned independently, so the two lists can differ in length.
        /// </summary>
        private static readonly System.Collections.Generic.List<int> _backupVehicles = new System.Collections.Generic.List<int>();
        private static readonly System.Collections.Generic.List<int> _backupPeds = new System.Collections.Generic.List<int>();

        public static void LoadFromIni(ScriptSettings ini)
        {
            // The current Enabled value is the default, so a missing key keeps it. An exception
            // also leaves it unchanged.
            try { Enabled = ini.GetValue<bool>("PURSUIT", "ENABLED", Enabled); } catch { }
        }

        /// <summary>
        /// Each tick prunes, checks that the player is in a vehicle with a cop behind, times the
        /// pursuit, and then dispatches backup if the delay, cooldown and cap all allow it. now
        /// must use the same millisecond units as the delay constants.
        /// </summary>
        public static void OnTick(Ped player, int wanted, int now)
        {
            if (!Enabled) return;
            // During a surrender or sentence transition nothing runs, not even pruning, and the
            // timers keep their values.
            try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }
            if (player == null) return;
            // Pruning runs before the vehicle checks, so backups are released even while the
            // player is on foot.
            PruneBackups(player, now);

            bool inVeh = false;
            try { inVeh = player.IsInVehicle(); } catch { }
            Vehicle pv = null;
            try { pv = player.CurrentVehicle; } catch { }
            if (!(inVeh && pv != null && pv.Exists()))
            {
                // Leaving the vehicle resets the pursuit timer and the announcement flag, but not
                // the cooldown stamp or the backup lists.
                _pursuitStartMs = 0; _calledForBackup = false;
                return;
            }

            float speed = 0f;
            try { speed = pv.Speed; } catch { }
            Vector3 pos;
            try { pos = pv.Position; } catch { return; }

            // Detect existing cop close behind the player.
            bool copBehind = DetectCopBehind(pv, pos);
            if (!copBehind || speed < PLAYER_MIN_SPEED)
            {
                // Dropping below 8 speed with a cop still behind only pauses the check; the timer
                // keeps running. Only losing the cop behind restarts it.
                if (!copBehind) { _pursuitStartMs = 0; _calledForBackup = false; }
                return;
            }

            // Example: if timing starts at 100000, the announcement and the first wave both become
            // possible at 112000.
            if (_pursuitStartMs == 0) { _pursuitStartMs = now; _calledForBackup = false; }

            // Announce once.
            if (now - _pursuitStartMs >= PURSUIT_BACKUP_DELAY_MS
                && !_calledForBackup)
            {
                _calledForBackup = true;
                try { UI.Notify("~b~Dispatch:~s~ in pursuit — requesting units to cut him off."); } catch { }
            }
            if (now - _pursuitStartMs < PURSUIT_BACKUP_DELAY_MS) return;
            // Example: after a wave at 112000, the next wave is possible at 132000 or later. The
            // stamp is only set when a cruiser actually spawned, so a failed wave retries on the
            // next tick.
            if (_lastBackupDispatchMs != 0 && now - _lastBackupDispatchMs < BACKUP_COOLDOWN_MS) return;

            // The cap is 2 at wanted 2 or below (including 0), 3 at wanted 3, and 4 at wanted 4 or
            // above. Only existing vehicles are counted, so drivers do not affect it.
            int cap = MaxBackupForWanted(wanted);
            int live = CountLiveBackups();
            if (live >= cap) return;

            DispatchBackup(player, pv, pos, wanted, cap, now);
        }

        private static int MaxBackupForWanted(int wanted)
        {
            if (wanted <= 2) return PER_WAVE;
            if (wanted == 3) return PER_WAVE + 1;
            return PER_WAVE + 2;
        }

        // Quick scan: any nearby cop-driven vehicle within 60m that's BEHIND the player.
        private static bool DetectCopBehind(Vehicle pv, Vector3 pos)
        {
            try
            {
                // Vehicles are gathered within 70, but only those with a live police driver within
                // 60 can count.
                Vehicle[] nearby = World.GetNearbyVehicles(pos, SCAN_RADIUS);
                if (nearby == null) return false;
                Vector3 fwd = pv.ForwardVector;
                int pvHandle = pv.Handle;
                foreach (Vehicle v in nearby)
                {
                    if (v == null || !v.Exists()) continue;
                    if (v.Handle == pvHandle) continue; // not the player's own vehicle
                    Ped drv = null;
                    try { drv = v.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                    if (drv == null || !drv.Exists() || drv.IsDead) continue;
                    bool isCop = false;
                    try { isCop = LsFunctions.IsPolice(drv); } catch { }
                    if (!isCop) continue;
                    Vector3 toCop = v.Position - pos;
                    float dist = toCop.Length();
                    // Distances under 1 are skipped so the division below never uses a near-zero
                    // length.
                    if (dist < 1f || dist > BEHIND_DIST) continue;
                    // fwd is a unit vector, so this is the cosine of the angle between them. A cop
                    // directly behind gives -1, and a cop straight to the side gives 0, which does
                    // not count.
                    float dot = Vector3.Dot(fwd, toCop) / dist;
                    if (dot < BEHIND_DOT)
                    {
                        // Re-task this existing cop to be a bit more aggressive on chasing.
                        try { Function.Call(Hash.SET_DRIVER_ABILITY, drv, 1f); } catch { }
                        // These settings stay on the cop after this call, and only the first match
                        // found is re-tasked.
                        try { Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, drv, 0.6f); } catch { }
                        try { Function.Call(Hash.SET_VEHICLE_SIREN, v, true); } catch { }
                        return true;
                    }
                }
            }
            catch { }
            // Any exception reports no cop behind, which makes OnTick reset the pursuit timer.
            return false;
        }

        private static void DispatchBackup(Ped player, Vehicle pv, Vector3 pos, int wanted, int cap, int now)
        {
            // When TryClaim returns false, the method returns before any model is requested.
            if (!OtbSpawnQuota.TryClaim("pursuit")) return;
            // Request both models for this dispatch wave so the streamer can fetch them.
            try { Function.Call(Hash.REQUEST_MODEL, VEH_HASH); Function.Call(Hash.REQUEST_MODEL, PED_HASH); } catch { }
            // The loop runs at most 16 times at 30 ms each, so this script pauses for up to about
            // 480 ms.
            int waits = 0;
            while (waits++ < 16
                && (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, VEH_HASH)
                    || !Function.Call<bool>(Hash.HAS_MODEL_LOADED, PED_HASH)))
            {
                try { Script.Wait(30); } catch { }
            }
            // If a model is still not loaded, both are released and the cooldown is left
            // unstamped, so a later tick tries again.
            if (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, VEH_HASH) || !Function.Call<bool>(Hash.HAS_MODEL_LOADED, PED_HASH))
            {
                ReleaseModels();
                return;
            }

            Vector3 fwd = pv.ForwardVector;
            Vector3 rt = pv.RightVector;
            // Three seed positions: ~120m ahead, ~100m to right flank, ~100m to left flank.
            List<Vector3> seeds = new List<Vector3>
            {
                pos + fwd * 120f,
                pos + rt * 100f,
                pos - rt * 100f
            };

            int dispatched = 0;
            // The budget is recomputed here. Example: with cap 3 and 2 live cruisers, min(2, 1)
            // allows 1 spawn.
            int allowed = Math.Min(PER_WAVE, cap - CountLiveBackups());
            if (allowed <= 0) { ReleaseModels(); return; }

            // Seeds are tried in order: ahead, right, then left. A failed seed lets the next one
            // try, so a wave makes at most three attempts.
            foreach (Vector3 s in seeds)
            {
                if (dispatched >= allowed) break;
                if (SpawnBackupCruiser(s, player)) dispatched++;
            }

            // Models are released after every wave, whether or not anything spawned.
            ReleaseModels();
            if (dispatched > 0)
            {
                _lastBackupDispatchMs = now;
                try { OtbCrashTrail.Log("Pursuit.backup", "dispatched " + dispatched + " @wanted=" + wanted); } catch { }
            }
        }

        private static bool SpawnBackupCruiser(Vector3 seed, Ped player)
        {
            try
            {
                Vector3 spawn = seed;
                float heading = 0f;
                // Snap to road so we don't spawn floating in the air or on a sidewalk.
                bool found = false;
                try
                {
                    // The road-node lookup returns a position and heading through these output
                    // arguments. If no node lies within 70 of the seed, nothing spawns.
                    OutputArgument oPos = new OutputArgument();
                    OutputArgument oH = new OutputArgument();
                    bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        seed.X, seed.Y, seed.Z, oPos, oH, 1, 3.0f, 0);
                    if (ok)
                    {
                        spawn = oPos.GetResult<Vector3>();
                        heading = oH.GetResult<float>();
                        if (spawn.DistanceTo(seed) <= SCAN_RADIUS) found = true;
                    }
                }
                catch { }
                if (!found) return false;

                // Ground-Z adjust.
                try
                {
                    OutputArgument gz = new OutputArgument();
                    // The ground is probed from 2 above the node. The result is used only if it is
                    // within 25 of the node height, so a far-off surface is ignored.
                    if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, spawn.X, spawn.Y, spawn.Z + 2f, gz, false))
                    {
                        float z = gz.GetResult<float>();
                        if (Math.Abs(z - spawn.Z) < 25f) spawn = new Vector3(spawn.X, spawn.Y, z);
                    }
                }
                catch { }

                // The node heading aligns the cruiser with the road.
                Vehicle veh = World.CreateVehicle(new Model(VEH_HASH), spawn, heading);
                if (veh == null || !veh.Exists()) return false;
                try { Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, veh); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, veh, 8f); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_SIREN, veh, true); } catch { }
                // Persistence plus the mission-entity flag hold the cruiser until PruneBackups or
                // Reset clears persistence and marks it no longer needed.
                try { veh.IsPersistent = true; } catch { }
                try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, veh, true, true); } catch { }

                int drvH = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, veh, 6, PED_HASH, -1, true, true);
                // A zero handle means the driver was not created. The vehicle is then deleted so
                // no empty cruiser is left or tracked.
                if (drvH == 0) { try { veh.Delete(); } catch { } return false; }
                Ped drv = (Ped)Entity.FromHandle(drvH);
                if (drv == null || !drv.Exists()) { try { veh.Delete(); } catch { } return false; }

                // BlockPermanentEvents and SET_PED_KEEP_TASK keep the driver on the chase task
                // instead of reacting to ambient events.
                try { drv.IsPersistent = true; drv.BlockPermanentEvents = true; } catch { }
                try { Function.Call(Hash.SET_PED_AS_COP, drv, true); } catch { }
                try { Function.Call(Hash.SET_PED_KEEP_TASK, drv, true); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, drv, 0, false); } catch { }
                try { Function.Call(Hash.SET_DRIVER_ABILITY, drv, 1f); } catch { }
                try { Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, drv, 0.6f); } catch { }
                // Target the player and start chasing.
                try { Function.Call(Hash.TASK_VEHICLE_CHASE, drv, player); } catch { }

                // Handles are recorded only after both the vehicle and its driver exist, so
                // CountLiveBackups sees the new cruiser straight away.
                _backupVehicles.Add(veh.Handle);
                _backupPeds.Add(drv.Handle);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts tracked vehicles that still exist, including dead ones until the next prune. It
        /// never removes handles itself.
        /// </summary>
        private static int CountLiveBackups()
        {
            int n = 0;
            for (int i = 0; i < _backupVehicles.Count; i++)
            {
                try
                {
                    Vehicle v = (Vehicle)Entity.FromHandle(_backupVehicles[i]);
                    if (v != null && v.Exists()) n++;
                }
                catch { }
            }
            return n;
        }

        /// <summary>
        /// The lists are walked backwards so RemoveAt does not skip the next entry. A dead or
        /// distant entity is handed back to the game by clearing persistence and marking it no
        /// longer needed; it is not deleted. If resolving a handle throws, the handle is dropped
        /// without that release.
        /// </summary>
        private static void PruneBackups(Ped player, int now)
        {
            Vector3 ppos;
            try { ppos = player.Position; } catch { return; }
            for (int i = _backupVehicles.Count - 1; i >= 0; i--)
            {
                bool drop = false;
                try
                {
                    Vehicle v = (Vehicle)Entity.FromHandle(_backupVehicles[i]);
                    if (v == null || !v.Exists()) drop = true;
                    else if (v.IsDead || v.Position.DistanceTo(ppos) > DESPAWN_DIST)
                    {
                        try { v.IsPersistent = false; } catch { }
                        try { v.MarkAsNoLongerNeeded(); } catch { }
                        drop = true;
                    }
                }
                catch { drop = true; }
                if (drop) _backupVehicles.RemoveAt(i);
            }
            for (int i = _backupPeds.Count - 1; i >= 0; i--)
            {
                bool drop = false;
                try
                {
                    Ped p = (Ped)Entity.FromHandle(_backupPeds[i]);
                    if (p == null || !p.Exists()) drop = true;
                    else if (p.IsDead || p.Position.DistanceTo(ppos) > DESPAWN_DIST)
                    {
                        try { p.IsPersistent = false; } catch { }
                        try { p.MarkAsNoLongerNeeded(); } catch { }
                        drop = true;
                    }
                }
                catch { drop = true; }
                if (drop) _backupPeds.RemoveAt(i);
            }
        }

        /// <summary>
        /// Releases tracked drivers and then vehicles in the same way as pruning, regardless of
        /// distance. It then empties both lists and zeroes every timer and flag, leaving Enabled
        /// unchanged.
        /// </summary>
        public static void Reset()
        {
            try
            {
                foreach (int h in _backupPeds)
                {
                    try
                    {
                        Ped p = (Ped)Entity.FromHandle(h);
                        if (p != null && p.Exists()) { p.IsPersistent = false; p.MarkAsNoLongerNeeded(); }
                    }
                    catch { }
                }
                foreach (int h in _backupVehicles)
                {
                    try
                    {
                        Vehicle v = (Vehicle)Entity.FromHandle(h);
                        if (v != null && v.Exists()) { v.IsPersistent = false; v.MarkAsNoLongerNeeded(); }
                    }
                    catch { }
                }
            }
            catch { }
            _backupPeds.Clear(); _backupVehicles.Clear();
            _pursuitStartMs = 0; _lastBackupDispatchMs = 0; _calledForBackup = false;
        }

        private static void ReleaseModels()
        {
            // Each release has its own guard, so a failure on the vehicle model still lets the ped
            // model be released.
            try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, VEH_HASH); }
            catch { }
            try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, PED_HASH); }
            catch { }
        }
    }
}
