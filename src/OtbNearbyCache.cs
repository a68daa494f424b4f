using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Centralized 1Hz cache for World.GetNearbyPeds at radius 100m.
    /// Systems that need nearby peds can share one 1Hz query result
    /// and filter it by radius instead of each running the expensive
    /// native query themselves.
    ///
    /// OnTick refreshes the cache. Consumers ask via GetCached(maxRadius)
    /// which returns the most recent cached result, optionally filtered down.
    /// </summary>
    internal static class OtbNearbyCache
    {
        // 1Hz refresh. Per-second drift is acceptable for scoping.
        private const int REFRESH_INTERVAL_MS = 1000;

        // Stale safety: if OnTick stops firing, the cached data goes stale.
        // After this long with no fresh refresh, callers trigger an inline
        // refresh instead of getting old data.
        private const int STALE_HARD_LIMIT_MS = 1500;

        // The cache always returns peds within this radius. Callers can
        // request smaller radii and the cache filters in-process (cheap).
        private const float CACHE_RADIUS = 100f;

        // Bumped on each fresh refresh. Consumers can compare against their
        // last seen version to skip recomputation when nothing changed.
        public static int CacheVersion { get { return _cacheVersion; } }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Elapsed time is a subtraction of two TickCount values, so the check still holds
                // when TickCount wraps to negative after about 24.9 days. A null cache always
                // falls through to a refresh.
                if (_cached != null && (now - _cachedAtMs) < REFRESH_INTERVAL_MS)
                    return;
                RefreshNow(now);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("NearbyCache.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns the cached peds filtered to maxRadius. Always returns
        /// something, possibly empty. Never throws.
        /// </summary>
        public static Ped[] GetCached(float maxRadius)
        {
            TotalCalls++;
            // When Enabled is false every call runs a fresh native query. The cache is bypassed,
            // but callers still get a result.
            if (!Enabled || _cached == null) return RefreshAndReturn();
            try
            {
                int now = Environment.TickCount;
                // The 1500ms limit sits above the 1000ms tick refresh. A caller only pays for an
                // inline native query once OnTick has missed at least one refresh window.
                if ((now - _cachedAtMs) > STALE_HARD_LIMIT_MS)
                {
                    // Cache is stale — refresh inline to keep consumers correct.
                    return RefreshAndReturn();
                }
                // Counted as a hit even when FilterByRadius later falls back to returning the
                // whole source array.
                CacheHits++;
                // A radius at or above 100 returns the shared cached array itself, not a copy.
                // Callers must not write into it. A larger radius still only yields peds within
                // 100m.
                if (maxRadius >= CACHE_RADIUS) return _cached;
                // A radius of zero or below matches only peds at the player's exact XY. The result
                // is usually empty.
                return FilterByRadius(_cached, maxRadius);
            }
            catch { return RefreshAndReturn(); }
        }

        private static Ped[] RefreshAndReturn()
        {
            try
            {
                RefreshNow(Environment.TickCount);
                // RefreshNow always assigns _cached, so the null fallback only matters if
                // something outside clears it between the two lines.
                return _cached ?? Array.Empty<Ped>();
            }
            catch { return Array.Empty<Ped>(); }
        }

        private static void RefreshNow(int now)
        {
            try
            {
                Ped player = null;
                try { player = Game.Player?.Character; } catch { }
                // With no live player the cache becomes empty and is timestamped, but the version
                // is not bumped. Consumers comparing CacheVersion will not see this as a change.
                if (player == null || !player.Exists())
                {
                    _cached = Array.Empty<Ped>();
                    _cachedAtMs = now;
                    return;
                }
                Ped[] peds = null;
                try
                {
                    // An empty model array means no model filter, so every ped within 100m of the
                    // player is returned.
                    peds = World.GetNearbyPeds(player, CACHE_RADIUS, Array.Empty<Model>());
                }
                catch { peds = null; }
                _cached = peds ?? Array.Empty<Ped>();
                _cachedAtMs = now;
                // CacheVersion only grows. Wipe leaves it unchanged, so a consumer's last-seen
                // version never matches a new result by accident after a wipe.
                _cacheVersion++;
                Refreshes++;
            }
            catch
            {
                _cached = Array.Empty<Ped>();
                _cachedAtMs = now;
            }
        }

        private static Ped[] FilterByRadius(Ped[] src, float radius)
        {
            try
            {
                if (src == null || src.Length == 0) return Array.Empty<Ped>();
                Ped player = null;
                try { player = Game.Player?.Character; } catch { }
                // Without a player reference there is no centre to measure from, so the unfiltered
                // list is returned.
                if (player == null) return src; // no player ref → return everything
                Vector3 pp = player.Position;
                // Squared distance avoids a square root per ped. For example, radius 30 gives rsq
                // 900, and a ped at dx 20, dy 20 (sum 800) is kept.
                float rsq = radius * radius;
                int count = 0;
                for (int i = 0; i < src.Length; i++)
                {
                    var p = src[i];
                    if (p == null) continue;
                    try
                    {
                        // Only X and Y are compared, so the filter is a vertical cylinder. A ped
                        // 40m straight above or below the player still passes a 30m filter.
                        float dx = p.Position.X - pp.X;
                        float dy = p.Position.Y - pp.Y;
                        if ((dx * dx + dy * dy) <= rsq) count++;
                    }
                    catch { }
                }
                // Two passes keep the result sized exactly to the match count, so no resizing or
                // list allocation is needed.
                if (count == 0) return Array.Empty<Ped>();
                var arr = new Ped[count];
                int k = 0;
                for (int i = 0; i < src.Length; i++)
                {
                    var p = src[i];
                    if (p == null) continue;
                    try
                    {
                        float dx = p.Position.X - pp.X;
                        float dy = p.Position.Y - pp.Y;
                        // If a ped's position throws in the second pass after succeeding in the
                        // first, its slot stays null. Callers should still null-check elements.
                        if ((dx * dx + dy * dy) <= rsq) arr[k++] = p;
                    }
                    catch { }
                }
                return arr;
            }
            catch { return src; }
        }

        public static void Wipe()
        {
            try
            {
                // After a wipe _cached is null, so the next GetCached or OnTick refreshes
                // immediately instead of serving pre-wipe peds.
                _cached = null;
                _cachedAtMs = 0;
                TotalCalls = 0;
                CacheHits = 0;
                Refreshes = 0;
            }
            catch { }
        }

        // ---- Diagnostics ----
        public static bool Enabled = true;
        private static Ped[] _cached = null;
        private static int _cachedAtMs = 0;
        private static int _cacheVersion = 0;
        public static int TotalCalls = 0;
        public static int CacheHits = 0;
        public static int Refreshes = 0;
    }

    /// <summary>
    /// Proactive approach system. NPCs who recognize the player and have
    /// relationship state (interest >= 10 OR personalRep >= 10) will
    /// occasionally trigger an approach when the player wanders past them
    /// in the open world. Seeds a worded opener, gives the player a
    /// notification with the NPC's name, and has the NPC walk over to set
    /// up the conversation.
    ///
    /// Cooldowns:
    ///   per-fingerprint: 480s between approaches by the same NPC (8 min)
    ///   global: 90s between ANY approach (player citywide). Avoids firing
    ///   multiple approaches as player walks a crowded corridor.
    /// </summary>
    internal static class OtbNpcApproach
    {
        // 4.5s tick — approach attempts are rare, so candidate selection
        // doesn't need to run every frame.
        private const int TICK_INTERVAL_MS = 4500;

        // 8 minute per-NPC cooldown.
        private const int PER_FINGERPRINT_COOLDOWN_MS = 8 * 60 * 1000;
        // 90 second global cooldown so the player gets uninterrupted time
        // between approaches.
        private const int GLOBAL_COOLDOWN_MS = 90 * 1000;

        public static bool Enabled = true;

        private static int lastTickAtMs = 0;
        private static readonly System.Collections.Generic.Dictionary<string, int> lastApproachAtGameTimeByFingerprint
            = new System.Collections.Generic.Dictionary<string, int>();
        private static int lastGlobalApproachAtMs = 0;
        private static readonly Random rng = new Random(Environment.TickCount + 7);

        private static readonly string[] OpenerPool = new[] {
            "yo {name}, slide here for a sec",
            "ay, {name}! come here twin",
            "sup {name}, I was just thinking about you",
            "yo come holler at me real quick",
            "{name}, ain't seen you in a minute",
            "ay come here, got something for you",
            "yo, where you been at, twin?",
            "come here, lemme rap with you",
            "yo {name}, you got a sec?"
        };
        private static readonly string[] FemaleOpenerPool = new[] {
            "hey {name}, come here",
            "yo, come holler at a sister real quick",
            "sup {name}, missed you",
            "come here, you owe me a convo",
            "hey, you been ignoring me?",
            "{name}, come tell me what's good"
        };

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Wrap-safe elapsed check. lastTickAtMs starts at 0, meaning no pass has run yet,
                // so the first pass always runs.
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                lastTickAtMs = now;

                // Global cooldown, then skip while a conversation is active so
                // an approach doesn't walk an NPC into an ongoing scene.
                if (lastGlobalApproachAtMs != 0 && now - lastGlobalApproachAtMs < GLOBAL_COOLDOWN_MS) return;
                try
                {
                    if (PremiumLiveDialog.IsConversationActive()) return;
                }
                catch { }

                // Pick player ped
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null) return;
                bool playerAlive = false;
                try { playerAlive = player.Exists() && !player.IsDead; } catch { }
                if (!playerAlive) return;

                // Try to find a candidate NPC within ~15m
                Ped playerNow = player;
                bool isInVeh = false;
                try { isInVeh = playerNow.IsInVehicle(); } catch { }
                if (isInVeh) return; // don't approach when driving

                Vector3 playerPos = playerNow.Position;
                Ped[] nearby = null;
                // This uses a direct 15m native query, not OtbNearbyCache.
                try { nearby = World.GetNearbyPeds(player, 15f, Array.Empty<Model>()); }
                catch { }
                if (nearby == null) return;

                // The per-NPC cooldown uses game time while the global cooldown uses TickCount.
                // The two clocks can drift apart across pauses or load screens.
                int gameTimeNow = Game.GameTime;
                for (int i = 0; i < nearby.Length; i++)
                {
                    var p = nearby[i];
                    if (p == null) continue;
                    bool alive = false;
                    try { alive = p.Exists() && !p.IsDead && !p.IsPlayer; } catch { }
                    if (!alive) continue;

                    // Human + on-foot only.
                    try { if (!p.IsHuman) continue; } catch { }
                    try { if (p.IsInVehicle()) continue; } catch { }

                    OtbCore.NpcRecord rec = null;
                    // GetOrCreateRecord runs for every nearby human on foot, so this tick can
                    // create records for strangers who are then skipped for having no name.
                    try { rec = OtbCore.GetOrCreateRecord(p); } catch { }
                    if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) continue;
                    // Don't approach someone with no name (stranger with no
                    // identity context — approach feels weird). We only
                    // approach ASSIGNED_NAME NPCs.
                    if (string.IsNullOrWhiteSpace(rec.AssignedName)) continue;

                    // Relationship gate: AT LEAST ONE of interest / personalRep
                    // must be >= 10 for an approach to make sense.
                    int interest = 0, repWithMe = 0;
                    try { interest = rec.Interest; } catch { }
                    try { repWithMe = rec.RepWithMe; } catch { }
                    // Either value reaching 10 is enough. For example, interest 3 with rep 12
                    // passes, while 9 and 9 is skipped.
                    if (interest < 10 && repWithMe < 10) continue;

                    // Per-fingerprint cooldown
                    int last;
                    // A missing key means this NPC has never approached the player, so it goes
                    // straight to the roll.
                    if (lastApproachAtGameTimeByFingerprint.TryGetValue(rec.Fingerprint, out last)
                        && (gameTimeNow - last) < PER_FINGERPRINT_COOLDOWN_MS)
                        continue;

                    // About a one-in-three chance per eligible candidate per tick.
                    // The global cooldown still gates the wave so the city
                    // doesn't feel crowded.
                    if (rng.Next(0, 100) > 35) continue;

                    // FIRE.
                    try { FireApproach(p, rec); } catch { }
                    // Cooldowns are stamped even if FireApproach failed internally. A failed fire
                    // still uses up both the NPC's and the global cooldown.
                    lastApproachAtGameTimeByFingerprint[rec.Fingerprint] = gameTimeNow;
                    lastGlobalApproachAtMs = now;
                    // One approach per tick at most. Remaining candidates wait at least for the
                    // 90s global cooldown.
                    return; // one approach per tick max
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("NpcApproach.tick.ex", ex.Message); } catch { }
            }
        }

        private static void FireApproach(GTA.Ped p, OtbCore.NpcRecord rec)
        {
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null) return;
                // The handle is captured up front, and the opener seed is keyed by this handle
                // rather than by fingerprint.
                int pedHandle = p.Handle;
                try { OtbCrashTrail.Danger("NpcApproach.fire",
                    "fp=" + rec.Fingerprint + " name=" + (rec.AssignedName ?? "?")); }
                catch { }

                // Turn the NPC to face the player, then task them to walk over.
                try
                {
                    GTA.Native.Function.Call(
                        (GTA.Native.Hash)6544360553900626860L,
                        p, player, 600);
                }
                catch { }
                try
                {
                    GTA.Native.Function.Call(
                        (GTA.Native.Hash)7640095384362883202L,
                        p, player, 6000, 3.5f, 1.5f, 1073741824f, 0);
                }
                catch { }

                // Hand-wave gesture so the player notices them.
                try
                {
                    GTA.Native.Function.Call(
                        unchecked((GTA.Native.Hash)(-3189321952077349130L)) /* REQUEST_ANIM_DICT */,
                        "gestures@m@standing@casual");
                    // The dictionary is requested but not waited on. On a cold load the gesture
                    // may not play, which is tolerated by the empty catch.
                    // Flags 16 (upper body) | 32 (secondary) so the walk task keeps running.
                    GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-1565002832890405996L)) /* TASK_PLAY_ANIM */,
                        p.Handle, "gestures@m@standing@casual", "gesture_come_here_soft",
                        8f, -8f, 2500, 16 | 32, 0f, false, false, false);
                }
                catch { }

                // Pre-seed the opener so the conversation actually starts with
                // them speaking.
                string g = (rec.Gender ?? "").ToLowerInvariant();
                // The check is case-insensitive. A null or any other gender value falls back to
                // the default pool.
                string[] pool = (g == "f") ? FemaleOpenerPool : OpenerPool;
                string opener = pool[rng.Next(pool.Length)];
                // Every "{name}" occurrence is replaced. Openers without the token come out
                // unchanged.
                opener = opener.Replace("{name}", string.IsNullOrEmpty(rec.AssignedName) ? "twin" : rec.AssignedName);
                // The seed is set after the walk task starts. The conversation opens with this
                // line once the player engages.
                try { PremiumLiveDialog.SetOpenerSeedFor(pedHandle, opener); }
                catch { }

                // Player-facing notification only, no waypoint — the NPC is
                // already walking toward the player.
                try
                {
                    UI.Notify("~b~" + (rec.AssignedName ?? "Someone") + "~s~ is trying to get your attention.");
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("NpcApproach.fire.ex", ex.Message); } catch { }
            }
        }
    }

    /// <summary>
    /// NPC drug-use initiator. The player hands a target a sample: units come
    /// out of inventory, the NPC plays a consume animation or scenario, and
    /// timer-scheduled steps later switch the NPC into a high-state scenario
    /// with an adjusted move rate depending on the drug class. A synthetic
    /// "how that hittin?" user-text turn lets the NPC respond in-character,
    /// and the record is stamped so later prompts carry the drug state.
    /// </summary>
    internal static class OtbNpcDrugs
    {
        // Bone tag the consumption prop is attached to.
        private const int BONE_TAG_PH_R_HAND = 28422;

        // Drug profile packs animation dict + clip name + prop + offset for
        // the CONSUMPTION phase separately from the high-state SCENARIO so
        // the NPC visibly switches state at the post-consumption moment.
        internal struct DrugProfile
        {
            public string Canonical;
            public string ConsumeScenario;        // legacy fallback, may be ""
            public string ConsumeAnimDict;        // dict with the clip we want to play
            public string ConsumeAnimName;        // clip name in that dict
            public string ConsumePropModel;       // spawned prop attached to the hand
            public Vector3 ConsumePropOffset;     // attach offset
            public Vector3 ConsumePropRotation;
            /// <summary>
            /// The consume window for each drug. The high-state step is scheduled at 3500 +
            /// ConsumeMs after the handoff.
            /// </summary>
            public int ConsumeMs;                 // ms before high-state fires
            public string HighScenario;           // high-state scenario
            public int HighMs;                    // how long the high lasts
            public string SensationPrompt;        // fed into the context line
            public string ClassTag;
        }

        private static DrugProfile MakeWeed(string canonical)
            => new DrugProfile
            {
                Canonical = canonical,
                ConsumeScenario = "WORLD_HUMAN_SMOKING_POT",
                ConsumeMs = 10000,
                HighScenario = "WORLD_HUMAN_HANG_OUT_STREET", // hazy lean+sway
                HighMs = 60000,
                SensationPrompt = "mellow head buzz, eyes heavy, hungry, slow and smiley",
                ClassTag = "weed"
            };
        private static DrugProfile MakeStimSmoke(string canonical)
            => new DrugProfile
            {
                Canonical = canonical,
                ConsumeScenario = "WORLD_HUMAN_SMOKING",
                ConsumeMs = 8000,
                HighScenario = "WORLD_HUMAN_PARTYING",
                HighMs = 60000,
                SensationPrompt = "wired, sharp, racing thoughts, motor mouth, no need to sleep",
                ClassTag = "stimulant"
            };
        private static DrugProfile MakeStimPowder(string canonical)
            => new DrugProfile
            {
                Canonical = canonical,
                ConsumeScenario = "", // no scenario; we play the consume animation
                ConsumeAnimDict = "mp_safehouse@actions@coke_table_use",
                ConsumeAnimName = "coke_use_table",
                ConsumePropModel = "prop_drug_bag_01",
                ConsumePropOffset = new Vector3(0.06f, 0.02f, 0.0f),
                ConsumePropRotation = new Vector3(0f, 0f, 0f),
                ConsumeMs = 5000,
                HighScenario = "WORLD_HUMAN_PARTYING",
                HighMs = 60000,
                SensationPrompt = "laser focus, jaw clench, drip in the throat, want more",
                ClassTag = "stimulant"
            };
        private static DrugProfile MakeOpioidInject(string canonical)
            => new DrugProfile
            {
                Canonical = canonical,
                ConsumeScenario = "",
                ConsumeAnimDict = "amb@world_human_drinking@coffee@male@idle_a",
                ConsumeAnimName = "idle_a",
                ConsumePropModel = "prop_syringe_01",
                ConsumePropOffset = new Vector3(0.04f, 0.01f, 0.0f),
                ConsumePropRotation = new Vector3(0f, 0f, 0f),
                ConsumeMs = 5500,
                HighScenario = "WORLD_HUMAN_BUM_SLUMPED",
                HighMs = 90000,
                SensationPrompt = "warm wave wash, eyelids heavy, voice slurry, nodding",
                ClassTag = "depressant"
            };
        private static DrugProfile MakePillsDowner(string canonical)
            => new DrugProfile
            {
                Canonical = canonical,
                ConsumeScenario = "WORLD_HUMAN_DRINKING",
                ConsumeMs = 5000,
                HighScenario = "WORLD_HUMAN_BUM_SLUMPED",
                HighMs = 60000,
                SensationPrompt = "soft warm fog, no pain, sleepy, slow words",
                ClassTag = "depressant"
            };
        private static DrugProfile MakeLean(string canonical)
            => new DrugProfile
            {
                Canonical = canonical,
                ConsumeScenario = "WORLD_HUMAN_DRINKING",
                ConsumeMs = 6000,
                HighScenario = "WORLD_HUMAN_BUM_SLUMPED",
                HighMs = 60000,
                SensationPrompt = "woozy syrupy slow, can barely hold head up, slurry mouth",
                ClassTag = "depressant"
            };

        /// <summary>
        /// Keys are case-insensitive aliases. Several keys share one Canonical, and that Canonical
        /// name is what gets used for inventory lookups and stored on the record.
        /// </summary>
        private static readonly Dictionary<string, DrugProfile> Profiles
            = new Dictionary<string, DrugProfile>(StringComparer.OrdinalIgnoreCase)
        {
            {"weed", MakeWeed("Weed")}, {"kush", MakeWeed("Kush")}, {"za", MakeWeed("Za")},
            {"crack", new DrugProfile { Canonical="Crack", ConsumeScenario="WORLD_HUMAN_SMOKING", ConsumeMs=8000,
                HighScenario="WORLD_HUMAN_HANG_OUT_STREET", HighMs=45000,
                SensationPrompt="instant rush, heart pounding, head light, jaw tight",
                ClassTag="stimulant" } },
            {"meth", MakeStimSmoke("Meth")}, {"glass", MakeStimSmoke("Glass")},
            {"coke", MakeStimPowder("Coke")}, {"snow", MakeStimPowder("Snow")},
            {"heroin", MakeOpioidInject("Heroin")}, {"fent", MakeOpioidInject("Fent")}, {"fentanyl", MakeOpioidInject("Fent")},
            {"pills", MakePillsDowner("Pills")}, {"oxy", MakePillsDowner("Oxy")},
            {"molly", new DrugProfile { Canonical="Molly", ConsumeScenario="WORLD_HUMAN_DRINKING", ConsumeMs=5000,
                HighScenario="WORLD_HUMAN_PARTYING", HighMs=60000,
                SensationPrompt="euphoric wave, jaw clenching, want to touch and move, music feels bigger",
                ClassTag="psychedelic" } },
            {"lean", MakeLean("Lean")}, {"syrup", MakeLean("Syrup")},
        };

        public static void StartNpcDrugUse(GTA.Ped target, string drugName, int amountGrams)
        {
            if (target == null) return;
            try
            {
                // Per-step trail so a crash during the handoff identifies its phase.
                try { OtbCrashTrail.Danger("NpcDrug.Start", "drug=" + drugName + " g=" + amountGrams); } catch { }
                if (!target.Exists() || target.IsDead) return;
                // Zero or negative amounts are raised to one gram rather than rejected.
                if (amountGrams <= 0) amountGrams = 1;
                string key = (drugName ?? "").Trim().ToLowerInvariant();
                DrugProfile p;
                if (!Profiles.TryGetValue(key, out p))
                {
                    try { UI.Notify("~o~NPC drug-use:~s~ '" + drugName + "' not recognized."); } catch { }
                    return;
                }
                int stock = 0;
                // Stock is read under the canonical name, not the typed alias. "kush" therefore
                // checks the "Kush" entry.
                try { stock = LSL.GetPlayerInventoryAmount(p.Canonical); } catch { }
                if (stock < amountGrams)
                {
                    try { UI.Notify("~r~Sample failed:~s~ only " + stock + "g of " + p.Canonical + " in pocket."); } catch { }
                    return;
                }

                // Decrement player's inventory.
                try { LSL.TrySetPlayerInventoryAmount(p.Canonical, stock - amountGrams); } catch { }

                // Look up the target record for the on-screen handoff line.
                OtbCore.NpcRecord rec = null;
                try { rec = OtbCore.GetOrCreateRecord(target); } catch { }

                string displayHandoff = "~b~You hand " + (string.IsNullOrEmpty(rec?.AssignedName) ? "them" : rec.AssignedName)
                    + " a " + amountGrams + "g sample of " + p.Canonical + ".~s~";

                // Animation phase 0..3.5s — item handoff.
                try { PremiumLiveDialog.PlayHandoffAnimationPublic(target, "drug", displayHandoff, false); }
                catch { try { UI.Notify(displayHandoff); } catch { } }

                // Schedule the consumption clip at +3.5s.
                int consumeT = 3500;
                // For example, coke with ConsumeMs 5000 gives highT 8500. The high state follows
                // 5000ms after consumption starts.
                int highT = consumeT + p.ConsumeMs;
                // The speech turn lands 2.2s into consumption, but always at least 500ms before
                // the high state. With ConsumeMs 5000, afterT is min(5700, 8000), so 5700.
                int afterT = Math.Min(consumeT + 2200, highT - 500); // speech turn, ~2.2s into consumption
                // The locals are copied so the scheduled lambdas capture stable values. The
                // profile struct is copied by value.
                var tgtRef = target;
                var profileRef = p;
                var recRef = rec;
                int amountRef = amountGrams;

                // CONSUME — play the drug-specific animation + prop, or the scenario.
                PremiumLiveDialog.ScheduleInPublic(consumeT, () =>
                {
                    try
                    {
                        if (tgtRef == null || !tgtRef.Exists() || tgtRef.IsDead) return;
                        // Each scheduled step checks the 25m range again on its own. If the player
                        // walks away, that step is silently dropped while later steps may still
                        // run.
                        if (!IsNearPlayer(tgtRef, 25f)) return;
                        // Clear the handoff tasks before the consume phase starts.
                        try { GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-5134454549476615409L)), tgtRef.Handle); } catch { }
                        try { tgtRef.Task.ClearAll(); } catch { }

                        // An animation dictionary takes precedence over the scenario. Profiles
                        // that set a dictionary leave the scenario empty anyway.
                        if (!string.IsNullOrEmpty(profileRef.ConsumeAnimDict))
                        {
                            PlayConsumeAnimWithProp(tgtRef,
                                profileRef.ConsumeAnimDict, profileRef.ConsumeAnimName,
                                profileRef.ConsumePropModel, profileRef.ConsumePropOffset,
                                profileRef.ConsumePropRotation,
                                profileRef.ConsumeMs);
                        }
                        else if (!string.IsNullOrEmpty(profileRef.ConsumeScenario))
                        {
                            try { GTA.Native.Function.Call((GTA.Native.Hash)1452976313881078745L /* TASK_START_SCENARIO_IN_PLACE */,
                                    tgtRef.Handle, profileRef.ConsumeScenario, 0, true); }
                            catch { }
                        }
                        // Subtle on-screen narration so the player knows what's happening.
                        try { UI.ShowSubtitle("~p~They take the sample of " + profileRef.Canonical + "...~s~", 3500); } catch { }
                    }
                    catch { }
                });

                // HIGH-STATE — clear consume clip, swap into the high-state scenario.
                PremiumLiveDialog.ScheduleInPublic(highT, () =>
                {
                    try
                    {
                        if (tgtRef == null || !tgtRef.Exists() || tgtRef.IsDead) return;
                        if (!IsNearPlayer(tgtRef, 25f)) return;

                        // Clear the consume animation first.
                        try { GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-5134454549476615409L)), tgtRef.Handle); } catch { }
                        try { tgtRef.Task.ClearAll(); } catch { }

                        // Play the high-state scenario.
                        try { GTA.Native.Function.Call((GTA.Native.Hash)1452976313881078745L /* TASK_START_SCENARIO_IN_PLACE */,
                                tgtRef.Handle, profileRef.HighScenario, 0, true); }
                        catch { }

                        // Move-rate shift by class: stimulants and psychedelics
                        // speed up, depressants slow down, everything else slightly slow.
                        try
                        {
                            // ClassTag values are compared exactly and case-sensitively against
                            // the strings set in the profile factories.
                            if (profileRef.ClassTag == "stimulant" || profileRef.ClassTag == "psychedelic")
                            {
                                GTA.Native.Function.Call((GTA.Native.Hash)602347721261201873L,
                                    tgtRef.Handle, 1.3f); // brisk gait
                            }
                            else if (profileRef.ClassTag == "depressant")
                            {
                                GTA.Native.Function.Call((GTA.Native.Hash)602347721261201873L,
                                    tgtRef.Handle, 0.7f); // slowed gait
                            }
                            else
                            {
                                GTA.Native.Function.Call((GTA.Native.Hash)602347721261201873L,
                                    tgtRef.Handle, 0.85f);
                            }
                        }
                        catch { }
                    }
                    catch { }
                });

                // SPEECH — synthetic user-text turn so the NPC will talk about
                // the drug. The stamped record grounds the reply in the drug state.
                PremiumLiveDialog.ScheduleInPublic(afterT, () =>
                {
                    try
                    {
                        if (tgtRef == null || !tgtRef.Exists() || tgtRef.IsDead) return;
                        if (!IsNearPlayer(tgtRef, 25f)) return;
                        string synthetic = "yo how that hittin? talk to me";
                        PremiumLiveDialog.HandleSyntheticUserTextPublic(tgtRef, synthetic);
                    }
                    catch { }
                });

                // Stamp the record with the on-drug state so subsequent turns
                // get the drug-state context line.
                if (recRef != null)
                {
                    try
                    {
                        recRef.OnDrugName = profileRef.Canonical;
                        recRef.OnDrugAmount = amountRef;
                        // For example, an opioid with HighMs 90000 keeps the state for 120000ms of
                        // game time from the handoff.
                        recRef.OnDrugUntilGameTime = GTA.Game.GameTime + profileRef.HighMs + 30000;
                        OtbCore.NoteKeyEvent(target,
                            "Player gave me " + amountRef + "g of " + profileRef.Canonical + ".");
                    }
                    catch { }
                }
                try { OtbCore.BumpMood(target, 0, 0, 6, 0, 0); }
                catch { }
                try { OtbCore.AdjustPersonalRep(target, 2); } catch { }
                // Persisting here saves the inventory decrement and the record stamp together.
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex)
            {
                try { UI.Notify("~r~NPC drug-use error:~s~ " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns a context block the prompt builder can inject when the
        /// target NPC is still in a drug-state window (the player recently
        /// gave them a drug), so the NPC stays in-character as someone who's
        /// actually on it. Clears the state once it has worn off.
        /// </summary>
        public static string BuildOnDrugContextLine(OtbCore.NpcRecord rec)
        {
            try
            {
                if (rec == null) return "";
                if (string.IsNullOrEmpty(rec.OnDrugName)) return "";
                // Expiry is checked lazily. The state is only cleared when a prompt is built after
                // it has worn off.
                if (rec.OnDrugUntilGameTime <= GTA.Game.GameTime)
                {
                    // Auto-clear — drug effects wore off.
                    rec.OnDrugName = "";
                    rec.OnDrugAmount = 0;
                    rec.OnDrugUntilGameTime = 0;
                    return "";
                }
                // Lookup uses the stored Canonical name. This works because every Canonical value
                // is also a lowercase alias key, including "fent".
                string key = (rec.OnDrugName ?? "").ToLowerInvariant();
                DrugProfile p;
                if (!Profiles.TryGetValue(key, out p)) return "";
                // Integer division rounds down. 119999ms left shows as 1 minute, and under 60s
                // shows as 0.
                int minsLeft = Math.Max(0, (rec.OnDrugUntilGameTime - GTA.Game.GameTime) / 60000);
                return "DRUG_STATE: You just took " + rec.OnDrugAmount + "g of " + rec.OnDrugName +
                    " the player handed you. The effects (" + p.SensationPrompt + ") are hitting you NOW. " +
                    "Class: " + p.ClassTag + ". Lean into it in your voice/cadence — " +
                    (p.ClassTag == "stimulant" || p.ClassTag == "psychedelic" ? "fast, hyped, motor-mouth, talking over yourself." :
                     p.ClassTag == "depressant" ? "slow, slurry, pauses mid-sentence, eyelids heavy." :
                     "mellow, slow-and-smiley, hungry, easily distracted.") +
                    " About " + minsLeft + " minutes left before it wears off.";
            }
            catch { return ""; }
        }

        // ---- helpers ----
        private static bool IsNearPlayer(GTA.Ped ped, float maxDist)
        {
            try
            {
                GTA.Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return false;
                GTA.Math.Vector3 pp = player.Position;
                GTA.Math.Vector3 pp2 = ped.Position;
                // This is a full 3D distance, unlike the XY-only filter in OtbNearbyCache.
                return pp.DistanceTo(pp2) <= maxDist;
            }
            catch { return false; }
        }

        private static void PlayConsumeAnimWithProp(GTA.Ped target, string animDict, string animName,
            string propModel, GTA.Math.Vector3 propOffset, GTA.Math.Vector3 propRotation, int durationMs)
        {
            if (target == null) return;
            try
            {
                if (!target.Exists() || target.IsDead) return;
                // Consumption phase begins — trail stamp.
                try { OtbCrashTrail.Danger("NpcDrug.ConsumeAnim.start",
                    "dict=" + animDict + " prop=" + propModel); } catch { }
                // Spawn the prop near target first so we have a handle to attach.
                GTA.Prop prop = null;
                if (!string.IsNullOrEmpty(propModel))
                {
                    try
                    {
                        try { OtbCrashTrail.Danger("NpcDrug.ConsumeAnim.propReq",
                            propModel ?? ""); } catch { }
                        var model = new GTA.Model(propModel);
                        // Waits up to 750ms for the model. If it is still not loaded, the
                        // animation plays without a prop.
                        try { model.Request(750); } catch { }
                        if (model.IsLoaded)
                        {
                            GTA.Math.Vector3 spawnPos = target.Position + new GTA.Math.Vector3(0f, 0f, 0.5f);
                            prop = GTA.World.CreateProp(model, spawnPos, new GTA.Math.Vector3(0f, 0f, 0f), false, false);
                            if (prop != null && prop.Exists())
                            {
                                // The prop is marked persistent so the engine does not remove it
                                // before the scheduled cleanup deletes it.
                                try { prop.IsPersistent = true; } catch { }
                                // Attach to the hand bone.
                                try
                                {
                                    int boneIdx = GTA.Native.Function.Call<int>(
                                        (GTA.Native.Hash)4558360841545231921L /* GET_PED_BONE_INDEX */,
                                        target.Handle, BONE_TAG_PH_R_HAND);
                                    GTA.Native.Function.Call(
                                        (GTA.Native.Hash)7753999234533660383L /* ATTACH_ENTITY_TO_ENTITY */,
                                        prop.Handle, target.Handle, boneIdx,
                                        propOffset.X, propOffset.Y, propOffset.Z,
                                        propRotation.X, propRotation.Y, propRotation.Z,
                                        true, true, false, false, 2, true);
                                }
                                catch { try { prop.Delete(); } catch { } prop = null; }
                            }
                        }
                        // The model is released straight after creation. The spawned prop keeps
                        // its own reference.
                        try { model.MarkAsNoLongerNeeded(); } catch { }
                    }
                    catch { prop = null; }
                }

                // Request the animation dict and play the clip on the NPC.
                bool dictLoaded = false;
                if (!string.IsNullOrEmpty(animDict) && !string.IsNullOrEmpty(animName))
                {
                    try { OtbCrashTrail.Danger("NpcDrug.ConsumeAnim.dictReq", animDict ?? ""); }
                    catch { }
                    try { GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-3189321952077349130L)) /* REQUEST_ANIM_DICT */, animDict); }
                    catch { }
                    int guard = 0;
                    // Polls at most 10 times at 50ms each, about 500ms, blocking the calling
                    // script. Wait can only be called from a script's own fiber.
                    while (!GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-3444786327252301684L)) /* HAS_ANIM_DICT_LOADED */, animDict) && guard++ < 10)
                    {
                        try { GTA.Script.Wait(50); } catch { break; }
                    }
                    try { dictLoaded = GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-3444786327252301684L)) /* HAS_ANIM_DICT_LOADED */, animDict); }
                    catch { }
                    try { OtbCrashTrail.Danger("NpcDrug.ConsumeAnim.dictLoaded",
                        "ok=" + dictLoaded); } catch { }
                    if (dictLoaded)
                    {
                        try
                        {
                            // Blend-in 4f, blend-out -4f, duration -1 (clip length),
                            // flags 1 (loop), playbackRate 0f, no position locks.
                            GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-1565002832890405996L)) /* TASK_PLAY_ANIM */,
                                target.Handle, animDict, animName,
                                4f, -4f, -1, 1, 0f, false, false, false);
                            try { OtbCrashTrail.Log("NpcDrug.ConsumeAnim.played",
                                animDict ?? ""); } catch { }
                        }
                        catch { dictLoaded = false; }
                    }
                }

                // Schedule cleanup — clear the anim, clear the prop. High state
                // begins on the next schedule call which replaces the scenario.
                var propForCleanup = prop;
                var tgtForCleanup = target;
                // Stopping the animation is only attempted when the clip was actually started.
                // Otherwise only ClearAnimation runs, with empty names.
                var animDictCleanup = dictLoaded ? animDict : null;
                var animNameCleanup = dictLoaded ? animName : null;
                // Cleanup fires 200ms after ConsumeMs measured from the consume step. This lands
                // at roughly the same moment as the high-state step, which clears tasks as well.
                PremiumLiveDialog.ScheduleInPublic(durationMs + 200, () =>
                {
                    try
                    {
                        if (tgtForCleanup != null && tgtForCleanup.Exists())
                        {
                            if (!string.IsNullOrEmpty(animDictCleanup) && !string.IsNullOrEmpty(animNameCleanup))
                            {
                                try { GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-7494211186245853174L)) /* STOP_ANIM_TASK */,
                                        tgtForCleanup.Handle, animDictCleanup, animNameCleanup, 1.0f); }
                                catch { }
                            }
                            try { tgtForCleanup.Task.ClearAnimation(animDictCleanup ?? "", animNameCleanup ?? ""); }
                            catch { }
                        }
                    }
                    catch { }
                    try
                    {
                        // The prop is deleted even when the ped no longer exists, so a despawned
                        // NPC does not leave its prop behind.
                        if (propForCleanup != null && propForCleanup.Exists())
                        {
                            try { GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-7630569688679760035L)) /* DETACH_ENTITY */,
                                    propForCleanup.Handle, true, true); }
                            catch { }
                            try { propForCleanup.Delete(); } catch { }
                        }
                    }
                    catch { }
                });
            }
            catch { /* never abort the consume phase */ }
        }
    }
}
