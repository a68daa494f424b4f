using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia {
    /// <summary>
    /// Morale / nerve-break tracking for civilians and gang members.
    ///
    /// Once a civilian or gang NPC is "in your vicinity" and can see you,
    /// they get a hidden nerve value that decreases over time (crew dead
    /// nearby, low on HP, no allies around). When nerve drops to zero,
    /// the ped breaks:
    ///  - 60% surrender (disarmed, hands up, + persistent blip)
    ///  - 40% flee from the player
    /// Police peds are excluded (they have their own discipline gate).
    /// </summary>
    internal static class OtbMorale {
        public static bool Enabled = true;

        private const int TICK_MS = 600;
        private static int _lastTickMs = 0;

        /// <summary>Per-handle nerve. Breaks at or below 0.</summary>
        private static readonly Dictionary<int, float> _nerve = new Dictionary<int, float>();
        private static readonly HashSet<int> _broken = new HashSet<int>();
        private static readonly Random _rng = new Random();

        public static void OnTick() {
            try {
                if (!Enabled) return;
                // Skip during surrender/sentence transition windows.
                // Without this, an NPC breaking nerve from a brief shove
                // right after the player goes to ground can flee into the
                // crosshair mid-handcuff animation. Mission-critical.
                try {
                    // These gates come before the 600 ms throttle, so a transition window also
                    // holds back the throttle stamp. Nerve resumes on the first tick after the
                    // window closes.
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive) return;
                    if (OtbCriminalRecord.IsSentenceTransitionActive) return;
                } catch { }
                int now = Environment.TickCount;
                if (_lastTickMs != 0 && now - _lastTickMs < TICK_MS) return;
                _lastTickMs = now;
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return;
                Ped[] peds = OtbNearbyCache.GetCached(45f);
                if (peds == null) return;
                int deadNearby = 0;
                foreach (Ped p in peds) {
                    try {
                        if (p != null && p.Exists() && p.IsDead) deadNearby++;
                    } catch { }
                }
                foreach (Ped ped in peds) {
                    if (ped == null || ped == player) continue;
                    try {
                        if (!ped.Exists() || ped.IsDead) continue;
                        int handle = ped.Handle;
                        if (_broken.Contains(handle)) continue;
                        if (LsFunctions.IsPolice(ped)) continue;
                        bool aware = false;
                        // Peds that cannot see the player get no entry and no drain, so their
                        // nerve clock only starts once they have line of sight.
                        try { aware = Function.Call<bool>(Hash.CAN_PED_SEE_PED, ped, player); } catch { }
                        if (!aware) continue;
                        // Outlier variance so that not every NPC feels the
                        // same: initial nerve is drawn from a range, and
                        // roughly a third of the peds are jittery and break
                        // at lower threat.
                        float n;
                        if (!_nerve.TryGetValue(handle, out n)) {
                            // Class-aware baseline. Known gang members are
                            // the dudes the player is dueling in the hood —
                            // they hold composure longer than a random
                            // bystander. Everyone else falls into the 45-80
                            // range.
                            bool isGangMember = false;
                            try {
                                PremiumNightlife.GangProfile prof = PremiumNightlife.GetGangProfile(ped);
                                isGangMember = prof != null && !string.IsNullOrEmpty(prof.Name);
                            } catch { }
                            // Next(0, 35) yields 0..34, so gang members start at 75..109 and
                            // everyone else at 45..79. At the 3-per-tick floor, a bystander at 45
                            // breaks after 15 ticks, about 9 seconds.
                            n = isGangMember ? (75f + _rng.Next(0, 35)) : (45f + _rng.Next(0, 35));
                            _nerve[handle] = n;
                        }
                        float hp01 = 1f;
                        try { hp01 = Math.Max(0f, Math.Min(1f, (float)ped.Health / Math.Max(1f, ped.MaxHealth))); } catch { }
                        float threatPenalty = 3f; // baseline per tick
                        // Only the hit below half health counts. At 20% health this adds
                        // (0.5-0.2)*30 = 9, and at 0% it adds 15.
                        if (hp01 < 0.5f) threatPenalty += (0.5f - hp01) * 30f;
                        // Corpses are counted once in the 45 m scan and apply the same penalty to
                        // every aware ped. Three bodies add 7.5 per tick.
                        if (deadNearby > 0) threatPenalty += deadNearby * 2.5f;
                        // Allies are counted within 20 m of the player, because the shared cache
                        // is player-centred, not within 20 m of this ped.
                        if (CountAlliesNear(ped) == 0) threatPenalty += 4f;
                        // Nerve only decreases here and never recovers. A ped that loses sight
                        // keeps its reduced value until it is seen again or the dictionary is
                        // cleared.
                        n -= threatPenalty;
                        _nerve[handle] = n;
                        if (n <= 0f) {
                            // A broken handle is skipped for good, so Break runs once per ped. Its
                            // nerve entry is dropped because it will never be read again.
                            _broken.Add(handle);
                            _nerve.Remove(handle);
                            Break(ped);
                        }
                    } catch { }
                }
                // These caps bound memory when handles are never pruned. Clearing _broken lets an
                // already-broken ped that is still alive be tracked again from a fresh nerve draw.
                if (_broken.Count > 400) _broken.Clear();
                if (_nerve.Count > 400) _nerve.Clear();
            } catch { }
        }

        private static void Break(Ped ped) {
            try {
                // NextDouble is in [0,1), so this gives a 60% surrender and 40% flee split.
                bool surrender = _rng.NextDouble() < 0.6;
                if (surrender) {
                    try { Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, ped, true); } catch { }
                    // Hands stay up for 20000 ms. After that the ped's own AI takes over again.
                    try { Function.Call(Hash.TASK_HANDS_UP, ped, 20000, 0, -1, false); } catch { }
                    try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, ped, 0, false); } catch { }
                    // Persistent surrender blip so the player can find the
                    // broken NPC later.
                    try {
                        Blip b = ped.AddBlip();
                        if (b != null) {
                            b.Color = BlipColor.White;
                            b.Scale = 0.7f;
                            b.IsShortRange = true;
                        }
                    } catch { }
                } else {
                    try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, ped, 0, false); } catch { }
                    try { Function.Call(Hash.TASK_SMART_FLEE_PED, ped,
                        LSL.player.Character,
                        120f, -1, false, false); } catch { }
                }
            } catch { }
        }

        /// <summary>Public hook for the warrior-code respect rule — when the
        /// player kills a same-gang member in the hood, their boy nervous-breaks
        /// and surrenders instead of letting the player escape cleanly.</summary>
        public static void ForceSurrender(Ped ped) {
            try {
                if (ped == null || !ped.Exists() || ped.IsDead) return;
                try { Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, ped, true); } catch { }
                try { Function.Call(Hash.TASK_HANDS_UP, ped, 20000, 0, -1, false); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, ped, 0, false); } catch { }
                try {
                    Blip b = ped.AddBlip();
                    if (b != null) { b.Color = BlipColor.White; b.Scale = 0.7f; b.IsShortRange = true; }
                } catch { }
            } catch { }
        }

        /// <summary>
        /// Only non-police peds sharing this ped's relationship group hash count as allies. The
        /// player is skipped only if their group differs.
        /// </summary>
        private static int CountAlliesNear(Ped ped) {
            int allies = 0;
            try {
                // Shares the cached nearby lookup instead of a fresh
                // World.GetNearbyPeds native call for every NPC checked.
                Ped[] arr = OtbNearbyCache.GetCached(20f);
                if (arr == null) return 0;
                int pedGroup = 0;
                // If the group lookup throws, pedGroup stays 0, and only peds whose own group hash
                // returns 0 count as allies.
                try { pedGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped); } catch { }
                foreach (Ped p in arr) {
                    if (p == null || p == ped) continue;
                    try {
                        if (!p.Exists() || p.IsDead) continue;
                        if (LsFunctions.IsPolice(p)) continue;
                        if (Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, p) == pedGroup) allies++;
                    } catch { }
                }
            } catch { }
            return allies;
        }
    }
}
