/*
 * Runs a scripted police response to a collision between the player and an NPC driver. Begin
 * spawns a cruiser and officer away from the crash, pins the other driver in place and stores
 * everything in one static Scene. OnTick, called repeatedly, moves that scene through dispatch,
 * questioning of the other driver, a keyed statement from the player, a verdict and a wrap-up. The
 * verdict weighs impact speed, a per-scene hash jitter and the chosen statement, then issues
 * tickets, insurance results or a payout. Fleeing or the overall time limit ends the scene early.
 * Finish releases the peds and clears the scene so a later Begin can succeed.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// All state lives in the single static _scene field, so only one investigation can run at a
    /// time; Begin refuses while one exists.
    /// </summary>
    internal static class OtbAccidentInvestigation
    {
        /// <summary>
        /// Begin and OnTick both check this flag. Turning it off mid-scene stops ticking but leaves
        /// _scene set, so IsActive keeps returning true.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// OnTick walks these phases in declared order. Each SetPhase call also restarts the
        /// per-phase timer used for PHASE_TIMEOUT_MS.
        /// </summary>
        private enum Phase
        {
            Dispatched,
            QuestionNpc,
            QuestionPlayer,
            Verdict,
            WrapUp
        }

        /// <summary>
        /// Stores entity handles rather than objects, so every use re-resolves them with
        /// Entity.FromHandle and checks them again.
        /// </summary>
        private sealed class Scene
        {
            public int NpcDriverHandle;
            public int CopHandle;
            public int CruiserHandle;
            /// <summary>
            /// Begin replaces null labels and archetype with these same defaults.
            /// </summary>
            public string VehicleLabel = "vehicle";
            public string PlayerVehLabel = "vehicle";
            public string NpcArchetype = "civilian";
            /// <summary>
            /// Begin clamps this to at least 300. It feeds the fine, the warrant amount, the
            /// insurance claim and the payout.
            /// </summary>
            public int Damages;
            /// <summary>
            /// Clamped to zero or more. EvidenceAgainstPlayer buckets it into an evidence score.
            /// </summary>
            public float ImpactSpeedMps;
            public Vector3 ScenePos = Vector3.Zero;
            public Phase Phase = Phase.Dispatched;
            /// <summary>
            /// PhaseStartedAtMs and StartedAtMs hold Environment.TickCount values. They are only
            /// compared by subtraction against the current tick.
            /// </summary>
            public int PhaseStartedAtMs;
            public int StartedAtMs;
            public int LastPromptAtMs;
            /// <summary>
            /// Zero means no statement yet; VerdictByEvidenceOnly turns 0 into 3 before judging.
            /// </summary>
            public int PlayerStatement; // 1 truth, 2 blame npc, 3 silence
            /// <summary>
            /// Guards the driver's statement so it fires once, even though QuestionNpc lasts until
            /// the scheduled callback switches phase.
            /// </summary>
            public bool NpcStatementGiven;
            public bool PlayerQuestionNotesStarted;
            /// <summary>
            /// Previous frame's key state, so ReadStatementKey reacts only to a fresh press.
            /// </summary>
            public bool KeyHeldLastFrame;
            /// <summary>
            /// Throttles re-issuing the drive order to once every 3.5 seconds while dispatched.
            /// </summary>
            public int LastDriveTaskAtMs;
            /// <summary>
            /// Set when the cruiser stalls short of the scene. It stops drive re-issues and lets
            /// arrival count at 9 m on foot.
            /// </summary>
            public bool CopExitedEarly;
        }

        private static Scene _scene;

        /// <summary>
        /// Forces progress out of Dispatched, QuestionNpc and QuestionPlayer after 45 seconds in a
        /// phase.
        /// </summary>
        private const int PHASE_TIMEOUT_MS = 45000;
        /// <summary>
        /// Caps the whole scene at 150 seconds from StartedAtMs; the NPC is also committed to wait
        /// for this span.
        /// </summary>
        private const int TOTAL_TIMEOUT_MS = 150000;
        /// <summary>
        /// Player distance from ScenePos beyond which the player counts as having fled.
        /// </summary>
        private const float FLEE_DISTANCE_M = 60f;

        public static void LoadFromIni(ScriptSettings ini)
        {
            // A null settings object leaves Enabled unchanged.
            if (ini == null) return;
            try
            {
                Enabled = ini.GetValue<bool>("ACCIDENT_INVESTIGATION", "ENABLED", true);
            }
            catch
            {
                // Missing or malformed config values keep the current setting.
            }
        }

        public static bool IsActive()
        {
            return _scene != null;
        }

        /// <summary>
        /// Returns false with nothing spawned when disabled, already active, or the NPC is missing
        /// or dead. Returns true only after the cruiser, officer and Scene all exist.
        /// </summary>
        public static bool Begin(
            int npcDriverHandle,
            string vehicleLabel,
            string playerVehLabel,
            string archetype,
            int damages,
            float impactSpeedMps,
            Vector3 scenePos)
        {
            try
            {
                if (!Enabled) return false;
                if (_scene != null) return false;
                Ped npc = Entity.FromHandle(npcDriverHandle) as Ped;
                if (!IsValidPed(npc)) return false;

                Vector3 roadPos = Vector3.Zero;
                float roadHeading = 0f;
                OutputArgument posOut = new OutputArgument();
                OutputArgument headOut = new OutputArgument();
                bool nextRoad = false;
                try
                {
                    // Looks for a road node offset 70 m on both X and Y from the crash, so the
                    // cruiser spawns on a road away from the scene and drives in.
                    nextRoad = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        (scenePos.X + 70f),
                        (scenePos.Y + 70f),
                        scenePos.Z,
                        posOut,
                        headOut,
                        1,
                        (3.0f),
                        0);
                }
                catch
                {
                    // Road node lookup can fail near unloaded roads; the fixed fallback keeps dispatch safe.
                }
                if (nextRoad)
                {
                    roadPos = posOut.GetResult<Vector3>();
                    roadHeading = headOut.GetResult<float>();
                }
                // Falls back to a fixed offset when no node is found or the node lies within 20 m.
                // (55, 25, 0) puts the cruiser about 60 m away: sqrt(55² + 25²) ≈ 60.4.
                if (!nextRoad || roadPos.DistanceTo(scenePos) < 20f)
                {
                    roadPos = scenePos + new Vector3(55f, 25f, 0f);
                    roadHeading = 0f;
                }

                int modelCruiserHash = Game.GenerateHash("police");
                int modelCopHash = Game.GenerateHash("s_m_y_cop_01");

                // Each model gets up to about one second to load. Failing here returns before
                // anything is spawned.
                if (!RequestModel(modelCruiserHash) || !RequestModel(modelCopHash))
                    return false;

                Vehicle cruiser = World.CreateVehicle(new Model(modelCruiserHash), roadPos, roadHeading);
                if (cruiser == null || !cruiser.Exists()) return false;

                try { Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, cruiser); } catch { }
                // Mission-entity and persistent flags keep the game from despawning the cruiser
                // until CleanupEntities marks it no longer needed.
                try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, cruiser, true, true); } catch { }
                try { cruiser.IsPersistent = true; } catch { }

                // Creates the officer directly inside the cruiser, so the drive task can be given
                // at once.
                int copHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE,
                    cruiser,
                    (6),
                    modelCopHash,
                    (-1),
                    true,
                    true);

                Ped cop = copHandle != 0 ? Entity.FromHandle(copHandle) as Ped : null;
                // Deletes the just-spawned cruiser when the officer could not be created, so a
                // failed Begin leaves no car behind.
                if (!IsValidPed(cop))
                {
                    try { cruiser.Delete(); } catch { }
                    return false;
                }

                try { Function.Call(Hash.SET_PED_AS_COP, cop, true); } catch { }
                try { cop.IsPersistent = true; } catch { }
                // Blocking permanent events keeps the officer on the scripted tasks instead of
                // reacting to the world; CleanupEntities clears it again.
                try { cop.BlockPermanentEvents = true; } catch { }
                try { Function.Call(Hash.SET_VEHICLE_SIREN, cruiser, true); } catch { }
                try { Function.Call(Hash.SET_DRIVER_ABILITY, cop, 0.95f); } catch { }
                try { Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, cop, 0.25f); } catch { }

                try
                {
                    IssueSlowCruiserArrival(cop, cruiser, scenePos);
                }
                catch
                {
                    // Driving command failures are retried by the periodic re-issue during dispatch.
                }

                try { npc.IsPersistent = true; } catch { }
                try { npc.BlockPermanentEvents = true; } catch { }
                // Holds the other driver in place for the whole maximum scene length.
                try { OtbActionCommitment.CommitWaitHere(npc, TOTAL_TIMEOUT_MS); } catch { }

                // The Scene is assigned last, so every earlier return leaves IsActive false. All
                // three timestamps share the same start tick.
                _scene = new Scene
                {
                    NpcDriverHandle = npcDriverHandle,
                    CopHandle = copHandle,
                    CruiserHandle = cruiser.Handle,
                    VehicleLabel = vehicleLabel ?? "vehicle",
                    PlayerVehLabel = playerVehLabel ?? "vehicle",
                    NpcArchetype = archetype ?? "civilian",
                    Damages = Math.Max(300, damages),
                    ImpactSpeedMps = Math.Max(0f, impactSpeedMps),
                    ScenePos = scenePos,
                    Phase = Phase.Dispatched,
                    StartedAtMs = Environment.TickCount,
                    PhaseStartedAtMs = Environment.TickCount,
                    LastDriveTaskAtMs = Environment.TickCount
                };

                try { UI.Notify("~b~LSPD responding~s~ to the accident. Stay on scene to give your statement."); }
                catch { }
                // Logs the raw damages and speed as passed in, before clamping.
                try { OtbCrashTrail.Log("AccInv.begin", "npc=" + npcDriverHandle + " damages=" + damages + " speed=" + impactSpeedMps); }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception logs the message and resets _scene, so IsActive stays false.
                try { OtbCrashTrail.Log("AccInv.begin.ex", ex.Message); }
                catch { }

                CleanupEntities();
                _scene = null;
                return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: player and officer validity, fleeing, total timeout, then
        /// the phase switch. Any exception ends the scene through Finish.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            if (_scene == null) return;

            try
            {
                int now = Environment.TickCount;
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                Ped cop = Entity.FromHandle(_scene.CopHandle) as Ped;
                Ped npc = Entity.FromHandle(_scene.NpcDriverHandle) as Ped;

                // A missing or dead player or officer ends the scene with no verdict and no
                // penalty.
                if (!IsValidPed(player))
                {
                    Finish("player_invalid");
                    return;
                }

                if (!IsValidPed(cop))
                {
                    Finish("cop_invalid");
                    return;
                }

                float playerDist = SafePos(player).DistanceTo(_scene.ScenePos);
                // Computed once per tick and shared by every phase branch below.
                bool phaseTimeout = now - _scene.PhaseStartedAtMs > PHASE_TIMEOUT_MS;

                // Skipped in WrapUp so the player can drive off after the verdict. The warrant is
                // at least 800: damages of 300 give 800, and 1200 give 1200.
                if (playerDist > FLEE_DISTANCE_M && _scene.Phase != Phase.WrapUp)
                {
                    try
                    {
                        Vehicle playerVeh = null;
                        try { if (player.IsInVehicle()) playerVeh = player.CurrentVehicle; } catch { }
                        // Prefers the vehicle the player is in, then the last vehicle used. The
                        // warrant is tied to a vehicle only when one exists.
                        try { if (playerVeh == null) playerVeh = player.LastVehicle; } catch { }
                        if (playerVeh != null && playerVeh.Exists())
                            OtbWarrantSystem.AddWarrant("Left the scene of an accident - " + _scene.PlayerVehLabel, Math.Max(800, _scene.Damages), playerVeh, false, false);
                        else
                            OtbWarrantSystem.AddWarrant("Left the scene of an accident - " + _scene.PlayerVehLabel, Math.Max(800, _scene.Damages), "", false, false);
                    }
                    catch { }

                    // Zero fine, three points.
                    try { OtbAutoInsurance.AddTicket("Leaving accident scene", 0, 3); }
                    catch { }

                    try { UI.Notify("~r~You left the scene.~s~ Warrant issued, 3 points."); }
                    catch { }

                    Finish("player_fled");
                    return;
                }

                // Past 150 seconds, WrapUp just finishes. Any earlier phase first gets a verdict
                // with silence assumed when no statement was made.
                if (now - _scene.StartedAtMs > TOTAL_TIMEOUT_MS)
                {
                    if (_scene.Phase == Phase.WrapUp) Finish("total_timeout");
                    else VerdictByEvidenceOnly("total_timeout");
                    return;
                }

                switch (_scene.Phase)
                {
                    case Phase.Dispatched:
                    {
                        float copToScene = SafePos(cop).DistanceTo(_scene.ScenePos);

                        Vehicle cruiserVeh = Entity.FromHandle(_scene.CruiserHandle) as Vehicle;
                        // Keeps refreshing the drive order every 3.5 seconds until the officer has
                        // left the cruiser early.
                        if (!_scene.CopExitedEarly && IsValidVehicle(cruiserVeh) && now - _scene.LastDriveTaskAtMs > 3500)
                        {
                            _scene.LastDriveTaskAtMs = now;
                            IssueSlowCruiserArrival(cop, cruiserVeh, _scene.ScenePos);
                        }

                        // Treats the cruiser as stalled after 12 seconds when it moves under 0.7
                        // m/s within 85 m. The officer then gets out and walks the rest.
                        if (!_scene.CopExitedEarly && (now - _scene.PhaseStartedAtMs > 12000) && SafeSpeed(cop) < 0.7f && copToScene < 85f)
                        {
                            _scene.CopExitedEarly = true;
                            try { if (IsValidVehicle(cruiserVeh)) Function.Call(Hash.SET_VEHICLE_SIREN, cruiserVeh, false); }
                            catch { }
                            try { if (IsValidVehicle(cruiserVeh)) Function.Call(Hash.TASK_LEAVE_VEHICLE, cop, cruiserVeh.Handle, (256)); }
                            catch { }
                            // The 1.4 second delay lets the exit start before the walk order. The
                            // callback re-reads _scene because the scene may have ended in the
                            // meantime.
                            OtbMainThread.ScheduleIn(1400, () =>
                            {
                                try
                                {
                                    Scene sc = _scene;
                                    Ped c = Entity.FromHandle(sc != null ? sc.CopHandle : 0) as Ped;
                                    if (sc != null && IsValidPed(c))
                                        c.Task.FollowNavMeshTo(sc.ScenePos + new Vector3(2.5f, 2.0f, 0f), default(PedMoveBlendRatio?), -1, 0.25f, FollowNavMeshFlags.None, 40000f);
                                }
                                catch { }
                            });
                        }

                        // Arrival counts within 14 m, within 9 m once on foot, or when the 45
                        // second phase timeout passes.
                        if (copToScene < 14f || phaseTimeout || (_scene.CopExitedEarly && copToScene < 9f))
                        {
                            try { if (IsValidVehicle(cruiserVeh)) Function.Call(Hash.SET_VEHICLE_SIREN, cruiserVeh, false); }
                            catch { }
                            try
                            {
                                if (cop.IsInVehicle())
                                    cop.Task.LeaveVehicle(LeaveVehicleFlags.None);
                            }
                            catch { }

                            // The NPC position is captured now, so the delayed walk heads to where
                            // the driver stood at arrival. It falls back to the crash point when
                            // the NPC is gone.
                            Vector3 npcPos = IsValidPed(npc) ? SafePos(npc) : _scene.ScenePos;
                            OtbMainThread.ScheduleIn(1400, () =>
                            {
                                try
                                {
                                    // With no scene the handle becomes 0, and the null-conditional
                                    // call skips the walk when no ped resolves.
                                    Ped c = Entity.FromHandle(_scene?.CopHandle ?? 0) as Ped;
                                    c?.Task.FollowNavMeshTo(npcPos, default(PedMoveBlendRatio?), -1, 0.25f, FollowNavMeshFlags.None, 40000f);
                                }
                                catch { }
                            });

                            // The phase changes at once; the officer's exit and walk run in
                            // parallel through the scheduled callback.
                            SetPhase(Phase.QuestionNpc);
                            try { UI.ShowSubtitle("~b~Officer:~s~ Everybody stay put. Let me see what happened here.", 3000); }
                            catch { }
                        }
                        break;
                    }

                    case Phase.QuestionNpc:
                    {
                        // The driver speaks once, when the officer is within 5 m or after 45
                        // seconds. If the driver is gone, NearEachOther is false, so only the
                        // timeout triggers this.
                        if (!_scene.NpcStatementGiven && (phaseTimeout || NearEachOther(cop, npc, 5f)))
                        {
                            _scene.NpcStatementGiven = true;

                            try { if (IsValidPed(npc)) cop.Task.TurnTo(npc, 4000); } catch { }
                            try { if (IsValidPed(npc)) OtbVisibleActions.PlayClipboardOrNotes(cop, npc, 4800); } catch { }

                            string statement = NpcStatement();
                            try { if (IsValidPed(npc)) PremiumLiveDialog.PublicSpeakAsPed(npc, statement); } catch { }
                            try { UI.ShowSubtitle("~y~Driver:~s~ " + statement, 4500); } catch { }

                            // After 5.2 seconds the officer walks to a point 1.5 m in front of the
                            // player and questioning moves on. This only happens if the scene is
                            // still in QuestionNpc.
                            OtbMainThread.ScheduleIn(5200, () =>
                            {
                                try
                                {
                                    Scene sc = _scene;
                                    if (sc == null || sc.Phase != Phase.QuestionNpc) return;
                                    Ped c = Entity.FromHandle(sc.CopHandle) as Ped;
                                    Ped pl = LSL.player?.Character;
                                    if (IsValidPed(c) && IsValidPed(pl))
                                        c.Task.FollowNavMeshTo(SafePos(pl) + SafeForward(pl) * 1.5f, default(PedMoveBlendRatio?), -1, 0.25f, FollowNavMeshFlags.None, 40000f);
                                    SetPhase(Phase.QuestionPlayer);
                                }
                                catch { }
                            });
                        }
                        break;
                    }

                    case Phase.QuestionPlayer:
                    {
                        try
                        {
                            // The notes animation starts only on the first tick of this phase.
                            if (!_scene.PlayerQuestionNotesStarted)
                            {
                                _scene.PlayerQuestionNotesStarted = true;
                                OtbVisibleActions.PlayClipboardOrNotes(cop, player, 3200);
                            }
                        }
                        catch { }

                        // Re-shows the 1.6 second prompt every 1.5 seconds so the subtitle stays
                        // on screen without gaps.
                        if (_scene.LastPromptAtMs == 0 || now - _scene.LastPromptAtMs > 1500)
                        {
                            _scene.LastPromptAtMs = now;
                            try { UI.ShowSubtitle("~b~Officer:~s~ Your side. ~g~1~s~ tell the truth  ~o~2~s~ blame the other driver  ~y~3~s~ say nothing", 1600); }
                            catch { }
                        }

                        // Keys 1 to 3 set the statement directly. With no key press, the phase
                        // timeout records silence as 3.
                        int key = ReadStatementKey();
                        if (key > 0)
                        {
                            _scene.PlayerStatement = key;
                            SetPhase(Phase.Verdict);
                        }
                        else if (phaseTimeout)
                        {
                            _scene.PlayerStatement = 3;
                            SetPhase(Phase.Verdict);
                        }
                        break;
                    }

                    case Phase.Verdict:
                    {
                        // The verdict runs on the single tick spent in this phase, because
                        // SetPhase moves straight to WrapUp.
                        DeliverVerdict();
                        SetPhase(Phase.WrapUp);

                        try
                        {
                            Vehicle cruiserVeh = Entity.FromHandle(_scene.CruiserHandle) as Vehicle;
                            if (cruiserVeh != null && cruiserVeh.Exists())
                            {
                                // The officer heads back to the cruiser and is told to drive off 9
                                // seconds later. This falls inside WrapUp's 12 seconds, so the
                                // scene normally still exists then.
                                cop.Task.EnterVehicle(cruiserVeh, VehicleSeat.Driver, -1, 1.0f, EnterVehicleFlags.None);
                                OtbMainThread.ScheduleIn(9000, () =>
                                {
                                    try
                                    {
                                        Scene sc = _scene;
                                        Ped c = Entity.FromHandle(sc != null ? sc.CopHandle : 0) as Ped;
                                        Vehicle cv = Entity.FromHandle(sc != null ? sc.CruiserHandle : 0) as Vehicle;
                                        if (c != null && cv != null)
                                            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, c, cv, (14f), (786603));
                                    }
                                    catch { }
                                });
                            }
                        }
                        catch { }
                        break;
                    }

                    case Phase.WrapUp:
                    {
                        // WrapUp lasts 12 seconds, then Finish releases everyone.
                        if (now - _scene.PhaseStartedAtMs > 12000)
                            Finish("done");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AccInv.tick.ex", ex.Message); }
                catch { }
                Finish("tick_exception");
            }
        }

        /// <summary>
        /// A step table on impact speed in m/s. For example, 12 m/s scores 65, 8 m/s scores 52, and
        /// anything under 7 scores 38.
        /// </summary>
        private static int EvidenceAgainstPlayer()
        {
            float speed = _scene?.ImpactSpeedMps ?? 0f;
            if (speed >= 14f) return 82;
            if (speed >= 10f) return 65;
            if (speed >= 7f) return 52;
            return 38;
        }

        private static void DeliverVerdict()
        {
            try
            {
                Scene sc = _scene;
                if (sc == null) return;

                int evidence = EvidenceAgainstPlayer();
                // StableUnit returns a value from 0 up to 0.9999, so jitter ranges from -10 to 9.
                // It is fixed for a given NPC handle and start time.
                int jitter = (int)(StableUnit(sc.NpcDriverHandle + "|" + sc.StartedAtMs) * 20f) - 10;
                bool playerAtFault;
                bool lying = false;

                // Truth needs 48 to be found at fault, blaming needs 55, and silence needs 45. At
                // 8 m/s (evidence 52) with jitter -5 (total 47), only silence is found at fault.
                switch (sc.PlayerStatement)
                {
                    case 1:
                        playerAtFault = (evidence + jitter) >= 48;
                        break;
                    case 2:
                        playerAtFault = (evidence + jitter) >= 55;
                        // Lying needs evidence of 60 or more, meaning speed of at least 10 m/s.
                        // Evidence is then 65 or 82, which clears 55 even with jitter -10, so
                        // blaming at that speed always counts as lying.
                        lying = playerAtFault && !(evidence < 60);
                        break;
                    default:
                        playerAtFault = (evidence + jitter) >= 45;
                        break;
                }

                if (playerAtFault)
                {
                    try
                    {
                        Ped cop = Entity.FromHandle(sc.CopHandle) as Ped;
                        Ped pl = LSL.player?.Character;
                        if (IsValidPed(cop)) OtbVisibleActions.PlayClipboardOrNotes(cop, pl, 3600);
                    }
                    catch { }

                    // The fine is 500 plus a tenth of the damages, capped at 1500. Damages of 3000
                    // give 800, and telling the truth cuts that to 600. The lying surcharge is
                    // added after the cap.
                    int fine = Math.Min(1500, 500 + sc.Damages / 10);
                    int points = 2;
                    String cite = "Careless driving (" + sc.VehicleLabel + " collision)";
                    if (sc.PlayerStatement == 1) fine = fine * 75 / 100;
                    if (lying)
                    {
                        fine += 400;
                        points = 3;
                        cite = "Careless driving + false statement";
                        try { UI.ShowSubtitle("~b~Officer:~s~ Paint transfer says otherwise. Lying to me just cost you extra.", 4000); }
                        catch { }
                    }
                    else
                    {
                        try { UI.ShowSubtitle("~b~Officer:~s~ Damage pattern puts this on you." + (sc.PlayerStatement == 1 ? " Being straight with me knocked the fine down." : ""), 4000); }
                        catch { }
                    }

                    try { OtbAutoInsurance.AddTicket(cite, fine, points); }
                    catch { }

                    // Suspension adds a second, separate ticket on top of the at-fault citation.
                    if (OtbAutoInsurance.IsSuspended)
                    {
                        try { OtbAutoInsurance.AddTicket("Driving while suspended", 1200, 2); }
                        catch { }
                        try { UI.Notify("~r~Caught driving on a suspended license.~s~ Extra ticket."); }
                        catch { }
                    }

                    bool covered = false;
                    // remain starts at the full damages and is replaced by the deductible
                    // TryFileClaim reports.
                    int remain = sc.Damages;
                    try { covered = OtbAutoInsurance.TryFileClaim(sc.Damages, out remain); }
                    catch { }

                    if (covered)
                    {
                        int wallet = 0;
                        try { wallet = Game.Player.Money; } catch { }
                        // The deductible comes out of the wallet up to what it holds. The notice
                        // reports the covered part as damages minus deductible.
                        int paid = Math.Min(wallet, remain);
                        try { Game.Player.Money = wallet - paid; } catch { }
                        try { UI.Notify("~g~Insurance covered $" + (sc.Damages - remain).ToString("N0") + "~s~ of the damages. Your deductible: $" + remain.ToString("N0") + "."); }
                        catch { }
                    }
                    else
                    {
                        // Without coverage the player gets a no-insurance ticket plus a ticket for
                        // the full damages with no points.
                        try { OtbAutoInsurance.AddTicket("No insurance", 1000, 2); }
                        catch { }
                        try { OtbAutoInsurance.AddTicket("Civil damages - " + sc.VehicleLabel, sc.Damages, 0); }
                        catch { }
                        try { UI.Notify("~r~UNINSURED at-fault accident.~s~ No-insurance ticket plus $" + sc.Damages.ToString("N0") + " civil damages, all in F9."); }
                        catch { }
                    }

                    try { OtbCrashTrail.Log("AccInv.verdict", "player_at_fault stmt=" + sc.PlayerStatement + " evidence=" + evidence + " lying=" + lying + " covered=" + covered); }
                    catch { }
                }
                else
                {
                    Ped npc = Entity.FromHandle(sc.NpcDriverHandle) as Ped;
                    // Whether the player blamed the driver only changes the officer's line; the
                    // payout is the same.
                    bool gotBlamed = (sc.PlayerStatement == 2);
                    try { UI.ShowSubtitle("~b~Officer:~s~ " + (gotBlamed ? "Your story holds up. They're getting the citation." : "Evidence is on your side. The other driver is at fault."), 4000); }
                    catch { }
                    if (IsValidPed(npc))
                    {
                        try { PremiumLiveDialog.PublicSpeakAsPed(npc, "You serious? THEY hit ME, officer!"); }
                        catch { }
                        try { OtbCore.NoteKeyEvent(npc, "Got ticketed for our crash after police took the player's side."); }
                        catch { }
                        try { OtbCore.BumpMood(npc, 12, 0, -5, 0, 0); }
                        catch { }
                    }

                    // The payout is a third of the damages, kept between 150 and 2500. Damages of
                    // 300 give 150, and 9000 give 2500.
                    int payout = Math.Max(150, Math.Min(2500, sc.Damages / 3));
                    int wallet2 = 0;
                    try { wallet2 = Game.Player.Money; } catch { }
                    try { Game.Player.Money = wallet2 + payout; } catch { }
                    try { UI.Notify("~g~Other driver ticketed.~s~ Their insurance pays you $" + payout.ToString("N0") + " for the damage."); }
                    catch { }
                    try { OtbCrashTrail.Log("AccInv.verdict", "npc_at_fault stmt=" + sc.PlayerStatement + " evidence=" + evidence + " payout=" + payout); }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AccInv.verdict.ex", ex.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Records silence when no statement was given. Finish runs even if the verdict throws.
        /// </summary>
        private static void VerdictByEvidenceOnly(string reason)
        {
            try
            {
                if (_scene != null && _scene.PlayerStatement == 0) _scene.PlayerStatement = 3;
                DeliverVerdict();
            }
            catch { }
            Finish(reason);
        }

        /// <summary>
        /// Archetypes other than gang, business and elderly get the default line.
        /// </summary>
        private static string NpcStatement()
        {
            Scene sc = _scene;
            string v = sc?.VehicleLabel ?? "car";
            switch (sc?.NpcArchetype ?? "civilian")
            {
                case "gang": return "Officer, this fool slammed into my " + v + ". Straight up reckless.";
                case "business": return "They struck my " + v + ". I have a dashcam subscription I am MORE than happy to pull.";
                case "elderly": return "They came out of nowhere and hit my " + v + ", officer. Scared me half to death.";
                default: return "They hit my " + v + ", officer. I was just driving normal.";
            }
        }

        /// <summary>
        /// Edge-triggered: a number is returned only on the tick a 1, 2 or 3 key goes from up to
        /// down, from either the top row or the numpad. Holding a key returns 0 afterwards. If
        /// several are pressed together, the lowest wins.
        /// </summary>
        private static int ReadStatementKey()
        {
            try
            {
                bool n1 = Game.IsKeyPressed(Keys.D1) || Game.IsKeyPressed(Keys.NumPad1);
                bool n2 = Game.IsKeyPressed(Keys.D2) || Game.IsKeyPressed(Keys.NumPad2);
                bool n3 = Game.IsKeyPressed(Keys.D3) || Game.IsKeyPressed(Keys.NumPad3);
                bool held = n1 || n2 || n3;
                // Assumes _scene is set; a null scene throws into the catch and yields 0.
                bool was = _scene.KeyHeldLastFrame;
                _scene.KeyHeldLastFrame = held;
                if (held && !was)
                {
                    if (n1) return 1;
                    if (n2) return 2;
                    if (n3) return 3;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Resets PhaseStartedAtMs together with the phase so each phase's timeout counts from its
        /// own start.
        /// </summary>
        private static void SetPhase(Phase p)
        {
            if (_scene == null) return;
            _scene.Phase = p;
            _scene.PhaseStartedAtMs = Environment.TickCount;
        }

        /// <summary>
        /// Orders the officer to drive the cruiser to the crash point at speed 10.5. It does
        /// nothing if either entity is missing or dead.
        /// </summary>
        private static void IssueSlowCruiserArrival(Ped cop, Vehicle cruiser, Vector3 scenePos)
        {
            try
            {
                if (!IsValidPed(cop)) return;
                if (!IsValidVehicle(cruiser)) return;
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                    cop,
                    cruiser,
                    scenePos.X,
                    scenePos.Y,
                    scenePos.Z,
                    (10.5f),
                    (0),
                    cruiser.Model.Hash,
                    (786603),
                    (8.0f),
                    (0.0f));
            }
            catch
            {
                // Driving task is optional; it is re-issued periodically while dispatched.
            }
        }

        /// <summary>
        /// Frees the driver and marks the spawned entities no longer needed. The finally block
        /// clears _scene even if a step throws. CleanupEntities reads _scene, so it must run before
        /// that reset.
        /// </summary>
        private static void Finish(string reason)
        {
            try
            {
                try
                {
                    Scene sc = _scene;
                    if (sc != null)
                    {
                        Ped npc = Entity.FromHandle(sc.NpcDriverHandle) as Ped;
                        if (IsValidPed(npc))
                        {
                            // Lifts the wait commitment from Begin and sends the driver wandering
                            // before releasing it to the game.
                            try { OtbActionCommitment.Release(npc); }
                            catch { }
                            try { npc.BlockPermanentEvents = false; }
                            catch { }
                            try { npc.Task.WanderAround(); }
                            catch { }
                            try { npc.MarkAsNoLongerNeeded(); }
                            catch { }
                        }
                    }

                    CleanupEntities();

                    try { OtbCrashTrail.Log("AccInv.finish", reason); }
                    catch { }
                }
                catch { }
            }
            finally
            {
                _scene = null;
            }
        }

        /// <summary>
        /// Marks the officer and cruiser no longer needed rather than deleting them, so the game
        /// can despawn them later. It does nothing once _scene is null.
        /// </summary>
        private static void CleanupEntities()
        {
            try
            {
                Scene sc = _scene;
                if (sc == null) return;

                Ped cop = Entity.FromHandle(sc.CopHandle) as Ped;
                if (cop != null && cop.Exists())
                {
                    try { cop.BlockPermanentEvents = false; }
                    catch { }
                    try { cop.MarkAsNoLongerNeeded(); }
                    catch { }
                }

                Vehicle cruiser = Entity.FromHandle(sc.CruiserHandle) as Vehicle;
                if (cruiser != null && cruiser.Exists())
                {
                    try { cruiser.MarkAsNoLongerNeeded(); }
                    catch { }
                }
            }
            catch { }
        }

        private static bool NearEachOther(Ped a, Ped b, float meters)
        {
            try
            {
                if (!IsValidPed(a) || !IsValidPed(b)) return false;
                // The distance is inclusive: exactly the given meters counts as near.
                return SafePos(a).DistanceTo(SafePos(b)) <= meters;
            }
            catch { return false; }
        }

        /// <summary>
        /// Polls up to 40 times with 25 ms waits, about one second. Script.Wait pauses the calling
        /// script during that time.
        /// </summary>
        private static bool RequestModel(int hash)
        {
            try
            {
                Function.Call(Hash.REQUEST_MODEL, hash);
                for (int i = 0; i < 40; i++)
                {
                    if (Function.Call<bool>(Hash.HAS_MODEL_LOADED, hash)) return true;
                    Script.Wait(25);
                }
            }
            catch { }
            return false;
        }

        private static bool IsValidPed(Ped p)
        {
            // A dead ped counts as invalid, as does any exception while checking.
            try { return p != null && p.Exists() && !p.IsDead; }
            catch { return false; }
        }

        private static bool IsValidVehicle(Vehicle v)
        {
            try { return v != null && v.Exists() && !v.IsDead; }
            catch { return false; }
        }

        private static Vector3 SafePos(Entity e)
        {
            try { return e != null ? e.Position : Vector3.Zero; }
            catch { return Vector3.Zero; }
        }

        private static Vector3 SafeForward(Entity e)
        {
            // Falls back to the +Y unit vector when the entity is null or unreadable.
            try { return e != null ? e.ForwardVector : new Vector3(0f, 1f, 0f); }
            catch { return new Vector3(0f, 1f, 0f); }
        }

        private static float SafeSpeed(Entity e)
        {
            try { return e != null ? Function.Call<float>(Hash.GET_ENTITY_SPEED, e) : 0f; }
            catch { return 0f; }
        }

        /// <summary>
        /// Folds characters into h = h * 31 + c, starting from 23. It then takes the absolute
        /// value, reduces it modulo 10000 and scales it into 0 up to 0.9999. An empty string gives
        /// 23, so 0.0023.
        /// </summary>
        private static float StableUnit(string s)
        {
            try
            {
                int h = 23;
                if (s == null) s = "";
                for (int i = 0; i < s.Length; i++) h = h * 31 + (int)s[i];
                if (h < 0) h = -h;
                return ((h % 10000) / 10000f);
            }
            catch { return 0.5f; }
        }
    }
}
