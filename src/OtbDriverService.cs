/*
 * Runs one NPC driver job at a time in static fields. Summon picks the player's current car, then
 * the driver's, then the player's last car within 40 m; StealAndDrive uses a given car after
 * noting the carjack. Begin resets the state, slides a player at the wheel to the passenger seat,
 * tasks the driver to enter and starts a Step loop every 500 ms tagged with a generation number.
 * Step waits up to 45 s for both to be seated, then issues the drive task. It ends the job when
 * the player has been out for 12 s, the driver leaves the seat or the car reaches the waypoint.
 * DriveToWaypointNow and AdjustSpeed change the target or speed and re-issue the task mid-drive.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// An NPC drives the player. Chauffeur drives calmly to the waypoint (or cruises without
    /// one); Getaway floors it and ignores the lights. The driver gets behind the wheel of the
    /// player's car (or the car they steal), and once the player sits in it the drive starts.
    /// Voice commands from Live Dialog retarget the waypoint or change the speed. Steps itself
    /// through OtbMainThread.
    /// </summary>
    internal static class OtbDriverService
    {
        public static bool Enabled = true;

        public enum Mode { Chauffeur, Getaway }

        private const int STEP_MS = 500;
        /// <summary>
        /// Distance in metres from the waypoint at which the car counts as arrived.
        /// </summary>
        private const float ARRIVE_M = 20f;
        private const int BOARD_TIMEOUT_MS = 45000;
        private const int PLAYER_OUT_TIMEOUT_MS = 12000;

        private static bool _active = false;
        private static Ped _driver = null;
        private static Vehicle _car = null;
        private static Mode _mode = Mode.Chauffeur;
        /// <summary>
        /// In the unit the drive tasks take; AdjustSpeed turns it into mph with the 2.236936
        /// factor, so 20 shows as 45 mph.
        /// </summary>
        private static float _speed = 20f;
        /// <summary>
        /// False while boarding; Step sets it once driver and player are both in the car.
        /// </summary>
        private static bool _driving = false;
        private static bool _toWaypoint = false;
        private static Vector3 _dest = Vector3.Zero;
        private static int _startedAtMs = 0;
        /// <summary>
        /// Zero means the player is in the car or the absence timer has not started.
        /// </summary>
        private static int _playerOutSinceMs = 0;
        // Bumped on every Begin, so a step loop from an earlier summon stops.
        private static int _gen = 0;

        public static void Summon(Ped p, Mode m)
        {
            if (!Enabled || p == null) return;
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || !p.Exists() || p.IsDead) return;
                Vehicle v = null;
                try { if (player.IsInVehicle()) v = player.CurrentVehicle; } catch { }
                if (v == null) { try { if (p.IsInVehicle()) v = p.CurrentVehicle; } catch { } }
                if (v == null)
                {
                    try
                    {
                        Vehicle last = player.LastVehicle;
                        // A last vehicle only counts if it still exists, is not wrecked and lies
                        // within 40 m of the player.
                        if (last != null && last.Exists() && !last.IsDead && last.Position.DistanceTo(player.Position) < 40f) v = last;
                    }
                    catch { }
                }
                if (v == null)
                {
                    try { UI.Notify("~o~Driver:~s~ no car around to drive you in."); } catch { }
                    return;
                }
                Begin(p, v, m, false);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DriverService.summon.ex", ex.Message); } catch { } }
        }

        public static void StealAndDrive(Ped p, Vehicle v, Mode m)
        {
            if (!Enabled || p == null || v == null) return;
            try
            {
                if (!p.Exists() || p.IsDead || !v.Exists() || v.IsDead) return;
                try { OtbVehicleRegistry.NoteCarjack(v); } catch { }
                Begin(p, v, m, true);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DriverService.steal.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Sends the active driver to the current waypoint. False when no driver is active.
        /// </summary>
        public static bool DriveToWaypointNow()
        {
            // No job means false. With a job but no waypoint the command is still handled (true)
            // and only a hint is shown.
            if (!IsRunning()) return false;
            bool wp = false;
            try { wp = Game.IsWaypointActive; } catch { }
            if (!wp)
            {
                try { UI.Notify("~o~Driver:~s~ set a waypoint and I'll take you."); } catch { }
                return true;
            }
            try { _dest = World.WaypointPosition; } catch { }
            _toWaypoint = true;
            // Before the drive starts, only the target is stored and Step issues the task once
            // both are seated.
            if (_driving) IssueDrive();
            try { UI.Notify("~b~Driver:~s~ heading to your waypoint."); } catch { }
            return true;
        }

        public static void AdjustSpeed(float delta, bool up, string src)
        {
            if (!IsRunning()) return;
            // Clamped to 8..60 whatever the sign of delta; up only picks the wording. From 20 with
            // delta 10 the speed is 30, shown as 67 mph.
            _speed = Math.Max(8f, Math.Min(60f, _speed + delta));
            if (_driving) IssueDrive();
            try { UI.Notify("~b~Driver:~s~ " + (up ? "speeding up" : "easing off") + " (" + Math.Round(_speed * 2.236936f) + " mph)."); } catch { }
            try { OtbCrashTrail.Log("DriverService.speed", (src ?? "") + " " + _speed); } catch { }
        }

        private static bool IsRunning()
        {
            return _active && _driver != null && _driver.Exists() && !_driver.IsDead && _car != null && _car.Exists();
        }

        private static void Begin(Ped p, Vehicle v, Mode m, bool jack)
        {
            Ped player = LSL.player?.Character;
            _active = true;
            _driver = p;
            _car = v;
            _mode = m;
            // Getaway starts at 40 (about 89 mph), chauffeur at 20 (about 45 mph).
            _speed = m == Mode.Getaway ? 40f : 20f;
            _driving = false;
            _toWaypoint = false;
            _startedAtMs = Environment.TickCount;
            _playerOutSinceMs = 0;
            try { p.IsPersistent = true; } catch { }
            // End turns this back off; IsPersistent is left as set here.
            try { p.BlockPermanentEvents = true; } catch { }

            Ped atWheel = null;
            try { atWheel = v.GetPedOnSeat(VehicleSeat.Driver); } catch { }
            bool playerAtWheel = false;
            try { playerAtWheel = atWheel != null && player != null && atWheel.Handle == player.Handle; } catch { }
            // The player hands over the wheel and slides to the passenger seat.
            if (playerAtWheel)
            {
                try { player.SetIntoVehicle(v, VehicleSeat.Passenger); } catch { }
                // Cleared so the check below sees no driver seated and tasks the NPC into the
                // seat.
                atWheel = null;
            }
            bool driverSeated = false;
            // The enter task is skipped only when this NPC already holds the driver's seat of this
            // car.
            try { driverSeated = p.IsInVehicle(v) && atWheel != null && atWheel.Handle == p.Handle; } catch { }
            if (!driverSeated)
            {
                // Flag 8 lets the driver pull someone out of the seat when stealing.
                try { Function.Call(Hash.TASK_ENTER_VEHICLE, p, v, -1, -1, 2.0f, jack ? 8 : 1, 0); } catch { }
            }
            try
            {
                UI.Notify(m == Mode.Getaway
                    ? "~r~Getaway driver~s~ on the wheel. Get in and hold on."
                    : "~b~Driver~s~ taking the wheel. Get in the passenger side; set a waypoint to go somewhere.");
            }
            catch { }
            try { OtbCrashTrail.Log("DriverService.begin", "mode=" + m + " jack=" + jack); } catch { }
            // Begin bumps the generation so that a Step still pending from an earlier job sees a
            // different number and stops.
            int g = ++_gen;
            OtbMainThread.ScheduleIn(STEP_MS, () => Step(g));
        }

        private static void Step(int g)
        {
            // End does not bump _gen; a pending Step stops through the _active check instead.
            if (!_active || g != _gen) return;
            try
            {
                Ped player = LSL.player?.Character;
                // IsRunning covers the driver dying or despawning and the car disappearing.
                if (player == null || !player.Exists() || player.IsDead || !IsRunning()) { End("lost", true); return; }
                int now = Environment.TickCount;

                bool driverIn = false, playerIn = false;
                try
                {
                    Ped d = _car.GetPedOnSeat(VehicleSeat.Driver);
                    driverIn = d != null && d.Handle == _driver.Handle;
                    playerIn = player.IsInVehicle(_car);
                }
                catch { }

                if (!_driving)
                {
                    // The drive starts only with both seated. A waypoint set by then becomes the
                    // destination, otherwise the task is a wander.
                    if (driverIn && playerIn)
                    {
                        _driving = true;
                        bool wp = false;
                        try { wp = Game.IsWaypointActive; } catch { }
                        if (wp) { try { _dest = World.WaypointPosition; } catch { } _toWaypoint = true; }
                        IssueDrive();
                    }
                    else if (now - _startedAtMs > BOARD_TIMEOUT_MS) { End("never_boarded", true); return; }
                }
                else
                {
                    if (!playerIn)
                    {
                        // The first step without the player starts the timer. After 12 s out the
                        // job ends, and getting back in resets the timer.
                        if (_playerOutSinceMs == 0) _playerOutSinceMs = now;
                        else if (now - _playerOutSinceMs > PLAYER_OUT_TIMEOUT_MS) { End("player_left", false); return; }
                    }
                    else _playerOutSinceMs = 0;
                    if (!driverIn) { End("driver_left", true); return; }

                    // Only a waypoint drive can arrive; a wander runs until one of the other
                    // exits.
                    if (_toWaypoint && _car.Position.DistanceTo(_dest) < ARRIVE_M)
                    {
                        _toWaypoint = false;
                        try { Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, _driver, _car, 1, 4000); } catch { }
                        try { UI.Notify("~g~Driver:~s~ we here."); } catch { }
                        End("arrived", false);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DriverService.step.ex", ex.Message); } catch { }
                End("exception", false);
                return;
            }
            // Reached only when no exit returned above, so each step schedules at most one next
            // step.
            OtbMainThread.ScheduleIn(STEP_MS, () => Step(g));
        }

        private static void IssueDrive()
        {
            try
            {
                // Normal obeys traffic; the getaway style runs lights and weaves.
                int style = _mode == Mode.Getaway ? 2883621 : 786603;
                // A zero destination is treated as having none and falls through to wandering.
                if (_toWaypoint && _dest != Vector3.Zero)
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, _driver, _car, _dest.X, _dest.Y, _dest.Z, _speed, 0, 0, style, 10f, 1.0f);
                else
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, _driver, _car, _speed, style);
            }
            catch { }
        }

        /// <summary>
        /// Ends the job unconditionally, even when it is already inactive.
        /// </summary>
        private static void End(string why, bool notify)
        {
            _active = false;
            _driving = false;
            try { if (_driver != null && _driver.Exists()) _driver.BlockPermanentEvents = false; } catch { }
            _driver = null;
            _car = null;
            if (notify) { try { UI.Notify("~o~Driver service ended.~s~"); } catch { } }
            try { OtbCrashTrail.Log("DriverService.end", why); } catch { }
        }
    }
}
