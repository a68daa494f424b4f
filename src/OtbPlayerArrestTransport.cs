/*
 * Runs a custody sequence for the player after a drug search, advanced a little on each game tick.
 * BeginDrugContrabandArrest stores entity handles, the gram count and the charge in static fields
 * and enters the first state. OnTick then hands off to one method per state, and each method calls
 * SetState when its timer or distance condition is met. A spawned transport cruiser drives up and
 * its cops get out, the player is cuffed and seated, and the cruiser leaves. BookNow then passes
 * the charge to OtbCriminalRecord, and Reset clears all shared fields; a 110-second cap forces
 * booking if any stage stalls.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia;

namespace RaldaLia
{
    /// <summary>
    /// Drug traffic-stop custody flow: hands-up → transport call → cuffs →
    /// load into the transport cruiser → departure → booking. Reuses the
    /// existing book/serve path for the jail sentence.
    /// </summary>
    internal static class OtbPlayerArrestTransport
    {
        /// <summary>
        /// States run in the order they are declared. None means no arrest is running, and IsActive
        /// tests only for that value.
        /// </summary>
        private enum State
        {
            None = 0,
            CallTransport,
            TransportDriving,
            TransportExiting,
            Cuffing,
            Loading,
            Departing,
            Booking
        }

        private static State _state = State.None;
        /// <summary>
        /// Game time of the last SetState. Each Tick method measures its own stage timers as now
        /// minus this value.
        /// </summary>
        private static int _stateAtMs;
        /// <summary>
        /// Game time when the arrest began; OnTick uses it only for the MaxFlowMs cap.
        /// </summary>
        private static int _startedAtMs;
        /// <summary>
        /// Entities are kept as handles, with zero meaning none. They are resolved again on every
        /// use through GetPed and GetVehicle, which return null once an entity is gone, and for
        /// peds also once it is dead.
        /// </summary>
        private static int _searchOfficerHandle;
        private static int _searchCruiserHandle;
        private static int _transportCruiserHandle;
        private static int _transportCop1Handle;
        private static int _transportCop2Handle;
        /// <summary>
        /// Vehicle taken at begin by ResolvePlayerArrestVehicle; TickLoading impounds it once.
        /// </summary>
        private static int _playerVehicleHandle;
        private static int _confiscatedGrams;
        private static string _charge = "";
        /// <summary>
        /// Player position at begin. TickDeparting measures how far the cruiser has moved from this
        /// point.
        /// </summary>
        private static Vector3 _dispatchTarget = Vector3.Zero;
        /// <summary>
        /// Stops the impound from repeating, because TickLoading runs on many ticks.
        /// </summary>
        private static bool _impoundedPlayerVehicle;
        /// <summary>
        /// Throttle stamp for KeepPlayerCompliantPose. SetState zeroes it so a new stage can apply
        /// its pose again.
        /// </summary>
        private static int _lastCustodyAnimAtMs;

        /// <summary>
        /// 110000 ms is 110 s from begin. Past this, OnTick books the player whatever the current
        /// state.
        /// </summary>
        private const int MaxFlowMs = 110000;

        public static bool IsActive => _state != State.None;

        /// <summary>
        /// Lets other code check whether a ped or vehicle belongs to this flow: the search officer,
        /// the search cruiser or the transport cruiser. The transport cops are not checked. A
        /// missing entity maps to 0, which the != 0 tests never match, and any exception gives
        /// false.
        /// </summary>
        public static bool Owns(Ped ped, Vehicle vehicle)
        {
            try
            {
                int ph = 0, vh = 0;
                if (ped != null && ped.Exists()) ph = ped.Handle;
                if (vehicle != null && vehicle.Exists()) vh = vehicle.Handle;
                return (ph != 0 && ph == _searchOfficerHandle) ||
                       (vh != 0 && (vh == _searchCruiserHandle || vh == _transportCruiserHandle));
            }
            catch { return false; }
        }

        public static bool BeginDrugContrabandArrest(Ped searchOfficer, Vehicle searchCruiser,
            int confiscatedGrams)
        {
            try
            {
                // A second call while an arrest is running reports success and keeps the first
                // call's officer, grams and charge.
                if (IsActive) return true;
                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists()) return false;

                _state = State.CallTransport;
                _stateAtMs = Game.GameTime;
                _startedAtMs = _stateAtMs;
                _searchOfficerHandle = HandleOf(searchOfficer);
                _searchCruiserHandle = HandleOf(searchCruiser);
                _transportCruiserHandle = 0;
                _transportCop1Handle = 0;
                _transportCop2Handle = 0;
                _playerVehicleHandle = HandleOf(ResolvePlayerArrestVehicle(player));
                // Negative gram counts are clamped to 0.
                _confiscatedGrams = Math.Max(0, confiscatedGrams);
                // The threshold is inclusive: 56 g gives the intent charge and 55 g gives plain
                // possession. BookNow uses the same 56 g threshold to pick the felony level.
                _charge = _confiscatedGrams >= 56
                    ? "Possession with intent to distribute"
                    : "Drug possession";
                _dispatchTarget = player.Position;
                _impoundedPlayerVehicle = false;
                _lastCustodyAnimAtMs = 0;

                try { OtbCrashTrail.Log("PlayerArrest.begin",
                    "grams=" + _confiscatedGrams + " officer=" + _searchOfficerHandle); }
                catch { }

                try
                {
                    UI.ShowSubtitle("~b~Officer:~s~ I found product on you. You're under arrest. Stay still.", 4200);
                }
                catch { }

                // Preload the custody and phone anim dicts, then put the
                // player's hands up.
                try { Function.Call(Hash.REQUEST_ANIM_DICT, "mp_arresting"); } catch { }
                try { Function.Call(Hash.REQUEST_ANIM_DICT, "cellphone@"); } catch { }
                // Begin set the pose stamp to 0, so this call can get through the throttle.
                KeepPlayerCompliantPose(player, handsUp: true);

                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerArrest.begin.ex", ex.Message); } catch { }
                // Setup failed, so the fields are cleared but the player's control state is left
                // as it is.
                Reset(restoreControl: false);
                return false;
            }
        }

        /// <summary>
        /// Must be called on every tick by the host script; nothing moves forward otherwise.
        /// </summary>
        public static void OnTick()
        {
            if (!IsActive) return;
            try
            {
                int now = Game.GameTime;
                // On timeout the flow books the player instead of abandoning the arrest, so the
                // sentence is still served.
                if (now - _startedAtMs > MaxFlowMs)
                {
                    try { OtbCrashTrail.Log("PlayerArrest.timeout", _state.ToString()); }
                    catch { }
                    BookNow();
                    return;
                }

                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists())
                {
                    // The player ped is gone, so the flow ends without booking and gives control
                    // back.
                    Reset(restoreControl: true);
                    return;
                }

                // The lockdown is applied again on every tick of every state, not only once at
                // begin.
                LockCustodyControls(player);

                switch (_state)
                {
                    case State.CallTransport: TickCallTransport(now, player); break;
                    case State.TransportDriving: TickTransportDriving(now, player); break;
                    case State.TransportExiting: TickTransportExiting(now, player); break;
                    case State.Cuffing: TickCuffing(now, player); break;
                    case State.Loading: TickLoading(now, player); break;
                    case State.Departing: TickDeparting(now, player); break;
                    // Departing moves here, and the next tick books the player.
                    case State.Booking: BookNow(); break;
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerArrest.tick.ex", ex.Message); } catch { }
                // Any error in a stage books the player, so they are not left frozen.
                BookNow();
            }
        }

        // ------------------------------------------------------------------

        private static void TickCallTransport(int now, Ped player)
        {
            // The search officer is quieted and disarmed on every tick. The phone animation is
            // reissued only during the first 1200 ms.
            Ped officer = GetPed(_searchOfficerHandle);
            if (officer != null)
            {
                try { officer.BlockPermanentEvents = true; } catch { }
                try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, officer, true); } catch { }
                try { officer.Weapons.Select(WeaponHash.Unarmed); } catch { }
                try { officer.Task.LookAt(player, 5000); } catch { }
                if (now - _stateAtMs < 1200)
                {
                    try { officer.Task.PlayAnimation("cellphone@", "cellphone_call_listen_base", 8f, 2500, AnimationFlags.UpperBodyOnly); } catch { }
                }
            }

            KeepPlayerCompliantPose(player, handsUp: true);

            // Dispatch beat (~1.4s in): transport unit rolls.
            if (now - _stateAtMs < 1400) return;

            // If spawning fails, the state still moves on; TickTransportDriving retries the spawn.
            SpawnTransport(player);
            SetState(State.TransportDriving);
            try { UI.ShowSubtitle("~b~Dispatch:~s~ Transport unit en route.", 3200); }
            catch { }
        }

        private static void TickTransportDriving(int now, Ped player)
        {
            // Moves on when the cruiser is within 16 units of the player or after 26 s, whichever
            // comes first.
            Vehicle cruiser = GetVehicle(_transportCruiserHandle);
            if (cruiser == null)
            {
                // Recovery: respawn the transport cruiser if it is gone, and
                // move on to cuffing if it still can't be spawned.
                SpawnTransport(player);
                cruiser = GetVehicle(_transportCruiserHandle);
                // After 9 s with no cruiser, cuffing goes ahead anyway. ResolveCuffOfficer then
                // has only the search officer to use.
                if (cruiser == null && now - _stateAtMs > 9000)
                {
                    SetState(State.Cuffing);
                    return;
                }
            }

            KeepPlayerCompliantPose(player, handsUp: true);

            if (cruiser != null)
            {
                // The 9999 default keeps a failed distance read from counting as arrival; the 26 s
                // limit still applies.
                float d = 9999f;
                try { d = cruiser.Position.DistanceTo(player.Position); } catch { }
                if (d < 16f || now - _stateAtMs > 26000)
                {
                    try { cruiser.IsSirenActive = false; } catch { }
                    Ped c1 = GetPed(_transportCop1Handle), c2 = GetPed(_transportCop2Handle);
                    try { if (c1 != null) Function.Call(Hash.TASK_LEAVE_VEHICLE, c1, cruiser, 0); } catch { }
                    try { if (c2 != null) Function.Call(Hash.TASK_LEAVE_VEHICLE, c2, cruiser, 0); } catch { }
                    SetState(State.TransportExiting);
                }
            }
        }

        private static void TickTransportExiting(int now, Ped player)
        {
            KeepPlayerCompliantPose(player, handsUp: true);
            // The search officer is preferred; a transport cop is used only if the search officer
            // is gone.
            Ped officer = ResolveCuffOfficer();
            if (officer != null)
            {
                // Walk up to the player.
                try { Function.Call(Hash.TASK_GO_TO_ENTITY, officer, player, -1, 1.0f, 1.4f, 1073741824, 0); } catch { }
            }
            // After a fixed 3.6 s the state moves to cuffing, whether or not the officer has
            // reached the player. The go-to task above is reissued on every tick until then.
            if (now - _stateAtMs > 3600) SetState(State.Cuffing);
        }

        private static void TickCuffing(int now, Ped player)
        {
            // Timeline from state entry: 0–700 ms hands up; 700–1600 ms both face each other;
            // 1600–2300 ms the cuff scene is tried on every tick; after 4300 ms, move on. Nothing
            // new is issued between 2300 and 4300 ms.
            Ped officer = ResolveCuffOfficer();
            // Give the walk-up a beat to read, then cuff.
            if (now - _stateAtMs < 700)
            {
                KeepPlayerCompliantPose(player, handsUp: true);
                return;
            }

            if (officer != null && now - _stateAtMs < 1600)
            {
                try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, player, officer, 900); } catch { }
                try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, officer, player, 900); } catch { }
            }
            // Then play the cuff scene within its short window.
            if (officer != null && now - _stateAtMs >= 1600 && now - _stateAtMs < 2300)
            {
                try { OtbPedRealism.TryPlaySyncedScene(officer, player, "cuff"); } catch { }
            }

            if (now - _stateAtMs > 4300)
            {
                // Switch the player to the cuffed idle and move on to loading.
                KeepPlayerCompliantPose(player, handsUp: false);
                try { UI.ShowSubtitle("~b~Officer:~s~ Watch your head. Transport's taking you to booking.", 3600); }
                catch { }
                SetState(State.Loading);
            }
        }

        private static void TickLoading(int now, Ped player)
        {
            // Falls back to the search cruiser if the transport cruiser is gone; with neither, the
            // player is booked straight away.
            Vehicle cruiser = GetVehicle(_transportCruiserHandle)
                              ?? GetVehicle(_searchCruiserHandle);
            if (cruiser == null)
            {
                BookNow();
                return;
            }

            // Evidence: impound the player's vehicle.
            if (!_impoundedPlayerVehicle)
            {
                // The flag is set before the impound attempt, so a failed impound is not retried.
                _impoundedPlayerVehicle = true;
                try
                {
                    Vehicle pv = GetVehicle(_playerVehicleHandle);
                    if (pv != null && pv.Exists())
                    {
                        OtbImpoundSystem.ImpoundVehicle(pv, _charge);
                        // Called only when this flow has impounded a vehicle itself.
                        OtbImpoundSystem.SkipNextArrestVehicleImpound();
                    }
                }
                catch { }
            }

            // Hold the cuffed idle briefly before the seating tasks start.
            if (now - _stateAtMs < 600)
            {
                KeepPlayerCompliantPose(player, handsUp: false);
                return;
            }

            // Seat the suspect via the rear passenger door.
            try { Function.Call(Hash.TASK_ENTER_VEHICLE, player, cruiser, 15000, 2, 1.2f, 1, 0); } catch { }
            Ped c1 = GetPed(_transportCop1Handle), c2 = GetPed(_transportCop2Handle);
            try { if (c1 != null) Function.Call(Hash.TASK_ENTER_VEHICLE, c1, cruiser, 15000, -1, 1.5f, 1, 0); } catch { }
            try { if (c2 != null) Function.Call(Hash.TASK_ENTER_VEHICLE, c2, cruiser, 15000, 0, 1.5f, 1, 0); } catch { }

            bool seated = false;
            try { seated = player.IsInVehicle(cruiser); } catch { }
            bool driverSeated = false;
            try { driverSeated = (c1 != null && c1.IsInVehicle(cruiser)) || (c2 != null && c2.IsInVehicle(cruiser)); }
            catch { }

            // Moves on once the player and at least one cop are in the cruiser, or after 12.5 s.
            if ((seated && driverSeated) || now - _stateAtMs > 12500)
            {
                // Safety net: warp anyone the tasks missed so departure
                // never waits on pathing.
                try { if (!seated) Function.Call(Hash.SET_PED_INTO_VEHICLE, player, cruiser, 2); } catch { }
                try { if (c1 != null && !c1.IsInVehicle(cruiser)) Function.Call(Hash.SET_PED_INTO_VEHICLE, c1, cruiser, -1); } catch { }
                try { if (c2 != null && !c2.IsInVehicle(cruiser)) Function.Call(Hash.SET_PED_INTO_VEHICLE, c2, cruiser, 0); } catch { }

                // Drive off toward booking with sirens on.
                Ped driver = ResolveTransportDriver(cruiser);
                // The driver is the first transport cop found inside the cruiser. If there is
                // none, for example with the search cruiser and no transport cops, no drive task
                // is given, and Departing ends on its 9 s timer.
                if (driver != null)
                {
                    // Fixed destination for the drive task.
                    Vector3 station = new Vector3(1690.612f, 2604.468f, 45.169f);
                    try { cruiser.IsSirenActive = true; } catch { }
                    try
                    {
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver, cruiser,
                            station.X, station.Y, station.Z, 22f, 786603, 20f);
                    }
                    catch { }
                }

                SetState(State.Departing);
            }
        }

        private static void TickDeparting(int now, Ped player)
        {
            // Hold the seated state; hand off to booking once the cruiser
            // has pulled away (or on a timeout safety).
            Vehicle cruiser = GetVehicle(_transportCruiserHandle) ?? GetVehicle(_searchCruiserHandle);
            float d = 0f;
            try { if (cruiser != null) d = cruiser.Position.DistanceTo(_dispatchTarget); }
            catch { }
            // With no cruiser, d stays 0 and only the 9 s timer applies. Example: a cruiser 56
            // units from _dispatchTarget moves the state to Booking at once.
            if (d > 55f || now - _stateAtMs > 9000)
            {
                SetState(State.Booking);
            }
        }

        // ------------------------------------------------------------------

        private static void SpawnTransport(Ped player)
        {
            try
            {
                // Does nothing while a transport cruiser still exists, so the recovery path can
                // call it on every tick.
                if (_transportCruiserHandle != 0 && GetVehicle(_transportCruiserHandle) != null) return;

                Vector3 pp = player.Position;
                // The starting point is 55 units behind the player and 18 units to the right, then
                // snapped below to the nearest vehicle node and its heading.
                Vector3 spawn = pp + player.ForwardVector * -55f + player.RightVector * 18f;
                Vector3 outPos = spawn;
                float outHead = player.Heading;
                try
                {
                    OutputArgument pos = new OutputArgument(), head = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        spawn.X, spawn.Y, spawn.Z, pos, head, 1, 3.0f, 0f))
                    {
                        Vector3 found = pos.GetResult<Vector3>();
                        // A zero vector counts as no node found, and the raw point is kept.
                        if (found != Vector3.Zero) outPos = found;
                        outHead = head.GetResult<float>();
                    }
                }
                catch { }

                // Each model load can block for up to 800 ms. On failure the method returns with
                // the handles still 0, and the caller retries later.
                if (!RequestModel((int)VehicleHash.Police)) return;
                if (!RequestModel((int)PedHash.Cop01SMY)) return;

                Vehicle cruiser = World.CreateVehicle(new Model(VehicleHash.Police), outPos, outHead);
                if (cruiser == null || !cruiser.Exists()) return;
                try { cruiser.IsPersistent = true; } catch { }
                try { cruiser.IsSirenActive = true; } catch { }

                Ped d1 = cruiser.CreatePedOnSeat(VehicleSeat.Driver, new Model(PedHash.Cop01SMY));
                Ped d2 = cruiser.CreatePedOnSeat(VehicleSeat.Passenger, new Model(PedHash.Cop01SMY));
                SetupCop(d1);
                SetupCop(d2);

                _transportCruiserHandle = HandleOf(cruiser);
                _transportCop1Handle = HandleOf(d1);
                _transportCop2Handle = HandleOf(d2);

                // Only the driver gets the drive task, aimed at the player's position at spawn
                // time.
                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, d1, cruiser, pp.X, pp.Y, pp.Z, 16f, 786603, 8f); }
                catch { }
                try
                {
                    OtbCrashTrail.Log("PlayerArrest.transport.spawn", "veh=" + _transportCruiserHandle);
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerArrest.spawn.ex", ex.Message); } catch { }
            }
        }

        private static void SetupCop(Ped cop)
        {
            // A failed seat creation gives null, which is skipped.
            if (cop == null) return;
            try { cop.IsPersistent = true; } catch { }
            try { cop.BlockPermanentEvents = true; } catch { }
            try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop, true); } catch { }
            try { Function.Call(Hash.SET_PED_AS_COP, cop, true); } catch { }
            try { cop.Weapons.Give(WeaponHash.Pistol, 120, false, false); } catch { }
        }

        /// <summary>
        /// Keep the suspect locked down: no wanted level, ignored by police
        /// and everyone else, no player control, no firing, and the attack,
        /// aim, weapon wheel and melee controls disabled.
        /// </summary>
        private static void LockCustodyControls(Ped player)
        {
            // Nothing here is undone by this method; BookNow and Reset(restoreControl: true) give
            // control back.
            try { Game.Player.WantedLevel = 0; } catch { }
            try { Game.Player.Wanted.SetPoliceIgnorePlayer(true); } catch { }
            try { Game.Player.Wanted.SetEveryoneIgnorePlayer(true); } catch { }
            try { Game.Player.SetControlState(false, SetPlayerControlFlags.None); }
            catch { }
            try { Function.Call(Hash.DISABLE_PLAYER_FIRING, Game.Player.Handle, true); }
            catch { }
            try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true); } catch { }
            try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 25, true); } catch { }
            try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 37, true); } catch { }
            try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 140, true); } catch { }
            try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 141, true); } catch { }
            try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 142, true); } catch { }
        }

        /// <summary>
        /// Re-applies the suspect's pose at most every 2.4s: hands up before
        /// cuffing, the looping mp_arresting idle once cuffed.
        /// </summary>
        private static void KeepPlayerCompliantPose(Ped player, bool handsUp)
        {
            try
            {
                int now = Game.GameTime;
                // Throttles the pose to one application per 2400 ms, so the task is not restarted
                // on every tick.
                if (now - _lastCustodyAnimAtMs < 2400) return;
                _lastCustodyAnimAtMs = now;

                if (handsUp)
                {
                    try
                    {
                        // The 5000 ms duration is longer than the 2400 ms refresh interval, so the
                        // pose stays up between refreshes.
                        Function.Call(Hash.TASK_HANDS_UP, player, 5000, 0, -1, false);
                    }
                    catch { }
                    return;
                }

                // The dictionary is requested again before each play, besides the preload at
                // begin.
                try { Function.Call(Hash.REQUEST_ANIM_DICT, "mp_arresting"); }
                catch { }
                try
                {
                    Function.Call(
                        Hash.TASK_PLAY_ANIM,
                        player,
                        "mp_arresting",
                        "idle",
                        8f,
                        -8f,
                        -1,
                        49,
                        0f,
                        false,
                        false,
                        false);
                }
                catch { }
            }
            catch { }
        }

        private static Ped ResolveCuffOfficer()
        {
            // Order: search officer, then transport cop1, then cop2. Returns null if all are gone
            // or dead.
            Ped officer = GetPed(_searchOfficerHandle);
            if (officer != null) return officer;
            return GetPed(_transportCop1Handle) ?? GetPed(_transportCop2Handle);
        }

        /// <summary>
        /// Returns the first transport cop already inside the cruiser. The search officer is never
        /// chosen.
        /// </summary>
        private static Ped ResolveTransportDriver(Vehicle cruiser)
        {
            try
            {
                Ped c1 = GetPed(_transportCop1Handle);
                Ped c2 = GetPed(_transportCop2Handle);
                if (c1 != null && c1.IsInVehicle(cruiser)) return c1;
                if (c2 != null && c2.IsInVehicle(cruiser)) return c2;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses the current vehicle first, then the last vehicle if it is within 55 units.
        /// Otherwise it returns null, and nothing is impounded.
        /// </summary>
        private static Vehicle ResolvePlayerArrestVehicle(Ped player)
        {
            try
            {
                if (player != null && player.IsInVehicle())
                {
                    Vehicle cur = player.CurrentVehicle;
                    if (cur != null && cur.Exists()) return cur;
                }
            }
            catch { }
            try
            {
                Vehicle last = player != null ? player.LastVehicle : null;
                if (last != null && last.Exists() && last.Position.DistanceTo(player.Position) < 55f)
                    return last;
            }
            catch { }
            return null;
        }

        private static void BookNow()
        {
            try
            {
                // Does nothing when no arrest is running, so later timeout or error paths cannot
                // book twice.
                if (_state == State.None) return;

                // Clear the carried product so it doesn't follow the suspect
                // into the cell.
                try { LSL.ClearPlayerDrugCarry(restoreWeapon: true); } catch { }

                try { Game.Player.WantedLevel = 0; } catch { }
                try { Game.Player.SetControlState(true, SetPlayerControlFlags.None); }
                catch { }

                string toast = "Compliant drug-tip search; confiscated=" + _confiscatedGrams + "g";
                // 56 g or more gives felony level 3; anything less gives 1.
                int felony = _confiscatedGrams >= 56 ? 3 : 1;

                // The charge is copied before Reset because Reset blanks _charge.
                string charge = _charge;
                // Control is already restored above, so Reset does not repeat it. The police and
                // everyone-ignore flags are not cleared on this path.
                Reset(restoreControl: false);
                OtbCriminalRecord.BookAndServeFixed(charge, felony, 0, toast);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerArrest.book.ex", ex.Message); } catch { }
                // If booking fails, the flow is fully reset with control and ignore flags
                // restored.
                Reset(restoreControl: true);
            }
        }

        private static void Reset(bool restoreControl)
        {
            try
            {
                // BookNow passes false here; the early-exit and failure paths pass true.
                if (restoreControl)
                {
                    try { Game.Player.SetControlState(true, SetPlayerControlFlags.None); }
                    catch { }
                    try { Game.Player.Wanted.SetPoliceIgnorePlayer(false); } catch { }
                    try { Game.Player.Wanted.SetEveryoneIgnorePlayer(false); } catch { }
                }

                // Entities are released to the game with MarkAsNoLongerNeeded, not deleted. The
                // player's vehicle is not in this list.
                int[] handles =
                {
                    _searchOfficerHandle, _searchCruiserHandle,
                    _transportCop1Handle, _transportCop2Handle, _transportCruiserHandle
                };
                foreach (int h in handles)
                {
                    try
                    {
                        Entity e = Entity.FromHandle(h);
                        if (e != null && e.Exists()) e.MarkAsNoLongerNeeded();
                    }
                    catch { }
                }
            }
            catch { }

            // Fields are cleared outside the try, so the flow ends even if the cleanup above
            // throws.
            _state = State.None;
            _stateAtMs = 0;
            _startedAtMs = 0;
            _searchOfficerHandle = 0;
            _searchCruiserHandle = 0;
            _transportCruiserHandle = 0;
            _transportCop1Handle = 0;
            _transportCop2Handle = 0;
            _playerVehicleHandle = 0;
            _confiscatedGrams = 0;
            _charge = "";
            _dispatchTarget = Vector3.Zero;
            _impoundedPlayerVehicle = false;
            _lastCustodyAnimAtMs = 0;
        }

        /// <summary>
        /// Every stage change goes through here, restarting the stage timer and allowing the pose
        /// throttle to pass.
        /// </summary>
        private static void SetState(State s)
        {
            _state = s;
            _stateAtMs = Game.GameTime;
            _lastCustodyAnimAtMs = 0;
            try { OtbCrashTrail.Log("PlayerArrest.state", s.ToString()); }
            catch { }
        }

        /// <summary>
        /// Gives 0 for a null or no-longer-existing entity, and 0 never matches in Owns.
        /// </summary>
        private static int HandleOf(Ped ped)
        {
            try { return ped != null && ped.Exists() ? ped.Handle : 0; }
            catch { return 0; }
        }

        private static int HandleOf(Vehicle vehicle)
        {
            try { return vehicle != null && vehicle.Exists() ? vehicle.Handle : 0; }
            catch { return 0; }
        }

        private static Ped GetPed(int handle)
        {
            // Dead peds count as absent, so a killed officer makes the resolvers fall through to
            // the next candidate.
            try { return Entity.FromHandle(handle) as Ped is Ped p && p.Exists() && !p.IsDead ? p : null; }
            catch { }
            return null;
        }

        private static Vehicle GetVehicle(int handle)
        {
            try { return Entity.FromHandle(handle) as Vehicle is Vehicle v && v.Exists() ? v : null; }
            catch { }
            return null;
        }

        /// <summary>
        /// Blocks the calling script while it polls, up to 40 checks 20 ms apart (about 800 ms),
        /// and returns false if the model is still not loaded.
        /// </summary>
        private static bool RequestModel(int hash)
        {
            try
            {
                Function.Call(Hash.REQUEST_MODEL, hash);
                for (int i = 0; i < 40; i++)
                {
                    if (Function.Call<bool>(Hash.HAS_MODEL_LOADED, hash)) return true;
                    Script.Wait(20);
                }
            }
            catch { }
            return false;
        }
    }
}
