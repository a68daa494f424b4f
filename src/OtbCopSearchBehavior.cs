using System;
using GTA;
using GTA.Native;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Continuous description-based search.
    /// Gated by COP_SEARCH_BEHAVIOR_ON in the [LIVE_DIALOG] or [ONTHEBLOCK] ini section.
    ///
    /// What it does:
    ///   While the player has a wanted level, this compares the player against
    ///   every active OtbSuspectProfile. If the best match score stays below
    ///   MatchThresholdLose and no cop has line of sight, the wanted level
    ///   steps down by 1 after a number of ticks, and eventually clears.
    ///
    ///   While the player has no wanted level and re-acquire is enabled, a cop
    ///   with line of sight who recognizes an identifiable suspect may put the
    ///   wanted level back to 1.
    /// </summary>
    internal static class OtbCopSearchBehavior
    {
        public static bool Enabled = true;

        /// <summary>
        /// Description-match score (0-100) at or above which cops still see
        /// the "you" they're looking for. The decay timer is reset.
        /// </summary>
        public static int MatchThresholdEngage = 70;

        /// <summary>
        /// Description-match score (0-100) below which the decay timer runs.
        /// Between this and MatchThresholdEngage the timer is reset.
        /// </summary>
        public static int MatchThresholdLose = 40;

        /// <summary>
        /// Ticks the player must be OUT of description (score below
        /// MatchThresholdLose) before wanted level steps down by 1.
        /// </summary>
        public static int TicksToDecayWantedStar = 3;

        private const int TICK_INTERVAL_MS = 1500;

        private static int _lastTickAtMs = 0;
        private static int _belowThresholdTicks = 0;
        private static bool _hasNotifiedBlend = false;

        public static void Reset()
        {
            _lastTickAtMs = 0;
            _belowThresholdTicks = 0;
            _hasNotifiedBlend = false;
            _lastReacquireAtMs = 0;
            try { OtbDescriptionFieldInterview.Reset(); } catch { }
            try { OtbCrashTrail.Log("CopSearchBehavior.reset", "timers cleared"); } catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try { OtbDescriptionFieldInterview.OnTick(); } catch { }
            int now = Environment.TickCount;
            // Runs the body at most once every 1500 ms; subtraction of TickCount values stays
            // correct across its wraparound. The field interview above still ticks every frame.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = now;

            try
            {
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                // Dead or missing player resets the decay count and blend notice so a respawn
                // starts a fresh window.
                if (player == null || !player.Exists() || player.IsDead)
                {
                    _belowThresholdTicks = 0;
                    _hasNotifiedBlend = false;
                    return;
                }

                int wl = 0;
                try { wl = Game.Player.WantedLevel; } catch { }

                // No active wanted -> reset, optionally look for re-acquire, and bail.
                if (wl <= 0)
                {
                    // With no wanted level the decay state is cleared each pass; re-acquire only
                    // runs from here, so it never fires while already wanted.
                    _belowThresholdTicks = 0;
                    _hasNotifiedBlend = false;
                    if (ReacquireEnabled)
                    {
                        try { TickReacquire(player); } catch { }
                    }
                    return;
                }

                // Skip if drug investigation is active — that path has its own
                // escalation logic; we don't want to fight it.
                bool drugInvActive = false;
                try { drugInvActive = RaldaLia.LSL.DrugInvestigationActive; } catch { }
                if (drugInvActive)
                {
                    // Decay is frozen during a drug investigation, but the blend notice flag is
                    // kept.
                    _belowThresholdTicks = 0;
                    return;
                }

                // Compute best description match across all active suspect profiles.
                int bestMatch = 0;
                OtbSuspectProfile.Profile bestProfile = null;
                int profileCount = 0;
                foreach (var p in OtbSuspectProfile.ActiveProfiles)
                {
                    profileCount++;
                    int s = OtbSuspectProfile.MatchScore(p, player);
                    if (s > bestMatch)
                    {
                        bestMatch = s;
                        bestProfile = p;
                    }
                }

                // No active profiles at all — bail so the matcher doesn't run blind.
                if (profileCount == 0)
                {
                    // Even if no profiles, clear the regional cop-LoS suspicion.
                    try { OtbPoliceKnowledge.LoseVisual("no active suspect profile"); } catch { }
                    return;
                }

                // Crowd blending lowers the effective description match.
                int crowdPenalty = 0;
                try { crowdPenalty = OtbCrowdBlending.CurrentPenalty; } catch { }
                if (crowdPenalty > 0)
                {
                    int bestMatchRaw = bestMatch;
                    // Example: raw score 75 with penalty 10 gives 65, which drops from engage into
                    // the hold band.
                    int bestMatchBlended = System.Math.Max(0, bestMatchRaw - crowdPenalty);
                    try { OtbCrashTrail.Log("CopSearch.crowdBlend", "raw=" + bestMatchRaw + " penalty=" + crowdPenalty + " adj=" + bestMatchBlended); } catch { }
                    bestMatch = bestMatchBlended;
                }

                if (bestMatch >= MatchThresholdEngage)
                {
                    // Player matches a recent profile — cops are still hunting.
                    _belowThresholdTicks = 0;
                    _hasNotifiedBlend = false;
                    try { OtbCrashTrail.Log("CopSearch.match", "score=" + bestMatch + " profile=" + (bestProfile != null ? bestProfile.IncidentId : null)); } catch { }
                    return;
                }

                // Scores from 40 up to 69 hold the timer at zero, so decay only counts consecutive
                // ticks below 40.
                if (bestMatch >= MatchThresholdLose)
                {
                    // Between thresholds — neither engage nor decay, reset the timer.
                    _belowThresholdTicks = 0;
                    return;
                }

                // Player NOT matching -> start/continue lose timer.
                // Pause the decay while ANY cop has visual LoS on the player.
                if (AnyCopHasLineOfSight(player))
                {
                    _belowThresholdTicks = 0; // reset so re-decay starts fresh after LoS breaks
                    try { OtbCrashTrail.Log("CopSearch.losHold", "cop eyes on player, decay paused"); } catch { }
                    return;
                }
                _belowThresholdTicks++;

                // Clear regional cop Line-of-Sight once description match is low.
                try { OtbPoliceKnowledge.LoseVisual("description mismatch score=" + bestMatch); } catch { }

                if (!_hasNotifiedBlend)
                {
                    _hasNotifiedBlend = true;
                    try { UI.Notify("~b~You blend in.~s~ Cops don't recognize you — their description doesn't match."); } catch { }
                    try { OtbCrashTrail.Log("CopSearch.blend", "score=" + bestMatch + " best=" + (bestProfile != null ? bestProfile.IncidentId : "?")); } catch { }
                }

                // Every N ticks in the blend zone, drop wanted by 1.
                int threshold = TicksToDecayWantedStar + Math.Max(0, wl - 1); // higher wanted decays slower
                if (_belowThresholdTicks >= threshold)
                {
                    _belowThresholdTicks = 0;
                    try
                    {
                        int newWl = Math.Max(0, wl - 1);
                        Game.Player.WantedLevel = newWl;
                        try { UI.Notify("~g~Description doesn't match~s~ — wanted level dropped to " + newWl + "★."); } catch { }
                        try { OtbCrashTrail.Log("CopSearch.wantedDecay", wl + " → " + newWl); } catch { }
                        // The blend notice is re-armed only once wanted reaches zero, so it shows
                        // once per escape.
                        if (newWl == 0) _hasNotifiedBlend = false;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CopSearch.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns true if ANY nearby cop ped has a clear line of sight to
        /// the player. Used by the wanted-level decay loop to pause while a
        /// cop is visually on the player.
        /// </summary>
        private static bool AnyCopHasLineOfSight(Ped player)
        {
            try
            {
                Ped[] near = null;
                try { near = OtbNearbyCache.GetCached(60f); } catch { }
                if (near == null) return false;
                foreach (var pd in near)
                {
                    if (pd == null) continue;
                    bool exists = false;
                    try { exists = pd.Exists() && !pd.IsDead; } catch { }
                    if (!exists) continue;
                    bool isCop = false;
                    // Ped type 6 is the game's cop type; this check is separate from the model
                    // table in OtbCopRegister.
                    try { isCop = Function.Call<int>(Hash.GET_PED_TYPE, pd) == 6; } catch { }
                    if (!isCop) continue;
                    bool los = false;
                    // Flag 17 is passed as the trace flags for the line-of-sight test.
                    try { los = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, pd, player, 17); } catch { }
                    if (los) return true;
                }
            }
            catch { }
            return false;
        }

        // ==================== REACQUIRE ====================
        private static int _lastReacquireAtMs = 0;
        private const int REACQUIRE_COOLDOWN_MS = 20000;

        /// <summary>
        /// Switch for re-acquiring a player with no wanted level when a cop
        /// with line of sight recognizes an identifiable suspect.
        /// </summary>
        public static bool ReacquireEnabled = true;

        /// <summary>
        /// Description-match score (0-100) a cop with line of sight needs
        /// before re-acquiring the player.
        /// Default 85 = very confident "that's my guy" only.
        /// </summary>
        public static int ReacquireThreshold = 85;

        private static void TickReacquire(Ped player)
        {
            try
            {
                if (player == null || !player.Exists() || player.IsDead) return;
                try
                {
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive) return;
                    if (OtbCriminalRecord.IsSentenceTransitionActive) return;
                }
                catch { }
                bool drugInvActive = false;
                try { drugInvActive = RaldaLia.LSL.DrugInvestigationActive; } catch { }
                if (drugInvActive) return;

                int now = Environment.TickCount;
                // A 20 s cooldown after any re-acquire stops repeated triggers while the player
                // stays in view.
                if (_lastReacquireAtMs != 0 && now - _lastReacquireAtMs < REACQUIRE_COOLDOWN_MS) return;

                // Only act if we still have an active suspect profile.
                bool hasProfile = false;
                try { hasProfile = OtbSuspectProfile.ActiveCount > 0; } catch { }
                if (!hasProfile) return;

                // Find a nearby cop ped with a clear line of sight to the player.
                Ped target = null;
                try
                {
                    var near = OtbNearbyCache.GetCached(60f);
                    if (near != null)
                    {
                        foreach (Ped pd in near)
                        {
                            if (pd == null) continue;
                            bool exists = false;
                            try { exists = pd.Exists() && !pd.IsDead; } catch { }
                            if (!exists) continue;
                            bool isCop = false;
                            try { isCop = Function.Call<int>(Hash.GET_PED_TYPE, pd) == 6; } catch { }
                            if (!isCop) continue;
                            bool near17 = false;
                            try { near17 = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, pd, player, 17); } catch { }
                            if (near17) { target = pd; break; }
                        }
                    }
                }
                catch { }
                if (target == null) return;

                // Compute match score across active profiles. Cops may only re-acquire
                // identifiable suspects, not masked faces or low-fidelity descriptions
                // without a viral video.
                int crowdPenalty = 0;
                try { crowdPenalty = OtbCrowdBlending.CurrentPenalty; } catch { }
                int bestMatch = 0;
                OtbSuspectProfile.Profile bestProfile = null;
                foreach (var p in OtbSuspectProfile.ActiveProfiles)
                {
                    if (p == null) continue;
                    bool masked = p.OriginalLook != null && p.OriginalLook.FaceCovered;
                    if (masked) continue;
                    // A profile counts only when unmasked and either fidelity is at least 55 or a
                    // viral video exists.
                    bool identifiable = p.ConsolidatedFidelity >= 55 || p.HasViralVideo;
                    if (!identifiable) continue;
                    int s = OtbSuspectProfile.MatchScore(p, player);
                    // The crowd penalty is applied per profile here, unlike the decay loop which
                    // applies it after picking the best.
                    if (crowdPenalty > 0) s = Math.Max(0, s - crowdPenalty);
                    if (s > bestMatch) { bestMatch = s; bestProfile = p; }
                }
                // Example: a 90 match with penalty 10 gives 80, below the default 85, so no
                // re-acquire.
                if (bestMatch < ReacquireThreshold) return;
                if (bestProfile == null) return;

                // Re-acquire: wanted level 1 and report the visual contact.
                try { Game.Player.WantedLevel = 1; } catch { }
                try { OtbPoliceKnowledge.ReportVisualContact(target, player, "re-acquired by description"); } catch { }
                // Try the field interview path first; if it is not started,
                // fall back to a plain "spotted" notification.
                bool interviewAccepted = false;
                try { interviewAccepted = OtbDescriptionFieldInterview.TryStart(target, player, bestProfile, bestMatch); } catch { }
                if (interviewAccepted)
                {
                    _lastReacquireAtMs = now;
                    try { OtbCrashTrail.Log("CopSearch.reacquire", "score=" + bestMatch + " profile=" + bestProfile.IncidentId + " interview=true"); } catch { }
                    return;
                }
                try { UI.Notify("~r~Spotted~s~ — a cop matched your description."); } catch { }
                _lastReacquireAtMs = now;
                try { OtbCrashTrail.Log("CopSearch.reacquire", "score=" + bestMatch + " profile=" + bestProfile.IncidentId); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CopSearch.reacquire.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Drops the in-flight decay and re-acquire timers so
        /// the next blend window starts cleanly.
        /// </summary>
        public static void Wipe()
        {
            // Alias for Reset, clearing the decay, blend and re-acquire state together.
            Reset();
        }

        /// <summary>
        /// Loads tunables from the [LIVE_DIALOG] or [ONTHEBLOCK] section
        /// of OTB_ModScript.ini.
        /// Callback signature: (section, key) => value string or null.
        /// </summary>
        public static void LoadFromIni(System.Func<string, string, string> get)
        {
            try
            {
                {
                    // Master enable.
                    string raw = get?.Invoke("LIVE_DIALOG", "COP_SEARCH_BEHAVIOR_ON") ?? "";
                    // The [LIVE_DIALOG] key wins; [ONTHEBLOCK] is read only when the first is
                    // missing or empty.
                    if (string.IsNullOrEmpty(raw)) raw = get?.Invoke("ONTHEBLOCK", "COP_SEARCH_BEHAVIOR_ON") ?? "";
                    if (!string.IsNullOrEmpty(raw))
                    {
                        raw = raw.Trim().ToLowerInvariant();
                        // Any present value other than true, 1, yes or on disables the feature; an
                        // absent key leaves the current value.
                        Enabled = (raw == "true" || raw == "1" || raw == "yes" || raw == "on");
                    }
                }
                {
                    string raw = get?.Invoke("LIVE_DIALOG", "COP_REACQUIRE_ON") ?? "";
                    if (string.IsNullOrEmpty(raw)) raw = get?.Invoke("ONTHEBLOCK", "COP_REACQUIRE_ON") ?? "";
                    if (!string.IsNullOrEmpty(raw))
                    {
                        raw = raw.Trim().ToLowerInvariant();
                        ReacquireEnabled = (raw == "true" || raw == "1" || raw == "yes" || raw == "on");
                    }
                }
                try { OtbCrashTrail.Log("CopSearchBehavior.loaded", "enabled=" + Enabled.ToString() + " reacquire=" + ReacquireEnabled.ToString()); } catch { }
            }
            catch { }
        }
    }
}
