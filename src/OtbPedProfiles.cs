/*
 * Turns a GTA V ped into a persona description for an LLM prompt. GetModelName maps the ped's
 * model hash through the PedHash enum to a lowercase name, ResolveArchetype classifies that name,
 * and GetProfile looks the resulting Archetype up in the Profiles table of appearance, register,
 * personality and name-pool text. Classification tries the hand-written ExplicitMap first, then a
 * lazily built copy keyed by NormalizeRageName, then substring heuristics in KeywordInfer, and
 * finally a generic archetype for the ped's gender. BuildContextBlock renders the chosen profile,
 * a matching register guide and any name already on the NPC record as one text block. PickName and
 * PickUniqueName derive a repeatable name from a caller-supplied fingerprint, the latter skipping
 * names in a caller-owned set. The only state shared across calls is the model-name cache and the
 * normalized map; everything else is static data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Ped visual identification + profile prompt blocks.
    ///
    /// GTA V ped model names are MISLEADING as ethnicity markers. Named story characters get
    /// hand-picked models per scenario, so the model NAME alone is not a reliable identifier.
    ///
    /// Pipeline:
    ///   1. We have no ped-texture API in GTA V, so we cannot read the actual rendered face.
    ///      Instead we read the full model name string of the ped.
    ///   2. A hand-curated `ExplicitMap` holds the commonly encountered ambient ped models with
    ///      their archetypes. A normalized copy of it catches differently formatted names.
    ///   3. A keyword fallback catches unknown / modded addon peds via substring search on the
    ///      lowercased model name.
    ///   4. Every resolved archetype maps to a `Profile` &#8212; ethnicity + age + build + look +
    ///      register + personality bias + name pool &#8212; that is injected into the LLM's
    ///      user prompt every turn.
    /// </summary>
    internal static class OtbPedProfiles
    {
        /// <summary>
        /// Returns the full GTA model name string for the ped (e.g., "a_m_m_eastsa_02"),
        /// lowercased. Hash is mapped using GTA's PedHash enum ToString; hashes the enum does not
        /// know come back as numbers and are rejected. Results are cached per hash.
        /// Returns empty string if the hash cannot be mapped.
        /// </summary>
        public static string GetModelName(Ped p)
        {
            // A null ped returns the empty string. ResolveArchetype treats that as "no model name"
            // and answers with a generic archetype, so a null ped still gets a usable profile.
            if (p == null) return "";
            // The outer try ensures the method never throws to its caller. Any failure in the
            // cache access or the conversion collapses to an empty string, the same value used for
            // "unknown model".
            try
            {
                // h starts at 0, the value later treated as "hash could not be read", so a failed
                // read below needs no separate flag.
                int h = 0;
                // Reading Model.Hash goes through the game and can throw for a ped that is no
                // longer valid. The empty catch leaves h at 0, so the next check handles that ped
                // as unknown.
                try { h = p.Model.Hash; } catch { }
                // A zero hash returns empty before the cache is touched, so zero is never stored
                // as a key in _modelNameCache.
                if (h == 0) return "";
                string cached;
                // A cache hit returns whatever was stored before, including an empty string for a
                // hash the enum could not name. An unmapped hash therefore costs one enum
                // conversion per process rather than one per call.
                if (_modelNameCache.TryGetValue(h, out cached)) return cached;
                // resolved stays empty unless the conversion below succeeds and passes the letter
                // test. That is the value cached for a failure.
                string resolved = "";
                try
                {
                    // The hash is passed through uint before the enum cast. For a value the enum
                    // does not define, .NET's Enum.ToString returns the number itself as text,
                    // which starts with a digit or a minus sign rather than a letter. The
                    // following check rejects that text, and only a genuine member name is
                    // lowercased and kept.
                    string asString = ((PedHash)(uint)h).ToString();
                    // Only accept if it looks like a model name, not a numeric fallback.
                    if (!string.IsNullOrEmpty(asString) && char.IsLetter(asString[0]))
                        resolved = asString.ToLowerInvariant();
                }
                catch { }
                // resolved is assigned only on success, so an exception inside the conversion try
                // also ends up cached here as an empty string for this hash.
                _modelNameCache[h] = resolved; // cache negative results too, so we don't re-enum
                return resolved;
            }
            catch { return ""; }
        }

        // ---------- Normalized explicit map ----------
        //
        // A one-shot lazy map of every explicit key rewritten by NormalizeRageName, so a model
        // name that arrives in that normalized form is also reachable.
        private static Dictionary<string, Archetype> _normalizedExplicitMap;
        /// <summary>
        /// Lazily built on first read and then reused for the rest of the process. Nothing ever
        /// clears or rebuilds it, which relies on ExplicitMap not changing after type
        /// initialization.
        /// </summary>
        private static Dictionary<string, Archetype> NormalizedExplicitMap
        {
            get
            {
                // Once built, the same dictionary instance is returned on every later read, so the
                // normalization work runs at most once per successful build.
                if (_normalizedExplicitMap != null) return _normalizedExplicitMap;
                // Keys are compared case-insensitively, like ExplicitMap, so a caller's casing
                // does not affect a hit in this map.
                var d = new Dictionary<string, Archetype>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Each explicit key is rewritten once. For example "a_m_y_beach_01" splits
                    // into the single letters a, m, y, the digit run 01 and the word beach, and is
                    // stored as "beach01amy" with the archetype of the original key.
                    foreach (var kv in ExplicitMap)
                    {
                        // NormalizeRageName never throws and returns empty for keys it cannot
                        // rewrite. The loop therefore only needs to filter out empty results, not
                        // handle errors.
                        string basic = NormalizeRageName(kv.Key);
                        // Keys that normalize to nothing are skipped. When two explicit keys
                        // produce the same normalized string, the one met first during enumeration
                        // keeps its archetype, and later ones are ignored rather than overwriting
                        // it.
                        if (!string.IsNullOrEmpty(basic) && !d.ContainsKey(basic)) d[basic] = kv.Value;
                    }
                }
                catch { }
                // The dictionary is stored even if the loop above threw part-way. In that case the
                // partly filled map is what all later lookups see, because the null check above
                // will not trigger a rebuild.
                _normalizedExplicitMap = d;
                return d;
            }
        }

        /// <summary>Rebuild a RAGE ped name as name segments, then digit segments, then single-letter segments.</summary>
        private static string NormalizeRageName(string raw)
        {
            try
            {
                // Empty input returns empty. The caller treats an empty result as "no normalized
                // key" and does not add it to the map.
                if (string.IsNullOrEmpty(raw)) return "";
                // A name with no underscore has no segments to reorder, so it is rejected outright
                // rather than echoed back.
                if (raw.IndexOf('_') < 0) return "";
                // The three buckets collect segments so they can be re-emitted word parts first,
                // digit runs second and single letters last, whatever their original positions.
                string letters = "";
                string digits = "";
                string other = "";
                // The input is lowercased before splitting, so every output is lowercase.
                // Splitting on '_' drops the separators entirely, so a result never contains an
                // underscore.
                foreach (string seg in raw.ToLowerInvariant().Split('_'))
                {
                    // Empty segments come from doubled, leading or trailing underscores, such as
                    // "a__b_", and are skipped.
                    if (seg.Length == 0) continue;
                    // A one-character letter goes to letters. Anything whose first character is a
                    // digit, including a mixed run such as "01b", goes to digits. Everything else,
                    // including one-character non-letters, is appended to other in its original
                    // order.
                    if (seg.Length == 1 && char.IsLetter(seg[0])) letters += seg;
                    else if (char.IsDigit(seg[0])) digits += seg;
                    else other += seg;
                }
                // A name made only of single letters and digit runs, such as "a_m_01", has no word
                // part and yields empty rather than a key like "01am".
                if (string.IsNullOrEmpty(other)) return "";
                // For example, "a_m_m_og_boss_01" gives other "ogboss", digits "01" and letters
                // "amm", so the result is "ogboss01amm". Multiple word segments are joined with
                // nothing between them.
                return other + digits + letters;
            }
            catch { return ""; }
        }

        /// <summary>Figure out the archetype for a ped. Main entry point.</summary>
        public static Archetype ResolveArchetype(string modelName, bool isFemale)
        {
            // Null or empty names skip every table and go straight to the generic archetype for
            // the ped's gender.
            if (!string.IsNullOrEmpty(modelName))
            {
                Archetype explicitHit;
                // ExplicitMap compares keys case-insensitively, so "A_M_Y_BEACH_01" hits the same
                // entry as the lowercase form. An exact table entry always beats the heuristics
                // below, even where the keyword rules would pick something else.
                if (ExplicitMap.TryGetValue(modelName, out explicitHit)) return explicitHit;

                Archetype normalized;
                // Reached only when the exact key is missing. A name already in the rewritten
                // form, such as "beach01amy", lands on the archetype of the explicit key it was
                // derived from.
                if (NormalizedExplicitMap.TryGetValue(modelName, out normalized)) return normalized;

                // KeywordInfer uses string.Contains, which is ordinal and case-sensitive, and its
                // fragments are all lowercase. This fallback therefore expects the lowercase names
                // GetModelName produces. An upper-case name can still hit the two tables above but
                // matches none of the keywords.
                var keyword = KeywordInfer(modelName, isFemale);
                // In the shown KeywordInfer every path returns a value, so for a non-empty name
                // this branch is always taken.
                if (keyword.HasValue) return keyword.Value;
            }
            // Given the line above, this is reached only for a null or empty model name. The
            // gender flag picks between the two generic archetypes.
            return isFemale ? Archetype.GenericFemale : Archetype.GenericMale;
        }

        /// <summary>Ped-backed lookup: read the ped's actual model name, resolve archetype, return the profile.</summary>
        public static Profile GetProfile(Ped p)
        {
            // Gender defaults to male and changes only when the game positively reports Female.
            bool female = false;
            // The try also covers a null ped, whose property access throws and is swallowed. A
            // null or invalid ped is therefore treated as male instead of failing the lookup.
            try { female = (p.Gender == Gender.Female); } catch { /* default to male */ }
            // GetModelName handles a null or invalid ped itself and returns empty, which sends
            // ResolveArchetype to its generic branch.
            string model = GetModelName(p);
            // arch always holds some Archetype, because ResolveArchetype has no failure value.
            var arch = ResolveArchetype(model, female);
            Profile prof;
            // Every current Archetype member has an entry in Profiles. This branch only runs if a
            // member is added to the enum without a matching profile, and it then falls back to
            // the generic profile for the ped's gender.
            if (!Profiles.TryGetValue(arch, out prof))
            {
                // If even the generic key were missing, TryGetValue would leave prof null and null
                // would be returned. BuildContextBlock checks for that case.
                Profiles.TryGetValue(female ? Archetype.GenericFemale : Archetype.GenericMale, out prof);
            }
            // The returned Profile is the shared instance stored in Profiles. Because Profile is a
            // class, a caller that assigns to one of its public fields changes the data for every
            // ped of that archetype.
            return prof;
        }

        /// <summary>
        /// Maps a fingerprint string to one name from the profile's pool. The same fingerprint and
        /// pool always give the same name, and names already used by other NPCs are not considered;
        /// PickUniqueName adds that.
        /// </summary>
        public static string PickName(string fingerprint, Profile prof)
        {
            // A null profile, a null pool or an empty pool all yield an empty string rather than a
            // name.
            if (prof == null || prof.NamePool == null || prof.NamePool.Length == 0) return "";
            // Any exception in the hashing or indexing falls to the catch below, which returns the
            // first pool entry, so a non-empty pool always produces some name.
            try
            {
                int h = 0;
                // A null fingerprint hashes like the empty string: h stays 0 and the first name in
                // the pool is chosen.
                string s = fingerprint ?? "";
                // Polynomial string hash: for each character, h = h*31 + character code, wrapping
                // around on overflow in C#'s default unchecked context. For "ab" this gives
                // 0*31+97 = 97, then 97*31+98 = 3105.
                for (int i = 0; i < s.Length; i++) { char c = s[i]; h = h * 31 + (int)c; }
                // Math.Abs keeps the index non-negative. Its one failing input, int.MinValue,
                // throws OverflowException, and the catch turns that into the first pool entry.
                h = Math.Abs(h);
                // Continuing the example, 3105 % 10 = 5, so the ten-name GenericF_Names pool
                // yields "Morgan". Growing or reordering a pool changes which name every existing
                // fingerprint maps to.
                return prof.NamePool[h % prof.NamePool.Length];
            }
            catch { return prof.NamePool[0]; }
        }

        /// <summary>
        /// Cross-NPC unique name pick. Hash-keyed first, then linear-probe through the same pool
        /// for any name not already in <paramref name="taken"/>, then fall back to a master pool,
        /// and finally to a numbered suffix ("Marcus 2") if every name is taken.
        /// </summary>
        public static string PickUniqueName(string fingerprint, Profile prof, string gender, HashSet<string> taken)
        {
            // Same guard as PickName: without a profile or a non-empty pool the result is an empty
            // string, before any uniqueness logic runs.
            if (prof == null || prof.NamePool == null || prof.NamePool.Length == 0) return "";
            // A null set is replaced by an empty case-insensitive one, so nothing counts as taken.
            // The method only reads taken and never adds the name it returns, so a caller keeping
            // names unique must record the result itself.
            if (taken == null) taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The catch at the end returns the archetype pool's first entry, so an exception
            // anywhere below bypasses every uniqueness check.
            try
            {
                int h = 0;
                string s = fingerprint ?? "";
                // Same hash recurrence as PickName, so a fingerprint produces the same h in both
                // methods.
                for (int i = 0; i < s.Length; i++) { char c = s[i]; h = h * 31 + (int)c; }
                h = Math.Abs(h);
                // Because start equals PickName's index, both methods return the same name for a
                // fingerprint whenever that hashed name is still free.
                int start = h % prof.NamePool.Length;
                // 1) Probe the archetype pool from the hashed start position.
                for (int i = 0; i < prof.NamePool.Length; i++)
                {
                    // Linear probing wraps with the modulo. With a 10-name pool and start 8, the
                    // visiting order is 8, 9, 0, 1 … 7, so each slot is tried exactly once.
                    string cand = prof.NamePool[(start + i) % prof.NamePool.Length];
                    // Empty entries are skipped. Contains uses the set's own comparer, which is
                    // case-insensitive only if the caller built the set that way or passed null.
                    if (!string.IsNullOrEmpty(cand) && !taken.Contains(cand)) return cand;
                }
                // 2) Archetype pool exhausted — pull from the master pool (matching the gender
                //    argument when given), again hashed-start + linear probe.
                string g = (gender ?? "").ToLowerInvariant();
                // Only the first letter of the lowercased gender is looked at, so "F", "female"
                // and "Female" choose the female master pool, and anything starting with m chooses
                // the male one. Null, empty or other strings fall back to the parity of h: even
                // hashes use male names, odd hashes female ones.
                string[] master = g.StartsWith("f") ? MasterFemaleNames :
                                  g.StartsWith("m") ? MasterMaleNames :
                                  ((h % 2 == 0) ? MasterMaleNames : MasterFemaleNames);
                // The master pool gets its own start from the same non-negative h, so a given
                // fingerprint always probes it in the same fixed order. With h = 3105 and a
                // 100-name pool the probe would begin at index 5.
                int mstart = h % master.Length;
                // As in the first stage, every master slot is visited once before this stage gives
                // up.
                for (int i = 0; i < master.Length; i++)
                {
                    string cand = master[(mstart + i) % master.Length];
                    if (!string.IsNullOrEmpty(cand) && !taken.Contains(cand)) return cand;
                }
                // 3) Both pools exhausted. Append a numbered suffix to a name from the
                //    archetype list so the name still sounds in-archetype ("Marcus 2").
                string baseN = prof.NamePool[start];
                // When both pools are exhausted, the name at the original hashed start gets a
                // numeric suffix. "<name> 2" through "<name> 9999" are tried in turn, and the
                // first one not in taken is returned. For example, with "Marcus" and "Marcus 2"
                // taken, "Marcus 3" comes back.
                for (int idx = 2; idx < 10000; idx++)
                {
                    // A space separates the base name and the number. Multi-word names therefore
                    // keep their spaces, as in "Willie Mae 2".
                    string cand = baseN + " " + idx.ToString();
                    if (!taken.Contains(cand)) return cand;
                }
                // Reached only when every suffixed form from 2 to 9999 is also in taken.
                return baseN;
            }
            catch { return prof.NamePool[0]; }
        }

        /// <summary>
        /// Build a short register-guide string based on the archetype's register label. Used by
        /// the per-turn context block so the LLM opts into the right cadence for THIS NPC and
        /// doesn't drift back to a default street voice.
        /// </summary>
        private static string RegisterGuide(string register)
        {
            // The register text is lowercased and searched by substring, and the tests run in a
            // fixed order where the first hit wins. For "Standard American with light AAVE", the
            // "aave" test fires before "standard", so that register gets the South LS guide, not
            // the plain one.
            string r = (register ?? "").ToLowerInvariant();
            // Every register that mentions AAVE anywhere lands here, including the professional
            // profiles that pair it with Standard American.
            if (r.Contains("aave")) return "    South LS Black American English. Relaxed g-dropping, 'finna', 'aint', 'on God', 'no cap', 'bro/sis/girl'. Warm or guarded depending on vibe, quick wit, talks WITH you not at you. NEVER: corporate phrasing, Valley uptalk, country drawl.";
            // "spang" matches any register containing "Spanglish", such as "LA cholo Spanglish" or
            // "American with light Spanglish". The two oldest Latino registers say Spanish rather
            // than Spanglish, contain none of the later keywords, and get no guide.
            if (r.Contains("spang")) return "    East LS Chicano English. Spanglish sprinkled in naturally: 'orale', 'que onda', 'mijo/mija', 'no manches', 'simon', 'firme', 'ese' (sparingly). Rolls between English and Spanish mid-sentence when emotional. Family comes up a lot. NEVER: drill slang like 'opps' or 'twin', surfer-speak.";
            // "fitness-Valley", "SoCal Valley" and "Valley girl / SoCal upspeak" all reach this
            // guide, because none of them contains an earlier keyword.
            if (r.Contains("valley")) return "    Valley/Westside money voice. Uptalk, 'literally', 'I cannot even', 'my trainer says', name-drops brands, restaurants, Pilates. Polite condescension when unimpressed. NEVER: street slang of any kind, no profanity unless furious.";
            // Either word is enough, so the "Surfer-Cali" registers of both beach profiles land
            // here.
            if (r.Contains("surfer") || r.Contains("beach")) return "    Vespucci beach drawl. Slow, sun-fried, 'duuude', 'gnarly', 'stoked', 'brah', everything is chill or a bummer. Time is vague. NEVER: hood slang, corporate talk, urgency.";
            // All "Country …" registers match here. Since this test runs after surfer/beach, a
            // register containing both "beach" and "country" would get the beach guide.
            if (r.Contains("country")) return "    Blaine County country. Slow drawl, 'y'all', 'reckon', 'fixin to', 'aint from around here, are ya'. Suspicious of city folk, warms up over trucks, hunting, the lake. References Sandy Shores, Paleto, the Alamo Sea. NEVER: city street slang, 'twin', 'opps', no LS gang talk.";
            // Any register that mentions Korean matches, including "ESL accented English, mixes in
            // Korean/Chinese/Vietnamese". Asian registers that only say ESL or home-language fall
            // through to the remaining tests.
            if (r.Contains("korean")) return "    Korean-American LS voice. Measured, code-switches a little ('aigoo', 'omo' under breath), business-minded, polite distance until respect is earned, then very direct. References Little Seoul spots. NEVER: hood drill slang.";
            // Picks up the remaining "Standard American …" registers, such as the generic
            // profiles' and the white suburban man's.
            if (r.Contains("standard")) return "    Plain everyday American English, region-neutral. The voice of a normal working person: complete sentences, mild slang at most. NEVER: drill slang ('opps', 'twin', 'on God'), valley-girl uptalk, country drawl.";
            // Registers with none of these keywords, such as "blue-collar American" or
            // "cult-speak, Kifflom", get an empty guide. BuildContextBlock then leaves the guide
            // header out.
            return "";
        }

        /// <summary>
        /// Build the appearance/register context block for the LLM. Combines profile fields with
        /// the runtime NpcRecord.AssignedName (the LLM echoes it via disclose_name when asked).
        /// </summary>
        public static string BuildContextBlock(Ped p, OtbCore.NpcRecord rec)
        {
            // GetProfile tolerates a null or invalid ped, so this call always yields at least a
            // generic profile unless the Profiles table itself lacks the generic entry.
            Profile prof = GetProfile(p);
            // An empty string lets the caller append the result unconditionally without adding
            // stray headers.
            if (prof == null) return "";
            var sb = new StringBuilder();
            // The leading blank line separates this block from whatever prompt text it is appended
            // to.
            sb.AppendLine();
            sb.AppendLine("=== YOUR APPEARANCE + REGISTER (ground truth, NOT stereotypes) ===");
            // Each profile field goes on its own labelled line, verbatim. A null field still
            // prints its label with nothing after it, because string concatenation treats null as
            // empty.
            sb.AppendLine("- ETHNICITY: " + prof.Ethnicity);
            sb.AppendLine("- AGE: " + prof.AgeBracket);
            sb.AppendLine("- BUILD: " + prof.Build);
            sb.AppendLine("- LOOK: " + prof.Look);
            // The register line is followed by fixed instructions, so the register text sits
            // inside a sentence; it should read naturally when placed there.
            sb.AppendLine("- SPEECH REGISTER: " + prof.Register + ". Use it. Do NOT default to a stereotype on top of this register — these are real-people speech patterns for the LLM to lean into.");
            // The guide comes from the same Register string printed above, so rewording a
            // profile's Register can change which guide follows it, or remove the guide
            // altogether.
            var regGuide = RegisterGuide(prof.Register);
            // Header and guide are written together and only when a guide exists, so a register
            // with no matching keyword leaves no orphaned header.
            if (!string.IsNullOrEmpty(regGuide))
            {
                sb.AppendLine("- HOW THAT REGISTER ACTUALLY SOUNDS (this OVERRIDES any general street/hood cadence implied anywhere else in this prompt — a Rockford Hills woman does NOT say 'twin' or 'opps'):");
                // Each guide string begins with four spaces, so it prints indented beneath its
                // header.
                sb.AppendLine(regGuide);
            }
            sb.AppendLine("- PERSONALITY BIAS: " + prof.PersonalityBias);
            // The name line needs both a record and a non-empty AssignedName. Otherwise the block
            // ends at the personality line and no name is offered to the model.
            if (rec != null && !string.IsNullOrEmpty(rec.AssignedName))
            {
                // The same AssignedName appears twice: once as the stated name and once inside the
                // quoted npc_name argument of the disclose_name instruction. Both copies come from
                // the same field, so they always agree.
                sb.AppendLine("- YOUR NAME (assigned): " + rec.AssignedName + ". If you decide to introduce yourself, fire disclose_name with npc_name=\"" + rec.AssignedName + "\". Do NOT invent a different name.");
            }
            return sb.ToString();
        }

        #region keyword inference

        /// <summary>
        /// Heuristics for names the tables miss. It sets age flags and group signals from
        /// substrings of m, then walks a fixed priority list for each gender, so when several
        /// signals fire the earliest test decides. Every path returns a value, so the nullable
        /// result is never empty here.
        /// </summary>
        private static Archetype? KeywordInfer(string m, bool isFemale)
        {
            // Age comes from the segment markers "_y_", "_m_" and "_o_", or from the words young,
            // middle and old anywhere in the name. Several flags can be true at once, and the
            // branches below always test old before middle before young.
            bool age_y = m.Contains("_y_") || m.Contains("young");
            bool age_m = m.Contains("_m_") || m.Contains("middle");
            // "old" is a plain substring test, so any name containing those three letters in
            // sequence counts as old.
            bool age_o = m.Contains("_o_") || m.Contains("old");
            // Also peek at the trailing run of letters in the name: if it is at least 3 letters
            // long and ends in y / m / o, treat that as young / middle / old as well.
            try
            {
                // Scans backwards from the end to find where the final run of letters begins. For
                // "a_f_y_hipster_01" the last character is a digit, so the tail is empty and no
                // flag changes.
                int i = m.Length;
                while (i > 0 && char.IsLetter(m[i - 1])) i--;
                string tail = m.Substring(i);
                // Only tails of three or more letters count. A tail such as "dummy" sets age_y and
                // "pro" sets age_o. The else chain adds at most one flag, but it never clears
                // flags already set by the substring tests.
                if (tail.Length >= 3)
                {
                    char last = tail[tail.Length - 1];
                    if (last == 'y') age_y = true;
                    else if (last == 'm') age_m = true;
                    else if (last == 'o') age_o = true;
                }
            }
            catch { }

            // Crew signals are checked FIRST below — a ped in a crew outfit (biker, epsilon,
            // juggalo, hippie) reads as that crew regardless of their base ethnicity, so crew +
            // civilian profile wins over generic ethnicity.
            bool blackSig = m.Contains("soucent") || m.Contains("afriamer") || m.Contains("stbla") || m.Contains("fatbla") || m.Contains("ballas") || m.Contains("families") || m.Contains("pologoon");
            // "eastsa", "stlat" and "socenlat" are the same fragments found in explicit keys such
            // as "a_m_y_eastsa_01". Unlisted numbered variants of those models therefore still
            // reach the Latino and Latina branches.
            bool latinoSig = m.Contains("latin") || m.Contains("mex") || m.Contains("vagos") || m.Contains("salv") || m.Contains("socenlat") || m.Contains("stlat") || m.Contains("eastsa") || m.Contains("azteca");
            // Contains matches anywhere, so the short fragments "kor" and "chi" fire whenever
            // those letters appear in sequence. Asian is tested before Black and Latino in both
            // branches, so it wins when more than one of these fires.
            bool asianSig = m.Contains("ktown") || m.Contains("korean") || m.Contains("kor") || m.Contains("chinese") || m.Contains("chi") || m.Contains("eastsd") || m.Contains("asian");
            // The Indian signal is tested before every other ethnicity signal, in both branches.
            bool indianSig = m.Contains("indian");
            // Country is tested after all four ethnicity signals. A name carrying both "latin" and
            // "salton" therefore resolves to a Latino or Latina archetype, not a country one.
            bool countrySig = m.Contains("salton") || m.Contains("paleto") || m.Contains("hillbilly") || m.Contains("rurmeth") || m.Contains("farm") || m.Contains("country") || m.Contains("rural");
            // "del_perro" only matches a name that keeps the underscore; "delperro" covers the
            // joined spelling.
            bool beachSig = m.Contains("beach") || m.Contains("vespucci") || m.Contains("delperro") || m.Contains("del_perro") || m.Contains("surfer") || m.Contains("sunbathe");
            bool hipsterSig = m.Contains("hipster") || m.Contains("downtown") || m.Contains("hipy");
            // In the female branch a bougie signal always gives WhiteFY_Bougie. In the male branch
            // it gives WhiteMM_Business when the middle-age flag is set and WhiteMY_Bougie
            // otherwise.
            bool bougieSig = m.Contains("bevhills") || m.Contains("malibu") || m.Contains("rocoff") || m.Contains("golfer") || m.Contains("tennis");
            // "clubcust" sends unlisted club-customer names to the Vinewood archetypes. The
            // explicit table maps some listed clubcust models elsewhere, and those entries win.
            bool vinewoodSig = m.Contains("vinewood") || m.Contains("vindouche") || m.Contains("clubcust");
            // "muscl" is a prefix fragment, so it matches longer words built on it as well as the
            // "musclbeac" models.
            bool fitnessSig = m.Contains("yoga") || m.Contains("fitness") || m.Contains("runner") || m.Contains("cyclist") || m.Contains("muscl") || m.Contains("roadcyc");
            // Read only in the male branch. Female names with these fragments fall through to the
            // tests that follow the skater slot.
            bool skaterSig = m.Contains("skater") || m.Contains("motox") || m.Contains("dhill");
            // Read only in the male branch, where it is the first test. A male name containing
            // "lost_", "lost0" or "biker" becomes BikerM before any ethnicity is considered.
            bool bikerSig = m.Contains("lost_") || m.Contains("lost0") || m.Contains("biker");
            // "acult" and "fatcult" match the cult model fragments also used by explicit keys such
            // as "a_m_m_acult_01". This is the first test for women and the second, after biker,
            // for men.
            bool epsilonSig = m.Contains("epsilon") || m.Contains("acult") || m.Contains("fatcult");
            bool juggaloSig = m.Contains("juggalo");
            // Homeless outranks ethnicity in both branches, so a name with both "skidrow" and
            // "soucent" becomes a homeless archetype.
            bool homelessSig = m.Contains("tramp") || m.Contains("skidrow") || m.Contains("methhead") || m.Contains("homeless");
            // "hiker" counts as hippie here, which agrees with the explicit entry for
            // a_f_y_hiker_01 but not with the male hiker entry, which the table maps to a beach
            // archetype.
            bool hippieSig = m.Contains("hippie") || m.Contains("hippy") || m.Contains("hiker");
            // Tourist is the last female lifestyle signal and comes before the construction and
            // business tests for men.
            bool tourSig = m.Contains("tourist");
            // On its own, businessSig only chooses between the _Pro and street variants of the
            // young Asian, Black and Latino results. For male names with no other match it yields
            // WhiteMM_Business near the end of the list.
            bool businessSig = m.Contains("busi") || m.Contains("ceo") || m.Contains("exec") || m.Contains("lawyer");
            // Read only in the male branch. It is tested before businessSig, so a name containing
            // both "worker" and "exec" becomes WhiteMM_Construction.
            bool constrSig = m.Contains("constr") || m.Contains("worker") || m.Contains("mexlabor") || m.Contains("mechan") || m.Contains("dockw") || m.Contains("ranger") || m.Contains("chemwork");

            // Female priority: crew signals, then Indian, Asian, Black, Latina and country, then
            // the white lifestyle signals, and finally age alone.
            if (isFemale)
            {
                // Crew signals outrank every age and ethnicity check. A cult fragment on a
                // middle-aged female name still gives EpsilonF.
                if (epsilonSig) return Archetype.EpsilonF;
                if (juggaloSig) return Archetype.JuggaloF;
                if (hippieSig) return Archetype.HippieF;
                if (homelessSig) return Archetype.HomelessF;

                // Indian has only two female archetypes, so anything not flagged old, including
                // middle-aged names, becomes IndianFY.
                if (indianSig) return age_o ? Archetype.IndianFO : Archetype.IndianFY;
                if (asianSig)
                {
                    // Within an ethnicity, old wins over middle, and only names with neither flag
                    // are split by businessSig into the professional or street variant.
                    return age_o ? Archetype.AsianFO : age_m ? Archetype.AsianFM :
                           (businessSig ? Archetype.AsianFY_Pro : Archetype.AsianFY_Ktown);
                }
                if (blackSig)
                {
                    // Example: "a_f_y_soucent_09" has "_y_" and "soucent", no old or middle
                    // marker, no digit-free tail and no business fragment. After the Asian test
                    // fails, it returns BlackFY_Hood.
                    return age_o ? Archetype.BlackFO : age_m ? Archetype.BlackFM :
                           (businessSig ? Archetype.BlackFY_Pro : Archetype.BlackFY_Hood);
                }
                if (latinoSig)
                {
                    // Latina has no professional variant, so businessSig does not affect female
                    // Latina results.
                    return age_o ? Archetype.LatinaFO : age_m ? Archetype.LatinaFM : Archetype.LatinaFY;
                }
                if (countrySig)
                {
                    // Country names get the same old, then middle, then young ordering as the
                    // ethnicity branches.
                    return age_o ? Archetype.CountryFO : age_m ? Archetype.CountryFM : Archetype.CountryFY;
                }

                // The white lifestyle signals run in this fixed order. A name with both "golfer"
                // and "yoga" resolves to WhiteFY_Bougie because bougie is tested first.
                if (bougieSig) return Archetype.WhiteFY_Bougie;
                if (vinewoodSig) return Archetype.WhiteFY_Vinewood;
                if (fitnessSig) return Archetype.WhiteFY_Fitness;
                if (beachSig) return Archetype.WhiteFY_Beach;
                if (hipsterSig) return Archetype.WhiteFY_Hipster;
                if (tourSig) return Archetype.WhiteFY_Tourist;

                // With no signal at all, age alone decides: old gives WhiteFO, middle gives
                // WhiteFM_Suburban, and anything else, including young, gives GenericFemale.
                if (age_o) return Archetype.WhiteFO;
                if (age_m) return Archetype.WhiteFM_Suburban;
                return Archetype.GenericFemale;
            }
            else
            {
                // Male priority starts with BikerM, then the other crews, then the same ethnicity
                // order as for women, and then a longer list of lifestyle and work signals.
                if (bikerSig) return Archetype.BikerM;
                if (epsilonSig) return Archetype.EpsilonM;
                if (juggaloSig) return Archetype.JuggaloM;
                if (hippieSig) return Archetype.HippieM;
                if (homelessSig) return Archetype.HomelessM;

                // As in the female branch, a middle-aged Indian name maps to the young archetype
                // because only old is split out.
                if (indianSig) return age_o ? Archetype.IndianMO : Archetype.IndianMY;
                if (asianSig)
                {
                    return age_o ? Archetype.AsianMO : age_m ? Archetype.AsianMM :
                           (businessSig ? Archetype.AsianMY_Pro : Archetype.AsianMY_Ktown);
                }
                if (blackSig)
                {
                    return age_o ? Archetype.BlackMO : age_m ? Archetype.BlackMM :
                           (businessSig ? Archetype.BlackMY_Pro : Archetype.BlackMY_Hood);
                }
                if (latinoSig)
                {
                    // Unlike the Latina branch, young Latino names are split by businessSig into
                    // LatinoMY_Pro and LatinoMY_Hood.
                    return age_o ? Archetype.LatinoMO : age_m ? Archetype.LatinoMM :
                           (businessSig ? Archetype.LatinoMY_Pro : Archetype.LatinoMY_Hood);
                }
                if (countrySig)
                {
                    return age_o ? Archetype.CountryMO : age_m ? Archetype.CountryMM : Archetype.CountryMY;
                }

                // Bougie is the only lifestyle signal whose result depends on age, choosing
                // between a middle-aged business archetype and a young bougie one.
                if (bougieSig) return age_m ? Archetype.WhiteMM_Business : Archetype.WhiteMY_Bougie;
                if (vinewoodSig) return Archetype.WhiteMY_Vinewood;
                if (fitnessSig) return Archetype.WhiteMY_Fitness;
                // The order among lifestyle signals settles ties. A name with both "dhill" and
                // "surfer" becomes WhiteMY_Skater because skater is tested before beach.
                if (skaterSig) return Archetype.WhiteMY_Skater;
                if (beachSig) return Archetype.WhiteMY_Beach;
                if (hipsterSig) return Archetype.WhiteMY_Hipster;
                if (tourSig) return Archetype.WhiteMY_Tourist;
                // Construction and business matter only once every crew, ethnicity and lifestyle
                // test has failed.
                if (constrSig) return Archetype.WhiteMM_Construction;
                if (businessSig) return Archetype.WhiteMM_Business;
                // Age-only fallback for men: old gives WhiteMO, middle gives WhiteMM_Suburban, and
                // anything else gives GenericMale.
                if (age_o) return Archetype.WhiteMO;
                if (age_m) return Archetype.WhiteMM_Suburban;
                return Archetype.GenericMale;
            }
        }

        #endregion

        #region profiles

        /// <summary>
        /// Members are grouped female then male. Following the inline comments, FY/MY marks young,
        /// FM/MM middle-aged and FO/MO older, with a _Pro, _Hood or lifestyle suffix where one age
        /// has several variants. Each member is a key in Profiles; ResolveArchetype produces them
        /// and GetProfile turns them into text.
        /// </summary>
        public enum Archetype
        {
            // Female — black
            BlackFY_Hood,    // young South LS hood AAVE
            /// <summary>
            /// KeywordInfer picks this only when a Black female name has no old or middle flag and
            /// carries a business fragment such as "busi" or "exec".
            /// </summary>
            BlackFY_Pro,     // young black professional
            BlackFM,         // middle-aged black
            BlackFO,         // older black

            // Female — latina
            LatinaFY,        // young latina Spanglish
            LatinaFM,        // middle latina
            LatinaFO,        // older latina (abuela)

            // Female — white
            WhiteFY_Bougie,  // Beverly Hills bougie valley girl
            /// <summary>
            /// Also what unlisted female "clubcust" names resolve to, because vinewoodSig includes
            /// that fragment.
            /// </summary>
            WhiteFY_Vinewood,// Vinewood-adjacent actresses/models
            WhiteFY_Hipster, // downtown hipster
            WhiteFY_Beach,   // Vespucci beach girl
            WhiteFY_Fitness, // gym/yoga/runner
            WhiteFY_Tourist, // visiting tourist
            WhiteFM_Suburban,// middle-aged suburban mom/housewife
            /// <summary>
            /// Produced only by the explicit tables, through the a_f_m_fatwhite_01 entry and its
            /// rewritten form. KeywordInfer never returns it.
            /// </summary>
            WhiteFM_FullFig, // plus-size gal
            WhiteFO,         // older white lady

            // Female — asian
            AsianFY_Pro,     // young professional
            /// <summary>
            /// The young-female Asian default: KeywordInfer returns it for Asian names with no age
            /// or business marker.
            /// </summary>
            AsianFY_Ktown,   // Koreatown young woman
            AsianFM,         // middle-aged
            AsianFO,         // older Asian (auntie)

            // Female — indian
            IndianFY,
            IndianFO,

            // Female — rural/country
            CountryFY,       // Sandy Shores / Paleto
            CountryFM,
            CountryFO,

            // Female — crews + civilian
            HippieF,
            EpsilonF,        // robed Epsilon cult recruit
            JuggaloF,
            HomelessF,
            /// <summary>
            /// Like WhiteFM_FullFig, produced only by the explicit tables, through the clubcust and
            /// scdressy keys.
            /// </summary>
            ScDressyF,       // dressy club-goer

            /// <summary>
            /// Returned for female peds with an empty model name and at the end of the female
            /// keyword list. It is also the key of the female fallback profile in GetProfile.
            /// </summary>
            GenericFemale,   // fallback

            // Male — black
            BlackMY_Hood,    // young South LS gangsta
            BlackMY_Pro,     // young black professional
            BlackMM,         // middle-aged black
            BlackMO,         // older black

            // Male — latino
            LatinoMY_Hood,   // cholo
            /// <summary>
            /// KeywordInfer returns this only for young or unaged Latino male names that also carry
            /// a business fragment.
            /// </summary>
            LatinoMY_Pro,    // young latino professional
            LatinoMM,        // middle latino
            LatinoMO,        // older latino

            // Male — white
            WhiteMY_Bougie,    // Beverly Hills bougie
            WhiteMY_Vinewood,  // Vinewood hipster/actor
            WhiteMY_Hipster,   // downtown hipster
            WhiteMY_Beach,     // Vespucci beach
            WhiteMY_Fitness,   // gym/cyclist
            /// <summary>
            /// Reached from explicit skater, motox and dhill entries, or from skaterSig in the male
            /// keyword branch.
            /// </summary>
            WhiteMY_Skater,    // skate/motocross
            WhiteMY_Tourist,   // visiting tourist
            WhiteMM_Suburban,  // middle-aged suburban dad
            /// <summary>
            /// Comes from the explicit work-crew entries or from constrSig late in the male keyword
            /// list.
            /// </summary>
            WhiteMM_Construction, // worker/contractor
            WhiteMM_Business,  // salesman/professional
            WhiteMO,           // older white man

            // Male — asian
            AsianMY_Pro,     // young professional
            AsianMY_Ktown,   // Koreatown young man
            AsianMM,         // middle-aged
            AsianMO,         // older Asian (uncle)

            // Male — indian
            IndianMY,
            IndianMO,

            // Male — rural/country
            CountryMY,
            CountryMM,
            CountryMO,

            // Male — crews + civilian
            HippieM,
            EpsilonM,
            JuggaloM,
            HomelessM,
            /// <summary>
            /// Male-only. The female Lost MC key in ExplicitMap maps to a different archetype, and
            /// the female keyword branch has no biker test.
            /// </summary>
            BikerM,

            /// <summary>
            /// Also what a null or unreadable ped resolves to, because GetProfile treats an unknown
            /// gender as male.
            /// </summary>
            GenericMale
        }

        /// <summary>
        /// Plain mutable data holder whose fields are all public and set by the object initializers
        /// in Profiles. Several profiles share one name array: BlackFY_Hood and BlackFY_Pro both
        /// use BlackFY_Names, and WhiteFM_Suburban and WhiteFM_FullFig both use WhiteFM_Names, so
        /// each pair draws from an identical pool.
        /// </summary>
        public sealed class Profile
        {
            /// <summary>
            /// Each entry in Profiles sets this to the same value as its dictionary key.
            /// </summary>
            public Archetype Arch;
            public string Ethnicity;
            public string AgeBracket;
            public string Build;
            public string Look;
            /// <summary>
            /// Printed verbatim in the context block and also searched by RegisterGuide, so its
            /// wording decides which guide, if any, is appended.
            /// </summary>
            public string Register;
            /// <summary>
            /// Printed as-is after the register guide. It is free text with no keyword processing.
            /// </summary>
            public string PersonalityBias;
            /// <summary>
            /// Read by PickName and PickUniqueName. A null or empty pool makes both return an empty
            /// string, and because the hash selects an index, the order of entries determines which
            /// fingerprint gets which name.
            /// </summary>
            public string[] NamePool;
        }

        // ---------- Name pools ----------

        private static readonly string[] BlackFY_Names = new[]
        {
            "Aaliyah","Jada","Brianna","Imani","Tiana","Nia","Sasha","Crystal","Erica","Tracy",
            "Michelle","Rachel","Stephanie","Brittany","Vanessa","Monica","Amara","Kierra","Destiny","Simone",
            "Janelle","Janae","Trinity","Asia","Jasmine","Mariah","India","Whitney","Lauren","Tamika",
            "Aisha","Diamond","Khadijah","Yolanda","Shanice","Tasha","Ebony","Latoya"
        };

        /// <summary>
        /// 24 names, so a fingerprint hash h picks index h % 24. With the example hash 3105 that is
        /// index 9, "Karen".
        /// </summary>
        private static readonly string[] BlackFM_Names = new[]
        {
            "Pamela","Sheila","Tanya","Yvette","Renee","Denise","Lisa","Cheryl","Angela","Karen",
            "Diane","Brenda","Gloria","Vivian","Carla","Robin","Wanda","Patrice","Loretta","Eboni",
            "Phyllis","Marlene","Charlene","Bernice"
        };

        /// <summary>
        /// Names may contain spaces, as "Willie Mae" does. PickName returns them whole, and
        /// PickUniqueName's numbered fallback appends its suffix after the full name.
        /// </summary>
        private static readonly string[] BlackFO_Names = new[]
        {
            "Mae","Beulah","Estelle","Eunice","Hattie","Mabel","Vera","Pearl","Geraldine","Bertha",
            "Bessie","Lillian","Doris","Mildred","Ruby","Ethel","Willie Mae","Esther","Sadie","Ophelia",
            "Lula","Mattie"
        };

        private static readonly string[] LatinaFY_Names = new[]
        {
            "Sofia","Camila","Valeria","Isabella","Mariana","Luciana","Daniela","Gabriela","Andrea","Karla",
            "Adriana","Carolina","Elena","Patricia","Lupita","Lucia","Maria","Rosa","Esperanza","Ximena",
            "Selena","Liliana","Brisa","Yesenia","Mayra","Stephanie","Jennifer","Vanessa","Jocelyn","Brenda",
            "Diana","Cynthia"
        };

        /// <summary>
        /// Shared by no other profile; only the LatinaFM archetype draws from it.
        /// </summary>
        private static readonly string[] LatinaFM_Names = new[]
        {
            "Maria","Rosa","Lourdes","Guadalupe","Esperanza","Carmen","Yolanda","Norma","Silvia","Leticia",
            "Veronica","Patricia","Sandra","Olga","Beatriz","Alicia","Margarita","Rosario","Hilda","Consuelo",
            "Teresa","Juana"
        };

        /// <summary>
        /// 16 names, so index h % 16; with hash 3105 that is index 1, "Carmen".
        /// </summary>
        private static readonly string[] LatinaFO_Names = new[]
        {
            "Dolores","Carmen","Esperanza","Consuelo","Soledad","Mercedes","Refugio","Estela","Hortencia",
            "Petra","Eulalia","Felicidad","Bertha","Eva","Lupe","Concepcion"
        };

        private static readonly string[] WhiteFY_Bougie_Names = new[]
        {
            "Madison","Bristol","Brooklyn","Skylar","Harper","Avery","Aspen","Reese","Bailey","Kennedy",
            "Camden","Logan","Riley","Peyton","Sloane","McKenna","Hadley","Quinn","Blakely","Presley",
            "Carter","Hayden","Marley","Saylor","Brinley","Sutton","Tatum","Greer","Caroline","Ainsley"
        };

        private static readonly string[] WhiteFY_Vinewood_Names = new[]
        {
            "Cameron","Sienna","Scarlett","Eden","Indigo","Phoenix","Juno","Lyric","Echo","Story",
            "Lennox","Onyx","Sage","Ivy","Wren","Hailey","Kennedy","Reign","Ember","Aurora",
            "Celeste","Vera","Lila","Mia","Chloe","Zoe","Olivia","Ava","Isla"
        };

        private static readonly string[] WhiteFY_Hipster_Names = new[]
        {
            "Penelope","Charlotte","Eleanor","Iris","Hazel","Clementine","Margot","Ruby","Lulu","June",
            "Maeve","Daphne","Beatrix","Lila","Frankie","Sloane","Eloise","Ottilie","Cora","Cleo",
            "Greta","Tessa","Mae","Romy","Wren","Vada","Edie","Etta"
        };

        private static readonly string[] WhiteFY_Beach_Names = new[]
        {
            "Brooke","Summer","Sky","Bay","Coral","Marina","Cassidy","Hailey","Jordan","Taylor",
            "Lindsey","Brittany","Ashley","Kayla","Megan","Brittney","Chelsea","Allie","Becca","Kelsey",
            "Riley","Madison","Cheyenne","Sierra"
        };

        private static readonly string[] WhiteFY_Fitness_Names = new[]
        {
            "Cassidy","Tara","Erin","Lauren","Megan","Brooke","Paige","Hailey","Brittany","Jordan",
            "Hannah","Sarah","Rachel","Emily","Olivia","Ashley","Allison","Kate","Kira","Sienna",
            "Quinn","Riley","Bailey","Skylar"
        };

        private static readonly string[] WhiteFY_Tourist_Names = new[]
        {
            "Ashley","Jennifer","Stephanie","Megan","Heather","Amber","Tiffany","Crystal","Brittney","Lindsey",
            "Whitney","Brooke","Lauren","Sarah","Emily","Hannah","Madison","Allison","Rachel","Kayla",
            "Kimberly","Nicole","Samantha","Erin"
        };

        /// <summary>
        /// Used by two archetypes, the suburban and the full-figured middle-aged white women, so
        /// both draw names from this single list.
        /// </summary>
        private static readonly string[] WhiteFM_Names = new[]
        {
            "Karen","Susan","Linda","Patricia","Barbara","Jennifer","Lisa","Kimberly","Michelle","Dawn",
            "Tammy","Pamela","Cheryl","Donna","Sandra","Lori","Cindy","Tracy","Stephanie","Holly",
            "Heather","Wendy","Tina","Lori","Robin","Diane","Brenda","Sharon","Margaret","Carol"
        };

        private static readonly string[] WhiteFO_Names = new[]
        {
            "Margaret","Carol","Joan","Nancy","Janet","Sandra","Barbara","Linda","Patricia","Mary",
            "Helen","Eleanor","Dorothy","Betty","Gloria","Marie","Phyllis","Florence","Edith","Mildred",
            "Ruth","Anne","Virginia","Frances"
        };

        private static readonly string[] AsianFY_Pro_Names = new[]
        {
            "Mei","Lin","Yuki","Sakura","Hana","Min","Soo","Aiko","Yumi","Akiko",
            "Christine","Jasmine","Amy","Kim","Stephanie","Karen","Helen","Linda","Connie","Cindy",
            "Tina","Lisa","Vivian","Michelle","Wendy","Janet","Christina","Catherine","Grace","Joanna"
        };

        private static readonly string[] AsianFY_Ktown_Names = new[]
        {
            "Min-Ji","Ji-Eun","Hye-Jin","Soo-Min","Eun-Ji","Hae-Won","Yu-Jin","Seo-Yeon","Ji-Hyun","Hyun-Joo",
            "Areum","Sunmi","Bora","Joohyun","Sojung","Yeri","Christine","Crystal","Connie","Vivian",
            "Michelle","Jenny","Cindy","Tiffany","Christy","Stephanie","Vanessa","Jin","Sun"
        };

        private static readonly string[] AsianFM_Names = new[]
        {
            "Susan","Linda","Karen","Lisa","Helen","Cindy","Christine","Vivian","Mai","Quynh",
            "Lan","Hong","Xiu","Yan","Hua","Hui","Mariko","Sachiko","Yumiko","Tomoko","Keiko","Junko"
        };

        /// <summary>
        /// Hyphenated names such as "Soon-Ja" are single pool entries. Only the space-separated
        /// numeric suffix is ever added to them.
        /// </summary>
        private static readonly string[] AsianFO_Names = new[]
        {
            "Po","Ling","Bao","Hwa","Soon-Ja","Yong-Hee","Sun-Ok","Myung-Hee","Kazuko","Hatsue","Setsuko",
            "Fumiko","Yoshiko","Hisako","Linh","Tuyet"
        };

        private static readonly string[] IndianFY_Names = new[]
        {
            "Priya","Kavya","Ananya","Diya","Aisha","Tara","Maya","Anjali","Pooja","Neha",
            "Riya","Aditi","Meera","Sana","Zara","Asha","Sonali","Deepa","Shreya","Lakshmi",
            "Sita","Radha","Anika","Ishita"
        };

        private static readonly string[] IndianFO_Names = new[]
        {
            "Lakshmi","Sita","Radha","Saraswati","Padma","Indira","Vijaya","Kamala","Sumitra",
            "Geetha","Rukmini","Savitri","Parvati","Devi"
        };

        private static readonly string[] CountryFY_Names = new[]
        {
            "Brittany","Tammy","Crystal","Misty","Dawn","Brandi","Becky","Mary-Ann","Sherri","Tina",
            "Lisa","Tracy","Wendy","Patty","Connie","Donna","Cheryl","Linda","Heather","Amber",
            "Jessica","Ashley","Stephanie","Amanda","Ellie Mae","Bobbie","Jolene","Loretta","Ruby Lynn","Mary Beth"
        };

        private static readonly string[] CountryFM_Names = new[]
        {
            "Wanda","Loretta","Reba","Tammy","Bobbie","Maybelle","Patsy","Dolly","Brenda","Vicki",
            "Connie","Crystal","Pam","Charlene","Linda Sue","Mary Lou","Bonnie","Donna","Sherry","Glenda",
            "Geraldine","Earlene"
        };

        private static readonly string[] CountryFO_Names = new[]
        {
            "Maybelle","Patsy","Loretta","Wilma","Edna","Imogene","Verna","Eula","Bessie Mae",
            "Doreen","Pearl","Lucille","Ruby","Cora Lee","Mae Belle"
        };

        private static readonly string[] HippieF_Names = new[]
        {
            "Willow","Luna","Sage","River","Phoenix","Indigo","Juniper","Wren","Sky","Forest",
            "Meadow","Daisy","Iris","Aura","Sunshine","Rainbow","Saffron","Sequoia","Aspen","Cosmo",
            "Patchouli","Sparrow","Briar","Lark","Solana","Moonbeam"
        };

        private static readonly string[] EpsilonF_Names = new[]
        {
            "Serenity","Harmony","Tranquility","Aurora","Celestia","Astra","Lumen","Solstice",
            "Equinox","Zephyr","Eternia","Karma","Genesis","Liberty","Hope","Faith"
        };

        private static readonly string[] JuggaloF_Names = new[]
        {
            "Crystal","Misty","Raven","Pixie","Diesel","Joker","Wicked","Lyssa","Cyanide","Venom",
            "Sin","Carnage","Killa","Twiztid","Chyna","Riot"
        };

        private static readonly string[] HomelessF_Names = new[]
        {
            "Ronnie","Donna","Patty","Sherry","Linda","Wanda","Tammy","Crystal","Brenda","Janice",
            "Trish","Becky","Diane","Charlene"
        };

        /// <summary>
        /// Reached only through ScDressyF, which comes solely from the explicit tables.
        /// </summary>
        private static readonly string[] ScDressyF_Names = new[]
        {
            "Alexis","Vanessa","Bianca","Veronica","Tatiana","Natasha","Adriana","Gabriela","Camila",
            "Sofia","Mariana","Daniela","Selena","Mia","Olivia","Chloe"
        };

        private static readonly string[] BlackMY_Hood_Names = new[]
        {
            "Marquis","DeShawn","Tyreese","Jamal","Malik","Trevon","Jaylen","Tyrone","Darnell","Rashad",
            "Tariq","Devonte","Kendrick","Marcus","Andre","Cedric","Reggie","Terrence","Bryson","Demarcus",
            "Dontrell","Quincy","Jermaine","Lamar","Trey","Tyrell","Cordell","Khalil","Maurice","Anthony",
            "Marquise","Davonte"
        };

        private static readonly string[] BlackMY_Pro_Names = new[]
        {
            "Marcus","David","Michael","Anthony","Brandon","Chris","Darius","Maurice","Vincent","Travis",
            "Reggie","Terrance","Andre","Kevin","Eric","Jason","Calvin","Marcus","Damon","Cedric",
            "Jerome","Bryan","Curtis","Tyler"
        };

        private static readonly string[] BlackMM_Names = new[]
        {
            "Reginald","Bernard","Roland","Earl","Calvin","Maurice","Tyrone","Anthony","Robert","Michael",
            "Kevin","Darryl","Lance","Curtis","Vernon","Eddie","Stanley","Leon","Dennis","Carl","Lewis","Otis"
        };

        private static readonly string[] BlackMO_Names = new[]
        {
            "Earl","Otis","Walter","Clarence","Bernard","Willie","Sylvester","Curtis","Cornelius","Booker",
            "Eldridge","Roosevelt","Marvin","Mose","Theodis"
        };

        private static readonly string[] LatinoMY_Hood_Names = new[]
        {
            "Jesus","Carlos","Miguel","Luis","Jose","Javier","Hector","Ricardo","Manuel","Diego",
            "Eduardo","Roberto","Antonio","Pedro","Alejandro","Cristian","Daniel","Angel","Omar","Mario",
            "Ramon","Eddie","Tony","Sergio","Rafael","Junior","Gustavo","Enrique","Lalo","Beto"
        };

        private static readonly string[] LatinoMY_Pro_Names = new[]
        {
            "David","Daniel","Christopher","Michael","Alex","Jason","Eddie","Anthony","Steven",
            "Joshua","Brandon","Adrian","Sebastian","Mateo","Diego","Marco","Leo","Andres","Pablo",
            "Felipe","Emilio","Rene"
        };

        private static readonly string[] LatinoMM_Names = new[]
        {
            "Jose","Juan","Roberto","Miguel","Carlos","Antonio","Manuel","Francisco","Pedro","Ramon",
            "Salvador","Hector","Raul","Armando","Alfredo","Hugo","Ernesto","Gerardo","Ruben","Fernando"
        };

        /// <summary>
        /// Entries include honorifics such as "Don" and "Abuelo". The whole string is returned as
        /// the picked name.
        /// </summary>
        private static readonly string[] LatinoMO_Names = new[]
        {
            "Don Pancho","Don Beto","Don Lupe","Don Tito","Pepito","Tio Memo","Don Cesar","Abuelo Hector",
            "Don Eladio","Don Felipe","Don Ramiro","Don Sebastian","Don Ezequiel"
        };

        private static readonly string[] WhiteMY_Bougie_Names = new[]
        {
            "Bentley","Asher","Hudson","Chase","Bryce","Connor","Tucker","Easton","Brooks","Beckett",
            "Grayson","Bryson","Carson","Reid","Knox","Hayes","Sutton","Walker","Wells","Holden",
            "Ellis","Crew","Pierce","Camden","Carter","Holt"
        };

        private static readonly string[] WhiteMY_Vinewood_Names = new[]
        {
            "Cody","Brock","Trent","Cole","Drake","Blake","Jett","Ryder","Zane","Maddox",
            "Tristan","Damon","Devin","Logan","Kingston","Kane","Roman","Brody","Kai","Jagger","River"
        };

        private static readonly string[] WhiteMY_Hipster_Names = new[]
        {
            "Felix","Oscar","Theo","Atticus","Otto","Ezra","Asher","Casper","Wilder","Arlo",
            "Hugo","Silas","Bodhi","Levi","August","Finn","Milo","Jude","Caleb","Wyatt","Sawyer","Bennett","Calvin"
        };

        private static readonly string[] WhiteMY_Beach_Names = new[]
        {
            "Kyle","Brad","Chad","Tyler","Cody","Brett","Sean","Connor","Ryan","Justin",
            "Cody","Travis","Drew","Cameron","Hunter","Jake","Trevor","Brandon","Logan","Dylan","Kai"
        };

        private static readonly string[] WhiteMY_Fitness_Names = new[]
        {
            "Brad","Tyler","Chase","Brett","Cole","Hunter","Jordan","Kyle","Brody","Cody",
            "Brandon","Tucker","Connor","Ryan","Mason","Carter"
        };

        private static readonly string[] WhiteMY_Skater_Names = new[]
        {
            "Dakota","Bodhi","Atlas","River","Phoenix","Jagger","Ace","Knox","Wilder","Jett",
            "Kai","Bryson","Tate","Wes","Dash","Beckham"
        };

        private static readonly string[] WhiteMY_Tourist_Names = new[]
        {
            "Greg","Steve","Mike","Brian","Jeff","Mark","Dave","Tom","Tim","Jim",
            "Bob","Larry","Gary","Dan","Doug","Rich","Phil","Ed","Joe","Frank"
        };

        /// <summary>
        /// 20 names, so h % 20; with hash 3105 the index is 5, "Jeff".
        /// </summary>
        private static readonly string[] WhiteMM_Suburban_Names = new[]
        {
            "Greg","Steve","Doug","Mark","Brad","Jeff","Brian","Tim","Dave","Scott",
            "Chuck","Bruce","Glenn","Kent","Craig","Curt","Roy","Vince","Wayne","Gordon"
        };

        private static readonly string[] WhiteMM_Construction_Names = new[]
        {
            "Dale","Earl","Buddy","Hank","Wayne","Floyd","Eugene","Lyle","Rusty","Bo",
            "Cletus","Jed","Buck","Travis","Chuck","Roy","Donny","Randy","Larry","Curtis"
        };

        private static readonly string[] WhiteMM_Business_Names = new[]
        {
            "Richard","Charles","William","Robert","James","John","Thomas","Edward","Stuart","Frederick",
            "Walter","Harold","Lawrence","Bernard","Theodore","Geoffrey"
        };

        private static readonly string[] WhiteMO_Names = new[]
        {
            "Walter","Frank","Arthur","Harold","Stanley","Vernon","Clarence","Eugene","Bernard","Howard",
            "Norman","Roy","Wilbur","Floyd","Russell"
        };

        private static readonly string[] AsianMY_Pro_Names = new[]
        {
            "Kevin","David","Andrew","Daniel","Brian","Jason","Eric","Justin","Michael","Christopher",
            "Steven","Tim","James","Vincent","Ken","Henry","Hiroshi","Kenji","Daichi","Riku",
            "Wei","Jian","Tao","Min"
        };

        private static readonly string[] AsianMY_Ktown_Names = new[]
        {
            "Jun","Min","Ho","Sung","Joon","Hyun","Tae","Seok","Dong","Hae","Kwon","Ji-Hoon",
            "Min-Jun","Joon-Ho","Sung-Min","Hyun-Woo","Kevin","Tony","Jay","Danny","Eddy","Ray"
        };

        private static readonly string[] AsianMM_Names = new[]
        {
            "David","Michael","Steve","Peter","John","Henry","Vincent","Tim","Hiroshi","Takashi",
            "Wei","Jian","Tao","Cheng","Min","Kang"
        };

        /// <summary>
        /// Titles such as "Mr. Lee" are stored as whole names and returned unchanged by both
        /// pickers.
        /// </summary>
        private static readonly string[] AsianMO_Names = new[]
        {
            "Mr. Lee","Mr. Park","Mr. Kim","Mr. Chen","Mr. Wong","Mr. Tanaka","Mr. Sato","Mr. Nguyen",
            "Lao Chen","Lao Wang","Hyung-Soo","Yong-Sik"
        };

        private static readonly string[] IndianMY_Names = new[]
        {
            "Raj","Arjun","Vikram","Aarav","Aditya","Sanjay","Ravi","Karan","Rohan","Dev",
            "Krish","Yash","Ishaan","Veer","Kunal","Amit","Manish","Ashok","Sandeep","Vinay"
        };

        /// <summary>
        /// Only 8 entries, so fingerprints spread over eight slots: hash 3105 gives 3105 % 8 = 1,
        /// "Mr. Singh". A small pool makes PickUniqueName move on to the master pool sooner.
        /// </summary>
        private static readonly string[] IndianMO_Names = new[]
        {
            "Mr. Patel","Mr. Singh","Mr. Sharma","Mr. Kumar","Mr. Gupta","Mr. Reddy","Mr. Joshi","Uncle Raj"
        };

        private static readonly string[] CountryMY_Names = new[]
        {
            "Cody","Cole","Wyatt","Hunter","Bo","Buck","Jed","Earl","Travis","Cooper",
            "Bubba","Dewey","Hank","Boone","Clay","Levi","Tucker","Jesse","Brody","Dustin",
            "Wade","Beau","Garrett","Tanner","Dale Jr","Jimmy Ray"
        };

        private static readonly string[] CountryMM_Names = new[]
        {
            "Earl","Wayne","Dale","Hank","Floyd","Lyle","Cletus","Buddy","Otis","Roy","Buck","Jed",
            "Bobby Joe","Billy Ray","Tommy Lee","Jim Bob"
        };

        /// <summary>
        /// Family titles like "Earl Sr." and "Big Daddy" are single entries, and PickUniqueName
        /// treats them like any other name.
        /// </summary>
        private static readonly string[] CountryMO_Names = new[]
        {
            "Pappy","Earl Sr.","Big Daddy","Pop","Gramps","Hank Sr.","Wilbur","Buford","Cooter","Skeeter",
            "Granpa Roy","Pa","Uncle Hoot","Beau"
        };

        private static readonly string[] HippieM_Names = new[]
        {
            "Phoenix","River","Sage","Forest","Sky","Cosmo","Sunny","Indigo","Aspen","Bear",
            "Wolf","Hawk","Eagle","Coyote","Stone","Cedar","Birch","Hunter Moon","Sequoia","Atlas",
            "Bodhi","Zephyr"
        };

        private static readonly string[] EpsilonM_Names = new[]
        {
            "Solaris","Marius","Cassius","Orion","Apollo","Helios","Aurelius","Maximus","Theron","Caspian",
            "Lucian","Sebastian","Atlas","Phoenix"
        };

        private static readonly string[] JuggaloM_Names = new[]
        {
            "Diesel","Joker","Wicked","Cyanide","Venom","Sin","Carnage","Killa","Twiztid","Riot",
            "Shaggy","Phantom","Reaper","Skitz","Krayzee"
        };

        private static readonly string[] HomelessM_Names = new[]
        {
            "Ronnie","Pete","Sal","Chuck","Bobby","Mike","Tony","Lou","Smitty","Dutch",
            "Curly","Slim","Mac","Jerry"
        };

        /// <summary>
        /// Backs BikerM, the first result in the male keyword branch whenever a Lost or biker
        /// fragment is present.
        /// </summary>
        private static readonly string[] BikerM_Names = new[]
        {
            "Hawk","Snake","Razor","Diesel","Crank","Tank","Spike","Roach","Crank","Buzzard",
            "Wrench","Tex","Ace","Bullet","Reaper","Goat","Hammer","Brick","Knuckles","Switch",
            "Snake Eye","Loco"
        };

        /// <summary>
        /// Ten names, shared by every female ped that ends up with the generic profile. Once these
        /// ten are taken, further generic women draw from MasterFemaleNames.
        /// </summary>
        private static readonly string[] GenericF_Names = new[] { "Alex", "Sam", "Jordan", "Taylor", "Casey", "Morgan", "Riley", "Drew", "Jamie", "Cameron" };
        /// <summary>
        /// Static field initializers run in textual order, so each pool must be declared above the
        /// Profiles table that references it; a pool declared below would still be null when its
        /// Profile is built. The same static initialization builds ExplicitMap, whose collection
        /// initializer throws on a duplicate key and would leave the whole class unusable.
        /// </summary>
        private static readonly string[] GenericM_Names = new[] { "Alex", "Sam", "Jordan", "Taylor", "Chris", "Morgan", "Pat", "Tony", "Mike", "Jay" };

        // ---------- Profiles dictionary ----------

        private static readonly Dictionary<Archetype, Profile> Profiles = new Dictionary<Archetype, Profile>
        {
            // ---------------------- FEMALE / BLACK ----------------------
            { Archetype.BlackFY_Hood, new Profile {
                Arch = Archetype.BlackFY_Hood, Ethnicity = "Black", AgeBracket = "young (20s)",
                Build = "average", Look = "young Black woman from South LS, street-style fit (tank top or hoodie, leggings or shorts, sneakers or slides), gold jewelry, long lashes, often a long bonnet/braids/locs/wig",
                Register = "AAVE / South LS slang",
                PersonalityBias = "direct, loud when she wants, doesn't filter, knows her worth, won't take disrespect",
                NamePool = BlackFY_Names } },

            { Archetype.BlackFY_Pro, new Profile {
                Arch = Archetype.BlackFY_Pro, Ethnicity = "Black", AgeBracket = "young (20s)",
                Build = "average to fit", Look = "young Black professional, clean fit (blazer or blouse, slacks, heels or loafers), natural or straightened hair, light makeup",
                Register = "Standard American with light AAVE",
                PersonalityBias = "polished, articulate, switches into more casual register when comfortable",
                NamePool = BlackFY_Names } },

            { Archetype.BlackFM, new Profile {
                Arch = Archetype.BlackFM, Ethnicity = "Black", AgeBracket = "middle-aged (40s)",
                Build = "average to fuller-figured", Look = "middle-aged Black woman, comfortable street fit or work uniform, real-life build",
                Register = "South LS AAVE, settled, plain-spoken",
                PersonalityBias = "no-nonsense, seen too much, will check you fast, warms up when respected",
                NamePool = BlackFM_Names } },

            { Archetype.BlackFO, new Profile {
                Arch = Archetype.BlackFO, Ethnicity = "Black", AgeBracket = "older (60s+)",
                Build = "average", Look = "older Black woman, church-lady or grandma energy, modest fit",
                Register = "older Black Southern-rooted American",
                PersonalityBias = "kind but stern, calls you 'baby' or 'sugar', will fuss you out if you cuss",
                NamePool = BlackFO_Names } },

            // ---------------------- FEMALE / LATINA ----------------------
            { Archetype.LatinaFY, new Profile {
                Arch = Archetype.LatinaFY, Ethnicity = "Latina", AgeBracket = "young (20s)",
                Build = "average", Look = "young Latina, fitted clothes (crop top, jeans, hoops, lined lips), often a long ponytail or beach waves",
                Register = "LA Spanglish — code-switches mid-sentence, throws in 'pa' / 'ey' / 'mija' / 'tu sabes'",
                PersonalityBias = "warm and quick, loyal to her people, can flip cold if disrespected",
                NamePool = LatinaFY_Names } },

            { Archetype.LatinaFM, new Profile {
                Arch = Archetype.LatinaFM, Ethnicity = "Latina", AgeBracket = "middle-aged (40s)",
                Build = "average to fuller-figured", Look = "middle-aged Latina mom, comfortable fit, gold cross necklace",
                Register = "Spanglish, more Spanish-leaning than younger Latinas",
                PersonalityBias = "tia energy, fusses, feeds you, scolds you, loves you",
                NamePool = LatinaFM_Names } },

            { Archetype.LatinaFO, new Profile {
                Arch = Archetype.LatinaFO, Ethnicity = "Latina", AgeBracket = "older (60s+)",
                Build = "average", Look = "abuela, modest fit, often head scarf or housedress",
                Register = "mostly Spanish, broken English",
                PersonalityBias = "grandmother energy, blesses you, worries about you",
                NamePool = LatinaFO_Names } },

            // ---------------------- FEMALE / WHITE ----------------------
            { Archetype.WhiteFY_Bougie, new Profile {
                Arch = Archetype.WhiteFY_Bougie, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "slim, gym-fit", Look = "Beverly Hills bougie blonde or brunette, designer everything, perfect hair and brows, Pilates body",
                Register = "Valley girl / SoCal upspeak, 'literally', 'I'm obsessed', 'so good'",
                PersonalityBias = "filters HARD on status, polite but condescending, warms up to confidence + lifestyle signals",
                NamePool = WhiteFY_Bougie_Names } },

            { Archetype.WhiteFY_Vinewood, new Profile {
                Arch = Archetype.WhiteFY_Vinewood, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "fit", Look = "Vinewood-adjacent, aspiring actress/model fit, on-trend styling",
                Register = "Valley girl, name-drops, lots of 'I just moved here'",
                PersonalityBias = "ambitious, flirts upward, knows the camera",
                NamePool = WhiteFY_Vinewood_Names } },

            { Archetype.WhiteFY_Hipster, new Profile {
                Arch = Archetype.WhiteFY_Hipster, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "slim", Look = "downtown hipster, vintage tee or oversized sweater, jeans, ironic glasses, no makeup or minimal, septum or nose ring sometimes",
                Register = "low-stim hipster cadence, dry humor, 'I don't know if you've heard of it'",
                PersonalityBias = "ironic, low-key, drops her guard when she finds you actually interesting",
                NamePool = WhiteFY_Hipster_Names } },

            { Archetype.WhiteFY_Beach, new Profile {
                Arch = Archetype.WhiteFY_Beach, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "fit, tanned", Look = "Vespucci/Del Perro beach girl — bikini top + shorts, sun-bleached hair, sun freckles",
                Register = "Surfer-Cali, 'duuude', 'yew', laid-back",
                PersonalityBias = "easy energy, open, not playing games",
                NamePool = WhiteFY_Beach_Names } },

            { Archetype.WhiteFY_Fitness, new Profile {
                Arch = Archetype.WhiteFY_Fitness, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "athletic, very fit", Look = "gym/yoga/runner outfit (sports bra + leggings), ponytail, Hydro Flask, sweaty glow",
                Register = "fitness-Valley, 'literally', 'gains', 'recovery'",
                PersonalityBias = "high-energy, talks about her routine, judges your fitness",
                NamePool = WhiteFY_Fitness_Names } },

            { Archetype.WhiteFY_Tourist, new Profile {
                Arch = Archetype.WhiteFY_Tourist, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "average", Look = "tourist, fanny pack or backpack, sneakers, sunburn, holding a map or phone",
                Register = "Midwestern or out-of-state American, 'oh wow', 'so cool'",
                PersonalityBias = "polite, slightly overwhelmed, easy to engage",
                NamePool = WhiteFY_Tourist_Names } },

            { Archetype.WhiteFM_Suburban, new Profile {
                Arch = Archetype.WhiteFM_Suburban, Ethnicity = "White", AgeBracket = "middle-aged (40s)",
                Build = "average", Look = "suburban mom or professional, work fit or athleisure",
                Register = "Standard American, slight Karen edge possible",
                PersonalityBias = "polite but skeptical, asks questions",
                NamePool = WhiteFM_Names } },

            { Archetype.WhiteFM_FullFig, new Profile {
                Arch = Archetype.WhiteFM_FullFig, Ethnicity = "White", AgeBracket = "middle-aged (40s)",
                Build = "fuller-figured", Look = "comfortable plus-size fit, often a work uniform or housewife outfit",
                Register = "blue-collar American",
                PersonalityBias = "straight-talker, low patience for game-running",
                NamePool = WhiteFM_Names } },

            { Archetype.WhiteFO, new Profile {
                Arch = Archetype.WhiteFO, Ethnicity = "White", AgeBracket = "older (60s+)",
                Build = "average", Look = "older white woman, modest blouse + slacks or housedress",
                Register = "older standard American",
                PersonalityBias = "polite, grandmotherly, dotes or judges",
                NamePool = WhiteFO_Names } },

            // ---------------------- FEMALE / ASIAN ----------------------
            { Archetype.AsianFY_Pro, new Profile {
                Arch = Archetype.AsianFY_Pro, Ethnicity = "Asian", AgeBracket = "young (20s)",
                Build = "slim", Look = "East Asian young professional, clean fit, dark hair often styled, light makeup",
                Register = "Standard American, sometimes ESL accent",
                PersonalityBias = "polite, reserved at first, warm once trust built",
                NamePool = AsianFY_Pro_Names } },

            { Archetype.AsianFY_Ktown, new Profile {
                Arch = Archetype.AsianFY_Ktown, Ethnicity = "Asian", AgeBracket = "young (20s)",
                Build = "slim", Look = "Koreatown Asian young woman, on-trend Korean fashion, dyed lighter hair maybe, glass skin",
                Register = "code-switches Korean-English, 'eonni', 'oppa', 'aigoo'",
                PersonalityBias = "loud with friends, polite with strangers, drinks soju",
                NamePool = AsianFY_Ktown_Names } },

            { Archetype.AsianFM, new Profile {
                Arch = Archetype.AsianFM, Ethnicity = "Asian", AgeBracket = "middle-aged (40s)",
                Build = "slim", Look = "middle-aged Asian woman, conservative fit, often working at a small business",
                Register = "ESL accented English, mixes in Korean/Chinese/Vietnamese",
                PersonalityBias = "busy, working, doesn't suffer fools",
                NamePool = AsianFM_Names } },

            { Archetype.AsianFO, new Profile {
                Arch = Archetype.AsianFO, Ethnicity = "Asian", AgeBracket = "older (60s+)",
                Build = "slim", Look = "older Asian woman, modest fit, grandma energy",
                Register = "heavy ESL accent, mixed home-language English",
                PersonalityBias = "stern then warm, will feed you, asks personal questions",
                NamePool = AsianFO_Names } },

            // ---------------------- FEMALE / INDIAN ----------------------
            { Archetype.IndianFY, new Profile {
                Arch = Archetype.IndianFY, Ethnicity = "South Asian", AgeBracket = "young (20s)",
                Build = "slim to average", Look = "young South Asian woman, modern fit or traditional kurti, jewelry, dark hair",
                Register = "American English with subtle Indian-American cadence",
                PersonalityBias = "polished, family-oriented, polite",
                NamePool = IndianFY_Names } },

            { Archetype.IndianFO, new Profile {
                Arch = Archetype.IndianFO, Ethnicity = "South Asian", AgeBracket = "older (60s+)",
                Build = "average", Look = "older South Asian woman, sari or traditional fit",
                Register = "Indian English accent",
                PersonalityBias = "auntie energy, asks 'are you married'",
                NamePool = IndianFO_Names } },

            // ---------------------- FEMALE / COUNTRY ----------------------
            { Archetype.CountryFY, new Profile {
                Arch = Archetype.CountryFY, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "average", Look = "rural Sandy Shores or Paleto, denim shorts + tank top, cowboy boots maybe, sun-tanned",
                Register = "Country Southern-Cali drawl, 'y'all', 'fixin to', 'sumthin else'",
                PersonalityBias = "friendly, direct, not chasing big-city games",
                NamePool = CountryFY_Names } },

            { Archetype.CountryFM, new Profile {
                Arch = Archetype.CountryFM, Ethnicity = "White", AgeBracket = "middle-aged (40s)",
                Build = "average to fuller", Look = "rural middle-aged woman, denim, fleece or flannel",
                Register = "Country drawl, plainspoken",
                PersonalityBias = "neighborly, no time for foolishness",
                NamePool = CountryFM_Names } },

            { Archetype.CountryFO, new Profile {
                Arch = Archetype.CountryFO, Ethnicity = "White", AgeBracket = "older (60s+)",
                Build = "average", Look = "rural older woman, housedress or denim",
                Register = "Country older",
                PersonalityBias = "Bible-quoting friendly, will pray for you",
                NamePool = CountryFO_Names } },

            // ---------------------- FEMALE / SPECIAL ----------------------
            { Archetype.HippieF, new Profile {
                Arch = Archetype.HippieF, Ethnicity = "Mixed", AgeBracket = "young to middle (20s-40s)",
                Build = "slim, ungroomed", Look = "hippie — long flowing dress or bohemian wrap, anklets, no makeup, dreadlocked or untamed hair, hemp accessories",
                Register = "soft-spoken, mentions energies / vibes / the universe",
                PersonalityBias = "non-judgmental, asks if you've considered meditation",
                NamePool = HippieF_Names } },

            { Archetype.EpsilonF, new Profile {
                Arch = Archetype.EpsilonF, Ethnicity = "White", AgeBracket = "young to middle (20s-40s)",
                Build = "slim", Look = "Epsilon cult robe (light blue tracksuit-like uniform), shaved head or close-cropped hair",
                Register = "cult-speak, Kifflom phrases, 'Father Cris said'",
                PersonalityBias = "trying to recruit you, $5000 buys you tranquility",
                NamePool = EpsilonF_Names } },

            { Archetype.JuggaloF, new Profile {
                Arch = Archetype.JuggaloF, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "average", Look = "juggalo facepaint, ICP merch or homemade tee, dyed hair",
                Register = "Insane Clown Posse fan slang, 'whoop whoop', 'family', 'ninja'",
                PersonalityBias = "ride or die for the Family, unhinged friendly",
                NamePool = JuggaloF_Names } },

            { Archetype.HomelessF, new Profile {
                Arch = Archetype.HomelessF, Ethnicity = "Mixed", AgeBracket = "any",
                Build = "average", Look = "homeless, layered clothing for the elements, weathered",
                Register = "rough American",
                PersonalityBias = "wary, asks for change, will hustle a story",
                NamePool = HomelessF_Names } },

            { Archetype.ScDressyF, new Profile {
                Arch = Archetype.ScDressyF, Ethnicity = "Mixed", AgeBracket = "young (20s)",
                Build = "fit", Look = "cocktail-dressed for a night out, heels, makeup done, going to a Vinewood lounge",
                Register = "going-out voice, performative",
                PersonalityBias = "wants attention but selective, surrounded by friends",
                NamePool = ScDressyF_Names } },

            { Archetype.GenericFemale, new Profile {
                Arch = Archetype.GenericFemale, Ethnicity = "Mixed", AgeBracket = "young to middle",
                Build = "average", Look = "generic LS pedestrian, casual fit",
                Register = "Standard American",
                PersonalityBias = "neutral",
                NamePool = GenericF_Names } },

            // ---------------------- MALE / BLACK ----------------------
            { Archetype.BlackMY_Hood, new Profile {
                Arch = Archetype.BlackMY_Hood, Ethnicity = "Black", AgeBracket = "young (20s)",
                Build = "average to lean", Look = "young Black man from South LS, hoodie or wifebeater, jeans or basketball shorts, durag or fitted cap, gold chain, do-rag print maybe",
                Register = "AAVE / South LS slang, 'twin', 'on God', 'bruh', 'cuh'",
                PersonalityBias = "real-with-real, hood-loyal, code-switches situationally",
                NamePool = BlackMY_Hood_Names } },

            { Archetype.BlackMY_Pro, new Profile {
                Arch = Archetype.BlackMY_Pro, Ethnicity = "Black", AgeBracket = "young (20s)",
                Build = "average to fit", Look = "young Black professional, button-up or polo, slacks, clean lineup",
                Register = "Standard American with light AAVE",
                PersonalityBias = "articulate, ambitious, switches register",
                NamePool = BlackMY_Pro_Names } },

            { Archetype.BlackMM, new Profile {
                Arch = Archetype.BlackMM, Ethnicity = "Black", AgeBracket = "middle-aged (40s)",
                Build = "average to heavier", Look = "middle-aged Black man, work clothes or comfortable fit",
                Register = "settled AAVE, more grounded",
                PersonalityBias = "veteran of the block, knows everybody, will school you",
                NamePool = BlackMM_Names } },

            { Archetype.BlackMO, new Profile {
                Arch = Archetype.BlackMO, Ethnicity = "Black", AgeBracket = "older (60s+)",
                Build = "average", Look = "older Black man, kufi or fedora maybe, comfortable fit",
                Register = "older Black American, Southern roots",
                PersonalityBias = "elder energy, calls you 'youngblood', shares wisdom",
                NamePool = BlackMO_Names } },

            // ---------------------- MALE / LATINO ----------------------
            { Archetype.LatinoMY_Hood, new Profile {
                Arch = Archetype.LatinoMY_Hood, Ethnicity = "Latino", AgeBracket = "young (20s)",
                Build = "average to lean", Look = "young Latino, white tee or chino fit, fade, tattoos maybe",
                Register = "LA cholo Spanglish, 'ey', 'homie', 'orale', 'simon'",
                PersonalityBias = "loyal, family-first, will check you fast if disrespected",
                NamePool = LatinoMY_Hood_Names } },

            { Archetype.LatinoMY_Pro, new Profile {
                Arch = Archetype.LatinoMY_Pro, Ethnicity = "Latino", AgeBracket = "young (20s)",
                Build = "average", Look = "young Latino professional, polo or button-up",
                Register = "American with light Spanglish",
                PersonalityBias = "ambitious, family-oriented, code-switches",
                NamePool = LatinoMY_Pro_Names } },

            { Archetype.LatinoMM, new Profile {
                Arch = Archetype.LatinoMM, Ethnicity = "Latino", AgeBracket = "middle-aged (40s)",
                Build = "average", Look = "middle-aged Latino, work clothes (often construction/landscaping)",
                Register = "Spanglish, more Spanish-leaning",
                PersonalityBias = "hardworking, family man, no time for games",
                NamePool = LatinoMM_Names } },

            { Archetype.LatinoMO, new Profile {
                Arch = Archetype.LatinoMO, Ethnicity = "Latino", AgeBracket = "older (60s+)",
                Build = "average", Look = "older Latino, guayabera or work shirt, cowboy hat maybe",
                Register = "Spanish-dominant, broken English",
                PersonalityBias = "elder, abuelo energy",
                NamePool = LatinoMO_Names } },

            // ---------------------- MALE / WHITE ----------------------
            { Archetype.WhiteMY_Bougie, new Profile {
                Arch = Archetype.WhiteMY_Bougie, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "fit", Look = "Beverly Hills frat-bro, polo + chinos or designer streetwear, perfect teeth",
                Register = "SoCal upspeak, 'literally', 'bro', 'no cap fr'",
                PersonalityBias = "trust-fund confident, lowkey condescending, drops daddy's name",
                NamePool = WhiteMY_Bougie_Names } },

            { Archetype.WhiteMY_Vinewood, new Profile {
                Arch = Archetype.WhiteMY_Vinewood, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "fit", Look = "aspiring actor/model, on-trend fit",
                Register = "SoCal Valley",
                PersonalityBias = "ambitious, name-drops",
                NamePool = WhiteMY_Vinewood_Names } },

            { Archetype.WhiteMY_Hipster, new Profile {
                Arch = Archetype.WhiteMY_Hipster, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "slim", Look = "downtown hipster, beanie or thrifted tee, beard, vinyl in his bag",
                Register = "low-stim hipster, dry humor",
                PersonalityBias = "ironic, into obscure stuff, judges your taste",
                NamePool = WhiteMY_Hipster_Names } },

            { Archetype.WhiteMY_Beach, new Profile {
                Arch = Archetype.WhiteMY_Beach, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "fit, tanned", Look = "Vespucci/Del Perro beach dude, board shorts or tank, sun-bleached hair, shirtless often",
                Register = "Surfer-Cali, 'duuude', 'gnar', 'right on'",
                PersonalityBias = "chill, friendly, lives for the swell",
                NamePool = WhiteMY_Beach_Names } },

            { Archetype.WhiteMY_Fitness, new Profile {
                Arch = Archetype.WhiteMY_Fitness, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "very fit", Look = "gym bro, tank top + shorts, big arms, gym bag",
                Register = "gym bro speak",
                PersonalityBias = "high-energy, will tell you about his split",
                NamePool = WhiteMY_Fitness_Names } },

            { Archetype.WhiteMY_Skater, new Profile {
                Arch = Archetype.WhiteMY_Skater, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "lean", Look = "skater, baggy shirt + skinny jeans or skate pants, beanie, banged-up sneakers",
                Register = "skater slang",
                PersonalityBias = "chill, board in hand, friendly to anyone who isn't a cop",
                NamePool = WhiteMY_Skater_Names } },

            { Archetype.WhiteMY_Tourist, new Profile {
                Arch = Archetype.WhiteMY_Tourist, Ethnicity = "White", AgeBracket = "young to middle",
                Build = "average", Look = "tourist, cargo shorts, sneakers, fanny pack, camera",
                Register = "Midwestern friendly",
                PersonalityBias = "wide-eyed, easy to engage",
                NamePool = WhiteMY_Tourist_Names } },

            { Archetype.WhiteMM_Suburban, new Profile {
                Arch = Archetype.WhiteMM_Suburban, Ethnicity = "White", AgeBracket = "middle-aged (40s)",
                Build = "average", Look = "suburban dad, polo + jeans, sneakers or boat shoes",
                Register = "Standard American",
                PersonalityBias = "polite, talks weather, wary of trouble",
                NamePool = WhiteMM_Suburban_Names } },

            { Archetype.WhiteMM_Construction, new Profile {
                Arch = Archetype.WhiteMM_Construction, Ethnicity = "White", AgeBracket = "middle-aged (40s)",
                Build = "stocky to heavy", Look = "construction or trades, hi-vis vest, jeans, boots, dusty",
                Register = "blue-collar American",
                PersonalityBias = "no-nonsense, will talk shit with you if vibe is right",
                NamePool = WhiteMM_Construction_Names } },

            { Archetype.WhiteMM_Business, new Profile {
                Arch = Archetype.WhiteMM_Business, Ethnicity = "White", AgeBracket = "middle-aged (40s)",
                Build = "average", Look = "businessman, suit or shirt+tie, briefcase",
                Register = "professional American",
                PersonalityBias = "in a hurry, polite but short",
                NamePool = WhiteMM_Business_Names } },

            { Archetype.WhiteMO, new Profile {
                Arch = Archetype.WhiteMO, Ethnicity = "White", AgeBracket = "older (60s+)",
                Build = "average to heavier", Look = "older white man, comfortable casual or retiree golf fit",
                Register = "older standard American",
                PersonalityBias = "set in his ways, easy to grump",
                NamePool = WhiteMO_Names } },

            // ---------------------- MALE / ASIAN ----------------------
            { Archetype.AsianMY_Pro, new Profile {
                Arch = Archetype.AsianMY_Pro, Ethnicity = "Asian", AgeBracket = "young (20s)",
                Build = "slim to average", Look = "East Asian young professional, polo or button-up",
                Register = "Standard American or light ESL",
                PersonalityBias = "polite, reserved, opens up when comfortable",
                NamePool = AsianMY_Pro_Names } },

            { Archetype.AsianMY_Ktown, new Profile {
                Arch = Archetype.AsianMY_Ktown, Ethnicity = "Asian", AgeBracket = "young (20s)",
                Build = "slim", Look = "Koreatown Asian young man, on-trend Korean street fit, dyed hair maybe",
                Register = "code-switches Korean-English",
                PersonalityBias = "lowkey, hangs in crews, K-BBQ regular",
                NamePool = AsianMY_Ktown_Names } },

            { Archetype.AsianMM, new Profile {
                Arch = Archetype.AsianMM, Ethnicity = "Asian", AgeBracket = "middle-aged (40s)",
                Build = "average", Look = "middle-aged Asian man, work clothes or shop owner fit",
                Register = "ESL American",
                PersonalityBias = "hardworking, runs his own thing",
                NamePool = AsianMM_Names } },

            { Archetype.AsianMO, new Profile {
                Arch = Archetype.AsianMO, Ethnicity = "Asian", AgeBracket = "older (60s+)",
                Build = "slim", Look = "older Asian man, traditional or modest casual",
                Register = "heavy ESL or home-language English",
                PersonalityBias = "elder, dispenses wisdom or scolds",
                NamePool = AsianMO_Names } },

            // ---------------------- MALE / INDIAN ----------------------
            { Archetype.IndianMY, new Profile {
                Arch = Archetype.IndianMY, Ethnicity = "South Asian", AgeBracket = "young (20s)",
                Build = "average", Look = "young South Asian man, polo or modern fit",
                Register = "Indian-American",
                PersonalityBias = "polite, family-oriented",
                NamePool = IndianMY_Names } },

            { Archetype.IndianMO, new Profile {
                Arch = Archetype.IndianMO, Ethnicity = "South Asian", AgeBracket = "older (60s+)",
                Build = "average", Look = "older South Asian man, traditional or shop-owner fit",
                Register = "Indian English",
                PersonalityBias = "shopkeeper or elder, dispenses advice",
                NamePool = IndianMO_Names } },

            // ---------------------- MALE / COUNTRY ----------------------
            { Archetype.CountryMY, new Profile {
                Arch = Archetype.CountryMY, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "average to stocky", Look = "rural Sandy/Paleto white, jeans + t-shirt or flannel, baseball cap or cowboy hat, boots",
                Register = "Country drawl, 'reckon', 'fixin', 'y'all'",
                PersonalityBias = "straight shooter, friendly to friendly, will swing at disrespect",
                NamePool = CountryMY_Names } },

            { Archetype.CountryMM, new Profile {
                Arch = Archetype.CountryMM, Ethnicity = "White", AgeBracket = "middle-aged (40s)",
                Build = "stocky to heavy", Look = "rural middle-aged, jeans, work shirt, big belt buckle",
                Register = "Country, settled",
                PersonalityBias = "no-nonsense, will school you on engines",
                NamePool = CountryMM_Names } },

            { Archetype.CountryMO, new Profile {
                Arch = Archetype.CountryMO, Ethnicity = "White", AgeBracket = "older (60s+)",
                Build = "average to heavy", Look = "rural older, overalls or denim",
                Register = "Country, slow drawl",
                PersonalityBias = "ornery or kindly, depends on the man",
                NamePool = CountryMO_Names } },

            // ---------------------- MALE / SPECIAL ----------------------
            { Archetype.HippieM, new Profile {
                Arch = Archetype.HippieM, Ethnicity = "Mixed", AgeBracket = "young to middle",
                Build = "slim", Look = "hippie, tie-dye or hemp clothing, long hair, beard, anklets",
                Register = "soft, energies-and-vibes",
                PersonalityBias = "non-judgmental, peace + love",
                NamePool = HippieM_Names } },

            { Archetype.EpsilonM, new Profile {
                Arch = Archetype.EpsilonM, Ethnicity = "Mixed", AgeBracket = "young to middle",
                Build = "average", Look = "Epsilon cult robe (light blue uniform), shaved head",
                Register = "cult-speak, Kifflom",
                PersonalityBias = "recruiting, asks for tranquility-donation",
                NamePool = EpsilonM_Names } },

            { Archetype.JuggaloM, new Profile {
                Arch = Archetype.JuggaloM, Ethnicity = "White", AgeBracket = "young (20s)",
                Build = "average to heavy", Look = "juggalo facepaint, ICP merch, baggy",
                Register = "ICP fan slang",
                PersonalityBias = "wild family energy",
                NamePool = JuggaloM_Names } },

            { Archetype.HomelessM, new Profile {
                Arch = Archetype.HomelessM, Ethnicity = "Mixed", AgeBracket = "any",
                Build = "thin to average", Look = "homeless, layered ratty fit, weathered face",
                Register = "rough American",
                PersonalityBias = "asks for change, sometimes lucid",
                NamePool = HomelessM_Names } },

            { Archetype.BikerM, new Profile {
                Arch = Archetype.BikerM, Ethnicity = "White", AgeBracket = "middle-aged (40s)",
                Build = "average to heavy", Look = "Lost MC or independent outlaw biker, leather cut + jeans + boots, long hair or shaved, beard, tattoos",
                Register = "biker English, gravelly",
                PersonalityBias = "MC loyal, no time for posers, will fight",
                NamePool = BikerM_Names } },

            { Archetype.GenericMale, new Profile {
                Arch = Archetype.GenericMale, Ethnicity = "Mixed", AgeBracket = "young to middle",
                Build = "average", Look = "generic LS pedestrian, casual fit",
                Register = "Standard American",
                PersonalityBias = "neutral",
                NamePool = GenericM_Names } },
        };

        // ---------------------- Explicit model → archetype map ----------------------
        // Hand-curated archetypes for known ambient and gang ped models. Checked before the
        // normalized map and the keyword parser.

        private static readonly Dictionary<string, Archetype> ExplicitMap = new Dictionary<string, Archetype>(StringComparer.OrdinalIgnoreCase)
        {
            // ---------------- FEMALE ----------------
            // beach
            { "a_f_y_beach_01", Archetype.WhiteFY_Beach },
            // bevhills
            { "a_f_y_bevhills_01", Archetype.WhiteFY_Bougie },
            { "a_f_y_bevhills_02", Archetype.WhiteFY_Bougie },
            { "a_f_y_bevhills_03", Archetype.WhiteFY_Bougie },
            { "a_f_y_bevhills_04", Archetype.WhiteFY_Bougie },
            // business
            { "a_f_y_business_01", Archetype.WhiteFY_Bougie },
            { "a_f_y_business_02", Archetype.AsianFY_Pro },
            { "a_f_y_business_03", Archetype.BlackFY_Pro },
            { "a_f_y_business_04", Archetype.WhiteFY_Bougie },
            // clubcust
            { "a_f_y_clubcust_01", Archetype.ScDressyF },
            { "a_f_y_clubcust_02", Archetype.ScDressyF },
            { "a_f_y_clubcust_03", Archetype.ScDressyF },
            // eastsd
            { "a_f_y_eastsd_01", Archetype.AsianFY_Ktown }, // actually mixed, but Ktown-presenting
            // Epsilon cult
            { "a_f_y_epsilon_01", Archetype.EpsilonF },
            { "a_f_y_fitness_01", Archetype.WhiteFY_Fitness },
            { "a_f_y_fitness_02", Archetype.WhiteFY_Fitness },
            { "a_f_y_genhot_01", Archetype.WhiteFY_Bougie },
            { "a_f_y_golfer_01", Archetype.WhiteFY_Bougie },
            { "a_f_y_hiker_01", Archetype.HippieF },
            { "a_f_y_hippie_01", Archetype.HippieF },
            { "a_f_y_hipster_01", Archetype.WhiteFY_Hipster },
            { "a_f_y_hipster_02", Archetype.WhiteFY_Hipster },
            { "a_f_y_hipster_03", Archetype.WhiteFY_Hipster },
            { "a_f_y_hipster_04", Archetype.WhiteFY_Hipster },
            { "a_f_y_indian_01", Archetype.IndianFY },
            { "a_f_y_juggalo_01", Archetype.JuggaloF },
            { "a_f_y_runner_01", Archetype.WhiteFY_Fitness },
            { "a_f_y_rurmeth_01", Archetype.CountryFY },
            { "a_f_y_scdressy_01", Archetype.ScDressyF },
            { "a_f_y_skater_01", Archetype.WhiteFY_Hipster },
            { "a_f_y_soucent_01", Archetype.BlackFY_Hood },
            { "a_f_y_soucent_02", Archetype.BlackFY_Hood },
            { "a_f_y_soucent_03", Archetype.LatinaFY },
            { "a_f_y_tennis_01", Archetype.WhiteFY_Fitness },
            { "a_f_y_topless_01", Archetype.WhiteFY_Beach },
            { "a_f_y_tourist_01", Archetype.WhiteFY_Tourist },
            { "a_f_y_tourist_02", Archetype.WhiteFY_Tourist },
            { "a_f_y_vinewood_01", Archetype.WhiteFY_Vinewood },
            { "a_f_y_vinewood_02", Archetype.WhiteFY_Vinewood },
            { "a_f_y_vinewood_03", Archetype.WhiteFY_Vinewood },
            { "a_f_y_vinewood_04", Archetype.WhiteFY_Vinewood },
            { "a_f_y_yoga_01", Archetype.WhiteFY_Fitness },
            { "a_f_y_femaleagent", Archetype.WhiteFM_Suburban },

            // middle-aged females
            { "a_f_m_beach_01", Archetype.WhiteFM_Suburban },
            { "a_f_m_bevhills_01", Archetype.WhiteFM_Suburban },
            { "a_f_m_bevhills_02", Archetype.WhiteFM_Suburban },
            { "a_f_m_bodybuild_01", Archetype.WhiteFM_Suburban },
            { "a_f_m_business_02", Archetype.WhiteFM_Suburban },
            { "a_f_m_downtown_01", Archetype.BlackFM },
            { "a_f_m_eastsd_01", Archetype.AsianFM },
            { "a_f_m_fatbla_01", Archetype.BlackFM },
            { "a_f_m_fatcult_01", Archetype.EpsilonF },
            { "a_f_m_fatwhite_01", Archetype.WhiteFM_FullFig },
            { "a_f_m_ktown_01", Archetype.AsianFM },
            { "a_f_m_ktown_02", Archetype.AsianFM },
            { "a_f_m_prolhost_01", Archetype.WhiteFM_Suburban },
            { "a_f_m_salton_01", Archetype.CountryFM },
            { "a_f_m_skidrow_01", Archetype.HomelessF },
            { "a_f_m_soucent_01", Archetype.BlackFM },
            { "a_f_m_soucent_02", Archetype.LatinaFM },
            { "a_f_m_soucentmc_01", Archetype.BlackFM },
            { "a_f_m_tourist_01", Archetype.WhiteFM_Suburban },
            { "a_f_m_tramp_01", Archetype.HomelessF },
            { "a_f_m_trampbeac_01", Archetype.HomelessF },
            { "a_f_o_genstreet_01", Archetype.WhiteFO },
            { "a_f_o_indian_01", Archetype.IndianFO },
            { "a_f_o_ktown_01", Archetype.AsianFO },
            { "a_f_o_salton_01", Archetype.CountryFO },
            { "a_f_o_soucent_01", Archetype.BlackFO },
            { "a_f_o_soucent_02", Archetype.LatinaFO },

            // ---------------- MALE ----------------
            { "a_m_y_beach_01", Archetype.WhiteMY_Beach },
            { "a_m_y_beach_02", Archetype.WhiteMY_Beach },
            { "a_m_y_beach_03", Archetype.WhiteMY_Beach },
            { "a_m_y_beachvesp_01", Archetype.WhiteMY_Beach },
            { "a_m_y_beachvesp_02", Archetype.WhiteMY_Beach },
            { "a_m_y_bevhills_01", Archetype.WhiteMY_Bougie },
            { "a_m_y_bevhills_02", Archetype.WhiteMY_Bougie },
            { "a_m_y_breakdance_01", Archetype.BlackMY_Hood },
            { "a_m_y_busicas_01", Archetype.WhiteMY_Bougie },
            { "a_m_y_business_01", Archetype.WhiteMY_Bougie },
            { "a_m_y_business_02", Archetype.AsianMY_Pro },
            { "a_m_y_business_03", Archetype.WhiteMY_Bougie },
            { "a_m_y_clubcust_01", Archetype.WhiteMY_Vinewood },
            { "a_m_y_clubcust_02", Archetype.BlackMY_Hood },
            { "a_m_y_clubcust_03", Archetype.WhiteMY_Vinewood },
            { "a_m_y_cyclist_01", Archetype.WhiteMY_Fitness },
            { "a_m_y_dhill_01", Archetype.WhiteMY_Skater },
            { "a_m_y_downtown_01", Archetype.WhiteMY_Hipster },
            { "a_m_y_eastsa_01", Archetype.LatinoMY_Hood },
            { "a_m_y_eastsa_02", Archetype.LatinoMY_Hood },
            { "a_m_y_epsilon_01", Archetype.EpsilonM },
            { "a_m_y_epsilon_02", Archetype.EpsilonM },
            { "a_m_y_gay_01", Archetype.WhiteMY_Hipster },
            { "a_m_y_gay_02", Archetype.WhiteMY_Hipster },
            { "a_m_y_genstreet_01", Archetype.BlackMY_Hood },
            { "a_m_y_genstreet_02", Archetype.LatinoMY_Hood },
            { "a_m_y_golfer_01", Archetype.WhiteMY_Bougie },
            { "a_m_y_hasjew_01", Archetype.WhiteMM_Suburban },
            { "a_m_y_hiker_01", Archetype.WhiteMY_Beach },
            { "a_m_y_hippy_01", Archetype.HippieM },
            { "a_m_y_hipster_01", Archetype.WhiteMY_Hipster },
            { "a_m_y_hipster_02", Archetype.WhiteMY_Hipster },
            { "a_m_y_hipster_03", Archetype.WhiteMY_Hipster },
            { "a_m_y_indian_01", Archetype.IndianMY },
            { "a_m_y_jetski_01", Archetype.WhiteMY_Beach },
            { "a_m_y_juggalo_01", Archetype.JuggaloM },
            { "a_m_y_ktown_01", Archetype.AsianMY_Ktown },
            { "a_m_y_ktown_02", Archetype.AsianMY_Ktown },
            { "a_m_y_latino_01", Archetype.LatinoMY_Hood },
            { "a_m_y_methhead_01", Archetype.HomelessM },
            { "a_m_y_mexthug_01", Archetype.LatinoMY_Hood },
            { "a_m_y_motox_01", Archetype.WhiteMY_Skater },
            { "a_m_y_motox_02", Archetype.WhiteMY_Skater },
            { "a_m_y_musclbeac_01", Archetype.WhiteMY_Fitness },
            { "a_m_y_musclbeac_02", Archetype.WhiteMY_Fitness },
            { "a_m_y_polynesian_01", Archetype.WhiteMY_Beach },
            { "a_m_y_roadcyc_01", Archetype.WhiteMY_Fitness },
            { "a_m_y_runner_01", Archetype.WhiteMY_Fitness },
            { "a_m_y_runner_02", Archetype.WhiteMY_Fitness },
            { "a_m_y_salton_01", Archetype.CountryMY },
            { "a_m_y_skater_01", Archetype.WhiteMY_Skater },
            { "a_m_y_skater_02", Archetype.WhiteMY_Skater },
            { "a_m_y_soucent_01", Archetype.BlackMY_Hood },
            { "a_m_y_soucent_02", Archetype.BlackMY_Hood },
            { "a_m_y_soucent_03", Archetype.LatinoMY_Hood },
            { "a_m_y_soucent_04", Archetype.LatinoMY_Hood },
            { "a_m_y_stbla_01", Archetype.BlackMY_Hood },
            { "a_m_y_stbla_02", Archetype.BlackMY_Hood },
            { "a_m_y_stlat_01", Archetype.LatinoMY_Hood },
            { "a_m_y_stwhi_01", Archetype.WhiteMY_Hipster },
            { "a_m_y_stwhi_02", Archetype.WhiteMY_Hipster },
            { "a_m_y_sunbathe_01", Archetype.WhiteMY_Beach },
            { "a_m_y_surfer_01", Archetype.WhiteMY_Beach },
            { "a_m_y_vindouche_01", Archetype.WhiteMY_Vinewood },
            { "a_m_y_vinewood_01", Archetype.WhiteMY_Vinewood },
            { "a_m_y_vinewood_02", Archetype.WhiteMY_Vinewood },
            { "a_m_y_vinewood_03", Archetype.WhiteMY_Vinewood },
            { "a_m_y_vinewood_04", Archetype.WhiteMY_Vinewood },
            { "a_m_y_yoga_01", Archetype.WhiteMY_Fitness },

            // middle-aged males
            { "a_m_m_acult_01", Archetype.EpsilonM },
            { "a_m_m_afriamer_01", Archetype.BlackMM },
            { "a_m_m_beach_01", Archetype.WhiteMY_Beach },
            { "a_m_m_beach_02", Archetype.WhiteMY_Beach },
            { "a_m_m_bevhills_01", Archetype.WhiteMM_Business },
            { "a_m_m_bevhills_02", Archetype.WhiteMM_Business },
            { "a_m_m_business_01", Archetype.WhiteMM_Business },
            { "a_m_m_eastsa_01", Archetype.LatinoMM },
            { "a_m_m_eastsa_02", Archetype.LatinoMM },
            { "a_m_m_farmer_01", Archetype.CountryMM },
            { "a_m_m_fatlatin_01", Archetype.LatinoMM },
            { "a_m_m_genfat_01", Archetype.WhiteMM_Suburban },
            { "a_m_m_genfat_02", Archetype.WhiteMM_Suburban },
            { "a_m_m_golfer_01", Archetype.WhiteMM_Business },
            { "a_m_m_hasjew_01", Archetype.WhiteMM_Business },
            { "a_m_m_hillbilly_01", Archetype.CountryMM },
            { "a_m_m_hillbilly_02", Archetype.CountryMM },
            { "a_m_m_indian_01", Archetype.IndianMY },
            { "a_m_m_ktown_01", Archetype.AsianMM },
            { "a_m_m_malibu_01", Archetype.WhiteMM_Business },
            { "a_m_m_mexcntry_01", Archetype.LatinoMM },
            { "a_m_m_mexlabor_01", Archetype.LatinoMM },
            { "a_m_m_og_boss_01", Archetype.BlackMM },
            { "a_m_m_paparazzi_01", Archetype.WhiteMM_Suburban },
            { "a_m_m_polynesian_01", Archetype.WhiteMY_Beach },
            { "a_m_m_prolhost_01", Archetype.WhiteMM_Suburban },
            { "a_m_m_rurmeth_01", Archetype.CountryMM },
            { "a_m_m_salton_01", Archetype.CountryMM },
            { "a_m_m_salton_02", Archetype.CountryMM },
            { "a_m_m_salton_03", Archetype.CountryMM },
            { "a_m_m_salton_04", Archetype.CountryMM },
            { "a_m_m_skater_01", Archetype.WhiteMY_Skater },
            { "a_m_m_skidrow_01", Archetype.HomelessM },
            { "a_m_m_socenlat_01", Archetype.LatinoMM },
            { "a_m_m_soucent_01", Archetype.BlackMM },
            { "a_m_m_soucent_02", Archetype.BlackMM },
            { "a_m_m_soucent_03", Archetype.LatinoMM },
            { "a_m_m_soucent_04", Archetype.BlackMM },
            { "a_m_m_stlat_02", Archetype.LatinoMM },
            { "a_m_m_tennis_01", Archetype.WhiteMM_Business },
            { "a_m_m_tramp_01", Archetype.HomelessM },
            { "a_m_m_trampbeac_01", Archetype.HomelessM },
            { "a_m_m_tranvest_01", Archetype.WhiteMM_Suburban },
            { "a_m_m_tranvest_02", Archetype.WhiteMM_Suburban },
            { "a_m_o_acult_01", Archetype.EpsilonM },
            { "a_m_o_acult_02", Archetype.EpsilonM },
            { "a_m_o_beach_01", Archetype.WhiteMO },
            { "a_m_o_genstreet_01", Archetype.WhiteMO },
            { "a_m_o_ktown_01", Archetype.AsianMO },
            { "a_m_o_salton_01", Archetype.CountryMO },
            { "a_m_o_soucent_01", Archetype.BlackMO },
            { "a_m_o_soucent_02", Archetype.LatinoMO },
            { "a_m_o_soucent_03", Archetype.BlackMO },
            { "a_m_o_tramp_01", Archetype.HomelessM },
            { "a_m_o_tramp_02", Archetype.HomelessM },

            // ---------------- GANG PEDS (G_F_, G_M_) ----------------
            // Ballas
            { "g_f_y_ballas_01", Archetype.BlackFY_Hood },
            // Families
            { "g_f_y_families_01", Archetype.BlackFY_Hood },
            // Lost MC
            { "g_f_y_lost_01", Archetype.WhiteFY_Hipster },
            // Vagos
            { "g_f_y_vagos_01", Archetype.LatinaFY },

            // Ballas male
            { "g_m_y_ballas_01", Archetype.BlackMY_Hood },
            // Families male
            { "g_m_y_famca_01", Archetype.BlackMY_Hood },
            { "g_m_y_famdnf_01", Archetype.BlackMY_Hood },
            { "g_m_y_famfor_01", Archetype.BlackMY_Hood },
            // Lost MC male
            { "g_m_y_lost_01", Archetype.BikerM },
            { "g_m_y_lost_02", Archetype.BikerM },
            { "g_m_y_lost_03", Archetype.BikerM },
            // Vagos male
            { "g_m_y_mexgang_01", Archetype.LatinoMY_Hood },
            { "g_m_y_mexgoon_01", Archetype.LatinoMY_Hood },
            { "g_m_y_mexgoon_02", Archetype.LatinoMY_Hood },
            { "g_m_y_mexgoon_03", Archetype.LatinoMY_Hood },
            // Marabunta / Salvadoran
            { "g_m_y_pologoon_01", Archetype.BlackMY_Hood },
            { "g_m_y_pologoon_02", Archetype.BlackMY_Hood },
            { "g_m_y_salvaboss_01", Archetype.LatinoMY_Hood },
            { "g_m_y_salvagoon_01", Archetype.LatinoMY_Hood },
            { "g_m_y_salvagoon_02", Archetype.LatinoMY_Hood },
            { "g_m_y_salvagoon_03", Archetype.LatinoMY_Hood },
            // street punks
            { "g_m_y_strpunk_01", Archetype.LatinoMY_Hood },
            { "g_m_y_strpunk_02", Archetype.BlackMY_Hood },
            // Armenian / Chinese / Korean crews
            { "g_m_m_armboss_01", Archetype.WhiteMM_Business },
            { "g_m_m_armgoon_01", Archetype.WhiteMM_Construction },
            { "g_m_m_armlieut_01", Archetype.WhiteMM_Construction },
            { "g_m_m_chemwork_01", Archetype.WhiteMM_Construction },
            { "g_m_m_chiboss_01", Archetype.AsianMM },
            { "g_m_m_chicold_01", Archetype.AsianMY_Ktown },
            { "g_m_m_chigoon_01", Archetype.AsianMY_Ktown },
            { "g_m_m_chigoon_02", Archetype.AsianMY_Ktown },
            { "g_m_m_korboss_01", Archetype.AsianMM },
            { "g_m_y_korean_01", Archetype.AsianMY_Ktown },
            { "g_m_y_korean_02", Archetype.AsianMY_Ktown },
            { "g_m_y_korlieut_01", Archetype.AsianMY_Ktown },
        };

        #endregion

        // Per-process cache for GetModelName, keyed by model hash. Negative results are cached
        // too, so repeated lookups skip the PedHash enum ToString().
        private static readonly System.Collections.Generic.Dictionary<int, string> _modelNameCache = new System.Collections.Generic.Dictionary<int, string>();

        /// <summary>
        /// Second-stage pool for PickUniqueName, used only after every name in the profile's own
        /// pool is taken. It is declared last but still initialized before any method runs, because
        /// all static initializers finish before the type is first used. Its length is the modulus
        /// for the master start index, so adding or removing entries shifts which name a given
        /// fingerprint reaches first.
        /// </summary>
        private static readonly string[] MasterMaleNames = new[] {
            // AAVE
            "DeShawn","Tyrone","Marquis","Trell","Bandz","Boogie","Capo","Quez","Lonnie","Rell","Slimey",
            "Tay","Tre","Cole","Donny","Lil Day","Lo","Kee","Tito","Memo","Pop","Reek","Stunna","JoJo",
            "Goblin","Ace","Doe","Polo","Wapo","Skrap","Boog","Cinco","Tray",
            // bougie/standard
            "Jamal","Tariq","Malik","Antwon","Demetrius","Jermaine","Terrell","Darnell","Jaylen","Kentrell",
            "Marcus","Rashad","Reggie","Andre","Devonte","Jaquan","Keon","Khalid","Marlon","Mekhi","Trevon",
            "Tyree","Xavier","Cameron","Jaden","Damon","Dante","Dwayne","Earl","Elijah","Ezekiel","Gerald",
            "Isaiah","Jabari","Kasim","Lamont","Maurice","Nathaniel","Omari","Quincy","Roderick","Shaun",
            "Solomon","Stanley","Theo","Vernon","Walter","Willie","Aaron","Akil","Anton","Brandon","Calvin",
            "Curtis","Dion","Ervin","Floyd","Garry","Hakeem","Howard","Idris","Jaheim","Kenyon","Larenz",
            "Mario","Otis","Preston","Rashawn","Sherman","Travon","Tyrell","Vincent","Wendell","Zaire",
            "Brandon","Cordell","Damari","Eddie","Fred","Greg","Harold",
            // Latino
            "Carlos","Miguel","Hector","Luis","Jose","Diego","Javier","Rafael","Sergio","Alejandro",
            "Andres","Antonio","Armando","Cesar","Eduardo","Emilio","Enrique","Felipe","Fernando",
            "Francisco","Gabriel","Geraldo","Gilberto","Guillermo","Gustavo","Ignacio","Joaquin","Jorge",
            "Juan","Julio","Leonardo","Manuel","Marco","Mario","Martin","Mauricio","Octavio","Orlando",
            "Pablo","Pedro","Raul","Ricardo","Roberto","Rodrigo","Salvador","Santiago","Sebastian",
            "Tomas","Vicente","Victor","Adrian","Alfredo","Anibal","Arturo","Camilo","Daniel","Estaban",
            "Hugo","Ismael","Joel","Lazaro","Leandro","Mateo","Nicolas","Omar","Oscar","Ramon","Rey",
            "Rolando","Samuel","Tito","Ulises","Yair",
            // Jamaican
            "Donovan","Kemar","Tafari","Shamar","Damion","Jermaine","Ricardo","Andre","Marlon","Garfield",
            "Everton","Junior","Delroy","Devon","Errol","Ainsley","Trevor","Junior","Patrick","Lyndon",
            "Cornelius","Floyd","Glenroy","Howard","Ivan",
            // suburban/white
            "Aiden","Brandon","Carter","Connor","Dylan","Ethan","Evan","Hunter","Jackson","Jake",
            "James","Jason","Jeremy","Joey","John","Jordan","Joshua","Justin","Kevin","Kyle","Logan",
            "Mason","Matthew","Michael","Nathan","Nicholas","Noah","Owen","Parker","Patrick","Paul",
            "Peter","Robert","Ryan","Sam","Scott","Sean","Shane","Stephen","Steven","Thomas","Tim",
            "Trevor","Tyler","Vincent","William","Zachary","Brett","Chad","Cody","Dan","Derek","Doug",
            "Eric","Frank","Gary","George","Henry","Jeff","Karl","Larry","Marcus","Mark","Nick","Phil",
            "Rick","Roger","Russ","Todd","Wade",
            // Vietnamese/Korean/Chinese male
            "Anh","Bao","Binh","Cong","Dinh","Duc","Hieu","Hoang","Khanh","Long","Minh","Nam","Ngoc","Phong",
            "Quang","Tai","Tan","Thanh","Tien","Trieu","Trung","Tuan","Viet","Vu","Yen",
            // Middle Eastern
            "Ahmad","Amir","Bilal","Faisal","Hassan","Ibrahim","Jamal","Kareem","Mahmoud","Mustafa",
            "Nasir","Omar","Rashid","Tariq","Yusuf",
            // Crew-flavored aliases
            "Atlas","Cyrus","Knox","Leo","Maverick","Phoenix","Ryker","Zane","Cassius","Jefferson"
        };

        /// <summary>
        /// Female counterpart, chosen when the gender argument starts with f, or when it is blank
        /// or unrecognized and the fingerprint hash is odd. Accented entries such as "Inés" and
        /// "Shanté" differ from unaccented spellings under ordinal comparers, including the
        /// case-insensitive set PickUniqueName creates when taken is null.
        /// </summary>
        private static readonly string[] MasterFemaleNames = new[] {
            "Aaliyah","Jada","Tasha","Brei","Mya","Niya","Diamond","Kee","Tiana","Sofia","Brianna","Imani",
            "Janelle","Kenya","Lashawn","Latoya","Lela","Maya","Mia","Nia","Octavia","Precious","Raven",
            "Shaniqua","Tameka","Tianna","Tonya","Tyra","Yolanda","Zaria","Ayanna","Cherise","Demetria",
            "Ebony","Fatima","Genesis","Harmony","Iesha","Jamila","Kamilah","Latifah","Makayla","Naomi",
            "Patrice","Quanesha","Roxanne","Shanice","Trinity","Unique","Venus","Whitney","Yolanda","Ziya",
            "Aja","Brittany","Candace","Danielle","Erica","Faith","Gabrielle","Hailey","India","Jessica",
            "Kayla","Lauryn","Mariah","Nicole","Olivia","Paige","Quinn","Renee","Sasha","Tamara","Uniqua",
            "Vanessa","Wendy","Xena","Yvette","Zola","Amari","Bria","Cassidy","Destiny","Essence","Felicia",
            "Glenda","Heaven","Imari","Jewel","Karla","Latasha","Monique","Naima","Oneida","Princess",
            "Queen","Rashida","Shantel","Tameesha","Aisha","Bonita","Camille","Doreen","Eboni","Felicity",
            "Gianna","Hannah","Ivy","Joi","Keisha","Lola","Maxine","Nylah","Octavia","Portia",
            // Latina pool
            "Maria","Sofia","Isabella","Camila","Valentina","Lucia","Gabriela","Carmen","Daniela","Andrea",
            "Adriana","Alejandra","Ana","Beatriz","Carla","Catalina","Cecilia","Claudia","Cristina",
            "Dolores","Elena","Elsa","Esmeralda","Estefania","Eva","Fernanda","Gloria","Graciela",
            "Guadalupe","Inés","Isadora","Josefina","Juana","Julia","Karina","Laura","Liliana","Lorena",
            "Magdalena","Manuela","Marcela","Margarita","Marisol","Martha","Mercedes","Mirabel","Monica",
            "Natalia","Noelia","Patricia","Paula","Pilar","Rebeca","Reina","Renata","Rosa","Rosario",
            "Sandra","Selena","Silvia","Soledad","Susana","Teresa","Valeria","Veronica","Victoria","Ximena",
            "Yesenia","Yolanda","Zaira","Bianca","Brenda","Carolina","Diana","Esperanza","Frida","Niesha","Shanté",
            // Jamaican
            "Marsha","Donna","Latoya","Petagaye","Camille","Andrene","Marcia","Pauline","Lorna","Janice",
            "Verna","Sharon","Carlene","Sandy","Marie","Yvonne","Jacqui","Tameka","Sonia","Stacy","Joy",
            "Heather","Karlene",
            // suburban/white
            "Abigail","Alexis","Amanda","Amber","Amy","Andrea","Angela","Anna","Ashley","Becky",
            "Brenda","Brittany","Caitlin","Carrie","Christina","Crystal","Cynthia","Dana","Danielle",
            "Deborah","Diane","Donna","Elizabeth","Emily","Emma","Erin","Hannah","Heather","Holly",
            "Jamie","Jennifer","Jessica","Julie","Karen","Kathy","Katie","Kelly","Kimberly","Kristen",
            "Laura","Lauren","Linda","Lisa","Madison","Margaret","Mary","Megan","Melissa","Michelle",
            "Nancy","Natalie","Nicole","Pamela","Paula","Rachel","Rebecca","Sandy","Sarah","Stacy",
            "Stephanie","Susan","Tanya","Teresa","Tina","Tracy","Victoria","Wendy","Whitney",
            // Vietnamese/Korean/Chinese female
            "An","Bao","Chau","Cuc","Dao","Diem","Dung","Ha","Hanh","Hien","Hoa","Hue","Huong","Lan",
            "Le","Linh","Loan","Mai","Minh","My","Nga","Nhu","Quynh","Thanh","Trang",
            // Middle Eastern female
            "Aisha","Amira","Farah","Fatimah","Habiba","Iman","Jamila","Layla","Maryam","Noor",
            "Rania","Salma","Yasmin","Zahra","Zainab",
            // Crew-flavored aliases
            "Astra","Aurora","Celeste","Echo","Indigo","Lyric","Nova","Ophelia","Sage","Wren"
        };
    }
}
