using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Premium Dynamic Random Events: rotating threats that punish or reward streets
    /// reputation play.
    ///
    /// 3 event types:
    ///
    /// 1. FED_RAID (Federal Task Force)
    ///    - A random stash house holding more than 50 units gets raided.
    ///    - Player has FED_RAID_RESPONSE_GAME_MIN (default 5) game-min to drive there.
    ///    - If player gets within range in time: raid aborted, stash intact.
    ///    - If player misses: FED_RAID_LOSS_PCT (default 25%) of each drug in that stash is lost.
    ///
    /// 2. SUPPLY_SHORTAGE (Major Drug Bust / Cartel Disruption)
    ///    - One drug type becomes scarce: +50% sale price for 45 game-min (defaults).
    ///
    /// 3. RIVAL_EXPANSION (Gang Expanding)
    ///    - An area (never area 0) with reputation above 5 gets invaded by a rival.
    ///    - Player has 10 game-min to drive into the area.
    ///        Drive into the area: rivals retreat, rep intact.
    ///        Don't: area rep -35.
    ///
    /// Lifecycle:
    ///    - Random roll every ROLL_INTERVAL_GAME_MIN with CHANCE_PER_ROLL chance.
    ///    - Per-type cooldown: 120 (raid) / 90 (shortage) / 90 (expansion).
    ///    - Only runs when LSL.IsPremium is true.
    ///
    /// Persistence: none. Dynamic events are session-scoped: a fresh start = fresh
    /// rolls. The cooldowns are also session-only.
    /// </summary>
    internal static class PremiumDynamicEvents
    {
        // ------------------------------------------------------------------
        // Config
        // ------------------------------------------------------------------
        public static bool Enabled = true;
        /// <summary>
        /// Each roll starts an event with this probability, which is only attempted when the state
        /// is Idle and the roll interval has passed.
        /// </summary>
        public static float ChancePerRoll = 0.05f;
        public static int RollIntervalGameMin = 10;

        public static int FedRaidCooldownGameMin = 120;
        public static int SupplyShortageCooldownGameMin = 90;
        public static int RivalExpansionCooldownGameMin = 90;

        public static int FedRaidResponseGameMin = 5;
        public static float FedRaidLossPct = 0.25f; // 25% of stash lost if raid succeeds

        public static int SupplyShortageDurationGameMin = 45;
        public static float SupplyShortagePriceMult = 1.5f;

        public static int RivalExpansionResponseGameMin = 10;
        public static float RivalExpansionRepLoss = 35f;

        // Game-time constants (kept in one place to make the lifecycle explicit).
        private const int MS_PER_GAME_MIN = 2000;
        /// <summary>
        /// This is the distance from the stash position, in metres, that counts as reaching a raid
        /// in time.
        /// </summary>
        private const float VISIT_RADIUS_M = 50f;

        // ------------------------------------------------------------------
        // State machine
        // ------------------------------------------------------------------
        public enum EventState
        {
            Idle = 0,
            Active,
            /// <summary>
            /// Resolving is never assigned, and Tick only handles Idle and Active.
            /// </summary>
            Resolving
        }

        public enum EventType
        {
            None = 0,
            FedRaid,
            SupplyShortage,
            RivalExpansion
        }

        public static EventType CurrentEvent { get; private set; } = EventType.None;
        public static EventState CurrentState { get; private set; } = EventState.Idle;

        /// <summary>
        /// eventStartedAt is written when an event starts, but the lifecycle shown here never reads
        /// it.
        /// </summary>
        private static int eventStartedAt = 0;
        private static int eventResolveAt = 0;
        private static int nextRollAt = 0;

        // Per type cooldowns: game time at which the type is eligible again.
        private static readonly Dictionary<EventType, int> nextAvailableAt = new Dictionary<EventType, int>
        {
            { EventType.FedRaid, 0 },
            { EventType.SupplyShortage, 0 },
            { EventType.RivalExpansion, 0 }
        };

        // Per-event payload.
        private static string shortageDrugKey = "";   // e.g. "Crack"
        private static int raidedStashHouseIndex = -1;
        private static Vector3 raidedStashCoord;
        private static Blip raidBlip = null;
        private static bool fedRaidPlayerVisited = false;

        private static int shortageExpiresAt = 0;

        private static int rivalAreaIndex = -1;
        private static Blip rivalBlip = null;
        private static bool rivalPlayerVisited = false;

        // ------------------------------------------------------------------
        // Public read-only surface for hooks.
        // ------------------------------------------------------------------

        /// True if a raid is in progress AND the player still hasn't visited the stash.
        public static bool IsRaidActive
        {
            get { return CurrentEvent == EventType.FedRaid && CurrentState == EventState.Active; }
        }

        /// True if a supply shortage is live (price multiplier applied).
        public static bool IsShortageActive
        {
            get
            {
                // This also checks the expiry time directly, so the price bonus stops exactly at
                // expiry even before the tick that resets the state.
                return CurrentEvent == EventType.SupplyShortage
                    && CurrentState == EventState.Active
                    && Game.GameTime < shortageExpiresAt;
            }
        }

        /// True if a rival incursion is live AND player has not responded.
        public static bool IsRivalActive
        {
            get { return CurrentEvent == EventType.RivalExpansion && CurrentState == EventState.Active; }
        }

        /// Returns the sale-price multiplier for a given drug. If a shortage is
        /// active and the drug matches, this is the configured premium (default
        /// 1.5x); otherwise 1.0.
        public static float GetDrugSalePriceMultiplier(string drugKey)
        {
            if (!IsShortageActive) return 1.0f;
            if (string.IsNullOrEmpty(drugKey) || string.IsNullOrEmpty(shortageDrugKey)) return 1.0f;
            // Drug keys are compared case-insensitively.
            return string.Equals(drugKey, shortageDrugKey, StringComparison.OrdinalIgnoreCase)
                ? SupplyShortagePriceMult
                : 1.0f;
        }

        // ------------------------------------------------------------------
        // Tick: pure lifecycle: rolls for new events and ends timed events.
        // ------------------------------------------------------------------
        public static void Tick()
        {
            if (!LSL.IsPremium) return;
            if (!Enabled) return;

            int now = Game.GameTime;

            switch (CurrentState)
            {
                case EventState.Idle:
                    TickIdle(now);
                    break;
                case EventState.Active:
                    TickActive(now);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Idle: roll for new event of any eligible type.
        // ------------------------------------------------------------------
        private static void TickIdle(int now)
        {
            // The next roll time advances even when the chance roll fails, so there is at most one
            // attempt per interval.
            if (now < nextRollAt) return;
            nextRollAt = now + RollIntervalGameMin * MS_PER_GAME_MIN;

            // The event goes ahead only when NextDouble is at or below ChancePerRoll. For example,
            // with 0.05 roughly 5% of rolls pass.
            if (LSL.rnd.NextDouble() > ChancePerRoll) return;

            // Build list of eligible types (off cooldown AND target exists).
            List<EventType> candidates = new List<EventType>();
            if (now >= nextAvailableAt[EventType.FedRaid] && CanStartFedRaid()) candidates.Add(EventType.FedRaid);
            if (now >= nextAvailableAt[EventType.SupplyShortage] && CanStartSupplyShortage()) candidates.Add(EventType.SupplyShortage);
            if (now >= nextAvailableAt[EventType.RivalExpansion] && CanStartRivalExpansion()) candidates.Add(EventType.RivalExpansion);

            // If every type is on cooldown or has no valid target, this interval's roll is used up
            // without starting anything.
            if (candidates.Count == 0) return;

            EventType pick = candidates[LSL.rnd.Next(candidates.Count)];
            switch (pick)
            {
                case EventType.FedRaid:        StartFedRaid(now); break;
                case EventType.SupplyShortage: StartSupplyShortage(now); break;
                case EventType.RivalExpansion: StartRivalExpansion(now); break;
            }
        }

        // ------------------------------------------------------------------
        // Active: advance the current event until it finishes and returns to IDLE.
        // ------------------------------------------------------------------
        private static void TickActive(int now)
        {
            switch (CurrentEvent)
            {
                case EventType.FedRaid: TickFedRaid(now); break;
                case EventType.SupplyShortage: TickSupplyShortage(now); break;
                case EventType.RivalExpansion: TickRivalExpansion(now); break;
            }
        }

        // ====================================================================
        // FED RAID
        // ====================================================================
        private static bool CanStartFedRaid()
        {
            try
            {
                if (LSL.HouseHandler == null) return false;
                List<StashHouse> houses = LSL.HouseHandler.Houses;
                if (houses == null || houses.Count == 0) return false;

                // Need at least one stash house with non-trivial inventory.
                foreach (StashHouse sh in houses)
                {
                    if (sh == null) continue;
                    // Only Weed, Crack and Cocaine are counted toward the 50-unit threshold, while
                    // losses in FinishRaid apply to every drug in the catalog. StartFedRaid must
                    // use the same sum so it finds the house this check approved.
                    int total = sh.GetDrugAmount("Weed") + sh.GetDrugAmount("Crack") + sh.GetDrugAmount("Cocaine");
                    if (total > 50) return true;
                }
                return false;
            }
            catch { return false; }
        }

        private static void StartFedRaid(int now)
        {
            try
            {
                List<StashHouse> houses = LSL.HouseHandler.Houses;
                // Pick a random stash among those holding more than 50 units.
                List<int> bestIdx = new List<int>();
                for (int i = 0; i < houses.Count; i++)
                {
                    StashHouse sh = houses[i];
                    if (sh == null) continue;
                    int total = sh.GetDrugAmount("Weed") + sh.GetDrugAmount("Crack") + sh.GetDrugAmount("Cocaine");
                    if (total <= 50) continue;
                    bestIdx.Add(i);
                }
                // This can happen if stock changed between the eligibility check and the start.
                // The raid then goes on the short 60000 ms failure cooldown.
                if (bestIdx.Count == 0) { ClearEvent(EventType.FedRaid, now); return; }

                // The index is stored instead of the object. FinishRaid checks the bounds again
                // because the house list may change during the event.
                raidedStashHouseIndex = bestIdx[LSL.rnd.Next(bestIdx.Count)];
                StashHouse sh2 = houses[raidedStashHouseIndex];
                raidedStashCoord = sh2.stashPos;
                fedRaidPlayerVisited = false;

                // Drop a map blip with a route so the player has a marker.
                try
                {
                    raidBlip = World.CreateBlip(raidedStashCoord);
                    if (raidBlip != null)
                    {
                        raidBlip.Sprite = BlipSprite.PoliceOfficer;
                        raidBlip.Color = BlipColor.Red;
                        raidBlip.ShowRoute = true;
                        try { raidBlip.Name = "RaldaLia: DEA raid in progress"; } catch { }
                    }
                }
                catch { }

                eventStartedAt = now;
                // With the defaults, 5 * 2000 = 10000 ms of game time to respond.
                eventResolveAt = now + (FedRaidResponseGameMin * MS_PER_GAME_MIN);
                CurrentEvent = EventType.FedRaid;
                CurrentState = EventState.Active;

                try { UI.Notify("~r~DEA raid:~s~ a stash house is being raided (id " + sh2.id + "). Get there in " + FedRaidResponseGameMin + " in-game min to disrupt them."); }
                catch { }
            }
            catch { ClearEvent(EventType.FedRaid, now); }
        }

        private static void TickFedRaid(int now)
        {
            // If player visited within range: raid aborted.
            try
            {
                Vector3 pp = LSL.player.Character.Position;
                float dist = pp.DistanceTo(raidedStashCoord);

                // Reaching the stash is checked before the timeout, so if the player arrives on
                // the same tick the deadline passes, the raid is still disrupted.
                if (!fedRaidPlayerVisited && dist <= VISIT_RADIUS_M)
                {
                    fedRaidPlayerVisited = true;
                    try { UI.Notify("~g~DEA raid disrupted.~s~ You made it in time. Stash intact."); }
                    catch { }
                    // Survival stat.
                    try { PremiumStatsHud.NoteFedRaidSurvived(); } catch { }
                    FinishRaid(now, /*raided=*/false);
                    return;
                }
            }
            catch { }

            // Timeout: raid hit the stash.
            if (now >= eventResolveAt && !fedRaidPlayerVisited)
            {
                FinishRaid(now, /*raided=*/true);
            }
        }

        private static void FinishRaid(int now, bool raided)
        {
            try
            {
                List<StashHouse> houses = LSL.HouseHandler != null ? LSL.HouseHandler.Houses : null;
                if (raided && houses != null && raidedStashHouseIndex >= 0 && raidedStashHouseIndex < houses.Count)
                {
                    StashHouse sh = houses[raidedStashHouseIndex];
                    // Lose some inventory: each drug.
                    try
                    {
                        foreach (DrugInfo d in LSL.DrugCatalog)
                        {
                            int amt = sh.GetDrugAmount(d.Key);
                            if (amt <= 0) continue;
                            // The loss is rounded up, so any stock loses at least 1 unit. For
                            // example, 10 units at 25% gives 2.5, which rounds up to a loss of 3.
                            int loss = (int)Math.Ceiling(amt * FedRaidLossPct);
                            sh.AdjustDrugAmount(d.Key, -loss);
                        }
                    }
                    catch { }

                    try { UI.Notify("~r~DEA raid:~s~ they hit your stash (id " + sh.id + "). Lost " + ((int)Math.Round(FedRaidLossPct * 100f)) + "% of inventory."); }
                    catch { }
                }
            }
            catch { }

            // Cleanup and the cooldown run whether or not the loss step threw an exception, so the
            // event always goes back to Idle.
            ClearBlip(ref raidBlip);
            nextAvailableAt[EventType.FedRaid] = now + (FedRaidCooldownGameMin * MS_PER_GAME_MIN);
            raidedStashHouseIndex = -1;
            CurrentEvent = EventType.None;
            CurrentState = EventState.Idle;
        }

        // ====================================================================
        // SUPPLY SHORTAGE
        // ====================================================================
        private static bool CanStartSupplyShortage()
        {
            try { return LSL.DrugCatalog != null && LSL.DrugCatalog.Count > 0; }
            catch { return false; }
        }

        private static void StartSupplyShortage(int now)
        {
            try
            {
                List<DrugInfo> drugs = LSL.DrugCatalog;
                int pickIdx = LSL.rnd.Next(drugs.Count);
                shortageDrugKey = drugs[pickIdx].Key;

                // With the defaults, the shortage lasts 45 * 2000 = 90000 ms.
                shortageExpiresAt = now + (SupplyShortageDurationGameMin * MS_PER_GAME_MIN);
                CurrentEvent = EventType.SupplyShortage;
                CurrentState = EventState.Active;
                eventStartedAt = now;
                eventResolveAt = shortageExpiresAt;

                // Example: a multiplier of 1.5 is shown as "+50%".
                int pct = (int)Math.Round((SupplyShortagePriceMult - 1f) * 100f);
                try { UI.Notify("~y~Supply shortage:~s~ ~r~" + shortageDrugKey + "~s~ is short on the streets. Sale price ~g~+" + pct + "%~s~ for the next " + SupplyShortageDurationGameMin + " in-game min."); }
                catch { }
            }
            catch { ClearEvent(EventType.SupplyShortage, now); }
        }

        private static void TickSupplyShortage(int now)
        {
            // Active until shortageExpiresAt.
            if (now >= shortageExpiresAt)
            {
                try { UI.Notify("~g~Supply shortage ended.~s~ " + shortageDrugKey + " prices back to normal."); }
                catch { }
                // The cooldown starts when the shortage ends, not when it begins.
                nextAvailableAt[EventType.SupplyShortage] = now + (SupplyShortageCooldownGameMin * MS_PER_GAME_MIN);
                shortageDrugKey = "";
                CurrentEvent = EventType.None;
                CurrentState = EventState.Idle;
            }
        }

        // ====================================================================
        // RIVAL EXPANSION
        // ====================================================================
        private static bool CanStartRivalExpansion()
        {
            try
            {
                // At least two areas are needed because area 0 is never a target.
                if (LSL.areas == null || LSL.areas.Count < 2) return false;
                // Need at least one area other than area 0 to invade.
                for (int i = 0; i < LSL.areas.Count; i++)
                {
                    if (i == 0) continue;
                    if (LSL.areas[i].Reputation > 5f) return true;
                }
                return false;
            }
            catch { return false; }
        }

        private static void StartRivalExpansion(int now)
        {
            try
            {
                // Pick a random area (other than area 0) with non-trivial reputation.
                List<int> candidates = new List<int>();
                for (int i = 1; i < LSL.areas.Count; i++)
                {
                    if (LSL.areas[i].Reputation > 5f) candidates.Add(i);
                }
                // This path returns without a cooldown and leaves the state Idle, so the type is
                // simply tried again on a later roll.
                if (candidates.Count == 0) return;

                rivalAreaIndex = candidates[LSL.rnd.Next(candidates.Count)];
                Area ar = LSL.areas[rivalAreaIndex];

                rivalPlayerVisited = false;

                eventStartedAt = now;
                eventResolveAt = now + (RivalExpansionResponseGameMin * MS_PER_GAME_MIN);
                CurrentEvent = EventType.RivalExpansion;
                CurrentState = EventState.Active;

                try { UI.Notify("~r~Rivals expanding:~s~ a rival crew is muscling into ~y~" + ar.Name + "~s~. Drive to that zone in " + RivalExpansionResponseGameMin + " in-game min or lose rep."); }
                catch { }
            }
            catch { ClearEvent(EventType.RivalExpansion, now); }
        }

        private static void TickRivalExpansion(int now)
        {
            // If player is currently located in the area: rivals retreat.
            try
            {
                // A visit is detected by LSL.areaIndex equalling the target area, not by distance.
                if (!rivalPlayerVisited && rivalAreaIndex >= 0 && LSL.areaIndex == rivalAreaIndex)
                {
                    rivalPlayerVisited = true;
                    Area ar = LSL.areas[rivalAreaIndex];
                    try { UI.Notify("~g~Rivals scattered.~s~ Your presence in ~y~" + ar.Name + "~s~ broke the move. Rep intact."); }
                    catch { }
                    // Victory stat.
                    try { PremiumStatsHud.NoteRivalScattered(); } catch { }
                    FinishRival(now, /*repLost=*/false);
                    return;
                }
            }
            catch { }

            // Timeout: rival gained rep in the area.
            if (now >= eventResolveAt && !rivalPlayerVisited)
            {
                FinishRival(now, /*repLost=*/true);
            }
        }

        private static void FinishRival(int now, bool repLost)
        {
            try
            {
                if (repLost && rivalAreaIndex >= 0 && rivalAreaIndex < LSL.areas.Count)
                {
                    Area ar = LSL.areas[rivalAreaIndex];
                    // Reputation is floored at 0. For example, 20 - 35 gives 0, not -15.
                    ar.Reputation = Math.Max(0f, ar.Reputation - RivalExpansionRepLoss);
                    try { UI.Notify("~r~Rivals took ground in " + ar.Name + ".~s~ Rep ~r~-" + (int)RivalExpansionRepLoss + "~s~ (now " + ar.Reputation.ToString("0") + ")."); }
                    catch { }
                }
            }
            catch { }

            // No blip is ever created for rival events, so this only resets a null reference.
            ClearBlip(ref rivalBlip);
            nextAvailableAt[EventType.RivalExpansion] = now + (RivalExpansionCooldownGameMin * MS_PER_GAME_MIN);
            rivalAreaIndex = -1;
            CurrentEvent = EventType.None;
            CurrentState = EventState.Idle;
        }

        // ------------------------------------------------------------------
        // Shared helpers
        // ------------------------------------------------------------------
        private static void ClearEvent(EventType failedType, int now)
        {
            // Start cooldown so we don't immediately retry the same unavailable type.
            nextAvailableAt[failedType] = now + 60000;
            // The failure cooldown is a fixed 60000 ms (30 game minutes) whatever the INI says.
            CurrentEvent = EventType.None;
            CurrentState = EventState.Idle;
        }

        /// <summary>
        /// The blip reference is passed by ref so it is nulled here and a later clear does not
        /// delete it twice.
        /// </summary>
        private static void ClearBlip(ref Blip b)
        {
            try
            {
                if (b != null)
                {
                    b.Delete();
                    b = null;
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // INI loading
        // ------------------------------------------------------------------
        public static void LoadFromIni(ScriptSettings ini)
        {
            Enabled = ini.GetValue<bool>("DYNAMIC_EVENTS", "ENABLED", true);
            ChancePerRoll = ini.GetValue<float>("DYNAMIC_EVENTS", "CHANCE_PER_ROLL", 0.05f);
            RollIntervalGameMin = ini.GetValue<int>("DYNAMIC_EVENTS", "ROLL_INTERVAL_GAME_MIN", 10);

            FedRaidCooldownGameMin = ini.GetValue<int>("DYNAMIC_EVENTS", "FED_RAID_COOLDOWN_GAME_MIN", 120);
            SupplyShortageCooldownGameMin = ini.GetValue<int>("DYNAMIC_EVENTS", "SUPPLY_SHORTAGE_COOLDOWN_GAME_MIN", 90);
            RivalExpansionCooldownGameMin = ini.GetValue<int>("DYNAMIC_EVENTS", "RIVAL_EXPANSION_COOLDOWN_GAME_MIN", 90);

            FedRaidResponseGameMin = ini.GetValue<int>("DYNAMIC_EVENTS", "FED_RAID_RESPONSE_GAME_MIN", 5);
            FedRaidLossPct = ini.GetValue<float>("DYNAMIC_EVENTS", "FED_RAID_LOSS_PCT", 0.25f);

            SupplyShortageDurationGameMin = ini.GetValue<int>("DYNAMIC_EVENTS", "SUPPLY_SHORTAGE_DURATION_GAME_MIN", 45);
            SupplyShortagePriceMult = ini.GetValue<float>("DYNAMIC_EVENTS", "SUPPLY_SHORTAGE_PRICE_MULT", 1.5f);

            RivalExpansionResponseGameMin = ini.GetValue<int>("DYNAMIC_EVENTS", "RIVAL_EXPANSION_RESPONSE_GAME_MIN", 10);
            RivalExpansionRepLoss = ini.GetValue<float>("DYNAMIC_EVENTS", "RIVAL_EXPANSION_REP_LOSS", 35f);
        }
    }
}
