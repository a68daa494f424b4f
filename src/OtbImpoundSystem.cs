/*
 * Holds up to three snapshots of impounded vehicles in a static list, tows the real vehicle away,
 * and lets the player pay a cash lien to get a rebuilt copy back. ImpoundArrestVehicle or
 * ImpoundVehicle records the car's model, plate, colours, health and in-game day, then starts a
 * TowJob that drives a tow truck to the car, attaches it and drives off. OnTick must be called
 * every frame: it advances the tow jobs, keeps the map blip, spawns lot copies when the player is
 * near, and handles the paid sign-out at the marker. ReleaseImpounded is the single release path,
 * reached from the marker prompt or from a payments-hub debt row. Save and Load move the records
 * to and from XML, and every fee is recomputed from the stored day stamp whenever it is shown or
 * charged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;
using Control = GTA.Control;

namespace RaldaLia
{
    /// <summary>Small vehicle impound system.
    ///
    /// The player's current or last vehicle is snapshotted when a patrol impounds it, towed away,
    /// and can be signed back out from the impound marker. The fee is cash-only.</summary>
    internal static class OtbImpoundSystem
    {
        /// <summary>
        /// Ordered oldest first. Index 0 is the only record offered at the marker and the one
        /// dropped when a fourth record is added. The tick, save, payment and wipe paths all share
        /// this list.
        /// </summary>
        private static readonly List<ImpoundedVehicle> _impounded = new List<ImpoundedVehicle>();

        /// <summary>Active tow-truck jobs in progress.</summary>
        private static readonly List<TowJob> _towJobs = new List<TowJob>();
        /// <summary>
        /// OnTick measures distance from this point in three bands: within 140 m the lot copies are
        /// spawned, within 35 m the marker is drawn, and within 3 m the sign-out prompt appears.
        /// </summary>
        private static readonly Vector3 ImpoundMarker = new Vector3(408.2f, -1625.9f, 29.3f); // Mission Row impound lot.
        /// <summary>
        /// Base position for released vehicles and for the grid of lot copies that
        /// EnsureSpawnedVehicles lays out.
        /// </summary>
        private static readonly Vector3 VehicleSpawn = new Vector3(409.4f, -1638.8f, 29.3f);
        private const float VehicleSpawnHeading = 230f;
        /// <summary>
        /// Both fees are copied into each record at snapshot time, and ComputeFee reads the
        /// per-record values, so a saved record keeps the rates it was created with.
        /// </summary>
        private const int BaseRetrievalFee = 250;
        private const int DailyStorageFee = 65;

        private static Blip _blip;
        /// <summary>
        /// Environment.TickCount of the last logged blip failure. Zero means nothing has been
        /// logged yet.
        /// </summary>
        private static int _lastNotifyAtMs = 0;
        /// <summary>
        /// Game time up to which the next arrest impound is skipped. Zero means no skip is pending.
        /// </summary>
        private static int _skipNextArrestImpoundUntilMs = 0;

        public static int Count
        {
            get { return _impounded.Count; }
        }

        /// <summary>Suppress the next arrest "impound" disposition only.</summary>
        public static void SkipNextArrestVehicleImpound()
        {
            // Opens a 45-second window. If reading the game time throws, the skip is cleared
            // rather than left pending.
            try { _skipNextArrestImpoundUntilMs = GTA.Game.GameTime + 45000; } catch { _skipNextArrestImpoundUntilMs = 0; }
        }

        /// <summary>
        /// Arrest entry point. It consumes any pending skip, picks the player's current or nearby
        /// last vehicle, and hands it to ImpoundVehicle.
        /// </summary>
        public static void ImpoundArrestVehicle(string charge)
        {
            try
            {
                // A skip counts only inside its window, and it is used up by the first arrest that
                // sees it.
                if (_skipNextArrestImpoundUntilMs > 0 && GTA.Game.GameTime < _skipNextArrestImpoundUntilMs)
                {
                    _skipNextArrestImpoundUntilMs = 0;
                    try { OtbCrashTrail.Log("Impound.arrest.skip", charge ?? ""); } catch { }
                    return;
                }
                // Clears a skip whose window has passed, so it cannot affect a later arrest.
                _skipNextArrestImpoundUntilMs = 0;
                Vehicle veh = ResolveVehicleToImpound();
                if (veh == null || !veh.Exists()) return;
                ImpoundVehicle(veh, charge);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Impound.add.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Snapshots the vehicle before anything else, because the live entity is then either
        /// handed to a tow job or deleted outright. The record is added even if no tow truck can be
        /// staged.
        /// </summary>
        public static void ImpoundVehicle(Vehicle veh, string charge)
        {
            try
            {
                if (veh == null || !veh.Exists()) return;
                ImpoundedVehicle snap = Snapshot(veh, charge);
                if (snap == null) return;
                // Deduplicates by plate, ignoring case, so impounding a car with plate "ab12"
                // replaces an older "AB12" record. Empty plates never match, so several plateless
                // records can coexist.
                _impounded.RemoveAll(v => !string.IsNullOrEmpty(v.Plate) && string.Equals(v.Plate, snap.Plate, StringComparison.OrdinalIgnoreCase));
                _impounded.Add(snap);
                while (_impounded.Count > 3) _impounded.RemoveAt(0);

                // Start a tow-truck job so the vehicle is visibly taken away.
                // Fallback deletion only happens if the tow cannot be staged.
                if (!BeginTowAway(veh, snap))
                {
                    // Used only when no tow job took the car. The vehicle is released and deleted
                    // at once so the player cannot keep using it.
                    try { veh.IsPersistent = false; } catch { }
                    try { veh.MarkAsNoLongerNeeded(); } catch { }
                    try { veh.Delete(); } catch { }
                }

                EnsureBlip();
                // At impound time the stored day equals today, so the fee is just the base fee:
                // $250 with the default rates.
                int fee = ComputeFee(snap);
                try
                {
                    // The final argument is ten minutes expressed in milliseconds.
                    OtbSituationTracker.Register("impound", OtbSituationTracker.Kind.Police,
                        "Vehicle in impound", Describe(snap) + " is at Mission Row.",
                        "go to the vanilla impound marker and pay $" + fee.ToString("N0"), 30, 10 * 60 * 1000);
                }
                catch { }
                try { OtbToast.Show(OtbToast.Severity.Police, "Vehicle impounded", Describe(snap) + " is at Mission Row. Lien $" + fee.ToString("N0") + ".", "police", 5200); } catch { }
                try { OtbVisualPolish.ShowCaseFileCard("Vehicle impounded", Describe(snap) + " held at Mission Row.", "lien $" + fee.ToString("N0")); } catch { }
                try { OtbCrashTrail.Log("Impound.add", "plate=" + snap.Plate + " model=" + snap.ModelName + " charge=" + charge); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Impound.add.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Tow jobs advance before the empty check, so they keep running to completion whatever the
        /// state of the record list.
        /// </summary>
        public static void OnTick()
        {
            try
            {
                TickTowJobs();

                // With no records left there is nothing to retrieve, so the blip is removed and
                // the marker and prompt are skipped.
                if (_impounded.Count == 0)
                {
                    ClearBlip();
                    return;
                }
                EnsureBlip();
                Ped p = GTA.Game.Player?.Character;
                if (p == null || !p.Exists()) return;
                float dist = p.Position.DistanceTo(ImpoundMarker);
                // Lot copies are created only when the player comes within 140 m. Records whose
                // copy still exists are skipped, so this runs cheaply every frame.
                if (dist < 140f) EnsureSpawnedVehicles();
                if (dist < 35f)
                    World.DrawMarker(MarkerType.VerticalCylinder, ImpoundMarker, Vector3.Zero, Vector3.Zero, new Vector3(1.4f, 1.4f, 0.65f), System.Drawing.Color.FromArgb(210, 50, 140, 255));
                if (dist > 3f) return;

                // Only the oldest record can be signed out here. Any others are paid through the
                // payments hub rows.
                ImpoundedVehicle next = _impounded[0];
                int fee = ComputeFee(next);
                LsFunctions.DisplayHelpText("~INPUT_CONTEXT~ sign out impounded " + Describe(next) + " ($" + fee.ToString("N0") + ")");
                // Uses control group 2 and acts on release, so one press triggers at most one
                // sign-out attempt.
                if (!GameCompat.IsControlJustReleased(2, Control.Context)) return;

                int cash = 0;
                try { cash = GTA.Game.Player.Money; } catch { }
                // This early check only produces the clerk message. ReleaseImpounded checks the
                // cash again and makes the actual deduction.
                if (cash < fee)
                {
                    try { OtbToast.Show(OtbToast.Severity.Money, "Impound clerk", "Lien and storage total is $" + fee.ToString("N0") + ".", "money", 3600); } catch { }
                    return;
                }
                ReleaseImpounded(next, true);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Impound.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Writes one V element per record, in list order. SpawnedHandle is not written and Load
        /// sets it to 0, so lot copies are respawned after a load. Any failure returns an empty
        /// Impound element.
        /// </summary>
        public static XElement Save()
        {
            try
            {
                XElement root = new XElement("Impound");
                foreach (ImpoundedVehicle v in _impounded)
                {
                    root.Add(new XElement("V",
                        new XAttribute("id", v.Id ?? ""),
                        new XAttribute("modelHash", v.ModelHash),
                        new XAttribute("model", v.ModelName ?? ""),
                        new XAttribute("plate", v.Plate ?? ""),
                        new XAttribute("plateType", v.PlateType),
                        new XAttribute("primary", v.PrimaryColor),
                        new XAttribute("secondary", v.SecondaryColor),
                        new XAttribute("pearl", v.PearlescentColor),
                        new XAttribute("wheel", v.WheelColor),
                        new XAttribute("dirt", v.Dirt),
                        new XAttribute("body", v.BodyHealth),
                        new XAttribute("engine", v.EngineHealth),
                        new XAttribute("charge", v.Charge ?? ""),
                        new XAttribute("at", v.ImpoundedAtGameTime),
                        new XAttribute("day", v.ImpoundedAtDay),
                        new XAttribute("base", v.BaseFee),
                        new XAttribute("storage", v.StorageDaily)));
                }
                return root;
            }
            catch { return new XElement("Impound"); }
        }

        /// <summary>
        /// The list and blip are cleared before the null check, so a missing element leaves no
        /// impounded vehicles. Missing attributes fall back to defaults; a missing day stamp
        /// becomes today, so no storage accrues; negative fees are clamped to zero.
        /// </summary>
        public static void Load(XElement el)
        {
            _impounded.Clear();
            ClearBlip();
            if (el == null) return;
            try
            {
                foreach (XElement v in el.Elements("V"))
                {
                    // Records without a model hash are skipped, and a hash of zero is filtered out
                    // further down. The three-record cap is not applied while loading.
                    int? modelHash = (int?)v.Attribute("modelHash");
                    if (!modelHash.HasValue) continue;
                    ImpoundedVehicle iv = new ImpoundedVehicle
                    {
                        Id = (string)v.Attribute("id") ?? "",
                        ModelHash = modelHash.Value,
                        ModelName = (string)v.Attribute("model") ?? "vehicle",
                        Plate = (string)v.Attribute("plate") ?? "",
                        PlateType = ((int?)v.Attribute("plateType")) ?? -1,
                        PrimaryColor = ((int?)v.Attribute("primary")) ?? 0,
                        SecondaryColor = ((int?)v.Attribute("secondary")) ?? 0,
                        PearlescentColor = ((int?)v.Attribute("pearl")) ?? 0,
                        WheelColor = ((int?)v.Attribute("wheel")) ?? 0,
                        Dirt = ((float?)v.Attribute("dirt")) ?? 0f,
                        BodyHealth = ((float?)v.Attribute("body")) ?? 1000f,
                        EngineHealth = ((float?)v.Attribute("engine")) ?? 1000f,
                        Charge = (string)v.Attribute("charge") ?? "",
                        ImpoundedAtGameTime = ((int?)v.Attribute("at")) ?? 0,
                        ImpoundedAtDay = ((int?)v.Attribute("day")) ?? TodayStamp(),
                        BaseFee = Math.Max(0, ((int?)v.Attribute("base")) ?? BaseRetrievalFee),
                        StorageDaily = Math.Max(0, ((int?)v.Attribute("storage")) ?? DailyStorageFee),
                        SpawnedHandle = 0
                    };
                    if (iv.ModelHash != 0) _impounded.Add(iv);
                }
                // The blip is recreated only when at least one record survived loading.
                if (_impounded.Count > 0) EnsureBlip();
            }
            catch { }
        }

        /// <summary>
        /// Returns true when a tow job now covers the target, whether newly created or already
        /// running. Returns false so the caller deletes the car instead. The player must be within
        /// 140 m of the target.
        /// </summary>
        private static bool BeginTowAway(Vehicle target, ImpoundedVehicle snap)
        {
            try
            {
                if (target == null || !target.Exists()) return false;
                Ped p = GTA.Game.Player?.Character;
                if (p == null || !p.Exists()) return false;
                Vector3 targetPos = target.Position;
                float dist = targetPos.DistanceTo(p.Position);
                if (dist > 140f) return false;

                // Avoid stacking multiple impounds if something mashes the arrest trigger.
                foreach (TowJob tj in _towJobs)
                {
                    // A job for this handle already exists, so the method reports success without
                    // staging a second truck.
                    if (tj != null && tj.TargetHandle == target.Handle) return true;
                }

                // Starting estimate is 55 m behind the car and 10 m to its right. For a car at the
                // origin facing +Y, that puts the truck near (10, -55) before it is snapped to a
                // road node.
                Vector3 roadPos = targetPos + target.ForwardVector * -55f + target.RightVector * 10f;
                float roadHeading = target.Heading;
                try
                {
                    OutputArgument oaPos = new OutputArgument();
                    OutputArgument oaHeading = new OutputArgument();
                    // On success the node's position and heading replace the estimate. A zero
                    // position is ignored so the estimate is kept.
                    if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, roadPos.X, roadPos.Y, roadPos.Z, oaPos, oaHeading, 1, 3.0f, 0f))
                    {
                        Vector3 outPos = oaPos.GetResult<Vector3>();
                        if (outPos != Vector3.Zero) roadPos = outPos;
                        roadHeading = oaHeading.GetResult<float>();
                    }
                }
                catch { }

                Model towModel = new Model("towtruck");
                // The truck model gets up to 1500 ms to load. A failure returns before any entity
                // exists, so nothing needs cleaning up.
                if (!towModel.Request(1500) || !towModel.IsLoaded) return false;
                Vehicle towTruck = World.CreateVehicle(towModel, roadPos, roadHeading);
                try { towModel.MarkAsNoLongerNeeded(); } catch { }
                if (towTruck == null || !towTruck.Exists()) return false;

                Model driverModel = new Model("s_m_m_autoshop_01");
                // If the driver cannot be created, the truck just spawned is deleted so no empty
                // truck is left behind.
                if (!driverModel.Request(1500) || !driverModel.IsLoaded)
                {
                    try { towTruck.Delete(); } catch { }
                    return false;
                }
                Ped driver = towTruck.CreatePedOnSeat(VehicleSeat.Driver, driverModel);
                try { driverModel.MarkAsNoLongerNeeded(); } catch { }
                if (driver == null || !driver.Exists())
                {
                    try { towTruck.Delete(); } catch { }
                    return false;
                }

                // All three entities are made persistent so they stay until FinishTowJob deletes
                // them. Blocking events keeps the driver on the tow task instead of reacting to
                // the world.
                try { target.IsPersistent = true; } catch { }
                try { towTruck.IsPersistent = true; } catch { }
                try { driver.IsPersistent = true; } catch { }
                try { driver.BlockPermanentEvents = true; } catch { }
                try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver, true); } catch { }
                // The target is locked and made undriveable so the player cannot drive it away
                // mid-tow.
                try { target.IsDriveable = false; } catch { }
                try { target.LockStatus = VehicleLockStatus.Locked; } catch { }

                // The drop-off point is 180 m ahead of the car, snapped to the closest vehicle
                // node when one is found.
                Vector3 towDest = targetPos + target.ForwardVector * 180f;
                try
                {
                    OutputArgument oaDest = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, towDest.X, towDest.Y, towDest.Z, oaDest, 1, 3.0f, 0f))
                    {
                        Vector3 outDest = oaDest.GetResult<Vector3>();
                        if (outDest != Vector3.Zero) towDest = outDest;
                    }
                }
                catch { }

                // First leg: the driver heads to the car's position at speed 13 with a stop range
                // of 7. AdvanceTowJob then watches for arrival.
                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver, towTruck, targetPos.X, targetPos.Y, targetPos.Z, 13.0f, (int)DrivingStyle.Normal, 7.0f); } catch { }

                // State 0 starts with both timestamps set to now. StateAtMs drives the per-state
                // timeouts and StartedAtMs drives the overall 90-second limit.
                TowJob job = new TowJob
                {
                    TargetHandle = target.Handle,
                    TowTruckHandle = towTruck.Handle,
                    DriverHandle = driver.Handle,
                    State = 0,
                    StateAtMs = Game.GameTime,
                    StartedAtMs = Game.GameTime,
                    TowDestination = towDest,
                    Label = Describe(snap)
                };
                _towJobs.Add(job);

                try { UI.Notify("~b~Tow requested:~s~ " + Describe(snap) + " is being taken to Mission Row impound."); } catch { }
                try { OtbCrashTrail.Log("Impound.tow.begin", "plate=" + (snap != null ? snap.Plate : null) + " model=" + (snap != null ? snap.ModelName : null)); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Impound.tow.begin.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Walks the jobs backwards so RemoveAt(i) does not skip the next entry. A job whose step
        /// throws is logged and ended like a finished job.
        /// </summary>
        private static void TickTowJobs()
        {
            try
            {
                if (_towJobs.Count == 0) return;
                int now = Game.GameTime;
                Ped player = GTA.Game.Player?.Character;
                Vector3 playerPos = Vector3.Zero;
                // If the player cannot be read, the position stays at zero, which AdvanceTowJob
                // treats as unknown.
                try { if (player != null && player.Exists()) playerPos = player.Position; } catch { }

                for (int i = _towJobs.Count - 1; i >= 0; i--)
                {
                    TowJob j = _towJobs[i];
                    bool done = false;
                    try { done = AdvanceTowJob(j, now, playerPos); }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("Impound.tow.tick.ex", ex.Message); } catch { }
                        done = true;
                    }
                    if (done)
                    {
                        FinishTowJob(j);
                        _towJobs.RemoveAt(i);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the job should end. A missing target ends it at once. A missing truck,
        /// or a missing or dead driver, deletes the target and ends it. Any job older than 90
        /// seconds ends regardless of state.
        /// </summary>
        private static bool AdvanceTowJob(TowJob j, int now, Vector3 playerPos)
        {
            if (j == null) return true;
            Vehicle target = GetVehicle(j.TargetHandle);
            Vehicle towTruck = GetVehicle(j.TowTruckHandle);
            Ped driver = GetPed(j.DriverHandle);
            if (target == null) return true;
            if (towTruck == null || driver == null)
            {
                try { target.Delete(); } catch { }
                return true;
            }
            if (now - j.StartedAtMs > 90000) return true; // Hard fallback: remove after 90 seconds.

            switch (j.State)
            {
                // Approach: advances once the truck is within 10 m of the car or 28 s have passed,
                // whichever comes first. Action 27 runs for 1200 ms.
                case 0:
                {
                    float d = towTruck.Position.DistanceTo(target.Position);
                    if (d < 10.0f || now - j.StateAtMs > 28000)
                    {
                        try { towTruck.IsSirenActive = false; } catch { }
                        try { Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver, towTruck, 27, 1200); } catch { }
                        j.State = 1; j.StateAtMs = now;
                    }
                    break;
                }
                case 1:
                {
                    // Attach: after 0.9 s the truck is stopped, the car is hooked on, and the
                    // driver is sent to the drop-off at speed 15.
                    if (now - j.StateAtMs > 900)
                    {
                        try { Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, towTruck, 0.0f); } catch { }
                        try { Function.Call(Hash.ATTACH_VEHICLE_TO_TOW_TRUCK, towTruck, target, false, 0.0f, 0.0f, 0.0f); } catch { }
                        try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver, towTruck, j.TowDestination.X, j.TowDestination.Y, j.TowDestination.Z, 15.0f, (int)DrivingStyle.Normal, 12.0f); } catch { }
                        try { UI.ShowSubtitle("~b~Tow truck:~s~ Vehicle is being removed to Mission Row impound.", 3200); } catch { }
                        j.State = 2; j.StateAtMs = now;
                    }
                    break;
                }
                case 2:
                {
                    // Drive-away ends when the truck is over 135 m from the player, within 18 m of
                    // the drop-off, or 30 s into this state. An unknown player position leaves
                    // fromPlayer at 9999, which ends the job on the first check.
                    float fromPlayer = 9999f;
                    try { if (playerPos != Vector3.Zero) fromPlayer = towTruck.Position.DistanceTo(playerPos); } catch { }
                    float toDest = towTruck.Position.DistanceTo(j.TowDestination);
                    if (fromPlayer > 135f || toDest < 18f || now - j.StateAtMs > 30000)
                        return true;
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the target, driver and truck however the job ended. If a delete throws, that
        /// entity is released to the game instead.
        /// </summary>
        private static void FinishTowJob(TowJob j)
        {
            if (j == null) return;
            int[] handles = new int[] { j.TargetHandle, j.DriverHandle, j.TowTruckHandle };
            foreach (int h in handles)
            {
                try
                {
                    Entity e = Entity.FromHandle(h);
                    if (e != null && e.Exists()) e.Delete();
                }
                catch
                {
                    try
                    {
                        Entity e = Entity.FromHandle(h);
                        if (e != null && e.Exists()) e.MarkAsNoLongerNeeded();
                    }
                    catch { }
                }
            }
            try { OtbCrashTrail.Log("Impound.tow.finish", j.Label ?? ""); } catch { }
        }

        /// <summary>
        /// Returns null for dead peds as well as missing ones, so a killed driver counts as a
        /// failed tow in AdvanceTowJob.
        /// </summary>
        private static Ped GetPed(int h)
        {
            try
            {
                Entity e = Entity.FromHandle(h);
                Ped p = e as Ped;
                if (p != null && p.Exists() && !p.IsDead) return p;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Wraps handle lookup so a stale or invalid handle yields null instead of an exception.
        /// </summary>
        private static Vehicle GetVehicle(int h)
        {
            try
            {
                Entity e = Entity.FromHandle(h);
                Vehicle v = e as Vehicle;
                if (v != null && v.Exists()) return v;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Removes every lot copy that still exists and clears all records and the blip. It does
        /// not touch tow jobs or the situation entry.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                // Iterates over a copy so the list can be cleared safely afterwards.
                foreach (ImpoundedVehicle v in _impounded.ToList())
                {
                    try
                    {
                        Vehicle veh = ResolveSpawned(v);
                        if (veh != null && veh.Exists()) veh.Delete();
                    }
                    catch { }
                }
                _impounded.Clear();
                ClearBlip();
            }
            catch { }
        }

        /// <summary>
        /// Builds one debt row per record, using the fee as of this call. Paying a row goes through
        /// ReleaseImpounded with a cash charge.
        /// </summary>
        public static List<OtbPaymentsHub.DebtRow> CollectDebtRows()
        {
            List<OtbPaymentsHub.DebtRow> rows = new List<OtbPaymentsHub.DebtRow>();
            try
            {
                foreach (ImpoundedVehicle v in _impounded.ToList())
                {
                    // Each row's Pay lambda captures its own record through this local.
                    ImpoundedVehicle vv = v;
                    int fee = ComputeFee(vv);
                    // Priority 41 and the category text are passed through to the payments hub
                    // unchanged.
                    rows.Add(new OtbPaymentsHub.DebtRow
                    {
                        Category = "Vehicle Liens",
                        Label = "impound lien - " + Describe(vv),
                        Detail = "Exact vehicle lien: base $" + vv.BaseFee.ToString("N0") + " plus $" + vv.StorageDaily.ToString("N0") + "/day storage. Charge: " + (vv.Charge ?? "impound") + ".",
                        Amount = fee,
                        Priority = 41,
                        Pay = () => ReleaseImpounded(vv, true)
                    });
                }
            }
            catch { }
            return rows;
        }

        /// <summary>Best vehicle to lot: current car if the player is in one; otherwise the last
        /// vehicle within a short radius.</summary>
        private static Vehicle ResolveVehicleToImpound()
        {
            try
            {
                Ped p = GTA.Game.Player?.Character;
                if (p == null || !p.Exists()) return null;
                try
                {
                    if (p.IsInVehicle())
                    {
                        Vehicle cur = p.CurrentVehicle;
                        if (cur != null && cur.Exists()) return cur;
                    }
                }
                catch { }
                try
                {
                    Vehicle last = p.LastVehicle;
                    // The last vehicle is used only when it is within 45 m. Otherwise nothing is
                    // impounded.
                    if (last != null && last.Exists() && last.Position.DistanceTo(p.Position) < 45f) return last;
                }
                catch { }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The record must still be in the list, so paying from both the marker and the hub cannot
        /// release or charge twice. With chargeCash, cash is checked and deducted before any
        /// vehicle is spawned.
        /// </summary>
        private static bool ReleaseImpounded(ImpoundedVehicle next, bool chargeCash)
        {
            try
            {
                if (next == null || !_impounded.Contains(next)) return false;
                int fee = ComputeFee(next);
                if (chargeCash)
                {
                    int cash = 0;
                    try { cash = GTA.Game.Player.Money; } catch { }
                    if (cash < fee) return false;
                    // If setting the money throws, the method returns false before the record or
                    // any vehicle is changed.
                    try { GTA.Game.Player.Money = cash - fee; } catch { return false; }
                }

                // Reuses the lot copy when it still exists, and otherwise spawns a fresh one at
                // the release spot.
                Vehicle spawned = ResolveSpawned(next);
                if (spawned == null) spawned = Spawn(next);
                if (spawned != null && spawned.Exists())
                {
                    // The copy is unlocked, kept persistent, and moved 0.2 m above the release
                    // spot at the fixed heading, whether it came from the lot grid or was just
                    // spawned.
                    try { spawned.LockStatus = VehicleLockStatus.Unlocked; } catch { }
                    try { spawned.IsPersistent = true; } catch { }
                    try { spawned.Position = VehicleSpawn + new Vector3(0, 0, 0.2f); } catch { }
                    try { spawned.Heading = VehicleSpawnHeading; } catch { }
                    // Registered vehicles get their parking spot refreshed at the release spot.
                    try
                    {
                        // The parking spot is saved only when the registry knows this plate.
                        OtbVehicleRegistry.RegInfo reg = OtbVehicleRegistry.GetInfoByPlate(next.Plate);
                        if (reg != null) OtbVehicleRegistry.SaveParkingSpot(spawned);
                    }
                    catch { }
                }

                // The blip and the situation entry are cleared only when this was the last record.
                _impounded.Remove(next);
                if (_impounded.Count == 0) ClearBlip();
                if (_impounded.Count == 0) { try { OtbSituationTracker.Clear("impound"); } catch { } }
                try { OtbToast.Show(OtbToast.Severity.Info, "Vehicle released", Describe(next) + " is back in your hands.", "tap", 3800); } catch { }
                try { OtbVisualPolish.ShowVehicleCardNow("impound release"); } catch { }
                try { OtbCrashTrail.Log("Impound.release", "plate=" + next.Plate + " fee=" + fee); } catch { }
                // Writes the save right after the money change and the removal.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when the model hash cannot be read. Every other property falls back to a
        /// default, so a partial read still yields a record.
        /// </summary>
        private static ImpoundedVehicle Snapshot(Vehicle veh, string charge)
        {
            try
            {
                int modelHash = 0;
                try { modelHash = veh.Model.Hash; } catch { }
                if (modelHash == 0) return null;

                OutputArgument oaPrimary = new OutputArgument();
                OutputArgument oaSecondary = new OutputArgument();
                OutputArgument oaPearl = new OutputArgument();
                OutputArgument oaWheel = new OutputArgument();
                try { Function.Call(Hash.GET_VEHICLE_COLOURS, veh, oaPrimary, oaSecondary); } catch { }
                try { Function.Call(Hash.GET_VEHICLE_EXTRA_COLOURS, veh, oaPearl, oaWheel); } catch { }

                string plate = "";
                try { plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? ""; } catch { }
                string modelName = "";
                try { modelName = veh.DisplayName ?? ""; } catch { }
                if (string.IsNullOrEmpty(modelName)) modelName = "vehicle";
                int plateType = -1;
                // A plate type of -1 means it could not be read, and ApplySnapshot then leaves the
                // spawned vehicle's plate style unchanged.
                try { plateType = Function.Call<int>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, veh); } catch { }

                return new ImpoundedVehicle
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ModelHash = modelHash,
                    ModelName = modelName,
                    Plate = plate,
                    PlateType = plateType,
                    PrimaryColor = oaPrimary.GetResult<int>(),
                    SecondaryColor = oaSecondary.GetResult<int>(),
                    PearlescentColor = oaPearl.GetResult<int>(),
                    WheelColor = oaWheel.GetResult<int>(),
                    Dirt = SafeFloat(() => Function.Call<float>(Hash.GET_VEHICLE_DIRT_LEVEL, veh), 0f),
                    BodyHealth = SafeFloat(() => Function.Call<float>(Hash.GET_VEHICLE_BODY_HEALTH, veh), 1000f),
                    EngineHealth = SafeFloat(() => Function.Call<float>(Hash.GET_VEHICLE_ENGINE_HEALTH, veh), 1000f),
                    Charge = charge ?? "",
                    ImpoundedAtGameTime = GTA.Game.GameTime,
                    ImpoundedAtDay = TodayStamp(),
                    BaseFee = BaseRetrievalFee,
                    StorageDaily = DailyStorageFee
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Persistent record of one impounded vehicle. Every field except SpawnedHandle is written
        /// by Save.
        /// </summary>
        private sealed class ImpoundedVehicle
        {
            public string Id = "";
            public int ModelHash;
            public string ModelName = "vehicle";
            public string Plate = "";
            public int PlateType = -1;
            public int PrimaryColor = 0;
            public int SecondaryColor = 0;
            public int PearlescentColor = 0;
            public int WheelColor = 0;
            public float Dirt = 0f;
            public float BodyHealth = 1000f;
            public float EngineHealth = 1000f;
            public string Charge = "";
            public int ImpoundedAtGameTime;
            public int ImpoundedAtDay;
            public int BaseFee = BaseRetrievalFee;
            public int StorageDaily = DailyStorageFee;
            /// <summary>
            /// Handle of the lot copy currently in the world. Zero means none has been spawned
            /// since the record was created or loaded.
            /// </summary>
            public int SpawnedHandle = 0;
        }

        /// <summary>
        /// Stores handles rather than entity objects, and AdvanceTowJob resolves them again every
        /// tick.
        /// </summary>
        private sealed class TowJob
        {
            public int TargetHandle;     // car handle being towed
            public int TowTruckHandle;   // tow truck handle
            public int DriverHandle;     // tow driver handle
            public int State;            // 0 approach, 1 attach, 2 drive away
            public int StateAtMs;
            public int StartedAtMs;
            public Vector3 TowDestination;
            public string Label = "";
        }

        /// <summary>
        /// Spawns at the plain release spot. EnsureSpawnedVehicles calls the overload with a grid
        /// offset instead.
        /// </summary>
        private static Vehicle Spawn(ImpoundedVehicle snap)
        {
            return Spawn(snap, VehicleSpawn);
        }

        /// <summary>
        /// Records the handle on the snapshot before styling it, so ResolveSpawned finds it
        /// afterwards. The copy spawns locked with the engine off, and ReleaseImpounded unlocks it.
        /// </summary>
        private static Vehicle Spawn(ImpoundedVehicle snap, Vector3 pos)
        {
            try
            {
                Model model = new Model(snap.ModelHash);
                try { model.Request(1500); } catch { }
                // If the model is not loaded within the request window, the method gives up and
                // OnTick tries again on a later frame.
                if (!model.IsLoaded) return null;
                Vehicle veh = World.CreateVehicle(model, pos, VehicleSpawnHeading);
                if (veh == null || !veh.Exists()) return null;
                snap.SpawnedHandle = veh.Handle;
                ApplySnapshot(veh, snap);
                try { veh.IsPersistent = true; } catch { }
                try { veh.LockStatus = VehicleLockStatus.Locked; } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, false, true, true); } catch { }
                return veh;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Impound.spawn.ex", ex.Message); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Body and engine health are floored at 300, so a snapshot with body health 120 comes back
        /// at 300.
        /// </summary>
        private static void ApplySnapshot(Vehicle veh, ImpoundedVehicle snap)
        {
            try { Function.Call(Hash.SET_VEHICLE_COLOURS, veh, snap.PrimaryColor, snap.SecondaryColor); } catch { }
            try { Function.Call(Hash.SET_VEHICLE_EXTRA_COLOURS, veh, snap.PearlescentColor, snap.WheelColor); } catch { }
            try { Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, veh, snap.Plate ?? ""); } catch { }
            if (snap.PlateType >= 0)
            {
                try { Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, veh, snap.PlateType); } catch { }
            }
            try { Function.Call(Hash.SET_VEHICLE_DIRT_LEVEL, veh, snap.Dirt); } catch { }
            // Healths are accepted through natives, but do not hard-fail retrieval if a runtime rejects a value.
            try { Function.Call(Hash.SET_VEHICLE_BODY_HEALTH, veh, Math.Max(300f, snap.BodyHealth)); } catch { }
            try { Function.Call(Hash.SET_VEHICLE_ENGINE_HEALTH, veh, Math.Max(300f, snap.EngineHealth)); } catch { }
        }


        /// <summary>
        /// Returns null when no copy was recorded or the recorded entity is gone or not a vehicle.
        /// Callers treat null as "spawn a new one".
        /// </summary>
        private static Vehicle ResolveSpawned(ImpoundedVehicle snap)
        {
            try
            {
                if (snap == null || snap.SpawnedHandle == 0) return null;
                Entity ent = Entity.FromHandle(snap.SpawnedHandle);
                Vehicle veh = ent as Vehicle;
                if (veh == null || !veh.Exists()) return null;
                return veh;
            }
            catch { return null; }
        }


        /// <summary>
        /// Lays copies out in rows of three, 3.2 m apart, with rows 3.5 m apart. For example, index
        /// 4 is placed at offset (3.2, 3.5) from the release spot.
        /// </summary>
        private static void EnsureSpawnedVehicles()
        {
            try
            {
                for (int i = 0; i < _impounded.Count; i++)
                {
                    ImpoundedVehicle snap = _impounded[i];
                    if (ResolveSpawned(snap) != null) continue;
                    Vector3 spot = new Vector3((i % 3) * 3.2f, (i / 3) * 3.5f, 0f);
                    Spawn(snap, VehicleSpawn + spot);
                }
            }
            catch { }
        }

        /// <summary>
        /// Recreates the blip whenever the stored one is missing or no longer exists. Creation
        /// errors are logged at most once every 30 s.
        /// </summary>
        private static void EnsureBlip()
        {
            try
            {
                // A lost blip handle/pool object should recreate the marker instead
                // of permanently hiding the impound pickup.
                if (_blip != null && _blip.Exists()) return;
                _blip = World.CreateBlip(ImpoundMarker);
                if (_blip == null) return;
                // The sprite is set by its numeric id.
                _blip.Sprite = (BlipSprite)524;
                _blip.Color = BlipColor.Blue;
                _blip.Name = "Vehicle Impound";
                _blip.IsShortRange = false;
            }
            catch
            {
                // Throttle the failure log to once every 30 seconds.
                if (_lastNotifyAtMs == 0 || Environment.TickCount - _lastNotifyAtMs > 30000)
                {
                    _lastNotifyAtMs = Environment.TickCount;
                    try { OtbCrashTrail.Log("Impound.blip.fail", "could not create blip"); } catch { }
                }
            }
        }

        /// <summary>
        /// The field is nulled even when the delete fails, so the next EnsureBlip always creates a
        /// new blip.
        /// </summary>
        private static void ClearBlip()
        {
            try { if (_blip != null && _blip.Exists()) _blip.Delete(); } catch { }
            _blip = null;
        }

        /// <summary>
        /// Builds text such as "black vehicle [AB12]". The plate part is trimmed and omitted when
        /// empty.
        /// </summary>
        private static string Describe(ImpoundedVehicle v)
        {
            if (v == null) return "vehicle";
            string plate = string.IsNullOrEmpty(v.Plate) ? "" : " [" + v.Plate.Trim() + "]";
            return ColorWord(v.PrimaryColor) + " " + (string.IsNullOrEmpty(v.ModelName) ? "vehicle" : v.ModelName) + plate;
        }

        /// <summary>
        /// Maps the game's primary colour index to a coarse word. Any index not listed falls
        /// through to "colored".
        /// </summary>
        private static string ColorWord(int id)
        {
            if (id == 0 || id == 132) return "black";
            if (id >= 1 && id <= 8) return "gray";
            if (id == 11 || id == 12 || id == 27) return "red";
            if (id == 13 || id == 14 || id == 28 || id == 29 || id == 47) return "dark red";
            if (id >= 33 && id <= 36) return "yellow";
            if (id >= 38 && id <= 40) return "orange";
            if ((id >= 49 && id <= 55) || id == 64 || id == 65) return "green";
            if (id >= 61 && id <= 71) return "blue";
            if (id == 75 || id == 76) return "purple";
            if (id == 88 || id == 89) return "pink";
            if (id == 111 || id == 112) return "white";
            return "colored";
        }

        /// <summary>
        /// Lets object-initializer reads fall back to a default instead of failing the whole
        /// snapshot.
        /// </summary>
        private static float SafeFloat(Func<float> getter, float fallback)
        {
            try { return getter(); }
            catch { return fallback; }
        }

        /// <summary>
        /// Fee = base + days held × daily storage. For example, stamps three days apart give 250 +
        /// 3 × 65 = 445. A clock that moves backwards counts as 0 days, and any failure returns the
        /// base fee.
        /// </summary>
        private static int ComputeFee(ImpoundedVehicle v)
        {
            try
            {
                if (v == null) return BaseRetrievalFee;
                int today = TodayStamp();
                int days = Math.Max(0, today - Math.Max(0, v.ImpoundedAtDay));
                return Math.Max(0, v.BaseFee) + (days * Math.Max(0, v.StorageDaily));
            }
            catch { return BaseRetrievalFee; }
        }

        // Coarse day stamp from the in-game clock.
        private static int TodayStamp()
        {
            try
            {
                int y = Function.Call<int>(Hash.GET_CLOCK_YEAR);
                int m = Function.Call<int>(Hash.GET_CLOCK_MONTH);
                int d = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
                // Treats every month as 31 days and every year as 372, so stamps only need to
                // increase day by day. For example, Jan 31 = 31 + 31 = 62 and Feb 1 = 62 + 1 = 63,
                // one day apart. A failed clock read returns 0, which ComputeFee turns into zero
                // storage days.
                return (y * 372) + (m * 31) + d;
            }
            catch { return 0; }
        }
    }
}
