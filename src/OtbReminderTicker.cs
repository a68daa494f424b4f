/*
 * Shows in-game notifications on a timer. Each OnTick call first checks that no conversation,
 * blocking native state, or missing or dead player ped rules notifications out. It then runs a
 * state check every 90 seconds of game time, which emits at most one warning, and shows the next
 * hotkey hint from a fixed rotating list every 4 minutes after a 60-second delay. All timing uses
 * Game.GameTime, and warnings share one per-key cooldown table.
 */
using GTA;
using GTA.Native;
using System;
using System.Collections.Generic;

namespace RaldaLia {
    /// <summary>
    /// Rotating hotkey reminders + occasional state warnings.
    ///
    /// Cadence:
    ///   - New-player reminders fire first at 60s, then every 4 minutes.
    ///   - State warnings are checked every 90s with a 5-minute cooldown per key.
    /// </summary>
    internal static class OtbReminderTicker {

        /// <summary>
        /// When false, OnTick returns at once, so no warning or hint appears and no timer advances.
        /// </summary>
        public static bool Enabled = true;

        // -------- Hotkey hint pool --------
        // Rotates through these. Each entry is one notification.
        private static readonly string[] HOTKEY_HINTS = new string[] {
            "~y~LEFT ARROW~s~ = OPEN PHONE. Feed, DMs, people, rep, and street info live there.",
            "~y~F10~s~ = CONTROLS HUB. One clean screen for every major OnTheBlock control.",
            "~y~Tab hold~s~ = QUICK STATUS. Stats plus the new control map reminder.",
            "~y~F9~s~ = MONEY OWED. Warrants, cases, bills, and plug debt in one payment hub.",
            "~y~E~s~ = WORLD ACTION. Impound clerk, stash vehicle, gas pump, pickup prompts.",
            "~y~Shift+C~s~ = MY CLIQUE. Homies, beef, diss tracks, opp locations, bounties, get-back.",
            "~y~F2~s~ = SET STASH CAR. Use your vehicle to hide drugs from police searches.",
            "~y~Shift+B~s~ = DRUG TOGGLES. Turn drug types on or off while testing.",
            "~y~Shift+L~s~ = SAUL GOODMAN. Lawyer help for cases, warrants, and witnesses.",
            "~y~F6/F7~s~ = DETECTIVE. Respond to investigators or review open case files.",
            "~y~Shift+M~s~ = DISGUISE MASK. Reduces witness ID quality when crimes pop off.",
            "~y~P~s~ = DROP PIN. Use for location play, callouts, and photo/feed context.",
            "~y~F3~s~ = WIPE MENU. Testing only. Clear tweets, cases, stats, memory, or everything.",
        };

        private static int _hintRotationIdx = 0;
        /// <summary>
        /// Starting at 0 means the first hint also needs game time of at least 240,000 ms, not only
        /// the 60 s delay. Example: a first tick at 10,000 ms gives a first hint at 240,000 ms.
        /// </summary>
        private static int _lastHintAtMs = 0;
        /// <summary>
        /// Starting at 0, the first state check runs once game time reaches 90,000 ms.
        /// </summary>
        private static int _lastStateCheckAtMs = 0;
        private static int _initAtMs = 0;

        // 4 minutes between hotkey hints. 13 hints before rotation wraps.
        private const int HINT_INTERVAL_MS = 240 * 1000;

        // 90s between state checks (wanted level, vehicle, debt). State
        // warnings are bounded by a per-key throttle anyway.
        private const int STATE_INTERVAL_MS = 90 * 1000;

        // First hint at 60s — give player time to settle in before pestering.
        private const int FIRST_HINT_DELAY_MS = 60 * 1000;

        // Per-key cooldown for state warnings (so wanted-3 doesn't re-spam
        // every 90s while player stays wanted-3).
        private const int WARN_COOLDOWN_MS = 300 * 1000; // 5 min
        /// <summary>
        /// Maps each warning key to the game time it last fired. Only Mark adds keys, so a key that
        /// has never fired passes CooldownOk.
        /// </summary>
        private static readonly Dictionary<string, int> _lastWarnAtMs = new Dictionary<string, int>(StringComparer.Ordinal);

        // -------- Tick entry --------

        public static void OnTick() {
            if (!Enabled) return;
            try {
                int now = Game.GameTime;
                if (_initAtMs == 0) _initAtMs = now;
                // Returning here leaves both timers untouched, so a warning or hint that came due
                // during a block appears on the first tick after it clears.
                if (!CanShowNotificationsNow()) return;

                // State warnings — cheap, every 90s.
                if (now - _lastStateCheckAtMs >= STATE_INTERVAL_MS) {
                    // The check time is stamped before TryEmitStateWarning runs, so the 90 s
                    // spacing holds even if nothing is emitted.
                    _lastStateCheckAtMs = now;
                    TryEmitStateWarning(now);
                }

                // Hotkey hints — initial delay then every 4 min.
                if (now - _initAtMs < FIRST_HINT_DELAY_MS) return;
                if (now - _lastHintAtMs >= HINT_INTERVAL_MS) {
                    _lastHintAtMs = now;
                    EmitNextHotkeyHint();
                }
            } catch { }
        }

        // -------- Hotkey hint emission --------

        private static bool CanShowNotificationsNow() {
            try {
                // Each check has its own try, so a check that throws is ignored rather than
                // treated as blocking.
                if (PremiumLiveDialog.IsConversationActive()) return false;
            } catch { }
            try {
                // Any of these native queries returning true suppresses notifications.
                if (Function.Call<bool>((Hash)0xB16FCE9DDC7BA182)) return false;
            } catch { }
            try {
                if (Function.Call<bool>((Hash)0x797AC7CB535BA28F)) return false;
            } catch { }
            try {
                if (Function.Call<bool>((Hash)0x5C544BC6C57AC575)) return false;
            } catch { }
            try {
                if (Function.Call<bool>((Hash)0x991251AFC3981F84)) return false;
            } catch { }
            try {
                // Unlike the checks above, an exception here returns false, so nothing shows until
                // a living player ped can be read.
                Player player = Game.Player;
                if (player == null) return false;
                Ped ped = player.Character;
                if (ped == null || !ped.Exists() || !ped.IsAlive) return false;
            } catch { return false; }
            return true;
        }

        private static void EmitNextHotkeyHint() {
            try {
                if (HOTKEY_HINTS == null || HOTKEY_HINTS.Length == 0) return;
                // Modulo wraps the growing counter: with 13 hints, counter 13 gives index 0 and
                // counter 14 gives index 1.
                int idx = _hintRotationIdx % HOTKEY_HINTS.Length;
                _hintRotationIdx++;
                string body = HOTKEY_HINTS[idx];
                UI.Notify("~b~OnTheBlock hotkey:~s~ " + body);
            } catch { }
        }

        // -------- State warning emission --------

        private static void TryEmitStateWarning(int now) {
            // Wanted hot — 3 stars.
            try {
                // Checks run in priority order and each returns after notifying, so at most one
                // warning appears per call. A check still on cooldown falls through to the next
                // one.
                int wanted = Game.Player.WantedLevel;
                if (wanted >= 3 && CooldownOk("wanted_high", now)) {
                    UI.Notify("~r~Heat at " + wanted + " stars.~s~ Ditch your ride, find a Pay'n'Spray, or hide indoors to cool off.");
                    Mark("wanted_high", now);
                    return;
                }
            } catch { }

            // GED heat tier high.
            try {
                int geds = 0;
                try { geds = OtbPlayerProfile.DrugSalesCompleted; } catch { }
                // Example: 20 sales with ged_heavy still cooling down falls through to the
                // ged_open check, which also passes at 20 >= 5.
                if (geds >= 15 && CooldownOk("ged_heavy", now)) {
                    UI.Notify("~r~GED is watching.~s~ " + geds + " sales logged. Expect a corruption offer or a raid soon. Stash cash, switch zones.");
                    Mark("ged_heavy", now);
                    return;
                }
                if (geds >= 5 && CooldownOk("ged_open", now)) {
                    UI.Notify("~o~GED has a file on you.~s~ Sales tracked: " + geds + ". Stay sharp — a detective may roll up.");
                    Mark("ged_open", now);
                    return;
                }
            } catch { }

            // Notoriety high.
            try {
                int notoriety = 0;
                try { notoriety = OtbPlayerProfile.NotorietyScore(); } catch { }
                if (notoriety >= 40 && CooldownOk("notoriety_high", now)) {
                    UI.Notify("~o~Notoriety:~s~ " + notoriety + ". You're getting profiled. Change cars, switch zones, or run low-key fits.");
                    Mark("notoriety_high", now);
                    return;
                }
            } catch { }

            // Sugar contract active.
            try {
                string sugarSummary = "";
                try { sugarSummary = OtbSugarContract.DiagSummary() ?? ""; } catch { }
                // Active means the summary holds "active=" but not "active=0"; a null or throwing
                // summary becomes empty and fails the first test.
                if (sugarSummary.Contains("active=") && !sugarSummary.Contains("active=0")
                    && CooldownOk("sugar_active", now)) {
                    UI.Notify("~p~Sugar contract active.~s~ Weekly stipend draws automatically — keep cash topped up so she doesn't bounce.");
                    Mark("sugar_active", now);
                    return;
                }
            } catch { }
        }

        private static bool CooldownOk(string key, int now) {
            int last;
            // A key that has never fired passes. Otherwise the gap must be at least 300,000 ms: a
            // key marked at 100,000 is allowed again from 400,000.
            if (!_lastWarnAtMs.TryGetValue(key, out last)) return true;
            return (now - last) >= WARN_COOLDOWN_MS;
        }

        private static void Mark(string key, int now) {
            // Called only right after a notification, so a warning that was not shown does not
            // start its cooldown.
            _lastWarnAtMs[key] = now;
        }

    }
}
