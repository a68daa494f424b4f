using System;
using GTA;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// Car service menu. When the player is stopped in their car with a
    /// woman seated in it, show a 12-second menu: 1=Hand, 2=Head, 3=Full.
    ///
    /// The prompt fires once per stop (cleared when the player drives
    /// off and re-stops). Pressing 1/2/3 calls OtbCarIntimacy.Trigger
    /// for the matching service. Pressing nothing just lets the menu fade.
    ///
    /// Cross-checks before showing:
    ///   - Enabled (master switch)
    ///   - Player in a vehicle, vehicle speed below 1 m/s
    ///   - No wanted level, no combat pressure, no scene already running
    ///   - At least one female companion seated in the player's vehicle
    /// </summary>
    internal static class OtbCarIntimacyMenu
    {
        public static bool Enabled = true;
        // When on, an agreed price is handed to the voiced negotiation
        // first; the subtitle menu is only the fallback.
        public static bool LiveDialogNegotiationEnabled = true;

        private const int MIN_STOPPED_MS = 1500;
        private const int MENU_DURATION_MS = 12000;
        private const int RESHOW_GAP_MS = 30000;  // gap between successive prompts even on same parked car

        private static int _carStoppedSinceMs = 0;
        private static int _lastShownAtMs = 0;
        private static int _menuShownAtMs = 0;
        private static bool _menuActive = false;
        private static int _menuPartnerHandle = 0;
        private static int _menuVehHandle = 0;
        private static int _lastSubtitleSec = -1;
        // Once 1/2/3 fires for a stop, set this to the current vehicle
        // handle so we don't re-show the same prompt while the player is
        // still parked. Cleared when the player drives off.
        private static int _consumedAtVehHandle = 0;
        // Once any menu key is consumed, the same key is ignored until
        // 250ms has elapsed.
        private static int _lastKeyConsumedAtMs = 0;
        private static System.Windows.Forms.Keys _lastKey = System.Windows.Forms.Keys.None;

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // The negotiation is ticked before any player or vehicle checks, so it keeps
                // advancing even on ticks where the menu resets or returns early.
                try { OtbCarServiceNegotiation.OnTick(); } catch { }

                // Suppress the subtitle menu while the car-service
                // dialog is active.
                if (LiveDialogNegotiationEnabled && OtbCarServiceNegotiation.IsActive())
                    return;
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead)
                { Reset(); return; }
                if (!player.IsInVehicle())
                { Reset(); return; }
                if (OtbCarIntimacy.IsActive())
                    return;

                Vehicle veh = null;
                try { veh = player.CurrentVehicle; } catch { }
                if (veh == null) { Reset(); return; }
                int vehHandle = 0; try { vehHandle = veh.Handle; } catch { }

                int wantedLvl = 0;
                try { wantedLvl = Game.Player.WantedLevel; } catch { }
                if (wantedLvl > 0) { Reset(); return; }
                try { if (OtbCombatPressure.IsHot()) { Reset(); return; } } catch { }

                float speed = 0f;
                try { speed = veh.Speed; } catch { }
                int now = Environment.TickCount;
                // Moving faster than 1 m/s ends the stop. The stop timer restarts on the next slow
                // tick, and the per-stop lock is released so a later stop can prompt again.
                if (speed > 1f)
                {
                    _carStoppedSinceMs = 0;
                    _menuActive = false;
                    _consumedAtVehHandle = 0;   // player drove off, allow next prompt
                    return;
                }

                // The 1.5-second stop is measured from the first slow tick. For example, stopping
                // at 10000ms allows the menu from 11500ms.
                if (_carStoppedSinceMs == 0) _carStoppedSinceMs = now;

                // A handle of 0 means nothing is locked. It is also the value used when the
                // vehicle handle could not be read.
                if (vehHandle == _consumedAtVehHandle && _consumedAtVehHandle != 0)
                {
                    // Already triggered for this stop; don't re-show
                    // until the player drives away.
                    return;
                }

                Ped partner = FindFemaleCompanion(veh, player);
                if (partner == null) { _menuActive = false; return; }

                // With an agreed price, hand the stop to the voiced
                // negotiation instead of the subtitle menu.
                if (LiveDialogNegotiationEnabled)
                {
                    // The voiced negotiation waits for the same 1.5-second stop as the menu. If
                    // BeginNegotiation returns false, control falls through to the subtitle menu
                    // below on this same tick.
                    if ((now - _carStoppedSinceMs) < MIN_STOPPED_MS) return;
                    int agreed = 0;
                    try { agreed = OtbMaterialistic.GetAgreedPrice(partner); } catch { }
                    bool began = false;
                    if (agreed > 0)
                    {
                        try { began = OtbCarServiceNegotiation.BeginNegotiation(partner); } catch { }
                    }
                    if (began)
                    {
                        _menuActive = false;
                        // Locking the stop keeps the subtitle menu from appearing once the voiced
                        // negotiation ends while the car is still parked.
                        _consumedAtVehHandle = vehHandle;
                        try
                        {
                            OtbCrashTrail.Log("CarIntimacyMenu.voiceRedirect",
                                "veh=" + vehHandle + " agreed=$" + agreed);
                        }
                        catch { }
                        return;
                    }
                }

                // If a menu is already up, refresh it and wait for input.
                if (_menuActive)
                {
                    // Environment.TickCount wraps about every 24.9 days. Int subtraction still
                    // gives the right elapsed time across the wrap, as long as the gap is under
                    // that span.
                    int r = now - _menuShownAtMs;
                    if (r > MENU_DURATION_MS)
                    {
                        _menuActive = false;
                        // A one-millisecond empty subtitle replaces the menu text right away
                        // instead of letting the last 1.1-second subtitle run out.
                        try { UI.ShowSubtitle("", 1); } catch { }
                        // Don't lock this stop — let the menu re-arm
                        // after RESHOW_GAP so it can come back on a
                        // long stop.
                        return;
                    }
                    if (IsCancelPressed())
                    {
                        _menuActive = false;
                        _consumedAtVehHandle = vehHandle;   // lock the stop now that they cancelled
                        // Cancelling locks the stop just as a pick does, so the menu won't return
                        // until the player drives off.
                        try { UI.ShowSubtitle("~y~Cancelled.~s~", 1500); } catch { }
                        return;
                    }
                    int pick = PollInputForService();
                    if (pick > 0)
                    {
                        _menuActive = false;
                        _consumedAtVehHandle = vehHandle;   // lock the stop now that they consumed the prompt
                        try { UI.ShowSubtitle("", 1); } catch { }
                        TriggerService(partner, pick);
                        return;
                    }
                    // Refresh subtitle text at most every 1s.
                    int secsElapsed = r / 1000;
                    // Redraw happens only when the whole-second count changes. This also updates
                    // the countdown shown in the text.
                    if (secsElapsed != _lastSubtitleSec)
                    {
                        // Each subtitle lasts 1100ms while redraws come once per second, so the
                        // text stays on screen without a gap between redraws.
                        ShowMenuSubtitle(partner, MENU_DURATION_MS - r);
                        _lastSubtitleSec = secsElapsed;
                    }
                    return;
                }

                // Menu not up — check arm conditions.
                if ((now - _carStoppedSinceMs) < MIN_STOPPED_MS) return;
                // A _lastShownAtMs of 0 means no menu has been shown yet, so the first prompt
                // skips the 30-second gap.
                if ((now - _lastShownAtMs) < RESHOW_GAP_MS && _lastShownAtMs != 0) return;

                ShowMenuSubtitle(partner, MENU_DURATION_MS);
                _menuShownAtMs = now;
                // The partner handle is read only for the log line below. The partner is looked up
                // again on every tick.
                _menuPartnerHandle = 0; try { _menuPartnerHandle = partner.Handle; } catch { }
                _menuVehHandle = vehHandle;
                _menuActive = true;
                _lastShownAtMs = now;
                // Seconds elapsed start at 0 because the subtitle was just drawn. This stops the
                // next tick from drawing it a second time.
                _lastSubtitleSec = 0;
                try
                {
                    OtbCrashTrail.Log("CarIntimacyMenu.arm",
                        "veh=" + vehHandle + " partner=" + _menuPartnerHandle);
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarIntimacyMenu.tick.ex", ex.Message); } catch { }
            }
        }

        private static void Reset()
        {
            _menuActive = false;
            _carStoppedSinceMs = 0;
            _consumedAtVehHandle = 0;
        }

        private static Ped FindFemaleCompanion(Vehicle veh, Ped player)
        {
            try
            {
                int playerHandle = 0; try { playerHandle = player.Handle; } catch { }
                // The driver seat is included because the player may be sitting in a passenger
                // seat. Seats are tried in this order, and the first eligible woman wins.
                VehicleSeat[] seats = new VehicleSeat[] { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                foreach (VehicleSeat seat in seats)
                {
                    Ped d = null; try { d = veh.GetPedOnSeat(seat); } catch { }
                    if (d == null) continue;
                    int h = 0; try { h = d.Handle; } catch { }
                    // An unreadable handle (0) or the player's own handle is skipped.
                    if (h == 0 || h == playerHandle) continue;
                    if (!d.Exists() || d.IsDead) continue;
                    bool isFemale = false;
                    try { isFemale = (d.Gender == GTA.Gender.Female); } catch { }
                    if (!isFemale) continue;
                    if (d.IsInCombat || d.IsFleeing) continue;
                    try
                    {
                        // Getting a record may create one as a side effect. A passenger whose
                        // record cannot be produced is never offered.
                        OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(d);
                        if (r == null) continue;
                    }
                    catch { continue; }
                    return d;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns 1/2/3 on a fresh press of Keys.D1/2/3 or NumPad, or on
        /// the phone up/right/down controls.
        /// </summary>
        private static int PollInputForService()
        {
            try
            {
                // The keyboard is checked before the phone controls, and lower numbers before
                // higher. If 1 and 3 are both down on the same tick, 1 wins.
                if (IsKeyDown(System.Windows.Forms.Keys.D1) || IsKeyDown(System.Windows.Forms.Keys.NumPad1)) return 1;
                if (IsKeyDown(System.Windows.Forms.Keys.D2) || IsKeyDown(System.Windows.Forms.Keys.NumPad2)) return 2;
                if (IsKeyDown(System.Windows.Forms.Keys.D3) || IsKeyDown(System.Windows.Forms.Keys.NumPad3)) return 3;
                try
                {
                    if (RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.PhoneUp))    return 1;
                    if (RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.PhoneRight)) return 2;
                    if (RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.PhoneDown))  return 3;
                }
                catch { }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Combined cancel detector for the car menu. Returns true on a
        /// fresh Backspace keypress, or on GTA's PhoneCancel (177) or
        /// PhoneLeft (174). Edge-consumed via IsKeyDown so a held key
        /// only fires once.
        /// </summary>
        private static bool IsCancelPressed()
        {
            try
            {
                if (IsKeyDown(System.Windows.Forms.Keys.Back)) return true;
                try { if (RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.PhoneCancel)) return true; } catch { }
                try { if (RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.PhoneLeft)) return true; } catch { }
            }
            catch { }
            return false;
        }

        // Diag summary so a tester can see the menu state.
        public static string DiagSummary()
        {
            try
            {
                return "menuActive=" + _menuActive.ToString()
                    + " consumedVeh=" + _consumedAtVehHandle.ToString();
            }
            catch { return "?"; }
        }

        // Edge-detect: returns true only on the first tick the key is
        // down, and not again for the same key within 250ms.
        private static bool IsKeyDown(System.Windows.Forms.Keys k)
        {
            try
            {
                bool nowDown = Game.IsKeyPressed(k);
                if (!nowDown)
                {
                    // Releasing the key forgets it, so a quick release and re-press within 250ms
                    // still fires.
                    if (_lastKey == k) _lastKey = System.Windows.Forms.Keys.None;
                    return false;
                }
                int now = Environment.TickCount;
                // Only one key is remembered. A key held past 250ms fires again: held from 0ms, it
                // returns true at 0, 250, 500 and so on. Pressing a different key always fires at
                // once and replaces the remembered key.
                if (_lastKey == k && (now - _lastKeyConsumedAtMs) < 250)
                    return false;
                _lastKey = k; _lastKeyConsumedAtMs = now;
                return true;
            }
            catch { return false; }
        }

        private static void ShowMenuSubtitle(Ped partner, int durLeftMs)
        {
            try
            {
                string fp = "";
                int interest = 0;
                try
                {
                    OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(partner);
                    if (r != null) { fp = r.Fingerprint ?? ""; interest = r.Interest; }
                }
                catch { }
                bool onContract = false;
                try { onContract = !string.IsNullOrEmpty(fp) && OtbSugarContract.IsUnderContract(fp); } catch { }
                // This uses the same contract and interest test as TriggerService, so the FREE
                // label matches what is actually charged.
                bool intimate = (interest >= OtbCarIntimacy.PartnerInterestGate);
                int aggr = 0;
                try { aggr = OtbMaterialistic.GetAgreedPrice(partner); } catch { }
                // Per-service tier costs (Low/Mid/Full).
                int lowCost  = OtbCarIntimacy.PaidCost(OtbCarIntimacy.Service.Low);
                int midCost  = OtbCarIntimacy.PaidCost(OtbCarIntimacy.Service.Mid);
                int fullCost = OtbCarIntimacy.PaidCost(OtbCarIntimacy.Service.Full);
                // The countdown is floored at 1. For example, 800ms left shows "1s" rather than
                // "0s".
                int secs = Math.Max(1, durLeftMs / 1000);
                string line1, line2, line3, body;
                if (onContract || intimate)
                {
                    string tag = onContract ? "Contract — FREE" : "Partner — FREE";
                    line1 = "~g~1~s~ Hand"; line2 = "~g~2~s~ Head"; line3 = "~g~3~s~ Full";
                    body = "~p~" + tag + "~s~";
                }
                else if (aggr > 0)
                {
                    // Tiers the agreed price can't cover are shown in
                    // red with their minimum.
                    bool mayFull = aggr >= fullCost;
                    bool mayMid  = aggr >= midCost;
                    // Hand is never checked against the agreed price. Only Head and Full show a
                    // red minimum.
                    line1 = "~g~1~s~ Hand";
                    line2 = mayMid
                        ? "~g~2~s~ Head"
                        : "~r~2~s~ Head ($" + midCost + " min)";
                    line3 = mayFull
                        ? "~g~3~s~ Full"
                        : "~r~3~s~ Full ($" + fullCost + " min)";
                    body = "~g~Agreed $" + aggr + " — pick the act~s~";
                }
                else
                {
                    line1 = "~y~1~s~ Hand $" + lowCost;
                    line2 = "~y~2~s~ Head $" + midCost;
                    line3 = "~y~3~s~ Full $" + fullCost;
                    body = "~y~Cash on the spot~s~";
                }
                string line = line1 + "   " + line2 + "   " + line3 + "   " + body
                    + "   ~c~(" + secs + "s)~s~";
                try { UI.ShowSubtitle(line, 1100); } catch { }
            }
            catch { }
        }

        private static void TriggerService(Ped partner, int picked)
        {
            try
            {
                // Any pick other than 1 or 2 maps to Full. PollInputForService only returns 1, 2
                // or 3.
                OtbCarIntimacy.Service s = (picked == 1) ? OtbCarIntimacy.Service.Low
                                         : (picked == 2) ? OtbCarIntimacy.Service.Mid
                                         : OtbCarIntimacy.Service.Full;
                // Read partner's tiers.
                string fp = "";
                int interest = 0;
                try
                {
                    OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(partner);
                    if (r != null) { fp = r.Fingerprint ?? ""; interest = r.Interest; }
                }
                catch { }
                bool onContract = false;
                try { onContract = !string.IsNullOrEmpty(fp) && OtbSugarContract.IsUnderContract(fp); } catch { }
                bool intimate = (interest >= OtbCarIntimacy.PartnerInterestGate);

                // The contract check comes before the interest and agreed-price checks, so a
                // contract partner is never charged and her agreed price is left in place.
                if (onContract)
                {
                    // Contract partners are lifted to the interest gate
                    // before the free service.
                    try
                    {
                        OtbCore.NpcRecord rc = OtbCore.GetOrCreateRecord(partner);
                        if (rc != null && rc.Interest < OtbCarIntimacy.PartnerInterestGate)
                        {
                            rc.Interest = OtbCarIntimacy.PartnerInterestGate;
                            // Whether or not interest had to be raised, a contract partner always
                            // gets the free service exactly once.
                            OtbCarIntimacy.Trigger(partner, s, 0);
                            return;
                        }
                    }
                    catch { }
                    OtbCarIntimacy.Trigger(partner, s, 0);
                    return;
                }
                if (intimate)
                {
                    OtbCarIntimacy.Trigger(partner, s, 0);
                    return;
                }
                // Agreed-price enforcement: the agreed price must cover
                // the picked tier's minimum.
                int agreed = 0;
                try { agreed = OtbMaterialistic.GetAgreedPrice(partner); } catch { }
                if (agreed > 0)
                {
                    // The agreed price only has to reach the tier's minimum. Any excess is not
                    // passed to Trigger, which receives 0.
                    int minForPicked = OtbCarIntimacy.PaidCost(s);
                    // For example, agreed $150 with a Full minimum of $200 is refused. The player
                    // is told the minimum and the menu comes back.
                    if (agreed < minForPicked)
                    {
                        try { UI.Notify("~r~She agreed to $" + agreed + ".~s~ That's not enough for " + ServiceLabel(s) + " ($" + minForPicked + " minimum). Pick a lower option."); } catch { }
                        try { OtbCrashTrail.Log("CarIntimacyMenu.tier.locked", "svc=" + s + " agreed=$" + agreed + " need=$" + minForPicked); } catch { }
                        // Re-show the menu so the player can immediately
                        // pick a cheaper service.
                        _consumedAtVehHandle = 0;
                        // Setting the menu back to active restarts the 12-second window from now,
                        // so the player gets the full time to pick a cheaper tier. _lastShownAtMs
                        // is left alone, so this re-show does not restart the 30-second gap.
                        _menuActive = true;
                        _menuShownAtMs = Environment.TickCount;
                        // -1 can never equal the first elapsed second (0), so the next tick
                        // redraws the subtitle at once instead of waiting for the old one to
                        // expire.
                        _lastSubtitleSec = -1;
                        return;
                    }
                    try
                    {
                        OtbCore.NpcRecord ra = OtbCore.GetOrCreateRecord(partner);
                        // Interest is raised to the gate before the free trigger, the same way as
                        // for contract partners.
                        if (ra != null && ra.Interest < OtbCarIntimacy.PartnerInterestGate)
                            ra.Interest = OtbCarIntimacy.PartnerInterestGate;
                        OtbCarIntimacy.Trigger(partner, s, 0);
                    }
                    catch
                    {
                        // If the record step throws, the service still runs, so an accepted price
                        // always yields the act.
                        OtbCarIntimacy.Trigger(partner, s, 0);
                    }
                    // The agreed price is cleared only after the service is triggered, so one
                    // agreement pays for one service.
                    try { OtbMaterialistic.ClearAgreedPrice(partner); } catch { }
                    try { OtbCrashTrail.Log("CarIntimacyMenu.agreed", "svc=" + s + " agreed=$" + agreed + " tierMin=$" + minForPicked); } catch { }
                    return;
                }
                // No agreement → accept-on-the-spot at the tier cost.
                int cost = OtbCarIntimacy.PaidCost(s);
                OtbCarIntimacy.Trigger(partner, s, cost);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarIntimacyMenu.trigger.ex", ex.Message); } catch { }
            }
        }

        private static string ServiceLabel(OtbCarIntimacy.Service s)
        {
            switch (s)
            {
                case OtbCarIntimacy.Service.Low:  return "Hand";
                case OtbCarIntimacy.Service.Mid:  return "Head";
                case OtbCarIntimacy.Service.Full: return "Full";
                default:                            return "?";
            }
        }
    }
}
