/*
 * Reports whether the player character's selected weapon carries one of a fixed list of suppressor
 * components. The near check first gates on distance to a scene point, then defers to the plain
 * check, which reads the selected weapon hash and queries each component hash in turn; any
 * exception yields false.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// Checks whether the player's current weapon has a suppressor attached.
    /// </summary>
    internal static class OtbWeaponEvidence
    {
        private static readonly string[] SuppressorComponents =
        {
            "COMPONENT_AT_PI_SUPP",
            "COMPONENT_AT_PI_SUPP_02",
            "COMPONENT_AT_AR_SUPP",
            "COMPONENT_AT_AR_SUPP_02",
            "COMPONENT_AT_SR_SUPP",
            "COMPONENT_AT_SR_SUPP_03",
            "COMPONENT_AT_MUZZLE_07"
        };

        public static bool PlayerHasSuppressorEquippedNear(Vector3 scene, float radius = 14f)
        {
            try
            {
                Ped pl = Game.Player?.Character;
                if (pl == null || !pl.Exists())
                    return false;
                // A zero scene vector skips the distance test; otherwise a player 20 units away
                // with the default radius of 14 gets false.
                if (scene != Vector3.Zero && pl.Position.DistanceTo(scene) > radius)
                    return false;
                return PlayerHasSuppressorEquipped();
            }
            catch { return false; }
        }

        public static bool PlayerHasSuppressorEquipped()
        {
            try
            {
                Ped pl = Game.Player?.Character;
                if (pl == null || !pl.Exists())
                    return false;
                uint weapon = 0;
                try
                {
                    // The native's signed int is cast to uint for the component query; if the call
                    // throws, weapon stays 0.
                    weapon = (uint)Function.Call<int>(Hash.GET_SELECTED_PED_WEAPON, pl);
                }
                catch { }

                // Zero means no weapon hash was read, so no components are queried.
                if (weapon == 0)
                    return false;

                foreach (string comp in SuppressorComponents)
                {
                    try
                    {
                        // Each name is hashed on every check, and the first attached component
                        // ends the loop.
                        uint ch = (uint)Game.GenerateHash(comp);
                        bool has = Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON_COMPONENT, pl, weapon, ch);
                        if (has)
                            return true;
                    }
                    catch { }
                }
            }
            catch { }
            // Reached when no listed component is attached or an exception was swallowed.
            return false;
        }
    }
}
