/*
 * Builds a text block, for an NPC's dialog prompt, describing what that NPC can see of the player.
 * The lines are added in a fixed order: distance, weapon, mask, wounds, vehicle, police and
 * reputation. Each reading is taken inside its own try, so one failing read drops only its own
 * line. Being masked also hides the reputation line, and a disabled module or missing ped yields
 * "".
 */
using System;
using System.Text;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Gives the NPC what it can see of the player right now: a gun in hand, a mask, blood and
    /// wounds, the car he sits in, cops on him, and his street name. Returns "" on any failure.
    /// </summary>
    internal static class OtbPlayerPerception
    {
        /// <summary>
        /// Public switch: setting it false makes BuildContextSection return "".
        /// </summary>
        public static bool Enabled = true;

        public static string BuildContextSection(Ped target)
        {
            if (!Enabled || target == null) return "";
            try
            {
                Ped pl = LSL.player?.Character;
                if (pl == null || !pl.Exists() || !target.Exists()) return "";

                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== WHAT YOU NOTICE ABOUT THE PLAYER (right now) ===");

                float dist = 0f;
                try { dist = pl.Position.DistanceTo(target.Position); } catch { }
                // If the position read fails, the distance stays 0 and the line says about 0 m.
                sb.AppendLine("- He is about " + Math.Round(dist) + " m from you.");

                bool armed = false;
                string weapon = "";
                try
                {
                    // An Unarmed current weapon counts as empty hands, and the weapon is named by
                    // the enum's ToString.
                    if (pl.Weapons != null && pl.Weapons.Current != null && pl.Weapons.Current.Hash != WeaponHash.Unarmed)
                    {
                        armed = true;
                        weapon = pl.Weapons.Current.Hash.ToString();
                    }
                }
                catch { }
                if (armed) sb.AppendLine("- He has a weapon out in his hand (" + weapon + "). You see it.");

                bool masked = false;
                try { masked = OtbDisguise.IsPlayerMasked(); } catch { }
                if (masked) sb.AppendLine("- His face is covered; you can't make out who he is.");

                try
                {
                    int hp = pl.Health, max = pl.MaxHealth;
                    // Integer thresholds: with a max of 200, health below 80 gives "badly hurt",
                    // 80..149 gives "roughed up" and 150 or more adds nothing.
                    if (max > 0 && hp < max * 40 / 100) sb.AppendLine("- He is badly hurt and bleeding.");
                    else if (max > 0 && hp < max * 75 / 100) sb.AppendLine("- He looks roughed up, a few cuts and blood on him.");
                }
                catch { }

                try
                {
                    if (pl.IsInVehicle())
                    {
                        Vehicle v = pl.CurrentVehicle;
                        string car = "";
                        try { car = v?.DisplayName ?? ""; } catch { }
                        // Stays -1 if the class read fails, which matches no description, so only
                        // the car name is shown.
                        int cls = -1;
                        try { cls = Function.Call<int>(Hash.GET_VEHICLE_CLASS, v); } catch { }
                        string feel = cls == 7 ? " (an expensive supercar)" : (cls == 5 || cls == 6) ? " (a flashy sports car)"
                                    : cls == 18 ? " (a police vehicle)" : "";
                        sb.AppendLine("- He is in a car" + (string.IsNullOrEmpty(car) ? "" : ": " + car) + feel + ".");
                    }
                }
                catch { }

                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { }
                // Three or more wanted stars give the heavy line, and one or two give the lighter
                // one.
                if (wanted >= 3) sb.AppendLine("- Cops are all over him right now — sirens, helicopters.");
                else if (wanted > 0) sb.AppendLine("- The police are looking for him right now.");

                int notoriety = 0;
                try { notoriety = OtbPlayerProfile.NotorietyScore(); } catch { }
                // A masked player is never recognised, whatever his notoriety.
                if (!masked)
                {
                    if (notoriety >= 70) sb.AppendLine("- You recognize him: he has a real name in these streets. People talk about him.");
                    else if (notoriety >= 35) sb.AppendLine("- His face rings a bell — you've heard something about him around the way.");
                }

                // Closes the block by limiting the NPC to the facts listed above.
                sb.AppendLine("React to what you can actually see. Don't mention things that are not listed here.");
                return sb.ToString();
            }
            catch { return ""; }
        }
    }
}
