/*
 * Drives the visual side of dialog: facial lip-sync start and stop on a ped, a two-ped
 * hand-to-hand prop exchange, and a scene runner that turns a JSON array of primitives into timed
 * actions. Native-touching steps are deferred with ScheduleIn and re-check that their entities
 * still exist, since peds can vanish between request and execution. Shared fields tie the pieces
 * together: lockedPedHandle marks the conversation ped that scene anims and lip-sync stop leave
 * alone, lipSyncPedHandle plus a last-stopped handle/time pair track facial state, and
 * lastTalkAnimAtByHandle throttles body anims per ped. The money primitives reuse
 * PlayHandoffAnimation for their visuals.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using RaldaLia;
using NAudio.Wave;
using NativeUI;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        // Script-thread lip-sync start. Re-validates the ped before every
        // native call and swallows failures, so a ped that disappears between
        // the request and the deferred facial clip is simply skipped.
        private static void StartLipSyncMainThread(Ped p, int durationMs)
        {
            // Both the lip-sync toggle and the ped are checked before any native is touched; a
            // disabled toggle or missing ped makes the call a silent no-op.
            if (!LipSyncEnabled) return;
            if (p == null || !p.Exists()) return;
            try
            {
                int h = 0;
                // Reading Handle can throw for an entity that has just been freed, so a failure
                // here is treated like a missing ped and ends the call.
                try { h = p.Handle; } catch { return; }
                if (h == 0) return;
                // lipSyncStartedForLockHandle is only set inside the deferred callback below, so
                // once a clip has actually started, a second start for the same handle is logged
                // and dropped instead of replaying the facial clip.
                if (lipSyncStartedForLockHandle == h)
                {
                    try { OtbCrashTrail.Log("LipSync.StartFacial.suppressed", "h=" + h + " already running"); } catch { }
                    return;
                }
                // The dict request is fire-and-forget; the 250 ms delay gives it time to stream,
                // and the callback skips playback entirely if the dict still isn't loaded rather
                // than waiting or retrying.
                try { Function.Call(Hash.REQUEST_ANIM_DICT, LIPSYNC_DICT); } catch { }
                // Copies are taken for the closure so the callback works against the ped and
                // handle as they were at request time.
                Ped capturedPed = p;
                int capturedHandle = h;
                ScheduleIn(250, () =>
                {
                    try
                    {
                        bool ok = false;
                        // Existence is re-checked inside the callback because the ped can be
                        // deleted during the 250 ms delay; an exception from the native leaves ok
                        // false and the callback exits.
                        try { ok = capturedPed != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, capturedPed); } catch { }
                        if (!ok) return;
                        bool loaded = false;
                        try { loaded = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, LIPSYNC_DICT); } catch { }
                        if (!loaded) return;
                        // The Danger breadcrumb is written immediately before the native so a
                        // crash inside PLAY_FACIAL_ANIM leaves this handle as the last trail
                        // entry.
                        try { OtbCrashTrail.Danger("LipSync.StartFacial", "h=" + capturedHandle); } catch { }
                        Function.Call(Hash.PLAY_FACIAL_ANIM, capturedPed, LIPSYNC_ANIM, LIPSYNC_DICT);
                        // Both handles are stamped only after the native returns, so a skipped or
                        // failed play leaves the duplicate guard above open for the next attempt.
                        lipSyncPedHandle = capturedHandle;
                        lipSyncStartedForLockHandle = capturedHandle;
                    }
                    catch { }
                });
            }
            catch { }
        }

        // Plays the neutral facial clip and re-validates after a 100ms
        // delay so the final facial call never fires against a freed ped.
        // Self-dedups by handle + game-time window so repeated stops don't
        // pile up.
        private static void StopLipSync(Ped p)
        {
            // The facial natives must run on the script thread, so every
            // caller is routed through OnMainThread regardless of the thread
            // it's called from.
            OnMainThread(() => StopLipSyncMainThread(p));
        }

        private static void StopLipSyncMainThread(Ped p)
        {
            if (!LipSyncEnabled) return;
            try
            {
                if (p == null || !p.Exists()) return;
                int h = 0;
                try { h = p.Handle; } catch { return; }
                if (h == 0) return;
                // The ped currently locked by the dialog keeps its facial clip; stopping is
                // skipped and logged for it, so only other peds are reset here.
                if (lockedPedHandle == h)
                {
                    try { OtbCrashTrail.Log("LipSync.StopFacial.skip_active", "h=" + h); } catch { }
                    return;
                }

                // Dedup window worked example: a stop for handle 42 at GameTime 10000 records
                // 42/10000; another stop for 42 at 11500 is 1500 ms later and is dropped; one at
                // 12100 is 2100 ms later and proceeds. A different handle always proceeds and
                // replaces the record.
                int now = Game.GameTime;
                if (h == lipSyncLastStoppedHandle && (now - lipSyncLastStoppedAt) < 2000)
                {
                    try { OtbCrashTrail.Log("LipSync.StopFacial.dedup", "h=" + h); } catch { }
                    return;
                }
                // The dedup record is written before the deferred play, so even if the neutral
                // dict later fails to load, repeats for this handle are still blocked for two
                // seconds.
                lipSyncLastStoppedHandle = h;
                lipSyncLastStoppedAt = now;

                // Request the neutral facial dict, then blend into
                // mood_normal_1 a moment later so the ped ends in a valid
                // neutral state.
                try { Function.Call(Hash.REQUEST_ANIM_DICT, LIPSYNC_NEUTRAL_DICT); } catch { }
                Ped capturedPed = p;
                int capturedHandle = h;
                // A shorter 100 ms delay than the start path; as there, an unloaded neutral dict
                // means the ped is left as it is for this call.
                ScheduleIn(100, () =>
                {
                    try
                    {
                        bool ok = false;
                        try { ok = capturedPed != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, capturedPed); } catch { }
                        if (!ok) return;
                        bool loaded = false;
                        try { loaded = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, LIPSYNC_NEUTRAL_DICT); } catch { }
                        if (!loaded) return;
                        try { OtbCrashTrail.Danger("LipSync.StopFacial", "h=" + capturedHandle); } catch { }
                        Function.Call(Hash.PLAY_FACIAL_ANIM, capturedPed, LIPSYNC_NEUTRAL_ANIM, LIPSYNC_NEUTRAL_DICT);
                        // lipSyncPedHandle is cleared only when it still points at this ped, so
                        // stopping a different ped never erases the record of the one currently
                        // lip-syncing.
                        if (capturedHandle == lipSyncPedHandle) lipSyncPedHandle = 0;
                    }
                    catch { }
                });
            }
            catch { }
        }

        // Hands-together handoff with prop attach. Plays the weed-exchange
        // clip on BOTH peds via the same dict so the bone alignment is
        // correct, and moves the prop from one right hand to the other.
        // Cleans up the prop and stops the anim afterwards. propKind:
        // "cash" → prop_anim_cash_note; anything else → prop_drug_package_02.
        // Visual-only — no money transfer or inventory change at this layer.
        private static void PlayHandoffAnimation(Ped target, string propKind, string labelForToast)
        {
            // The default direction is player-to-ped: the prop spawns on the player and ends with
            // the target.
            PlayHandoffAnimation(target, propKind, labelForToast, false);
        }

        // fromPedToPlayer = true when the TARGET is giving something to the player. In that
        // case the prop starts ON the ped's hand and moves TO the player's hand; otherwise
        // it starts on the player and ends up with the ped.
        private static void PlayHandoffAnimation(Ped target, string propKind, string labelForToast, bool fromPedToPlayer)
        {
            // Both the target and the player character must exist; either missing aborts before
            // any anim dict is requested.
            if (target == null || !target.Exists()) return;
            Ped player = null;
            try { player = LSL.player.Character; } catch { }
            if (player == null || !player.Exists()) return;

            try { Function.Call(Hash.REQUEST_ANIM_DICT, HANDOFF_ANIM_DICT); } catch { }

            // Turning is skipped if either ped sits in a vehicle; the -1 duration leaves each turn
            // task without a time limit.
            bool anyInVehicle = false;
            try { anyInVehicle = target.IsInVehicle() || player.IsInVehicle(); } catch { }
            if (!anyInVehicle)
            {
                try { player.Task.TurnTo(target, -1); } catch { }
                try { target.Task.TurnTo(player, -1); } catch { }
            }

            // Only the exact lowercase string "cash" selects the note model; "Cash", null or any
            // other kind falls through to the package model.
            string propModelName = propKind == "cash" ? "prop_anim_cash_note" : "prop_drug_package_02";
            Ped capturedTarget = target;
            Ped capturedPlayer = player;
            string capturedToast = labelForToast;
            bool capturedFromPedToPlayer = fromPedToPlayer;
            // Source of the prop: spawn AT this entity first, then parent to it.
            // When giving TO player: ped is source. When taking FROM player: player is source.
            Ped propSource = capturedFromPedToPlayer ? capturedTarget : capturedPlayer;
            // Source and destination are fixed here from the direction flag, before any delay, so
            // the later re-attach targets the ped chosen at call time.
            Ped propDestination = capturedFromPedToPlayer ? capturedPlayer : capturedTarget;
            // Timeline from this call, with the nested delays counted from when this 200 ms
            // callback runs: clips start at about 200 ms, the prop jumps hands at about 1500 ms,
            // cleanup and toast at about 3800 ms, and the stuck-anim check at about 4700 ms.
            ScheduleIn(200, () =>
            {
                try
                {
                    bool capTargetInVeh = false;
                    bool capPlayerInVeh = false;
                    try { capTargetInVeh = capturedTarget != null && capturedTarget.IsInVehicle(); } catch { }
                    try { capPlayerInVeh = capturedPlayer != null && capturedPlayer.IsInVehicle(); } catch { }
                    // Vehicle state is re-read after the delay; a ped seated by then gets no clip,
                    // but the prop is still spawned and moved. The target plays the FRANKLIN clip
                    // and the player the SHOPKEEPER clip from the same dict, each limited to 3000
                    // ms and the upper body.
                    if (capturedTarget != null && capturedTarget.Exists() && !capTargetInVeh)
                    {
                        try { capturedTarget.Task.PlayAnimation(HANDOFF_ANIM_DICT, HANDOFF_ANIM_FRANKLIN,
                            8.0f, 3000, AnimationFlags.UpperBodyOnly); } catch { }
                    }
                    if (capturedPlayer != null && capturedPlayer.Exists() && !capPlayerInVeh)
                    {
                        try { capturedPlayer.Task.PlayAnimation(HANDOFF_ANIM_DICT, HANDOFF_ANIM_SHOPKEEPER,
                            8.0f, 3000, AnimationFlags.UpperBodyOnly); } catch { }
                    }
                }
                catch { }

                Prop createdProp = null;
                try
                {
                    // The model request waits at most 500 ms; a null result or an exception from
                    // CreateProp leaves createdProp null, and every later step then does nothing
                    // with the prop.
                    Model pm = new Model(propModelName);
                    try { pm.Request(500); } catch { }
                    // Always SPAWN at the source so the prop visibly leaves the source's hand
                    // and arrives at the destination.
                    createdProp = World.CreateProp(pm, propSource.Position + new Vector3(0f, 0f, 0.5f),
                        new Vector3(0f, 0f, 0f), false, false);
                }
                catch { createdProp = null; }

                // The prop goes on the source's right-hand bone with the same offsets and rotation
                // later used for the destination, so it sits the same way in both hands; if
                // attaching throws, the loose prop is deleted rather than left in the world.
                if (createdProp != null && createdProp.Exists())
                {
                    try
                    {
                        int startBone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, propSource, BONE_TAG_PH_R_HAND);
                        Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, createdProp,
                            propSource, startBone,
                            0.12f, 0.028f, 0.001f, 10.0f, 0.0f, 0.0f,
                            true, true, false, false, 2, true);
                    }
                    catch { try { createdProp.Delete(); } catch { } createdProp = null; }
                }

                // propRef is what the later callbacks close over; a null here makes the re-attach
                // and cleanup skip the prop, while the anim stops and toast still run.
                Prop propRef = createdProp;
                // Re-attach at ~1.3s so the prop transfers between hands as the clip hits its
                // exchange frame. Detach first to break the prior bone link, then reattach
                // to the destination's right hand bone.
                ScheduleIn(1300, () =>
                {
                    // If the prop or the destination is gone by the exchange point, the prop stays
                    // on the source until the 3600 ms cleanup deletes it.
                    if (propRef == null || !propRef.Exists()) return;
                    if (propDestination == null || !propDestination.Exists()) return;
                    try
                    {
                        try { Function.Call(Hash.DETACH_ENTITY, propRef, true, true); } catch { }
                        int destBone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, propDestination, BONE_TAG_PH_R_HAND);
                        Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, propRef,
                            propDestination, destBone,
                            0.12f, 0.028f, 0.001f, 10.0f, 0.0f, 0.0f,
                            true, true, false, false, 2, true);
                    }
                    catch { }
                });

                // Cleanup runs 600 ms after the 3000 ms clips would have ended. Prop removal, each
                // anim stop and the toast have their own try blocks, so a failure in one step
                // doesn't skip the rest.
                ScheduleIn(3600, () =>
                {
                    try
                    {
                        if (propRef != null && propRef.Exists())
                        {
                            try { Function.Call(Hash.DETACH_ENTITY, propRef, true, true); } catch { }
                            try { propRef.Delete(); } catch { }
                        }
                    }
                    catch { }
                    try
                    {
                        if (capturedTarget != null && capturedTarget.Exists())
                            Function.Call(Hash.STOP_ANIM_TASK, capturedTarget,
                                HANDOFF_ANIM_DICT, HANDOFF_ANIM_FRANKLIN, -4.0f);
                    }
                    catch { }
                    try
                    {
                        if (capturedPlayer != null && capturedPlayer.Exists())
                            Function.Call(Hash.STOP_ANIM_TASK, capturedPlayer,
                                HANDOFF_ANIM_DICT, HANDOFF_ANIM_SHOPKEEPER, -4.0f);
                    }
                    catch { }

                    // A null or empty label suppresses the notification; animation and prop
                    // handling are unaffected.
                    if (!string.IsNullOrEmpty(capturedToast))
                    {
                        try { UI.Notify(capturedToast); } catch { }
                    }
                });

                // Confirm the player actually left the clip. Only clears when
                // the player is still playing it: a clean exit means the clip
                // naturally ended and force-clearing would cut a legitimate
                // next anim.
                ScheduleIn(4500, () =>
                {
                    try
                    {
                        if (capturedPlayer == null || !capturedPlayer.Exists()) return;
                        bool stillInDict = false;
                        // A failing native leaves stillInDict false, so the force-clear only runs
                        // on a positive answer from the anim check.
                        try { stillInDict = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, capturedPlayer, HANDOFF_ANIM_DICT, HANDOFF_ANIM_SHOPKEEPER, 3); } catch { }
                        if (stillInDict)
                        {
                            // The force-clear uses a faster -8 blend-out than the -4 used in
                            // normal cleanup, then also clears the secondary task slot and tells
                            // the player it happened.
                            try { Function.Call(Hash.STOP_ANIM_TASK, capturedPlayer, HANDOFF_ANIM_DICT, HANDOFF_ANIM_SHOPKEEPER, -8.0f); } catch { }
                            try { capturedPlayer.Task.ClearSecondary(); } catch { }
                            try { UI.Notify("~o~Handoff anim force-cleared (was stuck)."); } catch { }
                        }
                    }
                    catch { }
                });
            });
        }

        // Actor resolver shared by anim, face, prop scene primitives.
        // "self" / "ped" / "target" / "npc" return the dialog target ped; "player" / "me" /
        // "you" return the player character. Unknown / empty string also
        // returns the target so primitives don't silently no-op.
        private static Ped ResolveSceneActor(Ped target, string who)
        {
            try
            {
                // Matching is case-insensitive and ignores surrounding spaces, so " Player "
                // resolves to the player character.
                if (string.IsNullOrEmpty(who)) return target;
                string k = who.ToLowerInvariant().Trim();
                if (k == "self" || k == "ped" || k == "target" || k == "npc") return target;
                // This branch returns null when LSL.player is null, so callers check the returned
                // ped themselves; an exception anywhere falls through to returning the target.
                if (k == "player" || k == "me" || k == "you") return LSL.player?.Character;
            }
            catch { }
            return target;
        }

        // Scene-runner primitive executor. Parses the JSON array and
        // schedules each primitive in order, offset by the running total of
        // the previous primitives' durations.
        private static void RunScene(Ped target, string sceneArrayJson)
        {
            // Nothing runs for a missing target or empty JSON; the parser is given
            // SCENE_MAX_PRIMITIVES, and the loop enforces the same cap again as it counts.
            if (target == null || !target.Exists()) return;
            if (string.IsNullOrEmpty(sceneArrayJson)) return;
            List<Dictionary<string, string>> primitives;
            primitives = MinimalJson.ParseObjectArray(sceneArrayJson, SCENE_MAX_PRIMITIVES);
            if (primitives == null || primitives.Count == 0) return;

            try { OtbCrashTrail.Danger("RunScene.start", "count=" + primitives.Count); } catch { }
            // cumMs is the start offset for the next primitive, not the scene's real length: each
            // case adds its own step, which for anim is capped at 800 ms even when the clip plays
            // longer, so clips overlap what follows. Example: an anim with ms 3000 starts at 0 and
            // adds 800, a wait of 1000 adds 1000, so a following prop starts at 1800 ms.
            int cumMs = 0;
            int count = 0;
            foreach (Dictionary<string, string> prim in primitives)
            {
                // count is incremented before the checks, so null or kind-less entries still use
                // up a slot of the cap; the total-time check uses the offset before this primitive
                // is added, so a primitive starting under SCENE_MAX_TOTAL_MS may still run past
                // it.
                if (count++ >= SCENE_MAX_PRIMITIVES) break;
                if (cumMs >= SCENE_MAX_TOTAL_MS) break;
                if (prim == null) continue;
                // The kind is lowercased and trimmed, so "ANIM " matches anim; an unknown kind
                // falls out of the switch without advancing cumMs.
                string doKind = prim.TryGetValue("do", out string d) ? d : "";
                doKind = (doKind ?? "").ToLowerInvariant().Trim();
                if (string.IsNullOrEmpty(doKind)) continue;

                try { OtbCrashTrail.Danger("RunScene.primitive", "idx=" + (count - 1) + " do=" + doKind + " cum=" + cumMs); } catch { }
                switch (doKind)
                {
                    case "anim":
                        string whoA = prim.TryGetValue("who", out string w) ? w : "self";
                        string dictA = prim.TryGetValue("dict", out string dv) ? dv : "";
                        string nameA = prim.TryGetValue("name", out string nv) ? nv : "";
                        if (string.IsNullOrEmpty(dictA) || string.IsNullOrEmpty(nameA)) break;
                        // TryParse overwrites this initial value and yields 0 on unparseable text,
                        // which the clamp then lifts to 500. Example: ms "abc" gives 0, then 500;
                        // ms "99999" is cut to SCENE_MAX_ANIM_MS; a missing ms key parses as 3000.
                        int msA = TALK_ANIM_THROTTLE_MS;
                        try { int.TryParse(prim.TryGetValue("ms", out string sms) ? sms : "3000", out msA); } catch { }
                        msA = Math.Max(500, Math.Min(SCENE_MAX_ANIM_MS, msA));
                        Ped actorA = ResolveSceneActor(target, whoA);
                        // A missing dict or name, or an actor that doesn't exist, breaks before
                        // cumMs is advanced, so the next primitive takes this one's slot in the
                        // timeline.
                        if (actorA == null || !actorA.Exists()) break;
                        {
                            string capDict = dictA;
                            string capName = nameA;
                            int capMs = msA;
                            Ped capActor = actorA;
                            ScheduleIn(cumMs, () => SceneRun_Anim(capActor, capDict, capName, capMs));
                        }
                        cumMs += Math.Min(800, msA);
                        break;

                    // The defaults make the target turn toward the player. Only null is rejected
                    // here, existence is re-checked when the step fires, and 600 ms is added
                    // whenever both actors resolved.
                    case "face":
                        string whoF = prim.TryGetValue("who", out string wf) ? wf : "self";
                        string atF = prim.TryGetValue("at", out string af) ? af : "player";
                        Ped actorFrom = ResolveSceneActor(target, whoF);
                        Ped actorTo = ResolveSceneActor(target, atF);
                        if (actorFrom == null || actorTo == null) break;
                        {
                            Ped capActor = actorFrom;
                            Ped capAt = actorTo;
                            ScheduleIn(cumMs, () =>
                            {
                                try
                                {
                                    if (capActor == null || !capActor.Exists()) return;
                                    if (capAt == null || !capAt.Exists()) return;
                                    capActor.Task.TurnTo(capAt, -1);
                                }
                                catch { }
                            });
                        }
                        cumMs += 600;
                        break;

                    // Wait schedules nothing and only moves the offset; values are clamped to
                    // 100–8000 ms, and unparseable text becomes 0 and then 100.
                    case "wait":
                        int waitMs = 1000;
                        try { int.TryParse(prim.TryGetValue("ms", out string sw) ? sw : "1000", out waitMs); } catch { }
                        waitMs = Math.Max(100, Math.Min(8000, waitMs));
                        cumMs += waitMs;
                        break;

                    case "prop":
                        string whoP = prim.TryGetValue("who", out string wp) ? wp : "self";
                        string modelP = prim.TryGetValue("model", out string mv) ? mv : "";
                        if (string.IsNullOrEmpty(modelP)) break;
                        // The hold time uses the same 500 to SCENE_MAX_ANIM_MS clamp as anim, but
                        // only 200 ms is added to the offset, so the prop stays in hand while
                        // later primitives run.
                        int holdP = 4000;
                        try { int.TryParse(prim.TryGetValue("ms", out string shp) ? shp : "4000", out holdP); } catch { }
                        holdP = Math.Max(500, Math.Min(SCENE_MAX_ANIM_MS, holdP));
                        Ped actorP = ResolveSceneActor(target, whoP);
                        if (actorP == null || !actorP.Exists()) break;
                        {
                            string capModel = modelP;
                            int capHold = holdP;
                            Ped capActor = actorP;
                            ScheduleIn(cumMs, () => SceneRun_Prop(capActor, capModel, capHold));
                        }
                        cumMs += 200;
                        break;

                    // Amounts are clamped to 0–5000 before scheduling; a zero, negative or
                    // unparseable amount skips the step without advancing time.
                    case "give_money":
                        int gAmt = 0;
                        try { int.TryParse(prim.TryGetValue("amount", out string sga) ? sga : "0", out gAmt); } catch { }
                        gAmt = Math.Max(0, Math.Min(5000, gAmt));
                        if (gAmt <= 0) break;
                        {
                            int capAmt = gAmt;
                            Ped capTarget = target;
                            ScheduleIn(cumMs, () =>
                            {
                                try
                                {
                                    if (LSL.player == null) return;
                                    // Money is credited first, and the handoff then runs
                                    // ped-to-player with the cash prop, so the balance already
                                    // includes the amount while the note is still in the ped's
                                    // hand.
                                    LSL.player.Money += capAmt;
                                    PlayHandoffAnimation(capTarget, "cash", "~g~+$" + capAmt + " received.", true);
                                }
                                catch { }
                            });
                        }
                        // The 3600 ms step equals the delay after which the handoff removes its
                        // prop, so a following primitive starts around that cleanup.
                        cumMs += 3600;
                        break;

                    case "take_money":
                        int tAmt = 0;
                        try { int.TryParse(prim.TryGetValue("amount", out string sta) ? sta : "0", out tAmt); } catch { }
                        // Take amounts are clamped to SCENE_MAX_TAKE_AMOUNT, not to the 5000 limit
                        // used for give_money.
                        tAmt = Math.Max(0, Math.Min(SCENE_MAX_TAKE_AMOUNT, tAmt));
                        if (tAmt <= 0) break;
                        {
                            int capAmt = tAmt;
                            Ped capTarget = target;
                            ScheduleIn(cumMs, () =>
                            {
                                try
                                {
                                    if (LSL.player == null) return;
                                    // The balance is checked when the step fires, not when the
                                    // scene is parsed; if it is short, only a notice is shown and
                                    // no animation plays.
                                    if (LSL.player.Money < capAmt)
                                    {
                                        try { UI.Notify("~r~Ped tried to take $" + capAmt + " but you don't have it — money unchanged."); } catch { }
                                        return;
                                    }
                                    // Animation FIRST so the player sees the cash
                                    // hand off to the ped before the balance
                                    // ticks down.
                                    PlayHandoffAnimation(capTarget, "cash", "~r~-$" + capAmt + " taken.");
                                    // The deduction lands 900 ms after the handoff is requested,
                                    // after its 200 ms clip start, and removes the same amount
                                    // checked above.
                                    ScheduleIn(900, () =>
                                    {
                                        try { if (LSL.player != null) LSL.player.Money -= capAmt; }
                                        catch { }
                                    });
                                }
                                catch { }
                            });
                        }
                        cumMs += 3600;
                        break;

                    // The actor and vehicle are resolved at parse time; if either is missing, the
                    // player is told immediately, and the timeline still advances 500 ms.
                    case "enter_vehicle":
                        string whoEV = prim.TryGetValue("who", out string wev) ? wev : "self";
                        string vidEV = prim.TryGetValue("vehicle_id", out string vev) ? vev : "";
                        string seatEV = prim.TryGetValue("seat", out string sev) ? sev : "passenger";
                        Ped actorEV = ResolveSceneActor(target, whoEV);
                        Vehicle vehEV = ResolveVehicleById(vidEV);
                        if (actorEV != null && actorEV.Exists() && vehEV != null && vehEV.Exists())
                        {
                            VehicleSeat seatExact = ParseVehicleSeat(seatEV);
                            Ped capActor = actorEV;
                            Vehicle capVeh = vehEV;
                            VehicleSeat capSeat = seatExact;
                            string capVid = vidEV;
                            ScheduleIn(cumMs, () =>
                            {
                                try
                                {
                                    bool okActor = false;
                                    bool okVeh = false;
                                    try { okActor = capActor != null && capActor.Exists() && !capActor.IsDead; } catch { }
                                    try { okVeh = capVeh != null && capVeh.Exists(); } catch { }
                                    if (!okActor || !okVeh) return;
                                    bool inVeh = false;
                                    try { inVeh = capActor.IsInVehicle(); } catch { }
                                    // An actor already seated in any vehicle is not retasked.
                                    if (inVeh) return;
                                    int handle = capActor.Handle;
                                    // For the locked conversation ped, the lock is released and
                                    // the shared field reset to 0 before its tasks are cleared, so
                                    // scene anims and lip-sync stop no longer treat it as locked.
                                    if (lockedPedHandle == handle)
                                    {
                                        try { ReleaseLockedPed(handle); } catch { }
                                        lockedPedHandle = 0;
                                    }
                                    try { capActor.Task.ClearAll(); } catch { }
                                    // EnterVehicle gets a -1 timeout and a 1.5 speed; the
                                    // commitment call afterwards receives the same actor and
                                    // vehicle.
                                    try { capActor.Task.EnterVehicle(capVeh, capSeat, -1, 1.5f, EnterVehicleFlags.None); } catch { }
                                    try { OtbActionCommitment.CommitEnterVehicle(capActor, capVeh, 0); } catch { }
                                    try { UI.Notify("~b~Ped:~s~ heading to " + capVid + " (" + capSeat + ")."); }
                                    catch { }
                                }
                                catch { }
                            });
                        }
                        else
                        {
                            try { UI.Notify("~o~Couldn't find that vehicle (" + vidEV + ")."); }
                            catch { }
                        }
                        cumMs += 500;
                        break;

                    case "clear_tasks":
                        string whoCT = prim.TryGetValue("who", out string wct) ? wct : "self";
                        Ped actorCT = ResolveSceneActor(target, whoCT);
                        if (actorCT == null) break;
                        {
                            Ped capActor = actorCT;
                            ScheduleIn(cumMs, () =>
                            {
                                try { if (capActor != null && capActor.Exists()) capActor.Task.ClearAll(); }
                                catch { }
                            });
                        }
                        // clear_tasks advances the timeline by LOOK_AT_MIN_INTERVAL_MS; only a
                        // null actor is rejected at parse time, and Exists is checked when the
                        // step fires.
                        cumMs += LOOK_AT_MIN_INTERVAL_MS;
                        break;
                }
            }
        }

        // Native-bound scene-anim playback. Crash-trail breadcrumbs
        // before the native call make sure any crash inside this entry
        // point pinpoints itself.
        private static void SceneRun_Anim(Ped actor, string dict, string name, int durationMs)
        {
            if (actor == null || !actor.Exists()) return;
            try
            {
                bool inVeh = false;
                try { inVeh = actor.IsInVehicle(); } catch { }
                // In a vehicle, only dicts starting with facials@, cellphone@ or anim@cellphone,
                // or equal to LIPSYNC_DICT, get through; the dict is lowercased before comparing,
                // so the match against LIPSYNC_DICT only succeeds if that constant is lowercase.
                if (inVeh)
                {
                    // Seated peds only get facial / cellphone clips; body
                    // anims are skipped for in-vehicle peds.
                    string dictLow = (dict ?? "").ToLowerInvariant();
                    bool isFacialOrLipSync = dictLow.StartsWith("facials@")
                                           || dictLow == LIPSYNC_DICT
                                           || dictLow.StartsWith("cellphone@")
                                           || dictLow.StartsWith("anim@cellphone");
                    if (!isFacialOrLipSync) return;
                }
                try
                {
                    // The dict is requested but not waited on; PlayAnimation below is issued in
                    // the same call.
                    Function.Call(Hash.REQUEST_ANIM_DICT, dict);
                }
                catch { }
                int h = 0;
                try { h = actor.Handle; } catch { }
                // The locked conversation ped never gets scene anims; a handle of 0 skips both
                // this check and the throttle below.
                if (h != 0 && h == lockedPedHandle)
                {
                    try { OtbCrashTrail.Log("SceneAnim.suppressed", "h=" + h + " (locked conv ped)"); } catch { }
                    return;
                }
                bool inScenario = false;
                // A true result from this native for the actor suppresses the anim; a throwing
                // call is treated as false.
                try { inScenario = Function.Call<bool>(NativeHashHelper.FromLong(2013272256919514158L), actor); }
                catch { }
                if (inScenario)
                {
                    try { OtbCrashTrail.Log("SceneAnim.suppressed", "h=" + h + " (scenario ped)"); } catch { }
                    return;
                }
                int nowMs = Game.GameTime;
                if (h != 0)
                {
                    // Per-ped throttle example: an anim for handle 42 at 20000 stamps 20000;
                    // another at 22500 is dropped, and one at 23000 plays. The stamp is set before
                    // PlayAnimation, so even a failed play blocks the next three seconds.
                    if (lastTalkAnimAtByHandle.TryGetValue(h, out int lastMs) && (nowMs - lastMs) < 3000)
                    {
                        try { OtbCrashTrail.Log("SceneAnim.throttled", "h=" + h); } catch { }
                        return;
                    }
                    lastTalkAnimAtByHandle[h] = nowMs;
                }
                try { OtbCrashTrail.Danger("SceneAnim.PlayAnimation", "h=" + h + " dict=" + dict); } catch { }
                try
                {
                    actor.Task.PlayAnimation(dict, name, 8.0f, durationMs, AnimationFlags.UpperBodyOnly);
                }
                catch { }
            }
            catch { }
        }

        // Native-bound prop spawn for the scene prop primitive.
        // Cleanup runs a holdMs delay later so the prop visibly lingers
        // before disappearing.
        private static void SceneRun_Prop(Ped actor, string model, int holdMs)
        {
            if (actor == null || !actor.Exists()) return;
            Prop spawned = null;
            try
            {
                Model pm = new Model(model);
                try { pm.Request(500); } catch { }
                spawned = World.CreateProp(pm, actor.Position + new Vector3(0f, 0f, 0.5f),
                    new Vector3(0f, 0f, 0f), false, false);
            }
            catch { spawned = null; }
            // If the prop can't be created, nothing is scheduled; if only the attach fails, the
            // prop stays loose near the actor until the hold expires and it is deleted.
            if (spawned == null || !spawned.Exists()) return;
            try
            {
                int startBone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, actor, BONE_TAG_PH_R_HAND);
                Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, spawned,
                    actor, startBone,
                    0.12f, 0.028f, 0.001f, 10.0f, 0.0f, 0.0f,
                    true, true, false, false, 2, true);
            }
            catch { }
            Prop capturedProp = spawned;
            // RunScene clamps holdMs to at least 500 ms; the prop is deleted whether or not the
            // actor still exists.
            ScheduleIn(holdMs, () =>
            {
                try
                {
                    if (capturedProp != null && capturedProp.Exists())
                    {
                        try { Function.Call(Hash.DETACH_ENTITY, capturedProp, true, true); } catch { }
                        try { capturedProp.Delete(); } catch { }
                    }
                }
                catch { }
            });
        }

        // Generic talking animation for a speaker without a specific action.
        private static void TriggerTalkAnimation(Ped ped, string text)
            => TriggerTalkAnimation(ped, text, "talk_only");

        // Marks the ped as speaking for roughly the estimated speech length,
        // starts lip-sync, then hands the acting itself to the script thread.
        private static void TriggerSpeechActing(Ped ped, string text, string action)
        {
            // A null ped or blank text does nothing, and a handle read that throws ends the call
            // the same way.
            if (ped == null || string.IsNullOrWhiteSpace(text)) return;
            int h = 0;
            try { h = ped.Handle; } catch { return; }
            if (h == 0) return;
            // Both windows pad the estimate, the speaking flag more than the mouth: for a 2000 ms
            // estimate the ped is marked speaking for 3200 ms and lip-sync is asked for 2800 ms.
            int estDurMs = EstimateSpeechDurationMs(text);
            try { OtbLipMovement.NotifyNpcSpeaking(h, estDurMs + 1200); } catch { }
            try { StartLipSync(ped, estDurMs + 800); } catch { }
            // The handle and estimate computed here are passed on, so the script-thread half
            // doesn't need to recompute them.
            OnMainThread(() => TriggerSpeechActingMainThread(ped, h, text, action, estDurMs));
        }
    }
}
