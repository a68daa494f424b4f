using System;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Detects HOW a mission ped was killed — headshot, gunshot, stabbing,
    /// beating, vehicle impact, fire — so reports and letters can narrate
    /// the kill style. Pure helper class; no listener.
    ///
    /// Detection path:
    ///   1. Native GET_PED_CAUSE_OF_DEATH returns a weapon hash (uint).
    ///   2. Map the hash to a Method via weapon-name and WeaponHash lookups.
    ///   3. The last damaged bone distinguishes a headshot from a body shot.
    /// </summary>
    internal static class OtbKillMethod
    {
        public enum Method
        {
            Headshot,   // gunshot with the head as last damaged bone
            Shot,       // bullet impact, body shot
            Stabbed,    // melee blade
            Bludgeoned, // blunt melee
            Beaten,     // unarmed empty-handed
            Stomped,    // ground kill
            Crushed,    // vehicle impact
            Burned,     // molotov / flame / flare
            Exploded,   // grenade / RPG / explosives
            Drowned,    // water
            FellFromHigh, // world fall
            Unknown
        }

        /// <summary>
        /// True only when the native reports the ped as fatally injured AND
        /// its health is at or below zero.
        /// </summary>
        public static bool IsActuallyDead(Ped p)
        {
            if (p == null) return false;
            try
            {
                if (!p.Exists()) return false;
                // Both conditions must hold. A fatally injured ped with health still above zero
                // does not count as dead here.
                bool nativeDead = Function.Call<bool>(
                    Hash.IS_PED_FATALLY_INJURED, p);
                if (!nativeDead) return false;
                int hp = 0;
                try { hp = p.Health; } catch { }
                return hp <= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Knock-out detection: a ped that is not dead, is ragdolling or
        /// stunned, and is at or below 80% of its max health.
        /// </summary>
        public static bool IsKnockedOutAlive(Ped p)
        {
            if (p == null) return false;
            try
            {
                if (!p.Exists()) return false;
                if (IsActuallyDead(p)) return false;  // dead beats KO
                bool ko = false;
                try { ko = Function.Call<bool>(Hash.IS_PED_RAGDOLL, p); } catch { }
                if (!ko)
                {
                    // Stun is checked only when the ped is not ragdolling. Either state satisfies
                    // the KO precondition.
                    try { ko = Function.Call<bool>(Hash.IS_PED_BEING_STUNNED, p, 0); } catch { }
                }
                if (!ko) return false;
                // If health cannot be read, both values stay at 200, giving a ratio of 1.0 and a
                // result of not knocked out.
                int hp = 200, mhp = 200;
                try { hp = p.Health; mhp = p.MaxHealth; } catch { }
                // For example, health 150 of 200 gives 0.75, which counts as a KO. Health 170 of
                // 200 gives 0.85, which does not. A MaxHealth of 0 is treated as full health.
                float pct = mhp > 0 ? (float)hp / mhp : 1f;
                return pct <= 0.80f;
            }
            catch { return false; }
        }

        /// <summary>
        /// Classify how a ped died. Reads GTA's weapon-cause and maps it to a
        /// Method; a gunshot whose last damaged bone is the head becomes a
        /// Headshot.
        /// </summary>
        public static Method Classify(Ped victim)
        {
            if (victim == null) return Method.Unknown;
            try
            {
                uint weaponHash = 0;
                // The native's int return is reinterpreted as uint so it can be compared with
                // GET_HASH_KEY results. A failed read leaves 0, which classifies as Unknown.
                try { weaponHash = (uint)Function.Call<int>(Hash.GET_PED_CAUSE_OF_DEATH, victim); }
                catch { }

                var m1 = ClassifyByWeaponHash(weaponHash);
                // The bone read is only worth doing for a gunshot. Melee or fire damage to the
                // head stays under its own method.
                if (m1 == Method.Shot && WasHeadshot(victim)) return Method.Headshot;
                return m1;
            }
            catch
            {
                return Method.Unknown;
            }
        }

        /// <summary>
        /// Convert a Method to a verb for narrative use.
        /// </summary>
        public static string Verb(Method m)
        {
            switch (m)
            {
                case Method.Headshot:   return "headshot";
                case Method.Shot:       return "shot";
                case Method.Stabbed:    return "stabbed";
                case Method.Bludgeoned: return "bludgeoned";
                case Method.Beaten:     return "beat to death";
                case Method.Stomped:    return "stomped out";
                case Method.Crushed:    return "ran over";
                case Method.Burned:     return "torched";
                case Method.Exploded:   return "blew up";
                case Method.Drowned:    return "drowned";
                case Method.FellFromHigh: return "thrown off";
                default:                return "killed";
            }
        }

        /// <summary>Casual / hood verb variant.</summary>
        public static string HoodVerb(Method m)
        {
            switch (m)
            {
                case Method.Headshot:   return "headtapped";
                case Method.Shot:       return "lit up";
                case Method.Stabbed:    return "stuck";
                case Method.Bludgeoned: return "rocked";
                case Method.Beaten:     return "knuckled up";
                case Method.Stomped:    return "stomped out";
                case Method.Crushed:    return "ran over";
                case Method.Burned:     return "cooked";
                case Method.Exploded:   return "smoked";
                default:                return "got";
            }
        }

        /// <summary>Cause-of-death label for the autopsy report.</summary>
        public static string CauseLabel(Method m)
        {
            switch (m)
            {
                case Method.Headshot:   return "headshot";
                case Method.Shot:       return "gunshot wounds";
                case Method.Stabbed:    return "stab wounds";
                case Method.Bludgeoned: return "blunt-force trauma";
                case Method.Beaten:     return "beaten to death";
                case Method.Stomped:    return "stomped to death";
                case Method.Crushed:    return "vehicle impact";
                case Method.Burned:     return "burn injuries";
                case Method.Exploded:   return "explosion";
                case Method.Drowned:    return "drowning";
                case Method.FellFromHigh: return "fall trauma";
                default:                return "unknown cause";
            }
        }

        /// <summary>Lower-case tag for memory node / journal entries.</summary>
        public static string Tag(Method m)
        {
            return m.ToString().ToLowerInvariant();
        }

        /// <summary>Map kill method to a crime kind string. Gun kills are
        /// worded differently when the victim is a gang member.
        /// </summary>
        public static string ToCrimeKind(Method m, bool isGang)
        {
            switch (m)
            {
                case Method.Headshot:
                    return isGang ? "headshot shooting"   : "headshot homicide";
                case Method.Shot:
                    return isGang ? "shooting"            : "homicide";
                case Method.Stabbed:
                    return "stabbing";
                case Method.Beaten:
                    return "fatal beating";
                case Method.Stomped:
                    return "fatal beating";
                case Method.Bludgeoned:
                    return "blunt assault";
                case Method.Crushed:
                    return "vehicular homicide";
                case Method.Burned:
                    return "arson murder";
                case Method.Exploded:
                    return "bombing";
                case Method.Drowned:
                    return "drowning";
                case Method.FellFromHigh:
                    return "fatal fall";
                default:
                    return isGang ? "shooting" : "homicide";
            }
        }

        /// <summary>Latest detected method for the player's most recent
        /// kill, stashed with its game time so callers can pick it up while
        /// it is fresh.</summary>
        public static Method LastMethod = Method.Unknown;
        public static int    LastMethodSetAtGameTime = 0;

        public static void StashLast(Method m)
        {
            LastMethod = m;
            try { LastMethodSetAtGameTime = Game.GameTime; } catch { }
        }
        /// <summary>Clear the stashed method so a later kill does not
        /// inherit an earlier label.</summary>
        public static void Wipe()
        {
            LastMethod = Method.Unknown;
            LastMethodSetAtGameTime = 0;
        }
        public static Method TakeIfFresh(int maxAgeMs = 5000)
        {
            try
            {
                int now = Game.GameTime;
                // The age is in game milliseconds. With the default 5000, a method stashed at
                // 10000 is returned until 15000. After Wipe the set time is 0, so once game time
                // passes maxAgeMs the result is Unknown.
                if (now - LastMethodSetAtGameTime > maxAgeMs) return Method.Unknown;
                return LastMethod;
            }
            catch { return Method.Unknown; }
        }

        // ---- Internals ---------------------------------------------------

        /// <summary>
        /// Map GTA's weapon hash to a coarse Method enum. Non-weapon causes
        /// (vehicle, drowning, fall, fire, explosion) are compared against
        /// the hash resolved from their name; weapons are matched against
        /// WeaponHash. Any other known weapon counts as a shot; hashes not
        /// in WeaponHash are Unknown.
        /// </summary>
        private static Method ClassifyByWeaponHash(uint weaponHash)
        {
            if (weaponHash == 0) return Method.Unknown;

            // Vehicle / drowning / fall / fire / explosion checks (explicit name lookup).
            if (MatchesWeaponName(weaponHash, "WEAPON_RUN_OVER_BY_CAR") ||
                MatchesWeaponName(weaponHash, "WEAPON_RAMMED_BY_CAR"))   return Method.Crushed;
            if (MatchesWeaponName(weaponHash, "WEAPON_DROWNING") ||
                MatchesWeaponName(weaponHash, "WEAPON_DROWNING_IN_VEHICLE")) return Method.Drowned;
            if (MatchesWeaponName(weaponHash, "WEAPON_FALL"))            return Method.FellFromHigh;
            if (MatchesWeaponName(weaponHash, "WEAPON_FIRE"))            return Method.Burned;
            if (MatchesWeaponName(weaponHash, "WEAPON_EXPLOSION"))       return Method.Exploded;

            // Not a known WeaponHash entry: we don't know what it is.
            var asWeapon = (WeaponHash)weaponHash;
            // Undefined hashes return Unknown instead of falling through to the gun default below.
            if (!Enum.IsDefined(typeof(WeaponHash), asWeapon))
                return Method.Unknown;

            switch ((WeaponHash)weaponHash)
            {
                // Unarmed / fists.
                case WeaponHash.Unarmed:                return Method.Beaten;

                // Blades / cutters.
                case WeaponHash.Dagger:
                case WeaponHash.Knife:
                case WeaponHash.Machete:
                case WeaponHash.SwitchBlade:
                case WeaponHash.Hatchet:                return Method.Stabbed;

                // Blunt melee.
                case WeaponHash.Wrench:
                case WeaponHash.GolfClub:
                case WeaponHash.Hammer:
                case WeaponHash.Nightstick:
                case WeaponHash.Crowbar:
                case WeaponHash.Flashlight:
                case WeaponHash.PoolCue:
                case WeaponHash.Bat:
                case WeaponHash.KnuckleDuster:
                case WeaponHash.Bottle:                 return Method.Bludgeoned;

                // Fire.
                case WeaponHash.FireExtinguisher:
                case WeaponHash.Molotov:
                case WeaponHash.PetrolCan:
                case WeaponHash.Flare:                  return Method.Burned;

                // Explosives and heavy weapons.
                case WeaponHash.StickyBomb:
                // The minigun is grouped with explosives here, so it is reported as Exploded
                // rather than Shot.
                case WeaponHash.Minigun:
                case WeaponHash.HomingLauncher:
                case WeaponHash.Firework:
                case WeaponHash.Grenade:
                case WeaponHash.GrenadeLauncher:
                case WeaponHash.ProximityMine:
                case WeaponHash.RPG:
                case WeaponHash.PipeBomb:               return Method.Exploded;

                default:
                    break;
            }

            // Any other known weapon is a gun.
            return Method.Shot;
        }

        /// <summary>Compare a cause-of-death hash against the hash resolved
        /// by GET_HASH_KEY for a GTA weapon name string (e.g. "WEAPON_FALL").</summary>
        private static bool MatchesWeaponName(uint weaponHash, string weaponName)
        {
            try
            {
                uint resolved = (uint)Function.Call<int>(Hash.GET_HASH_KEY, weaponName);
                return resolved == weaponHash;
            }
            catch { return false; }
        }

        private static bool WasHeadshot(Ped victim)
        {
            if (victim == null) return false;
            try
            {
                // Function.Call with OutputArgument 2nd param to read
                // the "last damaged bone ID" out-by-reference.
                var boneArg = new OutputArgument();
                // A false return means no bone was recorded, which is treated as a body shot.
                if (!Function.Call<bool>(Hash.GET_PED_LAST_DAMAGE_BONE, victim, boneArg))
                    return false;
                int boneId = 0;
                try { boneId = boneArg.GetResult<int>(); } catch { }
                // Head bone IDs.
                return boneId == 31086 || boneId == 12844;
            }
            catch { return false; }
        }
    }
}
