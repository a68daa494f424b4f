/*
 * Makes nearby pedestrians act out the mood of the player's zone. On a throttled tick it reads the
 * zone's dominant above-baseline mood and, if that mood is strong enough, rolls a chance for each
 * eligible ped from the nearby cache. A ped that wins the roll gets a scenario, stare or walk-away
 * task for that mood. Each success goes into a ledger keyed by ped handle with an expiry, which
 * caps concurrent overrides at eight and keeps a ped from being picked again until its entry is
 * culled. Police pressure chains a delayed walk-away through the main-thread scheduler. A separate
 * public helper issues clamped, jittered nav-mesh walks for the routine layer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Mood-driven APPLIER layer. Turns the aggregated social-temperature signal into
    /// the visible behavior of nearby NPCs.
    ///
    /// Default OFF (Enabled = false). When enabled, OnTick may apply mood-specific
    /// scenarios / walk-away tasks to nearby eligible NPCs. Bounded by the active
    /// override cap, a per-tick budget, and eligibility checks that skip NPCs that
    /// are in vehicles, in combat, fleeing, armed or police.
    /// </summary>
    internal static class OtbAmbientBehavior
    {
        /// <summary>
        /// Read only by OnTick; TryPathToRoutineDestination never consults it, so routine walks
        /// still work while this layer is off.
        /// </summary>
        public static bool Enabled = false;

        /// <summary>
        /// Minimum gap between scan passes in Environment.TickCount milliseconds, so at most one
        /// pass every six seconds.
        /// </summary>
        private const int TICK_GAP_MS = 6000;
        private const float SCAN_RADIUS = 30f;
        /// <summary>
        /// Checked before the scan and again before each ped, so a pass stops as soon as eight peds
        /// hold ledger entries.
        /// </summary>
        private const int MAX_ACTIVE_OVERRIDES = 8;
        /// <summary>
        /// Ledger lifetime of one override. Culling only runs at the start of a pass, so an entry
        /// can outlive this by up to one tick gap, about 36 s in total.
        /// </summary>
        private const int OVERRIDE_DURATION_MS = 30000;
        /// <summary>
        /// Milliseconds allowed per pass, counted from the pass start, so culling and the zone
        /// lookup also use up this budget.
        /// </summary>
        private const int PER_TICK_BUDGET_MS = 20;
        /// <summary>
        /// Minimum delta above baseline for the dominant mood before any ped is touched.
        /// </summary>
        private const int MIN_DELTA_TO_OVERRIDE = 15;

        /// <summary>
        /// 'pathToDestination' primitive for OtbRoutineBehavior.
        /// Issues a TaskFollowNavMeshToCoord toward a routine destination with a
        /// per-ped offset, after snapping to a safe coordinate and setting path options.
        ///
        /// Gates: no-vehicle, no-combat, no-flee, no-excluded ped type.
        /// Exceptions logged via OtbCrashTrail; never raises.
        /// </summary>
        /// <param name="p">The ped to path.</param>
        /// <param name="destination">World position to path toward.</param>
        /// <param name="role">Routine role name, for diagnostic logging only.</param>
        /// <returns>True if path issued. False if any gate failed.</returns>
        public static bool TryPathToRoutineDestination(Ped p, Vector3 destination, string role)
        {
            try
            {
                // Any exception from here on is caught by the outer handler, logged with the role,
                // and reported as false.
                if (p == null || !p.Exists() || p.IsDead) return false;

                if (p.IsInVehicle() || p.IsInCombat || p.IsFleeing) return false;
                int pedType0 = Function.Call<int>(Hash.GET_PED_TYPE, p);
                // Ped types 6, 19, 27 and 29 are refused, the same set IsEligible rejects.
                if (pedType0 == 6 || pedType0 == 19 || pedType0 == 27 || pedType0 == 29) return false;
                // HOLD gate: caller (OtbRoutineBehavior) is also checking this, but defensive double-check.
                try
                {
                    // A status of 0 or 1 for this task hash makes the call return false; any other
                    // status, or a throwing call, lets pathing continue.
                    int holdState = Function.Call<int>(Hash.GET_SCRIPT_TASK_STATUS, p, 0x4046835E);
                    if (holdState == 1 || holdState == 0) return false;
                }
                catch { }

                Vector3 pos = p.Position;
                Vector3 toDest = destination - pos;
                float dist = toDest.Length();
                // Targets closer than 8 m are refused, and targets farther than 55 m are pulled in
                // along the straight line: a point 100 m due north becomes one 55 m due north of
                // the ped.
                if (dist < 8f) return false;
                if (dist > 55f)
                {
                    toDest.Normalize();
                    destination = pos + toDest * 55f;
                }

                // Per-ped destination jitter (±9m, hash-derived deterministic).
                int handle = p.Handle;
                // The int handle times a uint widens to long, and the low 15 bits give 0..32767,
                // scaled into [-9, 9). For handle 0, 12345/32768 ≈ 0.377, times 18 minus 9 ≈ -2.2
                // m. The same handle always gives the same offset, so peds sent to one destination
                // spread out.
                float jx = (((handle * 1103515245u + 12345) & 0x7FFF) / 32768.0f) * 18f - 9f;
                // Different constants give Y its own offset; handle 0 yields 1/32768, so about -9
                // m.
                float jy = (((handle * 134775813u + 1) & 0x7FFF) / 32768.0f) * 18f - 9f;
                destination = new Vector3(destination.X + jx, destination.Y + jy, destination.Z);

                // Snap to a nearby safe coordinate, then set path options and issue the walk.
                try
                {
                    OutputArgument outNav = new OutputArgument();
                    Function.Call(Hash.GET_SAFE_COORD_FOR_PED, destination.X, destination.Y, destination.Z, true, outNav, 16);
                    Vector3 roadNode = outNav.GetResult<Vector3>();
                    // The snapped point replaces the jittered target only when the query returned
                    // a non-zero point within 12 m of it; otherwise the jittered target is kept.
                    if (roadNode != Vector3.Zero && roadNode.DistanceTo(destination) <= 12f)
                    {
                        destination = roadNode;
                    }
                }
                catch { }
                // Path options are set before the task is issued so the walk is planned with them;
                // each is independent, and a failure does not block the walk.
                try { Function.Call(Hash.SET_PED_PATH_CAN_USE_LADDERS, p, false); } catch { }
                try { Function.Call(Hash.SET_PED_PATH_PREFER_TO_AVOID_WATER, p, true); } catch { }
                try { Function.Call(Hash.SET_PED_PATH_AVOID_FIRE, p, true); } catch { }
                try
                {
                    // Only a throw from this call turns the result into false; the optional steps
                    // above never do.
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                        p, destination.X, destination.Y, destination.Z,
                        1.0f, -1, 1.5f, 0, 0.0f);
                }
                catch { return false; }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AmbBehav.routinePath.ex", role + " " + ex.Message); } catch { }
                return false;
            }
        }

        // ── Application ledger ────────────────────────────────────────────
        private sealed class Override
        {
            public int PedHandle;
            /// <summary>
            /// Absolute tick time at or after which CullExpired drops the entry.
            /// </summary>
            public int ExpiresAtMs;
            public OtbSocialTemperature.Mood AppliedMood;
        }

        /// <summary>
        /// Keyed by ped handle. A present key counts toward the cap and also stops the same ped
        /// being overridden again until it expires.
        /// </summary>
        private static readonly Dictionary<int, Override> _active = new Dictionary<int, Override>();
        /// <summary>
        /// Zero means no pass has run yet, so the first enabled tick scans at once.
        /// </summary>
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// Shared by the per-ped chance roll, the talking-ped roll and every scenario pick; seeded
        /// from the tick count so the sequence differs between runs.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount ^ 29107);

        /// <summary>
        /// Each mood routine draws one name from its array uniformly at random.
        /// </summary>
        private static readonly string[] FEAR_PHONE_SCENARIOS = new string[]
        {
            "WORLD_HUMAN_STAND_MOBILE",
            "WORLD_HUMAN_STAND_MOBILE_UPRIGHT"
        };

        private static readonly string[] CELEBRATION_SCENARIOS = new string[]
        {
            "WORLD_HUMAN_PARTYING",
            "WORLD_HUMAN_CHEERING",
            "WORLD_HUMAN_DRINKING",
            "WORLD_HUMAN_DANCE"
        };

        private static readonly string[] GRIEF_SCENARIOS = new string[]
        {
            "WORLD_HUMAN_MOURNING",
            "WORLD_HUMAN_BENCH",
            "WORLD_HUMAN_STAND_IMPATIENT"
        };

        /// <summary>
        /// Loitering names for instability; the police-pressure routine also uses the first entry
        /// directly.
        /// </summary>
        private static readonly string[] INSTABILITY_SCENARIOS = new string[]
        {
            "WORLD_HUMAN_DRUG_DEALER",
            "WORLD_HUMAN_AA_COFFEE",
            "WORLD_HUMAN_SMOKING_POT",
            "WORLD_HUMAN_HANG_OUT_STREET",
            "WORLD_HUMAN_LEANING"
        };

        // ── Tick ──────────────────────────────────────────────────────────
        public static void OnTick()
        {
            if (!Enabled) return;

            int now = Environment.TickCount;
            // The int subtraction stays correct across TickCount wraparound; a pass runs once at
            // least 6 s have passed.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_GAP_MS) return;
            _lastTickAtMs = now;
            // Start of the per-tick time budget, taken before culling and the zone lookup.
            int pass1Ms = now;

            try
            {
                // Cull expired overrides
                CullExpired(now);

                // Player position + zone
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                // A missing or dead player, or an empty zone label, ends the pass without touching
                // peds; expired entries were already culled above.
                if (player == null || !player.Exists()) return;
                if (player.IsDead) return;

                string playerZone = "";
                try { playerZone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                if (string.IsNullOrEmpty(playerZone)) return;

                // Determine dominant mood + delta. Skip if below threshold.
                var dom = OtbSocialTemperature.DominantAboveBaseline(playerZone);
                // dom pairs the dominant mood (Key) with its delta above baseline (Value); both
                // gates return before any ped is scanned.
                if (dom.Value < MIN_DELTA_TO_OVERRIDE) return;
                if (_active.Count >= MAX_ACTIVE_OVERRIDES) return;

                // Chance per eligible nearby NPC, scaled by the mood delta
                float slider = System.Math.Min(0.40f, dom.Value / 200f); // 200 delta → 40% chance per tick per NPC
                Ped[] pedsPass1 = OtbNearbyCache.GetCached(SCAN_RADIUS);
                if (pedsPass1 == null || pedsPass1.Length == 0) return;

                int considered = 0, applied = 0;

                for (int ai = 0; ai < pedsPass1.Length; ai++)
                {
                    Ped p = pedsPass1[ai];
                    // Checked before each ped, so the last ped started may run past the budget;
                    // the counts are logged and the loop ends.
                    if (System.Environment.TickCount - pass1Ms > PER_TICK_BUDGET_MS)
                    {
                        try { OtbCrashTrail.Log("AmbBehav.budget",
                            "considered=" + considered.ToString() + " applied=" + applied.ToString()); } catch { }
                        break;
                    }
                    if (_active.Count >= MAX_ACTIVE_OVERRIDES) break;

                    considered++;

                    // considered counts every ped reached before the budget or cap stopped the
                    // loop, including ones rejected here.
                    if (!IsEligible(p, player)) continue;

                    int handle = 0;
                    try { handle = p.Handle; } catch { continue; }
                    if (handle == 0) continue;
                    // A ped already in the ledger keeps its current override and is not rolled
                    // again.
                    if (_active.ContainsKey(handle)) continue;

                    // Probability per-ped
                    if (_rng.NextDouble() > slider) continue;

                    // Apply mood-specific behavior
                    if (TryApplyMoodScenario(p, dom.Key, player))
                    {
                        // The ledger is written only when the mood routine reports success, so a
                        // failed apply uses no cap slot.
                        _active[handle] = new Override
                        {
                            PedHandle = handle,
                            ExpiresAtMs = now + OVERRIDE_DURATION_MS,
                            AppliedMood = dom.Key
                        };
                        applied++;
                    }
                }

                if (applied > 0)
                {
                    try { OtbCrashTrail.Log("AmbBehav.applied",
                        "mood=" + dom.Key.ToString()
                        + " delta=" + dom.Value.ToString("F0")
                        + " applied=" + applied.ToString()
                        + " active=" + _active.Count.ToString()); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AmbBehav.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards, because removing from a Dictionary
        /// during foreach throws.
        /// </summary>
        private static void CullExpired(int nowMs)
        {
            try
            {
                var toRemove = new List<int>();
                foreach (var kv in _active)
                {
                    if (nowMs >= kv.Value.ExpiresAtMs) toRemove.Add(kv.Key);
                }
                foreach (int h in toRemove) _active.Remove(h);
            }
            catch { }
        }

        /// <summary>
        /// Each check has its own try. A throw while checking existence or death rejects the ped,
        /// while a throw on any later check lets the ped through.
        /// </summary>
        private static bool IsEligible(Ped p, Ped player)
        {
            if (p == null) return false;
            try { if (!p.Exists()) return false; } catch { return false; }
            try { if (p.IsDead) return false; } catch { return false; }
            try { if (p.Equals(player)) return false; } catch { }
            try { if (p.IsInVehicle()) return false; } catch { }
            try { if (p.IsInCombat) return false; } catch { }
            try { if (p.IsFleeing) return false; } catch { }

            // Ped type 6 off-limits.
            try { if (Function.Call<int>(Hash.GET_PED_TYPE, p) == 6) return false; } catch { }

            // Exclude police (already responding to player)
            try
            {
                int pedType = Function.Call<int>(Hash.GET_PED_TYPE, p);
                if (pedType == 6 || pedType == 19 || pedType == 27 || pedType == 29) return false;
            }
            catch { }

            // Exclude armed peds (unpredictable)
            try
            {
                // Any current weapon other than unarmed rejects the ped.
                if (p.Weapons != null && p.Weapons.Current != null
                    && p.Weapons.Current.Hash != WeaponHash.Unarmed) return false;
            }
            catch { }

            // Exclude already-talking peds
            try
            {
                // Talking peds are rejected when the roll exceeds 0.5, so about half of them still
                // pass.
                if (Function.Call<bool>(Hash.IS_ENTITY_TALKING, p))
                {
                    // 50% skip this round
                    if (_rng.NextDouble() > 0.5) return false;
                }
            }
            catch { }

            // Reached only after every gate that did not throw has passed.
            return true;
        }

        /// <summary>
        /// Returning true is what makes OnTick record the ped. Tasks are cleared before dispatch
        /// whether or not the chosen routine then succeeds.
        /// </summary>
        private static bool TryApplyMoodScenario(Ped p, OtbSocialTemperature.Mood mood, Ped player)
        {
            try
            {
                // Clear any existing behavior tasks first.
                try { p.Task.ClearAll(); } catch { }

                // Any mood outside the six handled cases returns false, so OnTick records nothing.
                switch (mood)
                {
                    case OtbSocialTemperature.Mood.Fear:
                        return ApplyFear(p, player);
                    case OtbSocialTemperature.Mood.Tension:
                        return ApplyTension(p, player);
                    case OtbSocialTemperature.Mood.Grief:
                        return ApplyGrief(p);
                    case OtbSocialTemperature.Mood.Celebration:
                        return ApplyCelebration(p);
                    case OtbSocialTemperature.Mood.PolicePressure:
                        return ApplyPolicePressure(p, player);
                    case OtbSocialTemperature.Mood.Instability:
                        return ApplyInstability(p);
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AmbBehav.apply.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Fear: ped uses a phone and looks at the player, walks away from the player,
        /// or looks at the player and turns aside. No flee / no combat.
        /// </summary>
        private static bool ApplyFear(Ped p, Ped player)
        {
            // Draws 0–49 pick the phone scenario (50%), 50–79 the walk-away (30%), and 80–99 the
            // look-and-turn (20%).
            int choice = _rng.Next(100);
            if (choice < 50)
            {
                // Phone-report scenario at distance.
                string scenario = FEAR_PHONE_SCENARIOS[_rng.Next(FEAR_PHONE_SCENARIOS.Length)];
                try
                {
                    // Only a failed scenario start fails this branch; the look-at below is
                    // optional.
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                        p, scenario, 25000, true);
                }
                catch { return false; }
                try
                {
                    // Look at player
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, player, 5000, 2048, 2);
                }
                catch { }
                return true;
            }
            else if (choice < 80)
            {
                // Walk away from the player to a sidewalk-snapped spot.
                try
                {
                    // The vector from player to ped is flattened and stretched to 30 m. A ped 10 m
                    // east of the player heads for a point 40 m east of the player before sidewalk
                    // snapping with radius 15.
                    Vector3 dir = p.Position - player.Position;
                    dir.Z = 0;
                    try { dir = dir.Normalized * SCAN_RADIUS; } catch { }

                    Vector3 candidate = p.Position + dir;
                    Vector3 safeSpot = OtbPedRealism.SnapToSidewalk(candidate, 15f);

                    p.Task.FollowNavMeshTo(safeSpot, null, -1, 0.25f, 0, 40000.0f);

                    // Per-ped walk-speed override.
                    try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, p, 1.35f); }
                    catch { }
                    return true;
                }
                catch { return false; }
            }
            else
            {
                // Look away (avoidance).
                try
                {
                    // Looks for 6000 ms, then turns 90 degrees from the current heading over 3000
                    // ms. Returns true even if both calls fail, so the ped is still recorded.
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, player, TICK_GAP_MS, 2048, 2);
                }
                catch { }
                try
                {
                    Function.Call(Hash.TASK_ACHIEVE_HEADING, p, p.Heading + 90f, 3000);
                }
                catch { }
                return true;
            }
        }

        /// <summary>
        /// Tension: ped stands still, watches the player and turns to face them.
        /// </summary>
        private static bool ApplyTension(Ped p, Ped player)
        {
            try
            {
                // The 14 s stand-still is the step that can fail the routine; the look and turn
                // are optional.
                Function.Call(Hash.TASK_STAND_STILL, p, 14000);
            }
            catch { return false; }
            try
            {
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, player, 14000, 2048, 2);
            }
            catch { }
            try
            {
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, player, 2000);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Grief: memorial / bench scenarios. Sustained low-mobility.
        /// </summary>
        private static bool ApplyGrief(Ped p)
        {
            string scenario = GRIEF_SCENARIOS[_rng.Next(GRIEF_SCENARIOS.Length)];
            try
            {
                // The scenario duration matches the ledger lifetime, so the scenario and the entry
                // end at about the same time.
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                    p, scenario, OVERRIDE_DURATION_MS, true);
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Celebration: social scenarios. Celebration mood → cohort LOOKS celebratory.
        /// </summary>
        private static bool ApplyCelebration(Ped p)
        {
            string scenario = CELEBRATION_SCENARIOS[_rng.Next(CELEBRATION_SCENARIOS.Length)];
            try
            {
                // 28 s, slightly shorter than the 30 s ledger entry.
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                    p, scenario, 28000, true);
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Police pressure: ambient apprehension. NPCs take a dealer-pose scenario,
        /// then walk away from the player.
        /// </summary>
        private static bool ApplyPolicePressure(Ped p, Ped player)
        {
            try
            {
                // The 8 s pose matches the scheduling delay below, so the walk-away starts as the
                // pose ends.
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                    p, "WORLD_HUMAN_DRUG_DEALER", 8000, true);
            }
            catch { return false; }
            // After the pose, walk the ped away from the player to a sidewalk-snapped spot.
            int handle = 0;
            // If the handle cannot be read, the pose stands alone and the apply still counts as a
            // success.
            try { handle = p.Handle; } catch { return true; }
            // Captures the handle and the player; the ped is looked up again after the delay
            // because it may no longer exist.
            OtbMainThread.ScheduleIn(8000, new Action(() =>
            {
                try
                {
                    Ped ped = Entity.FromHandle(handle) as Ped;
                    if (ped == null || !ped.Exists()) return;
                    if (ped.IsDead) return;
                    // Clears the pose before issuing the walk, as TryApplyMoodScenario does before
                    // dispatch.
                    try { ped.Task.ClearAll(); } catch { }
                    try
                    {
                        Vector3 dir = ped.Position - player.Position;
                        dir.Z = 0;
                        // The walk is 25 m at move rate 1.25, against 30 m at 1.35 in the fear
                        // walk-away.
                        try { dir = dir.Normalized * 25f; } catch { }

                        Vector3 safeSpot = OtbPedRealism.SnapToSidewalk(ped.Position + dir, 15f);
                        ped.Task.FollowNavMeshTo(safeSpot, null, -1, 0.25f, 0, 40000.0f);

                        try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ped, 1.25f); }
                        catch { }
                    }
                    catch { }
                }
                catch { }
            }));
            return true;
        }

        /// <summary>
        /// Instability: loitering scenarios. Must be calm enough to sustain minutes.
        /// </summary>
        private static bool ApplyInstability(Ped p)
        {
            // A 22 s loitering scenario, ending before the 30 s ledger entry expires.
            string scenario = INSTABILITY_SCENARIOS[_rng.Next(INSTABILITY_SCENARIOS.Length)];
            try
            {
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                    p, scenario, 22000, true);
            }
            catch { return false; }
            return true;
        }

        // ── Diagnostic ────────────────────────────────────────────────────
        public static string DiagSummary()
        {
            // Reports ledger occupancy against the cap, for example "active=3/8".
            try { return "active=" + _active.Count.ToString() + "/" + MAX_ACTIVE_OVERRIDES.ToString(); }
            catch { return "?"; }
        }
    }
}
