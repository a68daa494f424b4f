using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using GTA.Math;
using System.Windows.Forms;

namespace RaldaLia
{
    /// <summary>
    /// OTB_FactionRel — bridge between the grudge numbers and the game's
    /// native relationship-group system: assigns peds to gang groups, wires
    /// hatred, peace and friendship between groups and the player.
    /// </summary>
    internal static class OtbFactionRel
    {
        /// <summary>
        /// Relationship group hashes of the game's ambient gangs.
        /// </summary>
        public const uint AMBIENT_GANG_BALLAS = 2827152215u;
        public const uint AMBIENT_GANG_FAMILY = 1166638144u;
        public const uint AMBIENT_GANG_LOST = 2429016672u;
        public const uint AMBIENT_GANG_MEXICAN = 3493765178u;
        public const uint AMBIENT_GANG_SALVA = 2124571506u;
        public const uint AMBIENT_GANG_HILLBILLY = 1452956533u;
        public const uint AMBIENT_GANG_WEICHENG = 109643760u;
        public const uint AMBIENT_GANG_MARABUNTE = 299748687u;

        /// <summary>
        /// Relationship levels passed to SET_RELATIONSHIP_BETWEEN_GROUPS; the calls below use the
        /// same numbers as literals.
        /// </summary>
        private const int REL_HATE = 5;
        private const int REL_NEUTRAL = 3;
        private const int REL_LIKE = 1;

        public static uint HashFor(string gangName)
        {
            if (string.IsNullOrEmpty(gangName)) return 0u;
            // Lower-casing makes the match case-insensitive. Several names share a hash, and
            // unknown names give 0.
            switch (gangName.ToLowerInvariant())
            {
                case "ballas": return AMBIENT_GANG_BALLAS;
                case "families": return AMBIENT_GANG_FAMILY;
                case "the lost mc":
                case "lost": return AMBIENT_GANG_LOST;
                case "vagos": return AMBIENT_GANG_MEXICAN;
                case "marabunta": case "marabunta grande": return AMBIENT_GANG_SALVA;
                case "aztecas": return AMBIENT_GANG_MEXICAN;
                case "triads": return AMBIENT_GANG_WEICHENG;
            }
            return 0u;
        }

        /// <summary>
        /// Put the given pedestrian into the ambient relationship group of the
        /// named gang. Returns false for an unknown gang or a missing ped.
        /// </summary>
        public static bool ApplyToPed(Ped ped, string gangName)
        {
            try
            {
                if (ped == null || !ped.Exists()) return false;
                uint hash = HashFor(gangName);
                if (hash == 0u) return false;
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH,
                    ped, hash);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Dedicated "OTB_OPPS" relationship group, wired to hate COP and PLAYER
        /// both ways. 0 until allocated.
        /// </summary>
        private static int _otbOppsGroup = 0;
        private static bool _oppsWired = false;

        private static void EnsureOppsGroup()
        {
            // The flag is set only after every call succeeds, so a failed setup is attempted again
            // on the next call.
            if (_oppsWired) return;
            try
            {
                OutputArgument grpOut = new OutputArgument();
                // The native writes the new group's hash into the output argument.
                Function.Call(Hash.ADD_RELATIONSHIP_GROUP, "OTB_OPPS", grpOut);
                _otbOppsGroup = grpOut.GetResult<int>();
                uint copGroup = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "COP");
                uint playerGroup = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "PLAYER");
                uint opps = (uint)_otbOppsGroup;
                // Hatred is set in both directions because each direction is a separate
                // relationship.
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, opps, copGroup);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, copGroup, opps);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, opps, playerGroup);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, playerGroup, opps);
                _oppsWired = true;
                try { OtbCrashTrail.Log("FactionRel.oppsGroup.wired", "grp=" + _otbOppsGroup); } catch { }
            }
            catch { }
        }

        public static bool MakeCopHuntedAttacker(Ped ped)
        {
            try
            {
                if (ped == null || !ped.Exists()) return false;
                EnsureOppsGroup();
                // Zero means the group was never allocated; the ped is left in its current group.
                if (_otbOppsGroup == 0) return false;
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped, (uint)_otbOppsGroup);
                return true;
            }
            catch { return false; }
        }

        // Gang groups this lib has wired (lower-cased gang -> group hash). Lets us
        // neutralize gang-vs-gang hatred without dismantling the shared cop->gang wiring.
        private static readonly Dictionary<string, int> _gangGroups =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Return the 'OTB_OPPS' group and the ambient gang groups to
        /// neutral against PLAYER (both ways), then clear the wired gang wars.</summary>
        public static void ResetHostilityToNeutral()
        {
            try
            {
                uint playerGroup = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "PLAYER");
                // Only touched if the shared group was actually created.
                if (_oppsWired && _otbOppsGroup != 0)
                {
                    // Neutralize player<->opps both ways.
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, (uint)_otbOppsGroup, playerGroup); } catch { }
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, playerGroup, (uint)_otbOppsGroup); } catch { }
                }
                // All eight ambient hashes are included, even those HashFor never returns.
                uint[] groups = {
                    AMBIENT_GANG_BALLAS, AMBIENT_GANG_FAMILY, AMBIENT_GANG_LOST,
                    AMBIENT_GANG_MEXICAN, AMBIENT_GANG_SALVA, AMBIENT_GANG_HILLBILLY,
                    AMBIENT_GANG_WEICHENG, AMBIENT_GANG_MARABUNTE
                };
                foreach (uint g in groups)
                {
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, g, playerGroup); } catch { }
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, playerGroup, g); } catch { }
                }
                // Neutralize any gang-vs-gang wars this lib wired.
                try { ClearGangWars(); } catch { }
                try { OtbCrashTrail.Log("FactionRel.peaceReset", "gang groups back to neutral"); } catch { }
            }
            catch { }
        }

        /// <summary>Declare peace with one gang: force its ambient group neutral
        /// against PLAYER, both ways. Best-effort; a no-op for an unknown gang.</summary>
        public static void MakePeaceWithGang(string gang)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gang)) return;
                uint grp = HashFor(gang);          // ambient gang group hash (0 if unknown)
                if (grp == 0u) return;
                uint playerGroup = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "PLAYER");
                try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, grp, playerGroup); } catch { }
                try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, playerGroup, grp); } catch { }
                try { OtbCrashTrail.Log("FactionRel.peaceGang", gang); } catch { }
            }
            catch { }
        }

        /// <summary>Return the dedicated group of a gang, allocating it on first
        /// use and wiring it to hate COP and PLAYER both ways. Returns 0 if the
        /// group could not be created.</summary>
        private static int EnsureGangGroup(string gang)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gang)) return 0;
                string key = gang.ToLowerInvariant();
                int grp;
                // Cached groups are reused, so each gang gets only one dedicated group. The name
                // key is lower-cased.
                if (_gangGroups.TryGetValue(key, out grp) && grp != 0) return grp;
                OutputArgument newGrp = new OutputArgument();
                // One group per gang, named from the lower-cased gang.
                Function.Call(Hash.ADD_RELATIONSHIP_GROUP, ("OTB_OPPS_" + key), newGrp);
                int created = newGrp.GetResult<int>();
                // A zero result is not cached, so the next call tries to create the group again.
                if (created == 0) return 0;
                uint copG = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "COP");
                uint playerG = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "PLAYER");
                uint cg = (uint)created;
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, cg, copG);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, copG, cg);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, cg, playerG);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, playerG, cg);
                // Cached only after the cop and player wiring succeeds. If a call throws first,
                // the created group is not remembered.
                _gangGroups[key] = created;
                try { OtbCrashTrail.Log("FactionRel.gangGroup.wired", gang + " grp=" + created); } catch { }
                return created;
            }
            catch { return 0; }
        }

        /// <summary>Faction-aware sibling of MakeCopHuntedAttacker: puts the ped in
        /// that gang's OWN group (wired to hate COP and PLAYER in
        /// <see cref="EnsureGangGroup"/>), falling back to the shared 'OTB_OPPS'
        /// group when the gang group is unavailable.</summary>
        public static bool MakeCopHuntedAttacker(Ped ped, string gang)
        {
            try
            {
                if (ped == null || !ped.Exists()) return false;
                int grp = EnsureGangGroup(gang);
                // Falls back to the shared group, so the ped still ends up hostile to cops and the
                // player.
                if (grp == 0) return MakeCopHuntedAttacker(ped);
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped, (uint)grp);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Make gang A and gang B genuine rivals: HATE both ways. Members
        /// of A then shoot B's on sight via their own group hostility (no cop, no
        /// player needed). Best-effort, inert when a gang is unknown/has no group.</summary>
        public static void SetGangsAtWar(string a, string b)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return;
                // A gang is never set at war with itself.
                if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return;
                int ga = EnsureGangGroup(a);
                int gb = EnsureGangGroup(b);
                // Both groups must exist; otherwise no relationship is changed.
                if (ga == 0 || gb == 0) return;
                uint ua = (uint)ga;
                uint ub2 = (uint)gb;
                // Both directions are needed so that each side attacks the other.
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, ua, ub2);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, ub2, ua);
                try { OtbCrashTrail.Log("FactionRel.gangsAtWar", a + " vs " + b); } catch { }
            }
            catch { }
        }

        /// <summary>Flip a gang's OWN group and its ambient group to LIKE
        /// (friendly) against PLAYER, both ways, so its members stop hunting
        /// the player. Used by the "Ally with the set" pick.</summary>
        public static void MakeGangFriendlyToPlayer(string gang)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gang)) return;
                uint playerGroup = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "PLAYER");
                // Creates the gang's own group if it is missing, so the LIKE applies before any
                // ped joins it.
                int grp = EnsureGangGroup(gang);
                if (grp != 0)
                {
                    uint g = (uint)grp;
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, g, playerGroup); } catch { }   // g LIKE PLAYER
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, playerGroup, g); } catch { }   // PLAYER LIKE g
                }
                // Also flip the ambient gang group hash (the one ApplyToPed
                // stamps onto peds), so whichever path stamped a ped's group,
                // the LIKE lands on them.
                uint leagueHash = HashFor(gang);
                if (leagueHash != 0u)
                {
                    // The ambient hash is shared by names that map to it, such as vagos and
                    // aztecas, so those sets become friendly together.
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, leagueHash, playerGroup); } catch { }
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, playerGroup, leagueHash); } catch { }
                }
                try { OtbCrashTrail.Log("FactionRel.gangFriendly", gang); } catch { }
            }
            catch { }
        }

        /// <summary>Neutralize gang-vs-gang hatred: set every wired gang group
        /// neutral against every other wired gang group and against PLAYER,
        /// both ways. Inert (empty dict) and best-effort if unwired.</summary>
        public static void ClearGangWars()
        {
            try
            {
                // With no gang group ever created, nothing is changed and nothing is logged.
                if (_gangGroups.Count == 0) return;
                uint playerGroup = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "PLAYER");
                // Copied to a list so the groups can be walked by index pairs.
                List<int> groups = new List<int>(_gangGroups.Values);
                for (int i = 0; i < groups.Count; i++)
                {
                    uint a = (uint)groups[i];
                    for (int j = 0; j < groups.Count; j++)
                    {
                        // Every ordered pair is visited, so each relationship is reset in both
                        // directions: n groups give n × (n − 1) calls.
                        if (i == j) continue;
                        uint b = (uint)groups[j];
                        try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, a, b); } catch { }
                    }
                    // This also returns the groups to neutral against the player, undoing the LIKE
                    // set by MakeGangFriendlyToPlayer on these groups.
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, a, playerGroup); } catch { }
                    try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 3, playerGroup, a); } catch { }
                }
                try { OtbCrashTrail.Log("FactionRel.clearGangWars", "groups=" + groups.Count); } catch { }
            }
            catch { }
        }
    }
}
