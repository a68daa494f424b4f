using System;

namespace RaldaLia {
    /// <summary>
    /// iFruit-style Safe Mode — shared gate flags that the proactive
    /// modules read to decide whether to suspend themselves.
    ///
    /// Regular per-module gates (ShouldSkip):
    ///   - livingblock / quiettension (always off in this package)
    ///   - activehunt, killcoverage, rivalarcs, morningbrief,
    ///     snitchtips, deathfeed, disstracks, detectivecases,
    ///     policeprotocol
    ///
    /// EXTRA SAFE MODE is an additional iFruit-style preset that disables
    /// EVERY proactive/chaotic module. Used on machines where the player
    /// reported game crashes. With extra-safe ON, things like
    /// StreetJustice, DetectiveCases, BeefDuel, Funerals, StreetEvents,
    /// NpcApproach, DynamicJobs, HoodAwareness, and the LLM-worker /
    /// NAudio TTS paths all self-gate off — the mod goes near-silent.
    /// </summary>
    internal static class OtbSafeMode {
        // Set by OnTheBlock.ini's `[LIVE_DIALOG] SAFE_MODE=true` or
        // `[ONTHEBLOCK] SAFE_MODE=true` line.
        public static bool Enabled = false;

        // Extra Safe Mode — the strictest tier. When this is on, EVERY
        // proactive/chaotic module down below also self-gates off. The
        // mod's only job is reactive dialog at the player's request.
        // Set from `[LIVE_DIALOG] EXTRA_SAFE_MODE=on` or via
        // `[ONTHEBLOCK] EXTRA_SAFE_MODE=on` in the ini.
        public static bool ExtraSafeEnabled = false;

        // Permanent silence module switches kept as shared state for the
        // modules that still read them.
        public static bool DisableLivingBlock = true;
        public static bool DisableQuietTension = true;
        public static bool DisableActiveHunt = false;
        public static bool DisableKillCoverage = false;
        public static bool DisableRivalArcs = false;
        public static bool DisableMorningBrief = false;
        public static bool DisableSnitchTips = false;
        public static bool DisableDeathFeed = false;
        public static bool DisableDissTracks = false;
        // Cold investigation gate. Toggle:
        // `[LIVE_DIALOG] DETECTIVE_CASES_ON=false` or `[ONTHEBLOCK] DETECTIVE_CASES_ON=false`.
        public static bool DisableDetectiveCases = false;
        // Police protocol — ON by default. Toggle:
        // `[LIVE_DIALOG] POLICE_PROTOCOL_ON=false` or `[ONTHEBLOCK] POLICE_PROTOCOL_ON=false`.
        public static bool DisablePoliceProtocol = false;

        // When EXTRA=ON, these flags FORCE every proactive module off.
        // We keep them as separate flags-by-name so the ShouldSkip()
        // table below can stay data-driven.
        public static bool ExtraDisableStreetJustice = true;
        public static bool ExtraDisableDetectiveCases = true;
        public static bool ExtraDisableKillCoverage = true;
        public static bool ExtraDisableBeefDuel = true;
        public static bool ExtraDisableFunerals = true;
        public static bool ExtraDisableWitnessRevenge = true;
        public static bool ExtraDisableMercenary = true;
        public static bool ExtraDisableStreetEvents = true;
        public static bool ExtraDisableNpcApproach = true;
        public static bool ExtraDisableNpcSchedules = true;
        public static bool ExtraDisableDynamicJobs = true;
        public static bool ExtraDisableHoodAwareness = true;
        public static bool ExtraDisableLlmWorkers = true;
        public static bool ExtraDisableNAudioTts = true;

        /// <summary>
        /// Used by every gated module to ask "should I suspend myself?"
        /// Keeps the policy in one place so audits are easy.
        ///
        /// Two-tier logic:
        ///   - If Extra Safe Mode is ON: a module whose extra flag is set
        ///     (StreetJustice / BeefDuel / Funerals / etc) is skipped.
        ///   - Otherwise the per-module flag decides.
        ///     LivingBlock/QuietTension stay dead-and-kept.
        /// </summary>
        public static bool ShouldSkip(string module) {
            try {
                string m = (module ?? "").ToLowerInvariant();
                // Extra safe can only add skips: a module whose extra flag is off falls through to
                // its regular flag below.
                if (ExtraSafeEnabled) {
                    switch (m) {
                        case "streetjustice":   if (ExtraDisableStreetJustice) return true; break;
                        case "detectivecases":  if (ExtraDisableDetectiveCases) return true; break;
                        case "beefduel":        if (ExtraDisableBeefDuel) return true; break;
                        case "funerals":        if (ExtraDisableFunerals) return true; break;
                        case "witnessrevenge":  if (ExtraDisableWitnessRevenge) return true; break;
                        case "mercenary":       if (ExtraDisableMercenary) return true; break;
                        case "streetevents":    if (ExtraDisableStreetEvents) return true; break;
                        case "npcapproach":     if (ExtraDisableNpcApproach) return true; break;
                        case "npcschedules":    if (ExtraDisableNpcSchedules) return true; break;
                        case "dynamicjobs":     if (ExtraDisableDynamicJobs) return true; break;
                        case "hoodawareness":   if (ExtraDisableHoodAwareness) return true; break;
                        case "llm_workers":     if (ExtraDisableLlmWorkers) return true; break;
                        case "naudio_tts":      if (ExtraDisableNAudioTts) return true; break;
                        case "killcoverage":    if (ExtraDisableKillCoverage) return true; break;
                    }
                }
                // Module names are compared lowercased, so "StreetJustice" and "streetjustice"
                // match the same case; unknown names are never skipped.
                switch (m) {
                    case "livingblock": return DisableLivingBlock;
                    case "quiettension": return DisableQuietTension;
                    case "activehunt": return DisableActiveHunt;
                    case "killcoverage": return DisableKillCoverage;
                    case "rivalarcs": return DisableRivalArcs;
                    case "morningbrief": return DisableMorningBrief;
                    case "snitchtips": return DisableSnitchTips;
                    case "deathfeed": return DisableDeathFeed;
                    case "disstracks": return DisableDissTracks;
                    case "detectivecases": return DisableDetectiveCases;
                    case "policeprotocol": return DisablePoliceProtocol;
                    default: return false;
                }
            } catch { return false; }
        }

        // Quick query: is Extra Safe Mode on? Used by gates that want to
        // fully skip even when the per-module flag would say otherwise.
        public static bool IsExtraSafe() { return ExtraSafeEnabled; }

        // Apply from ini. Each key is read from [LIVE_DIALOG] first and
        // falls back to [ONTHEBLOCK]:
        //   SAFE_MODE         — original flag
        //   EXTRA_SAFE_MODE   — strict/full-shutdown flag
        //   *_ON              — per-module toggles
        private static bool IsTruthy(string v) {
            if (string.IsNullOrWhiteSpace(v)) return false;
            v = v.Trim().ToLowerInvariant();
            // Only true, 1, yes or on count as on; anything else, such as "enabled", reads as off.
            return v == "true" || v == "1" || v == "yes" || v == "on";
        }

        public static void LoadFromIni(Func<string, string, string> get) {
            try {
                // An empty value in [LIVE_DIALOG] falls back to [ONTHEBLOCK]; a null delegate
                // yields "" for every key.
                var rawSafe = get?.Invoke("LIVE_DIALOG", "SAFE_MODE") ?? "";
                if (string.IsNullOrEmpty(rawSafe)) rawSafe = get?.Invoke("ONTHEBLOCK", "SAFE_MODE") ?? "";
                // A key missing from both sections leaves the current value, so a reload does not
                // reset flags to their defaults.
                if (!string.IsNullOrEmpty(rawSafe)) {
                    rawSafe = rawSafe.Trim().ToLowerInvariant();
                    Enabled = rawSafe == "true" || rawSafe == "1" || rawSafe == "yes" || rawSafe == "on";
                }
                var rawExtra = get?.Invoke("LIVE_DIALOG", "EXTRA_SAFE_MODE") ?? "";
                if (string.IsNullOrEmpty(rawExtra)) rawExtra = get?.Invoke("ONTHEBLOCK", "EXTRA_SAFE_MODE") ?? "";
                if (!string.IsNullOrEmpty(rawExtra)) {
                    rawExtra = rawExtra.Trim().ToLowerInvariant();
                    ExtraSafeEnabled = rawExtra == "true" || rawExtra == "1" || rawExtra == "yes" || rawExtra == "on";
                }
                // Hard kills: Living Block must never run in this package.
                // Configurable modules respect their current value so users
                // can restore proactive features from the game ini.
                DisableLivingBlock = true;
                DisableQuietTension = true;
                var ah = get?.Invoke("LIVE_DIALOG", "ACTIVE_HUNT_ON") ?? "";
                if (string.IsNullOrEmpty(ah)) ah = get?.Invoke("ONTHEBLOCK", "ACTIVE_HUNT_ON") ?? "";
                // Keys named *_ON are inverted into Disable* flags: ACTIVE_HUNT_ON=false sets
                // DisableActiveHunt to true.
                if (!string.IsNullOrWhiteSpace(ah)) DisableActiveHunt = !IsTruthy(ah);
                var sn = get?.Invoke("LIVE_DIALOG", "SNITCH_TIPS_ON") ?? "";
                if (string.IsNullOrEmpty(sn)) sn = get?.Invoke("ONTHEBLOCK", "SNITCH_TIPS_ON") ?? "";
                if (!string.IsNullOrWhiteSpace(sn)) DisableSnitchTips = !IsTruthy(sn);
                var dt = get?.Invoke("LIVE_DIALOG", "DISS_TRACKS_ON") ?? "";
                if (string.IsNullOrEmpty(dt)) dt = get?.Invoke("ONTHEBLOCK", "DISS_TRACKS_ON") ?? "";
                if (!string.IsNullOrWhiteSpace(dt)) DisableDissTracks = !IsTruthy(dt);
                var dc = get?.Invoke("LIVE_DIALOG", "DETECTIVE_CASES_ON") ?? "";
                if (string.IsNullOrEmpty(dc)) dc = get?.Invoke("ONTHEBLOCK", "DETECTIVE_CASES_ON") ?? "";
                if (!string.IsNullOrWhiteSpace(dc)) DisableDetectiveCases = !IsTruthy(dc);
                // Police protocol — ON by default. Like the others, this
                // module respects the per-key gate so the player can flip
                // it off without flipping the whole Safe Mode flag.
                var pp = get?.Invoke("LIVE_DIALOG", "POLICE_PROTOCOL_ON") ?? "";
                if (string.IsNullOrEmpty(pp)) pp = get?.Invoke("ONTHEBLOCK", "POLICE_PROTOCOL_ON") ?? "";
                // Unlike the keys above this uses IsNullOrEmpty, so a whitespace-only value is not
                // skipped and turns the module off.
                if (!string.IsNullOrEmpty(pp)) {
                    pp = pp.Trim().ToLowerInvariant();
                    DisablePoliceProtocol = !(pp == "true" || pp == "1" || pp == "yes" || pp == "on");
                }
                try { OtbCrashTrail.Log("SafeMode.loaded",
                    "enabled=" + Enabled +
                    " extra=" + ExtraSafeEnabled +
                    " hardDisables=" + (DisableLivingBlock ? "ON" : "OFF")); } catch {}
            } catch { }
        }
    }
}
