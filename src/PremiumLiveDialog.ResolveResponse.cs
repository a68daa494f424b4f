/*
 * Turns a language-model reply for one targeted ped into in-game effects. ResolveResponse checks
 * that the ped still exists and is alive, then reads the flat JSON fields. It strips inline action
 * tags out of the speech and sanitizes it, picking a fallback line if nothing is left. It then
 * folds intent into the ped's conversation session and records the turn, shows the subtitle and
 * speaks. After that it runs any scene array and applies interest and relationship changes, and
 * ends with ExecuteAction followed by DispatchActionTags. DispatchActionTags maps each tag to an
 * ExecuteAction call or a surrender, robbery or crew helper, and uses the handle sets
 * firedGiveHandles, firedRobHandles and firedHomieHandles so those tags act at most once per ped
 * handle. RobPlayerByPed caps the amount taken and tries to start a directed stickup, while
 * FindNearbyVictim returns the closest eligible ped within 15 units.
 */
namespace RaldaLia
{
    using GTA;
    using GTA.UI;
    using GTA.Math;
    using GTA.Native;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using System.Speech.Synthesis;
    using NAudio.Wave;
    using System.Collections.Concurrent;

    internal static partial class PremiumLiveDialog
    {
        // Apply the LLM response: speak it, then run the JSON-driven action
        // (robbery setup, payment, etc.) and any inline action tags.
        static void ResolveResponse(Ped target, string responseJson)
        {
            // Every diagnostic call sits in its own empty try/catch, so a logging failure can
            // never abort the reply.
            try { OtbCrashTrail.Danger("Resolve.start", ""); } catch { }
            try
            {
                // Defensive: target could be null or pool-stale.
                if (target == null)
                {
                    try { OtbCrashTrail.Log("Resolve.target_null", "abort"); } catch { }
                    // An empty subtitle replaces whatever line was on screen before the method
                    // gives up.
                    try { UI.ShowSubtitle("", 1); } catch { }
                    return;
                }
                try { OtbCrashTrail.Log("Resolve.target_check_pool", ""); } catch { }
                bool poolAlive = false;
                // If Exists() throws, poolAlive stays false, so an exception counts as a vanished
                // ped and the method aborts.
                try { poolAlive = target.Exists(); } catch { }
                if (!poolAlive)
                {
                    try { OtbCrashTrail.Log("Resolve.target_pool_gone", "abort"); } catch { }
                    try { UI.ShowSubtitle("", 1); } catch { }
                    return;
                }
                try { OtbCrashTrail.Log("Resolve.target_check_dead", ""); } catch { }
                bool isDead = false;
                try { isDead = target.IsDead; } catch { /* treat unknown as alive */ }
                if (isDead)
                {
                    try { OtbCrashTrail.Log("Resolve.target_dead", "abort"); } catch { }
                    try { UI.ShowSubtitle("", 1); } catch { }
                    return;
                }
                // The handle is read once and stays 0 if the read throws; it keys the empty-speech
                // counter, the turn history and the session bridges below.
                int __tgH = 0;
                try { __tgH = target.Handle; } catch { }
                // Parse flat string fields. We avoid arrays in the LLM schema.
                try { OtbCrashTrail.Log("Resolve.parse", ""); } catch { }
                // Every field below is read with TryGetValue plus a default, so a missing key
                // never throws and only yields an empty string, zero or a stated default.
                var fields = MinimalJson.ParseFlat(responseJson);
                string speech = fields.TryGetValue("speech", out var sp) ? sp : "";

                // If the LLM did not return a usable speech string, try to
                // salvage loose speech text from the raw response.
                if (string.IsNullOrWhiteSpace(speech))
                {
                    // The parsed key count is handed to the salvage helper along with the raw
                    // text; salvage is only attempted when no usable speech field came back.
                    string salvaged = TrySalvageLooseSpeechResponse(responseJson, fields.Count);
                    if (!string.IsNullOrWhiteSpace(salvaged))
                    {
                        speech = salvaged;
                        string snippet = responseJson ?? "";
                        // Logged snippets keep only the first 160 characters of the raw response.
                        if (snippet.Length > 160) snippet = snippet.Substring(0, 160);
                        try { OtbConvoLog.Log("Resolve.salvagedLooseSpeech", "chars=" + speech.Length + " parsedKeys=" + fields.Count + " response=" + snippet); } catch { }
                        try { OtbCrashTrail.Log("Resolve.salvagedLooseSpeech", "chars=" + speech.Length); } catch { }
                    }
                }
                // The untouched text, inline tags included, is kept so the history step can record
                // it if sanitizing empties the line and a fallback is spoken instead.
                string rawSpeechBeforeSanitize = speech;
                bool __speechChosenFallback = false;
                // Action tag extraction runs FIRST, before sanitization,
                // so tags are invisible to the player and never spoken.
                // The tag list is dispatched after the action runs.
                List<OtbActionTags.FiredTag> firedActionTags = null;
                // If extraction throws, speech keeps its tagged text and firedActionTags stays
                // null, so no tag dispatch happens at the end.
                try { speech = OtbActionTags.ExtractAndStrip(speech, out firedActionTags); } catch { }
                try { speech = OtbSpeechSanitizer.Sanitize(speech); } catch { }

                // A missing action becomes talk_only, and the value is lowercased so the helpers
                // and branches that receive it see one casing.
                string action = (fields.TryGetValue("action", out var a) ? a : "talk_only").ToLowerInvariant();
                // Empty-string guard: pick a fallback line keyed on the ped's
                // handle and on how many empty replies it has produced so far.
                if (string.IsNullOrWhiteSpace(speech))
                {
                    // Counter trace: the first empty reply from a handle gives count 1 and the
                    // next consecutive one gives 2; any non-empty reply removes the entry, so the
                    // count restarts at 1.
                    int emptyCount = 1;
                    try
                    {
                        int priorEmptyCount = 0;
                        _emptySpeechFallbackCountByHandle.TryGetValue(__tgH, out priorEmptyCount);
                        // Math.Max keeps the count at least 1 even if the stored value were zero
                        // or negative.
                        emptyCount = Math.Max(1, priorEmptyCount + 1);
                        _emptySpeechFallbackCountByHandle[__tgH] = emptyCount;
                    }
                    catch { }
                    // The count is passed along so repeated empty replies from the same ped can be
                    // given different fallback lines.
                    string fbLine = FallbackSpeechForAction(action, __tgH, emptyCount);
                    string respSnippet = responseJson ?? "";
                    if (respSnippet.Length > 160) respSnippet = respSnippet.Substring(0, 160);
                    try { OtbConvoLog.Log("Resolve.emptySpeechFallback", "action=" + action + " count=" + emptyCount + " fallback=" + fbLine + " rawLen=" + (rawSpeechBeforeSanitize ?? "").Length + " parsedKeys=" + fields.Count + " response=" + respSnippet); } catch { }
                    try { OtbCrashTrail.Log("Resolve.emptySpeechFallback", "action=" + action); } catch { }
                    speech = fbLine;
                    __speechChosenFallback = true;
                }
                else
                {
                    // A spoken reply resets this ped's empty-reply streak.
                    try { _emptySpeechFallbackCountByHandle.Remove(__tgH); } catch { }
                }
                // The memory note is only stored later, after the turn is recorded, and is
                // sanitized separately from the speech.
                string memNote = fields.TryGetValue("memory_note", out var mn) ? mn : "";
                // Open-loop creation from LLM JSON {"open_loop_kind":"...",
                // "open_loop_subject":"..."}.
                try
                {
                    string _olKind = fields.TryGetValue("open_loop_kind", out var olk) ? olk : "";
                    string _olSubject = fields.TryGetValue("open_loop_subject", out var ols) ? ols : "";
                    // Require BOTH kind and subject before creating a loop.
                    if (!string.IsNullOrWhiteSpace(_olKind) && !string.IsNullOrWhiteSpace(_olSubject))
                        OtbOpenLoops.OpenFromLlm(target, _olKind, _olSubject);
                } catch { }
                // Both amount and price fields must parse as whole numbers; anything else falls
                // back to 0.
                string drug = fields.TryGetValue("drug", out var d) ? d : "";
                // Amount in grams; amount_oz is converted when grams are missing.
                int amountGrams = 0;
                // amount_grams wins whenever it parses to a positive integer; amount_oz is
                // consulted only otherwise.
                if (fields.TryGetValue("amount_grams", out var ag0) && int.TryParse(ag0, out var agv) && agv > 0)
                {
                    amountGrams = agv;
                }
                else if (fields.TryGetValue("amount_oz", out var ao) && int.TryParse(ao, out var _aoTmp) && _aoTmp > 0)
                {
                    // Example: amount_oz "2" becomes 56 grams; "0.5" fails int.TryParse, so
                    // amountGrams stays 0.
                    amountGrams = _aoTmp * 28;
                }
                int agreedPrice = 0, tipAmount = 0;
                // A non-numeric agreed_price becomes 0, but a negative number passes through
                // unchanged.
                agreedPrice = int.TryParse(fields.TryGetValue("agreed_price", out var ap0) ? ap0 : "0", out var ap) ? ap : 0;
                tipAmount = int.TryParse(fields.TryGetValue("tip_amount", out var tp0) ? tp0 : "0", out var tpv) ? tpv : 0;
                // If the LLM omitted tip_amount but put a number in price,
                // use that as the tip amount.
                if (tipAmount <= 0 && fields.TryGetValue("price", out var _pRaw) &&
                    int.TryParse(_pRaw, out var _pV) && _pV > 0) tipAmount = _pV;

                string direction = fields.TryGetValue("direction", out var dr) ? dr : "";
                // A missing or non-numeric distance_m gives 0.
                int distanceM   = int.TryParse(fields.TryGetValue("distance_m", out var dms) ? dms : "0", out var dm) ? dm : 0;
                string vehicleId = fields.TryGetValue("vehicle_id", out var vid) ? vid : "";
                // The passenger default applies only when the key is absent; a present but empty
                // seat value stays empty.
                string seat      = fields.TryGetValue("seat", out var se) ? se : "passenger";
                string favorDescription = fields.TryGetValue("favor_description", out var fd) ? fd : "";
                int favorReward         = int.TryParse(fields.TryGetValue("favor_reward", out var fr) ? fr : "0", out var fr2) ? fr2 : 0;
                string npcName          = fields.TryGetValue("npc_name", out var nn) ? nn : "";

                // The raw interest delta may be rewritten by the intent bridge below and is
                // clamped only when it is applied to the record.
                int interestDelta      = int.TryParse(fields.TryGetValue("interest_delta", out var idv) ? idv : "0", out var idv2) ? idv2 : 0;
                string relMilestone    = fields.TryGetValue("relationship_milestone", out var rm) ? rm : "";
                string dateVenue       = fields.TryGetValue("date_venue", out var dv) ? dv : "";
                string phoneNumber     = fields.TryGetValue("phone_number", out var pn) ? pn : "";
                string pedTargetId     = fields.TryGetValue("ped_target_id", out var pti) ? pti : "";
                string weaponChoice    = fields.TryGetValue("weapon_choice", out var wc) ? wc : "";
                // Optional animation directive fields.
                string animIntent  = fields.TryGetValue("anim_intent", out var aid) ? aid : "";
                string animDict    = fields.TryGetValue("anim_dict", out var aic) ? aic : "";
                string animClip    = fields.TryGetValue("anim_clip", out var aip) ? aip : "";
                string serviceTier = fields.TryGetValue("service_tier", out var stv) ? stv : "";
                // Without an anim_clip, the service tier stands in for it.
                if (string.IsNullOrWhiteSpace(animClip) &&
                    !string.IsNullOrWhiteSpace(serviceTier))
                {
                    animClip = serviceTier;
                }
                int animMs = 0;
                try
                {
                    // int.TryParse sets animMs to 0 on failure, so a bad anim_ms reads as no
                    // duration.
                    if (fields.TryGetValue("anim_ms", out var aims))
                        int.TryParse(aims, out animMs);
                }
                catch { }
                string jobDescription  = fields.TryGetValue("job_description", out var jd) ? jd : "";
                int jobReward          = 0;
                // A missing or malformed job_reward leaves jobReward at 0.
                try { if (fields.TryGetValue("job_reward", out var jrw)) int.TryParse(jrw, out jobReward); } catch { }
                string jobTargetZone   = fields.TryGetValue("job_target_zone", out var jtz) ? jtz : "";
                string jobTargetPed    = fields.TryGetValue("job_target_ped", out var jtp) ? jtp : "";
                string crewRole        = fields.TryGetValue("crew_role", out var cr) ? cr : "";

                // Fold the parsed reply into the ped's conversation session
                // before speaking, so later turns see the outcome. Best-effort:
                // a failure here must not kill the spoken reply.
                if (__tgH == 0) __tgH = target.Handle;
                try
                {
                    // The bridges compare the player's latest line from this ped's history with
                    // the model's reply.
                    string __playerUtter = LastUserTextFromHistory(__tgH);
                    // The ref arguments let the intent bridge rewrite action, milestone, phone
                    // number, venue and interest delta; every later step, including ExecuteAction
                    // and the charisma block, uses the rewritten values.
                    ApplyGroqIntentBridge(
                        target,
                        __tgH,
                        __playerUtter,
                        speech,
                        ref action,
                        ref relMilestone,
                        ref phoneNumber,
                        ref dateVenue,
                        ref interestDelta,
                        serviceTier,
                        tipAmount,
                        agreedPrice);
                    // Runs after the intent bridge, so it sees that bridge's action; it may also
                    // replace npcName before ExecuteAction receives it.
                    ApplyNameDisclosureBridge(
                        target,
                        __tgH,
                        LastUserTextFromHistory(__tgH),
                        speech,
                        ref action,
                        ref npcName,
                        serviceTier,
                        tipAmount,
                        agreedPrice);
                    // Gets the values as both bridges left them, so the session stores the final
                    // action, not the raw model field.
                    FoldActionIntoConversationBrain(
                        __tgH, action, drug, amountGrams, agreedPrice, tipAmount,
                        serviceTier, relMilestone, phoneNumber, dateVenue);
                }
                catch { }

                // Once speech already fired for this session, this reply is
                // neither recorded nor spoken.
                bool rerouted = speechAlreadyFiredForSessionId == currentSessionId;
                // When rerouted, the history, subtitle and voice are skipped, but the memory note,
                // scene, charisma block, action and tags still run.
                if (!rerouted)
                {
                    try { OtbCrashTrail.Log("Resolve.appendTurn", ""); } catch { }
                    // A real reply is recorded in its stripped and sanitized form.
                    if (!__speechChosenFallback)
                    {
                        AppendTurn(__tgH, "assistant", speech);
                    }
                    else if (!string.IsNullOrWhiteSpace(rawSpeechBeforeSanitize))
                    {
                        // When a fallback line is spoken but the model did send text, that text,
                        // tags included, is what goes into history instead of the fallback.
                        AppendTurn(__tgH, "assistant", rawSpeechBeforeSanitize);
                    }
                    else
                    {
                        // The model produced no speech this turn and a fallback
                        // line was used; keep the fallback out of the history.
                        try { OtbConvoLog.Log("Resolve.skipFallbackHistory", "h=" + __tgH + " action=" + action); } catch { }
                    }
                }

                // Optional memory note -> key event on the target ped.
                try { OtbCrashTrail.Log("Resolve.memoryNote", ""); } catch { }
                try
                {
                    if (!string.IsNullOrWhiteSpace(memNote))
                    {
                        // Notes are sanitized like speech, and one that reduces to an ellipsis is
                        // not stored.
                        string __mn = OtbSpeechSanitizer.Sanitize(memNote);
                        if (!string.IsNullOrWhiteSpace(__mn) && __mn != "...")
                        {
                            OtbCore.NoteKeyEvent(target, __mn);
                        }
                    }
                }
                catch { }

                // Only a non-empty line that has not already been voiced for this session reaches
                // the subtitle and TTS path.
                if (!string.IsNullOrWhiteSpace(speech) && !rerouted)
                {
                    // A gang member denying their set gets a bang-back line instead.
                    try
                    {
                        var gangProfile = PremiumNightlife.GetGangProfile(target);
                        // The denial check runs on the sanitized text, and the replacement line is
                        // what gets subtitled and spoken.
                        if (gangProfile != null && IsGangDenial(speech))
                        {
                            string bangBack = PickGangBangBack(gangProfile);
                            // Both the old and new lines are cut to 60 characters for the trail.
                            try { OtbCrashTrail.Log("GangDenialGuard.override", "set=" + gangProfile.Name + " was=" + (speech.Length > 60 ? speech.Substring(0, 60) : speech) + " now=" + (bangBack.Length > 60 ? bangBack.Substring(0, 60) : bangBack)); } catch { }
                            speech = bangBack;
                        }
                    }
                    catch { }
                    try { OtbCrashTrail.Log("Resolve.subtitle", ""); } catch { }

                    bool targetAlive = false;
                    // The ped is checked again just before speaking; a throw counts as gone.
                    try { targetAlive = target != null && target.Exists() && !target.IsDead; } catch { targetAlive = false; }
                    if (!targetAlive)
                    {
                        try { OtbCrashTrail.DangerForce("Resolve.targetGone", "ped despawned/dead — bailing"); } catch { }
                        try { OtbConvoLog.Log("Resolve.targetGone", "skipping TTS, target invalid"); } catch { }
                        // Bailing here also skips the scene, charisma, action and tag steps, so
                        // the speaking flag is cleared and ReleaseTtsLock is called before
                        // returning.
                        try { pedSpeaking = false; } catch { }
                        try { ReleaseTtsLock(); } catch { }
                        return;
                    }

                    // The label is built while the ped is known to be valid, ahead of the
                    // pending-subtitle stash.
                    string subtitleLabelText = BuildPedSubtitleLabel(target);

                    // Stash the pending subtitle before SpeakResponse so it is
                    // shown in sync with whichever voice ends up playing.
                    try
                    {
                        _pendingPedSubtitleText = speech;
                        _pendingPedSubtitleLabel = subtitleLabelText;
                    }
                    catch { }
                    try { OtbCrashTrail.Log("Resolve.speakResponse", ""); } catch { }
                    // The action is passed so the voice playback can take the chosen action into
                    // account.
                    SpeakResponse(speech, target, action);

                    // Refresh the locked ped after speech resolves.
                    try
                    {
                        // Only refreshed when the player is still locked onto this same ped.
                        if (target != null && target.Exists() && lockedPedHandle == target.Handle)
                        {
                            RefreshLockedPed();
                        }
                    }
                    catch { }
                }

                // Run the scene array attached to the response, if any.
                try
                {
                    // The scene array is pulled from the raw response text rather than the flat
                    // field map; it runs whether or not any speech was voiced.
                    string sceneArr = MinimalJson.ExtractArrayString(responseJson, "scene");
                    if (!string.IsNullOrEmpty(sceneArr))
                    {
                        RunScene(target, sceneArr);
                    }
                }
                catch { }

                // -->> CHARISMA / RELATIONSHIP <<--
                // Apply the LLM-driven interest delta (clamped to +/-20 per turn)
                // and any relationship milestone after speech.
                try
                {
                    // Applies only to peds that OtbCharisma accepts, and only when a record can be
                    // obtained.
                    if (OtbCharisma.AppliesTo(target))
                    {
                        var rec = OtbCore.GetOrCreateRecord(target);
                        if (rec != null)
                        {
                            // The baseline is ensured before any delta, so a first interaction
                            // starts from a set interest value.
                            OtbCharisma.EnsureBaseline(rec, target);
                            if (interestDelta != 0)
                            {
                                // Example: a delta of 35 is applied as 20 and one of -50 as -20; 7
                                // passes unchanged.
                                int clamped = Math.Max(-20, Math.Min(20, interestDelta));
                                string tierAfter = OtbCharisma.ApplyDelta(rec, clamped);
                                // A notification appears only when ApplyDelta returns a non-empty
                                // tier name.
                                if (!string.IsNullOrEmpty(tierAfter))
                                {
                                    try { UI.Notify("~p~Interest tier:~s~ " + tierAfter + "  (" + rec.Interest + "/100)"); } catch { }
                                }
                            }
                            // Relationship milestone + phone number + date venue.
                            if (!string.IsNullOrEmpty(relMilestone) && relMilestone != "none")
                            {
                                // The phone and venue visuals play only when ApplyMilestone
                                // reports the milestone took effect.
                                bool fired = OtbCharisma.ApplyMilestone(target, rec,
                                                                       relMilestone, phoneNumber, dateVenue);
                                if (fired)
                                {
                                    string rlk = relMilestone.Trim().ToLowerInvariant();
                                    // Both spellings of each milestone are accepted here.
                                    if (rlk == "number_exchange" || rlk == "disclose_number")
                                    {
                                        try { OtbVisibleActions.PlayShowPhoneNumber(target, rec.PhoneNumber); } catch { }
                                    }
                                    else if (rlk == "date_agreed" || rlk == "agree_to_date")
                                    {
                                        try { OtbVisibleActions.PlayDateText(target, rec.PendingDateVenue); } catch { }
                                    }
                                }
                                // The same milestone also feeds the romance score.
                                try { OtbRomance.ApplyMilestone(rec.Fingerprint, relMilestone, rec.AssignedName); } catch { }
                            }
                        }
                    }
                }
                catch { /* ignore - never let meter folding fail a dialog */ }

                // ExecuteAction runs whether or not speech was voiced, as long as the method did
                // not bail on a vanished ped.
                ExecuteAction(target, action, drug, amountGrams, agreedPrice, tipAmount,
                              direction, distanceM, vehicleId, seat, favorDescription, favorReward,
                              npcName, pedTargetId, weaponChoice, animIntent, animDict, animClip, animMs,
                              jobDescription, jobReward, jobTargetZone, crewRole);

                // ACTION TAG DISPATCH: run the tags stripped from the speech.
                if (firedActionTags != null && firedActionTags.Count > 0)
                {
                    try
                    {
                        // Tags run after the main action, so a tag such as FLEE follows whatever
                        // ExecuteAction began.
                        DispatchActionTags(target, firedActionTags);
                    }
                    catch (Exception ate)
                    {
                        try { OtbCrashTrail.Log("ActionTags.dispatch.ex", ate.Message); } catch { }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception that escapes the steps above ends up here and is reported only as
                // a parse-error notification.
                try { UI.Notify("~o~Live Dialog: parse error: " + e.Message); } catch { }
            }
        }

        // Dispatch the [HANDSUP]/[FLEE]/[FOLLOW]/[GIVEMONEY:N]/[ATTACK]/
        // [ROBPLAYER:N]/[BECOMEHOMIE] tags stripped out by
        // OtbActionTags.ExtractAndStrip. Called once per dialog response
        // after ExecuteAction.
        //
        // Every branch null-guards the ped and re-validates Exists() before
        // touching native. Tags with a numeric arg (GIVEMONEY, ROBPLAYER)
        // use it.
        static void DispatchActionTags(Ped target, List<OtbActionTags.FiredTag> tags)
        {
            // No tag actions while a surrender or sentence transition is running.
            try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }
            // Without a ped or any tags there is nothing to do.
            if (target == null || tags == null || tags.Count == 0) return;
            // A throw from Exists() or IsDead also counts as an invalid ped.
            try { if (!target.Exists() || target.IsDead) return; } catch { return; }
            int sessH = 0;
            // If the handle stays 0, GIVEMONEY, ROBPLAYER and BECOMEHOMIE do nothing, since they
            // are tracked by handle.
            try { sessH = target.Handle; } catch { }
            bool gffFired = false;
            // The list is scanned up front so a FOLLOW tag that comes before BECOMEHOMIE still
            // sees the recruit.
            foreach (var _gt in tags) if (_gt.Tag == "BECOMEHOMIE") { gffFired = true; break; }
            // Each tag runs in its own try, so one failing tag does not stop the rest.
            foreach (var tag in tags)
            {
                try
                {
                    switch (tag.Tag)
                    {
                        case "HANDSUP":
                            // Police peds ignore HANDSUP.
                            try { if (!LsFunctions.IsPolice(target)) OtbMorale.ForceSurrender(target); } catch { }
                            break;

                        case "FLEE":
                            // Positional arguments follow the same order as the ExecuteAction call
                            // in ResolveResponse; only the action name is meaningful and the rest
                            // are empty or zero, with seat passed as an empty string.
                            ExecuteAction(target, "flee_area", "", 0, 0, 0,
                                          "", 0, "", "", "", 0, "", "", "", "",
                                          "", "", 0, "",
                                          0, "", "");
                            break;

                        case "FOLLOW":
                            // A ped joining the crew in the same response skips the follow.
                            if (!gffFired)
                                ExecuteAction(target, "follow_me", "", 0, 0, 0,
                                              "", 0, "", "", "", 0, "", "", "", "",
                                              "", "", 0, "",
                                              0, "", "");
                            break;

                        case "GIVEMONEY":
                            // Each ped pays out through this tag at most once.
                            if (tag.Arg > 0 && sessH != 0 && !firedGiveHandles.Contains(sessH))
                            {
                                firedGiveHandles.Add(sessH);
                                // The tag amount goes into the tipAmount slot of pay_player. The
                                // handle is marked before the call, so it stays spent even if the
                                // payout throws.
                                ExecuteAction(target, "pay_player", "", 0, 0, tag.Arg,
                                              "", 0, "", "", "", 0, "", "", "", "",
                                              "", "", 0, "",
                                              0, "", "");
                            }
                            break;

                        case "ATTACK":
                            try
                            {
                                // Peds already in the crew never turn hostile from an ATTACK tag.
                                bool inCrewMech = OtbCrew.IsInCrewPed(target);
                                if (!inCrewMech) ExecuteAction(target, "attack", "", 0, 0, 0,
                                                               "", 0, "", "", "", 0, "", "", "", "",
                                                               "", "", 0, "",
                                                               0, "", "");
                            }
                            catch { }
                            break;

                        case "ROBPLAYER":
                        {
                            if (sessH == 0) break;
                            if (!firedRobHandles.Contains(sessH))
                            {
                                // The handle is marked only when the stickup actually starts, so a
                                // failed attempt can be tried again by a later tag.
                                if (RobPlayerByPed(target, tag.Arg)) firedRobHandles.Add(sessH);
                            }
                            break;
                        }

                        case "BECOMEHOMIE":
                        {
                            if (sessH == 0) break;
                            if (firedHomieHandles.Contains(sessH)) break;
                            bool g = false;
                            // Needs a gang member with RepWithMe of at least 25; a missing record
                            // counts as 0. Example: 24 is refused, 25 is recruited.
                            try { g = OtbGangSpeech.IsGangMember(target) && !((OtbCore.GetOrCreateRecord(target)?.RepWithMe ?? 0) < 25); } catch { }
                            if (g)
                            {
                                // The handle is marked only on a successful check, so a refused
                                // ped can be offered again later.
                                firedHomieHandles.Add(sessH);
                                try { OtbCrew.Recruit(target, OtbCrew.Role.Shooter); } catch { }
                            }
                            break;
                        }
                    }
                }
                catch (Exception dsp)
                {
                    // The tag name is logged with the error to show which branch failed.
                    try { OtbCrashTrail.Log("ActionTags.one.ex", tag.Tag + " " + dsp.Message); } catch { }
                }
            }
        }

        // Robbery triggered by an LLM-emitted [ROBPLAYER] tag. The amount is
        // bounded by the player's actual wallet.
        static bool RobPlayerByPed(Ped ped, int asked)
        {
            try
            {
                int playerCount = 0;
                // If reading money throws, the wallet counts as empty and no robbery happens.
                try { playerCount = Game.Player.Money; } catch { }
                if (playerCount <= 0) return false;

                // Without a positive ask, the amount is a tenth of the wallet with a floor of 20.
                // Example: wallet 1000 gives 100, and wallet 150 gives 20.
                int wanted = asked > 0 ? asked : Math.Max(20, playerCount / 10);
                // Cap at 300 for a single [ROBPLAYER:N] emission so the LLM
                // can't ask for the player's whole wallet in one tag.
                int capped = Math.Min(wanted, Math.Min(playerCount, 300));
                // Cap example: an ask of 500 against 1000 in the wallet is reduced to 300; against
                // 120 it becomes 120.
                if (capped <= 0) return false;

                bool fired = false;
                try { fired = OtbStickup.TryBeginDirectedRobbery(ped, capped, ""); } catch { fired = false; }
                if (fired)
                {
                    // The key event is stored only when the stickup really began.
                    try { OtbCore.NoteKeyEvent(ped, "Tried to rob the player at gunpoint."); } catch { }
                    return true;
                }

                // Fall back: ambient announcement so the line at least
                // lands even if the stickup couldn't trigger.
                try { UI.Notify("~o~They step up like they want to rob you, but the moment breaks."); } catch { }
                // Returning false leaves the handle unmarked in DispatchActionTags.
                return false;
            }
            catch { return false; }
        }

        // Pick a victim biased AWAY from the actor itself: the nearest
        // non-player, non-police ped that isn't the actor and is alive.
        static Ped FindNearbyVictim(Ped actor, int excludeHandle)
        {
            try
            {
                if (actor == null || !actor.Exists()) return null;
                // Only peds within 15 units of the actor are considered.
                Ped[] peds = World.GetNearbyPeds(actor, 15f);
                if (peds == null) return null;
                int aHandle = actor.Handle;
                Ped pick = null;
                // The running minimum starts at float.MaxValue, so the first eligible ped always
                // becomes the pick.
                float bestDist = float.MaxValue;
                foreach (Ped p in peds)
                {
                    try
                    {
                        if (p == null || !p.Exists() || p.IsDead || p.IsPlayer) continue;
                        int h = p.Handle;
                        // Besides the actor itself, the caller can exclude one more ped by handle;
                        // a zero handle is skipped.
                        if (h == 0 || h == aHandle || h == excludeHandle) continue;
                        int pedType = 0;
                        try { pedType = Function.Call<int>(Hash.GET_PED_TYPE, p); } catch { }
                        if (pedType == 6) continue; // police
                        // The strict comparison means that on equal distances the ped found
                        // earlier in the array is kept.
                        float dist = p.Position.DistanceTo(actor.Position);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            pick = p;
                        }
                    }
                    catch { }
                }
                // Null when no ped in range qualifies.
                return pick;
            }
            catch { return null; }
        }
    }
}
