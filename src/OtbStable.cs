/*
 * Keeps the player's roster of recruited peds, keyed by each ped's record fingerprint, and turns
 * it into periodic cash, area heat and occasional rival attacks. The Try methods change the roster
 * on demand and adjust the ped's shared record (interest, rep and a capped event log). OnTick
 * loads the roster from disk on first use. After that it pays out accrued game hours and rolls for
 * an attack at most once per real minute, and on the ticks in between it saves the roster at most
 * once a minute. All state lives in static fields, so every caller shares the roster, the timers
 * and the loaded flag.
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RaldaLia
{
    /// <summary>the stable. The player runs a crew of working girls.
    /// <para>
    /// Cap: 5 per pimp.
    /// Over-cap shows "stable full" and refuses; player kicks one to free
    /// a slot.
    /// </para>
    /// <para>
    /// Income: each stable member generates passive income per game-hour
    /// based on archetype (street=$60/hr, club=$150/hr, etc). The pimp's
    /// cut is 30%; the "main" earns 1.4x.</para>
    /// <para>
    /// Risk: while the stable is non-empty, a rival attack has a 20% chance
    /// per roll, at most once per 30 real minutes.</para>
    /// </summary>
    internal static class OtbStable
    {
        /// <summary>
        /// When false, the recruit, kick, promote and sell methods, OnTick and BuildPromptBlock do
        /// nothing, while StableSize, IsInStable, EnsureLoaded, Persist and DiagSummary still work.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Only TryRecruit checks this cap; EnsureLoaded adds every valid line from the file.
        /// </summary>
        private const int MAX_STABLE_SIZE = 5;

        /// <summary>Game-time interval between passive income payouts.
        /// 2 min real = 1 game hour.</summary>
        private const int GAME_HOUR_MS = 120000;
        /// <summary>
        /// Compared against Environment.TickCount, so this gap is in real milliseconds, not game
        /// time.
        /// </summary>
        private const int RIVAL_ATTACK_GAP_MS = 1800000; // minimum 30 real-min between attacks.

        /// <summary>
        /// Case-insensitive keys, so two fingerprints that differ only in letter case count as the
        /// same member.
        /// </summary>
        private static readonly Dictionary<string, StableMember> _stable =
            new Dictionary<string, StableMember>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Zero means no attack has fired yet, which lets the first eligible roll fire at once.
        /// </summary>
        private static int _lastRivalAttackAtMs = 0;
        /// <summary>
        /// Zero makes the first OnTick run an accrual pass instead of waiting a minute.
        /// </summary>
        private static int _lastTickAtMs = 0;
        private static int _lastPersistAtMs = 0;
        /// <summary>
        /// Set before the file is read, so a failing read is never retried.
        /// </summary>
        private static bool _loaded = false;

        /// <summary>
        /// One entry per recruited ped; the time fields hold Game.GameTime milliseconds.
        /// </summary>
        public sealed class StableMember
        {
            public string Fingerprint;
            public string Archetype;
            /// <summary>
            /// Position captured at recruitment; it is saved and reloaded with the member.
            /// </summary>
            public Vector3 Territory;       // turf they work.
            public int RecruitedAtGameTime;
            /// <summary>
            /// Start of the unpaid window; each payout resets it to the current game time.
            /// </summary>
            public int LastPayoutAtGameTime;
            /// <summary>
            /// Running sum of the pimp's 30% cuts credited for this member, not her gross earnings.
            /// </summary>
            public int LifetimeEarnings;
            public bool IsMain;
            /// <summary>
            /// Persist does not write this field, so members loaded from file start with it false.
            /// </summary>
            public bool Dead;                // dead members earn nothing.
        }

        /// <summary>Try to recruit the targeted ped. Returns true if added,
        /// false if stable full / already in / targeted is not a hoe.</summary>
        public static bool TryRecruit(Ped p)
        {
            if (!Enabled || p == null) return false;
            try
            {
                // The cap is checked before the duplicate check, so a full stable answers "Stable
                // full" even for a ped who is already a member.
                if (_stable.Count >= MAX_STABLE_SIZE)
                {
                    try { UI.Notify("~r~Stable full~s~ — max " + MAX_STABLE_SIZE + ". Kick one first."); } catch { }
                    return false;
                }
                // Only sex-worker archetypes can join a stable — pimps recruit hoes,
                // not random civilians / gang enemies.
                string arch = OtbMaterialistic.GetArchetypeLabel(p);
                // Exact match on three labels from GetArchetypeLabel; HourlyByArchetype later
                // prices members by substrings of these same labels.
                if (arch != "street prostitute" && arch != "club worker" && arch != "addict / drug-context")
                {
                    try { UI.Notify("~y~She ain't built for the life.~s~ Need a working girl."); } catch { }
                    return false;
                }
                string fp = "";
                int interest = 0;
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null) { fp = rec.Fingerprint ?? ""; interest = rec.Interest; }
                }
                catch { }
                // Without a fingerprint there is no dictionary key, so the attempt is refused
                // without a message.
                if (string.IsNullOrEmpty(fp)) return false;
                // Recruitment gate: Interest 40+ (she has to want to join).
                if (interest < 40)
                {
                    try { UI.Notify("~y~She don't trust you enough yet.~s~ (Need Interest 40+)"); } catch { }
                    return false;
                }
                if (_stable.ContainsKey(fp))
                {
                    try { UI.Notify("~y~Already in your stable.~s~"); } catch { }
                    return false;
                }
                // Recruit time and payout window start together, so the first payout needs a full
                // GAME_HOUR_MS of game time after recruiting.
                int now = SafeGameTime();
                Vector3 pos;
                try { pos = p.Position; } catch { pos = Vector3.Zero; }
                var member = new StableMember
                {
                    Fingerprint = fp,
                    Archetype = arch,
                    Territory = pos,
                    RecruitedAtGameTime = now,
                    LastPayoutAtGameTime = now,
                };
                // She is added before the record update, so if that update throws she still stays
                // recruited.
                _stable[fp] = member;
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null)
                    {
                        if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                        rec.KeyEvents.Add("recruited_to_stable@" + now + ":" + ZoneLabel(pos));
                        // One removal per add keeps the log at 12 entries once it reaches that
                        // size.
                        if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                        // small rep bonus from her — she trusts Pimp now.
                        rec.RepWithMe = Math.Min(100, rec.RepWithMe + 3);
                    }
                }
                catch { }
                try { UI.Notify("~g~Recruited.~s~ She's working " + ZoneLabel(pos) + " for you."); } catch { }
                try { OtbCrashTrail.Log("Stable.recruit", arch + " @ " + ZoneLabel(pos)); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Stable.recruit.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>Kick a member from the stable (makes a hoe unhappy +
        /// records an event so they remember getting kicked).</summary>
        public static bool TryKick(Ped p)
        {
            if (!Enabled || p == null) return false;
            try
            {
                string fp = "";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                }
                catch { }
                if (string.IsNullOrEmpty(fp) || !_stable.ContainsKey(fp))
                {
                    try { UI.Notify("~y~She ain't in your stable.~s~"); } catch { }
                    return false;
                }
                // Removal happens before the penalty. For example, interest 35 drops to 5, and rep
                // -90 is clamped to -100.
                _stable.Remove(fp);
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null)
                    {
                        rec.Interest = Math.Max(0, rec.Interest - 30);
                        rec.RepWithMe = Math.Max(-100, rec.RepWithMe - 20);
                        if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                        rec.KeyEvents.Add("kicked_from_stable@" + GTA.Game.GameTime);
                        if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                    }
                }
                catch { }
                try { UI.Notify("~o~Kicked from stable.~s~"); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Promote a member to "main" — higher earnings; only one main at a time.</summary>
        public static bool TryPromoteMain(Ped p)
        {
            if (!Enabled || p == null) return false;
            try
            {
                string fp = "";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                }
                catch { }
                if (string.IsNullOrEmpty(fp) || !_stable.TryGetValue(fp, out var member))
                {
                    try { UI.Notify("~y~She ain't in your stable.~s~"); } catch { }
                    return false;
                }
                // Clearing every flag first guarantees at most one main.
                foreach (var m in _stable.Values) m.IsMain = false;
                member.IsMain = true;
                try { UI.Notify("~p~She your main now.~s~ Higher cut + more visible."); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>TRUST MECHANIC: sell her to another pimp for a one-time
        /// bonus. Trust drops on her side (she KNOWS she was sold).</summary>
        public static bool TrySell(Ped p, int otherPimpOffer)
        {
            // Zero or negative offers are refused, so a sale can never take money away.
            if (!Enabled || p == null || otherPimpOffer <= 0) return false;
            try
            {
                string fp = "";
                try { var rec = OtbCore.GetOrCreateRecord(p); if (rec != null) fp = rec.Fingerprint ?? ""; } catch { }
                if (string.IsNullOrEmpty(fp) || !_stable.ContainsKey(fp))
                {
                    try { UI.Notify("~y~She ain't yours to sell.~s~"); } catch { }
                    return false;
                }
                // Pay the player the offer first.
                try { GTA.Game.Player.Money = GTA.Game.Player.Money + otherPimpOffer; } catch { }
                // Remove from stable + apply heavy trust loss on her side.
                _stable.Remove(fp);
                // Money was already paid above. The penalty is heavier than a kick: interest -50
                // and rep -40, clamped at 0 and -100.
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null)
                    {
                        rec.Interest = Math.Max(0, rec.Interest - 50);
                        rec.RepWithMe = Math.Max(-100, rec.RepWithMe - 40);
                        if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                        rec.KeyEvents.Add("sold_to_another_pimp@" + GTA.Game.GameTime + ":$" + otherPimpOffer);
                        if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                    }
                }
                catch { }
                try { UI.Notify("~g~Sold to another pimp~s~ — +$" + otherPimpOffer); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Per-tick: income accrual + rival attack roll. Cheap when stable
        /// is small (most players don't run a stable until they've been OTB'ing for a while).</summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            EnsureLoaded();
            int now = System.Environment.TickCount;
            // Real-time throttle: accrual runs on the first call, then at most once per 60000 ms;
            // the calls in between only save.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < 60000) // every 60s real = 0.5 game hour.
            {
                // Save state every 60s.
                if (_lastPersistAtMs == 0 || now - _lastPersistAtMs > 60000)
                {
                    // Saves happen only on these in-between calls, never on the accrual call
                    // itself.
                    _lastPersistAtMs = now;
                    try { Persist(); } catch { }
                }
                return;
            }
            // The timestamp is set before the work, so a pass that throws still waits a full
            // minute before the next try.
            _lastTickAtMs = now;
            try
            {
                int gameNow = SafeGameTime();
                int totalIncome = 0;
                // Counts every living member, including those not yet due. This count drives the
                // notification, the heat bump and the attack gate.
                int memberCount = 0;
                foreach (var m in _stable.Values)
                {
                    if (m.Dead) continue;
                    memberCount++;
                    // Despite its name, this value is elapsed game milliseconds, not hours.
                    int hoursSince = gameNow - m.LastPayoutAtGameTime;
                    if (hoursSince < GAME_HOUR_MS) continue; // not yet per-hour.
                    // Archetype earning; the pimp takes 30% across the board.
                    int hourlyByArch = HourlyByArchetype(m.Archetype);
                    if (m.IsMain) hourlyByArch = (int)(hourlyByArch * 1.4f);
                    // Whole hours only. For a street main, 60 becomes 84; with 250000 ms elapsed,
                    // hours is 2 and the total is 168, so the cut is (int)(50.4) = 50.
                    int hours = hoursSince / GAME_HOUR_MS;
                    int totalForHour = hourlyByArch * hours;
                    int pimpCut = (int)(totalForHour * 0.30f); // 30% pimp keeps of worker's take
                    m.LifetimeEarnings += pimpCut;
                    // The window restarts at now, so the leftover part of an hour (10000 ms in the
                    // example) is dropped.
                    m.LastPayoutAtGameTime = gameNow;
                    totalIncome += pimpCut;
                }
                if (totalIncome > 0)
                {
                    try { GTA.Game.Player.Money = GTA.Game.Player.Money + totalIncome; } catch { }
                    try { UI.Notify("~g~Stable cut~s~ — +$" + totalIncome + " (" + memberCount + " working)"); } catch { }
                    // Raise the current area's heat for each working stable member.
                    try
                    {
                        // Heat rises only on passes that paid cash, and only when the current area
                        // index is valid; each living member adds 5, capped at 1000.
                        if (LSL.areas != null && LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count)
                            LSL.areas[LSL.areaIndex].Heat = Math.Min(1000f, LSL.areas[LSL.areaIndex].Heat + memberCount * 5f);
                    }
                    catch { }
                }
                // Rival-attack roll: at most one per real 30 min while stable non-empty.
                if ((_lastRivalAttackAtMs == 0 || now - _lastRivalAttackAtMs > RIVAL_ATTACK_GAP_MS) && memberCount > 0)
                {
                    // Each accrual pass rolls once with a 20% chance after the gap has passed. The
                    // timestamp is set only on a hit, so a miss rolls again a minute later.
                    if (new System.Random().Next(100) < 20)
                    {
                        _lastRivalAttackAtMs = now;
                        FireRivalAttack();
                    }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Stable.tick.ex", ex.Message); } catch { }
            }
        }

        private static int HourlyByArchetype(string arch)
        {
            // Substring match, case-insensitive. For example, "addict / drug-context" contains
            // "addict" and pays 40; labels that match none of the three pay 80.
            string a = (arch ?? "").ToLowerInvariant();
            if (a.Contains("street prostitute")) return 60;
            if (a.Contains("addict")) return 40;
            if (a.Contains("club worker")) return 150;
            return 80;
        }

        /// <summary>
        /// Shows the warning, then spawns a CivilianRevenge event through OtbStreetJustice with a
        /// rival-pimp label; each step is guarded on its own.
        /// </summary>
        private static void FireRivalAttack()
        {
            try
            {
                try { UI.Notify("~r~Rival pimp pulled up on one of yours.~s~ Defend your stable."); } catch { }
                // Reuse the combat-event mechanism: fire CivilianRevenge,
                // framed as "rival pimp on your stable".
                try { OtbStreetJustice.ForceSpawnNow("CivilianRevenge", "rival pimp on your stable"); } catch { }
                try { OtbCrashTrail.Log("Stable.rival_attack", ""); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// This count includes members flagged Dead.
        /// </summary>
        public static int StableSize() => _stable.Count;
        public static bool IsInStable(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return false;
            // Uses the dictionary's case-insensitive lookup.
            try { return _stable.ContainsKey(fingerprint); } catch { return false; }
        }

        /// <summary>Bridge Stable membership → chat prompt. If the target
        /// NPC is in our pimp's stable, tell the LLM so their voice reflects the relationship.</summary>
        public static string BuildPromptBlock(Ped target)
        {
            if (!Enabled || target == null) return "";
            try
            {
                string fp = "";
                try { var rec = OtbCore.GetOrCreateRecord(target); if (rec != null) fp = rec.Fingerprint ?? ""; } catch { }
                // Non-members get an empty string, so callers can append the result without
                // checking it.
                if (string.IsNullOrEmpty(fp) || !_stable.TryGetValue(fp, out var member)) return "";
                var sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== YOU WORK FOR HIM (you're in his stable) ===");
                // States the same 30% split that OnTick applies and whether she is the main.
                sb.AppendLine("He's your pimp. You give 30% of what you earn. " + (member.IsMain ? "You're his MAIN." : "Standard cut."));
                sb.AppendLine("Tone: respectful, transactional, but loyal. He set you up; you owe him.");
                sb.AppendLine("Reference him as 'daddy' or by his name. Don't try to leave.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        private static string ZoneLabel(Vector3 pos)
        {
            // Falls back to "the corner" when the zone lookup returns null or throws.
            try { return Compat.WorldCompat.GetZoneNameLabel(pos) ?? "the corner"; } catch { return "the corner"; }
        }

        private static string FilePath
        {
            get
            {
                try
                {
                    string folder = "scripts";
                    // Keeps the file next to the resolved ini; if that path can't be resolved,
                    // uses a relative "scripts" folder, and as a last resort the bare file name.
                    try { folder = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? folder; } catch { }
                    return Path.Combine(folder, "OtbStable.txt");
                }
                catch { return "OtbStable.txt"; }
            }
        }

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                // With no file, the stable starts empty, and the first save creates the file.
                if (!File.Exists(FilePath)) return;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    if (string.IsNullOrEmpty(raw) || raw.StartsWith("#")) continue;
                    string[] p = raw.Split('\t');
                    // Nine tab-separated fields, in the column order Persist writes; shorter lines
                    // are skipped.
                    if (p.Length < 9) continue;
                    var m = new StableMember
                    {
                        Fingerprint = p[0],
                        Archetype = p[1],
                    };
                    try
                    {
                        float x = 0, y = 0, z = 0;
                        // Invariant culture matches the "F2" invariant text that Persist writes
                        // for coordinates.
                        float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
                        float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
                        float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
                        m.Territory = new Vector3(x, y, z);
                    }
                    catch { }
                    // On unparsable text TryParse leaves 0, so the field falls back to game time
                    // zero.
                    int.TryParse(p[5], out m.RecruitedAtGameTime);
                    int.TryParse(p[6], out m.LastPayoutAtGameTime);
                    // Saved times from an earlier session can be ahead of the current game clock.
                    int gtNow = SafeGameTime();
                    // A saved payout time ahead of the clock would make the elapsed time negative
                    // and block payouts. For example, a saved 900000 with the clock at 30000
                    // becomes 30000.
                    if (m.RecruitedAtGameTime > gtNow) m.RecruitedAtGameTime = gtNow;
                    if (m.LastPayoutAtGameTime > gtNow) m.LastPayoutAtGameTime = gtNow;
                    int.TryParse(p[7], out m.LifetimeEarnings);
                    // Reads the "True"/"False" text that bool.ToString produced in Persist.
                    bool.TryParse(p[8], out m.IsMain);
                    // If the file holds duplicate fingerprints, the later line replaces the
                    // earlier one.
                    _stable[m.Fingerprint] = m;
                }
            }
            catch { }
        }

        public static void Persist()
        {
            try
            {
                var sb = new StringBuilder();
                // Both header lines start with '#', so EnsureLoaded skips them.
                sb.AppendLine("# OtbStable snapshot " + DateTime.Now.ToString());
                sb.AppendLine("# fp\tarch\tx\ty\tz\trecruitedGT\tlastPayGT\tlifetime\tmain");
                var inv = CultureInfo.InvariantCulture;
                foreach (var m in _stable.Values)
                {
                    sb.Append(m.Fingerprint).Append('\t');
                    sb.Append(m.Archetype ?? "").Append('\t');
                    sb.Append(m.Territory.X.ToString("F2", inv)).Append('\t');
                    sb.Append(m.Territory.Y.ToString("F2", inv)).Append('\t');
                    sb.Append(m.Territory.Z.ToString("F2", inv)).Append('\t');
                    sb.Append(m.RecruitedAtGameTime).Append('\t');
                    sb.Append(m.LastPayoutAtGameTime).Append('\t');
                    sb.Append(m.LifetimeEarnings).Append('\t');
                    sb.AppendLine(m.IsMain.ToString());
                }
                // Rewrites the whole file with the current roster each time.
                System.IO.File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        private static int SafeGameTime()
        {
            // Returns 0 when the game clock can't be read.
            try { return GTA.Game.GameTime; } catch { return 0; }
        }

        public static string DiagSummary()
        {
            try
            {
                int totalLife = 0;
                foreach (var m in _stable.Values) totalLife += m.LifetimeEarnings;
                // Example output: "stable=3/5 lifetime=$210".
                return "stable=" + _stable.Count + "/" + MAX_STABLE_SIZE + " lifetime=$" + totalLife;
            }
            catch { return "?"; }
        }
    }
}
