using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Ambient ped realism helpers. Each verb is a throttled, additive native-task call that is
    /// a no-op when Enabled=false or when the ped is missing or dead.
    ///
    /// Verbs (try/catch wrapped):
    ///   SnapToSidewalk          - Vector3 helper for safe ped coordinates
    ///   TryPlaySyncedScene      - two-ped synced scene (handshake / hug / fist_bump / dap / high_five / ...)
    ///   PostUpHere              - in-place WORLD_HUMAN_* hang-out scenario
    ///   GuardThisSpot           - small defensive sphere + guard current position
    ///   AnchorAsLoiterer        - scenario at a snapped position, or wander in a small area
    ///   RandomizeOutfit         - random component variation plus prop shuffle
    ///   DisperseCrowd           - flee-from-point for nearby ambient bystanders
    ///   SetRandomAmbientVoice   - ambient voice from a gang or civilian pool
    ///   PolishGangSpawn         - composite (RandomizeOutfit + voice + PostUpHere)
    ///   PolishCivilianSpawn     - composite (RandomizeOutfit + voice)
    /// </summary>
    internal static class OtbPedRealism
    {
        public static bool Enabled = true;
        private static readonly Random rng = new Random(Environment.TickCount + 991);

        /// <summary>
        /// Synced-scene dict: intent -> (sceneDict, animA, animB, durationMs, flag).
        /// </summary>
        private static readonly Dictionary<string, (string sceneDict, string animA, string animB, int durationMs, int flag)>
            SyncScenes = new Dictionary<string, (string, string, string, int, int)>(StringComparer.OrdinalIgnoreCase)
            {
                { "handshake",  ("mp_ped_interaction", "handshake_guy_a",   "handshake_guy_b",   4500, 16) },
                { "hug",        ("mp_ped_interaction", "hugs_guy_a",        "hugs_guy_b",        5000, 16) },
                { "fist_bump",  ("mp_ped_interaction", "fist_bump_guy_a",   "fist_bump_guy_b",   3500, 16) },
                { "dap",        ("mp_ped_interaction", "handshake_guy_a",   "handshake_guy_b",   4500, 16) },
                { "high_five",  ("mp_ped_interaction", "highfive_guy_a",    "highfive_guy_b",    3500, 16) },
                { "pat_back",   ("mp_ped_interaction", "hugs_guy_a",        "hugs_guy_b",        4500, 16) },
                { "cuff",       ("mp_arresting",       "a_uncuff",          "b_uncuff",          4500, 16) },
                { "arrest",     ("random@arrests",     "kneeling_arrest_idle", "kneeling_arrest_idle", 5000, 49) },
                { "knockout",   ("anim@gangops@hostage@", "perp_idle",      "perp_idle",         4500, 16) },
            };

        /// <summary>
        /// Snap a target to a safe ped coordinate nearby. Returns the original target on any miss
        /// or when the safe coordinate drifts further than maxDrift.
        /// </summary>
        public static Vector3 SnapToSidewalk(Vector3 target, float maxDrift = 15f)
        {
            try
            {
                // The native writes the snapped point through this output argument; the 16 is
                // passed as the flags argument.
                var arg = new OutputArgument();
                Function.Call(Hash.GET_SAFE_COORD_FOR_PED, target.X, target.Y, target.Z,
                    true, arg, 16);
                var snapped = arg.GetResult<Vector3>();
                // A zero result counts as a miss, and a point further than maxDrift is refused.
                // With the default of 15 a point 15.0 away is accepted and one 15.1 away is not.
                if (snapped != Vector3.Zero && snapped.DistanceTo(target) <= maxDrift)
                    return snapped;
            }
            catch { }
            // On any miss or native failure the caller gets its own target back unchanged, so
            // callers never receive Vector3.Zero from this method.
            return target;
        }

        /// <summary>
        /// Play a two-ped synced scene for the known intents
        /// (handshake/hug/fist_bump/dap/high_five/pat_back/cuff/arrest/knockout).
        /// Returns true when the scene started.
        /// </summary>
        public static bool TryPlaySyncedScene(Ped actor, Ped target, string intent)
        {
            if (!Enabled) return false;
            if (actor == null || target == null) return false;
            if (string.IsNullOrEmpty(intent)) return false;

            try
            {
                // The lookup ignores case, so "Handshake" and "HANDSHAKE" both find the handshake
                // row. An unknown intent returns false before anything is requested.
                if (!SyncScenes.TryGetValue(intent, out var info)) return false;
                if (!actor.Exists() || actor.IsDead) return false;
                if (!target.Exists() || target.IsDead) return false;

                try { Function.Call(Hash.REQUEST_ANIM_DICT, info.sceneDict); } catch { }
                // The wait is capped at 30 polls of 20 ms, about 600 ms. If the dictionary still
                // has not loaded, the scene is created anyway.
                int guard = 0;
                while (guard < 30)
                {
                    bool loaded = false;
                    try { loaded = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, info.sceneDict); } catch { }
                    if (loaded) break;
                    // Script.Wait yields the calling script, so this method can only be called
                    // from a script's own tick or thread.
                    Script.Wait(20);
                    guard++;
                }

                // The scene is anchored on the actor's position and heading. The target is pulled
                // into the actor's frame rather than meeting halfway.
                var anchor = actor.Position;
                var heading = actor.Heading;
                int scene = -1;
                try
                {
                    scene = Function.Call<int>(Hash.NETWORK_CREATE_SYNCHRONISED_SCENE,
                        anchor.X, anchor.Y, anchor.Z, 0f, 0f, heading, 2, 0, 1.0f, 1.0f);
                }
                catch { return false; }
                // A negative scene id means creation failed, so no peds are added.
                if (scene < 0) return false;

                try
                {
                    // Both peds use the same blend values and the flag from the table row. Only
                    // the animation name differs between the two calls.
                    Function.Call(Hash.NETWORK_ADD_PED_TO_SYNCHRONISED_SCENE,
                        (Entity)actor, scene, info.sceneDict, info.animA,
                        1.5f, -4f, info.flag, 16, 1000f, 0);
                    Function.Call(Hash.NETWORK_ADD_PED_TO_SYNCHRONISED_SCENE,
                        (Entity)target, scene, info.sceneDict, info.animB,
                        1.5f, -4f, info.flag, 16, 1000f, 0);
                    Function.Call(Hash.NETWORK_START_SYNCHRONISED_SCENE, scene);
                }
                catch { return false; }

                try
                {
                    OtbCrashTrail.Log("PedRealism.syncScene",
                        intent + " a=" + actor.Handle + " b=" + target.Handle);
                }
                catch { }
                // True only means the start call was issued without throwing. Nothing here checks
                // that the scene is actually playing.
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PedRealism.syncScene.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Hang-out scenarios used for corner loiterers: WORLD_HUMAN_HANG_OUT_STREET / _SMOKING /
        /// _DRUG_DEALER / _LEANING / _GUARD_STAND / _STAND_IMPATIENT / _GUARD_PATROL.
        /// </summary>
        private static readonly string[] PostUpScenarios =
            new[] { "WORLD_HUMAN_HANG_OUT_STREET", "WORLD_HUMAN_SMOKING", "WORLD_HUMAN_DRUG_DEALER",
                    "WORLD_HUMAN_LEANING", "WORLD_HUMAN_GUARD_STAND", "WORLD_HUMAN_STAND_IMPATIENT",
                    "WORLD_HUMAN_GUARD_PATROL" };

        public static void PostUpHere(Ped ped)
        {
            if (!Enabled) return;
            if (ped == null) return;
            try
            {
                if (!ped.Exists() || ped.IsDead) return;
                // Each call draws one scenario uniformly from the seven names, so repeated calls
                // on the same ped can change its scenario.
                string scenario = PostUpScenarios[rng.Next(PostUpScenarios.Length)];
                try
                {
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                        (Entity)ped, scenario, 0, true);
                }
                catch { }
                try { OtbCrashTrail.Log("PedRealism.postUp", scenario); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Spot-bound guard: sets a small defensive sphere around the ped's current position
        /// and tasks it to guard that position.
        /// </summary>
        public static void GuardThisSpot(Ped ped, float radius = 6f)
        {
            if (!Enabled) return;
            if (ped == null) return;
            try
            {
                if (!ped.Exists() || ped.IsDead) return;
                // The sphere is centred where the ped stands at call time. It does not follow the
                // ped if the ped is moved later.
                var centroid = ped.Position;
                try
                {
                    Function.Call(Hash.SET_PED_SPHERE_DEFENSIVE_AREA,
                        (Entity)ped, centroid.X, centroid.Y, centroid.Z, radius, 0, 0);
                }
                catch { }
                try
                {
                    // The guard distances of 35 are fixed and independent of the radius argument,
                    // so they are much wider than the default 6 m sphere.
                    Function.Call(Hash.TASK_GUARD_CURRENT_POSITION, (Entity)ped, 35f, 35f, true);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Corner-loiter anchor: four times in five the ped starts a hang-out scenario at the
        /// snapped position, otherwise it wanders in a small area around it. The task is kept.
        /// </summary>
        public static void AnchorAsLoiterer(Ped ped, Vector3 pos)
        {
            if (!Enabled) return;
            if (ped == null) return;
            try
            {
                if (!ped.Exists() || ped.IsDead) return;
                // The drift limit here is 6, tighter than the default. A point that cannot be
                // snapped within 6 m leaves pos itself as the anchor.
                var safe = SnapToSidewalk(pos, 6f);
                var heading = ped.Heading;
                // Next(5) is zero one time in five, so a scenario is chosen about 80% of the time
                // and wandering about 20%.
                if (rng.Next(5) != 0)
                {
                    string scenario = PostUpScenarios[rng.Next(PostUpScenarios.Length)];
                    try
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_AT_POSITION,
                            (Entity)ped, scenario,
                            safe.X, safe.Y, safe.Z,
                            heading, -1, false, false);
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        Function.Call(Hash.TASK_WANDER_IN_AREA,
                            (Entity)ped, safe.X, safe.Y, safe.Z,
                            15f,  // radius
                            5f,   // minimal length
                            8f);  // time between walks
                    }
                    catch { }
                }
                try
                {
                    // Applied after either branch, so the chosen task survives when the ped is no
                    // longer held by this script.
                    Function.Call(Hash.SET_PED_KEEP_TASK, (Entity)ped, true);
                }
                catch { }
                try
                {
                    OtbCrashTrail.Log("PedRealism.anchorLoiter",
                        ped.Handle + "");
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Random component variation, then for prop slots 0-5 each slot is either cleared (50/50)
        /// or set to a random prop drawable and texture.
        /// </summary>
        public static void RandomizeOutfit(Ped ped)
        {
            if (!Enabled) return;
            if (ped == null) return;
            try
            {
                if (!ped.Exists() || ped.IsDead) return;
                // The component pass runs first. The prop pass below then overrides or clears
                // slots 0 to 5 on top of it.
                try { Function.Call(Hash.SET_PED_RANDOM_COMPONENT_VARIATION, (Entity)ped, 0); } catch { }
                for (int comp = 0; comp < 6; comp++)
                {
                    // Each slot has an even chance of being cleared or set, with no coordination
                    // between slots.
                    if (rng.Next(100) < 50)
                    {
                        try { Function.Call(Hash.CLEAR_PED_PROP, (Entity)ped, comp); }
                        catch { }
                    }
                    else
                    {
                        int drawableCount = 0;
                        try { drawableCount = Function.Call<int>(Hash.GET_NUMBER_OF_PED_PROP_DRAWABLE_VARIATIONS, (Entity)ped, comp); }
                        catch { }
                        // When a slot has no prop drawables, or the count query throws and leaves
                        // 0, that slot is skipped rather than cleared.
                        if (drawableCount <= 0) continue;
                        int drawable = rng.Next(drawableCount);
                        // Defaults to 1 so a failed texture query still uses texture 0.
                        int textures = 1;
                        try { textures = Function.Call<int>(Hash.GET_NUMBER_OF_PED_PROP_TEXTURE_VARIATIONS, (Entity)ped, comp, drawable); }
                        catch { }
                        int texture = textures > 1 ? rng.Next(textures) : 0;
                        try
                        {
                            Function.Call(Hash.SET_PED_PROP_INDEX,
                                (Entity)ped, comp, drawable, texture, true);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Scene-resolution flee: up to 8 ambient peds within `radius` of the scene flee from a
        /// random point near it. Skips the player, cops and gang members.
        /// </summary>
        public static void DisperseCrowd(Vector3 scenePos, float radius = 30f)
        {
            if (!Enabled) return;
            // Vector3.Zero is treated as "no scene" and does nothing.
            if (scenePos == Vector3.Zero) return;
            try
            {
                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(scenePos, radius); } catch { }
                if (nearby == null) return;
                Ped player = LSL.player?.Character;
                int burstCount = 0;
                foreach (var ped in nearby)
                {
                    // At most 8 peds are sent fleeing per call. Skipped peds do not count toward
                    // the cap, so more than 8 peds may be examined.
                    if (burstCount >= 8) break;
                    if (ped == null) continue;
                    try
                    {
                        if (!ped.Exists()) continue;
                        bool isDead = false;
                        // A ped whose state cannot be read is skipped rather than tasked.
                        try { isDead = ped.IsDead; } catch { continue; }
                        if (isDead) continue;
                        if (ped == player) continue;
                        bool isPolice = false;
                        try { isPolice = LsFunctions.IsPolice(ped); } catch { continue; }
                        if (isPolice) continue;
                        var gang = PremiumNightlife.GetGangProfile(ped);
                        if (gang != null) continue;
                        // Speed falls between 1.5 and 3.0 as a move-rate override, and the flee
                        // time between 8000 and 11999 ms, so each bystander behaves a little
                        // differently.
                        float speed = 1.5f + (float)(rng.NextDouble() * 1.5f);
                        int fleeMs = 8000 + rng.Next(0, 4000);
                        // The flee point is offset by up to ±50 on X and Y, keeping the scene's
                        // height. Peds flee from a spot near the scene rather than from its exact
                        // centre.
                        var fleeTarget = new Vector3(
                            scenePos.X + (float)((rng.NextDouble() - 0.5) * 100),
                            scenePos.Y + (float)((rng.NextDouble() - 0.5) * 100),
                            scenePos.Z);
                        // Existence and death are checked again right before the tasks are issued,
                        // and the ped is skipped if either check fails or throws.
                        bool alive = false;
                        try { alive = ped.Exists() && !ped.IsDead; } catch { }
                        if (!alive) continue;
                        // Existing tasks are cleared first so the flee task replaces them instead
                        // of queueing behind them.
                        try { ped.Task.ClearAll(); } catch { }
                        try
                        {
                            Function.Call(Hash.TASK_SMART_FLEE_COORD,
                                (Entity)ped, fleeTarget.X, fleeTarget.Y, fleeTarget.Z,
                                100f, fleeMs, true, false);
                        }
                        catch { }
                        // The move-rate override is set after the flee task is issued.
                        try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, (Entity)ped, speed); } catch { }
                        burstCount++;
                    }
                    catch { }
                }
                try { OtbCrashTrail.Log("PedRealism.disperse", "n=" + burstCount + " r=" + radius); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PedRealism.disperse.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Curated ambient voice pools: gang-flavored or civilian-flavored.
        /// </summary>
        private static readonly string[] GangVoicePool = new[]
        {
            "S_M_Y_DEALER_01_BLACK_FULL_01",
            "G_M_Y_BALLAEAST_01_BLACK_FULL_01",
            "G_M_Y_BALLAORIG_01_BLACK_FULL_01",
            "G_M_Y_BALLASOUT_01_BLACK_FULL_01",
            "G_M_Y_FAMCA_01_BLACK_FULL_01",
            "G_M_Y_FAMDNF_01_BLACK_FULL_01",
            "G_M_Y_FAMFOR_01_BLACK_FULL_01",
            "S_M_Y_DEALER_01_WHITE_FULL_01",
            "A_M_Y_HIPSTER_01_WHITE_FULL_01",
            "A_M_Y_STBLA_01_BLACK_FULL_01",
            "A_M_Y_DOWNTOWN_01_BLACK_FULL_01",
            "A_M_Y_SOUCENT_01_BLACK_FULL_01",
            "A_M_Y_SOUCENT_03_BLACK_FULL_01",
            "A_M_Y_SOUCENT_04_BLACK_FULL_01",
        };

        private static readonly string[] CivilianVoicePool = new[]
        {
            "A_M_M_BEVHILLS_01_WHITE_FULL_01",
            "A_M_M_DOWNTOWN_01_WHITE_FULL_01",
            "A_M_M_EASTSA_02_WHITE_FULL_01",
            "A_M_Y_BUSINESS_03_WHITE_FULL_01",
            "A_F_M_BEVHILLS_01_WHITE_FULL_01",
            "A_F_M_DOWNTOWN_01_WHITE_FULL_01",
            "A_F_Y_BUSINESS_04_WHITE_FULL_01",
            "A_F_Y_HIPSTER_01_WHITE_FULL_01",
        };

        /// <summary>
        /// The gang pool is the default, so callers must pass false explicitly to get a civilian
        /// voice.
        /// </summary>
        public static void SetRandomAmbientVoice(Ped ped, bool gangFlavored = true)
        {
            if (!Enabled) return;
            if (ped == null) return;
            try
            {
                if (!ped.Exists() || ped.IsDead) return;
                var pool = gangFlavored ? GangVoicePool : CivilianVoicePool;
                string voice = pool[rng.Next(pool.Length)];
                try { Function.Call(Hash.SET_AMBIENT_VOICE_NAME, (Entity)ped, voice); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// All-in-one spawn polish for gang peds.
        /// Composes: RandomizeOutfit + voice + PostUpHere, with safety wraps around each verb.
        /// </summary>
        public static void PolishGangSpawn(Ped ped, bool postUp = true)
        {
            // Each composed verb does its own Enabled and existence checks. This wrapper only
            // guards against null and throws.
            if (ped == null) return;
            try
            {
                RandomizeOutfit(ped);
                SetRandomAmbientVoice(ped, gangFlavored: true);
                // postUp defaults to true. Pass false to polish a gang ped that will be given its
                // own task afterwards.
                if (postUp) PostUpHere(ped);
            }
            catch { }
        }

        /// <summary>
        /// All-in-one spawn polish for civilian peds.
        /// Composes: RandomizeOutfit + voice + no PostUp (peds should keep moving).
        /// </summary>
        public static void PolishCivilianSpawn(Ped ped)
        {
            if (ped == null) return;
            try
            {
                RandomizeOutfit(ped);
                SetRandomAmbientVoice(ped, gangFlavored: false);
            }
            catch { }
        }
    }
}
