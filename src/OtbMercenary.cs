using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using RaldaLia;
using LSL = RaldaLia.LSL;

namespace RaldaLia
{
    /// <summary>
    /// On The Block — Mercenary system.
    /// The player pays a ped to become a hired shooter. The hired ped gets armor,
    /// a gun if unarmed (random pick from a short weapon list), better accuracy,
    /// and follows the player on foot or boards the player's car.
    /// Player can then say "shoot them" and the hired ped:
    ///   - Leaves the car if needed
    ///   - Engages the target with combat tasks
    ///   - Comes back to the player after the target is down
    /// "Hold fire" cancels combat tasks and returns to follow.
    /// "Dismiss" lets them wander off.
    /// Contracts last 10 minutes. A shooter who falls more than 120m behind the
    /// player is dropped and wanders off.
    /// </summary>
    internal static class OtbMercenary
    {
        public static bool Enabled = true;
        public const int MAX_ACTIVE_HIRES = 4;
        public const int HIRE_TTL_MS = 10 * 60 * 1000;
        /// <summary>
        /// Auto-dismiss any hired merc that strays further than this from the player.
        /// </summary>
        public const float MAX_FOLLOW_DISTANCE_M = 120f;

        /// <summary>
        /// Returns TRUE when the given ped is a hired merc with a current or pending
        /// combat target.
        /// </summary>
        public static bool IsActivelyEngaging(Ped p)
        {
            if (p == null) return false;
            try
            {
                int h = p.Handle;
                foreach (var hs in hires)
                {
                    if (hs == null || hs.Ped == null) continue;
                    // Entries whose ped no longer exists are skipped but not removed; only OnTick
                    // and Dismiss prune the list.
                    if (!hs.Ped.Exists()) continue;
                    if (hs.Ped.Handle != h) continue;
                    // A pending target counts too, so a merc that is still bailing out of a car is
                    // already treated as engaging.
                    return hs.CurrentTarget != null || hs.PendingCombatTarget != null;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns TRUE when the given ped is one of the player's hired mercs.
        /// </summary>
        public static bool IsAllied(Ped p)
        {
            if (p == null) return false;
            try
            {
                int h = p.Handle;
                foreach (var hs in hires)
                {
                    if (hs == null || hs.Ped == null) continue;
                    if (!hs.Ped.Exists()) continue;
                    // Unlike IsHired, a dead ped that still exists counts as allied until OnTick
                    // removes its entry.
                    if (hs.Ped.Handle == h) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Mercenary pool member.
        /// </summary>
        public sealed class HiredShooter
        {
            public Ped Ped;
            public int HiredAtGameTime;
            public int HirePrice;
            public int ExpiresAtGameTime;
            public Ped CurrentTarget;            // who we're shooting at right now (null = following)
            public WeaponHash GivenWeapon;
            public string AffiliationName;
            /// <summary>
            /// Game.GameTime milliseconds. Shared by enter and leave orders, so any vehicle act
            /// restarts both throttles.
            /// </summary>
            public int LastVehicleTaskGameTime;  // 0 if no active vehicle entry task; throttle so we don't re-issue every tick
            public int LastFollowTaskGameTime;   // last time we re-issued FollowToOffsetFromEntity (distance gate)
            // Pending combat task — if the merc was asked to shoot while still in a vehicle,
            // we wait until they physically exit before issuing the combat task.
            public Ped PendingCombatTarget;
            public int PendingCombatRequestedAt;
            // Catch-up engine: if the merc gets far away (couldn't follow fast enough,
            // got stuck in traffic, etc.), teleport them back next to the player.
            public int FirstSawOnFootAt;         // 0 if we've never seen them on foot; otherwise FirstSawOnFoot for duration
            public int LastCatchUpAt;
            // Track how long the merc has been engaging the same target so we can
            // escalate force if the AI does nothing.
            public int LastCombatTaskGameTime;   // last time we (re)asserted CombatTask hard
            /// <summary>
            /// 0 means not engaging. ForceLiveFire applies direct damage only when this is non-zero
            /// and more than 9s old.
            /// </summary>
            public int CombatStartedAtGameTime;  // first moment current target became valid; used to escalate
            public int LastForcedDamageAtGameTime; // throttle paths that apply damage directly
        }

        public static int ActiveCount
        {
            get
            {
                int n = 0;
                // Counts only existing, living peds. Dead entries still in the list do not count
                // toward MAX_ACTIVE_HIRES.
                foreach (var h in hires) if (h?.Ped != null && h.Ped.Exists() && !h.Ped.IsDead) n++;
                return n;
            }
        }

        public static List<Ped> AllActivePeds()
        {
            var list = new List<Ped>();
            try
            {
                foreach (var h in hires)
                {
                    if (h?.Ped == null) continue;
                    if (!h.Ped.Exists()) continue;
                    if (h.Ped.IsDead) continue;
                    list.Add(h.Ped);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns TRUE when the given ped is a living hired merc.
        /// </summary>
        public static bool IsHired(Ped p)
        {
            if (p == null) return false;
            try
            {
                int h = p.Handle;
                // A zero handle cannot match any live merc, so stop before scanning.
                if (h == 0) return false;
                foreach (var hs in hires)
                {
                    if (hs == null || hs.Ped == null) continue;
                    try
                    {
                        if (hs.Ped.Exists() && !hs.Ped.IsDead && hs.Ped.Handle == h) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        private static readonly List<HiredShooter> hires = new List<HiredShooter>();

        /// <summary>
        /// Player hires a pedestrian for the given price.
        /// </summary>
        public static bool Hire(Ped p, int price)
        {
            if (!Enabled) return false;
            if (p == null || !p.Exists() || p.IsDead) return false;
            // ActiveCount ignores dead or despawned entries that OnTick has not purged yet, so
            // they do not block a new hire.
            if (ActiveCount >= MAX_ACTIVE_HIRES)
            {
                try { UI.Notify("~o~Hire failed:~s~ you've already got " + MAX_ACTIVE_HIRES + " shooters on the clock."); } catch { }
                return false;
            }
            if (IsAllied(p))
            {
                try { UI.Notify("~o~Already on payroll.~s~"); } catch { }
                return false;
            }
            // Zero or negative prices are charged the default 200, and that amount is also what
            // HirePrice records.
            if (price <= 0) price = 200;
            // Shortfall example: price 500 with $320 on hand reports "short $180".
            if (Game.Player.Money < price)
            {
                try { UI.Notify("~r~Hire failed:~s~ short $" + (price - Game.Player.Money)); } catch { }
                return false;
            }

            // Money is taken before any setup. Every later step swallows its own errors, so a paid
            // hire is always recorded even if loadout or tasks fail.
            Game.Player.Money -= price;

            try { PremiumLiveDialog.ProtectPedAsAllyPublic(p); } catch { }

            // Apply combat loadout
            try { p.CanSwitchWeapons = true; } catch { }
            try { p.Armor = Math.Max(p.Armor, 50); } catch { }
            WeaponHash given = WeaponHash.Unarmed;
            try
            {
                var hasGun = false;
                // Any current weapon other than Unarmed counts as armed, so a ped holding a melee
                // weapon gets no gun here.
                try { hasGun = (p.Weapons != null && p.Weapons.Current != null) && p.Weapons.Current.Hash != WeaponHash.Unarmed; } catch { }
                if (!hasGun)
                {
                    var pool = new[] { WeaponHash.MicroSMG, WeaponHash.Pistol, WeaponHash.MachinePistol, WeaponHash.SawnOffShotgun };
                    given = pool[LSL.rnd.Next(0, pool.Length)];
                    p.Weapons.Give(given, 250, true, true);
                }
            }
            catch { }

            try { LsFunctions.SetRandomCombatStats(p); } catch { }
            try { p.FiringPattern = FiringPattern.FullAuto; } catch { }
            // Raised by 20 and capped at 100, for example 45 becomes 65 and 90 becomes 100.
            try { p.Accuracy = Math.Min(100, p.Accuracy + 20); } catch { }

            // Default: follow the player. Command "shoot them" to redirect.
            try
            {
                var player = LSL.player.Character;
                if (player != null && player.Exists())
                {
                    p.Task.ClearAll();
                    Vehicle playerCar = null;
                    try { playerCar = player.CurrentVehicle; } catch { }
                    if (playerCar != null && playerCar.Exists())
                    {
                        // Enter order when the player is driving; otherwise follow at an offset of
                        // 1m left and 1.8m behind the player.
                        var freeSeat = PickFreeSeatForVehicle(playerCar);
                        p.Task.EnterVehicle(playerCar, freeSeat, -1, 2f);
                    }
                    else
                    {
                        p.Task.FollowToOffsetFromEntity(player, new Vector3(-1.0f, -1.8f, 0.0f), 1.8f, -1, 1.5f, true);
                    }
                }
            }
            catch { }

            // Track this merc in the active hires list
            string affil = "";
            try { var gp = PremiumNightlife.GetGangProfile(p); if (gp != null) affil = gp.Name; } catch { }
            var hs = new HiredShooter
            {
                Ped = p,
                HiredAtGameTime = Game.GameTime,
                HirePrice = price,
                ExpiresAtGameTime = Game.GameTime + HIRE_TTL_MS,
                CurrentTarget = null,
                GivenWeapon = given,
                AffiliationName = affil
            };
            hires.Add(hs);

            // Bookkeeping
            try
            {
                OtbCore.AdjustPersonalRep(p, 15);
                OtbCore.BumpMood(p, trust: -20, fear: 25);
                OtbCore.NoteKeyEvent(p, "Player hired me as a shooter for $" + price + ".");
                if (!string.IsNullOrEmpty(affil)) OtbCore.AdjustGangRep(affil, 5);
            }
            catch { }

            try { UI.Notify("~g~Hired:~s~ $" + price + " — ped is now on your payroll, locked + loaded."); } catch { }
            return true;
        }

        /// <summary>
        /// Command: shoot the given target.
        /// </summary>
        public static bool CommandShoot(Ped pedToCommand, Ped targetPed)
        {
            if (!Enabled) return false;

            // No valid living target — nothing to shoot.
            bool targetValid = false;
            try { targetValid = targetPed != null && targetPed.Exists() && !targetPed.IsDead; } catch { }
            if (!targetValid) return false;

            // Mark the target hostile, let it react, and clear its flee attributes.
            try { if (targetPed.Exists()) targetPed.RelationshipGroup = LSL.rival_enemy; } catch { }
            try { if (targetPed.Exists()) targetPed.BlockPermanentEvents = false; } catch { }
            try
            {
                if (targetPed.Exists())
                    Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, targetPed, 0, false);
            }
            catch { }

            // engaged counts mercs sent to bail out as well as mercs fighting now, so true means
            // orders were given, not that anyone has fired yet.
            int engaged = 0;
            List<HiredShooter> snapshot;
            // Iterate a copy so that anything which changes hires during the loop cannot break
            // enumeration.
            try { snapshot = hires.ToList(); } catch { snapshot = new List<HiredShooter>(); }
            foreach (var hs in snapshot)
            {
                if (hs == null || hs.Ped == null) continue;

                // Defensive: ped died between list snapshot and now — skip cleanly.
                bool pedAlive = false;
                try { pedAlive = hs.Ped.Exists() && !hs.Ped.IsDead; } catch { }
                if (!pedAlive) continue;

                // If caller asked about ONE specific ped, only target that one.
                if (pedToCommand != null && hs.Ped != pedToCommand) continue;

                try
                {
                    // If the ped is still in a vehicle, make them get out first. Remember
                    // the target and let OnTick fire the real combat task once the ped is on foot.
                    bool inVeh = false;
                    try { inVeh = hs.Ped.IsInVehicle(); } catch { }
                    if (inVeh)
                    {
                        // Store the target before ordering the exit; OnTick checks on this field
                        // and fires combat after 800ms on foot or abandons it after 10s.
                        hs.PendingCombatTarget = targetPed;
                        hs.PendingCombatRequestedAt = Game.GameTime;
                        try
                        {
                            Vehicle my = null;
                            try { my = hs.Ped.CurrentVehicle; } catch { }
                            bool myValid = false;
                            try { myValid = my != null && my.Exists(); } catch { }
                            if (myValid)
                            {
                                Function.Call(Hash.TASK_LEAVE_VEHICLE, hs.Ped, my, 4096);
                            }
                            else
                            {
                                hs.Ped.Task.LeaveVehicle();
                            }
                        }
                        catch { try { hs.Ped.Task.LeaveVehicle(); } catch { } }
                        try { UI.Notify("~r~SHOOTER BAILING OUT~s~ — target lit up in seconds."); } catch { }
                    }
                    else
                    {
                        ApplyCombatTaskNow(hs, targetPed);
                    }
                    engaged++;
                }
                catch { }
            }

            if (engaged > 0)
            {
                try { UI.Notify("~r~LIGHTING UP TARGET~s~ — " + engaged + " shooter(s) on it."); } catch { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Issue the full combat setup for an on-foot shooter against the target.
        /// Used by CommandShoot and by OnTick once a bailing shooter is on foot.
        /// </summary>
        private static void ApplyCombatTaskNow(HiredShooter hs, Ped targetPed)
        {
            // Validate that BOTH ends still exist — the ApplyCombatTaskNow path
            // is reachable directly (post-bailout) without going through the
            // earlier alive-checks in CommandShoot.
            if (hs == null || hs.Ped == null || targetPed == null) return;
            bool pedAlive = false;
            try { pedAlive = hs.Ped.Exists() && !hs.Ped.IsDead; } catch { }
            bool targetAlive = false;
            try { targetAlive = targetPed.Exists() && !targetPed.IsDead; } catch { }
            if (!pedAlive || !targetAlive) return;
            // Vehicle-guard: if ped is currently in a vehicle, defer the actual
            // task issue. OnTick() will pick it back up the moment the ped exits.
            bool pedInVeh = false;
            // Reached from OnTick after the on-foot wait as well as from CommandShoot. If the ped
            // is back in a car by then, the pending target has already been cleared, so this
            // request is dropped rather than retried.
            try { pedInVeh = hs.Ped.IsInVehicle(); } catch { }
            if (pedInVeh) return;
            // Single-merc diagnostic: trail the escalation chain step by step.
            try { OtbCrashTrail.Danger("ApplyCombatTaskNow",
                "shooter=" + hs.Ped.Handle + " target=" + targetPed.Handle); } catch { }
            try { if (targetPed.Exists()) targetPed.RelationshipGroup = LSL.rival_enemy; } catch { }
            try { if (targetPed.Exists()) targetPed.BlockPermanentEvents = false; } catch { }
            try { if (targetPed.Exists()) Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, targetPed, 0, false); } catch { }

            // Re-checked before every step because the ped can die or despawn partway through this
            // long sequence, and each native call on a dead ped is wasted or throws.
            bool ShooterOk()
            {
                try { return hs.Ped.Exists() && !hs.Ped.IsDead; } catch { return false; }
            }
            bool TargetOk()
            {
                try { return targetPed.Exists() && !targetPed.IsDead; } catch { return false; }
            }

            // One-shot steps that must never throw out of this method if the ped is mid-cleanup.
            try
            {
                if (ShooterOk())
                    try { AutoStrapForCombat(hs.Ped); } catch { }

                if (ShooterOk())
                    try { hs.Ped.RelationshipGroup = LSL.playerRelationship; } catch { }
                if (ShooterOk())
                    try { hs.Ped.BlockPermanentEvents = false; } catch { }

                if (ShooterOk())
                    try { hs.Ped.FiringPattern = HashConstants.FiringPattern.RifleFullAuto; } catch { }
                if (ShooterOk())
                    try { hs.Ped.Accuracy = 95; } catch { }
                if (ShooterOk())
                    try { hs.Ped.ShootRate = 1000; } catch { }
                if (ShooterOk())
                    try { hs.Ped.CanSwitchWeapons = true; } catch { }

                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 46, true); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 5, true); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 1, false); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 0, false); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 17, false); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 20, true); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 41, true); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 42, false); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 52, false); } catch { }

                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_RANGE, hs.Ped, 3); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, hs.Ped, 2); } catch { }
                if (ShooterOk())
                    try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, hs.Ped, 0, false); } catch { }

                // Flip CurrentTarget before the task issue so OnTick's escalation check
                // sees a consistent field state. Record the moment of target-lock
                // (only when it's a new target) so the escalation timer measures
                // 'how long they've been engaging THIS target' not 'since last assert'.
                bool newTarget = true;
                // If the comparison throws, newTarget stays true and the timer restarts. That can
                // only delay forced damage, never bring it sooner.
                try { newTarget = hs.CurrentTarget == null
                                || !hs.CurrentTarget.Exists()
                                || hs.CurrentTarget.Handle != targetPed.Handle; } catch { }
                hs.CurrentTarget = targetPed;
                if (newTarget || hs.CombatStartedAtGameTime == 0)
                {
                    hs.CombatStartedAtGameTime = Game.GameTime;
                    hs.LastForcedDamageAtGameTime = 0;
                }

                // Step 1 — clear any wander / follow tasks
                if (ShooterOk())
                    try { hs.Ped.Task.ClearAll(); } catch { }

                // Step 2 — direct combat against the target
                if (ShooterOk() && TargetOk())
                    ForceLiveFire(hs, targetPed, true);

                // Step 3 — also fight any hated targets within 80m
                if (ShooterOk())
                    try { Function.Call(Hash.TASK_COMBAT_HATED_TARGETS_AROUND_PED, hs.Ped, 80.0f, -1); } catch { }

                // Step 4 — keep the task if the ped is marked as no longer needed
                if (ShooterOk())
                    try { hs.Ped.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }
                try { UI.Notify("~r~Light em up~s~ — clearing the area."); } catch { }
            } catch { }
        }

        private static void ForceLiveFire(HiredShooter hs, Ped targetPed, bool initial)
        {
            if (hs == null || hs.Ped == null || targetPed == null) return;
            try
            {
                bool pedValid = false, targetValid = false;
                try { pedValid = hs.Ped.Exists() && !hs.Ped.IsDead; } catch { }
                try { targetValid = targetPed.Exists() && !targetPed.IsDead; } catch { }
                if (!pedValid || !targetValid) return;
                // Combat tasks are never issued to a ped still in a vehicle; the caller handles
                // the exit first.
                bool inVeh = false; try { inVeh = hs.Ped.IsInVehicle(); } catch { }
                if (inVeh) return;

                // Re-assert relationship groups and combat settings on both peds,
                // then re-issue the combat tasks. OnTick calls this periodically.
                try { targetPed.RelationshipGroup = LSL.rival_enemy; } catch { }
                try { targetPed.BlockPermanentEvents = false; } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, targetPed, 0, false); } catch { }
                try { AutoStrapForCombat(hs.Ped); } catch { }

                try { hs.Ped.RelationshipGroup = LSL.playerRelationship; } catch { }
                try { hs.Ped.BlockPermanentEvents = false; } catch { }
                try { hs.Ped.CanSwitchWeapons = true; } catch { }
                try { hs.Ped.FiringPattern = HashConstants.FiringPattern.RifleFullAuto; } catch { }
                try { hs.Ped.Accuracy = Math.Max(90, hs.Ped.Accuracy); } catch { }
                try { hs.Ped.ShootRate = 1000; } catch { }

                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 5, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 20, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, hs.Ped, 41, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_RANGE, hs.Ped, 2); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, hs.Ped, 2); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, hs.Ped, 0, false); } catch { }

                try
                {
                    if (hs.Ped.Weapons != null && hs.Ped.Weapons.Current != null
                        && hs.Ped.Weapons.Current.Hash != WeaponHash.Unarmed)
                    {
                        Function.Call(Hash.SET_CURRENT_PED_WEAPON, hs.Ped, (uint)hs.Ped.Weapons.Current.Hash, true);
                    }
                }
                catch { }

                int gt = Game.GameTime;
                // Stamped before the task calls, so even a failed attempt waits the full 1300ms
                // before OnTick tries again.
                hs.LastCombatTaskGameTime = gt;
                // The first assert uses a longer combat window than periodic re-asserts.
                int killTimeMs = initial ? 2600 : 1800;
                try
                {
                    Function.Call(NativeHashHelper.FromLong(637987121588266866L),
                        hs.Ped, targetPed, killTimeMs, HashConstants.FiringPattern.RifleFullAuto);
                }
                catch { }
                try { hs.Ped.Task.Combat(targetPed); } catch { try { hs.Ped.Task.FightAgainst(targetPed); } catch { } }

                // Escalation: after 9s of engaging the same target, if the target is
                // within 45m and in clear line of sight, apply 28 damage directly,
                // never more than once per 1.8s.
                try
                {
                    // CombatStartedAtGameTime of 0 means no engagement is timed. Example: engaging
                    // from t=20000, the first direct damage can land only after t=29000, and after
                    // that never within 1800ms of the previous hit.
                    if (hs.CombatStartedAtGameTime > 0
                        && gt - hs.CombatStartedAtGameTime > 9000
                        && gt - hs.LastForcedDamageAtGameTime > 1800)
                    {
                        bool shouldForce = false;
                        float danger = 999f;
                        try { danger = hs.Ped.Position.DistanceTo(targetPed.Position); } catch { }
                        bool clippingShots = false;
                        try { clippingShots = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, hs.Ped, targetPed, 17); } catch { }
                        // Both conditions must hold: within 45m and the LOS check true. A failed
                        // distance read leaves 999 and a failed LOS read leaves false, and either
                        // one blocks the damage.
                        if (danger <= 45f && clippingShots) { shouldForce = true; }

                        if (shouldForce)
                        {
                            // Stamp before applying, so a throw from the damage call still counts
                            // toward the 1800ms gate.
                            hs.LastForcedDamageAtGameTime = gt;
                            try { Function.Call(Hash.APPLY_DAMAGE_TO_PED, targetPed, 28, false); } catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        public static bool GiveWeaponToPed(Ped p, string weaponChoice)
        {
            if (p == null) return false;
            bool pedAlive = false;
            try { pedAlive = p.Exists() && !p.IsDead; } catch { }
            if (!pedAlive) return false;

            // A missing choice, or one of the words below, resolves to the player's current gun or
            // a MicroSMG, so this only returns Unarmed for inputs that never reach a match.
            WeaponHash weapon = ResolveWeaponChoice(weaponChoice, defaultWhenEmpty:true); // an empty choice falls back to the player's gun or a MicroSMG
            if (weapon == WeaponHash.Unarmed) return false;

            try
            {
                bool stillOk = false;
                try { stillOk = p.Exists() && !p.IsDead; } catch { }
                if (!stillOk) return false;

                try { p.Weapons.Give(weapon, 250, true, true); } catch { return false; }
                try { p.CanSwitchWeapons = true; } catch { }
                // Clamped to 60..100: 30 becomes 60, 50 becomes 65, and 90 becomes 100.
                try { p.Accuracy = Math.Min(100, Math.Max(60, p.Accuracy + 15)); } catch { }
                try { OtbCore.BumpMood(p, trust: -5, fear: 10); } catch { }
                try { OtbCore.NoteKeyEvent(p, "Player handed me a " + weapon.ToString() + "."); } catch { }
                try { UI.Notify("~g~Handed strap:~s~ " + WeaponLabel(weapon) + " + 250 rounds."); } catch { }
                return true;
            }
            catch { return false; }
        }

        private static WeaponHash ResolveWeaponChoice(string weaponChoice, bool defaultWhenEmpty)
        {
            var s = (weaponChoice ?? "").ToLowerInvariant().Trim();
            // Input is lower-cased and trimmed first, so "  Auto " matches "auto".
            if (s == "" || s == "auto" || s == "best" || s == "player_current" || s == "this" || s=="my_gun")
            {
                // No explicit gun → prefer the player's current weapon if not unarmed.
                if (defaultWhenEmpty)
                {
                    try
                    {
                        var pp = LSL.player?.Character;
                        if (pp != null && pp.Weapons != null && pp.Weapons.Current != null)
                        {
                            var w = pp.Weapons.Current.Hash;
                            if (w != WeaponHash.Unarmed) return w;
                        }
                    }
                    catch { }
                    return WeaponHash.MicroSMG;
                }
                return WeaponHash.Unarmed;
            }
            if (s.Contains("sawn") || s.Contains("sawed") || s.Contains("sawnoff"))   return WeaponHash.SawnOffShotgun;
            if (s.Contains("pump") || s.Contains("shotgun") || s.Contains("buckshot"))return WeaponHash.PumpShotgun;
            if (s.Contains("carbine"))                                                 return WeaponHash.CarbineRifle;
            if (s.Contains("sniper") || s.Contains("scoped"))                         return WeaponHash.SniperRifle;
            if (s.Contains("ak") || s.Contains("assault") || s.Contains("rifle"))     return WeaponHash.AssaultRifle;
            if (s.Contains("micro") || s.Contains("smg") || s.Contains("uzi"))         return WeaponHash.MicroSMG;
            if (s.Contains("mac") || s.Contains("machine_pistol") || s.Contains("machine pistol")) return WeaponHash.MachinePistol;
            if (s.Contains("rpg") || s.Contains("rocket"))                            return WeaponHash.RPG;
            if (s.Contains("grenade"))                                                 return WeaponHash.Grenade;
            if (s.Contains("knife") || s.Contains("blade"))                           return WeaponHash.Knife;
            if (s.Contains("pistol") || s.Contains("strap") || s.Contains("piece") || s.Contains("burner")) return WeaponHash.Pistol;
            if (s.Contains("bat") || s.Contains("club"))                              return WeaponHash.Bat;
            if (s.Contains("gun"))                                                    return WeaponHash.Pistol;
            // Text that matches nothing gives a MicroSMG when defaulting and Unarmed otherwise,
            // the same as the empty-choice branch.
            return defaultWhenEmpty ? WeaponHash.MicroSMG : WeaponHash.Unarmed;
        }

        /// <summary>
        /// If the shooter is sent into combat empty-handed, give them a MicroSMG automatically so
        /// the order still has a chance of being obeyed. No-op if they already have a weapon.
        /// </summary>
        private static void AutoStrapForCombat(Ped p)
        {
            if (p == null) return;
            bool pAlive = false;
            try { pAlive = p.Exists() && !p.IsDead; } catch { }
            if (!pAlive) return;
            try
            {
                bool hasWeapon = false;
                try { hasWeapon = (p.Weapons != null && p.Weapons.Current != null) && p.Weapons.Current.Hash != WeaponHash.Unarmed; } catch { }
                // Only an Unarmed current weapon triggers the gift; melee weapons count as armed.
                if (hasWeapon) return;
                bool stillAlive = false;
                try { stillAlive = p.Exists() && !p.IsDead; } catch { }
                if (!stillAlive) return;
                try { p.Weapons.Give(WeaponHash.MicroSMG, 250, true, true); } catch { }
                try { p.CanSwitchWeapons = true; } catch { }
                try { UI.Notify("~o~Shooter was unarmed — slipped them a MicroSMG."); } catch { }
            }
            catch { }
        }

        private static string WeaponLabel(WeaponHash w)
        {
            switch (w)
            {
                case WeaponHash.Pistol: return "Pistol";
                case WeaponHash.MicroSMG: return "MicroSMG";
                case WeaponHash.MachinePistol: return "Machine Pistol";
                case WeaponHash.AssaultRifle: return "AK / Rifle";
                case WeaponHash.CarbineRifle: return "Carbine";
                case WeaponHash.PumpShotgun: return "Pump Shotgun";
                case WeaponHash.SawnOffShotgun: return "Sawn-Off Shotgun";
                case WeaponHash.SniperRifle: return "Sniper";
                case WeaponHash.RPG: return "RPG";
                case WeaponHash.Grenade: return "Grenade";
                case WeaponHash.Knife: return "Knife";
                default: return w.ToString();
            }
        }

        /// <summary>
        /// Command: hold fire (return to following).
        /// </summary>
        public static bool HoldFire(Ped pedToCommand)
        {
            if (!Enabled) return false;
            int resumed = 0;
            foreach (var hs in hires)
            {
                if (hs == null || hs.Ped == null || !hs.Ped.Exists() || hs.Ped.IsDead) continue;
                if (pedToCommand != null && hs.Ped != pedToCommand) continue;
                try
                {
                    // Clearing all combat stamps makes the next command start a fresh 9s
                    // escalation window.
                    hs.CurrentTarget = null;
                    hs.PendingCombatTarget = null;
                    hs.CombatStartedAtGameTime = 0;
                    hs.LastCombatTaskGameTime = 0;
                    hs.LastForcedDamageAtGameTime = 0;
                    hs.Ped.Task.ClearAll();
                    var player = LSL.player?.Character;
                    if (player != null && player.Exists())
                    {
                        Vehicle playerCar = null;
                        try { playerCar = player.CurrentVehicle; } catch { }
                        if (playerCar != null && playerCar.Exists())
                        {
                            var freeSeat = PickFreeSeatForVehicle(playerCar);
                            hs.Ped.Task.EnterVehicle(playerCar, freeSeat, -1, 2f);
                            // Stamping the vehicle and follow times keeps OnTick's idle logic from
                            // replacing this order for 3.5s or 8s.
                            hs.LastVehicleTaskGameTime = Game.GameTime;
                        }
                        else
                        {
                            hs.Ped.Task.FollowToOffsetFromEntity(player, new Vector3(-1.0f, -1.8f, 0.0f), 1.8f, -1, 1.5f, true);
                            hs.LastFollowTaskGameTime = Game.GameTime;
                        }
                    }
                    resumed++;
                }
                catch { }
            }
            if (resumed > 0)
            {
                try { UI.Notify("~b~Hold fire~s~ — shooter back on follow."); } catch { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stand-down — the player wants the mercs to wander off and disperse. Strip them
        /// of combat tasks + hired payroll and let the ambient pedestrian AI take over.
        /// </summary>
        public static bool Dismiss(Ped pedToDismiss)
        {
            if (!Enabled) return false;
            int dismissed = 0;
            // Iterate by index so removal doesn't blow the iterator.
            for (int i = hires.Count - 1; i >= 0; i--)
            {
                var hs = hires[i];
                // Null entries are purged on any Dismiss call, even one aimed at a single ped.
                if (hs == null || hs.Ped == null) { hires.RemoveAt(i); continue; }
                if (pedToDismiss != null && hs.Ped != pedToDismiss) continue;
                try { hs.PendingCombatTarget = null; } catch { }
                try
                {
                    if (hs.Ped.Exists())
                    {
                        try { hs.Ped.RelationshipGroup = LSL.rival_nutral; } catch { }
                        try { hs.Ped.BlockPermanentEvents = false; } catch { }
                        try { hs.Ped.Task.ClearAll(); } catch { }
                        try { hs.Ped.Task.WanderAround(); } catch { }
                    }
                }
                catch { }
                // An entry is removed and counted even when its ped no longer exists, so the count
                // can include shooters who were already gone.
                hires.RemoveAt(i);
                dismissed++;
            }
            if (dismissed > 0)
            {
                try { UI.Notify("~b~Dismissed " + dismissed + " shooter(s).~s~"); } catch { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tick (called from OtbCore). Removes dead or lost mercs, retires expired
        /// contracts, drives pending and active combat, and keeps idle mercs
        /// following the player or riding in the player's car.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            if (hires.Count == 0) return;
            // Live conversation drives the ped's tasks directly. Skip this tick
            // during a conversation unless some merc has a current or pending
            // combat target, in which case we keep firing even mid-talk.
            bool convActive = false;
            try { convActive = PremiumLiveDialog.IsConversationActive(); } catch { }
            bool anyCombat = false;
            try
            {
                foreach (var h0 in hires)
                {
                    if (h0 == null) continue;
                    if (h0.CurrentTarget != null || h0.PendingCombatTarget != null) { anyCombat = true; break; }
                }
            }
            catch { }
            if (convActive && !anyCombat) return;
            try
            {
                int now = Game.GameTime;
                var player = LSL.player?.Character;
                Vector3 playerPos = (player != null && player.Exists()) ? player.Position : Vector3.Zero;
                // Walk backwards so RemoveAt(i) never shifts an entry that is still to be visited;
                // every removal below relies on this and must be followed by continue.
                for (int i = hires.Count - 1; i >= 0; i--)
                {
                    var hs = hires[i];
                    if (hs == null || hs.Ped == null) { hires.RemoveAt(i); continue; }
                    bool pedExists = false;
                    try { pedExists = hs.Ped.Exists(); } catch { pedExists = false; }
                    if (!pedExists) { hires.RemoveAt(i); continue; }
                    bool pedDead = false;
                    try { OtbCrashTrail.Danger("Merc.OnTick.deadCheck", "h=" + hs.Ped.Handle); } catch { }
                    try { pedDead = hs.Ped.IsDead; } catch { pedDead = true; }
                    if (pedDead)
                    {
                        try { UI.Notify("~r~Shooter down.~s~"); } catch { }
                        try { OtbCore.NoteKeyEvent(hs.Ped, "Died working for the player."); } catch { }
                        hires.RemoveAt(i);
                        continue;
                    }

                    // === DEFERRED VEHICLE-EXIT COMBAT TASK ===
                    // If CommandShoot found the ped still in a vehicle, wait until
                    // they physically exit, then fire the real combat task.
                    if (hs.PendingCombatTarget != null)
                    {
                        bool tgtValid = false;
                        try { tgtValid = hs.PendingCombatTarget.Exists() && !hs.PendingCombatTarget.IsDead; } catch { }
                        int ageMs = now - hs.PendingCombatRequestedAt;
                        if (!tgtValid)
                        {
                            hs.PendingCombatTarget = null;
                        }
                        else if (ageMs > 10000)
                        {
                            // exit never finished — drop the pending task.
                            try { UI.Notify("~o~Shooter couldn't exit. Try again."); } catch { }
                            hs.PendingCombatTarget = null;
                            hs.FirstSawOnFootAt = 0;
                        }
                        else
                        {
                            bool inVeh = false;
                            try { inVeh = hs.Ped.IsInVehicle(); } catch { }
                            // Getting back into a car, or a tick where the ped is still shown in
                            // it, restarts the 800ms on-foot wait from zero.
                            if (inVeh)
                            {
                                // Still in the vehicle — reset the on-foot timer.
                                hs.FirstSawOnFootAt = 0;
                            }
                            else
                            {
                                // Ped is on foot — require 0.8s on the ground before
                                // issuing the real combat task.
                                if (hs.FirstSawOnFootAt == 0)
                                {
                                    hs.FirstSawOnFootAt = now;
                                }
                                int footDuration = now - hs.FirstSawOnFootAt;
                                if (footDuration >= 800)
                                {
                                    // Clear the pending fields before the call. ApplyCombatTaskNow
                                    // returns early in several cases, and a stale pending target
                                    // would otherwise block catch-up and keep the
                                    // conversation-skip check counting this merc as in combat.
                                    var t = hs.PendingCombatTarget;
                                    hs.PendingCombatTarget = null;
                                    hs.FirstSawOnFootAt = 0;
                                    ApplyCombatTaskNow(hs, t);
                                }
                            }
                        }
                    }

                    // === CATCH-UP ENGINE ===
                    // If the shooter is on foot more than 100m from the player, teleport them
                    // back next to the player (at most once every 4s). Skipped while engaging a target.
                    try
                    {
                        // playerPos is Vector3.Zero when there is no live player character, and
                        // that value turns the catch-up off for this tick. A merc that is engaging
                        // or waiting to bail out is never teleported, so a fight is not pulled
                        // away from its target.
                        if (playerPos != Vector3.Zero && hs.CurrentTarget == null && hs.PendingCombatTarget == null)
                        {
                            bool selfInVeh = false;
                            try { selfInVeh = hs.Ped.IsInVehicle(); } catch { }
                            if (!selfInVeh)
                            {
                                Vector3 selfPos = Vector3.Zero;
                                try { selfPos = hs.Ped.Position; } catch { }
                                if (selfPos != Vector3.Zero)
                                {
                                    float dist = selfPos.DistanceTo(playerPos);
                                    // Throttled by LastCatchUpAt: a merc who keeps falling behind
                                    // is moved at most once per 4000ms, for example at t=10000 and
                                    // then not again before t=14001.
                                    if (dist > 100f && (now - hs.LastCatchUpAt) > 4000)
                                    {
                                        hs.LastCatchUpAt = now;
                                        // The offset is added in world axes, not relative to the
                                        // player's heading, so the merc lands 2m east and 2m south
                                        // of the player whichever way the player faces.
                                        Vector3 catchPos = playerPos + new Vector3(2.0f, -2.0f, 0f);
                                        try { Function.Call(Hash.SET_ENTITY_COORDS, hs.Ped, catchPos.X, catchPos.Y, catchPos.Z, false, false, false, true); } catch { }
                                        try { hs.Ped.Task.ClearAll(); } catch { }
                                        try { hs.Ped.Task.FollowToOffsetFromEntity(LSL.player.Character, new Vector3(1f, -1.5f, 0f), 2.0f, -1, 1.5f, true); } catch { }
                                        try { UI.Notify("~b~Shooter caught up.~s~"); } catch { }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // TTL check
                    if (now > hs.ExpiresAtGameTime)
                    {
                        // Stand-down: make the merc neutral again and let them wander off.
                        try { UI.Notify("~o~Shooter clocked out (contract expired)."); } catch { }
                        try { hs.Ped.RelationshipGroup = LSL.rival_nutral; } catch { }
                        try { hs.Ped.Task.WanderAround(); } catch { }
                        hires.RemoveAt(i);
                        continue;
                    }

                    // Drop mercs that are too far from the player
                    if (player != null && player.Exists())
                    {
                        bool pedAlive = false;
                        try { pedAlive = hs.Ped.Exists(); } catch { pedAlive = false; }
                        if (pedAlive)
                        {
                        try { OtbCrashTrail.Danger("Merc.OnTick.Position", "h=" + hs.Ped.Handle); } catch { }
                        float distToPlayer = float.MaxValue;
                        try { distToPlayer = hs.Ped.Position.DistanceTo(playerPos); } catch { distToPlayer = float.MaxValue; }
                        // Compared against playerPos taken at the top of the tick. If reading the
                        // merc's position throws, the distance stays float.MaxValue and the merc
                        // is dropped.
                        if (distToPlayer > MAX_FOLLOW_DISTANCE_M)
                        {
                            try { UI.Notify("~o~Shooter lost track of you (>" + MAX_FOLLOW_DISTANCE_M + "m). Dismissed."); } catch { }
                            try { if (hs.Ped.Exists()) hs.Ped.Task.WanderAround(); } catch { }
                            hires.RemoveAt(i);
                            continue;
                        }
                        }
                        else
                        {
                            // Ped despawned between live check and here — remove cleanly instead of crashing.
                            hires.RemoveAt(i);
                            continue;
                        }
                    }

                    // If they have a target, check if target is dead
                    if (hs.CurrentTarget != null)
                    {
                        bool ok = false;
                        // ok here means "target finished": it is gone, dead, or the check itself
                        // threw. Only when ok is false does the merc keep fighting.
                        try { ok = !hs.CurrentTarget.Exists() || hs.CurrentTarget.IsDead; } catch { ok = true; }
                        if (!ok)
                        {
                            try
                            {
                                // If we're in a vehicle, exit first, then (re)engage ON FOOT.
                                // Do not reassert the combat tasks while still in a car.
                                bool myVeh = false;
                                try { myVeh = hs.Ped.IsInVehicle(); } catch { }
                                if (myVeh)
                                {
                                    // Shares LastVehicleTaskGameTime with the idle vehicle logic.
                                    // The leave order is re-sent at most every 2500ms, so the exit
                                    // animation is not restarted every tick.
                                    if (now - hs.LastVehicleTaskGameTime > 2500)
                                    {
                                        Vehicle myCar = null;
                                        try { myCar = hs.Ped.CurrentVehicle; } catch { }
                                        try
                                        {
                                            if (myCar != null && myCar.Exists())
                                                Function.Call(Hash.TASK_LEAVE_VEHICLE, hs.Ped, myCar, 4096);
                                            else
                                                hs.Ped.Task.LeaveVehicle();
                                        }
                                        catch { try { hs.Ped.Task.LeaveVehicle(); } catch { } }
                                        hs.LastVehicleTaskGameTime = now; // re-used as "last vehicle act" stamp
                                    }
                                }
                                else
                                {
                                    // Periodic re-assertion of the combat tasks every 1.3s.
                                    if (now - hs.LastCombatTaskGameTime > 1300)
                                    {
                                        ForceLiveFire(hs, hs.CurrentTarget, false);
                                    }
                                }
                            }
                            catch { }
                        }
                        if (ok)
                        {
                            // Target down — record the kill against the target's gang
                            try
                            {
                                // Kill credit goes only to a target with a non-empty gang name; an
                                // unaffiliated kill records nothing against any faction.
                                if (hs.CurrentTarget != null)
                                {
                                    string targetGangName = "";
                                    string targetPersonalName = "";
                                    try { var tgp = PremiumNightlife.GetGangProfile(hs.CurrentTarget); if (tgp != null) targetGangName = tgp.Name ?? ""; } catch { }
                                    try { var tr2 = OtbCore.GetOrCreateRecord(hs.CurrentTarget); if (tr2 != null) targetPersonalName = tr2.AssignedName ?? ""; } catch { }
                                    if (!string.IsNullOrEmpty(targetGangName))
                                    {
                                        try { OtbFactionGrudges.NoteOffense(targetGangName, "Player ordered a shooter to smoke " + (string.IsNullOrEmpty(targetPersonalName) ? "one of ours" : targetPersonalName) + ".", 45); } catch { }
                                        try { OtbPlayerClique.NoteRivalKill(targetGangName, targetPersonalName, hs.CurrentTarget, orderedHit: true); } catch { }
                                        try { OtbBodyCount.RegisterGangKill(targetGangName, targetPersonalName, hs.CurrentTarget); } catch { }
                                    }
                                }
                            }
                            catch { }
                            // RECRUIT: when a merc finishes a hit while the player has a
                            // clique founded, recruit them into the crew as a shooter.
                            try
                            {
                                // Recruiting needs a founded clique and a record fingerprint, and
                                // the IsInCrew check keeps a merc who completes several hits from
                                // being recruited again.
                                if (OtbPlayerClique.IsFounded && hs.Ped != null)
                                {
                                    var rec = OtbCore.GetOrCreateRecord(hs.Ped);
                                    if (rec != null && !string.IsNullOrEmpty(rec.Fingerprint))
                                    {
                                        if (!OtbCrew.IsInCrew(rec.Fingerprint))
                                        {
                                            bool added = OtbCrew.Recruit(hs.Ped, OtbCrew.Role.Shooter);
                                            if (added)
                                            {
                                                try { UI.Notify("~g~" + (rec.AssignedName ?? "Shooter") + " earned the patch.~s~ Now reppin " + OtbPlayerClique.CliqueName + "."); } catch { }
                                                try { OtbCrashTrail.Log("Mercenary.postKill.recruit", "name=" + (rec.AssignedName ?? "?") + " clique=" + OtbPlayerClique.CliqueName); } catch { }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { try { OtbCrashTrail.Log("Mercenary.postKill.recruit.ex", ex.Message); } catch { } }
                            // Reset the escalation clocks along with the target, so the next
                            // engagement measures its 9s from its own start and not from this one.
                            hs.CurrentTarget = null;
                            hs.CombatStartedAtGameTime = 0;
                            hs.LastCombatTaskGameTime = 0;
                            hs.LastForcedDamageAtGameTime = 0;
                            try
                            {
                                bool pedValid = false;
                                try { pedValid = hs.Ped.Exists() && !hs.Ped.IsDead; } catch { }
                                if (pedValid)
                                {
                                    try { PremiumLiveDialog.ProtectPedAsAllyPublic(hs.Ped); } catch { }
                                    // Drop back from the combat values (95 accuracy, 1000 shoot
                                    // rate) to calmer idle values once the target is down.
                                    try { hs.Ped.Accuracy = 75; } catch { }
                                    try { hs.Ped.ShootRate = 500; } catch { }
                                    try { hs.Ped.Task.ClearAll(); } catch { }
                                    // Back to player. If player is in a vehicle, enter it instead
                                    // of just chasing on foot.
                                    bool playerAlive = false;
                                    try { playerAlive = player != null && player.Exists() && !player.IsDead; } catch { }
                                    if (playerAlive)
                                    {
                                    Vehicle playerCar = null;
                                    bool playerInVeh = false;
                                    try { playerInVeh = player.IsInVehicle(); } catch { }
                                    try { if (playerInVeh) playerCar = player.CurrentVehicle; } catch { }
                                    bool carValid = false;
                                    try { carValid = playerCar != null && playerCar.Exists(); } catch { }
                                    bool pedStill = false;
                                    try { pedStill = hs.Ped.Exists() && !hs.Ped.IsDead; } catch { }
                                    if (pedStill && playerInVeh && carValid)
                                    {
                                        bool alreadyInVeh = false;
                                        try { alreadyInVeh = hs.Ped.IsInVehicle(); } catch { }
                                        if (!alreadyInVeh)
                                        {
                                            var freeSeat = PickFreeSeatForVehicle(playerCar);
                                            try { hs.Ped.Task.EnterVehicle(playerCar, freeSeat, -1, 3f); } catch { }
                                            hs.LastVehicleTaskGameTime = Game.GameTime;
                                            try { UI.Notify("~g~Target down~s~ — shooter sprinting to the car."); } catch { }
                                        }
                                    }
                                    else if (pedStill)
                                    {
                                        try { hs.Ped.Task.FollowToOffsetFromEntity(player, new Vector3(-1.0f, -1.8f, 0f), 3.0f, -1, 1.5f, true); } catch { }
                                        hs.LastFollowTaskGameTime = Game.GameTime;
                                        try { UI.Notify("~g~Target down~s~ — shooter on you."); } catch { }
                                    }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    // Runs even for a merc whose target was cleared earlier in this same tick, so
                    // the idle logic below can add to the return order issued above.
                    if (hs.CurrentTarget == null && hs.PendingCombatTarget == null && player != null && player.Exists() && !player.IsDead)
                    {
                        try
                        {
                            bool stillAlive0 = false;
                            try { stillAlive0 = hs.Ped != null && hs.Ped.Exists() && !hs.Ped.IsDead; } catch { }
                            // continue inside this try moves on to the next merc; it does not
                            // leave the loop.
                            if (!stillAlive0) continue;
                            bool playerInVeh = false;
                            Vehicle playerCar2 = null;
                            try { playerInVeh = player.IsInVehicle(); } catch { }
                            try { playerCar2 = player.CurrentVehicle; } catch { }
                            bool carOk = false;
                            try { carOk = playerCar2 != null && playerCar2.Exists(); } catch { }
                            // A CurrentVehicle that no longer exists is treated the same as the
                            // player being on foot, so the merc is never sent into a despawned
                            // car.
                            if (!carOk)
                            {
                                // Player stepped out / car despawned. Treat the player as on foot.
                                playerInVeh = false;
                                playerCar2 = null;
                            }

                            bool mercInVeh = false;
                            Vehicle mercCar = null;
                            try { mercInVeh = hs.Ped.IsInVehicle(); } catch { }
                            try { mercCar = hs.Ped.CurrentVehicle; } catch { }
                            if (mercCar != null)
                            {
                                bool mcValid = false;
                                try { mcValid = mercCar.Exists(); } catch { }
                                if (!mcValid) { mercCar = null; mercInVeh = false; }
                            }

                            // The merc counts as seated only if it is in the player's own car,
                            // compared by handle. Being in any other car sends it back to the
                            // player's car through the throttled enter order.
                            if (playerInVeh && playerCar2 != null)
                            {
                                // Maintain the merc in the player's vehicle.
                                if (mercInVeh && mercCar != null && mercCar.Handle == playerCar2.Handle)
                                {
                                    // Already in target vehicle. Sit tight.
                                }
                                else
                                {
                                    // Re-entry orders are throttled to one per 3500ms. Hire,
                                    // HoldFire and the post-kill path stamp
                                    // LastVehicleTaskGameTime, so their own enter order gets its
                                    // full window before this one replaces it.
                                    if (Game.GameTime - hs.LastVehicleTaskGameTime > 3500)
                                    {
                                        bool alive3 = false;
                                        try { alive3 = hs.Ped.Exists() && !hs.Ped.IsDead && playerCar2.Exists(); } catch { }
                                        if (alive3)
                                        {
                                            var freeSeat = PickFreeSeatForVehicle(playerCar2);
                                            try { PremiumLiveDialog.ProtectPedAsAllyPublic(hs.Ped); } catch { }
                                            try { hs.Ped.Task.ClearAll(); } catch { }
                                            try { hs.Ped.Task.EnterVehicle(playerCar2, freeSeat, -1, 2f); } catch { }
                                            hs.LastVehicleTaskGameTime = Game.GameTime;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Player is NOT in a vehicle. Merc follows on foot and exits any car they're in.
                                if (mercInVeh && mercCar != null)
                                {
                                    if (Game.GameTime - hs.LastVehicleTaskGameTime > 2500)
                                    {
                                        bool alive4 = false;
                                        try { alive4 = hs.Ped.Exists() && !hs.Ped.IsDead; } catch { }
                                        if (alive4)
                                        {
                                            try { hs.Ped.Task.ClearAll(); } catch { }
                                            try { hs.Ped.Task.LeaveVehicle(); } catch { }
                                            hs.LastVehicleTaskGameTime = Game.GameTime;
                                            // Zeroing the follow stamp lets the on-foot branch
                                            // issue a follow on the next idle pass, once the merc
                                            // is more than 4m away, without waiting 8s.
                                            hs.LastFollowTaskGameTime = 0; // re-issue follow on next idle pass
                                        }
                                    }
                                }
                                else
                                {
                                    // On foot — only re-issue follow task if we haven't issued one in a while,
                                    // and skip if merc is already close to the player.
                                    if (Game.GameTime - hs.LastFollowTaskGameTime > 8000)
                                    {
                                        try
                                        {
                                            bool alive5 = false;
                                            try { alive5 = hs.Ped.Exists() && !hs.Ped.IsDead && player.Exists(); } catch { }
                                            if (alive5)
                                            {
                                                Vector3 mercPos = hs.Ped.Position;
                                                Vector3 pp = player.Position;
                                                float d = mercPos.DistanceTo(pp);
                                                // Only re-issue FOLLOW if they're more than ~4m from player.
                                                if (d > 4.0f)
                                                {
                                                    try { hs.Ped.Task.FollowToOffsetFromEntity(player, new Vector3(-1.0f, -1.8f, 0f), 1.8f, -1, 1.5f, true); } catch { }
                                                    hs.LastFollowTaskGameTime = Game.GameTime;
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Pick an empty seat for a vehicle when the merc needs to enter.
        /// Front passenger seat if free, otherwise the first empty rear seat;
        /// falls back to the front passenger seat.
        /// </summary>
        private static VehicleSeat PickFreeSeatForVehicle(Vehicle v)
        {
            try
            {
                // Falls back to the front passenger seat, even when occupied, if the vehicle is
                // invalid, all three seats are taken, or a lookup throws.
                if (v == null || !v.Exists()) return VehicleSeat.Passenger;
                if (v.GetPedOnSeat(VehicleSeat.Passenger) == null) return VehicleSeat.Passenger;
                if (v.GetPedOnSeat(VehicleSeat.LeftRear) == null) return VehicleSeat.LeftRear;
                if (v.GetPedOnSeat(VehicleSeat.RightRear) == null) return VehicleSeat.RightRear;
            }
            catch { }
            return VehicleSeat.Passenger;
        }

        /// <summary>Context section for the AI prompt so player can ask who's on the
        /// ride and how they're doing.</summary>
        public static string BuildContextSection()
        {
            if (!Enabled) return "";
            if (hires.Count == 0) return "";
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== ACTIVE HIRED SHOOTERS (the player has these on the payroll) ===");
                int n = 1;
                foreach (var h in hires)
                {
                    // Skips only despawned peds. Dead ones still listed are reported as following
                    // until OnTick removes them.
                    if (h == null || h.Ped == null || !h.Ped.Exists()) continue;
                    string aff = string.IsNullOrEmpty(h.AffiliationName) ? "unaffiliated" : h.AffiliationName;
                    string mode = (h.CurrentTarget != null && h.CurrentTarget.Exists() && !h.CurrentTarget.IsDead) ? "ENGAGING TARGET" : "following player";
                    // TTL is clamped at zero and floored to whole minutes: 9m59s left shows as 9
                    // min, and an expired contract not yet purged shows 0.
                    int ttl = Math.Max(0, h.ExpiresAtGameTime - Game.GameTime);
                    int mins = ttl / 60000;
                    sb.AppendLine("- Shooter #" + n + " (" + aff + "): " + mode +
                        ". Paid $" + h.HirePrice + ". " + mins + " min on the clock.");
                    n++;
                }
                return sb.ToString();
            }
            catch { return ""; }
        }
    }
}
