using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia {
    // Premium-only ambient rival dealers with intervention / robbery.
    //
    // Every SPAWN_TICK_GAME_MIN a rival dealer + customer pair is spawned at a
    // random spot between SPAWN_RADIUS_MIN_M and SPAWN_RADIUS_MAX_M from the
    // player, marked with a mini-map blip.
    //
    // When the player gets within INTERVENTION_DISTANCE_M of the dealer:
    //   - armed and aiming: roll ROB_SUCCESS_CHANCE
    //       * success: + cash and a few grams of a random enabled drug,
    //         both peds flee, the deal is resolved
    //       * failure: the dealer fights back, the customer flees
    //   - otherwise: the deal is broken up, no loot
    // Resolved or violently disrupted deals shave rival pressure off the
    // zone they were spawned in. Deals the player never reaches expire after
    // DEAL_EXPIRY_GAME_MIN.
    internal static class PremiumAmbientDealers {
        /// <summary>
        /// Off unless the INI's AMBIENT_DEALERS ENABLED is true.
        /// </summary>
        public static bool Enabled = false;
        public static int   SPAWN_TICK_GAME_MIN = 8;     // How often the spawner rolls (every N game-min)
        public static int   MAX_ACTIVE_DEALS    = 3;     // Cap on simultaneous rival deals across the whole region
        public static float SPAWN_RADIUS_MIN_M  = 60f;   // Closest a deal can appear to the player.
        public static float SPAWN_RADIUS_MAX_M  = 140f;  // Furthest a deal can appear to the player.
        public static int   DEAL_EXPIRY_GAME_MIN = 5;    // Deal auto-resolves after this many in-game min
        public static int   INTERVENTION_DISTANCE_M = 8; // Player must be within this many metres of the rival to intervene
        public static float ROB_SUCCESS_CHANCE = 0.7f;   // 70% odds the rob succeeds (counter-fire otherwise)

        /// <summary>
        /// Measured from the first LoadFromIni call. No spawning or deal processing happens before
        /// then.
        /// </summary>
        private const int   GRACE_PERIOD_MS = 30000;     // Nothing happens in the first 30s after init
        private const int   MS_PER_GAME_MIN = 2000;

        private static int scriptInitGameTime = 0;
        private static int lastTickGameTime = 0;
        private static int lastSpawnGameTime = 0;

        private static readonly List<AmbientDealEntry> activeDeals = new List<AmbientDealEntry>();

        public sealed class AmbientDealEntry {
            public int DealerHandle;      // Use Entity.FromHandle(handle) to retrieve.
            public int CustomerHandle;
            public Vector3 Location;
            public string ZoneName;
            public int SpawnedAtGameTime;
            public Blip Marker;           // null if the blip couldn't be created
            public bool Resolved;
        }

        public static void LoadFromIni(ScriptSettings ini) {
            Enabled = ini.GetValue<bool>("AMBIENT_DEALERS", "ENABLED", false);
            // Set only on the first load, so reloading the INI doesn't restart the grace period.
            if (scriptInitGameTime == 0) scriptInitGameTime = Game.GameTime;
            // Values missing from the INI fall back to the built-in defaults.
            SPAWN_TICK_GAME_MIN = ini.GetValue<int>("AMBIENT_DEALERS", "SPAWN_TICK_GAME_MIN", 8);
            MAX_ACTIVE_DEALS    = ini.GetValue<int>("AMBIENT_DEALERS", "MAX_ACTIVE_DEALS", 3);
            SPAWN_RADIUS_MIN_M  = ini.GetValue<float>("AMBIENT_DEALERS", "SPAWN_RADIUS_MIN_M", 60f);
            SPAWN_RADIUS_MAX_M  = ini.GetValue<float>("AMBIENT_DEALERS", "SPAWN_RADIUS_MAX_M", 140f);
            DEAL_EXPIRY_GAME_MIN = ini.GetValue<int>("AMBIENT_DEALERS", "DEAL_EXPIRY_GAME_MIN", 5);
            INTERVENTION_DISTANCE_M = ini.GetValue<int>("AMBIENT_DEALERS", "INTERVENTION_DISTANCE_M", 8);
            ROB_SUCCESS_CHANCE  = ini.GetValue<float>("AMBIENT_DEALERS", "ROB_SUCCESS_CHANCE", 0.7f);
        }

        // Per-tick hook from the main Tick. Internally self-throttles to once
        // a second and throttles the spawn cadence using a game-time counter.
        public static void Tick() {
            if (!LSL.IsPremium) return;
            if (!Enabled) return;
            int now = Game.GameTime;
            if (now - lastTickGameTime < 1000) return;
            lastTickGameTime = now;
            // If LoadFromIni never ran, scriptInitGameTime stays 0 and the grace period is
            // skipped.
            if (scriptInitGameTime > 0 && now - scriptInitGameTime < GRACE_PERIOD_MS) return;

            // Process live deals first (intervention, expiry)
            try { ProcessActiveDeals(now); } catch { }
            // Then roll the spawn tick
            if (now - lastSpawnGameTime < SPAWN_TICK_GAME_MIN * MS_PER_GAME_MIN) return;
            // The spawn clock advances even when the cap below blocks spawning, so a freed slot
            // waits for the next full interval.
            lastSpawnGameTime = now;
            if (activeDeals.Count >= MAX_ACTIVE_DEALS) return;
            try { SpawnOneDeal(now); } catch { }
        }

        // Spawns one dealer + customer pair, far enough from the player to be
        // a discovery, close enough to be reachable in under a minute.
        private static void SpawnOneDeal(int now) {
            if (LSL.player == null || LSL.player.Character == null) return;
            Vector3 anchor = LSL.player.Character.Position;

            // Random bearing, random distance
            double angle = LSL.rnd.NextDouble() * Math.PI * 2.0;
            // Distance is uniform between the two radii. For example, a roll of 0.5 gives 60 + 0.5
            // * 80 = 100 m.
            float dist = SPAWN_RADIUS_MIN_M + (float)LSL.rnd.NextDouble() * (SPAWN_RADIUS_MAX_M - SPAWN_RADIUS_MIN_M);
            Vector3 spawnPos = new Vector3(
                anchor.X + (float)Math.Cos(angle) * dist,
                anchor.Y + (float)Math.Sin(angle) * dist,
                anchor.Z);
            // Snap to ground so the ped doesn't float in the air
            Vector3 groundPos = GetGroundZ(spawnPos);

            // Pick a random dealer/customer model pair.
            PedHash[] dealerPool = new PedHash[] {
                (PedHash)4096714883u,
                (PedHash)588969535u,
                (PedHash)599294057u,
                (PedHash)3896218551u,
                (PedHash)3681718840u,
                (PedHash)1466037421u,
                (PedHash)810804565u,
            };
            PedHash[] customerPool = new PedHash[] {
                (PedHash)1787764635u,
            };
            PedHash dealerHash = dealerPool[LSL.rnd.Next(dealerPool.Length)];
            PedHash customerHash = customerPool[LSL.rnd.Next(customerPool.Length)];

            // Any failure leaves the active list untouched; the next spawn
            // tick gets a fresh chance.
            try {
                Model dealerModel = new Model(dealerHash);
                Model customerModel = new Model(customerHash);
                if (!dealerModel.Request(MS_PER_GAME_MIN) || !dealerModel.IsLoaded) return;
                if (!customerModel.Request(MS_PER_GAME_MIN) || !customerModel.IsLoaded) return;

                Ped dealer = World.CreatePed(dealerModel, groundPos, 0f);
                if (dealer == null || !dealer.Exists()) {
                    dealerModel.MarkAsNoLongerNeeded();
                    customerModel.MarkAsNoLongerNeeded();
                    return;
                }
                // The customer stands 1.2 m along X from the dealer so the two can face each other
                // and chat.
                Vector3 customerPos = groundPos + new Vector3(1.2f, 0f, 0f);
                Ped customer = World.CreatePed(customerModel, customerPos, 0f);
                if (customer == null || !customer.Exists()) {
                    // The dealer is removed so a failed pair never leaves a lone untracked ped.
                    try { dealer.Delete(); } catch { }
                    dealerModel.MarkAsNoLongerNeeded();
                    customerModel.MarkAsNoLongerNeeded();
                    return;
                }

                // Persistent: don't let the native pedestrian cleanup delete
                // this until DespawnDeal releases it. Dealer and customer chat
                // with each other so the player has something visible to approach.
                try {
                    dealer.IsPersistent = true;
                    customer.IsPersistent = true;
                    dealer.BlockPermanentEvents = true;
                    customer.BlockPermanentEvents = true;
                    dealer.Task.ChatTo(customer); customer.Task.ChatTo(dealer);
                    // GRACE_PERIOD_MS is reused here as the look duration, 30000 ms.
                    dealer.Task.LookAt(customer, GRACE_PERIOD_MS); customer.Task.LookAt(dealer, GRACE_PERIOD_MS);
                } catch { }

                // Mini-map pin.
                Blip marker = null;
                try {
                    marker = World.CreateBlip(groundPos);
                    if (marker != null) {
                        marker.Sprite = BlipSprite.Standard;
                        marker.Color = BlipColor.Red;
                        marker.Scale = 0.7f;
                        try { marker.Name = "Rival deal in progress"; } catch { }
                    }
                } catch { }

                // The zone is the player's current area at spawn time, falling back to "LS" when
                // the index is out of range. Pressure refunds go to this name.
                string zoneName = (LSL.areas != null && LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count)
                    ? LSL.areas[LSL.areaIndex].Name
                    : "LS";

                // Only fully spawned pairs are added to the list, so every entry has both handles
                // set.
                activeDeals.Add(new AmbientDealEntry {
                    DealerHandle = dealer.Handle,
                    CustomerHandle = customer.Handle,
                    Location = groundPos,
                    ZoneName = zoneName,
                    SpawnedAtGameTime = now,
                    Marker = marker
                });

                try { UI.Notify("~r~Rival deal spotted~s~ in " + zoneName + ". Mini-map shows it."); } catch { }

                dealerModel.MarkAsNoLongerNeeded();
                customerModel.MarkAsNoLongerNeeded();
            } catch { }
        }

        // Probes the ground height at the supplied xy. Falls back to the
        // original Z when the probe fails; the result is lifted by 1 m.
        private static Vector3 GetGroundZ(Vector3 xyz) {
            try {
                float result = 0f;
                OutputArgument groundZ = new OutputArgument();
                bool ok = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD,
                    xyz.X, xyz.Y, xyz.Z + 200f, groundZ, false);
                if (ok) result = groundZ.GetResult<float>(); else result = xyz.Z;
                // A 1 m lift keeps spawned peds from clipping into the terrain.
                return new Vector3(xyz.X, xyz.Y, result + 1f);
            } catch {
                // If the native call throws, the point comes back unchanged with no lift.
                return xyz;
            }
        }

        // For each active deal: drop resolved entries, expire stale deals,
        // resolve deals whose peds are gone or dead, and handle the player
        // stepping within intervention range (rob when armed and aiming,
        // break the deal up otherwise).
        private static void ProcessActiveDeals(int now) {
            Vector3 playerPos;
            try { playerPos = LSL.player.Character.Position; }
            catch { return; }

            // Iterate in reverse so we can RemoveAt without index drift.
            for (int i = activeDeals.Count - 1; i >= 0; i--) {
                AmbientDealEntry d = activeDeals[i];
                if (d.Resolved) { activeDeals.RemoveAt(i); continue; }

                // Expiry: rivals have finished if the player hasn't shown up.
                if (now - d.SpawnedAtGameTime > DEAL_EXPIRY_GAME_MIN * MS_PER_GAME_MIN) {
                    // An expired deal gives no pressure refund, because the rivals completed the
                    // sale.
                    DespawnDeal(d, refundPressure: false, reason: "Deal completed; rivals took the customer.");
                    continue;
                }

                Ped dealer;   try { dealer = (Ped)Entity.FromHandle(d.DealerHandle); }   catch { dealer = null; }
                Ped customer; try { customer = (Ped)Entity.FromHandle(d.CustomerHandle); } catch { customer = null; }
                // A missing or dead ped resolves the deal with a pressure refund but no loot.
                if (dealer == null || customer == null || !dealer.Exists() || !customer.Exists() || dealer.IsDead || customer.IsDead) {
                    // The deal is dead under us (someone gunned them down,
                    // etc.). Resolve it without rolling the rob.
                    DespawnDeal(d, refundPressure: true, reason: "Rival deal disrupted by violence.");
                    continue;
                }

                float distToDealer = playerPos.DistanceTo(dealer.Position);
                // The distance is measured to the dealer only. The customer's position doesn't
                // matter.
                if (distToDealer > INTERVENTION_DISTANCE_M) continue;

                // Within range. Has weapon equipped + is aiming?
                bool weaponEquipped = false;
                try { weaponEquipped = LSL.player.Character.Weapons.Current != null
                    && LSL.player.Character.Weapons.Current.Hash != WeaponHash.Unarmed; } catch { }
                bool aiming = false;
                try { aiming = LSL.player.IsAiming; } catch { }

                // Both conditions must hold. An armed player who isn't aiming breaks the deal up
                // instead.
                if (weaponEquipped && aiming) {
                    // The player is ready to intervene. Roll the rob outcome.
                    if (LSL.rnd.NextDouble() < ROB_SUCCESS_CHANCE) {
                        // ROB: add cash from the rival's wallet (simulated
                        // small amount) + a few grams of a random enabled drug.
                        int addCash = 200 + LSL.rnd.Next(0, 600);
                        Game.Player.Money += addCash;
                        List<string> drugPool = new List<string>();
                        // Only drugs listed as enabled in DrugEnabledByIni can be looted. A
                        // missing map gives cash only.
                        if (LSL.DrugEnabledByIni != null) {
                            foreach (DrugInfo dr in LSL.DrugCatalog) {
                                bool en;
                                if (LSL.DrugEnabledByIni.TryGetValue(dr.Key, out en) && en) drugPool.Add(dr.Key);
                            }
                        }
                        if (drugPool.Count > 0) {
                            string drugKey = drugPool[LSL.rnd.Next(drugPool.Count)];
                            // Between 5 and 24 grams.
                            int grabAmount = 5 + LSL.rnd.Next(0, 20);
                            int currentInv = LSL.GetPlayerInventoryAmount(drugKey);
                            LSL.TrySetPlayerInventoryAmount(drugKey, currentInv + grabAmount);
                            try { UI.Notify("~g~Robbery success:~s~ +$" + addCash + " + ~y~" + grabAmount + "g " + drugKey + "~s~ from rival."); } catch { }
                        } else {
                            try { UI.Notify("~g~Robbery success:~s~ +$" + addCash); } catch { }
                        }
                        // Robbed dealer and customer flee immediately.
                        try {
                            dealer.Task.ReactAndFlee(LSL.player.Character);
                            customer.Task.ReactAndFlee(LSL.player.Character);
                        } catch { }
                        // The peds are given flee tasks before DespawnDeal releases them, so they
                        // run off instead of vanishing.
                        DespawnDeal(d, refundPressure: true, reason: null);
                    } else {
                        // ROB FAILED: rival sees through it, counter-fires.
                        try { UI.Notify("~r~Robbery failed:~s~ rival fights back."); } catch { }
                        // A failed rob leaves the deal unresolved. The player can retry while
                        // still in range, until expiry or a ped death resolves it.
                        try { dealer.RelationshipGroup = World.AddRelationshipGroup("HATES_PLAYER");
                              dealer.Task.FightAgainst(LSL.player.Character); } catch { }
                        try { customer.Task.ReactAndFlee(LSL.player.Character); } catch { }
                        // Keep the deal live; expiry or death
                        // will resolve normally.
                    }
                } else {
                    // INTERVENTION: player isn't armed and aiming; just
                    // chase off the dealer/customer, no loot.
                    try {
                        customer.Task.ReactAndFlee(LSL.player.Character);
                        // Dealer walks 30 m straight away from the player.
                        Vector3 runTo = dealer.Position - ((Entity)LSL.player.Character).Position;
                        // Z is dropped so the dealer's target stays at ground level, 30 m further
                        // along the line from the player.
                        runTo = new GTA.Math.Vector3(runTo.X, runTo.Y, 0).Normalized;
                        dealer.Task.ClearAll();
                        dealer.Task.GoTo(dealer.Position + runTo * 30f);
                        try { UI.Notify("~g~Intervened:~s~ rival deal broken up. Less rival pressure in " + d.ZoneName + " for a bit."); } catch { }
                    } catch { }
                    // Breaking up a deal refunds pressure just like a robbery, but gives no loot.
                    DespawnDeal(d, refundPressure: true, reason: null);
                }
            }
        }

        // Removes the blip, releases the peds to the game, optionally
        // reduces rival pressure on the zone the deal was spawned in (so a
        // successful intervention actually does something to the Turf Wars
        // pressure curve), and shows the optional reason.
        private static void DespawnDeal(AmbientDealEntry d, bool refundPressure, string reason) {
            // The peds are released to the game rather than deleted, so fleeing or fighting peds
            // remain in the world.
            try { if (d.Marker != null) d.Marker.Delete(); } catch { }
            try {
                Ped dl = Entity.FromHandle(d.DealerHandle) as Ped;
                Ped ms = Entity.FromHandle(d.CustomerHandle) as Ped;
                if (dl != null && dl.Exists()) { dl.MarkAsNoLongerNeeded(); }
                if (ms != null && ms.Exists()) { ms.MarkAsNoLongerNeeded(); }
            } catch { }
            // Setting this flag is what lets the next ProcessActiveDeals pass remove the entry and
            // free a slot under MAX_ACTIVE_DEALS.
            d.Resolved = true;

            // Pressure reduction: a quarter of the rival capture threshold,
            // floored at zero.
            if (refundPressure) {
                try {
                    PremiumTurfWars.ZoneState zs = PremiumTurfWars.GetOrCreate(d.ZoneName);
                    // Subtracts a quarter of RIVAL_CAPTURE_THRESHOLD_GRAMS, floored at 0 so
                    // pressure never goes negative.
                    zs.RivalVolumeGrams = Math.Max(0f, zs.RivalVolumeGrams - PremiumTurfWars.RIVAL_CAPTURE_THRESHOLD_GRAMS * 0.25f);
                } catch { }
            }
            if (!string.IsNullOrEmpty(reason)) {
                try { UI.Notify(reason); } catch { }
            }
        }
    }
}
