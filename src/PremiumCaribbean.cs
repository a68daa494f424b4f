using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia {
    // Premium-only smuggling run. State machine walked by Tick
    // (called from the main Tick when IsPremium).
    //
    // Flow:
    //   Idle → player picks menu, confirms cost → TravelOut
    //   TravelOut → blip drops; polled every tick for player proximity → AtSupplyPoint
    //   AtSupplyPoint → auto-deduct wholesale, add cargo to inventory, spawn pursuit,
    //                   blip the Vespucci return dock → TravelBack
    //   TravelBack → if player dies: Failed
    //                else if player is further than DespawnDistanceM from the supply point: Delivered
    //                else if pursuit timed out: Delivered anyway
    //                else keep polling
    //   Delivered/Failed → despawn pursuit and supplier, cooldown timer start
    //
    // The cargo is just inventory units + a sale-price multiplier for
    // FreshCargoDurationGameMin after delivery. No physical drug item
    // is spawned.
    internal static class PremiumCaribbean {
        /// <summary>
        /// Only TravelOut, AtSupplyPoint and TravelBack count as an active run. Delivered and
        /// Failed are set briefly, and FinishRun always ends in Idle.
        /// </summary>
        public enum State { Idle, TravelOut, AtSupplyPoint, TravelBack, Delivered, Failed }
        public static State CurrentState { get; private set; } = State.Idle;
        /// <summary>
        /// Holds every boat, helicopter and crew ped spawned by SpawnPursuit. It is emptied only by
        /// DespawnPursuit, so a fail path that skips despawning leaves these handles in the list
        /// for the next run.
        /// </summary>
        private static List<int> pursuitEntityHandles = new List<int>();
        /// <summary>
        /// A handle of 0 means nothing was spawned or it was already cleaned up. DespawnSupplier
        /// relies on this to skip entities.
        /// </summary>
        private static int supplierBoatHandle = 0;
        private static int supplierPedHandle = 0;
        private static int supplierCrateHandle = 0;

        private const float  ARRIVAL_DISTANCE_M = 50f;   // how close the player needs to be to drop point
        /// <summary>
        /// Converts in-game minutes to real milliseconds. For example, the default 30-minute
        /// cooldown is 30 * 2000 = 60000 ms. It is also reused below as the model-load timeout.
        /// </summary>
        private const int    MS_PER_GAME_MIN = 2000;
        // Pursuit is timeboxed at 5 minutes. If the player is still alive at
        // this mark, the pursuit despawns and the player keeps the smuggled drugs
        // and is presumed to have escaped. This prevents the run from being stuck
        // in TravelBack forever.
        private const int    PURSUIT_MAX_DURATION_MS = 300000;

        /// <summary>
        /// Timestamp of the last processed tick, used for the one-second throttle in Tick.
        /// </summary>
        private static int lastTickGameTime = 0;

        public static bool Enabled = true;
        /// <summary>
        /// Holds only while GameTime is below the stored end time. Before any run has finished, the
        /// end time is 0, so there is no cooldown.
        /// </summary>
        public static bool IsOnCooldown    { get { return Game.GameTime < cooldownUntilGameTime; } }
        public static bool IsRunActive =>
              CurrentState == State.TravelOut
           || CurrentState == State.AtSupplyPoint
           || CurrentState == State.TravelBack;
        /// <summary>
        /// Clamped at zero so callers never see a negative remainder once the cooldown has passed.
        /// </summary>
        public static int  CooldownRemainingMs { get { return Math.Max(0, cooldownUntilGameTime - Game.GameTime); } }
        public static bool FreshCargoActive { get { return Game.GameTime < freshCargoUntilGameTime; } }

        // Tunables
        public static int   CooldownGameMin = 30;
        public static int   WholesalePricePerUnit = 30;
        public static int   UnitsPerTrip = 50;
        public static string DrugKey = "Coke";
        public static int   PursuitBoats = 1;
        public static int   PursuitHelis = 1;
        public static float FreshCargoSaleBonus = 1.2f;
        public static int   FreshCargoDurationGameMin = 30;
        public static float DespawnDistanceM = 1500f;

        // Try to start a run. Caller (menu) already checked player bank balance.
        public static bool TryStartRun() {
            if (!Enabled) {
                try { UI.Notify("~r~Smuggling run:~s~ disabled in OnTheBlock.ini."); } catch { }
                return false;
            }
            if (IsRunActive) {
                try { UI.Notify("~o~Smuggling run:~s~ already in progress. Finish it first."); } catch { }
                return false;
            }
            if (IsOnCooldown) {
                int msRemaining = CooldownRemainingMs;
                // Integer division rounds down. For example, 59000 ms left shows as 29 in-game
                // min.
                int gameMinRemaining = msRemaining / MS_PER_GAME_MIN;
                try { UI.Notify("~o~Smuggling run:~s~ on cooldown for " + gameMinRemaining + " in-game min."); } catch { }
                return false;
            }
            if (LSL.CaribbeanSupplyPoints == null || LSL.CaribbeanSupplyPoints.Count == 0) {
                try { UI.Notify("~r~Smuggling run:~s~ no drop points loaded. Check [SMUGGLING_DROPS] in OnTheBlock.ini."); } catch { }
                return false;
            }

            // Pick a random drop point and head out.
            int idx = LSL.rnd.Next(LSL.CaribbeanSupplyPoints.Count);
            Vector3 dropPoint = LSL.CaribbeanSupplyPoints[idx];
            // activePoint serves as the arrival target in TravelOut and as the reference point for
            // the escape distance in TravelBack.
            activePoint = dropPoint;

            // The state changes before spawning, so a failed supplier spawn still leaves a running
            // TravelOut state.
            TransitionTo(State.TravelOut);
            DropBlip(dropPoint);
            // Supplier spawning swallows its own errors. The run proceeds even if no boat, ped or
            // crate appears.
            SpawnSupplier(dropPoint);
            try {
                UI.Notify("~b~Smuggling run:~s~ ~y~supply pickup en route~s~. Get to the marker by boat. Coast guard is active on the return leg.");
            } catch { }
            return true;
        }

        // Spawn a parked dinghy + a supplier ped and a crate at the drop point.
        // All flagged persistent so the game doesn't despawn them while the
        // player travels there. Removed again by DespawnSupplier when the run
        // finishes.
        //
        // The supplier doesn't move; the story is meant to be "they came to
        // you by boat," so waiting at the marker is correct.
        private static void SpawnSupplier(Vector3 dropPoint) {
            try {
                // Parked dinghy right on the drop point so it reads as
                // "they arrived in this."
                Model jetHash = new Model(VehicleHash.Dinghy);
                // Waits up to 2000 ms for the model. If it isn't loaded, the boat is skipped,
                // supplierBoatHandle stays 0, and the ped is not seated.
                if (jetHash.Request(MS_PER_GAME_MIN) && jetHash.IsLoaded) {
                    Vehicle jet = World.CreateVehicle(jetHash, dropPoint, 0f);
                    if (jet != null && jet.Exists()) {
                        jet.IsPersistent = true;
                        supplierBoatHandle = jet.Handle;
                    }
                    jetHash.MarkAsNoLongerNeeded();
                }

                // Supplier ped. Wears + holds nothing - the drug delivery is an
                // inventory operation, not a physical item transfer. BlockPermanentEvents
                // prevents them from reacting to nearby gunfire and fleeing.
                Model pedHash = new Model(LSL.DealerPedHash);
                if (pedHash.Request(MS_PER_GAME_MIN) && pedHash.IsLoaded) {
                    // Raised half a metre so the ped isn't created inside the ground or the boat
                    // hull.
                    Vector3 pedPos = dropPoint + new Vector3(0f, 0f, 0.5f);
                    Ped supplier = World.CreatePed(pedHash, pedPos, 0f);
                    if (supplier != null && supplier.Exists()) {
                        supplier.IsPersistent = true;
                        supplier.BlockPermanentEvents = true;
                        // Stand still and wait for the player.
                        supplier.Task.StandStill(-1);
                        try {
                            // Keep facing the player.
                            supplier.Task.LookAt(LSL.player.Character, -1);
                        } catch { }
                        // The handle is recorded before the seat attempt, so the ped is still
                        // cleaned up if seating throws.
                        supplierPedHandle = supplier.Handle;
                        // Put them in the boat's driver seat. If this fails,
                        // the LookAt + StandStill combo already covers the visual.
                        if (supplierBoatHandle != 0) {
                            try {
                                Vehicle jet = (Vehicle)Entity.FromHandle(supplierBoatHandle);
                                if (jet != null && jet.Exists()) {
                                    supplier.SetIntoVehicle(jet, VehicleSeat.Driver);
                                }
                            } catch { }
                        }
                    }
                    pedHash.MarkAsNoLongerNeeded();
                }

                // Crate prop next to the boat. Hardcoded wood crate
                // is fine; this is decoration only - the inventory transfer
                // happens at the AtSupplyPoint tick, not by walking up to the crate.
                try {
                    Model crateHash = new Model("prop_box_wood02a");
                    if (crateHash.Request(1500) && crateHash.IsLoaded) {
                        // Offset 1 m on each axis so the crate doesn't spawn inside the dinghy.
                        Vector3 cratePos = dropPoint + new Vector3(1f, 1f, 1f);
                        Prop crate = World.CreateProp(crateHash, cratePos, false, true);
                        if (crate != null && crate.Exists()) {
                            crate.IsPersistent = true;
                            supplierCrateHandle = crate.Handle;
                        }
                        crateHash.MarkAsNoLongerNeeded();
                    }
                } catch { }
            } catch {
                // Spawning props/peds is a presentation detail; if anything
                // fails, the inventory transfer in TickAtSupplyPoint
                // still works and the player gets the drugs from the tick.
            }
        }

        // Delete the supplier ped, boat-if-it-still-exists, and crate prop.
        // Called from FinishRun so both success and fail
        // paths clean up presentation entities the same way.
        private static void DespawnSupplier() {
            try {
                if (supplierPedHandle != 0) {
                    try {
                        // Each entity is deleted in its own try block, so one failure doesn't
                        // prevent the other two from being removed.
                        Entity e = Entity.FromHandle(supplierPedHandle);
                        if (e != null && e.Exists()) {
                            try { e.MarkAsNoLongerNeeded(); } catch { }
                            e.Delete();
                        }
                    } catch { }
                    // Reset even if the delete threw, so a later run never acts on a stale handle.
                    supplierPedHandle = 0;
                }
                if (supplierBoatHandle != 0) {
                    try {
                        Entity e = Entity.FromHandle(supplierBoatHandle);
                        if (e != null && e.Exists()) {
                            try { e.MarkAsNoLongerNeeded(); } catch { }
                            e.Delete();
                        }
                    } catch { }
                    supplierBoatHandle = 0;
                }
                if (supplierCrateHandle != 0) {
                    try {
                        Entity e = Entity.FromHandle(supplierCrateHandle);
                        if (e != null && e.Exists()) {
                            try { e.MarkAsNoLongerNeeded(); } catch { }
                            e.Delete();
                        }
                    } catch { }
                    supplierCrateHandle = 0;
                }
            } catch { }
        }

        // Called every tick from the main Tick when IsPremium. Does its own
        // 1-second self-throttle internally so the Tick rate doesn't have to
        // match.
        public static void Tick() {
            if (!Enabled) return;
            if (!IsRunActive) return;
            int now = Game.GameTime;
            // Runs at most once per 1000 ms of game time, whatever the script's tick interval.
            if (now - lastTickGameTime < 1000) return;
            lastTickGameTime = now;

            try {
                // A missing player skips this pass without changing state. The check repeats on
                // the next second.
                if (LSL.player == null || LSL.player.Character == null) return;
                Vector3 playerPos = LSL.player.Character.Position;

                switch (CurrentState) {
                    case State.TravelOut:       TickTravelOut(playerPos, now); break;
                    case State.AtSupplyPoint:   TickAtSupplyPoint(playerPos, now); break;
                    case State.TravelBack:      TickTravelBack(playerPos, now); break;
                }
            } catch { }
        }

        // ==================== STATE TICKS ====================

        private static void TickTravelOut(Vector3 playerPos, int now) {
            float dist = playerPos.DistanceTo(activePoint);
            if (dist <= ARRIVAL_DISTANCE_M) {
                TransitionTo(State.AtSupplyPoint);
            }
            // Otherwise still travelling out, keep polling.
        }

        private static void TickAtSupplyPoint(Vector3 playerPos, int now) {
            // Player has reached the drop point. Auto-resolve: deduct wholesale
            // cost, add cargo to inventory, hand off to pursuit and blip the
            // return dock at Vespucci. If the player can't pay, the run fails
            // and they don't get the cargo.
            int cost = WholesalePricePerUnit * UnitsPerTrip;
            int wallet = Game.Player.Money;
            if (wallet < cost) {
                // Player went broke between menu confirm and arrival.
                // Cooldown still applies, no drugs. Fail the run.
                try { UI.Notify("~r~Smuggling run:~s~ short by $" + (cost - wallet).ToString() + ". Supplier walked. Run failed."); } catch { }
                // No pursuit exists yet at this point, so there is nothing to despawn. The
                // cooldown is still started.
                FinishRun(success: false, despawnPursuit: false);
                return;
            }
            // Money is taken before the inventory write, so on failure the refund restores the
            // exact wallet value read above.
            Game.Player.Money = wallet - cost;

            // Add the drug to player inventory via the generic
            // get/set helpers. An unknown DrugKey makes the add fail.
            bool addOk = TryAddDrugToInventory(DrugKey, UnitsPerTrip);
            if (!addOk) {
                // Refund so the player isn't out the dough for nothing.
                Game.Player.Money = wallet;
                try { UI.Notify("~r~Smuggling run:~s~ inventory error for drug '" + DrugKey + "'. Refunded."); } catch { }
                FinishRun(success: false, despawnPursuit: false);
                return;
            }

            try { UI.Notify("~g~Cargo loaded:~s~ " + UnitsPerTrip + "x " + DrugKey + " at $" + WholesalePricePerUnit + "/u. ~r~Coast guard incoming.~s~ Get back to LS."); } catch { }
            // Pursuit is anchored at the supply point, not at the player or the dock.
            SpawnPursuit(activePoint);
            // Entering TravelBack resets stateEnteredAtGameTime, which starts the
            // PURSUIT_MAX_DURATION_MS timer.
            TransitionTo(State.TravelBack);

            // Re-point the blip at the return dock.
            ClearBlip();
            // This blip is guidance only. Delivery is decided by distance from the supply point,
            // not by reaching this position.
            DropBlip(new Vector3(-1672f, -1131f, 12f));  // Vespucci Beach - typical return dock
        }

        private static void TickTravelBack(Vector3 playerPos, int now) {
            // Ways out of TravelBack:
            //   1. Player dies - cargo lost, run failed.
            //   2. Player gets further than DespawnDistanceM from the supply
            //      point - clean delivery.
            //   3. Pursuit timer expires (PURSUIT_MAX_DURATION_MS) - assume the
            //      player escaped, deliver anyway.
            // Pursuit entities are cleaned up by FinishRun.
            float distFromCargo = playerPos.DistanceTo(activePoint);
            // Death is checked first, so a player who dies beyond DespawnDistanceM still fails the
            // run.
            if (LSL.player.Character.IsDead) {
                // Player died en route to return point: cargo lost, but the
                // run is over either way.
                try {
                    int current = LSL.GetPlayerInventoryAmount(DrugKey);
                    LSL.TrySetPlayerInventoryAmount(DrugKey, Math.Max(0, current - UnitsPerTrip));
                } catch { }
                try { UI.Notify("~r~Smuggling run:~s~ cargo lost. You died on the return. Cooldown applies anyway."); } catch { }
                FinishRun(success: false, despawnPursuit: true);
            } else if (distFromCargo > DespawnDistanceM) {
                TransitionTo(State.Delivered);
                // For example, 30 * 2000 = 60000 ms of fresh-cargo bonus from the delivery moment.
                freshCargoUntilGameTime = now + FreshCargoDurationGameMin * MS_PER_GAME_MIN;
                // Shows the bonus as a percentage. For example, 1.2 gives round(0.2 * 100) = 20,
                // shown as +20%.
                try { UI.Notify("~g~Cargo delivered.~s~ Fresh-cargo bonus active: ~y~+" + ((int)(Math.Round((FreshCargoSaleBonus - 1f) * 100f))) + "%~s~ on every sale for " + FreshCargoDurationGameMin + " in-game min."); } catch { }
                try { PremiumStatsHud.NoteCaribbeanRunCompleted(); } catch { }
                FinishRun(success: true, despawnPursuit: true);
            } else if (now - stateEnteredAtGameTime > PURSUIT_MAX_DURATION_MS) {
                // Pursuit timer measured from entering TravelBack.
                TransitionTo(State.Delivered);
                // The timeout path grants the same bonus window as a clean escape.
                freshCargoUntilGameTime = now + FreshCargoDurationGameMin * MS_PER_GAME_MIN;
                try { UI.Notify("~o~Smuggling run:~s~ coast guard gave up. Cargo delivered."); } catch { }
                FinishRun(success: true, despawnPursuit: true);
            }
        }

        // ==================== PURSUIT COMPOSITION ====================

        // Spawns PursuitBoats patrol boats + PursuitHelis helicopters around
        // the drop point, crewed with cops told to fight the player.
        private static void SpawnPursuit(Vector3 anchor) {
            // Predator patrol boats
            for (int i = 0; i < PursuitBoats; i++) {
                try {
                    // Boats line up 12 m apart along X, starting 20 m off the anchor. For example,
                    // boat 0 is at +20 and boat 1 at +32.
                    Vector3 spawnPos = anchor + new Vector3(20f + i * 12f, 5f, 0f);
                    Model boatModel = new Model(VehicleHash.Predator);
                    if (boatModel.Request(1500) && boatModel.IsLoaded) {
                        Vehicle boat = World.CreateVehicle(boatModel, spawnPos, 0f);
                        if (boat != null && boat.Exists()) {
                            pursuitEntityHandles.Add(boat.Handle);
                            SpawnCrewInVehicle(boat, 2);
                        }
                        boatModel.MarkAsNoLongerNeeded();
                    }
                } catch { }
            }
            // Maverick helicopters
            for (int i = 0; i < PursuitHelis; i++) {
                try {
                    // Every helicopter uses the same offset, 40 m back on X and Y and 60 m up.
                    // With more than one they spawn at the same point.
                    Vector3 spawnPos = anchor + new Vector3(-40f, -40f, 60f);
                    Model maverickModel = new Model(VehicleHash.Maverick);
                    if (maverickModel.Request(1500) && maverickModel.IsLoaded) {
                        Vehicle maverick = World.CreateVehicle(maverickModel, spawnPos, 0f);
                        if (maverick != null && maverick.Exists()) {
                            pursuitEntityHandles.Add(maverick.Handle);
                            SpawnCrewInVehicle(maverick, 1);
                        }
                        maverickModel.MarkAsNoLongerNeeded();
                    }
                } catch { }
            }
        }

        // Adds N cop peds seated in the vehicle (driver first, then
        // passengers), puts them in a player-hostile relationship group and
        // tells them to fight the player, falling back to a vehicle chase.
        private static void SpawnCrewInVehicle(Vehicle veh, int count) {
            try {
                Model pedModel = new Model(PedHash.Cop01SMY);
                if (!pedModel.Request(1500) || !pedModel.IsLoaded) return;
                // Seat -1 is the driver and 0 upward are passengers. For example, count 2 fills
                // seats -1 and 0. A count of 0 or less spawns no crew.
                for (int i = -1; i < count - 1; i++) {   // seats: driver + passenger(s)
                    Ped p = veh.CreatePedOnSeat((VehicleSeat)i, pedModel);
                    if (p == null || !p.Exists()) continue;
                    // Each crew ped's handle joins the pursuit list, so DespawnPursuit removes
                    // them together with their vehicles.
                    pursuitEntityHandles.Add(p.Handle);
                    try { p.RelationshipGroup = World.AddRelationshipGroup("HATES_PLAYER"); } catch { }
                    // VehicleChase is tried only if FightAgainst throws.
                    try { p.Task.FightAgainst(LSL.player.Character); } catch { try { p.Task.VehicleChase(LSL.player.Character); } catch { } }
                }
                pedModel.MarkAsNoLongerNeeded();
            } catch { }
        }

        private static void DespawnPursuit() {
            foreach (int handle in pursuitEntityHandles) {
                try {
                    Entity e = Entity.FromHandle(handle);
                    if (e != null && e.Exists()) {
                        try { e.MarkAsNoLongerNeeded(); } catch { }
                        e.Delete();
                    }
                } catch { }
            }
            // Cleared after the loop so handles that failed to delete are also forgotten.
            pursuitEntityHandles.Clear();
        }

        // ==================== INVENTORY MANIPULATION ====================

        // Wraps the LSL inventory helpers. Reads + writes one drug's
        // count. Returns true on success.
        private static bool TryAddDrugToInventory(string drugKey, int amount) {
            try {
                int current = LSL.GetPlayerInventoryAmount(drugKey);
                // Writes an absolute count of current + amount, so the read and the write must
                // stay together.
                bool ok = LSL.TrySetPlayerInventoryAmount(drugKey, current + amount);
                if (!ok) {
                    try { UI.Notify("~r~Smuggling run:~s~ drug key ~y~" + drugKey + "~s~ not in DrugCatalog. Edit [SMUGGLING_RUN] DRUG in OnTheBlock.ini."); } catch { }
                    return false;
                }
                return true;
            } catch { return false; }
        }

        // ==================== SALE PRICE MULTIPLIER ====================

        // Used when computing the sale price.
        // Returns 1.0f normally; FreshCargoSaleBonus (default 1.2f = +20%)
        // if a smuggling run just delivered. Strictly read-only - never
        // mutates state.
        public static float GetSalePriceMultiplier() {
            // Checked at sale time, so the bonus ends on its own once freshCargoUntilGameTime
            // passes. No reset is needed.
            return FreshCargoActive ? FreshCargoSaleBonus : 1.0f;
        }

        // ==================== STATE TRANSITIONS + BLIP HELPERS ====================

        private static void TransitionTo(State next) {
            CurrentState = next;
            // Every state change restamps the time. The pursuit timeout in TickTravelBack measures
            // from this value.
            stateEnteredAtGameTime = Game.GameTime;
        }

        private static void FinishRun(bool success, bool despawnPursuit) {
            if (despawnPursuit) DespawnPursuit();
            DespawnSupplier();
            ClearBlip();
            // The cooldown starts on every finish path, both success and failure, measured from
            // the moment the run ends.
            cooldownUntilGameTime = Game.GameTime + CooldownGameMin * MS_PER_GAME_MIN;
            CurrentState = success ? State.Delivered : State.Failed;
            // Reset to Idle for next run
            CurrentState = State.Idle;
        }

        private static void DropBlip(Vector3 pos) {
            try {
                // Clearing first keeps at most one run blip alive, which lets TickAtSupplyPoint
                // re-point the route.
                ClearBlip();
                activeBlip = World.CreateBlip(pos);
                if (activeBlip != null) {
                    activeBlip.Sprite = BlipSprite.Boat;     // distinct smuggling-run icon
                    activeBlip.Color = (BlipColor)66;
                    activeBlip.ShowRoute = true;
                    try { activeBlip.Name = "RaldaLia: Smuggling run"; } catch { }
                }
            } catch { }
        }

        private static void ClearBlip() {
            try {
                if (activeBlip != null) {
                    activeBlip.Delete();
                    activeBlip = null;
                }
            } catch { }
        }

        // ==================== NOTES ====================
        // - activePoint, activeBlip, and stateEnteredAtGameTime are all
        //   reassigned per run; declared as private static fields at file
        //   scope so initialization is handled by static-init defaults.
        // - cooldownUntilGameTime, freshCargoUntilGameTime are also declared at
        //   file scope and compared against Game.GameTime.
        private static Vector3 activePoint;
        private static Blip    activeBlip;
        private static int     stateEnteredAtGameTime;
        private static int     cooldownUntilGameTime;
        private static int     freshCargoUntilGameTime;
    }
}
