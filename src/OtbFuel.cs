using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Drawing;
using System.Windows.Forms;

namespace RaldaLia
{
    internal static class OtbFuel
    {
        // --- Public API ----------------------------------------------------

        public static bool Enabled = true;
        public static bool HudEnabled = true;
        /// <summary>When on (default), a trainer / native repair always sets the tank to 100%,
        /// even if OTB no longer thinks the car is tracked (handle reuse, teleport, cold cache).
        /// Off = repairs leave the tank untouched.</summary>
        public static bool RefillOnRepair = true;
        public static float CurrentFuel
        {
            get
            {
                try
                {
                    // Returns -1 when the player is on foot or an error occurs. Callers must treat
                    // a negative value as no reading.
                    Vehicle veh = LSL.player?.Character?.CurrentVehicle;
                    if (veh == null) return -1f;
                    return GetOrCreateFuel(veh);
                }
                catch { return -1f; }
            }
        }

        // --- Internal state ------------------------------------------------

        private const float BASE_DRAIN_RATE = 0.012f; // % per second at standstill (idle)
        private const float SPEED_DRAIN_MULT = 0.003f; // extra % per second per m/s
        // Realistic default tank: we generate an initial fuel level per-vehicle when it first
        // appears in OTB. Mix of nearly-empty (found on side of road), half-tank (typical used),
        // and full (just-bought / fresh spawn) so the player can't rely on "always 100%".
        // Refuel mechanic kept at 100 max so all the existing UI / cost math works unchanged.
        private const int REFUEL_DURATION_MS = 4000;
        private const float REFUEL_AMOUNT = 100f;
        private const int FUEL_COST_PER_TANK_BASE = 65; // fallback for unknown model

        private const float HUD_X = 0.85f;
        private const float HUD_Y = 0.92f;

        // GTA V actual gas station coords (mainly LS area + a handful of countryside).
        // Player must be within 25m of any of these to refuel.
        private const float GAS_STATION_RADIUS = 25f;
        // Per-vehicle fuel history keyed by Handle so we can refill / inspect fuel per-car.
        private static readonly Dictionary<int, float> fuelByHandle = new Dictionary<int, float>();
        private static readonly HashSet<int> seenHandles = new HashSet<int>();
        private static readonly Dictionary<int, float> lastEngineHealthByHandle = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> lastBodyHealthByHandle = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> lastPetrolTankHealthByHandle = new Dictionary<int, float>();
        private static bool refueling = false;
        private static int refuelStartedAtMs = 0;
        private static readonly Vector3[] GAS_STATIONS = new Vector3[]
        {
            // Los Santos core
            new Vector3(265.6f, -1261.3f, 29.3f),
            new Vector3(819.7f, -1028.0f, 26.4f),
            new Vector3(1208.9f, -1402.9f, 35.2f),
            new Vector3(1181.4f, -330.8f, 69.3f),
            new Vector3(620.8f, 269.1f, 103.1f),
            new Vector3(2581.5f, 362.0f, 108.5f),
            new Vector3(176.6f, -1562.0f, 29.3f),
            new Vector3(-319.4f, -1471.6f, 30.5f),
            new Vector3(-2554.9f, 2334.4f, 33.1f),
            new Vector3(-1800.3f, 803.6f, 138.6f),
            new Vector3(-1437.6f, -276.7f, 46.2f),
            // Blaine County / Sandy
            new Vector3(49.4f, 2778.8f, 58.0f),
            new Vector3(263.8f, 2606.5f, 44.9f),
            new Vector3(1039.9f, 2671.1f, 39.6f),
            new Vector3(1207.2f, 2660.1f, 37.8f),
            new Vector3(2539.6f, 2594.1f, 37.9f),
            new Vector3(1687.1f, 4929.0f, 42.1f),
            // North
            new Vector3(1701.3f, 6416.0f, 32.8f)
        };

        // Per-VehicleModel drain multipliers. Without these every car felt the same which
        // broke the "buy a Voltic and pray for range" vs "buy a Granger and live at the pump"
        // design surface. The values are tuned so a small car lasts noticeably longer than
        // a big truck — enough variety that price actually matters.
        private static readonly Dictionary<string, float> _modelDrainOverride = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            // Electric / hybrid — efficient
            { "voltic",     0.30f }, { "voltic2",   0.30f }, { "tezeract",  0.25f },
            { "raiden",     0.30f }, { "neon",      0.30f }, { "cyclone",   0.25f },
            { "imorgon",    0.30f }, { "khamelion", 0.35f }, { "surge",     0.50f },
            // Economy hatchbacks — efficient
            { "panto",      0.55f }, { "issi2",     0.60f }, { "issi3",     0.60f },
            { "blista",     0.65f }, { "prairie",   0.65f }, { "asea",      0.70f },
            { "premier",    0.75f }, { "stratum",   0.75f },
            // Sports / supercars — thirsty
            { "adder",      1.55f }, { "zentorno",  1.50f }, { "entityxf",  1.45f },
            { "infernus",   1.50f }, { "cheetah",   1.45f }, { "vacca",     1.40f },
            { "turismor",   1.45f }, { "t20",       1.55f }, { "osiris",    1.40f },
            { "fmj",        1.50f }, { "xa21",      1.45f }, { "nero",      1.50f },
            { "nero2",      1.50f }, { "reaper",    1.45f }, { "vagner",    1.55f },
            { "deveste",    1.65f }, { "krieger",   1.45f }, { "emerus",    1.50f },
            { "dominator",  1.35f },
            // Muscle / coupes
            { "buffalo",    1.20f }, { "buffalo2",  1.30f }, { "buffalo3",  1.30f },
            { "gauntlet",   1.30f }, { "stallion",  1.25f }, { "phoenix",   1.30f },
            { "ruiner",     1.30f }, { "vigero",    1.25f }, { "voodoo",    1.20f },
            { "granger",    1.50f }, { "patriot",   1.50f }, { "dubsta",    1.45f },
            { "huntley",    1.30f }, { "baller",    1.30f }, { "cavalcade", 1.35f },
            { "landstalker",1.30f }, { "rocoto",    1.30f }, { "radi",      1.35f },
            { "seminole",   1.30f },
            // Off-road / trucks (heavy throttle)
            { "monster",    1.80f }, { "sandking",  1.50f }, { "sandking2", 1.50f },
            { "bison",      1.40f }, { "bobcatxl",  1.35f }, { "rebel",     1.30f },
            { "hauler",     1.70f }, { "phantom",   1.70f }, { "packer",    1.60f },
            { "biff",       1.55f }, { "mule",      1.40f }, { "pounder",   1.55f }
        };

        // Full-tank fuel cost per model so a Voltic doesn't fill for the same
        // price as a big rig. Value = price to fill 0→100%.
        private static readonly Dictionary<string, int> _modelFullTankCost = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            // Electric — nearly nothing
            { "voltic",     18 }, { "voltic2",   18 }, { "tezeract",  25 },
            { "raiden",     18 }, { "neon",      20 }, { "cyclone",   25 },
            { "imorgon",    20 }, { "khamelion", 22 }, { "surge",     25 },
            // Economy hatchbacks
            { "panto",      25 }, { "issi2",     28 }, { "issi3",     28 },
            { "blista",     30 }, { "prairie",   32 }, { "asea",      38 },
            { "premier",    42 }, { "stratum",   42 }, { "ingot",     40 },
            { "primo",      42 }, { "warrener",  40 },
            // Muscle coupes
            { "dominator",  70 }, { "buffalo",   65 }, { "buffalo2",  70 },
            { "buffalo3",   70 }, { "gauntlet",  70 }, { "stallion",  65 },
            { "phoenix",    65 }, { "ruiner",    62 }, { "vigero",    60 },
            { "voodoo",     60 }, { "tampa",     65 },
            // Sports / super
            { "adder",     110 }, { "zentorno",  100 }, { "entityxf",  95 },
            { "infernus",   95 }, { "cheetah",   95 }, { "vacca",     90 },
            { "turismor",   95 }, { "t20",       110 }, { "osiris",   90 },
            { "fmj",       100 }, { "xa21",      95 }, { "nero",     100 },
            { "nero2",     100 }, { "reaper",    95 }, { "vagner",   105 },
            { "deveste",   130 }, { "krieger",  100 }, { "emerus",   105 },
            // Pickups / SUVs
            { "granger",    95 }, { "patriot",  100 }, { "dubsta",    90 },
            { "huntley",    80 }, { "baller",    85 }, { "cavalcade", 90 },
            { "landstalker",85 }, { "rocoto",    85 }, { "radi",      90 },
            { "seminole",   85 },
            // Trucking / heavy
            { "monster",   130 }, { "sandking", 100 }, { "sandking2",100 },
            { "bison",      85 }, { "bobcatxl",  80 }, { "rebel",     80 },
            { "hauler",    260 }, { "phantom",  260 }, { "packer",  220 },
            { "biff",      200 }, { "mule",    130 }, { "pounder" , 220 }
        };

        // Notify cooldown: gate the next "near gas station" notification
        // so the tick loop doesn't spam the banner every frame.
        private static int lastNearStationNotifyAt = 0;

        // --- Cached HUD colours. ---
        private static readonly Color BAR_BG = Color.FromArgb(200, 12, 16, 24);
        private static readonly Color BAR_HAIR = Color.FromArgb(255, 32, 38, 52);
        private static readonly Color BAR_FILL_OK = Color.FromArgb(255, 31, 224, 168);
        private static readonly Color BAR_FILL_LOW = Color.FromArgb(255, 255, 188, 60);
        private static readonly Color BAR_FILL_CRIT = Color.FromArgb(255, 255, 74, 92);
        private static readonly Color BAR_FG = Color.FromArgb(255, 245, 247, 252);

        private const int BAR_W = 200;
        private const int BAR_H = 18;
        private const int BAR_ANCHOR_X = 1620;
        private const int BAR_ANCHOR_Y = 1010;

        // --- Implementation ------------------------------------------------

        private static float ClampFuel(float f)
        {
            // NaN or infinity becomes a full tank, so a corrupt value never leaves a car stranded.
            if (float.IsNaN(f) || float.IsInfinity(f)) return REFUEL_AMOUNT;
            return Math.Max(0f, Math.Min(REFUEL_AMOUNT, f));
        }

        private static float GetOrCreateFuel(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return REFUEL_AMOUNT;
                // Bicycles are never added to the dictionary and always report full.
                if (IsBicycle(veh)) return REFUEL_AMOUNT; // bikes don't use fuel
                int handle = veh.Handle;
                if (fuelByHandle.TryGetValue(handle, out float existing))
                {
                    // A stored value is clamped again and pushed back to the native level on every
                    // read, so values out of range or changed outside OTB settle here.
                    float normalized = ClampFuel(existing);
                    fuelByHandle[handle] = normalized;
                    seenHandles.Add(handle);
                    try { veh.FuelLevel = normalized; } catch { }
                    return normalized;
                }

                // First time OTB has touched this vehicle. Generate a realistic initial
                // fuel level (nearly empty / half / full) instead of defaulting to 100%.
                // Decay continues from the initial level via the existing drain code path.
                float initialFuel = GenerateInitialFuelForVehicle(veh, handle);
                fuelByHandle[handle] = initialFuel;
                seenHandles.Add(handle);
                try { veh.FuelLevel = initialFuel; } catch { }
                try { OtbCrashTrail.Log("Fuel.initialized", $"h={handle} model={veh.DisplayName ?? "?"} fuel={(int)initialFuel}"); } catch { }
                return initialFuel;
            }
            catch { return REFUEL_AMOUNT; }
        }

        // Realistic-fuel initializer. Stochastic per-vehicle spawn:
        //   5% → nearly empty (4-12%)  — driving gamble
        //   20% → low (12-35%)          — careful needed
        //   60% → medium (35-82%)       — basic OTB ride
        //   15% → high (82-97%)         — well-maintained
        // The seed mixes the tick count with the handle, model and position.
        // Cars otherwise still drain via the existing model_drain_override path — this just
        // sets the starting point so the player feels real pressure from the first 30 seconds.
        private static float GenerateInitialFuelForVehicle(Vehicle veh, int handle)
        {
            try
            {
                // The seed mixes tick count, handle, model hash and position scaled by 10. Two
                // cars spawned in the same tick still get different rolls.
                int seed = Environment.TickCount ^ (handle * 397);
                try { seed ^= veh.Model.Hash; } catch { }
                try { Vector3 p = veh.Position; seed ^= (int)(p.X * 10f) * 73856093; seed ^= (int)(p.Y * 10f) * 19349663; seed ^= (int)(p.Z * 10f) * 83492791; } catch { }

                var rng = new System.Random(seed);
                double r = rng.NextDouble();
                float lo, hi;
                // The thresholds are cumulative: 0.05, 0.25 and 0.85 give 5%, 20%, 60% and 15%
                // bands.
                if (r < 0.05) { lo = 4f; hi = 12f; }       // nearly empty
                else if (r < 0.25) { lo = 12f; hi = 35f; } // low
                else if (r < 0.85) { lo = 35f; hi = 82f; } // normal OTB ride
                else { lo = 82f; hi = 97f; }               // well-maintained

                // Air / emergency / military classes get a slightly richer roll so police cruisers
                // and ambulances don't all start at 12% on a fresh spawn.
                int vclass = -1;
                try { vclass = Function.Call<int>(Hash.GET_VEHICLE_CLASS, veh); } catch { }
                // Max keeps an upper-band roll intact while lifting lower ones. Example: a low
                // roll of 12–35 becomes 45–88 for these classes.
                if (vclass == 15 /* heli */ || vclass == 16 /* plane */ || vclass == 18 /* emergency */ || vclass == 19 /* military */)
                {
                    // Emergency / heavy
                    lo = Math.Max(lo, 45f);
                    hi = Math.Max(hi, 88f);
                }
                else if (vclass == 10 /* industrial */ || vclass == 11 /* utility */ || vclass == 20 /* big rigs */)
                {
                    // Trucking — never starts nearly empty
                    lo = Math.Max(lo, 20f);
                }

                // The level is rounded to one decimal and clamped. Example: lo 35, hi 82 and a
                // draw of 0.5 give 58.5.
                float fuel = lo + (float)rng.NextDouble() * (hi - lo);
                return ClampFuel((float)Math.Round(fuel, 1));
            }
            catch
            {
                // Used only if something inside the roll throws.
                return 55f; // safe generic fallback
            }
        }

        /// <summary>
        /// Sets OTB's tank model for this vehicle (percent 0–100), clears the GTA undriveable flag, and
        /// updates the vanilla petrol tank to match. Used when the player buys an OTB tablet
        /// bundle, starter pack, or refuel — not from generic pumps (see <see cref="HandleRefuel"/>).
        /// </summary>
        public static void SetVehicleFuel(Vehicle veh, float pct)
        {
            try
            {
                if (veh == null || !veh.Exists()) return;
                int handle = veh.Handle;
                // Values outside the range are clamped. NaN here is not turned into 100 as it is
                // in ClampFuel.
                float clamped = Math.Max(0f, Math.Min(REFUEL_AMOUNT, pct));
                fuelByHandle[handle] = clamped;
                seenHandles.Add(handle);
                // Undriveable is cleared first, so a car stalled at zero can start again once fuel
                // is set.
                try { Function.Call(Hash.SET_VEHICLE_UNDRIVEABLE, veh, false); } catch { }
                try { veh.FuelLevel = clamped; } catch { }
            }
            catch { }
        }

        private static float ReadNativeFuel(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return -1f;
                return ClampFuel(veh.FuelLevel);
            }
            catch { return -1f; }
        }

        private static float ReadPetrolTankHealth(Vehicle veh)
        {
            try
            {
                // If the native call fails, the tank is treated as healthy (1000) so it never
                // counts as damaged.
                return Function.Call<float>(Hash.GET_VEHICLE_PETROL_TANK_HEALTH, veh);
            }
            catch { return 1000f; }
        }

        /// <summary>
        /// Counters mods/trainers that refill fuel on engine/body repair without going through OTB.
        /// Tracks engine, chassis, and tank health from the previous OTB tick rather than whether GTA
        /// briefly reports fuel already full, because some repair scripts restore damage first.
        /// </summary>
        private static bool ApplyTrainerRepairFuelRefresh(Vehicle veh, int handle, bool wasTracked,
            float nativeFuelBeforeOtb, ref float fuel)
        {
            float engine = 1000f;
            float body = 1000f;
            float petrolTank = 1000f;
            bool notify = false;
            string reason = "";
            try
            {
                if (!RefillOnRepair || veh == null || !veh.Exists()) return false;

                try { engine = veh.EngineHealth; } catch { }
                try { body = veh.BodyHealth; } catch { }
                petrolTank = ReadPetrolTankHealth(veh);

                // 995 of 1000 counts as fully healthy, to allow for small float differences after
                // a repair.
                bool healthyNow = engine >= 995f && body >= 995f && petrolTank >= 995f;
                bool trainerInvincibility = false;
                try { trainerInvincibility = veh.IsInvincible; } catch { }
                bool autoHeal = false;
                try { autoHeal = !Function.Call<bool>(Hash.GET_ENTITY_CAN_BE_DAMAGED, veh); } catch { }

                // Refill is considered only when the tank is below 99.9 and the car is fully
                // healthy right now. A damaged or already full car never triggers it.
                if (fuel < 99.9f && healthyNow)
                {
                    if (trainerInvincibility)
                    {
                        // Do not notify just because GTA thinks the tank is full:
                        // Invincible Vehicle repeatedly sets FuelLevel=100 while this car is empty.
                        notify = true;
                        reason = "invincible";
                    }
                    else
                    if (wasTracked && nativeFuelBeforeOtb >= 99f && nativeFuelBeforeOtb > fuel + 0.75f)
                    {
                        // Existing OTB tank was low, but vanilla says a repair/service script changed it:
                        notify = true;
                        reason = "native-full";
                    }
                    else
                    if (lastEngineHealthByHandle.TryGetValue(handle, out float prevEngine) &&
                        lastBodyHealthByHandle.TryGetValue(handle, out float prevBody))
                    {
                        float prevTank = 1000f;
                        try { lastPetrolTankHealthByHandle.TryGetValue(handle, out prevTank); } catch { }

                        // A refill counts as a repair only when the previous tick showed damage
                        // and some health value rose by at least 2 this tick.
                        bool cameFromDamagedState = prevEngine < 995f || prevBody < 995f || prevTank < 995f;
                        bool improved = (engine - prevEngine) >= 2f || (body - prevBody) >= 2f || (petrolTank - prevTank) >= 2f;

                        if (cameFromDamagedState && improved)
                        {
                            notify = true;
                            reason = "repair";
                        }
                        else
                        if (wasTracked && autoHeal)
                        {
                            notify = true;
                            reason = "auto-heal";
                        }
                    }
                }

                if (notify)
                {
                    fuel = REFUEL_AMOUNT;
                    fuelByHandle[handle] = REFUEL_AMOUNT;
                    try { veh.FuelLevel = REFUEL_AMOUNT; } catch { }
                    try { Function.Call(Hash.SET_VEHICLE_UNDRIVEABLE, veh, false); } catch { }
                    try { OtbCrashTrail.Log("Fuel.trainer_refill", $"h={handle} reason={reason}"); } catch { }
                }
            }
            catch { }
            finally
            {
                try { lastEngineHealthByHandle[handle] = engine; } catch { }
                try { lastBodyHealthByHandle[handle] = body; } catch { }
                try { lastPetrolTankHealthByHandle[handle] = petrolTank; } catch { }
            }

            return notify;
        }

        private static float GetModelDrainMultiplier(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return 1f;
                string display = veh.DisplayName ?? "";
                if (string.IsNullOrEmpty(display)) return 1f;
                // The lookup ignores case already. The lowercase retry matters only if the
                // comparer changes.
                if (_modelDrainOverride.TryGetValue(display, out float mult)) return mult;
                if (_modelDrainOverride.TryGetValue(display.ToLowerInvariant(), out mult)) return mult;
                return 1f;
            }
            catch { return 1f; }
        }

        public static bool IsBicycle(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return false;
                int vclass = -1;
                try { vclass = Function.Call<int>(Hash.GET_VEHICLE_CLASS, veh); } catch { }
                // Class 13 is bicycles, the same number GetFullTankCost prices at zero.
                return vclass == 13;
            }
            catch { return false; }
        }

        /// <summary>
        /// Calculate the cost to refuel a vehicle based on its missing fuel percentage.
        /// Uses the model's full-tank price and scales by how empty the tank is.
        /// A mostly-full tank costs a small top-up fee (e.g. $5),
        /// an empty/critical tank costs the full tank price.
        /// </summary>
        public static int GetRefuelCost(Vehicle veh)
        {
            try
            {
                // A missing vehicle is quoted a flat $40.
                if (veh == null || !veh.Exists()) return 40;
                if (IsBicycle(veh)) return 0; // bikes are free
                int fullTankCost = GetFullTankCost(veh);
                float currentFuel = GetOrCreateFuel(veh);
                float missing = Math.Max(0f, REFUEL_AMOUNT - currentFuel);
                // Top-up minimum: $5 if at least 1% missing
                if (missing < 1f) return 0;
                int cost = (int)Math.Ceiling(fullTankCost * (missing / REFUEL_AMOUNT));
                // The $5 floor applies only once 1% or more is missing.
                return Math.Max(5, cost);
            }
            catch { return 40; }
        }

        private static float GetCachedFuel(int handle)
        {
            try
            {
                return fuelByHandle.TryGetValue(handle, out float f) ? f : REFUEL_AMOUNT;
            }
            catch { return REFUEL_AMOUNT; }
        }

        private static int GetFullTankCost(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return 50;
                string display = veh.DisplayName ?? "";
                // Check model-specific cost first
                if (!string.IsNullOrEmpty(display))
                {
                    if (_modelFullTankCost.TryGetValue(display, out int cost)) return cost;
                    if (_modelFullTankCost.TryGetValue(display.ToLowerInvariant(), out cost)) return cost;
                }
                // Unknown models fall back to a class-based price
                int vclass = 0;
                try { vclass = Function.Call<int>(Hash.GET_VEHICLE_CLASS, veh); } catch { }
                // Unlisted models fall back to a price by vehicle class. An unknown class or a
                // failed call costs 50, or 35 if the class call itself throws.
                switch (vclass)
                {
                    case 0:  return 35;  // compacts
                    case 1:  return 45;  // sedans
                    case 2:  return 80;  // SUVs
                    case 3:  return 60;  // coupes
                    case 4:  return 75;  // muscle
                    case 5:  return 70;  // sports classics
                    case 6:  return 80;  // sport
                    case 7:  return 95;  // super
                    case 8:  return 20;  // motorcycles — minimal fee
                    case 9:  return 75;  // off-road
                    case 10: return 90;  // industrial
                    case 11: return 90;  // utility
                    case 12: return 75;  // vans
                    case 13: return 0;   // bicycles — free
                    case 14: return 90;  // boats — higher price for sea fuel
                    case 15: return 500; // helicopters — high cost
                    case 16: return 600; // planes
                    case 17: return 50;  // service
                    case 18: return 60;  // emergency
                    case 19: return 110; // military
                    case 20: return 220; // commercial/big rigs
                    case 21: return 80;  // trains
                    default: return 50;
                }
            }
            catch { return 50; }
        }

        public static void Tick()
        {
            if (!Enabled) return;
            try
            {
                Ped ped = LSL.player?.Character;
                if (ped == null) return;
                Vehicle veh = null;
                try { if (ped.IsInVehicle()) veh = ped.CurrentVehicle; } catch { }
                if (veh == null || !veh.Exists())
                {
                    refueling = false;
                    return;
                }
                // Bicycles don't use fuel — skip simulation and HUD
                if (IsBicycle(veh)) { refueling = false; return; }
                int handle = veh.Handle;
                // wasTracked must be read before GetOrCreateFuel, which adds the handle. Otherwise
                // every vehicle would look already tracked to the repair check.
                bool wasTracked = fuelByHandle.ContainsKey(handle);
                // The native level is read before OTB writes its own value back. That lets the
                // repair check see a tank that another script filled to 100.
                float nativeFuelBeforeOtb = ReadNativeFuel(veh);
                float fuel = GetOrCreateFuel(veh);

                // HandleRefuel runs before the tracked value and native level are written, so pump
                // progress made this tick is what gets stored.
                HandleRefuel(veh, ref fuel);
                // Clamp in case refuel path moved it above 100
                fuel = ClampFuel(fuel);
                // The value is written back every tick so the native FuelLevel keeps following OTB
                // even when other scripts change it.
                fuelByHandle[handle] = fuel;
                try { veh.FuelLevel = fuel; } catch { }

                // Drain runs only when no repair refill happened this tick, so a refilled tank is
                // not reduced in the same frame it was set to 100.
                if (!ApplyTrainerRepairFuelRefresh(veh, handle, wasTracked, nativeFuelBeforeOtb, ref fuel))
                    if (Function.Call<bool>(Hash.IS_VEHICLE_ENGINE_RUNNING, veh))
                    {
                        float speed = veh.Speed;
                        float drain = BASE_DRAIN_RATE + speed * SPEED_DRAIN_MULT;
                        int vclass = Function.Call<int>(Hash.GET_VEHICLE_CLASS, veh);
                        switch (vclass)
                        {
                            case 8: drain *= 0.55f; break; // bikes efficient
                            case 13: drain *= 0.40f; break; // bicycles very efficient
                            case 14: drain *= 0.85f; break; // boats moderate
                            case 15: case 16: drain *= 2.0f; break; // air vehicles extreme
                            case 11: drain *= 1.4f; break; // utility
                            case 19: drain *= 1.6f; break; // military
                        }

                        drain *= GetModelDrainMultiplier(veh);

                        try
                        {
                            float rpm = veh.CurrentRPM;
                            // RPM scales drain from 1× at zero up to 1.6× at an rpm reading of 1.
                            // A failed read leaves drain without the rpm factor.
                            drain *= 1f + 0.6f * rpm;
                        }
                        catch { }

                        // Tick is assumed to run about 30 times a second, so drain is a per-second
                        // rate divided by 30. Example: at 20 m/s, drain = 0.012 + 20 × 0.003 =
                        // 0.072 %/s, or 0.0024% per tick before class, model and rpm factors.
                        fuel -= drain / 30f;
                        if (fuel < 0) fuel = 0;
                        fuelByHandle[handle] = fuel;
                        try { veh.FuelLevel = fuel; } catch { }

                        // At zero the engine is forced off and the car marked undriveable. Only a
                        // refuel, SetVehicleFuel or a repair refill clears that flag.
                        if (fuel <= 0f)
                        {
                            try
                            {
                                Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, false, true, true);
                                Function.Call(Hash.SET_VEHICLE_UNDRIVEABLE, veh, true);
                            }
                            catch { }
                            // GameTime / 3000 % 2 is zero for alternate 3-second windows. The
                            // banner is sent every tick inside those windows, not once per window.
                            if (Game.GameTime / 3000 % 2 == 0) UI.Notify("~r~OUT OF FUEL~s~ — push it to a gas station");
                        }
                    }
                // The HUD is drawn with the final value for this tick, after refuel, repair refill
                // and drain.
                if (HudEnabled) RenderFuelHud(fuel);
            }
            catch { }
        }

        private static void HandleRefuel(Vehicle veh, ref float fuel)
        {
            try
            {
                Vector3 vPos = veh.Position;
                float nearest = 9999f;
                // Pick nearest by 3D distance to any known station.
                foreach (Vector3 st in GAS_STATIONS)
                {
                    float d = vPos.DistanceTo(st);
                    if (d < nearest) nearest = d;
                }
                bool atStation = nearest < GAS_STATION_RADIUS;
                float speed = veh.Speed;
                // The pump prompt and keys only work when the car is within 25 m, below 2 m/s and
                // under 99%.
                if (atStation && speed < 2.0f && fuel < 99.0f)
                {
                    // Gentle "you're at a station" nudge every 4s so players who park there
                    // and forget about it still know how to start.
                    if (Game.GameTime - lastNearStationNotifyAt > 4000 && !refueling)
                    {
                        lastNearStationNotifyAt = Game.GameTime;
                        int priceM = ComputeRefuelCostForVehicle(veh, fuel);
                        UI.Notify("~b~Gas station~s~ — press ~y~E~s~ to refuel ($" + priceM + ")  /  hold ~y~Y~s~ as backup");
                    }
                    bool eKey = false;
                    try { eKey = Game.IsKeyPressed(Keys.E); } catch { }
                    bool yKey = false;
                    try { yKey = Game.IsKeyPressed(Keys.Y); } catch { }
                    if (eKey || yKey)
                    {
                        // Payment is taken once, on the first key-down. Holding the key while
                        // refueling does not charge again.
                        if (!refueling)
                        {
                            int cost = ComputeRefuelCostForVehicle(veh, fuel);
                            int cash = Game.Player.Money;
                            if (cash >= cost)
                            {
                                Game.Player.Money = cash - cost;
                                refueling = true;
                                refuelStartedAtMs = Game.GameTime;
                                UI.Notify("~g~Refueling…~s~ -$" + cost);
                            }
                            else
                            {
                                UI.Notify("~r~Not enough cash~s~ — need $" + cost);
                            }
                        }
                    }
                }
                else if (nearest < 60f && nearest >= GAS_STATION_RADIUS && Game.GameTime - lastNearStationNotifyAt > 10000)
                {
                    // Player is near a station but not close enough for the pump — quieter nudge
                    lastNearStationNotifyAt = Game.GameTime;
                    int distM = (int)nearest;
                    UI.Notify("~y~Gas pump ~s~" + distM + "m away — pull closer.");
                }
                // Refueling keeps going after the car leaves the station, and stops only when the
                // player has no vehicle or is on a bicycle.
                if (refueling)
                {
                    int elapsed = Game.GameTime - refuelStartedAtMs;
                    if (elapsed >= REFUEL_DURATION_MS)
                    {
                        // After 4 s the tank is set to full whatever the progress was, and the
                        // engine is started again.
                        fuel = REFUEL_AMOUNT;
                        refueling = false;
                        try { Function.Call(Hash.SET_VEHICLE_UNDRIVEABLE, veh, false); Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, true, true, true); } catch { }
                        UI.Notify("~g~Tank full~s~");
                    }
                    else
                    {
                        // While filling, fuel rises by pct × 0.5 per tick. Example: at 2000 ms
                        // that is 0.25 per tick, and the full tank arrives at the 4000 ms mark.
                        float pct = elapsed / (float)REFUEL_DURATION_MS;
                        fuel = Math.Min(REFUEL_AMOUNT, fuel + pct * 0.5f);
                    }
                }
            }
            catch { }
        }

        private static int ComputeRefuelCost(float currentFuel)
        {
            float missing = Math.Max(0f, REFUEL_AMOUNT - currentFuel);
            // The fallback uses the $65 base with truncation and a $5 floor, unlike the per-model
            // path, which rounds up and gives 0 when under 1% is missing.
            return Math.Max(5, (int)(FUEL_COST_PER_TANK_BASE * (missing / REFUEL_AMOUNT)));
        }

        private static int ComputeRefuelCostForVehicle(Vehicle veh, float currentFuel)
        {
            try
            {
                if (veh == null) return ComputeRefuelCost(currentFuel);
                int fullTankCost = GetFullTankCost(veh);
                float missing = Math.Max(0f, REFUEL_AMOUNT - currentFuel);
                // Matches GetRefuelCost, so the amount quoted in the banner equals the amount
                // charged.
                if (missing < 1f) return 0;
                return Math.Max(5, (int)Math.Ceiling(fullTankCost * (missing / REFUEL_AMOUNT)));
            }
            catch { return ComputeRefuelCost(currentFuel); }
        }

        private static void RenderFuelHud(float fuel)
        {
            // Compact card with fuel bar and a "FUEL nn%" label
            // on the right side of the screen.
            try
            {
                // Background container — dark slate.
                DrawFuelRect(BAR_ANCHOR_X, BAR_ANCHOR_Y, BAR_W, BAR_H, BAR_BG);
                // Fill bar — tinted by fuel level.
                Color fillColor = fuel > 50f ? BAR_FILL_OK : (fuel > 20f ? BAR_FILL_LOW : BAR_FILL_CRIT);
                // The fill is inset 2 px on each side, so a full tank is 196 px wide. Example: 37%
                // gives 72 px.
                int fillW = (int)((BAR_W - 4) * Math.Max(0f, fuel) / REFUEL_AMOUNT);
                DrawFuelRect(BAR_ANCHOR_X + 2, BAR_ANCHOR_Y + 2, fillW, BAR_H - 4, fillColor);
                // Label centred above the bar.
                DrawFuelText("FUEL " + ((int)fuel) + "%", BAR_ANCHOR_X + BAR_W / 2, BAR_ANCHOR_Y - 22, 0.32f, BAR_FG);
            }
            catch { }
        }

        private static void DrawFuelRect(int x, int y, int w, int h, Color c)
        {
            try { OtbUiSprites.FillRect(x, y, w, h, c); } catch { }
        }

        // Refuel from the ActionsMenu: same gate as the pump key (must be in a vehicle,
        // must be near a station, must have enough cash) through a discoverable path.
        public static void RequestRefuelFromAction()
        {
            try
            {
                Ped ped = LSL.player?.Character;
                if (ped == null) return;
                if (!ped.IsInVehicle())
                {
                    UI.Notify("~y~Get in the car first~s~");
                    return;
                }
                Vehicle veh = ped.CurrentVehicle;
                if (veh == null) return;
                float fuel = GetOrCreateFuel(veh);
                Vector3 vPos = veh.Position;
                float nearest = 9999f;
                foreach (Vector3 g in GAS_STATIONS)
                {
                    float d = vPos.DistanceTo(g);
                    if (d < nearest) nearest = d;
                }
                // A car exactly 25 m away passes here but fails the strict pump check in
                // HandleRefuel.
                if (nearest > GAS_STATION_RADIUS)
                {
                    UI.Notify("~y~Drive to a gas station first~s~");
                    return;
                }
                int cost = ComputeRefuelCostForVehicle(veh, fuel);
                int cash = Game.Player.Money;
                if (cash < cost)
                {
                    UI.Notify("~r~Not enough cash~s~ — need $" + cost);
                    return;
                }
                Game.Player.Money = cash - cost;
                // This starts the same fill timer as the pump. Tick finishes the fill only while
                // the player stays in a vehicle.
                refueling = true;
                refuelStartedAtMs = Game.GameTime;
                UI.Notify("~g~Refueling…~s~ -$" + cost);
            }
            catch { }
        }

        // Native 2D text, centred — font 4 for clarity against the fuel card.
        private static void DrawFuelText(string s, int x, int y, float scale, Color c)
        {
            if (string.IsNullOrEmpty(s)) return;
            try
            {
                float lx = OtbUiSprites.NormX(x);
                float ly = OtbUiSprites.NormY(y);
                Function.Call(Hash.SET_TEXT_FONT, 4);
                float scaled = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, 0f, scaled);
                Function.Call(Hash.SET_TEXT_COLOUR, c.R, c.G, c.B, c.A);
                Function.Call(Hash.SET_TEXT_DROP_SHADOW);
                Function.Call(Hash.SET_TEXT_JUSTIFICATION, 0);
                Function.Call(Hash.SET_TEXT_CENTRE, true);
                // STRING with a player-name substring prints arbitrary text through the native
                // text path.
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, lx, ly);
            }
            catch { }
        }
    }
}
