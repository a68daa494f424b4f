/*
 * Collects origin-only world events and turns them, on the script tick, into short reactions from
 * peds near each event's origin. Publish and PublishGazeShift enqueue EventRecord objects into a
 * concurrent inbox, and Publish also stamps a last-gunshot memory that HasRecentGunshotNear reads.
 * OnTick runs at most every 800 ms. It polls for bullets near the player, drains the inbox, drops
 * near-duplicates against a four-second recent list and passes the rest to ProcessEvent within an
 * 18 ms budget. ProcessEvent tasks up to six eligible nearby peds, then pushes zone moods and
 * attention points, and gaze reactions can re-enqueue themselves with a higher hop count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Safe runtime reaction propagation without ped↔ped edges.
    /// Producers publish origin-only micro-events to a concurrent inbox.
    /// Main-thread tick processes the queue with per-tick budget and radius-based reactions.
    /// </summary>
    internal static class OtbReactionPropagator
    {
        /// <summary>
        /// Each kind selects a branch in ApplyReaction, and some kinds also select mood pushes and
        /// attention registrations after the reactions are applied.
        /// </summary>
        public enum MicroEvent : int
        {
            CivilianFleeing = 0,
            GriefClusterFormed = 1,
            CopWatching = 2,
            Staredown = 3,
            Gunshot = 4,
            Argument = 5,
            LoudCelebration = 6,
            GazeShifted = 7,
        }

        /// <summary>
        /// When false, Publish, PublishGazeShift and OnTick return at once, so anything already
        /// queued waits in the inbox until this is set back to true.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Producers only enqueue here and only OnTick dequeues, which is why the queue has to
        /// tolerate concurrent writers.
        /// </summary>
        private static readonly ConcurrentQueue<EventRecord> _inbox = new ConcurrentQueue<EventRecord>();
        /// <summary>
        /// Holds the events accepted within the last RECENT_TTL_MS ms so they can be used for
        /// duplicate checks. Only OnTick reads or writes it, so a plain list is enough.
        /// </summary>
        private static readonly List<EventRecord> _recent = new List<EventRecord>();
        /// <summary>
        /// Zero means "never polled", so the first PollGunshot call always passes its throttle.
        /// </summary>
        private static int _lastBulletPollAtMs = 0;
        private static int _lastBulletPublishAtMs = 0;
        /// <summary>
        /// Shared by every percentage roll in ApplyReaction, which runs only from OnTick.
        /// </summary>
        private static readonly System.Random _rng = new System.Random(Environment.TickCount ^ 0x37CC);
        /// <summary>
        /// Zero lets the very first OnTick run skip the throttle.
        /// </summary>
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// These diagnostic counters and last-event fields are written only by ProcessEvent.
        /// </summary>
        public static int TotalEventsProcessed = 0;
        public static int TotalReactionsApplied = 0;
        public static MicroEvent LastEventKind = MicroEvent.GazeShifted;
        public static int LastEventAtMs = 0;

        /// <summary>
        /// A persistent "shots were fired here very recently" memory, surviving the 4s
        /// dedupe window so the tick-driven survival logic can still see a recent shot.
        /// Stamped whenever a Gunshot event is published.
        /// </summary>
        public static int LastGunshotAtMs = 0;
        /// <summary>
        /// A zero vector acts as the "no shot yet" sentinel in HasRecentGunshotNear, so a shot
        /// stamped exactly at the world origin is never reported.
        /// </summary>
        public static GTA.Math.Vector3 LastGunshotPosition = GTA.Math.Vector3.Zero;

        /// <summary>
        /// True if a gunshot was registered within <paramref name="withinMs"/> ms of the player
        /// (Euclidean distance <= <paramref name="radius"/>). Defaults player-relative so existing
        /// callers that don't know a coordinate stay correct (every current caller is "is the player
        /// suddenly under fire?"). An explicit-position overload exists for the hot-side trigger /
        /// suspect TIP-ONLY path so a shot somewhere else in the world doesn't bleed into whatever
        /// the player empties magazines at.
        /// </summary>
        public static bool HasRecentGunshotNearPlayer(float radius = 55f, int withinMs = 2500)
        {
            // A missing player, a ped that no longer exists or any exception all give false.
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return false;
                return HasRecentGunshotNear(player.Position, radius, withinMs);
            }
            catch { return false; }
        }

        public static bool HasRecentGunshotNear(Vector3 pos, float radius = 55f, int withinMs = 2500)
        {
            try
            {
                // Both sentinels are checked, so the answer stays false until the first Gunshot is
                // published.
                if (LastGunshotAtMs == 0 || LastGunshotPosition == Vector3.Zero) return false;
                // The int subtraction wraps and so stays correct across TickCount rollover. For
                // example, a shot stamped at 10000 and checked at 12600 is 2600 ms old, which
                // exceeds the default 2500, so the result is false.
                if (Environment.TickCount - LastGunshotAtMs > withinMs) return false;
                // The distance check includes the boundary, so a shot exactly radius metres away
                // still counts.
                return LastGunshotPosition.DistanceTo(pos) <= radius;
            }
            catch { return false; }
        }
        /// <summary>
        /// PublishGazeShift rejects hop counts above this, and ApplyReaction republishes only while
        /// hops + 1 stays within it. As a result, gaze events exist only at hops 0, 1 and 2.
        /// </summary>
        public const int MAX_GAZE_HOPS = 2;
        /// <summary>
        /// This is both the duplicate-check window and the age after which entries are pruned from
        /// _recent.
        /// </summary>
        const int RECENT_TTL_MS = 4000;
        const int TICK_GAP_MS = 800;
        /// <summary>
        /// The budget is measured from the start of the OnTick run, so the bullet poll and the
        /// inbox drain also use it up.
        /// </summary>
        const int PER_TICK_BUDGET_MS = 18;
        const int MAX_REACTORS_PER_EVENT = 6;
        /// <summary>
        /// OnTick itself is spaced 800 ms apart, so this 500 ms throttle lets every OnTick run
        /// poll.
        /// </summary>
        const int BULLET_POLL_GAP_MS = 500;
        const int BULLET_DEDUP_GAP_MS = 1000;
        const float BULLET_POLL_RADIUS = 35f;

        /// <summary>
        /// Best-effort guess at who fired: a nearby ped whose IsShooting flag is currently set
        /// (covers the gang/suspect gunman case the cop-shooter fallback never reached, since
        /// shotgun callers didn't carry a shooter handle). Returns null if none seen right now.
        /// </summary>
        public static Ped FindLikelyShooter(Vector3 center, float radius = 75f, Ped exclude = null)
        {
            // Returns the shooting ped nearest to center, and returns null on failure or when none
            // is found.
            try
            {
                // The model list is empty, so candidates are not narrowed by model.
                Ped[] peds = World.GetNearbyPeds(center, radius, System.Array.Empty<GTA.Model>());
                if (peds == null) return null;
                Ped best = null;
                float bestD = float.MaxValue;
                foreach (Ped p in peds)
                {
                    if (p == null) continue;
                    // Each ped is checked inside its own try, so one failing ped is skipped
                    // instead of ending the scan.
                    try
                    {
                        if (!p.Exists() || p.IsDead) continue;
                        if (exclude != null && p.Handle == exclude.Handle) continue;
                        bool shooting = false;
                        // The IsShooting property is tried first. The native call is consulted
                        // only when the property is false or throws.
                        try { shooting = p.IsShooting; } catch { }
                        if (!shooting)
                        {
                            try { shooting = Function.Call<bool>(Hash.IS_PED_SHOOTING, p); } catch { }
                        }
                        if (!shooting) continue;
                        float d = p.Position.DistanceTo(center);
                        // The comparison is strict, so if two peds are equally close the one seen
                        // first wins.
                        if (d < bestD) { bestD = d; best = p; }
                    }
                    catch { }
                }
                return best;
            }
            catch { return null; }
        }

        public static int InboxDepth()
        {
            // -1 marks a failed read so it cannot be mistaken for an empty inbox.
            try { return _inbox.Count; } catch { return -1; }
        }

        public static void Publish(MicroEvent kind, int originHandle, Vector3 pos, Vector3 secondaryPos, float radius = 18f)
        {
            if (!Enabled) return;
            try
            {
                // The gunshot memory is stamped at publish time, before any dedupe.
                // HasRecentGunshotNear therefore still sees shots whose events OnTick later drops
                // as duplicates.
                if (kind == MicroEvent.Gunshot)
                {
                    LastGunshotAtMs = Environment.TickCount;
                    LastGunshotPosition = pos;
                }
                // PublishedAtMs, not the processing time, is what the duplicate window in OnTick
                // measures against.
                _inbox.Enqueue(new EventRecord
                {
                    Kind = kind,
                    OriginHandle = originHandle,
                    Position = pos,
                    SecondaryPos = secondaryPos,
                    PublishedAtMs = Environment.TickCount,
                    Radius = radius
                });
            }
            catch { }
        }

        public static void Publish(MicroEvent kind, int originHandle, Vector3 pos, float radius = 18f)
        {
            // A zero secondary position is what the Staredown and GazeShifted branches read as "no
            // second point".
            Publish(kind, originHandle, pos, Vector3.Zero, radius);
        }

        public static void PublishGazeShift(int originHandle, Vector3 originPos, Vector3 targetPoint, int hops = 0)
        {
            if (!Enabled) return;
            // Out-of-range hop counts are dropped here, before anything is enqueued.
            if (hops > MAX_GAZE_HOPS) return;
            try
            {
                // The reaction radius shrinks by 2 m per hop: 9 m at hop 0, 7 m at hop 1 and 5 m
                // at hop 2. The 4 m floor is never reached with an accepted hop count of 0 or
                // more.
                _inbox.Enqueue(new EventRecord
                {
                    Kind = MicroEvent.GazeShifted,
                    OriginHandle = originHandle,
                    Position = originPos,
                    SecondaryPos = targetPoint,
                    PublishedAtMs = Environment.TickCount,
                    Radius = Math.Max(4f, 9f - (hops * 2)),
                    Hops = hops
                });
            }
            catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // Calls that arrive less than TICK_GAP_MS after the last accepted run return before
            // doing any work.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_GAP_MS) return;
            _lastTickAtMs = now;
            int startMs = now;
            try
            {
                // The poll runs before the drain, so a Gunshot it publishes is handled in this
                // same run.
                try { PollGunshot(now); } catch { }
                var batch = new List<EventRecord>();
                EventRecord ev;
                // Each run drains the whole inbox, however much of the budget is left.
                while (_inbox.TryDequeue(out ev))
                {
                    // Deduplicate: skip if near-identical event was just processed
                    bool dup = false;
                    // An event is dropped when an event of the same kind, published within
                    // RECENT_TTL_MS of now, lies within 5 m. For example, a Gunshot accepted at
                    // t=1000 drops a second Gunshot 3 m away processed at now=3400, because the
                    // first is 2400 ms old. Events accepted earlier in this same drain count too,
                    // and so do re-published gaze events that land within 5 m of an earlier one.
                    foreach (var recent in _recent)
                    {
                        if (recent.Kind != ev.Kind) continue;
                        if (now - recent.PublishedAtMs > RECENT_TTL_MS) continue;
                        if (recent.Position.DistanceTo(ev.Position) < 5f) { dup = true; break; }
                    }
                    if (dup) continue;
                    _recent.Add(ev);
                    batch.Add(ev);
                }
                // The loop walks backwards so that RemoveAt does not shift entries that have not
                // yet been visited.
                for (int i = _recent.Count - 1; i >= 0; i--)
                    if (now - _recent[i].PublishedAtMs > RECENT_TTL_MS) _recent.RemoveAt(i);

                foreach (var e in batch)
                {
                    // The budget is checked before each event. Once it is exceeded, the remaining
                    // batch entries are not processed this run.
                    if (Environment.TickCount - startMs > PER_TICK_BUDGET_MS) break;
                    // A failing event is logged with its kind, and the loop carries on with the
                    // next one.
                    try { ProcessEvent(e, now); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("React.ev.ex", e.Kind.ToString() + ": " + ex.Message); } catch { } }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("React.tick.ex", ex.Message); } catch { } }
        }

        // Native IS_BULLET_IN_AREA — poll near the player.
        static void PollGunshot(int now)
        {
            // Zero means never polled, so the first call always passes.
            if (_lastBulletPollAtMs != 0 && now - _lastBulletPollAtMs < BULLET_POLL_GAP_MS) return;
            _lastBulletPollAtMs = now;
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                Vector3 pos = player.Position;
                bool shooting = false;
                // The poll is centred on the player and uses a 35 m radius. If the native call
                // throws, it counts as no bullet.
                try { shooting = Function.Call<bool>(Hash.IS_BULLET_IN_AREA, pos.X, pos.Y, pos.Z, BULLET_POLL_RADIUS, true); } catch { }
                if (shooting)
                {
                    // Publishing is limited to once per 1000 ms. With runs exactly 800 ms apart, a
                    // bullet seen on consecutive runs is therefore published at most every other
                    // run.
                    if (_lastBulletPublishAtMs != 0 && now - _lastBulletPublishAtMs < BULLET_DEDUP_GAP_MS) return;
                    _lastBulletPublishAtMs = now;
                    // The event is placed at the player's position, not the bullet's, with origin
                    // handle 0 so no ped is excluded as the origin. Reactors are then gathered
                    // from 40 m.
                    Publish(MicroEvent.Gunshot, 0, pos, 40f);
                }
            }
            catch { }
        }

        static void ProcessEvent(EventRecord ev, int now)
        {
            // The counters are updated before any early return, so events with no nearby peds are
            // still counted.
            TotalEventsProcessed++;
            LastEventKind = ev.Kind;
            LastEventAtMs = now;

            Ped player = null;
            try { player = LSL.player?.Character; } catch { }

            // Gunfire near a present player is reported to police dispatch, and interrupts
            // active player-initiated conversations when within 70m. Uses the emergency path
            // so it only fires when a conversation is actually active.
            if (ev.Kind == MicroEvent.Gunshot && player != null)
            {
                try
                {
                    // Dispatch is told about every gunshot whenever a player exists, whatever the
                    // distance. Only the conversation cut-off is limited to 70 m.
                    try { OtbGunshotPoliceDispatch.NotifyGunshot(ev.Position, "911 callers reporting shots fired", 3); } catch { }
                    float dist = player.Position.DistanceTo(ev.Position);
                    if (dist <= 70f && PremiumLiveDialog.IsConversationActive())
                    {
                        PremiumLiveDialog.InterruptForEmergency("gunfire");
                        try { UI.ShowSubtitle("~r~Shots fired.~s~ Conversation cut short.", 2500); } catch { }
                    }
                }
                catch { }
            }

            Ped[] peers = null;
            // Candidates are gathered within the event's own radius around its position.
            try { peers = World.GetNearbyPeds(ev.Position, ev.Radius, System.Array.Empty<GTA.Model>()); }
            catch { }
            // Returning here also skips the mood and attention side effects below, so an event
            // with no peds around leaves no trace in either.
            if (peers == null || peers.Length == 0) return;

            int reactedCount = 0;
            foreach (var p in peers)
            {
                // Only a true result from ApplyReaction uses up a slot. A failed gaze roll or an
                // exception lets the scan move on to further peds.
                if (reactedCount >= MAX_REACTORS_PER_EVENT) break;
                if (!IsReactor(p, ev, player)) continue;
                if (ApplyReaction(p, ev, player)) { reactedCount++; TotalReactionsApplied++; }
            }

            // 48-series producers: also fold this event into the wider layers. Cheap (a
            // dictionary increment / decay timer / a few adds) — never a native series call.
            ApplyTemperatureSideEffect(ev);
            // Both side-effect producers run whether or not any ped reacted, as long as at least
            // one ped was found.
            ApplyAttentionRegistration(ev);

            if (reactedCount > 0)
            {
                try { OtbCrashTrail.Log("React.applied", ev.Kind.ToString() + " reactors=" + reactedCount.ToString()); } catch { }
            }
        }

        /// <summary>
        /// A ped is rejected if it is missing, dead, the player, the event's origin, in a vehicle,
        /// in combat or ragdolling.
        /// </summary>
        static bool IsReactor(Ped p, EventRecord ev, Ped player)
        {
            if (p == null) return false;
            // If reading existence or death state fails, the ped is rejected. If any later check
            // throws, that check is skipped and the ped can still qualify.
            try { if (!p.Exists()) return false; } catch { return false; }
            try { if (p.IsDead) return false; } catch { return false; }
            try { if (player != null && p.Equals(player)) return false; } catch { }
            try { if (ev.OriginHandle != 0 && p.Handle == ev.OriginHandle) return false; } catch { }
            try { if (p.IsInVehicle()) return false; } catch { }
            try { if (p.IsInCombat) return false; } catch { }
            try { if (p.IsRagdoll) return false; } catch { }
            return true;
        }

        /// <summary>
        /// Returns true when a reaction was issued. Any exception is logged and gives false, which
        /// does not count toward the per-event cap.
        /// </summary>
        static bool ApplyReaction(Ped p, EventRecord ev, Ped player)
        {
            try
            {
                switch (ev.Kind)
                {
                    case MicroEvent.CivilianFleeing:
                        // Civilian peds look toward the point
                        Function.Call(Hash.TASK_LOOK_AT_COORD,
                            p, ev.Position.X, ev.Position.Y, (ev.Position.Z + 1f),
                            2500, 2048, 2);
                        // 25% of them head toward the point via FollowNavMeshTo at a raised move rate
                        if (_rng.Next(100) < 25)
                        {
                            // The direction is flattened to the horizontal and scaled to 18 m. If
                            // normalising throws, the raw offset is used instead.
                            Vector3 dir = ev.Position - p.Position;
                            dir.Z = 0f;
                            try { dir = dir.Normalized * 18f; } catch { }
                            // The destination is 18 m toward the event position, and the speed-up
                            // below is applied only to peds that take this move.
                            p.Task.FollowNavMeshTo(p.Position + dir, default, -1, 0.25f, FollowNavMeshFlags.None, 40000f);
                            try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, p, 1.25f); } catch { }
                        }
                        return true;

                    case MicroEvent.GriefClusterFormed:
                        Function.Call(Hash.TASK_LOOK_AT_COORD, p, ev.Position.X, ev.Position.Y, (ev.Position.Z + 1f), 3500, 2048, 2);
                        // A rate below 1 slows the ped's movement while it looks toward the
                        // cluster.
                        try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, p, 0.72f); } catch { }
                        return true;

                    case MicroEvent.CopWatching:
                        // Skip if ped is a gang member
                        bool isGang = false;
                        // ModelNameLookup returns only names from its own table, and all of them
                        // start with "g_". So isGang is true exactly when the ped's model hash is
                        // in that table.
                        try { string mdl = ModelNameLookup(p.Model.Hash); if (!string.IsNullOrEmpty(mdl) && mdl.StartsWith("g_")) isGang = true; } catch { }
                        if (isGang)
                        {
                            // Current tasks are cleared first so that the scenario actually
                            // starts.
                            try { p.Task.ClearAll(); } catch { }
                            // Leaning and smoking are picked with even odds, and the chosen
                            // scenario runs for 18000 ms.
                            string scenario = _rng.Next(2) == 0 ? "WORLD_HUMAN_LEANING" : "WORLD_HUMAN_SMOKING";
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, scenario, 18000, true);
                        }
                        else
                        {
                            Function.Call(Hash.TASK_LOOK_AT_COORD, p, ev.Position.X, ev.Position.Y, (ev.Position.Z + 1f), 2000, 2048, 2);
                            try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, p, 1.15f); } catch { }
                        }
                        return true;

                    case MicroEvent.Staredown:
                        // Peds look at the midpoint between the two actors
                        Vector3 midpoint = (ev.Position + ev.SecondaryPos) * 0.5f;
                        // When there is no second actor, the midpoint would be half the origin, so
                        // the event position is used instead.
                        if (ev.SecondaryPos == Vector3.Zero) midpoint = ev.Position;
                        Function.Call(Hash.TASK_LOOK_AT_COORD, p, midpoint.X, midpoint.Y, (midpoint.Z + 1f), 3000, 2048, 2);
                        return true;

                    case MicroEvent.Gunshot:
                        // Stop saunter/scenario overrides so panic isn't silently out-prioritized.
                        // Peds with FleeFromPosition alone can stay on their original task tree when
                        // the ped was busy (leaning, sunbathing, etc.), which produced the
                        // "shots fired but park walk continues" symptom in live logs.
                        try { p.Task.ClearAll(); } catch { }

                        bool isCop = false;
                        // Any non-None cop classification takes the armed branch, and a
                        // classification failure counts as not a cop.
                        try { isCop = OtbCopRegister.ClassifyPed(p) != OtbCopRegister.CopKind.None; } catch { }
                        if (isCop)
                        {
                            // The search covers 80 m and excludes the responding cop, so the cop
                            // cannot pick itself.
                            Ped shooter = FindLikelyShooter(ev.Position, 80f, p);
                            // The pistol is given whether or not a shooter was found.
                            try { p.Weapons.Give(WeaponHash.Pistol, 90, true, true); } catch { }
                            if (shooter != null)
                            {
                                try { p.Task.Combat(shooter, TaskCombatFlags.None, (TaskThreatResponseFlags)16); } catch { }
                            }
                            else
                            {
                                // With no shooter, the cop aims at a point 0.8 m above the shot
                                // position for 5000 ms.
                                try { Function.Call(Hash.TASK_AIM_GUN_AT_COORD, p, ev.Position.X, ev.Position.Y, (ev.Position.Z + 0.8f), 5000, false, false); } catch { }
                            }
                            return true;
                        }

                        // Some gang idlers respond with equipped weapons rather than scenarios.
                        bool isGangPanic = false;
                        try { string mdl2 = ModelNameLookup(p.Model.Hash); isGangPanic = !string.IsNullOrEmpty(mdl2) && mdl2.StartsWith("g_"); } catch { }
                        // Gang peds fight back 45% of the time. If no shooter is found within 65
                        // m, they fall through to the flee branch despite passing the roll.
                        if (isGangPanic && _rng.Next(100) < 45)
                        {
                            Ped shooter = FindLikelyShooter(ev.Position, 65f, p);
                            if (shooter != null)
                            {
                                try { p.Weapons.Give(WeaponHash.Pistol, 45, true, true); } catch { }
                                try { p.Task.Combat(shooter, TaskCombatFlags.None, (TaskThreatResponseFlags)16); } catch { }
                                return true;
                            }
                        }

                        // React and flee from the player (or the ped itself when no player),
                        // then look toward the shot.
                        try { Function.Call(Hash.TASK_REACT_AND_FLEE_PED, p, (player ?? p)); } catch { }

                        // The look-at runs after the flee task, so the ped glances toward the shot
                        // for 1500 ms while fleeing.
                        Function.Call(Hash.TASK_LOOK_AT_COORD,
                            p, ev.Position.X, ev.Position.Y, (ev.Position.Z + 1f),
                            1500, 2048, 2);
                        return true;

                    case MicroEvent.Argument:
                        // Peds look at the argument site
                        Function.Call(Hash.TASK_LOOK_AT_COORD, p, ev.Position.X, ev.Position.Y, (ev.Position.Z + 1f), 3500, 2048, 2);
                        // Also make them turn to face the argument direction
                        try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD, p, ev.Position.X, ev.Position.Y, ev.Position.Z, 2000); } catch { }
                        // Together the look-at and the turn make the ped face the argument site. A
                        // failed turn still counts as a reaction.
                        return true;

                    case MicroEvent.LoudCelebration:
                        // Peds look toward celebration
                        Function.Call(Hash.TASK_LOOK_AT_COORD, p, ev.Position.X, ev.Position.Y, (ev.Position.Z + 1f), 3000, 2048, 2);
                        // 15% of nearby peds get an ambient cheering scenario
                        if (_rng.Next(100) < 15)
                        {
                            // Tasks are cleared before the scenario starts so that the scenario is
                            // not overridden by the ped's current task.
                            try { p.Task.ClearAll(); } catch { }
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_CHEERING", 7000, true);
                        }
                        return true;

                    case MicroEvent.GazeShifted:
                        // Threshold falls with hop distance so attention decays along a chain.
                        int threshold;
                        // Next(100) yields 0 to 99, so the reaction chance is 30% at hop 0, 12% at
                        // hop 1 and 5% at hop 2 or more.
                        switch (ev.Hops) { case 0: threshold = 30; break; case 1: threshold = 12; break; default: threshold = 5; break; }
                        // A failed roll returns false, so this ped does not take one of the six
                        // reactor slots.
                        if (_rng.Next(100) >= threshold) return false;
                        Vector3 gp = ev.SecondaryPos;
                        // A zero target point falls back to the origin.
                        if (gp == Vector3.Zero) gp = ev.Position;
                        Function.Call(Hash.TASK_LOOK_AT_COORD, p, gp.X, gp.Y, (gp.Z + 1f), 1600, 2048, 2);
                        // Anti-ping-pong: republish at hops+1 so the chain terminates at 2.
                        if (ev.Hops + 1 <= MAX_GAZE_HOPS)
                        {
                            // Each reacting ped republishes from its own position toward the same
                            // target, so one event can enqueue up to six next-hop events. A hop-2
                            // event still reacts but spreads no further.
                            int nh = 0; try { nh = p.Handle; } catch { }
                            PublishGazeShift(nh, p.Position, gp, ev.Hops + 1);
                        }
                        return true;

                    default:
                        // Every defined kind has a case above, so only out-of-range values cast to
                        // MicroEvent reach this default.
                        return false;
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("React.apply.ex", ev.Kind.ToString() + ": " + ex.Message); } catch { }
                return false;
            }
        }

        // ──────────────────────── 48-series side-effect producers ────────────────────────
        // Keyed by world zone label. Cheap and budgeted: a zone-label lookup + a dictionary
        // increment per accepted event.
        static void ApplyTemperatureSideEffect(EventRecord ev)
        {
            // Nothing happens when the zone label is missing or empty.
            try
            {
                string zone = "";
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(ev.Position) ?? ""; } catch { }
                if (string.IsNullOrEmpty(zone)) return;

                switch (ev.Kind)
                {
                    // A gunshot raises fear, tension and instability, and lowers celebration in
                    // the same zone.
                    case MicroEvent.Gunshot:
                        OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Fear, 30f, "gunshot");
                        OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Tension, 20f, "gunshot");
                        OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Instability, 15f, "gunshot");
                        OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Celebration, -25f, "gunshot");
                        break;
                    case MicroEvent.CivilianFleeing:
                        OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Fear, 5f, "civflee");
                        break;
                    case MicroEvent.GriefClusterFormed:
                        OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Grief, 4f, "huddle");
                        break;
                }
            }
            catch { }
        }

        static void ApplyAttentionRegistration(EventRecord ev)
        {
            // GazeShifted and CivilianFleeing register nothing here.
            try
            {
                switch (ev.Kind)
                {
                    case MicroEvent.Gunshot:
                        OtbAttentionField.RegisterPoint(ev.Position, 4f, 8000, "gunshot", 80f);
                        break;
                    case MicroEvent.Staredown:
                        OtbAttentionField.RegisterPoint(ev.Position, 1.5f, 6000, "staredown_orig", 30f);
                        if (ev.SecondaryPos != Vector3.Zero) OtbAttentionField.RegisterPoint(ev.SecondaryPos, 1.5f, 6000, "staredown_tgt", 30f);
                        break;
                    case MicroEvent.GriefClusterFormed:
                        OtbAttentionField.RegisterPoint(ev.Position, 1.2f, 10000, "grief_cluster", 25f); // medium-long grief attention
                        break;
                    case MicroEvent.CopWatching:
                        // Cop watching registers the originating entity by handle rather than a
                        // point, so the attention follows that entity.
                        OtbAttentionField.RegisterEntity(ev.OriginHandle, 1.5f, 6000, "cop_watching", 40f);
                        break;
                    case MicroEvent.Argument:
                        OtbAttentionField.RegisterPoint(ev.Position, 1.3f, 5000, "argument", 25f);
                        break;
                    case MicroEvent.LoudCelebration:
                        OtbAttentionField.RegisterPoint(ev.Position, 1f, 8000, "celebration", 30f);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// The table is built lazily on first use and only from the tick path.
        /// </summary>
        static Dictionary<int, string> _modelNames = null;
        static string ModelNameLookup(int hash)
        {
            if (_modelNames == null) {
                _modelNames = new Dictionary<int, string>();
                string[] names = {
                    "g_m_y_ballaeast_01","g_m_y_ballaorig_01","g_m_y_ballasout_01",
                    "g_m_y_famca_01","g_m_y_famdnf_01","g_m_y_famfor_01",
                    "g_m_y_mexgoon_01","g_m_y_mexgoon_02","g_m_y_mexgoon_03",
                    "g_m_y_salvagoon_01","g_m_y_salvagoon_02","g_m_y_salvagoon_03",
                    "g_m_y_lost_01","g_m_y_lost_02","g_m_y_lost_03",
                    "g_m_y_azteca_01","g_m_m_chigoon_01","g_m_m_chigoon_02"
                };
                // Each name is hashed inside its own try, so a failing name is skipped. If two
                // names produced the same hash, the later name would win.
                foreach (string n in names) { try { _modelNames[Game.GenerateHash(n)] = n; } catch { } }
            }
            // Unknown hashes give an empty string, which callers treat as "not a gang model".
            string val; if (_modelNames.TryGetValue(hash, out val)) return val; return "";
        }

        /// <summary>
        /// EventRecord is a class, so _recent and the batch share the same instances. Hops is set
        /// only by PublishGazeShift and stays 0 for every other event.
        /// </summary>
        public sealed class EventRecord
        {
            public MicroEvent Kind;
            public int OriginHandle;
            public Vector3 Position;
            public Vector3 SecondaryPos;
            public int PublishedAtMs;
            public float Radius;
            public int Hops;
        }
    }
}
