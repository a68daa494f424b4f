/*
 * Counts player kills per map zone and turns them into timed ambient reactions around the player.
 * NotifyKill finds or creates a ZoneState keyed by the zone label of the kill position, raises its
 * kill count and flags it when the victim's backstory tier is Popular or Legend. OnTick passes
 * safe mode, combat pressure, its own 60 s throttle and a spawn quota, ages every zone's counters,
 * then reads only the zone the player stands in. From that state it may spawn a patrol car,
 * mourners, a news van or a rival car, each behind a per-zone cooldown stamp written only when the
 * spawn helper returns true.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia;
using RaldaLia.Compat;
using UI = RaldaLia.UI;

namespace RaldaLia
{
    // OTB-130 - Living Block.
    //
    // Reactive ambient: keeps per-zone recent-kill counters and reacts when the
    // block "feels it" after a player kill. OnTick runs one pass per 60s and
    // may spawn an extra patrol, mourners, a news van or a rival gang car in
    // the player's current zone, each on its own per-zone cooldown.
    //
    // Per-zone counter decays after 24 h of game time by resetting.
    internal static class OtbLivingBlock
    {
        /// <summary>
        /// Checked first in both NotifyKill and OnTick; when false, kills are not recorded and no
        /// ambient passes run.
        /// </summary>
        public static bool Enabled = true;
        private const int TICK_INTERVAL_MS = 60000;        // 60s environment tick (will be called via OnTick; throttled internally)
        /// <summary>
        /// Equals 86,400,000 ms, within int range; it is compared against differences of
        /// Game.GameTime values, unlike the cooldowns below.
        /// </summary>
        private const int RECENT_KILL_WINDOW_MS = 24 * 3600 * 1000; // 24 h of game time
        /// <summary>
        /// The four cooldowns are compared with Environment.TickCount differences: 300,000 ms for
        /// patrols, 240,000 for rival cars, 1,800,000 for news vans and 600,000 for mourners.
        /// </summary>
        private const int HOT_PATROL_COOLDOWN_MS = 5 * 60 * 1000;   // 5 min per zone
        private const int RIVAL_CIRCLING_COOLDOWN_MS = 4 * 60 * 1000;
        private const int NEWS_VAN_COOLDOWN_MS = 30 * 60 * 1000;
        private const int MEMORIAL_COOLDOWN_MS = 10 * 60 * 1000;

        /// <summary>
        /// Shared by every spawn helper for ring angles, distances, model picks and the 30% rival
        /// roll.
        /// </summary>
        private static readonly Random rng = new Random();

        /// <summary>
        /// Zero means no pass has run yet, so the first OnTick passes the throttle at once.
        /// </summary>
        private static int _lastTickAtMs = 0;

        /// <summary>
        /// Case-insensitive keys map labels that differ only in case to one state; entries are
        /// removed only by Reset, so a zone keeps its record after its counters decay.
        /// </summary>
        private static readonly Dictionary<string, ZoneState> _zones =
            new Dictionary<string, ZoneState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mutable per-zone record; OnTick edits it in place through the dictionary value.
        /// </summary>
        internal sealed class ZoneState
        {
            public string ZoneLabel;
            /// <summary>
            /// Set back to zero only by the 24 h decay in OnTick; the patrol reaction needs 3 or
            /// more.
            /// </summary>
            public int RecentKillCount;
            /// <summary>
            /// Overwritten on every kill, so the decay window runs from the latest kill in the
            /// zone; if reading game time fails, 0 is stored.
            /// </summary>
            public int LastKillAtGameTime;            // game time ms from Game.GameTime
            /// <summary>
            /// Cleared by OnTick together with the count after the 24 h window, or alone once
            /// 3,600,000 ms of game time pass since LastPopularKillAtGameTime; it gates both the
            /// mourners and the news van.
            /// </summary>
            public bool HasPopularVictimRecent;       // popular victim hit within last hour
            public int LastPopularKillAtGameTime;
            // Cooldown stamps for spawn chance.
            public int LastHotPatrolSpawnAtMs;
            /// <summary>
            /// These stamps hold Environment.TickCount values, not game time; a zero stamp lets the
            /// first spawn through at once.
            /// </summary>
            public int LastRivalCirclingAtMs;
            public int LastNewsVanAtMs;
            public int LastMemorialSpawnAtMs;
        }

        /// <summary>Record a player kill at scenePos. A popular or legendary
        /// victim (looked up via OtbVictimBackstory.TryGet) flags the zone.</summary>
        public static void NotifyKill(Vector3 scenePos, string victimGang, string victimFingerprint)
        {
            if (!Enabled) return;
            try
            {
                string zone = "";
                // A failed lookup or null label becomes empty, and the next line then drops the
                // kill, so kills outside any labelled zone never count.
                try { zone = WorldCompat.GetZoneNameLabel(scenePos) ?? ""; } catch { }
                if (string.IsNullOrEmpty(zone)) return;
                ZoneState st;
                // The first kill in a zone creates its state; later kills reuse it whatever the
                // label's case.
                if (!_zones.TryGetValue(zone, out st))
                {
                    st = new ZoneState { ZoneLabel = zone };
                    _zones[zone] = st;
                }
                st.RecentKillCount++;
                st.LastKillAtGameTime = TryGameTime();
                try
                {
                    // A null backstory or a lower tier leaves the flag as it was, so an earlier
                    // popular kill in the zone stays flagged.
                    var d = OtbVictimBackstory.TryGet(victimFingerprint);
                    if (d != null && (d.NotorietyTier == OtbVictimBackstory.Notoriety.Popular ||
                                      d.NotorietyTier == OtbVictimBackstory.Notoriety.Legend))
                    {
                        st.HasPopularVictimRecent = true;
                        st.LastPopularKillAtGameTime = st.LastKillAtGameTime;
                    }
                }
                catch { }
                try { OtbCrashTrail.Log("LivingBlock.kill",
                    zone + " count=" + st.RecentKillCount); } catch { }
            }
            catch { }
        }

        /// <summary>Throttled internally to one ambient pass per 60s; safe
        /// before any kill has happened (no-ops while counters are zero).</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            // These early returns happen before the throttle stamp is written, so the pass is
            // tried again on the very next tick once the gates open.
            if (OtbSafeMode.ShouldSkip("livingblock")) return;
            if (OtbCombatPressure.IsHotOrGrace()) return;
            int now = Environment.TickCount;
            // Wrap-safe subtraction: with the last pass at 10,000 and now at 55,000 the gap is
            // 45,000, below 60,000, so it returns; at 70,001 it proceeds.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            // The stamp is taken before the quota claim, so a refused claim still costs a full 60
            // s wait.
            _lastTickAtMs = now;
            if (!OtbSpawnQuota.TryClaim("livingblock")) return;

            try
            {
                Ped player = LSL.player?.Character;
                // A missing or dead player ends the pass after the throttle and quota are already
                // spent.
                if (player == null || !player.Exists() || player.IsDead) return;
                Vector3 pp = player.Position;
                int gameNow = TryGameTime();

                // Decay counters that have aged past 24 h of game time.
                foreach (var kv in _zones)
                {
                    ZoneState z = kv.Value;
                    if (z == null) continue;
                    // Decay runs over every zone, not only the player's. Example: popular kill at
                    // game time 1,000,000 and a pass at 4,700,000 gives 3,700,000, not over
                    // 86,400,000, so the else branch clears only the popular flag (3,700,000
                    // exceeds 3,600,000) and the count stays.
                    if (gameNow - z.LastKillAtGameTime > RECENT_KILL_WINDOW_MS)
                    {
                        z.RecentKillCount = 0;
                        z.HasPopularVictimRecent = false;
                    }
                    else if (gameNow - z.LastPopularKillAtGameTime > (60 * 60 * 1000))
                    {
                        z.HasPopularVictimRecent = false;
                    }
                }

                string playerZone = "";
                try { playerZone = WorldCompat.GetZoneNameLabel(pp) ?? ""; } catch { }
                if (string.IsNullOrEmpty(playerZone)) return;
                ZoneState st;
                // The player's zone must already hold a recorded kill; without state nothing
                // reacts this pass, including the rival car branch.
                if (!_zones.TryGetValue(playerZone, out st)) return;

                // 1) Hot-block patrol boost (>=3 kills)
                if (st.RecentKillCount >= 3 && (st.LastHotPatrolSpawnAtMs == 0 || now - st.LastHotPatrolSpawnAtMs > HOT_PATROL_COOLDOWN_MS))
                {
                    // The cooldown is stamped only on success, so a refusal (wanted level 2 or
                    // more, no road node, model timeout) is retried on the next pass 60 s later.
                    if (TrySpawnExtraPatrol(player, pp)) st.LastHotPatrolSpawnAtMs = now;
                }

                // 3) Vigil - a popular victim was hit; folks drift to the scene
                if (st.HasPopularVictimRecent && (st.LastMemorialSpawnAtMs == 0 || now - st.LastMemorialSpawnAtMs > MEMORIAL_COOLDOWN_MS))
                {
                    // Mourners and the news van share the popular flag but keep separate
                    // cooldowns, so both can fire in the same pass.
                    if (TrySpawnMemorialMourner(player, pp, st)) st.LastMemorialSpawnAtMs = now;
                }

                // 5) Public-facing dead kill - LSNews van on scene
                if (st.HasPopularVictimRecent && (st.LastNewsVanAtMs == 0 || now - st.LastNewsVanAtMs > NEWS_VAN_COOLDOWN_MS))
                {
                    if (TrySpawnNewsVan(player, pp, st)) st.LastNewsVanAtMs = now;
                }

                // 6) Factional consequence - rival gang car near the player's block
                if (st.LastRivalCirclingAtMs == 0 || now - st.LastRivalCirclingAtMs > RIVAL_CIRCLING_COOLDOWN_MS)
                {
                    List<string> beefed = null;
                    // A throw leaves the list null, which skips the rival branch for this pass.
                    try { beefed = OtbFactionGrudges.GetActiveBeefedGangs(30); } catch { }
                    // Needs a non-empty list and a 30% roll: rng.Next(100) yields 0-99 and only
                    // values below 30 pass. A failed roll leaves the stamp untouched, so the next
                    // pass rolls again.
                    if (beefed != null && beefed.Count > 0 && rng.Next(100) < 30)
                    {
                        string pickedGang = beefed[rng.Next(beefed.Count)];
                        if (TrySpawnRivalCirclingCar(player, pp, pickedGang)) st.LastRivalCirclingAtMs = now;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; since the throttle stamp is already set, the next
                // attempt waits the full 60 s.
                try { OtbCrashTrail.Log("LivingBlock.tick.ex", ex.Message); } catch { }
            }
        }

        // ------------------------------------------------------------
        // SPAWN BODIES
        // ------------------------------------------------------------

        private static bool TrySpawnExtraPatrol(Ped player, Vector3 pp)
        {
            try
            {
                int wanted = 0;
                // A failed read leaves the level at 0; at level 2 or above no patrol spawns and
                // false is returned.
                try { wanted = Game.Player.WantedLevel; } catch { }
                if (wanted >= 2) return false;

                // Spawn a pair of cops 100-160 m from the player, on road.
                float angle = (float)(rng.NextDouble() * Math.PI * 2);
                // Anchor lies on a ring 100-160 m out at a uniform random angle; angle 0 with dist
                // 130 puts it at pp.X + 130 with the same Y and Z.
                float dist = 100 + (float)(rng.NextDouble() * 60);
                Vector3 anchor = new Vector3(
                    pp.X + (float)Math.Cos(angle) * dist,
                    pp.Y + (float)Math.Sin(angle) * dist,
                    pp.Z);

                Vector3 roadPos = Vector3.Zero;
                try
                {
                    OutputArgument o = new OutputArgument();
                    // The native writes the nearest road node into o; a zero vector afterwards is
                    // treated as no node found.
                    Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE,
                        anchor.X, anchor.Y, anchor.Z, o, 1, 3.0f, 0);
                    roadPos = o.GetResult<Vector3>();
                }
                catch { }
                if (roadPos == Vector3.Zero) return false;

                Model copModel = new Model("s_m_y_cop_01");
                Model policeModel = new Model("police");
                policeModel.Request(1000);
                int rTimeout = 0;
                // Polls in 20 ms Script.Wait steps up to 40 times, so the script thread can block
                // about 800 ms on this model alone.
                while (!policeModel.IsLoaded && rTimeout < 40) { Script.Wait(20); rTimeout++; }
                if (!policeModel.IsLoaded) { try { policeModel.MarkAsNoLongerNeeded(); } catch { } return false; }

                Vehicle v = World.CreateVehicle(policeModel, roadPos, 0.0f);
                // Released right after creation, since the vehicle already exists.
                try { policeModel.MarkAsNoLongerNeeded(); } catch { }
                if (v == null) return false;
                try { v.IsPersistent = false; } catch { }
                try { Function.Call(Hash.SET_VEHICLE_SIREN, v, false); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_LIGHTS, v, 1); } catch { }

                // The car already exists here; if the cop model does not load within about 600 ms
                // the car stays empty and the method still returns true.
                copModel.Request(800);
                int cTimeout = 0;
                while (!copModel.IsLoaded && cTimeout < 30) { Script.Wait(20); cTimeout++; }
                if (copModel.IsLoaded)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        // Both cops spawn at the road point and are then seated: i 0 as driver, i
                        // 1 as passenger.
                        Ped cop = World.CreatePed(copModel, roadPos, 0.0f);
                        if (cop == null) continue;
                        try { cop.IsPersistent = false; } catch { }
                        try { Function.Call(Hash.SET_PED_AS_COP, cop, true); } catch { }
                        try
                        {
                            if (i == 0) cop.SetIntoVehicle(v, VehicleSeat.Driver);
                            else cop.SetIntoVehicle(v, VehicleSeat.Passenger);
                        }
                        catch { }
                    }
                    try { copModel.MarkAsNoLongerNeeded(); } catch { }
                }

                // Block-scoped only - set the driver wandering the area.
                try
                {
                    // Null when no cop was seated as driver, in which case the car gets no wander
                    // task.
                    Ped drv = v.Driver;
                    if (drv != null)
                    {
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER,
                            drv, v, 12.0f, 786603);
                    }
                }
                catch { }

                // The zone label is looked up again from pp; a null label falls back to the
                // generic phrase.
                try { UI.Notify("~o~The block hot~s~ — LSPD patrol working " + (WorldCompat.GetZoneNameLabel(pp) ?? "the area") + "."); } catch { }
                try { OtbCrashTrail.Log("LivingBlock.patrol", "spawned"); } catch { }
                return true;
            }
            catch { return false; }
        }

        private static bool TrySpawnMemorialMourner(Ped player, Vector3 pp, ZoneState zone)
        {
            try
            {
                // rng.Next(2) yields 0 or 1, giving one or two mourners.
                int n = 1 + rng.Next(2); // 1-2 mourners
                string[] civModels = new[]
                {
                    "a_f_y_business_02", "a_f_m_bevhills_02",
                    "a_m_m_business_01", "a_f_y_hipster_01"
                };
                for (int i = 0; i < n; i++)
                {
                    float angle = (float)(rng.NextDouble() * Math.PI * 2);
                    // Each mourner gets its own random angle, 12-30 m away at the player's height.
                    float dist = 12 + (float)(rng.NextDouble() * 18);
                    Vector3 cand = pp + new Vector3(
                        (float)Math.Cos(angle) * dist,
                        (float)Math.Sin(angle) * dist, 0.0f);

                    try
                    {
                        OutputArgument oa = new OutputArgument();
                        Function.Call(Hash.GET_SAFE_COORD_FOR_PED,
                            cand.X, cand.Y, cand.Z, true, oa, 0);
                        Vector3 sc = oa.GetResult<Vector3>();
                        // The safe coordinate replaces the candidate only when it is non-zero and
                        // within 8 m; otherwise the raw ring point is used.
                        if (sc != Vector3.Zero && sc.DistanceTo(cand) <= 8.0f) cand = sc;
                    }
                    catch { }

                    Model m = new Model(civModels[rng.Next(civModels.Length)]);
                    m.Request(800);
                    int timeout = 0;
                    while (!m.IsLoaded && timeout < 30) { Script.Wait(20); timeout++; }
                    if (!m.IsLoaded)
                    {
                        try { m.MarkAsNoLongerNeeded(); } catch { }
                        // A model that fails to load skips only that mourner; the method still
                        // returns true even when none spawned, which starts the cooldown.
                        continue;
                    }

                    Ped mourner = World.CreatePed(m, cand, 0.0f);
                    try { m.MarkAsNoLongerNeeded(); } catch { }
                    if (mourner == null) continue;

                    try { mourner.IsPersistent = false; } catch { }
                    try
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                            mourner, "WORLD_HUMAN_HANG_OUT_STREET", 60000, true);
                    }
                    catch { }
                    // Keeps the mourner on the scenario instead of reacting to ordinary world
                    // events.
                    try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, mourner, true); } catch { }
                }

                try { UI.Notify("~y~Vigil forming~s~ — folks paying respects in " + zone.ZoneLabel); } catch { }
                try { OtbCrashTrail.Log("LivingBlock.vigil", zone.ZoneLabel); } catch { }
                return true;
            }
            catch { return false; }
        }

        private static bool TrySpawnNewsVan(Ped player, Vector3 pp, ZoneState zone)
        {
            try
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2);
                // The van's anchor lies on a ring 60-90 m from the player before snapping to a
                // road node.
                float dist = 60 + (float)(rng.NextDouble() * 30);
                Vector3 anchor = new Vector3(
                    pp.X + (float)Math.Cos(angle) * dist,
                    pp.Y + (float)Math.Sin(angle) * dist, pp.Z);

                Vector3 roadPos = Vector3.Zero;
                try
                {
                    OutputArgument o = new OutputArgument();
                    Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE,
                        anchor.X, anchor.Y, anchor.Z, o, 1, 3.0f, 0);
                    roadPos = o.GetResult<Vector3>();
                }
                catch { }
                if (roadPos == Vector3.Zero) return false;

                Model vanModel = new Model("rumpo");
                vanModel.Request(1000);
                int vTimeout = 0;
                while (!vanModel.IsLoaded && vTimeout < 40) { Script.Wait(20); vTimeout++; }
                if (!vanModel.IsLoaded) { try { vanModel.MarkAsNoLongerNeeded(); } catch { } return false; }

                Vehicle van = World.CreateVehicle(vanModel, roadPos, 0.0f);
                try { vanModel.MarkAsNoLongerNeeded(); } catch { }
                if (van == null) return false;
                try { van.IsPersistent = false; } catch { }
                try { Function.Call(Hash.SET_VEHICLE_COLOURS, van, 111, 0); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, van, 4); } catch { }

                // Single filming anchor - a non-CTA-specific reporter type stand-in.
                Model reporter = new Model("a_f_y_business_02");
                reporter.Request(800);
                int pTimeout = 0;
                while (!reporter.IsLoaded && pTimeout < 30) { Script.Wait(20); pTimeout++; }
                if (reporter.IsLoaded)
                {
                    // The reporter spawns on the same road point as the van; if the reporter model
                    // fails, the van alone remains and the method still returns true.
                    Ped anchor2 = World.CreatePed(reporter, roadPos, 0.0f);
                    if (anchor2 != null)
                    {
                        try { anchor2.IsPersistent = false; } catch { }
                        try
                        {
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                anchor2, "WORLD_HUMAN_MOBILE_FILM_SHOCKING", 30000, true);
                        }
                        catch { }
                    }
                    try { reporter.MarkAsNoLongerNeeded(); } catch { }
                }

                try { UI.Notify("~b~LSNews on scene~s~ — reporter filming in " + zone.ZoneLabel); } catch { }
                try { OtbCrashTrail.Log("LivingBlock.newsvan", zone.ZoneLabel); } catch { }
                return true;
            }
            catch { return false; }
        }

        private static bool TrySpawnRivalCirclingCar(Ped player, Vector3 pp, string gang)
        {
            try
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2);
                // The rival car's anchor lies on a ring 90-120 m out, then snaps to a road node.
                float dist = 90 + (float)(rng.NextDouble() * 30);
                Vector3 anchor = new Vector3(
                    pp.X + (float)Math.Cos(angle) * dist,
                    pp.Y + (float)Math.Sin(angle) * dist, pp.Z);

                Vector3 roadPos = Vector3.Zero;
                try
                {
                    OutputArgument o = new OutputArgument();
                    Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE,
                        anchor.X, anchor.Y, anchor.Z, o, 1, 3.0f, 0);
                    roadPos = o.GetResult<Vector3>();
                }
                catch { }
                if (roadPos == Vector3.Zero) return false;

                string[] gangCars = new[] { "manana", "primo", "tornado", "buccaneer" };
                Model carModel = new Model(gangCars[rng.Next(gangCars.Length)]);
                carModel.Request(1000);
                int cTimeout = 0;
                while (!carModel.IsLoaded && cTimeout < 40) { Script.Wait(20); cTimeout++; }
                if (!carModel.IsLoaded) { try { carModel.MarkAsNoLongerNeeded(); } catch { } return false; }

                Vehicle car = World.CreateVehicle(carModel, roadPos, 0.0f);
                try { carModel.MarkAsNoLongerNeeded(); } catch { }
                if (car == null) return false;
                try { car.IsPersistent = false; } catch { }

                // Occupant model from a small per-gang pool.
                string[] occ = ModelPoolForGang(gang);
                if (occ != null && occ.Length > 0)
                {
                    Model occModel = new Model(occ[rng.Next(occ.Length)]);
                    occModel.Request(800);
                    int oTimeout = 0;
                    while (!occModel.IsLoaded && oTimeout < 30) { Script.Wait(20); oTimeout++; }
                    if (occModel.IsLoaded)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            // Both occupants share one model and spawn at the road point before
                            // being seated.
                            Ped occ2 = World.CreatePed(occModel, roadPos, 0.0f);
                            if (occ2 == null) continue;
                            try
                            {
                                if (i == 0) occ2.SetIntoVehicle(car, VehicleSeat.Driver);
                                else occ2.SetIntoVehicle(car, VehicleSeat.Passenger);
                            }
                            catch { }

                            // Driver heads for the player's position at moderate speed.
                            if (i == 0)
                            {
                                try
                                {
                                    // The target is the player's position captured at the pass,
                                    // not the player entity, so the car heads to where the player
                                    // was.
                                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                                        occ2, car, pp.X, pp.Y, pp.Z, 10.0f, 0, carModel.Hash, 786603, 25.0f, 1.0f);
                                }
                                catch { }
                            }
                        }
                        try { occModel.MarkAsNoLongerNeeded(); } catch { }
                    }
                }

                // Register with OtbActiveHunt as a search vehicle for the SAME gang.
                try { OtbActiveHunt.RegisterSearchVehicle(car, gang, pp); } catch { }

                try { UI.Notify("~o~" + gang + " car circling~s~ — eyes on you, no shots fired yet."); } catch { }
                try { OtbCrashTrail.Log("LivingBlock.circling", gang); } catch { }
                return true;
            }
            catch { return false; }
        }

        private static string[] ModelPoolForGang(string gang)
        {
            // A null gang becomes empty; matching is lowercase, unknown names fall to the default
            // pool, and "the lost mc" and "lost" share one pool.
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas":     return new[] { "g_m_y_ballaorig_01", "g_m_y_ballasout_01" };
                case "families":   return new[] { "g_m_y_famca_01",     "g_m_y_famdnf_01" };
                case "vagos":      return new[] { "g_m_y_mexgoon_01",   "g_m_y_mexgoon_02" };
                case "marabunta":  return new[] { "g_m_y_salvagoon_01" };
                case "the lost mc":
                case "lost":       return new[] { "g_m_y_lost_01" };
                case "triads":     return new[] { "g_m_m_chigoon_01" };
                default:           return new[] { "g_m_y_ballaorig_01" };
            }
        }

        private static int TryGameTime()
        {
            // Returns 0 when the read throws; a stored or current value of 0 then skews the decay
            // differences in OnTick.
            try { return Game.GameTime; } catch { return 0; }
        }

        /// <summary>Reset all living-block zone counters.</summary>
        public static void Reset()
        {
            // Only the zone table is cleared; _lastTickAtMs keeps its value, so the next pass
            // still waits out the current 60 s throttle.
            try { _zones.Clear(); } catch { }
        }
    }
}
