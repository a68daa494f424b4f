/*
 * Handles each player utterance to a ped and manages the per-ped conversation state behind it.
 * HandleUserText records the turn, feeds it to side trackers (player profile, detective slip scan,
 * vendetta, traffic stop), then lets voice handlers and a scripted fast path claim it; otherwise
 * it builds a context block and starts the model request. Turn lists live in historyByPed, capped
 * per ped, and turns that overflow the cap are folded into a rolling text memory in
 * conversationBrainByPed, which BuildCompactConversationBrainContext renders together with older
 * transcript turns. Helpers pick the nearest ped to talk to and read typed input, and PruneExpired
 * with PeriodicDeepClean drop stale histories, memories, opener seeds, greetings and pending
 * deals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Scan the player's utterance directed at a detective ped for slip signals. Returns a tag
        /// describing the slip, or "" if nothing notable.
        /// </summary>
        private static string ScanForDetectiveSlip(int detectiveHandle, string playerText)
        {
            // Any exception, such as a failing case lookup, yields "" so an error is never
            // recorded as a slip.
            try
            {
                if (string.IsNullOrWhiteSpace(playerText)) return "";
                // Lowercasing once lets every phrase test below be a plain substring check, since
                // all phrase lists are lowercase.
                var lower = playerText.ToLowerInvariant().Trim();
                // Hard confession tells — the player straight-up admits.
                string[] hardConfession = new[]
                {
                    "i killed", "i shot", "i smoked", "i popped", "i did it", "i lit him",
                    "i lit em", "i bodied", "yeah that was me", "that was me", "i'm the one",
                    "im the one", "i dropped him", "i merked", "i wacked", "i whacked"
                };
                // The first match in array order wins, not the first in the text: "yeah that was
                // me" is listed before "that was me", so that text returns "hard_confession: yeah
                // that was me".
                foreach (var h in hardConfession)
                    if (lower.Contains(h)) return "hard_confession: " + h;
                // Innocence — player asks for a lawyer / silence.
                string[] innocent = new[] { "lawyer", "attorney", "i want my lawyer", "talk to my lawyer" };
                // Asking for a lawyer ends the scan with no slip, even if the text also names the
                // zone, victim or a weapon; only a hard confession outranks it.
                foreach (var n in innocent) if (lower.Contains(n)) return "";
                // Zone / victim references
                var ci = OtbDetectiveCases.GetCaseForDetectivePed(detectiveHandle);
                if (ci != null)
                {
                    // The zone name alone is not enough; it must appear with a location phrase,
                    // e.g. "i was there" plus the zone label gives "placed_self_at_zone".
                    if (!string.IsNullOrEmpty(ci.ZoneLabel) && lower.Contains(ci.ZoneLabel.ToLowerInvariant()) &&
                        (lower.Contains("was there") || lower.Contains("over there") || lower.Contains("on that block")))
                    {
                        return "placed_self_at_zone: " + ci.ZoneLabel;
                    }
                    // Text containing "who" anywhere, such as a question "who is X", is not
                    // counted as mentioning the victim.
                    if (!string.IsNullOrEmpty(ci.VictimName) && lower.Contains(ci.VictimName.ToLowerInvariant()) &&
                        !lower.Contains("who"))
                    {
                        return "mentioned_victim: " + ci.VictimName;
                    }
                    // The victim's gang counts only alongside an approving phrase such as
                    // "deserved".
                    if (!string.IsNullOrEmpty(ci.VictimGang) && lower.Contains(ci.VictimGang.ToLowerInvariant()) &&
                        (lower.Contains("had it comin") || lower.Contains("deserved") || lower.Contains("slid on")))
                    {
                        return "incriminating_gang_ref: " + ci.VictimGang;
                    }
                }
                // Weapon slang details
                string[] admitText = new[] { "four fifth", "four-fifth", "the strap", "the burner", "the glock", "the ratchet", "the stick", "the tool" };
                // Weapon slang is checked last, so a zone, victim or gang tag takes precedence
                // when both appear.
                foreach (var w in admitText) if (lower.Contains(w)) return "weapon_detail: " + w;
                return "";
            }
            catch { return ""; }
        }


        /// <summary>
        /// Entry point for one player utterance. Side trackers run first, each in its own try so
        /// one failure cannot stop the rest, then handlers that may consume the utterance, then the
        /// normal model request.
        /// </summary>
        private static void HandleUserText(GTA.Ped target, string playerText)
        {
            int handle = target.Handle;
            // The turn is recorded before anything else, so it stays in history even when a later
            // handler consumes the utterance; this append may also fold the oldest turn into the
            // conversation memory.
            AppendTurn(handle, "user", playerText);

            try { OtbPlayerProfile.NoteUtterance(playerText); } catch { }

            try
            {
                // Only peds registered in the detective case map are scanned for slips.
                if (OtbDetectiveCases.DetectivePedHandleToCaseId.ContainsKey(handle))
                {
                    string lastSlip = ScanForDetectiveSlip(handle, playerText);
                    // An empty tag means nothing notable, so no slip is noted.
                    if (!string.IsNullOrEmpty(lastSlip))
                    {
                        OtbDetectiveCases.NoteDetectiveConvoSlip(handle, lastSlip);
                    }
                }
            }
            catch { }

            try
            {
                var rec = OtbCore.GetOrCreateRecord(target);
                if (rec != null)
                {
                    // Keyed by the record's fingerprint rather than the ped handle.
                    lastPlayerTextByPed[rec.Fingerprint] = playerText;
                }
            }
            catch
            {
            }

            // Vendetta seed detection. If this utterance contains a
            // strong targeted-threat phrase ("i'm coming for you", "this isn't over", etc.), mark
            // the ped a vendetta target. Safe on every input.
            try
            {
                OtbVendettaTracker.TryMarkFromPlayerThreat(target, playerText);
            }
            catch
            {
            }

            try { OtbTrafficStopFlow.NotePlayerText(target, playerText); } catch { }

            // CAR-SERVICE VOICE COMMAND: checked before the deal fast-paths.
            try
            {
                // True means the utterance was consumed, so no model request is started for it.
                if (OtbCarServiceNegotiation.TryHandleVoiceStartCommand(target, playerText))
                {
                    return;
                }
            }
            catch { /* never block ambient flow */ }

            try
            {
                // Handlers run in a fixed order (car service, afterglow, plug network, fast path)
                // and the first to return true ends handling.
                if (OtbAfterglow.TryHandleVoice(target, playerText)) { return; }
            }
            catch { /* never block ambient flow */ }

            try
            {
                if (OtbPlugNetwork.TryHandleVoice(target, playerText)) { return; }
            }
            catch { /* never block ambient flow */ }

            // SCRIPTED COMMAND FAST-PATH — a recognized intent fires directly (no LLM round-trip).
            // No match falls through to the normal path.
            try
            {
                OtbCommandFastPath.Intent fpIntent = OtbCommandFastPath.Detect(playerText);
                if (fpIntent != OtbCommandFastPath.Intent.None)
                {
                    try
                    {
                        // The intent and text are logged before the action fires.
                        OtbCrashTrail.Danger("FastPath.fire", "intent=" + fpIntent.ToString()
                            + " text=" + (playerText ?? "").Trim());
                    }
                    catch { }
                    // A false result falls through to the normal model path.
                    if (FireFastPathAction(target, fpIntent, playerText))
                    {
                        return;
                    }
                }
            }
            catch
            {
                // Fast-path bug should never block regular talk — fall through.
            }

            string visionDescribe = "";
            string visionLook = "";
            string visionTag = "";
            try
            {
                // Vision runs only when ShouldAnalyze accepts the text; otherwise the three vision
                // strings stay empty and are passed on empty.
                if (OtbVisionPerception.ShouldAnalyze(playerText))
                {
                    // Refreshing the look-at target first makes lookAtDescription and lookAtTag
                    // describe the current aim.
                    try { UpdateLookAtTarget(); } catch { }
                    visionLook = lookAtDescription ?? "";
                    visionTag = lookAtTag ?? "";
                    visionDescribe = OtbVisionPerception.CaptureIfNeeded(playerText);
                }
            }
            catch { }

            string block = BuildContextBlock(target);
            // If the Ped came up to us with an opener line ("you selling"), prepend a
            // conversational context block so the LLM responds AS THE PED CONTINUING THAT
            // CONVERSATION rather than treating the player's "yes" / "yea" / "no" as a
            // standalone first-utterance from her.
            string openerLine;
            // The opener seed is used once and then removed, so later replies are not framed as
            // answers to it again.
            if (openerSeedByPed.TryGetValue(handle, out openerLine))
            {
                block += "\n=== YOU (THE PED) JUST SAID ===\n\"" + openerLine + "\"\n(The player is now responding to that.)";
                openerSeedByPed.Remove(handle);
            }
            var hist = GetHistory(handle);
            // ANTI-DENIAL BLOCK: extract the last 2 ASSISTANT turns (her most recent lines
            // specifically) and inject them at the END of the context block so the LLM treats
            // them as the most recent / salient context. If the player references any name,
            // place, event, or detail from a line she just said, she cannot deny she said it.
            try
            {
                var recentAssist = new List<string>();
                // Walks back from the newest turn until two assistant turns are found; Insert(0)
                // keeps them in chronological order. With history [A1, U1, A2, U2, A3, U3], the
                // current user turn U3 is skipped and the list becomes [A2, A3].
                for (int i = hist.Count - 1; i >= 0 && recentAssist.Count < 2; i--)
                {
                    if (hist[i] != null && hist[i].Role == "assistant" && !string.IsNullOrWhiteSpace(hist[i].Text))
                    {
                        recentAssist.Insert(0, hist[i].Text);
                    }
                }
                if (recentAssist.Count > 0)
                {
                    var antiDenial = new StringBuilder();
                    antiDenial.Append("\n=== YOU LITERALLY JUST SAID THIS — OWN IT, REMEMBER IT, REFERENCE IT ===\n");
                    // With only one earlier assistant line, just the most recent line is written.
                    if (recentAssist.Count == 2) antiDenial.Append("Two turns ago YOU said: \"" + recentAssist[0] + "\"\n");
                    antiDenial.Append("Your MOST RECENT line was: \"" + recentAssist[recentAssist.Count - 1] + "\"\n");
                    antiDenial.Append("If the player references ANY name, place, person, event, or detail from those lines — YOU SAID IT. You remember saying it. Do NOT deny it. Do NOT say 'I never said that' or 'I don't know what you mean'. If the player asks 'who is X' or 'how do you know X' and X appears in what you said above, ANSWER THE QUESTION — pull a detail from your SOUL.MD or invent a plausible answer in character. Denying your own previous words is a CRITICAL BUG that breaks the conversation.\n");
                    block += antiDenial.ToString();
                }
            }
            catch { }
            // Phone-assistant domain context for the utterance. Empty string → nothing appended.
            try
            {
                // An empty section adds nothing to the block.
                string phoneCtx = OtbAnimDispatcher.BuildContextSection(playerText);
                if (!string.IsNullOrEmpty(phoneCtx)) block += "\n" + phoneCtx;
            }
            catch { }
            // Hands over the finished block, the live history list that already holds the current
            // user turn, and the vision strings.
            RequestInFlightStart(target, block, hist, playerText, visionDescribe, visionLook, visionTag);
        }

        // Diagnostic-only helper. Returns the distance in metres from the player to the nearest talkable ped within a 50m scan radius, or -1 if no ped was found.
        private static float FindNearestPedDistanceForDiagnostic()
        {
            try
            {
                // A missing player yields -1 through the null-conditional access.
                Ped self = LSL.player?.Character;
                if (self == null) return -1f;
                Vector3 origin = self.Position;
                Ped[] peds = null;
                // A failing scan leaves peds null, which returns -1.
                try { peds = World.GetNearbyPeds(self, 50f); } catch { }
                if (peds == null || peds.Length == 0) return -1f;
                float best = float.MaxValue;
                foreach (Ped p in peds)
                {
                    if (p == null) continue;
                    try
                    {
                        if (!p.Exists()) continue;
                        if (p.IsDead) continue;
                        if (p.IsPlayer) continue;
                        // Unlike FindNearestTalkablePed, peds inside vehicles are counted here.
                        float d = origin.DistanceTo(p.Position);
                        if (d < best) best = d;
                    }
                    catch { }
                }
                // If every ped was filtered out, best is still MaxValue and -1 is returned.
                return best == float.MaxValue ? -1f : best;
            }
            catch { return -1f; }
        }

        // If the player is in a vehicle, prefer its seat occupants; otherwise (or if none)
        // fall back to the nearest on-foot ped within talk distance.
        private static Ped FindNearestTalkablePed()
        {
            // Any unexpected exception, including a null player character, returns null.
            try
            {
                Ped self = LSL.player.Character;
                Vector3 origin = self.Position;
                // PHASE 1: if player is in a vehicle, ask the vehicle for its occupants directly.
                Vehicle vehiclePointer = null;
                bool playerInVehicle = false;
                try { playerInVehicle = self.IsInVehicle(); } catch { }
                try { if (playerInVehicle) vehiclePointer = self.CurrentVehicle; } catch { }
                // Occupants of the player's own vehicle are preferred over anyone on foot.
                if (playerInVehicle && vehiclePointer != null)
                {
                    bool vehAlive = false;
                    try { vehAlive = vehiclePointer.Exists(); } catch { }
                    if (vehAlive)
                    {
                        try
                        {
                            // The order sets priority: front passenger, then left and right rear,
                            // then driver. A player driving gets the passenger first, and a player
                            // riding as passenger reaches the driver last.
                            VehicleSeat[] seats = new[] {
                                VehicleSeat.Passenger,
                                VehicleSeat.LeftRear,
                                VehicleSeat.RightRear,
                                VehicleSeat.Driver
                            };
                            foreach (VehicleSeat s in seats)
                            {
                                try
                                {
                                    Ped occupant = vehiclePointer.GetPedOnSeat(s);
                                    if (occupant == null) continue;
                                    bool occAlive = false;
                                    // The IsPlayer check skips the player's own seat; a dead or
                                    // missing occupant moves on to the next seat.
                                    try { occAlive = occupant.Exists() && !occupant.IsDead && !occupant.IsPlayer; } catch { }
                                    if (!occAlive) continue;
                                    return occupant;
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }
                // PHASE 2: nearest on-foot ped within talk distance (at least 12m from a vehicle).
                float scanRadius = MaxTalkDistanceM;
                // From inside a vehicle the radius is at least 12 m, so if MaxTalkDistanceM were 5
                // the scan would use 12.
                if (playerInVehicle) scanRadius = Math.Max(scanRadius, 12.0f);
                Ped[] peds = null;
                // A failing nearby-ped scan returns null rather than a partial result.
                try { peds = World.GetNearbyPeds(self, scanRadius); } catch { return null; }
                if (peds == null) return null;
                Ped best = null;
                float bestDist = float.MaxValue;
                foreach (Ped p in peds)
                {
                    if (p == null) continue;
                    bool against = false;
                    try { against = p.Exists() && !p.IsPlayer && !p.IsDead; } catch { }
                    if (!against) continue;
                    bool driving = false;
                    try { driving = p.IsInVehicle(); } catch { }
                    // Every ped in any vehicle is skipped here, including peds in other vehicles.
                    if (driving) continue;  // covered by seat scan above
                    float _d = float.MaxValue;
                    // If the distance read fails, _d stays MaxValue and that ped can never be
                    // chosen.
                    try { _d = p.Position.DistanceTo(origin); } catch { }
                    if (_d < bestDist) { bestDist = _d; best = p; }
                }
                // Null when no living, non-player, on-foot ped was found.
                return best;
            }
            catch { return null; }
        }

        // Inline text-input prompt using GTA's native display-on-screen-keyboard.
        // Returns the player's entered text, or empty string if cancelled.
        private static string PromptForTypedInput()
        {
            try
            {
                // Opens the game's on-screen keyboard with a 280-character limit.
                Function.Call(Hash.DISPLAY_ONSCREEN_KEYBOARD, 0, "FMMC_KEY_TIP9", "", "", "", "", "", 280);
                // Yields one frame per loop while the keyboard reports status 0; any other status
                // ends the wait.
                while (Function.Call<int>(Hash.UPDATE_ONSCREEN_KEYBOARD) == 0)
                {
                    Script.Wait(0);
                }
                // A null result, for example after cancelling, becomes an empty string.
                string result = Function.Call<string>(Hash.GET_ONSCREEN_KEYBOARD_RESULT) ?? "";
                return result.Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Creates and stores an empty list for unknown handles, so callers always get the live
        /// stored list and can add to it directly.
        /// </summary>
        private static List<Turn> GetHistory(int pedHandle)
        {
            if (!historyByPed.TryGetValue(pedHandle, out List<Turn> hist))
            {
                hist = new List<Turn>();
                historyByPed[pedHandle] = hist;
            }
            return hist;
        }

        // Returns the most-recent N turn TEXTS the ped has said (most recent LAST in returned list).
        public static List<string> GetRecentAssistantTextsForPed(int pedHandle, int maxTurns)
        {
            // Unlike GetHistory, this never creates an entry; an unknown handle or maxTurns of 0
            // or less gives an empty list.
            var result = new List<string>();
            try
            {
                if (!historyByPed.TryGetValue(pedHandle, out List<Turn> hist) || hist == null) return result;
                // Walk backwards, collect assistant turns up to maxTurns.
                var collected = new List<string>();
                // With maxTurns 2 and history [A1, U1, A2, U2, A3], collected is [A3, A2] and the
                // result is [A2, A3].
                for (int i = hist.Count - 1; i >= 0 && collected.Count < maxTurns; i--)
                {
                    var t = hist[i];
                    if (t == null) continue;
                    if (t.Role != "assistant") continue;
                    if (string.IsNullOrWhiteSpace(t.Text)) continue;
                    collected.Add(t.Text);
                }
                // Reverse so most-recent is LAST in the returned list.
                for (int i = collected.Count - 1; i >= 0; i--) result.Add(collected[i]);
            }
            catch { }
            return result;
        }

        private static void AppendTurn(int pedHandle, string role, string text)
        {
            var hist = GetHistory(pedHandle);
            // The game-time stamp is what the prune passes compare against their expiry limits.
            hist.Add(new Turn() { Role = role, Text = text, RecordedAtGameTime = Game.GameTime });
            // Overflowing turns are folded into the conversation memory before removal, so their
            // text survives in compact form.
            while (hist.Count > MAX_TURNS_PER_PED)
            {
                try { FoldTurnIntoConversationBrain(pedHandle, hist[0]); }
                catch { }
                hist.RemoveAt(0);
            }
        }

        private static string CompactTranscriptLine(string text, int maxChars)
        {
            try
            {
                // Line breaks become spaces so each turn fits on one transcript line.
                string clean = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                while (clean.Contains("  ")) clean = clean.Replace("  ", " ");
                // A maxChars of 20 or less disables truncation. With maxChars 120, a 200-character
                // line is cut to 117 characters plus "...", at most 120 in all.
                if (maxChars > 20 && clean.Length > maxChars) clean = clean.Substring(0, maxChars - 3).TrimEnd() + "...";
                return clean;
            }
            catch { return ""; }
        }

        private static void FoldConversationBrainLine(int pedHandle, string line)
        {
            try
            {
                // Handle 0 is treated as no ped.
                if (pedHandle == 0 || string.IsNullOrWhiteSpace(line)) return;
                // Each line is capped at 180 characters before it is stored.
                line = CompactTranscriptLine(line, 180);
                if (string.IsNullOrWhiteSpace(line)) return;

                string prev = "";
                conversationBrainByPed.TryGetValue(pedHandle, out prev);
                // Lines are appended newest last, separated by newlines.
                string next = string.IsNullOrWhiteSpace(prev) ? line : prev.Trim() + "\n" + line;
                // Only the tail is kept, so the oldest characters go first and the cut can land
                // mid-line.
                if (next.Length > CONVERSATION_BRAIN_MAX_CHARS)
                    next = next.Substring(next.Length - CONVERSATION_BRAIN_MAX_CHARS).TrimStart();
                conversationBrainByPed[pedHandle] = next;
            }
            catch { }
        }

        private static void FoldTurnIntoConversationBrain(int pedHandle, Turn turn)
        {
            try
            {
                if (turn == null || string.IsNullOrWhiteSpace(turn.Text)) return;
                // Any role other than assistant, compared case-insensitively, is labelled Player.
                string who = string.Equals(turn.Role, "assistant", StringComparison.OrdinalIgnoreCase) ? "NPC" : "Player";
                FoldConversationBrainLine(pedHandle, who + ": \"" + turn.Text + "\"");
            }
            catch { }
        }

        private static void FoldActionIntoConversationBrain(int pedHandle, string action, string drug,
            int amountGrams, int agreedPrice, int tipAmount, string serviceTier, string relMilestone,
            string phoneNumber, string dateVenue)
        {
            try
            {
                if (pedHandle == 0) return;
                string act = (action ?? "").Trim().ToLowerInvariant();
                string milestone = (relMilestone ?? "").Trim().ToLowerInvariant();
                // talk_only counts as no action, so only a relationship milestone can still
                // produce a line.
                if (string.IsNullOrEmpty(act) || act == "talk_only") act = "";

                var sb = new StringBuilder();
                // The else-if chain writes only the first matching case: action
                // enter_player_vehicle with milestone number_exchange records only the vehicle
                // line.
                if (act == "enter_player_vehicle")
                    sb.Append("STATE: NPC agreed to ride with/get in the player's vehicle.");
                else if (act == "disclose_number" || milestone == "number_exchange")
                {
                    sb.Append("STATE: NPC shared phone number");
                    if (!string.IsNullOrWhiteSpace(phoneNumber)) sb.Append(" ").Append(phoneNumber.Trim());
                    sb.Append(".");
                }
                else if (act == "agree_to_date" || milestone == "agree_to_date")
                {
                    sb.Append("STATE: NPC agreed to meet/date later");
                    if (!string.IsNullOrWhiteSpace(dateVenue)) sb.Append(" at ").Append(dateVenue.Trim());
                    sb.Append(".");
                }
                else if (act == "going_home_together" || milestone == "going_home_together")
                {
                    sb.Append("STATE: NPC agreed to go private/home with the player.");
                }
                else if (act == "quote_service" || act == "accept_service" || act == "accept_deal" ||
                         act == "refuse_act" || act == "decline_service")
                {
                    sb.Append("STATE: in-car negotiation action=").Append(string.IsNullOrEmpty(act) ? "service" : act);
                    if (!string.IsNullOrWhiteSpace(serviceTier)) sb.Append(" tier=").Append(serviceTier.Trim());
                    // A positive tip replaces the agreed price: tip 50 with agreed 200 writes
                    // price=$50.
                    int price = tipAmount > 0 ? tipAmount : agreedPrice;
                    if (price > 0) sb.Append(" price=$").Append(price);
                    sb.Append(".");
                }
                else if (act == "agree_price" || act == "execute_sale" || act == "buy_from_dealer")
                {
                    sb.Append("STATE: deal action=").Append(act);
                    if (!string.IsNullOrWhiteSpace(drug)) sb.Append(" drug=").Append(drug.Trim());
                    if (amountGrams > 0) sb.Append(" grams=").Append(amountGrams);
                    if (agreedPrice > 0) sb.Append(" price=$").Append(agreedPrice);
                    sb.Append(".");
                }

                // An action matching no case folds nothing.
                if (sb.Length > 0) FoldConversationBrainLine(pedHandle, sb.ToString());
            }
            catch { }
        }

        private static string BuildCompactConversationBrainContext(int pedHandle)
        {
            try
            {
                // Returns nothing unless both the OpenAI-compatible mode and the compact prompt
                // setting are on.
                if (!(UseOpenAiCompat && LlmCompactPrompt) || pedHandle == 0) return "";
                var sb = new StringBuilder();

                string brain = "";
                conversationBrainByPed.TryGetValue(pedHandle, out brain);
                if (!string.IsNullOrWhiteSpace(brain))
                {
                    sb.AppendLine();
                    sb.AppendLine("=== CURRENT CONVERSATION BRAIN ===");
                    sb.AppendLine("Exact older snippets and pinned state from THIS live conversation. Treat these as human working memory, not a script.");
                    sb.AppendLine("Priority: pinned STATE > newest exact transcript > older snippets. Latest agreement overrides older confusion. Remember agreements, names, prices, destinations, phone-number/date/private plans, refusals, threats, mood shifts, and promises without reciting the log.");
                    // The stored memory is shortened to 700 characters for the prompt.
                    sb.AppendLine(TrimForPrompt(brain.Trim(), 700));
                }

                List<Turn> hist;
                if (historyByPed.TryGetValue(pedHandle, out hist) && hist != null)
                {
                    int historyTurns = 3;
                    // Falls back to 3 turns if the model's limit cannot be read.
                    try { historyTurns = OpenAiCompatHistoryTurnLimit(LlmModel); } catch { }
                    // The recent window is the last historyTurns turns, and up to 8 turns before
                    // it are listed as older transcript. With 10 turns and a limit of 3,
                    // recentStart is 7 and turns 0 to 6 are listed; with 3 turns nothing is
                    // listed.
                    int recentStart = Math.Max(0, hist.Count - historyTurns);
                    int olderStart = Math.Max(0, recentStart - 8);
                    if (recentStart > olderStart)
                    {
                        // The header is written here only when the memory section above did not
                        // already add it.
                        if (sb.Length == 0)
                        {
                            sb.AppendLine();
                            sb.AppendLine("=== CURRENT CONVERSATION BRAIN ===");
                            sb.AppendLine("Earlier exact transcript from THIS live conversation. Treat as working memory; latest state wins.");
                        }
                        sb.AppendLine("Earlier turns not in the short chat window:");
                        for (int i = olderStart; i < recentStart; i++)
                        {
                            Turn t = hist[i];
                            if (t == null || string.IsNullOrWhiteSpace(t.Text)) continue;
                            string who = string.Equals(t.Role, "assistant", StringComparison.OrdinalIgnoreCase) ? "NPC" : "Player";
                            sb.Append("- ").Append(who).Append(": \"").Append(CompactTranscriptLine(t.Text, 120)).AppendLine("\"");
                        }
                    }
                }

                string result = sb.ToString();
                if (string.IsNullOrWhiteSpace(result)) return "";
                // The whole section is trimmed to CONVERSATION_BRAIN_CONTEXT_CHARS.
                return TrimForPrompt(result, CONVERSATION_BRAIN_CONTEXT_CHARS);
            }
            catch { return ""; }
        }

        private static void PeriodicDeepClean()
        {
            try
            {
                int now = Game.GameTime;
                // Rate-limited: returns until DEEP_CLEAN_INTERVAL_MS of game time has passed since
                // the last run.
                if (now - lastDeepCleanAtGameTime < DEEP_CLEAN_INTERVAL_MS) return;
                lastDeepCleanAtGameTime = now;
                try { OtbCrashTrail.Log("DeepClean.start", "histories=" + historyByPed.Count.ToString()
                    + " greeted=" + greetedCustomerHandles.Count.ToString()); } catch { }
                // Hard-clamp each ped's history to MAX_TURNS_PER_PED.
                foreach (var kv in historyByPed)
                {
                    // This clamp drops turns without folding them into the memory, unlike
                    // AppendTurn.
                    var hist = kv.Value;
                    while (hist.Count > MAX_TURNS_PER_PED) hist.RemoveAt(0);
                }
                // Drop entries that are fully expired (no turns, or latest turn is stale).
                var deadPeds = new List<int>();
                foreach (var kv in historyByPed)
                {
                    // Stricter than the TTL pass in PruneExpired: 180000 ms is 3 minutes since the
                    // newest turn.
                    if (kv.Value.Count == 0 || (now - kv.Value[kv.Value.Count - 1].RecordedAtGameTime) > 180000)  // 3 min
                    {
                        deadPeds.Add(kv.Key);
                    }
                }
                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating it throws.
                foreach (var k in deadPeds)
                {
                    historyByPed.Remove(k);
                    // The memory goes with the history, so a returning ped starts with no stored
                    // context.
                    conversationBrainByPed.Remove(k);
                }
                // Opener seeds whose ped no longer exists — orphaned.
                var deadOpeners = new List<int>();
                foreach (var kv in openerSeedByPed)
                {
                    try
                    {
                        // A handle that no longer resolves to an existing entity, or that throws,
                        // counts as orphaned.
                        Entity ent = Entity.FromHandle(kv.Key);
                        if (ent == null || !ent.Exists()) deadOpeners.Add(kv.Key);
                    }
                    catch { deadOpeners.Add(kv.Key); }
                }
                foreach (var k in deadOpeners) openerSeedByPed.Remove(k);
                // Hint to the GC that now's a decent time to reclaim Gen-0 / Gen-1 garbage.
                // Optimized mode lets the runtime skip the collection if it isn't worthwhile.
                try { System.GC.Collect(1, System.GCCollectionMode.Optimized); } catch { }
                // The trimmed count covers only the 3-minute removals.
                try { OtbCrashTrail.Log("DeepClean.done", "histories=" + historyByPed.Count.ToString()
                    + " trimmed=" + deadPeds.Count.ToString()); } catch { }
            }
            catch { }
        }

        private static void PruneExpired()
        {
            try
            {
                int now = Game.GameTime;
                // Runs the rate-limited deep clean first, so on some calls the 3-minute removal
                // happens before the TTL check below.
                PeriodicDeepClean();
                // 1) Conversation histories idle for >10 min.
                var deadPeds = new List<int>();
                foreach (var kv in historyByPed)
                {
                    // Same removal rule as the deep clean, but using CONVERSATION_TTL_MS.
                    if (kv.Value.Count == 0 || (now - kv.Value[kv.Value.Count - 1].RecordedAtGameTime) > CONVERSATION_TTL_MS)
                    {
                        deadPeds.Add(kv.Key);
                    }
                }
                foreach (var k in deadPeds)
                {
                    historyByPed.Remove(k);
                    conversationBrainByPed.Remove(k);
                }
                // 2) Greeting state for Peds that no longer exist.
                var deadGreetings = greetedCustomerHandles.Where(h =>
                {
                    try
                    {
                        var p = Entity.FromHandle(h);
                        return p == null || !p.Exists();
                    }
                    catch { return true; }
                }).ToList();
                foreach (var k in deadGreetings) greetedCustomerHandles.Remove(k);
                // 3) Pending deals older than PENDING_DEAL_TTL_MS.
                var deadDeals = pendingDealsByPed.Where(kv => (now - kv.Value.CreatedAtGameTime) > PENDING_DEAL_TTL_MS).Select(kv => kv.Key).ToList();
                foreach (var k in deadDeals) pendingDealsByPed.Remove(k);
            }
            catch { }
        }
    }
}
