/*
 * Runs a slow rival-gang push on a fixed list of contested zones. Tick is throttled to every four
 * seconds and skipped during surrender or sentence transitions. Once per capture interval it
 * advances one randomly chosen contest: progress builds per zone until it reaches 1 and the zone
 * flips to the rival. If the player holds the zone, progress stops at the defend threshold and a
 * defend job with a spawned squad opens instead. OnDefendTick, called on its own, pauses jobs
 * during transitions and ends each one when the squad is dead or the hold time runs out. The owner
 * map feeds saving through a dirty flag and ExportOwners/ImportOwner, and retagging moves nearby
 * base-gang peds over to the effective owner.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Rival sets slowly push into contested zones. A zone they fully capture flips to them; if the player holds
    /// the zone, the push turns into an assault squad the player has to wipe out before the hold timer runs out.
    /// Peds of the zone's original gang near the player are re-tagged to the effective owner.
    /// </summary>
    internal static class OtbTurfAI
    {
        /// <summary>
        /// Minimum gap between Tick bodies. The capture interval is checked inside that, so a
        /// capture step can land up to about four seconds after CaptureIntervalMs has elapsed.
        /// </summary>
        private const int TICK_INTERVAL_MS = 4000;
        /// <summary>
        /// Throttle for OnDefendTick, which is independent of the Tick throttle.
        /// </summary>
        private const int DEFEND_TICK_MS = 250;
        /// <summary>
        /// Only one defend job can exist at a time. The limit is checked in AdvanceCaptureClock and
        /// again in BeginDefend.
        /// </summary>
        private const int MAX_DEFENDS = 1;
        /// <summary>
        /// Radius passed to the nearby-ped cache when retagging.
        /// </summary>
        private const float RETAG_RADIUS = 90f;

        /// <summary>
        /// Model hashes for the assault squads, picked by SquadModelForSet. DEFAULT_MODEL covers
        /// any set whose name does not match.
        /// </summary>
        private const int BALLAS_MODEL = 588969535;
        private const int FAMILIES_MODEL = -398748745;
        private const int VAGOS_MODEL = 810804565;
        private const int MARABUNTA_MODEL = 1466037421;
        private const int DEFAULT_MODEL = 599294057;

        /// <summary>
        /// Gates Tick, OnDefendTick and AiOwner. While false, AiOwner reports no AI owner even if
        /// the map still holds entries.
        /// </summary>
        public static bool Enabled = false;
        public static bool RetagOn = true;
        /// <summary>
        /// Tunables that LoadFromIni overwrites, using these current values as its defaults.
        /// </summary>
        public static int CaptureIntervalMs = 45000;
        /// <summary>
        /// Progress added per capture step. At 0.15, a zone the player does not hold needs seven
        /// steps to pass 1 (six reach only 0.9). Zones are drawn at random from nine contests, so
        /// those steps are spread over many intervals.
        /// </summary>
        public static float CapturePerTick = 0.15f;
        /// <summary>
        /// Progress at which a player-held zone turns into a defend job. With 0.15 per step that
        /// takes about four steps; float rounding decides whether the fourth or fifth step
        /// triggers.
        /// </summary>
        public static float DefendThreshold = 0.6f;
        public static int DefendHoldMs = 90000;
        public static int AssaultSquadSize = 3;
        public static int RetagMaxPerTick = 4;

        /// <summary>
        /// Zone code mapped to the rival set that took it, with case-insensitive keys. Written by
        /// SetAiOwner, FlipToAi and ImportOwner; read by AiOwner and ExportOwners.
        /// </summary>
        private static readonly Dictionary<string, string> _aiOwner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Capture progress per zone. It is removed when the zone flips, when a defend starts, or
        /// when the owner is set directly.
        /// </summary>
        private static readonly Dictionary<string, float> _aiProgress = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// All timestamps start at 0. The first Tick runs once game time reaches 4000 ms, and the
        /// first capture step once it reaches CaptureIntervalMs.
        /// </summary>
        private static int _lastCaptureClockMs = 0;
        private static int _lastTickMs = 0;
        private static int _lastDefendTickMs = 0;
        /// <summary>
        /// Set on every ownership change. Tick saves only once area data is loaded; until then the
        /// flag stays set and the save is retried on the next tick.
        /// </summary>
        private static bool _dirtySave = false;
        private static readonly Random _rng = new Random(Environment.TickCount + 911);

        /// <summary>
        /// Each zone code is paired with the rival set that pushes into it. The rival name is
        /// compared with EffectiveOwner ignoring case. "Marabunta Grande" is matched by
        /// SquadModelForSet.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] CONTESTS = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("DAVIS", "Ballas"),
            new KeyValuePair<string, string>("CHAMH", "Ballas"),
            new KeyValuePair<string, string>("STRAW", "Ballas"),
            new KeyValuePair<string, string>("FORUM", "Families"),
            new KeyValuePair<string, string>("RANCHO", "Marabunta Grande"),
            new KeyValuePair<string, string>("EBURO", "Marabunta Grande"),
            new KeyValuePair<string, string>("LMESA", "Vagos"),
            new KeyValuePair<string, string>("ELYSIAN", "Vagos"),
            new KeyValuePair<string, string>("BANNING", "Vagos")
        };

        /// <summary>
        /// Active defend jobs, at most MAX_DEFENDS. Each holds a spawn-quota claim that is released
        /// when the job is removed or wiped.
        /// </summary>
        private static readonly List<DefendJob> _defends = new List<DefendJob>();

        /// <summary>
        /// Squad stores ped handles, which GetPed resolves again on each check. BlipHandle stays 0
        /// when no blip was created.
        /// </summary>
        private sealed class DefendJob
        {
            public string ZoneCode;
            public string AiSet;
            public int[] Squad;
            public int BlipHandle;
            public int StartedAtMs;
            public Vector3 Anchor;
        }

        /// <summary>
        /// Returns "" when disabled, when the code is empty, or when the zone has no AI owner.
        /// </summary>
        public static string AiOwner(string code)
        {
            if (!Enabled || string.IsNullOrEmpty(code)) return "";
            try
            {
                string owner;
                if (_aiOwner.TryGetValue(code, out owner)) return owner ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Direct override that works even while disabled. It drops any pending progress for the
        /// zone, marks a save and clears the territory blips.
        /// </summary>
        public static void SetAiOwner(string code, string aiSet)
        {
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(aiSet)) return;
            try
            {
                _aiOwner[code] = aiSet;
                _aiProgress.Remove(code);
                _dirtySave = true;
                try { OtbGangTerritory.ClearTerritoryBlips(); } catch { }
                try { OtbCrashTrail.Log("TurfAI.setOwner", code + "=" + aiSet); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Order per run: throttle, transition check, capture step, retag, save. _lastTickMs is
        /// stamped before the transition check, so a transition skips the whole four-second slot.
        /// </summary>
        public static void Tick()
        {
            if (!Enabled) return;
            try
            {
                int now = Game.GameTime;
                if (now - _lastTickMs < TICK_INTERVAL_MS) return;
                _lastTickMs = now;
                bool transition = false;
                try { transition = OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive; } catch { }
                if (transition) return;
                AdvanceCaptureClock(now);
                if (RetagOn) RetagCurrentZonePeds();
                if (_dirtySave && LSL.areas != null && LSL.areas.Count > 0)
                {
                    _dirtySave = false;
                    try { LsFunctions.SaveAreaData(); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("TurfAI.tick.fail", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Advances one random contest per interval. Progress is stored only for the zone drawn, so
        /// other zones keep their values until they are drawn again.
        /// </summary>
        private static void AdvanceCaptureClock(int now)
        {
            if (now - _lastCaptureClockMs < CaptureIntervalMs) return;
            _lastCaptureClockMs = now;
            try
            {
                if (CONTESTS.Length == 0) return;
                // The same zone can be drawn repeatedly. A draw that hits a zone already owned by
                // its rival is wasted, because of the return a few lines below.
                KeyValuePair<string, string> contest = CONTESTS[_rng.Next(CONTESTS.Length)];
                string code = contest.Key;
                string rival = contest.Value;
                if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(rival)) return;
                string baseOwner = OtbGangTerritory.ZoneOwnerGang(code);
                // Zones with no base owning gang are never contested.
                if (string.IsNullOrEmpty(baseOwner)) return;
                string owner = OtbGangTerritory.EffectiveOwner(code);
                if (string.Equals(owner, rival, StringComparison.OrdinalIgnoreCase)) return;
                float progress = 0f;
                // A missing entry leaves progress at 0, so the first step starts from zero.
                _aiProgress.TryGetValue(code, out progress);
                // A non-positive CapturePerTick falls back to 0.15, so progress always grows.
                progress += CapturePerTick <= 0f ? 0.15f : CapturePerTick;
                bool playerHeld = false;
                try { playerHeld = OtbBlockTakeover.IsPlayerCaptured(code); } catch { }
                if (playerHeld)
                {
                    // The defend fires only when the threshold is met, the slot is free and the
                    // zone has no job yet. Otherwise progress is clamped at the threshold, so the
                    // zone waits there and fires on a later draw once the slot frees.
                    if (progress >= DefendThreshold && _defends.Count < MAX_DEFENDS && !HasDefendFor(code))
                    {
                        _aiProgress.Remove(code);
                        BeginDefend(code, rival);
                    }
                    else
                    {
                        _aiProgress[code] = Math.Min(progress, DefendThreshold);
                    }
                    return;
                }
                // A zone the player does not hold flips once progress reaches 1. For example, 0.9
                // plus 0.15 gives 1.05, so it flips and its progress is cleared.
                if (progress >= 1f)
                {
                    _aiProgress.Remove(code);
                    FlipToAi(code, rival);
                }
                else
                {
                    _aiProgress[code] = progress;
                }
            }
            catch { }
        }

        /// <summary>
        /// Records the new owner and marks a save, then announces the flip. The announcement uses
        /// the real-life set name when one exists, falling back to the rival name.
        /// </summary>
        private static void FlipToAi(string code, string rival)
        {
            try
            {
                _aiOwner[code] = rival;
                _dirtySave = true;
                try { OtbGangTerritory.ClearTerritoryBlips(); } catch { }
                string hood = OtbGangTerritory.HumanZoneName(code);
                string realSet = OtbGangSets.GetRealLifeSet(rival, hood, "zone-" + code);
                if (string.IsNullOrEmpty(realSet)) realSet = rival;
                string setTag = OtbGangSets.GetSetTag(realSet);
                FireFlipTweet(realSet, setTag, hood);
                try { OtbCrashTrail.Log("TurfAI.flip", code + "=" + rival); } catch { }
            }
            catch { }
        }

        private static void FireFlipTweet(string realSet, string setTag, string hood)
        {
            try
            {
                string[] lines = new string[]
                {
                    (string.IsNullOrEmpty(setTag) ? realSet : setTag) + " just ran the other set off the block in " + hood + ". it's theirs now",
                    "word is " + hood + " flipped overnight — " + realSet + " holding it down now",
                    "they pushed out the old set in " + hood + ". " + (string.IsNullOrEmpty(setTag) ? realSet : setTag) + " up out here now",
                    "new flags up in " + hood + " this morning. " + realSet + " took the block"
                };
                string body = lines[_rng.Next(lines.Length)];
                string handle = "@" + hood.Replace(" ", "").ToLowerInvariant() + "_watch";
                string displayName = hood + " Watch";
                OtbTwitterFeed.Post(handle, displayName, body, "Civilian", "", null, false, false, "TURFFLIP-" + setTag + "-" + hood, null, false, false);
            }
            catch { }
        }

        /// <summary>
        /// Acts only when the player's current zone has an effective owner different from its base
        /// owner and the player does not hold it. It moves base-gang peds over to the owner, at
        /// most RetagMaxPerTick per call.
        /// </summary>
        private static void RetagCurrentZonePeds()
        {
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                Vector3 pos = player.Position;
                string zone = "";
                try { zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pos.X, pos.Y, pos.Z) ?? ""; } catch { }
                if (string.IsNullOrEmpty(zone)) return;
                string baseOwner = OtbGangTerritory.ZoneOwnerGang(zone);
                if (string.IsNullOrEmpty(baseOwner)) return;
                string owner = OtbGangTerritory.EffectiveOwner(zone);
                if (string.IsNullOrEmpty(owner)) return;
                if (string.Equals(owner, baseOwner, StringComparison.OrdinalIgnoreCase)) return;
                bool playerHeld = false;
                try { playerHeld = OtbBlockTakeover.IsPlayerCaptured(zone); } catch { }
                if (playerHeld) return;
                // If the base gang has no group hash, baseGroup is 0 and the check inside the loop
                // skips every ped.
                uint baseGroup = OtbFactionRel.HashFor(baseOwner);
                uint ownerGroup = OtbFactionRel.HashFor(owner);
                uint playerGroup = 0u;
                // Peds in the PLAYER relationship group are never retagged.
                try { playerGroup = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "PLAYER"); } catch { }
                Ped[] nearby;
                try { nearby = OtbNearbyCache.GetCached(RETAG_RADIUS); } catch { nearby = null; }
                if (nearby == null || nearby.Length == 0) return;
                int retagged = 0;
                // Only peds actually retagged count toward the cap; skipped peds do not use it up.
                for (int i = 0; i < nearby.Length && retagged < RetagMaxPerTick; i++)
                {
                    Ped ped = nearby[i];
                    if (ped == null) continue;
                    try
                    {
                        if (!ped.Exists() || ped.IsDead) continue;
                        if (ped == player) continue;
                        // Peds already fighting keep their group, so a fight in progress does not
                        // switch sides.
                        if (ped.IsInCombat) continue;
                        uint group = 0u;
                        try { group = (uint)Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped); } catch { }
                        if (group == playerGroup && playerGroup != 0u) continue;
                        if (baseGroup == 0u || group != baseGroup) continue;
                        bool applied = false;
                        // Clothing is changed only after the relationship change succeeds, so a
                        // ped's look and group stay in step.
                        try { applied = OtbFactionRel.ApplyToPed(ped, owner); } catch { }
                        if (applied)
                        {
                            try { OtbGangDrip.ApplyTo(ped, owner); } catch { }
                            retagged++;
                        }
                    }
                    catch { }
                }
                if (retagged > 0)
                {
                    try { OtbCrashTrail.Log("TurfAI.retag", zone + " " + baseOwner + "->" + owner + " n=" + retagged.ToString()); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("TurfAI.retag.fail", ex.Message); } catch { }
            }
        }

        private static bool HasDefendFor(string code)
        {
            try
            {
                foreach (DefendJob job in _defends)
                    if (string.Equals(job.ZoneCode, code, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Steps: slot check, player check, quota claim, anchor, spawn, job record, blip, alerts.
        /// The quota claim is released when no ped spawns or when an exception reaches the outer
        /// catch.
        /// </summary>
        private static void BeginDefend(string code, string aiSet)
        {
            try
            {
                if (_defends.Count >= MAX_DEFENDS) return;
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                // A refusal from the spawn quota ends the attempt before anything is spawned.
                try { if (!OtbSpawnQuota.TryClaim("turf_defend")) return; } catch { }
                Vector3 anchor;
                // Without a territory anchor, the squad and blip centre on the player's position.
                if (!OtbGangTerritory.TryGetTerritoryAnchor(code, out anchor)) anchor = player.Position;
                // Peds spawn around a random point within 35 units of the anchor, lined up 0.8
                // units apart along X.
                Vector3 spawn = anchor.Around(35f);
                // The squad size is clamped to 1..5: a setting of 0 gives 1, and a setting of 8
                // gives 5.
                int size = AssaultSquadSize;
                if (size < 1) size = 1;
                if (size > 5) size = 5;
                List<int> squad = new List<int>(size);
                try
                {
                    Model model = new Model(SquadModelForSet(aiSet));
                    // The model load waits up to 1500 ms. If it fails, squad stays empty and the
                    // attempt is abandoned below.
                    if (model.Request(1500) && model.IsLoaded)
                    {
                        for (int i = 0; i < size; i++)
                        {
                            Ped ped = null;
                            try { ped = World.CreatePed(model, spawn + new Vector3(i * 0.8f, 0f, 0f), 0f); } catch { }
                            if (ped == null || !ped.Exists()) continue;
                            try { ped.IsPersistent = true; } catch { }
                            try { ped.Weapons.Give(WeaponHash.Pistol, 250, false, true); } catch { }
                            try { OtbFactionRel.MakeCopHuntedAttacker(ped); } catch { }
                            try { OtbGangDrip.ApplyTo(ped, aiSet); } catch { }
                            try { ped.Task.Combat(player); } catch { }
                            squad.Add(ped.Handle);
                        }
                        try { model.MarkAsNoLongerNeeded(); } catch { }
                    }
                }
                catch { }
                if (squad.Count == 0)
                {
                    try { OtbSpawnQuota.ReleaseClaim(); } catch { }
                    try { OtbCrashTrail.Log("TurfAI.defend.nospawn", code); } catch { }
                    return;
                }
                DefendJob job = new DefendJob
                {
                    ZoneCode = code,
                    AiSet = aiSet,
                    Squad = squad.ToArray(),
                    StartedAtMs = NowMs(),
                    Anchor = anchor
                };
                try
                {
                    // A red, semi-transparent, short-range radius blip of 60 units at the anchor.
                    // Its handle is kept so DespawnDefend can delete it.
                    Blip blip = World.CreateBlip(anchor, 60f);
                    if (blip != null)
                    {
                        try { Function.Call(Hash.SET_BLIP_COLOUR, blip, 1); } catch { }
                        try { blip.Alpha = 110; } catch { }
                        try { blip.IsShortRange = true; } catch { }
                        job.BlipHandle = blip.Handle;
                    }
                }
                catch { }
                _defends.Add(job);
                string hood = OtbGangTerritory.HumanZoneName(code);
                try { UI.Notify("~r~DEFEND YOUR BLOCK:~s~ " + hood + " is under attack. Hold them off!"); } catch { }
                try
                {
                    string banner = hood + " UNDER ATTACK — DEFEND IT";
                    Function.Call(Hash.BEGIN_TEXT_COMMAND_PRINT, "STRING");
                    Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, banner);
                    Function.Call(Hash.END_TEXT_COMMAND_PRINT, 6000, true);
                }
                catch { }
                FireDefendAlert(aiSet, hood);
                try { OtbCrashTrail.Log("TurfAI.defend.begin", code + " vs " + aiSet + " n=" + squad.Count.ToString()); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbSpawnQuota.ReleaseClaim(); } catch { }
                try { OtbCrashTrail.Log("TurfAI.defend.begin.ex", ex.Message); } catch { }
            }
        }

        private static void FireDefendAlert(string aiSet, string hood)
        {
            try
            {
                string body = "the opps are sliding on " + hood + " right now trying to take the block. handle it";
                OtbTwitterFeed.Post("@theblock_streets", "The Block", body, "Civilian", "", null, false, false, "DEFEND-" + hood, null, false, false);
            }
            catch { }
        }

        /// <summary>
        /// Has its own 250 ms throttle and does nothing when no job exists.
        /// </summary>
        public static void OnDefendTick()
        {
            if (!Enabled) return;
            try
            {
                if (_defends.Count == 0) return;
                int now = NowMs();
                int elapsed = now - _lastDefendTickMs;
                if (elapsed < DEFEND_TICK_MS) return;
                _lastDefendTickMs = now;
                bool transition = false;
                try { transition = OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive; } catch { }
                if (transition)
                {
                    // The hold timer does not run during a transition.
                    foreach (DefendJob held in _defends)
                        held.StartedAtMs += Math.Min(elapsed, Math.Max(0, now - held.StartedAtMs));
                    return;
                }
                // Iterates backwards so RemoveAt does not skip the next job.
                for (int i = _defends.Count - 1; i >= 0; i--)
                {
                    DefendJob job = _defends[i];
                    bool done;
                    try { done = AdvanceDefend(job, now); }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("TurfAI.defend.adv.ex", ex.Message); } catch { }
                        // A job whose check throws is treated as finished, so it is despawned and
                        // its claim released rather than retried.
                        done = true;
                    }
                    if (done)
                    {
                        DespawnDefend(job);
                        _defends.RemoveAt(i);
                        try { OtbSpawnQuota.ReleaseClaim(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The squad-wiped check runs before the timeout. Killing the last attacker on the same
        /// check the timer expires counts as held. Dead or missing peds do not count as alive.
        /// </summary>
        private static bool AdvanceDefend(DefendJob j, int now)
        {
            int alive = 0;
            if (j.Squad != null)
            {
                foreach (int handle in j.Squad)
                {
                    if (GetPed(handle) != null) alive++;
                }
            }
            if (alive == 0)
            {
                string hood = OtbGangTerritory.HumanZoneName(j.ZoneCode);
                try { UI.Notify("~g~BLOCK HELD:~s~ you ran the opps off " + hood + ". still yours."); } catch { }
                try { OtbCrashTrail.Log("TurfAI.defend.held", j.ZoneCode); } catch { }
                return true;
            }
            if (now - j.StartedAtMs >= DefendHoldMs)
            {
                // The timeout hands the zone to the AI set through the takeover module.
                try { OtbBlockTakeover.ForceLoseToAi(j.ZoneCode, j.AiSet); } catch { }
                string hood = OtbGangTerritory.HumanZoneName(j.ZoneCode);
                try { UI.Notify("~r~BLOCK LOST:~s~ the opps took " + hood + "."); } catch { }
                try { OtbCrashTrail.Log("TurfAI.defend.lost", j.ZoneCode + "->" + j.AiSet); } catch { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the blip. Squad peds are only marked no longer needed, not deleted, so surviving
        /// attackers are left to the game's cleanup.
        /// </summary>
        private static void DespawnDefend(DefendJob j)
        {
            try
            {
                if (j.BlipHandle != 0)
                {
                    Blip blip = new Blip(j.BlipHandle);
                    if (blip.Exists()) blip.Delete();
                }
            }
            catch { }
            if (j.Squad != null)
            {
                foreach (int handle in j.Squad)
                {
                    try
                    {
                        Entity ent = Entity.FromHandle(handle);
                        if (ent != null && ent.Exists()) ent.MarkAsNoLongerNeeded();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns a copy, so the caller can enumerate it while the map changes.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ExportOwners()
        {
            return new List<KeyValuePair<string, string>>(_aiOwner);
        }

        /// <summary>
        /// Ignores zones with no base owning gang. It neither marks a save nor clears blips.
        /// </summary>
        public static void ImportOwner(string code, string set)
        {
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(set)) return;
            try
            {
                if (string.IsNullOrEmpty(OtbGangTerritory.ZoneOwnerGang(code))) return;
                _aiOwner[code] = set;
            }
            catch { }
        }

        /// <summary>
        /// Clears owners and progress only; active defend jobs and the dirty flag are kept.
        /// </summary>
        public static void ClearForLoad()
        {
            try
            {
                _aiOwner.Clear();
                _aiProgress.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Full reset: despawns every job and releases its claim, clears both maps and the dirty
        /// flag, and clears the territory blips.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                try
                {
                    for (int i = _defends.Count - 1; i >= 0; i--)
                    {
                        DespawnDefend(_defends[i]);
                        try { OtbSpawnQuota.ReleaseClaim(); } catch { }
                    }
                }
                catch { }
                _defends.Clear();
                _aiOwner.Clear();
                _aiProgress.Clear();
                _dirtySave = false;
                try { OtbGangTerritory.ClearTerritoryBlips(); } catch { }
                try { OtbCrashTrail.Log("OtbTurfAI.wipe", "all AI turf released"); } catch { }
            }
            catch { }
        }

        public static void Reset()
        {
            Wipe();
        }

        /// <summary>
        /// Enabled and RetagOn default to false and true. The rest default to their current values
        /// and are not range-checked here; a CaptureIntervalMs of 0 makes every Tick advance a
        /// capture step.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            try
            {
                Enabled = ini.GetValue<bool>("TURF_AI", "AI_CAPTURE_ON", false);
                RetagOn = ini.GetValue<bool>("TURF_AI", "RETAG_ON", true);
                CaptureIntervalMs = ini.GetValue<int>("TURF_AI", "CAPTURE_INTERVAL_MS", CaptureIntervalMs);
                CapturePerTick = ini.GetValue<float>("TURF_AI", "CAPTURE_PER_TICK", CapturePerTick);
                DefendThreshold = ini.GetValue<float>("TURF_AI", "DEFEND_THRESHOLD", DefendThreshold);
                DefendHoldMs = ini.GetValue<int>("TURF_AI", "DEFEND_HOLD_MS", DefendHoldMs);
                AssaultSquadSize = ini.GetValue<int>("TURF_AI", "ASSAULT_SQUAD_SIZE", AssaultSquadSize);
                RetagMaxPerTick = ini.GetValue<int>("TURF_AI", "RETAG_MAX_PER_TICK", RetagMaxPerTick);
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 if the game time cannot be read.
        /// </summary>
        private static int NowMs()
        {
            try { return Game.GameTime; } catch { return 0; }
        }

        /// <summary>
        /// Returns null for a missing entity, a dead ped, or a handle that is not a ped.
        /// </summary>
        private static Ped GetPed(int h)
        {
            try
            {
                Ped ped = Entity.FromHandle(h) as Ped;
                if (ped != null && ped.Exists() && !ped.IsDead) return ped;
            }
            catch { }
            return null;
        }

        private static int SquadModelForSet(string aiSet)
        {
            // Matching ignores case. Both "marabunta" and the "Marabunta Grande" used in CONTESTS
            // select the same model.
            switch ((aiSet ?? "").ToLowerInvariant())
            {
                case "ballas":
                    return BALLAS_MODEL;
                case "families":
                    return FAMILIES_MODEL;
                case "vagos":
                    return VAGOS_MODEL;
                case "marabunta":
                case "marabunta grande":
                    return MARABUNTA_MODEL;
                default:
                    return DEFAULT_MODEL;
            }
        }
    }
}
