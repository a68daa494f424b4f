namespace RaldaLia
{
    using System;
    using System.Collections.Generic;
    using GTA;
    using GTA.Math;
    using GTA.Native;

    /// <summary>
    /// RDR2-style "east side stories". While the player walks through the
    /// city, small street events spawn nearby: two strangers arguing, a deal
    /// going down, a robbery, a gang posted on a corner, a fight breaking
    /// out, a junkie nodded out, a drunk wandering, a lost tourist.
    ///
    /// Every 8s the tick checks whether a new event is due, picks a zone- and
    /// hour-weighted event type and places it 25-45m from the player (a safe
    /// ped coordinate, falling back to the ground height at the offset).
    /// Each event gets a map blip and a notification, and is despawned
    /// after 3 minutes.
    /// </summary>
    internal static class OtbStreetEvents
    {
        // ---- Tunables ----
        private const int TICK_INTERVAL_MS = 8000;
        private const int MIN_SPAWN_GAP_MS = 110000;
        private const int MAX_SPAWN_GAP_MS = 210000;
        private const int MAX_ACTIVE_EVENTS = 2;

        public static bool Enabled = true;
        private static int lastTickAtMs = 0;
        private static int nextSpawnAtMs = 0;
        private static readonly List<ActiveEvent> active = new List<ActiveEvent>();

        private static readonly Random rng = new Random(Environment.TickCount);

        // ---- Vanilla model pools ----
        // Vanilla GTA V ped models per role.
        private static readonly string[] PoolGang = new string[]
        {
            "g_m_y_ballasout_01", "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01",
            "g_m_y_lost_01", "g_m_y_lost_02",
            "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03",
            "g_m_y_pologoon_01", "g_m_y_pologoon_02",
            "g_m_y_salvagoon_01", "g_m_y_strpunk_01"
        };
        private static readonly string[] PoolBuyer = new string[]
        { "a_m_y_hipster_01", "a_m_y_hipster_02", "a_m_y_business_01", "a_m_y_downtown_01", "a_m_y_skater_01" };
        private static readonly string[] PoolCivilian = new string[]
        {
            "a_m_y_business_01", "a_m_y_business_02", "a_f_y_business_01", "a_m_m_bevhills_01",
            "a_f_y_fitness_01", "a_m_y_genstreet_01", "a_f_y_business_02", "a_m_y_yoga_01"
        };
        private static readonly string[] PoolJunkie = new string[]
        { "a_m_y_downtown_01", "a_m_m_downtown_01", "a_m_y_skidrow_01", "a_m_m_skidrow_01", "a_m_y_acult_01", "a_f_y_skidrow_01" };
        private static readonly string[] PoolDrunk = new string[]
        { "a_m_m_downtown_01", "a_m_m_drowner_01", "a_m_y_downtown_01", "a_m_y_skidrow_01" };
        private static readonly string[] PoolTourist = new string[]
        { "a_m_y_tourist_01", "a_f_y_tourist_01", "a_f_y_tourist_02", "a_m_y_business_01", "a_f_y_fitness_02" };
        // Models used for a street fight.
        private static readonly string[] PoolFighter = new string[]
        { "g_m_y_ballasout_01", "g_m_y_famca_01", "a_m_y_hipster_03", "a_m_m_hasjew_01", "a_m_y_genstreet_01" };
        private static readonly string[] PoolArgument = new string[]
        { "a_m_y_genstreet_01", "a_f_y_business_01", "a_m_m_eastsa_01", "a_f_y_clubcust_01", "a_m_y_skater_01", "a_m_m_business_01" };

        internal sealed class ActiveEvent
        {
            public EventKind Kind;
            public int SpawnedAtMs;
            public int DespawnAtMs;
            public List<int> PedHandles = new List<int>();
            public Vector3 Center;
            public bool Resolved = false;

            // Map blip handle so the player can see the event marker.
            // Cleared in Despawn.
            public int BlipHandle = 0;
        }

        internal enum EventKind
        {
            Argument,        // two peds yell at each other
            DrugDeal,        // gang member sells to a buyer
            Robbery,         // civilian getting jumped
            GangPatrol,
            Fight,           // brawl between two peds
            JunkieCrisis,    // junkie nodded out
            Drunk,           // wandering drunk
            LostTourist,
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            // World combat visuals stand down during a shootout — another
            // fight nearby reads as more shots, not as background life.
            if (OtbCombatPressure.IsHot()) return;
            try
            {
                int now = Environment.TickCount;
                // Subtraction of two TickCount values stays correct across the int wraparound,
                // unlike comparing now against a stored deadline; a lastTickAtMs of 0 marks the
                // first pass, which runs on the first tick whatever the sign of now.
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                if (lastTickAtMs == 0) nextSpawnAtMs = now;
                lastTickAtMs = now;
                // The quota is claimed before the dialog check and the TTL sweep, so a pass
                // skipped for a running conversation has already spent its claim and also delays
                // despawning expired events until the next pass.
                if (!OtbSpawnQuota.TryClaim("streetevents")) return;

                // Don't pop a scene centimeters away from someone mid-sentence:
                // skip this pass while a dialog or banter is running.
                try { if (PremiumLiveDialog.IsConversationActive()) return; } catch { }

                // Despawn anything older than its TTL.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    ActiveEvent ev = active[i];
                    // A null entry is dropped along with expired ones, so the list never keeps a
                    // hole that would count against MAX_ACTIVE_EVENTS.
                    if (ev == null || now >= ev.DespawnAtMs)
                    {
                        try { Despawn(ev); } catch { }
                        // Removal happens even if Despawn threw, so one bad event cannot block the
                        // slot forever.
                        active.RemoveAt(i);
                    }
                }

                // Spawn a new event when there is room and the gap has passed.
                if (active.Count < MAX_ACTIVE_EVENTS && now >= nextSpawnAtMs)
                {
                    try { TrySpawnEvent(); } catch (Exception ex) { try { OtbCrashTrail.Log("StreetEvents.spawn.ex", ex.Message); } catch { } }
                    // The next gap is rescheduled whether the spawn succeeded, returned null or
                    // threw, so a failing spot cannot cause a retry every 8s. Next's upper bound
                    // is exclusive: the gap is 110000 to 209999 ms.
                    nextSpawnAtMs = now + rng.Next(MIN_SPAWN_GAP_MS, MAX_SPAWN_GAP_MS);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("StreetEvents.tick.ex", ex.Message); } catch { } }
        }

        private static void TrySpawnEvent()
        {
            Ped player = null;
            try { player = LSL.player?.Character; } catch { }
            if (player == null) return;
            bool alive = false;
            try { alive = player.Exists() && !player.IsDead; } catch { }
            if (!alive) return;

            Vector3 pos = PickStreetPos(player.Position, 25f, 45f);
            // Zero is the failure marker from PickStreetPos; a real spot exactly at the origin
            // would be rejected too.
            if (pos == Vector3.Zero) return;
            EventKind kind = PickEventForZone(pos);
            try { OtbCrashTrail.Danger("StreetEvents.spawn", "kind=" + kind.ToString() + " pos=" + pos.X.ToString("F0") + "," + pos.Y.ToString("F0")); } catch { }

            ActiveEvent ev = null;
            try
            {
                switch (kind)
                {
                    case EventKind.Argument: ev = SpawnArgument(pos); break;
                    case EventKind.DrugDeal: ev = SpawnDrugDeal(pos); break;
                    case EventKind.Robbery: ev = SpawnRobbery(pos); break;
                    case EventKind.GangPatrol: ev = SpawnGangPatrol(pos); break;
                    case EventKind.Fight: ev = SpawnFight(pos); break;
                    case EventKind.JunkieCrisis: ev = SpawnJunkieCrisis(pos); break;
                    case EventKind.Drunk: ev = SpawnDrunk(pos); break;
                    case EventKind.LostTourist: ev = SpawnLostTourist(pos); break;
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("StreetEvents.spawn.kind.ex", kind.ToString() + " " + ex.Message); } catch { }
                return;
            }
            // Null means the spawner gave up (a model failed to load or no peds were tracked);
            // nothing is added, no blip and no notification.
            if (ev == null) return;

            ev.Kind = kind;
            ev.SpawnedAtMs = Environment.TickCount;
            // 180000 ms is the three-minute lifetime; SpawnedAtMs is read again here rather than
            // reusing the tick's now, since model and anim loading waits inside the spawner.
            ev.DespawnAtMs = ev.SpawnedAtMs + 180000;
            ev.Center = pos;
            // The event is listed before its blip exists, so a blip failure still leaves the peds
            // tracked and despawned on schedule.
            active.Add(ev);

            try
            {
                Blip blip = World.CreateBlip(pos);
                if (blip != null)
                {
                    // The int return is cast to the enum, so any number the game accepts works
                    // even without a named member.
                    try { blip.Sprite = (BlipSprite)BlipSpriteFor(kind); } catch { }
                    try { blip.Color = (BlipColor)BlipColorFor(kind); } catch { }
                    try { blip.Scale = 0.85f; } catch { }
                    try { blip.IsShortRange = true; } catch { }
                    try { blip.Name = "Street: " + DescribeKind(kind); } catch { }
                    // Only the handle is kept; Despawn rebuilds a Blip from it, so a BlipHandle of
                    // 0 means no marker to delete.
                    ev.BlipHandle = blip.Handle;
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("StreetEvents.blip.ex", ex.Message); } catch { } }

            try { UI.Notify("~b~Street~s~: " + DescribeKind(kind) + " nearby — check your map."); } catch { }
        }

        /// <summary>
        /// Blip colors / sprites per EventKind.
        /// </summary>
        private static int BlipColorFor(EventKind k)
        {
            switch (k)
            {
                case EventKind.Argument: return 5;
                case EventKind.Fight: return 6;
                case EventKind.Robbery: return 1;
                case EventKind.GangPatrol: return 27;
                case EventKind.DrugDeal: return 2;
                case EventKind.JunkieCrisis: return 17;
                case EventKind.Drunk: return 47;
                case EventKind.LostTourist: return 3;
                default: return 0;
            }
        }

        private static int BlipSpriteFor(EventKind k)
        {
            switch (k)
            {
                case EventKind.Argument: return 280;
                case EventKind.Fight: return 311;
                case EventKind.Robbery: return 273;
                case EventKind.GangPatrol: return 84;
                case EventKind.DrugDeal: return 51;
                case EventKind.JunkieCrisis: return 426;
                case EventKind.Drunk: return 93;
                case EventKind.LostTourist: return 280;
                default: return 280;
            }
        }

        private static EventKind PickEventForZone(Vector3 pos)
        {
            string zone = "";
            try { zone = Compat.WorldCompat.GetZoneNameLabel(pos) ?? ""; } catch { }
            string zUp = (zone ?? "").ToUpperInvariant();

            int hour = 12; try { hour = Function.Call<int>(Hash.GET_CLOCK_HOURS); } catch { }
            // Night runs 21:00 through 05:59; if the clock read fails the hour stays 12 and the
            // pick uses day weights.
            bool night = hour < 6 || hour >= 21;

            // Matching is by substring of the upper-cased zone label, so one short fragment can
            // hit several zones; an empty label matches no group and leaves all flags false.
            bool isSouthCentral = zUp.Contains("DAVIS") || zUp.Contains("CHAMH") ||
                                  zUp.Contains("GRAND") || zUp.Contains("FORUM") ||
                                  zUp.Contains("STRAW") || zUp.Contains("RANCHO") ||
                                  zUp.Contains("HARMO") || zUp.Contains("LAMES");
            bool isHills = zUp.Contains("VINEWOOD") || zUp.Contains("ROCKFORD") ||
                           zUp.Contains("DELP") || zUp.Contains("MORNINGWOOD") ||
                           zUp.Contains("RICHMAN") || zUp.Contains("VESP");
            bool isDowntown = zUp.Contains("PILL") || zUp.Contains("DOWN") ||
                              zUp.Contains("ELYSI");

            // Weights — equal-ish, with slight zone bias.
            Dictionary<EventKind, int> w = new Dictionary<EventKind, int>
            {
                [EventKind.Argument] = 5,
                [EventKind.DrugDeal] = isSouthCentral ? (night ? 25 : 10) : 3,
                [EventKind.Robbery] = (isSouthCentral || isDowntown) ? (night ? 18 : 6) : 2,
                [EventKind.GangPatrol] = isSouthCentral ? 18 : 0,
                [EventKind.Fight] = (isSouthCentral || isDowntown) ? 12 : 5,
                [EventKind.JunkieCrisis] = isDowntown ? 25 : (isSouthCentral ? 8 : 3),
                [EventKind.Drunk] = night ? 12 : 4,
                [EventKind.LostTourist] = (isHills || zUp.Contains("VINE")) ? 8 : (isSouthCentral ? 12 : 5),
            };

            // Weighted pick.
            int total = 0;
            foreach (int v in w.Values) total += v;
            // Total can only reach zero if every weight is zero, which the fixed minimums here
            // rule out; the guard keeps Next from being given an empty range.
            if (total <= 0) return EventKind.Argument;
            // Example: day outside any listed zone gives 5+3+2+0+5+3+4+5 = 27, so rn is in 0..26
            // and Argument takes 0..4, DrugDeal 5..7, and so on in insertion order.
            int rn = rng.Next(0, total);
            int running = 0;
            foreach (KeyValuePair<EventKind, int> p in w)
            {
                running += p.Value;
                if (rn < running) return p.Key;
            }
            // Unreachable while rn < total, since running ends at total; it only satisfies the
            // compiler.
            return EventKind.Argument;
        }

        /// <summary>
        /// Open-world scatter: picks a point 25-45m around the player so
        /// events show up across whatever area the player is in. Prefers a
        /// safe ped coordinate near the point and falls back to the ground
        /// height at the offset.
        /// </summary>
        private static Vector3 PickStreetPos(Vector3 origin, float minR, float maxR)
        {
            try
            {
                // Every path inside the loop returns on the first pass, so only one of the 8
                // attempts ever runs.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    double ang = rng.NextDouble() * Math.PI * 2;
                    double r = minR + rng.NextDouble() * (maxR - minR);
                    float cx = origin.X + (float)(Math.Cos(ang) * r);
                    float cy = origin.Y + (float)(Math.Sin(ang) * r);
                    float nz;
                    try
                    {
                        OutputArgument outNode = new OutputArgument();
                        Function.Call(Hash.GET_SAFE_COORD_FOR_PED,
                            cx, cy, origin.Z, true, outNode, 16);
                        Vector3 node = outNode.GetResult<Vector3>();
                        // A zero result is treated as no safe spot found and drops to the ground
                        // fallback.
                        if (node != Vector3.Zero) return node;
                    }
                    catch { }
                    // Fallback: just the ground at the offset.
                    nz = origin.Z;
                    try
                    {
                        OutputArgument outGround = new OutputArgument();
                        // The probe starts 50 m above the player so ground on a slope or rooftop
                        // above the player can still be found.
                        Function.Call(Hash.GET_GROUND_Z_FOR_3D_COORD, cx, cy, origin.Z + 50f, outGround, false);
                        nz = outGround.GetResult<float>();
                    }
                    catch { }
                    // A ground height of zero or below is taken as a failed probe and the player's
                    // height is used, so spots truly below sea level get the player's Z.
                    return new Vector3(cx, cy, nz > 0 ? nz : origin.Z);
                }
            }
            catch { }
            return Vector3.Zero;
        }

        // ---- Event implementations ----

        /// <summary>EVENT_ARGUMENT: two peds facing each other gesturing.</summary>
        private static ActiveEvent SpawnArgument(Vector3 pos)
        {
            var ev = new ActiveEvent();
            Ped p1 = SpawnPed(PickModel(PoolArgument), pos);
            Ped p2 = SpawnPed(PickModel(PoolArgument), Offset(pos, 1.4f));
            // Both peds are required; if one failed, the other is released rather than left
            // persistent and untracked.
            if (p1 == null || p2 == null) { Cleanup(p1, p2); return null; }
            TrackPed(ev, p1); TrackPed(ev, p2);
            FacePed(p1, p2);
            FacePed(p2, p1);
            // Keep both on their tasks so they stay in the scene.
            try { Function.Call(Hash.SET_PED_KEEP_TASK,
                p1, true); } catch { }
            try { Function.Call(Hash.SET_PED_KEEP_TASK,
                p2, true); } catch { }
            // A positive duration plays once for that many ms, so the tablet idle ends after 8 s
            // instead of looping; the gesture lasts 4 s.
            LoadDictAndPlay(p1, "amb@code_human_in_bus_passenger_idles@female@tablet@base", "base", TICK_INTERVAL_MS);
            LoadDictAndPlay(p2, "gestures@m@standing@casual", "gesture_damn_hard", 4000);
            try { Function.Call((Hash)0xBC9AE166038A5CEC, p1, 7, 0); } catch { }
            try { Function.Call((Hash)0xBC9AE166038A5CEC, p2, 6, 0); } catch { }
            return ev;
        }

        /// <summary>EVENT_DRUG_DEAL: one gang member hands to one buyer.</summary>
        private static ActiveEvent SpawnDrugDeal(Vector3 pos)
        {
            var ev = new ActiveEvent();
            Ped seller = SpawnPed(PickModel(PoolGang), pos);
            Ped buyer = SpawnPed(PickModel(PoolBuyer), Offset(pos, 1.0f));
            if (seller == null || buyer == null) { Cleanup(seller, buyer); return null; }
            TrackPed(ev, seller); TrackPed(ev, buyer);
            FacePed(seller, buyer);
            FacePed(buyer, seller);
            LoadDictAndPlay(seller, "anim@amb@drugs_humans@world_human_drug_dealer_hard@male_a@base", "base", -1);
            LoadDictAndPlay(buyer, "amb@world_human_stand_mobile@male@text@base", "base", -1);
            return ev;
        }

        /// <summary>EVENT_ROBBERY: gang member holds up a civvie at gunpoint.</summary>
        private static ActiveEvent SpawnRobbery(Vector3 pos)
        {
            var ev = new ActiveEvent();
            Ped thug = SpawnPed(PickModel(PoolGang), pos);
            Ped vic = SpawnPed(PickModel(PoolCivilian), Offset(pos, 1.2f));
            if (thug == null || vic == null) { Cleanup(thug, vic); return null; }
            TrackPed(ev, thug); TrackPed(ev, vic);
            try { Function.Call(Hash.GIVE_WEAPON_TO_PED, thug, 453432689, 200, false, true); } catch { }
            // The aim task is bounded by the same 8000 ms, so the hold-up pose does not last the
            // whole event.
            try { Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, thug, vic, (int)TICK_INTERVAL_MS, false); } catch { }
            LoadDictAndPlay(vic, "random@arrests@busted", "idle_b", -1);
            return ev;
        }

        /// <summary>EVENT_GANG_PATROL: two or three gang members stopped at a corner.</summary>
        private static ActiveEvent SpawnGangPatrol(Vector3 pos)
        {
            var ev = new ActiveEvent();
            // Upper bound is exclusive: two or three peds.
            int n = rng.Next(2, 4);
            string[] pool = PoolGang;
            for (int i = 0; i < n; i++)
            {
                // The offset radius grows with each ped (1.2, 1.9, 2.6 m) to keep them from
                // spawning on top of each other.
                Ped g = SpawnPed(pool[rng.Next(pool.Length)], Offset(pos, 1.2f + i * 0.7f));
                if (g != null)
                {
                    TrackPed(ev, g);
                    try { Function.Call(Hash.GIVE_WEAPON_TO_PED, g, 453432689, 100, false, false); } catch { }
                    // Give each a casual post-up so it reads as a gathered crew.
                    try { OtbPedRealism.PostUpHere(g); } catch { }
                }
            }
            // A patrol is kept if at least one ped spawned; unlike the paired scenes, partial
            // success is accepted.
            if (ev.PedHandles.Count == 0) return null;
            return ev;
        }

        /// <summary>EVENT_FIGHT: a fist fight. Two peds lose their weapons,
        /// square up unarmed with extra health, won't flee, and are put in
        /// two mutually hostile relationship groups before being tasked to
        /// fight each other.</summary>
        private static unsafe ActiveEvent SpawnFight(Vector3 pos)
        {
            var ev = new ActiveEvent();
            Ped f1 = SpawnPed(PickModel(PoolFighter), pos);
            Ped f2 = SpawnPed(PickModel(PoolFighter), Offset(pos, 1.5f));
            if (f1 == null || f2 == null) { Cleanup(f1, f2); return null; }
            TrackPed(ev, f1); TrackPed(ev, f2);

            // Let both react to events again, empty their hands and switch
            // them to fists.
            try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, f1, false); } catch { }
            try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, f2, false); } catch { }
            try { Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, f1, true); } catch { }
            try { Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, f2, true); } catch { }
            try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, f1, (-1569615261), true); } catch { }
            try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, f2, (-1569615261), true); } catch { }

            foreach (Ped f in new Ped[] { f1, f2 })
            {
                // Combat attributes, ability, movement and range for a melee
                // brawl, no fleeing, extra health, and keep the task.
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, f, 5, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, f, 17, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, f, 46, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, f, 1, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, f, 0, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, f, 2, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, f, 41, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, f, 2); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, f, 3); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_RANGE, f, 0); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, f, 0, false); } catch { }
                try { Function.Call((Hash)0x9AC577F5A12AD8A9, f, (-957453492)); } catch { }
                // Health is set to the raised maximum so both start full with 75 above their
                // model's default.
                try { int mh = ((Entity)f).MaxHealth; ((Entity)f).MaxHealth = mh + 75; ((Entity)f).Health = ((Entity)f).MaxHealth; } catch { }
                try { Function.Call(Hash.SET_PED_KEEP_TASK, f, true); } catch { }
            }

            // Dedicated mutually hostile relationship group pair so the two
            // brawlers hate each other at the rel-group level.
            int rgA = 0, rgB = 0;
            try { Function.Call(Hash.ADD_RELATIONSHIP_GROUP, "OTB_FIGHTER_A", (void*)&rgA); } catch { }
            try { Function.Call(Hash.ADD_RELATIONSHIP_GROUP, "OTB_FIGHTER_B", (void*)&rgB); } catch { }
            // If the group call did not fill the out value, the name hash is used instead, so
            // later calls still get a non-zero group.
            if (rgA == 0) rgA = Game.GenerateHash("OTB_FIGHTER_A");
            if (rgB == 0) rgB = Game.GenerateHash("OTB_FIGHTER_B");
            try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, f1, rgA); } catch { }
            try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, f2, rgB); } catch { }
            // Both directions are set because relationships between groups are one-way.
            try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, rgA, rgB); } catch { }
            try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 5, rgB, rgA); } catch { }
            // Both brawler groups and the player's group respect each other
            // so the fight doesn't turn on the player.
            uint playerRel = (uint)Game.GenerateHash("PLAYER");
            try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, rgA, (int)playerRel); } catch { }
            try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, rgB, (int)playerRel); } catch { }
            try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, (int)playerRel, rgA); } catch { }
            try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, (int)playerRel, rgB); } catch { }

            // Task each to target the other, then a FightAgainst task on top.
            try { Function.Call(Hash.TASK_COMBAT_PED, f1, f2, 0, 16); } catch { }
            try { Function.Call(Hash.TASK_COMBAT_PED, f2, f1, 0, 16); } catch { }
            // Both tasks are issued; the managed FightAgainst replaces the native combat task just
            // given, with -1 meaning no timeout.
            try { f1.Task.FightAgainst(f2, -1); } catch { }
            try { f2.Task.FightAgainst(f1, -1); } catch { }
            try { OtbCrashTrail.Log("StreetEvents.fight.spawned", "fists"); } catch { }
            return ev;
        }

        /// <summary>EVENT_JUNKIE_CRISIS: a junkie ped in a looping junkie idle.</summary>
        private static ActiveEvent SpawnJunkieCrisis(Vector3 pos)
        {
            var ev = new ActiveEvent();
            Ped j = SpawnPed(PickModel(PoolJunkie), pos);
            // Single-ped scenes need no cleanup on failure since nothing else was spawned.
            if (j == null) return null;
            TrackPed(ev, j);
            LoadDictAndPlay(j, "anim@amb@drugs_humans@world_human_junkie@male_a@base", "base", -1);
            return ev;
        }

        /// <summary>EVENT_DRUNK: drunk ped wandering erratically.</summary>
        private static ActiveEvent SpawnDrunk(Vector3 pos)
        {
            var ev = new ActiveEvent();
            Ped d = SpawnPed(PickModel(PoolDrunk), pos);
            if (d == null) return null;
            TrackPed(ev, d);
            // The clipset is requested without waiting for it to load, so the walk style can fail
            // to apply on a first use.
            try { Function.Call(Hash.REQUEST_ANIM_SET, "MOVE_M@DRUNK@VERYDRUNK"); } catch { }
            try { Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, d, "MOVE_M@DRUNK@VERYDRUNK", 1.0f); } catch { }
            try { d.Task.WanderAround(d.Position, 8f); } catch { }
            return ev;
        }

        /// <summary>EVENT_LOST_TOURIST: tourist holding a map.</summary>
        private static ActiveEvent SpawnLostTourist(Vector3 pos)
        {
            var ev = new ActiveEvent();
            Ped t = SpawnPed(PickModel(PoolTourist), pos);
            if (t == null) return null;
            TrackPed(ev, t);
            LoadDictAndPlay(t, "amb@world_human_tourist_map@male@base", "base", -1);
            return ev;
        }

        // ---- Primitives ----
        private static Ped SpawnPed(string modelName, Vector3 pos)
        {
            try
            {
                var m = new Model(modelName);
                m.Request(800);
                int w = 0;
                // At most about 30 × 20 ms = 600 ms of polling; Script.Wait yields the game, so
                // this runs only from the script's own tick.
                while (!m.IsLoaded && w < 30) { Script.Wait(20); w++; }
                // The model is released on every path so the request does not keep it resident.
                if (!m.IsLoaded) { try { m.MarkAsNoLongerNeeded(); } catch { } return null; }
                Ped p = World.CreatePed(m, pos, 0f);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (p == null) return null;
                // Persistence stops the game from culling the ped before Despawn; Despawn and
                // Cleanup undo it with MarkAsNoLongerNeeded.
                try { p.IsPersistent = true; } catch { }
                try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p, true); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false); } catch { }
                // Dress them and give them a voice. Gang-flavored models
                // get gang voices.
                try
                {
                    OtbPedRealism.RandomizeOutfit(p);
                    // Matching is on substrings of the model name, so several pool names such as
                    // the lost and mexgoon models do not count as gang-flavoured.
                    bool gangyLook = modelName != null &&
                                     (modelName.Contains("balla") || modelName.Contains("famca") ||
                                      modelName.Contains("famdn") || modelName.Contains("famfor") ||
                                      modelName.Contains("vagos") || modelName.Contains("salton") ||
                                      modelName.Contains("strpunk") || modelName.Contains("ammu"));
                    OtbPedRealism.SetRandomAmbientVoice(p, gangyLook);
                }
                catch { }
                return p;
            }
            catch { return null; }
        }

        private static void TrackPed(ActiveEvent ev, Ped p)
        { try { if (p != null && p.Exists()) ev.PedHandles.Add(p.Handle); } catch { } }

        private static Vector3 Offset(Vector3 p, float d)
        {
            double a = rng.NextDouble() * Math.PI * 2;
            return new Vector3(p.X + (float)(Math.Cos(a) * d), p.Y + (float)(Math.Sin(a) * d), p.Z);
        }

        private static void FacePed(Ped a, Ped b)
        { try { if (a != null && b != null) Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, a, b, -1); } catch { } }

        private static void LoadDictAndPlay(Ped p, string dict, string clip, int durationMs)
        {
            try
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, dict);
                int w = 0;
                // Up to 12 × 50 ms = 600 ms of waiting; if the dictionary still is not in memory
                // the ped is left without the animation.
                while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict) && w < 12) { Script.Wait(50); w++; }
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict)) return;
                // Negative duration means loop forever; zero also plays once with -1 as its
                // length.
                AnimationFlags flags = (durationMs < 0 ? AnimationFlags.Loop : AnimationFlags.None);
                p.Task.PlayAnimation(dict, clip, 8.0f, (durationMs > 0 ? durationMs : -1), flags);
            }
            catch { }
        }

        private static void Cleanup(params Ped[] peds)
        {
            try
            {
                foreach (var p in peds)
                {
                    if (p == null) continue;
                    try { p.MarkAsNoLongerNeeded(); } catch { }
                }
            }
            catch { }
        }

        private static void Despawn(ActiveEvent ev)
        {
            if (ev == null) return;
            // Clear the map blip first so the player stops seeing the
            // marker the moment the event ends.
            try
            {
                if (ev.BlipHandle != 0)
                {
                    try { new Blip(ev.BlipHandle).Delete(); } catch { }
                    ev.BlipHandle = 0;
                }
            }
            catch { }
            try
            {
                foreach (int h in ev.PedHandles)
                {
                    try
                    {
                        // Despawn does not delete peds; it returns them to ambient AI, and the
                        // game removes them when it chooses.
                        if (h == 0) { continue; }
                        Ped p = Entity.FromHandle(h) as Ped;
                        if (p != null && p.Exists())
                        {
                            try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p, false); } catch { }
                            try { p.MarkAsNoLongerNeeded(); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>Random pick from a model name array, with a first-entry fallback.</summary>
        private static string PickModel(string[] pool)
        { try { return pool[rng.Next(pool.Length)]; } catch { return pool[0]; } }

        /// <summary>Human label used in the map blip's name + notify line.</summary>
        private static string DescribeKind(EventKind k)
        {
            switch (k)
            {
                case EventKind.Argument: return "argument heating up";
                case EventKind.DrugDeal: return "deal going down";
                case EventKind.Robbery: return "robbery in progress";
                case EventKind.GangPatrol: return "gang posted up";
                case EventKind.Fight: return "fight breaking out";
                case EventKind.JunkieCrisis: return "junkie strung out";
                case EventKind.Drunk: return "drunk stumbling around";
                case EventKind.LostTourist: return "tourist in the wrong hood";
                default: return "something happening";
            }
        }
    }
}
