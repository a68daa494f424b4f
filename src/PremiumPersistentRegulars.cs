using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RaldaLia
{
    /// <summary>
    /// Premium-only persistent regular system. Every sale records the ped model + archetype +
    /// zone + drug. A periodic respawn ticker picks a remembered customer last seen in the
    /// player's current zone who is a regular with enough sales, and spawns a fresh ped of that
    /// model 18-40m from the player, walking towards them. The player gets a notification.
    /// The ticker fires at most once per RESPAWN_TICK_GAME_MIN game minutes (default 12).
    /// </summary>
    internal static class PremiumPersistentRegulars
    {
        // --- Tunables ----------------------------------------------------------------
        public static bool Enabled = true;
        /// <summary>How often (in game minutes) the respawn ticker decides whether to fire.</summary>
        public static int RESPAWN_TICK_GAME_MIN = 12;
        /// <summary>Required sale count before an archetype is eligible for respawn memory.</summary>
        public static int MIN_SALES_TO_RESPAWN = 2;
        /// <summary>Distance band for a spawn near the player.</summary>
        public static float SPAWN_DISTANCE_MIN_M = 18f;
        /// <summary>
        /// The band assumes MAX is not below MIN; with MAX below MIN the INI values give distances
        /// under MIN.
        /// </summary>
        public static float SPAWN_DISTANCE_MAX_M = 40f;

        /// <summary>
        /// Conversion used by the ticker: with the default 12 game minutes, it fires at most every
        /// 24000 ms.
        /// </summary>
        private const int MS_PER_GAME_MIN = 2000;
        /// <summary>Don't fire any respawns for the first N ms after script load (grace period).</summary>
        private const int GRACE_PERIOD_MS = 30000;

        // --- State -------------------------------------------------------------------
        private static int scriptInitGameTime = 0;
        /// <summary>
        /// Starts at 0, so the first fire after the grace period is not held back by the interval.
        /// </summary>
        private static int lastTickGameTime = 0;
        // The most recently spawned regular; released when the next one is spawned.
        private static Ped lastSpawnedRegular = null;
        // Keyed by "{modelHash}:{archetypeKey}" so the same ped model fired as a different archetype gets separate memory.
        private static readonly Dictionary<string, LastSeenRecord> lastSeenByCustomerKey
            = new Dictionary<string, LastSeenRecord>(StringComparer.Ordinal);

        /// <summary>
        /// Last sighting of a model/archetype pair. Sale counts and tiers are read from
        /// PremiumCustomerMemory.
        /// </summary>
        public sealed class LastSeenRecord
        {
            public int ModelHash;
            public string ArchetypeKey;
            public string ZoneName;
            public string PreferredDrugKey;
            public int LastSeenGameTime;
            public int RespawnCount;
        }

        private static string KeyFor(int modelHash, string archetypeKey)
        {
            // A null archetype maps to "Default", the same key NoteSale and Load use, so all three
            // address one entry.
            return modelHash.ToString() + ":" + (archetypeKey ?? "Default");
        }

        // --- INI loader --------------------------------------------------------------
        public static void LoadFromIni(ScriptSettings ini)
        {
            Enabled = ini.GetValue<bool>("PERSISTENT_REGULARS", "ENABLED", true);
            // Set only once; a reload of the INI does not restart the grace period.
            if (scriptInitGameTime == 0) scriptInitGameTime = Game.GameTime;
            RESPAWN_TICK_GAME_MIN = ini.GetValue<int>("PERSISTENT_REGULARS", "RESPAWN_TICK_GAME_MIN", 12);
            MIN_SALES_TO_RESPAWN = ini.GetValue<int>("PERSISTENT_REGULARS", "MIN_SALES_TO_RESPAWN", 2);
            SPAWN_DISTANCE_MIN_M = ini.GetValue<float>("PERSISTENT_REGULARS", "SPAWN_DISTANCE_MIN_M", 18f);
            SPAWN_DISTANCE_MAX_M = ini.GetValue<float>("PERSISTENT_REGULARS", "SPAWN_DISTANCE_MAX_M", 40f);
        }

        // --- Public API: called after every customer sale ----------------------------
        /// <summary>
        /// Record a sale against the archetype. If this archetype doesn't have a last-seen record
        /// yet, this is the first detection — store it. If it does, update last-seen.
        /// </summary>
        public static void NoteSale(Ped ped, CustomerArchetype archetype, string drugKey, string zoneName)
        {
            if (!LSL.IsPremium) return;
            if (!Enabled) return;
            try
            {
                if (ped == null || !ped.Exists()) return;
                int modelHash;
                try { modelHash = ped.Model.Hash; } catch { return; }
                // The archetype's display name is the key, so archetypes sharing a display name
                // share one record.
                string archetypeKey = archetype != null ? archetype.DisplayName : "Default";
                string key = KeyFor(modelHash, archetypeKey);
                LastSeenRecord rec;
                if (!lastSeenByCustomerKey.TryGetValue(key, out rec))
                {
                    rec = new LastSeenRecord
                    {
                        ModelHash = modelHash,
                        ArchetypeKey = archetypeKey
                    };
                    lastSeenByCustomerKey[key] = rec;
                }
                // Zone and drug are overwritten on every sale, so a regular is only offered back
                // in the zone of their latest sale.
                rec.ZoneName = zoneName ?? "Unknown";
                rec.PreferredDrugKey = drugKey ?? "";
                rec.LastSeenGameTime = Game.GameTime;
            }
            catch { /* swallow */ }
        }

        // --- Public API: tick ---------------------------------------------------------
        /// <summary>Called every script tick from main LSL.Tick. Self-throttled.</summary>
        public static void Tick()
        {
            if (!LSL.IsPremium) return;
            if (!Enabled) return;

            int now = Game.GameTime;
            // If LoadFromIni has not run, scriptInitGameTime is 0 and there is no grace period at
            // all.
            if (scriptInitGameTime > 0 && now - scriptInitGameTime < GRACE_PERIOD_MS) return;
            // A zero or negative interval from the INI lets this fire on every tick after the
            // grace period.
            if (now - lastTickGameTime < RESPAWN_TICK_GAME_MIN * MS_PER_GAME_MIN) return;
            // Stamped before the zone check, so a pass with no zone or no eligible record still
            // uses up the interval.
            lastTickGameTime = now;

            try
            {
                string currentZone = (LSL.areas != null && LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count)
                                   ? LSL.areas[LSL.areaIndex].Name
                                   : null;
                if (string.IsNullOrEmpty(currentZone)) return;

                // Pick a random record with regular tier and whose zone matches the player's current.
                List<LastSeenRecord> eligible = new List<LastSeenRecord>();
                foreach (var kv in lastSeenByCustomerKey)
                {
                    LastSeenRecord rec = kv.Value;
                    // Zone names compare case-insensitively here, while the dictionary keys are
                    // case-sensitive.
                    if (!string.Equals(rec.ZoneName, currentZone, StringComparison.OrdinalIgnoreCase)) continue;
                    int tier = PremiumCustomerMemory.GetRegularTier(rec.ModelHash, rec.ArchetypeKey);
                    if (tier <= 0) continue;
                    // The tier and the sale count are two separate lookups; both must pass.
                    PremiumCustomerMemory.CustomerRecord memory = GetCustomerMemoryRecord(rec.ModelHash, rec.ArchetypeKey);
                    if (memory == null || memory.TotalSales < MIN_SALES_TO_RESPAWN) continue;
                    eligible.Add(rec);
                }
                if (eligible.Count == 0) return;

                LastSeenRecord pick = eligible[LSL.rnd.Next(eligible.Count)];
                SpawnRegularNearPlayer(pick);
            }
            catch { /* never crash the main script */ }
        }

        private static PremiumCustomerMemory.CustomerRecord GetCustomerMemoryRecord(int hash, string archetypeKey)
        {
            // Indirect reach into the memory system to read TotalSales without exposing internals.
            try
            {
                return PremiumCustomerMemory.GetRecord(hash, archetypeKey);
            }
            catch { return null; }
        }

        private static void SpawnRegularNearPlayer(LastSeenRecord r)
        {
            try
            {
                if (LSL.player?.Character == null) return;
                Vector3 playerPos = LSL.player.Character.Position;
                double angle = LSL.rnd.NextDouble() * Math.PI * 2.0;
                // Uniform in [MIN, MAX): defaults give 18 to 40 m, at a random bearing around the
                // player.
                float dist = SPAWN_DISTANCE_MIN_M + (float)LSL.rnd.NextDouble() * (SPAWN_DISTANCE_MAX_M - SPAWN_DISTANCE_MIN_M);
                Vector3 candidate = new Vector3(
                    playerPos.X + (float)Math.Cos(angle) * dist,
                    playerPos.Y + (float)Math.Sin(angle) * dist,
                    playerPos.Z);

                // Ground-safe Z and move the spawn slightly up to avoid spawning inside the ground.
                float safeZ = candidate.Z;
                try
                {
                    OutputArgument outZ = new OutputArgument();
                    // The probe starts 100 m above the player's height, so ground under a slope or
                    // a roof within that height is found. On failure the player's Z is kept.
                    if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, candidate.X, candidate.Y, candidate.Z + 100f, outZ, false))
                    {
                        safeZ = outZ.GetResult<float>();
                    }
                }
                catch { }
                // Lifted 1 m above the found ground.
                candidate = new Vector3(candidate.X, candidate.Y, safeZ + 1.0f);

                Model model = new Model(r.ModelHash);
                // Waits up to 2000 ms for the model; if it is not loaded, the pass ends with no
                // spawn.
                if (!model.Request(2000) || !model.IsLoaded) return;
                Ped ped = World.CreatePed(model, candidate);
                if (ped == null || !ped.Exists())
                {
                    model.MarkAsNoLongerNeeded();
                    return;
                }
                try
                {
                    // Persistent until the next regular spawns, so the game keeps the ped. BlockPermanentEvents stops ambient
                    // events from overriding the walk task.
                    if (lastSpawnedRegular != null && lastSpawnedRegular.Exists()) lastSpawnedRegular.MarkAsNoLongerNeeded();
                    lastSpawnedRegular = ped;
                    ped.IsPersistent = true;
                    ped.BlockPermanentEvents = true;
                    // Walk to a position near the player on the sidewalk so the ped reads as "approaching".
                    Vector3 walkTo = LSL.player.Character.Position;
                    try { walkTo = OtbPedRealism.SnapToSidewalk(walkTo, 8f); } catch { }
                    ped.Task.FollowNavMeshTo(walkTo, PedMoveBlendRatio.Walk, -1, 0.25f, FollowNavMeshFlags.Default, 40000f);
                }
                catch { /* swallow */ }
                // Releases only the model; the spawned ped stays persistent.
                model.MarkAsNoLongerNeeded();

                // Counted even if setting up the walk task failed, as long as the ped was created.
                r.RespawnCount++;
                // Player-facing notification with the rank label for the upgrade fantasy.
                try
                {
                    // The tier is read again here, so the label reflects the memory at spawn time.
                    string tier = PremiumCustomerMemory.GetRegularTier(r.ModelHash, r.ArchetypeKey) switch
                    {
                        3 => "VIP REGULAR",
                        2 => "LOYAL REGULAR",
                        _ => "REGULAR"
                    };
                    UI.Notify("~b~Clientele:~s~ your " + tier + " " + (r.ArchetypeKey ?? "customer") + " is back in " + r.ZoneName + " looking for ~y~" + (r.PreferredDrugKey ?? "drugs") + "~s~.");
                }
                catch { }
            }
            catch { /* swallow */ }
        }

        // --- Save / Load -------------------------------------------------------------
        public static XElement Save()
        {
            // Stores the last-seen data only; sales and tiers live in PremiumCustomerMemory.
            XElement root = new XElement("PersistentRegulars");
            foreach (var kv in lastSeenByCustomerKey)
            {
                LastSeenRecord r = kv.Value;
                root.Add(new XElement("Regular",
                    new XAttribute("modelHash", r.ModelHash),
                    new XAttribute("archetype", r.ArchetypeKey ?? ""),
                    new XAttribute("zone", r.ZoneName ?? ""),
                    new XAttribute("drug", r.PreferredDrugKey ?? ""),
                    new XAttribute("lastSeen", r.LastSeenGameTime),
                    new XAttribute("respawns", r.RespawnCount)));
            }
            return root;
        }

        public static void Load(XElement el)
        {
            // Cleared before the null check, so loading without an element empties the memory.
            lastSeenByCustomerKey.Clear();
            if (el == null) return;
            foreach (XElement x in el.Elements("Regular"))
            {
                try
                {
                    // A missing or zero modelHash drops the entry; a value that will not parse
                    // throws and skips only that entry.
                    int mh = (int?)x.Attribute("modelHash") ?? 0;
                    if (mh == 0) continue;
                    LastSeenRecord r = new LastSeenRecord
                    {
                        ModelHash = mh,
                        ArchetypeKey = (string)x.Attribute("archetype") ?? "Default",
                        ZoneName = (string)x.Attribute("zone") ?? "",
                        PreferredDrugKey = (string)x.Attribute("drug") ?? "",
                        LastSeenGameTime = (int?)x.Attribute("lastSeen") ?? 0,
                        RespawnCount = (int?)x.Attribute("respawns") ?? 0
                    };
                    // Re-keyed from the attributes, so duplicate entries collapse and the last one
                    // wins.
                    lastSeenByCustomerKey[KeyFor(r.ModelHash, r.ArchetypeKey)] = r;
                }
                catch { }
            }
        }
    }
}
