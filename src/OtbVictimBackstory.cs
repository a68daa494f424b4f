/*
 * Builds and caches a randomly rolled backstory for each victim, keyed by a fingerprint string.
 * GetOrCreate is the only method that rolls a new dossier. It returns a cached one when present;
 * otherwise it rolls a notoriety tier first, derives the follower count and public persona from
 * that tier, draws the other fields from the static pools with one shared Random, and stores the
 * result. OneLineSummary and FullParagraph render a dossier as text, and the player token in the
 * prior-opinion line is resolved only at render time. ToXml and FromXml round-trip the whole cache
 * through short attribute names, and FromXml or Reset replace it wholesale.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace RaldaLia
{
    // Lazily-generated victim backstories. Every homicide victim gets a
    // unique dossier at first encounter: mother's name, kid + sibling
    // details, origin, signature quirk Marcus can roast ("Crip Chino",
    // "always rocked one bandana"), bodies behind, and a notoriety tier
    // that drives how loud the world reacts to the murder.
    //
    // Detail pools are intentionally generic so any random NPC reads as
    // plausibly a "born-and-raised LS rep."
    //
    // Stored by victim fingerprint so the same NPC always retains the
    // same dossier across reloads.
    internal static class OtbVictimBackstory
    {
        /// <summary>
        /// Read on every GetOrCreate call. When false, nothing is looked up, rolled or cached, and
        /// each call returns a fresh fallback with empty detail fields.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Saved as its integer value and cast back on load, so renumbering these members changes
        /// the tier that existing saves load with.
        /// </summary>
        public enum Notoriety
        {
            Nobody = 0,        // most victims (~70%) — generic NPC
            LocalFigure = 1,   // known on their block (~20%)
            Popular = 2,       // online-famous (~8%), big follower count
            Legend = 3         // around-the-state impact (~2%), legend tier
        }

        /// <summary>
        /// Plain mutable record. GetOrCreate hands out the cached instance itself, so a caller's
        /// changes to its fields show up in later lookups and saves.
        /// </summary>
        public sealed class Dossier
        {
            /// <summary>
            /// Holds the same value as the dictionary key. ToXml writes this field rather than the
            /// key, and FromXml uses it as the key again.
            /// </summary>
            public string Fingerprint;
            public string FullName;
            /// <summary>
            /// Becomes "OG" only when null, so an empty string is kept. OneLineSummary leads with
            /// it and returns it alone if formatting throws.
            /// </summary>
            public string Nickname;
            /// <summary>
            /// Rolled as 16 plus Next(23), which gives 16 to 38. Fallbacks and saves missing the
            /// attribute use 21.
            /// </summary>
            public int Age;
            /// <summary>
            /// Empty when PickSetTag does not recognise the gang name; both renderers then leave
            /// the set out.
            /// </summary>
            public string SetTag;            // "OG Ballas", "Front 60s", etc.
            /// <summary>
            /// A pool first name plus the victim's own last token. A random pool surname is used
            /// when the full name is empty or a single word.
            /// </summary>
            public string MotherName;
            /// <summary>
            /// Empty for about 45% of rolled victims; both renderers test for empty before printing
            /// it.
            /// </summary>
            public string KidLine;           // "had a 3-year-old daughter Kayla"
            /// <summary>
            /// Empty for about 30% of rolled victims; otherwise built by PickSiblingLine.
            /// </summary>
            public string SiblingLine;
            public string YearsOnBlock;
            public string SignatureDetail;   // "always rocked one bandana", etc.
            public string Origin;            // "Davis since birth", "Forum Drive raised", etc.
            /// <summary>
            /// MakeFallback does not set this field, so fallbacks default to Nobody.
            /// </summary>
            public Notoriety NotorietyTier;
            /// <summary>
            /// Zero for fallbacks, and FullParagraph drops the follower clause on zero.
            /// </summary>
            public int PriorOnlineFollowers; // simulated, plausibility-by-tier
            /// <summary>
            /// Null in fallbacks, as are the prior opinion and persona. FullParagraph skips null or
            /// empty values, and ToXml writes them as empty attributes.
            /// </summary>
            public string CauseOfDeathTheory;
            /// <summary>
            /// Stored with the raw {{P}} token so the handle current at render time is used;
            /// ResolvePlayerTokens does the substitution.
            /// </summary>
            public string PriorOpinionOnPlayer; // "thought {{P}} was overrated. tweeted it last month"
            public string PublicPersona;        // "drill rapper with 3 viral songs"
        }

        // ---- detail pools ----
        private static readonly string[] MOTHER_FIRSTS = new string[]
        {
            "Sherita","Tina","Aaliyah","Yvonne","Loretta","Diane","Vanessa",
            "Carmen","Lupita","Tasha","Latoya","Roxie","Mariana","Diana",
            "Pamela","Shirley","Beverly","Wanda","Brenda","Linda","Patricia",
            "Cynthia","Glenda","Stephanie","Monique","Yolanda","Lakesha",
            "Tameka","Nicole","Renee","Tracey","Sylvia","Dolores","Esther",
            "Inez","Constance","Felicia","Gladys","Maxine","Bernice","Lucille",
            "Mable","Doris","Geneva","Marlene","Janice","Wilma","Eunice",
            "Cora","Mattie"
        };

        /// <summary>
        /// Surnames for mothers, used only when the victim's own full name yields no last token;
        /// see LastFromFull.
        /// </summary>
        private static readonly string[] LASTS = new string[]
        {
            "Carter","Williams","Jackson","Brown","Davis","Wilson","Anderson",
            "Thomas","Robinson","Walker","Young","Allen","Wright","Green",
            "Hill","Campbell","Mitchell","Carter","Roberts","Phillips","Evans",
            "Turner","Diaz","Parker","Edwards","Collins","Stewart","Sanchez",
            "Morris","Rogers","Reed","Cook","Morgan","Bell","Murphy","Bailey",
            "Cooper","Rivera","Cox","Howard","Ward","Torres","Peterson",
            "Gray","Ramirez","James","Watson","Brooks"
        };

        /// <summary>
        /// Combined in PickKidLine with an age of 1 to 15 and a coin-flip daughter or son.
        /// </summary>
        private static readonly string[] KID_NAMES = new string[]
        {
            "Nayla","Amir","Kaylani","Jamal Jr","Aaliyah","Kingston","Saint",
            "Legend","Princess","Heaven","Royalty","Eternity","King","Messiah",
            "Empress","Phoenix","Cairo","Egypt","Genesis","Atlas","Bronx",
            "Memphis","Dakota","Tatum"
        };

        /// <summary>
        /// PickSiblingLine pairs one of these with a random tail from the next pool and an older or
        /// younger flag.
        /// </summary>
        private static readonly string[] SIBLING_FIRSTS = new string[]
        {
            "Marcus","Devon","Travis","DeShawn","Tre","Jamal","Marlon",
            "Tyrese","Reggie","Cedric","Andre","Maurice","Donte","Quincy",
            "Mike","Lonzo","Curtis","Lamar"
        };

        // Pairs role + status, e.g. "Marcus (in prison)".
        private static readonly string[] SIBLING_TAILS = new string[]
        {
            "in prison","doing 25","got out last year","still on the block",
            "moved to ATL","OD'd in 2024","killed in 2023","working at the docks",
            "at LSCC studying","in the army","on house arrest",
            "running with another set"
        };

        /// <summary>
        /// Becomes YearsOnBlock, which FullParagraph prints right after Origin.
        /// </summary>
        private static readonly string[] YEARS_LINES = new string[]
        {
            "in the streets since 13","gang banging since 14","jumped in at 15",
            "first body at 16","been hot since middle school","jumped in young",
            "been on the block since kindergarten","never knew nothing else"
        };

        /// <summary>
        /// One entry is picked uniformly per dossier and printed after "Signature:" in the
        /// paragraph.
        /// </summary>
        private static readonly string[] SIGNATURE_DETAILS = new string[]
        {
            "always rocked one bandana","never took the durag off",
            "kept a wallet pic of his mama","had his daughter's name tatted on his neck",
            "drove a beat-up Buccaneer","rode a sky-blue PCJ",
            "never left the block without his chain","always carried two phones",
            "was a switch in his car door","had a 30-round on him at all times",
            "ate at the same chicken spot every night","always had Backwoods in his pocket",
            "smoked Newports","drank the wettest 4","wore Chuck Taylors in red or blue only",
            "had a custom Glock with his nickname engraved","kept his bandana on the dash",
            "had a tattoo of his block's zip code","never trusted nobody outside the set",
            "ran with the OGs since he was 12","was the youngest with the trigger"
        };

        /// <summary>
        /// Origin phrase. It is shown in both the one-line summary and the paragraph.
        /// </summary>
        private static readonly string[] ORIGIN_LINES = new string[]
        {
            "Davis since birth","Forum Drive raised","Strawberry his whole life",
            "Grove Street til his momma got evicted","moved from Compton at 9",
            "from Carson originally","came up in Watts","Long Beach transplant",
            "from Inglewood, moved with his auntie","native of Grove",
            "from West Vinewood","raised in Mirror Park til his pops died"
        };

        /// <summary>
        /// FullParagraph prints the pick after "Timeline thinks:".
        /// </summary>
        private static readonly string[] CAUSE_THEORIES = new string[]
        {
            "gang debt — owed a heavy bag","snitch rumor going around",
            "personal beef over a girl","stepped on the wrong toes at the trap",
            "old beef from a few years back resurfaced","wrong place wrong time, walking through opp territory",
            "drug rip-off gone bad","social media beef boiled over",
            "set demoted him, he was on his way out","thought he was untouchable cause of his cousin",
            "ran his mouth on the wrong opp's brother","ratted on a homie in the feds case",
            "took someone's spot in the streets","killed someone's blood cousin in 22",
            "stole bricks from the connect"
        };

        // Random victim's prior opinion about the player. Some are pro,
        // some are anti, a few are neutral.
        private static readonly string[] PRIOR_OPINIONS = new string[]
        {
            "thought {{P}} was overrated. tweeted it last month",
            "used to ride with {{P}} back in '22. fell out over a bag",
            "called {{P}} a clown on live last summer",
            "{{P}} dissed his cousin on a track, never let it go",
            "subliminal'd {{P}} on his last IG post",
            "had no opinion on {{P}}. wrong place wrong time",
            "actually FOLLOWED {{P}}. fanboy turned opp",
            "took {{P}}'s girl in '23. been bad blood since",
            "said {{P}} was washed at the bbq last week",
            "warned {{P}} on twitter to stay out his hood",
            "neutral. {{P}} just caught him in the open",
            "old homie. fell out when {{P}} switched sets"
        };

        // Notoriety-tier-specific public persona bios.
        private static readonly string[] PERSONA_NOBODY = new string[]
        {
            "block soldier","weed runner","lookout","the homie's cousin",
            "block fixture","young in","lurk demon"
        };
        /// <summary>
        /// Each persona pool serves exactly one tier in PickPublicPersona, so the persona is chosen
        /// to match the rolled notoriety.
        /// </summary>
        private static readonly string[] PERSONA_LOCAL = new string[]
        {
            "trap house OG","local hustler","respected shooter","block captain",
            "go-to plug for the block","veteran on the corner"
        };
        /// <summary>
        /// Pool for the Popular tier.
        /// </summary>
        private static readonly string[] PERSONA_POPULAR = new string[]
        {
            "drill rapper with 3 viral songs","IG influencer with the block on lock",
            "young plug with city-wide connect",
            "internet famous shooter caught on multiple WSHH clips",
            "TikTok-popular gang OG","ran an IG account with 40k+ followers"
        };
        /// <summary>
        /// Pool for the Legend tier.
        /// </summary>
        private static readonly string[] PERSONA_LEGEND = new string[]
        {
            "city legend, been on the streets 20+ years",
            "drill scene icon, every kid on the block looks up to him",
            "the OG'S OG. multi-set respect from coast to coast",
            "platinum drill rapper, top 5 in LS",
            "rolled with the founding members of the set"
        };

        // ---- state ----
        private static readonly Random rng = new Random(Environment.TickCount + 911);

        // Fingerprint -> Dossier, so the same dead NPC across reloads gets
        // the same dossier.
        private static readonly Dictionary<string, Dossier> dossiers =
            new Dictionary<string, Dossier>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the cached dossier for the fingerprint, matched case-insensitively; otherwise it
        /// rolls and caches a new one. On a cache hit, gangName, fullName and nickname are ignored.
        /// An exception while rolling returns an uncached fallback, so the next call with the same
        /// fingerprint rolls again.
        /// </summary>
        public static Dossier GetOrCreate(string fingerprint, string gangName,
            string fullName, string nickname)
        {
            if (!Enabled) return MakeFallback(fingerprint, fullName, nickname);
            // A missing fingerprint gets a tick-count key, which is handed back only through the
            // returned dossier's Fingerprint field.
            if (string.IsNullOrEmpty(fingerprint))
                fingerprint = "anon-" + Math.Abs(Environment.TickCount).ToString();

            try
            {
                Dossier existing;
                // A null value stored under the key counts as a miss and is overwritten below.
                if (dossiers.TryGetValue(fingerprint, out existing) && existing != null)
                    return existing;

                // Roll notoriety tier: 70% Nobody, 20% LocalFigure, 8% Popular, 2% Legend
                int tierRoll = rng.Next(100);
                // rng.Next(100) gives 0..99, checked from rarest up: 0-1 is Legend, 2-9 Popular,
                // 10-29 LocalFigure and 30-99 Nobody. A roll of 7, for example, fails the first
                // test and lands in Popular.
                Notoriety tier;
                if (tierRoll < 2) tier = Notoriety.Legend;          // 2%
                else if (tierRoll < 10) tier = Notoriety.Popular;   // 8%
                else if (tierRoll < 30) tier = Notoriety.LocalFigure; // 20%
                else tier = Notoriety.Nobody;                       // 70%

                // Followers: bias by tier. Nobody has 30-429; LocalFigure 800-5.8k;
                // Popular 15k-100k; Legend 100k+.
                int followers;
                // Next(n) excludes n, so Legend gets 100,000-249,999, Popular 15,000-99,999,
                // LocalFigure 800-5,799 and Nobody 30-429. The ranges do not overlap.
                switch (tier)
                {
                    case Notoriety.Legend:       followers = 100000 + rng.Next(150000); break;
                    case Notoriety.Popular:      followers = 15000 + rng.Next(85000); break;
                    case Notoriety.LocalFigure:  followers = 800 + rng.Next(5000); break;
                    default:                     followers = 30 + rng.Next(400); break;
                }

                // Fields are drawn from the shared Random in initializer order. FullName and
                // Nickname fall back only on null, so an empty name stays empty.
                Dossier d = new Dossier
                {
                    Fingerprint = fingerprint,
                    FullName = fullName ?? "Unknown",
                    Nickname = nickname ?? "OG",
                    Age = 16 + rng.Next(23),
                    SetTag = PickSetTag(gangName),
                    MotherName = MOTHER_FIRSTS[rng.Next(MOTHER_FIRSTS.Length)] + " " +
                        (string.IsNullOrEmpty(fullName) ? LASTS[rng.Next(LASTS.Length)] : LastFromFull(fullName)),
                    KidLine = rng.Next(100) < 55 ? PickKidLine() : "",
                    SiblingLine = rng.Next(100) < 70 ? PickSiblingLine() : "",
                    YearsOnBlock = YEARS_LINES[rng.Next(YEARS_LINES.Length)],
                    SignatureDetail = SIGNATURE_DETAILS[rng.Next(SIGNATURE_DETAILS.Length)],
                    Origin = ORIGIN_LINES[rng.Next(ORIGIN_LINES.Length)],
                    NotorietyTier = tier,
                    PriorOnlineFollowers = followers,
                    CauseOfDeathTheory = PickCauseTheory(),
                    PriorOpinionOnPlayer = PickPriorOpinion(),
                    PublicPersona = PickPublicPersona(tier)
                };
                // Uses the indexer rather than Add, so a null entry under this key is replaced
                // without throwing.
                dossiers[fingerprint] = d;
                return d;
            }
            catch { return MakeFallback(fingerprint, fullName, nickname); }
        }

        // One-line summary of a dossier.
        public static string OneLineSummary(Dossier d)
        {
            // Joins "Nickname (Age)" with SetTag, Origin and KidLine when non-empty, separated by
            // " · ". With nickname N, age 24, no set, origin O and no kid, the result is "N (24) ·
            // O".
            if (d == null) return "";
            try
            {
                List<string> parts = new List<string>();
                parts.Add(d.Nickname + " (" + d.Age.ToString() + ")");
                if (!string.IsNullOrEmpty(d.SetTag)) parts.Add(d.SetTag);
                if (!string.IsNullOrEmpty(d.Origin)) parts.Add(d.Origin);
                if (!string.IsNullOrEmpty(d.KidLine)) parts.Add(d.KidLine);
                return string.Join(" · ", parts);
            }
            catch { return d.Nickname ?? ""; }
        }

        // Full paragraph describing a dossier.
        public static string FullParagraph(Dossier d)
        {
            // Appends clauses in a fixed order. Name, age, origin, years, mother and signature are
            // always written, while the set, kid, sibling, follower, persona, cause and opinion
            // clauses appear only when set. Returns empty on null or on any exception.
            if (d == null) return "";
            try
            {
                StringBuilder s = new StringBuilder();
                s.Append(d.FullName).Append(" aka ").Append(d.Nickname);
                s.Append(", ").Append(d.Age);
                if (!string.IsNullOrEmpty(d.SetTag)) s.Append(", reps ").Append(d.SetTag);
                s.Append(". ").Append(d.Origin).Append(", ").Append(d.YearsOnBlock).Append(".");
                s.Append(" Mother: ").Append(d.MotherName).Append(".");
                if (!string.IsNullOrEmpty(d.KidLine)) s.Append(" ").Append(d.KidLine).Append(".");
                if (!string.IsNullOrEmpty(d.SiblingLine))
                    s.Append(" Sibling: ").Append(d.SiblingLine).Append(".");
                s.Append(" Signature: ").Append(d.SignatureDetail).Append(".");
                // Appends the enum name for defined values, for example "Notoriety: Popular", not
                // the number.
                s.Append(" Notoriety: ").Append(d.NotorietyTier);
                // A count of zero, as in fallbacks, hides the follower clause; the closing period
                // follows either way.
                if (d.PriorOnlineFollowers > 0)
                    s.Append(" (~").Append(FormatThousands(d.PriorOnlineFollowers)).Append(" online followers)");
                s.Append(".");
                if (!string.IsNullOrEmpty(d.PublicPersona))
                    s.Append(" Public persona: ").Append(d.PublicPersona).Append(".");
                if (!string.IsNullOrEmpty(d.CauseOfDeathTheory))
                    s.Append(" Timeline thinks: ").Append(d.CauseOfDeathTheory).Append(".");
                // The stored opinion still carries its {{P}} token, which is replaced here with
                // the current handle.
                if (!string.IsNullOrEmpty(d.PriorOpinionOnPlayer))
                    s.Append(" Prior opinion on player: ")
                        .Append(ResolvePlayerTokens(d.PriorOpinionOnPlayer)).Append(".");
                return s.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Scales to one optional decimal with a K or M suffix: 15,432 becomes 15.4K, 250,000
        /// becomes 250K and 1,200,000 becomes 1.2M. Values under 1,000 print as-is, and the decimal
        /// separator follows the current culture.
        /// </summary>
        private static string FormatThousands(int n)
        {
            if (n >= 1000000) return (n / 1000000.0).ToString("0.#") + "M";
            if (n >= 1000) return (n / 1000.0).ToString("0.#") + "K";
            return n.ToString();
        }

        /// <summary>
        /// Lookup only, it never rolls. Returns null for an empty fingerprint or an unknown key;
        /// keys match case-insensitively.
        /// </summary>
        public static Dossier TryGet(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return null;
            Dossier d;
            return dossiers.TryGetValue(fingerprint, out d) ? d : null;
        }

        /// <summary>
        /// Copies the non-null cached dossiers, reverses the dictionary's enumeration order and
        /// keeps the first max. A max of 0 returns an empty list. Any exception returns whatever
        /// the list held at that point.
        /// </summary>
        public static List<Dossier> RecentDossiers(int max = 12)
        {
            List<Dossier> list = new List<Dossier>();
            try
            {
                foreach (KeyValuePair<string, Dossier> kv in dossiers)
                    if (kv.Value != null) list.Add(kv.Value);
                list.Reverse();
                if (list.Count > max) list.RemoveRange(max, list.Count - max);
            }
            catch { }
            return list;
        }

        // ---- helpers ----
        private static string LastFromFull(string fullName)
        {
            // Splits on single spaces and takes the last token, so "A B C" gives "C". A one-word
            // name gets a random pool surname instead.
            if (string.IsNullOrEmpty(fullName)) return LASTS[rng.Next(LASTS.Length)];
            string[] parts = fullName.Split(' ');
            if (parts.Length >= 2) return parts[parts.Length - 1];
            return LASTS[rng.Next(LASTS.Length)];
        }

        private static string PickSetTag(string gangName)
        {
            // Lower-cased with the invariant culture, so "Ballas" and "BALLAS" both match. Null
            // becomes empty and falls to the default, giving an empty tag.
            string g = (gangName ?? "").ToLowerInvariant();
            switch (g)
            {
                // Each Next bound is typed by hand and must equal its array's length. A smaller
                // bound leaves entries unreachable, and a larger one throws, which makes
                // GetOrCreate return a fallback.
                case "ballas": return new string[]{ "FF6","Front 60s","OFB","Kilo Tray","Rolling 90s","OG Ballas" }[rng.Next(6)];
                case "families": return new string[]{ "DNC","Forum Dr","Carson Block","Hood Starz","Grove St","OG Families" }[rng.Next(6)];
                case "vagos": return new string[]{ "EVL","South Side V","Hellbenders","Locos 13","Latinos 18" }[rng.Next(5)];
                case "marabunta": case "marabunta grande": return new string[]{ "MS-13","Locos Salva","Westside MS","Stoners 13" }[rng.Next(4)];
                case "aztecas": return new string[]{ "Azteca 13","Brown Pride","Mexican Mafia","Sur 13" }[rng.Next(4)];
                case "the lost mc": case "lost": return new string[]{ "Lost MC SoCal","Iron Brotherhood","Devil's Own","Hellions" }[rng.Next(4)];
                case "triads": return new string[]{ "Wei Cheng Triads","Cheng Family","14K","Sun Yee On" }[rng.Next(4)];
                default: return "";
            }
        }

        private static string PickKidLine()
        {
            string kid = KID_NAMES[rng.Next(KID_NAMES.Length)];
            // Next(15) gives 0..14, so ages run from 1 to 15.
            int age = 1 + rng.Next(15);
            return (rng.Next(2) == 0 ? "had a " + age.ToString() + "-year-old daughter " : "had a " + age.ToString() + "-year-old son ") + kid;
        }

        private static string PickSiblingLine()
        {
            string name = SIBLING_FIRSTS[rng.Next(SIBLING_FIRSTS.Length)];
            string tail = SIBLING_TAILS[rng.Next(SIBLING_TAILS.Length)];
            // Only the older or younger flag is random; the line always says brother, as in "older
            // brother N (in prison)".
            bool older = rng.Next(2) == 0;
            return (older ? "older brother " : "younger brother ") + name + " (" + tail + ")";
        }

        private static string PickCauseTheory()
        {
            return CAUSE_THEORIES[rng.Next(CAUSE_THEORIES.Length)];
        }

        private static string PickPriorOpinion()
        {
            string raw = PRIOR_OPINIONS[rng.Next(PRIOR_OPINIONS.Length)];
            // {{P}} resolved at render time when the player handle is known.
            return raw;
        }

        private static string PickPublicPersona(Notoriety tier)
        {
            // Matches the persona pool to the tier rolled in GetOrCreate. Any value outside the
            // three named cases, including Nobody, uses the Nobody pool.
            switch (tier)
            {
                case Notoriety.Legend: return PERSONA_LEGEND[rng.Next(PERSONA_LEGEND.Length)];
                case Notoriety.Popular: return PERSONA_POPULAR[rng.Next(PERSONA_POPULAR.Length)];
                case Notoriety.LocalFigure: return PERSONA_LOCAL[rng.Next(PERSONA_LOCAL.Length)];
                default: return PERSONA_NOBODY[rng.Next(PERSONA_NOBODY.Length)];
            }
        }

        /// <summary>
        /// Returns null or empty input unchanged and replaces every {{P}} occurrence with
        /// OtbTwitterFeed.PlayerHandle. A null handle falls back to a built-in default, and any
        /// exception returns the text untouched.
        /// </summary>
        public static string ResolvePlayerTokens(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            try
            {
                return raw.Replace("{{P}}", OtbTwitterFeed.PlayerHandle ?? "@choppa_frank");
            }
            catch { return raw; }
        }

        /// <summary>
        /// Builds a minimal dossier that is never cached. Its detail strings are empty, Age is 21,
        /// and tier, followers, cause, opinion and persona keep their defaults of Nobody, 0 and
        /// null.
        /// </summary>
        private static Dossier MakeFallback(string fp, string full, string nick)
        {
            return new Dossier
            {
                Fingerprint = fp ?? "",
                FullName = full ?? "Unknown",
                Nickname = nick ?? "OG",
                Age = 21,
                SetTag = "",
                MotherName = "",
                KidLine = "",
                SiblingLine = "",
                YearsOnBlock = "",
                SignatureDetail = "",
                Origin = ""
            };
        }

        /// <summary>
        /// Writes one D element per non-null cached dossier, with two-letter attributes, null
        /// strings as empty and the tier as its integer. FromXml reads the same names, so the two
        /// methods must change together. An exception stops the loop and returns the elements added
        /// so far.
        /// </summary>
        public static XElement ToXml()
        {
            XElement root = new XElement("VictimBackstory");
            try
            {
                foreach (KeyValuePair<string, Dossier> kv in dossiers)
                {
                    Dossier d = kv.Value;
                    if (d == null) continue;
                    root.Add(new XElement("D",
                        new XAttribute("fp", d.Fingerprint ?? ""),
                        new XAttribute("fn", d.FullName ?? ""),
                        new XAttribute("nk", d.Nickname ?? ""),
                        new XAttribute("ag", d.Age),
                        new XAttribute("st", d.SetTag ?? ""),
                        new XAttribute("mo", d.MotherName ?? ""),
                        new XAttribute("kd", d.KidLine ?? ""),
                        new XAttribute("sb", d.SiblingLine ?? ""),
                        new XAttribute("yr", d.YearsOnBlock ?? ""),
                        new XAttribute("sg", d.SignatureDetail ?? ""),
                        new XAttribute("or", d.Origin ?? ""),
                        new XAttribute("nt", (int)d.NotorietyTier),
                        new XAttribute("fl", d.PriorOnlineFollowers),
                        new XAttribute("cd", d.CauseOfDeathTheory ?? ""),
                        new XAttribute("po", d.PriorOpinionOnPlayer ?? ""),
                        new XAttribute("pp", d.PublicPersona ?? "")
                    ));
                }
            }
            catch { }
            return root;
        }

        /// <summary>
        /// Clears the cache first, even when x is null, then refills it from D elements. Elements
        /// without fp are skipped, and a later duplicate fp overwrites an earlier one,
        /// case-insensitively. Missing numbers default to age 21, tier 0 and 0 followers, and a
        /// malformed number stops loading, keeping the entries read before it.
        /// </summary>
        public static void FromXml(XElement x)
        {
            dossiers.Clear();
            if (x == null) return;
            try
            {
                foreach (XElement d in x.Elements("D"))
                {
                    string fp = (string)d.Attribute("fp") ?? "";
                    if (string.IsNullOrEmpty(fp)) continue;
                    dossiers[fp] = new Dossier
                    {
                        Fingerprint = fp,
                        FullName = (string)d.Attribute("fn") ?? "",
                        Nickname = (string)d.Attribute("nk") ?? "",
                        Age = (int?)d.Attribute("ag") ?? 21,
                        SetTag = (string)d.Attribute("st") ?? "",
                        MotherName = (string)d.Attribute("mo") ?? "",
                        KidLine = (string)d.Attribute("kd") ?? "",
                        SiblingLine = (string)d.Attribute("sb") ?? "",
                        YearsOnBlock = (string)d.Attribute("yr") ?? "",
                        SignatureDetail = (string)d.Attribute("sg") ?? "",
                        Origin = (string)d.Attribute("or") ?? "",
                        NotorietyTier = (Notoriety)((int?)d.Attribute("nt") ?? 0),
                        PriorOnlineFollowers = (int?)d.Attribute("fl") ?? 0,
                        CauseOfDeathTheory = (string)d.Attribute("cd") ?? "",
                        PriorOpinionOnPlayer = (string)d.Attribute("po") ?? "",
                        PublicPersona = (string)d.Attribute("pp") ?? ""
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops every cached dossier, so later GetOrCreate calls roll fresh ones even for
        /// fingerprints seen before.
        /// </summary>
        public static void Reset()
        {
            try { dossiers.Clear(); } catch { }
        }
    }
}
