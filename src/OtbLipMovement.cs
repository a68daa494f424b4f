using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia;
using RaldaLia.Compat;
using UI = RaldaLia.UI;

namespace RaldaLia
{
    // OTB-121 - Dialogue lip movement + gestures for NPCs/player.
    // Call NotifyNpcSpeaking(handle, durationMs) when an NPC starts talking.
    // Call Tick() from the main tick; it throttles itself to one scan per
    //   SCAN_INTERVAL_MS to keep the faces moving while the window is open.
    internal static class OtbLipMovement
    {
        /// <summary>
        /// Master switch checked at the top of every public entry point; turning it off stops new
        /// windows and scans but leaves existing entries in place until Wipe.
        /// </summary>
        public static bool Enabled = true;

        // Per-entity: handle -> tick count when "speaking" window expires.
        private static readonly Dictionary<int, int> talkingUntil = new Dictionary<int, int>();
        /// <summary>
        /// Guards only talkingUntil; the gesture schedule and player window are touched without it,
        /// so they must stay on the scripting thread.
        /// </summary>
        private static readonly object talkingUntilLock = new object();

        /// <summary>
        /// Compared with wrap-safe subtraction; starts one interval back so the first Tick after
        /// start scans at once, whatever the sign of TickCount.
        /// </summary>
        private static int lastScanAtMs = Environment.TickCount - SCAN_INTERVAL_MS;
        private const int SCAN_INTERVAL_MS = 200;

        // Player's own lip sync window (separate so we can ALSO drive player's
        // mouth even if the player isn't in NPC dictionary).
        private static int playerTalkingUntilMs = 0;

        // Cached gesture RNG - no thread concerns since all calls happen on
        // the scripting thread.
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Handle to the TickCount at which the next gesture may fire; entries are dropped when a
        /// speaking window expires or on Wipe.
        /// </summary>
        private static readonly Dictionary<int, int> _nextGestureAtMs = new Dictionary<int, int>();

        // Gestures: each tick may trigger one. We use short-name dicts that
        // GTA V ships with for the standing casual set. These are simple
        // one-handed/two-handed reactions, not full body lock.
        private static readonly string[] MaleGestureClips = new[]
        {
            "gesture_hand_left", "gesture_hand_right", "gesture_both_hands",
            "gesture_point", "gesture_you", "gesture_why",
            "gesture_what_hard", "gesture_shrug_hard", "gesture_displeased",
            "gesture_no_way", "gesture_me", "gesture_easy_now"
        };
        /// <summary>
        /// Shorter than the male pool, so a clip added to one list is not automatically available
        /// to the other.
        /// </summary>
        private static readonly string[] FemaleGestureClips = new[]
        {
            "gesture_hand_left", "gesture_hand_right", "gesture_both_hands",
            "gesture_point", "gesture_you", "gesture_why",
            "gesture_what_hard", "gesture_shrug_hard", "gesture_displeased",
            "gesture_me"
        };

        /// <summary>
        /// Call this when an NPC begins delivering dialogue. Registers a
        /// lip-sync window of the given duration, at least 800 ms.
        /// </summary>
        public static void NotifyNpcSpeaking(int pedHandle, int durationMs)
        {
            if (!Enabled) return;
            try
            {
                // Handle 0 never names an entity, so registering it would only leave a dead entry
                // to expire.
                if (pedHandle == 0) return;
                // A 0 or negative duration still gets 800 ms, e.g. durationMs 300 expires 800 ms
                // from now; a repeat call replaces the old expiry rather than extending it.
                int expiresAt = Environment.TickCount + Math.Max(800, durationMs);
                lock (talkingUntilLock)
                {
                    talkingUntil[pedHandle] = expiresAt;
                }
            }
            catch { }
        }

        /// <summary>
        /// Call this when the player speaks. Registers a lip-sync window of
        /// the given duration, at least 800 ms.
        /// </summary>
        public static void NotifyPlayerSpeaking(int durationMs)
        {
            if (!Enabled) return;
            try
            {
                // Only one player window exists, so a new call overwrites rather than adds; 0 is
                // kept as "never set" by Wipe.
                playerTalkingUntilMs = Environment.TickCount + Math.Max(800, durationMs);
            }
            catch { }
        }

        /// <summary>
        /// Called every script tick. Drives lip sync + idle-gesture pickup
        /// for any ped currently registered as speaking. Cheap when no
        /// one is talking.
        /// </summary>
        public static void Tick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Subtraction instead of comparing raw values keeps the throttle correct when
                // Environment.TickCount wraps past int.MaxValue to negative.
                if (now - lastScanAtMs < SCAN_INTERVAL_MS) return;
                lastScanAtMs = now;

                List<int> toRemove = new List<int>();
                List<KeyValuePair<int, int>> snapshot;
                lock (talkingUntilLock)
                {
                    // Copied under the lock so the loop can call game natives without holding it
                    // and without the dictionary changing mid-enumeration.
                    snapshot = new List<KeyValuePair<int, int>>(talkingUntil);
                }

                foreach (var kv in snapshot)
                {
                    // Wrap-safe expiry check: positive once now has passed the stored expiry, even
                    // across the TickCount sign flip.
                    if (now - kv.Value > 0)
                    {
                        toRemove.Add(kv.Key);
                        // Stop the lipsync anim cleanly.
                        try
                        {
                            Entity e = Entity.FromHandle(kv.Key);
                            if (e is Ped p) StopLipsyncAnim(p);
                        }
                        catch { }
                        // Gesture schedule is cleared even if the handle no longer resolves to a
                        // ped, so stale handles cannot keep entries alive.
                        ClearGestureState(kv.Key);
                        continue;
                    }

                    try
                    {
                        // Handles still inside their window are re-resolved each scan; a despawned
                        // ped simply does nothing until the window expires and it is removed.
                        Entity entity = Entity.FromHandle(kv.Key);
                        if (entity is Ped p)
                        {
                            MaintainLipsync(p);
                            MaintainGesture(p, now);
                        }
                    }
                    catch { }
                }

                lock (talkingUntilLock)
                {
                    // Removal happens after the scan, so a NotifyNpcSpeaking call arriving in
                    // between for a removed handle is dropped here too.
                    foreach (int h in toRemove) talkingUntil.Remove(h);
                }

                // Player lip-sync while their window is still open.
                if (playerTalkingUntilMs != 0 && now - playerTalkingUntilMs <= 0)
                {
                    Ped player = LSL.player?.Character;
                    if (player != null) MaintainLipsync(player);
                }
            }
            catch { }
        }

        /// <summary>Wipe tracking state - call when the city is being torn
        /// down so we don't keep scripting mouth anims on stale handles.</summary>
        public static void Wipe()
        {
            try
            {
                lock (talkingUntilLock) { talkingUntil.Clear(); }
                playerTalkingUntilMs = 0;
                _nextGestureAtMs.Clear();
            }
            catch { }
        }

        // ============================================================
        // Lipsync driver
        // Plays "mic_chatter" from mp_facial as a facial anim on each scan;
        // if the clip doesn't exist the call is a silent no-op.
        // ============================================================
        private static void MaintainLipsync(Ped p)
        {
            try
            {
                // Re-issued every 200 ms scan rather than once, so the mouth keeps moving for the
                // whole window.
                Function.Call(Hash.PLAY_FACIAL_ANIM, p, "mic_chatter", "mp_facial");
            }
            catch { }
        }

        private static void StopLipsyncAnim(Ped p)
        {
            try
            {
                // Defaults to male if reading the gender throws, choosing the male facial
                // dictionary.
                bool male = true;
                try { male = (p.Gender == GTA.Gender.Male); } catch { }

                Function.Call(Hash.PLAY_FACIAL_ANIM, p,
                    "mood_normal_1",
                    male
                        ? "facials@gen_male@variations@normal"
                        : "facials@gen_female@variations@normal");
            }
            catch { }

            // Belt + braces: follow up with a second facial reset call.
            try { Function.Call((Hash)0xB8BEC0CA6F0EDB0F, p); } catch { }
        }

        // ============================================================
        // Gesture driver
        // Picks one random gesture every 2.2-3.8s for talking peds, playing
        // it as a transient animation. The timer is refreshed each round
        // whether or not a gesture is actually played.
        // ============================================================
        private static void MaintainGesture(Ped p, int now)
        {
            try
            {
                int handle = p.Handle;
                int nextAt;
                // No entry means the ped gestures on its first scan; otherwise wait until the
                // stored time passes, compared wrap-safely.
                if (_nextGestureAtMs.TryGetValue(handle, out nextAt) && now - nextAt < 0) return;

                // Schedule the next gesture 2.2-3.8s out regardless of
                // whether we actually play one this round.
                _nextGestureAtMs[handle] = now + 2200 + _rng.Next(1600);

                // No gesture mid-vehicle, mid-ragdoll, or mid-anim-transition.
                try
                {
                    // If these checks throw, the gesture still goes ahead rather than being
                    // skipped.
                    if (p.IsInVehicle() || p.IsRagdoll || p.IsDead || p.IsGettingUp)
                        return;
                }
                catch { }

                bool male = true;
                try { male = (p.Gender == GTA.Gender.Male); } catch { }

                string dictShort = male ? "gestures@m@standing@casual" : "gestures@f@standing@casual";
                string[] clipPool = male ? MaleGestureClips : FemaleGestureClips;
                string clipPick = clipPool[_rng.Next(clipPool.Length)];

                Function.Call(Hash.REQUEST_ANIM_DICT, dictShort);
                // The first request usually is not loaded yet; that round is skipped and the timer
                // already pushed 2.2-3.8 s out, so the first gesture can be delayed.
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dictShort)) return;

                // Flag 48 with duration -1 plays the clip once as an upper-body secondary task so
                // the ped keeps walking or standing while gesturing.
                Function.Call(Hash.TASK_PLAY_ANIM, p, dictShort, clipPick,
                    8f, -8.0f, -1, 48, 0.0f, false, false, false);
            }
            catch { }
        }

        private static void ClearGestureState(int handle)
        {
            try { _nextGestureAtMs.Remove(handle); }
            catch { }
        }
    }
}
