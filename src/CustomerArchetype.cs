using System.Collections.Generic;

namespace RaldaLia
{
    /// <summary>
    /// The kind of street customer. The display name feeds the dialog openers and voices and the
    /// regulars memory; the rest shapes what the customer asks for and pays.
    /// </summary>
    public class CustomerArchetype
    {
        public string DisplayName;
        public int MinGrams;
        public int MaxGrams;
        /// <summary>Factor on the street price this kind of buyer pays.</summary>
        public float PriceMultiplier;
        /// <summary>Chance the buyer backs out when the deal is offered.</summary>
        public float WalkawayChance;

        public CustomerArchetype(string displayName, int minGrams, int maxGrams, float priceMultiplier, float walkawayChance)
        {
            DisplayName = displayName;
            MinGrams = minGrams;
            MaxGrams = maxGrams;
            PriceMultiplier = priceMultiplier;
            WalkawayChance = walkawayChance;
        }

        public static readonly List<CustomerArchetype> All = new List<CustomerArchetype>
        {
            new CustomerArchetype("Junkie", 1, 3, 0.9f, 0.05f),
            new CustomerArchetype("College Student", 2, 7, 1.0f, 0.10f),
            new CustomerArchetype("Working Class", 3, 7, 1.0f, 0.10f),
            new CustomerArchetype("Gangster", 7, 14, 0.9f, 0.15f),
            new CustomerArchetype("Rich Yuppie", 3, 14, 1.3f, 0.20f),
        };
    }
}
