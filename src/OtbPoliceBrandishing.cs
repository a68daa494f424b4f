/*
 * Turns a visibly armed player into police reactions, with OnTick scanning at most once every 700
 * ms. Each pass checks for a drawn firearm and then looks for an actionable officer who can see
 * the player, preferring one the player is aiming at and otherwise the nearest. If no officer
 * qualifies, it falls back to the nearest civilian who can see the player. A shared timestamp
 * holds back any dispatch or tip for 3.2 s from the first sighting, while officers take a
 * cover-and-aim posture and warn the player. Aiming at an officer escalates the wanted level at
 * once; after the hold, officers dispatch an investigation and civilians roll for a 911 tip.
 * ResetObservation restarts the hold whenever the player, the gun or every witness is gone, and
 * Wipe also clears the escalation and investigation cooldowns.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// When the player stays armed in open view near witnesses: officers warn (and re-warn every few seconds),
    /// then dispatch investigates. Aiming at an officer pushes LSPD up the wanted ladder and fires dispatch + toast.
    /// Civilian witnesses may call in a 911 tip instead.
    /// </summary>
    internal static class OtbPoliceBrandishing
    {
        /// <summary>
        /// Off by default; OnTick returns at once until something sets this to true.
        /// </summary>
        public static bool Enabled = false;
        private const int TICK_INTERVAL_MS = 700;
        private const float COP_SEE_RADIUS_M = 38f;
        private const int WARNING_HOLD_MS = 3200;
        /// <summary>
        /// Shared by Escalate and DispatchInvestigation, so a recent escalation also blocks
        /// investigations for this long.
        /// </summary>
        private const int ESCALATE_COOLDOWN_MS = 25000;
        private const float CIVILIAN_SEE_RADIUS_M = 30f;
        private const int TIP_COOLDOWN_MS = 30000;
        /// <summary>
        /// _rng.Next(100) yields 0 to 99, so values 0 to 54 send the tip: 55 chances in 100.
        /// </summary>
        private const int TIP_CHANCE_PERCENT = 55;

        private static int _lastTickAtMs = 0;
        /// <summary>
        /// Start of the current observation, with 0 meaning none is running; the 3200 ms hold
        /// before any dispatch or tip is measured from here.
        /// </summary>
        private static int _firstSeenArmedAtMs = 0;
        private static int _lastWarningAtMs = 0;
        private static int _lastEscalatedAtMs = 0;
        private static int _lastInvestigatedAtMs = 0;
        /// <summary>
        /// Handle of the officer the hold was started for; a different nearest officer restarts the
        /// hold.
        /// </summary>
        private static int _lastWitnessCopHandle = 0;
        /// <summary>
        /// False forces a warning on the next officer pass, whatever _lastWarningAtMs holds.
        /// </summary>
        private static bool _warningActive = false;
        /// <summary>
        /// Set on every roll, hit or miss, so the 30 s cooldown spaces out rolls rather than tips.
        /// </summary>
        private static int _lastTipAtMs = 0;

        private static readonly Random _rng = new Random();

        /// <summary>
        /// Up to ~3.2s of official warning before dispatch gets involved.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // Throttles the scan to one pass per 700 ms. TickCount subtraction stays correct
            // across wraparound. _lastTickAtMs starts at 0, so the first pass runs at once.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = now;

            try
            {
                Ped player = LSL.player?.Character;
                // A missing or dead player ends the observation, so after respawning the hold
                // starts fresh.
                if (player == null || !player.Exists() || player.IsDead)
                {
                    ResetObservation();
                    return;
                }

                // Holstering clears the hold too; drawing again waits another full 3.2 s before
                // any dispatch or tip.
                bool armed = IsFirearmVisible(player);
                if (!armed)
                {
                    ResetObservation();
                    return;
                }

                bool fired;
                // Gets the officer being aimed at if there is one, else the nearest officer who
                // can see the player; fired reports the aim case.
                Ped cop = FindWitnessCop(player, out fired);
                if (cop == null)
                {
                    // Civilians are consulted only when no officer qualifies, so an officer in
                    // view always takes precedence.
                    Ped civilianWitness = FindCivilianWitness(player);
                    if (civilianWitness == null)
                    {
                        ResetObservation();
                        return;
                    }
                    // The civilian path starts the hold but records no witness handle, so
                    // switching between civilians keeps the clock running.
                    if (_firstSeenArmedAtMs == 0)
                    {
                        _firstSeenArmedAtMs = now;
                        _warningActive = false;
                    }
                    // After the hold this runs on every pass, and ReportCivilianTip's own 30 s
                    // cooldown limits it to one roll. Example: armed from t=0 with passes at 0,
                    // 0.7 … 3.5 s, so the first roll happens at 3.5 s.
                    if (now - _firstSeenArmedAtMs >= WARNING_HOLD_MS)
                    {
                        ReportCivilianTip(player, civilianWitness, "a person with a gun");
                    }
                    return;
                }

                int wantedBefore = 0;
                // Falls back to 0 if reading fails, which takes the normal warning path.
                try { wantedBefore = Game.Player.WantedLevel; } catch { }

                // If already actively hunted, skip the opening-hold logic and just keep
                // the officer's posture going (combat only when the gun is aimed at them).
                if (wantedBefore >= 3)
                {
                    TaskOfficerThreatPosture(cop, player, fired);
                    return;
                }

                int copHandle = 0;
                try { copHandle = cop.Handle; } catch { }
                // Example: officer A watches for 2 s, then officer B becomes the nearest; the hold
                // restarts from B's first pass and that pass warns again.
                if (_firstSeenArmedAtMs == 0 || _lastWitnessCopHandle != copHandle)
                {
                    _firstSeenArmedAtMs = now;
                    _lastWitnessCopHandle = copHandle;
                    _warningActive = false;
                }

                // Posture is re-issued every pass without combat; in the aim case Escalate
                // re-tasks the same officer with combat when its cooldown allows.
                TaskOfficerThreatPosture(cop, player, false);
                // Warns on the first pass for this officer, then again once more than 9000 ms have
                // passed; with 700 ms passes that is at 0 s and then at 9.1 s.
                if (!_warningActive || now - _lastWarningAtMs > 9000)
                {
                    _warningActive = true;
                    _lastWarningAtMs = now;
                    WarnPlayer(cop, player);
                }

                if (fired)
                {
                    // Aiming skips the hold entirely and asks for at least three stars.
                    Escalate(player, cop, 3, "aimed firearm at officer", immediateCombat: true);
                    return;
                }

                if (now - _firstSeenArmedAtMs >= WARNING_HOLD_MS)
                {
                    // Called every tick after the hold. It keeps its own 25 s cooldown, and a
                    // recent escalation also holds it back; an investigation never blocks an
                    // aimed-gun escalation.
                    DispatchInvestigation(player, cop, "brandishing a firearm");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the next pass runs normally.
                try { OtbCrashTrail.Log("PoliceBrandish.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// The tip cooldown and the last warning time survive a wipe; any exception here is
        /// swallowed.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                ResetObservation();
                // ResetObservation leaves the cooldowns alone. Only Wipe clears them, so after a wipe
                // the next escalation can fire at once.
                _lastEscalatedAtMs = 0;
                _lastInvestigatedAtMs = 0;
            }
            catch { }
        }

        // -----------------------------------------------------------------------
        // Internals
        // -----------------------------------------------------------------------

        private static bool IsFirearmVisible(Ped player)
        {
            try
            {
                // The native armed check must pass first; then the selected weapon hash must be
                // non-zero and must not be the unarmed hash.
                bool armed = Function.Call<bool>(Hash.IS_PED_ARMED, player, 4);
                if (!armed) return false;
                uint w = 0;
                try { w = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, player); } catch { }
                // A zero hash, including one from a failed read, counts as no visible gun.
                if (w == 0u) return false;
                if (w == 2725352035u) return false; // unarmed
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks the cached peds within 38 m and keeps the nearest officer that passes
        /// OfficerCanSee. The first seeing officer the player is free-aiming at is returned at
        /// once, even if another is nearer. Officers who cannot see the player are skipped before
        /// the aim check, so aiming at one without line of sight does not escalate.
        /// </summary>
        private static Ped FindWitnessCop(Ped player, out bool aimingAtCop)
        {
            aimingAtCop = false;
            try
            {
                Ped[] all = null;
                try { all = OtbNearbyCache.GetCached(COP_SEE_RADIUS_M); } catch { }
                if (all == null) return null;

                Ped best = null;
                float bestDist = float.MaxValue;
                Vector3 plyPos = player.Position;
                for (int i = 0; i < all.Length; i++)
                {
                    Ped p = all[i];
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    if (p == player) continue;
                    if (!IsActionableOfficer(p)) continue;
                    float d = p.Position.DistanceTo(plyPos);
                    // Distance is checked again here against the same radius the cache was queried
                    // with.
                    if (d > COP_SEE_RADIUS_M) continue;
                    if (!OfficerCanSee(p, player)) continue;

                    bool aimAtMe = false;
                    try { aimAtMe = Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player, p); } catch { }
                    if (aimAtMe)
                    {
                        aimingAtCop = true;
                        return p;
                    }
                    if (d < bestDist)
                    {
                        best = p;
                        bestDist = d;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        private static bool OfficerCanSee(Ped cop, Ped player)
        {
            return ObserverCanSee(cop, player, COP_SEE_RADIUS_M, true);
        }

        /// <summary>
        /// Visibility test shared by officers and civilians: range first, then a facing cone, then
        /// the engine's line-of-sight check. Within 10 m the facing test is skipped, so an observer
        /// with its back to the player still sees them if line of sight is clear.
        /// </summary>
        private static bool ObserverCanSee(Ped observer, Ped player, float maxDistance, bool requireOfficer)
        {
            try
            {
                if (observer == null || player == null) return false;
                if (!observer.Exists() || !player.Exists()) return false;
                if (observer.IsDead || player.IsDead) return false;
                if (requireOfficer && !IsActionableOfficer(observer)) return false;
                float dist = observer.Position.DistanceTo(player.Position);
                if (dist > maxDistance) return false;
                Vector3 forward = observer.ForwardVector;
                Vector3 toPlayer = player.Position - observer.Position;
                // Positions that coincide count as seen, which also avoids normalizing a near-zero
                // vector.
                if (toPlayer.LengthSquared() < 0.001f) return true;
                toPlayer.Normalize();
                // Heights are dropped, so only horizontal facing matters. Beyond 10 m the
                // flattened dot product must reach 0.32, roughly 71 degrees either side of
                // straight ahead; an observer facing directly away scores about -1 and fails.
                float dot = Vector3.Dot(new Vector3(forward.X, forward.Y, 0f), new Vector3(toPlayer.X, toPlayer.Y, 0f));
                if (dist > 10f && dot < 0.32f) return false;
                return Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, observer, player, 17);
            }
            catch { return false; }
        }

        /// <summary>
        /// Only the five listed kinds count; military, guards, any other kind and any
        /// classification error all give false.
        /// </summary>
        private static bool IsActionableOfficer(Ped p)
        {
            try
            {
                if (p == null || !p.Exists() || p.IsDead) return false;
                OtbCopRegister.CopKind k = OtbCopRegister.ClassifyPed(p);
                switch (k)
                {
                    case OtbCopRegister.CopKind.LspdPatrol:
                    case OtbCopRegister.CopKind.Sheriff:
                    case OtbCopRegister.CopKind.Swat:
                    case OtbCopRegister.CopKind.Fib:
                    case OtbCopRegister.CopKind.ParkRanger:
                        return true;
                    case OtbCopRegister.CopKind.Military:
                    case OtbCopRegister.CopKind.SecurityGuard:
                    case OtbCopRegister.CopKind.PrisonGuard:
                        return false;
                    default:
                        break;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// With immediateCombat the officer gets only a combat task. Otherwise it gets a 4500 ms
        /// seek-cover task and a 2500 ms aim task, each guarded so one failing does not skip the
        /// other.
        /// </summary>
        private static void TaskOfficerThreatPosture(Ped cop, Ped player, bool immediateCombat)
        {
            try
            {
                if (cop == null || player == null) return;
                if (immediateCombat)
                {
                    try { Function.Call(Hash.TASK_COMBAT_PED, cop, player, 0, 16); } catch { }
                    return;
                }

                try
                {
                    Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, cop, player, 4500, false);
                }
                catch { }

                try
                {
                    Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, cop, player, 2500, false);
                }
                catch { }
            }
            catch { }
        }

        private static void WarnPlayer(Ped cop, Ped player)
        {
            try
            {
                // Re-checks sight before speaking. The caller has already set _warningActive and
                // _lastWarningAtMs, so a skipped warning is not retried until more than 9 s later.
                if (!IsActionableOfficer(cop) || !OfficerCanSee(cop, player)) return;

                string spoken = "Drop the weapon. Hands where I can see them.";
                // Speech, toast (4200 ms) and subtitle (3500 ms) are guarded one by one, so a
                // failure in one does not suppress the rest.
                try { PremiumLiveDialog.SpeakOneShotPublic(spoken, cop, "talk_only"); } catch { }
                try { OtbToast.Show(OtbToast.Severity.Police, "Police warning", "Officer saw your gun. Put it away now.", "police", 4200); } catch { }
                try { UI.ShowSubtitle("~b~Officer:~s~ Drop the weapon. Hands where I can see them.", 3500); } catch { }
                try
                {
                    OtbCrashTrail.Log("PoliceBrandish.warn", "cop=" + cop.Handle.ToString());
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Raises the wanted level to the larger of the current level and severity clamped to 1..5,
        /// so stars never drop. Example: severity 3 at one star gives 3, while at four stars it
        /// stays 4. It then reports the scene as a strong description, dispatches other units and
        /// tasks the witnessing officer.
        /// </summary>
        private static void Escalate(Ped player, Ped cop, int severity, string reason, bool immediateCombat)
        {
            try
            {
                int now = Environment.TickCount;
                // Throttled for 25 s through its own escalation timestamp.
                if (_lastEscalatedAtMs != 0 && now - _lastEscalatedAtMs < ESCALATE_COOLDOWN_MS) return;
                // The timestamp is taken before any work, so a failure later in the call still
                // uses up the 25 s cooldown.
                _lastEscalatedAtMs = now;

                Vector3 scene = player.Position;
                try { OtbPoliceKnowledge.ReportCrimeScene(scene, reason, true); } catch { }

                int currentWanted = 0;
                try { currentWanted = Game.Player.WantedLevel; } catch { }
                int target = Math.Max(currentWanted, Math.Max(1, Math.Min(5, severity)));

                try
                {
                    Function.Call(Hash.SET_PLAYER_WANTED_LEVEL, Game.Player, target, false);
                    // If either native throws, the wanted level is set through the Player property
                    // instead.
                    Function.Call(Hash.SET_PLAYER_WANTED_LEVEL_NOW, Game.Player, false);
                }
                catch
                {
                    try { Game.Player.WantedLevel = target; } catch { }
                }

                List<int> excluded = new List<int>();
                // The witnessing officer is left out of the dispatch because it is tasked directly
                // below.
                try { excluded.Add(cop.Handle); } catch { }
                try { OtbPolicePrecinct.DispatchToScene(scene, target, "man with a gun / " + reason, excluded); } catch { }

                TaskOfficerThreatPosture(cop, player, immediateCombat);

                try
                {
                    OtbToast.Show(OtbToast.Severity.Threat, "Man with a gun call", "Dispatch has your description. Officers are moving tactically.", "threat", 5200);
                }
                catch { }
                try { OtbCrashTrail.Danger("PoliceBrandish.escalate", reason + " wanted=" + target.ToString()); } catch { }
            }
            catch { }
        }

        // -----------------------------------------------------------------------
        // "Someone called it in" path: civilian witness, no wanted star.
        // -----------------------------------------------------------------------

        private static Ped FindCivilianWitness(Ped player)
        {
            // Same nearest-ped scan as FindWitnessCop but within 30 m; officers and peds in combat
            // are skipped, and there is no aim check.
            try
            {
                Ped[] all = null;
                try { all = OtbNearbyCache.GetCached(CIVILIAN_SEE_RADIUS_M); } catch { }
                if (all == null) return null;

                Ped best = null;
                float bestDist = float.MaxValue;
                Vector3 plyPos = player.Position;
                for (int i = 0; i < all.Length; i++)
                {
                    Ped p = all[i];
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    if (p == player) continue;
                    if (IsActionableOfficer(p)) continue; // officers use the cop path above
                    try { if (p.IsInCombat) continue; } catch { }
                    float d = p.Position.DistanceTo(plyPos);
                    if (d > CIVILIAN_SEE_RADIUS_M) continue;
                    if (!ObserverCanSee(p, player, CIVILIAN_SEE_RADIUS_M, false)) continue;
                    if (d < bestDist)
                    {
                        best = p;
                        bestDist = d;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Investigation-only: never sets a wanted level. Reports the scene and sends a unit to check it out.
        /// </summary>
        private static void DispatchInvestigation(Ped player, Ped cop, string reason)
        {
            try
            {
                // Blocked for 25 s after an escalation or a previous investigation. Example: after
                // an escalation at t=0, investigations are refused until t=25 s; after one at t=30
                // s, the next is allowed at t=55 s.
                int now = Environment.TickCount;
                if (_lastEscalatedAtMs != 0 && now - _lastEscalatedAtMs < ESCALATE_COOLDOWN_MS) return;
                if (_lastInvestigatedAtMs != 0 && now - _lastInvestigatedAtMs < ESCALATE_COOLDOWN_MS) return;
                _lastInvestigatedAtMs = now;

                Vector3 scene = player.Position;
                try { OtbPoliceKnowledge.ReportCrimeScene(scene, reason, true); } catch { }

                List<int> excluded = new List<int>();
                try { if (cop != null) excluded.Add(cop.Handle); } catch { }
                // Dispatch is sent at level 1 only, and the player's wanted level is not touched.
                try { OtbPolicePrecinct.DispatchToScene(scene, 1, "man with a gun / " + reason, excluded); } catch { }

                if (cop != null) TaskOfficerThreatPosture(cop, player, false);

                try { OtbToast.Show(OtbToast.Severity.Police, "Officer investigating", "An officer clocked your gun. Put it away before this escalates.", "police", 4600); } catch { }
                try { OtbCrashTrail.Log("PoliceBrandish.investigate", reason); } catch { }
            }
            catch { }
        }

        private static void ReportCivilianTip(Ped player, Ped witness, string reason)
        {
            try
            {
                int now = Environment.TickCount;
                // The cooldown is measured from the last roll, not the last tip.
                if (_lastTipAtMs != 0 && now - _lastTipAtMs < TIP_COOLDOWN_MS) return;
                // Random chance per roll decides how often a tip actually fires;
                // the cooldown just stops back-to-back re-rolls.
                if (_rng.Next(100) >= TIP_CHANCE_PERCENT)
                {
                    _lastTipAtMs = now;
                    return;
                }
                _lastTipAtMs = now;

                Vector3 scene = player.Position;
                // strongDescription is false, so unlike officer reports the tip does not open
                // OtbPoliceKnowledge's visual window.
                try { OtbPoliceKnowledge.ReportCrimeScene(scene, "911 tip: " + reason, false); } catch { }

                List<int> excluded = new List<int>();
                // The witness's handle goes into the exclusion list passed to DispatchToScene.
                try { if (witness != null) excluded.Add(witness.Handle); } catch { }
                try { OtbPolicePrecinct.DispatchToScene(scene, 1, "911 call: " + reason, excluded); } catch { }

                try { OtbToast.Show(OtbToast.Severity.Police, "Someone called it in", "A witness reported a person with a gun. Police are headed your way to check it out.", "police", 5200); } catch { }
                try { OtbCrashTrail.Log("PoliceBrandish.tip", reason); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Clears only the hold state. Cooldowns and _lastWarningAtMs stay, and clearing
        /// _warningActive is what makes the next officer sighting warn at once.
        /// </summary>
        private static void ResetObservation()
        {
            _firstSeenArmedAtMs = 0;
            _lastWitnessCopHandle = 0;
            _warningActive = false;
        }
    }
}
