/*
 * Runs a two-sided gang war over one neighborhood, tracked in a single static War record that
 * exists from declaration until it ends or is wiped. Kill reports fill a per-zone burst queue;
 * enough kills inside the time window make TryDeclare place spawn nodes for both sides, create the
 * map blips and set the two relationship groups hostile. The throttled OnTick then runs, in order,
 * ticket drain, respawn, node capture and the end check. EndWar and Wipe both tear down bodies,
 * blips and hostility before clearing the War record, because those helpers do nothing once it is
 * null.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using Hash = GTA.Native.Hash;

namespace RaldaLia
{
    /// <summary>
    /// ADD-ON — GANG WAR: a territorial firefight over the current neighborhood.
    /// A burst of kills inside a rival-owned zone declares a war over that turf.
    /// Each side gets SPAWN NODES around the fight where its reinforcements
    /// stream in, limited by a ticket count per side and a cap on live bodies.
    /// Nodes left without defenders can be captured by the other side.  A side
    /// with no tickets, no live bodies and no nodes left is exhausted; if the
    /// rival side runs out the zone goes to the player's crew.  Wars that run
    /// past the duration limit fizzle out.
    /// </summary>
    internal static class OtbGangWar
    {
        /// <summary>Master switch — ASE-tunable [GANG_WAR] ENABLED.</summary>
        public static bool Enabled = false;

        /// <summary>Tickets per side: each body lost by a side costs it one
        /// ticket; a side can only reinforce while it has tickets left.</summary>
        public static int TicketsPerSide = 12;

        /// <summary>
        /// Number of reported kills in one zone, inside KillBurstWindowMs, that triggers a
        /// declaration attempt.
        /// </summary>
        public static int KillBurstToDeclare = 4;
        /// <summary>
        /// Sliding window for the kill burst. A kill exactly this many ms old still counts; only
        /// older ones are dropped.
        /// </summary>
        public static int KillBurstWindowMs = 45000;

        /// <summary>SPAWN NODES per side: world points around the fight where
        /// that side's reinforcements stream in from.  At least one node per
        /// side is always placed.</summary>
        public static int NodesPerSide = 2;
        /// <summary>
        /// Upper limit on tracked bodies per node. TickRespawn skips a node whose handle list
        /// already holds this many.
        /// </summary>
        public static int MaxAlivePerNode = 2;
        /// <summary>
        /// Distance in metres from a node that counts as standing on it, for the player and for
        /// side bodies alike.
        /// </summary>
        public static float NodeCaptureRadius = 8f;
        /// <summary>
        /// How long a capture must go on unbroken before the node flips. Because progress is only
        /// checked once per tick, the real hold time rounds up to a multiple of TICK_MS.
        /// </summary>
        public static int NodeHoldMs = 6000;
        /// <summary>
        /// Cap on live bodies across both sides. It is checked before each spawn.
        /// </summary>
        public static int MaxAliveTotal = 6;

        /// <summary>War duration limit in ms; past it the war fizzles out.</summary>
        public static int WarMaxDurationMs = 480000;

        /// <summary>
        /// The active war, or null when there is none. Every tick step and helper returns early on
        /// null.
        /// </summary>
        private static War _war = null;
        /// <summary>
        /// Minimum ms between two OnTick passes that do work.
        /// </summary>
        private const int TICK_MS = 2500;
        /// <summary>
        /// Relationship values passed to the relationship native by SetWarHostility for hate and
        /// for neutral.
        /// </summary>
        private const int REL_HATE = 5;
        private const int REL_NEUTRAL = 3;
        private const uint WEAPON_PISTOL = 453432689u;
        private static int _lastTickMs = 0;
        /// <summary>
        /// One shared generator for model picks and node angles. It is seeded from the tick count,
        /// so layouts differ from run to run.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount + 911);

        /// <summary>
        /// Per-zone queues of kill timestamps from Environment.TickCount, oldest first. Zone keys
        /// are matched without regard to case.
        /// </summary>
        private static readonly Dictionary<string, Queue<int>> _zoneKillTimes =
            new Dictionary<string, Queue<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Dedicated relationship GROUPS for both sides (hate while the
        /// war runs, neutral afterwards).  0 = not created.</summary>
        private static int _warGroupA = 0;
        private static int _warGroupB = 0;
        /// <summary>
        /// Set only after both groups were obtained. A failed attempt leaves it false, so the next
        /// declaration tries again.
        /// </summary>
        private static bool _warGroupsWired = false;

        /// <summary>
        /// One spawn point. It holds its owner, the handles of the bodies spawned there, its map
        /// blip and the state of any capture in progress.
        /// </summary>
        private sealed class Node
        {
            public Vector3 Pos;
            /// <summary>
            /// 0 means side A (the player's crew) and 1 means side B (the zone owner). FlipNode
            /// changes it.
            /// </summary>
            public int Owner;
            /// <summary>
            /// Ped handles spawned at this node. They stay on this node's list even after the node
            /// changes owner.
            /// </summary>
            public List<int> LiveHandles = new List<int>();
            /// <summary>
            /// Blip handle, or 0 when no blip is shown.
            /// </summary>
            public int BlipHandle;
            /// <summary>
            /// TickCount when the current capturing side first qualified. 0 when idle.
            /// </summary>
            public int CaptureStartMs;
            /// <summary>
            /// Side currently building a capture, or -1 for none. A change of side restarts the
            /// hold timer.
            /// </summary>
            public int CapturingSide = -1;
        }

        /// <summary>
        /// State of the one running war: the zone, both gang names, the remaining tickets and all
        /// nodes of both sides.
        /// </summary>
        private sealed class War
        {
            public string Zone;
            public string SideAGang;
            public string SideBGang;
            public int TicketsA;
            public int TicketsB;
            public List<Node> Nodes = new List<Node>();
            public int StartMs;
            /// <summary>
            /// TryDeclare is the only place in the shown code that builds a War, and it always sets
            /// this to true.
            /// </summary>
            public bool PlayerIsSideA;
            /// <summary>
            /// Set by EndWar just before the record is dropped.
            /// </summary>
            public bool Ended;
        }

        // -------------------- GROUP HOSTILITY --------------------
        private static void EnsureWarGroups()
        {
            // The groups are created once per session and reused by every later war.
            if (_warGroupsWired) return;
            try
            {
                OutputArgument gAOut = new OutputArgument();
                // Creates a group by name and returns its handle through the output argument. The
                // same is done for side B below.
                Function.Call((Hash)0xF372BC22FCB88606, "OTB_WAR_A", gAOut);
                _warGroupA = gAOut.GetResult<int>();
                OutputArgument gBOut = new OutputArgument();
                Function.Call((Hash)0xF372BC22FCB88606, "OTB_WAR_B", gBOut);
                _warGroupB = gBOut.GetResult<int>();
                _warGroupsWired = true;
                try { OtbCrashTrail.Log("GangWar.groups.wired", "a=" + _warGroupA + " b=" + _warGroupB); } catch { }
            }
            catch { }
        }

        private static void SetWarHostility(bool hate)
        {
            // With a missing group there is nothing to set, so the call is a no-op.
            if (!_warGroupsWired || _warGroupA == 0 || _warGroupB == 0) return;
            try
            {
                uint hA = (uint)_warGroupA, hB = (uint)_warGroupB;
                int rel = hate ? REL_HATE : REL_NEUTRAL;
                // Relationships are set per direction, so both A→B and B→A are written with the
                // same value.
                Function.Call((Hash)0xBF25EB89375A37AD, rel, hA, hB);
                Function.Call((Hash)0xBF25EB89375A37AD, rel, hB, hA);
            }
            catch { }
        }

        // -------------------- API CALLED BY AgentDeath --------------------
        public static void NoteKillInZone(string gangKilled, string zoneCode)
        {
            // Kill reports are ignored entirely while the feature is off or no zone is known.
            if (!Enabled) return;
            if (string.IsNullOrEmpty(zoneCode)) return;
            try
            {
                // Kills during a running war are not recorded, so a new burst only builds up after
                // the war ends.
                if (_war != null) return;
                int now = Environment.TickCount;
                Queue<int> q;
                if (!_zoneKillTimes.TryGetValue(zoneCode, out q))
                {
                    q = new Queue<int>();
                    _zoneKillTimes[zoneCode] = q;
                }
                // The new time is queued first and stale entries are trimmed after it. For
                // example, with a burst of 4 and a window of 45000, kills at 0s, 10s, 30s, 50s and
                // 55s: at 50s the 0s entry is dropped, leaving 3; at 55s the 10s entry is exactly
                // 45000 old and stays, so the count reaches 4.
                q.Enqueue(now);
                while (q.Count > 0 && (now - q.Peek()) > KillBurstWindowMs) q.Dequeue();
                if (q.Count >= KillBurstToDeclare)
                {
                    // The queue is cleared before declaring, so a declaration that fails does not
                    // fire again on the very next kill.
                    q.Clear();
                    TryDeclare(zoneCode);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GangWar.note.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Called every frame. Most calls return at the throttle, so the real work runs at most
        /// once per TICK_MS.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // The war is frozen during surrender or sentence transitions. If those checks
                // throw, the tick goes ahead.
                if (OtbPoliceProtocol.IsSurrenderTransitionActive ||
                    OtbCriminalRecord.IsSentenceTransitionActive) return;
            }
            catch { }
            if (_war == null) return;
            int now = Environment.TickCount;
            // A zero stamp means no tick has run yet, so the first call after a declaration or a
            // Wipe runs at once. Subtracting TickCount values keeps the elapsed time correct
            // across wraparound in unchecked int arithmetic.
            if (_lastTickMs != 0 && (now - _lastTickMs) < TICK_MS) return;
            _lastTickMs = now;
            try
            {
                // The duration limit is checked before the dialog pause, so a war can still fizzle
                // out during a conversation.
                if ((now - _war.StartMs) > WarMaxDurationMs)
                {
                    try { UI.Notify("~y~The war fizzled out~s~ — too much smoke, nobody held the block."); } catch { }
                    EndWar(false, "duration");
                    return;
                }
                // While a conversation is active, drain, respawn and capture are skipped, but the
                // throttle stamp has already moved forward.
                try { if (PremiumLiveDialog.IsConversationActive()) return; } catch { }

                string here = CurrentZoneCode();

                // Drain runs first so that deaths are charged before respawn reads the tickets.
                // The end check runs last so it sees this tick's results.
                TickTicketDrain();
                TickRespawn();
                TickNodeCapture(here);
                CheckEndState();
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GangWar.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Hard teardown with no result. Unlike EndWar it neither hands over territory nor
        /// notifies; it also clears the kill history and the throttle stamp.
        /// </summary>
        public static void Wipe()
        {
            try { DespawnAll(); } catch { }
            try { ClearNodeWorld(); } catch { }
            try { SetWarHostility(false); } catch { }
            // The record is cleared only after the despawn and blip cleanup above, since both need
            // it.
            _war = null;
            try { _zoneKillTimes.Clear(); } catch { }
            _lastTickMs = 0;
            try { OtbCrashTrail.Log("GangWar.wipe", "war torn down"); } catch { }
        }

        public static void Reset() { Wipe(); }

        /// <summary>
        /// Reads the [GANG_WAR] section. If a read throws, values read before it are kept and the
        /// rest stay as they were.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            try
            {
                // ENABLED falls back to false, not to the current value. Every other key falls
                // back to the value already in memory.
                Enabled = ini.GetValue<bool>("GANG_WAR", "ENABLED", false);
                TicketsPerSide = ini.GetValue<int>("GANG_WAR", "TICKETS_PER_SIDE", TicketsPerSide);
                KillBurstToDeclare = ini.GetValue<int>("GANG_WAR", "KILL_BURST_TO_DECLARE", KillBurstToDeclare);
                KillBurstWindowMs = ini.GetValue<int>("GANG_WAR", "KILL_BURST_WINDOW_MS", KillBurstWindowMs);
                NodesPerSide = ini.GetValue<int>("GANG_WAR", "NODES_PER_SIDE", NodesPerSide);
                MaxAlivePerNode = ini.GetValue<int>("GANG_WAR", "MAX_ALIVE_PER_NODE", MaxAlivePerNode);
                NodeCaptureRadius = ini.GetValue<float>("GANG_WAR", "NODE_CAPTURE_RADIUS", NodeCaptureRadius);
                NodeHoldMs = ini.GetValue<int>("GANG_WAR", "NODE_HOLD_MS", NodeHoldMs);
                MaxAliveTotal = ini.GetValue<int>("GANG_WAR", "MAX_ALIVE_TOTAL", MaxAliveTotal);
                WarMaxDurationMs = ini.GetValue<int>("GANG_WAR", "WAR_MAX_DURATION_MS", WarMaxDurationMs);
            }
            catch { }
        }

        // -------------------- DECLARATION --------------------
        private static void TryDeclare(string zoneCode)
        {
            // Each check below drops the declaration silently. The zone must have an owner that is
            // not the player's faction, must not already be player-captured, and must yield a
            // usable centre.
            try
            {
                if (_war != null) return;
                if (string.IsNullOrEmpty(zoneCode)) return;
                string playerFaction = PlayerSet();
                if (string.IsNullOrEmpty(playerFaction)) return;
                string zoneOwner = OtbGangTerritory.ZoneOwnerGang(zoneCode);
                if (string.IsNullOrEmpty(zoneOwner)) return;
                // The gang names are compared without regard to case, so "Ballas" and "ballas"
                // count as the same faction.
                if (string.Equals(zoneOwner, playerFaction, StringComparison.OrdinalIgnoreCase)) return;
                if (OtbBlockTakeover.IsPlayerCaptured(zoneCode)) return;
                Vector3 center = ZoneCenterFor(zoneCode);
                // ZoneCenterFor returns Vector3.Zero when it cannot find a centre, so a zero
                // result ends the attempt.
                if (center == Vector3.Zero) return;

                // The groups must exist before any combatant spawns, because SpawnCombatant
                // assigns bodies to them.
                EnsureWarGroups();

                War w = new War
                {
                    Zone = zoneCode,
                    SideAGang = playerFaction,
                    SideBGang = zoneOwner,
                    TicketsA = TicketsPerSide,
                    TicketsB = TicketsPerSide,
                    StartMs = Environment.TickCount,
                    PlayerIsSideA = true
                };

                // Side A nodes ring the player's position. If the player cannot be read, they fall
                // back to the zone centre.
                Vector3 playerPos = center;
                try
                {
                    Ped pc = LSL.player?.Character;
                    if (pc != null && pc.Exists()) playerPos = pc.Position;
                }
                catch { }

                // At least one pair is always placed, even when NodesPerSide is 0 or negative.
                // Nodes are added alternately A, B, A, B. With the default of 2, A nodes sit at
                // radii 10 and 16 around the player and B nodes at 14 and 22 around the centre.
                for (int i = 0; i < Math.Max(1, NodesPerSide); i++)
                {
                    w.Nodes.Add(new Node
                    {
                        Pos = RingPos(playerPos, 10f + i * 6f, i * 1.7f),
                        Owner = 0
                    });
                    w.Nodes.Add(new Node
                    {
                        Pos = RingPos(center, 14f + i * 8f, 3.1f + i * 1.7f),
                        Owner = 1
                    });
                }

                // The record is published before the hostility and blip calls, because
                // EnsureNodeBlips returns early while _war is null.
                _war = w;
                SetWarHostility(true);
                EnsureNodeBlips();

                string hood = SafeHood(zoneCode);
                try { UI.Notify("~r~WAR DECLARED~s~ — " + playerFaction + " vs " + zoneOwner +
                                 " over " + hood + ". Drain their reinforcements + hold the spawns. " +
                                 TicketsPerSide + " bodies each side."); } catch { }
                try {
                    string detail = "WAR: " + playerFaction + " vs " + zoneOwner + " — " + hood;
                    Function.Call(Hash.BEGIN_TEXT_COMMAND_PRINT, "STRING");
                    Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, detail);
                    Function.Call(Hash.END_TEXT_COMMAND_PRINT, 5000, true);
                } catch { }
                try { OtbCrashTrail.Danger("GangWar.declare", zoneCode + " " + playerFaction + " vs " + zoneOwner); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GangWar.declare.ex", ex.Message); } catch { } }
        }

        // -------------------- TICK STEPS --------------------
        private static void TickTicketDrain()
        {
            // A body that has died or vanished is removed from its node's list and costs one
            // ticket to the side that owns the node at that moment. Tickets never go below zero.
            if (_war == null) return;
            try
            {
                foreach (Node n in _war.Nodes)
                {
                    if (n == null || n.LiveHandles == null) continue;
                    // The loop walks backwards so that RemoveAt does not skip the next handle.
                    for (int i = n.LiveHandles.Count - 1; i >= 0; i--)
                    {
                        int h = n.LiveHandles[i];
                        bool alive = false;
                        try
                        {
                            Entity ent = Entity.FromHandle(h);
                            Ped p = ent as Ped;
                            if (p != null && p.Exists())
                            {
                                bool exists = false;
                                // A body counts as alive only if the wrapper says it exists, the
                                // native check confirms it, and it is not dead. Any exception
                                // counts as not alive.
                                try { exists = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, (Entity)p); }
                                catch { }
                                if (exists && !p.IsDead) alive = true;
                            }
                        }
                        catch { }
                        if (!alive)
                        {
                            n.LiveHandles.RemoveAt(i);
                            if (n.Owner == 0) { if (_war.TicketsA > 0) _war.TicketsA--; }
                            else { if (_war.TicketsB > 0) _war.TicketsB--; }
                        }
                    }
                }
            }
            catch { }
        }

        private static void TickRespawn()
        {
            // At most one combatant is spawned per tick, at the first eligible node in list order.
            // Earlier nodes, beginning with the first A node, therefore get priority.
            if (_war == null) return;
            try
            {
                int aliveTotal = CountAlive();
                // For example, with MaxAliveTotal 6 and 6 live bodies, nothing spawns this tick.
                if (aliveTotal >= MaxAliveTotal) return;

                foreach (Node n in _war.Nodes)
                {
                    if (n == null) continue;
                    int side = n.Owner;
                    int tkt = side == 0 ? _war.TicketsA : _war.TicketsB;
                    if (tkt <= 0) continue;
                    // The per-node cap counts handles still on the list. Dead ones are only
                    // removed by the drain step earlier in the tick.
                    if (n.LiveHandles.Count >= MaxAlivePerNode) continue;
                    if (CountAlive() >= MaxAliveTotal) break;
                    // Nodes more than 220 m from the player never reinforce.
                    if (!NodeNearPlayer(n, 220f)) continue;

                    // If the shared spawn quota refuses, this tick's respawn stops entirely
                    // instead of trying other nodes.
                    if (!OtbSpawnQuota.TryClaim("gangwar")) return;
                    string sideName = side == 0 ? _war.SideAGang : _war.SideBGang;
                    Ped sp = SpawnCombatant(PickModel(sideName), n.Pos, side);
                    if (sp != null) { try { n.LiveHandles.Add(sp.Handle); } catch { } }
                    // The method returns after one attempt, even when SpawnCombatant gave back
                    // null.
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Capture needs a node with no live bodies on its own list. It then needs either the
        /// player standing on a node that side A does not own, or any live body of the opposing
        /// side within NodeCaptureRadius.
        /// </summary>
        private static void TickNodeCapture(string here)
        {
            if (_war == null) return;
            try
            {
                int now = Environment.TickCount;
                Vector3 playerPos = Vector3.Zero;
                bool playerOk = false;
                try {
                    Ped pc = LSL.player?.Character;
                    if (pc != null && pc.Exists() && !pc.IsDead) { playerPos = pc.Position; playerOk = true; }
                } catch { }

                foreach (Node n in _war.Nodes)
                {
                    if (n == null) continue;
                    int alive = CountLiveAtNode(n);
                    // Any live body tracked at the node blocks capture and resets progress,
                    // wherever that body actually stands.
                    if (alive > 0)
                    {
                        n.CaptureStartMs = 0;
                        n.CapturingSide = -1;
                        continue;
                    }

                    // The player takes precedence. Only if the player does not qualify are the
                    // opposing side's bodies checked.
                    int capturingSide = -1;
                    if (playerOk && _war.PlayerIsSideA && n.Owner != 0 &&
                        playerPos.DistanceTo(n.Pos) <= NodeCaptureRadius)
                    {
                        capturingSide = 0;
                    }
                    else
                    {
                        // The capturer is always the side that does not own the node, so a node
                        // can never be captured by its own owner.
                        int other = n.Owner == 0 ? 1 : 0;
                        if (NodeHeldBySide(n, other)) capturingSide = other;
                    }
                    if (capturingSide < 0)
                    {
                        n.CaptureStartMs = 0;
                        n.CapturingSide = -1;
                        continue;
                    }
                    // The first tick that qualifies only starts the timer. For example, with
                    // NodeHoldMs 6000 and ticks 2500 apart: start at t, then t+2500 and t+5000 are
                    // too early, and the node flips at t+7500.
                    if (n.CapturingSide != capturingSide)
                    {
                        n.CapturingSide = capturingSide;
                        n.CaptureStartMs = now;
                        continue;
                    }
                    // A tick in which nobody qualifies has already reset progress above, so the
                    // hold must run without a gap.
                    if ((now - n.CaptureStartMs) < NodeHoldMs) continue;
                    FlipNode(n, capturingSide);
                }
            }
            catch { }
        }

        /// <summary>
        /// Switches ownership and clears capture state. Bodies already on the node's list stay
        /// there.
        /// </summary>
        private static void FlipNode(Node node, int newOwner)
        {
            try
            {
                // From now on respawns at this node use the new owner's tickets and gang models,
                // and deaths here are charged to the new owner.
                node.Owner = newOwner;
                node.CaptureStartMs = 0;
                node.CapturingSide = -1;
                RefreshNodeBlip(node);
                if (newOwner == 0)
                {
                    try { UI.Notify("~g~Spawn taken~s~ — that block's reinforcements are cut off here."); } catch { }
                }
                else
                {
                    try { UI.Notify("~r~They took a spawn back~s~ — frontline's slipping."); } catch { }
                }
                try { OtbCrashTrail.Log("GangWar.node.flip", "owner=" + newOwner); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// A side is exhausted only when all three hold: no tickets left, no live bodies at its
        /// nodes, and no nodes owned. Nodes are never removed, so a side must lose every spawn to
        /// the other side before it can be exhausted.
        /// </summary>
        private static void CheckEndState()
        {
            if (_war == null) return;
            try
            {
                bool aDone = _war.TicketsA <= 0 && SideAlive(0) == 0 && NodesOwnedBy(0) == 0;
                bool bDone = _war.TicketsB <= 0 && SideAlive(1) == 0 && NodesOwnedBy(1) == 0;
                // When side B runs out, the win goes to the player only if the player is side A.
                if (bDone && !aDone) { EndWar(_war.PlayerIsSideA, "sideB_exhausted"); return; }
                if (aDone && !bDone) { EndWar(false, "sideA_exhausted"); return; }
                if (aDone && bDone) { EndWar(false, "mutual"); return; }
            }
            catch { }
        }

        /// <summary>
        /// Ends the war: it cleans up the world, and on a player win hands the zone to side A's
        /// gang. The finally block clears the record even if a step throws.
        /// </summary>
        private static void EndWar(bool playerWon, string reason)
        {
            if (_war == null) return;
            try
            {
                // The record is kept in a local so that names and the zone stay readable for the
                // messages after cleanup.
                War w = _war;
                w.Ended = true;
                string hood = SafeHood(w.Zone);

                // Cleanup runs while _war is still set, because these helpers return early when it
                // is null.
                DespawnAll();
                ClearNodeWorld();
                SetWarHostility(false);

                // Territory is handed over through OtbBlockTakeover only on a win for side A.
                // Territory blips are then cleared.
                if (playerWon && w.PlayerIsSideA)
                {
                    try { OtbBlockTakeover.ImportCaptured(w.Zone, w.SideAGang); } catch { }
                    try { OtbGangTerritory.ClearTerritoryBlips(); } catch { }
                    try { UI.Notify("~g~WAR WON:~s~ " + hood + " flies " + w.SideAGang +
                                     " now. They're out of bodies."); } catch { }
                    try
                    {
                        string detail = hood + " is yours — " + w.SideAGang + " UP";
                        Function.Call(Hash.BEGIN_TEXT_COMMAND_PRINT, "STRING");
                        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, detail);
                        Function.Call(Hash.END_TEXT_COMMAND_PRINT, 5000, true);
                    }
                    catch { }
                }
                else
                {
                    try { UI.Notify("~r~WAR OVER:~s~ " + w.SideBGang + " held " + hood + ". Fall back."); } catch { }
                }
                try { OtbCrashTrail.Danger("GangWar.end", w.Zone + " won=" + playerWon + " reason=" + reason); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GangWar.end.ex", ex.Message); } catch { } }
            finally { _war = null; }
        }

        // -------------------- SPAWN + NODE HELPERS --------------------
        private static Ped SpawnCombatant(string model, Vector3 pos, int side)
        {
            try
            {
                // Returns null without spawning when the model name is empty or the model is not
                // yet loaded. A load request is issued for a later attempt.
                if (string.IsNullOrEmpty(model)) return null;
                Model m = new Model(model);
                // Not loaded means a request with a 1500 ms wait and then null; the next respawn
                // tick can succeed once the model is resident.
                if (!m.IsLoaded)
                {
                    try { m.Request(1500); } catch { }
                    return null;
                }
                Vector3 spawnPos = pos;
                try
                {
                    OutputArgument oaZ = new OutputArgument();
                    Function.Call(Hash.GET_SAFE_COORD_FOR_PED,
                        pos.X, pos.Y, pos.Z, true, oaZ, 16);
                    Vector3 z = oaZ.GetResult<Vector3>();
                    // The safe coordinate is used only if it is non-zero and within 12 m of the
                    // node. Otherwise the raw node position is used.
                    if (z != Vector3.Zero && z.DistanceTo(pos) <= 12f) spawnPos = z;
                }
                catch { }
                Ped p = World.CreatePed(m, spawnPos, 0f);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (p == null) return null;
                // The body is made persistent so it stays while the war tracks it. DespawnAll
                // later deletes or releases it.
                try { p.IsPersistent = true; } catch { }

                string gangForDrip = side == 0 ? _war?.SideAGang : _war?.SideBGang;
                try { OtbPedRealism.RandomizeOutfit(p); } catch { }
                try { OtbPedRealism.SetRandomAmbientVoice(p, true); } catch { }
                // Clothing, voice and gang look are applied one by one, each wrapped so that a
                // failure skips only that step.
                try { OtbGangDrip.ApplyTo(p, gangForDrip); } catch { }

                try { Function.Call(Hash.GIVE_WEAPON_TO_PED,  p, WEAPON_PISTOL, 200, false, true); }
                catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); }
                catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_RANGE, p, 2); }
                catch { }
                try { OtbThreatTier.Apply(p, OtbThreatTier.Tier.GangSeasoned); }
                catch { }

                // Placing each side in its own group is what lets SetWarHostility turn the fight
                // on and off between A and B.
                try
                {
                    if (side == 0) Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p, (uint)_warGroupA);
                    else Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p, (uint)_warGroupB);
                }
                catch { }

                if (side == 1)
                {
                    try { OtbFactionRel.MakeCopHuntedAttacker(p); }
                    catch { }
                }

                // A target is chosen once, at spawn. After that the body follows its combat task.
                TaskOntoNearestEnemy(p, side);
                return p;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("GangWar.spawn.ex", ex.Message); } catch { }
                return null;
            }
        }

        /// <summary>Fight the nearest live enemy; with none around, a rival goes after the player
        /// and a crew member fights hated targets nearby.</summary>
        private static void TaskOntoNearestEnemy(Ped p, int side)
        {
            // The nearest enemy is found by straight-line distance among live bodies at nodes
            // owned by the other side, judged by each node's current owner.
            try
            {
                if (_war == null || p == null || !p.Exists()) return;
                Vector3 myPos = p.Position;
                Ped best = null;
                float bestD = float.MaxValue;
                foreach (Node n in _war.Nodes)
                {
                    // Nodes owned by the spawning body's own side are skipped, so only the
                    // opposing side's bodies are considered.
                    if (n == null || n.Owner == side) continue;
                    foreach (int h in n.LiveHandles)
                    {
                        try
                        {
                            Entity e = Entity.FromHandle(h);
                            Ped q = e as Ped;
                            if (q == null || !q.Exists() || q.IsDead) continue;
                            float d = q.Position.DistanceTo(myPos);
                            if (d < bestD) { bestD = d; best = q; }
                        }
                        catch { }
                    }
                }
                // The -1 passed as the second argument of FightAgainst.
                if (best != null)
                {
                    try { p.Task.FightAgainst(best, -1); } catch { }
                    return;
                }

                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null || !player.Exists()) return;

                // With no enemy body around, a rival goes through the gang intent system at the
                // player's position and a crew member fights any hated targets in range.
                if (side == 1)
                {
                    try { OtbGangIntent.Register(p, _war.SideBGang, player.Position); }
                    catch { }
                }
                else
                {
                    try { Function.Call(Hash.TASK_COMBAT_HATED_TARGETS_AROUND_PED, p, 220f, 0); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Releases every tracked body and then empties each node's list, so later counts start
        /// from zero.
        /// </summary>
        private static void DespawnAll()
        {
            if (_war == null) return;
            try
            {
                Vector3 playerPos = Vector3.Zero;
                bool playerOk = false;
                try {
                    Ped pc = LSL.player?.Character;
                    if (pc != null && pc.Exists()) { playerPos = pc.Position; playerOk = true; }
                }
                catch { }

                foreach (Node n in _war.Nodes)
                {
                    if (n == null || n.LiveHandles == null) continue;
                    foreach (int h in n.LiveHandles)
                    {
                        try
                        {
                            Entity e = Entity.FromHandle(h);
                            Ped p = e as Ped;
                            if (p == null || !p.Exists()) continue;
                            bool exists = false;
                            try { exists = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, (Entity)p); }
                            catch { }
                            if (!exists) continue;
                            float dist = 9999f;
                            if (playerOk)
                            {
                                try { dist = p.Position.DistanceTo(playerPos); }
                                catch { }
                            }
                            // Bodies within 120 m of the player are deleted outright, with release
                            // as the fallback if deletion throws. Farther ones, or all of them
                            // when the player cannot be read, are released to the game.
                            if (dist > 120f)
                            {
                                try { p.MarkAsNoLongerNeeded(); } catch { }
                            }
                            else
                            {
                                try { p.Delete(); }
                                catch { try { p.MarkAsNoLongerNeeded(); } catch { } }
                            }
                        }
                        catch { }
                    }
                    n.LiveHandles.Clear();
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("GangWar.despawn.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Creates a short-range blip for each node that has none yet. The value passed for colour
        /// depends on the owner: 3 for side A nodes and 1 for side B nodes.
        /// </summary>
        private static void EnsureNodeBlips()
        {
            if (_war == null) return;
            try
            {
                // During surrender or sentence transitions no blips are created.
                if (OtbPoliceProtocol.IsSurrenderTransitionActive ||
                    OtbCriminalRecord.IsSentenceTransitionActive) return;
            }
            catch { }
            try
            {
                foreach (Node n in _war.Nodes)
                {
                    if (n == null || n.BlipHandle != 0) continue;
                    try
                    {
                        Blip b = World.CreateBlip(n.Pos);
                        if (b != null)
                        {
                            try { Function.Call((Hash)0xDF735600A4696DAF, b, 84); } catch { }
                            try { Function.Call((Hash)0x03D7FB09E75D6B7E, b, n.Owner == 0 ? 3 : 1); } catch { }
                            try { b.IsShortRange = true; } catch { }
                            try { b.Scale = 0.8f; } catch { }
                            n.BlipHandle = b.Handle;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-applies the owner-based colour value after a flip. It only updates an existing blip
        /// and never creates one.
        /// </summary>
        private static void RefreshNodeBlip(Node node)
        {
            if (node == null) return;
            try
            {
                if (OtbPoliceProtocol.IsSurrenderTransitionActive ||
                    OtbCriminalRecord.IsSentenceTransitionActive) return;
            }
            catch { }
            try
            {
                if (node.BlipHandle == 0) return;
                try { Function.Call((Hash)0x03D7FB09E75D6B7E, node.BlipHandle, node.Owner == 0 ? 3 : 1); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Deletes every node blip by its stored handle and zeroes the handle, so a later
        /// EnsureNodeBlips would create fresh ones.
        /// </summary>
        private static void ClearNodeWorld()
        {
            if (_war == null) return;
            try
            {
                foreach (Node n in _war.Nodes)
                {
                    if (n == null || n.BlipHandle == 0) continue;
                    try { new Blip(n.BlipHandle).Delete(); }
                    catch { }
                    n.BlipHandle = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Live bodies across all nodes, taking death and existence into account. Stale handles
        /// still on the lists are not counted.
        /// </summary>
        private static int CountAlive()
        {
            int c = 0;
            if (_war == null) return 0;
            try
            {
                foreach (Node n in _war.Nodes)
                {
                    if (n == null || n.LiveHandles == null) continue;
                    c += CountLiveAtNode(n);
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Live bodies at nodes currently owned by the given side.
        /// </summary>
        private static int SideAlive(int side)
        {
            int c = 0;
            if (_war == null) return 0;
            try
            {
                foreach (Node n in _war.Nodes)
                {
                    if (n == null || n.Owner != side) continue;
                    c += CountLiveAtNode(n);
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Counts handles whose ped still exists and is not dead. Returns 0 for a null node or
        /// list.
        /// </summary>
        private static int CountLiveAtNode(Node node)
        {
            int c = 0;
            if (node == null || node.LiveHandles == null) return 0;
            foreach (int h in node.LiveHandles)
            {
                try
                {
                    Entity e = Entity.FromHandle(h);
                    Ped p = e as Ped;
                    if (p != null && p.Exists() && !p.IsDead) c++;
                }
                catch { }
            }
            return c;
        }

        /// <summary>
        /// Node count by current owner. Together the two sides always add up to the total node
        /// count, because Owner is only ever set to 0 or 1.
        /// </summary>
        private static int NodesOwnedBy(int side)
        {
            int c = 0;
            if (_war == null) return 0;
            foreach (Node n in _war.Nodes)
                if (n != null && n.Owner == side) c++;
            return c;
        }

        /// <summary>
        /// True if any live body from any node owned by the given side stands within
        /// NodeCaptureRadius of the target node.
        /// </summary>
        private static bool NodeHeldBySide(Node node, int side)
        {
            if (_war == null) return false;
            try
            {
                foreach (Node n in _war.Nodes)
                {
                    if (n == null || n.Owner != side) continue;
                    foreach (int h in n.LiveHandles)
                    {
                        try
                        {
                            Entity e = Entity.FromHandle(h);
                            Ped p = e as Ped;
                            if (p == null || !p.Exists() || p.IsDead) continue;
                            if (p.Position.DistanceTo(node.Pos) <= NodeCaptureRadius) return true;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// False when the player cannot be read, so no node reinforces without a player.
        /// </summary>
        private static bool NodeNearPlayer(Node node, float radius)
        {
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc == null || !pc.Exists()) return false;
                return pc.Position.DistanceTo(node.Pos) <= radius;
            }
            catch { return false; }
        }

        /// <summary>
        /// Picks a random model from the gang's pool, with a fixed model as the fallback.
        /// </summary>
        private static string PickModel(string gang)
        {
            string[] pool = ModelPoolForGang(gang);
            if (pool == null || pool.Length == 0) return "g_m_y_ballaeast_01";
            return pool[_rng.Next(pool.Length)];
        }

        private static string[] ModelPoolForGang(string gangName)
        {
            // The name is lowercased, so matching ignores case. A null name becomes empty and gets
            // the default pool.
            switch ((gangName ?? "").ToLowerInvariant())
            {
                case "ballas": return new string[] { "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01" };
                case "families": return new string[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "vagos": return new string[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "marabunta":
                case "marabunta grande": return new string[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" };
                case "aztecas": return new string[] { "g_m_y_azteca_01" };
                case "18th street gang": return new string[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02" };
                case "lost":
                case "the lost mc": return new string[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" };
                case "triads": return new string[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02" };
                default: return new string[] { "g_m_y_ballaeast_01" };
            }
        }

        /// <summary>
        /// Returns a point at the given radius around the centre on the same height.
        /// </summary>
        private static Vector3 RingPos(Vector3 center, float radius, float angleSeed)
        {
            try
            {
                // The random term spans a full turn, so the direction is random whatever the seed.
                // Only the radius is fixed.
                float a = angleSeed + (float)(_rng.NextDouble() * Math.PI * 2.0);
                return center + new Vector3(
                    (float)Math.Cos(a) * radius,
                    (float)Math.Sin(a) * radius,
                    0f);
            }
            catch { return center; }
        }

        // -------------------- LOCATION HELPERS --------------------
        private static Vector3 ZoneCenterFor(string zoneCode)
        {
            try
            {
                Vector3 anchor;
                // The territory anchor is preferred. Otherwise the player's position is used, but
                // only if the player is currently inside that same zone.
                if (OtbGangTerritory.TryGetTerritoryAnchor(zoneCode, out anchor)) return anchor;
                Ped p = LSL.player?.Character;
                if (p != null && p.Exists())
                {
                    Vector3 pp = p.Position;
                    string here = "";
                    try
                    {
                        here = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pp.X, pp.Y, pp.Z) ?? "";
                    }
                    catch { }
                    if (string.Equals(here, zoneCode, StringComparison.OrdinalIgnoreCase)) return pp;
                }
            }
            catch { }
            // Vector3.Zero signals "no centre", and TryDeclare checks for it.
            return Vector3.Zero;
        }

        /// <summary>
        /// Returns an empty string when there is no faction or the read fails. TryDeclare treats
        /// that as no player side.
        /// </summary>
        private static string PlayerSet()
        {
            try { return OtbPlayerGang.PlayerUmbrellaFaction ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Falls back to the raw code, or an empty string for null, if the readable-name lookup
        /// throws.
        /// </summary>
        private static string SafeHood(string code)
        {
            try { return OtbGangTerritory.HumanZoneName(code); }
            catch { return code ?? ""; }
        }

        /// <summary>
        /// Zone code at the player's position, or an empty string when there is no player or the
        /// call fails.
        /// </summary>
        private static string CurrentZoneCode()
        {
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc == null || !pc.Exists()) return "";
                Vector3 p = pc.Position;
                return Function.Call<string>(Hash.GET_NAME_OF_ZONE, p.X, p.Y, p.Z) ?? "";
            }
            catch { return ""; }
        }
    }
}
