/*
 * Handles a single backup request at a time, in two phases. Summon plays a phone call on the
 * caller and queues the request. After DISPATCH_DELAY_MS of game time, OnTick spawns armed
 * followers next to the player. Later, OnTick calls Cleanup when the ally lifetime ends, when the
 * player ped is gone, or when the nearest ally is more than 220 m away. While a request is queued
 * or allies exist, Summon refuses new calls. Cleanup, Wipe and Reset release the allies to the
 * game rather than deleting them.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using GTA.Math;

namespace RaldaLia
{
    internal static class OtbBackupCall
    {
        public static bool Enabled = true;
        /// <summary>
        /// A nonzero handle means a request is waiting. After dispatch, the allies follow the
        /// player, not this caller.
        /// </summary>
        private static int _queuedCaller;  // handle
        private static int _queuedAtMs;
        /// <summary>
        /// Stores handles, not Ped objects. Each use turns them back into peds with
        /// Entity.FromHandle, so a ped that has vanished is just skipped.
        /// </summary>
        private static readonly List<int> _allies = new List<int>(); // allies spawned
        private static int _spawnedAtMs;
        /// <summary>
        /// Shorter than the 5200 ms phone call, so allies can appear before the call animation
        /// ends. A call queued at 10000 spawns on the first tick at or after 14500.
        /// </summary>
        private const int DISPATCH_DELAY_MS = 4500;
        /// <summary>
        /// Two minutes of game time, counted from the spawn.
        /// </summary>
        private const int ALLY_TTL_MS = 120000;
        private const int SPAWN_COUNT = 2;

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            // Defaults to enabled when the BACKUP_CALL section or key is missing.
            try { Enabled = ini.GetValue<bool>("BACKUP_CALL", "ENABLED", true); }
            catch { }
        }

        public static void Summon(Ped caller)
        {
            if (!Enabled || caller == null) return;
            try
            {
                // Dead or missing callers never queue anything, so no phone call plays for them.
                if (!caller.Exists() || caller.IsDead) return;
                // Refuses while a request is pending or allies are still alive. A new call only
                // works after Cleanup has emptied both.
                if (_queuedCaller != 0 || _allies.Count > 0) return; // one at a time
                try { OtbVisibleActions.PlayPhoneCall(caller, 5200, "backup_call"); }
                catch { }
                _queuedCaller = caller.Handle;
                _queuedAtMs = Game.GameTime;
                try { UI.Notify("~b~They're calling for backup...~s~"); } catch { }
                try { OtbCrashTrail.Log("BackupCall.queued", ""); } catch { }
            }
            catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Game.GameTime;
                if (_queuedCaller != 0)
                {
                    // Queued at 10000, the tick at 14499 returns and the tick at 14500 goes on.
                    if (now - _queuedAtMs < DISPATCH_DELAY_MS) return;
                    // Cleared before the checks below, so a missing player or an active surrender
                    // or sentence transition drops the request instead of retrying it.
                    _queuedCaller = 0;
                    Ped pc = null;
                    try { pc = LSL.player?.Character; } catch { }
                    if (pc == null || !pc.Exists()) return;
                    try
                    {
                        if (OtbPoliceProtocol.IsSurrenderTransitionActive ||
                            OtbCriminalRecord.IsSentenceTransitionActive) return;
                    }
                    catch { }
                    Spawn(pc);
                    // Returns right after spawning, so the lifetime and distance checks begin on
                    // the next tick.
                    return;
                }
                if (_allies.Count > 0)
                {
                    // Strictly greater than the lifetime: allies spawned at 20000 are released
                    // from 140001 on.
                    if (now - _spawnedAtMs > ALLY_TTL_MS) { Cleanup("ttl"); return; }
                    Ped pc = null;
                    try { pc = LSL.player?.Character; } catch { }
                    if (pc == null || !pc.Exists()) { Cleanup("player_gone"); return; }
                    // If player walks 220m away the help despawns rather than following them.
                    try
                    {
                        Vector3 pp = pc.Position;
                        // Tracks the nearest ally that still resolves, so cleanup happens only
                        // when every ally is over 220 m away.
                        float best = float.MaxValue;
                        foreach (int aid in _allies)
                        {
                            try
                            {
                                Ped ap = Entity.FromHandle(aid) as Ped;
                                if (ap != null && ap.Exists())
                                {
                                    float d = ap.Position.DistanceTo(pp);
                                    if (d < best) best = d;
                                }
                            }
                            catch { }
                        }
                        // If no ally resolves, best stays at MaxValue and the distance rule does
                        // nothing. The lifetime rule still releases them.
                        if (best != float.MaxValue && best > 220f) { Cleanup("player_far"); return; }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BackupCall.tick.ex", ex.Message); } catch { }
                // Any error that reaches this point clears both a queued request and any allies.
                Cleanup("tick_ex");
            }
        }

        private static void Spawn(Ped pc)
        {
            try
            {
                int hash = Game.GenerateHash("g_m_y_famca_01");
                // RequestModel can block for about a second. If loading fails, nothing spawns, and
                // because the queue was already cleared, the request is lost.
                if (!RequestModel(hash)) return;
                // Checked again because the waits inside RequestModel let the game state change
                // after OnTick's checks.
                if (pc == null || !pc.Exists() || pc.IsDead)
                {
                    try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, hash); } catch { }
                    return;
                }
                try
                {
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive)
                    {
                        try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, hash); } catch { }
                        return;
                    }
                }
                catch { }
                Vector3 pos = pc.Position;
                Vector3 spawnAt = Vector3.Zero;
                try
                {
                    // Aims 18 m and 10 m off the player, then snaps to a nearby street position.
                    // Vector3.Zero is treated as a failed lookup.
                    spawnAt = World.GetNextPositionOnStreet(pos + new Vector3(18f, 10f, 0f), true);
                }
                catch { }
                if (spawnAt == Vector3.Zero) spawnAt = pos + new Vector3(15f, 8f, 0f);
                // Cleared before creating peds, so only this spawn's handles are tracked.
                _allies.Clear();
                for (int i = 0; i < SPAWN_COUNT; i++)
                {
                    try
                    {
                        // Spreads the peds 1.6 m apart on the X axis so that they do not spawn
                        // inside each other.
                        Vector3 at = spawnAt + new Vector3(i * 1.6f, 0f, 0f);
                        Ped ped = World.CreatePed(new Model(hash), at, 0f);
                        if (ped == null || !ped.Exists()) continue;
                        try { ped.IsPersistent = true; } catch { }
                        try { PremiumLiveDialog.ProtectPedAsAllyPublic(ped); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 46, true); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 5, true); } catch { }
                        // Raises armor to at least 50 and never lowers a higher value.
                        try { ped.Armor = Math.Max(ped.Armor, 50); } catch { }
                        try
                        {
                            // Gives a pistol with 150 rounds only when there is no current weapon
                            // or it is unarmed.
                            bool has = ped.Weapons != null && ped.Weapons.Current != null &&
                                       !(ped.Weapons.Current.Hash == WeaponHash.Unarmed);
                            if (!has) ped.Weapons.Give(WeaponHash.Pistol, 150, true, true);
                        }
                        catch { }
                        try
                        {
                            // Follow offsets are staggered by index: ally 0 at (-1, -1.8) and ally
                            // 1 at (-2, -1.8) relative to the player.
                            if (ped.Exists() && pc != null && pc.Exists())
                                ped.Task.FollowToOffsetFromEntity(pc, new Vector3(-1.0f - i, -1.8f, 0f), 1.8f, -1, 1.5f, true);
                        }
                        catch { }
                        // Added even when setting a task or weapon failed, so Cleanup still
                        // releases that ped.
                        _allies.Add(ped.Handle);
                    }
                    catch { }
                }
                // The model is released once, after all peds are created.
                try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, hash); } catch { }
                // Set even when no ped was created. With _allies empty, OnTick skips the ally
                // branch, so the timestamp goes unused.
                _spawnedAtMs = Game.GameTime;
                if (_allies.Count > 0)
                {
                    try { UI.Notify("~g~Backup rolled up.~s~"); } catch { }
                }
                try { OtbCrashTrail.Log("BackupCall.spawned", "n=" + _allies.Count.ToString()); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BackupCall.spawn.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Releases every tracked ally. The finally block empties both fields even if the loop or
        /// the logging throws, so Summon is open again afterwards.
        /// </summary>
        private static void Cleanup(string reason)
        {
            try
            {
                try
                {
                    foreach (int aid in _allies)
                    {
                        try
                        {
                            Ped ap = Entity.FromHandle(aid) as Ped;
                            if (ap != null && ap.Exists())
                            {
                                try { ap.BlockPermanentEvents = false; } catch { }
                                // Hands the ped back to the game to be cleaned up whenever it
                                // chooses. The ped is not deleted at once.
                                ap.MarkAsNoLongerNeeded();
                            }
                        }
                        catch { }
                    }
                    try { OtbCrashTrail.Log("BackupCall.cleanup", reason); } catch { }
                }
                catch { }
            }
            finally
            {
                _allies.Clear();
                _queuedCaller = 0;
            }
        }

        /// <summary>
        /// Polls up to 40 times at 25 ms intervals, about one second in all, and blocks this script
        /// the whole time. A model that loads on the third poll returns after about 50 ms.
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
            } catch { }
            return false;
        }

        /// <summary>
        /// Wipe and Reset do the same thing and differ only in the reason they log.
        /// </summary>
        public static void Wipe() { Cleanup("wipe"); }
        public static void Reset() { Cleanup("reset"); }
    }
}
