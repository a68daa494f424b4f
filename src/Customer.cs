using GTA;

namespace RaldaLia
{
    /// <summary>
    /// A street customer walking up to the player to buy <see cref="amount"/> grams of
    /// <see cref="Drug"/>. ProjectedEconomy is the price worked out when he was picked.
    /// </summary>
    public class Customer
    {
        public Ped Ped;
        public Drug Drug;
        public int amount;
        public CustomerArchetype Archetype;
        public LsFunctions.SaleEconomy ProjectedEconomy;
        public Area Area;
        public int SpawnedAt;
        public int LastTaskAt;
        public bool Spawned;
        public Blip Blip;

        public Customer(Ped ped, Drug drug, int grams, CustomerArchetype archetype, Area area)
        {
            Ped = ped;
            Drug = drug;
            amount = grams;
            Archetype = archetype;
            Area = area;
            SpawnedAt = Game.GameTime;
        }

        /// <summary>Lets the ped go back to its day: blip removed, task cleared, released.</summary>
        public void Dismiss()
        {
            try { if (Blip != null && Blip.Exists()) Blip.Delete(); } catch { }
            Blip = null;
            try
            {
                if (Ped != null && Ped.Exists())
                {
                    Ped.BlockPermanentEvents = false;
                    if (!Ped.IsDead) Ped.Task.WanderAround();
                    Ped.MarkAsNoLongerNeeded();
                }
            }
            catch { }
        }
    }
}
