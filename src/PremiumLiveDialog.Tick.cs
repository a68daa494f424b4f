using System;
using System.Speech.Recognition;
using System.Net; using System.Text; using System.Threading; using System.Speech.Synthesis; 
 using GTA; 
 using GTA.Math; 
 using GTA.Native; 
 using UI = GTA.UI; 
 namespace RaldaLia { 
 internal static partial class PremiumLiveDialog
 {
  public static void Tick()
  {
   if(!Enabled) return;
   // Drain cross-thread queue (speech worker → main thread) at top of every tick
   try{ int __q=0; Action __a; while(__q<32 && mainThreadQueue.TryDequeue(out __a)){ try{ __a?.Invoke(); }catch{} __q++; } }catch{}
   // Premiumkeepalive autosave + scheduleddeal drain
   bool __pgActive=false; try{ __pgActive=requestInFlight||pedSpeaking||handsfreeActive||lockedPedHandle!=0; }catch{}
   bool __sentTransition=false;
   try{ __sentTransition=OtbCriminalRecord.IsSentenceTransitionActive; }catch{}
   try{
    if(!__pgActive){
     int __now=GTA.Game.GameTime;
     // Autosave runs only while no conversation is active, so a save never captures a
     // half-finished lock, request or speech state. If the interval passes mid-conversation, the
     // save happens on the first idle tick afterwards.
     if(__now - lastAutoSaveAtGameTime >= AUTO_SAVE_INTERVAL_MS){
      lastAutoSaveAtGameTime=__now;
      try{ LSL.PersistRaldaLiaSave(); }catch{}
     }
    }
   }catch{}
   try{ DrainScheduled(); }catch{}
   // During a sentence transition, all conversation state is reset and every phone surface is
   // closed before returning. None of the world or phone systems below run until the transition
   // ends.
   if(__sentTransition){
    try{ OtbCrashTrail.HighFreqDanger("Tick.sentenceTransition.guard", ""); }catch{}
    try{
     // This is the same field reset as the idle-lock force clear further down. Keep the two in
     // sync when adding conversation state.
     lockedPedHandle=0; currentTalkTarget=null; pedSpeaking=false;
     requestInFlight=false; handsfreeActive=false;
     // The recorder is stopped before the flag is cleared, so a live capture does not keep feeding
     // audio after the conversation is gone.
     if(whisperRecording){ try{ waveIn?.StopRecording(); }catch{} whisperRecording=false; }
    }catch{}
    try{ OtbPhoneApp.ForceCloseForWorldTransition("pld-guard"); }catch{}
    try{ OtbBigPhoneUI.ForceCloseForWorldTransition("pld-guard"); }catch{}
    try{ OtbPhoneMenu.Close(); }catch{}
    try{ OtbCrashTrail.OnTick(); }catch{}
    return;
   }
   // in-game-wipe: fast-forward the save clock while asleep/admitted
   try{ OtbStatsPanel.OnTick(); }catch{}
   try{ OtbInGameWipe.OnTick(); }catch{}
   try{ OtbPlayerGang.OnTick(); }catch{}
   OtbPerfProbe.Mark("pld.top(queue/save/hotkeys)");
   int __nowMs = Environment.TickCount;
   // Throttled on Environment.TickCount at 250 ms. Int subtraction handles the wrap after about
   // 24.8 days of uptime. Example: TickCount 1000 after a refresh at 700 gives 300, which is at
   // least 250, so it refreshes.
   if(_lastStateCacheRefreshAtMs == 0 || __nowMs - _lastStateCacheRefreshAtMs >= 250){
    _lastStateCacheRefreshAtMs = __nowMs;
    try{ OtbWebServer.RefreshStateCache(); }catch{}
   }
        try{ OtbBigPhoneUI.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.bigphone.ex", __e.Message); }catch{} }
   // When the phone is open, suppress OTHER world side-effects so the player gets the
   // full standalone phone experience without cinematic content firing in the background.
   // CRITICAL: toast feed must NOT be suppressed — player still needs to see notifications
   // while phone is open so they can tap them to navigate.
   if(OtbBigPhoneUI.IsOpen){
    try{ OtbToast.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.toast.ex", __e.Message); }catch{} }
   } else {
   try{ OtbLawyerService.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.lawyer.ex", __e.Message); }catch{} }
   try{ OtbBlockBosses.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.blockbosses.ex", __e.Message); }catch{} }
   try{ OtbFederalEscalation.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.fedraid.ex", __e.Message); }catch{} }
   try{ OtbRobberyTracker.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.robbery.ex", __e.Message); }catch{} }
   try{ OtbToast.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.toast.ex", __e.Message); }catch{} }
   try{ OtbSituationTracker.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.situations.ex", __e.Message); }catch{} }
   try{ OtbControlHub.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.controlhub.ex", __e.Message); }catch{} }
   // Arrow-key poll: only for the web overlay phone when the canonical phone is off.
   if(OtbPhoneApp.UseWebOverlayForPhone && !OtbBigPhoneUI.CanonicalPhoneEnabled && OtbWebServer.HasRequiredWebAssets()){ try{ OtbWebServer.TickLeftArrowPoll(); }catch{} }
   // Web Phone overlay liveness: keep HttpListener + browser in sync.
   // Start/Reload/BeginShow only alive if these get called every frame;
   // phone then stays OPEN forever without auto-recovery.
   if(OtbPhoneApp.UseWebOverlayForPhone && OtbWebServer.HasRequiredWebAssets()){ try{ OtbWebServer.TickHealthCheck(); }catch{} }
   try{ TickSilenceTalkTargetVoice(); }catch{}
   try{ OtbModelWarmer.OnTick(); }catch{}
   {
    // Both feed groups use their own timestamps. The interval comes from the performance mode,
    // with the literal or constant passed in as the base.
    if(_lastFeedLogicAtMs == 0 || __nowMs - _lastFeedLogicAtMs >= OtbPerformanceMode.FeedLogicIntervalMs(250)){
     _lastFeedLogicAtMs = __nowMs;
     try{ OtbLspdFollowup.OnTick(); }catch{}
     try{ OtbTwitterFeed.OnTick(); }catch{}
     try{ OtbRadioNews.OnTick(); }catch{}
     try{ OtbSocialFeed.OnTick(); }catch{}
    }

    if(_lastSlowFeedLogicAtMs == 0 || __nowMs - _lastSlowFeedLogicAtMs >= OtbPerformanceMode.SlowFeedLogicIntervalMs(SLOW_FEED_LOGIC_REFRESH_MS)){
     _lastSlowFeedLogicAtMs = __nowMs;
     try{ OtbBackgroundLife.OnTick(); }catch{}
     try{ OtbSemanticMemory.OnTick(); }catch{}
    }
   }
   OtbPerfProbe.Mark("pld.logic(web/phoneui/feeds)");
   // Skip expensive background world actors while we're actively talking to or arguing with a ped.
   if(!__pgActive){
   // Ride-along reaction queue (only ticks while player is in vehicle)
   try{ TickRideQueue(); }catch{}
   // Keep talk target facing the player (only ticks if conversation has set a look-target)
   try{ UpdateLookAtTarget(); }catch{}
   // Random idle ambient chatter (vendetta/inner-thought reads)
   try{ OtbReactions.OnTick(); }catch{}
   try{ OtbFactionGrudges.OnTick(); }catch{}
   try{ OtbPoliceTactical.OnTick(); }catch{}
   try{ OtbPolicePrecinct.OnTick(); }catch{}
   OtbPerfProbe.Mark("pld.world_a(lookat/react/police)");
   // World-B systems are sampled once per tick. Both world-B blocks use the same flag, so they run
   // or skip together.
   bool __worldB = OtbPerformanceMode.ShouldRunPremiumWorldB(__nowMs);
   if(__worldB){
   try{ if(!OtbSafeMode.ShouldSkip("hoodawareness")) OtbHoodAwareness.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.hoodawareness.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("streetevents")) OtbStreetEvents.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.streetevents.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("npcapproach")) OtbNpcApproach.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.npcapproach.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("dynamicjobs")) OtbDynamicJobs.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.dynamicjobs.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("npcschedules")) OtbNpcSchedules.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.npcschedules.ex", __e.Message); }catch{} }
   try{ OtbAmbientGossip.OnTick(); }catch{}
   try{ if(!OtbSafeMode.ShouldSkip("witnessrevenge")) OtbWitnessRevenge.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.witnessrevenge.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("funerals")) OtbFunerals.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.funerals.ex", __e.Message); }catch{} }
   // The Danger/Log pair brackets the call. If the game dies inside OnTick, the last trail entry
   // is the enter marker with no matching exit.
   try{ OtbCrashTrail.Danger("Tick.streetjustice.enter",""); if(!OtbSafeMode.ShouldSkip("streetjustice")) OtbStreetJustice.OnTick(); OtbCrashTrail.Log("Tick.streetjustice.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.streetjustice.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("beefduel")) OtbBeefDuel.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.beefduel.ex", __e.Message); }catch{} }
   try{ OtbCrashTrail.Danger("Tick.detectivecases.enter",""); if(!OtbSafeMode.ShouldSkip("detectivecases")) OtbDetectiveCases.OnTick(); OtbCrashTrail.Log("Tick.detectivecases.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.detectivecases.ex", __e.Message); }catch{} }
   }
   // Proactive interception on player's phoned truths
   try{ OtbDetectiveResponse.OnTick(); }catch{}
   // Deliver phone-drafted text when player is ready
   try{ OtbPendingDraft.OnTick(); }catch{}
   // Phone Settings: re-covers until Settings+Registry are usable (fixes click-thru / first-frame race)
   try{ OtbPhoneSettings.OnTick(); }catch{}
   // GTA V-style: keep consequence menus forced open while in-game
   try{ OtbWipeMenu.OnTick(); }catch{}
   try{ OtbResetMenu.OnTick(); }catch{}
   // Dissing track recording feature
   try{ OtbDissStudio.OnTick(); }catch{}
   // Garage (auto spawn)
   try{ OtbGarage.OnTick(); }catch{}
   // Muscle layer — snitch / morale
   try{ OtbSnitchToCops.OnTick(); }catch{}
   try{ OtbMorale.OnTick(); }catch{}
   try{ OtbSnitchArrest.OnTick(); }catch{}
   try{ OtbVendettaTracker.OnTick(); }catch{}
   try{ OtbStickup.OnTick(); }catch{}
   if(__worldB){
   try{ OtbCrashTrail.Danger("Tick.activehunt.enter",""); if(!OtbSafeMode.ShouldSkip("activehunt")) OtbActiveHunt.OnTick(); OtbCrashTrail.Log("Tick.activehunt.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.activehunt.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("factionheat")) OtbFactionHeat.OnTick(); }catch{}
   try{ OtbPlayerRep.OnTick(); }catch{}
   try{ if(!OtbSafeMode.ShouldSkip("disstracks")) OtbDissTracks.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.disstracks.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("rivalarcs")) OtbRivalArcs.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.rivalarcs.ex", __e.Message); }catch{} }
   // Cinematic / world-feedback layer
   try{ if(!OtbSafeMode.ShouldSkip("morningbrief")) OtbMorningBrief.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.morningbrief.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("snitchtips")) OtbSnitchTips.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.snitchtips.ex", __e.Message); }catch{} }
   try{ if(!OtbSafeMode.ShouldSkip("deathfeed")) OtbDeathFeed.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.deathfeed.ex", __e.Message); }catch{} }
   }
   OtbPerfProbe.Mark("pld.world_b(events/social)");
   try{ OtbDissDead.OnTick(); }catch{}
   // Hood ethnography — slow passive map (plugs + rep dims)
   try{ if(!OtbSafeMode.ShouldSkip("plugnetwork")) OtbPlugNetwork.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.plugnetwork.ex", __e.Message); }catch{} }
   // Level-2 living block — pickup economy, phone soundscape, corner cameos
   try{ OtbCrashTrail.Danger("Tick.livingblock.enter",""); if(!OtbSafeMode.ShouldSkip("livingblock")) OtbLivingBlock.OnTick(); OtbCrashTrail.Log("Tick.livingblock.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.livingblock.ex", __e.Message); }catch{} }
   // Level-3 quiet tension — displacement, dread, heat visibility, door proof
   try{ OtbCrashTrail.Danger("Tick.quiettension.enter",""); if(!OtbSafeMode.ShouldSkip("quiettension")) OtbQuietTension.OnTick(); OtbCrashTrail.Log("Tick.quiettension.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.quiettension.ex", __e.Message); }catch{} }
   try{ OtbCrashTrail.Danger("Tick.repdims.enter",""); OtbRepDimensions.OnTick(); OtbCrashTrail.Log("Tick.repdims.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.repdims.ex", __e.Message); }catch{} }
   // Level-4 protocol layer — police stops/trunks, jobs, body memory, crash diary
   try{ OtbCrashTrail.Danger("Tick.policeprotocol.enter",""); if(!OtbSafeMode.ShouldSkip("policeprotocol")) OtbPoliceProtocol.OnTick(); OtbCrashTrail.Log("Tick.policeprotocol.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.policeprotocol.ex", __e.Message); }catch{} }
   // Police behavior: cop search scenarios on capture
   try{ OtbCopSearchBehavior.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.copsearch.ex", __e.Message); }catch{} }
   // Level-5 teaming wedge — disguise perception, noise, community capture
   try{ OtbDisguise.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.disguise.ex", __e.Message); }catch{} }
   try{ OtbViralRecorder.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.viral.ex", __e.Message); }catch{} }
   try{ OtbWitnessReport.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.witnessreport.ex", __e.Message); }catch{} }
   try{ OtbHotZones.OnTick(); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.hotzones.ex", __e.Message); }catch{} }
   try{ OtbCrashTrail.Danger("Tick.photocapture.enter",""); OtbPhotoCapture.OnTick(); OtbCrashTrail.Log("Tick.photocapture.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.photocapture.ex", __e.Message); }catch{} }
   try{ OtbCrashTrail.Danger("Tick.mercenary.enter",""); if(!OtbSafeMode.ShouldSkip("mercenary")) OtbMercenary.OnTick(); OtbCrashTrail.Log("Tick.mercenary.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.mercenary.ex", __e.Message); }catch{} }
   // Level-6 realism — drug intoxication effects
   try{ OtbCrashTrail.Danger("Tick.drugeffects.enter",""); OtbDrugEffects.OnTick(); OtbCrashTrail.Log("Tick.drugeffects.exit",""); }catch(Exception __e){ try{ OtbCrashTrail.Log("Tick.drugeffects.ex", __e.Message); }catch{} }
   }
   OtbPerfProbe.Mark("pld.world_c(tension/protocol/misc)");

   try{ OtbCrashTrail.OnTick(); }catch{}
   try{ OtbCrashTrail.HighFreqDanger("Tick.phone.enter",""); }catch{}
   // The phone is polled after all world systems, so anything they opened this tick is visible to
   // it.
   try{
    // Guard: don't let the phone polling AH-webapp actions while world-transition WndProc is running
    // (would let Unfinish/Punish inner navigation race the actual OnSentenceCompleteWorldTransition).
    bool __skipPhone=false; try{ __skipPhone=OtbCriminalRecord.IsSentenceTransitionActive || OtbPoliceProtocol.IsSurrenderTransitionActive; }catch{}
    // A surrender transition also blocks phone polling here, though only the sentence transition
    // triggered the early return above.
    if(__skipPhone){
     try{ OtbPhoneApp.ForceCloseForWorldTransition("outer-world-transition"); }catch{}
     try{ OtbBigPhoneUI.ForceCloseForWorldTransition("outer-world-transition"); }catch{}
     try{ OtbCrashTrail.DangerForce("Tick.phone.skip_worldTransition",""); }catch{}
    } else {
     // OtbPhoneApp.OnTick is not wrapped in its own catch with a log. An exception is swallowed by
     // the outer catch, and the exit marker is still written.
     OtbPhoneApp.OnTick();
    }
   }catch{}
   try{ OtbCrashTrail.Log("Tick.phone.exit",""); }catch{}
   OtbPerfProbe.Mark("pld.phone");


   try{
    // SKIP expensive housekeeping while a ped is locked for conversation:
    // pruning iterates 100 NPCs, TickAutoGreet iterates nearby roster.
    if(!__pgActive){
      try{ OtbCrashTrail.HighFreqDanger("Tick.prune.enter",""); }catch{}
      PruneExpired();
      TickAutoGreetCustomers();
      try{ OtbCrashTrail.Log("Tick.prune.exit",""); }catch{}
    }
    // FIX#30: clear pedSpeaking if it's been stuck for too long (5s) without audio playing.
    // Guards against the race where TTS audio is aborted but pedSpeaking never clears.
    // The playback flag (currentTtsOutput != null) is the source of truth: audio still pending.
    try{ if(pedSpeaking){ int __psHeld = Environment.TickCount - pedSpeakingSetAtMs; bool __psAudio = (currentTtsOutput != null); if(__psHeld > 5000 && !__psAudio){ try{ OtbCrashTrail.Danger("PedSpeaking.forceClear","heldMs="+__psHeld); }catch{} pedSpeaking=false; } } }catch{}
    // FIX#31: clear requestInFlight if it's been held for 8s without completing.
    // 8s covers free-mode Claude Opus first-token (~2-4s) plus 2 vendor rotations.
    // Don't clear while TTS audio is still playing (pedSpeaking is true).
    try{ if(requestInFlight){ int __rifHeld = Environment.TickCount - requestInFlightSetAtMs; bool __rifAtm2 = llmStreamActive && (Environment.TickCount - llmStreamActiveSetAtMs) < 8000; if(__rifHeld > 8000 && !pedSpeaking && !__rifAtm2){ try{ OtbCrashTrail.Danger("RequestInFlight.forceClear","heldMs="+__rifHeld+" streamActive="+llmStreamActive); }catch{} requestInFlight=false; llmStreamActive=false; try{ UI.ShowSubtitle("",1); }catch{} } } }catch{}
    // Conversation lock — timeout, chaos recovery, dead-ped cleanup
    try{
     // Idle timeout: release lock after prolonged idle (no dialog action).
     // Tied to the last dialog ACTION (started round, presented Deal/Exit, etc.), not to subtitle visibility.
     // Read GTA clock, not Environment.TickCount, because lastDialogActionAtGameTime is set from GTA.Game.GameTime.
     // Mixing real-time ticks (ms since boot, hours) against save-game clock (ms since save created, often days)
     // overflowed into negative-millions measurements and force-cleared the lock within 1ms of bootstrap.
     if(lockedPedHandle!=0){
      // If GameTime throws, __nowGt stays 0, the idle time goes negative, and it never trips the
      // 60 s limit. Only a missing ped clears the lock on that tick.
      int __nowGt=0;
      try{ __nowGt=GTA.Game.GameTime; }catch{}
      // Both sides come from GTA.Game.GameTime, so the subtraction stays on one clock. Int
      // wraparound still gives the right gap as long as the real gap is under about 24 days.
      int __idleMs = __nowGt - lastDialogActionAtGameTime;
      // The ped starts as gone. Any failure resolving the handle therefore counts as missing and
      // releases the lock.
      bool __pedGone=true;
      try{
       var __pc=(GTA.Ped)GTA.Entity.FromHandle(lockedPedHandle);
       if(__pc!=null && __pc.Exists() && !__pc.IsDead) __pedGone=false;
      }catch{}
      // Voice round in progress (HANDS-FREE) → RESET the clock instead of force-clearing.
      // Without this, PremiumLiveDialog clears the lock 60s after lastDialogActionAtGameTime was set,
      // which is BEFORE FinishLockedHandsfree has emitted Stage C — so the player's reply gets dropped
      // on the floor and the per-attempt vendor rotation can never fire. Re-set the action time so the
      // ped stays locked for the full vendor-recovery / Exit-button window.
      if(handsfreeActive && !__pedGone){
       lastDialogActionAtGameTime=__nowGt;
      } else if(__idleMs > 60000 || __pedGone){
       try{ OtbCrashTrail.DangerForce("ConvoLock.forceClear","idleMs="+__idleMs+" pedGone="+__pedGone+" handle="+lockedPedHandle); }catch{}
       lockedPedHandle=0; currentTalkTarget=null; pedSpeaking=false;
       requestInFlight=false; handsfreeActive=false;
       if(whisperRecording){ try{ waveIn?.StopRecording(); }catch{} whisperRecording=false; }
      }
     }
     // pedSpeaking held for >10s → definitely stuck
     if(pedSpeaking && (Environment.TickCount - pedSpeakingSetAtMs) > 10000){
      try{ OtbCrashTrail.DangerForce("PedSpeaking.forceClear","heldMs="+(Environment.TickCount-pedSpeakingSetAtMs)); }catch{}
      pedSpeaking=false;
     }
    }catch{}
    try{ OtbCrashTrail.HighFreqDanger("Tick.lock.enter",""); }catch{}
    // The lock, mic and text ticks run after the stuck-state clearing, so they see the corrected
    // flags on the same tick.
    TickConversationLock();
    try{ OtbCrashTrail.Log("Tick.lock.exit",""); }catch{}
    try{ OtbConversationCamera.OnTick(); }catch{}
    try{ OtbCrashTrail.HighFreqDanger("Tick.mic.enter",""); }catch{}
    TickMicInput();
    try{ OtbCrashTrail.Log("Tick.mic.exit",""); }catch{}
    try{ OtbCrashTrail.HighFreqDanger("Tick.text.enter",""); }catch{}
    TickTextInput();
    try{ OtbCrashTrail.Log("Tick.text.exit",""); }catch{}
   }catch{}
   } // end else (normal world logic - skipped while phone is open)
  }
  // Public probe: is the player CURRENTLY engaged with a ped (locked, hands-free, in-flight, or speaking)?
  // Used by runtimes outside PremiumLiveDialog.Tick (e.g. OtbNarcsIntercept.Tick) to skip while a
  // conversation is active — prevents the Narc-Intercept bootstrap from getting wedged on a ped the
  // player is actually talking to (saw Drama 1: NARC-INTERCEPT looped 12 PARAMEDIC pickers without
  // ever clearing because the player was locked in a ped conversation: Claude API calls and voice
  // input continued while the narc loop kept firing). Read-only — never mutates lock state.
  public static bool IsConversationActive(){
   // Read-only. Any exception reports no conversation rather than blocking callers.
   try{ return (lockedPedHandle!=0 || handsfreeActive || requestInFlight || pedSpeaking); }catch{ return false; }
  }
  // Quick-press emergency interrupt: stop everything that's currently
  // talking and exit hands-free listening. Used by the E (Triage) and
  // J (Hitmen) keybinds so the player who's already in a long ramble
  // with a ped (FIRST, ER) doesn't have to wait for the LLM stream to
  // finish before triage acts. The ramble's already-in-progress reply
  // is cut short — context still saved as a normal conversation,
  // and triage's "got your call, narrow it down" speech takes over
  // within ~200ms.
  public static void InterruptForEmergency(string reason){
   try{
    try{ OtbCrashTrail.Log("LiveDialog.emergencyInterrupt", reason ?? ""); }catch{}
    // Cut any in-flight TTS — ElevenLabs / NAudio voice as well as
    // the SpeakAsync fallback voice that some rambles use.
    try{ StopCurrentTts(); }catch{}
    try{ if(synthesizer != null) synthesizer.SpeakAsyncCancelAll(); }catch{}
    // Exit hands-free listening — without this, the player's mic
    // would still be live and the next finished utterance would
    // get routed into the ramble pipeline (a LLM call running in
    // the background) — exactly the wasted call this whole feature
    // tries to avoid.
    try{ ExitHandsfreeMode(reason ?? "emergency"); }catch{}
    // Clear the in-flight guard so the next Say() / inner text path
    // doesn't see a phantom "request still running" state. The
    // background LLM Task that was running for this ped will still
    // finish and return, but its ContinueHandsFreeConversation
    // continuation is dropped (stillExists check / handsfreeActive
    // gate), so the result is discarded cleanly.
    try{ requestInFlight = false; }catch{}
    try{ pedSpeaking = false; }catch{}
    // The flag is cleared without calling StopRecording, unlike the lock clears in Tick. Stopping
    // the device is left to ExitHandsfreeMode.
    try{ whisperRecording = false; }catch{}
   }catch{}
  }

  // Fresh-session reset of the convo state machine.
  // Called from Start() (full bootstrap) AND from OtbCrashRecovery.TryAutoRecoverOnLoad (reload-safe).
  // Without this, disposing entities mid-run leaves pedSpeaking=true / lockedPedHandle=N /
  // whisperRecording=true / STT waveIn pointing at the old player → dead STT, hung lock, dead-ped kick.
  // Audited 2026-07-26: phone open-close-open, endless-chat state-reset pattern. Fix #8.
  public static void ResetConvoStateForFreshSession(){
   try{ OtbCrashTrail.DangerForce("ConvoState.freshSessionReset",""); }catch{}
   try{ OtbConversationCamera.Release(); }catch{}
   try{ lockedPedHandle=0; }catch{}
   try{ currentTalkTarget=null; }catch{}
   try{ pedSpeaking=false; }catch{}
   try{ requestInFlight=false; }catch{}
   try{ handsfreeActive=false; }catch{}
   try{ whisperRecording=false; }catch{}
   // The TTS objects are dropped without being disposed. The 5 s speaking rule then treats audio
   // as not playing.
   try{ currentTtsOutput=null; }catch{}
   try{ currentTtsReader=null; }catch{}
   try{ currentTtsStream=null; }catch{}
   try{ speechInitialized=false; }catch{}
   try{ _speechFailLogged=false; }catch{}
   // CRITICAL: force-reinit STT mic so the new character gets a fresh WaveInEvent bound to the new ped
   try{ waveIn=null; }catch{}
   try{ dictationWaveIn=null; }catch{}
   try{ OtbCrashTrail.DangerForce("ConvoState.speechReinitForced","speechInitialized=false, waveIn nulled"); }catch{}
  }
  // Full bootstrap: a fresh session, then the speech engine (SAPI voice and recognizer, plus the
  // 16 kHz mono mic capture that the streaming STT engines and handsfree listen with).
  public static void Start(){
   ResetConvoStateForFreshSession();
   try{ synthesizer=new SpeechSynthesizer(); synthesizer.SetOutputToDefaultAudioDevice(); }catch{ synthesizer=null; }
   try{ recognizer=new SpeechRecognitionEngine(); recognizer.LoadGrammar(new DictationGrammar()); recognizer.SetInputToDefaultAudioDevice(); recognizer.SpeechRecognized+=OnSpeechRecognized; }catch{}
   string __stt=(SttEngine??"sapi").ToLowerInvariant();
   if(__stt=="whisper"||__stt=="groq"){
    try{ waveIn=new NAudio.Wave.WaveInEvent{ WaveFormat=new NAudio.Wave.WaveFormat(16000,16,1), BufferMilliseconds=50 }; waveIn.DataAvailable+=OnWhisperAudio; }catch{ waveIn=null; }
   }
   speechInitialized=true;
  }
  /// <summary>
  /// COMMUNITY FIX: Backup runtime check to ensure whoever the player is talking to
  /// stops making random background chatter (barks from PED natives or subtitle leaks).
  /// </summary>
  private static void TickSilenceTalkTargetVoice(){
   try{
    // 1. ALways silence the current active talk target forcefully
    var target = currentTalkTarget;
    int __now = Environment.TickCount;
    if(target != null){
     try{
      if(target.Exists() && !target.IsDead){
       try{ Function.Call(Hash.STOP_CURRENT_PLAYING_AMBIENT_SPEECH,target); }catch{}
       try{ Function.Call((Hash)0x9A53DED9921DE990UL,target,0); }catch{}
       try{ _lastSilencedPedHandle = target.Handle; }catch{}
       // _convoEndedAtMs is refreshed every tick while the target lives. The 5 s grace window
       // therefore counts from the last tick the target was still set.
       _convoEndedAtMs = __now;
       // Returning here skips the grace-window branch, so only one ped is silenced per tick.
       return;
      }
     }catch{}
    }
    // 2. If the target dropped off the convo pointer but we just talked with a ped ≤5s ago, keep it silenced to prevent late barks
    if(_lastSilencedPedHandle != 0 && (__now - _convoEndedAtMs) < 5000){
     try{
      var pend = (GTA.Ped)GTA.Entity.FromHandle(_lastSilencedPedHandle);
      if(pend!=null && pend.Exists() && !pend.IsDead){
       try{ Function.Call(Hash.STOP_CURRENT_PLAYING_AMBIENT_SPEECH,pend); }catch{}
       try{ Function.Call((Hash)0x9A53DED9921DE990UL,pend,0); }catch{}
      }
     }catch{}
    } else if(_lastSilencedPedHandle != 0 && (__now - _convoEndedAtMs) >= 5000){
     _lastSilencedPedHandle = 0;
    }
   }catch{}
  }

  // Returns true when the supplied ped is sitting in the same vehicle instance as the player.
  // Used to gate the necessity of TaskEnterVehicle for riders (otherwise Claude deadlocks the
  // LLM cycle waiting for the ped to "enter"). Lightweight native light-weight property check.
  public static bool IsRidingWithPlayer(GTA.Ped ped){
   // Every lookup is guarded, and any failure yields false, so callers treat an uncertain state as
   // not riding.
   if(ped == null) return false;
   try{
    bool alive=false;
    try{ alive = ped.Exists() && !ped.IsDead; }catch{}
    if(!alive) return false;
    bool pedInVeh=false;
    try{ pedInVeh = ped.IsInVehicle(); }catch{}
    if(!pedInVeh) return false;
    GTA.Ped player=null;
    try{ player = LSL.player?.Character; }catch{}
    if(player==null) return false;
    bool playerAlive=false;
    try{ playerAlive = player.Exists() && !player.IsDead; }catch{}
    if(!playerAlive) return false;
    bool playerInVeh=false;
    try{ playerInVeh = player.IsInVehicle(); }catch{}
    if(!playerInVeh) return false;
    GTA.Vehicle pv = null; GTA.Vehicle pedVeh = null;
    try{ pv = player.CurrentVehicle; }catch{}
    try{ pedVeh = ped.CurrentVehicle; }catch{}
    if(pv==null||pedVeh==null) return false;
    bool pvExists=false; bool pvOk=false;
    try{ pvExists = pv.Exists(); }catch{}
    try{ pvOk = pedVeh.Exists(); }catch{}
    if(!pvExists || !pvOk) return false;
    int pvHandle = 0; int pedVehHandle = 0;
    try{ pvHandle = pv.Handle; }catch{}
    try{ pedVehHandle = pedVeh.Handle; }catch{}
    // Vehicles are compared by handle, not by reference. Two wrappers for the same car therefore
    // match, and a zero handle never matches.
    return pvHandle != 0 && pedVehHandle != 0 && pvHandle == pedVehHandle;
   }catch{ return false; }
  }

  // Called after the reply has been displayed and spoken: hold the ped in place so the dialog can continue.
  private static void LockPedInConversation(GTA.Ped ped){
   if(ped == null) return;
   try{
    bool alive=false;
    try{ alive = ped.Exists() && !ped.IsDead; }catch{}
    if(!alive) return;
    // Non-human peds are never locked, so lockedPedHandle keeps its old value.
    try{ if(!ped.IsHuman){ OtbCrashTrail.Log("LockPed.notHuman","h="+ped.Handle); return; } }catch{}
    int newHandle=0;
    try{ newHandle = ped.Handle; }catch{}
    if(newHandle==0) return;
    // Only one ped is locked at a time. A previous different ped is released before the new handle
    // is stored. Re-locking the same ped skips the release.
    if(lockedPedHandle!=0 && lockedPedHandle!=newHandle){
     try{ ReleaseLockedPed(lockedPedHandle); }catch{}
    }
    // ── RIDER / IN-VEHICLE GUARD ──────────────────────────────────────────────
    // The original Ped.Task.ClearAll / StandStill / LookAt chain is wrong for a ped already
    // seated in a vehicle: it erases the rideshare driveraway / escape-with-you task and
    // Claude tells the player they're ready while the car is still parked — model output
    // is "ready to roll" but GTA's task tree contradicts. We detect ride-along via the ped's
    // current-vehicle handle matching the player's. Ride-along tasks are then PRESERVED and
    // the dialog re-asserts them; ped keeps the car moving toward dropoff.
    // Three cases handled:
    //   1) Ped is in the SAME vehicle as the player (rider/escape-with-you) → preserve current
    //      vehicle tasks; only set persistence + block events so Claude can extend the ride.
    //   2) Ped is in ANY vehicle (driver / passenger of someone else's car, e.g. lawyer in
    //      the player's car, snitch in a cop car, plug driving by) → preserve Task tree;
    //      only set persistence / BlockPermanentEvents.
    //   3) Ped is OUT of vehicle → apply the original Task takeover chain (clear, freeze,
    //      look-at, face player) so the conversation can begin cleanly.
    bool isInVehicle = false;
    try{ isInVehicle = ped.IsInVehicle(); }catch{}
    bool ridingWithPlayer = false;
    try{ ridingWithPlayer = IsRidingWithPlayer(ped); }catch{}
    // SCENARIO GUARD: if the ped is already executing a GTA ambient scenario (e.g. WORLD_HUMAN_DRUG_DEALER
    // set by NarcsIntercept after world-transition drift window expired), skip ClearAll so the natural
    // scenario loop is not interrupted. The model already has currentScenarioHint wired into the prompt
    // (TryLoadLockedTextRoundContext reads CurrentScenario.Name from the live ped state) — we just don't
    // erase its scenario state by running ClearAll() or TurnTo(player).
    bool inScenario=false;
    // When the scenario check throws, inScenario stays false, so the full takeover chain runs.
    try{ inScenario = Function.Call<bool>(NativeHashHelper.FromLong(0x1BF094736DD62C2E),ped); }catch{}
    if(inScenario){
     try{ OtbCrashTrail.Log("LockPed.scenario","h="+newHandle+" — skip task chain"); }catch{}
    }
    // The task takeover runs only for a ped on foot, not in a vehicle and not in a scenario. Peds
    // in a vehicle or a scenario keep their current tasks.
    if(!ridingWithPlayer && !isInVehicle && !inScenario){
     // Not riding — apply the original takeover chain.
     GTA.Ped player=null; try{ player=LSL.player?.Character; }catch{}
     try{ ped.Task.ClearAll(); }catch{}
     // -1 makes StandStill, LookAt and TurnTo last indefinitely, until the ped is released or its
     // tasks are cleared.
     try{ ped.Task.StandStill(-1); }catch{}
     if(player!=null){ try{ ped.Task.LookAt(player,-1); }catch{} }
     if(player!=null){ try{ ped.Task.TurnTo(player,-1); }catch{} }
    }
    // Persistence + permanent-event blocks always set (cheap, non-destructive).
    try{ ped.BlockPermanentEvents=true; }catch{}
    // Persistence keeps the engine from despawning a locked ped during the conversation.
    try{ ((GTA.Entity)ped).IsPersistent=true; }catch{}
    lockedPedHandle=newHandle;
    // A pickup locks because the player actually talked to them — exempt from atmospheric cleanup.
    // Without this, NightTension/ChaosCleanup/NarcsDowngrade could despawn the ped mid-walk and
    // Claude's route-chatter would land on a corpse. Real-player evidence: Chain 7, 2026-07-26.
    try{ OtbCore.NpcRecord __lockRec = OtbCore.GetOrCreateRecord(ped); if(__lockRec!=null) __lockRec.HasConversed=true; }catch{}
    // The expiry is measured in game time, the same clock as the idle check in Tick.
    lockExpiresAtGameTime=GTA.Game.GameTime+CONVERSATION_LOCK_TIMEOUT_MS;
    lastLockRefreshAtGameTime=GTA.Game.GameTime;
    cleanRefreshStreak=0;
    // The lip-sync marker is kept only when it already belongs to this ped. Otherwise it is reset,
    // so lip sync restarts for the new lock.
    if(lipSyncStartedForLockHandle!=newHandle) lipSyncStartedForLockHandle=0;
   }catch{}
  }
 }
}
