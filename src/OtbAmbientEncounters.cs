/*
 * Drives NPC-initiated encounters from a single per-tick entry point that advances three
 * independent state machines and then, at most once per poll interval and outside a global
 * cooldown, rolls for a zone-weighted cop, gang or civilian walk-up. Walk-ups and pedestrian
 * weapon contacts share one pending-approach slot that tasks an NPC toward the player and, on
 * arrival, stores an LLM context string and hands the opener to the live dialog. Traffic
 * violations and pretexts first start a siren-off "review" by an observing patrol unit, which a
 * randomized delay later becomes a lit-up stop that ends when the officer reaches the driver's
 * window and speaks. All state is static and keyed by entity handles that are re-resolved every
 * tick. Almost every step swallows its own exceptions, so a failing native call skips that step
 * instead of aborting the tick.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RaldaLia.Compat;
namespace RaldaLia
{
    // Ambient NPC-initiated street encounters. A random civilian may walk up to the
    // player to start a chat, a gang member may run the "where you from" hit-up, a
    // cop may stop and question the player, and patrol units may pace and pull over
    // the player's car after a witnessed violation or a pretext. When the NPC
    // arrives, the opener is handed to the live conversation pipeline through
    // PremiumLiveDialog.PublicSpeakAsPed.
    internal static class OtbAmbientEncounters
    {
        /// <summary>
        /// The poll in OnTick only ever picks Civilian, CopHarass or GangHitUp. WeaponContact is
        /// set by StartWeaponContact, and TrafficStop is used only as a context tag when the
        /// officer reaches the window.
        /// </summary>
        public enum EncounterKind { Civilian, CopHarass, TrafficStop, GangHitUp, WeaponContact }

        /// <summary>
        /// Checked at the top of OnTick and in TryForceGangHitUp. Clearing it stops every
        /// tick-driven step, so an NPC held in _pending or a traffic-stop cop keeps whatever flags
        /// and tasks it had when the flag was cleared.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Minimum gap between ambient rolls. GetActiveEncounterContextFor also reuses it as the 30
        /// s window in which a stored encounter context still applies.
        /// </summary>
        private const int POLL_INTERVAL_MS = 30000;
        /// <summary>
        /// Gap after any encounter start before the poll may roll again. The timestamp is written
        /// by StartPendingApproach, StartWeaponContact and both traffic-stop starts. Weapon-contact
        /// detection applies a separate 8 s gap to the same timestamp, and the flashy-car pretext
        /// applies a 60 s gap.
        /// </summary>
        private const int GLOBAL_COOLDOWN_MS = 240000;
        /// <summary>
        /// A pending approach is released as "timeout" once this much time has passed since
        /// StartedAtMs, whether or not the NPC is still walking.
        /// </summary>
        private const int APPROACH_TIMEOUT_MS = 25000;

        /// <summary>
        /// Each timestamp is seeded one full interval in the past so its gate is already open on
        /// the first tick after load. The "now - last" comparisons stay correct across
        /// Environment.TickCount wrap-around because int subtraction runs unchecked by default.
        /// </summary>
        private static int _lastEncounterAtMs = Environment.TickCount - GLOBAL_COOLDOWN_MS;
        /// <summary>
        /// Seeded in the past like _lastEncounterAtMs, so the very first OnTick passes the poll
        /// gate and can roll at once.
        /// </summary>
        private static int _lastPollMs = Environment.TickCount - POLL_INTERVAL_MS;

        /// <summary>
        /// Only BuildForcedGangHitUpOpener uses this shared generator. The poll, the violation
        /// rolls and the opener pools each create a new Random per call.
        /// </summary>
        private static readonly System.Random _lineRng = new System.Random();
        /// <summary>
        /// The single approach slot: non-null while an NPC is walking in or a cop is closing for
        /// weapon contact. StartPendingApproach overwrites it without releasing the old NPC. The
        /// 240 s global cooldown, far longer than the 25 s approach timeout, keeps a poll from
        /// starting while a previous approach is live. StartWeaponContact releases any occupant
        /// first.
        /// </summary>
        private static PendingApproach _pending = null;
        /// <summary>
        /// _lastViolationAtMs advances only inside BeginTrafficReview after a unit is actually
        /// claimed. A failed witness check or a lost roll therefore leaves the gate open, and
        /// detection tries again on the next tick.
        /// </summary>
        private const int TRAFFIC_VIOLATION_COOLDOWN_MS = 180000;
        private static int _lastViolationAtMs = Environment.TickCount - TRAFFIC_VIOLATION_COOLDOWN_MS;
        /// <summary>
        /// Set when a review is promoted or a stop is started. Cleared by EndTrafficStop, the
        /// gunfire break, the armed-on-foot handoff, or delivery of the window opener. While it is
        /// true, violation detection, weapon-contact detection and forced hit-ups all refuse to
        /// start.
        /// </summary>
        private static bool _trafficStopActive = false;
        /// <summary>
        /// The cruiser and officer handles are re-resolved with Entity.FromHandle every tick. The
        /// exit paths reset them to 0, except window delivery, which leaves them set.
        /// </summary>
        private static int _trafficCopVehHandle = 0;
        private static int _trafficCopPedHandle = 0;
        /// <summary>
        /// Base time for the 180 s hard timeout checked first in TickTrafficStop.
        /// </summary>
        private static int _trafficStopStartedAtMs = 0;
        /// <summary>
        /// Reason key such as "running_red", "speeding:89", "collision", "gun_permit", "flashy_car"
        /// or "warrant:...". It selects the opener, the notification phrase, the plate-only rule
        /// and the LLM context text. EndTrafficStop does not clear it, so it keeps the last value
        /// until the next stop writes it.
        /// </summary>
        private static string _trafficStopReason = "";
        /// <summary>
        /// One re-task throttle shared by review pacing (1.8 s), stop pursuit (0.8 s), park-behind
        /// (1 s) and the bailed-out foot chase (1.5 s). A value of 0 means "issue on this tick".
        /// </summary>
        private static int _lastFollowReissueAtMs = 0;
        /// <summary>
        /// First time the unit was out of range: over 100 m while the player drives, or over 18 m
        /// while parking behind a stopped player. It resets to 0 when the unit is back in range,
        /// and the two uses share it.
        /// </summary>
        private static int _firstLostAtMs = 0;
        private static int _lastTeleportAtMs = 0;
        /// <summary>
        /// Once this is true, RefreshCopWalkupTask re-issues the walk only when the window anchor
        /// moves, its cadence elapses or progress stalls. ResetCopWalkupProgress clears it at every
        /// stop start and end.
        /// </summary>
        private static bool _copWalkupTaskIssued = false; // the cop walks up to the player's window on foot
        /// <summary>
        /// First time the cruiser dropped below 1 m/s while more than 20 m from the player. Four
        /// seconds of that makes the officer bail out on foot.
        /// </summary>
        private static int _firstStuckAtMs = 0;
        /// <summary>
        /// Set when the officer leaves the cruiser mid-pursuit or is forced out after a park
        /// timeout. It suppresses further park-behind tasks and switches the pursuit branch to a
        /// foot chase toward the player.
        /// </summary>
        private static bool _copBailedOnFoot = false;
        /// <summary>
        /// Also read by TickWeaponContactApproach for its own re-task cadence, so a reset here lets
        /// the next weapon-contact task fire immediately.
        /// </summary>
        private static int _lastCopWalkupTaskAtMs = 0;
        /// <summary>
        /// Window position used by the last walk-up task. Vector3.Zero means none has been issued
        /// yet.
        /// </summary>
        private static Vector3 _lastCopWalkupTarget = Vector3.Zero;
        /// <summary>
        /// Player distance seen on the previous walk-up refresh. 9999 marks "no sample yet" so the
        /// first call never counts as stalled.
        /// </summary>
        private static float _lastCopWalkupDist = 9999f;
        /// <summary>
        /// Start of the current run of walk-up refreshes in which the distance did not shrink. A
        /// run longer than 2.8 s forces a re-task.
        /// </summary>
        private static int _copWalkupNotClosingSinceMs = 0;
        /// <summary>
        /// Review phase: a claimed patrol unit follows the player with the siren off until
        /// _trafficReviewDecisionAtMs, then the review is promoted to a stop. The player's vehicle
        /// handle is pinned so that switching cars cancels the review.
        /// </summary>
        private static bool _trafficReviewActive = false;
        private static int _trafficReviewCopVehHandle = 0;
        private static int _trafficReviewCopPedHandle = 0;
        private static int _trafficReviewPlayerVehHandle = 0;
        private static int _trafficReviewStartedAtMs = 0;
        /// <summary>
        /// Set to the start time plus 6500 plus 0 to 4499 ms, so promotion comes 6.5 to 11 s after
        /// the review begins.
        /// </summary>
        private static int _trafficReviewDecisionAtMs = 0;
        private static string _trafficReviewReason = "";
        /// <summary>
        /// Red-light memory: when, in which vehicle and where the traffic-light check last reported
        /// the car as stopped. Zero values mean nothing is remembered.
        /// </summary>
        private static int _lastRedLightStopAtMs = 0;
        private static int _lastRedLightVehHandle = 0;
        private static Vector3 _lastRedLightStopPos = Vector3.Zero;
        /// <summary>
        /// The constant is declared a few lines below, which is fine because const values are
        /// resolved at compile time, not in field-initialiser order.
        /// </summary>
        private static int _lastWeaponContactAtMs = Environment.TickCount - WEAPON_CONTACT_COOLDOWN_MS;
        /// <summary>
        /// Besides firing, a lost roll in ShouldFireFlashyStop also stamps this field, so each
        /// check either fires or waits the full 240 s.
        /// </summary>
        private static int _lastFlashyStopAtMs = Environment.TickCount - FLASHY_STOP_COOLDOWN_MS; // expensive-car-in-poor-area pretext
        /// <summary>
        /// Minimum spacing between pedestrian weapon contacts. The timestamp is stamped when a
        /// contact actually starts.
        /// </summary>
        private const int WEAPON_CONTACT_COOLDOWN_MS = 90000;
        /// <summary>
        /// Applies to both fired and missed flashy-car checks.
        /// </summary>
        private const int FLASHY_STOP_COOLDOWN_MS = 240000;

        // Opener pools per encounter kind. The NPC speaks the opener as the
        // first turn of the conversation.
        private static readonly string[] CIVILIAN_OPENERS = new string[]
        {
            "yo, what's good?",
            "ay you got a light?",
            "you live round here?",
            "I know you from somewhere?",
            "sup man, what you up to?",
            "ay, you tryna make some money real quick?",
            "you holding?",
            "you got the time?",
            "hey, can I ask you somethin?",
            "what's poppin?",
            "yo I been seeing you around here, what's your deal?",
            "hold up, lemme talk to you for a sec.",
        };

        /// <summary>
        /// Used only for poll-started hit-ups. Hit-ups forced from outside get their lines from
        /// BuildForcedGangHitUpOpener instead.
        /// </summary>
        private static readonly string[] GANG_HITUP_OPENERS = new string[]
        {
            "Ay, hold up. Where you from?",
            "Yo cuh, I don't know you. What set you claim?",
            "Where you from, blood?",
            "Ay, you ain't from round here. Who you ride with?",
            "Yo twin, who you with? I don't recognize that face.",
            "What you doin on the block? You from round here?",
            "Ay, lemme talk to you for a second. Where you from?",
            "Cuh, you better speak up. Who you claim?",
            "I been watching you. What's your business round here?",
            "Yo, you on the wrong block if you ain't claimin'.",
        };

        /// <summary>
        /// Used for CopHarass walk-ups. Real traffic-stop openers are built at the window by
        /// BuildTrafficStopOpener or the flashy-car pool in TickTrafficStop.
        /// </summary>
        private static readonly string[] COP_OPENERS = new string[]
        {
            "Hey, hold up. What you doin out here?",
            "Sir, I'm gonna need to see some ID.",
            "We had a complaint about somebody matching your description.",
            "Where you headed today?",
            "Mind if I ask you a few questions?",
            "You live around here?",
            "Step over here for a second.",
            "I'm gonna need you to keep your hands where I can see em.",
            "We're doing some routine checks in the area, what's your business here?",
            "Sir, you fit the description of somebody we're looking for.",
        };


        /// <summary>
        /// IsGangMemberPed checks a ped's model hash against this set before it falls back to the
        /// native ped type.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> GANG_MODEL_HASHES
            = new System.Collections.Generic.HashSet<int>
        {
            1498487340, -1041188101, -686732133, 1118013318, 1509666386,
            1606028407, 1032082801, 1983599238, -870126607, -672568381,
            -619494093, 896413230, 1468537746, -592004567, -1230338610,
            -1852518909, -435998264, -2067159885, -1446995098, 268536469,
            281061242, -781039234, -1322317031,
        };

        /// <summary>
        /// Per-approach bookkeeping for the one ped currently walking in. It stores a handle rather
        /// than a Ped, so every tick re-resolves the entity and notices despawns.
        /// </summary>
        private sealed class PendingApproach
        {
            /// <summary>
            /// Resolved with Entity.FromHandle each tick. A handle that no longer maps to a live
            /// Ped releases the approach as "pedGone".
            /// </summary>
            public int PedHandle;
            /// <summary>
            /// Timeout base checked against APPROACH_TIMEOUT_MS.
            /// </summary>
            public int StartedAtMs;
            public EncounterKind Kind;
            /// <summary>
            /// For WeaponContact the arrival step may replace this line, depending on whether the
            /// player is still armed at that moment.
            /// </summary>
            public string OpeningLine;
            /// <summary>
            /// Values are 2.35 m for polled hit-ups, 2.25 m for forced ones, 3.5 m for other
            /// walk-ups, and 8.5 m for weapon contact (cut to 3 m once the player is unarmed). A
            /// value of 0.1 or less falls back to 3.5 in the arrival check.
            /// </summary>
            public float ArrivalDistance;
            /// <summary>
            /// Read only by TickGangHitUpApproach: the time of the last go-to task, used for the
            /// 3.5 s hard refresh and the 1.2 s stall window.
            /// </summary>
            public int LastApproachTaskAtMs;
            /// <summary>
            /// Overwritten on every gang tick, so the stall test compares against the previous
            /// tick's distance, not the distance when the task was issued.
            /// </summary>
            public float LastApproachDistance;
        }

        // Per-tick: drive state machines + periodic poll.
        public static void OnTick()
        {
            // Returning here skips every state machine, so nothing is released or timed out while
            // the feature is disabled.
            if (!Enabled) return;
            try
            {
                // One timestamp for the whole tick keeps every sub-step's cooldown comparison
                // consistent within a frame.
                int now = Environment.TickCount;

                // Release any pending approach only for real danger signals. Do
                // not abort merely because combat/police heat turned on: cops
                // need to keep chasing a flagged target. Gunfire is the hard
                // breakaway because shots should halt the stop encounter.
                if (_pending != null && OtbReactionPropagator.HasRecentGunshotNearPlayer(55f, 2500))
                {
                    // The check looks for a shot within 55 m of the player in the last 2500 ms.
                    // ReleasePendingApproach then unlocks the NPC, so it can react to the shot
                    // like any ambient ped.
                    ReleasePendingApproach("gunfire");
                }

                // Drive active approach if any.
                if (_pending != null)
                {
                    // May deliver the opener and clear _pending on this same tick, and may also
                    // release the slot on timeout or despawn.
                    TickPendingApproach(now);
                }

                // The review runs before the stop tick. When a review is promoted this frame,
                // _trafficStopActive is already true and TickTrafficStop takes its first pass
                // immediately below.
                if (_trafficReviewActive)
                {
                    TickTrafficReview(now);
                }

                // Drive active traffic stop pursuit if any (cop walking to the player's window).
                if (_trafficStopActive)
                {
                    TickTrafficStop(now);
                }

                // Runs every tick, outside the poll gate. Its own 90 s and 8 s cooldowns and the
                // exclusivity checks keep it quiet most of the time.
                DetectPedestrianWeaponContact(now);

                // Detect violations every tick (cheap: state read + occasional
                // nearby-ped scan when a violation looks suspicious). Outside
                // the poll-gate so the cop tails the player promptly.
                DetectTrafficViolation(now);

                // Periodic ambient poll.
                if (now - _lastPollMs < POLL_INTERVAL_MS) return;
                // The poll time is stamped before the remaining gates, so a poll blocked by
                // cooldown, conversation, combat or cutscene still waits a full 30 s before the
                // next try.
                _lastPollMs = now;

                // Because this gate comes after the stamp, a blocked roll is not retried until the
                // next interval even if the cooldown ends a moment later.
                if (now - _lastEncounterAtMs < GLOBAL_COOLDOWN_MS) return;

                var p = LSL.player?.Character;
                if (p == null || !p.Exists() || p.IsDead) return;

                try
                {
                    // Each external gate has its own try/catch. A gate that throws counts as "not
                    // blocking", and the poll continues.
                    if (PremiumLiveDialog.IsConversationActive()) return;
                }
                catch
                {
                }
                try
                {
                    if (OtbCombatPressure.IsHotOrGrace()) return;
                }
                catch
                {
                }

                // Skip while a cutscene is playing.
                try
                {
                    if (Function.Call<bool>(Hash.IS_CUTSCENE_ACTIVE)) return;
                }
                catch
                {
                }

                // Stays empty if the lookup fails. An empty zone gives a cop base chance of 3 and
                // a gang chance of 0.
                string zone = "";
                try
                {
                    zone = WorldCompat.GetZoneNameLabel(p.Position) ?? "";
                }
                catch
                {
                }

                // Worked roll for a Davis-type zone with a turf controller, profile 1.0 and
                // notoriety 0: cop 18, gang 14, civilian 25. Rolls 0 to 17 start a cop walk-up, 18
                // to 31 a gang hit-up, 32 to 56 a civilian approach, and 57 to 99 nothing. With
                // cop capped at 70 and gang 14, civilians get only rolls 84 to 99.
                var rng = new Random();
                int copChance = ChanceForCopHarass(zone);
                int gangChance = ChanceForGangHitUp(zone); // 0 when not on turf
                int civChance = 25;
                int roll = rng.Next(100);

                // The encounter's initiator depends on what kind of stop it is:
                //   * CopHarass — cop walks up cold, asks why player is there
                //   * GangHitUp — local gang member walks up, runs the "where you from" ritual
                //   * Civilian — random pedestrian initiates a chat
                if (roll < copChance)
                {
                    // A roll that lands in a band but finds no eligible ped starts nothing. The
                    // poll time is already stamped, so the next roll is 30 s away.
                    TryStartEncounter(p, EncounterKind.CopHarass, zone, rng);
                }
                else if (roll < copChance + gangChance)
                {
                    TryStartEncounter(p, EncounterKind.GangHitUp, zone, rng);
                }
                else if (roll < copChance + gangChance + civChance)
                {
                    TryStartEncounter(p, EncounterKind.Civilian, zone, rng);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.tick.ex", ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs the poll path: pick the nearest eligible ped for the kind, choose an opener from
        /// that kind's pool, then hand both to StartPendingApproach. Nothing is logged unless the
        /// approach really started.
        /// </summary>
        private static void TryStartEncounter(Ped player, EncounterKind kind, string zone, Random rng)
        {
            try
            {
                // Null when no ped of the right kind stands 3 to 20 m from the player in the
                // cached nearby list.
                Ped npc = PickCandidate(player, kind);
                if (npc == null) return;

                string opener = PickOpener(kind, zone, rng);
                // Gang members must come closer than other walkers before they speak: 2.35 m
                // against 3.5 m.
                float arrivalDist = kind == EncounterKind.GangHitUp ? 2.35f : 3.5f;

                // A false result leaves the cooldown untouched, because only a successful
                // StartPendingApproach stamps _lastEncounterAtMs.
                if (!StartPendingApproach(npc, player, kind, opener, arrivalDist)) return;

                try
                {
                    OtbCrashTrail.Log("AmbientEnc.start", "kind=" + kind.ToString()
                        + " ped=" + npc.Handle + " zone=" + zone);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.start.ex", ex.Message);
                }
                catch
                {
                }
            }
        }

        // External hook: other systems can force a turf hit-up with a given gang
        // member. Returns true when an approach actually started.
        public static bool TryForceGangHitUp(Ped gangPed, Ped player, string faction, int tier, int grudge)
        {
            // Gates run in order: feature enabled, no other encounter or stop in progress, both
            // peds alive, the gang ped on foot and human, not police, no conversation, no combat
            // heat, and a distance band. A failure at any gate returns false without touching
            // state.
            try
            {
                if (!Enabled) return false;
                // A single approach slot plus exclusive traffic phases means a forced hit-up never
                // pre-empts an ongoing walk-up, review or stop.
                if (_pending != null || _trafficStopActive || _trafficReviewActive) return false;
                if (gangPed == null || player == null) return false;
                if (!gangPed.Exists() || !player.Exists()) return false;
                if (gangPed.IsDead || player.IsDead) return false;
                try
                {
                    // Unlike the other optional gates, a failure to read these properties rejects
                    // the ped instead of letting it through.
                    if (gangPed.IsPlayer || !gangPed.IsHuman || gangPed.IsInVehicle()) return false;
                }
                catch
                {
                    return false;
                }
                try
                {
                    // An exception from the police check counts as "not police" and does not block
                    // the hit-up.
                    if (LsFunctions.IsPolice(gangPed)) return false;
                }
                catch
                {
                }
                try
                {
                    if (PremiumLiveDialog.IsConversationActive()) return false;
                }
                catch
                {
                }
                try
                {
                    if (OtbCombatPressure.IsHotOrGrace()) return false;
                }
                catch
                {
                }

                float dist = gangPed.Position.DistanceTo(player.Position);
                // Below 2 m there is no walk to make, and beyond 58 m the approach could not
                // finish within the 25 s timeout at walking pace.
                if (dist < 2f || dist > 58f) return false;

                // The tier and grudge values pick the pool; see BuildForcedGangHitUpOpener.
                string opener = BuildForcedGangHitUpOpener(faction, tier, grudge);
                // 2.25 m is slightly tighter than the 2.35 m used for polled hit-ups.
                bool ok = StartPendingApproach(gangPed, player, EncounterKind.GangHitUp, opener, 2.25f);
                if (ok)
                {
                    try
                    {
                        OtbCrashTrail.Log("AmbientEnc.forceGangHitUp",
                            "ped=" + gangPed.Handle + " faction=" + faction
                            + " tier=" + tier + " dist=" + dist.ToString("0.0"));
                    }
                    catch
                    {
                    }
                }
                return ok;
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.forceGangHitUp.ex", ex.Message);
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Locks the NPC, tasks it toward the player and fills the approach slot. It also stamps
        /// the global encounter time, so forced hit-ups delay the next ambient roll as well. Any
        /// exception returns false and leaves _pending as it was.
        /// </summary>
        private static bool StartPendingApproach(
            Ped npc, Ped player, EncounterKind kind, string opener, float arrivalDistance)
        {
            try
            {
                if (npc == null || player == null) return false;
                if (!npc.Exists() || !player.Exists()) return false;
                if (npc.IsDead || player.IsDead) return false;

                int now = Environment.TickCount;
                int handle = npc.Handle;
                // The starting distance seeds LastApproachDistance so that the gang stall check
                // has a baseline on its first tick.
                float startDist = npc.Position.DistanceTo(player.Position);

                // Step 1: the NPC initiates an approach. Task them toward the player and
                // watch for proximity. When they get within arrival distance we fire the
                // conversation. Per-ped state lives in _pending; the per-tick check walks
                // the world handle each call so a despawned ped doesn't read stale state.
                PrepareApproachPed(npc, kind);
                // Prepare runs first because it clears all tasks. Issuing the go-to before it
                // would have the new task wiped straight away.
                IssueApproachTask(npc, player, kind);

                _pending = new PendingApproach
                {
                    PedHandle = handle,
                    StartedAtMs = now,
                    Kind = kind,
                    OpeningLine = opener,
                    ArrivalDistance = arrivalDistance,
                    LastApproachTaskAtMs = now,
                    LastApproachDistance = startDist,
                };
                // Stamped only after the slot is filled, so a failed start does not burn the 240 s
                // cooldown.
                _lastEncounterAtMs = now;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Lock the approaching ped down before issuing the walk-up task so its own
        // ambient reactions (fleeing, idling) don't override the approach. Gang
        // members are also kept unarmed and stop switching weapons on the way in.
        private static void PrepareApproachPed(Ped npc, EncounterKind kind)
        {
            // Task.ClearAll comes first so the go-to issued next replaces, rather than queues
            // behind, whatever the ped was doing.
            try
            {
                npc.Task.ClearAll();
            }
            catch
            {
            }
            try
            {
                npc.BlockPermanentEvents = true;
            }
            catch
            {
            }
            try
            {
                // Persistence stops the game from despawning the ped mid-approach.
                // ReleasePendingApproach reverts it, but a successful arrival leaves it set,
                // because the conversation takes over the ped.
                npc.IsPersistent = true;
            }
            catch
            {
            }
            try
            {
                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, npc, 0, false);
            }
            catch
            {
            }
            try
            {
                // Keep-task asks the ped to hold the go-to task rather than drop it on its own.
                Function.Call(Hash.SET_PED_KEEP_TASK, npc, true);
            }
            catch
            {
            }
            // Only gang peds get the combat and weapon changes, so they arrive empty-handed for a
            // verbal hit-up. ReleasePendingApproach re-enables weapon switching.
            if (kind == EncounterKind.GangHitUp)
            {
                try
                {
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, npc, 46, false);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, npc, false);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, npc, 2725352035u, true); // unarmed
                }
                catch
                {
                }
            }
        }

        private static void IssueApproachTask(Ped npc, Ped player, EncounterKind kind)
        {
            try
            {
                // Gang peds move slightly faster and stop further out: 1.85 and 1.35 m against 1.8
                // and 1.0 m. Each stop distance sits inside its arrival distance, so the distance
                // check in TickPendingApproach fires while the ped is still closing.
                float speed = kind == EncounterKind.GangHitUp ? 1.85f : 1.8f;
                float stopDist = kind == EncounterKind.GangHitUp ? 1.35f : 1.0f;
                // The argument after the player is the task timeout, and -1 keeps the task running
                // until it is replaced.
                Function.Call(Hash.TASK_GO_TO_ENTITY, npc, player, -1, speed, stopDist, 0, 0);
            }
            catch
            {
                // Fallback to a plain go-to toward the player with an offset.
                // The proximity check still applies via the world handle.
                try
                {
                    // Fallback with a 2 m offset from the player and a 9 s timeout.
                    // TickGangHitUpApproach re-issues the task if the ped stalls.
                    npc.Task.GoTo(player, new Vector3(0f, 2.0f, 0f), 9000);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Per-tick check for the approach slot: timeout, player presence, NPC liveness, per-kind
        /// maintenance, then the arrival check. On arrival it faces or aims, publishes the context,
        /// speaks the opener, starts hands-free dialog and clears the slot.
        /// </summary>
        private static void TickPendingApproach(int nowMs)
        {
            try
            {
                if (_pending == null) return;
                // The timeout is checked first, so a ped that despawns after 25 s is logged as
                // "timeout", not "pedGone".
                if (nowMs - _pending.StartedAtMs > APPROACH_TIMEOUT_MS)
                {
                    ReleasePendingApproach("timeout");
                    return;
                }

                Ped player = LSL.player?.Character;
                if (player == null)
                {
                    ReleasePendingApproach("noPlayer");
                    return;
                }

                // The handle is re-resolved here instead of keeping a Ped reference, so a
                // despawned or recycled entity is caught by the null or Exists check.
                var ent = Entity.FromHandle(_pending.PedHandle);
                Ped npc = ent as Ped;
                if (npc == null || !npc.Exists() || npc.IsDead)
                {
                    ReleasePendingApproach("pedGone");
                    return;
                }

                // Measured between the player and the NPC's current positions. Both the
                // kind-specific tick and the arrival test use this one value.
                float dist = player.Position.DistanceTo(npc.Position);

                // Runs before the arrival test. The weapon-contact tick can lower ArrivalDistance
                // to 3 m, which affects the test just below on the same tick.
                if (_pending.Kind == EncounterKind.WeaponContact)
                {
                    TickWeaponContactApproach(npc, player, dist, nowMs);
                }
                else if (_pending.Kind == EncounterKind.GangHitUp)
                {
                    TickGangHitUpApproach(npc, player, dist, nowMs);
                }

                // Within arrival distance — deliver the opener.
                float arrivalDist = _pending.ArrivalDistance > 0.1f ? _pending.ArrivalDistance : 3.5f;
                if (dist > arrivalDist) return;

                // Stop walking and face the player (or hold the player at gunpoint).
                if (_pending.Kind == EncounterKind.WeaponContact)
                {
                    try
                    {
                        EnsureCopReadyForWeaponContact(npc);
                    }
                    catch
                    {
                    }
                    // Re-evaluated at arrival. An armed player is held at gunpoint for up to 14 s,
                    // while an unarmed one gets a face-turn and a field-interview line.
                    if (PlayerHasVisibleWeapon(player))
                    {
                        try
                        {
                            Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, npc, player, 14000, false);
                        }
                        catch
                        {
                        }
                        // StartWeaponContact always sets a line, so this only fills a blank. A
                        // player who drew a weapon after the start keeps the line chosen back
                        // then.
                        if (string.IsNullOrWhiteSpace(_pending.OpeningLine))
                            _pending.OpeningLine = "Drop the weapon. Do it now.";
                    }
                    else
                    {
                        try
                        {
                            npc.Task.ClearAll();
                        }
                        catch
                        {
                        }
                        try
                        {
                            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, npc, player, 2000);
                        }
                        catch
                        {
                        }
                        // Always overwritten in the unarmed case, so a player who holstered after
                        // "Drop the weapon" gets the interview line instead.
                        _pending.OpeningLine = "Keep your hands visible. Why'd you have that weapon out?";
                    }
                }
                else
                {
                    try
                    {
                        npc.Task.ClearAll();
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, npc, player, 2000);
                    }
                    catch
                    {
                    }
                }

                // Publish context BEFORE delivering the line so the LLM's first turn knows
                // this is a hit-up / profiled stop / ambient approach. The line itself
                // important-but-not-critical; the context is what shapes the conversation.
                try
                {
                    // The zone is looked up again at arrival, because the player may have moved
                    // since the poll chose the encounter.
                    string zoneApp = WorldCompat.GetZoneNameLabel(player.Position) ?? "";
                    // Must run before PublicSpeakAsPed, so that GetActiveEncounterContextFor
                    // already matches this ped when the dialog pipeline builds its first turn.
                    NoteApproachContextForLlm(_pending.PedHandle, _pending.Kind, zoneApp);
                }
                catch
                {
                }

                try
                {
                    PremiumLiveDialog.PublicSpeakAsPed(npc, _pending.OpeningLine);
                }
                catch
                {
                }
                try
                {
                    // Hands-free start follows the spoken line, so the opener is the first turn of
                    // the new conversation.
                    PremiumLiveDialog.TryStartHandsfreeWithPed(npc);
                }
                catch
                {
                }
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.arrived",
                        "kind=" + _pending.Kind.ToString()
                        + " line=" + _pending.OpeningLine);
                }
                catch
                {
                }
                // The slot is cleared without ReleasePendingApproach, so the ped keeps its blocked
                // events, persistence and keep-task flags while it talks.
                _pending = null;
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.tick.pending.ex", ex.Message);
                }
                catch
                {
                }
                // After an exception the slot is dropped without restoring the NPC's flags.
                _pending = null;
            }
        }

        /// <summary>
        /// Gives the approaching NPC back to the game: it re-enables permanent events, drops
        /// persistence and keep-task, allows weapon switching and clears tasks. Every case empties
        /// the slot afterwards, even when the ped is gone or a step throws.
        /// </summary>
        private static void ReleasePendingApproach(string reason)
        {
            try
            {
                if (_pending != null)
                {
                    try
                    {
                        OtbCrashTrail.Log("AmbientEnc.release", "reason=" + reason);
                    }
                    catch
                    {
                    }
                    // The handle may already be stale. The null and Exists check means only a live
                    // ped is touched.
                    var ent = Entity.FromHandle(_pending.PedHandle);
                    Ped npc = ent as Ped;
                    if (npc != null && npc.Exists())
                    {
                        try
                        {
                            npc.BlockPermanentEvents = false;
                        }
                        catch
                        {
                        }
                        try
                        {
                            npc.IsPersistent = false;
                        }
                        catch
                        {
                        }
                        try
                        {
                            Function.Call(Hash.SET_PED_KEEP_TASK, npc, false);
                        }
                        catch
                        {
                        }
                        try
                        {
                            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, npc, true);
                        }
                        catch
                        {
                        }
                        try
                        {
                            npc.Task.ClearAll();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            // Outside the try block, so the slot is emptied even if logging or entity lookup
            // throws.
            _pending = null;
        }

        /// <summary>
        /// Keeps a gang walker on track. Some peds treat the go-to as a walk-by or finish it early,
        /// so the task is re-issued on a fixed cadence or when the distance stops shrinking.
        /// </summary>
        private static void TickGangHitUpApproach(Ped npc, Ped player, float dist, int nowMs)
        {
            try
            {
                if (_pending == null) return;
                // The fallback here is 2.25 m, unlike the 3.5 m fallback in the outer arrival
                // check. It only matters if ArrivalDistance was not set.
                float arrivalDist = _pending.ArrivalDistance > 0.1f ? _pending.ArrivalDistance : 2.25f;
                // Already in earshot? The outer tick will deliver the opener.
                if (dist <= arrivalDist + 0.45f) return;

                // Hard refresh every 3.5 s, regardless of progress.
                bool refresh = nowMs - _pending.LastApproachTaskAtMs > 3500;
                // Soft refresh after 1.2 s. Example: previous tick 10.0 m, this tick 9.9 m; 9.9 is
                // at least 10.0 minus 0.15, so the ped counts as not closing and is re-tasked. A
                // drop to 9.8 m would count as progress.
                if (!refresh && nowMs - _pending.LastApproachTaskAtMs > 1200 && _pending.LastApproachDistance > 0.1f)
                {
                    // They treated an earlier go-to task as walk-by / no-op.
                    refresh = dist >= _pending.LastApproachDistance - 0.15f;
                }

                if (refresh)
                {
                    // PrepareApproachPed is re-run because it clears tasks and re-applies the
                    // unarmed and no-flee settings before the new go-to.
                    PrepareApproachPed(npc, EncounterKind.GangHitUp);
                    IssueApproachTask(npc, player, EncounterKind.GangHitUp);
                    _pending.LastApproachTaskAtMs = nowMs;
                }
                // Written on every call, so the next soft check measures progress over one tick.
                _pending.LastApproachDistance = dist;
            }
            catch
            {
            }
        }

        // Cops only acknowledge a visibly weapon-holding player when an officer
        // actually has line of sight to the player. This keeps gun carry from
        // becoming an instant police aggro trigger.
        private static void DetectPedestrianWeaponContact(int nowMs)
        {
            // Gate sequence: no other encounter, 90 s since the last weapon contact, 8 s since any
            // encounter, player alive and on foot, a weapon visibly out, zero wanted stars, no
            // conversation, no combat heat. Only then does it look for an officer who can see the
            // player.
            try
            {
                // The exclusivity check keeps a weapon contact from hijacking a walk-up or a
                // traffic stop. TickTrafficStop hands armed on-foot players over to this path
                // itself.
                if (_pending != null || _trafficStopActive || _trafficReviewActive) return;
                if (nowMs - _lastWeaponContactAtMs < WEAPON_CONTACT_COOLDOWN_MS) return;
                if (nowMs - _lastEncounterAtMs < 8000) return;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return;
                try
                {
                    // Players in vehicles are left to the traffic path. A failure to read the
                    // vehicle state is treated as "skip".
                    if (player.IsInVehicle()) return;
                }
                catch
                {
                    return;
                }
                if (!PlayerHasVisibleWeapon(player)) return;

                int wanted = 0;
                try
                {
                    wanted = Game.Player.WantedLevel;
                }
                catch
                {
                }
                // Any wanted level means the normal police response already owns the player, so no
                // scripted contact is layered on top.
                if (wanted > 0) return;

                try
                {
                    if (PremiumLiveDialog.IsConversationActive()) return;
                }
                catch
                {
                }
                try
                {
                    if (OtbCombatPressure.IsHotOrGrace()) return;
                }
                catch
                {
                }

                Ped cop;
                Vehicle copVeh;
                string witnessBasis;
                // Searches 35 m for the closest officer who can see the player. StartWeaponContact
                // then re-checks at up to 42 m.
                if (!TryFindWitnessCopForWeaponContact(player, 35f, out cop, out copVeh, out witnessBasis)) return;
                // The reason ends up in the crash-trail log, for example
                // "brandished_weapon:cop_los_1234".
                StartWeaponContact(player, cop, copVeh, "brandished_weapon:" + witnessBasis);
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.weaponContact.detect.ex", ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Picks the best-placed sworn officer 4 to 35 m from the player who has line of sight
        /// under CanPedObservePed. Seated officers get a 6 m penalty. Example: an on-foot cop at 20
        /// m scores 20, a cop sitting in a car at 15 m scores 21, so the on-foot cop is chosen.
        /// </summary>
        private static bool TryFindWitnessCopForWeaponContact(Ped player, float range,
            out Ped cop, out Vehicle copVeh, out string basis)
        {
            cop = null;
            copVeh = null;
            basis = "";
            try
            {
                Vector3 pos = player.Position;
                Ped[] all = null;
                try
                {
                    // A failed query yields null and the method returns false instead of scanning
                    // nothing.
                    all = World.GetNearbyPeds(pos, range);
                }
                catch
                {
                }
                if (all == null) return false;

                float best = float.MaxValue;
                foreach (Ped p in all)
                {
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    if (p == player || p.IsPlayer) continue;
                    if (!IsTrafficStopOfficer(p)) continue;
                    float d = p.Position.DistanceTo(pos);
                    // Officers closer than 4 m are skipped, so a cop practically touching the
                    // player does not open a distance-based contact.
                    if (d > range || d < 4f) continue;
                    if (!CanPedObservePed(p, player, d)) continue;
                    Vehicle veh = null;
                    try
                    {
                        if (p.IsInVehicle()) veh = p.CurrentVehicle;
                    }
                    catch
                    {
                    }
                    float score = d + (veh != null ? 6f : 0f);
                    if (score < best)
                    {
                        best = score;
                        cop = p;
                        copVeh = veh;
                        // The basis string records which officer made the sighting, for logging
                        // only.
                        basis = "cop_los_" + p.Handle;
                    }
                }
                return cop != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A sighting needs clear line of sight. Within 12 m any facing counts. Beyond that the
        /// observer must roughly face the target: the XY dot product of its forward vector with the
        /// normalised direction must exceed 0.25, about 75 degrees either side of straight ahead on
        /// level ground.
        /// </summary>
        private static bool CanPedObservePed(Ped observer, Ped target, float dist)
        {
            try
            {
                if (observer == null || target == null) return false;
                if (!observer.Exists() || !target.Exists()) return false;
                bool hasLos = false;
                try
                {
                    // A failed LOS call leaves hasLos false, which rejects the sighting.
                    hasLos = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
                        observer, target, 17);
                }
                catch
                {
                }
                if (!hasLos) return false;
                if (dist < 12f) return true;

                Vector3 delta = target.Position - observer.Position;
                // Coincident positions cannot be normalised, so they are treated as seen.
                if (delta.LengthSquared() <= 0.0001f) return true;
                delta.Normalize();
                Vector3 heading = observer.ForwardVector;
                // The direction is normalised in 3D but only XY enters the dot product. A large
                // height difference shrinks the dot, so a target far above or below can fail even
                // when directly ahead.
                float dot = heading.X * delta.X + heading.Y * delta.Y;
                return dot > 0.25f;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsCopPed(Ped p)
        {
            try
            {
                if (p == null || !p.Exists()) return false;
                try
                {
                    if (OtbCopRegister.ClassifyPed(p) != OtbCopRegister.CopKind.None)
                        return true;
                }
                catch
                {
                }
                try
                {
                    int pt = Function.Call<int>(Hash.GET_PED_TYPE, p);
                    return pt == 6; // PED_TYPE_COP
                }
                catch
                {
                }
            }
            catch
            {
            }
            return false;
        }

        // Only actual sworn police actors may run traffic-stop or weapon-contact
        // law enforcement. Military, security guards and prison guards do not.
        private static bool IsTrafficStopOfficer(Ped p)
        {
            // Whitelist of register kinds. Any other kind, a dead or missing ped, or an exception
            // from the register returns false. Every traffic and weapon-contact stage re-runs this
            // check, so a unit that stops classifying as sworn police ends its stop on the next
            // tick.
            try
            {
                if (p == null || !p.Exists() || p.IsDead) return false;
                var kind = OtbCopRegister.ClassifyPed(p);
                switch (kind)
                {
                    case OtbCopRegister.CopKind.LspdPatrol:
                    case OtbCopRegister.CopKind.Sheriff:
                    case OtbCopRegister.CopKind.Swat:
                    case OtbCopRegister.CopKind.Fib:
                    case OtbCopRegister.CopKind.ParkRanger:
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The result depends only on Weapons.Current: any value other than Unarmed returns true,
        /// whether or not the native armed check agrees. A missing player or a throw returns false.
        /// </summary>
        private static bool PlayerHasVisibleWeapon(Ped player)
        {
            try
            {
                if (player == null || !player.Exists()) return false;
                Weapon current = player.Weapons?.Current;
                if (current == null || current.Hash == WeaponHash.Unarmed) return false;
                try
                {
                    if (Function.Call<bool>(Hash.IS_PED_ARMED, player, 7))
                        return true;
                }
                catch
                {
                }
                // Treat any non-unarmed Current weapon as visible enough for this gate.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a sighted officer into a weapon-contact approach. It re-checks officer status, a
        /// 42 m range and line of sight, takes over the approach slot, arms and locks the cop,
        /// parks its car, picks an initial move and stamps both cooldowns. A failed check returns
        /// without changing state.
        /// </summary>
        private static void StartWeaponContact(Ped player, Ped cop, Vehicle copVeh, string reason)
        {
            try
            {
                if (player == null || cop == null) return;
                if (!player.Exists() || !cop.Exists()) return;
                if (!IsTrafficStopOfficer(cop)) return;
                float dist = player.Position.DistanceTo(cop.Position);
                if (dist > 42f) return;
                if (!CanPedObservePed(cop, player, dist)) return;

                // Weapon contact outranks a civilian or gang walk-up. The walker is released
                // properly before the slot is reused.
                if (_pending != null) ReleasePendingApproach("weaponContactOverride");

                try
                {
                    EnsureCopReadyForWeaponContact(cop);
                }
                catch
                {
                }

                try
                {
                    cop.IsPersistent = true;
                    cop.BlockPermanentEvents = true;
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_AS_COP, cop, true);
                }
                catch
                {
                }
                // Siren off, handbrake on and mission-entity status keep the parked cruiser in
                // place and in the world while its officer is on foot.
                if (copVeh != null && copVeh.Exists())
                {
                    try
                    {
                        Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_VEHICLE_HANDBRAKE, copVeh, true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, copVeh, true, true);
                    }
                    catch
                    {
                    }
                }

                // The first move depends on where the cop is: in a vehicle, it gets out first; on
                // foot beyond 10 m, it runs toward the player at 8.5 m/s; closer, it aims at once
                // for 9 s.
                try
                {
                    if (cop.IsInVehicle())
                    {
                        int vehHandle = copVeh != null ? copVeh.Handle : 0;
                        // A handle of 0 is passed when no vehicle was supplied. The flag value 256
                        // matches the other leave-vehicle calls in this class.
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, cop, vehHandle, 256);
                    }
                    else if (dist > 10f)
                    {
                        Function.Call(Hash.TASK_GO_TO_ENTITY, cop, player, -1, 8.5f, 1.6f, 0, 0);
                    }
                    else
                    {
                        Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, cop, player, 9000, false);
                    }
                }
                catch
                {
                }

                // Built directly, not through StartPendingApproach, so PrepareApproachPed is never
                // applied to the cop and the gang stall fields stay at 0.
                _pending = new PendingApproach
                {
                    PedHandle = cop.Handle,
                    StartedAtMs = Environment.TickCount,
                    Kind = EncounterKind.WeaponContact,
                    OpeningLine = PlayerHasVisibleWeapon(player)
                        ? "Drop the weapon. Do it now."
                        : "Keep your hands visible. Why'd you have that weapon out?",
                    ArrivalDistance = 8.5f,
                };
                // Both stamps are taken only after the slot is filled, so a rejected sighting does
                // not start the 90 s weapon-contact or 240 s ambient cooldowns.
                _lastWeaponContactAtMs = Environment.TickCount;
                _lastEncounterAtMs = Environment.TickCount;
                try
                {
                    UI.Notify("~b~Officer saw your weapon.~s~ Keep it calm.");
                }
                catch
                {
                }
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.weaponContact.start", reason ?? "weapon");
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.weaponContact.start.ex", ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs each tick of a weapon-contact approach, before the arrival check. It gets the cop
        /// out of its vehicle, re-arms it, then either holds an armed player at gunpoint or closes
        /// in on an unarmed one. Re-tasks are throttled through _lastCopWalkupTaskAtMs.
        /// </summary>
        private static void TickWeaponContactApproach(Ped cop, Ped player, float dist, int nowMs)
        {
            try
            {
                if (cop == null || player == null) return;

                // While seated, the cop is only told to leave any vehicle and the rest of the
                // tactical handling waits for a later tick.
                if (cop.IsInVehicle())
                {
                    try
                    {
                        Function.Call(Hash.TASK_LEAVE_ANY_VEHICLE, cop, 0, 256);
                    }
                    catch
                    {
                    }
                    return;
                }

                // Re-applied every tick because the game may reset cop flags or the equipped
                // weapon between frames.
                EnsureCopReadyForWeaponContact(cop);

                if (PlayerHasVisibleWeapon(player))
                {
                    // Within 12 m a 2.5 s aim is re-issued every tick, so the cop keeps aiming
                    // while the player stays armed. Beyond 12 m a run-to task at 8.5 m/s is issued
                    // at most every 1.8 s.
                    if (dist <= 12f)
                    {
                        try
                        {
                            Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, cop, player, 2500, false);
                        }
                        catch
                        {
                        }
                    }
                    else if (_lastCopWalkupTaskAtMs == 0 || nowMs - _lastCopWalkupTaskAtMs > 1800)
                    {
                        _lastCopWalkupTaskAtMs = nowMs;
                        try
                        {
                            Function.Call(Hash.TASK_GO_TO_ENTITY, cop, player, -1, 8.5f, 1.7f, 0, 0);
                        }
                        catch
                        {
                        }
                    }
                }
                else if (dist > 3.0f && (_lastCopWalkupTaskAtMs == 0 || nowMs - _lastCopWalkupTaskAtMs > 2200))
                {
                    _lastCopWalkupTaskAtMs = nowMs;
                    try
                    {
                        Function.Call(Hash.TASK_GO_TO_ENTITY, cop, player, -1, 2.2f, 1.2f, 0, 0);
                    }
                    catch
                    {
                    }
                    // Shrinking the arrival distance makes the cop walk up to conversational range
                    // before speaking, instead of opening from the 8.5 m used at gunpoint.
                    if (_pending != null) _pending.ArrivalDistance = 3f;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called from StartWeaponContact, from every weapon-contact tick and again on arrival.
        /// Each call re-flags the ped as a cop, disables fleeing, sets keep-task and gives an
        /// equipped pistol with 90 rounds.
        /// </summary>
        private static void EnsureCopReadyForWeaponContact(Ped cop)
        {
            try
            {
                if (cop == null || !cop.Exists()) return;
                try
                {
                    Function.Call(Hash.SET_PED_AS_COP, cop, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, cop, 0, false);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_KEEP_TASK, cop, true);
                }
                catch
                {
                }
                try
                {
                    cop.Weapons.Give(WeaponHash.Pistol, 90, true, true);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses the nearest ped in the 3 to 20 m band whose role matches the kind. It skips the
        /// player, non-humans, anyone in combat, fleeing or in a vehicle. The list comes from a 25
        /// m cache, so it may lag slightly behind the live world.
        /// </summary>
        private static Ped PickCandidate(Ped player, EncounterKind kind)
        {
            try
            {
                Vector3 pos = player.Position;
                var nearby = OtbNearbyCache.GetCached(25f);
                if (nearby == null) return null;

                Ped best = null;
                float bestDist = float.MaxValue;

                foreach (Ped p in nearby)
                {
                    if (p == null) continue;
                    try
                    {
                        if (!p.Exists() || p.IsDead) continue;
                        if (p.IsPlayer) continue;
                        if (!p.IsHuman) continue;        // skip animals
                        if (p.IsInCombat || p.IsFleeing) continue;
                        if (p.IsInVehicle()) continue;   // skip drivers — they're not approaching anyone

                        bool isCop = false;
                        try
                        {
                            // Any non-None register kind counts as a cop here, which is broader
                            // than the sworn-officer whitelist used by traffic and weapon
                            // contacts.
                            isCop = OtbCopRegister.ClassifyPed(p) != OtbCopRegister.CopKind.None;
                        }
                        catch
                        {
                        }

                        bool isGang = false;
                        try
                        {
                            isGang = IsGangMemberPed(p);
                        }
                        catch
                        {
                        }

                        // Encounter kind dictates who's allowed to approach.
                        if (kind == EncounterKind.CopHarass && !isCop) continue;
                        if (kind == EncounterKind.GangHitUp && !isGang) continue;
                        // Civilian approaches exclude both cops and gang members, so each kind
                        // draws from its own pool of peds.
                        if (kind == EncounterKind.Civilian && (isCop || isGang)) continue;

                        float d = pos.DistanceTo(p.Position);
                        if (d > 20f) continue;
                        // Too close already — no real approach needed; they're just standing by.
                        if (d < 3f) continue;

                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = p;
                        }
                    }
                    catch
                    {
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        // Chance scales with zone, the player's profile and notoriety.
        // Zone baseline:
        //   Davis, Strawberry, Chamberlain Hills, Rancho, Forum Drive: 18% (highest)
        //   El Burro, Cypress Flats, La Mesa:                           10%
        //   Vespucci, Del Perro:                                         6%
        //   Vinewood, Rockford Hills, Richman, Mirror Park,
        //     Banham Canyon, Tongva Hills, Morningwood:                  2%  (rare)
        //   Paleto Bay, Sandy Shores, Grapeseed:                         8%
        //   default:                                                     4%
        private static int ChanceForCopHarass(string zone)
        {
            // Example: Davis gives a base of 18; profile 1.0 and notoriety score 25 (multiplier
            // 1.5) give 27. In a wealthy zone: base 2 × race factor 4.0 × work vehicle 1.7 ×
            // notoriety 1.0 = 13.6, rounded to 14.
            int baseChance = BaseChanceForZone(zone);
            float profileMult = ProfileMultiplier(zone);
            float notorietyMult = NotorietyMultiplier();
            int chance = (int)Math.Round(baseChance * profileMult * notorietyMult);
            // Cap the absolute chance so a profile multiplier doesn't make
            // every 30s tick a profiling event.
            if (chance > 70) chance = 70;
            // The floor of 1 also catches products of zero or below, which occur when a negative
            // notoriety score drives the multiplier to 0 or lower.
            if (chance < 1) chance = 1;
            return chance;
        }

        // Notoriety multiplier: 1.0 at score 0, 2.0 at +50.
        public static float NotorietyMultiplier()
        {
            // Linear and unclamped: score 100 gives 3.0, score -25 gives 0.5, and score -50 gives
            // 0. Callers clamp the result after multiplying. A throwing profile call falls back to
            // neutral 1.0.
            try
            {
                int score = OtbPlayerProfile.NotorietyScore();
                // 0 -> 1.0, +50 -> 2.0
                return 1.0f + ((float)score / 50.0f);
            }
            catch
            {
                return 1.0f;
            }
        }

        // Gang-hit-up chance — depends on turf control. Only fires in a zone that
        // has a turf controller. Davis / Chamberlain / Strawberry / Forum / Rancho
        // are the hottest, El Burro / Cypress Flats / La Mesa next, other turf 5%.
        private static int ChanceForGangHitUp(string zone)
        {
            // Example: a zone whose label contains "straw" and has a turf controller gives 14. The
            // same zone with no controller gives 0, so the gang band in OnTick is empty and those
            // rolls shift down to civilians.
            try
            {
                if (string.IsNullOrEmpty(zone)) return 0;
                string gang = "";
                try
                {
                    gang = PremiumNightlife.TurfController(zone) ?? "";
                }
                catch
                {
                }
                // Any non-empty controller name enables hit-ups. The controller's identity does
                // not change the chance.
                if (string.IsNullOrEmpty(gang)) return 0;
                string z = zone.ToLowerInvariant();
                if (z.Contains("davis") || z.Contains("straw") || z.Contains("chamh")
                    || z.Contains("rancho") || z.Contains("forum")) return 14;
                if (z.Contains("eburo") || z.Contains("cypre") || z.Contains("lmesa")) return 8;
                return 5;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The lowercase label is matched by substring, and the first matching group wins. An empty
        /// label gives 3, one less than the default of 4 for a known but unlisted zone.
        /// </summary>
        private static int BaseChanceForZone(string zone)
        {
            if (string.IsNullOrEmpty(zone)) return 3;
            string z = zone.ToLowerInvariant();

            if (z.Contains("davis") || z.Contains("straw") || z.Contains("rancho")
                || z.Contains("chamh") || z.Contains("forum")) return 18;

            if (z.Contains("eburo") || z.Contains("cypre") || z.Contains("lmesa")) return 10;

            if (z.Contains("vesp") || z.Contains("delpe")) return 6;

            if (z.Contains("vine") || z.Contains("rockf") || z.Contains("richm")
                || z.Contains("mirr") || z.Contains("bhamca") || z.Contains("tongva")
                || z.Contains("morn")) return 2;

            if (z.Contains("paleto") || z.Contains("sandy") || z.Contains("grapes")) return 8;

            return 4;
        }

        // Profile-based multiplier — operationalizes "driving while Black." Very light
        // classification implementation from car / appearance / location.
        public static float ProfileMultiplier(string zone)
        {
            // The result is the race factor for the zone class times the vehicle mismatch factor.
            // Example: hood zone, "white" label, super car gives 2.0 × 3.5 = 7.0. A neutral zone
            // or an "unknown" label leaves only the vehicle factor. Any throw returns 1.0.
            try
            {
                string race = DetectPlayerRace();
                string zoneClass = ClassifyZone(zone);
                // Vehicle-class <-> zone-class mismatch on top of race profiling.
                // Stacks with race profile.
                float vehMismatch = VehicleZoneMismatchMultiplier(zoneClass);
                float raceMult = 1.0f;

                // Zone class is checked before race. An "unknown" race, or a zone class not
                // listed, keeps raceMult at 1.0.
                if (zoneClass == "wealthy")
                {
                    if (race == "black") raceMult = 4.0f;
                    if (race == "latino") raceMult = 3.0f;
                    if (race == "asian") raceMult = 1.5f;
                }
                else if (zoneClass == "hood")
                {
                    if (race == "white") raceMult = 2.0f;
                    if (race == "asian") raceMult = 1.5f;
                }
                else if (zoneClass == "rural")
                {
                    if (race == "black") raceMult = 2.5f;
                    if (race == "latino") raceMult = 2.0f;
                    if (race == "asian") raceMult = 2.0f;
                }

                // NoteApproachContextForLlm treats a product above 1.5 as a profiled stop.
                return raceMult * vehMismatch;
            }
            catch
            {
                return 1.0f;
            }
        }

        // Very light race classification from the player's ped model hash. Coarse but
        // good enough for profiling-trigger logic.
        public static string DetectPlayerRace()
        {
            // Compares the player model's hash with six fixed values and returns "black", "white"
            // or "unknown". A missing player or an unreadable model yields "unknown".
            try
            {
                Ped p = LSL.player?.Character;
                if (p == null) return "unknown";
                int modelHash = 0;
                try
                {
                    modelHash = p.Model.Hash;
                }
                catch
                {
                }
                if (modelHash == -1692214353) return "black";
                if (modelHash == 271095269) return "black";
                if (modelHash == -1686040670) return "white";
                if (modelHash == 225514697) return "white";
                if (modelHash == -1693462005) return "white";
                if (modelHash == 235018430) return "white";
                return "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        // internal so other police systems can reuse the same zone classifier
        // instead of duplicating the keyword lists.
        internal static string ClassifyZone(string zone)
        {
            // Wealthy keywords are tested first, then hood, then rural. A label matching more than
            // one group takes the first. Empty labels and anything unmatched are "neutral".
            if (string.IsNullOrEmpty(zone)) return "neutral";
            string z = zone.ToLowerInvariant();
            // Wealthy: Rockford Hills, Richman, Mirror Park, Banham Canyon, Tongva Hills, Morningwood, Vinewood
            if (z.Contains("rockf") || z.Contains("richm") || z.Contains("mirr")
                || z.Contains("bhamca") || z.Contains("tongva") || z.Contains("morn")
                || z.Contains("vine"))
                return "wealthy";
            // Hood: Davis, Strawberry, Chamberlain Hills, Rancho, Forum Drive
            if (z.Contains("davis") || z.Contains("straw") || z.Contains("rancho")
                || z.Contains("chamh") || z.Contains("forum"))
                return "hood";
            // Rural: Paleto Bay, Sandy Shores, Grapeseed and the countryside
            if (z.Contains("paleto") || z.Contains("sandy") || z.Contains("grapes")
                || z.Contains("chil") || z.Contains("galli") || z.Contains("zancudo")
                || z.Contains("harmo") || z.Contains("greatc") || z.Contains("sanand")
                || z.Contains("desrt") || z.Contains("alamo"))
                return "rural";
            return "neutral";
        }

        // Vehicle-class <-> zone-class mismatch, stacked multiplicatively on the
        // race profile. Work vehicles (off-road, industrial, utility, vans) stand
        // out in wealthy zones; super and sports cars stand out in hood and rural
        // zones and belong in wealthy ones. Returns 1.0 when the player isn't in a
        // vehicle (on-foot profiling falls back to race-only).
        private static float VehicleZoneMismatchMultiplier(string zoneClass)
        {
            // Reads the native vehicle class only when the player is seated. Classes 5 and 6 count
            // as sports, 7 as super, and 9 to 12 as work. Any zone class without a listed rule,
            // including neutral, returns 1.0.
            try
            {
                Ped p = LSL.player?.Character;
                if (p == null) return 1.0f;
                if (!p.IsInVehicle()) return 1.0f;
                Vehicle v = p.CurrentVehicle;
                if (v == null) return 1.0f;
                int vc = Function.Call<int>(Hash.GET_VEHICLE_CLASS, v);
                bool vehSuper = vc == 7;
                bool vehSports = vc == 5 || vc == 6;
                bool vehWorkClass = vc == 9 || vc == 10 || vc == 11 || vc == 12;

                // Factors below 1 lower the chance, for example a super car in a wealthy zone
                // (0.6). Factors above 1 raise it, for example a super car in a hood zone (3.5).
                if (zoneClass == "wealthy" && vehWorkClass) return 1.7f;
                if (zoneClass == "wealthy" && vehSuper) return 0.6f; // belongs there
                if (zoneClass == "wealthy" && vehSports) return 0.8f;
                if (zoneClass == "hood" && vehSuper) return 3.5f;
                if (zoneClass == "hood" && vehSports) return 2.5f;
                if (zoneClass == "rural" && vehSuper) return 2.5f;
                if (zoneClass == "rural" && vehSports) return 1.8f;
                return 1.0f;
            }
            catch
            {
                return 1.0f;
            }
        }

        // Cop-initiated flashy-car stop — "how can you afford this" pretext.
        //
        // Gate (all must hold):
        //   - No active traffic stop, flashy-stop cooldown elapsed
        //   - 60+ sec since last engagement
        //   - Player is in a sports (5/6) or super (7) class vehicle
        //   - Player has 0 wanted stars
        //   - Player is in a hood or rural zone
        //   - Roll: 25% for super, 10% for sports, scaled by notoriety, capped at 60%
        private static bool ShouldFireFlashyStop(Ped player, int nowMs)
        {
            // Besides the gates listed above, the method stamps the cooldown itself only on a
            // missed roll. On success the caller stamps it after confirming that a cop can see the
            // car, so a fired pretext with no witness can try again next tick.
            try
            {
                if (_trafficStopActive) return false;
                if (nowMs - _lastFlashyStopAtMs < FLASHY_STOP_COOLDOWN_MS) return false;
                if (nowMs - _lastEncounterAtMs < 60000) return false;
                if (!player.IsInVehicle()) return false;
                int wantedCheck = 0;
                try
                {
                    wantedCheck = Game.Player.WantedLevel;
                }
                catch
                {
                }
                if (wantedCheck > 0) return false;

                Vehicle v = player.CurrentVehicle;
                if (v == null) return false;
                // A throw anywhere in this method returns false without stamping the cooldown.
                int vehClass = Function.Call<int>(Hash.GET_VEHICLE_CLASS, v);
                bool expensive = vehClass == 5 || vehClass == 6 || vehClass == 7;
                if (!expensive) return false;

                string zone = WorldCompat.GetZoneNameLabel(player.Position) ?? "";
                string zoneClass = ClassifyZone(zone);
                // Only fire in hood / rural zones.
                if (zoneClass != "hood" && zoneClass != "rural") return false;

                var rng = new Random();
                // The cast truncates. Example: super car with notoriety multiplier 1.4 gives 25 ×
                // 1.4 = 35; sports car at 1.0 gives 10. A negative notoriety score can push the
                // chance to 0 or below, and then the roll never succeeds.
                int tickChance = (vehClass == 7) ? 25 : 10; // super more flagged than sports
                // Notorious players get flagged more often.
                try
                {
                    float npm = NotorietyMultiplier();
                    tickChance = (int)(tickChance * npm);
                }
                catch
                {
                }
                if (tickChance > 60) tickChance = 60;
                // Next(100) yields 0 to 99, so a chance of 35 succeeds on 35 of the 100 values.
                if (rng.Next(100) < tickChance) return true;
                // A missed roll waits out the same cooldown as a fired stop.
                _lastFlashyStopAtMs = nowMs;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uniform pick from the pool for the kind. The zone argument is not consulted.
        /// </summary>
        private static string PickOpener(EncounterKind kind, string zone, Random rng)
        {
            string[] pool;
            switch (kind)
            {
                case EncounterKind.CopHarass:
                    pool = COP_OPENERS;
                    break;
                case EncounterKind.TrafficStop:
                    pool = COP_OPENERS; // shouldn't hit this path, but safe
                    break;
                case EncounterKind.GangHitUp:
                    pool = GANG_HITUP_OPENERS;
                    break;
                default:
                    pool = CIVILIAN_OPENERS;
                    break;
            }
            return pool[rng.Next(pool.Length)];
        }

        private static string BuildForcedGangHitUpOpener(string faction, int tier, int grudge)
        {
            // A blank faction is replaced with the literal phrase "this block" in every line that
            // names the faction.
            string shortName = string.IsNullOrWhiteSpace(faction) ? "this block" : faction.Trim();
            string[] challenging = new string[]
            {
                "Hold up. You know where you at? This " + shortName + " block.",
                "You moving real comfortable over here. What's your business on " + shortName + " turf?",
                "Stop right there. You been making noise with " + shortName + "? Talk.",
            };
            string[] cautious = new string[]
            {
                "Hold up. Where you from?",
                "I ain't seen you around here. What's your name?",
                "You good over here, or you lost?",
                "What you doing walking through " + shortName + " like that?",
            };
            // Example: tier 1 with grudge -50 still gets a challenging line, because grudge ≤ -45
            // alone is enough. Tier 0 with grudge -10 gets a cautious one.
            var pool = (tier >= 2 || grudge <= -45) ? challenging : cautious;
            return pool[_lineRng.Next(pool.Length)];
        }

        private static bool IsGangMemberPed(Ped p)
        {
            // A null ped returns false before any native call is made.
            if (p == null) return false;
            try
            {
                int modelHash = 0;
                try
                {
                    modelHash = p.Model.Hash;
                }
                catch
                {
                }
                // The fixed model set is checked first. A model read that throws leaves the hash
                // at 0, and the code falls through to the ped-type check.
                if (GANG_MODEL_HASHES.Contains(modelHash)) return true;

                // Native ped-type fallback.
                int pt = -1;
                try
                {
                    pt = Function.Call<int>(Hash.GET_PED_TYPE, p);
                }
                catch
                {
                }
                // Ped types 11 to 22 and 7 count as gang. A failed native read leaves -1, which
                // matches neither.
                if (pt >= 11 && pt <= 22) return true;
                if (pt == 7) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        // ============================================================
        // TRAFFIC VIOLATION -> LSPD PURSUIT
        // ============================================================

        // Detect a traffic violation the player committed AND a witness cop who
        // can see the vehicle. Triggers:
        //
        //   1) RUNNING A RED LIGHT — the vehicle was stopped at a traffic light,
        //      then within 2.2s it is moving faster than 5.5 m/s and more than 7m
        //      from where it stopped. 90% roll.
        //
        //   2) SPEEDING — vehicle speed over 38 m/s. 45% roll, 85% above 55 m/s.
        //
        //   3) COLLISION — the vehicle has been damaged by another vehicle. 75% roll.
        //
        // Without a violation, the gun-permit and flashy-car pretext stops may
        // fire instead. Cooldown: 180s between violation-triggered stops so a
        // careless driver doesn't get pulled over every block.
        private static void DetectTrafficViolation(int nowMs)
        {
            // Per-tick sequence: exclusivity and cooldown gates, player seated with no wanted
            // level and no combat heat, then red-light, speeding and collision checks. With no
            // violation it tries the gun-permit and flashy-car pretexts. A real violation needs a
            // witness within 120 m and a severity roll before BeginTrafficReview starts.
            try
            {
                if (_trafficStopActive) return;
                if (_trafficReviewActive) return;
                // The cooldown is stamped only when a review begins, so a missed roll can be
                // re-rolled on the next tick while the violation condition still holds.
                if (nowMs - _lastViolationAtMs < TRAFFIC_VIOLATION_COOLDOWN_MS) return;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return;
                if (!player.IsInVehicle()) return;
                Vehicle veh = null;
                try
                {
                    veh = player.CurrentVehicle;
                }
                catch
                {
                }
                if (veh == null) return;

                int wantedNow = 0;
                try
                {
                    wantedNow = Game.Player.WantedLevel;
                }
                catch
                {
                }
                // Don't add a violation stop on top of an existing wanted situation
                if (wantedNow > 0) return;

                // Hard-block while combat pressure is on.
                try
                {
                    if (OtbCombatPressure.IsHotOrGrace()) return;
                }
                catch
                {
                }

                // Speed in metres per second. A read failure leaves 0, which can never trip
                // speeding or the red-light pull-away.
                float spd = 0f;
                try
                {
                    spd = veh.Speed;
                }
                catch
                {
                }

                bool ranRed = false;

                // (1) RUNNING A RED LIGHT — remember where the vehicle stopped at a
                // light, then flag it when it pulls away fast shortly after.
                try
                {
                    int vehHandle = veh.Handle;
                    // Stored every tick while the car waits at the light, so the remembered time
                    // is the last frame it was still stopped.
                    bool red = Function.Call<bool>(Hash.IS_VEHICLE_STOPPED_AT_TRAFFIC_LIGHTS, veh);
                    if (red)
                    {
                        _lastRedLightStopAtMs = nowMs;
                        _lastRedLightVehHandle = vehHandle;
                        _lastRedLightStopPos = veh.Position;
                    }
                    else if (_lastRedLightVehHandle == vehHandle && spd < 0.5f)
                    {
                        // The light let the car go while it still stood: the green came before
                        // the pull-away, so the saved stop is dropped and a lawful start is not
                        // taken for a red run.
                        _lastRedLightStopAtMs = 0;
                        _lastRedLightVehHandle = 0;
                        _lastRedLightStopPos = Vector3.Zero;
                    }
                    else if (_lastRedLightVehHandle == vehHandle
                        && nowMs - _lastRedLightStopAtMs < 2200
                        && spd > 5.5f
                        && _lastRedLightStopPos != Vector3.Zero
                        && veh.Position.DistanceTo(_lastRedLightStopPos) > 7f)
                    {
                        // The memory is cleared as soon as a run is flagged, so one pull-away
                        // produces at most one red-light violation.
                        ranRed = true;
                        _lastRedLightStopAtMs = 0;
                        _lastRedLightVehHandle = 0;
                        _lastRedLightStopPos = Vector3.Zero;
                    }
                }
                catch
                {
                }

                bool violation = false;
                string reason = "";
                if (ranRed)
                {
                    violation = true;
                    reason = "running_red";
                }

                // (2) SPEEDING (over ~85 mph gate)
                if (!violation && spd > 38f)
                {
                    violation = true;
                    // Converts m/s to mph. Example: 40 m/s × 2.236936 ≈ 89.5, rounded to 89,
                    // giving reason "speeding:89". The 38 m/s threshold is about 85 mph.
                    int mph = Math.Max(1, (int)Math.Round(spd * 2.236936f));
                    reason = "speeding:" + mph;
                }

                // (3) COLLISION
                try
                {
                    // Evaluated even when a violation was already found, so a collision overwrites
                    // a "running_red" or "speeding" reason. The damage record is cleared before
                    // flagging.
                    if (Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_VEHICLE, veh))
                    {
                        Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, veh);
                        violation = true;
                        reason = "collision";
                    }
                }
                catch
                {
                }

                string basis;

                // Gun-permit pretext stop, decided by OtbBills.
                if (!violation && OtbBills.ShouldFireGunPermitPretextStop(player, nowMs))
                {
                    if (!AnyCopCanSeeVehicle(player, veh, 95f, out basis)) return;
                    BeginTrafficReview(player, veh, "gun_permit", nowMs);
                    return;
                }

                // Flashy-car plate-check pretext: sports / super vehicles in hood
                // or rural zones get flagged without any moving violation.
                if (!violation && ShouldFireFlashyStop(player, nowMs))
                {
                    if (!AnyCopCanSeeVehicle(player, veh, 95f, out basis)) return;
                    // The flashy cooldown is stamped only once a cop has actually seen the car.
                    _lastFlashyStopAtMs = nowMs;
                    BeginTrafficReview(player, veh, "flashy_car", nowMs);
                    return;
                }

                if (!violation) return;

                // A cop has to see the player's car before a road-witness
                // pursuit can roll.
                if (!AnyCopCanSeeVehicle(player, veh, 120f, out basis)) return;

                // Roll: base chance by violation severity.
                var rng = new Random();
                // The chances are 90 for a red light, 75 for a collision, 85 for speeding above 55
                // m/s (about 123 mph) and 45 for other speeding. Reasons are checked in that
                // order, so a collision at 60 m/s still uses 75.
                int tickChance = 45; // speeding
                if (reason == "running_red") tickChance = 90;
                else if (reason == "collision") tickChance = 75;
                else if (spd > 55f) tickChance = 85; // clearly reckless
                // A lost roll returns without stamping _lastViolationAtMs, so the same ongoing
                // violation can be re-rolled on the next tick.
                if (rng.Next(100) >= tickChance) return;

                BeginTrafficReview(player, veh, reason, nowMs);
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.violationDetect.ex", ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// First asks the ambient police system whether any of its units can see the car. Otherwise
        /// it scans sworn officers within range of the player, measures distance and line of sight
        /// to the vehicle, and accepts the first one that qualifies rather than the nearest. A miss
        /// returns false with an empty basis.
        /// </summary>
        private static bool AnyCopCanSeeVehicle(Ped player, Vehicle veh, float range, out string basis)
        {
            basis = "";
            try
            {
                if (player == null || veh == null) return false;
                try
                {
                    if (OtbAmbientPolicePresence.CanAnyUnitObserveVehicle(veh, range, out basis)) return true;
                }
                catch
                {
                }

                Vector3 pPos = player.Position;
                // Peds are gathered around the player but filtered by distance to the vehicle. The
                // two positions nearly coincide because the player is seated.
                Ped[] all = World.GetNearbyPeds(pPos, range);
                if (all == null) return false;
                foreach (Ped p in all)
                {
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    if (!IsTrafficStopOfficer(p)) continue;
                    float d = p.Position.DistanceTo(veh.Position);
                    if (d > range) continue;
                    bool hasLos = false;
                    try
                    {
                        hasLos = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
                            p, veh, 17);
                    }
                    catch
                    {
                    }
                    if (!hasLos) continue;
                    basis = "cop_los_" + p.Handle;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Claims an observing unit from the ambient police system. A unit that is not a sworn
        /// officer is rejected and logged. An accepted unit gets siren off, mild aggressiveness and
        /// a 16 m/s follow. Then the review state and its randomized decision time are filled in,
        /// and the violation cooldown is stamped.
        /// </summary>
        private static void BeginTrafficReview(Ped player, Vehicle playerVeh, string reason, int nowMs)
        {
            try
            {
                if (player == null || playerVeh == null) return;

                Ped cop;
                Vehicle copVeh;
                // Without a claimed unit, the method returns before stamping the violation
                // cooldown, so detection may try again on the next tick.
                if (!OtbAmbientPolicePresence.TryClaimObservationUnit(player, out cop, out copVeh, reason)) return;
                if (cop == null || copVeh == null) return;
                if (!cop.Exists() || !copVeh.Exists()) return;
                if (!IsTrafficStopOfficer(cop))
                {
                    try
                    {
                        OtbCrashTrail.Log("AmbientEnc.trafficReview.rejectNonOfficer",
                            "reason=" + reason + " cop=" + cop.Handle);
                    }
                    catch
                    {
                    }
                    return;
                }

                try
                {
                    Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, false);
                }
                catch
                {
                }
                try
                {
                    // 0.38 keeps the review a calm tail. Promotion raises it to 0.52 and turns the
                    // siren on.
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, cop, 0.38f);
                }
                catch
                {
                }
                IssueFollowTask(cop, copVeh, player, 16.0f);

                _trafficReviewActive = true;
                _trafficReviewCopVehHandle = copVeh.Handle;
                _trafficReviewCopPedHandle = cop.Handle;
                _trafficReviewPlayerVehHandle = playerVeh.Handle;
                _trafficReviewStartedAtMs = nowMs;
                // Example: Next(4500) returning 3000 schedules promotion 6500 + 3000 = 9500 ms
                // after the review started.
                _trafficReviewDecisionAtMs = nowMs + 6500 + new System.Random().Next(4500);
                _trafficReviewReason = reason ?? "";
                // _lastEncounterAtMs is not touched here, so a review alone does not delay ambient
                // walk-ups. Promotion to a stop stamps it.
                _lastViolationAtMs = nowMs;

                try
                {
                    UI.Notify("~b~LSPD is pacing you.~s~ Keep it clean while they run the plate.");
                }
                catch
                {
                }
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficReview.begin",
                        "reason=" + reason + " cop=" + _trafficReviewCopPedHandle);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficReview.begin.ex", ex.Message);
                }
                catch
                {
                }
                // An exception after some fields were set is undone through CancelTrafficReview,
                // so a half-built review never stays active.
                CancelTrafficReview("begin_ex");
            }
        }

        /// <summary>
        /// Each tick cancels the review if the player is gone, leaves the vehicle or switches cars,
        /// if the unit is gone or no longer a sworn officer, or if the cruiser is more than 280 m
        /// away. Otherwise it re-issues the calm follow every 1.8 s and promotes once the decision
        /// time arrives.
        /// </summary>
        private static void TickTrafficReview(int nowMs)
        {
            try
            {
                if (!_trafficReviewActive) return;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead)
                {
                    CancelTrafficReview("noPlayer");
                    return;
                }
                if (!player.IsInVehicle())
                {
                    CancelTrafficReview("playerExited");
                    return;
                }

                Vehicle playerVeh = null;
                try
                {
                    playerVeh = player.CurrentVehicle;
                }
                catch
                {
                }
                // The handle comparison pins the review to the exact car that was flagged. Getting
                // into another vehicle cancels it.
                if (playerVeh == null || !playerVeh.Exists() || playerVeh.Handle != _trafficReviewPlayerVehHandle)
                {
                    CancelTrafficReview("vehicleChanged");
                    return;
                }

                Vehicle copVeh = Entity.FromHandle(_trafficReviewCopVehHandle) as Vehicle;
                Ped copPed = Entity.FromHandle(_trafficReviewCopPedHandle) as Ped;
                if (copVeh == null || copPed == null || !copVeh.Exists() || !copPed.Exists())
                {
                    CancelTrafficReview("copGone");
                    return;
                }
                if (!IsTrafficStopOfficer(copPed))
                {
                    CancelTrafficReview("nonOfficerReviewUnit");
                    return;
                }

                float copDist = copVeh.Position.DistanceTo(playerVeh.Position);
                if (copDist > 280f)
                {
                    CancelTrafficReview("lost");
                    return;
                }

                // The siren is forced off on every refresh, so the unit stays quiet during the
                // review even if the game switches it on.
                if (_lastFollowReissueAtMs == 0 || nowMs - _lastFollowReissueAtMs > 1800)
                {
                    _lastFollowReissueAtMs = nowMs;
                    try
                    {
                        Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, false);
                    }
                    catch
                    {
                    }
                    IssueFollowTask(copPed, copVeh, player, 16.0f);
                }

                // Until the decision time, the review only paces the player and never stops them.
                if (nowMs < _trafficReviewDecisionAtMs) return;
                PromoteTrafficReviewToStop(player, playerVeh, copPed, copVeh);
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficReview.tick.ex", ex.Message);
                }
                catch
                {
                }
                CancelTrafficReview("tick_ex");
            }
        }

        /// <summary>
        /// Turns the pacing unit into an active stop: siren on, aggressiveness 0.52, an 18 m/s
        /// follow and a blue short-range blip. It then fills the stop state and resets every
        /// pursuit and walk-up timer. If the unit no longer counts as a sworn officer, it falls
        /// back to StartTrafficStop with the same reason.
        /// </summary>
        private static void PromoteTrafficReviewToStop(Ped player, Vehicle playerVeh, Ped copPed, Vehicle copVeh)
        {
            try
            {
                if (!_trafficReviewActive) return;
                string reason = _trafficReviewReason ?? "";
                // The review flag is cleared before anything else, so an early return or exception
                // never leaves both phases active.
                _trafficReviewActive = false;

                if (!IsTrafficStopOfficer(copPed))
                {
                    try
                    {
                        OtbCrashTrail.Log("AmbientEnc.trafficReview.promote.rejectNonOfficer",
                            "reason=" + reason);
                    }
                    catch
                    {
                    }
                    // StartTrafficStop first tries to claim another existing unit and spawns a
                    // cruiser behind the player only if that fails.
                    StartTrafficStop(player, playerVeh, reason);
                    return;
                }

                try
                {
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, copPed, 0.52f);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, true);
                }
                catch
                {
                }
                IssueFollowTask(copPed, copVeh, player, 18.0f);

                try
                {
                    Blip copBlip = copVeh.AddBlip();
                    copBlip.Sprite = BlipSprite.PoliceCar;
                    copBlip.Color = BlipColor.Blue;
                    copBlip.IsShortRange = true;
                    copBlip.Name = "LSPD";
                }
                catch
                {
                }

                _trafficStopActive = true;
                _trafficCopVehHandle = copVeh.Handle;
                _trafficCopPedHandle = copPed.Handle;
                _trafficStopStartedAtMs = Environment.TickCount;
                _trafficStopReason = reason;
                _lastEncounterAtMs = Environment.TickCount;
                // Zeroing the throttle makes the first TickTrafficStop pass issue its task at
                // once.
                _lastFollowReissueAtMs = 0;
                _firstLostAtMs = 0;
                _firstStuckAtMs = 0;
                _copBailedOnFoot = false;
                _copWalkupTaskIssued = false;
                ResetCopWalkupProgress();

                try
                {
                    UI.Notify("~b~LSPD lit you up.~s~ Pull over for " + ShortTrafficReason(reason) + ".");
                }
                catch
                {
                }
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficReview.stop",
                        "reason=" + reason + " cop=" + _trafficCopPedHandle);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficReview.promote.ex", ex.Message);
                }
                catch
                {
                }
                CancelTrafficReview("promote_ex");
            }
        }

        /// <summary>
        /// Logs the reason and zeroes every review field. The claimed unit's tasks and siren are
        /// left as they were.
        /// </summary>
        private static void CancelTrafficReview(string reason)
        {
            try
            {
                OtbCrashTrail.Log("AmbientEnc.trafficReview.cancel", reason ?? "cancel");
            }
            catch
            {
            }
            _trafficReviewActive = false;
            _trafficReviewCopVehHandle = 0;
            _trafficReviewCopPedHandle = 0;
            _trafficReviewPlayerVehHandle = 0;
            _trafficReviewStartedAtMs = 0;
            _trafficReviewDecisionAtMs = 0;
            _trafficReviewReason = "";
        }

        // Short UI subtitle phrase for the actual reason the stop fired.
        private static string ShortTrafficReason(string reason)
        {
            // Turns a reason key into the phrase used in "Pull over for ...". Example:
            // "speeding:89" gives "89 mph". Keys without a mapping, such as "running_red" or
            // "warrant:...", are returned unchanged, and null gives "the violation".
            try
            {
                if (String.IsNullOrEmpty(reason)) return "the violation";
                if (reason.StartsWith("speeding:", StringComparison.OrdinalIgnoreCase))
                    return reason.Substring("speeding:".Length) + " mph";
                if (reason == "flashy_car") return "a vehicle check";
                if (reason == "gun_permit") return "a permit check";
                if (reason == "collision") return "that collision";
            }
            catch
            {
            }
            return reason ?? "the violation";
        }

        // Pure-plate traffic stops (warrant/plate flags, not driving behavior)
        // only make sense while the driver is in the vehicle. If the player is
        // on foot the stop is dropped instead of walking up and asking for
        // "License and registration" over nothing.
        private static bool IsPlateOnlyTrafficStop(string reason)
        {
            // Matches case-insensitively: any reason starting with "warrant:" or containing
            // "plate", "lpr" or "tag" counts. None of the keys produced in this class except the
            // warrant form contain those substrings. A blank reason is false.
            try
            {
                if (String.IsNullOrWhiteSpace(reason)) return false;
                string r = reason.Trim();
                if (r.StartsWith("warrant:", StringComparison.OrdinalIgnoreCase) ||
                    r.IndexOf("plate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    r.IndexOf("lpr", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    r.IndexOf("tag", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Starts a stop immediately, with no review phase. It tries to claim an existing patrol
        /// unit first. Failing that, it spawns a cruiser with an officer on a road node about 105 m
        /// behind the player, sets it chasing with siren and blip, and fills the stop state. Any
        /// failure on the spawn path returns without setting _trafficStopActive.
        /// </summary>
        private static void StartTrafficStop(Ped player, Vehicle playerVeh, string reason)
        {
            try
            {
                if (TryStartTrafficStopFromExistingUnit(player, playerVeh, reason)) return;

                // 1. Compute a spawn seed ~105 m BEHIND the player along their heading vector.
                Vector3 taillight = playerVeh.Position;
                float heading = playerVeh.Heading;
                double rad = heading * Math.PI / 180.0;
                Vector3 startPoint = new Vector3(
                    taillight.X + (float)(105.0 * Math.Sin(rad)),
                    taillight.Y - (float)(105.0 * Math.Cos(rad)),
                    taillight.Z);

                // 2. Closest vehicular road node to spawn on (so the cruiser lands on a real drivable surface).
                Vector3 spawnPos = startPoint;
                float spawnHeading = heading;
                bool foundNode = false;
                try
                {
                    OutputArgument outPos = new OutputArgument();
                    OutputArgument outHeading = new OutputArgument();
                    // Asks for the closest vehicle node with heading near the seed. The node
                    // position and heading become the spawn pose.
                    bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        startPoint.X, startPoint.Y, startPoint.Z,
                        outPos, outHeading, 1, 3.0f, 0);
                    if (ok)
                    {
                        spawnPos = outPos.GetResult<Vector3>();
                        spawnHeading = outHeading.GetResult<float>();
                        // A node more than 60 m from the seed is rejected, and the stop aborts
                        // with a "noRoad" log instead of spawning far off the player's route.
                        if (spawnPos.DistanceTo(startPoint) <= 60.0f) foundNode = true;
                    }
                }
                catch
                {
                }

                if (!foundNode)
                {
                    try
                    {
                        OtbCrashTrail.Log("AmbientEnc.trafficStop.noRoad", "seed=" + startPoint.ToString());
                    }
                    catch
                    {
                    }
                    return;
                }

                // 2.5 Pin the spawn Z to actual ground so wheels don't dangle off a hillside
                //     and spawn-bounce.
                try
                {
                    OutputArgument outGround = new OutputArgument();
                    // The ground probe starts 2 m above the node. A result more than 25 m from the
                    // node height is ignored, so a probe that hits a bridge deck or tunnel roof
                    // does not move the spawn.
                    bool groundOk = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD,
                        spawnPos.X, spawnPos.Y, spawnPos.Z + 2.0f, outGround, false);
                    if (groundOk)
                    {
                        float gz = outGround.GetResult<float>();
                        if (Math.Abs(gz - spawnPos.Z) < 25.0f)
                            spawnPos = new Vector3(spawnPos.X, spawnPos.Y, gz);
                    }
                }
                catch
                {
                }

                // 3. Load + spawn a police cruiser.
                int vehModel = 2046537925; // police
                try
                {
                    Function.Call(Hash.REQUEST_MODEL, vehModel);
                }
                catch
                {
                }
                int loadAttempts = 0;
                // Waits up to 20 × 50 ms, about 1 s, for the model, yielding the script each time.
                // If the model is still not loaded, the stop is abandoned.
                while (loadAttempts++ < 20 && !Function.Call<bool>(Hash.HAS_MODEL_LOADED, vehModel))
                {
                    try
                    {
                        Script.Wait(50);
                    }
                    catch
                    {
                    }
                }
                if (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, vehModel)) return;

                Vehicle copVeh = World.CreateVehicle(new Model(vehModel), spawnPos, spawnHeading);
                if (copVeh == null || !copVeh.Exists())
                {
                    try
                    {
                        Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, vehModel);
                    }
                    catch
                    {
                    }
                    return;
                }
                try
                {
                    Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, copVeh);
                }
                catch
                {
                }
                try
                {
                    // An initial 8 m/s forward speed means the cruiser starts moving rather than
                    // accelerating from rest.
                    Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, copVeh, 8.0f);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_VEHICLE_HAS_BEEN_OWNED_BY_PLAYER, copVeh, false);
                }
                catch
                {
                }
                try
                {
                    // Mission-entity status keeps the spawned cruiser from being cleaned up by the
                    // game. EndTrafficStop marks it no longer needed.
                    Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, copVeh, true, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, vehModel);
                }
                catch
                {
                }

                // 4. Spawn one LSPD officer INSIDE the cruiser.
                int pedGroup = 1581098148; // s_m_y_cop_01
                try
                {
                    Function.Call(Hash.REQUEST_MODEL, pedGroup);
                }
                catch
                {
                }
                loadAttempts = 0;
                while (loadAttempts++ < 20 && !Function.Call<bool>(Hash.HAS_MODEL_LOADED, pedGroup))
                {
                    try
                    {
                        Script.Wait(50);
                    }
                    catch
                    {
                    }
                }
                if (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, pedGroup))
                {
                    try
                    {
                        copVeh.Delete();
                    }
                    catch
                    {
                    }
                    return;
                }
                // The officer is created as ped type 6 in seat -1, the driver's seat, of the new
                // cruiser. A handle of 0 means creation failed, and the cruiser is deleted so no
                // empty police car is left behind.
                int copHandle = Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE,
                    copVeh, 6 /* PED_TYPE_COP */, pedGroup, -1, true, true);
                try
                {
                    Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, pedGroup);
                }
                catch
                {
                }
                if (copHandle == 0)
                {
                    try
                    {
                        copVeh.Delete();
                    }
                    catch
                    {
                    }
                    return;
                }
                Ped copPed = Entity.FromHandle(copHandle) as Ped;
                if (copPed == null || !copPed.Exists())
                {
                    try
                    {
                        copVeh.Delete();
                    }
                    catch
                    {
                    }
                    return;
                }
                // Unlike a claimed ambient unit, the spawned officer has permanent events blocked,
                // so world events do not pull it off the pursuit.
                try
                {
                    copPed.IsPersistent = true;
                    copPed.BlockPermanentEvents = true;
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, copPed, 0, false);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_KEEP_TASK, copPed, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_AS_COP, copPed, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_DRIVER_ABILITY, copPed, 1.0f);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, copPed, 0.55f);
                }
                catch
                {
                }

                // The 18 m/s follow is only the opening task. TickTrafficStop re-issues it at
                // speeds scaled to the gap.
                IssueFollowTask(copPed, copVeh, player, 18.0f);

                // 5. Map blip on the cruiser so the player can SEE LSPD coming.
                try
                {
                    Blip copBlip = copVeh.AddBlip();
                    copBlip.Sprite = BlipSprite.PoliceCar;
                    copBlip.Color = BlipColor.Blue;
                    copBlip.IsShortRange = true;
                    copBlip.Name = "LSPD";
                }
                catch
                {
                }

                // Stop state is filled only after the cruiser, officer and tasks all exist, so a
                // failure earlier leaves no active stop.
                _trafficStopActive = true;
                _trafficCopVehHandle = copVeh.Handle;
                _trafficCopPedHandle = copPed.Handle;
                _trafficStopStartedAtMs = Environment.TickCount;
                _trafficStopReason = reason ?? "";
                _lastEncounterAtMs = Environment.TickCount;
                ResetCopWalkupProgress();

                try
                {
                    UI.Notify("~b~LSPD on your six.~s~ Pull over for " + ShortTrafficReason(reason) + ".");
                }
                catch
                {
                }
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.started",
                        "reason=" + reason + " spawn=" + spawnPos.ToString()
                        + " head=" + spawnHeading.ToString());
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.start.ex", ex.Message);
                }
                catch
                {
                }
            }
        }

        // Reuse an already-present patrol unit for an ambient traffic stop.
        private static bool TryStartTrafficStopFromExistingUnit(Ped player, Vehicle playerVeh, string reason)
        {
            // Reuses a patrol unit already present in the world. The ambient police system hands
            // over a car and officer, which must be a sworn officer. The officer is made
            // persistent with events left unblocked, given driving settings, siren, mission
            // status, an 18 m/s follow and a blip. Returns true only when the stop state has been
            // filled.
            try
            {
                Ped cop;
                Vehicle copVeh;
                if (!OtbAmbientPolicePresence.TryClaimTrafficStopUnit(player, out cop, out copVeh, reason)) return false;
                if (cop == null || copVeh == null) return false;
                if (!cop.Exists() || !copVeh.Exists()) return false;
                if (!IsTrafficStopOfficer(cop))
                {
                    try
                    {
                        OtbCrashTrail.Log("AmbientEnc.trafficStop.existing.rejectNonOfficer",
                            "reason=" + reason + " cop=" + cop.Handle);
                    }
                    catch
                    {
                    }
                    return false;
                }

                try
                {
                    cop.IsPersistent = true;
                }
                catch
                {
                }
                try
                {
                    // Permanent events stay enabled for a claimed unit, so the officer can still
                    // respond to world events during the pursuit.
                    cop.BlockPermanentEvents = false;
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, cop, 0, false);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_KEEP_TASK, cop, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_AS_COP, cop, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_DRIVER_ABILITY, cop, 1.0f);
                }
                catch
                {
                }
                try
                {
                    // 0.58 is a little more aggressive than the 0.55 given to a spawned cruiser.
                    Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, cop, 0.58f);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, copVeh, true, true);
                }
                catch
                {
                }

                IssueFollowTask(cop, copVeh, player, 18.0f);

                try
                {
                    Blip copBlip = copVeh.AddBlip();
                    copBlip.Sprite = BlipSprite.PoliceCar;
                    copBlip.Color = BlipColor.Blue;
                    copBlip.IsShortRange = true;
                    copBlip.Name = "LSPD";
                }
                catch
                {
                }

                _trafficStopActive = true;
                _trafficCopVehHandle = copVeh.Handle;
                _trafficCopPedHandle = cop.Handle;
                _trafficStopStartedAtMs = Environment.TickCount;
                _trafficStopReason = reason ?? "";
                _lastEncounterAtMs = Environment.TickCount;
                _lastFollowReissueAtMs = 0;
                _firstLostAtMs = 0;
                _firstStuckAtMs = 0;
                _copBailedOnFoot = false;
                _copWalkupTaskIssued = false;
                ResetCopWalkupProgress();

                try
                {
                    UI.Notify("~b~LSPD spotted you.~s~ Pull over for " + ShortTrafficReason(reason) + ".");
                }
                catch
                {
                }
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.started",
                        "reason=" + reason + " source=ambient cop=" + _trafficCopPedHandle);
                }
                catch
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.existing.ex", ex.Message);
                }
                catch
                {
                }
                return false;
            }
        }

        // Cruise-speed pursuit. 18 m/s ~ 40 mph inside city, gives a believable
        // "tailing on the street" feel.
        private static void IssueFollowTask(Ped copPed, Vehicle copVeh, Ped targetPed, float cruiseSpeed = 18.0f)
        {
            // The drive style is re-chosen on every call, so the pursuit switches style when the
            // player leaves or rejoins the road network.
            int driveStyle = ChoosePursuitDriveStyle(targetPed);
            try
            {
                Function.Call(Hash.TASK_VEHICLE_FOLLOW,
                    copPed, copVeh, targetPed, cruiseSpeed, driveStyle,
                    16 /* minDist */);
            }
            catch
            {
                // Fall back to position-follow if TASK_VEHICLE_FOLLOW fails (entity handle stale).
                try
                {
                    // The fallback drives to the player's current position with a 14 m stop range.
                    // The TickTrafficStop cadence refreshes that target.
                    Vector3 tp = targetPed.Position;
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                        copPed, copVeh, tp.X, tp.Y, tp.Z,
                        cruiseSpeed, 0, copVeh.Model.Hash, driveStyle, 14.0f, -1.0f);
                }
                catch
                {
                }
            }
        }


        private static int ChoosePursuitDriveStyle(Ped targetPed)
        {
            try
            {
                // Near the road network use the standard follow style; when the
                // target is more than 8m from the nearest vehicle node (parking lot,
                // trail, on foot off the road) use a plain direct style.
                Vector3 targetPos = targetPed.Position;
                // 999 stands for "no node found", which always selects the off-road style.
                float nodeDist = 999f;
                try
                {
                    OutputArgument outNode = new OutputArgument();
                    // Asks for the first-closest vehicle node to the target. Its distance from the
                    // target picks the style.
                    bool found = Function.Call<bool>(Hash.GET_NTH_CLOSEST_VEHICLE_NODE,
                        targetPos.X, targetPos.Y, targetPos.Z, 1, outNode, 0, 0f, 0f);
                    if (found)
                    {
                        nodeDist = outNode.GetResult<Vector3>().DistanceTo(targetPos);
                    }
                }
                catch
                {
                }
                if (nodeDist > 8f)
                {
                    return 20;
                }
                return 786469;
            }
            catch
            {
                return 786469;
            }
        }

        // Park behind the player: compute a position ~11 m behind their vehicle and ask the
        // cop driver to PULL UP THERE and STOP.
        private static void IssueParkBehindTask(Ped copPed, Vehicle copVeh, Ped targetPed)
        {
            // Uses the same behind-the-vehicle geometry as the spawn point, at 11 m. Example:
            // heading 90 gives an offset of (+11, 0). On foot, the player's own position and
            // heading are used instead.
            try
            {
                Vehicle ptVeh = null;
                try
                {
                    ptVeh = targetPed.CurrentVehicle;
                }
                catch
                {
                }
                Vector3 taillight;
                float heading;
                if (ptVeh != null && ptVeh.Exists())
                {
                    taillight = ptVeh.Position;
                    heading = ptVeh.Heading;
                }
                else
                {
                    taillight = targetPed.Position;
                    heading = targetPed.Heading;
                }
                double rad = heading * Math.PI / 180.0;
                Vector3 parkPos = new Vector3(
                    taillight.X + (float)(11.0 * Math.Sin(rad)),
                    taillight.Y - (float)(11.0 * Math.Cos(rad)),
                    taillight.Z);
                int driveStyle = ChoosePursuitDriveStyle(targetPed);
                // 6.5 m/s with a 4 m stop range makes a slow pull-in that halts near the computed
                // spot rather than overshooting it.
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                    copPed, copVeh, parkPos.X, parkPos.Y, parkPos.Z,
                    6.5f /* cruiseSpeed — slow pull-up, not a pursuit */,
                    0,
                    copVeh.Model.Hash,
                    driveStyle,
                    4.0f /* stopRange */,
                    -1.0f);
            }
            catch
            {
            }
        }

        // Teleport the cop vehicle 25m BEHIND the player, snapped to the nearest road node.
        // Moving the vehicle carries the driver ped with it.
        private static void TeleportCopBehindPlayer(Vehicle copVeh, Ped player)
        {
            try
            {
                Vector3 playerPos = player.Position;
                float playerHeading = player.Heading;
                // 25m BEHIND player along opposite-of-forward direction.
                double rad = playerHeading * Math.PI / 180.0;
                Vector3 desired = new Vector3(
                    playerPos.X + (float)(25.0 * Math.Sin(rad)),
                    playerPos.Y - (float)(25.0 * Math.Cos(rad)),
                    playerPos.Z);
                // Snap to a road node to avoid landing off the road.
                Vector3 snapPos = desired;
                float snapHeading = playerHeading;
                try
                {
                    OutputArgument out1 = new OutputArgument();
                    OutputArgument out2 = new OutputArgument();
                    bool ok = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                        desired.X, desired.Y, desired.Z, out1, out2, 1, 3.0f, 0);
                    if (ok)
                    {
                        snapPos = out1.GetResult<Vector3>();
                        snapHeading = out2.GetResult<float>();
                    }
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_ENTITY_COORDS,
                        copVeh, snapPos.X, snapPos.Y, snapPos.Z, false, false, false, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_ENTITY_HEADING, copVeh, snapHeading);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, copVeh);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, copVeh, 12.0f);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, true);
                }
                catch
                {
                }
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.teleport", "snap=" + snapPos.ToString());
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks run in order: 180 s timeout, player, officer alive and sworn, gunfire near the
        /// cop or player, then the on-foot handling. A player driving faster than 2 m/s gets the
        /// pursuit branch. A slower or parked player gets park behind, brake, dismount and walk to
        /// the window, where the opener is spoken and tracking ends.
        /// </summary>
        private static void TickTrafficStop(int nowMs)
        {
            try
            {
                if (nowMs - _trafficStopStartedAtMs > 180000)
                {
                    EndTrafficStop("timeout");
                    return;
                }

                Ped player = LSL.player?.Character;
                if (player == null)
                {
                    EndTrafficStop("noPlayer");
                    return;
                }

                Entity pedEnt = Entity.FromHandle(_trafficCopPedHandle);
                Entity vehEnt = Entity.FromHandle(_trafficCopVehHandle);
                Ped copPed = pedEnt as Ped;
                if (copPed == null || !copPed.Exists() || copPed.IsDead)
                {
                    EndTrafficStop("copGone");
                    return;
                }
                if (!IsTrafficStopOfficer(copPed))
                {
                    EndTrafficStop("nonOfficerTrafficStopActor");
                    return;
                }

                // Shots within 65 m of either the officer or the player in the last 2500 ms end
                // the stop through the combat break-away, which takes precedence over every later
                // branch.
                if (OtbReactionPropagator.HasRecentGunshotNear(copPed.Position, 65f, 2500)
                    || OtbReactionPropagator.HasRecentGunshotNear(player.Position, 65f, 2500))
                {
                    BreakTrafficStopForGunfire(copPed, player);
                    return;
                }

                Vehicle ptVeh = null;
                try
                {
                    ptVeh = player.CurrentVehicle;
                }
                catch
                {
                }
                // A speed of 0 when on foot sends unarmed, non-plate on-foot players into the
                // "stopped" branch, so the officer still walks up to them.
                float ptSpeed = (ptVeh != null) ? ptVeh.Speed : 0f;

                // Player exited the vehicle: armed players turn this into a weapon
                // contact, plate-only stops are dropped.
                bool playerOnFoot = !player.IsInVehicle();
                if (playerOnFoot)
                {
                    // An armed player on foot turns the stop into a weapon contact with the same
                    // cop. The stop fields are cleared without EndTrafficStop, so the cop is not
                    // released. If StartWeaponContact rejects the cop on its range or
                    // line-of-sight checks, no encounter follows.
                    if (PlayerHasVisibleWeapon(player))
                    {
                        Vehicle copVehOnFoot = null;
                        try
                        {
                            copVehOnFoot = vehEnt as Vehicle;
                        }
                        catch
                        {
                        }
                        try
                        {
                            OtbTrafficStopFlow.EndStop(_trafficCopPedHandle);
                        }
                        catch
                        {
                        }
                        ResetCopWalkupProgress();
                        _trafficStopActive = false;
                        _trafficCopVehHandle = 0;
                        _trafficCopPedHandle = 0;
                        _firstLostAtMs = 0;
                        _firstStuckAtMs = 0;
                        _copBailedOnFoot = false;
                        StartWeaponContact(player, copPed, copVehOnFoot,
                            "traffic_stop_player_on_foot_armed");
                        return;
                    }

                    // Unarmed on-foot players on a plate or warrant stop end it, so the cop does
                    // not walk up to ask a pedestrian for registration.
                    if (IsPlateOnlyTrafficStop(_trafficStopReason))
                    {
                        try
                        {
                            UI.ShowSubtitle("~b~LSPD:~s~ flagged plate is vehicle-only. Unit keeps eyes on the car.", 3000);
                        }
                        catch
                        {
                        }
                        EndTrafficStop("plateOnlyPlayerOnFoot");
                        return;
                    }
                }

                // Player is still driving: keep the siren on and re-issue follow.
                if (ptSpeed > 2.0f && !playerOnFoot)
                {
                    try
                    {
                        Vehicle copVeh = vehEnt as Vehicle;
                        if (copPed.IsInVehicle() && copVeh != null && copVeh.Exists())
                        {
                            try
                            {
                                Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, true);
                            }
                            catch
                            {
                            }

                            float distToPlayer = player.Position.DistanceTo(copVeh.Position);

                            // Re-issue follow on a slow cadence so we don't continuously
                            // re-engage AI each tick.
                            if (_lastFollowReissueAtMs == 0 || nowMs - _lastFollowReissueAtMs > 800)
                            {
                                _lastFollowReissueAtMs = nowMs;
                                // Project (cop - player) onto the player's heading vector.
                                // Negative projection = cop is BEHIND the player.
                                bool overshootDetected = false;
                                try
                                {
                                    Vector3 pos = player.Position;
                                    Vector3 cop = copVeh.Position;
                                    float ph = player.Heading;
                                    Vehicle playerVeh = null;
                                    try
                                    {
                                        playerVeh = player.CurrentVehicle;
                                    }
                                    catch
                                    {
                                    }
                                    if (playerVeh != null && playerVeh.Exists())
                                    {
                                        ph = playerVeh.Heading;
                                    }
                                    double rph = ph * Math.PI / 180.0;
                                    // Forward vector (heading-relative, world coords).
                                    float fwdX = -(float)Math.Sin(rph);
                                    float fwdY = (float)Math.Cos(rph);
                                    float toCopX = cop.X - pos.X;
                                    float toCopY = cop.Y - pos.Y;
                                    float projection = toCopX * fwdX + toCopY * fwdY;
                                    // projection > +2m means cop is IN FRONT of the
                                    // player along the heading vector — the
                                    // overshoot case. Negative or zero projection
                                    // means cop is behind or beside.
                                    overshootDetected = projection > 2.0f && distToPlayer < 25f;
                                }
                                catch
                                {
                                }
                                if (overshootDetected)
                                {
                                    try
                                    {
                                        OtbCrashTrail.Log("AmbientEnc.trafficStop.overshoot", "repositioning");
                                    }
                                    catch
                                    {
                                    }
                                    IssueParkBehindTask(copPed, copVeh, player);
                                }
                                else
                                {
                                    // Faster pursuit at larger gaps.
                                    float pursuitSpeed;
                                    // Example: a gap of 75 m selects 28 m/s. Under 30 m the
                                    // cruiser drops to 13.5 m/s, so it settles in behind instead
                                    // of ramming.
                                    if (distToPlayer > 100f) pursuitSpeed = 34f;
                                    else if (distToPlayer > 60f) pursuitSpeed = 28f;
                                    else if (distToPlayer > 30f) pursuitSpeed = 22f;
                                    else pursuitSpeed = 13.5f;
                                    IssueFollowTask(copPed, copVeh, player, pursuitSpeed);
                                }
                            }

                            // Lost if cop far (>100m)
                            if (distToPlayer > 100f)
                            {
                                if (_firstLostAtMs == 0) _firstLostAtMs = nowMs;
                                // Give cop 7s of breathing room to catch up.
                                if (nowMs - _firstLostAtMs > 7000)
                                {
                                    try
                                    {
                                        UI.Notify("~b~LSPD lost your lane.~s~ They are searching the area.");
                                    }
                                    catch
                                    {
                                    }
                                    // No teleport: the unit wanders off and the stop ends.
                                    try
                                    {
                                        Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, copPed, copVeh, 16.0f, 786603);
                                    }
                                    catch
                                    {
                                    }
                                    EndTrafficStop("unitLostNoTeleport");
                                    return;
                                }
                            }
                            else
                            {
                                _firstLostAtMs = 0;
                            }

                            // Stuck-and-bail: cop's vehicle speed near zero for 4s AND they're
                            // far from player --> cop bails on foot.
                            if (copVeh.Speed < 1.0f && distToPlayer > 20f)
                            {
                                if (_firstStuckAtMs == 0) _firstStuckAtMs = nowMs;
                                if (nowMs - _firstStuckAtMs > 4000 && !_copBailedOnFoot)
                                {
                                    _copBailedOnFoot = true;
                                    try
                                    {
                                        Function.Call(Hash.TASK_LEAVE_VEHICLE, copPed, copVeh.Handle, 256);
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        OtbCrashTrail.Log("AmbientEnc.trafficStop.bailOnFoot",
                                            "dPlayer=" + distToPlayer.ToString("F0"));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            else
                            {
                                _firstStuckAtMs = 0;
                            }

                            // If cop bailed on foot, reissue walk-to-player
                            if (_copBailedOnFoot && !copPed.IsInVehicle())
                            {
                                float distCopToPlayer = player.Position.DistanceTo(copPed.Position);
                                if (distCopToPlayer > 8.0f && (_lastFollowReissueAtMs == 0 || nowMs - _lastFollowReissueAtMs > 1500))
                                {
                                    _lastFollowReissueAtMs = nowMs;
                                    try
                                    {
                                        Function.Call(Hash.TASK_GO_TO_ENTITY, copPed, player, -1, 2.0f, 3.0f, 0, 0);
                                    }
                                    catch
                                    {
                                    }
                                }
                                return;
                            }
                        }
                        else if (!copPed.IsInVehicle())
                        {
                            EndTrafficStop("copEjected");
                            return;
                        }
                    }
                    catch
                    {
                    }
                    // The pursuit branch always returns here, even after a swallowed exception.
                    return;
                }

                // Player has slowed or stopped: the cruiser parks behind, the officer
                // gets out and walks up to the driver's window.
                Vector3 playerPos = player.Position;
                Vehicle copVeh2 = vehEnt as Vehicle;
                // The distance is taken from the cruiser when it exists, otherwise from the
                // officer, so a lost cruiser does not block the approach logic.
                Vector3 copPos = (copVeh2 != null && copVeh2.Exists()) ? copVeh2.Position : copPed.Position;
                float distV2V = playerPos.DistanceTo(copPos);
                float copSpd = (copVeh2 != null && copVeh2.Exists()) ? copVeh2.Speed : 0f;

                if (copPed.IsInVehicle())
                {
                    if (copVeh2 != null && copVeh2.Exists())
                    {
                        // Still too far: park behind the player.
                        if (distV2V > 18f)
                        {
                            if (!_copBailedOnFoot && (_lastFollowReissueAtMs == 0 || nowMs - _lastFollowReissueAtMs > 1000))
                            {
                                _lastFollowReissueAtMs = nowMs;
                                IssueParkBehindTask(copPed, copVeh2, player);
                                try
                                {
                                    Function.Call(Hash.SET_VEHICLE_SIREN, copVeh2, true);
                                }
                                catch
                                {
                                }
                            }
                            if (_firstLostAtMs == 0) _firstLostAtMs = nowMs;
                            if (nowMs - _firstLostAtMs > 8500)
                            {
                                try
                                {
                                    UI.ShowSubtitle("~b~LSPD:~s~ Stay in the vehicle. Officer approaching.", 3000);
                                }
                                catch
                                {
                                }
                                ForceTrafficOfficerDismount(copPed, copVeh2, "park_timeout");
                                return;
                            }
                            return;
                        }
                        _firstLostAtMs = 0;

                        // Close but still rolling: brake first.
                        if (copSpd > 0.65f)
                        {
                            try
                            {
                                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, copPed, copVeh2, 27, 2200);
                            }
                            catch
                            {
                            }
                            return;
                        }

                        // Parked: siren off, get out.
                        try
                        {
                            Function.Call(Hash.SET_VEHICLE_SIREN, copVeh2, false);
                        }
                        catch
                        {
                        }
                        try
                        {
                            Function.Call(Hash.TASK_LEAVE_VEHICLE, copPed, _trafficCopVehHandle, 256);
                        }
                        catch
                        {
                        }
                        return;
                    }
                    // The cruiser handle no longer resolves but the officer is still seated, so it
                    // is told to leave whatever vehicle it is in.
                    try
                    {
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, copPed, _trafficCopVehHandle, 256);
                    }
                    catch
                    {
                    }
                    return;
                }

                // Officer on foot: walk up to the driver's window.
                float copToPlayer = playerPos.DistanceTo(copPed.Position);
                Vector3 windowPos = ComputeTrafficStopWindowPos(player);
                float copToWindow = windowPos.DistanceTo(copPed.Position);
                // The walk-up continues until the officer is within 3.1 m of the player or within
                // 1.35 m of the window point. Either one is enough to deliver the opener.
                if (copToPlayer > 3.1f && copToWindow > 1.35f)
                {
                    RefreshCopWalkupTask(copPed, player, windowPos, copToPlayer, nowMs);
                    return;
                }

                try
                {
                    copPed.Task.ClearAll();
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, copPed, player, 1500);
                }
                catch
                {
                }

                try
                {
                    string zone = WorldCompat.GetZoneNameLabel(player.Position) ?? "";
                    // The context is published before OnCopOpener and the spoken line, so the
                    // first dialog turn is built with the stop reason.
                    NoteApproachContextForLlm(_trafficCopPedHandle, EncounterKind.TrafficStop, zone);
                }
                catch
                {
                }
                string line = "License and registration. You know why I stopped you today?";
                // Flashy-car stops pick one of five paperwork lines at random. All other reasons
                // get a reason-specific line from BuildTrafficStopOpener.
                if (_trafficStopReason == "flashy_car")
                {
                    string[] flashyLines = new[]
                    {
                        "License and registration. This is a vehicle registration and insurance check.",
                        "License and reg. Keep your hands on the wheel while I run this plate.",
                        "This your car? I need registration and proof of insurance.",
                        "Pull over. Hands on the wheel. License and registration.",
                        "License and registration. This vehicle drew a plate check.",
                    };
                    line = flashyLines[new System.Random().Next(flashyLines.Length)];
                }
                else
                {
                    line = BuildTrafficStopOpener(_trafficStopReason);
                }
                Vehicle copVehForStop = null;
                try
                {
                    copVehForStop = (Vehicle)Entity.FromHandle(_trafficCopVehHandle);
                }
                catch
                {
                }
                try
                {
                    // The stop flow is told about the opener before the line is spoken, so it
                    // knows the cop, car and reason before the conversation starts.
                    OtbTrafficStopFlow.OnCopOpener(copPed, copVehForStop, _trafficStopReason);
                }
                catch
                {
                }
                try
                {
                    PremiumLiveDialog.PublicSpeakAsPed(copPed, line);
                }
                catch
                {
                }
                try
                {
                    PremiumLiveDialog.TryStartHandsfreeWithPed(copPed);
                }
                catch
                {
                }
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.opened", "");
                }
                catch
                {
                }
                // Stop tracking; the conversation pipeline owns the actor for the duration
                // of the chat.
                _trafficStopActive = false;
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.tick.ex", ex.Message);
                }
                catch
                {
                }
                // Any exception in the tick releases the cop and cruiser and clears the stop
                // through EndTrafficStop.
                EndTrafficStop("ex");
            }
        }

        // Build a reason-specific opener. Speeding includes the observed mph
        // when present; warrant stops use safer wording.
        private static string BuildTrafficStopOpener(string reason)
        {
            try
            {
                string r = reason ?? "";
                if (r.StartsWith("speeding:", StringComparison.OrdinalIgnoreCase))
                {
                    string mph = r.Substring("speeding:".Length).Trim();
                    if (!String.IsNullOrEmpty(mph))
                        return "License and registration. I clocked you at " + mph + " miles per hour.";
                    return "License and registration. I stopped you for speeding.";
                }
                if (r.StartsWith("warrant:", StringComparison.OrdinalIgnoreCase))
                    return "Keep your hands where I can see them. This plate came back with a warrant flag.";
                if (r == "running_red")
                    return "License and registration. I watched you run that red light.";
                if (r == "reckless")
                    return "License and registration. I stopped you for reckless driving.";
                if (r == "collision")
                    return "License and registration. I need to talk to you about that collision.";
                if (r == "gun_permit")
                    return "Keep your hands visible. I stopped you for a weapons permit check.";
                if (r == "flashy_car")
                {
                    string[] flashyLines = new[]
                    {
                        "License and registration. This is a vehicle registration and insurance check.",
                        "License and reg. Keep your hands on the wheel while I run this plate.",
                        "This your car? I need registration and proof of insurance.",
                        "Pull over. Hands on the wheel. License and registration.",
                        "License and registration. This vehicle drew a plate check.",
                    };
                    return flashyLines[new System.Random().Next(flashyLines.Length)];
                }
            }
            catch
            {
            }
            return "License and registration. You know why I stopped you today?";
        }

        // Force the officer out of the cruiser when parking behind the player
        // takes too long: brake, keep the engine running and leave the vehicle.
        private static void ForceTrafficOfficerDismount(Ped cop, Vehicle copVeh, string reason)
        {
            // Runs when parking behind the player times out. A non-officer is left alone.
            // Otherwise the cruiser is braked in place with its engine kept running and the
            // officer is told to leave. Setting the bailed flag stops further park tasks, and
            // clearing the timers and walk-up state lets the window walk start fresh.
            try
            {
                if (cop == null || !cop.Exists()) return;
                if (!IsTrafficStopOfficer(cop)) return;
                if (copVeh != null && copVeh.Exists())
                {
                    try
                    {
                        Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_VEHICLE_HANDBRAKE, copVeh, true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_VEHICLE_ENGINE_ON, copVeh, true, true, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, cop, copVeh, 27, 1200);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, cop, copVeh.Handle, 256);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        // With no live cruiser, the stored cruiser handle is passed to the
                        // leave-vehicle task.
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, cop, _trafficCopVehHandle, 256);
                    }
                    catch
                    {
                    }
                }
                // Marks the officer as on foot, so the moving-player branch switches to a foot
                // chase if the player drives off again.
                _copBailedOnFoot = true;
                _firstLostAtMs = 0;
                _firstStuckAtMs = 0;
                ResetCopWalkupProgress();
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.forceDismount", reason ?? "");
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        // Stop marker at the player's driver-side window — 1.6m to the left of the
        // vehicle (or the ped when on foot). Falls back to the ped's position.
        private static Vector3 ComputeTrafficStopWindowPos(Ped player)
        {
            // The offset (-1.6·cos h, -1.6·sin h) is perpendicular to the forward vector (-sin h,
            // cos h). Example: heading 0 puts the point 1.6 m toward -X, the left of a car facing
            // +Y. Any exception returns the player's own position.
            try
            {
                Vehicle playerVeh = null;
                try
                {
                    playerVeh = player.CurrentVehicle;
                }
                catch
                {
                }
                // The vehicle's pose is used when the player is seated, so the window tracks the
                // car body rather than the seated ped.
                Entity bodyEnt = (playerVeh != null && playerVeh.Exists()) ? (Entity)playerVeh : (Entity)player;
                Vector3 bodyPos = bodyEnt.Position;
                float bodyHeading = bodyEnt.Heading;
                double rad = bodyHeading * Math.PI / 180.0;
                return new Vector3(
                    bodyPos.X - (float)(1.6f * Math.Cos(rad)),
                    bodyPos.Y - (float)(1.6f * Math.Sin(rad)),
                    bodyPos.Z);
            }
            catch
            {
                return player.Position;
            }
        }

        // Walk-up refresh: while the officer is still short of the window, re-issue
        // the navmesh walk only when the window anchor moved, the cadence elapsed,
        // or the distance has stopped closing for a few seconds.
        private static void RefreshCopWalkupTask(Ped cop, Ped player, Vector3 windowPos, float playerDist, int nowMs)
        {
            // Progress rule: a refresh whose distance is not at least 0.15 m below the previous
            // one starts or extends a stall, and a stall longer than 2.8 s counts as "not
            // closing". The walk is re-issued on the first call, when the window point moves more
            // than 1.1 m, every 2.2 s, or on a stall.
            try
            {
                bool notClosing = false;
                if (_lastCopWalkupDist < 999f && playerDist >= _lastCopWalkupDist - 0.15f)
                {
                    if (_copWalkupNotClosingSinceMs == 0) _copWalkupNotClosingSinceMs = nowMs;
                    notClosing = (nowMs - _copWalkupNotClosingSinceMs) > 2800;
                }
                else
                {
                    _copWalkupNotClosingSinceMs = 0;
                }
                // The last distance is recorded on every call, so progress is measured between
                // consecutive refreshes.
                _lastCopWalkupDist = playerDist;

                bool targetMoved = _lastCopWalkupTarget == Vector3.Zero
                    || windowPos.DistanceTo(_lastCopWalkupTarget) > 1.1f;
                bool cadenceElapsed = nowMs - _lastCopWalkupTaskAtMs > 2200;
                if (_copWalkupTaskIssued && !targetMoved && !cadenceElapsed && !notClosing) return;

                _copWalkupTaskIssued = true;
                _lastCopWalkupTaskAtMs = nowMs;
                _lastCopWalkupTarget = windowPos;
                _copWalkupNotClosingSinceMs = 0;

                float playerHeading = player.Heading;
                // The arrival heading is opposite the player's heading. Example: a player facing
                // 30 degrees gives 210.
                float faceHeading = (playerHeading + 180f) % 360f;
                // Walks on the navmesh at 2.0 m/s with no timeout and a 0.5 m arrival radius.
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    cop,
                    windowPos.X, windowPos.Y, windowPos.Z,
                    2.0f,
                    -1,
                    0.5f,
                    0,
                    faceHeading);
            }
            catch
            {
            }
        }

        private static void ResetCopWalkupProgress()
        {
            // Also zeroes the timestamp that the weapon-contact tick uses for its cadence, so the
            // next task of either kind fires immediately.
            _copWalkupTaskIssued = false;
            _lastCopWalkupTaskAtMs = 0;
            _lastCopWalkupTarget = Vector3.Zero;
            _lastCopWalkupDist = 9999f;
            _copWalkupNotClosingSinceMs = 0;
        }

        // An officer who hears gunfire breaks away from the traffic stop and
        // engages the likely shooter, or aims toward the last gunshot position.
        private static void BreakTrafficStopForGunfire(Ped cop, Ped player)
        {
            // Interrupts the live dialog, ends the stop flow and shows an alert. It then looks for
            // a likely shooter within 80 m of the cop, then of the player. The cop gets permanent
            // events back and a pistol, and is sent to fight the shooter or aim at the last
            // recorded shot. Finally the stop state is cleared without releasing the cop's
            // persistence.
            try
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.gunfireBreak", "");
                }
                catch
                {
                }
                try
                {
                    PremiumLiveDialog.InterruptForEmergency("gunfire near traffic stop");
                }
                catch
                {
                }
                try
                {
                    OtbTrafficStopFlow.EndStop(_trafficCopPedHandle);
                }
                catch
                {
                }
                try
                {
                    UI.ShowSubtitle("~b~Officer:~s~ shots fired! Get down!", 3500);
                }
                catch
                {
                }

                Ped shooter = null;
                try
                {
                    // The search around the cop comes first. The player's position is tried only
                    // if nothing was found there.
                    shooter = OtbReactionPropagator.FindLikelyShooter(cop.Position, 80f, cop);
                }
                catch
                {
                }
                if (shooter == null && player != null)
                {
                    try
                    {
                        shooter = OtbReactionPropagator.FindLikelyShooter(player.Position, 80f, cop);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    cop.BlockPermanentEvents = false;
                }
                catch
                {
                }
                try
                {
                    cop.Task.ClearAll();
                }
                catch
                {
                }
                try
                {
                    cop.Weapons.Give(WeaponHash.Pistol, 90, true, true);
                }
                catch
                {
                }

                if (shooter != null && shooter.Exists() && !shooter.IsDead)
                {
                    try
                    {
                        cop.Task.Combat(shooter, TaskCombatFlags.None, (TaskThreatResponseFlags)16);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    Vector3 hazard = OtbReactionPropagator.LastGunshotPosition;
                    // Vector3.Zero means no gunshot position is on record. The cop is then left
                    // with cleared tasks and no aim.
                    if (hazard != Vector3.Zero)
                    {
                        try
                        {
                            Function.Call(Hash.TASK_AIM_GUN_AT_COORD,
                                cop, hazard.X, hazard.Y, hazard.Z + 0.8f, 6000, false, false);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            // Runs outside the try block, so the stop ends even if any break-away step throws.
            ResetCopWalkupProgress();
            _trafficStopActive = false;
            _trafficCopVehHandle = 0;
            _trafficCopPedHandle = 0;
            _firstLostAtMs = 0;
            _firstStuckAtMs = 0;
            _copBailedOnFoot = false;
        }

        /// <summary>
        /// Logs the reason, hands the officer back to the game (events unblocked, not persistent,
        /// no longer needed), switches off and releases the cruiser, ends the stop flow, and resets
        /// every stop and walk-up field. Safe to reach with stale or zero handles, which resolve to
        /// nothing and are skipped.
        /// </summary>
        private static void EndTrafficStop(string reason)
        {
            try
            {
                try
                {
                    OtbCrashTrail.Log("AmbientEnc.trafficStop.end", "reason=" + reason);
                }
                catch
                {
                }
                Entity pedEnt = Entity.FromHandle(_trafficCopPedHandle);
                Ped copPed = pedEnt as Ped;
                if (copPed != null && copPed.Exists())
                {
                    try
                    {
                        copPed.BlockPermanentEvents = false;
                        copPed.IsPersistent = false;
                    }
                    catch
                    {
                    }
                    try
                    {
                        copPed.MarkAsNoLongerNeeded();
                    }
                    catch
                    {
                    }
                }
                Entity vehEnt = Entity.FromHandle(_trafficCopVehHandle);
                Vehicle copVeh = vehEnt as Vehicle;
                if (copVeh != null && copVeh.Exists())
                {
                    // Turn the siren off before release so the cruiser doesn't keep
                    // wailing as it fades.
                    try
                    {
                        Function.Call(Hash.SET_VEHICLE_SIREN, copVeh, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        copVeh.MarkAsNoLongerNeeded();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            try
            {
                // Called with the handle before it is zeroed below, so the flow can match the stop
                // it is ending.
                OtbTrafficStopFlow.EndStop(_trafficCopPedHandle);
            }
            catch
            {
            }
            ResetCopWalkupProgress();
            _trafficStopActive = false;
            _trafficCopVehHandle = 0;
            _trafficCopPedHandle = 0;
            _firstLostAtMs = 0;
            _firstStuckAtMs = 0;
            _copBailedOnFoot = false;
        }

        // External hook: fire a warrant traffic stop against the player's current
        // vehicle. Driver-only: ignored while the player is on foot or in a
        // different vehicle than the flagged one.
        public static void ExternallyTriggerWarrantStop(Vehicle playerVeh, string warrantReason)
        {
            // Starts a warrant stop straight away, skipping the review. A running review is
            // cancelled first. The stop is refused while one is already active, and also when the
            // player is on foot or not seated in the exact vehicle passed in. The violation
            // cooldown is neither checked nor stamped.
            try
            {
                if (_trafficStopActive) return;
                if (_trafficReviewActive) CancelTrafficReview("external_warrant");
                if (playerVeh == null || !playerVeh.Exists()) return;
                Ped player = Game.Player?.Character;
                if (player == null) return;
                if (!player.IsInVehicle())
                {
                    try
                    {
                        OtbCrashTrail.Log("AmbientEnc.warrantStop.ignore", "player_on_foot");
                    }
                    catch
                    {
                    }
                    return;
                }
                Vehicle cur = null;
                try
                {
                    cur = player.CurrentVehicle;
                }
                catch
                {
                }
                if (cur == null || !cur.Exists() || cur.Handle != playerVeh.Handle)
                {
                    try
                    {
                        OtbCrashTrail.Log("AmbientEnc.warrantStop.ignore", "not_in_flagged_vehicle");
                    }
                    catch
                    {
                    }
                    return;
                }
                // The reason is stored before the call. StartTrafficStop writes the same value
                // again once it succeeds.
                _trafficStopReason = "warrant:" + (warrantReason ?? "outstanding warrant");
                StartTrafficStop(player, playerVeh, _trafficStopReason);
            }
            catch
            {
            }
        }

        // Diag helpers
        public static string DiagSummary()
        {
            // Reports the slot and stop flags and the seconds since the last encounter start.
            // Integer division truncates, so 89.9 s shows as "89s".
            try
            {
                return "pending=" + (_pending != null)
                    + " trafficStop=" + _trafficStopActive
                    + " sinceEnc=" + ((Environment.TickCount - _lastEncounterAtMs) / 1000) + "s";
            }
            catch
            {
                return "?";
            }
        }

        // Returns a non-empty context string only when the target is the SAME ped
        // that triggered an ambient approach within the last 30s. Empty string
        // when this isn't an ambient-initiated conversation.
        public static string GetActiveEncounterContextFor(Ped target)
        {
            // Returns the stored context only when it was written within the last POLL_INTERVAL_MS
            // (30 s) and the target's handle equals the ped it was written for. A null target, a
            // stale context or a different ped gives an empty string.
            try
            {
                if (target == null) return "";
                int now = Environment.TickCount;
                if (now - _lastApproachAtMs > POLL_INTERVAL_MS) return "";
                if (target.Handle != _lastApproachPedHandle) return "";
                return _lastApproachContext ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Written only by NoteApproachContextForLlm, at the moment an opener is delivered, so the
        /// 30 s window counts from the opener, not from the start of the approach.
        /// </summary>
        private static int _lastApproachAtMs = 0;
        /// <summary>
        /// A single slot: each new opener replaces the previous ped, so only the latest approached
        /// ped gets a context.
        /// </summary>
        private static int _lastApproachPedHandle = 0;
        private static string _lastApproachContext = "";

        // Stash the per-approach context string the LLM build pipeline reads via
        // GetActiveEncounterContextFor. Called once per ambient opener — packages
        // the encounter kind, zone, and player-race signal into prose.
        private static void NoteApproachContextForLlm(int pedHandle, EncounterKind kind, string zone)
        {
            // Builds the context from the encounter kind, zone class and profile multiplier. A
            // multiplier above 1.5 marks the encounter as profiled. Example: wealthy zone, race
            // factor 4.0, no vehicle factor gives 4.0, so a CopHarass gets the profiling note. For
            // traffic stops it reads the current _trafficStopReason.
            try
            {
                _lastApproachPedHandle = pedHandle;
                _lastApproachAtMs = Environment.TickCount;

                string race = DetectPlayerRace();
                string zoneClass = ClassifyZone(zone);
                float mult = ProfileMultiplier(zone);
                bool flagged = mult > 1.5f;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("=== AMBIENT ENCOUNTER CONTEXT ===");
                sb.AppendLine("This NPC just walked up to YOU (the player). They initiated this convo unprompted. Open the conversation NATURALLY — you spoke first as you approached.");
                sb.AppendLine("Encounter type: " + kind.ToString());
                sb.AppendLine("Zone class: " + zoneClass);
                if (kind == EncounterKind.CopHarass)
                {
                    if (flagged)
                    {
                        sb.AppendLine("PROFILING NOTE: this is a PROFILED stop. The player is a " + race + " character in a " + zoneClass + " zone where they're an outlier. Speak with extra suspicion / 'you don't look like you belong here' energy without being explicitly racist on screen. Use coded language: 'you live around here?', 'this is a residential area', 'we got a complaint', 'just doing routine checks'. The player should feel profiled even if you don't say why.");
                    }
                    else
                    {
                        sb.AppendLine("STANDARD STOP: just routine harassment, no profiling angle.");
                    }
                }
                else if (kind == EncounterKind.Civilian)
                {
                    sb.AppendLine("CIVILIAN APPROACH: you saw them and decided to engage. Could be friendly, could be asking for something, could be sizing them up. Match your archetype (hood guy asks for a light, beach guy asks if they surf, tourist asks for directions).");
                }
                else if (kind == EncounterKind.GangHitUp)
                {
                    string gangZ = "";
                    try
                    {
                        gangZ = PremiumNightlife.TurfController(zone) ?? "";
                    }
                    catch
                    {
                    }
                    sb.AppendLine("GANG HIT-UP: this is the CALIFORNIA 'WHERE YOU FROM?' RITUAL. You are a " + (string.IsNullOrEmpty(gangZ) ? "local gang member" : (gangZ + " gang member")) + " on YOUR BLOCK. The player is unrecognized so you're checking them. Open with 'where you from cuh' or 'who you ride for' or 'I don't know you'. This is a TEST. If they claim a rival set (Ballas vs Families, etc) it's instant beef — start posturing, possibly attack. If they say 'I don't gangbang' or 'I'm neutral' you may let them slide or test them harder. If they answer respectfully you may give a pass but tell them not to come back. If they DISRESPECT you or LIE about claiming a set you know is fake, escalate to threats or violence. NEVER be friendly without testing them first. The hit-up ritual is non-negotiable.");
                }
                else if (kind == EncounterKind.WeaponContact)
                {
                    sb.AppendLine("PEDESTRIAN WEAPON CONTACT: you saw the player brandish or hold a visible weapon while ON FOOT. This is NOT a traffic stop. Do not say 'pulled over', do not ask for license and registration, and do not reference the player's vehicle unless they bring it up. Keep tactical distance, weapon drawn if the player is still armed, and tell them to drop, holster, or put away the weapon. If they holster it and stay calm, lower your intensity and conduct a field interview: ask why the weapon was out, whether they have a lawful reason, and whether anyone is in danger. If they aim, fire, run, or refuse, call backup and escalate. If they comply, keep the conversation controlled instead of instantly arresting.");
                }
                else if (kind == EncounterKind.TrafficStop)
                {
                    // The raw reason is echoed next to the short phrase, so a speeding stop
                    // carries both "89 mph" and "speeding:89".
                    string reason = _trafficStopReason ?? "";
                    string shortReason = ShortTrafficReason(reason);
                    sb.AppendLine("TRAFFIC STOP HARD LOCK: you are an actual sworn law-enforcement officer who initiated a vehicle stop. This is NOT loitering, NOT private-property security, NOT a gang hit-up, and NOT a casual street contact.");
                    sb.AppendLine("EXACT STOP REASON: " + shortReason + " (raw=" + reason + "). Stay on license, registration, plate, clocked speed, ticket/warning/arrest decision, and officer safety.");
                    sb.AppendLine("If the reason is speeding, say the clocked speed. If the reason is a red light, say you saw the red light violation. Do not invent a different reason.");
                    if (_trafficStopReason == "gun_permit")
                    {
                        sb.AppendLine("GUN PERMIT PRETEXT STOP: the player is visibly armed in Vinewood Hills and the permit check came back expired. Ask for the permit and registration. Treat the expired permit as probable cause. Keep the tone controlled and suspicious.");
                    }
                    else if (_trafficStopReason == "flashy_car")
                    {
                        sb.AppendLine("FLASHY-CAR PRETEXTUAL STOP: the player is driving an EXPENSIVE car (sports/super class) through a poor neighborhood. You pulled them over because you think (1) the car must be stolen, (2) they must be a drug dealer to afford this, or (3) both. There is NO real moving violation — you used a vehicle-paperwork pretext such as tags looking expired, a plate check, registration check, insurance check, or high-end stolen-vehicle bulletin. Do NOT say they matched a person description unless this stop was explicitly started by a description match. Lean HARD into the suspicion. Ask 'how can you afford a car like this?', 'this your car? you got proof of ownership?', 'what do you do for work?', 'we been seeing a lot of stolen high-end vehicles in the area'. If the player gives a clean answer (legit job, owns the car) you ESCALATE not back down — 'mind if I take a look in the trunk?', 'we got a K-9 unit on the way'. This is the 'how can you afford this' stop — make the player FEEL the profiling. Eventually let them go with a warning OR a $500-$2000 'fix-it' ticket UNLESS they smart-mouth, then escalate to arrest threat.");
                    }
                    else if (flagged)
                    {
                        sb.AppendLine("PROFILED TRAFFIC STOP: this is a 'driving while " + race + "' situation. Cop pulled over the player for a reason that wouldn't normally rate (or they're amplifying a minor violation). Open with 'do you know why I pulled you over' and lean into ambiguity. License + registration. Run their plate.");
                    }
                    else
                    {
                        sb.AppendLine("ROUTINE TRAFFIC STOP: you actually saw them speeding / hit something / drive wrong. Standard 'license and registration, you know why I stopped you'.");
                    }
                }
                // Any exception while building leaves an empty context, so
                // GetActiveEncounterContextFor then treats the conversation as non-ambient.
                _lastApproachContext = sb.ToString();
            }
            catch
            {
                _lastApproachContext = "";
            }
        }
    }
}
