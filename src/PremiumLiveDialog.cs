/*
 * Part of a static partial class that runs live spoken dialog with game peds. This part holds the
 * model and endpoint settings and the help text shown when no key works. It also holds
 * speech-capture and TTS state, tuning limits, main-thread marshalling helpers, a camera raycast
 * that records what the player is looking at, and a ride queue that turns peds into allied
 * passengers and walks them into the player's vehicle. QueuePedForRide adds and protects a ped,
 * TickRideQueue consumes the queue when polled, and ReleaseRideHoldForExit undoes both. Heuristics
 * decide whether a gesture or a player line aims at another ped, and a payload builder prepends
 * recent turns to an NPC-to-NPC order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia;
using NAudio.CoreAudioApi;
using GTA.UI;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        private const int STATE_CACHE_REFRESH_MS = 250;
        private const int FEED_LOGIC_REFRESH_MS = 250;
        private const int SLOW_FEED_LOGIC_REFRESH_MS = 1000;

        /// <summary>
        /// Falls back in two steps: the trimmed AmbientModel if non-empty, otherwise Model,
        /// otherwise a fixed model name. For example, AmbientModel "  " trims to "", so a null
        /// Model yields the fixed name.
        /// </summary>
        public static string AmbientModelOrDefault
        {
            get
            {
                string am = (AmbientModel ?? "").Trim();
                if (!string.IsNullOrEmpty(am))
                    return am;
                return string.IsNullOrEmpty(Model) ? "claude-haiku-4-5" : Model;
            }
        }

        /// <summary>
        /// True only when both the base URL and the key are non-empty. A whitespace-only value
        /// counts as set here.
        /// </summary>
        public static bool UseOpenAiCompat
        {
            get
            {
                return !string.IsNullOrEmpty(LlmBaseUrl) && !string.IsNullOrEmpty(LlmApiKey);
            }
        }

        /// <summary>
        /// Picks the most specific diagnosis it can, checked in order: a base URL that is only a
        /// scheme, then a base URL with no key, then a generic message. Any exception still yields
        /// a generic message.
        /// </summary>
        private static string LiveDialogKeyHelpText()
        {
            try
            {
                string b = (LlmBaseUrl ?? "").Trim();
                // A value of just "http" or "https", in any case, is reported before the
                // missing-key check, so "HTTPS" with a key present still gets the scheme message.
                if (string.Equals(b, "https", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(b, "http", StringComparison.OrdinalIgnoreCase))
                    return "no LLM key. In OnTheBlock.ini set LLM_BASE_URL without https://, e.g. api.groq.com/openai/v1, plus LLM_API_KEY.";
                if (!string.IsNullOrWhiteSpace(b) && string.IsNullOrWhiteSpace(LlmApiKey))
                    return "no LLM_API_KEY. Set [LIVE_DIALOG] LLM_API_KEY for your LLM_BASE_URL in OnTheBlock.ini.";
                return "no AI key. Set Groq with LLM_BASE_URL=api.groq.com/openai/v1 + LLM_API_KEY, or set ANTHROPIC_API_KEY.";
            }
            catch { return "no AI key. Check [LIVE_DIALOG] in OnTheBlock.ini."; }
        }

        // ---- Speech recognition / synthesis state ----
        private static SpeechRecognitionEngine recognizer;
        private static SpeechSynthesizer synthesizer;
        private static WaveInEvent waveIn;
        private static MemoryStream whisperAudioBuffer;
        private static WaveFileWriter whisperWavWriter;
        private const int PedSpeakingMaxHoldMs = 5000;
        private const int VadPreRollFrames = 8;
        /// <summary>
        /// Recent-utterance memory is capped at two entries of at most 90 characters each.
        /// </summary>
        private const int RecentUtteranceMaxEntries = 2;
        private const int RecentUtteranceMaxCharsEach = 90;

        // ---- Dictation capture ----
        private static WaveInEvent dictationWaveIn;
        private static MemoryStream dictationBuffer;
        private static WaveFileWriter dictationWriter;

        private const int LOOK_AT_MIN_INTERVAL_MS = 200;

        /// <summary>
        /// 1,800,000 ms is 30 minutes.
        /// </summary>
        private const int CONVERSATION_LOCK_TIMEOUT_MS = 1800000;
        private const float CONVERSATION_BREAK_DISTANCE_M = 40f;
        private const int LOCK_REFRESH_INTERVAL_MS = 8000;
        private const int CONVERSATION_BRAIN_MAX_CHARS = 1100;
        private const int CONVERSATION_BRAIN_CONTEXT_CHARS = 1350;
        private const int MAX_TURNS_PER_PED = 20;
        /// <summary>
        /// 600,000 ms is 10 minutes, and the next line's 60,000 ms is one minute.
        /// </summary>
        private const int CONVERSATION_TTL_MS = 600000;
        private const int PENDING_DEAL_TTL_MS = 60000;
        private const int POST_CONVO_SILENCE_MS = 5000;
        private const int FACE_PLAYER_REFRESH_MS = 1500;
        /// <summary>
        /// 300,000 ms is 5 minutes between deep cleans, and the next line's 120,000 ms is 2 minutes
        /// between auto-saves.
        /// </summary>
        private const int DEEP_CLEAN_INTERVAL_MS = 300000;
        private const int AUTO_SAVE_INTERVAL_MS = 120000;
        private const int STREAMELEMENTS_FAIL_THRESHOLD = 2;
        /// <summary>
        /// Animation dictionary and clip names for a two-sided handoff; each clip must be requested
        /// from its own dictionary.
        /// </summary>
        private const string HANDOFF_ANIM_DICT = "switch@franklin@002110_04_magd_3_weed_exchange";
        private const string HANDOFF_ANIM_FRANKLIN = "002110_04_magd_3_weed_exchange_franklin";
        private const string HANDOFF_ANIM_SHOPKEEPER = "002110_04_magd_3_weed_exchange_shopkeeper";
        private const string LIPSYNC_DICT = "mp_facial";
        private const string LIPSYNC_ANIM = "mic_chatter";
        private const string LIPSYNC_NEUTRAL_DICT = "facials@gen_male@base";
        private const string LIPSYNC_NEUTRAL_ANIM = "mood_normal_1";
        private const int BONE_TAG_PH_R_HAND = 28422;
        /// <summary>
        /// Upper bounds on a scripted scene: primitive count, total and per-step durations in ms,
        /// and money amounts given or taken.
        /// </summary>
        private const int SCENE_MAX_PRIMITIVES = 16;
        private const int SCENE_MAX_TOTAL_MS = 30000;
        private const int SCENE_MAX_ANIM_MS = 15000;
        private const int SCENE_MAX_WAIT_MS = 8000;
        private const int SCENE_MAX_GIVE_AMOUNT = 5000;
        private const int SCENE_MAX_TAKE_AMOUNT = 2000;
        private const int TALK_ANIM_THROTTLE_MS = 3000;
        private const int SPEECH_ACTING_THROTTLE_MS = 4200;

        // ---- TTS playback state ----
        private static IWavePlayer currentTtsOutput;
        private static IDisposable currentTtsReader;
        private static MemoryStream currentTtsStream;
        private const int AudioPurgeEveryNTurns = 10;
        private const int MIN_WASAPI_GAP_MS = 500;
        private const int MAX_TTS_PIPELINE_MS = 6000;

        // Queues an N-key press from the KeyDown event for the mic tick to drain.
        public static void ConsumeNkeyFromKeyDown()
        {
            // The flag is set before any logging, so it stays queued even if a log call fails;
            // each log call also swallows its own exceptions.
            _nKeyQueuedFromKeyDown = true;
            try { OtbCrashTrail.DangerForce("PTT.NkeyFromKeyDown", "queued from KeyDown event"); } catch { }
            try { OtbConvoLog.Log("PTT.NkeyFromKeyDown", "N pressed → queued for TickMicInput drain"); } catch { }
        }

        // ---- Pending-ride queue ---------------------------------------
        // Each entry is walking to the player's vehicle. TickRideQueue pops
        // the queue once the player has a vehicle, then issues
        // ClearAll + EnterVehicle(targetSeat).
        private class PendingRide
        {
            public GTA.Ped Ped;
            /// <summary>
            /// Absolute deadline in Game.GameTime milliseconds, pushed forward when the same ped is
            /// queued again.
            /// </summary>
            public int ExpiresAtGameTime;
            /// <summary>
            /// Records that the follow task was already issued, so TickRideQueue does not clear and
            /// reissue it on every pass.
            /// </summary>
            public bool Followed;
        }
        private const int RIDE_QUEUE_TTL_MS = 90000; // 90s before giving up

        // Marshal the callback onto the main thread.
        private static void OnMainThread(Action a)
        {
            OtbMainThread.ScheduleOnMainThread(a);
        }

        private static void NotifyOnMainThread(string message)
        {
            OnMainThread(delegate
            {
                // Errors from the notification are swallowed so a failing notify cannot break the
                // scheduled queue.
                try { UI.Notify(message); } catch { }
            });
        }

        /// <summary>
        /// Runs two native calls on the ped from the main thread. Existence is rechecked inside the
        /// delegate, because the ped may be gone by the time it runs. Each call has its own try, so
        /// a failure in the first does not skip the second.
        /// </summary>
        private static void SilenceAmbientSpeechOnMainThread(GTA.Ped ped)
        {
            OnMainThread(delegate
            {
                try
                {
                    if (ped == null || !ped.Exists()) return;
                    try
                    {
                        GTA.Native.Function.Call(unchecked((GTA.Native.Hash)(-5134454549476615409L)),
                            ped);
                    }
                    catch { }
                    try
                    {
                        GTA.Native.Function.Call(
                            unchecked((GTA.Native.Hash)(-7326267142760961648L)),
                            ped,
                            0);
                    }
                    catch { }
                }
                catch { }
            });
        }

        // Refresh lookAtHandle from the player's camera raycast.
        // Throttled to 5 Hz to avoid running per-frame.
        private static void UpdateLookAtTarget()
        {
            try
            {
                int now = Game.GameTime;
                // With a 200 ms minimum, a call at GameTime 1000 after an update at 900 returns at
                // once, capping updates at five per second.
                if (now - lookAtUpdatedAt < LOOK_AT_MIN_INTERVAL_MS) return;
                lookAtUpdatedAt = now;
                Player plr = LSL.player;
                GTA.Ped me = (plr != null) ? plr.Character : null;
                if (me == null || !me.Exists())
                {
                    lookAtHandle = 0;
                    lookAtTag = "";
                    lookAtDescription = "";
                    return;
                }
                Vector3 camPos = GameplayCamera.Position;
                Vector3 camDir = GameplayCamera.Direction;
                // The ray reaches 60 m along the camera direction, and the player's own ped is
                // passed as the entity to ignore so the ray cannot hit the player.
                Vector3 farPoint = camPos + (camDir * 60.0f);
                RaycastResult ray;
                try
                {
                    ray = World.Raycast(camPos, farPoint, IntersectFlags.Everything, me);
                }
                catch
                {
                    lookAtHandle = 0;
                    lookAtTag = "";
                    lookAtDescription = "";
                    return;
                }
                // A miss, or a hit on world geometry with no entity, clears all three look-at
                // fields.
                if (!ray.DidHit || ray.HitEntity == null)
                {
                    lookAtHandle = 0;
                    lookAtTag = "";
                    lookAtDescription = "";
                    return;
                }
                int h = ray.HitEntity.Handle;
                // Looking at the same entity as last time keeps the existing tag and description
                // and skips the dictionary scans.
                if (h == lookAtHandle) return;
                lookAtHandle = h;
                lookAtTag = "";
                lookAtDescription = "";
                // Tag matching first.
                try
                {
                    // Vehicle tags are searched before ped tags, and the first matching key wins,
                    // so a handle present in both maps gets its vehicle tag.
                    foreach (KeyValuePair<string, int> kv in nearbyVehicleIds)
                    {
                        if (kv.Value == h)
                        {
                            lookAtTag = kv.Key;
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(lookAtTag))
                    {
                        foreach (KeyValuePair<string, int> kv in nearbyPedIds)
                        {
                            if (kv.Value == h)
                            {
                                lookAtTag = kv.Key;
                                break;
                            }
                        }
                    }
                }
                catch { }
                // Description fallback for non-tagged entities.
                try
                {
                    // The description is built even when a tag matched, so tagged entities carry
                    // both a tag and a description.
                    GTA.Vehicle veh = ray.HitEntity as GTA.Vehicle;
                    if (veh != null)
                    {
                        string col = VehicleColorWord(veh);
                        string mod = veh.DisplayName ?? "vehicle";
                        lookAtDescription = col + " " + mod;
                    }
                    else
                    {
                        GTA.Ped np = ray.HitEntity as GTA.Ped;
                        if (np != null)
                        {
                            string gender = "person";
                            try
                            {
                                // Any gender that is neither male nor female, or a read that
                                // throws, leaves the word "person".
                                gender = (np.Gender == GTA.Gender.Male) ? "man" :
                                         (np.Gender == GTA.Gender.Female) ? "woman" : "person";
                            }
                            catch { }
                            lookAtDescription = "a " + gender;
                        }
                        else
                        {
                            lookAtDescription = "an object";
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        // Hands the ped off to the ride queue; TickRideQueue moves it to the
        // player's vehicle and issues EnterVehicle(passengerSeat).
        // Idempotent: re-entry while already in queue refreshes TTL.
        public static void QueuePedForRidePublic(GTA.Ped p) { QueuePedForRide(p); }
        /// <summary>
        /// A duplicate is detected by handle. It only gets its deadline refreshed, so protection
        /// and the queue entry are applied once per ped. For example, queuing the same ped at
        /// GameTime 10,000 and again at 50,000 leaves one entry expiring at 140,000.
        /// </summary>
        private static void QueuePedForRide(GTA.Ped p)
        {
            if (p == null || !p.Exists()) return;
            int h = p.Handle;
            foreach (PendingRide pr in pendingRides)
            {
                if (pr.Ped != null && pr.Ped.Exists() && pr.Ped.Handle == h)
                {
                    pr.ExpiresAtGameTime = Game.GameTime + RIDE_QUEUE_TTL_MS;
                    return;
                }
            }
            try { ProtectPassenger(p); } catch { }
            pendingRides.Add(new PendingRide
            {
                Ped = p,
                ExpiresAtGameTime = Game.GameTime + RIDE_QUEUE_TTL_MS,
                Followed = false
            });
        }

        public static void ProtectPedAsAllyPublic(GTA.Ped p) { ProtectPassenger(p); }
        /// <summary>
        /// Turns a ped into a persistent ally: it is kept alive, it ignores ambient events, and it
        /// keeps its task when released. It joins the customer relationship group and gets three
        /// native settings. Dead or missing peds are skipped. Each step has its own try, so one
        /// failure does not stop the rest.
        /// </summary>
        private static void ProtectPassenger(GTA.Ped p)
        {
            if (p == null || !p.Exists()) return;
            if (p.IsDead) return;
            try { p.IsPersistent = true; } catch { }
            try { p.BlockPermanentEvents = true; } catch { }
            try { p.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }
            // Potential passengers ride as allies, not as ambient pedestrians.
            try { p.RelationshipGroup = LSL.CustomerRel; } catch { }
            try { GTA.Native.Function.Call((GTA.Native.Hash)8116279360099375049L,
                p,
                0,
                false); } catch { }
            try { GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-6955927877681029095L)),
                p,
                46,
                false); } catch { }
            try { GTA.Native.Function.Call(
                unchecked((GTA.Native.Hash)(-6955927877681029095L)),
                p,
                17,
                true); } catch { }
            try { GTA.Native.Function.Call(
                (GTA.Native.Hash)1807067481085428835L,
                p,
                17,
                true); } catch { }
            try
            {
                // Resets the ped's mood so it stays calm during the ride: anger and fear go to
                // zero, and trust is raised to at least 50. A trust of 30 becomes 50, while 80
                // stays 80.
                OtbCore.Mood m = OtbCore.GetMood(p);
                if (m != null)
                {
                    m.Anger = 0;
                    m.Fear = 0;
                    m.Trust = Math.Max(m.Trust, 50);
                    m.LastUpdatedGameTime = Game.GameTime;
                }
            }
            catch { }
        }

        // Walk each queued passenger toward the player, then issue an
        // EnterVehicle once the player has a vehicle. We compute target seat from
        // free passenger seats (front passenger first, then rear). Anyone
        // whose TTL elapsed or whose ped has died gets dropped.
        private static void TickRideQueue()
        {
            // The player's vehicle is read once per pass and shared by every queued ped.
            if (pendingRides.Count == 0) return;
            int now = Game.GameTime;
            GTA.Vehicle veh = null;
            GTA.Ped plrPed = null;
            try
            {
                plrPed = LSL.player != null ? LSL.player.Character : null;
                veh = plrPed != null ? plrPed.CurrentVehicle : null;
            }
            catch { }
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = pendingRides.Count - 1; i >= 0; i--)
            {
                PendingRide pr = pendingRides[i];
                if (pr == null || pr.Ped == null || !pr.Ped.Exists() || pr.Ped.IsDead
                    || now > pr.ExpiresAtGameTime)
                {
                    pendingRides.RemoveAt(i);
                    continue;
                }
                bool already = false;
                try { already = pr.Ped.IsInVehicle(); } catch { }
                // A ped that is already in some vehicle leaves the queue either way; the ride is
                // committed only when that vehicle is the player's.
                if (already)
                {
                    try
                    {
                        if (IsRidingWithPlayer(pr.Ped))
                            OtbActionCommitment.CommitRideWithPlayer(pr.Ped, pr.Ped.CurrentVehicle, 0);
                    }
                    catch { }
                    pendingRides.RemoveAt(i);
                    continue;
                }
                if (veh != null && veh.Exists())
                {
                    try
                    {
                        // Re-apply the ride protection before handing off to ENTER.
                        try { ProtectPassenger(pr.Ped); } catch { }
                        GTA.VehicleSeat seat = PickFreeSeat(veh);
                        int handle = pr.Ped.Handle;
                        // If this ped holds the conversation lock, the lock is released first, so
                        // the ClearAll below is not fought by conversation tasks.
                        if (lockedPedHandle == handle)
                        {
                            try { ReleaseLockedPed(handle); } catch { }
                            lockedPedHandle = 0;
                        }
                        pr.Ped.Task.ClearAll();
                        pr.Ped.Task.EnterVehicle(veh, seat, -1, 1.5f, EnterVehicleFlags.None);
                        try { OtbActionCommitment.CommitEnterVehicle(pr.Ped, veh, 0); } catch { }
                        try { UI.Notify("~b~Ped:~s~ getting in (" + seat.ToString() + ")."); } catch { }
                    }
                    catch { }
                    // Removal happens even when entering failed inside the try, so each ped gets
                    // one enter attempt per queueing.
                    pendingRides.RemoveAt(i);
                }
                else if (!pr.Followed && plrPed != null && plrPed.Exists())
                {
                    // No vehicle yet -- follow at gathering distance.
                    try
                    {
                        int handle = pr.Ped.Handle;
                        if (lockedPedHandle == handle)
                        {
                            try { ReleaseLockedPed(handle); } catch { }
                            lockedPedHandle = 0;
                        }
                        pr.Ped.Task.ClearAll();
                        pr.Ped.Task.FollowToOffsetFromEntity(
                            plrPed,
                            new Vector3(-1.0f, -1.8f, 0f),
                            1.8f, -1, 1.5f, true);
                        pr.Followed = true;
                    }
                    catch { }
                }
            }
        }

        private static VehicleSeat PickFreeSeat(GTA.Vehicle v)
        {
            // GTA seat enums: -1 Driver, 0 PassengerFront, 1 BackLeft, 2 BackRight.
            // Prefer front passenger; if taken, back left; else back right.
            try
            {
                if (v.GetPedOnSeat(VehicleSeat.Passenger) == null) return VehicleSeat.Passenger;
                if (v.GetPedOnSeat(VehicleSeat.LeftRear) == null) return VehicleSeat.LeftRear;
                if (v.GetPedOnSeat(VehicleSeat.RightRear) == null) return VehicleSeat.RightRear;
            }
            catch { }
            // Reached when all three passenger seats are taken or a seat lookup throws; the front
            // passenger seat is returned anyway. The driver seat is never chosen. For example,
            // with only the front seat taken, LeftRear is returned.
            return VehicleSeat.Passenger;
        }

        // ---- Delayed-action queue -------------------------------------
        // Let LLM-emitted tags time their effect (for example, a ped walks off right after saying bye).
        private class ScheduledAction
        {
            /// <summary>
            /// Absolute Game.GameTime at or after which DrainScheduled runs the action.
            /// </summary>
            public int DueAtGameTime;
            public Action Action;
        }

        // Public wrappers around ScheduleIn.
        public static void ScheduleInPublic(int delayMs, Action a) { ScheduleIn(delayMs, a); }
        /// <summary>
        /// Both wrappers behave identically and share ScheduleIn's null check.
        /// </summary>
        public static void ScheduleAnimPlay(int delayMs, Action a) { ScheduleIn(delayMs, a); }

        // Gestures that are aimed at another ped.
        private static bool IsTargetedAnimIntent(string intent)
        {
            // Matching is case-insensitive through lowering, and null becomes "" and returns
            // false. The list mixes hostile and friendly gestures; what they share is that each
            // needs a second ped.
            string i = (intent ?? "").ToLowerInvariant();
            switch (i)
            {
                case "slap":
                case "slap_hard":
                case "punch":
                case "punch_left":
                case "uppercut":
                case "knockout":
                case "punch_combo_a":
                case "punch_combo_b":
                case "punch_combo_c":
                case "haymaker":
                case "knee":
                case "kick":
                case "kick_low":
                case "stomp":
                case "ground_pound":
                case "shove":
                case "choke":
                case "headbutt":
                case "pistol_whip":
                case "spit":
                case "middle_finger":
                case "flip_off":
                case "crotch_grab":
                case "hug":
                case "handshake":
                case "fist_bump":
                case "dap":
                case "high_five":
                case "pat_back":
                case "kiss_cheek":
                case "kiss":
                    return true;
                default:
                    return false;
            }
        }

        // Does the player's line point at someone other than the ped they talk to?
        private static bool PlayerTextSuggestsTarget(string playerText)
        {
            // Cheap substring checks on the lowered line, tried in order: pronouns with spaces, a
            // leading pronoun, a trailing " them", pointing phrases, movement phrasing, then ped
            // tags. For example, "slap him" contains " him", and "go up to that dude" matches the
            // phrase list.
            if (string.IsNullOrWhiteSpace(playerText)) return false;
            string t = playerText.ToLowerInvariant();
            foreach (string w in new[] { " him", " her", " them ", " he ", " she " })
            {
                if (t.Contains(w)) return true;
            }
            foreach (string w in new[] { "him", "her", "them" })
            {
                if (t.StartsWith(w)) return true;
            }
            if (t.EndsWith(" them")) return true;
            string[] phrases =
            {
                "that guy", "that dude", "that nerd", "that fool", "that lady", "that woman",
                "that girl", "that bitch", "that man", "that boy", "that ped", "this guy",
                "this dude", "this lady", "this fool", "the guy", "the dude", "the lady",
                "the bum", "the cop", "the homie",
                "over there", "at them", "at him", "at her", "next to him", "next to her",
                "in front of", "toward", "towards", "on him", "on her", "on them"
            };
            foreach (string w in phrases)
            {
                if (t.Contains(w)) return true;
            }
            // "go " combined with " to ", " at " or " up to " counts as directing someone, so "go
            // say hi to the cashier" returns true.
            if (t.Contains("go ") && (t.Contains(" to ") || t.Contains(" at ") || t.Contains(" up to ")))
                return true;
            // Tags p1 to p9 count when followed by a space or at the very end. "kick p4" and "P4
            // dance" both match because the text was lowered.
            for (int n = 1; n <= 9; n++)
            {
                string tag = "p" + n.ToString();
                if (t.Contains(tag + " ") || t.EndsWith(tag)) return true;
            }
            return false;
        }

        /// <summary>
        /// The last player line is keyed by the ped's record fingerprint, not its handle. It is ""
        /// when there is no record, fingerprint or stored line, or when a lookup throws.
        /// </summary>
        private static string GetLastPlayerTextFor(GTA.Ped target)
        {
            try
            {
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                if (rec != null && !string.IsNullOrEmpty(rec.Fingerprint))
                {
                    string text;
                    lastPlayerTextByPed.TryGetValue(rec.Fingerprint, out text);
                    return text ?? "";
                }
            }
            catch { }
            return "";
        }

        // Builds the order text for an NPC, with the last few turns spoken with it.
        private static string BuildNpcToNpcCommandPayload(GTA.Ped target, string currentCommand)
        {
            try
            {
                // Line breaks are flattened to spaces so the command stays on its one labelled
                // line.
                string cmd = (currentCommand ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("CURRENT PLAYER COMMAND: " + cmd);
                int handle = 0;
                try { handle = target.Handle; } catch { }
                List<Turn> turns;
                if (handle != 0 && historyByPed.TryGetValue(handle, out turns) && turns != null && turns.Count > 0)
                {
                    sb.AppendLine("RECENT CONVERSATION WITH THIS NPC BEFORE THE ORDER:");
                    // Includes at most the last six turns. With ten stored turns, i runs from 4 to
                    // 9; with three, from 0. Each turn is compacted to 150 characters.
                    for (int i = Math.Max(0, turns.Count - 6); i < turns.Count; i++)
                    {
                        Turn turn = turns[i];
                        if (turn == null || string.IsNullOrWhiteSpace(turn.Text)) continue;
                        // Any role other than "assistant" is labelled Player.
                        string who = turn.Role == "assistant" ? "NPC" : "Player";
                        sb.AppendLine(who + ": " + CompactTranscriptLine(turn.Text, 150));
                    }
                }
                return sb.ToString().Trim();
            }
            catch { return currentCommand ?? ""; }
        }

        private static void ScheduleIn(int delayMs, Action a)
        {
            // A null action is dropped rather than queued; valid ones go to OtbMainThread with
            // their delay.
            if (a == null) return;
            OtbMainThread.ScheduleIn(delayMs, a);
        }

        /// <summary>
        /// Runs every entry whose due time has passed and removes it even if the action throws.
        /// Entries not yet due stay queued, and null entries are discarded. The backward loop keeps
        /// indices valid across removals.
        /// </summary>
        private static void DrainScheduled()
        {
            if (scheduledActions.Count == 0) return;
            int now = Game.GameTime;
            for (int i = scheduledActions.Count - 1; i >= 0; i--)
            {
                ScheduledAction sa = scheduledActions[i];
                if (sa == null)
                {
                    scheduledActions.RemoveAt(i);
                    continue;
                }
                if (now < sa.DueAtGameTime) continue;
                try { if (sa.Action != null) sa.Action(); } catch { }
                scheduledActions.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns 0 when no ped is locked, as the release paths reset the field to 0.
        /// </summary>
        public static int GetLockedPedHandlePublic()
        {
            return lockedPedHandle;
        }
        // Called after a ride escort commits. If we're still holding the
        // locked ped, drop it.
        public static void EndConversationForRide(int pedHandle)
        {
            // The ride hold for the given handle is released first. A pedHandle of 0 then acts as
            // a wildcard that releases whichever ped is currently locked.
            try
            {
                try { ReleaseRideHoldForExit(pedHandle, "ride_pickup"); } catch { }
                if (lockedPedHandle != 0 && (pedHandle == 0 || lockedPedHandle == pedHandle))
                {
                    try { ReleaseLockedPed(lockedPedHandle); } catch { }
                    lockedPedHandle = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts a ped, a handle, or both, and fills in whichever is missing. For example, a ped
        /// with handle 0 takes ped.Handle. After the bookkeeping release it undoes the event
        /// blocking and task keeping set by ProtectPassenger and makes two native calls. It returns
        /// early if no handle can be found or the ped no longer exists.
        /// </summary>
        private static void ReleaseRideHoldForExit(GTA.Ped ped, int handle, string reason)
        {
            try
            {
                if (handle == 0 && ped != null)
                {
                    try { handle = ped.Handle; } catch { }
                }
                if (handle == 0) return;
                try { ReleaseRideHoldForExit(handle, reason); } catch { }
                if (ped == null)
                {
                    try { ped = GTA.Entity.FromHandle(handle) as GTA.Ped; } catch { }
                }
                if (ped == null || !ped.Exists()) return;
                try { ped.BlockPermanentEvents = false; } catch { }
                try { ped.KeepTaskWhenMarkedAsNoLongerNeeded = false; } catch { }
                try { GTA.Native.Function.Call(
                    unchecked((GTA.Native.Hash)(-4510620466277374747L)),
                    ped,
                    true); } catch { }
                try { GTA.Native.Function.Call(
                    unchecked((GTA.Native.Hash)(-6950556924876694540L)),
                    ped,
                    false); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Bookkeeping only: it releases any action commitment for the handle, removes every queue
        /// entry with that handle rather than only the first, and logs the reason. It does not
        /// touch the ped itself.
        /// </summary>
        private static void ReleaseRideHoldForExit(int handle, string reason)
        {
            try
            {
                if (handle == 0) return;
                try { OtbActionCommitment.Release(handle); } catch { }
                try
                {
                    for (int i = pendingRides.Count - 1; i >= 0; i--)
                    {
                        PendingRide pr = pendingRides[i];
                        if (pr == null || pr.Ped == null) continue;
                        try
                        {
                            if (pr.Ped.Exists() && pr.Ped.Handle == handle)
                                pendingRides.RemoveAt(i);
                        }
                        catch { }
                    }
                }
                catch { }
                try
                {
                    OtbCrashTrail.Log("RideHold.release",
                        "h=" + handle + " reason=" + reason);
                }
                catch { }
            }
            catch { }
        }

        // Stores the opener spoken to a ped so a later turn can detect a repeated opener.
        public static void SetOpenerSeedFor(int handle, string opener)
        {
            try
            {
                // A zero handle or an empty opener is ignored, and a new opener overwrites the one
                // already stored for that handle.
                if (handle == 0 || string.IsNullOrEmpty(opener)) return;
                openerSeedByPed[handle] = opener;
            }
            catch { }
        }
    }
}
