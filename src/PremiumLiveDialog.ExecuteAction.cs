/*
 * Turns one action name, chosen during a live dialog, into effects on the conversing ped, the
 * player or the wider world. ExecuteAction first writes a crash-trail line. A large switch then
 * sends each action name, often with several aliases per behaviour, to inline task, money or
 * animation code, or to a separate handler. Almost every step sits in its own try/catch, so one
 * failing call does not stop the next. Shared class state ties the cases together: lockedPedHandle
 * holds the ped kept in conversation, pendingDealsByPed carries agreed drug terms from agree_price
 * to the sale cases, and nearbyPedIds and lookAtHandle resolve other peds. After the switch, every
 * call that passed the target check records consequences, notes a soul event and, for some
 * actions, spreads gossip.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Runs one dialog action against one ped and returns nothing; results show up as ped
        /// tasks, money changes, notices and calls into other handlers. Each case reads only the
        /// optional parameters it needs. direction and distanceM serve go_to_direction, vehicleId
        /// and seatLabel the vehicle cases, and pedTargetId the cases aimed at another ped.
        /// animClip also carries the act for car-service negotiation, and favorDesc doubles as
        /// topic, denial or refusal text. drug, amountGrams and agreedPrice may be reassigned
        /// inside the method, so later steps see the filled-in values.
        /// </summary>
        private static void ExecuteAction(Ped target, string action, string drug, int amountGrams, int agreedPrice, int tipAmount,
            string direction = "", int distanceM = 0, string vehicleId = "", string seatLabel = "",
            string favorDesc = "", int favorReward = 0, string npcName = "",
            string pedTargetId = "", string weaponChoice = "",
            string animIntent = "", string animDict = "", string animClip = "", int animMs = 0,
            string jobDescription = "", int jobReward = 0, string jobTargetZone = "",
            string crewRole = "")
        {
            // A null or vanished ped ends the call here, before logging, dispatch, consequences,
            // the soul note and gossip, so none of those run for it.
            if (target == null || !target.Exists()) return;
            // The handle is read once and reused as the key for lockedPedHandle checks, for
            // pendingDealsByPed and for crash-trail entries. The delayed flee callback captures it
            // too, so all of these refer to the same ped even after the Ped wrapper stops
            // existing.
            int tHandleDbg = target.Handle;
            try
            {
                // Builds one compact key=value line and appends each optional field only when it
                // is set. For example, action follow_me with no extras gives "action=follow_me
                // handle=<h>". The empty catch keeps a logging failure from blocking the action
                // that follows.
                OtbCrashTrail.Log("ExecuteAction",
                    $"action={action}" +
                    (string.IsNullOrEmpty(drug) ? "" : $" drug={drug}") +
                    (amountGrams > 0 ? $" grams={amountGrams}" : "") +
                    (agreedPrice > 0 ? $" price={agreedPrice}" : "") +
                    (string.IsNullOrEmpty(direction) ? "" : $" dir={direction}") +
                    (string.IsNullOrEmpty(vehicleId) ? "" : $" veh={vehicleId}") +
                    (string.IsNullOrEmpty(pedTargetId) ? "" : $" tgt={pedTargetId}") +
                    (string.IsNullOrEmpty(weaponChoice) ? "" : $" weap={weaponChoice}") +
                    $" handle={tHandleDbg}");
            }
            catch { }
            // Outer guard for the whole dispatch. Any exception that escapes a case is dropped
            // here, and the consequence, soul and gossip steps after the switch still run.
            try
            {
                // Matching is exact and case-sensitive. A name that matches no case reaches the
                // default branch and changes nothing inside the switch, but it still reaches the
                // post-switch steps.
                switch (action)
                {
                    // Hands the ped from conversation to following. It checks that both ped and
                    // player are alive, frees the conversation lock, re-enables world reactions,
                    // wipes the current tasks and starts a follow task, then records the
                    // commitment. A break inside these nested try blocks leaves the whole switch,
                    // so a dead ped or player skips the tasking but not the post-switch steps.
                    case "follow_me":
                        try
                        {
                            bool targetAlive = false;
                            // Existence is asked through the DOES_ENTITY_EXIST native in addition
                            // to the wrapper's IsDead read. Any exception while checking leaves
                            // targetAlive false, and the case stops.
                            try { targetAlive = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, target) && !target.IsDead; } catch { }
                            if (!targetAlive) break;
                            Ped playerChar = null;
                            try { playerChar = LSL.player?.Character; } catch { }
                            bool playerAlive = false;
                            try { playerAlive = playerChar != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, playerChar) && !playerChar.IsDead; } catch { }
                            if (!playerAlive) break;
                            // If this ped is the one held in conversation, the hold is released
                            // and the shared handle is set to 0, meaning no ped is locked. The
                            // same release block comes before nearly every case below that
                            // re-tasks the ped, so a new movement task is not given while the ped
                            // is still registered as locked.
                            if (lockedPedHandle == tHandleDbg)
                            {
                                try { ReleaseLockedPed(tHandleDbg); } catch { }
                                lockedPedHandle = 0;
                            }
                            // BlockPermanentEvents is turned off so the ped responds to world
                            // events again once it leaves the conversation hold.
                            try { if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, target)) target.BlockPermanentEvents = false; } catch { }
                            // Danger entries are written just before the native call they name.
                            // The last one in the trail therefore shows which step was about to
                            // run.
                            try { OtbCrashTrail.Danger("follow_me.ClearTasksImmediately", $"h={tHandleDbg}"); } catch { }
                            // CLEAR_PED_TASKS_IMMEDIATELY stops whatever the ped was doing at
                            // once, so nothing left over from the conversation competes with the
                            // follow task set next. The existence check is repeated because the
                            // ped can vanish between steps.
                            try
                            {
                                if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, target))
                                    Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, target);
                            }
                            catch { }
                            try { OtbCrashTrail.Danger("follow_me.FollowToOffset", $"h={tHandleDbg}"); } catch { }
                            try
                            {
                                if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, target) && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, playerChar))
                                {
                                    // Follows the player at offset (0, -1, 0), one unit behind
                                    // along the player's own Y axis. The remaining arguments are
                                    // speed 2.5, timeout -1, follow distance 1.5 and persistence
                                    // on. The task is only given when both entities still exist.
                                    target.Task.FollowToOffsetFromEntity(playerChar, new Vector3(0f, -1.0f, 0f), 2.5f, -1, 1.5f, true);
                                }
                            }
                            catch { }
                            // Keeps the follow task alive if the ped is later marked as no longer
                            // needed, so releasing script ownership does not end the follow.
                            try
                            {
                                if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, target))
                                    target.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                            }
                            catch { }
                            // The commitment is recorded after the task is issued and with 0 as
                            // its last argument, as in the other immediate commitments in this
                            // method. A failure here does not undo the task.
                            try { OtbActionCommitment.CommitFollowPlayer(target, 0); } catch { }
                            try { UI.Notify("~b~Live Dialog:~s~ ped is on you."); } catch { }
                        }
                        catch { }
                        break;
                    // Unlike the movement cases, wait_here does not release the conversation lock.
                    // It locks the ped into the conversation and records a wait commitment. A dead
                    // or missing ped gets nothing, not even a notice.
                    case "wait_here":
                        try
                        {
                            bool alive0 = false;
                            try { alive0 = target.Exists() && !target.IsDead; } catch { }
                            if (alive0)
                            {
                                // LockPedInConversation runs before the commitment is written, so
                                // the wait is recorded only after the hold is in place.
                                try { LockPedInConversation(target); } catch { }
                                try { OtbActionCommitment.CommitWaitHere(target, 0); } catch { }
                                try { UI.Notify("~b~Live Dialog:~s~ ped will wait here."); } catch { }
                            }
                        }
                        catch { }
                        break;
                    // Walks the ped a clamped distance in a spoken direction, measured from where
                    // the ped stands. The conversation lock is released before the direction is
                    // checked, so an unusable direction still leaves the ped unlocked.
                    case "go_to_direction":
                        try
                        {
                            bool alive = false;
                            try { alive = target.Exists() && !target.IsDead; } catch { }
                            if (!alive) break;
                            if (lockedPedHandle == tHandleDbg)
                            {
                                try { ReleaseLockedPed(tHandleDbg); } catch { }
                                lockedPedHandle = 0;
                            }
                            // DirectionToVector turns the spoken direction into a vector. A result
                            // whose squared length is 0.01 or less, such as for a direction it
                            // does not recognise, counts as no direction, and no task is given.
                            var dirVec = DirectionToVector(direction);
                            // Clamps the distance to the range 3 to 30: distanceM 0 gives 3, 12
                            // stays 12, and 100 gives 30.
                            float dist = Math.Max(3f, Math.Min(30f, (float)distanceM));
                            if (dirVec.LengthSquared() > 0.01f)
                            {
                                Vector3 cur = Vector3.Zero;
                                try { cur = target.Position; } catch { }
                                // The destination is offset from the ped's own position, not the
                                // player's. A ped at (100, 50, 20) sent along (1, 0, 0) for 12
                                // ends up heading to (112, 50, 20).
                                Vector3 dest = cur + dirVec * dist;
                                // ClearAll comes first so the nav-mesh walk replaces the current
                                // task instead of following it. The commitment is recorded only
                                // while the ped still exists.
                                try { if (target.Exists()) target.Task.ClearAll(); } catch { }
                                try { if (target.Exists()) target.Task.FollowNavMeshTo(dest, null, -1, 0.25f, default(FollowNavMeshFlags), 40000f); } catch { }
                                try { if (target.Exists()) OtbActionCommitment.CommitGoToCoord(target, dest, 0); } catch { }
                            }
                        }
                        catch { }
                        break;
                    // Gets the ped into the player's current vehicle or, when the player is on
                    // foot, queues them for a ride and has them follow. Each exit path writes its
                    // own crash-trail line: target_invalid, player_invalid, short_circuit_riding,
                    // short_circuit_seated, done_in_veh or queueForRide. The path taken can
                    // therefore be read back from the trail.
                    case "enter_player_vehicle":
                        try
                        {
                            try { OtbCrashTrail.Danger("enter_player_vehicle.start", $"h={tHandleDbg}"); } catch { }
                            bool pedValid = false;
                            try { pedValid = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, target) && !target.IsDead; } catch { }
                            if (!pedValid) { try { OtbCrashTrail.Log("enter_player_vehicle.target_invalid", ""); } catch { } break; }
                            Ped playerChar = null;
                            try { playerChar = LSL.player?.Character; } catch { }
                            bool playerValidEntry = false;
                            try { playerValidEntry = playerChar != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, playerChar) && !playerChar.IsDead; } catch { }
                            if (!playerValidEntry) { try { OtbCrashTrail.Log("enter_player_vehicle.player_invalid", ""); } catch { } break; }
                            // A ped already riding with the player only has the ride commitment
                            // refreshed with their current vehicle. No enter task is issued, so
                            // repeating the action does not re-seat them.
                            bool alreadyRiding = false;
                            try { alreadyRiding = IsRidingWithPlayer(target); } catch { }
                            if (alreadyRiding)
                            {
                                try { OtbCrashTrail.Log("enter_player_vehicle.short_circuit_riding", $"h={tHandleDbg}"); } catch { }
                                try { OtbActionCommitment.CommitRideWithPlayer(target, target.CurrentVehicle, 0); } catch { }
                                // This notice has no try of its own; an exception here is absorbed
                                // by the case-level catch.
                                UI.Notify("~b~Ped already riding with you.~s~");
                                break;
                            }
                            Vehicle playerVeh = null;
                            try { playerVeh = playerChar.CurrentVehicle; } catch { }
                            bool hasVeh = false;
                            try { hasVeh = playerVeh != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, playerVeh); } catch { }
                            // hasVeh is false when the player is on foot or the vehicle no longer
                            // exists. Either way control goes to the ride-queue branch below.
                            if (hasVeh)
                            {
                                bool alreadyInThis = false;
                                // IsInVehicle is true for any vehicle, not just the player's, so a
                                // ped seated elsewhere is turned away here. The ride commitment is
                                // written only if IsRidingWithPlayer confirms the ped is in the
                                // player's vehicle.
                                try { alreadyInThis = target.IsInVehicle(); } catch { }
                                if (alreadyInThis)
                                {
                                    try { OtbCrashTrail.Log("enter_player_vehicle.short_circuit_seated", $"h={tHandleDbg}"); } catch { }
                                    try { if (IsRidingWithPlayer(target)) OtbActionCommitment.CommitRideWithPlayer(target, target.CurrentVehicle, 0); } catch { }
                                    UI.Notify("~b~Ped already in a vehicle.~s~");
                                    break;
                                }
                                if (lockedPedHandle == tHandleDbg)
                                {
                                    try { ReleaseLockedPed(tHandleDbg); } catch { }
                                    lockedPedHandle = 0;
                                }
                                try { OtbCrashTrail.Danger("enter_player_vehicle.ProtectPassenger", $"h={tHandleDbg}"); } catch { }
                                // ProtectPassenger is applied before the tasks are cleared and the
                                // enter task is issued, so its settings are in place before the
                                // ped starts moving.
                                try { ProtectPassenger(target); } catch { }
                                try { OtbCrashTrail.Danger("enter_player_vehicle.ClearAll", $"h={tHandleDbg}"); } catch { }
                                try
                                {
                                    if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, target))
                                        target.Task.ClearAll();
                                }
                                catch { }
                                // PickFreeSeat chooses the seat in the player's vehicle. It has no
                                // inner try, so an exception from it falls to the case-level
                                // catch, and then no enter task and no commitment are issued.
                                VehicleSeat seat = PickFreeSeat(playerVeh);
                                try { OtbCrashTrail.Danger("enter_player_vehicle.EnterVehicle", $"h={tHandleDbg} seat={seat}"); } catch { }
                                try
                                {
                                    // Both the ped and the vehicle are checked again just before
                                    // tasking, since either can vanish during the steps above.
                                    // EnterVehicle is given timeout -1, speed 1.5 and no special
                                    // flags.
                                    if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, target) && playerVeh.Exists())
                                        target.Task.EnterVehicle(playerVeh, seat, -1, 1.5f, EnterVehicleFlags.None);
                                }
                                catch { }
                                // The enter commitment is recorded whether or not the task call
                                // above succeeded.
                                try { OtbActionCommitment.CommitEnterVehicle(target, playerVeh, 0); } catch { }
                                try { OtbCrashTrail.Log("enter_player_vehicle.done_in_veh", $"h={tHandleDbg}"); } catch { }
                            }
                            else
                            {
                                // No vehicle yet — queue the ped for a ride and have them follow the player.
                                try { OtbCrashTrail.Log("enter_player_vehicle.queueForRide", $"h={tHandleDbg}"); } catch { }
                                // On foot, the ped gets no enter task yet. QueuePedForRide
                                // registers them for the ride, and the follow commitment is
                                // written with 0 like the other immediate ones.
                                try { QueuePedForRide(target); } catch { }
                                try { OtbActionCommitment.CommitFollowPlayer(target, 0); } catch { }
                                UI.Notify("~b~Ped:~s~ following you to the car.");
                            }
                        }
                        catch { }
                        break;
                    // Sends the ped to the vehicle named by vehicleId, or to the player's current
                    // vehicle if that one cannot be found, and seats them by seatLabel. A ped
                    // already in any vehicle is turned away with a notice, and nothing else
                    // changes.
                    case "enter_vehicle":
                        try
                        {
                            bool alive = false;
                            try { alive = target.Exists() && !target.IsDead; } catch { }
                            if (!alive) break;
                            bool alreadyIn = false;
                            try { alreadyIn = target.IsInVehicle(); } catch { }
                            if (alreadyIn) { UI.Notify("~b~Ped already in a vehicle.~s~"); break; }
                            Vehicle veh = null;
                            // A null result or a vanished vehicle both count as not found and
                            // trigger the fallback to the player's vehicle. The validity flag is
                            // then worked out again for whichever vehicle was chosen.
                            try { veh = ResolveVehicleById(vehicleId); } catch { }
                            bool vehValid = false;
                            try { vehValid = veh != null && veh.Exists(); } catch { }
                            if (!vehValid)
                            {
                                // Fall back to the player's own vehicle when the named one can't be found.
                                try
                                {
                                    var pc = LSL.player?.Character;
                                    if (pc != null && pc.Exists())
                                    {
                                        var pv = pc.CurrentVehicle;
                                        if (pv != null && pv.Exists()) veh = pv;
                                    }
                                }
                                catch { }
                                try { vehValid = veh != null && veh.Exists(); } catch { }
                            }
                            if (!vehValid)
                            {
                                // The notice quotes the raw vehicleId, which is empty when no id
                                // was given and the player has no vehicle either.
                                try { UI.Notify($"~o~Live Dialog:~s~ ped wanted to get in '{vehicleId}' but I can't find that car."); } catch { }
                                break;
                            }
                            // If the parsed seat holds a non-player ped, the first empty seat
                            // among Passenger, LeftRear and RightRear is used, checked in that
                            // order. For example, Passenger requested but taken and LeftRear empty
                            // gives LeftRear. If all three are taken the parsed seat is kept. A
                            // seat held by the player is not redirected.
                            VehicleSeat seat = ParseVehicleSeat(seatLabel);
                            try
                            {
                                Ped occupant = veh.GetPedOnSeat(seat);
                                if (occupant != null && !occupant.IsPlayer)
                                {
                                    if (veh.GetPedOnSeat(VehicleSeat.Passenger) == null) seat = VehicleSeat.Passenger;
                                    else if (veh.GetPedOnSeat(VehicleSeat.LeftRear) == null) seat = VehicleSeat.LeftRear;
                                    else if (veh.GetPedOnSeat(VehicleSeat.RightRear) == null) seat = VehicleSeat.RightRear;
                                }
                            }
                            catch { }
                            // The lock is released only after a vehicle and seat are settled, so a
                            // lookup failure leaves the ped still held in conversation.
                            if (lockedPedHandle == tHandleDbg)
                            {
                                try { ReleaseLockedPed(tHandleDbg); } catch { }
                                lockedPedHandle = 0;
                            }
                            try { if (target.Exists()) target.Task.ClearAll(); } catch { }
                            // ClearAll goes first so the enter task is not stacked on an old one.
                            // The task and the commitment each check both entities again.
                            try { if (target.Exists() && veh.Exists()) target.Task.EnterVehicle(veh, seat, -1, 1.5f, EnterVehicleFlags.None); } catch { }
                            try { if (target.Exists() && veh.Exists()) OtbActionCommitment.CommitEnterVehicle(target, veh, 0); } catch { }
                            // The notice shows the seat's enum name, for example "heading to
                            // vehicle (LeftRear)" when no vehicleId was given. Unlike most cases,
                            // a failure in this case is reported to the player with the exception
                            // message.
                            try { UI.Notify($"~b~Ped:~s~ heading to {(string.IsNullOrEmpty(vehicleId) ? "vehicle" : vehicleId)} ({seat})."); } catch { }
                        }
                        catch (Exception ex) { try { UI.Notify($"~r~enter_vehicle failed:~s~ {ex.Message}"); } catch { } }
                        break;
                    // Only peds registered in OtbDetectiveCases.DetectivePedHandleToCaseId trigger
                    // the arrest. Any other handle, or a read failure that leaves 0, logs a skip
                    // reason and does nothing else.
                    case "take_downtown":
                        try
                        {
                            int tHandle = 0;
                            try { tHandle = target.Handle; } catch { }
                            // The handle is read again here instead of reusing tHandleDbg, so a
                            // failed read shows up as 0 and ends the case with a logged reason.
                            if (tHandle == 0) { try { OtbCrashTrail.Log("take_downtown.skip", "no target handle"); } catch { } break; }
                            if (!OtbDetectiveCases.DetectivePedHandleToCaseId.ContainsKey(tHandle))
                            {
                                try { OtbCrashTrail.Log("take_downtown.skip_notdet", $"h={tHandle}"); } catch { }
                                break;
                            }
                            try { OtbCrashTrail.Danger("take_downtown.fire", $"h={tHandle}"); } catch { }
                            // FireDowntownArrest gets only the handle. It has no inner try, so its
                            // exception reaches this case's catch, which logs the message instead
                            // of dropping it silently.
                            OtbDetectiveCases.FireDowntownArrest(tHandle);
                        }
                        catch (Exception ex) { try { OtbCrashTrail.Log("take_downtown.ex", ex.Message); } catch { } }
                        break;
                    // Ends the interaction by sending the ped away from the player. It releases
                    // any ride hold and the conversation lock. A seated ped is made to leave the
                    // vehicle and the walk is scheduled for later; a ped on foot has tasks cleared
                    // (unless fighting) and walks 25 units away. The pending deal is dropped on
                    // every path.
                    case "walk_away":
                        try
                        {
                            try { OtbCrashTrail.Danger("walk_away.start", $"h={tHandleDbg}"); } catch { }
                            bool alive = false;
                            try { alive = target.Exists() && !target.IsDead; } catch { }
                            // For a dead or missing ped the pending deal is removed before the
                            // break, because the break skips the removal at the end of the case.
                            if (!alive) { pendingDealsByPed.Remove(tHandleDbg); break; }
                            // Walk-away is an intentional re-task: release the ride-hold first.
                            try { ReleaseRideHoldForExit(target, tHandleDbg, "walk_away"); } catch { }
                            if (lockedPedHandle == tHandleDbg)
                            {
                                try { ReleaseLockedPed(tHandleDbg); } catch { }
                                lockedPedHandle = 0;
                            }
                            bool wasFighting = false;
                            // wasFighting is read before any tasks are cleared, so it reflects the
                            // ped's state when the action arrived. It decides only whether
                            // ClearAll is skipped further down.
                            try { wasFighting = OtbMercenary.IsActivelyEngaging(target); } catch { }
                            // Never clear combat tasks for a paid/active shooter — the fight is the service.
                            bool inVeh = false;
                            try { inVeh = target.IsInVehicle(); } catch { }
                            // A seated ped first gets a LeaveVehicle task, and the walk away is
                            // scheduled for 3200 ms later so the exit can finish. inVeh also
                            // blocks the on-foot ClearAll and GoTo below, so a seated ped's only
                            // walk comes from the scheduled callback.
                            if (inVeh)
                            {
                                // Evict from the vehicle first so foot flee/walk-away is consistent.
                                try { if (target.Exists()) target.Task.LeaveVehicle(LeaveVehicleFlags.None); } catch { }
                                // The Ped is copied into a local for the closure. The callback
                                // checks again for existence, death and still being seated, and
                                // gives up if any of them fails.
                                Ped walkPed = target;
                                ScheduleInPublic(3200, () =>
                                {
                                    try
                                    {
                                        if (walkPed == null || !walkPed.Exists() || walkPed.IsDead) return;
                                        bool still = false;
                                        try { still = walkPed.IsInVehicle(); } catch { }
                                        if (still) return;
                                        Ped pl = null;
                                        try { pl = LSL.player?.Character; } catch { }
                                        Vector3 selfPos = walkPed.Position;
                                        // The default direction (1, 0, 0) is used when the player
                                        // cannot be found. Otherwise the direction is the
                                        // horizontal vector from player to ped, or the ped's
                                        // forward vector when the two stand on the same spot.
                                        Vector3 away = new Vector3(1, 0, 0);
                                        try
                                        {
                                            if (pl != null && pl.Exists())
                                            {
                                                away = selfPos - pl.Position;
                                                away.Z = 0f;
                                                if (away.LengthSquared() < 0.01f) away = walkPed.ForwardVector;
                                                // Z is zeroed again because the forward-vector
                                                // fallback can carry a vertical part. Normalize then
                                                // makes the 22-unit step purely horizontal.
                                                away.Z = 0f;
                                                away.Normalize();
                                            }
                                        }
                                        catch { }
                                        // Example: a ped at (10, 0, 5) with the player at (0, 0,
                                        // 5) gives away (1, 0, 0) and dest (32, 0, 5) before
                                        // snapping. SnapToSidewalk gets a 35-unit search radius;
                                        // if it throws, the raw point is used.
                                        Vector3 dest = selfPos + away * 22f;
                                        try { dest = OtbPedRealism.SnapToSidewalk(dest, 35f); } catch { }
                                        try
                                        {
                                            walkPed.Task.FollowNavMeshTo(dest, null, -1, 0.25f, default(FollowNavMeshFlags), 40000f);
                                        }
                                        catch { }
                                        try
                                        {
                                            // This commitment passes 45000 where the immediate
                                            // cases in this method pass 0.
                                            OtbActionCommitment.CommitGoToCoord(walkPed, dest, 45000);
                                        }
                                        catch { }
                                    }
                                    catch { }
                                });
                            }
                            // ClearAll is skipped for a ped the mercenary code reports as
                            // engaging, so its combat task survives. It is also skipped for a
                            // seated ped, where clearing would cancel the LeaveVehicle task just
                            // issued.
                            if (!wasFighting && !inVeh)
                            {
                                try { OtbCrashTrail.Danger("walk_away.ClearAll", $"h={tHandleDbg}"); } catch { }
                                try
                                {
                                    if (target.Exists()) target.Task.ClearAll();
                                }
                                catch { }
                            }
                            Ped playerChar = null;
                            try { playerChar = LSL.player?.Character; } catch { }
                            bool playerExists = false;
                            try { playerExists = playerChar != null && playerChar.Exists() && !playerChar.IsDead; } catch { }
                            bool targetExists = false;
                            try { targetExists = target.Exists() && !target.IsDead; } catch { }
                            // On-foot path, which needs a living player and ped with the ped not
                            // seated. The ped goes 25 units further along the horizontal
                            // player-to-ped line: ped at (4, 3) with the player at the origin
                            // gives direction (0.8, 0.6) and fleeDest (24, 18). Within 0.1 units
                            // of each other no GoTo is given. The GoTo is issued even when
                            // wasFighting is true.
                            if (playerExists && targetExists && !inVeh)
                            {
                                Vector3 selfPos = Vector3.Zero;
                                Vector3 playerPos = Vector3.Zero;
                                try { selfPos = target.Position; } catch { }
                                try { playerPos = playerChar.Position; } catch { }
                                Vector3 awayDir = selfPos - playerPos;
                                awayDir = new Vector3(awayDir.X, awayDir.Y, 0f);
                                if (awayDir.LengthSquared() > 0.01f)
                                {
                                    awayDir = awayDir.Normalized;
                                    Vector3 fleeDest = selfPos + awayDir * 25f;
                                    // Native GoTo for nav-mesh pathing toward fleeDest.
                                    try { OtbCrashTrail.Danger("walk_away.GoTo", $"h={tHandleDbg}"); } catch { }
                                    try { if (target.Exists()) target.Task.GoTo(fleeDest); } catch { }
                                }
                            }
                            try { OtbCrashTrail.Danger("walk_away.done", ""); } catch { }
                        }
                        catch { }
                        // Runs after the case's try whatever happened inside it, so the pending
                        // deal is cleared even if re-tasking threw.
                        pendingDealsByPed.Remove(tHandleDbg);
                        break;
                    // These four aliases first try to start an agreed fade scene under their own
                    // name; if one starts, the pending deal is dropped and nothing else happens.
                    // Otherwise goto case falls into attack. For a non-police target, attack tries
                    // a fade again under attack_action before starting real combat.
                    case "square_up":
                    case "agreed_fight":
                    case "run_fade":
                    case "catch_fade":
                        if (TryStartAgreedFadeFromDialog(target, action))
                        {
                            pendingDealsByPed.Remove(tHandleDbg);
                            break;
                        }
                        goto case "attack";
                    // A police target is treated as a detention instead of a fight: the wanted
                    // level is raised to at least 1, the officer is sent toward the player and
                    // speaks a detention line. Any other ped is moved to the HATES_PLAYER group
                    // and told to fight the player, unless an agreed fade starts first.
                    case "attack":
                        try
                        {
                            try { OtbCrashTrail.Danger("attack.start", $"h={tHandleDbg}"); } catch { }
                            bool targetValid = false;
                            try { targetValid = target.Exists() && !target.IsDead; } catch { }
                            // A dead target drops the pending deal before leaving, since the break
                            // skips the removal at the end of the case.
                            if (!targetValid) { pendingDealsByPed.Remove(tHandleDbg); break; }
                            if (lockedPedHandle == tHandleDbg)
                            {
                                try { ReleaseLockedPed(tHandleDbg); } catch { }
                                lockedPedHandle = 0;
                            }
                            Ped playerChar = null;
                            try { playerChar = LSL.player?.Character; } catch { }
                            bool playerExists = false;
                            try { playerExists = playerChar != null && playerChar.Exists() && !playerChar.IsDead; } catch { }
                            if (playerExists && target.Exists())
                            {
                            // Cop interaction: if the AI is law enforcement, treat the "attack" as a detention
                            // request rather than a free fight. Start a wanted level, send the cop toward the
                            // player, and push a "Hands behind your back" line.
                            bool targetIsCop = false;
                            // If IsPolice throws, the target is counted as not police, and the
                            // case takes the combat branch.
                            try { targetIsCop = LsFunctions.IsPolice(target); } catch { targetIsCop = false; }
                            if (targetIsCop)
                            {
                                try { OtbCrashTrail.Danger("attack.copDetain", $"h={tHandleDbg}"); } catch { }
                                // The level is only raised, never lowered: 0 becomes 1, and an
                                // existing 3 stays 3.
                                try { if (GTA.Game.Player.WantedLevel < 1) GTA.Game.Player.WantedLevel = 1; } catch { }
                                try { target.BlockPermanentEvents = false; } catch { }
                                // Combat attribute 46 is switched on for the officer. The same
                                // attribute is set in bodyguard_mode and draw_weapon.
                                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, target, 46, true); } catch { }
                                // Route the officer toward the player so detainment is reachable.
                                try
                                {
                                    // Sends the officer toward the player with no time limit (-1).
                                    // The other numeric arguments are passed to the native as
                                    // written.
                                    Function.Call(Hash.TASK_GO_TO_ENTITY, target, playerChar, -1, 1.6f, 2.2f, 1073741824, 0);
                                }
                                catch { }
                                try { PublicSpeakAsPed(target, "Alright, that's enough. Turn around, hands behind your back."); } catch { }
                                try { UI.Notify("~b~The officer is detaining you.~s~ Hold ~y~H~s~ unarmed to surrender, or run."); } catch { }
                            }
                            else
                            {
                            // This fade attempt covers both a plain attack and the aliases that
                            // fell through. If it succeeds, the deal is removed and the break
                            // leaves the switch before any group change or combat task.
                            if (TryStartAgreedFadeFromDialog(target, "attack_action"))
                            {
                                pendingDealsByPed.Remove(tHandleDbg);
                                break;
                            }
                            // Mark target hostile (HATES_PLAYER group) before FightAgainst so ambient
                            // reactions don't override the combat task.
                            try
                            {
                                // The group is assigned before FightAgainst. If the assignment
                                // throws, the fight task is still issued.
                                target.RelationshipGroup = World.AddRelationshipGroup("HATES_PLAYER");
                            }
                            catch { }
                            try { OtbCrashTrail.Danger("attack.FightAgainst", $"h={tHandleDbg}"); } catch { }
                            try
                            {
                                if (target.Exists()) target.Task.FightAgainst(playerChar);
                            }
                            catch { }
                            }
                            }
                        }
                        catch { }
                        // Reached after both the detention and the combat branch, so any pending
                        // deal with this ped is cleared once the confrontation starts.
                        pendingDealsByPed.Remove(tHandleDbg);
                        break;
                    // All four aliases move cash from the ped to the player; none of them pays the
                    // ped. The amount is tipAmount, or else agreedPrice. It is capped by
                    // SCENE_MAX_TAKE_AMOUNT for rob_ped and by MIN_WASAPI_GAP_MS for the other
                    // three, then limited by what the ped is treated as holding.
                    case "tip":
                    case "pay_player":
                    case "take_from_ped":
                    case "rob_ped":
                        // tipAmount wins when it is positive: tip 0 with price 40 gives 40, and
                        // tip 15 with price 40 gives 15. A result of zero or less stops with a
                        // notice before any money moves.
                        int amt = tipAmount > 0 ? tipAmount : agreedPrice;
                        int cap = action == "rob_ped" ? SCENE_MAX_TAKE_AMOUNT : MIN_WASAPI_GAP_MS;
                        if (amt <= 0) { try { UI.Notify($"~o~{action}: no amount specified."); } catch { } break; }
                        if (amt > cap) amt = cap;
                        int pedMoney0 = 0;
                        // A failed read leaves pedMoney0 at 0, and the floor below then replaces
                        // it.
                        try { pedMoney0 = target.Money; } catch { }
                        if (action == "rob_ped")
                        {
                            // A ped holding less than MAX_TURNS_PER_PED is treated as holding a
                            // random amount from MAX_TURNS_PER_PED up to 79, since Random.Next
                            // excludes its upper bound. That random figure only limits amt and is
                            // never written back to the ped.
                            if (pedMoney0 < MAX_TURNS_PER_PED) pedMoney0 = LSL.rnd.Next(MAX_TURNS_PER_PED, 80);
                            amt = Math.Min(amt, pedMoney0);
                        }
                        else
                        {
                            // The other three actions use the same floor. Math.Max(0, …) keeps the
                            // limit from going negative.
                            if (pedMoney0 < MAX_TURNS_PER_PED) pedMoney0 = LSL.rnd.Next(MAX_TURNS_PER_PED, 80);
                            amt = Math.Min(amt, Math.Max(0, pedMoney0));
                        }
                        if (amt <= 0) { try { UI.Notify("~o~Ped is broke — nothing to take."); } catch { } break; }
                        int playerBefore = 0;
                        int playerAfter = 0;
                        // The player is paid by setting Money to the earlier reading plus amt. The
                        // value is then read back so the real gain can be measured.
                        try { playerBefore = Game.Player.Money; } catch { }
                        try { Game.Player.Money = playerBefore + amt; } catch { }
                        try { playerAfter = Game.Player.Money; } catch { }
                        // The ped loses amt but never drops below 0: Money 30 with amt 50 leaves
                        // 0.
                        try { target.Money = Math.Max(0, target.Money - amt); } catch { }
                        // granted is the measured gain. When it falls short of amt, the shortfall
                        // is added once more and both figures are shown: expected 50 but got 40
                        // adds another 10.
                        int granted = playerAfter - playerBefore;
                        if (granted < amt)
                        {
                            // Top-up if GTA-side money setter rounded down (unlikely but safe).
                            try
                            {
                                int topUp = amt - granted;
                                Game.Player.Money = Game.Player.Money + topUp;
                            }
                            catch { }
                            try { UI.Notify($"~o~Money transfer partial: expected +${amt} got +${granted}, retried."); } catch { }
                        }
                        if (action == "rob_ped")
                        {
                            try
                            {
                                Ped robRobber = null;
                                try { robRobber = LSL.player?.Character; } catch { }
                                if (robRobber != null && robRobber.Exists())
                                    OtbVisibleActions.PlayRobbedCompliance(target, robRobber, 3600);
                            }
                            catch { }
                        }
                        else
                        {
                            // Other transfers play a cash-count animation on the ped for
                            // FACE_PLAYER_REFRESH_MS. A robbery instead plays a 3600 ms compliance
                            // animation aimed at the player.
                            try { OtbVisibleActions.PlayCashCount(target, FACE_PLAYER_REFRESH_MS); } catch { }
                        }
                        try
                        {
                            // The handoff animation carries the green +$amount label. If it
                            // throws, a plain notice with the same amount is shown instead, so the
                            // figure appears either way.
                            PlayHandoffAnimation(target, "cash", $"~g~+${amt}~s~ from {(action == "rob_ped" ? "robbery" : "ped")}.",
                                true);
                        }
                        catch { try { UI.Notify($"~g~+${amt}~s~ from ped (no anim)."); } catch { } }
                        // A robbery also raises the current area's Heat, reports a headline with
                        // the area name, registers the robbery and schedules the victim's flee.
                        // Each step has its own try, so one failing does not stop the rest.
                        if (action == "rob_ped")
                        {
                            // Robbery while talking: the victim visibly flees after the beat.
                            try
                            {
                                if (LSL.areas != null && LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count)
                                {
                                    // Heat goes up by 50 but stops at 1000: 980 becomes 1000.
                                    // Nothing changes when areaIndex is outside the area list.
                                    LSL.areas[LSL.areaIndex].Heat =
                                        Math.Min(1000f, LSL.areas[LSL.areaIndex].Heat + 50f);
                                }
                            }
                            catch { }
                            try
                            {
                                string areaName = LSL.areas != null && LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count ? LSL.areas[LSL.areaIndex].Name : "";
                                OtbHeadlines.NotifyRobbery(amt, areaName);
                            }
                            catch { }
                            try
                            {
                                // The tracker gets the measured gain when it is positive, and
                                // otherwise the intended amount.
                                int trackedRob = granted > 0 ? granted : amt;
                                OtbRobberyTracker.RegisterVoiceCommandedRobbery(target, trackedRob);
                            }
                            catch { }
                            // Capture target and handle for the delayed flee; validity is re-checked at fire time.
                            Ped fleeTarget = target;
                            int fleeHandle = tHandleDbg;
                            // After 4000 ms the victim is released from the conversation lock if
                            // still held and has tasks cleared. Then they react to and flee from
                            // the player.
                            ScheduleIn(4000, () =>
                            {
                                try {
                                    if (fleeTarget == null || !fleeTarget.Exists()) return;
                                    if (lockedPedHandle == fleeHandle)
                                    {
                                        try { ReleaseLockedPed(fleeHandle); } catch { }
                                        lockedPedHandle = 0;
                                    }
                                    // ClearAll has no inner try. If it throws, the outer catch of
                                    // the callback ends it before any flee is given.
                                    fleeTarget.Task.ClearAll();
                                    // Native flee task away from the player; nav-mesh walk as fallback.
                                    try { fleeTarget.Task.ReactAndFlee(LSL.player.Character); }
                                    catch
                                    {
                                        // If ReactAndFlee throws, this fallback walks the victim
                                        // 60 units straight away from the player on the nav mesh:
                                        // a victim at (10, 0) with the player at the origin heads
                                        // for (70, 0).
                                        Vector3 away = fleeTarget.Position - LSL.player.Character.Position;
                                        away.Z = 0f;
                                        try { away = away.Normalized * 60f; } catch { }
                                        try { fleeTarget.Task.FollowNavMeshTo(fleeTarget.Position + away, null, -1, 0.25f, default(FollowNavMeshFlags), 40000f); } catch { }
                                    }
                                } catch { }
                            });
                        }
                        break;
                    // ---- Home invasion ----
                    case "home_invasion":
                    case "take_to_home":
                    case "go_to_their_place":
                    case "drive_to_house":
                    case "rob_at_home":
                        try
                        {
                            if (target != null)
                            {
                                // The price is tipAmount, else agreedPrice, else 0. The dance,
                                // materialistic, contract, pimp and car-intimacy cases below use
                                // the same order, while bribe_cop and hire_shooter try agreedPrice
                                // first.
                                int hiPrice = tipAmount > 0 ? tipAmount :
                                             agreedPrice > 0 ? agreedPrice : 0;
                                // OtbHomeInvasion.TryStart gets 0 when neither amount is set; what
                                // it does with that is left to it.
                                OtbHomeInvasion.TryStart(target, hiPrice);
                            }
                        }
                        catch { }
                        break;
                    // ---- Hangouts
                    case "share_smoke":
                    case "smoke_together":
                    case "pass_blunt":
                    case "spark":
                    case "share_drink":
                    case "drink_together":
                    case "shots":
                    case "toast":
                        try
                        {
                            // ResolveAction maps the alias to a hangout kind. A null result, for a
                            // name it does not map, means nothing is triggered.
                            var hKind = OtbHangoutActions.ResolveAction(action);
                            if (hKind != null && target != null)
                            {
                                OtbHangoutActions.Trigger(target, hKind.Value);
                            }
                        }
                        catch { }
                        break;
                    case "dance_with":
                    case "dance_together":
                    case "lets_dance":
                        try
                        {
                            // One mutual dance between the player and the target.
                            if (target != null) OtbDanceActions.TriggerMutual(target);
                        }
                        catch { }
                        break;
                    case "group_dance":
                    case "block_party":
                    case "throw_party":
                    case "everybody_dance":
                        // The group party and the twerk circle take no target argument, so only
                        // the player's surroundings matter for them.
                        try { OtbDanceActions.TriggerGroupParty(); } catch { }
                        break;
                    case "lap_dance":
                    case "private_session":
                    case "vip_dance":
                        try { if (target != null) OtbDanceActions.TriggerLapDance(target); } catch { }
                        break;
                    case "slow_dance":
                    case "hold_me":
                    case "romance_dance":
                        try { if (target != null) OtbDanceActions.TriggerSlowDance(target); } catch { }
                        break;
                    case "twerk_circle":
                    case "throw_it_up":
                    case "shake_it_for_me":
                        // Like the group party, this trigger takes no target.
                        try { OtbDanceActions.TriggerTwerkCircle(); } catch { }
                        break;
                    case "romantic_dance":
                    case "private_show":
                    case "dance_for_me_baby":
                    case "shake_for_me":
                    case "twerk_for_me":
                        try { if (target != null) OtbDanceActions.TriggerRomanticDance(target); } catch { }
                        break;
                    case "paid_dance":
                    case "pay_to_dance":
                    case "pay_to_twerk":
                    case "tip_to_dance":
                    case "tip_to_twerk":
                    case "offer_for_dance":
                        try
                        {
                            if (target != null)
                            {
                                // Same price order as home invasion; TriggerPaidDance receives 0
                                // when neither amount is set.
                                int paidPrice = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0;
                                OtbDanceActions.TriggerPaidDance(target, paidPrice);
                            }
                        }
                        catch { }
                        break;
                    case "hug":
                    case "give_hug":
                    case "embrace":
                    case "kiss":
                    case "peck":
                    case "give_kiss":
                    case "make_out":
                    case "makeout":
                    case "deep_kiss":
                    case "hold_hands":
                    case "take_hand":
                    case "cuddle":
                    case "snuggle":
                    case "lay_together":
                    case "whisper":
                    case "whisper_in_ear":
                    case "lean_in_close":
                        try
                        {
                            // Every alias in this block resolves to a kind through ResolveAction.
                            // A null result means nothing plays.
                            var intimateKind = OtbIntimateActions.ResolveAction(action);
                            if (intimateKind != null && target != null)
                            {
                                OtbIntimateActions.Trigger(intimateKind.Value, target);
                            }
                        }
                        catch { }
                        break;
                    case "bed_scene":
                    case "spend_the_night":
                    case "intimate_night":
                    case "take_to_bed":
                        try { if (target != null) OtbBedScene.Trigger(target); } catch { }
                        break;
                    case "acknowledge_anniversary":
                    case "remember_date":
                    case "happy_anniversary":
                        try
                        {
                            if (target != null)
                            {
                                // GetOrCreateRecord returns the ped's record.
                                // ApplyAnniversaryAcknowledgement returns a positive value when it
                                // applied the acknowledgement and fills in label.
                                var rec = OtbCore.GetOrCreateRecord(target);
                                string label;
                                int applied = OtbRelationshipMemory.ApplyAnniversaryAcknowledgement(rec, out label);
                                if (applied > 0)
                                {
                                    // The +10 and +8 in this message are fixed text here, not read
                                    // from applied.
                                    try { UI.Notify($"~p~She melted~s~ — you remembered the {label} anniversary. +10 Interest, +8 Rep."); } catch { }
                                }
                                else
                                {
                                    try { UI.Notify("~y~Not actually an anniversary today.~s~"); } catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "materialistic_offer":
                    case "pay_to_skip":
                    case "sugar_offer":
                    case "throw_money":
                    case "lock_her_in":
                        try
                        {
                            if (target != null)
                            {
                                // Same price order as home invasion, passed to TryJump.
                                int price = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0;
                                OtbMaterialistic.TryJump(target, price);
                            }
                        }
                        catch { }
                        break;
                    case "accept_counter":
                    case "accept_lower":
                    case "take_the_deal":
                        // Accepting a counter takes no amount; the counter's terms are whatever
                        // OtbMaterialistic already holds for this ped.
                        try { if (target != null) OtbMaterialistic.AcceptCounter(target); } catch { }
                        break;
                    case "wrap_it":
                    case "use_condom":
                    case "strap_up":
                        // The health-state actions work on the player's own state and do not use
                        // the target.
                        try { OtbHealthState.QueueCondom(); } catch { }
                        break;
                    case "get_treatment":
                    case "get_tested":
                    case "see_doctor":
                        try { OtbHealthState.TryGetTreatment(); } catch { }
                        break;
                    case "triple_session":
                    case "threesome":
                    case "two_at_once":
                        try
                        {
                            if (target != null)
                            {
                                Ped second = null;
                                try
                                {
                                    // Picks the first ped within 6 units of the target that is not
                                    // the target, is female, is alive and is on foot. Peds are
                                    // taken in the order GetNearbyPeds returns them, not by
                                    // distance. An exception while checking a candidate skips that
                                    // candidate.
                                    var near = World.GetNearbyPeds(target, 6f);
                                    if (near != null)
                                    {
                                        foreach (var c in near)
                                        {
                                            if (c == null) continue;
                                            try { if (Equals(c, target)) continue; } catch { continue; }
                                            try { if (c.Gender != Gender.Female) continue; } catch { continue; }
                                            try { if (c.IsDead || c.IsInVehicle()) continue; } catch { continue; }
                                            second = c;
                                            break;
                                        }
                                    }
                                }
                                catch { }
                                // With no qualifying second ped only a notice is shown.
                                if (second != null) OtbThreesome.Trigger(target, second);
                                else { try { UI.Notify("~y~Need a second female partner nearby.~s~"); } catch { } }
                            }
                        }
                        catch { }
                        break;
                    case "negotiate_contract":
                    case "lock_her_in_weekly":
                    case "sugar_daddy_offer":
                        try
                        {
                            if (target != null)
                            {
                                int price = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0;
                                // Same price order as home invasion, passed to TrySign.
                                OtbSugarContract.TrySign(target, price);
                            }
                        }
                        catch { }
                        break;
                    case "kiss_off":
                    case "end_contract":
                    case "buy_out":
                        try { if (target != null) OtbSugarContract.TryKissOff(target); } catch { }
                        break;
                    case "offer_pimp_payoff":
                    case "pay_off_pimp":
                    case "settle_with_pimp":
                        // Same price order as home invasion, passed to TryPayOff.
                        try { if (target != null) { int price = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0; OtbPimpEncounter.TryPayOff(target, price); } } catch { }
                        break;
                    case "recruit_to_stable":
                    case "put_on":
                    case "make_her_work_for_me":
                        // Recruit, kick and promote take only the ped; any checks are left to
                        // OtbStable.
                        try { if (target != null) OtbStable.TryRecruit(target); } catch { }
                        break;
                    case "kick_from_stable":
                    case "fire_her":
                        try { if (target != null) OtbStable.TryKick(target); } catch { }
                        break;
                    case "promote_to_main":
                    case "make_main":
                        try { if (target != null) OtbStable.TryPromoteMain(target); } catch { }
                        break;
                    case "sell_to_other_pimp":
                    case "trade_her":
                        try
                        {
                            if (target != null)
                            {
                                int price = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0;
                                // With no amount given the sale price becomes
                                // SCENE_MAX_TAKE_AMOUNT, the same constant that caps rob_ped.
                                if (price <= 0) price = SCENE_MAX_TAKE_AMOUNT;
                                OtbStable.TrySell(target, price);
                            }
                        }
                        catch { }
                        break;
                    case "capture_sextape":
                    case "record_this":
                    case "take_a_video":
                        // Capture is always tagged "scene" in this case.
                        try { if (target != null) OtbSextape.TryCapture(target, "scene"); } catch { }
                        break;
                    case "leak_sextape":
                    case "leak_tape":
                    case "post_the_video":
                        try { if (target != null) OtbSextape.TryLeak(target); } catch { }
                        break;
                    case "offer_drugs":
                    case "pay_in_drugs":
                    case "trade_drugs":
                        try
                        {
                            // A drug payment needs a drug name and a positive gram count; without
                            // both, nothing is sent.
                            if (target != null && !string.IsNullOrEmpty(drug) && amountGrams > 0)
                            {
                                OtbMaterialistic.TryDrugPayment(target, drug, amountGrams);
                            }
                        }
                        catch { }
                        break;
                    case "quote_service":
                    case "service_quote":
                    case "counter_service":
                        try
                        {
                            // The act being negotiated comes in animClip and is parsed by
                            // ParseAct. A null parse or no positive amount means the quote is
                            // ignored.
                            var actParsed = OtbCarServiceNegotiation.ParseAct(animClip);
                            int effTip = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0;
                            if (target != null && actParsed != null && effTip > 0)
                            {
                                OtbCarServiceNegotiation.OnQuoteService(target, actParsed.Value, effTip);
                            }
                        }
                        catch { }
                        break;
                    case "accept_deal":
                    case "accept_service":
                        try
                        {
                            var actParsed = OtbCarServiceNegotiation.ParseAct(animClip);
                            int effTip = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0;
                            if (target != null && actParsed != null && effTip > 0)
                            {
                                OtbCarServiceNegotiation.OnAcceptDeal(target, actParsed.Value, effTip);
                            }
                        }
                        catch { }
                        break;
                    case "refuse_act":
                    case "wont_do_that":
                        try
                        {
                            var actParsed = OtbCarServiceNegotiation.ParseAct(animClip);
                            // The refusal reason comes from favorDesc, passed as empty when it is
                            // null; no amount is needed.
                            if (target != null && actParsed != null) OtbCarServiceNegotiation.OnRefuseAct(target, actParsed.Value, favorDesc ?? "");
                        }
                        catch { }
                        break;
                    case "pay_damages":
                    case "collision_pay_damages":
                    case "settle_collision":
                        try
                        {
                            // The amount falls back to amountGrams when neither tip nor price is
                            // positive: tip 0, price 0 and grams 300 give 300.
                            int dmgAmt = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0;
                            if (dmgAmt <= 0) dmgAmt = amountGrams;
                            if (dmgAmt > 0)
                            {
                                // The cash animation plays only for a positive amount, but
                                // OnPayDamages is called either way, even with 0.
                                try { PlayHandoffAnimation(target, "cash", $"~g~Collision payment:~s~ ${dmgAmt}."); } catch { }
                            }
                            OtbCarCollision.OnPayDamages(target, dmgAmt);
                        }
                        catch { }
                        break;
                    case "accept_offer":
                    case "accept_collision_offer":
                        try
                        {
                            int offAmt = tipAmount > 0 ? tipAmount : agreedPrice > 0 ? agreedPrice : 0;
                            if (offAmt <= 0) offAmt = amountGrams;
                            if (offAmt > 0)
                            {
                                try { PlayHandoffAnimation(target, "cash", $"~g~Collision offer accepted:~s~ ${offAmt}."); } catch { }
                            }
                            // Same amount fallback as pay_damages; OnAcceptOffer is also called
                            // even when the amount is 0.
                            OtbCarCollision.OnAcceptOffer(target, offAmt);
                        }
                        catch { }
                        break;
                    case "deny_fault":
                    case "dispute_collision":
                        // favorDesc carries the denial text, passed as empty when it is null.
                        try { OtbCarCollision.OnDenyFault(target, favorDesc ?? ""); }
                        catch { }
                        break;
                    case "threaten_collision":
                    case "collision_threaten":
                        // The threat takes only the ped; no amount or text is passed.
                        try { OtbCarCollision.OnThreaten(target); }
                        catch { }
                        break;
                    case "car_intimate_low":
                    case "car_intimate_hand":
                        try
                        {
                            if (target != null)
                            {
                                int price = tipAmount > 0 ? tipAmount :
                                            agreedPrice > 0 ? agreedPrice : 0;
                                // The three car tiers differ only in the Service value passed: Low
                                // here, Mid and Full below, each with the same price order.
                                OtbCarIntimacy.Trigger(target, OtbCarIntimacy.Service.Low, price);
                            }
                        }
                        catch { }
                        break;
                    case "car_intimate_mid":
                    case "car_intimate_head":
                        try
                        {
                            if (target != null)
                            {
                                int price = tipAmount > 0 ? tipAmount :
                                            agreedPrice > 0 ? agreedPrice : 0;
                                OtbCarIntimacy.Trigger(target, OtbCarIntimacy.Service.Mid, price);
                            }
                        }
                        catch { }
                        break;
                    case "car_intimate_full":
                    case "car_intimate_sex":
                        try
                        {
                            if (target != null)
                            {
                                int price = tipAmount > 0 ? tipAmount :
                                            agreedPrice > 0 ? agreedPrice : 0;
                                OtbCarIntimacy.Trigger(target, OtbCarIntimacy.Service.Full, price);
                            }
                        }
                        catch { }
                        break;
                    case "cheers":
                    case "toast_drink":
                    case "pour_one_out":
                    case "pour_out":
                    case "rip_pour":
                    case "dap_up":
                    case "dap":
                    case "salute":
                    case "handshake_dap":
                    case "lean_together":
                    case "post_up":
                    case "lean_wall":
                    case "sit_together":
                    case "sit_stoop":
                    case "stoop_chill":
                    case "crouch_corner":
                    case "corner_crouch":
                    case "lighter_pass":
                    case "give_light":
                    case "spark_me":
                    case "dice_game":
                    case "shoot_dice":
                    case "throw_bones":
                    case "pass_blunt_rotation":
                    case "rotate_blunt":
                    case "puff_pass":
                        try
                        {
                            // ResolveAction maps the alias to a buddy kind; a null result means
                            // nothing plays.
                            var buddyKind = OtbBuddyActions.ResolveAction(action);
                            if (buddyKind != null)
                            {
                                // The third argument is passed as null.
                                OtbBuddyActions.Trigger(buddyKind.Value, target, null);
                            }
                        }
                        catch { }
                        break;
                    case "agree_price":
                        try
                        {
                            // Store pending deal so execute_sale can use it if speech-recognizer missed args
                            if (!string.IsNullOrEmpty(drug) && amountGrams > 0 && agreedPrice > 0)
                            {
                                // A pending deal is stored only when drug, grams and price are all
                                // present, keyed by this ped's handle. A later agree_price with
                                // the same ped overwrites it. Its creation time is taken from
                                // Game.GameTime.
                                pendingDealsByPed[tHandleDbg] = new PendingDeal
                                {
                                    Drug = drug, AmountGrams = amountGrams, AgreedPrice = agreedPrice,
                                    CreatedAtGameTime = Game.GameTime
                                };
                                try { UI.Notify($"~b~Pending deal:~s~ {amountGrams}g {drug} for ~g~${agreedPrice}~s~. Say 'deal' to commit."); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "execute_sale":
                        try
                        {
                            // Fill any missing args from the pending deal we stored at agree_price
                            PendingDeal pd;
                            // Each missing field is filled separately from this ped's pending
                            // deal. A call with grams 0 and price 0, against a stored deal of 28 g
                            // for 200, goes ahead with 28 and 200 and keeps the drug it was given.
                            // Because the parameters themselves are reassigned, the post-switch
                            // consequence step also sees the filled price.
                            if ((string.IsNullOrEmpty(drug) || amountGrams <= 0 || agreedPrice <= 0) &&
                                pendingDealsByPed.TryGetValue(tHandleDbg, out pd))
                            {
                                if (string.IsNullOrEmpty(drug)) drug = pd.Drug;
                                if (amountGrams <= 0) amountGrams = pd.AmountGrams;
                                if (agreedPrice <= 0) agreedPrice = pd.AgreedPrice;
                            }
                        }
                        catch { }
                        // ExecuteSale runs even when no deal was found and some fields are still
                        // missing. Its exception text is shown to the player, and the pending deal
                        // is removed afterwards in every outcome.
                        try { ExecuteSale(target, drug, amountGrams, agreedPrice); }
                        catch (Exception ex) { try { UI.Notify($"~r~Sale failed: {ex.Message}"); } catch { } }
                        pendingDealsByPed.Remove(tHandleDbg);
                        break;
                    case "buy_from_dealer":
                    case "sell_to_player":
                        try
                        {
                            // Same pending-deal fallback as execute_sale — the speech parser sometimes drops the drug/grams/price args
                            PendingDeal pdBuy;
                            // Same fill as execute_sale, reading the same per-ped pending deal, so
                            // one agree_price can feed either direction of the trade.
                            if ((string.IsNullOrEmpty(drug) || amountGrams <= 0 || agreedPrice <= 0) &&
                                pendingDealsByPed.TryGetValue(tHandleDbg, out pdBuy))
                            {
                                if (string.IsNullOrEmpty(drug)) drug = pdBuy.Drug;
                                if (amountGrams <= 0) amountGrams = pdBuy.AmountGrams;
                                if (agreedPrice <= 0) agreedPrice = pdBuy.AgreedPrice;
                            }
                        }
                        catch { }
                        // As with the sale, the purchase is attempted even with unfilled fields,
                        // and its failure message is shown.
                        try { ExecuteDealerPurchase(target, drug, amountGrams, agreedPrice); }
                        catch (Exception ex) { try { UI.Notify($"~r~Buy failed: {ex.Message}"); } catch { } }
                        pendingDealsByPed.Remove(tHandleDbg);
                        break;
                    case "recruit_dealer":
                        // TryRecruitNearbyWorker takes no target argument.
                        try { LSL.TryRecruitNearbyWorker(); } catch { }
                        break;
                    case "give_drug":
                        try { GiveDrug(target, drug, amountGrams); } catch { }
                        break;
                    case "give_cash":
                        // give_cash passes tipAmount only; agreedPrice is not read here.
                        try { GiveCash(target, tipAmount); } catch { }
                        break;
                    // ---- Social / lifestyle actions ----
                    case "request_dance":
                        try { PremiumNightlife.OnRequestDance(target); } catch { }
                        break;
                    case "request_service":
                        try { PremiumNightlife.OnRequestService(target); } catch { }
                        break;
                    case "decline_service":
                        try { PremiumNightlife.OnDeclineService(target); } catch { }
                        break;
                    case "handshake":
                        try { PremiumNightlife.OnHandshake(target); } catch { }
                        break;
                    case "high_five":
                        try { PremiumNightlife.OnHighFive(target); } catch { }
                        break;
                    case "bribe_cop":
                        try
                        {
                            // bribe_cop tries agreedPrice before tipAmount, the reverse of most
                            // priced cases. It uses LOOK_AT_MIN_INTERVAL_MS when both are zero or
                            // less.
                            int bribeAmt = agreedPrice > 0 ? agreedPrice : tipAmount;
                            if (bribeAmt <= 0) bribeAmt = LOOK_AT_MIN_INTERVAL_MS;
                            bool decreased = PremiumNightlife.OnBribeCop(target, bribeAmt);
                            if (decreased)
                            {
                                // The cash animation plays only when OnBribeCop reports that the
                                // heat went down.
                                try { PlayHandoffAnimation(target, "cash", $"~g~Bribed cop:~s~ ${bribeAmt} — heat dropped."); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "offer_favor":
                        try
                        {
                            // A blank or whitespace-only description is rejected before anything
                            // is recorded. The reward defaults to 100: favorReward 0 gives 100,
                            // and 250 stays 250.
                            if (string.IsNullOrWhiteSpace(favorDesc))
                            {
                                try { UI.Notify("~o~Favor offered with no description, ignored."); } catch { }
                                break;
                            }
                            int reward = favorReward > 0 ? favorReward : 100;
                            OtbCore.OfferFavor(target, favorDesc, reward);
                            // Once the favor is stored, an Ask loop is opened with the same
                            // description and the fixed arguments shown.
                            try { OtbOpenLoops.Open(target, LoopKind.Ask, favorDesc, -25, 1, 0); } catch { }
                        }
                        catch { }
                        break;
                    case "complete_favor":
                        try
                        {
                            // The Ask loop is resolved only when completion succeeds; otherwise a
                            // notice says there was nothing to complete.
                            bool ok = OtbCore.CompleteFavor(target);
                            if (ok) { try { OtbOpenLoops.ResolveByKind(target, LoopKind.Ask); } catch { } }
                            if (!ok) { try { UI.Notify("~o~No pending favor with this ped — nothing to complete."); } catch { } }
                        }
                        catch { }
                        break;
                    case "fail_favor":
                        try
                        {
                            // Marks the found favor's Status as "failed", breaks the Ask loop and
                            // lowers personal rep by 8. With no favor found, nothing happens and
                            // no notice is shown.
                            var fav = OtbCore.FindFavorByGiver(target);
                            if (fav != null)
                            {
                                fav.Status = "failed";
                                try { OtbOpenLoops.BreakByKind(target, LoopKind.Ask); } catch { }
                                try { UI.Notify($"~r~Favor failed:~s~ {fav.Description}"); } catch { }
                                OtbCore.AdjustPersonalRep(target, -8);
                            }
                        }
                        catch { }
                        break;
                    case "disclose_name":
                        // Registers npcName as the ped's disclosed name, with the flag set to
                        // true.
                        try { RegisterNpcDisclosedName(target, npcName, true); } catch { }
                        break;
                    case "flirt":
                        try
                        {
                            // Requests the gesture dictionary and plays gesture_easy_now on the
                            // target for FACE_PLAYER_REFRESH_MS, with blend-in 8 and blend-out -8.
                            // The flag value 48 is passed as written.
                            Function.Call(Hash.REQUEST_ANIM_DICT, "gestures@f@standing@casual");
                            Function.Call(Hash.TASK_PLAY_ANIM, target,
                                "gestures@f@standing@casual", "gesture_easy_now",
                                8f, -8f, FACE_PLAYER_REFRESH_MS, 48, 0f, false, false, false);
                        }
                        catch { }
                        break;
                    // These speech-only names do nothing in the switch, but they still reach the
                    // post-switch steps. disclose_number, agree_to_date and kiss_cheek then feed
                    // the gossip clauses.
                    case "disclose_number":
                        // Number disclosure is handled in speech; no physical action.
                        break;
                    case "agree_to_date":
                        // Date agreement is handled in speech; no physical action.
                        break;
                    case "going_home_together":
                    case "go_home_together":
                    case "take_home":
                        // Going home together is handled in speech; no physical action.
                        break;
                    case "kiss_cheek":
                        // Handled in speech; no physical action.
                        break;
                    case "hire_shooter":
                        // Voice-driven hire — pay what was committed in the brain (or counterprice).
                        try
                        {
                            // Pay is agreedPrice, else tipAmount, else LOOK_AT_MIN_INTERVAL_MS.
                            int pay = agreedPrice > 0 ? agreedPrice : (tipAmount > 0 ? tipAmount : LOOK_AT_MIN_INTERVAL_MS);
                            OtbMercenary.Hire(target, pay);
                        }
                        catch { }
                        break;
                    case "call_ride":
                        // The ped bails on the ride: release the ride hold, then summon their pickup.
                        try { ReleaseRideHoldForExit(target, tHandleDbg, "call_ride"); } catch { }
                        // The ride hold is released first, then the ped's pickup is summoned.
                        try { OtbRidePickup.Summon(target); } catch { }
                        break;
                    case "hands_up":
                        // Public surrender pose.
                        try
                        {
                            if (target.Exists() && !target.IsDead)
                            {
                                {
                                    // OtbAnimDispatcher.Play takes dictionary, clip, an intent
                                    // label and a duration; here the pose lasts 12000 ms.
                                    try { OtbAnimDispatcher.Play(target, "random@arrests", "idle_2_hands_up", "hands_up", 12000); }
                                    catch { }
                                }
                                {
                                    try { UI.Notify("~b~Hands up.~s~"); }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "get_on_ground":
                        // Surrender posture: ped gets down on the ground.
                        try
                        {
                            if (target.Exists() && !target.IsDead)
                            {
                                {
                                    // Same pattern as hands_up with the busted idle clip, also for
                                    // 12000 ms.
                                    try { OtbAnimDispatcher.Play(target, "random@arrests@busted", "idle_a", "get_on_ground", 12000); }
                                    catch { }
                                }
                                {
                                    try { UI.Notify("~b~They got down.~s~"); }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "drop_weapon":
                        // Ped drops the weapon in hand.
                        try
                        {
                            if (target.Exists() && !target.IsDead)
                            {
                                {
                                    // SET_PED_DROPS_WEAPON makes the ped drop what is in hand. The
                                    // notice is shown whether or not that call succeeded.
                                    try { Function.Call(Hash.SET_PED_DROPS_WEAPON, target); }
                                    catch { }
                                }
                                {
                                    try { UI.Notify("~b~They dropped their weapon.~s~"); }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "back_off":
                        // Leave-me-alone: ped clears player-targeted tasks and walks directly away from the player. Not combat.
                        try
                        {
                            Ped backPl = null;
                            try { backPl = LSL.player?.Character; } catch { }
                            // Needs both ped and player to exist. Then the ride hold and
                            // conversation lock are released and world reactions restored before
                            // the ped is re-tasked.
                            if (target.Exists() && !target.IsDead && backPl != null && backPl.Exists())
                            {
                                try { ReleaseRideHoldForExit(target, tHandleDbg, "back_off"); } catch { }
                                if (lockedPedHandle == tHandleDbg)
                                {
                                    try { ReleaseLockedPed(tHandleDbg); } catch { }
                                    lockedPedHandle = 0;
                                }
                                try { target.BlockPermanentEvents = false; } catch { }
                                // Reverse-azimuth: head directly opposite the player so they actually depart.
                                Vector3 selfPos = target.Position - backPl.Position;
                                if (selfPos.LengthSquared() < 0.01f) selfPos = target.ForwardVector;
                                selfPos.Z = 0f;
                                selfPos.Normalize();
                                Vector3 dest = backPl.Position + selfPos * 9f;
                                // The immediate clear stops current tasks at once before the
                                // nav-mesh walk, and the commitment records the destination.
                                try { if (target.Exists()) Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, target); } catch { }
                                try { if (target.Exists()) target.Task.FollowNavMeshTo(dest, null, -1, 0.25f, default(FollowNavMeshFlags), 40000f); } catch { }
                                try { OtbActionCommitment.CommitGoToCoord(target, dest, 0); } catch { }
                                try { UI.Notify("~b~They backed off.~s~"); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "flee_area":
                        // Full flee: smart-flee away from the player, then release the ped to the world.
                        try
                        {
                            Ped fleePl = null;
                            try { fleePl = LSL.player?.Character; } catch { }
                            if (target.Exists() && !target.IsDead && fleePl != null && fleePl.Exists())
                            {
                                try { ReleaseRideHoldForExit(target, tHandleDbg, "flee_area"); } catch { }
                                if (lockedPedHandle == tHandleDbg)
                                {
                                    try { ReleaseLockedPed(tHandleDbg); } catch { }
                                    lockedPedHandle = 0;
                                }
                                try { target.BlockPermanentEvents = false; } catch { }
                                try { if (target.Exists()) Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, target); } catch { }
                                // TASK_SMART_FLEE_PED flees from the player out to distance 120
                                // with no time limit (-1).
                                try { Function.Call(Hash.TASK_SMART_FLEE_PED, target, fleePl, 120f, -1, false, false); } catch { }
                                // MarkAsNoLongerNeeded hands the ped back to the game, so unlike
                                // back_off no commitment is recorded, and the game may later
                                // remove the ped.
                                try { if (target.Exists()) target.MarkAsNoLongerNeeded(); } catch { }
                                try { UI.Notify("~b~They took off.~s~"); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "lead_the_way":
                        // Ped walks 35m ahead of the player heading the player's current way. Not combat.
                        try
                        {
                            Ped leadPl = null;
                            try { leadPl = LSL.player?.Character; } catch { }
                            if (target.Exists() && !target.IsDead && leadPl != null && leadPl.Exists())
                            {
                                if (lockedPedHandle == tHandleDbg)
                                {
                                    try { ReleaseLockedPed(tHandleDbg); } catch { }
                                    lockedPedHandle = 0;
                                }
                                try { target.BlockPermanentEvents = false; } catch { }
                                // Player's facing == lead direction. Ped walks 35m ahead along that ray.
                                Vector3 playerFwd = leadPl.ForwardVector;
                                playerFwd.Z = 0f;
                                // If the player's horizontal facing is near zero, the ped's own
                                // forward vector is used instead.
                                if (playerFwd.LengthSquared() < 0.01f) playerFwd = target.ForwardVector;
                                playerFwd.Normalize();
                                Vector3 rawDest = leadPl.Position + playerFwd * 35f;
                                Vector3 snapped = rawDest;
                                try
                                {
                                    // A zero vector from GetNextPositionOnStreet counts as no
                                    // result, and the raw point is kept.
                                    Vector3 s = World.GetNextPositionOnStreet(rawDest, true);
                                    if (s != Vector3.Zero) snapped = s;
                                }
                                catch { }
                                try { if (target.Exists()) Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, target); } catch { }
                                try { if (target.Exists()) target.Task.FollowNavMeshTo(snapped, null, -1, 0.25f, default(FollowNavMeshFlags), 40000f); } catch { }
                                try { OtbActionCommitment.CommitGoToCoord(target, snapped, 0); } catch { }
                                try { UI.Notify("~b~They're leading the way.~s~"); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "pose_for_photo":
                        // Ped turns toward the player and holds a flex pose.
                        try
                        {
                            Ped posePl = null;
                            try { posePl = LSL.player?.Character; } catch { }
                            if (target.Exists() && !target.IsDead)
                            {
                                // The 800 ms turn runs only when the player exists; the pose plays
                                // either way for 9000 ms.
                                try { if (posePl != null && posePl.Exists()) target.Task.TurnTo(posePl, 800); }
                                catch { }
                                {
                                    try { OtbAnimDispatcher.Play(target, "amb@world_human_muscle_flex@arms_in_front@base", "base", "pose_for_photo", 9000); }
                                    catch { }
                                }
                                {
                                    try { UI.Notify("~b~They're posing.~s~"); }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "show_respect":
                        // Ped turns to the player and kneels respectfully.
                        try
                        {
                            Ped respectPl = null;
                            try { respectPl = LSL.player?.Character; } catch { }
                            if (target.Exists() && !target.IsDead)
                            {
                                // A 600 ms turn toward the player, then a 4000 ms kneel, each in
                                // its own try.
                                try { if (respectPl != null && respectPl.Exists()) target.Task.TurnTo(respectPl, 600); }
                                catch { }
                                {
                                    try { OtbAnimDispatcher.Play(target, "amb@medic@standing@kneel@base", "base", "show_respect", 4000); }
                                    catch { }
                                }
                                {
                                    try { UI.Notify("~b~They paid respects.~s~"); }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "guard_position":
                        // Ped takes a guard-stand scenario in place and holds there.
                        try
                        {
                            if (target.Exists() && !target.IsDead)
                            {
                                if (lockedPedHandle == tHandleDbg)
                                {
                                    try { ReleaseLockedPed(tHandleDbg); } catch { }
                                    lockedPedHandle = 0;
                                }
                                try { target.BlockPermanentEvents = false; } catch { }
                                try { if (target.Exists()) Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, target); } catch { }
                                // Starts WORLD_HUMAN_GUARD_STAND in place, with the last argument
                                // true, after an immediate task clear. A wait-here commitment is
                                // then recorded, as in wait_here.
                                try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, target, "WORLD_HUMAN_GUARD_STAND", 0, true); }
                                catch { }
                                try { OtbActionCommitment.CommitWaitHere(target, 0); } catch { }
                                try { UI.Notify("~b~They're standing guard.~s~"); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "break_legs":
                        // Minor interpersonal intimidation: small Health drop on ONE nearby ped. Kept narrow.
                        try
                        {
                            if (target.Exists() && !target.IsDead)
                            {
                                // FindNearbyVictim chooses the victim around the target, given the
                                // target's handle. With no victim only a notice appears, and the
                                // conversation lock is left untouched.
                                Ped victim = FindNearbyVictim(target, tHandleDbg);
                                if (victim != null)
                                {
                                    if (lockedPedHandle == tHandleDbg)
                                    {
                                        try { ReleaseLockedPed(tHandleDbg); } catch { }
                                        lockedPedHandle = 0;
                                    }
                                    try { target.BlockPermanentEvents = false; } catch { }
                                    {
                                        // Dictionary and clip are passed empty, with the intent
                                        // "punch" and the duration TALK_ANIM_THROTTLE_MS.
                                        try { OtbAnimDispatcher.PlayTargeted(target, victim, "", "", "punch", TALK_ANIM_THROTTLE_MS); }
                                        catch { }
                                    }
                                    try
                                    {
                                        // Health drops by 60 but not below 25, and a victim at 25
                                        // or less is left alone: 200 becomes 140, 70 becomes 25,
                                        // and 20 stays 20.
                                        int hp = victim.Health;
                                        if (hp > 25) victim.Health = Math.Max(25, hp - 60);
                                    }
                                    catch { }
                                    try { UI.Notify("~b~They're sending a message.~s~"); } catch { }
                                }
                                else
                                {
                                    try { UI.Notify("~o~Nobody close enough to rough up.~s~"); } catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "cause_distraction":
                        // Ped starts a scuffle with a nearby ped, pulling eyes off the player.
                        try
                        {
                            if (target.Exists() && !target.IsDead)
                            {
                                Ped victim = FindNearbyVictim(target, tHandleDbg);
                                if (victim != null)
                                {
                                    if (lockedPedHandle == tHandleDbg)
                                    {
                                        try { ReleaseLockedPed(tHandleDbg); } catch { }
                                        lockedPedHandle = 0;
                                    }
                                    try { target.BlockPermanentEvents = false; } catch { }
                                    {
                                        try { OtbAnimDispatcher.PlayTargeted(target, victim, "", "", "shove", 2500); }
                                        catch { }
                                    }
                                    // After the shove the ped gets a combat task against the
                                    // victim, with threat-response flags made by casting
                                    // SCENE_MAX_PRIMITIVES.
                                    try { target.Task.Combat(victim, default(TaskCombatFlags), (TaskThreatResponseFlags)SCENE_MAX_PRIMITIVES); }
                                    catch { }
                                    try { UI.Notify("~b~They started a scene to pull eyes off you.~s~"); } catch { }
                                }
                                else
                                {
                                    try { UI.Notify("~o~Nobody around to start something with.~s~"); } catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "mug_pedestrian":
                        // Heavier intimidation: one nearby ped yields cash to the player after a short delay.
                        try
                        {
                            if (target.Exists() && !target.IsDead)
                            {
                                Ped victim = FindNearbyVictim(target, tHandleDbg);
                                if (victim != null)
                                {
                                    if (lockedPedHandle == tHandleDbg)
                                    {
                                        try { ReleaseLockedPed(tHandleDbg); } catch { }
                                        lockedPedHandle = 0;
                                    }
                                    try { target.BlockPermanentEvents = false; } catch { }
                                    try
                                    {
                                        OtbVisibleActions.PlayRobberyThreat(target, victim, 5200);
                                    }
                                    catch { }
                                    // take lies between MAX_TURNS_PER_PED and MAX_TURNS_PER_PED +
                                    // 79. It is fixed now and paid later.
                                    int take = MAX_TURNS_PER_PED + LSL.rnd.Next(0, 80);
                                    // The payout runs 2500 ms later through
                                    // OtbMainThread.ScheduleIn. The callback does not recheck
                                    // either ped and takes no money from the victim.
                                    OtbMainThread.ScheduleIn(2500, () =>
                                    {
                                        try { Game.Player.Money += take; } catch { }
                                        try { UI.Notify($"~b~They strong-armed a bystander for ~g~${take}~s~."); } catch { }
                                    });
                                }
                                else
                                {
                                    try { UI.Notify("~o~No mark close enough.~s~"); } catch { }
                                }
                            }
                        }
                        catch { }
                        break;
                    case "bodyguard_mode":
                        // Ped commits to protecting the player: armor, a sidearm, and following close behind.
                        try
                        {
                            Ped bgPl = null;
                            try { bgPl = LSL.player?.Character; } catch { }
                            if (target.Exists() && !target.IsDead && bgPl != null && bgPl.Exists())
                            {
                                if (lockedPedHandle == tHandleDbg)
                                {
                                    try { ReleaseLockedPed(tHandleDbg); } catch { }
                                    lockedPedHandle = 0;
                                }
                                try { ProtectPedAsAllyPublic(target); }
                                catch { }
                                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, target, 46, true); }
                                catch { }
                                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, target, 5, true); }
                                catch { }
                                // Armor is only raised: 20 becomes 50, and 80 stays 80.
                                try { target.Armor = Math.Max(target.Armor, 50); }
                                catch { }
                                try
                                {
                                    // A pistol with 120 rounds is given and equipped only when the
                                    // current weapon is missing or Unarmed.
                                    bool hasGun = target.Weapons != null && target.Weapons.Current != null && target.Weapons.Current.Hash != WeaponHash.Unarmed;
                                    if (!hasGun) target.Weapons.Give(WeaponHash.Pistol, 120, true, true);
                                }
                                catch { }
                                try { if (target.Exists()) Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, target); } catch { }
                                // Follows the player at offset (-1, -1.8, 0), to the side and
                                // behind, at speed 1.8 with no timeout.
                                try { target.Task.FollowToOffsetFromEntity(bgPl, new Vector3(-1.0f, -1.8f, 0f), 1.8f, -1, 1.5f, true); }
                                catch { }
                                try { OtbActionCommitment.CommitFollowPlayer(target, 0); } catch { }
                                try { UI.Notify("~b~They've got your back.~s~"); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "drive_me_there":
                        // Hire a controlled driver through the driver service.
                        try { OtbDriverService.Summon(target, OtbDriverService.Mode.Chauffeur); } catch { }
                        break;
                    case "getaway_driver":
                        // The driver cases differ only in the mode passed: Chauffeur for
                        // drive_me_there and the fallbacks, Getaway here.
                        try { OtbDriverService.Summon(target, OtbDriverService.Mode.Getaway); } catch { }
                        break;
                    case "steal_vehicle":
                    case "carjack_vehicle":
                        // Take a specific nearby car and drive it (risky — can anger its owner).
                        try
                        {
                            // ResolveVehicleTarget looks for the named vehicle within 28 units of
                            // the target. If none is found, the player is told and a plain
                            // chauffeur is summoned instead.
                            var tgtV = ResolveVehicleTarget(vehicleId, target, 28f);
                            if (tgtV != null) OtbDriverService.StealAndDrive(target, tgtV, OtbDriverService.Mode.Chauffeur);
                            else
                            {
                                try { UI.Notify("~o~No car picked out — they're grabbing one nearby.~s~"); } catch { }
                                OtbDriverService.Summon(target, OtbDriverService.Mode.Chauffeur);
                            }
                        }
                        catch { }
                        break;
                    case "drive_to_waypoint":
                        // If DriveToWaypointNow returns false, a chauffeur is summoned instead.
                        try { if (!OtbDriverService.DriveToWaypointNow()) OtbDriverService.Summon(target, OtbDriverService.Mode.Chauffeur); } catch { }
                        break;
                    case "drive_faster":
                        // The speed steps are not symmetric: +9 with true for faster, -7 with
                        // false for slower, both tagged "voice".
                        try { OtbDriverService.AdjustSpeed(+9f, true, "voice"); } catch { }
                        break;
                    case "drive_slower":
                        try { OtbDriverService.AdjustSpeed(-7f, false, "voice"); } catch { }
                        break;
                    case "call_for_help":
                        try { OtbBackupCall.Summon(target); } catch { }
                        break;
                    case "instigate_npc":
                    case "send_to_talk":
                    case "confront_ped":
                    case "ask_ped":
                        // Stage a walk from this ped to a named nearby ped; falls back to the look-at target.
                        try
                        {
                            // Resolves the ped from the P# id or the look-at ped within 32 units
                            // of the target. With neither, the player is told to look at someone,
                            // and the instigating ped is left as is.
                            var tgtPed = ResolvePedTargetByIdOrLook(pedTargetId, target, 32f);
                            if (tgtPed == null)
                            {
                                try { UI.Notify("~o~NPC-to-NPC:~s~ look at the person you want them to approach."); }
                                catch { }
                                break;
                            }
                            // The handle is read again and is 0 on failure, in which case the lock
                            // and the pending deal are left alone.
                            int mitPedH = 0;
                            try { mitPedH = target.Handle; } catch { }
                            try
                            {
                                if (mitPedH != 0 && lockedPedHandle == mitPedH)
                                {
                                    ReleaseLockedPed(mitPedH);
                                    lockedPedHandle = 0;
                                }
                            }
                            catch { }
                            try { if (mitPedH != 0) pendingDealsByPed.Remove(mitPedH); } catch { }
                            // favorDesc is the topic; if the brain didn't fill it, use the last player line.
                            string mitTopic = !string.IsNullOrWhiteSpace(favorDesc) ? favorDesc : GetLastPlayerTextFor(target);
                            // Topic order is favorDesc, then the player's last line to this ped,
                            // then a generic line. BuildNpcToNpcCommandPayload then wraps the
                            // chosen topic before the scene starts.
                            if (string.IsNullOrWhiteSpace(mitTopic)) mitTopic = "Go talk to that person.";
                            mitTopic = BuildNpcToNpcCommandPayload(target, mitTopic);
                            if (!OtbNpcToNpcConversation.TryStart(target, tgtPed, mitTopic))
                            {
                                try { UI.Notify("~o~NPC-to-NPC:~s~ couldn't start the scene."); }
                                catch { }
                            }
                        }
                        catch (Exception ex) { try { OtbCrashTrail.Log("ExecuteAction.instigate_npc.ex", ex.Message); } catch { } }
                        break;
                    case "command_shoot":
                        // Aim at someone — but first ensure this ped is a hired gun. The player's verbal
                        // "shoot" command is consent enough; silently auto-hire at no charge so the command
                        // actually commits instead of being dropped for an unhired ped.
                        try
                        {
                            Ped aimPed = null;
                            // Target order is the P# id through nearbyPedIds, then the look-at
                            // ped, then a camera-cone search. The id is trimmed before lookup, and
                            // the mapped handle is found by scanning all peds. A handle whose ped
                            // is gone leaves aimPed null, and the next step is tried.
                            if (!string.IsNullOrEmpty(pedTargetId) && nearbyPedIds.TryGetValue(pedTargetId.Trim(), out int mndId))
                            {
                                try
                                {
                                    var allPeds = World.GetAllPeds();
                                    if (allPeds != null)
                                        foreach (var p in allPeds)
                                        {
                                            if (p == null || !p.Exists()) continue;
                                            if (p.Handle == mndId) { aimPed = p; break; }
                                        }
                                }
                                catch { }
                            }
                            // A lookAtHandle of 0 means no look-at ped, so this step is skipped.
                            if (aimPed == null && lookAtHandle != 0)
                            {
                                try
                                {
                                    var allPeds2 = World.GetAllPeds();
                                    if (allPeds2 != null)
                                        foreach (var p in allPeds2)
                                        {
                                            if (p == null || !p.Exists()) continue;
                                            if (p.Handle == lookAtHandle) { aimPed = p; break; }
                                        }
                                }
                                catch { }
                            }
                            if (aimPed == null)
                            {
                                // No explicit or look-at target: pick the ped closest to the gameplay-camera
                                // direction within range.
                                try
                                {
                                    Ped cmdPlayer = LSL.player?.Character;
                                    if (cmdPlayer != null && cmdPlayer.Exists())
                                    {
                                        Vector3 pp = cmdPlayer.Position;
                                        // Gameplay-camera real-world pitch/yaw → forward unit vector.
                                        Vector3 camFwd;
                                        try
                                        {
                                            Vector3 camRot = GameplayCamera.Rotation; // X=pitch, Z=yaw (degrees)
                                            // Turns the camera rotation into a unit forward
                                            // vector. Yaw 0 and pitch 0 give (0, 1, 0), yaw 90
                                            // gives (-1, 0, 0), and pitch 30 at yaw 0 gives about
                                            // (0, 0.87, 0.5). If reading the camera throws, the
                                            // player's forward vector is used.
                                            float pitchR = (float)(camRot.X * Math.PI / 180.0);
                                            float yawR = (float)(camRot.Z * Math.PI / 180.0);
                                            float cosP = (float)Math.Cos(pitchR);
                                            camFwd = new Vector3(
                                                -(float)Math.Sin(yawR) * cosP,
                                                 (float)Math.Cos(yawR) * cosP,
                                                 (float)Math.Sin(pitchR));
                                        }
                                        catch { camFwd = cmdPlayer.ForwardVector; }

                                        int playerHandleForCmd = cmdPlayer.Handle;
                                        // The conversing ped is the shooter, so its handle is
                                        // excluded from the cone search along with the player's.
                                        int defaultTargetHandle = target != null ? target.Handle : 0;
                                        Ped bestCmd = null;
                                        // cos(half-angle): 0.6 ≈ 53° either side of camera.
                                        float bestDot = 0.6f;
                                        Ped[] nearbyCmd = null;
                                        try { nearbyCmd = World.GetNearbyPeds(cmdPlayer, 50f); } catch { }
                                        if (nearbyCmd != null)
                                        {
                                            foreach (var p in nearbyCmd)
                                            {
                                                if (p == null) continue;
                                                try { if (!p.Exists() || p.IsDead) continue; } catch { continue; }
                                                int hh = p.Handle;
                                                // Handle 0, the player and the shooter are skipped.
                                                // Police are skipped too, so an officer is never
                                                // picked from the cone.
                                                if (hh == 0 || hh == playerHandleForCmd || hh == defaultTargetHandle) continue;
                                                try { if (LsFunctions.IsPolice(p)) continue; } catch { }
                                                Vector3 toP;
                                                try { toP = p.Position - pp; } catch { continue; }
                                                float dPlayer = toP.Length();
                                                // Only peds between 1.5 and 50 units away count.
                                                // Dividing toP by its length makes the dot product
                                                // below the cosine of the angle to the camera
                                                // direction.
                                                if (dPlayer < 1.5f || dPlayer > 50f) continue;
                                                toP /= dPlayer;
                                                float dot = toP.X * camFwd.X + toP.Y * camFwd.Y + toP.Z * camFwd.Z;
                                                // The most centred ped wins, not the nearest: one at
                                                // cosine 0.95 and 40 units away beats one at 0.7 and
                                                // 5 units away. If nobody is above 0.6, aimPed stays
                                                // null.
                                                if (dot > bestDot) { bestDot = dot; bestCmd = p; }
                                            }
                                        }
                                        if (bestCmd != null) aimPed = bestCmd;
                                    }
                                }
                                catch { }
                            }
                            if (aimPed != null)
                            {
                                try
                                {
                                    // The ped is hired at pay 0 only if not already hired.
                                    // CommandShoot sits outside this inner try, so a failure in it
                                    // goes to the case-level catch.
                                    if (target != null && !OtbMercenary.IsHired(target))
                                    {
                                        OtbMercenary.Hire(target, 0);
                                        try { OtbCrashTrail.Log("command_shoot.autoHire", $"h={target.Handle}"); } catch { }
                                    }
                                }
                                catch { }
                                OtbMercenary.CommandShoot(target, aimPed);
                            }
                            else
                            {
                                try { UI.Notify("~o~Shoot command: no clear target. Aim at someone or specify P#."); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "command_hold_fire":
                        try { OtbMercenary.HoldFire(target); }
                        catch { }
                        break;
                    case "command_dismiss":
                        // The ride hold is released before dismissal, as in the other exit
                        // actions.
                        try { ReleaseRideHoldForExit(target, tHandleDbg, "command_dismiss"); } catch { }
                        try { OtbMercenary.Dismiss(target); }
                        catch { }
                        break;
                    case "give_weapon":
                        // The weapon choice is passed as given, even when empty.
                        try { OtbMercenary.GiveWeaponToPed(target, weaponChoice); }
                        catch { }
                        break;
                    case "draw_weapon":
                    case "brandish_weapon":
                        // Ped draws their own weapon and covers — separate from hire-fire path.
                        // If the ped has nothing in hand, give one first so the action always lands visibly.
                        try
                        {
                            bool gunless = true;
                            // gunless starts true, so if reading the weapons throws, the ped is
                            // still handed one.
                            try { gunless = target.Weapons == null || target.Weapons.Current == null || target.Weapons.Current.Hash == WeaponHash.Unarmed; }
                            catch { }
                            if (gunless)
                            {
                                try { OtbMercenary.GiveWeaponToPed(target, weaponChoice); }
                                catch { }
                            }
                            // BestWeapon is selected afterwards, so the drawn gun can be a better
                            // one the ped already carried rather than the one just given.
                            try { target.Weapons.Select(target.Weapons.BestWeapon); }
                            catch { }
                            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, target, 46, true); }
                            catch { }
                            try
                            {
                                // The cover target is the P# id or look-at ped within 25 units, or
                                // else the player. PlayThreatDraw runs for 2600 ms.
                                Ped drawCover = ResolvePedTargetByIdOrLook(pedTargetId, target, 25f);
                                if (drawCover == null)
                                {
                                    try { drawCover = LSL.player?.Character; } catch { }
                                }
                                OtbVisibleActions.PlayThreatDraw(target, drawCover, 2600);
                            }
                            catch { }
                            try { UI.Notify("~b~They pull their weapon.~s~"); }
                            catch { }
                        }
                        catch { }
                        break;
                    case "aim_weapon":
                        // Hold the gun up AND keep it leveled at a nearby target ped.
                        try
                        {
                            bool aimGunless = true;
                            try { aimGunless = target.Weapons == null || target.Weapons.Current == null || target.Weapons.Current.Hash == WeaponHash.Unarmed; }
                            catch { }
                            if (aimGunless)
                            {
                                try { OtbMercenary.GiveWeaponToPed(target, weaponChoice); }
                                catch { }
                            }
                            try { target.Weapons.Select(target.Weapons.BestWeapon); }
                            catch { }
                            // The aim target search uses a 30-unit radius. Without a target the
                            // gun is still given and selected; only the aim is skipped.
                            Ped aimCover = ResolvePedTargetByIdOrLook(pedTargetId, target, 30f);
                            if (aimCover != null)
                            {
                                // TASK_AIM_GUN_AT_ENTITY holds the aim for 9000 ms.
                                try { Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, target, aimCover, 9000, false); }
                                catch { }
                                try { UI.Notify("~b~They've got them covered.~s~"); }
                                catch { }
                            }
                            else
                            {
                                try { UI.Notify("~o~No clear target to aim at.~s~"); }
                                catch { }
                            }
                        }
                        catch { }
                        break;
                    case "holster_weapon":
                        // Ped lowers their weapon back to empty hands.
                        try
                        {
                            // Lowering a draw should resolve as a visible holster — never silent.
                            try
                            {
                                // PlayHolster runs for 1200 ms. The notice is shown even if it
                                // throws.
                                OtbVisibleActions.PlayHolster(target, 1200);
                            }
                            catch { }
                            {
                                try { UI.Notify("~b~They lower the weapon.~s~"); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "use_drug":
                        try
                        {
                            if (!string.IsNullOrEmpty(drug))
                            {
                                // use_drug applies the drug to the player through OtbDrugEffects
                                // and does not use the target.
                                OtbDrugEffects.Use(drug);
                            }
                            else
                            {
                                try { UI.Notify("~o~Use_drug: no drug specified."); } catch { }
                            }
                        }
                        catch { }
                        break;
                    case "peace_offering":
                        // Pay the aggressor to chill.
                        try
                        {
                            // The offering is tipAmount, then agreedPrice; zero or less stops with
                            // a notice.
                            int offering = tipAmount > 0 ? tipAmount : agreedPrice;
                            if (offering <= 0) { try { UI.Notify("~o~Peace offer: no amount specified."); } catch { } }
                            else OtbFactionResponse.ExecutePeaceOffering(target, offering);
                        }
                        catch { }
                        break;
                    case "npc_use_drug":
                        // NPC uses a drug. Distinct from the player use_drug.
                        try
                        {
                            if (string.IsNullOrEmpty(drug))
                            {
                                try { UI.Notify("~o~npc_use_drug: no drug specified."); } catch { }
                            }
                            else
                            {
                                // Grams default to 1 when none are given.
                                int grams = amountGrams > 0 ? amountGrams : 1;
                                OtbNpcDrugs.StartNpcDrugUse(target, drug, grams);
                            }
                        }
                        catch { }
                        break;
                    case "play_animation":
                    case "animate":
                    case "do_anim":
                        // Ped-controlled animation fired during dialog, routed through OtbAnimDispatcher.
                        try
                        {
                            try { OtbCrashTrail.Log("ExecuteAction.anim.received", $"intent={animIntent ?? "?"} tgt={pedTargetId ?? "?"} dict={animDict ?? "?"}"); } catch { }
                            Ped animTarget = null;
                            // The explicit P# id is tried first, matched by scanning all peds for
                            // the mapped handle.
                            if (!string.IsNullOrEmpty(pedTargetId) && nearbyPedIds.TryGetValue(pedTargetId.Trim(), out int animPedId))
                            {
                                try
                                {
                                    var peds = World.GetAllPeds();
                                    if (peds != null)
                                        foreach (var p in peds)
                                        {
                                            if (p == null || !p.Exists()) continue;
                                            if (p.Handle == animPedId) { animTarget = p; break; }
                                        }
                                }
                                catch { }
                            }
                            // Auto-resolve target ped when the intent is targeted but no pedTargetId was supplied.
                            // Preference: stored look-at handle → nearest non-player ped to the speaking NPC.
                            string lastTextAnim = GetLastPlayerTextFor(target);
                            // Auto-resolution runs only when no explicit target was found and
                            // either the intent counts as targeted or the player's last line to
                            // this ped suggests a target.
                            bool needsAutoResolve = animTarget == null && (IsTargetedAnimIntent(animIntent) || PlayerTextSuggestsTarget(lastTextAnim));
                            if (needsAutoResolve)
                            {
                                try { OtbCrashTrail.Log("ExecuteAction.anim.autoResolve", $"intent={animIntent} noPedTargetId"); } catch { }
                                if (lookAtHandle != 0)
                                {
                                    try
                                    {
                                        var peds = World.GetAllPeds();
                                        if (peds != null)
                                            foreach (var p in peds)
                                            {
                                                if (p == null || !p.Exists()) continue;
                                                // The look-at ped is used only if it is neither the
                                                // player nor the speaking ped.
                                                if (p.Handle == lookAtHandle && !p.IsPlayer && p.Handle != target.Handle) { animTarget = p; break; }
                                            }
                                    }
                                    catch { }
                                }
                                if (animTarget == null)
                                {
                                    // Direct-address: choose the nearest nearby ped within 12m of the speaking NPC.
                                    try
                                    {
                                        // The fallback picks the closest living non-player ped
                                        // within 12 units of the speaker, by straight-line
                                        // distance.
                                        var near = World.GetNearbyPeds(target, 12f);
                                        if (near != null)
                                        {
                                            int speakerHandle = target.Handle;
                                            Ped closest = null;
                                            float bestDist = float.MaxValue;
                                            foreach (var p in near)
                                            {
                                                if (p == null) continue;
                                                bool existAlive = false;
                                                try { existAlive = p.Exists() && !p.IsDead && !p.IsPlayer; } catch { }
                                                if (!existAlive) continue;
                                                int ph = 0;
                                                try { ph = p.Handle; } catch { }
                                                if (ph == 0 || ph == speakerHandle) continue;
                                                float d = float.MaxValue;
                                                try { d = p.Position.DistanceTo(target.Position); } catch { }
                                                if (d < bestDist) { bestDist = d; closest = p; }
                                            }
                                            if (closest != null)
                                            {
                                                animTarget = closest;
                                                try { OtbCrashTrail.Log("ExecuteAction.anim.autoResolved.nearest", $"d={bestDist:F1}"); }
                                                catch { }
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            bool fired;
                            // Three outcomes: a targeted play when a ped was found, a refusal with
                            // a notice when the intent needs a target but none was found, or
                            // otherwise a play on the speaker alone. A non-targeted intent whose
                            // auto-resolve found nobody therefore still plays on the speaker.
                            if (animTarget != null)
                            {
                                fired = OtbAnimDispatcher.PlayTargeted(target, animTarget, animDict, animClip, animIntent, animMs);
                                try { OtbCrashTrail.Log("ExecuteAction.anim.targeted", $"intent={animIntent ?? "?"} tgt={pedTargetId ?? "auto"} ok={fired}"); } catch { }
                            }
                            else if (IsTargetedAnimIntent(animIntent))
                            {
                                try { OtbCrashTrail.Log("ExecuteAction.anim.refuseSelfTargeted", $"intent={animIntent} no_target"); } catch { }
                                try { UI.Notify($"~o~Can't find that ped to {animIntent} — look at them or get closer."); } catch { }
                                fired = false;
                            }
                            else
                            {
                                fired = OtbAnimDispatcher.Play(target, animDict, animClip, animIntent, animMs);
                            }
                            // A failed animation is only logged; no notice is shown.
                            if (!fired)
                            {
                                try { OtbCrashTrail.Log("ExecuteAction.anim.fail", $"intent={animIntent ?? "?"} dict={animDict ?? "?"}"); } catch { }
                            }
                        }
                        catch (Exception ex) { try { OtbCrashTrail.Log("ExecuteAction.anim.ex", ex.Message); } catch { } }
                        break;
                    case "offer_job":
                        try
                        {
                            // An offer needs a non-blank description. Reward and zone are passed
                            // as given, and the last argument is empty.
                            if (!string.IsNullOrWhiteSpace(jobDescription))
                            {
                                OtbDynamicJobs.OfferJob(target, jobDescription, jobReward, jobTargetZone, "");
                            }
                        }
                        catch (Exception ex) { try { OtbCrashTrail.Log("ExecuteAction.offer_job.ex", ex.Message); } catch { } }
                        break;
                    case "accept_job":
                        try
                        {
                            // Accept binds to the most recently offered job.
                            var pending = OtbDynamicJobs.MostRecentOffered();
                            // accept_job takes the most recently offered job, whichever ped is
                            // speaking.
                            if (pending != null) OtbDynamicJobs.AcceptJob(pending.Id);
                        }
                        catch (Exception ex) { try { OtbCrashTrail.Log("ExecuteAction.accept_job.ex", ex.Message); } catch { } }
                        break;
                    case "recruit_crew":
                        // Only genuine gang members can join the crew.
                        try
                        {
                            if (!OtbGangSpeech.IsGangMember(target))
                            {
                                try { UI.Notify("~o~They're not from a set~s~ — only real gang members can ride with you."); } catch { }
                                break;
                            }
                            var role = OtbCrew.Role.Shooter;
                            // The role is picked by substring of the lowercased crewRole, checked
                            // in the order Driver, Plug, Lookout; anything else, including empty,
                            // gives Shooter. "getaway driver" gives Driver, and "lookout" gives
                            // Lookout.
                            string roleS = (crewRole ?? "").ToLowerInvariant();
                            if (roleS.Contains("driv")) role = OtbCrew.Role.Driver;
                            else if (roleS.Contains("plug")) role = OtbCrew.Role.Plug;
                            else if (roleS.Contains("look")) role = OtbCrew.Role.Lookout;
                            OtbCrew.Recruit(target, role);
                        }
                        catch (Exception ex) { try { OtbCrashTrail.Log("ExecuteAction.recruit_crew.ex", ex.Message); } catch { } }
                        break;
                    case "call_crew":
                        try { OtbCrew.CallCrew(); }
                        catch (Exception ex) { try { OtbCrashTrail.Log("ExecuteAction.call_crew.ex", ex.Message); } catch { } }
                        break;
                    case "dismiss_crew":
                        try
                        {
                            var recDm = OtbCore.GetOrCreateRecord(target);
                            // Dismissal is keyed by the record's Fingerprint, not by the ped
                            // handle.
                            if (recDm != null) { OtbCrew.Dismiss(recDm.Fingerprint); }
                        }
                        catch (Exception ex) { try { OtbCrashTrail.Log("ExecuteAction.dismiss_crew.ex", ex.Message); } catch { } }
                        break;
                    case "negotiate":
                    case "refuse":
                    case "buy":
                    case "give_info":
                    case "talk_only":
                        // Pure speech responses — no physical action needed
                        break;
                    case "sit_down":
                        // Sitting and standing act on the player through OtbSitAnywhere and do not
                        // use the target.
                        try { OtbSitAnywhere.RequestSitFromAction(); } catch { }
                        break;
                    case "stand_up":
                        try { OtbSitAnywhere.RequestStandFromAction(); } catch { }
                        break;
                    case "self_heal":
                    case "bandage":
                    case "patch_up":
                        try { OtbMoreGore.RequestSelfHealFromAction(); } catch { }
                        break;
                    case "emote":
                        // Player gesture, resolved via OtbEmotes by id.
                        try
                        {
                            // The emote id comes from animIntent, defaulting to "greet", and plays
                            // on the player's character.
                            string emoteId = !string.IsNullOrEmpty(animIntent) ? animIntent : "greet";
                            Ped playerEmote = LSL.player?.Character;
                            if (playerEmote != null) OtbEmotes.PlayEmoteById(playerEmote, emoteId);
                        }
                        catch { }
                        break;
                    case "npc_emote":
                        // Same as the player emote, played on the dialog target instead of the player.
                        try
                        {
                            // Same id rule as emote, played on the target.
                            string emoteIdN = !string.IsNullOrEmpty(animIntent) ? animIntent : "greet";
                            if (target != null) OtbEmotes.PlayEmoteById(target, emoteIdN);
                        }
                        catch { }
                        break;
                    case "refuel_vehicle":
                        try { OtbFuel.RequestRefuelFromAction(); }
                        catch { }
                        break;
                    case "spit_game":
                        // Charisma boost for the speaker NPC when charisma applies to them.
                        try
                        {
                            if (target != null && OtbCharisma.AppliesTo(target))
                            {
                                var rec = OtbCore.GetOrCreateRecord(target);
                                if (rec != null)
                                {
                                    // The boost is 4 plus 0 to 3, so 4 to 7; with no random source
                                    // it is 4.
                                    int baseBoost = 4 + (LSL.rnd?.Next(4) ?? 0);
                                    OtbCharisma.ApplyDelta(rec, baseBoost);
                                }
                            }
                        }
                        catch { }
                        break;
                    case "hot_coffee":
                    case "fade_to_black":
                        try
                        {
                            var rec = OtbCore.GetOrCreateRecord(target);
                            // The scene gets the record's AssignedName, or "her" when there is
                            // none.
                            string edName = (rec != null && !string.IsNullOrEmpty(rec.AssignedName)) ? rec.AssignedName : "her";
                            OtbHotCoffee.StartSceneFromMilestone(target, edName);
                        }
                        catch { }
                        break;
                    // Unknown names end up here and change nothing in the switch.
                    default:
                        break;
                }
            }
            catch { }
            // Runs for every action that passed the target check, including unknown ones and ones
            // whose case failed. It receives agreedPrice after any pending-deal fill in
            // execute_sale or buy_from_dealer.
            try { ApplyOtbConsequences(target, action, agreedPrice, tipAmount); } catch { }
            // Record the player's action towards this NPC.
            try
            {
                var recSoul = OtbCore.GetOrCreateRecord(target);
                // Every action is noted on the ped's record, with two empty extra fields.
                OtbSouls.NoteActionEvent(recSoul, action, "", "");
            } catch { }
            // Gossip: when a meaningful player action lands, push it into nearby NPCs' gossip cache so
            // a future conversation with that neighbour references the player. Cooldowns inside BroadcastEvent.
            try
            {
                var recOrigin = OtbCore.GetOrCreateRecord(target);
                if (recOrigin != null)
                {
                    // Gossip matches the lowercased action. The aliases that fell into attack,
                    // such as square_up, keep their own name, so they do not produce the attack
                    // clause.
                    string aClz = (action ?? "").ToLowerInvariant();
                    string clause = null;
                    int interestPush = 0;
                    // Only the names listed carry a clause. give_cash and tip share one, while
                    // pay_player and the other money aliases get none. interestPush runs from 25
                    // to 80 for the literal values, with rob_ped highest; flirt, kiss_cheek and
                    // disclose_number use MAX_TURNS_PER_PED.
                    switch (aClz)
                    {
                        case "give_cash":
                        case "tip":              clause = "the player slid me bread for no reason, real one";            interestPush = 30; break;
                        case "give_drug":        clause = "the player blessed me with some shit to hold";                interestPush = 35; break;
                        case "execute_sale":     clause = "I scored work off the player on the block";                     interestPush = 25; break;
                        case "buy_from_dealer":
                        case "sell_to_player":   clause = "the player put me on as a customer";                           interestPush = 25; break;
                        case "rob_ped":          clause = "the player rolled up and TOOK my shit at gunpoint";     interestPush = 80; break;
                        case "attack":           clause = "the player swung on me — we got into it";              interestPush = 65; break;
                        case "hire_shooter":     clause = "the player put me on as a hitter for the bag";         interestPush = 70; break;
                        case "command_shoot":    clause = "the player called the play and I lit somebody up for em"; interestPush = 75; break;
                        case "npc_use_drug":     clause = "the player gave me a free sample, hit different";                 interestPush = 30; break;
                        case "flirt":
                        case "kiss_cheek":       clause = "the player been pulling up on me, smooth talker";          interestPush = MAX_TURNS_PER_PED; break;
                        case "agree_to_date":    clause = "the player got me to agree to a real date, we'll see";     interestPush = 25; break;
                        case "disclose_number":  clause = "I gave the player my number, we been talking";              interestPush = MAX_TURNS_PER_PED; break;
                    }
                    if (!string.IsNullOrEmpty(clause))
                    {
                        // Only a set clause is broadcast, from the origin ped's record, with the
                        // final flag false.
                        OtbGossip.BroadcastEvent(recOrigin, clause, interestPush, false);
                    }
                }
            } catch { }
        }
    }
}
