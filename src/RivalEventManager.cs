/*
 * Runs rival-gang retaliation per area after drug sales. OnSale may roll an ambush in strongly
 * held territory or a probe in weak territory, and either one schedules a retaliation: it raises
 * the area's rival pressure and keeps one red route marker on a road or sidewalk near the area's
 * centroid. Every method shares the per-area RetaliationState kept in DealerRetaliations. On each
 * call, OnTick expires old entries, runs escalation patrols and spawns or keeps armed rival peds
 * at the marker once the player is close. Outside code reports the rival dealer's spawn or removal
 * through NotifyDealerSpawned and NotifyDealerRemoved, and a reported kill ends that area's
 * retaliation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.UI;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// Static singleton state. All timers are compared with Game.GameTime, so every stored time is
    /// in game milliseconds.
    /// </summary>
    internal static class RivalEventManager
    {
        /// <summary>
        /// Only OnTick checks this flag. OnSale still rolls ambushes and probes and places markers
        /// when it is false, but no expiry, patrol or at-marker spawning runs.
        /// </summary>
        public static bool ManagerEnabled = true;
        /// <summary>
        /// Defaults used until LoadFromIni runs, and LoadFromIni clamps each of them to a fixed
        /// range.
        /// </summary>
        private static int MaxEscalationLevel = 3;
        private static int PatrolIntervalMs = 90000;
        private static int MaxActivePatrols = 2;
        private static int AmbushCooldownMs = 180000;
        private static int ProbeCooldownMs = 240000;

        /// <summary>
        /// Timers and marker data for one area's retaliation. A zero BlipFocus means no marker
        /// point has been resolved yet, and TryEnsureRivalAtBlip will not spawn anything.
        /// </summary>
        private sealed class RetaliationState
        {
            /// <summary>
            /// ForceUntil is the end of the forcing window, and ExpireAt is the time after which
            /// OnTick drops the whole entry. ExpireAt is always pushed to at least ForceUntil plus
            /// a margin.
            /// </summary>
            public int ForceUntil;
            public int ExpireAt;
            /// <summary>
            /// Once true, a later trigger before ExpireAt counts as a repeat and escalates instead
            /// of announcing again. It is never reset; a fresh state is created after expiry
            /// instead.
            /// </summary>
            public bool AnnouncementShown;
            public bool HasSpawned;
            public int EscalationLevel;
            /// <summary>
            /// Zero means the patrol cadence has not been armed yet, and UpdatePatrolForState then
            /// starts the grace period.
            /// </summary>
            public int NextPatrolTime;
            public int PatrolActiveUntil;
            public Blip AreaBlip;
            /// <summary>
            /// Earliest game time for the next at-marker spawn attempt, used as a retry backoff.
            /// </summary>
            public int NextSpawnAttemptAt;
            public Vector3 BlipFocus = Vector3.Zero;
            /// <summary>
            /// Rival peds tied to this marker: the main rival, its backups, or an adopted live area
            /// dealer. Entries that are dead or gone are pruned lazily.
            /// </summary>
            public readonly List<Ped> AtBlipPeds = new List<Ped>();
        }

        /// <summary>
        /// Keyed by area name without regard to case, so "Grove" and "grove" share one entry.
        /// Entries are added by GetOrCreateState and removed on expiry in OnTick or on a reported
        /// kill.
        /// </summary>
        private static readonly Dictionary<string, RetaliationState> DealerRetaliations =
            new Dictionary<string, RetaliationState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Delay before the next TryEnsureRivalAtBlip spawn attempt.</summary>
        private const int SPAWN_RETRY_BACKOFF_MS = 1500;
        /// <summary>
        /// Distances in metres. The player must be within the engage range before anyone spawns.
        /// Spawns closer to the player than the minimum are moved away. Hostility applies out to
        /// the maximum range. A relocated spawn must stay within the marker radius of the marker.
        /// </summary>
        private const float SPAWN_ENGAGE_RANGE = 320f;
        private const float MIN_SPAWN_DISTANCE = 9f;
        private const float MAX_SPAWN_DISTANCE = 85f;
        private const float MARKER_SPAWN_RADIUS = 34f;
        private const BlipSprite RETALIATION_BLIP_SPRITE = (BlipSprite)270;

        /// <summary>
        /// The 0 entry is skipped by SnapFocusToNavigable, so five rings of eight samples, 40 in
        /// all, are tried around the candidate.
        /// </summary>
        private static readonly float[] FocusSearchRadii = { 0f, 20f, 40f, 60f, 85f, 120f };

        /// <summary>
        /// Four axis directions and four diagonals. The diagonals use about 1/√2 per axis, so every
        /// sample lies at close to the ring radius from the candidate.
        /// </summary>
        private static readonly Vector3[] FocusSearchDirections =
        {
            new Vector3(1f, 0f, 0f),
            new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f),
            new Vector3(0f, -1f, 0f),
            new Vector3(0.7071f, 0.7071f, 0f),
            new Vector3(-0.7071f, 0.7071f, 0f),
            new Vector3(0.7071f, -0.7071f, 0f),
            new Vector3(-0.7071f, -0.7071f, 0f)
        };

        /// <summary>
        /// Reads the RIVALS section and clamps each value. Patrols stay within 0 to 6; both
        /// cooldowns within 30 s to 30 min; the patrol interval within 15 s to 10 min; escalation
        /// within 0 to 5. For example, AMBUSH_COOLDOWN_SECONDS=10 becomes 30000 ms. A null settings
        /// object leaves all current values unchanged.
        /// </summary>
        public static void LoadFromIni(ScriptSettings iniSettings)
        {
            if (iniSettings == null) return;
            ManagerEnabled = iniSettings.GetValue<bool>("RIVALS", "MANAGER_ENABLED", true);
            MaxActivePatrols = iniSettings.GetValue<int>("RIVALS", "MAX_CONCURRENT_PATROLS", 2);
            if (MaxActivePatrols < 0) MaxActivePatrols = 0;
            if (MaxActivePatrols > 6) MaxActivePatrols = 6;
            AmbushCooldownMs = iniSettings.GetValue<int>("RIVALS", "AMBUSH_COOLDOWN_SECONDS", 180) * 1000;
            if (AmbushCooldownMs < 30000) AmbushCooldownMs = 30000;
            if (AmbushCooldownMs > 1800000) AmbushCooldownMs = 1800000;
            ProbeCooldownMs = iniSettings.GetValue<int>("RIVALS", "PROBE_COOLDOWN_SECONDS", 240) * 1000;
            if (ProbeCooldownMs < 30000) ProbeCooldownMs = 30000;
            if (ProbeCooldownMs > 1800000) ProbeCooldownMs = 1800000;
            PatrolIntervalMs = iniSettings.GetValue<int>("RIVALS", "PATROL_INTERVAL_SECONDS", 90) * 1000;
            if (PatrolIntervalMs < 15000) PatrolIntervalMs = 15000;
            if (PatrolIntervalMs > 600000) PatrolIntervalMs = 600000;
            // With a cap of 0, repeat retaliations stay at level 0, so there are no patrols,
            // backups or escalation bonuses.
            MaxEscalationLevel = iniSettings.GetValue<int>("RIVALS", "MAX_ESCALATION_LEVEL", 3);
            if (MaxEscalationLevel < 0) MaxEscalationLevel = 0;
            if (MaxEscalationLevel > 5) MaxEscalationLevel = 5;
        }

        /// <summary>
        /// Both rolls run on every sale that has a positive final price. They use separate
        /// cooldowns and opposite territory thresholds: ambush needs control of at least 0.65,
        /// probe needs at most 0.5. So at most one of them can fire for a given area state.
        /// </summary>
        internal static void OnSale(Area area, LsFunctions.SaleEconomy economy, Customer customer)
        {
            if (area == null || economy.FinalPrice <= 0) return;
            TryTriggerAmbush(area, economy);
            TryTriggerProbe(area, economy, customer);
        }

        /// <summary>
        /// Keep retaliation radar hits active for areas with pending rival activity.
        /// </summary>
        internal static void OnTick()
        {
            // An entry with no effect runs nothing here, including expiry, so states stay in the
            // dictionary while the manager is disabled.
            if (!ManagerEnabled) return;
            if (DealerRetaliations.Count == 0) return;
            // Collect expired entries first so the dictionary isn't modified while it is enumerated.
            List<KeyValuePair<string, RetaliationState>> expired = null;
            foreach (var kv in DealerRetaliations)
            {
                // Strictly after ExpireAt. This matches ShouldForceDealerSpawn, which still
                // reports active at exactly ExpireAt.
                if (Game.GameTime > kv.Value.ExpireAt)
                {
                    if (expired == null) expired = new List<KeyValuePair<string, RetaliationState>>();
                    expired.Add(kv);
                }
            }

            if (expired != null)
            {
                foreach (KeyValuePair<string, RetaliationState> kv in expired)
                {
                    string areaName = kv.Key;
                    RetaliationState state = kv.Value;
                    // Despawns the marker peds except a ped that is the live area dealer, then
                    // deletes the marker. Only if the entry was actually removed is the area's
                    // rival pressure eased by 0.2.
                    ClearAtBlipPeds(state, false);
                    ClearAreaBlip(state);
                    if (DealerRetaliations.Remove(areaName))
                    {
                        if (TryGetArea(areaName, out Area a))
                            a.DecreaseRivalPressure(0.2f);
                    }
                }
            }
            // Runs after expiry, so only live retaliations get patrols and at-marker rivals this
            // tick.
            foreach (var kv in DealerRetaliations)
            {
                UpdatePatrolForState(kv.Key, kv.Value);
                // Spawn (or keep) the actual rival at the blip - this is what makes the "at marker" kill quest achievable.
                TryEnsureRivalAtBlip(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Keeps at least one live rival at the marker. If peds are alive, it only drives their
        /// hostility. Otherwise it spawns a new group, at most once per backoff period and only
        /// with the player within SPAWN_ENGAGE_RANGE. Failed attempts keep the marker and retry
        /// later.
        /// </summary>
        private static void TryEnsureRivalAtBlip(string areaName, RetaliationState state)
        {
            if (state == null) return;
            if (state.BlipFocus == Vector3.Zero) return;

            // prune dead/invalid peds
            try
            {
                // Iterates backwards so RemoveAt does not shift entries that have not been checked
                // yet.
                for (int i = state.AtBlipPeds.Count - 1; i >= 0; i--)
                {
                    Ped p = state.AtBlipPeds[i];
                    if (p == null || !p.Exists() || p.IsDead)
                        state.AtBlipPeds.RemoveAt(i);
                }
            }
            catch { }

            Ped player = null; try { player = Game.Player.Character; } catch { }
            if (player == null || !player.Exists()) return;
            Vector3 playerPos = player.Position;

            if (state.AtBlipPeds.Count > 0)
            {
                TickAtBlipHostility(state, player);
            }
            else
            {
                // The backoff only gates new spawns. Hostility for existing peds runs on every
                // call.
                if (Game.GameTime < state.NextSpawnAttemptAt) return;

                float distToMarker = playerPos.DistanceTo(state.BlipFocus);
                if (distToMarker > SPAWN_ENGAGE_RANGE) return; // marker alone can lie - need real proximity to spawn/fight

                // Marker click already produced a live rival dealer - count them as the at-marker presence too.
                try
                {
                    // An existing live area dealer for this same area is adopted as the marker
                    // presence instead of spawning a second rival.
                    if (LSL.aDealer != null && LSL.aDealer.dPed != null && LSL.aDealer.dPed.Exists() &&
                        !LSL.aDealer.dPed.IsDead && string.Equals(LSL.aDealer.Area, areaName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!state.AtBlipPeds.Contains(LSL.aDealer.dPed)) state.AtBlipPeds.Add(LSL.aDealer.dPed);
                        state.HasSpawned = true; return;
                    }
                }
                catch { }

                // Set before any spawn work, so every failed path below (no offset found, ped
                // creation failed) waits the full backoff before trying again.
                state.NextSpawnAttemptAt = Game.GameTime + SPAWN_RETRY_BACKOFF_MS;

                // Snap to the closest road or sidewalk near the marker.
                Vector3 spawnPos = SnapFocusToNavigable(state.BlipFocus);
                // SnapFocusToNavigable returns zero only for an invalid input, so this keeps the
                // raw marker point as the last resort.
                if (spawnPos == Vector3.Zero) spawnPos = state.BlipFocus;
                try { spawnPos.Z = LsFunctions.GetGroundHeightOrDefault(spawnPos, GetGroundHeightMode.Normal); } catch { }

                // Example: the player stands 5 m from the snapped point. The rival is then placed
                // 12 to 26 m out on a ring around the marker, or not at all this attempt.
                if (spawnPos.DistanceTo(playerPos) < MIN_SPAWN_DISTANCE)
                {
                    Vector3 altSpawn = FindMarkerSpawnOffset(state.BlipFocus, playerPos);
                    if (altSpawn == Vector3.Zero) return; // no walk-up spawn spot right now - retry via cooldown
                    spawnPos = altSpawn;
                }

                // Create the rival FIRST. Only retire a marker once a real rival ped exists - never an empty marker.
                Ped rival = null; try { rival = CreateRivalDealerPed(spawnPos); } catch { rival = null; }
                if (rival == null || !rival.Exists())
                {
                    return; // no rival yet - retry on cooldown; the marker stays until one arrives
                }

                try
                {
                    rival.IsPersistent = true; // keep him so the player can walk up and kill him
                    rival.RelationshipGroup = LSL.rival_enemy;
                    rival.BlockPermanentEvents = true; // stay locked on the corner
                    rival.Money = LSL.rnd.Next(200, 1500);
                    try { rival.Weapons.Give(WeaponHash.Pistol, 120, true, true); } catch { }
                    try { LsFunctions.AddBlip(rival, BlipColor.Red, "Rival Dealer", false, false); } catch { }
                    try { rival.Task.GuardCurrentPosition(); } catch { }
                    try
                    {
                        var toward = playerPos - spawnPos;
                        // Atan2(X, Y) gives the bearing of the player from +Y in degrees. The sign
                        // is flipped to turn that into the ped's heading so the rival faces the
                        // player.
                        float heading = (float)(System.Math.Atan2(toward.X, toward.Y) * (180.0 / System.Math.PI));
                        rival.Heading = -heading;
                    }
                    catch { }
                }
                catch { }

                // This rival at the marker becomes the real area dealer: if the area doesn't already have one,
                // adopt this ped as the dealer.
                try
                {
                    // Adoption happens only when no area dealer exists at all. NotifyDealerSpawned
                    // then extends ForceUntil and ExpireAt and refreshes the marker as "Rival
                    // Dealer Active".
                    if (LSL.aDealer == null)
                    {
                        LSL.aDealer = new AreaDealer(rival);
                        try
                        {
                            rival.RelationshipGroup = LSL.rival_enemy;
                            rival.Weapons.Give(WeaponHash.Pistol, 120, true, true);
                            LsFunctions.AddBlip(rival, BlipColor.Red, "Rival Dealer", false, false);
                            rival.Task.GuardCurrentPosition();
                        }
                        catch { }
                        NotifyDealerSpawned(areaName);
                    }
                }
                catch { }

                state.AtBlipPeds.Add(rival);
                state.HasSpawned = true;

                // Maintained ambush - spawn backup rivals at HIGHER escalation levels.
                try
                {
                    // Level 0 gives no backup, level 1 gives one, and levels 2 and up give two.
                    int backupSamples = Math.Min(state.EscalationLevel, 2); // cap at 2 nearby backup
                    for (int i = 0; i < backupSamples; i++)
                    {
                        // Backup within 2m of the main rival on each axis
                        Vector3 backupOffset = new Vector3(
                            (float)(LSL.rnd.NextDouble() * 4 - 2),
                            (float)(LSL.rnd.NextDouble() * 4 - 2),
                            0f);
                        Vector3 backupPos = spawnPos + backupOffset;
                        try { backupPos.Z = LsFunctions.GetGroundHeightOrDefault(backupPos, GetGroundHeightMode.Normal); } catch { }

                        Ped backup = null; try { backup = CreateRivalDealerPed(backupPos); } catch { backup = null; }
                        // A failed backup is skipped without retry; the main rival already counts
                        // as the spawn.
                        if (backup == null || !backup.Exists()) continue;

                        try
                        {
                            backup.IsPersistent = true;
                            backup.RelationshipGroup = LSL.rival_enemy;
                            backup.BlockPermanentEvents = true;
                            try { backup.Weapons.Give(WeaponHash.Pistol, 60, false, true); } catch { }
                            try { LsFunctions.AddBlip(backup, BlipColor.Red, "Rival Backup", false, false); } catch { }
                            try { backup.Task.GuardCurrentPosition(); } catch { }
                        }
                        catch { }
                        state.AtBlipPeds.Add(backup);
                    }
                }
                catch { }

                // Do NOT delete the rival marker here - it stays until this very rival ped dies.
                try { UI.Notify("~r~Rivals: ~s~spotted at the marker - push them out."); } catch { }
            }
        }

        /// <summary>
        /// Create a rival dealer ped from gang models instead of random peds.
        /// Tries multiple gang models to create more realistic rivals.
        /// </summary>
        private static Ped CreateRivalDealerPed(Vector3 spawnPos)
        {
            // Pick from known rival gang models
            string[] rivalGangModels = {
                "g_m_y_ballaorig_01",
                "g_m_y_ballasout_01", 
                "g_m_y_famca_01",
                "g_m_y_famdnf_01",
                "g_m_y_mexgoon_01",
                "g_m_y_mexgoon_02",
                "g_m_y_salvagoon_01"
            };

            for (int attempt = 0; attempt < rivalGangModels.Length; attempt++)
            {
                // Models are drawn at random with replacement, so one model can be tried more than
                // once and another never. After seven attempts it falls back to a random ped.
                string modelName = rivalGangModels[LSL.rnd.Next(rivalGangModels.Length)];
                var model = new Model(modelName);
                try
                {
                    // Polls in 20 ms Script.Wait steps for up to 800 ms. Seven failed loads can
                    // therefore stall the calling script for several seconds.
                    model.Request(800);
                    int waited = 0;
                    while (!model.IsLoaded && waited < 800)
                    {
                        Script.Wait(20);
                        waited += 20;
                    }
                    if (!model.IsLoaded) continue;

                    Ped rival = World.CreatePed(model, spawnPos, 0f);
                    if (rival != null && rival.Exists())
                        return rival;
                }
                catch { }
                finally
                {
                    // Runs on success too. The created ped keeps its model, and only the script's
                    // request is released.
                    try { model.MarkAsNoLongerNeeded(); } catch { }
                }
            }

            // Fallback to random ped
            try { return World.CreateRandomPed(spawnPos); } catch { return null; }
        }

        /// <summary>
        /// Find a walkable offset around the marker that's 9+ m from the player
        /// and within 34 m of the marker.
        /// </summary>
        private static Vector3 FindMarkerSpawnOffset(Vector3 marker, Vector3 playerPos)
        {
            // Ten attempts spread around the marker in 36° steps, each jittered by up to 0.45 rad,
            // at 12 to 26 m. The first snapped point that is at least 9 m from the player and
            // within 34 m of the marker wins. Zero means none qualified.
            try
            {
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    // Try offsets at 12-26m from marker
                    double angle = (2 * Math.PI * attempt / 10.0) + LSL.rnd.NextDouble() * 0.45;
                    float dist = 12f + (float)LSL.rnd.NextDouble() * 14f; // 12-26m
                    Vector3 sample = marker + new Vector3(
                        (float)Math.Cos(angle) * dist,
                        (float)Math.Sin(angle) * dist,
                        0f);

                    // Snap to the nearest road / pedestrian space.
                    Vector3 snapped = SnapFocusToNavigable(sample);
                    if (snapped == Vector3.Zero) continue;
                    try { snapped.Z = LsFunctions.GetGroundHeightOrDefault(snapped, GetGroundHeightMode.Normal); } catch { }

                    // Must be 9+ m from player, and within 34m of the actual marker
                    if (snapped.DistanceTo(playerPos) < MIN_SPAWN_DISTANCE) continue;
                    // Snapping to a road can move the sample well away from the ring, which is why
                    // the distance to the marker is checked again after snapping.
                    if (snapped.DistanceTo(marker) > MARKER_SPAWN_RADIUS) continue;

                    return snapped;
                }
            }
            catch { }
            return Vector3.Zero;
        }

        /// <summary>
        /// Force rival to stay aggressive while player is in range - attacks at longer distance than normal.
        /// </summary>
        private static void TickAtBlipHostility(RetaliationState state, Ped player)
        {
            // Any exception in the loop is swallowed, so one bad ped can end the pass for the rest
            // of the list this tick.
            try
            {
                if (state == null || player == null || !player.Exists()) return;
                Vector3 playerPos = player.Position;

                foreach (var p in state.AtBlipPeds)
                {
                    if (p == null || !p.Exists() || p.IsDead) continue;

                    try { p.RelationshipGroup = LSL.rival_enemy; } catch { }

                    float dist = p.Position.DistanceTo(playerPos);
                    if (dist > MAX_SPAWN_DISTANCE) continue; // too far - let other systems handle

                    // If the sight check throws, the ped is treated as seeing the player. For
                    // example, a ped 50 m away without line of sight stays idle, but one 30 m away
                    // attacks either way.
                    bool hasSight = true; try { hasSight = LsFunctions.CanSee(p, player); } catch { }

                    // Go aggressive out to 85m with line of sight, or 35m without LOS (ambush vibe)
                    if (!hasSight && dist > 35f) continue;

                    try
                    {
                        p.CanSwitchWeapons = true;
                        // Rearms peds left unarmed, then starts combat only when they are not
                        // already fighting, so an ongoing fight is not restarted every tick.
                        if (p.Weapons.Current == null || p.Weapons.Current.Hash == WeaponHash.Unarmed)
                        {
                            p.Weapons.Give(WeaponHash.Pistol, 120, true, true);
                        }
                        if (!p.IsInCombat)
                            p.Task.Combat(player);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Empties the list in every case. Peds are only removed from the world if they exist and
        /// are not the current area dealer's ped, so an adopted dealer survives the marker being
        /// cleared.
        /// </summary>
        private static void ClearAtBlipPeds(RetaliationState state, bool killed)
        {
            if (state == null || state.AtBlipPeds == null) return;
            try
            {
                foreach (var p in state.AtBlipPeds)
                {
                    if (p == null) continue;
                    try
                    {
                        // If this ped is the live area dealer (rival adopted to take over the zone), don't yank it -
                        // aDealer still references it.
                        if (p.Exists() && (LSL.aDealer == null || p != LSL.aDealer.dPed))
                            LsFunctions.RemovePedFromWorld(p, false);
                    }
                    catch { }
                }
            }
            catch { }
            state.AtBlipPeds.Clear();
        }

        /// <summary>
        /// True while a retaliation is still active for the area.
        /// </summary>
        internal static bool ShouldForceDealerSpawn(string areaName)
        {
            if (string.IsNullOrEmpty(areaName)) return false;
            if (!DealerRetaliations.TryGetValue(areaName, out RetaliationState state)) return false;
            return Game.GameTime <= state.ExpireAt;
        }

        /// <summary>
        /// Escalated retaliations (level 1 and up) run a drive-by patrol only while the player's
        /// current area is this area. Each blocking condition pushes NextPatrolTime forward by its
        /// own retry delay instead of giving up.
        /// </summary>
        private static void UpdatePatrolForState(string areaName, RetaliationState state)
        {
            if (state == null || state.EscalationLevel <= 0) return;

            // The first call after escalation waits out the grace period before the first patrol.
            if (state.NextPatrolTime <= 0)
                state.NextPatrolTime = Game.GameTime + PATROL_GRACE_PERIOD_MS;
            if (Game.GameTime < state.NextPatrolTime) return;

            // If we're already rolling, just re-arm the cadence
            if (Game.GameTime < state.PatrolActiveUntil)
            {
                state.NextPatrolTime = Game.GameTime + 5000;
                return;
            }

            // No valid current area, so it retries much later than the off-area case.
            if (LSL.areas == null || LSL.areaIndex < 0 || LSL.areaIndex >= LSL.areas.Count)
            {
                state.NextPatrolTime = Game.GameTime + 90000;
                return;
            }

            string currentArea = LSL.areas[LSL.areaIndex].Name;
            if (!string.Equals(currentArea, areaName, StringComparison.OrdinalIgnoreCase))
            {
                state.NextPatrolTime = Game.GameTime + 10000;
                return;
            }

            if (LSL.driveByHandler == null)
            {
                state.NextPatrolTime = Game.GameTime + 90000;
                return;
            }

            // With MaxActivePatrols or more drive-bys already active, the patrol backs off 12 s.
            if (LSL.driveByHandler.AmountOfDriveBy(false) >= MaxActivePatrols)
            {
                state.NextPatrolTime = Game.GameTime + 12000;
                return;
            }

            // Spawn patrol
            PostRivalTicker("Patrol units circling ~y~" + areaName + "~s~â€”stay sharp.", true, true, "Text_Arrive_Tone", "Phone_SoundSet_Default");
            LsFunctions.SpawnDriveBy(Game.Player.Character, false);
            // Each escalation level stretches the patrol by 10 s and the gap to the next one by 15
            // s. For example, with the default interval, level 2 gives 90 s active and a 120 s wait.
            state.PatrolActiveUntil = Game.GameTime + PATROL_ACTIVE_DURATION_MS + state.EscalationLevel * 10000;
            state.NextPatrolTime = Game.GameTime + PatrolIntervalMs + state.EscalationLevel * 15000;
        }

        // Called when the rival dealer has been spawned for the area
        internal static void NotifyDealerSpawned(string areaName)
        {
            // Unknown or empty area names are ignored. Otherwise forcing lasts at least 60 s from
            // now and the entry at least 60 s beyond that. Neither is ever shortened, because both
            // use Math.Max.
            if (!string.IsNullOrEmpty(areaName) && DealerRetaliations.TryGetValue(areaName, out RetaliationState state))
            {
                state.HasSpawned = true;
                state.ForceUntil = Math.Max(state.ForceUntil, Game.GameTime + 60000);
                state.ExpireAt = Math.Max(state.ExpireAt, state.ForceUntil + 60000);
                TryGetArea(areaName, out Area area);
                EnsureAreaBlip(areaName, state, area, "Rival Dealer Active", true);
            }
        }

        // Rival dealer removed: killed clears the zone, otherwise the rivals regroup
        internal static void NotifyDealerRemoved(string areaName, bool wasKilled)
        {
            // Only reports for areas with a live retaliation entry have any effect.
            if (string.IsNullOrEmpty(areaName) || !DealerRetaliations.TryGetValue(areaName, out RetaliationState state)) return;

            TryGetArea(areaName, out Area area);

            if (wasKilled)
            {
                // Player killed the rival dealer - clear the zone
                ClearAtBlipPeds(state, true);
                ClearAreaBlip(state);
                DealerRetaliations.Remove(areaName);
                if (area != null)
                {
                    area.DecreaseRivalPressure(0.4f);
                    area.ModifyTerritoryControl(0.025f);
                }
            }
            else
            {
                // Rival was pushed/despawned but NOT killed - DON'T clear yet
                // Allow another approach/spawn cycle if escalation continues
                ClearAtBlipPeds(state, false);
                state.HasSpawned = false;
                state.ForceUntil = Math.Max(state.ForceUntil, Game.GameTime + 30000); // Shorter force window

                if (state.EscalationLevel > 0)
                {
                    state.EscalationLevel--; // Reduce escalation since player pushed them back
                }

                // Keep the area blip so player knows rivals are regrouping
                EnsureAreaBlip(areaName, state, area, "Rival Dealer Regrouping", false);
            }
        }

        /// <summary>
        /// Fires only in well-held territory (control at least 0.65) with no drive-by counted by
        /// the handler, after the cooldown. _lastAmbushTime starts at 0, so the first ambush needs
        /// GameTime past one cooldown.
        /// </summary>
        private static void TryTriggerAmbush(Area area, LsFunctions.SaleEconomy economy)
        {
            // Uses the configured AmbushCooldownMs from the INI.
            if (Game.GameTime < _lastAmbushTime + AmbushCooldownMs) return;
            if (area.TerritoryControl < 0.65f)
                return;

            if (LSL.driveByHandler == null)
                return;

            bool hasActiveDrives = LSL.driveByHandler.AmountOfDriveBy(true) > 0;
            if (hasActiveDrives)
                return;

            // Example: control 0.9 and final multiplier 1.4 give 0.3×0.4 + 0.4×0.25 = 0.22. The
            // chance is capped at 0.35.
            float territoryWeight = Math.Max(0f, area.TerritoryControl - 0.6f) * 0.4f;
            float heatWeight = Math.Max(0f, economy.FinalMultiplier - 1f) * 0.25f;

            float chance = Math.Min(0.35f, territoryWeight + heatWeight);
            if (chance <= 0f) return;
            if (LSL.rnd.NextDouble() >= chance) return;

            _lastAmbushTime = Game.GameTime;
            // Costs some territory, starts a drive-by and schedules a 120 s forcing window with
            // 0.18 pressure, with no subtitle.
            area.ModifyTerritoryControl(-0.02f);
            LsFunctions.SpawnDriveBy(Game.Player.Character, true);
            ScheduleDealerRetaliation(area, 0.18f, 120000, null);
            
            Screen.ShowSubtitle("Rivals launched an ambush to reclaim the block!", 5000);
        }

        /// <summary>
        /// Game time of the last probe. Starts at 0, like _lastAmbushTime.
        /// </summary>
        private static int _lastProbeTime;

        private static void TryTriggerProbe(Area area, LsFunctions.SaleEconomy economy, Customer customer)
        {
            // Uses the configured ProbeCooldownMs.
            if (Game.GameTime < _lastProbeTime + ProbeCooldownMs) return;
            if (area.TerritoryControl > 0.5f)
                return;

            if (LSL.driveByHandler == null)
                return;

            // Don't probe if more than one drive-by is already active (avoid overloading)
            if ((LSL.driveByHandler.GetDriveBies != null && LSL.driveByHandler.GetDriveBies.Count > 1))
                return;

            // Example: control 0.2, demand multiplier 1.5 and heat 40 give 0.15 + 0.1 + 0.1 =
            // 0.35, capped to 0.3. At control 0.5, demand at most 1 and heat at most 35, the
            // chance is 0 and nothing happens.
            float weakZoneWeight = Math.Max(0f, 0.5f - area.TerritoryControl) * 0.5f;
            float heatWeight = Math.Max(0f, economy.DemandMultiplier - 1f) * 0.2f;
            float heatBonus = area.Heat > 35f ? 0.1f : 0f;

            float chance = Math.Min(0.3f, weakZoneWeight + heatWeight + heatBonus);
            if (chance <= 0f) return;
            if (LSL.rnd.NextDouble() >= chance) return;

            _lastProbeTime = Game.GameTime;
            area.ModifyTerritoryControl(-0.03f); // Moderate bump to weaken territory
            // Gang presence rises by 0.5 and is capped at 10.
            area.GangPresance = Math.Min(area.GangPresance + 0.5f, 10f);

            LsFunctions.SpawnDriveBy(Game.Player.Character, false);
            ScheduleDealerRetaliation(area, 0.28f, 180000,
                "Rivals are probing your turf and setting up a dealer! Push them out.");

            // Also make them steal a little of your inventory during the probe
            if (customer != null && LSL.TryGetInventoryEntry(customer.Drug.Name, out var key, out var held) && held > 0)
            {
                // Takes half the sale amount, at least 1 and never more than is held. For example,
                // amount 7 with 40 held takes 3, and amount 1 still takes 1.
                int stolen = Math.Min(held, Math.Max(1, customer.amount / 2));
                LSL.PlayerInventory[key] = held - stolen;
                PostRivalTicker($"Siphoned ~r~{LsFunctions.GramsToOz(stolen)}~s~ of your {customer.Drug.Name} stash!", true, true, "Text_Arrive_Tone", "Phone_SoundSet_Default");
            }
        }

        /// <summary>
        /// Case-insensitive linear lookup in LSL.areas. The first match wins, and the result is
        /// null with false when there is none.
        /// </summary>
        private static bool TryGetArea(string areaName, out Area area)
        {
            area = null;
            if (string.IsNullOrEmpty(areaName) || LSL.areas == null || LSL.areas.Count == 0)
                return false;

            area = LSL.areas.FirstOrDefault(a => string.Equals(a.Name, areaName, StringComparison.OrdinalIgnoreCase));
            return area != null;
        }

        internal static int GetEscalationLevel(string areaName)
        {
            if (string.IsNullOrEmpty(areaName)) return 0;
            return DealerRetaliations.TryGetValue(areaName, out RetaliationState state) ? state.EscalationLevel : 0;
        }

        /// <summary>
        /// Always returns a state stored in the dictionary, creating an empty one on first use of
        /// the name.
        /// </summary>
        private static RetaliationState GetOrCreateState(string areaName)
        {
            if (!DealerRetaliations.TryGetValue(areaName, out RetaliationState state))
            {
                state = new RetaliationState();
                DealerRetaliations[areaName] = state;
            }
            return state;
        }

        /// <summary>
        /// Starts or escalates a retaliation. A trigger counts as a repeat only if the area was
        /// already announced and the entry has not passed ExpireAt; otherwise the level resets to
        /// 0. It then adds pressure, extends forcing and expiry without shortening either, reopens
        /// spawning and refreshes the single marker.
        /// </summary>
        private static void ScheduleDealerRetaliation(Area area, float pressureGain, int forceDurationMs, string subtitle)
        {
            if (area == null) return;

            RetaliationState state = GetOrCreateState(area.Name);
            int now = Game.GameTime;
            bool wasActive = now <= state.ExpireAt;
            bool repeatRetaliation = state.AnnouncementShown && wasActive;

            float applyGain = pressureGain;
            int applyDuration = forceDurationMs;

            if (repeatRetaliation)
            {
                // The cap is MaxEscalationLevel. Each level adds 0.06
                // pressure and 30 s of forcing; for example, level 2 on a probe gives 0.40 and 240
                // s.
                state.EscalationLevel = Math.Min(state.EscalationLevel + 1, MaxEscalationLevel);
                // The bonus uses the new level, after the increment and the cap.
                applyGain += 0.06f * state.EscalationLevel;
                applyDuration += 30000 * state.EscalationLevel; // Longer forcing at higher escalation
                PostRivalTicker($"Escalation ~o~Level {state.EscalationLevel}~s~ in ~y~{area.Name}~s~! Rival crews are doubling down.", true, true, "Text_Arrive_Tone", "Phone_SoundSet_Default");
                TriggerEscalationWave(area, state.EscalationLevel);
            }
            else
            {
                state.EscalationLevel = 0;
                if (!string.IsNullOrEmpty(subtitle)) Screen.ShowSubtitle(subtitle, 5000);
                PostRivalTicker($"They're retaliating in ~y~{area.Name}~s~! Clear their dealer.", true, true, "Text_Arrive_Tone", "Phone_SoundSet_Default");
                state.AnnouncementShown = true;
            }

            area.IncreaseRivalPressure(applyGain);
            state.ForceUntil = Math.Max(state.ForceUntil, now + applyDuration);
            // Expiry trails forcing by 300 s. For example, a first ambush at game time 1,000,000
            // forces until 1,120,000 and expires at 1,420,000.
            state.ExpireAt = Math.Max(state.ExpireAt, state.ForceUntil + 300000);
            // Reset on every trigger, even when a rival from the previous trigger is still alive
            // at the marker.
            state.HasSpawned = false;

            // Keep one stable, game-alerting rival marker for this retaliation window.
            string blipLabel = repeatRetaliation && state.EscalationLevel > 0
                ? $"Rival Push (Level {state.EscalationLevel})"
                : $"Rival Activity: {area.Name}";
            EnsureAreaBlip(area.Name, state, area, blipLabel, highlightEscalation: repeatRetaliation && state.EscalationLevel > 0);
        }

        private static void TriggerEscalationWave(Area area, int escalationLevel)
        {
            if (area == null) return;

            // Territory loss is 0.01 per level, capped at 0.03. For example, level 1 loses 0.01
            // and level 4 loses 0.03. From level 2 up there is an extra drive-by.
            float loss = Math.Min(0.01f * escalationLevel, 0.03f);
            if (loss > 0f)
                area.ModifyTerritoryControl(-loss);

            if (escalationLevel >= 2)
                LsFunctions.SpawnDriveBy(Game.Player.Character, true);
        }

        /// <summary>
        /// Places or moves the one marker for this state and then tries an immediate at-marker
        /// spawn. BlipFocus is only set after the blips-enabled and focus checks, so with blips off
        /// a state whose focus was never set gets no marker rival from OnTick either.
        /// </summary>
        private static void EnsureAreaBlip(string areaName, RetaliationState state, Area area, string label, bool highlightEscalation)
        {
            if (state == null) return;

            if (!LSL.EnableBlips)
            {
                // If the player explicitly disables minimap clutter, do not add more.
                ClearAreaBlip(state);
                return;
            }

            Vector3 focus = ResolveRetaliationFocusPoint(areaName, area);
            if (focus == Vector3.Zero)
            {
                return;
            }

            // ONE marker, the moment retaliation starts — red + route so the map points at the disruption
            state.BlipFocus = focus;
            Blip blip = state.AreaBlip;
            // A marker that was deleted externally is recreated rather than moved.
            if (blip == null || !blip.Exists())
            {
                blip = World.CreateBlip(focus);
                if (blip == null || !blip.Exists())
                {
                    state.AreaBlip = null;
                    return;
                }
                blip.IsShortRange = false;
                blip.Scale = 0.9f;
                blip.Color = BlipColor.Red;
                blip.Sprite = RETALIATION_BLIP_SPRITE;
                state.AreaBlip = blip;
            }
            else
            {
                blip.Position = focus;
            }

            // Name, colour, sprite and route are set again on every call, so a reused marker
            // always shows the latest label.
            blip.Name = label;
            blip.Color = BlipColor.Red;
            blip.Sprite = RETALIATION_BLIP_SPRITE;
            blip.ShowRoute = true;
            // An escalated marker is fully opaque; the others use 200.
            blip.Alpha = highlightEscalation ? 255 : 200;

            // Spawn the actual rival at the marker - so "kill the rival" quests are achievable, not just a red dot.
            try { TryEnsureRivalAtBlip(areaName, state); } catch { }
        }

        private static void ClearAreaBlip(RetaliationState state)
        {
            // Null-safe for both the state and its marker. The reference is cleared even if the
            // marker no longer exists.
            if (state?.AreaBlip == null) return;

            if (state.AreaBlip.Exists())
            {
                state.AreaBlip.Delete();
            }

            state.AreaBlip = null;
        }

        /// <summary>
        /// Tries the zone centroid for the given name, then for the area's own Name, then the
        /// player's grounded position, then the cached LSL.playerPos. It returns zero only if all
        /// of these fail.
        /// </summary>
        private static Vector3 ResolveRetaliationFocusPoint(string areaName, Area area)
        {
            Vector3 focus = SnapFocusToNavigable(LsFunctions.GetZoneCentroid(areaName));
            if (focus != Vector3.Zero)
            {
                return focus;
            }

            if (area != null)
            {
                Vector3 areaFocus = SnapFocusToNavigable(LsFunctions.GetZoneCentroid(area.Name));
                if (areaFocus != Vector3.Zero)
                {
                    return areaFocus;
                }
            }

            // The player fallback is grounded but not snapped to a road, so the marker can sit
            // off-road in that case.
            Ped player = Game.Player.Character;
            if (player != null)
            {
                Vector3 fallback = player.Position;
                fallback.Z = LsFunctions.GetGroundHeightOrDefault(fallback, GetGroundHeightMode.Normal);
                return fallback;
            }

            if (LSL.playerPos != Vector3.Zero)
            {
                Vector3 fallback = LSL.playerPos;
                fallback.Z = LsFunctions.GetGroundHeightOrDefault(fallback, GetGroundHeightMode.Normal);
                return fallback;
            }

            return Vector3.Zero;
        }

        /// <summary>
        /// Returns the resolved road or sidewalk point nearest to the candidate among the 40 ring
        /// samples. If none resolves, it tries the candidate itself, then the closest road node,
        /// and finally the grounded candidate. Zero comes back only for an invalid candidate.
        /// </summary>
        private static Vector3 SnapFocusToNavigable(Vector3 candidate)
        {
            if (!IsValidWorldPosition(candidate))
            {
                return Vector3.Zero;
            }

            Vector3 best = Vector3.Zero;
            float bestDistance = float.MaxValue;

            foreach (float radius in FocusSearchRadii)
            {
                // Skipping radius 0 means the candidate itself is only tried after every ring has
                // failed.
                if (radius <= 0f)
                {
                    continue;
                }

                foreach (Vector3 direction in FocusSearchDirections)
                {
                    Vector3 sample = candidate + (direction * radius);
                    TryUpdateBest(sample, candidate, ref best, ref bestDistance);
                }
            }

            if (best != Vector3.Zero)
            {
                return best;
            }

            Vector3 resolvedSingle = ResolveSampleToRoad(candidate);
            if (IsValidWorldPosition(resolvedSingle))
            {
                return resolvedSingle;
            }

            // Fall back to the closest road node, then to the candidate itself on the ground.
            Vector3 closestRoad = LsFunctions.GetClosestRoadPos(candidate);
            if (IsValidWorldPosition(closestRoad))
            {
                closestRoad.Z = LsFunctions.GetGroundHeightOrDefault(closestRoad, GetGroundHeightMode.Normal);
                return closestRoad;
            }

            candidate.Z = LsFunctions.GetGroundHeightOrDefault(candidate, GetGroundHeightMode.Normal);
            return candidate;
        }

        private static void TryUpdateBest(Vector3 sample, Vector3 original, ref Vector3 best, ref float bestDistance)
        {
            if (!IsValidWorldPosition(sample)) return;

            Vector3 resolved = ResolveSampleToRoad(sample);
            if (!IsValidWorldPosition(resolved)) return;

            // Squared distance is enough for comparing samples and avoids a square root. It is
            // measured to the original candidate, not to the sample.
            float dist = resolved.DistanceToSquared(original);
            if (dist < bestDistance)
            {
                bestDistance = dist;
                best = resolved;
            }
        }

        /// <summary>
        /// Prefers a sidewalk position, then a street position, then moves either to the closest
        /// road node when one is valid. With neither it uses the closest road node of the sample.
        /// The result is grounded, and zero means nothing usable was found.
        /// </summary>
        private static Vector3 ResolveSampleToRoad(Vector3 sample)
        {
            Vector3 highestQuality = Vector3.Zero;

            // First preference: sidewalk near the sample
            Vector3 sidewalkPos = World.GetNextPositionOnSidewalk(sample);
            if (IsValidWorldPosition(sidewalkPos))
            {
                highestQuality = sidewalkPos;
            }
            else
            {
                // Second preference: street position
                Vector3 roadPos = World.GetNextPositionOnStreet(sample, false);
                if (IsValidWorldPosition(roadPos))
                {
                    highestQuality = roadPos;
                }
            }

            // Fallback: use closest road node.
            if (!IsValidWorldPosition(highestQuality))
            {
                highestQuality = LsFunctions.GetClosestRoadPos(sample);
            }
            else
            {
                // Refine sidewalk/road position to closest proper road coordinates
                Vector3 refinedRoadPos = LsFunctions.GetClosestRoadPos(highestQuality);
                if (IsValidWorldPosition(refinedRoadPos))
                {
                    highestQuality = refinedRoadPos;
                }
            }

            if (!IsValidWorldPosition(highestQuality))
            {
                return Vector3.Zero;
            }

            highestQuality.Z = LsFunctions.GetGroundHeightOrDefault(highestQuality, GetGroundHeightMode.Normal);
            return highestQuality;
        }

        /// <summary>
        /// The zero vector is the "not found" sentinel throughout this class, so a real position at
        /// the world origin is also rejected.
        /// </summary>
        private static bool IsValidWorldPosition(Vector3 position)
        {
            if (position == Vector3.Zero) return false;
            if (float.IsNaN(position.X) || float.IsNaN(position.Y) || float.IsNaN(position.Z)) return false;
            if (float.IsInfinity(position.X) || float.IsInfinity(position.Y) || float.IsInfinity(position.Z)) return false;
            return true;
        }

        /// <summary>
        /// Posts a red "Rivals:" ticker and plays the sound when a name is given. A null sound set
        /// is passed as an empty string. Blank messages do nothing.
        /// </summary>
        private static void PostRivalTicker(string message, bool isImportant = true, bool cacheMessage = true, string soundName = null, string soundSet = null)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            UI.Notify(RIVAL_TICKER_PREFIX + message);
            if (!string.IsNullOrEmpty(soundName))
                GameCompat.PlaySound(soundName, soundSet ?? string.Empty);
        }

        private const string RIVAL_TICKER_PREFIX = "~r~Rivals: ~s~";
        /// <summary>
        /// Grace before an escalated area's first patrol, and the base length of a patrol, both in
        /// milliseconds.
        /// </summary>
        private const int PATROL_GRACE_PERIOD_MS = 45000;
        private const int PATROL_ACTIVE_DURATION_MS = 70000;
        private static int _lastAmbushTime;
    }
}
