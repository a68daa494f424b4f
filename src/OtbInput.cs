// OnTheBlock — global input: keyboard keys plus phone/frontend controller controls.
// Press checks are edge-triggered; scroll checks report the held state from Tick().

using System.Windows.Forms;
using GTA;
using Control = GTA.Control;

namespace RaldaLia
{
    /// <summary>
    /// Two polling styles meet here. Scroll and phone-open read values that Tick stored, so Tick
    /// must run each frame before those getters are read. Every other *Pressed method samples input
    /// itself and compares it with its own previous call, so each should be polled once per frame;
    /// a second call in the same frame returns false.
    /// </summary>
    internal static class OtbInput
    {
        // Phone opening policy: keyboard defaults to LEFT, D-pad left optional.
        public static bool PhoneOpenDpad = true;
        public static Keys PhoneOpenKey = Keys.Left;
        public static bool PhoneOpenEnabled = true;

        /// <summary>
        /// Each *WasDown flag holds what its method saw on its previous call, and only that method
        /// updates it.
        /// </summary>
        private static bool _phoneOpenKeyWasDown, _cancelKeyWasDown, _tabKeyWasDown, _prevTabKeyWasDown,
            _acceptKeyWasDown, _backKeyWasDown, _likeKeyWasDown, _retweetKeyWasDown, _replyKeyWasDown,
            _composeKeyWasDown, _pageUpKeyWasDown, _pageDownKeyWasDown, _moreKeyWasDown, _deleteKeyWasDown,
            _upHeld, _downHeld, _phoneOpenHeld;

        public static void Tick()
        {
            // Arrow keys plus phone/frontend up/down controls for controller scroll.
            _upHeld = KeyHeld(Keys.Up) || ControlHeld(Control.PhoneUp)
                || ControlHeld(Control.FrontendUp);
            _downHeld = KeyHeld(Keys.Down) || ControlHeld(Control.PhoneDown)
                || ControlHeld(Control.FrontendDown);
            // With PhoneOpenEnabled false this stays false, so PhoneOpenPressed cannot fire and
            // its edge flag is cleared.
            _phoneOpenHeld = PhoneOpenEnabled && (KeyHeld(PhoneOpenKey)
                || (PhoneOpenDpad && ControlHeld(Control.PhoneLeft)));
        }

        /// <summary>
        /// Runs Edge on the value Tick sampled, so a second call without a Tick in between returns
        /// false even while the key stays down.
        /// </summary>
        public static bool PhoneOpenPressed() { return Edge(_phoneOpenHeld, ref _phoneOpenKeyWasDown); }
        /// <summary>
        /// The keyboard side is level (held) and the controller side is already just-pressed, and
        /// Edge runs over their OR. Holding either one reports a single press until it is released.
        /// </summary>
        public static bool CancelPressed() { bool b = KeyHeld(Keys.Escape) || ControlPressed(Control.PhoneCancel); return Edge(b, ref _cancelKeyWasDown); }
        // Keyboard Backspace = step back one screen. Edge-triggered.
        public static bool BackPressed() { bool b = KeyHeld(Keys.Back); return Edge(b, ref _backKeyWasDown); }
        // Tab on keyboard, RB on Xbox / R1 on PS4.
        public static bool TabPressed() { bool b = KeyHeld(Keys.Tab) || ControlPressed(Control.FrontendRb); return Edge(b, ref _tabKeyWasDown); }
        // Previous station: LB / L1.
        public static bool PrevTabPressed() { bool b = ControlPressed(Control.FrontendLb); return Edge(b, ref _prevTabKeyWasDown); }
        public static bool ScrollUpHeld() { return _upHeld; }
        public static bool ScrollDownHeld() { return _downHeld; }
        /// <summary>
        /// PhoneSelect and FrontendAccept are also read by ReplyPressed, so one controller press
        /// can make both Accept and Reply true in the same frame.
        /// </summary>
        public static bool AcceptPressed() { bool b = KeyHeld(Keys.Return) || ControlPressed(Control.PhoneSelect) || ControlPressed(Control.FrontendAccept); return Edge(b, ref _acceptKeyWasDown); }
        public static bool LikePressed() { bool b = KeyHeld(Keys.L) || ControlPressed(Control.PhoneOption); return Edge(b, ref _likeKeyWasDown); }
        public static bool RetweetPressed() { bool b = KeyHeld(Keys.R) || ControlPressed(Control.PhoneExtraOption); return Edge(b, ref _retweetKeyWasDown); }
        /// <summary>
        /// Keyboard A is the only input that tells Reply apart from Accept.
        /// </summary>
        public static bool ReplyPressed() { bool b = KeyHeld(Keys.A) || ControlPressed(Control.PhoneSelect) || ControlPressed(Control.FrontendAccept); return Edge(b, ref _replyKeyWasDown); }
        public static bool ComposePressed() { bool b = KeyHeld(Keys.T) || ControlPressed(Control.FrontendPause); return Edge(b, ref _composeKeyWasDown); }
        public static bool PageUpPressed() { bool b = KeyHeld(Keys.PageUp); return Edge(b, ref _pageUpKeyWasDown); }
        public static bool PageDownPressed() { bool b = KeyHeld(Keys.PageDown); return Edge(b, ref _pageDownKeyWasDown); }
        public static bool MorePressed() { bool b = KeyHeld(Keys.Y) || ControlPressed(Control.PhoneRight); return Edge(b, ref _moreKeyWasDown); }
        public static bool DeletePressed() { bool b = KeyHeld(Keys.Delete); return Edge(b, ref _deleteKeyWasDown); }

        public static bool IsKeyboardPhoneOpenKey(KeyEventArgs e)
        {
            // A null event or any held Shift, Ctrl or Alt gives false, so only the bare key
            // counts.
            return e != null && e.KeyCode == PhoneOpenKey && !e.Shift && !e.Control && !e.Alt;
        }

        /// <summary>
        /// For example, with the key down and was false, the result is true and was becomes true.
        /// The next call while still down gives false, and after release was goes back to false,
        /// ready for the next press.
        /// </summary>
        private static bool Edge(bool now, ref bool was) { bool hit = now && !was; was = now; return hit; }

        // --- input helpers: cheap, exception-free probes ------------------
        private static bool KeyHeld(Keys key)
        {
            // Any exception from the game call reads as "not pressed", so a failed probe never
            // throws into the caller.
            try { return Game.IsKeyPressed(key); } catch { return false; }
        }

        // Checks the frontend input group (2) as well as the gameplay group (0),
        // enabled or disabled.
        private static bool ControlPressed(Control control)
        {
            try {
                return Compat.GameCompat.IsControlJustPressed(2, control)
                    || Compat.GameCompat.IsDisabledControlJustPressed(2, control)
                    || Compat.GameCompat.IsControlJustPressed(0, control)
                    || Compat.GameCompat.IsDisabledControlJustPressed(0, control);
            } catch { return false; }
        }

        // Held (not edge) — for the scroll controls.
        private static bool ControlHeld(Control control)
        {
            try {
                // Same four-way check as ControlPressed, but using the held state, so it stays
                // true for every frame the control is down.
                return Compat.GameCompat.IsControlPressed(2, control)
                    || Compat.GameCompat.IsDisabledControlPressed(2, control)
                    || Compat.GameCompat.IsControlPressed(0, control)
                    || Compat.GameCompat.IsDisabledControlPressed(0, control);
            } catch { return false; }
        }
    }
}
