/*
 * Runs one police field interview at a time, for a cop that matched the player against a suspect
 * profile. TryStart checks its inputs, stores a Scene in a static field, sets up the cop and an
 * optional backup unit, and issues the first task. Each OnTick call then checks exit conditions
 * and advances the phase. A cop in a valid car goes Parking, Exiting, Approach, Talking; a cop on
 * foot starts at Approach. SetPhase moves between phases, and End clears the scene on flight, a
 * weapon, invalid peds, timeouts, exceptions or Reset.
 */
using System;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia;

namespace RaldaLia
{
    internal static class OtbDescriptionFieldInterview
    {
        /// <summary>
        /// Seeded from the tick count, so rolls differ between runs. ShouldRequestBackup,
        /// IsJumpyContact and PickOpener all draw from it.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount ^ 1330);
        /// <summary>
        /// The single active scene; null means idle. TryStart refuses to start while it is set, and
        /// End is what clears it.
        /// </summary>
        private static Scene _scene;

        /// <summary>
        /// Measured from StartedAtMs and checked in every phase, Talking included, so it caps the
        /// whole scene.
        /// </summary>
        private const int TOTAL_TIMEOUT_MS = 90000;
        /// <summary>
        /// Measured from PhaseStartedAtMs after entering Talking. If Talking begins 20 s in, the 90
        /// s total timeout ends the scene after 70 s of talk, before this limit is reached.
        /// </summary>
        private const int TALKING_CONTEXT_MS = 75000;
        /// <summary>
        /// Cop-to-player distance treated as flight, but only outside Talking and after a 6.5 s
        /// grace period from the start.
        /// </summary>
        private const float FLEE_DISTANCE_M = 48f;

        private enum Phase
        {
            Parking,
            Exiting,
            Approach,
            Talking
        }

        /// <summary>
        /// Holds entity handles rather than objects, and OnTick resolves them with
        /// Entity.FromHandle on every call. A handle of 0 means none. The *Ms fields are
        /// Environment.TickCount milliseconds.
        /// </summary>
        private sealed class Scene
        {
            public int CopHandle;
            public int CopVehicleHandle;
            public int BackupCopHandle;
            public int BackupVehicleHandle;
            public int BlipHandle;
            public bool JumpyCop;
            public int MatchScore;
            public bool BackupRequested;
            public string CrimeKind = "incident";
            public string Description = "";
            public string Zone = "";
            public int StartedAtMs;
            public int PhaseStartedAtMs;
            /// <summary>
            /// 0 means no task is recorded yet, which lets the throttle checks in
            /// IssueDriveToContact and IssueWalkup pass.
            /// </summary>
            public int LastTaskAtMs;
            public int LastBackupTaskAtMs;
            public Phase CurrentPhase;
        }

        /// <summary>
        /// Returns false when a scene is already running, a ped is missing or dead, or the profile
        /// is null. On success, _scene is set and the first drive or walk task has been issued.
        /// </summary>
        public static bool TryStart(Ped scanner, Ped player, OtbSuspectProfile.Profile profile, int matchScore)
        {
            try
            {
                if (_scene != null) return false;
                if (!IsValidPed(scanner) || !IsValidPed(player) || profile == null) return false;

                int now = Environment.TickCount;
                Vehicle veh = null;
                // If reading the vehicle fails, veh stays null and the cop is handled on foot.
                try { if (scanner.IsInVehicle()) veh = scanner.CurrentVehicle; } catch { }

                // Blank profile fields fall back to fixed text, or to the player's current zone
                // label. The backup and temperament rolls happen only here, once per scene.
                Scene s = new Scene
                {
                    CopHandle = scanner.Handle,
                    CopVehicleHandle = IsValidVehicle(veh) ? veh.Handle : 0,
                    CrimeKind = string.IsNullOrWhiteSpace(profile.CrimeKind) ? "incident" : profile.CrimeKind,
                    Description = string.IsNullOrWhiteSpace(profile.ConsolidatedDescription) ? "a suspect description" : profile.ConsolidatedDescription,
                    Zone = string.IsNullOrWhiteSpace(profile.ZoneLabel) ? SafeZone(player) : profile.ZoneLabel,
                    MatchScore = matchScore,
                    BackupRequested = ShouldRequestBackup(profile, matchScore),
                    JumpyCop = IsJumpyContact(profile, matchScore),
                    StartedAtMs = now,
                    PhaseStartedAtMs = now,
                    LastTaskAtMs = 0,
                    LastBackupTaskAtMs = 0,
                    CurrentPhase = IsValidVehicle(veh) ? Phase.Parking : Phase.Approach
                };

                try
                {
                    // Keeps the game from despawning the cop and stops ambient events from
                    // overriding the scripted tasks.
                    scanner.IsPersistent = true;
                    scanner.BlockPermanentEvents = true;
                }
                catch { }
                try { Function.Call(Hash.SET_PED_AS_COP, scanner, true); } catch { }
                try { Function.Call(unchecked((Hash)(-5650329060376590909L)), scanner, 0.95f); } catch { }
                try { Function.Call(unchecked((Hash)(-6399063077906526660L)), scanner, 0.18f); } catch { }
                try
                {
                    if (IsValidVehicle(veh))
                    {
                        veh.IsPersistent = true;
                        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, veh, true, true);
                    }
                }
                catch { }
                // Marks the car if there is one, otherwise the cop. AddSceneBlip keeps only one
                // blip per scene.
                try { AddSceneBlip(s, IsValidVehicle(veh) ? (Entity)veh : scanner); } catch { }

                // Must be set before IssueDriveToContact or IssueWalkup run, because both write
                // LastTaskAtMs through _scene.
                _scene = s;

                if (s.BackupRequested)
                    TryStartBackup(player, s);

                if (IsValidVehicle(veh))
                {
                    // The siren is on only when backup was requested. TickParking turns it off
                    // again on arrival.
                    try { Function.Call(Hash.SET_VEHICLE_SIREN, veh, s.BackupRequested); } catch { }
                    // force is true so the first drive order skips the 2.8 s throttle.
                    IssueDriveToContact(scanner, veh, player, now, true);
                    try { UI.Notify("~r~Spotted~s~ - an officer matched your description and is stopping to question you."); } catch { }
                }
                else
                {
                    IssueWalkup(scanner, player, now, true);
                    try { UI.Notify("~r~Spotted~s~ - an officer matched your description and is approaching you."); } catch { }
                }

                if (s.BackupRequested)
                {
                    try { UI.ShowSubtitle("~b~Dispatch:~s~ Possible match on a suspect description. Backup rolling.", 3500); } catch { }
                }

                try
                {
                    OtbCrashTrail.Log("DescriptionInterview.start",
                        "cop=" + s.CopHandle + " score=" + matchScore + " backup=" + s.BackupRequested + " crime=" + s.CrimeKind);
                }
                catch { }

                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DescriptionInterview.start.ex", ex.Message); } catch { }
                // Clearing the scene lets a later TryStart run again.
                _scene = null;
                return false;
            }
        }

        /// <summary>
        /// Checks run in this order: ped validity, total timeout, flight, weapon threat; then
        /// backup and the phase step. Each exit condition ends the scene and returns, so no phase
        /// task is issued on that call.
        /// </summary>
        public static void OnTick()
        {
            if (_scene == null) return;
            try
            {
                int now = Environment.TickCount;
                Ped player = null;
                try { player = LSL.player != null ? LSL.player.Character : null; } catch { }
                Ped cop = Entity.FromHandle(_scene.CopHandle) as Ped;
                Vehicle copVeh = Entity.FromHandle(_scene.CopVehicleHandle) as Vehicle;

                // A missing or dead player or cop ends the scene at once.
                if (!IsValidPed(player) || !IsValidPed(cop))
                {
                    End("invalid");
                    return;
                }

                if (now - _scene.StartedAtMs > TOTAL_TIMEOUT_MS)
                {
                    End("timeout");
                    return;
                }

                float dist = SafePos(cop).DistanceTo(SafePos(player));
                // Example: cop still 60 m away at 7 s while in Parking counts as flight, even if
                // the cop is still driving in.
                if (_scene.CurrentPhase != Phase.Talking && now - _scene.StartedAtMs > 6500 && dist > FLEE_DISTANCE_M)
                {
                    // Math.Max only raises the level: 1 becomes 2, 4 stays 4.
                    try { Game.Player.WantedLevel = Math.Max(Game.Player.WantedLevel, 2); } catch { }
                    try { UI.Notify("~r~LSPD:~s~ suspect fled a field interview."); } catch { }
                    End("player_fled");
                    return;
                }

                // Checked in every phase, including Talking.
                if (PlayerIsThreatening(player, cop))
                {
                    // Must run before End, because HandleWeaponReaction reads _scene.JumpyCop and
                    // End sets _scene to null.
                    HandleWeaponReaction(cop, player);
                    End("player_weapon");
                    return;
                }

                // Runs whatever the main cop's phase is. It does nothing when no backup was
                // claimed.
                TickBackup(player, now);

                switch (_scene.CurrentPhase)
                {
                    case Phase.Parking:
                        TickParking(cop, copVeh, player, now);
                        break;
                    case Phase.Exiting:
                        TickExiting(cop, player, now);
                        break;
                    case Phase.Approach:
                        TickApproach(cop, player, now);
                        break;
                    case Phase.Talking:
                        // Talking only waits for its time limit here. The conversation itself runs
                        // in the calls TickApproach makes before switching.
                        if (now - _scene.PhaseStartedAtMs > TALKING_CONTEXT_MS)
                            End("conversation_context_expired");
                        break;
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DescriptionInterview.tick.ex", ex.Message); } catch { }
                // Any unexpected error ends the scene rather than retrying on the next call.
                End("tick_exception");
            }
        }

        /// <summary>
        /// True for the main cop or the backup cop. Handle 0 is rejected, so an unset
        /// BackupCopHandle of 0 never matches.
        /// </summary>
        public static bool IsActiveForCop(int pedHandle)
        {
            try
            {
                if (_scene == null || pedHandle == 0) return false;
                return pedHandle == _scene.CopHandle || pedHandle == _scene.BackupCopHandle;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns instructions only for the main cop. Any other ped, including the backup cop, or
        /// no scene gives an empty string.
        /// </summary>
        public static string BuildForcedContext(Ped target)
        {
            try
            {
                if (_scene == null || !IsValidPed(target)) return "";
                if (target.Handle != _scene.CopHandle) return "";

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("=== POLICE FIELD INTERVIEW - DESCRIPTION MATCH ===");
                sb.AppendLine("You are the officer who just stopped the player because they fit a suspect description.");
                sb.AppendLine("This is NOT a magic ID hit. You do not automatically know the player's legal name unless they give ID or another context block proves it.");
                // Match score is shown out of 100, as passed to TryStart.
                sb.AppendLine("Known basis: " + _scene.CrimeKind + " description, match score " + _scene.MatchScore + "/100.");
                if (!string.IsNullOrWhiteSpace(_scene.Zone))
                    sb.AppendLine("Original area / radio zone: " + _scene.Zone + ".");
                if (!string.IsNullOrWhiteSpace(_scene.Description))
                    sb.AppendLine("Radio description: " + _scene.Description + ".");
                if (_scene.BackupRequested)
                    sb.AppendLine("Backup was requested because the description is serious or high-confidence.");
                sb.AppendLine("If the player asks 'description for what?' or 'why are you stopping me?', answer with the exact crime kind, radio zone, match score, and radio description above. Never joke, never say you were playing, and never invent a different reason.");
                // The temperament line follows the JumpyCop roll made once in TryStart.
                sb.AppendLine(_scene.JumpyCop
                    ? "Officer temperament: jumpy / high-alert. You may escalate faster if the player reaches, draws, or closes distance."
                    : "Officer temperament: controlled. Use cover, distance, and loud commands before force unless the player aims or charges.");
                sb.AppendLine("Your job: ask calm but firm field-interview questions: where they are coming from, where they are headed, whether they have ID, and whether they can explain why they match the description.");
                sb.AppendLine("Do not jump straight to guilt. If the player cooperates, keep questioning. If they refuse, flee, flash a weapon, or act threatening, escalate.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        public static void Reset()
        {
            // If End throws, the scene is still cleared so the static state cannot stay stuck.
            try { End("reset"); } catch { _scene = null; }
        }

        /// <summary>
        /// Drives toward the contact point until close and slow, then stops the car and orders the
        /// cop out. Losing the car, or the cop being out of it, skips straight to Approach.
        /// </summary>
        private static void TickParking(Ped cop, Vehicle copVeh, Ped player, int now)
        {
            try
            {
                if (!IsValidVehicle(copVeh) || !cop.IsInVehicle())
                {
                    SetPhase(Phase.Approach);
                    return;
                }

                float dist = SafePos(copVeh).DistanceTo(SafePos(player));
                float speed = 0f;
                try { speed = Math.Abs(copVeh.Speed); } catch { }

                // && binds before ||: either within 18 m and speed at most 3.5, or more than 12 s
                // in Parking and within 34 m. Example: 30 m away moving fast at 13 s passes the
                // second test.
                if (dist <= 18f && speed <= 3.5f || now - _scene.PhaseStartedAtMs > 12000 && dist <= 34f)
                {
                    // Brakes with a timed temp action and kills the siren, then orders the exit.
                    // Exiting waits for the cop to be out.
                    try { Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, cop, copVeh, 27, 1800); } catch { }
                    try { Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, false); } catch { }
                    try { Function.Call(Hash.TASK_LEAVE_VEHICLE, cop, copVeh, 256); } catch { }
                    SetPhase(Phase.Exiting);
                    return;
                }

                // Not forced, so the drive order repeats at most once every 2.8 s.
                IssueDriveToContact(cop, copVeh, player, now, false);
            }
            catch { SetPhase(Phase.Approach); }
        }

        /// <summary>
        /// Waits for the cop to leave the car, then starts the walk-up. After 4.5 s in Exiting, the
        /// leave order is re-sent on each call until the cop is out.
        /// </summary>
        private static void TickExiting(Ped cop, Ped player, int now)
        {
            try
            {
                if (!cop.IsInVehicle())
                {
                    SetPhase(Phase.Approach);
                    // Forced, because this is the first walk order of the new phase.
                    IssueWalkup(cop, player, now, true);
                    return;
                }

                if (now - _scene.PhaseStartedAtMs > 4500)
                {
                    try { cop.Task.LeaveVehicle(LeaveVehicleFlags.None); } catch { }
                }
            }
            catch { SetPhase(Phase.Approach); }
        }

        /// <summary>
        /// Walks the cop toward InterviewAnchor. Within 1.85 m of the anchor or 3.1 m of the
        /// player, it stops, faces the player, speaks a random opener, starts hands-free dialogue
        /// and enters Talking.
        /// </summary>
        private static void TickApproach(Ped cop, Ped player, int now)
        {
            try
            {
                Vector3 anchor = InterviewAnchor(player);
                float dCopAnchor = SafePos(cop).DistanceTo(anchor);
                float dCopPlayer = SafePos(cop).DistanceTo(SafePos(player));

                if (dCopAnchor <= 1.85f || dCopPlayer <= 3.1f)
                {
                    // Clears the walk task so the turn and look-at tasks take effect.
                    try { cop.Task.ClearAll(); } catch { }
                    try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, cop, player, 1800); } catch { }
                    try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, cop, player, 8000, 2048, 3); } catch { }
                    string opener = PickOpener();
                    try { PremiumLiveDialog.PublicSpeakAsPed(cop, opener); } catch { }
                    try { UI.ShowSubtitle("~b~Officer:~s~ " + opener, 5200); } catch { }
                    try { PremiumLiveDialog.TryStartHandsfreeWithPed(cop); } catch { }
                    SetPhase(Phase.Talking);
                    try { OtbCrashTrail.Log("DescriptionInterview.opened", "cop=" + _scene.CopHandle); } catch { }
                    return;
                }

                // Throttled to one order per 2.6 s while still approaching.
                IssueWalkup(cop, player, now, false);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DescriptionInterview.approach.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Moves the backup unit in without ever ending the scene. An invalid backup ped just makes
        /// this return.
        /// </summary>
        private static void TickBackup(Ped player, int now)
        {
            try
            {
                if (_scene == null || _scene.BackupCopHandle == 0) return;
                Ped bc = Entity.FromHandle(_scene.BackupCopHandle) as Ped;
                Vehicle bv = Entity.FromHandle(_scene.BackupVehicleHandle) as Vehicle;
                if (!IsValidPed(bc)) return;

                if (IsValidVehicle(bv) && bc.IsInVehicle())
                {
                    float d = SafePos(bv).DistanceTo(SafePos(player));
                    // Within 24 m, the exit order is re-sent on each call until the cop is out of
                    // the car.
                    if (d <= 24f)
                    {
                        try { Function.Call(Hash.SET_VEHICLE_SIREN, bv, false); } catch { }
                        try { Function.Call(Hash.TASK_LEAVE_VEHICLE, bc, bv, 256); } catch { }
                    }
                    else if (now - _scene.LastBackupTaskAtMs > 4500)
                    {
                        _scene.LastBackupTaskAtMs = now;
                        IssueDriveToBackup(bc, bv, player);
                    }
                }
                else
                {
                    float d = SafePos(bc).DistanceTo(SafePos(player));
                    // Example: at 5.8 m with the last order 1 s ago, the walk test fails and the
                    // look-at branch runs. At 10 m with the last order 1 s ago, neither branch
                    // runs.
                    if (d > 5.5f && now - _scene.LastBackupTaskAtMs > 3000)
                    {
                        _scene.LastBackupTaskAtMs = now;
                        try { Function.Call(Hash.TASK_GO_TO_ENTITY, bc, player, -1, 4f, 1.7f, 1073741824, 0); } catch { }
                    }
                    else if (d <= 6f)
                    {
                        try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, bc, player, 6000, 2048, 3); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends the cop driving to VehicleContactPoint. Unless force is set, it returns if an
        /// order was sent less than 2.8 s ago; a LastTaskAtMs of 0 always passes.
        /// </summary>
        private static void IssueDriveToContact(Ped cop, Vehicle veh, Ped player, int now, bool force)
        {
            try
            {
                if (!force && _scene != null && _scene.LastTaskAtMs != 0 && now - _scene.LastTaskAtMs < 2800) return;
                if (_scene != null) _scene.LastTaskAtMs = now;
                Vector3 pos = VehicleContactPoint(player);
                // Releases the handbrake and starts the engine before the drive task, so a parked
                // car can move.
                try { Function.Call(Hash.SET_VEHICLE_HANDBRAKE, veh, false); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, true, true, false); } catch { }
                // Not wrapped on its own, so if it throws, the look-at below is skipped and the
                // outer catch handles the error.
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop, veh, pos.X, pos.Y, pos.Z, 8.0f, 0, veh.Model.Hash, 786603, 7.5f, 1.0f);
                try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, cop, player, 5000, 2048, 3); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Has no throttle of its own. TryStartBackup and TickBackup control how often it is
        /// called.
        /// </summary>
        private static void IssueDriveToBackup(Ped cop, Vehicle veh, Ped player)
        {
            try
            {
                // Offset in world X/Y from the main contact point, so the backup car does not
                // target the same spot.
                Vector3 pos = VehicleContactPoint(player) + new Vector3(4.0f, -3.0f, 0f);
                try { Function.Call(Hash.SET_VEHICLE_HANDBRAKE, veh, false); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, true, true, false); } catch { }
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, cop, veh, pos.X, pos.Y, pos.Z, 10.0f, 0, veh.Model.Hash, 786603, 10.0f, 1.0f);
            }
            catch { }
        }

        /// <summary>
        /// Walks the cop on the navmesh to InterviewAnchor, throttled to one order per 2.6 s unless
        /// force is set.
        /// </summary>
        private static void IssueWalkup(Ped cop, Ped player, int now, bool force)
        {
            try
            {
                if (!force && _scene != null && _scene.LastTaskAtMs != 0 && now - _scene.LastTaskAtMs < 2600) return;
                if (_scene != null) _scene.LastTaskAtMs = now;
                Vector3 anchor = InterviewAnchor(player);
                try { Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, cop, anchor.X, anchor.Y, anchor.Z, 1.35f, 7000, 0.6f, false, 0f); } catch { }
                try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, cop, player, 4500, 2048, 3); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Claims a unit from the ambient police pool and turns it into the backup. It returns
        /// without changes if no unit is claimed, it is invalid, or it is the main cop.
        /// </summary>
        private static void TryStartBackup(Ped player, Scene scene)
        {
            try
            {
                if (!OtbAmbientPolicePresence.TryClaimTrafficStopUnit(player, out Ped unit, out Vehicle veh, "description_match_backup"))
                    return;
                if (!IsValidPed(unit) || !IsValidVehicle(veh)) return;

                int handle = unit.Handle;
                if (handle == scene.CopHandle) return;
                scene.BackupCopHandle = handle;
                scene.BackupVehicleHandle = veh.Handle;
                try { unit.IsPersistent = true; unit.BlockPermanentEvents = true; } catch { }
                try { Function.Call(Hash.SET_PED_AS_COP, unit, true); } catch { }
                try { Function.Call(Hash.SET_VEHICLE_SIREN, veh, true); } catch { }
                // A blip is usually already set by TryStart, so this marks the backup car only
                // when that first blip was not created.
                try { AddSceneBlip(scene, veh); } catch { }
                IssueDriveToBackup(unit, veh, player);
                // Stamped so TickBackup waits 4.5 s before sending a new drive order.
                scene.LastBackupTaskAtMs = Environment.TickCount;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DescriptionInterview.backup.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Backup is always requested for the listed crime keywords or a score of 95 and above;
        /// otherwise there is a 35% roll. Example: "armed robbery" contains "robbery", so it
        /// returns true. A null kind is treated as empty.
        /// </summary>
        private static bool ShouldRequestBackup(OtbSuspectProfile.Profile p, int score)
        {
            try
            {
                string kind = (p != null ? p.CrimeKind : "") ?? "";
                string k = kind.ToLowerInvariant();
                if (k.Contains("homicide") || k.Contains("murder") || k.Contains("shooting") || k.Contains("robbery") || k.Contains("kidnap")) return true;
                if (score >= 95) return true;
                return _rng.Next(100) < 35;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a percent chance from a base of 18. Example: "shooting" with score 97 gives
        /// 18+22+8 = 48, so the roll Next(100) &lt; 48 succeeds 48% of the time.
        /// </summary>
        private static bool IsJumpyContact(OtbSuspectProfile.Profile p, int score)
        {
            try
            {
                string kind = (p != null ? p.CrimeKind : "") ?? "";
                string k = kind.ToLowerInvariant();
                int chance = 18;
                if (k.Contains("shooting") || k.Contains("homicide") || k.Contains("murder")) chance += 22;
                if (k.Contains("robbery") || k.Contains("gun")) chance += 15;
                if (score >= 95) chance += 8;
                return _rng.Next(100) < Math.Min(70, chance);
            }
            catch { return false; }
        }

        /// <summary>
        /// Chooses a soft or hard reaction. It is hard when the cop is jumpy, the player is
        /// free-aiming at the cop, or the player is within 7.5 m. Either way, the cop draws a
        /// pistol and the wanted level is raised to at least 2, or 3 for hard.
        /// </summary>
        private static void HandleWeaponReaction(Ped cop, Ped player)
        {
            try
            {
                float dist = SafePos(cop).DistanceTo(SafePos(player));
                bool aimingAtCop = false;
                try { aimingAtCop = Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player, cop); } catch { }
                bool hardReaction = _scene != null && (_scene.JumpyCop || aimingAtCop || dist <= 7.5f);

                try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, cop, Game.GenerateHash("WEAPON_PISTOL"), true); } catch { }
                try { Game.Player.WantedLevel = Math.Max(Game.Player.WantedLevel, hardReaction ? 3 : 2); } catch { }

                // Soft path: the cop takes cover, aims and orders the player to drop the weapon,
                // without a combat task.
                if (!hardReaction)
                {
                    try { Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, cop, player, 3500, false); } catch { }
                    try { Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, cop, player, 9000, false); } catch { }
                    try { PremiumLiveDialog.PublicSpeakAsPed(cop, "Drop the weapon! Keep your hands where I can see them!"); } catch { }
                    try { UI.Notify("~r~Officer reaction:~s~ gun seen. They're taking cover and ordering you to drop it."); } catch { }
                    return;
                }

                // Hard path: sets combat attributes, takes a short cover, then starts combat
                // against the player.
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 46, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, cop, 0, true); } catch { }
                try { Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, cop, player, 1200, false); } catch { }
                try { cop.Task.Combat(player, TaskCombatFlags.None, (TaskThreatResponseFlags)16); } catch { }
                try { PremiumLiveDialog.PublicSpeakAsPed(cop, aimingAtCop ? "Gun! Gun! Shots fired!" : "Drop it right now!"); } catch { }
                try { UI.Notify("~r~Officer reaction:~s~ weapon threat escalated. Backup is moving in."); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// The player must be within 22 m and armed by the IS_PED_ARMED check. In a vehicle the
        /// range shrinks to 12 m. Example: armed at 15 m counts on foot but not in a car.
        /// </summary>
        private static bool PlayerIsThreatening(Ped player, Ped cop)
        {
            try
            {
                if (!IsValidPed(player) || !IsValidPed(cop)) return false;
                float dist = SafePos(player).DistanceTo(SafePos(cop));
                if (dist > 22f) return false;

                bool eligible = Function.Call<bool>(Hash.IS_PED_ARMED, player, 7);
                if (!eligible) return false;

                bool inVeh = false;
                try { inVeh = player.IsInVehicle(); } catch { }
                if (inVeh) return dist <= 12f;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Gives the spot the cop walks to. On foot, it is 1.8 m behind the player's facing. In a
        /// vehicle, it is 1.75 m from the vehicle position against the (cos h, sin h) direction, so
        /// heading 0 gives X minus 1.75. If anything fails, it uses the player's position.
        /// </summary>
        private static Vector3 InterviewAnchor(Ped player)
        {
            try
            {
                if (player != null && player.IsInVehicle() && player.CurrentVehicle != null && player.CurrentVehicle.Exists())
                {
                    Vehicle v = player.CurrentVehicle;
                    Vector3 p = v.Position;
                    double h = v.Heading * Math.PI / 180.0;
                    return new Vector3(p.X - (float)(1.75 * Math.Cos(h)), p.Y - (float)(1.75 * Math.Sin(h)), p.Z);
                }
                Vector3 pos = SafePos(player);
                Vector3 fwd = player.ForwardVector;
                return pos - fwd * 1.8f;
            }
            catch { return SafePos(player); }
        }

        /// <summary>
        /// Targets 9 m behind the player, or behind their vehicle, snapped to the closest road
        /// node. The node is used only if found, non-zero and within 35 m of the target; otherwise
        /// the raw rear point is returned.
        /// </summary>
        private static Vector3 VehicleContactPoint(Ped player)
        {
            try
            {
                Entity target = player;
                try { if (player.IsInVehicle() && player.CurrentVehicle != null && player.CurrentVehicle.Exists()) target = player.CurrentVehicle; } catch { }
                Vector3 p = target.Position;
                Vector3 fwd = target.ForwardVector;
                Vector3 rear = p - fwd * 9f;
                OutputArgument snapped = new OutputArgument();
                bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, rear.X, rear.Y, rear.Z, snapped, 1, 3.0f, 0);
                if (ok)
                {
                    Vector3 s = snapped.GetResult<Vector3>();
                    if (s != Vector3.Zero && s.DistanceTo(p) <= 35f) return s;
                }
                return rear;
            }
            catch { return SafePos(player); }
        }

        /// <summary>
        /// Adds at most one blip per scene. Storing BlipHandle lets End delete it later.
        /// </summary>
        private static void AddSceneBlip(Scene scene, Entity entity)
        {
            try
            {
                if (scene == null || entity == null || !entity.Exists()) return;
                if (scene.BlipHandle != 0) return;
                Blip b = entity.AddBlip();
                if (b == null || !b.Exists()) return;
                b.Sprite = BlipSprite.PoliceOfficer;
                b.Color = BlipColor.Blue;
                b.Scale = 0.75f;
                b.IsShortRange = true;
                // The name text command sequence must run begin, component, end in this order to
                // label the blip.
                try { Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING"); } catch { }
                try { Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "Officer - description match"); } catch { }
                try { Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, b); } catch { }
                scene.BlipHandle = b.Handle;
            }
            catch { }
        }

        private static string PickOpener()
        {
            string[] opts =
            {
                "Hold up. You match a description we got over the radio. I need to ask you a few questions.",
                "Stop right there for me. We got a call, and you fit the description.",
                "Don't walk off. You match a suspect description from a recent incident.",
                "Hey, stay where I can see your hands. You fit a description we're checking out."
            };
            // Picks one of the four lines at random, falling back to the first.
            try { return opts[_rng.Next(opts.Length)]; } catch { return opts[0]; }
        }

        /// <summary>
        /// Restarts the phase timers used by Parking (12 s), Exiting (4.5 s) and Talking (75 s).
        /// Zeroing LastTaskAtMs makes the next throttled order go out at once.
        /// </summary>
        private static void SetPhase(Phase phase)
        {
            if (_scene == null) return;
            _scene.CurrentPhase = phase;
            _scene.PhaseStartedAtMs = Environment.TickCount;
            _scene.LastTaskAtMs = 0;
        }

        /// <summary>
        /// Deletes the scene blip, logs the reason and clears _scene. Calling it with no scene does
        /// nothing.
        /// </summary>
        private static void End(string reason)
        {
            try
            {
                if (_scene == null) return;
                try
                {
                    if (_scene.BlipHandle != 0)
                    {
                        Blip b = new Blip(_scene.BlipHandle);
                        if (b.Exists()) b.Delete();
                    }
                }
                catch { }
                try { OtbCrashTrail.Log("DescriptionInterview.end", reason ?? ""); } catch { }
                _scene = null;
            }
            catch { _scene = null; }
        }

        private static bool IsValidPed(Ped p)
        {
            // Any exception from the checks counts as invalid.
            try { return p != null && p.Exists() && !p.IsDead; } catch { return false; }
        }

        private static bool IsValidVehicle(Vehicle v)
        {
            try { return v != null && v.Exists() && !v.IsDead; } catch { return false; }
        }

        private static Vector3 SafePos(Entity e)
        {
            // Returns the zero vector for a missing entity, so distances to it are measured from
            // the world origin.
            try { return e != null && e.Exists() ? e.Position : Vector3.Zero; } catch { return Vector3.Zero; }
        }

        private static string SafeZone(Ped player)
        {
            // Returns an empty string on failure or null, so the zone fallback in TryStart is
            // never null.
            try { return RaldaLia.Compat.WorldCompat.GetZoneNameLabel(SafePos(player)) ?? ""; } catch { return ""; }
        }
    }
}
