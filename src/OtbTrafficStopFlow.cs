/*
 * Runs one police traffic stop at a time as a phased state machine kept in the single static field
 * _active. OnCopOpener creates the stop. NotePlayerText scans the player's lines for handover or
 * refusal phrases, and a handover builds the ID card, fixes the verdict and starts the walk to the
 * cruiser. OnTick, called repeatedly, moves between phases on distance or elapsed time and aborts
 * the stop on nearby gunfire. EnterPhase issues the officer's movement, speech and ticket tasks on
 * each transition. BuildForcedContext turns the current phase into rules for the officer's dialog,
 * and EndStop and IsActiveForCop let callers clear or query the stop.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia;

namespace RaldaLia
{
    /// Traffic stop orchestrator.
    ///
    /// State machine (per active stop):
    ///   1. AtWindow_RequestingId — cop at the driver window asks for ID (opened via OnCopOpener).
    ///   2. HandoverDone_WalkBack — a handover phrase is heard in player speech. The ID card is
    ///      built, the outcome is computed and the cop walks back to the cruiser.
    ///   3. InCruiser_RunningId — cop gets into the cruiser and runs the ID for 8-16s.
    ///   4. WalkBack_WithVerdict / AtWindow_Verdict — cop walks back to the driver window,
    ///      delivers the verdict and settles any ticket.
    ///   5. Departing / Done — arrests are written to the criminal record, the cop returns to
    ///      the cruiser and drives off.
    ///
    /// Nearby gunfire aborts the stop and sends the cop into combat.
    /// Spoken lines go through PremiumLiveDialog.PublicSpeakAsPed.
    internal static class OtbTrafficStopFlow
    {
        // ── Active stop state ───────────────────────────────────────────────────

        private sealed class StopState
        {
            /// <summary>
            /// Game entity handle of the officer; ResolveCop turns it back into a live Ped on every
            /// use, and a dead or missing officer makes OnTick return before any phase logic.
            /// </summary>
            public int CopPedHandle;
            /// <summary>
            /// Zero when the stop was opened without a cruiser; ResolveCruiser then yields null and
            /// the door position falls back to CruiserAnchor.
            /// </summary>
            public int CopVehHandle;
            /// <summary>
            /// Environment.TickCount at the moment the stop was opened.
            /// </summary>
            public int OpenedAtMs;
            /// <summary>
            /// Stays null until a handover phrase is heard; ComputeOutcome needs it and leaves the
            /// verdict empty without it.
            /// </summary>
            public OtbPlayerIdentity.IdCard CardSnapshot; // built at handover
            /// <summary>
            /// Raw reason tag such as "speeding:95", "warrant:..." or a plain keyword;
            /// ComputeOutcome compares the keyword forms by exact, case-sensitive equality.
            /// </summary>
            public string StopReason = "";
            /// <summary>
            /// Human wording from PrettyReason, reused in spoken lines, warrants and
            /// criminal-record entries.
            /// </summary>
            public string ReasonPretty = "";
            /// <summary>
            /// Every stop starts in AtWindow_RequestingId; only EnterPhase changes this afterwards.
            /// </summary>
            public Phase CurrentPhase = Phase.AtWindow_RequestingId;
            /// <summary>
            /// Tick count when CurrentPhase was last set; each timed transition in OnTick measures
            /// from it.
            /// </summary>
            public int PhaseEnteredAtMs = 0;
            /// <summary>
            /// Set once by OnHandoverDetected, so a second handover phrase cannot rebuild the card
            /// or redo the outcome.
            /// </summary>
            public bool IdHandedOver = false;
            /// <summary>
            /// Default of 12 s, always replaced at handover by a random 8000–15999 ms.
            /// </summary>
            public int IdRunDurationMs = 12000;
            public bool OutcomeComputed = false;
            public string Plate = "";
            /// <summary>
            /// Zero means no fine; a positive value is charged once by SettleTicketIfAny and also
            /// serves as the evasion fine estimate.
            /// </summary>
            public int TicketAmountUsd = 0;
            /// <summary>
            /// Verdict sentence spoken at the window; empty when no outcome could be computed, and
            /// then nothing is spoken.
            /// </summary>
            public string OutcomeLine = "";
            /// <summary>
            /// Guards SettleTicketIfAny so the charge happens at most once per stop.
            /// </summary>
            public bool TicketSettled = false;
            /// <summary>
            /// True for warrant or stolen-vehicle outcomes; decides between a conviction and a
            /// petty log when the verdict phase ends.
            /// </summary>
            public bool ArrestRequired = false;
            /// <summary>
            /// Cruiser position captured at open, used as the walk target when the cruiser can no
            /// longer be resolved.
            /// </summary>
            public Vector3 CruiserAnchor = Vector3.Zero;
            /// <summary>
            /// Set when the officer is told to leave the cruiser; OnTick then issues the walk to
            /// the window once he is out.
            /// </summary>
            public bool WalkBackPending = false;
            /// <summary>
            /// Ensures the enter-vehicle task in Departing is issued once instead of on every tick.
            /// </summary>
            public bool DepartEnterIssued = false;
        }

        /// <summary>
        /// Phases move forward only, one step at a time through EnterPhase; a gunfire abort or
        /// EndStop clears the whole stop from any phase.
        /// </summary>
        private enum Phase
        {
            AtWindow_RequestingId,    // initial open stop, waiting for ID
            HandoverDone_WalkBack,    // player handed ID, cop walking to cruiser
            InCruiser_RunningId,      // cop gets in the cruiser, runs ID (8-16s)
            WalkBack_WithVerdict,     // cop walking back with verdict
            AtWindow_Verdict,         // cop at driver window, delivering outcome
            Departing,                // stop done; cop walks back to cruiser
            Done,                     // ended; wait for cleanup
        }

        /// <summary>
        /// The one stop in progress, or null when there is none; every public entry point checks
        /// this first.
        /// </summary>
        private static StopState _active;

        // ── Entry: opens a new stop ──
        public static void OnCopOpener(Ped copPed, Vehicle copVeh, string stopReason)
        {
            // Every failure is swallowed, so a bad call leaves whatever stop was active before.
            try
            {
                // Without a live officer no new stop is opened, and an existing stop stays as it
                // was.
                if (copPed == null || !copPed.Exists()) return;
                int copHandle = copPed.Handle;
                int copVehH   = 0;
                Vector3 anchor = Vector3.Zero;
                // A missing or despawned cruiser leaves handle 0 and a zero anchor.
                if (copVeh != null && copVeh.Exists())
                {
                    copVehH = copVeh.Handle;
                    anchor  = copVeh.Position;
                }
                // Assigning a new state replaces any stop already in progress, with no end log for
                // the old one.
                _active = new StopState
                {
                    CopPedHandle   = copHandle,
                    CopVehHandle   = copVehH,
                    StopReason     = stopReason ?? "",
                    ReasonPretty   = PrettyReason(stopReason),
                    OpenedAtMs     = Environment.TickCount,
                    CurrentPhase   = Phase.AtWindow_RequestingId,
                    PhaseEnteredAtMs = Environment.TickCount,
                    Plate          = "",
                    CruiserAnchor  = anchor,
                };
                // Logging failures are kept from aborting the open.
                try { OtbCrashTrail.Log("TrafficStopFlow.opened", "reason=" + stopReason + " cruiser=" + copVehH); } catch { }
            }
            catch { /* swallow */ }
        }

        // Backward-compat overload: existing callers without cruiser ref.
        public static void OnCopOpener(Ped copPed, string stopReason)
        {
            // Passing null gives the stop no cruiser handle, so cruiser phases rely on the
            // timeouts in OnTick.
            OnCopOpener(copPed, null, stopReason);
        }

        /// <summary>
        /// Example: "warrant:Armed robbery" gives "an outstanding warrant: Armed robbery",
        /// "speeding:95" gives "speeding (95 mph clocked)", null or "" gives "a routine stop", and
        /// an unknown tag comes back unchanged.
        /// </summary>
        private static string PrettyReason(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "a routine stop";
            // The 8 skipped characters are the length of "warrant:"; the rest is kept with its
            // original spacing and case.
            if (raw.StartsWith("warrant:", StringComparison.OrdinalIgnoreCase))
                return "an outstanding warrant: " + raw.Substring(8);
            if (raw.StartsWith("speeding:", StringComparison.OrdinalIgnoreCase))
            {
                // A speed of zero or less counts as no reading and yields plain "speeding".
                int mph = ParseClockedSpeed(raw);
                return mph > 0 ? "speeding (" + mph + " mph clocked)" : "speeding";
            }
            // Reached only when neither prefix matched, so "speeding" with no colon falls through
            // to the keyword case.
            switch (raw.ToLowerInvariant())
            {
                case "flashy_car":    return "a registration and insurance check on this vehicle";
                case "speeding":      return "speeding";
                case "collision":     return "the collision you just had";
                case "running_red":   return "running a red light";
                case "reckless":      return "reckless driving";
                case "gun_permit":    return "a weapons-permit / firearm-safety check";
                default:              return raw;
            }
        }

        /// <summary>
        /// Example: "speeding: 87 " trims to "87" and returns 87, while "speeding:fast" or
        /// "speeding:" returns 0; callers treat 0 or less as no clocked speed.
        /// </summary>
        private static int ParseClockedSpeed(string raw)
        {
            try
            {
                if (string.IsNullOrEmpty(raw)) return 0;
                if (!raw.StartsWith("speeding:", StringComparison.OrdinalIgnoreCase)) return 0;
                string tail = raw.Substring("speeding:".Length).Trim();
                int mph;
                return int.TryParse(tail, out mph) ? mph : 0;
            }
            catch { return 0; }
        }

        // ── Player-text notification: call this from wherever we know player speech.
        //    Used to detect "handover" cues with a cheap string match.
        public static void NotePlayerText(Ped target, string playerText)
        {
            // Player text reaches the stop only through this method; all errors are swallowed so
            // speech handling is never interrupted.
            try
            {
                if (_active == null) return;
                if (target == null || !target.Exists()) return;
                // Only lines aimed at the officer of the active stop count, so talk with other
                // peds is ignored.
                if (target.Handle != _active.CopPedHandle) return;
                if (string.IsNullOrEmpty(playerText)) return;
                // Matching is done on lowercased text, so a listed phrase counts anywhere inside
                // a longer sentence; a handover phrase only as whole words.
                string lower = playerText.ToLowerInvariant();

                // Handover phrases — broad cover of "handing over ID" patterns.
                if (_active.CurrentPhase == Phase.AtWindow_RequestingId && !_active.IdHandedOver)
                {
                    // Handover is looked for only while waiting for ID and only once; later phases
                    // go straight to the refusal check.
                    foreach (string hp in HANDOVER_PHRASES)
                    {
                        // Word boundaries stop a phrase from matching inside a longer word: "where
                        // is it" does not match "here", but "right over here" does. Escaping keeps
                        // the apostrophes in phrases such as "here's my id" literal.
                        if (Regex.IsMatch(lower, @"\b" + Regex.Escape(hp) + @"\b"))
                        {
                            // Returning right after a handover skips the refusal check, so "here
                            // you go, fuck you" counts only as a handover.
                            OnHandoverDetected();
                            return;
                        }
                    }
                }

                // Explicit refusal phrases mark an evasion attempt.
                foreach (string rp in REFUSAL_PHRASES)
                {
                    // Plain substring matching in any phase, so "i'm outta here" matches "i'm out"
                    // and is recorded as an evasion even after the ID was handed over.
                    if (lower.Contains(rp))
                    {
                        NoteRefusalDuringStop();
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Any one match triggers the same handover, so the order of entries only changes which
        /// phrase is found first.
        /// </summary>
        private static readonly string[] HANDOVER_PHRASES = new[]
        {
            "here you go", "here's my license", "here is my license", "license and registration",
            "got my license", "here's my id", "here is my id", "my paperwork",
            "registration right here", "in the glovebox", "in my wallet", "got it right here",
            "take it", "here", "give you the registration"
        };

        /// <summary>
        /// Checked with Contains against lowercased text, so entries must be lowercase to ever
        /// match.
        /// </summary>
        private static readonly string[] REFUSAL_PHRASES = new[]
        {
            "fuck you", "fuck the police", "i'm not stopping", "i'm not pulling over",
            "i ain't pulling over", "i'm leaving", "i'm out"
        };

        // ── Phase entry handlers ────────────────────────────────────────────────

        private static void OnHandoverDetected()
        {
            // Runs once per stop; it builds the card, fixes the verdict and run time, then starts
            // the walk back, in that order.
            try
            {
                if (_active == null) return;
                // Set first so a repeated phrase in the same phase cannot re-enter, even if a
                // later step throws.
                _active.IdHandedOver = true;
                // Build the ID card now so the MDT check runs once per stop.
                _active.CardSnapshot = OtbPlayerIdentity.BuildIdCard();
                // Mirror the plate onto the flow record so end-of-stop logic uses the
                // same plate value the card shows.
                if (_active.CardSnapshot != null) _active.Plate = _active.CardSnapshot.VehiclePlate ?? "";
                // The card is shown on screen as soon as it is built, before any verdict is known.
                OtbPlayerIdentity.ShowFlashCard(_active.CardSnapshot);

                // Compute the verdict line right now; it is spoken once the cop is back at the window.
                ComputeOutcome();

                // Run duration — random 8-16s. Sim of "this is taking forever" wait.
                Random rng = new Random();
                // Next(8000) returns 0–7999, so the run lasts 8000–15999 ms; for example a draw of
                // 3500 gives 11.5 s in the cruiser.
                _active.IdRunDurationMs = 8000 + rng.Next(8000);
                // Only the verdict length, ticket amount and arrest flag are logged, not the
                // verdict text.
                try { OtbCrashTrail.Log("TrafficStopFlow.handover", "outcomeLineLen=" + (_active.OutcomeLine ?? "").Length + " ticket=$" + _active.TicketAmountUsd + " arrest=" + _active.ArrestRequired); } catch { }
                // Entering the phase speaks the "hang tight" line and sends the officer toward the
                // cruiser door.
                EnterPhase(Phase.HandoverDone_WalkBack);
            }
            catch { }
        }

        /// <summary>
        /// Before handover no ticket has been computed yet, so the evasion is recorded with the
        /// fixed 500 estimate. After a priced verdict, the real ticket amount is used.
        /// </summary>
        private static void NoteRefusalDuringStop()
        {
            try
            {
                if (_active == null) return;
                // Record the evasion against the player's vehicle.
                try
                {
                    // The player's current vehicle is passed on even when the player is on foot.
                    Vehicle playerVeh = Game.Player.Character.CurrentVehicle;
                    int fineEstimate = _active.TicketAmountUsd > 0 ? _active.TicketAmountUsd : 500;
                    OtbWarrantSystem.NoteEvasion(playerVeh, _active.ReasonPretty, fineEstimate);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// The phase and its timestamp change before the peds are resolved, so timers keep running
        /// even if no task can be issued this time.
        /// </summary>
        private static void EnterPhase(Phase next)
        {
            try
            {
                if (_active == null) return;
                _active.CurrentPhase     = next;
                _active.PhaseEnteredAtMs = Environment.TickCount;

                Ped cop = ResolveCop();
                Ped player = Game.Player?.Character;
                if (cop == null || player == null) return;

                switch (next)
                {
                    // The speech is the officer's only line before the verdict; the walk target is
                    // beside the cruiser or its anchor.
                    case Phase.HandoverDone_WalkBack:
                        try { PremiumLiveDialog.PublicSpeakAsPed(cop, "Alright, hang tight, gonna run this real quick."); } catch { }
                        WalkCopTo(cop, ComputeCruiserDoorPos(), 2.0f);
                        break;

                    // Issued once on entry; if the cruiser is gone nothing is issued, but OnTick's
                    // run timer still sends the officer back after IdRunDurationMs.
                    case Phase.InCruiser_RunningId:
                        Vehicle cruiser = ResolveCruiser();
                        if (cruiser != null && cruiser.Exists())
                        {
                            try { cop.Task.ClearAll(); } catch { }
                            try
                            {
                                // The officer gets 15 s to enter, and -1 asks for the driver seat.
                                Function.Call(Hash.TASK_ENTER_VEHICLE, cop.Handle, cruiser.Handle, 15000, -1, 1.5f, 1, 0);
                            }
                            catch { }
                        }
                        break;

                    // An officer still seated is first told to leave, and the walk is postponed
                    // through WalkBackPending until OnTick sees him out.
                    case Phase.WalkBack_WithVerdict:
                        if (cop.IsInVehicle())
                        {
                            try { Function.Call(Hash.TASK_LEAVE_VEHICLE, cop.Handle, _active.CopVehHandle, 256); } catch { }
                            _active.WalkBackPending = true;
                            break;
                        }
                        WalkCopTo(cop, ComputeDriverWindowPos(player), 2.0f);
                        break;

                    // Clearing tasks and turning toward the player sets up the one spoken verdict;
                    // the ticket is charged in the same step.
                    case Phase.AtWindow_Verdict:
                        try { cop.Task.ClearAll(); } catch { }
                        try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, cop.Handle, player.Handle, 1500); } catch { }
                        if (!string.IsNullOrEmpty(_active.OutcomeLine))
                        {
                            try { PremiumLiveDialog.PublicSpeakAsPed(cop, _active.OutcomeLine); } catch { }
                        }
                        // Auto-deduct ticket if any. UX: small notify below.
                        SettleTicketIfAny();
                        break;

// The officer walks to the cruiser door a bit slower than on the first trip.
case Phase.Departing:
                        WalkCopTo(cop, ComputeCruiserDoorPos(), 1.5f);
                        break;

                    // Nothing happens here; the next OnTick sees Done and clears _active.
                    case Phase.Done:
                        break;
                }
            }
            catch { }
        }

        // ── Per-tick state advance + soft sensors ───────────────────────────────

        public static void OnTick()
        {
            // Each call advances at most one phase, since every transition returns to the switch
            // only on the next tick.
            try
            {
                if (_active == null) return;
                // Elapsed times are taken as now minus a stored tick count, which still gives the
                // right difference when TickCount wraps under default unchecked arithmetic.
                int now = Environment.TickCount;
                Ped cop    = ResolveCop();
                Ped player = Game.Player?.Character;
                // A missing officer or player freezes the stop in its phase until the officer
                // resolves again or EndStop clears it.
                if (cop == null || player == null) return;

                // Gunfire nearby aborts the stop.
                if (OtbReactionPropagator.HasRecentGunshotNear(cop.Position, 70f, 2500) ||
                    OtbReactionPropagator.HasRecentGunshotNear(player.Position, 70f, 2500))
                {
                    // Checked before the phase logic in every phase; the abort clears _active, so
                    // nothing else runs on this tick.
                    AbortForGunfire(cop, player);
                    return;
                }

                switch (_active.CurrentPhase)
                {
                    // The cruiser phase starts when the officer is within 3 m of the door point or
                    // after 12 s, whichever comes first.
                    case Phase.HandoverDone_WalkBack:
                        Vector3 cruiserDoor = ComputeCruiserDoorPos();
                        float distToCruiser = cop.Position.DistanceTo(cruiserDoor);
                        if (distToCruiser < 3.0f || now - _active.PhaseEnteredAtMs > 12000)
                        {
                            EnterPhase(Phase.InCruiser_RunningId);
                        }
                        break;

                    // Timed from phase entry, not from the officer sitting down; with
                    // IdRunDurationMs of 11000 he heads back 11 s after the enter task was issued.
                    case Phase.InCruiser_RunningId:
                        if (now - _active.PhaseEnteredAtMs >= _active.IdRunDurationMs)
                        {
                            EnterPhase(Phase.WalkBack_WithVerdict);
                        }
                        break;

                    case Phase.WalkBack_WithVerdict:
                        // The window point is recomputed every tick from the player's current
                        // pose, while the walk task keeps the point from when it was issued.
                        Vector3 driverWindow = ComputeDriverWindowPos(player);
                        if (_active.WalkBackPending && !cop.IsInVehicle())
                        {
                            _active.WalkBackPending = false;
                            WalkCopTo(cop, driverWindow, 2.0f);
                        }
                        float dist2 = cop.Position.DistanceTo(driverWindow);
                        // The verdict phase starts within 2.5 m of the window or after 15 s, so a
                        // blocked officer still delivers it from where he stands.
                        if (dist2 < 2.5f || now - _active.PhaseEnteredAtMs > 15000)
                        {
                            EnterPhase(Phase.AtWindow_Verdict);
                        }
                        break;

                    case Phase.AtWindow_Verdict:
                        // Hold for 8s while the verdict is spoken, then depart.
                        if (now - _active.PhaseEnteredAtMs > 8000)
                        {
                            // Commit the arrest / conviction to the criminal record. Felonies for
                            // a stolen vehicle and active warrants; everything else stays misdemeanor.
                            if (_active.ArrestRequired)
                            {
                                try
                                {
                                    // Stolen status is read from the card text and checked before
                                    // warrants here, so a card with both yields the Grand Theft
                                    // Auto felony.
                                    bool wantedVeh = _active.CardSnapshot != null
                                                     && _active.CardSnapshot.VehicleStatus != null
                                                     && _active.CardSnapshot.VehicleStatus.IndexOf("STOLEN", StringComparison.OrdinalIgnoreCase) >= 0;
                                    bool hasWarrants = _active.CardSnapshot != null
                                                       && _active.CardSnapshot.ActiveWarrants.Count > 0;
                                    if (wantedVeh)
                                    {
                                        OtbCriminalRecord.ConvictFelony(
                                            "Grand Theft Auto",
                                            "stolen " + (_active.CardSnapshot.VehicleMake ?? "vehicle") + " at " + _active.ReasonPretty);
                                    }
                                    else if (hasWarrants)
                                    {
                                        // Only the first warrant names the charge, whatever the
                                        // count.
                                        string wCharge = _active.CardSnapshot.ActiveWarrants[0];
                                        // A first warrant mentioning "evading" in any case becomes
                                        // the evasion felony; any other warrant becomes a warrant
                                        // arrest.
                                        bool isEvade = wCharge.IndexOf("evading", StringComparison.OrdinalIgnoreCase) >= 0;
                                        OtbCriminalRecord.ConvictFelony(
                                            isEvade ? "Felony Evading Arrest" : "Outstanding Warrant Arrest",
                                            wCharge);
                                    }
                                    else
                                    {
                                        // An arrest with no stolen flag and no warrant on the card
                                        // is recorded as a misdemeanor.
                                        OtbCriminalRecord.ConvictMisdemeanor(
                                            "Failure to Comply",
                                            _active.ReasonPretty);
                                    }
                                }
                                catch { }
                            }
                            else { try { OtbCriminalRecord.LogPetty(_active.TicketAmountUsd > 0 ? "Traffic citation" : "Verbal warning", _active.ReasonPretty); } catch { } }
                            // Stops without arrest are logged as petty, as "Traffic citation" when
                            // a fine was set and "Verbal warning" otherwise, and either way the
                            // officer departs after the 8 s hold.
                            EnterPhase(Phase.Departing);
                        }
                        break;

                    // Departing ends on whichever comes first: the officer seated in the cruiser
                    // or 18 s in the phase.
                    case Phase.Departing:
                        Vehicle cruiser = ResolveCruiser();
                        if (cruiser != null && cruiser.Exists())
                        {
                            // The enter task is issued once, when the cop is first near the
                            // cruiser and not yet inside it.
                            if (!_active.DepartEnterIssued && !cop.IsInVehicle() && cop.Position.DistanceTo(cruiser.Position) < 3.0f)
                            {
                                // Set before the call so a failing native is not retried every
                                // tick.
                                _active.DepartEnterIssued = true;
                                try { Function.Call(Hash.TASK_ENTER_VEHICLE, cop.Handle, cruiser.Handle, 8000, -1, 1.5f, 1, 0); } catch { }
                            }
                            // Sitting in any vehicle counts, and the wander task plus the move to
                            // Done happen on that same tick.
                            if (cop.IsInVehicle())
                            {
                                // Light taper-off — don't floor it past the player.
                                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, cop.Handle, cruiser.Handle, 18f, 786603); } catch { }
                                EnterPhase(Phase.Done);
                            }
                        }
                        // Without a cruiser, or with the officer never seated, this 18 s cap is
                        // the only way out of Departing.
                        if (now - _active.PhaseEnteredAtMs > 18000) EnterPhase(Phase.Done);
                        break;

// Clearing here, a tick after Done was entered, ends the stop; later calls see no active stop.
case Phase.Done:
                        _active = null;
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Ends the stop at once: it logs, cuts dialog, shows an officer subtitle, arms the officer
        /// and sends him at a shooter or toward the last shot.
        /// </summary>
        private static void AbortForGunfire(Ped cop, Ped player)
        {
            try
            {
                try { OtbCrashTrail.Log("TrafficStopFlow.gunfireAbort", "phase=" + (_active != null ? _active.CurrentPhase.ToString() : "none")); } catch { }
                try { PremiumLiveDialog.InterruptForEmergency("gunfire during traffic stop"); } catch { }
                try { UI.ShowSubtitle("~b~Officer:~s~ shots fired! Stay down!", 3500); } catch { }
                Ped shooter = null;
                // The shooter is looked for around the officer first, then around the player if
                // none was found.
                try { shooter = OtbReactionPropagator.FindLikelyShooter(cop.Position, 85f, cop); } catch { }
                if (shooter == null && player != null)
                {
                    try { shooter = OtbReactionPropagator.FindLikelyShooter(player.Position, 85f, cop); } catch { }
                }
                // Lets the officer react to game events again so combat AI can take over.
                try { cop.BlockPermanentEvents = false; } catch { }
                try { cop.Task.ClearAll(); } catch { }
                // Gives a pistol with 90 rounds, equipped at once, so the officer has a weapon for
                // the combat or aim task.
                try { cop.Weapons.Give(WeaponHash.Pistol, 90, true, true); } catch { }
                if (shooter != null && shooter.Exists() && !shooter.IsDead)
                {
                    // Combat only targets a living shooter; otherwise the officer aims at the last
                    // known gunshot spot.
                    try { cop.Task.Combat(shooter, TaskCombatFlags.None, (TaskThreatResponseFlags)16); } catch { }
                }
                else
                {
                    Vector3 sp = OtbReactionPropagator.LastGunshotPosition;
                    // A zero vector counts as no known shot position, and then the officer gets no
                    // aim task.
                    if (sp != Vector3.Zero)
                    {
                        // Aims 0.8 m above the recorded point for 6 s.
                        try { Function.Call(Hash.TASK_AIM_GUN_AT_COORD, cop.Handle, sp.X, sp.Y, sp.Z + 0.8f, 6000, false, false); } catch { }
                    }
                }
            }
            catch { }
            // Outside the try block, so the stop is cleared even if anything above throws.
            _active = null;
        }

        // ── Misc helpers ────────────────────────────────────────────────────────

        private static Ped ResolveCop()
        {
            try
            {
                // Handle 0 means no officer, so no lookup is made.
                if (_active == null || _active.CopPedHandle == 0) return null;
                Ped p = Entity.FromHandle(_active.CopPedHandle) as Ped;
                // A dead officer resolves to null, which stops OnTick and EnterPhase from issuing
                // any tasks.
                if (p == null || !p.Exists() || p.IsDead) return null;
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null for handle 0 or a vehicle that no longer exists, which sends callers to
        /// their fallbacks.
        /// </summary>
        private static Vehicle ResolveCruiser()
        {
            try
            {
                if (_active == null || _active.CopVehHandle == 0) return null;
                Vehicle v = Entity.FromHandle(_active.CopVehHandle) as Vehicle;
                if (v == null || !v.Exists()) return null;
                return v;
            }
            catch { return null; }
        }

        // Point beside the cruiser the cop walks to; falls back to where the cruiser was at open.
        private static Vector3 ComputeCruiserDoorPos()
        {
            // With heading h in degrees the point is (x − 1.5·cos h, y − 1.5·sin h): heading 0
            // puts it 1.5 m toward −X, and heading 90 puts it 1.5 m toward −Y.
            try
            {
                Vehicle c = ResolveCruiser();
                // Without a cruiser this is the position at open, or the origin when no stop is
                // active.
                if (c == null) return _active?.CruiserAnchor ?? Vector3.Zero;
                float hd = c.Heading;
                double rad = hd * Math.PI / 180.0;
                Vector3 front = c.Position;
                // Push 1.5m off the cruiser's left side.
                return new Vector3(
                    front.X - (float)(1.5 * Math.Cos(rad)),
                    front.Y - (float)(1.5 * Math.Sin(rad)),
                    front.Z
                );
            }
            catch { return _active?.CruiserAnchor ?? Vector3.Zero; }
        }

        // Driver-side window position — cop stands ~1.6m out the driver door, facing the window.
        // Heading-based: 1.6m left of player in player's frame projected to world.
        private static Vector3 ComputeDriverWindowPos(Ped player)
        {
            // Same offset as the cruiser door at 1.6 m from the player: heading 180 gives a point
            // 1.6 m toward +X.
            try
            {
                Vector3 root = player.Position;
                float hd = player.Heading;
                double rad = hd * Math.PI / 180.0;
                return new Vector3(
                    root.X - (float)(1.6 * Math.Cos(rad)),
                    root.Y - (float)(1.6 * Math.Sin(rad)),
                    root.Z
                );
            }
            catch { return player.Position; }
        }

        /// <summary>
        /// Clearing first makes the new walk replace any running task; -1 gives it no timeout and
        /// 0.5 m is the stopping range.
        /// </summary>
        private static void WalkCopTo(Ped cop, Vector3 dest, float speed)
        {
            try { cop.Task.ClearAll(); } catch { }
            try
            {
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    cop.Handle, dest.X, dest.Y, dest.Z,
                    speed, -1, 0.5f, 0, 0.0f);
            }
            catch { }
        }

        // One-shot ticket attribution. Tries to autodeduct from player wallet; on failure
        // adds the equivalent amount as an unpaid-ticket warrant.
        private static void SettleTicketIfAny()
        {
            // Called only on entering the verdict phase; charges the wallet when it covers the
            // fine, otherwise turns the fine into a warrant.
            try
            {
                if (_active == null || _active.TicketSettled) return;
                if (_active.TicketAmountUsd <= 0)
                {
                    // A zero fine still marks the stop settled, so nothing is charged later.
                    _active.TicketSettled = true;
                    return;
                }
                // Marked before any money moves, so a failure below can never lead to a second
                // charge.
                _active.TicketSettled = true;

                int wallet = 0;
                try { wallet = Game.Player.Money; } catch { }
                // Example: a 450 fine with 300 in the wallet deducts nothing and files a 450
                // unpaid-ticket warrant on the stop's plate.
                if (wallet >= _active.TicketAmountUsd)
                {
                    try { Game.Player.Money = wallet - _active.TicketAmountUsd; } catch { }
                    try { UI.Notify("~r~Ticket issued:~s~ $" + _active.TicketAmountUsd + " deducted."); } catch { }
                }
                else
                {
                    try { OtbWarrantSystem.AddWarrant("Unpaid ticket (" + _active.ReasonPretty + ")",
                                                       _active.TicketAmountUsd, _active.Plate, false, false); }
                    catch { }
                }
            }
            catch { }
        }

        // ── Outcome logic (feeds the cop's verdict line) ───────────────────────

        private static void ComputeOutcome()
        {
            // OutcomeComputed is set even when no card exists; the early return then leaves no
            // verdict line and no fine.
            if (_active == null) return;
            _active.OutcomeComputed = true;
            var card = _active.CardSnapshot;
            if (card == null) return;

            // One generator serves every random amount and branch choice below.
            Random rng = new Random();

            // Player's character driving — resolve once for the per-vehicle registry checks.
            Vehicle playerVeh = null;
            // A player on foot leaves playerVeh null, which skips every per-vehicle branch.
            try { playerVeh = Game.Player.Character?.CurrentVehicle; } catch { }

            // Active warrants — solid arrest signal. One-line callout.
            if (card.ActiveWarrants.Count > 0)
            {
                // A warrant arrest still carries the card's outstanding fines as the ticket, which
                // SettleTicketIfAny tries to charge at the window.
                _active.ArrestRequired = true;
                _active.TicketAmountUsd = card.OutstandingFinesUsd;
                // The count was checked just above, so head is always the first warrant.
                string head = card.ActiveWarrants.Count > 0 ? card.ActiveWarrants[0] : "a warrant";
                _active.OutcomeLine = card.FirstName + ", dispatch came back with " +
                                      card.ActiveWarrants.Count + " active warrant" +
                                      (card.ActiveWarrants.Count > 1 ? "s" : "") +
                                      " in your name. Top of the list: " + head +
                                      ". Step out the vehicle, hands where I can see em.";
                return;
            }

            // Vehicle is on the stolen list — arrest, don't ticket. (After warrants so an
            // active warrant still dominates.)
            bool vehStolen = false;
            // Reached only with no warrants, so a warrant outcome always wins over a stolen
            // vehicle.
            if (playerVeh != null)
                try { vehStolen = OtbVehicleRegistry.IsStolen(playerVeh); } catch { }
            if (vehStolen)
            {
                _active.ArrestRequired = true;
                // A zero fine makes SettleTicketIfAny charge nothing.
                _active.TicketAmountUsd = 0; // the charge is a felony, not a fine
                string owner = "";
                if (playerVeh != null)
                    try { owner = OtbVehicleRegistry.GetRegisteredOwnerName(playerVeh); } catch { }
                _active.OutcomeLine = "Yeah, this " + (card.VehicleMake ?? "vehicle") +
                                      " came back STOLEN" +
                                      (string.IsNullOrEmpty(owner) ? "" : ", reported by the registered owner " + owner) +
                                      ". " + card.FirstName + ", step out the car. Hands on the hood.";
                return;
            }

            // Per-vehicle registration + insurance records drive the verdict; the flavour
            // lines below only apply when those records are in order.
            OtbVehicleRegistry.RegInfo reg = playerVeh != null ? OtbVehicleRegistry.GetInfo(playerVeh) : null;
            // Ownership gates the expired-registration and no-insurance branches and picks the
            // not-yours branch.
            bool ownedByPlayer = false;
            if (playerVeh != null) try { ownedByPlayer = OtbVehicleRegistry.IsRegisteredToPlayer(playerVeh); } catch { }

            // 1. Fake plate / fraudulent tag — tested before the expired-tag check so it
            //    fires even when that is also bad.
            if (reg != null && reg.FakeTag)
            {
                // Next(850) gives 0–849, so the fraudulent-tag fine is 900–1749.
                int amt = 900 + rng.Next(850);
                _active.TicketAmountUsd = amt;
                _active.OutcomeLine = card.FirstName + ", this plate is not giving me a real DMV return. " +
                                      "That's a fake tag problem, and I'm writing it up as fraudulent registration: $" +
                                      amt + ". If this tag hits again, this car's getting seized.";
            }
            // 1b. VIN scrubbed — flagged one time in four.
            else if (reg != null && reg.VinScrubbed && rng.Next(4) == 0)
            {
                // A scrubbed VIN is cited only when Next(4) returns 0, one time in four; the fine
                // is 1500–2699.
                int amt = 1500 + rng.Next(1200);
                _active.TicketAmountUsd = amt;
                _active.OutcomeLine = card.FirstName + ", paperwork looks clean at first glance, but the VIN return is weird. " +
                                      "I'm citing you for altered vehicle identification pending review: $" + amt + ".";
            }
            // 2. Expired registration on the player's own vehicle.
            else if (ownedByPlayer && reg != null && !OtbVehicleRegistry.IsRegistrationCurrent(reg))
            {
                // Expired registration costs 180–499.
                int amt = 180 + rng.Next(320);
                _active.TicketAmountUsd = amt;
                _active.OutcomeLine = card.FirstName + ", MDT says the tags on this " +
                                      (card.VehicleMake ?? "vehicle") + " are expired. " +
                                      "Registration proof shows: " + OtbVehicleRegistry.RegistrationLabel(reg) + ". " +
                                      "Citation is $" + amt + ". Get it renewed.";
            }
            // 3. No insurance on a vehicle you own.
            else if (ownedByPlayer && playerVeh != null && !OtbVehicleRegistry.HasCoveredPolicy(playerVeh))
            {
                // The no-insurance fine is 500–999.
                int amt = 500 + rng.Next(500);
                _active.TicketAmountUsd = amt;
                _active.OutcomeLine = card.FirstName + ", registration is yours, but your insurance proof is no good. " +
                                      "MDT shows: " + OtbVehicleRegistry.InsuranceLabel(reg) + ". " +
                                      "No-insurance citation is $" + amt + ".";
            }
            // 4. Vehicle is not registered to the player.
            else if (!ownedByPlayer && playerVeh != null)
            {
                // The owner name stays empty if the registry lookup fails.
                string owner = "";
                try { owner = OtbVehicleRegistry.GetRegisteredOwnerName(playerVeh); } catch { }
                // The ownership citation is 200–599.
                int amt = 200 + rng.Next(400);
                _active.TicketAmountUsd = amt;
                _active.OutcomeLine = "So " + card.FirstName + ", this " + (card.VehicleMake ?? "vehicle") +
                                      " is registered to a " + owner + ". " +
                                      "You wanna tell me how you got it? " +
                                      "I'm gonna write you a citation for failure to produce proof of ownership: $" + amt +
                                      ". Get the title situation handled before I catch you in it again.";
            }
            // 5. Flavour branches by stop reason.
            else if (_active.StopReason == "flashy_car")
            {
                // Blank MDT hit so the vehicle gets cleared — no ticket.
                string[] opts = new[]
                {
                    "Record's clean " + card.FirstName + ", warning for the equipment violation. Drive careful out here.",
                    "Everything checks out " + card.FirstName + ". You sure this is your car though? Have a good one.",
                    card.FirstName + ", you're free to go. But somebody driving a car like this in a neighborhood like this — we gonna keep an eye on you."
                };
                // The flashy-car stop never fines; one of three lines is picked with equal odds.
                _active.TicketAmountUsd = 0;
                _active.OutcomeLine = opts[rng.Next(opts.Length)];
            }
            else
            {
                // Tiers by clocked speed: 115 or more gives 1500, 100–114 gives 1000, 90–99 gives
                // 750, 80–89 gives 450, and anything lower gives 250; for example 95 mph costs
                // 750.
                int clockedMph = ParseClockedSpeed(_active.StopReason);
                if (clockedMph > 0)
                {
                    int amt = clockedMph >= 115 ? 1500 :
                              clockedMph >= 100 ? 1000 :
                              clockedMph >= 90  ? 750 :
                              clockedMph >= 80  ? 450 :
                              250;
                    _active.TicketAmountUsd = amt;
                    _active.OutcomeLine = card.FirstName + ", I clocked you at " + clockedMph +
                                          " miles an hour. That's not a mystery stop, that's my radar. Citation is $" + amt +
                                          ". Slow it down before this turns into reckless driving.";
                }
                else if (_active.StopReason == "collision")
                {
                    // The collision fine is 350–799.
                    int amt = 350 + rng.Next(450);
                    _active.TicketAmountUsd = amt;
                    _active.OutcomeLine = card.FirstName + ", I watched that collision and I'm putting it on the report. Citation is $" + amt +
                                          ". You can argue the details, but you still need to exchange info and drive off clean.";
                }
                else if (_active.StopReason == "running_red")
                {
                    // The red-light fine is 275–574.
                    int amt = 275 + rng.Next(300);
                    _active.TicketAmountUsd = amt;
                    _active.OutcomeLine = card.FirstName + ", I saw you roll off that red light. Citation is $" + amt +
                                          ". You can argue it, but from my view you left before traffic cleared you.";
                }
                else if (card.Priors != "NONE ON FILE")
                {
                    // Any priors text other than the exact "NONE ON FILE" counts as a history; the
                    // fine is 300–799.
                    int amt = 300 + rng.Next(500);
                    _active.TicketAmountUsd = amt;
                    _active.OutcomeLine = card.FirstName + ", I see your history. Writing you up: $" + amt +
                                          ". Pay it within 30 days or it becomes a warrant.";
                }
                else if (rng.Next(3) == 0)
                {
                    // A clean driver is still cited one time in three, for 150–399; otherwise a
                    // warning follows.
                    int amt = 150 + rng.Next(250);
                    _active.TicketAmountUsd = amt;
                    _active.OutcomeLine = "You're clean " + card.FirstName + ", but still gotta cite you for the violation. " +
                                          "$" + amt + " fine. Drive safer.";
                }
                else
                {
                    // The warning sets no fine, so settlement only marks the stop settled.
                    _active.TicketAmountUsd = 0;
                    _active.OutcomeLine = "You check out " + card.FirstName + ". Warning today. Drive safe.";
                }
            }
        }

        // ── Cleanup hook ────────────────────────────────────────────────────────
        public static void EndStop(int copHandleHint = 0)
        {
            // Called with no hint, or a hint of 0, this ends whatever stop is active.
            try
            {
                if (_active == null) return;
                // With a hint, only the stop belonging to that cop is ended. Just clear state.
                if (copHandleHint != 0 && copHandleHint != _active.CopPedHandle) return;
                // The phase at the time of ending is logged before the state is dropped.
                try { OtbCrashTrail.Log("TrafficStopFlow.end", "phase=" + _active.CurrentPhase); } catch { }
                _active = null;
            }
            catch { _active = null; }
        }

        /// <summary>
        /// A cheap check with no entity lookup, so a dead or despawned officer still counts as
        /// active until the stop is cleared.
        /// </summary>
        public static bool IsActiveForCop(int pedHandle)
        {
            return _active != null && _active.CopPedHandle == pedHandle;
        }

        // ── LLM context injection ──
        // Two-part: state-description addon + the IdCard context if a card has been built.
        public static string BuildForcedContext(Ped target)
        {
            // Returns "" unless the target is the active stop's officer, so callers can append the
            // result to any ped's context unconditionally.
            try
            {
                if (_active == null) return "";
                if (target == null || !target.Exists()) return "";
                // Only the officer of this stop gets the traffic-stop rules.
                if (target.Handle != _active.CopPedHandle) return "";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("=== TRAFFIC STOP HARD RULES — THIS IS A TRAFFIC STOP ===");
                sb.AppendLine("You pulled this driver over for: " + _active.ReasonPretty + ".");
                sb.AppendLine("Exact basis if the player asks why: " + ChallengeBasis(_active.StopReason) + ".");
                sb.AppendLine("DO NOT change the reason. DO NOT bring up unrelated topics.");
                sb.AppendLine("If the player asks 'fit the description for what?' or 'why did you stop me?', answer with the exact basis above. Never say you were joking, playing, guessing, or making it up.");
                sb.AppendLine("Only claim a suspect description if this context explicitly says there is a suspect-description field interview. Otherwise this is a traffic / registration / permit stop.");
                sb.AppendLine("You are an actual law-enforcement officer conducting a vehicle stop. Do NOT use loitering, trespassing, private security, or gang-contact language.");
                sb.AppendLine("Stay on license, registration, plate status, the observed violation, officer safety, and the citation/warning/arrest decision.");

                // Stage-specific guidance.
                switch (_active.CurrentPhase)
                {
                    // Each phase gets one stage line that keeps the model's speech in step with
                    // what EnterPhase and OnTick are doing to the officer's body.
                    case Phase.AtWindow_RequestingId:
                        sb.AppendLine("STAGE: WAITING FOR ID. Ask for license and registration. Don't give a verdict — you don't know who they are yet.");
                        break;
                    case Phase.HandoverDone_WalkBack:
                        sb.AppendLine("STAGE: WALKING BACK TO CRUISER. The player just handed you their license. Say a brief 'hang tight, gonna run this' line and physically walk away. The system is moving your body — don't say anything substantive yet.");
                        break;
                    case Phase.InCruiser_RunningId:
                        sb.AppendLine("STAGE: SITTING IN CRUISER RUNNING DISPATCH. Don't speak yet. The system will speak the verdict automatically when you walk back to the driver window.");
                        break;
                    case Phase.WalkBack_WithVerdict:
                        sb.AppendLine("STAGE: WALKING BACK TO PLAYER. You have the verdict. Don't speak it yet — wait until you're at the window.");
                        break;
                    case Phase.AtWindow_Verdict:
                        sb.AppendLine("STAGE: VERDICT GIVEN. You already delivered the outcome. Only respond if the player talks back. Short replies. Wind down with 'have a good night' / 'drive safe' / similar.");
                        // The first name is added only once a card exists.
                        if (_active.CardSnapshot != null)
                            sb.AppendLine("Call them by name: " + _active.CardSnapshot.FirstName + ".");
                        break;
                    case Phase.Departing:
                        sb.AppendLine("STAGE: WALKING BACK TO YOUR CRUISER. The stop is over. Only speak if the player calls after you, and keep it short.");
                        break;
                }

                // Append the card context once the ID has been handed over.
                if (_active.IdHandedOver && _active.CardSnapshot != null)
                {
                    // Card details are added only after handover, so the model cannot name the
                    // driver while still waiting for ID.
                    sb.Append(OtbPlayerIdentity.BuildLlmIdContext(_active.CardSnapshot));
                }

                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Unlike PrettyReason this trims the tag first; for example "warrant: Armed robbery" gives
        /// "license-plate / MDT warrant flag: Armed robbery", and any unknown tag is returned as
        /// given.
        /// </summary>
        private static string ChallengeBasis(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw)) return "routine vehicle stop; license, registration, and insurance check";
                string v = raw.Trim();
                if (v.StartsWith("speeding:", StringComparison.OrdinalIgnoreCase))
                {
                    int mph = ParseClockedSpeed(v);
                    return mph > 0 ? "radar / visual speed estimate clocked at " + mph + " miles per hour" : "observed speeding";
                }
                if (v.StartsWith("warrant:", StringComparison.OrdinalIgnoreCase))
                    return "license-plate / MDT warrant flag: " + v.Substring(8).Trim();
                switch ((v ?? "").ToLowerInvariant())
                {
                    case "running_red": return "the officer personally observed the vehicle enter the intersection against the red light";
                    case "collision": return "the officer observed or responded to the collision involving this vehicle";
                    case "gun_permit": return "weapons-permit / firearm-safety check based on a firearm report or visible firearm concern";
                    case "flashy_car": return "vehicle registration and insurance check; no confirmed suspect-description ID yet";
                    case "reckless": return "observed reckless driving pattern";
                    case "speeding": return "observed speeding";
                    default: return v;
                }
            }
            catch { return "the observed stop basis"; }
        }
    }
}
