using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;

namespace RaldaLia
{
    /// <summary>
    /// Premium-only: while the player is dealing, bystander NPC peds within 18m that can see
    /// the player sometimes react (18% chance per ped). Reactions:
    ///   - 25% chance: ped plays a phone-call animation; after 12-22 sec the call resolves:
    ///     with no wanted level a drug investigation is triggered, otherwise the area's heat rises.
    ///   - 30% chance: ped walks away from the player.
    ///   - 45% chance: ped looks at the player for a few seconds.
    /// No effect on free tier.
    /// One full pass per 1.5 sec; each ped reacts at most once per cooldown.
    /// </summary>
    internal static class PremiumNpcWitnessAI
    {
        /// <summary>Per-ped cooldown before the same ped can react again (ms).</summary>
        private const int PED_REACTION_COOLDOWN_MS = 25000;
        /// <summary>Witness search radius around the player.</summary>
        private const float WITNESS_DISTANCE_M = 18f;
        /// <summary>Probability a given nearby ped reacts.</summary>
        private const float REACTION_CHANCE = 0.18f;
        /// <summary>Probability a reacting ped calls the cops.</summary>
        private const float CALL_COPS_CHANCE = 0.25f;

        /// <summary>
        /// Game time of the last full witness pass; the 1500 ms throttle in Tick is measured
        /// against it.
        /// </summary>
        private static int lastCheckGameTime = 0;
        /// <summary>
        /// Ped handle to the game time it last reacted. Entries only leave through the prune below,
        /// which runs once the map holds more than 256 handles.
        /// </summary>
        private static readonly Dictionary<int, int> reactedPeds = new Dictionary<int, int>();
        /// <summary>
        /// Calls outlive the caller ped: only its position and due time are stored, so a call still
        /// resolves after the ped is gone.
        /// </summary>
        private static readonly List<PendingCopCall> pendingCalls = new List<PendingCopCall>();

        private struct PendingCopCall
        {
            public int ResolveAtGameTime;
            public Vector3 CallerPosAtCall;
        }

        /// <summary>Called every script tick from main LSL.Tick. Self-throttled.</summary>
        public static void Tick()
        {
            if (!LSL.IsPremium) return;
            // All timing here uses Game.GameTime in milliseconds; the differences assume it moves
            // forward.
            int now = Game.GameTime;
            if (now - lastCheckGameTime < 1500)
            {
                // Throttled ticks still resolve due calls, so a call lands close to its due time
                // rather than at the next 1.5 sec pass.
                ResolvePendingCalls(now);
                return;
            }
            lastCheckGameTime = now;

            // Pending calls stay queued while not dealing and resolve once dealing resumes;
            // premium being off also skips them.
            if (!LSL.isDealing) return;
            if (LSL.customers == null || LSL.customers.Count == 0)
            {
                ResolvePendingCalls(now);
                return;
            }

            // Build a candidate set: peds within 18m of player, alive, not the player, not police.
            Vector3 playerPos;
            // Any failure reading the player still resolves due calls before leaving.
            try { playerPos = LSL.player.Character.Position; }
            catch { ResolvePendingCalls(now); return; }

            Ped[] near;
            try { near = World.GetNearbyPeds(LSL.player.Character, WITNESS_DISTANCE_M); }
            catch { ResolvePendingCalls(now); return; }

            if (near == null || near.Length == 0) { ResolvePendingCalls(now); return; }

            foreach (Ped p in near)
            {
                if (p == null) continue;
                if (!p.Exists()) continue;
                try
                {
                    if (p.IsPlayer) continue;
                    if (p.IsDead) continue;
                    // Police officers never act as witnesses.
                    try { if (LsFunctions.IsPolice(p)) continue; } catch { }
                    if (p.IsInVehicle()) continue; // ignore peds in vehicles (e.g. passing traffic)
                    int handle = p.Handle;
                    int lastReacted;
                    // The cooldown is keyed by handle, so a handle the game reuses for a new ped
                    // inherits the old ped's cooldown.
                    if (reactedPeds.TryGetValue(handle, out lastReacted) && now - lastReacted < PED_REACTION_COOLDOWN_MS) continue;

                    Vector3 pedPos = p.Position;
                    float dist = pedPos.DistanceTo(playerPos);
                    // The nearby-peds query already used this radius; this keeps the check against
                    // the player position read above.
                    if (dist > WITNESS_DISTANCE_M) continue;
                    if (!LsFunctions.CanSee(p, LSL.player.Character)) continue;

                    // NextDouble is in [0,1), so this lets about 18% of passing peds through.
                    if (LSL.rnd.NextDouble() > REACTION_CHANCE) continue;

                    // Stamped before the reaction runs, so a ped whose reaction throws still waits
                    // out the cooldown.
                    reactedPeds[handle] = now;

                    // Choose a reaction.
                    double pick = LSL.rnd.NextDouble();
                    // One roll splits as [0,0.25) call, [0.25,0.55) walk away, [0.55,1) stare:
                    // 25/30/45%.
                    if (pick < 0.25) ReactPhoneCall(p, now);
                    else if (pick < 0.55) ReactWalkAway(p);
                    else ReactLookAndStare(p);
                }
                catch { /* skip this ped */ }
            }

            ResolvePendingCalls(now);

            // Prune the reaction cache so it never grows unbounded.
            if (reactedPeds.Count > 256)
            {
                // Only entries older than 60 sec are dropped. If all are newer, the map stays
                // above 256 until they age out.
                var toRemove = new List<int>();
                foreach (var kv in reactedPeds) if (now - kv.Value > 60000) toRemove.Add(kv.Key);
                foreach (int h in toRemove) reactedPeds.Remove(h);
            }
        }

        private static void ReactLookAndStare(Ped p)
        {
            try
            {
                p.Task.LookAt(LSL.player.Character, 4000);
            }
            catch { }
        }

        private static void ReactWalkAway(Ped p)
        {
            try
            {
                p.Task.ClearAll();
                Vector3 away = (p.Position - LSL.player.Character.Position);
                // If the ped stands exactly on the player, the difference is zero and normalizing
                // it gives no usable direction.
                away = new Vector3(away.X, away.Y, away.Z).Normalized;
                Vector3 dest = p.Position + away * 30f;
                p.Task.GoTo(dest);
            }
            catch { }
        }

        private static void ReactPhoneCall(Ped p, int now)
        {
            try
            {
                // Ped acts like they're making a phone call.
                Function.Call(Hash.TASK_PLAY_ANIM, p, "cellphone@", "cellphone_call_listen_base", 8f, -8f, -1, 49, 0f, false, false, false);
                // Delay is 12000 to 21999 ms, since Next's upper bound is exclusive.
                int delay = 12000 + LSL.rnd.Next(0, 10000);
                pendingCalls.Add(new PendingCopCall { ResolveAtGameTime = now + delay, CallerPosAtCall = p.Position });
            }
            catch { }
        }

        private static void ResolvePendingCalls(int now)
        {
            // Walks backwards so RemoveAt does not shift entries that are not yet visited.
            for (int i = pendingCalls.Count - 1; i >= 0; i--)
            {
                if (now < pendingCalls[i].ResolveAtGameTime) continue;

                try
                {
                    // The outcome uses the wanted level and area at resolve time, not at call
                    // time.
                    int wanted = Game.Player.WantedLevel;
                    if (wanted < 1)
                    {
                        try { LSL.TriggerDrugInvestigation("Witness called 911 on the deal. Police are pulling up."); } catch { }
                        try { UI.Notify("~o~Witness:~s~ a civilian called 911 on your last deal."); } catch { }
                    }
                    else if (LSL.areaIndex >= 0 && LSL.areas != null && LSL.areaIndex < LSL.areas.Count)
                    {
                        // Each call that resolves while wanted adds 25 heat to the current area,
                        // capped at 1000.
                        LSL.areas[LSL.areaIndex].Heat = Math.Min(1000, LSL.areas[LSL.areaIndex].Heat + 25);
                    }
                }
                catch { }

                // A call is removed even when resolving it threw, so it never fires twice.
                pendingCalls.RemoveAt(i);
            }
        }
    }
}
