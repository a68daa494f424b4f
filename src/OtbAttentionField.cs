using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Sprint 2 / Phase P5 — Attention magnet: shared "interesting" points;
    /// nearby NPCs glance toward them with a per-ped cooldown. A point can
    /// be a world vector (e.g., scene position of a recent kill/robbery) OR
    /// a live entity (player or another NPC).
    ///
    /// Hard exclusions:
    ///   - Peds currently in vehicles
    ///   - Peds fleeing, ragdolled or injured
    ///   - Peds currently in active combat (avoid breaking aggression)
    ///   - The locked speaker of a live dialog
    /// </summary>
    internal static class OtbAttentionField
    {
        // ------------------------------------------------------------------
        // Public surface
        // ------------------------------------------------------------------
        public static bool Enabled = true;

        /// <summary>
        /// For entity points, Position stays Vector3.Zero. The location is resolved live from
        /// EntityHandle each time it is used.
        /// </summary>
        public sealed class AttentionPoint
        {
            public Vector3 Position;        // last known world position
            public int EntityHandle;         // 0 if static point
            public float Weight;             // drop-in attractiveness
            public int ExpiresAtMs;          // when this point lapses
            public string Reason;            // why (diag + crash trail clarity)
            /// <summary>
            /// This radius also scales the distance falloff in PickPointForPed.
            /// </summary>
            public float MaxLookRadius;      // skip peds further than this from the point
        }

        /// <summary>
        /// Always read or changed under _pointsLock. Tick code takes a copy before scoring.
        /// </summary>
        private static readonly List<AttentionPoint> _points = new List<AttentionPoint>();
        private static readonly object _pointsLock = new object();

        // Producer-side queue: many threads call RegisterPoint and dedupe
        // MUST happen on one thread. Producers enqueue, Tick() drains under
        // the lock.
        private static readonly ConcurrentQueue<AttentionPoint> _inbox = new ConcurrentQueue<AttentionPoint>();

        /// <summary>
        /// Ticks are gated on Environment.TickCount, so at most one pass runs every 1.2 s.
        /// </summary>
        private const int TICK_GAP_MS = 1200;
        private const float SCAN_RADIUS = 35f;
        private const int MAX_POINTS = 10;
        private const int MAX_PULSES_PER_TICK = 8;
        /// <summary>
        /// Once 15 ms have passed inside a tick, ped processing stops and the remaining peds wait
        /// for the next tick.
        /// </summary>
        private const int PER_TICK_BUDGET_MS = 15;
        private const int LOOK_DURATION_MS = 1800;
        private const int PED_LOOK_COOLDOWN_MS = 4000; // same ped can't re-snap for 4s

        /// <summary>
        /// Handle → TickCount of that ped's last successful glance. Only OnTick touches it, so it
        /// has no lock.
        /// </summary>
        private static readonly Dictionary<int, int> _pedLastLookAtMs = new Dictionary<int, int>();
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// Shared generator. It is used only from OnTick, so it is never hit concurrently.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount ^ 0x5E1F);

        private static bool _canonSubscribed = false;
        /// <summary>
        /// Lazy bootstrap: subscribe to OtbCanon facts so every Kill /
        /// Robbery / Detective / raid / block event becomes an attention
        /// magnet at the scene. Lazy because OnTick is the natural first
        /// call site (the field is alive only in main-thread gameplay; canon
        /// may exist before the world does).
        /// </summary>
        private static void EnsureCanonSubscribed()
        {
            if (_canonSubscribed) return;
            // The flag is set before subscribing. A failed Subscribe is logged once and never
            // retried, and a handler is never added twice.
            _canonSubscribed = true;
            try
            {
                OtbCanon.Subscribe(new OtbCanon.FactHandler(delegate (OtbCanon.Fact f)
                {
                    if (f == null) return;
                    // Only register fact-events with a real world position.
                    if (f.ScenePos == GTA.Math.Vector3.Zero) return;
                    float weight;
                    int ttl;
                    // Only a fact strong enough to be remembered becomes a
                    // visible attention magnet; everything else stays local.
                    switch (f.Kind)
                    {
                        // Weights of 2.0 and above mean every canon point is strong enough to
                        // publish gaze shifts in ApplyLookAt.
                        case OtbCanon.FactKind.Kill:        weight = 3.5f; ttl = 45000; break;
                        case OtbCanon.FactKind.Robbery:     weight = 2.0f; ttl = 25000; break;
                        case OtbCanon.FactKind.Detective:   weight = 2.5f; ttl = 35000; break;
                        case OtbCanon.FactKind.FederalRaid: weight = 4.0f; ttl = 60000; break;
                        case OtbCanon.FactKind.BlockEvent:  weight = 2.0f; ttl = 30000; break;
                        default: return;
                    }
                    // Canon points reach 70 m, wider than the default 60 m look radius.
                    RegisterPoint(f.ScenePos, weight, ttl,
                                  "canon_" + f.Kind.ToString(), 70f);
                }));
            }
            catch (Exception bootEx) { try { OtbCrashTrail.Log("Attention.canonSub.ex", bootEx.Message); } catch { } }
        }

        /// <summary>
        /// Register an attention point at a world position with TTL. Thread-safe
        /// (enqueues into a lock-free ConcurrentQueue) and may be called from any
        /// thread. The drain happens on the attention tick on the main thread.
        /// </summary>
        public static void RegisterPoint(Vector3 pos, float weight, int ttlMs, string reason = "",
                                          float maxLookRadius = 60f)
        {
            if (!Enabled) return;
            try
            {
                // Expiry is fixed at enqueue time, not at drain time. A ttl below 500 is raised to
                // 500 ms, and weight is floored at 0.1, so every point scores above zero.
                _inbox.Enqueue(new AttentionPoint
                {
                    Position = pos,
                    EntityHandle = 0,
                    Weight = Math.Max(0.1f, weight),
                    ExpiresAtMs = Environment.TickCount + Math.Max(500, ttlMs),
                    Reason = reason ?? "",
                    MaxLookRadius = maxLookRadius
                });
            }
            catch { }
        }

        /// <summary>
        /// Register an attention point tied to a live entity (player or NPC).
        /// Thread-safe (lock-free enqueue); may be called from any thread.
        /// </summary>
        public static void RegisterEntity(int entityHandle, float weight, int ttlMs, string reason = "",
                                           float maxLookRadius = 60f)
        {
            // Handle 0 marks static points in dedupe and picking, so it cannot also name an
            // entity.
            if (!Enabled || entityHandle == 0) return;
            try
            {
                _inbox.Enqueue(new AttentionPoint
                {
                    Position = Vector3.Zero,
                    EntityHandle = entityHandle,
                    Weight = Math.Max(0.1f, weight),
                    ExpiresAtMs = Environment.TickCount + Math.Max(500, ttlMs),
                    Reason = reason ?? "",
                    MaxLookRadius = maxLookRadius
                });
            }
            catch { }
        }

        /// <summary>
        /// Periodic tick, called from the main gameplay loop. Drains pending
        /// registrations, culls expired points, then for up to N peds per tick
        /// decides whether to emit a look-at pulse. Bounded by per-tick budget.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            EnsureCanonSubscribed();
            int nowT = Environment.TickCount;
            // The subtraction tolerates TickCount wraparound. The stamp is set before the work, so
            // a throwing tick still waits the full gap.
            if (_lastTickAtMs != 0 && nowT - _lastTickAtMs < TICK_GAP_MS) return;
            _lastTickAtMs = nowT;
            int start = nowT;
            try
            {
                // Draining comes before culling, so a point that expired while queued is dropped
                // in the same tick.
                DrainInbox(nowT);
                CullExpired(nowT);

                // Auto-register the player as an attention magnet while they
                // stand in a hot zone, so the block feels alive around them.
                try { AutoRegisterPlayerInHotZone(); } catch { }

                if (_points.Count == 0) return;

                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                // Without a live player character, no ped is pulsed. Points stay registered until
                // they expire.
                if (player == null || !player.Exists()) return;

                // Pick top points by weight (snapshot, release lock quickly).
                List<AttentionPoint> snapshot;
                // The list is copied under the lock and sorted outside it. The descending order
                // sets the walk order for the cumulative roll in PickPointForPed.
                lock (_pointsLock) { snapshot = new List<AttentionPoint>(_points); }
                snapshot.Sort(delegate(AttentionPoint a, AttentionPoint b)
                {
                    return b.Weight.CompareTo(a.Weight);
                });

                // Sample peds within SCAN_RADIUS. Capped to MAX_PULSES_PER_TICK.
                Ped[] nearby = OtbNearbyCache.GetCached(SCAN_RADIUS);
                if (nearby == null) return;

                int pulsed = 0;
                foreach (Ped p in nearby)
                {
                    // Checked before each ped, so one ped may run past the 15 ms mark, but no
                    // further ped starts.
                    if ((Environment.TickCount - start) > PER_TICK_BUDGET_MS) break;
                    if (pulsed >= MAX_PULSES_PER_TICK) break;

                    // Skip ineligible peds.
                    if (!IsLookableNow(p)) continue;
                    int h = 0;
                    try { h = p.Handle; } catch { continue; }
                    if (h == 0) continue;

                    // Per-ped cooldown check.
                    int lastAt;
                    // A ped with no entry has never glanced and is eligible immediately.
                    if (_pedLastLookAtMs.TryGetValue(h, out lastAt))
                    {
                        if (nowT - lastAt < PED_LOOK_COOLDOWN_MS) continue;
                    }

                    // Pick the best point for this ped: weight is the
                    // dominant scorer; distance-falloff is also applied.
                    AttentionPoint pt = PickPointForPed(snapshot, p);
                    if (pt == null) continue;

                    if (ApplyLookAt(p, pt))
                    {
                        // The cooldown is stamped only when a look task was issued. A ped whose
                        // pick failed can try again next tick.
                        _pedLastLookAtMs[h] = nowT;
                        pulsed++;
                    }
                }

                // Prune _pedLastLookAtMs occasionally — peds despawn.
                if ((nowT & 0xFFF) < TICK_GAP_MS) // every ~few ticks
                {
                    List<int> dead = new List<int>();
                    foreach (KeyValuePair<int, int> kv in _pedLastLookAtMs)
                        if ((nowT - kv.Value) > 60000) dead.Add(kv.Key);
                    foreach (int h in dead) _pedLastLookAtMs.Remove(h);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Attention.tick.ex", ex.Message); } catch { } }
        }

        // ------------------------------------------------------------------
        // Internal — registration dedup (post-drain) + TTL cull + point picking
        // ------------------------------------------------------------------
        private static void DrainInbox(int now)
        {
            AttentionPoint p;
            while (_inbox.TryDequeue(out p))
            {
                lock (_pointsLock)
                {
                    // Each dequeued point either merges into an existing point or is added. The
                    // lock is taken per item, so readers are never blocked for the whole drain.
                    bool dupHit = false;
                    foreach (AttentionPoint q in _points)
                    {
                        // Entity points merge by handle. The merged point keeps the later expiry
                        // and the higher weight, and takes the newest reason.
                        if (p.EntityHandle != 0 && q.EntityHandle == p.EntityHandle)
                        {
                            q.ExpiresAtMs = Math.Max(q.ExpiresAtMs, p.ExpiresAtMs);
                            q.Weight = Math.Max(q.Weight, p.Weight);
                            q.Reason = p.Reason;
                            dupHit = true;
                            break;
                        }
                        // Static points within 3 m of each other merge the same way. An entity
                        // point never merges with a static one.
                        if (p.EntityHandle == 0 && q.EntityHandle == 0 && q.Position.DistanceTo(p.Position) < 3.0f)
                        {
                            q.ExpiresAtMs = Math.Max(q.ExpiresAtMs, p.ExpiresAtMs);
                            q.Weight = Math.Max(q.Weight, p.Weight);
                            q.Reason = p.Reason;
                            dupHit = true;
                            break;
                        }
                    }
                    if (!dupHit)
                    {
                        _points.Add(p);
                        // Over 10 points, the lowest weight is evicted, the first one on ties. The
                        // point just added can itself be the one evicted.
                        while (_points.Count > MAX_POINTS)
                        {
                            int lowI = 0;
                            float lowW = float.MaxValue;
                            for (int i = 0; i < _points.Count; i++)
                            {
                                if (_points[i].Weight < lowW) { lowW = _points[i].Weight; lowI = i; }
                            }
                            _points.RemoveAt(lowI);
                        }
                    }
                }
            }
        }

        private static void CullExpired(int now)
        {
            lock (_pointsLock)
            {
                for (int i = _points.Count - 1; i >= 0; i--)
                {
                    // A point is removed exactly at its expiry time, because the test is now >=
                    // ExpiresAtMs.
                    if (now >= _points[i].ExpiresAtMs) _points.RemoveAt(i);
                }
            }
        }

        private static void AutoRegisterPlayerInHotZone()
        {
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                string zone = "";
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                if (string.IsNullOrEmpty(zone)) return;
                float dom = OtbSocialTemperature.DominantAboveBaseline(zone).Value;
                // The zone must be at least 25 above its baseline. Anything less registers
                // nothing.
                if (dom < 25f) return;
                // This is where the player IS, not what they are looking at —
                // low weight + short TTL so only a few peds glance at the
                // player nearby (alive-ambient, not celebrity-tracking).
                int h = 0;
                try { h = player.Handle; } catch { return; }
                // This re-registers every tick while the player is in the zone and merges by
                // handle, so the point lasts until about 5 s after the player leaves. At weight
                // 0.8, it never publishes gaze shifts.
                RegisterEntity(h, 0.8f, 5000, "player_in_hot_zone", 40f);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Eligibility + point selection
        // ------------------------------------------------------------------
        private static bool IsLookableNow(Ped p)
        {
            if (p == null) return false;
            try { if (!p.Exists()) return false; } catch { return false; }
            try { if (p.IsDead) return false; } catch { return false; }
            try { if (p.IsInVehicle()) return false; } catch { }
            try { if (p.IsInCombat) return false; } catch { }
            try { if (p.IsFleeing) return false; } catch { }
            try { if (p.IsRagdoll) return false; } catch { }
            try { if (p.IsInjured) return false; } catch { }
            // The locked speaker of a live dialog is not eligible for
            // ambient gazes — the lock IS the conversation.
            try
            {
                int handle = p.Handle;
                if (handle != 0 && handle == PremiumLiveDialog.GetLockedPedHandlePublic())
                    return false;
            }
            catch { }
            return true;
        }

        private static AttentionPoint PickPointForPed(List<AttentionPoint> snapshot, Ped p)
        {
            try
            {
                Vector3 pedPos = p.Position;
                // Weighted-random across weight-eligible candidates — prevents
                // every NPC from staring at the strongest point.
                var cands = new List<KeyValuePair<AttentionPoint, float>>();
                float total = 0f;
                foreach (AttentionPoint pt in snapshot)
                {
                    Vector3 pos = pt.EntityHandle != 0 ? GetEntityPositionSafe(pt.EntityHandle) : pt.Position;
                    // A zero position means the entity is gone, or a static point sits at the
                    // origin, and either is skipped.
                    if (pos == Vector3.Zero) continue;
                    float d = pedPos.DistanceTo(pos);
                    if (d > pt.MaxLookRadius) continue;
                    // Ignore peds directly adjacent (no glance at own neighbor).
                    if (d < 2f) continue;
                    // Score: weight × (1 - distFactor moves the attractiveness
                    // gradient toward closer points).
                    float score = pt.Weight * (1f - Math.Min(0.7f, d / pt.MaxLookRadius));
                    if (score <= 0f) continue;
                    cands.Add(new KeyValuePair<AttentionPoint, float>(pt, score));
                    total += score;
                }
                if (cands.Count == 0 || total <= 0f) return null;
                // The roll is uniform over the summed scores, so each point's chance is its score
                // divided by the total.
                float roll = (float)(_rng.NextDouble() * total);
                float acc = 0f;
                foreach (KeyValuePair<AttentionPoint, float> c in cands)
                {
                    acc += c.Value;
                    if (roll <= acc) return c.Key;
                }
                // Covers float rounding, where roll ends slightly above the final accumulated sum.
                return cands[cands.Count - 1].Key;
            }
            catch { return null; }
        }

        private static Vector3 GetEntityPositionSafe(int handle)
        {
            try
            {
                Entity e = Entity.FromHandle(handle);
                if (e == null) return Vector3.Zero;
                if (!e.Exists()) return Vector3.Zero;
                return e.Position;
            }
            catch { return Vector3.Zero; }
        }

        // ------------------------------------------------------------------
        // Apply
        // ------------------------------------------------------------------
        private static bool ApplyLookAt(Ped p, AttentionPoint pt)
        {
            try
            {
                Vector3 lookPos;
                if (pt.EntityHandle != 0)
                {
                    Entity tg = Entity.FromHandle(pt.EntityHandle);
                    if (tg == null || !tg.Exists()) return false;
                    // This fails if the entity is gone, so no cooldown is stamped for the ped.
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, p,
                        tg, LOOK_DURATION_MS, 2048, 2);
                    lookPos = tg.Position;
                }
                else
                {
                    Function.Call(Hash.TASK_LOOK_AT_COORD, p,
                        pt.Position.X, pt.Position.Y, (pt.Position.Z + 1.0f),
                        LOOK_DURATION_MS, 2048, 2);
                    lookPos = pt.Position;
                }

                // Bridge the attention magnet into a gaze-shift proposal.
                // Only for high-weight points (>=2.0f weight) to prevent flood.
                if (pt.Weight >= 2.0f)
                {
                    int viewerHandle = 0;
                    try { viewerHandle = p.Handle; } catch { }
                    if (viewerHandle != 0)
                    {
                        OtbReactionPropagator.PublishGazeShift(
                            viewerHandle,
                            p.Position,
                            lookPos,
                            0
                        );
                    }
                }

                return true;
            }
            catch { return false; }
        }

        public static string DiagSummary()
        {
            // Both counts are read under _pointsLock, but the cooldown map is otherwise touched
            // without it.
            try { lock (_pointsLock) { return "points=" + _points.Count + " peds_cd=" + _pedLastLookAtMs.Count; } }
            catch { return "?"; }
        }
    }
}
