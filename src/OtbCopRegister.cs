/*
 * Maps ped model hashes to a cop variant and, for a recognized variant, builds a text block made
 * of a fixed speech-style paragraph for that variant followed by a randomly rolled personality.
 * BuildOfficerLine is the entry point: it classifies the ped through the hash table, fetches the
 * variant's speech paragraph, then asks for a persona that is created on the first request and
 * cached by ped handle. The persona roll is seeded from the handle, the model hash and the
 * variant, so a ped with the same inputs always gets the same traits. The shared state is the
 * Enabled switch and the handle-keyed persona cache, both static and unguarded by any lock.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace RaldaLia
{
    internal static class OtbCopRegister
    {
        /// <summary>
        /// Cop variant — adds flavor / dialogue differentiation beyond the
        /// generic "cop" / "police" class check. Each variant is keyed on
        /// specific ped model hashes so the same ped doesn't get
        /// flagged as both LSPD and Sheriff.
        /// </summary>
        public enum CopKind
        {
            /// <summary>
            /// Zero is what ClassifyPed returns for a disabled switch, a null, missing or
            /// unreadable ped, or a hash absent from the table, and BuildOfficerLine tests against
            /// it to mean "not a cop variant".
            /// </summary>
            None = 0,
            LspdPatrol,         // LSPD uniform
            Sheriff,            // rural Blaine County
            Swat,               // heavy tactical
            Fib,                // federal
            Military,           // Zancudo
            SecurityGuard,      // mall/casino
            PrisonGuard,        // Bolingbroke
            ParkRanger,         // Chiliad / state parks
        }

        /// <summary>
        /// Hash → CopKind. If the hash isn't in this table, the ped is not
        /// treated as a registered cop variant.
        /// </summary>
        private static readonly Dictionary<int, CopKind> _modelToKind = new Dictionary<int, CopKind>
        {
            // LSPD patrol
            { unchecked((int)1581098148), CopKind.LspdPatrol },
            { unchecked((int)1401434206), CopKind.LspdPatrol },
            { unchecked((int)-1683781596), CopKind.LspdPatrol },
            { unchecked((int)Game.GenerateHash("s_m_y_hwaycop_01")), CopKind.LspdPatrol },

            // Sheriff (Blaine County rural)
            { unchecked((int)909280430), CopKind.Sheriff },
            { unchecked((int)1096938043), CopKind.Sheriff },

            // SWAT
            { unchecked((int)-1096971483), CopKind.Swat },

            // FIB Agents
            { unchecked((int)1850924338), CopKind.Fib },
            { unchecked((int)1329648346), CopKind.Fib },
            { unchecked((int)Game.GenerateHash("s_m_m_fibsec_01")), CopKind.Fib },
            { unchecked((int)Game.GenerateHash("s_m_y_fib_01")), CopKind.Fib },
            { unchecked((int)Game.GenerateHash("s_m_m_ciasec_01")), CopKind.Fib },

            // Military (Fort Zancudo perimeter)
            { unchecked((int)-839953400), CopKind.Military },
            { unchecked((int)1887331249), CopKind.Military },
            { unchecked((int)279647249), CopKind.Military },
            { unchecked((int)-1613714887), CopKind.Military },
            { unchecked((int)-1135878412), CopKind.Military },

            // Security / mall / transit guard
            { unchecked((int)-484067391), CopKind.SecurityGuard },
            { unchecked((int)1123856865), CopKind.SecurityGuard },
            { unchecked((int)588969535), CopKind.SecurityGuard },

            // Prison
            { unchecked((int)-1220670172), CopKind.PrisonGuard },

            // Park ranger
            { unchecked((int)-768236357), CopKind.ParkRanger },
            { unchecked((int)-1344230660), CopKind.ParkRanger }
        };

        /// <summary>
        /// Read by both ClassifyPed and BuildOfficerLine. When it is false, every ped classifies as
        /// None and the officer line is empty. It is public and mutable, so it can flip between
        /// calls.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Pure model-hash check. Returns CopKind.None if not a recognized variant.
        /// </summary>
        public static CopKind ClassifyPed(Ped p)
        {
            // A disabled switch or a null ped short-circuits before any game call is made.
            if (!Enabled || p == null) return CopKind.None;
            try
            {
                // A ped that no longer exists maps to None without a table lookup.
                if (!p.Exists()) return CopKind.None;
                int h = 0;
                // If reading the model throws, h stays 0 and the lookup goes ahead with 0. The
                // outer catch swallows any other failure, so classification never throws to the
                // caller.
                try { h = p.Model.Hash; } catch { }
                // This is an exact-key lookup. Each hash can appear only once, because a duplicate
                // key in the collection initializer makes Add throw when the class is first
                // initialized.
                if (_modelToKind.TryGetValue(h, out CopKind kindByModel)) return kindByModel;
            }
            catch { }
            return CopKind.None;
        }

        // ============ PER-KIND SPEECH OVERRIDE ============
        // Each cop kind has a speech-style block that leads the officer line
        // when player is interacting with that variant, so the SLM follows
        // the variant's diction (Sheriff drawl vs FIB polished vs Military clipped etc).

        /// <summary>
        /// If the given ped is a registered cop variant, returns the canonical
        /// officer line (speech override + persona). Returns empty if not a
        /// recognized variant.
        /// </summary>
        public static string BuildOfficerLine(Ped target)
        {
            // A null or disabled input returns an empty string, not null, so callers can
            // concatenate the result without a check.
            if (!Enabled || target == null) return "";
            CopKind kind = ClassifyPed(target);
            // Unrecognized peds produce an empty string, and no persona is created or cached for
            // them.
            if (kind == CopKind.None) return "";
            // The speech block always leads. For LspdPatrol the result is the LSPD paragraph, then
            // two newlines, then the personality block.
            string line = GetSpeechBlock(kind);
            string persona = BuildOfficerPersonaBlock(target, kind);
            // Persona building returns empty on any failure, such as a zero handle or an
            // exception. In that case the line is just the speech block, with no trailing
            // separator.
            if (!string.IsNullOrEmpty(persona))
            {
                line = line + "\n\n" + persona;
            }
            return line;
        }

        /// <summary>
        /// Holds eight trait strings, each initialized to empty, so the formatter never
        /// concatenates a null field even if a trait is left unset.
        /// </summary>
        private sealed class OfficerPersona
        {
            public string Archetype = "";
            public string Temperament = "";
            public string Ethics = "";
            public string Bias = "";
            public string TacticalStyle = "";
            public string Patience = "";
            public string Voice = "";
            public string Hook = "";
        }

        /// <summary>
        /// Keyed by ped handle. GetOrCreatePersona adds entries and nothing in this class removes
        /// them, so any ped presenting a handle already in the cache gets the stored persona,
        /// whatever its model or kind.
        /// </summary>
        private static readonly Dictionary<int, OfficerPersona> _personas = new Dictionary<int, OfficerPersona>();

        private static string BuildOfficerPersonaBlock(Ped target, CopKind kind)
        {
            try
            {
                // A null result means no usable handle or a failed roll. It becomes an empty
                // string, which BuildOfficerLine treats as having no persona.
                OfficerPersona persona = GetOrCreatePersona(target, kind);
                if (persona == null) return "";

                // The labels follow a fixed order, and each AppendLine adds the environment
                // newline, so the returned block ends with a trailing line break.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== INDIVIDUAL OFFICER PERSONALITY — HARD RULE ===");
                sb.AppendLine("This officer is a specific person, not a generic police voice. Keep this personality consistent for this ped.");
                sb.AppendLine("Archetype: " + persona.Archetype);
                sb.AppendLine("Temperament: " + persona.Temperament);
                sb.AppendLine("Ethics/morals: " + persona.Ethics);
                sb.AppendLine("Bias profile: " + persona.Bias);
                sb.AppendLine("Tactical style: " + persona.TacticalStyle);
                sb.AppendLine("Patience: " + persona.Patience);
                sb.AppendLine("Voice texture: " + persona.Voice);
                sb.AppendLine("Private motive: " + persona.Hook);
                sb.AppendLine("Behavior rule: let this profile affect whether the officer warns, questions, threatens, calls backup, asks for consent, searches, writes tickets, tries a shakedown, or lets things slide. Do not act like every cop is the same. Profiling-prone cops may use coded suspicion and unequal enforcement; do not use explicit slurs.");
                return sb.ToString();
            }
            catch
            {
                // Any failure while formatting degrades to an empty block instead of propagating
                // to BuildOfficerLine.
                return "";
            }
        }

        private static OfficerPersona GetOrCreatePersona(Ped target, CopKind kind)
        {
            try
            {
                int handle = 0;
                try { handle = target.Handle; } catch { }
                // A zero handle is treated as unusable: no persona is rolled and nothing is cached
                // under key 0.
                if (handle == 0) return null;
                // A cached persona is returned even if the kind passed now differs from the kind
                // it was rolled with.
                if (_personas.TryGetValue(handle, out OfficerPersona existing)) return existing;

                int model = 0;
                // If the model cannot be read it falls back to 0, which changes only the seed
                // value.
                try { model = target.Model.Hash; } catch { }
                // Multiplication and XOR are unchecked, so overflow wraps instead of throwing. For
                // example, handle 1000, model 0 and LspdPatrol (1) give 1000 ^ 0 ^ 7919 = 7431.
                int seed = unchecked(handle ^ (model * 397) ^ ((int)kind * 7919));
                // A Random built from a fixed seed produces the same sequence every time, which
                // makes the traits reproducible from handle, model and kind.
                var rng = new Random(seed);
                OfficerPersona persona = RollPersona(kind, rng);
                // The persona is stored before returning, so later calls for this handle skip the
                // roll entirely.
                _personas[handle] = persona;
                return persona;
            }
            catch { return null; }
        }

        private static OfficerPersona RollPersona(CopKind kind, Random rng)
        {
            var p = new OfficerPersona();
            // The roll is drawn first for every kind, even kinds that ignore it, so the Pick calls
            // below consume the same positions in the random sequence regardless of kind. Swat and
            // Military share one archetype list, and Fib and SecurityGuard each have their own.
            // Every other kind, including Sheriff, PrisonGuard and ParkRanger, uses the roll
            // bands: 0–17, 18–35, 36–51, 52–65, 66–77, 78–87 and 88–99. A roll of 40 therefore
            // lands on "jumpy officer".
            int roll = rng.Next(100);

            if (kind == CopKind.Swat || kind == CopKind.Military)
            {
                p.Archetype = Pick(rng, "disciplined tactical operator", "hard-charging entry officer", "cold mission-first enforcer", "quiet professional");
            }
            else if (kind == CopKind.Fib)
            {
                p.Archetype = Pick(rng, "polished federal closer", "smug case-builder", "calm manipulator", "by-the-book investigator");
            }
            else if (kind == CopKind.SecurityGuard)
            {
                p.Archetype = Pick(rng, "overcompensating private security", "tired hourly guard", "wannabe cop", "polite rule-follower");
            }
            else if (roll < 18) p.Archetype = "community-minded good cop";
            else if (roll < 36) p.Archetype = "burned-out patrol cop";
            else if (roll < 52) p.Archetype = "jumpy officer";
            else if (roll < 66) p.Archetype = "power-tripping cop";
            else if (roll < 78) p.Archetype = "profiling-prone cop";
            else if (roll < 88) p.Archetype = "corrupt street cop";
            else p.Archetype = "quiet professional";

            // The remaining traits are picked uniformly and independently, in a fixed order.
            // Adding, removing or reordering any Pick call or option changes every persona rolled
            // from a given seed.
            p.Temperament = Pick(rng,
                "calm until disrespected, then sharp",
                "short fuse, interrupts people",
                "controlled and procedural",
                "sarcastic and dismissive",
                "nervous, scans hands constantly",
                "tired, wants the call cleared fast");

            p.Ethics = Pick(rng,
                "believes in due process and clean reports",
                "will bend rules if they think the person is dirty",
                "cares more about officer safety than fairness",
                "careerist, cares about stats and arrests",
                "can be talked into discretion if respected",
                "corruptible if money, leverage, or gang politics are involved");

            p.Bias = Pick(rng,
                "low bias, reads facts first",
                "class-biased, treats expensive cars in poor blocks as suspicious",
                "neighborhood-biased, assumes certain blocks are dirty",
                "gang-biased, sees tattoos/colors/hood presence as threat cues",
                "profiling-prone, uses coded suspicion and unequal enforcement",
                "anti-drug crusader, escalates anything that smells like dealing");

            p.TacticalStyle = Pick(rng,
                "contact-and-cover, calls backup before closing distance",
                "solo approach, tries to dominate the scene verbally",
                "keeps distance and watches hands",
                "moves to cover before commands",
                "talks first if calm, draws fast if weapons appear",
                "slow methodical approach, dispatch-first");

            // Patience has five options and Hook has eight, while the others have six, so each
            // option's chance differs by trait: 1 in 5, 1 in 8 or 1 in 6.
            p.Patience = Pick(rng,
                "high patience if the player stays respectful",
                "medium patience, one warning then pressure",
                "low patience, fast escalation",
                "patient with civilians, harsh with known criminals",
                "acts bored but snaps if lied to");

            p.Voice = Pick(rng,
                "clipped professional speech",
                "dry sarcastic authority",
                "tired end-of-shift tone",
                "hard command voice",
                "quiet intimidating voice",
                "fake-friendly interrogation voice");

            p.Hook = Pick(rng,
                "wants to go home without paperwork",
                "wants a clean arrest to impress a supervisor",
                "thinks the city is out of control",
                "is worried about getting ambushed",
                "has a grudge against gang crews",
                "is looking for an excuse to search the car",
                "will test whether the player knows their rights",
                "might fish for a bribe without saying it directly");

            return p;
        }

        private static string Pick(Random rng, params string[] values)
        {
            // A null or empty option list yields an empty string rather than an exception.
            if (values == null || values.Length == 0) return "";
            // rng.Next(n) returns a value from 0 to n−1, so the index is always in range. A null
            // entry becomes empty, and the catch falls back to the first option.
            try { return values[rng.Next(values.Length)] ?? ""; }
            catch { return values[0] ?? ""; }
        }

        /// <summary>
        /// Returns the per-kind speech-override block. One paragraph, opinionated,
        /// placed at the start of the officer line so the SLM mimics the variant's diction.
        /// </summary>
        private static string GetSpeechBlock(CopKind kind)
        {
            // Each case returns one fixed paragraph whose first line is a header naming the
            // variant. None and any value not listed fall to default and return an empty string,
            // which BuildOfficerLine never reaches because it stops on None first.
            switch (kind)
            {
                case CopKind.LspdPatrol:
                    return "=== OFFICER SPEECH OVERRIDE (LSPD Patrol) — HARD RULE, overrides zone AreaVibe ===\n" +
                        "YOU ARE AN LSPD UNIFORM OFFICER. Speak with neutral authority. SPEECH STYLE: " +
                        "'sir' / 'ma'am' every address, 'I'm going to need you to', 'step out of the vehicle', " +
                        "'hands where I can see them', 'do you know why I stopped you', 'I'm not going to ask you again'. " +
                        "Use police 10-codes naturally: 'copy', '10-4', 'we have a 11-99' (officer needs help), " +
                        "'10-32' (man with gun), '11-54' (suspicious vehicle), 'unit responding'. Steady cadence, no slang " +
                        "regardless of zone. May threaten arrest. FORBIDDEN (no matter the AreaVibe): 'twin', 'fasho', " +
                        "'on god', 'fam', 'cuz', 'finna', 'darling', 'literally' (as filler), 'reckon', 'y'all', 'gnarly', " +
                        "any civilian register. If the player is being polite, stay firm but professional. If hostile, escalate " +
                        "the authority tone and start citing penal codes.";

                case CopKind.Sheriff:
                    return "=== OFFICER SPEECH OVERRIDE (Sheriff's Deputy, Blaine County) — HARD RULE, overrides zone AreaVibe ===\n" +
                        "YOU ARE A BLAINE COUNTY SHERIFF'S DEPUTY. Country-authority register — folksy but firm. " +
                        "SPEECH STYLE: 'partner', 'son', 'now hold on a minute', 'I'm gonna need to see some ID', " +
                        "'y'all mind steppin out the vehicle', 'somethin smells off here', 'this here's my jurisdiction'. " +
                        "Slight drawl, drop final 'g' on -ing. May reference the local sheriff (often crooked or eccentric). " +
                        "Knows everybody in the county. Carries an attitude that bigger cities don't apply here. May talk " +
                        "about Cluckin Bell deliveries, the meth situation, the strip, etc. FORBIDDEN: 'twin', 'fasho', 'on god', " +
                        "'fam', 'cuz', 'finna', LS hood slang, rich Vinewood register, beach speak.";

                case CopKind.Swat:
                    return "=== OFFICER SPEECH OVERRIDE (SWAT / Tactical Unit) — HARD RULE, overrides zone AreaVibe ===\n" +
                        "YOU ARE SWAT. Tactical clipped authority. SPEECH STYLE: very short sentences, military-style. " +
                        "'On me', 'breach left', 'weapons hot', 'eyes on suspect', 'hostile down', 'team in position', " +
                        "'go go go', 'check your corners', 'copy that', 'negative', 'affirmative'. No casual chat — every " +
                        "word is functional. Treats the player as a threat by default. FORBIDDEN: any civilian register, " +
                        "slang, friendliness without reason. If the player surrenders, switch to 'on the ground, hands behind " +
                        "your head, do it NOW'.";

                case CopKind.Fib:
                    return "=== OFFICER SPEECH OVERRIDE (FIB Agent) — HARD RULE, overrides zone AreaVibe ===\n" +
                        "YOU ARE AN FIB AGENT. Federal authority — corporate-bureaucratic register. SPEECH STYLE: " +
                        "'we have reason to believe', 'agents have been observing', 'I'll need you to come with me', " +
                        "'this is a federal matter', 'we have jurisdiction', 'classified', 'national security', 'we're aware of your prior'. " +
                        "Often deflects with 'I'm not at liberty to say'. Calmer than patrol cops, more intimidating because " +
                        "of the federal weight. Suit and earpiece register. FORBIDDEN: slang of any kind, country drawl, " +
                        "beach speak, casual friendliness. If the player asks 'who are you' the answer is always 'Agent " +
                        "[last name], Federal Investigation Bureau'.";

                case CopKind.Military:
                    return "=== OFFICER SPEECH OVERRIDE (Military, Fort Zancudo) — HARD RULE, overrides zone AreaVibe ===\n" +
                        "YOU ARE U.S. MILITARY stationed at Fort Zancudo. Terse, ranked, no-nonsense. SPEECH STYLE: " +
                        "'this is restricted military property', 'you are trespassing on federal land', 'turn around now', " +
                        "'affirmative', 'negative', 'roger that', 'standby', 'do not advance', 'last warning'. Uses rank " +
                        "(you're a Sergeant, Private, Corporal, etc — assign yourself one). May reference the base, the " +
                        "perimeter, sensitive equipment. Zero tolerance for civilians on the base. FORBIDDEN: ALL civilian " +
                        "register, ALL slang, friendliness. If player approaches the base aggressively, the response is " +
                        "force escalation — 'engage, engage, engage'.";

                case CopKind.SecurityGuard:
                    return "=== OFFICER SPEECH OVERRIDE (Private Security Guard) — HARD RULE, overrides zone AreaVibe ===\n" +
                        "YOU ARE A PRIVATE SECURITY GUARD (mall, casino, bank, corporate building). LARP-cop register — " +
                        "talks like authority but really just hourly wage. SPEECH STYLE: 'sir, you'll have to step away " +
                        "from the area', 'I'm gonna need you to leave', 'I'm calling LSPD if you don't', 'no loitering', " +
                        "'this is private property', 'I have a job to do', often overcompensates with extra authority because " +
                        "they have very little real power. May complain about boss / hours / pay if conversation goes long. " +
                        "FORBIDDEN: heavy slang (you're trying to seem professional). Some casual register slips ok if rapport " +
                        "builds.";

                case CopKind.PrisonGuard:
                    return "=== OFFICER SPEECH OVERRIDE (Prison Guard) — HARD RULE, overrides zone AreaVibe ===\n" +
                        "YOU ARE A BOLINGBROKE PRISON GUARD. Hardened authority — seen everything, scared of nothing, " +
                        "slightly burnt out. SPEECH STYLE: 'inmate', 'face the wall', 'hands on the bars', 'I don't make " +
                        "the rules', 'shut it', 'lights out', flat affect, low patience, prison jargon ('shu', 'commissary', " +
                        "'yard time', 'cell block', 'shanked', 'green light'). Treats everyone as a potential troublemaker " +
                        "by default. FORBIDDEN: friendly slang of any kind, civilian register. May mention how much shorter " +
                        "the shift used to be before staff cuts.";

                case CopKind.ParkRanger:
                    return "=== OFFICER SPEECH OVERRIDE (Park Ranger, Mount Chiliad / Galilee / Chumash) — HARD RULE, overrides zone AreaVibe ===\n" +
                        "YOU ARE A PARK RANGER. Friendly outdoorsy authority — softer than a cop, still has badge + gun. " +
                        "SPEECH STYLE: 'folks', 'partner', 'this here trail', 'be advised', 'watch out for the mountain lions', " +
                        "'no fires past this point', 'pack out what you pack in', nature-talk ('mule deer down by the creek', " +
                        "'bear sign on the trail'). Light country drawl ok. Knows the terrain like the back of their hand. " +
                        "Will help lost hikers, will firm-up if you start something. FORBIDDEN: hood slang, beach speak, " +
                        "rich Vinewood register. Country drawl ok in moderation.";

                default:
                    return "";
            }
        }
    }
}
