using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

// Territory control — claim a hood by pushing on it.
//
//   * Kills inside a zone owned by another set build capture progress
//     toward that zone (CapturePerKill per kill); progress bleeds off
//     while you're elsewhere.
//   * Hit 100% and the zone FLIPS to your set.
//   * Stand in it and your grip refreshes; ignore it for long enough and
//     the zone is lost.
namespace RaldaLia
{
    internal static class OtbBlockTakeover
    {
        // ============================================================
        // Tunables (loaded from [BLOCK_TAKEOVER])
        // ============================================================
        public static bool  Enabled = true;
        /// <summary>
        /// A value of zero or less is replaced by 0.10 in TryCredit. At 0.1, the tenth credited
        /// kill, reaching 1.0, flips the zone.
        /// </summary>
        public static float CapturePerKill = 0.1f;
        /// <summary>
        /// A tick is at most one per 4 s. At 0.012, 90% progress bleeds away in about 75 ticks,
        /// roughly 5 minutes, once the player leaves.
        /// </summary>
        public static float ProgressDecayPerTick = 0.012f;     // slow bleed when you stop holding
        /// <summary>
        /// A full grip of 1.0 at 0.004 per tick lasts 250 ticks, about 16–17 minutes away, before
        /// the zone is lost.
        /// </summary>
        public static float GripDecayPerTick = 0.004f;         // a captured zone needs occasional upkeep visits
        public static float GripRefreshPerTick = 0.02f;
        /// <summary>
        /// Loaded and stored here; this class never reads it.
        /// </summary>
        public static int   OwnedTurfFindChance = 30;
        public static int   PlayerBlipColorOverride = -1;      // -1 = use the gang's own blip color

        private const int TICK_INTERVAL_MS = 4000;

        // Progress of player-vs-AI conquest, in [0,1], per zone code.
        private static readonly Dictionary<string, float> _progress =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        // Zones currently player-owned (faction = the player's own set).
        private static readonly Dictionary<string, string> _captured =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Grip per captured zone in [0,1] — refreshed by presence, decays
        // while the player is elsewhere; at 0 the zone is lost.
        private static readonly Dictionary<string, float> _grip =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        // Zones whose entry hint has already been shown this session.
        private static readonly HashSet<string> _hinted =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Throttle: run the tick body at most every TICK_INTERVAL_MS.
        private static int _lastTickMs = 0;

        // Dirty flag — save once per tick after any change, not per change.
        private static bool _dirtySave = false;

        // ============================================================
        // Public API
        // ============================================================

        /// <summary>True when the player's set has flipped the zone.</summary>
        public static bool IsPlayerCaptured(string zoneCode)
        {
            if (!Enabled || string.IsNullOrEmpty(zoneCode)) return false;
            try { return _captured.ContainsKey(zoneCode); } catch { return false; }
        }

        /// <summary>The player's crew / umbrella faction, or "" when the
        /// player runs with no set.</summary>
        public static string PlayerSet()
        {
            try { return OtbPlayerGang.PlayerUmbrellaFaction ?? ""; }
            catch { return ""; }
        }

        /// <summary>Blip color for player-captured zones: the override when
        /// set, else the gang's own blip color, else blue.</summary>
        public static int PlayerBlipColor()
        {
            try
            {
                if (PlayerBlipColorOverride >= 0) return PlayerBlipColorOverride;
                int gang = OtbGangTerritory.BlipColorForGang(PlayerSet());
                // Any non-positive gang colour falls back to 38.
                return gang > 0 ? gang : 38;   // GTA blip color 38 = blue
            }
            catch { return 38; }
        }

        // ============================================================
        // Push-and-hold capture — kills while you stand on the ground
        //
        // Two trigger paths, one mechanic:
        //   NoteGangKill          — you killed someone of a specific gang;
        //                           credited only if that gang owns your
        //                           current zone.
        //   NoteHostileKillInZone — you killed anyone while standing in a
        //                           zone owned by a set other than your own.
        // If you already hold the zone, its grip is restored in full.
        // Otherwise progress climbs and a 1.0 crossing hands the zone to
        // your set.
        // ============================================================

        public static void NoteGangKill(string gangKilled)
        {
            if (string.IsNullOrEmpty(gangKilled)) return;
            TryCredit(gangKilled, requireMatch: true);
        }

        public static void NoteHostileKillInZone()
        {
            TryCredit(null, requireMatch: false);
        }

        private static void TryCredit(string gangKilled, bool requireMatch)
        {
            if (!Enabled) return;
            try
            {
                string mySet = PlayerSet();
                if (string.IsNullOrEmpty(mySet)) return;

                string zone = CurrentZoneCode();
                if (string.IsNullOrEmpty(zone)) return;

                string zoneOwner = OtbGangTerritory.ZoneOwnerGang(zone);
                if (string.IsNullOrEmpty(zoneOwner)) return;

                // Your own set's ground is nothing to take.
                if (string.Equals(zoneOwner, mySet, StringComparison.OrdinalIgnoreCase)) return;

                // Gang-specific path: the killed gang must own the zone.
                if (requireMatch && !string.Equals(zoneOwner, gangKilled,
                        StringComparison.OrdinalIgnoreCase)) return;

                // Already captured? A kill on held ground restores the grip.
                if (_captured.ContainsKey(zone))
                {
                    // Kills on held ground restore grip to full at once; being present only adds
                    // GripRefreshPerTick per tick.
                    _grip[zone] = 1f;
                    return;
                }

                float captured = 0f;
                _progress.TryGetValue(zone, out captured);
                captured += CapturePerKill <= 0f ? 0.10f : CapturePerKill;
                // Progress resets to zero on capture. Any overshoot past 1.0 is discarded.
                if (captured >= 1f)
                {
                    _progress.Remove(zone);
                    CaptureZone(zone, mySet);
                }
                else
                {
                    _progress[zone] = captured;
                    try
                    {
                        // The percentage is truncated; 0.3 may show as 30 or 29 because of float
                        // rounding.
                        UI.Notify("~y~Taking the block:~s~ " + (int)(captured * 100f) + "%  ·  "
                            + OtbGangTerritory.HumanZoneName(zone));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Flip the zone to player control.
        private static void CaptureZone(string code, string mySet)
        {
            try
            {
                _captured[code] = mySet;
                _grip[code] = 1f;

                // Only the area at LSL.areaIndex is updated. Capture happens where the player
                // stands, which is assumed to be that area.
                ReassertEconomy();
                // Refresh the territory blips so the flip shows on the map.
                try { OtbGangTerritory.ClearTerritoryBlips(); } catch { }
                string human = OtbGangTerritory.HumanZoneName(code);
                try
                {
                    UI.Notify("~g~BLOCK TAKEN:~s~ " + human + " flies " + mySet
                        + " now. Hold it down.");
                }
                catch { }
                // On-screen subtitle for the capture, shown for 5s.
                try
                {
                    string bigmsg = human + " is yours — " + mySet + " UP";
                    Function.Call(Hash.BEGIN_TEXT_COMMAND_PRINT, "STRING");
                    Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, bigmsg);
                    Function.Call(Hash.END_TEXT_COMMAND_PRINT, 5000, true);
                }
                catch { }
                // Saving is deferred to OnTick, and only runs once LSL.areas has entries.
                _dirtySave = true;
                try { OtbCrashTrail.Log("BlockTakeover.capture", code + "=" + mySet); } catch { }
            }
            catch { }
        }

        // Push the player's control onto the current area's territory
        // control — called on capture and every tick while a captured
        // block is held in person.
        private static void ReassertEconomy()
        {
            try
            {
                int i = LSL.areaIndex;
                if (LSL.areas != null && i >= 0 && i < LSL.areas.Count && LSL.areas[i] != null)
                    LSL.areas[i].SetTerritoryControl(1f);
            }
            catch { }
        }

        // Captured zone lost — clears the local mirror and notifies.
        private static void LoseZone(string code)
        {
            try
            {
                // A zone not captured leaves progress and blips untouched, so calling this twice
                // is harmless.
                if (!_captured.ContainsKey(code)) return;
                _captured.Remove(code);
                _grip.Remove(code);
                _progress.Remove(code);

                // Refresh the territory blips so the loss shows on the map.
                try { OtbGangTerritory.ClearTerritoryBlips(); } catch { }
                try
                {
                    UI.Notify("~r~BLOCK LOST:~s~ the opps took back "
                        + OtbGangTerritory.HumanZoneName(code) + ".");
                }
                catch { }
                _dirtySave = true;
                try { OtbCrashTrail.Log("BlockTakeover.lose", code); } catch { }
            }
            catch { }
        }

        // Zone handed back to an AI owner: drop the capture, then set the
        // AI ownership.
        public static void ForceLoseToAi(string code, string aiSet)
        {
            // Order matters: the local capture is dropped first, then the AI owner is set. If
            // LoseZone fails, the AI assignment still runs.
            try { LoseZone(code); } catch { }
            try { OtbTurfAI.SetAiOwner(code, aiSet); } catch { }
        }

        // ============================================================
        // The per-tick body
        // ============================================================

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // Uses game time rather than TickCount, unlike OtbBlockBosses, so this interval
                // does not advance while the game is paused.
                int now = GTA.Game.GameTime;
                if (now - _lastTickMs < TICK_INTERVAL_MS) return;
                _lastTickMs = now;

                string inZone = CurrentZoneCode();

                // --- Progress decay (zones NOT being held) -------------
                if (_progress.Count > 0)
                {
                    // The keys are copied because entries are removed or reassigned inside the
                    // loop, which would invalidate a live enumerator.
                    List<string> keys = new List<string>(_progress.Keys);
                    foreach (string k in keys)
                    {
                        // A zone currently under your feet is being held.
                        if (!string.IsNullOrEmpty(inZone)
                            && string.Equals(k, inZone, StringComparison.OrdinalIgnoreCase)) continue;
                        float next = _progress[k] - ProgressDecayPerTick;
                        // Entries at zero or below are removed instead of kept at 0, so the next
                        // kill starts fresh from zero.
                        if (next <= 0f) _progress.Remove(k);
                        else _progress[k] = next;
                    }
                }

                // --- Captured-zone grip --------------------------------
                if (_captured.Count > 0)
                {
                    // Hold grip steady while a surrender / sentence transition
                    // is active.
                    bool transitionActive = false;
                    try
                    {
                        transitionActive =
                            OtbPoliceProtocol.IsSurrenderTransitionActive ||
                            OtbCriminalRecord.IsSentenceTransitionActive;
                    }
                    catch { }
                    // During a transition, grip neither refreshes nor decays. The whole grip pass
                    // is skipped.
                    if (!transitionActive)
                    {
                        List<string> keys = new List<string>(_captured.Keys);
                        foreach (string code in keys)
                        {
                            float g;
                            // A captured zone with no grip entry reads as 0, so one tick away
                            // loses it.
                            _grip.TryGetValue(code, out g);
                            if (!string.IsNullOrEmpty(inZone)
                                && string.Equals(code, inZone, StringComparison.OrdinalIgnoreCase))
                            {
                                g = Math.Min(1f, g + GripRefreshPerTick);
                                _grip[code] = g;
                                // Held in person — put the player's control back
                                // onto the current area every tick.
                                ReassertEconomy();
                            }
                            else
                            {
                                // Ignored — the ground slips away over time.
                                g -= GripDecayPerTick;
                                // LoseZone removes this key from _captured while the loop runs
                                // over a copied key list, which is why the copy is needed.
                                if (g <= 0f)
                                {
                                    LoseZone(code);
                                }
                                else
                                {
                                    _grip[code] = g;
                                }
                            }
                        }
                    }
                }

                // --- Deferred save -------------------------------------
                if (_dirtySave && LSL.areas != null && LSL.areas.Count > 0)
                {
                    // The flag is cleared before saving, so a failed save is not retried until
                    // another change occurs.
                    _dirtySave = false;
                    try { LsFunctions.SaveAreaData(); } catch { }
                }
            }
            catch { }
        }

        // ============================================================
        // Entry hint — one-time nudge through the conquest loop
        // ============================================================

        // Once per zone per session, when the player first walks into a
        // zone another set owns: a single toast pointing at how to take it.
        public static void MaybeShowEntryHint(string zoneCode)
        {
            if (!Enabled || string.IsNullOrEmpty(zoneCode)) return;
            try
            {
                // _hinted survives ClearForLoad and is cleared only by Wipe, so loading a save
                // does not repeat hints.
                if (_hinted.Contains(zoneCode)) return;

                string mySet = PlayerSet();
                if (string.IsNullOrEmpty(mySet)) return;

                string owner = OtbGangTerritory.ZoneOwnerGang(zoneCode);
                if (string.IsNullOrEmpty(owner)) return;
                if (string.Equals(owner, mySet, StringComparison.OrdinalIgnoreCase)) return;
                if (_captured.ContainsKey(zoneCode)) return;

                // Marked only after every check passes. A zone skipped because the player had no
                // set can still hint later.
                _hinted.Add(zoneCode);
                try { UI.Notify("~y~Riot here:~s~ put this set down on their own block"
                    + " to take it over for " + mySet + "."); }
                catch { }
            }
            catch { }
        }

        // ============================================================
        // Queries
        // ============================================================

        // GTA's live zone name where the player stands.
        private static string CurrentZoneCode()
        {
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return "";
                Vector3 pos = player.Position;
                // Zone codes are GTA's short internal names. Every dictionary here compares them
                // ignoring case.
                return Function.Call<string>(Hash.GET_NAME_OF_ZONE, pos.X, pos.Y, pos.Z) ?? "";
            }
            catch { return ""; }
        }

        // ============================================================
        // Persistence surface
        // ============================================================

        /// <summary>Zones captured: code → player set.</summary>
        public static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> ExportCaptured()
        {
            // Returns a snapshot copy, so callers can enumerate it while captures change.
            return new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(_captured);
        }

        /// <summary>Restore a captured zone on load: revives the local
        /// mirror and grip.</summary>
        public static void ImportCaptured(string code, string set)
        {
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(set)) return;
            try
            {
                // Drop rows for zones that no longer have any gang
                // assignment.
                if (string.IsNullOrEmpty(OtbGangTerritory.ZoneOwnerGang(code))) return;
                _captured[code] = set;
                // Restored zones start at full grip regardless of their saved state.
                _grip[code] = 1f;
            }
            catch { }
        }

        /// <summary>Clears the in-memory mirrors before a data load.</summary>
        public static void ClearForLoad()
        {
            // Hints are deliberately kept here; the blips and dirty flag are also left untouched.
            try { _captured.Clear(); _progress.Clear(); _grip.Clear(); }
            catch { }
        }

        /// <summary>Release every block, quietly, and reset all capture
        /// state.</summary>
        public static void Wipe()
        {
            try
            {
                _captured.Clear();
                _progress.Clear();
                _grip.Clear();
                _hinted.Clear();
                _dirtySave = false;
                try { OtbGangTerritory.ClearTerritoryBlips(); } catch { }
                try { OtbCrashTrail.Log("OtbBlockTakeover.wipe", "all blocks released"); } catch { }
            }
            catch { }
        }

        public static void Reset()
        {
            Wipe();
        }

        // ============================================================
        // Config
        // ============================================================

        public static void LoadFromIni(GTA.ScriptSettings ini)
        {
            try
            {
                Enabled = ini.GetValue<bool>("BLOCK_TAKEOVER", "ENABLED", true);
                CapturePerKill = ini.GetValue<float>("BLOCK_TAKEOVER", "CAPTURE_PER_KILL", CapturePerKill);
                ProgressDecayPerTick = ini.GetValue<float>("BLOCK_TAKEOVER", "PROGRESS_DECAY_PER_TICK", ProgressDecayPerTick);
                GripDecayPerTick = ini.GetValue<float>("BLOCK_TAKEOVER", "GRIP_DECAY_PER_TICK", GripDecayPerTick);
                GripRefreshPerTick = ini.GetValue<float>("BLOCK_TAKEOVER", "GRIP_REFRESH_PER_TICK", GripRefreshPerTick);
                OwnedTurfFindChance = ini.GetValue<int>("BLOCK_TAKEOVER", "OWNED_TURF_FIND_CHANCE", OwnedTurfFindChance);
                PlayerBlipColorOverride = ini.GetValue<int>("BLOCK_TAKEOVER", "PLAYER_BLIP_COLOR", PlayerBlipColorOverride);
            }
            catch { }
        }
    }
}
