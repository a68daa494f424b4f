/*
 * Draws a full-screen social phone with native GTA rect and text calls, driven by OnTick, which is
 * meant to run once per frame. Each tick first runs guard checks that can force the phone shut. It
 * then reads the open toggle through OtbInput with a debounce. While the phone is open, it
 * disables gameplay controls and runs HandleKeyInput, then Render. Seven tabs share static cursor
 * fields: input handlers move the cursors, and render methods clamp them against fresh snapshots
 * from OtbTwitterFeed, OtbPhoneApp, OtbPaymentsHub and the clique and crew classes, writing row
 * counts back for the next frame's input. Actions go to those classes and are reported through
 * OtbToast.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.IO;
using GTA;
using GTA.UI;
using GTA.Native;
using Font = GTA.UI.Font;

namespace RaldaLia
{
    // BIG phone UI. Native GTA rendering -> looks like the in-game MP
    // phone, NOT DOM/CSS. Sits on top of the OTB Web feed snapshot; same data,
    // different presentation.
    internal static class OtbBigPhoneUI
    {
        /// <summary>
        /// OnTick reads this to decide whether to handle input and draw. Several places set it
        /// false, including HOOD and MORE actions that close the phone before opening another
        /// screen.
        /// </summary>
        public static bool IsOpen = false;
        /// <summary>
        /// When false, OnTick returns on its first line, so neither input polling, the guards nor
        /// rendering run.
        /// </summary>
        public static bool CanonicalPhoneEnabled = true;
        /// <summary>
        /// SwitchTab wraps with a hard-coded modulo 7, and RenderLeftNav lays out one button per
        /// member in this order, so adding or reordering members means updating both.
        /// </summary>
        private enum Tab { Feed, DMs, Contacts, Rep, Money, Hood, More }

        // ===== INTERACTIVE UI TOKENS ========================
        private const float REF_W = 1920f;
        /// <summary>
        /// Together with REF_W this is the design canvas. DrawRect and DrawText convert these units
        /// through OtbUiSprites, and RenderMoreMenu, RenderOnboarding and RenderFooterHints centre
        /// or anchor against these values.
        /// </summary>
        private const float REF_H = 1080f;

        /// <summary>
        /// Palette tokens are resolved once when the type initialises. Most alias OtbDesign, so a
        /// design change flows through, while the explicit ARGB values stay fixed. Per-tab accents
        /// come from OtbPhoneSkin at draw time instead.
        /// </summary>
        private static readonly Color Bg = OtbDesign.Obsidian;                        // page background
        private static readonly Color BgPanel = OtbDesign.ObsidianElevated;           // raised interactive surface
        private static readonly Color BgCard = OtbDesign.ObsidianFloating;            // cards
        private static readonly Color BgCardHover = Color.FromArgb(255, 40, 36, 58);  // #28243A
        private static readonly Color BgPageShade = OtbDesign.ObsidianElevated;
        private static readonly Color Border = OtbDesign.ObsidianBorder;
        private static readonly Color BorderDark = Color.FromArgb(255, 58, 63, 82);   // #3A3F52
        private static readonly Color TextPrimary = OtbDesign.TextPrimary;
        private static readonly Color TextSecondary = OtbDesign.TextMuted;
        private static readonly Color TextDim = OtbDesign.TextDim;
        private static readonly Color Accent = OtbDesign.Magenta;
        /// <summary>
        /// Magenta at alpha 170, used for the one-pixel outline around the focused tweet card.
        /// </summary>
        private static readonly Color AccentDim = Color.FromArgb(170, (int)OtbDesign.Magenta.R, (int)OtbDesign.Magenta.G, (int)OtbDesign.Magenta.B);
        private static readonly Color AccentDark = OtbDesign.MagentaDim;
        private static readonly Color LinkBlue = OtbDesign.Info;
        private static readonly Color Gold = OtbDesign.Gold;
        private static readonly Color Red = OtbDesign.WhiteHot;                       // legacy red token remapped
        private static readonly Color Green = OtbDesign.Success;
        /// <summary>
        /// Used only as one entry in ColorForHandle's hue table.
        /// </summary>
        private static readonly Color Purple = Color.FromArgb(255, 154, 100, 220);    // #9A64DC
        /// <summary>
        /// PanelGradient backs the header band; NavGradient backs both sidebars.
        /// </summary>
        private static readonly Color PanelGradient = Color.FromArgb(255, 30, 35, 44);
        private static readonly Color NavGradient = Color.FromArgb(255, 24, 28, 35);
        /// <summary>
        /// Translucent black drawn a few pixels down and right of tweet cards and empty-state cards
        /// as a drop shadow.
        /// </summary>
        private static readonly Color ShadowSoft = Color.FromArgb(110, 0, 0, 0);

        /// <summary>
        /// EnsureFocusedTweetVisible keeps the focused tweet within FeedVisibleWindow - 1 rows
        /// after the scroll offset. Cards vary in height and are drawn until they pass the panel
        /// bottom, so the number actually visible can differ from six.
        /// </summary>
        private const int FeedVisibleWindow = 6;     // collapsed tweets visible at once
        /// <summary>
        /// Compared against Environment.TickCount minus _lastInputAtMs in OnTick; any handler that
        /// calls NoteInput restarts the count.
        /// </summary>
        private const int AutoCloseMs = 60000;       // 60 s idle auto-close
        /// <summary>
        /// The timestamp is stamped before the vehicle check in OnTick. A press refused because the
        /// player is in a vehicle therefore still blocks another toggle for this long.
        /// </summary>
        private const int TOGGLE_DEBOUNCE_MS = 350;  // back-to-back M/F5 keyboard events (prop window) shouldn't open+close on one toggle

        /// <summary>
        /// Cached sum of Unread across DM threads for the nav badge. RenderLeftNav recomputes it
        /// once Environment.TickCount passes _navUnreadRefreshAtMs, then pushes that deadline one
        /// second ahead.
        /// </summary>
        private static int _navUnreadTotal;
        private static int _navUnreadRefreshAtMs;

        private static Tab _currentTab = Tab.Feed;
        /// <summary>
        /// Selection cursors for HOOD and MORE. The *ActionCount fields are written by RenderHood
        /// and RenderMore, and HandleScrollInput runs before Render in the same tick. The scroll
        /// clamp therefore uses the list length from the previous frame's render.
        /// </summary>
        private static int _hoodSelIndex = 0;
        private static int _hoodActionCount = 0;
        private static int _moreSelIndex = 0;
        private static int _moreActionCount = 0;

        // MONEY OWED tab state — keeps a local selection cursor plus a cached
        // snapshot refreshed at most once every 500 ms.
        private static int _moneySelIndex = 0;
        /// <summary>
        /// Counts the synthetic PAY ALL row whenever any debt exists, so the cursor can sit at
        /// index rows.Count. PaySelectedMoneyRow treats any index at or past rows.Count as that
        /// row.
        /// </summary>
        private static int _moneyRowCount = 0;
        /// <summary>
        /// Shared by RenderMoney and PaySelectedMoneyRow, so the row under the cursor is the same
        /// object whose Pay delegate runs. A refresh assigns a new list rather than editing this
        /// one.
        /// </summary>
        private static List<OtbPaymentsHub.DebtRow> _moneyRows = new List<OtbPaymentsHub.DebtRow>();
        /// <summary>
        /// TickCount deadline for the next CollectAll. Zero forces an immediate refresh, which
        /// PaySelectedMoneyRow uses after paying.
        /// </summary>
        private static int _moneyRowsRefreshAt = 0;
        private static int _feedScrollOffset = 0;  // index of first visible tweet in STREETS
        /// <summary>
        /// Eased copy of _feedScrollOffset. RenderFeed moves it 22% of the remaining gap per frame,
        /// so the card list slides instead of jumping.
        /// </summary>
        private static float _displayedFeedOffset = 0f;
        /// <summary>
        /// Index into the SnapshotForWeb list, not a tweet id. If the snapshot changes order or
        /// length between frames, focus stays at the same position and lands on whichever tweet is
        /// now there.
        /// </summary>
        private static int _focusedTweetIndex = 0;
        /// <summary>
        /// Tweet count from the last snapshot. MoveFeedFocus clamps against it because it takes no
        /// snapshot of its own.
        /// </summary>
        private static int _lastFeedCount = 0;
        /// <summary>
        /// Hold-to-repeat state for HandleScrollInput: current direction (-1, 0 or +1), when the
        /// hold began, and when the last step fired.
        /// </summary>
        private static int _scrollDir = 0;
        private static int _scrollHoldStartedAt = 0;
        private static int _lastScrollStepAt = 0;
        /// <summary>
        /// Pixel offset added to the feed's card Y. It is set to plus or minus 8 at a list edge and
        /// decayed by RenderFeed to give a short bounce.
        /// </summary>
        private static int _edgeBouncePx = 0;

        // DM browsing state.
        private static int _dmListScrollOffset = 0;
        /// <summary>
        /// Also used directly as an index into SnapshotThreadsForWeb. RenderDMs drops back to the
        /// list view when it no longer points at a thread.
        /// </summary>
        private static int _selectedDmIndex = -1;     // -1 = list view, >=0 = thread open
        private static int _dmThreadScroll = 0;       // first message shown in the open thread
        private static int _contactsScrollOffset = 0; // Contacts list scroll
        /// <summary>
        /// Stays within 0..2: AdvanceOnboarding completes onboarding instead of going past 2, and
        /// Back floors it at 0.
        /// </summary>
        private static int _onboardingPanel = 0;      // 0 welcome, 1 DMs, 2 rep -- first-launch walkthrough

        // QUICK REPLY: number keys 1..6 send a canned reply to the
        // open thread. Track per-key held state so each key only fires once
        // per press, not on every Render tick while held.
        private static readonly bool[] _quickReplyKeyHeldLast = new bool[6];
        /// <summary>
        /// Edge flags for KeyJustPressed. They only update while HandleContactActionKeys runs,
        /// which happens in an open DM thread or on the Contacts tab when a target exists and no
        /// quick reply fired that frame.
        /// </summary>
        private static bool _mKeyHeldLast = false;            // M = request meetup
        private static bool _gKeyHeldLast = false;            // G = go meet
        private static bool _hKeyHeldLast = false;            // H = invite to player's saved spot
        private static bool _cKeyHeldLast = false;            // C = call (phone fires)
        // Last user input timestamp -- idle auto-close ticks against this.
        private static int _lastInputAtMs = 0;
        // Anti-flicker: debounce toggle so back-to-back key events
        // don't flip the phone twice.
        private static int _lastToggleAtMs = 0;
        /// <summary>
        /// While true, HandleKeyInput skips scrolling, paging and every tab handler and lets
        /// TickMoreMenu own the input. Render then draws RenderMoreMenu over everything.
        /// </summary>
        private static bool _moreMenuOpen = false;
        /// <summary>
        /// Index into _moreMenuLabels. ExecuteMoreMenuItem's switch and RenderMoreMenu's
        /// relabelling of rows 0, 1 and 3 both hard-code positions, so the label order must stay in
        /// step with them.
        /// </summary>
        private static int _moreMenuIndex = 0;
        // Per-post More menu.
        private static readonly string[] _moreMenuLabels = new string[]
        {
            "Mute author", "Delete tweet", "Report", "DM author", "View profile", "Cancel",
        };
        /// <summary>
        /// Time of the last More-menu cursor step. TickMoreMenu waits more than 140 ms between
        /// steps while a direction is held; zero means no step yet and lets the first one through.
        /// </summary>
        private static int _moreMenuLastStepAt = 0;

        // ===== PUBLIC ROUTER CALLS (bypass IsOpen) ============

        /// <summary>
        /// Force-close during world transitions before a stale UI frame can draw.
        /// </summary>
        public static void ForceCloseForWorldTransition(string reason = "")
        {
            // Clears only the open flag, the scroll hold and the DM selection; other cursors keep
            // their values until the next open resets the feed, DM and contacts state. Refreshing
            // _lastInputAtMs stops a quick reopen from hitting the idle close. Both the body and
            // the log call are wrapped, so a failing logger cannot block the close.
            try
            {
                IsOpen = false;
                _scrollDir = 0;
                _selectedDmIndex = -1;
                _lastInputAtMs = Environment.TickCount;
                try { OtbCrashTrail.Log("BigPhone.forceClose", reason ?? ""); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Order matters here. The police guard runs before OtbInput.Tick and the sentence guard
        /// after it, then the open toggle. Everything after the IsOpen check runs only while the
        /// phone is up. The control-disable loop repeats every frame before HandleKeyInput and
        /// Render, because a native control disable applies only to the current frame.
        /// </summary>
        public static void OnTick()
        {
            if (!CanonicalPhoneEnabled) return;
            // Drive controller button edges every frame while the phone is open
            // or closed. Gamepad-open reads the same edge state without stealing
            // the normal IsOpen check.
            try
            {
                // A police surrender transition shuts the phone and returns before OtbInput.Tick,
                // so no input state is advanced on those frames.
                if (OtbPoliceProtocol.IsSurrenderTransitionActive)
                {
                    ForceCloseForWorldTransition("police-transition");
                    return;
                }
            }
            catch { }
            // Input state is advanced here, before the toggle check and HandleKeyInput query
            // OtbInput. A throw is swallowed so the rest of the tick still runs.
            try { OtbInput.Tick(); } catch { }

            // SENTENCE GUARD: while criminal-record start-life/jail
            // transition is active, force-close every phone surface before
            // OnTick can keep the old sentencing UI alive.
            try
            {
                // Unlike the police guard, this check runs after OtbInput.Tick has already
                // advanced input for the frame, and it returns before the toggle can reopen the
                // phone.
                if (OtbCriminalRecord.IsSentenceTransitionActive)
                {
                    ForceCloseForWorldTransition("sentence-guard");
                    return;
                }
            }
            catch { }

            // INPUT-LEAK FIX: Big Phone keyboard handling here was
            // unconditional, so when Payments / Gang / Disguise was open AND
            // the Big Phone was also open (e.g. quest fired and engine auto-
            // opened the phone), W/S/A/D / Tab / Q / E / LB / RB / Up / Down /
            // Left / Right all leaked from the phone into the open menu,
            // causing stiff character + yellow warning bar.
            // Suppress Big Phone input handling whenever ANY other Oblock
            // menu (LemonUI or native LsMenuPool) is open.
            bool _anyMenuOpenForPhone = false;
            // This flag gates only the open/close toggle below. An already-open phone is closed
            // only for the gang and diss menus, after the IsOpen check; the Payments hub and
            // LsMenuPool menus do not close it.
            try
            {
                _anyMenuOpenForPhone =
                       (LSL.LsMenuPool != null && LSL.LsMenuPool.IsAnyMenuOpen())
                    || OtbPaymentsHub.IsOpen
                    || OtbPlayerGang.IsMenuOpen
                    || OtbDissStudio.IsMenuOpen;
            }
            catch { }

            // Open toggle: LB + Y chord OR F5 keyboard.
            // Debounce against back-to-back toggle events: 350 ms gap between toggles.
            if (OtbInput.PhoneOpenPressed() && !_anyMenuOpenForPhone)
            {
                // Example: a toggle accepted at 10000 ms blocks another until 10350. The
                // _lastToggleAtMs == 0 test lets the very first toggle through without waiting.
                int _toggleNow = Environment.TickCount;
                if (_lastToggleAtMs == 0 || _toggleNow - _lastToggleAtMs >= TOGGLE_DEBOUNCE_MS)
                    {
                    // Stamped before the vehicle check, so a press refused in a vehicle still
                    // starts the debounce window.
                    _lastToggleAtMs = _toggleNow;
                    bool deferredInVehicle = false;
                    // Any exception from the ped lookup leaves deferredInVehicle false, so the
                    // toggle goes through.
                    try { Ped _vehPed = Game.Player != null ? Game.Player.Character : null; deferredInVehicle = _vehPed != null && _vehPed.Exists() && _vehPed.IsInVehicle(); }
                    catch { }
                    if (!deferredInVehicle)
                    {
                        IsOpen = !IsOpen;
                        // Opening always lands on the feed at the top, with the DM list view and
                        // the first contact. Onboarding restarts at the welcome panel only while
                        // it is incomplete. The idle clock is refreshed so the 60 s close counts
                        // from the open.
                        if (IsOpen) { _currentTab = Tab.Feed; ResetFeedScrollState(); _selectedDmIndex = -1; _contactsScrollOffset = 0; if (!OtbTwitterFeed.OnboardingComplete) _onboardingPanel = 0; /* reset onboarding page so it always starts at the welcome panel */ _lastInputAtMs = Environment.TickCount; }
                        try { OtbCrashTrail.Log("BigPhone.toggle", "open=" + IsOpen); } catch { }
                    }
                }
            }
            // Below this point the tick runs only while the phone is open; when closed it has only
            // advanced input and checked the toggle.
            if (!IsOpen) return;

            // Auto-close if another OTB menu has taken over the controls.
            try
            {
                // Only these two menus force a close here.
                if (OtbPlayerGang.IsMenuOpen || OtbDissStudio.IsMenuOpen) { IsOpen = false; return; }
            }
            catch { }

            try
            {
                Ped vehPed = Game.Player != null ? Game.Player.Character : null;
                // Entering a vehicle with the phone open closes it on the next tick; the toggle
                // above already refuses to open in one.
                if (vehPed != null && vehPed.Exists() && vehPed.IsInVehicle()) { IsOpen = false; return; }
            }
            catch { }

            // Idle auto-close: 60 s since last user input. Keeps the phone from
            // hogging the screen when player just walks away with it open.
            int nowMs = Environment.TickCount;
            // Example: with the last input at 5000 ms, the phone closes once TickCount passes
            // 65000. Only NoteInput callers, an open and a forced close move _lastInputAtMs
            // forward.
            if (nowMs - _lastInputAtMs > AutoCloseMs)
            {
                IsOpen = false;
                try { OtbCrashTrail.Log("BigPhone.autoClose", "idle " + AutoCloseMs + "ms"); } catch { }
                return;
            }

            // Block game controls from doing anything weird while the phone is open.
            // D-pad up/down/left/right and shoulder buttons get consumed for tab/scroll.
            try
            {
                // Disable common gameplay controls so pressing D-pad / RB / etc. doesn't
                // turn the character or open the pause menu mid-phone.
                int[] blocked = new int[]
                {
                    // Also block keyboard UI navigation keys
                    // (Tab/Q/E/W/S/A/D/Arrows/Enter/Esc) so keyboard users don't
                    // trigger ped motion inside the phone.
                    24, 25, 268, 269, 266, 267, 32, 33, 34, 35, 263, 264, 143, 141, 140, 142,
                    22, 44, 21, 45, 23, 27, 69, 70, 68, 92, 114, 331,
                    71, 72, 278, 279, 76, 75,
                    73, 86, 262, 261, 37, 16, 17,
                    174, 175, 172, 173, // arrows
                    176, 177, 178, 179,
                    188, 187, 189, 190,
                    201, 202,
                };
                // Every listed control ID is disabled in control groups 0 and 2. The list is
                // reapplied every frame the phone is open, because the native disable does not
                // persist.
                foreach (int c in blocked)
                {
                    Function.Call((Hash)0xFE99B66D079CF6BC, 0, c, true); // DISABLE_CONTROL_ACTION
                    Function.Call((Hash)0xFE99B66D079CF6BC, 2, c, true);
                }
            }
            catch { }

            // Input runs before drawing, so a cursor moved this frame is drawn this frame.
            // HandleKeyInput may set IsOpen false, yet Render still runs once more on this tick.
            HandleKeyInput();
            Render();
        }

        // Force-set the idle clock to NOW so we never hit the 60 s auto-close
        // path immediately after an explicit user input. Called by every key
        // handler that does real work.
        private static void NoteInput()
        {
            // Only touches the idle clock. KeyJustPressed calls it only on the press edge and
            // HandleScrollInput only on frames that step, so holding a contact key does not keep
            // postponing the idle close.
            _lastInputAtMs = Environment.TickCount;
        }

        /// <summary>Reset feed scroll cursor + per-tweet focus so the next
        /// open always starts at top of feed with the NEW tweet expanded.</summary>
        private static void ResetFeedScrollState()
        {
            // Clears both the target and the eased offset, so the feed does not animate back from
            // the old position. The hold timers are zeroed so a direction that is still held steps
            // immediately on the next frame, because _scrollDir no longer matches it.
            _feedScrollOffset   = 0;
            _displayedFeedOffset = 0f;
            _focusedTweetIndex = 0;
            _scrollDir = 0;
            _scrollHoldStartedAt = 0;
            _lastScrollStepAt = 0;
            _edgeBouncePx = 0;
        }

        /// <summary>
        /// Changing tabs always resets feed scroll, not only when leaving the feed. The DM list and
        /// Contacts scroll offsets are kept.
        /// </summary>
        private static void SwitchTab(int delta)
        {
            // Example: from Feed (0) with delta -1, (0 - 1 + 7) % 7 = 6 wraps to More; the +7
            // keeps the left operand non-negative for the delta of -1 used here.
            _currentTab = (Tab)((((int)_currentTab) + delta + 7) % 7);
            ResetFeedScrollState();
            _selectedDmIndex = -1;
            _moneySelIndex = 0;
            _hoodSelIndex = 0;
            _moreSelIndex = 0;
        }

        /// <summary>
        /// Runs once per open frame. Global keys are read first: cancel, tab switching, scroll and
        /// paging. The remaining handlers sit in the else branch of the More-menu check, so while
        /// that menu is open none of the accept, back, feed-action or contact keys run.
        /// </summary>
        private static void HandleKeyInput()
        {
            // Cancel = ESC/Backspace (PC) / B (gamepad): close phone from anywhere.
            if (OtbInput.CancelPressed())
            {
                NoteInput();
                // Cancel never switches tabs. It closes the phone during onboarding, backs out of
                // an open DM thread, and otherwise closes the phone.
                if      (!OtbTwitterFeed.OnboardingComplete)        IsOpen = false;
                else if (_selectedDmIndex >= 0)                     _selectedDmIndex = -1;
                else                                                IsOpen = false;
            }
            // During onboarding both the previous-tab and next-tab inputs advance the walkthrough;
            // only Back steps it backwards.
            if (OtbInput.PrevTabPressed())
            {
                NoteInput();
                if (!OtbTwitterFeed.OnboardingComplete) { AdvanceOnboarding(); }
                else SwitchTab(-1);
            }
            // Tab key: next tab. Q also moves previous; E moves next.
            if (OtbInput.TabPressed())
            {
                NoteInput();
                if (!OtbTwitterFeed.OnboardingComplete) { AdvanceOnboarding(); }
                else SwitchTab(+1);
            }
            // Suppressed while the More menu is open, because TickMoreMenu reads the same
            // held-scroll inputs for its own cursor.
            if (!_moreMenuOpen) HandleScrollInput();
            // Pages move 6 tweets on the feed and 5 rows elsewhere. Page-down adds to the DM and
            // Contacts offsets with no upper bound; RenderDMs, RenderContacts and
            // GetSelectedContact clamp them against the live list length. MONEY, HOOD and MORE
            // have no paging.
            if (OtbInput.PageUpPressed() && !_moreMenuOpen)
            {
                NoteInput();
                if (_currentTab == Tab.Feed)            MoveFeedFocus(-6);
                else if (_currentTab == Tab.DMs && _selectedDmIndex<0) _dmListScrollOffset = Math.Max(0, _dmListScrollOffset - 5);
                else if (_currentTab == Tab.DMs && _selectedDmIndex>=0) _dmThreadScroll   = Math.Max(0, _dmThreadScroll   - 5);
                else if (_currentTab == Tab.Contacts)    _contactsScrollOffset = Math.Max(0, _contactsScrollOffset - 5);
            }
            if (OtbInput.PageDownPressed() && !_moreMenuOpen)
            {
                NoteInput();
                if (_currentTab == Tab.Feed)             MoveFeedFocus(+6);
                else if (_currentTab == Tab.DMs && _selectedDmIndex<0) _dmListScrollOffset += 5;
                else if (_currentTab == Tab.DMs && _selectedDmIndex>=0) _dmThreadScroll   += 5;
                else if (_currentTab == Tab.Contacts)    _contactsScrollOffset += 5;
            }

            // More menu open: it owns Up/Down/Enter/Esc. Tick BEFORE the outer
            // acceptance handlers so one A press cannot both fall through here
            // and execute the focused More-menu row.
            if (_moreMenuOpen)
            {
                TickMoreMenu();
            }
            else
            {
                // Accept is routed by tab. On the DM list it opens the highlighted thread; in a
                // thread or on Contacts it opens a text composer; on the feed it opens a reply
                // composer. MONEY pays, and HOOD and MORE run the selected row.
                if (OtbInput.AcceptPressed())
                {
                    NoteInput();
                    if (!OtbTwitterFeed.OnboardingComplete) { AdvanceOnboarding(); }
                    else if (_currentTab == Tab.DMs && _selectedDmIndex < 0)
                    {
                        // The highlighted list row is always the top visible row, so the thread
                        // index is the list scroll offset. If that offset exceeds the thread
                        // count, RenderDMs finds no thread and returns to the list.
                        _selectedDmIndex = _dmListScrollOffset;
                        _dmThreadScroll = 0;
                    }
                    else if (_currentTab == Tab.DMs && _selectedDmIndex >= 0)
                    {
                        OpenDmTextComposer();
                    }
                    else if (_currentTab == Tab.Contacts)
                    {
                        OpenContactTextComposer();
                    }
                    else if (_currentTab == Tab.Feed)
                    {
                        OpenReplyComposer();
                    }
                    else if (_currentTab == Tab.Money)
                    {
                        PaySelectedMoneyRow();
                    }
                    else if (_currentTab == Tab.Hood)
                    {
                        DoSelectedHoodAction();
                    }
                    else if (_currentTab == Tab.More)
                    {
                        DoSelectedMoreAction();
                    }
                }
                // Back steps the onboarding panel down toward 0 or leaves an open DM thread; on
                // other screens it does nothing.
                if (OtbInput.BackPressed())
                {
                    NoteInput();
                    if (!OtbTwitterFeed.OnboardingComplete)         _onboardingPanel = Math.Max(0, _onboardingPanel - 1);
                    else if (_selectedDmIndex >= 0)                 _selectedDmIndex = -1;
                }

            // These shortcuts act on the tweet at _focusedTweetIndex. They run only after
            // onboarding, only on the feed tab, and only when the More menu is closed.
            if (OtbTwitterFeed.OnboardingComplete && _currentTab == Tab.Feed)
            {
                if (OtbInput.LikePressed())    ToggleFocusedLike();
                if (OtbInput.RetweetPressed()) ToggleFocusedRetweet();
                if (OtbInput.ComposePressed()) OpenNewTweetComposer();
                if (OtbInput.MorePressed())    OpenMoreMenu();
                if (OtbInput.DeletePressed())  DeleteFocusedTweet();
            }

            // On the DM tab, DeletePressed deletes the open thread, or the highlighted row in the
            // list view. On the feed, the same press is handled above as a tweet hide.
            if (OtbTwitterFeed.OnboardingComplete)
            {
                if (_currentTab == Tab.DMs && OtbInput.DeletePressed())
                    DeleteSelectedDmThread();

                // Number and letter contact keys are polled only in an open thread or on Contacts;
                // in the DM list view they do nothing.
                if (_currentTab == Tab.DMs && _selectedDmIndex >= 0)
                    HandleDmThreadContactActions();
                else if (_currentTab == Tab.Contacts)
                    HandleSelectedContactActions();
            }
            }
        }

        /// <summary>
        /// Turns a held up/down input into discrete steps: one step on the first frame, nothing
        /// more for 400 ms, then a step every 100 ms, then every 40 ms once held 1500 ms. Releasing
        /// both directions resets the hold, so the next press steps at once.
        /// </summary>
        private static void HandleScrollInput()
        {
            int dir = 0;
            if (OtbInput.ScrollUpHeld()) dir = -1;
            else if (OtbInput.ScrollDownHeld()) dir = +1;

            if (dir == 0)
            {
                _scrollDir = 0;
                _scrollHoldStartedAt = 0;
                _lastScrollStepAt = 0;
                return;
            }

            int now = Environment.TickCount;
            bool step = false;
            // Reversing direction while held counts as a new press, with an immediate step and a
            // fresh hold timer.
            if (_scrollDir != dir)
            {
                _scrollDir = dir;
                _scrollHoldStartedAt = now;
                _lastScrollStepAt = now;
                step = true;
            }
            else
            {
                int heldMs = now - _scrollHoldStartedAt;
                if (heldMs >= 400)
                {
                    // Example: held 2000 ms with the last step 40 ms ago, so it steps again. At
                    // 1000 ms held, the gap since the last step must reach 100 ms.
                    int interval = heldMs >= 1500 ? 40 : 100;
                    if (now - _lastScrollStepAt >= interval)
                    {
                        _lastScrollStepAt = now;
                        step = true;
                    }
                }
            }
            if (!step) return;

            // Only frames that step call NoteInput; a steady hold still steps every 40 to 100 ms,
            // so it keeps the phone from idling out.
            NoteInput();
            // The feed goes through MoveFeedFocus, which bounces at both ends. The DM and Contacts
            // branches floor at 0 and bounce only at the top, leaving the upper clamp to
            // rendering.
            if (_currentTab == Tab.Feed)            MoveFeedFocus(dir);
            else if (_currentTab == Tab.DMs && _selectedDmIndex<0)
            {
                _dmListScrollOffset = Math.Max(0, _dmListScrollOffset + dir);
                if (_dmListScrollOffset == 0 && dir < 0) TriggerEdgeBounce(dir);
            }
            else if (_currentTab == Tab.DMs && _selectedDmIndex>=0)
            {
                _dmThreadScroll   = Math.Max(0, _dmThreadScroll   + dir);
                if (_dmThreadScroll == 0 && dir < 0) TriggerEdgeBounce(dir);
            }
            else if (_currentTab == Tab.Contacts)
            {
                _contactsScrollOffset = Math.Max(0, _contactsScrollOffset + dir);
                if (_contactsScrollOffset == 0 && dir < 0) TriggerEdgeBounce(dir);
            }
            else if (_currentTab == Tab.Money)
            {
                // MONEY, HOOD and MORE clamp between 0 and the count from the last render. With a
                // zero count, max is 0 and the cursor stays at 0.
                int max = Math.Max(0, _moneyRowCount - 1);
                _moneySelIndex = Math.Max(0, Math.Min(max, _moneySelIndex + dir));
                if (_moneySelIndex == 0 && dir < 0) TriggerEdgeBounce(dir);
            }
            else if (_currentTab == Tab.Hood)
            {
                int max = Math.Max(0, _hoodActionCount - 1);
                _hoodSelIndex = Math.Max(0, Math.Min(max, _hoodSelIndex + dir));
                if (_hoodSelIndex == 0 && dir < 0) TriggerEdgeBounce(dir);
            }
            else if (_currentTab == Tab.More)
            {
                int max = Math.Max(0, _moreActionCount - 1);
                _moreSelIndex = Math.Max(0, Math.Min(max, _moreSelIndex + dir));
                if (_moreSelIndex == 0 && dir < 0) TriggerEdgeBounce(dir);
            }
        }

        /// <summary>
        /// Clamps focus into 0.._lastFeedCount - 1. If the clamp swallows the whole move, focus is
        /// at an edge and the bounce fires in the delta's direction; otherwise the window is
        /// adjusted. Example: 10 tweets with focus 8 — a page of +6 lands on 9 and scrolls, and a
        /// second page leaves focus at 9 and bounces.
        /// </summary>
        private static void MoveFeedFocus(int delta)
        {
            int maxIdx = Math.Max(0, _lastFeedCount - 1);
            int prev = _focusedTweetIndex;
            _focusedTweetIndex = Math.Max(0, Math.Min(maxIdx, _focusedTweetIndex + delta));
            if (_focusedTweetIndex != prev) EnsureFocusedTweetVisible();
            else TriggerEdgeBounce(delta);
        }

        /// <summary>
        /// Scrolls the minimum needed: up to the focused index when it is above the window, or down
        /// so it becomes the last of FeedVisibleWindow slots. Example: offset 0 and focus 6 — the
        /// last visible slot is 0 + 5 = 5, so the offset becomes 6 - 5 = 1.
        /// </summary>
        private static void EnsureFocusedTweetVisible()
        {
            if (_focusedTweetIndex < _feedScrollOffset) _feedScrollOffset = _focusedTweetIndex;
            int capacity = FeedVisibleWindow - 1;
            int last = _feedScrollOffset + capacity;
            if (_focusedTweetIndex > last) _feedScrollOffset = Math.Max(0, _focusedTweetIndex - capacity);
        }

        /// <summary>
        /// Only the sign of dir matters. RenderFeed is the only reader, and it decays the 8 px to
        /// zero over a few frames.
        /// </summary>
        private static void TriggerEdgeBounce(int dir)
        {
            _edgeBouncePx = dir < 0 ? -8 : 8;
        }

        /// <summary>
        /// Takes a fresh snapshot, and as side effects refreshes _lastFeedCount and clamps focus
        /// into range. Callers get the tweet at the clamped position, or null when the feed is
        /// empty or the snapshot throws.
        /// </summary>
        private static OtbTwitterFeed.WebTweet GetFocusedTweet()
        {
            try
            {
                List<OtbTwitterFeed.WebTweet> tweets = OtbTwitterFeed.SnapshotForWeb();
                if (tweets == null || tweets.Count == 0) return null;
                _lastFeedCount = tweets.Count;
                _focusedTweetIndex = Math.Max(0, Math.Min(tweets.Count - 1, _focusedTweetIndex));
                return tweets[_focusedTweetIndex];
            }
            catch { return null; }
        }

        private static void ToggleFocusedLike()
        {
            NoteInput();
            OtbTwitterFeed.WebTweet tw = GetFocusedTweet();
            // A tweet without an id cannot be toggled, so it is skipped without a toast.
            if (tw == null || string.IsNullOrEmpty(tw.Id)) return;
            bool now = false;
            // ToggleLikeById's return value is taken as the new liked state and picks the toast
            // wording.
            try { now = OtbTwitterFeed.ToggleLikeById(tw.Id); } catch { }
            try { OtbToast.Show(OtbToast.Severity.Social, now ? "Liked" : "Unliked", now ? OtbPhoneSkin.PostNounLower + " liked." : "like removed.", "tap", 4000); } catch { }
        }

        /// <summary>
        /// Prompts with the native keyboard for up to 280 characters and prefixes the target handle
        /// unless the text already starts with it. The result is posted as a reply linked by the
        /// tweet id. A null result from PostPlayerTweet is reported as throttling.
        /// </summary>
        private static void OpenReplyComposer()
        {
            NoteInput();
            OtbTwitterFeed.WebTweet tw = GetFocusedTweet();
            if (tw == null || string.IsNullOrEmpty(tw.Id))
            {
                try { OtbToast.Show(OtbToast.Severity.System, "Nothing focused", "scroll to a " + OtbPhoneSkin.PostNounLower + " first.", "tap", 4000); } catch { }
                return;
            }
            // A placeholder handle keeps the prefix and toasts readable when the tweet has none.
            string @in = tw.Handle ?? "@user";
            try
            {
                string text = Game.GetUserInput(WindowTitle.FMMC_KEY_TIP10, "", 280);
                if (string.IsNullOrWhiteSpace(text))
                {
                    try { OtbToast.Show(OtbToast.Severity.System, "Canceled", "reply not sent.", "tap", 4000); } catch { }
                    return;
                }
                string body = text.Trim();
                // The check is case-insensitive, so a handle typed in different case is not added
                // twice. Example: handle "@x" with text "yo" becomes "@x yo".
                if (!body.StartsWith(@in, StringComparison.OrdinalIgnoreCase)) body = @in + " " + body;
                // Truncation happens after prefixing, so an over-long reply loses its tail rather
                // than the handle.
                if (body.Length > 280) body = body.Substring(0, 280);
                OtbTwitterFeed.Tweet posted = OtbTwitterFeed.PostPlayerTweet(body, tw.Id);
                if (posted == null)
                {
                    try { OtbToast.Show(OtbToast.Severity.System, "Couldn't send", "feed throttled. try in a few seconds.", "warn", 4000); } catch { }
                    return;
                }
                try { OtbToast.Show(OtbToast.Severity.Social, "Replied", "reply to " + @in + " posted.", "tap", 4000); } catch { }
                try { OtbCrashTrail.Log("BigPhone.reply", "to=" + @in + " len=" + body.Length); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BigPhone.reply.ex", ex.Message); } catch { }
                try { OtbToast.Show(OtbToast.Severity.System, "Couldn't send", "something went sideways. try again.", "warn", 4000); } catch { }
            }
        }

        /// <summary>
        /// Same flow as OpenReplyComposer, but with no handle prefix and a null parent id, so the
        /// post is a new top-level entry.
        /// </summary>
        private static void OpenNewTweetComposer()
        {
            NoteInput();
            try
            {
                string text = Game.GetUserInput(WindowTitle.FMMC_KEY_TIP10, "", 280);
                if (string.IsNullOrWhiteSpace(text))
                {
                    try { OtbToast.Show(OtbToast.Severity.System, "Canceled", OtbPhoneSkin.PostNounLower + " not posted.", "tap", 4000); } catch { }
                    return;
                }
                string body = text.Trim();
                if (body.Length > 280) body = body.Substring(0, 280);
                OtbTwitterFeed.Tweet posted = OtbTwitterFeed.PostPlayerTweet(body, null);
                if (posted == null)
                {
                    try { OtbToast.Show(OtbToast.Severity.System, "Couldn't send", "feed throttled. try in a few seconds.", "warn", 4000); } catch { }
                    return;
                }
                try { OtbToast.Show(OtbToast.Severity.Social, OtbPhoneSkin.PostNoun + " posted", "you're on the timeline.", "tap", 4000); } catch { }
                try { OtbCrashTrail.Log("BigPhone.compose", "len=" + body.Length); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BigPhone.compose.ex", ex.Message); } catch { }
                try { OtbToast.Show(OtbToast.Severity.System, "Couldn't send", "something went sideways. try again.", "warn", 4000); } catch { }
            }
        }

        /// <summary>True once per press: held state per key, NoteInput on edge.</summary>
        private static bool KeyJustPressed(System.Windows.Forms.Keys key, ref bool heldLast)
        {
            // Rising-edge detector: fires when the key is down now and was up on the previous call
            // for the same flag. heldLast updates only on calls, so it tracks presses only on
            // frames where the caller runs. A throwing IsKeyPressed counts as not pressed.
            bool now = false;
            try { now = Game.IsKeyPressed(key); } catch { }
            bool fired = now && !heldLast;
            heldLast = now;
            if (fired) NoteInput();
            return fired;
        }

        private static void HandleDmThreadContactActions()
        {
            OtbPhoneApp.WebThreadInfo th = GetSelectedDmThread();
            // Without a thread fingerprint no key state is read, so the contact-key flags are not
            // updated this frame.
            if (th == null || string.IsNullOrEmpty(th.Fingerprint)) return;
            // A quick reply that fires ends this frame's handling, so M, G, H and C are not
            // checked on the same frame.
            if (TrySendQuickReply(th.Fingerprint, th.Name)) return; // 1..6 share one static array per frame
            HandleContactActionKeys(th.Fingerprint, th.Name);
        }

        private static void HandleSelectedContactActions()
        {
            OtbPhoneApp.Contact c = GetSelectedContact();
            if (c == null || string.IsNullOrEmpty(c.Fingerprint)) return;
            if (TrySendQuickReply(c.Fingerprint, c.DisplayName)) return; // 1..6 share one static array per frame
            HandleContactActionKeys(c.Fingerprint, c.DisplayName);
        }

        // ----- role action keys: M meetup / G go / H invite / C call -------

        private static void HandleContactActionKeys(string fingerprint, string displayName)
        {
            // Each key is checked independently, so two keys pressed on one frame perform both
            // actions. The toast severity, title, body and icon all switch on the bool returned by
            // OtbPhoneApp.
            string who = string.IsNullOrEmpty(displayName) ? "contact" : displayName;
            if (KeyJustPressed(System.Windows.Forms.Keys.M, ref _mKeyHeldLast))
            {
                bool ok = OtbPhoneApp.RequestMeetupPublic(fingerprint);
                try { OtbToast.Show(ok ? OtbToast.Severity.Social : OtbToast.Severity.System, ok ? "Meetup requested" : "Couldn't link", ok ? who + " texted a spot. reply yes or press G to accept." : "that contact is not available.", ok ? "tap" : "warn", 4000); } catch { }
            }
            if (KeyJustPressed(System.Windows.Forms.Keys.G, ref _gKeyHeldLast))
            {
                bool ok = OtbPhoneApp.GoMeetContactPublic(fingerprint);
                try { OtbToast.Show(ok ? OtbToast.Severity.Social : OtbToast.Severity.System, ok ? "Pulling up" : "Couldn't go", ok ? "heading to " + who + "." : "that contact has no usable spot.", ok ? "tap" : "warn", 4000); } catch { }
            }
            if (KeyJustPressed(System.Windows.Forms.Keys.H, ref _hKeyHeldLast))
            {
                bool ok = OtbPhoneApp.InviteContactToPlayerPublic(fingerprint);
                try { OtbToast.Show(ok ? OtbToast.Severity.Social : OtbToast.Severity.System, ok ? "Invite sent" : "Couldn't invite", ok ? who + " is on the way if they accept." : "you need a place first.", ok ? "tap" : "warn", 4000); } catch { }
            }
            if (KeyJustPressed(System.Windows.Forms.Keys.C, ref _cKeyHeldLast))
            {
                bool ok = OtbPhoneApp.RequestCallPublic(fingerprint);
                try { OtbToast.Show(ok ? OtbToast.Severity.Social : OtbToast.Severity.System, ok ? "Call requested" : "Couldn't call", ok ? "you asked " + who + " to call you." : "message did not send.", ok ? "tap" : "warn", 4000); } catch { }
            }
        }

        /// <summary>
        /// Maps template i to the number key 1 + i (virtual key 49 + i) for at most six templates.
        /// The first key with a new press sends its template and returns true. Keys after it are
        /// not polled on that frame, and fewer templates mean fewer active keys.
        /// </summary>
        private static bool TrySendQuickReply(string fingerprint, string displayName)
        {
            if (string.IsNullOrEmpty(fingerprint)) return false;
            string[] templates = null;
            try { templates = OtbPhoneApp.QuickReplyTemplatesPublic(); } catch { }
            if (templates == null || templates.Length == 0) return false;

            for (int i = 0; i < 6 && i < templates.Length; i++)
            {
                System.Windows.Forms.Keys vkey = (System.Windows.Forms.Keys)(49 + i);
                if (!KeyJustPressed(vkey, ref _quickReplyKeyHeldLast[i])) continue;

                // A null template is sent as an empty string rather than skipped.
                string text = templates[i] ?? "";
                bool ok = OtbPhoneApp.SendTextToContactPublic(fingerprint, text);
                try
                {
                    string who = string.IsNullOrEmpty(displayName) ? "contact" : displayName;
                    OtbToast.Show(ok ? OtbToast.Severity.Social : OtbToast.Severity.System, ok ? "Reply sent" : "Couldn't send",
                        ok ? "\"" + text + "\" to " + who + "." : "quick reply failed.", ok ? "tap" : "warn", 4000);
                }
                catch { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Needs an open thread with a fingerprint; otherwise Accept in the thread view does
        /// nothing.
        /// </summary>
        private static void OpenDmTextComposer()
        {
            OtbPhoneApp.WebThreadInfo th = GetSelectedDmThread();
            if (th == null || string.IsNullOrEmpty(th.Fingerprint)) return;
            OpenTextComposerForFingerprint(th.Fingerprint, th.Name);
        }

        // DELETE in the DM list - removes the selected thread outright.
        // One-tap, can't be undone, so the toast announces it plainly.
        // Guards: empty inbox, no valid selection.
        private static void DeleteSelectedDmThread()
        {
            // Runs on the DM tab in either view. NoteInput comes first, so even the empty-inbox
            // path resets the idle timer.
            NoteInput();
            OtbPhoneApp.WebThreadInfo th = null;
            try
            {
                List<OtbPhoneApp.WebThreadInfo> threads = OtbPhoneApp.SnapshotThreadsForWeb();
                if (threads == null || threads.Count == 0)
                {
                    try { OtbToast.Show(OtbToast.Severity.System, "No messages", "your inbox is empty.", "tap", 4000); } catch { }
                    return;
                }
                // An open thread takes priority. In the list view the highlighted top row is used,
                // clamped to the last thread. Example: 3 threads and a list offset of 7 give index
                // 2.
                int idx = _selectedDmIndex >= 0 ? _selectedDmIndex : Math.Min(_dmListScrollOffset, threads.Count - 1);
                // An out-of-range index falls back to the first thread, which covers a stale
                // _selectedDmIndex after the list shrank.
                if (idx < 0 || idx >= threads.Count) idx = 0;
                th = threads[idx];
            }
            catch { }
            if (th == null || string.IsNullOrEmpty(th.Fingerprint))
            {
                try { OtbToast.Show(OtbToast.Severity.System, "Nothing selected", "open or scroll to a chat first.", "tap", 4000); } catch { }
                return;
            }

            string who = string.IsNullOrEmpty(th.Name) ? "that chat" : th.Name;
            bool ok = false;
            // A failing or throwing DeleteThread leaves ok false; the view is still reset below
            // either way.
            try { ok = OtbPhoneApp.DeleteThread(th.Fingerprint); } catch { }

            // Pop back to the list view and clamp the scroll cursor so the
            // next frame never indexes past the shorter list.
            _selectedDmIndex = -1;
            _dmThreadScroll = 0;
            try
            {
                // The list is re-snapshotted after the delete; with no threads left, maxIdx is 0.
                List<OtbPhoneApp.WebThreadInfo> remaining = OtbPhoneApp.SnapshotThreadsForWeb();
                int maxIdx = Math.Max(0, (remaining != null ? remaining.Count : 0) - 1);
                if (_dmListScrollOffset > maxIdx) _dmListScrollOffset = maxIdx;
            }
            catch { }

            try { OtbToast.Show(OtbToast.Severity.System, ok ? "Deleted" : "Couldn't delete",
                ok ? "chat with " + who + " removed." : "that chat is no longer here.", "tap", 4000); } catch { }
            try { OtbCrashTrail.Log("BigPhone.deleteDm", "fp=" + th.Fingerprint + " ok=" + ok); } catch { }
        }

        private static void OpenContactTextComposer()
        {
            OtbPhoneApp.Contact contact = GetSelectedContact();
            if (contact == null || string.IsNullOrEmpty(contact.Fingerprint)) return;
            OpenTextComposerForFingerprint(contact.Fingerprint, contact.DisplayName);
        }

        /// <summary>
        /// Shared by the DM thread and Contacts paths. RequirePremium is checked before the idle
        /// timer and the keyboard, so a refused gate opens no keyboard. Text is trimmed and cut to
        /// 280 characters. A false result from SendTextToContactPublic shows the warning toast but
        /// is not logged.
        /// </summary>
        private static void OpenTextComposerForFingerprint(string fingerprint, string displayName)
        {
            if (!OtbEdition.RequirePremium("Live AI Dialog")) return;
            NoteInput();
            try
            {
                string text = Game.GetUserInput(WindowTitle.FMMC_KEY_TIP10, "", 280);
                if (string.IsNullOrWhiteSpace(text))
                {
                    try { OtbToast.Show(OtbToast.Severity.System, "Canceled", "message not sent.", "tap", 4000); } catch { }
                    return;
                }
                string body = text.Trim();
                if (body.Length > 280) body = body.Substring(0, 280);
                bool ok = OtbPhoneApp.SendTextToContactPublic(fingerprint, body);
                string who = string.IsNullOrEmpty(displayName) ? "contact" : displayName;
                try { OtbToast.Show(ok ? OtbToast.Severity.Social : OtbToast.Severity.System, ok ? "Message sent" : "Couldn't send", ok ? "texted " + who + "." : "that contact is not available.", ok ? "tap" : "warn", 4000); } catch { }
                if (ok)
                {
                    try { OtbCrashTrail.Log("BigPhone.dmSend", "to=" + who + " len=" + body.Length); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BigPhone.dmSend.ex", ex.Message); } catch { }
                try { OtbToast.Show(OtbToast.Severity.System, "Couldn't send", "something went sideways. try again.", "warn", 4000); } catch { }
            }
        }

        /// <summary>
        /// Returns null for the list view (-1) or a stale index. It never clamps, unlike
        /// GetSelectedContact.
        /// </summary>
        private static OtbPhoneApp.WebThreadInfo GetSelectedDmThread()
        {
            try
            {
                List<OtbPhoneApp.WebThreadInfo> threads = OtbPhoneApp.SnapshotThreadsForWeb();
                if (threads == null || _selectedDmIndex < 0 || _selectedDmIndex >= threads.Count) return null;
                return threads[_selectedDmIndex];
            }
            catch { return null; }
        }

        /// <summary>
        /// The highlighted contact is the top visible row, so the scroll offset is the selection.
        /// It is clamped and written back, which pulls an overscrolled page-down back to the last
        /// contact.
        /// </summary>
        private static OtbPhoneApp.Contact GetSelectedContact()
        {
            try
            {
                List<OtbPhoneApp.Contact> contacts = OtbPhoneApp.SnapshotContactsForWeb();
                if (contacts == null || contacts.Count == 0) return null;
                int idx = Math.Max(0, Math.Min(_contactsScrollOffset, contacts.Count - 1));
                _contactsScrollOffset = idx;
                return contacts[idx];
            }
            catch { return null; }
        }

        /// <summary>
        /// Opens only when a tweet is focused, and always starts on the first row, the mute action.
        /// </summary>
        private static void OpenMoreMenu()
        {
            NoteInput();
            OtbTwitterFeed.WebTweet tw = GetFocusedTweet();
            if (tw == null || string.IsNullOrEmpty(tw.Id))
            {
                try { OtbToast.Show(OtbToast.Severity.System, "Nothing focused", "scroll to a " + OtbPhoneSkin.PostNounLower + " first.", "tap", 4000); } catch { }
                return;
            }
            _moreMenuOpen = true;
            _moreMenuIndex = 0;
        }

        /// <summary>
        /// Owns the More menu's input while open. Cancel or Back closes it without acting. Up and
        /// Down move one row per step, more than 140 ms apart. Accept runs the row and then closes
        /// the menu.
        /// </summary>
        private static void TickMoreMenu()
        {
            if (!_moreMenuOpen) return;
            if (OtbInput.ScrollUpHeld())  { }
            if (OtbInput.CancelPressed() || OtbInput.BackPressed()) { _moreMenuOpen = false; return; }
            int now = Environment.TickCount;
            // Unlike HandleScrollInput there is no initial delay or acceleration, so a held
            // direction repeats at just over 140 ms. The index stays within 0..5.
            if (OtbInput.ScrollUpHeld() && (_moreMenuLastStepAt == 0 || now - _moreMenuLastStepAt > 140))
            {
                _moreMenuLastStepAt = now;
                _moreMenuIndex = Math.Max(0, _moreMenuIndex - 1);
            }
            else if (OtbInput.ScrollDownHeld() && (_moreMenuLastStepAt == 0 || now - _moreMenuLastStepAt > 140))
            {
                _moreMenuLastStepAt = now;
                _moreMenuIndex = Math.Min(_moreMenuLabels.Length - 1, _moreMenuIndex + 1);
            }
            // ExecuteMoreMenuItem re-reads the focused tweet, so the action targets whatever tweet
            // is focused at the moment of Accept.
            if (OtbInput.AcceptPressed())
            {
                ExecuteMoreMenuItem();
                _moreMenuOpen = false;
            }
        }

        private static void ExecuteMoreMenuItem()
        {
            // With an empty feed nothing happens. Unlike OpenMoreMenu, a missing id is not checked
            // here.
            OtbTwitterFeed.WebTweet tw = GetFocusedTweet();
            if (tw == null) return;
            string handle = tw.Handle ?? "@user";
            switch (_moreMenuIndex)
            {
                case 0: // Mute author
                    try { OtbTwitterFeed.MuteHandle(handle); } catch { }
                    try { OtbToast.Show(OtbToast.Severity.System, "Muted", handle + " hidden from your feed.", "tap", 4000); } catch { }
                    break;
                case 1: // Delete tweet (hide from player feed via the same visibility-hide DeleteFocusedTweet uses)
                    // Focus is not re-clamped here; RenderFeed clamps _focusedTweetIndex against
                    // the shorter snapshot on the next frame.
                    try { OtbTwitterFeed.HideTweet(tw.Id); } catch { }
                    try { OtbToast.Show(OtbToast.Severity.System, "Deleted", OtbPhoneSkin.PostNounLower + " removed from your feed.", "tap", 4000); } catch { }
                    break;
                case 2: // Report
                    // Report only shows a toast and logs the handle and id; no feed call is made.
                    try { OtbToast.Show(OtbToast.Severity.System, "Reported", "thanks. we'll keep an eye on " + handle + ".", "tap", 4000); } catch { }
                    try { OtbCrashTrail.Log("BigPhone.report", "handle=" + handle + " id=" + tw.Id); } catch { }
                    break;
                case 3: // DM author - jump to DMs tab and let the player pick the thread.
                    // Switches tab directly without SwitchTab, so feed scroll and the other
                    // cursors are not reset.
                    _currentTab = Tab.DMs;
                    _selectedDmIndex = -1;
                    try { OtbToast.Show(OtbToast.Severity.Social, "DMs open", "find " + handle + " in your inbox.", "tap", 4000); } catch { }
                    break;
                case 4: // View profile
                    try { OtbToast.Show(OtbToast.Severity.System, "Profile", handle + " — full profile view coming soon.", "tap", 4000); } catch { }
                    break;
                case 5: // Cancel — no-op, menu already closed
                    break;
            }
        }

        // Toggle focused tweet retweet.
        private static void ToggleFocusedRetweet()
        {
            // Mirrors ToggleFocusedLike: the returned bool is the new repost state and picks the
            // toast. The success title appends "ed" to OtbPhoneSkin.RepostVerb.
            NoteInput();
            OtbTwitterFeed.WebTweet tw = GetFocusedTweet();
            if (tw == null || string.IsNullOrEmpty(tw.Id)) return;
            bool now = false;
            try { now = OtbTwitterFeed.ToggleRetweetById(tw.Id); } catch { }
            try { OtbToast.Show(OtbToast.Severity.Social, now ? OtbPhoneSkin.RepostVerb + "ed" : "Removed", now ? OtbPhoneSkin.PostNounLower + " reposted." : "repost removed.", "tap", 4000); } catch { }
        }

        // Hide focused tweet from player's feed.
        private static void DeleteFocusedTweet()
        {
            // Hides the focused tweet via HideTweet, then re-snapshots so focus and window are
            // clamped to the shorter list before the next render.
            NoteInput();
            OtbTwitterFeed.WebTweet tw = GetFocusedTweet();
            if (tw == null || string.IsNullOrEmpty(tw.Id))
            {
                try { OtbToast.Show(OtbToast.Severity.System, "Nothing focused", "scroll to a " + OtbPhoneSkin.PostNounLower + " first.", "tap", 4000); } catch { }
                return;
            }
            try
            {
                OtbTwitterFeed.HideTweet(tw.Id);
            }
            catch { }
            // Shift focus so we are not left pointing at a hidden tweet.
            try
            {
                List<OtbTwitterFeed.WebTweet> tweets = OtbTwitterFeed.SnapshotForWeb();
                _lastFeedCount = tweets != null ? tweets.Count : 0;
                int maxIdx = Math.Max(0, _lastFeedCount - 1);
                // Example: 5 tweets with focus 4. After hiding, 4 remain and maxIdx is 3, so focus
                // moves to the new last tweet. A focus in the middle keeps its index, which now
                // shows the following tweet.
                if (_focusedTweetIndex > maxIdx) _focusedTweetIndex = maxIdx;
                EnsureFocusedTweetVisible();
            }
            catch { }
            try { OtbToast.Show(OtbToast.Severity.System, "Deleted", OtbPhoneSkin.PostNounLower + " removed from your feed.", "tap", 4000); } catch { }
            try { OtbCrashTrail.Log("BigPhone.deleteTweet", "id=" + tw.Id); } catch { }
        }

        // ===== ONBOARDING ==================================================
        // Advance to next panel (or complete onboarding from the last).
        private static void AdvanceOnboarding()
        {
            // Steps panels 0 to 1 to 2. On panel 2 it completes onboarding with the player handle
            // or a fixed fallback handle, returns to the top of the feed list view and shows a
            // toast.
            try
            {
                // If anything here throws, the catch sets OnboardingComplete directly, so the
                // walkthrough cannot keep the phone stuck.
                if (_onboardingPanel < 2) { _onboardingPanel++; return; }
                // Last panel - complete onboarding & move to feed
                OtbTwitterFeed.CompleteOnboarding(OtbTwitterFeed.PlayerHandle != null ? OtbTwitterFeed.PlayerHandle : "@choppa_frank");
                _currentTab = Tab.Feed;
                _feedScrollOffset = 0;
                _selectedDmIndex = -1;
                try { OtbToast.Show(OtbToast.Severity.System, "Saved", "progress logged.", "tap", 4000); } catch { }
            }
            catch { OtbTwitterFeed.OnboardingComplete = true; }
        }

        // ===== RENDER ======================================================
        private static void Render()
        {
            // Draws back to front each frame: dimmed backdrop, base rect, header, then either the
            // onboarding card or the nav, active tab, right sidebar and footer. An exception
            // aborts the rest of the frame and is logged.
            try
            {
                // Full-screen phone backdrop. Dim the world behind the panel;
                // chrome overlays paint on top below.
                OtbUiSprites.DrawFullBackdrop(Color.FromArgb(220, 8, 10, 14));
                DrawRect(0, 0, (int)REF_W, (int)REF_H, Bg);
                RenderHeader();
                // During onboarding the nav, sidebar, tab content and More menu are not drawn;
                // HandleKeyInput likewise routes accept and tab keys to the walkthrough.
                if (!OtbTwitterFeed.OnboardingComplete) { RenderOnboarding(); RenderFooterHints(); return; }
                RenderLeftNav();
                switch (_currentTab)
                {
                    case Tab.Feed:     RenderFeed();     break;
                    case Tab.DMs:      RenderDMs();      break;
                    case Tab.Contacts: RenderContacts(); break;
                    case Tab.Rep:      RenderRep();      break;
                    case Tab.Money:    RenderMoney();    break;
                    case Tab.Hood:     RenderHood();     break;
                    case Tab.More:     RenderMore();     break;
                }
                RenderRightSidebar();
                RenderFooterHints();
                // More menu overlay (when open) - drawn last so it sits on top.
                if (_moreMenuOpen) RenderMoreMenu();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BigPhone.render.ex", ex.Message); } catch { }
            }
        }

        private static void RenderMoreMenu()
        {
            try
            {
                // Dim world behind menu
                DrawRect(0, 0, (int)REF_W, (int)REF_H, Color.FromArgb(180, 0, 0, 0));
                const int menuW = 520;
                // Height is a 72 px header, one 64 px slot per label and a 56 px footer. With six
                // labels that is 72 + 384 + 56 = 512, centred at y (1080 - 512) / 2 = 284 and x
                // (1920 - 520) / 2 = 700.
                int menuH = 72 + _moreMenuLabels.Length * 64 + 56;
                int menuX = ((int)REF_W - menuW) / 2;
                int menuY = ((int)REF_H - menuH) / 2;
                // Menu panel
                DrawRect(menuX, menuY, menuW, menuH, OtbDesign.ObsidianFloating);
                DrawRect(menuX, menuY, menuW, 3, OtbDesign.Magenta);
                DrawText("More", menuX + 24, menuY + 18, 0.55f, OtbDesign.TextPrimary, Font.ChaletLondon, Alignment.Left);
                OtbTwitterFeed.WebTweet focusedTw = GetFocusedTweet();
                // Falls back to a placeholder handle when nothing is focused, matching
                // ExecuteMoreMenuItem's fallback.
                string handle = focusedTw != null ? focusedTw.Handle : null; if ((object)handle == null) { handle = "@user"; } string targetHandle = handle;
                DrawText(targetHandle, menuX + 24, menuY + 48, 0.36f, OtbDesign.TextMuted, Font.ChaletLondon, Alignment.Left);
                int iy = menuY + 86;
                for (int i = 0; i < _moreMenuLabels.Length; i++)
                {
                    bool sel = (i == _moreMenuIndex);
                    if (sel)
                    {
                        DrawRect(menuX + 12, iy, menuW - 24, 56, OtbDesign.ObsidianElevated);
                        DrawRect(menuX + 12, iy, 3, 56, OtbDesign.Magenta);
                    }
                    string lab = _moreMenuLabels[i];
                    // Rows 0, 1 and 3 are relabelled with the target handle or the skin's post
                    // noun. ExecuteMoreMenuItem's switch keys on the same indexes.
                    if (i == 0) lab = "Mute " + targetHandle;
                    else if (i == 1) lab = "Delete " + OtbPhoneSkin.PostNounLower;
                    else if (i == 3) lab = "DM " + targetHandle;
                    DrawText(lab, menuX + 36, iy + 16, 0.42f, sel ? OtbDesign.TextPrimary : OtbDesign.TextMuted, Font.ChaletLondon, Alignment.Left);
                    iy += 64;
                }
                DrawText("Up Down  navigate    Enter  pick    Esc  back", menuX + 24, menuY + menuH - 36, 0.32f, OtbDesign.TextDim, Font.ChaletLondon, Alignment.Left);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BigPhone.moreRender.ex", ex.Message); } catch { }
            }
        }

        // ===== HEADER BAND (top search + balance + wanted) ================
        private static void RenderHeader()
        {
            // palette-aware so SocialClub and other editions retint.
            Color btnColor = OtbPhoneSkin.FeedAccent;
            // Header bar gradient
            OtbUiSprites.DrawGradientPanel(0, 0, (int)REF_W, 88, PanelGradient);
            // A 2 px strip in the skin's feed accent marks the bottom of the 88 px header band.
            DrawRect(0, 86, (int)REF_W, 2, btnColor);

            // Header rule
            OtbUiSprites.DrawDivider(0, 90, (int)REF_W, BorderDark);

            // Brand
            string brand = OtbPhoneSkin.BrandName;
            DrawText(brand, 32, 22, 0.95f, btnColor, Font.Pricedown, Alignment.Left);

            // ==================== TOP BAR: SEARCH BOX ====================
            int searchX = 520;
            int searchY = 28;
            int searchW = 760;
            int searchH = 40;
            // Search box chrome
            OtbUiSprites.DrawGradientPanel(searchX, searchY, searchW, searchH, BgPageShade);
            OtbUiSprites.DrawDivider(searchX, searchY + searchH - 2, searchW, Border);
            DrawText("Search the streets...", searchX + 22, searchY + 10, 0.36f, TextDim, Font.ChaletLondon, Alignment.Left);

            // ==================== TOP BAR: BALANCE + WANTED ====================
            int money = 0; try { money = Game.Player.Money; } catch { }
            int wanted = 0; try { wanted = Game.Player.WantedLevel; } catch { }
            // === handle + followers + popularity tier pill ===
            string playerHandleTop = "@choppa_frank";
            try { playerHandleTop = OtbTwitterFeed.PlayerHandle != null ? OtbTwitterFeed.PlayerHandle : playerHandleTop; } catch { }
            int followersTop = 0; try { followersTop = OtbTwitterFeed.FollowerCount; } catch { }
            int popTop = 0; try { popTop = OtbTwitterFeed.PopularityScore; } catch { }
            string fameTopTier = ""; try { fameTopTier = OtbTwitterFeed.FameTier != null ? OtbTwitterFeed.FameTier : ""; } catch { }

            // Top bar right cluster (20px from right edge)
            int topRightChip = 220;
            // The right-edge chip starts at 1920 - 220 - 20 = 1680. Balance, stats and stars are
            // right-aligned at fixed offsets to its left.
            int topRightX = ((int)REF_W - topRightChip - 20);
            OtbUiSprites.DrawGradientPanel(topRightX, 24, topRightChip, 48, btnColor);
            DrawText(playerHandleTop, topRightX + topRightChip / 2, 36, 0.42f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Center);
            // Balance line
            DrawText("$" + money.ToString("N0"), topRightX - 20, 36, 0.50f, Green, Font.ChaletComprimeCologne, Alignment.Right);
            // Follower and popularity counts go through FormatSocialCount; the fame tier is
            // appended only when non-empty.
            DrawText(FormatSocialCount(followersTop) + " followers  |  pop " + FormatSocialCount(popTop) + (string.IsNullOrEmpty(fameTopTier) ? "" : "  |  " + fameTopTier), topRightX - 20, 62, 0.28f, TextDim, Font.ChaletLondon, Alignment.Right);
            // Wanted stars
            if (wanted > 0)
            {
                // One star per wanted level, capped at five. The branch is skipped at level 0, so
                // no empty string is drawn.
                string stars = "★★★★★".Substring(0, Math.Min(5, wanted));
                DrawText(stars, topRightX - 180, 36, 0.50f, Gold, Font.ChaletLondon, Alignment.Right);
            }
        }

        // ===== ONBOARDING PANELS =====================================
        // First-launch only; three panels (welcome, DMs explainer, rep).
        // Player presses A or RB to advance. On last panel, A / RB marks
        // OnboardingComplete=true and transitions to FEED. Back steps to the
        // prior panel.
        private static void RenderOnboarding()
        {
            try
            {
                // Starts with the panel 0 text and overrides fields for panels 1 and 2. Any value
                // of 2 or more shows the last panel, whose call to action reads differently.
                string step   = "01 / 03";
                string title  = "Streets";
                string body   = "This is " + OtbPhoneSkin.FeedName + ", the block feed. " + OtbPhoneSkin.PostNounPlural + " from peds you meet, news outlets, opps, your own set. Witnesses post about you. Cops issue BOLOs. Everything you do ends up here.";
                string detail = "Posts pull from the life you live - the more you run the streets, the more the feed comes to life.";
                string cta    = "Next";

                if (_onboardingPanel == 1)
                {
                    step   = "02 / 03";
                    title  = OtbPhoneSkin.MessagesName;
                    body   = "Anonymous tips and intel land here. Two-way NPC messaging - text the people you meet and they reply - is a Supporter feature.";
                    detail = "Anonymous tips will hit you with opp locations. Some are real, some are traps. You pick.";
                }
                else if (_onboardingPanel >= 2)
                {
                    step   = "03 / 03";
                    title  = "Rep";
                    body   = "Your body count, your followers, your heat, your warrants. The block keeps score. The hood remembers different than the news does.";
                    detail = "Crimes in Davis don't get called in. Crimes in Vinewood Hills do. Move accordingly.";
                    cta    = "Start browsing";
                }

                // Panel card sits dead-centre horizontally.
                int panelX = (int)((REF_W - 1060f) / 2f);
                // The card is 1060 × 720 at y 170, centred at x (1920 - 1060) / 2 = 430. The halo
                // extends 80 px on each side and 70 px above and below.
                int panelY = 170;
                int panelW = 1060;
                int panelH = 720;
                // Panel 1 uses the messages accent and the others the feed accent, for the halo,
                // left stripe and call-to-action chip.
                Color iconCol = (_onboardingPanel == 1) ? OtbPhoneSkin.MessagesAccent : OtbPhoneSkin.FeedAccent;
                // Soft halo behind the card
                DrawRect(panelX - 80, panelY - 70, panelW + 160, panelH + 140, Color.FromArgb(54, iconCol.R, iconCol.G, iconCol.B));
                OtbUiSprites.DrawGradientPanel(panelX, panelY, panelW, panelH, BgCard);
                DrawRect(panelX,             panelY,               panelW, 1, BorderDark);
                DrawRect(panelX,             panelY + panelH - 1,  panelW, 1, BorderDark);
                DrawRect(panelX,             panelY,               1, panelH, BorderDark);
                DrawRect(panelX + panelW - 1, panelY,              1, panelH, BorderDark);
                DrawRect(panelX,             panelY,              6, panelH, iconCol);

                // Step counter top
                DrawText(step, panelX + 56, panelY + 64, 0.34f, TextDim, Font.ChaletComprimeCologne, Alignment.Left);

                // Title
                DrawText(title, panelX + 56, panelY + 120, 1.05f, TextPrimary, Font.Pricedown, Alignment.Left);

                // Body paragraph
                int y = panelY + 220;
                // Body lines step 34 px from panelY + 220 and stop after the line at + 390, so at
                // most six lines show.
                foreach (string line in WrapText(body, 78))
                {
                    DrawText(line, panelX + 56, y, 0.42f, TextPrimary, Font.ChaletLondon, Alignment.Left);
                    y += 34;
                    if (y > panelY + 390) break;
                }

                // Detail second paragraph
                y = panelY + 430;
                // Detail lines step 28 px from + 430; the line at + 514 is the last before y
                // passes + 520, so at most four show.
                foreach (string line in WrapText(detail, 82))
                {
                    DrawText(line, panelX + 56, y, 0.34f, TextSecondary, Font.ChaletLondon, Alignment.Left);
                    y += 28;
                    if (y > panelY + 520) break;
                }

                // Action chip at the bottom (visual only - input via A/RB advance)
                int chipX = panelX + 56;
                // The chip is inset 56 px on each side and sits 112 px above the card's bottom. It
                // only displays text; advancing happens through AdvanceOnboarding on input.
                int chipY = panelY + panelH - 112;
                int chipW = panelW - 112;
                int chipH = 58;
                OtbUiSprites.DrawGradientPanel(chipX, chipY, chipW, chipH, iconCol);
                DrawText(cta, chipX + chipW / 2, chipY + 16, 0.46f, OtbDesign.TextOnAccent, Font.ChaletComprimeCologne, Alignment.Center);
            }
            catch { }
        }

        // ===== LEFT SIDEBAR NAV ============================================
        private static void RenderLeftNav()
        {
            // Sidebar panel behind left nav (x 0..260, full height starting below header)
            OtbUiSprites.DrawNavPanel(0, 92, 260, 988, NavGradient);
            DrawRect(259, 92, 1, 988, BorderDark);

            // Kicker above the list keeps navigation readable in monochrome.
            DrawText("NAVIGATION", 20, 110, 0.30f, TextDim, Font.ChaletComprimeCologne, Alignment.Left);
            // Refresh the DM unread total at most once a second.
            int _now = Environment.TickCount;
            // Summing unread counts needs a thread snapshot, so it is throttled. Example:
            // refreshed at 20000 ms, the next sum is taken on the first frame after 21000.
            if (_navUnreadRefreshAtMs == 0 || _now > _navUnreadRefreshAtMs)
            {
                _navUnreadRefreshAtMs = _now + 1000;
                int sum = 0;
                try
                {
                    List<OtbPhoneApp.WebThreadInfo> ths = OtbPhoneApp.SnapshotThreadsForWeb();
                    // Negative Unread values are floored to 0 so they cannot cancel out other
                    // threads' counts.
                    if (ths != null) foreach (OtbPhoneApp.WebThreadInfo th in ths) sum += Math.Max(0, th.Unread);
                }
                catch { }
                _navUnreadTotal = sum;
            }
            // Seven buttons at 60 px spacing from y 150 follow the Tab order used by SwitchTab.
            // Only the DM button carries a badge.
            DrawTabButton( 0, 150, 260, 56, OtbPhoneSkin.FeedNavLabel,     Tab.Feed, 0, OtbPhoneSkin.FeedAccent);
            DrawTabButton( 0, 210, 260, 56, OtbPhoneSkin.MessagesNavLabel,     Tab.DMs, _navUnreadTotal, OtbPhoneSkin.MessagesAccent);
            DrawTabButton( 0, 270, 260, 56, "Contacts", Tab.Contacts);
            DrawTabButton( 0, 330, 260, 56, "My Rep",      Tab.Rep);
            DrawTabButton( 0, 390, 260, 56, "Money",       Tab.Money);
            DrawTabButton( 0, 450, 260, 56, "Hood",        Tab.Hood);
            DrawTabButton( 0, 510, 260, 56, "More",        Tab.More);

            // Live stats band (bottom of left sidebar)
            OtbUiSprites.DrawDivider(20, 616, 220, Border);
            DrawText("LIVE STATS", 20, 632, 0.30f, TextDim, Font.ChaletComprimeCologne, Alignment.Left);

            int suspects = 0; try { suspects = OtbSuspectProfile.ActiveCount; } catch { }
            DrawText("Active suspect IDs", 20, 668, 0.30f, TextSecondary, Font.ChaletLondon, Alignment.Left);
            // A nonzero suspect count is drawn in the Red token. Followers and popularity below
            // turn Gold at 1000 or more.
            DrawText(suspects.ToString(), 240, 668, 0.34f, suspects > 0 ? Red : TextPrimary, Font.ChaletComprimeCologne, Alignment.Right);

            bool hz = false; try { hz = OtbHotZones.IsCurrentZoneHot(); } catch { }
            DrawText("Zone heat", 20, 698, 0.30f, TextSecondary, Font.ChaletLondon, Alignment.Left);
            DrawText(hz ? "HOT" : "cool", 240, 698, 0.34f, hz ? Red : Green, Font.ChaletComprimeCologne, Alignment.Right);

            int followers = 0;  try { followers = OtbTwitterFeed.FollowerCount;  } catch { }
            int popularity = 0; try { popularity = OtbTwitterFeed.PopularityScore; } catch { }
            DrawText("Followers", 20, 728, 0.30f, TextSecondary, Font.ChaletLondon, Alignment.Left);
            DrawText(FormatSocialCount(followers), 240, 728, 0.34f, followers >= 1000 ? Gold : TextPrimary, Font.ChaletComprimeCologne, Alignment.Right);
            DrawText("Popularity", 20, 758, 0.30f, TextSecondary, Font.ChaletLondon, Alignment.Left);
            DrawText(FormatSocialCount(popularity), 240, 758, 0.34f, popularity >= 1000 ? Gold : TextPrimary, Font.ChaletComprimeCologne, Alignment.Right);

            // Profile chip at the bottom of the sidebar
            string profHandle = "@choppa_frank";
            try { profHandle = OtbTwitterFeed.PlayerHandle != null ? OtbTwitterFeed.PlayerHandle : profHandle; } catch { }
            int profY = 950;
            OtbUiSprites.DrawGradientPanel(20, profY, 220, 110, BgCard);
            DrawRect(20, profY, 220, 1, BorderDark);
            DrawRect(20, profY, 1, 110, BorderDark);
            DrawRect(239, profY, 1, 110, BorderDark);
            DrawRect(20, profY + 109, 220, 1, BorderDark);

            // Profile picture with the handle's first letter.
            OtbUiSprites.DrawProfilePic(38, profY + 18, 48, Accent, "?");
            // Substring(1, 1) takes the second character, skipping the handle's leading symbol;
            // handles of length 0 or 1 show "?". The pic itself is drawn with "?" and this letter
            // is drawn over it.
            DrawText(profHandle.Length > 1 ? profHandle.Substring(1, 1).ToUpper() : "?", 62, profY + 26, 0.60f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Center);

            DrawText(profHandle, 100, profY + 18, 0.36f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText(FormatSocialCount(followers) + " followers", 100, profY + 50, 0.28f, LinkBlue, Font.ChaletLondon, Alignment.Left);
            DrawText("pop " + FormatSocialCount(popularity), 100, profY + 76, 0.25f, TextDim, Font.ChaletLondon, Alignment.Left);
        }

        /// <summary>
        /// The selected tab gets the hover panel and a 4 px stripe in the override accent, or the
        /// feed accent when none is given. Unselected labels use TextSecondary. Badge counts above
        /// 9 show as "9+".
        /// </summary>
        private static void DrawTabButton(int x, int y, int w, int h, string label, Tab tab, int badge = 0, Color? accentOverride = null)
        {
            bool sel = _currentTab == tab;
            // accent takes its color from the active edition skin
            // so SocialClub/Messages retint cleanly.
            Color accent = accentOverride ?? OtbPhoneSkin.FeedAccent;
            Color labelCol = sel ? accent : TextSecondary;

            if (sel)
            {
                OtbUiSprites.DrawGradientPanel(x, y, w, h, BgCardHover);
                DrawRect(x, y, 4, h, accent);
            }
            DrawText(label, x + 24, y + 16, 0.46f, labelCol, Font.ChaletComprimeCologne, Alignment.Left);
            if (badge > 0)
            {
                int bx = x + w - 60;
                OtbUiSprites.DrawGradientPanel(bx, y + 16, 40, 24, Red);
                DrawText(badge > 9 ? "9+" : badge.ToString(), bx + 20, y + 19, 0.34f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Center);
            }
        }

        // ===== FEED (twitter-style collapsed cards, focused card gets action pills) =====
        // Scroll behavior: scroll up/down iterates tweets one by one (focus index).
        // When focused tweet reaches end of visible window and you scroll more,
        // window shifts by 1 (so the focused tweet stays at a stable position).

        private static void RenderFeed()
        {
            // The panel spans x 280..1640, between the two 260 px sidebars. Each frame it
            // re-snapshots the feed, clamps focus and offset, eases the displayed offset, and
            // draws cards from the first visible index until one starts below the clip line.
            int feedX = 280;
            int feedW = 1360;
            int feedY = 100;
            int feedH = 960;

            string feedName = OtbPhoneSkin.FeedName;
            string feedKicker = OtbPhoneSkin.FeedTagline;
            Color feedAccent = OtbPhoneSkin.FeedAccent;
            Color accentSoft = OtbPhoneSkin.FeedAccentDim;

            OtbUiSprites.DrawGradientPanel(feedX, feedY, feedW, 80, BgPanel);
            OtbUiSprites.DrawDivider(feedX, feedY + 78, feedW, BorderDark);

            DrawText(feedName, feedX + 24, feedY + 16, 0.70f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            string feedGlyph = OtbPhoneSkin.FeedGlyph;
            if (!string.IsNullOrEmpty(feedGlyph)) DrawText(feedGlyph, feedX + 220, feedY + 20, 0.50f, feedAccent, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText(feedKicker, feedX + 24, feedY + 54, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

            // Live microchip indicator -- alternates between feed accent
            // and its dim variant every 500ms.
            int pulse = (Game.GameTime / 500) % 2;
            Color pulseColor = pulse == 0 ? feedAccent : accentSoft;
            int liveX = feedX + feedW - 110;
            OtbUiSprites.DrawGradientPanel(liveX, feedY + 28, 90, 26, BgPageShade);
            OtbUiSprites.DrawProfilePic(liveX + 10, feedY + 36, 10, pulseColor, "?");
            DrawText("LIVE", liveX + 28, feedY + 32, 0.30f, feedAccent, Font.ChaletComprimeCologne, Alignment.Left);

            // Fetch tweets
            List<OtbTwitterFeed.WebTweet> tweets = null;
            try { tweets = OtbTwitterFeed.SnapshotForWeb(); } catch { }

            // With no tweets, scroll state is reset so a later feed starts at the top.
            if (tweets == null || tweets.Count == 0)
            {
                _lastFeedCount = 0;
                ResetFeedScrollState();
                RenderEmptyState(feedX + 120, feedY + 240, feedW - 240, "no noise yet", "the block is quiet. somebody'll post when it pops off.", "");
                return;
            }
            _lastFeedCount = tweets.Count;
            _focusedTweetIndex = Math.Max(0, Math.Min(tweets.Count - 1, _focusedTweetIndex));
            // The offset is clamped to count - 1 before EnsureFocusedTweetVisible runs, covering a
            // list that shrank since the last frame.
            _feedScrollOffset = Math.Max(0, Math.Min(Math.Max(0, tweets.Count - 1), _feedScrollOffset));
            EnsureFocusedTweetVisible();
            // Example: target 3 from 0 shows 0.66, then 1.17, then 1.58 and onward. Once within
            // 0.02 it snaps exactly, so no leftover fraction keeps nudging the cards.
            _displayedFeedOffset += (_feedScrollOffset - _displayedFeedOffset) * 0.22f;
            if (Math.Abs(_displayedFeedOffset - _feedScrollOffset) < 0.02f) _displayedFeedOffset = _feedScrollOffset;
            if (_edgeBouncePx != 0)
            {
                // Decays by a factor of 0.58 each frame with truncation: 8 becomes 4, then 2, then
                // 1, which is zeroed at once.
                _edgeBouncePx = (int)(_edgeBouncePx * 0.58f);
                if (Math.Abs(_edgeBouncePx) <= 1) _edgeBouncePx = 0;
            }

            // Tweet cards (collapsed, top to bottom)
            int rowY = feedY + 100;
            int tweetW = feedW - 48;
            int tweetX = feedX + 24;
            // firstIdx is the whole part of the eased offset and fractional the rest. The start Y
            // is pulled up by fractional × 120 px, treating each card as about 120 px during the
            // slide. Example: an eased offset of 1.5 starts at card 1, shifted up 60 px.
            int firstIdx = Math.Max(0, Math.Min(tweets.Count - 1, (int)Math.Floor((double)_displayedFeedOffset)));
            float fractional = Math.Max(0f, _displayedFeedOffset - firstIdx);
            int cardY = rowY - (int)(fractional * 120f) + _edgeBouncePx;
            int clipBottom = feedY + feedH - 20;
            int renderIdx = firstIdx;
            // Cards vary in height, so drawing continues until a card's top passes clipBottom; the
            // last card drawn can extend past it.
            for (int i = renderIdx; i < tweets.Count; i++)
            {
                if (cardY > clipBottom) break;
                OtbTwitterFeed.WebTweet tw = tweets[i];
                bool focused = (i == _focusedTweetIndex);
                int hUsed = RenderTweetCard(tweetX, cardY, tweetW, tw, focused);
                cardY += hUsed + 12;
            }
            // The hint shows whenever the window is not at the last tweet, regardless of how many
            // cards fit.
            if (_feedScrollOffset < tweets.Count - 1)
            {
                DrawText("↓  more  ↓", feedX + feedW / 2, feedY + feedH - 16, 0.28f, TextDim, Font.ChaletLondon, Alignment.Center);
            }
        }

        // Render a single tweet card. Returns rendered height in pixels.
        private static int RenderTweetCard(int x, int y, int w, OtbTwitterFeed.WebTweet t, bool focused)
        {
            // Wrap body
            List<string> bodyLines = WrapText(t.Body ?? "", 90);
            int bodyH = bodyLines.Count * 30;

            // Layout: 80 header + bodyH + 8 + photo + action bar (44 default, 70 focused)
            int headerH = 80;
            bool hasPhoto = !string.IsNullOrEmpty(t.PhotoPath);
            // The photo slot reserves 214 px: a 184 px frame plus spacing around it.
            int photoH = hasPhoto ? 214 : 0;
            int actionH = focused ? 70 : 44;
            // Height is computed before drawing so the shadow, panel and borders can go first.
            // Example: three body lines, no photo, focused gives 80 + 90 + 8 + 0 + 70 = 248 px.
            int cardH = headerH + bodyH + 8 + photoH + actionH;

            DrawRect(x + 3, y + 5, w, cardH, ShadowSoft);
            OtbUiSprites.DrawGradientPanel(x, y, w, cardH, BgCard);
            DrawRect(x, y, w, 1, Border);
            DrawRect(x, y + cardH - 1, w, 1, Border);
            DrawRect(x, y, 1, cardH, Border);
            DrawRect(x + w - 1, y, 1, cardH, Border);
            if (t.IsPlayer) DrawRect(x, y, 4, cardH, Accent);
            // Focus draws a 5 px stripe over the 4 px player stripe plus a translucent outline, so
            // a focused player tweet shows only the focus stripe.
            if (focused)
            {
                DrawRect(x, y, 5, cardH, Accent);
                DrawRect(x, y, w, 1, AccentDim);
                DrawRect(x, y + cardH - 1, w, 1, AccentDim);
                DrawRect(x, y, 1, cardH, AccentDim);
                DrawRect(x + w - 1, y, 1, cardH, AccentDim);
            }

            // Header band
            // profile picture (56 px) with initial letter
            int profSize = 56;
            int profX = x + 16;
            int profY = y + 14;
            // The avatar colour is hashed from the handle, so the same author keeps the same
            // colour across cards.
            Color profCol = ColorForHandle(t.Handle);
            OtbUiSprites.DrawProfilePic(profX, profY, profSize, profCol, "?");
            DrawRect(profX, profY, profSize, 1, BorderDark);
            DrawRect(profX, profY + profSize - 1, profSize, 1, BorderDark);
            DrawRect(profX, profY, 1, profSize, BorderDark);
            DrawRect(profX + profSize - 1, profY, 1, profSize, BorderDark);
            // The length check and Substring both use the coalesced name, so a null Name gives
            // "?".
            string initial = (t.Name ?? "?").Length > 0 ? (t.Name ?? "?").Substring(0, 1).ToUpper() : "?";
            DrawText(initial, profX + profSize / 2, profY + 14, 0.70f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Center);

            // Author name + verified badge
            int authorX = profX + profSize + 16;
            DrawText(t.Name ?? "?", authorX, y + 16, 0.50f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            int nameW = EstimatedTextWidth(t.Name ?? "?", 0.50f);
            // The verified badge position uses EstimatedTextWidth, a character-count estimate
            // rather than a measured width.
            int badgeX = authorX + nameW + 8;
            if (t.Verified)
            {
                OtbUiSprites.DrawVerified(badgeX, y + 22, 22, Accent);
                DrawText("v", badgeX + 11, y + 24, 0.38f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Center);
                badgeX += 30;
            }
            DrawText(t.Handle ?? "", authorX, y + 50, 0.32f, TextDim, Font.ChaletLondon, Alignment.Left);
            // Right-aligned age via FormatAge; for example 7200 s prints "2h ago".
            DrawText(FormatAge(t.AgeSec) + " ago", x + w - 18, y + 22, 0.32f, TextDim, Font.ChaletLondon, Alignment.Right);

            // Body
            int bodyY = y + headerH;
            foreach (string bodyLine in bodyLines)
            {
                DrawText(bodyLine, authorX, bodyY, 0.38f, TextPrimary, Font.ChaletLondon, Alignment.Left);
                bodyY += 30;
            }

            if (hasPhoto)
            {
                int photoX = authorX;
                int photoY = bodyY + 8;
                // The photo fills from the body's left edge to 18 px short of the card's right
                // edge.
                int photoW = x + w - 18 - photoX;
                int photoHM = 184;
                OtbUiSprites.DrawGradientPanel(photoX, photoY, photoW, photoHM, BgPageShade);
                DrawRect(photoX, photoY, photoW, 1, Border);
                DrawRect(photoX, photoY + photoHM - 1, photoW, 1, Border);
                DrawRect(photoX, photoY, 1, photoHM, Border);
                DrawRect(photoX + photoW - 1, photoY, 1, photoHM, Border);
                DrawRect(photoX + 10, photoY + 10, photoW - 20, photoHM - 20, Color.FromArgb(205, 8, 10, 14));
                bool drawnPhoto = false;
                try { drawnPhoto = OtbPhotoRender.DrawPhoto(t.PhotoPath, photoX + 12, photoY + 12, photoW - 24, photoHM - 24); } catch { }
                // When DrawPhoto returns false or throws, a text placeholder shows the
                // attachment's file name instead.
                if (!drawnPhoto)
                {
                    DrawText("PHOTO ATTACHED", photoX + 22, photoY + 22, 0.36f, Accent, Font.ChaletComprimeCologne, Alignment.Left);
                    DrawText("image file unavailable", photoX + 22, photoY + 58, 0.31f, TextSecondary, Font.ChaletLondon, Alignment.Left);
                    DrawText(Path.GetFileName(t.PhotoPath), photoX + 22, photoY + 98, 0.28f, TextDim, Font.ChaletLondon, Alignment.Left);
                }
                bodyY = photoY + photoHM + 14;
            }

            // Action bar (bottom). When focused, the row grows into action
            // pills: Like / Repost / Reply / More.
            int actionY = y + cardH - actionH - 2;
            // The action bar is placed from the bottom of the reserved height, so it stays put
            // whether or not a photo is drawn.
            OtbUiSprites.DrawDivider(x + 16, actionY, w - 32, Border);
            int rowY = actionY + 14;

            // SOCIAL VOICE: palette + verbs narrate the phone you own.
            Color feedAccent = OtbPhoneSkin.FeedAccent;
            string likeNoun   = OtbPhoneSkin.LikeNoun;
            string repostVerb = OtbPhoneSkin.RepostVerb;
            string replyVerb  = OtbPhoneSkin.ReplyVerb;

            if (focused)
            {
                // Pills appear only on the focused card. Like is tinted with the feed accent and
                // repost in Gold when the player has done them.
                DrawActionPill(x + 24, rowY, 132, "L", likeNoun, t.LikedByPlayer ? feedAccent : TextSecondary);
                DrawText(t.Likes.ToString(), x + 166, rowY + 8, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

                DrawActionPill(x + 230, rowY, 150, "R", repostVerb, t.RetweetedByPlayer ? Gold : TextSecondary);
                DrawText(t.Retweets.ToString(), x + 392, rowY + 8, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

                DrawActionPill(x + 456, rowY, 132, "A", replyVerb, TextSecondary);
                DrawActionPill(x + 610, rowY, 132, "Y", "More", TextSecondary);
                DrawText("Y/X/A on controller", x + w - 18, rowY + 10, 0.28f, TextDim, Font.ChaletLondon, Alignment.Right);
            }
            else
            {
                DrawText(likeNoun, x + 24, rowY + 4, 0.32f, t.LikedByPlayer ? feedAccent : TextSecondary, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText(t.Likes.ToString(), x + 78, rowY + 4, 0.32f, TextSecondary, Font.ChaletLondon, Alignment.Left);

                DrawText(repostVerb, x + 160, rowY + 4, 0.32f, t.RetweetedByPlayer ? Gold : TextSecondary, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText(t.Retweets.ToString(), x + 244, rowY + 4, 0.32f, TextSecondary, Font.ChaletLondon, Alignment.Left);

                DrawText(replyVerb, x + 320, rowY + 4, 0.32f, TextSecondary, Font.ChaletComprimeCologne, Alignment.Left);
            }
            return cardH;
        }

        /// <summary>
        /// A 38 px pill with the key glyph centred at x + 18 and the label after it; an exception
        /// drops only this pill.
        /// </summary>
        private static void DrawActionPill(int x, int y, int w, string key, string label, Color fg)
        {
            try
            {
                OtbUiSprites.DrawGradientPanel(x, y, w, 38, BgPageShade);
                DrawRect(x, y, w, 1, BorderDark);
                DrawRect(x, y + 37, w, 1, BorderDark);
                DrawRect(x, y, 1, 38, BorderDark);
                DrawRect(x + w - 1, y, 1, 38, BorderDark);
                DrawText(key, x + 18, y + 8, 0.30f, fg, Font.ChaletComprimeCologne, Alignment.Center);
                DrawText(label, x + 36, y + 8, 0.31f, fg, Font.ChaletComprimeCologne, Alignment.Left);
            }
            catch { }
        }

        // ===== DMS (thread list / thread detail) ==========================
        // Each row carries the thread name + last message preview + age + unread.
        private static void RenderDMs()
        {
            int dmX = 280;
            int dmW = 1360;
            int dmY = 100;
            int dmH = 960;
            Color msgAccent = OtbPhoneSkin.MessagesAccent;

            // Taken outside any try, so an exception here propagates to Render's catch and ends
            // the frame's drawing.
            List<OtbPhoneApp.WebThreadInfo> threads = OtbPhoneApp.SnapshotThreadsForWeb();

            if (_selectedDmIndex < 0)
            {
                // Thread list
                DrawText(OtbPhoneSkin.MessagesName, dmX + 20, dmY + 8, 0.65f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("ENTER to open · ESC back", dmX + 20, dmY + 50, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

                if (threads == null || threads.Count == 0)
                {
                    RenderEmptyState(dmX + 120, dmY + 240, dmW - 240, "nobody hitting your line", "live NPC messaging is a Supporter feature. tips + intel still land here.", "");
                    return;
                }

                int rowY = dmY + 100;
                int rowH = 90;
                int rowW = dmW - 40;
                // (960 - 100) / 98 = 8 rows fit. The highlight always sits on the top row,
                // scrollTop, so scrolling moves the list under a fixed highlight.
                int maxRows = (dmH - 100) / (rowH + 8);
                // Clamp scroll offset in case threads count shifted since scroll was set.
                int scrollTop = Math.Min(_dmListScrollOffset, Math.Max(0, threads.Count - 1));
                for (int i = scrollTop; i < threads.Count && i < scrollTop + maxRows; i++)
                {
                    OtbPhoneApp.WebThreadInfo th = threads[i];
                    bool sel = (i == scrollTop);

                    Color bg = sel ? BgCardHover : BgCard;
                    OtbUiSprites.DrawGradientPanel(dmX + 20, rowY, rowW, rowH, bg);
                    if (sel) DrawRect(dmX + 20, rowY, 4, rowH, msgAccent);

                    // Profile picture chip left.
                    Color avCol = ColorForHandle(th.Fingerprint);
                    // The avatar colour is hashed from the fingerprint, so a thread keeps its
                    // colour even if the name changes.
                    OtbUiSprites.DrawProfilePic(dmX + 36, rowY + 16, 58, avCol, "?");
                    DrawText((th.Name != null && th.Name.Length > 0) ? th.Name[0].ToString().ToUpper() : "?", dmX + 66, rowY + 26, 0.62f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Center);

                    // Name + preview.
                    DrawText(th.Name ?? "?", dmX + 110, rowY + 16, 0.46f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
                    string pre = th.Preview ?? "";
                    // Previews longer than 80 characters are cut to 80 plus "...".
                    if (pre.Length > 80) pre = pre.Substring(0, 80) + "...";
                    DrawText(pre, dmX + 110, rowY + 48, 0.32f, TextSecondary, Font.ChaletLondon, Alignment.Left);

                    // Timestamp + unread badge right
                    DrawText(FormatAge(th.LastSentAgeSec), dmX + 20 + rowW - 16, rowY + 16, 0.30f, TextDim, Font.ChaletLondon, Alignment.Right);
                    if (th.Unread > 0)
                    {
                        int badX = dmX + 20 + rowW - 60;
                        OtbUiSprites.DrawGradientPanel(badX, rowY + 48, 40, 24, Red);
                        DrawText(th.Unread.ToString(), badX + 20, rowY + 51, 0.34f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Center);
                    }

                    rowY += rowH + 8;
                }
            }
            else
            {
                // Thread detail view
                if (threads == null || _selectedDmIndex >= threads.Count) { _selectedDmIndex = -1; return; }
                // The guard above returns to the list view when the selection no longer exists;
                // the list is drawn on the next frame.
                OtbPhoneApp.WebThreadInfo th = threads[_selectedDmIndex];
                DrawText("← " + (th.Name ?? "?"), dmX + 20, dmY + 14, 0.55f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("ENTER text  1-6 quick  M meetup  G go  H invite  C call", dmX + 20, dmY + 54, 0.28f, TextDim, Font.ChaletLondon, Alignment.Left);

                // Messages are fetched by fingerprint, not by list index.
                List<OtbPhoneApp.WebMessage> msgs = OtbPhoneApp.SnapshotThreadForWeb(th.Fingerprint);
                if (msgs == null || msgs.Count == 0)
                {
                    RenderEmptyState(dmX + 120, dmY + 240, dmW - 240, "fresh thread", "say something. they checking they phone.", "Type a message");
                    return;
                }

                int y = dmY + 100;
                // Offset by _dmThreadScroll messages from the start.
                int startIdx = Math.Min(_dmThreadScroll, Math.Max(0, msgs.Count - 1));
                // Messages start at the thread scroll, clamped to the last message, and stop once
                // y reaches 40 px above the panel bottom. Example: three wrapped lines give a 16 +
                // 72 + 18 = 106 px bubble.
                for (int i = startIdx; i < msgs.Count && y < dmY + dmH - 40; i++)
                {
                    OtbPhoneApp.WebMessage m = msgs[i];
                    List<string> lines = WrapText(m.Text ?? "", 70);
                    int bubbleH = 16 + lines.Count * 24 + 18;
                    // Every bubble has the same width, min(1260, 900) = 900. Player bubbles are
                    // right-aligned at 280 + 1360 - 900 - 20 = 720.
                    int maxBubbleW = Math.Min(dmW - 100, 900);
                    int bubbleX;
                    Color bubbleBg;
                    Color bubbleFg;
                    if (m.FromPlayer)
                    {
                        bubbleX = dmX + dmW - maxBubbleW - 20;
                        bubbleBg = msgAccent;
                        bubbleFg = TextPrimary;
                    }
                    else
                    {
                        bubbleX = dmX + 30;
                        bubbleBg = BgCard;
                        bubbleFg = TextPrimary;
                    }
                    OtbUiSprites.DrawGradientPanel(bubbleX, y, maxBubbleW, bubbleH, bubbleBg);
                    int inLineY = y + 12;
                    foreach (string ln in lines)
                    {
                        DrawText(ln, bubbleX + 16, inLineY, 0.36f, bubbleFg, Font.ChaletLondon, Alignment.Left);
                        inLineY += 24;
                    }
                    // The timestamp is right-aligned inside player bubbles and left-aligned in
                    // contact bubbles.
                    DrawText(FormatAge(m.AgeSec) + (m.FromPlayer ? " · you" : ""), m.FromPlayer ? bubbleX + maxBubbleW - 16 : bubbleX + 16, y + bubbleH - 18, 0.24f, TextDim, Font.ChaletLondon, m.FromPlayer ? Alignment.Right : Alignment.Left);
                    y += bubbleH + 10;
                }
            }
        }

        // ===== CONTACTS (stranger / acquainted / close / family) =========
        private static void RenderContacts()
        {
            int dmX = 280;
            int dmW = 1360;
            int dmY = 100;
            int dmH = 960;
            DrawText("CONTACTS", dmX + 20, dmY + 8, 0.65f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText("ENTER text  1-6 quick  M meetup  G go  H invite  C call", dmX + 20, dmY + 50, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

            List<OtbPhoneApp.Contact> contacts = OtbPhoneApp.SnapshotContactsForWeb();
            if (contacts == null || contacts.Count == 0)
            {
                RenderEmptyState(dmX + 120, dmY + 240, dmW - 240, "no numbers saved", "when someone gives you their number, they land here. messaging them is a Supporter feature.", "");
                return;
            }

            int rowY = dmY + 100;
            int rowH = 92;
            int rowW = (dmW - 40);
            // (960 - 110) / 100 = 8 rows, and never fewer than one.
            int maxRows = Math.Max(1, (dmH - 110) / (rowH + 8));
            // Clamp scroll cursor in case the list shrank between renders.
            int scrollTop = Math.Min(_contactsScrollOffset, Math.Max(0, contacts.Count - 1));
            // Writing back the clamp keeps Accept, the contact keys and the next page-up working
            // from a real row after the list shrank.
            _contactsScrollOffset = scrollTop;
            for (int i = scrollTop; i < contacts.Count && i < scrollTop + maxRows; i++)
            {
                OtbPhoneApp.Contact c = contacts[i];
                // As in the DM list, the highlight sits on the top visible row.
                bool sel = (i == scrollTop);

                Color bg = sel ? BgCardHover : BgCard;
                OtbUiSprites.DrawGradientPanel(dmX + 20, rowY, rowW, rowH, bg);
                if (sel) DrawRect(dmX + 20, rowY, 4, rowH, Accent);

                // Profile picture chip with first-letter initial.
                Color avCol = ColorForHandle(c.Fingerprint);
                OtbUiSprites.DrawProfilePic(dmX + 36, rowY + 16, 58, avCol, "?");
                string initial = "?";
                try { initial = string.IsNullOrEmpty(c.DisplayName) ? "?" : c.DisplayName[0].ToString().ToUpper(); } catch { }
                DrawText(initial, dmX + 66, rowY + 26, 0.62f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Center);

                string displayName = string.IsNullOrEmpty(c.DisplayName) ? "Unknown" : c.DisplayName;
                DrawText(displayName, dmX + 110, rowY + 14, 0.46f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText((c.PhoneNumber ?? "no number") + "  ·  " + (c.Tier ?? "Stranger"), dmX + 110, rowY + 48, 0.32f, TextSecondary, Font.ChaletLondon, Alignment.Left);

                // Right side: interest score
                DrawText("interest " + c.Interest, dmX + 20 + rowW - 16, rowY + 18, 0.32f, c.Interest >= 70 ? Green : TextDim, Font.ChaletLondon, Alignment.Right);

                // tiny inline hint under name showing 1..3 quick-reply preview
                // on the selected row only.
                if (sel)
                {
                    string[] tpls = null;
                    try { tpls = OtbPhoneApp.QuickReplyTemplatesPublic(); } catch { }
                    // The preview uses the first three templates only when at least three exist;
                    // otherwise it shows a generic hint.
                    string hint = (tpls != null && tpls.Length >= 3)
                        ? ("1 " + tpls[0] + "   2 " + tpls[1] + "   3 " + tpls[2])
                        : "1-6 quick replies";
                    DrawText(hint, dmX + 110, rowY + 70, 0.25f, TextDim, Font.ChaletLondon, Alignment.Left);
                }

                rowY += rowH + 8;
            }
        }

        // ===== REP (player's stats) =======================================
        private static void RenderRep()
        {
            int dmX = 280;
            int dmW = 1360;
            int dmY = 100;
            DrawText("REPUTATION", dmX + 20, dmY + 8, 0.65f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText("who you are out here", dmX + 20, dmY + 50, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

            int contentX = dmX + 20;
            int contentY = dmY + 100;
            int contentW = dmW - 40;

            // Each stat read is wrapped separately, so one failing source still leaves the others
            // drawn.
            int body = 0; try { body = OtbPlayerRep.TotalBodies; } catch { }
            int followers = 0; try { followers = OtbTwitterFeed.FollowerCount; } catch { }
            int popularity = 0; try { popularity = OtbTwitterFeed.PopularityScore; } catch { }
            string fame = "";   try { fame = OtbTwitterFeed.FameTier ?? ""; } catch { }
            int activeProfiles = 0; try { activeProfiles = OtbSuspectProfile.ActiveCount; } catch { }

            // The empty card appears only when bodies, followers and active profiles are all zero
            // or below; popularity and fame alone do not count.
            if (body <= 0 && followers <= 0 && activeProfiles <= 0)
            {
                RenderEmptyState(contentX + 100, contentY + 60, contentW - 200, "clean slate", "no body count, no warrants, no fame. yet.", "");
                return;
            }

            // Profile panel
            OtbUiSprites.DrawGradientPanel(contentX, contentY, contentW, 140, BgCard);
            DrawRect(contentX, contentY, 4, 140, Accent);
            string playerHandle = "@choppa_frank";
            try { playerHandle = OtbTwitterFeed.PlayerHandle ?? playerHandle; } catch { }
            DrawText(playerHandle, contentX + 24, contentY + 18, 0.70f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText(FormatSocialCount(followers) + " followers  |  pop " + FormatSocialCount(popularity) + (string.IsNullOrEmpty(fame) ? "" : "  |  " + fame), contentX + 24, contentY + 68, 0.34f, TextDim, Font.ChaletLondon, Alignment.Left);
            DrawText(activeProfiles.ToString() + " active suspect profile" + (activeProfiles == 1 ? "" : "s"), contentX + 24, contentY + 100, 0.34f, activeProfiles > 0 ? Red : TextSecondary, Font.ChaletLondon, Alignment.Left);

            // Zone heat panel
            bool zoneHot = false; try { zoneHot = OtbHotZones.IsCurrentZoneHot(); } catch { }
            OtbUiSprites.DrawGradientPanel(contentX, contentY + 160, contentW, 90, BgCard);
            DrawText(zoneHot ? "ZONE IS HOT" : "Zone cool", contentX + 24, contentY + 178, 0.50f, zoneHot ? Red : Green, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText(zoneHot ? "Cops patrol harder. NPCs film on sight. Stores refuse service." : "Heat decayed, you're fine to operate here.", contentX + 24, contentY + 218, 0.30f, TextSecondary, Font.ChaletLondon, Alignment.Left);
        }

        // ===== MONEY OWED (tab 4) =========================================
        // Lists every active debt plus a PAY ALL OUTSTANDING synth row.
        // Up/Down walks rows, Enter pays the highlighted one (or
        // PayAllOutstanding on the synth row). Source is
        // OtbPaymentsHub.CollectAll cached for 500 ms.
        private static void RenderMoney()
        {
            int dmX = 280;
            int dmW = 1360;
            int dmY = 100;
            DrawText("MONEY OWED", dmX + 20, dmY + 8, 0.65f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText("warrants - fines - bills - insurance - lawyer | settle it all here", dmX + 20, dmY + 50, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

            // Refresh debt list at most every 500ms so it doesn't run
            // every render frame.
            int now = Environment.TickCount;
            // Refreshes at most every 500 ms. Example: refreshed at 30000, the next CollectAll
            // runs on the first frame at or after 30500. A null or throwing CollectAll yields an
            // empty list.
            if (_moneyRowsRefreshAt == 0 || now >= _moneyRowsRefreshAt)
            {
                _moneyRowsRefreshAt = now + 500;
                try { _moneyRows = OtbPaymentsHub.CollectAll() ?? new List<OtbPaymentsHub.DebtRow>(); }
                catch { _moneyRows = new List<OtbPaymentsHub.DebtRow>(); }
            }
            List<OtbPaymentsHub.DebtRow> rows = _moneyRows;
            int cashNow = 0; try { cashNow = Game.Player.Money; } catch { }

            int total = 0;
            // Negative amounts are floored to 0 in the total, so a negative row does not reduce
            // the amount shown as owed.
            foreach (OtbPaymentsHub.DebtRow r in rows) total += Math.Max(0, r.Amount);

            // Header
            int hdrX = dmX + 20;
            int hdrW = dmW - 40;
            int hdrY = dmY + 100;
            OtbUiSprites.DrawGradientPanel(hdrX, hdrY, hdrW, 72, BgCard);
            DrawRect(hdrX, hdrY, 4, 72, Accent);
            DrawText("Total owed: $" + total.ToString("N0"), hdrX + 24, hdrY + 12, 0.50f, total > 0 ? Red : Green, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText("Cash on hand: $" + cashNow.ToString("N0"), hdrX + 24, hdrY + 46, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

            _moneyRowCount = rows.Count + (rows.Count > 0 ? 1 : 0); // synth Pay-All row counted only when there are debts
            // The cursor is clamped to the new count after every refresh, so paying the last row
            // moves the cursor up.
            if (_moneySelIndex >= _moneyRowCount) _moneySelIndex = Math.Max(0, _moneyRowCount - 1);
            if (_moneySelIndex < 0) _moneySelIndex = 0;

            if (rows.Count == 0)
            {
                RenderEmptyState(hdrX + 120, hdrY + 150, hdrW - 240, "all paid up", "no warrants, fines, bills, or debts. you're clean.", "");
                return;
            }

            int rowY = hdrY + 92;
            int rowH = 58;
            int maxRows = 11;
            int rowCount = rows.Count;
            // Keeps the cursor on screen with 11 rows. Example: cursor on row 14 gives scrollTop =
            // 14 - 11 + 1 = 4, showing rows 4..14. When the cursor is on PAY ALL, sel is clamped
            // to the last real row.
            int sel = Math.Min(_moneySelIndex, rows.Count - 1);
            int scrollTop = 0;
            if (sel >= maxRows) scrollTop = sel - maxRows + 1;
            int yRow = rowY;
            for (int i = scrollTop; i < rows.Count && (i - scrollTop) < maxRows; i++)
            {
                OtbPaymentsHub.DebtRow r = rows[i];
                bool isSel = (i == _moneySelIndex);
                if (isSel)
                {
                    OtbUiSprites.DrawGradientPanel(hdrX, yRow, hdrW, rowH, BgCardHover);
                    DrawRect(hdrX, yRow, 4, rowH, Accent);
                }
                else
                {
                    DrawRect(hdrX, yRow + rowH - 1, hdrW, 1, BorderDark);
                }

                // Each amount is Gold when cash on hand covers it and Red otherwise.
                Color amtColor = (cashNow >= r.Amount) ? Gold : Red;
                string catLabel = "[" + r.Category + "]  " + r.Label;
                DrawText(catLabel, hdrX + 22, yRow + 10, 0.34f, isSel ? TextPrimary : TextSecondary, Font.ChaletLondon, Alignment.Left);
                DrawText("$" + r.Amount.ToString("N0"), hdrX + hdrW - 24, yRow + 8, 0.42f, amtColor, Font.ChaletComprimeCologne, Alignment.Right);
                if (isSel && !string.IsNullOrEmpty(r.Detail))
                {
                    DrawText(r.Detail, hdrX + 22, yRow + 36, 0.25f, TextDim, Font.ChaletLondon, Alignment.Left);
                }
                yRow += rowH + 2;
            }

            // Pay All synth row - only when debts exist.
            int paYall = dmY + 880;
            // PAY ALL is selected when the cursor equals rows.Count, one past the last debt. It is
            // drawn at a fixed y rather than after the list.
            bool paySel = (_moneySelIndex == rowCount);
            OtbUiSprites.DrawGradientPanel(hdrX, paYall, hdrW, 60, paySel ? BgCardHover : BgCard);
            if (paySel) DrawRect(hdrX, paYall, 4, 60, Accent);
            DrawText("PAY ALL OUTSTANDING", hdrX + 24, paYall + 14, 0.42f, paySel ? TextPrimary : TextSecondary, Font.ChaletComprimeCologne, Alignment.Left);
            // Gold only when something is owed and cash covers all of it.
            DrawText("$" + total.ToString("N0"), hdrX + hdrW - 24, paYall + 12, 0.42f, cashNow >= total && total > 0 ? Gold : Red, Font.ChaletComprimeCologne, Alignment.Right);
        }

        // Pay the currently selected MONEY OWED row.
        // - Each row's Pay hook owns the cash check on success.
        // - Synth row triggers OtbPaymentsHub.PayAllOutstanding directly.
        private static void PaySelectedMoneyRow()
        {
            try
            {
                // Indexes the same cached list RenderMoney drew, so the cursor maps to the row on
                // screen. An empty list does nothing, including for the PAY ALL index.
                List<OtbPaymentsHub.DebtRow> rows = _moneyRows;
                if (rows == null || rows.Count == 0) return;
                if (_moneySelIndex >= rows.Count)
                {
                    // Synth "Pay All" row.
                    try { OtbPaymentsHub.PayAllOutstanding(); } catch { }
                }
                else
                {
                    OtbPaymentsHub.DebtRow r = rows[_moneySelIndex];
                    if (r == null) return;
                    int cashNow = 0; try { cashNow = Game.Player.Money; } catch { }
                    // This cash check stops an unaffordable payment before the row's Pay delegate
                    // runs. A null Pay or an exception from it counts as failure.
                    if (cashNow < r.Amount)
                    {
                        try { UI.Notify("~r~Not enough cash.~s~ Need $" + r.Amount.ToString("N0") + " for " + (r.Label ?? "this") + "."); } catch { }
                        return;
                    }
                    bool ok = false;
                    try { if (r.Pay != null) ok = r.Pay(); } catch { ok = false; }
                    if (!ok)
                    {
                        try { UI.Notify("~r~Payment didn't go through.~s~"); } catch { }
                    }
                }
                // Zeroing the deadline makes the next RenderMoney call CollectAll again, so paid
                // rows drop off on the next frame.
                _moneyRowsRefreshAt = 0; // force refresh next render
            }
            catch { }
        }

        // ===== MY HOOD (tab 5) =============================================
        // One-page hub for the player's clique + their set. D-pad Select walks
        // a small list of action rows; each row hands off to the existing
        // gang / clique / crew API so HOOD is just a friendly surface over
        // already-shipped systems.
        private sealed class HoodAct
        {
            /// <summary>
            /// Label-and-delegate pair used by both the HOOD and MORE lists. Both lists are rebuilt
            /// on each render and again on each Accept.
            /// </summary>
            public string Label;
            public System.Action Do;
        }

        private static List<HoodAct> BuildHoodActions()
        {
            // Built from live clique state on every call, so the list's shape follows that state.
            // The found row appears only before a clique exists, and two rival rows only when a
            // rival is found. If building throws, the rows added so far are returned.
            List<HoodAct> acts = new List<HoodAct>();
            try
            {
                bool founded = false;
                try { founded = OtbPlayerClique.IsFounded; } catch { }
                if (!founded)
                {
                    acts.Add(new HoodAct { Label = "Found a clique", Do = delegate
                    {
                        string nm = "";
                        try { nm = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "", 22); } catch { }
                        // The entered name is trimmed; blank or whitespace input founds nothing.
                        if (!string.IsNullOrWhiteSpace(nm))
                        {
                            try { OtbPlayerClique.Found(nm.Trim()); } catch { }
                        }
                    }});
                }
                acts.Add(new HoodAct { Label = "Recruit nearest homie", Do = delegate
                {
                    try { OtbPlayerClique.TryRecruitNearestGangPed(); } catch { }
                }});

                // Crew ops: each lambda calls the matching crew / clique static.
                acts.Add(new HoodAct { Label = "Call crew to ride with you", Do = delegate
                {
                    try { OtbCrew.FollowMe(); } catch { }
                }});
                acts.Add(new HoodAct { Label = "Send crew at nearby opps", Do = delegate
                {
                    try { OtbPlayerClique.CommandMembersAttackNearbyOpps(); } catch { }
                }});
                acts.Add(new HoodAct { Label = "Crew: hold position", Do = delegate
                {
                    try { OtbCrew.HoldPosition(); } catch { }
                }});
                acts.Add(new HoodAct { Label = "Crew: stand down + regroup", Do = delegate
                {
                    try { OtbCrew.StandDown(); } catch { }
                }});
                acts.Add(new HoodAct { Label = "Crew: dismiss all homies", Do = delegate
                {
                    try { OtbCrew.DismissAll(); } catch { }
                }});
                acts.Add(new HoodAct { Label = "Set / change your gang", Do = delegate
                {
                    // Closes the phone before opening the gang menu; OnTick would also close it
                    // once that menu reports itself open.
                    IsOpen = false;
                    try { OtbPlayerGang.OpenMenuExternal(); } catch { }
                }});
                // Per-rival actions limited to the most-grudged rival.
                try
                {
                    IReadOnlyList<OtbPlayerClique.RivalClique> rivals = OtbPlayerClique.Rivals;
                    if (rivals != null && rivals.Count > 0)
                    {
                        OtbPlayerClique.RivalClique top = null;
                        // Starting at int.MinValue lets any non-null rival win. With equal grudges
                        // the earlier rival in the list is kept, because the comparison is strict.
                        // A throwing GetGrudge counts as 0.
                        int topGrudge = int.MinValue;
                        for (int i = 0; i < rivals.Count; i++)
                        {
                            OtbPlayerClique.RivalClique rc = rivals[i];
                            if (rc == null) continue;
                            int shame = 0;
                            try { shame = OtbPlayerClique.GetGrudge(rc.Name); } catch { }
                            if (shame > topGrudge) { topGrudge = shame; top = rc; }
                        }
                        if (top != null)
                        {
                            // rivalName is captured by both delegates, so the actions target the
                            // rival chosen when the list was built.
                            string rivalName = top.Name ?? "rival";
                            acts.Add(new HoodAct { Label = "Dispatch crew on " + rivalName, Do = delegate
                            {
                                try { OtbPlayerClique.SendCrewOnHit(rivalName); } catch { }
                            }});
                            acts.Add(new HoodAct { Label = "Locate " + rivalName, Do = delegate
                            {
                                try { OtbPlayerClique.SpawnSelectedRivalTarget(rivalName, true); } catch { }
                            }});
                        }
                    }
                }
                catch { }
            }
            catch { }
            return acts;
        }

        private static void RenderHood()
        {
            int dmX = 280; int dmW = 1360; int dmY = 100;
            DrawText("MY HOOD", dmX + 20, dmY + 8, 0.65f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText("your clique + your set | run the block from here", dmX + 20, dmY + 50, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

            int hdrX = dmX + 20; int hdrW = dmW - 40; int hdrY = dmY + 100;
            string cliqueName = ""; try { cliqueName = OtbPlayerClique.CliqueName ?? ""; } catch { }
            bool hasClique = !string.IsNullOrEmpty(cliqueName);
            int fameScore = 0; try { fameScore = OtbPlayerClique.CliqueFame; } catch { }
            string setFaction = ""; try { setFaction = OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
            string setName = ""; try { setName = OtbPlayerGang.PlayerSetName ?? ""; } catch { }
            int crewCount = 0;
            try
            {
                IReadOnlyList<OtbCrew.CrewMember> cm = OtbCrew.Members;
                crewCount = (cm != null) ? cm.Count : 0;
            }
            catch { }

            // Header card: clique name + fame + crew count + active set
            OtbUiSprites.DrawGradientPanel(hdrX, hdrY, hdrW, 110, BgCard);
            DrawRect(hdrX, hdrY, 4, 110, Accent);
            DrawText(hasClique ? cliqueName : "no clique yet", hdrX + 24, hdrY + 12, 0.60f, hasClique ? TextPrimary : TextDim, Font.ChaletComprimeCologne, Alignment.Left);
            string setLine = string.IsNullOrEmpty(setFaction) ? "no set claimed" : (setFaction + (string.IsNullOrEmpty(setName) ? "" : " - " + setName));
            DrawText(setLine, hdrX + 24, hdrY + 54, 0.34f, TextSecondary, Font.ChaletLondon, Alignment.Left);
            DrawText("Fame " + fameScore + "     Crew " + crewCount, hdrX + 24, hdrY + 82, 0.32f, Gold, Font.ChaletLondon, Alignment.Left);

            // Action list
            List<HoodAct> acts = BuildHoodActions();
            // Stored for HandleScrollInput's clamp on the next frame.
            _hoodActionCount = acts.Count;
            if (_hoodSelIndex >= _hoodActionCount) _hoodSelIndex = Math.Max(0, _hoodActionCount - 1);
            if (_hoodSelIndex < 0) _hoodSelIndex = 0;
            int rowY = hdrY + 130;
            int rowH = 52;
            // The action column is 1320 - 420 = 900 px wide. The crew panel takes the rest: x 300
            // + 900 + 20 = 1220, width 400.
            int actW = hdrW - 420; // reserve right column for crew preview
            for (int i = 0; i < acts.Count; i++)
            {
                bool sel = (i == _hoodSelIndex);
                if (sel)
                {
                    OtbUiSprites.DrawGradientPanel(hdrX, rowY, actW, rowH, BgCardHover);
                    DrawRect(hdrX, rowY, 4, rowH, Accent);
                }
                else
                {
                    DrawRect(hdrX, rowY + rowH - 1, actW, 1, BorderDark);
                }
                DrawText(acts[i].Label, hdrX + 22, rowY + 12, 0.38f, sel ? TextPrimary : TextSecondary, Font.ChaletComprimeCologne, Alignment.Left);
                rowY += rowH + 2;
            }

            // Crew preview panel (right side)
            int cpX = hdrX + actW + 20;
            int cpW = hdrW - actW - 20;
            int cpY = hdrY + 130;
            OtbUiSprites.DrawGradientPanel(cpX, cpY, cpW, 280, BgCard);
            DrawText("CREW", cpX + 16, cpY + 10, 0.34f, Accent, Font.ChaletComprimeCologne, Alignment.Left);
            int cy = cpY + 46;
            try
            {
                IReadOnlyList<OtbCrew.CrewMember> cm = OtbCrew.Members;
                if (cm == null) cm = new List<OtbCrew.CrewMember>();
                if (cm.Count == 0)
                {
                    DrawText("no homies yet", cpX + 16, cy, 0.28f, TextDim, Font.ChaletLondon, Alignment.Left);
                }
                else
                {
                    // At most seven crew entries are scanned; null members are skipped but still
                    // use up one of the seven.
                    for (int i = 0; i < cm.Count && i < 7; i++)
                    {
                        OtbCrew.CrewMember m = cm[i];
                        if (m == null) continue;
                        DrawText("- " + (m.Name ?? "homie"), cpX + 16, cy, 0.30f, TextSecondary, Font.ChaletLondon, Alignment.Left);
                        cy += 30;
                    }
                }
            }
            catch { }
        }

        // Run the highlighted HOOD action.
        private static void DoSelectedHoodAction()
        {
            try
            {
                // Rebuilds the list at Accept time and clamps the cursor. If clique state changed
                // since the last render, for example after founding, the same index can name a
                // different row.
                List<HoodAct> acts = BuildHoodActions();
                if (acts.Count == 0) return;
                int i = _hoodSelIndex;
                if (i < 0) i = 0;
                if (i >= acts.Count) i = acts.Count - 1;
                HoodAct a = acts[i];
                if (a != null && a.Do != null) a.Do();
            }
            catch { }
        }

        // ===== MORE ACTIONS ================================================
        // Exposes the player's many existing features from anywhere in the UI.
        // Each action closes the Big Phone and launches its existing screen.
        private static List<HoodAct> BuildMoreActions()
        {
            // Fourteen fixed rows, each of which closes the phone first. All but the last then
            // open another screen; the last allies with the nearest gang in place and reports the
            // result in a notification.
            List<HoodAct> acts = new List<HoodAct>();
            acts.Add(new HoodAct { Label = "Money owed / warrants", Do = delegate
            {
                IsOpen = false;
                try { OtbPaymentsHub.OpenMenu(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Saul / legal services", Do = delegate
            {
                IsOpen = false;
                try { OtbLawyerService.OpenExternal(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Drug catalog toggles", Do = delegate
            {
                IsOpen = false;
                try { OtbDrugToggleMenu.OpenExternal(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Toggle disguise mask", Do = delegate
            {
                IsOpen = false;
                try { OtbDisguise.OnMaskHotkeyPressed(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Emotes / animations", Do = delegate
            {
                IsOpen = false;
                try { OtbEmotes.ToggleEmoteMenu(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Detective replies & cases", Do = delegate
            {
                IsOpen = false;
                try { OtbDetectiveResponse.OpenExternal(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Phone settings", Do = delegate
            {
                IsOpen = false;
                try { OtbPhoneSettings.OpenExternal(); } catch { }
            }});
            acts.Add(new HoodAct { Label = OtbPhoneSkin.PostNoun + " drafts", Do = delegate
            {
                IsOpen = false;
                try { OtbPendingDraft.OpenExternal(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Controls / help", Do = delegate
            {
                IsOpen = false;
                try { OtbControlHub.OpenExternal(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "OnTheBlock stats", Do = delegate
            {
                IsOpen = false;
                try { OtbStatsPanel.OpenFromPhone(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Fresh Start / Reset stats", Do = delegate
            {
                IsOpen = false;
                try { OtbResetMenu.OpenExternal(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Vehicle services", Do = delegate
            {
                IsOpen = false;
                try { OtbGarage.OpenExternal(); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Tip off the police", Do = delegate
            {
                IsOpen = false;
                try { OtbSnitchToCops.OpenPicker(null); } catch { }
            }});
            acts.Add(new HoodAct { Label = "Pick a side (ally a gang)", Do = delegate
            {
                IsOpen = false;
                string target = null;
                // A null result from AllyWithNearestGang, or an exception, produces the
                // nobody-here notice.
                try { target = OtbFactionHeat.AllyWithNearestGang(); } catch { }
                try { UI.Notify(target != null ? ("~g~Sided with " + target + ".~s~ They'll turn on their rivals.") : "~y~Nobody here worth siding with right now."); } catch { }
            }});
            return acts;
        }

        private static void RenderMore()
        {
            int dmX = 280; int dmW = 1360; int dmY = 100;
            DrawText("MORE", dmX + 20, dmY + 8, 0.65f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
            DrawText("everything else, one tap away", dmX + 20, dmY + 50, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);

            List<HoodAct> acts = BuildMoreActions();
            _moreActionCount = acts.Count;
            if (_moreSelIndex >= _moreActionCount) _moreSelIndex = Math.Max(0, _moreActionCount - 1);
            if (_moreSelIndex < 0) _moreSelIndex = 0;

            // Rows are drawn one after another from y 220 with no scroll window; the highlight
            // follows _moreSelIndex.
            int actX = dmX + 20; int actW = dmW - 40; int rowY = dmY + 120;
            int rowH = 64;
            for (int i = 0; i < acts.Count; i++)
            {
                bool sel = (i == _moreSelIndex);
                if (sel)
                {
                    OtbUiSprites.DrawGradientPanel(actX, rowY, actW, rowH, BgCardHover);
                    DrawRect(actX, rowY, 4, rowH, Accent);
                }
                else
                {
                    DrawRect(actX, rowY + rowH - 1, actW, 1, BorderDark);
                }
                DrawText(acts[i].Label, actX + 22, rowY + 16, 0.42f, sel ? TextPrimary : TextSecondary, Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("open", actX + actW - 24, rowY + 18, 0.32f, TextDim, Font.ChaletLondon, Alignment.Right);
                rowY += rowH + 4;
            }
        }

        private static void DoSelectedMoreAction()
        {
            try
            {
                // Same rebuild-and-clamp as DoSelectedHoodAction. The MORE list does not depend on
                // state, so index and row stay aligned.
                List<HoodAct> acts = BuildMoreActions();
                if (acts.Count == 0) return;
                int i = _moreSelIndex;
                if (i < 0) i = 0;
                if (i >= acts.Count) i = acts.Count - 1;
                HoodAct a = acts[i];
                if (a != null && a.Do != null) a.Do();
            }
            catch { }
        }

        // ===== RIGHT SIDEBAR (trending / beefs) ========================
        private static void RenderRightSidebar()
        {
            // Sidebar panel behind right sidebar (x 1660..1920, same y band as left nav).
            OtbUiSprites.DrawNavPanel(1660, 92, 260, 988, NavGradient);

            int sx = 1672;
            int sy = 110;
            int sw = 236;

            // Trending hashtags card
            OtbUiSprites.DrawGradientPanel(sx, sy, sw, 220, BgCard);
            DrawRect(sx, sy, sw, 1, BorderDark);
            DrawRect(sx, sy + 219, sw, 1, BorderDark);
            DrawRect(sx, sy, 1, 220, BorderDark);
            DrawRect(sx + sw - 1, sy, 1, 220, BorderDark);
            OtbUiSprites.DrawGradientPanel(sx, sy, sw, 32, BgPageShade);
            DrawText("TRENDING", sx + 14, sy + 8, 0.34f, Accent, Font.ChaletComprimeCologne, Alignment.Left);

            int trendY = sy + 44;
            // The trending tags are a fixed list, not read from the feed.
            string[] trend = { "#OnTheBlock", "#LSshooting", "#DavisBeef", "#OppPack", "#PullUp", "#NoCap" };
            for (int i = 0; i < trend.Length && i < 6; i++)
            {
                DrawText((i + 1).ToString() + ". " + trend[i], sx + 14, trendY, 0.30f, LinkBlue, Font.ChaletLondon, Alignment.Left);
                trendY += 26;
            }

            // Active beefs: every gang returned by
            // OtbFactionGrudges.GetActiveBeefedGangs(60) gets a row.
            int beefY = sy + 240;
            // Beef rows step 28 px from beefY + 44 and stop after the row at + 240, so at most
            // eight gangs show.
            OtbUiSprites.DrawGradientPanel(sx, beefY, sw, 260, BgCard);
            DrawRect(sx, beefY, sw, 1, BorderDark);
            DrawRect(sx, beefY + 259, sw, 1, BorderDark);
            DrawRect(sx, beefY, 1, 260, BorderDark);
            DrawRect(sx + sw - 1, beefY, 1, 260, BorderDark);
            OtbUiSprites.DrawGradientPanel(sx, beefY, sw, 32, BgPageShade);
            DrawText("ACTIVE BEEFS", sx + 14, beefY + 8, 0.34f, Accent, Font.ChaletComprimeCologne, Alignment.Left);
            int beefListY = beefY + 44;
            try
            {
                // If the grudge lookup throws, the card is left with its header and no rows.
                List<string> beefGangs = OtbFactionGrudges.GetActiveBeefedGangs(60);
                if (beefGangs == null || beefGangs.Count == 0)
                {
                    DrawText("No active beefs.", sx + 14, beefListY, 0.30f, TextDim, Font.ChaletLondon, Alignment.Left);
                }
                else
                {
                    foreach (string gangName in beefGangs)
                    {
                        OtbUiSprites.DrawProfilePic(sx + 14, beefListY, 16, Red, "?");
                        DrawText(gangName, sx + 38, beefListY - 2, 0.32f, TextPrimary, Font.ChaletLondon, Alignment.Left);
                        beefListY += 28;
                        if (beefListY > beefY + 240) break;
                    }
                }
            }
            catch { }
        }

        private static void RenderFooterHints()
        {
            // Bottom hint strip
            OtbUiSprites.DrawGradientPanel(0, ((int)(REF_H - 30)), (int)REF_W, 30, BgPageShade);
            OtbUiSprites.DrawDivider(0, ((int)(REF_H - 30)), (int)REF_W, BorderDark);
            // This default hint applies to Rep, the only tab without its own branch.
            string hint = "D-pad Scroll    LB/RB Tabs    A Select    B Close";
            if (!OtbTwitterFeed.OnboardingComplete)
                hint = "A/Enter Next    RB/Tab Next    Back Previous    B/Esc Close";
            else if (_currentTab == Tab.Feed)
                hint = "D-pad Scroll    LB/RB Tabs    A " + OtbPhoneSkin.ReplyVerb + "    Y More    B Close    Keyboard: L/R/T/Del";
            else if (_currentTab == Tab.DMs && _selectedDmIndex >= 0)
                hint = "D-pad Scroll    A Text    B Back    Keyboard: 1-6 Quick, M link, G go, H invite, C call, Del";
            else if (_currentTab == Tab.DMs)
                hint = "D-pad Scroll    LB/RB Tabs    A Open    B Close    Keyboard: Del Delete";
            else if (_currentTab == Tab.Contacts)
                hint = "D-pad Pick    LB/RB Tabs    A Text    Keyboard: 1-6 Quick, M link, G go, H invite, C call";
            else if (_currentTab == Tab.Money)
                hint = "D-pad Select    A Pay    LB/RB Tabs    B Close";
            else if (_currentTab == Tab.Hood)
                hint = "D-pad Select    A Do    LB/RB Tabs    B Close    Keyboard: aim+Shift+C marks a hit";
            else if (_currentTab == Tab.More)
                hint = "D-pad Select    A Open    LB/RB Tabs    B Close";
            // Centred at x 960, 24 px above the bottom edge, inside the 30 px strip.
            DrawText(hint, (int)(REF_W / 2), (int)(REF_H - 24), 0.30f, TextDim, Font.ChaletLondon, Alignment.Center);
        }
        /// <summary>
        /// Empty-state card: headline, wrapped body and optional call to action.
        /// </summary>
        private static void RenderEmptyState(int x, int y, int w, string headline, string body, string cta)
        {
            try
            {
                // 232 px tall with a call to action and 190 px without. Body lines step 28 px from
                // y + 86 and stop after the line at + 142, so at most three show.
                int h = string.IsNullOrEmpty(cta) ? 190 : 232;
                DrawRect(x + 4, y + 8, w, h, ShadowSoft);
                OtbUiSprites.DrawGradientPanel(x, y, w, h, BgCard);
                DrawRect(x, y, w, 1, BorderDark);
                DrawRect(x, y + h - 1, w, 1, BorderDark);
                DrawRect(x, y, 1, h, BorderDark);
                DrawRect(x + w - 1, y, 1, h, BorderDark);
                DrawRect(x, y, 5, h, Accent);
                int ly = y + 34;
                DrawText(headline ?? "", x + 34, ly, 0.62f, TextPrimary, Font.ChaletComprimeCologne, Alignment.Left);
                int by = y + 86;
                foreach (string line in WrapText(body ?? "", 86))
                {
                    DrawText(line, x + 34, by, 0.36f, TextSecondary, Font.ChaletLondon, Alignment.Left);
                    by += 28;
                    if (by > y + 142) break;
                }
                if (!string.IsNullOrEmpty(cta))
                {
                    DrawText(cta, x + 34, y + h - 50, 0.34f, Accent, Font.ChaletComprimeCologne, Alignment.Left);
                }
            }
            catch { }
        }

        // ---- helpers ----
        private static Color ColorForHandle(string h)
        {
            // Null or empty strings get a fixed grey.
            if (string.IsNullOrEmpty(h)) return Color.FromArgb(255, 80, 80, 80);
            int seed = 0;
            // By operator precedence this is (seed * 31 + c) & 0x7fffffff: overflow wraps in
            // unchecked arithmetic, but the sign bit is cleared, so the modulo below stays
            // non-negative. Example: "ab" gives 97, then 97 × 31 + 98 = 3105, and 3105 % 8 = 1,
            // which picks Green.
            foreach (char c in h) seed = seed * 31 + c & 0x7fffffff;
            Color[] hues = {
                Red, Green, Gold, Purple, Accent, Color.FromArgb(245, 116, 50), Color.FromArgb(80, 200, 200), Color.FromArgb(200, 80, 200),
            };
            // Eight hues, so a given string always maps to the same colour.
            return hues[seed % hues.Length];
        }

        private static int EstimatedTextWidth(string s, float scale)
        {
            // Rough width of length × 12 × scale × 2.5 reference pixels. Example: a 4-character
            // name at scale 0.50 gives 60 px.
            return (int)((s?.Length ?? 0) * 12 * scale * 2.5f);
        }

        private static string FormatAge(int sec)
        {
            // Negative ages clamp to 0, and each unit truncates. Examples: 59 gives "59s", 3599
            // gives "59m", 7200 gives "2h", 90000 gives "1d".
            if (sec < 0) sec = 0;
            if (sec < 60) return sec + "s";
            if (sec < 3600) return (sec / 60) + "m";
            if (sec < 86400) return (sec / 3600) + "h";
            return (sec / 86400) + "d";
        }

        // K/M compact counter for HUD header. 482 -> "482";
        // 4821 -> "4.8K"; 482101 -> "482.1K"; 4821010 -> "4.8M".
        private static string FormatSocialCount(int n)
        {
            // Negative counts show as "0".
            if (n < 0) n = 0;
            if (n >= 1000000) return (n / 1000000.0).ToString("0.#") + "M";
            // From 10,000 the decimal is optional ("0.#"), so 12000 prints "12K". Below that,
            // "0.0" keeps one decimal, so 1000 prints "1.0K". Rounding can cross a boundary: 9999
            // prints "10.0K" and 999999 prints "1000K".
            if (n >= 10000) return (n / 1000.0).ToString("0.#") + "K";
            if (n >= 1000) return (n / 1000.0).ToString("0.0") + "K";
            return n.ToString();
        }

        // Word-wrap to maxChars per line; cap 12 lines then trailing ellipsis.
        private static List<string> WrapText(string text, int maxChars)
        {
            List<string> lines = new List<string>();
            // Null or empty input still returns one empty line, so callers always get at least
            // one. RenderTweetCard then sizes an empty body at 30 px.
            if (string.IsNullOrEmpty(text)) { lines.Add(""); return lines; }
            // CRLF is normalised so each line break starts a new paragraph; blank paragraphs keep
            // an empty line.
            string[] paragraphs = text.Replace("\r\n", "\n").Split('\n');
            foreach (string para in paragraphs)
            {
                if (string.IsNullOrEmpty(para)) { lines.Add(""); continue; }
                string[] words = para.Split(' ');
                StringBuilder cur = new StringBuilder();
                foreach (string w in words)
                {
                    // Runs of spaces produce empty words, which are skipped, so extra spacing
                    // collapses to one space.
                    if (w.Length == 0) continue;
                    string ww = w;
                    // Words longer than maxChars are hard-split into full chunks, flushing the
                    // current line first. Example: maxChars 5 with "abcdefghij kl" gives "abcde",
                    // "fghij", "kl".
                    while (ww.Length > maxChars)
                    {
                        if (cur.Length > 0) { lines.Add(cur.ToString()); cur.Clear(); }
                        lines.Add(ww.Substring(0, maxChars));
                        ww = ww.Substring(maxChars);
                    }
                    // A word fits when the current length plus one separating space plus the word
                    // stays within maxChars; the first word on a line needs no space.
                    int sep = (cur.Length == 0 ? 0 : 1);
                    int neededAdd = sep + ww.Length;
                    if (cur.Length + neededAdd > maxChars)
                    {
                        lines.Add(cur.ToString()); cur.Clear(); cur.Append(ww);
                    }
                    else
                    {
                        if (cur.Length > 0) cur.Append(' ');
                        cur.Append(ww);
                    }
                }
                if (cur.Length > 0) lines.Add(cur.ToString());
            }
            // Output is capped at 12 lines, and the 12th gets " …" appended, which can push that
            // line past maxChars.
            if (lines.Count > 12)
            {
                List<string> bounded = lines.GetRange(0, 12);
                bounded[11] = bounded[11] + " …";
                return bounded;
            }
            return lines;
        }

        // ====== Native rect/text helpers ======
        // Positions and sizes are given in 1920x1080 reference design units
        // and converted to native 0.0..1.0 screen coords.

        private static void DrawText(string text, int x, int y, float scale, Color color,
                                        Font font = Font.ChaletLondon, Alignment align = Alignment.Left)
        {
            try
            {
                // Null or empty text draws nothing, so callers can pass optional strings
                // unguarded.
                if (string.IsNullOrEmpty(text)) return;
                float nx = OtbUiSprites.NormX(x);
                float ny = OtbUiSprites.NormY(y);
                // Resolve native font ID.
                int fid = 0;
                // Fonts not listed in the switch keep ID 0, the same ID as ChaletLondon.
                switch (font)
                {
                    case Font.ChaletLondon:          fid = 0; break;
                    case Font.HouseScript:           fid = 1; break;
                    case Font.Monospace:             fid = 2; break;
                    case Font.ChaletComprimeCologne: fid = 4; break;
                    case Font.Pricedown:             fid = 7; break;
                }
                Function.Call(Hash.SET_TEXT_FONT, fid);
                float ts = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, ts, ts);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_DROP_SHADOW);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                // Centre, right-justify and wrap are set explicitly on every call before the
                // alignment is chosen, so the result does not depend on state left by an earlier
                // draw.
                Function.Call(Hash.SET_TEXT_CENTRE, false);
                Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, false);
                Function.Call(Hash.SET_TEXT_WRAP, 0.0f, 1.0f);
                // For right alignment the wrap window ends at nx, so the text's right edge lands
                // at x. Centred text is centred on x.
                if (align == Alignment.Center) Function.Call(Hash.SET_TEXT_CENTRE, true);
                else if (align == Alignment.Right) { Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true); Function.Call(Hash.SET_TEXT_WRAP, 0.0f, nx); }
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                // The text goes in as a player-name substring under the "STRING" label, so any
                // string can be drawn without a text-table entry.
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, nx, ny);
            }
            catch { }
        }

        private static void DrawRect(int x, int y, int w, int h, Color color)
        {
            try
            {
                // DRAW_RECT positions by centre, so half the size is added to the top-left before
                // normalising. Example: x 280 with w 1360 gives a centre of 960 before NormX. A
                // rect that OtbUiSprites treats as full-screen is drawn at exactly the centre and
                // at full size instead.
                float nx = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 0.5f : OtbUiSprites.NormX(x + w / 2f);
                float ny = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 0.5f : OtbUiSprites.NormY(y + h / 2f);
                float nw = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 1.0f : OtbUiSprites.NormW(w);
                float nh = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 1.0f : OtbUiSprites.NormH(h);
                Function.Call(Hash.DRAW_RECT, nx, ny, nw, nh, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
            }
            catch { }
        }
    }
}
