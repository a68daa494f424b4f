/*
 * Sets combat behaviour on a single ped from a fixed per-tier table. Apply looks up the tier's
 * profile through ProfileFor and pushes accuracy, shoot rate, combat ability and a set of combat
 * and flee attributes onto the ped via natives, skipping null, missing or dead peds; ApplyByName
 * parses a tier name and forwards to Apply. No state is kept between calls, so applying twice
 * rewrites the same values, and exceptions are logged to OtbCrashTrail rather than thrown.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// Threat-tier NPC balancing. Adversarial peds (gang members, cops,
    /// federal agents, military, player hires) get combat stats that
    /// match their tier.
    /// </summary>
    internal static class OtbThreatTier
    {
        /// <summary>
        /// Values start at 1; a cast such as (Tier)0 matches no case in ProfileFor and receives its
        /// default profile.
        /// </summary>
        public enum Tier
        {
            Street         = 1,
            GangGreen      = 2,
            GangSeasoned   = 3,
            CopPatrol      = 4,
            CopDetective   = 5,
            CopSheriff     = 6,
            CopSwat        = 7,
            CopNoose       = 8,
            FedAgent       = 9,
            Military       = 10,
            PlayerHireLow  = 11,
            PlayerHireHigh = 12,
        }

        /// <summary>
        /// Per-tier balance profile. Combined with the existing
        /// combat-attribute calls so each NPC behaves like its
        /// uniform suggests.
        /// </summary>
        private struct Profile
        {
            public int Accuracy;       // Ped accuracy
            public int ShootRate;      // Ped shoot rate
            public int CombatAbility;  // Ped combat ability (0/1/2)
            public bool CanUseCover;   // combat attribute 0 (use cover)
            public bool BlindFire;
        }

        /// <summary>
        /// Returns a fresh struct per call, so callers cannot alter the table. Accuracy climbs from
        /// 12 (Street) to 85 (Military, PlayerHireHigh) while ShootRate falls from 900 to 500;
        /// CopDetective and CopSheriff share identical values, as do CopSwat and FedAgent.
        /// </summary>
        private static Profile ProfileFor(Tier t)
        {
            switch (t)
            {
                case Tier.Street:       return new Profile { Accuracy = 12, ShootRate = 900, CombatAbility = 0, CanUseCover = false, BlindFire = true  };
                case Tier.GangGreen:    return new Profile { Accuracy = 20, ShootRate = 850, CombatAbility = 0, CanUseCover = false, BlindFire = true  };
                case Tier.GangSeasoned: return new Profile { Accuracy = 30, ShootRate = 750, CombatAbility = 1, CanUseCover = true,  BlindFire = false };
                case Tier.CopPatrol:    return new Profile { Accuracy = 45, ShootRate = 650, CombatAbility = 1, CanUseCover = true,  BlindFire = false };
                case Tier.CopDetective: return new Profile { Accuracy = 55, ShootRate = 600, CombatAbility = 1, CanUseCover = true,  BlindFire = false };
               case Tier.CopSheriff:   return new Profile { Accuracy = 55, ShootRate = 600, CombatAbility = 1, CanUseCover = true,  BlindFire = false };
               case Tier.CopSwat:      return new Profile { Accuracy = 70, ShootRate = 550, CombatAbility = 2, CanUseCover = true,  BlindFire = false };
               case Tier.CopNoose:     return new Profile { Accuracy = 75, ShootRate = 500, CombatAbility = 2, CanUseCover = true,  BlindFire = false };
               case Tier.FedAgent:     return new Profile { Accuracy = 70, ShootRate = 550, CombatAbility = 2, CanUseCover = true,  BlindFire = false };
                case Tier.Military:     return new Profile { Accuracy = 85, ShootRate = 500, CombatAbility = 2, CanUseCover = true,  BlindFire = false };
                case Tier.PlayerHireLow:  return new Profile { Accuracy = 60, ShootRate = 600, CombatAbility = 1, CanUseCover = true,  BlindFire = false };
                case Tier.PlayerHireHigh: return new Profile { Accuracy = 85, ShootRate = 500, CombatAbility = 2, CanUseCover = true,  BlindFire = false };
                // Fallback for any value without a case; cover is off here, unlike the tiers from
                // GangSeasoned upward.
                default:                return new Profile { Accuracy = 40, ShootRate = 700, CombatAbility = 1, CanUseCover = false, BlindFire = false };
            }
        }

        /// <summary>
        /// Apply a threat-tier balance profile to a ped. Safe to no-op on
        /// already-dead or non-existent peds.
        /// </summary>
        public static void Apply(Ped p, Tier t)
        {
            if (p == null) return;
            try
            {
                // These checks sit inside the outer try so an exception from them reaches the
                // logging catch together with the tier name.
                if (!p.Exists()) return;
                if (p.IsDead) return;
                var prof = ProfileFor(t);
                // Combat stats via natives.
                try { Function.Call(Hash.SET_PED_ACCURACY, p, prof.Accuracy); } catch { }
               // Each native has its own empty catch so one failing call does not stop the
               // remaining settings from being applied.
               try { Function.Call(Hash.SET_PED_SHOOT_RATE, p, prof.ShootRate); } catch { }
               try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, prof.CombatAbility); } catch { }
               // Only attribute 0 follows the profile's cover flag; attributes 1, 2 and 5 are
               // forced on and 46 forced off for every tier.
               try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 0, prof.CanUseCover); } catch { }
               try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 1, true); } catch { }
               try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 2, true); } catch { }
               try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 5, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, false); } catch { }
                // Attribute 31 is on only at CombatAbility 2, which in ProfileFor means CopSwat,
                // CopNoose, FedAgent, Military and PlayerHireHigh.
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 31, prof.CombatAbility >= 2); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }
           }
            catch (Exception e) { try { OtbCrashTrail.Log("ThreatTier.apply.ex", t + " " + e.Message); } catch { } }
        }

        /// <summary>
        /// Apply a threat tier given by its name (case-insensitive).
        /// Unknown names are ignored.
        /// </summary>
        public static void ApplyByName(Ped p, string tierName)
        {
            // Null or empty names return before parsing; with ignoreCase true, "copswat" parses as
            // CopSwat, and a parse exception is swallowed so nothing is applied.
            if (p == null || string.IsNullOrEmpty(tierName)) return;
            Tier t;
            try { t = (Tier)Enum.Parse(typeof(Tier), tierName, true); }
            catch { return; }
            Apply(p, t);
        }
    }
}
