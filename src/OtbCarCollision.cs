/*
 * Detects when the player's car hits a vehicle driven by a non-player ped and runs the roadside
 * dispute that follows, one incident at a time. OnTick does one of two things. With no active
 * Incident it scans for a new crash by comparing per-tick samples of the player vehicle's health
 * and speed with damage records of nearby vehicles. Otherwise it advances the single Incident held
 * in _active. An incident goes from the driver walking over, to a cash demand the player can pay
 * with E or talk through with N, and then to a settlement, a hit-and-run warrant, a police call or
 * a fight; the public On* handlers let the live dialog push it along. Endings go through Resolve
 * or the investigation hand-off, which clear _active and stamp _lastIncidentAtMs so detection
 * pauses for the debounce window.
 */
using System;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using System.Windows.Forms;

namespace RaldaLia
{
    internal static class OtbCarCollision
    {
        /// <summary>
        /// IsActive treats Resolved and Fled as finished, while CallingCops and Combat still count
        /// as a running incident.
        /// </summary>
        public enum State { Idle, Approaching, DemandingPayment, InNegotiation, CallingCops, Resolved, Fled, Combat }

        /// <summary>
        /// Record of one crash. Entities are kept as integer handles and looked up again through
        /// GetDriver when needed, so a despawned driver shows up as an invalid ped rather than as a
        /// stale object reference.
        /// </summary>
        public sealed class Incident
        {
            public int PlayerVehicleHandle;
            public int OtherVehicleHandle;
            public int OtherDriverHandle;
            public string OtherArchetype = "civilian";
            public string Faction = "";
            public int DamagesOwed;
            /// <summary>
            /// First estimate, set once in StartIncident. OnAcceptOffer measures its minimum
            /// against this value, while DamagesOwed can be raised or lowered during the dispute.
            /// </summary>
            public int OriginalDamages;
            public string VehicleLabel = "vehicle";
            public string Plate = "";
            public string PlayerVehLabel = "vehicle";
            /// <summary>
            /// Stays -1 when the colour lookup throws, and NoteFled then leaves the colour word out
            /// of the warrant description.
            /// </summary>
            public int PlayerVehColor = -1;
            public bool PlayerAtFault = true;
            public bool CopsBeingCalled = false;
            public bool FledWarrantIssued = false;
            public bool PromptedDemand = false;
            public bool LiveDialogOpened = false;
            /// <summary>
            /// Number of deny_fault turns so far; from the second one on, OnDenyFault arms the
            /// police timer for every archetype.
            /// </summary>
            public int DenialTurns = 0;
            public int StartedAtMs;
            /// <summary>
            /// Tick time of the last subtitle prompt. ShowPrompt won't repeat within 1.5 s of it,
            /// and 0 lets the next prompt show at once.
            /// </summary>
            public int LastPromptAtMs;
            public int LastApproachAtMs;
            /// <summary>
            /// Tick time at which TickActive starts the police phone call once CopsBeingCalled is
            /// set; 0 means the timer is not armed.
            /// </summary>
            public int CopsCallAtMs;
            public bool PhoneCallStarted = false;
            /// <summary>
            /// Set 6.5 s after the visible phone call begins; reaching it hands the crash to the
            /// investigation or files a warrant.
            /// </summary>
            public int PoliceDispatchAtMs = 0;
            public string PoliceCallReason = "";
            /// <summary>
            /// Handle of the phone prop attached to the driver, or 0 when there is none, so
            /// CleanupPhoneProp can find and delete it.
            /// </summary>
            public int PhonePropHandle = 0;
            /// <summary>
            /// Player vehicle position at detection time; the flee check in TickActive measures the
            /// player's distance from this point.
            /// </summary>
            public Vector3 ImpactPos;
            public float ImpactSpeedMps;
            public State State = State.Approaching;
        }

        /// <summary>
        /// Hard cap on one incident: after 90 s TickActive starts the police call whatever the
        /// state, and OpenNegotiation pins the driver in place for the same span.
        /// </summary>
        private const int SESSION_TIMEOUT_MS = 90000;
        /// <summary>
        /// After an incident ends, or after a police crash is handled, DetectIncident keeps
        /// sampling but does not look for a new crash for 30 s.
        /// </summary>
        private const int DEBOUNCE_MS = 30000;
        private const int MIN_SPEED_MPS_DEFAULT = 6;
        private const int MIN_HEALTH_DROP_DEFAULT = 24;
        private const int DETECT_RADIUS_M_DEFAULT = 16;

        /// <summary>
        /// The single live incident; null means detection runs on each tick. A second crash during
        /// a dispute is not tracked.
        /// </summary>
        private static Incident _active;
        private static int _lastIncidentAtMs;
        /// <summary>
        /// Baseline from the previous tick's sample. The health drop is only measured when this
        /// handle matches the current vehicle, so switching cars can't produce a false drop.
        /// </summary>
        private static int _lastPlayerVehHandle;
        private static int _lastPlayerVehHealth;
        private static float _lastPlayerVehSpeed;
        private static Vector3 _lastPlayerVehPos;
        /// <summary>
        /// Whether E or N was down on the previous tick. A key acts only on the tick it goes down,
        /// so holding it fires one payment or negotiation rather than one per tick.
        /// </summary>
        private static bool _promptKeyHeld;
        private const int BONE_TAG_PH_R_HAND = 28422;
        public static bool Enabled = true;
        private static int _minSpeedMps = MIN_SPEED_MPS_DEFAULT;
        private static int _minHealthDrop = MIN_HEALTH_DROP_DEFAULT;
        private static int _detectRadiusM = DETECT_RADIUS_M_DEFAULT;

        /// <summary>
        /// Reads tuning from the LIVE_DIALOG section and clamps each value: the minimum speed to
        /// 3..25 m/s, so 40 becomes 25 and 1 becomes 3; the health drop to 5..200; the search
        /// radius to 8..30 m. Each read has its own try, so a bad key keeps the default for that
        /// value only. A null ini leaves every default in place.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("LIVE_DIALOG", "CAR_COLLISION_ENABLED", true); } catch { }
            try { _minSpeedMps = Math.Max(3, Math.Min(25, ini.GetValue<int>("LIVE_DIALOG", "CAR_COLLISION_MIN_SPEED_MPS", MIN_SPEED_MPS_DEFAULT))); } catch { }
            try { _minHealthDrop = Math.Max(5, Math.Min(200, ini.GetValue<int>("LIVE_DIALOG", "CAR_COLLISION_MIN_HEALTH_DROP", MIN_HEALTH_DROP_DEFAULT))); } catch { }
            try { _detectRadiusM = Math.Max(8, Math.Min(30, ini.GetValue<int>("LIVE_DIALOG", "CAR_COLLISION_DETECT_RADIUS_M", DETECT_RADIUS_M_DEFAULT))); } catch { }
        }

        public static bool IsActive()
        {
            // Resolve sets _active to null, so the state checks matter only if Fled or Resolved is
            // set while the record is still held, as NoteFled does before it resolves.
            return _active != null
                && _active.State != State.Resolved
                && _active.State != State.Fled;
        }

        /// <summary>
        /// True only when the target is the active driver, matched by handle. The dialog handlers
        /// use this check to ignore every other ped. Any exception, such as a ped that went invalid
        /// mid-check, yields false.
        /// </summary>
        public static bool IsActiveFor(Ped target)
        {
            try
            {
                return IsActive()
                    && target != null
                    && target.Exists()
                    && target.Handle == _active.OtherDriverHandle;
            }
            catch { return false; }
        }

        public static void OnTick()
        {
            // When the feature is disabled, both detection and the active incident are frozen
            // rather than cleaned up.
            if (!Enabled) return;
            try
            {
                // While an incident is running, detection is skipped entirely, so the vehicle
                // sample is not refreshed until the incident clears.
                if (_active != null)
                {
                    TickActive();
                    return;
                }

                DetectIncident();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and dropped so that one bad tick cannot stop later ticks.
                try { OtbCrashTrail.Log("CarCollision.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Pays the full current DamagesOwed. Returns false when there is no incident or SettleFor
        /// finds too little cash; in that case the incident stays open and the player can try
        /// again.
        /// </summary>
        public static bool TryPayDamages()
        {
            try
            {
                if (_active == null) return false;
                return SettleFor(_active.DamagesOwed, "paid_cash");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.pay.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Switches the dispute to free conversation. The driver is pinned to wait for the session
        /// timeout and a hands-free dialog is attempted. If that fails, the state goes back to
        /// DemandingPayment and false is returned, so the E and N prompt loop in TickActive carries
        /// on.
        /// </summary>
        public static bool OpenNegotiation()
        {
            try
            {
                if (_active == null) return false;
                var ped = GetDriver(_active);
                if (!IsValidPed(ped)) return false;
                _active.State = State.InNegotiation;
                // Pushing the prompt timestamp forward holds back ShowPrompt's next subtitle for
                // 1.5 s.
                _active.LastPromptAtMs = Environment.TickCount;
                try { OtbActionCommitment.CommitWaitHere(ped, SESSION_TIMEOUT_MS); } catch { }

                bool started = false;
                try { started = PremiumLiveDialog.TryStartHandsfreeWithPed(ped); } catch { }
                if (!started)
                {
                    _active.State = State.DemandingPayment;
                    try { UI.Notify("~o~Collision talk failed.~s~ Press E to pay or drive off."); } catch { }
                    return false;
                }

                // The opening line restates the current demand in the archetype's wording, so the
                // conversation starts from the same figure the prompt showed.
                var demand = DemandLine(_active);
                _active.LiveDialogOpened = true;
                try { PremiumLiveDialog.PublicSpeakAsPed(ped, demand); } catch { }
                try { UI.ShowSubtitle("~y~Talk it out:~s~ " + demand, 3500); } catch { }
                try { OtbCrashTrail.Log("CarCollision.negotiate", "driver=" + _active.OtherDriverHandle + " owed=$" + _active.DamagesOwed); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.negotiate.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Handles the player leaving the scene. FledWarrantIssued makes it run only once per
        /// incident. The fine is the amount owed plus half, with a floor of $500: $800 owed gives
        /// $1200, and $200 owed gives 300, raised to 500.
        /// </summary>
        public static void NoteFled()
        {
            try
            {
                if (_active == null) return;
                if (_active.FledWarrantIssued) return;
                _active.FledWarrantIssued = true;
                _active.State = State.Fled;

                int fine = Math.Max(500, _active.DamagesOwed + (_active.DamagesOwed / 2));
                string plate = _active.Plate ?? "";
                // The colour word is added only when GET_VEHICLE_COLOURS produced a value, giving
                // a description such as colour, model label, plate in brackets, then the struck
                // vehicle.
                string colorLead = _active.PlayerVehColor >= 0 ? (OtbWarrantSystem.ColorWord(_active.PlayerVehColor) + " ") : "";
                string desc = "Hit-and-run, " + colorLead + (_active.PlayerVehLabel ?? "vehicle")
                    + (string.IsNullOrEmpty(plate) ? "" : " [" + plate + "]")
                    + ", struck a " + _active.VehicleLabel;
                try { OtbWarrantSystem.AddWarrant(desc, fine, plate, false, false); } catch { }

                var ped = GetDriver(_active);
                // Memory, reputation and mood updates need a live driver; the warrant and faction
                // grudge below are recorded even if the driver is gone.
                if (IsValidPed(ped))
                {
                    try { OtbCore.NoteKeyEvent(ped, "Player hit my " + _active.VehicleLabel + " and fled. Damages owed $" + _active.DamagesOwed + "."); } catch { }
                    try { OtbCore.AdjustPersonalRep(ped, -12); } catch { }
                    try { OtbCore.BumpMood(ped, 25, 0, -10, 0, 0); } catch { }
                }

                if (!string.IsNullOrEmpty(_active.Faction))
                {
                    try { OtbFactionGrudges.NoteOffense(_active.Faction, "Player hit-and-ran one of ours.", 20); } catch { }
                }

                try { UI.Notify("~r~Hit-and-run warrant issued.~s~ $" + fine + " added to Money Owed."); } catch { }
                try { OtbCrashTrail.Log("CarCollision.fled", "fine=$" + fine + " plate=" + plate + " faction=" + _active.Faction); } catch { }
                // Resolve releases the driver and clears _active; the state was already set to
                // Fled above so IsActive reads false in between.
                Resolve("fled");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.fled.ex", ex.Message); } catch { }
                // Even when building the warrant throws, the incident is resolved so it cannot
                // stay stuck in the flee path.
                Resolve("fled_exception");
            }
        }

        /// <summary>
        /// Builds the block of incident facts and allowed actions that is added to the driver's
        /// live-dialog context. It returns an empty string unless the feature is on and the target
        /// is this incident's driver, so other conversations get no collision text.
        /// </summary>
        public static string BuildContextSection(Ped target)
        {
            try
            {
                if (!Enabled) return "";
                if (_active == null) return "";
                if (!IsActiveFor(target)) return "";

                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== VEHICLE COLLISION INCIDENT (ACTIVE) ===");
                sb.AppendLine("The player just crashed into your " + _active.VehicleLabel + ".");
                sb.AppendLine("CRITICAL MEMORY RULE: THIS crash is the only crash that has ever happened between you and this player UNLESS your YOUR MEMORY section above explicitly lists an earlier crash with them.");
                sb.AppendLine("Never say things like 'again', 'last time', 'you did this before', or claim any past accident with the player unless your own memory section explicitly contains one. Rumors about other crashes in the city are NOT your personal history.");
                sb.AppendLine("You got out because you want the damage handled now. This is a full live argument, not a menu.");
                sb.AppendLine("You can blame them, listen to their excuse, call out their driving, accept an apology, demand money, lower your price, threaten cops, or back off if the conversation turns that way.");
                sb.AppendLine("Archetype: " + _active.OtherArchetype + (string.IsNullOrEmpty(_active.Faction) ? "" : " / faction: " + _active.Faction) + ".");
                sb.AppendLine("Damages you are demanding: $" + _active.DamagesOwed + " (original estimate $" + _active.OriginalDamages + ").");
                // 2.236936 converts metres per second to miles per hour: an impact at 10 m/s is
                // reported as about 22 mph.
                sb.AppendLine("Impact speed: about " + Math.Round(_active.ImpactSpeedMps * 2.236936f, 0) + " mph.");

                // Once the police timer is armed, the driver is told to act as if already
                // threatening a call.
                if (_active.CopsBeingCalled)
                    sb.AppendLine("You are already threatening to call cops unless this gets resolved quickly.");

                sb.AppendLine();
                sb.AppendLine("VALID COLLISION ACTIONS:");
                sb.AppendLine("- pay_damages: player agrees to pay. Put the final dollar amount in agreed_price, price, or tip_amount.");
                sb.AppendLine("- accept_offer: player offers less than your demand. Use only if the offer is believable; put amount in agreed_price/price/tip_amount.");
                sb.AppendLine("- deny_fault: player refuses blame, blames you back, or argues. Keep the argument going unless they fully leave; you may lower/raise pressure or start calling cops.");
                sb.AppendLine("- threaten_collision: player threatens or disrespects you hard. Civilians may call cops or back off; gang peds may escalate to combat.");
                sb.AppendLine("- walk_away: use if YOU are backing off without payment, e.g. the player convincingly blames you, apologizes well, scares you, or the damage is not worth it.");
                sb.AppendLine("IMPORTANT: Most turns should be talk_only unless the player clearly commits to paying, offers a specific amount, refuses hard, threatens, or you decide to leave/call cops.");
                sb.AppendLine("Do not talk like a menu. Talk like the real driver whose car just got hit.");
                sb.AppendLine();
                return sb.ToString();
            }
            catch { return ""; }
        }

        public static void OnPayDamages(Ped target, int amount)
        {
            try
            {
                if (!IsActiveFor(target)) return;
                if (amount <= 0) amount = _active.DamagesOwed;
                SettleFor(amount, "llm_pay");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.llmPay.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Dialog-driven counter-offer. The floor depends on archetype: gang 80%, elderly 75% and
        /// others 60% of the original estimate, but never below $100. For example, a civilian with
        /// $1000 original damages won't take less than $600. An offer of $500 is then refused, the
        /// demand becomes at least $600, and a 25 s police timer is armed. An offer at or above the
        /// floor is settled in cash.
        /// </summary>
        public static void OnAcceptOffer(Ped target, int amount)
        {
            try
            {
                if (!IsActiveFor(target)) return;
                if (amount <= 0) amount = _active.DamagesOwed;
                int pct = _active.OtherArchetype == "gang" ? 80
                       : _active.OtherArchetype == "elderly" ? 75
                       : 60;
                int minAccept = Math.Max(100, _active.OriginalDamages * pct / 100);
                if (amount < minAccept)
                {
                    // Max keeps the demand from dropping when it is already above the floor.
                    _active.DamagesOwed = Math.Max(_active.DamagesOwed, minAccept);
                    try { PremiumLiveDialog.PublicSpeakAsPed(target, "Nah. Minimum is $" + minAccept + " or this gets ugly."); } catch { }
                    try { UI.ShowSubtitle("~y~Collision offer rejected.~s~ Minimum $" + minAccept + ".", 2500); } catch { }
                    // ArmCopsTimer keeps whichever call time is sooner, so a rejection never
                    // delays a call that is already due.
                    ArmCopsTimer(25000);
                    return;
                }
                SettleFor(amount, "llm_offer");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.offer.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Records a refusal of blame and keeps the argument going. A civilian or gang driver arms
        /// a 35 s police timer from the second denial on; business and elderly drivers arm an 18 s
        /// timer on the first denial.
        /// </summary>
        public static void OnDenyFault(Ped target, string reasoning)
        {
            try
            {
                if (!IsActiveFor(target)) return;
                _active.State = State.InNegotiation;
                _active.DenialTurns++;
                // Because ArmCopsTimerFor keeps the sooner time, a business driver armed for 35 s
                // at the start moves to 18 s after a denial if that comes earlier.
                if (_active.DenialTurns >= 2 || _active.OtherArchetype == "business" || _active.OtherArchetype == "elderly")
                    ArmCopsTimer((_active.OtherArchetype == "business" || _active.OtherArchetype == "elderly") ? 18000 : 35000);
                try { OtbCore.NoteKeyEvent(target, "Player denied fault after hitting my " + _active.VehicleLabel + "."); } catch { }
                try { OtbCore.BumpMood(target, 8, 0, -3, 0, 0); } catch { }
                try { UI.Notify(_active.CopsBeingCalled ? "~o~Collision dispute:~s~ driver is calling cops soon." : "~o~Collision dispute:~s~ argument continues."); } catch { }
                try { OtbCrashTrail.Log("CarCollision.deny", reasoning ?? ""); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.deny.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// A gang driver answers a threat with combat, which also ends the incident. Any other
        /// driver cuts the demand to 75% with a $300 floor and arms a 12 s police timer: $1000
        /// becomes $750, and $350 becomes 262, raised to 300.
        /// </summary>
        public static void OnThreaten(Ped target)
        {
            try
            {
                if (!IsActiveFor(target)) return;
                if (_active.OtherArchetype == "gang")
                {
                    StartCombat(target, "threatened_gang");
                    return;
                }

                _active.DamagesOwed = Math.Max(300, _active.DamagesOwed * 75 / 100);
                ArmCopsTimer(12000);
                try { OtbCore.NoteKeyEvent(target, "Player threatened me during a crash dispute."); } catch { }
                try { OtbCore.BumpMood(target, 8, 12, -8, 0, 0); } catch { }
                try { PremiumLiveDialog.PublicSpeakAsPed(target, "Back up. I'm calling this in."); } catch { }
                try { UI.Notify("~r~Threat escalated.~s~ Cops may be called."); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.threat.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// The driver gives up without payment; this is the only dialog ending that takes no money
        /// and files no report.
        /// </summary>
        public static void OnWalkAway(Ped target)
        {
            try
            {
                if (!IsActiveFor(target)) return;
                try { OtbCore.NoteKeyEvent(target, "Crash dispute ended without payment after talking it out."); } catch { }
                try { OtbCore.BumpMood(target, -8, 0, 1, 0, 0); } catch { }
                try { UI.Notify("~g~Collision dispute cooled off.~s~ No payment made."); } catch { }
                Resolve("driver_walked_away");
            }
            catch { }
        }

        // ---- detection ----

        private static void DetectIncident()
        {
            // Each tick looks for a crash between the player's vehicle and another vehicle that
            // has a ped driver who is not the player. A candidate needs speed above the threshold
            // on this tick or the last one, and either a damage record between the two vehicles or
            // a large enough health drop. The best-scoring candidate starts an incident. Every
            // path that continues past the validity checks ends by sampling the player vehicle for
            // the next tick's comparison.
            Ped player = null;
            try { player = LSL.player == null ? null : LSL.player.Character; }
            catch { }
            // On foot, or in a dead or missing vehicle, the baseline is wiped so the next vehicle
            // entered doesn't compare against old health.
            if (!IsValidPed(player))
            {
                ResetVehicleSample();
                return;
            }

            if (!player.IsInVehicle())
            {
                ResetVehicleSample();
                return;
            }

            Vehicle pveh = null;
            try { pveh = player.CurrentVehicle; }
            catch { }
            if (!IsValidVehicle(pveh))
            {
                ResetVehicleSample();
                return;
            }

            try
            {
                // When the player is a passenger, the method returns without sampling; the crash
                // belongs to whoever is driving.
                if (pveh.Driver != null
                    && pveh.Driver.Handle != player.Handle)
                    return;
            }
            catch { }

            int now = Environment.TickCount;
            // During the debounce window only the baseline is refreshed, so the first tick after
            // it has a fresh comparison and damage flags cleared of old contacts.
            if (_lastIncidentAtMs != 0 && now - _lastIncidentAtMs < DEBOUNCE_MS)
            {
                SamplePlayerVehicle(pveh);
                return;
            }

            int pvehHealth = SafeHealth(pveh);
            float pvehSpeed = SafeSpeed(pveh);
            Vector3 pvehPos = SafePos(pveh);

            int drop = 0;
            // A health drop counts only against a sample of the same vehicle with health above 0;
            // after a reset the previous health is 0 and the drop stays 0.
            if (_lastPlayerVehHandle == SafeHandle(pveh) && _lastPlayerVehHealth > 0)
                drop = Math.Max(0, _lastPlayerVehHealth - pvehHealth);

            // Both the current and the previous speed must be low to skip, so a crash that stops
            // the car dead on this tick still counts through the previous tick's speed.
            if (pvehSpeed < _minSpeedMps && _lastPlayerVehSpeed < _minSpeedMps)
            {
                SamplePlayerVehicle(pveh);
                return;
            }

            Vehicle best = null;
            Ped bestDriver = null;
            float bestScore = 0f;

            Vehicle[] nearby = null;
            try { nearby = World.GetNearbyVehicles(pvehPos, _detectRadiusM); }
            catch { }
            if (nearby == null || nearby.Length == 0)
            {
                SamplePlayerVehicle(pveh);
                return;
            }

            for (int i = 0; i < nearby.Length; i++)
            {
                var veh = nearby[i];
                if (!IsValidVehicle(veh)) continue;
                int vh = SafeHandle(veh);
                // Handle 0 means the lookup failed, and the player's own vehicle can appear in its
                // own nearby list.
                if (vh == 0 || vh == SafeHandle(pveh)) continue;

                Ped driver = null;
                try { driver = veh.Driver; }
                catch { }
                if (!IsValidPed(driver)) continue;
                try { if (driver.IsPlayer) continue; }
                catch { }

                // The default of 9999 drops the vehicle at the radius check when its position
                // can't be read.
                float dist = 9999f;
                try { dist = SafePos(veh).DistanceTo(pvehPos); }
                catch { }
                if (dist > _detectRadiusM) continue;

                bool wasTouching = false;
                // Damage is checked in both directions because either car can be recorded as the
                // damager. SamplePlayerVehicle clears these records each tick, so only contact
                // since the last sample counts.
                try { wasTouching = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, veh, pveh, true); }
                catch { }
                try { if (!wasTouching) wasTouching = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, pveh, veh, true); }
                catch { }

                // Without a damage record, only a drop of at least the threshold keeps the vehicle
                // in the running.
                if (!wasTouching && drop < _minHealthDrop)
                    continue;

                float otherSpeed = SafeSpeed(veh);
                // Skips a moving other vehicle unless the player is at least 2 m/s faster than it
                // or the drop reaches twice the threshold. With the defaults, the player at 10 m/s
                // against another car at 9 m/s is skipped unless the drop is 48 or more.
                if (otherSpeed >= _minSpeedMps
                    && pvehSpeed < (otherSpeed + 2f)
                    && drop < _minHealthDrop * 2)
                    continue;

                // Score: drop counts double, the higher of the two speeds counts triple, closeness
                // adds up to 20, and a damage record adds 50. For example, a drop of 30, 10 m/s, 4
                // m away and touching scores 60 + 30 + 16 + 50 = 156.
                float score = (drop * 2f)
                    + (Math.Max(pvehSpeed, _lastPlayerVehSpeed) * 3f)
                    + Math.Max(0f, 20f - dist);
                if (wasTouching) score += 50f;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = veh;
                    bestDriver = driver;
                }
            }

            // Impact speed is the higher of this tick's and the last tick's speed, because the
            // crash may already have slowed the car.
            if (best != null && bestDriver != null)
                StartIncident(pveh, best, bestDriver, Math.Max(pvehSpeed, _lastPlayerVehSpeed), drop);

            SamplePlayerVehicle(pveh);
        }

        /// <summary>
        /// Builds the Incident for a detected crash and sets the other driver walking toward the
        /// player. A police driver instead gets no incident: the wanted level is raised to at least
        /// 1 and the debounce starts.
        /// </summary>
        private static void StartIncident(Vehicle pveh, Vehicle other, Ped driver, float impactSpeed, int healthDrop)
        {
            try
            {
                if (!IsValidVehicle(pveh) || !IsValidVehicle(other) || !IsValidPed(driver)) return;

                // Never treat a cop crash like a civilian damage demand;
                // vanilla wanted handles it.
                try
                {
                    if (LsFunctions.IsPolice(driver))
                    {
                        int wl = GTA.Game.Player.WantedLevel;
                        if (wl < 1) GTA.Game.Player.WantedLevel = 1;
                        try { UI.Notify("~r~Police collision.~s~ Stop the vehicle."); } catch { }
                        try { OtbCrashTrail.Log("CarCollision.cop", "vanilla_stop"); } catch { }
                        // Stamping the debounce here stops the same police crash from being
                        // re-detected on every following tick.
                        _lastIncidentAtMs = Environment.TickCount;
                        return;
                    }
                }
                catch { }

                var inc = new Incident();
                inc.PlayerVehicleHandle = SafeHandle(pveh);
                inc.OtherVehicleHandle = SafeHandle(other);
                inc.OtherDriverHandle = SafeHandle(driver);
                inc.ImpactSpeedMps = impactSpeed;
                inc.ImpactPos = SafePos(pveh);
                inc.VehicleLabel = VehicleLabel(other);
                inc.Plate = PlateOf(pveh);
                inc.PlayerVehLabel = VehicleLabel(pveh);
                // Only the first colour output is kept; if the call throws, PlayerVehColor stays
                // -1.
                try
                {
                    var o1 = new OutputArgument();
                    var o2 = new OutputArgument();
                    Function.Call(Hash.GET_VEHICLE_COLOURS, pveh, o1, o2);
                    inc.PlayerVehColor = o1.GetResult<int>();
                }
                catch { }
                inc.OtherArchetype = Classify(driver, other, out string faction);
                inc.Faction = faction ?? "";
                // Damages come from the other vehicle's class, impact speed and archetype;
                // DamagesOwed starts equal to this figure.
                inc.OriginalDamages = CalculateDamages(other, impactSpeed, inc.OtherArchetype);
                inc.DamagesOwed = inc.OriginalDamages;
                inc.StartedAtMs = Environment.TickCount;
                inc.LastPromptAtMs = 0;
                inc.LastApproachAtMs = 0;
                inc.State = State.Approaching;

                // Business and elderly drivers start with a police call already scheduled, at 35 s
                // and 22 s, which the dispute can only bring forward.
                if (inc.OtherArchetype == "business") ArmCopsTimerFor(inc, 35000);
                if (inc.OtherArchetype == "elderly") ArmCopsTimerFor(inc, 22000);
                if (inc.OtherArchetype == "gang")
                {
                    // Classify only returns gang when a faction name was found, so Faction is set
                    // here.
                    try { OtbFactionGrudges.NoteOffense(inc.Faction, "Player crashed into one of ours.", 6); } catch { }
                }

                // From this point OnTick routes into TickActive and detection stops until the
                // incident clears.
                _active = inc;
                _lastIncidentAtMs = inc.StartedAtMs;

                // The driver is kept from despawning and from reacting to world events so the
                // scripted walk and wait tasks stick; Resolve undoes both.
                try { driver.IsPersistent = true; } catch { }
                try { driver.BlockPermanentEvents = true; } catch { }
                try { driver.Task.LeaveVehicle(); } catch { }

                // The 1.6 s delay lets the driver get out first. The closure captures this
                // incident rather than _active, and it stops quietly if the driver or player is
                // gone by then.
                OtbMainThread.ScheduleIn(1600, () =>
                {
                    try
                    {
                        Ped drv = GetDriver(inc);
                        Ped ply = LSL.player == null ? null : LSL.player.Character;
                        if (!IsValidPed(drv) || !IsValidPed(ply)) return;
                        // The approach target is 1.8 m behind the player, opposite their forward
                        // vector.
                        Vector3 approach = SafePos(ply) + SafeForward(ply) * -1.8f;
                        try { drv.Task.FollowNavMeshTo(approach); } catch { }
                        try { OtbActionCommitment.CommitGoToCoord(drv, approach, 45000); } catch { }
                    }
                    catch { }
                });

                string opener = DemandLine(inc);
                try { UI.Notify("~y~Collision incident:~s~ " + opener); } catch { }
                try { OtbLifeDirector.RecordCollision(inc.VehicleLabel, inc.DamagesOwed, inc.OtherArchetype, inc.Faction, inc.ImpactPos); } catch { }
                try { OtbCrashTrail.Log("CarCollision.start", "driver=" + inc.OtherDriverHandle + " arch=" + inc.OtherArchetype + " owed=$" + inc.DamagesOwed + " speed=" + impactSpeed + " drop=" + healthDrop); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.start.ex", ex.Message); } catch { }
                // A half-built incident is dropped so detection can resume.
                _active = null;
            }
        }

        /// <summary>
        /// Drives one active incident per tick. It first checks that the player and driver are
        /// valid and whether the player fled, then checks the police timers and the session
        /// timeout, then handles the approach and finally the E/N prompt. An earlier check that
        /// resolves or escalates returns at once, so later steps never see a cleared _active.
        /// </summary>
        private static void TickActive()
        {
            if (_active == null) return;
            int now = Environment.TickCount;

            Ped driver = GetDriver(_active);
            Ped ply = null;
            try { ply = LSL.player == null ? null : LSL.player.Character; }
            catch { }

            // A dead or missing player or driver ends the incident at once, without a warrant or a
            // police call.
            if (!IsValidPed(ply))
            {
                Resolve("player_invalid");
                return;
            }

            if (!IsValidPed(driver))
            {
                Resolve("driver_invalid");
                return;
            }

            Vector3 pPos = SafePos(ply);
            Vector3 dPos = SafePos(driver);
            float dist = dPos.DistanceTo(pPos);

            // Flight is ignored for the first 5 s so the player can brake to a stop after the
            // impact.
            if (now - _active.StartedAtMs > 5000)
            {
                bool inVeh = false;
                Vehicle curVeh = null;
                try
                {
                    inVeh = ply.IsInVehicle();
                    if (inVeh) curVeh = ply.CurrentVehicle;
                }
                catch { }
                float pSpeed = SafeSpeed(curVeh);
                float pLoc = pPos.DistanceTo(_active.ImpactPos);
                // Fled means driving faster than 8 m/s while more than 28 m from the impact, or
                // being more than 70 m away by any means.
                if ((inVeh && pSpeed > 8f && pLoc > 28f) || pLoc > 70f)
                {
                    NoteFled();
                    return;
                }
            }

            // The phone-call animation starts immediately, but
            // the police dispatch runs after the player had
            // time to see the call happening.
            if (_active.PhoneCallStarted &&
                _active.PoliceDispatchAtMs != 0 &&
                now >= _active.PoliceDispatchAtMs)
            {
                DispatchCopsAndResolve(_active.PoliceCallReason);
                return;
            }

            // A timer that ran out starts the visible phone call; StartVisiblePoliceCall ignores
            // repeats, so later ticks fall through to the dispatch check above.
            if (_active.CopsBeingCalled && _active.CopsCallAtMs != 0 && now >= _active.CopsCallAtMs)
            {
                CallCopsAndResolve("timer");
                return;
            }

            // The timeout also goes through the phone call, so the police path runs on the same
            // 6.5 s delay here as well.
            if (now - _active.StartedAtMs > SESSION_TIMEOUT_MS)
            {
                CallCopsAndResolve("timeout");
                return;
            }

            // Within 8 m the driver stops and makes the demand once; until then the walk order is
            // refreshed every 3.5 s to follow a moving player.
            if (_active.State == State.Approaching)
            {
                if (dist <= 8f)
                {
                    _active.State = State.DemandingPayment;
                    try { OtbActionCommitment.CommitWaitHere(driver, 60000); } catch { }
                    SpeakDemand(driver);
                }
                else if (_active.LastApproachAtMs == 0 || now - _active.LastApproachAtMs > 3500)
                {
                    _active.LastApproachAtMs = now;
                    try
                    {
                        Vector3 approach = pPos + SafeForward(ply) * -1.8f;
                        driver.Task.FollowNavMeshTo(approach);
                        try { OtbActionCommitment.CommitGoToCoord(driver, approach, 45000); } catch { }
                    }
                    catch { }
                }
            }

            // The prompt and the key checks only run in the two talking states, so Approaching,
            // CallingCops and Combat ignore E and N.
            if (_active.State == State.DemandingPayment || _active.State == State.InNegotiation)
            {
                ShowPrompt(now);

                bool ePressed = Game.IsKeyPressed(Keys.E);
                bool nPressed = Game.IsKeyPressed(Keys.N);
                if (!_promptKeyHeld)
                {
                    if (ePressed)
                    {
                        TryPayDamages();
                    }
                    else if (nPressed)
                    {
                        OpenNegotiation();
                    }
                }
                // Stored after the checks, so a key held from an earlier tick never fires again
                // until it is released.
                _promptKeyHeld = ePressed || nPressed;
            }
        }

        /// <summary>
        /// Shows the demand subtitle at most every 1.5 s; each subtitle lasts 1.6 s, so a steady
        /// prompt keeps the line on screen without flicker.
        /// </summary>
        private static void ShowPrompt(int now)
        {
            try
            {
                if (_active == null) return;
                if (_active.LastPromptAtMs != 0 && now - _active.LastPromptAtMs < 1500) return;
                _active.LastPromptAtMs = now;

                string w = _active.CopsBeingCalled ? " ~r~Cops soon.~s~" : "";
                string vSuffix = "";
                UI.ShowSubtitle("~y~Crash damages:~s~ $" + _active.DamagesOwed + "  ~g~E~s~ pay" + vSuffix + "  drive away to flee." + w, 1600);
            }
            catch { }
        }

        /// <summary>
        /// Says the demand aloud and records it in the driver's memory; PromptedDemand limits this
        /// to once per incident.
        /// </summary>
        private static void SpeakDemand(Ped driver)
        {
            try
            {
                if (_active == null) return;
                if (_active.PromptedDemand) return;
                _active.PromptedDemand = true;

                string line = DemandLine(_active);
                try { PremiumLiveDialog.PublicSpeakAsPed(driver, line); } catch { }
                string hint = " Press E to pay.";
                try { UI.Notify("~y~Crash damages:~s~ $" + _active.DamagesOwed + "." + hint); } catch { }
                try { OtbCore.NoteKeyEvent(driver, "Player hit my " + _active.VehicleLabel + ". I demanded $" + _active.DamagesOwed + " for damages."); } catch { }
                try { OtbCore.BumpMood(driver, 10, 0, -4, 0, 0); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Demand wording per archetype, always naming the current DamagesOwed; a null incident
        /// gets a generic line with no amount.
        /// </summary>
        private static string DemandLine(Incident inc)
        {
            if (inc == null) return "You hit my car. We need to handle this.";
            switch (inc.OtherArchetype)
            {
                case "gang": return "You just hit my car. You got $" + inc.DamagesOwed + " right now or this is beef.";
                case "business": return "You hit my car. Insurance, cash, something. $" + inc.DamagesOwed + " before I call this in.";
                case "elderly": return "You scared me half to death. My car is damaged. I need $" + inc.DamagesOwed + " or I'm calling police.";
                default: return "You hit my car. Pay the $" + inc.DamagesOwed + " damages or we call cops.";
            }
        }

        /// <summary>
        /// Takes the cash and ends the incident. A negative amount is clamped to 0. When the player
        /// has less than the amount, nothing is charged, a notice appears and false is returned
        /// with the incident left open. Otherwise the money is deducted, the driver's memory,
        /// reputation and mood are updated, any faction grudge is adjusted, and Resolve closes the
        /// incident.
        /// </summary>
        private static bool SettleFor(int amount, string reason)
        {
            if (_active == null) return false;
            amount = Math.Max(0, amount);

            int money = 0;
            try { money = Game.Player.Money; }
            catch { }
            if (money < amount)
            {
                try { UI.Notify("~r~Not enough cash.~s~ Need $" + amount + "."); } catch { }
                return false;
            }

            try { Game.Player.Money = money - amount; }
            catch { }

            var ped = GetDriver(_active);
            if (IsValidPed(ped))
            {
                try { OtbCore.NoteKeyEvent(ped, "Player paid $" + amount + " after hitting my " + _active.VehicleLabel + "."); } catch { }
                try { OtbCore.AdjustPersonalRep(ped, 5); } catch { }
                try { OtbCore.BumpMood(ped, -10, 0, 5, 0, 0); } catch { }
                try { PremiumLiveDialog.PublicSpeakAsPed(ped, "Alright. We good. Watch where you going."); } catch { }
            }

            if (!string.IsNullOrEmpty(_active.Faction))
            {
                try { OtbFactionGrudges.AdjustGrudge(_active.Faction, 2); } catch { }
            }

            try { UI.Notify("~g~Collision settled:~s~ paid $" + amount + "."); } catch { }
            try { OtbCrashTrail.Log("CarCollision.settle", reason + " amount=$" + amount); } catch { }
            Resolve("settled");
            return true;
        }

        /// <summary>
        /// Only starts the visible call; the incident is resolved later, when TickActive reaches
        /// PoliceDispatchAtMs.
        /// </summary>
        private static void CallCopsAndResolve(string reason)
        {
            StartVisiblePoliceCall(reason);
        }


        /// <summary>
        /// Puts the police call on screen: sets CallingCops, schedules dispatch 6.5 s ahead, pins
        /// the driver, turns them toward the player and plays the phone animation with a prop.
        /// PhoneCallStarted makes repeat calls no-ops. If anything here throws, dispatch runs at
        /// once so the incident still ends.
        /// </summary>
        private static void StartVisiblePoliceCall(string reason)
        {
            try
            {
                if (_active == null) return;
                if (_active.PhoneCallStarted) return;
                _active.PhoneCallStarted = true;
                // An empty reason is stored as driver_call so the dispatch log always has a cause.
                _active.PoliceCallReason = string.IsNullOrEmpty(reason) ? "driver_call" : reason;
                _active.PoliceDispatchAtMs = Environment.TickCount + 6500;
                _active.State = State.CallingCops;

                Ped driver = GetDriver(_active);
                if (IsValidPed(driver))
                {
                    try { OtbActionCommitment.CommitWaitHere(driver, 15000); } catch { }
                    try
                    {
                        Ped ply = LSL.player == null ? null : LSL.player.Character;
                        if (IsValidPed(ply)) driver.Task.TurnTo(ply, 1500);
                    }
                    catch { }

                    PlayVisiblePhoneCall(driver, _active);
                    try { PremiumLiveDialog.PublicSpeakAsPed(driver, "I'm calling the police right now. Stay right there."); } catch { }
                    try { OtbCore.NoteKeyEvent(driver, "Pulled out my phone and called police after the crash dispute."); } catch { }
                }

                try { UI.Notify("~b~911 call:~s~ the other driver is calling the accident in."); } catch { }
                try { OtbCrashTrail.Log("CarCollision.phone911", _active.PoliceCallReason); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.phone911.ex", ex.Message); } catch { }
                DispatchCopsAndResolve(reason);
            }
        }

        /// <summary>
        /// Plays a looping upper-body phone animation for 7 s and attaches a phone prop to the hand
        /// bone named by BONE_TAG_PH_R_HAND. A missing model or a failed attach just leaves the ped
        /// without a prop.
        /// </summary>
        private static void PlayVisiblePhoneCall(Ped driver, Incident inc)
        {
            if (!IsValidPed(driver) || inc == null) return;
            try
            {
                try { Function.Call(Hash.REQUEST_ANIM_DICT, "cellphone@"); } catch { }
                int attempts = 0;
                // Waits up to 10 times 25 ms, about a quarter second, for the animation
                // dictionary; the animation is attempted even if it never reports loaded.
                while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "cellphone@") && attempts++ < 10)
                {
                    try { GTA.Script.Wait(25); } catch { break; }
                }
                try { driver.Task.PlayAnimation("cellphone@", "cellphone_call_listen_base", 8.0f, 7000, GTA.AnimationFlags.Loop | GTA.AnimationFlags.UpperBodyOnly); } catch { }
            }
            catch { }

            try
            {
                Model model = new Model("prop_amb_phone");
                try { model.Request(500); } catch { }
                if (!model.IsLoaded) return;

                // The prop spawns 0.6 m above the driver and is made persistent so it survives
                // until CleanupPhoneProp deletes it.
                var prop = World.CreateProp(model, driver.Position + new Vector3(0f, 0f, 0.6f), new Vector3(0f, 0f, 0f), false, false);
                if (prop == null || !prop.Exists()) return;
                try { prop.IsPersistent = true; } catch { }

                try
                {
                    int bone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, driver, BONE_TAG_PH_R_HAND);
                    Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY,
                        prop, driver, bone,
                        0.1f, 0.02f, -0.02f,
                        80.0f, 0.0f, 0.0f,
                        true, true, false, false, 2, true);
                    // The handle is stored only after a successful attach; on failure the prop is
                    // deleted so none is left floating.
                    inc.PhonePropHandle = prop.Handle;
                }
                catch
                {
                    try { prop.Delete(); } catch { }
                }
                try { model.MarkAsNoLongerNeeded(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Detaches and deletes the phone prop if it still exists, then zeroes the handle either
        /// way so a second cleanup does nothing.
        /// </summary>
        private static void CleanupPhoneProp(Incident inc)
        {
            try
            {
                if (inc == null || inc.PhonePropHandle == 0) return;
                var prop = Entity.FromHandle(inc.PhonePropHandle) as Prop;
                if (prop != null && prop.Exists())
                {
                    try { Function.Call(Hash.DETACH_ENTITY, prop, true, true); } catch { }
                    try { prop.Delete(); } catch { }
                }
            }
            catch { }
            try { if (inc != null) inc.PhonePropHandle = 0; } catch { }
        }

        /// <summary>
        /// Runs when the phone call's delay ends. The case goes first to OtbAccidentInvestigation;
        /// if that starts, _active is cleared directly without Resolve, so the driver keeps
        /// persistence and blocked events for the investigation. Otherwise a damage complaint
        /// warrant is filed and Resolve runs.
        /// </summary>
        private static void DispatchCopsAndResolve(string reason)
        {
            try
            {
                if (_active == null) return;

                CleanupPhoneProp(_active);

                // Hand off to an in-world interview; fall back to a
                // warrant if the interview cannot start.
                bool interviewStarted = false;
                try
                {
                    interviewStarted = OtbAccidentInvestigation.Begin(
                        _active.OtherDriverHandle,
                        _active.VehicleLabel,
                        _active.PlayerVehLabel,
                        _active.OtherArchetype,
                        _active.DamagesOwed,
                        _active.ImpactSpeedMps,
                        _active.ImpactPos);
                }
                catch { }

                if (interviewStarted)
                {
                    var drv = GetDriver(_active);
                    if (IsValidPed(drv))
                    {
                        try { OtbCore.NoteKeyEvent(drv, "Called police to our crash so an officer could sort out fault."); } catch { }
                    }
                    try { OtbCrashTrail.Log("CarCollision.cops", reason + " -> investigation"); } catch { }
                    _lastIncidentAtMs = Environment.TickCount;
                    // Stamping the debounce here stands in for Resolve, which this branch skips by
                    // returning.
                    _active = null;
                    return;
                }

                // Same fine rule as fleeing: owed plus half, at least $500.
                int fine = Math.Max(500, _active.DamagesOwed + (_active.DamagesOwed / 2));
                string plate = _active.Plate ?? "";
                try
                {
                    OtbWarrantSystem.AddWarrant("Collision damage complaint - " + _active.VehicleLabel, fine, plate, false, false);
                }
                catch { }

                var ped = GetDriver(_active);
                if (IsValidPed(ped))
                {
                    try { OtbCore.NoteKeyEvent(ped, "Called police after the player refused to settle crash damages."); } catch { }
                    try { OtbCore.BumpMood(ped, 15, 4, -6, 0, 0); } catch { }
                }

                try { UI.Notify("~r~Collision complaint filed.~s~ $" + fine + " added to Money Owed."); } catch { }
                try { OtbCrashTrail.Log("CarCollision.cops", reason + " fine=$" + fine); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.cops.ex", ex.Message); } catch { }
            }

            // Runs even after an exception, so the fallback path always clears the incident.
            Resolve("cops_" + reason);
        }

        /// <summary>
        /// Turns the driver hostile: releases the wait task, re-enables event reactions, moves the
        /// ped to the rival enemy group, applies a threat tier and orders combat. An unarmed gang
        /// driver gets a pistol. The finally block resolves the incident whatever happens, so the
        /// fight carries on outside this class.
        /// </summary>
        private static void StartCombat(Ped driver, string reason)
        {
            try
            {
                if (!IsValidPed(driver)) return;
                Ped ply = LSL.player == null ? null : LSL.player.Character;
                if (!IsValidPed(ply)) return;

                _active.State = State.Combat;
                try { OtbActionCommitment.Release(driver); } catch { }
                try { driver.BlockPermanentEvents = false; } catch { }
                try { driver.RelationshipGroup = LSL.rival_enemy; } catch { }
                try { OtbThreatTier.Apply(driver, _active.OtherArchetype == "gang" ? OtbThreatTier.Tier.GangSeasoned : OtbThreatTier.Tier.Street); } catch { }
                try
                {
                    bool armed = false;
                    try { armed = driver.Weapons.Current != null && driver.Weapons.Current.Hash != WeaponHash.Unarmed; } catch { }
                    if (!armed && _active.OtherArchetype == "gang") driver.Weapons.Give(WeaponHash.Pistol, 120, true, true);
                }
                catch { }
                try { driver.Task.FightAgainst(ply); } catch { }
                try { Function.Call(Hash.TASK_COMBAT_PED, driver, ply, 0, 16); } catch { }

                if (!string.IsNullOrEmpty(_active.Faction))
                {
                    try { OtbFactionGrudges.NoteOffense(_active.Faction, "Player threatened one of ours after a crash.", 12); } catch { }
                }

                try { OtbCore.NoteKeyEvent(driver, "Crash dispute escalated to violence."); } catch { }
                try { UI.Notify("~r~Collision dispute escalated.~s~"); } catch { }
                try { OtbCrashTrail.Log("CarCollision.combat", reason); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarCollision.combat.ex", ex.Message); } catch { }
            }
            finally
            {
                // Resolving with combat skips the wander order in Resolve, which would otherwise
                // replace the fight task.
                Resolve("combat");
            }
        }

        /// <summary>
        /// Common exit: deletes the phone prop, frees the driver from commitments and blocked
        /// events, sends them wandering unless the reason is combat, and lets the game clean them
        /// up. The finally block clears _active even when cleanup throws, and the debounce stamp
        /// blocks re-detection of the same crash.
        /// </summary>
        private static void Resolve(string reason)
        {
            try
            {
                try
                {
                    if (_active != null)
                    {
                        CleanupPhoneProp(_active);

                        var ped = GetDriver(_active);
                        if (IsValidPed(ped))
                        {
                            try { OtbActionCommitment.Release(ped); } catch { }
                            try { ped.BlockPermanentEvents = false; } catch { }
                            if (reason != "combat")
                            {
                                try { ped.Task.WanderAround(); } catch { }
                            }
                            try { ped.MarkAsNoLongerNeeded(); } catch { }
                        }
                    }
                    _lastIncidentAtMs = Environment.TickCount;
                    try { OtbCrashTrail.Log("CarCollision.resolve", reason); } catch { }
                }
                catch { }
            }
            finally
            {
                _active = null;
            }
        }

        /// <summary>
        /// Arms the police timer on the current incident; it does nothing when there is none.
        /// </summary>
        private static void ArmCopsTimer(int delayMs)
        {
            if (_active == null) return;
            ArmCopsTimerFor(_active, delayMs);
        }

        /// <summary>
        /// Sets CopsBeingCalled and schedules the call at least 5 s out, keeping the sooner of any
        /// existing time and the new one. For example, armed for 35 s at time t and re-armed for 12
        /// s at t+10 s, the call moves from t+35 s to t+22 s; a later request never pushes a call
        /// back.
        /// </summary>
        private static void ArmCopsTimerFor(Incident inc, int delayMs)
        {
            if (inc == null) return;
            int now = Environment.TickCount;
            inc.CopsBeingCalled = true;
            int earliest = now + Math.Max(5000, delayMs);
            if (inc.CopsCallAtMs == 0 || earliest < inc.CopsCallAtMs)
                inc.CopsCallAtMs = earliest;
        }

        /// <summary>
        /// Picks the archetype in order: a gang profile with a name gives gang and sets faction;
        /// model names ending in amo or afo, or containing old or senior, give elderly; business,
        /// suit, highsec or executive give business. A driver of vehicle class 1, 5, 6 or 7 becomes
        /// business when the stable hash of model name and handle falls below 0.35; everyone else
        /// is civilian.
        /// </summary>
        private static string Classify(Ped driver, Vehicle veh, out string faction)
        {
            faction = "";
            try
            {
                var gang = PremiumNightlife.GetGangProfile(driver);
                if (gang != null && !string.IsNullOrEmpty(gang.Name))
                {
                    faction = gang.Name;
                    return "gang";
                }
            }
            catch { }

            string model = "";
            try { model = OtbPedProfiles.GetModelName(driver); }
            catch { }

            if (model.EndsWith("amo") || model.EndsWith("afo") || model.Contains("old") || model.Contains("senior"))
                return "elderly";

            if (model.Contains("business") || model.Contains("suit") || model.Contains("highsec") || model.Contains("executive"))
                return "business";

            int cls = -1;
            try { cls = Function.Call<int>(Hash.GET_VEHICLE_CLASS, veh); }
            catch { }
            // Hashing model plus handle makes the roll repeatable for the same driver within a
            // session instead of changing between calls.
            if ((cls == 5 || cls == 6 || cls == 7 || cls == 1) && StableUnit(model + "|" + SafeHandle(driver).ToString()) < 0.35f)
                return "business";

            return "civilian";
        }

        /// <summary>
        /// Damages are 300 times the class multiplier times a speed factor of 1 plus speed/10, then
        /// clamped to $300..$15000. A class 1 car hit at 10 m/s by a civilian costs 300 × 1.0 × 2 =
        /// $600. An elderly driver's class 5 car at 20 m/s costs 300 × (2.0 × 1.5) × 3 = $2700.
        /// </summary>
        private static int CalculateDamages(Vehicle otherVeh, float impactSpeedMps, string archetype)
        {
            try
            {
                int cls = -1;
                try { cls = Function.Call<int>(Hash.GET_VEHICLE_CLASS, otherVeh); }
                catch { }

                float classMult;
                switch (cls)
                {
                    case 0: classMult = 0.8f; break;
                    case 1: classMult = 1.0f; break;
                    case 2: classMult = 1.3f; break;
                    case 3: classMult = 1.2f; break;
                    case 4: classMult = 1.4f; break;
                    case 5: classMult = 2.0f; break;
                    case 6: classMult = 2.4f; break;
                    case 7: classMult = 4.5f; break;
                    case 8: classMult = 0.9f; break;
                    case 18: classMult = 1.8f; break;
                    default: classMult = 1.1f; break;
                }

                float speedMult = 1f + Math.Max(0f, impactSpeedMps) / 10f;

                // The archetype multiplier stacks on top of the class multiplier, so elderly
                // drivers charge the most for the same car.
                if (archetype == "business") classMult *= 1.35f;
                if (archetype == "elderly") classMult *= 1.5f;
                if (archetype == "gang") classMult *= 1.2f;

                int dmg = (int)(300f * classMult * speedMult);
                return Math.Max(300, Math.Min(15000, dmg));
            }
            catch
            {
                // A fallback figure used when the calculation throws.
                return 800;
            }
        }

        /// <summary>
        /// Uses the model's display name and falls back to vehicle when it is empty or CARNOTFOUND,
        /// so messages always have a noun.
        /// </summary>
        private static string VehicleLabel(Vehicle veh)
        {
            try
            {
                int model = 0;
                try { model = veh.Model.Hash; }
                catch { }

                string label = "";
                try { label = Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, model) ?? ""; }
                catch { }

                label = (label ?? "").Trim();
                if (!string.IsNullOrEmpty(label) && label != "CARNOTFOUND")
                    return label;
            }
            catch { }

            return "vehicle";
        }

        private static string PlateOf(Vehicle veh)
        {
            try
            {
                // Trimmed and upper-cased; an empty result makes the warrant text omit the plate.
                return (Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? "").Trim().ToUpperInvariant();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Looks up the incident's driver from the stored handle; returns null for handle 0 or when
        /// the lookup throws, and IsValidPed then rejects it.
        /// </summary>
        private static Ped GetDriver(Incident inc)
        {
            try
            {
                if (inc == null || inc.OtherDriverHandle == 0) return null;
                return Entity.FromHandle(inc.OtherDriverHandle) as Ped;
            }
            catch { return null; }
        }

        private static bool IsValidPed(Ped p)
        {
            // Dead counts as invalid, so a driver killed mid-dispute ends the incident at the next
            // tick.
            try { return p != null && p.Exists() && !p.IsDead; }
            catch { return false; }
        }

        private static bool IsValidVehicle(Vehicle v)
        {
            try { return v != null && v.Exists() && !v.IsDead; }
            catch { return false; }
        }

        /// <summary>
        /// The Safe accessors return neutral values on null or on a throw: handle 0, health 0,
        /// speed 0, the origin, or a forward vector along +Y.
        /// </summary>
        private static int SafeHandle(PoolObject obj)
        {
            try { return obj != null ? obj.Handle : 0; }
            catch { return 0; }
        }

        private static int SafeHealth(Entity e)
        {
            try { return e != null ? e.Health : 0; }
            catch { return 0; }
        }

        private static float SafeSpeed(Entity e)
        {
            try { return e != null ? Function.Call<float>(Hash.GET_ENTITY_SPEED, e) : 0f; }
            catch { return 0f; }
        }

        private static Vector3 SafePos(Entity e)
        {
            try { return e != null ? e.Position : Vector3.Zero; }
            catch { return Vector3.Zero; }
        }

        private static Vector3 SafeForward(Entity e)
        {
            try { return e != null ? e.ForwardVector : new Vector3(0, 1, 0); }
            catch { return new Vector3(0, 1, 0); }
        }

        /// <summary>
        /// Stores the baseline that the next tick's health drop and previous speed are measured
        /// against, and clears damage records so only contact after this sample counts.
        /// </summary>
        private static void SamplePlayerVehicle(Vehicle pveh)
        {
            try
            {
                _lastPlayerVehHandle = SafeHandle(pveh);
                _lastPlayerVehHealth = SafeHealth(pveh);
                _lastPlayerVehSpeed = SafeSpeed(pveh);
                _lastPlayerVehPos = SafePos(pveh);
                ClearDamageFlags(pveh);
            }
            catch { ResetVehicleSample(); }
        }

        /// <summary>
        /// Clears last-damage records on the player vehicle and every vehicle in the detection
        /// radius. The next tick's HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY checks then only see contact
        /// made after this sample.
        /// </summary>
        private static void ClearDamageFlags(Vehicle pveh)
        {
            try
            {
                if (pveh == null) return;
                try { Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, pveh); } catch { }
                var near = World.GetNearbyVehicles(SafePos(pveh), _detectRadiusM);
                if (near == null) return;
                for (int i = 0; i < near.Length; i++)
                {
                    try { if (near[i] != null) Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, near[i]); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Zeroed health makes the next tick skip the drop calculation until a real sample is
        /// stored.
        /// </summary>
        private static void ResetVehicleSample()
        {
            _lastPlayerVehHandle = 0;
            _lastPlayerVehHealth = 0;
            _lastPlayerVehSpeed = 0f;
            _lastPlayerVehPos = Vector3.Zero;
        }

        /// <summary>
        /// Maps a string to a repeatable fraction: the hash starts at 23 and for each character is
        /// multiplied by 31 with the character added, wrapping on overflow. The sign is dropped,
        /// and the last four decimal digits are divided by 10000, so a hash of 123456 gives 0.3456.
        /// Any exception returns 0.5.
        /// </summary>
        private static float StableUnit(string s)
        {
            try
            {
                unchecked
                {
                    int h = 23;
                    s = s ?? "";
                    for (int i = 0; i < s.Length; i++) h = (h * 31) + s[i];
                    if (h < 0) h = -h;
                    return (h % 10000) / 10000f;
                }
            }
            catch { return 0.5f; }
        }
    }
}
