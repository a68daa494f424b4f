/*
 * Lets the player spend in-game cash to weaken or close detective cases through three paid
 * actions. Each action looks up a case by id, checks and deducts money, then lowers its evidence
 * or marks it closed. Fees depend on the case's evidence and crime kind, and two of them also
 * depend on a per-case count of earlier lawyer hires kept in a static dictionary. OnTick, meant to
 * run every frame, drives a hand-drawn panel: it rebuilds the list of open cases, moves the
 * selection, fires actions on key or pad presses and draws the rows. A separate escalation hook
 * sends one phone message per case id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// The criminal lawyer system.
    ///
    /// Saul Goodman DMs you once per case when it escalates, or you can reach
    /// him via Shift+L. Hire him and your evidence drops 2. Each repeat use on
    /// the same case costs more. [W] Pay Witness Recant — they're gonna
    /// "forget what they saw" for a cash bribe and your evidence drops 1
    /// instead of 2. [B] Buy off case closes the case fully.
    /// </summary>
    internal static class OtbLawyerService
    {
        /// <summary>
        /// When false, OnTick returns at once, so the panel neither opens nor draws. The paid
        /// actions and the escalation message do not check this flag.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// This one fingerprint ties the synthetic contact and every lawyer phone message to the
        /// same thread. GetOrCreateSynthetic and AddMessage must receive the same value.
        /// </summary>
        public const string SAUL_FINGERPRINT = "system_saul_goodman";
        public const string SAUL_NAME = "Saul Goodman";
        public const string SAUL_PHONE = "555-SAUL";

        /// <summary>
        /// Counts successful hires per case id and raises both the lawyer fee and the buyoff fee.
        /// Witness payments and buyoffs never add to it, and this class never removes entries.
        /// </summary>
        private static readonly Dictionary<string, int> _saulUsesByCase = new Dictionary<string, int>();
        /// <summary>
        /// Case ids that have already received the escalation message; being in the set is enough
        /// to block a second one.
        /// </summary>
        private static readonly HashSet<string> _saulDmedCases = new HashSet<string>();

        /// <summary>
        /// Fee tiers by evidence are 0–1: 5,000, 2–3: 12,000 and 4 or more: 25,000, plus half the
        /// base for each earlier hire. Example: evidence 3 with two earlier hires gives 12,000 +
        /// 2*12,000/2 = 24,000.
        /// </summary>
        public static int LawyerFeeFor(OtbDetectiveCases.Case c)
        {
            if (c == null) return 0;
            int baseFee = 5000;
            if (c.Evidence >= 4) baseFee = 25000;
            else if (c.Evidence >= 2) baseFee = 12000;
            int uses = 0;
            // TryGetValue leaves uses at 0 for a case that has never been hired.
            try { _saulUsesByCase.TryGetValue(c.Id, out uses); } catch { }
            int fee = baseFee + uses * baseFee / 2;
            return fee;
        }

        /// <summary>
        /// A flat tier by evidence only; repeated payments on the same case never raise it.
        /// </summary>
        public static int WitnessFeeFor(OtbDetectiveCases.Case c)
        {
            if (c == null) return 0;
            int baseFee = 3000;
            if (c.Evidence >= 4) baseFee = 8000;
            else if (c.Evidence >= 2) baseFee = 5000;
            return baseFee;
        }

        /// <summary>
        /// Looks up the case, charges the escalating fee, lowers evidence by up to 2 and counts the
        /// hire. It then sends the toast, the reputation hook, the log entry and the phone message.
        /// Returns false without charging when the case is missing or cash is short. Any unexpected
        /// exception is logged and also returns false.
        /// </summary>
        public static bool HireSaul(string caseId)
        {
            try
            {
                OtbDetectiveCases.Case c = FindCase(caseId);
                if (c == null) { Toast("~r~No active case found.~s~"); return false; }
                int fee = LawyerFeeFor(c);
                // If reading the money throws, cash stays 0, so every fee, being at least 5,000,
                // is refused.
                int cash = 0; try { cash = Game.Player.Money; } catch { }
                if (cash < fee) { Toast("~r~Need $" + fee.ToString("N0") + " for Saul. You got $" + cash.ToString("N0") + ".~s~"); return false; }
                // The new balance is the value read above minus the fee; the money is not read a
                // second time.
                try { Game.Player.Money = cash - fee; } catch { }
                // Clamped at zero, so dropped records the real change. Evidence 1 becomes 0 with
                // dropped = 1. Evidence 0 stays 0 with dropped = 0, while the fee is still charged
                // and the hire still counted.
                int dropTo = Math.Max(0, c.Evidence - 2);
                int dropped = c.Evidence - dropTo;
                c.Evidence = dropTo;
                // The fee was computed before this increment, so the first hire pays the base and
                // the second pays 1.5 times the base.
                int uses = 0; _saulUsesByCase.TryGetValue(c.Id, out uses);
                _saulUsesByCase[c.Id] = uses + 1;
                Toast("~b~Saul:~s~ \"Filed the motion. Lost some evidence in discovery. You owe me one.\" ~g~-$" + fee.ToString("N0") + "~s~");
                // Each step after payment has its own try, so a failure in one neither skips the
                // others nor turns an already-charged hire into a false return.
                try { OtbRepDimensions.OnLawyerUp(); } catch { }
                try
                {
                    OtbConvoLog.Log("Saul.hired", "case=" + c.Id + " fee=" + fee + " drop=" + dropped + " ev=" + c.Evidence);
                }
                catch { }
                try
                {
                    OtbPhoneApp.AddMessage(SAUL_FINGERPRINT, false,
                        "Done. Motion filed, case looking weaker. Tab is $" + fee.ToString("N0") + ". Hit me again if needed.");
                }
                catch { }
                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Saul.hire.ex", ex.Message); } catch { } return false; }
        }

        /// <summary>Total buyoff cost for the case — based on crime seriousness
        /// + current evidence + repeat uses. Hitting BUY OFF CASE closes the
        /// case fully: expensive but it's gone.</summary>
        public static int BuyOffFeeFor(OtbDetectiveCases.Case c)
        {
            // A null case costs 0, the same as the other two fee methods.
            if (c == null) return 0;
            int baseFee = 25000;
            // Serious crimes cost more to bury.
            string ck = (c.CrimeKind ?? "").ToLowerInvariant();
            // The kind is lowercased, so matching ignores letter case. Checks run in order and the
            // first match wins, so "vehicular homicide" is priced as homicide at 45,000. A kind
            // that matches none keeps the 25,000 base.
            if (ck.Contains("homicide")) baseFee = 45000;
            else if (ck.Contains("bombing")) baseFee = 80000;
            else if (ck.Contains("arson")) baseFee = 55000;
            else if (ck.Contains("vehicular")) baseFee = 35000;
            else if (ck.Contains("stabbing") || ck.Contains("blunt")) baseFee = 30000;
            else if (ck.Contains("beating")) baseFee = 28000;
            else if (ck.Contains("shooting")) baseFee = 30000;

            // Evidence escalates the deal — buying off a case the state's
            // 5/5 confident about is way more dangerous to handle.
            int ev = Math.Max(0, Math.Min(5, c.Evidence));
            // Evidence is clamped to 0..5 and each point adds 30%, so the multiplier runs from 1.0
            // to 2.5.
            float evMult = 1f + (ev * 0.30f);

            // Repeat-customer markup for each earlier use on this case.
            int uses = 0; try { _saulUsesByCase.TryGetValue(c.Id, out uses); } catch { }
            // Each earlier lawyer hire on this case adds 20%.
            float repMult = 1f + (uses * 0.20f);

            // Example: homicide at evidence 3 after one hire costs 45,000 × 1.9 × 1.2 = 102,600,
            // rounded to the nearest whole dollar.
            return (int)Math.Round(baseFee * evMult * repMult);
        }

        /// <summary>Hard-close the case. Evidence drops to 0 and the case is
        /// closed. Expensive.</summary>
        public static bool BuyOffCase(string caseId)
        {
            // Uses the same lookup, cash check and deduction as HireSaul. It neither reads nor
            // changes the hire count beyond pricing, and it does not check whether the case is
            // already closed.
            try
            {
                OtbDetectiveCases.Case c = FindCase(caseId);
                if (c == null) { Toast("~r~No active case found.~s~"); return false; }
                int fee = BuyOffFeeFor(c);
                int cash = 0; try { cash = Game.Player.Money; } catch { }
                if (cash < fee) { Toast("~r~Buyoff is $" + fee.ToString("N0") + ". You got $" + cash.ToString("N0") + ".~s~"); return false; }
                try { Game.Player.Money = cash - fee; } catch { }
                // Closed is what removes the case from the panel's list on the next tick; FindCase
                // can still find it by id.
                c.Closed = true;
                c.Evidence = 0;
                Toast("~b~Saul:~s~ \"Tab is paid. File's gone. We never spoke about " + (c.CrimeKind ?? "this") + ".\" ~g~-$" + fee.ToString("N0") + "~s~");
                try { OtbConvoLog.Log("Saul.buyoff", "case=" + c.Id + " fee=" + fee); } catch { }
                // Recorded in both the conversation log and the crash trail, each guarded on its
                // own.
                try { OtbCrashTrail.Log("LawyerService.buyoff", "case=" + c.Id + " fee=" + fee); } catch { }
                try
                {
                    OtbPhoneApp.AddMessage(SAUL_FINGERPRINT, false,
                        "Handled. $" + fee.ToString("N0") + " moved through the right hands. The " + (c.CrimeKind ?? "case") + " never happened, far as the file says. Watch yourself for a couple weeks — clean slate burns hot if the wrong cop notices.");
                }
                catch { }
                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Saul.buyoff.ex", ex.Message); } catch { } return false; }
        }

        /// <summary>
        /// Unlike the hire, this refuses a case already at zero evidence before charging anything.
        /// It lowers evidence by exactly one and sends no phone message.
        /// </summary>
        public static bool PayWitnessRecant(string caseId)
        {
            try
            {
                OtbDetectiveCases.Case c = FindCase(caseId);
                if (c == null) { Toast("~r~No active case found.~s~"); return false; }
                if (c.Evidence <= 0) { Toast("~o~No evidence to drop on that case.~s~"); return false; }
                int fee = WitnessFeeFor(c);
                int cash = 0; try { cash = Game.Player.Money; } catch { }
                if (cash < fee) { Toast("~r~Witness wants $" + fee.ToString("N0") + ". You got $" + cash.ToString("N0") + ".~s~"); return false; }
                try { Game.Player.Money = cash - fee; } catch { }
                c.Evidence = Math.Max(0, c.Evidence - 1);
                Toast("~g~Witness paid off~s~ — they're gonna 'forget what they saw'. ~g~-$" + fee.ToString("N0") + "~s~");
                try { OtbConvoLog.Log("Witness.paid", "case=" + c.Id + " fee=" + fee + " ev=" + c.Evidence); } catch { }
                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Witness.pay.ex", ex.Message); } catch { } return false; }
        }

        /// <summary>Called when a case escalates. Sends a DM from Saul once
        /// per case.</summary>
        public static void NotifySaulCaseEscalated(OtbDetectiveCases.Case c)
        {
            // The id is recorded before any message work, so if sending fails the case still
            // counts as notified and is never retried.
            if (c == null || _saulDmedCases.Contains(c.Id)) return;
            _saulDmedCases.Add(c.Id);
            try
            {
                // Creates or reuses the contact under the shared fingerprint before the message is
                // posted to that thread.
                try { OtbCore.GetOrCreateSynthetic(SAUL_FINGERPRINT, SAUL_NAME, "Civilian", SAUL_PHONE); } catch { }
                string body = "Saul Goodman, criminal defense. I'm seeing your name attached to the " + (c.CrimeKind ?? "case") +
                              (string.IsNullOrEmpty(c.ZoneLabel) ? "" : " in " + c.ZoneLabel) +
                              ". Evidence is climbing. I can make this go away — $" + LawyerFeeFor(c).ToString("N0") +
                              " for the motion. Press ~b~Shift+L~s~ to open my menu when you ready.";
                try { OtbPhoneApp.AddMessage(SAUL_FINGERPRINT, false, body); } catch { }
                try { UI.Notify("~b~Saul Goodman~s~ just DMed you. Press ~b~Shift+L~s~ to deal."); } catch { }
                try { OtbConvoLog.Log("Saul.dm.sent", "case=" + c.Id + " ev=" + c.Evidence); } catch { }
            }
            catch { }
        }

        /// <summary>External hook that opens the menu from outside this
        /// class.</summary>
        public static void OpenExternal()
        {
            // Opens the panel on the first row, like the Shift+L toggle, but leaves the press-edge
            // flags as they are; the next OnTick draws the panel.
            try { _menuOpen = true; _menuSelectedCaseIdx = 0; } catch { }
        }

        // ---------------- custom in-game menu ----------------
        // Hand-built panel: Shift+L toggles, D-pad up/down or number keys
        // pick a case, hotkeys act on the selected case.
        private static bool _shiftLHeldLastFrame = false;
        /// <summary>
        /// Panel state persists across ticks. Only the Shift+L toggle, OpenExternal and the close
        /// keys change the open flag.
        /// </summary>
        private static bool _menuOpen = false;
        private static int _menuSelectedCaseIdx = 0;
        /// <summary>
        /// Previous-frame key states for edge detection, so holding a key fires its action once
        /// rather than on every tick.
        /// </summary>
        private static bool _hkLHeldLastFrame = false;
        private static bool _hkWHeldLastFrame = false;
        private static bool _hkBHeldLastFrame = false;
        /// <summary>
        /// One flag per digit key 1–9, indexed by row.
        /// </summary>
        private static readonly bool[] _numKeyHeld = new bool[9];

        /// <summary>
        /// Runs in a fixed order: toggle, early return when closed, control suppression, close
        /// checks, list rebuild, selection, actions, then drawing. Pad input needs no held flags
        /// here because PadPressed already uses just-pressed checks.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // Shift+L toggle — fires on the press edge.
                bool shift = false; bool ll = false;
                try { shift = Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey); } catch { }
                try { ll = Game.IsKeyPressed(System.Windows.Forms.Keys.L); } catch { }
                bool shiftL = shift && ll;
                // Flips only on the frame the combo becomes held. Without the stored flag, holding
                // Shift+L would flip the panel every frame.
                if (shiftL && !_shiftLHeldLastFrame)
                {
                    _menuOpen = !_menuOpen;
                    if (_menuOpen) _menuSelectedCaseIdx = 0;
                }
                _shiftLHeldLastFrame = shiftL;

                // Everything below runs only while the panel is open. That includes control
                // suppression, which must be repeated each frame to stay in effect.
                if (!_menuOpen) return;

                // Suppress game controls while panel is open.
                SuppressMenuControls();

                // Close paths: Esc keyboard or phone / frontend cancel on the pad.
                try
                {
                    // Escape is a plain held check, so the panel closes on the first frame it is
                    // down. Reopening needs the toggle or OpenExternal again.
                    if (Game.IsKeyPressed(System.Windows.Forms.Keys.Escape) || PadPressed(GTA.Control.PhoneCancel) || PadPressed(GTA.Control.FrontendCancel)) { _menuOpen = false; return; }
                }
                catch { }

                // Active cases list. Excludes already-closed cases.
                List<OtbDetectiveCases.Case> open = new List<OtbDetectiveCases.Case>();
                try
                {
                    // Rebuilt every tick, so row indices always refer to this frame's order; null
                    // and closed cases are skipped.
                    foreach (OtbDetectiveCases.Case c in OtbDetectiveCases.AllCases())
                    {
                        if (c == null || c.Closed) continue;
                        open.Add(c);
                    }
                }
                catch { }

                // D-pad scroll on case list.
                if (open.Count > 0)
                {
                    // Clamps first because the list can shrink between frames, e.g. after a buyoff
                    // closes a case and leaves the stored index past the end.
                    if (_menuSelectedCaseIdx >= open.Count) _menuSelectedCaseIdx = open.Count - 1;
                    if (_menuSelectedCaseIdx < 0) _menuSelectedCaseIdx = 0;
                    // Selection wraps around: with 3 cases, up from row 0 gives (0 - 1 + 3) % 3 =
                    // 2, and down from row 2 gives 0.
                    if (PadPressed(GTA.Control.PhoneUp) || PadPressed(GTA.Control.FrontendUp))
                        _menuSelectedCaseIdx = (_menuSelectedCaseIdx - 1 + open.Count) % open.Count;
                    if (PadPressed(GTA.Control.PhoneDown) || PadPressed(GTA.Control.FrontendDown))
                        _menuSelectedCaseIdx = (_menuSelectedCaseIdx + 1) % open.Count;
                }

                // Keyboard number keys jump directly to case row.
                for (int i = 0; i < Math.Min(9, open.Count); i++)
                {
                    // The digit keys are consecutive enum values, so D1 + i yields D1..D9. Keys
                    // for rows beyond the list are not polled, and their flags keep their last
                    // state.
                    System.Windows.Forms.Keys k = System.Windows.Forms.Keys.D1 + i;
                    bool down = false;
                    try { down = Game.IsKeyPressed(k); } catch { }
                    bool wasDown = _numKeyHeld[i];
                    // Only the press edge selects; holding a digit does nothing further.
                    if (down && !wasDown) _menuSelectedCaseIdx = i;
                    _numKeyHeld[i] = down;
                }

                // Action triggers on selected case row:
                //   L / pad select or accept  → Saul HIRE
                //   W / pad X                 → Witness PAY OFF (small bribe)
                //   B / pad Y                 → BUY OFF CASE (full close, expensive)
                if (open.Count > 0 && _menuSelectedCaseIdx < open.Count)
                {
                    // The list was built before any action runs, so a case closed by an action
                    // this tick is still drawn until the next rebuild.
                    OtbDetectiveCases.Case sel = open[_menuSelectedCaseIdx];
                    bool lKey = false, wKey = false, bKey = false;
                    try
                    {
                        // Holding Shift blocks the plain hotkeys, so the Shift+L toggle press is
                        // not also read as L for hire.
                        lKey = Game.IsKeyPressed(System.Windows.Forms.Keys.L) && !Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey);
                        wKey = Game.IsKeyPressed(System.Windows.Forms.Keys.W) && !Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey);
                        bKey = Game.IsKeyPressed(System.Windows.Forms.Keys.B) && !Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey);
                    }
                    catch { }
                    // Keyboard hotkeys fire on the press edge; pad controls fire through their own
                    // just-pressed checks.
                    if ((lKey && !_hkLHeldLastFrame) || PadPressed(GTA.Control.PhoneSelect) || PadPressed(GTA.Control.FrontendAccept))
                        HireSaul(sel.Id);
                    if ((wKey && !_hkWHeldLastFrame) || PadPressed(GTA.Control.FrontendX))
                        PayWitnessRecant(sel.Id);
                    if ((bKey && !_hkBHeldLastFrame) || PadPressed(GTA.Control.FrontendY))
                        BuyOffCase(sel.Id);
                    // Stores the raw L state, not lKey. After Shift+L opens the panel this flag is
                    // true, so releasing Shift while L is still down is not a fresh L press and
                    // does not hire.
                    _hkLHeldLastFrame = ll;
                    _hkWHeldLastFrame = wKey;
                    _hkBHeldLastFrame = bKey;
                }

                // Drawn after the actions, so fee labels already reflect any evidence change made
                // this frame.
                DrawMenu(open);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("LawyerService.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Works in pixel coordinates on a 600-wide panel, converted by the sprite helpers. Rows
        /// are stacked 40 px apart from y = 100, up to nine of them, matching the digit keys.
        /// </summary>
        private static void DrawMenu(List<OtbDetectiveCases.Case> open)
        {
            try
            {
                // Top-left panel.
                DrawRect(0, 0, 600, 340, Color.FromArgb(235, 12, 14, 20));
                DrawRect(0, 340, 600, 2, Color.FromArgb(255, 224, 60, 60));

                DrawText("SAUL GOODMAN — CRIMINAL DEFENSE", 20, 14, 0.7f, Color.FromArgb(255, 224, 60, 60), GTA.UI.Font.Pricedown);
                DrawText("press [1-9] pick case · [L] hire Saul · [W] pay witness · [B] buy off case · [Esc] close",
                    20, 60, 0.28f, Color.FromArgb(255, 168, 178, 192));

                int y = 100;
                // With no open cases the panel shows only the header and this line, and returns
                // before the cash line.
                if (open.Count == 0)
                {
                    DrawText("No active cases. Sleep easy. (or go catch one)", 20, y, 0.42f, Color.FromArgb(255, 168, 178, 192));
                    return;
                }

                int cash = 0;
                try { cash = Game.Player.Money; } catch { }

                for (int i = 0; i < Math.Min(9, open.Count); i++)
                {
                    OtbDetectiveCases.Case c = open[i];
                    bool isSel = (i == _menuSelectedCaseIdx);
                    Color rowBg = isSel ? Color.FromArgb(255, 38, 44, 56) : Color.FromArgb(255, 22, 25, 31);
                    DrawRect(16, y, 568, 36, rowBg);
                    if (isSel) DrawRect(16, y, 4, 36, Color.FromArgb(255, 224, 60, 60));

                    string rowLabel = (i + 1) + ". " + (c.CrimeKind ?? "case") + " in " + (string.IsNullOrEmpty(c.ZoneLabel) ? "Los Santos" : c.ZoneLabel)
                                      + "  [evidence " + c.Evidence + "/5]";
                    DrawText(rowLabel, 28, y + 8, 0.36f, isSel ? Color.FromArgb(255, 224, 60, 60) : Color.FromArgb(255, 236, 240, 246), GTA.UI.Font.ChaletComprimeCologne);

                    // All three fees are recomputed per row each frame, so they follow the current
                    // evidence and hire count.
                    int saulFee = LawyerFeeFor(c);
                    int witnessFee = WitnessFeeFor(c);
                    int buyOff = BuyOffFeeFor(c);
                    string fees = "Saul $" + saulFee.ToString("N0") + " (-2 ev)   ·   Witness $" + witnessFee.ToString("N0") + " (-1 ev)   ·   Buy off $" + buyOff.ToString("N0") + " (CLOSE)";
                    DrawText(fees, 28, y + 22, 0.26f, Color.FromArgb(255, 168, 178, 192));
                    y += 40;
                }

                DrawText("Your cash: $" + cash.ToString("N0"), 20, 310, 0.34f, Color.FromArgb(255, 80, 200, 120), GTA.UI.Font.ChaletComprimeCologne);
            }
            catch { }
        }

        /// <summary>
        /// Scans every case, closed ones included, in a linear pass. Returns null when nothing
        /// matches or when enumeration throws.
        /// </summary>
        private static OtbDetectiveCases.Case FindCase(string caseId)
        {
            try
            {
                foreach (OtbDetectiveCases.Case c in OtbDetectiveCases.AllCases())
                    if (c != null && c.Id == caseId) return c;
            }
            catch { }
            return null;
        }

        private static void Toast(string s)
        {
            try { UI.Notify(s); } catch { }
        }

        // Menu input: checks both enabled and disabled just-pressed on
        // control groups 2 and 0.
        private static bool PadPressed(GTA.Control control)
        {
            // A control disabled by SuppressMenuControls or elsewhere reports only through the
            // disabled variant, which is why both variants are checked.
            try { return Compat.GameCompat.IsControlJustPressed(2, control) || Compat.GameCompat.IsDisabledControlJustPressed(2, control) || Compat.GameCompat.IsControlJustPressed(0, control) || Compat.GameCompat.IsDisabledControlJustPressed(0, control); }
            catch { return false; }
        }

        // Disable game controls that clash with the menu while it's open.
        private static void SuppressMenuControls()
        {
            try
            {
                // These are disabled on control group 0. A disable lasts only for the current
                // frame, which is why OnTick calls this on every tick while the panel is open.
                int[] ids = { 24, 25, 263, 264, 37, 69, 68, 27, 201, 202, 188, 187, 203, 204 };
                for (int i = 0; i < ids.Length; i++)
                {
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, ids[i], true);
                }
            }
            catch { }
        }

        private static void DrawRect(int x, int y, int w, int h, System.Drawing.Color color)
        {
            try
            {
                // Any drawing failure is swallowed, so one bad rectangle does not stop the rest of
                // the panel.
                OtbUiSprites.FillRect(x, y, w, h, color);
            }
            catch { }
        }

        private static void DrawText(string text, int x, int y, float scale, System.Drawing.Color color, GTA.UI.Font font = GTA.UI.Font.ChaletLondon)
        {
            try
            {
                // An empty string draws nothing and skips all the native text setup calls.
                if (string.IsNullOrEmpty(text)) return;
                float nx = OtbUiSprites.NormX(x);
                float ny = OtbUiSprites.NormY(y);
                int f = 0;
                // Maps the font enum to the native font index. Any font not listed falls back to
                // index 0, the same as ChaletLondon.
                switch (font)
                {
                    case GTA.UI.Font.ChaletLondon: f = 0; break;
                    case GTA.UI.Font.HouseScript: f = 1; break;
                    case GTA.UI.Font.Monospace: f = 2; break;
                    case GTA.UI.Font.ChaletComprimeCologne: f = 4; break;
                    case GTA.UI.Font.Pricedown: f = 7; break;
                    default: f = 0; break;
                }
                // These setters configure only the next text command, so they must run on every
                // call before BEGIN/END.
                Function.Call(Hash.SET_TEXT_FONT, f);
                float finalScale = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, finalScale, finalScale);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_DROP_SHADOW);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                // Displays the text as given, passed through the STRING format with a player-name
                // substring component.
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, nx, ny);
            }
            catch { }
        }
    }
}
