/*
 * Runs one contact appointment at a time as a small state machine driven from OnTick. StartOrRoute
 * and StartPullupToPlayer each end any current job through Finish and then store a new Job in the
 * shared _job field. OnTick looks up the contact's record by fingerprint each frame and hands off
 * to the tick method for the job's direction, which moves the job through its Phase values by
 * distance and elapsed game time. Both directions end in TryLinkUp, where the contact either
 * boards the player's vehicle or greets on foot before Finish is called. Finish removes the blip,
 * releases spawned entities and clears _job.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>One automatic contact appointment at a time.
    ///
    /// Player-to-Contact is intentionally simple: save the contact's spot and pin
    /// it, then notice when the player or the contact gets close.
    ///
    /// Contact-to-Player is the opposite: spawn a ride, send the driver to a road
    /// near the player, let him sit until close, then have him walk over and
    /// linkup/text. No script ever teleports the player.</summary>
    internal static class OtbContactMeetup
    {
        /// <summary>
        /// The single active appointment, or null when idle. Every start method calls Finish first,
        /// so a new job replaces the old one, and OnTick does nothing while this is null.
        /// </summary>
        private static Job _job;

        /// <summary>
        /// Timers in milliseconds of Game.GameTime. Player-to-Contact sends a reminder at 4 minutes
        /// and gives up at 9 minutes. Contact-to-Player forces arrival at 2.5 minutes and gives up
        /// approaching after 45 seconds in that phase.
        /// </summary>
        private const int WAIT_REMINDER_MS = 240000;
        private const int WAIT_GIVE_UP_MS = 540000;
        private const int PULLUP_TIMEOUT_MS = 150000;
        private const int APPROACH_TIMEOUT_MS = 45000;
        /// <summary>
        /// Driving style flags passed to both the drive-to-coordinate task and the wander task.
        /// </summary>
        private const int DRIVE_STYLE_NORMAL = 786603;
        /// <summary>
        /// Shared generator for vehicle and driver models, paint colours and spawn probe angles;
        /// PickPullupMode does not use it.
        /// </summary>
        private static readonly Random Rng = new Random();

        private enum Direction
        {
            PlayerToContact,
            ContactToPlayer
        }

        /// <summary>
        /// PlayerToContact moves through RoutePinned, WaitingAtSpot and Approaching;
        /// ContactToPlayer moves through DrivingToPlayer, Arriving and Approaching.
        /// </summary>
        private enum Phase
        {
            RoutePinned,
            WaitingAtSpot,
            DrivingToPlayer,
            Arriving,
            Approaching,
            LinkedUp
        }

        /// <summary>
        /// How the contact travels in ContactToPlayer: in OwnCar the contact drives, while
        /// Rideshare and Taxi add a hired driver.
        /// </summary>
        private enum PullupMode
        {
            OwnCar,
            Rideshare,
            Taxi
        }

        /// <summary>
        /// State of the single active appointment. Entities are kept as integer handles and
        /// resolved again on each tick. LastTaskAtMs, LastRouteAtMs and LastBoardTaskAtMs throttle
        /// repeated native tasks.
        /// </summary>
        private sealed class Job
        {
            public string Fingerprint = "";
            public Direction Direction;
            public Phase Phase;
            public PullupMode PullupMode;
            /// <summary>
            /// Home spot for PlayerToContact, or the player's position when a pull-up began;
            /// pull-up routing uses the player's live position instead.
            /// </summary>
            public Vector3 Spot;
            public string SpotLabel = "";
            public int StartedAtMs;
            public int PhaseStartedAtMs;
            public int LastTaskAtMs;
            public int LastRouteAtMs;
            public int LastBoardTaskAtMs;
            public int LastSpeakAtMs;
            /// <summary>
            /// One-shot flags, so each of these texts is sent at most once per job.
            /// </summary>
            public bool WaitTextSent;
            public bool GoneTextSent;
            public bool ArrivalTextSent;
            public bool ContactWasPassenger;
            public int ContactHandle;
            public int VehicleHandle;
            public int DriverHandle;
            public Blip RouteBlip;
        }

        /// <summary>
        /// Sets up a Player-to-Contact job at the record's home spot, filling in that spot first if
        /// the record lacks one. Returns false for a null record, an empty fingerprint, an all-zero
        /// spot or any exception. The previous job is finished with keepContact true, so a contact
        /// it already spawned stays persistent. With setWaypoint the blip shows a GPS route and a
        /// map waypoint is set; otherwise the blip is placed without a route.
        /// </summary>
        public static bool StartOrRoute(OtbCore.NpcRecord rec, bool setWaypoint, string reason)
        {
            try
            {
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return false;
                EnsureHomeSpot(rec);
                Vector3 spot = new Vector3(rec.HomeSpotX, rec.HomeSpotY, rec.HomeSpotZ);
                // EnsureHomeSpot swallows its own failures, so the coordinates can still be all
                // zero here; that case is refused before any existing job is ended.
                if (spot == Vector3.Zero) return false;
                Finish("replaced_by_route", true);
                _job = new Job
                {
                    Fingerprint = rec.Fingerprint,
                    Direction = Direction.PlayerToContact,
                    Phase = Phase.RoutePinned,
                    Spot = GroundSnap(spot),
                    SpotLabel = string.IsNullOrEmpty(rec.HomeSpotZone) ? "their spot" : rec.HomeSpotZone,
                    StartedAtMs = Game.GameTime,
                    PhaseStartedAtMs = Game.GameTime
                };
                CreateOrMoveRouteBlip(_job, _job.Spot, NameFor(rec) + "'s spot", BlipColor.Blue, setWaypoint);
                if (setWaypoint)
                {
                    try { Function.Call(Hash.SET_NEW_WAYPOINT, _job.Spot.X, _job.Spot.Y); } catch { }
                    try { UI.Notify("~b~Contact location pinned.~s~ Pull up to " + NameFor(rec) + "."); } catch { }
                }
                else
                {
                    try { UI.Notify("~b~Contact spot saved.~s~ No route pinned yet."); } catch { }
                }
                try { OtbCrashTrail.Log("ContactMeetup.route", "fp=" + rec.Fingerprint + " reason=" + reason); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("ContactMeetup.route.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Creates a Contact-to-Player job: picks a ride mode, spawns the vehicle and peds, and
        /// records the player's current position as Spot. Refuses when there is no living player
        /// ped or when a surrender or sentence transition is running, because OnTick would end the
        /// job at once in that state. Unlike StartOrRoute, the old job is finished with keepContact
        /// false. On spawn failure or exception the new job is finished again, so _job is left
        /// null.
        /// </summary>
        public static bool StartPullupToPlayer(OtbCore.NpcRecord rec, string reason)
        {
            try
            {
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return false;
                Ped player = LSL.player?.Character;
                if (!IsValidPed(player)) return false;
                if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return false;
                Finish("replaced_by_pullup", false);
                Vector3 pos = SafePos(player);
                PullupMode mode = PickPullupMode(rec);
                // ContactWasPassenger is true for Rideshare and Taxi, where a separate driver is
                // spawned and the contact rides in seat 0; the Arriving phase uses it to send that
                // driver away.
                _job = new Job
                {
                    Fingerprint = rec.Fingerprint,
                    Direction = Direction.ContactToPlayer,
                    Phase = Phase.DrivingToPlayer,
                    PullupMode = mode,
                    Spot = pos,
                    SpotLabel = PlayerZone(pos),
                    StartedAtMs = Game.GameTime,
                    PhaseStartedAtMs = Game.GameTime,
                    ContactWasPassenger = mode != PullupMode.OwnCar
                };
                // SpawnPullupRide writes the entity handles into this job, so the job has to be
                // stored before the call.
                if (!SpawnPullupRide(_job, rec, pos))
                {
                    Finish("pullup_spawn_failed", false);
                    return false;
                }
                string how = mode == PullupMode.Taxi ? "a cab" : (mode == PullupMode.Rideshare ? "a ride" : "their car");
                // The exchange is added to the phone thread and saved only after the ride exists,
                // so a failed spawn leaves no messages.
                OtbPhoneApp.AddMessage(rec.Fingerprint, true, "pull up on me.");
                OtbPhoneApp.AddMessage(rec.Fingerprint, false, "bet. i'm on the way in " + how + ".");
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { UI.Notify("~b~" + NameFor(rec) + "~s~ is pulling up now."); } catch { }
                try { OtbCrashTrail.Log("ContactMeetup.pullup", "fp=" + rec.Fingerprint + " mode=" + mode + " reason=" + reason); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("ContactMeetup.pullup.ex", ex.Message); } catch { }
                Finish("pullup_exception", false);
                return false;
            }
        }

        /// <summary>
        /// Per-frame driver for the active job. A surrender or sentence transition, or a record
        /// that can no longer be found, ends the job. A missing or dead player ped only skips the
        /// tick, so the job resumes later. Any exception ends the job, so the same fault cannot
        /// repeat every frame.
        /// </summary>
        public static void OnTick()
        {
            try
            {
                if (_job == null) return;
                if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive)
                {
                    Finish("world_transition", false);
                    return;
                }
                // The record is looked up again each tick by fingerprint rather than held, so a
                // deleted record is noticed here.
                OtbCore.NpcRecord rec = FindRecord(_job.Fingerprint);
                if (rec == null) { Finish("record_missing", false); return; }
                Ped player = LSL.player?.Character;
                if (!IsValidPed(player)) return;
                int now = Game.GameTime;
                if (_job.Direction == Direction.PlayerToContact)
                    TickPlayerToContact(_job, rec, player, now);
                else
                    TickContactToPlayer(_job, rec, player, now);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("ContactMeetup.tick.ex", ex.Message); } catch { }
                Finish("tick_exception", false);
            }
        }

        /// <summary>
        /// Advances a Player-to-Contact job. Timers count from StartedAtMs: after 4 minutes a
        /// single reminder text is sent, and after 9 minutes the contact gives up, but only if the
        /// player is still more than 120 m from the spot. Inside 95 m a contact ped is spawned at
        /// the spot if none is alive, and the blip moves onto them with a route. Once they are
        /// within 22 m, they are told to walk to the player.
        /// </summary>
        private static void TickPlayerToContact(Job job, OtbCore.NpcRecord rec, Ped player, int now)
        {
            Vector3 playerPos = SafePos(player);
            float dist = playerPos.DistanceTo(job.Spot);
            if (!job.WaitTextSent && now - job.StartedAtMs > WAIT_REMINDER_MS)
            {
                job.WaitTextSent = true;
                OtbPhoneApp.AddMessage(job.Fingerprint, false, "you still coming? i'm not standing outside forever.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            // Example: at 10 minutes with the player 80 m away the job goes on, because the 120 m
            // condition fails; at 130 m it ends with "player_late".
            if (!job.GoneTextSent && now - job.StartedAtMs > WAIT_GIVE_UP_MS && dist > 120f)
            {
                job.GoneTextSent = true;
                OtbPhoneApp.AddMessage(job.Fingerprint, false, "i waited. i'm gone.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
                Finish("player_late", false);
                return;
            }
            // If the spawned contact dies or despawns, ResolveContact returns null and a new one
            // is spawned on a later tick while the player stays inside 95 m.
            if (dist < 95f)
            {
                Ped existing = ResolveContact(job);
                if (!IsValidPed(existing))
                {
                    // The spawned contact faces the heading stored in the record alongside the
                    // home spot.
                    Ped spawned = SpawnContactAtSpot(rec, job.Spot, rec.HomeSpotHeading);
                    if (IsValidPed(spawned))
                    {
                        job.ContactHandle = HandleOf(spawned);
                        job.Phase = Phase.WaitingAtSpot;
                        job.PhaseStartedAtMs = now;
                        CreateOrMoveRouteBlip(job, SafePos(spawned), NameFor(rec), BlipColor.Blue, true);
                        try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, spawned, player, 12000, 2048, 3); } catch { }
                        try { OtbCrashTrail.Log("ContactMeetup.spawnSpot", "fp=" + job.Fingerprint); } catch { }
                    }
                }
            }
            // Resolved again because the block above may have just spawned the contact.
            Ped contact = ResolveContact(job);
            if (!IsValidPed(contact)) return;
            float contactDist = SafePos(contact).DistanceTo(playerPos);
            if (contactDist < 22f)
            {
                // Phase is set directly, not through SetPhase, so PhaseStartedAtMs keeps the spawn
                // time; the Approaching timeout is only checked in the Contact-to-Player tick.
                job.Phase = Phase.Approaching;
                // The go-to and look-at tasks are reissued at most every 4000 ms, so the ped is
                // not re-tasked every frame.
                if (now - job.LastTaskAtMs > 4000)
                {
                    job.LastTaskAtMs = now;
                    try { Function.Call(Hash.TASK_GO_TO_ENTITY, contact, player, -1, 2f, 1.5f, 1073741824, 0); } catch { }
                    try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, contact, player, 8000, 2048, 3); } catch { }
                }
            }
            TryLinkUp(job, rec, player, contact, now, "you made it.");
        }

        /// <summary>
        /// Advances a Contact-to-Player job through DrivingToPlayer, Arriving and Approaching. The
        /// contact ped is required, and once it is gone the job ends. The vehicle and driver are
        /// optional; when no driver exists, the contact steers the car. TryLinkUp is reached only
        /// once the phase is Approaching, because the driving branch and the still-seated case
        /// return early.
        /// </summary>
        private static void TickContactToPlayer(Job job, OtbCore.NpcRecord rec, Ped player, int now)
        {
            Ped contact = ResolveContact(job);
            Vehicle car = ResolveVehicle(job);
            Ped driver = ResolveDriver(job);
            if (!IsValidPed(contact)) { Finish("contact_gone", false); return; }
            Vector3 playerPos = SafePos(player);
            Vector3 contactPos = SafePos(contact);
            float contactDist = contactPos.DistanceTo(playerPos);
            // If the job is still driving after 2.5 minutes, the car is moved onto a road near the
            // player and the phase jumps to Arriving. The checks below read the new phase, so the
            // Arriving branch runs on this same tick. It issues the leave task at once, because
            // SetPhase cleared LastTaskAtMs.
            if (now - job.StartedAtMs > PULLUP_TIMEOUT_MS && job.Phase == Phase.DrivingToPlayer)
            {
                OtbPhoneApp.AddMessage(job.Fingerprint, false, "traffic got stupid. i'm around the corner.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
                if (IsValidVehicle(car)) NudgeVehicleNearPlayer(car, playerPos);
                SetPhase(job, Phase.Arriving);
            }

            if (job.Phase == Phase.DrivingToPlayer)
            {
                // Reroutes every 7000 ms, or at once while LastRouteAtMs is still 0, because the
                // player may have moved; the target is the road node nearest the player's current
                // position.
                if (IsValidVehicle(car) && (now - job.LastRouteAtMs > 7000 || job.LastRouteAtMs == 0))
                {
                    job.LastRouteAtMs = now;
                    Vector3 road = RoadNodeNear(playerPos, 18f);
                    Ped taskPed = IsValidPed(driver) ? driver : contact;
                    if (IsValidPed(taskPed))
                    {
                        try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, car, true, true, false); } catch { }
                        try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, taskPed, car, road.X, road.Y, road.Z, 15f, 0, 0, DRIVE_STYLE_NORMAL, 9f, 1f); } catch { }
                    }
                }
                // Arrival is measured from the car when it exists, otherwise from the contact.
                // Example: with the car 20 m from the player, 20 is under 22, so the phase becomes
                // Arriving.
                float arrive = IsValidVehicle(car) ? SafePos(car).DistanceTo(playerPos) : contactDist;
                if (arrive < 22f || contactDist < 18f)
                {
                    SetPhase(job, Phase.Arriving);
                    // StopAndExit stamps LastTaskAtMs, so the Arriving branch waits 2500 ms before
                    // it repeats the leave task.
                    StopAndExit(job, contact, car, driver);
                }
                return;
            }
            else if (job.Phase == Phase.Arriving)
            {
                bool inVehicle = false;
                try { inVehicle = contact.IsInVehicle(); } catch { }
                // While the contact is still seated, the leave task is repeated every 2500 ms and
                // nothing else runs this tick.
                if (inVehicle)
                {
                    if (now - job.LastTaskAtMs > 2500)
                    {
                        job.LastTaskAtMs = now;
                        try { Function.Call(Hash.TASK_LEAVE_VEHICLE, contact, car, 256); } catch { }
                    }
                    return;
                }
                // For Rideshare and Taxi the driver is sent off to wander and released along with
                // the car. Both handles are zeroed, so Finish and later ticks no longer touch
                // them. In OwnCar the vehicle handle stays, and Finish releases the car later.
                if (job.ContactWasPassenger && IsValidPed(driver) && IsValidVehicle(car))
                {
                    try { Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver, car, 16f, DRIVE_STYLE_NORMAL); } catch { }
                    try { driver.MarkAsNoLongerNeeded(); } catch { }
                    try { car.MarkAsNoLongerNeeded(); } catch { }
                    job.DriverHandle = 0;
                    job.VehicleHandle = 0;
                }
                SetPhase(job, Phase.Approaching);
            }
            // Not chained to the branches above, so a job that just switched to Approaching gets
            // its go-to task on the same tick.
            if (job.Phase == Phase.Approaching)
            {
                // Gives up only when 45000 ms have passed in this phase and the contact is still
                // more than 40 m away; Finish keeps the contact ped persistent.
                if (now - job.PhaseStartedAtMs > APPROACH_TIMEOUT_MS && contactDist > 40f)
                {
                    Finish("approach_timeout", true);
                    return;
                }
                if (now - job.LastTaskAtMs > 4000)
                {
                    job.LastTaskAtMs = now;
                    try { Function.Call(Hash.TASK_GO_TO_ENTITY, contact, player, -1, 2f, 1.5f, 1073741824, 0); } catch { }
                    try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, contact, player, 10000, 2048, 3); } catch { }
                }
            }
            TryLinkUp(job, rec, player, contact, now, "i'm here.");
        }

        /// <summary>
        /// Ends a job once the contact reaches the player. When the player sits in a valid vehicle
        /// within 18 m, the contact is told to enter it every 3500 ms, and the job finishes only
        /// once they are inside. Otherwise, within 5.5 m the contact speaks the greeting, the same
        /// line goes to the phone thread, hands-free talk starts and the job finishes. Both paths
        /// keep the contact ped. Example: a player in a car 4 m away takes the boarding path, not
        /// the greeting.
        /// </summary>
        private static void TryLinkUp(Job job, OtbCore.NpcRecord rec, Ped player, Ped contact, int now, string greet)
        {
            if (!IsValidPed(contact) || !IsValidPed(player)) return;
            float dist = SafePos(contact).DistanceTo(SafePos(player));
            bool playerInVehicle = false;
            Vehicle ridingCar = null;
            try { playerInVehicle = player.IsInVehicle(); ridingCar = player.CurrentVehicle; } catch { }
            if (playerInVehicle && IsValidVehicle(ridingCar) && dist < 18f)
            {
                if (now - job.LastBoardTaskAtMs > 3500)
                {
                    job.LastBoardTaskAtMs = now;
                    try { PremiumLiveDialog.QueuePedForRidePublic(contact); } catch { }
                    try { OtbActionCommitment.CommitEnterVehicle(contact, ridingCar, 0); } catch { }
                }
                bool boarded = false;
                try { boarded = contact.IsInVehicle(ridingCar); } catch { }
                if (boarded)
                {
                    if (!job.ArrivalTextSent)
                    {
                        job.ArrivalTextSent = true;
                        OtbPhoneApp.AddMessage(job.Fingerprint, false, "i'm in.");
                        try { LSL.PersistRaldaLiaSave(); } catch { }
                    }
                    Finish("boarded_player_vehicle", true);
                }
            }
            else if (dist < 5.5f)
            {
                if (!job.ArrivalTextSent)
                {
                    job.ArrivalTextSent = true;
                    try { PremiumLiveDialog.PublicSpeakAsPed(contact, greet); } catch { }
                    OtbPhoneApp.AddMessage(job.Fingerprint, false, greet);
                    try { LSL.PersistRaldaLiaSave(); } catch { }
                }
                try { PremiumLiveDialog.TryStartHandsfreeWithPed(contact); } catch { }
                Finish("linked_up", true);
            }
        }

        /// <summary>
        /// Creates the vehicle and peds for a pull-up and starts the drive toward the player. Every
        /// model needed is loaded first, and any that fails to load returns false before anything
        /// spawns. The spawn point falls back in three steps: a random road 130 to 189 m out, then
        /// the next street position from an offset of (90, 55), then a raw offset of (80, 45).
        /// Returns false if the vehicle or the contact cannot be created.
        /// </summary>
        private static bool SpawnPullupRide(Job job, OtbCore.NpcRecord rec, Vector3 playerPos)
        {
            try
            {
                int vehicleHash = PickVehicleHash(job.PullupMode);
                // The contact uses the record's model, or a default ped model when the record
                // stores none.
                int contactHash = rec.ModelHash != 0 ? rec.ModelHash : Game.GenerateHash("a_f_y_hipster_01");
                int driverHash = PickDriverHash(job.PullupMode);
                if (!RequestModel(vehicleHash) || !RequestModel(contactHash)) return false;
                if (job.PullupMode != PullupMode.OwnCar && !RequestModel(driverHash)) return false;
                Vector3 spawn; float heading;
                // FindSpawnRoad sets heading to 0 when it finds nothing, so both fallback
                // positions spawn the car facing heading 0.
                spawn = FindSpawnRoad(playerPos, 130f, out heading);
                if (spawn == Vector3.Zero) spawn = World.GetNextPositionOnStreet(playerPos + new Vector3(90f, 55f, 0f), true);
                if (spawn == Vector3.Zero) spawn = playerPos + new Vector3(80f, 45f, 0f);
                Vehicle car = World.CreateVehicle(new Model(vehicleHash), spawn, heading);
                if (!IsValidVehicle(car)) return false;
                try { car.IsPersistent = true; } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, car); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, car, true, true, false); } catch { }
                // Taxis keep their default paint; other rides get random colour indices 0 to 11
                // and window tint 1.
                if (job.PullupMode != PullupMode.Taxi)
                {
                    try { Function.Call(Hash.SET_VEHICLE_COLOURS, car, Rng.Next(0, 12), Rng.Next(0, 12)); } catch { }
                    try { Function.Call(Hash.SET_VEHICLE_WINDOW_TINT, car, 1); } catch { }
                }
                Ped contact = null;
                Ped driver = null;
                // In OwnCar the contact is created in seat -1, the driver's seat, and drives;
                // otherwise a hired driver takes seat -1 and the contact takes seat 0.
                if (job.PullupMode == PullupMode.OwnCar)
                {
                    int contactHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, car, 6, contactHash, -1, true, true);
                    contact = contactHandle != 0 ? Entity.FromHandle(contactHandle) as Ped : null;
                }
                else
                {
                    int driverHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, car, 6, driverHash, -1, true, true);
                    int passengerHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, car, 6, contactHash, 0, true, true);
                    driver = driverHandle != 0 ? Entity.FromHandle(driverHandle) as Ped : null;
                    contact = passengerHandle != 0 ? Entity.FromHandle(passengerHandle) as Ped : null;
                }
                // Without a living contact the car is deleted and the spawn counts as failed;
                // StartPullupToPlayer then finishes the job.
                if (!IsValidPed(contact))
                {
                    try { car.Delete(); } catch { }
                    return false;
                }
                // Handles are stored so the tick methods can resolve the entities each frame; a
                // DriverHandle of 0 marks OwnCar or a driver that failed to spawn.
                job.ContactHandle = HandleOf(contact);
                job.VehicleHandle = HandleOf(car);
                job.DriverHandle = IsValidPed(driver) ? HandleOf(driver) : 0;
                SetupContactPed(contact, rec);
                if (IsValidPed(driver))
                {
                    try { driver.IsPersistent = true; } catch { }
                    try { driver.BlockPermanentEvents = true; } catch { }
                }
                // The first drive task goes to the driver if one exists, otherwise to the contact
                // at the wheel; later reroutes in TickContactToPlayer make the same choice.
                Ped taskPed = IsValidPed(driver) ? driver : contact;
                Vector3 road = RoadNodeNear(playerPos, 18f);
                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, taskPed, car, road.X, road.Y, road.Z, 15f, 0, vehicleHash, DRIVE_STYLE_NORMAL, 9f, 1f); } catch { }
                // The blip marks the car's spawn point without a route, and the Contact-to-Player
                // tick does not move it.
                CreateOrMoveRouteBlip(job, SafePos(car), NameFor(rec) + " en route", BlipColor.Blue, false);
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("ContactMeetup.spawnRide.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Creates the contact on foot at the ground-snapped spot, using the record's model or the
        /// default ped model, and applies the same setup as a pull-up contact. Returns null if the
        /// model does not load, creation fails or anything throws.
        /// </summary>
        private static Ped SpawnContactAtSpot(OtbCore.NpcRecord rec, Vector3 spot, float heading)
        {
            try
            {
                int hash = rec.ModelHash != 0 ? rec.ModelHash : Game.GenerateHash("a_f_y_hipster_01");
                if (!RequestModel(hash)) return null;
                Ped ped = World.CreatePed(new Model(hash), GroundSnap(spot), heading);
                if (!IsValidPed(ped)) return null;
                SetupContactPed(ped, rec);
                return ped;
            }
            catch { return null; }
        }

        /// <summary>
        /// Makes a spawned contact persistent, stops ambient events from overriding its tasks and
        /// keeps its task after it is marked as no longer needed. It also puts the ped in the
        /// customer relationship group, sets flee and combat attributes, silences ambient speech
        /// and links the ped to its record. Each step is wrapped on its own, so one failing call
        /// does not skip the rest.
        /// </summary>
        private static void SetupContactPed(Ped ped, OtbCore.NpcRecord rec)
        {
            try { ped.IsPersistent = true; } catch { }
            try { ped.BlockPermanentEvents = true; } catch { }
            try { ped.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }
            try { ped.RelationshipGroup = LSL.CustomerRel; } catch { }
            try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, ped, 0, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 46, false); } catch { }
            try { Function.Call(Hash.STOP_CURRENT_PLAYING_AMBIENT_SPEECH, ped.Handle); } catch { }
            try { Function.Call(Hash.SET_AMBIENT_VOICE_NAME, ped.Handle, "NO_VOICE"); } catch { }
            try { OtbCore.LinkSpawnedPedToRecord(ped, rec); } catch { }
        }

        /// <summary>
        /// Runs a 2500 ms temporary vehicle action on whoever is driving, then tells the contact to
        /// leave the vehicle and look at the player for 8000 ms. It stamps LastTaskAtMs, so the
        /// Arriving tick throttles from this moment.
        /// </summary>
        private static void StopAndExit(Job job, Ped contact, Vehicle car, Ped driver)
        {
            try
            {
                if (IsValidVehicle(car))
                {
                    try { Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, IsValidPed(driver) ? driver : contact, car, 27, 2500); } catch { }
                }
                if (IsValidPed(contact))
                {
                    try { Function.Call(Hash.TASK_LEAVE_VEHICLE, contact, car, 256); } catch { }
                    try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, contact, LSL.player?.Character, 8000, 2048, 3); } catch { }
                }
                job.LastTaskAtMs = Game.GameTime;
            }
            catch { }
        }

        /// <summary>
        /// Ends the current job. It reads _job itself rather than taking a job argument, so callers
        /// holding a Job end that same object. The route blip is removed, and the driver and
        /// vehicle are always marked as no longer needed. The contact is released only when
        /// keepContact is false. _job is cleared in the finally block, so a failure during cleanup
        /// still leaves no job, and a call with no job does nothing.
        /// </summary>
        private static void Finish(string reason, bool keepContact)
        {
            try
            {
                Job job = _job;
                if (job == null) return;
                DeleteRouteBlip(job);
                Ped contact = ResolveContact(job);
                Vehicle car = ResolveVehicle(job);
                Ped driver = ResolveDriver(job);
                if (!keepContact && IsValidPed(contact))
                {
                    // Once released, the ped keeps its last task because SetupContactPed set the
                    // keep-task flag.
                    try { contact.MarkAsNoLongerNeeded(); } catch { }
                }
                if (IsValidPed(driver))
                {
                    try { driver.MarkAsNoLongerNeeded(); } catch { }
                }
                if (IsValidVehicle(car))
                {
                    try { car.MarkAsNoLongerNeeded(); } catch { }
                }
                try { OtbCrashTrail.Log("ContactMeetup.finish", reason ?? ""); } catch { }
            }
            catch { }
            finally { _job = null; }
        }

        /// <summary>
        /// Reset and Wipe differ only in the logged reason; both release the contact ped.
        /// </summary>
        public static void Reset() { Finish("reset", false); }
        public static void Wipe() { Finish("wipe", false); }

        /// <summary>
        /// Switching to the same phase does nothing, so repeated calls do not restart
        /// PhaseStartedAtMs. A real change stamps the phase start and zeroes LastTaskAtMs, so the
        /// next throttled task is issued on the first check.
        /// </summary>
        private static void SetPhase(Job job, Phase phase)
        {
            if (job == null || job.Phase == phase) return;
            job.Phase = phase;
            job.PhaseStartedAtMs = Game.GameTime;
            job.LastTaskAtMs = 0;
        }

        /// <summary>
        /// Keeps the record's home spot only when it has a zone name and at least one non-zero
        /// coordinate. Otherwise it asks OtbCharisma for a fresh residential spot and writes the
        /// position, heading and zone into the record itself; a null zone is stored as an empty
        /// string.
        /// </summary>
        private static void EnsureHomeSpot(OtbCore.NpcRecord rec)
        {
            try
            {
                if (rec == null) return;
                if (!string.IsNullOrEmpty(rec.HomeSpotZone) && (rec.HomeSpotX != 0f || rec.HomeSpotY != 0f || rec.HomeSpotZ != 0f)) return;
                OtbCharisma.PublicHomeSpot spot = OtbCharisma.GetFreshResidentialFor(rec);
                rec.HomeSpotX = spot.X;
                rec.HomeSpotY = spot.Y;
                rec.HomeSpotZ = spot.Z;
                rec.HomeSpotHeading = spot.Heading;
                rec.HomeSpotZone = spot.Zone ?? "";
            }
            catch { }
        }

        /// <summary>
        /// Linear ordinal search of all records for the fingerprint; returns null for an empty
        /// fingerprint, no match or an exception.
        /// </summary>
        private static OtbCore.NpcRecord FindRecord(string fp)
        {
            try
            {
                if (string.IsNullOrEmpty(fp)) return null;
                foreach (OtbCore.NpcRecord rec in OtbCore.AllNpcRecords())
                    if (rec != null && string.Equals(rec.Fingerprint, fp, StringComparison.Ordinal)) return rec;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Always deletes the job's previous blip before creating the new one, so a job holds at
        /// most one blip. route controls whether the map draws a GPS route to it, and an empty name
        /// falls back to a generic label.
        /// </summary>
        private static void CreateOrMoveRouteBlip(Job job, Vector3 pos, string name, BlipColor color, bool route)
        {
            if (job == null) return;
            try
            {
                DeleteRouteBlip(job);
                Blip blip = World.CreateBlip(pos);
                if (blip == null) return;
                try { blip.Sprite = BlipSprite.Standard; } catch { }
                try { blip.Color = color; } catch { }
                try { blip.Name = string.IsNullOrEmpty(name) ? "Contact meetup" : name; } catch { }
                try { blip.ShowRoute = route; } catch { }
                job.RouteBlip = blip;
            }
            catch { }
        }

        /// <summary>
        /// Turns the route off before deleting the blip and clears the field, so a second call does
        /// nothing.
        /// </summary>
        private static void DeleteRouteBlip(Job job)
        {
            try
            {
                if (job?.RouteBlip != null)
                {
                    try { job.RouteBlip.ShowRoute = false; } catch { }
                    try { job.RouteBlip.Delete(); } catch { }
                    job.RouteBlip = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rolls 0 to 99 from the fingerprint's hash plus the game time. A roll below 40 gives
        /// Rideshare, 40 to 64 gives Taxi, and 65 or above, or any exception, gives OwnCar.
        /// Example: a roll of 52 gives Taxi. The game-time term lets repeated requests for the same
        /// contact come out differently.
        /// </summary>
        private static PullupMode PickPullupMode(OtbCore.NpcRecord rec)
        {
            try
            {
                int roll = Math.Abs((rec.Fingerprint ?? "").GetHashCode() + Game.GameTime) % 100;
                if (roll < 40) return PullupMode.Rideshare;
                if (roll < 65) return PullupMode.Taxi;
            }
            catch { }
            return PullupMode.OwnCar;
        }

        /// <summary>
        /// Taxi always uses the taxi model; Rideshare and OwnCar draw uniformly from their own
        /// lists.
        /// </summary>
        private static int PickVehicleHash(PullupMode mode)
        {
            if (mode == PullupMode.Taxi) return Game.GenerateHash("taxi");
            string[] cars = mode == PullupMode.Rideshare
                ? new[] { "premier", "asea", "stanier", "primo", "tailgater" }
                : new[] { "premier", "fugitive", "oracle", "tailgater", "primo", "asterope" };
            return Game.GenerateHash(cars[Rng.Next(cars.Length)]);
        }

        /// <summary>
        /// The driver model matters only for Rideshare and Taxi; SpawnPullupRide skips loading it
        /// in OwnCar.
        /// </summary>
        private static int PickDriverHash(PullupMode mode)
        {
            if (mode == PullupMode.Taxi) return Game.GenerateHash("s_m_m_gentransport");
            string[] drivers = new[] { "a_m_y_business_01", "a_m_m_business_01", "a_f_y_business_01", "s_m_y_dealer_01" };
            return Game.GenerateHash(drivers[Rng.Next(drivers.Length)]);
        }

        /// <summary>
        /// Requests the model and polls up to 35 times with Script.Wait(20), so the script waits
        /// about 700 ms at most before giving up. A zero hash returns false without making a
        /// request.
        /// </summary>
        private static bool RequestModel(int hash)
        {
            try
            {
                if (hash == 0) return false;
                Function.Call(Hash.REQUEST_MODEL, hash);
                for (int i = 0; i < 35; i++)
                {
                    if (Function.Call<bool>(Hash.HAS_MODEL_LOADED, hash)) return true;
                    Script.Wait(20);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Tries ten random directions at distance plus 0 to 59 m, takes the closest vehicle node
        /// and its heading for each probe, and returns the first node between 70 and 240 m from
        /// near. Example: with distance 130 the probes lie 130 to 189 m out. Returns Vector3.Zero
        /// with heading 0 when all ten fail.
        /// </summary>
        private static Vector3 FindSpawnRoad(Vector3 near, float distance, out float heading)
        {
            heading = 0f;
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    double angle = Rng.NextDouble() * Math.PI * 2.0;
                    float d = distance + Rng.Next(60);
                    Vector3 probe = new Vector3(near.X + (float)Math.Cos(angle) * d, near.Y + (float)Math.Sin(angle) * d, near.Z);
                    OutputArgument outPos = new OutputArgument();
                    OutputArgument outHeading = new OutputArgument();
                    bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, probe.X, probe.Y, probe.Z, outPos, outHeading, 1, 3f, 0);
                    if (!ok) continue;
                    Vector3 road = outPos.GetResult<Vector3>();
                    if (road == Vector3.Zero) continue;
                    if (road.DistanceTo(near) < 70f || road.DistanceTo(near) > 240f) continue;
                    heading = outHeading.GetResult<float>();
                    return road;
                }
            }
            catch { }
            return Vector3.Zero;
        }

        /// <summary>
        /// Returns the closest vehicle node to near. If the native fails or returns zero, it falls
        /// back to near shifted by fallbackOffset along X; for example, a failed RoadNodeNear(p,
        /// 18) gives p + (18, 0, 0).
        /// </summary>
        private static Vector3 RoadNodeNear(Vector3 near, float fallbackOffset)
        {
            try
            {
                OutputArgument outPos = new OutputArgument();
                bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, near.X, near.Y, near.Z, outPos, 1, 3f, 0);
                if (ok)
                {
                    Vector3 road = outPos.GetResult<Vector3>();
                    if (road != Vector3.Zero) return road;
                }
            }
            catch { }
            return near + new Vector3(fallbackOffset, 0f, 0f);
        }

        /// <summary>
        /// Moves the car straight onto a road close to the player. With distance 45 the probes lie
        /// 45 to 104 m out, but FindSpawnRoad's 70 to 240 m filter still applies. When nothing
        /// passes, the node nearest an offset of (40, 20) is used instead, with heading 0.
        /// </summary>
        private static void NudgeVehicleNearPlayer(Vehicle car, Vector3 playerPos)
        {
            try
            {
                if (!IsValidVehicle(car)) return;
                float heading;
                Vector3 spawn = FindSpawnRoad(playerPos, 45f, out heading);
                if (spawn == Vector3.Zero) spawn = RoadNodeNear(playerPos + new Vector3(40f, 20f, 0f), 8f);
                if (spawn != Vector3.Zero)
                {
                    car.Position = spawn;
                    car.Heading = heading;
                    Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, car);
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks for ground starting 50 m above the given height and returns that ground height
        /// plus 1 m; the original point is returned if no ground is found.
        /// </summary>
        private static Vector3 GroundSnap(Vector3 xyz)
        {
            try
            {
                OutputArgument z = new OutputArgument();
                bool ok = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, xyz.X, xyz.Y, xyz.Z + 50f, z, false);
                if (ok) return new Vector3(xyz.X, xyz.Y, z.GetResult<float>() + 1f);
            }
            catch { }
            return xyz;
        }

        /// <summary>
        /// Prefers OtbCore's display name unless it is blank or "Stranger", then the record's
        /// AssignedName, then "Contact".
        /// </summary>
        private static string NameFor(OtbCore.NpcRecord rec)
        {
            try
            {
                string display = OtbCore.DisplayNameFor(rec, "Contact");
                if (!string.IsNullOrWhiteSpace(display) && display != "Stranger") return display;
                if (!string.IsNullOrWhiteSpace(rec?.AssignedName)) return rec.AssignedName;
            }
            catch { }
            return "Contact";
        }

        /// <summary>
        /// Used only as the pull-up job's SpotLabel; a null label or an exception yields "your
        /// area".
        /// </summary>
        private static string PlayerZone(Vector3 pos)
        {
            try { return RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pos) ?? "your area"; }
            catch { return "your area"; }
        }

        /// <summary>
        /// Handles are resolved on every call, so these return null once the entity is gone or has
        /// the wrong type; a handle of 0 means the job has no such entity.
        /// </summary>
        private static Ped ResolveContact(Job job) => job == null || job.ContactHandle == 0 ? null : Entity.FromHandle(job.ContactHandle) as Ped;
        private static Vehicle ResolveVehicle(Job job) => job == null || job.VehicleHandle == 0 ? null : Entity.FromHandle(job.VehicleHandle) as Vehicle;
        private static Ped ResolveDriver(Job job) => job == null || job.DriverHandle == 0 ? null : Entity.FromHandle(job.DriverHandle) as Ped;
        /// <summary>
        /// Dead entities count as invalid. A dead contact therefore ends a Contact-to-Player job,
        /// and in Player-to-Contact it lets a new contact spawn at the spot.
        /// </summary>
        private static bool IsValidPed(Ped p) { try { return p != null && p.Exists() && !p.IsDead; } catch { return false; } }
        private static bool IsValidVehicle(Vehicle v) { try { return v != null && v.Exists() && !v.IsDead; } catch { return false; } }
        /// <summary>
        /// Returns Vector3.Zero for a null or failing entity, so callers measure distances to the
        /// origin instead of throwing.
        /// </summary>
        private static Vector3 SafePos(Entity e) { try { return e != null ? e.Position : Vector3.Zero; } catch { return Vector3.Zero; } }
        /// <summary>
        /// Returns 0 on failure, which the Resolve helpers treat as no entity.
        /// </summary>
        private static int HandleOf(PoolObject p) { try { return p != null ? p.Handle : 0; } catch { return 0; } }
    }
}
