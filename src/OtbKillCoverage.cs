using System;
using System.Collections.Generic;

namespace RaldaLia
{
    /// <summary>
    /// Kill-coverage burst orchestrator.
    ///
    /// When a kill is reported, this module runs a multi-tweet burst on a
    /// background task and assigns atmosphere tweets by notoriety tier:
    ///
    ///   LEGEND       — news flash + 4-6 support tweets + 3-5 hater tweets +
    ///                  3-4 speculation tweets + 5-8 memorial tweets +
    ///                  trending tweet
    ///   POPULAR      — news flash + 3-5 support tweets + 2-3 hater tweets +
    ///                  2-3 speculation tweets + 2-4 memorial tweets
    ///   LOCAL_FIGURE — sometimes a news flash + 1-2 support tweets +
    ///                  1 hater tweet + 1 speculation tweet
    ///   NOBODY       — at most 1 support tweet
    ///
    /// Tweets route through the systemic-mirror handle pattern
    /// via OtbLlmWorker.GetOrQueueFill so the LLM generates pool content and
    /// static seed lines cover the gap.
    ///
    /// The burst is spread out with short sleeps so it lands naturally in the
    /// player's feed instead of all at t=0 (which reads as a glitch).
    /// </summary>
    internal static class OtbKillCoverage
    {
        /// <summary>
        /// Starts enabled, unlike the K-9 unit.
        /// </summary>
        public static bool Enabled = true;

        // per-burst wall-clock cap. The burst's internal sleeps are
        // time-budgeted. The cap here is a SAFETY NET — once the burst has
        // run 12s, it stops emitting.
        private const int BURST_TIME_BUDGET_MS = 12000;

        private static readonly Random rng = new Random();

        private static readonly string[] SUPPORTER_HANDLES = new string[] {
            "trap_dispatch_ls", "blockwire_ls", "demon_time_la", "shooters_only",
            "no_cap_news", "thaspot_ls", "city_bodies", "drillscene_west"
        };
        private static readonly string[] SUPPORTER_LINES = new string[] {
            "{{P}} just got another one. {{NICK}} down. salute",
            "{{NICK}} thought he was untouchable. {{P}} different",
            "yall hear bout {{NICK}}? {{P}} keep eating",
            "RIP {{NICK}} but on G {{P}} a problem",
            "{{P}} bagged {{NICK}}. timeline gonna lose it",
            "if {{P}} got {{NICK}} then ain't nobody safe",
            "another notch for {{P}}. body count up",
            "{{P}} is built different. {{NICK}} found out the hard way"
        };

        private static readonly string[] HATER_HANDLES = new string[] {
            "the_truth_ls", "real_ones_only", "facts_dont_lie", "exposed_la",
            "snitch_watch", "block_realtalk", "no_handouts", "hood_facts"
        };
        private static readonly string[] HATER_LINES = new string[] {
            "{{P}} only kill em when they sleeping. catch {{NICK}} head up he'd been alive",
            "y'all hyping {{P}} for offing {{NICK}}? {{NICK}} had bigger ops than him",
            "{{P}} clout chasing off {{NICK}} body. corny",
            "{{NICK}} was a real one. {{P}} a opp killer not a real shooter",
            "every body {{P}} catch is a sleep job. soft work",
            "{{P}} couldn't see {{NICK}} on a fair fight. take that L",
            "the only reason {{P}} got {{NICK}} is cause {{NICK}} was solo. weak",
            "{{P}} ain't 'bout it. {{NICK}} was the truth, RIP my dawg",
            "watch how the timeline gas {{P}} when {{NICK}} got more clout than him"
        };

        private static readonly string[] SPECULATION_HEADS = new string[] {
            "they sayin", "word is", "heard around the way that",
            "my cousin told me", "the streets sayin", "drillscene tea —",
            "i heard {{NICK}} got got cause", "lowkey i think"
        };

        private static readonly string[] MEMORIAL_HANDLES = new string[] {
            "real_ones_remember", "rip_the_block", "the_homies_we_lost",
            "we_dont_forget", "longlive_la", "rip_legends"
        };
        private static readonly string[] MEMORIAL_LINES = new string[] {
            "long live {{NICK}} 🕊️ took my dawg too soon",
            "RIP {{NICK}}. {{AGE}} was too young 🙏",
            "{{NICK}} put us on. legend. 🕯️",
            "can't believe {{NICK}} gone. {{PERSONA}} forever in our hearts",
            "they took {{NICK}} from us. real ones know what he was about 🙏",
            "long live {{NICK}}. {{SETTAG}} til the world end 🕊️"
        };

        /// <summary>
        /// process-level dedupe of fired burst fingerprints.
        /// Without this, every kill site that calls FireBurst for the same
        /// fingerprint spawns a separate burst. Once the set passes 500
        /// entries it is cleared (cheap upper bound).
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _fired =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// single-flight bounding. The semaphore caps live bursts
        /// at 1; concurrent kills drop their spawn instead of stacking.
        /// KillCoverage is atmosphere — losing one to a backed-up gate is
        /// acceptable; piling up is not.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _burstGate =
            new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Public entry. Skips if Enabled is false, the fingerprint is empty
        /// or already fired, or no dossier can be built.
        /// </summary>
        public static void FireBurst(string victimFingerprint, string victimGang, string victimName, string victimNickname, string zoneLabel)
        {
            if (!Enabled) return;
            if (string.IsNullOrEmpty(victimFingerprint)) return;
            // process-level dedupe by identity. The same NPC often
            // funnels through several distinct death callbacks; first caller
            // wins; subsequent dupes drop silently.
            if (!_fired.Add(victimFingerprint)) return;
            // After a clear, fingerprints seen earlier are no longer known, so a very late
            // duplicate callback could start a second burst.
            if (_fired.Count > 500) _fired.Clear();
            // Pull dossier (GetOrCreate is the only public path that lets us
            // pull tier without re-deriving). For new dossiers this runs the
            // tier derivation.
            OtbVictimBackstory.Dossier d = null;
            // A null gang is passed as "" so the dossier key is stable. Name and nickname are
            // passed through as they are.
            try { d = OtbVictimBackstory.GetOrCreate(victimFingerprint, victimGang ?? "",
                                                      victimName, victimNickname); }
            catch { }
            if (d == null) return;

            try { OtbCrashTrail.Log("KillCoverage.fire", d.Nickname + " (" + d.NotorietyTier + ") @ " + zoneLabel); } catch { }

            // spawn the burst Task only if the gate is free, and
            // release on completion. If the gate's busy (previous burst still
            // in flight — common when LLM latency is high), drop this burst
            // rather than queueing.
            if (!_burstGate.Wait(0))
            {
                // Burst already in flight; skip silently.
                try { OtbCrashTrail.Log("KillCoverage.skip_busy", d.Nickname + " (another burst active)"); } catch { }
                return;
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    RunBurst(d, victimGang, zoneLabel);
                    sw.Stop();
                    try { OtbCrashTrail.Log("KillCoverage.done", d.Nickname + " (" + sw.ElapsedMilliseconds + "ms)"); } catch { }
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("KillCoverage.run.ex", ex.Message); } catch { }
                }
                finally
                {
                    // The release is in finally so an exception in RunBurst cannot leave the gate
                    // stuck at 0, which would silence every later burst.
                    try { _burstGate.Release(); } catch { }
                }
            });
        }

        /// <summary>
        /// time-budgeted wait. Returns false if the burst has exceeded
        /// its wall-clock cap — caller should return immediately. Used between
        /// outer-loop tweet sleeps + burst-thread checkpoints.
        /// </summary>
        private static bool SleepWithinBudget(int startedAtMs, int ms)
        {
            int elapsed = Environment.TickCount - startedAtMs;
            if (elapsed >= BURST_TIME_BUDGET_MS) return false;
            // A single requested sleep is clamped to 800 ms. For example, a request of 1000 sleeps
            // 800.
            int sleep = Math.Min(ms, 800); // never sleep more than 800ms in one chunk
            try { System.Threading.Thread.Sleep(sleep); } catch { }
            // The budget is checked again after the sleep, so the tweet that follows is not
            // emitted once the cap has passed.
            return (Environment.TickCount - startedAtMs) < BURST_TIME_BUDGET_MS;
        }

        private static void RunBurst(OtbVictimBackstory.Dossier d, string victimGang, string zoneLabel)
        {
            int burstStartedAt = Environment.TickCount;
            var notor = d.NotorietyTier;
            int supportCount, haterCount, specCount;

            // outer-loop tweet counts lowered across all tiers.
            // High-volume kill chains were piling tweets up 2-3 minutes from
            // their kills, which fights wanted-star / news-feed expectations.
            try
            {   // breaking news flash (instant, always at burst start)
                string notifyPrefix;
                switch (notor)
                {
                    case OtbVictimBackstory.Notoriety.Legend: notifyPrefix = "~p~LEGEND DOWN~s~"; break;
                    case OtbVictimBackstory.Notoriety.Popular: notifyPrefix = "~o~POPULAR FIGURE DOWN~s~"; break;
                    case OtbVictimBackstory.Notoriety.LocalFigure: notifyPrefix = "~y~Local figure down~s~"; break;
                    default: notifyPrefix = ""; break;
                }
                if (!string.IsNullOrEmpty(notifyPrefix))
                {
                    string notifyMsg = notifyPrefix + " — " + d.Nickname + " (" + OtbVictimBackstory.ResolvePlayerTokens(d.PublicPersona ?? "") + ") — timeline going crazy.";
                    // UI calls are handed to the main thread because this code runs on a
                    // thread-pool task.
                    OtbMainThread.ScheduleOnMainThread(() => { try { UI.Notify(notifyMsg); } catch { } });
                }
            }
            catch { }

            if (notor == OtbVictimBackstory.Notoriety.Legend || notor == OtbVictimBackstory.Notoriety.Popular)
            {
                FireNewsFlash(d, victimGang, zoneLabel, true);
                if (!SleepWithinBudget(burstStartedAt, 400)) return;
            }
            else if (notor == OtbVictimBackstory.Notoriety.LocalFigure && rng.Next(100) < 40)
            {
                FireNewsFlash(d, victimGang, zoneLabel, false);
                if (!SleepWithinBudget(burstStartedAt, 400)) return;
            }

            {   // layer 2: systemic-mirror support (20-30% fewer tweets per tier)
                switch (notor)
                {
                    // rng.Next(n) returns 0..n-1. Legend gives 4..6 supporters and Popular 3..5.
                    // LocalFigure gives 1..2 and Nobody 0..1.
                    case OtbVictimBackstory.Notoriety.Legend: supportCount = 4 + rng.Next(3); break;
                    case OtbVictimBackstory.Notoriety.Popular: supportCount = 3 + rng.Next(3); break;
                    case OtbVictimBackstory.Notoriety.LocalFigure: supportCount = 1 + rng.Next(2); break;
                    default: supportCount = rng.Next(2); break;
                }
                for (int i = 0; i < supportCount; i++)
                {
                    FireSupporterTweet(d, victimGang);
                    // Each gap is 350..749 ms. An early return skips the later layers and the
                    // final log line.
                    if (!SleepWithinBudget(burstStartedAt, 350 + rng.Next(400))) return;
                }
            }

            {   // layer 3: hater speculation (20-30% fewer tweets per tier)
                switch (notor)
                {
                    case OtbVictimBackstory.Notoriety.Legend: haterCount = 3 + rng.Next(3); break;
                    case OtbVictimBackstory.Notoriety.Popular: haterCount = 2 + rng.Next(2); break;
                    // rng.Next(1) is always 0, so a LocalFigure gets exactly 1 hater.
                    case OtbVictimBackstory.Notoriety.LocalFigure: haterCount = 1 + rng.Next(1); break;
                    default: haterCount = 0; break;
                }
                for (int i = 0; i < haterCount; i++)
                {
                    FireHaterTweet(d, victimGang);
                    if (!SleepWithinBudget(burstStartedAt, 350 + rng.Next(400))) return;
                }
            }

            {   // layer 4: speculation tweet about WHY (20-30% fewer tweets per tier)
                switch (notor)
                {
                    case OtbVictimBackstory.Notoriety.Legend: specCount = 3 + rng.Next(2); break;
                    case OtbVictimBackstory.Notoriety.Popular: specCount = 2 + rng.Next(2); break;
                    case OtbVictimBackstory.Notoriety.LocalFigure: specCount = 1; break;
                    default: specCount = 0; break;
                }
                for (int i = 0; i < specCount; i++)
                {
                    FireSpeculationTweet(d, victimGang);
                    if (!SleepWithinBudget(burstStartedAt, 350 + rng.Next(400))) return;
                }
            }

            if (notor == OtbVictimBackstory.Notoriety.Legend || notor == OtbVictimBackstory.Notoriety.Popular)
            {
                // layer 5: memorial wave
                int memorCount = notor == OtbVictimBackstory.Notoriety.Legend ? (5 + rng.Next(4)) : (2 + rng.Next(3));
                for (int i = 0; i < memorCount; i++)
                {
                    FireMemorialTweet(d);
                    if (!SleepWithinBudget(burstStartedAt, 300 + rng.Next(400))) return;
                }
            }

            if (notor == OtbVictimBackstory.Notoriety.Legend)
            {
                // layer 6: viral trending hashtag (single tweet)
                FireTrendingTweet(d);
            }

            try { OtbCrashTrail.Log("KillCoverage.done",
                d.Nickname + " support=" + supportCount + " hate=" + haterCount + " spec=" + specCount);
            } catch { }
        }

        // ---------------------------------------------------------------
        // Per-type tweet emitters
        // ---------------------------------------------------------------
        private static void FireNewsFlash(OtbVictimBackstory.Dossier d, string victimGang, string zoneLabel, bool breaking)
        {
            try
            {
                string handle = "@LSNewsDesk";
                string name   = "LS News Desk";
                string where  = string.IsNullOrEmpty(zoneLabel) ? "Los Santos" : zoneLabel;
                string childLine = !string.IsNullOrEmpty(d.KidLine) ? (" " + d.KidLine + ".") : "";
                // The news flash names the victim by FullName and, when one
                // exists, the public persona.
                string personaPart = !string.IsNullOrEmpty(d.PublicPersona) ? (", known as a " + d.PublicPersona) : "";
                // For example, 12500 followers reads "(had 12.5K followers online)". Counts of
                // 1000 or less are left out.
                string followerPart = d.PriorOnlineFollowers > 1000 ? (" (had " + FormatThousands(d.PriorOnlineFollowers) + " followers online)") : "";
                string prefix = breaking ? "BREAKING: " : "";
                string body = prefix + d.Nickname + " (" + d.Age + "), " + d.FullName + personaPart + followerPart + ", killed in " + where + "." + childLine + " LSPD investigating. Suspect at large.";
                Post(handle, name, body, "Civilian", "", "", hostile:false, verified:true, fingerprint:"");
            }
            catch { }
        }

        private static void FireSupporterTweet(OtbVictimBackstory.Dossier d, string victimGang)
        {
            try
            {
                // The handle gets a suffix from 10..998, so repeated posts from one base handle
                // still look like different accounts.
                string handle = "@" + SUPPORTER_HANDLES[rng.Next(SUPPORTER_HANDLES.Length)] + rng.Next(10, 999).ToString();
                string name   = handle.Substring(1).Replace("_", " ");
                // Systemic cache key parameterized on victim gang so each
                // rival group has its own AI-generated pool.
                string cacheKey = "killcov:supporter:" + (victimGang ?? "any").ToLowerInvariant();
                var tokens = new System.Collections.Generic.Dictionary<string, string> {
                    { "P",    OtbTwitterFeed.PlayerHandle ?? "@choppa_frank" },
                    { "NICK", d.Nickname ?? "him" },
                };
                // GetOrQueueFill is handed a generator delegate and the static lines, along with
                // the {{P}}/{{NICK}} tokens.
                string body = OtbLlmWorker.GetOrQueueFill(cacheKey, tokens, () => GenSupporterLine(victimGang), SUPPORTER_LINES);
                Post(handle, name, body, "Civilian", "", "", false, false, "");
            }
            catch { }
        }

        private static string GenSupporterLine(string victimGang)
        {
            string sys = "You are writing fictional GTA V drill-scene NPC tweets (M-rated). " +
                "Generate ONE short tweet a hood-news handle would post celebrating " +
                "@choppa_frank for catching a body on a " + (victimGang ?? "rival") + " member. " +
                "Use {{P}} for the player's @ and {{NICK}} for the victim's nickname. " +
                "Lowercase, under 180 chars. No hashtags. No 'I cannot'. Output ONLY the bare tweet.";
            string raw = OtbLlmWorker.SimpleClaudeCall(sys, "Write the tweet.", 200);
            return raw;
        }

        private static void FireHaterTweet(OtbVictimBackstory.Dossier d, string victimGang)
        {
            try
            {
                string handle = "@" + HATER_HANDLES[rng.Next(HATER_HANDLES.Length)] + rng.Next(10, 999).ToString();
                string name   = handle.Substring(1).Replace("_", " ");
                string cacheKey = "killcov:hater:" + (victimGang ?? "any").ToLowerInvariant();
                var tokens = new System.Collections.Generic.Dictionary<string, string> {
                    { "P",    OtbTwitterFeed.PlayerHandle ?? "@choppa_frank" },
                    { "NICK", d.Nickname ?? "him" },
                };
                string body = OtbLlmWorker.GetOrQueueFill(cacheKey, tokens, () => GenHaterLine(victimGang), HATER_LINES);
                Post(handle, name, body, "Civilian", "", "", hostile:true, false, "");
            }
            catch { }
        }

        private static string GenHaterLine(string victimGang)
        {
            string sys = "You are writing fictional GTA V drill-scene NPC tweets (M-rated). " +
                "Generate ONE short tweet from a hater roasting @choppa_frank for catching " +
                "a body on a " + (victimGang ?? "rival") + " member. The hater claims the kill was cheap / " +
                "sleeping / not head-up. Use {{P}} for the player's @ and {{NICK}} for the " +
                "victim's nickname. Lowercase, under 180 chars. No 'I cannot'. Output ONLY the bare tweet.";
            return OtbLlmWorker.SimpleClaudeCall(sys, "Write the tweet.", 200);
        }

        private static void FireSpeculationTweet(OtbVictimBackstory.Dossier d, string victimGang)
        {
            try
            {
                string handle = "@hood_tea_" + rng.Next(100, 9999).ToString();
                string name   = "Hood Tea";
                string theory = string.IsNullOrEmpty(d.CauseOfDeathTheory) ? "it was random" : d.CauseOfDeathTheory;
                string cacheKey = "killcov:speculation";
                var tokens = new System.Collections.Generic.Dictionary<string, string> {
                    { "NICK", d.Nickname ?? "him" },
                    { "THEORY", theory },
                };
                // Build seeds by SPECULATION_HEADS framing prefix so each pool
                // entry has the gossipy lead-in template applied.
                string[] seeds = new string[SPECULATION_HEADS.Length * 2];
                for (int i = 0; i < SPECULATION_HEADS.Length; i++)
                {
                    string head = SPECULATION_HEADS[i];
                    seeds[i * 2]     = head + " {{NICK}} got got cause {{THEORY}}. make sense honestly";
                    seeds[i * 2 + 1] = head + " {{NICK}} got got cause {{THEORY}}. people not telling the whole story tho";
                }
                string body = OtbLlmWorker.GetOrQueueFill(cacheKey, tokens, GenSpeculationLine, seeds);
                Post(handle, name, body, "Civilian", "", "", false, false, "");
            }
            catch { }
        }

        private static string GenSpeculationLine()
        {
            string sys = "You are writing fictional GTA V hood-gossip NPC tweets. " +
                "Generate ONE short speculation tweet about why {{NICK}} got killed. " +
                "Reference {{THEORY}} as the rumor. Tone: gossipy, knowing, drill-scene casual. " +
                "Lowercase, under 200 chars. Use {{NICK}} and {{THEORY}} tokens. " +
                "Output ONLY the bare tweet.";
            return OtbLlmWorker.SimpleClaudeCall(sys, "Write the tweet.", 200);
        }

        private static void FireMemorialTweet(OtbVictimBackstory.Dossier d)
        {
            try
            {
                string handle = "@" + MEMORIAL_HANDLES[rng.Next(MEMORIAL_HANDLES.Length)] + rng.Next(10, 999).ToString();
                string name   = handle.Substring(1).Replace("_", " ");
                string cacheKey = "killcov:memorial";
                var tokens = new System.Collections.Generic.Dictionary<string, string> {
                    { "NICK", d.Nickname ?? "him" },
                    { "AGE", d.Age.ToString() },
                    { "PERSONA", d.PublicPersona ?? "real one" },
                    { "SETTAG", d.SetTag ?? "the block" },
                };
                string body = OtbLlmWorker.GetOrQueueFill(cacheKey, tokens, GenMemorialLine, MEMORIAL_LINES);
                Post(handle, name, body, "Civilian", "", "", false, false, "");
            }
            catch { }
        }

        private static string GenMemorialLine()
        {
            string sys = "You are writing fictional GTA V hood-mourning tweets. " +
                "Generate ONE short memorial / 'long live' tweet for a fallen drill-scene figure. " +
                "Use {{NICK}}, {{AGE}}, {{PERSONA}}, {{SETTAG}} tokens. " +
                "Tone: grief + reverence, candle / dove emojis OK, lowercase, under 200 chars. " +
                "Output ONLY the bare tweet.";
            return OtbLlmWorker.SimpleClaudeCall(sys, "Write the tweet.", 200);
        }

        private static void FireTrendingTweet(OtbVictimBackstory.Dossier d)
        {
            try
            {
                // Spaces and hyphens are removed so the nickname forms one unbroken hashtag token.
                string handle = "#" + (d.Nickname ?? "RIP").Replace(" ", "").Replace("-", "");
                string body = handle + " trending #1 in LS. The city ain't ready. " + (d.PublicPersona ?? "real one") + " gone too soon.";
                Post("@DrillScene_LS", "Drill Scene LS", body, "Civilian", "", "", false, verified:true, fingerprint:"");
            }
            catch { }
        }

        private static void Post(string handle, string name, string body, string archetype, string gang, string inReplyToId, bool hostile, bool verified, string fingerprint)
        {
            try
            {
                OtbTwitterFeed.Post(handle, name, body, archetype, gang, string.IsNullOrEmpty(inReplyToId) ? null : inReplyToId,
                                    hostile, false, fingerprint, null, verified, false);
                // PersonaVoiceBank: record KillCoverage tweets against
                // their handle so later tweets from the same handle can be
                // diversified against recent bodies.
                try { OtbPersonaVoice.RecordTweet(handle, body); }
                catch { }
            }
            catch { }
        }

        private static string FormatThousands(int n)
        {
            // Values are shown to one decimal place, with a trailing .0 dropped. For example,
            // 1500000 becomes "1.5M" and 2000 becomes "2K".
            if (n >= 1000000) return (n / 1000000.0).ToString("0.#") + "M";
            if (n >= 1000) return (n / 1000.0).ToString("0.#") + "K";
            return n.ToString();
        }
    }
}
