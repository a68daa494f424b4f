/*
 * Runs one voiced price negotiation at a time, kept in static fields: the partner, her latest
 * quote, the deal that stands, the tiers she refused and the time of the last activity.
 * BeginNegotiation, or any of the quote, accept and refuse handlers when nothing is open, starts a
 * negotiation through Open; each handler refreshes the idle clock. IsActive ends it after 90 s
 * without activity, and OnTick ends it when either person dies or disappears, they stop sharing a
 * car, or the car moves off. BuildContextSection feeds the current state back into her dialog
 * prompt, and TryHandleVoiceStartCommand closes the negotiation and hands the accepted tier and
 * price to OtbCarIntimacy.Trigger.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Voiced negotiation of the in-car service through Live Dialog. When the player stops with a
    /// woman who has agreed a price, OtbCarIntimacyMenu hands the stop here instead of showing
    /// its subtitle menu. She quotes, accepts or refuses acts through the quote_service /
    /// accept_service / refuse_act actions; once a deal stands, the player's "do it" starts the
    /// scene through OtbCarIntimacy.
    /// </summary>
    internal static class OtbCarServiceNegotiation
    {
        public static bool Enabled = true;

        /// <summary>
        /// Measured from _lastActivityAtMs, which Open and each quote, accept and refuse handler
        /// reset; a start phrase that does not match leaves the clock alone.
        /// </summary>
        private const int IDLE_TIMEOUT_MS = 90000;

        private static bool _active = false;
        /// <summary>
        /// Kept next to _partner so that ownership checks compare handles rather than Ped objects.
        /// </summary>
        private static int _partnerHandle = 0;
        private static Ped _partner = null;
        private static int _lastActivityAtMs = 0;
        /// <summary>
        /// The price already paid through OtbMaterialistic, read once at the start; it is only
        /// spoken in her opening line and logged.
        /// </summary>
        private static int _agreedAtStart = 0;
        private static OtbCarIntimacy.Service? _quoted = null;
        private static int _quotedPrice = 0;
        /// <summary>
        /// Null means no deal stands, and TryHandleVoiceStartCommand refuses to start a scene
        /// without one.
        /// </summary>
        private static OtbCarIntimacy.Service? _accepted = null;
        private static int _acceptedPrice = 0;
        /// <summary>
        /// Accepting a tier removes it from this set and refusing adds it, so the last word on a
        /// tier wins.
        /// </summary>
        private static readonly HashSet<OtbCarIntimacy.Service> _refused = new HashSet<OtbCarIntimacy.Service>();

        /// <summary>
        /// A phrase counts when it is the whole line, begins the line followed by a space, or
        /// appears after a space. For example, "okay let's do it now" matches through " let's do
        /// it".
        /// </summary>
        private static readonly string[] START_PHRASES = new string[]
        {
            "do it", "let's do it", "lets do it", "let's go", "lets go", "go ahead", "start",
            "come here", "get to it", "get to work", "take care of me"
        };

        /// <summary>
        /// Reading this can end the negotiation with a notice, so a call made only to check the
        /// state may also close it.
        /// </summary>
        public static bool IsActive()
        {
            if (!_active) return false;
            if (Environment.TickCount - _lastActivityAtMs > IDLE_TIMEOUT_MS) { End("timeout", true); return false; }
            return true;
        }

        private static bool IsActiveFor(Ped p)
        {
            try { return p != null && IsActive() && p.Handle == _partnerHandle; }
            catch { return false; }
        }

        /// <summary>
        /// Opens the voiced negotiation with the partner in the player's car. False when it
        /// cannot start, so the caller falls back to the subtitle menu.
        /// </summary>
        public static bool BeginNegotiation(Ped p)
        {
            if (!Enabled || p == null) return false;
            try
            {
                // While a negotiation is open, this returns true only for the same partner. Any
                // other ped gets false and falls back to the menu, and the open negotiation is
                // left untouched.
                if (IsActive()) return IsActiveFor(p);
                if (!p.Exists() || p.IsDead) return false;
                bool started = false;
                // Without a hands-free Live Dialog session nothing is opened and the caller shows
                // the subtitle menu.
                try { started = PremiumLiveDialog.TryStartHandsfreeWithPed(p); } catch { }
                if (!started) return false;
                Open(p);
                // Read after Open, because Open resets _agreedAtStart to 0. With no agreed price
                // her line names $0.
                try { _agreedAtStart = OtbMaterialistic.GetAgreedPrice(p); } catch { }
                try
                {
                    PremiumLiveDialog.SpeakContextualSceneBeatPublic(p,
                        "The player just parked the car with you in it. He already paid you $" + _agreedAtStart +
                        ". Ask him, in your own way, what he wants for it: hand, head or the full thing.");
                }
                catch { }
                try { UI.ShowSubtitle("~p~Talk it out:~s~ say what you want — hand, head or full.", 5000); } catch { }
                try { OtbCrashTrail.Log("CarServiceNeg.begin", "agreed=$" + _agreedAtStart); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarServiceNeg.begin.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Clears every piece of deal state, so a new negotiation never inherits a quote, deal or
        /// refusal from an earlier one.
        /// </summary>
        private static void Open(Ped p)
        {
            _active = true;
            _partner = p;
            _partnerHandle = p.Handle;
            _lastActivityAtMs = Environment.TickCount;
            _agreedAtStart = 0;
            _quoted = null; _quotedPrice = 0;
            _accepted = null; _acceptedPrice = 0;
            _refused.Clear();
        }

        private static void End(string why, bool notify)
        {
            // Returns early when nothing is open, so the timeout in IsActive and the checks in
            // OnTick cannot log or notify twice.
            if (!_active) return;
            _active = false;
            _partner = null;
            _partnerHandle = 0;
            // The prices are left as they are, but they are only read while their tier field is
            // non-null.
            _quoted = null; _accepted = null;
            _refused.Clear();
            if (notify) { try { UI.Notify("~c~Car talk over.~s~"); } catch { } }
            try { OtbCrashTrail.Log("CarServiceNeg.end", why); } catch { }
        }

        public static void OnTick()
        {
            if (!_active) return;
            try
            {
                if (!IsActive()) return;
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) { End("player", false); return; }
                if (_partner == null || !_partner.Exists() || _partner.IsDead) { End("partner_gone", true); return; }
                // While any car scene runs, the seating and speed checks are skipped and the
                // negotiation stays open.
                if (OtbCarIntimacy.IsActive()) return;
                Vehicle pv = null, hv = null;
                try { pv = player.CurrentVehicle; hv = _partner.CurrentVehicle; } catch { }
                if (pv == null || hv == null || !pv.Equals(hv)) { End("left_car", true); return; }
                float speed = 0f;
                try { speed = pv.Speed; } catch { }
                // Any vehicle speed above 3 ends the talk as driving off.
                if (speed > 3f) End("drove_off", true);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("CarServiceNeg.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>Reads a service tier from the action's service_tier / anim_clip text.</summary>
        public static OtbCarIntimacy.Service? ParseAct(string clip)
        {
            string t = (clip ?? "").Trim().ToLowerInvariant();
            if (t.Length == 0) return null;
            // The order of the tests decides overlaps. Full is checked first, so "full_head" gives
            // Full. Mid's "blow" is checked before Low's "low", so "blowjob" gives Mid rather than
            // Low.
            if (t.Contains("full") || t.Contains("sex") || t.Contains("anal") || t.Contains("high")) return OtbCarIntimacy.Service.Full;
            if (t.Contains("head") || t.Contains("oral") || t.Contains("blow") || t.Contains("mid")) return OtbCarIntimacy.Service.Mid;
            if (t.Contains("hand") || t.Contains("low")) return OtbCarIntimacy.Service.Low;
            return null;
        }

        /// <summary>
        /// tip is the price she names for the tier.
        /// </summary>
        public static void OnQuoteService(Ped p, OtbCarIntimacy.Service s, int tip)
        {
            try
            {
                if (!Enabled || p == null) return;
                // An action for a ped with no open negotiation opens one for her, and
                // _agreedAtStart stays 0 on this path. If a negotiation for another ped is open,
                // the action is ignored.
                if (!IsActiveFor(p)) { if (IsActive()) return; Open(p); }
                _quoted = s;
                _quotedPrice = tip;
                _lastActivityAtMs = Environment.TickCount;
                try { UI.ShowSubtitle("~y~Quote:~s~ " + Label(s) + " $" + tip, 3500); } catch { }
            }
            catch { }
        }

        public static void OnAcceptDeal(Ped p, OtbCarIntimacy.Service s, int tip)
        {
            try
            {
                if (!Enabled || p == null) return;
                if (!IsActiveFor(p)) { if (IsActive()) return; Open(p); }
                // A new acceptance replaces any earlier deal, whatever its tier.
                _accepted = s;
                _acceptedPrice = tip;
                // Accepting a tier she refused earlier withdraws that refusal.
                _refused.Remove(s);
                _lastActivityAtMs = Environment.TickCount;
                try { OtbCore.NoteKeyEvent(p, "Agreed to " + Label(s).ToLowerInvariant() + " in the car for $" + tip + "."); } catch { }
                try { UI.Notify("~g~Deal:~s~ " + Label(s) + " for $" + tip + ". Say ~b~\"let's do it\"~s~ to start."); } catch { }
            }
            catch { }
        }

        public static void OnRefuseAct(Ped p, OtbCarIntimacy.Service s, string why)
        {
            try
            {
                if (!Enabled || p == null) return;
                if (!IsActiveFor(p)) { if (IsActive()) return; Open(p); }
                _refused.Add(s);
                // Only the refused tier is cleared. A standing Head deal at $300 survives a
                // refusal of Hand.
                if (_accepted == s) { _accepted = null; _acceptedPrice = 0; }
                if (_quoted == s) { _quoted = null; _quotedPrice = 0; }
                _lastActivityAtMs = Environment.TickCount;
                try { OtbCore.NoteKeyEvent(p, "Refused " + Label(s).ToLowerInvariant() + " in the car" + (string.IsNullOrWhiteSpace(why) ? "." : ": " + why.Trim())); } catch { }
                try { UI.Notify("~r~She won't do " + Label(s).ToLowerInvariant() + ".~s~" + (string.IsNullOrWhiteSpace(why) ? "" : " " + why.Trim())); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Once a deal stands, a "let's do it" from the player starts the scene right away. The
        /// line is consumed (true) only when the scene was handed to OtbCarIntimacy.
        /// </summary>
        public static bool TryHandleVoiceStartCommand(Ped p, string text)
        {
            try
            {
                // A start phrase is ignored until she has accepted a deal.
                if (!Enabled || !IsActiveFor(p) || _accepted == null) return false;
                string t = (text ?? "").Trim().ToLowerInvariant();
                if (t.Length == 0) return false;
                bool start = false;
                foreach (var ph in START_PHRASES)
                    if (t == ph || t.StartsWith(ph + " ") || t.Contains(" " + ph)) { start = true; break; }
                if (!start) return false;
                // The tier and price are copied first because End nulls the deal fields.
                OtbCarIntimacy.Service s = _accepted.Value;
                int price = _acceptedPrice;
                // The negotiation closes before Trigger runs, and true is returned even when
                // Trigger then stops for lack of cash or a shared car.
                End("start", false);
                // Trigger charges only what exceeds the price already agreed. A $500 deal with
                // $300 prepaid takes $200 now.
                OtbCarIntimacy.Trigger(p, s, price);
                return true;
            }
            catch { return false; }
        }

        public static string BuildContextSection(Ped p)
        {
            try
            {
                if (!Enabled || p == null) return "";
                bool mine = IsActiveFor(p);
                int agreed = 0;
                try { agreed = OtbMaterialistic.GetAgreedPrice(p); } catch { }
                // With no open negotiation for her and nothing prepaid, no block is added to her
                // prompt.
                if (!mine && agreed <= 0) return "";
                // Without a running negotiation the block is for a woman sitting in the player's car.
                if (!mine)
                {
                    Ped player = LSL.player?.Character;
                    Vehicle pv = null, hv = null;
                    try { pv = player?.CurrentVehicle; hv = p.CurrentVehicle; } catch { }
                    // Without an open negotiation, the block is only written while she and the
                    // player share a vehicle.
                    if (pv == null || hv == null || !pv.Equals(hv)) return "";
                }
                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== IN-CAR SERVICE NEGOTIATION (ACTIVE) ===");
                sb.AppendLine("You are parked in the player's car with him. He wants something physical from you and it is about money.");
                // Tells her the prepaid amount counts toward the price, which matches the
                // subtraction done in OtbCarIntimacy.Trigger.
                if (agreed > 0) sb.AppendLine("He already paid you $" + agreed + " earlier; that counts toward whatever price you agree now.");
                sb.AppendLine("Services: hand (usual $" + OtbCarIntimacy.PaidCost(OtbCarIntimacy.Service.Low) + "), head (usual $" + OtbCarIntimacy.PaidCost(OtbCarIntimacy.Service.Mid) + "), full (usual $" + OtbCarIntimacy.PaidCost(OtbCarIntimacy.Service.Full) + "). You set your own price.");
                if (mine && _quoted != null) sb.AppendLine("Your last quote: " + Label(_quoted.Value).ToLowerInvariant() + " for $" + _quotedPrice + ".");
                // Names the car_intimate action for the accepted tier and its price, so she starts
                // the same deal she agreed to.
                if (mine && _accepted != null) sb.AppendLine("DEAL STANDS: " + Label(_accepted.Value).ToLowerInvariant() + " for $" + _acceptedPrice + ". If he says to start, use car_intimate_" + (_accepted.Value == OtbCarIntimacy.Service.Low ? "low" : _accepted.Value == OtbCarIntimacy.Service.Mid ? "mid" : "full") + " with price " + _acceptedPrice + ".");
                if (mine && _refused.Count > 0)
                {
                    var list = new List<string>();
                    // Listed in HashSet enumeration order, which is not guaranteed to be the order
                    // of refusal.
                    foreach (var r in _refused) list.Add(Label(r).ToLowerInvariant());
                    sb.AppendLine("You already refused: " + string.Join(", ", list) + ". Do not cave on it without a real reason.");
                }
                sb.AppendLine("Use quote_service to name a price, accept_service when you agree, refuse_act when you won't do that act; always set service_tier=hand|head|full and price.");
                sb.AppendLine("You are free to say no, haggle, or tell him to drive. Talk like yourself, not like a menu.");
                sb.AppendLine();
                return sb.ToString();
            }
            catch { return ""; }
        }

        private static string Label(OtbCarIntimacy.Service s)
        {
            // Any value other than Low or Mid is labelled Full.
            return s == OtbCarIntimacy.Service.Low ? "Hand" : s == OtbCarIntimacy.Service.Mid ? "Head" : "Full";
        }
    }
}
