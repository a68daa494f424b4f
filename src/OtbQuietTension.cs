using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Low-key ambient world events that build tension without forcing
    /// combat or a quest.
    ///
    /// Checked once a minute, skipped in combat or at wanted level 2+.
    /// A score from Heat, Fear and active gang beefs must reach 15; the
    /// higher the score, the shorter the cooldown between events
    /// (10 min down to 2 min).
    ///
    /// Event types (weighted):
    ///   25% staring ped — a nearby ped stands still and watches the
    ///       player, then wanders off.
    ///   25% person filming you — a ped brings the phone out and films,
    ///       sometimes followed by a bystander tweet.
    ///   20% whispering pair — up to two peds look at the player, then
    ///       wander off.
    ///   20% following car — a vehicle spawns behind the player and
    ///       follows at a distance.
    ///   10% setup DM — a message asking the player to pull up somewhere.
    /// </summary>
    internal static class OtbQuietTension
    {
        public static bool Enabled = true;
        private const int TICK_INTERVAL_MS = 60000; // 60s
        private static readonly System.Random rng = new System.Random();
        private static int _lastTickAtMs = 0;
        private static int _lastEventAtMs = 0;

        /// <summary>Sender names used for the setup DM.</summary>
        private static readonly string[] SETUP_SENDERS = new string[] {
            "Loyal", "Tre", "Real", "Cuz", "Bigs", "Money", "Tweezy"
        };

        public static void OnTick()
        {
            if (!Enabled) return;
            if (OtbSafeMode.ShouldSkip("quiettension")) return;
            if (OtbCombatPressure.IsHotOrGrace()) return;
            int now = System.Environment.TickCount;
            // Subtracting before comparing keeps the interval check correct when
            // Environment.TickCount wraps negative after about 24.8 days of uptime.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            // The minute timer restarts even when a later guard returns, so a failed eligibility
            // check waits a full minute before the next try.
            _lastTickAtMs = now;
            // A spawn-quota claim is taken every minute that passes the timer, including minutes
            // that end without an event because the score or cooldown blocks it.
            if (!OtbSpawnQuota.TryClaim("quiettension")) return;
            try
            {
                Ped pla = LSL.player?.Character;
                if (pla == null || !pla.Exists() || pla.IsDead) return;

                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { }
                if (wanted >= 2) return;

                // Eligibility — Heat, Fear and active beefs
                int heat = 0, fear = 0;
                try { heat = OtbRepDimensions.Get(OtbRepDimensions.Axis.Heat); } catch { }
                try { fear = OtbRepDimensions.Get(OtbRepDimensions.Axis.Fear); } catch { }
                int grudgeCount = 0;
                try
                {
                    var beefed = OtbFactionGrudges.GetActiveBeefedGangs(30);
                    if (beefed != null) grudgeCount = beefed.Count;
                }
                catch { }
                // Each of heat and fear contributes half its value and each active beef adds 10,
                // capped at 100; for example heat 20, fear 0 and one beef give 10 + 0 + 10 = 20.
                int score = Math.Min(100, heat / 2 + fear / 2 + grudgeCount * 10);
                // A score of 15 is the floor; heat or fear alone must reach 30 to pass without a
                // beef.
                if (score < 15) return;

                // Each score point cuts 4 s from the cooldown: score 20 gives 600000 - 80000 = 520
                // s, and from score 120 down it would hit the 120 s floor, so with the cap at 100
                // the floor is reached only at 100 itself (600000 - 400000 = 200 s).
                int cooldownMs = Math.Max(120000, 600000 - score * 4000);
                if (_lastEventAtMs != 0 && now - _lastEventAtMs < cooldownMs) return;
                // The event timestamp is set before the event runs, so an event that finds no
                // suitable ped still consumes the cooldown.
                _lastEventAtMs = now;

                Vector3 pp = pla.Position;
                // Buckets 0-24, 25-49, 50-69, 70-89 and 90-99 give the 25/25/20/20/10 split.
                int r = rng.Next(100);
                if (r < 25)      FireStaringPed(pla, pp);
                else if (r < 50) FireFilmingPed(pla, pp);
                else if (r < 70) FireWhisperingPair(pla, pp);
                else if (r < 90) FireFollowingCar(pla, pp);
                else              FireSetupDm();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("QuietTension.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>10% — a synthetic contact DMs the player to pull up
        /// somewhere, mirrored as an important tweet feedback.</summary>
        private static void FireSetupDm()
        {
            try
            {
                string sender = SETUP_SENDERS[rng.Next(SETUP_SENDERS.Length)];
                // The id mixes the sender with the current tick count, so repeated DMs from one
                // sender normally get distinct synthetic contacts; the modulo keeps it to five
                // digits.
                string pid = "SYN-SETUP-" + (Math.Abs((sender + DateTime.UtcNow.Ticks).GetHashCode()) % 99999).ToString("D5");
                // The phone suffix is derived from the id and always falls between 200 and 899.
                string phone = "555-0" + (200 + Math.Abs(pid.GetHashCode()) % 700).ToString("D3");
                try { OtbCore.GetOrCreateSynthetic(pid, sender, "Civilian", phone); } catch { }

                string[] locations = new[] {
                    "Forum Drive", "the trap on Strawberry", "Davis Plaza",
                    "the carwash on Forum", "Grove"
                };
                string loc = locations[rng.Next(locations.Length)];
                string msg = "yo bro it's " + sender + ". got somethin for u. pull up to " + loc
                           + " in like 20 min. solo if u can. trust me";
                try { OtbPhoneApp.AddMessage(pid, false, msg); } catch { }
                // Twitter headline mirror so the player sees the new DM
                // next time they open Twitter.
                try
                {
                    OtbTwitterFeed.FireImportantTweetFeedback(
                        "DM from " + sender,
                        "dm");
                }
                catch { }

                try
                {
                    UI.Notify("~b~DM from " + sender + "~s~ — wants you to pull up. trust at your own risk.");
                }
                catch { }
                try { OtbCrashTrail.Log("QuietTension.setup", sender); } catch { }
            }
            catch { }
        }

        // 25% — staring ped. A non-cop ped 20-40m away stands still and
        // looks at the player for ~12s; after 13s it goes back to wandering.
        private static void FireStaringPed(Ped player, Vector3 pp)
        {
            try
            {
                var nearby = World.GetNearbyPeds(pp, 40f, Array.Empty<Model>());
                if (nearby == null) return;
                foreach (var p in nearby)
                {
                    if (p == null) continue;
                    bool ok1 = false;
                    try { ok1 = p.Exists() && !p.IsDead; } catch { }
                    if (!ok1) continue;
                    try { if (p.IsInCombat || p.IsFleeing) continue; } catch { }
                    // Ped type 6 is skipped so police peds are never chosen.
                    try { if (Function.Call<int>(Hash.GET_PED_TYPE, p) == 6) continue; } catch { }
                    Vector3 pPos;
                    try { pPos = p.Position; } catch { continue; }
                    float d = pPos.DistanceTo(pp);
                    // Only the first ped in the 20-40 m band is used; the loop breaks after it.
                    if (d < 20f || d > 40f) continue;

                    // Stand still and watch the player; block ambient
                    // reactions so the stare holds.
                    try
                    {
                        Function.Call(Hash.TASK_STAND_STILL, p, 12000);
                    }
                    catch { }
                    try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, player, 12000, 2048, 2); } catch { }
                    // Blocking non-temporary events keeps the ped from reacting to the world
                    // mid-stare; the scheduled callback must clear it or the ped stays
                    // unresponsive.
                    try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p, true); } catch { }
                    int stareHandle = 0;
                    try { stareHandle = p.Handle; } catch { }
                    // A zero handle means no callback is scheduled, leaving the ped blocked and
                    // standing until its tasks end.
                    if (stareHandle != 0)
                    {
                    // 13 s is one second past the 12 s stand and look tasks, so the release runs
                    // after they finish.
                    OtbMainThread.ScheduleIn(13000, () =>
                    {
                        try
                        {
                            // The ped is looked up again by handle because it may have despawned
                            // or died during the delay.
                            Entity resolved = Entity.FromHandle(stareHandle);
                            if (resolved is Ped fp && fp.Exists() && !fp.IsDead)
                            {
                                try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, fp, false); } catch { }
                                try { fp.Task.ClearAll(); } catch { }
                                try { fp.Task.WanderAround(); } catch { }
                            }
                        }
                        catch { }
                    });
                    }
                    try { UI.Notify("~y~Somebody watching you.~s~ Eyes on the block."); } catch { }
                    try { OtbCrashTrail.Log("QuietTension.stare", "fired"); } catch { }
                    break;
                }
            }
            catch { }
        }

        // 25% — a ped filming. A non-cop ped 15-35m away plays the
        // mobile-film scenario for ~15s. ~30% chance of a follow-up
        // tweet from a bystander account.
        private static void FireFilmingPed(Ped player, Vector3 pp)
        {
            try
            {
                var nearby = World.GetNearbyPeds(pp, 35f, Array.Empty<Model>());
                if (nearby == null) return;
                foreach (var p in nearby)
                {
                    if (p == null) continue;
                    bool ok2 = false;
                    try { ok2 = p.Exists() && !p.IsDead; } catch { }
                    if (!ok2) continue;
                    try { if (p.IsInCombat || p.IsFleeing) continue; } catch { }
                    try { if (Function.Call<int>(Hash.GET_PED_TYPE, p) == 6) continue; } catch { }
                    Vector3 pPos;
                    try { pPos = p.Position; } catch { continue; }
                    float d = pPos.DistanceTo(pp);
                    if (d < 15f || d > 35f) continue;

                    // Mobile film scenario, ~15s.
                    try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_MOBILE_FILM_SHOCKING", 15000, true); } catch { }
                    try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p, true); } catch { }
                    int filmHandle = 0;
                    try { filmHandle = p.Handle; } catch { }
                    if (filmHandle != 0)
                    {
                    // 16 s is one second past the 15 s filming scenario, releasing the ped after
                    // it ends.
                    OtbMainThread.ScheduleIn(16000, () =>
                    {
                        try
                        {
                            Entity resolved = Entity.FromHandle(filmHandle);
                            if (resolved is Ped fp && fp.Exists() && !fp.IsDead)
                            {
                                try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, fp, false); } catch { }
                                try { fp.Task.ClearAll(); } catch { }
                                try { fp.Task.WanderAround(); } catch { }
                            }
                        }
                        catch { }
                    });
                    }

                    try { UI.Notify("~y~Bro got the phone out filming you.~s~ Watch the timeline."); } catch { }
                    try { OtbCrashTrail.Log("QuietTension.film", "fired"); } catch { }

                    // Optional bystander tweet about the sighting.
                    if (rng.Next(100) < 30)
                    {
                        // The tweet lands 8-10 s later and uses the player position captured at
                        // fire time, not where the player is then.
                        OtbMainThread.ScheduleIn(8000 + rng.Next(2000), () =>
                        {
                            try
                            {
                                string hid = "@hood_eyes_" + rng.Next(100, 9999);
                                string hname = "Hood Eyes";
                                string pHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                                string zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pp) ?? "the block";
                                string body = "yo just caught " + pHandle + " in " + zone + ". he ain't see me. 🤫";
                                // Posting is outside an inner try, so a failure here only aborts
                                // this scheduled callback.
                                OtbTwitterFeed.Post(hid, hname, body, "Civilian", "", "", false, false, "", null, false, false);
                                try { OtbPersonaVoice.RecordTweet(hid, body); } catch { }
                            }
                            catch { }
                        });
                    }
                    break;
                }
            }
            catch { }
        }

        // 20% — whispering pair. Up to two non-cop peds 8-25m away look
        // at and turn toward the player, then wander off after 4s.
        private static void FireWhisperingPair(Ped player, Vector3 pp)
        {
            try
            {
                var nearby = World.GetNearbyPeds(pp, 25f, Array.Empty<Model>());
                if (nearby == null) return;
                int fired = 0;
                foreach (var p in nearby)
                {
                    if (p == null) continue;
                    bool ok3 = false;
                    try { ok3 = p.Exists() && !p.IsDead; } catch { }
                    if (!ok3) continue;
                    try { if (p.IsInCombat || p.IsFleeing) continue; } catch { }
                    try { if (Function.Call<int>(Hash.GET_PED_TYPE, p) == 6) continue; } catch { }
                    Vector3 pPos;
                    try { pPos = p.Position; } catch { continue; }
                    float d = pPos.DistanceTo(pp);
                    // Up to two peds in the 8-25 m band are used, in the order the game returns
                    // them.
                    if (d < 8f || d > 25f) continue;

                    try
                    {
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, player, 4000, 2048, 2);
                    }
                    catch { }
                    try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, player, 2000); } catch { }
                    int wanderHandle = 0;
                    try { wanderHandle = p.Handle; } catch { }
                    if (wanderHandle != 0)
                    {
                        OtbMainThread.ScheduleIn(4000, () =>
                        {
                            try
                            {
                                Entity resolved = Entity.FromHandle(wanderHandle);
                                // Unlike the other events, no event blocking is set here, so there
                                // is nothing to undo before wandering.
                                if (resolved is Ped fp && fp.Exists()) fp.Task.WanderAround();
                            }
                            catch { }
                        });
                    }
                    fired++;
                    if (fired >= 2) break;
                }
                // The notification shows only if at least one ped responded, but the log line
                // records the count even when zero.
                if (fired >= 1)
                {
                    try { UI.Notify("~y~Some folks talking 'bout you.~s~ Got their eyes on you and walked off."); } catch { }
                }
                try { OtbCrashTrail.Log("QuietTension.whisper", "n=" + fired); } catch { }
            }
            catch { }
        }

        // 20% — following car. A civilian vehicle spawns on the road node
        // nearest to a point ~80m behind the player, and its driver
        // follows the player's vehicle at a distance. Only fires while
        // the player is in a vehicle.
        private static void FireFollowingCar(Ped player, Vector3 pp)
        {
            try
            {
                // The follow task targets the player's current vehicle, so on foot there is
                // nothing to follow.
                if (!player.IsInVehicle()) return;
                // Heading = forward vector of player.
                Vector3 fwd;
                try { fwd = player.ForwardVector; } catch { fwd = new Vector3(0f, 1f, 0f); }
                // Spawn 80m behind (reverse forward) on the road.
                Vector3 spawn = pp - fwd * 80f;
                // Snap to nearest road node so the car isn't floating.
                Vector3 road = Vector3.Zero;
                try
                {
                    OutputArgument outV = new OutputArgument();
                    // Flag 1 and the 3.0 argument select the node search mode; if the call fails,
                    // the result stays at zero and the event is dropped.
                    Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE, spawn.X, spawn.Y, spawn.Z, outV, 1, 3f, 0);
                    road = outV.GetResult<Vector3>();
                }
                catch { }
                if (road == Vector3.Zero) return;

                // Everyday civilian vehicles.
                string[] candidates = new[] { "manana", "primo", "tornado", "buccaneer", "chino" };
                Model vm = new Model(candidates[rng.Next(candidates.Length)]);
                vm.Request(1000);
                int w = 0;
                // Waits at most about 40 × 20 ms = 800 ms for the model; this blocks the calling
                // script during the wait.
                while (!vm.IsLoaded && w < 40) { Script.Wait(20); w++; }
                if (!vm.IsLoaded)
                {
                    try { vm.MarkAsNoLongerNeeded(); } catch { }
                    return;
                }
                Vehicle co = World.CreateVehicle(vm, road, 0f);
                try { vm.MarkAsNoLongerNeeded(); } catch { }
                if (co == null) return;
                // The car is left non-persistent so the game can clean it up on its own.
                try { co.IsPersistent = false; } catch { }

                // Driver, civilian hipster. Add to driver seat, follow
                // the player at moderate distance.
                Model dm = new Model("a_m_y_hipster_01");
                dm.Request(800);
                int w2 = 0;
                while (!dm.IsLoaded && w2 < 30) { Script.Wait(20); w2++; }
                // If the driver model does not load, the empty car still spawns and the
                // notification still fires.
                if (dm.IsLoaded)
                {
                    // The driver spawns at the node and is then warped into the seat, so the spawn
                    // position only needs to be near the car.
                    Ped driver = World.CreatePed(dm, road, 0f);
                    if (driver != null)
                    {
                        try { driver.SetIntoVehicle(co, VehicleSeat.Driver); } catch { }
                        try
                        {
                            // TASK_VEHICLE_FOLLOW: driver, vehicle, target,
                            // cruiseSpeed=15, drivingStyle=786603 (normal),
                            // followDistance=25.
                            Function.Call(Hash.TASK_VEHICLE_FOLLOW, driver, co,
                                player.CurrentVehicle, 15f, 786603, 25);
                        }
                        catch { }
                        try { driver.IsPersistent = false; } catch { }
                    }
                    try { dm.MarkAsNoLongerNeeded(); } catch { }
                }
                try { UI.Notify("~y~Same car been behind you a minute.~s~ Check your rear view."); } catch { }
                try { OtbCrashTrail.Log("QuietTension.follow", "spawned"); } catch { }
            }
            catch { }
        }
    }
}
