/*
 * Picks a voice UID string for a GTA ped from fixed per-category pools. PickVoiceForPed settles
 * the ped's gender once with ResolveFemale, then tries four sources in order: MatchModelToPool on
 * the model name, PoolForArchetype on the OtbPedProfiles archetype, SelectRolePool on the
 * PremiumNightlife role, and finally the urban pool for that gender. PickFromPool turns a
 * fingerprint string into a stable index, so the same fingerprint and pool give the same voice
 * each time. ValidateOrRepick checks a stored UID against PoolForPed, which runs only the
 * model-name and archetype steps, and repicks from that pool when the UID is not in it.
 */
using System;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Stateless helper whose only shared data are the static pool arrays and the three public
    /// default strings, which other code can reassign.
    /// </summary>
    internal static class OtbCartesiaVoices
    {
        // Voice UIDs grouped into pools. A ped is mapped by model name first,
        // then archetype, then role, then falls back to a male/female default.

        // ============================================================
        // POOLS - arranged by archetype.
        // ============================================================

        // Urban / street peds and gangs.
        public static readonly string[] UrbanMale = new string[]
        {
            "5ee9feff-1265-424a-9d7f-8e4d431a12c7",
            "a0e99841-438c-4a64-b679-ae501e7d6091",
            "565510e8-6b45-45de-8758-13588fbaec73",
            "34575e71-908f-4ab6-ab54-b08c95d6597d",
            "87286a8d-7ea7-4235-a41a-dd9fa6630feb",
            "9fa83ce3-c3a8-4523-accc-173904582ced",
            "41468051-3a85-4b68-92ad-64add250d369",
            "146485fd-8736-41c7-88a8-7cdd0da34d84"
        };

        /// <summary>
        /// Final fallback for female peds in PickVoiceForPed when no model, archetype or role rule
        /// gives a pool; its first entry is the same UID as DefaultFemale.
        /// </summary>
        public static readonly string[] UrbanFemale = new string[]
        {
            "e07c00bc-4134-4eae-9ea4-1a55fb45746b",
            "999df508-4de5-40a7-8bd3-8c12f678c284",
            "e8e5fffb-252c-436d-b842-8879b84445b6",
            "66c6b81c-ddb7-4892-bdd5-19b5a7be38e7",
            "6ccbfb76-1fc6-48f7-b71d-91ac6298247b",
            "ec1e269e-9ca0-402f-8a18-58e0e022355a"
        };

        // Police / Sheriff / Highway.
        public static readonly string[] CopMale = new string[]
        {
            "820a3788-2b37-4d21-847a-b65d8a68c99a",
            "5cad89c9-d88a-4832-89fb-55f2f16d13d3",
            "47c38ca4-5f35-497b-b1a3-415245fb35e1",
            "228fca29-3a0a-435c-8728-5cb483251068",
            "3e39e9a5-585c-4f5f-bac6-5e4905c51095",
            "ed81fd13-2016-4a49-8fe3-c0d2761695fc"
        };

        /// <summary>
        /// The first and fourth entries also appear in BusinessFemale and the third in
        /// ElderlyFemale, so a UID from one of these pools can pass ValidateOrRepick's membership
        /// check for another.
        /// </summary>
        public static readonly string[] CopFemale = new string[]
        {
            "0ee8beaa-db49-4024-940d-c7ea09b590b3",
            "25d7abcb-4d6d-4aca-adce-8a1c85620c8b",
            "829ccd10-f8b3-43cd-b8a0-4aeaa81f3b30",
            "10bd4af4-825b-49b8-b8bd-0ca11865536e",
            "692846ad-1a6b-49b8-bfc5-86421fd41a19"
        };

        // Junkie / Tramp / Beach bum / Hippy.
        public static readonly string[] JunkieMale = new string[]
        {
            "146485fd-8736-41c7-88a8-7cdd0da34d84",
            "87286a8d-7ea7-4235-a41a-dd9fa6630feb",
            "4f7f1324-1853-48a6-b294-4e78e8036a83",
            "98a34ef2-2140-4c28-9c71-663dc4dd7022"
        };

        /// <summary>
        /// The first two entries of the male pool above are also in UrbanMale, so those UIDs can be
        /// drawn for both junkie and urban peds.
        /// </summary>
        public static readonly string[] JunkieFemale = new string[]
        {
            "694f9389-aac1-45b6-b726-9d9369183238",
            "d7bf7d75-64b7-4c1e-86c0-79d647366587",
            "7d444628-dd13-442b-b687-71a6baf0c07e"
        };

        // Latino / Mexican gangs / cholo.
        public static readonly string[] LatinoMale = new string[]
        {
            "2fc4f1ec-bfd0-46f1-8e6d-d4279eaaf838",
            "079e3a17-5545-4bc5-93e3-e11df6fe37b8",
            "bef24f4f-adc9-4cef-acbf-cc1ceb98224b",
            "d46e87a1-7c6d-4b18-9359-926f4a35ffdf",
            "58e531e3-b212-49df-adee-c335a19c2429"
        };

        /// <summary>
        /// Reached only through PoolForArchetype, when the lowercased archetype contains "latin",
        /// ends in "fo" or "mo", and the ped resolves as male; MatchModelToPool never returns
        /// either elder Latino pool.
        /// </summary>
        public static readonly string[] LatinoMaleElder = new string[]
        {
            "15d0c2e2-8d29-44c3-be23-d585d5f154a1",
            "13ff5deb-2591-42ad-a356-63a04e524411"
        };

        /// <summary>
        /// Returned for female peds by the Latino model-name rule and by non-elder "latin"
        /// archetypes.
        /// </summary>
        public static readonly string[] LatinaFemale = new string[]
        {
            "b4b8e2af-6139-466e-a93a-30c20d2e1fc5",
            "3597a26f-80ef-4bd5-8101-9699bc764917",
            "5c5ad5e7-1020-476b-8b91-fdcbe9cc313c",
            "c0925108-d541-4dc4-bbae-39f4e57ba10c",
            "de38f545-c574-44e8-9b54-a7d6fec1c6b1"
        };

        /// <summary>
        /// Reached only from PoolForArchetype for a female ped whose archetype contains "latin" and
        /// ends in "fo" or "mo".
        /// </summary>
        public static readonly string[] LatinaFemaleElder = new string[]
        {
            "538a8872-3799-4df5-b373-b78493b766c6",
            "9d8c6b2e-0a23-4a15-ae1b-121d5b5af417"
        };

        // Country / Farmer / Hillbilly / Rural
        public static readonly string[] CountryMale = new string[]
        {
            "fbf7d2ec-ebea-49f2-8889-a482b9b0a7ed",
            "3d83e30f-c31b-4f26-b442-7075feafa53a",
            "5fc5c797-12c5-4f2b-ac9b-d4e53c08098f",
            "db69127a-dbaf-4fa9-b425-2fe67680c348"
        };

        /// <summary>
        /// Chosen either by rural model-name substrings or by an archetype containing "country";
        /// the elder suffix is not consulted for this category.
        /// </summary>
        public static readonly string[] CountryFemale = new string[]
        {
            "8d2c9eda-31df-477a-9eb6-df6f00b82845",
            "f9836c6e-a0bd-460e-9d3c-f7299fa60f94",
            "705a78d1-45c1-474d-8c8f-d30d559657a0",
            "caa06a3e-c85d-459d-a1c0-4a25eeb60aeb",
            "d1d9c946-7cfc-4378-85a4-07d09827cb7e",
            "d6c52d6f-6478-47a2-ad54-dbc8f3335a2b"
        };

        // Indian
        public static readonly string[] IndianMale = new string[]
        {
            "1259b7e3-cb8a-43df-9446-30971a46b8b0",
            "c63361f8-d142-4c62-8da7-8f8149d973d6",
            "39d518b7-fd0b-4676-9b8b-29d64ff31e12"
        };

        /// <summary>
        /// No model-name or role rule leads here; only an archetype containing "indian" selects the
        /// Indian pools.
        /// </summary>
        public static readonly string[] IndianFemale = new string[]
        {
            "f8f5f1b2-f02d-4d8e-a40d-fd850a487b3d",
            "56e35e2d-6eb6-4226-ab8b-9776515a7094",
            "9cebb910-d4b7-4a4a-85a4-12c79137724c"
        };

        // Asian (Ktown).
        public static readonly string[] KtownMale = new string[]
        {
            "e1717dc3-b87b-4720-aa7f-b6db290e0609",
            "89f4372f-1f73-4b85-8e1e-5d24ed8bc826"
        };

        /// <summary>
        /// Selected by archetypes containing "ktown", or containing "asian" without "pro"; model
        /// names never lead here.
        /// </summary>
        public static readonly string[] KtownFemale = new string[]
        {
            "7706804e-ea85-443a-968a-b9bf363bdde8",
            "69c18e1d-fab0-4747-b9da-58617cd8b9e4",
            "90dba946-774b-40ed-98d9-ac3835117827",
            "a0fc16d3-01af-482b-910f-ed063c3d79d3"
        };

        // Office / Bougie / Vinewood / Pro.
        public static readonly string[] BusinessMale = new string[]
        {
            "00967b2f-88a6-4a31-8153-110a92134b9f",
            "d46abd1d-2d02-43e8-819f-51fb652c1c61",
            "ef191366-f52f-447a-a398-ed8c0f2943a1",
            "3c0f09d6-e0d7-499c-a594-70c5b7b93048"
        };

        /// <summary>
        /// Its two first entries are shared with CopFemale; this pool is also used for "asian"
        /// archetypes that contain "pro".
        /// </summary>
        public static readonly string[] BusinessFemale = new string[]
        {
            "0ee8beaa-db49-4024-940d-c7ea09b590b3",
            "10bd4af4-825b-49b8-b8bd-0ca11865536e",
            "e5d4c33a-d8f6-46e8-a10f-b5afecc35648",
            "f786b574-daa5-4673-aa0c-cbe3e8534c02"
        };

        // Elderly voices.
        public static readonly string[] ElderlyMale = new string[]
        {
            "c99d36f3-5ffd-4253-803a-535c1bc9c306",
            "0ad65e7f-006c-47cf-bd31-52279d487913"
        };

        /// <summary>
        /// The third entry is shared with CopFemale.
        /// </summary>
        public static readonly string[] ElderlyFemale = new string[]
        {
            "26403c37-80c1-4a1a-8692-540551ca2ae5",
            "a7b8d8fa-f6e5-4908-900e-0c11d1d82519",
            "829ccd10-f8b3-43cd-b8a0-4aeaa81f3b30"
        };

        // Generic last-resort defaults.
        public static string DefaultMale   = "5ee9feff-1265-424a-9d7f-8e4d431a12c7";
        /// <summary>
        /// Public and not readonly, so these defaults can be replaced at runtime by other code.
        /// </summary>
        public static string DefaultFemale = "e07c00bc-4134-4eae-9ea4-1a55fb45746b";
        /// <summary>
        /// Returned by PickFromPool for an empty pool or on error, and by PickVoiceForPed for a
        /// null ped with no globalDefault; it holds the same UID as DefaultMale and UrbanMale's
        /// first entry.
        /// </summary>
        public static string DefaultVoice  = "5ee9feff-1265-424a-9d7f-8e4d431a12c7";

        // ============================================================
        // PUBLIC PICK API
        // ============================================================

        /// <summary>
        /// Pure lookup - returns the pool of voice UIDs that best fits a GTA
        /// ped model name, or null if no rule matches.
        /// </summary>
        public static string[] MatchModelToPool(string modelName, bool isFemale)
        {
            // Null tells the caller to move on to the next source, such as the archetype map.
            if (string.IsNullOrEmpty(modelName)) return null;
            // Rules are tried top to bottom and the first hit wins, using ordinal case-sensitive
            // Contains against lower-case patterns; for example "a_m_y_hippy_01" contains both
            // "hippy" and "a_m_y_", but the junkie rule comes first, so it gets JunkieMale rather
            // than UrbanMale.
            try
            {
                // Cops first - police ped model names tend to be unique
                if (modelName.Contains("cop") || modelName.Contains("ranger") ||
                    modelName.Contains("sheriff") || modelName.Contains("fbi") ||
                    modelName.Contains("swat") || modelName.Contains("armoured"))
                    return isFemale ? CopFemale : CopMale;

                // Junkies / bums / hippies / homeless.
                if (modelName.Contains("tramp") || modelName.Contains("downtown") ||
                    modelName.Contains("junkie") || modelName.Contains("hippy"))
                    return isFemale ? JunkieFemale : JunkieMale;

                // Latino gangs / Mexican enforcers / Salvadorans / cholos.
                if (modelName.Contains("mexgoon") || modelName.Contains("salv") ||
                    modelName.Contains("vagos") || modelName.Contains("mexgang") ||
                    modelName.Contains("azteca") || modelName.Contains("eastsa") ||
                    modelName.Contains("mexlabor") || modelName.Contains("mexcntry") ||
                    modelName.Contains("mexboss"))
                    return isFemale ? LatinaFemale : LatinoMale;

                // Country / hillbillies / meth heads / rural.
                if (modelName.Contains("hillbilly") || modelName.Contains("rurmeth") ||
                    modelName.Contains("salton") || modelName.Contains("farmer") ||
                    modelName.Contains("rural"))
                    return isFemale ? CountryFemale : CountryMale;

                // Business / suits / executives.
                if (modelName.Contains("business") || modelName.Contains("suit") ||
                    modelName.Contains("ceo") || modelName.Contains("exec"))
                    return isFemale ? BusinessFemale : BusinessMale;

                // Elderly - old_/_old/granny/gramps.
                if (modelName.Contains("old_") || modelName.Contains("_old") ||
                    modelName.Contains("granny") || modelName.Contains("gramps"))
                    return isFemale ? ElderlyFemale : ElderlyMale;

                // Urban gangs and young street peds: a_m_y_, g_m_y_, ballas, famca, mp_m.
                if (modelName.Contains("ballas") || modelName.Contains("famca") ||
                    modelName.Contains("famdnf") || modelName.Contains("famfor") ||
                    modelName.Contains("a_m_y_") || modelName.Contains("g_m_y_") ||
                    modelName.Contains("a_f_y_") || modelName.Contains("g_f_y_") ||
                    modelName.Contains("hood") || modelName.Contains("strpunk") ||
                    modelName.Contains("mp_m_") || modelName.Contains("mp_f_"))
                    return isFemale ? UrbanFemale : UrbanMale;
            }
            catch { }
            // Reached when no rule matched or a check threw, since the catch above swallows the
            // error.
            return null;
        }

        /// <summary>
        /// Resolve whether a ped is female. Starts from Ped.Gender (or the
        /// fallback), then the model-name prefix (s_f_*, a_f_*, u_f_*, g_f_*,
        /// mp_f_* and their male counterparts) decides, then known cop /
        /// sheriff model hashes.
        /// </summary>
        private static bool ResolveFemale(Ped p, bool fallback = false)
        {
            // The fallback survives only when the ped is null or reading Gender throws, and
            // neither the name prefix nor the hash decides.
            bool f = fallback;
            try { if (p != null) f = p.Gender == Gender.Female; } catch { }
            try
            {
                string nm = "";
                // Runs even for a null ped; any exception leaves the name empty, so the prefix
                // checks simply fail.
                try { nm = OtbPedProfiles.GetModelName(p) ?? ""; } catch { }
                // Lowercasing makes the prefix checks case-insensitive, unlike MatchModelToPool.
                nm = nm.ToLowerInvariant();
                // A recognised prefix overrides Ped.Gender; for example "a_f_y_beach_01" returns
                // true whatever Gender reported.
                if (nm.StartsWith("s_f_") || nm.StartsWith("a_f_") || nm.StartsWith("u_f_")
                    || nm.StartsWith("g_f_") || nm.StartsWith("mp_f_")) return true;
                if (nm.StartsWith("s_m_") || nm.StartsWith("a_m_") || nm.StartsWith("u_m_")
                    || nm.StartsWith("g_m_") || nm.StartsWith("mp_m_")) return false;
            }
            catch { }
            // Known cop/sheriff/ranger model hashes.
            try
            {
                // Zero stands for "no ped", which skips the hash comparisons.
                int h = p != null ? p.Model.Hash : 0;
                if (h != 0)
                {
                    // Hashes are only compared when the name gave no gender prefix, for example
                    // when GetModelName returned null or threw; each GenerateHash call recomputes
                    // the hash.
                    if (h == Game.GenerateHash("s_f_y_cop_01") ||
                        h == Game.GenerateHash("s_f_y_sheriff_01") ||
                        h == Game.GenerateHash("s_f_y_ranger_01")) return true;
                    if (h == Game.GenerateHash("s_m_y_cop_01") ||
                        h == Game.GenerateHash("s_m_y_sheriff_01") ||
                        h == Game.GenerateHash("s_m_y_hwaycop_01") ||
                        h == Game.GenerateHash("s_m_y_ranger_01") ||
                        h == Game.GenerateHash("s_m_y_swat_01")) return false;
                }
            }
            catch { }
            // Either Ped.Gender's answer or, if that could not be read, the caller's fallback.
            return f;
        }
        /// <summary>
        /// Pick a per-ped voice UID at spawn. Resolution order:
        ///   1. MatchModelToPool on the actual ped model name.
        ///   2. OtbPedProfiles archetype map.
        ///   3. PremiumNightlife.ClassifyPed(p) role resolver.
        ///   4. Urban gender pool.
        /// globalDefault is used when the ped is null or the lookup fails.
        /// </summary>
        public static string PickVoiceForPed(Ped p, string fingerprint,
            string maleDefault, string femaleDefault, string globalDefault)
        {
            // maleDefault and femaleDefault do not affect the choice; only globalDefault, then
            // DefaultVoice, is used for a null ped.
            if (p == null) return string.IsNullOrEmpty(globalDefault) ? DefaultVoice : globalDefault;
            try
            {
                // Resolved once and passed to every later pool lookup so all steps agree on
                // gender.
                bool isFemale = ResolveFemale(p);

                // 1. Model-based match.
                string modelName = "";
                try { modelName = OtbPedProfiles.GetModelName(p) ?? ""; } catch { }
                var modelPool = MatchModelToPool(modelName, isFemale);
                if (modelPool != null && modelPool.Length > 0)
                {
                    // With a non-empty fingerprint this pick is repeatable for the same ped and
                    // pool.
                    return PickFromPool(modelPool, fingerprint);
                }

                // 2. Archetype map (pro/latino/asian/elderly/etc).
                try
                {
                    // GetProfile is wrapped separately so a failure there drops to the role step
                    // instead of the outer catch.
                    var prof = OtbPedProfiles.GetProfile(p);
                    if (prof != null)
                    {
                        // The archetype enum's name, lowercased, is matched by substring in
                        // PoolForArchetype.
                        string[] pool = PoolForArchetype(prof.Arch.ToString().ToLowerInvariant(), isFemale);
                        if (pool != null && pool.Length > 0) return PickFromPool(pool, fingerprint);
                    }
                }
                catch { }

                // 3. Role resolver - cops/gangsters/business/etc.
                string role = "civilian";
                // A null role becomes "civilian", which SelectRolePool maps to null, so such peds
                // fall through to the urban pool.
                try { role = PremiumNightlife.ClassifyPed(p) ?? "civilian"; } catch { }
                string[] rolePool = SelectRolePool(role, isFemale);
                if (rolePool != null && rolePool.Length > 0)
                {
                    return PickFromPool(rolePool, fingerprint);
                }

                // 4. Default urban gender pool.
                if (isFemale) return PickFromPool(UrbanFemale, fingerprint);
                // Step 4 always yields a UID, because UrbanMale and UrbanFemale are non-empty.
                return PickFromPool(UrbanMale, fingerprint);
            }
            catch
            {
                // Any unexpected failure in the steps above ends here, preferring the caller's
                // global default.
                if (!string.IsNullOrEmpty(globalDefault)) return globalDefault;
                return DefaultVoice;
            }
        }

        /// <summary>Resolve the per-archetype voice pool. Returns null when the
        /// archetype isn't one we have a dedicated pool for.</summary>
        private static string[] PoolForArchetype(string archLower, bool isFemale)
        {
            // Null means no dedicated pool; callers then try the role step or keep the assigned
            // UID.
            if (string.IsNullOrEmpty(archLower)) return null;
            // The elder flag comes from the suffix alone, and for either gender; an archetype
            // containing "latin" and ending in "mo" gives LatinoMaleElder for a male ped and
            // LatinaFemaleElder for a female one.
            bool elder = archLower.EndsWith("fo") || archLower.EndsWith("mo");
            if (archLower.Contains("latin"))
                return isFemale
                    ? (elder ? LatinaFemaleElder : LatinaFemale)
                    : (elder ? LatinoMaleElder : LatinoMale);
            if (archLower.Contains("country")) return isFemale ? CountryFemale : CountryMale;
            if (archLower.Contains("indian")) return isFemale ? IndianFemale : IndianMale;
            if (archLower.Contains("ktown")) return isFemale ? KtownFemale : KtownMale;
            // Asian archetypes split on "pro": with it they get business voices, without it Ktown
            // voices.
            if (archLower.Contains("asian"))
                return archLower.Contains("pro")
                    ? (isFemale ? BusinessFemale : BusinessMale)
                    : (isFemale ? KtownFemale : KtownMale);
            // Checked after the ethnic rules, so elderly country, Indian or Asian archetypes keep
            // their ethnic pools instead of the elderly ones.
            if (elder) return isFemale ? ElderlyFemale : ElderlyMale;
            // "pro" is a plain substring test, so any archetype name containing those letters
            // anywhere lands in the business pools.
            if (archLower.Contains("bougie") || archLower.Contains("vinewood") ||
                archLower.Contains("business") || archLower.Contains("suburban") ||
                archLower.Contains("epsilon") || archLower.Contains("pro"))
                return isFemale ? BusinessFemale : BusinessMale;
            if (archLower.Contains("homeless") || archLower.Contains("hippie"))
                return isFemale ? JunkieFemale : JunkieMale;
            if (archLower.Contains("hood") || archLower.Contains("juggalo") ||
                archLower.Contains("scdressy") || archLower.Contains("beach") ||
                archLower.Contains("hipster") || archLower.Contains("fitness") ||
                archLower.Contains("tourist") || archLower.Contains("skater"))
                return isFemale ? UrbanFemale : UrbanMale;
            // Archetypes not listed here get no pool.
            return null;
        }

        /// <summary>
        /// Returns a pool reference rather than a UID, using only the model-name and archetype
        /// steps; peds that PickVoiceForPed voices through the role or urban fallback get null
        /// here. The isFemale argument is used only as ResolveFemale's fallback.
        /// </summary>
        public static string[] PoolForPed(Ped p, bool isFemale)
        {
            try
            {
                // Re-run the ResolveFemale check (Gender, model-name prefix,
                // known model hashes) so the pool matches the ped's gender.
                isFemale = ResolveFemale(p, isFemale);

                // First try model-name match
                string modelName = "";
                try { modelName = OtbPedProfiles.GetModelName(p) ?? ""; } catch { }
                var modelPool = MatchModelToPool(modelName, isFemale);
                if (modelPool != null && modelPool.Length > 0) return modelPool;

                // Fall through to archetype
                var prof = OtbPedProfiles.GetProfile(p);
                if (prof != null)
                {
                    return PoolForArchetype(prof.Arch.ToString().ToLowerInvariant(), isFemale);
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Validate-or-repick: if the supplied UID is not in the ped's
        /// expected pool, pick fresh from the right pool.
        /// Returns the unchanged UID if it is still valid or no pool applies.
        /// </summary>
        public static string ValidateOrRepick(Ped p, string fingerprint,
            string assigned,
            string maleDefault, string femaleDefault, string globalDefault)
        {
            try
            {
                // ResolveFemale runs here and again inside PoolForPed, with this result as the
                // fallback.
                bool isFemale = false;
                try { isFemale = ResolveFemale(p); } catch { }
                var pool = PoolForPed(p, isFemale);
                // With no applicable pool the stored UID is kept, even if it first came from the
                // role or urban step.
                if (pool == null || pool.Length == 0) return assigned;
                // Membership uses exact string equality, so a UID shared between pools counts as
                // valid for each of them.
                if (!string.IsNullOrEmpty(assigned) && Array.IndexOf(pool, assigned) >= 0) return assigned;
                // With the same fingerprint the repick matches what PickFromPool would give for
                // this pool on any later call.
                return PickFromPool(pool, fingerprint);
            }
            catch { return assigned; }
        }

        private static string[] SelectRolePool(string role, bool isFemale)
        {
            // Null means no role pool, and PickVoiceForPed then uses the urban pool.
            if (string.IsNullOrEmpty(role)) return null;
            // Lowercased first, so "Cop" and "COP" both match the cop case.
            role = role.ToLowerInvariant();
            switch (role)
            {
                case "cop": case "police": case "swat": case "fed":
                    return isFemale ? CopFemale : CopMale;
                case "junkie": case "addict": case "homeless":
                    return isFemale ? JunkieFemale : JunkieMale;
                case "business": case "office": case "executive":
                    return isFemale ? BusinessFemale : BusinessMale;
                case "elderly": case "old":
                    return isFemale ? ElderlyFemale : ElderlyMale;
                case "gangster": case "dealer": case "thug": case "hood":
                    return isFemale ? UrbanFemale : UrbanMale;
                default:
                    return null; // civilian / busker / worker - no dedicated role pool
            }
        }

        /// <summary>
        /// Deterministic for a non-empty fingerprint: each character folds into a 31-multiplier
        /// hash, which is reduced modulo the pool length.
        /// </summary>
        private static string PickFromPool(string[] pool, string fingerprint)
        {
            // An empty or null pool falls back to DefaultVoice rather than throwing.
            if (pool == null || pool.Length == 0) return DefaultVoice;
            try
            {
                int seed = 0;
                if (!string.IsNullOrEmpty(fingerprint))
                {
                    // In the default unchecked context the multiply can wrap negative, and the
                    // mask clears the sign bit to keep the seed non-negative. For "ab": 97, then
                    // 97*31+98 = 3105; with UrbanMale's 8 entries, 3105 % 8 = 1, so index 1.
                    foreach (char c in fingerprint) seed = (seed * 31 + c) & 0x7fffffff;
                }
                else
                {
                    // Without a fingerprint the pick depends on the tick count, so repeated calls
                    // can return different voices; the mask handles a negative TickCount.
                    seed = Environment.TickCount & 0x7fffffff;
                }
                // The seed is non-negative and the length is positive, so the index is always
                // within the array.
                return pool[seed % pool.Length];
            }
            catch { return DefaultVoice; }
        }
    }
}
