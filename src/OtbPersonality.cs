/*
 * Gives each NPC a fixed set of eight trait texts and turns them into a section of the AI prompt.
 * Generate seeds System.Random from a hash of the NPC's fingerprint and draws one entry from each
 * pool in a fixed order. EnsureRolled copies those picks onto the NpcRecord only while its
 * talkativeness field is empty, and BuildContextSection calls it before formatting the stored
 * fields with a block of rules. The same fingerprint gives the same seed and draw order, so
 * re-rolling yields the same traits as long as the pools and their order are unchanged on the same
 * runtime.
 */
using System;

namespace RaldaLia {
    /// <summary>
    /// PERMANENT personality for every NPC. Each one gets a unique personality roll
    /// (deterministic from fingerprint, so same NPC always has the same personality
    /// across save+restart). The personality is baked INTO the AI prompt every conversation
    /// so the model knows who this person is — talkative or quiet, posturing or easygoing,
    /// educated or barely literate, pet topic, verbal ticks, backstory.
    /// </summary>
    internal static class OtbPersonality {
        /// <summary>
        /// Gates only BuildContextSection; Generate and EnsureRolled still work when this is false.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Holds the picked pool strings; fields stay null if Generate throws before reaching them.
        /// </summary>
        public sealed class PersonalityProfile {
            public string Talkativeness;    // how much they yap
            public string Aggression;       // temperament default
            public string Trust;            // default suspicion level
            public string Verbosity;        // vocabulary / style (curses, big words, slang, etc.)
            public string Backstory;        // 1-line life story
            public string PetTopic;         // something they always bring up
            public string SpeechTic;        // how they "sound" — verbal habit
            public string Energy;           // current daily energy
        }

        /// <summary>
        /// Entry order and count decide which text an index maps to, so changing them changes
        /// traits for records not yet rolled; rolled records keep their stored text.
        /// </summary>
        private static readonly string[] TalkativenessPool = {
            "motormouth — talks WAY too much, can't stop",
            "chatty — easy to keep a conversation going",
            "normal — speaks when spoken to, holds their end",
            "quiet — short answers, doesn't elaborate",
            "monosyllabic — 'yeah' / 'nah' / 'cool' is their whole vocabulary",
            "rambling — starts answering and ends up telling a story",
            "interrupts — talks over you when excited",
            "stutters — pauses, restarts sentences, 'I mean — like — you know'",
        };

        private static readonly string[] AggressionPool = {
            "hot-headed — short fuse, escalates fast",
            "posturing — talks tough but folds when pushed",
            "cold — calculated, no wasted emotion",
            "easygoing — hard to actually anger",
            "passive — avoids conflict at all costs",
            "sarcastic — never directly hostile, always cutting",
            "loud — yells when annoyed, otherwise fine",
            "defensive — assumes everyone's testing them",
            "chip on shoulder — looking for a reason to go off",
            "chill — genuinely doesn't care what you do",
        };

        private static readonly string[] TrustPool = {
            "paranoid — assumes you're a cop or a fed",
            "naive — believes whatever you tell them",
            "streetwise — reads people fast, hard to con",
            "jaded — has heard every line before",
            "trusting — friendly default, gives benefit of doubt",
            "suspicious — wary of strangers' angles",
            "opportunistic — trusts based on what's in it for them",
            "loyal — once they know you they're solid",
        };

        private static readonly string[] VerbosityPool = {
            "curses every other word — can't form a sentence without 'fuck' or 'shit'",
            "refuses to curse — says 'frick', 'darn', 'crap' instead",
            "uses big words wrong — 'irregardless', 'for all intensive purposes'",
            "highly educated — speaks in clean complete sentences",
            "barely literate — broken grammar, fragments",
            "slangs every line — heavy AAVE / regional slang",
            "says 'like' constantly — valley-speak vibe",
            "speaks in metaphors — 'it's like, you know how a candle...'",
            "super formal — almost old-school polite",
            "acts illiterate — 'da', 'dis', 'wat', drops 'th' sounds",
            "laughs nervously between sentences — 'hahaha, yeah, hahaha'",
            "sighs heavily before / after speaking",
        };

        /// <summary>
        /// Fifth draw from the seeded generator, with 30 entries, so rng.Next(0, 30) picks an index
        /// from 0 to 29.
        /// </summary>
        private static readonly string[] BackstoryPool = {
            "just got out of prison last month, trying to stay clean",
            "single mom, hustling to pay rent on three kids",
            "former marine, did two tours, has a limp now",
            "used to deal coke in the 90s, retired, calls everyone 'kid'",
            "lost a brother to gun violence last year, still raw about it",
            "works two jobs at vanilla unicorn + a 24hr diner",
            "baby on the way, partner's six months pregnant",
            "runaway from sandy shores, came to LS to disappear",
            "college dropout, owes the school 40k they'll never pay",
            "saving up to move to liberty city, has $3200 in a coffee can",
            "gambling addict, just lost the rent at the diamond casino",
            "recovering alcoholic, 7 months sober, white-knuckling it",
            "new to the city, came from louisiana three weeks ago",
            "caretaker for an elderly parent at home, exhausted",
            "trying to break into the music scene, has a soundcloud",
            "works for an instagram influencer doing logistics, hates it",
            "got fired from their delivery job for stealing packages",
            "former gangbanger, walked away from the set five years ago",
            "divorced last spring, custody battle ongoing",
            "hasn't seen their kids in two years, ex moved north yankton",
            "sells weed on the side to make car payments",
            "works graveyard at the airport, sleeps days",
            "diagnosed with diabetes, can't afford insulin half the time",
            "three months from finishing community college",
            "runs a small detail shop out of their garage on weekends",
            "got jumped last week, bruised ribs still healing",
            "new in town, doesn't know anybody — lonely",
            "former cop, fired for excessive force, hates badges now",
            "works at a call center, drained from constant complaint calls",
            "hit a deer on the 1 last month, car's still in the shop",
        };

        private static readonly string[] PetTopicPool = {
            "endlessly talks about cars — knows specs of everything that drives past",
            "obsessed with the lakers — brings them up unprompted",
            "won't shut up about crypto and how they 'told you so'",
            "loves to talk about food — every conversation circles to where they last ate",
            "hates cops with the heat of a thousand suns",
            "deep into conspiracy theories — moon landing, JFK, 5G, all of it",
            "into vintage hip-hop, will rate any rapper if asked",
            "complains about gas prices constantly",
            "talks about an ex who 'broke me' nonstop",
            "loves their dog more than people, will pull out phone pics",
            "obsessed with vinewood gossip — knows every actor's drama",
            "works out hard, every convo turns to gym / supplements",
            "gambling junkie — diamond casino, sports book, whatever",
            "into firearms — knows the ballistics of everything",
            "plays a lot of video games — calls real life 'IRL'",
            "foodie pretentious — has 'opinions' on every restaurant",
            "music snob — looks down on whatever you're into",
            "loves to fish — every conversation can become about fishing",
            "obsessed with their kids' soccer / basketball league",
            "watches true crime podcasts, has theories on local cold cases",
        };

        private static readonly string[] SpeechTicPool = {
            "ends every other sentence with 'feel me?'",
            "says 'on God' constantly",
            "says 'no cap' way too often",
            "opens responses with 'so basically...'",
            "says 'literally' incorrectly all the time",
            "ends sentences with 'y'know?'",
            "throws in 'bruh' every line",
            "says 'lowkey' in every other sentence",
            "opens with 'check it out' or 'check this' before answering",
            "says 'I'm just saying' after stating an opinion",
            "asks 'you know what I mean?' constantly",
            "says 'word' or 'word up' as agreement",
            "ends sentences with 'and shit'",
            "opens with 'real talk' before being serious",
            "says 'I mean look' to start sentences",
            "keeps clearing their throat",
            "uses 'for real' or 'for real for real' for emphasis",
            "says 'and that's on me' randomly",
            "keeps saying 'period' at end of sentences",
            "calls everyone 'fam' regardless",
            "calls people 'dawg' constantly",
            "says 'I ain't gon lie' before lying",
            "says 'between me and you' before saying things to anyone",
            "opens with 'real shit'",
            "sighs and says 'man...' a lot",
        };

        /// <summary>
        /// Last of the eight draws; adding a draw before it would shift the Energy pick for every
        /// fingerprint.
        /// </summary>
        private static readonly string[] EnergyPool = {
            "hyped — energy is way up, talks fast",
            "chill — laid back, takes their time speaking",
            "tired — exhausted, every word an effort",
            "tweaked — wired, scattered attention",
            "sad — flat affect, looking down",
            "focused — locked in on whatever they're doing",
        };

        /// <summary>Generates a deterministic per-NPC personality from the fingerprint.
        /// Saved on the NpcRecord so it persists across save-game switch + restart.</summary>
        public static PersonalityProfile Generate(string fingerprint) {
            // Created outside the try so callers always get an object, even if some fields are
            // left null.
            PersonalityProfile p = new PersonalityProfile();
            try {
                // A null or empty fingerprint gives seed 0, so all such NPCs share one
                // personality.
                int seed = string.IsNullOrEmpty(fingerprint) ? 0 : StableHash(fingerprint);
                Random rng = new Random(seed);
                // The upper bound of rng.Next is exclusive, so every index lands inside its pool.
                p.Talkativeness  = TalkativenessPool[rng.Next(0, TalkativenessPool.Length)];
                p.Aggression     = AggressionPool[rng.Next(0, AggressionPool.Length)];
                p.Trust          = TrustPool[rng.Next(0, TrustPool.Length)];
                p.Verbosity      = VerbosityPool[rng.Next(0, VerbosityPool.Length)];
                p.Backstory      = BackstoryPool[rng.Next(0, BackstoryPool.Length)];
                p.PetTopic       = PetTopicPool[rng.Next(0, PetTopicPool.Length)];
                p.SpeechTic      = SpeechTicPool[rng.Next(0, SpeechTicPool.Length)];
                p.Energy         = EnergyPool[rng.Next(0, EnergyPool.Length)];
            } catch { }
            return p;
        }

        /// <summary>Generate a personality for an NPC if they don't have one yet, store it on the record.</summary>
        public static void EnsureRolled(OtbCore.NpcRecord rec) {
            if (rec == null) return;
            // Talkativeness acts as the marker for the whole profile; once set, the record is
            // never re-rolled, even if its fingerprint changes.
            if (!string.IsNullOrEmpty(rec.PersonalityTalkativeness)) return; // already rolled
            try {
                PersonalityProfile p = Generate(rec.Fingerprint);
                // Stored as empty strings rather than null; if Generate failed, talkativeness
                // stays empty and the next call tries again.
                rec.PersonalityTalkativeness = p.Talkativeness ?? "";
                rec.PersonalityAggression = p.Aggression ?? "";
                rec.PersonalityTrust = p.Trust ?? "";
                rec.PersonalityVerbosity = p.Verbosity ?? "";
                rec.PersonalityBackstory = p.Backstory ?? "";
                rec.PersonalityPetTopic = p.PetTopic ?? "";
                rec.PersonalitySpeechTic = p.SpeechTic ?? "";
                rec.PersonalityEnergy = p.Energy ?? "";
            } catch { }
        }

        /// <summary>Build the AI-prompt section that bakes this NPC's personality INTO the prompt.
        /// This is what makes the model behave as THIS person, not as a generic NPC.</summary>
        public static string BuildContextSection(OtbCore.NpcRecord rec) {
            // Returns an empty string when disabled or given null, so callers can append the
            // result in every case.
            if (!Enabled || rec == null) return "";
            try {
                EnsureRolled(rec);
                // If rolling left talkativeness empty, the section is omitted instead of printing
                // blank traits.
                if (string.IsNullOrEmpty(rec.PersonalityTalkativeness)) return "";
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Leading blank line separates this section from whatever prompt text comes before
                // it.
                sb.AppendLine();
                sb.AppendLine("=== WHO YOU REALLY ARE (your unique personality — STAY IN CHARACTER every turn) ===");
                sb.AppendLine("- Talkativeness:  " + rec.PersonalityTalkativeness);
                sb.AppendLine("- Temperament:    " + rec.PersonalityAggression);
                sb.AppendLine("- Trust default:  " + rec.PersonalityTrust);
                sb.AppendLine("- Speech pattern: " + rec.PersonalityVerbosity);
                sb.AppendLine("- Backstory:      " + rec.PersonalityBackstory);
                sb.AppendLine("- Pet topic:      " + rec.PersonalityPetTopic);
                sb.AppendLine("- Speech tic:     " + rec.PersonalitySpeechTic);
                sb.AppendLine("- Energy:         " + rec.PersonalityEnergy);
                sb.AppendLine("RULES:");
                sb.AppendLine("- These traits are PERMANENT for this person — they show up in EVERY conversation across the entire save.");
                sb.AppendLine("- Use the SPEECH TIC at LEAST ONCE per conversation — it's your verbal signature.");
                sb.AppendLine("- Let your PET TOPIC bleed into conversation when there's a natural opening.");
                sb.AppendLine("- The BACKSTORY shapes your worldview — never recite it like a bio, just let it color reactions (e.g. if backstory says 'recovering alcoholic', you decline a beer offer with weight).");
                sb.AppendLine("- The VERBOSITY pattern is how you SOUND — apply it to every line.");
                sb.AppendLine("- The TEMPERAMENT + ENERGY set your default vibe before the moment's mood overrides.");
                sb.AppendLine("- DON'T describe your personality out loud — let the player feel it through HOW you speak.");
                return sb.ToString();
            } catch { return ""; }
        }

        /// <summary>
        /// Computed here with a fixed formula, not string.GetHashCode, whose values are not
        /// guaranteed to stay the same between runs; e.g. "ab" gives 23*31+97=810, then
        /// 810*31+98=25208.
        /// </summary>
        private static int StableHash(string s) {
            // Matches the zero seed Generate uses for a missing fingerprint.
            if (string.IsNullOrEmpty(s)) return 0;
            int h = 23;
            // unchecked lets long strings overflow and wrap instead of throwing.
            foreach (char c in s) unchecked { h = h * 31 + c; }
            return h;
        }
    }
}
