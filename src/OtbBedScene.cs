using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Bed/car scene with a partner. The partner must be female, not in
    /// combat or fleeing, and at Interest 80+. The player must have no
    /// wanted level and be near a known bed location or in the same
    /// vehicle as the partner. The scene:
    ///
    ///   1. Turns the partner to the player's heading when at a bed.
    ///   2. Fades the screen out and starts the bed-scene dialogue.
    ///   3. After the hold, fades back in and credits the scene:
    ///      Interest +25, RepWithMe +15, and a "first_night_with@..." or
    ///      "night_with@..." key event.
    ///   4. Sets the partner into a resting scenario shortly afterwards.
    ///
    /// The same partner can't repeat the scene within one game day.
    /// </summary>
    internal static class OtbBedScene
    {
        /// <summary>Toggleable from any caller. Default ON.</summary>
        public static bool Enabled = true;

        /// <summary>Bed locations. The player must be within BED_RADIUS
        /// of one of them for a bed scene.</summary>
        private static readonly Vector3[] BED_LOCATIONS = new Vector3[]
        {
            new Vector3(-802.7f, 174.5f, 76.8f),
            new Vector3(-7f, 533.6f, 173.1f),
            new Vector3(1973f, 3818f, 33.4f),
            new Vector3(-270f, 175f, 89f),
        };
        private const float BED_RADIUS = 6f;

        private const int FADE_OUT_MS = 1500;
        private const int FADE_HOLD_MS = 6000;
        private const int FADE_IN_MS = 1500;
        /// <summary>
        /// GAME_DAY_MS assumes 2000 ms of game time per in-game minute, so one in-game day is 1440
        /// * 2000 = 2,880,000 ms.
        /// </summary>
        private const int GAME_DAY_MS = 1440 * 2000;

        private static readonly Dictionary<int, int> _lastSceneAtGameTime
            = new Dictionary<int, int>();

        /// <summary>Triggers a bed/car scene with the given interest partner.
        /// Returns true if the scene started; false if gates rejected.</summary>
        public static bool Trigger(Ped partner)
        {
            if (!Enabled || partner == null) return false;

            try
            {
                var player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead)
                    return false;
                if (!partner.Exists() || partner.IsDead)
                    return false;
                if (partner.IsInCombat || partner.IsFleeing)
                {
                    try { UI.Notify("~r~Not the moment.~s~"); } catch { }
                    return false;
                }
                // Combat pressure rejects silently, with no notification. If the check throws, the
                // gate is treated as passed.
                try { if (OtbCombatPressure.IsHot()) return false; } catch { }

                // Only female partners take part in this scene.
                bool isHot = false;
                try
                {
                    isHot = partner.Gender == GTA.Gender.Female;
                }
                catch { /* default */ }
                // If the gender lookup throws, the scene is rejected.
                if (!isHot)
                {
                    try { UI.Notify("~y~Not the dynamic for this.~s~"); } catch { }
                    return false;
                }

                // No scene while the player is wanted.
                int wanted = 0;
                try { wanted = GTA.Game.Player.WantedLevel; } catch { }
                if (wanted > 0)
                {
                    try { UI.Notify("~r~Cops are on you.~s~ Not now."); }
                    catch { }
                    return false;
                }

                // Partner must have high interest.
                int interest = 0;
                OtbCore.NpcRecord rec = null;
                try
                {
                    rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) interest = rec.Interest;
                }
                catch { }
                // If the record cannot be read, interest stays 0 and the gate rejects.
                if (interest < 80)
                {
                    try { UI.Notify("~y~Y'all aren't there yet.~s~ (Need Steady tier — Interest 80+, at " + interest + ")"); }
                    catch { }
                    return false;
                }

                // Find location: bed (within radius) else in a vehicle together.
                var ppos = player.Position;
                bool atBed = false;
                Vector3 bedHit = Vector3.Zero;
                foreach (var bed in BED_LOCATIONS)
                {
                    // Only the player's position is tested, and the first bed within BED_RADIUS
                    // wins. The partner can stand anywhere.
                    if (ppos.DistanceTo(bed) < BED_RADIUS)
                    {
                        atBed = true;
                        bedHit = bed;
                        break;
                    }
                }
                bool inCar = false;
                Vehicle car = null;
                try
                {
                    var pcar = player.CurrentVehicle;
                    var pcar2 = partner.CurrentVehicle;
                    // Both peds must be in the very same vehicle instance. If the lookup throws,
                    // the car option is treated as unavailable.
                    if (pcar != null && pcar2 != null && pcar.Equals(pcar2))
                    {
                        inCar = true;
                        car = pcar;
                    }
                }
                catch { }

                // When the player is both at a bed and in a shared car, the bed takes priority for
                // the location tag and the heading turn.
                if (!atBed && !inCar)
                {
                    try { UI.Notify("~y~Need somewhere private.~s~ Head to a safehouse bed or get in a car with her."); }
                    catch { }
                    return false;
                }

                // Repeat-window gate: have we already scened this partner
                // within the last game day?
                int partnerH = 0;
                try { partnerH = partner.Handle; } catch { }
                int now = SafeGameTime();
                // The cooldown is keyed by the ped handle. A partner whose handle reads as 0 is
                // never checked or recorded, so no cooldown applies to her.
                if (partnerH != 0 && _lastSceneAtGameTime.TryGetValue(partnerH, out var lastTime))
                {
                    int elapsedIs = now - lastTime;
                    if (elapsedIs < GAME_DAY_MS)
                    {
                        // One in-game hour is 60 * 2000 = 120,000 ms, so the division floors. With
                        // 100,000 ms left this shows "~0h".
                        int hoursLeft = (GAME_DAY_MS - elapsedIs) / (60 * 2000);
                        try { UI.Notify("~y~Already shared the night.~s~ Wait a day. (~" + hoursLeft + "h)"); }
                        catch { }
                        return false;
                    }
                }

                try
                {
                    OtbCrashTrail.Log("BedScene.start", "interest=" + interest + " atBed=" + atBed + " inVeh=" + inCar);
                }
                catch { }

                // First night together marker.
                bool firstTime = true;
                // Any earlier first-night or night marker makes this a repeat. The check is done
                // before the fade and the result is captured for the delayed callback.
                if (rec != null && rec.KeyEvents != null)
                {
                    foreach (var ev in rec.KeyEvents)
                    {
                        if (ev != null &&
                            (ev.StartsWith("first_night_with@") ||
                             ev.StartsWith("night_with@")))
                        {
                            firstTime = false;
                            break;
                        }
                    }
                }

                string locationTag = atBed ? "bed" : "car";

                // At a bed, turn the partner to face the player's heading.
                if (atBed)
                {
                    // The partner turns to match the player's heading, with 1000 as the time
                    // argument.
                    try { Function.Call(Hash.TASK_ACHIEVE_HEADING, partner, player.Heading, 1000); }
                    catch { }
                }

                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, FADE_OUT_MS); } catch { }
                try { UI.Notify("~p~The night~s~ 🌙"); } catch { }
                try { OtbCarDirtyTalk.Begin(partner, OtbCarDirtyTalk.Tier.BedScene, FADE_HOLD_MS); } catch { }

                // Step 2: schedule fade in + credits after the in-bed hold.
                OtbMainThread.ScheduleIn(FADE_OUT_MS + FADE_HOLD_MS, () =>
                {
                    try
                    {
                        // The fade-in is issued before the existence checks, so the screen never
                        // stays black even when crediting is skipped.
                        try { Function.Call(Hash.DO_SCREEN_FADE_IN, FADE_IN_MS); } catch { }

                        if (!player.Exists() || player.IsDead) return;
                        if (!partner.Exists()) return;

                        if (rec != null)
                        {
                            // Both values are clamped at 100, so an Interest of 90 ends at 100,
                            // not 115.
                            rec.Interest = Math.Min(100, rec.Interest + 25);
                            rec.RepWithMe = Math.Min(100, rec.RepWithMe + 15);
                            if (rec.KeyEvents == null)
                                rec.KeyEvents = new List<string>();
                            // The key event carries the game time at fade-in plus the location
                            // tag, for example "night_with@123456:car".
                            rec.KeyEvents.Add((firstTime ? "first_night_with@" : "night_with@") + SafeGameTime() + ":" + locationTag);
                            // Key events are capped at 12 by dropping the oldest. Once every night
                            // marker has been pushed out, the next scene counts as a first night
                            // again.
                            if (rec.KeyEvents.Count > 12)
                                rec.KeyEvents.RemoveAt(0);
                        }
                        // The cooldown is stamped only when the fade-in callback runs past the
                        // existence checks. If the player or partner is gone by then, nothing is
                        // recorded and the scene can be triggered again.
                        if (partnerH != 0)
                            _lastSceneAtGameTime[partnerH] = SafeGameTime();

                        try { UI.Notify(firstTime ? "~p~First night together.~s~ ❤️" : "~p~Another night.~s~ 💖"); } catch { }

                        // Shortly after the fade-in, let the partner rest.
                        OtbMainThread.ScheduleIn(800, () =>
                        {
                            try
                            {
                                if (partner.Exists() && !partner.IsDead)
                                {
                                    // Pending tasks are cleared first, so the scenario is not
                                    // queued behind whatever she was doing.
                                    try { partner.Task.ClearAll(); } catch { }
                                    try
                                    {
                                        // The scenario runs for 30000 ms in place.
                                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                            partner, "WORLD_HUMAN_SEAT_WALL", 30000, true);
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        });

                        // The act label is always "first_night_with", even on a repeat night.
                        try { OtbRelationshipMemory.OnIntimateAct(player, partner, "first_night_with"); } catch { }
                        try { OtbHealthState.OnSceneCompleted(partner, true); } catch { }

                        try
                        {
                            string zone = "";
                            try { zone = Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                            OtbCanon.Publish(OtbCanon.FactKind.Deal, "@you", "partner", "", zone, player.Position,
                                "Player spent the night with a partner" + (string.IsNullOrEmpty(zone) ? "" : " on " + zone) + ".", null);
                        }
                        catch { }
                    }
                    catch (Exception fadeEx)
                    {
                        try { OtbCrashTrail.Log("BedScene.fadein.ex", fadeEx.Message); } catch { }
                    }
                });
                // A true return only means the scene was scheduled. Crediting happens later and
                // can still be skipped.
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BedScene.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Returns 0 if the game time cannot be read. That makes the elapsed time negative, which
        /// keeps the cooldown in force.
        /// </summary>
        private static int SafeGameTime() { try { return GTA.Game.GameTime; } catch { return 0; } }
    }
}
