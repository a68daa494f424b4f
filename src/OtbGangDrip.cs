using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Gang-coded clothing application. Puts the hat prop on with the
    /// gang's texture and re-textures the ped's current torso drawable,
    /// so opp NPCs show their gang color on sight.
    /// </summary>
    internal static class OtbGangDrip
    {
        public static bool Enabled = true;

        /// <summary>Apply gang-coded drip to a ped. Picks the textures
        /// based on gang name.</summary>
        public static void ApplyTo(Ped ped, string gangName)
        {
            if (!Enabled) return;
            if (ped == null) return;
            try
            {
                bool ok = false;
                // A ped that is gone or dead is left untouched; any exception counts as not ok.
                try { ok = ped.Exists() && !ped.IsDead; } catch { }
                if (!ok) return;

                var colors = ColorsForGang(gangName);
                int bandanaTexture = colors.bandana;
                int torsoTexture = colors.torso;
                string label = colors.label;

                // Hat prop (anchor 0, drawable 4) in the gang's texture.
                try
                {
                    // The final true argument to SET_PED_PROP_INDEX attaches the prop; the bandana
                    // texture is applied to hat drawable 4.
                    Function.Call(Hash.SET_PED_PROP_INDEX, ped, 0, 4, bandanaTexture, true);
                }
                catch { }
                // Keep the current torso drawable, swap its texture.
                try
                {
                    // Reading the current torso drawable keeps the ped's shirt model and changes
                    // only its texture index.
                    int torsoDrawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, ped, 11);
                    Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ped, 11, torsoDrawable, torsoTexture, 0);
                }
                catch { }
                try { OtbCrashTrail.Log("GangDrip.applied", gangName + " → " + label + " (bandana=" + bandanaTexture + ", torso=" + torsoTexture + ")"); } catch { }
            }
            catch { }
        }

        /// <summary>Per-gang bandana texture, torso texture and a label
        /// for the log.</summary>
        private static (int bandana, int torso, string label) ColorsForGang(string gang)
        {
            // Matching ignores case and treats null as empty; unmatched names, including gangs
            // listed in OtbGangColors such as Vagos' rivals, get texture 0 on both items.
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas":           return (0, 4, "red");
                case "families":         return (1, 0, "blue bandana / green");
                case "vagos":            return (5, 0, "yellow");
                // Both "marabunta" and its full name are accepted, so either spelling of the
                // profile name gets the same textures.
                case "marabunta":        return (1, 1, "blue / white");
                case "marabunta grande": return (1, 1, "blue / white");
                case "aztecas":          return (1, 1, "blue");
                case "the lost mc":
                case "lost":             return (2, 0, "black leather");
                case "triads":           return (0, 1, "red");
                default:                 return (0, 0, "default");
            }
        }
    }
}
