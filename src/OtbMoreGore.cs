/*
 * Every 500 ms of game time, peds within 60 m that the player has damaged since the last scan are
 * entered into a per-handle bleed state map, and each tracked ped then loses health, sprays blood,
 * moans and ragdolls once at low health. A ped leaves the map when it dies, no longer exists, or
 * goes 60 s without a new hit. The map is capped by a coarse sweep once it holds 100 or more
 * entries. Player self-heal is a separate path: an action call starts a medic scenario and a chain
 * of delayed ticks on OtbMainThread restores health in small steps.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia {
    /// <summary>
    /// More Gore — bleeds on peds the player damages, ragdolls near death,
    /// persistent blood pool prop.
    ///
    ///   - Per-handle BleedState dict tracking
    ///   - Steady HP loss while bleeding, scaling with hit count
    ///   - Blood PTFX at ped bone every 1.5s
    ///   - Moan when health drops low
    ///   - Ragdoll near death (one-shot)
    ///   - Blood pool prop spawned on ped position
    ///   - Player self-heal with a cooldown
    /// </summary>
    internal static partial class OtbMoreGore {
        public static bool Enabled = true;
        public static Keys HealKey = Keys.R;

        /// <summary>
        /// Mutable per-ped record. HitCount drives the HP drain, LastBleedTickMs holds the time of
        /// the most recent hit and drives expiry, and the Last*AtMs stamps throttle effects and
        /// speech independently.
        /// </summary>
        private sealed class BleedState {
            public int HitCount;
            public int LastDamageBone;
            public uint LastWeaponHash;
            public int FirstBleedAtMs;
            public int LastBleedTickMs;
            public int LastMoanAtMs;
            public int LastBloodFxAtMs;
            public bool RagdolledOnce;
            public int BloodPoolHandle;
        }

        private static readonly Dictionary<int, BleedState> bleedByHandle = new Dictionary<int, BleedState>();
        private static int lastScanAtMs = 0;
        private const int SCAN_INTERVAL_MS = 500;
        private const int BLEED_TIMEOUT_MS = 60000;
        private const int MOAN_INTERVAL_MS = 4500;
        private const int BLOOD_FX_INTERVAL_MS = 1500;

        private static readonly Random rng = new Random(Environment.TickCount + 113);
        private static bool s_ptfxAssetRequested = false;

        /// <summary>
        /// Uses Game.GameTime, so the scan interval counts game time. Scan and registration happen
        /// before the bleed pulse, so a ped hit this scan already loses HP on the same tick.
        /// </summary>
        public static void Tick() {
            if (!Enabled) return;
            try {
                int now = Game.GameTime;
                if (now - lastScanAtMs < SCAN_INTERVAL_MS) return;
                lastScanAtMs = now;

                Ped player = LSL.player?.Character;
                if (player == null) return;

                // Walk nearby peds and pick up the ones the player has
                // damaged since the last scan.
                Ped[] nearby = null;
                // A throwing lookup leaves nearby null. The scan is then skipped, but existing
                // bleeds still pulse below.
                try { nearby = World.GetNearbyPeds(player, 60f); } catch { }
                if (nearby != null) {
                    foreach (Ped p in nearby) ProcessPed(p, now);
                }

                // Pulse existing blood states: HP loss, fx, moan triggers,
                // bleed-out timeout.
                TickActiveBleeds(now);
                TickPlayerHeal(now);
                GCBleedStates(now);
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("MoreGore.tick.fail", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Each damaged ped counts one hit per scan, no matter how many times it was hit since the
        /// previous scan, because the damage flag is a yes/no that is cleared at the end.
        /// </summary>
        private static void ProcessPed(Ped p, int now) {
            try {
                if (p == null || !p.Exists()) return;
                if (p.IsDead) return;
                int handle = p.Handle;
                Ped player = LSL.player?.Character;
                if (player == null) return;

                // Only bleed if the player has damaged this ped. The last
                // damage entity is cleared afterwards so each new hit is
                // picked up once.
                bool damagedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, p, player, true);
                if (!damagedByPlayer) return;

                int damageBone = 0;
                try {
                    var outArg = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_PED_LAST_DAMAGE_BONE, p, outArg)) damageBone = outArg.GetResult<int>();
                } catch { }

                uint weapon = 0;
                try {
                    var outArg = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_PED_LAST_WEAPON_IMPACT_COORD, p, outArg)) { }
                } catch { }

                BleedState st;
                // The first hit creates the record with both stamps at now. Later hits only bump
                // the counter and restamp, so the 60 s expiry always counts from the latest hit.
                if (!bleedByHandle.TryGetValue(handle, out st)) {
                    st = new BleedState { HitCount = 0, FirstBleedAtMs = now, LastBleedTickMs = now };
                    bleedByHandle[handle] = st;
                }
                st.HitCount++;
                st.LastDamageBone = damageBone;
                st.LastWeaponHash = weapon;
                st.LastBleedTickMs = now;
                // Immediate blood burst at the hit bone, separate from the throttled periodic
                // burst in TickActiveBleeds.
                SpawnBleedFx(p, damageBone);

                try { Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, p); } catch { }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("MoreGore.processPed.fail", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Removals are collected into a list and applied after the loop, because a Dictionary
        /// cannot be modified while it is being enumerated.
        /// </summary>
        private static void TickActiveBleeds(int now) {
            var purge = new List<int>();
            foreach (var kv in bleedByHandle) {
                int handle = kv.Key;
                BleedState st = kv.Value;
                Ped p = null;
                try { var ent = Entity.FromHandle(handle); p = ent as Ped; } catch { }
                if (p == null || !p.Exists() || p.IsDead) { purge.Add(handle); continue; }
                // LastBleedTickMs is only refreshed by a new hit, so a ped stops bleeding 60 s
                // after the player's last hit on it.
                if (now - st.LastBleedTickMs > BLEED_TIMEOUT_MS) { purge.Add(handle); continue; }

                // HP loss per scan: 1 HP plus up to 5 more with hit count.
                try {
                    // Integer division: 1 hit drains 1 HP per scan, 4 hits drain 3, and 10 or more
                    // hits hit the cap of 6. At 500 ms scans that is 2 to 12 HP per second.
                    int hpLoss = 1 + Math.Min(5, st.HitCount / 2);
                    int hp = Math.Max(0, p.Health - hpLoss);
                    p.Health = hp;
                } catch { }

                // Blood PTFX every BLOOD_FX_INTERVAL_MS.
                if (now - st.LastBloodFxAtMs > BLOOD_FX_INTERVAL_MS) {
                    st.LastBloodFxAtMs = now;
                    SpawnBleedFx(p, st.LastDamageBone);
                }

                // Moan trigger below 60% HP.
                if (now - st.LastMoanAtMs > MOAN_INTERVAL_MS && p.Health < p.MaxHealth * 60 / 100) {
                    st.LastMoanAtMs = now;
                    try {
                        string ctx = (p.Health < p.MaxHealth * 30 / 100) ? "GENERIC_DEATH" : "GENERIC_INJURED";
                        Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, p, ctx, "SPEECH_PARAMS_FORCE_SHOUTED");
                    } catch { }
                }

                // Ragdoll one-shot when HP < 30%.
                if (!st.RagdolledOnce && p.Health < p.MaxHealth * 30 / 100) {
                    st.RagdolledOnce = true;
                    try {
                        Function.Call(Hash.SET_PED_TO_RAGDOLL, p, 4000, 6000, 0, true, true, false);
                    } catch { }
                    if (st.BloodPoolHandle == 0) {
                        st.BloodPoolHandle = SpawnBloodPool(p);
                    }
                }
            }

            foreach (int h in purge) {
                bleedByHandle.Remove(h);
            }
        }

        /// <summary>
        /// The asset request is sent only once per session, since the flag is set even if the call
        /// throws. Until the asset reports loaded, every call returns without an effect.
        /// </summary>
        private static void SpawnBleedFx(Ped p, int bone) {
            try {
                if (p == null || !p.Exists()) return;
                if (!s_ptfxAssetRequested) {
                    try { Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, "core"); } catch { }
                    s_ptfxAssetRequested = true;
                }
                bool loaded = false;
                try { loaded = Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "core"); } catch { }
                if (!loaded) return;

                // Selects the asset for the next non-looped particle start, so it is repeated
                // before each effect.
                try { Function.Call(Hash.USE_PARTICLE_FX_ASSET, "core"); } catch { }

                string fxName = "blood_med";
                // Bones 31086 and 12409 get the extra-large effect and 14201 and 57005 get medium.
                // Any other value, including 0 when the last damage bone was unknown, gets large.
                if (bone == 31086 || bone == 12409) fxName = "blood_xlrg"; // head
                else if (bone == 14201 || bone == 57005) fxName = "blood_med";
                else fxName = "blood_lrg";

                try {
                    int bone2 = 0;
                    try { bone2 = Function.Call<int>(Hash.GET_PED_BONE_INDEX, p, bone); } catch { bone2 = -1; }
                    // An index of 0 or less, or -1 when the lookup throws, falls back to a burst
                    // at world coordinates 0.8 m above the ped's position.
                    if (bone2 > 0) {
                        Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_ON_PED_BONE, fxName,
                            p, 0f, 0f, 0f, 0f, 0f, 0f, bone2, 1.0f, false, false, false);
                    } else {
                        Vector3 pos = p.Position;
                        Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD, fxName,
                            pos.X, pos.Y, pos.Z + 0.8f, 0f, 0f, 0f, 1.0f, false, false, false);
                    }
                } catch { }
            } catch { }
        }

        /// <summary>
        /// Returns the prop handle, or 0 on any failure. Each Request(300) waits up to 300 ms on
        /// the script thread, so a miss on both models can stall the tick for up to 600 ms.
        /// </summary>
        private static int SpawnBloodPool(Ped p) {
            try {
                Vector3 pos = p.Position;
                Model m = new Model("prop_ld_test_01");
                try { m.Request(300); } catch { }
                if (!m.IsLoaded) {
                    m = new Model("ng_proc_food_chips01a");
                    try { m.Request(300); } catch { }
                }
                if (!m.IsLoaded) return 0;
                // Dropped 0.95 m below the ped's position. Collision is off so the prop does not
                // block the ragdolling body.
                Prop prop = World.CreateProp(m, new Vector3(pos.X, pos.Y, pos.Z - 0.95f), false, false);
                if (prop == null) return 0;
                // The engine may clean up the prop once it is marked no longer needed, so the
                // stored handle is only used as a non-zero marker.
                try { prop.IsCollisionEnabled = false; prop.MarkAsNoLongerNeeded(); } catch { }
                return prop.Handle;
            } catch { return 0; }
        }

        /// <summary>
        /// Runs only once the map reaches 100 entries, and removes records idle for over 120 s,
        /// twice the bleed timeout.
        /// </summary>
        private static void GCBleedStates(int now) {
            if (bleedByHandle.Count < 100) return;
            var purge = new List<int>();
            foreach (var kv in bleedByHandle) {
                if (now - kv.Value.LastBleedTickMs > BLEED_TIMEOUT_MS * 2) purge.Add(kv.Key);
            }
            foreach (int h in purge) bleedByHandle.Remove(h);
        }

        // ----- Player self-heal -----
        private static int lastHealKeyAtMs = 0;
        /// <summary>
        /// Set only when a heal actually starts. Because it starts at 0, no heal can start until
        /// game time passes 90 s.
        /// </summary>
        private static int lastHealAtMs = 0;
        private const int HEAL_COOLDOWN_MS = 90000; // 90s

        /// <summary>
        /// Self-heal pose + restore mechanic. A 90s cooldown gates the
        /// action so spamming can't trivialize it.
        /// </summary>
        public static void RequestSelfHealFromAction() {
            try {
                int now = Game.GameTime;
                // Each check fails silently. The stamp is only written once the player is on foot,
                // out of combat, and more than 5 HP below max.
                if (now - lastHealAtMs < HEAL_COOLDOWN_MS) return;
                Ped player = LSL.player?.Character;
                if (player == null) return;
                if (player.IsInVehicle()) return;
                if (player.IsInCombat) return;
                if (player.Health >= player.MaxHealth - 5) return;

                lastHealAtMs = now;

                try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player, "CODE_HUMAN_MEDIC_TEND_TO_DEAD", 0, true); } catch { }
                // Ramp HP back so it doesn't snap.
                ScheduleHealTick(15);
                UI.Notify("~g~Bandaging up~s~ — +30 HP over 3s");
            } catch { }
        }

        /// <summary>
        /// Each scheduled step schedules the next one, so only one step is pending at a time. The
        /// final step clears the player's tasks to end the medic scenario. If the player ped is
        /// missing, the chain stops without clearing tasks.
        /// </summary>
        private static void ScheduleHealTick(int remainingTicks) {
            if (remainingTicks <= 0) return;
            OtbMainThread.ScheduleIn(200, () => {
                try {
                    Ped p = LSL.player?.Character;
                    if (p == null || !p.Exists()) return;
                    // Clamped at MaxHealth, so a heal that starts near full health wastes the rest
                    // of its steps.
                    p.Health = Math.Min(p.MaxHealth, p.Health + 2);
                    if (remainingTicks > 1) ScheduleHealTick(remainingTicks - 1);
                    else { try { Function.Call(Hash.CLEAR_PED_TASKS, p); } catch { } }
                } catch { }
            });
        }
    }
}
