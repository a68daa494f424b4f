using System;
using System.Collections.Generic;
using System.Reflection;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Tunes AI traffic to drive at a calmer cruise speed and lower aggression.
    ///
    /// Every 1500 ms it iterates nearby vehicles whose driver is a non-persistent,
    /// non-police ambient ped and gives the driver a wander task with the configured
    /// cruise speed and aggression. Each vehicle is tuned only once; the handle set is
    /// cleared when it grows past 400 entries.
    /// </summary>
    internal static class OtbRoadFlow
    {
        /// <summary>
        /// Read from the ini at load and clamped there, so OnTick can use it without checking it
        /// again.
        /// </summary>
        public static bool Enabled = true;
        public static float CruiseSpeed = 20f;       // m/s ≈ 45 mph (low for residential streets)
        public static float Aggression = 0.45f;      // 0-1; lowered so traffic stays nicer

        /// <summary>
        /// Tuning runs at most once per this many milliseconds of game time, not once per frame.
        /// </summary>
        private const int RUN_INTERVAL_MS = 1500;
        private const float SCAN_RADIUS = 90f;
        private static int _lastRunMs = 0;
        /// <summary>
        /// Handles of vehicles already given the wander task. Tuning is keyed by vehicle, not by
        /// driver, so a vehicle whose driver changes is not tuned again.
        /// </summary>
        private static readonly HashSet<int> _tuned = new HashSet<int>();

        /// <summary>
        /// Missing keys keep the current field values. Out-of-range values are clamped, so
        /// CruiseSpeed always ends up in 5–40 and Aggression in 0–1. Any exception from the
        /// settings object leaves the fields as they were when it was thrown.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            try
            {
                Enabled = ini.GetValue<bool>("ROAD_FLOW", "ENABLED", Enabled);
                CruiseSpeed = ini.GetValue<float>("ROAD_FLOW", "CRUISE_SPEED", CruiseSpeed);
                Aggression = ini.GetValue<float>("ROAD_FLOW", "AGGRESSION", Aggression);
                // A config value of 2 becomes 5, and 60 becomes 40. A value of 0.3 for Aggression
                // is kept as is.
                if (CruiseSpeed < 5f) CruiseSpeed = 5f;
                if (CruiseSpeed > 40f) CruiseSpeed = 40f;
                if (Aggression < 0f) Aggression = 0f;
                if (Aggression > 1f) Aggression = 1f;
            }
            catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;

            // Traffic is left alone while either of these transitions is active. If the check
            // throws, tuning goes ahead.
            try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }

            int now;
            // If the game time can't be read, this tick is skipped and _lastRunMs is left
            // unchanged.
            try { now = Game.GameTime; } catch { return; }
            // Game time in milliseconds. With _lastRunMs at 0, the first run happens as soon as
            // GameTime reaches 1500.
            if (now - _lastRunMs < RUN_INTERVAL_MS) return;
            _lastRunMs = now;

            try
            {
                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists()) return;
                Vector3 pp = player.Position;

                // Player's own vehicle handle (skip).
                int playerVehicleHandle = 0;
                try
                {
                    Vehicle pmv = player.CurrentVehicle;
                    if (pmv != null && pmv.Exists()) playerVehicleHandle = pmv.Handle;
                }
                catch { }

                // Iterate nearby vehicles to find unprotected civilian traffic.
                Vehicle[] near = World.GetNearbyVehicles(pp, SCAN_RADIUS, Array.Empty<Model>());
                // An empty Model array is passed so that vehicles of every model are returned.
                if (near == null) return;
                foreach (Vehicle v in near)
                {
                    if (v == null || !v.Exists()) continue;
                    if (v.Handle == playerVehicleHandle) continue;
                    // Already-tuned vehicles are skipped before the driver is looked at, so each
                    // handle gets its native calls only once until the set is cleared.
                    if (_tuned.Contains(v.Handle)) continue;

                    Ped driver = null;
                    try { driver = v.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                    // Empty vehicles and vehicles with dead drivers are not added to _tuned. They
                    // are checked again on later runs and get tuned once a live driver appears.
                    if (driver == null || !driver.Exists() || driver.IsDead) continue;

                    // Skip cops and the player themselves.
                    bool isPolice = false;
                    // If the police check throws, the driver counts as non-police.
                    try { isPolice = LsFunctions.IsPolice(driver); } catch { }
                    if (isPolice) continue;
                    if (driver.Handle == player.Handle) continue;

                    // Skip mission-controlled peds (isPersistent means we (the script) already own them).
                    bool persistent = true;
                    try { persistent = driver.IsPersistent; } catch { }
                    if (persistent) continue;

                    // Tune drive task: cruise at reasonable speed using driving flags 786603 (standard urban).
                    try
                    {
                        // The wander task is issued before the cruise speed is set. Each call is
                        // wrapped separately, so one failing does not stop the others.
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver, v, CruiseSpeed, 786603);
                    }
                    catch { }
                    try { Function.Call(Hash.SET_DRIVE_TASK_CRUISE_SPEED, driver, CruiseSpeed); } catch { }
                    try { Function.Call((Hash)0xB195FFA8042FC5C3, driver, 1.0f); } catch { }   // SET_DRIVER_ABILITY
                    try { Function.Call((Hash)0xA731F608CA104E3C, driver, Aggression); } catch { } // SET_DRIVER_AGGRESSIVENESS
                    // The handle is recorded even if any of the native calls above threw, so a
                    // failed tune is not retried.
                    _tuned.Add(v.Handle);
                }

                // Trim stale handles from HashSet periodically (cheap cleanup).
                if (_tuned.Count > 400) _tuned.Clear();
            }
            catch { }
        }
    }

    /// <summary>
    /// Robbery Tracker. The player can shift+R to rob a nearby civilian ped. Cash
    /// transfers direct to player.Money. Robbed peds flee; 30% of them call the cops
    /// and 20% queue retaliation in OtbStreetJustice. Armed peds and gang members may
    /// refuse and fight back.
    ///
    /// Targets must be:
    ///   - The ped the player is free-aiming at within 15 m, or else the closest ped on foot
    ///     within 4 m that is not holding a weapon.
    ///   - Not a cop, not the player, not dead.
    ///   - Not robbed within the last 60 s.
    /// The player must face the target and have a wanted level below 3.
    /// Cooldown: 1.5s global between robberies.
    /// </summary>
    internal static class OtbRobberyTracker
    {
        public static bool Enabled = true;
        /// <summary>
        /// MIN_HAUL also serves as the dice threshold for the TakeIt reaction below. Changing it
        /// changes the reaction odds as well as the cash range.
        /// </summary>
        private const int MIN_HAUL = 50;
        private const int MAX_HAUL = 500;
        private const float ROB_RANGE = 4f;
        public static int TotalRobberies = 0;
        public static long TotalCashStolen = 0;
        public static int TimesSnitched = 0;
        public static int TimesRevengeQueued = 0;

        /// <summary>
        /// The stats file sits next to the add-on assembly. If the directory can't be resolved, it
        /// falls back to the current directory.
        /// </summary>
        private static readonly string StatsPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".",
            "OnTheBlock_Robbery_Stats.txt");
        /// <summary>
        /// Holds Environment.TickCount values. Keep every timestamp in this class on that same
        /// clock.
        /// </summary>
        private static int _lastRobAtMs = 0;
        private const int ROB_COOLDOWN_MS = 1500;
        private static bool _shiftRHeldLastFrame = false;
        // Handles of recently robbed peds with the time of the robbery; the same
        // ped can't be robbed again within 60 s.
        private static readonly Dictionary<int, int> _robbedHandleAtMs = new Dictionary<int, int>();
        private static readonly Random rng = new Random();

        // How the victim reacts after being robbed.
        private enum Reaction
        {
            TakeIt = 0,     // 50% — just walk off, no calls or retaliation queued
            Snitch = 1,     // 30% — call cops, player gets wanted level boost
            Revenge = 2     // 20% — queue retaliation
        }

        /// <summary>
        /// Loading stats here means the counters hold saved totals before the first robbery
        /// increments and saves them.
        /// </summary>
        static OtbRobberyTracker()
        {
            try { LoadStats(); } catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // Shift+R: rob nearest qualified target. Edge-detect so holding the
                // keys fires only one robbery.
                bool shiftDown = false;
                bool rDown = false;
                try { shiftDown = Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey); } catch { }
                try { rDown = Game.IsKeyPressed(System.Windows.Forms.Keys.R); } catch { }
                bool combo = shiftDown && rDown;
                // Fires only on the frame where Shift+R goes from released to pressed. Holding the
                // keys does nothing more until one is let go.
                if (combo && !_shiftRHeldLastFrame)
                {
                    TryRob();
                }
                _shiftRHeldLastFrame = combo;
            }
            catch { }
        }

        // Entry from OtbPatternAction when the player physically stuck somebody up
        // via the voice command. Bypasses the keyboard / closest-ped path because
        // we already have the victim ped handle.
        public static void RegisterVoiceCommandedRobbery(Ped victim, int amountTaken)
        {
            // Calls with a zero or negative amount are ignored and nothing is counted.
            if (!Enabled || victim == null || amountTaken <= 0) return;
            try
            {
                int now0 = Environment.TickCount;
                int vh0 = victim.Handle;
                // The unchecked subtraction keeps the 60 s window correct across a TickCount
                // wraparound. A ped robbed within 60 s on either path is dropped here without
                // notice.
                if (_robbedHandleAtMs.TryGetValue(vh0, out int last0) && unchecked(now0 - last0) < 60000) return;
                // The handle is stamped before any other work, so a failure further down still
                // blocks this ped for 60 s.
                _robbedHandleAtMs[vh0] = now0;
                // Record the robbery in the player profile.
                try { OtbPlayerProfile.NoteRobbery(); } catch { }
                // Publish the robbery to the OtbCanon fact log.
                try {
                    string zoneV = "";
                    try { zoneV = Compat.WorldCompat.GetZoneNameLabel(victim.Position) ?? ""; } catch { }
                    OtbCanon.Publish(OtbCanon.FactKind.Robbery, "@you", "", "", zoneV, victim.Position,
                        "Player stuck somebody up" + (string.IsNullOrEmpty(zoneV) ? "" : " on " + zoneV) +
                        " for $" + amountTaken + ".");
                } catch { }

                // The key includes the game time, so each robbery asks OtbVictimNames about a new
                // key even when the same ped is robbed again.
                string victimFull = "rob_voice_" + vh0.ToString() + "_" + Game.GameTime.ToString();
                string victimGang = "";
                try {
                    var profGang = PremiumNightlife.GetGangProfile(victim);
                    if (profGang != null) victimGang = profGang.Name ?? "";
                } catch { }
                var names = OtbVictimNames.GetOrAssign(victimFull, victimGang);
                string victimFullName = names.Item1;
                string victimNickname = names.Item2;
                string zone = "";
                try { zone = Compat.WorldCompat.GetZoneNameLabel(victim.Position) ?? ""; } catch { }
                // A zone that can't be read falls back to this label for the log and the post.
                if (string.IsNullOrEmpty(zone)) zone = "Los Santos";
                bool playerMasked = false;
                try {
                    Ped pp = LSL.player?.Character;
                    if (pp != null)
                    {
                        // Component 1 is read, and any drawable above 0 counts as masked.
                        int maskSlot = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, pp, 1);
                        playerMasked = maskSlot > 0;
                    }
                } catch { }
                string playerFit = "";
                try { playerFit = OtbCompat.GetVisibleOutfitDescription(); } catch { playerFit = "regular streetwear"; }

                TotalRobberies++;
                TotalCashStolen += amountTaken;
                SaveStats();
                try { OtbConvoLog.Log("Robbery.voiceCommand", "victim=" + victimNickname + " amount=$" + amountTaken + " masked=" + playerMasked + " zone=" + zone); } catch { }

                // rng.Next(0, 100) gives 0–99. Values 0–49 mean TakeIt (50%), 50–79 mean Snitch
                // (30%) and 80–99 mean Revenge (20%).
                int dice = rng.Next(0, 100);
                Reaction reaction;
                if (dice < MIN_HAUL) reaction = Reaction.TakeIt;
                else if (dice < 80) reaction = Reaction.Snitch;
                else reaction = Reaction.Revenge;

                switch (reaction)
                {
                    case Reaction.Snitch:
                        HandleSnitch(victim, victimNickname, amountTaken, zone);
                        break;
                    case Reaction.Revenge:
                        HandleRevenge(victim, victimNickname, amountTaken);
                        break;
                }

                // The post goes out between 60 000 and 179 999 ms later, on a thread-pool task
                // rather than the script thread.
                int tweetDelayMs = 60000 + rng.Next(0, 120000);
                // Locals are captured as plain copies so the delayed task does not depend on the
                // method's state.
                string nickCopy = victimNickname;
                string fullCopy = victimFullName;
                string zoneCopy = zone;
                string fitCopy = playerFit;
                bool maskedCopy = playerMasked;
                int amountCopy = amountTaken;
                Reaction reactionCopy = reaction;
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await System.Threading.Tasks.Task.Delay(tweetDelayMs); } catch { }
                    try { PostVictimTweet(nickCopy, fullCopy, zoneCopy, amountCopy, maskedCopy, fitCopy, reactionCopy); }
                    catch (Exception txex) { try { OtbCrashTrail.Log("Robbery.voice.tweet.ex", txex.Message); } catch { } }
                });
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Robbery.voiceCmd.ex", ex.Message); } catch { } }
        }

        private static void TryRob()
        {
            try
            {
                int now = Environment.TickCount;
                // This is a 1.5 s gap between successful robberies. _lastRobAtMs is only set when
                // a robbery actually starts, so failed attempts don't start the cooldown.
                if (_lastRobAtMs != 0 && now - _lastRobAtMs < ROB_COOLDOWN_MS) return;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;

                Vector3 pp = player.Position;

                // Prefer aim-entity over closest-in-radius. If the player is
                // actively aiming at a valid robbery target within 15 m, rob
                // THAT ped even if another random pedestrian is closer.
                Ped bestTarget = null;
                try
                {
                    // An aimed target is only taken while free-aiming. It must be a live, human,
                    // non-player, non-police ped within 15 m that hasn't been robbed in the last
                    // 60 s.
                    if (Function.Call<bool>((Hash)0x2E397FD2ECD37C87, Game.Player)) // IS_PLAYER_FREE_AIMING
                    {
                        OutputArgument aimOut = new OutputArgument();
                        if (Function.Call<bool>((Hash)0x2975C866E6713290, Game.Player, aimOut))
                        {
                            Entity aimed = Entity.FromHandle(aimOut.GetResult<int>());
                            if (aimed is Ped aimedPed
                                && aimedPed.Exists()
                                && !aimedPed.IsDead
                                && !aimedPed.IsPlayer
                                && aimedPed.IsHuman
                                && !LsFunctions.IsPolice(aimedPed)
                                && aimedPed.Position.DistanceTo(pp) <= 15f)
                            {
                                int ah = aimedPed.Handle;
                                // Unlike the nearby-ped fallback, an aimed target is not rejected
                                // for holding a weapon. Such a ped then reaches the resistance
                                // roll in ExecuteRobbery.
                                if (!_robbedHandleAtMs.TryGetValue(ah, out int aimLast) || unchecked(now - aimLast) >= 60000)
                                    bestTarget = aimedPed;
                            }
                        }
                    }
                }
                catch { }

                // Fallback: closest qualifying civilian within default radius.
                float bestDist = ROB_RANGE + 0.1f;
                try
                {
                    Ped[] nearby = World.GetNearbyPeds(player, ROB_RANGE);
                    // The nearby scan only runs when no aimed target was chosen, so aiming always
                    // takes priority.
                    if (nearby != null && bestTarget == null)
                    {
                        foreach (Ped n in nearby)
                        {
                            if (n == null || !n.Exists()) continue;
                            if (n.IsDead) continue;
                            if (n.IsPlayer) continue;
                            if (!n.IsHuman || n.IsInVehicle()) continue;
                            try { if (LsFunctions.IsPolice(n)) continue; } catch { }
                            // Skip peds holding any weapon other than their fists.
                            try { if (n.Weapons != null && n.Weapons.Current != null && n.Weapons.Current.Hash != WeaponHash.Unarmed) continue; } catch { }
                            // Skip peds we've already robbed in the last 60s.
                            int h = n.Handle;
                            if (_robbedHandleAtMs.TryGetValue(h, out int last) && unchecked(now - last) < 60000) continue;
                            float d = n.Position.DistanceTo(pp);
                            if (d < bestDist) { bestDist = d; bestTarget = n; }
                        }
                    }
                }
                catch { }

                if (bestTarget == null)
                {
                    try { UI.Notify("~o~No one to rob nearby.~s~"); } catch { }
                    return;
                }

                // Heading gate: player must actually be pointed at the target
                // (within ~60° cone of dot-product).
                try
                {
                    Vector3 fwd = player.ForwardVector;
                    Vector3 toTarget = bestTarget.Position - pp;
                    // If the target stands exactly at the player's position, the normalized vector
                    // and the dot can't be relied on. An exception in this block skips the facing
                    // check.
                    toTarget = Vector3.Normalize(toTarget);
                    float dot = Vector3.Dot(fwd, toTarget);
                    // A dot of 0.5 means cos 60°, so the target must lie within 60° either side of
                    // the player's forward direction.
                    if (dot < 0.5f) { // ~60° cone
                        try { UI.Notify("~o~Face the person you're robbing.~s~"); } catch { }
                        return;
                    }
                }
                catch { }

                // Wanted-level gate: don't rob at wanted level 3 or higher.
                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { }
                // A wanted level of 0–2 is allowed. The check defaults to 0 if it can't be read.
                if (wanted >= 3)
                {
                    try { UI.Notify("~o~Cops on you — bad time to rob.~s~"); } catch { }
                    return;
                }

                _lastRobAtMs = now;
                // Both stamps are set before ExecuteRobbery. A victim who resists still triggers
                // the cooldown and the 60 s block, even though nothing was taken.
                _robbedHandleAtMs[bestTarget.Handle] = now;
                ExecuteRobbery(bestTarget);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Robbery.try.ex", ex.Message); } catch { } }
        }

        private static void ExecuteRobbery(Ped victim)
        {
            try
            {
                // Armed peds and gang members have a chance to reject the mugging and fight back.
                bool armed = false;
                // Flag 7 is passed to the armed check as it stands.
                try { armed = Function.Call<bool>(Hash.IS_PED_ARMED, victim, 7); } catch { }
                bool isGangMember = false;
                try
                {
                    var gp = PremiumNightlife.GetGangProfile(victim);
                    isGangMember = gp != null && !string.IsNullOrEmpty(gp.Name);
                }
                catch { }

                // An armed victim resists 85% of the time. An unarmed gang member resists 35% of
                // the time. Anyone else never resists. Being armed takes priority over being in a
                // gang.
                double resistChance = armed ? 0.85 : (isGangMember ? 0.35 : 0.0);
                // If they resist, no cash is given, no counters change and no reaction or post
                // follows.
                if (resistChance > 0 && rng.NextDouble() < resistChance)
                {
                    try { UI.Notify("~r~They're not havin it.~s~ Should've made sure they was sweet."); } catch { }
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, victim, 46, true); } catch { } // 46: always fight
                    try { Function.Call(Hash.TASK_COMBAT_PED, victim, LSL.player.Character, 0, 16); } catch { }
                    try { OtbConvoLog.Log("Robbery.resisted", armed ? "armed" : "gang"); } catch { }
                    return;
                }

                // Next's upper bound is exclusive, so the haul is 50 + 0..450, which gives a range
                // of 50–500 inclusive.
                int amount = MIN_HAUL + rng.Next(0, MAX_HAUL - MIN_HAUL + 1);
                int vh = victim.Handle;
                // Resolve a stable nickname + full name for the victim using the persistent
                // OtbVictimNames store, so the same name shows up wherever the victim is referenced.
                string victimFull = "rob_" + vh.ToString() + "_" + Game.GameTime.ToString();
                string victimGang = "";
                try
                {
                    var prof = PremiumNightlife.GetGangProfile(victim);
                    if (prof != null) victimGang = prof.Name ?? "";
                }
                catch { }
                var names = OtbVictimNames.GetOrAssign(victimFull, victimGang);
                string victimFullName = names.Item1;
                string victimNickname = names.Item2;

                string zone = "";
                try { zone = Compat.WorldCompat.GetZoneNameLabel(victim.Position) ?? ""; } catch { }
                if (string.IsNullOrEmpty(zone)) zone = "Los Santos";

                bool playerMasked = false;
                try
                {
                    Ped pp = LSL.player?.Character;
                    if (pp != null)
                    {
                        int maskSlot = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, pp, 1);
                        playerMasked = maskSlot > 0;
                    }
                }
                catch { }

                string playerFit = "";
                try { playerFit = OtbCompat.GetVisibleOutfitDescription(); }
                catch { playerFit = "regular streetwear"; }

                // Award cash directly. No bank/wallet split in this clone — Money is
                // already the player's primary balance.
                try { Game.Player.Money += amount; } catch { }
                // The amount is formatted with N0, so 1500 shows as "1,500" under a culture that
                // uses comma grouping.
                try { UI.Notify("~g~+$" + amount.ToString("N0") + "~s~ from " + victimNickname + " (" + victimFullName + ")"); } catch { }

                // Robbed ped flees from the player.
                try { victim.Task.ReactAndFlee(LSL.player.Character); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, victim, 0, false); } catch { }

                // Totals are saved to disk at the moment of the robbery, so they survive a crash
                // before the post goes out.
                TotalRobberies++;
                TotalCashStolen += amount;
                SaveStats();
                try { OtbConvoLog.Log("Robbery", "victim=" + victimNickname + " amount=$" + amount + " masked=" + playerMasked + " zone=" + zone); } catch { }
                try { OtbCrashTrail.Log("Robbery", victimNickname + " $" + amount); } catch { }

                // 50% TakeIt / 30% Snitch / 20% Revenge.
                int dice = rng.Next(0, 100);
                Reaction reaction;
                if (dice < MIN_HAUL) reaction = Reaction.TakeIt;
                else if (dice < 80) reaction = Reaction.Snitch;
                else reaction = Reaction.Revenge;

                // Background victim tweet — random 60-180s delay, async so main thread never blocks.
                int tweetDelayMs = 60000 + rng.Next(0, 120000);
                string nickCopy = victimNickname;
                string fullCopy = victimFullName;
                string zoneCopy = zone;
                string fitCopy = playerFit;
                bool maskedCopy = playerMasked;
                int amountCopy = amount;
                Reaction reactionCopy = reaction;
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await System.Threading.Tasks.Task.Delay(tweetDelayMs); } catch { }
                    try
                    {
                        PostVictimTweet(
                            nick: nickCopy,
                            fullName: fullCopy,
                            zone: zoneCopy,
                            amount: amountCopy,
                            playerMasked: maskedCopy,
                            playerFit: fitCopy,
                            reaction: reactionCopy);
                    }
                    catch (Exception txex) { try { OtbCrashTrail.Log("Robbery.tweet.ex", txex.Message); } catch { } }
                });

                // The reaction is handled right away on the script thread. Only the post is
                // delayed.
                switch (reaction)
                {
                    case Reaction.Snitch: HandleSnitch(victim, nickCopy, amountCopy, zoneCopy); break;
                    case Reaction.Revenge: HandleRevenge(victim, nickCopy, amountCopy); break;
                    case Reaction.TakeIt: break; // no follow-up
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Robbery.exec.ex", ex.Message); } catch { } }
        }

        private static void HandleSnitch(Ped victim, string nick, int amount, string zone)
        {
            // Each reaction counter is saved as soon as it is incremented, so the file shows it
            // before the notification appears.
            TimesSnitched++;
            SaveStats();
            try
            {
                // Boost wanted level; will propagate to cops within radius via existing pursuit.
                Game.Player.WantedLevel = Math.Max(1, Game.Player.WantedLevel);
            }
            catch { }
            try { UI.Notify("~o~" + nick + " is calling the cops...~s~"); } catch { }
            try { OtbConvoLog.Log("Robbery.snitch", nick + " called LSPD"); } catch { }
        }

        private static void HandleRevenge(Ped victim, string nick, int amount)
        {
            TimesRevengeQueued++;
            SaveStats();
            try { UI.Notify("~o~" + nick + " ain't lettin that slide... watch your back.~s~"); } catch { }
            try { OtbConvoLog.Log("Robbery.revenge", nick + " queued retaliation"); } catch { }
            // Hand off to the gang-assault scheduler.
            try { OtbStreetJustice.QueueRevenge("CivilianRevenge", nick); } catch { }
        }

        // Posts the victim's reaction to the in-game Twitter feed via OtbTwitterFeed.Post,
        // worded according to the victim's reaction.
        private static void PostVictimTweet(string nick, string fullName, string zone,
            int amount, bool playerMasked, string playerFit, Reaction reaction)
        {
            try
            {
                // The handle is "@" plus the lowercased nickname, with spaces changed to
                // underscores and apostrophes removed, followed by a number from 100 to 998. For
                // example, "Big Tone" becomes "@big_tone" plus a number such as 417.
                string handle = "@" + nick.ToLowerInvariant().Replace(" ", "_").Replace("'", "") + rng.Next(100, 999);
                string body;
                if (reaction == Reaction.Snitch)
                {
                    body = "yo just got ROBBED on " + zone + " for $" + amount.ToString("N0") +
                           (playerMasked ? ". dude had a mask on but" : ". dude didn't even cover his face") +
                           " — " + playerFit + ". @LSPDCrimestoppers I'm filing the report rn fck this";
                }
                else if (reaction == Reaction.Revenge)
                {
                    body = "ima see this nigga again. just got got for $" + amount.ToString("N0") +
                           " on " + zone + (playerMasked ? ". had a mask but" : ". broad face") +
                           " — " + playerFit + ". imma find him on God.";
                }
                else
                {
                    body = "got jumped on " + zone + " for $" + amount.ToString("N0") +
                           ". it's whatever. these streets don't play.";
                }

                // Route through the canonical poster, category Civilian.
                try
                {
                    OtbTwitterFeed.Post(handle, nick, body, "Civilian", "", "", false, false, "", null, true, false);
                }
                catch { }

                // Only the first 60 characters of the body are logged. Math.Min keeps Substring in
                // range for shorter bodies.
                try { OtbConvoLog.Log("Robbery.tweetPosted", handle + ": " + body.Substring(0, Math.Min(60, body.Length))); } catch { }
            }
            catch { }
        }

        private static void SaveStats()
        {
            try
            {
                // The file is one key=value per line, and LoadStats reads back exactly these four
                // keys.
                string content =
                    "TotalRobberies=" + TotalRobberies + "\n" +
                    "TotalCashStolen=" + TotalCashStolen + "\n" +
                    "TimesSnitched=" + TimesSnitched + "\n" +
                    "TimesRevengeQueued=" + TimesRevengeQueued + "\n";
                // WriteAllText replaces the whole file each time.
                System.IO.File.WriteAllText(StatsPath, content);
            }
            catch { }
        }

        private static void LoadStats()
        {
            try
            {
                if (!System.IO.File.Exists(StatsPath)) return;
                foreach (string line in System.IO.File.ReadAllLines(StatsPath))
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    int eq = line.IndexOf('=');
                    // Lines with no '=' or with an empty key are skipped. Unknown keys are
                    // ignored.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq);
                    string val = line.Substring(eq + 1);
                    // If parsing fails, TryParse writes 0 into the field, so a corrupt value
                    // resets that counter to zero.
                    if (key == "TotalRobberies") int.TryParse(val, out TotalRobberies);
                    else if (key == "TotalCashStolen") long.TryParse(val, out TotalCashStolen);
                    else if (key == "TimesSnitched") int.TryParse(val, out TimesSnitched);
                    else if (key == "TimesRevengeQueued") int.TryParse(val, out TimesRevengeQueued);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// OtbCompat — short description of the player's visible outfit for the robbery
    /// post, derived from the drawable variation of the top (component 11).
    /// </summary>
    internal static class OtbCompat
    {
        public static string GetVisibleOutfitDescription()
        {
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null) return "regular streetwear";

                // If the call throws, topVar stays at -1. That is below 4, so the result is the
                // hoodie description rather than the fallback.
                int topVar = -1;
                try { topVar = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player, 11); } catch { }
                // Bands are four drawables wide: 0–3, 4–7, 8–11 and 12–15. Any value of 16 or
                // above is described as regular streetwear.
                if (topVar < 4) return "black hoodie + jeans";
                if (topVar < 8) return "graphic tee + sweats";
                if (topVar < 12) return "tracksuit fit";
                if (topVar < 16) return "varsity / letterman type";
                return "regular streetwear";
            }
            catch { return "regular streetwear"; }
        }
    }
}
