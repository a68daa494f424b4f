namespace RaldaLia
{
    /// <summary>A drug as a street customer asks for it: the inventory name and the price per gram.</summary>
    public class Drug
    {
        public string Name;
        public int PricePerG;

        public Drug(string name, int pricePerG)
        {
            Name = name;
            PricePerG = pricePerG;
        }
    }
}
