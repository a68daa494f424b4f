using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>Living multipliers: pedestrian / vehicle / random-vehicle /
    /// parked-vehicle / scenario population via the per-frame density
    /// multipliers, boosted in dense zones. Ini-driven [CITY_LIFE]
    /// baseline. The zone is re-read every 30 frames; the natives are
    /// issued every tick.</summary>
    internal static class OtbCityLife
    {
        public static bool Enabled = true;
        public static float PedMult = 1.5f;
        public static float VehMult = 1.5f;
        public static float RandomVehMult = 1.5f;
        public static float ParkedMult = 1.3f;
        public static float ScenarioMult = 1.5f;
        public static float DenseZoneBonus = 1.6f;
        public static float MaxMultiplier = 3.0f; // 1.0-4.0 hard clamp

        /// <summary>
        /// Zone matching ignores case, so names returned in a different case still match.
        /// </summary>
        private static readonly HashSet<string> DenseZones = new HashSet<string>(
            new[] { "DOWNT", "TEXTI", "LEGSQU", "PBOX", "VINE", "WVINE", "DTVINE",
                    "MORN", "DELPE", "ROCKF", "BURTON", "HAWICK", "ALTA",
                    "MISSION" }, StringComparer.OrdinalIgnoreCase);
        private static int _frame = 30;
        private static float _zoneBonus = 1.0f;

        public static void LoadFromIni(GTA.ScriptSettings ini)
        {
            try
            {
                Enabled = ini.GetValue<bool>("CITY_LIFE", "ENABLED", Enabled);
                PedMult = ini.GetValue<float>("CITY_LIFE", "PED_DENSITY", PedMult);
                VehMult = ini.GetValue<float>("CITY_LIFE", "VEHICLE_DENSITY", VehMult);
                RandomVehMult = ini.GetValue<float>("CITY_LIFE", "RANDOM_VEHICLE_DENSITY", RandomVehMult);
                ParkedMult = ini.GetValue<float>("CITY_LIFE", "PARKED_VEHICLE_DENSITY", ParkedMult);
                ScenarioMult = ini.GetValue<float>("CITY_LIFE", "SCENARIO_PED_DENSITY", ScenarioMult);
                DenseZoneBonus = ini.GetValue<float>("CITY_LIFE", "DENSE_ZONE_BONUS", DenseZoneBonus);
                MaxMultiplier = ini.GetValue<float>("CITY_LIFE", "MAX_MULTIPLIER", MaxMultiplier);
                // The cap is fixed into 1.0–4.0 before the multipliers are clamped, because Clamp
                // reads MaxMultiplier. Changing this order would clamp the multipliers against the
                // unchecked ini value.
                if (MaxMultiplier < 1.0f) MaxMultiplier = 1.0f;
                if (MaxMultiplier > 4.0f)
                {
                    try { OtbCrashTrail.Log("CityLife.ini", "MAX_MULTIPLIER " + MaxMultiplier + " capped to 4.0 (higher needs a bigger gameconfig + Heap Adjuster)"); } catch { }
                    MaxMultiplier = 4.0f;
                }
                PedMult = Clamp(PedMult);
                VehMult = Clamp(VehMult);
                RandomVehMult = Clamp(RandomVehMult);
                ParkedMult = Clamp(ParkedMult);
                ScenarioMult = Clamp(ScenarioMult);
                // The bonus is only raised to 1.0 here and has no upper limit. The Clamp calls in
                // OnTick keep the final products within the cap.
                if (DenseZoneBonus < 1.0f) DenseZoneBonus = 1.0f;
            }
            catch { }
        }

        private static float Clamp(float v)
        {
            // The floor is 0.1, so an ini value of 0 or less never turns a population off
            // completely.
            if (v < 0.1f) return 0.1f;
            if (v > MaxMultiplier) return MaxMultiplier; // user cap
            return v;
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            // Don't touch density during the surrender / sentencing
            // transitions.
            try
            {
                if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return;
            }
            catch { /* guard load-order — better to over-tick than crash */ }
            _frame++;
            // The zone lookup runs once every 30 ticks, and the bonus from the last lookup is
            // reused in between. _frame starts at 30, so the first tick does the lookup at once.
            if (_frame >= 30)
            {
                _frame = 0;
                // The bonus is reset before each lookup. If the player is missing or a native
                // throws, the multipliers go back to their baselines instead of keeping a stale
                // downtown boost.
                _zoneBonus = 1.0f;
                try
                {
                    Ped p = Game.Player?.Character;
                    if (p != null && p.Exists())
                    {
                        Vector3 c = p.Position;
                        string zone = Function.Call<string>(
                            Hash.GET_NAME_OF_ZONE,
                            c.X, c.Y, c.Z) ?? "";
                        if (DenseZones.Contains(zone))
                            _zoneBonus = DenseZoneBonus;
                    }
                }
                catch { _zoneBonus = 1.0f; }
            }
            // Values below 1.0 never shrink the crowd; only a bonus at or above 1.0 is applied.
            // With the 1.5 ped baseline and 1.6 bonus, ped = 1.5 * 1.6 = 2.4, under the default
            // 3.0 cap.
            float b = _zoneBonus < 1.0f ? 1.0f : _zoneBonus;
            // Each product is clamped again after the bonus, so a boosted value never passes
            // MaxMultiplier. With a 1.5 baseline, a 2.5 bonus gives 3.75, which clamps to 3.0.
            float ped = Clamp(PedMult * b);
            float veh = Clamp(VehMult * b);
            float ran = Clamp(RandomVehMult * b);
            float park = Clamp(ParkedMult * b);
            float scen = Clamp(ScenarioMult * b);
            float amb = 1.0f;
            try
            {
                // When this native returns true, the scenario multiplier falls back to 1.0 for
                // this frame. The other four multipliers keep the boosted values.
                if (Function.Call<bool>((Hash)0xBC72B5D7A1CBD54D))
                {
                    scen = 1.0f;
                }
            }
            catch { }
            // The *_THIS_FRAME natives only last one frame, so all five are issued on every tick.
            // A frame that skips them falls back to the game's own density.
            try { Function.Call(Hash.SET_PED_DENSITY_MULTIPLIER_THIS_FRAME, ped); } catch { }
            try { Function.Call(Hash.SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME, amb, scen); } catch { }
            try { Function.Call(Hash.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, veh); } catch { }
            try { Function.Call(Hash.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, ran); } catch { }
            try { Function.Call(Hash.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, park); } catch { }
        }
    }

    /// <summary>"She's attached" path: after repeated big payments a
    /// partner becomes a clinger. The player gets a warning notification,
    /// and she periodically posts possessive outbound tweets or sends
    /// unsolicited text notifications. Uses only the existing Twitter +
    /// Notify channels.</summary>
    internal static class OtbCling
    {
        public static bool Enabled = true;
        // ClingState per fingerprint. Cling = a partner who's paid 3+ times
        // at T3+ within a game week. Player gets a warning notification;
        // she starts doing possessive outbound behaviors.
        private static readonly Dictionary<string, ClingState> _clingers
            = new Dictionary<string, ClingState>(StringComparer.OrdinalIgnoreCase);

        public sealed class ClingState
        {
            public string PartnerFingerprint;
            public int StartedAtGameTime;
            public int PossessiveTweetCount;
            public int LastBehaviorAtMs;
        }

        private const int GAME_DAY_MS = 2880000; // 48 real min — game day
        private const int CLING_BEHAVIOR_GAP_MS = 30 * 60 * 1000; // ≤1/30 min per clinger
        private const int CLING_THRESHOLD_T3_JUMPS = 3;
        private const int CLING_WINDOW_GAME_MS = 7 * GAME_DAY_MS; // 1 game week
        // Per-tick re-entry cooldown: run the behaviors at most once per
        // 5 real min.
        private static int _lastTickAtMs = 0;
        private const int TICK_GAP_MS = 300000; // 5 min
        private static int _lastPersistAtMs = 0;

        public static void OnTick()
        {
            if (!Enabled) return;
            EnsureLoaded();
            int now = Environment.TickCount;
            // Environment.TickCount wraps, but the subtraction in int still gives the right
            // elapsed time across the wrap. The first tick runs right away while _lastTickAtMs
            // is still at its 0 start value.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_GAP_MS) return;
            _lastTickAtMs = now;
            try
            {
                // A new Random on every pass is seeded from the clock. The pass only runs once
                // every 5 minutes, so repeated seeds are not an issue here.
                Random rng = new Random();
                foreach (ClingState c in _clingers.Values)
                {
                    // Each clinger has her own 30-minute gap on top of the 5-minute tick gap, so
                    // she acts at most twice an hour. LastBehaviorAtMs is not saved, so after
                    // loading it is 0.
                    if (c.LastBehaviorAtMs != 0 && now - c.LastBehaviorAtMs < CLING_BEHAVIOR_GAP_MS) continue;
                    c.LastBehaviorAtMs = now;
                    // The 100-way roll splits into 40% tweet (0–39), 30% text notification (40–69)
                    // and 30% nothing (70–99).
                    int roll = rng.Next(100);
                    if (roll < 40)
                    {
                        // Possessive tweet @YOU (outbound). Player reads
                        // it next time they pull up phone.
                        FirePossessiveTweet(c, rng);
                    }
                    else if (roll < 70)
                    {
                        // Notification ping — text she sent unsolicited.
                        FireUnsolicitedNotification(c, rng);
                    }
                    // else nothing — let the player live without spam
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Cling.tick.ex", ex.Message); } catch { } }
            // The file is saved at most once a minute, and only on passes that get past the
            // 5-minute gate, so in practice about every 5 minutes.
            if (_lastPersistAtMs == 0 || now - _lastPersistAtMs > 60000) { _lastPersistAtMs = now; try { Persist(); } catch { } }
        }

        /// <summary>Called when a payment lands at T3+. If the fingerprint
        /// has now hit the threshold, mark as clinger + fire the player
        /// warning notification.</summary>
        public static void NoteHighTierPayment(Ped partner, int tier)
        {
            if (tier < 3) return;
            try
            {
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(partner);
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return;
                string fp = rec.Fingerprint;
                int now = SafeGameTime();
                // Count recent T3+ payments via paid_jump@TIMESTAMP scan.
                int paidCount = 0;
                if (rec.KeyEvents != null)
                {
                    foreach (string kv in rec.KeyEvents)
                    {
                        if (kv == null) continue;
                        // Only entries shaped like "paid_jump@<time>" or "paid_jump@<time>:<more>"
                        // are counted. An entry whose time does not parse as an int is skipped.
                        if (!kv.StartsWith("paid_jump@")) continue;
                        int at = kv.IndexOf('@'); if (at < 0) continue;
                        string rest = kv.Substring(at + 1);
                        int colon = rest.IndexOf(':');
                        string stamp = colon >= 0 ? rest.Substring(0, colon) : rest;
                        int ts;
                        if (!int.TryParse(stamp, out ts)) continue;
                        // The window is measured in game time, and 7 × 2,880,000 = 20,160,000 ms.
                        // Timestamps later than now come from an earlier session's clock and are
                        // not counted.
                        if (ts > now || now - ts > CLING_WINDOW_GAME_MS) continue;
                        paidCount++;
                    }
                }
                // This only promotes a partner; it never removes one. A partner who is already a
                // clinger keeps the original StartedAtGameTime, and the warning does not fire
                // again.
                if (paidCount >= CLING_THRESHOLD_T3_JUMPS && !_clingers.ContainsKey(fp))
                {
                    _clingers[fp] = new ClingState { PartnerFingerprint = fp, StartedAtGameTime = now };
                    try { UI.Notify("~y~She's gettin' attached.~s~ Watch out — clinger inbound."); } catch { }
                    try { OtbCrashTrail.Log("Cling.started", fp); } catch { }
                }
            }
            catch { }
        }

        /// <summary>Whether this partner fingerprint has been promoted to
        /// "clinger" status (3+ T3+ jumps in 7 game days, tracked by
        /// NoteHighTierPayment).</summary>
        public static bool IsClinger(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return false;
            return _clingers.ContainsKey(fingerprint);
        }

        /// <summary>Drop a clinger from the registry; the next IsClinger
        /// check sees no entry → clean slate.</summary>
        public static void RemoveClinger(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return;
            _clingers.Remove(fingerprint);
        }

        private static void FirePossessiveTweet(ClingState c, Random rng)
        {
            try
            {
                // The handle comes from string.GetHashCode, which is not guaranteed to stay the
                // same across runtimes. It is only meant to be stable within a session, which
                // gives one value from 0 to 9999.
                string handle = "@she_attached_" + (Math.Abs(c.PartnerFingerprint.GetHashCode()) % 10000);
                string toHandle = OtbTwitterFeed.PlayerHandle ?? "@you";
                string[] lines = new string[] {
                    "where " + toHandle + " at? 🥺",
                    toHandle + " ain't been over in days. you good baby?",
                    "all I want is " + toHandle + " idk why he stay duckin",
                    "if " + toHandle + " out here with another ho fr i will pop OFF",
                    toHandle + " know I'm his. why he actin like he don't 🥹",
                    "people always playin' games. " + toHandle + " not different smh"
                };
                string text = lines[rng.Next(lines.Length)];
                OtbTwitterFeed.Post(handle, handle.TrimStart('@'), text,
                    "Clinger", "", "", false, false, "", null, false, false);
                c.PossessiveTweetCount++;
            }
            catch { }
        }

        private static void FireUnsolicitedNotification(ClingState c, Random rng)
        {
            try
            {
                string[] preview = new string[] {
                    "~o~Phone buzz~s~ — \"where you at baby?\" (a clinger texted)",
                    "~o~Phone buzz~s~ — \"miss you 🥹\" (clinger)",
                    "~o~Phone buzz~s~ — \"you ghostin' me?\" (clinger)",
                    "~o~Phone buzz~s~ — \"come thru tonight\" (clinger)"
                };
                try { UI.Notify(preview[rng.Next(preview.Length)]); } catch { }
            }
            catch { }
        }

        /// <summary>Inject a block into the dialog prompt when the
        /// partner is a clinger — she becomes more possessive in
        /// dialog (mentions feelings, asks where player was, etc).
        /// Only fires for partners registered by NoteHighTierPayment.</summary>
        public static string BuildPromptBlock(Ped partner)
        {
            if (!Enabled || partner == null) return "";
            try
            {
                string fp = "";
                try
                {
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                }
                catch { }
                // A partner with no fingerprint gets an empty string, so the caller can always
                // append the result.
                if (string.IsNullOrEmpty(fp)) return "";
                ClingState c;
                if (!_clingers.TryGetValue(fp, out c)) return "";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== YOU'VE BECOME ATTACHED TO HIM (clinger mode) ===");
                sb.AppendLine("He paid you big multiple times. You're catching feelings whether you wanted to");
                sb.AppendLine("or not. Be POSSESSIVE — call him 'mine', 'my sugar daddy', ask where he was,");
                sb.AppendLine("get jealous easily, mention you been thinking about him. If he tries to play");
                sb.AppendLine("it cool you push back: 'don't act new, you know what we is'. If he says he's");
                sb.AppendLine("done with you → emotional, plead, then go cold.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        #region Persist + diag

        private static string FilePath
        {
            get
            {
                try
                {
                    string dir = "scripts";
                    try { dir = System.IO.Path.GetDirectoryName(LSL.ResolveIniPath()) ?? dir; }
                    catch { }
                    return System.IO.Path.Combine(dir, "OtbCling.txt");
                }
                catch { return "OtbCling.txt"; }
            }
        }
        private static bool _loaded = false;

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before reading the file, so a failed or partial load is never tried
            // again this session.
            _loaded = true;
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                foreach (string raw in System.IO.File.ReadAllLines(FilePath))
                {
                    if (string.IsNullOrEmpty(raw) || raw.StartsWith("#")) continue;
                    string[] p = raw.Split('\t');
                    // Lines need at least three tab-separated fields: fingerprint, start time and
                    // tweet count. A field that fails to parse is left at 0. A repeated
                    // fingerprint keeps the last line.
                    if (p.Length < 3) continue;
                    ClingState c = new ClingState { PartnerFingerprint = p[0] };
                    int.TryParse(p[1], out c.StartedAtGameTime);
                    int.TryParse(p[2], out c.PossessiveTweetCount);
                    _clingers[c.PartnerFingerprint] = c;
                }
            }
            catch { }
        }
        public static void Persist()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Lines starting with '#' are skipped by EnsureLoaded, so this header never turns
                // into an entry.
                sb.AppendLine("# OtbCling snapshot " + DateTime.Now.ToString());
                foreach (ClingState c in _clingers.Values)
                    sb.Append(c.PartnerFingerprint).Append('\t')
                      .Append(c.StartedAtGameTime).Append('\t')
                      .AppendLine(c.PossessiveTweetCount.ToString());
                // The whole file is rewritten from the in-memory registry, so clingers removed
                // with RemoveClinger drop out of it.
                System.IO.File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        private static int SafeGameTime()
        {
            try { return GTA.Game.GameTime; } catch { return 0; }
        }

        public static string DiagSummary()
        {
            return "clingers=" + _clingers.Count;
        }

        #endregion
    }

    /// <summary>Shared "live gun fight" signal. CombatPressure answers ONE
    /// question: is there a live gun fight in the world right now.
    /// Hot signals: wanted level, player in combat, player shooting, or any
    /// ped within 60m currently firing.</summary>
    internal static class OtbCombatPressure
    {
        private const int ComputeIntervalMs = 500;
        private const int HotDecayMs = 15000; // hot persists this long past the last signal
        private const int PostCoolGraceMs = 6000; // after unhot, stay in the grace window this long

        private static bool _cachedHot = false;
        private static int _lastComputeMs = 0;
        private static int _lastSignalMs = 0;
        private static int _lastCoolAtMs = 0;

        public static bool Enabled = true;

        /// <summary>True if a gunshot/combat signal fired recently (decays
        /// after HotDecayMs). Computed at most every ComputeIntervalMs.</summary>
        public static bool IsHot()
        {
            if (!Enabled) return false;
            int now = Environment.TickCount;
            // Recompute runs at most every 500 ms, no matter how many callers there are. Calls in
            // between get the cached value.
            if (_lastComputeMs == 0 || now - _lastComputeMs >= ComputeIntervalMs)
            {
                _lastComputeMs = now;
                Recompute(now);
            }
            return _cachedHot;
        }

        /// <summary>True while hot OR within the post-cool grace window.</summary>
        public static bool IsHotOrGrace()
        {
            if (!Enabled) return false;
            if (IsHot()) return true;
            // A _lastCoolAtMs of 0 means no cool-down has happened yet, so there is no grace
            // window.
            if (_lastCoolAtMs == 0) return false;
            return (Environment.TickCount - _lastCoolAtMs) < PostCoolGraceMs;
        }

        /// <summary>
        /// Setting this to 0 makes the next IsHot call recompute right away.
        /// </summary>
        public static void Invalidate() { _lastComputeMs = 0; }

        #region impl

        public static string LastReason = "";

        private static void Recompute(int nowMs)
        {
            bool signal = false;
            string reason = "";
            try
            {
                // 1) Wanted level — strongest signal.
                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { wanted = 0; }
                // A wanted level of 1 or more counts as hot on its own. The later checks only run
                // while no signal has been found.
                if (wanted >= 1) { signal = true; reason = "wanted=" + wanted; }

                // 2) Player in/firing combat (instant read) — catches a fight
                // before the wanted level ticks up in the same tick.
                if (!signal)
                {
                    try
                    {
                        Ped pl = Game.Player?.Character;
                        if (pl != null && pl.Exists())
                        {
                            if (Function.Call<bool>(Hash.IS_PED_IN_COMBAT, pl.Handle, 0))
                            { signal = true; reason = "player.IsInCombat"; }
                            else if (Function.Call<bool>(Hash.IS_PED_SHOOTING, pl.Handle))
                            { signal = true; reason = "player.IsShooting"; }
                        }
                    }
                    catch { }
                }

                // 3) Any ped within 60m currently firing (gang-on-gang /
                // cops in a fight). Bounded loop: first hit wins.
                if (!signal)
                {
                    try
                    {
                        Ped pl = Game.Player?.Character;
                        if (pl != null && pl.Exists())
                        {
                            Ped[] peds = World.GetNearbyPeds(pl, 60.0f);
                            int shooters = 0;
                            if (peds != null)
                            {
                                // Only the first 16 nearby peds are checked, which bounds the cost
                                // of each recompute. A shooter further down the array is missed.
                                int n = Math.Min(peds.Length, 16);
                                for (int i = 0; i < n; i++)
                                {
                                    Ped p = peds[i];
                                    if (p == null || !p.Exists()) continue;
                                    try
                                    {
                                        if (Function.Call<bool>(Hash.IS_PED_SHOOTING, p.Handle))
                                        { shooters++; if (shooters >= 1) { signal = true; reason = "nearbyShooter"; break; } }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            if (signal)
            {
                _lastSignalMs = nowMs;
                _cachedHot = true;
                LastReason = reason;
                try { OtbCrashTrail.Log("CombatPressure.hot", reason); } catch { }
            }
            else
            {
                int sinceSignal = nowMs - _lastSignalMs;
                // Hot lasts 15 seconds after the last signal. Only the change from hot to cool
                // sets _lastCoolAtMs, which starts the 6-second grace window.
                if (sinceSignal > HotDecayMs)
                {
                    if (_cachedHot)
                    {
                        try { OtbCrashTrail.Log("CombatPressure.cool", "decayed after " + sinceSignal + "ms"); } catch { }
                        _lastCoolAtMs = nowMs;
                    }
                    _cachedHot = false;
                    LastReason = "";
                }
            }
        }

        #endregion impl
    }
}
