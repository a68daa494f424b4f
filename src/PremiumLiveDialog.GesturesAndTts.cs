/*
 * Drives how a speaking ped moves and sounds during live dialog. It picks upper-body gestures from
 * the spoken line and an action tag, turns the ped toward a listener, builds the subtitle label,
 * and chooses a voice per ped for ElevenLabs or local SAPI speech. It also holds helpers for the
 * audio path: peak gain for MP3 clips, a minimum gap between WasapiOut creations, a timed
 * single-holder lock, a periodic garbage-collection purge and a deferred subtitle reveal. The two
 * gesture triggers each throttle per ped handle through their own timestamp dictionary.
 * InferGestureAction turns text into a tag, and PickGestureForAction turns a tag into an
 * animation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Plays a gesture matched to a spoken line, after turning the ped toward its listener. It
        /// returns early when talk animation is off, the ped is null, the handle is zero, the ped
        /// is missing or dead, the native check below is true, or the ped is in a vehicle. Each
        /// native or entity call is wrapped in try, so a failure reads as false rather than
        /// throwing.
        /// </summary>
        private static void TriggerSpeechActingMainThread(Ped ped, int handle, string text, string action, int estDurMs)
        {
            if (!PlayTalkAnimation) return;
            if (ped == null || handle == 0) return;
            bool pedOk = false;
            try { pedOk = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ped) && !ped.IsDead; } catch { }
            if (!pedOk) return;
            // Scenario guard: skipping the reaction keeps the ped's scenario intact.
            bool inScenario = false;
            // If this native call throws, inScenario stays false and the reaction goes ahead.
            try { inScenario = Function.Call<bool>(NativeHashHelper.FromLong(2013272256919514158L), ped); } catch { }
            if (inScenario)
            {
                try { OtbCrashTrail.Log("SpeechActing.suppressed", "h=" + handle + " scenario"); } catch { }
                return;
            }
            bool inVeh = false;
            try { inVeh = ped.IsInVehicle(); } catch { }
            if (inVeh) return;
            // Game time in milliseconds is what the per-handle throttle compares against.
            int now = Game.GameTime;
            int prev;
            if (lastSpeechActingAtByHandle.TryGetValue(handle, out prev))
            {
                // The unchecked subtraction keeps the elapsed value correct if game time wraps. A
                // handle with no entry yet is never throttled.
                if (unchecked(now - prev) < SPEECH_ACTING_THROTTLE_MS) return;
            }
            // The timestamp is stored before the look and animation are tried. A request for the
            // same handle inside the window is therefore skipped even if this one fails later.
            lastSpeechActingAtByHandle[handle] = now;
            try
            {
                Ped lookAt = null;
                try
                {
                    // A listener registered for this handle is kept only if it still exists and is
                    // alive. Otherwise lookAt is cleared and the player character is faced
                    // instead.
                    if (speechFaceTargetByHandle.TryGetValue(handle, out lookAt))
                    {
                        bool okLook = false;
                        try { okLook = lookAt != null && lookAt.Exists() && !lookAt.IsDead; } catch { }
                        if (!okLook) lookAt = null;
                    }
                }
                catch { lookAt = null; }
                try
                {
                    Entity face = lookAt != null ? (Entity)lookAt : LSL.player.Character;
                    // The head look lasts 2200 ms, outlasting the 1200 ms body turn. Its own try
                    // means a failed look does not undo the turn.
                    if (face != null) { ped.Task.TurnTo(face, 1200); try { ped.Task.LookAt(face, 2200); } catch { } }
                }
                catch { }
                bool female = false;
                try { female = ped.Gender == Gender.Female; } catch { }
                // The text is checked before the tag, so a laughing line gestures as a laugh even
                // if the tag says otherwise.
                string action1 = InferGestureAction(action, text);
                string animDict, animName;
                PickGestureForAction(action1, false, female, out animDict, out animName);
                bool pedLive = false;
                // The ped's existence is checked again before the animation call, because several
                // entity calls have run since the first check.
                try { pedLive = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ped); } catch { }
                if (!pedLive) return;
                // Duration is the larger of estDurMs and 70 ms per character, clamped to
                // 1800..6500. For example, 40 characters with estDurMs 2000 gives max(2000, 2800)
                // = 2800. 120 characters gives 8400, which clamps to 6500. A null text throws
                // here, and the outer catch ends the call without an animation.
                int duration = Math.Max(1800, Math.Min(6500, Math.Max(estDurMs, text.Length * 70)));
                try { OtbCrashTrail.Danger("SpeechActing.Play", "h=" + handle + " action=" + action1); } catch { }
                // Playing on the upper body only leaves the legs under the ped's current task,
                // with a 6.5 blend-in.
                try { ped.Task.PlayAnimation(animDict, animName, 6.5f, duration, AnimationFlags.UpperBodyOnly); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Maps a tag and a line to a gesture category; the first matching rule wins, so the order
        /// of these checks decides ties. For example, "haha fuck off" gives laugh, and "where you
        /// at?" gives question before give_info's "where" is reached. An attack tag with laughing
        /// text gives laugh. Null inputs count as empty.
        /// </summary>
        private static string InferGestureAction(string action, string text)
        {
            string a = (action ?? "").ToLowerInvariant();
            string t = (text ?? "").ToLowerInvariant();
            if (HasAny(t, "haha", "hahah", "lol", "lmao", "lmfao", "you wild", "you crazy", "that's funny", "thats funny", "man stop it")) return "laugh";
            if (a == "attack" || HasAny(t, "fuck you", "fuck outta", "fuck off", "watch your mouth", "watch yourself", "try me", "don't play", "do not play", "smoke you", "kill you", "you dead", "disrespect", "you trippin", "on my mama", "on gang")) return "anger";
            if (HasAny(t, "whatever", "get out my", "gtfo", "beat it", "i don't care", "i dont care", "miss me with", "go on somewhere", "move around", "man gone")) return "dismiss";
            if (HasAny(t, "i run this", "my block", "my turf", "on me", "i'm him", "im him", "nobody touch", "got it like that", "you know who i am", "i'm the man", "real one")) return "boast";
            if (HasAny(t, "what's good", "whats good", "what up", "wassup", "what's up", "good to see", "long time", "how you been")) return "greet";
            if (HasAny(t, "chill", "relax", "calm down", "easy now", "take it easy", "we good", "it's all good", "its all good", "no worries", "settle down")) return "calm";
            if (HasAny(t, "rest in", "passed away", "i lost", "miss him", "miss her", "rough out here", "hard out here", "sorry for", "condolence", "that's sad", "thats sad")) return "sad";
            // Any question mark anywhere in the line makes it a question.
            if (t.Contains("?") || HasAny(t, "what you mean", "what u mean", "you serious", "for real", "who said", "wait what")) return "question";
            if (HasAny(t, "facts", "for sure", "say less", "no doubt", "fasho", "i got you", "agreed", "exactly", "real talk", "no cap", "word up")) return "agree";
            // Known tags such as give_info or go_to_direction force their category only if no
            // earlier text rule matched.
            if (a == "give_info" || a == "go_to_direction" || HasAny(t, "over there", "right there", "down there", "around there", "where", "location", "scene", "area", "block", "corner", "across", "behind", "front", "saw him", "saw her", "seen him", "seen her")) return "give_info";
            if (a == "refuse" || HasAny(t, "nah", "no ", "no.", "can't", "cannot", "not doing", "ain't", "leave me", "back up")) return "refuse";
            // Every sale-related tag collapses to execute_sale, which PickGestureForAction handles
            // in the same group as those tags.
            if (a == "agree_price" || a == "execute_sale" || a == "tip" || a == "give_drug" || a == "give_cash" || HasAny(t, "deal", "cash", "money", "price", "pay", "take it", "got you", "good looks")) return "execute_sale";
            if (a == "follow_me" || a == "enter_player_vehicle" || HasAny(t, "come here", "follow", "ride", "get in")) return "follow_me";
            if (a == "walk_away" || HasAny(t, "bye", "later", "i'm out", "im out")) return "walk_away";
            if (a == "negotiate" || HasAny(t, "too much", "lower", "better price", "what about", "how about")) return "negotiate";
            // A tag that no rule matched is passed through unchanged; an empty tag becomes
            // talk_only. Either way the default branch of PickGestureForAction covers it.
            return string.IsNullOrEmpty(a) ? "talk_only" : a;
        }

        /// <summary>
        /// Returns true on the first needle found as an ordinal, case-insensitive substring, so a
        /// needle can also hit inside a longer word. A null or empty haystack, or a null array,
        /// gives false. Null or empty needles are skipped.
        /// </summary>
        private static bool HasAny(string haystack, params string[] needles)
        {
            if (string.IsNullOrEmpty(haystack) || needles == null) return false;
            foreach (string n in needles)
            {
                if (!string.IsNullOrEmpty(n) && haystack.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Per-line gesture without turning or looking. It uses the tag as given, with no inference
        /// from the text. It has its own throttle dictionary and TALK_ANIM_THROTTLE_MS, separate
        /// from the speech-acting path, and returns early on empty text or when the ped is the
        /// locked customer.
        /// </summary>
        private static void TriggerTalkAnimation(Ped ped, string text, string action)
        {
            if (!PlayTalkAnimation) return;
            if (ped == null) return;
            bool pedOk = false;
            try { pedOk = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ped) && !ped.IsDead; }
            catch { }
            if (!pedOk) return;
            if (string.IsNullOrEmpty(text)) return;

            int now = Game.GameTime;
            int handle = 0;
            // If the handle cannot be read, no animation is played.
            try { handle = ped.Handle; }
            catch { return; }
            if (handle == 0) return;

            // Skip the per-line gesture when the target is the locked customer.
            if (handle == lockedPedHandle)
            {
                return;
            }

            // Never start a talking animation if the ped is currently performing a scenario.
            bool inScenario = false;
            // A throwing native call leaves inScenario false, so the gesture is not suppressed.
            try { inScenario = Function.Call<bool>(NativeHashHelper.FromLong(2013272256919514158L), ped); } catch { }
            if (inScenario)
            {
                try { OtbCrashTrail.Log("TriggerTalkAnim.suppressed", "h=" + handle + " (scenario)"); } catch { }
                return;
            }

            int prev;
            if (lastTalkAnimAtByHandle.TryGetValue(handle, out prev))
            {
                if (unchecked(now - prev) < TALK_ANIM_THROTTLE_MS) return;
            }
            // The stamp is set before the vehicle check, so a ped in a vehicle still uses up its
            // throttle window.
            lastTalkAnimAtByHandle[handle] = now;

            try
            {
                try { OtbCrashTrail.Danger("TriggerTalkAnim", "h=" + handle); } catch { }
                bool inVeh = false;
                try { inVeh = ped.IsInVehicle(); } catch { }
                if (inVeh) return;

                // ~80ms per character, clamped to [2s..8s].
                int dur = Math.Max(2000, Math.Min(8000, text.Length * 80));

                string animDict;
                string animName;
                bool female = false;
                try { female = ped.Gender == Gender.Female; } catch { }
                // Seated is always false here, so the car dictionaries are never chosen from this
                // path; a null tag becomes talk_only.
                PickGestureForAction(action ?? "talk_only", /*seated=*/false, female, out animDict, out animName);

                bool pedOk2 = false;
                try { pedOk2 = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ped); }
                catch { }
                if (!pedOk2) return;
                // dur comes from the rule above. For example, 10 characters gives 800, which rises
                // to 2000; 50 gives 4000; 150 gives 12000, capped at 8000. The blend-in is 8.
                try { ped.Task.PlayAnimation(animDict, animName, 8f, dur, AnimationFlags.UpperBodyOnly); }
                catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Picks the dictionary by gender and the seated flag, then picks one clip name at random
        /// from the list for the tag through PickRandomLabel. The tag is lowercased, so its case
        /// does not matter. animDict always ends as the chosen dictionary, and every branch assigns
        /// animName.
        /// </summary>
        private static void PickGestureForAction(string action, bool seated, bool female, out string animDict, out string animName)
        {
            string baseDict = female ? "gestures@f@standing@casual" : "gestures@m@standing@casual";
            string baseCar  = female ? "gestures@f@car@casual"      : "gestures@m@car@casual";
            string chosen = seated ? baseCar : baseDict;
            animDict = chosen;
            animName = "gesture_hand_simple_short";
            switch ((action ?? "talk_only").ToLowerInvariant())
            {
                case "refuse":     animDict = chosen; animName = PickRandomLabel("gesture_no_way", "gesture_dont_know", "gesture_easy_now"); break;
                case "attack":
                // attack and anger share one clip list.
                case "anger":      animName = PickRandomLabel("gesture_damn", "gesture_pointing_hard", "gesture_me_hard"); break;
                case "laugh":      animName = PickRandomLabel("gesture_hand_simple_short", "gesture_hand_simple"); break;
                case "dismiss":    animName = PickRandomLabel("gesture_no_way", "gesture_hand_down", "gesture_bye_soft"); break;
                case "boast":      animName = PickRandomLabel("gesture_me_hard", "gesture_pointing_hard"); break;
                case "greet":      animName = PickRandomLabel("gesture_nod_yes_soft", "gesture_hand_simple"); break;
                case "calm":       animName = PickRandomLabel("gesture_easy_now", "gesture_hand_down"); break;
                case "sad":        animName = PickRandomLabel("gesture_head_down", "gesture_head_slight_nod"); break;
                case "question":   animName = PickRandomLabel("gesture_dont_know", "gesture_what_hard"); break;
                case "agree":      animName = PickRandomLabel("gesture_nod_yes_soft", "gesture_yes_soft"); break;
                case "agree_price":
                case "execute_sale":
                case "tip":
                case "give_drug":
                case "give_cash":
                    animDict = chosen;
                    animName = PickRandomLabel("gesture_yes_soft", "gesture_nod_yes_soft", "gesture_easy_now");
                    break;
                case "negotiate":
                    animDict = chosen;
                    animName = PickRandomLabel("gesture_hand_simple", "gesture_easy_now", "gesture_me_hard");
                    break;
                case "give_info":
                case "go_to_direction":
                    animDict = chosen;
                    animName = PickRandomLabel("gesture_point", "gesture_pointing_hard");
                    break;
                case "walk_away":
                    animDict = chosen;
                    animName = PickRandomLabel("gesture_bye_soft", "gesture_hand_down");
                    break;
                case "follow_me":
                case "enter_player_vehicle":
                    animDict = chosen;
                    animName = PickRandomLabel("gesture_come_here_soft", "gesture_yes_soft");
                    break;
                // Covers talk_only and any tag not listed, including unknown tags that
                // InferGestureAction passed through.
                default:
                    animDict = chosen;
                    animName = PickRandomLabel("gesture_hand_simple_short", "gesture_easy_now", "gesture_head_slight_nod");
                    break;
            }
        }

        /// <summary>
        /// Builds the subtitle speaker name in priority order. A null or missing ped gives
        /// "Stranger". Otherwise it tries the record's assigned name when the player knows it, then
        /// a matching customer's archetype display name, then "Cop", then "Man" or "Woman", and
        /// finally "Ped". Each lookup has its own try, so a failure falls through to the next.
        /// </summary>
        private static string BuildPedSubtitleLabel(Ped p)
        {
            try
            {
                if (p == null) return "Stranger";
                if (!p.Exists()) return "Stranger";
            }
            catch { return "Stranger"; }
            try
            {
                try
                {
                    OtbCore.NpcRecord rec;
                    if (OtbCore.TryGetExistingRecord(p, out rec) && OtbCore.PlayerKnowsName(rec))
                    {
                        string assigned = rec.AssignedName;
                        if (!string.IsNullOrEmpty(assigned)) return assigned;
                    }
                }
                catch { }
                if (LSL.customers != null)
                {
                    foreach (Customer cu in LSL.customers)
                    {
                        if (cu == null) continue;
                        // Customers are matched to the ped by comparing both as Entity.
                        if ((Entity)cu.Ped == (Entity)p)
                        {
                            // A customer with no archetype or an empty display name does not stop
                            // the loop; later entries and the fallbacks still apply.
                            if (cu.Archetype != null && !string.IsNullOrEmpty(cu.Archetype.DisplayName)) return cu.Archetype.DisplayName;
                        }
                    }
                }
                try { if (LsFunctions.IsPolice(p)) return "Cop"; } catch { }
                try
                {
                    if (p.Gender == Gender.Male) return "Man";
                    if (p.Gender == Gender.Female) return "Woman";
                }
                catch { }
            }
            catch { }
            return "Ped";
        }
        /// <summary>
        /// Chooses an ElevenLabs voice in priority order, with a null target giving the default. It
        /// uses the voice stored on the ped's record first. If none is stored, it asks OtbVoices to
        /// pick one and saves it, so later lines from the same ped reuse it. If there is no record,
        /// the pick is empty, or an exception occurs, it tries the archetype map, then the gender
        /// voice, then ElevenLabsVoiceId.
        /// </summary>
        private static string ResolveElevenLabsVoiceId(Ped target)
        {
            if (target == null) return ElevenLabsVoiceId;
            try
            {
                var rec = OtbCore.GetOrCreateRecord(target);
                if (rec != null)
                {
                    if (string.IsNullOrEmpty(rec.AssignedVoiceId))
                    {
                        string picked = OtbVoices.PickVoiceForPed(target, rec.Fingerprint, ElevenLabsVoiceIdMale, ElevenLabsVoiceIdFemale, ElevenLabsVoiceId);
                        if (!string.IsNullOrEmpty(picked))
                        {
                            rec.AssignedVoiceId = picked;
                            return picked;
                        }
                    }
                    else
                    {
                        return rec.AssignedVoiceId;
                    }
                }
            }
            catch { }
            string archetypeName = GetArchetypeNameForPed(target);
            if (!string.IsNullOrEmpty(archetypeName))
            {
                foreach (var kv in VoiceIdByArchetype)
                {
                    // The first key in enumeration order found inside the archetype name wins. For
                    // example, a key "dealer" matches "Street Dealer" regardless of case.
                    if (archetypeName.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return kv.Value;
                    }
                }
            }
            try
            {
                // A gender voice is used only when one is configured; otherwise the shared default
                // is returned.
                if (target.Gender == Gender.Female && !string.IsNullOrEmpty(ElevenLabsVoiceIdFemale)) return ElevenLabsVoiceIdFemale;
                if (target.Gender == Gender.Male && !string.IsNullOrEmpty(ElevenLabsVoiceIdMale)) return ElevenLabsVoiceIdMale;
            }
            catch { }
            return ElevenLabsVoiceId;
        }
        /// <summary>
        /// Returns the matching customer's archetype display name. It never returns null: no
        /// customers list, no match, a null archetype or an exception all give "".
        /// </summary>
        private static string GetArchetypeNameForPed(Ped target)
        {
            try
            {
                if (LSL.customers == null) return "";
                foreach (Customer cu in LSL.customers)
                {
                    if (cu == null) continue;
                    if ((Entity)cu.Ped == (Entity)target)
                    {
                        return cu.Archetype?.DisplayName ?? "";
                    }
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Chooses a SAPI voice name, with a null target giving SapiVoiceName. It tries the
        /// archetype map by substring first, then the first enabled installed voice whose gender
        /// matches the ped, then SapiVoiceName. A ped that is neither male nor female maps to
        /// NotSet, and the installed-voice scan is skipped.
        /// </summary>
        private static string ResolveSapiVoiceName(Ped target)
        {
            if (target == null) return SapiVoiceName;
            string archetypeName = GetArchetypeNameForPed(target);
            if (!string.IsNullOrEmpty(archetypeName))
            {
                foreach (var kv in SapiVoiceByArchetype)
                {
                    if (archetypeName.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return kv.Value;
                    }
                }
            }
            try
            {
                if (synthesizer != null)
                {
                    VoiceGender g = target.Gender == Gender.Female ? VoiceGender.Female :
                                    target.Gender == Gender.Male ? VoiceGender.Male : VoiceGender.NotSet;
                    if (g != VoiceGender.NotSet)
                    {
                        // Installed voices are scanned in the order the synthesizer lists them,
                        // and the first enabled match is used.
                        foreach (var v in synthesizer.GetInstalledVoices())
                        {
                            if (v.Enabled && v.VoiceInfo.Gender == g)
                            {
                                return v.VoiceInfo.Name;
                            }
                        }
                    }
                }
            }
            catch { }
            return SapiVoiceName;
        }
        // Every AudioPurgeEveryNTurns played clips: waits (up to 2s) for pending WasapiOut disposals
        // to drain, then forces a full garbage collection.
        private static void MaybePurgeAudioHandles()
        {
            try
            {
                // CompareExchange with 0 and 0 reads the shared counter atomically without
                // changing it.
                int played = Interlocked.CompareExchange(ref ttsClipsPlayed, 0, 0);
                if (played == 0) return;
                // A purge runs once the count has grown by at least AudioPurgeEveryNTurns since
                // the last one. With N = 10, the counts 9 skip, 10 purge and move the mark to 10,
                // and the next purge is at 20. The whole method blocks its caller for up to about
                // 2.5 s plus the collection time.
                if (played - _lastPurgeAtTurn < AudioPurgeEveryNTurns) return;
                _lastPurgeAtTurn = played;
                try { OtbConvoLog.Log("AudioPurge.start", "turn " + played + " (every " + AudioPurgeEveryNTurns + ") — releasing accumulated handles"); } catch { }
                try { OtbCrashTrail.DangerForce("AudioPurge.start", "turn=" + played); } catch { }
                int waitedMs = 0;
                // The loop polls every 50 ms. waitedMs counts sleep steps rather than measured
                // time, and the loop ends after 2000 ms even if disposals are still pending.
                while (Interlocked.CompareExchange(ref pendingWasapiDisposes, 0, 0) > 0 && waitedMs < 2000)
                {
                    try { Thread.Sleep(50); } catch { }
                    waitedMs += 50;
                }
                try
                {
                    // A forced, blocking, compacting collection runs before and after the
                    // finalizers run. The second pass collects objects released by those
                    // finalizers.
                    GC.Collect(2, GCCollectionMode.Forced, true, true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect(2, GCCollectionMode.Forced, true, true);
                }
                catch { }
                try { Thread.Sleep(500); } catch { }
                try { OtbConvoLog.Log("AudioPurge.done", "waited=" + waitedMs + "ms pending=" + pendingWasapiDisposes); } catch { }
                try { OtbCrashTrail.DangerForce("AudioPurge.done", "waited=" + waitedMs + "ms"); } catch { }
            }
            catch { }
        }
        /// <summary>
        /// Shows the subtitle text and label queued in the shared pending fields, once. Nonverbal
        /// parts are removed first. If nothing is left, it returns before clearing the fields, so
        /// the text stays pending. Otherwise both fields are cleared, so a second call shows
        /// nothing.
        /// </summary>
        private static void RevealPendingPedSubtitle(int estDurMs)
        {
            try
            {
                string text = _pendingPedSubtitleText;
                string label = _pendingPedSubtitleLabel;
                if (string.IsNullOrEmpty(text)) return;
                try { text = OtbSpeechSanitizer.StripNonverbal(text); } catch { }
                if (string.IsNullOrEmpty(text)) return;
                _pendingPedSubtitleText = null;
                _pendingPedSubtitleLabel = null;
                // The subtitle stays at least 9 s, or the speech estimate plus 3 s if that is
                // longer. For example, 4000 ms gives 9000, and 8000 ms gives 11000.
                int durMs = Math.Max(9000, estDurMs + 3000);
                // A label is wrapped in the ~b~ and ~s~ colour tokens before the text; without a
                // label, only the text is shown.
                string final = string.IsNullOrEmpty(label) ? text : "~b~" + label + ":~s~ " + text;
                // The subtitle is shown inside OnMainThread.
                OnMainThread(() =>
                {
                    try { UI.ShowSubtitle(final, durMs); } catch { }
                });
            }
            catch { }
        }
        // Gain that brings the clip's peak (first ~96000 samples) to 0.71, clamped to [1..4].
        private static float ComputeTtsPeakNormalizationGain(MemoryStream mp3Buf)
        {
            // Decoding runs on a byte copy, and the caller's stream position is put back. A null
            // stream, a copy that fails, or any decode error gives a gain of 1.
            if (mp3Buf == null) return 1f;
            float gain = 1f;
            try
            {
                byte[] bytes;
                long savedPos = 0L;
                try { savedPos = mp3Buf.Position; } catch { }
                try { mp3Buf.Position = 0L; } catch { }
                try { bytes = mp3Buf.ToArray(); }
                catch { return 1f; }
                try { mp3Buf.Position = savedPos; } catch { }
                using (MemoryStream copy = new MemoryStream(bytes))
                {
                    using (Mp3FileReader reader = new Mp3FileReader(copy))
                    {
                        ISampleProvider samples = reader.ToSampleProvider();
                        float[] buffer = new float[8192];
                        int read;
                        float peak = 0f;
                        int total = 0;
                        // Samples from all channels count toward the 96000 limit. The limit is
                        // checked after a whole buffer, so up to 8191 more samples may be scanned.
                        while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            for (int i = 0; i < read; i++)
                            {
                                float v = buffer[i] < 0f ? -buffer[i] : buffer[i];
                                if (v > peak) peak = v;
                            }
                            total += read;
                            if (total > 96000) break;
                        }
                        // Near-silent clips below 0.001 peak keep unity gain instead of dividing
                        // by a tiny value.
                        if (peak < 0.001f) return 1f;
                        // For example, a peak of 0.355 gives 2.0. A peak of 0.9 gives 0.79, raised
                        // to 1, so clips are never turned down. A peak of 0.1 gives 7.1, capped at
                        // 4.
                        gain = 0.71f / peak;
                        if (gain < 1f) gain = 1f;
                        if (gain > 4f) gain = 4f;
                    }
                }
            }
            catch { gain = 1f; }
            return gain;
        }
        // Enforces at least MIN_WASAPI_GAP_MS between successive WasapiOut creations.
        private static void WaitForWasapiCreationFloor()
        {
            try
            {
                // A stored value of 0 means no prior creation, so the first call never waits.
                long now = Environment.TickCount;
                long sinceLast = now - _lastWasapiCreatedAtMs;
                if (_lastWasapiCreatedAtMs != 0L && sinceLast < MIN_WASAPI_GAP_MS)
                {
                    // The calling thread sleeps for the rest of the gap. With a 300 ms gap and 100
                    // ms elapsed, it sleeps 200 ms.
                    int waitMs = (int)(MIN_WASAPI_GAP_MS - sinceLast);
                    try { OtbConvoLog.Log("Wasapi.gapWait", "waiting " + waitMs + "ms"); } catch { }
                    Thread.Sleep(waitMs);
                }
                // The time is stored after any wait, so the next gap is measured from this
                // creation.
                _lastWasapiCreatedAtMs = Environment.TickCount;
            }
            catch { }
        }
        // Single-holder TTS lock; a holder older than 6s is reclaimed.
        private static bool TryAcquireTtsLock()
        {
            // The lock is non-blocking: it returns false while another holder is within 6 s. A
            // stored tick of 0 means free. A holder stamped at 1000 blocks a request at 4000 (held
            // 3000 ms) but is reclaimed at 8000 (held 7000 ms). The stamp is then reset to now.
            lock (ttsLockSync)
            {
                long now = Environment.TickCount;
                if (ttsLockHeldSinceTickMs == 0L)
                {
                    ttsLockHeldSinceTickMs = now;
                    return true;
                }
                long heldMs = now - ttsLockHeldSinceTickMs;
                if (heldMs > 6000L)
                {
                    try { OtbCrashTrail.Log("ElevenLabs.lock_reclaim", "heldMs=" + heldMs); } catch { }
                    ttsLockHeldSinceTickMs = now;
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Clears the stamp whoever holds the lock. It pairs with each successful
        /// TryAcquireTtsLock.
        /// </summary>
        private static void ReleaseTtsLock()
        {
            lock (ttsLockSync)
            {
                ttsLockHeldSinceTickMs = 0L;
            }
        }
        /// <summary>
        /// Clears the TTS lock first, then passes the line to SpeakViaStreamElements with a null
        /// third argument. Failures in either step are swallowed.
        /// </summary>
        private static void FallbackToStreamElements(string text, Ped speakingPed)
        {
            try { ReleaseTtsLock(); } catch { }
            try { SpeakViaStreamElements(text, speakingPed, null); } catch { }
        }
        /// <summary>
        /// Convenience overload that passes no voice settings, nulls and 0 to the full
        /// SpeakViaElevenLabs.
        /// </summary>
        private static void SpeakViaElevenLabs(string text, string voiceId)
        {
            SpeakViaElevenLabs(text, voiceId, null, null, 0, null);
        }
        /// <summary>
        /// Same as above, but with the caller's voice settings passed through.
        /// </summary>
        private static void SpeakViaElevenLabs(string text, string voiceId, Dictionary<string, object> voiceSettings)
        {
            SpeakViaElevenLabs(text, voiceId, voiceSettings, null, 0, null);
        }
    }
}
