/*
 * Starts a timed fade-to-black scene with the player and two partners at the nearest of four fixed
 * bed positions. Trigger runs its refusal gates in order, validity of all three peds, distinct
 * female partners, combat pressure, wanted level, bed distance, per-pair cooldown and cash, then
 * charges, walks both partners to the bed and fades out. The rest is deferred to an OtbMainThread
 * callback that fades back in, seats both partners, raises their record stats and reports to the
 * memory, health and canon systems. The cooldown dictionary, keyed by MakePairKey, is the only
 * shared state.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// player can invite TWO women to the safehouse bed for a
    /// joint session. Player goes to one of 4 known safehouse beds
    /// and pays a 1.5x premium. The scene holds 12s and adds
    /// +8 interest and +12 relationship to both.
    /// </summary>
    internal static class OtbThreesome
    {
        /// <summary>
        /// Checked first in Trigger; while false every call returns false with no side effects.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Largest distance in world units between the player and the nearest bed that still lets
        /// Trigger proceed.
        /// </summary>
        private const float BED_RADIUS = 6f;

        // Safehouse bed locations.
        private static readonly Vector3[] BED_LOCATIONS = new Vector3[] {
            new Vector3(-802.7f,   174.5f, 76.8f),
            new Vector3(-7f,       533.6f, 173.1f),
            new Vector3(1973f,     3818f,  33.4f),
            new Vector3(-270f,     175f,   89f),
        };

        /// <summary>
        /// Maps a MakePairKey key to the GameTime at which that pair's last session was started.
        /// Nothing in this class removes entries, so DiagSummary's count grows with each distinct
        /// pair.
        /// </summary>
        private static readonly Dictionary<string, int> _lastSessionAtGameTime =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private const int FADE_OUT_MS = 1500;
        private const int FADE_HOLD_MS = 12000;
        private const int FADE_IN_MS = 1500;
        /// <summary>
        /// Cooldown length in GameTime milliseconds: 2,880,000 ms equals 48 minutes of that
        /// counter.
        /// </summary>
        private const int GAME_DAY_MS = 2880000;

        /// <summary>
        /// Trigger a threesome session with two specific partners at
        /// whatever safehouse bed is nearest to player. Caller is
        /// responsible for selecting the partners (typically from the
        /// roster).
        /// </summary>
        public static bool Trigger(Ped partnerA, Ped partnerB)
        {
            if (!Enabled || partnerA == null || partnerB == null) return false;
            try
            {
                Ped player = LSL.player != null ? LSL.player.Character : null;
                if (player == null || !player.Exists() || player.IsDead) return false;
                if (partnerA == null || !partnerA.Exists() || partnerA.IsDead) return false;
                if (partnerB == null || !partnerB.Exists() || partnerB.IsDead) return false;
                // The same ped passed twice is refused here, before any money moves.
                if (partnerA.Equals(partnerB))
                {
                    try { UI.Notify("~y~Need TWO different partners.~s~"); } catch { }
                    return false;
                }
                // Both must be female
                try
                {
                    // Reading Gender has its own try, and any exception there refuses the session.
                    if (partnerA.Gender != Gender.Female || partnerB.Gender != Gender.Female)
                    {
                        try { UI.Notify("~y~Need two female partners.~s~"); } catch { }
                        return false;
                    }
                }
                catch { return false; }
                // Same combat-pressure / wanted gate as single session
                try { if (OtbCombatPressure.IsHot()) return false; } catch { }
                // A failed WantedLevel read leaves wanted at 0, so this gate lets the call through
                // rather than blocking it.
                int wanted = 0;
                try { wanted = GTA.Game.Player.WantedLevel; } catch { }
                if (wanted > 0)
                {
                    try { UI.Notify("~r~Cops on you. Not now.~s~"); } catch { }
                    return false;
                }
                // Bed proximity gate
                Vector3 playerPos = player.Position;
                Vector3 nearestBed = Vector3.Zero;
                float nearestDist = float.MaxValue;
                // Linear scan over the four fixed beds keeping the closest; on a tie the earlier
                // entry wins because the comparison is strict.
                foreach (Vector3 bed in BED_LOCATIONS)
                {
                    float d = playerPos.DistanceTo(bed);
                    if (d < nearestDist) { nearestDist = d; nearestBed = bed; }
                }
                // Example: 5.5 units from the nearest bed passes, 6.1 fails; only the nearest bed
                // is measured.
                if (nearestDist > BED_RADIUS)
                {
                    try { UI.Notify("~y~Threesome only at a safehouse bed.~s~"); } catch { }
                    return false;
                }
                // Threesome cooldown — 1 per game day per pair
                string pairKey = MakePairKey(partnerA, partnerB);
                int now = SafeGameTime();
                // With a pair last started at GameTime 1,000,000, a retry at 3,000,000 is refused
                // (gap 2,000,000 < 2,880,000) and one at 3,900,000 is allowed.
                if (_lastSessionAtGameTime.TryGetValue(pairKey, out var lastAt) && (now - lastAt) < GAME_DAY_MS)
                {
                    try { UI.Notify("~y~Already had a session with this duo.~s~ Wait a day."); } catch { }
                    return false;
                }
                // Cost gate — a partner at 60+ interest is free; otherwise
                // her flat fee counts. Combined cost = (A.fee + B.fee) * 1.5.
                OtbCore.NpcRecord recA = null, recB = null;
                int intA = 0, intB = 0;
                // If the record lookup throws, interest stays 0 so the partner counts as paying,
                // and the null record makes the later stat boost skip her.
                try { recA = OtbCore.GetOrCreateRecord(partnerA); if (recA != null) intA = recA.Interest; } catch { }
                try { recB = OtbCore.GetOrCreateRecord(partnerB); if (recB != null) intB = recB.Interest; } catch { }
                bool freeA = intA >= 60;
                bool freeB = intB >= 60;
                int cost = 0;
                if (!freeA || !freeB)
                {
                    int costA = 0;
                    int costB = 0;
                    if (!freeA)
                    {
                        // Item3 of the returned tuple serves as the fee; zero or negative falls
                        // back to 2000.
                        int priceA = OtbMaterialistic.GetPricesFor(partnerA).Item3;
                        costA = priceA > 0 ? priceA : 2000;
                    }
                    if (!freeB)
                    {
                        int priceB = OtbMaterialistic.GetPricesFor(partnerB).Item3;
                        costB = priceB > 0 ? priceB : 2000;
                    }
                    // Example: A at 40 interest with fee 1000 and B at 75 (free) gives (1000 + 0)
                    // * 1.5 = 1500; fees 1000 and 2000 with neither free give 4500. When both are
                    // free this block is skipped and cost stays 0.
                    cost = (int)((costA + costB) * 1.5);
                    int money = 0;
                    try { money = GTA.Game.Player.Money; } catch { }
                    // If reading Money throws it stays 0, so any non-zero cost is refused.
                    if (money < cost)
                    {
                        try { UI.Notify("~r~Not enough cash.~s~ Threesome costs $" + cost); } catch { }
                        return false;
                    }
                    // The charge is taken here, before the scene; the scheduled callback does not
                    // touch money.
                    try { GTA.Game.Player.Money = money - cost; } catch { }
                    try { OtbPlayerProfile.NoteSpendOnWoman(cost); } catch { }
                }
                // Move both to the bed
                try { partnerA.Task.GoStraightTo(nearestBed + new Vector3(-0.4f, 0f, 0f), 3000, 0f, 0.1f); } catch { }
                // Offsets of -0.4 and +0.4 on X send the two partners to opposite sides of the bed
                // point instead of the same spot.
                try { partnerB.Task.GoStraightTo(nearestBed + new Vector3(0.4f, 0f, 0f), 3000, 0f, 0.1f); } catch { }
                // Fade black
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, FADE_OUT_MS); } catch { }
                try { UI.Notify("~p~The night with two~s~ 🌙🌙"); } catch { }
                // Hold frame
                int holdMs = FADE_OUT_MS + FADE_HOLD_MS;
                // Scheduled 1500 + 12000 = 13500 ms ahead. The callback captures the partners,
                // their records and the player, so it rechecks each partner exists and is alive
                // before tasking; Trigger returns true as soon as scheduling is done.
                OtbMainThread.ScheduleIn(holdMs, delegate
                {
                    try
                    {
                        // Fade-in comes first so the screen returns even if later steps fall into
                        // their catches.
                        try { Function.Call(Hash.DO_SCREEN_FADE_IN, FADE_IN_MS); } catch { }
                        // Both partners settle by the bed
                        if (partnerA != null && partnerA.Exists() && !partnerA.IsDead)
                        {
                            try { partnerA.Task.ClearAll(); } catch { }
                            try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, partnerA, "WORLD_HUMAN_SEAT_WALL", 30000, true); } catch { }
                        }
                        if (partnerB != null && partnerB.Exists() && !partnerB.IsDead)
                        {
                            try { partnerB.Task.ClearAll(); } catch { }
                            try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, partnerB, "WORLD_HUMAN_SEAT_WALL", 30000, true); } catch { }
                        }
                        // Boost both women: +8 interest, +12 rep
                        try
                        {
                            if (recA != null)
                            {
                                // Both stats clamp at 100: interest 95 becomes 100, not 103.
                                recA.Interest = Math.Min(100, recA.Interest + 8);
                                recA.RepWithMe = Math.Min(100, recA.RepWithMe + 12);
                                if (recA.KeyEvents == null) recA.KeyEvents = new List<string>();
                                // KeyEvents is created on demand; the stamp is GameTime when the
                                // callback runs, not when Trigger ran.
                                recA.KeyEvents.Add("threesome_with_other@" + GTA.Game.GameTime);
                            }
                            if (recB != null)
                            {
                                recB.Interest = Math.Min(100, recB.Interest + 8);
                                recB.RepWithMe = Math.Min(100, recB.RepWithMe + 12);
                                if (recB.KeyEvents == null) recB.KeyEvents = new List<string>();
                                recB.KeyEvents.Add("threesome_with_other@" + GTA.Game.GameTime);
                            }
                        }
                        catch { }
                        // Wire to memory + health state
                        try { OtbRelationshipMemory.OnIntimateAct(player, partnerA, "threesome"); } catch { }
                        try { OtbRelationshipMemory.OnIntimateAct(player, partnerB, "threesome"); } catch { }
                        try { OtbHealthState.OnSceneCompleted(partnerA, true); } catch { }
                        try { OtbHealthState.OnSceneCompleted(partnerB, true); } catch { }
                        // Publish the event
                        try
                        {
                            string zonePart = "";
                            // An empty zone label drops the " on ..." clause from the published
                            // sentence.
                            try { zonePart = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                            OtbCanon.Publish(
                                OtbCanon.FactKind.Deal,
                                "@you",
                                "two partners",
                                "",
                                zonePart,
                                player.Position,
                                "Player had a threesome at a safehouse" + (string.IsNullOrEmpty(zonePart) ? "" : " on " + zonePart) + ".",
                                null);
                        }
                        catch { }
                    }
                    catch (Exception e) { try { OtbCrashTrail.Log("Threesome.fadein.ex", e.Message); } catch { } }
                });
                // Stamped with the time read before scheduling, and only on this success path;
                // every refusal above leaves the dictionary unchanged.
                _lastSessionAtGameTime[pairKey] = now;
                try { OtbCrashTrail.Log("Threesome.start", "cost=$" + cost); } catch { }
                return true;
            }
            catch (Exception e) { try { OtbCrashTrail.Log("Threesome.ex", e.Message); } catch { } return false; }
        }
        /// <summary>
        /// Orders the two handles so argument order does not matter: handles 512 and 300 both give
        /// "300_512".
        /// </summary>
        private static string MakePairKey(Ped a, Ped b)
        {
            try
            {
                int ha = a.Handle;
                int hb = b.Handle;
                int lo = Math.Min(ha, hb);
                int hi = Math.Max(ha, hb);
                return lo.ToString() + "_" + hi.ToString();
            }
            catch { return ""; }
        }
        /// <summary>
        /// Returns 0 when GameTime cannot be read.
        /// </summary>
        private static int SafeGameTime()
        {
            try { return GTA.Game.GameTime; }
            catch { return 0; }
        }
        public static string DiagSummary() => "pairs=" + _lastSessionAtGameTime.Count;
    }
}
