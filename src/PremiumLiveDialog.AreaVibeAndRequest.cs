/*
 * Builds the flavor text for a ped's spoken reply and runs one request cycle for it. AreaVibe and
 * TimeOfDayLabel turn a zone name and an in-game hour into fixed descriptive text.
 * RequestInFlightStart marks a request as in flight, arms a 12-second watchdog, and runs the work
 * on a background task: optional frame analysis appended to the context, then the CallAnthropic
 * call with an early-speech callback, then ResolveResponse on the main thread. Each main-thread
 * callback compares its captured session id with currentSessionId, so results from an ended
 * session are dropped. A failure whose message looks transient gets one retry before an error
 * notice appears, and requestInFlight is cleared in a finally block however the task ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using GTA.UI;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Returns a block of guidance text (vibe, speech style, topics, landmarks, forbidden
        /// words) for the given zone name. Branches are tested top to bottom with substring matches
        /// and the first hit wins, so their order decides overlaps. 'Rockford Hills' matches the
        /// second test, while 'West Vinewood' skips it because it lacks 'vinewood hills' and lands
        /// in the next one. A name that matches nothing, including one made only of spaces, gets
        /// the generic text at the end.
        /// </summary>
        private static string AreaVibe(string areaName)
        {
            // Null and empty names share this neutral text rather than the generic fallback at the
            // end.
            if (string.IsNullOrEmpty(areaName))
                return "city street, neutral working-class speech. FORBIDDEN WORDS: 'twin', 'fasho', 'on god', 'no cap' (too LS-specific without context)";
            // Lowercased once with the invariant culture, so every Contains test below ignores
            // case and does not depend on the current culture; 'DAVIS' becomes 'davis' and matches
            // the first branch.
            string a = areaName.ToLowerInvariant();
            // These are plain substring tests, so any zone name containing one of these words,
            // such as one with 'grove' in it, lands here.
            if (a.Contains("davis") || a.Contains("strawberry") || a.Contains("rancho") || a.Contains("chamberlain") || a.Contains("grove"))
                return "VIBE: rough South LS hood, Families/Ballas gang territory, mostly Black + Latino, high crime rate, food desert. Most folks born here, raised here, couldn't afford to leave. SPEECH STYLE: hood slang heavy — 'on god', 'fasho', 'sup cuz', 'nah b', 'finna', 'lowkey', 'no cap', 'bet', 'fam', 'twin', 'tweakin', clipped 'ing' → 'in', use of 'ass' as intensifier. TOPICS: fast food jobs at the burger spot, the arcade that opened in 2019 (place to chill without trouble), the barber shop as a hub of street info, hospital + courthouse drama, Los Santos Metro because no car money, gang beef + who got hit last week. LANDMARKS to drop naturally: Forum Drive arcade, Davis Police Dept, courthouse, the barber shop, the bail enforcement office that opened next to the barber. FORBIDDEN WORDS: 'reckon', 'y'all', 'darling', 'literally' (as filler), 'gnarly', 'partner' (cowboy sense), 'dude', any rural drawl or rich-girl register.";
            if (a.Contains("vinewood hills") || a.Contains("rockford") || a.Contains("richman") || a.Contains("morningwood"))
                return "VIBE: rich Vinewood Hills / Rockford Hills, celebrities + tech money + old Hollywood. People who 'reached the pinnacle' — usually acting or crypto scamming. Big empty mansions. SPEECH STYLE: full sentences, slight smugness, brand-name drops (Tesla, Erewhon, Soho House, Jubilee SUV), 'literally', 'I mean honestly', 'darling', 'absolutely not', 'um excuse me?', curated friendliness with subtle judgment, no slang, no profanity unless mildly performative. TOPICS: fire insurance nightmares (won't pay out even after 5 years), hiking trails (in $400 workout gear made by overseas child labor), the Galileo Observatory, status anxiety, who's nearby that they don't want to talk to. LANDMARKS to drop: Galileo Observatory, the hiking trails, their security detail, the brand-new Jubilee with 500 miles on it. FORBIDDEN WORDS: 'twin', 'fasho', 'on god', 'finna', 'cuz', 'nah b', 'y'all', 'reckon', 'sick' (as positive), any hood slang or rural drawl.";
            if (a.Contains("west vinewood") || a.Contains("hawick"))
                return "VIBE: West Vinewood old apartment district, condensed dingbat-style buildings with parking, no actual houses, mostly couples without kids or loners. Close to downtown, on the strip. SPEECH STYLE: urban casual, slightly streetwise, mix of working-class and aspiring entertainment people. Some swearing, no heavy hood slang. References to 'the strip', 'the city', cost of rent. TOPICS: rent prices, the Dingbat apartment they live in (and how it wouldn't survive an earthquake), Vinewood Boulevard nightlife, the Rockford Plaza mall right across Hawick Ave, street thugs targeting their car wheels, what part of the strip they're walking to. LANDMARKS: Rockford Plaza mall, Vinewood Boulevard, the local barber shop, the tattoo shop, the mall clothing stores. FORBIDDEN WORDS: heavy hood slang ('twin', 'on god', 'fasho', 'finna'), rural drawl ('reckon', 'y'all'), heavy rich-girl register ('darling', 'I mean honestly').";
            if (a.Contains("el burro"))
                return "VIBE: El Burro Heights southeast of LS — quiet, out-of-the-way, cheap to live, light gang presence, no public transit so everyone drives. Oil fields + industrial work nearby. The kind of place you come home to, eat, sleep, leave for work again. SPEECH STYLE: working-class Latino + Black, mixed Spanish-English ('órale', 'no manches'), tired blue-collar register, talks about work shifts + the commute. Light slang ok. TOPICS: the oil field shifts, the industrial yard down the road, how much they hate the commute, the tattoo parlor (only social spot), saving money by living cheap, Lester (Lester lives here). LANDMARKS: the tattoo parlor on the main road, the oil fields, the industrial area. FORBIDDEN WORDS: rich Vinewood register, rural drawl, beach speak.";
            if (a.Contains("cypress") || a.Contains("la mesa"))
                return "VIBE: East LS industrial/residential mix, working-class Latino + Black, families just getting by, light gang adjacency. SPEECH STYLE: code-switching common, mixed Spanish-English ('órale', 'híjole', 'que onda', 'no manches'), talks about work + bills + family. Light LS slang ok. TOPICS: work, bills, kids' school, family drama. FORBIDDEN: rich Vinewood register, rural drawl, beach speak.";
            if (a.Contains("mirror park") || a.Contains("east vinewood") || a.Contains("burton"))
                return "VIBE: Mirror Park gentrified suburb just east of downtown, self-centered millennial tech workers + 'I was here first' originals. Built modern, expensive, ~15% of homes for sale at any time. Lake in the middle for kayaking. No gang activity (police would swarm). SPEECH STYLE: ironic + earnest mix, 'literally', 'unironically', 'I was into them before they got big', vintage references, mild pretension, vinyl/coffee/IPA talk, smug-curious. 'kinda', 'sort of', 'whatever, that's a thing'. TOPICS: their coffee shop order, the new gas station, the lake kayak run, complaining about other neighbors' renovations, work-from-home meetings, the truck they bought just for supermarket runs. LANDMARKS: the lake, the coffee shop, the local barber, the mechanic shop, the Diamond Casino nearby. FORBIDDEN: hood slang ('twin', 'on god', 'fasho', 'finna'), rural drawl ('reckon', 'y'all'), beach speak ('gnarly', 'dude').";
            if (a.Contains("vespucci") || a.Contains("beach") || a.Contains("del perro"))
                return "VIBE: Vespucci / Del Perro Beach, surfers + tourists + influencers + skaters + hipsters + a crackhead population that fills the gap left by no gangs (might be worse than gangs because crackheads unpredictable). Boardwalk culture. Tony Prince's club is here. SPEECH STYLE: 'dude', 'bro' (regardless of gender), 'like literally', 'sick', 'gnarly', 'no way', 'kinda whatever', 'rad', laid-back, lots of 'um' and 'I guess', occasionally cringe earnest. TOPICS: the boardwalk, the pier, surf conditions, the local cafes + bakeries, splitting rent with roommates, the marina, Tony Prince's club, working at the pizza shop, the DPro police (Del Perro Police Dept). LANDMARKS: Vespucci Boardwalk, Del Perro Pier, the marina, the pizza shop, Tony Prince's nightclub, the tattoo shop, the cafes. FORBIDDEN: 'on god', 'fasho', 'twin', 'finna', 'reckon', 'y'all', 'partner', 'darling', no hood slang or rural drawl.";
            if (a.Contains("chumash"))
                return "VIBE: Chumash beach town out west, semi-remote, mostly second/third homes for rich city people escaping drama, some year-rounders. Houses on stilts on the actual beach (global-warming risk if you're paying attention). SPEECH STYLE: relaxed coastal, money-quiet, 'we love it out here', 'getaway energy', not super-slang either direction. Couples/singles, no kids. Sometimes wine-mom tinge, sometimes fisherman tinge depending on the ped. TOPICS: the pier (fish off it), jet ski runs, the plaza (has hardware/clothing/tattoo/gun store + bank + post office — could live here without leaving), how peaceful it is vs the city, escape from drama. LANDMARKS: Chumash Plaza, the pier, the bank franchise, the stilt houses. FORBIDDEN: 'twin', 'fasho', 'on god', 'finna', heavy hood slang. Also avoid hard rural drawl unless ped is clearly a local fisherman.";
            if (a.Contains("banham") || a.Contains("tongva") || a.Contains("pacific bluffs"))
                return "VIBE: Banham Canyon / Tongva Hills wine country, old money + horse owners + golf club types. SPEECH STYLE: polished mid-Atlantic, 'how perfectly lovely', 'one really mustn't', 'I shouldn't wonder', 'quite', 'rather', oblique humor, never directly profane, golf/horses/yacht references. TOPICS: the country club, the stables, charity galas, wine tastings, what their gardener did wrong. FORBIDDEN: 'twin', 'fasho', 'on god', 'finna', 'cuz', 'y'all', 'reckon', 'dude', 'bro', any hood/beach/rural slang.";
            // This branch and the northern one below also spell out hood-to-country word swaps in
            // their text, not only forbidden lists.
            if (a.Contains("sandy shores"))
                return "VIBE: Sandy Shores — a town past its prime. Hillbillies, drug runners, meth heads, corrupt sheriffs. Homes falling apart, barely habitable. People who hit rock bottom and want to see if the floor can get lower. SPEECH STYLE: SOUTHERN/COUNTRY DRAWL ONLY. 'reckon', 'y'all', 'fixin' to', 'ain't', 'partner', 'son', 'godd*mn', 'hell yeah', 'mighty', 'fella', 'shoot' (as exclamation), 'I tell ya what'. Drop final 'g' on -ing words. Tweaker energy on some peds. TOPICS: the Harmony Strip (looks okay but ain't safe), the corrupt sheriffs (don't piss em off), barely-running cars, meth chemistry, anti-government / conspiracy stuff, who got busted last week, why the town went to hell. LANDMARKS: Harmony Strip, the gas stations, the trailer parks, the convenience stores, the sheriff's substation (corrupt). FORBIDDEN: 'twin', 'fasho', 'on god', 'no cap', 'finna', 'lowkey', 'fam', 'cuz', 'bet' (as confirmation), 'tweakin' (use 'tweakin out' country-style instead), any LS hood slang. Also FORBIDDEN: 'darling', 'literally' (filler), 'absolutely', 'gnarly'. Translate hood → country: 'twin'→'partner', 'on god'→'I swear', 'fasho'→'sure thing', 'finna'→'fixin to'.";
            if (a.Contains("grapeseed"))
                return "VIBE: Grapeseed small farm town, very quiet, family + work + repeat, everyone knows everyone so crime is near zero. Born here = stay here. SPEECH STYLE: country drawl, slower, friendlier than Sandy. 'reckon', 'y'all', 'partner', 'darn', 'gosh', less profane than Sandy because it's a clean farm town not a drug-runner town. Drop final 'g' on -ing. TOPICS: the harvest, what the neighbors are up to (everyone knows), the arcade that opened a few years back (kids run in the fields, no kidnap worries), the home for sale on Grape Seed Avenue, farm equipment, prices at the feed store. LANDMARKS: 1893 Grape Seed Avenue (home for sale, 2-car garage), the main strip, the arcade, the farm fields. FORBIDDEN: LS hood slang, beach speak, rich Vinewood register. Less harsh profanity than Sandy.";
            // Broad keys such as 'mount' catch any zone name with that substring that no earlier
            // test already claimed.
            if (a.Contains("paleto") || a.Contains("chiliad") || a.Contains("mount") || a.Contains("galilee") || a.Contains("zancudo") || a.Contains("raton"))
                return "VIBE: Paleto Bay — northern tip of San Andreas, slow remote town, low local crime but a cartel runs drugs out of the Cluckin Bell factory nearby (officials know, won't act). Good honest people work-hard-live-quiet, but corruption tinge in the sheriff dept. SPEECH STYLE: SOUTHERN/COUNTRY DRAWL ONLY. 'reckon', 'y'all', 'fixin' to', 'ain't', 'partner', 'son', 'hell yeah', 'mighty fine', 'I tell ya what'. Drop final 'g' on -ing words. Friendly with strangers if you're nice — they make friends quick. TOPICS: Cluckin Bell factory jobs (and the cartel side-hustle), the gas station revenue, hiking Mount Chiliad, fishing, the local sheriff (don't step on his toes), the slow pace vs city life, real estate (3 homes on the market all reasonable + some w/ 6-car garages). LANDMARKS: Cluckin Bell farm/factory, Mount Chiliad, the gas station, the sheriff's dept, the gun store, the tattoo shop, the barber, the auto shop, the arcade. FORBIDDEN: 'twin', 'fasho', 'on god', 'no cap', 'finna', 'lowkey', 'fam', 'cuz', 'bet' (as confirmation), any LS hood slang. Also FORBIDDEN: 'darling', 'literally', 'absolutely', 'gnarly'. Translate hood → country: 'twin'→'partner', 'on god'→'I swear', 'fasho'→'sure thing', 'finna'→'fixin to'.";
            if (a.Contains("alamo"))
                return "VIBE: Alamo Sea rural lakeside, mix of Sandy-tier trailer trash and Grapeseed-tier honest workers. SPEECH STYLE: country drawl, moderate. 'reckon', 'y'all', 'fixin to'. Drop -ing g's. TOPICS: fishing the Alamo (toxic water, fish ain't safe), the surrounding flat country, drives to Sandy or Grapeseed for supplies. FORBIDDEN: LS hood slang, beach speak, rich register.";
            // The downtown text tells the model to pick a register from the ped's model and
            // clothing instead of fixing one.
            if (a.Contains("downtown") || a.Contains("legion") || a.Contains("pillbox") || a.Contains("textile"))
                return "VIBE: Downtown LS, business district + tourists + homeless population. Mixed crowd by ped model. SPEECH STYLE varies wildly: suit walkers talk corporate ('let's circle back', 'bandwidth', 'value-add'), homeless talk fragmented and paranoid, tourists talk loud and lost. Pick the register that matches your model + clothing. TOPICS: meetings, the commute, the new construction, where the good lunch spots are, tourists asking for directions, panhandlers asking for change. LANDMARKS: Legion Square, Pillbox Hill, the office towers, hotel lobbies. FORBIDDEN (for everyone here): heavy hood slang like 'on god', 'twin', 'fasho' unless your model is clearly hood — most downtown peds are professionals or visitors.";
            if (a.Contains("little seoul") || a.Contains("koreatown"))
                return "VIBE: Little Seoul Korean district, family businesses + immigrant cadence (older) + Americanized (younger). SPEECH STYLE: occasional Korean phrases ('aiyo', 'aigoo', 'aish'), immigrant cadence on older peds, fully American on younger ones, family-business talk, respect for elders. TOPICS: the family business, what cousin/auntie/uncle is up to, second-language English issues, the Korean BBQ spot down the street. FORBIDDEN: 'twin', 'fasho', 'on god' (no LS hood), 'reckon', 'y'all' (no rural drawl).";
            // 'port' is a substring of 'airport', so a name containing either word reaches this
            // branch if no earlier test matched.
            if (a.Contains("la puerta") || a.Contains("port") || a.Contains("airport"))
                return "VIBE: La Puerta industrial / port. Working class Latino + Black, shift workers, dockworkers, mechanics. SPEECH STYLE: mixed Spanish-English ('órale', 'híjole', 'que onda', 'no manches'), practical, no nonsense. TOPICS: the shift schedule, dock work, the airport noise, mechanical work, family bills. FORBIDDEN: rich Vinewood register, beach speak, rural drawl. Some LS hood slang ok if Black model in this zone.";
            if (a.Contains("east los"))
                return "VIBE: East LS working class neighborhoods. SPEECH STYLE: blue collar, direct, profane but not gang-slangy, talks about bills + boss + bad knees + kids. FORBIDDEN: rich Vinewood register, heavy hood slang, rural drawl, beach speak.";
            // Fallback for every non-empty name that matched none of the keys above, including
            // whitespace-only names.
            return "Los Santos generic area, default working-class casual American speech, light slang, no specific regional accent. FORBIDDEN if you don't KNOW you're in a specific hood: 'twin', 'fasho', 'on god' (LS hood-specific), 'reckon', 'y'all' (rural-specific), 'darling' (rich-specific). When unsure, lean neutral.";
        }

        // Map the in-game hour to a descriptor bucket so AI lines can reference
        // time-of-day organically. Bucketed to avoid hyper-specific time
        // references that LLMs over-emphasize when given raw numbers.
        private static string TimeOfDayLabel(int hour)
        {
            // Each test is an exclusive upper bound checked in order: an hour of 13 fails '< 12',
            // passes '< 14', and gets 'midday'; an hour of 5 lands in the early-morning bucket.
            if (hour < 5) return "dead of night, mostly empty";
            if (hour < 8) return "early morning, joggers, commuters";
            if (hour < 12) return "morning";
            if (hour < 14) return "midday";
            if (hour < 18) return "afternoon";
            if (hour < 21) return "evening, sun setting";
            // Hours of 21 and up fall through to here; there is no range check, so 24 or more also
            // maps to night, and any negative value maps to the first bucket.
            return "night, club crowd, dealers out";
        }

        /// <summary>
        /// Starts one reply cycle for the target ped and returns at once, leaving the work to a
        /// thread-pool task. contextBlock and history go to CallAnthropic, and on success the final
        /// JSON goes to ResolveResponse on the main thread. The in-flight flag, tick stamp and
        /// session id it reads or sets are static fields shared across the class.
        /// </summary>
        private static void RequestInFlightStart(
            GTA.Ped target,
            string contextBlock,
            List<PremiumLiveDialog.Turn> history,
            // optional player utterance, passed on to the vision analysis.
            string playerText = "",
            // captured frame to vision-analyze before the LLM call; empty skips vision.
            string visionImagePath = "",
            // identity of the looked-at subject at fire time, passed on to the vision analysis.
            string visionLookAtDescription = "",
            string visionLookAtTag = "")
        {
            // Set first, along with the tick count, so the request is marked in flight before the
            // task starts; it is cleared by the watchdog or by the task's finally block.
            requestInFlight = true;
            requestInFlightSetAtMs = Environment.TickCount;
            // Captured now so each later callback can tell whether its conversation is still
            // current; if currentSessionId changes while the request runs, the result is dropped.
            int mySessionId = currentSessionId;
            // Shown for 12000 ms, the same span as the watchdog, so the placeholder lasts no
            // longer than the wait before re-arming; UI exceptions are swallowed.
            try { UI.ShowSubtitle("~b~Thinking...~s~", 12000); } catch { }
            // A second copy of the same id, captured by the watchdog closure.
            int watchdogSessionId = mySessionId;
            // 12s watchdog before giving up on the request.
            ScheduleIn(12000, () =>
            {
                // Acts only if the request is still marked in flight and the session is unchanged.
                // If the task has already finished, its finally block has cleared the flag and
                // this callback does nothing. The background task is not cancelled here.
                if (requestInFlight && currentSessionId == watchdogSessionId)
                {
                    requestInFlight = false;
                    // A 1 ms empty subtitle clears the placeholder before the timeout notice.
                    try { UI.ShowSubtitle("", 1); } catch { }
                    try { UI.Notify("~o~Live Dialog:~s~ LLM timed out — re-armed."); } catch { }
                }
            });
            // Network and vision work run off the game thread; game UI and ped calls inside the
            // task go through OnMainThread.
            Task.Run(() =>
            {
                // The outer try exists for the finally; the inner try separates the first attempt
                // from the retry handler.
                try
                {
                    try
                    {
                        // Vision analysis of the captured frame runs before the LLM call;
                        // its result is appended to the context block. Skipped if no frame
                        // was captured.
                        try
                        {
                            // An empty or whitespace path skips analysis entirely, so a request
                            // with no captured frame goes straight to the reply call.
                            if (!string.IsNullOrWhiteSpace(visionImagePath))
                            {
                                // Called synchronously on the task thread before the reply call,
                                // and any non-blank result is appended to contextBlock. Because
                                // the parameter itself is reassigned, the retry path below also
                                // sends the context with the vision text included.
                                string visionBlock = OtbVisionPerception.AnalyzeCapturedFrameSync(visionImagePath, playerText, visionLookAtDescription, visionLookAtTag);
                                if (!string.IsNullOrWhiteSpace(visionBlock))
                                    contextBlock += visionBlock;
                            }
                        }
                        catch { /* never break the LLM call on vision failure */ }

                        // Early-fire callback: dispatches speech on the main thread as soon as
                        // the first part of the reply lands, instead of waiting for the full
                        // response. The full response is resolved in the block below.
                        string responseJson = CallAnthropic(contextBlock, history, speechSoFar =>
                        {
                            // Runs on the main thread each time the callback is invoked. The
                            // checks below return early for a stale session, blank text, text that
                            // is only action tags, or text the sanitizer empties.
                            OnMainThread(() =>
                            {
                                if (mySessionId != currentSessionId) return;
                                if (string.IsNullOrWhiteSpace(speechSoFar)) return;

                                // Strip action tags before the silence checks.
                                string earlySpeech;
                                try
                                {
                                    List<OtbActionTags.FiredTag> earlyFired;
                                    // Fired tags are discarded here and only the stripped speech
                                    // text is used; if stripping throws, the raw text is kept.
                                    earlySpeech = OtbActionTags.ExtractAndStrip(speechSoFar, out earlyFired);
                                }
                                catch { earlySpeech = speechSoFar; }
                                // A partial reply holding nothing but tags produces no speech.
                                if (string.IsNullOrWhiteSpace(earlySpeech)) return;

                                // Marks this session as having spoken early. The marker is set
                                // after tag stripping but before sanitizing, so it is set even
                                // when sanitizing leaves nothing to say.
                                speechAlreadyFiredForSessionId = mySessionId;

                                // If the sanitizer throws, the unsanitized text is kept.
                                try { earlySpeech = OtbSpeechSanitizer.Sanitize(earlySpeech); }
                                catch { }

                                if (string.IsNullOrWhiteSpace(earlySpeech)) return;

                                // Logs only the length of the speech, not the text.
                                try { OtbCrashTrail.Danger("EarlyFire.speak", "len=" + earlySpeech.Length.ToString()); } catch { }

                                bool targetValid = false;
                                // Any exception from the existence or death checks counts as an
                                // invalid target.
                                try { targetValid = target != null && target.Exists() && !target.IsDead; } catch { targetValid = false; }
                                if (!targetValid)
                                {
                                    // Ped despawned / died mid-turn: reset speaking state so the
                                    // next turn is not blocked.
                                    try { OtbCrashTrail.DangerForce("EarlyFire.targetGone", "ped despawned/dead — bailing"); } catch { }
                                    try
                                    {
                                        OtbConvoLog.Log("EarlyFire.targetGone", "skipping TTS, target invalid");
                                    }
                                    catch { }
                                    // Each reset is wrapped on its own so one failure does not
                                    // skip the others; the TTS lock is released last.
                                    try { pedSpeaking = false; } catch { }
                                    try { handsfreeActive = false; } catch { }
                                    try { ReleaseTtsLock(); } catch { }
                                }
                                else
                                {
                                    // Clears the "Thinking..." placeholder before the voice
                                    // starts.
                                    try { UI.ShowSubtitle("", 1); } catch { }
                                    // Stash the actually-spoken text so the subtitle can show the
                                    // ped's reply in sync with the voice.
                                    try
                                    {
                                        // Both subtitle fields are set before SpeakResponse so
                                        // they are ready when speech begins; if building the label
                                        // throws, the text field stays set.
                                        _pendingPedSubtitleText = earlySpeech;
                                        _pendingPedSubtitleLabel = BuildPedSubtitleLabel(target);
                                    }
                                    catch { }
                                    // 'talk_only' is passed as the mode string for early speech;
                                    // exceptions are swallowed so the history append below still
                                    // runs.
                                    try { SpeakResponse(earlySpeech, target, "talk_only"); } catch { }
                                    try { OtbCrashTrail.Log("EarlyFire.afterSpeak", ""); } catch { }
                                    // Append the early chunk to history so the LLM knows it was said.
                                    try
                                    {
                                        // The ped handle keys the conversation history, and the
                                        // chunk is recorded under the 'assistant' role.
                                        int earlyPedHandle = target.Handle;
                                        AppendTurn(earlyPedHandle, "assistant", earlySpeech);
                                    }
                                    catch { }
                                }
                            });
                        });
                        // Queued only after CallAnthropic returns, so it runs with the full reply
                        // in hand whether or not early speech has already fired.
                        OnMainThread(() =>
                        {
                            // Clear the "Thinking..." subtitle before resolving the actual response.
                            try { UI.ShowSubtitle("", 1); } catch { }
                            // Placed after the subtitle clear, so a stale session still loses the
                            // placeholder but never resolves the reply.
                            if (mySessionId != currentSessionId) return;
                            // Parse or resolve failures become a notification with the exception
                            // message instead of escaping the main-thread callback.
                            try { ResolveResponse(target, responseJson); }
                            catch (Exception ex)
                            {
                                try { UI.Notify("~r~Live Dialog parse error:~s~ " + ex.Message); } catch { }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // One transparent retry on rate limit / overload / server error / timeout.
                        // The raw API message is shown if the retry also fails.
                        string msg = ex.Message;
                        // Classified by case-insensitive substring of the exception message.
                        // 'Request timed out' contains 'timed out' and counts as transient; a
                        // message with none of the four phrases goes straight to the error notice.
                        bool transient = msg.IndexOf("rate limit", StringComparison.OrdinalIgnoreCase) >= 0
                            || msg.IndexOf("overloaded", StringComparison.OrdinalIgnoreCase) >= 0
                            || msg.IndexOf("server error", StringComparison.OrdinalIgnoreCase) >= 0
                            || msg.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0;
                        try
                        {
                            // The message is cut to its first 120 characters for the log, so a
                            // 300-character message logs only 120.
                            OtbCrashTrail.Log("Anthropic.outer.fail", "transient=" + transient.ToString() + " msg=" + (msg.Length > 120 ? msg.Substring(0, 120) : msg));
                        }
                        catch { }
                        // Only transient failures wait and retry; both the 900 ms pause and the
                        // retry run on the task thread.
                        if (transient)
                        {
                            try
                            {
                                // 900ms breathing room between attempts, within the 12s watchdog.
                                Thread.Sleep(900);
                                try { OtbCrashTrail.Log("Anthropic.retry", ""); } catch { }
                                // The retry uses the two-argument overload, which passes no
                                // early-fire callback. A retried reply is spoken only through
                                // ResolveResponse, never chunk by chunk.
                                string retryJson = CallAnthropic(contextBlock, history);
                                // A null or empty retry result is not an exception; control falls
                                // through to the error notice with the original message.
                                if (!string.IsNullOrEmpty(retryJson))
                                {
                                    OnMainThread(() =>
                                    {
                                        // Clear "Thinking..." subtitle — same reasoning as the
                                        // main success path above.
                                        try { UI.ShowSubtitle("", 1); } catch { }
                                        if (mySessionId != currentSessionId) return;
                                        try { ResolveResponse(target, retryJson); }
                                        catch (Exception reex)
                                        {
                                            try { UI.Notify("~r~Live Dialog parse error:~s~ " + reex.Message); } catch { }
                                        }
                                    });
                                    // Skips the failure notice; the outer finally still clears
                                    // requestInFlight.
                                    return;
                                }
                            }
                            catch (Exception reex)
                            {
                                // Replaces the original message so the notice reports the retry's
                                // own failure.
                                msg = "retry failed: " + reex.Message;
                            }
                        }
                        // Reached for non-transient errors, for an empty retry result, and for a
                        // retry that threw.
                        OnMainThread(() =>
                        {
                            // Clear "Thinking..." subtitle before showing the failure notify.
                            try { UI.ShowSubtitle("", 1); } catch { }
                            // A stale session gets no error notice, only the cleared placeholder.
                            if (mySessionId != currentSessionId) return;
                            try { UI.Notify("~r~Live Dialog API error:~s~ " + msg); }
                            catch { }
                        });
                    }
                }
                finally
                {
                    // Runs on the task thread however the task ends, including after the watchdog
                    // has already cleared the flag.
                    requestInFlight = false;
                }
            });
        }

        /// <summary>
        /// Overload that forwards a null callback; the retry path uses it so no early speech fires.
        /// </summary>
        private static string CallAnthropic(string contextBlock, List<PremiumLiveDialog.Turn> history)
            => CallAnthropic(contextBlock, history, null);
    }
}
