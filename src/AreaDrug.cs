using GTA;

namespace RaldaLia
{
    /// <summary>
    /// A drug sold in an area (element of Area.Drugs) and the ped currently coming to buy it, or
    /// null when nobody is.
    /// </summary>
    public class AreaDrug
    {
        public string Key;
        public Ped Customer;

        public AreaDrug(string key)
        {
            Key = key;
        }
    }
}
