/*
 * Spawns five fixed gang-boss peds near their curb spots when the player comes close. It also
 * keeps a saved set of factions the player has joined, takes cash tribute in exchange for
 * reputation, and builds an LLM prompt block for a boss ped. OnTick runs every few seconds, gated
 * by combat pressure and a spawn quota: it clears handles of dead or vanished peds, releases peds
 * beyond the despawn range and calls SpawnBoss for missing bosses within spawn range. SpawnBoss
 * stores the ped handle on the BossSpec, and GetBossContextForPed later matches that handle to
 * find the boss. Initiation state is a case-insensitive set that the static constructor loads once
 * and MarkInitiated rewrites to a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// OG-style block bosses — named OGs stand on their hood. The player
    /// can be put on the set (MarkInitiated) and can pay tribute
    /// (TryPayTribute).
    ///
    /// 5 hardcoded bosses across major hoods. Each spawns when the player
    /// comes within range and remains as a persistent ped until the player
    /// moves far away.
    /// </summary>
    internal static class OtbBlockBosses
    {
        /// <summary>
        /// Only OnTick checks this flag; initiation, tribute and context calls still work when it
        /// is false.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// A boss spawns only when the player is closer than this, measured to the boss's fixed
        /// Spot.
        /// </summary>
        private const float SPAWN_RANGE = 80f;
        /// <summary>
        /// Between 80 and 200 m an existing ped is kept but a missing one is not spawned, so the
        /// ped does not flicker at a single boundary; for example, at 150 m a spawned boss stays
        /// but a killed boss is not replaced.
        /// </summary>
        private const float DESPAWN_RANGE = 200f;       // hysteresis
        private const int   TICK_INTERVAL_MS = 4000;
        /// <summary>
        /// Zero means "never ran", so the first OnTick call always proceeds past the throttle.
        /// </summary>
        private static int _lastTickAtMs = 0;

        /// <summary>
        /// Holds fixed configuration plus runtime state; OnTick and SpawnBoss change
        /// CurrentPedHandle on the shared instances in Bosses.
        /// </summary>
        internal sealed class BossSpec
        {
            public string Fingerprint;
            public string Name;
            public string Faction;
            public string Hood;
            public Vector3 Spot;       // hardcoded curb spot for the boss
            public string PedModel;
            /// <summary>
            /// Zero means no live ped, and both OnTick and GetBossContextForPed rely on that
            /// meaning.
            /// </summary>
            public int CurrentPedHandle;
            public int LastSpawnAtMs;
        }

        /// <summary>
        /// Fingerprint is the key TryPayTribute looks up and the synthetic NPC identity; Faction is
        /// the string checked against the initiation set, so both Ballas bosses share one status.
        /// </summary>
        private static readonly List<BossSpec> Bosses = new List<BossSpec>
        {
            new BossSpec { Fingerprint = "boss_families_davis",     Name = "Big Curtis", Faction = "Families",   Hood = "Davis",          Spot = new Vector3(-25f,  -1437.5f, 31.1f), PedModel = "g_m_y_famca_01" },
            new BossSpec { Fingerprint = "boss_ballas_forum",       Name = "Pop Pop",    Faction = "Ballas",     Hood = "Forum",           Spot = new Vector3(86f,   -1965f,   21.1f), PedModel = "g_m_y_ballaorig_01" },
            new BossSpec { Fingerprint = "boss_ballas_strawberry",  Name = "Lil Slime",  Faction = "Ballas",     Hood = "Strawberry",      Spot = new Vector3(-220f, -1690f,   33f),   PedModel = "g_m_y_ballaorig_01" },
            new BossSpec { Fingerprint = "boss_vagos_rancho",       Name = "Don Rafa",   Faction = "Vagos",      Hood = "Rancho",          Spot = new Vector3(309f,  -2030f,   22.4f), PedModel = "g_m_y_mexgoon_01" },
            new BossSpec { Fingerprint = "boss_ms13_lamesa",        Name = "El Cipote",  Faction = "Marabunta",  Hood = "La Mesa",         Spot = new Vector3(770f,  -1290f,   26.2f), PedModel = "g_m_y_salvagoon_01" },
        };

        // ============================================================
        // SET INITIATION — persistent record of which factions player
        // is on the set with. Saved to disk.
        // ============================================================

        private static readonly HashSet<string> _initiatedFactions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Saves sit beside the running assembly, falling back to the current directory when no
        /// directory name is available.
        /// </summary>
        private static readonly string SaveDir = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".",
            "OnTheBlock_Bosses");

        /// <summary>
        /// Runs once before the class is first used; if folder creation or loading fails, the
        /// initiation set simply starts empty.
        /// </summary>
        static OtbBlockBosses()
        {
            try { Directory.CreateDirectory(SaveDir); } catch { }
            try { LoadInitiation(); } catch { }
        }

        /// <summary>True if player has formally been brought onto this set.</summary>
        public static bool IsPlayerInitiated(string faction)
        {
            // The set compares ignoring case, so "ballas" counts as initiated with "Ballas".
            if (string.IsNullOrEmpty(faction)) return false;
            try { return _initiatedFactions.Contains(faction); } catch { return false; }
        }

        /// <summary>Mark player as initiated to this faction. Persists to disk.</summary>
        public static void MarkInitiated(string faction)
        {
            if (string.IsNullOrEmpty(faction)) return;
            try
            {
                // Adding a faction that is already present changes nothing in the set, but the
                // save, toast and log below still run again.
                _initiatedFactions.Add(faction);
                // The whole file is rewritten from the set on every call, not appended.
                SaveInitiation();
                try { UI.Notify("~g~Put on the set~s~ — you're " + faction + " family now."); } catch { }
                try { OtbConvoLog.Log("SetInitiation.granted", "faction=" + faction); } catch { }
            }
            catch { }
        }

        // ============================================================
        // TRIBUTE — player pays boss tribute (big cash, big respect)
        // ============================================================

        public static bool TryPayTribute(string fingerprint, int amount)
        {
            // Zero and negative amounts are rejected before any lookup or money change.
            if (amount <= 0) return false;
            try
            {
                // Fingerprint matching is an exact, case-sensitive comparison, unlike the faction
                // checks.
                BossSpec boss = Bosses.Find(b => b != null && b.Fingerprint == fingerprint);
                if (boss == null) return false;
                int cur = 0;
                // If reading money throws, cur stays 0 and every positive amount is then refused.
                try { cur = Game.Player.Money; } catch { }
                if (cur < amount) return false;
                try { Game.Player.Money = cur - amount; } catch { }
                // Integer division floored at 1: $1000 gives respect 5 and loyalty 2, while $150
                // gives respect 1 and loyalty 0.
                int respGain = Math.Max(1, amount / 200);
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Respect, respGain, "tribute to " + boss.Faction); } catch { }
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Loyalty, respGain / 2, "tribute to " + boss.Faction); } catch { }
                try { UI.Notify("~g~Tribute paid~s~ to " + boss.Name + " · ~g~-$" + amount.ToString("N0") + "~s~ · " + boss.Faction + " respect +" + respGain); } catch { }
                try { OtbConvoLog.Log("Tribute.paid", "boss=" + boss.Name + " faction=" + boss.Faction + " amount=" + amount); } catch { }
                return true;
            }
            catch { return false; }
        }

        private static void SaveInitiation()
        {
            try
            {
                string file = Path.Combine(SaveDir, "initiated.txt");
                // Writes one faction per line, in the set's enumeration order.
                File.WriteAllLines(file, new List<string>(_initiatedFactions));
            }
            catch { }
        }

        private static void LoadInitiation()
        {
            try
            {
                string file = Path.Combine(SaveDir, "initiated.txt");
                if (!File.Exists(file)) return;
                foreach (string raw in File.ReadAllLines(file))
                {
                    // Lines are trimmed and blanks skipped; lines differing only in case merge
                    // into one entry.
                    string t = (raw ?? "").Trim();
                    if (!string.IsNullOrEmpty(t)) _initiatedFactions.Add(t);
                }
            }
            catch { }
        }

        /// <summary>Tick — every 4s, spawn each boss ped when the player is
        /// within SPAWN_RANGE of its spot, or release it when the player is
        /// beyond DESPAWN_RANGE.</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            // No spawns while combat pressure is hot.
            try { if (OtbCombatPressure.IsHot()) return; } catch { }
            int now = Environment.TickCount;
            // Integer subtraction stays correct across TickCount wrap-around in C#'s default
            // unchecked context.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            // The timestamp is set before the quota claim, so a refused claim still waits a full
            // interval.
            _lastTickAtMs = now;
            // Spawn quota.
            try { if (!OtbSpawnQuota.TryClaim("blockboss")) return; } catch { }
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                Vector3 pp = player.Position;
                foreach (BossSpec boss in Bosses)
                {
                    try
                    {
                        // Distance is measured to the boss's fixed Spot, not to the ped, so a
                        // wandering ped is still judged from its corner.
                        float d = pp.DistanceTo(boss.Spot);
                        Ped existing = null;
                        if (boss.CurrentPedHandle != 0)
                        {
                            try { existing = Entity.FromHandle(boss.CurrentPedHandle) as Ped; } catch { }
                            // A handle that no longer resolves to a living ped is cleared; a dead
                            // body that still exists loses its blip and goes back to the game.
                            if (existing == null || !existing.Exists() || existing.IsDead)
                            {
                                if (existing != null && existing.Exists())
                                {
                                    try { existing.AttachedBlip?.Delete(); } catch { }
                                    try { existing.MarkAsNoLongerNeeded(); } catch { }
                                }
                                boss.CurrentPedHandle = 0;
                                // With existing null, the same pass can respawn the boss: a boss
                                // killed while the player stands 20 m away is replaced on the next
                                // tick.
                                existing = null;
                            }
                        }
                        // Despawn if too far away
                        if (existing != null && d > DESPAWN_RANGE)
                        {
                            try { existing.MarkAsNoLongerNeeded(); } catch { }
                            boss.CurrentPedHandle = 0;
                            existing = null;
                            // Skips the spawn check, since a player this far away is outside spawn
                            // range anyway.
                            continue;
                        }
                        // Spawn if player close + boss missing
                        if (existing == null && d < SPAWN_RANGE)
                        {
                            SpawnBoss(boss);
                        }
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("BlockBoss.tick.ex", ex.Message); } catch { } }
                }
            }
            catch { }
        }

        private static void SpawnBoss(BossSpec boss)
        {
            try
            {
                // Requests the model, then polls up to 25 times at 20 ms, blocking the script for
                // about half a second at most.
                Model m = new Model(boss.PedModel);
                m.Request(800);
                int t = 0;
                while (!m.IsLoaded && t < 25) { GTA.Script.Wait(20); t++; }
                // On a load timeout the handle stays 0, so the next tick within range tries again.
                if (!m.IsLoaded) { try { m.MarkAsNoLongerNeeded(); } catch { } return; }
                Vector3 spawnPos = boss.Spot;
                try
                {
                    OutputArgument oaPos = new OutputArgument();
                    // Asks the game for a safe ped coordinate near the spot; a zero vector or an
                    // exception keeps the raw spot.
                    Function.Call(Hash.GET_SAFE_COORD_FOR_PED, spawnPos.X, spawnPos.Y, spawnPos.Z, true, oaPos, 16);
                    Vector3 v = oaPos.GetResult<Vector3>();
                    if (v != Vector3.Zero) spawnPos = v;
                }
                catch { }
                Ped ped = World.CreatePed(m, spawnPos, 0f);
                // The model is released as soon as the ped exists, and also on the early return
                // when creation yields null.
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (ped == null) return;
                // Persistence keeps the game from cleaning the ped up on its own; OnTick releases
                // it through MarkAsNoLongerNeeded.
                try { ped.IsPersistent = true; } catch { }
                // Blocking non-temporary events stops the ped from leaving its scenario to react
                // to ambient events.
                try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped, true); } catch { }
                // Idle at the spot — hanging on a corner
                try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, ped, "WORLD_HUMAN_HANG_OUT_STREET", 0, true); } catch { }
                // This handle is what OnTick resolves each tick and what GetBossContextForPed
                // matches on.
                boss.CurrentPedHandle = ped.Handle;
                boss.LastSpawnAtMs = Environment.TickCount;

                // Register as synthetic identity
                try
                {
                    // Registered under the fixed fingerprint, so each respawn maps to the same
                    // synthetic identity.
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateSynthetic(boss.Fingerprint, boss.Name, "BlockBoss", "");
                    if (rec != null)
                    {
                        rec.AssignedName = boss.Name;
                        rec.SoulArchetype = "BlockBoss";
                    }
                }
                catch { }

                // Blip
                try
                {
                    Blip b = ped.AddBlip();
                    if (b != null)
                    {
                        b.Sprite = BlipSprite.Standard;
                        try { b.Color = BlipColor.Red; } catch { }
                        try { b.Scale = 0.7f; } catch { }
                        // Blip naming is a three-call text command that must run in order: begin,
                        // add component, end on the blip.
                        try { Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING"); } catch { }
                        try { Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, boss.Name + " · " + boss.Faction + " OG"); } catch { }
                        try { Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, b); } catch { }
                    }
                }
                catch { }

                try { OtbConvoLog.Log("BlockBoss.spawned", boss.Name + " (" + boss.Faction + ") @ " + boss.Hood); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("BlockBoss.spawn.ex", ex.Message); } catch { } }
        }

        // ============================================================
        // Context — what to inject into the LLM when player is talking
        // to a block boss. Includes their identity, hood, set state,
        // and player's initiation status.
        // ============================================================

        public static string GetBossContextForPed(int pedHandle)
        {
            try
            {
                BossSpec boss = null;
                foreach (BossSpec b in Bosses)
                {
                    // A linear scan over the five bosses; a despawned boss has handle 0 and cannot
                    // match a live ped.
                    if (b != null && b.CurrentPedHandle == pedHandle) { boss = b; break; }
                }
                // Non-boss peds get an empty string, so callers can append the result
                // unconditionally.
                if (boss == null) return "";

                // Status is looked up by faction, not by boss.
                bool initiated = IsPlayerInitiated(boss.Faction);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== BLOCK BOSS CONTEXT (you are an OG) ===");
                sb.AppendLine("You are " + boss.Name + ", the OG / Big Homie of " + boss.Faction + " in " + boss.Hood + ".");
                sb.AppendLine("Authority: you've been on this set 20+ years. Younger homies salute you. Rivals fear");
                sb.AppendLine("your name. Your word is law on this block. You speak with WEIGHT — fewer words, more");
                sb.AppendLine("meaning. You don't pose, you don't yell. The pose-yellers fear YOU.");
                sb.AppendLine();
                sb.AppendLine("REGISTER: deeper voice, slower cadence, drop into hood-OG drawl. Mix in old-school");
                sb.AppendLine("set slang (cuh / blood / G / homie / lil one). For Hispanic OGs add Spanglish weight");
                sb.AppendLine("('mira, m'ijo' / 'orale carnal'). Don't be cartoonish — be QUIETLY dangerous.");
                sb.AppendLine();
                sb.AppendLine("PLAYER STATUS WITH YOUR SET: " + (initiated
                    ? "INITIATED — they're on the set, family."
                    : "NOT INITIATED — outsider, can earn the right."));
                sb.AppendLine();
                // Initiated players get the familiar register; outsiders get the rules for earning
                // initiation and the action names for it and for tribute.
                if (initiated)
                {
                    sb.AppendLine("Since they're on your set: speak like family. 'What's good lil bro?', 'My nigga what you");
                    sb.AppendLine("need?'. They can ask favors. Discount your hire fees. Be loyal but don't be soft.");
                }
                else
                {
                    sb.AppendLine("They're an outsider. Stay COOL but RESERVED. Don't put them on the set without good reason.");
                    sb.AppendLine("Things that earn initiation: high rep, kills on rivals, paid tribute, talked smart and");
                    sb.AppendLine("respectful. Things that lose chance: weak handshake, fronting, lying, hood ignorance.");
                    sb.AppendLine("If player ASKS to be put on AND has clearly earned it, you can OFFER it via the");
                    sb.AppendLine("action=accept_player_into_set. Otherwise tell them what they need to do.");
                    sb.AppendLine("Player can also pay TRIBUTE (cash) — that earns respect but doesn't equal initiation.");
                    // The $1000–$50000 range exists only as prompt text; TryPayTribute itself
                    // rejects only non-positive amounts and amounts above the player's cash.
                    sb.AppendLine("Tribute fires via action=accept_tribute with amount_grams field repurposed as $ amount");
                    sb.AppendLine("(min $1000, sensible max $50000). Counter their offer if it's insulting.");
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

    }
}
