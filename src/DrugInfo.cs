namespace RaldaLia
{
    /// <summary>
    /// One entry of the drug catalog (LSL.DrugCatalog). Key is the inventory key; prices are per
    /// ounce from the dealer and per gram on the street.
    /// </summary>
    public class DrugInfo
    {
        public string Key;
        public string DisplayName;
        /// <summary>Hector's price for one ounce (28 g) at normal standing.</summary>
        public int DealerPriceNormal;
        /// <summary>Base street price per gram, before area demand and the other multipliers.</summary>
        public int StreetPricePerG;
        /// <summary>Sold and stored by the ounce; pills are counted in grams only.</summary>
        public bool SupportsOunces;

        public DrugInfo(string key, string displayName, int dealerPriceNormal, int streetPricePerG, bool supportsOunces)
        {
            Key = key;
            DisplayName = displayName;
            DealerPriceNormal = dealerPriceNormal;
            StreetPricePerG = streetPricePerG;
            SupportsOunces = supportsOunces;
        }
    }
}
