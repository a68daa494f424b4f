/*
 * Keeps at most one ped locked in a live spoken conversation and runs the microphone modes that
 * feed it. The lock is the shared lockedPedHandle plus a game-time expiry. TickConversationLock
 * drops or releases the lock on death, timeout or distance, and keeps the ped turned toward the
 * player. ReleaseLockedPed hands a ped back to the game unless another system still holds it.
 * TickAutoGreetCustomers opens a conversation once per nearby customer. TickMicInput reads
 * push-to-talk input every tick and, by PttMode, toggles handsfree capture or starts and stops a
 * single mic session; enter, re-arm and exit all share waveIn and the VAD buffers guarded by
 * vadLock.
 */
using System;
using System.IO;
using System.Speech.Recognition;
using GTA;
using GTA.Math;
using GTA.Native;
using NAudio.Wave;
using NAudio.Utils;

namespace RaldaLia;

internal static partial class PremiumLiveDialog
{
    /// <summary>
    /// Extends the lock to CONVERSATION_LOCK_TIMEOUT_MS past the current game time while the locked
    /// ped is alive. If the handle no longer resolves to a live entity, it only zeroes the handle
    /// and does not call ReleaseLockedPed. A FromHandle failure leaves entity null, so isAlive
    /// stays false and the lock is cleared.
    /// </summary>
    private static void RefreshLockedPed()
    {
        if (lockedPedHandle == 0)
        {
            return;
        }
        try
        {
            Entity entity = null;
            try
            {
                entity = Entity.FromHandle(lockedPedHandle);
            }
            catch
            {
            }
            bool isAlive = false;
            try
            {
                isAlive = entity != null && entity.Exists() && !entity.IsDead;
            }
            catch
            {
            }
            if (!isAlive)
            {
                lockedPedHandle = 0;
            }
            else
            {
                // This is the only place in this file that moves lockExpiresAtGameTime forward.
                // TickConversationLock releases the ped once GameTime passes this value.
                lockExpiresAtGameTime = Game.GameTime + CONVERSATION_LOCK_TIMEOUT_MS;
                lastLockRefreshAtGameTime = Game.GameTime;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Takes the handle as a parameter and never touches lockedPedHandle, so callers zero the field
    /// themselves. The checks run in a fixed order. Tasks are cleared only if no other system is
    /// using the ped. Committed or car-intimacy peds stay held and the method returns. Otherwise
    /// permanent events are unblocked. Vendetta targets stay persistent, and every other ped is
    /// made non-persistent and marked no longer needed so the game can despawn it.
    /// </summary>
    private static void ReleaseLockedPed(int pedHandle)
    {
        if (pedHandle == 0)
        {
            return;
        }
        try
        {
            Entity entity = Entity.FromHandle(pedHandle);
            if (entity == null)
            {
                return;
            }
            // Handles that resolve to a non-ped entity, or to a ped that no longer exists, are
            // left alone.
            Ped ped = entity as Ped;
            if (ped == null || !ped.Exists())
            {
                return;
            }
            // Each status query has its own try, so a query that throws counts as false and does
            // not stop the release.
            bool isEngaging = false;
            try
            {
                isEngaging = OtbMercenary.IsActivelyEngaging(ped);
            }
            catch
            {
            }
            bool inVehicle = false;
            try
            {
                inVehicle = ped.IsInVehicle();
            }
            catch
            {
            }
            bool isCommitted = false;
            try
            {
                isCommitted = OtbActionCommitment.IsCommitted(pedHandle);
            }
            catch
            {
            }
            bool inCarIntimacy = false;
            try
            {
                inCarIntimacy = OtbCarIntimacy.IsActiveFor(pedHandle);
            }
            catch
            {
            }
            // Skipping ClearAll in these cases keeps combat, driving or scripted tasks owned by
            // those systems running.
            if (!isEngaging && !inVehicle && !isCommitted && !inCarIntimacy)
            {
                try
                {
                    ped.Task.ClearAll();
                }
                catch
                {
                }
            }
            // A ped that is still committed to an action or in a car-intimacy scene keeps blocked
            // events, persistence and its task, so those systems keep control after the
            // conversation ends.
            if (isCommitted || inCarIntimacy)
            {
                try
                {
                    ped.BlockPermanentEvents = true;
                }
                catch
                {
                }
                try
                {
                    ped.IsPersistent = true;
                }
                catch
                {
                }
                try
                {
                    ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                }
                catch
                {
                }
                return;
            }
            try
            {
                ped.BlockPermanentEvents = false;
            }
            catch
            {
            }
            // Vendetta targets get their events back but stay persistent, so the game does not
            // despawn them.
            if (OtbVendettaTracker.IsVendettaTarget(ped))
            {
                try
                {
                    ped.IsPersistent = true;
                }
                catch
                {
                }
                try
                {
                    ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                }
                catch
                {
                }
                return;
            }
            try
            {
                ped.IsPersistent = false;
            }
            catch
            {
            }
            try
            {
                // Marking the ped no longer needed lets the game reclaim it. This runs only after
                // persistence has been turned off.
                ped.MarkAsNoLongerNeeded();
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when a lock is held and the handle matches it. A zero handle never
    /// matches, even against an empty lock.
    /// </summary>
    public static bool IsActiveConvoTarget(int pedHandle)
    {
        try
        {
            if (lockedPedHandle == 0 || pedHandle == 0)
            {
                return false;
            }
            return lockedPedHandle == pedHandle;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null, or a ped whose Handle read throws, gives false.
    /// </summary>
    public static bool IsActiveConvoTarget(Ped p)
    {
        try
        {
            if (p == null)
            {
                return false;
            }
            return IsActiveConvoTarget(p.Handle);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs every tick while a lock is held, with the checks in order. A missing or dead ped just
    /// clears the handle. An expired lock is released. A ped that is not riding with the player is
    /// released once it is farther than CONVERSATION_BREAK_DISTANCE_M. A surviving lock re-issues
    /// the face and look tasks at a throttled rate. Any unexpected exception drops the lock without
    /// releasing the ped.
    /// </summary>
    private static void TickConversationLock()
    {
        if (lockedPedHandle == 0)
        {
            return;
        }
        int gameTime = Game.GameTime;
        try
        {
            Entity entity = Entity.FromHandle(lockedPedHandle);
            // There is nothing to hand back for a missing or dead ped, so the handle is zeroed
            // without ReleaseLockedPed.
            if (!(entity != null && entity.Exists()) || entity.IsDead)
            {
                lockedPedHandle = 0;
                return;
            }
            // Ticking alone never extends the lock; only RefreshLockedPed moves the expiry. An
            // idle conversation therefore ends here.
            if (gameTime > lockExpiresAtGameTime)
            {
                ReleaseLockedPed(lockedPedHandle);
                lockedPedHandle = 0;
                return;
            }
            Ped ped = entity as Ped;
            // A ped riding with the player skips both the distance break and the face-player tasks
            // below.
            bool ridingWithPlayer = false;
            try
            {
                ridingWithPlayer = ped != null && IsRidingWithPlayer(ped);
            }
            catch
            {
            }
            if (!ridingWithPlayer)
            {
                Ped playerPed = null;
                try
                {
                    playerPed = LSL.player?.Character;
                }
                catch
                {
                }
                // If the player character cannot be read, the distance check is skipped and the
                // lock survives this tick.
                if (playerPed != null)
                {
                    Vector3 playerPos = Vector3.Zero;
                    try
                    {
                        playerPos = playerPed.Position;
                    }
                    catch
                    {
                    }
                    // Starts at float.MaxValue, so a throwing position read counts as out of range
                    // and releases the ped.
                    float distance = float.MaxValue;
                    try
                    {
                        distance = entity.Position.DistanceTo(playerPos);
                    }
                    catch
                    {
                    }
                    if (distance > CONVERSATION_BREAK_DISTANCE_M)
                    {
                        try
                        {
                            ReleaseLockedPed(lockedPedHandle);
                        }
                        catch
                        {
                        }
                        lockedPedHandle = 0;
                        return;
                    }
                }
            }
            // Only stamps lastLockRefreshAtGameTime, at most once per 8000 ms of game time. It
            // does not change the expiry.
            if (gameTime - lastLockRefreshAtGameTime > 8000)
            {
                lastLockRefreshAtGameTime = gameTime;
            }
            // This throttle uses Environment.TickCount wall-clock milliseconds, not game time. A
            // zero stamp makes the first tick fire at once. The int subtraction stays correct when
            // TickCount wraps.
            int nowMs = Environment.TickCount;
            if (_lastFacePlayerAtMs == 0 || nowMs - _lastFacePlayerAtMs > FACE_PLAYER_REFRESH_MS)
            {
                _lastFacePlayerAtMs = nowMs;
                try
                {
                    Ped target = ped;
                    Ped playerCharacter = null;
                    try
                    {
                        playerCharacter = LSL.player?.Character;
                    }
                    catch
                    {
                    }
                    bool targetRiding = false;
                    try
                    {
                        targetRiding = target != null && IsRidingWithPlayer(target);
                    }
                    catch
                    {
                    }
                    if (target != null && playerCharacter != null && !targetRiding && target.Exists() && !target.IsDead)
                    {
                        try
                        {
                            // The turn duration equals the refresh period, so each task runs about
                            // until the next refresh re-issues it.
                            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, target.Handle, playerCharacter.Handle, FACE_PLAYER_REFRESH_MS);
                        }
                        catch
                        {
                        }
                        try
                        {
                            // The look-at task uses the same duration as the turn, so both tasks
                            // expire together.
                            Function.Call(Hash.TASK_LOOK_AT_ENTITY, target.Handle, playerCharacter.Handle, FACE_PLAYER_REFRESH_MS, 2048, 3);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
            // The lock is dropped here without ReleaseLockedPed, so the ped keeps whatever flags
            // it had.
            lockedPedHandle = 0;
        }
    }

    /// <summary>
    /// Greets each customer handle once, when the customer is alive and within AutoGreetDistanceM.
    /// A greeting shows the opener as a subtitle, speaks it, locks the ped and stores the opener in
    /// openerSeedByPed. The loop does not stop after a greeting, so several customers in range on
    /// one tick are each greeted and passed to LockPedInConversation in list order.
    /// </summary>
    private static void TickAutoGreetCustomers()
    {
        if (!AutoGreetEnabled)
        {
            return;
        }
        if (LSL.customers == null)
        {
            return;
        }
        if (LSL.player == null || LSL.player.Character == null)
        {
            return;
        }
        Vector3 playerPos = LSL.player.Character.Position;
        foreach (Customer customer in LSL.customers)
        {
            if (customer == null || customer.Ped == null)
            {
                continue;
            }
            bool exists = false;
            try
            {
                // Existence is checked through the native before any ped property is read. A
                // failed check skips the customer.
                exists = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, customer.Ped);
            }
            catch
            {
            }
            if (!exists)
            {
                continue;
            }
            int handle;
            try
            {
                handle = customer.Ped.Handle;
            }
            catch
            {
                continue;
            }
            if (handle == 0)
            {
                continue;
            }
            // A handle is added only once a greeting fires, so customers who are still out of
            // range are rechecked every tick.
            if (greetedCustomerHandles.Contains(handle))
            {
                continue;
            }
            bool isDead;
            try
            {
                isDead = customer.Ped.IsDead;
            }
            catch
            {
                // A throwing IsDead read is treated as dead and the customer is skipped.
                isDead = true;
            }
            if (isDead)
            {
                continue;
            }
            float distance = float.MaxValue;
            try
            {
                // Leaves a crash-trail breadcrumb carrying the handle just before the position
                // read.
                OtbCrashTrail.Danger("AutoGreet.Position", "h=" + handle);
            }
            catch
            {
            }
            try
            {
                distance = customer.Ped.Position.DistanceTo(playerPos);
            }
            catch
            {
                distance = float.MaxValue;
            }
            // Written as a negation, so a customer at exactly AutoGreetDistanceM is greeted. A
            // failed read leaves float.MaxValue, which skips the customer.
            if (!(distance > AutoGreetDistanceM))
            {
                // The handle is recorded before speaking, so a later throw in this block still
                // prevents a repeat greeting.
                greetedCustomerHandles.Add(handle);
                // A null drug becomes "drugs". An amount of 5 becomes "5 grams".
                string drugName = ((customer.Drug != null) ? customer.Drug.Name : "drugs");
                string amountStr = customer.amount + " grams";
                string opener = BuildCustomerOpener(customer.Archetype?.DisplayName, drugName, amountStr);
                try
                {
                    UI.ShowSubtitle("~b~Customer:~s~ " + opener, 5000);
                }
                catch
                {
                }
                SpeakResponse(opener, customer.Ped, "buy");
                LockPedInConversation(customer.Ped);
                openerSeedByPed[handle] = opener;
            }
        }
    }

    /// <summary>
    /// Lowercases the archetype name and tests substrings group by group; the first matching group
    /// supplies the four candidate lines. For example, "College Junkie" matches the junkie group
    /// before the college group is checked. A null name becomes "", which matches no group and
    /// falls to the generic lines.
    /// </summary>
    private static string BuildCustomerOpener(string archetypeName, string drugName, string amountStr)
    {
        string archetype = (archetypeName ?? "").ToLowerInvariant();
        string[] lines;
        // The double negation reads as "contains junkie, addict or tweak". The later branches
        // follow the same pattern with their own words.
        if (!(!archetype.Contains("junkie") && !archetype.Contains("addict")) || archetype.Contains("tweak"))
        {
            lines = new string[4]
            {
                "Ay cuh you holdin? I need " + amountStr + " of that " + drugName + ", I'm tweakin'.",
                "Bro please tell me you got " + amountStr + " of " + drugName + ", I'm rocked rn.",
                "Yo twin I need " + amountStr + " of " + drugName + " on God, I'll pay whatever.",
                "My boy lemme cop " + amountStr + " of " + drugName + " quick, I'm bouta lose it."
            };
        }
        else if (!(!archetype.Contains("college") && !archetype.Contains("student") && !archetype.Contains("party")) || archetype.Contains("hipster"))
        {
            lines = new string[4]
            {
                "Yo bro you slangin? Need " + amountStr + " of " + drugName + " for the function tonight.",
                "Ay can I cop " + amountStr + " of that " + drugName + "? Big move this weekend, no cap.",
                "Wassup g, lemme grab " + amountStr + " of " + drugName + " real quick.",
                "Bro hookup time — " + amountStr + " of " + drugName + " for the squad tonight."
            };
        }
        else if (!(!archetype.Contains("working") && !archetype.Contains("blue") && !archetype.Contains("collar")) || archetype.Contains("trade"))
        {
            lines = new string[4]
            {
                "Ay bro lemme run " + amountStr + " of " + drugName + " off you real quick, off the clock.",
                "What's good twin, I need " + amountStr + " of " + drugName + " after this shift.",
                "My boy, " + amountStr + " of " + drugName + ", price right?",
                "Yo can you front me " + amountStr + " of " + drugName + "? Payday Friday."
            };
        }
        else if (!(!archetype.Contains("gang") && !archetype.Contains("thug")) || archetype.Contains("hustler"))
        {
            lines = new string[4]
            {
                "Ay g, " + amountStr + " of " + drugName + ", what's the play.",
                "Lemme see " + amountStr + " of " + drugName + " bro, real ones move quick.",
                "Twin, hit me with " + amountStr + " of " + drugName + ", ion got all day.",
                "Cuh, " + amountStr + " of " + drugName + ", make it clean."
            };
        }
        else if (!(!archetype.Contains("tourist") && !archetype.Contains("rich") && !archetype.Contains("celeb")) || archetype.Contains("yuppie"))
        {
            lines = new string[4]
            {
                "Excuse me — are you the guy? I'd like " + amountStr + " of " + drugName + " please.",
                "Hey, my buddy said you can hook up " + amountStr + " of " + drugName + "?",
                "How much for " + amountStr + " of " + drugName + "? Quality stuff I hope.",
                "Look, I'll make it worth it. " + amountStr + " of " + drugName + ", and discretion."
            };
        }
        else
        {
            lines = new string[4]
            {
                "Ay yo, you holdin? " + amountStr + " of " + drugName + ".",
                "Lemme cop " + amountStr + " of " + drugName + " real quick fam.",
                "My boy, " + amountStr + " of " + drugName + ", what's the move?",
                "Yo twin, hit me with " + amountStr + " of " + drugName + "."
            };
        }
        // Next(4) returns 0 to 3, so each of the four lines is equally likely.
        return lines[LSL.rnd.Next(lines.Length)];
    }

    /// <summary>
    /// Runs every tick in a fixed order. It bails if speech never initialised. It then self-heals a
    /// stalled handsfree mic, merges every push-to-talk source into justPressed and held, and ticks
    /// proximity open mic. Finally it dispatches on mode: handsfree toggles on a press, toggle
    /// starts or stops on a press, and any other mode acts as hold-to-talk.
    /// </summary>
    private static void TickMicInput()
    {
        if (!speechInitialized)
        {
            // _speechFailLogged is never reset here, so the skip is logged once per session.
            if (!_speechFailLogged)
            {
                _speechFailLogged = true;
                try
                {
                    OtbCrashTrail.DangerForce("TickMicInput.skipped", "speechInitialized=false — speech engine NEVER initialized this session");
                }
                catch
                {
                }
            }
            return;
        }
        try
        {
            if (handsfreeActive && waveIn != null)
            {
                int nowMs = Environment.TickCount;
                // Re-arms when capture has stopped, or when audio has been silent for more than
                // MicStallMs, but at most once every 5000 ms. For example, with the last re-arm at
                // 10000 and now at 14000, the gap is 4000 ms, so it waits.
                if ((!whisperRecording || (lastMicAudioMs != 0 && nowMs - lastMicAudioMs > MicStallMs)) && (lastMicRearmMs == 0 || nowMs - lastMicRearmMs > 5000))
                {
                    lastMicRearmMs = nowMs;
                    // The counter rises on every re-arm attempt, and this method resets it only
                    // after giving up. The fourth attempt therefore exits handsfree instead of
                    // re-arming.
                    micRearmFailCount++;
                    if (micRearmFailCount > 3)
                    {
                        try
                        {
                            OtbConvoLog.Log("Mic.selfHeal.giveup", "no audio after 3 re-arms — mic device lost, exiting handsfree");
                        }
                        catch
                        {
                        }
                        try
                        {
                            UI.Notify("~o~Mic lost (check your headset). Press N to restart the conversation.~s~");
                        }
                        catch
                        {
                        }
                        try
                        {
                            ExitHandsfreeMode("mic_lost");
                        }
                        catch
                        {
                        }
                        // Reset so that a later handsfree session starts counting from zero.
                        micRearmFailCount = 0;
                    }
                    else
                    {
                        try
                        {
                            // When capture stopped before any audio arrived, lastMicAudioMs can be
                            // 0, so the logged gap is then the raw TickCount.
                            OtbConvoLog.Log("Mic.selfHeal", "no mic audio for " + (nowMs - lastMicAudioMs) + "ms — auto re-arming (attempt " + micRearmFailCount + ", was a manual N-N before)");
                        }
                        catch
                        {
                        }
                        try
                        {
                            OtbCrashTrail.DangerForce("Mic.selfHeal.rearm", "stallMs=" + (nowMs - lastMicAudioMs));
                        }
                        catch
                        {
                        }
                        RearmHandsfreeMic();
                    }
                }
            }
        }
        catch
        {
        }
        // A null PttMode means handsfree. Any value other than "handsfree" or "toggle" falls
        // through to hold behaviour.
        string mode = (PttMode ?? "handsfree").ToLowerInvariant();
        bool justPressed = false;
        bool held = false;
        try
        {
            // Input group 2 is used for both the press-edge and held reads of the configured
            // control.
            justPressed = RaldaLia.Compat.GameCompat.IsControlJustPressed(2, (Control)PushToTalkControl);
        }
        catch
        {
        }
        try
        {
            held = RaldaLia.Compat.GameCompat.IsControlPressed(2, (Control)PushToTalkControl);
        }
        catch
        {
        }
        // The pad binding is read only when configured (greater than 0) and while no phone UI,
        // menu or shot offer is open, so those screens keep the button. The keyboard control is
        // not gated this way.
        if (PushToTalkPadControl > 0)
        {
            bool padBlocked = false;
            try
            {
                padBlocked = OtbBigPhoneUI.IsOpen;
            }
            catch
            {
            }
            if (!padBlocked)
            {
                try
                {
                    padBlocked = LSL.LsMenuPool.IsAnyMenuOpen();
                }
                catch
                {
                }
            }
            if (!padBlocked)
            {
                try
                {
                    padBlocked = RaldaLia.Shots.ShotHandler.ShotOffers;
                }
                catch
                {
                }
            }
            if (!padBlocked)
            {
                try
                {
                    // Pad input is OR-ed onto the keyboard result, so either source can trigger.
                    justPressed = justPressed || RaldaLia.Compat.GameCompat.IsControlJustPressed(2, (Control)PushToTalkPadControl);
                }
                catch
                {
                }
                try
                {
                    held = held || RaldaLia.Compat.GameCompat.IsControlPressed(2, (Control)PushToTalkPadControl);
                }
                catch
                {
                }
            }
        }
        try
        {
            bool nKeyDown = false;
            try
            {
                // The raw N key is edge-detected against _nKeyWasPressed, so justPressed fires
                // only on the tick the key goes down.
                nKeyDown = Game.IsKeyPressed(System.Windows.Forms.Keys.N);
            }
            catch
            {
            }
            if (nKeyDown && !_nKeyWasPressed)
            {
                try
                {
                    OtbCrashTrail.DangerForce("PTT.NkeyPressed", "direct keyboard N → treating as PTT press");
                }
                catch
                {
                }
                justPressed = true;
            }
            if (nKeyDown)
            {
                held = true;
            }
            _nKeyWasPressed = nKeyDown;
            // A press queued outside this method is consumed once here and counts as both a press
            // and a hold for this tick.
            if (_nKeyQueuedFromKeyDown)
            {
                _nKeyQueuedFromKeyDown = false;
                justPressed = true;
                held = true;
                try
                {
                    OtbCrashTrail.DangerForce("PTT.NkeyConsumedFromQueue", "treating as PTT press");
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        try
        {
            // Proximity open mic is ticked on every call, whatever the mode, before the mode
            // dispatch.
            TickProximityOpenMic();
        }
        catch
        {
        }
        // In handsfree, a press flips the mode on or off. Handsfree also ends once the lock is
        // gone (timeout, distance or death), so capture stops with the conversation.
        if (mode == "handsfree")
        {
            if (justPressed)
            {
                if (handsfreeActive)
                {
                    ExitHandsfreeMode("manual");
                }
                else
                {
                    EnterHandsfreeMode();
                }
            }
            if (handsfreeActive && lockedPedHandle == 0)
            {
                ExitHandsfreeMode("lock_released");
            }
            return;
        }
        bool isToggle = mode == "toggle";
        bool shouldStart;
        bool shouldStop;
        if (isToggle)
        {
            // Toggle starts on a press while idle and stops on the next press.
            shouldStart = justPressed && !listening;
            shouldStop = justPressed && listening;
        }
        else
        {
            // Hold keeps the session open while the input is held and stops on the first tick it
            // is released.
            shouldStart = held && !listening;
            shouldStop = !held && listening;
        }
        if (shouldStart)
        {
            StartMicSession();
        }
        else if (shouldStop)
        {
            StopMicSession();
        }
    }

    /// <summary>
    /// After the premium gate, targets the nearest talkable ped. A null result is reported by
    /// EnterHandsfreeModeWithTarget.
    /// </summary>
    private static void EnterHandsfreeMode()
    {
        if (OtbEdition.RequirePremium("Live AI Dialog"))
        {
            EnterHandsfreeModeWithTarget(FindNearestTalkablePed());
        }
    }

    /// <summary>
    /// Returns true when handsfree ends up active on this exact ped. A session already running on
    /// the same handle returns true without restarting. If IsHuman throws, the check is skipped and
    /// the attempt goes on.
    /// </summary>
    public static bool TryStartHandsfreeWithPed(Ped explicitTarget)
    {
        if (explicitTarget == null)
        {
            return false;
        }
        try
        {
            if (!explicitTarget.IsHuman)
            {
                return false;
            }
        }
        catch
        {
        }
        if (!OtbEdition.RequirePremium("Live AI Dialog"))
        {
            return false;
        }
        try
        {
            if (!explicitTarget.Exists())
            {
                return false;
            }
        }
        catch
        {
            return false;
        }
        try
        {
            if (handsfreeActive && currentTalkTarget != null && currentTalkTarget.Exists() && currentTalkTarget.Handle == explicitTarget.Handle)
            {
                return true;
            }
        }
        catch
        {
        }
        EnterHandsfreeModeWithTarget(explicitTarget);
        // Success is read from state afterwards, because the enter call returns nothing and can
        // bail on a missing key, a missing waveIn or a failed StartRecording.
        return handsfreeActive && currentTalkTarget != null && currentTalkTarget.Exists() && currentTalkTarget.Handle == explicitTarget.Handle;
    }

    /// <summary>
    /// Guard order: a missing target, then a missing dialog key, then a missing waveIn. It then
    /// interrupts any reply, switches target and locks it, resets the per-conversation sets and VAD
    /// state, and starts capture. handsfreeActive is set before StartRecording and cleared again if
    /// starting throws.
    /// </summary>
    private static void EnterHandsfreeModeWithTarget(Ped target)
    {
        if (target == null)
        {
            int gameTime = Game.GameTime;
            // The hint is throttled to one every 700 ms of game time, so a held key does not spam
            // notifications.
            if (gameTime - lastDialogActionAtGameTime > 700)
            {
                float nearest = FindNearestPedDistanceForDiagnostic();
                string hint;
                // A negative result means no ped was found at all.
                if (nearest < 0f)
                {
                    hint = "no peds nearby. walk into a populated area.";
                }
                else if (nearest > 100f)
                {
                    hint = "nearest ped is " + (int)nearest + "m away. way too far.";
                }
                else
                {
                    // With a limit of 5 m and the nearest ped at 7.3 m, ceil(2.3) gives "walk 3m
                    // closer". A ped already inside the limit but rejected for another reason
                    // gives 0 or less, which is clamped to 1.
                    int metersCloser = (int)Math.Ceiling(nearest - MaxTalkDistanceM);
                    if (metersCloser < 1)
                    {
                        metersCloser = 1;
                    }
                    hint = "nearest ped is " + nearest.ToString("F1") + "m away. walk " + metersCloser + "m closer.";
                }
                try
                {
                    UI.Notify("~r~Live Dialog:~s~ ~y~no ped in range.~s~ " + hint);
                }
                catch
                {
                }
                lastDialogActionAtGameTime = gameTime;
            }
            return;
        }
        // Needs either an Anthropic key or the OpenAI-compatible mode.
        if (string.IsNullOrEmpty(AnthropicApiKey) && !UseOpenAiCompat)
        {
            try
            {
                UI.Notify("~r~Live Dialog:~s~ " + LiveDialogKeyHelpText());
            }
            catch
            {
            }
            lastDialogActionAtGameTime = Game.GameTime;
            return;
        }
        // Handsfree depends on streamed waveIn capture. When only the recognizer exists, the user
        // is told to set up a streaming engine or use toggle mode.
        if (waveIn == null)
        {
            try
            {
                OtbConvoLog.Log("EnterHandsfreeMode.bail", "waveIn==null — speech engine never built mic capture");
            }
            catch
            {
            }
            try
            {
                UI.Notify("~r~Handsfree needs a streaming STT:~s~ set [LIVE_DIALOG] STT_ENGINE=groq + GROQ_API_KEY (fastest, FREE) or STT_ENGINE=whisper + OPENAI_API_KEY in OnTheBlock.ini, or set PTT_MODE=toggle.");
            }
            catch
            {
            }
            return;
        }
        InterruptCurrentResponse();
        currentTalkTarget = target;
        requestInFlight = false;
        pedSpeaking = false;
        // A new session number for this conversation is taken before the target is locked.
        currentSessionId++;
        LockPedInConversation(target);
        try
        {
            firedGiveHandles.Clear();
            firedRobHandles.Clear();
            firedHomieHandles.Clear();
        }
        catch
        {
        }
        // The VAD fields are reset under vadLock, the same lock the re-arm and exit paths take.
        // The utterance writer is disposed before its buffer.
        lock (vadLock)
        {
            vadInUtterance = false;
            vadUtteranceStartedAt = 0;
            vadSilenceStartedAt = 0;
            vadLastFlushAt = 0;
            try
            {
                vadUtteranceWriter?.Dispose();
            }
            catch
            {
            }
            try
            {
                vadUtteranceBuf?.Dispose();
            }
            catch
            {
            }
            vadUtteranceWriter = null;
            vadUtteranceBuf = null;
        }
        handsfreeActive = true;
        try
        {
            OtbConvoLog.Log("EnterHandsfreeMode", "target=" + ((target != null) ? target.Handle.ToString() : "null") + " sttEngine=" + (SttEngine ?? "?") + " waveInNull=" + (waveIn == null) + " whisperRecording=" + whisperRecording);
        }
        catch
        {
        }
        try
        {
            // A recording left running is stopped first. A StopRecording exception is only logged,
            // and the flag is cleared anyway so a fresh start follows.
            if (whisperRecording)
            {
                try
                {
                    OtbCrashTrail.DangerForce("Mic.staleRecording.reset", "forcing stop before fresh start");
                }
                catch
                {
                }
                try
                {
                    OtbConvoLog.Log("Mic.staleRecording.reset", "stopping before re-start");
                }
                catch
                {
                }
                try
                {
                    waveIn.StopRecording();
                }
                catch (Exception ex)
                {
                    try
                    {
                        OtbConvoLog.Log("Mic.StopRecording.ex", ex.Message);
                    }
                    catch
                    {
                    }
                }
                whisperRecording = false;
            }
            if (!whisperRecording)
            {
                try
                {
                    OtbCrashTrail.DangerForce("Mic.StartRecording.pre", "");
                }
                catch
                {
                }
                try
                {
                    OtbConvoLog.Log("Mic.StartRecording.pre", "");
                }
                catch
                {
                }
                // Not wrapped in its own try, so a failure reaches the outer catch, which turns
                // handsfree back off and notifies the user.
                waveIn.StartRecording();
                try
                {
                    OtbCrashTrail.DangerForce("Mic.StartRecording.post", "ok");
                }
                catch
                {
                }
                try
                {
                    OtbConvoLog.Log("Mic.StartRecording.post", "ok — bytes should now flow to OnWhisperAudio");
                }
                catch
                {
                }
                whisperRecording = true;
                _firstAudioLogged = false;
                // Stamping now makes the stall check in TickMicInput measure from this start, not
                // from older audio.
                lastMicAudioMs = Environment.TickCount;
            }
            string label = BuildPedSubtitleLabel(target);
            try
            {
                UI.ShowSubtitle("~b~Handsfree:~s~ talking with " + label + ". Just speak. ~y~" + KeyName(PushToTalkControl) + "~s~ to leave.", MAX_TTS_PIPELINE_MS);
            }
            catch
            {
            }
        }
        catch (Exception ex2)
        {
            handsfreeActive = false;
            try
            {
                OtbCrashTrail.DangerForce("Mic.StartRecording.ex", ex2.Message);
            }
            catch
            {
            }
            try
            {
                OtbConvoLog.Log("Mic.StartRecording.EXCEPTION", ex2.GetType().Name + ": " + ex2.Message);
            }
            catch
            {
            }
            try
            {
                UI.Notify("~r~Handsfree mic failed:~s~ " + ex2.Message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Restarts capture in place without changing the target or the lock. It clears pedSpeaking and
    /// the utterance state, but unlike the enter path it leaves vadLastFlushAt alone.
    /// </summary>
    private static void RearmHandsfreeMic()
    {
        try
        {
            if (waveIn == null)
            {
                return;
            }
            pedSpeaking = false;
            lock (vadLock)
            {
                vadInUtterance = false;
                vadUtteranceStartedAt = 0;
                vadSilenceStartedAt = 0;
                try
                {
                    vadUtteranceWriter?.Dispose();
                }
                catch
                {
                }
                try
                {
                    vadUtteranceBuf?.Dispose();
                }
                catch
                {
                }
                vadUtteranceWriter = null;
                vadUtteranceBuf = null;
            }
            try
            {
                if (whisperRecording)
                {
                    waveIn.StopRecording();
                    whisperRecording = false;
                }
            }
            catch
            {
            }
            try
            {
                // If the restart throws, whisperRecording stays false. The next TickMicInput then
                // retries after 5000 ms, and the attempt counts toward the give-up.
                waveIn.StartRecording();
                whisperRecording = true;
                _firstAudioLogged = false;
            }
            catch
            {
            }
            // Stamped even when the restart failed, which restarts the MicStallMs window.
            lastMicAudioMs = Environment.TickCount;
        }
        catch (Exception ex)
        {
            try
            {
                OtbConvoLog.Log("Mic.selfHeal.ex", ex.Message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Does nothing when handsfree is off and nothing is recording. Every reason stops capture,
    /// clears VAD state and shows "Handsfree off". Only "manual" also stops the handoff and
    /// lip-sync animations, clears the target's tasks when no other system holds it, and releases
    /// the lock. For "lock_released" the lock is already zero, and "mic_lost" leaves the lock in
    /// place.
    /// </summary>
    private static void ExitHandsfreeMode(string reason)
    {
        if (!handsfreeActive && !whisperRecording)
        {
            return;
        }
        // Cleared first so the tick logic sees handsfree as off even if a later step throws.
        handsfreeActive = false;
        if (whisperRecording && waveIn != null)
        {
            try
            {
                waveIn.StopRecording();
            }
            catch
            {
            }
            whisperRecording = false;
        }
        lock (vadLock)
        {
            try
            {
                vadUtteranceWriter?.Dispose();
            }
            catch
            {
            }
            try
            {
                vadUtteranceBuf?.Dispose();
            }
            catch
            {
            }
            vadUtteranceWriter = null;
            vadUtteranceBuf = null;
            vadInUtterance = false;
            vadUtteranceStartedAt = 0;
            vadSilenceStartedAt = 0;
        }
        try
        {
            UI.ShowSubtitle("~b~Handsfree off.~s~", SCENE_MAX_TAKE_AMOUNT);
        }
        catch
        {
        }
        // Non-manual exits stop here, leaving the ped and animations untouched.
        if (!(reason == "manual"))
        {
            return;
        }
        try
        {
            OtbCrashTrail.Danger("ExitHandsfree.start", "lockedHandle=" + lockedPedHandle);
        }
        catch
        {
        }
        Ped character = null;
        try
        {
            character = LSL.player?.Character;
        }
        catch
        {
        }
        bool playerAlive = false;
        try
        {
            playerAlive = character != null && character.Exists() && !character.IsDead;
        }
        catch
        {
        }
        if (playerAlive)
        {
            try
            {
                OtbCrashTrail.Danger("ExitHandsfree.STOP_ANIM_player", "");
            }
            catch
            {
            }
            try
            {
                if (character.Exists())
                {
                    // Each animation stop uses a -4f blend-out and re-checks existence inside its
                    // own try.
                    Function.Call(Hash.STOP_ANIM_TASK, character, HANDOFF_ANIM_DICT, HANDOFF_ANIM_SHOPKEEPER, -4f);
                }
            }
            catch
            {
            }
            try
            {
                if (character.Exists())
                {
                    Function.Call(Hash.STOP_ANIM_TASK, character, LIPSYNC_DICT, LIPSYNC_ANIM, -4f);
                }
            }
            catch
            {
            }
        }
        Ped ped = currentTalkTarget;
        bool targetAlive = false;
        try
        {
            targetAlive = ped != null && ped.Exists() && !ped.IsDead;
        }
        catch
        {
        }
        if (targetAlive)
        {
            try
            {
                OtbCrashTrail.Danger("ExitHandsfree.STOP_ANIM_target", "h=" + ped.Handle);
            }
            catch
            {
            }
            try
            {
                if (ped.Exists())
                {
                    Function.Call(Hash.STOP_ANIM_TASK, ped, HANDOFF_ANIM_DICT, HANDOFF_ANIM_FRANKLIN, -4f);
                }
            }
            catch
            {
            }
            try
            {
                if (ped.Exists())
                {
                    Function.Call(Hash.STOP_ANIM_TASK, ped, LIPSYNC_DICT, LIPSYNC_ANIM, -4f);
                }
            }
            catch
            {
            }
            bool isEngaging = false;
            try
            {
                isEngaging = OtbMercenary.IsActivelyEngaging(ped);
            }
            catch
            {
            }
            bool inVehicle = false;
            try
            {
                inVehicle = ped.IsInVehicle();
            }
            catch
            {
            }
            bool isCommitted = false;
            try
            {
                isCommitted = OtbActionCommitment.IsCommitted(ped.Handle);
            }
            catch
            {
            }
            bool inCarIntimacy = false;
            try
            {
                inCarIntimacy = OtbCarIntimacy.IsActiveFor(ped);
            }
            catch
            {
            }
            // Same idle test as ReleaseLockedPed, except car intimacy is queried with the ped
            // rather than its handle.
            if (!isEngaging && !inVehicle && !isCommitted && !inCarIntimacy)
            {
                try
                {
                    OtbCrashTrail.Danger("ExitHandsfree.ClearAll_target", "h=" + ped.Handle);
                }
                catch
                {
                }
                try
                {
                    if (ped.Exists())
                    {
                        ped.Task.ClearAll();
                    }
                }
                catch
                {
                }
            }
        }
        // The lock is released and zeroed last, after the animations and tasks have been stopped.
        if (lockedPedHandle != 0)
        {
            try
            {
                ReleaseLockedPed(lockedPedHandle);
            }
            catch
            {
            }
            lockedPedHandle = 0;
        }
        try
        {
            OtbCrashTrail.Danger("ExitHandsfree.done", "");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts one toggle or hold session. It shares the enter path's target and key guards, then
    /// captures through waveIn into memory when a streaming engine with a key is configured, or
    /// through the speech recognizer otherwise. listening becomes true only if starting succeeded.
    /// </summary>
    private static void StartMicSession()
    {
        // Toggle and hold modes pass the same premium gate as handsfree.
        if (!OtbEdition.RequirePremium("Live AI Dialog"))
        {
            return;
        }
        GTA.Ped target = FindNearestTalkablePed();
        if (target == null)
        {
            int gameTime = Game.GameTime;
            if (gameTime - lastDialogActionAtGameTime > 700)
            {
                float nearest = FindNearestPedDistanceForDiagnostic();
                string hint;
                if (nearest < 0f)
                {
                    hint = "no peds nearby. walk into a populated area.";
                }
                else if (nearest > 100f)
                {
                    hint = "nearest ped is " + (int)nearest + "m away. way too far.";
                }
                else
                {
                    int metersCloser = (int)Math.Ceiling(nearest - MaxTalkDistanceM);
                    if (metersCloser < 1)
                    {
                        metersCloser = 1;
                    }
                    hint = "nearest ped is " + nearest.ToString("F1") + "m away. walk " + metersCloser + "m closer.";
                }
                try
                {
                    UI.Notify("~r~Live Dialog:~s~ ~y~no ped in range.~s~ " + hint);
                }
                catch
                {
                }
                lastDialogActionAtGameTime = gameTime;
            }
            return;
        }
        if (string.IsNullOrEmpty(AnthropicApiKey) && !UseOpenAiCompat)
        {
            try
            {
                UI.Notify("~r~Live Dialog:~s~ " + LiveDialogKeyHelpText());
            }
            catch
            {
            }
            lastDialogActionAtGameTime = Game.GameTime;
            return;
        }
        InterruptCurrentResponse();
        currentTalkTarget = target;
        // Resets requestedThisSession for the new session.
        requestedThisSession = false;
        currentSessionId++;
        LockPedInConversation(target);
        // A null SttEngine means sapi. Streaming needs waveIn plus "whisper" with an OpenAI key or
        // "groq" with a Groq key; any other combination uses the recognizer.
        string sttEngine = (SttEngine ?? "sapi").ToLowerInvariant();
        bool useStreamingStt = waveIn != null && ((sttEngine == "whisper" && !string.IsNullOrEmpty(OpenAiApiKey)) || (sttEngine == "groq" && !string.IsNullOrEmpty(GroqApiKey)));
        try
        {
            if (useStreamingStt)
            {
                whisperAudioBuffer = new MemoryStream();
                // IgnoreDisposeStream keeps the MemoryStream open when the WaveFileWriter is
                // disposed, so the buffered audio can still be read afterwards.
                whisperWavWriter = new WaveFileWriter(new IgnoreDisposeStream(whisperAudioBuffer), waveIn.WaveFormat);
                waveIn.StartRecording();
                whisperRecording = true;
            }
            else
            {
                // Multiple mode keeps recognizing until stopped, instead of ending after the first
                // phrase.
                recognizer.RecognizeAsync(RecognizeMode.Multiple);
            }
            listening = true;
            string sendHint = ((PttMode == "toggle") ? ("(press " + KeyName(PushToTalkControl) + " again to send)") : ("(release " + KeyName(PushToTalkControl) + " to send)"));
            // The tag says Whisper for Groq streaming too, and is empty for the recognizer.
            string engineTag = (useStreamingStt ? " [Whisper]" : "");
            try
            {
                UI.ShowSubtitle("~b~Live Dialog:~s~ listening" + engineTag + "... " + sendHint, PENDING_DEAL_TTL_MS);
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // On failure, listening stays false, but the target and lock set above remain.
            try
            {
                UI.Notify("~r~Live Dialog:~s~ mic failed: " + ex.Message);
            }
            catch
            {
            }
        }
    }
}
