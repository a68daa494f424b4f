/*
 * Runs a short post-scene state machine for one partner ped, held in static fields. Begin arms it
 * and pins the ped as persistent. OnTick, called repeatedly, first waits a short delay, then asks
 * her to voice a "what next" line and opens hands-free dialog, then keeps nudging the player.
 * TryHandleVoice turns matching player lines into a ride call or a dismissal. Every exit path
 * (ride, dismissal, the partner gone, the player gone) ends in Clear. A ride or dismissal also
 * schedules delayed callbacks that act on a captured ped reference after the state is already
 * cleared.
 */
using System;
using GTA;
using GTA.Math;
using GTA.UI;
using LSL = RaldaLia.LSL;

namespace RaldaLia
{
    /// <summary>
    /// Morning-after scene glue: she asks what comes next, gets nudged toward a voice answer,
    /// and leaves when told to, when a ride is called, or when the player wanders off.
    /// </summary>
    internal static class OtbAfterglow
    {
        /// <summary>
        /// The ped this scene is about. It is null whenever no scene is active, because Clear
        /// resets it.
        /// </summary>
        private static GTA.Ped _partner;
        private static string _name = "her";
        /// <summary>
        /// Picks the goodbye tone in Dismiss: 55 or more gets a warm line, anything lower
        /// (including this default of 50) gets a cool one.
        /// </summary>
        private static int _interest = 50;
        private static bool _active;
        /// <summary>
        /// Set at the start of CallRide or Dismiss so that a second trigger (voice line, tick)
        /// during the exit is ignored until Clear runs.
        /// </summary>
        private static bool _dismissing;
        /// <summary>
        /// False until the first eligible tick after the delay. That tick speaks the question
        /// instead of showing a nudge.
        /// </summary>
        private static bool _askedNext;
        private static bool _handsfreeStarted;
        /// <summary>
        /// Earliest tick time at which she may speak the opening question, in Environment.TickCount
        /// milliseconds.
        /// </summary>
        private static int _promptFromMs;
        /// <summary>
        /// Time of the last question or nudge. OnTick repeats the nudge once more than 7000 ms have
        /// passed since it.
        /// </summary>
        private static int _lastHelpAtMs;
        /// <summary>
        /// Deadline after which OnTick sends her away silently even if the player stays close.
        /// </summary>
        private static int _timeoutAtMs;

        private static readonly string[] WarmGoodbyes = new string[]
        {
            "ok baby. text me when you're free, I mean it.",
            "last night was something else. call me.",
            "fine, I'm going. but you better not go quiet on me.",
            "mm. I could get used to waking up here. see you soon."
        };

        private static readonly string[] CoolGoodbyes = new string[]
        {
            "aight. I'm out.",
            "yeah ok. I'll see you around I guess.",
            "cool. don't make it weird next time you see me."
        };

        public static bool IsActive => _active;

        public static void Begin(GTA.Ped partner, string name, int interest)
        {
            try
            {
                // A missing or dead partner leaves any earlier scene state untouched and starts
                // nothing.
                if (partner == null || !partner.Exists() || partner.IsDead) return;
                _partner = partner;
                _name = string.IsNullOrEmpty(name) ? "her" : name;
                _interest = interest;
                _active = true;
                _dismissing = false;
                _askedNext = false;
                _handsfreeStarted = false;
                int now = Environment.TickCount;
                // Example: Begin at tick 100000 means no prompt before 102500, and a forced silent
                // exit after 460000.
                _promptFromMs = now + 2500;
                _lastHelpAtMs = 0;
                _timeoutAtMs = now + 360000; // 6 minutes
                // Persistence keeps the game from cleaning the ped up mid-scene. ReleaseQuietly
                // undoes it.
                try { partner.IsPersistent = true; } catch { }
                try { OtbCrashTrail.Log("Afterglow.begin", "name=" + _name + " interest=" + interest); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Intercept "call a ride / leave now" lines aimed at the current partner.
        /// True when we consumed the line.
        /// </summary>
        public static bool TryHandleVoice(GTA.Ped target, string playerText)
        {
            try
            {
                // Lines are only consumed while a scene is running and not already ending.
                // Otherwise they fall through to whatever handles dialog normally.
                if (!_active || _dismissing) return false;
                if (target == null || _partner == null) return false;
                // Matching is by handle, so a different Ped wrapper for the same game ped still
                // counts.
                if (!SamePed(target, _partner)) return false;
                string t = Normalize(playerText);
                if (string.IsNullOrEmpty(t)) return false;
                // The ride check runs first, so a line such as "call a cab and head out" summons a
                // ride rather than a plain dismissal.
                if (WantsRide(t))
                {
                    CallRide();
                    return true;
                }
                if (WantsDismiss(t))
                {
                    Dismiss(false);
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static void OnTick()
        {
            if (!_active || _dismissing) return;
            try
            {
                int now = Environment.TickCount;
                GTA.Ped ped = _partner;
                GTA.Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                // A vanished or dead partner just resets state. There is nothing left to release
                // or walk away.
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    Clear();
                    return;
                }
                if (player == null || !player.Exists())
                {
                    // Without a player ped there is no distance to check or anyone to prompt, so
                    // the partner is let go and the scene ends.
                    ReleaseQuietly(ped);
                    return;
                }
                float dist = 0f;
                // If reading positions throws, dist stays 0, so only the timeout can end the scene
                // on this tick.
                try { dist = player.Position.DistanceTo(ped.Position); } catch { }
                // Walking more than 45 m away, or outliving the six-minute deadline, sends her off
                // silently without a goodbye line or note.
                if (dist > 45f || now > _timeoutAtMs)
                {
                    Dismiss(true);
                    return;
                }

                bool convoActive = false;
                try { convoActive = PremiumLiveDialog.IsActiveConvoTarget(ped); } catch { }
                if (convoActive) return; // they are riffing — leave her be
                // Checked after the distance and timeout exits, so the scene can still end during
                // the opening delay or an active conversation.
                if (now < _promptFromMs) return;
                bool menuOpen = false;
                try { menuOpen = LSL.LsMenuPool.IsAnyMenuOpen(); } catch { }
                if (menuOpen) return;

                if (!_askedNext)
                {
                    // Set before speaking so a failing speech call cannot make every later tick
                    // retry the question.
                    _askedNext = true;
                    _lastHelpAtMs = now;
                    try
                    {
                        string direction = "You and the player just finished a private intimate scene. Ask him, in your exact voice and mood, what he wants to do next. Do not offer button choices. Make it sound like a real person in the room.";
                        PremiumLiveDialog.SpeakContextualSceneBeatPublic(ped, direction, "talk_only");
                    }
                    catch { }
                    // The 2.2 s delay lets her question play before the hands-free prompt. The
                    // callback rechecks state because the scene may have ended in between.
                    PremiumLiveDialog.ScheduleInPublic(2200, () =>
                    {
                        try
                        {
                            if (!_active || _dismissing || _partner == null) return;
                            bool opened = false;
                            try { opened = PremiumLiveDialog.TryStartHandsfreeWithPed(_partner); } catch { }
                            // Recorded so the periodic nudge below keeps trying to open hands-free
                            // only while it has not yet succeeded.
                            _handsfreeStarted = opened;
                            try { UI.ShowSubtitle(opened ? "Answer her out loud: stay, leave, or call a ride." : "She is waiting. Start live dialog and answer her out loud.", 2500); } catch { }
                            try { OtbCrashTrail.Log("Afterglow.voicePrompt", "opened=" + opened); } catch { }
                        }
                        catch { }
                    });
                    return;
                }

                // Periodic nudge while she waits
                if (_lastHelpAtMs == 0 || now - _lastHelpAtMs > 7000)
                {
                    _lastHelpAtMs = now;
                    try
                    {
                        UI.ShowSubtitle("Tell " + _name + " what you want next: stay, leave, or call a ride.", 2500);
                    }
                    catch { }
                    if (!_handsfreeStarted)
                    {
                        try { _handsfreeStarted = PremiumLiveDialog.TryStartHandsfreeWithPed(ped); } catch { }
                    }
                }
            }
            catch { }
        }

        private static void CallRide()
        {
            if (!_active || _dismissing) return;
            // Claims the exit before doing anything else. The finally block below always clears
            // state, so later ticks stop even if a step throws.
            _dismissing = true;
            GTA.Ped partner = _partner;
            try
            {
                try
                {
                    if (partner == null || !partner.Exists() || partner.IsDead)
                    {
                        Clear();
                        return;
                    }
                    int handle = 0;
                    try { handle = partner.Handle; } catch { }
                    // Ends any live conversation with her before the ride line so the two do not
                    // overlap.
                    try { if (handle != 0) PremiumLiveDialog.EndConversationForRide(handle); } catch { }
                    try { PremiumLiveDialog.SpeakOneShotPublic("Aight, I'll call a ride.", partner, "call_ride"); } catch { }
                    try { UI.Notify("~p~" + _name + "~s~ is calling a ride."); } catch { }

                    // Summon runs 1.1 s later against the captured ped, after Clear has already
                    // nulled _partner. It rechecks that she still exists and is alive.
                    PremiumLiveDialog.ScheduleInPublic(1100, () =>
                    {
                        try
                        {
                            if (partner != null && partner.Exists() && !partner.IsDead)
                                OtbRidePickup.Summon(partner);
                        }
                        catch { }
                    });
                    try { OtbCrashTrail.Log("Afterglow.callRide", "h=" + handle); } catch { }
                }
                catch { }
            }
            finally
            {
                Clear();
            }
        }

        private static void Dismiss(bool silent)
        {
            // Same guard-and-claim pattern as CallRide. silent is true for distance or timeout
            // exits and false when the player tells her to go.
            if (!_active || _dismissing) return;
            _dismissing = true;
            GTA.Ped partner = _partner;
            try
            {
                try
                {
                    if (partner == null || !partner.Exists() || partner.IsDead)
                    {
                        Clear();
                        return;
                    }
                    int handle = 0;
                    try { handle = partner.Handle; } catch { }
                    try { if (handle != 0) PremiumLiveDialog.EndConversationForRide(handle); } catch { }

                    if (!silent)
                    {
                        // Example: interest 60 picks one of the four warm lines at random.
                        // Interest 40 picks one of the three cool lines.
                        string bye = _interest >= 55
                            ? WarmGoodbyes[LSL.rnd.Next(0, WarmGoodbyes.Length)]
                            : CoolGoodbyes[LSL.rnd.Next(0, CoolGoodbyes.Length)];
                        try { PremiumLiveDialog.SpeakOneShotPublic(bye, partner, "walk_away"); } catch { }
                        // The note is stored only on a spoken dismissal. Its wording follows the
                        // same 55 threshold as the goodbye.
                        try { OtbCore.NoteKeyEvent(partner, _interest >= 55 ? "He let me head out the morning after. Left on good terms, want to see him again." : "He sent me home the morning after. Felt a little dismissed."); } catch { }
                        try { UI.Notify("~p~" + _name + "~s~ heads out."); } catch { }
                    }

                    // Walk her toward a sidewalk before releasing
                    PremiumLiveDialog.ScheduleInPublic(silent ? 200 : 3000, () =>
                    {
                        try { WalkToSidewalkThenRelease(partner, "afterglow_leave"); } catch { }
                    });
                    // Backstop so the ped is never pinned forever
                    PremiumLiveDialog.ScheduleInPublic(30000, () =>
                    {
                        try { ReleaseQuietly(partner); } catch { }
                    });
                    try { OtbCrashTrail.Log("Afterglow.dismiss", "silent=" + silent + " interest=" + _interest); } catch { }
                }
                catch { }
            }
            finally
            {
                Clear();
            }
        }

        private static void WalkToSidewalkThenRelease(GTA.Ped ped, string reason)
        {
            try
            {
                // Called from scheduled callbacks, so the ped may have despawned or died since the
                // callback was scheduled.
                if (ped == null || !ped.Exists() || ped.IsDead) return;

                int h = 0;
                try { h = ped.Handle; } catch { }
                // Releases any earlier action commitment on this handle before clearing her tasks
                // and sending her walking.
                try { if (h != 0) OtbActionCommitment.Release(h); } catch { }
                try { ped.BlockPermanentEvents = false; } catch { }
                try { ped.KeepTaskWhenMarkedAsNoLongerNeeded = false; } catch { }
                try { GTA.Native.Function.Call((GTA.Native.Hash)0xC1670E958EEE24E5UL, ped, true); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped, false); } catch { }

                bool inVeh = false;
                try { inVeh = ped.IsInVehicle(); } catch { }
                // She must leave the vehicle before walking. The method calls itself again after
                // 3.2 s with the reason suffixed, and by then she should be on foot.
                if (inVeh)
                {
                    try { ped.Task.LeaveVehicle(GTA.LeaveVehicleFlags.None); } catch { }
                    PremiumLiveDialog.ScheduleInPublic(3200, () =>
                    {
                        try { WalkToSidewalkThenRelease(ped, reason + "_after_exit"); } catch { }
                    });
                    return;
                }

                Vector3 target = GetSidewalkExitPoint(ped);
                // Clearing tasks first lets the navmesh walk replace whatever she was doing rather
                // than queue behind it.
                try { ped.Task.ClearAll(); } catch { }
                try { ped.Task.FollowNavMeshTo(target, GTA.PedMoveBlendRatio.Walk, -1, 1.2f, GTA.FollowNavMeshFlags.Default, 40000f); } catch { }
                // Commits the walk target for 45 s so other systems that respect
                // OtbActionCommitment leave her route alone.
                try { OtbActionCommitment.CommitGoToCoord(ped, target, 45000); } catch { }
                try { OtbCrashTrail.Log("Afterglow.sidewalkLeave", reason + " h=" + h); } catch { }
            }
            catch { }
        }

        private static Vector3 GetSidewalkExitPoint(GTA.Ped ped)
        {
            try
            {
                Vector3 pedPos = ped.Position;
                // Fallback direction (+X) when the player is missing or standing within about 0.1
                // m of her, so Normalize never runs on a near-zero vector.
                Vector3 away = new Vector3(1f, 0f, 0f);
                try
                {
                    GTA.Ped player = LSL.player?.Character;
                    if (player != null && player.Exists())
                    {
                        Vector3 fromPlayer = pedPos - player.Position;
                        // Flattening to the ground plane keeps height difference from tilting the
                        // exit direction.
                        fromPlayer.Z = 0f;
                        if (fromPlayer.LengthSquared() > 0.01f)
                        {
                            fromPlayer.Normalize();
                            away = fromPlayer;
                        }
                    }
                }
                catch { }
                // Aims 22 m straight away from the player. Example: ped at (0,0), player at (-3,0)
                // gives (22,0).
                Vector3 proposed = pedPos + (away * 22f);
                try
                {
                    Vector3 sw = World.GetNextPositionOnSidewalk(proposed);
                    // A sidewalk point is used only if the lookup returned something and it lies
                    // within 45 m of her. Otherwise the next fallback is tried.
                    if (sw != Vector3.Zero && sw.DistanceTo(pedPos) < 45f) return sw;
                }
                catch { }
                // Second fallback snaps the proposed point to a sidewalk within 35. If that also
                // throws, the raw proposed point is used.
                try { return OtbPedRealism.SnapToSidewalk(proposed, 35f); } catch { }
                return proposed;
            }
            catch
            {
                return Vector3.Zero;
            }
        }

        private static void ReleaseQuietly(GTA.Ped partner)
        {
            try
            {
                // Only a ped that still exists has its flags reset and is handed back to the game.
                // Clear below runs either way.
                if (partner != null && partner.Exists())
                {
                    int handle = 0;
                    try { handle = partner.Handle; } catch { }
                    try { if (handle != 0) OtbActionCommitment.Release(handle); } catch { }
                    try { partner.BlockPermanentEvents = false; } catch { }
                    try { partner.KeepTaskWhenMarkedAsNoLongerNeeded = false; } catch { }
                    // Reverses the persistence set in Begin and, with MarkAsNoLongerNeeded, lets
                    // the game despawn her normally.
                    try { partner.IsPersistent = false; } catch { }
                    try { partner.MarkAsNoLongerNeeded(); } catch { }
                }
            }
            catch { }
            Clear();
        }

        private static bool SamePed(GTA.Ped a, GTA.Ped b)
        {
            // Any exception reading a handle counts as "not the same ped".
            try { return a != null && b != null && a.Handle == b.Handle; } catch { return false; }
        }

        private static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Lowercasing and dropping apostrophes lets "You're free to go" match the needle
            // "youre free to go".
            try { return s.Trim().ToLowerInvariant().Replace("'", ""); } catch { return ""; }
        }

        private static bool WantsRide(string t)
        {
            // Needles are plain substrings of the normalized line, so each phrase matches anywhere
            // in a longer sentence.
            return HasAny(t,
                "call a ride", "call your ride", "call an uber", "call uber", "call a uber",
                "call lyft", "call a lyft", "call taxi", "call a taxi", "call cab", "call a cab",
                "get a taxi", "get a cab", "get an uber", "get a uber", "get yourself a ride",
                "get you a ride", "order a ride", "order an uber");
        }

        private static bool WantsDismiss(string t)
        {
            // Written without apostrophes, since Normalize strips them from the player's line
            // before matching.
            return HasAny(t,
                "you can leave", "youre free to go", "you are free to go", "free to go", "go ahead and leave",
                "go home", "head out", "you can go", "you should go", "time for you to go", "its time for you to go",
                "it is time for you to go", "you gotta go", "you got to go", "you need to leave", "leave now",
                "get out of here", "you can head out", "you should head out", "go on and leave");
        }

        private static bool HasAny(string text, params string[] needles)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string n in needles)
            {
                // Returns on the first needle found. Empty needles are skipped, because every
                // string contains the empty string.
                if (!string.IsNullOrEmpty(n) && text.Contains(n)) return true;
            }
            return false;
        }

        private static void Clear()
        {
            // Resets the scene flags and drops the partner reference. The timing fields are left
            // alone, since Begin rewrites them before they are read again.
            _active = false;
            _dismissing = false;
            _askedNext = false;
            _handsfreeStarted = false;
            _partner = null;
        }
    }
}
