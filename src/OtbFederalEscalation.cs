/*
 * Keeps a federal threat level from 0 to 5 that game events raise and time lowers, and turns a
 * high level into a timed spawn of hostile armed agents. The On… handlers call BumpThreat, which
 * clamps the level and pushes the next decay 24 minutes out. Once the level reaches 3 with no raid
 * pending or running, BumpThreat also schedules a raid. OnTick runs at most every 5 s of real
 * time: it applies decay, clears the raid flag when the wanted level drops to zero, and calls
 * StartRaid when the scheduled game time passes. StartRaid can postpone itself, and SpawnRaidWave
 * creates the agents. All state is static and shared by these methods.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Federal heat escalation. The federal threat rises when the player
    /// kills 3+ cops in rapid succession, kills a detective, maxes a
    /// high-evidence case, or has 5+ open investigations, and decays
    /// one step at a time when no new heat comes in.
    ///
    /// At federal threat 3+, after a 4-12 minute delay, a FIB raid spawns:
    /// 4 agents (6 at max threat) with carbine rifles arrive around the
    /// player and engage on sight.
    /// </summary>
    internal static class OtbFederalEscalation
    {
        public static bool Enabled = true;
        /// <summary>
        /// Public and mutable; BumpThreat caps it at MAX_FEDERAL_THREAT, and OnTick never takes it
        /// below 0.
        /// </summary>
        public static int FederalThreat = 0;
        private static int _lastBumpAtGT = 0;
        /// <summary>
        /// Game time of the next one-step decay; 0 means no decay is pending, which is the state
        /// until the first bump.
        /// </summary>
        private static int _nextDecayAtGT = 0;
        private const int MAX_FEDERAL_THREAT = 5;
        /// <summary>
        /// 1,440,000 ms is 24 minutes of game time between decay steps, and each bump restarts the
        /// full interval.
        /// </summary>
        private const int DECAY_INTERVAL_MS = 1440000;

        /// <summary>
        /// Game times of recent cop kills, oldest at the front; entries older than
        /// COP_KILL_WINDOW_MS (420,000 ms, 7 minutes) are pruned on each kill.
        /// </summary>
        private static readonly Queue<int> _recentCopKillTimes = new Queue<int>();
        private const int COP_KILL_WINDOW_MS = 420000;
        private const int COP_KILL_TIER_THRESHOLD = 3;

        /// <summary>
        /// Game time at which a raid should start; 0 means none is scheduled, and a nonzero value
        /// stops BumpThreat from scheduling another.
        /// </summary>
        private static int _raidScheduledAtGT = 0;
        private static bool _raidActive = false;
        private static int _raidWaveCount = 0;
        private const int MAX_RAID_WAVES = 2;
        private const float RAID_SPAWN_RADIUS_MIN = 35.0f;
        private const float RAID_SPAWN_RADIUS_MAX = 65.0f;
        private const int FIB_AGENTS_PER_WAVE = 4;

        private static int _lastTickAtMs = 0;
        private const int TICK_INTERVAL_MS = 5000;

        public static void OnCopKilled()
        {
            if (!Enabled) return;
            try
            {
                int now = Game.GameTime;
                _recentCopKillTimes.Enqueue(now);
                // Drops kills older than the window, so only kills within 7 minutes of this one
                // count. Example: kills at 0, 300000 and 430000 leave two entries, because the
                // first is 430000 ms old, and no bump happens.
                while (_recentCopKillTimes.Count > 0 && (now - _recentCopKillTimes.Peek()) > COP_KILL_WINDOW_MS)
                {
                    _recentCopKillTimes.Dequeue();
                }
                if (_recentCopKillTimes.Count >= COP_KILL_TIER_THRESHOLD)
                {
                    BumpThreat(1, "3+ cop kills this week");
                    // Clearing after a bump means three more kills are needed for the next point,
                    // rather than each extra kill bumping again.
                    _recentCopKillTimes.Clear();
                }
            }
            catch { }
        }

        public static void OnDetectiveKilled()
        {
            if (!Enabled) return;
            BumpThreat(2, "detective murdered");
        }

        public static void OnArrestFromMaxEvidence()
        {
            if (!Enabled) return;
            BumpThreat(1, "high-evidence case maxed");
        }

        public static void OnOpenCasesOverflow(int openCount)
        {
            // Fewer than 5 open cases does nothing, and any count of 5 or more bumps by exactly 1
            // per call, so repeated calls keep raising the threat.
            if (!Enabled || openCount < 5) return;
            BumpThreat(1, openCount + " open cases");
        }

        private static void BumpThreat(int delta, string reason)
        {
            if (delta <= 0) return;
            try
            {
                int prev = FederalThreat;
                // Clamped at 5: a threat of 4 plus a detective kill (2) gives 5, not 6.
                FederalThreat = System.Math.Min(MAX_FEDERAL_THREAT, FederalThreat + delta);
                _lastBumpAtGT = Game.GameTime;
                // Every bump restarts the decay timer, so continued heat keeps the level from
                // falling.
                _nextDecayAtGT = _lastBumpAtGT + DECAY_INTERVAL_MS;
                try { OtbConvoLog.Log("FederalTier.up", prev + " → " + FederalThreat + " (" + reason + ")"); } catch { }
                try { UI.Notify("~r~Federal threat:~s~ " + new string('★', FederalThreat) + " · " + reason); } catch { }
                // A raid is scheduled only at threat 3 or above, and only when none is pending or
                // active; later bumps leave an existing schedule unchanged.
                if (FederalThreat >= 3 && _raidScheduledAtGT == 0 && !_raidActive)
                {
                    // Next(0, 480000) returns 0 to 479,999, so the delay is 240,000 to 719,999 ms.
                    // The log rounds down to whole minutes, 4 to 11.
                    int delayMs = 240000 + new Random().Next(0, 480000);
                    _raidScheduledAtGT = Game.GameTime + delayMs;
                    try { OtbConvoLog.Log("FederalRaid.scheduled", "in " + (delayMs / 60000) + "min"); } catch { }
                    try
                    {
                        OtbTwitterFeed.Post(
                            "@LSNewsDesk", "LS News Desk",
                            "ALERT: FIB taskforce reporting heightened activity. Federal agents conducting operations in Los Santos. Multiple sources cite ongoing investigation tied to high-profile suspect.",
                            "Civilian", "", "", false, false, "", null, true, false
                        );
                    } catch { }
                }
            }
            catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int nowMs = Environment.TickCount;
                // The throttle uses real tick count while the schedules below use game time; a
                // call within 5 s of the last accepted tick does nothing.
                if (_lastTickAtMs != 0 && (nowMs - _lastTickAtMs) < TICK_INTERVAL_MS) return;
                _lastTickAtMs = nowMs;

                int now = Game.GameTime;

                // At most one step of decay per pass, then another 24-minute wait: threat 3 with
                // no new bumps reaches 0 after three intervals, 72 minutes.
                if (_nextDecayAtGT != 0 && now >= _nextDecayAtGT && FederalThreat > 0)
                {
                    FederalThreat = System.Math.Max(0, FederalThreat - 1);
                    _nextDecayAtGT = now + DECAY_INTERVAL_MS;
                    try { OtbConvoLog.Log("FederalTier.decay", "now=" + FederalThreat); } catch { }
                    if (FederalThreat == 0)
                    {
                        try { UI.Notify("~b~Federal heat decayed.~s~"); } catch { }
                    }
                }

                // A raid counts as over once the player's wanted level has cleared.
                if (_raidActive && Game.Player.WantedLevel == 0)
                {
                    _raidActive = false;
                }

                // The schedule is cleared before StartRaid, so any postponement inside StartRaid
                // must set it again for the raid to happen.
                if (_raidScheduledAtGT != 0 && now >= _raidScheduledAtGT && !_raidActive)
                {
                    _raidScheduledAtGT = 0;
                    StartRaid();
                }
            }
            catch { }
        }

        private static void StartRaid()
        {
            if (!Enabled) return;
            try
            {
                try
                {
                    if (OtbCombatPressure.IsHot())
                    {
                        // While combat pressure is high, the raid is pushed back one minute; if
                        // IsHot throws, the check is skipped and the raid proceeds.
                        _raidScheduledAtGT = Game.GameTime + 60000;
                        return;
                    }
                }
                catch { }

                // Spawn-quota guard: retry later when no spawn slot is free.
                try
                {
                    if (!OtbSpawnQuota.TryClaim("fedraid"))
                    {
                        // With no free spawn slot, the raid retries in 30 s; if TryClaim throws,
                        // the raid proceeds without a claim.
                        _raidScheduledAtGT = Game.GameTime + 30000;
                        return;
                    }
                }
                catch { }

                // Marked active before spawning, so no second raid is scheduled meanwhile. It
                // stays active until OnTick sees the wanted level at 0.
                _raidActive = true;
                _raidWaveCount = 1;

                SpawnRaidWave();

                if (FederalThreat >= 5) Script.Wait(0);

                try
                {
                    OtbTwitterFeed.Post(
                        "@LSPDCrimestoppers", "LSPD Crimestoppers",
                        "Joint operation underway. FIB agents on the ground. Public asked to clear the area.",
                        "Civilian", "", "", false, false, "", null, true, false
                    );
                }
                catch { }

                try { UI.Notify("~r~FIB TASKFORCE INBOUND~s~ · ~r~" + new string('★', System.Math.Min(FederalThreat, 5)) + "~s~"); } catch { }
                try { OtbConvoLog.Log("FederalRaid.started", "threat=" + FederalThreat); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("FedRaid.start.ex", ex.Message); } catch { }
            }
        }

        private static void SpawnRaidWave()
        {
            try
            {
                var p = LSL.player?.Character;
                if (p == null || !p.Exists()) return;
                var playerPos = p.Position;
                var rng = new Random();

                try
                {
                    // Raises the wanted level to at least 4 and never lowers a higher one; the
                    // raid ends when this level clears.
                    Game.Player.WantedLevel = System.Math.Max(4, Game.Player.WantedLevel);
                }
                catch { }

                // Four agents per wave, six at threat 5.
                int agents = FIB_AGENTS_PER_WAVE + (FederalThreat >= 5 ? 2 : 0);

                for (int i = 0; i < agents; i++)
                {
                    float angle = (float)(rng.NextDouble() * System.Math.PI * 2);
                    // Distance is 35 m plus 0 to 30 m, so spawn points fall on a ring 35 to 65 m
                    // from the player, at the player's height.
                    float dist = RAID_SPAWN_RADIUS_MIN + (float)(rng.NextDouble() * 30);
                    var spawnPos = new Vector3(
                        playerPos.X + (float)System.Math.Cos(angle) * dist,
                        playerPos.Y + (float)System.Math.Sin(angle) * dist,
                        playerPos.Z
                    );
                    try
                    {
                        var argX = new OutputArgument();
                        // Asks the game for a nearby safe ped position; a zero result or a thrown
                        // call keeps the raw ring point.
                        Function.Call(Hash.GET_SAFE_COORD_FOR_PED, spawnPos.X, spawnPos.Y, spawnPos.Z, true, argX, 16);
                        var found = argX.GetResult<Vector3>();
                        if (found != Vector3.Zero) spawnPos = found;
                    }
                    catch { }

                    // The first agent always uses the FIB model; each of the others is an even
                    // coin flip between SWAT and FIB.
                    string agentModel = (i == 0)
                        ? "s_m_y_fbi_01"
                        : ((rng.Next(0, 2) == 0) ? "s_m_y_swat_01" : "s_m_y_fbi_01");

                    try
                    {
                        var model = new Model(agentModel);
                        model.Request(800);
                        int w = 0;
                        // Waits up to 25 × 20 ms, about 500 ms, for the model to load. If it is
                        // still not loaded, this agent is skipped and the loop moves on.
                        while (!model.IsLoaded && w < 25) { Script.Wait(20); w++; }
                        if (!model.IsLoaded) { try { model.MarkAsNoLongerNeeded(); } catch { } continue; }
                        Ped agent = World.CreatePed(model, spawnPos, 0f);
                        try { model.MarkAsNoLongerNeeded(); } catch { }
                        if (agent == null) continue;
                        // Persistent, so the game keeps the agent rather than despawning it.
                        try { agent.IsPersistent = true; } catch { }
                        try { Function.Call(Hash.SET_PED_AS_COP, agent, true); } catch { }
                        try { Function.Call(Hash.SET_PED_ACCURACY, agent, 60); } catch { }
                        try { agent.Weapons.Give(WeaponHash.CarbineRifle, 250, true, true); } catch { }
                        // Every agent targets the player ped captured at the start of the wave.
                        try { agent.Task.FightAgainst(p); } catch { }
                        try
                        {
                            var blip = agent.AddBlip();
                            if (blip != null)
                            {
                                blip.Sprite = BlipSprite.PoliceOfficer;
                                try { blip.Color = BlipColor.Red; } catch { }
                                try { blip.Scale = 0.6f; } catch { }
                            }
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("FedRaid.agent.ex", ex.Message); } catch { }
                    }
                }

                try { OtbConvoLog.Log("FederalRaid.wave", "wave=" + _raidWaveCount + " agents=" + agents); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("FedRaid.wave.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Skips the threat check and the delay, but still passes through StartRaid's
        /// combat-pressure and spawn-quota postponements.
        /// </summary>
        public static void DebugForceRaidNow()
        {
            StartRaid();
        }
    }
}
