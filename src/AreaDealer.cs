using GTA;

namespace RaldaLia
{
    /// <summary>A rival dealer working a corner; Area is the name of the area he stands in.</summary>
    public class AreaDealer
    {
        public Ped dPed;
        public string Area;

        public AreaDealer(Ped ped)
        {
            dPed = ped;
            Area = "";
            try
            {
                int idx = LsFunctions.AreaIndexAt(ped.Position);
                if (idx >= 0) Area = LSL.areas[idx].Name;
            }
            catch { }
        }
    }
}
