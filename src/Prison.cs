/*
 * Runs a one-way prison-bus ride for the player, with all state in static fields so only one ride
 * exists at a time. StartSentenceTransport spawns a bus and a guard driver near a street point,
 * seats both, records their handles and the caller's callback, tasks the driver toward the gate
 * and schedules Step. Step runs again every 500 ms through OtbMainThread and keeps the player
 * seated with no wanted level. It stops when the bus is within 25 m of the gate, when 150 s have
 * passed, or when the player, bus or driver is gone. Finish then fades out, drops the player at
 * the gate, deletes both entities, clears the state and invokes the callback last.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Sentence transport to Bolingbroke: the player rides in the back of a prison bus driven by
    /// a guard up to the front gate, then the completion callback hands off to jail intake
    /// (OtbJailSystem) or the release. Steps itself through OtbMainThread, so it needs no tick.
    /// </summary>
    internal static class Prison
    {
        public static bool Enabled = true;

        // Bolingbroke front gate, and a road point out on Route 68 where the bus starts.
        private static readonly Vector3 GATE = new Vector3(1845.9f, 2585.8f, 45.7f);
        /// <summary>
        /// This point is only a probe. The bus spawns at the nearest street position to it, or at
        /// the probe itself when that lookup throws or returns the zero vector.
        /// </summary>
        private static readonly Vector3 START_PROBE = new Vector3(1200f, 2660f, 38f);
        private const float ARRIVE_RADIUS_M = 25f;
        private const int STEP_MS = 500;
        /// <summary>
        /// The ride is capped at 150 s. Step compares this cap to a difference of
        /// Environment.TickCount values, which stays correct across the counter's wrap because int
        /// subtraction is unchecked by default.
        /// </summary>
        private const int MAX_TRANSPORT_MS = 150000;

        private static bool _started;
        private static int _startedAtMs;
        /// <summary>
        /// These are handles rather than object references. Step and Finish resolve them afresh
        /// with Entity.FromHandle, so an entity the game has removed reads as missing and ends the
        /// ride.
        /// </summary>
        private static int _busHandle;
        private static int _driverHandle;
        private static string _charge = "";
        private static int _days;
        private static Action _onDone;

        /// <summary>True while a transport is running.</summary>
        public static bool Started => _started;

        /// <summary>
        /// Returns true when the transport began; the callback then runs once when the bus
        /// reaches the gate (or the ride fails or times out). False leaves the caller to release
        /// the player itself.
        /// </summary>
        public static bool StartSentenceTransport(string charge, int days, Action onDone)
        {
            if (!Enabled || _started) return false;
            Vehicle bus = null;
            Ped driver = null;
            try
            {
                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return false;

                Vector3 start = START_PROBE;
                try { start = World.GetNextPositionOnStreet(START_PROBE, true); } catch { }
                if (start == Vector3.Zero) start = START_PROBE;

                Model busModel = new Model("pbus");
                if (!busModel.Request(2000) || !busModel.IsLoaded) return false;
                bus = World.CreateVehicle(busModel, start, HeadingTo(start, GATE));
                try { busModel.MarkAsNoLongerNeeded(); } catch { }
                if (bus == null || !bus.Exists()) return false;
                try { bus.IsPersistent = true; } catch { }

                Model guardModel = new Model(HashConstants.Ped.PrisonGuard);
                if (guardModel.Request(2000) && guardModel.IsLoaded)
                {
                    driver = World.CreatePed(guardModel, start + new Vector3(0f, 0f, 1f));
                    try { guardModel.MarkAsNoLongerNeeded(); } catch { }
                }
                // Without a driver the bus is deleted before returning, so a failed start leaves
                // no entity behind.
                if (driver == null || !driver.Exists())
                {
                    try { bus.Delete(); } catch { }
                    return false;
                }
                try { driver.IsPersistent = true; } catch { }
                try { driver.BlockPermanentEvents = true; } catch { }
                try { driver.SetIntoVehicle(bus, VehicleSeat.Driver); } catch { }
                try { player.Task.ClearAll(); } catch { }
                try { player.SetIntoVehicle(bus, VehicleSeat.LeftRear); } catch { }

                // State is stored only after both entities exist and everyone is seated. If
                // anything later throws, the catch below deletes both and resets _started and
                // _onDone.
                _busHandle = bus.Handle;
                _driverHandle = driver.Handle;
                _charge = string.IsNullOrWhiteSpace(charge) ? "the charge" : charge.Trim();
                _days = Math.Max(0, days);
                _onDone = onDone;
                _startedAtMs = Environment.TickCount;
                _started = true;

                try { Game.Player.WantedLevel = 0; } catch { }
                // Sends the guard toward the gate. Arrival is judged by Step's own 25 m distance
                // check, not by this task ending.
                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver, bus, GATE.X, GATE.Y, GATE.Z, 18f, 0, 0, 786603, 8f, 1.0f); } catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1200); } catch { }
                try { UI.ShowSubtitle("~b~Bolingbroke transport:~s~ " + _charge + ", " + _days + " days.", 5000); } catch { }
                try { OtbCrashTrail.Log("Prison.transport.start", "charge=" + _charge + " days=" + _days); } catch { }

                OtbMainThread.ScheduleIn(STEP_MS, Step);
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Prison.transport.ex", ex.Message); } catch { }
                try { if (driver != null && driver.Exists()) driver.Delete(); } catch { }
                try { if (bus != null && bus.Exists()) bus.Delete(); } catch { }
                _started = false;
                _onDone = null;
                return false;
            }
        }

        private static void Step()
        {
            if (!_started) return;
            try
            {
                Ped player = Game.Player?.Character;
                Vehicle bus = Entity.FromHandle(_busHandle) as Vehicle;
                Ped driver = Entity.FromHandle(_driverHandle) as Ped;
                bool busOk = bus != null && bus.Exists() && !bus.IsDead;
                bool driverOk = driver != null && driver.Exists() && !driver.IsDead;
                // A missing or dead participant ends the ride as "lost". The callback still runs,
                // so the caller gets control back.
                if (player == null || !player.Exists() || !busOk || !driverOk)
                {
                    Finish("lost");
                    return;
                }
                try { Game.Player.WantedLevel = 0; } catch { }
                // The player stays in custody: stepping out puts them straight back in their seat.
                try { if (!player.IsInVehicle(bus)) player.SetIntoVehicle(bus, VehicleSeat.LeftRear); } catch { }

                // Arrival is tested before the timeout, so a bus that reaches the gate on the same
                // step the cap passes counts as arrived.
                if (bus.Position.DistanceTo(GATE) < ARRIVE_RADIUS_M) { Finish("arrived"); return; }
                if (Environment.TickCount - _startedAtMs > MAX_TRANSPORT_MS) { Finish("timeout"); return; }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Prison.step.ex", ex.Message); } catch { }
                Finish("exception");
                return;
            }
            OtbMainThread.ScheduleIn(STEP_MS, Step);
        }

        private static void Finish(string why)
        {
            // The callback is taken and cleared first, so it runs at most once per ride.
            Action done = _onDone;
            _onDone = null;
            try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 800); } catch { }
            // Blocks for 900 ms, longer than the 800 ms fade, so the player is moved and the bus
            // removed while the screen is black.
            try { Script.Wait(900); } catch { }
            try
            {
                Ped player = Game.Player?.Character;
                Vehicle bus = Entity.FromHandle(_busHandle) as Vehicle;
                if (player != null && player.Exists() && bus != null && player.IsInVehicle(bus))
                {
                    try { Function.Call(Hash.TASK_LEAVE_VEHICLE, player, bus, 16); } catch { }
                    try { player.Position = GATE; } catch { }
                }
                Entity d = Entity.FromHandle(_driverHandle);
                if (d != null && d.Exists()) d.Delete();
                if (bus != null && bus.Exists()) bus.Delete();
            }
            catch { }
            _busHandle = 0;
            _driverHandle = 0;
            // Cleared before the callback, so the callback can start another transport at once;
            // StartSentenceTransport then sees _started as false.
            _started = false;
            try { OtbCrashTrail.Log("Prison.transport.end", why + " charge=" + _charge); } catch { }
            try { done?.Invoke(); } catch (Exception ex) { try { OtbCrashTrail.Log("Prison.done.ex", ex.Message); } catch { } }
        }

        private static float HeadingTo(Vector3 from, Vector3 to)
        {
            // Engine heading: degrees counter-clockwise from +Y.
            double deg = Math.Atan2(-(to.X - from.X), to.Y - from.Y) * 180.0 / Math.PI;
            // Atan2 gives a value in (-180, 180]. Adding 360 and taking the remainder maps it to
            // [0, 360). Example: from the origin to (1, 0, 0), Atan2(-1, 0) is -90 degrees, so the
            // heading is 270. Toward +Y the heading is 0.
            return (float)((deg + 360.0) % 360.0);
        }
    }
}
