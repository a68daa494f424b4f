/*
 * Decides which female NPCs will take cash for affection, what each one charges, and carries out
 * the paid deal. GetScore rolls a stable 0..100 score from each NPC's fingerprint and caches it in
 * _scores; EnsureLoaded fills that cache from a text file, and OnTick periodically writes it back
 * through Persist. GetPricesFor turns the score, the model archetype from ClassifyByModel, the
 * zone, the player's spend tier and any paid-off discount into four rounded tier prices. TryJump
 * checks an offer against those prices after per-NPC history discounts, then refuses it, counters
 * it (kept in _counters until AcceptCounter), or takes the money, writes key events, caches the
 * agreed price for GetAgreedPrice and GetAgreedTier, and sends her to the player. TryDrugPayment
 * wraps TryJump with a drug-to-dollar conversion, and BuildPromptBlock renders the same prices as
 * prompt text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RaldaLia
{
    // Escort-pricing trait. Score is per-NPC (0..100): 50+ is Materialistic
    // (accepts cash), about 30% of the female population. Prices come from a
    // model-based archetype table, scaled by score, zone, player spend and
    // discounts. All other-NPC-state access goes through OtbCore.GetOrCreateRecord.
    internal static class OtbMaterialistic
    {
        // Top-level toggle.
        public static bool Enabled = true;
        // --- Per-NPC materialism score (0..100), keyed by fingerprint.
        private static readonly Dictionary<string, int> _scores =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _scores in GetScore, EnsureLoaded, Persist and DiagSummary; the other
        /// dictionaries in this class are read and written without it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Set to true before the file is read, so EnsureLoaded reads the file at most once per
        /// process, even when that read throws.
        /// </summary>
        private static bool _loaded = false;
        // HASH → model-name reverse map so we can look up model names from
        // the ped's model hash.
        private static Dictionary<int, string> _modelNameByHash = null;

        // Returns the materialism score (0..100) for the given ped, computing
        // it lazily on first access. Only those at ≥50 actively engage with
        // cash offers.
        public static int GetScore(GTA.Ped p)
        {
            if (!Enabled || p == null) return 0; // disabled → no-one is materialistic
            try
            {
                // Loads persisted scores before the cache lookup, so a score saved in an earlier
                // session wins over a fresh roll for the same fingerprint.
                EnsureLoaded();
                // Women only: males always score 0.
                try { if (p.Gender != GTA.Gender.Female) return 0; } catch { return 0; }
                string fp = "";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                }
                catch { /* fp stays empty → no score */ }
                if (string.IsNullOrEmpty(fp)) return 0;
                lock (_lock)
                {
                    int cached;
                    // A cached or loaded score is returned as is, so values read from the file are
                    // not limited to the 0..20 and 60..100 ranges the roll produces.
                    if (_scores.TryGetValue(fp, out cached)) return cached;
                    // Roll: 70% of NPCs are 0..20 (not materialistic), 30%
                    // are 60..100 (materialistic).
                    int scr;
                    // StableHash is deterministic, so the same fingerprint rolls the same score in
                    // every session, even before it has been persisted.
                    int hash = StableHash(fp);
                    int bucket = System.Math.Abs(hash) % 100;
                    // Example: if |hash| % 100 is 42 she lands in the low band and scores |hash| %
                    // 21; if it is 85 she goes to the high band. The roll never yields 21..59, so
                    // the 50 threshold only separates these two bands.
                    if (bucket < 70)
                    {
                        scr = (System.Math.Abs(hash) % 21);  // 0..20
                    }
                    else
                    {
                        // The within-band value comes from the hash shifted right by 7 bits rather
                        // than the same value used for the bucket. Example: within 0 gives 60,
                        // within 40 gives 100.
                        int within = System.Math.Abs(hash >> 7) % 41; // 0..40
                        scr = 60 + within;                            // 60..100
                    }
                    // Stored under the lock; it reaches disk only at the next Persist.
                    _scores[fp] = scr;
                    return scr;
                }
            }
            catch { return 0; }
        }
        /// <summary>
        /// The same cutoff of 50 appears in GetPricesFor, TryJump and BuildPromptBlock.
        /// </summary>
        public static bool IsMaterialistic(GTA.Ped p)
        {
            return GetScore(p) >= 50;
        }

        // --- Tier pricing ---------------------------------------------------
        // Returns the four tier prices for this ped, or (0,0,0,0) if she is
        // not materialistic.
        public static (int t1, int t2, int t3, int t4) GetPricesFor(GTA.Ped p)
        {
            try
            {
                // A null ped, a missing fingerprint or a score below 50 all yield (0,0,0,0); the t
                // > 0 checks in TryJump treat a zero price as no tier.
                if (p == null) return (0, 0, 0, 0);
                string fp = "";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                }
                catch { /* fp stays empty → caller treats (0,0,0,0) as no-deal */ }
                if (string.IsNullOrEmpty(fp)) return (0, 0, 0, 0);
                int score = GetScore(p);
                if (score < 50) return (0, 0, 0, 0);

                // 1. Read the ped's model hash.
                int modelHash = 0;
                // A model hash that cannot be read stays 0. That matches no reference model, so
                // the ped is priced in the generic band.
                try { modelHash = p.Model.Hash; } catch { }

                // 2. Archetype band for the model.
                var cls = ClassifyByModel(modelHash);
                string archLabel = cls.Item1;
                int floor   = cls.Item2;
                int ceiling = cls.Item3;

                // 3. Stable hash in floor..ceiling, persisted by fp.
                int h = System.Math.Abs(StableHash(fp));
                int span = ceiling - floor;
                // Example: the generic band 200..1000 gives a span of 800; if h % 800 is 300, t1 =
                // 500. t1 therefore ranges from the floor to ceiling - 1, and a zero span pins it
                // to the floor.
                int t1 = floor + (span > 0 ? (h % span) : 0);

                // 4. Score scaling: score 50 ⇒ 80%; score 100 ⇒ 130%.
                //    t2/t3/t4 scaled by tier.
                int t2 = (int)(t1 * 2.5f);
                int t3 = t1 * 7;
                int t4 = t1 * 15;
                // Rolled scores of 60..100 give 90..130%; only a score of 50..59 loaded from the
                // file reaches 80..89%. Example: score 70 gives 100%, which leaves
                // 500/1250/3500/7500 unchanged.
                int clingPct = 80 + (score - 50); // 80..130
                t1 = (t1 * clingPct) / 100;
                t2 = (t2 * clingPct) / 100;
                t3 = (t3 * clingPct) / 100;
                t4 = (t4 * clingPct) / 100;

                // Zone multiplier: rich districts are premium, poor and rural
                // ones cheap. Stacks on everything above.
                try
                {
                    string zone = "";
                    try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(p.Position) ?? ""; } catch { }
                    // ZoneMultPct returns 100 for an empty or unknown zone, and then the prices
                    // are left alone. Example: at 70%, 500/1250/3500/7500 becomes
                    // 350/875/2450/5250.
                    int zp = ZoneMultPct(zone);
                    if (zp != 100)
                    {
                        t1 = (t1 * zp) / 100; t2 = (t2 * zp) / 100;
                        t3 = (t3 * zp) / 100; t4 = (t4 * zp) / 100;
                    }
                }
                catch { }

                // Spend-aware pricing: OtbPlayerProfile.SpendTier() 1/2/3
                // raises prices by 20/30/40%. Tier 0 = no change.
                try
                {
                    int spendPct = 0;
                    int tier = OtbPlayerProfile.SpendTier();
                    // Each stage divides with integer truncation, so fractions are dropped stage
                    // by stage before TidyRound. Example: tier 2 gives 130%, which turns 350 into
                    // 455.
                    if (tier == 1) spendPct = 20; else if (tier == 2) spendPct = 30; else if (tier == 3) spendPct = 40;
                    if (spendPct > 0)
                    {
                        t1 = (t1 * (100 + spendPct)) / 100; t2 = (t2 * (100 + spendPct)) / 100;
                        t3 = (t3 * (100 + spendPct)) / 100; t4 = (t4 * (100 + spendPct)) / 100;
                    }
                }
                catch { }

                // Paid-off discount from OtbPimpEncounter, if any.
                try
                {
                    // Applied last, after the zone and spend scaling, so the discount comes off
                    // prices that have already been raised. A value of zero or below leaves the
                    // prices untouched.
                    int dpct = OtbPimpEncounter.PaidOffDiscountPct(p);
                    if (dpct > 0)
                    {
                        t1 = (t1 * (100 - dpct)) / 100; t2 = (t2 * (100 - dpct)) / 100;
                        t3 = (t3 * (100 - dpct)) / 100; t4 = (t4 * (100 - dpct)) / 100;
                    }
                }
                catch { }

                // Rounding happens once, here at the end; TryJump applies its history discounts to
                // these rounded values and does not round again. Example: 350, 875, 2450 and 5250
                // round to 350, 875, 2450 and 5300.
                return (TidyRound(t1), TidyRound(t2), TidyRound(t3), TidyRound(t4));
            }
            catch { return (0, 0, 0, 0); }
        }

        // Rounds prices to sensible steps per magnitude.
        private static int TidyRound(int v)
        {
            // Adding half a step before the integer division makes halves round up. Example: 47
            // becomes 45 and 48 becomes 50; anything below 3, including 0 and negatives, becomes
            // 5. Each branch's Max keeps the result at or above that step's minimum.
            if (v < 100) return System.Math.Max(5, (v + 2) / 5 * 5);      // nearest 5
            // Example: 875 + 12 = 887, and 887 / 25 * 25 = 875; 880 also rounds to 875, while 888
            // rounds to 900.
            if (v < 1000) return System.Math.Max(25, (v + 12) / 25 * 25); // nearest 25
            if (v < 5000) return System.Math.Max(50, (v + 25) / 50 * 50); // nearest 50
            return System.Math.Max(100, (v + 50) / 100 * 100);            // nearest 100
        }

        // Archetype label for the ped's model ("generic" if unknown).
        // T1 = hug/kiss/dance, T2 = making out / private dance,
        // T3 = staying the night (bed / car), T4 = full deal.
        public static string GetArchetypeLabel(GTA.Ped p)
        {
            try
            {
                int modelHash = 0;
                // A null or unreadable ped leaves the hash at 0, which classifies as generic
                // through ClassifyByModel.
                try { modelHash = p.Model.Hash; } catch { }
                string label = ClassifyByModel(modelHash).Item1;
                return label;
            }
            catch { return "generic"; }
        }

        // Returns the model-level archetype tag + price range (floor, ceiling)
        // for the given model hash. Lookups are case-insensitive substring
        // matches on the model name. This is the single authority on
        // (floor, ceiling) ranges.
        private static (string archLabel, int floor, int ceiling) ClassifyByModel(int modelHash)
        {
            try
            {
                EnsureModelNameMap();
                // Names come only from the fixed reference list in EnsureModelNameMap. Any other
                // model hash maps to the empty string, matches nothing below and ends in the
                // generic band.
                if (!_modelNameByHash.TryGetValue(modelHash, out string mn)) mn = "";
                // The tests run top to bottom and the first match wins, so their order decides
                // overlaps. Example: a_f_y_bevhills_01 misses every earlier test and gets country
                // club 400..2200, while a_f_o_indian_01 matches the mature prefix before it can
                // reach the indian test.
                string m = mn.ToLowerInvariant();

                // (1) Street prostitutes
                if (m.Contains("hooker"))
                    return ("street prostitute", 30, 120);

                // (2) Addicts / drug-context.
                if (m.Contains("junkie") || m.Contains("hippy") || m.Contains("methhead")
                    || m.Contains("hippie") || m.Contains("skidrow") || m.Contains("trampbeac") || m.Contains("juggalo_"))
                    return ("addict / drug-context", 20, 80);

                // (3) Club / dancer workers
                if (m.Contains("stripper") || m.Contains("stripper_lite"))
                    return ("club worker", 250, 1200);

                // (4) Business / corporate.
                if (m.Contains("business") || m.Contains("executive") || m.Contains("exec_") || m.Contains("corpse_") || m.Contains("juggalette"))
                    return ("business / corporate", 400, 2000);

                // (5) Lifestyle models.
                if (m.Contains("beach") || m.Contains("vacation") || m.Contains("hotposh"))
                    return ("beach / casual", 100, 500);
                // a_f_y_vinewood_01 contains vinewood_ but not vinewood_tour, so it skips this
                // test and ends up as young adult.
                if (m.Contains("tourist") || m.Contains("vinewood_tour"))
                    return ("tourist", 100, 600);
                // A prefix test on the lowercased name, so every g_f_ reference model lands here
                // unless an earlier substring test already matched.
                if (m.StartsWith("g_f_"))
                    return ("hood baddie", 150, 800);
                // Runs before the broader rich test below, so a name containing rich_ gets the
                // club / nightlife band rather than luxury.
                if (m.Contains("clubcus") || m.Contains("clubbar") || m.Contains("rich_") || m.Contains("clubpiano"))
                    return ("club / nightlife", 300, 1500);
                if (m.Contains("mp_f_freemode") || m.Contains("highend") || m.Contains("rich"))
                    return ("luxury / freemode", 500, 3000);
                if (m.Contains("bevhills") || m.Contains("golfer") || m.Contains("ktown"))
                    return ("country club", 400, 2200);
                if (m.Contains("tennis") || m.Contains("yoga") || m.Contains("runner") || m.Contains("fitness"))
                    return ("fitness / yoga", 200, 1000);

                // (6) Age-band tail.
                if (m.StartsWith("a_f_o_")) return ("mature", 150, 700);
                // The indian and eastsa substrings are reached only when nothing earlier matched.
                // So a_f_y_eastsa_01 is priced as mid-age rather than young adult.
                if (m.StartsWith("a_f_m_") || m.Contains("indian") || m.Contains("eastsa")) return ("mid-age", 200, 900);
                if (m.StartsWith("a_f_y_")) return ("young adult", 200, 1000);

                // (7) Catch-all.
                return ("generic", 200, 1000);
            }
            catch { return ("generic", 200, 1000); }
        }

        private static void EnsureModelNameMap()
        {
            // The null check is the only guard, and the field is assigned before it is filled, so
            // a map that has been created is never rebuilt.
            if (_modelNameByHash != null) return;
            _modelNameByHash = new Dictionary<int, string>();
            // Classification list, reverse-mapped once at init.
            string[] refModels = new string[] {
                // Street prostitutes
                "a_f_y_hooker_01", "a_f_y_hooker_02", "a_f_y_hooker_03",
                "s_f_y_hooker_01", "s_f_y_hooker_02", "s_f_y_hooker_03",
                // Addicts / drug-context
                "a_f_m_skidrow_01", "a_f_m_trampbeac_01",
                "a_f_o_indian_01", "a_f_y_hippie_01", "a_f_y_juggalo_01",
                "a_m_y_methhead_01",
                // Club / dancer workers
                "s_f_y_stripper_01", "s_f_y_stripper_02",
                "s_f_y_stripperlite",
                // Business / corporate (women only)
                "a_f_y_business_01", "a_f_y_business_02", "a_f_y_business_03",
                "a_f_y_business_04", "a_f_m_business_02",
                "s_f_y_airhostess_01",
                // Lifestyle models
                "a_f_y_beach_01",
                "a_f_y_vinewood_01", "a_f_y_vinewood_02", "a_f_y_vinewood_03",
                "a_f_y_vinewood_04",
                "a_f_y_hotposh_01",
                "a_f_y_bevhills_01", "a_f_y_bevhills_02", "a_f_y_bevhills_03",
                "a_f_y_bevhills_04",
                "a_f_y_tourist_01", "a_f_y_tourist_02",
                "g_f_y_lost_01", "g_f_y_families_01",
                "g_f_y_ballas_01", "g_f_y_vagos_01",
                "s_f_y_clubbar_01",
                "u_f_y_corpse_01", "u_f_y_party_01",
                "a_f_y_runner_01", "a_f_y_yoga_01",
                "a_f_y_fitness_01", "a_f_y_fitness_02",
                "mp_f_freemode_01",
                // Age-band tail
                "a_f_y_genhot_01", "a_f_y_femaleagent",
                "a_f_y_eastsa_01", "a_f_y_eastsa_02", "a_f_y_eastsa_03",
                "a_f_m_eastsa_01", "a_f_m_eastsa_02", "a_f_m_fatcult_01",
                "a_f_m_ktown_01", "a_f_m_ktown_02",
                "a_f_o_genstreet_01", "a_f_o_ktown_01", "a_f_o_salton_01",
                "a_f_o_soucent_01", "a_f_o_soucent_02",
                "a_f_y_golfer_01", "a_f_y_tennis_01",
            };
            foreach (string modelName in refModels)
            {
                try
                {
                    // A name whose hashing throws is left out, and its model then classifies as
                    // generic. Two names with the same hash would keep the later one.
                    int hash = GTA.Game.GenerateHash(modelName);
                    _modelNameByHash[hash] = modelName;
                }
                catch { /* GenerateHash can fail on weird inputs; skip */ }
            }
        }

        // Zone price multiplier in percent. Zone labels are GXT short names;
        // lowercased substring match, most specific first ("dtvine" before "vine").
        private static int ZoneMultPct(string zone)
        {
            // Matching is by substring on the lowercased label, and the first hit wins. The 100%
            // line for the listed districts returns the same value as the fallback.
            if (string.IsNullOrEmpty(zone)) return 100;
            string z = zone.ToLowerInvariant();
            // Multipliers range from 60 to 150%. Example: a label containing dtvine returns 115
            // and never reaches the vine test at 140.
            if (z.Contains("rockf")) return 150;
            if (z.Contains("dtvine")) return 115;
            if (z.Contains("vine")) return 140;
            if (z.Contains("delpe")) return 125;
            if (z.Contains("morn") || z.Contains("richm")) return 120;             // Richman/Morningwood
            if (z.Contains("vesp") || z.Contains("vcana") || z.Contains("pbluff") ||
                z.Contains("texti") || z.Contains("pbox") || z.Contains("alta") ||
                z.Contains("legsqu")) return 100;
            if (z.Contains("davis")) return 70;
            if (z.Contains("straw")) return 70;
            if (z.Contains("chamh")) return 75;                                    // Chamberlain Hills
            if (z.Contains("forum")) return 75;
            if (z.Contains("rancho")) return 70;
            if (z.Contains("lmesa")) return 70;
            if (z.Contains("cypre")) return 70;
            if (z.Contains("eburo")) return 75;
            if (z.Contains("sandy")) return 60;
            if (z.Contains("paleto")) return 75;
            if (z.Contains("grapes")) return 70;
            return 100;
        }

        // Re-reads the most recent agreed price for this ped. Used by the
        // Confirm step to decide which tier was paid.
        // Returns 0 if no recent agreed price is in cache (caller should treat
        // that as "no payment has fired yet").
        // 8-minute window so a long conversation doesn't lose the cache.
        private static readonly Dictionary<string, int> _lastAgreedPriceByFp =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> _lastAgreedTierByFp =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> _lastAgreedAtMsByFp =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 8 * 60 * 1000 = 480,000 ms. Ages are measured with Environment.TickCount, not against
        /// GTA.Game.GameTime as GAME_DAY_MS is.
        /// </summary>
        private const int AGREED_PRICE_TTL_MS = 8 * 60 * 1000;
        /// <summary>
        /// The timestamp entry gates the read. Without it, or once it is older than the TTL, the
        /// price reads as 0, even though the value stays in the dictionary until ClearAgreedPrice
        /// runs or the next TryJump overwrites it.
        /// </summary>
        public static int GetAgreedPrice(GTA.Ped partner)
        {
            try
            {
                if (partner == null || !partner.Exists()) return 0;
                string fp = null;
                try { fp = OtbCore.GetOrCreateRecord(partner)?.Fingerprint; } catch { }
                if (string.IsNullOrEmpty(fp)) return 0;
                int at;
                if (!_lastAgreedAtMsByFp.TryGetValue(fp, out at)) return 0;
                // Example: stored at tick 1,000,000 and read at 1,500,000 gives an age of 500,000,
                // which is past 480,000, so 0 is returned.
                if (System.Environment.TickCount - at > AGREED_PRICE_TTL_MS) return 0;
                int amt;
                return _lastAgreedPriceByFp.TryGetValue(fp, out amt) ? amt : 0;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Uses the same lookup and TTL as GetAgreedPrice but returns the tier (1..4) that TryJump
        /// chose; 0 means no tier or an expired one.
        /// </summary>
        public static int GetAgreedTier(GTA.Ped partner)
        {
            try
            {
                if (partner == null || !partner.Exists()) return 0;
                string fp = null;
                try { fp = OtbCore.GetOrCreateRecord(partner)?.Fingerprint; } catch { }
                if (string.IsNullOrEmpty(fp)) return 0;
                int at;
                if (!_lastAgreedAtMsByFp.TryGetValue(fp, out at)) return 0;
                if (System.Environment.TickCount - at > AGREED_PRICE_TTL_MS) return 0;
                int tier;
                return _lastAgreedTierByFp.TryGetValue(fp, out tier) ? tier : 0;
            }
            catch { return 0; }
        }
        // Forgets the cached agreed price/tier for this ped.
        public static void ClearAgreedPrice(GTA.Ped partner)
        {
            // Removes all three entries, so both readers report 0 at once. A ped whose fingerprint
            // cannot be read leaves the cache untouched.
            try
            {
                string fp = null;
                try { fp = OtbCore.GetOrCreateRecord(partner)?.Fingerprint; } catch { }
                if (string.IsNullOrEmpty(fp)) return;
                _lastAgreedPriceByFp.Remove(fp);
                _lastAgreedTierByFp.Remove(fp);
                _lastAgreedAtMsByFp.Remove(fp);
            }
            catch { }
        }
        // --- Process-global stiff blacklist -------------------------------
        // When the player STIFFS her (offers under half her floor), word gets
        // around for the rest of the session: the next attempts are refused
        // city-wide. Capped at 3.
        private static int _stiffBlacklistRemaining = 0;
        /// <summary>
        /// The counter lives only in this static field. It starts at 0 in each process and is never
        /// written to the scores file.
        /// </summary>
        public static int StiffBlacklistRemaining() => _stiffBlacklistRemaining;

        // --- Materialistic economy modifiers ---
        // All read from her per-fingerprint records so every NPC has her own
        // history.
        // Counts paid_jump@ key events on this record.
        private static int CountPaidJumps(OtbCore.NpcRecord rec)
        {
            // Counts only entries still in the list. Every writer in this class drops the oldest
            // entry once the count passes 12, so older paid jumps stop counting.
            if (rec == null || rec.KeyEvents == null) return 0;
            int n = 0;
            foreach (var evt in rec.KeyEvents)
            {
                if (evt != null && evt.StartsWith("paid_jump@")) n++;
            }
            return n;
        }
        // Repeat-customer discount: 2-4 priors 10%, 5-9 priors 25%,
        // 10+ priors free.
        private static int RepeatDiscountPct(int priorCount)
        {
            // Example: 7 prior jumps give 25% and 1 gives 0. At 10 or more, this discount alone
            // reaches the 100% cap in TryJump.
            if (priorCount >= 10) return 100; // her main: free at any tier
            if (priorCount >= 5) return 25;   // a regular
            if (priorCount >= 2) return 10;   // familiar
            return 0;
        }
        // "First of the day" charm: no paid jump or accepted counter within
        // GAME_DAY_MS of game time. Daily bonus -15% on top of the repeat
        // discount (capped at 100% combined).
        private static bool IsFirstOfDay(OtbCore.NpcRecord rec)
        {
            // A missing record or event list counts as first of the day, so a new NPC gets the 15%
            // bonus.
            if (rec == null || rec.KeyEvents == null) return true;
            int last = 0;
            // If GameTime cannot be read, now stays 0. Every positive timestamp then looks like it
            // is from the future and is skipped, which again yields true.
            try { last = GTA.Game.GameTime; } catch { }
            int lastJumpAt = 0;
            for (int i = 0; i < rec.KeyEvents.Count; i++)
            {
                string key = rec.KeyEvents[i];
                if (key == null) continue;
                // Only paid_jump and counter_accepted entries count. stiffed, insult_with_cash,
                // paid_drugs and generous_tipper entries do not reset the day.
                if (!key.StartsWith("paid_jump@") && !key.StartsWith("counter_accepted@")) continue;
                int colon = key.IndexOf('@');
                if (colon < 0) continue;
                string rest = key.Substring(colon + 1);
                int innerColon = rest.IndexOf(':');
                // Events are written as name@time:$amount..., so the time is the text between @
                // and the first colon. Example: paid_jump@1200000:$500:30_to_80 yields 1200000.
                string atStr = innerColon >= 0 ? rest.Substring(0, innerColon) : rest;
                int at = 0;
                if (int.TryParse(atStr, out at))
                {
                    // A time later than now comes from an earlier session's clock and is skipped.
                    if (at > lastJumpAt && at <= last) lastJumpAt = at;
                }
            }
            // Example: now 5,000,000 and a last qualifying event at 1,000,000 gives 4,000,000.
            // That is at least GAME_DAY_MS (2,880,000), so she counts as first of the day again.
            if (lastJumpAt == 0) return true;
            return (last - lastJumpAt) >= GAME_DAY_MS;
        }
        // Does this fp currently carry a generous_tipper@ marker?
        private static bool IsGenerousTipperFor(OtbCore.NpcRecord rec)
        {
            // Any generous_tipper entry still in the list counts, whatever its age; it stops
            // applying only once trimming pushes it out.
            if (rec == null || rec.KeyEvents == null) return false;
            foreach (var e in rec.KeyEvents)
                if (e != null && e.StartsWith("generous_tipper@")) return true;
            return false;
        }

        /// <summary>
        /// Returns true only when money was taken and the ride was requested. After the ped and
        /// combat checks, the order is: blacklist, offer size, funds, then score. So while the
        /// blacklist is active, even an invalid offer is refused and spends one charge.
        /// </summary>
        public static bool TryJump(GTA.Ped partner, int offered)
        {
            if (!Enabled || partner == null) return false;
            try
            {
                var pl = LSL.player;
                if (pl == null || pl.Character == null || !pl.Character.Exists()) return false;
                if (!partner.Exists() || partner.IsDead) return false;
                // Defensive: refuse jump on combat/fleeing or when she's in a vehicle.
                if (partner.IsInCombat || partner.IsFleeing || partner.IsInVehicle()) return false;
                // Refuse while the player is under combat pressure.
                try { if (OtbCombatPressure.IsHot()) return false; } catch { }

                int score = GetScore(partner);
                int owned = 0;
                // If money cannot be read, owned stays 0, and any positive offer then fails the
                // funds check.
                try { owned = GTA.Game.Player.Money; } catch { }

                // Each refused call spends one charge, whichever NPC is asked, until the counter
                // returns to 0.
                if (_stiffBlacklistRemaining > 0)
                {
                    _stiffBlacklistRemaining--;
                    try { UI.Notify("~r~Word's out on you.~s~ \"I heard about you. Don't bother.\""); } catch { }
                    return false;
                }
                if (offered <= 0)
                {
                    try { UI.Notify("~y~Offer a real amount.~s~"); } catch { }
                    return false;
                }
                // Money check FIRST — can't afford = no action ever
                if (owned < offered)
                {
                    try { UI.Notify("~r~Can't cover that.~s~ Only $" + owned + "."); } catch { }
                    return false;
                }

                if (score < 50)
                {
                    // Below materialistic floor: insulted.
                    int hit = System.Math.Min(15, 5 + offered / 200);
                    // hit is min(15, 5 + offered / 200): $100 costs 5, $1,000 costs 10, and $2,000
                    // or more costs 15 from both Interest and RepWithMe, clamped at 0 and -100
                    // respectively.
                    try
                    {
                        var recLow = OtbCore.GetOrCreateRecord(partner);
                        if (recLow != null)
                        {
                            recLow.Interest = System.Math.Max(0, recLow.Interest - hit);
                            recLow.RepWithMe = System.Math.Max(-100, recLow.RepWithMe - hit);
                            if (recLow.KeyEvents == null) recLow.KeyEvents = new System.Collections.Generic.List<string>();
                            recLow.KeyEvents.Add("insult_with_cash@" + GTA.Game.GameTime + ":$" + offered);
                            if (recLow.KeyEvents.Count > 12) recLow.KeyEvents.RemoveAt(0);
                        }
                    }
                    catch { /* never block on mechanics */ }
                    try { UI.Notify("~r~That offends her.~s~ \"I'm not THAT type. Get away from me.\""); } catch { }
                    return false;
                }

                // Read her per-fingerprint tier prices.
                var (t1, t2, t3, t4) = GetPricesFor(partner);
                OtbCore.NpcRecord rec = null;
                try { rec = OtbCore.GetOrCreateRecord(partner); } catch { }
                // All three discounts come from this NPC's own record, so they differ from one NPC
                // to the next.
                int priorCount = CountPaidJumps(rec);
                int repDiscountPct = RepeatDiscountPct(priorCount);
                int dailyBonusPct = IsFirstOfDay(rec) ? 15 : 0;
                int tipBonusPct = IsGenerousTipperFor(rec) ? 10 : 0;
                // Repeat, first-of-day and tipper discounts are summed and capped at 100. Example:
                // 5 priors (25) plus first of day (15) plus tipper (10) gives 50%, which halves
                // every tier.
                int totalDiscountPct = System.Math.Min(100, repDiscountPct + dailyBonusPct + tipBonusPct);
                // The discounted prices are not rounded again. Example: t1 = 350 at 40% off gives
                // d1 = 210. At 100% every d is 0, so any positive offer the player can afford
                // clears the top tier.
                int d1 = t1 * (100 - totalDiscountPct) / 100;
                int d2 = t2 * (100 - totalDiscountPct) / 100;
                int d3 = t3 * (100 - totalDiscountPct) / 100;
                int d4 = t4 * (100 - totalDiscountPct) / 100;

                // Fingerprint key for pending-counter cache.
                string fp = "";
                try { if (rec != null) fp = rec.Fingerprint ?? ""; } catch { }

                // Highest tier the offer covers at her discounted prices.
                int targetTier = 0;
                string targetTierLabel = "";
                int interestBoost = 0;
                // The highest tier is tested first, so an offer lands in the largest tier it
                // covers. The t > 0 guards keep a ped with no prices from matching.
                if (t4 > 0 && offered >= d4) { interestBoost = 95; targetTierLabel = "soulmate-tier"; targetTier = 4; }
                else if (t3 > 0 && offered >= d3) { interestBoost = 80; targetTierLabel = "steady-tier (bed/car unlocked)"; targetTier = 3; }
                else if (t2 > 0 && offered >= d2) { interestBoost = 60; targetTierLabel = "dating-tier"; targetTier = 2; }
                else if (t1 > 0 && offered >= d1) { interestBoost = 40; targetTierLabel = "talking-tier"; targetTier = 1; }
                else if (t1 > 0 && offered >= d1 / 2)
                {
                    // OFFER BETWEEN: half floor ↔ floor -> counter at midpoint.
                    int midpoint = (d1 + offered) / 2;
                    // Example: d1 = 300 and an offer of 200 give (300 + 200) / 2 = 250, already a
                    // multiple of 25. Rounding down could drop the counter to or below the offer,
                    // and the next step then lifts it to offer + 25.
                    midpoint = (midpoint / 25) * 25;        // round down to $25
                    if (midpoint <= offered) midpoint = offered + 25;
                    if (!string.IsNullOrEmpty(fp))
                    {
                        // Overwrites any earlier counter for this fingerprint and always targets
                        // tier 1. No money moves here; AcceptCounter charges HerCounter later.
                        // With an empty fingerprint the counter toast still shows, but nothing is
                        // stored to accept.
                        _counters[fp] = new PendingCounter {
                            Fingerprint   = fp,
                            HerCounter    = midpoint,
                            OrigPlayerOffer = offered,
                            TargetTier    = 1,
                            ExpiresAtMs   = System.Environment.TickCount + COUNTER_WINDOW_MS
                        };
                    }
                    try { UI.Notify("~y~She counters~s~ — \"Nah, give me $" + midpoint + " and I'm yours for the talking tier.\" (say 'deal' or 'aight' to accept)"); } catch { }
                    return false;
                }
                else
                {
                    // STIFF: under half floor -> increment blacklist by 1 per encounter, cap at 3
                    _stiffBlacklistRemaining = System.Math.Min(3, _stiffBlacklistRemaining + 1);
                    try
                    {
                        if (rec != null)
                        {
                            if (rec.KeyEvents == null) rec.KeyEvents = new System.Collections.Generic.List<string>();
                            rec.KeyEvents.Add("stiffed@" + GTA.Game.GameTime + ":$" + offered);
                            if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                        }
                    }
                    catch { }
                    // The reason passed is "stiffed"; any exception there is swallowed, so the
                    // refusal still returns false.
                    try { OtbPimpEncounter.OnProvoked(partner, "stiffed"); } catch { }
                    try { UI.Notify("~r~She's insulted.~s~ \"$" + offered + "?? Bye. And I'm tellin' people.\""); } catch { }
                    return false;
                }

                // We have a real tier. Resolve target price based on which.
                int targetPrice = (targetTier == 1) ? d1 :
                                  (targetTier == 2) ? d2 :
                                  (targetTier == 3) ? d3 : d4;
                // Overpaid means at least 120% of the chosen tier's discounted price. Example: a
                // target of 500 makes 600 the threshold; with a 100% discount the target is 0, so
                // every paid jump counts as overpaid.
                bool overpaid = offered >= targetPrice * 12 / 10;
                try
                {
                    // Sets money from the value read at the start of the call rather than reading
                    // it again; the full offer is taken, not the tier price.
                    GTA.Game.Player.Money = owned - offered;
                }
                catch { /* never block the jump on money mechanics */ }
                // Reports the full offer, including any amount above the tier price.
                try { OtbPlayerProfile.NoteSpendOnWoman(offered); }
                catch { }
                try { OtbCling.NoteHighTierPayment(partner, targetTier); }
                catch { /* never block the jump on mechanics */ }

                // Boost interest + RepWithMe + write key events.
                try
                {
                    var rec2 = rec; // already fetched above
                    if (rec2 != null)
                    {
                        int prevI = rec2.Interest;
                        // Interest only rises to the tier's level (40, 60, 80 or 95); a higher
                        // existing value is kept.
                        rec2.Interest = System.Math.Max(rec2.Interest, interestBoost);
                        // Overpay: +8, else +5
                        rec2.RepWithMe = System.Math.Min(100, rec2.RepWithMe + (overpaid ? 8 : 5));
                        if (rec2.KeyEvents == null) rec2.KeyEvents = new System.Collections.Generic.List<string>();
                        // The leading time is what IsFirstOfDay parses, and the prefix is what
                        // CountPaidJumps counts; the Interest before and after is kept in the
                        // text.
                        rec2.KeyEvents.Add("paid_jump@" + GTA.Game.GameTime + ":$" + offered + ":" + prevI + "_to_" + rec2.Interest);
                        if (overpaid)
                        {
                            // Mark the overpayer for the generous-tipper discount.
                            rec2.KeyEvents.Add("generous_tipper@" + GTA.Game.GameTime + ":$" + offered);
                        }
                        if (rec2.KeyEvents.Count > 12) rec2.KeyEvents.RemoveAt(0);
                        // Clear any pending counter cache so a future jump starts fresh.
                        if (!string.IsNullOrEmpty(fp)) _counters.Remove(fp);
                    }
                }
                catch { }
                // Cache the agreed price so the Confirm step knows how much
                // she was paid.
                try
                {
                    // Stores the actual offer, not the tier price, for GetAgreedPrice; the
                    // timestamp starts the 8-minute TTL. Without a fingerprint, no agreed price is
                    // cached.
                    if (!string.IsNullOrEmpty(fp))
                    {
                        _lastAgreedPriceByFp[fp] = offered;
                        _lastAgreedTierByFp[fp]  = targetTier;
                        _lastAgreedAtMsByFp[fp]  = System.Environment.TickCount;
                    }
                }
                catch { }

                // ---------- Ride ----------
                // Player in a car: she gets in. On foot: she is queued for a
                // ride and follows the player.
                try
                {
                    // Runs before either branch, so she is protected whether she is seated or
                    // queued.
                    try { PremiumLiveDialog.ProtectPedAsAllyPublic(partner); } catch { }
                    if (pl.Character.IsInVehicle())
                    {
                        GTA.Vehicle pcar = pl.Character.CurrentVehicle;
                        if (pcar != null && pcar.Exists())
                        {
                            // Picks the first free seat among passenger, left rear and right rear.
                            // If all are taken, or the seat checks throw, she still heads for the
                            // passenger seat.
                            var seat = GTA.VehicleSeat.Passenger;
                            try
                            {
                                if (pcar.GetPedOnSeat(GTA.VehicleSeat.Passenger) == null)
                                    seat = GTA.VehicleSeat.Passenger;
                                else if (pcar.GetPedOnSeat(GTA.VehicleSeat.LeftRear) == null)
                                    seat = GTA.VehicleSeat.LeftRear;
                                else if (pcar.GetPedOnSeat(GTA.VehicleSeat.RightRear) == null)
                                    seat = GTA.VehicleSeat.RightRear;
                                else
                                    seat = GTA.VehicleSeat.Passenger; // fallback
                            }
                            catch { }
                            try
                            {
                                // Clearing her tasks first drops whatever she was doing, so the
                                // enter-vehicle task starts fresh; each call is guarded on its
                                // own, so one failure does not skip the rest.
                                try { partner.Task.ClearAll(); } catch { }
                                try { partner.Task.EnterVehicle(pcar, seat, -1, 2.0f, GTA.EnterVehicleFlags.None); } catch { }
                                try { OtbActionCommitment.CommitEnterVehicle(partner, pcar, 0); } catch { }
                                try { OtbCrashTrail.Log("Materialistic.enterCar", "seat=" + seat + " fee=$" + offered); } catch { }
                            }
                            catch { /* never throw past money mechanics */ }
                        }
                    }
                    else
                    {
                        // On foot she is queued for a ride and committed to following the player,
                        // in two separate calls whose failures are swallowed independently.
                        try { PremiumLiveDialog.QueuePedForRidePublic(partner); } catch { }
                        try { OtbActionCommitment.CommitFollowPlayer(partner, 0); } catch { }
                        try { OtbCrashTrail.Log("Materialistic.queueRide", "fee=$" + offered); } catch { }
                    }
                }
                catch { /* never throw past money mechanics */ }

                // Discount breakdown for the toast (only when any applies).
                string histLabel = "";
                // The suffix is built only when some discount applied. Example: 5 priors and a
                // first-of-day bonus give " (5x regular: -25%, first today: -15%)".
                if (totalDiscountPct > 0)
                {
                    List<string> bits = new List<string>();
                    if (repDiscountPct > 0) bits.Add(priorCount + "x regular: -" + repDiscountPct + "%");
                    if (dailyBonusPct > 0)  bits.Add("first today: -" + dailyBonusPct + "%");
                    if (tipBonusPct > 0)    bits.Add("good tipper: -" + tipBonusPct + "%");
                    histLabel = " (" + string.Join(", ", bits.ToArray()) + ")";
                }
                string repNote = priorCount >= 5 ? " — \"You my regular now, baby.\"" : "";
                string tipNote = overpaid ? " 💸 generous tip noted." : "";
                try { UI.Notify("~p~She's all yours.~s~ -$" + offered + " — " + targetTierLabel + histLabel + repNote + tipNote); } catch { }
                try { OtbCrashTrail.Log("Materialistic.jump", "offer=$" + offered + " score=" + score + " tier=" + targetTierLabel + " disc=" + totalDiscountPct + "% tipped=" + overpaid + " prior=" + priorCount); } catch { }
                // true means money changed hands, whether or not the seat or ride calls succeeded.
                return true;
            }
            catch (System.Exception ex)
            {
                try { OtbCrashTrail.Log("Materialistic.jump.ex", ex.Message); } catch { }
                return false;
            }
        }

        // Pays in DRUGS instead of cash. Acceptance depends on her archetype
        // (drug-context always, wealthy never, others by chance). The drug is
        // deducted from inventory, then the jump runs at the drug's dollar
        // equivalent; on failure, money and inventory are restored.
        public static bool TryDrugPayment(GTA.Ped partner, string drugKey, int grams)
        {
            // Rejects a null partner, an empty drug key and a gram count of zero or below before
            // any roll or inventory read.
            if (!Enabled || partner == null || string.IsNullOrEmpty(drugKey)) return false;
            if (grams <= 0) return false;
            try
            {
                // The gate matches on the archetype label text, so it follows ClassifyByModel's
                // labels exactly.
                string archLabel = GetArchetypeLabel(partner);
                string arch = archLabel.ToLowerInvariant();

                // --- Archetype gate ---
                int acceptancePct = 0; // 0 = reject
                // Labels not named here, such as generic, tourist, club worker or mature, keep
                // acceptancePct at 0. The roll below then always rejects them with the cash-only
                // line rather than the wealthy refusal.
                if (arch.Contains("addict") || arch.Contains("drug-context"))
                    acceptancePct = 100;        // always accepts
                else if (arch.Contains("street prostitute"))
                    acceptancePct = 40;
                else if (arch.Contains("hood baddie"))
                    acceptancePct = 30;
                else if (arch.Contains("young adult") || arch.Contains("mid-age"))
                    acceptancePct = 15;
                else if (arch.Contains("business") || arch.Contains("luxury")
                         || arch.Contains("country club") || arch.Contains("freemode")
                         || arch.Contains("club / nightlife"))
                {
                    // Wealthy archetypes refuse drug payment.
                    try { UI.Notify("~r~\"I don't touch that.\"~s~ She wants cash, not product."); } catch { }
                    return false;
                }

                // Roll acceptance
                int acceptRoll = new System.Random().Next(100);
                // Next(100) returns 0..99, so 100 always passes and 0 never does; 40 passes on
                // rolls 0..39. A new Random is created on every call.
                if (acceptRoll >= acceptancePct)
                {
                    try { UI.Notify("~y~Not her thing today.~s~ \"I'm good — cash only this time.\""); } catch { }
                    return false;
                }

                // --- Inventory check, then deduct, then pay ---
                int owned = 0;
                // An inventory that cannot be read counts as 0 grams and fails the check below.
                try { owned = LSL.GetPlayerInventoryAmount(drugKey); } catch { }
                if (owned < grams)
                {
                    try { UI.Notify("~r~You don't have " + grams + "g of " + drugKey + ".~s~ Have: " + owned); } catch { }
                    return false;
                }
                // Example: 5 g with a key containing meth is 70 * 5 = $350. Every rate is
                // positive, so the check below trips only when the product is not positive.
                int unitRate = DrugDollarPerGram(drugKey);
                int dollarsWorth = unitRate * grams;
                if (dollarsWorth <= 0)
                {
                    try { UI.Notify("~y~She doesn't want that drug.~s~"); } catch { }
                    return false;
                }
                // The grams are deducted before the jump is tried and are restored to newAmt +
                // grams if the jump fails.
                int newAmt = System.Math.Max(0, owned - grams);
                try { LSL.TrySetPlayerInventoryAmount(drugKey, newAmt); } catch { }
                try { UI.Notify("~p~Paid in product~s~ — " + grams + "g " + drugKey + " (≈$" + dollarsWorth + ")"); } catch { }
                try { OtbCrashTrail.Log("Materialistic.drug_pay", drugKey + " grams=" + grams + " equiv=$" + dollarsWorth + " arch=" + arch); } catch { }

                // --- Run the jump at the equivalent price ---
                int curMoney = 0;
                try { curMoney = GTA.Game.Player.Money; } catch { }
                // Credits the dollar value so that TryJump's funds check passes and its deduction
                // takes it back. On success the player's cash ends where it started, and the drugs
                // are spent.
                try { GTA.Game.Player.Money = curMoney + dollarsWorth; } catch { }
                bool ok = TryJump(partner, dollarsWorth);
                // On any refusal (blacklist, insult, counter or stiff) the cash is reset to
                // curMoney and the grams are returned. Effects TryJump already made, such as a
                // stored counter, a spent blacklist charge or key events, stay in place.
                if (!ok)
                {
                    try { GTA.Game.Player.Money = curMoney; } catch { } // refund
                    // Refund the inventory too
                    try { LSL.TrySetPlayerInventoryAmount(drugKey, newAmt + grams); } catch { }
                    try { UI.Notify("~y~Refunded.~s~ Took the drugs back."); } catch { }
                    return false;
                }

                // Mark the key event so future visits track drug context
                try
                {
                    // Added alongside TryJump's paid_jump entry, so a drug payment also counts as
                    // a prior for repeat discounts.
                    var npc = OtbCore.GetOrCreateRecord(partner);
                    if (npc != null)
                    {
                        if (npc.KeyEvents == null) npc.KeyEvents = new System.Collections.Generic.List<string>();
                        npc.KeyEvents.Add("paid_drugs@" + GTA.Game.GameTime + ":" + grams + "g_" + drugKey);
                        if (npc.KeyEvents.Count > 12) npc.KeyEvents.RemoveAt(0);
                    }
                } catch { }

                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Materialistic.drug_pay.ex", ex.Message); } catch { }
                return false;
            }
        }

        // Dollar-equivalent value per gram of drug.
        private static int DrugDollarPerGram(string drugKey)
        {
            // The tests run in order and the first substring wins, so any key containing ket, such
            // as ketamine, is caught by ket, and a key that matches nothing is valued at 25 per
            // gram.
            string d = (drugKey ?? "").ToLowerInvariant();
            if (d.Contains("coke") || d.Contains("cocaine")) return 80;
            if (d.Contains("meth"))                          return 70;
            if (d.Contains("heroin") || d.Contains("dope"))  return 90;
            if (d.Contains("molly") || d.Contains("mdma"))   return 60;
            if (d.Contains("ecstasy") || d.Contains("pill")) return 25;
            if (d.Contains("weed") || d.Contains("kush"))    return 20;
            if (d.Contains("hash"))                          return 25;
            if (d.Contains("acid") || d.Contains("lsd"))     return 30;
            if (d.Contains("ket") || d.Contains("ketamine")) return 50;
            return 25; // generic catch-all
        }

        // Accepts her pending counter-offer if it is still open and the
        // player can cover it.
        public static bool AcceptCounter(GTA.Ped partner)
        {
            if (!Enabled || partner == null) return false;
            try
            {
                var pc = LSL.player?.Character;
                if (pc == null) return false;
                string fp = "";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                }
                catch { }
                // Counters are found only by her fingerprint, so accepting works only for the NPC
                // who countered.
                if (string.IsNullOrEmpty(fp)) return false;
                PendingCounter pending;
                if (!_counters.TryGetValue(fp, out pending))
                {
                    try { UI.Notify("~y~Nothing to accept.~s~ Make an offer first."); } catch { }
                    return false;
                }
                // An expired counter is removed on the first late attempt. Example: one created at
                // tick 1,000,000 expires at 1,090,000, and a call at 1,090,001 closes it.
                if (System.Environment.TickCount > pending.ExpiresAtMs)
                {
                    _counters.Remove(fp);
                    try { UI.Notify("~y~Too late.~s~ The window closed."); } catch { }
                    return false;
                }
                int owned = 0;
                try { owned = GTA.Game.Player.Money; } catch { }
                // A counter the player cannot afford stays open until it expires, a later TryJump
                // overwrites it, or a successful jump clears it.
                if (owned < pending.HerCounter)
                {
                    try { UI.Notify("~r~Can't cover the counter.~s~ Need $" + pending.HerCounter); } catch { }
                    return false;
                }
                // Deducts HerCounter, not the original offer stored with the counter.
                try { GTA.Game.Player.Money = owned - pending.HerCounter; } catch { }
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null)
                    {
                        int prevI = rec.Interest;
                        // Counters from TryJump always carry tier 1, which gives a boost of 40;
                        // the other branches apply only to other stored tiers.
                        int boost = pending.TargetTier == 4 ? 95 :
                                    pending.TargetTier == 3 ? 80 :
                                    pending.TargetTier == 2 ? 60 : 40;
                        rec.Interest = System.Math.Max(rec.Interest, boost);
                        rec.RepWithMe = System.Math.Min(100, rec.RepWithMe + 5);
                        if (rec.KeyEvents == null) rec.KeyEvents = new System.Collections.Generic.List<string>();
                        // IsFirstOfDay reads the counter_accepted prefix, so an accepted counter
                        // ends her first-of-day bonus, but CountPaidJumps does not count it as a
                        // prior.
                        rec.KeyEvents.Add("counter_accepted@" + GTA.Game.GameTime + ":$" + pending.HerCounter);
                        if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                    }
                }
                catch { }
                _counters.Remove(fp);
                try { UI.Notify("~p~Deal struck.~s~ -$" + pending.HerCounter + " — counter accepted."); } catch { }
                return true;
            }
            catch (System.Exception ex)
            {
                try { OtbCrashTrail.Log("Materialistic.counter.ex", ex.Message); } catch { }
                return false;
            }
        }

        // LLM prompt block with her own prices and repeat-customer context.
        // Empty for non-materialistic NPCs.
        public static string BuildPromptBlock(GTA.Ped target)
        {
            if (!Enabled || target == null) return "";
            try
            {
                int score = GetScore(target);
                // Returns an empty string, never null, for a disabled mechanic, a null target or a
                // score below 50.
                if (score < 50) return "";
                // The prices quoted are GetPricesFor's values before TryJump's history discounts;
                // those discounts are described separately further down.
                var (t1, t2, t3, t4) = GetPricesFor(target);
                string archLabel = GetArchetypeLabel(target);
                string tierFeel;
                // Picked from the final rounded t1. Example: t1 = 350 reads as mid-tier, and 95
                // reads as street.
                if (t1 >= 800) tierFeel = "luxury — you charge top dollar and never apologize";
                else if (t1 >= 300) tierFeel = "mid-tier — solid prices, you know your worth";
                else if (t1 >= 100) tierFeel = "everyday — accessible but not free";
                else tierFeel = "street — high volume, low overhead";
                string archDesc = archLabel + " (" + tierFeel + ")";

                var sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== YOU ARE MATERIALISTIC (score " + score + "/100, " + archDesc + ") ===");
                sb.AppendLine("Money is the language. You make no apology about it. You're not embarrassed,");
                sb.AppendLine("you're transparent about it: 'how much you tryna spend?', 'what's the budget,");
                sb.AppendLine("baby?', 'show me what you working with first'. You DON'T do free affection");
                sb.AppendLine("from broke men. You DO jump fast when a man pulls out real cash.");
                sb.AppendLine();
                sb.AppendLine("YOUR PRICES (these are YOURS specifically — quote them when asked, don't");
                sb.AppendLine("disclose all four at once unless he asks 'what are your rates'; otherwise just");
                sb.AppendLine("quote the relevant one for what he's asking about):");
                sb.AppendLine("  Hug / kiss / dance / hold-hands / whisper        $" + t1);
                sb.AppendLine("  Make out / slow dance / private dance           $" + t2);
                sb.AppendLine("  Stay the night with you (bed / car full)        $" + t3);
                sb.AppendLine("  Lock me in completely (anything any time)       $" + t4);
                sb.AppendLine();
                sb.AppendLine("Quote in YOUR voice — 'kiss is " + t1 + ", baby, you good for it?', 'stay the");
                sb.AppendLine("night gonna cost " + t3 + "', etc. Don't read it like a menu — speak it like");
                sb.AppendLine("a businesswoman quoting a rate to a serious customer.");
                sb.AppendLine();
                sb.AppendLine("If the player asks for affection but hasn't paid → playful redirect to YOUR");
                sb.AppendLine("price for that thing. 'Where's the bag at?', 'You think I do this for free?'.");
                sb.AppendLine();
                sb.AppendLine("If he offers cash → ACCEPT EAGERLY when it meets the tier. Use the");
                sb.AppendLine("materialistic_offer action with tip_amount = his offered dollars. Tier targets");
                sb.AppendLine("for THIS PERSON specifically:");
                sb.AppendLine("  $" + t1 + " → talking tier");
                sb.AppendLine("  $" + t2 + " → dating tier");
                sb.AppendLine("  $" + t3 + " → steady tier (bed / car unlocked)");
                sb.AppendLine("  $" + t4 + " → full deal");
                sb.AppendLine();
                sb.AppendLine("If he offers below $" + t1 + " (your minimum): scoff. 'You serious?'");
                sb.AppendLine("If he overpays a tier → still accept, give him the tier he paid for, NO change.");
                sb.AppendLine();
                sb.AppendLine("NEGOTIATION (you can haggle, you're a businesswoman):");
                // Describes the same split TryJump applies, but in terms of the undiscounted T1,
                // whereas TryJump compares against the discounted d1.
                sb.AppendLine("  If offer is 50-99% of $" + t1 + " (your T1) — counter at midpoint, runtime");
                sb.AppendLine("  auto-handles. Your DIALOG: 'nah, give me $X and I'm yours'. Then wait for");
                sb.AppendLine("  him to say 'deal' / 'bet' next turn — that's accept_counter.");
                sb.AppendLine("  If offer < 50% of $" + t1 + " — INSULT. 'You serious?? Bye. And I'm tellin'");
                sb.AppendLine("  people.' Runtime auto-blacklists him from next 3 attempts city-wide.");
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(target);
                    // Uses the same helpers TryJump uses for the repeat, tipper and first-of-day
                    // discounts, evaluated when the prompt is built.
                    int prior = CountPaidJumps(rec);
                    if (prior > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine("REPEAT CUSTOMER CONTEXT: He's been with you " + prior + " time" + (prior == 1 ? "" : "s") + " before.");
                        int pct = RepeatDiscountPct(prior);
                        if (prior >= 10) sb.AppendLine("  ⭐ He's your MAIN. Free at any tier. Treat him like family. 'You know it's whatever for you, baby.'");
                        else if (prior >= 5) sb.AppendLine("  ⭐ He's your REGULAR. Auto " + pct + "% off. Call him by his face: 'My regular! How you been?'");
                        else if (prior >= 2) sb.AppendLine("  Familiar. Auto " + pct + "% off. 'Back again? I like that.'");
                    }
                    if (IsGenerousTipperFor(rec))
                    {
                        sb.AppendLine("  💸 He's been a GENEROUS TIPPER before. Extra 10% off + warm vibe. 'You always look out for me.'");
                    }
                    if (IsFirstOfDay(rec))
                    {
                        sb.AppendLine("  🌅 First customer of YOUR day. Auto 15% off + good-luck vibe. 'First of the day! That's good karma.'");
                    }
                }
                catch { }
                sb.AppendLine();
                sb.AppendLine("You been called everything; you're a businesswoman.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        // --- Counter-offer cache ---
        // When the player offers between half her T1 and her T1, she counters
        // and caches her asking price for COUNTER_WINDOW_MS. The player's
        // next accept_counter call inside that window completes the deal.
        private sealed class PendingCounter
        {
            public string Fingerprint;
            /// <summary>
            /// The price she asked; AcceptCounter charges it in full.
            /// </summary>
            public int HerCounter;
            public int OrigPlayerOffer;
            public int TargetTier;
            /// <summary>
            /// TryJump sets it to the creation tick plus COUNTER_WINDOW_MS, and AcceptCounter
            /// compares it with Environment.TickCount.
            /// </summary>
            public int ExpiresAtMs;
        }
        /// <summary>
        /// Keyed case-insensitively by fingerprint, so each NPC holds at most one pending counter;
        /// a newer counter overwrites it.
        /// </summary>
        private static readonly Dictionary<string, PendingCounter> _counters =
            new Dictionary<string, PendingCounter>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 90,000 ms gives a 90-second window. GAME_DAY_MS below is 2,880,000 ms of GameTime, which
        /// is 48 minutes.
        /// </summary>
        private const int COUNTER_WINDOW_MS = 90000;
        // --- Day-marker for first-of-day bonus (GTA.Game.GameTime ms) ---
        private const int GAME_DAY_MS = 2880000;
        // Persist cadence for OtbMaterialistic.txt (rewrite of all scored NPCs).
        private const int PERSIST_GAP_MS = 60 * 1000;
        /// <summary>
        /// 0 means never persisted, which makes the first OnTick write the file at once.
        /// </summary>
        private static int _lastPersistAtMs = 0;

        // Scores file next to the mod's ini (falls back to "scripts").
        private static string FilePath
        {
            get
            {
                try
                {
                    string dir = "scripts";
                    // The scores file goes in the directory of the resolved ini path; if that
                    // lookup throws or yields no directory, a relative scripts folder is used.
                    try { dir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? dir; } catch { }
                    return Path.Combine(dir, "OtbMaterialistic.txt");
                }
                catch { return "OtbMaterialistic.txt"; }
            }
        }

        // Loads persisted scores once (fingerprint<TAB>score per line).
        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                // A missing file leaves _scores empty, so every NPC is rolled fresh.
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // Skips blank lines and # comment lines, including the snapshot header that
                    // Persist writes.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                    int tab = line.IndexOf('\t');
                    // tab <= 0 rejects lines with no tab and lines whose key is empty.
                    if (tab <= 0) continue;
                    string key = line.Substring(0, tab);
                    int val;
                    // A value that fails to parse drops only that line. Values are not
                    // range-checked, so whatever number is in the file becomes her score.
                    if (int.TryParse(line.Substring(tab + 1), out val))
                    {
                        // Later lines override earlier ones for the same key, compared
                        // case-insensitively.
                        lock (_lock) { _scores[key] = val; }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Triggers the load, then writes the file at most once per PERSIST_GAP_MS.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            EnsureLoaded();
            int now = System.Environment.TickCount;
            // Example: last persist at 100,000 and now 161,000 gives 61,000, which is over 60,000,
            // so it writes again.
            if (_lastPersistAtMs == 0 || now - _lastPersistAtMs > PERSIST_GAP_MS)
            {
                _lastPersistAtMs = now;
                try { Persist(); } catch { }
            }
        }

        /// <summary>
        /// Rewrites the whole file from _scores each time; the text is built under the lock and
        /// written outside it.
        /// </summary>
        public static void Persist()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# OtbMaterialistic snapshot " + System.DateTime.Now);
                lock (_lock)
                {
                    foreach (var kv in _scores)
                    {
                        sb.Append(kv.Key).Append('\t').AppendLine(kv.Value.ToString());
                    }
                }
                // Any write error is swallowed, and when called from OnTick the next attempt comes
                // only after another PERSIST_GAP_MS.
                System.IO.File.WriteAllText(FilePath, sb.ToString());
            }
            catch { /* never throw past the mechanic */ }
        }
        // FNV-1a 32-bit, used for stable per-fingerprint scoring rolls.
        // Deterministic vs .NET's randomized-per-process string.GetHashCode.
        private static int StableHash(string s)
        {
            // unchecked lets the multiply wrap at 32 bits, which the hash depends on; the result
            // can be negative, which is why callers take Math.Abs.
            unchecked
            {
                // The offset basis exceeds int.MaxValue, so this cast compiles only inside the
                // unchecked block.
                int h = (int)2166136261;
                for (int i = 0; i < s.Length; i++)
                {
                    // Mixes in each UTF-16 char as one unit, not byte by byte.
                    h ^= (int)s[i];
                    h *= 16777619;
                }
                return h;
            }
        }
        public static string DiagSummary()
        {
            try
            {
                // Reports only the number of scored fingerprints, or "?" if that read throws.
                lock (_lock) { return "scored=" + _scores.Count; }
            }
            catch { return "?"; }
        }
    }
}
