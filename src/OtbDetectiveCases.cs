/*
 * Runs delayed investigations of NPC killings. QueueCaseForKill records a Case with a scene, a
 * unique detective identity and a GameTime deadline, then posts news, a reward tip and sometimes
 * an informant DM. OnTick runs the case work at most once per 4 s of Environment.TickCount and
 * steps each Case through three stages: a plain-clothes detective spawns at the scene, canvasses
 * bystanders, then sends a phone DM when the on-scene window ends. Check-in detectives walk up to
 * the player and open a handsfree talk. Evidence goes through AddEvidenceInternal, which only
 * fires a warrant once identity is established. The static case list, name registry and caseSerial
 * are shared state, saved and restored by ToXml and FromXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// Active-case discovery for NPC killings: detective spawn, DM continuity, and interrogation context.
    ///
    /// After an NPC killing, schedules a delayed detective investigation:
    ///   - 4-12 minutes later, a plain-clothes detective ped spawns near the scene
    ///   - Detective texts the player (DM): "we're working x case"
    ///   - Player replies → evidence / warrant / arrest progression
    /// </summary>
    internal static class OtbDetectiveCases
    {
        // ----- TIMING
        // Investigation starts 4-12 minutes of GameTime after the kill.
        private const int INVESTIGATION_DELAY_MIN_MS = 240000;   // 4 min
        /// <summary>
        /// Upper bound of the investigation delay. FromXml caps a loaded InvestigateAtGameTime at
        /// GameTime plus this value, so a restored case starts within 12 minutes of loading.
        /// </summary>
        private const int INVESTIGATION_DELAY_MAX_MS = 720000;   // 12 min
        // Detective stays at the scene for a random window, then "leaves" and sends the DM.
        private const int ONSCENE_DURATION_MIN_MS = 60000;       // 60 s
        private const int ONSCENE_DURATION_MAX_MS = 120000;      // 120 s
        /// <summary>
        /// OnTick calls FireCheckinIfDue only while at least this many cases were live (not closed)
        /// during the current pass.
        /// </summary>
        private const int CHECKIN_TRIGGER_OPEN_CASES = 5;
        /// <summary>
        /// Minimum Environment.TickCount gap between OnTick passes. With a 4000 ms gap, a 7000 ms
        /// bystander interview resolves at the earliest on the second pass after the detective
        /// arrives.
        /// </summary>
        private const int TICK_INTERVAL_MS = 4000;
        // Auto-engage radius for registered detectives.
        private const float DETECTIVE_AUTO_ENGAGE_RADIUS = 4f;

        // ----- PLEA WORKFLOW
        // Plea deal at 10+ cases — escape hatch when player gets tired.
        private const string PLEA_FINGERPRINT = "system_det_plea_liaison_001";
        /// <summary>
        /// CheckPleaDeal returns at once while the live-case count is below this value.
        /// </summary>
        private const int PLEA_TRIGGER_OPEN_COUNT = 10;
        /// <summary>
        /// Measured with Environment.TickCount, so it counts real elapsed time and not GameTime.
        /// </summary>
        private const int PLEA_COOLDOWN_MS = 600000; // 10 min between offers
        /// <summary>
        /// Contact fingerprint for the federal liaison DM sent after the player kills a detective.
        /// </summary>
        private const string FED_BRIEF_FINGERPRINT = "system_fbi_brief_001";
        /// <summary>
        /// Eight minutes of Environment.TickCount between check-ins. QueueCaseForKill also uses it
        /// as the random span added to the minimum delay, which gives 240,000 to 719,999 ms.
        /// </summary>
        private const int CHECKIN_COOLDOWN_MS = 480000;
        // ----- STATE -----

        private static readonly List<Case> cases = new List<Case>();

        /// <summary>
        /// Maps a detective ped handle to its case Id. GetCaseForDetectivePed,
        /// DescribeCaseForDetective and the auto-engage loop read it. Within this class, entries
        /// are added when FireCheckinIfDue spawns a detective; the scene detective from
        /// SpawnDetectiveAtScene is not added here.
        /// </summary>
        public static readonly Dictionary<int, string> DetectivePedHandleToCaseId = new Dictionary<int, string>();
        /// <summary>
        /// Handles that have already received the automatic handsfree opener.
        /// TickDetectiveAutoEngage skips them, so a detective opens the talk once until case
        /// cleanup or the downtown arrest removes the handle.
        /// </summary>
        private static readonly HashSet<int> _detectiveConvoFiredHandles = new HashSet<int>();
        /// <summary>
        /// Environment.TickCount of the last walk-to-player task per detective handle. It limits
        /// re-issuing that task to once every 2200 ms.
        /// </summary>
        private static readonly Dictionary<int, int> _detectiveLastApproachTaskAtMs = new Dictionary<int, int>();

        // Detective models: FIB suit/agent peds so they don't read as ordinary patrol cops.
        private static readonly string[] DETECTIVE_MODELS =
        {
            "s_m_m_fiboffice_01", "s_m_m_fiboffice_02", "s_m_m_fibsec_01", "s_m_m_highsec_01"
        };

        // Detective name pool — single source of truth for detective identity across cases.
        private static readonly string[] DETECTIVE_NAMES =
        {
            "Detective Maya Morrison", "Detective Luis Reyes", "Detective Hana Park",
            "Detective Andre Coleman", "Detective Renee Banks", "Detective Sean McAllister",
            "Detective Kavita Patel", "Detective Elena Diaz", "Detective Marcus Whitaker",
            "Detective Tomas Rojas", "Detective Maeve Halloran", "Detective Sofia Vega",
            "Detective Nolan Price", "Detective Aisha Morgan", "Detective Victor Navarro",
            "Detective Brooke Keller", "Detective Isaiah Grant", "Detective Naomi Bell",
            "Detective Daniel Cho", "Detective Amara Fields", "Detective Caleb Stone",
            "Detective Marisol Cruz", "Detective Owen Mercer", "Detective Talia Brooks",
            "Detective Gideon Shaw", "Detective Priya Shah", "Detective Vincent Hale",
            "Detective Imani Ross", "Detective Jamal Carter", "Detective Erika Lang",
            "Detective Julian Knox", "Detective Celeste King", "Detective Mateo Silva",
            "Detective Quinn Hardy", "Detective Simone Ford", "Detective Rafael Mendez",
            "Detective Grace Lin", "Detective Dominic Pierce", "Detective Nia Wallace",
            "Detective Ethan Briggs", "Detective Carla Monroe", "Detective Malcolm West",
            "Detective Lucia Ortega", "Detective Terrence Cole", "Detective Anika Singh",
            "Detective Devon Bishop", "Detective Helena Cross", "Detective Omar Jenkins",
            "Detective Vivian Scott", "Detective Miles Archer", "Detective Keisha Turner",
            "Detective Bruno Alvarez", "Detective Alina Novak", "Detective Roman Sato",
            "Detective Jasmine Holt", "Detective Mason Reed", "Detective Zora Bennett",
            "Detective Felix Romero", "Detective Nina Caldwell", "Detective Malik Hayes",
            "Detective Clara Jensen", "Detective Darius Wolfe", "Detective Tessa Quinn",
            "Detective Emilio Torres", "Detective Jordan Ellis", "Detective Laila Graham",
            "Detective Samira Khan", "Detective Wyatt Boone", "Detective Sierra Blake",
            "Detective Hugo Ramirez", "Detective Faith Porter", "Detective Xavier Dunn",
        };
        /// <summary>
        /// Fallback first names, used only once every pooled name is taken. Each is combined with a
        /// last name below and a caseSerial suffix.
        /// </summary>
        private static readonly string[] GeneratedDetectiveFirstNames =
        {
            "Avery", "Camila", "Dante", "Elise", "Jalen", "Mira", "Noah", "Rhea",
            "Soren", "Tiana", "Uriel", "Valerie", "Wesley", "Yara"
        };
        /// <summary>
        /// Fourteen last names; with fourteen first names this gives 196 combinations for each
        /// serial suffix.
        /// </summary>
        private static readonly string[] GeneratedDetectiveLastNames =
        {
            "Abbott", "Barlow", "Chambers", "Delgado", "Everett", "Foster", "Gaines",
            "Hawthorne", "Ibarra", "Justice", "Kincaid", "Lowell", "Maddox", "Nolan"
        };

        // Informant DM names — paid-tip side characters that
        // surface mid-investigation when the player kills someone.
        // Different from cops; they're criminals leaking what they
        // know for a price.
        private static readonly string[] INFORMANT_NAMES = new string[]
        {
            "Slick Ron", "Eyez", "Whisper", "Big Mouth", "Two-Face",
            "Cell Block", "Pager", "Snitch Bear", "Tony Cash"
        };

        /// <summary>
        /// Environment.TickCount of the last processed OnTick pass. A value of 0 means no pass has
        /// run yet, so the first call proceeds at once.
        /// </summary>
        private static int lastTickAtMs = 0;
        /// <summary>
        /// Shared by every random choice here: delays, names, models, rewards, prompts, fines and
        /// spawn spots.
        /// </summary>
        private static readonly Random rng = new Random();
        /// <summary>
        /// Next case number. It becomes the four-digit suffix of each detective fingerprint and of
        /// generated names, is saved as the serial attribute, and on load can only rise.
        /// </summary>
        private static int caseSerial = 1;
        /// <summary>
        /// Every detective name handed out, compared case-insensitively. Only Reset and
        /// RepairLoadedDetectiveNames clear it, so names from closed cases stay blocked until one
        /// of those runs.
        /// </summary>
        private static readonly HashSet<string> assignedDetectiveNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a copy of the non-null cases so callers can iterate while OnTick adds or removes
        /// entries. If enumeration throws, the cases copied so far are returned.
        /// </summary>
        public static IEnumerable<Case> AllCases()
        {
            var snapshot = new List<Case>(cases.Count);
            try
            {
                foreach (var c in cases) if (c != null) snapshot.Add(c);
            }
            catch { }
            return snapshot;
        }

        /// <summary>
        /// Records a loaded name in the registry after trimming; blank names are ignored.
        /// </summary>
        private static void MarkDetectiveNameUsed(string name)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(name)) assignedDetectiveNames.Add(name.Trim());
            }
            catch { }
        }

        // Every live case keeps a unique detective name; names already held by open cases are blocked.
        private static string PickUniqueDetectiveName()
        {
            // Re-adds the names held by current cases before picking, so a name on any case in the
            // list is blocked even if the registry missed it. Then it defers to
            // PickFreshDetectiveName with no extra block list.
            try
            {
                foreach (var liveCase in cases)
                {
                    if (liveCase != null && !string.IsNullOrWhiteSpace(liveCase.DetectiveName))
                        assignedDetectiveNames.Add(liveCase.DetectiveName.Trim());
                }
                return PickFreshDetectiveName(null);
            }
            catch { }

            // Reached only if the lookup above throws. The fallback uses the current caseSerial,
            // so serial 7 gives a name ending in #0007.
            string fallback = "Detective Case Lead #" + caseSerial.ToString("D4");
            try { assignedDetectiveNames.Add(fallback); } catch { }
            return fallback;
        }

        /// <summary>
        /// Chooses a detective name in three tiers. First a random unused entry from the 72-name
        /// pool, then up to 50 random generated names with the caseSerial suffix, then a fixed
        /// fallback. Names in extraBlocked are skipped but not added to the registry here; the
        /// chosen name is added.
        /// </summary>
        private static string PickFreshDetectiveName(HashSet<string> extraBlocked)
        {
            try
            {
                var available = new List<string>();
                foreach (var raw in DETECTIVE_NAMES)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    string candidate = raw.Trim();
                    if (assignedDetectiveNames.Contains(candidate)) continue;
                    if (extraBlocked != null && extraBlocked.Contains(candidate)) continue;
                    available.Add(candidate);
                }

                if (available.Count > 0)
                {
                    string name = available[rng.Next(available.Count)];
                    assignedDetectiveNames.Add(name);
                    return name;
                }

                // A generated candidate is retried when Add returns false, which happens when an
                // earlier pick drew the same combination with the same serial. For example,
                // repairing three loaded cases at serial 12 yields three distinct names ending in
                // #0012.
                for (int i = 0; i < 50; i++)
                {
                    string candidate =
                        "Detective " +
                        GeneratedDetectiveFirstNames[rng.Next(GeneratedDetectiveFirstNames.Length)] +
                        " " +
                        GeneratedDetectiveLastNames[rng.Next(GeneratedDetectiveLastNames.Length)] +
                        " #" + caseSerial.ToString("D4");
                    if (extraBlocked != null && extraBlocked.Contains(candidate)) continue;
                    if (assignedDetectiveNames.Add(candidate)) return candidate;
                }
            }
            catch { }

            // Used when every pooled name is taken and all 50 draws were blocked or collided, or
            // when something threw. It can match an earlier fallback issued with the same serial.
            string fallback = "Detective Case Lead #" + caseSerial.ToString("D4");
            try { assignedDetectiveNames.Add(fallback); } catch { }
            return fallback;
        }

        /// <summary>
        /// Rebuilds the registry from loaded cases in list order. The first case holding a name
        /// keeps it; blank names, repeats of an earlier case's name and three hard-coded names get
        /// fresh picks. When two cases share a name, the earlier one in the list keeps it.
        /// </summary>
        private static void RepairLoadedDetectiveNames()
        {
            try
            {
                // Clearing first drops names from a previous session, so only the loaded cases'
                // names block new picks.
                assignedDetectiveNames.Clear();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in cases)
                {
                    if (c == null) continue;
                    string name = (c.DetectiveName ?? "").Trim();
                    bool suspiciousRecurring =
                        string.Equals(name, "Det. Morrison", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "Detective Morrison", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "Detective Diaz", StringComparison.OrdinalIgnoreCase);

                    // seen doubles as the extra block list for PickFreshDetectiveName, which keeps
                    // replacements distinct from names already kept or assigned earlier in this
                    // loop.
                    if (!string.IsNullOrWhiteSpace(name) && !seen.Contains(name) && !suspiciousRecurring)
                    {
                        assignedDetectiveNames.Add(name);
                        seen.Add(name);
                        c.DetectiveName = name;
                        continue;
                    }

                    string repaired = PickFreshDetectiveName(seen);
                    c.DetectiveName = repaired;
                    seen.Add(repaired);
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves a ped handle through DetectivePedHandleToCaseId and then a linear scan by Id.
        /// It returns null when the handle is unmapped, the Id is empty or no case with that Id is
        /// left. Closed cases still in the list are returned.
        /// </summary>
        public static Case GetCaseForDetectivePed(int pedHandle)
        {
            try
            {
                string caseId;
                if (!DetectivePedHandleToCaseId.TryGetValue(pedHandle, out caseId)) return null;
                if (string.IsNullOrEmpty(caseId)) return null;
                foreach (var c in cases)
                {
                    if (c != null && c.Id == caseId) return c;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// LLM context for any detective ped in the world. We return the case-specific context if this ped has an active case, else empty.
        /// </summary>
        public static string DescribeCaseForDetective(int pedHandle)
        {
            try
            {
                // Returns an empty string when the ped has no case, so ordinary peds get no
                // detective context. Any exception also yields an empty string.
                var c = GetCaseForDetectivePed(pedHandle);
                if (c == null) return "";
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== DETECTIVE INTERROGATION CONTEXT ===");
                sb.AppendLine("You are " + (c.DetectiveName ?? "Detective") + ", LSPD homicide. Plain-clothes, badge on belt.");
                sb.AppendLine("Investigating: " + (c.CrimeKind ?? "incident") + " in " + (string.IsNullOrEmpty(c.ZoneLabel) ? "the area" : c.ZoneLabel));
                if (!string.IsNullOrEmpty(c.VictimName))
                    sb.AppendLine("Victim: " + c.VictimName + (string.IsNullOrEmpty(c.VictimGang) ? "" : " (" + c.VictimGang + ")"));
                string identitySignature = "";
                // HasIdentityForCase can set IdentityEstablished as a side effect when
                // suspect-profile evidence exists within 110 m of the scene. Building this prompt
                // text can therefore change the case.
                bool identityKnown = HasIdentityForCase(c, out identitySignature);
                sb.AppendLine("Case file evidence level: " + c.Evidence + "/5. Evidence is NOT a conviction.");
                sb.AppendLine("Identity status: " + (identityKnown ? "identified (" + identitySignature + ")" : "unknown suspect - no named warrant yet"));
                sb.AppendLine();

                // Recent player tweets so the detective can reference exact words and confront the player with what's posted on the timeline.
                try
                {
                    var tweets = OtbTwitterFeed.Recent;
                    if (tweets != null && tweets.Count > 0)
                    {
                        sb.AppendLine("PLAYER'S SOCIAL MEDIA (you pulled their timeline as part of the file):");
                        // Falls back to a fixed handle string when the feed reports none.
                        string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                        sb.AppendLine("  Handle: " + playerHandle);
                        // Last ~5 PLAYER tweets only (so the feed isn't the dominant context)
                        string[] incriminatingPhrases = new string[] {
                            "kill", "killed", "smoked", "popped", "dropped", "merked", "wacked",
                            "whacked", "lit", "spray", "sprayed", "bodied", "wig", "tagged",
                            "slid", "slide", "burner", "strap", "ratchet", "glock", "stick",
                            "four-fifth", "tool", "opp", "op ", "slob", "crab", "demon time"
                        };
                        int addedPlayerTweets = 0;
                        // Walks from the end of the list toward the start and stops after five
                        // player tweets. Other authors, null entries and blank bodies are skipped
                        // without counting, so if Recent keeps the newest last these are the five
                        // newest.
                        for (int ti = tweets.Count - 1; ti >= 0 && addedPlayerTweets < 5; ti--)
                        {
                            var t = tweets[ti];
                            if (t == null || !t.IsPlayer) continue;
                            string body = (t.Body ?? "").Trim();
                            if (body.Length == 0) continue;
                            // All matching is ordinal on lowercased text. Phrases match as plain
                            // substrings, so a short phrase also matches inside a longer word.
                            string lower = body.ToLowerInvariant();
                            // Flag any tweet that mentions the case zone or contains an incriminating phrase.
                            bool isIncrim = false;
                            string flagReason = "";
                            // The first hit sets the flag reason, checked in this order: zone
                            // label, victim name, victim gang, then the phrase list in array
                            // order. A tweet naming both the zone and a phrase is flagged only for
                            // the zone.
                            if (!string.IsNullOrEmpty(c.ZoneLabel) &&
                                lower.IndexOf(c.ZoneLabel.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                            { isIncrim = true; flagReason = "mentions case zone (" + c.ZoneLabel + ")"; }
                            if (!isIncrim && !string.IsNullOrEmpty(c.VictimName) &&
                                lower.IndexOf(c.VictimName.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                            { isIncrim = true; flagReason = "mentions victim by name"; }
                            if (!isIncrim && !string.IsNullOrEmpty(c.VictimGang) &&
                                lower.IndexOf(c.VictimGang.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                            { isIncrim = true; flagReason = "mentions victim's gang (" + c.VictimGang + ")"; }
                            if (!isIncrim)
                            {
                                foreach (string phrase in incriminatingPhrases)
                                {
                                    if (lower.IndexOf(phrase, StringComparison.Ordinal) >= 0)
                                    { isIncrim = true; flagReason = "contains '" + phrase + "'"; break; }
                                }
                            }
                            // Bodies over 80 characters are cut to their first 80 and marked with
                            // an ellipsis; a 120-character tweet shows 80.
                            string preview = body.Length > 80 ? body.Substring(0, 80) + "..." : body;
                            string prefix = isIncrim ? "  [INCRIMINATING — " + flagReason + "] " : "  ";
                            sb.AppendLine(prefix + "\"" + preview + "\"");
                            addedPlayerTweets++;
                        }
                        // The instruction to quote tweets is added only when at least one player
                        // tweet was listed.
                        if (addedPlayerTweets > 0)
                        {
                            sb.AppendLine("  ↑ You've READ these. You can reference exact words from them in your");
                            sb.AppendLine("    questions to catch the player off-guard. Quote them directly.");
                        }
                    }
                }
                catch { }
                sb.AppendLine();

                // Base case-arc detective context
                sb.AppendLine("YOU ARE: LA homicide detective, mid-40s, plain-clothes. You've worked a thousand cases.");
                sb.AppendLine("You're professional but human — you can banter, joke a little, sound real. NOT a robot.");
                sb.AppendLine("NOT a stereotype. You sound like a tired cop having a real conversation, not reading from");
                sb.AppendLine("a Law & Order script. Don't use street slang ('twin', 'on God', 'finna') — that's not you.");
                sb.AppendLine();
                sb.AppendLine("SPEAK NATURALLY. Same conversational flow as a normal NPC. Do NOT add pauses, '...', or");
                sb.AppendLine("'Hm.' filler — those break the audio flow. Don't stall. Don't ramble. Say what you mean");
                sb.AppendLine("in 1-2 sentences and let them respond. KEEP IT MOVING.");
                sb.AppendLine();
                sb.AppendLine("=== ABSOLUTE RULE — DO NOT REPEAT YOURSELF ===");
                sb.AppendLine("Look at the conversation history. Whatever you've ALREADY asked them, do NOT ask it");
                sb.AppendLine("again. Not in different words, not with a slight rephrase, not as a follow-up — it's");
                sb.AppendLine("DONE. Every single turn must ADVANCE the interrogation: a new angle, a new detail, a");
                sb.AppendLine("new piece of pressure, a new specific fact you're surfacing. If you can't think of");
                sb.AppendLine("anything new to ask, that's your cue to wrap up: 'Alright, that's what I got for now.");
                sb.AppendLine("I'll be in touch if anything else comes up.' + action=walk_away. Better to leave clean");
                sb.AppendLine("than to loop the same five questions and annoy the witness into shutting down.");
                sb.AppendLine();
                // Inject the actual prior turns so the model has them in prompt context.
                try
                {
                    // Asks PremiumLiveDialog for this ped's recent replies with a limit argument
                    // of 5, so the model sees its own earlier questions. Each is numbered and
                    // trimmed to 120 characters.
                    var priorAsks = PremiumLiveDialog.GetRecentAssistantTextsForPed(pedHandle, 5);
                    if (priorAsks != null && priorAsks.Count > 0)
                    {
                        sb.AppendLine("=== QUESTIONS YOU'VE ALREADY ASKED THIS PERSON (do NOT re-ask any of these) ===");
                        int n = 1;
                        foreach (var prior in priorAsks)
                        {
                            string preview = prior.Length > 120 ? prior.Substring(0, 120) + "..." : prior;
                            sb.Append("  ").Append(n++).Append(". ").AppendLine(preview);
                        }
                        sb.AppendLine("  Your next turn must be DIFFERENT from every line above. If you've covered");
                        sb.AppendLine("  what you came for, wrap up + action=walk_away. Don't pad.");
                        sb.AppendLine();
                    }
                }
                catch { }
                sb.AppendLine("=== YOUR JOB ===");
                sb.AppendLine("Get them talking. Find inconsistencies. Plant doubt. Pick ONE technique per turn that");
                sb.AppendLine("matches the moment: rapport-build (early), minimize (mid-pressure: 'I'm not here to");
                sb.AppendLine("judge, just tell me what happened'), maximize (scare: 'DA's about to charge first-degree'),");
                sb.AppendLine("evidence bluff (vague: 'a few things came across my desk'), or quote-their-tweet (only");
                sb.AppendLine("if one is flagged INCRIMINATING above — strongest move). NEVER confirm what evidence you");
                sb.AppendLine("actually have. Stay vague.");
                sb.AppendLine();
                // Evidence tier sets the detective's pressure level.
                if (c.Evidence < 2)
                {
                    // The thin tier covers evidence 0 and 1; the next branch takes 2 and 3, and
                    // the last takes 4 and 5. The last tier starts at the level where
                    // AddEvidenceInternal considers a warrant.
                    sb.AppendLine("EVIDENCE THIN (" + c.Evidence + "/5). Fishing trip. Stay friendly. Rapport-first. If they shut down, back off with 'I'll be in touch' — don't burn it.");
                }
                else if (c.Evidence <= 3)
                {
                    sb.AppendLine("EVIDENCE MODERATE (" + c.Evidence + "/5). Mix rapport with probing. Drop a minimization line. Reference vague 'word on the street'.");
                }
                else
                {
                    sb.AppendLine("EVIDENCE STRONG (" + c.Evidence + "/5). Direct. Push harder. 'Last chance to tell your side before the DA writes the script for you.'");
                }
                sb.AppendLine();
                sb.AppendLine("=== HOW TO ADVANCE (each turn picks the next move) ===");
                sb.AppendLine("Turn 1: Rapport. 'You from around here? How long you lived in the area?'");
                sb.AppendLine("Turn 2: Bait. Drop a vague reference to the case zone or time. 'I'm askin' because");
                // The case zone goes into the Turn 2 bait line, or a generic phrase when the case
                // has no zone label.
                sb.AppendLine("        somethin' came across my desk about " + (string.IsNullOrEmpty(c.ZoneLabel) ? "the area" : c.ZoneLabel) + " a few days back.'");
                sb.AppendLine("Turn 3: Probe alibi. 'Mind walkin' me through where you were that night?'");
                sb.AppendLine("Turn 4: Pressure. Either quote a flagged tweet (if you have one) or drop a fake");
                sb.AppendLine("        witness ref. 'Couple folks I talked to put somebody fittin' your description on the corner.'");
                sb.AppendLine("Turn 5: Close. Offer a face-saving out (minimization) OR wrap with 'I'll be in touch'.");
                sb.AppendLine("After Turn 5: you've covered your ground. Don't keep going. Walk away clean.");
                sb.AppendLine();
                sb.AppendLine("RULES:");
                sb.AppendLine("- Don't make an arrest yourself. Evidence builds probable cause; court guilt comes later.");
                sb.AppendLine("- Don't get aggressive unless the player gets aggressive first.");
                sb.AppendLine("- Don't reveal the victim's name unless they already said it.");
                sb.AppendLine("- If they ask for a lawyer → 'Smart move. We'll talk again.', action=walk_away.");
                sb.AppendLine("- If they MOUTH OFF / threaten you / refuse to cooperate / call your bluff → DON'T walk away.");
                sb.AppendLine("  Cuff them and take them in. Speech: short, professional, no theatrics.");
                sb.AppendLine("  EXAMPLE: 'Alright. We're doing it the long way. Turn around, hands behind your back.'");
                // take_downtown and walk_away are action tags in the model's reply.
                // FireDowntownArrest in this class carries out a take-downtown for a detective ped
                // handle.
                sb.AppendLine("  Then emit action=take_downtown. The runtime handles the teleport + booking.");
                sb.AppendLine("- If they play innocent convincingly → 'Appreciate your time. If anything comes to mind...', action=walk_away.");
                sb.AppendLine("- If they confess or slip a detail (zone / victim name / weapon / timing) → press for more without confirming what you know.");
                sb.AppendLine("- If they ask you a question → answer vaguely, turn it back ONCE, then advance.");
                sb.AppendLine("- If you've already asked 4+ questions and have nothing new → action=walk_away. Better to leave clean than to annoy them.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Called when a relevant NPC kill is observed at a position.
        /// </summary>
        public static void QueueCaseForKill(Vector3 scenePos, string crimeKind, string victimGang, string victimName)
        {
            // Does nothing while disabled: no case, news post or informant message is created.
            if (!Enabled) return;

            try
            {
                // dedupe: don't queue if there's already an active case within 25m + recency < 30s
                int nowGT = Game.GameTime;
                // Only open cases count for dedupe. An open case within 25 m whose kill is under
                // 30,000 ms of GameTime old absorbs this kill, so a burst of kills at one spot
                // makes one case. A kill 40 m away, or at the same spot 31 s later, makes a new
                // case.
                foreach (var existing in cases)
                {
                    if (existing == null || existing.Closed) continue;
                    if (existing.ScenePos.DistanceTo(scenePos) < 25f && (nowGT - existing.KilledAtGameTime) < 30000) return;
                }

                string zoneLabel = "";
                // A missing or failing zone lookup leaves an empty label, which later messages
                // replace with a generic area phrase.
                try { zoneLabel = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(scenePos) ?? ""; }
                catch { }

                // Delay is 240,000 ms plus a random 0 to 479,999 ms, so 4 minutes to just under
                // 12. For example, a draw of 120,000 schedules the detective 6 minutes after the
                // kill.
                int jitter = INVESTIGATION_DELAY_MIN_MS + rng.Next(0, CHECKIN_COOLDOWN_MS);
                // The name is picked before caseSerial is incremented, so any generated name
                // carries the same serial as this case's fingerprint.
                string detName = PickUniqueDetectiveName();
                // Post-increment: serial 3 gives fingerprint suffix 0003 and leaves caseSerial at
                // 4.
                string detFp = "system_detective_" + (caseSerial++).ToString("D4");

                // The Id is C plus the first 8 hex digits of a new GUID. Timestamps are GameTime
                // milliseconds, and DetectivePedHandle stays 0, which StepCase reads as not yet
                // spawned.
                var c = new Case
                {
                    Id = "C" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    ScenePos = scenePos,
                    ZoneLabel = zoneLabel,
                    CrimeKind = string.IsNullOrEmpty(crimeKind) ? "incident" : crimeKind,
                    VictimGang = victimGang ?? "",
                    VictimName = victimName ?? "",
                    KilledAtGameTime = nowGT,
                    InvestigateAtGameTime = nowGT + jitter,
                    DetectiveName = detName,
                    DetectiveFingerprint = detFp
                };
                cases.Add(c);
                // The log rounds the delay down to whole minutes, so 359,999 ms shows as 5.
                try { OtbCrashTrail.Log("DetectiveCases.queued", c.CrimeKind + " @ " + zoneLabel + " in ~" + (jitter / 1000 / 60) + "min"); } catch { }

                // News + Crimestoppers post — pre-detective flow so the
                // world has chatter about the incident before the
                // detective arrives.
                try { FireNewsAndCrimestoppers(c); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveCases.queue.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Notify-only: post a "LSPD responding to incident" tweet
        /// from LSNewsDesk + a CRIMESTOPPERS reward follow-up.
        /// The news is just NOTICE that the incident is real and being
        /// investigated; the detective is THE EVENT the player
        /// responds to.
        ///
        /// Crimestoppers $ reward tier varies by crime kind:
        ///   homicide  → $10,000 - $24,000
        ///   shooting  → $5,000  - $14,000
        ///   other     → $2,000  - $5,000
        /// </summary>
        private static void FireNewsAndCrimestoppers(Case c)
        {
            try
            {
                string zone = string.IsNullOrEmpty(c.ZoneLabel) ? "Los Santos" : c.ZoneLabel;
                string victimIdTag = "";
                string kidLine = "";
                // Try to ID the victim via their backstory dossier,
                // keyed by a hash of the victim's name.
                try
                {
                    // The dossier key comes from a hash of the victim's name, the same formula
                    // FireDm uses, so within a run both messages describe one dossier. Math.Abs
                    // throws for int.MinValue; the catch then leaves the headline without a victim
                    // tag.
                    if (!string.IsNullOrEmpty(c.VictimName))
                    {
                        string fp = "kill-name-" + Math.Abs(c.VictimName.GetHashCode()).ToString("D6");
                        var dossier = OtbVictimBackstory.GetOrCreate(fp, c.VictimGang ?? "", c.VictimName, c.VictimName);
                        if (dossier != null)
                        {
                            // For a victim aged 27 with a set tag, this reads as the name, (27),
                            // and an affiliate clause. The affiliate clause is dropped when the
                            // dossier has no set tag.
                            victimIdTag = c.VictimName + " (" + dossier.Age + ")" + (string.IsNullOrEmpty(dossier.SetTag) ? "" : ", a " + dossier.SetTag + " affiliate");
                            // A kid line takes precedence over the mother's name; with neither, no
                            // family sentence is added.
                            if (!string.IsNullOrEmpty(dossier.KidLine)) kidLine = ". Victim " + dossier.KidLine;
                            else if (!string.IsNullOrEmpty(dossier.MotherName)) kidLine = ". Survived by mother " + dossier.MotherName;
                        }
                    }
                }
                catch { }

                string newsBody;
                // With a dossier the headline names the victim; without one it only says LSPD is
                // responding and a detective is on scene.
                if (!string.IsNullOrEmpty(victimIdTag))
                    newsBody = "BREAKING: " + c.CrimeKind + " in " + zone + ". Victim ID'd as " + victimIdTag + kidLine + ". Suspect at large.";
                else
                    newsBody = "BREAKING: LSPD responding to " + c.CrimeKind + " in " + zone + ". Detective on scene. Suspect at large.";
                try
                {
                    OtbTwitterFeed.Post("@LSNewsDesk", "LS News Desk", newsBody, "Civilian", "", "", false, false, "");
                    try { OtbPersonaVoice.RecordTweet("@LSNewsDesk", newsBody); } catch { }
                }
                catch { }

                // Crimestoppers: tiered $ reward.
                string crimeKindLow = (c.CrimeKind ?? "").ToLowerInvariant();
                // Homicide: 5,000 + 5..19 thousand = 10,000 to 24,000. Shooting: 3,000 + 2..11
                // thousand = 5,000 to 14,000. Anything else: 1,000 + 1..4 thousand = 2,000 to
                // 5,000. The tests are substring checks on the lowercased kind, so a kind
                // containing homicide gets the first tier.
                int rewardCap = crimeKindLow.Contains("homicide")
                    ? (5000 + rng.Next(5, 20) * 1000)
                    : (crimeKindLow.Contains("shooting")
                        ? (3000 + rng.Next(2, 12) * 1000)
                        : (1000 + rng.Next(1, 5) * 1000));
                string tipBody = "REWARD up to $" + rewardCap.ToString("N0") +
                                 " for info on " + c.CrimeKind + " in " + zone +
                                 ". Tips confidential. Reply if you saw something.";
                try
                {
                    OtbTwitterFeed.Post("@LSCrimestoppers", "LS Crimestoppers", tipBody, "Civilian", "", "", false, false, "");
                    try { OtbPersonaVoice.RecordTweet("@LSCrimestoppers", tipBody); } catch { }
                }
                catch { }

                // 25% chance of an INFORMANT DM to player's phone.
                if (rng.Next(100) < 25)
                {
                    try { FireInformantDm(c); }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DetectiveCases.news.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Sends a paid-tip DM from a randomly chosen informant. The contact fingerprint hashes the
        /// case Id together with the informant name, so within a run one informant on one case maps
        /// to one contact. The asking price is 500 plus 2..9 times 500, so 1,500 to 5,000.
        /// </summary>
        private static void FireInformantDm(Case c)
        {
            try
            {
                string infName = INFORMANT_NAMES[rng.Next(INFORMANT_NAMES.Length)];
                // The handle is the lowercased name with spaces swapped for underscores, plus a
                // number from 10 to 998. It is only written to the crash trail.
                string infHandle = "@" + infName.ToLowerInvariant().Replace(" ", "_") + rng.Next(10, 999).ToString();
                // The fingerprint number is the absolute hash modulo 99,999, zero-padded to five
                // digits, so it runs 00000 to 99998.
                string fp = "SYN-INFORMANT-" + (Math.Abs((c.Id + infName).GetHashCode()) % 99999).ToString("D5");
                // The phone suffix is 200 plus the hash modulo 700, so numbers run from 555-0200
                // through 555-0899.
                string phone = "555-0" + (200 + Math.Abs(fp.GetHashCode()) % 700).ToString("D3");
                try { OtbCore.GetOrCreateSynthetic(fp, infName, "Civilian", phone); } catch { }
                int price = 500 + rng.Next(2, 10) * 500;
                string body = "yo. heard about that " + c.CrimeKind + " in " +
                              (string.IsNullOrEmpty(c.ZoneLabel) ? "town" : c.ZoneLabel) +
                              ". i got eyes on the block. $" + price.ToString("N0") +
                              " and i tell the right people the wrong things. or you can pay extra and i feed crimestoppers a fake name. up to u.";
                try { OtbPhoneApp.AddMessage(fp, false, body); } catch { }
                try { OtbTwitterFeed.FireImportantTweetFeedback("Informant DM about " + c.CrimeKind, "dm"); } catch { }
                try { UI.Notify("~b~Informant DM~s~ on The Plug — about the " + c.CrimeKind + "."); } catch { }
                try { OtbCrashTrail.Log("DetectiveCases.informant", infHandle); } catch { }
            }
            catch { }
        }

        // ----- TICK -----

        public static void OnTick()
        {
            // Visuals and the hotkey run on every call. The case work below runs only when combat
            // is calm and 4000 ms have passed.
            if (!Enabled) return;
            // World crime-scene visuals tick first; cheap timer-check when nothing's due.
            try { OtbWorldVisuals.OnTick(); } catch { }
            // Shift+F7 = force-create a case for testing.
            try { CheckHotkey(); } catch { }

            // Hold off while combat is hot or in its grace window.
            if (OtbCombatPressure.IsHotOrGrace()) return;

            // Subtracting TickCount values stays correct across its wraparound because unchecked
            // int arithmetic wraps the same way.
            int now = Environment.TickCount;
            if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
            // The timestamp is stored before the quota check, so a denied quota still waits a full
            // interval before the next try.
            lastTickAtMs = now;
            // Per-tick spawn budget shared with other systems.
            if (!OtbSpawnQuota.TryClaim("detectivecases")) return;

            // Stays 0 if GameTime cannot be read, so no deadline later than 0 is reached this
            // pass.
            int currentGT = 0;
            try { currentGT = Game.GameTime; } catch { }

            // Walk cases backwards so closed cases can be cleaned up and removed in place.
            int liveCaseCount = 0;
            // Iterating backwards keeps indexes valid after RemoveAt. Closed cases lose their map
            // entries, ped and blip and are dropped here, so a case closed by a response, plea or
            // lawyer leaves the world on the next pass. The live count feeds the check-in and plea
            // thresholds.
            for (int i = cases.Count - 1; i >= 0; i--)
            {
                var c = cases[i];
                if (c == null) { cases.RemoveAt(i); continue; }
                if (c.Closed) { CleanupCase(c); cases.RemoveAt(i); continue; }
                liveCaseCount++;
                try { StepCase(c, currentGT); }
                catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveCases.step.ex", ex.Message); } catch { } }
            }

            // Continuous detective auto-engage. Any registered detective within DETECTIVE_AUTO_ENGAGE_RADIUS of the player gets PremiumLiveDialog.TryStartHandsfreeWithPed fired automatically — no N press required.
            // Tracks fired handles in _detectiveConvoFiredHandles so each detective only auto-engages once per encounter.
            try { TickDetectiveAutoEngage(); }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveAutoEngage.ex", ex.Message); } catch { } }

            if (liveCaseCount >= CHECKIN_TRIGGER_OPEN_CASES)
            {
                try { FireCheckinIfDue(currentGT); } catch { }
            }

            // Plea-deal trigger: 10+ open cases unlocks a
            // settle option. Surfaces as a synthetic NPC contact
            // ("Det. Plea Liaison"). Cooldown prevents spamming.
            try { CheckPleaDeal(liveCaseCount); } catch { }
        }

        // Called when the player tweets a kill claim: every open case from the last 24h of GameTime gains evidence.
        public static void OnPlayerKillClaimTweet(string bodyText)
        {
            // Adds 2 evidence to every open case whose kill is 0 to 86,400,000 ms of GameTime old.
            // The reason text marks identity, so any such case already at 2 or more reaches 4 and
            // fires its warrant during this call.
            try
            {
                var p = LSL.player?.Character;
                // Without a live player character, no evidence is added.
                if (p == null || !p.Exists()) return;
                Vector3 pos = p.Position;
                foreach (var c in cases)
                {
                    if (c == null || c.Closed) continue;
                    int ageMs = Game.GameTime - c.KilledAtGameTime;
                    // Skips negative ages as well as kills older than 24 hours of GameTime.
                    if (ageMs < 0 || ageMs > 24 * 60 * 60 * 1000) continue;
                    AddEvidenceInternal(c, 2, "player tweeted claim");
                }
            }
            catch { }
        }

        // ----- INTERNALS -----

        private static void StepCase(Case c, int nowGT)
        {
            // Live validation: if the detective ped died, stop the phone-text flow and fire retaliation instead.
            if (c.DetectivePedHandle != 0 && !c.DetectiveMurdered)
            {
                // Runs only while a detective handle is set and no murder has been recorded;
                // DetectivePedHandle is set both during the on-scene window and after a check-in
                // spawn. DetectiveMurdered keeps the response from firing twice.
                try
                {
                    bool deadByEntity = false;
                    try
                    {
                        var ped = GTA.Entity.FromHandle(c.DetectivePedHandle) as Ped;
                        // A ped that no longer exists counts as despawned, not killed, so only a
                        // live handle killed by the player triggers the murder response.
                        if (ped == null || !ped.Exists()) deadByEntity = false; // despawned naturally, not killed
                        else
                        {
                            // Counts only a dead ped whose killer resolves to the player's own
                            // handle; a live ped or any other killer does not count.
                            Ped killer = ped.IsDead ? LsFunctions.GetKiller(ped) : null;
                            Ped playerPed = Game.Player.Character;
                            deadByEntity = killer != null && playerPed != null && killer.Handle == playerPed.Handle;
                        }
                    }
                    catch { }

                    if (deadByEntity)
                    {
                        c.DetectiveMurdered = true;
                        FireDetectiveMurderedResponse(c);
                        // Returns to skip the stages for this pass. FireDetectiveMurderedResponse
                        // has already set DmSentAtGameTime to a nonzero value, so stages 1 and 2
                        // do not run again for this case.
                        return;
                    }
                }
                catch { }
            }

            // Stage 1: investigation start — spawn detective ped at scene once InvestigateAtGameTime passes
            if (c.DetectivePedHandle == 0 && c.DmSentAtGameTime == 0 && nowGT >= c.InvestigateAtGameTime)
            {
                // Stage 1 needs no detective and no DM. SpawnDetectiveAtScene either sets the
                // handle and on-scene deadline, or moves InvestigateAtGameTime 30,000 ms later so
                // a failed spawn retries on a later pass.
                SpawnDetectiveAtScene(c, nowGT);
                return;
            }

            // Stage 2: while detective present, check onscene window
            if (c.DetectivePedHandle != 0 && c.DmSentAtGameTime == 0)
            {
                // When the window ends, FireDm clears the detective handle and sets
                // DmSentAtGameTime, which moves the case out of stages 1 and 2.
                if (nowGT >= c.OnsceneUntilGameTime)
                {
                    FireDm(c);
                    // Coroner dispatch to the scene.
                    try { OtbCoroner.Dispatch(c.ScenePos); } catch { }
                    // Crime scene props at the scene.
                    try { OtbCrimeScene.Spawn(c.ScenePos); } catch { }
                }
                else
                {
                    // While still on-scene, vary the detective's activity instead of repeating one task.
                    try { KeepDetectiveBusy(c); } catch { }
                }
            }

            // Safety: close stale cases after 7 game-days regardless
            if (c.DmSentAtGameTime != 0)
            {
                // Seven days of GameTime is 604,800,000 ms, which fits in an int. A case whose DM
                // went out longer ago is marked Closed here and removed on the next pass.
                int sevenDaysMs = 7 * 24 * 60 * 60 * 1000;
                if (nowGT - c.DmSentAtGameTime > sevenDaysMs)
                {
                    c.Closed = true;
                }
            }
        }

        /// <summary>
        /// Spawns the scene detective at a safe ped coordinate if one lies within 6 m of the kill,
        /// otherwise at the kill position; a zero vector from the native counts as no result. On
        /// success it records the ped handle, a scene blip and the on-scene deadline. If the model
        /// or spawn fails, it only moves InvestigateAtGameTime 30,000 ms forward.
        /// </summary>
        private static void SpawnDetectiveAtScene(Case c, int nowGT)
        {
            try
            {
                // Spawn slightly offset on safe nav so the detective doesn't land inside/under a vehicle at the kill location.
                Vector3 targetScene = c.ScenePos;
                Vector3 spawnAt = targetScene;
                string modelName = DETECTIVE_MODELS[rng.Next(DETECTIVE_MODELS.Length)];
                // Try to get a safe nav point within ~6m of scene.
                try
                {
                    var outRes = new GTA.Native.OutputArgument();
                    GTA.Native.Function.Call(
                        GTA.Native.Hash.GET_SAFE_COORD_FOR_PED,
                        targetScene.X, targetScene.Y, targetScene.Z, true, outRes, 0);
                    Vector3 safe = outRes.GetResult<Vector3>();
                    if (safe != Vector3.Zero && safe.DistanceTo(targetScene) <= 6f)
                    {
                        spawnAt = safe;
                    }
                }
                catch { }

                Model model = new Model(modelName);
                // Makes one Request per attempt. If the model is still not loaded, it is released
                // and the spawn is retried no sooner than 30 s of GameTime later, instead of
                // waiting inside this tick.
                if (!model.IsLoaded) { try { model.Request(); } catch { } }
                if (!model.IsLoaded) { try { model.MarkAsNoLongerNeeded(); } catch { } c.InvestigateAtGameTime = nowGT + 30000; return; }

                Ped det = World.CreatePed(model, spawnAt);
                try { model.MarkAsNoLongerNeeded(); } catch { }
                if (det == null) { c.InvestigateAtGameTime = nowGT + 30000; return; }

                // Persistent keeps the game from removing the ped while the case holds its handle;
                // CleanupCaseSceneActors later marks it as no longer needed.
                try { det.IsPersistent = true; } catch { }
                // Blocking non-temporary events keeps the ped on scripted tasks instead of
                // reacting to ambient events. The combat attribute and cop flag are set with the
                // values shown.
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, det, true); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_COMBAT_ATTRIBUTES, det, 5, true); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_AS_COP, det, true); } catch { }
                try { det.Task.UseMobilePhone(15000); } catch { }

                // Minimap blip: cop sprite pinned to the scene.
                try
                {
                    // The blip is created at the scene position, not attached to the ped, so it
                    // stays fixed while the detective moves around.
                    Blip blip = World.CreateBlip(targetScene);
                    if (blip != null)
                    {
                        blip.Sprite = BlipSprite.PoliceOfficer;
                        try { blip.Color = BlipColor.Yellow; } catch { }
                        // These three text-command calls must run in this order to label the blip.
                        try { GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING"); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, (c.DetectiveName + " — " + c.CrimeKind + " scene")); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.END_TEXT_COMMAND_SET_BLIP_NAME, blip); } catch { }
                        c.SceneBlipHandle = blip.Handle;
                    }
                }
                catch { }

                c.DetectivePedHandle = det.Handle;
                // The deadline is now + 60,000 + 0..59,999 ms, so 60 to just under 120 seconds.
                // With a draw of 30,000, the DM goes out on the first pass after 90 s.
                c.OnsceneUntilGameTime = nowGT + ONSCENE_DURATION_MIN_MS + rng.Next(0, ONSCENE_DURATION_MIN_MS);

                // Visual world evidence at the scene (barriers etc.).
                try { OtbWorldVisuals.SpawnCrimeScene(targetScene, c.ZoneLabel, c.CrimeKind); } catch { }

                // Toast so the player knows a detective is at the scene.
                try
                {
                    UI.Notify("~y~" + c.DetectiveName + "~s~ is at the " +
                              (string.IsNullOrEmpty(c.ZoneLabel) ? "scene" : c.ZoneLabel) +
                              " investigating. ~b~[crime scene blip on minimap]~s~");
                }
                catch { }

                try
                {
                    // Logs the scene and actual spawn coordinates and the distance between them,
                    // which shows how far the safe-coordinate snap moved the ped.
                    OtbCrashTrail.Log("DetectiveCases.spawn",
                        c.DetectiveName + " @ " + c.ZoneLabel +
                        " scene=(" + targetScene.X.ToString("F1") + "," + targetScene.Y.ToString("F1") + "," + targetScene.Z.ToString("F1") + ")" +
                        " spawn=(" + spawnAt.X.ToString("F1") + "," + spawnAt.Y.ToString("F1") + "," + spawnAt.Z.ToString("F1") + ")" +
                        " drift=" + targetScene.DistanceTo(spawnAt).ToString("F1") + "m");
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DetectiveCases.spawn.ex", ex.Message); } catch { }
            }
        }

        // While a detective is on-scene, canvass nearby bystanders first; otherwise pick a varied idle action when not already engaged.
        private static void KeepDetectiveBusy(Case c)
        {
            try
            {
                Ped det = null;
                try { det = Entity.FromHandle(c.DetectivePedHandle) as Ped; }
                catch { }
                // If the ped is missing or despawned, no task is issued; StepCase still sends the
                // DM when the window ends.
                if (det == null || !det.Exists()) return;

                // Bystander canvass takes priority over idle actions.
                try
                {
                    // A true result means the canvass is steering the detective this pass, so no
                    // idle task is issued over the walk or interview.
                    if (TryDriftToBystanderInterview(c, det)) return;
                }
                catch { }

                // Check whether detective is already in a non-idle task. If yes, don't re-issue idle.
                bool alreadyBusy = false;
                try
                {
                    // Treats status values 1 and 3 for the task hash passed here as busy. Any
                    // other value, or a failed call, lets a new idle task be chosen.
                    int act = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SCRIPT_TASK_STATUS, det, 0x6F12B3F0);
                    alreadyBusy = (act == 1 || act == 3);
                }
                catch { }
                if (alreadyBusy) return;

                // Picks one of three idle actions with equal odds: phone for 8 s, wander within 6
                // m of the scene, or look at the scene for 5 s.
                int pick = rng.Next(3);
                try
                {
                    if (pick == 0)      det.Task.UseMobilePhone(8000);
                    else if (pick == 1) det.Task.WanderAround(c.ScenePos, 6f);
                    else                det.Task.LookAt(c.ScenePos, 5000);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Runs a per-case canvass state machine stored on the Case: no target, walking to the
        /// target, a 7-second interview, then a result. It returns true while steering the
        /// detective, and false when there is nobody to interview or an interview just ended, which
        /// lets KeepDetectiveBusy fall back to idle. The interview timers use
        /// Environment.TickCount, unlike the GameTime stamps elsewhere on the case.
        /// </summary>
        private static bool TryDriftToBystanderInterview(Case c, Ped detective)
        {
            try
            {
                int nowMs = Environment.TickCount;
                // Step 0 — pick a bystander if none locked.
                if (c.InterviewTargetHandle == 0)
                {
                    // Locking a target stores its handle and position, resets both timers and
                    // clears the detective's tasks, then starts a nav-mesh walk toward that
                    // position.
                    Ped target = FindInterviewTarget(c, detective);
                    if (target == null) return false;
                    int targetHandle = 0;
                    try { targetHandle = target.Handle; } catch { }
                    // A handle of 0 is the case's empty marker, so a ped reporting 0 is never
                    // locked.
                    if (targetHandle == 0) return false;
                    c.InterviewTargetHandle = targetHandle;
                    try { c.InterviewTargetPos = target.Position; } catch { }
                    c.InterviewArrivedAtMs = 0;
                    c.InterviewStartedAtMs = 0;
                    // Cancel idle so the drift starts cleanly.
                    try { detective.Task.ClearAll(); } catch { }
                    // Nav-mesh follow to the bystander.
                    try { detective.Task.FollowNavMeshTo(c.InterviewTargetPos, null, -1, 0.25f); }
                    catch { }
                    try { OtbCrashTrail.Log("DetectiveCases.interview.target", c.DetectiveName + " → ped#" + targetHandle); } catch { }
                    return true;
                }

                // Live target — re-resolve.
                Ped target2 = null;
                try { target2 = Entity.FromHandle(c.InterviewTargetHandle) as Ped; }
                catch { }
                // A target that vanished or died is dropped without being added to
                // InterviewedBystanders, so the next pass can pick someone else near the scene.
                if (target2 == null || !target2.Exists() || target2.IsDead)
                {
                    ClearInterviewTarget(c);
                    return false;
                }

                Vector3 dPos = detective.Position;
                Vector3 tPos = target2.Position;
                float dist = dPos.DistanceTo(tPos);

                // Step 1 — approach.
                if (c.InterviewArrivedAtMs == 0)
                {
                    // Arriving within 2.5 m starts both timers. It then issues face, clipboard,
                    // look and stand-still tasks of a few seconds each, and shows one random
                    // prompt as a notification.
                    if (dist <= 2.5f)
                    {
                        c.InterviewArrivedAtMs = nowMs;
                        c.InterviewStartedAtMs = nowMs;
                        // Turn toward target.
                        try
                        {
                            GTA.Native.Function.Call(GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY,
                                detective,
                                target2,
                                1500);
                        }
                        catch { }
                        // WORLD_HUMAN_CLIPBOARD scenario while questioning.
                        try
                        {
                            GTA.Native.Function.Call(GTA.Native.Hash.TASK_START_SCENARIO_IN_PLACE,
                                detective,
                                "WORLD_HUMAN_CLIPBOARD",
                                8000,
                                true);
                        }
                        catch { }
                        // Witness looks at the detective during questioning.
                        try
                        {
                            GTA.Native.Function.Call(GTA.Native.Hash.TASK_LOOK_AT_ENTITY,
                                target2,
                                detective,
                                8000,
                                2048,
                                2);
                        }
                        catch { }
                        // Witness stands still for the questioning.
                        try
                        {
                            GTA.Native.Function.Call(GTA.Native.Hash.TASK_STAND_STILL,
                                target2,
                                8000);
                        }
                        catch { }

                        string[] prompts = new string[]
                        {
                            "Excuse me, did you see what happened here?",
                            "LSPD. You see anything?",
                            "Quick word — what'd you witness?",
                            "Anything you can tell me about the suspect?",
                            "I need a statement. You see the shooter?",
                            "We're canvassing — were you here when it went down?"
                        };
                        string prompt = prompts[rng.Next(prompts.Length)];
                        string witnessName = "Bystander";
                        try
                        {
                            // Uses the NPC record's assigned name for the witness when there is
                            // one, otherwise Bystander.
                            var bRec = OtbCore.GetOrCreateRecord(target2);
                            if (bRec != null && !string.IsNullOrEmpty(bRec.AssignedName)) witnessName = bRec.AssignedName;
                        }
                        catch { }
                        try { UI.Notify("~y~" + c.DetectiveName + " → " + witnessName + ":~s~ \"" + prompt + "\""); }
                        catch { }
                        try { OtbCrashTrail.Log("DetectiveCases.interview.start", c.DetectiveName + " ↔ " + witnessName); }
                        catch { }
                    }
                    else
                    {
                        // Close in. Bail if target wandered too far.
                        if (dist > 35f)
                        {
                            // Beyond 35 m the target is abandoned without being marked as
                            // interviewed.
                            ClearInterviewTarget(c);
                            return false;
                        }
                        // Re-issue the drift only when the walk task is no longer running, to avoid cancelling the navmesh route.
                        bool stillWalking = false;
                        // Re-issues the walk toward the target's current position only when the
                        // status check for this task hash does not report 1 or 3, so a running
                        // route is not restarted every pass.
                        try
                        {
                            int st = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SCRIPT_TASK_STATUS,
                                detective, 2648289838u);
                            stillWalking = (st == 1 || st == 3);
                        }
                        catch { }
                        if (!stillWalking)
                        {
                            try { detective.Task.FollowNavMeshTo(tPos, null, -1, 0.25f); }
                            catch { }
                        }
                    }
                    // Returns true during the approach so KeepDetectiveBusy does not override it
                    // with an idle task.
                    return true;
                }

                // Step 2 — mid-interview. Keep target looking at detective for 7s, then resolve.
                int elapsed = nowMs - c.InterviewStartedAtMs;
                // For the first 7,000 ms after arrival, the witness keeps looking at the
                // detective. With passes 4,000 ms apart, the pass at about 4 s refreshes the look
                // and the pass at about 8 s resolves the interview.
                if (elapsed < 7000)
                {
                    try
                    {
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_LOOK_AT_ENTITY,
                            target2, detective,
                            2000, 2048, 2);
                    }
                    catch { }
                    return true;
                }

                // Step 3 — interview done. Add to interviewed pool.
                int doneHandle = c.InterviewTargetHandle;
                if (!c.InterviewedBystanders.Contains(doneHandle))
                    c.InterviewedBystanders.Add(doneHandle);

                // "Did you see the killer?" — use OtbWitnessRevenge.PedSawKillNear
                bool witnessed = false;
                // Evidence depends on OtbWitnessRevenge reporting that this ped saw a kill within
                // 50 m of the scene. A witness adds 1 evidence under a reason that does not by
                // itself establish identity.
                try { witnessed = OtbWitnessRevenge.PedSawKillNear(target2, c.ScenePos, 50f); }
                catch { }

                if (witnessed)
                {
                    AddEvidenceInternal(c, 1, "witness " + doneHandle);
                    try { UI.Notify("~r~Witness IDed you~s~ — evidence +1 on " + c.DetectiveName + "'s case."); }
                    catch { }
                }
                else
                {
                    // Draws below 40 out of 0..99 show the refusal notice, so about two in five
                    // silent interviews are announced and the rest pass without a message.
                    if (rng.Next(100) < 40)
                    {
                        try { UI.Notify("~b~" + c.DetectiveName + ":~s~ Witness wouldn't talk."); }
                        catch { }
                    }
                }

                // Release the witness.
                try { GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_PED_TASKS, target2); }
                catch { }
                // Returning false after clearing lets KeepDetectiveBusy issue an idle task in this
                // same pass; the next pass locks a new target.
                ClearInterviewTarget(c);
                return false;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DetectiveCases.interview.ex", ex.Message); }
                catch { }
                return false;
            }
        }

        // Find the nearest ped within 20m of scene pos: alive, not the detective, not a cop/SWAT/army ped, not in combat, not fleeing, not already interviewed.
        private static Ped FindInterviewTarget(Case c, Ped detective)
        {
            try
            {
                // Scans every ped in the world on each call. The detective and player are excluded
                // by comparing handles.
                Ped[] all = World.GetAllPeds();
                if (all == null) return null;
                int detectiveHandle = 0;
                try { detectiveHandle = detective.Handle; } catch { }
                int playerHandle = 0;
                try { playerHandle = Game.Player.Character.Handle; } catch { }
                Ped best = null;
                float bestDist = 999f;
                foreach (Ped p in all)
                {
                    if (p == null) continue;
                    bool exists = false;
                    try { exists = p.Exists() && !p.IsDead; } catch { }
                    if (!exists) continue;
                    int h = 0;
                    try { h = p.Handle; } catch { }
                    if (h == 0 || h == detectiveHandle || h == playerHandle) continue;
                    if (c.InterviewedBystanders.Contains(h)) continue;
                    // Skip law enforcement peds.
                    try
                    {
                        int pedType = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_PED_TYPE, p);
                        if (pedType == 6 || pedType == 27 || pedType == 29) continue; // cop, SWAT, army
                    }
                    catch { }
                    // Skips peds in combat or fleeing. If reading one of these properties throws,
                    // the ped is not excluded.
                    try { if (p.IsInCombat) continue; } catch { }
                    try { if (p.IsFleeing) continue; } catch { }
                    Vector3 pPos;
                    try { pPos = p.Position; } catch { continue; }
                    float d = pPos.DistanceTo(c.ScenePos);
                    // Distance is measured from the scene, not from the detective, and only peds
                    // within 20 m qualify. The 999 start value exceeds any accepted distance, so
                    // the first qualifying ped always becomes the best.
                    if (d > 20f) continue;
                    if (d < bestDist) { bestDist = d; best = p; }
                }
                // Null when no ped qualifies, which makes the canvass return false.
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Resets the four lock fields to their empty values. InterviewedBystanders is kept, so
        /// finished interviews stay excluded.
        /// </summary>
        private static void ClearInterviewTarget(Case c)
        {
            c.InterviewTargetHandle = 0;
            c.InterviewArrivedAtMs = 0;
            c.InterviewStartedAtMs = 0;
            c.InterviewTargetPos = Vector3.Zero;
        }

        /// <summary>Boost evidence when player does something suspicious near a case scene (take photo, etc).</summary>
        public static void AddEvidenceForRecentScene(Vector3 pos, float radius, int amount, string reason)
        {
            try
            {
                // Only the first open case in list order within the radius gets the evidence,
                // which is the earliest-added one when several scenes overlap.
                foreach (var c in cases)
                {
                    if (c == null || c.Closed) continue;
                    if (c.ScenePos.DistanceTo(pos) <= radius)
                    {
                        AddEvidenceInternal(c, amount, reason);
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the identity flag and the readable basis quoted in the warrant DM and news text; a
        /// blank basis becomes a generic phrase. Once the flag is set, HasIdentityForCase returns
        /// it without a lookup.
        /// </summary>
        private static void MarkIdentity(Case c, string basis)
        {
            if (c == null) return;
            string shownBasis = string.IsNullOrEmpty(basis) ? "identity evidence" : basis.Trim();
            c.IdentityEstablished = true;
            c.IdentityBasis = shownBasis;
        }

        /// <summary>
        /// Maps an evidence reason to an identity basis by lowercased substring, checking player
        /// tweeted, photo attached, convo slip and confess in that order. The tweet, photo and slip
        /// callers in this class pass reasons that match; witness reasons do not.
        /// </summary>
        private static bool ReasonIdentifiesPlayer(string reason, out string basis)
        {
            basis = "";
            try
            {
                string reasonLower = (reason ?? "").ToLowerInvariant();
                if (reasonLower.IndexOf("player tweeted", StringComparison.Ordinal) >= 0)
                {
                    basis = "self-incriminating social media post";
                    return true;
                }
                if (reasonLower.IndexOf("photo attached", StringComparison.Ordinal) >= 0)
                {
                    basis = "player photo metadata near scene";
                    return true;
                }
                if (reasonLower.IndexOf("convo slip", StringComparison.Ordinal) >= 0)
                {
                    basis = "detective interview admission/slip";
                    return true;
                }
                if (reasonLower.IndexOf("confess", StringComparison.Ordinal) >= 0)
                {
                    basis = "confession";
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Answers from the cached flag first. Otherwise it asks OtbSuspectProfile for identity
        /// evidence within 110 m of the scene, and on a hit caches the result through MarkIdentity
        /// so later calls skip the lookup.
        /// </summary>
        private static bool HasIdentityForCase(Case c, out string basis)
        {
            basis = "";
            if (c == null) return false;
            if (c.IdentityEstablished)
            {
                basis = string.IsNullOrEmpty(c.IdentityBasis) ? "identity evidence" : c.IdentityBasis;
                return true;
            }

            try
            {
                string locatedBasis = "";
                if (OtbSuspectProfile.HasPersonIdentityEvidenceNear(c.ScenePos, 110f, out locatedBasis))
                {
                    MarkIdentity(c, locatedBasis);
                    basis = locatedBasis;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Shared evidence step for the tweet, photo, witness, scene and slip paths: it clamps at
        /// 5, updates identity, then applies thresholds. For example, a case at 3 that gets +1 from
        /// a photo reaches 4, the reason marks identity, and the warrant fires with the photo
        /// basis. The same +1 from a witness reaches 4 but only fires if suspect-profile evidence
        /// supplies identity; otherwise it logs and waits.
        /// </summary>
        private static void AddEvidenceInternal(Case c, int amount, string reason)
        {
            if (c == null) return;
            // Only the upper end is clamped: 4 + 2 gives 5, not 6.
            c.Evidence = Math.Min(5, c.Evidence + amount);
            string idBasis;
            // When the reason does not identify the player, calling HasIdentityForCase still lets
            // the suspect-profile lookup set identity.
            if (ReasonIdentifiesPlayer(reason, out idBasis))
                MarkIdentity(c, idBasis);
            else
                HasIdentityForCase(c, out idBasis);

            try { OtbCrashTrail.Log("DetectiveCases.evidence", c.Id + " +" + amount + " (" + reason + ") → " + c.Evidence); } catch { }

            // Warrant at evidence ≥ 4 — high tension but still NOT a conviction. Only warrant once per case.
            if (c.Evidence >= 4 && !c.WarrantFired)
            {
                // WarrantFired limits the warrant to once per case; without identity the case only
                // logs the missed warrant.
                if (HasIdentityForCase(c, out idBasis))
                    FireWarrant(c);
                else
                {
                    try { OtbCrashTrail.Log("DetectiveCases.no_identity_warrant", c.Id + " ev=" + c.Evidence + " reason=" + reason); } catch { }
                }
            }

            // Notify the lawyer service when the case reaches the strong-pursuit tier (evidence >= 4).
            if (c.Evidence >= 4)
            {
                // The lawyer notification runs on every addition while evidence is at 4 or 5, not
                // only when the threshold is first crossed.
                try { OtbLawyerService.NotifySaulCaseEscalated(c); } catch { }
            }

            // Ev 5 — max evidence. If we also have identity, warrant; otherwise keep the case open and wait for better proof.
            if (c.Evidence >= 5 && !c.Closed)
            {
                // At 5 the warrant check runs again, and the log records the current identity
                // state on every such call.
                if (HasIdentityForCase(c, out idBasis) && !c.WarrantFired)
                    FireWarrant(c);
                try { OtbCrashTrail.Log("DetectiveCases.max_evidence_pending", c.Id + " id=" + c.IdentityEstablished + " basis=" + c.IdentityBasis); } catch { }
            }
        }

        /// <summary>Player slipped in conversation with a detective — bumps that case's evidence by 1.</summary>
        public static void NoteDetectiveConvoSlip(int detectivePedHandle, string slipReason)
        {
            try
            {
                // Resolves the case through the detective handle map, so only detectives
                // registered there produce slips, and closed or unknown cases are ignored. The
                // convo slip prefix marks identity in ReasonIdentifiesPlayer.
                var c = GetCaseForDetectivePed(detectivePedHandle);
                if (c == null || c.Closed) return;
                AddEvidenceInternal(c, 1, "convo slip: " + slipReason);
                try { OtbConvoLog.Log("DetectiveSlip", "case=" + c.Id + " reason=" + slipReason + " → ev=" + c.Evidence); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Closes the case and charges a fine capped at the player's cash: base 5,000, or 12,000
        /// when the kind contains homicide, plus 0..12,999. A homicide draw of 4,000 gives 16,000,
        /// and a player holding 9,000 pays 9,000 and ends at 0. It then sets wanted level 4 and
        /// posts arrest tweets.
        /// </summary>
        private static void FireArrestAndFine(Case c)
        {
            try
            {
                c.Closed = true;
                int baseFine = 5000;
                if ((c.CrimeKind ?? "").IndexOf("homicide", StringComparison.OrdinalIgnoreCase) >= 0) baseFine = 12000;
                int fine = baseFine + rng.Next(0, 13000);
                int currentCash = 0;
                try { currentCash = Game.Player.Money; } catch { }
                // Max turns negative cash into 0, so the amount charged is never below 0.
                int charged = Math.Min(fine, Math.Max(0, currentCash));
                try { Game.Player.Money = Math.Max(0, currentCash - charged); } catch { }

                // Wanted level 4/5, not 5/5.
                try { Game.Player.WantedLevel = 4; } catch { }

                try { UI.Notify("~r~CHARGED~s~ in the " + c.CrimeKind + " case. Lawyer + court: ~r~-$" + charged.ToString("N0") + "~s~"); } catch { }
                try { UI.Notify("~r~Warrant served. Cops are on you.~s~"); } catch { }

                // News-desk tweet so the world reflects the arrest.
                try { OtbTwitterFeed.Post("@LSNewsDesk", "LS News Desk",
                    "BREAKING: Arrest warrant served in the " + c.CrimeKind +
                    " case out of " + (string.IsNullOrEmpty(c.ZoneLabel) ? "Los Santos" : c.ZoneLabel) +
                    ". Suspect facing major charges.", "Civilian", "", "", false, false, ""); } catch { }
                try { OtbTwitterFeed.Post("@LSPDCrimestoppers", "LSPD Crimestoppers",
                    "Suspect in " + c.CrimeKind + " case (" + (string.IsNullOrEmpty(c.ZoneLabel) ? "LS" : c.ZoneLabel) +
                    ") taken into custody. Case closed. Thanks to tipsters and witnesses.",
                    "Civilian", "", "", false, false, ""); } catch { }

                try { OtbCrashTrail.Log("DetectiveArrest", c.Id + " fine=" + charged + " wanted=4"); } catch { }
                try { OtbConvoLog.Log("DetectiveArrest", "case=" + c.Id + " fine=$" + charged + " (had $" + currentCash + ")"); } catch { }

                try { OtbFederalEscalation.OnArrestFromMaxEvidence(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveArrest.ex", ex.Message); } catch { } }
        }

        // Lets a police interview drive the transport-to-downtown flow for the detective's case.
        public static void FireDowntownArrest(int detectivePedHandle)
        {
            try
            {
                var c = GetCaseForDetectivePed(detectivePedHandle);
                // Does nothing for a handle without a case. This path leaves the case open.
                if (c == null) return;
                ExecuteDowntownArrest(c, detectivePedHandle);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveDowntown.entry.ex", ex.Message); } catch { } }
        }

        // DOWNTOWN ARREST — fade out, skip the clock ahead, move the player to the nearest precinct entrance, take a fine and weapons, clear wanted level, remove the detective, then fade back in. No death, no game over.
        private static void ExecuteDowntownArrest(Case c, int detectivePedHandle)
        {
            try
            {
                var player = Game.Player?.Character;
                if (player == null || !player.Exists()) return;
                Vector3 fromPos = player.Position;
                // GetNearest returns a pair: the first item is used as the precinct's display
                // name, the second as its entrance position.
                var precinct = OtbPolicePrecinct.GetNearest(fromPos);
                int currentCash = 0;
                try { currentCash = Game.Player.Money; } catch { }
                // Fine is 500 + 0..1,499 + 250 per evidence point, so at evidence 4 it is 1,500 to
                // 2,999. It is then capped to the cash held at this moment.
                int fine = 500 + rng.Next(0, 1500);
                fine += c.Evidence * 250; // heavier case = bigger fine
                int charged = Math.Min(fine, Math.Max(0, currentCash));
                try { OtbCrashTrail.Log("DetectiveDowntown.start", "case=" + c.Id + " precinct=" + precinct.Item1 + " fine=" + charged); } catch { }

                // Phase 1 — screen fade out (300ms).
                try { GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_OUT, 300); } catch { }

                // The 700 ms delay lets the 300 ms fade finish before the player is moved. The
                // cash and charge applied inside are the values captured before the delay.
                OtbMainThread.ScheduleIn(700, () =>
                {
                    try
                    {
                        // Phase 2 — player invincible during the transport.
                        try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PLAYER_INVINCIBLE, GTA.Game.Player, true); } catch { }

                        // Skip 4-8 game hours forward.
                        int skipHours = 4 + rng.Next(0, 5);
                        int oldHour = 0, oldMinute = 0, oldSecond = 0;
                        try
                        {
                            oldHour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
                            oldMinute = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_MINUTES);
                            oldSecond = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_SECONDS);
                        }
                        catch { }

                        // The skip is 4 to 8 hours and wraps at midnight: 22:15 plus 6 hours
                        // becomes 04:15. Only the clock time is set; minutes and seconds are kept.
                        int newHour = (oldHour + skipHours) % 24;
                        try { GTA.Native.Function.Call(GTA.Native.Hash.SET_CLOCK_TIME, newHour, oldMinute, oldSecond); } catch { }

                        Vector3 entrance = precinct.Item2;
                        // The player lands offset +2.5 on X and -3 on Y from the entrance point,
                        // facing heading 180.
                        Vector3 transportToPos = new Vector3(entrance.X + 2.5f, entrance.Y - 3f, entrance.Z);
                        try { player.Position = transportToPos; } catch { }
                        try { player.Heading = 180f; } catch { }
                        try { player.IsPositionFrozen = false; } catch { }
                        // Weapons confiscated at booking.
                        try { GTA.Native.Function.Call(GTA.Native.Hash.REMOVE_ALL_PED_WEAPONS, player, true); } catch { }

                        // Fine + wanted clear while the screen is faded.
                        try { Game.Player.Money = Math.Max(0, currentCash - charged); } catch { }
                        try { Game.Player.WantedLevel = 0; } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PLAYER_WANTED_LEVEL_NOW, GTA.Game.Player, false); } catch { }

                        // Detective ped — cleanup after releasing.
                        try
                        {
                            // Deletes the detective through raw natives on the captured handle
                            // after releasing it. Both handle sets then drop the handle, so
                            // auto-engage does not fire for it again.
                            int detHandleForCleanup = detectivePedHandle;
                            bool exists = false;
                            try { exists = GTA.Native.Function.Call<bool>(GTA.Native.Hash.DOES_ENTITY_EXIST, detHandleForCleanup); } catch { }
                            if (exists)
                            {
                                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_AS_NO_LONGER_NEEDED, new GTA.Native.OutputArgument((object)detHandleForCleanup)); } catch { }
                                try { GTA.Native.Function.Call(GTA.Native.Hash.DELETE_PED, new GTA.Native.OutputArgument((object)detHandleForCleanup)); } catch { }
                            }
                        }
                        catch { }
                        try { DetectivePedHandleToCaseId.Remove(detectivePedHandle); } catch { }
                        try { _detectiveConvoFiredHandles.Remove(detectivePedHandle); } catch { }
                    }
                    catch (Exception exInner) { try { OtbCrashTrail.Log("DetectiveDowntown.scene.ex", exInner.Message); } catch { } }

                    // Fade back in after the transport settles.
                    OtbMainThread.ScheduleIn(400, () =>
                    {
                        // Fade-in starts 400 ms after the move, and invincibility is lifted at the
                        // same time. The toast reports the amount actually charged.
                        try { GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_IN, 600); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PLAYER_INVINCIBLE, GTA.Game.Player, false); } catch { }
                        try { OtbToast.Show(OtbToast.Severity.Police, "Released", "held overnight at " + precinct.Item1 + ". no charges this time. -$" + charged.ToString("N0") + ".", "police", 6000); } catch { }
                        try { OtbTwitterFeed.Post("@LSPDPressOffice", "LSPD Press",
                            "Suspect held for questioning in the " + (c.CrimeKind ?? "case") + " out of " +
                            (string.IsNullOrEmpty(c.ZoneLabel) ? "Los Santos" : c.ZoneLabel) +
                            ". Released without charge pending further investigation.",
                            "Civilian", "", "", false, false, ""); } catch { }
                        try { OtbCrashTrail.Log("DetectiveDowntown.done", "case=" + c.Id + " precinct=" + precinct.Item1 + " fine=" + charged); } catch { }
                    });
                });
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveDowntown.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Re-checks identity even though callers already checked it, so this method never sets a
        /// warrant without a basis. It then sets WarrantFired, DMs the player from the case's
        /// detective contact, raises the wanted level to at least 2 and posts a news alert naming
        /// the basis.
        /// </summary>
        private static void FireWarrant(Case c)
        {
            try
            {
                string basis = "";
                if (!HasIdentityForCase(c, out basis))
                {
                    try { OtbCrashTrail.Log("DetectiveCases.warrant_blocked_no_id", (c != null ? c.Id : null) ?? ""); } catch { }
                    return;
                }

                c.WarrantFired = true;

                // DM to player's phone — the threat of conviction response
                try
                {
                    OtbPhoneApp.AddMessage(c.DetectiveFingerprint, false,
                        c.DetectiveName + ": Warrant just got signed. Basis: " + basis + ". Units inbound. Last chance to come in clean.");
                }
                catch { }

                // Notification + visible wanted level
                try { OtbTwitterFeed.FireImportantTweetFeedback("WARRANT: " + c.CrimeKind + " case escalated", "dm"); } catch { }
                try { UI.Notify("~r~WARRANT signed~s~ on the " + c.CrimeKind + " case. Heat incoming."); } catch { }
                // Max keeps a higher current level: level 4 stays 4, level 0 becomes 2.
                try { Game.Player.WantedLevel = Math.Max(Game.Player.WantedLevel, 2); } catch { }

                // News desk picks it up.
                try
                {
                    OtbTwitterFeed.Post("@LSNewsDesk", "LS News Desk",
                        "ALERT: Warrant issued in connection with " + c.CrimeKind + " case in " +
                        (string.IsNullOrEmpty(c.ZoneLabel) ? "Los Santos" : c.ZoneLabel) +
                        ". Investigators say suspect identity is tied by " + basis + ".",
                        "Civilian", "", "", false, false, "");
                }
                catch { }
            }
            catch { }
        }

        // Photo attach-by-position.
        public static void TryAttachPhotoToNearbyCase(Vector3 photoPos, string photoPath)
        {
            try
            {
                // An empty path is ignored. The first open case within 25 m records the photo path
                // once and gets +1 evidence under a reason that marks identity.
                if (string.IsNullOrEmpty(photoPath)) return;
                foreach (var c in cases)
                {
                    if (c == null || c.Closed) continue;
                    if (c.ScenePos.DistanceTo(photoPos) <= 25f)
                    {
                        if (!c.AttachedPhotos.Contains(photoPath)) c.AttachedPhotos.Add(photoPath);
                        AddEvidenceInternal(c, 1, "photo attached");
                        try { UI.Notify("~r~Photo geo-tagged near crime scene~s~ — evidence +1."); } catch { }
                        return;
                    }
                }
            }
            catch { }
        }

        // ===== PLEA-DEAL WORKFLOW =====

        private static int _lastPleaAtMs = 0;

        /// <summary>
        /// Offers a settlement once the live count reaches 10, at most once per 600,000 ms of real
        /// time; the time stamp is set before the message is built. The fee is 7,500 per open case,
        /// so 12 cases ask for 90,000.
        /// </summary>
        private static void CheckPleaDeal(int openCount)
        {
            if (openCount < PLEA_TRIGGER_OPEN_COUNT) return;
            int nowMs = Environment.TickCount;
            if (_lastPleaAtMs != 0 && (nowMs - _lastPleaAtMs) < PLEA_COOLDOWN_MS) return;
            _lastPleaAtMs = nowMs;
            try
            {
                int perCaseFee = 7500;
                int totalFee = openCount * perCaseFee;
                string phone = "555-0911";
                try { OtbCore.GetOrCreateSynthetic(PLEA_FINGERPRINT, "Det. Plea Liaison", "Cop", phone); } catch { }
                string body = "Det. Plea Liaison, DA's office. You've got " + openCount + " open cases. We can settle. " +
                              "$" + totalFee.ToString("N0") + " total — restitution + fees — and we drop everything. " +
                              "Reply \"PAY\" via the menu (Shift+F6 → Plea) or wait for the next warrant.";
                try { OtbPhoneApp.AddMessage(PLEA_FINGERPRINT, false, body); } catch { }
                try { OtbTwitterFeed.FireImportantTweetFeedback("Plea offer — $" + totalFee.ToString("N0") + " to close " + openCount + " cases", "dm"); } catch { }
                try { UI.Notify("~y~PLEA OFFER~s~ in Plug — $" + totalFee.ToString("N0") + " to settle " + openCount + " cases."); } catch { }
                try { OtbCrashTrail.Log("DetectiveCases.plea", openCount + " cases / $" + totalFee); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Recounts open cases at acceptance, so the price can differ from the offer. With enough
        /// cash it charges 7,500 per case, closes every case in the list and lets the next OnTick
        /// pass clean them up and remove them. With too little cash nothing changes.
        /// </summary>
        public static void AcceptPleaDeal()
        {
            try
            {
                int openCount = 0;
                foreach (var c in cases) if (c != null && !c.Closed) openCount++;
                if (openCount == 0) { try { UI.Notify("~g~No open cases.~s~"); } catch { } return; }

                int perCaseFee = 7500;
                int totalFee = openCount * perCaseFee;
                int money = 0;
                try { money = Game.Player.Money; } catch { }
                if (money < totalFee)
                {
                    try { UI.Notify("~r~Can't afford plea~s~ ($" + totalFee.ToString("N0") + " needed)."); } catch { }
                    return;
                }
                try { Game.Player.Money = money - totalFee; } catch { }

                // Cases that were already closed are set again, which has no effect.
                foreach (var c in cases) { if (c != null) c.Closed = true; }

                try { OtbPhoneApp.AddMessage(PLEA_FINGERPRINT, true,  "Paid. We're done here."); } catch { }
                try { OtbPhoneApp.AddMessage(PLEA_FINGERPRINT, false, "Received. All open cases closed. Try to stay out of trouble."); } catch { }
                try { UI.Notify("~g~Plea accepted~s~ — -$" + totalFee.ToString("N0") + ", " + openCount + " cases closed."); } catch { }
                try { OtbRepDimensions.OnPlea(); } catch { }
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Counts non-null, non-closed cases directly from the list; FireCheckinIfDue passes this
        /// count to the federal escalation.
        /// </summary>
        public static int OpenCaseCount
        {
            get
            {
                int n = 0;
                foreach (var c in cases) if (c != null && !c.Closed) n++;
                return n;
            }
        }

        /// <summary>
        /// Turns the on-scene phase into phone contact. It releases the scene ped and blip, creates
        /// a synthetic cop contact under the case fingerprint, then adds, saves and announces a DM
        /// built from the victim dossier. DmSentAtGameTime is set last; it makes the case replyable
        /// in GetReplyableCases and eligible for a check-in.
        /// </summary>
        private static void FireDm(Case c)
        {
            try
            {
                // Detective leaves the scene when the DM goes out — release the ped
                // and scene blip so no ghost cop stays at the scene.
                CleanupCaseSceneActors(c);

                // Synthesize a contact fingerprint
                string phone = "555-0" + (100 + Math.Abs(c.DetectiveFingerprint.GetHashCode()) % 900).ToString("D3");
                // The phone computed above is 100 plus the fingerprint hash modulo 900, so numbers
                // run from 555-0100 through 555-0999.
                try { OtbCore.GetOrCreateSynthetic(c.DetectiveFingerprint, c.DetectiveName, "Cop", phone); } catch { }

                // Compose DM with the victim's name + age and any family
                // line from the OtbVictimBackstory dossier.
                string zone = string.IsNullOrEmpty(c.ZoneLabel) ? "the area" : c.ZoneLabel;
                string subTag = "";
                string kidLine = "";
                try
                {
                    if (!string.IsNullOrEmpty(c.VictimName))
                    {
                        // Uses the same dossier key formula as the news post, so the DM and the
                        // headline agree on age and family.
                        string fp = "kill-name-" + Math.Abs(c.VictimName.GetHashCode()).ToString("D6");
                        var dossier = OtbVictimBackstory.GetOrCreate(fp, c.VictimGang ?? "", c.VictimName, c.VictimName);
                        if (dossier != null)
                        {
                            subTag = ", victim " + c.VictimName + " (" + dossier.Age + ")";
                            if (!string.IsNullOrEmpty(dossier.KidLine))
                            {
                                string k = dossier.KidLine;
                                // Capitalises the first letter of the kid line because here it
                                // starts a sentence; the headline places it after the word Victim.
                                if (k.Length > 0 && char.IsLower(k[0])) k = char.ToUpper(k[0]) + k.Substring(1);
                                kidLine = " " + k + ".";
                            }
                            else if (!string.IsNullOrEmpty(dossier.MotherName))
                                kidLine = " His mother " + dossier.MotherName + " is on her way to the precinct.";
                        }
                    }
                }
                catch { }
                // Without a dossier the victim's name still appears, just without an age.
                if (string.IsNullOrEmpty(subTag) && !string.IsNullOrEmpty(c.VictimName))
                    subTag = ", victim " + c.VictimName;

                string body = c.DetectiveName + " here, Mission Row. We're working a " + c.CrimeKind +
                              " out of " + zone + subTag + "." + kidLine +
                              " Got your name in a few places. Need a few minutes of your time — come by the precinct or call this number. We'd rather talk on good terms.";

                try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, false, body); } catch { }

                // Persist so the DM survives a reload.
                try { LSL.PersistRaldaLiaSave(); } catch { }

                // Notification
                try { OtbTwitterFeed.FireImportantTweetFeedback(c.DetectiveName + " messaged you about " + c.CrimeKind, "dm"); } catch { }
                try { UI.Notify("~b~New DM~s~ from " + c.DetectiveName + " — open The Plug."); } catch { }

                // Reads GameTime here rather than the value StepCase passed in. The seven-day
                // stale check and the save both count from this stamp.
                c.DmSentAtGameTime = Game.GameTime;
                try { OtbCrashTrail.Log("DetectiveCases.dm", c.DetectiveName + " sent DM for " + c.CrimeKind); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveCases.dm.ex", ex.Message); } catch { } }
        }

        // If the player killed the assigned detective ped, the world reacts:
        //   - spawn 4-6 backup cops near the scene
        //   - fire a warrant at max evidence
        //   - news desk + LSPD tweets about the "OFFICER DOWN" incident
        //   - federal liaison and family DMs
        private static void FireDetectiveMurderedResponse(Case c)
        {
            try
            {
                try { OtbCrashTrail.Danger("DetectiveCases.MURDERED", c.DetectiveName + " killed by player @ " + c.ZoneLabel); } catch { }
                try { OtbFederalEscalation.OnDetectiveKilled(); } catch { }

                // Max-out wanted and apply it immediately.
                try
                {
                    // Sets wanted level 5 and applies it at once through the native, instead of
                    // waiting for the game to apply it.
                    Game.Player.WantedLevel = 5;
                    GTA.Native.Function.Call(GTA.Native.Hash.SET_PLAYER_WANTED_LEVEL_NOW, Game.Player, false);
                }
                catch { }

                try
                {
                    UI.Notify("~r~YOU KILLED " + c.DetectiveName.ToUpper() + "~s~ — federal response inbound. APB OUT.");
                    OtbTwitterFeed.FireImportantTweetFeedback("OFFICER DOWN — " + c.DetectiveName, "kill");
                }
                catch { }

                // 4-6 backup cops converge.
                try { SpawnBackupCops(c.ScenePos, 4 + rng.Next(3)); }
                catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveCases.backup.ex", ex.Message); } catch { } }

                // Escalate the case to ev=5 with identity and fire the warrant.
                try
                {
                    // Sets evidence to 5 directly rather than through AddEvidenceInternal, so the
                    // lawyer notification and evidence log do not run. Identity is marked first so
                    // FireWarrant's own check passes.
                    c.Evidence = 5;
                    MarkIdentity(c, "detective killed during active investigation");
                    if (!c.WarrantFired) FireWarrant(c);
                }
                catch { }

                // News desk tweet.
                try
                {
                    string tweet = "BREAKING: " + c.DetectiveName + " killed in the line of duty in " +
                                   (string.IsNullOrEmpty(c.ZoneLabel) ? "Los Santos" : c.ZoneLabel) +
                                   " while investigating a " + c.CrimeKind + ". LSPD: shooter ID'd." +
                                   " Massive citywide manhunt underway.";
                    OtbTwitterFeed.Post("@LSNewsDesk", "LS News Desk", tweet, "Civilian", "", "", false, false, "");
                    try { OtbPersonaVoice.RecordTweet("@LSNewsDesk", tweet); } catch { }
                }
                catch { }

                // LSPD official tweet — "officer down" APB.
                try
                {
                    string pdTweet = "Officer down. Detective " + (c.DetectiveName ?? "Morrison").Replace("Det. ", "") +
                                     " killed in the line of duty. APB on " + (OtbTwitterFeed.PlayerHandle ?? "@choppa_frank") +
                                     ". All available units responding. Tip line: 1-800-LS-TIPS. Reward: $250,000.";
                    OtbTwitterFeed.Post("@LSPD_Watch", "LSPD Public Affairs", pdTweet, "Civilian", "", "", true, false, "");
                    try { OtbPersonaVoice.RecordTweet("@LSPD_Watch", pdTweet); } catch { }
                }
                catch { }

                // Federal liaison DM.
                try
                {
                    try { OtbCore.GetOrCreateSynthetic(FED_BRIEF_FINGERPRINT, "Federal Liaison", "Cop", "555-0911"); } catch { }
                    string fedDm = "Federal Liaison: Killing a detective is a federal crime. " +
                                   "You are now the subject of a multi-agency manhunt. Surrender at any LSPD precinct. We don't make this offer twice.";
                    OtbPhoneApp.AddMessage(FED_BRIEF_FINGERPRINT, false, fedDm);
                }
                catch { }

                // Family DM from the player's mother.
                try
                {
                    // Synthetic family fingerprint so the DM looks like a real contact in The Plug.
                    string mamaFp = "system_player_mom_001";
                    try { OtbCore.GetOrCreateSynthetic(mamaFp, "Mama", "Family", "555-0100"); } catch { }
                    string mamaDm = "baby. they sayin you killed a DETECTIVE. please tell me you didn't. lord please. you not coming back from this. turn yaself in baby please.";
                    OtbPhoneApp.AddMessage(mamaFp, false, mamaDm);
                }
                catch { }

                // Strip the scene blip.
                try
                {
                    // Deletes the scene blip and zeroes its handle so later cleanup does not touch
                    // it again.
                    if (c.SceneBlipHandle != 0)
                    {
                        try { Blip b = new Blip(c.SceneBlipHandle); if (b.Exists()) b.Delete(); }
                        catch { }
                        c.SceneBlipHandle = 0;
                    }
                }
                catch { }

                // The stamp lies 518,400,000 ms in the past, and StepCase closes a case once it is
                // more than 604,800,000 ms old. The case therefore closes about 86,400,000 ms of
                // GameTime later. The nonzero stamp also keeps stages 1 and 2 from spawning
                // another scene detective.
                c.DmSentAtGameTime = Game.GameTime - (6 * 24 * 60 * 60 * 1000); // 6 game-days — close to the 7-day stale threshold without tripping it
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveCases.murdered.ex", ex.Message); } catch { } }
        }

        // Spawn N armed cops at safe nav positions ~12-25m from the scene, set to fight the player.
        private static void SpawnBackupCops(Vector3 scene, int count)
        {
            try
            {
                var player = LSL.player?.Character;
                // Spawns no cops without a live player to target.
                if (player == null || !player.Exists()) return;
                string[] copModels = new string[] { "s_m_y_cop_01", "s_f_y_cop_01", "s_m_y_swat_01" };
                for (int i = 0; i < count; i++)
                {
                    // Spot 12-25m out in a random direction from scene.
                    float ang = (float)(rng.NextDouble() * Math.PI * 2);
                    // Each cop gets its own random angle and a distance of 12 to 25 m. The
                    // safe-coordinate result is used only if it lies within 8 m of that spot.
                    float dist = 12f + (float)(rng.NextDouble() * 13f);
                    Vector3 spot = scene + new Vector3((float)Math.Cos(ang) * dist, (float)Math.Sin(ang) * dist, 0f);
                    try
                    {
                        GTA.Native.OutputArgument navOut = new GTA.Native.OutputArgument();
                        GTA.Native.Function.Call(GTA.Native.Hash.GET_SAFE_COORD_FOR_PED, spot.X, spot.Y, spot.Z, true, navOut, 0);
                        Vector3 navPos = navOut.GetResult<Vector3>();
                        if (navPos != Vector3.Zero && navPos.DistanceTo(spot) <= 8f) spot = navPos;
                    }
                    catch { }

                    string modelName = copModels[rng.Next(copModels.Length)];
                    Model model = new Model(modelName);
                    if (!model.IsLoaded) { try { model.Request(); } catch { } }
                    // A model still not loaded after one request skips only this cop, so fewer
                    // than count may appear.
                    if (!model.IsLoaded) { try { model.MarkAsNoLongerNeeded(); } catch { } continue; }

                    Ped cop = World.CreatePed(model, spot);
                    try { model.MarkAsNoLongerNeeded(); } catch { }
                    if (cop == null) continue;

                    // Each cop is made persistent, flagged as a cop and given the weapon hash
                    // shown with 200 rounds. It then gets a combat attribute, accuracy 50 and a
                    // task to fight the player.
                    try { cop.IsPersistent = true; } catch { }
                    try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_AS_COP, cop, true); } catch { }
                    try { GTA.Native.Function.Call(GTA.Native.Hash.GIVE_WEAPON_TO_PED, cop, 2210333304u, 200, false, true); } catch { } // carbine rifle
                    try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 46, true); } catch { }
                    try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_ACCURACY, cop, 50); } catch { }
                    try { cop.Task.Combat(player, (TaskCombatFlags)0, (TaskThreatResponseFlags)16); } catch { }
                }
                try { OtbCrashTrail.Log("DetectiveCases.backup.spawned", "n=" + count); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Environment.TickCount of the last check-in attempt; 0 means none has run yet.
        /// </summary>
        private static int lastCheckinAtMs = 0;

        /// <summary>
        /// Runs at most every 480,000 ms of real time while 5 or more cases are live, and first
        /// reports the open count to the federal escalation. It then spawns a detective 15 to 25 m
        /// from the player for the first case in list order that has sent its DM and had no
        /// check-in. Registering that ped in DetectivePedHandleToCaseId lets
        /// TickDetectiveAutoEngage walk it to the player and lets DescribeCaseForDetective supply
        /// its context.
        /// </summary>
        private static void FireCheckinIfDue(int nowGT)
        {
            int nowMs = Environment.TickCount;
            if (lastCheckinAtMs != 0 && (nowMs - lastCheckinAtMs) < CHECKIN_COOLDOWN_MS) return;
            // The cooldown restarts before any check, so an attempt that finds no eligible case or
            // fails to spawn still waits the full interval.
            lastCheckinAtMs = nowMs;
            try { OtbFederalEscalation.OnOpenCasesOverflow(OpenCaseCount); } catch { }

            try
            {
                // Pick the first open case whose DM went out and hasn't had a check-in yet.
                Ped p = null; try { p = LSL.player?.Character; } catch { }
                if (p == null || !p.Exists()) return;
                Vector3 playerPos = p.Position;

                Case target = null;
                foreach (var c in cases)
                {
                    if (c == null || c.Closed) continue;
                    if (c.DmSentAtGameTime == 0) continue;
                    if (c.CheckinFired) continue;
                    target = c;
                    break;
                }
                if (target == null) return;
                // CheckinFired is set before the spawn, so each case gets one check-in attempt
                // whether or not the detective appears.
                target.CheckinFired = true;

                // Spawn a new detective closer to the player — "in the area"
                float angle = (float)(rng.NextDouble() * Math.PI * 2);
                float dist = 15f + (float)(rng.NextDouble() * 10f);
                Vector3 spot = new Vector3(playerPos.X + (float)Math.Cos(angle) * dist,
                                           playerPos.Y + (float)Math.Sin(angle) * dist,
                                           playerPos.Z);
                // Nav-mesh snap so the cop doesn't float
                try
                {
                    var outRes = new GTA.Native.OutputArgument();
                    // Unlike the scene spawn, any nonzero safe coordinate is accepted, whatever
                    // its distance from the chosen spot.
                    GTA.Native.Function.Call(GTA.Native.Hash.GET_SAFE_COORD_FOR_PED, spot.X, spot.Y, spot.Z, true, outRes, 16);
                    Vector3 safe = outRes.GetResult<Vector3>();
                    if (safe != Vector3.Zero) spot = safe;
                }
                catch { }

                string modelName = DETECTIVE_MODELS[rng.Next(DETECTIVE_MODELS.Length)];
                Model model = new Model(modelName);
                if (!model.IsLoaded) { try { model.Request(); } catch { } }
                if (!model.IsLoaded) { try { model.MarkAsNoLongerNeeded(); } catch { } return; }

                Ped det = World.CreatePed(model, spot);
                try { model.MarkAsNoLongerNeeded(); } catch { }
                if (det == null) return;

                try { det.IsPersistent = true; } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, det, true); } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_AS_COP, det, true); } catch { }
                // An initial go-to task with a 2 m offset; after this, the auto-engage loop
                // re-issues the approach.
                try { det.Task.GoTo(p, new Vector3(2f, 0f, 0f), 12000); } catch { }

                // Register in the DetectivePed map so auto-engage and the
                // interrogation context find this case.
                try
                {
                    int newHandle = det.Handle;
                    // Overwriting the case's detective handle also puts this ped under StepCase's
                    // murder check.
                    target.DetectivePedHandle = newHandle;
                    DetectivePedHandleToCaseId[newHandle] = target.Id;
                    // Stamp the assigned name so the LLM persona + label overlay
                    // read the case-specific detective name instead of a generic synthetic.
                    try
                    {
                        var detRec = OtbCore.GetOrCreateRecord(det);
                        // Setting the record name makes the dialog persona and the label use this
                        // case's detective name.
                        if (detRec != null) detRec.AssignedName = target.DetectiveName;
                    }
                    catch { }
                }
                catch { }

                // Map blip on the detective so the player can find them.
                try
                {
                    Blip detBlip = null;
                    // This blip is attached to the ped, unlike the fixed scene blip.
                    try { detBlip = det.AddBlip(); }
                    catch { }
                    if (detBlip != null)
                    {
                        detBlip.Sprite = BlipSprite.PoliceOfficer;
                        try { detBlip.Color = BlipColor.Yellow; } catch { } // matches scene blip color
                        try { GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING"); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, (target.DetectiveName + " (wants to talk)")); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.END_TEXT_COMMAND_SET_BLIP_NAME, detBlip); } catch { }
                    }
                }
                catch { }

                try { UI.Notify("~y~" + target.DetectiveName + "~s~ wants to talk about the " + target.CrimeKind + " in " +
                                (string.IsNullOrEmpty(target.ZoneLabel) ? "town" : target.ZoneLabel) + "."); }
                catch { }

                try { OtbCrashTrail.Log("DetectiveCases.checkin", target.DetectiveName); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveCases.checkin.ex", ex.Message); } catch { } }
        }

        // Releases the detective ped and deletes the scene blip so nothing dangles in the world after a case leaves the scene.
        private static void CleanupCaseSceneActors(Case c)
        {
            try
            {
                if (c.DetectivePedHandle != 0)
                {
                    Ped pedRef = null;
                    try { pedRef = Entity.FromHandle(c.DetectivePedHandle) as Ped; }
                    catch { }
                    // Releases the ped to the game rather than deleting it. Both handles are
                    // zeroed either way, so calling this twice does nothing the second time.
                    if (pedRef != null && pedRef.Exists())
                    {
                        try { ((Entity)pedRef).MarkAsNoLongerNeeded(); } catch { }
                    }
                    c.DetectivePedHandle = 0;
                }
                if (c.SceneBlipHandle != 0)
                {
                    try
                    {
                        Blip b = new Blip(c.SceneBlipHandle);
                        if (b.Exists()) b.Delete();
                    }
                    catch { }
                    c.SceneBlipHandle = 0;
                }
            }
            catch { }
        }

        // Central cleanup for closed cases — drops map entries, then releases scene actors.
        private static void CleanupCase(Case c)
        {
            try
            {
                // Map entries are removed before CleanupCaseSceneActors zeroes DetectivePedHandle,
                // because that handle is the key being removed.
                if (c != null && c.DetectivePedHandle != 0)
                {
                    DetectivePedHandleToCaseId.Remove(c.DetectivePedHandle);
                    _detectiveConvoFiredHandles.Remove(c.DetectivePedHandle);
                    _detectiveLastApproachTaskAtMs.Remove(c.DetectivePedHandle);
                }
            }
            catch { }
            try { CleanupCaseSceneActors(c); }
            catch { }
        }

        // ----- DETECTIVE AUTO-ENGAGE -----
        // Registered detectives walk toward the player and auto-engage when within DETECTIVE_AUTO_ENGAGE_RADIUS.
        private static void TickDetectiveAutoEngage()
        {
            try
            {
                // Returns at once when no detective is registered or there is no live player.
                if (DetectivePedHandleToCaseId.Count == 0) return;
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null || !player.Exists()) return;
                Vector3 pPos = player.Position;

                // Snapshot the keys — we may remove entries during the loop
                // if a detective ped is dead/despawned.
                var keys = new List<int>(DetectivePedHandleToCaseId.Keys);
                // Copies the keys first because dead or missing detectives are removed from the
                // map inside the loop.
                foreach (int pedHandle in keys)
                {
                    if (_detectiveConvoFiredHandles.Contains(pedHandle)) continue;

                    Ped det = null;
                    try { det = Entity.FromHandle(pedHandle) as Ped; }
                    catch { }

                    // A dead or vanished detective loses its map and approach entries; its case is
                    // not changed, but GetCaseForDetectivePed no longer resolves that handle.
                    if (det == null || !det.Exists() || det.IsDead)
                    {
                        DetectivePedHandleToCaseId.Remove(pedHandle);
                        _detectiveLastApproachTaskAtMs.Remove(pedHandle);
                        continue;
                    }

                    float d = float.MaxValue;
                    try { d = det.Position.DistanceTo(pPos); }
                    catch { }
                    // Outside 4 m the detective keeps being steered toward the player; contact
                    // happens only once it is within the radius, for example at 3.5 m.
                    if (d > DETECTIVE_AUTO_ENGAGE_RADIUS)
                    {
                        // Keep the detective following the player until contact opens the talk.
                        RefreshDetectiveApproach(det, player, pedHandle);
                        continue;
                    }

                    // The handle is marked before the opener runs, so a start that throws or fails
                    // is not retried on later passes.
                    _detectiveConvoFiredHandles.Add(pedHandle);

                    // Turn the detective toward the player so the handsfree opener doesn't fire from behind their back.
                    try { det.Task.LookAt(player, 5000); } catch { }

                    // Announce in toast first so the player knows the cop is hailing.
                    try { UI.Notify("~y~" + GetCaseForDetectivePed(pedHandle)?.DetectiveName + ":~s~ \"got a minute? press ~b~N~s~ to talk\""); } catch { }

                    // Auto-fire the handsfree opener, same path the N key uses for any other NPC.
                    try
                    {
                        bool fired = PremiumLiveDialog.TryStartHandsfreeWithPed(det);
                        try { OtbCrashTrail.Log("DetectiveAutoEngage.fire", "h=" + pedHandle + " ok=" + fired + " case=" + (GetCaseForDetectivePed(pedHandle)?.Id ?? "?")); } catch { }
                    }
                    catch (Exception exFire)
                    {
                        try { OtbCrashTrail.Log("DetectiveAutoEngage.fire.ex", exFire.Message); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-issues the go-to-entity and look-at tasks at most once per 2,200 ms per handle.
        /// Because OnTick passes are 4,000 ms apart, each pass that finds the detective out of
        /// range refreshes the tasks.
        /// </summary>
        private static void RefreshDetectiveApproach(Ped detective, Ped player, int handle)
        {
            try
            {
                if (detective == null || player == null) return;
                int now = Environment.TickCount;
                int last;
                if (_detectiveLastApproachTaskAtMs.TryGetValue(handle, out last) && (now - last) < 2200) return;
                _detectiveLastApproachTaskAtMs[handle] = now;

                GTA.Native.Function.Call(GTA.Native.Hash.TASK_GO_TO_ENTITY, detective, player, (-1), 2.4f, 2f, 0, 0);
                GTA.Native.Function.Call(GTA.Native.Hash.TASK_LOOK_AT_ENTITY, detective, player, 3000, 2048, 3);
            }
            catch { }
        }

        // ----- DEV HOTKEY: Shift+F7 → force-create a detective case at current position -----

        private static bool _hotkeyHeldLastFrame = false;
        /// <summary>
        /// Acts only on the frame where Shift and F7 become held together; holding the keys does
        /// not repeat it. It queues a homicide case at the player, then pulls every open case due
        /// more than 30 s ahead to 5 s from now. A second press within 30 s at the same spot
        /// creates no new case because of the 25 m dedupe.
        /// </summary>
        private static void CheckHotkey()
        {
            try
            {
                bool shift = Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey);
                bool f7 = Game.IsKeyPressed(System.Windows.Forms.Keys.F7);
                bool held = shift && f7;
                if (held && !_hotkeyHeldLastFrame)
                {
                    // Rising edge — force-create one test case
                    Ped p = null; try { p = LSL.player?.Character; } catch { }
                    if (p != null && p.Exists())
                    {
                        Vector3 pos = p.Position;
                        QueueCaseForKill(pos, "homicide", "", "");
                        // Shorten the delay so the spawn happens within ~5s
                        foreach (var c in cases)
                            if (c != null && !c.Closed && c.InvestigateAtGameTime > Game.GameTime + 30000)
                                c.InvestigateAtGameTime = Game.GameTime + 5000;
                        try { UI.Notify("~y~Detective case forced~s~ — investigation in 5s"); } catch { }
                    }
                }
                // Stores this frame's key state so the next call can detect a fresh press.
                _hotkeyHeldLastFrame = held;
            }
            catch { }
        }

        // ----- SAVE / LOAD -----

        public static XElement ToXml()
        {
            // Writes the serial and one C element per case using short attribute names, plus a ph
            // child per photo. Ped and blip handles, the murder flag and the canvass state are not
            // written, so they start empty after a load.
            XElement root = new XElement("DetectiveCases");
            try
            {
                root.SetAttributeValue("serial", caseSerial);
                foreach (var c in cases)
                {
                    if (c == null) continue;
                    XElement x = new XElement("C",
                        new XAttribute("id", c.Id ?? ""),
                        new XAttribute("sx", c.ScenePos.X), new XAttribute("sy", c.ScenePos.Y), new XAttribute("sz", c.ScenePos.Z),
                        new XAttribute("z", c.ZoneLabel ?? ""),
                        new XAttribute("k", c.CrimeKind ?? ""),
                        new XAttribute("vg", c.VictimGang ?? ""),
                        new XAttribute("vn", c.VictimName ?? ""),
                        new XAttribute("kt", c.KilledAtGameTime),
                        new XAttribute("it", c.InvestigateAtGameTime),
                        new XAttribute("ou", c.OnsceneUntilGameTime),
                        new XAttribute("dm", c.DmSentAtGameTime),
                        new XAttribute("ci", c.CheckinFired ? 1 : 0),
                        new XAttribute("cl", c.Closed ? 1 : 0),
                        new XAttribute("dn", c.DetectiveName ?? ""),
                        new XAttribute("fp", c.DetectiveFingerprint ?? ""),
                        new XAttribute("ev", c.Evidence),
                        new XAttribute("idok", c.IdentityEstablished ? 1 : 0),
                        new XAttribute("idbasis", c.IdentityBasis ?? ""),
                        new XAttribute("wf", c.WarrantFired ? 1 : 0)
                    );
                    if (c.AttachedPhotos != null)
                        foreach (var p in c.AttachedPhotos) x.Add(new XElement("ph", p ?? ""));
                    root.Add(x);
                }
            }
            catch { }
            return root;
        }

        /// <summary>
        /// Cleans up and drops current cases first so their peds and blips leave the world, then
        /// rebuilds the list. A null element leaves the list empty.
        /// </summary>
        public static void FromXml(XElement x)
        {
            foreach (var c in cases) CleanupCase(c);
            cases.Clear();
            if (x == null) return;
            try
            {
                // caseSerial only moves up, so loading a save with a lower serial cannot reuse
                // fingerprint numbers already issued in this session.
                int s = (int?)x.Attribute("serial") ?? 1;
                if (s > caseSerial) caseSerial = s;
                foreach (var xc in x.Elements("C"))
                {
                    // With GameTime 100,000, a saved investigate time of 5,000,000 becomes
                    // 820,000, and a saved DM time of 5,000,000 becomes 100,000, which is still
                    // nonzero and so still counts as sent. Max(1, GameTime) keeps a sent stamp
                    // nonzero even at GameTime 0. On-scene time is not capped because it is read
                    // only while a handle is set, and handles load as 0. A missing name gets a
                    // default that RepairLoadedDetectiveNames replaces.
                    Case c = new Case
                    {
                        Id = (string)xc.Attribute("id") ?? "",
                        ScenePos = new Vector3(
                            (float?)xc.Attribute("sx") ?? 0,
                            (float?)xc.Attribute("sy") ?? 0,
                            (float?)xc.Attribute("sz") ?? 0),
                        ZoneLabel = (string)xc.Attribute("z") ?? "",
                        CrimeKind = (string)xc.Attribute("k") ?? "incident",
                        VictimGang = (string)xc.Attribute("vg") ?? "",
                        VictimName = (string)xc.Attribute("vn") ?? "",
                        // Stamps from an earlier session's clock are capped against the current
                        // game time, so a restarted game does not wait on them; DM 0 stays unsent.
                        KilledAtGameTime = Math.Min((int?)xc.Attribute("kt") ?? 0, Game.GameTime),
                        InvestigateAtGameTime = Math.Min((int?)xc.Attribute("it") ?? 0, Game.GameTime + INVESTIGATION_DELAY_MAX_MS),
                        OnsceneUntilGameTime = (int?)xc.Attribute("ou") ?? 0,
                        DmSentAtGameTime = Math.Min((int?)xc.Attribute("dm") ?? 0, Math.Max(1, Game.GameTime)),
                        CheckinFired = ((int?)xc.Attribute("ci") ?? 0) != 0,
                        Closed = ((int?)xc.Attribute("cl") ?? 0) != 0,
                        DetectiveName = (string)xc.Attribute("dn") ?? "Det. Morrison",
                        DetectiveFingerprint = (string)xc.Attribute("fp") ?? ("system_detective_" + caseSerial.ToString("D4")),
                        DetectivePedHandle = 0,
                        SceneBlipHandle = 0,
                        Evidence = (int?)xc.Attribute("ev") ?? 0,
                        IdentityEstablished = ((int?)xc.Attribute("idok") ?? 0) != 0,
                        IdentityBasis = (string)xc.Attribute("idbasis") ?? "",
                        WarrantFired = ((int?)xc.Attribute("wf") ?? 0) != 0
                    };
                    // This registration is superseded after the loop, when
                    // RepairLoadedDetectiveNames clears and rebuilds the registry.
                    MarkDetectiveNameUsed(c.DetectiveName);
                    try
                    {
                        foreach (var p in xc.Elements("ph"))
                            if (!string.IsNullOrEmpty(p.Value)) c.AttachedPhotos.Add(p.Value);
                    }
                    catch { }
                    cases.Add(c);
                }
                RepairLoadedDetectiveNames();
            }
            catch { }
        }

        /// <summary>
        /// Also clears the name registry and restarts caseSerial at 1, so names and fingerprint
        /// numbers can be handed out again.
        /// </summary>
        public static void Reset()
        {
            try
            {
                // CleanupCase first so detective peds + scene blips disappear; clearing the list before doing that would orphan peds in the world.
                foreach (var c in cases) CleanupCase(c);
                cases.Clear();
                assignedDetectiveNames.Clear();
                caseSerial = 1;
            }
            catch { }
        }

        // ----- PUBLIC -----

        public static bool Enabled = true;

        // All open cases whose DM has gone out — replyable whether or not
        // a detective ped is currently spawned.
        public static List<Case> GetReplyableCases()
        {
            // Builds a new list on each call; a DmSentAtGameTime of 0 marks a DM not yet sent.
            var out_ = new List<Case>();
            try
            {
                foreach (var c in cases)
                {
                    if (c == null || c.Closed) continue;
                    if (c.DmSentAtGameTime == 0) continue; // DM hasn't fired yet — investigation phase still
                    out_.Add(c);
                }
            }
            catch { }
            return out_;
        }

        // Apply detective response. Called from the detective menu dispatch.
        public static void ApplyResponse(string caseId, string choice)
        {
            try
            {
                Case c = null;
                // Finds the case by exact Id and matches the choice case-insensitively. An unknown
                // Id or an unrecognised choice returns before the save.
                foreach (var x in cases) if (x != null && x.Id == caseId) { c = x; break; }
                if (c == null) return;
                switch ((choice ?? "").ToLowerInvariant())
                {
                    // Deny only adds the exchange to the thread; evidence and case state stay
                    // unchanged.
                    case "deny":
                        try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, true, "I don't know what you're talking about. You got the wrong guy."); } catch { }
                        try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, false, c.DetectiveName + ": Then this should be easy to clear up. We still have a few things to sort out. We'll be in touch."); } catch { }
                        try { UI.Notify("~y~You denied the " + c.CrimeKind + ".~s~ Case stays open."); } catch { }
                        try { OtbCrashTrail.Log("DetectiveCases.deny", c.DetectiveName); } catch { }
                        break;
                    case "lawyer":
                        // Lawyer charges 5,000 and closes the case only if the player holds at
                        // least that much; otherwise it returns before the save.
                        int lawyerCost = 5000;
                        try
                        {
                            int cash = Game.Player.Money;
                            if (cash >= lawyerCost) Game.Player.Money = cash - lawyerCost;
                            else { try { UI.Notify("~r~Can't afford lawyer~s~ ($5,000 needed)."); } catch { } return; }
                        }
                        catch { }
                        try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, true, "My lawyer will be in touch."); } catch { }
                        try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, false, c.DetectiveName + ": Understood. Tell your counsel to call the precinct."); } catch { }
                        c.Closed = true;
                        try { UI.Notify("~g~Lawyered up.~s~ -$5,000. Case closed."); } catch { }
                        try { OtbRepDimensions.OnLawyerUp(); } catch { }
                        try { OtbCrashTrail.Log("DetectiveCases.lawyer", c.DetectiveName + " -$5000"); } catch { }
                        break;
                    case "confess":
                        // Confess marks identity, raises the wanted level to at least 3 and closes
                        // the case.
                        MarkIdentity(c, "confession");
                        try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, true, "I did it. Come get me."); } catch { }
                        try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, false, c.DetectiveName + ": Stay where you are. Units inbound."); } catch { }
                        try { Game.Player.WantedLevel = Math.Max(Game.Player.WantedLevel, 3); } catch { }
                        c.Closed = true;
                        try { UI.Notify("~r~You confessed.~s~ Units inbound."); } catch { }
                        try { OtbRepDimensions.OnConfess(); } catch { }
                        try { OtbCrashTrail.Log("DetectiveCases.confess", c.DetectiveName); } catch { }
                        break;
                    // Threaten leaves the case open and queues a revenge entry with a fixed gang
                    // argument and the detective's name.
                    case "threaten":
                        try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, true, "Back off, badge or not. Last warning."); } catch { }
                        try { OtbPhoneApp.AddMessage(c.DetectiveFingerprint, false, c.DetectiveName + ": That's how you wanna play. Noted."); } catch { }
                        // Queue a revenge marker that OtbStreetJustice picks up.
                        try { OtbStreetJustice.QueueRevenge("Ballas", c.DetectiveName); } catch { }
                        try { UI.Notify("~r~You threatened " + c.DetectiveName + ".~s~ They'll remember."); } catch { }
                        try { OtbCrashTrail.Log("DetectiveCases.threaten", c.DetectiveName); } catch { }
                        break;
                    case "ghost":
                        // Ghost changes nothing on the case; it stays open and keeps counting
                        // toward the check-in and plea thresholds.
                        try { UI.Notify("~y~Ignored the DM.~s~ Cases will pile up."); } catch { }
                        try { OtbCrashTrail.Log("DetectiveCases.ghost", c.DetectiveName); } catch { }
                        break;
                    default: return;
                }
                // Saves after every recognised response, including ghost.
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DetectiveCases.response.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Mutable per-case record shared by all stages. Fields ending in GameTime hold
        /// Game.GameTime milliseconds, the Interview Ms fields hold Environment.TickCount values,
        /// and handle fields use 0 for none.
        /// </summary>
        internal sealed class Case
        {
            /// <summary>
            /// C plus eight hex digits; DetectivePedHandleToCaseId and ApplyResponse look cases up
            /// by this value.
            /// </summary>
            public string Id;
            /// <summary>
            /// Kill position; anchors the dedupe, canvass range, evidence radius, photo matching
            /// and backup-cop spawns.
            /// </summary>
            public Vector3 ScenePos;
            public string ZoneLabel;
            public string CrimeKind;
            public string VictimGang;
            public string VictimName;
            /// <summary>
            /// Kill time; drives the 30 s dedupe and the 24-hour window for tweet claims.
            /// </summary>
            public int KilledAtGameTime;
            /// <summary>
            /// Stage 1 deadline; moved 30,000 ms later after a failed spawn.
            /// </summary>
            public int InvestigateAtGameTime;
            /// <summary>
            /// End of the on-scene window; StepCase reads it only while DetectivePedHandle is set.
            /// </summary>
            public int OnsceneUntilGameTime;
            /// <summary>
            /// Stays 0 until FireDm. A nonzero value makes the case replyable and check-in eligible
            /// and starts the seven-day stale timer.
            /// </summary>
            public int DmSentAtGameTime;
            /// <summary>
            /// Set once a check-in detective has been attempted for this case.
            /// </summary>
            public bool CheckinFired;
            /// <summary>
            /// Evidence paths skip closed cases, and OnTick removes them on its next pass.
            /// </summary>
            public bool Closed;
            public string DetectiveName;
            /// <summary>
            /// Scene or check-in detective handle; 0 when none, and not saved.
            /// </summary>
            public int DetectivePedHandle;
            /// <summary>
            /// Handle of the fixed scene blip; 0 when none, and not saved.
            /// </summary>
            public int SceneBlipHandle;
            /// <summary>
            /// The system_detective_ prefix plus the four-digit serial; the phone contact key for
            /// this case's DMs.
            /// </summary>
            public string DetectiveFingerprint;
            /// <summary>
            /// Ranges 0 to 5; at 4 or more a warrant fires once identity is known.
            /// </summary>
            public int Evidence;
            /// <summary>
            /// Limits FireWarrant to once per case and is saved with the case.
            /// </summary>
            public bool WarrantFired;
            public bool IdentityEstablished;
            public string IdentityBasis;
            /// <summary>
            /// Set when the player killed this case's detective, which stops the murder check from
            /// repeating; not saved.
            /// </summary>
            public bool DetectiveMurdered;
            /// <summary>
            /// Canvass lock on a bystander; 0 means no target.
            /// </summary>
            public int InterviewTargetHandle;
            public Vector3 InterviewTargetPos;
            /// <summary>
            /// Both interview timers are set on arrival; the 7-second interview is measured from
            /// the start time.
            /// </summary>
            public int InterviewStartedAtMs;
            public int InterviewArrivedAtMs;
            /// <summary>
            /// Photo paths, each stored at most once per case and saved as ph elements.
            /// </summary>
            public List<string> AttachedPhotos = new List<string>();
            /// <summary>
            /// Handles already interviewed at this scene. Not saved, so after a load the same peds
            /// can be interviewed again.
            /// </summary>
            public List<int> InterviewedBystanders = new List<int>();
        }
    }
}
