using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// Gameplay-relevant consequences of unprotected scenes.
    ///
    /// 1) STI: 1% per scene. While active the player's max health is capped
    ///    at MAX_HEALTH_CAPPED. Paid treatment at a clinic clears it after
    ///    CURE_WAIT_GAME_MS of game time.
    /// 2) Pregnancy: 3% per scene with a non-freelance partner. One game week
    ///    after conception the player gets a phone call and a canon fact is
    ///    published; at the due time the baby is born.
    ///
    /// Both states are persisted to a small file next to the ini so they
    /// survive sessions. Loaded on first tick.
    /// </summary>
    internal static class OtbHealthState
    {
        /// <summary>Master switch for the health consequences.</summary>
        public static bool Enabled = true;

        /// <summary>
        /// Set once per infection and cleared together with the flag on cure; the tick logic never
        /// reads it, it is only persisted and restored.
        /// </summary>
        public static bool HasStiActive = false;
        public static int StiContractedAtGameTime = 0;

        /// <summary>
        /// Set when the player buys a condom. The next scene resolution
        /// skips both the STI roll and the pregnancy roll, then clears it.
        /// </summary>
        public static bool CondomQueuedForNextScene = false;

        /// <summary>
        /// Game time at which a paid treatment clears the STI; 0 when no
        /// treatment is pending.
        /// </summary>
        public static int PendingCureAtGameTime = 0;

        // ================== PREGNANCY ==================
        public sealed class PregnancyRecord
        {
            /// <summary>
            /// Dictionary key for this record, taken from the partner's core record, so at most one
            /// pregnancy exists per partner fingerprint.
            /// </summary>
            public string Fingerprint;
            public int ConceivedAtGameTime;
            /// <summary>
            /// Conception time plus four game weeks; with GAME_WEEK_MS = 20,160,000 that is
            /// 80,640,000 ms after conception.
            /// </summary>
            public int DueAtGameTime;
            public bool BabyBorn;
            /// <summary>
            /// Guards the one-week phone call so it fires once; persisted so a reload does not
            /// repeat it.
            /// </summary>
            public bool PlayerNotified;
        }
        /// <summary>
        /// Case-insensitive keys, so fingerprints differing only in letter case share one record.
        /// </summary>
        private static readonly Dictionary<string, PregnancyRecord> _pregnancies =
            new Dictionary<string, PregnancyRecord>(StringComparer.OrdinalIgnoreCase);

        private const int CONDOM_COST = 5;
        private const int STI_CHANCE_PCT = 1;
        private const int PREGNANCY_CHANCE_PCT = 3;
        private const int CURE_COST = 400;
        /// <summary>
        /// 1,800,000 ms of game time between payment and cure.
        /// </summary>
        private const int CURE_WAIT_GAME_MS = 1800000;
        private const int MAX_HEALTH_CAPPED = 140;
        /// <summary>
        /// Not referenced by any logic here; GAME_WEEK_MS is written out as its own literal, which
        /// happens to equal seven of these days (7 × 2,880,000 = 20,160,000).
        /// </summary>
        private const int GAME_DAY_MS = 2880000;
        private const int GAME_WEEK_MS = 20160000;
        /// <summary>
        /// Measured in real Environment.TickCount milliseconds, not game time, so saves happen
        /// about once a minute even while the game clock is paused.
        /// </summary>
        private const int PERSIST_GAP_MS = 60000;

        /// <summary>
        /// Clinics where treatment can be bought.
        /// </summary>
        private static readonly Vector3[] CLINIC_LOCATIONS = new Vector3[]
        {
            new Vector3(298.9f, -581.7f, 43.3f),   // Pillbox Hill Medical Center (main)
            new Vector3(-672f, 311f, 83f),         // Mt Zonah Medical Center
        };
        /// <summary>
        /// Strict less-than distance in metres from a clinic centre, so the player must stand
        /// within 12 m.
        /// </summary>
        private const float CLINIC_RADIUS = 12f;

        /// <summary>
        /// Toggle the next-scene condom flag and debit its cost.
        /// Returns true when the toggle succeeded (player can afford it).
        /// </summary>
        public static bool QueueCondom()
        {
            // Also fails when the money read throws, because bank then stays 0 and is below
            // CONDOM_COST.
            if (!Enabled) return false;
            try
            {
                int bank = 0;
                try { bank = Game.Player.Money; } catch { }
                if (bank < CONDOM_COST)
                {
                    try
                    {
                        UI.Notify("~r~Can't even afford a condom.~s~ ($" + CONDOM_COST + ")");
                    }
                    catch { }
                    return false;
                }
                // Setting the flag again while one is already queued still charges, but only one
                // scene is covered.
                CondomQueuedForNextScene = true;
                try { UI.Notify("~b~Strapped up for the next one.~s~ (-$" + CONDOM_COST + ")"); } catch { }
                // Debit immediately so the player feels the cost.
                try { Game.Player.Money = bank - CONDOM_COST; } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Called when a scene completes. A queued condom is consumed and
        /// blocks both rolls. Otherwise rolls the STI (if none is active) and,
        /// for non-freelance partners without a pregnancy record, pregnancy.
        /// </summary>
        public static void OnSceneCompleted(Ped partner, bool isPartnerNotFreelancer)
        {
            if (!Enabled) return;
            if (partner == null) return;
            try
            {
                // The flag is read and cleared before any roll, so a queued condom covers exactly
                // one scene even if later code throws.
                bool withCondom = CondomQueuedForNextScene;
                CondomQueuedForNextScene = false; // reset after consumption
                if (withCondom)
                {
                    // Condom blocks both STI spread and pregnancy. No roll.
                    return;
                }
                // Seeded from TickCount; two calls in the same millisecond produce the same rolls.
                var rng = new Random(Environment.TickCount);
                // Next(100) < 1 gives the 1% chance; an active STI is never re-rolled or
                // re-timestamped.
                if (!HasStiActive && (rng.Next(100) < STI_CHANCE_PCT))
                {
                    HasStiActive = true;
                    StiContractedAtGameTime = SafeGameTime();
                    try { UI.Notify("~r~You don't feel right.~s~ Something's off — go to a clinic."); } catch { }
                    try { OtbCrashTrail.Log("Health.sti.contracted", ""); } catch { }
                }
                // Pregnancy roll only for partners without an existing record.
                if (isPartnerNotFreelancer)
                {
                    string fp = "";
                    try
                    {
                        var rec = OtbCore.GetOrCreateRecord(partner);
                        // An empty fingerprint skips the pregnancy roll entirely, so partners
                        // without a core record can never conceive.
                        if (rec != null) fp = rec.Fingerprint ?? "";
                    }
                    catch { }
                    // The same rng is reused for both rolls, so the pregnancy roll is the second
                    // draw from this seed.
                    if (!string.IsNullOrEmpty(fp)
                        && !_pregnancies.ContainsKey(fp)
                        && (rng.Next(100) < PREGNANCY_CHANCE_PCT))
                    {
                        int nowGT = SafeGameTime();
                        _pregnancies[fp] = new PregnancyRecord
                        {
                            Fingerprint = fp,
                            ConceivedAtGameTime = nowGT,
                            DueAtGameTime = nowGT + (GAME_WEEK_MS * 4), // 4 game weeks
                        };
                        try { OtbCrashTrail.Log("Health.pregnancy", fp); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Per-tick advancement: max-health cap while infected, cure timer,
        /// pregnancy stages and periodic persistence.
        /// </summary>
        public static void OnTick()
        {
            // Loading happens here rather than at startup, so state from the file is only applied
            // once the first tick runs.
            if (!Enabled) return;
            EnsureLoaded();
            try
            {
                // The cap is re-applied every tick because other code or the game may raise max
                // health again; it only lowers, never raises.
                if (HasStiActive)
                {
                    var p = LSL.player?.Character;
                    if (p != null && p.Exists())
                    {
                        // Cap the native max health while the STI is active.
                        int curMax = 0;
                        try { curMax = Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, p); } catch { }
                        if (curMax > MAX_HEALTH_CAPPED)
                        {
                            try { Function.Call(Hash.SET_ENTITY_MAX_HEALTH, p, MAX_HEALTH_CAPPED); } catch { }
                        }
                    }
                }
            }
            catch { }

            // Cure timer advancement.
            try
            {
                // Only runs after a paid treatment; without payment PendingCureAtGameTime is 0 and
                // the STI never clears.
                if (HasStiActive && PendingCureAtGameTime > 0)
                {
                    int now = SafeGameTime();
                    // Compares game time; a cure loaded from the file has been shifted onto the
                    // current game clock.
                    if (now >= PendingCureAtGameTime)
                    {
                        HasStiActive = false;
                        PendingCureAtGameTime = 0;
                        StiContractedAtGameTime = 0;
                        var p = LSL.player?.Character;
                        if (p != null && p.Exists())
                        {
                            // Restores max health to a fixed 200 rather than the value before
                            // infection.
                            try { Function.Call(Hash.SET_ENTITY_MAX_HEALTH, p, 200); } catch { }
                        }
                        try { UI.Notify("~g~Clean bill of health.~s~ Treatment worked."); } catch { }
                    }
                }
            }
            catch { }

            try
            {
                // One time sample is shared by every record in this pass.
                int nowGT = SafeGameTime();
                foreach (var kv in _pregnancies)
                {
                    var r = kv.Value;
                    if (r.BabyBorn) continue;
                    // Phone-call notification one game week in.
                    if (!r.PlayerNotified && (nowGT - r.ConceivedAtGameTime) >= GAME_WEEK_MS)
                    {
                        r.PlayerNotified = true;
                        try { UI.Notify("~o~Phone buzz~s~ — someone's tryna tell you somethin' important."); } catch { }
                        // Phone-call visible outbound.
                        try { OtbCanon.Publish(OtbCanon.FactKind.BlockEvent, "partner", "@you", "",
                            "", default(Vector3), "A partner just hit @you with 'we need to talk' news.", null); } catch { }
                    }
                    // Due time = baby born.
                    if (nowGT >= r.DueAtGameTime && !r.BabyBorn)
                    {
                        r.BabyBorn = true;
                        try { UI.Notify("~b~Baby born~s~ — a child is in the world. Long term consequence active."); } catch { }
                    }
                }
            }
            catch { }

            // Subtraction stays correct across TickCount wraparound as long as the gap is under
            // about 24 days.
            int gap = Environment.TickCount - _lastPersistAtMs;
            if (gap > PERSIST_GAP_MS)
            {
                // The timer resets before saving, so a failing save is retried only after the next
                // gap, not every tick.
                _lastPersistAtMs = Environment.TickCount;
                try { Persist(); } catch { }
            }
        }

        /// <summary>
        /// At a clinic, pays for treatment. The STI clears once
        /// CURE_WAIT_GAME_MS of game time has passed.
        /// </summary>
        public static bool TryGetTreatment()
        {
            if (!Enabled) return false;
            try
            {
                if (!HasStiActive)
                {
                    try { UI.Notify("~y~You don't need treatment.~s~"); } catch { }
                    return false;
                }
                // Blocks paying twice for the same infection while a cure is already pending.
                if (PendingCureAtGameTime > 0)
                {
                    try { UI.Notify("~y~Already in treatment.~s~ Wait it out."); } catch { }
                    return false;
                }
                var p = LSL.player?.Character;
                if (p == null) return false;
                Vector3 pos = p.Position;
                bool atClinic = false;
                foreach (var c in CLINIC_LOCATIONS)
                {
                    // The player can be inside either clinic radius; the first match ends the
                    // search.
                    if (pos.DistanceTo(c) < CLINIC_RADIUS) { atClinic = true; break; }
                }
                if (!atClinic)
                {
                    try { UI.Notify("~y~Need to be at Pillbox or Mt Zonah clinic.~s~"); } catch { }
                    return false;
                }
                int bank = 0;
                try { bank = Game.Player.Money; } catch { }
                if (bank < CURE_COST)
                {
                    try { UI.Notify("~r~Treatment is $" + CURE_COST + ".~s~ Come back when you got it."); } catch { }
                    return false;
                }
                // The money is taken even if the later game-time read fails; SafeGameTime then
                // returns 0 and the cure time is CURE_WAIT_GAME_MS.
                try { Game.Player.Money = bank - CURE_COST; } catch { }
                PendingCureAtGameTime = SafeGameTime() + CURE_WAIT_GAME_MS;
                try { UI.Notify("~b~Paid $" + CURE_COST + ".~s~ Cure kicks in within 24 in-game hours."); } catch { }
                try { OtbCrashTrail.Log("Health.treatment", "started"); } catch { }
                return true;
            }
            catch { return false; }
        }

        // ================== PUBLIC API ==================
        /// <summary>
        /// System-prompt extension. Returns text to APPEND to the
        /// behaviour block when the partner is affected by the current
        /// health state.
        /// </summary>
        public static string BuildPromptBlock(Ped target)
        {
            // An empty string means nothing is appended, so callers can concatenate the result
            // unconditionally.
            if (!Enabled || target == null) return "";
            try
            {
                var sb = new StringBuilder();
                if (HasStiActive)
                {
                    string arch = "";
                    try { arch = OtbMaterialistic.GetArchetypeLabel(target); } catch { }
                    // Case-sensitive substring tests, so the archetype label must use these
                    // lowercase words to count as high-end.
                    bool highEnd = !string.IsNullOrEmpty(arch)
                        && (arch.Contains("business") || arch.Contains("luxury") || arch.Contains("country club") || arch.Contains("freemode"));
                    if (highEnd)
                    {
                        sb.AppendLine();
                        sb.AppendLine("=== HE HAS AN STI (he doesn't know if you know) ===");
                        sb.AppendLine("You're high-end. You care about this. If he tries for anything intimate,");
                        sb.AppendLine("ASK if he's been tested. If he lies or says no → refuse the scene with a");
                        sb.AppendLine("polite-but-firm line. 'I gotta look out for me, baby.' Set him gently down.");
                    }
                }
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(target);
                    // Only partners with a stored pregnancy get text; a missing fingerprint looks
                    // up the empty key, which the roll never stores.
                    if (rec != null && _pregnancies.TryGetValue(rec.Fingerprint ?? "", out var preg))
                    {
                        // Nothing is added in the week before the phone call fires, so the partner
                        // stays silent until the player has been notified.
                        if (preg.PlayerNotified && !preg.BabyBorn)
                        {
                            sb.AppendLine();
                            sb.AppendLine("=== YOU'RE PREGNANT (his) ===");
                            sb.AppendLine("Bring it up early in the convo. Vary the energy by your personality —");
                            sb.AppendLine("could be soft ('we need to talk... I missed my period'), nervous,");
                            sb.AppendLine("aggressive ('you finna be a daddy and you better step up'), or businesslike.");
                            sb.AppendLine("DO NOT ignore it. Watch his reaction.");
                        }
                        if (preg.BabyBorn)
                        {
                            sb.AppendLine();
                            sb.AppendLine("=== YOU HAD HIS BABY ===");
                            sb.AppendLine("Reference the kid. Reality of the situation.");
                        }
                    }
                }
                catch { }
                return sb.ToString();
            }
            catch { return ""; }
        }

        // ================== INTERNAL ==================
        private static string FilePath
        {
            get
            {
                try
                {
                    string scriptDir = "scripts";
                    // Saves next to the ini; falls back to the relative "scripts" folder when that
                    // path cannot be resolved.
                    try { scriptDir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? scriptDir; } catch { }
                    return Path.Combine(scriptDir, "OtbHealthState.txt");
                }
                catch { return "OtbHealthState.txt"; }
            }
        }

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading, so a corrupt or unreadable file is tried only once per session
            // rather than every tick.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                    string[] parts = line.Split('\t');
                    // Tab-separated fields; a line with fewer than two fields is ignored.
                    if (parts.Length < 2) continue;
                    if (parts[0] == "STI")
                    {
                        bool b;
                        if (bool.TryParse(parts[1], out b)) HasStiActive = b;
                        int gt;
                        // Optional trailing fields keep older files with fewer columns loadable.
                        if (parts.Length >= 3 && int.TryParse(parts[2], out gt)) StiContractedAtGameTime = gt;
                        if (parts.Length >= 4 && int.TryParse(parts[3], out int pend)) PendingCureAtGameTime = pend;
                    }
                    else if (parts[0] == "PREG")
                    {
                        // Records need fingerprint, conception, due date and born flag;
                        // PlayerNotified is optional and defaults to false.
                        if (parts.Length < 5) continue;
                        var r = new PregnancyRecord { Fingerprint = parts[1] };
                        // A value that fails to parse leaves the field at 0, which makes a due
                        // time of 0 count as already due.
                        int.TryParse(parts[2], out r.ConceivedAtGameTime);
                        int.TryParse(parts[3], out r.DueAtGameTime);
                        bool bb;
                        if (bool.TryParse(parts[4], out bb)) r.BabyBorn = bb;
                        if (parts.Length >= 6)
                        {
                            bool pn;
                            if (bool.TryParse(parts[5], out pn)) r.PlayerNotified = pn;
                        }
                        // Later lines for the same fingerprint overwrite earlier ones.
                        _pregnancies[r.Fingerprint] = r;
                    }
                }
                // Saved times come from an earlier session's game clock, which restarts each
                // session; when the newest past stamp sits ahead of now, all are shifted back so
                // it lands on now and relative ages are kept.
                int nowGT = SafeGameTime();
                int newest = int.MinValue;
                if (StiContractedAtGameTime != 0) newest = StiContractedAtGameTime;
                if (PendingCureAtGameTime > 0) newest = Math.Max(newest, PendingCureAtGameTime - CURE_WAIT_GAME_MS);
                foreach (var r in _pregnancies.Values) newest = Math.Max(newest, r.ConceivedAtGameTime);
                if (newest > nowGT)
                {
                    int shift = nowGT - newest;
                    if (StiContractedAtGameTime != 0) StiContractedAtGameTime += shift;
                    if (PendingCureAtGameTime > 0) PendingCureAtGameTime = Math.Max(1, PendingCureAtGameTime + shift);
                    foreach (var r in _pregnancies.Values)
                    {
                        r.ConceivedAtGameTime += shift;
                        r.DueAtGameTime += shift;
                    }
                }
            }
            catch { }
        }

        public static void Persist()
        {
            try
            {
                var sb = new StringBuilder();
                // Written as a '#' line, which EnsureLoaded skips.
                sb.AppendLine("# OtbHealthState snapshot " + DateTime.Now.ToString());
                // bool.ToString gives "True" or "False", which bool.TryParse reads back.
                sb.AppendLine("STI\t" + HasStiActive + "\t" + StiContractedAtGameTime + "\t" + PendingCureAtGameTime);
                foreach (var r in _pregnancies.Values)
                {
                    sb.AppendLine("PREG\t" + r.Fingerprint + "\t" + r.ConceivedAtGameTime + "\t" + r.DueAtGameTime + "\t" + r.BabyBorn + "\t" + r.PlayerNotified);
                }
                // Rewrites the whole file each time, so the file holds only the latest snapshot.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        private static int SafeGameTime()
        {
            // A failed read gives 0, which any timer compared against it treats as the start of
            // the clock.
            try { return Game.GameTime; }
            catch { return 0; }
        }

        private static int _lastPersistAtMs = 0;
        private static bool _loaded = false;

        public static string DiagSummary()
        {
            try
            {
                return "sti=" + HasStiActive + " preg=" + _pregnancies.Count + " condom=" + CondomQueuedForNextScene;
            }
            catch { return "?"; }
        }
    }
}
