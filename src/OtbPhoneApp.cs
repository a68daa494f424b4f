/*
 * Runs the phone's text-messaging side: per-contact message threads keyed by NPC fingerprint,
 * invites and meetups with contacts, avatar drawing, and snapshots read by the web phone view. All
 * thread data lives in threadsByFingerprint, and every read or write of it takes a lock on that
 * dictionary, so background reply tasks, web snapshots and the main thread can share it.
 * Timestamps come from a cached game time that RefreshMainThreadCache copies on the main thread,
 * so it must be called regularly for message ages to advance. Player texts go through
 * SendTextToContactPublic, which stores the text, checks it against a pending invite, and
 * otherwise fetches a contact reply on a worker task. Saving to disk is pushed onto the main
 * thread through OtbMainThread, while Save and Load turn the thread store into and out of XML.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    // Phone app: contact text threads, invites and meetups, avatar drawing
    // and the snapshots used by the web phone view.
    internal static partial class OtbPhoneApp
    {
        private const int MAX_MESSAGES_PER_THREAD = 50;

        // Headshot generation can spawn helper peds near the player, so it
        // stays disabled and contacts use the fallback avatars.
        private const bool ENABLE_CONTACT_HEADSHOT_GENERATION = false;

        // Opens the Twitter / X board at the top of the feed.
        public static void OpenTwitterView()
        {
            // The notification has its own try block, so a failed notify still leaves the view
            // switched and scrolled to the top.
            try
            {
                state = AppState.Twitter;
                twitterScrollOffset = 0; // start at the top of the feed
                try { UI.Notify("~b~Twitter~s~ opened — Tab to cycle views, T to compose."); } catch { }
            }
            catch { /* best-effort */ }
        }

        // Inbound-text cadence.
        private const int INBOUND_CHECK_INTERVAL_MS = 90000; // 90 seconds
        /// <summary>
        /// Only the interval and cooldown values are declared here; any code that reads them is
        /// outside these members.
        /// </summary>
        private const int INBOUND_MIN_COOLDOWN_MS = 480000; // 8 minutes cooldown

        // Reference screen size used to convert pixels to native screen units.
        private const float REF_W = 1920f;
        private const float REF_H = 1080f;

        private const int V4_W = 1100;
        private const int V4_H = 1020;
        private const int V4_TOP_H = 90;
        private const int V4_AX = 410;
        private const int V4_AY = 30;
        public const int V4_ROW_H = 110;

        private const int V3_ANCHOR_X = 1300;
        private const int V3_ANCHOR_Y = 60;
        private const int V3_W = 580;
        private const int V3_H = 920;

        private const int CD_W = 580;          // panel width
        private const int CD_H = 920;          // panel height
        private const int CD_STATUS_H = 32;
        private const int TAB_BAR_H = 64;      // ribbon tab-bar height

        /// <summary>
        /// Throttled pump for headshot jobs. Because the enable flag is a false constant, each run
        /// that gets past the throttle only releases leftover jobs, logs the disabled state once,
        /// and returns.
        /// </summary>
        private static void PumpHeadshotJobs()
        {
            int now = Environment.TickCount;
            // Runs at most once per 200 ms of tick time; zero means it has not run yet, so the
            // first call always passes.
            if (lastHeadshotPumpAtMs != 0 && (now - lastHeadshotPumpAtMs) < 200) return;
            lastHeadshotPumpAtMs = now;

            if (!ENABLE_CONTACT_HEADSHOT_GENERATION)
            {
                // Cleanup BEFORE setting the disabled flag so any leftover
                // jobs are released.
                if (activeHeadshotJobs.Count > 0)
                    CleanupHeadshotJobs("disabled", false);

                // The flag makes the disabled log line appear once per session rather than on
                // every pump.
                if (!loggedHeadshotGenerationDisabled)
                {
                    loggedHeadshotGenerationDisabled = true;
                    try
                    {
                        OtbCrashTrail.Log("Phone.headshot.disabled", "using fallback contact avatars");
                    }
                    catch { }
                }
                return;
            }
        }

        /// <summary>
        /// Releases every active headshot job and empties the job table. When skipNatives is true,
        /// only the table is cleared and no game calls are made.
        /// </summary>
        private static void CleanupHeadshotJobs(string reason, bool skipNatives = false)
        {
            try
            {
                // Iterates a copy of the values, so clearing the table afterwards cannot disturb
                // the loop.
                var jobs = new List<HeadshotJob>(activeHeadshotJobs.Values);
                foreach (HeadshotJob job in jobs)
                {
                    if (job == null) continue;
                    if (!skipNatives)
                    {
                        // When skipNatives is set only the C#-side state is released.
                        try
                        {
                            // Each release step has its own try block, so a failing unregister
                            // still lets the temporary ped delete and the model release run, and
                            // one bad job does not stop the rest.
                            if (job.HeadshotHandle != 0)
                                Function.Call(Hash.UNREGISTER_PED_HEADSHOT, job.HeadshotHandle);
                        }
                        catch { }

                        try
                        {
                            if (job.TempPed != null && job.TempPed.Exists())
                                job.TempPed.Delete();
                        }
                        catch { }

                        try
                        {
                            if (job.ModelHash != 0)
                                Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, job.ModelHash);
                        }
                        catch { }
                    }
                }

                // The table is cleared after the loop whether or not the native calls succeeded,
                // so failed jobs are dropped from tracking and not retried.
                activeHeadshotJobs.Clear();
                try { OtbCrashTrail.Log("Phone.headshot.cleanup", reason ?? ""); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws a contact's game-rendered headshot when its texture
        /// dictionary is loaded; otherwise draws the initial-letter placeholder.
        /// </summary>
        private static void DrawAvatar(OtbCore.NpcRecord rec, int px, int py, int size)
        {
            // Stays false unless the sprite draw call returns without throwing; any failure along
            // the way falls through to the letter tile.
            bool drewHead = false;
            try
            {
                if (rec != null &&
                    !string.IsNullOrEmpty(rec.HeadshotTxd))
                {
                    bool loaded = false;
                    try
                    {
                        // The dictionary is requested on every draw and used only once loaded, so
                        // the first frames of a new contact show the placeholder until streaming
                        // finishes.
                        Function.Call(
                            Hash.REQUEST_STREAMED_TEXTURE_DICT,
                            rec.HeadshotTxd,
                            false);
                    }
                    catch { }
                    try { loaded = Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, rec.HeadshotTxd); } catch { }
                    if (loaded)
                    {
                        // Positions are given in 1920x1080 reference pixels and converted to the
                        // centre-based, 0-to-1 units that DRAW_SPRITE expects. For example px=100,
                        // py=200, size=80 gives cx=140/1920≈0.073, cy=240/1080≈0.222, w≈0.042 and
                        // h≈0.074.
                        float cx = (px + size / 2f) / REF_W;
                        float cy = (py + size / 2f) / REF_H;
                        float w = size / REF_W;
                        float h = size / REF_H;
                        try
                        {
                            Function.Call(
                                Hash.DRAW_SPRITE,
                                rec.HeadshotTxd,
                                rec.HeadshotTxd,
                                cx, cy, w, h,
                                0f,
                                255, 255, 255, (int)255);
                            drewHead = true;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            if (!drewHead)
            {
                // A null record gets a fixed colour and "?" as its letter; otherwise the colour
                // comes from AvatarColorForRecord, and the letter is the first character of the
                // assigned name in upper case.
                System.Drawing.Color bg = rec != null ? AvatarColorForRecord(rec) : System.Drawing.Color.FromArgb(255, V4_TOP_H, 100, 120);
                DrawRect(px, py, size, size, bg);
                string initial = rec != null && !string.IsNullOrEmpty(rec.AssignedName)
                    ? rec.AssignedName.Substring(0, 1).ToUpper()
                    : "?";
                // Glyph scale clamped to what the tile fits.
                float scale = size / 80f;
                // Worked values: size 48 gives 0.6; size 110 gives 1.375, clamped down to 0.75;
                // size 20 gives 0.25, raised to 0.36.
                if (scale > 0.75f) scale = 0.75f;
                if (scale < 0.36f) scale = 0.36f;
                // The glyph is centred horizontally and placed a fifth of the way down the tile.
                DrawText(initial,
                    px + size / 2, py + size / 5,
                    scale, TextPrimary, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center);
            }
        }

        public static void RefreshMainThreadCache()
        {
            // Caches the game time on the main thread so background threads
            // can read it without calling into the game.
            try { cachedGameTime = GTA.Game.GameTime; } catch { }
        }

        /// <summary>
        /// Reads the cached game time; safe from any thread.
        /// </summary>
        private static int CachedGameTime()
        {
            // Volatile.Read makes a worker thread see the latest value the main thread wrote,
            // rather than a stale cached copy.
            return Volatile.Read(ref cachedGameTime);
        }

        // Closes the phone and resets all input state on a world transition.
        public static void ForceCloseForWorldTransition(string reason = "")
        {
            // Every key-held flag is reset, so no input state from the old session carries into
            // the next one.
            try
            {
                state = AppState.Closed;
                dictating = false;
                toggleKeyHeldLastFrame = false;
                upKeyHeldLastFrame = false;
                downKeyHeldLastFrame = false;
                enterKeyHeldLastFrame = false;
                escKeyHeldLastFrame = false;
                tKeyHeldLastFrame = false;
                tabKeyHeldLastFrame = false;
                rKeyHeldLastFrame = false;
                lKeyHeldLastFrame = false;
                yKeyHeldLastFrame = false;
                fKeyHeldLastFrame = false;
                mKeyHeldLastFrame = false;

                // Skip natives on world transition; only C#-side state is released.
                try { CleanupHeadshotJobs("world-transition:" + reason, true); } catch { }

                // Each close step is wrapped on its own, so a failing menu close still lets the
                // crash-trail entry be written.
                try { OtbPhoneMenu.Close(); } catch { }
                try { OtbCrashTrail.Log("Phone.forceClose", reason ?? ""); } catch { }
            }
            catch { }
        }

        // -------------------------------- Thread storage ----------------------

        // Returns the list for `fingerprint`, creating it if needed. Caller
        // MUST already hold the lock on threadsByFingerprint.
        private static List<TextMessage> GetOrCreateThreadLocked(string fingerprint)
        {
            // A lookup for an unknown fingerprint adds an empty list to the store as a side
            // effect. Snapshots and Save skip empty lists, so these entries are never shown or
            // written.
            List<TextMessage> thread;
            if (!threadsByFingerprint.TryGetValue(fingerprint, out thread))
            {
                thread = new List<TextMessage>();
                threadsByFingerprint[fingerprint] = thread;
            }
            return thread;
        }

        // Returns a CLONED copy of the thread for the given fingerprint, or
        // an empty list if none exists. Clones happen under the lock so the
        // caller can iterate the returned list without contention.
        public static List<TextMessage> GetThread(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return new List<TextMessage>();
            lock (threadsByFingerprint)
            {
                // The copy is taken while the lock is held. The caller can enumerate it while
                // other threads keep adding messages, though the TextMessage objects inside are
                // shared, not copied.
                return new List<TextMessage>(GetOrCreateThreadLocked(fingerprint));
            }
        }

        /// <summary>
        /// Thin wrappers that let other classes reach the private time-formatting and on-screen
        /// keyboard helpers.
        /// </summary>
        public static string FormatGameTimeRelativePublic(int dtMs) => FormatGameTimeRelative(dtMs);
        public static string ReadOnScreenKeyboardPublic(string title, string prefill, int maxLen) => ReadOnScreenKeyboard(title, prefill, maxLen);

        /// <summary>
        /// Builds one summary row per non-empty thread for the web view, newest first. Rows built
        /// before an exception are still returned.
        /// </summary>
        public static List<WebThreadInfo> SnapshotThreadsForWeb()
        {
            List<WebThreadInfo> rows = new List<WebThreadInfo>();
            try
            {
                int now = CachedGameTime();
                lock (threadsByFingerprint)
                {
                    foreach (KeyValuePair<string, List<TextMessage>> kv in threadsByFingerprint)
                    {
                        string fp = kv.Key;
                        List<TextMessage> msgs = kv.Value;
                        if (msgs == null || msgs.Count == 0) continue;

                        TextMessage last = msgs[msgs.Count - 1];
                        string name = fp;
                        try
                        {
                            // The name lookup is a linear scan over all NPC records for each
                            // thread, using an exact, case-sensitive fingerprint match. With no
                            // match, or a record without a name, the fingerprint itself is shown.
                            foreach (OtbCore.NpcRecord rec in OtbCore.AllNpcRecords())
                            {
                                if (rec != null && rec.Fingerprint == fp)
                                {
                                    if (!string.IsNullOrEmpty(rec.AssignedName)) name = rec.AssignedName;
                                    break;
                                }
                            }
                        }
                        catch { }

                        int unread = 0;
                        try
                        {
                            // "Unread" here means contact messages sent within the last 300000 ms
                            // (five minutes) of cached game time. For example, with now=1,000,000
                            // a message sent at 720,000 is 280,000 ms old and counts, while one
                            // sent at 650,000 does not.
                            foreach (TextMessage m in msgs)
                                if (m != null && !m.FromPlayer && (now - m.SentAtGameTime) < 300000) unread++;
                        }
                        catch { }

                        // The preview is cut to the first 80 characters. The age is clamped at
                        // zero and uses integer division, so 1999 ms shows as 1 second.
                        rows.Add(new WebThreadInfo
                        {
                            Fingerprint = fp,
                            Name = name,
                            Preview = (last.Text ?? "").Length > 80 ? last.Text.Substring(0, 80) : (last.Text ?? ""),
                            Unread = unread,
                            LastSentAgeSec = Math.Max(0, (now - last.SentAtGameTime) / 1000)
                        });
                    }
                }
                // An ascending sort on age puts the most recently active thread first.
                rows.Sort((a, b) => a.LastSentAgeSec.CompareTo(b.LastSentAgeSec));
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Returns one contact's messages in stored order, oldest first, since AddMessage appends
        /// and trims from the front. An unknown fingerprint gives an empty list.
        /// </summary>
        public static List<WebMessage> SnapshotThreadForWeb(string fingerprint)
        {
            List<WebMessage> rows = new List<WebMessage>();
            try
            {
                int now = CachedGameTime();
                lock (threadsByFingerprint)
                {
                    List<TextMessage> msgs;
                    if (!threadsByFingerprint.TryGetValue(fingerprint, out msgs) || msgs == null) return rows;
                    foreach (TextMessage m in msgs)
                    {
                        if (m == null) continue;
                        rows.Add(new WebMessage
                        {
                            Text = m.Text ?? "",
                            FromPlayer = m.FromPlayer,
                            AgeSec = Math.Max(0, (now - m.SentAtGameTime) / 1000)
                        });
                    }
                }
            }
            catch { }
            return rows;
        }

        public static int GetRosterCount()
        {
            // A null roster or any exception is reported as zero contacts.
            try { return BuildRoster()?.Count ?? 0; } catch { return 0; }
        }
        internal static List<RosterEntry> BuildRosterPublic() => BuildRoster();
        /// <summary>
        /// Needs a fingerprint and the Premium gate to pass. It only opens the chat view on that
        /// contact; nothing else happens here.
        /// </summary>
        public static void StartCallFromMenuPublic(string fingerprint)
        {
            try
            {
                if (string.IsNullOrEmpty(fingerprint)) return;
                if (!OtbEdition.RequirePremium("Live AI Dialog")) return;
                activeChatFingerprint = fingerprint;
                state = AppState.ChatView;
            }
            catch { }
        }

        // Adds a message to the thread for a given fingerprint, capping the
        // thread at MAX_MESSAGES_PER_THREAD.
        public static void AddMessage(string fingerprint, bool fromPlayer, string text)
        {
            // Null or empty text is dropped silently, so callers cannot add blank bubbles.
            if (string.IsNullOrEmpty(fingerprint) || string.IsNullOrEmpty(text)) return;
            try
            {
                lock (threadsByFingerprint)
                {
                    // The timestamp is the cached game time, so messages added while
                    // RefreshMainThreadCache is not running share the same stale time.
                    List<TextMessage> thread = GetOrCreateThreadLocked(fingerprint);
                    thread.Add(new TextMessage
                    {
                        FromPlayer = fromPlayer,
                        Text = text,
                        SentAtGameTime = CachedGameTime()
                    });
                    // Trims the oldest messages first. A thread holding 50 messages grows to 51 on
                    // the next add, and its first message is removed.
                    while (thread.Count > MAX_MESSAGES_PER_THREAD)
                        thread.RemoveAt(0);
                }
            }
            catch { }
        }

        // Removes the entire message thread for a given contact fingerprint.
        // The contact record itself stays (so you can still text them later);
        // only the conversation history is dropped. A save is scheduled on the
        // main thread when a thread was removed.
        public static bool DeleteThread(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return false;
            bool removed = false;
            try
            {
                lock (threadsByFingerprint)
                {
                    // Only the history list is removed; the NPC record and its pending-invite time
                    // are not touched.
                    removed = threadsByFingerprint.Remove(fingerprint);
                }
                if (removed)
                {
                    try
                    {
                        // The save is queued on the main thread instead of run inline, since this
                        // may be called from a worker or web thread.
                        OtbMainThread.ScheduleOnMainThread(delegate
                        {
                            try { LSL.PersistRaldaLiaSave(); } catch { }
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return removed;
        }

        /// <summary>
        /// Contact snapshot for the web phone view. Returns an empty list on
        /// any failure instead of throwing.
        /// </summary>
        public static List<Contact> SnapshotContactsForWeb()
        {
            // A null list from BuildContactList is turned into an empty one.
            try
            {
                List<Contact> raw = BuildContactList();
                return raw ?? new List<Contact>();
            }
            catch { return new List<Contact>(); }
        }

        public static string[] QuickReplyTemplatesPublic()
        {
            // A new array is built on each call. Sent as texts during a pending invite, "yes, send
            // it." and "send me a location." count as accepts, "nah, not right now." and "hit me
            // later." count as declines, and the other two fall through to an AI reply.
            return new string[] { "yes, send it.", "nah, not right now.", "send me a location.", "pull up on me.", "you outside?", "hit me later." };
        }

        // Requires the Premium edition ("Live AI Dialog"). Stores the player's
        // text, handles a pending invite decision, otherwise asks the contact
        // for a reply in the background.
        public static bool SendTextToContactPublic(string fingerprint, string text)
        {
            // The gate comes first, so a non-Premium edition returns false before any message is
            // stored.
            if (!OtbEdition.RequirePremium("Live AI Dialog")) return false;
            try
            {
                OtbCore.NpcRecord rec = FindNpcRecordByFingerprint(fingerprint);
                if (rec == null) return false;
                string msg = (text ?? "").Trim();
                if (msg.Length == 0) return false;
                // The text is trimmed and then cut to 280 characters. Whitespace-only input
                // returns false with nothing stored.
                if (msg.Length > 280) msg = msg.Substring(0, 280);
                AddMessage(rec.Fingerprint, true, msg);
                try { OtbMainThread.ScheduleOnMainThread(delegate { try { LSL.PersistRaldaLiaSave(); } catch { } }); } catch { }

                // A reply to a pending invite (accept / decline) is handled
                // without an AI reply.
                if (TryHandlePlayerInviteDecision(rec, rec.Fingerprint, msg))
                {
                    // A matched accept or decline adds the contact's canned answer to the thread,
                    // so a second save is queued to include it.
                    try { OtbMainThread.ScheduleOnMainThread(delegate { try { LSL.PersistRaldaLiaSave(); } catch { } }); } catch { }
                    return true;
                }

                // Real-language conversation: kick an AI reply into the
                // background.
                string fpCopy = rec.Fingerprint;
                string playerText = msg;
                System.Threading.Tasks.Task.Run(delegate
                {
                    try
                    {
                        // The reply is stored only if it is non-blank before and after sanitizing
                        // and is not exactly "...".
                        string reply = AskNpcOverText(rec, playerText);
                        if (!string.IsNullOrWhiteSpace(reply))
                        {
                            try { reply = OtbSpeechSanitizer.Sanitize(reply); } catch { }
                            if (!string.IsNullOrWhiteSpace(reply) && reply != "...")
                            {
                                AddMessage(fpCopy, false, reply);
                                // The contact's own reply may carry an invite.
                                TryHandleInviteReply(rec, fpCopy, reply);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("Phone.textPublic.reply.ex", ex.Message); } catch { }
                    }
                    // The save is queued even when the reply failed or was dropped, so the
                    // player's own message is always persisted.
                    try { OtbMainThread.ScheduleOnMainThread(delegate { try { LSL.PersistRaldaLiaSave(); } catch { } }); } catch { }
                });
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Phone.textPublic.ex", ex.Message); } catch { }
                return false;
            }
        }

        // Quick-meetup phone action. Sends a canned text and sets
        // the pending-invite window so the next message from the player
        // can be interpreted as an accept or decline.
        public static bool RequestMeetupPublic(string fingerprint)
        {
            try
            {
                OtbCore.NpcRecord rec = FindNpcRecordByFingerprint(fingerprint);
                if (rec == null) return false;
                EnsureContactHomeSpot(rec);
                // Opens a 1800000 ms window of game time (30 minutes) in which the player's next
                // text is checked for accept or decline.
                rec.PendingInviteUntilGameTime = CachedGameTime() + 1800000;
                AddMessage(rec.Fingerprint, true, "send me a location. i'm trying to link.");
                // The zone comes from EnsureContactHomeSpot just above. If no zone was set, the
                // text falls back to a generic spot.
                string spotLabel = string.IsNullOrEmpty(rec.HomeSpotZone) ? "my usual spot" : "my spot in " + rec.HomeSpotZone;
                AddMessage(rec.Fingerprint, false,
                    "pull up to " + spotLabel + ". reply yes or press G if you're coming. say no if not.");
                // This save runs inline instead of being queued, so this method is meant to be
                // called from the main thread.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Phone.meetupPublic.ex", ex.Message); } catch { }
                return false;
            }
        }

        // Player goes to meet the contact; clears any pending invite and
        // routes the meetup through OtbContactMeetup.
        public static bool GoMeetContactPublic(string fingerprint)
        {
            try
            {
                OtbCore.NpcRecord rec = FindNpcRecordByFingerprint(fingerprint);
                if (rec == null) return false;
                EnsureContactHomeSpot(rec);
                // Any invite still inside its window counts as accepted: the pending time is
                // cleared, and both the player's text and the route reason depend on it.
                bool wasPending = rec.PendingInviteUntilGameTime > CachedGameTime();
                rec.PendingInviteUntilGameTime = 0;
                AddMessage(rec.Fingerprint, true, wasPending ? "yeah, i'm coming." : "pulling up to you rn.");

                try { LSL.PersistRaldaLiaSave(); } catch { }

                return OtbContactMeetup.StartOrRoute(rec, true, wasPending ? "go_meet_invite_accept" : "go_meet_contact");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Phone.goMeetPublic.ex", ex.Message); } catch { }
                return false;
            }
        }

        // Asks the contact to pull up to the player.
        public static bool InviteContactToPlayerPublic(string fingerprint)
        {
            try
            {
                OtbCore.NpcRecord rec = FindNpcRecordByFingerprint(fingerprint);
                if (rec == null) return false;
                // No text is added to the thread here; the result comes straight from
                // OtbContactMeetup.
                return OtbContactMeetup.StartPullupToPlayer(rec, "invite_contact_to_player");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Phone.invitePublic.ex", ex.Message); } catch { }
                return false;
            }
        }

        // Phone menu handler for "Call {contact}": sends a call request text.
        public static bool RequestCallPublic(string fingerprint)
        {
            try
            {
                // Goes through SendTextToContactPublic, so the Premium gate and the AI reply path
                // both apply.
                return SendTextToContactPublic(fingerprint, "call me when you can.");
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns the first record whose fingerprint matches, ignoring case, or null when the
        /// fingerprint is empty, nothing matches, or listing the records throws.
        /// </summary>
        private static OtbCore.NpcRecord FindNpcRecordByFingerprint(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return null;
            try
            {
                foreach (OtbCore.NpcRecord r in OtbCore.AllNpcRecords())
                {
                    if (r == null) continue;
                    if (string.Equals(r.Fingerprint ?? "", fingerprint, StringComparison.OrdinalIgnoreCase)) return r;
                }
            }
            catch { }
            return null;
        }

        private static void EnsureContactHomeSpot(OtbCore.NpcRecord rec)
        {
            if (rec == null) return;
            if (!string.IsNullOrEmpty(rec.HomeSpotZone)) return;
            // A home spot is assigned only when the zone is empty and all three coordinates are
            // zero. A record with coordinates but no zone keeps them.
            if (!(rec.HomeSpotX == 0f && rec.HomeSpotY == 0f && rec.HomeSpotZ == 0f)) return;
            try
            {
                OtbCharisma.PublicHomeSpot home = OtbCharisma.GetFreshResidentialFor(rec);
                rec.HomeSpotX = home.X;
                rec.HomeSpotY = home.Y;
                rec.HomeSpotZ = home.Z;
                rec.HomeSpotHeading = home.Heading;
                rec.HomeSpotZone = home.Zone ?? "";
            }
            catch { }
        }

        /// <summary>
        /// Called on the worker task with the contact's reply. When DetectInviteIntent finds an
        /// invite in it, the contact is marked as inviting the player.
        /// </summary>
        private static void TryHandleInviteReply(OtbCore.NpcRecord rec, string fingerprint, string reply)
        {
            try
            {
                if (rec == null || string.IsNullOrEmpty(fingerprint)) return;
                if (!DetectInviteIntent(reply)) return;
                MarkContactInvitePending(rec, fingerprint, "text_invite_reply");
            }
            catch { }
        }

        private static void MarkContactInvitePending(OtbCore.NpcRecord rec, string fingerprint, string reason)
        {
            try
            {
                if (rec == null || string.IsNullOrEmpty(fingerprint)) return;
                // Refreshing the window each time means repeated invites extend it to 30 minutes
                // from the latest one instead of stacking.
                rec.PendingInviteUntilGameTime = CachedGameTime() + 1800000;
                EnsureContactHomeSpot(rec);

                string spotLabel = string.IsNullOrEmpty(rec.HomeSpotZone) ? "my usual spot" : "my spot in " + rec.HomeSpotZone;
                AddMessage(fingerprint, false,
                    "i'm at " + spotLabel + ". reply yes or press G if you're coming. say no if not.");
                try
                {
                    string who = string.IsNullOrEmpty(rec.AssignedName) ? "Contact" : rec.AssignedName;
                    // The notification is queued on the main thread because this path runs on the
                    // background reply task.
                    OtbMainThread.ScheduleOnMainThread(delegate
                    {
                        try { UI.Notify("~b~" + who + " invited you.~s~ Reply yes/no or press G."); } catch { }
                    });
                }
                catch { }
                try { OtbCrashTrail.Log("Phone.invite.pending", "fp=" + fingerprint + " reason=" + reason); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when an invite window is still open and the text reads as a decline or
        /// an accept. In that case it clears the window and adds the contact's canned answer, so
        /// the caller skips the AI reply.
        /// </summary>
        private static bool TryHandlePlayerInviteDecision(OtbCore.NpcRecord rec, string fingerprint, string text)
        {
            try
            {
                if (rec == null || string.IsNullOrEmpty(fingerprint)) return false;
                // An expired or never-set window (zero or a past time) means the text is treated
                // as normal conversation.
                if (!(rec.PendingInviteUntilGameTime > CachedGameTime())) return false;

                string normalized = NormalizeInviteDecisionText(text);
                // Declines are checked before accepts, so mixed text resolves to decline: "i'm not
                // coming" contains both "coming" and "not coming" and declines, and "yeah nah"
                // also declines.
                if (IsInviteDecline(normalized))
                {
                    rec.PendingInviteUntilGameTime = 0;
                    AddMessage(fingerprint, false, "alright. hit me when you ready.");
                    try { OtbCrashTrail.Log("Phone.invite.decline", "fp=" + fingerprint); } catch { }
                    return true;
                }

                if (IsInviteAccept(normalized))
                {
                    rec.PendingInviteUntilGameTime = 0;
                    AddMessage(fingerprint, false, "bet. i pinned it. don't take all day.");
                    try
                    {
                        OtbCore.NpcRecord recCopy = rec;
                        // Starting the route is queued on the main thread, since this path can run
                        // from a worker or web thread.
                        OtbMainThread.ScheduleOnMainThread(delegate
                        {
                            try { OtbContactMeetup.StartOrRoute(recCopy, true, "text_accept_invite"); }
                            catch { }
                        });
                    }
                    catch { }
                    try { OtbCrashTrail.Log("Phone.invite.accept", "fp=" + fingerprint); } catch { }
                    return true;
                }
            }
            catch { }
            // Text that matches neither list returns false and leaves the invite pending, so the
            // player can still answer later within the window.
            return false;
        }

        private static string NormalizeInviteDecisionText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return " ";
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length + 4);
                sb.Append(' ');
                bool lastSpace = true;
                string lower = text.ToLowerInvariant();
                for (int i = 0; i < lower.Length; i++)
                {
                    char c = lower[i];
                    // Apostrophes are kept so phrases like "i'm" and "can't" survive normalization
                    // and match their list entries.
                    bool keep = char.IsLetterOrDigit(c) || c == '\'';
                    if (keep)
                    {
                        sb.Append(c);
                        lastSpace = false;
                    }
                    else if (!lastSpace)
                    {
                        sb.Append(' ');
                        lastSpace = true;
                    }
                }
                if (!lastSpace) sb.Append(' ');
                return sb.ToString();
            }
            catch
            {
                return " " + (text ?? "").ToLowerInvariant() + " ";
            }
        }

        private static bool HasInvitePhrase(string normalized, string phrase)
        {
            if (string.IsNullOrEmpty(normalized) || string.IsNullOrEmpty(phrase)) return false;
            // The phrase is wrapped in spaces, so it only matches whole words: "no" matches " no
            // thanks " but not " know ".
            return normalized.Contains(" " + phrase.ToLowerInvariant() + " ");
        }

        private static bool IsInviteDecline(string normalized)
        {
            // A multi-word phrase matches only when its words appear next to each other in the
            // normalized text.
            string[] declines = { "no", "nah", "nope", "not right now", "not now", "later", "hit me later", "busy", "can't", "cant", "not coming", "i'm not coming", "im not coming", "i can't", "i cant", "pass" };
            foreach (string d in declines) if (HasInvitePhrase(normalized, d)) return true;
            return false;
        }

        private static bool IsInviteAccept(string normalized)
        {
            // Bare affirmative tokens are included so single-word replies like
            // "Yes" / "yup" / "okay" count. Bare-token matching is safe because
            // the normalized text is padded with spaces and HasInvitePhrase
            // matches " phrase ", so "yes" only matches as a full token.
            string[] accepts = { "yes", "yeah", "yea", "yup", "ok", "okay",
                                  "bet", "send it", "send me location", "send me a location",
                                  "drop pin", "drop the pin", "drop location",
                                  "on my way", "i'm coming", "im coming", "i am coming",
                                  "i'll come", "ill come", "i will come", "coming",
                                  "pulling up", "i'm pulling up", "im pulling up" };
            foreach (string a in accepts) if (HasInvitePhrase(normalized, a)) return true;
            return false;
        }

        // ---- Persistence ----

        // Serializes the per-contact thread store under one lock acquisition.
        // No file I/O happens under the lock.
        // Per-contact thread: <OtbPhoneApp> > <thread fp="..."> > message elements
        public static XElement Save()
        {
            // Threads with no messages and null messages are skipped, so a save never holds empty
            // thread elements.
            XElement root = new XElement("OtbPhoneApp");
            try
            {
                // The XML is built in memory under the lock and returned; writing it out is left
                // to the caller.
                lock (threadsByFingerprint)
                {
                    foreach (KeyValuePair<string, List<TextMessage>> kv in threadsByFingerprint)
                    {
                        if (kv.Value == null || kv.Value.Count == 0) continue;
                        XElement threadEl = new XElement("thread",
                            new XAttribute("fp", kv.Key)
                        );
                        foreach (TextMessage m in kv.Value)
                        {
                            if (m == null) continue;
                            threadEl.Add(m.ToXml());
                        }
                        root.Add(threadEl);
                    }
                }
            }
            catch { }
            return root;
        }

        public static void Load(XElement root)
        {
            // The store is cleared before the null check, so loading a null root leaves no
            // threads.
            lock (threadsByFingerprint)
            {
                threadsByFingerprint.Clear();
                if (root == null) return;
                try
                {
                    foreach (XElement threadEl in root.Elements("thread"))
                    {
                        // Threads without a fingerprint are skipped. A repeated fingerprint
                        // replaces the earlier list, so the last one wins.
                        string fp = (string)threadEl.Attribute("fp") ?? "";
                        if (string.IsNullOrEmpty(fp)) continue;
                        List<TextMessage> msgs = new List<TextMessage>();
                        // Only "m" child elements are read, and messages that FromXml returns as
                        // null are dropped. Loaded threads are not trimmed to the message cap;
                        // that happens on the next AddMessage for the thread.
                        foreach (XElement m in threadEl.Elements("m"))
                        {
                            TextMessage msg = TextMessage.FromXml(m);
                            if (msg != null) msgs.Add(msg);
                        }
                        // If parsing throws partway through, the threads loaded so far stay in the
                        // store.
                        threadsByFingerprint[fp] = msgs;
                    }
                }
                catch { }
            }
        }

        // Builds the contact list from the captured NPC records. Only records
        // with a phone number are listed.
        internal static List<Contact> BuildContactList()
        {
            List<Contact> contacts = new List<Contact>();
            try
            {
                // A null record enumeration returns the empty list instead of throwing.
                IEnumerable<OtbCore.NpcRecord> records = OtbCore.AllNpcRecords();
                if (records == null) return contacts;
                // Records without a phone number are skipped; a missing name
                // falls back to "Unknown".
                foreach (OtbCore.NpcRecord rec in records)
                {
                    if (rec == null) continue;
                    if (string.IsNullOrEmpty(rec.PhoneNumber)) continue;
                    // A missing tier becomes "Stranger", and IsFemale is true only when the gender
                    // field is exactly "f".
                    contacts.Add(new Contact
                    {
                        Fingerprint = rec.Fingerprint ?? "",
                        DisplayName = string.IsNullOrEmpty(rec.AssignedName) ? "Unknown" : rec.AssignedName,
                        PhoneNumber = rec.PhoneNumber,
                        Interest = rec.Interest,
                        Tier = rec.Tier ?? "Stranger",
                        LastSeenGameTime = rec.LastSeenGameTime,
                        IsFemale = rec.Gender == "f"
                    });
                }
                // Most-recently-seen first.
                contacts.Sort(delegate(Contact a, Contact b) { return b.LastSeenGameTime.CompareTo(a.LastSeenGameTime); });
            }
            catch { }
            return contacts;
        }
    }
}
