using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    // ============================================================
    //  Police combat behaviour. Uses the combat attribute,
    //  movement, range, ability and accuracy natives so police AI
    //  feels like real police instead of a line of peds attacking
    //  in formation.
    //
    //  Behaviour rules (per-ped tagging):
    //    - Regular cops:   Patrol profile — moderate ability,
    //                      medium range, lower accuracy.
    //    - SWAT peds:      Tactical profile — professional ability,
    //                      far range, high accuracy, HP buff.
    //    - Detective case: Detective profile — professional ability,
    //                      medium range, mid accuracy.
    //  No-spam: each ped is tagged once per profile. Re-tag only
    //  when its profile changes.
    //
    //  Tick cadence is 4s. Each apply is O(1).
    // ============================================================
    internal static class OtbCopTactics
    {
        public static bool Enabled = true;

        // Tag cache: handle → (profile, tagged-at tick). Compared
        // each tick; re-tag only if the profile changed. Stale
        // entries (despawned / dead peds) are pruned periodically.
        private static readonly Dictionary<int, Tuple<Profile, int>> _tagged
            = new Dictionary<int, Tuple<Profile, int>>();

        private enum Profile { Patrol, Tactical, Detective }

        // 4s tick — re-tagging every 4s is fine. The per-ped cost
        // of these natives is O(1) and a dict lookup, so cost is
        // bounded.
        private const int    TICK_INTERVAL_MS = 4000;
        // How often stale tags are pruned.
        private const int    TAG_TTL_MS       = 30000;
        // Scan radius for nearby cops.
        private const float  SCAN_RADIUS_M    = 55f;

        // Stagger phase so we don't overlap with other tick
        // timers.
        private const int    PHASE_OFFSET_MS  = 1200;
        /// <summary>
        /// This start value and the 0 that Wipe sets both mean no pass yet, so the next tick runs
        /// a pass at once.
        /// </summary>
        private static int _lastTickAtMs = -PHASE_OFFSET_MS;
        private static int _lastPruneAtMs = 0;

        // Hard cap on tag passes per tick, leaving the rest for
        // the next tick. This prevents the per-frame cost growing
        // unbounded under cop floods.
        private const int MAX_PER_TICK = 3;

        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // Subtraction of TickCount values stays correct across its wrap to negative, because
            // the difference is taken in unchecked int arithmetic.
            if (_lastTickAtMs != -PHASE_OFFSET_MS && _lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            // The timestamp is stamped before any early return, so a pass with no player or no
            // cops still waits the full 4s.
            _lastTickAtMs = now;
            try
            {
                Ped p = null;
                try { p = Game.Player?.Character; } catch { }
                if (p == null || !p.Exists()) return;
                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { }
                // Nothing to do when no wanted level and nothing tagged.
                if (wanted == 0 && _tagged.Count == 0)
                {
                    if (_lastPruneAtMs == 0 || now - _lastPruneAtMs > TAG_TTL_MS) { _lastPruneAtMs = now; PruneStaleTags(); }
                    return;
                }
                // Pruning runs at most once per 30s whether or not a wanted level is active, so
                // tags of dead or despawned cops never outlive that window by more than one tick.
                if (_lastPruneAtMs == 0 || now - _lastPruneAtMs > TAG_TTL_MS) { _lastPruneAtMs = now; PruneStaleTags(); }

                Ped[] all = OtbNearbyCache.GetCached(SCAN_RADIUS_M);
                if (all == null) return;
                int applied = 0;
                foreach (Ped c in all)
                {
                    if (c == null) continue;
                    if (!c.Exists()) continue;
                    if (c.IsDead) continue;
                    if (c == p) continue;
                    int pType = 0;
                    // If the native throws, pType stays 0 and the ped is treated as neither cop
                    // nor SWAT and skipped.
                    try { pType = Function.Call<int>(Hash.GET_PED_TYPE, c); } catch { }
                    bool isCop = pType == 6;   // PED_TYPE_COP
                    bool isSwat = pType == 27; // PED_TYPE_SWAT
                    if (!isCop && !isSwat) continue;
                    int hCop = c.Handle;
                    if (hCop == 0) continue;
                    // Only tag peds in combat. Out-of-combat cops should
                    // stroll normally — no point gating their AI.
                    bool inCombat = false;
                    try { inCombat = c.IsInCombat; } catch { }
                    if (!inCombat) continue;

                    // Peds of any other type never reach here, so only type 6 and 27 are ever
                    // tagged.
                    Profile prof = isSwat ? Profile.Tactical : Profile.Patrol;
                    // Detective override: when this ped belongs to an
                    // active Detective case, force the Detective profile.
                    try
                    {
                        // This check runs after the SWAT/cop split, so a Detective case overrides
                        // both SWAT and regular cops.
                        if (OtbDetectiveCases.DetectivePedHandleToCaseId.ContainsKey(hCop)) prof = Profile.Detective;
                    }
                    catch { }
                    Tuple<Profile, int> existing;
                    // Skip only when the same profile is already recorded; a changed profile (e.g.
                    // a cop later joining a Detective case) falls through and is re-applied.
                    if (_tagged.TryGetValue(hCop, out existing) && existing.Item1 == prof) continue;
                    ApplyProfile(c, prof);
                    // Stores the tick time alongside the profile; only the profile is compared on
                    // later ticks.
                    _tagged[hCop] = Tuple.Create(prof, now);
                    applied++;
                    // Only peds that actually got a profile count toward the cap; already-tagged
                    // peds are skipped for free, so untagged cops later in the array are reached
                    // on following ticks.
                    if (applied >= MAX_PER_TICK) break;
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("CopTactics.tick.ex", ex.Message); } catch { } }
        }

        // Per-profile native stack. Each call is wrapped separately
        // so one failing native doesn't kill the entire tag set.
        private static void ApplyProfile(Ped p, Profile prof)
        {
            try
            {
                int h = p.Handle;
                // Common baseline — set on every cop regardless of
                // profile.
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 0, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 1, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 3, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 5, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 31, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 54, true); } catch { }
                // The baseline runs before the switch, so a profile that sets one of these
                // attributes again overrides the baseline value.
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 58, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 46, false); } catch { }

                switch (prof)
                {
                    case Profile.Patrol:
                        // Default profile: average ability, medium range,
                        // lower accuracy.
                        try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, h, 2); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_RANGE, h, 1); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, h, 1); } catch { }
                        try { Function.Call(Hash.SET_PED_ACCURACY, h, 40); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 56, false); } catch { }
                        try { OtbCrashTrail.Log("CopTactics.patrol", "h=" + h); } catch { }
                        break;
                    case Profile.Tactical:
                        // SWAT profile: professional ability, far range,
                        // high accuracy.
                        try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, h, 2); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_RANGE, h, 2); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, h, 2); } catch { }
                        try { Function.Call(Hash.SET_PED_ACCURACY, h, 75); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 56, true); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 17, false); } catch { }
                        // Tactical peds get a HP buff so they don't go down too fast.
                        try { p.MaxHealth = 280; p.Health = 280; } catch { }
                        try { OtbCrashTrail.Log("CopTactics.tactical", "h=" + h); } catch { }
                        break;
                    case Profile.Detective:
                        // Detective profile: professional ability, medium
                        // range, mid accuracy.
                        try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, h, 2); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_RANGE, h, 1); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, h, 2); } catch { }
                        try { Function.Call(Hash.SET_PED_ACCURACY, h, 60); } catch { }
                        // Detective overrides baseline attribute 31, set true above, back to
                        // false.
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 31, false); } catch { }
                        try { OtbCrashTrail.Log("CopTactics.detective", "h=" + h); } catch { }
                        break;
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("CopTactics.apply.ex", ex.Message); } catch { } }
        }

        private static void PruneStaleTags()
        {
            try
            {
                // Keys are collected first and removed afterwards because a Dictionary cannot be
                // modified while being enumerated.
                List<int> drop = new List<int>();
                foreach (var kv in _tagged)
                {
                    int h = kv.Key;
                    // Defaults mark the handle for removal if either native throws, so a ped whose
                    // state cannot be read is dropped rather than kept.
                    bool exists = false, dead = true;
                    try
                    {
                        exists = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h);
                        // IS_ENTITY_DEAD is only asked when the entity exists.
                        if (exists) dead = Function.Call<bool>(Hash.IS_ENTITY_DEAD, h);
                    }
                    catch { }
                    if (!exists || dead) drop.Add(h);
                }
                foreach (int h in drop) _tagged.Remove(h);
            }
            catch { }
        }

        public static void Wipe()
        {
            try
            {
                _tagged.Clear();
                // Wipe resets the tick clock to 0, so the next tick runs a pass at once.
                _lastTickAtMs = 0;
                _lastPruneAtMs = 0;
            }
            catch { }
        }
    }
}
