using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using GTA.Math;
using System.Windows.Forms;

namespace RaldaLia
{
    /// <summary>
    /// OTB_FactionHeat — turns gang grudges into heat tiers:
    ///   1. A negative grudge's magnitude gives the tier (0-5).
    ///   2. The two hottest beefed gangs can be picked as a TWO_GANG_WAR pair.
    ///   3. AllyWith() plants a +200 grudge with a set, makes its groups
    ///      friendly to the player and sets it at war with its hottest rival.
    ///   4. The hottest beef (tier 2+) is surfaced as a threat in the
    ///      situation tracker.
    /// </summary>
    internal static class OtbFactionHeat
    {
        /// <summary>
        /// Eight minutes in milliseconds (8 × 60 × 1000 = 480000).
        /// </summary>
        public const int CO_SPAWN_COOLDOWN_MS = 8 * 60 * 1000;

        /// <summary>Grudge magnitude at which tier 2 starts.</summary>
        public const int TIER2_FIRST_HUNT = 30;


        /// <summary>
        /// Initial values only; LoadFromIni overwrites both and defaults each to false when the key
        /// is absent.
        /// </summary>
        public static bool Enabled = true;
        public static bool TwoGangWarEnabled = true;

        /// <summary>Tick throttle: the work runs at most every two seconds.</summary>
        private const int TICK_THROTTLE_MS = 2000;
        /// <summary>
        /// Compared against Environment.TickCount; Reset sets it back to 0 so the next tick runs
        /// its work.
        /// </summary>
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// int.MinValue means nothing has been reported yet, so the next hottest beef is always
        /// surfaced.
        /// </summary>
        private static int _lastHudGrudge = int.MinValue;
        private static readonly Random _rng = new Random();

        /// <summary>The gang you currently have flooded with respect (+200 grudge),
        /// or null. One set at a time.</summary>
        private static string _alliedGang = null;
        public static string AlliedGang { get { return _alliedGang; } }

        /// <summary>How hot a set is against you, 0-5. Only a negative grudge
        /// counts; its magnitude sets the tier: 0 = chill, 5 = open war.</summary>
        public static int TierFor(string gang)
        {
            try
            {
                // A failing grudge lookup counts as 0, which gives tier 0.
                int grudge = 0;
                try { grudge = OtbFactionGrudges.GetGrudge(gang); } catch { }
                // Zero or positive grudge (neutral or friendly) is never heat.
                if (grudge >= 0) return 0;
                // Example: grudge -50 gives heat 50, which reaches 45 but not 60, so tier 3.
                int heat = -grudge;
                if (heat >= 80) return 5;
                if (heat >= 60) return 4;
                if (heat >= 45) return 3;
                if (heat >= TIER2_FIRST_HUNT) return 2;
                if (heat >= 15) return 1;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>How many to send for a given tier: 2 base, 3 at tier 3+,
        /// 3 or 4 at tier 5.</summary>
        public static int CrewSizeForTier(int tier)
        {
            try
            {
                // Next(2) yields 0 or 1, so the crew is 3 or 4.
                if (tier >= 5) return 3 + _rng.Next(2); // 3 or 4
                if (tier >= 3) return 3;
                return 2;
            }
            catch { return 2; }
        }

        /// <summary>Bonus by relation tier: 6 at tier 3, 12 at tier 4, 18 at tier 5.</summary>
        public static int FindBonusForTier(int tier)
        {
            try
            {
                if (tier >= 5) return 18;
                if (tier >= 4) return 12;
                if (tier >= 3) return 6;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>Resolve a TWO_GANG_WAR pair: the two hottest gangs with an
        /// active beef, the allied gang left out.</summary>
        public static bool ShouldCoSpawn(out string a, out string b)
        {
            a = null;
            b = null;
            try
            {
                if (!Enabled || !TwoGangWarEnabled) return false;
                List<string> beefed = null;
                // Only gangs past the tier-2 threshold are candidates, so both picked gangs are at
                // least tier 2.
                try { beefed = OtbFactionGrudges.GetActiveBeefedGangs(TIER2_FIRST_HUNT); } catch { }
                // A war needs two distinct sets; fewer than two means no pair.
                if (beefed == null || beefed.Count < 2) return false;

                // Two hottest by tier then magnitude; the ally stays out of this,
                // that pair is settled on purpose.
                string best = null;
                string next = null;
                int bestKey = int.MinValue;
                int nextKey = int.MinValue;
                foreach (string g in beefed)
                {
                    if (string.IsNullOrWhiteSpace(g)) continue;
                    // Case-insensitive, because _alliedGang is stored lower-cased while the list
                    // may use other casing.
                    if (_alliedGang != null && string.Equals(g, _alliedGang, StringComparison.OrdinalIgnoreCase)) continue;
                    // Tier is weighted by 1000 so it outranks magnitude. Example: tier 3 with
                    // grudge -50 gives key 3050, above tier 2 with grudge -44 at 2044.
                    int key = TierFor(g) * 1000 + Math.Abs(SafeGrudge(g));
                    if (key > bestKey)
                    {
                        // The previous best drops to second place before the new best replaces it,
                        // so the runner-up is kept.
                        next = best; nextKey = bestKey;
                        best = g; bestKey = key;
                    }
                    else if (key > nextKey)
                    {
                        next = g; nextKey = key;
                    }
                }
                // Both slots must be filled; blank or allied entries can leave fewer than two.
                if (best == null || next == null) return false;
                a = best;
                b = next;
                return true;
            }
            catch { return false; }
        }

        private static int SafeGrudge(string gang)
        {
            try { return OtbFactionGrudges.GetGrudge(gang); } catch { return 0; }
        }

        /// <summary>The actively beefed gang with the largest grudge magnitude,
        /// except the supplied gang. Returns null when there is none.</summary>
        public static string HottestRival(string excludeGang)
        {
            try
            {
                List<string> beefed = null;
                try { beefed = OtbFactionGrudges.GetActiveBeefedGangs(TIER2_FIRST_HUNT); } catch { }
                if (beefed == null) return null;
                string best = null;
                // Starts at -1 so even a zero-magnitude gang can still be picked.
                int bestKey = -1;
                foreach (string g in beefed)
                {
                    if (string.IsNullOrWhiteSpace(g)) continue;
                    // A null excludeGang excludes nothing.
                    if (excludeGang != null && string.Equals(g, excludeGang, StringComparison.OrdinalIgnoreCase)) continue;
                    int key = Math.Abs(SafeGrudge(g));
                    if (key > bestKey) { best = g; bestKey = key; }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>Tier gate for "Ally with the set": only once the set is at
        /// tier 2 or higher, and only if another beefed set exists to side
        /// against.</summary>
        public static bool CanAllyWith(string gang)
        {
            try
            {
                if (!Enabled) return false;
                if (string.IsNullOrWhiteSpace(gang)) return false;
                // Tier 2 requires a grudge of at least -30.
                if (TierFor(gang) < 2) return false;
                // An ally needs someone to side against; with no other beefed set, the pick is
                // refused.
                return HottestRival(gang) != null;
            }
            catch { return false; }
        }

        /// <summary>Pick a side: flood (+200) your ally, make its groups friendly
        /// to the player and set it at war with its hottest rival.</summary>
        public static void AllyWith(string gang)
        {
            try
            {
                if (!Enabled || string.IsNullOrWhiteSpace(gang)) return;
                // A new ally clears the gang wars wired for the previous one.
                if (_alliedGang != null && !string.Equals(_alliedGang, gang, StringComparison.OrdinalIgnoreCase))
                {
                    try { OtbFactionRel.ClearGangWars(); } catch { }
                }
                // Stored lower-cased; every comparison against it ignores case.
                _alliedGang = gang.ToLowerInvariant();
                // The unmodified name is passed on, so the grudge store sees the caller's casing.
                try { OtbFactionGrudges.AdjustGrudge(gang, 200); } catch { }
                // The set's groups turn friendly to the player.
                try { OtbFactionRel.MakeGangFriendlyToPlayer(gang); } catch { }

                // The ally itself is excluded by name, so its own +200 grudge cannot make it its
                // own rival.
                string enemy = HottestRival(gang);
                if (!string.IsNullOrWhiteSpace(enemy))
                {
                    // The official rivalry: the two gangs fire on each other even
                    // with no player in the scene.
                    try { OtbFactionRel.SetGangsAtWar(gang, enemy); } catch { }
                }

                try
                {
                    OtbToast.Show(OtbToast.Severity.Social,
                        "You picked a side",
                        gang + " is rolling with you now" + (string.IsNullOrWhiteSpace(enemy) ? "." : " against " + enemy + "."),
                        "social", 5200);
                }
                catch { }
                try { OtbCrashTrail.Log("FactionHeat.ally", gang + (string.IsNullOrWhiteSpace(enemy) ? "" : " vs " + enemy)); } catch { }
            }
            catch (Exception go) { try { OtbCrashTrail.Log("FactionHeat.ally.ex", go.Message); } catch { } }
        }

        /// <summary>Find the nearest gang member within 40 m whose set can be
        /// allied and ally with that set. Returns the gang, or null.</summary>
        public static string AllyWithNearestGang()
        {
            try
            {
                if (!Enabled) return null;
                Ped p = null;
                // No player character means nothing to measure from; the pick is abandoned.
                try { p = LSL.player?.Character; } catch { }
                if (p == null || !p.Exists()) return null;
                Vector3 ppos = p.Position;

                Ped[] pool = null;
                try { pool = OtbNearbyCache.GetCached(40f); } catch { }
                if (pool == null) return null;

                string bestGang = null;
                float bestDist = float.MaxValue;
                foreach (Ped ped in pool)
                {
                    if (ped == null) continue;
                    bool ok = false;
                    try { ok = ped.Exists() && !ped.IsDead; } catch { }
                    if (!ok) continue;
                    // Skips the player's own ped if the cache includes it.
                    try { if (ped.Equals(p)) continue; } catch { }
                    string gang = null;
                    try { gang = ResolveGangOfPed(ped); } catch { }
                    if (string.IsNullOrWhiteSpace(gang)) continue;
                    // Peds whose set fails the tier or rival gate are ignored even when they are
                    // closer.
                    if (!CanAllyWith(gang)) continue;
                    float d;
                    // A ped whose position can't be read is skipped rather than aborting the scan.
                    try { d = ped.Position.DistanceTo(ppos); } catch { continue; }
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestGang = gang;
                    }
                }
                if (bestGang == null) return null;
                // The set is allied only after the full scan, so only the nearest qualifying set
                // is picked.
                AllyWith(bestGang);
                return bestGang;
            }
            catch { return null; }
        }

        /// <summary>Reverse-map a ped's relationship group hash to a canonical
        /// gang name via the OtbFactionRel ambient gang hashes. Returns null if
        /// no gang group matches this ped.</summary>
        private static string ResolveGangOfPed(Ped ped)
        {
            try
            {
                uint g = 0;
                // The native returns a signed int; the cast to uint lets it be compared with the
                // uint constants.
                try { g = (uint)Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped); } catch { }
                if (g == 0) return null;
                // Inverse of OtbFactionRel.HashFor.
                if (g == OtbFactionRel.AMBIENT_GANG_BALLAS) return "Ballas";
                if (g == OtbFactionRel.AMBIENT_GANG_FAMILY) return "Families";
                if (g == OtbFactionRel.AMBIENT_GANG_LOST) return "The Lost MC";
                // Both "vagos" and "aztecas" map to this same hash in HashFor, so a ped in this
                // group always resolves to "Vagos".
                if (g == OtbFactionRel.AMBIENT_GANG_MEXICAN) return "Vagos";
                if (g == OtbFactionRel.AMBIENT_GANG_SALVA) return "Marabunta";
                if (g == OtbFactionRel.AMBIENT_GANG_WEICHENG) return "Triads";
                // Groups with no entry above, including the mod's own per-gang groups, yield null.
                return null;
            }
            catch { return null; }
        }

        /// <summary>Throttled tick: registers the hottest beef (tier 2+) as a
        /// threat in the situation tracker whenever its grudge magnitude has
        /// moved by 5 or more since the last report.</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            // Exits before the throttle stamp, so skipped frames don't reset the two-second
            // window.
            if (OtbSafeMode.ShouldSkip("factionheat")) return;
            try
            {
                if (OtbPoliceProtocol.IsSurrenderTransitionActive) return;
                if (OtbCriminalRecord.IsSentenceTransitionActive) return;
            }
            catch { }

            int now = Environment.TickCount;
            // Integer subtraction of TickCount values stays correct across its wrap-around under
            // default unchecked arithmetic.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_THROTTLE_MS) return;
            _lastTickAtMs = now;

            try
            {
                // Null excludes nothing, so an allied gang can still be reported here.
                string rival = HottestRival(null);
                if (string.IsNullOrWhiteSpace(rival))
                {
                    // No active beef: forget the last reported grudge.
                    _lastHudGrudge = int.MinValue;
                    // Clearing it means the next beef that appears is reported at once.
                    return;
                }
                int tier = TierFor(rival);
                // Because the candidates already pass the tier-2 threshold, this mainly guards
                // against a failed grudge read.
                if (tier < 2) return; // tier 1 is not surfaced
                int mag = Math.Abs(SafeGrudge(rival));
                // Changes of less than 5 are not reported. Example: last report 40, now 43 — no
                // update; 45 — update.
                if (_lastHudGrudge != int.MinValue && Math.Abs(mag - _lastHudGrudge) < 5) return;
                _lastHudGrudge = mag;

                string rivalName = rival;
                try
                {
                    // Uses the clique's label for the rival when it has one, otherwise the raw
                    // gang name.
                    string lbl = OtbPlayerClique.RivalLabelForFaction(rival);
                    if (!string.IsNullOrWhiteSpace(lbl)) rivalName = lbl;
                }
                catch { }

                string tierStars = TierStars(tier);
                string line = rivalName + " heat " + tierStars + (tier >= 4 ? " - they're shooting on sight." : " - they're hunting you.");
                try { OtbSituationTracker.Register("heat_" + rival, OtbSituationTracker.Kind.Threat, "Faction heat " + tierStars, line, "Lay low or ally a rival to flip it", 6, 120000); } catch { }
            }
            catch (Exception go)
            {
                try { OtbCrashTrail.Log("FactionHeat.tick.ex", go.Message); } catch { }
            }
        }

        /// <summary>Tier → '*' banner text for the situation tracker line,
        /// capped at 5; tier 0 produces an empty string.</summary>
        private static string TierStars(int tier)
        {
            try
            {
                if (tier <= 0) return "";
                // Clamped to 1..5, so a tier above 5 still shows five stars.
                int n = Math.Min(5, Math.Max(1, tier));
                return new string('*', n);
            }
            catch { return ""; }
        }

        /// <summary>Settings: [FACTION_HEAT] ENABLED / TWO_GANG_WAR map onto fields.</summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            // A missing key reads as false, so the feature is off unless the settings turn it on.
            try { Enabled = ini.GetValue<bool>("FACTION_HEAT", "ENABLED", false); } catch { }
            try { TwoGangWarEnabled = ini.GetValue<bool>("FACTION_HEAT", "TWO_GANG_WAR", false); } catch { }
        }
        /// <summary>Clear the wired gang wars, the allied gang and the tick state.</summary>
        public static void Reset()
        {
            // Clears wars and player relations on the gang groups this code created; the ambient
            // groups made friendly by AllyWith are not touched here.
            try { OtbFactionRel.ClearGangWars(); } catch { }
            _alliedGang = null;
            _lastTickAtMs = 0;
            _lastHudGrudge = int.MinValue;
            try { OtbCrashTrail.Log("FactionHeat.reset", "ally cleared, gang wars neutralized"); } catch { }
        }
    }
}
