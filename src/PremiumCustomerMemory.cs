/*
 * Records repeat buyers by model hash and archetype display name, counting each pair's sales and
 * earnings so the pair climbs through three regular tiers set by the thresholds. NoteSale is the
 * only writer: it creates or updates a record, passes the sale on to the player profile, clique
 * and milestone rumour code, and announces when the tier rises. The tier lookups drive the tip
 * multiplier, walkaway discount and badge text, which return neutral values when the premium flag
 * or Enabled is off or no record exists. Save and Load move the dictionary to and from XML, and
 * the thresholds come from LoadFromIni.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Premium Customer Memory: tracks repeat buyers as quasi-named "regulars" with
    /// progressive perks that reward consistency.
    ///
    /// A Customer Record stores (modelHash x archetypeKey) -> sale count + total earned.
    /// Because GTA buyers don't have stable Names, we use the archetype key + model hash as
    /// a quasi-identity. Two "hipster" Hollywood buyers are the same regular.
    ///
    /// Perks scale with the regular tier (thresholds from the INI, defaults 3 / 7 / 15 sales):
    ///   each tier adds TipMultPerTier to the tip multiplier and WalkawayCutPerTier to the
    ///   walkaway discount (discount capped at 0.75).
    ///
    /// Sale milestones (10, 25, 50, 100) post a delayed rumour to the in-game feed.
    /// Only runs when LSL.IsPremium is true.
    /// </summary>
    internal static class PremiumCustomerMemory
    {
        // Config (driven by Ini)
        public static bool Enabled = true;
        /// <summary>
        /// Tiers are checked from highest to lowest with &gt;=, so with the defaults 3/7/15 a buyer
        /// with 7 sales is tier 2 and one with 15 or more is tier 3.
        /// </summary>
        public static int RegularTier1Threshold = 3;
        public static int RegularTier2Threshold = 7;
        public static int RegularTier3Threshold = 15;
        /// <summary>
        /// Added once per tier to a base of 1.0, so at the default value tier 3 gives 1 + 3 * 0.15
        /// = 1.45.
        /// </summary>
        public static float TipMultPerTier = 0.15f;
        /// <summary>
        /// Multiplied by the tier and then capped at 0.75, so the cap only applies if this value is
        /// above 0.25. At the default, tier 3 gives 0.45.
        /// </summary>
        public static float WalkawayCutPerTier = 0.15f;

        /// <summary>
        /// Per-customer record. Quasi-identity: (modelHash + archetypeKey). Two buyers with
        /// matching values that look identical to us.
        /// </summary>
        public sealed class CustomerRecord
        {
            public int ModelHash;
            /// <summary>
            /// Holds the archetype's DisplayName, or "Default" when the sale had no archetype.
            /// </summary>
            public string ArchetypeKey = "";
            public int TotalSales;
            public long TotalEarned;
            /// <summary>
            /// FirstSaleGameTime is set only when the record is created, while LastSaleGameTime is
            /// overwritten on every sale. Both hold Game.GameTime values.
            /// </summary>
            public int FirstSaleGameTime;
            public int LastSaleGameTime;
        }

        /// <summary>
        /// Keys are built by KeyFor and compared ordinally, so archetype names that differ only in
        /// case get separate records.
        /// </summary>
        private static readonly Dictionary<string, CustomerRecord> records = new Dictionary<string, CustomerRecord>(StringComparer.Ordinal);

        /// <summary>
        /// This set is shared by all customers, so once one buyer reaches 10 sales, no other buyer
        /// reaching 10 posts another rumour. Nothing in this class clears it, Load included.
        /// </summary>
        private static readonly HashSet<int> _firedDealerMilestones = new HashSet<int>();

        private static readonly string[] DEALER_RUMOR_TWEETS = new string[]
        {
            "shoutout to whoever ya boy {handle} got. that pack is loud.",
            "don't say I told y'all but {handle} the plug rn. straight drop.",
            "y'all hear about {handle}? supplyin the whole hood at this point.",
            "if you ain't got {handle} number you slippin. dude movin weight.",
            "GED been askin around about {handle} lately. heads up bruh.",
            "that {handle} corner been busy as hell lately. boy gettin it."
        };

        /// <summary>
        /// For example, a hash of 42 with "Hipster" gives "42:Hipster". A null archetype key
        /// becomes "Default", which matches a ped that has no archetype.
        /// </summary>
        private static string KeyFor(int modelHash, string archetypeKey)
        {
            return modelHash.ToString() + ":" + (archetypeKey ?? "Default");
        }

        // ====================================================================
        // INI loading
        // ====================================================================
        public static void LoadFromIni(ScriptSettings ini)
        {
            Enabled = ini.GetValue<bool>("CUSTOMER_MEMORY", "ENABLED", true);
            RegularTier1Threshold = ini.GetValue<int>("CUSTOMER_MEMORY", "REGULAR_TIER1_THRESHOLD", 3);
            RegularTier2Threshold = ini.GetValue<int>("CUSTOMER_MEMORY", "REGULAR_TIER2_THRESHOLD", 7);
            RegularTier3Threshold = ini.GetValue<int>("CUSTOMER_MEMORY", "REGULAR_TIER3_THRESHOLD", 15);
            TipMultPerTier = ini.GetValue<float>("CUSTOMER_MEMORY", "TIP_MULT_PER_TIER", 0.15f);
            WalkawayCutPerTier = ini.GetValue<float>("CUSTOMER_MEMORY", "WALKAWAY_CUT_PER_TIER", 0.15f);
        }

        // ====================================================================
        // PUBLIC API: id + lookup + perks
        // ====================================================================

        /// Returns the regular tier (0-3) for a customer with the given model +
        /// archetype. Returns 0 if premium or this feature is off, or no record found.
        public static int GetRegularTier(int modelHash, string archetypeKey)
        {
            // Both gates come before the lookup, so with either one off every perk method below
            // falls back to its neutral value.
            if (!LSL.IsPremium) return 0;
            if (!Enabled) return 0;
            CustomerRecord r;
            if (!records.TryGetValue(KeyFor(modelHash, archetypeKey), out r)) return 0;
            if (r.TotalSales >= RegularTier3Threshold) return 3;
            if (r.TotalSales >= RegularTier2Threshold) return 2;
            if (r.TotalSales >= RegularTier1Threshold) return 1;
            return 0;
        }

        /// Convenience that auto-computes tier from a Ped + archetype.
        public static int GetRegularTier(Ped ped, CustomerArchetype archetype)
        {
            try
            {
                if (ped == null || !ped.Exists()) return 0;
                int modelHash = ped.Model.Hash;
                // Records are keyed on the display name, so different archetypes that share a
                // display name share a record.
                string key = archetype != null ? archetype.DisplayName : "Default";
                return GetRegularTier(modelHash, key);
            }
            catch { return 0; }
        }

        /// Premium tip bonus: returns the multiplier for a regular, 1 + tier * TipMultPerTier
        /// (defaults: tier 1 +15%, tier 2 +30%, tier 3 +45%). Compounds with other bonuses.
        public static float GetTipBonusMultiplier(Ped ped, CustomerArchetype archetype)
        {
            int tier = GetRegularTier(ped, archetype);
            // A tier of 0 returns exactly 1.0, so callers can always multiply by the result.
            if (tier <= 0) return 1.0f;
            return 1.0f + (tier * TipMultPerTier);
        }

        /// Walkaway discount: returns a positive number that should be SUBTRACTED from the
        /// customer's walkaway chance roll: tier * WalkawayCutPerTier, capped at 0.75.
        public static float GetWalkawayDiscount(Ped ped, CustomerArchetype archetype)
        {
            int tier = GetRegularTier(ped, archetype);
            if (tier <= 0) return 0f;
            return Math.Min(0.75f, tier * WalkawayCutPerTier);
        }

        /// Returns the CustomerRecord for inspection, or null if none exists.
        public static CustomerRecord GetRecord(int modelHash, string archetypeKey)
        {
            try
            {
                CustomerRecord r;
                records.TryGetValue(KeyFor(modelHash, archetypeKey ?? "Default"), out r);
                return r;
            }
            catch { return null; }
        }
        /// <summary>
        /// Builds the key the same way as the Ped overload of GetRegularTier. Unlike the tier
        /// lookups, it does not check the premium flag or Enabled.
        /// </summary>
        public static CustomerRecord GetRecord(Ped ped, CustomerArchetype archetype)
        {
            try
            {
                if (ped == null || !ped.Exists()) return null;
                int modelHash = ped.Model.Hash;
                string key = archetype != null ? archetype.DisplayName : "Default";
                CustomerRecord r;
                records.TryGetValue(KeyFor(modelHash, key), out r);
                return r;
            }
            catch { return null; }
        }

        // ====================================================================
        // RECORDER: called after a successful sale.
        // ====================================================================
        public static void NoteSale(Ped ped, CustomerArchetype archetype, long earned)
        {
            // With either gate off no record is touched, so tiers cannot build up in the
            // background.
            if (!LSL.IsPremium) return;
            if (!Enabled) return;
            try
            {
                if (ped == null || !ped.Exists()) return;
                int modelHash = ped.Model.Hash;
                string archetypeKey = archetype != null ? archetype.DisplayName : "Default";
                string key = KeyFor(modelHash, archetypeKey);
                int now = Game.GameTime;

                CustomerRecord r;
                if (!records.TryGetValue(key, out r))
                {
                    // A new record starts at zero sales. The increment below then makes the first
                    // sale count as 1.
                    r = new CustomerRecord
                    {
                        ModelHash = modelHash,
                        ArchetypeKey = archetypeKey,
                        TotalSales = 0,
                        TotalEarned = 0,
                        FirstSaleGameTime = now
                    };
                    records[key] = r;
                }

                // The tier is compared before and after the increment. With the defaults, going
                // from 2 to 3 sales moves tier 0 to 1 and triggers the notice, while going from 3
                // to 4 does not.
                int oldTier = TierFromCount(r.TotalSales);
                r.TotalSales++;
                r.TotalEarned += earned;
                r.LastSaleGameTime = now;
                int newTier = TierFromCount(r.TotalSales);

                // Each downstream call has its own try, so a failure in one does not skip the
                // others or the tier notice.
                try { OtbPlayerProfile.NoteDrugSale(earned); } catch { }
                // Receives this one customer's sale count, not a total across all buyers.
                try { MaybeFireDealerTwitter(r.TotalSales); } catch { }
                try { OtbPlayerClique.OnDrugSale(earned); } catch { }

                if (newTier > oldTier)
                {
                    try
                    {
                        string label = newTier == 1 ? "REGULAR" : (newTier == 2 ? "LOYAL REGULAR" : "VIP REGULAR");
                        UI.Notify("~b~Clientele:~s~ ~y~" + archetypeKey + "~s~ is now a ~g~" + label + "~s~ (" + r.TotalSales + " sales).");
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static int TierFromCount(int totalSales)
        {
            if (totalSales >= RegularTier3Threshold) return 3;
            if (totalSales >= RegularTier2Threshold) return 2;
            if (totalSales >= RegularTier1Threshold) return 1;
            return 0;
        }

        /// Posts a delayed rumour tweet the first time a customer's sale count hits a milestone.
        private static void MaybeFireDealerTwitter(int totalSales)
        {
            try
            {
                // Counts go up by one per sale, so each milestone value is reached exactly once
                // per record, and the == test matches at that moment.
                int[] milestones = new int[] { 10, 25, 50, 100 };
                foreach (int milestone in milestones)
                {
                    // HashSet.Add returns false when the milestone is already in the set, which is
                    // what makes each milestone fire at most once.
                    if (totalSales == milestone && _firedDealerMilestones.Add(milestone))
                    {
                        Random rng = new Random();
                        string handle = OtbTwitterFeed.PlayerHandle ?? "@you";
                        string template = DEALER_RUMOR_TWEETS[rng.Next(DEALER_RUMOR_TWEETS.Length)];
                        string body = template.Replace("{handle}", handle);
                        // Random.Next excludes its upper bound, so the suffix falls between 100
                        // and 9998.
                        string ogHandle = "@hood_intel_" + rng.Next(100, 9999);
                        // The delay is between 30000 and 89999 milliseconds before the post.
                        int delay = 30000 + rng.Next(60000);
                        // The post runs on a thread-pool task after the delay, outside the calling
                        // tick, and any exception it throws is swallowed.
                        Task.Run(async () =>
                        {
                            try { await Task.Delay(delay); } catch { }
                            try { OtbTwitterFeed.Post(ogHandle, "Hood Intel", body, "Civilian", "", "", true, false, "", null, false, false); } catch { }
                        });
                        break;
                    }
                }
            }
            catch { }
        }

        /// Returns a short tag like " [REGULAR x12]" for inline display in buyer lists.
        /// Empty string if the buyer is fresh (tier 0).
        public static string BadgeText(Ped ped, CustomerArchetype archetype)
        {
            // Both GetRegularTier and GetRecord are called with the same key. The null check
            // covers the case where the record cannot be read even though a tier was found.
            int tier = GetRegularTier(ped, archetype);
            if (tier <= 0) return "";
            CustomerRecord r = GetRecord(ped, archetype);
            if (r == null) return "";
            string label = tier == 1 ? "REGULAR" : (tier == 2 ? "LOYAL REGULAR" : "VIP REGULAR");
            return " ~g~[" + label + " x" + r.TotalSales + "]~s~";
        }

        // ====================================================================
        // PERSISTENCE
        // ====================================================================
        public static System.Xml.Linq.XElement Save()
        {
            try
            {
                // Every record is written as attributes of a child element, with a null archetype
                // saved as "". On failure an empty root is returned, so the caller always gets an
                // element.
                System.Xml.Linq.XElement node = new System.Xml.Linq.XElement("CustomerMemory");
                foreach (KeyValuePair<string, CustomerRecord> kvp in records)
                {
                    CustomerRecord r = kvp.Value;
                    node.Add(new System.Xml.Linq.XElement("Record",
                        new System.Xml.Linq.XAttribute("modelHash", r.ModelHash),
                        new System.Xml.Linq.XAttribute("archetype", r.ArchetypeKey ?? ""),
                        new System.Xml.Linq.XAttribute("totalSales", r.TotalSales),
                        new System.Xml.Linq.XAttribute("totalEarned", r.TotalEarned),
                        new System.Xml.Linq.XAttribute("firstSale", r.FirstSaleGameTime),
                        new System.Xml.Linq.XAttribute("lastSale", r.LastSaleGameTime)));
                }
                return node;
            }
            catch { return new System.Xml.Linq.XElement("CustomerMemory"); }
        }

        public static void Load(System.Xml.Linq.XElement el)
        {
            // The dictionary is cleared before the null check, so passing null leaves no records
            // at all.
            records.Clear();
            if (el == null) return;
            try
            {
                foreach (System.Xml.Linq.XElement rn in el.Elements("Record"))
                {
                    try
                    {
                        // A missing attribute becomes 0, or "" for the archetype, so a partial
                        // record still loads. Each record has its own try, so one bad element does
                        // not stop the rest.
                        CustomerRecord r = new CustomerRecord
                        {
                            ModelHash = (int?)rn.Attribute("modelHash") ?? 0,
                            ArchetypeKey = (string)rn.Attribute("archetype") ?? "",
                            TotalSales = (int?)rn.Attribute("totalSales") ?? 0,
                            TotalEarned = (long?)rn.Attribute("totalEarned") ?? 0,
                            FirstSaleGameTime = (int?)rn.Attribute("firstSale") ?? 0,
                            LastSaleGameTime = (int?)rn.Attribute("lastSale") ?? 0
                        };
                        // A missing or zero model hash means the record is dropped.
                        if (r.ModelHash == 0) continue;
                        string key = KeyFor(r.ModelHash, r.ArchetypeKey);
                        // If two saved records share a key, the later one overwrites the earlier
                        // one.
                        records[key] = r;
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ====================================================================
        // STATS
        // ====================================================================
        public static int TotalTrackedCustomers { get { return records.Count; } }
        /// <summary>
        /// Tiers are counted against the current thresholds, so changing the INI values
        /// reclassifies records that are already stored.
        /// </summary>
        public static int TotalRegulars
        {
            get
            {
                int n = 0;
                foreach (CustomerRecord r in records.Values)
                    if (TierFromCount(r.TotalSales) >= 1) n++;
                return n;
            }
        }
    }
}
