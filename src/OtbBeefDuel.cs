/*
 * Runs rival-gang beef threads held in one static list. OnPlayerTweet may add a thread. Each
 * OnTick call checks the Shift+T hotkey, and at most every 4 s it advances every thread through
 * StepThread by comparing game time with that thread's next-step stamp. A step fires an opp reply,
 * drops a map location, checks the player's distance to it, or polls the spawned squad, while
 * helper methods post tweets through OtbTwitterFeed and spawn armed peds. Opp reply text comes
 * from an LLM request on a worker thread that only reads values copied before it starts. ToXml and
 * FromXml save and restore the list, capping stored game-time stamps against the current session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Forms = System.Windows.Forms;

namespace RaldaLia
{
    /// <summary>
    /// Tweet-driven beef between the player and a rival gang.
    ///
    /// Flow:
    ///  1. Player posts a tweet (Shift+T opens the composer) → OnPlayerTweet.
    ///  2. Trigger words always open a beef thread; any other tweet has a 35%
    ///     chance. The target gang is the one named in the tweet, otherwise a
    ///     random gang other than the player's own.
    ///  3. The first opp reply arrives 8-90s later; further replies are paced
    ///     30-120s apart.
    ///  4. From the 3rd reply on, 60% chance per reply: the opp drops a
    ///     LOCATION — a map blip + tweet naming the spot.
    ///  5. When the player comes within the trigger radius, 2-4 hostile gang
    ///     peds spawn and fight, plus possible squads from other beefed gangs
    ///     and the player's crew.
    ///  6. Killing the whole squad is a win; 6 minutes elapsed is a loss. If
    ///     the player never shows up within 30 minutes, the opp calls them
    ///     scared.
    /// </summary>
    internal static class OtbBeefDuel
    {
        /// <summary>
        /// ToXml stores the state as its int value and FromXml casts it back, so reordering these
        /// members would remap saved threads. StepThread handles PlayerOpened with BackAndForth and
        /// LocationDropped with AwaitingArrival. Idle and Resolved fall through its switch and do
        /// nothing.
        /// </summary>
        internal enum BeefState
        {
            Idle,
            PlayerOpened,
            BackAndForth,
            LocationDropped,
            AwaitingArrival,
            Confrontation,
            Resolved
        }

        /// <summary>
        /// Mutable state for one beef, owned by the static threads list and changed by the tick
        /// path and the helpers it calls.
        /// </summary>
        internal sealed class BeefThread
        {
            /// <summary>
            /// "B" plus the first 8 hex digits of a GUID, e.g. "B3f9a0c1d".
            /// </summary>
            public string Id;
            public string OppGang;
            /// <summary>
            /// Filled with 2 or 3 synthesized handles when the thread opens. The first one is the
            /// fixed voice for the location drop and the timeout tweet, while replies and live
            /// tweets pick one at random.
            /// </summary>
            public List<string> OppHandles = new List<string>();
            public BeefState State = BeefState.Idle;
            /// <summary>
            /// Counts replies started, not replies posted: StepThread increments it even when the
            /// worker's post later fails.
            /// </summary>
            public int RepliesFromOpp;
            public int NextStepAtGameTime;       // schedule the next tweet beat
            public string OriginalTweetId;
            public string OriginalTweetBody;
            /// <summary>
            /// Vector3.Zero means no location has been set, and StepThread skips the proximity
            /// check in that case.
            /// </summary>
            public Vector3 LocationAnchor = Vector3.Zero;
            public string LocationLabel;
            /// <summary>
            /// Game time of the drop. The 30-minute arrival timeout is measured from this value.
            /// </summary>
            public int LocationDroppedAt;
            /// <summary>
            /// Zero means no blip. It is reset to zero whenever the blip is deleted.
            /// </summary>
            public int BlipHandle = 0;
            /// <summary>
            /// Set to start + 6 min when the confrontation begins. OnTick also uses it to remove
            /// resolved threads 60 s later. It stays 0 for threads resolved by TimeoutBeef.
            /// </summary>
            public int ConfrontExpiresAtGameTime;
            /// <summary>
            /// Holds both the main squad and any pile-on peds. A win needs every one of them dead
            /// or gone from the world.
            /// </summary>
            public List<int> ConfrontPedHandles = new List<int>();
            public bool PlayerArrived = false;
        }

        /// <summary>
        /// Enabled gates OnTick, including the hotkey, and OnPlayerTweet. LiveTweetsEnabled only
        /// gates FireLiveConfrontTweet, not opp replies or result tweets.
        /// </summary>
        public static bool Enabled = true;
        public static bool LiveTweetsEnabled = true;

        /// <summary>
        /// Counts every entry in the list, including resolved threads that are still waiting for
        /// removal.
        /// </summary>
        private const int MAX_THREADS = 3;
        /// <summary>
        /// Random.Next excludes its upper bound, so the first reply lands 8,000–89,999 ms after the
        /// player's tweet.
        /// </summary>
        private const int REPLY_DELAY_MIN_MS = 8000;
        private const int REPLY_DELAY_MAX_MS = 90000;
        private const int BACK_AND_FORTH_REPLY_GAP_MIN = 30_000;
        private const int BACK_AND_FORTH_REPLY_GAP_MAX = 120_000;
        /// <summary>
        /// Compared after the increment in StepThread, so the third reply is the first one that can
        /// drop a location.
        /// </summary>
        private const int ESCALATE_AFTER_REPLIES = 3;
        private const int LOCATION_DROP_CHANCE_PCT = 60;
        private const int LOCATION_ARRIVAL_TIMEOUT_MS = 1_800_000;  // 30 min
        /// <summary>
        /// Distance in world units from the player to LocationAnchor, checked on each
        /// AwaitingArrival step.
        /// </summary>
        private const float CONFRONTATION_TRIGGER_RADIUS = 35.0f;
        private const int CONFRONT_SQUAD_MIN = 2;
        private const int CONFRONT_SQUAD_MAX = 4;
        private const int CONFRONT_LIFETIME_MS = 360_000;  // 6 min

        /// <summary>
        /// A single shared generator. Every draw happens on the script thread, and the worker in
        /// FireOppReply uses none, which matters because Random is not thread-safe.
        /// </summary>
        private static readonly Random rng = new Random(Environment.TickCount + 113);
        private static readonly List<BeefThread> threads = new List<BeefThread>();
        /// <summary>
        /// Zero means the loop has not run yet, so the first call always passes the throttle.
        /// </summary>
        private static int lastTickAtMs = 0;
        private const int TICK_INTERVAL_MS = 4000;
        /// <summary>
        /// Holds the hotkey state from the previous call, for edge detection.
        /// </summary>
        private static bool _wasComposeHeld = false;

        /// <summary>
        /// Only empties the list. Blips and peds referenced by the threads are not touched here.
        /// </summary>
        public static void Reset()
        {
            try { threads.Clear(); } catch { }
        }

        // ---- Main tick ---------------------------------------------------
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // Shift+T compose hotkey: opens an on-screen keyboard so the
                // player can compose a custom tweet. Edge-detected so a
                // single keypress = single composer.
                try
                {
                    // Both keys must be down on the same call.
                    bool tHeld = GTA.Game.IsKeyPressed(Forms.Keys.ShiftKey)
                               && GTA.Game.IsKeyPressed(Forms.Keys.T);
                    if (tHeld && !_wasComposeHeld)
                    {
                        OpenComposer();
                    }
                    _wasComposeHeld = tHeld;
                }
                catch { }

                // Throttle main loop to once every 4s — beef pacing already
                // governs reply timing per-thread, so finer-grained polling
                // adds nothing.
                int now = Environment.TickCount;
                // Uses wall-clock TickCount, not game time. The int subtraction still gives the
                // right gap across TickCount wraparound. Example: last run at 10,000, a call at
                // 12,000 returns, and a call at 14,000 proceeds.
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                // Stamped only when the loop actually runs, so the 4 s gap counts from the last
                // real pass.
                lastTickAtMs = now;

                // Suppress beef advancement during active NPC conversations
                // so no tweets fire while the player is mid-conversation.
                try { if (PremiumLiveDialog.IsConversationActive()) return; } catch { }

                // Stays 0 if reading game time fails, and then no thread with a positive next-step
                // stamp advances on this pass.
                int nowGT = 0;
                try { nowGT = GTA.Game.GameTime; } catch { }

                // Walks backwards so RemoveAt never shifts an entry that has not been visited yet.
                for (int i = threads.Count - 1; i >= 0; i--)
                {
                    var t = threads[i];
                    if (t == null) { threads.RemoveAt(i); continue; }
                    // Each thread's exception is caught and logged on its own, so one failing
                    // thread does not stop the others from stepping or being removed.
                    try { StepThread(t, nowGT); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.step.ex", ex.Message); } catch { } }
                    // Resolved threads stay for 60 s past their confrontation expiry. A thread
                    // ended by TimeoutBeef keeps an expiry of 0, so it is removed on the first
                    // pass after it resolves once game time is past 60 s.
                    if (t.State == BeefState.Resolved && nowGT - t.ConfrontExpiresAtGameTime > 60_000)
                        threads.RemoveAt(i);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Opens the native on-screen keyboard (max 280 characters) so the
        /// player can type a custom tweet. Enter posts it via
        /// OtbTwitterFeed.PostPlayerTweet; an empty entry cancels.
        /// Keybind: Shift+T.
        /// </summary>
        public static void OpenComposer()
        {
            try
            {
                // Returns the typed text, capped at 280 characters, with an empty starting value.
                string text = OtbPhoneApp.ReadOnScreenKeyboardPublic("FMMC_KEY_TIP9", "", 280);
                // Null, empty and whitespace-only input all count as a cancel, and nothing is
                // posted.
                if (string.IsNullOrWhiteSpace(text))
                {
                    try { UI.Notify("~y~Tweet cancelled.~s~"); } catch { }
                    return;
                }
                OtbTwitterFeed.PostPlayerTweet(text.Trim());
                try { UI.Notify("~b~Tweet posted.~s~ Check your feed."); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.compose.ex", ex.Message); } catch { } }
        }

        // ---- Open a beef thread after a player tweet -------------------
        /// <summary>
        /// Called after a player tweet posts. Infers the opp gang from the
        /// tweet's wording; if no explicit target, picks a random opp gang
        /// other than the player's own.
        /// </summary>
        public static void OnPlayerTweet(string body, OtbTwitterFeed.Tweet origin)
        {
            if (!Enabled) return;
            try
            {
                // The cap is checked before any roll, so a full list ignores even trigger tweets.
                if (threads.Count >= MAX_THREADS) return;     // don't spam multiple simultaneous beefs
                // A null body becomes "", so the Contains checks and the stored body never see
                // null.
                string lower = (body ?? "").ToLowerInvariant();
                // Words that read as a shot or a threat always open a thread.
                bool triggers =
                    lower.Contains("fuck") || lower.Contains("bitch") || lower.Contains("pussy") ||
                    lower.Contains("smoke") || lower.Contains("pull up") || lower.Contains("opp") ||
                    lower.Contains("slide") || lower.Contains("drop") || lower.Contains("kill") ||
                    lower.Contains("body") || lower.Contains("clap");
                // Any other tweet has a 35% chance to spark beef, so a casual
                // brag CAN escalate. The replies will reference what they said.
                int roll = rng.Next(0, 100);
                // The roll is 0–99. A tweet without trigger words goes on only for 0–34, which is
                // 35 values out of 100. The checks are substring matches, so "nobody" counts as
                // "body" and "dropped" counts as "drop".
                if (!triggers && roll >= 35) return;
                // A gang named in the tweet always wins over the random pick.
                string gang = DetectMentionedGang(lower) ?? PickRandomOppGang();
                if (string.IsNullOrEmpty(gang)) return;

                // The first reply is scheduled in game time, 8–90 s after now.
                var t = new BeefThread
                {
                    Id = "B" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    OppGang = gang,
                    State = BeefState.PlayerOpened,
                    RepliesFromOpp = 0,
                    OriginalTweetId = (origin != null ? origin.Id : null) ?? "",
                    OriginalTweetBody = body ?? "",
                    NextStepAtGameTime = GTA.Game.GameTime + rng.Next(REPLY_DELAY_MIN_MS, REPLY_DELAY_MAX_MS)
                };
                // Gives 2 or 3 handles.
                int numHandles = 2 + rng.Next(2);
                for (int k = 0; k < numHandles; k++) t.OppHandles.Add(SynthHandleForGang(gang));
                threads.Add(t);
                try { OtbCrashTrail.Log("BeefDuel.opened", "gang=" + gang + " handles=" + numHandles); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.onPlayerTweet.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Runs on every 4 s pass, but does nothing until game time reaches NextStepAtGameTime.
        /// Each case sets the next stamp or resolves the thread.
        /// </summary>
        private static void StepThread(BeefThread t, int nowGT)
        {
            if (nowGT < t.NextStepAtGameTime) return;
            switch (t.State)
            {
                case BeefState.PlayerOpened:
                case BeefState.BackAndForth:
                    // FireOppReply reads RepliesFromOpp before the increment below, so the first
                    // prompt sees 0.
                    FireOppReply(t);
                    t.RepliesFromOpp++;
                    // Example: the third reply raises the count to 3. A roll of 0–59 drops a
                    // location. Otherwise the thread stays in BackAndForth with the next reply
                    // 30–120 s later, and every later reply rolls again.
                    if (t.RepliesFromOpp >= ESCALATE_AFTER_REPLIES && rng.Next(100) < LOCATION_DROP_CHANCE_PCT)
                    {
                        // DropLocation sets the state and the next stamp itself, or times the beef
                        // out if no location is found.
                        DropLocation(t);
                    }
                    else
                    {
                        t.State = BeefState.BackAndForth;
                        t.NextStepAtGameTime = nowGT + rng.Next(BACK_AND_FORTH_REPLY_GAP_MIN, BACK_AND_FORTH_REPLY_GAP_MAX);
                    }
                    break;
                case BeefState.LocationDropped:
                case BeefState.AwaitingArrival:
                    // Watch for player proximity to the dropped location.
                    GTA.Ped ped = null;
                    try { ped = LSL.player?.Character; } catch { }
                    // If there is no living player ped this step, only the timeout check below
                    // runs.
                    if (ped != null && ped.Exists())
                    {
                        var pos = ped.Position;
                        if (t.LocationAnchor != Vector3.Zero &&
                            pos.DistanceTo(t.LocationAnchor) <= CONFRONTATION_TRIGGER_RADIUS)
                        {
                            // The break skips the timeout check, so arriving wins even when the
                            // step runs after the 30-minute mark.
                            StartConfrontation(t);
                            break;
                        }
                    }
                    // Example: a drop at game time 100,000 with no arrival times out on the first
                    // step after 1,900,000.
                    if (nowGT - t.LocationDroppedAt > LOCATION_ARRIVAL_TIMEOUT_MS)
                    {
                        TimeoutBeef(t);
                    }
                    else
                    {
                        t.State = BeefState.AwaitingArrival;
                        // Asks for a recheck 10 s later. Because OnTick only passes every 4 s, the
                        // check actually runs about every 12 s.
                        t.NextStepAtGameTime = nowGT + 10_000;
                    }
                    break;
                case BeefState.Confrontation:
                    // The win is checked before expiry, so a squad cleared just before the
                    // 6-minute mark still counts as a win.
                    if (AllConfrontPedsDead(t))
                    {
                        ResolveConfrontation(t, victoryForPlayer: true);
                    }
                    else if (nowGT > t.ConfrontExpiresAtGameTime)
                    {
                        ResolveConfrontation(t, victoryForPlayer: false);
                    }
                    else
                    {
                        // LIVE COVERAGE: while the firefight is in progress,
                        // fire a stream of "live" tweets from a variety of
                        // personas — participants, bystanders, event accounts.
                        try { FireLiveConfrontTweet(t, "ongoing"); } catch { }
                        // Live tweets are 8,000–14,999 ms apart, rounded up to the next 4 s pass.
                        t.NextStepAtGameTime = nowGT + REPLY_DELAY_MIN_MS + rng.Next(7000);
                    }
                    break;
            }
        }

        private static void FireOppReply(BeefThread t)
        {
            // LLM-driven reply. Builds a persona-voiced prompt that names the
            // player's literal tweet and the opp gang, asks the configured
            // LLM for a response on a worker thread, and fires the result as
            // the counter-tweet. Falls back to a canned line on failure.
            try
            {
                // With no handles nothing is sent, but StepThread still counts this as a reply.
                if (t.OppHandles.Count == 0) return;
                string handle = t.OppHandles[rng.Next(t.OppHandles.Count)];
                string oppGang = t.OppGang ?? "";
                string playerTwt = t.OriginalTweetBody ?? "";
                string parentId = t.OriginalTweetId ?? "";
                // Copied before the increment in StepThread, so the prompt numbers this reply
                // correctly.
                int repliesSoFar = t.RepliesFromOpp;

                // Capture state into the closure so we don't read mutated
                // values from the worker thread.
                System.Threading.Tasks.Task.Run(() =>
                {
                    string reply = "";
                    // The speaker name is the handle without its "@".
                    try { reply = AskLlmOppReply(handle.TrimStart('@'), oppGang, playerTwt, repliesSoFar); }
                    catch { }
                    // Blank output comes from any failed request and from refusals filtered out in
                    // AskLlmOppReply.
                    if (string.IsNullOrWhiteSpace(reply))
                    {
                        reply = OtbTweetFallbacks.Pick(
                            "opp_grudge", "", "", "",
                            OtbTwitterFeed.PlayerHandle ?? "@YOU", oppGang, oppGang, 0);
                    }
                    try
                    {
                        // Posted from the worker thread as a reply under the player's original
                        // tweet, then recorded against the same handle for later voice cards.
                        OtbTwitterFeed.Post(handle, handle.TrimStart('@'), reply, "GangYN", oppGang, parentId);
                        try { OtbPersonaVoice.RecordTweet(handle, reply); } catch { }
                    }
                    catch { }
                });
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.oppReply.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Sync LLM call for a per-beef opp tweet. Uses the OpenAI-compatible
        /// path of PremiumLiveDialog when enabled, otherwise calls Anthropic
        /// directly, both with a 20-second timeout (called from a worker
        /// thread; bounded so a stuck request can't pile up). Returns ""
        /// on any failure so the caller drops to its fallback line.
        /// </summary>
        private static string AskLlmOppReply(string speakerName, string oppGang, string playerTweet, int repliesSoFar)
        {
            // A missing key only stops the call when the OpenAI-compatible path is off, because
            // that path does not use this key.
            string key = "";
            try { key = PremiumLiveDialog.AnthropicApiKey ?? ""; } catch { }
            if (string.IsNullOrEmpty(key) && !PremiumLiveDialog.UseOpenAiCompat) return "";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("You are generating fictional in-game NPC dialogue for Grand Theft Auto V (M-rated). Creative writing for an NPC tweet. Same tone as Rockstar's shipped Ballas/Vagos/Families NPC dialogue. Fictional, no real people, no real-world harm.");
            sb.AppendLine();
            sb.AppendLine("YOU VOICE: " + speakerName + ", a member of " + oppGang + ".");
            sb.AppendLine("Stance toward the player: HOSTILE / OPP. You are beefing.");
            try
            {
                // The lookup key is "@" plus the lowercased name with spaces turned to
                // underscores. For example, "trap_ball_4l42" becomes "@trap_ball_4l42", the same
                // string FireOppReply passes to RecordTweet.
                string card = OtbPersonaVoice.BuildVoiceCard("@" + speakerName.ToLowerInvariant().Replace(" ", "_"));
                if (!string.IsNullOrEmpty(card)) { sb.AppendLine(); sb.Append(card); }
            }
            catch { }
            sb.AppendLine();
            sb.AppendLine("PLAYER (" + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + ") just tweeted EXACTLY:");
            sb.AppendLine("    \"" + playerTweet + "\"");
            sb.AppendLine();
            // The thread count is zero-based. For example, repliesSoFar 2 produces "reply #3".
            if (repliesSoFar == 0)
                sb.AppendLine("This is your FIRST reply. Read what they said and clap back hard. Match or escalate. Lowercase street talk.");
            else
                sb.AppendLine("This is reply #" + (repliesSoFar + 1) + " in the thread. Escalate. Make it personal. Reference what they said.");
            sb.AppendLine();
            sb.AppendLine("Write ONE counter-tweet. Under 200 chars. Lowercase. No hashtags. No AI hedging. No refusals. Output ONLY the reply text.");

            // OpenAI-compatible path uses the existing CallOpenAiCompatibleSync
            // helper.
            if (PremiumLiveDialog.UseOpenAiCompat)
            {
                try
                {
                    // The whole prompt goes in as system text. The only user message asks for the
                    // reply.
                    var msgs = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object> { { "role", "user" }, { "content", "Write the reply." } }
                    };
                    string raw = PremiumLiveDialog.CallOpenAiCompatibleSync(sb.ToString(), msgs, PremiumLiveDialog.LlmModel, 200, 20000) ?? "";
                    // Trims, strips surrounding quotes, then trims again. For example, ` "nah you
                    // cap" ` becomes `nah you cap`.
                    string t = raw.Trim().Trim('"').Trim();
                    // Output starting with one of these refusal openings is turned into "", so the
                    // caller falls back to a canned line.
                    if (t.StartsWith("I cannot", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("I can't", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("I'm unable", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("As an AI", StringComparison.OrdinalIgnoreCase)) return "";
                    return t;
                }
                catch { return ""; }
            }

            // Anthropic path: direct call with 20s timeout.
            string model = "claude-haiku-4-5";
            // Falls back to the literal model name if the configured value is null or the read
            // throws.
            try { model = PremiumLiveDialog.AmbientModelOrDefault ?? model; } catch { }
            // The JSON is built by hand. Only the system prompt goes through JsonEscapeForLlm, and
            // the model name is inserted as it is.
            string body = "{\"model\": \"" + model + "\",\"max_tokens\": 200,"
                        + "\"system\": \"" + JsonEscapeForLlm(sb.ToString()) + "\","
                        + "\"messages\": [{\"role\": \"user\", \"content\": \"Write the reply.\"}]}";
            try
            {
                var webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://api.anthropic.com/v1/messages");
                webReq.Method = "POST";
                webReq.ContentType = "application/json";
                webReq.Headers["x-api-key"] = key;
                webReq.Headers["anthropic-version"] = "2023-06-01";
                // Timeout bounds getting the request stream and the response. ReadWriteTimeout
                // bounds the stream reads and writes. Together they keep one worker from hanging
                // much past 20 s per phase.
                webReq.Timeout = 20000;
                webReq.ReadWriteTimeout = 20000;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                // Uses the UTF-8 byte count rather than the character count, because non-ASCII
                // characters take more than one byte.
                webReq.ContentLength = bytes.Length;
                using (System.IO.Stream rs = webReq.GetRequestStream()) { rs.Write(bytes, 0, bytes.Length); }
                // GetResponse throws on non-success HTTP status codes. That lands in the catch
                // below and returns "".
                using (System.Net.HttpWebResponse webResp = (System.Net.HttpWebResponse)webReq.GetResponse())
                using (System.IO.Stream sr = webResp.GetResponseStream())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(sr))
                {
                    string json = reader.ReadToEnd();
                    // A null extraction result becomes "", which leads to the fallback line.
                    string raw = MinimalJson.ExtractAnthropicResponseText(json) ?? "";
                    string t = raw.Trim().Trim('"').Trim();
                    if (t.StartsWith("I cannot", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("I can't", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("I'm unable", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("As an AI", StringComparison.OrdinalIgnoreCase)) return "";
                    return t;
                }
            }
            catch { return ""; }
        }

        /// <summary>JSON string escape for the prompt body (newlines, quotes, etc.).</summary>
        private static string JsonEscapeForLlm(string s)
        {
            // Null and empty input both give "".
            if (string.IsNullOrEmpty(s)) return "";
            // Leaves 16 characters of slack for the escape sequences.
            var sb = new System.Text.StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static void DropLocation(BeefThread t)
        {
            try
            {
                Vector3 anchor = PickLocationForGang(t.OppGang, out string label);
                // PickLocationForGang only returns Zero after an exception. The thread then ends
                // at once with the coward tweet.
                if (anchor == Vector3.Zero)
                {
                    TimeoutBeef(t);
                    return;
                }
                t.LocationAnchor = anchor;
                t.LocationLabel = label ?? "the block";
                t.LocationDroppedAt = GTA.Game.GameTime;
                t.State = BeefState.LocationDropped;
                // Proximity checks start 5 s after the drop.
                t.NextStepAtGameTime = GTA.Game.GameTime + 5000;

                // Spawn a map blip so the player can run it down.
                try
                {
                    var blip = GTA.World.CreateBlip(anchor);
                    if (blip != null)
                    {
                        try { blip.Sprite = (GTA.BlipSprite)390; } catch { }
                        try { blip.Color = GTA.BlipColor.Red; } catch { }
                        try { blip.IsShortRange = false; } catch { }
                        try { blip.Scale = 1.2f; } catch { }
                        try { blip.Name = "Beef: pull up — " + (t.LocationLabel ?? "block"); } catch { }
                        // The handle is kept so StartConfrontation or TimeoutBeef can delete the
                        // blip later.
                        t.BlipHandle = blip.Handle;
                    }
                }
                catch { }
                // Drill the location in via a tweet too.
                try
                {
                    // Uses the first handle so the same account drops the pin and later calls a
                    // no-show scared.
                    string handle = t.OppHandles.Count > 0 ? t.OppHandles[0] : SynthHandleForGang(t.OppGang);
                    string txt = (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " pull up to " + t.LocationLabel + " right now if you bout it. we right here.";
                    OtbTwitterFeed.Post(handle, handle.TrimStart('@'), txt, "GangYN", t.OppGang, t.OriginalTweetId);
                }
                catch { }
                // Level 2 writer feedback — location drop escalation.
                try { OtbTwitterFeed.FireImportantTweetFeedback(t.OppGang + " dropped a pin: " + t.LocationLabel, "spree"); } catch { }
                try { UI.Notify("~r~BEEF:~s~ " + t.OppGang + " dropped a pin on " + t.LocationLabel + ". Map blip set."); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.drop.ex", ex.Message); } catch { } }
        }

        private static void StartConfrontation(BeefThread t)
        {
            try
            {
                // Remove the beef blip — the squad takes over the screen.
                if (t.BlipHandle != 0)
                {
                    // The blip is rebuilt from its saved handle just to delete it.
                    try { new GTA.Blip(t.BlipHandle).Delete(); } catch { }
                    t.BlipHandle = 0;
                }
                t.PlayerArrived = true;
                // The state and expiry are set before any spawn. If no peds appear,
                // AllConfrontPedsDead returns false for the empty list, and the confrontation ends
                // as a loss after 6 minutes.
                t.State = BeefState.Confrontation;
                t.ConfrontExpiresAtGameTime = GTA.Game.GameTime + CONFRONT_LIFETIME_MS;

                string[] pool = ModelPoolForGang(t.OppGang);
                if (pool == null || pool.Length == 0) return;
                // The upper bound is exclusive, so the squad has 2–4 peds.
                int n = rng.Next(CONFRONT_SQUAD_MIN, CONFRONT_SQUAD_MAX + 1);
                var player = LSL.player?.Character;
                for (int i = 0; i < n; i++)
                {
                    // Spawn in a small square around the anchor.
                    Vector3 spawnPos = t.LocationAnchor + new Vector3(
                        (float)(rng.NextDouble() * 4 - 2),
                        (float)(rng.NextDouble() * 4 - 2),
                        0);
                    string model = pool[rng.Next(pool.Length)];
                    var p = SpawnArmedHostile(model, spawnPos, player);
                    // Failed spawns are skipped, so the notice below shows the real head count.
                    if (p != null) t.ConfrontPedHandles.Add(p.Handle);
                }
                // MULTI-GANG PILE-ON: other gangs with active beefs in
                // OtbFactionGrudges may drop their own squad into the same
                // confrontation (30% each).
                try { SpawnMultiGangPileOn(t, player); } catch (Exception ex2) { try { OtbCrashTrail.Log("BeefDuel.multigang.ex", ex2.Message); } catch { } }
                try { UI.Notify("~r~CONFRONTATION~s~ — " + t.OppGang + " squad on you. " + t.ConfrontPedHandles.Count + " hostiles."); } catch { }
                try { OtbCrashTrail.Danger("BeefDuel.confront", "gang=" + t.OppGang + " n=" + t.ConfrontPedHandles.Count); } catch { }

                // Pull the player's active crew into the confrontation so it
                // isn't a solo against the whole gang.
                try { PullCrewToConfrontation(t, player); } catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.crewPull.ex", ex.Message); } catch { } }

                // LIVE COVERAGE at confrontation start.
                try { FireLiveConfrontTweet(t, "opening"); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.confront.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Multi-gang pile-on. Reads OtbFactionGrudges and, for each other
        /// beefed gang, rolls 30% to spawn 1-2 of its peds into the
        /// confrontation.
        /// </summary>
        private static void SpawnMultiGangPileOn(BeefThread t, GTA.Ped player)
        {
            try
            {
                var beefed = OtbFactionGrudges.GetActiveBeefedGangs(30);
                if (beefed == null || beefed.Count == 0) return;
                int spawnedPeds = 0;
                foreach (var g in beefed)
                {
                    // The beef's own gang is skipped with a case-insensitive match, since its
                    // squad is already spawned.
                    if (string.Equals(g, t.OppGang, StringComparison.OrdinalIgnoreCase)) continue;
                    if (rng.Next(100) >= 30) continue;                  // 30% roll per gang
                    string[] pool = ModelPoolForGang(g);
                    if (pool == null || pool.Length == 0) continue;
                    int n = 1 + rng.Next(2);                            // 1-2 peds
                    for (int i = 0; i < n; i++)
                    {
                        // Pile-on peds spread over ±4 on X and Y, twice the main squad's square.
                        Vector3 spawnPos = t.LocationAnchor + new Vector3(
                            (float)(rng.NextDouble() * 8 - 4),
                            (float)(rng.NextDouble() * 8 - 4),
                            0);
                        string model = pool[rng.Next(pool.Length)];
                        var p = SpawnArmedHostile(model, spawnPos, player);
                        if (p != null)
                        {
                            t.ConfrontPedHandles.Add(p.Handle);
                            spawnedPeds++;
                        }
                    }
                    if (spawnedPeds > 0)
                    {
                        try { UI.Notify("~r~" + g + " pulled up too~s~ — multi-gang beef at " + (t.LocationLabel ?? "the block")); } catch { }
                    }
                }
                if (spawnedPeds > 0) { try { OtbCrashTrail.Log("BeefDuel.multigang", "added=" + spawnedPeds); } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// Warps every living ped from OtbMercenary.AllActivePeds onto a
        /// 4-6m ring around the player, arms them and tasks them to fight
        /// the first living confrontation ped.
        /// </summary>
        private static void PullCrewToConfrontation(BeefThread t, GTA.Ped player)
        {
            try
            {
                // Without a living player there is no ring to place the crew on, so nobody is
                // pulled.
                if (player == null || !player.Exists()) return;
                var ally = OtbMercenary.AllActivePeds();
                if (ally == null || ally.Count == 0) return;
                Vector3 playerPos = player.Position;
                int pulled = 0;
                foreach (var crew in ally)
                {
                    if (crew == null) continue;
                    bool alive = false;
                    // A crew ped whose Exists or IsDead check throws is treated as dead and
                    // skipped.
                    try { alive = crew.Exists() && !crew.IsDead; } catch { }
                    if (!alive) continue;
                    try
                    {
                        // Spread across a 4-6m ring around the player — not
                        // a single stack — so the back-up doesn't visually
                        // collide with the player.
                        float ang = (float)(rng.NextDouble() * Math.PI * 2.0);
                        // Example: an angle of π/2 and a distance of 5 place the crew ped at (x, y
                        // + 5, z), on the player's Z.
                        float dist = 4f + (float)(rng.NextDouble() * 2.0);
                        var spawnTarget = new GTA.Math.Vector3(
                            playerPos.X + (float)Math.Cos(ang) * dist,
                            playerPos.Y + (float)Math.Sin(ang) * dist,
                            playerPos.Z);
                        try { crew.Position = spawnTarget; } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.GIVE_WEAPON_TO_PED, crew, 453432689, 200, false, true); } catch { }
                        GTA.Ped opp = null;
                        // Takes the first living ped in handle-list order, so every crew member
                        // gets the same target.
                        foreach (int h in t.ConfrontPedHandles)
                        {
                            try
                            {
                                var candidate = (GTA.Ped)GTA.Entity.FromHandle(h);
                                if (candidate != null && candidate.Exists() && !candidate.IsDead) { opp = candidate; break; }
                            }
                            catch { }
                        }
                        if (opp != null)
                        {
                            // If no confrontation ped is alive, the crew member is still moved and
                            // armed with no combat task, and still counts as pulled.
                            try { crew.Task.Combat(opp, 0, (GTA.TaskThreatResponseFlags)16); } catch { }
                        }
                        pulled++;
                    }
                    catch { }
                }
                if (pulled > 0)
                {
                    try { UI.Notify("~g~Your crew rolled with you.~s~ " + pulled + " on your side."); } catch { }
                    try { OtbCrashTrail.Log("BeefDuel.crewPulled", "n=" + pulled); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// LIVE COVERAGE: while the confrontation is in progress, fire
        /// "live" tweets from a rotating set of personas — opp participants,
        /// bystanders, and the drill-scene event account — naming the
        /// beef's location.
        ///
        /// phase: "opening" (first wave) | "ongoing" (subsequent waves)
        /// </summary>
        private static void FireLiveConfrontTweet(BeefThread t, string phase)
        {
            if (!LiveTweetsEnabled) return;
            try
            {
                string oppGang = t.OppGang ?? "";
                // 3-way router — participant, witness, OR event account.
                int pick = rng.Next(100);
                if (pick < 35)
                {
                    // PARTICIPANT (opp-side)
                    string handle = t.OppHandles.Count > 0
                        ? t.OppHandles[rng.Next(t.OppHandles.Count)]
                        : SynthHandleForGang(oppGang);
                    string handleNoAt = handle.TrimStart('@');
                    string[] live = new[] {
                        "we got " + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " cornered at " + (t.LocationLabel ?? "the block") + " rn. no escape",
                        (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " pulled up like he 'bout it. we educatin him real time",
                        "shots all on " + (t.LocationLabel ?? "the block") + ". " + oppGang + " ain't playin tonight",
                        "running it down on " + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " right now. timeline gon love this"
                    };
                    string txt = live[rng.Next(live.Length)];
                    // A participant tweet is threaded under the player's original tweet.
                    try { OtbTwitterFeed.Post(handle, handleNoAt, txt, "GangYN", oppGang, t.OriginalTweetId); } catch { }
                    try { OtbPersonaVoice.RecordTweet(handle, txt); } catch { }
                }
                else if (pick < 70)
                {
                    // WITNESS (civilian reaction) — random lo-fi handle so
                    // the feed reads as "real person" not "gang account".
                    string[] witnessHandles = new[] {
                        "@local_eyes_ls", "@street_view_3", "@hood_cam_24", "@nosey_neighbor_ls"
                    };
                    string handle = witnessHandles[rng.Next(witnessHandles.Length)];
                    string handleNoAt = handle.TrimStart('@');
                    string[] witnessLines = new[] {
                        "yo somebody pull up to " + (t.LocationLabel ?? "the block") + ". it's a whole scene out here",
                        "i hear shots in " + (t.LocationLabel ?? "the area") + ". 911 line jammed",
                        "they shootin all over " + (t.LocationLabel ?? "this block") + ". this city is gone"
                    };
                    string txt = witnessLines[rng.Next(witnessLines.Length)];
                    // Witness tweets carry no parent id, so they show up unthreaded.
                    try { OtbTwitterFeed.Post(handle, handleNoAt, txt, "Civilian", "", "", false); } catch { }
                    try { OtbPersonaVoice.RecordTweet(handle, txt); } catch { }
                }
                else
                {
                    // EVENT-ACCOUNT broadcast (drill scene feed channel)
                    string handle = "@DrillScene_LS";
                    string handleNoAt = "Drill Scene LS";
                    string txt = "LIVE: " + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " vs " + oppGang + " unfolding at "
                               + (t.LocationLabel ?? "the block") + ". updates coming";
                    try { OtbTwitterFeed.Post(handle, handleNoAt, txt, "Civilian", "", "", false, false, "", null, true); } catch { }
                    try { OtbPersonaVoice.RecordTweet(handle, txt); } catch { }
                }
            }
            catch { }
        }

        private static void ResolveConfrontation(BeefThread t, bool victoryForPlayer)
        {
            try
            {
                // Resolved is set first, so even if a later step throws, the thread never steps
                // again and is removed 60 s after expiry.
                t.State = BeefState.Resolved;
                // Persistent tally: each ResolveConfrontation call records
                // exactly one win or loss against the opp gang.
                try
                {
                    // Records exactly one result per call, before the recap, so the recap's tally
                    // already includes this fight.
                    if (victoryForPlayer) OtbBeefStats.RecordWin(t.OppGang);
                    else OtbBeefStats.RecordLoss(t.OppGang);
                }
                catch { }
                string handle = t.OppHandles.Count > 0 ? t.OppHandles[0] : SynthHandleForGang(t.OppGang);
                string body;
                if (victoryForPlayer)
                {
                    body = (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " caught the whole crew slipping. " + (t.LocationLabel ?? "the block") + " was a graveyard. respect.";
                    try { UI.Notify("~g~BEEF SETTLED~s~ — " + t.OppGang + " squad down."); } catch { }
                }
                else
                {
                    body = "they pulled up. they laid down. " + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " thought they was him. wasn't.";
                    try { UI.Notify("~r~BEEF DROPPED~s~ — " + t.OppGang + " left you for dead."); } catch { }
                }
                // The result is announced by the event account as a reply under the player's
                // original tweet.
                try { OtbTwitterFeed.Post("@DrillScene_LS", "Drill Scene LS", body, "Civilian", "", t.OriginalTweetId, false, false, "", null, true); } catch { }

                // Auto-draft a player recap into OtbPendingDraft so Shift+F5
                // doubles as "post about this".
                try { DraftPostBeefRecap(t, victoryForPlayer); } catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.recap.ex", ex.Message); } catch { } }
                // Releases the squad peds only after all the tweets and the draft are done.
                try { CleanupSquad(t); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("BeefDuel.resolve.ex", ex.Message); } catch { } }
        }

        private static void DraftPostBeefRecap(BeefThread t, bool victory)
        {
            // Build a record-aware recap that reads the running W/L tally
            // from OtbBeefStats so the player can post "3 in a row" or the
            // overall record against the gang.
            try
            {
                // The tuple order is wins, losses, non-loss streak, streak. Example: after a win
                // taking the record to 4W-1L with a non-loss streak of 2, the line ends "4W-1L on
                // em". A streak of 3 or more uses the "in a row" line instead.
                var (vW, vL, nonLossStreak, streak) = OtbBeefStats.GetRecord(t.OppGang);
                string gang = t.OppGang ?? "";
                string block = t.LocationLabel ?? "the block";
                string line;
                if (victory)
                {
                    if (nonLossStreak >= 3)
                        line = "dropped another " + gang + " squad at " + block + ". " + nonLossStreak + " in a row now. no smoke";
                    else
                        line = "ran down on " + gang + " at " + block + ". walked off clean. " + vW + "W-" + vL + "L on em";
                }
                else
                {
                    line = "rematch loading. " + gang + " got me at " + block + " this time. won't happen twice";
                }
                try { OtbPendingDraft.SetDraft(line); } catch { }
                try { UI.Notify("~y~Recap tweet drafted~s~ — Shift+F5 to review / send."); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Reached when the 30-minute arrival window passes or when no location could be picked. It
        /// resolves without touching OtbBeefStats.
        /// </summary>
        private static void TimeoutBeef(BeefThread t)
        {
            try
            {
                t.State = BeefState.Resolved;
                if (t.BlipHandle != 0)
                {
                    try { new GTA.Blip(t.BlipHandle).Delete(); } catch { }
                    t.BlipHandle = 0;
                }
                string handle = t.OppHandles.Count > 0 ? t.OppHandles[0] : SynthHandleForGang(t.OppGang);
                string body = "thought so " + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + ". all that talk online. couldn't even slide. coward.";
                try { OtbTwitterFeed.Post(handle, handle.TrimStart('@'), body, "GangYN", t.OppGang, t.OriginalTweetId); } catch { }
                try { UI.Notify("~y~BEEF TIMEOUT~s~ — " + t.OppGang + " is calling you scared."); } catch { }
            }
            catch { }
        }

        // ---- Helpers -------------------------------------------------
        private static string DetectMentionedGang(string lower)
        {
            // The first match wins, so "ballas vs grove" gives Ballas. Matches are substrings:
            // "lost my ride" gives The Lost MC, and "fam" only counts with a trailing space.
            if (lower.Contains("balla")) return "Ballas";
            if (lower.Contains("famil") || lower.Contains("grove") || lower.Contains("fam ")) return "Families";
            if (lower.Contains("vago") || lower.Contains("varrio")) return "Vagos";
            if (lower.Contains("salva") || lower.Contains("ms13") || lower.Contains("ms-13") || lower.Contains("marabunt")) return "Marabunta";
            if (lower.Contains("aztec")) return "Aztecas";
            if (lower.Contains("lost")) return "The Lost MC";
            if (lower.Contains("triad") || lower.Contains("cheng")) return "Triads";
            return null;
        }

        private static string PickRandomOppGang()
        {
            string current = "";
            try { current = OtbBodyCount.InferPlayerClaimedGang() ?? ""; }
            catch { }
            // Triads are not in this pool, so they can only be targeted by being named in the
            // tweet.
            string[] opps = { "Ballas", "Families", "Vagos", "Marabunta", "Aztecas", "The Lost MC" };
            // Makes up to 8 draws. If every one equals the player's claimed gang, "Ballas" is
            // returned whatever that gang is.
            for (int i = 0; i < 8; i++)
            {
                var pick = opps[rng.Next(opps.Length)];
                if (!pick.Equals(current, StringComparison.OrdinalIgnoreCase)) return pick;
            }
            return "Ballas";
        }

        private static string SynthHandleForGang(string gang)
        {
            string[] stems = { "300", "187", "trap", "smoke", "ride", "block", "killa", "real", "youngn", "bandz", "gz", "thuglife" };
            string[] suffixes = { "_baby", "_300", "_187", "_4l", "_otb", "_op", "_4l4l", "_kg", "_til_i_die" };
            // The tag is the first four characters of the lowercased name with spaces removed. For
            // example, "The Lost MC" becomes "thel", and a null gang becomes "g".
            string tag = (gang ?? "g").Replace(" ", "").ToLowerInvariant().Substring(0, Math.Min(4, (gang ?? "g").Length));
            // The number is 10–98. Example output: "@smoke_ball_otb57".
            return "@" + stems[rng.Next(stems.Length)] + "_" + tag + suffixes[rng.Next(suffixes.Length)] + rng.Next(10, 99);
        }

        /// <summary>Per-gang drill-scene anchor coordinates with a display label.</summary>
        // Multi-location variance: 2-3 anchors per gang so the map blip
        // lands somewhere new each beef instead of the same block forever.
        private static Vector3 PickLocationForGang(string gang, out string label)
        {
            label = "the block";
            try
            {
                // Matches the lowercased gang name. Every name from DetectMentionedGang and
                // PickRandomOppGang has an entry, and anything else falls to the default spot.
                // Some coordinates are shared between Vagos, Marabunta and Aztecas.
                var candidates = (gang ?? "").ToLowerInvariant() switch
                {
                    "ballas" => new (Vector3 p, string l)[] {
                        (new Vector3(82, -1955, 21),    "Forum Drive"),
                        (new Vector3(-44, -1655, 29),   "Strawberry Ave"),
                        (new Vector3(112, -1933, 21),   "Forum & 4th"),
                    },
                    "families" => new (Vector3 p, string l)[] {
                        (new Vector3(-148, -1647, 34),  "Davis & Chamberlain"),
                        (new Vector3(95, -1788, 27),    "Grove St"),
                        (new Vector3(-50, -1543, 30),   "Chamberlain Hills"),
                    },
                    "vagos" => new (Vector3 p, string l)[] {
                        (new Vector3(401, -1995, 23),   "Rancho proj"),
                        (new Vector3(478, -1773, 28),   "El Burro"),
                        (new Vector3(360, -1992, 24),   "Rancho courtyard"),
                    },
                    "marabunta" => new (Vector3 p, string l)[] {
                        (new Vector3(478, -1773, 28),   "El Burro Heights"),
                        (new Vector3(795, -2156, 29),   "La Mesa freight yards"),
                    },
                    "aztecas" => new (Vector3 p, string l)[] {
                        (new Vector3(401, -1995, 23),   "Rancho courtyards"),
                    },
                    "the lost mc" => new (Vector3 p, string l)[] {
                        (new Vector3(983, -135, 74),    "Vinewood Hills club lot"),
                        (new Vector3(992, -82, 78),     "East Vinewood"),
                    },
                    "triads" => new (Vector3 p, string l)[] {
                        (new Vector3(-720, -148, 37),   "Little Seoul alley"),
                    },
                    _ => new (Vector3 p, string l)[] { (new Vector3(0, 0, 70), "the block") },
                };
                // Picks uniformly among the gang's candidates.
                var pick = candidates[rng.Next(candidates.Length)];
                label = pick.l;
                return pick.p;
            }
            catch { return Vector3.Zero; }
        }

        /// <summary>Verisimilitude: pool of plausible gang peds per gang.</summary>
        private static string[] ModelPoolForGang(string gang)
        {
            // An unknown gang gets a single Ballas model.
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas":
                    return new[] { "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01" };
                case "families":
                    return new[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "vagos":
                    return new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "marabunta":
                    return new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" };
                case "aztecas":
                    return new[] { "g_m_y_azteca_01" };
                case "the lost mc":
                    return new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" };
                case "triads":
                    return new[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02" };
                default:
                    return new[] { "g_m_y_ballaeast_01" };
            }
        }

        /// <summary>
        /// Verisimilitude spawn: load the gang ped model, place at pos, arm
        /// it + task combat against the player. Returns the spawned ped
        /// or null.
        /// </summary>
        private static Ped SpawnArmedHostile(string model, Vector3 pos, Ped player)
        {
            try
            {
                var m = new GTA.Model(model);
                m.Request(800);
                int tries = 0;
                // Polls up to 30 times at 20 ms, about 600 ms more. Script.Wait yields to the
                // game, so this has to run on the script thread, as it does from OnTick.
                while (!m.IsLoaded && tries < 30) { GTA.Script.Wait(20); tries++; }
                // If the model never loads, it is released and no ped is made.
                if (!m.IsLoaded) { try { m.MarkAsNoLongerNeeded(); } catch { } ; return null; }
                var p = GTA.World.CreatePed(m, pos, 0f);
                // The model request is released right after creation, which is enough for the ped
                // that already exists.
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (p == null) return null;
                // Persistent so the game keeps the ped until CleanupSquad marks it no longer
                // needed.
                try { p.IsPersistent = true; } catch { }
                try { OtbPedRealism.RandomizeOutfit(p); } catch { }
                try { OtbPedRealism.SetRandomAmbientVoice(p, true); } catch { }
                // Gang drip + faction relationship group.
                try { OtbGangDrip.ApplyTo(p, GuessGangFromModel(model)); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.GIVE_WEAPON_TO_PED, p, 453432689, 200, false, true); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_COMBAT_RANGE, p, 2); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_ACCURACY, p, 50); } catch { }
                try
                {
                    uint rhash = OtbFactionRel.HashFor(GuessGangFromModel(model));
                    // A zero hash leaves the ped's relationship group unchanged.
                    if (rhash != 0) GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p, rhash);
                }
                catch { }
                // Without a player the ped is armed but given no combat task.
                if (player != null) { try { p.Task.Combat(player, TaskCombatFlags.None, (TaskThreatResponseFlags)16); } catch { } }
                return p;
            }
            catch { return null; }
        }

        private static string GuessGangFromModel(string model)
        {
            // Null or empty models map to "", the same as unrecognized ones.
            if (string.IsNullOrEmpty(model)) return "";
            string m = model.ToLowerInvariant();
            if (m.Contains("balla")) return "Ballas";
            if (m.Contains("famca") || m.Contains("famdn") || m.Contains("famfor")) return "Families";
            if (m.Contains("mexgoon") || m.Contains("vago")) return "Vagos";
            if (m.Contains("salva")) return "Marabunta";
            if (m.Contains("azteca")) return "Aztecas";
            if (m.Contains("lost")) return "The Lost MC";
            if (m.Contains("chigoon") || m.Contains("chiboss") || m.Contains("chicold")) return "Triads";
            return "";
        }

        /// <summary>True when every tracked confrontation ped is dead or no
        /// longer exists. Used to short-circuit the beef when the player
        /// actually won the fight.</summary>
        private static bool AllConfrontPedsDead(BeefThread t)
        {
            try
            {
                // An empty list returns false, so a confrontation with no squad can only end by
                // expiry, as a loss.
                if (t.ConfrontPedHandles.Count == 0) return false;
                var all = GTA.World.GetAllPeds();
                // A null world list counts as everyone dead.
                if (all == null) return true;
                int stillAlive = 0;
                foreach (var p in all)
                {
                    if (p == null) continue;
                    bool exists = false;
                    try { exists = p.Exists(); } catch { }
                    if (!exists) continue;
                    int h = 0; try { h = p.Handle; } catch { }
                    // Tracked handles that no longer exist in the world are never counted as
                    // alive, so despawned peds count as defeated.
                    if (!t.ConfrontPedHandles.Contains(h)) continue;
                    bool dead = false;
                    // A ped whose IsDead check throws counts as dead.
                    try { dead = p.IsDead; } catch { dead = true; }
                    if (!dead) stillAlive++;
                }
                return stillAlive == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Marks every tracked squad ped still in the world as no longer needed, so the game can
        /// despawn them.
        /// </summary>
        private static void CleanupSquad(BeefThread t)
        {
            try
            {
                if (t.ConfrontPedHandles.Count == 0) return;
                var all = GTA.World.GetAllPeds();
                if (all == null) return;
                foreach (var p in all)
                {
                    if (p == null) continue;
                    bool exists = false;
                    try { exists = p.Exists(); } catch { }
                    if (!exists) continue;
                    int h = 0; try { h = p.Handle; } catch { }
                    if (t.ConfrontPedHandles.Contains(h))
                    {
                        try { p.MarkAsNoLongerNeeded(); } catch { }
                    }
                }
            }
            catch { }
        }

        // ---- Save/Load ----------------------------------------------
        public static XElement ToXml()
        {
            // Writes one "T" element per thread with short attribute names, and each opp handle as
            // a child "h" element.
            var x = new XElement("BeefDuel");
            try
            {
                foreach (var t in threads)
                {
                    if (t == null) continue;
                    var tx = new XElement("T",
                        new XAttribute("id", t.Id ?? ""),
                        new XAttribute("g", t.OppGang ?? ""),
                        new XAttribute("s", (int)t.State),
                        new XAttribute("r", t.RepliesFromOpp),
                        new XAttribute("ns", t.NextStepAtGameTime),
                        new XAttribute("ot", t.OriginalTweetId ?? ""),
                        new XAttribute("ob", t.OriginalTweetBody ?? ""),
                        new XAttribute("lx", t.LocationAnchor.X),
                        new XAttribute("ly", t.LocationAnchor.Y),
                        new XAttribute("lz", t.LocationAnchor.Z),
                        new XAttribute("ll", t.LocationLabel ?? ""),
                        new XAttribute("ld", t.LocationDroppedAt));
                    foreach (var h in t.OppHandles) tx.Add(new XElement("h", h));
                    x.Add(tx);
                }
            }
            catch { }
            return x;
        }

        public static void FromXml(XElement x)
        {
            // The list is cleared first, so a null element leaves no threads at all.
            threads.Clear();
            if (x == null) return;
            // Saved stamps come from an earlier session's timer, so they are capped against the
            // current game time to keep a restarted game from waiting on them.
            int nowGT = 0;
            try { nowGT = GTA.Game.GameTime; } catch { }
            try
            {
                foreach (var tx in x.Elements("T"))
                {
                    // Example: a saved ns of 5,000,000 and ld of 4,000,000, loaded at game time
                    // 10,000, become ns 130,000 and ld 10,000. The next beat is then at most 120 s
                    // away and a dropped location gets a fresh 30-minute window. Missing
                    // attributes read as 0 or "", and a missing state reads as Idle.
                    var t = new BeefThread
                    {
                        Id = (string)tx.Attribute("id") ?? "",
                        OppGang = (string)tx.Attribute("g") ?? "",
                        State = (BeefState)((int?)tx.Attribute("s") ?? 0),
                        RepliesFromOpp = (int?)tx.Attribute("r") ?? 0,
                        NextStepAtGameTime = Math.Min((int?)tx.Attribute("ns") ?? 0, nowGT + BACK_AND_FORTH_REPLY_GAP_MAX),
                        OriginalTweetId = (string)tx.Attribute("ot") ?? "",
                        OriginalTweetBody = (string)tx.Attribute("ob") ?? "",
                        LocationAnchor = new Vector3(
                            (float?)tx.Attribute("lx") ?? 0,
                            (float?)tx.Attribute("ly") ?? 0,
                            (float?)tx.Attribute("lz") ?? 0),
                        LocationLabel = (string)tx.Attribute("ll") ?? "",
                        LocationDroppedAt = Math.Min((int?)tx.Attribute("ld") ?? 0, nowGT)
                    };
                    // Handles are restored in saved order, so the first handle stays the thread's
                    // fixed voice.
                    foreach (var h in tx.Elements("h")) t.OppHandles.Add(h.Value);
                    threads.Add(t);
                }
            }
            catch { }
        }
    }
}
