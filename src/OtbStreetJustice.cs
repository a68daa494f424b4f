using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using LSL = RaldaLia.LSL;

namespace RaldaLia
{
    /// <summary>
    /// Street-justice retaliation.
    ///
    /// When a gang stamps you, we queue a delayed retaliation squad for that
    /// gang. 5-30 in-game minutes later a squad spawns near the player: a
    /// walk-up shooter, a bike or car drive-by, a safehouse strike, or a
    /// small fallback crew. Squads despawn within 3 min, when all members
    /// are dead, or when they are stuck far away.
    /// </summary>
    internal static class OtbStreetJustice
    {
        public static bool Enabled = true;

        // Per-gang retaliation cooldown so we don't spam the same gang.
        private static readonly System.Collections.Generic.Dictionary<string, int>
            _gangCooldownUntilGT = new System.Collections.Generic.Dictionary<string, int>(
                System.StringComparer.OrdinalIgnoreCase);
        // Vehicle spawn timestamps keyed by vehicle entity handle.
        // Used by SquadIsStuckFar to detect squads whose peds are all far from
        // the player once a tracked vehicle is older than the stuck age.
        // Cleanup pass in DespawnSquad removes vehicle entries when the
        // vehicle is deleted.
        private static readonly System.Collections.Generic.Dictionary<int, int>
            _squadVehicleSpawnedAtMs = new System.Collections.Generic.Dictionary<int, int>();

        // telegraph rate cap: once per 60s total across any trigger.
        private static int _lastTelegraphAtMs = 0;
        private const int TELEGRAPH_MIN_GAP_MS = 60_000;

        private const int DELAY_MIN_MS = 5  * 60_000;   // 5 min floor
        private const int DELAY_MAX_MS = 30 * 60_000;   // 30 min ceiling
        private const int WARNING_LEAD_MS = 10_000;     // "spotted" alert 10s before
        private const int SQUAD_LIFETIME_MS = 3 * 60_000;
        private const int MAX_ACTIVE_SQUADS = 1;       // ONE retaliation squad max at a time
        private const int MAX_QUEUE = 4;                // can stack 4 pending revenges
        private const int TICK_INTERVAL_MS = 4_000;     // was 2s — less frequent
        private const int MAX_SPAWN_ATTEMPTS = 8;       // give up after N tries (was 6 → too easy to hit cap)
        private const int PER_GANG_COOLDOWN_MS = 15 * 60_000; // 15 min between same-gang squads
        private const int VEHICLE_STUCK_AGE_MS = 90_000;       // was 45s — longer timeout so squads aren't killed mid-pursuit
        private const float VEHICLE_STUCK_DIST = 100f;         // was 140m — tightened so squads aren't culled while still pursuing
        private const float SPAWN_OFFSET_MIN = 12f;            // fallback step-off floor; also the walk-up engage range
        private const float SPAWN_OFFSET_MAX = 22f;
        private const int SQUAD_SIZE_MIN = 1;
        private const int SQUAD_SIZE_MAX = 2;

        private static readonly string[] TELEGRAPH_LINES =
        {
            "we outside", "pulled up.", "out the cut", "siren ON ya block rn",
            "lurk mode.", "where {{P}} at? we right here", "u outside? we outside.", "no warning shots cuh"
        };

        internal sealed class PendingRevenge
        {
            public string GangName;
            public string VictimName;   // person they think you betrayed
            public int FireAtGameTime;
            public bool WarnedPlayer;
            public int SpawnAttempts;
        }

        internal sealed class ActiveSquad
        {
            public string GangName;
            public int ExpiresAtGameTime;
            /// <summary>
            /// PedHandles instead of Ped refs. A Ped ref can go stale
            /// (entity destroyed, handle recycled). Handles let us re-resolve
            /// via Entity.FromHandle each tick and cleanly see when the squad
            /// is actually empty.
            /// </summary>
            public List<int> PedHandles = new List<int>();
        }

        private static readonly List<PendingRevenge> pending = new List<PendingRevenge>();
        private static readonly List<ActiveSquad> active = new List<ActiveSquad>();
        private static int lastTickAtMs = 0;
        private static readonly System.Random rng = new System.Random(Environment.TickCount + 71);

        public static void Reset()
        {
            // despawn ALL live retal peds. Old Reset just cleared
            // the list, leaving spawned hostiles (mid-combat with player)
            // pointing at no ActiveSquad record so the natural cull never
            // ran. Those peds sat at their final tick position forever,
            // showing as "statues" in SP1.
            try {
                // Every live squad is despawned before the lists are cleared. Clearing alone would
                // leave spawned peds with no record pointing at them, and the cull would never
                // reach them.
                foreach (var sq in active)
                {
                    if (sq == null) continue;
                    try { DespawnSquad(sq); } catch { }
                }
            } catch { }
            try { pending.Clear(); } catch { }
            try { active.Clear(); } catch { }
            // clear per-gang cooldown + vehicle spawn-time trackers
            try { _gangCooldownUntilGT.Clear(); } catch { }
            try { _squadVehicleSpawnedAtMs.Clear(); } catch { }
            lastTickAtMs = 0;
        }

        /// <summary>Queue a delayed retaliation against a gang (got stamped).</summary>
        public static void QueueRevenge(string gangName, string victimName)
        {
            if (!Enabled) return;
            if (string.IsNullOrEmpty(gangName)) return;
            try
            {
                // Dedupe: don't queue another revenge for the same gang
                // already in the queue.
                for (int i = 0; i < pending.Count; i++)
                {
                    var p = pending[i];
                    if (p == null) continue;
                    // The match is case-insensitive, like the cooldown dictionary, so "Ballas" and
                    // "ballas" share one queue slot and one cooldown.
                    if (string.Equals(p.GangName, gangName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The newest non-empty victim name overwrites the old one. The fire time
                        // is not reset, so repeated stamps don't postpone the hit.
                        if (!string.IsNullOrEmpty(victimName))
                            p.VictimName = victimName;
                        try { OtbCrashTrail.Log("StreetJustice.queue.dedupe", gangName); } catch { }
                        return;
                    }
                }
                // per-gang cooldown — don't queue if this gang recently fired a retal
                try
                {
                    // The cooldown is stored in Game.GameTime units. A failed lookup or comparison
                    // is swallowed and the revenge is queued anyway.
                    if (_gangCooldownUntilGT.TryGetValue(gangName, out int cdUntil))
                    {
                        if (Game.GameTime < cdUntil)
                        {
                            try { OtbCrashTrail.Log("StreetJustice.queue.cooldown", gangName + " " + ((cdUntil - Game.GameTime)/60_000)+"min left"); } catch { }
                            return;
                        }
                    }
                }
                catch { }
                // Only new gangs are capped. A gang already queued returns earlier through the
                // dedupe, and follow-up waves add to the queue without this cap.
                if (pending.Count >= MAX_QUEUE) return;
                // Random.Next has an exclusive upper bound, so the delay falls between 5:00 and
                // just under 30:00. Example: delayMs 600000 gives in=10min in the log.
                int delayMs = rng.Next(DELAY_MIN_MS, DELAY_MAX_MS);
                pending.Add(new PendingRevenge
                {
                    GangName = gangName,
                    VictimName = victimName ?? "",
                    FireAtGameTime = Game.GameTime + delayMs,
                    WarnedPlayer = false,
                });
                try { OtbCrashTrail.Log("StreetJustice.queued",
                    gangName + " vic=" + (victimName ?? "?") + " in=" + (delayMs/60_000) + "min"); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("StreetJustice.queue.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Immediate squad spawn, NO delay. Bypasses the
        /// pending-queue and the delayed spawn window.
        /// Despawns any existing squad first (single-squad-at-a-time rule).
        /// </summary>
        public static bool ForceSpawnNow(string gangName, string whyContext)
        {
            if (!Enabled) return false;
            if (string.IsNullOrEmpty(gangName)) return false;
            try
            {
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null || !player.Exists()) return false;
                if (player.IsDead) return false;
                // Despawn any current squad (single at a time)
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    try { DespawnSquad(active[i]); } catch { }
                    active.RemoveAt(i);
                }
                ActiveSquad sq = SpawnSquad(player, gangName);
                if (sq == null) return false;
                sq.ExpiresAtGameTime = Game.GameTime + SQUAD_LIFETIME_MS;
                active.Add(sq);
                // This sets the same 15-minute per-gang cooldown as a normal spawn, so
                // QueueRevenge rejects this gang for that window.
                try { _gangCooldownUntilGT[gangName] = Game.GameTime + PER_GANG_COOLDOWN_MS; }
                catch { }
                string why = whyContext ?? "you dropped a pin";
                try { UI.Notify("~r~" + gangName + " SLIDIN ON YOU~s~ — " + why + "."); } catch { }
                try { OtbCrashTrail.Danger("StreetJustice.forceSpawn", gangName + " size=" + sq.PedHandles.Count + " why=" + whyContext); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("StreetJustice.forceSpawn.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>Per-tick: fire pending squads, update active squads.</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            int nowMs = Environment.TickCount;
            // Environment.TickCount is compared by subtraction, so the gate still works when the
            // tick counter wraps past int.MaxValue. The first call always passes because
            // lastTickAtMs starts at 0.
            if (lastTickAtMs != 0 && nowMs - lastTickAtMs < TICK_INTERVAL_MS) return;
            lastTickAtMs = nowMs;
            try { OtbCrashTrail.DangerForce("StreetJustice.tick.begin", "active=" + active.Count + " pending=" + pending.Count); } catch { }

            // hot/grace early exit BEFORE IsInVehicle natives.
            try
            {
                try { OtbCrashTrail.DangerForce("StreetJustice.tick.hotcheck.before", ""); } catch { }
                // Culling is skipped here too, so squads can outlive ExpiresAtGameTime while
                // pressure lasts.
                if (OtbCombatPressure.IsHotOrGrace())
                {
                    try { OtbCrashTrail.DangerForce("StreetJustice.tick.skip_hot", ""); } catch { }
                    // do NOT DespawnSquad on hot-mode skip — just
                    // silently skip this tick. Reaping living retal squads
                    // mid-combat caused stalls. Squad will get culled by
                    // SquadIsStuckFar or expiry when pressure clears.
                    return;
                }
                else { try { OtbCrashTrail.Log("StreetJustice.tick.hotcheck.after", "clear"); } catch { } }
            }
            catch (Exception hnEx) { try { OtbCrashTrail.DangerForce("StreetJustice.tick.hotcheck.ex", hnEx.Message); } catch { }; return; }

            try { OtbCrashTrail.DangerForce("StreetJustice.tick.vehiclecheck.before", ""); } catch { }
            // While the player is in a vehicle, neither culling nor the pending queue runs, so
            // expired squads stay until the player exits.
            if (PlayerInVehicleForStreetJustice())
            {
                try { OtbCrashTrail.DangerForce("StreetJustice.tick.skip_vehicle", ""); } catch { }
                // do NOT DespawnSquad on vehicle skip either. Same bug
                // as hot — reaping living retal peds because the player was in
                // a vehicle.
                return;
            }
            else { try { OtbCrashTrail.Log("StreetJustice.tick.vehiclecheck.after", "clear"); } catch { } }
            int _sjStart = Environment.TickCount;
            try
            {
                try { OtbCrashTrail.DangerForce("StreetJustice.tick.quota.before", ""); } catch { }
                // frame-burst fix: this tick can spawn peds + a vehicle
                // via SpawnSquad. Bail BEFORE SpawnSquad if another spawner
                // already claimed this tick.
                if (!OtbSpawnQuota.TryClaim("streetjustice"))
                {
                    try { OtbCrashTrail.Log("StreetJustice.tick.skip_quota", ""); } catch { }
                    return;
                }
                else { try { OtbCrashTrail.Log("StreetJustice.tick.quota.after", "ok"); } catch { } }

                // abort mid-conversation (dialog overlays fight with
                // the spawn writes for player stats + attacker tasks).
                try { if (PremiumLiveDialog.IsConversationActive()) return; } catch { }
                // If GameTime can't be read, gameNow stays 0. Every squad then looks unexpired and
                // no pending entry comes due.
                int gameNow = 0;
                try { gameNow = Game.GameTime; } catch { }

                // Cull expired/stale squads before handling the pending queue.
                try { OtbCrashTrail.Log("StreetJustice.tick.cull_begin", "active=" + active.Count); } catch { }
                Vector3 ppos = Vector3.Zero;
                try { ppos = LSL.player.Character.Position; } catch { }
                int ticksNow = Environment.TickCount;
                // The loop walks backward for safe RemoveAt. A budget bail returns before the
                // pending queue runs, and the finally block still logs the timing.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    // frame-burst fix: per-part budget guard so a big
                    // active list can't burn >150ms inside this single tick.
                    if (Environment.TickCount - _sjStart > 150)
                    {
                        try { OtbCrashTrail.Log("StreetJustice.tick.budget_cull", "i=" + i); } catch { }
                        return;
                    }
                    var sq = active[i];
                    if (sq == null) { active.RemoveAt(i); continue; }
                    bool shouldDespawn = false;
                    try
                    {
                        // Time expired
                        if (gameNow >= sq.ExpiresAtGameTime) shouldDespawn = true;
                        // All peds dead
                        else if (AllSquadPedsDead(sq)) shouldDespawn = true;
                        // Stuck far: no live peds within 100m of the player and
                        // a tracked squad vehicle older than 90 seconds.
                        else if (ppos != Vector3.Zero && SquadIsStuckFar(sq, ppos, ticksNow)) shouldDespawn = true;
                    }
                    catch (Exception cullEx)
                    {
                        try { OtbCrashTrail.Log("StreetJustice.tick.cull_check.ex", cullEx.Message); } catch { }
                        // A squad whose checks throw is despawned rather than kept, so a broken
                        // record cannot live forever.
                        shouldDespawn = true; // err toward cleanup
                    }
                    if (shouldDespawn)
                    {
                        try { OtbCrashTrail.Log("StreetJustice.tick.despawn_one", "gang=" + (sq.GangName ?? "?")); } catch { }
                        try { DespawnSquad(sq); }
                        catch (Exception dsEx) { try { OtbCrashTrail.Log("StreetJustice.tick.despawn.ex", dsEx.Message); } catch { } }
                        active.RemoveAt(i);
                    }
                }
                try { OtbCrashTrail.Log("StreetJustice.tick.cull_done", "active=" + active.Count); } catch { }

                Ped playerPend = null;
                try { playerPend = LSL.player?.Character; } catch { }
                if (playerPend == null || !playerPend.Exists()) return;

                try { OtbCrashTrail.Log("StreetJustice.tick.pending_begin", "pending=" + pending.Count); } catch { }
                // The loop walks backward so RemoveAt(i) does not shift entries that are still
                // unvisited. Once one squad spawns, active.Count reaches 1 and every later due
                // entry this tick continues to the next tick.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    // frame-burst fix: per-part budget guard.
                    if (Environment.TickCount - _sjStart > 150)
                    {
                        try { OtbCrashTrail.Log("StreetJustice.tick.budget_pending", "i=" + i); } catch { }
                        return;
                    }
                    var p = pending[i];
                    if (p == null) { pending.RemoveAt(i); continue; }
                    int timeUntil = p.FireAtGameTime - gameNow;
                    // The warning fires only inside the last 10s window. An entry that was already
                    // overdue when first seen, for example after a load or a budget bail, fires
                    // without a warning.
                    if (!p.WarnedPlayer && timeUntil <= WARNING_LEAD_MS && timeUntil > 0)
                    {
                        p.WarnedPlayer = true;
                        try
                        {
                            UI.Notify("~r~Word on the street~s~ — the " + p.GangName + " ain't forget" +
                                (string.IsNullOrEmpty(p.VictimName) ? "" : " about " + p.VictimName) + ". Eyes up.");
                        }
                        catch { }
                    }
                    // Until the fire time, the entry only receives the warning check.
                    if (gameNow < p.FireAtGameTime) continue;
                    if (active.Count >= MAX_ACTIVE_SQUADS)
                    {
                        // Squad already active — keep queue + retry next tick.
                        continue;
                    }
                    // SAFETY: don't spawn while the player is dead,
                    // in a vehicle, wanted, or busy. If conditions are bad,
                    // retry next tick.
                    bool canSpawn = active.Count == 0 && CanSpawnNow(playerPend);
                    if (!canSpawn)
                    {
                        // Just don't spawn — let the next OnTick retry.
                        continue;
                    }
                    {
                        try { OtbCrashTrail.Log("StreetJustice.tick.spawn_begin", "gang=" + p.GangName); } catch { }
                        ActiveSquad sq = SpawnSquad(playerPend, p.GangName);
                        try { OtbCrashTrail.Log("StreetJustice.tick.spawn_done", "ok=" + (sq != null)); } catch { }
                        if (sq != null)
                        {
                            // don't re-bump FireAtGameTime — that duplicates
                            // the lifetime and stacks squads. Expiry is set once at
                            // spawn; the cooldown below blocks re-queue for the gang.
                            sq.ExpiresAtGameTime = gameNow + SQUAD_LIFETIME_MS;
                            active.Add(sq);
                            // set per-gang cooldown so same gang doesn't spawn another squad for 15 min
                            try { _gangCooldownUntilGT[p.GangName] = gameNow + PER_GANG_COOLDOWN_MS; } catch { }
                            string retaliateWhy = "";
                            try { retaliateWhy = " (" + OtbAdaptiveOppAI.RetaliationLabel(p.GangName) + ")"; } catch { }
                            try
                            {
                                UI.Notify("~r~" + p.GangName + " HIT SQUAD~s~ rolling on you" +
                                    (string.IsNullOrEmpty(p.VictimName) ? "" : " for " + p.VictimName) + retaliateWhy + ".");
                            }
                            catch { }
                            try { OtbCrashTrail.Danger("StreetJustice.spawned",
                                p.GangName + " size=" + sq.PedHandles.Count); } catch { }
                            pending.RemoveAt(i);
                        }
                        else
                        {
                            // This counts only failed spawns. With MAX_SPAWN_ATTEMPTS = 8 and a 4s
                            // tick, a due revenge is dropped after at least about 32s of real time
                            // spent failing.
                            p.SpawnAttempts++;
                            // Give up after retries — don't loop forever
                            // trying to spawn at offsets that never work.
                            if (p.SpawnAttempts >= MAX_SPAWN_ATTEMPTS)
                            {
                                try { OtbCrashTrail.Log("StreetJustice.spawn.gaveup",
                                    (p.GangName ?? "?") + " attempts=" + p.SpawnAttempts); } catch { }
                                pending.RemoveAt(i);
                            }
                        }
                    }
                }
                try { OtbCrashTrail.Log("StreetJustice.tick.pending_done", "pending=" + pending.Count); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("StreetJustice.tick.ex", ex.Message); } catch { }
            }
            finally
            {
            int _sjMs = Environment.TickCount - _sjStart;
            if (_sjMs > 50) { try { OtbCrashTrail.Log("StreetJustice.tick.slow", "ms=" + _sjMs); } catch { } }
            }
        }

        /// <summary>
        /// Returns true when the player is in a vehicle — or when the player
        /// ped is missing or any check fails, so callers defer spawning.
        /// </summary>
        private static bool PlayerInVehicleForStreetJustice()
        {
            try
            {
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null) return true;
                try
                {
                    // If the native check fails or the player ped is missing, this reports "in
                    // vehicle", which defers spawning and culling.
                    if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, player))
                        return true;
                }
                catch { return true; }
                try { return player.IsInVehicle(); } catch { return true; }
            }
            catch { return true; }
        }

        /// <summary>Defer spawning if any of these are true.</summary>
        private static bool CanSpawnNow(Ped player)
        {
            try
            {
                if (player.IsDead) return false;
                if (PlayerInVehicleForStreetJustice()) return false;
                // Wanted level
                int wanted = 0;
                try { wanted = Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player); } catch { }
                // A wanted level of 3 or more defers the spawn. If the native read fails, the
                // level counts as 0.
                if (wanted >= 3) return false;
                // Busy-state native on the player ped: any nonzero result defers.
                int bodyCount = 0;
                // Any nonzero result from this native defers spawning.
                try { bodyCount = Function.Call<int>((Hash)0x2107BA504071A6BB, player); } catch { }
                // Only an exact 0 allows the spawn. A failed native call leaves bodyCount at 0 and
                // allows it.
                return bodyCount == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Squad spawn. Picks a walk-up shooter, bike drive-by,
        /// car drive-by or safehouse strike; falls back to 1-2 armed peds
        /// 12-22m from the player when the picked path yields nobody.
        /// </summary>
        private static ActiveSquad SpawnSquad(Ped player, string gangName)
        {
            try
            {
                string[] pool = ModelPoolForGang(gangName);
                if (pool == null || pool.Length == 0) return null;
                Vector3 origin = player.Position;
                // Safehouse strike only fires near a known safehouse
                // (LastKnownSafehousePos stays ZERO unless
                // NoteSafehouseEntered fires).
                int pick = rng.Next(100);
                int kind;
                // The safehouse strike needs a recorded position within 200m and pick < 15.
                // Outside that range the 0-14 rolls fall to the walk-up shooter, so it gets 35%
                // there and 20% near the safehouse.
                if (LastKnownSafehousePos != Vector3.Zero
                    && origin.DistanceTo(LastKnownSafehousePos) < 200f
                    && pick < 15)
                    kind = 3;                        // safehouse strike (15% near-SH)
                else if (pick < 35)
                    kind = 0;                        // walk-up shooter 35%
                else if (pick < 50)
                    kind = 1;                        // bike drive-by 15%
                else if (pick < 70)
                    kind = 2;                        // car drive-by 20%
                else
                    kind = 4;                        // procedural 30% (fallback square)
                ActiveSquad sq = null;
                // per-path try/catch so an exception in one path
                // still falls through to the procedural fallback.
                switch (kind)
                {
                    case 0: try { sq = SpawnWalkUpShooter(player, gangName, pool); } catch { } break;
                    case 1: try { sq = SpawnBikeDriveBy(player, gangName, pool); } catch { } break;
                    case 2: try { sq = SpawnDriveBy(player, gangName, pool); } catch { } break;
                    case 3: try { sq = SpawnSafehouseStrike(player, gangName, pool); } catch { } break;
                }
                // BEEF-FIRST: procedural fallback. If the kind-specific
                // path returned null OR consumed zero peds, spawn 1-2 armed
                // hostiles near the player.
                if (sq == null || sq.PedHandles.Count == 0)
                {
                    Vector3 fbOrigin = PickSpawnNear(origin);
                    // Vector3.Zero doubles as the "no safe coord found" result. This spawn attempt
                    // fails, and the caller counts it toward SpawnAttempts.
                    if (fbOrigin == Vector3.Zero) return null; // no ground = give up
                    // The exclusive upper bound gives 1 or 2 peds, placed 1.2m apart along X.
                    int n = rng.Next(1, 3);
                    sq = new ActiveSquad { GangName = gangName };
                    for (int i = 0; i < n; i++)
                    {
                        Ped p = SpawnArmedHostile(pool[rng.Next(pool.Length)],
                            fbOrigin + new Vector3(i * 1.2f, 0f, 0f), player, gangName);
                        if (p != null) sq.PedHandles.Add(p.Handle);
                    }
                    if (sq.PedHandles.Count == 0) return null;
                    try { UI.Notify("~r~Slide on you~s~ — " + gangName + " on the block."); } catch { }
                }
                // ambient-peds recruit. Nearby peds of the same gang
                // relationship group are armed and join the squad.
                try { RecruitAmbientPeds(sq, gangName, player.Position, 30f, player); } catch { }
                // Per-gang telegraph tweet, rate-capped to once per
                // TELEGRAPH_MIN_GAP_MS across all triggers.
                try
                {
                    int _now = Environment.TickCount;
                    // The subtraction on TickCount handles wraparound. A _lastTelegraphAtMs of 0
                    // lets the first telegraph through.
                    if (_lastTelegraphAtMs == 0 || _now - _lastTelegraphAtMs >= TELEGRAPH_MIN_GAP_MS)
                    {
                        _lastTelegraphAtMs = _now;
                        TelegraphStrike(gangName);
                    }
                }
                catch { }
                // 10% chance of a follow-up wave scheduled 2-4 min later.
                if (rng.Next(100) < 10)
                {
                    ScheduleFollowUpWave(gangName);
                    try { OtbCrashTrail.Log("StreetJustice.followup_queued", gangName); } catch { }
                }
                return sq;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("StreetJustice.spawn.ex", ex.Message); } catch { } return null; }
        }

        /// <summary>
        /// post a per-gang telegraph tweet to the feed, record it for
        /// the persona, and toast it so the player reads the squad as a plan.
        /// </summary>
        private static void TelegraphStrike(string gangName)
        {
            try
            {
                // Random pick a tweet persona from the gang (op_<gang> first)
                string personaHandle = "@op_" + gangName.ToLowerInvariant().Replace(" ", "_") + "_" + rng.Next(100, 9999).ToString();
                // This is the handle without its leading '@'.
                string personaName = personaHandle.TrimStart('@');
                string tweet = TELEGRAPH_LINES[rng.Next(TELEGRAPH_LINES.Length)]
                    .Replace("{{P}}", OtbTwitterFeed.PlayerHandle ?? "@choppa_frank");
                // POST it to the tweet feed so the player can refresh + read
                try
                {
                    OtbTwitterFeed.Post(
                        personaHandle,
                        personaName,
                        tweet,
                        "GangYN",
                        gangName,
                        "", true, false, "",
                        null, false, false);
                    try { OtbPersonaVoice.RecordTweet(personaHandle, tweet); } catch { }
                    // Toast notify so the player knows immediately, even if
                    // looking away from the phone
                    try { UI.Notify("~r~" + gangName + " just tweeted '" + tweet + "'~s~ — watch your back."); } catch { }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Schedule a follow-up wave 2-4 in-game min later as a new
        /// pending revenge for the same gang.
        /// </summary>
        private static void ScheduleFollowUpWave(string gangName)
        {
            try
            {
                // Next(120) gives 0-119, so the delay runs from 120000 to 239000ms. Example: a
                // roll of 30 gives 150000ms, which is 2.5 in-game minutes.
                int delayMs = (120 + rng.Next(120)) * 1000; // 2-4 min
                var p = new PendingRevenge
                {
                    GangName = gangName,
                    VictimName = "follow-up wave",
                    FireAtGameTime = Game.GameTime + delayMs,
                    WarnedPlayer = false,
                };
                pending.Add(p);
            }
            catch { }
        }

        /// <summary>
        /// walk-up shooter spawns 30-50m from the player
        /// on a safe ped coord, walks toward the player, and engages once
        /// close (see ScheduleWalkUpEngageCheck).
        /// </summary>
        private static ActiveSquad SpawnWalkUpShooter(Ped player, string gangName, string[] pool)
        {
            try
            {
                Vector3 origin = player.Position;
                float angleRad = (float)(rng.NextDouble() * Math.PI * 2.0);
                float dist = 30f + (float)(rng.NextDouble() * 20f);
                Vector3 spawnPos = origin + new Vector3((float)Math.Cos(angleRad) * dist, (float)Math.Sin(angleRad) * dist, 0);
                // Snap to a safe ped coord
                try
                {
                    OutputArgument z = new OutputArgument();
                    Function.Call(Hash.GET_SAFE_COORD_FOR_PED, spawnPos.X, spawnPos.Y, spawnPos.Z, true, z, 0);
                    Vector3 snapped = z.GetResult<Vector3>();
                    // A snapped point more than 8m from the raw random point is rejected, so the
                    // shooter stays 30-50m out. A failed snap keeps the raw point at the player's
                    // height.
                    if (snapped != Vector3.Zero && snapped.DistanceTo(spawnPos) <= 8f)
                        spawnPos = snapped;
                }
                catch { }
                Ped p = SpawnArmedHostile(pool[rng.Next(pool.Length)], spawnPos, player, gangName);
                if (p == null) return null;
                // walk up first; the engage check flips combat
                // attribute 46 back on once the shooter is close.
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, false); } catch { } // UnarmedThreat first
                try { p.Task.GoTo(player, new Vector3(0f, 10f, 0f), 15000); } catch { }
                int shooterH = 0, playerH = 0;
                try { shooterH = p.Handle; } catch { }
                try { playerH = player.Handle; } catch { }
                if (shooterH != 0 && playerH != 0)
                    ScheduleWalkUpEngageCheck(shooterH, playerH, 200);
                ActiveSquad sq = new ActiveSquad { GangName = gangName };
                try { sq.PedHandles.Add(p.Handle); } catch { }
                try { UI.Notify("~r~Somebody walking up on you~s~ — " + gangName + " out here lurkin."); } catch { }
                try { OtbCrashTrail.Log("StreetJustice.walkup", gangName + " @ " + dist.ToString("F0") + "m"); } catch { }
                return sq;
            }
            catch { return null; }
        }

        /// <summary>
        /// poll-tick instead of Task.Wait(). Each tick checks
        /// (shooter exists + alive + player exists + alive + within 12m).
        /// Engage once close. Bails silently on lost entities.
        /// </summary>
        private static void ScheduleWalkUpEngageCheck(int shooterHandle, int playerHandle, int attemptsRemaining)
        {
            // A zero or negative budget ends the polling chain.
            if (attemptsRemaining <= 0) return;
            OtbMainThread.ScheduleIn(100, () =>
            {
                try
                {
                    Ped s = Entity.FromHandle(shooterHandle) as Ped;
                    Ped pl = Entity.FromHandle(playerHandle) as Ped;
                    // A lost or dead shooter or player ends the chain for good; no later attempt
                    // is scheduled.
                    if (s == null || pl == null) return;
                    if (!s.Exists() || !pl.Exists()) return;
                    if (s.IsDead || pl.IsDead) return;
                    float d = s.Position.DistanceTo(pl.Position);
                    // SPAWN_OFFSET_MIN (12m) doubles as the engage range, so changing the fallback
                    // step-off also changes when walk-up shooters open fire.
                    if (d <= SPAWN_OFFSET_MIN)
                    {
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, s, 46, true); } catch { }
                        try { s.Task.Combat(pl, 0, (TaskThreatResponseFlags)16); } catch { }
                        return;
                    }
                    ScheduleWalkUpEngageCheck(shooterHandle, playerHandle, attemptsRemaining - 1);
                }
                catch { }
            });
        }

        /// <summary>
        /// bike drive-by. Pick gang-themed bike (Lost MC = daemon,
        /// everyone else = pcj). Spawn bike on a road node ~80-110m away and
        /// drive at the player.
        /// </summary>
        private static ActiveSquad SpawnBikeDriveBy(Ped player, string gangName, string[] pool)
        {
            try
            {
                Vector3 origin = player.Position;
                Vector3 spawnPos = Vector3.Zero;
                try
                {
                    OutputArgument z = new OutputArgument();
                    float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                    float dist = 80f + (float)(rng.NextDouble() * 30f);
                    Vector3 offsetPos = new Vector3(origin.X + (float)Math.Cos(angle) * dist,
                        origin.Y + (float)Math.Sin(angle) * dist, origin.Z);
                    Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE,
                        offsetPos.X, offsetPos.Y, offsetPos.Z, z, 1, 3.0f, 0);
                    spawnPos = z.GetResult<Vector3>();
                }
                catch { }
                if (spawnPos == Vector3.Zero) return null;
                // The bike is chosen by a substring match, so any gang name containing "lost" gets
                // the daemon.
                string bikeModel = (gangName ?? "").ToLowerInvariant().Contains("lost") ? "daemon" : "pcj";
                Model bm = new Model(bikeModel);
                // An unloaded model is requested and this attempt returns null. The caller falls
                // back to the procedural crew in the same call, and a later spawn can use the
                // now-loaded model.
                if (!bm.IsLoaded) { try { bm.Request(); } catch { } return null; }
                Vehicle bike = World.CreateVehicle(bm, spawnPos, 0f);
                try { bm.MarkAsNoLongerNeeded(); } catch { }
                if (bike == null) return null;
                try { bike.IsPersistent = true; } catch { }
                ActiveSquad sq = new ActiveSquad { GangName = gangName };
                for (int i = 0; i < 2; i++)
                {
                    // Both riders are created at the bike's node position before being seated. A
                    // failed seat leaves that ped standing there, still counted in the squad.
                    Ped p = SpawnArmedHostile(pool[rng.Next(pool.Length)], spawnPos, player, gangName);
                    if (p == null) continue;
                    try { if (i == 0) p.SetIntoVehicle(bike, VehicleSeat.Driver); else p.SetIntoVehicle(bike, VehicleSeat.Passenger); } catch { }
                    sq.PedHandles.Add(p.Handle);
                }
                // The bike is deleted when no rider spawned, so an empty persistent vehicle is not
                // left behind. It was never tracked, so there is nothing to remove.
                if (sq.PedHandles.Count == 0) { try { bike.Delete(); } catch { } return null; }
                // track bike spawn time keyed by VEHICLE HANDLE
                // (vehicle-keyed cleanup in DespawnSquad).
                try
                {
                    // The bike is tracked only after its riders are seated. The car path tracks
                    // its vehicle earlier.
                    _squadVehicleSpawnedAtMs[bike.Handle] = unchecked(Environment.TickCount);
                }
                catch { }
                // driver drives at the player's position.
                try
                {
                    Ped drv = bike.Driver;
                    if (drv != null)
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, drv, bike,
                            origin.X, origin.Y, origin.Z, 35f, 0, bm.Hash, 786603, 3f, 1f);
                }
                catch { }
                try { UI.Notify("~r~BIKE COMING~s~ — " + gangName + " on 2 wheels."); } catch { }
                try { OtbCrashTrail.Log("StreetJustice.bike_driveby", gangName); } catch { }
                return sq;
            }
            catch { return null; }
        }

        /// <summary>
        /// car drive-by in a cheap regular car (no gang lettering).
        /// Models: Manana, Primo, Buccaneer, Tornado, Peyote, Voodoo, Chino.
        /// Driver heads for the player; every occupant fires from the car.
        /// </summary>
        private static ActiveSquad SpawnDriveBy(Ped player, string gangName, string[] pool)
        {
            try
            {
                Vector3 origin = player.Position;
                Vector3 spawnPos = Vector3.Zero;
                try
                {
                    OutputArgument z = new OutputArgument();
                    float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                    float dist = 80f + (float)(rng.NextDouble() * 40f);
                    Vector3 offsetPos = new Vector3(origin.X + (float)Math.Cos(angle) * dist,
                        origin.Y + (float)Math.Sin(angle) * dist, origin.Z);
                    Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE,
                        offsetPos.X, offsetPos.Y, offsetPos.Z, z, 1, 3.0f, 0);
                    spawnPos = z.GetResult<Vector3>();
                }
                catch { }
                if (spawnPos == Vector3.Zero) return null;
                // Cheap car models
                string[] carModels = { "manana", "primo", "buccaneer", "tornado", "peyote", "voodoo", "chino" };
                string recCar = carModels[rng.Next(carModels.Length)];
                Model cm = new Model(recCar);
                if (!cm.IsLoaded) { try { cm.Request(); } catch { } return null; }
                Vehicle car = World.CreateVehicle(cm, spawnPos, 0f);
                try { cm.MarkAsNoLongerNeeded(); } catch { }
                if (car == null) return null;
                try { car.IsPersistent = true; } catch { }
                // 2 peds max in regular cars (driver + front passenger)
                int peds = 2;
                ActiveSquad sq = new ActiveSquad { GangName = gangName };
                // set spawn-time BEFORE SpawnArmedHostile creates peds
                // so DespawnSquad cleanup pass can catch this vehicle even if
                // ped.SetIntoVehicle race-fails mid-loop.
                try
                {
                    // Tracking starts before the peds exist, so the vehicle is already known to
                    // DespawnSquad even if seating fails partway.
                    _squadVehicleSpawnedAtMs[car.Handle] = unchecked(Environment.TickCount);
                }
                catch { }
                for (int i = 0; i < peds; i++)
                {
                    Ped p = SpawnArmedHostile(pool[rng.Next(pool.Length)], spawnPos, player, gangName);
                    if (p == null) continue;
                    try
                    {
                        if (i == 0) p.SetIntoVehicle(car, VehicleSeat.Driver);
                        else p.SetIntoVehicle(car, (VehicleSeat)(i - 1)); // first passenger seat
                    }
                    catch { }
                    sq.PedHandles.Add(p.Handle);
                }
                // The tracker entry is removed together with the car, so a deleted vehicle doesn't
                // later count toward the stuck-age check.
                if (sq.PedHandles.Count == 0)
                {
                    try { _squadVehicleSpawnedAtMs.Remove(car.Handle); } catch { }
                    try { car.Delete(); } catch { }
                    return null;
                }
                // Driver heads for the player's position; every occupant is
                // set up to fire from the car at the player.
                try
                {
                    Ped drv = car.Driver;
                    if (drv != null && drv.Exists())
                    {
                        try
                        {
                            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, drv, car,
                                origin.X, origin.Y, origin.Z, 25f, 0, cm.Hash, 786603, 5f, 1f);
                        }
                        catch { }
                    }
                    foreach (int ph in sq.PedHandles)
                    {
                        try
                        {
                            Ped pp = Entity.FromHandle(ph) as Ped;
                            if (pp == null || !pp.Exists()) continue;
                            try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, pp, 2); } catch { }
                            try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, pp, 0, false); } catch { }
                            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, pp, 46, true); } catch { }
                            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, pp, 5, false); } catch { }
                            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, pp, 1, false); } catch { }
                            try { Function.Call(Hash.SET_PED_KEEP_TASK, pp, true); } catch { }
                            // Each occupant gets a drive-by task and then a FightAgainst task.
                            // Issuing the second may replace the first.
                            try { Function.Call(Hash.TASK_DRIVE_BY, pp, player, 0, origin.X, origin.Y, origin.Z, 120f, 45, true, 126349499); } catch { }
                            try { pp.Task.FightAgainst(player, -1); } catch { }
                        }
                        catch { }
                    }
                }
                catch { }
                try { UI.Notify("~r~DRIVE-BY~s~ — " + gangName + " car incoming. ON SIGHT."); } catch { }
                try { OtbCrashTrail.Danger("StreetJustice.driveby",
                    gangName + " size=" + sq.PedHandles.Count); } catch { }
                return sq;
            }
            catch { return null; }
        }

        /// <summary>
        /// safehouse-attack beat. Spawns 1-2 peds AT the safehouse
        /// position itself, NOT near the player. Reads as "someone scoping
        /// my pad" — a personal attack vector different from street-walk
        /// retaliation.
        /// </summary>
        private static ActiveSquad SpawnSafehouseStrike(Ped player, string gangName, string[] pool)
        {
            try
            {
                Vector3 shCenter = LastKnownSafehousePos;
                // This guard matters because NoteSafehouseEntered can store any value.
                // Vector3.Zero means no safehouse has been recorded.
                if (shCenter == Vector3.Zero) return null;
                int peds = rng.Next(1, 3);
                ActiveSquad sq = new ActiveSquad { GangName = gangName };
                for (int i = 0; i < peds; i++)
                {
                    // Each ped lands within ±4m on X and Y of the recorded safehouse, at its
                    // stored height, and is independent of where the player is.
                    Vector3 sp = shCenter + new Vector3((float)(rng.NextDouble() * 8 - 4), (float)(rng.NextDouble() * 8 - 4), 0);
                    Ped p = SpawnArmedHostile(pool[rng.Next(pool.Length)], sp, player, gangName);
                    if (p != null) sq.PedHandles.Add(p.Handle);
                }
                if (sq.PedHandles.Count == 0) return null;
                try
                {
                    UI.Notify("~r~SAFEHOUSE HIT~s~ — " + gangName + " is staking out your spot.");
                }
                catch { }
                try { OtbCrashTrail.Danger("StreetJustice.safehouse", gangName + " size=" + sq.PedHandles.Count); } catch { }
                return sq;
            }
            catch { return null; }
        }

        /// <summary>
        /// when a retal squad triggers near the player, scan ambient
        /// peds in radius for the matching gang relationship group, arm them
        /// and turn them on the player. Capped at 1 recruit per squad so we
        /// don't blow the threat budget.
        /// </summary>
        private static void RecruitAmbientPeds(ActiveSquad sq, string gangName,
            Vector3 center, float radius, Ped player)
        {
            try
            {
                uint wanted = OtbFactionRel.HashFor(gangName);
                // A hash of 0 means no relationship group for this gang, so nobody is recruited.
                if (wanted == 0) return;
                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(player, radius); } catch { }
                if (nearby == null) return;
                int added = 0;
                int recruitBudgetStart = Environment.TickCount;
                foreach (Ped p in nearby)
                {
                    // This is a 30ms budget for the scan, so a crowded area can't stall the tick.
                    if (Environment.TickCount - recruitBudgetStart > 30) { try { OtbCrashTrail.Log("StreetJustice.recruit.budget", "scanned=many"); } catch { } break; }
                    if (p == null) continue;
                    bool ps = false;
                    try { ps = p.Exists() && !p.IsDead; } catch { }
                    if (!ps) continue;
                    int ph = 0; try { ph = p.Handle; } catch { }
                    if (sq.PedHandles.Contains(ph)) continue;
                    try { if (Equals(p, player)) continue; } catch { }
                    Vector3 pp;
                    try { pp = p.Position; } catch { continue; }
                    // GetNearbyPeds already limits by radius. This recheck measures from center,
                    // which callers pass as the player's position.
                    if (pp.DistanceTo(center) > radius) continue;
                    uint prel = 0;
                    try { prel = (uint)Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, p); } catch { }
                    if (prel != wanted) continue;
                    try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, (uint)WeaponHash.Pistol, 200, false, true); } catch { }
                    try { p.Task.Combat(player, 0, (TaskThreatResponseFlags)16); } catch { }
                    try { OtbFactionRel.MakeCopHuntedAttacker(p); } catch { }
                    sq.PedHandles.Add(ph);
                    added++;
                    // Recruiting stops after the first match, a cap of one per squad.
                    if (added >= 1) break;
                }
                if (added > 0)
                {
                    try { UI.Notify("~r~Ambient " + gangName + " joining in~s~ — " + added + " more on you."); } catch { }
                    try { OtbCrashTrail.Log("StreetJustice.ambientJoin", gangName + " n=" + added); } catch { }
                }
            }
            catch { }
        }

        /// <summary>external update path for safehouse pos (called
        /// on safehouse-entry events).
        /// </summary>
        public static void NoteSafehouseEntered(Vector3 pos)
        {
            try
            {
                LastKnownSafehousePos = pos;
            }
            catch { }
        }

        /// <summary>last known safehouse position, used by
        /// SpawnSafehouseStrike.
        /// </summary>
        public static Vector3 LastKnownSafehousePos = Vector3.Zero;

        private static Vector3 PickSpawnNear(Vector3 origin)
        {
            try
            {
                // Try several candidates for a safe ped coord.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    double angle = rng.NextDouble() * Math.PI * 2.0;
                    double dist = 12.0 + rng.NextDouble() * 10.0; // 12-22m step-off
                    float ox = origin.X + (float)(Math.Cos(angle) * dist);
                    float oy = origin.Y + (float)(Math.Sin(angle) * dist);
                    try
                    {
                        OutputArgument z = new OutputArgument();
                        // Up to 8 candidates are tried at a 12-22m offset. The first non-zero snap
                        // wins, and all eight failing gives Vector3.Zero.
                        Function.Call(Hash.GET_SAFE_COORD_FOR_PED, ox, oy, origin.Z, true, z, 16);
                        Vector3 snapped = z.GetResult<Vector3>();
                        if (snapped != Vector3.Zero) return snapped;
                    }
                    catch { }
                }
            }
            catch { }
            return Vector3.Zero;
        }

        private static Ped SpawnArmedHostile(string model, Vector3 pos, Ped player, string gangName = "")
        {
            try
            {
                Model m = new Model(model);
                // This is the same request-then-fail pattern as the vehicles: the first use of a
                // model returns null while it streams in.
                if (!m.IsLoaded) { try { m.Request(); } catch { } return null; }
                Ped p = World.CreatePed(m, pos, 0f);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (p == null) return null;
                try { p.IsPersistent = true; } catch { }
                try { OtbPedRealism.RandomizeOutfit(p); } catch { }
                try { OtbPedRealism.SetRandomAmbientVoice(p, true); } catch { }
                // An empty gang name falls back to guessing from the model name. An unmatched
                // model gives "".
                string actualGang = string.IsNullOrWhiteSpace(gangName) ? GuessGangFromModel(model) : gangName;
                try { OtbGangDrip.ApplyTo(p, actualGang); } catch { }
                try { OtbFactionGrudges.MarkAsGangPed(p, actualGang); } catch { }
                // per-gang weapon class, pistol by default.
                WeaponHash gunH = WeaponHash.Pistol;
                try { gunH = OtbAdaptiveOppAI.RetaliationWeapon(actualGang, rng); } catch { }
                // The weapon is given twice, once through the wrapper and once through the native,
                // each with 260 ammo. Removing either changes only how the weapon is granted.
                try { p.Weapons.Give(gunH, 260, true, true); } catch { }
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, (uint)gunH, 260, false, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 5, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_RANGE, p, 2); } catch { }
                try { OtbThreatTier.Apply(p, OtbAdaptiveOppAI.RetaliationThreatTier(actualGang)); } catch { }
                try { OtbFactionRel.MakeCopHuntedAttacker(p); } catch { }
                try { p.Task.Combat(player, 0, (TaskThreatResponseFlags)16); } catch { }
                return p;
            }
            catch { return null; }
        }

        private static string GuessGangFromModel(string model)
        {
            if (string.IsNullOrEmpty(model)) return "";
            string m = model.ToLowerInvariant();
            // The checks run in order and the first substring match wins. Every model in
            // ModelPoolForGang contains one of these fragments.
            if (m.Contains("balla")) return "Ballas";
            if (m.Contains("famca") || m.Contains("famdn") || m.Contains("famfor")) return "Families";
            if (m.Contains("mexgoon") || m.Contains("vago")) return "Vagos";
            if (m.Contains("salva")) return "Marabunta";
            if (m.Contains("azteca")) return "Aztecas";
            if (m.Contains("lost")) return "The Lost MC";
            if (m.Contains("chigoon") || m.Contains("chiboss") || m.Contains("chicold")) return "Triads";
            return "";
        }

        private static bool AllSquadPedsDead(ActiveSquad sq)
        {
            try
            {
                // An empty or missing handle list counts as all dead, so the cull removes empty
                // squads.
                if (sq?.PedHandles == null || sq.PedHandles.Count == 0) return true;
                int live = 0;
                // re-resolve by handle each check so we catch peds that
                // went stale without us noticing.
                foreach (var h in sq.PedHandles)
                {
                    try
                    {
                        var e = Entity.FromHandle(h);
                        // A handle that no longer resolves to a Ped, including one recycled to
                        // another entity type, counts as dead.
                        if (!(e is Ped)) continue;
                        var p = e as Ped;
                        if (p == null || !p.Exists()) continue;
                        // If IsDead throws, the ped is treated as dead rather than keeping the
                        // squad alive.
                        bool isDead = true; try { isDead = p.IsDead; } catch { }
                        if (!isDead) live++;
                    }
                    catch { }
                }
                return live == 0;
            }
            catch { return true; }
        }

        private static void DespawnSquad(ActiveSquad sq)
        {
            try
            {
                if (sq?.PedHandles == null) return;
                int deletedPeds = 0, deletedVehs = 0;
                // delete via handle each entry so handle-recycled
                // ActiveSquad slots don't mask a stale record as "done".
                foreach (var h in sq.PedHandles)
                {
                    try
                    {
                        var e = Entity.FromHandle(h);
                        var p = e as Ped;
                        if (p == null || !p.Exists()) continue;
                        bool exists = false;
                        try { exists = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, p); } catch { }
                        if (!exists) { continue; }
                        // register the ped's current vehicle so the
                        // vehicle cleanup pass below deletes it too.
                        try
                        {
                            Vehicle v0 = p.CurrentVehicle;
                            if (v0 != null && v0.Exists())
                            {
                                int vh = v0.Handle;
                                // This registers a vehicle the ped is sitting in, even one the
                                // squad never spawned, so that the pass below deletes it. If the
                                // player is driving that same vehicle, it goes too.
                                if (!_squadVehicleSpawnedAtMs.ContainsKey(vh))
                                    _squadVehicleSpawnedAtMs[vh] = Environment.TickCount;
                            }
                        }
                        catch { }
                        float dpD = 9999f;
                        try { var dpP = LSL.player?.Character; if (dpP != null) dpD = p.Position.DistanceTo(dpP.Position); } catch { }
                        // Peds more than 120m from the player are only released so the game can
                        // stream them out. Nearer ones are deleted outright. If the player ped
                        // can't be read, dpD stays at 9999 and every ped is released.
                        if (dpD > 120f)
                        {
                            // Far away: let GTA stream the ped out naturally.
                            try { p.MarkAsNoLongerNeeded(); deletedPeds++; }
                            catch { }
                        }
                        else
                        {
                            // Close by: delete directly, falling back to
                            // MarkAsNoLongerNeeded if the delete fails.
                            try { p.Delete(); deletedPeds++; }
                            catch
                            {
                                try { p.MarkAsNoLongerNeeded(); }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
                // The keys are copied into a list first because entries are removed while
                // iterating. Every tracked vehicle is deleted on any squad despawn, not only this
                // squad's, so with one active squad the dictionary is emptied each time.
                List<int> vkeys = new List<int>(_squadVehicleSpawnedAtMs.Keys);
                foreach (int vh in vkeys)
                {
                    try
                    {
                        var e = Entity.FromHandle(vh);
                        var v = e as GTA.Vehicle;
                        if (v != null && v.Exists())
                        {
                            try { v.Delete(); deletedVehs++; }
                            catch
                            {
                                try { v.MarkAsNoLongerNeeded(); }
                                catch { }
                            }
                        }
                        _squadVehicleSpawnedAtMs.Remove(vh);
                    }
                    catch
                    {
                        try { _squadVehicleSpawnedAtMs.Remove(vh); }
                        catch { }
                    }
                }
                try { OtbCrashTrail.Log("StreetJustice.despawn.done",
                    "peds=" + deletedPeds + " vehs=" + deletedVehs); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("StreetJustice.despawn.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Despawn squad when (a) no live squad peds are within
        /// 100m of player AND (b) a tracked squad vehicle spawned 90+ seconds ago.
        /// Guards against false-positive despawn while drive-by still approaching.
        /// </summary>
        private static bool SquadIsStuckFar(ActiveSquad sq, Vector3 ppos, int nowTicks)
        {
            try
            {
                if (sq?.PedHandles == null || sq.PedHandles.Count == 0) return false;
                // resolve by handle each check instead of reading stale
                // Ped refs.
                bool anyNearby = false;
                int live = 0;
                foreach (var h in sq.PedHandles)
                {
                    try
                    {
                        var e = Entity.FromHandle(h);
                        if (!(e is Ped ped) || ped == null || !ped.Exists()) continue;
                        bool dead = true; try { dead = ped.IsDead; } catch { }
                        if (dead) continue;
                        live++;
                        float dist = ped.Position.DistanceTo(ppos);
                        if (dist <= VEHICLE_STUCK_DIST) { anyNearby = true; break; }
                    }
                    catch { }
                }
                // A squad with no live peds returns false here. AllSquadPedsDead, which the caller
                // checks first, is what culls it.
                if (live == 0) return false; // empty record → let caller decide
                if (anyNearby) return false;
                // No peds within 100m. Check vehicle age.
                foreach (var ent in _squadVehicleSpawnedAtMs)
                {
                    // This scans every tracked vehicle, not only this squad's. Any old vehicle
                    // from any source, including ones registered during DespawnSquad, can mark a
                    // squad with no nearby peds as stuck.
                    if (nowTicks - ent.Value >= VEHICLE_STUCK_AGE_MS) return true;
                }
                return false;
            }
            catch { return false; }
        }

        private static string[] ModelPoolForGang(string gangName)
        {
            // The match is case-insensitive. Unknown gang names get the single Ballas model, so
            // SpawnSquad never sees an empty pool.
            switch ((gangName ?? "").ToLowerInvariant())
            {
                case "ballas": return new[] { "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01" };
                case "families": return new[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "vagos": return new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "marabunta": case "marabunta grande": return new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" };
                case "aztecas": return new[] { "g_m_y_azteca_01" };
                case "lost": case "the lost mc": return new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" };
                case "triads": return new[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02" };
                default: return new[] { "g_m_y_ballaeast_01" };
            }
        }

        // ---------- Save / Load ----------

        public static XElement ToXml()
        {
            var root = new XElement("StreetJustice");
            try
            {
                // Active squads are NOT saved — they expire by lifetime + would
                // re-spawn peds at load and feel like a crime scene respawn.
                // Pending revenges ARE saved so players don't lose the queued hit.
                foreach (var p in pending)
                {
                    if (p == null) continue;
                    root.Add(new XElement("Q",
                        new XAttribute("g", p.GangName ?? ""),
                        new XAttribute("v", p.VictimName ?? ""),
                        new XAttribute("t", p.FireAtGameTime),
                        new XAttribute("w", p.WarnedPlayer ? 1 : 0)));
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(XElement x)
        {
            // Both lists are cleared before the null check, so a null element still wipes the
            // in-memory state. Cooldowns and vehicle trackers are kept. Squads that are still
            // spawned are dropped from tracking without being despawned.
            pending.Clear();
            active.Clear();
            if (x == null) return;
            try
            {
                foreach (var q in x.Elements("Q"))
                {
                    // Entries are added with no MAX_QUEUE check and no dedupe; they come back
                    // as saved, apart from the fire time.
                    pending.Add(new PendingRevenge
                    {
                        GangName = (string)q.Attribute("g") ?? "",
                        VictimName = (string)q.Attribute("v") ?? "",
                        // A fire time from an earlier session's clock is pulled in to the
                        // longest delay, so the revenge does not wait hours.
                        FireAtGameTime = Math.Min((int?)q.Attribute("t") ?? 0, Game.GameTime + DELAY_MAX_MS),
                        WarnedPlayer = ((int?)q.Attribute("w") ?? 0) == 1,
                    });
                }
            }
            catch { }
        }
    }
}
