using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Anniversaries + Jealousy.
    ///
    /// One in-game day is counted as 2,880,000 ms of game time. Anniversaries are tracked
    /// against that constant.
    ///
    /// Anniversary detection:
    ///   • Compares a record's FirstSeenGameTime and its milestone KeyEvents
    ///     ("kiss@TS", "slow_danced@TS:tag", etc.) to the current GameTime.
    ///   • The prompt block lists how long ago each milestone happened.
    ///   • Acknowledging an anniversary on the day gives Interest +10 and RepWithMe +8.
    ///
    /// Jealousy detection:
    ///   • When an intimate act happens, every nearby woman with enough interest and a clear
    ///     line of sight loses Interest and RepWithMe and records a "saw_me_with" event.
    ///   • Her next chat prompt gets a block telling her to open cold and accusatory.
    /// </summary>
    internal static class OtbRelationshipMemory
    {
        public static bool Enabled = true;

        // 1 in-game day = 2.88 million ms of game time
        private const int GAME_DAY_MS = 24 * 60 * 60 * 1000 / 30;

        // ─── Milestone key map: internal key → human-readable phrase ───
        private static readonly Dictionary<string, string> MILESTONE_LABELS = new Dictionary<string, string>()
        {
            { "first_meet",      "first met" },
            { "kiss",            "first kiss" },
            { "make_out",        "first time you really kissed" },
            { "slow_danced",     "first slow dance" },
            { "danced_for_me",   "first private dance" },
            { "danced_with",     "first dance together" },
            { "cuddle",          "first cuddle" },
            { "hold_hands",      "first time holding hands" },
            { "first_night_with","first night together" },
            { "night_with",      "your last night together" },
            { "hug",             "first hug" },
            { "hangout_smoke",   "first smoke session" },
            { "hangout_drink",   "first drink together" }
        };

        /// <summary>Format "N in-game days" or "N in-game weeks" for a day count.</summary>
        private static string DaysPhrase(int days)
        {
            if (days <= 0) return "today";
            if (days == 1) return "1 in-game day";
            if (days < 7) return days.ToString() + " in-game days";
            int weeks = days / 7;
            // Weeks truncate: 13 days shows as "1 in-game week".
            return weeks == 1 ? "1 in-game week" : weeks.ToString() + " in-game weeks";
        }

        /// <summary>Build an anniversary context block (returns "" if nothing applies). The caller
        /// appends it to the prompt. Returns the human-readable label + day-count for the prompt.</summary>
        public static string BuildAnniversaryBlock(OtbCore.NpcRecord rec)
        {
            if (!Enabled) return "";
            if (rec == null) return "";
            try
            {
                int now = SafeGameTime();
                List<string> lines = new List<string>();

                // First-meet anniversary — fires if her record is older than 1 day.
                if (rec.FirstSeenGameTime > 0)
                {
                    // Both values are int, so the subtraction happens in int before widening; if
                    // GameTime has wrapped the result can be negative.
                    long sinceMs = now - rec.FirstSeenGameTime;
                    // Example: 6,000,000 ms elapsed / 2,880,000 = 2 days.
                    int days = (int)(sinceMs / GAME_DAY_MS);
                    if (days >= 1)
                    {
                        lines.Add("met " + DaysPhrase(days) + " ago");
                    }
                }
                // Milestone events stored in KeyEvents
                if (rec.KeyEvents != null && rec.KeyEvents.Count > 0)
                {
                    Dictionary<string, int> seenMilestones = new Dictionary<string, int>();
                    foreach (string ev in rec.KeyEvents)
                    {
                        if (string.IsNullOrEmpty(ev)) continue;
                        int at = ev.IndexOf('@');
                        // Rejects keys that are missing or empty ('@' at index 0).
                        if (at < 1) continue;
                        string key = ev.Substring(0, at);
                        string rest = ev.Substring(at + 1);
                        // Format: "TS:contextTag" or plain "TS"
                        int colon = rest.IndexOf(':');
                        string tsStr = colon >= 0 ? rest.Substring(0, colon) : rest;
                        int ts;
                        if (!int.TryParse(tsStr, out ts)) continue;
                        // Unlabelled keys such as saw_me_with and anniversary_remembered are
                        // skipped here.
                        if (!MILESTONE_LABELS.ContainsKey(key)) continue;
                        // Keep the OLDEST timestamp per milestone (first occurrence is the anniversary).
                        if (!seenMilestones.ContainsKey(key) || ts < seenMilestones[key])
                            seenMilestones[key] = ts;
                    }
                    foreach (KeyValuePair<string, int> kv in seenMilestones)
                    {
                        long sinceMs = now - kv.Value;
                        int days = (int)(sinceMs / GAME_DAY_MS);
                        // A timestamp ahead of now, e.g. after a GameTime reset, is shown as
                        // "today" rather than negative.
                        if (days < 0) days = 0;
                        string label = MILESTONE_LABELS[kv.Key];
                        lines.Add(label + " " + DaysPhrase(days) + " ago");
                    }
                }

                if (lines.Count == 0) return "";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== YOUR ROMANTIC HISTORY WITH THE PLAYER (anniversaries you remember) ===");
                foreach (string s in lines) sb.Append("  * ").AppendLine(s);
                sb.AppendLine("  If today is the exact anniversary of one of these (within 24 in-game hours), bring");
                sb.AppendLine("  it up sweetly. If the player remembers the date first → big bonus to you. If they");
                sb.AppendLine("  forgot a major one → tease them about it.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>Return true if we are within the first 12 in-game hours after an exact
        /// N-day anniversary (N ≥ 1) of a milestone. Sets out-params for the prompt to name
        /// the milestone and day count.</summary>
        public static bool IsAnniversaryNow(OtbCore.NpcRecord rec, out string label, out int daysSince)
        {
            label = "";
            daysSince = 0;
            if (rec == null) return false;
            try
            {
                int now = SafeGameTime();
                List<KeyValuePair<int, string>> checkList = new List<KeyValuePair<int, string>>();
                if (rec.FirstSeenGameTime > 0) checkList.Add(new KeyValuePair<int, string>(rec.FirstSeenGameTime, "met"));
                if (rec.KeyEvents != null)
                {
                    foreach (string ev in rec.KeyEvents)
                    {
                        // A null entry makes IndexOf throw, which the outer catch turns into false
                        // for the whole record.
                        int at = ev.IndexOf('@');
                        if (at < 1) continue;
                        string key = ev.Substring(0, at);
                        string rest = ev.Substring(at + 1);
                        int colon = rest.IndexOf(':');
                        string tsStr = colon >= 0 ? rest.Substring(0, colon) : rest;
                        int ts;
                        if (!int.TryParse(tsStr, out ts)) continue;
                        if (!MILESTONE_LABELS.ContainsKey(key)) continue;
                        checkList.Add(new KeyValuePair<int, string>(ts, MILESTONE_LABELS[key]));
                    }
                }
                foreach (KeyValuePair<int, string> c in checkList)
                {
                    long diff = now - c.Key;
                    int days = (int)(diff / GAME_DAY_MS);
                    if (days < 1) continue;
                    // Window: within the first 12 in-game hours past an exact N-day multiple
                    long remainderMs = diff - ((long)days * GAME_DAY_MS);
                    if (remainderMs < GAME_DAY_MS / 2)
                    {
                        label = c.Value;
                        daysSince = days;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // ─── Jealousy ─────────────────────────────────────────────────────
        // When the player does an intimate act with a partner, any other woman within 25u
        // whose interest toward the player is ≥30 and who can see the player gets a
        // jealousy penalty and a "saw_me_with" key event.

        private const float JEALOUSY_RADIUS = 25f;
        private const int JEALOUSY_INTEREST_THRESHOLD = 30;
        private const int JEALOUSY_INTEREST_DROP = 10;
        private const int JEALOUSY_REP_DROP = 5;
        private const int MAX_JEALOUSY_EVENTS = 6;

        /// <summary>Called when an intimate act resolves. Scans for OTHER WOMEN nearby whose
        /// interest meets the threshold and who have line of sight to the player, then applies
        /// a jealousy hit + records a "saw you with" key event on their record.</summary>
        public static void OnIntimateAct(GTA.Ped player, GTA.Ped activePartner, string actionTag)
        {
            if (!Enabled || player == null || activePartner == null) return;
            try
            {
                int now = SafeGameTime();
                int protagonistHandle = 0;
                try { protagonistHandle = activePartner.Handle; } catch { }

                GTA.Ped[] nearby = null;
                // A failed ped query ends the scan outright, so no partner jealousy is handed on
                // either.
                try { nearby = World.GetNearbyPeds(player, JEALOUSY_RADIUS); } catch { return; }
                if (nearby == null) return;

                int witnessesFound = 0;
                foreach (GTA.Ped p in nearby)
                {
                    if (p == null) continue;
                    try { if (p.Equals(player) || p.Equals(activePartner)) continue; } catch { continue; }
                    try { if (!p.Exists() || p.IsDead) continue; } catch { continue; }
                    // A failed vehicle check lets the ped through as a witness.
                    try { if (p.IsInVehicle()) continue; } catch { /* fail-open */ }
                    try { if (p.Gender != GTA.Gender.Female) continue; } catch { continue; } // female-only

                    // Only peds with a record and enough interest in the player.
                    OtbCore.NpcRecord rec = null;
                    // Creates a record for any nearby woman who has none; a fresh record only
                    // passes if its Interest already meets 30.
                    try { rec = OtbCore.GetOrCreateRecord(p); } catch { }
                    if (rec == null) continue;
                    // Interest is checked before the line-of-sight native, so the costlier call
                    // runs only for candidates.
                    if (rec.Interest < JEALOUSY_INTEREST_THRESHOLD) continue;
                    // Must have line-of-sight to the player
                    bool visible = false;
                    try { visible = GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, p, player, 17); } catch { }
                    if (!visible) continue;

                    // FIRE JEALOUSY.
                    rec.Interest = Math.Max(0, rec.Interest - JEALOUSY_INTEREST_DROP);
                    // Interest floors at 0 and RepWithMe at -100; from Interest 34 a witness drops
                    // to 24 and falls below the threshold for the next act.
                    rec.RepWithMe = Math.Max(-100, rec.RepWithMe - JEALOUSY_REP_DROP);
                    if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                    rec.KeyEvents.Add("saw_me_with@" + now + ":" + actionTag);
                    // Prune old jealousy events (keep at most MAX_JEALOUSY_EVENTS in the rolling window)
                    int jealousyCount = 0;
                    // Counts saw_me_with entries across the whole list, oldest entries included.
                    for (int i = rec.KeyEvents.Count - 1; i >= 0; i--) if (rec.KeyEvents[i].StartsWith("saw_me_with@")) jealousyCount++;
                    if (jealousyCount > MAX_JEALOUSY_EVENTS)
                    {
                        for (int i = 0; i < rec.KeyEvents.Count && jealousyCount > MAX_JEALOUSY_EVENTS; i++)
                        {
                            if (rec.KeyEvents[i].StartsWith("saw_me_with@"))
                            {
                                // Removal goes front to back so the oldest entries go first,
                                // leaving the newest 6; i-- re-examines the slot the removal
                                // shifted into.
                                rec.KeyEvents.RemoveAt(i);
                                jealousyCount--;
                                i--;
                            }
                        }
                    }
                    witnessesFound++;
                }
                if (witnessesFound > 0)
                {
                    try { OtbCrashTrail.Log("Jealousy.fired", "act=" + actionTag + " witnesses=" + witnessesFound); } catch {}
                    try { UI.Notify("~r~Heads up~s~ — " + witnessesFound + " set" + (witnessesFound == 1 ? "" : "s") + " of eyes on that."); } catch { }
                }

                // Per-partner cross-jealousy: hand the act to OtbPartnerJealousy, flagging
                // whether it counts as intimate (kiss, make_out, cuddle, hold_hands, whisper,
                // danced_with, slow_danced, danced_for_me, hug, threesome).
                try
                {
                    // This list differs from DescribeAct's: romantic_dance is absent here, while
                    // danced_for_me and threesome fall to the generic wording there.
                    bool isIntimateForJealousy = actionTag == "kiss" || actionTag == "make_out"
                        || actionTag == "cuddle" || actionTag == "hold_hands" || actionTag == "whisper"
                        || actionTag == "danced_with" || actionTag == "slow_danced" || actionTag == "danced_for_me"
                        || actionTag == "hug" || actionTag == "threesome";
                    OtbPartnerJealousy.OnIntimateAct(player, activePartner, actionTag, isIntimateForJealousy);
                }
                catch {}
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Jealousy.scan.ex", ex.Message); } catch {}
            }
        }

        /// <summary>Build a chat-prompt jealousy block if this NPC has recently witnessed
        /// the player kissing/dancing/etc with a different woman. Empty string when the
        /// record has no recent jealousy events.</summary>
        public static string BuildJealousyBlock(OtbCore.NpcRecord rec)
        {
            if (!Enabled) return "";
            if (rec == null || rec.KeyEvents == null) return "";
            try
            {
                int now = SafeGameTime();
                List<KeyValuePair<int, string>> jealousies = new List<KeyValuePair<int, string>>();
                foreach (string ev in rec.KeyEvents)
                {
                    if (string.IsNullOrEmpty(ev) || !ev.StartsWith("saw_me_with@")) continue;
                    string rest = ev.Substring("saw_me_with@".Length);
                    int colon = rest.IndexOf(':');
                    string tsStr = colon >= 0 ? rest.Substring(0, colon) : rest;
                    string act = colon >= 0 ? rest.Substring(colon + 1) : "";
                    int ts;
                    if (!int.TryParse(tsStr, out ts)) continue;
                    // Example: a sighting 8,640,000 ms ago gives 3 days. A time later than now
                    // comes from an earlier session's clock and is skipped like an old one.
                    int daysAgo = (int)((now - ts) / GAME_DAY_MS);
                    if (ts > now || daysAgo > 14) continue; // ignore anything older than 2 weeks
                    jealousies.Add(new KeyValuePair<int, string>(daysAgo, act));
                }
                if (jealousies.Count == 0) return "";
                // Most recent jealousy is the primary trigger.
                int mostRecent = int.MaxValue;
                string triggerAct = "";
                foreach (KeyValuePair<int, string> kv in jealousies)
                {
                    // Strict less-than keeps the first-listed entry among same-day sightings.
                    if (kv.Key < mostRecent) { mostRecent = kv.Key; triggerAct = kv.Value; }
                }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== YOU SAW HIM WITH ANOTHER WOMAN ===");
                string when = mostRecent == 0 ? "earlier today" : mostRecent == 1 ? "yesterday" : mostRecent.ToString() + " in-game days ago";
                sb.AppendLine("Most recently: " + when + ".");
                if (!string.IsNullOrEmpty(triggerAct)) sb.AppendLine("What you saw: " + DescribeAct(triggerAct) + ".");
                if (jealousies.Count > 1) sb.AppendLine("This has happened " + jealousies.Count.ToString() + " times. It's piling up.");
                sb.AppendLine("Bring it up COLD in the first turn, not friendly. Try lines like:");
                sb.AppendLine("  'oh now you on me when she gone, huh?'");
                sb.AppendLine("  'who was that I saw you with the other day?'");
                sb.AppendLine("  'must be nice having options.'");
                sb.AppendLine("Or just be distant + short. Don't pretend you didn't see it.");
                sb.AppendLine("If he apologizes convincingly → soften slightly but don't fully forgive.");
                sb.AppendLine("If he denies it or plays dumb → get angrier. You SAW it.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// The tag is lower-cased here but compared with exact case in OnIntimateAct's intimacy
        /// list.
        /// </summary>
        private static string DescribeAct(string actionTag)
        {
            string lower = (actionTag ?? "").ToLowerInvariant();
            if (lower == "kiss") return "him kissing her";
            if (lower == "make_out") return "him making out with her";
            if (lower == "hug") return "him holding her in a hug";
            if (lower == "cuddle") return "them cuddled up";
            if (lower == "hold_hands") return "them holding hands";
            if (lower == "whisper") return "him whispering in her ear";
            if (lower == "slow_danced") return "them slow dancing close";
            if (lower == "romantic_dance") return "her dancing just for him";
            if (lower == "danced_with") return "them dancing together";
            if (lower == "first_night_with" || lower == "night_with") return "him sneaking off with her";
            return "them gettin' close";
        }

        // ─── Anniversary action: call this when the player gives a gift / takes her on a date /
        // says happy anniversary in chat. +Interest +RepWithMe. Big.
        public static int ApplyAnniversaryAcknowledgement(OtbCore.NpcRecord rec, out string label)
        {
            label = "";
            if (rec == null) return 0;
            try
            {
                int daysSince;
                // Only pays out inside the 12-hour window; nothing here stops repeated
                // acknowledgements in that window.
                if (!IsAnniversaryNow(rec, out label, out daysSince)) return 0;
                // Both values cap at 100: Interest 95 becomes 100, not 105.
                rec.Interest = Math.Min(100, rec.Interest + 10);
                rec.RepWithMe = Math.Min(100, rec.RepWithMe + 8);
                if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                // This key has no milestone label, so it never counts as an anniversary itself.
                rec.KeyEvents.Add("anniversary_remembered@" + SafeGameTime() + ":" + label);
                return 1;
            }
            catch { return 0; }
        }

        private static int SafeGameTime()
        {
            // A failed read returns 0, which makes every stored timestamp look like it is in the
            // future.
            try { return Game.GameTime; } catch { return 0; }
        }
    }
}
