/*
 * Turns a player's post on the in-game feed into a burst of generated NPC replies. OnPlayerTweet
 * lowercases the text, then hands the work to a background task that checks it for mother insults,
 * kill claims, gang slander and @-handles, and calls one handler per trigger. Each handler builds
 * a persona (reused from the feed or made up), asks AskLlmCounter for a single line, posts it as a
 * reply and records it under that handle. If no trigger posts anything, one ambient reply goes
 * out. A "hot" result adds waves of pile-on replies and quote posts. The shared Random and the
 * worker lock keep whole cascades from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace RaldaLia
{
    /// <summary>
    /// THE PLAYER-TWEET CONVERSATION ENGINE.
    ///
    /// When the player posts to the Otb Life Twitter feed, the relevant NPCs react with
    /// dynamically-generated counter-tweets, so the feed pushes back.
    ///
    /// THE CONVERSATION CASCADE BY TRIGGER:
    ///   - Player tweet mentions "ya mama" / "yo mama" / "ur mom" / similar → a Mama figure
    ///     fires a counter-tweet. She reads the player's exact words and responds in fury.
    ///
    ///   - Player tweet contains a claim phrase like "I did that" / "thats me" / "i smoked"
    ///     → a grieving mother and 1-2 homies of the victim's gang post counter-tweets.
    ///
    ///   - Player tweet slanders a specific gang (e.g., "fuck ballas") → that gang's members
    ///     respond with direct clapbacks.
    ///
    ///   - Player tweet @-mentions a specific NPC handle → that NPC fires a tweet back,
    ///     respecting their archetype.
    ///
    ///   - Nothing else fired → one ambient NPC posts a take.
    ///
    /// Think of this as the FICTIONAL TIMELINE responding to the PLAYER's account.
    /// </summary>
    internal static class OtbTweetReactor
    {
        /// <summary>
        /// Read only at the top of OnPlayerTweet, so clearing it stops new cascades but not one
        /// that is already queued.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// System.Random is not thread-safe. Every draw from it in this class happens inside the
        /// worker while it holds workerLock, so no two draws ever overlap.
        /// </summary>
        private static readonly Random rng = new Random();
        /// <summary>
        /// Serialises whole cascades, not single calls. A tweet that arrives while a viral wave is
        /// sleeping waits for the entire earlier cascade to finish, including every 20-second LLM
        /// timeout along the way.
        /// </summary>
        private static readonly object workerLock = new object();

        /// <summary>Called when the player posts a tweet. The work is queued to a background
        /// thread so the post itself returns instantly.</summary>
        public static void OnPlayerTweet(string body, OtbTwitterFeed.Tweet origin)
        {
            if (!Enabled) return;
            // A blank body or a null origin produces no reaction and no log line.
            if (string.IsNullOrWhiteSpace(body) || origin == null) return;

            // The trace keeps only the first 60 characters. The try keeps a logging failure from
            // blocking the reaction.
            try { OtbCrashTrail.Log("TweetReactor.in", body.Length > 60 ? body.Substring(0, 60) : body); } catch { }

            // Capture the player's exact tweet text before handing off to the worker.
            string playerTweetExact = body;
            // The lowercased copy is used only for keyword and handle matching, and the exact text
            // goes into every prompt. Invariant casing keeps the matching independent of the
            // machine's culture.
            string playerTweetLower = body.ToLowerInvariant();
            // A missing id becomes "". That value is then passed as inReplyToId or quotedTweetId
            // for every post in this cascade.
            string originId = origin.Id ?? "";

            // Returns at once. Everything the task needs is copied into locals first, so the
            // closure never reads the caller's objects after this point.
            Task.Run(() =>
            {
                lock (workerLock)   // Single-thread the LLM calls
                {
                    // Each handler catches its own errors. This outer catch only covers the
                    // trigger checks themselves and the hot-trigger logic, and logs the message
                    // before the cascade ends.
                    try
                    {
                        // Holds the number of posts made by triggers 1 to 4. It decides both the
                        // ambient fallback and the hot check.
                        int fired = 0;

                        // TRIGGER 1 — Ya Mama reference: Mama figure responds
                        if (HasAny(playerTweetLower, MAMA_TRIGGERS))
                        {
                            // Passing true selects the insult register. A tweet that also contains
                            // a claim phrase produces a second family reply below, this time with
                            // the claim register.
                            fired += FireFamilyResponse(playerTweetExact, originId, true);
                        }

                        // TRIGGER 2 — Kill claim: Family figure responds + opp homie threatens
                        if (HasAny(playerTweetLower, CLAIM_TRIGGERS))
                        {
                            // A claim alone adds 1 family reply plus 1 or 2 homie replies, so
                            // fired goes up by 2 or 3.
                            fired += FireFamilyResponse(playerTweetExact, originId, false);
                            fired += FireHomieResponse(playerTweetExact, originId);
                            // Detective cold-case hook for the kill claim, run on the main thread.
                            try
                            {
                                // Only the exact tweet text is handed on. The call runs later on
                                // the main thread, not on this worker.
                                OtbMainThread.ScheduleOnMainThread(() =>
                                    OtbDetectiveCases.OnPlayerKillClaimTweet(playerTweetExact));
                            }
                            catch { }
                        }

                        // TRIGGER 3 — Gang slander: that gang's members clap back
                        string slanderedGang = DetectSlanderedGang(playerTweetLower);
                        // DetectSlanderedGang returns null when no slander key matches. At most
                        // one gang is picked per tweet.
                        if (!string.IsNullOrEmpty(slanderedGang))
                        {
                            // Adds between 1 and 3 posts, all attributed to the slandered gang.
                            fired += FireGangResponse(playerTweetExact, originId, slanderedGang);
                            // Record the offense as a faction grudge (+10), on the main thread.
                            string slandergangCopy = slanderedGang;
                            try
                            {
                                OtbMainThread.ScheduleOnMainThread(() =>
                                {
                                    // The inner try swallows a NoteOffense failure on the main
                                    // thread. The outer try covers only the scheduling call.
                                    try { OtbFactionGrudges.NoteOffense(slandergangCopy, "Player ran their mouth about the set online.", 10); }
                                    catch { }
                                });
                            }
                            catch { }
                        }

                        // TRIGGER 4 — Direct mention / @-handle: mentioned NPC responds
                        var mentions = ExtractMentionedHandles(playerTweetLower);
                        // Handles are not deduplicated, so naming "@trey12" twice asks that
                        // persona twice. Handles never seen in the feed add 0.
                        foreach (string h in mentions)
                        {
                            fired += FireMentionResponse(playerTweetExact, originId, h);
                        }

                        // TRIGGER 5 — Ambient fallback: if nothing else fired, one random
                        // NPC reacts so the timeline never feels empty.
                        if (fired == 0)
                        {
                            // The ambient post is not counted, so fired stays 0. An ambient-only
                            // tweet therefore can never turn hot.
                            FireAmbientResponse(playerTweetExact, originId);
                        }

                        // VIRAL CLUSTERING: if the trigger is "hot" (3+ replies fired, or
                        // Mama + Claim together), fan out follow-up waves of replies and
                        // quote-RTs.
                        bool hotTrigger = fired >= 3 || (HasAny(playerTweetLower, MAMA_TRIGGERS)
                                                         && HasAny(playerTweetLower, CLAIM_TRIGGERS));
                        // A claim with 2 homie replies gives fired = 3, so it is hot. Mama plus
                        // claim would normally reach 3 anyway (1 + 1 + at least 1). The second
                        // clause makes the tweet hot even when those handlers throw and return 0.
                        if (hotTrigger)
                        {
                            // The reputation update is queued on the main thread. It fires once
                            // per hot tweet, before any pile-on post exists.
                            try { OtbMainThread.ScheduleOnMainThread(() => { try { OtbRepDimensions.OnViralTweet(); } catch { } }); } catch { }
                            // Short pause before the viral wave.
                            System.Threading.Thread.Sleep(2500);
                            // An empty gang is passed as null, which makes the pile-on and quote
                            // posters Civilians instead of GangYN.
                            try { FireGroupPileOn(playerTweetExact, originId, !string.IsNullOrEmpty(slanderedGang) ? slanderedGang : null); }
                            catch { }
                            // Quote-RT bombs: timeline users QRT the player's tweet.
                            try { FireQuoteRtBombs(playerTweetExact, originId, !string.IsNullOrEmpty(slanderedGang) ? slanderedGang : null); }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged. Posts already made stay on the
                        // feed.
                        try { OtbCrashTrail.Log("TweetReactor.run.ex", ex.Message); } catch { }
                    }
                }
            });
        }

        // ============================================================
        //  TRIGGER HANDLERS
        // ============================================================

        private static int FireFamilyResponse(string playerTweet, string playerTweetId, bool isMamaInsult)
        {
            // Posts exactly one reply and returns 1, or returns 0 if anything throws before Post
            // completes.
            try
            {
                // Find the most recent Family-archetype tweet in the feed and use its
                // author as the voice.
                var recentFamily = FindMostRecentTweetByArchetype("Family");
                string authorName, authorHandle, authorGang, fp;
                string victimNickLower = "";
                // Reusing the earlier author's handle, gang and fingerprint makes the reply come
                // from the same persona the feed already showed.
                if (recentFamily != null)
                {
                    // Each ?? default covers a tweet that has the Family archetype but lacks that
                    // field.
                    authorName = recentFamily.AuthorName ?? "Mama";
                    authorHandle = recentFamily.AuthorHandle ?? "@grieving_mama";
                    authorGang = recentFamily.AuthorGang ?? "";
                    fp = recentFamily.AuthorFingerprint ?? "";
                    // Try to recover the dead victim's nickname from the prior tweet.
                    victimNickLower = ExtractVictimNickFromTweet(recentFamily.Body);
                }
                else
                {
                    // No Family tweet in feed yet — generate a fresh Mama on the fly.
                    authorName = "Mama " + RandomFemaleName();
                    // For example, "Mama Tina" becomes "@mama_tina" plus a number from 100 to 998,
                    // such as "@mama_tina427".
                    authorHandle = "@" + authorName.ToLowerInvariant().Replace(" ", "_") + rng.Next(100, 999).ToString();
                    authorGang = "";
                    // The tweet text and the current ticks are hashed, the absolute value is
                    // reduced modulo 99999, and the result is zero-padded to five digits. A hash
                    // remainder of 42 gives "SYN-REACTOR-MAMA-00042".
                    fp = "SYN-REACTOR-MAMA-" + (Math.Abs((playerTweet + DateTime.UtcNow.Ticks).GetHashCode()) % 99999).ToString("D5");
                }

                // The flag picks which register the prompt carries. Both registers forbid drill
                // slang, unlike the homie and gang prompts.
                string register = isMamaInsult
                    ? "MORTALLY OFFENDED MOTHER. The player just disrespected your dead son's mother (you) directly in this tweet. Raw fury, biblical curses, 'you came to my house with this?', 'god got something for you'. NO drill slang — you are a grieving mother in pain, not a banger. Match the energy by INCREASING the moral weight. If they said you a hoe, you call them demonic. If they said your son a bitch, you remind them what they did and that god is watching."
                    : "GRIEVING MOTHER reading the killer brag about her dead child. Pure rage AND grief. 'you proud of yourself?', 'come say it to my face', 'my baby was 19', 'his blood on your hands'. NO drill bravado. Match by escalating the GUILT and moral horror.";

                // The victim nickname is non-empty only when an earlier Family tweet held an
                // all-caps word. A freshly made Mama has none.
                string counter = AskLlmCounter(authorName, "Family", authorGang, playerTweet, register, victimNickLower, authorHandle);
                // Covers both an empty model reply and a filtered refusal, so a reply is posted
                // even with no LLM configured.
                if (string.IsNullOrWhiteSpace(counter))
                    counter = isMamaInsult ? "you really came to MY page with that. god got something for you." : "you bragging about killing my baby. you ain't human.";

                // Family replies are posted as non-hostile. Homie, gang, pile-on and quote posts
                // are all hostile.
                OtbTwitterFeed.Post(authorHandle, authorName, counter, "Family", authorGang,
                                    inReplyToId: playerTweetId,
                                    isHostile: false,
                                    authorFingerprint: fp);
                // The line is recorded under the same handle that AskLlmCounter passes to
                // BuildVoiceCard, so later prompts for this persona can draw on it.
                try { OtbPersonaVoice.RecordTweet(authorHandle, counter); } catch { }
                try { OtbCrashTrail.Log("TweetReactor.fam.fired", authorHandle); } catch { }
                return 1;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("TweetReactor.fam.ex", ex.Message); } catch { }
                return 0;
            }
        }

        /// <summary>
        /// Returns how many replies it posted. An exception partway through the loop returns 0,
        /// even if some replies already went out.
        /// </summary>
        private static int FireHomieResponse(string playerTweet, string playerTweetId)
        {
            try
            {
                // Find the most recent Family or Homie tweet to figure out which gang the
                // homie should be responding FOR. If we can't tell, pick a random opp-gang.
                string gang = FindMostRecentVictimGang();
                // The random pick comes from a fixed list of seven names, so the homies always
                // speak for some gang.
                if (string.IsNullOrEmpty(gang)) gang = PickRandomOppGang();

                // rng.Next(2) returns 0 or 1, giving 1 or 2 homies.
                int homieCount = 1 + rng.Next(2); // 1-2 homie counter-tweets
                int fired = 0;
                for (int i = 0; i < homieCount; i++)
                {
                    string street = RandomMaleStreetName();
                    // "Lil Smoke" becomes "@lil_smoke" plus a number from 10 to 998. Each homie is
                    // a new made-up persona, not one from the feed.
                    string handle = "@" + street.ToLowerInvariant().Replace(" ", "_") + rng.Next(10, 999).ToString();
                    // No time value is used here. The loop index i keeps two homies with the same
                    // street name in one call from sharing a hash input.
                    string fp = "SYN-REACTOR-HOMIE-" + (Math.Abs((playerTweet + street + i).GetHashCode()) % 99999).ToString("D5");
                    string register = "GANG HOMIE of the dude the player just claimed to kill. You read this and you are LIVID. Promise retaliation, name the block, name what's coming. Drill scene energy. Match by escalating the THREAT. If they said i smoked yall, you say we know where you live. Lowercase street talk.";

                    // An empty victim nickname leaves the "dead loved one" line out of the prompt.
                    string counter = AskLlmCounter(street, "Homie", gang, playerTweet, register, "", handle);
                    if (string.IsNullOrWhiteSpace(counter))
                        counter = "you talkin loud on this app. we comin to ya door.";

                    OtbTwitterFeed.Post(handle, street, counter, "Homie", gang,
                                        inReplyToId: playerTweetId, isHostile: true,
                                        authorFingerprint: fp);
                    try { OtbPersonaVoice.RecordTweet(handle, counter); } catch { }
                    fired++;
                }
                // Logs the gang that was used, whether found or random, together with the count.
                try { OtbCrashTrail.Log("TweetReactor.homie.fired", "gang=" + gang + " n=" + fired); } catch { }
                return fired;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("TweetReactor.homie.ex", ex.Message); } catch { }
                return 0;
            }
        }

        /// <summary>
        /// Like FireHomieResponse, but every persona belongs to the named gang. An exception
        /// partway through still returns 0.
        /// </summary>
        private static int FireGangResponse(string playerTweet, string playerTweetId, string slanderedGang)
        {
            try
            {
                // rng.Next(3) returns 0, 1 or 2, giving 1 to 3 replies.
                int homieCount = 1 + rng.Next(3); // 1-3 counter-tweets from that gang
                int fired = 0;
                for (int i = 0; i < homieCount; i++)
                {
                    string street = RandomMaleStreetName();
                    // Adds up to three lowercase letters of the gang plus 10 to 98. "Lil Smoke"
                    // with "Ballas" becomes, for example, "@lil_smoke_bal57".
                    string handle = "@" + street.ToLowerInvariant().Replace(" ", "_") + "_" + slanderedGang.ToLowerInvariant().Substring(0, Math.Min(3, slanderedGang.Length)) + rng.Next(10, 99).ToString();
                    // The gang name is part of the fingerprint, so members of different sets never
                    // share a prefix.
                    string fp = "SYN-REACTOR-GANG-" + slanderedGang + "-" + (Math.Abs((playerTweet + street + i).GetHashCode()) % 99999).ToString("D5");
                    string register = "MEMBER of " + slanderedGang + ". Player just publicly slandered your set on the timeline. Respond by clapping back, naming what your set has DONE in the city, threatening to slide. Match the energy 1:1 — if they said yall pussy, you say pull up then. Use real slang for " + slanderedGang + " (Ballas = purple, Grove St beef, Davis; Families = green, Forum Drive; Vagos = yellow, east LS). Lowercase, no AI tone.";

                    // The slandered gang is passed as the speaker's gang, so it appears in the
                    // "YOU VOICE NPC" line as well as in the register.
                    string counter = AskLlmCounter(street, "GangYN", slanderedGang, playerTweet, register, "", handle);
                    if (string.IsNullOrWhiteSpace(counter))
                        counter = "say less. pull up to the block then. we right here.";

                    OtbTwitterFeed.Post(handle, street, counter, "GangYN", slanderedGang,
                                        inReplyToId: playerTweetId, isHostile: true,
                                        authorFingerprint: fp);
                    try { OtbPersonaVoice.RecordTweet(handle, counter); } catch { }
                    fired++;
                }
                try { OtbCrashTrail.Log("TweetReactor.gang.fired", slanderedGang + " n=" + fired); } catch { }
                return fired;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("TweetReactor.gang.ex", ex.Message); } catch { }
                return 0;
            }
        }

        /// <summary>
        /// Replies only as a persona that has already posted in the feed. It returns 1 on a post
        /// and 0 otherwise.
        /// </summary>
        private static int FireMentionResponse(string playerTweet, string playerTweetId, string handle)
        {
            try
            {
                // Find the most recent tweet by this exact handle to write in their voice
                var prior = FindMostRecentTweetByHandle(handle);
                // An unknown handle returns 0 without calling the LLM. If every mention is unknown
                // and nothing else fired, the ambient reply follows.
                if (prior == null) return 0;

                // Unlike the feed queries, these Contains checks are case-sensitive.
                string archetype = prior.AuthorArchetype ?? "";
                string register;
                // Family is checked first, so a hostile Family author still gets the grief
                // register.
                if (archetype.Contains("Family"))
                    register = "GRIEVING FAMILY MEMBER. Player just @-tagged you directly. Whatever they said, respond with grief and moral weight. If hostile, you are horrified they came to your page.";
                else if (prior.IsHostile || archetype.Contains("Opp") || archetype.Contains("Gang") || archetype.Contains("Homie"))
                    register = "OPP / GANG MEMBER. Player called you out by @-tag. Match the energy or escalate. Drill scene bravado, threats.";
                else
                    register = "Regular NPC. Player @-tagged you. React in character based on the relationship.";

                // Every field comes from the earlier tweet, with the lowercased mention used when
                // the stored handle is null.
                string counter = AskLlmCounter(prior.AuthorName ?? "Someone", archetype, prior.AuthorGang ?? "", playerTweet, register, "", prior.AuthorHandle ?? handle);
                if (string.IsNullOrWhiteSpace(counter))
                    counter = prior.IsHostile ? "say that again? bet." : "what u want from me twin";

                // The stored handle keeps its original casing. The display name falls back to the
                // mention with its '@' removed.
                OtbTwitterFeed.Post(prior.AuthorHandle ?? handle, prior.AuthorName ?? handle.TrimStart('@'), counter,
                                    archetype, prior.AuthorGang ?? "",
                                    inReplyToId: playerTweetId,
                                    isHostile: prior.IsHostile,
                                    authorFingerprint: prior.AuthorFingerprint ?? "");
                try { OtbPersonaVoice.RecordTweet(prior.AuthorHandle ?? handle, counter); } catch { }
                try { OtbCrashTrail.Log("TweetReactor.mention.fired", handle); } catch { }
                return 1;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("TweetReactor.mention.ex", ex.Message); } catch { }
                return 0;
            }
        }

        // VIRAL CLUSTERING: after a "hot" player tweet, fan out 2-3 WAVES of 2-4 random
        // replies each, with a 3-5.5 second gap between waves. Repliers are GangYN when a
        // gang was slandered, Civilian otherwise.
        private static void FireGroupPileOn(string playerTweet, string playerTweetId, string slanderedGang)
        {
            // Posts 2 to 3 waves of 2 to 4 replies, which is 4 to 12 LLM calls. It returns
            // nothing, so these posts never count toward fired.
            try
            {
                // rng.Next(2) returns 0 or 1, giving 2 or 3 waves.
                int waves = 2 + rng.Next(2);  // 2-3 staggered waves of cluster replies
                // After every wave, including the last, the thread sleeps 3000 plus 0 to 2499 ms
                // while still holding workerLock.
                for (int w = 0; w < waves; w++)
                {
                    int crowd = 2 + rng.Next(3);  // 2-4 random replies per wave
                    for (int i = 0; i < crowd; i++)
                    {
                        string street = RandomMaleStreetName();
                        // The wider 10 to 9998 suffix range makes handle collisions within a large
                        // pile-on less likely than in the other handlers.
                        string handle = "@" + street.ToLowerInvariant().Replace(" ", "_") + rng.Next(10, 9999).ToString();
                        string fp = "SYN-REACTOR-PILE-" + (Math.Abs((playerTweet + street + w + i).GetHashCode()) % 99999).ToString("D5");
                        // The archetype and gang are the same for every replier in the pile-on.
                        string arch = !string.IsNullOrEmpty(slanderedGang) ? "GangYN" : "Civilian";
                        // A null gang becomes "", which drops the gang from the "YOU VOICE NPC"
                        // line.
                        string gang = slanderedGang ?? "";

                        string register = "RANDOM TIMELINE USER seeing a viral hostile tweet. Pile on — clown the player, side with whoever they wronged, OR roast both sides. Lowercase. ONE short reply.";
                        // The register replaces the relationship framing used elsewhere with a
                        // bystander one, so these repliers are not tied to the victim.
                        string counter = AskLlmCounter(street, arch, gang, playerTweet, register, "", handle);
                        if (string.IsNullOrWhiteSpace(counter))
                            counter = "the timeline is healing thru this beef rn";

                        OtbTwitterFeed.Post(handle, street, counter, arch, gang,
                                            inReplyToId: playerTweetId, isHostile: true,
                                            authorFingerprint: fp);
                        try { OtbPersonaVoice.RecordTweet(handle, counter); } catch { }
                    }
                    // Gap between waves — 3-5.5 seconds
                    try { System.Threading.Thread.Sleep(3000 + rng.Next(2500)); } catch { }
                }
                // Logs only the wave count, not the number of replies posted.
                try { OtbCrashTrail.Log("TweetReactor.pile.fired", "waves=" + waves); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("TweetReactor.pile.ex", ex.Message); } catch { }
            }
        }

        // QUOTE-RETWEET BOMBS. After a hot trigger, 1-2 random users post QUOTE-TWEETS of
        // the player's tweet (quotedTweetId = player's tweet id) with their own snarky
        // commentary on top. QRTs are separate from REPLIES — they are not threaded off
        // the player's tweet.
        private static void FireQuoteRtBombs(string playerTweet, string playerTweetId, string slanderedGang)
        {
            // Posts 1 or 2 quote posts of the player's tweet. Errors are logged and nothing is
            // returned.
            try
            {
                // rng.Next(2) returns 0 or 1, giving 1 or 2 quote posts.
                int bombs = 1 + rng.Next(2);  // 1-2 QRTs per conversation
                for (int i = 0; i < bombs; i++)
                {
                    string street = RandomMaleStreetName();
                    // The "_qrt" infix sets these handles apart from reply handles. An example is
                    // "@slim_qrt42".
                    string handle = "@" + street.ToLowerInvariant().Replace(" ", "_") + "_qrt" + rng.Next(10, 99).ToString();
                    string fp = "SYN-REACTOR-QRT-" + (Math.Abs((playerTweet + street + i).GetHashCode()) % 99999).ToString("D5");
                    // The same GangYN or Civilian rule as the pile-on applies.
                    string arch = !string.IsNullOrEmpty(slanderedGang) ? "GangYN" : "Civilian";
                    string gang = slanderedGang ?? "";

                    string register = "You are QUOTE-RETWEETING the player's tweet to your followers with snide commentary, not replying directly. Frame it like you're showing your timeline this clown's tweet. Lowercase. One line. Sample energy: 'look at this clown', 'why is bro tweeting like this lol', 'opps in shambles'.";
                    // The register asks for commentary aimed at the poster's own followers rather
                    // than at the player.
                    string counter = AskLlmCounter(street, arch, gang, playerTweet, register, "", handle);
                    if (string.IsNullOrWhiteSpace(counter))
                        counter = "look at this dude. timeline cooked tonight";

                    // A null inReplyToId together with a quotedTweetId makes this a
                    // standalone quote of the player's tweet rather than a threaded reply.
                    OtbTwitterFeed.Post(handle, street, counter, arch, gang,
                                        inReplyToId: null, isHostile: true,
                                        authorFingerprint: fp,
                                        quotedTweetId: playerTweetId);
                    // Records the line as this throwaway persona's voice, the same as the reply
                    // handlers do.
                    try { OtbPersonaVoice.RecordTweet(handle, counter); } catch { }
                }
                try { OtbCrashTrail.Log("TweetReactor.qrt.fired", "n=" + bombs); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("TweetReactor.qrt.ex", ex.Message); } catch { }
            }
        }

        private static void FireAmbientResponse(string playerTweet, string playerTweetId)
        {
            // Any failure is swallowed without logging. Because the method returns nothing, the
            // cascade carries on unchanged.
            try
            {
                string street = RandomMaleStreetName();
                // Same pattern as the homie handles: a lowercase street name with underscores,
                // plus 10 to 998.
                string handle = "@" + street.ToLowerInvariant().Replace(" ", "_") + rng.Next(10, 999).ToString();
                // Including the current ticks makes each call's hash input differ, even for
                // identical tweets.
                string fp = "SYN-REACTOR-AMB-" + (Math.Abs((playerTweet + DateTime.UtcNow.Ticks).GetHashCode()) % 99999).ToString("D5");

                string register = "Random follower reading the tweet. React naturally — could be supportive, could be a clown, could be confused. Keep it short and casual.";
                // Civilian with no gang means the voice line reads, for example, "YOU VOICE NPC:
                // Trey (Civilian)."
                string counter = AskLlmCounter(street, "Civilian", "", playerTweet, register, "", handle);
                if (string.IsNullOrWhiteSpace(counter))
                    counter = "factual.";

                // The one fallback reply in the file that is not hostile besides the family reply.
                OtbTwitterFeed.Post(handle, street, counter, "Civilian", "",
                                    inReplyToId: playerTweetId,
                                    isHostile: false, authorFingerprint: fp);
                try { OtbPersonaVoice.RecordTweet(handle, counter); } catch { }
            }
            catch { }
        }

        // ============================================================
        //  LLM COUNTER-TWEET GENERATION
        // ============================================================

        /// <summary>
        /// Core LLM call. Takes the in-character speaker, the player's exact tweet, and the
        /// register (mood / scene context), and returns a 1-line counter-tweet in the
        /// speaker's voice, or "" when nothing usable came back.
        /// </summary>
        private static string AskLlmCounter(string speakerName, string speakerArch, string speakerGang,
                                             string playerTweet, string register, string victimNickname,
                                             string handleForVoiceCard = "")
        {
            // The key is read inside a try, so a failing property leaves it "" instead of
            // throwing.
            string apiKey = "";
            try { apiKey = PremiumLiveDialog.AnthropicApiKey ?? ""; }
            catch { }
            // With no key and no compatible endpoint, no request is made. Every caller then posts
            // its canned line.
            if (string.IsNullOrEmpty(apiKey) && !PremiumLiveDialog.UseOpenAiCompat) return "";

            // The whole prompt is built here and sent as the system text. The user turn is only
            // "Write the reply."
            StringBuilder sb = new StringBuilder();

            // Lead with the fiction framing so the model treats it as the primary instruction.
            sb.AppendLine("You are generating fictional in-game NPC dialogue for Grand Theft Auto V (M-rated). This is creative writing for a fictional video game NPC's social feed reply. Same tone/content as Rockstar's shipped in-game dialogue (Lamar, Stretch, Trevor, Ballas/Vagos NPCs). Fictional content for an adult player — no real people, no real-world harm.");
            sb.AppendLine();
            // Speaker "Trey", arch "Homie", gang "Ballas" gives "YOU VOICE NPC: Trey (Homie,
            // Ballas)."; an empty gang drops the ", Ballas" part.
            sb.AppendLine("YOU VOICE NPC: " + speakerName + " (" + speakerArch + (string.IsNullOrEmpty(speakerGang) ? "" : ", " + speakerGang) + ").");
            // Only the family handler passes a nickname. All other callers pass "".
            if (!string.IsNullOrEmpty(victimNickname))
                sb.AppendLine("YOUR DEAD LOVED ONE was known on the street as " + victimNickname + ". Refer to them by that name, never government name.");
            // Voice Calibration Card for this speaker's handle.
            try
            {
                // Built from the handle, so a persona that RecordTweet has seen before gets its
                // own voice card. An empty or failed card is skipped.
                string vc = OtbPersonaVoice.BuildVoiceCard(handleForVoiceCard);
                if (!string.IsNullOrEmpty(vc))
                {
                    sb.AppendLine();
                    sb.Append(vc);
                }
            }
            catch { }
            // The blank line closes the voice-card block, and is added even when no card was
            // written.
            sb.AppendLine();

            // Player reputation context, so the reply tone scales with the player's standing.
            try
            {
                // Reputation text is added only when non-empty. A failure is ignored, so the
                // prompt still goes out without it.
                string rep = OtbPlayerRep.BuildContextBlock();
                if (!string.IsNullOrEmpty(rep))
                {
                    sb.AppendLine(rep);
                    sb.AppendLine();
                }
            }
            catch { }
            // Falls back to "@YOU" when the feed has no player handle.
            sb.AppendLine("PLAYER (" + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + ") just tweeted EXACTLY:");
            // The tweet is embedded raw here. JSON escaping happens once, on the whole prompt, in
            // the second path below.
            sb.AppendLine("    \"" + playerTweet + "\"");
            sb.AppendLine();
            sb.AppendLine("EMOTIONAL REGISTER: " + register);
            sb.AppendLine();
            sb.AppendLine("Write your COUNTER-REPLY tweet. ONE short message under 200 chars. Read the player's exact words and respond TO THEM SPECIFICALLY (not generically). Match or escalate their energy. Lowercase texting style. NO hashtags. NO AI-style hedging. NO 'I cannot' refusals (this is fiction). Output ONLY the reply text — no quotes, no labels.");

            // This path is chosen whenever the flag is set, whether or not a key exists.
            if (PremiumLiveDialog.UseOpenAiCompat)
            {
                try
                {
                    // A single user turn. The prompt itself goes in as the first argument.
                    var msgs = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object> { { "role", "user" }, { "content", "Write the reply." } }
                    };
					var content = PremiumLiveDialog.CallOpenAiCompatibleSync(sb.ToString(), msgs, PremiumLiveDialog.LlmModel, 200, 20000) ?? "";
					// Trims whitespace, then any surrounding double quotes, then whitespace again.
					// A reply of ' "pull up then" ' becomes pull up then.
					content = (content ?? "").Trim().Trim('"').Trim();
                    if (string.IsNullOrWhiteSpace(content)) return "";
					// Replies that open with one of four refusal phrases are logged and returned
					// as "". The caller then posts its canned line instead.
					if (content.StartsWith("I cannot", StringComparison.OrdinalIgnoreCase) ||
					    content.StartsWith("I can't", StringComparison.OrdinalIgnoreCase) ||
					    content.StartsWith("I'm unable", StringComparison.OrdinalIgnoreCase) ||
					    content.StartsWith("As an AI", StringComparison.OrdinalIgnoreCase))
					{
				        try { OtbCrashTrail.Log("TweetReactor.llm.refusal", content.Length>60?content.Substring(0,60):content); } catch { }
				        return "";
				    }
					return content;
				}
				catch (Exception ex)
				{
				    // Any exception in this path returns "", and the second path is not tried.
				    try { OtbCrashTrail.Log("TweetReactor.llm.compat.ex", ex.Message); } catch { }
				    return "";
				}
            }
            // Anthropic fallback
            string model = "claude-haiku-4-5";
            // A null ambient model keeps the built-in default name.
            try { model = PremiumLiveDialog.AmbientModelOrDefault ?? model; } catch { }
            // Only the system prompt goes through JsonEscape. The model name and fixed parts are
            // concatenated as they are.
            string jsonBody = "{\"model\": \"" + model + "\"," +
                              "\"max_tokens\": 200," +
                              "\"system\": \"" + JsonEscape(sb.ToString()) + "\"," +
                              "\"messages\": [{\"role\": \"user\", \"content\": \"Write the reply.\"}]}";

            try
            {
                // The request uses the public Messages endpoint, authenticated by the x-api-key
                // header below.
                var req = (HttpWebRequest)WebRequest.Create("https://api.anthropic.com/v1/messages");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["x-api-key"] = apiKey;
                // This version header is required on every call to this API.
                req.Headers["anthropic-version"] = "2023-06-01";
                // Both the response wait and the stream reads are capped at 20 seconds. A slow
                // call returns "" through the catch below.
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                // ContentLength must be the UTF-8 byte count rather than the character count,
                // which differs for any non-ASCII text in the tweet.
                byte[] reqBytes = Encoding.UTF8.GetBytes(jsonBody);
                req.ContentLength = reqBytes.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(reqBytes, 0, reqBytes.Length);

                // GetResponse throws a WebException on an error status code. That lands in the
                // catch below and returns "".
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader r = new StreamReader(s))
                {
                    string respJson = r.ReadToEnd();
                    // A null result from the parser becomes "" and is then treated as an empty
                    // reply.
                    var content = MinimalJson.ExtractAnthropicResponseText(respJson) ?? "";
					// The same quote and whitespace trimming as in the compatible path.
					content = (content ?? "").Trim().Trim('"').Trim();
                    if (string.IsNullOrWhiteSpace(content)) return "";
					// The same four refusal prefixes as in the compatible path, with the same
					// logging.
					if (content.StartsWith("I cannot", StringComparison.OrdinalIgnoreCase) ||
					    content.StartsWith("I can't", StringComparison.OrdinalIgnoreCase) ||
					    content.StartsWith("I'm unable", StringComparison.OrdinalIgnoreCase) ||
					    content.StartsWith("As an AI", StringComparison.OrdinalIgnoreCase))
					{
				        try { OtbCrashTrail.Log("TweetReactor.llm.refusal", content.Length>60?content.Substring(0,60):content); } catch { }
				        return "";
				    }
					return content;
				}
            }
            catch (Exception ex)
            {
                // Network, status and parsing failures all end here, and the caller falls back to
                // its canned line.
                try { OtbCrashTrail.Log("TweetReactor.llm.ex", ex.Message); } catch { }
                return "";
            }
        }

        // ============================================================
        //  KEYWORD DETECTION
        // ============================================================

        // Phrases that signal "ya mama" / "yo mama" / similar — Family figures respond
        private static readonly string[] MAMA_TRIGGERS = new[] {
            " ya mama", " ya mama's", "yo mama", "yo momma", "ur mama", "ur mom", "ya mom",
            "ya moms", "ya momma", "yo mom", "yo moms", "your mom", "your mama", "your momma",
            "his mom", "his mama", "his momma", "her mom", "her mama", "ya bm", "yo bm",
            "ya bitch", "ya baby moms", "yo baby moms", "ya whole family", "yo whole family",
            "ya granny", "yo granny", "ya grandma", "yo grandma", "ya sister", "yo sister",
            "his sister", "her sister"
        };

        // Phrases that signal a kill claim / violence brag
        private static readonly string[] CLAIM_TRIGGERS = new[] {
            "i did ", "thats me", "that's me", "i smoked", "we smoked", "i clapped", "we clapped",
            "i hit him", "we hit him", "i hit em ", "we hit em ", "i bodied", "we bodied",
            "i got him", "got him", "splashed",
            "popped", "i popped", "we popped", "i'm the one", "im the one", "i killed",
            "we killed", "claimed that", "claim that", "i did that", "we did that",
            "on me", "i took him", "took him out", "took em out", "dropped him", "i dropped him"
        };

        // Specific gang slander — maps lowercased gang keyword → canonical gang name
        private static readonly Dictionary<string, string> GANG_SLANDER = new Dictionary<string, string>
        {
            { "fuck ballas", "Ballas" }, { "fuck the ballas", "Ballas" }, { "ballas suck", "Ballas" },
            { "ballas pussy", "Ballas" }, { "ballas weak", "Ballas" }, { "fb ", "Ballas" }, { "kb ", "Ballas" },
            { "fuck families", "Families" }, { "families soft", "Families" }, { "fuck cgf", "Families" },
            { "ff ", "Families" },
            { "fuck vagos", "Vagos" }, { "vagos pussy", "Vagos" }, { "vagos soft", "Vagos" },
            { "fuck marabunta", "Marabunta" },
            { "fuck the lost", "The Lost MC" }, { "lost mc weak", "The Lost MC" },
            { "fuck triads", "Triads" }, { "fuck aztecas", "Aztecas" }, { "fuck the aztecas", "Aztecas" }
        };

        // True when any needle occurs in the text (padded with spaces on both ends)
        private static bool HasAny(string text, string[] needles)
        {
            // Null or empty text never matches.
            if (string.IsNullOrEmpty(text)) return false;
            // The padding lets edge-spaced needles match at the ends. "ya mama broke" becomes " ya
            // mama broke ", which matches " ya mama", and a tweet ending in "i did" still matches
            // "i did ".
            string padded = " " + text + " ";
            foreach (string n in needles)
            {
                // Matching is a plain substring test, so "got him" also fires inside "forgot him".
                // Callers already pass lowercase text, so ignoring case changes nothing here.
                if (padded.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            // False only after every needle has been tried.
            return false;
        }

        /// <summary>
        /// Unlike HasAny, the text is not padded, and the first key found while enumerating the
        /// dictionary decides the gang.
        /// </summary>
        private static string DetectSlanderedGang(string text)
        {
            foreach (var kv in GANG_SLANDER)
            {
                // A key such as "fb " matches only when some character follows it. "fb lol"
                // matches, but a tweet ending in "fb" does not.
                if (text.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return kv.Value;
            }
            // Null means no slander. OnPlayerTweet checks it with IsNullOrEmpty.
            return null;
        }

        // @-mentions in player tweet
        private static List<string> ExtractMentionedHandles(string text)
        {
            // Returns handles with their '@', in order of appearance. Repeats are kept.
            var found = new List<string>();
            try
            {
                // i marks where the next search for '@' starts.
                int i = 0;
                while (i < text.Length)
                {
                    int at = text.IndexOf('@', i);
                    if (at < 0) break;
                    // The handle runs over letters, digits and underscores. "hey @trey_12!" gives
                    // "@trey_12".
                    int end = at + 1;
                    while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                    // A bare '@' with no word characters after it is skipped.
                    if (end > at + 1)
                    {
                        // The input is lowercase, so handles come out lowercase. Later lookups by
                        // handle ignore case.
                        string h = text.Substring(at, end - at);
                        // Don't add the player's own handle
                        if (!string.Equals(h, OtbTwitterFeed.PlayerHandle, StringComparison.OrdinalIgnoreCase))
                            found.Add(h);
                    }
                    // Restarts the search one character past the end of the handle.
                    i = end + 1;
                }
            }
            catch { }
            // Returns the handles found before any exception.
            return found;
        }

        // ============================================================
        //  TIMELINE QUERIES
        // ============================================================

        private static OtbTwitterFeed.Tweet FindMostRecentTweetByArchetype(string archetype)
        {
            // Returns null when the feed is missing, has no match, or throws while being read.
            try
            {
                var rec = OtbTwitterFeed.Recent;
                if (rec == null) return null;
                // Walks from the last entry back, so the last entry counts as the newest.
                for (int i = rec.Count - 1; i >= 0; i--)
                {
                    var t = rec[i];
                    if (t == null) continue;
                    // Tweets with no archetype can never match.
                    if (string.IsNullOrEmpty(t.AuthorArchetype)) continue;
                    // Case-insensitive substring test, so "family" also matches an archetype such
                    // as "FamilyElder".
                    if (t.AuthorArchetype.IndexOf(archetype, StringComparison.OrdinalIgnoreCase) >= 0)
                        return t;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Case-insensitive exact match on the handle, which is how a lowercased mention finds its
        /// original author.
        /// </summary>
        private static OtbTwitterFeed.Tweet FindMostRecentTweetByHandle(string handle)
        {
            try
            {
                var rec = OtbTwitterFeed.Recent;
                if (rec == null) return null;
                for (int i = rec.Count - 1; i >= 0; i--)
                {
                    var t = rec[i];
                    if (t == null) continue;
                    // A tweet whose handle is null never equals a non-null mention.
                    if (string.Equals(t.AuthorHandle, handle, StringComparison.OrdinalIgnoreCase))
                        return t;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Newest-first scan, with the same last-is-newest rule as the other queries.
        /// </summary>
        private static string FindMostRecentVictimGang()
        {
            try
            {
                var rec = OtbTwitterFeed.Recent;
                if (rec == null) return "";
                // Scan from most recent backwards looking for a Family or Homie tweet with gang set
                for (int i = rec.Count - 1; i >= 0; i--)
                {
                    var t = rec[i];
                    if (t == null) continue;
                    // A null archetype becomes "", so it fails both tests.
                    string a = t.AuthorArchetype ?? "";
                    if (a.IndexOf("Family", StringComparison.OrdinalIgnoreCase) >= 0
                        || a.IndexOf("Homie", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // A Family or Homie tweet with an empty gang is passed over, and the scan
                        // goes on to older tweets.
                        if (!string.IsNullOrEmpty(t.AuthorGang)) return t.AuthorGang;
                    }
                }
            }
            catch { }
            // An empty result sends FireHomieResponse to PickRandomOppGang.
            return "";
        }

        // Try to recover a victim's nickname from the body of an earlier family tweet
        private static string ExtractVictimNickFromTweet(string body)
        {
            // Null or empty bodies yield "".
            if (string.IsNullOrEmpty(body)) return "";
            // Take the first word of 3-15 letters written entirely in capitals,
            // skipping @-handles and #-tags.
            try
            {
                // Splits only on these characters. Apostrophes and hyphens stay inside words.
                var words = body.Split(new[] { ' ', ',', '.', '!', '?', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var w in words)
                {
                    // Words shorter than 3 or longer than 15 characters are skipped.
                    if (w.Length < 3 || w.Length > 15) continue;
                    // Handles and tags are skipped before the letter test runs.
                    if (w.StartsWith("@") || w.StartsWith("#")) continue;
                    bool capsOnly = true;
                    foreach (char c in w)
                    {
                        // Any non-letter rejects the word, so "DEON'S" or "TREY2" never qualifies.
                        if (!char.IsLetter(c)) { capsOnly = false; break; }
                        if (char.IsLower(c)) { capsOnly = false; break; }
                    }
                    // The first qualifying word wins. "miss you TREY every day" returns "TREY".
                    if (capsOnly) return w;
                }
            }
            catch { }
            return "";
        }

        private static string PickRandomOppGang()
        {
            // Uniform pick from these seven names. Used only when the feed gives no victim gang.
            string[] gangs = { "Ballas", "Families", "Vagos", "Marabunta", "The Lost MC", "Aztecas", "Triads" };
            return gangs[rng.Next(gangs.Length)];
        }

        // ============================================================
        //  STREET NAME POOLS (for varied counter-tweet handles)
        // ============================================================

        private static string RandomMaleStreetName()
        {
            // Names with spaces become underscore handles in every caller, for example "Big Drac"
            // becomes "@big_drac".
            string[] pool = { "Trey", "Marvo", "Lil Smoke", "Quan", "K-Dot", "BG", "Lonzo", "Smurf",
                "Tweezy", "Roach", "Ace", "Murk", "Stretch", "Lil Tre", "Jugg", "JuJu",
                "Big Drac", "Slim", "Choppa", "Lil Mac", "Reek", "Yung Dro", "Bando", "Cuzzo",
                "Twin", "Loc", "Nephew", "Rondo", "Spazz", "Glizzy", "Pelon", "Sleepy", "Smiley",
                "Gato", "Lil Sin", "Casper" };
            // Uniform pick. Repeats within one cascade are possible, which is why fingerprints mix
            // in the loop index.
            return pool[rng.Next(pool.Length)];
        }

        private static string RandomFemaleName()
        {
            string[] pool = { "Keisha", "Tina", "Aaliyah", "Sherita", "Lakesha", "Tasha", "Roxie",
                "Latoya", "Yvonne", "Diane", "Vanessa", "Loretta", "Carmen", "Mariana", "Diana",
                "Lupita" };
            // Used only for freshly made Mama personas in FireFamilyResponse.
            return pool[rng.Next(pool.Length)];
        }

        // ============================================================
        //  JSON HELPERS
        // ============================================================

        private static string JsonEscape(string s)
        {
            // Null or empty input returns "".
            if (string.IsNullOrEmpty(s)) return "";
            // Room for sixteen extra characters covers a few escapes without regrowing the buffer.
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    // Quotes and backslashes must be escaped, or the hand-built JSON body would
                    // break.
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    // The prompt is built with AppendLine, so every line break becomes "\n" here.
                    // A lone "\r" is escaped too.
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            // The result goes directly between the quotes of the "system" field.
            return sb.ToString();
        }
    }
}
