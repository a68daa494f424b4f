using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace RaldaLia {
    /// <summary>
    /// Makes injured peds scream so the player can hear the hit, even
    /// when targeted.
    ///
    /// Scans peds within ~80m of the player every ~1s. For anyone hurt
    /// (hurt flag, ragdolled, on fire or low health), plays a
    /// random scream / pain-cry / choke vocalization via the Rage AI
    /// speech API. Voices are GTA's built-in ambient voice strings so
    /// each sounds like a real townsperson reacting to being shot.
    ///
    /// This is purely an audio cue — no damage, no AI changes
    /// (just the PLAY_PED_AMBIENT_SPEECH_NATIVE native).
    /// </summary>
    internal static class OtbScreamingInjured {
        public static bool Enabled = true;
        private const int SCAN_INTERVAL_MS = 1200;
        private const int EVENT_INTERVAL_MS = 5000; // per-ped, so same victim doesn't spam
        private const float SCAN_RADIUS = 80f;

        private static int lastScanAtMs = 0;
        private static readonly Random rng = new Random(Environment.TickCount + 313);
        private static readonly Dictionary<int, int> lastScreamAtByHandle = new Dictionary<int, int>();

        public static void Tick() {
            if (!Enabled) return;
            try {
                int now = Game.GameTime;
                // GameTime is in milliseconds, so scans run at most once per 1.2 s of game time.
                if (now - lastScanAtMs < SCAN_INTERVAL_MS) return;
                lastScanAtMs = now;
                Ped player = LSL.player?.Character;
                if (player == null) return;
                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(player, SCAN_RADIUS); }
                catch { return; }
                if (nearby == null) return;

                foreach (Ped p in nearby) {
                    if (p == null || !p.Exists()) continue;
                    if (p == player) continue;
                    if (p.IsDead) continue; // dead people don't scream
                    if (!IsHurt(p)) continue;
                    int key = p.Handle;
                    int last = 0;
                    lastScreamAtByHandle.TryGetValue(key, out last);
                    // With the default 0 for an unseen handle, a ped is only held back if GameTime
                    // is still under 5000.
                    if (now - last < EVENT_INTERVAL_MS) continue;
                    // The cooldown is stamped before playback, so a failed speech call still uses
                    // up this ped's 5 s window.
                    lastScreamAtByHandle[key] = now;

                    // Pick a vocalization
                    int roll = rng.Next(3);
                    bool female = IsFemalePed(p);
                    bool burning = IsOnFire(p);
                    string voice;
                    if (roll == 0) {
                        // Both branches give the same string, so sex has no effect on the choice.
                        voice = female ? "PAIN_DEATH" : "PAIN_DEATH"; // ambient voices all kind of "PAIN_DEATH"
                    } else if (roll == 1) {
                        voice = "CHOKING";
                    } else {
                        voice = burning ? "SCREAM_TERROR" : "GENERIC_INJURED";
                    }

                    try {
                        // SPEECH_PARAMS_FORCE_SHOUTED makes the voice loud.
                        Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, p,
                            voice, "SPEECH_PARAMS_FORCE_SHOUTED");
                    } catch {}
                }

                // Trim per-ped cooldown dict so it doesn't grow unbounded
                if (lastScreamAtByHandle.Count > 200) {
                    var stale = new List<int>();
                    foreach (var kv in lastScreamAtByHandle) if (now - kv.Value > 30000) stale.Add(kv.Key);
                    foreach (int k in stale) lastScreamAtByHandle.Remove(k);
                }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("ScreamingInjured.tick.fail", ex.Message); } catch {}
            }
        }

        private static bool IsHurt(Ped p) {
            try {
                // 1) Ped is flagged as hurt
                if (Function.Call<bool>(Hash.IS_PED_HURT, p)) return true;
                // 2) Knocked over or burning
                if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, p)) return true;
                if (Function.Call<bool>(Hash.IS_ENTITY_ON_FIRE, p)) return true;
                int hp = p.Health;
                int max = p.MaxHealth;
                // Integer math: with MaxHealth 200 the threshold is 80, so health 79 counts as
                // hurt.
                if (max > 0 && hp < max * 40 / 100) return true;
            } catch {}
            return false;
        }

        private static bool IsOnFire(Ped p) {
            try { return Function.Call<bool>(Hash.IS_ENTITY_ON_FIRE, p); } catch { return false; }
        }
        private static bool IsFemalePed(Ped p) {
            try {
                // Quick check using model name fragment
                string m = "";
                try { m = p.Model.ToString().ToLowerInvariant(); } catch {}
                // Any model name without these fragments counts as not female, including when
                // ToString fails and m stays "".
                return m.Contains("_f_") || m.Contains("hooker") || m.Contains("stripper");
            } catch { return false; }
        }
    }
}
