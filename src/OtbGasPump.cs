using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// PHYSICAL GAS STATION INTERACTION — when a player is near a GTA V fuel
    /// pump (in a vehicle, or on foot next to a recently used / nearby car),
    /// show a help prompt and accept Y (kb) / RB (pad) to pump the tank.
    ///
    /// GTA V GAS PUMP PROP NAMES:
    ///   prop_gas_pump_1a, prop_gas_pump_1b, prop_gas_pump_1c, prop_gas_pump_1d,
    ///   prop_gas_pump_old2, prop_gas_pump_old3, prop_gas_pump_old4
    /// We hash these once on init and keep an array of pump model hashes.
    ///
    /// FLOW:
    ///   Player near pump → prompt "Y / RB to refuel — $N"
    ///   Pressed Y/RB → play animation on player (on foot), fill tank to 100,
    ///   deduct cost, complete in 3.5s.
    /// </summary>
    internal static class OtbGasPump
    {
        // ----- detection -----
        // GTA V fuel-pump model names.
        // We hash each on init and match by ModelHash to avoid string-
        // compare overhead per-tick on every prop within 8m.
        private static readonly string[] PUMP_PROP_NAMES = new string[]
        {
            "prop_gas_pump_1a",
            "prop_gas_pump_1b",
            "prop_gas_pump_1c",
            "prop_gas_pump_1d",
            "prop_gas_pump_old2",
            "prop_gas_pump_old3",
            "prop_gas_pump_old4",
        };
        /// <summary>
        /// Filled by Init; empty means no prop can match, and OnTick retries Init every tick while
        /// it stays empty.
        /// </summary>
        private static int[] _pumpModelHashes;

        // ----- range thresholds -----
        // Both in-vehicle AND on-foot cases use 8m to find a pump.
        private const float PUMP_RANGE = 8.0f;       // detect pump within this
        /// <summary>
        /// Distance is measured from the vehicle's position, not the player's, so a long vehicle
        /// can reach a pump its driver is farther from.
        /// </summary>
        private const float IN_CAR_RANGE = 8.0f;     // refuel allowed if near pump
        /// <summary>
        /// Shared by the last-vehicle check and the nearest-vehicle scan, so any car within 14m of
        /// the player can be chosen, even one parked away from the pump.
        /// </summary>
        private const float VEHICLE_RANGE = 14.0f;   // for "try to think of parked cars the player's leaving"

        // ----- animation timing -----
        private const int PUMP_DURATION_MS = 3500;

        /// <summary>
        /// Used when OtbFuel.GetRefuelCost throws, so a prompt still shows a price.
        /// </summary>
        private const int REFUEL_COST_FALLBACK = 40;

        // ----- prompt/cost state -----
        public static bool Enabled = true;

        // ----- state -----
        private static bool _pumping = false;
        // The last vehicle the player was seen driving is preferred as the
        // on-foot refuel target while it is fresh (within VEHICLE_STALE_MS)
        // and close enough; otherwise the nearest vehicle is used.
        private const int VEHICLE_STALE_MS = 90000;   // 90s: long enough that
                                                      //   "I just hopped out
                                                      //   and walked around"
                                                      //   still works as long
                                                      //   as we kept track.
        private static Vehicle _lastVehicle = null;
        /// <summary>
        /// Compared with Environment.TickCount by subtraction, so the age check still works across
        /// the int wraparound.
        /// </summary>
        private static int _lastVehicleSeenAtMs = 0;
        // The vehicle we actually started fueling, so the completion code
        // fills that one.
        private static Vehicle _vehicleBeingFueled = null;
        // Time when pumping started. Used for the "Refueling..." display
        // and to wait out PUMP_DURATION_MS before completing the refuel.
        private static int _pumpStartedAtMs = 0;
        // Previous Y key state for the just-pressed edge
        // (false->true transition).
        private static bool _yKeyWasPressedLastTick = false;
        // Cost the player commits when they pump. Computed once at the
        // start so the "refuel finished" message can show a concrete $.
        private static int _activeRefuelCost = 40;

        // ----- startup -----
        public static void Init()
        {
            try
            {
                var hashes = new List<int>();
                foreach (string name in PUMP_PROP_NAMES)
                {
                    // A name that fails to hash is skipped, so the array can be shorter than
                    // PUMP_PROP_NAMES.
                    try { hashes.Add(Game.GenerateHash(name)); } catch { }
                }
                _pumpModelHashes = hashes.ToArray();
                try { OtbCrashTrail.Log("GasPump.init", "hashes=" + _pumpModelHashes.Length); } catch { }
            }
            catch
            {
                _pumpModelHashes = new int[0];
            }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            // Lazy retry: if Init left the array empty, it runs again here on every tick.
            if (_pumpModelHashes == null || _pumpModelHashes.Length == 0) Init();

            try
            {
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null || !player.Exists()) return;
                if (player.IsDead) return;

                var pPos = player.Position;

                // JustPressed edge-detection. Both Y-on-keyboard and the pad
                // control sample here and combine into ONE shouldPump signal.
                bool yHeld = false;
                // Only Y goes through manual edge detection; the pad control already reports
                // just-pressed itself.
                try { yHeld = Game.IsKeyPressed(Keys.Y); } catch { }
                bool yJustPressed = yHeld && !_yKeyWasPressedLastTick;
                // Stored every tick, even while pumping, so holding Y through a refuel does not
                // start a second one when it ends.
                _yKeyWasPressedLastTick = yHeld;
                bool rbJustPressed = false;
                try { rbJustPressed = RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.VehicleAim); } catch { }
                bool shouldPump = yJustPressed || rbJustPressed;

                // Checked after the input sampling so the Y edge state stays current during the
                // animation.
                if (_pumping) { TickPumping(player); return; }

                // CASE 1: Player is ALREADY IN a vehicle.
                bool inVeh = false;
                try { inVeh = player.IsInVehicle(); } catch { }

                if (inVeh)
                {
                    Vehicle pv = null;
                    try { pv = player.CurrentVehicle; } catch { }
                    if (pv != null && pv.Exists())
                    {
                        // Remembered before the bicycle and pump checks, so any car driven
                        // recently becomes the preferred on-foot target.
                        _lastVehicle = pv;
                        _lastVehicleSeenAtMs = Environment.TickCount;
                    }
                    if (pv == null || !pv.Exists()) return;
                    if (OtbFuel.IsBicycle(pv)) return;

                    // Check if a pump is within range of the vehicle.
                    Prop pump = FindNearestPump(pv.Position, IN_CAR_RANGE);
                    if (pump == null) return;

                    // If the fuel read fails it counts as full, so no prompt shows rather than one
                    // for a tank of unknown level.
                    float fuel = 100;
                    try { fuel = pv.FuelLevel; } catch { }
                    // 99 and up counts as full; this avoids charging a full price for a tiny
                    // top-off.
                    if (fuel >= 99.0f) return;

                    // If the money read fails, money stays 0 and the "need $" message shows
                    // instead of the prompt.
                    int money = 0;
                    try { money = Game.Player.Money; } catch { }
                    int cost = REFUEL_COST_FALLBACK;
                    try { cost = OtbFuel.GetRefuelCost(pv); } catch { }
                    if (money < cost)
                    {
                        ShowHelp("Need ~r~$" + cost + "~s~ to top off this " + (pv.DisplayName ?? "vehicle") + ".");
                        return;
                    }

                    // Give a help-prompt and ACCEPT Y for a pump.
                    ShowHelp("Press ~y~Y~s~ (kb) or ~y~RB~s~ (pad) to refuel " + pv.DisplayName + ": ~g~$" + cost + "~s~");
                    // The prompt shows on the same tick as the press, so one press both shows it
                    // and starts pumping.
                    if (shouldPump)
                    {
                        StartPumping(player, pv, cost);
                    }
                    return;
                }

                // CASE 2: Player is OUTSIDE, near a pump and a vehicle.
                Prop nearestPump = FindNearestPump(pPos, PUMP_RANGE);
                if (nearestPump == null) return;

                // The vehicle is only chosen after a pump is confirmed in range, so no vehicle
                // lookup runs away from pumps.
                Vehicle bestVeh = ResolveTargetVehicle(pPos);
                if (bestVeh == null) return;
                if (OtbFuel.IsBicycle(bestVeh)) return;

                float bestFuel = 100;
                try { bestFuel = bestVeh.FuelLevel; } catch { }
                // Same 99 threshold and unreadable-counts-as-full rule as the in-vehicle case.
                if (bestFuel >= 99.0f) return;

                int money2 = 0;
                try { money2 = Game.Player.Money; } catch { }
                int cost2 = REFUEL_COST_FALLBACK;
                try { cost2 = OtbFuel.GetRefuelCost(bestVeh); } catch { }
                if (money2 < cost2)
                {
                    ShowHelp("Need ~r~$" + cost2 + "~s~ to top off this " + (bestVeh.DisplayName ?? "vehicle") + ".");
                    return;
                }

                ShowHelp("Press ~y~Y~s~ (kb) or ~y~RB~s~ (pad) to pump " + bestVeh.DisplayName + ": ~g~$" + cost2 + "~s~");
                if (shouldPump)
                {
                    StartPumping(player, bestVeh, cost2);
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("GasPump.tick.ex", ex.Message); } catch { }
            }
        }

        private static void ShowHelp(string text)
        {
            try
            {
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, false, -1);
            }
            catch
            {
                // If the native help text fails, a generic subtitle is shown and the cost in the
                // message is lost.
                try { UI.ShowSubtitle("Press Y / RB to pump gas", 1500); } catch { }
            }
        }

        private static Prop FindNearestPump(GTA.Math.Vector3 pos, float range)
        {
            try
            {
                // Returns the first matching prop in the list's order, not the nearest; the name
                // only holds when at most one pump is in range.
                Prop[] props = World.GetNearbyProps(pos, range);
                if (props == null) return null;
                foreach (Prop p in props)
                {
                    if (p == null) continue;
                    bool exists = false;
                    try { exists = p.Exists(); } catch { continue; }
                    if (!exists) continue;
                    int modelHash = 0;
                    // If the hash read fails it stays 0, and that matches no pump.
                    try { modelHash = p.Model.Hash; } catch { }
                    for (int i = 0; i < _pumpModelHashes.Length; i++)
                    {
                        if (_pumpModelHashes[i] == modelHash) return p;
                    }
                }
            }
            catch { }
            return null;
        }

        private static Vehicle ResolveTargetVehicle(GTA.Math.Vector3 playerPos)
        {
            try
            {
                if (_lastVehicle != null)
                {
                    bool exists = false;
                    try { exists = _lastVehicle.Exists(); } catch { }
                    if (exists)
                    {
                        // Example: seen at 1000 and now 61000 gives ageMs 60000, below 90000, so
                        // the car is still preferred.
                        int ageMs = Environment.TickCount - _lastVehicleSeenAtMs;
                        if (ageMs < VEHICLE_STALE_MS)
                        {
                            try
                            {
                                float d = _lastVehicle.Position.DistanceTo(playerPos);
                                // Strict less-than: a car at exactly 14m falls through to the
                                // nearby-vehicle scan.
                                if (d < VEHICLE_RANGE) return _lastVehicle;
                            }
                            catch { }
                        }
                    }
                }
                // The scan can pick any vehicle, including NPC or occupied cars within 14m.
                Vehicle[] nearby = World.GetNearbyVehicles(playerPos, VEHICLE_RANGE);
                if (nearby != null && nearby.Length > 0)
                {
                    Vehicle best = null;
                    float bestDist = float.MaxValue;
                    foreach (Vehicle v in nearby)
                    {
                        if (v == null) continue;
                        bool exists = false;
                        try { exists = v.Exists(); } catch { continue; }
                        if (!exists) continue;
                        float d = 999;
                        // If the distance read fails, 999 is used, so that vehicle only wins when
                        // every other read also failed.
                        try { d = v.Position.DistanceTo(playerPos); } catch { }
                        if (d < bestDist) { bestDist = d; best = v; }
                    }
                    return best;
                }
            }
            catch { }
            return null;
        }

        private static void StartPumping(Ped player, Vehicle target, int cost)
        {
            // Set first, so later ticks go to TickPumping even if the animation setup below
            // throws.
            _pumping = true;
            _pumpStartedAtMs = Environment.TickCount;
            _vehicleBeingFueled = target;
            _activeRefuelCost = cost;
            try { OtbCrashTrail.Log("GasPump.start", "veh=" + (target != null ? target.DisplayName : "?")); } catch { }
            try { UI.Notify("~y~Pumping gas...~s~"); } catch { }

            bool inVeh = false;
            try { inVeh = player.IsInVehicle(); } catch { }
            if (!inVeh)
            {
                try
                {
                    // Waits in 10ms steps for at most 200ms; after that the refuel goes on with no
                    // animation.
                    Function.Call(Hash.REQUEST_ANIM_DICT, FALLBACK_DICT);
                    int wait = 0;
                    bool dictReady = false;
                    while (wait < 200)
                    {
                        try { dictReady = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, FALLBACK_DICT); } catch { }
                        if (dictReady) break;
                        // Script.Wait gives control back to the game so the animation dictionary
                        // can load; this blocks the rest of this tick.
                        try { Script.Wait(10); } catch { }
                        wait += 10;
                    }
                    if (dictReady)
                    {
                        // Plays for PUMP_DURATION_MS with flag 49; the animation is later cleared
                        // by clip name when the refuel completes.
                        Function.Call(Hash.TASK_PLAY_ANIM,
                            player, FALLBACK_DICT, FALLBACK_CLIP,
                            4.0f, -1.0f, PUMP_DURATION_MS, 49, 0.0f,
                            false, false, false);
                    }
                }
                catch { }
            }
        }

        private static void TickPumping(Ped player)
        {
            // Uses the same TickCount subtraction as the staleness check, so it is safe across the
            // wraparound.
            int elapsed = Environment.TickCount - _pumpStartedAtMs;
            if (elapsed < PUMP_DURATION_MS)
            {
                try { ShowHelp("~b~Refueling...~s~"); } catch { }
                return;
            }

            try
            {
                // Sanity gate — confirm the vehicle being fueled still exists
                // and fill the saved _vehicleBeingFueled, not whatever car
                // the player happens to be standing next to now.
                if (_vehicleBeingFueled != null)
                {
                    bool exists = false;
                    try { exists = _vehicleBeingFueled.Exists(); } catch { }
                    if (exists)
                    {
                        try { _vehicleBeingFueled.FuelLevel = 100f; } catch { }
                        // Keep OtbFuel's own tracking in step with the tank.
                        try { OtbFuel.SetVehicleFuel(_vehicleBeingFueled, 100); } catch { }
                    }
                }
                // Charged even if the vehicle has vanished; the balance is clamped at 0, never
                // negative.
                try { Game.Player.Money = Math.Max(0, Game.Player.Money - _activeRefuelCost); } catch { }

                // Cleared even for in-vehicle refuels, where no animation was started.
                try { player.Task.ClearAnimation(FALLBACK_DICT, FALLBACK_CLIP); } catch { }
                try { UI.Notify("~g~Tank full.~s~ ~r~-$" + _activeRefuelCost + "~s~"); } catch { }
                try { OtbCrashTrail.Log("GasPump.complete", "fuel=100 cost=" + _activeRefuelCost); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("GasPump.complete.ex", ex.Message); } catch { }
            }
            finally
            {
                // The finally block always clears the pumping state, so an exception cannot leave
                // the player locked in "Refueling...".
                _pumping = false;
                _vehicleBeingFueled = null;
            }
        }

        private static void CancelPumping(Ped player)
        {
            try { player.Task.ClearAnimation(FALLBACK_DICT, FALLBACK_CLIP); } catch { }
            _pumping = false;
            _vehicleBeingFueled = null;
            try { OtbCrashTrail.Log("GasPump.cancel", "re-entered vehicle"); } catch { }
        }

        private const string FALLBACK_DICT = "amb@world_human_stand_impatient@male@no_sign";
        private const string FALLBACK_CLIP = "idle_a";
    }
}
