/*
 * Stages delayed crime scenes at body locations. QueueScene records a candidate after severity and
 * dedup checks. OnTick is throttled and gated, and fires at most one scene at a time once its
 * random delay has passed and the player is within view range. A fired scene gets guards, an
 * ambulance with a medic driving in, a cordon and a blip; Advance then walks it through medic
 * arrival, tending, the detective and coroner stage and body pickup on elapsed wall-clock time.
 * Every method shares one static list of scenes: Despawn releases a scene's entities when it
 * expires or the player moves away, and Reset empties the list and clears the fire cooldown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// 2026-05-10: scene manager.
    /// Player-requested expansion: crime scenes for major body events should
    /// ALSO include detectives, a coroner van/body pickup, and a Weazel News
    /// live van. This manager decides WHEN to fire those visual scenes (so
    /// they don't all stack on every kill): queued from OtbPostKillAftermath
    /// for severity &gt;= 2 events, with a per-tick policy gate, dedup, decay,
    /// and a per-scene single coroner/Weazel spawn.
    ///
    /// State machine (after fire):
    ///   Spawned  -> EMS arrives  -> Investigating -> Body pickup -> Decaying
    /// Each scene entry is bounded by ACTIVE_WINDOW (240 s default) and is
    /// despawned on expiry or when the player moves away.
    /// </summary>
    internal static class OtbCrimeSceneManager
    {
        /// <summary>
        /// Fire delays, the active window, the stale margin and the cooldown are compared against
        /// Game.GameTime, while TICK_INTERVAL_MS is checked against Environment.TickCount; all
        /// values are in milliseconds.
        /// </summary>
        private const int FIRE_DELAY_MIN_MS = 18000;
        private const int FIRE_DELAY_MAX_MS = 45000;
        private const int ACTIVE_WINDOW_MS = 240000;
        /// <summary>
        /// An armed scene that never fired is discarded once game time passes its expiry plus this
        /// margin, which is 360 s after its planned fire time.
        /// </summary>
        private const int STALE_DROP_MS = 120000;
        private const int TICK_INTERVAL_MS = 2000;
        private const int MAX_ACTIVE = 1; // only ONE crime scene at a time.
        /// <summary>
        /// Minimum game time between two firings, counted from the last SpawnScene call whether or
        /// not that scene still exists.
        /// </summary>
        private const int COOLDOWN_MS = 90000;
        // dedup window
        private const float DEDUP_DIST = 20f;
        // despawn radius
        private const float DESPAWN_DIST = 140f;
        /// <summary>
        /// A ripe scene fires only while the player is between 8 units and this many units from the
        /// anchor.
        /// </summary>
        private const float SEE_FORM_DIST = 150f;
        // per-scene visual spawn counts
        private const int GUARD_COUNT = 3;
        /// <summary>
        /// Caps the number of recorded body positions and therefore BodyCount, which drives the
        /// guard, detective and pickup counts.
        /// </summary>
        private const int MAX_BODY_SPOTS = 6;

        /// <summary>
        /// One queued or live scene. QueueScene and SpawnScene write its fields, and OnTick,
        /// Advance and Despawn read them.
        /// </summary>
        private sealed class PendingScene
        {
            /// <summary>
            /// Starts as the reported body position. SpawnScene replaces it with the snapped safe
            /// coordinate, so every later distance check uses the snapped point.
            /// </summary>
            public Vector3 SceneAnchor;
            /// <summary>
            /// Game-time instant after which OnTick may fire the scene. ExpiresAtGameTime is set to
            /// this plus ACTIVE_WINDOW_MS, so a scene held back by the gates has less active time
            /// left once it fires.
            /// </summary>
            public int FireAtGameTime;
            public int ExpiresAtGameTime;
            public int State; // 0=armed,1=spawned,2=arrived,3=tending,4=investigating,5=body_picked
            /// <summary>
            /// Environment.TickCount when the current state was entered; Advance subtracts it from
            /// the tick value passed in by OnTick to time each step.
            /// </summary>
            public int StateAtMs;
            /// <summary>
            /// Native handles; zero means nothing was created for that role.
            /// </summary>
            public int MedicHandle;
            public int AmbulanceHandle;
            public int CoronerHandle;
            public int CoronerVanHandle;
            /// <summary>
            /// Despawn deletes the blip outright, whereas spawned entities are only released.
            /// </summary>
            public int BlipHandle;
            /// <summary>
            /// These latches keep OtbCrimeScene.Spawn, SpawnPostEmsScene and SpawnCoroner to one
            /// run per scene.
            /// </summary>
            public bool CordonRequested;
            public bool ExtendedVisualsSpawned;
            public bool CoronerRequested;
            /// <summary>
            /// Number of distinct dead bodies found at queue time, from 1 up to MAX_BODY_SPOTS.
            /// </summary>
            public int BodyCount = 1;
            /// <summary>
            /// Every entity Despawn must release: guards, medic, ambulance, detectives, coroner and
            /// coroner van.
            /// </summary>
            public readonly List<int> SpawnedHandles = new List<int>();
            public readonly List<Vector3> BodySpots = new List<Vector3>();
        }

        /// <summary>
        /// Holds both armed and live scenes. OnTick walks it backwards so that removal by index is
        /// safe.
        /// </summary>
        private static readonly List<PendingScene> pending = new List<PendingScene>();
        /// <summary>
        /// Environment.TickCount of the last pass that got through the throttle; 0 means none yet,
        /// which lets the first call through.
        /// </summary>
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// Game time of the last firing; 0 disables the cooldown check, and Reset sets it back to
        /// 0.
        /// </summary>
        private static int _lastSceneFiredAtGT = 0;
        /// <summary>
        /// When false, QueueScene ignores new events and OnTick does nothing, so queued or live
        /// scenes stay untouched until the manager is re-enabled or reset.
        /// </summary>
        public static bool Enabled = true;

        public static void LoadFromIni(ScriptSettings ini)
        {
            // A null settings object or a failed read leaves Enabled at its current value; a
            // missing key yields true.
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("CRIME_SCENE", "MANAGER_ON", true); }
            catch { }
        }

        /// <summary>
        /// Called by OtbPostKillAftermath (post-verified-kill) when severity
        /// warrants extended visual staging.
        /// </summary>
        public static void QueueScene(Vector3 bodyPos, string zone, int severity)
        {
            // The whole body is wrapped, so a failure in any dependency silently drops the event.
            try
            {
                // Vector3.Zero is treated as "no position".
                if (!Enabled || bodyPos == Vector3.Zero) return;
                // A low-severity event is still queued when the body tally already shows a cop or
                // gang kill, or when at least two dead peds lie within DEDUP_DIST of the body;
                // otherwise it is dropped.
                if (severity < 2)
                {
                    bool evidenceAlreadyAccounted = false;
                    try { evidenceAlreadyAccounted = OtbBodyCount.CopKills > 0 || OtbBodyCount.TotalGangKills > 0; }
                    catch { }
                    if (!evidenceAlreadyAccounted) evidenceAlreadyAccounted = DeadClusterNear(bodyPos);
                    if (!evidenceAlreadyAccounted) return;
                }
                // dedup
                foreach (PendingScene s in pending)
                    if (s.SceneAnchor.DistanceTo(bodyPos) < DEDUP_DIST) return;
                // A body within 25 units of any detective case's scene is also skipped. If the
                // case lookup throws, the event goes ahead as if no case matched.
                try
                {
                    foreach (OtbDetectiveCases.Case c in OtbDetectiveCases.AllCases())
                    {
                        if (c == null) continue;
                        if (c.ScenePos.DistanceTo(bodyPos) < 25f) return;
                    }
                }
                catch { }
                // Example: an event queued at game time 100000 with a 30000 ms delay gets FireAt
                // 130000 and ExpiresAt 370000.
                int now = Game.GameTime;
                List<Vector3> bodySpots = FindDeadBodySpots(bodyPos);
                // Random.Next excludes its upper bound, so the delay ranges from 18000 to 44999
                // ms.
                int fireDelay = LSL.rnd.Next(FIRE_DELAY_MIN_MS, FIRE_DELAY_MAX_MS);
                int fireAt = now + fireDelay;
                pending.Add(new PendingScene
                {
                    SceneAnchor = bodyPos,
                    FireAtGameTime = fireAt,
                    ExpiresAtGameTime = fireAt + ACTIVE_WINDOW_MS,
                    BodyCount = Math.Max(1, bodySpots.Count),
                    State = 0
                });
                // The entry just added is the last element of the list, so the body positions are
                // copied into it there.
                try { pending[pending.Count - 1].BodySpots.AddRange(bodySpots); }
                catch { }
                try
                {
                    OtbCrashTrail.Log("CrimeScene.queued",
                        "sev=" + severity + " bodies=" + Math.Max(1, bodySpots.Count) + " fireIn="
                        + (fireAt - now) + "ms");
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Collects positions of dead peds within 28 units, skipping any closer than 1.4 units to a
        /// position already kept and stopping at MAX_BODY_SPOTS. If none qualify or the lookup
        /// fails, the queued position itself is returned, so the list is never empty.
        /// </summary>
        private static List<Vector3> FindDeadBodySpots(Vector3 pos)
        {
            List<Vector3> spots = new List<Vector3>();
            try
            {
                Ped[] peds = null;
                try { peds = World.GetNearbyPeds(pos, 28f); }
                catch { }
                if (peds != null)
                {
                    foreach (Ped p in peds)
                    {
                        if (p == null) continue;
                        try
                        {
                            if (!p.Exists() || !OtbKillMethod.IsActuallyDead(p)) continue;
                            Vector3 bp = p.Position;
                            bool dup = false;
                            foreach (Vector3 existing in spots)
                                if (existing.DistanceTo(bp) < 1.4f) { dup = true; break; }
                            if (!dup) spots.Add(bp);
                            if (spots.Count >= MAX_BODY_SPOTS) break;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            if (spots.Count == 0) spots.Add(pos);
            return spots;
        }

        /// <summary>
        /// True only when at least two dead peds lie within DEDUP_DIST of the position; a failed
        /// lookup yields false.
        /// </summary>
        private static bool DeadClusterNear(Vector3 pos)
        {
            try
            {
                Ped[] peds = null;
                try { peds = World.GetNearbyPeds(pos, DEDUP_DIST); }
                catch { }
                if (peds == null) return false;
                int deadCount = 0;
                foreach (Ped p in peds)
                {
                    if (p == null) continue;
                    try
                    {
                        if (!p.Exists()) continue;
                        if (!OtbKillMethod.IsActuallyDead(p)) continue;
                        deadCount++;
                    }
                    catch { }
                }
                return deadCount >= 2;
            }
            catch { return false; }
        }

        /// <summary>
        /// Per-tick body. State machine + spawn/despawn. Throttled to
        /// TICK_INTERVAL_MS internally.
        /// </summary>
        public static void OnTick()
        {
            try
            {
                if (!Enabled) return;
                if (pending.Count == 0) return;
                // The throttle uses the wall clock and allows at most one pass every 2 s.
                int now = Environment.TickCount;
                if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
                _lastTickAtMs = now;
                // These gates run after the throttle stamp, so a blocked pass still waits the full
                // interval before the next try. While any gate holds, nothing fires, advances or
                // despawns; a gate that throws is ignored.
                try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; }
                catch { }
                try { if (OtbCombatPressure.IsHot()) return; }
                catch { }
                try { if (PremiumLiveDialog.IsConversationActive()) return; }
                catch { }
                int gameNow = Game.GameTime;
                Ped playerPed = LSL.player?.Character;
                // With no player ped the position stays Zero, but the distance despawn and the
                // fire checks are both skipped in that case.
                Vector3 playerPos = playerPed != null ? playerPed.Position : Vector3.Zero;

                // Counted once before the loop and bumped when a scene fires. With MAX_ACTIVE at
                // 1, nothing new fires while any scene is live.
                int activeCount = 0;
                foreach (PendingScene s in pending)
                    if (s.State >= 1) activeCount++;

                // Walking backwards means RemoveAt does not shift the entries still to be visited.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    PendingScene s = pending[i];
                    // expired -> despawn
                    if (s.State >= 1 && gameNow > s.ExpiresAtGameTime)
                    {
                        // Only fired scenes expire here; armed ones are covered by the stale drop
                        // below.
                        Despawn(s);
                        pending.RemoveAt(i);
                        continue;
                    }
                    // Moving beyond DESPAWN_DIST from the anchor ends a fired scene at once. If
                    // the distance call throws, the 9999 default counts as out of range.
                    if (s.State >= 1 && playerPed != null)
                    {
                        float playerDist = 9999f;
                        try { playerDist = s.SceneAnchor.DistanceTo(playerPos); }
                        catch { }
                        if (playerDist > DESPAWN_DIST)
                        {
                            Despawn(s);
                            pending.RemoveAt(i);
                            continue;
                        }
                    }
                    // stale drop -- unfired queue entries past overdelay
                    if (s.State == 0 && gameNow > (s.ExpiresAtGameTime + STALE_DROP_MS))
                    {
                        // Example: a scene planned to fire at game time 130000 that never fired is
                        // dropped after 490000.
                        pending.RemoveAt(i);
                        continue;
                    }
                    // fire when ripe
                    if (s.State == 0)
                    {
                        // Each failed gate keeps the entry armed for a later tick. Every path
                        // through this branch leaves the iteration, so Advance only ever sees
                        // fired scenes.
                        if (gameNow < s.FireAtGameTime) continue;
                        if (activeCount >= MAX_ACTIVE) continue;
                        if (_lastSceneFiredAtGT != 0 && gameNow - _lastSceneFiredAtGT < COOLDOWN_MS) continue;
                        if (playerPed == null) continue;
                        float d = 9999f;
                        try { d = s.SceneAnchor.DistanceTo(playerPos); }
                        catch { }
                        if (d > SEE_FORM_DIST) continue;      // form when visible
                        if (d < 8f) continue;                 // not while standing on top
                        // If the quota call throws, the catch falls through and the scene spawns
                        // anyway.
                        try { if (!OtbSpawnQuota.TryClaim("crimescene")) continue; } catch { }
                        SpawnScene(s);
                        // The cooldown and the active count are updated right after SpawnScene
                        // returns, whatever it managed to create.
                        _lastSceneFiredAtGT = gameNow;
                        activeCount++;
                        // Leaving the loop here means scenes at lower indexes are neither checked
                        // for expiry nor advanced until the next pass.
                        break; // one spawn per s tick
                    }
                    // advance state for spawned scenes
                    try { Advance(s, now); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("CrimeScene.adv.ex", ex.Message); } catch { } }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the first stage: a guard ring, an ambulance whose medic drives in, the cordon and
        /// a blip. It then marks the scene fired (State 1) and stamps StateAtMs. Each piece is
        /// created on its own, so a failed model load or native call only drops that piece.
        /// </summary>
        private static void SpawnScene(PendingScene s)
        {
            try
            {
                // 1) Snap to a safe ped coordinate and post armed police
                //    guards in a ring around the anchor.
                Vector3 anchor = s.SceneAnchor;
                try
                {
                    OutputArgument z = new OutputArgument();
                    // The anchor is replaced by the native's safe ped coordinate only when that
                    // result is non-zero and within 25 units; otherwise the original position is
                    // kept.
                    if (Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED,
                        anchor.X, anchor.Y, anchor.Z, true, z, 16))
                    {
                        Vector3 ground = z.GetResult<Vector3>();
                        if (ground != Vector3.Zero && ground.DistanceTo(anchor) < 25f) anchor = ground;
                    }
                }
                catch { }
                int bodyCount = Math.Max(1, s.BodyCount);
                // Guard count is GUARD_COUNT plus one per extra body, capped at 6, and the ring
                // radius grows by 0.9 per extra body up to 9. Example: 3 bodies give 5 guards on a
                // 6.3-unit ring, and 6 bodies give 6 guards on a 9-unit ring.
                int staticBodies = Math.Min(6, GUARD_COUNT + Math.Max(0, bodyCount - 1));
                float ring = Math.Min(9f, 4.5f + Math.Max(0, bodyCount - 1) * 0.9f);
                for (int i = 0; i < staticBodies; i++)
                {
                    // Guards are evenly spaced; with 5 guards the angular step is 72 degrees.
                    double ang = i * (Math.PI * 2.0 / staticBodies);
                    Vector3 pos = anchor + new Vector3((float)(Math.Cos(ang) * ring), (float)(Math.Sin(ang) * ring), 0f);
                    // SpawnPed may block the script while the model loads; a null result just
                    // skips that guard.
                    Ped guard = SpawnPed(PedHash.Cop01SMY, pos);
                    if (guard == null) continue;
                    try { guard.IsPersistent = true; } catch { }
                    try { Function.Call(Hash.SET_PED_AS_COP, guard, true); } catch { }
                    try { guard.Weapons.Give(WeaponHash.Pistol, 100, false, true); } catch { }
                    try { OtbPedRealism.GuardThisSpot(guard, 6f); } catch { }
                    try { s.SpawnedHandles.Add(guard.Handle); }
                    catch { }
                }
                // 2) EMS van parked at the cordon edge + medic ped walking in
                try
                {
                    // The ambulance starts about 45 units out. When the native finds a vehicle
                    // node it is moved onto that node, so it arrives by road.
                    Vector3 emsSpawn = anchor.Around(45f);
                    try
                    {
                        OutputArgument og = new OutputArgument();
                        if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE,
                            emsSpawn.X, emsSpawn.Y, emsSpawn.Z, og, 1, 3f, 0f))
                        {
                            Vector3 road = og.GetResult<Vector3>();
                            if (road != Vector3.Zero) emsSpawn = road;
                        }
                    }
                    catch { }
                    Vehicle emsVan = null;
                    try
                    {
                        Model ambMod = new Model(VehicleHash.Ambulance);
                        // Without a loaded model no van or medic is created and MedicHandle stays
                        // 0, so Advance falls back on its 35 s timeout.
                        if (ambMod.Request(1500) && ambMod.IsLoaded)
                        {
                            emsVan = World.CreateVehicle(ambMod, emsSpawn, 0f);
                            ambMod.MarkAsNoLongerNeeded();
                        }
                    }
                    catch { }
                    if (emsVan != null && emsVan.Exists())
                    {
                        try { emsVan.IsPersistent = true; emsVan.IsSirenActive = true; } catch { }
                        try { s.AmbulanceHandle = emsVan.Handle; } catch { }
                        Ped medic = null;
                        try
                        {
                            Model mdl = new Model("s_m_m_paramedic_01");
                            if (mdl.Request(1500) && mdl.IsLoaded)
                            {
                                medic = World.CreatePed(mdl, emsSpawn, 0f);
                                mdl.MarkAsNoLongerNeeded();
                            }
                        }
                        catch { }
                        if (medic != null && medic.Exists())
                        {
                            try { medic.IsPersistent = true; }
                            catch { }
                            try
                            {
                                // Seat -1 is the driver seat, so the medic drives the ambulance
                                // himself.
                                Function.Call(Hash.SET_PED_INTO_VEHICLE, medic, emsVan, -1);
                            }
                            catch { }
                            try
                            {
                                // Drives toward the anchor at speed 18 with a stop distance of 12,
                                // the same radius Advance treats as arrival.
                                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
                                    medic,
                                    emsVan,
                                    anchor.X, anchor.Y, anchor.Z,
                                    18f, 786603, 12f);
                            }
                            catch { }
                            try { s.MedicHandle = medic.Handle; }
                            catch { }
                            try { s.SpawnedHandles.Add(medic.Handle); }
                            catch { }
                        }
                        try { s.SpawnedHandles.Add(emsVan.Handle); }
                        catch { }
                    }
                }
                catch { }
                // 3) Cordon -- delegate to existing crime scene system for
                //    yellow tape ring.
                if (!s.CordonRequested)
                {
                    try { OtbCrimeScene.Spawn(anchor); }
                    catch { }
                    // The flag is set even when Spawn threw, so the cordon is attempted only once
                    // per scene.
                    s.CordonRequested = true;
                }
                // 4) Map blip
                try
                {
                    // Only the blip handle is stored, so that Despawn can delete it.
                    Blip blp = World.CreateBlip(anchor);
                    try { blp.Color = BlipColor.Red; } catch { }
                    try { blp.Scale = 0.85f; } catch { }
                    try { blp.IsShortRange = true; } catch { }
                    try
                    {
                        Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING");
                        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "Crime Scene");
                        Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, blp);
                    }
                    catch { }
                    s.BlipHandle = blp.Handle;
                }
                catch { }
                // Stored once spawning is done, so expiry, despawn and every later stage measure
                // from the snapped anchor.
                s.SceneAnchor = anchor;
                s.State = 1;
                // From here on, stage timing uses Environment.TickCount rather than the game-time
                // stamps.
                s.StateAtMs = Environment.TickCount;
                try
                {
                    UI.Notify(bodyCount > 1
                        ? "~b~Mass-casualty crime scene forming nearby."
                        : "~b~A crime scene is forming nearby.");
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrimeScene.spawn.ex", ex.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Moves a fired scene forward at most one state per call, comparing nowMs against
        /// StateAtMs; because OnTick runs about every 2 s, each wait is rounded up to that
        /// granularity. State 5 has no branch, so the scene idles until OnTick expires or despawns
        /// it.
        /// </summary>
        private static void Advance(PendingScene s, int nowMs)
        {
            // State 1 -> 2: medic reaches scene OR 35s timeout
            if (s.State == 1)
            {
                // GetPed returns null for a dead or missing medic, so without a living medic only
                // the 35 s timeout moves the scene on.
                Ped medic = GetPed(s.MedicHandle);
                bool arrived = false;
                try
                {
                    if (medic != null)
                        arrived = medic.Position.DistanceTo(s.SceneAnchor) < 12f;
                }
                catch { }
                if (arrived || (nowMs - s.StateAtMs) > 35000)
                {
                    if (medic != null)
                    {
                        // On timeout the medic is told to leave the vehicle wherever he is, which
                        // may be short of the scene.
                        try { medic.Task.LeaveVehicle(); }
                        catch { }
                    }
                    s.State = 2;
                    s.StateAtMs = nowMs;
                }
            }
            // State 2 -> 3: after ~3s the medic turns to the scene and
            // tends to the dead.
            else if (s.State == 2)
            {
                if ((nowMs - s.StateAtMs) > 3000)
                {
                    Ped medic = GetPed(s.MedicHandle);
                    if (medic != null)
                    {
                        try
                        {
                            Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD,
                                medic,
                                s.SceneAnchor.X, s.SceneAnchor.Y, s.SceneAnchor.Z,
                                2000);
                        }
                        catch { }
                        try
                        {
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                medic, "CODE_HUMAN_MEDIC_TEND_TO_DEAD", 0, true);
                        }
                        catch { }
                    }
                    s.State = 3;
                    s.StateAtMs = nowMs;
                }
            }
            // State 3 -> 4: investigation window. Detectives/coroner/Weazel
            // is the "more news coverage" beat — scene idles while they work.
            else if (s.State == 3)
            {
                if ((nowMs - s.StateAtMs) > 14000)
                {
                    // SpawnPostEmsScene also checks its own flag, so even a repeated call would
                    // not spawn a second set.
                    SpawnPostEmsScene(s);
                    s.State = 4;
                    s.StateAtMs = nowMs;
                }
            }
            else if (s.State == 4)
            {
                if ((nowMs - s.StateAtMs) > 22000)
                {
                    // After EMS treatment + investigation delay, the coroner
                    // takes custody of the bodies and hauls them off. Release
                    // each NPC body near the anchor — gives the player a
                    // visible "bodies are gone" beat.
                    TryBodyPickup(s);
                    s.State = 5;
                    s.StateAtMs = nowMs;
                }
            }
        }

        /// <summary>
        /// Runs the detective and coroner stage once per scene. It hands the anchor, zone label and
        /// a description to OtbWorldVisuals.SpawnCrimeScene, then adds this manager's own
        /// detectives and coroner. The flag is set before anything spawns, so a failure part-way is
        /// not retried.
        /// </summary>
        private static void SpawnPostEmsScene(PendingScene s)
        {
            try
            {
                if (s.ExtendedVisualsSpawned) return;
                s.ExtendedVisualsSpawned = true;
                // Stays empty when the zone lookup throws or returns null.
                string zName = "";
                try { zName = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(s.SceneAnchor) ?? ""; }
                catch { }
                // 1) Detective cluster + Weazel news van (canonical spawn)
                try
                {
                    // More than one body selects the mass-casualty description; a single body is
                    // described as a homicide.
                    OtbWorldVisuals.SpawnCrimeScene(s.SceneAnchor, zName, s.BodyCount > 1 ? "mass casualty shooting" : "homicide");
                }
                catch { }
                // 2) Detectives, then coroner van + dedicated coroner ped
                SpawnDetectives(s);
                SpawnCoroner(s);
                try
                {
                    UI.Notify(s.BodyCount > 1
                        ? "~b~LSPD:~s~ detectives, coroner, and Weazel are setting a mass-casualty perimeter."
                        : "~b~LSPD:~s~ detectives and coroner are taking over the scene.");
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrimeScene.postEms.ex", ex.Message); }
                catch { }
            }
        }

        private static void SpawnDetectives(PendingScene s)
        {
            try
            {
                // Two detectives plus one per extra body, capped at 4. Example: 1 body gives 2
                // detectives; 3 or more bodies give 4.
                int detectiveCount = Math.Min(4, 2 + Math.Max(0, s.BodyCount - 1));
                for (int i = 0; i < detectiveCount; i++)
                {
                    double ang = (Math.PI * 2 * i) / detectiveCount;
                    // The radius grows one unit per index (3.5, 4.5, 5.5, 6.5), so detectives
                    // stand at staggered distances as well as angles.
                    Vector3 pos = s.SceneAnchor + new Vector3((float)Math.Cos(ang) * (3.5f + i), (float)Math.Sin(ang) * (3.5f + i), 0f);
                    // Even indexes use one model and the investigate scenario; odd indexes use
                    // another model and the paparazzi scenario. If the named model fails, the cop
                    // model used for guards is tried instead.
                    Ped det = SpawnNamedPed((i % 2) == 0 ? "s_m_m_highsec_01" : "s_m_m_fiboffice_02", Ground(pos));
                    if (det == null) det = SpawnPed(PedHash.Cop01SMY, Ground(pos));
                    if (det == null) continue;
                    try
                    {
                        det.IsPersistent = true;
                        // BlockPermanentEvents keeps them on their scenario rather than reacting
                        // to world events.
                        det.BlockPermanentEvents = true;
                    }
                    catch { }
                    try { Function.Call(Hash.SET_PED_AS_COP, det, true); }
                    catch { }
                    try
                    {
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD,
                            det, s.SceneAnchor.X, s.SceneAnchor.Y, s.SceneAnchor.Z,
                            2000);
                    }
                    catch { }
                    try
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                            det, ((i % 2) == 0 ? "CODE_HUMAN_POLICE_INVESTIGATE" : "WORLD_HUMAN_PAPARAZZI"), 0, true);
                    }
                    catch { }
                    try { s.SpawnedHandles.Add(det.Handle); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Spawns the coroner van and coroner once per scene, sends the coroner walking to the
        /// anchor, and records both handles for TryBodyPickup and Despawn.
        /// </summary>
        private static void SpawnCoroner(PendingScene s)
        {
            try
            {
                if (s.CoronerRequested) return;
                s.CoronerRequested = true;
                Vector3 nodePos;
                float heading;
                // Looks for a road node 22 to 55 units away. When none is found, the van goes to a
                // random point about 24 units out with heading 0.
                nodePos = FindRoadNodeNear(s.SceneAnchor, 22f, 55f, out heading);
                if (nodePos == Vector3.Zero) nodePos = s.SceneAnchor.Around(24f);
                Vehicle van = null;
                try
                {
                    Model vanMod = new Model("speedo");
                    if (vanMod.Request(1500) && vanMod.IsLoaded)
                    {
                        van = World.CreateVehicle(vanMod, nodePos, heading);
                        vanMod.MarkAsNoLongerNeeded();
                    }
                }
                catch { }
                if (van != null && van.Exists())
                {
                    try { van.IsPersistent = true; }
                    catch { }
                    try
                    {
                        Function.Call(Hash.SET_VEHICLE_COLOURS, van, 111, 0);
                    }
                    catch { }
                    try
                    {
                        s.CoronerVanHandle = van.Handle;
                        s.SpawnedHandles.Add(s.CoronerVanHandle);
                    }
                    catch { }
                }
                // The coroner is placed 1.8 units along HeadingRight of the node heading, beside
                // the van; if the doctor model fails, a paramedic model is tried. The coroner is
                // spawned even when the van was not.
                Ped coroner = SpawnNamedPed("s_m_m_doctor_01", nodePos + HeadingRight(heading) * 1.8f);
                if (coroner == null) coroner = SpawnNamedPed("s_m_m_paramedic_01", nodePos + HeadingRight(heading) * 1.8f);
                if (coroner != null && coroner.Exists())
                {
                    try
                    {
                        coroner.IsPersistent = true;
                        coroner.BlockPermanentEvents = true;
                    }
                    catch { }
                    try
                    {
                        s.CoronerHandle = coroner.Handle;
                        s.SpawnedHandles.Add(s.CoronerHandle);
                    }
                    catch { }
                    try
                    {
                        // Walks at speed 1.2 with a 12000 ms timeout and a 1.2-unit stopping
                        // range.
                        Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                            coroner, s.SceneAnchor.X, s.SceneAnchor.Y, s.SceneAnchor.Z,
                            1.2f, 12000, 1.2f, false, 0f);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Final stage. The coroner, dead or alive, is turned to the anchor and set tending; then
        /// up to BodyCount dead peds near the anchor are released to the engine and the number
        /// released is reported.
        /// </summary>
        private static void TryBodyPickup(PendingScene s)
        {
            try
            {
                Ped coroner = GetAnyPed(s.CoronerHandle);
                if (coroner != null)
                {
                    try
                    {
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD,
                            coroner, s.SceneAnchor.X, s.SceneAnchor.Y, s.SceneAnchor.Z,
                            1800);
                    }
                    catch { }
                    try
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                            coroner, "CODE_HUMAN_MEDIC_TEND_TO_DEAD", 0, true);
                    }
                    catch { }
                }
                // Mark nearby dead bodies (up to the scene's body count) as
                // no-longer-needed so the engine garbage-collects them as soon
                // as they're off-screen.
                // We do NOT delete() them — that creates the visible "popping"
                // artefact. By the time the player gets close enough to see
                // them, they're usually already gone.
                int removed = 0;
                Ped[] nearbyPeds = null;
                try { nearbyPeds = World.GetNearbyPeds(s.SceneAnchor, 32f); }
                catch { }
                if (nearbyPeds != null)
                {
                    foreach (Ped rp in nearbyPeds)
                    {
                        if (rp == null) continue;
                        try
                        {
                            if (!rp.Exists()) continue;
                            if (!OtbKillMethod.IsActuallyDead(rp)) continue;
                            if (rp.Position.DistanceTo(s.SceneAnchor) > 32f) continue;
                            rp.MarkAsNoLongerNeeded();
                            removed++;
                            // The cap is BodyCount clamped to 1..6. Example: BodyCount 3 releases
                            // at most three dead peds, in the order the search returned them.
                            if (removed >= Math.Max(1, Math.Min(6, s.BodyCount))) break;
                        }
                        catch { }
                    }
                }
                try
                {
                    // A count of 1 or less, including zero, uses the singular message.
                    UI.Notify("~b~Coroner:~s~ " + (removed > 1 ? removed.ToString() + " bodies logged for transport." : "body logged for transport."));
                }
                catch { }
                try { OtbCrashTrail.Log("CrimeScene.coroner.pickup", "removed=" + removed + " bodies=" + s.BodyCount); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the scene's blip if it still exists and marks each recorded handle as no longer
        /// needed. It does not touch the pending list; callers remove the entry themselves.
        /// </summary>
        private static void Despawn(PendingScene s)
        {
            try
            {
                if (s.BlipHandle != 0)
                {
                    Blip b = new Blip(s.BlipHandle);
                    if (b.Exists()) b.Delete();
                }
            }
            catch { }
            // Mark all spawn entities as no-longer-needed and let the engine
            // garbage-collect them out of frame. Per clear-protocol we do NOT
            // delete() ambient bystander peds — that creates visible "popping"
            // when the player walks past the area.
            foreach (int h in s.SpawnedHandles)
            {
                try
                {
                    // Handles that no longer resolve to an existing entity are skipped.
                    Entity e = Entity.FromHandle(h);
                    if (e != null && e.Exists()) e.MarkAsNoLongerNeeded();
                }
                catch { }
            }
        }

        /// <summary>
        /// Sweep-on-clear. Removes every pending scene + visual without the
        /// per-frame fade.
        /// </summary>
        public static void Reset()
        {
            // Releases every scene's entities, empties the queue and clears the fire cooldown so
            // the next ripe scene can fire at once. The tick throttle stamp is left as it is.
            try
            {
                foreach (PendingScene s in pending) Despawn(s);
            }
            catch { }
            pending.Clear();
            _lastSceneFiredAtGT = 0;
        }

        public static void Wipe()
        {
            // Behaves exactly like Reset.
            Reset();
        }

        /// <summary>
        /// Loads a ped model and creates the ped at the exact position given. If Request(1500) does
        /// not succeed, it polls up to 30 more times with Script.Wait(20), roughly another 600 ms
        /// during which this script yields. Returns null when the model never loads or creation
        /// throws.
        /// </summary>
        private static Ped SpawnPed(PedHash hash, Vector3 pos)
        {
            try
            {
                Model mdl = new Model(hash);
                if (!mdl.Request(1500))
                {
                    int safety = 0;
                    while (!mdl.IsLoaded && safety < 30) { Script.Wait(20); safety++; }
                }
                if (!mdl.IsLoaded) { try { mdl.MarkAsNoLongerNeeded(); } catch { } return null; }
                Ped p = World.CreatePed(mdl, pos);
                try { mdl.MarkAsNoLongerNeeded(); } catch { }
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Loads the model the same way as SpawnPed but by name, and runs the position through
        /// Ground, so callers that already grounded it ground it twice.
        /// </summary>
        private static Ped SpawnNamedPed(string modelName, Vector3 pos)
        {
            try
            {
                Model mdl = new Model(modelName);
                if (!mdl.Request(1500))
                {
                    int safety = 0;
                    while (!mdl.IsLoaded && safety < 30) { Script.Wait(20); safety++; }
                }
                if (!mdl.IsLoaded) { try { mdl.MarkAsNoLongerNeeded(); } catch { } return null; }
                Ped p = World.CreatePed(mdl, Ground(pos));
                try { mdl.MarkAsNoLongerNeeded(); } catch { }
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries up to 10 random points on a ring between minDist and maxDist around center, asking
        /// for the closest vehicle node with heading at each. The first non-zero node is grounded
        /// and returned along with its heading; if every probe fails, the result is Vector3.Zero
        /// with heading 0.
        /// </summary>
        private static Vector3 FindRoadNodeNear(Vector3 center, float minDist, float maxDist, out float heading)
        {
            heading = 0f;
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    float ang = (float)(LSL.rnd.NextDouble() * Math.PI * 2);
                    // The distance is uniform within the ring; with 22 and 55, a draw of 0.5 gives
                    // 38.5 units.
                    float dist = minDist + (float)LSL.rnd.NextDouble() * (maxDist - minDist);
                    Vector3 probe = center + new Vector3((float)Math.Cos(ang) * dist, (float)Math.Sin(ang) * dist, 0f);
                    OutputArgument postion = new OutputArgument();
                    OutputArgument nodeHeading = new OutputArgument();
                    bool found = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        probe.X, probe.Y, probe.Z, postion, nodeHeading, 1, 3f, 0);
                    Vector3 node = postion.GetResult<Vector3>();
                    if (!found || node == Vector3.Zero) continue;
                    heading = nodeHeading.GetResult<float>();
                    return Ground(node);
                }
            }
            catch { }
            return Vector3.Zero;
        }

        /// <summary>
        /// Probes ground height from 3 units above the point and accepts it only if it lies within
        /// 35 units of the original Z; otherwise the input is returned unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 pos)
        {
            try
            {
                OutputArgument z = new OutputArgument();
                bool ok = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD,
                    pos.X, pos.Y, pos.Z + 3f, z, false);
                if (ok)
                {
                    float gz = z.GetResult<float>();
                    if (Math.Abs(gz - pos.Z) < 35f) return new Vector3(pos.X, pos.Y, gz);
                }
            }
            catch { }
            return pos;
        }

        /// <summary>
        /// Adds 90 degrees to a heading in degrees and converts it to a flat unit vector, with sine
        /// as X and cosine as Y. Example: heading 0 gives (1, 0, 0), and heading 90 gives (0, -1,
        /// 0) up to rounding.
        /// </summary>
        private static Vector3 HeadingRight(float heading)
        {
            double h = (heading + 90f) * Math.PI / 180.0;
            return new Vector3((float)Math.Sin(h), (float)Math.Cos(h), 0f);
        }

        /// <summary>
        /// Returns the ped only when the handle resolves to an existing, living ped; used for the
        /// medic.
        /// </summary>
        private static Ped GetPed(int h)
        {
            try
            {
                Entity e = Entity.FromHandle(h);
                if (e is Ped p && p.Exists() && !p.IsDead) return p;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Like GetPed but also returns dead peds; used for the coroner.
        /// </summary>
        private static Ped GetAnyPed(int h)
        {
            try
            {
                Entity e = Entity.FromHandle(h);
                if (e is Ped p && p.Exists()) return p;
            }
            catch { }
            return null;
        }
    }
}
