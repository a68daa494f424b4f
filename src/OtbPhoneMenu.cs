/*
 * Drives the in-game phone: a root NativeUI menu with Inbox, Streets, People, Feed and
 * Notifications sub-menus, plus two hand-drawn side panels (an inbox reply panel and a tweet
 * clapback panel) rendered with native draw calls. Data comes from OtbPhoneApp (contacts, text
 * threads, roster) and OtbTwitterFeed (tweets, DM threads, notifications); every sub-menu is
 * cleared and refilled from those sources when it opens, and Tick refills the visible one when a
 * newer tweet appears. Selection state lives in static fields: _selectedContact or _selectedDm for
 * inbox work, _selectedTweetRef for clapbacks. The side panels only appear if TickInboxPanel and
 * TickSidePanel are called every frame, because they draw and read keys each call.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GTA;
using GTA.Math;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// Phone UX built on NativeUI.UIMenu.
    ///
    /// Architecture:
    ///   PhoneMenu (NativeUI.UIMenu)
    ///   ├── Inbox  → InboxMenu (texts with contacts and DM threads)
    ///   ├── Streets → StreetsMenu (Twitter timeline)
    ///   ├── People  → PeopleMenu (address book)
    ///   ├── Feed    → FeedMenu (recent posts from the city)
    ///   ├── Notifications → NotificationsMenu (engagement)
    ///   └── Close phone
    /// </summary>
    internal static class OtbPhoneMenu
    {
        /// <summary>
        /// Menus are created once by EnsureBuilt; until then each stays null, which is why every
        /// accessor below null-checks before touching Visible.
        /// </summary>
        public static UIMenu RootMenu;
        public static UIMenu InboxMenu;
        public static UIMenu StreetsMenu;
        public static UIMenu PeopleMenu;
        public static UIMenu FeedMenu;
        public static UIMenu NotificationsMenu;
        public static UIMenu ContactActionsMenu;
        public static UIMenu ThreadViewMenu;

        /// <summary>
        /// Maps a row to a routing string: "contact:&lt;fingerprint&gt;" or "dm:&lt;handle&gt;" for
        /// inbox rows, and short action names for clapback menu rows. The same dictionary serves
        /// both menus, and only RebuildInbox clears it.
        /// </summary>
        private static readonly Dictionary<NativeUI.UIMenuItem, string> _itemTags = new Dictionary<NativeUI.UIMenuItem, string>();
        /// <summary>
        /// Maps each Streets row to the position of its tweet in OtbTwitterFeed.Recent at the time
        /// RebuildStreets ran; cleared and refilled on every rebuild.
        /// </summary>
        private static readonly Dictionary<NativeUI.UIMenuItem, int> _itemIndices = new Dictionary<NativeUI.UIMenuItem, int>();
        /// <summary>
        /// The root entries are kept so UpdateRootBadges can rewrite their right labels and so
        /// OnRootItemSelect can recognise the close entry by reference.
        /// </summary>
        private static NativeUI.UIMenuItem _inboxEntry;
        private static NativeUI.UIMenuItem _streetsEntry;
        private static NativeUI.UIMenuItem _peopleEntry;
        private static NativeUI.UIMenuItem _feedEntry;
        private static NativeUI.UIMenuItem _notifsEntry;
        private static NativeUI.UIMenuItem _settingsEntry;
        /// <summary>
        /// Set only after EnsureBuilt finishes without an exception; while false, EnsureBuilt
        /// builds everything again.
        /// </summary>
        private static bool _built = false;
        /// <summary>
        /// At most one of _selectedContact and _selectedDm is set at a time; each inbox selection
        /// clears the other, and the reply code checks the contact first.
        /// </summary>
        private static OtbPhoneApp.Contact _selectedContact;
        private static OtbTwitterFeed.DmThreadInfo? _selectedDm;
        private static OtbTwitterFeed.Tweet _selectedTweet;
        public static bool Enabled = true;

        // Live phone-UI refresh: rebuild the visible sub-menu when the feed
        // grows. Debounce so a fast burst doesn't thrash NativeUI per-frame.
        private static int _lastObservedTweetTime = 0;
        /// <summary>
        /// Game time of the last rebuild done by Tick, compared against REBUILD_DEBOUNCE_MS.
        /// </summary>
        private static int _lastMenuRebuildTime = 0;
        private const int REBUILD_DEBOUNCE_MS = 1500;

        /// <summary>
        /// Called per-frame from Plugin tick. Watches OtbTwitterFeed.LastTweetCreatedAt;
        /// when a new tweet lands AND a tweet-listing menu is currently
        /// visible, rebuild that menu so the player sees the new tweet
        /// without navigating away.
        /// </summary>
        public static void Tick()
        {
            // Worked case: the newest tweet time goes from 4000 to 5000 at game time 10000 with
            // the last rebuild at 9000. The gap of 1000 is under 1500, so Tick returns without
            // recording 5000. The next frame sees the same new tweet, and at 10500 or later it
            // rebuilds. A burst of tweets is therefore delayed, not dropped.
            try
            {
                if (!IsOpen) return;
                // If reading game time throws, nowMs stays 0, so the subtraction goes negative and
                // the debounce check returns early.
                int nowMs = 0;
                try { nowMs = GTA.Game.GameTime; } catch { }
                int lastT = OtbTwitterFeed.LastTweetCreatedAt;
                if (lastT <= _lastObservedTweetTime) return;
                if (nowMs - _lastMenuRebuildTime < REBUILD_DEBOUNCE_MS) return;

                // Both markers are written before rebuilding, so an exception inside a rebuild
                // still counts as a rebuild for debounce purposes.
                _lastObservedTweetTime = lastT;
                _lastMenuRebuildTime = nowMs;

                try
                {
                    // StreetsMenu, InboxMenu, FeedMenu, and NotificationsMenu all
                    // show tweet-driven lists. Rebuild whichever one is currently
                    // visible so the player sees new content without re-navigating.
                    if (StreetsMenu != null && StreetsMenu.Visible)
                    {
                        // The selection is saved first because Rebuild clears the menu. It is then
                        // clamped to the new item count; for example, a saved index of 12 with 5
                        // new rows becomes 4. An empty menu gives -1, which the surrounding try
                        // absorbs.
                        int sel = StreetsMenu.CurrentSelection;
                        RebuildStreets();
                        try { StreetsMenu.CurrentSelection = Math.Min(sel, StreetsMenu.MenuItems.Count - 1); } catch { }
                    }
                    if (InboxMenu != null && InboxMenu.Visible)
                    {
                        int sel = InboxMenu.CurrentSelection;
                        RebuildInbox();
                        try { InboxMenu.CurrentSelection = Math.Min(sel, InboxMenu.MenuItems.Count - 1); } catch { }
                    }
                    if (FeedMenu != null && FeedMenu.Visible)
                    {
                        int sel = FeedMenu.CurrentSelection;
                        RebuildFeed();
                        try { FeedMenu.CurrentSelection = Math.Min(sel, FeedMenu.MenuItems.Count - 1); } catch { }
                    }
                    if (NotificationsMenu != null && NotificationsMenu.Visible)
                    {
                        int sel = NotificationsMenu.CurrentSelection;
                        RebuildNotifications();
                        try { NotificationsMenu.CurrentSelection = Math.Min(sel, NotificationsMenu.MenuItems.Count - 1); } catch { }
                    }
                    // RootMenu shows live counts — refresh those too if root is visible
                    if (RootMenu != null && RootMenu.Visible)
                    {
                        // Only the right-hand labels on the six root entries change here; no items
                        // are added or removed, so the selection index needs no restoring.
                        UpdateRootBadges();
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>Open the phone menu.</summary>
        public static void Open()
        {
            try
            {
                // EnsureBuilt can leave RootMenu null when the shared menu pool is not ready yet,
                // so opening is skipped rather than attempted on a null menu.
                EnsureBuilt();
                if (RootMenu == null) return;
                UpdateRootBadges();
                RootMenu.Visible = true;
            }
            catch { }
        }

        /// <summary>
        /// Hides all eight menus managed here. The drawn inbox and clapback panels have their own
        /// flags and are not hidden by this, nor is the lazily created clapback menu.
        /// </summary>
        public static void Close()
        {
            try
            {
                if (RootMenu != null) RootMenu.Visible = false;
                if (InboxMenu != null) InboxMenu.Visible = false;
                if (StreetsMenu != null) StreetsMenu.Visible = false;
                if (PeopleMenu != null) PeopleMenu.Visible = false;
                if (FeedMenu != null) FeedMenu.Visible = false;
                if (NotificationsMenu != null) NotificationsMenu.Visible = false;
                if (ContactActionsMenu != null) ContactActionsMenu.Visible = false;
                if (ThreadViewMenu != null) ThreadViewMenu.Visible = false;
            }
            catch { }
        }

        /// <summary>
        /// True when any of the eight fields' menus is visible. Tick relies on this to skip all
        /// work while the phone is put away; the clapback menu is not part of this check.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                try
                {
                    if (RootMenu != null && RootMenu.Visible) return true;
                    if (InboxMenu != null && InboxMenu.Visible) return true;
                    if (StreetsMenu != null && StreetsMenu.Visible) return true;
                    if (PeopleMenu != null && PeopleMenu.Visible) return true;
                    if (FeedMenu != null && FeedMenu.Visible) return true;
                    if (NotificationsMenu != null && NotificationsMenu.Visible) return true;
                    if (ContactActionsMenu != null && ContactActionsMenu.Visible) return true;
                    if (ThreadViewMenu != null && ThreadViewMenu.Visible) return true;
                }
                catch { }
                return false;
            }
        }

        // ================================================================
        // BUILD
        // ================================================================

        /// <summary>
        /// Builds the phone menus once per session.
        /// </summary>
        public static void EnsureBuilt()
        {
            // Returning without setting _built means a call made before LSL.LsMenuPool exists is
            // simply retried on the next Open.
            if (_built) return;
            if (LSL.LsMenuPool == null) return;
            try
            {
                RootMenu = new UIMenu("OnTheBlock", "Phone");
                try
                {
                    // The banner image is optional: if the sprite file is missing, the root keeps
                    // NativeUI's default banner.
                    string bsp = LSL.SpriteFile("banner_ontheblock.png");
                    if (System.IO.File.Exists(bsp)) RootMenu.SetBannerType(bsp);
                }
                catch { }
                // The root must be in the pool before AddSubMenu below, since the sub-menus are
                // created through the same pool and bound to this root.
                LSL.LsMenuPool.Add(RootMenu);

                // Buttons. Make them visually distinct via right labels which
                // we update each open based on live state.
                _inboxEntry = new NativeUI.UIMenuItem("Inbox", "Read DMs and reply.");
                _streetsEntry = new NativeUI.UIMenuItem("Streets", "Live timeline of the city.");
                _peopleEntry = new NativeUI.UIMenuItem("People", "Everyone you've spoken to.");
                _feedEntry = new NativeUI.UIMenuItem("Feed", "Photos and posts from the block.");
                _notifsEntry = new NativeUI.UIMenuItem("Notifications", "Likes, replies, mentions.");
                _settingsEntry = new NativeUI.UIMenuItem("Close phone", "Hang up and put it away.");
                _settingsEntry.SetRightLabel("→");

                RootMenu.AddItem(_inboxEntry);
                RootMenu.AddItem(_streetsEntry);
                RootMenu.AddItem(_peopleEntry);
                RootMenu.AddItem(_feedEntry);
                RootMenu.AddItem(_notifsEntry);
                RootMenu.AddItem(_settingsEntry);

                // Sub-menus
                InboxMenu = LSL.LsMenuPool.AddSubMenu(RootMenu, "Inbox");
                LSL.TrySetBanner(InboxMenu, "banner_ontheblock.png");
                // Each sub-menu refills itself from live data on every open through OnMenuOpen, so
                // no list built here is ever shown stale from a previous visit.
                InboxMenu.OnMenuOpen += (m) => RebuildInbox();
                InboxMenu.OnItemSelect += OnInboxItemSelect;

                StreetsMenu = LSL.LsMenuPool.AddSubMenu(RootMenu, "Streets");
                LSL.TrySetBanner(StreetsMenu, "banner_ontheblock.png");
                StreetsMenu.OnMenuOpen += (m) => RebuildStreets();
                StreetsMenu.OnItemSelect += OnStreetsItemSelect;

                PeopleMenu = LSL.LsMenuPool.AddSubMenu(RootMenu, "People");
                LSL.TrySetBanner(PeopleMenu, "banner_ontheblock.png");
                PeopleMenu.OnMenuOpen += (m) => RebuildPeople();

                FeedMenu = LSL.LsMenuPool.AddSubMenu(RootMenu, "Feed");
                LSL.TrySetBanner(FeedMenu, "banner_ontheblock.png");
                FeedMenu.OnMenuOpen += (m) => RebuildFeed();

                NotificationsMenu = LSL.LsMenuPool.AddSubMenu(RootMenu, "Notifications");
                LSL.TrySetBanner(NotificationsMenu, "banner_ontheblock.png");
                NotificationsMenu.OnMenuOpen += (m) => RebuildNotifications();

                // Contact-actions context menu — created once, repopulated on demand
                ContactActionsMenu = new UIMenu("Contact", "");
                LSL.TrySetBanner(ContactActionsMenu, "banner_ontheblock.png");
                LSL.LsMenuPool.Add(ContactActionsMenu);

                // Thread-view: read past messages with this contact
                ThreadViewMenu = new UIMenu("Conversation", "");
                LSL.TrySetBanner(ThreadViewMenu, "banner_ontheblock.png");
                LSL.LsMenuPool.Add(ThreadViewMenu);

                // Root-level handlers
                RootMenu.OnItemSelect += OnRootItemSelect;
                // Badges are also refreshed whenever the cursor moves on the root, which keeps the
                // counts close to live without a timer.
                RootMenu.OnIndexChange += (m,idx) => UpdateRootBadges();
                RootMenu.RefreshIndex();
                InboxMenu.RefreshIndex();
                StreetsMenu.RefreshIndex();
                PeopleMenu.RefreshIndex();
                FeedMenu.RefreshIndex();
                NotificationsMenu.RefreshIndex();
                ContactActionsMenu.RefreshIndex();
                ThreadViewMenu.RefreshIndex();

                // Reached only if every step above succeeded; an exception skips it, and the
                // failure message goes to OtbCrashTrail.
                _built = true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("OtbPhoneMenu.build.fail", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Builds the root right-hand labels. Unread text messages are received messages younger
        /// than 180000 ms (three minutes) of game time, summed over every contact thread. DM unread
        /// counts come directly from each DM thread's Unread value, and the two counts are added
        /// together. Example: 2 recent texts plus DM threads with 1 and 3 unread show "6 new" with
        /// an Alert badge on Inbox.
        /// </summary>
        private static void UpdateRootBadges()
        {
            try
            {
                // Unread count: threads with messages in last 3 min
                int unread = 0;
                // Null results from the data sources are replaced with empty lists so the loops
                // and the Sum below run without null checks.
                var contacts = OtbPhoneApp.BuildContactList() ?? new System.Collections.Generic.List<OtbPhoneApp.Contact>();
                foreach (var c in contacts)
                {
                    var thread = OtbPhoneApp.GetThread(c.Fingerprint);
                    if (thread != null)
                    {
                        foreach (var m in thread)
                            if (m != null && !m.FromPlayer && GTA.Game.GameTime - m.SentAtGameTime < 180000) unread++;
                    }
                }
                var dmThreads = OtbTwitterFeed.GetDmThreads() ?? new System.Collections.Generic.List<OtbTwitterFeed.DmThreadInfo>();
                int dmUnread = dmThreads.Sum(t => t.Unread);
                int totalUnread = unread + dmUnread;

                int feedTotal = OtbTwitterFeed.Recent?.Count ?? 0;
                int contactCount = OtbPhoneApp.GetRosterCount();
                int notifCount = OtbTwitterFeed.GetNotifications(60)?.Count ?? 0;

                _inboxEntry.SetRightLabel(totalUnread > 0 ? totalUnread + " new" : "");
                _inboxEntry.SetRightBadge(totalUnread > 0 ? NativeUI.UIMenuItem.BadgeStyle.Alert : NativeUI.UIMenuItem.BadgeStyle.None);
                int followers = OtbTwitterFeed.FollowerCount;
                string fame = OtbTwitterFeed.FameTier;
                // Streets shows the follower count and fame tier, for example 1534 followers in
                // tier "Local" become "1.5K · Local".
                string followerLabel = FormatFollowers(followers) + " · " + fame;
                _streetsEntry.SetRightLabel(followerLabel);
                _peopleEntry.SetRightLabel(contactCount > 0 ? contactCount + " met" : "");
                _feedEntry.SetRightLabel("");
                _notifsEntry.SetRightLabel(notifCount > 0 ? notifCount + "" : "");
            }
            catch { }
        }

        /// <summary>
        /// Opening sub-menus needs no code here because AddSubMenu already links those entries;
        /// only the Close phone entry needs handling.
        /// </summary>
        private static void OnRootItemSelect(UIMenu sender, NativeUI.UIMenuItem item, int index)
        {
            // Action operations: only Close and the visit-a-submenu items.
            // Submenu navigation is handled by UIMenu.AddSubMenu binding.
            if (item == _settingsEntry)
            {
                Close();
            }
        }

        // ================================================================
        // INBOX — texts with contacts + DM threads, newest first
        // ================================================================
        private static void RebuildInbox()
        {
            try
            {
                // _itemTags is cleared together with the menu so old rows do not stay in the
                // dictionary. This also drops any tags left by the clapback menu.
                InboxMenu.Clear();
                _itemTags.Clear();
                var contacts = OtbPhoneApp.BuildContactList() ?? new List<OtbPhoneApp.Contact>();
                var dmThreads = OtbTwitterFeed.GetDmThreads() ?? new List<OtbTwitterFeed.DmThreadInfo>();
                // Contacts and DM threads are merged into one list keyed by their last activity
                // time, then sorted in descending order so the newest conversation of either kind
                // is first.
                var entries = new List<(int Time, string Kind, object Data)>();
                foreach (var c in contacts) entries.Add((c.LastSeenGameTime, "contact", c));
                foreach (var d in dmThreads) entries.Add((d.LastTime, "dm", d));
                entries.Sort((a, b) => b.Time.CompareTo(a.Time));

                if (entries.Count == 0)
                {
                    // The placeholder is disabled so it can be neither selected nor routed; it has
                    // no tag.
                    var em = new NativeUI.UIMenuItem("No conversations yet", "Meet someone in the street to get a number, or wait for opps to slide in.");
                    em.Enabled = false;
                    InboxMenu.AddItem(em);
                    InboxMenu.RefreshIndex();
                    return;
                }

                foreach (var e in entries)
                {
                    string name, preview, ago;
                    string badge = "";
                    int unread = 0;
                    string tag;
                    // Kind decides both how e.Data is cast and which tag prefix is written;
                    // OnInboxItemSelect parses the same "contact:" and "dm:" prefixes.
                    if (e.Kind == "contact")
                    {
                        var c = (OtbPhoneApp.Contact)e.Data;
                        name = c.DisplayName ?? "(unknown)";
                        var thread = OtbPhoneApp.GetThread(c.Fingerprint);
                        string last = "(no messages yet)";
                        if (thread != null && thread.Count > 0)
                        {
                            var lm = thread[thread.Count - 1];
                            // The preview is the last message in the thread, prefixed "you: " when
                            // the player sent it. Unread uses the same three-minute window as
                            // UpdateRootBadges.
                            last = (lm.FromPlayer ? "you: " : "") + lm.Text;
                            foreach (var m in thread)
                                if (m != null && !m.FromPlayer && GTA.Game.GameTime - m.SentAtGameTime < 180000) unread++;
                        }
                        preview = last;
                        ago = OtbPhoneApp.FormatGameTimeRelativePublic(Math.Max(0, GTA.Game.GameTime - c.LastSeenGameTime));
                        if (c.IsFemale) badge = "GF";
                        tag = "contact:" + c.Fingerprint;
                    }
                    else
                    {
                        var dm = (OtbTwitterFeed.DmThreadInfo)e.Data;
                        name = dm.Name ?? dm.Handle ?? "?";
                        preview = dm.LastBody ?? "";
                        ago = OtbPhoneApp.FormatGameTimeRelativePublic(Math.Max(0, GTA.Game.GameTime - dm.LastTime));
                        unread = dm.Unread;
                        // Hostile takes priority over gang, so a hostile thread from a gang member
                        // shows BEEF rather than the gang name.
                        if (dm.Hostile) badge = "BEEF";
                        else if (!string.IsNullOrEmpty(dm.Gang)) badge = dm.Gang.ToUpperInvariant();
                        tag = "dm:" + dm.Handle;
                    }

                    string title = TrimToCol(name, 26);
                    string age = ShortAge(Math.Max(0, GTA.Game.GameTime - e.Time));
                    // Right label priority: an unread count, else a badge, else only the age. For
                    // example, 2 unread at 90 s old shows "2 new · 1m".
                    string right = age;
                    if (unread > 0) right = unread + " new · " + age;
                    else if (!string.IsNullOrEmpty(badge)) right = badge + " · " + age;
                    string body = preview;
                    // Previews over 200 characters are cut to 200 plus an ellipsis before being
                    // put into the description.
                    if (body != null && body.Length > 200) body = body.Substring(0, 200) + "…";
                    string desc = (string.IsNullOrEmpty(badge) ? "" : badge + "\n") + body + "\n\n" + ago;

                    var item = new NativeUI.UIMenuItem(title, desc);
                    item.SetRightLabel(right);
                    if (unread > 0) item.SetRightBadge(NativeUI.UIMenuItem.BadgeStyle.Alert);
                    _itemTags[item] = tag;
                    InboxMenu.AddItem(item);
                }
                InboxMenu.RefreshIndex();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("OtbPhoneMenu.RebuildInbox.fail", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Routes an inbox row back to its source by its tag. The contact or DM thread is fetched
        /// again from live data rather than kept from the rebuild, so the panel shows current
        /// state. DM handles match case-insensitively. If nothing matches, the selection stays
        /// empty and the panel does not open.
        /// </summary>
        private static void OnInboxItemSelect(UIMenu sender, NativeUI.UIMenuItem item, int index)
        {
            try
            {
                string tag;
                if (!_itemTags.TryGetValue(item, out tag)) return;
                if (string.IsNullOrEmpty(tag)) return;
                if (tag.StartsWith("contact:"))
                {
                    string fingerprint = tag.Substring("contact:".Length);
                    var contacts = OtbPhoneApp.BuildContactList();
                    _selectedContact = contacts != null ? contacts.FirstOrDefault(x => x.Fingerprint == fingerprint) : null;
                    _selectedDm = null;
                    if (_selectedContact != null) OpenInboxPanel();
                }
                else if (tag.StartsWith("dm:"))
                {
                    string handle = tag.Substring("dm:".Length);
                    var threads = OtbTwitterFeed.GetDmThreads();
                    _selectedDm = null;
                    if (threads != null)
                    {
                        foreach (var th in threads)
                        {
                            if (string.Equals(th.Handle, handle, StringComparison.OrdinalIgnoreCase))
                            {
                                _selectedDm = th;
                                break;
                            }
                        }
                    }
                    _selectedContact = null;
                    if (_selectedDm.HasValue) OpenInboxPanel();
                }
            }
            catch { }
        }

        // ================================================================
        // INBOX DETAIL PANEL — drawn sidebar
        // ================================================================

        private static bool _inboxPanelVisible = false;
        /// <summary>
        /// Index of the highlighted reply row (0-3) in the inbox panel; reset to 0 on every open.
        /// </summary>
        private static int _inboxSelected = 0;
        /// <summary>
        /// Game time of the last handled keypress, used for the 150 ms input throttle.
        /// </summary>
        private static int _inboxLastNavMs = 0;

        /// <summary>
        /// Reply pools for the inbox panel. The hostile mock pool is used only for hostile DM
        /// threads; the friendly and flirt pools are used for everything else.
        /// </summary>
        private static readonly string[] INBOX_MOCK = new string[] {
            "yo your homie ran like a bitch tho","ain't even cry when i hit em",
            "tell his mama i said sorry not sorry","caught lacking on ur own block. embarrassing"
        };
        private static readonly string[] INBOX_FRIENDLY = new string[] {
            "wgwan twin","what's good","yo where u at","slide on me later"
        };
        private static readonly string[] INBOX_FLIRT = new string[] {"u up?","miss u ngl","come thru","send me a pic"};

        /// <summary>
        /// Only sets the visible flag and the highlight. Drawing and input happen in
        /// TickInboxPanel, which must run every frame for the panel to appear.
        /// </summary>
        public static void OpenInboxPanel()
        {
            _inboxPanelVisible = true;
            _inboxSelected = 0;
            try { UI.Notify("~b~Inbox panel:~s~ 1-4 to reply, ESC to close."); } catch { }
        }

        public static void CloseInboxPanel() { _inboxPanelVisible = false; }

        /// <summary>
        /// Drawing comes before input, so a keypress that closes the panel takes effect from the
        /// next frame onward.
        /// </summary>
        public static void TickInboxPanel()
        {
            try
            {
                if (_inboxPanelVisible)
                {
                    RenderInboxPanel();
                    HandleInboxPanelInput();
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws the panel fresh each frame in panel-relative pixels (see SP_Rect). It shows a
        /// header, the sender block, a message box and four action rows. Layout example: the sender
        /// name is at y 88 and the subline at 132, so the message box starts at 170 and is 380
        /// tall; the action rows then begin at 570 and step by 56 down to 738, and the key hint
        /// sits at 806, inside the 920-pixel panel.
        /// </summary>
        private static void RenderInboxPanel()
        {
            SP_Rect(0, 0, SP_W, SP_H, SP_BG);
            SP_Rect(0, 0, 6, SP_H, SP_Teal);
            SP_Rect(0, 0, SP_W, 70, SP_BgRow);
            SP_Text("INBOX", 24, 12, 0.78f, SP_Teal, GTA.UI.Alignment.Left);
            SP_Text("press 1-4 / ESC", 496, 22, 0.32f, SP_Fg2, GTA.UI.Alignment.Right);
            SP_Rect(0, 70, SP_W, 1, SP_Hair);

            int yCur = 88;
            string sender = "(unknown)";
            bool hostile = false;
            string sub = "";
            var thread = new List<string>();
            var fromMe = new List<bool>();
            var ages = new List<int>();

            if (_selectedContact != null)
            {
                sender = _selectedContact.DisplayName ?? "(unknown)";
                sub = _selectedContact.PhoneNumber ?? "";
                if (_selectedContact.IsFemale) sub += "  ·  GF";
                try
                {
                    var t = OtbPhoneApp.GetThread(_selectedContact.Fingerprint);
                    if (t != null)
                    {
                        // Up to the last 15 messages are collected here; the drawing loop further
                        // narrows that to the last 7.
                        int startIdx = Math.Max(0, t.Count - 15);
                        for (int i = startIdx; i < t.Count; i++)
                        {
                            var m = t[i]; if (m == null) continue;
                            thread.Add(m.Text ?? "");
                            fromMe.Add(m.FromPlayer);
                            ages.Add(m.SentAtGameTime);
                        }
                    }
                }
                catch { }
            }
            else if (_selectedDm.HasValue)
            {
                var dm = _selectedDm.Value;
                sender = dm.Name ?? dm.Handle ?? "(unknown)";
                sub = dm.Handle ?? "";
                hostile = dm.Hostile;
                if (hostile) sub += "  ·  HOSTILE";
                if (!string.IsNullOrEmpty(dm.Gang)) sub += "  ·  " + dm.Gang;
                try
                {
                    var t = OtbTwitterFeed.GetDmThread(dm.Handle);
                    if (t != null)
                    {
                        int startIdx = Math.Max(0, t.Count - 15);
                        for (int i = startIdx; i < t.Count; i++)
                        {
                            // DM messages fill the same three parallel lists as texts, so the
                            // drawing loop below handles both sources the same way.
                            var d = t[i]; if (d == null) continue;
                            thread.Add(d.Body ?? "");
                            fromMe.Add(d.FromPlayer);
                            ages.Add(d.CreatedAtGameTime);
                        }
                    }
                }
                catch { }
            }

            SP_Text(sender, 24, yCur, 0.62f, SP_Fg, GTA.UI.Alignment.Left);
            yCur += 44;
            SP_Text(sub, 24, yCur, 0.32f, hostile ? SP_Red : SP_Fg2, GTA.UI.Alignment.Left);
            yCur += 38;

            // Thread preview
            int threadTop = yCur;
            int threadH = 380;
            SP_Rect(20, threadTop, 480, threadH, SP_BgRow);
            int ty = threadTop + 12;
            int maxThreadMsgs = 7;
            // Auto-scroll to newest: always show the latest N messages.
            int threadStart = Math.Max(0, thread.Count - maxThreadMsgs);
            for (int i = threadStart; i < thread.Count; i++)
            {
                bool me = fromMe[i];
                string txt = thread[i];
                // Messages over 60 characters keep 58 characters plus an ellipsis so each stays on
                // one row.
                if (txt.Length > 60) txt = txt.Substring(0, 58) + "…";
                string prefix = me ? "→" : "←";
                string age = ShortAge(Math.Max(0, GTA.Game.GameTime - ages[i]));
                Color mc = me ? SP_Teal : SP_Fg;
                SP_Text(prefix + " " + txt, 36, ty, 0.32f, mc, GTA.UI.Alignment.Left);
                SP_Text(age, 484, ty, 0.26f, SP_Fg2, GTA.UI.Alignment.Right);
                ty += 44;
            }
            if (thread.Count == 0)
            {
                SP_Text("(no messages yet — start the conversation)", 260, threadTop + threadH / 2 - 10, 0.36f, SP_Fg2, GTA.UI.Alignment.Center);
            }

            yCur = threadTop + threadH + 20;

            // Action rows
            string[] actions;
            // Action order must match the switch cases in FireInboxAction: in the hostile set the
            // keyboard is slot 3, in the friendly set it is slot 1.
            if (hostile)
            {
                actions = new[] {
                    "Mock dead homie", "Threaten back", "Brag about kills", "Type my own reply"
                };
            }
            else
            {
                actions = new[] {
                    "Wassup / what's good", "Type my own reply", "Send location", "Send ‹3 / flirt"
                };
            }
            // Clamping keeps the highlight inside the row count, whatever index input handling
            // left behind.
            if (_inboxSelected < 0) _inboxSelected = 0;
            if (_inboxSelected >= actions.Length) _inboxSelected = actions.Length - 1;

            for (int i = 0; i < actions.Length; i++)
            {
                int ay = yCur + i * 56;
                bool sel = i == _inboxSelected;
                Color bg = sel ? SP_BgRowSel : SP_BgRow;
                SP_Rect(20, ay, 480, 48, bg);
                Color fgc = sel ? Color.Black : SP_Fg;
                SP_Text((i + 1).ToString(), 36, ay + 12, 0.46f, (sel ? Color.Black : SP_Teal), GTA.UI.Alignment.Left);
                SP_Text(actions[i], 80, ay + 12, 0.42f, fgc, GTA.UI.Alignment.Left);
            }

            int hy = yCur + actions.Length * 56 + 12;
            SP_Text("UP/DOWN navigate  ENTER pick  ESC close", 260, hy, 0.28f, SP_Fg2, GTA.UI.Alignment.Center);
        }

        /// <summary>
        /// IsKeyPressed reports whether a key is held, not whether it was just pressed, so without
        /// the 150 ms gap a held key would act on every frame. Escape or Backspace closes the
        /// panel. Keys 1-4 choose and fire a row at once. Up/W and Down/S move the highlight within
        /// 0-3, and Enter fires the highlighted row.
        /// </summary>
        private static void HandleInboxPanelInput()
        {
            int now = 0;
            try { now = GTA.Game.GameTime; } catch { }
            if (now - _inboxLastNavMs < 150) return;
            try
            {
                if (GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Escape) || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Back))
                { CloseInboxPanel(); _inboxLastNavMs = now; return; }

                var keys = new[] { System.Windows.Forms.Keys.D1, System.Windows.Forms.Keys.D2, System.Windows.Forms.Keys.D3, System.Windows.Forms.Keys.D4 };
                for (int i = 0; i < keys.Length; i++)
                {
                    if (GTA.Game.IsKeyPressed(keys[i])) { _inboxSelected = i; FireInboxAction(i); _inboxLastNavMs = now; return; }
                }
                if (GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Up) || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.W))
                { _inboxSelected = Math.Max(0, _inboxSelected - 1); _inboxLastNavMs = now; }
                else if (GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Down) || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.S))
                { _inboxSelected = Math.Min(3, _inboxSelected + 1); _inboxLastNavMs = now; }
                else if (GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Return))
                { FireInboxAction(_inboxSelected); _inboxLastNavMs = now; }
            }
            catch { }
        }

        /// <summary>
        /// Chooses the reply text from the highlighted slot, then sends it to whichever
        /// conversation is selected. Only DM threads can be hostile; contacts always get the
        /// friendly set. Keyboard slots return without sending when the player enters nothing.
        /// Replies are trimmed before storing, but the notification shows the untrimmed text.
        /// </summary>
        private static void FireInboxAction(int idx)
        {
            try
            {
                bool hostile = _selectedDm.HasValue && _selectedDm.Value.Hostile;
                string reply = null;
                if (hostile)
                {
                    switch (idx)
                    {
                        case 0: reply = PickClapback(INBOX_MOCK); break;
                        case 1: reply = PickClapback(CLAPBACK_THREAT); break;
                        case 2: reply = PickClapback(CLAPBACK_BRAG); break;
                        case 3:
                            reply = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "", 280);
                            if (string.IsNullOrWhiteSpace(reply)) return;
                            break;
                    }
                }
                else
                {
                    switch (idx)
                    {
                        case 0: reply = PickClapback(INBOX_FRIENDLY); break;
                        case 1:
                            reply = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "", 280);
                            if (string.IsNullOrWhiteSpace(reply)) return;
                            break;
                        // The location reply puts the zone label from GetCurrentZoneShort into a
                        // fixed sentence, for example "📍 i'm in <zone> rn".
                        case 2: reply = "📍 i'm in " + GetCurrentZoneShort() + " rn"; break;
                        case 3: reply = PickClapback(INBOX_FLIRT); break;
                    }
                }
                if (string.IsNullOrWhiteSpace(reply)) return;

                if (_selectedContact != null)
                {
                    OtbPhoneApp.AddMessage(_selectedContact.Fingerprint, true, reply.Trim());
                    try { UI.Notify("~b~Sent~s~ to " + (_selectedContact.DisplayName ?? "?") + ": ~y~" + reply); } catch { }
                }
                else if (_selectedDm.HasValue)
                {
                    var sDm = _selectedDm.Value;
                    OtbTwitterFeed.OnPlayerSendDM(sDm.Handle, sDm.Name, sDm.Fingerprint, sDm.Archetype, sDm.Gang, sDm.Hostile, reply.Trim());
                    try { UI.Notify("~b~DM sent~s~ to " + (sDm.Name ?? sDm.Handle) + ": ~y~" + reply); } catch { }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PhoneMenu.InboxAction.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// Returns "the block" whenever there is no player character, the zone lookup gives null,
        /// or anything throws.
        /// </summary>
        private static string GetCurrentZoneShort()
        {
            try
            {
                var ped = LSL.player?.Character;
                if (ped == null) return "the block";
                var pos = ped.Position;
                string zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pos);
                return zone ?? "the block";
            }
            catch { return "the block"; }
        }


        /// <summary>
        /// Rebuilds the action list for the current selection each time. The Call item is added
        /// only for phone contacts, not DM threads. Removing the handler before adding it keeps
        /// exactly one subscription no matter how many times this runs.
        /// </summary>
        private static void OpenContactActions()
        {
            try
            {
                ContactActionsMenu.Clear();
                string who = "(unknown)";
                if (_selectedContact != null) who = _selectedContact.DisplayName ?? "(unknown)";
                else if (_selectedDm.HasValue) who = _selectedDm.Value.Name ?? _selectedDm.Value.Handle ?? "(unknown)";

                var header = new NativeUI.UIMenuItem("◉ " + who, "Pick an action.");
                header.Enabled = false;
                ContactActionsMenu.AddItem(header);

                var sendItem = new NativeUI.UIMenuItem("Send message", "Type a message and send.");
                ContactActionsMenu.AddItem(sendItem);
                if (_selectedContact != null)
                {
                    var callItem = new NativeUI.UIMenuItem("Call", "Place a live call.");
                    ContactActionsMenu.AddItem(callItem);
                }
                var viewItem = new NativeUI.UIMenuItem("View conversation", "Read the recent thread.");
                ContactActionsMenu.AddItem(viewItem);

                ContactActionsMenu.OnItemSelect -= ActionsSelectHandler;
                ContactActionsMenu.OnItemSelect += ActionsSelectHandler;
                ContactActionsMenu.RefreshIndex();
                ContactActionsMenu.Visible = true;
            }
            catch { }
        }

        /// <summary>
        /// Dispatches on the visible item text, so these strings must stay identical to the labels
        /// created in OpenContactActions.
        /// </summary>
        private static void ActionsSelectHandler(UIMenu sender, NativeUI.UIMenuItem item, int index)
        {
            try
            {
                string t = item?.Text ?? "";
                if (t == "Send message") { DoSendMessage(); }
                else if (t == "Call") { DoCall(); }
                else if (t == "View conversation") { OpenThreadView(); }
            }
            catch { }
        }

        /// <summary>
        /// Sends typed text to the selected contact or DM thread, with a keyboard limit of 200
        /// characters. Empty or whitespace input sends nothing.
        /// </summary>
        private static void DoSendMessage()
        {
            try
            {
                string reply = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "", 200);
                if (string.IsNullOrWhiteSpace(reply)) return;
                if (_selectedContact != null)
                {
                    OtbPhoneApp.AddMessage(_selectedContact.Fingerprint, true, reply.Trim());
                    try { UI.Notify("~b~Sent~s~ to " + (_selectedContact.DisplayName ?? "?")); } catch { }
                }
                else if (_selectedDm.HasValue)
                {
                    var sDm = _selectedDm.Value;
                    OtbTwitterFeed.OnPlayerSendDM(sDm.Handle, sDm.Name, sDm.Fingerprint, sDm.Archetype, sDm.Gang, sDm.Hostile, reply.Trim());
                    try { UI.Notify("~b~DM sent~s~ to " + (sDm.Name ?? sDm.Handle)); } catch { }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PhoneMenu.SendMessage.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// Calls are possible only for phone contacts. Starting one hides the actions menu and then
        /// every phone menu.
        /// </summary>
        private static void DoCall()
        {
            try
            {
                if (_selectedContact == null) return;
                OtbPhoneApp.StartCallFromMenuPublic(_selectedContact.Fingerprint);
                ContactActionsMenu.Visible = false;
                Close();
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PhoneMenu.Call.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// Rebuilds the conversation list from scratch each time: a disabled header, up to the 20
        /// newest messages shown oldest to newest, and a final "+ Send message" row. For example, a
        /// 35-message thread shows indices 15 to 34. Titles use an arrow for direction, the sender
        /// name cut to 14 columns, and the text cut to 49 characters plus an ellipsis; the full
        /// text goes in the description.
        /// </summary>
        private static void OpenThreadView()
        {
            try
            {
                ThreadViewMenu.Clear();
                string who = "(unknown)";
                List<OtbPhoneApp.TextMessage> thread = null;
                List<OtbTwitterFeed.DirectMessage> dmThread = null;

                if (_selectedContact != null)
                {
                    who = _selectedContact.DisplayName ?? "(unknown)";
                    thread = OtbPhoneApp.GetThread(_selectedContact.Fingerprint);
                }
                else if (_selectedDm.HasValue)
                {
                    var dm = _selectedDm.Value;
                    who = dm.Name ?? dm.Handle ?? "(unknown)";
                    dmThread = OtbTwitterFeed.GetDmThread(dm.Handle);
                }

                var header = new NativeUI.UIMenuItem("◉ " + who, "Recent messages, oldest first.");
                header.Enabled = false;
                ThreadViewMenu.AddItem(header);

                // Keep up to ~20 most recent so the menu doesn't explode.
                int maxMsgs = 20;

                if (thread != null)
                {
                    // Only show the last ~20 (most recent), oldest first.
                    int start = Math.Max(0, thread.Count - maxMsgs);
                    for (int i = start; i < thread.Count; i++)
                    {
                        var m = thread[i]; if (m == null) continue;
                        string who2 = m.FromPlayer ? "You" : (_selectedContact?.DisplayName ?? "?");
                        string msg = m.Text ?? "";
                        int age = Math.Max(0, GTA.Game.GameTime - m.SentAtGameTime);
                        string trimmed = msg.Length > 50 ? msg.Substring(0, 49) + "…" : msg;
                        string prefix = m.FromPlayer ? "→ " : "← ";
                        var item = new NativeUI.UIMenuItem(prefix + TrimToCol(who2, 14) + ": " + trimmed, msg);
                        item.SetRightLabel(ShortAge(age));
                        ThreadViewMenu.AddItem(item);
                    }
                }
                else if (dmThread != null)
                {
                    int start = Math.Max(0, dmThread.Count - maxMsgs);
                    string threadName = _selectedDm.HasValue ? (_selectedDm.Value.Name ?? _selectedDm.Value.Handle ?? "?") : "?";
                    for (int i = start; i < dmThread.Count; i++)
                    {
                        var d = dmThread[i]; if (d == null) continue;
                        string who2 = d.FromPlayer ? "You" : threadName;
                        string body = d.Body ?? "";
                        int age = Math.Max(0, GTA.Game.GameTime - d.CreatedAtGameTime);
                        string trimmed = body.Length > 50 ? body.Substring(0, 49) + "…" : body;
                        string prefix = d.FromPlayer ? "→ " : "← ";
                        var item = new NativeUI.UIMenuItem(prefix + TrimToCol(who2, 14) + ": " + trimmed, body);
                        item.SetRightLabel(ShortAge(age));
                        ThreadViewMenu.AddItem(item);
                    }
                }

                if (ThreadViewMenu.MenuItems.Count == 0)
                {
                    var empty = new NativeUI.UIMenuItem("(no messages yet)", "Send the first one.");
                    empty.Enabled = false;
                    ThreadViewMenu.AddItem(empty);
                }

                // Send action at the bottom.
                var sendItem = new NativeUI.UIMenuItem("+ Send message", "Type and send to this contact.");
                sendItem.SetRightLabel("compose");
                ThreadViewMenu.AddItem(sendItem);

                // Removing the handler before adding it keeps exactly one subscription across
                // repeated opens.
                ThreadViewMenu.OnItemSelect -= ThreadViewSelectHandler;
                ThreadViewMenu.OnItemSelect += ThreadViewSelectHandler;
                ThreadViewMenu.RefreshIndex();

                // Put cursor on "+ Send message" (last item)
                try
                {
                    // The cursor starts on the last row, the send action, so composing is one
                    // press away.
                    int lastIdx = ThreadViewMenu.MenuItems.Count - 1;
                    ThreadViewMenu.CurrentSelection = Math.Max(0, lastIdx);
                }
                catch { }

                ThreadViewMenu.Visible = true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PhoneMenu.OpenThread.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// Matches the send row by its label text. After sending it calls OpenThreadView again so
        /// the new message appears at once.
        /// </summary>
        private static void ThreadViewSelectHandler(UIMenu sender, NativeUI.UIMenuItem item, int index)
        {
            try
            {
                if (item == null) return;
                var txt = item.Text ?? "";
                if (txt == "+ Send message")
                {
                    DoSendMessage();
                    OpenThreadView();
                }
            }
            catch { }
        }

        // ================================================================
        // STREETS — Twitter timeline
        // ================================================================
        private static void RebuildStreets()
        {
            try
            {
                // Clearing _itemIndices with the menu keeps the row-to-tweet map matched to the
                // rows now shown.
                StreetsMenu.Clear();
                _itemIndices.Clear();
                var tweets = OtbTwitterFeed.Recent;
                if (tweets == null || tweets.Count == 0)
                {
                    var em = new NativeUI.UIMenuItem("Timeline empty", "Live the streets. Beef, kills, gossip will all surface here.");
                    em.Enabled = false;
                    StreetsMenu.AddItem(em);
                    StreetsMenu.RefreshIndex();
                    return;
                }

                // Cap to most recent 50 tweets to keep menu manageable
                int show = Math.Min(50, tweets.Count);
                int now = GTA.Game.GameTime;
                for (int i = tweets.Count - 1; i >= tweets.Count - show; i--)
                {
                    var t = tweets[i];
                    if (t == null) continue;
                    string handle = t.AuthorHandle ?? "@anon";
                    string name = t.AuthorName ?? handle;
                    if (name.Length > 26) name = name.Substring(0, 25) + "…";
                    string body = t.Body ?? "";
                    int age = Math.Max(0, now - t.CreatedAtGameTime);
                    // Tweets younger than 30 seconds get a leading dot on the title.
                    bool isFresh = age < 30000;
                    // Grief means hostile, or a non-player, non-hostile tweet containing one of
                    // the mourning phrases (case-insensitive substring match).
                    bool isGrief = t.IsHostile ||
                        (!t.IsPlayer && !t.IsHostile && (body.ToLowerInvariant().Contains("rip ") || body.ToLowerInvariant().Contains("my baby") || body.ToLowerInvariant().Contains("lord why") || body.ToLowerInvariant().Contains("funeral") || body.ToLowerInvariant().Contains("my son") || body.ToLowerInvariant().Contains("my brother")));

                    string title = (isFresh ? "● " : "") + name;
                    string ageStr = ShortAge(age);
                    // Right label priority: OPP, then GRIEF, then the verified mark, then the age
                    // alone. For example, a verified tweet 5 minutes old shows "✓ 5m".
                    string tag = t.IsHostile ? "OPP " + ageStr
                                 : isGrief ? "GRIEF " + ageStr
                                 : t.Verified ? "✓ " + ageStr
                                 : ageStr;

                    var sb2 = new System.Text.StringBuilder();
                    sb2.Append(handle);
                    if (t.Verified) sb2.Append(" · verified");
                    if (!string.IsNullOrEmpty(t.AuthorGang)) sb2.Append(" · ").Append(t.AuthorGang);
                    if (t.IsHostile) sb2.Append(" · HOSTILE");
                    sb2.Append("\n\n");
                    sb2.Append(body);
                    sb2.Append("\n\n♥ ").Append(t.Likes).Append("   ↻ ").Append(t.Retweets);
                    sb2.Append("   · ").Append(OtbPhoneApp.FormatGameTimeRelativePublic(age));
                    string desc = sb2.ToString();

                    var item = new NativeUI.UIMenuItem(title, desc);
                    item.SetRightLabel(tag);
                    if (t.IsHostile) item.SetRightBadge(NativeUI.UIMenuItem.BadgeStyle.Alert);
                    else if (t.MentionsPlayer) item.SetRightBadge(NativeUI.UIMenuItem.BadgeStyle.Star);
                    // Stores the position in Recent so a selection can find its tweet without
                    // searching.
                    _itemIndices[item] = i; // index into OtbTwitterFeed.Recent
                    StreetsMenu.AddItem(item);
                }
                StreetsMenu.RefreshIndex();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("OtbPhoneMenu.RebuildStreets.fail", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Streets timeline tap: opens the clapback panel (or menu) for the tapped tweet.
        /// </summary>
        private static void OnStreetsItemSelect(UIMenu sender, NativeUI.UIMenuItem item, int index)
        {
            try
            {
                int tweetIdx;
                if (!_itemIndices.TryGetValue(item, out tweetIdx)) return;
                if (tweetIdx < 0) return;
                var tweets = OtbTwitterFeed.Recent;
                if (tweets == null || tweetIdx >= tweets.Count) return;
                var t = tweets[tweetIdx];
                if (t == null) return;


                // Set before opening because both the side panel tick and the clapback menu
                // handler read the tweet from this field, not from a parameter.
                _selectedTweetRef = t;
                if (UseSidePanelClapback) OpenClapbackPanel(t);
                else OpenClapbackMenu(t);
            }
            catch { }
        }

        /// <summary>
        /// Open the clapback panel (or menu) for a specific tweet.
        /// </summary>
        public static void OpenClapbackForTweet(OtbTwitterFeed.Tweet t)
        {
            try
            {
                if (t == null) return;
                _selectedTweetRef = t;
                if (UseSidePanelClapback) OpenClapbackPanel(t);
                else OpenClapbackMenu(t);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PhoneMenu.openClapForTweet.fail", ex.Message); } catch { }
            }
        }

        // Persistent clapback menu, created once on first use.
        private static NativeUI.UIMenu _clapbackMenu = null;
        /// <summary>
        /// Chooses between the drawn side panel (true) and the NativeUI clapback menu (false).
        /// </summary>
        public static bool UseSidePanelClapback = true;
        private static bool _sidePanelVisible = false;
        private static OtbTwitterFeed.Tweet _selectedTweetRef = null;
        /// <summary>
        /// Game time when the clapback panel opened; HandleSidePanelInput uses it to ignore picks
        /// and cancels for the first 350 ms.
        /// </summary>
        private static int _sidePanelOpenedAt = 0;
        private static int _spSelected = 0;
        private static int _spLastNavMs = 0;
        /// <summary>
        /// Top-left screen position in pixels of both drawn panels; SP_W and SP_H give their size.
        /// Every SP_Rect and SP_Text coordinate is relative to this point.
        /// </summary>
        private const int SP_ANCHOR_X = 1380;
        private const int SP_ANCHOR_Y = 60;
        private const int SP_W = 520;
        private const int SP_H = 920;
        /// <summary>
        /// FromArgb takes alpha first, so the backgrounds are slightly transparent (238 and 240 of
        /// 255) while the highlight and text colours are fully opaque.
        /// </summary>
        private static readonly Color SP_BG = Color.FromArgb(238, 8, 11, 18);
        private static readonly Color SP_BgRow = Color.FromArgb(240, 16, 22, 34);
        private static readonly Color SP_BgRowSel = Color.FromArgb(255, 0, 168, 124);
        private static readonly Color SP_Teal = Color.FromArgb(255, 31, 224, 168);
        private static readonly Color SP_Red = Color.FromArgb(255, 255, 80, 96);
        private static readonly Color SP_Fg = Color.FromArgb(255, 245, 247, 252);
        private static readonly Color SP_Fg2 = Color.FromArgb(255, 165, 175, 195);
        private static readonly Color SP_Hair = Color.FromArgb(255, 30, 38, 52);

        // Clapback pools for the tweet and DM replies
        private static readonly string[] CLAPBACK_MOCK_VICTIM = new[] {
            "yo your homie ran like a bitch tho","ain't even cry when i hit em",
            "tell his mama i said sorry not sorry","he was screamin'. you wasn't there",
            "that's what u get for sendin him","caught lacking on ur own block. embarrassing",
            "ur funeral fund GoFundMe linked under this 🙏"
        };
        private static readonly string[] CLAPBACK_THREAT = new[] {
            "u next bru. log off won't save u","come outside. i'll wait on ur block",
            "send the addy. send another one","see u in traffic 🚗💨","pull up. won't"
        };
        /// <summary>
        /// Built once when the class's static fields are initialized, so this brag line uses the
        /// player handle as it was then, or "the truth" if it was empty, and does not follow later
        /// changes.
        /// </summary>
        private static readonly string[] CLAPBACK_BRAG = new[] {
            "another one. ain't even reload yet", "this why they call me " + (string.IsNullOrEmpty(OtbTwitterFeed.PlayerHandle) ? "the truth" : OtbTwitterFeed.PlayerHandle),
            "keep sending em. i'll keep dropping em","city know what's up. y'all just slow",
            "check the body count. it's me"
        };
        /// <summary>
        /// Shared random source for every pool pick and brag template.
        /// </summary>
        private static readonly Random _clapRng = new Random();

        // ---------------------------------------------------------------------
        // Clapback varied-pool generators. Pools are randomised each pick so
        // two clapbacks on the same tweet rarely produce identical text.
        // ---------------------------------------------------------------------

        // (1) Violate — generic disrespect. Works against any tweet.
        private static readonly string[] VIOLATE_UNIVERSAL = new[] {
            "who is this nigga even? log off","u know who im is? sit down",
            "this u? on MY timeline? brave","@ me again. dare u",
            "this account smells like loss","who got bro tweeting? get him outta here",
            "another irrelevant nigga in my mentions","@ {{HANDLE}} respectfully kill yaself ✌",
            "i don't even know u and i already don't like u",
            "clown ass nigga. block button working overtime",
            "u tweetin like u eat 3 meals. man down",
            "u look like u snitch for the precinct"
        };

        // (2) Victim-mock — for hostile tweets or tweets about a death or
        // a memorial.
        private static readonly string[] VIOLATE_VICTIM = new[] {
            "yo your homie ran like a bitch tho","ain't even cry when i hit em",
            "tell his mama i said sorry not sorry","he was screamin'. you wasn't there",
            "that's what u get for sendin him","caught lacking on his own block. embarrassing",
            "funeral fund GoFundMe linked under this 🙏",
            "his mama prolly still cookin his plate. tell her save mines",
            "y'all keep that funeral homie on speed dial yet?",
            "he begged. on tape. i'll leak it for the right price"
        };

        // (3) Talk-shit — generic insults, lighter than the violate pool.
        private static readonly string[] TALKSHIT_UNIVERSAL = new[] {
            "corny ass tweet. wyd","who asked u? nobody. that's who",
            "the disrespect is mutual fam","u said all that for what",
            "bro typed THAT and hit post 💀","the bar is on the floor and ur tripping over it",
            "chill bro u sound dumb","u been tweeting all day. job?"
        };

        // (4) Threaten — territorial threats.
        private static readonly string[] THREATEN_UNIVERSAL = new[] {
            "u next bru. log off won't save u","come outside. i'll wait on ur block",
            "send the addy. send another one","see u in traffic 🚗💨","pull up. won't",
            "i know where u post up at. don't make me prove it",
            "keep typing. i'll find ya address by friday","on my mama u funny til we link"
        };

        /// <summary>
        /// Uniform pick; pool must be non-empty, since Next(0) returns 0 and indexing an empty
        /// array would throw.
        /// </summary>
        private static string PickClapback(string[] pool) => pool[_clapRng.Next(pool.Length)];

        private static string ComposeViolate(OtbTwitterFeed.Tweet t)
        {
            string body = (t?.Body ?? "").ToLowerInvariant();
            bool isVictim = t.IsHostile ||
                (!t.IsHostile && (
                    body.Contains("rip ") || body.Contains("my baby") || body.Contains("lord why") ||
                    body.Contains("funeral") || body.Contains("my son") ||
                    body.Contains("my brother") || body.Contains("my baby")
                ));
            string pick = isVictim ? PickClapback(VIOLATE_VICTIM) : PickClapback(VIOLATE_UNIVERSAL);
            return pick.Replace("{{HANDLE}}", t?.AuthorHandle ?? "@anon");
        }

        private static string ComposeTalkShit(OtbTwitterFeed.Tweet t)
        {
            string pick = PickClapback(TALKSHIT_UNIVERSAL);
            return pick.Replace("{{HANDLE}}", t?.AuthorHandle ?? "@anon");
        }

        private static string ComposeThreaten(OtbTwitterFeed.Tweet t)
        {
            string pick = PickClapback(THREATEN_UNIVERSAL);
            return pick.Replace("{{HANDLE}}", t?.AuthorHandle ?? "@anon");
        }

        /// <summary>
        /// Builds a brag from the player's real body count when one is available. When the count is
        /// 0 or less, or reading it throws, it falls back to the fixed CLAPBACK_BRAG pool. With 12
        /// bodies, a template could give "12 bodies. yall still in my mentions tho". One template
        /// uses the notoriety tier instead, which is "" if that read failed.
        /// </summary>
        private static string ComposeBrag(OtbTwitterFeed.Tweet t)
        {
            int bodies = 0;
            try { bodies = OtbPlayerRep.TotalBodies; } catch { }
            string tier = "";
            try { tier = OtbPlayerRep.NotorietyTier; } catch { }
            if (bodies <= 0) return PickClapback(CLAPBACK_BRAG);
            // Pick a brag template + interpolate the player's real body count
            string[] templates = new[] {
                "check the body count. " + bodies + " and counting",
                bodies + " bodies. yall still in my mentions tho",
                "i'm at " + bodies + ". what's bro at? zero?",
                "city know what's up. " + bodies + " witnesses can confirm",
                "keep sending em. i'll keep dropping em. " + bodies + " deep",
                "i'm " + tier + " in this city. yall barely a footnote",
                "my body count taller than y'all rent. " + bodies + " and i'm not slowing down"
            };
            return templates[_clapRng.Next(templates.Length)];
        }

        /// <summary>
        /// Sets the visible flag and the open time. The highlight (_spSelected) is not reset, so it
        /// keeps its row from the last use.
        /// </summary>
        private static void OpenClapbackPanel(OtbTwitterFeed.Tweet t)
        {
            _sidePanelVisible = true;
            try { _sidePanelOpenedAt = GTA.Game.GameTime; } catch { }
            try { UI.Notify("~b~Clapback panel:~s~ press 1-6 or ESC."); } catch { }
        }
        /// <summary>
        /// Clearing _selectedTweetRef as well means TickSidePanel stops drawing, and the clapback
        /// menu handler ignores selections until a new tweet is chosen.
        /// </summary>
        private static void CloseClapbackPanel() { _sidePanelVisible = false; _selectedTweetRef = null; }

        public static void TickSidePanel()
        {
            try
            {
                if (!_sidePanelVisible) return;
                // If the tweet reference has been cleared elsewhere, the panel hides itself
                // instead of drawing without a tweet.
                if (_selectedTweetRef == null) { _sidePanelVisible = false; return; }
                RenderSidePanel(_selectedTweetRef);
                HandleSidePanelInput(_selectedTweetRef);
            }
            catch { }
        }

        // Sidebar-anchored coordinate helpers
        private static void SP_Rect(int rx, int ry, int rw, int rh, Color c)
        {
            try
            {
                // DRAW_RECT positions a rectangle by its centre, so the panel-relative top-left
                // corner is shifted by half the width and height. Example: the full background
                // (0,0,520,920) has its centre at screen pixel (1640, 520) before OtbUiSprites
                // converts it.
                float nx = OtbUiSprites.NormX(SP_ANCHOR_X + rx + rw / 2f);
                float ny = OtbUiSprites.NormY(SP_ANCHOR_Y + ry + rh / 2f);
                float nw = OtbUiSprites.NormW(rw);
                float nh = OtbUiSprites.NormH(rh);
                GTA.Native.Function.Call(GTA.Native.Hash.DRAW_RECT, nx, ny, nw, nh, (int)c.R, (int)c.G, (int)c.B, (int)c.A);
            }
            catch { }
        }

        /// <summary>
        /// Draws one text string at a panel-relative point. Font, scale, colour and shadow must be
        /// set before each BEGIN_TEXT_COMMAND_DISPLAY_TEXT because the native text settings apply
        /// to the next draw only. Right alignment sets the wrap end at the anchor x, so the text
        /// ends there instead of starting there. Null or empty strings draw nothing.
        /// </summary>
        private static void SP_Text(string s, int rx, int ry, float scale, Color c, GTA.UI.Alignment a = GTA.UI.Alignment.Left)
        {
            if (string.IsNullOrEmpty(s)) return;
            try
            {
                float nx = OtbUiSprites.NormX(SP_ANCHOR_X + rx);
                float ny = OtbUiSprites.NormY(SP_ANCHOR_Y + ry);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_FONT, 4);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_SCALE, 0.0f, OtbUiSprites.TextScale(scale));
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_COLOUR, (int)c.R, (int)c.G, (int)c.B, (int)c.A);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_DROP_SHADOW);
                switch (a)
                {
                    case GTA.UI.Alignment.Center:
                        GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_JUSTIFICATION, 0);
                        GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_CENTRE, true);
                        break;
                    case GTA.UI.Alignment.Right:
                        GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_JUSTIFICATION, 2);
                        GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_WRAP, 0.0f, nx);
                        break;
                    default:
                        GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_JUSTIFICATION, 1);
                        break;
                }
                GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                GTA.Native.Function.Call(GTA.Native.Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s);
                GTA.Native.Function.Call(GTA.Native.Hash.END_TEXT_COMMAND_DISPLAY_TEXT, nx, ny);
            }
            catch { }
        }

        /// <summary>
        /// Draws the clapback panel for one tweet each frame: a header, author name, subline (red
        /// for an opponent), the wrapped body in a 220-pixel box, engagement counts, then seven
        /// action rows 64 pixels apart starting at y 462. Row order must match the cases in
        /// FireSidePanelAction. The Like and Retweet labels change to Unlike and Un-RT when the
        /// player has already engaged.
        /// </summary>
        private static void RenderSidePanel(OtbTwitterFeed.Tweet t)
        {
            SP_Rect(0, 0, SP_W, SP_H, SP_BG);
            SP_Rect(0, 0, 6, SP_H, SP_Teal);
            SP_Rect(0, 0, SP_W, 70, SP_BgRow);
            SP_Text("CLAP BACK", 24, 12, 0.78f, SP_Teal, GTA.UI.Alignment.Left);
            SP_Text("press 1-6 / ENTER / ESC", 496, 22, 0.32f, SP_Fg2, GTA.UI.Alignment.Right);
            SP_Rect(0, 70, SP_W, 1, SP_Hair);

            int yCur = 90;
            string who = t.AuthorName ?? "anon";
            string handleLine = t.AuthorHandle ?? "@anon";
            SP_Text(who, 24, yCur, 0.62f, SP_Fg, GTA.UI.Alignment.Left);
            yCur += 44;
            string sub = handleLine;
            if (!string.IsNullOrEmpty(t.AuthorGang)) sub += "  ·  " + t.AuthorGang;
            if (t.Verified) sub += "  ·  VERIFIED";
            if (t.IsHostile) sub += "  ·  OPP";
            SP_Text(sub, 24, yCur, 0.32f, t.IsHostile ? SP_Red : SP_Fg2, GTA.UI.Alignment.Left);
            yCur += 38;
            // Tweet body (wrapped manually)
            SP_Rect(20, yCur, 480, 220, SP_BgRow);
            string bodyText = t.Body ?? "";
            WrapAndDraw(bodyText, 32, yCur + 14, 456, 0.38f, SP_Fg);
            yCur += 240;
            int age = 0;
            try { age = Math.Max(0, GTA.Game.GameTime - t.CreatedAtGameTime); } catch { }
            SP_Text("♥ " + t.Likes + "    ↻ " + t.Retweets + "    " + OtbPhoneApp.FormatGameTimeRelativePublic(age), 24, yCur, 0.34f, SP_Fg2, GTA.UI.Alignment.Left);
            yCur += 50;

            // Action rows
            string body = (bodyText ?? "").ToLowerInvariant();
            bool isVictim = !t.IsHostile && !t.IsPlayer && (
                body.Contains("rip ") || body.Contains("my baby") || body.Contains("lord why") ||
                body.Contains("funeral") || body.Contains("my son") || body.Contains("my brother"));
            // 1. VIOLATE, 2. Talk shit, 3. Brag, 4. Threaten, 5. Custom,
            // 6. Like / 7. Retweet — engagement toggles
            string[] actions = new[] {
                "VIOLATE — max disrespect",
                "Talk shit",
                "Brag about bodies",
                "Threaten",
                "Type my own reply",
                OtbTwitterFeed.IsLikedByPlayer(t) ? "Unlike   ♥ " + t.Likes : "Like   ♥ " + t.Likes,
                OtbTwitterFeed.IsRetweetedByPlayer(t) ? "Un-RT   ↻ " + t.Retweets : "Retweet   ↻ " + t.Retweets
            };
            // Every row is currently selectable, so the skip loop below changes nothing; a false
            // entry would move the highlight forward, wrapping around, to the next selectable row.
            bool[] selectable = new[] { true, true, true, true, true, true, true };
            if (_spSelected < 0) _spSelected = 0;
            if (_spSelected >= actions.Length) _spSelected = actions.Length - 1;
            // skip non-selectable rows
            if (!selectable[_spSelected])
            {
                for (int fwd = 0; fwd < actions.Length; fwd++)
                {
                    int idx = (_spSelected + fwd) % actions.Length;
                    if (selectable[idx]) { _spSelected = idx; break; }
                }
            }

            for (int i = 0; i < actions.Length; i++)
            {
                int ay = yCur + i * 64;
                bool sel = i == _spSelected;
                Color bg = sel ? SP_BgRowSel : SP_BgRow;
                SP_Rect(20, ay, 480, 56, bg);
                Color fgc = sel ? Color.Black : (selectable[i] ? SP_Fg : SP_Fg2);
                SP_Text((i + 1).ToString(), 36, ay + 14, 0.46f, (sel ? Color.Black : SP_Teal), GTA.UI.Alignment.Left);
                SP_Text(actions[i], 80, ay + 14, 0.42f, fgc, GTA.UI.Alignment.Left);
            }

            int hy = yCur + actions.Length * 64 + 20;
            SP_Text("UP/DOWN to navigate  ENTER to pick  ESC to cancel", 260, hy, 0.30f, SP_Fg2, GTA.UI.Alignment.Center);
        }

        /// <summary>
        /// Splits text into lines of about maxWidth/11 characters (456 gives 41, with a minimum of
        /// 20) and draws them 28 pixels apart. Each cut goes at the last space within the first 41
        /// characters. If that space is before index 10, or there is none, the line is cut hard at
        /// 41. Leading spaces are trimmed from each following line. At most 8 lines are drawn; the
        /// rest is dropped.
        /// </summary>
        private static void WrapAndDraw(string text, int x, int y, int maxWidth, float scale, Color color)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Very naive wrap at maxWidth/11 chars per line (sidebar at scale 0.38)
            int charsPerLine = Math.Max(20, maxWidth / 11);
            var lines = new List<string>();
            var raw = text;
            while (raw.Length > 0 && lines.Count < 8)
            {
                if (raw.Length <= charsPerLine)
                {
                    lines.Add(raw);
                    break;
                }
                int breakAt = raw.LastIndexOf(' ', Math.Min(charsPerLine, raw.Length - 1), Math.Min(charsPerLine, raw.Length - 1));
                if (breakAt < 10) breakAt = charsPerLine;
                lines.Add(raw.Substring(0, breakAt));
                raw = raw.Substring(breakAt).TrimStart();
            }
            for (int i = 0; i < lines.Count; i++)
            {
                SP_Text(lines[i], x, y + i * 28, scale, color, GTA.UI.Alignment.Left);
            }
        }

        /// <summary>
        /// Throttled to one action per 150 ms because IsKeyPressed reports held keys. Keyboard and
        /// gamepad are both read: pad cancel, Escape or Backspace closes, keys 1-6 fire the first
        /// six rows at once, and up, down and accept move or fire. The seventh row (Retweet) is
        /// reached only by moving down, which stops at index 6. Movement works during the first 350
        /// ms, but cancel, number picks and accept do not.
        /// </summary>
        private static void HandleSidePanelInput(OtbTwitterFeed.Tweet t)
        {
            int now = 0;
            try { now = GTA.Game.GameTime; } catch { }
            // 150ms nav throttle.
            if (now - _spLastNavMs < 150) return;
            // Skip cancel/pick input in the first 350ms after the panel opens.
            bool justOpened = (now - _sidePanelOpenedAt) < 350;
            try
            {
                // Cancel — pad cancel controls or ESC / Backspace.
                GTA.Control[] cancelCtls = new[] { GTA.Control.PhoneCancel, GTA.Control.FrontendCancel };
                if (!justOpened)
                {
                    foreach (var ctl in cancelCtls)
                    {
                        try { if (GTA.Game.IsControlJustPressed(ctl)) { CloseClapbackPanel(); _spLastNavMs = now; return; } } catch { }
                    }
                }
                if (!justOpened && (GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Escape) || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Back))) { CloseClapbackPanel(); _spLastNavMs = now; return; }

                // Number key shortcuts
                var keys = new[] {
                    System.Windows.Forms.Keys.D1, System.Windows.Forms.Keys.D2,
                    System.Windows.Forms.Keys.D3, System.Windows.Forms.Keys.D4,
                    System.Windows.Forms.Keys.D5, System.Windows.Forms.Keys.D6
                };
                if (!justOpened)
                {
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (GTA.Game.IsKeyPressed(keys[i])) { _spSelected = i; FireSidePanelAction(t, i); _spLastNavMs = now; return; }
                    }
                }

                bool padUpNav   = false, padDownNav  = false, padEnterNav  = false;
                try { padUpNav = GTA.Game.IsControlJustPressed(GTA.Control.PhoneUp) || GTA.Game.IsControlJustPressed(GTA.Control.FrontendUp); } catch { }
                try { padDownNav = GTA.Game.IsControlJustPressed(GTA.Control.PhoneDown) || GTA.Game.IsControlJustPressed(GTA.Control.FrontendDown); } catch { }
                try { padEnterNav = GTA.Game.IsControlJustPressed(GTA.Control.PhoneSelect) || GTA.Game.IsControlJustPressed(GTA.Control.FrontendAccept); } catch { }
                if (padUpNav || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Up) || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.W))
                { _spSelected = Math.Max(0, _spSelected - 1); _spLastNavMs = now; }
                else if (padDownNav || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Down) || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.S))
                { _spSelected = Math.Min(6, _spSelected + 1); _spLastNavMs = now; }
                else if (!justOpened && (padEnterNav || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Return)))
                { FireSidePanelAction(t, _spSelected); _spLastNavMs = now; }
            }
            catch { }
        }

        /// <summary>
        /// Slots 0-3 build text from the pools, 4 opens the keyboard (up to 280 characters, nothing
        /// sent if blank), and 5-6 toggle like or retweet and return while leaving the panel open
        /// so the updated counts show. A reply that is sent closes the panel.
        /// </summary>
        private static void FireSidePanelAction(OtbTwitterFeed.Tweet t, int actionIdx)
        {
            try
            {
                string reply = null;
                switch (actionIdx)
                {
                    case 0: reply = ComposeViolate(t); break;
                    case 1: reply = ComposeTalkShit(t); break;
                    case 2: reply = ComposeBrag(t); break;
                    case 3: reply = ComposeThreaten(t); break;
                    case 4:
                        reply = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "", 280);
                        if (string.IsNullOrWhiteSpace(reply)) return;
                        break;
                    case 5:
                        try { OtbTwitterFeed.ToggleLike(t); } catch { }
                        try { UI.Notify("~b~Toggled like~s~ on " + (t.AuthorHandle ?? "@anon")); } catch { }
                        return;
                    case 6:
                        try { OtbTwitterFeed.ToggleRetweet(t); } catch { }
                        try { UI.Notify("~b~Toggled RT~s~ on " + (t.AuthorHandle ?? "@anon")); } catch { }
                        return;
                }
                if (!string.IsNullOrWhiteSpace(reply))
                {
                    OtbTwitterFeed.OnPlayerReplyToTweet(reply.Trim(), t);
                    try { UI.Notify("~b~Reply sent~s~ to " + (t.AuthorHandle ?? "@anon") + ": ~y~" + reply); } catch { }
                    CloseClapbackPanel();
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PhoneMenu.SidePanelAction.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// Lazily creates the persistent clapback menu, then refills it for tweet t. The victim
        /// test here is narrower than in the side panel: hostile, or the body contains "rip ", "my
        /// baby" or "my son". Only then does "Mock victim" appear. Each row is tagged in _itemTags
        /// so OnClapbackSelect can route it.
        /// </summary>
        private static void OpenClapbackMenu(OtbTwitterFeed.Tweet t)
        {
            try
            {
                // Lazy-create the persistent clapback menu.
                if (_clapbackMenu == null)
                {
                    // The menu is added to the pool with no parent link, so it is opened by
                    // setting Visible directly.
                    _clapbackMenu = new UIMenu("Clapback", "");
                    LSL.TrySetBanner(_clapbackMenu, "banner_ontheblock.png");
                    LSL.LsMenuPool.Add(_clapbackMenu);
                    _clapbackMenu.OnItemSelect += OnClapbackSelect;
                }
                _clapbackMenu.Clear();
                string name = TrimToCol(t.AuthorName ?? t.AuthorHandle ?? "@anon", 26);
                string body = t.Body ?? "";
                string headerDesc = t.AuthorHandle + "\n\n" + body;
                var header = new NativeUI.UIMenuItem("Clap back at " + name, headerDesc);
                header.Enabled = false;
                _clapbackMenu.AddItem(header);

                bool isVictim = t.IsHostile || ((t.Body ?? "").ToLowerInvariant().Contains("rip ") ||
                                                   (t.Body ?? "").ToLowerInvariant().Contains("my baby") ||
                                                   (t.Body ?? "").ToLowerInvariant().Contains("my son"));
                if (isVictim)
                {
                    var mock = new NativeUI.UIMenuItem("Mock victim", "Talk shit about the homie/family member they just lost. Maximum disrespect.");
                    mock.SetLeftBadge(NativeUI.UIMenuItem.BadgeStyle.Alert);
                    _itemTags[mock] = "mock";
                    _clapbackMenu.AddItem(mock);
                }
                var threat = new NativeUI.UIMenuItem("Threaten", "Promise them they're next. Demand they pull up.");
                _itemTags[threat] = "threat";
                _clapbackMenu.AddItem(threat);

                var brag = new NativeUI.UIMenuItem("Brag", "Boast about the body count. Stunt on the timeline.");
                _itemTags[brag] = "brag";
                _clapbackMenu.AddItem(brag);

                var custom = new NativeUI.UIMenuItem("Type my own reply", "Open the keyboard and type freeform.");
                _itemTags[custom] = "custom";
                _clapbackMenu.AddItem(custom);

                // Engagement quick-actions right from the clapback menu
                string likeLabel = OtbTwitterFeed.IsLikedByPlayer(t) ? "Unlike" : "Like";
                var like = new NativeUI.UIMenuItem(likeLabel, "Toggle like.");
                like.SetRightLabel("♥ " + t.Likes);
                _itemTags[like] = "like";
                _clapbackMenu.AddItem(like);

                string rtLabel = OtbTwitterFeed.IsRetweetedByPlayer(t) ? "Un-retweet" : "Retweet";
                var rt = new NativeUI.UIMenuItem(rtLabel, "Toggle retweet.");
                rt.SetRightLabel("↻ " + t.Retweets);
                _itemTags[rt] = "rt";
                _clapbackMenu.AddItem(rt);

                _clapbackMenu.RefreshIndex();
                _clapbackMenu.Visible = true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PhoneMenu.Clapback.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// Routes a clapback row by its tag using _selectedTweetRef. If the panel path has already
        /// cleared that reference, or the row's tag was removed when RebuildInbox cleared
        /// _itemTags, the selection does nothing. Like and retweet toggle and close the menu at
        /// once; text replies close it only after a non-blank reply is sent.
        /// </summary>
        private static void OnClapbackSelect(NativeUI.UIMenu sender, NativeUI.UIMenuItem item, int index)
        {
            try
            {
                if (_selectedTweetRef == null) return;
                string tag;
                if (!_itemTags.TryGetValue(item, out tag)) return;

                var t = _selectedTweetRef;
                string reply = null;
                switch (tag)
                {
                    case "mock":
                        reply = PickClapback(CLAPBACK_MOCK_VICTIM);
                        break;
                    case "threat":
                        reply = PickClapback(CLAPBACK_THREAT);
                        break;
                    case "brag":
                        reply = PickClapback(CLAPBACK_BRAG);
                        break;
                    case "custom":
                        // An empty keyboard result returns before sending, so the menu stays open.
                        reply = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "", 280);
                        if (string.IsNullOrWhiteSpace(reply)) return;
                        break;
                    case "like":
                        try { OtbTwitterFeed.ToggleLike(t); }
                        catch { }
                        try { UI.Notify("~b~Toggled like~s~ on " + (t.AuthorHandle ?? "@anon")); } catch { }
                        _clapbackMenu.Visible = false;
                        return;
                    case "rt":
                        try { OtbTwitterFeed.ToggleRetweet(t); }
                        catch { }
                        try { UI.Notify("~b~Toggled RT~s~ on " + (t.AuthorHandle ?? "@anon")); } catch { }
                        _clapbackMenu.Visible = false;
                        return;
                }
                if (!string.IsNullOrWhiteSpace(reply))
                {
                    OtbTwitterFeed.OnPlayerReplyToTweet(reply.Trim(), t);
                    try { UI.Notify("~b~Reply sent~s~ to " + (t.AuthorHandle ?? "@anon") + ": ~y~" + reply); } catch { }
                    _clapbackMenu.Visible = false;
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PhoneMenu.ClapbackSel.fail", ex.Message); } catch { } }
        }

        // ================================================================
        // PEOPLE — address book of everyone the player has met,
        // via OtbPhoneApp.BuildRosterPublic.
        // ================================================================
        private static void RebuildPeople()
        {
            try
            {
                PeopleMenu.Clear();
                // Lists the roster in the order OtbPhoneApp returns it; this menu has no select
                // handler, so rows are for reading only.
                var roster = OtbPhoneApp.BuildRosterPublic();
                if (roster == null || roster.Count == 0)
                {
                    var em = new NativeUI.UIMenuItem("You haven't met anyone yet.", "Build your rep on the block - deal, survive, make a name.");
                    em.Enabled = false;
                    PeopleMenu.AddItem(em);
                    PeopleMenu.RefreshIndex();
                    return;
                }

                foreach (var r in roster)
                {
                    string name = TrimToCol(r.DisplayName ?? "(unknown)", 28);
                    // Tag priority: "GF" for the Girlfriend tier, else "#" when a number is known,
                    // else nothing, in which case the right label is only the age.
                    string tag = r.BootyTier == "Girlfriend" ? "GF" :
                                  r.HasPhone ? "#" : "";
                    int ageMs = Math.Max(0, GTA.Game.GameTime - r.LastSeenGameTime);
                    string age = ShortAge(ageMs);
                    string right = string.IsNullOrEmpty(tag) ? age : tag + " · " + age;
                    string meta = "Met " + OtbPhoneApp.FormatGameTimeRelativePublic(ageMs) +
                                   (string.IsNullOrEmpty(r.Zone) ? "" : "  ·  " + r.Zone) +
                                   (r.HasPhone ? "  ·  has number" : "");
                    var item = new NativeUI.UIMenuItem(name, meta);
                    item.SetRightLabel(right);
                    PeopleMenu.AddItem(item);
                }
                PeopleMenu.RefreshIndex();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("OtbPhoneMenu.RebuildPeople.fail", ex.Message); } catch { }
            }
        }

        // ================================================================
        // FEED — most recent tweets
        // ================================================================
        private static void RebuildFeed()
        {
            try
            {
                FeedMenu.Clear();
                var tweets = OtbTwitterFeed.Recent;
                if (tweets == null || tweets.Count == 0)
                {
                    var em = new NativeUI.UIMenuItem("Nothing in the feed.", "Wait for the city to post.");
                    em.Enabled = false;
                    FeedMenu.AddItem(em);
                    FeedMenu.RefreshIndex();
                    return;
                }
                // Newest first, capped at 30. Unlike Streets, it has no index map or select
                // handler, so rows only show details.
                int show = Math.Min(30, tweets.Count);
                for (int i = tweets.Count - 1; i >= tweets.Count - show; i--)
                {
                    var t = tweets[i];
                    if (t == null) continue;
                    string name = TrimToCol(t.AuthorName ?? t.AuthorHandle ?? "@anon", 26);
                    string body = t.Body ?? "";
                    int age = Math.Max(0, GTA.Game.GameTime - t.CreatedAtGameTime);
                    string desc = t.AuthorHandle + "\n\n" + body + "\n\n♥ " + t.Likes + "   · " + OtbPhoneApp.FormatGameTimeRelativePublic(age);
                    var item = new NativeUI.UIMenuItem(name, desc);
                    item.SetRightLabel(ShortAge(age));
                    FeedMenu.AddItem(item);
                }
                FeedMenu.RefreshIndex();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("OtbPhoneMenu.RebuildFeed.fail", ex.Message); } catch { }
            }
        }

        // ================================================================
        // NOTIFICATIONS — engagement with player's tweets
        // ================================================================
        private static void RebuildNotifications()
        {
            try
            {
                NotificationsMenu.Clear();
                // Asks for up to 60 notifications, the same limit UpdateRootBadges uses for the
                // Notifications count.
                var items = OtbTwitterFeed.GetNotifications(60);
                if (items == null || items.Count == 0)
                {
                    var em = new NativeUI.UIMenuItem("No notifications.", "Post something to stir the city.");
                    em.Enabled = false;
                    NotificationsMenu.AddItem(em);
                    NotificationsMenu.RefreshIndex();
                    return;
                }
                foreach (var n in items)
                {
                    string name = TrimToCol(n.ActorName ?? "?", 22);
                    // Kinds other than reply, quote and mention are shown as likes, with a heart
                    // icon and "liked your tweet".
                    string icon = n.Kind == "reply" ? "REP" : n.Kind == "quote" ? "QT" : n.Kind == "mention" ? "@" : "♥";
                    string verb = n.Kind == "reply" ? "replied to your tweet"
                               : n.Kind == "quote" ? "quoted you"
                               : n.Kind == "mention" ? "mentioned you"
                               : "liked your tweet";
                    int age = Math.Max(0, GTA.Game.GameTime - n.Time);
                    string title = icon + " " + name;
                    string sub = n.RefTweet?.Body ?? "";
                    string desc = name + " " + verb + "\n\n\"" + sub + "\"\n\n" + OtbPhoneApp.FormatGameTimeRelativePublic(age);
                    var item = new NativeUI.UIMenuItem(title, desc);
                    item.SetRightLabel(ShortAge(age));
                    NotificationsMenu.AddItem(item);
                }
                NotificationsMenu.RefreshIndex();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("OtbPhoneMenu.RebuildNotifs.fail", ex.Message); } catch { }
            }
        }

        // ================================================================
        // HELPERS — age string, follower count, col trim
        // ================================================================
        private static string ShortAge(int dtMs)
        {
            // Converts milliseconds to one unit, rounding down, for example 90000 gives "1m",
            // 5400000 gives "1h" and 86400000 gives "1d". Negative input counts as 0, which gives
            // "0s".
            if (dtMs < 0) dtMs = 0;
            int s = dtMs / 1000;
            if (s < 60) return s + "s";
            int m = s / 60;
            if (m < 60) return m + "m";
            int h = m / 60;
            if (h < 24) return h + "h";
            return (h / 24) + "d";
        }

        /// <summary>
        /// Below 1000 the exact count is shown. Above that, one decimal place and a K or M suffix:
        /// 1534 gives "1.5K" and 2500000 gives "2.5M".
        /// </summary>
        private static string FormatFollowers(int n)
        {
            if (n < 1000) return n.ToString();
            if (n < 1000000) return (n / 1000.0).ToString("0.0") + "K";
            return (n / 1000000.0).ToString("0.0") + "M";
        }

        /// <summary>
        /// The result is never longer than max for max of 2 or more: "abcdefghij" with max 5 gives
        /// "abcd…". Null or empty input gives "".
        /// </summary>
        private static string TrimToCol(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= max ? s : s.Substring(0, Math.Max(1, max - 1)) + "…";
        }
    }
}
