/*
 * Runs a premium-only drug production system. Owned labs add grams to a per-facility buffer on a
 * game-time schedule, random raids can seize that buffer, and a context-key prompt at each lab
 * opens a NativeUI menu that moves stock into the player's carry inventory or the stash vehicle.
 * Tick drives everything and is called every frame: it pumps the collect menu, limits production,
 * raids and prop housekeeping to once per game-second, and routes the interact key to door
 * teleports, the pending dealer order or the collect menu. Static specs in Catalog are overridden
 * by LoadFromIni, while mutable state in stateByKey round-trips through Save and Load as XML. A
 * separate two-step flow stages a dealer order at a lab: the first press there pays the bill and
 * the second hands the drugs over.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;
using NativeUI;
using Control = GTA.Control;

namespace RaldaLia
{
    /// <summary>
    /// Self-contained premium drug-production subsystem. Buy a lab, a 24/7
    /// ticker drips product into the facility's own inventory buffer, and at
    /// the facility an interact prompt opens a small bulk-pickup menu that
    /// moves the buffer into the player's pockets/gym bag or the stash
    /// vehicle. While the lab has product in its buffer there's a periodic
    /// chance for a DEA raid that seizes the stock if you don't get there in
    /// time. Paid supplier orders can also be staged for pickup at a lab.
    /// </summary>
    internal static class PremiumProduction
    {
        /// <summary>
        /// One facility per drug family, plus a flexible lab for the rest.
        /// </summary>
        public sealed class FacilitySpec
        {
            public string Key;                 // stable id, e.g. "MethLab"
            public string DisplayName;         // "Meth Lab"
            /// <summary>
            /// For dedicated labs this is the only drug produced and the key stock is reported
            /// under in StockSnapshot. It is also checked with LSL.IsDrugEnabledByIni, so disabling
            /// that drug in the ini halts the lab's production.
            /// </summary>
            public string DrugKey;             // DrugInfo.Key — "Meth", "Weed", "Cocaine"
            /// <summary>
            /// Operational point. The pickup marker, collect prompt, raid-disrupt radius, dealer
            /// handover, prop spawning and prop sweep all measure distance from here. For labs with
            /// an entrance this point is inside the interior, reached through the door teleport.
            /// </summary>
            public Vector3 Location;
            // Real doors require an inside/outside teleport pair. Entries
            // without one leave HasEntranceLocation false and use Location as
            // the only spot.
            public bool HasEntranceLocation;
            /// <summary>
            /// Outside door point. RouteLocation uses it as the target for waypoints and blips, and
            /// the exit teleport and the fallback after a failed entry put the player here.
            /// </summary>
            public Vector3 EntranceLocation;
            public bool HasInteriorEntryLocation;
            /// <summary>
            /// Where the enter teleport lands. When HasInteriorEntryLocation is false,
            /// HandleEntranceCursor uses Location for both the landing and the exit cursor.
            /// </summary>
            public Vector3 InteriorEntryLocation;
            // IPLs the interior lives in. Requested when the player enters,
            // released again when they leave.
            public string[] InteriorIpls;
            public int BuyCost;                // upfront purchase price
            public int ProductionGramsPerTick; // g added to the buffer each tick
            /// <summary>
            /// Tick multiplies this by MS_PER_GAME_MIN, so the default 30 gives 60000 ms of game
            /// time between ticks.
            /// </summary>
            public int ProductionTickGameMin;  // game-minutes between ticks
            public int MaxBufferGrams;         // buffer cap
            /// <summary>
            /// Compared with LSL.rnd.NextDouble once per production tick, so 0.04 averages roughly
            /// one raid per 25 ticks while stock is held. A value of 1 or more starts a raid on
            /// every tick that has stock and no active raid.
            /// </summary>
            public float RaidChancePerTick;    // chance one raid starts per production tick when buffer > 0
            /// <summary>
            /// When true, the lab keeps per-drug grams in FacilityState.StockByDrug and rotates
            /// among eligible drugs. When false, it uses the single BufferGrams counter.
            /// </summary>
            public bool FlexibleDrugCatalog;   // can produce any enabled non-dedicated drug
            /// <summary>
            /// Read by Tick before EnsureProps, but LoadFromIni sets it to false for every catalog
            /// entry after reading the ini value.
            /// </summary>
            public bool SpawnProps;            // spawn ambient prop set near the lab
        }

        /// <summary>
        /// Catalog of facilities that exist in the world. Costs, rates and
        /// coords are ini-overridable.
        /// </summary>
        public static readonly List<FacilitySpec> Catalog = new List<FacilitySpec>
        {
            new FacilitySpec
            {
                // Default values. LoadFromIni overwrites cost, rates, raid chance, prop flag and
                // coordinates in place on these same instances, so any code holding a spec sees
                // the ini values after Init.
                Key = "MethLab",
                DisplayName = "Meth Lab",
                DrugKey = "Meth",
                Location = new Vector3(1015.016f, -3194.913f, -38.993f),
                BuyCost = 75000,
                ProductionGramsPerTick = 8,
                ProductionTickGameMin = 30,
                MaxBufferGrams = 200,
                RaidChancePerTick = 0.04f,
                SpawnProps = false,
            },
            // Outside door near the farm, inside point in the weed farm interior.
            new FacilitySpec
            {
                Key = "WeedFarm",
                DisplayName = "Weed Farm",
                DrugKey = "Weed",
                Location = new Vector3(1039.142f, -3205.412f, -38.167f),
                HasEntranceLocation = true,
                EntranceLocation = new Vector3(2874.048f, 4458.297f, 48.53f),
                HasInteriorEntryLocation = true,
                InteriorEntryLocation = new Vector3(1032.908f, -3205.447f, -38.181f),
                InteriorIpls = new[] { "bkr_biker_interior_placement_interior_3_biker_dlc_int_ware02_milo" },
                BuyCost = 40000,
                ProductionGramsPerTick = 15,
                ProductionTickGameMin = 30,
                MaxBufferGrams = 300,
                RaidChancePerTick = 0.02f,
                SpawnProps = false,
            },
            new FacilitySpec
            {
                Key = "CokeCutRoom",
                DisplayName = "Cocaine Cut Room",
                DrugKey = "Cocaine",
                Location = new Vector3(1101.847f, -3193.806f, -38.993f),
                BuyCost = 150000,
                ProductionGramsPerTick = 5,
                ProductionTickGameMin = 30,
                MaxBufferGrams = 120,
                RaidChancePerTick = 0.06f,
                SpawnProps = false,
            },
            // Produces any other enabled catalog drug.
            new FacilitySpec
            {
                Key = "OtherDrugLab",
                DisplayName = "Other Drug Lab",
                DrugKey = "",  // empty: this facility rolls among non-dedicated enabled catalog drugs.
                Location = new Vector3(1097.173f, -3193.771f, -38.993f),
                BuyCost = 125000,
                ProductionGramsPerTick = 10,
                ProductionTickGameMin = 30,
                MaxBufferGrams = 500,
                RaidChancePerTick = 0.05f,
                FlexibleDrugCatalog = true,
                SpawnProps = false,
            },
        };

        /// <summary>
        /// Pickup radius in metres — within this of a facility's location the
        /// pickup prompt shows.
        /// </summary>
        const float COLLECT_DISTANCE_M = 2.8f;
        /// <summary>
        /// Beyond this distance neither the pickup cylinder nor the entrance cursors are drawn.
        /// SweepOldWeedFarmBlips also uses it as the radius for deciding that a blip sits near an
        /// old site.
        /// </summary>
        const float MARKER_DRAW_DISTANCE_M = 18f;
        /// <summary>
        /// Radius of the World.GetNearbyProps query in SweepDisabledFacilityProps, centred on the
        /// facility Location.
        /// </summary>
        const float PROP_SWEEP_RADIUS_M = 25f;
        /// <summary>
        /// Props are spawned only within this distance and despawned at PROP_DESPAWN_DIST_M.
        /// Between 70 and 95 m neither happens, so a player standing near the edge does not toggle
        /// them on every pass.
        /// </summary>
        const float PROP_SPAWN_DIST_M = 70f;
        const float PROP_DESPAWN_DIST_M = 95f;

        /// <summary>
        /// Per-facility runtime state, serialized in the save keyed by
        /// facility Key.
        /// </summary>
        public sealed class FacilityState
        {
            /// <summary>
            /// Set by TryBuy, by the debug unlock in Tick, or from the save. Unowned facilities
            /// skip production, raids and blips entirely.
            /// </summary>
            public bool Owned;
            /// <summary>
            /// For dedicated labs this counter is the stock itself. For flexible labs it is a
            /// cached total that AddBufferGrams, RemoveBufferGrams and Load recompute from
            /// StockByDrug.
            /// </summary>
            public int BufferGrams;
            /// <summary>Game-time ms of the last production tick.</summary>
            public int LastProductionTickGameTime;
            public bool RaidActive;            // raid currently in progress (seized on expiry)
            /// <summary>
            /// Tick seizes the whole buffer once more than 40000 ms of game time have passed since
            /// this stamp.
            /// </summary>
            public int RaidStartedGameTime;    // game-time ms the current raid began
            /// <summary>
            /// Index into the eligible drug list, taken modulo the list's length. It stays usable
            /// when drugs are enabled or disabled in the ini between ticks.
            /// </summary>
            public int FlexCursor;             // rotates product selection for flexible labs
            // Per-drug stock for flexible labs.
            public Dictionary<string, int> StockByDrug = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Global switch read from [PRODUCTION] ENABLED. When false, Tick and
        /// TryStartHectorLabPickup do nothing, but saved state is kept.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Keys are compared ordinally and case-sensitively, so state is found only under a Key
        /// spelled exactly as in Catalog. Load clears this and refills it.
        /// </summary>
        static readonly Dictionary<string, FacilityState> stateByKey = new Dictionary<string, FacilityState>(StringComparer.Ordinal);
        // Game-time ms per game minute used for production intervals.
        const int MS_PER_GAME_MIN = 2000;
        /// <summary>
        /// 20 game minutes at MS_PER_GAME_MIN is 40000 ms, the same span Tick waits before a raid
        /// seizes stock. This constant itself only appears in the raid warning text.
        /// </summary>
        const int RAID_RESPONSE_WINDOW_GAME_MIN = 20;

        /// <summary>
        /// Game time of the last once-per-second housekeeping pass. Production, raid rolls, raid
        /// expiry and prop handling all key off it.
        /// </summary>
        static int lastTickGameTime;

        // --- facility blips ---
        static readonly Dictionary<string, GTA.Blip> facilityBlips = new Dictionary<string, GTA.Blip>();

        // Quick lookup for whether a drug has a dedicated lab — used to filter
        // which non-dedicated drugs can fill the generic 'OtherDrugLab'.
        static readonly HashSet<string> dedicatedDrugKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Weed", "Meth", "Cocaine",
        };

        /// <summary>
        /// Built fresh by OpenCollectMenu each time the menu opens, and processed by Tick every
        /// frame. It stays null until the first open.
        /// </summary>
        static MenuPool collectPool;
        static UIMenu collectMenu;
        static UIMenuItem collectInfoItem;
        static UIMenuItem collectPocketItem;
        static UIMenuItem collectVehicleItem;
        /// <summary>
        /// Key of the facility the open collect menu acts on. OnCollectMenuSelect reads it when an
        /// item is chosen.
        /// </summary>
        static string collectFacilityKey = "";
        /// <summary>
        /// The single pending dealer order staged at a lab; only one can wait at a time.
        /// ClearHectorLabPickup resets it together with the facility key, the paid flag and the
        /// blip.
        /// </summary>
        static DrugOrder pendingHectorOrder;
        static string pendingHectorFacilityKey = "";
        /// <summary>
        /// False until PayBill succeeds at the lab. Once paid, the order can no longer be cancelled
        /// with its stock returned.
        /// </summary>
        static bool pendingHectorPaid;
        static GTA.Blip pendingHectorBlip;
        /// <summary>
        /// Together with entranceTransitionUntilMs, this blocks a second door use while a fade and
        /// warp are still scheduled.
        /// </summary>
        static bool entranceTransitionBusy;
        /// <summary>
        /// Game time before which no new door use can start; it is set to 2600 ms after the
        /// accepted press.
        /// </summary>
        static int entranceTransitionUntilMs;
        /// <summary>
        /// Interior id pinned on entry. It is released on exit, or when the post-warp check finds
        /// the player outside any interior. Zero means nothing is pinned.
        /// </summary>
        static int pinnedEntranceInteriorId;

        /// <summary>
        /// True only while a menu in the facility collect pool is visible. The main menus are
        /// checked separately by IsGlobalMenuOpen.
        /// </summary>
        public static bool IsMenuOpen
        {
            get { return collectPool != null && collectPool.IsAnyMenuOpen(); }
        }

        /// <summary>
        /// Reports whether a staged pickup is waiting, whether or not it has been paid.
        /// </summary>
        public static bool HasPendingHectorLabPickup
        {
            get { return pendingHectorOrder != null; }
        }

        /// <summary>Read knobs from raldalia.ini, called at Init.</summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            // Each key falls back to the field's current value when the ini has no entry, so the
            // defaults come from the field initialisers and the Catalog literal.
            Enabled = ini.GetValue<bool>("PRODUCTION", "ENABLED", true);
            EntranceMarkersOn = ini.GetValue<bool>("PRODUCTION", "ENTRANCE_MARKERS", true);
            DebugShowAllCursors = ini.GetValue<bool>("PRODUCTION", "DEBUG_SHOW_ALL_CURSORS", false);
            DebugUnlockAllFacilities = ini.GetValue<bool>("PRODUCTION", "DEBUG_UNLOCK_ALL_FACILITIES", false);
            // Per-facility keys are built from the facility Key, e.g. MethLab_BUY_COST or
            // WeedFarm_ENTRANCE_X. A missing key leaves the previous value.
            foreach (FacilitySpec spec in Catalog)
            {
                spec.BuyCost = ini.GetValue<int>("PRODUCTION", spec.Key + "_BUY_COST", spec.BuyCost);
                spec.ProductionGramsPerTick = ini.GetValue<int>("PRODUCTION", spec.Key + "_GRAMS_PER_TICK", spec.ProductionGramsPerTick);
                spec.ProductionTickGameMin = ini.GetValue<int>("PRODUCTION", spec.Key + "_TICK_GAME_MIN", spec.ProductionTickGameMin);
                spec.MaxBufferGrams = ini.GetValue<int>("PRODUCTION", spec.Key + "_MAX_BUFFER", spec.MaxBufferGrams);
                spec.RaidChancePerTick = ini.GetValue<float>("PRODUCTION", spec.Key + "_RAID_CHANCE", spec.RaidChancePerTick);
                spec.SpawnProps = ini.GetValue<bool>("PRODUCTION", spec.Key + "_SPAWN_PROPS", spec.SpawnProps);
                // These marker-only labs must never spawn ambient furniture/world clutter.
                spec.SpawnProps = false;
                // Location is rebuilt from three separate keys, so overriding one axis keeps the
                // other two.
                spec.Location = new Vector3(
                    ini.GetValue<float>("PRODUCTION", spec.Key + "_LOC_X", spec.Location.X),
                    ini.GetValue<float>("PRODUCTION", spec.Key + "_LOC_Y", spec.Location.Y),
                    ini.GetValue<float>("PRODUCTION", spec.Key + "_LOC_Z", spec.Location.Z));
                // Entrance and interior overrides are read only for specs that already have those
                // points, so the ini cannot add a door to a lab that has none.
                if (spec.HasEntranceLocation)
                {
                    spec.EntranceLocation = new Vector3(
                        ini.GetValue<float>("PRODUCTION", spec.Key + "_ENTRANCE_X", spec.EntranceLocation.X),
                        ini.GetValue<float>("PRODUCTION", spec.Key + "_ENTRANCE_Y", spec.EntranceLocation.Y),
                        ini.GetValue<float>("PRODUCTION", spec.Key + "_ENTRANCE_Z", spec.EntranceLocation.Z));
                }
                if (spec.HasInteriorEntryLocation)
                {
                    spec.InteriorEntryLocation = new Vector3(
                        ini.GetValue<float>("PRODUCTION", spec.Key + "_INTERIOR_X", spec.InteriorEntryLocation.X),
                        ini.GetValue<float>("PRODUCTION", spec.Key + "_INTERIOR_Y", spec.InteriorEntryLocation.Y),
                        ini.GetValue<float>("PRODUCTION", spec.Key + "_INTERIOR_Z", spec.InteriorEntryLocation.Z));
                }
            }
        }

        static bool EntranceMarkersOn = true; // teleport cursor visibility
        static bool DebugShowAllCursors; // test mode: show cursors for facilities not owned yet
        static bool DebugUnlockAllFacilities; // test mode: treat every facility as owned

        /// <summary>
        /// Lazily creates an unowned, empty state for any key, including keys not in Catalog. Tick
        /// calls this for every catalog entry, so each of them ends up in stateByKey and in the
        /// next Save.
        /// </summary>
        public static FacilityState GetOrCreate(string key)
        {
            FacilityState s;
            if (!stateByKey.TryGetValue(key, out s))
            {
                s = new FacilityState { Owned = false, BufferGrams = 0, LastProductionTickGameTime = 0 };
                stateByKey[key] = s;
            }
            return s;
        }

        /// <summary>
        /// Buys a catalog facility. It returns false for an unknown key, for a facility already
        /// owned, or when cash is short; the last two also notify the player. On success it charges
        /// BuyCost, resets the buffer and clock, adds the map blip and sets a waypoint.
        /// </summary>
        public static bool TryBuy(string key)
        {
            FacilitySpec spec = Catalog.FirstOrDefault(c => c.Key == key);
            if (spec == null) return false;
            FacilityState state = GetOrCreate(key);
            if (state.Owned)
            {
                try { UI.Notify("~o~Production:~s~ you already own the " + spec.DisplayName + "."); } catch { }
                return false;
            }
            if (Game.Player.Money < spec.BuyCost)
            {
                try { UI.Notify("~r~Production:~s~ need $" + spec.BuyCost + " to buy " + spec.DisplayName + " (you have $" + Game.Player.Money + ")."); } catch { }
                return false;
            }
            // Deduct the purchase price from the player's cash.
            Game.Player.Money -= spec.BuyCost;
            state.Owned = true;
            state.BufferGrams = 0;
            // Stamping the current time instead of leaving zero makes the first production tick
            // come one full interval after purchase.
            state.LastProductionTickGameTime = Game.GameTime;
            try { UI.Notify("~g~Production:~s~ acquired " + spec.DisplayName + " for ~r~$" + spec.BuyCost + "~s~. ~b~Waypoint set — drive to your new spot.~s~"); } catch { }
            EnsureBlip(spec);
            // A purchased facility should be immediately obvious and guided.
            // For entrance-capable labs use the real outside teleport point;
            // otherwise fall back to the operational location.
            try
            {
                // RouteLocation prefers the outside door, so the waypoint leads to the entrance
                // teleport rather than to the operational point inside.
                Vector3 route = RouteLocation(spec);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_NEW_WAYPOINT,
                    route.X,
                    route.Y);
            }
            catch { }
            return true;
        }

        // Hector's menu holds the drugs until payment, then this starts a
        // pickup at the matching production building. Nothing is warped;
        // GTA's waypoint/route is the directions. Actual stock checkout happens
        // only when the player pays and presses the second interact prompt.
        public static bool TryStartHectorLabPickup(DrugOrder order)
        {
            // Stages a dealer order at the lab matching its main drug. It records the order
            // unpaid, adds a route blip and waypoint, and messages the player. Returns true when a
            // pickup was staged or one was already waiting, and false when nothing was staged.
            try
            {
                // Premium and production must both be on, and the order needs at least one
                // positive quantity.
                if (!Enabled || !LSL.IsPremium) return false;
                if (order == null || order.Quantities == null || !order.Quantities.Any(kv => kv.Value > 0))
                    return false;
                // An existing pickup is kept and true is returned, so the caller treats the new
                // request as handled without the waiting order being replaced.
                if (pendingHectorOrder != null)
                {
                    Notify("~o~Hector:~s~ you already have a lab pickup waiting.");
                    return true;
                }
                // The drug with the largest quantity decides the lab; see
                // FacilityKeyForHectorOrder.
                string facilityKey = FacilityKeyForHectorOrder(order);
                FacilitySpec spec = Catalog.FirstOrDefault(c =>
                    string.Equals(c.Key, facilityKey, StringComparison.OrdinalIgnoreCase));
                if (spec == null) return false;
                // Pickups are staged only at labs with an outside door. With the catalog as shown,
                // only WeedFarm has one, so orders that map to any other lab return false.
                if (!spec.HasEntranceLocation) return false;
                // No money moves here. The order is only recorded as unpaid, and PayBill charges
                // it later at the lab.
                pendingHectorOrder = order;
                pendingHectorFacilityKey = spec.Key;
                pendingHectorPaid = false;
                EnsureHectorLabBlip(spec);
                try
                {
                    Vector3 route = RouteLocation(spec);
                    GTA.Native.Function.Call(GTA.Native.Hash.SET_NEW_WAYPOINT,
                        route.X,
                        route.Y);
                }
                catch { }
                try { LsFunctions.TextMsg(LSL.DealerMenuName, "Order", "I got you. Go to the ~y~" + spec.DisplayName + "~s~ and pick it up from the room. ~b~Waypoint set - no teleport.~s~"); } catch { }
                try { Notify("~b~Hector pickup:~s~ " + FormatHectorOrderSummary(order) + " waiting at " + spec.DisplayName + "."); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged to the crash trail and reported to the caller as false.
                try { OtbCrashTrail.Log("production.hector.start.ex", ex.Message); } catch { }
                return false;
            }
        }

        // Cancels a waiting lab pickup. An unpaid order can return its stock;
        // a paid order is non-refundable and pickup-only.
        public static bool CancelHectorLabPickup(bool returnStock)
        {
            // Returns false when nothing is waiting, or when returning stock is requested for a
            // paid order. Every other path, including an exception, clears the pending pickup and
            // returns true.
            try
            {
                if (pendingHectorOrder == null) return false;
                if (returnStock && pendingHectorPaid)
                {
                    Notify("~o~Hector:~s~ order is already paid. Pick it up at the lab.");
                    return false;
                }
                // Stock goes back only for an unpaid order with returnStock set. With returnStock
                // false, the pickup is dropped without PutBackDrugs, whether paid or not.
                if (returnStock && !pendingHectorPaid)
                {
                    try { pendingHectorOrder.PutBackDrugs(); } catch { }
                }
                ClearHectorLabPickup();
                return true;
            }
            catch
            {
                // An exception still clears the pickup, so a failing order does not stay pending.
                ClearHectorLabPickup();
                return true;
            }
        }

        /// <summary>
        /// Picks the lab from the order's single largest positive quantity. OrderByDescending is a
        /// stable sort, so on a tie the entry that comes first in the dictionary's enumeration
        /// wins. An order with no positive quantities yields an empty key, and any exception falls
        /// back to OtherDrugLab.
        /// </summary>
        static string FacilityKeyForHectorOrder(DrugOrder order)
        {
            try
            {
                string winner = order.Quantities
                    .Where(kv => kv.Value > 0)
                    .OrderByDescending(kv => kv.Value)
                    .Select(kv => kv.Key)
                    .FirstOrDefault() ?? "";
                return FacilityKeyForDrug(winner);
            }
            catch
            {
                return "OtherDrugLab";
            }
        }

        /// <summary>
        /// Maps a drug key to its facility after LSL.TryResolveDrugKey normalises it. Comparisons
        /// ignore case: Crystal goes to MethLab, Coke and Crack go to CokeCutRoom, and any other
        /// resolved key goes to OtherDrugLab.
        /// </summary>
        static string FacilityKeyForDrug(string drugKey)
        {
            string resolved = drugKey ?? "";
            try
            {
                // The return value is ignored; resolved holds whatever the call wrote to its out
                // argument.
                LSL.TryResolveDrugKey(drugKey ?? "", out resolved);
            }
            catch { }
            if (string.Equals(resolved, "Weed", StringComparison.OrdinalIgnoreCase)) return "WeedFarm";
            if (string.Equals(resolved, "Meth", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resolved, "Crystal", StringComparison.OrdinalIgnoreCase)) return "MethLab";
            if (string.Equals(resolved, "Cocaine", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resolved, "Coke", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resolved, "Crack", StringComparison.OrdinalIgnoreCase)) return "CokeCutRoom";
            return "OtherDrugLab";
        }

        /// <summary>
        /// Builds a short text of up to four drugs sorted by display name, each quantity shown as
        /// grams, plus a '+N more' tail. Example: quantities A=2 and B=1 give A 56g and B 28g, each
        /// followed by the ounce text from FormatAmount. It falls back to the word 'order' when
        /// nothing is listed or an error occurs.
        /// </summary>
        static string FormatHectorOrderSummary(DrugOrder order)
        {
            try
            {
                var parts = new List<string>();
                foreach (var kv in order.Quantities.Where(kv => kv.Value > 0).OrderBy(kv => DrugDisplayName(kv.Key)))
                {
                    // Each order unit counts as 28 g here, the same 28 used for ounces in
                    // CollectToStashVehicle.
                    int g = kv.Value * 28;
                    parts.Add(DrugDisplayName(kv.Key) + " " + FormatAmount(g));
                    if (parts.Count >= 4) break;
                }
                // Positive entries are counted again so the tail shows how many the four-entry cap
                // dropped. With six drugs it reads +2 more.
                int hidden = order.Quantities.Count(kv => kv.Value > 0) - parts.Count;
                string s = string.Join(", ", parts);
                if (hidden > 0) s += " +" + hidden + " more";
                return string.IsNullOrEmpty(s) ? "order" : s;
            }
            catch { return "order"; }
        }

        /// <summary>Called every mode tick. Procs production once a full
        /// interval has passed, rolls and resolves raids, and draws nearby
        /// facility pickup markers.</summary>
        public static void Tick()
        {
            // For non-premium players or when disabled, nothing runs, including menu processing
            // and markers.
            if (!LSL.IsPremium) return;
            if (!Enabled) return;

            // Run the custom collect menu every tick (open/navigate/close).
            try { if (collectPool != null) collectPool.ProcessMenus(); } catch { }

            // Slower housekeeping/production pass, once per second of game time.
            int now = Game.GameTime;
            // dripCollect is true at most once per 1000 ms of game time. Production, raid rolls,
            // raid expiry and prop housekeeping wait for it, while markers, prompts and key
            // presses run every frame.
            bool dripCollect = (now - lastTickGameTime) >= 1000;

            // The stamp moves only when the pass fires. If game time ever reads below the stored
            // stamp, the difference is negative and the pass is skipped until time passes it
            // again.
            if (dripCollect) lastTickGameTime = now;

            Vector3 playerPos;
            // Without a player character the whole frame is skipped, including production.
            try { playerPos = LSL.player.Character.Position; } catch { return; }

            foreach (FacilitySpec spec in Catalog)
            {
                FacilityState state = GetOrCreate(spec.Key);
                // Debug unlock sets Owned for real, so the facility is saved as owned and stays
                // owned after the flag is turned off.
                if (DebugUnlockAllFacilities && !state.Owned)
                {
                    state.Owned = true;
                    if (state.LastProductionTickGameTime == 0) state.LastProductionTickGameTime = now;
                }
                bool owned = state.Owned || DebugUnlockAllFacilities;
                // Whether the pending dealer pickup targets this facility. It makes the entrance
                // cursors and the marker appear even at an unowned lab.
                bool hectorHere = IsPendingHectorAtSpec(spec);

                // Doors are handled before the ownership check, so a pending pickup or the debug
                // cursors can lead the player into a lab they do not own.
                HandleEntranceCursor(spec, playerPos, owned || DebugShowAllCursors || hectorHere);

                // Unowned facilities only get markers, the dealer handover and a test prompt. They
                // never produce, roll raids or get a blip.
                if (!owned)
                {
                    if (!DebugShowAllCursors && !hectorHere) continue;
                    // Stray production props are still swept around unowned labs, on the slow pass
                    // only.
                    if (dripCollect) SweepDisabledFacilityProps(spec);
                    float distTest = playerPos.DistanceTo(spec.Location);
                    if (distTest <= MARKER_DRAW_DISTANCE_M)
                    {
                        DrawPickupMarker(spec);
                    }
                    // A pending order here takes the interact key; the test prompt shows only when
                    // no order is pending.
                    if (hectorHere)
                    {
                        HandlePendingHectorOrderAtSpec(spec, distTest);
                    }
                    else if (distTest <= COLLECT_DISTANCE_M && !IsMenuOpen)
                    {
                        try { LsFunctions.DisplayHelpText(spec.DisplayName + " test cursor. Buy/own this facility to collect product here."); } catch { }
                    }
                    continue;
                }

                // After the first call EnsureBlip returns early, but each call still runs the
                // throttled weed-blip sweep.
                EnsureBlip(spec);

                float dist = playerPos.DistanceTo(spec.Location);

                // Ambient props around the spot — spawn when near, despawn beyond.
                if (dripCollect)
                {
                    // Within 70 m props are requested, beyond 95 m they are removed, and in
                    // between nothing changes. The sweep afterwards runs on every slow pass
                    // regardless of distance.
                    if (spec.SpawnProps && dist <= PROP_SPAWN_DIST_M) EnsureProps(spec);
                    else if (dist >= PROP_DESPAWN_DIST_M) DespawnProps(spec.Key);
                    SweepDisabledFacilityProps(spec);
                }

                // Production tick — only when at least ProductionTickGameMin
                // of game-time has elapsed since the last proc.
                int intervalMs = spec.ProductionTickGameMin * MS_PER_GAME_MIN;
                // A zero stamp, as from GetOrCreate or a save without lastTick, is set to the
                // current time, so production waits one full interval instead of firing at once.
                if (state.LastProductionTickGameTime == 0) state.LastProductionTickGameTime = now;
                // With defaults, 30 game minutes times 2000 ms gives 60000 ms. Only one batch is
                // added per interval however long the gap was, because the stamp is reset to now
                // rather than advanced by the interval.
                if (dripCollect && (now - state.LastProductionTickGameTime >= intervalMs))
                {
                    state.LastProductionTickGameTime = now;
                    // Produce into the buffer, capped at the facility's max.
                    int buffered = TotalBufferGrams(spec, state);
                    // A full buffer skips production, but the raid roll below still happens.
                    if (buffered < spec.MaxBufferGrams)
                    {
                        string producedKey = SelectProductionDrug(spec, state);
                        if (!string.IsNullOrEmpty(producedKey))
                        {
                            // The step is trimmed to the space left. Example: MethLab holding 196
                            // of 200 g at 8 g per tick adds 4 g and reaches the cap exactly; later
                            // ticks add nothing until stock is collected.
                            int step = Math.Min(spec.ProductionGramsPerTick, spec.MaxBufferGrams - buffered);
                            AddBufferGrams(spec, state, producedKey, step);
                            int newBuffer = TotalBufferGrams(spec, state);
                            try { UI.Notify("~b~Production:~s~ " + spec.DisplayName + " produced ~y~" + step + "g~s~ of " + DrugDisplayName(producedKey) + " (buffer " + newBuffer + "/" + spec.MaxBufferGrams + "g)."); } catch { }
                        }
                    }

                    // Raid roll — only if buffer has stock worth raiding. Response window starts now.
                    if (!state.RaidActive && LSL.rnd.NextDouble() < spec.RaidChancePerTick && TotalBufferGrams(spec, state) > 0)
                    {
                        // A raid starts only when none is active, the random draw is below
                        // RaidChancePerTick, and the buffer, counted after this tick's production,
                        // is not empty. The draw is taken before the stock check, so it happens
                        // even when the buffer is empty.
                        state.RaidActive = true;
                        state.RaidStartedGameTime = now;
                        try { UI.Notify("~r~DEA RAID on your " + spec.DisplayName + "!~s~ Get there in " + RAID_RESPONSE_WINDOW_GAME_MIN + " in-game min to save the stock."); } catch { }
                    }
                }

                // Resolve raid window (only on the slower collect tick).
                if (dripCollect && state.RaidActive && (now - state.RaidStartedGameTime) > 40000)
                {
                    // Expiry is checked on the slow pass after more than 40000 ms, the 20 game
                    // minutes in the warning at 2000 ms each. The whole buffer is lost, including
                    // every per-drug entry of a flexible lab.
                    int lost = TotalBufferGrams(spec, state);
                    ClearBuffer(spec, state);
                    state.RaidActive = false;
                    try { UI.Notify("~r~DEA:~s~ they seized ~y~" + FormatAmount(lost) + "~s~ from your " + spec.DisplayName + "."); } catch { }
                }

                // Pickup interaction — runs every tick so proximity prompt is instant.
                float distNow = playerPos.DistanceTo(spec.Location);
                // Marker drawing and the collect prompt run every frame, not only on the slow
                // pass.
                if (distNow <= MARKER_DRAW_DISTANCE_M)
                {
                    DrawPickupMarker(spec);
                }
                // When the dealer order is here and the player is in range, its pay or pickup
                // prompt replaces the bulk pickup prompt for this facility in this frame.
                if (hectorHere && HandlePendingHectorOrderAtSpec(spec, distNow))
                {
                    continue;
                }
                if (distNow <= COLLECT_DISTANCE_M)
                {
                    // Showing up at the spot during a raid scares them off — clear
                    // the timer without losing the stock.
                    if (state.RaidActive)
                    {
                        // Standing within collect range during a raid cancels it without touching
                        // stock. RaidStartedGameTime is left as is and overwritten when the next
                        // raid begins.
                        state.RaidActive = false;
                        try { UI.Notify("~g~Raid disrupted.~s~ Your presence at the " + spec.DisplayName + " scared the agents off."); } catch { }
                    }
                    // The prompt is hidden while the collect menu is open, and the key opens the
                    // menu only when no menu in LSL.LsMenuPool is showing either.
                    if (!IsMenuOpen)
                    {
                        try
                        {
                            LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to open " + spec.DisplayName + " bulk pickup (" + FormatAmount(TotalBufferGrams(spec, state)) + " ready).");

                            // The interact key opens our own pocket/stash
                            // pickup menu for this facility.
                            if (!IsGlobalMenuOpen() && GameCompat.IsControlJustPressed(2, Control.Context))
                            {
                                // Each open builds a new menu pool tied to this facility key.
                                OpenCollectMenu(spec.Key);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Matches the pending order's facility key to this spec, ignoring case. Returns false when
        /// nothing is pending.
        /// </summary>
        static bool IsPendingHectorAtSpec(FacilitySpec spec)
        {
            try
            {
                return spec != null && pendingHectorOrder != null &&
                       string.Equals(pendingHectorFacilityKey, spec.Key, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the two-step dealer handover at a lab. It returns false when the order is not here
        /// or the player is beyond COLLECT_DISTANCE_M, and true otherwise, including while a menu
        /// is open and after an exception. True tells Tick to skip the bulk pickup prompt. The
        /// first press on an unpaid order calls PayBill; a later press calls PickupDrugsAt at
        /// Location.
        /// </summary>
        static bool HandlePendingHectorOrderAtSpec(FacilitySpec spec, float dist)
        {
            try
            {
                if (!IsPendingHectorAtSpec(spec)) return false;
                if (dist > COLLECT_DISTANCE_M) return false;
                // With any menu open the prompt is suppressed, but returning true still keeps the
                // bulk pickup prompt away.
                if (IsMenuOpen || IsGlobalMenuOpen()) return true;

                if (!pendingHectorPaid)
                {
                    LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to pay Hector $" + LsFunctions.IntToMoney(pendingHectorOrder.Bill) + " and stage the lab pickup.");
                    if (GameCompat.IsControlJustPressed(2, Control.Context))
                    {
                        // Only a successful PayBill flips the paid flag, so a failed payment can
                        // be retried with another press.
                        if (pendingHectorOrder.PayBill())
                        {
                            pendingHectorPaid = true;
                            try { Notify("~g~Hector paid.~s~ Product is ready here. Press the interact key again to pick it up."); } catch { }
                        }
                        else
                        {
                            try { Notify("~r~Hector:~s~ you do not have enough cash/credit for this order."); } catch { }
                        }
                    }
                    return true;
                }

                LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to pick up Hector's order from the " + spec.DisplayName + ".");
                if (GameCompat.IsControlJustPressed(2, Control.Context))
                {
                    // The handover counts as done only if the order's pickedUp flag is set
                    // afterwards. Otherwise the order stays pending and paid for another try.
                    pendingHectorOrder.PickupDrugsAt(spec.Location);
                    if (pendingHectorOrder.pickedUp)
                    {
                        try { LsFunctions.TextMsg(LSL.DealerMenuName, "Order", "Pickup complete. Move smart."); } catch { }
                        // Clears the pending slot, blip and paid flag, then resets the dealer's
                        // current order and refreshes its menu text.
                        ClearHectorLabPickup();
                        try { LSL.NewOrder.ResetOrder(); } catch { }
                        try { LSL.RefreshPlaceOrderText(); } catch { }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("production.hector.handle.ex", ex.Message); } catch { }
                return true;
            }
        }

        /// <summary>
        /// Returns the grams held. For flexible labs this is the sum of positive per-drug entries,
        /// and BufferGrams is ignored. Otherwise it is BufferGrams floored at zero. AddBufferGrams,
        /// RemoveBufferGrams and Load write the flexible total back into BufferGrams, so the saved
        /// buffer attribute matches.
        /// </summary>
        static int TotalBufferGrams(FacilitySpec spec, FacilityState state)
        {
            try
            {
                if (spec != null && spec.FlexibleDrugCatalog)
                {
                    // A missing dictionary is recreated on the spot, so later writes can rely on
                    // it existing.
                    if (state.StockByDrug == null) state.StockByDrug = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    return state.StockByDrug.Values.Where(v => v > 0).Sum();
                }
                return Math.Max(0, state.BufferGrams);
            }
            catch { return Math.Max(0, state != null ? state.BufferGrams : 0); }
        }

        /// <summary>
        /// Lists the drugs a facility may produce. A dedicated lab yields just its DrugKey, or
        /// nothing when that drug is disabled in the ini. A flexible lab yields every enabled
        /// LSL.DrugCatalog entry except Weed, Meth and Cocaine, in catalog order. An exception
        /// partway through returns whatever was gathered so far.
        /// </summary>
        static List<string> EnabledProductionDrugs(FacilitySpec spec)
        {
            var drugs = new List<string>();
            try
            {
                if (spec == null) return drugs;
                if (!spec.FlexibleDrugCatalog)
                {
                    if (!string.IsNullOrEmpty(spec.DrugKey) && LSL.IsDrugEnabledByIni(spec.DrugKey))
                        drugs.Add(spec.DrugKey);
                    return drugs;
                }
                foreach (DrugInfo d in LSL.DrugCatalog)
                {
                    if (d == null) continue;
                    // dedicatedDrugKeys ignores case, so catalog keys differing only in case are
                    // still excluded.
                    if (dedicatedDrugKeys.Contains(d.Key)) continue;
                    if (!LSL.IsDrugEnabledByIni(d.Key)) continue;
                    drugs.Add(d.Key);
                }
            }
            catch { }
            return drugs;
        }

        /// <summary>
        /// Chooses the drug for one production tick. Dedicated labs get their single drug, and
        /// flexible labs rotate with FlexCursor. Example: with three eligible drugs and cursor 4,
        /// it picks index 1 and stores cursor 2, so the next tick picks index 2. An empty list
        /// notifies the player and returns an empty key, and Tick then skips the batch.
        /// </summary>
        static string SelectProductionDrug(FacilitySpec spec, FacilityState state)
        {
            try
            {
                var available = EnabledProductionDrugs(spec);
                if (available.Count == 0)
                {
                    try { UI.Notify("~o~Production:~s~ " + spec.DisplayName + " has no enabled products. Check Drug Catalog / [DRUGS]."); } catch { }
                    return "";
                }
                if (!spec.FlexibleDrugCatalog) return available[0];
                // A negative cursor, as from an edited save, is reset to zero so the modulo index
                // is never negative.
                if (state.FlexCursor < 0) state.FlexCursor = 0;
                string selected = available[state.FlexCursor % available.Count];
                state.FlexCursor = (state.FlexCursor + 1) % Math.Max(1, available.Count);
                return selected;
            }
            catch { return spec != null ? spec.DrugKey : ""; }
        }

        /// <summary>
        /// Copies current stock as drug key to grams. Both collect paths use this copy, so they can
        /// change the buffer while iterating. Flexible labs list only positive entries whose key
        /// appears in LSL.DrugCatalog, in catalog order. Dedicated labs give one entry under
        /// DrugKey when BufferGrams is positive. An empty result means nothing to collect.
        /// </summary>
        static Dictionary<string, int> StockSnapshot(FacilitySpec spec, FacilityState state)
        {
            var stock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (spec != null && spec.FlexibleDrugCatalog)
                {
                    if (state.StockByDrug == null) state.StockByDrug = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (DrugInfo d in LSL.DrugCatalog)
                    {
                        if (d == null) continue;
                        int g;
                        if (state.StockByDrug.TryGetValue(d.Key, out g) && g > 0) stock[d.Key] = g;
                    }
                    return stock;
                }
                if (spec != null && !string.IsNullOrEmpty(spec.DrugKey) && state.BufferGrams > 0)
                    stock[spec.DrugKey] = state.BufferGrams;
            }
            catch { }
            return stock;
        }

        /// <summary>
        /// Adds grams under a drug key, ignoring null inputs, empty keys and non-positive amounts.
        /// Flexible labs add to the per-drug entry and refresh the BufferGrams total; dedicated
        /// labs ignore the key and add straight to BufferGrams.
        /// </summary>
        static void AddBufferGrams(FacilitySpec spec, FacilityState state, string drugKey, int grams)
        {
            if (spec == null || state == null || string.IsNullOrEmpty(drugKey) || grams <= 0) return;
            try
            {
                if (spec.FlexibleDrugCatalog)
                {
                    if (state.StockByDrug == null) state.StockByDrug = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    int current;
                    state.StockByDrug.TryGetValue(drugKey, out current);
                    state.StockByDrug[drugKey] = Math.Max(0, current + grams);
                    state.BufferGrams = TotalBufferGrams(spec, state);
                }
                else
                {
                    state.BufferGrams = Math.Max(0, state.BufferGrams + grams);
                }
            }
            catch { }
        }

        /// <summary>
        /// Mirror of AddBufferGrams. Removing more than is held floors at zero, and a flexible
        /// entry that reaches zero is removed from the dictionary, so snapshots and saves no longer
        /// list it.
        /// </summary>
        static void RemoveBufferGrams(FacilitySpec spec, FacilityState state, string drugKey, int grams)
        {
            if (spec == null || state == null || string.IsNullOrEmpty(drugKey) || grams <= 0) return;
            try
            {
                if (spec.FlexibleDrugCatalog)
                {
                    if (state.StockByDrug == null) state.StockByDrug = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    int current;
                    state.StockByDrug.TryGetValue(drugKey, out current);
                    int next = Math.Max(0, current - grams);
                    if (next > 0) state.StockByDrug[drugKey] = next;
                    else state.StockByDrug.Remove(drugKey);
                    state.BufferGrams = TotalBufferGrams(spec, state);
                }
                else
                {
                    state.BufferGrams = Math.Max(0, state.BufferGrams - grams);
                }
            }
            catch { }
        }

        /// <summary>
        /// Empties both storage forms regardless of facility type. It runs on raid seizure and
        /// after a full load into the stash vehicle. RaidActive is left for the caller to reset.
        /// </summary>
        static void ClearBuffer(FacilitySpec spec, FacilityState state)
        {
            if (state == null) return;
            try
            {
                state.BufferGrams = 0;
                if (state.StockByDrug != null) state.StockByDrug.Clear();
            }
            catch { }
        }

        // Cursors are real two-way doors. Outside marker -> interior
        // teleport; interior marker -> back outside teleport. No inventory
        // movement happens here.
        static void HandleEntranceCursor(FacilitySpec spec, Vector3 playerPos, bool enabled)
        {
            // Returns at once unless enabled and the spec has an outside door. The green cursor at
            // the door enters and the red cursor at the inside point leaves. Both use
            // MARKER_DRAW_DISTANCE_M for drawing and COLLECT_DISTANCE_M for the prompt and the
            // context key.
            if (!enabled || spec == null || !spec.HasEntranceLocation) return;
            try
            {
                // Without a separate landing point, the operational Location serves as the inside
                // door as well.
                Vector3 insidePoint = spec.HasInteriorEntryLocation ? spec.InteriorEntryLocation : spec.Location;

                // Entry cursor at the outside door.
                float outDist = playerPos.DistanceTo(spec.EntranceLocation);
                if (outDist <= MARKER_DRAW_DISTANCE_M)
                {
                    // EntranceMarkersOn hides only the drawn cylinder; the prompt and key still
                    // work.
                    if (EntranceMarkersOn) DrawEntranceMarker(spec.EntranceLocation, Color.FromArgb(120, 30, 200, 95));
                    if (outDist <= COLLECT_DISTANCE_M)
                    {
                        try { LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to enter " + spec.DisplayName + "."); } catch { }
                        if (!IsGlobalMenuOpen() && GameCompat.IsControlJustPressed(2, Control.Context))
                        {
                            UseFacilityEntrance(spec, insidePoint, true);
                        }
                    }
                }

                // Exit cursor at the inside point.
                float inDist = playerPos.DistanceTo(insidePoint);
                if (inDist <= MARKER_DRAW_DISTANCE_M)
                {
                    if (EntranceMarkersOn) DrawEntranceMarker(insidePoint, Color.FromArgb(120, 200, 60, 60));
                    if (inDist <= COLLECT_DISTANCE_M)
                    {
                        try { LsFunctions.DisplayHelpText("Press ~INPUT_CONTEXT~ to leave " + spec.DisplayName + "."); } catch { }
                        if (!IsGlobalMenuOpen() && GameCompat.IsControlJustPressed(2, Control.Context))
                        {
                            UseFacilityEntrance(spec, spec.EntranceLocation, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("production.entrance.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Draws a translucent vertical cylinder 1.15 m wide and 0.5 m tall, lowered 0.2 m below
        /// the given point.
        /// </summary>
        static void DrawEntranceMarker(Vector3 p, Color color)
        {
            try
            {
                World.DrawMarker(MarkerType.VerticalCylinder,
                    new Vector3(p.X, p.Y, p.Z - 0.2f),
                    Vector3.Zero, Vector3.Zero,
                    new Vector3(1.15f, 1.15f, 0.5f), color);
            }
            catch { }
        }

        /// <summary>
        /// Door teleport in stages scheduled on OtbMainThread. The screen fades out over 350 ms
        /// and, when entering, interior IPLs are requested. The warp follows after 1100 ms when
        /// entering with IPLs, or 450 ms otherwise, and the fade-in is scheduled 350 ms after the
        /// warp callback ends. Calls are refused while a transition is busy or within 2600 ms of
        /// the last accepted one.
        /// </summary>
        static void UseFacilityEntrance(FacilitySpec spec, Vector3 target, bool entering)
        {
            try
            {
                int now = Game.GameTime;
                if (entranceTransitionBusy || now < entranceTransitionUntilMs) return;
                entranceTransitionBusy = true;
                // 2600 ms covers the longest path, the 1100 ms delay plus 350 ms to the fade-in
                // plus the 350 ms fade, with margin left, so repeated presses during a transition
                // do nothing.
                entranceTransitionUntilMs = now + 2600;

                // Screen-wrapped transition so the player never flickers on
                // the wrong side of the fade.
                try { GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_OUT, 350); } catch { }

                // Request the interior IPLs before the warp.
                if (entering && spec.InteriorIpls != null)
                {
                    foreach (string ipl in spec.InteriorIpls)
                    {
                        try { GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_IPL, ipl); }
                        catch { }
                    }
                }
                // Give the IPL time to stream in behind the fade before warping.
                int warpDelay = (entering && spec.InteriorIpls != null) ? 1100 : 450;
                // The player is looked up again inside the callback. If there is no character the
                // warp is skipped, but the finally block still lifts the fade.
                OtbMainThread.ScheduleIn(warpDelay, () =>
                {
                    try
                    {
                        Ped p = LSL.player?.Character;
                        if (p != null && p.Exists())
                        {
                            if (entering)
                            {
                                // Abort if there's no interior at the target yet.
                                int iid = 0;
                                try { iid = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_INTERIOR_AT_COORDS, target.X, target.Y, target.Z); } catch { }
                                // Zero means the game reports no interior at the landing point.
                                // The requested IPLs are released and the warp is cancelled.
                                if (iid == 0)
                                {
                                    if (spec.InteriorIpls != null)
                                        foreach (string ipl in spec.InteriorIpls)
                                        {
                                            try { GTA.Native.Function.Call(GTA.Native.Hash.REMOVE_IPL, ipl); } catch { }
                                        }
                                    try { OtbCrashTrail.Log("production.entrance.noInterior", spec.Key); } catch { }
                                    try { UI.Notify("~r~Couldn't load the " + spec.DisplayName + " interior.~s~ Try again in a moment."); } catch { }
                                    return; // finally{} still lifts the fade
                                }
                                // Pin it so the streamed interior stays loaded.
                                try { GTA.Native.Function.Call(GTA.Native.Hash.PIN_INTERIOR_IN_MEMORY, iid); pinnedEntranceInteriorId = iid; } catch { }
                                // Request collision at the target spot.
                                try { GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_COLLISION_AT_COORD, target.X, target.Y, target.Z); } catch { }
                            }
                            try { GTA.Native.Function.Call(GTA.Native.Hash.SET_ENTITY_COORDS, p, target.X, target.Y, target.Z, false, false, false, true); } catch { }
                            // Leaving first releases the pinned interior, then removes the IPLs
                            // requested on entry.
                            if (!entering)
                            {
                                try
                                {
                                    if (pinnedEntranceInteriorId != 0)
                                    {
                                        GTA.Native.Function.Call(GTA.Native.Hash.UNPIN_INTERIOR, pinnedEntranceInteriorId);
                                        pinnedEntranceInteriorId = 0;
                                    }
                                }
                                catch { }
                                if (spec.InteriorIpls != null)
                                    foreach (string ipl in spec.InteriorIpls)
                                    {
                                        try { GTA.Native.Function.Call(GTA.Native.Hash.REMOVE_IPL, ipl); } catch { }
                                    }
                            }
                            else
                            {
                                // Post-warp watchdog: if the entry landed
                                // outside any interior, send the player back
                                // to the door once.
                                OtbMainThread.ScheduleIn(600, () =>
                                {
                                    try
                                    {
                                        // Runs 600 ms after an entry warp.
                                        // GET_INTERIOR_FROM_ENTITY returning zero means the ped is
                                        // in no interior, so the pin and IPLs are released and the
                                        // player is put back at the outside door.
                                        Ped pp = LSL.player?.Character;
                                        if (pp == null || !pp.Exists()) return;
                                        int nowIid = 0;
                                        try { nowIid = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_INTERIOR_FROM_ENTITY, pp); } catch { }
                                        if (nowIid == 0)
                                        {
                                            try { OtbCrashTrail.Log("production.entrance.fellOut", spec.Key); } catch { }
                                            // Release the pin.
                                            try { if (pinnedEntranceInteriorId != 0) { GTA.Native.Function.Call(GTA.Native.Hash.UNPIN_INTERIOR, pinnedEntranceInteriorId); pinnedEntranceInteriorId = 0; } } catch { }
                                            if (spec.InteriorIpls != null)
                                                foreach (string ipl in spec.InteriorIpls)
                                                {
                                                    try { GTA.Native.Function.Call(GTA.Native.Hash.REMOVE_IPL, ipl); } catch { }
                                                }
                                            try { GTA.Native.Function.Call(GTA.Native.Hash.SET_ENTITY_COORDS, pp, spec.EntranceLocation.X, spec.EntranceLocation.Y, spec.EntranceLocation.Z, false, false, false, true); } catch { }
                                            try { UI.Notify("~r~" + spec.DisplayName + " interior didn't load right.~s~ Try the door again."); } catch { }
                                        }
                                    }
                                    catch { }
                                });
                            }
                            try { UI.Notify((entering ? "~b~Inside " : "~b~Outside ") + spec.DisplayName + "."); } catch { }
                            try { OtbCrashTrail.Log("production.entrance." + (entering ? "enter" : "exit"), spec.Key + " -> " + target.X.ToString("F1") + "," + target.Y.ToString("F1") + "," + target.Z.ToString("F1")); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("production.entrance.use.ex", ex.Message); } catch { }
                    }
                    finally
                    {
                        // The finally block always schedules the fade-in and clears the busy flag,
                        // even after an early return from the interior check or a caught
                        // exception. The 2600 ms window still applies after that.
                        OtbMainThread.ScheduleIn(350, () =>
                        {
                            try { GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_IN, 350); } catch { }
                            entranceTransitionBusy = false;
                        });
                    }
                });
            }
            catch { entranceTransitionBusy = false; }
        }

        /// <summary>
        /// Draws a cylinder 1.45 m wide under Location, lowered 0.25 m and tinted by Key. MethLab,
        /// WeedFarm and OtherDrugLab get their own colours; any other key, CokeCutRoom included, is
        /// light grey.
        /// </summary>
        static void DrawPickupMarker(FacilitySpec spec)
        {
            try
            {
                // A colored cylinder marker reads at a glance and
                // differentiates the labs by hue.
                Color color = spec.Key == "MethLab"
                    ? Color.FromArgb(190, 80, 150, 255)
                    : spec.Key == "WeedFarm"
                        ? Color.FromArgb(190, 80, 220, 110)
                        : spec.Key == "OtherDrugLab"
                            ? Color.FromArgb(190, 235, 170, 75)
                            : Color.FromArgb(190, 230, 230, 230);
                Vector3 p = new Vector3(spec.Location.X, spec.Location.Y, spec.Location.Z - 0.25f);
                World.DrawMarker(MarkerType.VerticalCylinder, p,
                    Vector3.Zero, Vector3.Zero,
                    new Vector3(1.45f, 1.45f, 0.9f), color);
            }
            catch { }
        }

        /// <summary>
        /// True when any menu in the main LSL menu pool is visible. The door and collect keys check
        /// it so they do not act behind that menu. An exception counts as no menu open.
        /// </summary>
        static bool IsGlobalMenuOpen()
        {
            try { return LSL.LsMenuPool != null && LSL.LsMenuPool.IsAnyMenuOpen(); }
            catch { return false; }
        }

        // --------------------------------------------------------------
        // Bulk collect menu. Pockets take what the player can carry; the
        // vehicle option loads everything into the current StashVehicle.
        // --------------------------------------------------------------

        static void OpenCollectMenu(string key)
        {
            try
            {
                // Builds a new pool with a disabled info row and two action rows each time it
                // opens. An unknown key leaves the previous pool untouched.
                FacilitySpec spec = Catalog.FirstOrDefault(c => c.Key == key);
                if (spec == null) return;
                FacilityState state = GetOrCreate(spec.Key);
                // Stored so the select handler knows which facility the menu belongs to.
                collectFacilityKey = spec.Key;

                collectPool = new MenuPool();
                collectMenu = new UIMenu(spec.DisplayName, "BULK PICKUP", LSL.RightMenuOffset());
                collectPool.Add(collectMenu);

                collectInfoItem = new UIMenuItem("Ready stock", "Product sitting at this facility.");
                collectInfoItem.Enabled = false;
                collectMenu.AddItem(collectInfoItem);

                collectPocketItem = new UIMenuItem("Take to pockets", "Take as much as you can carry. Any overflow stays at the lab.");
                collectMenu.AddItem(collectPocketItem);

                collectVehicleItem = new UIMenuItem("Load into stash vehicle", "Move the full ready batch into your current stash vehicle inventory.");
                collectMenu.AddItem(collectVehicleItem);

                collectMenu.OnItemSelect += new ItemSelectEvent(OnCollectMenuSelect);
                // Labels and enabled states are filled in before the menu becomes visible.
                RefreshCollectMenu(spec, state);
                collectMenu.Visible = true;
                try { LsFunctions.PlayTheSound(); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("production.menu.open.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Sends a choice to the pocket or vehicle transfer, refreshes the labels, and closes the
        /// menu once the buffer is empty. Choosing anything else only refreshes.
        /// </summary>
        static void OnCollectMenuSelect(UIMenu sender, UIMenuItem item, int index)
        {
            try
            {
                FacilitySpec spec = Catalog.FirstOrDefault(c => c.Key == collectFacilityKey);
                if (spec == null) return;
                FacilityState state = GetOrCreate(spec.Key);

                if (item == collectPocketItem)
                {
                    CollectToPockets(spec, state);
                }
                else if (item == collectVehicleItem)
                {
                    CollectToStashVehicle(spec, state);
                }

                RefreshCollectMenu(spec, state);
                // With stock remaining the menu stays open, so another transfer can follow.
                if (TotalBufferGrams(spec, state) <= 0 && collectMenu != null) collectMenu.Visible = false;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("production.menu.select.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// The info row shows current over max grams. The pocket row is enabled whenever there is
        /// stock and shows the remaining carry room or 'full'. The vehicle row needs both stock and
        /// a saved stash vehicle.
        /// </summary>
        static void RefreshCollectMenu(FacilitySpec spec, FacilityState state)
        {
            try
            {
                int buffered = TotalBufferGrams(spec, state);
                if (collectInfoItem != null)
                    collectInfoItem.SetRightLabel(FormatAmount(buffered) + " / " + spec.MaxBufferGrams + "g");

                if (collectPocketItem != null)
                {
                    collectPocketItem.Enabled = buffered > 0;
                    // Capacity is clamped at zero, so a negative value reads as 'full'.
                    int capacity = Math.Max(0, LSL.AvailableDrugCarryCapacityGrams());
                    collectPocketItem.SetRightLabel(capacity > 0 ? "carry " + FormatAmount(capacity) : "full");
                }

                if (collectVehicleItem != null)
                {
                    bool hasVehicle = HasSavedStashVehicle();
                    collectVehicleItem.Enabled = buffered > 0 && hasVehicle;
                    collectVehicleItem.SetRightLabel(hasVehicle ? "stash" : "set car first");
                }
                if (collectMenu != null) collectMenu.RefreshIndex();
            }
            catch { }
        }

        /// <summary>
        /// Moves as much of the snapshot as the carry inventory accepts, one drug at a time in
        /// snapshot order. LSL.TryAddPlayerDrugCarry reports how much went to pockets and how much
        /// to the gym bag, and only that amount leaves the buffer. Example: 50 g of room with 40 g
        /// of A and 30 g of B moves all of A, then 10 g of B, leaving 20 g at the lab.
        /// </summary>
        static void CollectToPockets(FacilitySpec spec, FacilityState state)
        {
            try
            {
                var stock = StockSnapshot(spec, state);
                int buffered = stock.Values.Sum();
                if (buffered <= 0) { Notify("~o~Production:~s~ nothing ready at the " + spec.DisplayName + "."); return; }

                // When room is zero, nothing moves and nothing is saved.
                int room = Math.Max(0, LSL.AvailableDrugCarryCapacityGrams());
                if (room <= 0) { Notify("~o~Production:~s~ your pockets and gym bag are full. Use the stash vehicle option."); return; }

                int remaining = room;
                int moved = 0;
                int gymMoved = 0;
                var movedStock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in stock)
                {
                    if (remaining <= 0) break;
                    int take = Math.Min(kv.Value, remaining);
                    if (take <= 0) continue;
                    int pocketMoved, gymMovedNow, stillRoom;
                    // A drug the carry system rejects stays at the lab, and later drugs still get
                    // the remaining room.
                    if (!LSL.TryAddPlayerDrugCarry(kv.Key, take, out pocketMoved, out gymMovedNow, out stillRoom))
                        continue;
                    // The accepted amount can be below the request. Removing exactly that amount
                    // keeps the buffer and the inventory in step.
                    take = pocketMoved + gymMovedNow;
                    if (take <= 0) continue;
                    gymMoved += gymMovedNow;
                    RemoveBufferGrams(spec, state, kv.Key, take);
                    movedStock[kv.Key] = take;
                    moved += take;
                    remaining -= take;
                }

                if (moved <= 0) { Notify("~r~Production:~s~ couldn't add product to inventory."); return; }

                // The save is written only when something actually moved.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { OtbVisibleActions.PlaySafehouseTransfer(false, 2300); } catch { }

                Notify("~g~Production:~s~ collected ~y~" + FormatStockSummary(movedStock) + "~s~ from " + spec.DisplayName + (gymMoved > 0 ? " ~y~Gym bag:~s~ " + FormatAmount(gymMoved) + "." : ".") + (TotalBufferGrams(spec, state) > 0 ? " (~o~" + FormatAmount(TotalBufferGrams(spec, state)) + " left~s~)." : ""));
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("production.collect.pocket.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Moves the entire snapshot into the live stash vehicle with no capacity check. It then
        /// empties the buffer, refreshes and saves the vehicle stash, and writes the main save.
        /// Drugs flagged SupportsOunces are split into whole ounces plus leftover grams; other
        /// drugs go in as grams.
        /// </summary>
        static void CollectToStashVehicle(FacilitySpec spec, FacilityState state)
        {
            try
            {
                var stock = StockSnapshot(spec, state);
                int buffered = stock.Values.Sum();
                if (buffered <= 0) { Notify("~o~Production:~s~ nothing ready at the " + spec.DisplayName + "."); return; }
                if (!HasSavedStashVehicle()) { Notify("~o~Production:~s~ choose a stash car from My Garage first."); return; }

                // pStashVehicle is the live StashVehicle instance for this
                // character. Move the buffer into it, then refresh and save it.
                StashVehicle sv = LSL.pStashVehicle;
                if (sv == null) { Notify("~o~Production:~s~ stash vehicle is not loaded yet."); return; }

                foreach (var kv in stock)
                {
                    DrugInfo d;
                    if (LSL.DrugsByKey.TryGetValue(kv.Key, out d) && d.SupportsOunces)
                    {
                        // Integer split: 60 g gives 2 ounces, and 60 % 28 leaves 4 g.
                        int ounces = kv.Value / 28;
                        int grams = kv.Value % 28;
                        if (ounces > 0) sv.AddOunces(kv.Key, ounces);
                        if (grams > 0) sv.AddGrams(kv.Key, grams);
                    }
                    else
                    {
                        sv.AddGrams(kv.Key, kv.Value);
                    }
                }

                // The buffer is cleared only after every entry has been added to the vehicle.
                ClearBuffer(spec, state);
                try { sv.UpdateCarStash(); } catch { }
                try { sv.SaveToFile(); } catch { }
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { OtbVisibleActions.PlayStashVehicleTransfer(sv.drugCar, true, 2600); } catch { }

                Notify("~g~Production:~s~ loaded ~y~" + FormatStockSummary(stock) + "~s~ into your stash vehicle.");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("production.collect.vehicle.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// A stash vehicle counts only when the live object exists and reports a saved car. Errors
        /// count as none.
        /// </summary>
        static bool HasSavedStashVehicle()
        {
            try { StashVehicle sv = LSL.pStashVehicle; return sv != null && sv.HasSavedStashVehicle; }
            catch { return false; }
        }

        /// <summary>
        /// Grams are floored at zero. From 28 g upward, the ounce text from LsFunctions.GramsToOz
        /// is appended in brackets, while 27 stays plain '27g'.
        /// </summary>
        static string FormatAmount(int grams)
        {
            try
            {
                grams = Math.Max(0, grams);
                if (grams >= 28) return grams + "g (" + LsFunctions.GramsToOz(grams) + ")";
                return grams + "g";
            }
            catch { return Math.Max(0, grams) + "g"; }
        }

        /// <summary>
        /// Same four-entry, name-sorted layout as FormatHectorOrderSummary, but the grams are used
        /// as given. Empty or all-zero stock reads '0g', and an error reads 'product'.
        /// </summary>
        static string FormatStockSummary(Dictionary<string, int> stock)
        {
            try
            {
                if (stock == null || stock.Count == 0) return "0g";
                var parts = new List<string>();
                foreach (var kv in stock.Where(kv => kv.Value > 0).OrderBy(kv => DrugDisplayName(kv.Key)))
                {
                    parts.Add(DrugDisplayName(kv.Key) + " " + FormatAmount(kv.Value));
                    if (parts.Count >= 4) break;
                }
                int hidden = stock.Count(kv => kv.Value > 0) - parts.Count;
                string s = string.Join(", ", parts);
                if (hidden > 0) s += " +" + hidden + " more";
                return string.IsNullOrEmpty(s) ? "0g" : s;
            }
            catch { return "product"; }
        }

        /// <summary>
        /// Uses the display name from LSL.DrugsByKey when it is non-empty, otherwise the raw key,
        /// or 'Product' for an empty key.
        /// </summary>
        static string DrugDisplayName(string key)
        {
            try { DrugInfo d; if (LSL.DrugsByKey.TryGetValue(key ?? "", out d) && d != null && !string.IsNullOrEmpty(d.DisplayName)) return d.DisplayName; }
            catch { }
            return string.IsNullOrEmpty(key) ? "Product" : key;
        }

        /// <summary>
        /// Notification wrapper that swallows UI errors, so callers need no try block of their own.
        /// </summary>
        static void Notify(string msg)
        {
            try { UI.Notify(msg); } catch { }
        }

        /// <summary>
        /// Target for waypoints and blips: the outside door when a lab has one, otherwise Location,
        /// and the zero vector for a null spec.
        /// </summary>
        static Vector3 RouteLocation(FacilitySpec spec)
        {
            try
            {
                if (spec != null && spec.HasEntranceLocation) return spec.EntranceLocation;
            }
            catch { }
            return spec != null ? spec.Location : Vector3.Zero;
        }

        /// <summary>
        /// Creates the pickup blip once, with its own sprite, colour, name and GPS route. An
        /// existing blip that still exists is kept; one that no longer exists is replaced.
        /// </summary>
        static void EnsureHectorLabBlip(FacilitySpec spec)
        {
            try
            {
                if (spec == null) return;
                if (pendingHectorBlip != null)
                {
                    try { if (pendingHectorBlip.Exists()) return; } catch { }
                    pendingHectorBlip = null;
                }
                pendingHectorBlip = World.CreateBlip(RouteLocation(spec));
                if (pendingHectorBlip != null)
                {
                    try { pendingHectorBlip.Sprite = (BlipSprite)478; } catch { }
                    try { pendingHectorBlip.Color = (BlipColor)66; } catch { }
                    try { pendingHectorBlip.Name = "Hector Lab Pickup"; } catch { }
                    try { pendingHectorBlip.ShowRoute = true; } catch { }
                    try { GTA.Native.Function.Call(GTA.Native.Hash.SET_BLIP_ROUTE, pendingHectorBlip, true); } catch { }
                    try { GTA.Native.Function.Call(GTA.Native.Hash.SET_BLIP_ROUTE_COLOUR, pendingHectorBlip, 5); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the pickup blip and its route, then resets all four pending fields. The fields
        /// are reset even if the blip cleanup throws.
        /// </summary>
        static void ClearHectorLabPickup()
        {
            try
            {
                if (pendingHectorBlip != null)
                {
                    try { pendingHectorBlip.ShowRoute = false; } catch { }
                    try { if (pendingHectorBlip.Exists()) pendingHectorBlip.Delete(); } catch { }
                }
            }
            catch { }
            pendingHectorBlip = null;
            pendingHectorOrder = null;
            pendingHectorFacilityKey = "";
            pendingHectorPaid = false;
        }

        /// <summary>
        /// Game time of the last weed-blip sweep; it limits the sweep to once every 5000 ms.
        /// </summary>
        static int lastWeedBlipSweepAt;

        /// <summary>
        /// Creates one map blip per facility at RouteLocation and caches it in facilityBlips. Only
        /// the first call for a key creates a blip; later calls just run the weed sweep and return.
        /// </summary>
        static void EnsureBlip(FacilitySpec spec)
        {
            try
            {
                SweepOldWeedFarmBlips(spec);
                if (facilityBlips.ContainsKey(spec.Key) && facilityBlips[spec.Key] != null) return;
                GTA.Blip b = World.CreateBlip(RouteLocation(spec));
                if (b != null)
                {
                    // Each lab gets a drug-flavored icon and color so the map
                    // reads at a glance; the cursor marker is the real destination.
                    try
                    {
                        if (spec.Key == "MethLab") b.Sprite = (BlipSprite)51;
                        else if (spec.Key == "WeedFarm") b.Sprite = (BlipSprite)469;
                        else if (spec.Key == "CokeCutRoom") b.Sprite = (BlipSprite)140;
                        else if (spec.Key == "OtherDrugLab") b.Sprite = (BlipSprite)51;
                        else b.Sprite = BlipSprite.Standard;
                    }
                    catch { b.Sprite = BlipSprite.Standard; }
                    // CokeCutRoom and unknown keys have no colour case and fall through to white.
                    b.Color = spec.Key == "MethLab" ? BlipColor.Blue
                        : spec.Key == "WeedFarm" ? BlipColor.Green
                        : spec.Key == "OtherDrugLab" ? (BlipColor)66
                        : BlipColor.White;
                    try { GTA.Native.Function.Call(GTA.Native.Hash.SET_BLIP_SCALE, b, 0.95f); } catch { }
                    // Not short-range, so the blip stays on the map at any distance.
                    try { GTA.Native.Function.Call(GTA.Native.Hash.SET_BLIP_AS_SHORT_RANGE, b, false); } catch { }
                    try { b.Name = "OnTheBlock: " + spec.DisplayName; } catch { }
                    facilityBlips[spec.Key] = b;
                }
            }
            catch { }
        }

        // Removes stale blips left near old weed farm sites.
        static void SweepOldWeedFarmBlips(FacilitySpec spec)
        {
            try
            {
                // Runs only for WeedFarm and at most every 5000 ms. It walks every blip in the
                // world, not just the ones made here, and deletes any within
                // MARKER_DRAW_DISTANCE_M of the listed sites. Blips within 6 m of the current
                // route point survive, which keeps the live farm blip and a pickup blip at the
                // same door.
                if (spec == null || !string.Equals(spec.Key, "WeedFarm", StringComparison.Ordinal)) return;
                int now = Game.GameTime;
                if (now - lastWeedBlipSweepAt < 5000) return;
                lastWeedBlipSweepAt = now;
                Vector3 liveWeed = RouteLocation(spec);
                // The sites include the current Location, so a blip placed on the interior point
                // is also removed.
                Vector3[] oldSites = new[]
                {
                    spec.Location,
                    new Vector3(2872.954f, 4457.962f, 48.52f),
                    new Vector3(2208.7f, 5577.6f, 53.7f),
                };
                foreach (GTA.Blip b in World.GetAllBlips())
                {
                    try
                    {
                        if (b == null || !b.Exists()) continue;
                        Vector3 bp = b.Position;
                        if (bp.DistanceTo(liveWeed) <= 6f) continue;
                        bool nearOld = false;
                        foreach (Vector3 s in oldSites)
                        {
                            if (bp.DistanceTo(s) <= MARKER_DRAW_DISTANCE_M) { nearOld = true; break; }
                        }
                        if (!nearOld) continue;
                        b.Delete();
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("production.weedblips.sweep.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Teardown: deletes the cached facility blips, clears the pending dealer pickup without
        /// returning its stock, and despawns props. Ownership and buffers are left untouched.
        /// </summary>
        public static void ClearAllBlips()
        {
            foreach (KeyValuePair<string, GTA.Blip> kv in facilityBlips)
            {
                try { if (kv.Value != null) kv.Value.Delete(); } catch { }
            }
            facilityBlips.Clear();
            ClearHectorLabPickup();
            ClearAllProps();
        }

        // --------------------------------------------------------------
        // Ambient props near purchased facilities. Per-facility sets use
        // bkr_prop_* models positioned relative to the facility Location.
        // Despawned once the player is out of range.
        // --------------------------------------------------------------

        // Rough ambient layouts per facility (model, offset x,y,z, heading).
        // All catalog facilities currently have SpawnProps = false; these
        // models are also swept as production clutter.
        static readonly Dictionary<string, (string model, float dx, float dy, float dz, float head)[]> PropLayout =
            new Dictionary<string, (string, float, float, float, float)[]>(StringComparer.Ordinal)
        {
            { "MethLab", new[] {
                ("bkr_prop_meth_table01a", 0f, 0f, 0f, 0f),
                ("bkr_prop_meth_bigtub01a", 1.8f, 0.4f, 0f, 90f),
                ("bkr_prop_meth_pottable01a", -1.8f, 0.2f, 0f, 270f),
                ("bkr_prop_meth_sacid_01a", 0.3f, 1.7f, 0f, 0f),
            } },
            { "WeedFarm", new[] {
                ("bkr_prop_weed_lrg_01a", 0f, 0f, 0f, 0f),
                ("bkr_prop_weed_lrg_01a", 1.6f, 0f, 0f, 0f),
                ("bkr_prop_weed_med_01a", -1.6f, 0f, 0f, 0f),
                ("bkr_prop_weed_med_01a", 0f, 1.6f, 0f, 0f),
                ("bkr_prop_weed_01_small_01b", 1.6f, 1.6f, 0f, 0f),
                ("bkr_prop_weed_01_small_01c", -1.6f, 1.6f, 0f, 0f),
            } },
            { "CokeCutRoom", new[] {
                ("bkr_prop_coke_table01a", 0f, 0f, 0f, 0f),
                ("bkr_prop_coke_block01a", 0.3f, 0.3f, 0.9f, 0f),
                ("bkr_prop_coke_scale_01a", -0.3f, 0.2f, 0.9f, 0f),
                ("bkr_prop_coke_block01a", 1.8f, 0f, 0f, 0f),
            } },
            { "OtherDrugLab", new[] {
                ("bkr_prop_coke_table01a", 0f, 0f, 0f, 0f),
                ("bkr_prop_coke_scale_01a", -0.4f, 0.2f, 0.9f, 0f),
                ("bkr_prop_meth_sacid_01a", 1.3f, 0.1f, 0f, 90f),
                ("bkr_prop_weed_bigbag_01a", -1.4f, -0.2f, 0f, 270f),
            } },
        };

        /// <summary>
        /// Props spawned per facility key. DespawnProps replaces a key's list with an empty one
        /// rather than removing the key.
        /// </summary>
        static readonly Dictionary<string, List<GTA.Prop>> facilityProps =
            new Dictionary<string, List<GTA.Prop>>(StringComparer.Ordinal);

        /// <summary>
        /// Spawns the layout around Location once every valid model is loaded. Model requests do
        /// not block, so early calls only request and return, and spawning happens on a later slow
        /// pass. Models missing from the game data are skipped and do not hold up the rest.
        /// </summary>
        static void EnsureProps(FacilitySpec spec)
        {
            try
            {
                if (spec == null) return;
                // Facilities with props turned off get their clutter swept instead.
                if (!spec.SpawnProps)
                {
                    SweepDisabledFacilityProps(spec);
                    return;
                }
                (string model, float dx, float dy, float dz, float head)[] layout;
                if (!PropLayout.TryGetValue(spec.Key, out layout) || layout == null || layout.Length == 0) return;

                List<GTA.Prop> spawned;
                if (!facilityProps.TryGetValue(spec.Key, out spawned) || spawned == null)
                {
                    spawned = new List<GTA.Prop>();
                    facilityProps[spec.Key] = spawned;
                }

                // Already spawned (and still alive)? Skip.
                spawned.RemoveAll(p => p == null || !p.Exists());
                // Props that no longer exist are pruned first. The set counts as complete once the
                // live count reaches the layout length.
                if (spawned.Count >= layout.Length) return;

                // Pre-load models; wait until all valid ones are loaded.
                bool allLoaded = true;
                foreach (var row in layout)
                {
                    var m = new GTA.Model(row.model);
                    if (!m.IsInCdImage || !m.IsValid) continue;   // skip missing models up front, don't stall on them
                    if (!m.IsLoaded) { m.Request(); allLoaded = false; }
                }
                // If any model is still loading, nothing spawns this call; a later pass finds the
                // requested models ready.
                if (!allLoaded) return;

                foreach (var row in layout)
                {
                    try
                    {
                        var m = new GTA.Model(row.model);
                        if (!m.IsInCdImage || !m.IsLoaded) continue;
                        Vector3 pos = new Vector3(
                            spec.Location.X + row.dx,
                            spec.Location.Y + row.dy,
                            spec.Location.Z + row.dz);
                        // Rows with zero vertical offset are placed on the ground; raised rows
                        // keep their exact height above Location.
                        GTA.Prop p = World.CreateProp(m, pos, new Vector3(0f, 0f, row.head), false, row.dz == 0f);
                        try { m.MarkAsNoLongerNeeded(); } catch { }
                        if (p == null) continue;
                        try { p.IsPositionFrozen = true; } catch { }
                        try { p.IsPersistent = true; } catch { }
                        spawned.Add(p);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the props tracked here for the facility, then every prop within
        /// PROP_SWEEP_RADIUS_M of Location whose model matches a known production model, whoever
        /// created it.
        /// </summary>
        static void SweepDisabledFacilityProps(FacilitySpec spec)
        {
            try
            {
                if (spec == null) return;
                DespawnProps(spec.Key);
                // Remove known production prop models near the facility.
                GTA.Prop[] strays = World.GetNearbyProps(spec.Location, PROP_SWEEP_RADIUS_M);
                if (strays == null || strays.Length == 0) return;
                foreach (GTA.Prop prop in strays)
                {
                    try
                    {
                        if (prop == null || !prop.Exists()) continue;
                        if (!IsProductionPropModel(prop.Model)) continue;
                        // Persistence is cleared before deletion.
                        try { prop.IsPersistent = false; } catch { }
                        prop.Delete();
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches a model hash against every PropLayout model and every ProductionPropModelNames
        /// entry. Hashes are recomputed from the names on each call, so the cost grows with both
        /// lists and with the number of props swept.
        /// </summary>
        static bool IsProductionPropModel(GTA.Model model)
        {
            try
            {
                int hash = model.Hash;
                foreach (var pair in PropLayout)
                {
                    var rows = pair.Value;
                    if (rows == null) continue;
                    foreach (var row in rows)
                    {
                        try { if (hash == new GTA.Model(row.model).Hash) return true; } catch { }
                    }
                }
                foreach (string extra in ProductionPropModelNames)
                {
                    try { if (hash == new GTA.Model(extra).Hash) return true; } catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Extra model names treated as production clutter by the sweep. A name that also appears
        /// in PropLayout simply matches on the first list.
        /// </summary>
        static readonly string[] ProductionPropModelNames = new[]
        {
            // Lab / cut-table clutter models.
            "bkr_prop_coke_bakingsoda", "bkr_prop_coke_bakingsoda_o", "bkr_prop_coke_block01a", "bkr_prop_coke_block_01a",
            "bkr_prop_coke_cut_01", "bkr_prop_coke_fullmetalbowl_02", "bkr_prop_coke_fullscoop_01a",
            "bkr_prop_coke_metalbowl_01", "bkr_prop_coke_metalbowl_02", "bkr_prop_coke_metalbowl_03",
            "bkr_prop_coke_mixer_01", "bkr_prop_coke_mixtube_02", "bkr_prop_coke_mixtube_03",
            "bkr_prop_coke_plasticbowl_01", "bkr_prop_coke_powder_01", "bkr_prop_coke_powder_02",
            "bkr_prop_coke_scale_01a", "bkr_prop_coke_scale_01", "bkr_prop_coke_spatula_01",
            "bkr_prop_coke_striplamp_long_01a", "bkr_prop_coke_table01a", "bkr_prop_coke_tablepowder",
            "bkr_prop_coke_testtubes", "bkr_prop_coke_tube_01", "bkr_prop_coke_tub_01a",
            "bkr_prop_meth_acetone", "bkr_prop_meth_ammonia", "bkr_prop_meth_bigbag_01a",
            "bkr_prop_meth_bigbag_02a", "bkr_prop_meth_bigbag_03a", "bkr_prop_meth_bigtub01a",
            "bkr_prop_meth_hcacid", "bkr_prop_meth_lithium", "bkr_prop_meth_openbag_01a",
            "bkr_prop_meth_phosphorus", "bkr_prop_meth_pottable01a", "bkr_prop_meth_pseudoephedrine",
            "bkr_prop_meth_sacid", "bkr_prop_meth_sacid_01a", "bkr_prop_meth_scoop_01a",
            "bkr_prop_meth_smallbag_01a", "bkr_prop_meth_smashedtray_01", "bkr_prop_meth_smashedtray_02",
            "bkr_prop_meth_table01a", "bkr_prop_meth_toulene", "bkr_prop_meth_tray_01a", "bkr_prop_meth_watertower",
            "bkr_prop_weed_01_small_01a", "bkr_prop_weed_01_small_01b", "bkr_prop_weed_01_small_01c",
            "bkr_prop_weed_bigbag_01a", "bkr_prop_weed_bigbag_02a", "bkr_prop_weed_bigbag_03a",
            "bkr_prop_weed_bigbag_open_01a", "bkr_prop_weed_bucket_01a", "bkr_prop_weed_dry_01a",
            "bkr_prop_weed_lrg_01a", "bkr_prop_weed_med_01a", "bkr_prop_weed_plantpot_stack_01a",
            "bkr_prop_weed_scales_01a", "bkr_prop_weed_smallbag_01a", "bkr_prop_weed_table_01a",
            "prop_weed_01", "prop_weed_02", "prop_weed_block_01", "prop_weed_bottle", "prop_weed_tub_01", "prop_weed_tub_01b",
        };

        /// <summary>
        /// Deletes the live tracked props for one key and leaves an empty list under it. An unknown
        /// key also gets an empty list.
        /// </summary>
        static void DespawnProps(string key)
        {
            try
            {
                List<GTA.Prop> list;
                if (facilityProps.TryGetValue(key, out list) && list != null)
                {
                    foreach (GTA.Prop p in list)
                    {
                        try { if (p != null && p.Exists()) p.Delete(); } catch { }
                    }
                }
                facilityProps[key] = new List<GTA.Prop>();
            }
            catch { }
        }

        // Full teardown for a new-game style wipe.
        public static void ClearAllProps()
        {
            try
            {
                // Keys are copied first because DespawnProps writes into facilityProps, and
                // changing a dictionary while enumerating it throws.
                foreach (string k in new List<string>(facilityProps.Keys)) DespawnProps(k);
                facilityProps.Clear();
            }
            catch { }
        }

        // ---- Save / Load ----

        public static XElement Save()
        {
            // Writes one Facility element per entry in stateByKey, including unowned entries
            // created by GetOrCreate, with each field as an attribute. Each positive flexible
            // entry gets a Stock child. Game-time stamps are written as raw values, and Load
            // clamps them against the clock it sees.
            var root = new XElement("Production");
            foreach (KeyValuePair<string, FacilityState> kv in stateByKey)
            {
                var s = kv.Value;
                var el = new XElement("Facility",
                    new XAttribute("key", kv.Key),
                    new XAttribute("owned", s.Owned),
                    new XAttribute("buffer", s.BufferGrams),
                    new XAttribute("lastTick", s.LastProductionTickGameTime),
                    new XAttribute("raidActive", s.RaidActive),
                    new XAttribute("raidStartedAt", s.RaidStartedGameTime),
                    new XAttribute("flexCursor", s.FlexCursor));
                if (s.StockByDrug != null)
                {
                    foreach (var row in s.StockByDrug
                        .Where(kv2 => kv2.Value > 0))
                    {
                        el.Add(new XElement("Stock",
                            new XAttribute("drug", row.Key),
                            new XAttribute("grams", row.Value)));
                    }
                }
                root.Add(el);
            }
            return root;
        }

        public static void Load(XElement el)
        {
            // Existing state is discarded first. A null element leaves every facility unowned
            // until GetOrCreate refills them.
            stateByKey.Clear();
            if (el == null) return;
            foreach (XElement f in el.Elements("Facility"))
            {
                try
                {
                    // Each facility is parsed inside its own try, so a bad element is skipped
                    // without stopping the rest. Missing attributes default to zero or false.
                    string key = (string)f.Attribute("key") ?? "";
                    if (string.IsNullOrEmpty(key)) continue;
                    var s = new FacilityState
                    {
                        Owned = (bool?)f.Attribute("owned") ?? false,
                        BufferGrams = (int?)f.Attribute("buffer") ?? 0,
                        LastProductionTickGameTime = (int?)f.Attribute("lastTick") ?? 0,
                        RaidActive = (bool?)f.Attribute("raidActive") ?? false,
                        RaidStartedGameTime = (int?)f.Attribute("raidStartedAt") ?? 0,
                        FlexCursor = (int?)f.Attribute("flexCursor") ?? 0,
                    };
                    // Saved timestamps come from an earlier game clock; keep them from lying ahead of this one.
                    int loadNow = Game.GameTime;
                    // Example: a stamp of 900000 loaded when GameTime is 5000 becomes 5000.
                    // Production then waits one full interval from now instead of stalling until
                    // the clock reaches the old value.
                    if (s.LastProductionTickGameTime > loadNow) s.LastProductionTickGameTime = loadNow;
                    if (s.RaidStartedGameTime > loadNow) s.RaidStartedGameTime = loadNow;
                    // Only Stock rows with a non-empty drug key and positive grams are kept.
                    foreach (XElement st in f.Elements("Stock"))
                    {
                        string dk = (string)st.Attribute("drug") ?? "";
                        int gr = (int?)st.Attribute("grams") ?? 0;
                        if (!string.IsNullOrEmpty(dk) && gr > 0) s.StockByDrug[dk] = gr;
                    }
                    FacilitySpec spec = Catalog.FirstOrDefault(c => c.Key == key);
                    // A flexible lab saved with a buffer but no Stock rows gets the whole amount
                    // assigned to one drug picked by SelectProductionDrug, which also advances
                    // FlexCursor.
                    if (spec != null && spec.FlexibleDrugCatalog && s.StockByDrug.Count == 0 && s.BufferGrams > 0)
                    {
                        string seeded = SelectProductionDrug(spec, s);
                        if (!string.IsNullOrEmpty(seeded)) s.StockByDrug[seeded] = s.BufferGrams;
                    }
                    // Flexible labs then recompute BufferGrams from their per-drug stock so the
                    // two agree.
                    if (spec != null && spec.FlexibleDrugCatalog) s.BufferGrams = TotalBufferGrams(spec, s);
                    // States for keys not in Catalog are kept and saved again, but Tick never
                    // visits them.
                    stateByKey[key] = s;
                }
                catch { }
            }
        }
    }
}
