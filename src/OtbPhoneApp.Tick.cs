/*
 * Runs once per frame to drive a keyboard-navigated phone. It force-closes the phone during police
 * or sentence world transitions, runs the meetup, incoming-text and headshot pumps, and watches
 * over voice dictation. It then detects an open or close request and turns controls and keys into
 * one-frame press flags. Those flags move the shared `state` field and the per-screen selection
 * and scroll fields, and at most one Render method for the current screen is called before
 * returning. Text and voice requests share the `textRequestInFlight` flag, so a new compose, reply
 * or dictation is ignored while one is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using NAudio.Wave;

namespace RaldaLia
{
    // ============================================================
    // OTB PHONE — per-frame input handling and screen dispatch
    // ============================================================
    // The toggle key (or the phone control) opens the phone. While
    // it is open, navigation is keyboard-driven: arrow keys / phone
    // controls move the selection, Enter activates, Esc goes back.
    //
    // Screens handled here:
    //   - Home                 app grid (Messages/Tweets/Roster/Feed)
    //   - ContactList          NPCs the player can text
    //   - Roster               NPC dossier
    //   - Feed                 live tweet stream
    //   - Twitter              the player's tweets app
    //   - TwitterOnboarding    handle setup before first use
    //   - TwitterDMList / TwitterDMChat / TwitterNotifications
    //   - ChatView             1-on-1 chat with an NPC
    // ============================================================
    internal static partial class OtbPhoneApp
    {
        // Entry point — called from inside LSL.Tick. Polls the toggle
        // key, reads navigation input and renders the current screen.
        public static void OnTick()
        {
            // NUCLEAR WORLD-TRANSITION GUARD.
            try
            {
                // This check comes before RefreshMainThreadCache and the Enabled test, so a police
                // surrender transition closes the phone even while the app is disabled.
                if (OtbPoliceProtocol.IsSurrenderTransitionActive)
                {
                    // Returning here skips every pump and all input handling for this frame, and
                    // the same holds for each frame the transition stays active.
                    ForceCloseForWorldTransition("police-transition");
                    return;
                }
            }
            catch { }
            // Each call below has its own try/catch, so a throw in logging or in one subsystem
            // cannot stop the rest of the tick.
            try { OtbCrashTrail.HighFreqDanger("Phone.tick.enter", ""); } catch { }
            // This refresh happens before the Enabled test, so the cache keeps updating while the
            // app is disabled.
            RefreshMainThreadCache();
            if (!Enabled) return;

            // The meetup tick runs on every enabled frame, open or closed, because it comes before
            // the return on a Closed state further down.
            try { OtbContactMeetup.OnTick(); } catch { }

            try
            {
                // This second guard sits after the meetup tick, so meetups still get this frame's
                // tick before a sentence transition closes the phone.
                if (OtbCriminalRecord.IsSentenceTransitionActive)
                {
                    ForceCloseForWorldTransition("sentence-guard");
                    return;
                }
            }
            catch { }

            // incoming-text poll.
            try
            {
                // The incoming-text and headshot pumps run on every enabled frame whether or not a
                // phone screen is shown. A breadcrumb goes before each one, so the crash trail
                // shows which pump was entered last.
                try { OtbCrashTrail.Log("Phone.incomingProbe", ""); } catch { }
                try { MaybeFireIncomingText(); } catch { }
                try { OtbCrashTrail.Log("Phone.headshotPump", ""); } catch { }
                try { PumpHeadshotJobs(); } catch { }

                // dictation hold watchdog.
                // Covers menu reopen, chat close/transition, tab switch, or missed V
                // key-up while dictating. Without this, the mic can remain
                // marked busy and future dictation attempts get ignored.
                if (dictating && state != AppState.ChatView)
                {
                    // Both flags are cleared, so the next V press in a chat counts as a fresh
                    // key-down and is not read as a release.
                    dictating = false;
                    vKeyHeldLastFrame = false;
                    try
                    {
                        // Stops the recording with callbacks that do nothing, so any transcript
                        // that comes back is dropped and nothing is sent.
                        PremiumLiveDialog.StopDictationAndTranscribe(
                            (string _) => { },
                            (string _) => { });
                    }
                    catch { }
                    // Overwrites the recording prompt that the chat screen keeps re-showing with a
                    // blank subtitle that lasts one millisecond.
                    try { UI.ShowSubtitle("", 1); } catch { }
                }
            }
            catch { }

            // Sets hk only on the frame a press begins, so holding the key toggles once and not on
            // every frame.
            try
            {
                // Detect toggle-open request via DUAL polling.
                bool hk = false;

                // (1) Native control-just-pressed: phone-toggle (174).
                if (!OtbBigPhoneUI.CanonicalPhoneEnabled)
                {
                    // Neither source is polled while the canonical phone is enabled, so hk cannot
                    // become true from here in that mode.
                    try
                    {
                        // IsControlJustPressed already reports only the first frame of a press, so
                        // no held-state field is needed for this source.
                        if (Game.IsControlJustPressed((GTA.Control)174))
                        { hk = true; }
                    } catch { }

                    // (2) Native key-down for unmapped key.
                    if (!hk)
                    {
                        try
                        {
                            // Manual edge detection: hk is set only when the key is down now and
                            // was up last frame. The key path is only checked when the control
                            // path did not fire.
                            bool down = Game.IsKeyPressed(ToggleKey);
                            if (down && !toggleKeyHeldLastFrame) { hk = true; }
                            toggleKeyHeldLastFrame = down;
                        } catch { }
                    }
                }

                // Never toggle while another full-screen menu is up.
                if (OtbBigPhoneUI.IsOpen) hk = false;
                // This check has its own try, so an exception from the studio leaves the hk value
                // from the checks above unchanged.
                try { if (OtbDissStudio.IsMenuOpen) hk = false; } catch { }

                // Every branch sets state to Closed. A toggle hands control to the web overlay or
                // the menu, and the return on a Closed state below then ends this frame.
                if (hk)
                {
                    // The web overlay is used only when it is preferred, the canonical phone is
                    // off and the required web assets exist. Otherwise the menu branch handles the
                    // toggle.
                    if (UseWebOverlayForPhone && !OtbBigPhoneUI.CanonicalPhoneEnabled && OtbWebServer.HasRequiredWebAssets())
                    {
                        try { OtbWebServer.ToggleOverlayInGame(); } catch { }
                        state = AppState.Closed;
                    }
                    else if (OtbBigPhoneUI.CanonicalPhoneEnabled)
                    {
                        state = AppState.Closed;
                    }
                    else
                    {
                        // The same press opens the menu when it is closed and closes it when it is
                        // open.
                        if (OtbPhoneMenu.IsOpen) { OtbPhoneMenu.Close(); }
                        else { OtbPhoneMenu.Open(); }
                        state = AppState.Closed;
                    }
                }

                // EMERGENCY F11 FORCE-CLOSE.
                // F11 = hardcoded force-close (fixed key, not user-mapped).
                try
                {
                    // IsKeyPressed is a level check, not an edge, so F11 acts on every frame it is
                    // held. The notification still appears once, because after the first frame the
                    // state is already Closed.
                    if (Game.IsKeyPressed(System.Windows.Forms.Keys.F11))
                    {
                        if (state != AppState.Closed)
                        {
                            state                    = AppState.Closed;
                            // Clears the active chat and DM handle, so opening the phone again
                            // does not resume a conversation.
                            activeChatFingerprint    = "";
                            activeDmHandle           = "";
                            try { UI.Notify("~r~Phone force-closed (F11)~s~"); } catch { }
                        }
                    }
                }
                catch { }

                // Everything below runs only while one of this machine's screens is open. The
                // pumps above have already run for this frame.
                if (state == AppState.Closed) return;

                // ── Navigation input ────────────────────────────────────
                bool nKeyUp    = false, nKeyDown  = false;
                bool nKeyLeft  = false, nKeyRight = false;
                bool nKeyEnter = false, nKeyEsc   = false;
                bool nKeyT     = false, nKeyTab   = false;

                // Control presses are read first. Keyboard edges below are OR'd into the same
                // flags, so either source can trigger an action. Left has no control mapping here
                // and comes only from the arrow key.
                try { nKeyUp    = Game.IsControlJustPressed(GTA.Control.PhoneUp);      } catch { }
                try { nKeyRight = Game.IsControlJustPressed(GTA.Control.PhoneRight);   } catch { }
                try { nKeyDown  = Game.IsControlJustPressed(GTA.Control.PhoneDown);    } catch { }
                try { nKeyEnter = Game.IsControlJustPressed(GTA.Control.PhoneSelect); } catch { }
                try { nKeyEsc   = Game.IsControlJustPressed(GTA.Control.PhoneCancel);     } catch { }
                try { nKeyT     = Game.IsControlJustPressed(GTA.Control.PhoneExtraOption);  } catch { }

                // keyboard NAV (Tab) moved off Character_Wheel.
                try { nKeyTab = Game.IsControlJustPressed(GTA.Control.PhoneOption); } catch { }

                try
                {
                    // Each arrow and command key has its own held-last-frame field, and its flag
                    // is set only on the up-to-down transition. Holding Down for thirty frames
                    // moves one row. These fields update on every open frame, whatever screen is
                    // shown.
                    bool fTab = Game.IsKeyPressed(System.Windows.Forms.Keys.Up);
                    if (fTab && !upKeyHeldLastFrame) { nKeyUp = true; }
                    upKeyHeldLastFrame = fTab;
                }
                catch { }
                try
                {
                    bool fR = Game.IsKeyPressed(System.Windows.Forms.Keys.Down);
                    if (fR && !downKeyHeldLastFrame) { nKeyDown = true; }
                    downKeyHeldLastFrame = fR;
                }
                catch { }
                try
                {
                    bool fG = Game.IsKeyPressed(System.Windows.Forms.Keys.Left);
                    if (fG && !leftKeyHeldLastFrame) { nKeyLeft = true; }
                    leftKeyHeldLastFrame = fG;
                }
                catch { }
                try
                {
                    bool fC = Game.IsKeyPressed(System.Windows.Forms.Keys.Right);
                    if (fC && !rightKeyHeldLastFrame) { nKeyRight = true; }
                    rightKeyHeldLastFrame = fC;
                }
                catch { }
                try
                {
                    bool fZ = Game.IsKeyPressed(System.Windows.Forms.Keys.Return);
                    if (fZ && !enterKeyHeldLastFrame) { nKeyEnter = true; }
                    enterKeyHeldLastFrame = fZ;
                }
                catch { }
                try
                {
                    bool fX = Game.IsKeyPressed(System.Windows.Forms.Keys.Escape);
                    if (fX && !escKeyHeldLastFrame) { nKeyEsc = true; }
                    escKeyHeldLastFrame = fX;
                }
                catch { }
                try
                {
                    bool fB = Game.IsKeyPressed(System.Windows.Forms.Keys.T);
                    if (fB && !tKeyHeldLastFrame) { nKeyT = true; }
                    tKeyHeldLastFrame = fB;
                }
                catch { }
                try
                {
                    bool fV = Game.IsKeyPressed(System.Windows.Forms.Keys.Tab);
                    if (fV && !tabKeyHeldLastFrame) { nKeyTab = true; }
                    tabKeyHeldLastFrame = fV;
                }
                catch { }

                // DEEP GTA-CONTROL-SIDE BLOCKING.
                // While the OTB phone is open, disable the gameplay controls
                // that could conflict with phone input, for this frame only.
                try
                {
                    // All the disables share one try, so a throw part-way through skips the
                    // remaining ones for this frame. They are reissued on every open frame.
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 172, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 173, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 174, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 175, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 176, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 177, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 178, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 179, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 19,  true); // alt wheel
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 188, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 187, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 80,  true); // drive-by
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 0,   true); // LMB attack
                } catch { }

                // Called with no arguments on every open frame, and any failure is swallowed.
                try { Function.Call((Hash)4307800655868612759L); } catch { }

                // ── Dispatch to current screen ──────────────────────────

                // Left/right cycle between the top-level tabs.
                bool atTopLevel = state == AppState.ContactList
                                  || state == AppState.Twitter
                                  || state == AppState.Roster
                                  || state == AppState.Feed;
                // Tab cycling happens before the per-screen handlers, so the newly selected screen
                // handles this frame's Up, Down and Enter flags at once. Every selection and
                // scroll index is reset, so the new tab starts at its top.
                if (atTopLevel && nKeyRight)
                {
                    state            = CycleTab(state, false);
                    selectedIdx      = 0;
                    twitterScrollOffset = 0;
                    twitterSelectedIdx = 0;
                    rosterScrollOffset  = 0;
                    feedScrollOffset = 0;
                }
                else if (atTopLevel && nKeyLeft)
                {
                    state            = CycleTab(state, true);
                    selectedIdx      = 0;
                    twitterScrollOffset = 0;
                    twitterSelectedIdx = 0;
                    rosterScrollOffset  = 0;
                    feedScrollOffset = 0;
                }

                // Tab: Home → Messages → Roster → Feed → Tweets → Home.
                if (nKeyTab)
                {
                    // Tab acts only on these five screens. In chat, DM, notification and
                    // onboarding screens it does nothing. Entering the Feed this way resets its
                    // scroll offset but not feedSelectedIdx.
                    if (state == AppState.Home) { state = AppState.ContactList; selectedIdx = 0; }
                    else if (state == AppState.ContactList) { state = AppState.Roster; rosterScrollOffset = 0; }
                    else if (state == AppState.Roster) { state = AppState.Feed; feedScrollOffset = 0; }
                    else if (state == AppState.Feed) { state = AppState.Twitter; twitterScrollOffset = 0; }
                    else if (state == AppState.Twitter) { state = AppState.Home; homeSelectedIdx = 0; }
                }

                // ---- Home screen (4 app grid: Messages/Tweets/Roster/Feed) ----
                if (state == AppState.Home)
                {
                    // W/A/up move back through the 4 app icons, S/D/down forward;
                    // Enter opens. Number keys (1/2/3/4) jump-launch directly.
                    bool wKey = false, aKey = false, sKey = false, dKey = false;
                    // These letter and number keys are read only while Home is shown, so their
                    // held fields are only updated on Home frames.
                    bool num1 = false, num2 = false, num3 = false, num4 = false;
                    // W/A and S/D are edge-detected like the arrows, so holding one moves the
                    // highlight by a single icon.
                    try { bool cur = Game.IsKeyPressed(System.Windows.Forms.Keys.W); if (cur && !wKeyHeldLastFrame) wKey = true; wKeyHeldLastFrame = cur; } catch { }
                    try { bool cur = Game.IsKeyPressed(System.Windows.Forms.Keys.A); if (cur && !aKeyHeldLastFrame) aKey = true; aKeyHeldLastFrame = cur; } catch { }
                    try { bool cur = Game.IsKeyPressed(System.Windows.Forms.Keys.S); if (cur && !sKeyHeldLastFrame) sKey = true; sKeyHeldLastFrame = cur; } catch { }
                    try { bool cur = Game.IsKeyPressed(System.Windows.Forms.Keys.D); if (cur && !dKeyHeldLastFrame) dKey = true; dKeyHeldLastFrame = cur; } catch { }
                    try { bool cur = Game.IsKeyPressed(System.Windows.Forms.Keys.D1); if (cur && !num1KeyHeldLastFrame) num1 = true; num1KeyHeldLastFrame = cur; } catch { }
                    try { bool cur = Game.IsKeyPressed(System.Windows.Forms.Keys.D2); if (cur && !num2KeyHeldLastFrame) num2 = true; num2KeyHeldLastFrame = cur; } catch { }
                    try { bool cur = Game.IsKeyPressed(System.Windows.Forms.Keys.D3); if (cur && !num3KeyHeldLastFrame) num3 = true; num3KeyHeldLastFrame = cur; } catch { }
                    try { bool cur = Game.IsKeyPressed(System.Windows.Forms.Keys.D4); if (cur && !num4KeyHeldLastFrame) num4 = true; num4KeyHeldLastFrame = cur; } catch { }


                    // number-key launch to specific app
                    //   Slot1 = Messages     (contact list)
                    //   Slot2 = Tweets       (Twitter feed; onboarding first if unset)
                    //   Slot3 = Roster       (NPC dossier)
                    //   Slot4 = The Feed     (live tweet stream)
                    if (num1)
                    {
                        // Number keys take priority over navigation and Enter, in the order 1 to
                        // 4. Only one launches per frame, and Esc is not checked on a frame a
                        // number key fired.
                        state       = AppState.ContactList;
                        selectedIdx = 0;
                    }
                    else if (num2)
                    {
                        // The Tweets app opens on the handle setup screen until onboarding has
                        // been completed.
                        state = OtbTwitterFeed.OnboardingComplete
                            ? AppState.Twitter
                            : AppState.TwitterOnboarding;
                        twitterScrollOffset = 0;
                    }
                    else if (num3)
                    {
                        state           = AppState.Roster;
                        rosterScrollOffset = 0;
                    }
                    else if (num4)
                    {
                        state            = AppState.Feed;
                        feedScrollOffset = 0;
                        feedSelectedIdx  = 0;
                    }
                    else
                    {
                        // Wraps in both directions. Up from 0 gives (0 - 1 + 4) % 4 = 3, and Down
                        // from 3 gives 0. The +4 keeps the left operand non-negative, because C# %
                        // keeps the sign of the dividend. Pressing up and down together leaves the
                        // index unchanged.
                        if (wKey || aKey || nKeyUp) homeSelectedIdx = (homeSelectedIdx - 1 + 4) % 4;
                        if (sKey || dKey || nKeyDown) homeSelectedIdx = (homeSelectedIdx + 1) % 4;
                        // App launch (index 0=Messages, 1=Twitter, 2=Roster, 3=Feed)
                        if (nKeyEnter)
                        {
                            // Enter uses the index after this frame's move, so pressing Down and
                            // Enter together launches the next app.
                            switch (homeSelectedIdx)
                            {
                                case 0: state = AppState.ContactList; selectedIdx = 0;     break;
                                case 1: state = OtbTwitterFeed.OnboardingComplete
                                        ? AppState.Twitter : AppState.TwitterOnboarding;
                                        twitterScrollOffset = 0;                           break;
                                case 2: state = AppState.Roster; rosterScrollOffset = 0;   break;
                                case 3: state = AppState.Feed;   feedScrollOffset = 0; feedSelectedIdx = 0; break;
                            }
                        }
                        // Esc on Home closes the whole phone and returns before RenderHome, so
                        // nothing is drawn this frame.
                        if (nKeyEsc) { state = AppState.Closed; return; }
                    }
                    // Render calls are bracketed by breadcrumbs, so a crash inside a renderer
                    // leaves the entry crumb as the last one written.
                    try { OtbCrashTrail.Log("Phone.RenderHome", "sel=" + homeSelectedIdx); } catch { }
                    RenderHome();
                    try { OtbCrashTrail.Log("Phone.RenderHome.done", ""); } catch { }
                    return;
                }

                // ---- Contact list ----
                if (state == AppState.ContactList)
                {
                    // Esc returns before the list is built or drawn, and Home is rendered from the
                    // next frame on.
                    if (nKeyEsc) { state = AppState.Home; return; }
                    // Keyboard and display both use the same freshly built list.
                    List<Contact> contacts = BuildContactList();
                    // Wraps like the home grid. With three contacts, Up from 0 gives (0 - 1 + 3) %
                    // 3 = 2. Both moves are skipped for an empty list, which would otherwise
                    // divide by zero.
                    if (nKeyUp && contacts.Count > 0) selectedIdx = (selectedIdx - 1 + contacts.Count) % contacts.Count;
                    if (nKeyDown && contacts.Count > 0) selectedIdx = (selectedIdx + 1) % contacts.Count;
                    // The range check keeps a selectedIdx left from a longer list from indexing
                    // past the end of a list that has shrunk.
                    if (nKeyEnter && contacts.Count > 0 && selectedIdx >= 0 && selectedIdx < contacts.Count)
                    {
                        // When RequirePremium returns false, the method returns before drawing,
                        // and the phone stays on the contact list.
                        if (!OtbEdition.RequirePremium("Live AI Dialog")) return;
                        // The chat is tied to the contact's fingerprint, not to the index, so
                        // later rebuilds of the list don't change which chat is open.
                        activeChatFingerprint = contacts[selectedIdx].Fingerprint;
                        state              = AppState.ChatView;
                        chatScrollOffset   = 0;
                        try { UI.Notify("~b~Chat:~s~ ~y~T~s~ text  ~y~V~s~ voice  ~y~H~s~ have her come over  ~y~G~s~ go to her  ~y~Esc~s~ back"); } catch { }
                    }
                    try { OtbCrashTrail.Log("Phone.RenderContactList", "n=" + (contacts != null ? contacts.Count : 0)); } catch { }
                    RenderContactList(contacts);
                    try { OtbCrashTrail.Log("Phone.RenderContactList.done", ""); } catch { }
                    return;
                }

                // ---- Roster (NPCs ALWAYS VISIBLE) ----
                if (state == AppState.Roster)
                {
                    if (nKeyEsc) { state = AppState.Home; return; }
                    // The roster offset is only clamped at zero here. Down increases it without an
                    // upper bound in this method.
                    if (nKeyUp) { rosterScrollOffset = Math.Max(0, rosterScrollOffset - 1); }
                    if (nKeyDown) { rosterScrollOffset++; }
                    try { OtbCrashTrail.Log("Phone.RenderRoster", ""); } catch { }
                    RenderRoster();
                    try { OtbCrashTrail.Log("Phone.RenderRoster.done", ""); } catch { }
                    return;
                }

                // ---- The Feed (live tweet stream from NPC chatter + player posts) ----
                if (state == AppState.Feed)
                {
                    if (nKeyEsc) { state = AppState.Home; return; }

                    // Selection is index from TOP (0 = newest). Newer tweets are at the END of the Recent list, so
                    // selIndexFromTop maps to actual index as (Count - 1 - selIndexFromTop).
                    if (nKeyUp)
                    {
                        // Up moves toward the newest tweet, and if the selection rises above the
                        // first visible row the scroll offset follows it up.
                        feedSelectedIdx = Math.Max(0, feedSelectedIdx - 1);
                        if (feedSelectedIdx < feedScrollOffset) feedScrollOffset = feedSelectedIdx;
                    }
                    if (nKeyDown)
                    {
                        int count = OtbTwitterFeed.Count;
                        // Down is clamped to Count - 1, or 0 when empty. The scroll is raised so
                        // the selection is at most one row below the top. With selection 5 and
                        // scroll 2, scroll becomes 4.
                        feedSelectedIdx = Math.Min(Math.Max(0, count - 1), feedSelectedIdx + 1);
                        feedScrollOffset = Math.Max(feedScrollOffset, feedSelectedIdx - 1);
                    }

                    var recentList = OtbTwitterFeed.Recent;
                    int recentCount = recentList != null ? recentList.Count : 0;
                    // With 10 recent tweets, selection 0 maps to index 9 (the newest) and
                    // selection 2 maps to index 7. A selection at or past the count gives a
                    // negative index, so lt stays null and every tweet action below does nothing.
                    int ltIdx = recentCount - 1 - feedSelectedIdx;
                    var lt = (ltIdx >= 0 && ltIdx < recentCount) ? recentList[ltIdx] : null;

                    // Enter = clapback on the focused tweet.
                    if (nKeyEnter && lt != null)
                    {
                        try { OtbPhoneMenu.OpenClapbackForTweet(lt); } catch { }
                    }

                    // L = toggle like on the focused tweet.
                    {
                        bool lKey = false;
                        try { lKey = Game.IsKeyPressed(System.Windows.Forms.Keys.L); } catch { }
                        // Each action key sits in its own block and is edge-detected. The L, Y and
                        // R held fields are shared with the Tweets app, which reads the same keys.
                        bool lJust = lKey && !lKeyHeldLastFrame; lKeyHeldLastFrame = lKey;
                        // Likes and retweets are ignored on the player's own tweets.
                        if (lJust && lt != null && !lt.IsPlayer) OtbTwitterFeed.ToggleLike(lt);
                    }
                    // Y = toggle retweet
                    {
                        bool yKey = false;
                        try { yKey = Game.IsKeyPressed(System.Windows.Forms.Keys.Y); } catch { }
                        bool yJust = yKey && !yKeyHeldLastFrame; yKeyHeldLastFrame = yKey;
                        if (yJust && lt != null && !lt.IsPlayer) OtbTwitterFeed.ToggleRetweet(lt);
                    }

                    // R = reply to the currently focused tweet on the Feed screen.
                    {
                        bool xKey = false;
                        try { xKey = Game.IsKeyPressed(System.Windows.Forms.Keys.R); } catch { }
                        bool xJust = xKey && !rKeyHeldLastFrame; rKeyHeldLastFrame = xKey;
                        // A reply is skipped without notice while another text request is pending.
                        if (xJust && lt != null && !textRequestInFlight) ReplyToTweet(lt);
                    }

                    // T = compose (new) tweet from the Feed screen.
                    if (nKeyT)
                    {
                        if (!textRequestInFlight) ComposeTweet();
                    }

                    try { OtbCrashTrail.Log("Phone.RenderFeed", ""); } catch { }
                    RenderFeed();
                    try { OtbCrashTrail.Log("Phone.RenderFeed.done", ""); } catch { }
                    return;
                }

                // ---- Tweets app ----
                if (state == AppState.Twitter)
                {
                    if (nKeyEsc) { state = AppState.Home; return; }

                    if (nKeyUp)
                    {
                        // The selection can go to -1, a row above the newest tweet that Enter
                        // treats as compose. The scroll only follows for real rows, at 0 and
                        // above.
                        twitterSelectedIdx = Math.Max(-1, twitterSelectedIdx - 1);
                        if (twitterSelectedIdx >= 0 && twitterSelectedIdx < twitterScrollOffset) twitterScrollOffset = twitterSelectedIdx;
                    }
                    if (nKeyDown)
                    {
                        // Down from -1 goes to 0, and the top is clamped at Count - 1. The scroll
                        // keeps the selection within eight visible rows. With selection 10 and
                        // scroll 0, scroll becomes 3.
                        twitterSelectedIdx = Math.Min(Math.Max(0, OtbTwitterFeed.Count - 1), twitterSelectedIdx + 1);
                        twitterScrollOffset = Math.Max(twitterScrollOffset, twitterSelectedIdx - 7);
                    }

                    if (nKeyT && !textRequestInFlight) ComposeTweet();
                    // Enter on the compose row returns before rendering, so the remaining keys are
                    // not read this frame.
                    if (nKeyEnter && twitterSelectedIdx == -1 && !textRequestInFlight) { ComposeTweet(); return; }
                    bool rActK2 = false;
                    try { rActK2 = Game.IsKeyPressed(System.Windows.Forms.Keys.R); } catch { }
                    bool rActJust2 = rActK2 && !rKeyHeldLastFrame; rKeyHeldLastFrame = rActK2;
                    // This reply call takes no tweet argument, unlike the Feed screen's reply,
                    // which is passed the focused tweet.
                    if (rActJust2 && !textRequestInFlight) ReplyToSelectedTweet();
                    bool actHk = false;
                    try { actHk = Game.IsKeyPressed(System.Windows.Forms.Keys.H); } catch { }
                    bool actHjust = actHk && !hKeyHeldLastFrame; hKeyHeldLastFrame = actHk;
                    // H changes the player's handle from the Tweets app, while T does this on the
                    // onboarding screen.
                    if (actHjust && !textRequestInFlight) OtbPlayerGang.ChangeHandle();

                    var recentNow = OtbTwitterFeed.Recent;
                    int countNow = recentNow != null ? recentNow.Count : 0;
                    // Uses the same top-down mapping as the Feed. A selection of -1 gives index
                    // countNow, which is out of range, so like, retweet, follow and quote do
                    // nothing on the compose row.
                    int ltIdxNow = countNow - 1 - twitterSelectedIdx;
                    var loneTweetNow = (ltIdxNow >= 0 && ltIdxNow < countNow) ? recentNow[ltIdxNow] : null;

                    bool actL = false;
                    try { actL = Game.IsKeyPressed(System.Windows.Forms.Keys.L); } catch { }
                    bool actLJust = actL && !lKeyHeldLastFrame; lKeyHeldLastFrame = actL;
                    if (actLJust && loneTweetNow != null && !loneTweetNow.IsPlayer)
                        OtbTwitterFeed.ToggleLike(loneTweetNow);

                    bool y = false;
                    try { y = Game.IsKeyPressed(System.Windows.Forms.Keys.Y); } catch { }
                    bool yJ = y && !yKeyHeldLastFrame; yKeyHeldLastFrame = y;
                    if (yJ && loneTweetNow != null && !loneTweetNow.IsPlayer)
                        OtbTwitterFeed.ToggleRetweet(loneTweetNow);

                    // F = toggle FOLLOW on the focused tweet's author.
                    bool actF = false;
                    try { actF = Game.IsKeyPressed(System.Windows.Forms.Keys.F); } catch { }
                    bool actFJust = actF && !fKeyHeldLastFrame; fKeyHeldLastFrame = actF;
                    if (actFJust && loneTweetNow != null && !loneTweetNow.IsPlayer)
                    {
                        // ToggleFollow returns the new follow state, which decides between the
                        // Following and Unfollowed notices.
                        bool followed = OtbTwitterFeed.ToggleFollow(loneTweetNow.AuthorHandle);
                        try { UI.Notify(followed ? "~b~Following~s~ " + loneTweetNow.AuthorHandle : "~o~Unfollowed~s~ " + loneTweetNow.AuthorHandle); } catch { }
                    }

                    // M = DMs. N = Notifications.
                    bool actMk = false;
                    try { actMk = Game.IsKeyPressed(System.Windows.Forms.Keys.M); } catch { }
                    bool actMjust = actMk && !mKeyHeldLastFrame; mKeyHeldLastFrame = actMk;
                    // Switching to the DM list returns before the Q and N keys are read. Their
                    // held fields are updated again on the next Tweets frame.
                    if (actMjust)
                    {
                        state = AppState.TwitterDMList;
                        dmListSelectedIdx = 0;
                        return;
                    }

                    // Q = QUOTE-RETWEET on the focused tweet.
                    bool actQ = false;
                    try { actQ = Game.IsKeyPressed(System.Windows.Forms.Keys.Q); } catch { }
                    bool actQJust = actQ && !qKeyHeldLastFrame; qKeyHeldLastFrame = actQ;
                    // Quote-retweet has all of the like and retweet guards and also waits for any
                    // pending text request to finish.
                    if (actQJust && loneTweetNow != null && !loneTweetNow.IsPlayer && !textRequestInFlight)
                        QuoteRetweetSelected(loneTweetNow);

                    // N = Notifications screen.
                    bool actNk = false;
                    try { actNk = Game.IsKeyPressed(System.Windows.Forms.Keys.N); } catch { }
                    bool actNjust = actNk && !nKeyHeldLastFrame; nKeyHeldLastFrame = actNk;
                    // Notifications open with the scroll reset, and the return skips the Tweets
                    // render for this frame.
                    if (actNjust)
                    {
                        state = AppState.TwitterNotifications;
                        notifScrollOffset = 0;
                        return;
                    }

                    try { OtbCrashTrail.Log("Phone.RenderTwitter", ""); } catch { }
                    RenderTwitter();
                    try { OtbCrashTrail.Log("Phone.RenderTwitter.done", ""); } catch { }
                    return;
                }

                // ---- Twitter Onboarding ----
                if (state == AppState.TwitterOnboarding)
                {
                    // Onboarding has its own try. An unexpected throw sends the phone to Home,
                    // whereas the outer catch would leave it on this screen and repeat the failure
                    // each frame.
                    try
                    {
                        if (nKeyEsc) { state = AppState.Home; return; }
                        // T runs the same handle change as H on the Tweets app, and the new handle
                        // is checked when Enter is pressed.
                        if (nKeyT)   { OtbPlayerGang.ChangeHandle(); }
                        if (nKeyEnter)
                        {
                            // A null handle is treated as the default sentinel, so Enter is
                            // refused until a real handle has been set.
                            string onHandle = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                            // Default sentinel "@YOU" blocks entry.
                            if (string.Equals(onHandle, "@YOU", StringComparison.OrdinalIgnoreCase))
                            {
                                try { UI.Notify("~o~Set your handle first~s~ — press T."); } catch { }
                            }
                            else
                            {
                                // If CompleteOnboarding throws, the failure is only logged, and
                                // the welcome notice and the switch to the Tweets app still
                                // follow.
                                try { OtbTwitterFeed.CompleteOnboarding(onHandle); }
                                catch (Exception onEx) { try { OtbCrashTrail.Log("Phone.onboardingFail", onEx.Message); } catch { } }
                                try { UI.Notify("~b~Welcome to X.~s~ " + onHandle + " is live."); } catch { }
                                state = AppState.Twitter;
                                twitterScrollOffset = 0;
                                twitterSelectedIdx  = 0;
                                return;
                            }
                        }
                        try { OtbCrashTrail.Log("Phone.RenderTwitterOnboarding", ""); } catch { }
                        // The return below keeps the state on onboarding, so a failed render is
                        // retried on the next frame.
                        try { RenderTwitterOnboarding(); }
                        catch (Exception onRenderEx) { try { OtbCrashTrail.Log("Phone.renderOnboardingFail", onRenderEx.Message); } catch { } } // must not close the phone
                        return;
                    }
                    catch (Exception onOuterEx)
                    {
                        try { OtbCrashTrail.Log("Phone.onboardingException", onOuterEx.Message); } catch { }
                        // Any other exception in this screen moves to Home, so the next frame runs
                        // the Home handler.
                        state = AppState.Home;
                        return;
                    }
                }

                // ---- Twitter DM List ----
                if (state == AppState.TwitterDMList)
                {
                    if (nKeyEsc) { state = AppState.Twitter; return; }
                    // DM threads are fetched every frame. A null result counts as zero threads,
                    // which also disables the modulo wrap.
                    List<OtbTwitterFeed.DmThreadInfo> threads = OtbTwitterFeed.GetDmThreads();
                    int dcnt = threads?.Count ?? 0;
                    if (nKeyUp && dcnt > 0) dmListSelectedIdx = (dmListSelectedIdx - 1 + dcnt) % dcnt;
                    if (nKeyDown && dcnt > 0) dmListSelectedIdx = (dmListSelectedIdx + 1) % dcnt;
                    // Only the upper bound needs checking here, because the index starts at 0 on
                    // entry and the wrap keeps it non-negative.
                    if (nKeyEnter && dcnt > 0 && dmListSelectedIdx < dcnt)
                    {
                        // The handle is stored and the thread is marked read before the switch.
                        // This frame still draws the list, and the chat is first drawn on the next
                        // frame.
                        activeDmHandle = threads[dmListSelectedIdx].Handle;
                        OtbTwitterFeed.MarkThreadRead(activeDmHandle);
                        dmChatScrollOffset = 0;
                        state = AppState.TwitterDMChat;
                    }
                    try { OtbCrashTrail.Log("Phone.RenderTwitterDMList", ""); } catch { }
                    RenderTwitterDMList(threads);
                    return;
                }

                // ---- Twitter DM Chat ----
                if (state == AppState.TwitterDMChat)
                {
                    // Esc goes back to the thread list, not to the Tweets app, and clears the
                    // handle so no thread stays active.
                    if (nKeyEsc) { state = AppState.TwitterDMList; activeDmHandle = ""; return; }
                    // Up lowers the DM scroll offset, floored at zero. The chat view below uses
                    // the opposite direction.
                    if (nKeyUp) dmChatScrollOffset = Math.Max(0, dmChatScrollOffset - 1);
                    if (nKeyDown) dmChatScrollOffset++;
                    if (nKeyT && !textRequestInFlight)
                    {
                        // T composes a reply in the open DM thread unless another text request is
                        // pending.
                        ComposeDmReply();
                    }
                    try { OtbCrashTrail.Log("Phone.RenderTwitterDMChat", ""); } catch { }
                    RenderTwitterDMChat();
                    return;
                }

                // ---- Twitter Notifications ----
                if (state == AppState.TwitterNotifications)
                {
                    if (nKeyEsc) { state = AppState.Twitter; return; }
                    // The notification scroll is only floored at zero, and Down increases it
                    // without a limit here.
                    if (nKeyUp) notifScrollOffset = Math.Max(0, notifScrollOffset - 1);
                    if (nKeyDown) notifScrollOffset++;
                    try { OtbCrashTrail.Log("Phone.RenderTwitterNotifications", ""); } catch { }
                    RenderTwitterNotifications();
                    return;
                }


                // ---- Chat view ----
                if (state == AppState.ChatView)
                {
                    // Leaving the chat while recording is handled by the watchdog at the top of
                    // the next tick, because the state is no longer ChatView.
                    if (nKeyEsc)
                    {
                        state                 = AppState.ContactList;
                        activeChatFingerprint = "";
                        return;
                    }
                    // T = compose a text.
                    if (nKeyT && !textRequestInFlight)
                    {
                        // T composes a text to the active contact unless a text or voice request
                        // is already pending.
                        ComposeAndSendText();
                    }

                    // G = go to her, H = have her come over, V = voice dictation.
                    bool actGk = false;
                    try { actGk = Game.IsKeyPressed(System.Windows.Forms.Keys.G); } catch { }
                    bool actGj = actGk && !gKeyHeldLastFrame; gKeyHeldLastFrame = actGk;
                    if (actGj)
                    {
                        // If there is no record for the active chat, G does nothing and the chat
                        // stays open.
                        OtbCore.NpcRecord gRec = ActiveChatRecord();
                        if (gRec != null)
                        {
                            // An invite counts as pending while its expiry game time is still
                            // ahead of now. It is cleared either way, and the pending state picks
                            // both the auto-reply line and the reason tag.
                            bool wasInvite = gRec.PendingInviteUntilGameTime > Game.GameTime;
                            gRec.PendingInviteUntilGameTime = 0;
                            // The phone is closed and the chat cleared before the meetup starts,
                            // so a throw from StartOrRoute is swallowed with the phone already
                            // closed.
                            state = AppState.Closed;
                            activeChatFingerprint = "";
                            try
                            {
                                // text bubble BEFORE the meetup starts so
                                // the bubble lands in the save even if the meetup
                                // start/route later throws.
                                try { AddMessage(gRec.Fingerprint, true, wasInvite ? "yeah, i'm coming." : "pulling up to you rn."); } catch { }
                                OtbContactMeetup.StartOrRoute(gRec, true, wasInvite ? "chat_g_accept_invite" : "chat_g");
                            }
                            catch { }
                        }
                    }
                    bool actHk = false;
                    try { actHk = Game.IsKeyPressed(System.Windows.Forms.Keys.H); } catch { }
                    bool actHj = actHk && !hKeyHeldLastFrame; hKeyHeldLastFrame = actHk;
                    if (actHj)
                    {
                        OtbCore.NpcRecord hRec = ActiveChatRecord();
                        if (hRec != null)
                        {
                            bool started = false;
                            // Unlike G, H closes the phone only when StartPullupToPlayer returns
                            // true. On false or a throw, the chat stays open with no notice from
                            // here.
                            try { started = OtbContactMeetup.StartPullupToPlayer(hRec, "chat_h"); }
                            catch { }
                            if (started)
                            {
                                state = AppState.Closed;
                                activeChatFingerprint = "";
                            }
                        }
                    }
                    // HOLD V records; RELEASE V transcribes and sends.
                    bool actVk = false;
                    try { actVk = Game.IsKeyPressed(System.Windows.Forms.Keys.V); } catch { }
                    // Press and release edges both come from the one held field. dictDown is true
                    // on the first frame V is down, and dictUp on the first frame it is up again.
                    bool dictDown = actVk && !vKeyHeldLastFrame;
                    bool dictUp   = !actVk && vKeyHeldLastFrame;
                    vKeyHeldLastFrame = actVk;
                    // Recording starts only when none is running and no text request is pending,
                    // so a press during transcription is ignored.
                    if (dictDown && !dictating && !textRequestInFlight)
                    {
                        bool busy = false;
                        // If reading MicBusy throws, the mic is treated as free and a start is
                        // attempted.
                        try { busy = PremiumLiveDialog.MicBusy; } catch { }
                        if (busy)
                        {
                            try { UI.Notify("~o~Voice dictation:~s~ mic already in use."); } catch { }
                        }
                        else
                        {
                            bool started = false;
                            try { started = PremiumLiveDialog.StartDictation(); } catch { }
                            if (started)
                            {
                                dictating                = true;
                                // The start time is kept so the release can measure how long V was
                                // held.
                                dictationStartedAtGameTime = Game.GameTime;
                                try { UI.Notify("~r~Recording...~s~ release V to send."); } catch { }
                            }
                            else
                            {
                                try { UI.Notify("~o~Voice dictation:~s~ couldn't open mic."); } catch { }
                            }
                        }
                    }
                    if (dictUp && dictating)
                    {
                        dictating = false;
                        // Game.GameTime counts milliseconds, and unchecked lets the subtraction
                        // wrap instead of throwing. Pressing at 10000 and releasing at 10200 gives
                        // 200, which is under 350, so the recording is discarded.
                        int dur = unchecked(Game.GameTime - dictationStartedAtGameTime);
                        if (dur < 350)
                        {
                            // Too short — discard.
                            try { PremiumLiveDialog.StopDictationAndTranscribe(_ => { }, _ => { }); } catch { }
                            try { UI.Notify("~o~Hold V longer to dictate (~b~at least half a second~o~)."); } catch { }
                        }
                        else
                        {
                            // The record and fingerprint are copied into locals before the async
                            // callbacks. Replies still go to this chat if the player leaves it or
                            // opens another before transcription finishes.
                            OtbCore.NpcRecord recCb = ActiveChatRecord();
                            string            fpCb  = activeChatFingerprint;
                            if (recCb != null && !string.IsNullOrEmpty(fpCb))
                            {
                                // The flag is set before stopping the recording. Each handled
                                // outcome clears it: empty transcript, invite decision, end of the
                                // background request, any caught exception and the error callback.
                                textRequestInFlight = true;
                                // The eight-second subtitle covers the wait and is replaced or
                                // cleared when a callback runs.
                                try { UI.ShowSubtitle("~b~Transcribing your message...~s~", 8000); } catch { }
                                try
                                {
                                    PremiumLiveDialog.StopDictationAndTranscribe(
                                        cleaned =>
                                        {
                                            try
                                            {
                                                // The callbacks send UI work through
                                                // ScheduleOnMainThread, so subtitles and notices are
                                                // shown from the main thread.
                                                if (string.IsNullOrWhiteSpace(cleaned))
                                                {
                                                    try { OtbMainThread.ScheduleOnMainThread(() => { try { UI.ShowSubtitle("", 1); } catch { } }); } catch { }
                                                    try { OtbMainThread.ScheduleOnMainThread(() => { try { UI.Notify("~o~Couldn't transcribe.~s~ Try again."); } catch { } }); } catch { }
                                                    textRequestInFlight = false;
                                                    return;
                                                }
                                                // true marks the line as the player's, and the NPC
                                                // reply below is added with false.
                                                AddMessage(fpCb, true, cleaned);
                                                // even if the NPC reply fails, the player's line is persisted.
                                                try { OtbMainThread.ScheduleOnMainThread(() => { try { UI.ShowSubtitle("~y~You:~s~ " + cleaned, 4500); } catch { } }); } catch { }
                                                // invite decisions are handled without asking the NPC.
                                                if (TryHandlePlayerInviteDecision(recCb, fpCb, cleaned))
                                                {
                                                    // A handled invite decision is saved at once and
                                                    // ends the request without asking the NPC.
                                                    try { OtbMainThread.ScheduleOnMainThread(() => { try { LSL.PersistRaldaLiaSave(); } catch { } }); } catch { }
                                                    textRequestInFlight = false;
                                                    return;
                                                }
                                                // The NPC request runs on the thread pool, so the
                                                // transcription callback returns without waiting for
                                                // the reply.
                                                string playerText = cleaned;
                                                Task.Run(() =>
                                                {
                                                    try
                                                    {
                                                        string raw = AskNpcOverText(recCb, playerText);
                                                        if (!string.IsNullOrWhiteSpace(raw))
                                                        {
                                                            string sanitized = raw;
                                                            try { sanitized = OtbSpeechSanitizer.Sanitize(raw); } catch { }
                                                            // A reply that is blank after sanitizing, or is
                                                            // exactly "...", is dropped. Nothing is stored or
                                                            // saved then, but the flag below is still cleared.
                                                            if (!string.IsNullOrWhiteSpace(sanitized) && sanitized != "...")
                                                            {
                                                                AddMessage(fpCb, false, sanitized);
                                                                // The stored NPC reply is passed to
                                                                // TryHandleInviteReply before the save is scheduled,
                                                                // so its result is part of the saved state.
                                                                TryHandleInviteReply(recCb, fpCb, sanitized);
                                                                try { OtbMainThread.ScheduleOnMainThread(() => { try { LSL.PersistRaldaLiaSave(); } catch { } }); } catch { }
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                    // This line comes after the try/catch, so the flag
                                                    // is cleared whether the NPC request succeeded,
                                                    // returned nothing or threw.
                                                    textRequestInFlight = false;
                                                });
                                            }
                                            catch { textRequestInFlight = false; }
                                        },
                                        err =>
                                        {
                                            // On a transcription error, the transcribing subtitle
                                            // is cleared and the error text is shown, using
                                            // "unknown" when the error is null.
                                            try { OtbMainThread.ScheduleOnMainThread(() => { try { UI.ShowSubtitle("", 1); } catch { } }); } catch { }
                                            try { OtbMainThread.ScheduleOnMainThread(() => { try { UI.Notify("~o~Voice dictation failed:~s~ " + (err ?? "unknown")); } catch { } }); } catch { }
                                            textRequestInFlight = false;
                                        }
                                    );
                                }
                                catch { textRequestInFlight = false; }
                            }
                        }
                    }
                    // The prompt is re-shown every frame for 200 ms, so it fades shortly after
                    // recording stops without being cleared here.
                    if (dictating)
                    {
                        try { UI.ShowSubtitle("~r~RECORDING~s~ — release V to send", 200); } catch { }
                    }
                    // In the chat, Up raises the offset and Down lowers it, floored at zero, which
                    // is the reverse of the DM and notification screens.
                    if (nKeyUp) chatScrollOffset++;
                    if (nKeyDown) chatScrollOffset = Math.Max(0, chatScrollOffset - 1);
                    try { OtbCrashTrail.Log("Phone.RenderChatView", ""); } catch { }
                    // RenderChatView reads activeChatFingerprint, so if G or H closed the chat
                    // this frame, the return on a Closed state at the next tick stops any further
                    // drawing.
                    RenderChatView();
                    try { OtbCrashTrail.Log("Phone.RenderChatView.done", ""); } catch { }
                    return;
                }
            }
            catch { }
        }

    }
}
