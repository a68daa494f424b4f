using System;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Per-zone willingness of witnesses to call the police. Gang turf and hood blocks keep quiet
    /// and call late; wealthy areas are vigilant and call fast; everywhere else is ordinary.
    /// </summary>
    internal static class OtbZoneSnitchCulture
    {
        public static bool Enabled = true;

        public enum Culture { Normal, NoSnitch, Vigilant }

        public sealed class Profile
        {
            public Culture Tier = Culture.Normal;
            /// <summary>Chance 0..1 that a witness never calls.</summary>
            public float SilenceProbability = 0.10f;
            /// <summary>Multiplier on each witness's call delay.</summary>
            public float DelayScale = 1.0f;
            public string UiTone = "";
        }

        public static Profile ForScene(Vector3 pos)
        {
            var p = new Profile();
            if (!Enabled) return p;
            try
            {
                string zone = "";
                try { zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pos.X, pos.Y, pos.Z) ?? ""; } catch { }
                string owner = "";
                try { owner = OtbGangTerritory.ZoneOwnerGang(zone) ?? ""; } catch { }
                string area = "neutral";
                try { area = OtbAmbientEncounters.ClassifyZone(zone) ?? "neutral"; } catch { }

                if (area == "hood" || !string.IsNullOrEmpty(owner))
                {
                    p.Tier = Culture.NoSnitch;
                    // Hood blocks with a gang on the corner are the quietest.
                    p.SilenceProbability = (area == "hood" && !string.IsNullOrEmpty(owner)) ? 0.55f : 0.40f;
                    p.DelayScale = 1.6f;
                    p.UiTone = "~y~Snitches get stitches out here.~s~";
                }
                else if (area == "wealthy")
                {
                    p.Tier = Culture.Vigilant;
                    p.SilenceProbability = 0.02f;
                    p.DelayScale = 0.6f;
                    p.UiTone = "~r~Neighborhood watch is already dialing.~s~";
                }
                else if (area == "rural")
                {
                    p.SilenceProbability = 0.20f;
                    p.DelayScale = 1.3f;
                }
            }
            catch { }
            return p;
        }
    }
}
