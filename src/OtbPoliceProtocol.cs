/*
 * Runs a throttled police-control loop. OnTick is polled repeatedly but acts at most every 700 ms:
 * it reads the wanted level, detects changes, and then runs surrender, dismount assist, cordon,
 * helicopter and per-cop tasking in that order, each in its own try so one failing stage does not
 * stop the others. Per-cop memory lives in a handle-keyed CopState map that TickCops fills,
 * OnWantedTransition resets, PruneStateMaps trims and CleanupAll empties after a chase ends.
 * Surrender flows from TickSurrender through PrepareArrestTransition into BeginArrest, which
 * fines, books and zeroes the wanted level and hands later steps to scheduled callbacks. Static
 * fields such as the surrender guard and the last cop-combat stamp tie these stages together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Drives LSPD behavior based on player's wanted level. Cops are actively
    /// commanded with combat / go-to / vehicle-chase tasks depending on the
    /// player's current wanted level.
    ///
    /// Tier scaling:
    ///   WL 0       : cleanup only (release tasks + restore vanilla)
    ///   WL 1       : contact / approach. Cop holsters and gets close;
    ///                challenges instead if the player has a weapon drawn.
    ///   WL 2       : detain. Cop closes in and aims; challenges instead
    ///                if the player has a weapon drawn.
    ///   WL 3       : escalation. Cop seeks cover and engages.
    ///   WL 4+      : full combat, plus helicopter support.
    /// </summary>
    internal static class OtbPoliceProtocol
    {
        // ============================================================
        // State
        // ============================================================

        private const int TICK_INTERVAL_MS = 700;       // command rate
        /// <summary>
        /// Minimum gap before a cop whose intent has not changed is re-tasked. The dismount assist
        /// also uses it as the delay before its scheduled go-to order.
        /// </summary>
        private const int RETASK_GAP_MS   = 2200;       // don't re-task the same cop more than this often
        /// <summary>
        /// Passed to WanderAround as the wander radius for foot cops in Search, centred on the
        /// search position ApplyIntent picked.
        /// </summary>
        private const int SEARCH_RADIUS   = 50;         // wander radius around the search center

        // Dismount assist state (WL1-2, stopped player with a cop car nearby)
        private static int _dismountCopHandle;
        /// <summary>
        /// Time the current dismount cop was ordered out. TickDismountAssist lets go of that cop
        /// once 25 s have passed since this stamp.
        /// </summary>
        private static int _dismountStartedAtMs;
        /// <summary>
        /// Time a stopped police car was first seen beside a stopped player, with 0 meaning no
        /// candidate. Any police car counts, not one particular cop, and the condition must hold
        /// for 2.5 s before a dismount is ordered.
        /// </summary>
        private static int _dismountCandidateSinceMs;
        /// <summary>
        /// Start time of the last dismount. It enforces a 30 s cooldown between dismounts, and it
        /// is not cleared when the dismount ends.
        /// </summary>
        private static int _lastDismountAtMs;

        /// <summary>
        /// True between H-surrender dispatch and the end of the surrender-transition
        /// guard window. Plain bool prop, no complex logic.
        /// </summary>
        public static bool IsSurrenderTransitionActive
        {
            // Reading this property has a side effect: it clears an expired guard stamp in the
            // shared field.
            get
            {
                try
                {
                    int now = Environment.TickCount;
                    // Expiry test. For example, with the guard set to 10000 and now at 10000 or
                    // later, the stamp resets to 0 and only _isSurrendering can still keep the
                    // result true.
                    if (_surrenderTransitionGuardUntilMs != 0 &&
                        !(now < _surrenderTransitionGuardUntilMs))
                        _surrenderTransitionGuardUntilMs = 0;
                    // _isSurrendering alone keeps this true after the window ends. That flag is
                    // cleared by the release callback scheduled in BeginArrest, by CleanupAll, and
                    // by TickSurrender when wanted is 0.
                    return _isSurrendering
                        || (_surrenderTransitionGuardUntilMs != 0 && now < _surrenderTransitionGuardUntilMs);
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// Radius given to World.GetNearbyPeds in TickCops. The scan is centred on the search
        /// center, not always on the player.
        /// </summary>
        private const int COP_SCAN_RADIUS = 140;        // outer scan radius — anything further is not ours
        // Intentionally local cop command range. No linear police-range radar.
        private const float COP_COMMAND_SIGHT_RADIUS = 65f;
        /// <summary>
        /// Largest height difference at which an officer can still command the player. A cop 12 m
        /// above the player fails even when well inside the 65 m range.
        /// </summary>
        private const float COP_COMMAND_MAX_Z_DELTA = 10f;
        /// <summary>
        /// A player vehicle at or above this speed counts as fleeing in TickCops. Fleeing lifts the
        /// chosen intent to Escalate below wanted 3 and to Combat at 3 and above.
        /// </summary>
        private const int VEHICLE_PLAYER_FAST_SPEED = 12;   // speed threshold for chase boost

        /// <summary>
        /// One shared generator serves the 8% prune roll, the 25% taunt rolls and the choice of
        /// table row.
        /// </summary>
        private static readonly Random rng = new Random();

        /// <summary>
        /// Per-cop memory keyed by ped handle. TickCops adds an entry for every cop-type ped it
        /// scans, even one that is never tasked. Entries are removed only by PruneStateMaps and
        /// CleanupAll.
        /// </summary>
        private static readonly Dictionary<int, CopState> _copState
            = new Dictionary<int, CopState>();
        /// <summary>
        /// Compared with the live wanted level on every acting tick to detect transitions. It
        /// starts at 0, so loading in at a higher level counts as a change.
        /// </summary>
        private static int _lastWanted = 0;
        private static int _wantedChangedAtMs = 0;

        // Cordon state (WL3+ — "lose the cordon" game loop)
        private static Vector3 _cordonCenter = Vector3.Zero;
        /// <summary>
        /// Handle of the red radius blip, with 0 meaning none. CleanupCordon deletes the blip
        /// through this handle.
        /// </summary>
        private static int _cordonBlipHandle = 0;
        /// <summary>
        /// When the player first went beyond CORDON_RADIUS, with 0 meaning inside or not tracked.
        /// Re-entering the circle resets it.
        /// </summary>
        private static int _outsideCordonSinceMs = 0;
        private const float CORDON_RADIUS = 300f;
        private const int CORDON_EXIT_DECAY_MS = 60000;

        // Helicopter asset (WL4+)
        private static int _heliVehicleHandle = 0;
        /// <summary>
        /// Stamp of the last spawn attempt. It is set before the model loads, so a failed attempt
        /// also blocks the next one for 30 s, and ReleaseHelicopter does not clear it.
        /// </summary>
        private static int _heliSpawnedAtMs = 0;
        /// <summary>
        /// Crew and vehicle handles are kept so ReleaseHelicopter can drop their persistence later.
        /// </summary>
        private static int _heliPilotHandle = 0;
        private static int _heliGunnerHandle = 0;

        // Surrender state (H held outside car)
        private static int _surrenderHoldStartMs = 0;
        /// <summary>
        /// Shared rate limit for surrender hints: 6 s for the hint shown when cops are near, 3 s
        /// for the holster warning.
        /// </summary>
        private static int _lastSurrenderHintMs = 0;
        /// <summary>
        /// Set when a surrender triggers and kept until the guard release. While it is set,
        /// TickCops gives every cop with live knowledge the Detain intent, and TickSurrender
        /// ignores new H holds.
        /// </summary>
        private static bool _isSurrendering = false;
        /// <summary>
        /// Tick count until which the surrender transition is still treated as active. BeginArrest
        /// resets it several times, and 0 means no guard.
        /// </summary>
        private static int _surrenderTransitionGuardUntilMs = 0;
        // Timestamp of the last time a cop was put into combat — used to
        // block surrender if the player tries to H mid-firefight.
        private static int _lastShotsFiredByCopAtMs = 0;
        /// <summary>
        /// Zero on the first call, so the first OnTick always acts. After that it holds the time of
        /// the last acting tick.
        /// </summary>
        private static int _lastTickAtMs = 0;
        // Cleanup runs per wanted=0 transition until all tagged cops are released, NOT every tick.
        private static bool _cleanupDoneForCurrentZero = true;
        // Distinguishes "wanted was 0 at save-load" from "wanted dropped to 0
        // after a real chase". Cleanup at session-start preserves vanilla
        // cop behavior; only post-chase (or post-arrest) cleanup runs.
        private static bool _haveSeenWantedAboveZero = false;
        /// <summary>
        /// Set before any request is made, so the dictionaries are requested once per session even
        /// if a request throws.
        /// </summary>
        private static bool _animsPreloaded = false;

        /// <summary>
        /// Requests the arrest animation dictionaries once so they are likely loaded before a
        /// surrender. It does not wait for them to load.
        /// </summary>
        private static void EnsureAnimsLoaded()
        {
            if (_animsPreloaded) return;
            _animsPreloaded = true;
            try
            {
                string[] dicts = { "mp_arresting", "random@arrests", "random@arrests@busted" };
                foreach (var d in dicts)
                {
                    // Each request has its own try, so one failing dictionary does not skip the
                    // others.
                    try { Function.Call(Hash.REQUEST_ANIM_DICT, d); } catch { }
                }
            }
            catch { }
        }

        // ============================================================
        // Public tick
        // ============================================================

        public static bool Enabled = true;

        /// <summary>
        /// Entry point, polled repeatedly. All work happens on acting ticks, and every stage logs
        /// through OtbCrashTrail and swallows its own exceptions.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // Throttle. For example, after acting at 10000, calls at 10300 and 10650 return early
            // and a call at 10700 acts.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = now;
            // Preloading runs before the player check, so it happens even on ticks where the
            // player is missing or dead.
            try { EnsureAnimsLoaded(); } catch { }

            try
            {
                var player = LSL.player?.Character;
                // With no living player character, nothing runs on this tick, including wanted-0
                // cleanup. Cleanup waits for a tick with a living player.
                if (player == null || !player.Exists() || player.IsDead) return;

                int wanted = 0;
                // If the read throws, wanted stays 0 and is handled like a real drop to 0 below.
                try { wanted = Game.Player.WantedLevel; } catch { }

                Vector3 pp = player.Position;

                try { OtbPoliceKnowledge.OnTick(player); } catch { }
                // Cops are steered to the live position only while OtbPoliceKnowledge reports a
                // recent visual. Otherwise they are steered to its search center, which TickCops
                // also uses as the origin of its ped scan.
                Vector3 searchCenter = OtbPoliceKnowledge.HasRecentVisual ? pp : OtbPoliceKnowledge.GetSearchCenter(pp);

                // ---------- detect wanted transition ----------
                if (wanted != _lastWanted)
                {
                    // Records the change and makes it the new baseline, so each distinct level
                    // triggers OnWantedTransition once.
                    _wantedChangedAtMs = now;
                    _lastWanted = wanted;
                    // Until some level above 0 has been seen, a drop to 0 never arms cleanup. A
                    // session that loads at 0 therefore leaves ambient cops untouched.
                    if (wanted > 0) _haveSeenWantedAboveZero = true;
                    // This runs on every wanted change, so a later drop to 0 triggers CleanupAll
                    // until every tagged cop is released.
                    if (_haveSeenWantedAboveZero) _cleanupDoneForCurrentZero = false;
                    try {
                        OtbCrashTrail.Danger("PoliceProtocol.transitionStart", "→" + wanted);
                        // Resets every stored cop's re-task timer, so the next TickCops pass
                        // re-commands all known cops under the new tier.
                        OnWantedTransition(wanted);
                        OtbCrashTrail.Log("PoliceProtocol.transitionDone", "");
                    }
                    catch (Exception ex2) {
                        try { OtbCrashTrail.Log("PoliceProtocol.transition.ex", ex2.Message); } catch {}
                    }
                }

                // ---------- H-hold to surrender ----------
                try {
                    OtbCrashTrail.Danger("PoliceProtocol.surrenderStart","");
                    // Runs before the wanted-0 early return so that TickSurrender can clear its
                    // hold state once wanted reaches 0.
                    TickSurrender(player, wanted);
                    OtbCrashTrail.Log("PoliceProtocol.surrenderDone","");
                } catch (Exception ex2) {
                    try { OtbCrashTrail.Log("PoliceProtocol.surrender.ex", ex2.Message); } catch {}
                }

                try
                {
                    // Also runs before the wanted-0 return. The dismount assist resets its own
                    // candidate whenever wanted is outside 1 to 2.
                    TickDismountAssist(player, wanted, now);
                }
                catch (Exception ex2)
                {
                    try { OtbCrashTrail.Log("PoliceProtocol.dismount.ex", ex2.Message); } catch { }
                }

                // ---------- clean state when wanted=0 (once per transition, until all tagged cops are released) ----------
                if (wanted == 0)
                {
                    // Cleanup repeats on later ticks at 0 until the state map is empty. It is not
                    // re-armed until the wanted level changes again.
                    if (!_cleanupDoneForCurrentZero)
                    {
                        try {
                            OtbCrashTrail.Danger("PoliceProtocol.cleanupStart","");
                            CleanupAll();
                            OtbCrashTrail.Log("PoliceProtocol.cleanupDone","");
                        }
                        catch (Exception ex2) { try { OtbCrashTrail.Log("PoliceProtocol.cleanup.ex", ex2.Message); } catch {} }
                        // For example, with 20 live tagged cops, the first pass releases 12 and
                        // leaves 8 entries, so the flag stays false. The next acting tick removes
                        // the other 8 and the flag becomes true.
                        _cleanupDoneForCurrentZero = _copState.Count == 0;
                    }
                    // At wanted 0 the cordon, helicopter, cop tasking and pursuit stages never
                    // run, so no new map entries appear while cleanup drains the map.
                    return;
                }

                // ---------- cordon mechanic (WL3+) ----------
                try { OtbCrashTrail.Danger("PoliceProtocol.cordonStart",""); TickCordon(player, wanted, pp, now); OtbCrashTrail.Log("PoliceProtocol.cordonDone",""); }
                catch (Exception ex2) { try { OtbCrashTrail.Log("PoliceProtocol.cordon.ex", ex2.Message); } catch {} }

                // ---------- helicopter (WL4+) ----------
                // Only when police have a recent visual on the player.
                if (wanted >= 4 && OtbPoliceKnowledge.HasRecentVisual)
                {
                    // The helicopter is ensured only at wanted 4 and above with a recent visual.
                    // Its failures are swallowed without a log entry, unlike the other stages.
                    try { OtbCrashTrail.Danger("PoliceProtocol.heliStart",""); EnsureHelicopter(player, pp, now); OtbCrashTrail.Log("PoliceProtocol.heliDone",""); } catch { }
                }

                // TickCops receives the search center as its scan origin. OtbPursuit.OnTick sits
                // inside the same try, so it is skipped on any tick where TickCops throws.
                try { OtbCrashTrail.Danger("PoliceProtocol.copsStart",""); TickCops(player, wanted, searchCenter, now);
                    try { OtbPursuit.OnTick(player, wanted, now); } catch { }
                    OtbCrashTrail.Log("PoliceProtocol.copsDone",""); }
                catch (Exception ex2) { try { OtbCrashTrail.Log("PoliceProtocol.cops.ex", ex2.Message); } catch {} }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PoliceProtocol.tick.ex", ex.Message); } catch { }
            }
        }

        // ============================================================
        // Wanted-level transitions
        // ============================================================

        private static void OnWantedTransition(int newWanted)
        {
            try
            {
                // Logs the new level and the number of stored cops whose intents are about to be
                // reset.
                OtbCrashTrail.Log("PoliceProtocol.transition", "wanted=" + newWanted + " | resetting " + _copState.Count + " cop intents");
                // Reset all cop intents when wanted changes — let the next
                // tick re-command based on the new tier.
                foreach (var kv in _copState)
                {
                    var s = kv.Value;
                    if (s == null) continue;
                    // Zeroing the stamp makes the next TickCops pass re-task each cop regardless
                    // of the gap. playerArmed is passed as false here, so at wanted 1 to 2 the
                    // stored intent becomes Contact or Detain until TickCops recomputes it with
                    // the real armed state.
                    s.LastTaskedAtMs = 0;
                    // Don't reset TaggedByUs since cleanup uses it
                    s.Intent = IntentForTier(newWanted, s.InVehicle, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps a wanted tier to an intent. copInVehicle is accepted but not consulted. For
        /// example, wanted 2 with a drawn weapon gives Challenge, wanted 2 unarmed gives Detain,
        /// and wanted 4 or 5 gives Combat.
        /// </summary>
        private static Intent IntentForTier(int wanted, bool copInVehicle, bool playerArmed)
        {
            if (wanted == 0) return Intent.Recover;
            if (wanted == 1) return playerArmed ? Intent.Challenge : Intent.Contact;
            if (wanted == 2) return playerArmed ? Intent.Challenge : Intent.Detain;
            if (wanted == 3) return Intent.Escalate;
            return Intent.Combat;
        }

        // ============================================================
        // Per-cop tasking
        // ============================================================

        private static void TickCops(Ped player, int wanted, Vector3 pp, int now)
        {
            // Fixed 140m scan radius around the search center.
            var peds = World.GetNearbyPeds(pp, COP_SCAN_RADIUS);
            // With no ped array from the scan, no cop is tasked on this tick.
            if (peds == null) return;

            // Computed once per pass and shared by every cop. It decides Challenge versus Contact
            // or Detain at wanted 1 to 2.
            bool playerArmedDrawn = IsPlayerArmedAndDrawn(player);
            bool playerInVeh = false;
            try { playerInVeh = player.IsInVehicle(); } catch { }

            // Read player speed for vehicle-escape detection
            float playerSpeed = 0f;
            try
            {
                if (playerInVeh && player.CurrentVehicle != null)
                   playerSpeed = player.CurrentVehicle.Speed;
            }
            catch { }
            // Fleeing requires the player to be in a vehicle at or above the threshold. A player
            // on foot is never fleeing, and a car at speed 15 is.
            bool playerFleeing = playerInVeh && playerSpeed >= VEHICLE_PLAYER_FAST_SPEED;

            // Occasionally prune stale tagged cops.
            if (rng.Next(100) < 8) PruneStateMaps();

            // Each scanned ped passes these steps in order: alive, valid handle, cop ped type,
            // state lookup, damage check, shooter override, interview override, intent choice and
            // the re-task gate.
            for (int i = 0; i < peds.Length; i++)
            {
                var cop = peds[i];
                if (cop == null) continue;

                bool copExists = false;
                // If the existence check throws, the ped is skipped rather than treated as alive.
                try { copExists = cop.Exists() && !cop.IsDead; } catch { continue; }
                if (!copExists) continue;

                int copHandle = 0;
                try { copHandle = cop.Handle; } catch { continue; }
                if (copHandle == 0) continue;

                // Only cop-type peds (ped types 6, 27, 29)
                bool isCop = false;
                try
                {
                    int ptype = Function.Call<int>(Hash.GET_PED_TYPE, cop);
                    // A failed type query leaves isCop false, so that ped is skipped.
                    if (ptype == 6 || ptype == 27 || ptype == 29) isCop = true;
                }
                catch { }
                if (!isCop) continue;
                bool copInVeh = false;
                try { copInVeh = cop.IsInVehicle(); } catch { }
                // The sight check (range, height, line of sight, facing) only refreshes
                // LastSeenPlayerAtMs and gates aiming and taunts in ApplyIntent. Intent choice
                // relies on OtbPoliceKnowledge instead.
                bool copCanSeePlayer = CanOfficerCommandPlayer(cop, player, pp);

                CopState s;
                if (!_copState.TryGetValue(copHandle, out s))
                {
                    // A cop seen for the first time starts untagged, with an intent from the
                    // current tier and the live armed state. The entry still counts toward
                    // CleanupAll's work later.
                    s = new CopState { Intent = IntentForTier(wanted, copInVeh, playerArmedDrawn), LastSeenPlayerAtMs = now, InVehicle = copInVeh, TaggedByUs = false };
                    _copState[copHandle] = s;
                }
                // Vehicle status is refreshed on every pass, so OnWantedTransition sees the latest
                // value.
                s.InVehicle = copInVeh;
                if (copCanSeePlayer) s.LastSeenPlayerAtMs = now;

                // --------- armed cop that was just damaged by the player:
                //           goes straight to combat. The damage record is
                //           cleared every pass.
                bool isOutranked = false;
                // An armed cop damaged by the player is marked outranked. It goes to Combat and
                // bypasses the shooter and interview overrides. Because the damage record is
                // cleared after every check, only damage since this cop's previous scan counts.
                try {
                    if (Function.Call<bool>(Hash.IS_PED_ARMED, cop) &&
                        Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, cop, player, true))
                        { isOutranked = true; }
                    Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, cop);
                }
                catch { }

                // --------- SHOOTER OVERRIDE — universal protocol across ALL tiers ---------
                // If someone other than the player is actively shooting within 40m
                // of the cop, the cop engages that shooter regardless of tier.
                Ped shooter = null;
                // The 40 m radius is measured from the cop, so each cop can pick a different
                // shooter.
                try { shooter = FindActiveShooterNear(cop, player, pp, 40f); } catch { shooter = null; }
                // The override re-tasks at most once per RETASK_GAP_MS but always ends processing
                // for this cop. While a shooter stays active, the cop never returns to intents
                // aimed at the player.
                if (shooter != null && !isOutranked)
                {
                    if (s.LastTaskedAtMs == 0 || now - s.LastTaskedAtMs >= RETASK_GAP_MS)
                    {
                        try { Function.Call(Hash.SET_PED_AS_COP, cop, true); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 46, true); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 5, false); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 0, true); } catch { }
                        try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, cop, 453432689, true); } catch { }
                        try { Function.Call(Hash.TASK_COMBAT_PED, cop, shooter, 0, 16); } catch { }
                        s.LastTaskedAtMs = now;
                        // This Combat entry does not update _lastShotsFiredByCopAtMs, which only
                        // ApplyIntent's Combat case sets. Cops fighting a third party therefore do
                        // not block the player's surrender.
                        s.Intent = Intent.Combat;
                        s.TaggedByUs = true;
                        try {
                            OtbCrashTrail.Log("PoliceProtocol.shooterOverride",
                                "cop=" + copHandle + " engaging shooter=" + shooter.Handle);
                        } catch { }
                    }
                    continue;
                }

                // Interview override: separately tasked by the Description Field Agent
                if (!isOutranked && OtbDescriptionFieldInterview.IsActiveForCop(copHandle))
                {
                    // Stamping the tasking time on every pass means that, once the interview ends,
                    // the cop waits one RETASK_GAP_MS before being re-tasked, unless its desired
                    // intent differs from the stored one.
                    s.LastTaskedAtMs = now;
                    s.TaggedByUs = true;
                    continue;
                }

                bool canUseLivePlayerIntent = false;
                try
                {
                    canUseLivePlayerIntent = OtbPoliceKnowledge.CanUseLivePlayerLocation(cop, player);
                }
                catch { }

                Intent desired;
                // Priority order: no usable live location gives Search; an active surrender gives
                // Detain; outranked gives Combat; fleeing gives Escalate below wanted 3 or Combat
                // at 3 and above; otherwise the tier mapping applies. For example, wanted 2 in a
                // fast car gives Escalate.
                if (!canUseLivePlayerIntent)
                    desired = Intent.Search;
                else if (_isSurrendering)
                    desired = Intent.Detain;
                else if (isOutranked) desired = Intent.Combat;
                else if (playerFleeing) {
                    // Escalate when the player is fleeing in a fast vehicle.
                    desired = (wanted >= 3) ? Intent.Combat : Intent.Escalate;
                }
                else desired = IntentForTier(wanted, copInVeh, playerArmedDrawn);

                // Combat attributes are re-applied every tick (cheap native call).
                try
                {
                    // Attribute 46 is switched on only for Combat and Escalate and off for every
                    // other intent. These attributes are written on every pass, before and
                    // independent of the re-task gate.
                    bool walkingAimIfFight = (desired == Intent.Combat || desired == Intent.Escalate);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 46, walkingAimIfFight);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 5, false);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 0, true);
                }
                catch { }

                // Re-task only if intent changed OR enough time has passed
                if (s.Intent == desired && s.LastTaskedAtMs != 0 && now - s.LastTaskedAtMs < RETASK_GAP_MS)
                    continue;

                // Reached when the intent changed, the cop was never tasked, or the gap has
                // passed. For example, a cop tasked at 10000 with an unchanged intent skips passes
                // at 10700, 11400 and 12100 and is re-tasked at 12800.
                s.Intent = desired;
                s.LastTaskedAtMs = now;
                s.TaggedByUs = true;

                try
                {
                    // The stored intent is already updated before this call, so a failure inside
                    // ApplyIntent still counts as a tasking for the gap check.
                    ApplyIntent(cop, s, desired, player, playerArmedDrawn, copInVeh, playerInVeh, copCanSeePlayer);
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("PoliceProtocol.applyIntent.ex", ex.Message); } catch { }
                }
            }
        }

        /// <summary>
        /// Issues the native tasks for one intent. It re-checks live knowledge itself and turns any
        /// intent other than Recover into Search when the live location is unusable, so the applied
        /// task can differ from the intent TickCops stored.
        /// </summary>
        private static void ApplyIntent(Ped cop, CopState s, Intent intent, Ped player, bool playerArmed, bool copInVeh, bool playerInVeh, bool copCanSeePlayer)
        {
            bool liveKnowledge = false;
            Vector3 playerPos = Vector3.Zero;
            Vector3 searchPos = Vector3.Zero;
            // If reading the position or the knowledge throws, liveKnowledge stays false, which
            // forces Search, and searchPos falls back to the search center built from
            // LSL.playerPos.
            try
            {
                playerPos = player.Position;
                liveKnowledge = OtbPoliceKnowledge.CanUseLivePlayerLocation(cop, player);
                searchPos = liveKnowledge ? playerPos : OtbPoliceKnowledge.GetSearchCenter(playerPos);
            }
            catch { searchPos = OtbPoliceKnowledge.GetSearchCenter(LSL.playerPos); }

            if (!liveKnowledge && intent != Intent.Recover)
                intent = Intent.Search;

            switch (intent)
            {
                // Contact only survives the check above with live knowledge, so searchPos equals
                // the player's position here. Car cops drive to it, and foot cops go to a point
                // offset (0, 3, 0) from the player with a 6000 ms limit.
                case Intent.Contact:
                    // Holster, then approach the player.
                    try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, cop, 2725352035u, true); } catch { }
                    try { Function.Call(Hash.SET_PED_AS_COP, cop, true); } catch { }
                    if (copInVeh)
                    {
                        try
                        {
                            if (cop.CurrentVehicle != null)
                                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop, cop.CurrentVehicle,
                                    searchPos.X, searchPos.Y, searchPos.Z,
                                    COP_COMMAND_MAX_Z_DELTA, 0, cop.CurrentVehicle.Model.Hash, 786603, 8.0f, 1.0f);
                        }
                        catch { }
                    }
                    else
                    {
                        try { cop.Task.GoTo(player, new Vector3(0, 3.0f, 0), 6000); }
                        catch { }
                    }
                    // Taunt skipped if LOS broken
                    if (copCanSeePlayer && rng.Next(100) < 25)
                    {
                        // Runs for roughly one tasking in four while the cop has sight, for
                        // example when the roll falls in 0 to 24 of 0 to 99. The shouted speech
                        // and the notification come from the same table row.
                        var (text, speechKey) = ApproachLines[rng.Next(ApproachLines.Length)];
                        try { Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, cop, speechKey, "SPEECH_PARAMS_FORCE_SHOUTED", 0); } catch { }
                        try { UI.Notify("~b~COP:~s~ " + text); } catch { }
                    }
                    break;

                // A car cop chases only when both it and the player are in vehicles. A foot cop
                // aims only while it has sight, so a foot cop without sight gets a weapon change
                // and no movement task.
                case Intent.Challenge:
                    try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, cop, 453432689, true); } catch { }
                    try { Function.Call(Hash.SET_PED_AS_COP, cop, true); } catch { }
                    if (copInVeh)
                    {
                        try
                        {
                            if (cop.CurrentVehicle != null && player.CurrentVehicle != null)
                                Function.Call(Hash.TASK_VEHICLE_CHASE, cop, player);
                        }
                        catch { }
                    }
                    else
                    {
                        if (copCanSeePlayer)
                        {
                            try { Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, cop, player, 5000, false); } catch { }
                        }
                    }
                    // Order taunt skipped if LOS broken
                    if (copCanSeePlayer && rng.Next(100) < 25)
                    {
                        // Drawn from the more urgent order table and shouted with the critical
                        // speech parameter, unlike the Contact taunt.
                        var (text, speechKey) = OrderLines[rng.Next(OrderLines.Length)];
                        try { Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, cop, speechKey, "SPEECH_PARAMS_FORCE_SHOUTED_CRITICAL", 0); } catch { }
                        try { UI.Notify("~r~COP:~s~ " + text); } catch { }
                    }
                    break;

                // A car cop is ordered out only when the player is on foot; while the player stays
                // in a vehicle, it gets no new task beyond the weapon. A foot cop goes to an
                // offset 1.5 m from the player with an 8000 ms limit and aims if it has sight.
                case Intent.Detain:
                    try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, cop, 453432689, true); } catch { }
                    if (copInVeh)
                    {
                        if (!playerInVeh && cop.CurrentVehicle != null)
                        {
                            try { Function.Call(Hash.TASK_LEAVE_VEHICLE, cop, cop.CurrentVehicle, 0); } catch { }
                        }
                    }
                    else
                    {
                        try { cop.Task.GoTo(player, new Vector3(0, 1.5f, 0), 8000); } catch { }
                        if (copCanSeePlayer)
                        {
                            try { Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, cop, player, 5000, false); } catch { }
                        }
                    }
                    break;

                // Escalate sets no weapon itself. Car cops chase the player, and foot cops seek
                // cover from the player, then enter combat with accuracy set to 25.
                case Intent.Escalate:
                    if (copInVeh)
                    {
                        try
                        {
                            if (cop.CurrentVehicle != null)
                                Function.Call(Hash.TASK_VEHICLE_CHASE, cop, player);
                        }
                        catch { }
                    }
                    else
                    {
                        try { Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, cop, player, 5000, false); } catch { }
                        try { Function.Call(Hash.TASK_COMBAT_PED, cop, player, 0, 16); } catch { }
                        try { Function.Call(Hash.SET_PED_ACCURACY, cop, 25); } catch { }
                    }
                    break;

                // A chase is used only when both sides are in vehicles. A car cop facing a player
                // on foot falls to the else branch and gets the foot combat task with accuracy 45.
                case Intent.Combat:
                    if (copInVeh && player.IsInVehicle())
                    {
                        try { Function.Call(Hash.TASK_VEHICLE_CHASE, cop, player); } catch { }
                    }
                    else
                    {
                        try { Function.Call(Hash.SET_PED_COMBAT_RANGE, cop, 2); } catch { }
                        try { Function.Call(Hash.SET_PED_ACCURACY, cop, 45); } catch { }
                        try { Function.Call(Hash.TASK_COMBAT_PED, cop, player, 0, 16); } catch { }
                    }
                    // The combat stamp below is renewed on every Combat tasking. As long as some
                    // cop is re-tasked into Combat within 8 s, TickSurrender keeps refusing
                    // surrender.
                    s.ConsecutiveCombatTicks++;
                    // Mark that cops have been firing — used to block surrender mid-firefight.
                    _lastShotsFiredByCopAtMs = Environment.TickCount;
                    break;

                // Search is the fallback whenever live knowledge is lost. Car cops drive to the
                // search center, and foot cops wander within SEARCH_RADIUS of it.
                case Intent.Search:
                    if (copInVeh)
                    {
                        try
                        {
                            if (cop.CurrentVehicle != null)
                                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop, cop.CurrentVehicle,
                                    searchPos.X, searchPos.Y, searchPos.Z,
                                    9.0f, 0, cop.CurrentVehicle.Model.Hash, 786603, 12.0f, 1.0f);
                        }
                        catch { }
                    }
                    else
                    {
                        try { cop.Task.WanderAround(searchPos, SEARCH_RADIUS); } catch { }
                    }
                    break;

                // Recover is the only intent that bypasses the live-knowledge downgrade. It clears
                // tasks, turns attribute 46 off, drops keep-task and marks the cop as no longer
                // needed.
                case Intent.Recover:
                    try { Function.Call(Hash.CLEAR_PED_TASKS, cop); } catch { }
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 46, false); } catch { }
                    try { Function.Call(Hash.SET_PED_KEEP_TASK, cop, false); } catch { }
                    try { Function.Call(Hash.SET_PED_AS_NO_LONGER_NEEDED, cop); } catch { }
                    break;
            }
        }

        // ============================================================
        // Dismount assist (WL1-2, player stopped near a parked cop car)
        // ============================================================

        private static void TickDismountAssist(Ped player, int wanted, int now)
        {
            // Lifetime of one dismount. The active cop is released after 25 s, whether or not it
            // reached the player.
            const int SHOT_WINDOW_MS = 25000;
            // Outside wanted 1 to 2, only the candidate timer resets. An active dismount handle
            // stays stored until it expires inside this range.
            if (wanted < 1 || wanted > 2)
            {
                _dismountCandidateSinceMs = 0;
                return;
            }
            // While the traffic-stop flow reports the current dismount handle as its own, this
            // assist does nothing on this tick.
            if (OtbTrafficStopFlow.IsActiveForCop(_dismountCopHandle)) return;

            // An active dismount takes over the whole tick: no new candidate is sought until it
            // ends.
            if (_dismountCopHandle != 0)
            {
                Ped active = Entity.FromHandle(_dismountCopHandle) as Ped;
                // The dismount ends when the cop is gone or dead or the 25 s window has passed.
                // Clearing the handle ends only this assist's tracking.
                if (active == null || !active.Exists() || active.IsDead || now - _dismountStartedAtMs > SHOT_WINDOW_MS)
                {
                    _dismountCopHandle = 0;
                    return;
                }

                try
                {
                    float d = active.Position.DistanceTo(player.Position);
                    // On foot and farther than 3.2 m away, the go-to is re-issued only when
                    // elapsed time falls in the first 250 ms of each 2000 ms cycle. For example,
                    // elapsed 4100 gives 100 and re-issues, while elapsed 4800 gives 800 and does
                    // not.
                    if (!active.IsInVehicle() && d > 3.2f)
                    {
                        // Re-issue the go-to order periodically while the cop is on foot.
                        if ((now - _dismountStartedAtMs) % 2000 < 250)
                            Function.Call(Hash.TASK_GO_TO_ENTITY, active, player, -1, 2.2f, 2.0f, 1073741824, 0);
                    }
                }
                catch { }
                return;
            }

            // A 30 s cooldown is counted from the start of the previous dismount.
            if (_lastDismountAtMs != 0 && now - _lastDismountAtMs < 30000) return;

            float playerSpeed = 0f;
            try
            {
                Vehicle pv = player.CurrentVehicle;
                if (pv != null) playerSpeed = pv.Speed;
            }
            catch { }
            // A player on foot has no vehicle, so speed stays 0 and counts as stopped. A player
            // vehicle faster than 2.0 cancels the candidate.
            if (playerSpeed > 2.0f)
            {
                _dismountCandidateSinceMs = 0;
                return;
            }

            Ped pursuer = null;
            try
            {
                // The first stopped vehicle within 16 m with a living police driver is used. Array
                // order decides, not distance, and a vehicle counts as stopped at speed 1.2 or
                // below.
                Vehicle[] nearby = World.GetNearbyVehicles(player.Position, 16f);
                if (nearby != null)
                {
                    foreach (var v in nearby)
                    {
                        try
                        {
                            if (v == null || !v.Exists() || v.Speed > 1.2f) continue;
                            Ped d = v.Driver;
                            if (d == null || !d.Exists() || d.IsDead) continue;
                            if (!LsFunctions.IsPolice(d)) continue;
                            pursuer = d;
                            break;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            if (pursuer == null)
            {
                _dismountCandidateSinceMs = 0;
                return;
            }
            try
            {
                int ph = pursuer.Handle;
                // A cop busy in a description interview is never pulled out of its car.
                if (OtbDescriptionFieldInterview.IsActiveForCop(ph))
                {
                    _dismountCandidateSinceMs = 0;
                    return;
                }
            }
            catch { }

            // The first qualifying tick only records the time. For example, first seen at 5000,
            // ticks up to 7499 wait, and the first tick at 7500 or later dismounts. The pursuer
            // may be a different cop on each tick.
            if (_dismountCandidateSinceMs == 0)
            {
                _dismountCandidateSinceMs = now;
                return;
            }
            if (now - _dismountCandidateSinceMs < 2500) return;

            _dismountCandidateSinceMs = 0;
            // The cooldown stamp and the active handle are set together, so the 30 s cooldown
            // begins as the cop is ordered out.
            _dismountCopHandle = pursuer.Handle;
            _dismountStartedAtMs = now;
            _lastDismountAtMs = now;

            // Blocking events and making the cop persistent keep it from reacting to ambient
            // events or despawning during the approach.
            try { pursuer.BlockPermanentEvents = true; } catch { }
            try { pursuer.IsPersistent = true; } catch { }
            try { Function.Call(Hash.TASK_LEAVE_VEHICLE, pursuer, pursuer.CurrentVehicle, 256); } catch { }

            // The handle is copied into a local because the field can be cleared before the
            // scheduled callback runs.
            int copH = _dismountCopHandle;
            // After RETASK_GAP_MS the cop is sent to the player, speaks and shows a subtitle. The
            // callback does nothing if the cop is gone or dead or there is no player character.
            OtbMainThread.ScheduleIn(RETASK_GAP_MS, () =>
            {
                try
                {
                    Ped c = Entity.FromHandle(copH) as Ped;
                    Ped p = LSL.player?.Character;
                    if (c == null || !c.Exists() || c.IsDead || p == null) return;
                    try { Function.Call(Hash.TASK_GO_TO_ENTITY, c, p, -1, 2.2f, 2.0f, 1073741824, 0); } catch { }
                    try { PremiumLiveDialog.PublicSpeakAsPed(c, "Hold up right there. Need a word with you."); } catch { }
                    try { UI.ShowSubtitle("~b~Officer approaching.~s~", 4000); } catch { }
                }
                catch { }
            });

            // Logged once per dismount, when the cop is ordered out.
            try { OtbCrashTrail.Log("PoliceProtocol.dismount", "cop=" + _dismountCopHandle + " wl=" + wanted); } catch { }
        }

        // ============================================================
        // Surrender mechanic — H held outside car = cuffs
        // ============================================================

        private static void TickSurrender(Ped player, int wanted)
        {
            // Reset surrender state if player has no wanted.
            if (wanted == 0)
            {
                // At wanted 0 the hold and the surrender flag are both cleared, so a surrender
                // never carries over past a chase.
                _surrenderHoldStartMs = 0;
                _isSurrendering = false;
                return;
            }
            // Hard gates: wanted 4+ (federal) OR active gunfight → no easy give-up.
            if (wanted >= 4)
            {
                // The blocked message appears only if a hold was in progress when this gate was
                // hit. Each gate below resets the hold the same way.
                if (_surrenderHoldStartMs != 0)
                {
                    try { UI.Notify("~r~Surrender blocked~s~ — federal response active, no plea."); } catch {}
                }
                _surrenderHoldStartMs = 0;
                return;
            }
            // Recent-shots-fired gate: cops engaged within last 8s = firefight.
            // 8s window so a one-off engagement doesn't lock surrender forever.
            if (_lastShotsFiredByCopAtMs != 0 && Environment.TickCount - _lastShotsFiredByCopAtMs < 8000)
            {
                // Shots window example: a Combat tasking at 20000 blocks holds until 27999.
                if (_surrenderHoldStartMs != 0)
                {
                    try { UI.Notify("~r~Surrender blocked~s~ — active shootout, can't surrender mid-fight."); } catch {}
                }
                _surrenderHoldStartMs = 0;
                return;
            }
            // Murdered-a-detective gate: once any detective case has the detective
            // murdered, the player can no longer H-surrender.
            try
            {
                // Any replyable case whose detective is marked murdered blocks surrender. If the
                // case query throws, surrender stays allowed.
                foreach (var c in OtbDetectiveCases.GetReplyableCases())
                {
                    if (c != null && c.DetectiveMurdered)
                    {
                        if (_surrenderHoldStartMs != 0)
                        {
                            try { UI.Notify("~r~Surrender blocked~s~ — you murdered a detective, no plea."); } catch {}
                        }
                        _surrenderHoldStartMs = 0;
                        return;
                    }
                }
            }
            catch { /* no narrative yet → allow surrender normally */ }
            bool inVeh = false;
            try { inVeh = player.IsInVehicle(); } catch { }
            // No surrender if in a car
            if (inVeh)
            {
                // Being in a vehicle resets the hold, so surrender needs the player on foot for
                // the whole 2 s.
                _surrenderHoldStartMs = 0;
                return;
            }

            // H key pressed AND player unarmed
            bool hPressed = false;
            // The key is polled only on acting ticks, about 700 ms apart, so the hold is sampled
            // rather than watched continuously.
            try { hPressed = Game.IsKeyPressed(System.Windows.Forms.Keys.H); } catch { }
            bool unarmed = true;
            try
            {
                var cw = player.Weapons.Current;
                // No current weapon or the unarmed hash counts as unarmed. If the read throws, the
                // player stays unarmed.
                unarmed = cw == null || cw.Hash == WeaponHash.Unarmed;
            }
            catch { }

            // Show hint when there are cops nearby
            if (!_isSurrendering && _surrenderHoldStartMs == 0
                && (_lastSurrenderHintMs == 0 || Environment.TickCount - _lastSurrenderHintMs > 6000))
            {
                // The hint runs only with no surrender and no hold in progress, at most once per 6
                // s, and only when a living police ped is within 14 m.
                bool copsNearby = false;
                try
                {
                    var peds = World.GetNearbyPeds(player, 14f);
                    if (peds != null)
                        foreach (var p in peds)
                        {
                            if (p != null && p.Exists() && !p.IsDead && LsFunctions.IsPolice(p))
                            {
                                copsNearby = true;
                                break;
                            }
                        }
                }
                catch { }
                if (copsNearby)
                {
                    _lastSurrenderHintMs = Environment.TickCount;
                    try
                    {
                        UI.ShowSubtitle(unarmed
                            ? "~y~Hold ~b~H~y~ to surrender.~s~"
                            : "~y~Holster your weapon, then hold ~b~H~y~ to surrender.~s~", 3500);
                    }
                    catch { }
                }
            }

            // The first sampled tick stamps the hold start, and a later tick at least 2000 ms on
            // triggers. For example, presses sampled at 0, 700 and 1400 wait, and the press at
            // 2100 triggers.
            if (hPressed && unarmed && !_isSurrendering)
            {
                int now = Environment.TickCount;
                if (_surrenderHoldStartMs == 0)
                {
                    _surrenderHoldStartMs = now;
                    try { UI.Notify("~y~Surrendering...~s~ keep H held + stay unarmed."); } catch { }
                    try { Function.Call(Hash.REQUEST_ANIM_DICT, "mp_arresting"); } catch { }
                }
                else if (now - _surrenderHoldStartMs >= 2000)
                {
                    // 2 seconds held unarmed — trigger surrender.
                    PrepareArrestTransition(wanted);
                    // PrepareArrestTransition has already set the guard and closed the phone UI
                    // before this zeroes the wanted level. The hold is then cleared so no second
                    // surrender starts.
                    BeginArrest(player, wanted);
                    _surrenderHoldStartMs = 0;
                    _isSurrendering = true;
                }
            }
            else if (!hPressed || !unarmed)
            {
                // Surrender interrupted
                if (hPressed && !unarmed
                    && (_lastSurrenderHintMs == 0 || Environment.TickCount - _lastSurrenderHintMs > 3000))
                {
                    // Pressing H while armed shows the holster warning at most once per 3 s.
                    _lastSurrenderHintMs = Environment.TickCount;
                    try { UI.Notify("~y~Put your weapon away first,~s~ then hold ~b~H~s~ to give up."); } catch { }
                }
                // Releasing H or drawing a weapon resets the hold, so the next attempt needs a
                // full 2 s again.
                _surrenderHoldStartMs = 0;
            }
        }

        /// <summary>
        /// Marks the surrender, opens a 10 s guard and force-closes the phone screens. BeginArrest
        /// then extends the guard once it knows the unpaid balance.
        /// </summary>
        private static void PrepareArrestTransition(int wanted)
        {
            try
            {
                _isSurrendering = true;
                // This guard covers the stretch before BeginArrest writes its longer value.
                // Readers of IsSurrenderTransitionActive see true immediately.
                _surrenderTransitionGuardUntilMs = Environment.TickCount + 10000;
                try { OtbCrashTrail.DangerForce("PoliceProtocol.arrest.begin", "wl=" + wanted); } catch { }
                try { OtbPhoneApp.ForceCloseForWorldTransition("police-arrest"); } catch { }
                try { OtbBigPhoneUI.ForceCloseForWorldTransition("police-arrest"); } catch { }
                try { OtbPhoneMenu.Close(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Runs the arrest scene, charges the fine, clears warrants, zeroes the wanted level and
        /// schedules booking. guardMs starts at 18000 so that, if anything throws before it is
        /// recomputed, the release callback at the end still fires after 18 s.
        /// </summary>
        private static void BeginArrest(Ped player, int wanted)
        {
            int guardMs = 18000;
            try
            {
                // Nearest cop walks up to the player, the player turns to face
                // him, and the cuffed idle anim starts 1.3s later.
                try
                {
                    Ped nearestCop = null;
                    // The nearest living police ped within 35 m is chosen. If there is none, the
                    // player only gets the delayed cuff animation.
                    float nearestDist = 35f;
                    Ped[] around = World.GetNearbyPeds(player, 35f);
                    if (around != null)
                        foreach (var p in around)
                        {
                            try
                            {
                                if (p == null || !p.Exists() || p.IsDead) continue;
                                if (!LsFunctions.IsPolice(p)) continue;
                                float d = p.Position.DistanceTo(player.Position);
                                if (d < nearestDist)
                                {
                                    nearestDist = d;
                                    nearestCop = p;
                                }
                            }
                            catch { }
                        }

                    if (nearestCop != null)
                    {
                        Vector3 facing = player.Position - nearestCop.Position;
                        // Heading comes from the cop-to-player vector. For example, (1, 0) gives
                        // atan2 = π/2, so -90, and (0, 1) gives 0.
                        float faceHeading = (float)(Math.Atan2(facing.X, facing.Y) * -180.0 / Math.PI);
                        try { Function.Call(Hash.TASK_ACHIEVE_HEADING, player, faceHeading, 1200); } catch { }
                        // The cop walks up to the player with a 1.0 stop distance while the player
                        // turns.
                        try { Function.Call(Hash.TASK_GO_TO_ENTITY, nearestCop, player, -1, 1.0f, 1.5f, 1073741824, 0); } catch { }
                    }

                    try { Function.Call(Hash.REQUEST_ANIM_DICT, "mp_arresting"); } catch { }

                    // The cuffed idle starts 1300 ms later, giving the cop time to approach. It is
                    // skipped if the player character no longer exists.
                    OtbMainThread.ScheduleIn(1300, () =>
                    {
                        try
                        {
                            Ped p = LSL.player?.Character;
                            if (p == null || !p.Exists()) return;
                            Function.Call(Hash.TASK_PLAY_ANIM, p, "mp_arresting", "idle", 8.0f, -8.0f, -1, 49, 0f, false, false, false);
                        }
                        catch { }
                    });
                }
                catch { }

                // For example, wanted 3 gives 4500 before warrant fines are added.
                int fineBase = 500 * wanted * wanted;                 // 1*500=500, 2*500=2000, 3*500=4500, 4*500=8000, 5*500=12500
                int warrantFines = 0;
                try { warrantFines = OtbWarrantSystem.OutstandingFinesTotal; } catch { }
                int warrantCount = 0;
                try { warrantCount = OtbWarrantSystem.OutstandingCount; } catch { }
                // Negative warrant totals are ignored. For example, 4500 plus 2000 in fines gives
                // 6500.
                int totalFine = fineBase + Math.Max(0, warrantFines);

                int playerMoney = 0;
                try { playerMoney = Game.Player.Money; } catch { }
                // The player pays what they can. For example, a 6500 total against 4000 on hand
                // gives paid 4000 and unpaid 2500, which then raises the sentence and the guard
                // time.
                int paid = Math.Min(playerMoney, totalFine);
                int unpaid = totalFine - paid;
                string primaryWarrantReason = "";
                try
                {
                    // The first warrant with a non-blank reason is taken. If none has one, the
                    // string ends up blank or whitespace.
                    foreach (var warrant in OtbWarrantSystem.All)
                    {
                        if (warrant == null) continue;
                        primaryWarrantReason = warrant.Reason ?? "";
                        if (!string.IsNullOrWhiteSpace(primaryWarrantReason)) break;
                    }
                }
                catch { }

                try { Game.Player.Money = playerMoney - paid; } catch { }
                // Arrest clears outstanding warrants.
                try { if (warrantCount > 0) OtbWarrantSystem.DEV_ClearAll(); } catch { }
                int sentenceDays = ComputeArrestSentenceDays(wanted, warrantCount, unpaid, primaryWarrantReason);
                string arrestCharge = BuildArrestCharge(wanted, warrantCount, primaryWarrantReason);
                string arrestDescription = "wanted=" + wanted + "; warrants=" + warrantCount + "; paid=$" + paid + "; unpaid=$" + unpaid
                    + (string.IsNullOrWhiteSpace(primaryWarrantReason) ? "" : "; primary=" + primaryWarrantReason);

                // Weapons confiscated, wanted level zeroed.
                try { if (player != null && player.Exists()) Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, player, true); } catch { }
                // Zeroing the wanted level makes the next acting tick see a transition to 0 and
                // start CleanupAll. CleanupAll leaves a still-running guard alone.
                try { Game.Player.WantedLevel = 0; } catch { }

                // Guard time scales with the unpaid balance (capped).
                int clockHours = unpaid > 0 ? Math.Min(15000, unpaid / 150) : 0;
                // clockHours is unpaid / 150, capped at 15000, and is added as milliseconds. For
                // example, unpaid 2500 gives 16, so guardMs is 30016. A very large debt caps at
                // 45000 ms.
                guardMs = 30000 + clockHours;
                try { _surrenderTransitionGuardUntilMs = Environment.TickCount + guardMs; } catch { }

                try
                {
                    // The wording depends on whether warrants were cleared and whether any balance
                    // is still unpaid.
                    if (warrantCount > 0)
                        UI.Notify("~g~ARRESTED~s~ — booked. " + warrantCount + " warrant" + (warrantCount == 1 ? "" : "s") + " CLEARED. Paid $" + paid.ToString("N0")
                            + (unpaid > 0 ? " — couldn't cover $" + unpaid.ToString("N0") + ", serving it out in county." : ". Weapons confiscated."));
                    else
                        UI.Notify("~g~ARRESTED~s~ — booked + processed. -$" + paid.ToString("N0")
                            + (unpaid > 0 ? " (still owed $" + unpaid.ToString("N0") + " — time served instead)" : "") + ". Weapons confiscated.");
                }
                catch { }

                try
                {
                    // After 2600 ms the player's tasks are cleared, booking runs with the
                    // precomputed charge and sentence, and the guard moves to now plus 6000.
                    // IsSurrenderTransitionActive still stays true through _isSurrendering until
                    // the final release.
                    OtbMainThread.ScheduleIn(2600, () =>
                    {
                        try
                        {
                            Ped p = LSL.player?.Character;
                            try { if (p != null) p.Task.ClearAll(); } catch { }
                            try
                            {
                                OtbCriminalRecord.BookAndServeFixed(arrestCharge, sentenceDays, 0, arrestDescription);
                            }
                            catch { }
                            try { _surrenderTransitionGuardUntilMs = Environment.TickCount + 6000; } catch { }
                        }
                        catch { }
                    });
                }
                catch { }
                try { OtbCrashTrail.Log("PoliceProtocol.arrest", "paid=$" + paid + " unpaid=$" + unpaid + " warrants=" + warrantCount
                    + " wl=" + wanted + " holdExtraMs=" + clockHours); } catch { }

                // The cordon is removed immediately instead of waiting for the wanted-0 cleanup.
                CleanupCordon();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PoliceProtocol.arrest.ex", ex.Message); } catch { }
            }

            // Release the surrender/arrest guard once the guard time has passed.
            OtbMainThread.ScheduleIn(guardMs, () =>
            {
                try
                {
                    // Runs guardMs after the arrest, for example 30016 ms for an unpaid balance of
                    // 2500, and clears both surrender fields whatever guard value the booking
                    // callback wrote.
                    _isSurrendering = false;
                    _surrenderTransitionGuardUntilMs = 0;
                    try { OtbCrashTrail.DangerForce("PoliceProtocol.arrest.guardClear",""); } catch { }
                }
                catch { }
            });
        }

        /// <summary>
        /// Builds the charge text. With warrants, reason keywords are tested in a fixed order and
        /// the first match wins: "stolen gun" matches the firearm rule before the theft rule.
        /// Without warrants the tier decides, and wanted 1 falls through to "Arrest Booking".
        /// </summary>
        private static string BuildArrestCharge(int wanted, int warrantCount, string primaryWarrantReason)
        {
            try
            {
                string reason = (primaryWarrantReason ?? "").Trim();
                string lower = reason.ToLowerInvariant();

                if (warrantCount > 0)
                {
                    if (lower.Contains("officer") && (lower.Contains("homicide") || lower.Contains("murder") || lower.Contains("killing"))) return "Murder of a Peace Officer";
                    if (lower.Contains("homicide") || lower.Contains("murder") || lower.Contains("manslaughter")) return "Homicide Warrant";
                    if (lower.Contains("shooting") || lower.Contains("gun") || lower.Contains("firearm")) return "Aggravated Assault with a Firearm";
                    if (lower.Contains("evasion") || lower.Contains("evading") || lower.Contains("fugitive")) return "Felony Evading Arrest";
                    if (lower.Contains("grand theft") || lower.Contains("stolen")) return "Grand Theft Auto";
                    // A warrant reason that matches no keyword still gives a warrant charge rather
                    // than a tier charge.
                    if (!string.IsNullOrWhiteSpace(reason)) return "Outstanding Warrant Arrest";
                }

                // Tier charges apply when there are no warrants, or when the warrants carry a
                // blank reason.
                if (wanted >= 4) return "Felony Arrest";
                if (wanted >= 3) return "Felony Evading Arrest";
                if (wanted >= 2) return "Resisting / Failure to Comply";
            }
            catch { }
            return "Arrest Booking";
        }

        /// <summary>
        /// Starts at the wanted level, with a minimum of 1, and raises it to fixed floors by
        /// warrant keywords. Unpaid fines add whole days on top. For example, wanted 2 with a
        /// warrant for "evading" and 2500 unpaid gives 3, then 4, then 4 + 3 = 7 days.
        /// </summary>
        private static int ComputeArrestSentenceDays(int wanted, int warrantCount, int unpaid, string primaryWarrantReason)
        {
            try
            {
                int days = Math.Max(1, wanted);
                string lower = (primaryWarrantReason ?? "").ToLowerInvariant();

                if (warrantCount > 0) days = Math.Max(days, 3);
                if (lower.Contains("shooting") || lower.Contains("gun") || lower.Contains("firearm")) days = Math.Max(days, 5);
                if (lower.Contains("homicide") || lower.Contains("murder") || lower.Contains("manslaughter")) days = Math.Max(days, 10);
                // "officer" raises the floor to 14 even without a homicide word, and the later
                // "federal" floor of 12 cannot lower that.
                if (lower.Contains("officer")) days = Math.Max(days, 14);
                if (lower.Contains("federal")) days = Math.Max(days, 12);
                if (lower.Contains("evasion") || lower.Contains("evading") || lower.Contains("fugitive")) days = Math.Max(days, 4);
                // Each started 1000 of unpaid fine adds a day, up to 14. For example, 2500 gives
                // (2500 + 999) / 1000 = 3.
                if (unpaid > 0) days += Math.Min(14, (unpaid + 999) / 1000);

                // The result is clamped to 1 to 30 days. If anything throws, the wanted level is
                // returned with a minimum of 1.
                return Math.Max(1, Math.Min(30, days));
            }
            catch { return Math.Max(1, wanted); }
        }

        /// <summary>
        /// Blocking scene of about 6.1 s in Script.Wait calls: fade out, move the player to a fixed
        /// lock-up position, fade in, show text, then fade out again. It ends with the screen faded
        /// out. clockHours is used only in the message.
        /// </summary>
        private static void ShowMissionRowHolding(int clockHours, int unpaid)
        {
            try
            {
                // Gentle dip to black — "booking" before release.
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 800); } catch { }
                try { Script.Wait(900); } catch { }

                var p = LSL.player?.Character;
                if (p != null && p.Exists())
                {
                    // Place the player in the Mission Row lock-up for a beat.
                    try { p.Task.ClearAll(); } catch { }
                    // A fixed world position and a heading of 88 place the player in the lock-up.
                    try { p.Position = new GTA.Math.Vector3(459.8f, -994.2f, 24.9f); } catch { }
                    try { p.Heading = 88.0f; } catch { }
                }

                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 900); } catch { }
                try { Script.Wait(1000); } catch { }

                try
                {
                    UI.ShowSubtitle("~b~Mission Row holding:~s~ Booked, searched, and processed.", 3200);
                }
                catch { }
                try
                {
                    UI.Notify("~o~Locked up at Mission Row.~s~ " + clockHours + " hours processed" + (unpaid > 0 ? " against your unpaid balance." : "."));
                }
                catch { }

                try { Script.Wait(3300); } catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 800); } catch { }
                try { Script.Wait(900); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PoliceProtocol.holding.ex", ex.Message); } catch { }
                // On failure the screen is faded out, which matches how the normal path ends.
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 500); } catch { }
            }
        }
        /// <summary>
        /// Runs only when wanted is above 0, because OnTick returns earlier at 0. At 3 and above it
        /// keeps the cordon loop going, and at 1 to 2 it removes any cordon.
        /// </summary>
        private static void TickCordon(Ped player, int wanted, Vector3 pp, int now)
        {
            if (wanted >= 3)
            {
                // Create cordon if not present
                if (_cordonCenter == Vector3.Zero)
                {
                    // Vector3.Zero doubles as the "no cordon" marker. The center is placed at the
                    // police search center, not necessarily at the player.
                    _cordonCenter = OtbPoliceKnowledge.GetSearchCenter(pp);
                    try
                    {
                        var blip = World.CreateBlip(_cordonCenter, CORDON_RADIUS);
                        if (blip != null)
                        {
                            try { blip.Color = BlipColor.Red; } catch { }
                            try { blip.Alpha = 80; } catch { }
                            try { Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, blip, false); } catch { }
                            _cordonBlipHandle = blip.Handle;
                        }
                    }
                    catch { }
                    try { UI.Notify("~r~LSPD CORDON~s~ — get outside the radius + stay out 60s to lose them."); } catch { }
                }

                float dist = pp.DistanceTo(_cordonCenter);
                // Distance is measured in three dimensions from the stored center.
                if (dist > CORDON_RADIUS)
                {
                    if (_outsideCordonSinceMs == 0) _outsideCordonSinceMs = now;
                    // For example, leaving at 10000 drops one wanted level on the first tick at or
                    // after 70000.
                    if (now - _outsideCordonSinceMs >= CORDON_EXIT_DECAY_MS)
                    {
                        try
                        {
                            int cur = Game.Player.WantedLevel;
                            // One level drops per 60 s outside. If that takes wanted below 3, the
                            // next tick removes the cordon.
                            if (cur > 0) Game.Player.WantedLevel = cur - 1;
                            UI.Notify("~g~Evaded the cordon.~s~ Wanted dropped to " + (cur-1) + ".");
                        }
                        catch { }
                        _outsideCordonSinceMs = 0;
                        // Recentering on the current search center restarts the loop there, so
                        // another full minute outside the new circle is needed for the next drop.
                        _cordonCenter = OtbPoliceKnowledge.GetSearchCenter(pp); // recenter fresh
                    }
                }
                else
                {
                    // Coming back inside resets the timer. The minute must be spent outside
                    // without a break.
                    _outsideCordonSinceMs = 0;
                }
            }
            else
            {
                // At wanted 1 to 2 the cordon is torn down on every tick. The call is cheap once
                // nothing is left.
                CleanupCordon();
            }
        }

        private static void CleanupCordon()
        {
            try
            {
                if (_cordonBlipHandle != 0)
                {
                    try
                    {
                        // The blip is rebuilt from its stored handle and deleted only if it still
                        // exists. The handle is cleared either way.
                        var b = new Blip(_cordonBlipHandle);
                        if (b.Exists()) b.Delete();
                    }
                    catch { }
                    _cordonBlipHandle = 0;
                }
                // Resetting the center to Zero lets the next tick at wanted 3 or above create a
                // fresh cordon.
                _cordonCenter = Vector3.Zero;
                _outsideCordonSinceMs = 0;
            }
            catch { }
        }

        // ============================================================
        // Helicopter (WL4+)
        // ============================================================

        private static void EnsureHelicopter(Ped player, Vector3 pp, int now)
        {
            // Keep the existing heli while it is alive.
            if (_heliVehicleHandle != 0)
            {
                // A living helicopter means nothing to do. A dead or missing one is released, and
                // a respawn then waits out the 30 s spawn gap.
                try
                {
                    var v = (Vehicle)Entity.FromHandle(_heliVehicleHandle);
                    if (v != null && v.Exists() && !v.IsDead) return;
                    ReleaseHelicopter();
                }
                catch { ReleaseHelicopter(); }
            }
            // Spawn attempts are at most 30 s apart, counted from the last attempt rather than
            // from the helicopter's loss.
            if (_heliSpawnedAtMs != 0 && now - _heliSpawnedAtMs < 30000) return;
            _heliSpawnedAtMs = now;

            // POLMAV police maverick
            try
            {
                var hvModel = new Model("polmav");
                hvModel.Request();
                int tries = 0;
                // Waits up to 5 × 20 ms, blocking the script. If the model is still not loaded,
                // the attempt is abandoned until the gap passes.
                while (!hvModel.IsLoaded && tries < 5) { Script.Wait(20); tries++; }
                if (!hvModel.IsLoaded) { try { hvModel.MarkAsNoLongerNeeded(); } catch { } return; }

                // The helicopter spawns 80 m offset on X and Y and 60 m above the player's
                // position.
                Vector3 spawn = new Vector3(pp.X + 80f, pp.Y + 80f, pp.Z + 60f);
                var heli = World.CreateVehicle(hvModel, spawn, 0f);
                try { hvModel.MarkAsNoLongerNeeded(); } catch { }
                if (heli == null) return;

                try { heli.IsPersistent = true; } catch { }
                // The handle is stored only after creation succeeds, so a failed spawn leaves no
                // stale handle.
                _heliVehicleHandle = heli.Handle;

                // Searchlight + siren, blades at full speed, engine on.
                try { Function.Call(Hash.SET_VEHICLE_SEARCHLIGHT, heli, true, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_SIREN, heli, true); } catch { }
                try { Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, heli); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, heli, true, true, true); } catch { }

                // Spawn a SWAT pilot + gunner pair
                var pedModel = new Model("s_m_y_swat_01");
                // The crew uses the same short load wait. If the model never loads, the helicopter
                // remains without crew.
                pedModel.Request();
                int t2 = 0;
                while (!pedModel.IsLoaded && t2 < 5) { Script.Wait(20); t2++; }
                if (pedModel.IsLoaded)
                {
                    var pilot = World.CreatePed(pedModel, spawn, 0f);
                    if (pilot != null)
                    {
                        try { pilot.IsPersistent = true; } catch { }
                        // The pilot's handle is stored before it is seated, so ReleaseHelicopter
                        // can find the pilot even if seating fails.
                        _heliPilotHandle = pilot.Handle;
                        try { Function.Call(Hash.SET_PED_AS_COP, pilot, true); } catch { }
                        try { pilot.SetIntoVehicle(heli, VehicleSeat.Driver); } catch { }
                        try
                        {
                            Function.Call(Hash.TASK_HELI_MISSION, pilot, heli,
                                0, player, 0f, 0f, 0f, 6, 40f, 5f, -1f, 40, 30);
                        }
                        catch { }
                    }
                    var gunner = World.CreatePed(pedModel, spawn, 0f);
                    if (gunner != null)
                    {
                        try { gunner.IsPersistent = true; } catch { }
                        // The gunner is given a rifle with 500 rounds and a combat task against
                        // the player from the passenger seat.
                        _heliGunnerHandle = gunner.Handle;
                        try { Function.Call(Hash.SET_PED_AS_COP, gunner, true); } catch { }
                        try { Function.Call(Hash.GIVE_WEAPON_TO_PED, gunner, (uint)WeaponHash.CarbineRifle, 500, false, true); } catch { }
                        try { gunner.SetIntoVehicle(heli, VehicleSeat.Passenger); } catch { }
                        try { Function.Call(Hash.TASK_COMBAT_PED, gunner, player, 0, 16); } catch { }
                    }
                    try { pedModel.MarkAsNoLongerNeeded(); } catch { }
                }
                try { UI.Notify("~r~LSPD AIR-1 ON STATION~s~ — overhead pursuit active."); } catch { }
                try { OtbCrashTrail.Log("PoliceProtocol.heli.spawn", "POLMAV deployed"); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Releases rather than deletes: it only clears persistence on the crew and vehicle,
        /// leaving despawn to the game, then forgets the handles. _heliSpawnedAtMs is kept.
        /// </summary>
        private static void ReleaseHelicopter()
        {
            int[] handles = { _heliPilotHandle, _heliGunnerHandle, _heliVehicleHandle };
            foreach (var h in handles)
            {
                if (h == 0) continue;
                try
                {
                    var e = Entity.FromHandle(h);
                    // Only existing entities are changed. Zero or stale handles are skipped.
                    if (e != null && e.Exists()) e.IsPersistent = false;
                }
                catch { }
            }
            _heliPilotHandle = 0;
            _heliGunnerHandle = 0;
            _heliVehicleHandle = 0;
        }

        // ============================================================
        // Cleanup
        // ============================================================

        private static void CleanupAll()
        {
            // The cordon, helicopter and pursuit resets run on every call, even when the cop map
            // is already empty.
            try
            {
                CleanupCordon();
                try { ReleaseHelicopter(); } catch { }
                try { OtbPursuit.Reset(); } catch { }
                int releasedCount = 0;
                int totalTagged = 0;
                try { totalTagged = _copState.Count; } catch { }

                // Early out: if we never tagged any cop, there's nothing to release.
                if (totalTagged == 0)
                {
                    // Still need to clear surrender state for clean release; a guard still running
                    // (an arrest just set wanted to 0) is left to the arrest's own release.
                    _isSurrendering = false;
                    // The guard is cleared only once its time has passed. A guard set by an arrest
                    // that just zeroed wanted stays in place for the arrest's own release.
                    if (!(Environment.TickCount < _surrenderTransitionGuardUntilMs)) _surrenderTransitionGuardUntilMs = 0;
                    _surrenderHoldStartMs = 0;
                    try { OtbCrashTrail.Log("PoliceProtocol.pacified", "noop (no tagged cops)"); } catch { }
                    return;
                }

                // Snapshot keys so we can iterate safely
                var keys = new List<int>(_copState.Keys);
                // Handled keys include dead or missing cops. These are removed from the map
                // without counting toward the 12-release limit.
                var handled = new List<int>();
                foreach (var handle in keys)
                {
                    // At most 12 cops are released per pass. Tagged cops beyond the first 12
                    // stay in the state map and are released on a later pass.
                    if (releasedCount >= 12) break;   // cap releases per pass
                    handled.Add(handle);
                    try
                    {
                        var cop = (Ped)Entity.FromHandle(handle);
                        if (cop == null) continue;
                        if (!cop.Exists()) continue;
                        if (cop.IsDead) continue;
                        // Release game-tasks only via fast native calls.
                        try { Function.Call(Hash.CLEAR_PED_TASKS, cop); } catch { }
                        // Tasks are cleared and attributes 46 and 5 switched off. Unlike Recover,
                        // the cop is not marked as no longer needed.
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 46, false); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 5, false); } catch { }
                        try { Function.Call(Hash.SET_PED_KEEP_TASK, cop, false); } catch { }
                        releasedCount++;
                    }
                    catch { }
                }
                try { OtbCrashTrail.Log("PoliceProtocol.pacified", "wanted=0 n=" + releasedCount + "/" + totalTagged); } catch { }
                // Only the handles visited on this pass are removed. Keys past the limit stay for
                // the next pass.
                foreach (var h in handled) _copState.Remove(h);

                // Reset surrender flags, and the guard once its time has passed
                _isSurrendering = false;
                // The same guard rule as the early-out path applies, so an arrest still in
                // progress keeps its guard.
                if (!(Environment.TickCount < _surrenderTransitionGuardUntilMs)) _surrenderTransitionGuardUntilMs = 0;
                _surrenderHoldStartMs = 0;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PoliceProtocol.cleanup.ex", ex.Message); } catch { }
            }
        }

        // ============================================================
        // Helpers
        // ============================================================

        /// <summary>
        /// Defensive player-armed check. Any failure is treated as unarmed (false).
        /// </summary>
        private static bool IsPlayerArmedAndDrawn(Ped player)
        {
            // Any current weapon other than the unarmed hash counts as drawn. A missing weapon or
            // a failed read gives false.
            try
            {
                var wpn = player.Weapons.Current;
                if (wpn == null) return false;
                uint h = (uint)wpn.Hash;
                // 2725352035 = WEAPON_UNARMED
                if (h == 2725352035u) return false;
                // Anything else in hand counts as drawn.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the closest active shooter near a cop: any non-cop ped other than
        /// the player within 'radius' of the cop that is shooting or in combat and
        /// holding a weapon. Used by the SHOOTER OVERRIDE path so cops engage
        /// shooters near them regardless of the player's wanted tier.
        ///
        /// Returns null on exception or when no shooter is found.
        /// </summary>
        private static Ped FindActiveShooterNear(Ped cop, Ped player, Vector3 playerPos, float radius)
        {
            // Without a cop there is no reference point, so the result is null.
            if (cop == null) return null;
            Vector3 copPos;
            try { copPos = cop.Position; } catch { return null; }

            Ped[] peds = null;
            // Prefers the cached ped list with a radius of at least 50, falling back to a fresh
            // scan around the player. Either way, each ped's distance is then measured from the
            // cop.
            try { peds = OtbNearbyCache.GetCached(Math.Max(radius, 50f)); } catch { }
            if (peds == null)
            { try { peds = World.GetNearbyPeds(player, radius); } catch { } }
            if (peds == null) return null;

            int copHandle = 0, playerHandle = 0;
            try { copHandle = cop.Handle; } catch { }
            try { playerHandle = player.Handle; } catch { }

            Ped closest = null;
            float closestDist = float.MaxValue;
            foreach (var p in peds)
            {
                if (p == null) continue;
                int ph = 0;
                try { ph = p.Handle; } catch { continue; }
                // The cop itself, the player and zero handles are never treated as shooters.
                if (ph == 0 || ph == copHandle || ph == playerHandle) continue;

                try { if (!p.Exists() || p.IsDead) continue; } catch { continue; }

                // Skip cop peds — shooter override is for GANG/CIVILIAN shooters.
                try
                {
                    int ptype = Function.Call<int>(Hash.GET_PED_TYPE, p);
                    // Peds of the cop types are skipped, so cops never engage each other through
                    // this path.
                    if (ptype == 6 || ptype == 27 || ptype == 29) continue;
                }
                catch { }

                float dist;
                try { dist = p.Position.DistanceTo(copPos); } catch { continue; }
                if (dist > radius) continue;

                bool activeShooter = false;
                // Either shooting or being in combat counts as active, but the ped must also hold
                // a non-unarmed weapon.
                try { if (p.IsShooting) activeShooter = true; } catch { }
                if (!activeShooter)
                {
                    try { if (p.IsInCombat) activeShooter = true; } catch { }
                }
                if (!activeShooter) continue;

                // Must be carrying a weapon (not unarmed)
                try
                {
                    var wpn = p.Weapons?.Current;
                    if (wpn == null) continue;
                    uint wh = (uint)wpn.Hash;
                    if (wh == 2725352035u) continue; // unarmed
                }
                catch { continue; }

                // The nearest qualifying ped to the cop wins.
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = p;
                }
            }
            return closest;
        }

        /// <summary>
        /// Four gates in order: distance up to 65, height difference up to 10, clear line of sight
        /// with flag 17, then facing. Any failure or exception gives false.
        /// </summary>
        private static bool CanOfficerCommandPlayer(Ped cop, Ped player, Vector3 playerPos)
        {
            try
            {
                if (cop == null || player == null) return false;
                if (!cop.Exists() || !player.Exists()) return false;
                if (cop.IsDead || player.IsDead) return false;

                var copPos = cop.Position;
                float dist = copPos.DistanceTo(playerPos);
                if (dist > COP_COMMAND_SIGHT_RADIUS) return false;
                if (Math.Abs(copPos.Z - playerPos.Z) > COP_COMMAND_MAX_Z_DELTA) return false;

                bool direct = false;
                try
                {
                    // 17 = line of sight probe flags
                    direct = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
                        cop, player, 17);
                }
                catch { }

                if (!direct) return false;

                return IsOfficerFacingPlayer(cop, playerPos, dist);
            }
            catch { return false; }
        }

        private static bool IsOfficerFacingPlayer(Ped cop, Vector3 playerPos, float dist)
        {
            try
            {
                // Within 8 m the officer counts as facing the player whatever its heading.
                if (dist <= 8.0f) return true;

                Vector3 copFwd = cop.ForwardVector;
                Vector3 toPlayer = playerPos - cop.Position;
                // Zero-length vectors, whether the cop is on top of the player or its forward
                // vector is vertical, count as facing rather than risk normalizing nothing.
                if (toPlayer.LengthSquared() < 0.0001f) return true;

                Vector3 copFlat = new Vector3(copFwd.X, copFwd.Y, 0f);
                Vector3 playerFlat = new Vector3(toPlayer.X, toPlayer.Y, 0f);
                if (copFlat.LengthSquared() < 0.0001f || playerFlat.LengthSquared() < 0.0001f)
                    return true;

                copFlat.Normalize();
                playerFlat.Normalize();

                // -1.0 = directly behind / 1.0 = directly in front
                // -0.15 allows peripheral checks but filters full rear threat counting
                return Vector3.Dot(copFlat, playerFlat) >= -0.15f;
            }
            catch { return false; }
        }

        // Drops handles that are dead or despawned so the state dict doesn't
        // grow unbounded over long sessions.
        private static void PruneStateMaps()
        {
            // Called with an 8% chance per TickCops pass. It removes entries whose ped is gone or
            // dead, or whose lookup throws.
            try
            {
                var stale = new List<int>();
                foreach (var kv in _copState)
                {
                    try
                    {
                        var p = (Ped)Entity.FromHandle(kv.Key);
                        if (p == null || !p.Exists() || p.IsDead) stale.Add(kv.Key);
                    }
                    catch { stale.Add(kv.Key); }
                }
                // Removal happens after the loop, so the dictionary is not changed while it is
                // being enumerated.
                foreach (var h in stale) _copState.Remove(h);
            }
            catch { }
        }

        // ============================================================
        // Voice line tables — notification text + ambient speech key
        // ============================================================

        /// <summary>Contact approach lines.</summary>
        private static readonly (string text, string speechKey)[] ApproachLines = {
            ("Hands where I can see them!", "GET_DOWN_ON_THE_GROUND"),
            ("Get on the ground, NOW!",     "ARREST"),
            ("Don't move! Put your hands up!", "ARREST_PED"),
            ("You're under arrest!",         "ARREST_PLAYER"),
            ("Stay where you are!",          "GENERIC_HI"),
        };

        /// <summary>Challenge commands. Louder, more urgent.</summary>
        private static readonly (string text, string speechKey)[] OrderLines = {
            ("DROP THE WEAPON! NOW!",              "DROP_WEAPON"),
            ("I will shoot! Put it down!",          "DRAW_GUN"),
            ("Last warning, drop it!",              "ARREST_THREATEN"),
            ("Get on the ground! Hands behind your head!", "ARREST"),
        };

        // ============================================================
        // Types
        // ============================================================

        public enum Intent : int
        {
            /// <summary>
            /// Per-cop intents. TickCops stores them in CopState and compares them to decide on
            /// re-tasking, and ApplyIntent turns them into native tasks.
            /// </summary>
            Contact,
            Challenge,
            Detain,
            Escalate,
            Combat,
            /// <summary>
            /// Search replaces any tier intent whenever the player's live location is unusable.
            /// </summary>
            Search,
            /// <summary>
            /// Recover is IntentForTier's result for wanted 0, and it is the only intent
            /// ApplyIntent applies without live knowledge.
            /// </summary>
            Recover
        }

        /// <summary>
        /// Mutable per-cop record held in _copState, updated in place by TickCops and
        /// OnWantedTransition.
        /// </summary>
        private sealed class CopState
        {
            public Intent Intent;
            /// <summary>
            /// Zero means never tasked, or reset by a wanted change, and forces a re-task on the
            /// next pass.
            /// </summary>
            public int LastTaskedAtMs;
            /// <summary>
            /// Set when the entry is created and on every pass where CanOfficerCommandPlayer
            /// succeeds.
            /// </summary>
            public int LastSeenPlayerAtMs;
            /// <summary>
            /// Refreshed on every scan so OnWantedTransition has a recent value.
            /// </summary>
            public bool InVehicle;
            /// <summary>
            /// Also set by every re-task and by the interview override, whatever the intent.
            /// </summary>
            public bool TaggedByUs;    // true if we've issued combat/engage tasks
            /// <summary>
            /// Incremented on each Combat tasking in ApplyIntent.
            /// </summary>
            public int ConsecutiveCombatTicks;
        }
    }
}
