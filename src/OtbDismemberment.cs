using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia {
    /// <summary>
    /// Kill FX for peds the player drops with a shotgun, sniper or high-caliber weapon:
    ///   - Grounded impact: ragdoll plus a directional push away from the player.
    ///   - Blood burst on the head bone.
    ///   - Headshot: two wound props on the head and a second ragdoll pass.
    /// Throttled scan via Tick().
    /// </summary>
    internal static class OtbDismemberment {
        /// <summary>
        /// Checked at the top of each Tick, so turning this off stops new kill effects but keeps
        /// the processed-handle set as it is.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// At 250 ms, the nearby-ped scan and the native weapon checks run at most about four times
        /// a second instead of every frame.
        /// </summary>
        private const int SCAN_INTERVAL_MS = 250;
        /// <summary>
        /// Starts at zero, so the first Tick scans right away because the game time is already past
        /// the interval.
        /// </summary>
        private static int lastScanAtMs = 0;

        // Track peds we already processed so we don't re-fire every scan
        private static readonly HashSet<int> processedHandles = new HashSet<int>();

        /// <summary>
        /// The fixed offset only moves the seed away from that of another Random built in the same
        /// tick; the notify roll needs nothing stronger.
        /// </summary>
        private static readonly Random rng = new Random(Environment.TickCount + 47);

        private static readonly HashSet<uint> SHOTGUN_HASHES = new HashSet<uint>() {
            487013001u, 2017895192u, 3800352039u, 2640438543u, 984333226u, 4019527611u, 1432025498u
        };
        private static readonly HashSet<uint> SNIPER_HASHES = new HashSet<uint>() {
            100416529u, 205991906u, 177293209u, 3342088282u, 1785463520u
        };
        private static readonly HashSet<uint> HIGH_CAL_HASHES = new HashSet<uint>() {
            2828843422u, 3415619887u, 3249783761u, 3249783761u, 164662575u
        };

        /// <summary>
        /// Used both to classify a headshot from the last damaged bone and as the attach bone for
        /// the wound props.
        /// </summary>
        private const int BONE_HEAD     = 31086; // SKEL_HEAD
        private const int BONE_NECK     = 39317; // IK_Neck
        private const int BONE_R_HAND   = 57005; // MH_R_Hand
        /// <summary>
        /// Same value as BONE_R_HAND, so the two names refer to one bone.
        /// </summary>
        private const int BONE_R_FOREARM= 57005; // alias
        private const int BONE_R_THIGH  = 58271; // MH_R_Thigh

        public static void Tick() {
            if (!Enabled) return;
            try {
                int now = Game.GameTime;
                // Subtraction keeps the throttle right even when game time grows past int range
                // and wraps, because the difference is taken in the same wrapping arithmetic.
                if (now - lastScanAtMs < SCAN_INTERVAL_MS) return;
                lastScanAtMs = now;

                Ped player = LSL.player?.Character;
                if (player == null) return;

                // Cleanup memory: drop old handles if huge
                if (processedHandles.Count > 250) processedHandles.Clear();

                // A failing nearby-ped query leaves this null, and the scan then ends for this
                // tick instead of throwing.
                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(player, 50f); } catch { }
                if (nearby == null) return;

                foreach (Ped p in nearby) {
                    if (p == null || !p.Exists()) continue;
                    if (p == player) continue;
                    int handle = p.Handle;
                    // A ped only gets marked after the effects run without an exception, so a ped
                    // that fails partway through is tried again on the next scan.
                    if (processedHandles.Contains(handle)) continue;
                    // Dead peds go straight to the weapon check. Living ones need player damage
                    // first, and the Health = -1 below then kills them.
                    if (!p.IsDead) {
                        // Still alive: only handle peds the player has damaged
                        if (!WasFatallyDamagedByPlayer(p)) continue;
                    }
                    // Determine weapon category by which weapon class damaged the ped
                    bool damagedShotgun = false;
                    bool damagedSniper = false;
                    // Holds the matched hash only; category flags drive all later behaviour.
                    uint playerWeapon = 0u;
                    bool damagedHighCal = false;

                    // The order of checks picks one category: shotgun wins over sniper, sniper
                    // wins over high-cal. The damage is not tied to the player here, only to the
                    // weapon.
                    foreach (uint sh in SHOTGUN_HASHES) if (Function.Call<bool>(Hash.HAS_PED_BEEN_DAMAGED_BY_WEAPON, p, sh, 0)) { damagedShotgun = true; playerWeapon = sh; break; }
                    if (!damagedShotgun) foreach (uint sn in SNIPER_HASHES) if (Function.Call<bool>(Hash.HAS_PED_BEEN_DAMAGED_BY_WEAPON, p, sn, 0)) { damagedSniper = true; playerWeapon = sn; break; }
                    if (!damagedShotgun && !damagedSniper) foreach (uint hc in HIGH_CAL_HASHES) if (Function.Call<bool>(Hash.HAS_PED_BEEN_DAMAGED_BY_WEAPON, p, hc, 0)) { damagedHighCal = true; playerWeapon = hc; break; }
                    // Peds hit by none of the listed weapons are skipped but not marked, so they
                    // are checked again if they later take such damage.
                    if (!damagedShotgun && !damagedSniper && !damagedHighCal) continue;

                    bool wasLethal = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_KILLED_BY_ENTITY, p, player) ||
                                     Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, p, player, true);
                    // If the bone cannot be read, this falls back to whether the player killed or
                    // damaged the ped, so a failed bone read can still count as a headshot.
                    bool headshot = wasLethal;
                    try {
                        OutputArgument oa = new OutputArgument();
                        int lastBone = 0;
                        if (Function.Call<bool>(Hash.GET_PED_LAST_DAMAGE_BONE, p, oa)) {
                            lastBone = oa.GetResult<int>();
                            headshot = (lastBone == BONE_HEAD || lastBone == (int)BONE_HEAD);
                        }
                    } catch { }

                    // 1) Grounded impact
                    try {
                        Vector3 pos = p.Position;
                        // Runs before the push so the ragdoll and force act on a corpse and the
                        // ped cannot get up and recover.
                        if (!p.IsDead) p.Health = -1; // force the "corpse" state visual fall
                        // Hit-reaction physics tuned per weapon class.
                        ApplyGroundedImpact(p, player, damagedShotgun, damagedSniper, damagedHighCal);

                        // 2) Blood burst on the head bone
                        try {
                            // The request is issued again every time. The burst only plays once
                            // the asset reports loaded, so the first kill may get no blood.
                            try { Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, "core"); } catch { }
                            bool assetLoaded = false;
                            try { assetLoaded = Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "core"); } catch { }
                            if (assetLoaded) {
                                try { Function.Call(Hash.USE_PARTICLE_FX_ASSET, "core"); } catch { }
                                int headBone = -1;
                                try { headBone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, p, 12409); } catch { }
                                // A bone index of 0 or below is treated as missing, so no particle
                                // is started.
                                if (headBone > 0) {
                                    Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_ON_PED_BONE,
                                        "blood_xlrg", p, 0.0f, 0.0f, 0.0f, 0f, 0f, 0f, headBone, 1.0f, false, false, false);
                                }
                            }
                        } catch { }

                        // 3) Headshot wound props
                        if (headshot && (damagedSniper || damagedShotgun)) {
                            AttachGoreWound(p, false);
                            AttachGoreWound(p, true);
                            // There is roughly a 1 in 4 chance of the toast, so it does not fire
                            // on every headshot.
                            if (rng.Next(100) < 25) UI.Notify("~r~HEADSHOT~s~ — clean as it gets");
                            ApplyHeadshotSettle(p);
                        }
                        // A ped is marked only after all effects have been applied. The set is
                        // cleared once it goes over 250 entries, so an old corpse can be handled
                        // again after that.
                        processedHandles.Add(handle);
                    } catch (Exception fxEx) { try { OtbCrashTrail.Log("Dismember.fx.fail", fxEx.Message); } catch { } }
                }
            } catch (Exception ex) { try { OtbCrashTrail.Log("Dismember.tick.fail", ex.Message); } catch { } }
        }

        // ============================================================
        // APPLY GROUNDED IMPACT
        //
        // Step 1: SET_PED_TO_RAGDOLL so the body goes limp.
        // Step 2: APPLY_FORCE_TO_ENTITY with force type 1 + bone 0 (whole body),
        //         pushing horizontally away from the player with a small upward component.
        //         Force magnitude scales with the weapon class.
        // ============================================================
        private static void ApplyGroundedImpact(Ped p, Ped player, bool damagedShotgun, bool damagedSniper, bool damagedHighCal) {
            try {
                if (p == null || player == null) return;
                Vector3 dir = p.Position - player.Position;
                // Only the X and Y distance is used, so height differences do not weaken the push.
                // Example: dir (3,4,10) gives hlen 5 and hdir (0.6,0.8,0).
                float hlen = (float)Math.Sqrt(dir.X*dir.X + dir.Y*dir.Y);
                // When the ped stands within 5 cm of the player horizontally, the direction is
                // undefined, so the push falls back to world +Y.
                Vector3 hdir = hlen > 0.05f ? new Vector3(dir.X / hlen, dir.Y / hlen, 0f) : new Vector3(0f, 1f, 0f); // horizontal only

                // PER-WEAPON FORCE TUNING.
                // Sniper strongest, then shotgun, then high-cal, otherwise mild.
                float horzBase  = damagedSniper ? 3.2f : damagedShotgun ? 2.4f : damagedHighCal ? 1.8f : 1.2f;
                // Example: a sniper kill at direction (0.6,0.8) applies (1.92, 2.56, 0.08).
                float upwardBase = damagedSniper ? 0.08f : 0.04f;

                // === (a) Ragdoll the ped ===
                try { Function.Call(Hash.SET_PED_TO_RAGDOLL, p, 1200, 1800, 0, true, true, false); } catch { }

                // === (b) Push: force type 1 + whole body. ===
                try {
                    Function.Call(Hash.APPLY_FORCE_TO_ENTITY,
                        (Entity)p,
                        1,          // force type: rigid body impulse
                        hdir.X * horzBase, hdir.Y * horzBase, upwardBase,
                        0f, 0f, 0f,
                        0,          // whole body
                        false, true, true, false, true);
                } catch { }
            } catch (Exception e) { try { OtbCrashTrail.Log("Dismember.impact.fail", e.Message); } catch { } }
        }

        // HEADSHOT SETTLE.
        // Second, longer ragdoll pass after a headshot.
        private static void ApplyHeadshotSettle(Ped p) {
            try {
                if (p == null) return;
                // Runs after ApplyGroundedImpact's 1200–1800 ms ragdoll and overrides it with a
                // longer one, so the headshot body stays limp longer.
                Function.Call(Hash.SET_PED_TO_RAGDOLL, p, 1600, 2200, 0, true, true, false);
            } catch { }
        }

        /// <summary>
        /// In spite of the name, this checks any damage by the player, not only fatal damage.
        /// </summary>
        private static bool WasFatallyDamagedByPlayer(Ped p) {
            try {
                Ped player = LSL.player?.Character;
                if (player == null) return false;
                return Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, p, player, true);
            } catch { return false; }
        }

        private static void AttachGoreWound(Ped p, bool isExit) {
            try {
                // Same small prop for entry and exit wound.
                string modelName = isExit ? "prop_byrdfthr_s_01" : "prop_byrdfthr_s_01";
                Model m = new Model(modelName);
                try { m.Request(500); } catch { }
                // Waits up to 500 ms for the model; if it is still not loaded, no wound prop is
                // made for this call.
                if (!m.IsLoaded) return;
                Prop wound = World.CreateProp(m, p.Position, false, false);
                if (wound == null || !wound.Exists()) return;

                // Attach to the head bone, offset to the entry or exit side.
                int headBone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, p, BONE_HEAD);
                float xOff = 0.0f;
                // Entry and exit props sit 0.16 m apart on the bone's Y axis.
                float yOff = isExit ? -0.08f : 0.08f; // nudge along the neck axis
                float zOff = 0.0f;

                // Collision is turned off so the attached prop cannot push against the ragdoll it
                // hangs on.
                try { wound.IsCollisionEnabled = false; wound.IsRecordingCollisions = false; } catch { }
                try {
                    Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY,
                        (Entity)wound, (Entity)p, headBone,
                        xOff, yOff, zOff, 0f, 0f, 0f,
                        false, false, false, false, 2, true);
                } catch { }
                // Hands the prop back to the game's cleanup so wound props do not pile up over
                // many kills.
                try { wound.MarkAsNoLongerNeeded(); } catch { }
            } catch { }
        }
    }
}
