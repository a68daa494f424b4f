/*
 * Keeps one tape record per partner fingerprint and turns a leak into cash, a feed post, changes
 * to the partner's NPC record and, after a delay, a revenge spawn. TryCapture and TryLeak are
 * called from outside. OnTick loads the saved file once, checks each leaked tape against its
 * delay, and rewrites a tab-separated snapshot at most once a minute. The dictionary is shared,
 * unsynchronized state read and written by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// OtbSextape — when the player completes an on-screen hookup
    /// (strip club lap dance, score daygame, hookup Act 2, gas thrust), the
    /// event is captured as a "tape" stored by the partner. The player can
    /// later LEAK the footage from the phone app. Leaking pays a lump sum
    /// by partner archetype and pushes a viral-feed entry. The partner
    /// finds out via delayed aggression spawn.
    ///
    /// PLUG-PLAY: each hook-point calls OtbSextape.TryCapture(partner, ...)
    /// once from the existing on-screen flow.
    /// </summary>
    internal static class OtbSextape
    {
        /// <summary>
        /// When false, TryCapture, TryLeak and OnTick return at once. EnsureLoaded and Persist can
        /// still be called directly.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Keyed case-insensitively by fingerprint, so each partner holds at most one record.
        /// </summary>
        private static readonly Dictionary<string, TapeRecord> _tapes
            = new Dictionary<string, TapeRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Zero means "never persisted", which OnTick treats as due immediately.
        /// </summary>
        private static int _lastPersistAtMs = 0;
        /// <summary>
        /// Set before the load attempt, so a missing or unreadable file is not retried.
        /// </summary>
        private static bool _loaded = false;

        /// <summary>
        /// 2,880,000 ms is 48 minutes per game day, so the retaliation delay falls between
        /// 2,880,000 and 8,640,000 ms after the leak.
        /// </summary>
        private const int GAME_DAY_MS = 2_880_000;
        private const int RETALIATION_MIN_MS = GAME_DAY_MS;
        private const int RETALIATION_MAX_MS = 3 * GAME_DAY_MS; // ~3 days
        private const int PERSIST_GAP_MS = 60_000;

        /// <summary>
        /// Persist writes the fields in this order, one tab-separated line per record.
        /// </summary>
        public sealed class TapeRecord
        {
            public string PartnerFingerprint;
            public int CapturedAtGameTime;
            public string PartnerArchetype;
            public string Location;          // "strip_club" / "daygame" / "hookup" / "carthrust"
            public bool Leaked;
            public int LeakedAtGameTime;
            public bool RetaliationFired;
            public int PayoutDollars;
        }

        /// <summary>
        /// Hook-points call this after a finished on-screen encounter.
        /// Returns true if a tape was successfully captured (vs duplicate
        /// from same partner).
        /// </summary>
        public static bool TryCapture(Ped partner, string location)
        {
            if (!Enabled || partner == null) return false;
            try
            {
                // Both values stay empty if record lookup throws. An empty fingerprint aborts the
                // capture, while an empty archetype only lowers the later payout.
                string fp = "";
                string arch = "";
                try
                {
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                    arch = OtbMaterialistic.GetArchetypeLabel(partner);
                }
                catch { }
                if (string.IsNullOrEmpty(fp))
                {
                    try { UI.Notify("~y~Can't capture this one.~s~"); } catch { }
                    return false;
                }
                // Don't double-count same partner
                if (_tapes.ContainsKey(fp) && !_tapes[fp].Leaked)
                {
                    try { UI.Notify("~y~Already have a tape on her.~s~"); } catch { }
                    return false;
                }
                // Reaching here means there is no tape yet, or the previous one was already
                // leaked. The new record replaces it and resets Leaked, RetaliationFired and the
                // payout.
                _tapes[fp] = new TapeRecord
                {
                    PartnerFingerprint = fp,
                    CapturedAtGameTime = SafeGameTime(),
                    PartnerArchetype = arch,
                    Location = string.IsNullOrEmpty(location) ? "scene" : location,
                    Leaked = false
                };
                try { UI.Notify("~o~Tape saved~s~ 📹 — phone library."); } catch { }
                try { OtbCrashTrail.Log("Sextape.capture", fp + " loc=" + location); } catch { }
                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Sextape.capture.ex", ex.Message); } catch { } return false; }
        }

        /// <summary>
        /// Player triggers leak from phone app. Pays out based on partner
        /// archetype (street/addict pays least, luxury/business pays most),
        /// pushes a viral post, and queues the partner's retaliation spawn.
        /// </summary>
        public static bool TryLeak(Ped partner)
        {
            // Uses the same fingerprint lookup as TryCapture, so the tape is found only for the
            // same partner record.
            if (!Enabled || partner == null) return false;
            try
            {
                string fp = "";
                try
                {
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                }
                catch { }
                if (string.IsNullOrEmpty(fp) || !_tapes.TryGetValue(fp, out TapeRecord tape))
                {
                    try { UI.Notify("~y~No tape on her.~s~"); } catch { }
                    return false;
                }
                if (tape.Leaked)
                {
                    try { UI.Notify("~y~Already leaked it.~s~"); } catch { }
                    return false;
                }
                // Payout by archetype — higher-status = higher payout
                int payout = 500;
                // Matching is by substring on the lowercased label, with tiers checked in order so
                // the first hit wins. "Country Club" pays 2000 from the first tier, "Club Worker"
                // pays 1200, and a label matching none keeps 500.
                string archLower = (tape.PartnerArchetype ?? "").ToLowerInvariant();
                if (archLower.Contains("luxury") || archLower.Contains("country club") || archLower.Contains("business") || archLower.Contains("freemode")) payout = 2000;
                else if (archLower.Contains("club") || archLower.Contains("fitness") || archLower.Contains("hood baddie") || archLower.Contains("club worker")) payout = 1200;
                else if (archLower.Contains("beach") || archLower.Contains("tourist") || archLower.Contains("young adult") || archLower.Contains("mid-age")) payout = 800;
                else if (archLower.Contains("street") || archLower.Contains("addict")) payout = 250;

                // The tape is marked leaked before any side effect runs, so a failure in payment
                // or posting cannot allow a second leak of the same tape.
                tape.PayoutDollars = payout;
                tape.Leaked = true;
                // This timestamp starts the retaliation delay checked in OnTick.
                tape.LeakedAtGameTime = SafeGameTime();

                // Pay out
                try { Game.Player.Money += payout; }
                catch { }

                // Viral post
                try
                {
                    string h = OtbTwitterFeed.PlayerHandle ?? "@you";
                    string[] posts = new string[]
                    {
                        "leaked tape 🍑 hit my dm for the link 💸",
                        "look what i got 👀 link in bio",
                        "she said don't post it 😭",
                        "another one to the archive 📹"
                    };
                    // A new Random on each call picks one of the four lines.
                    string body = posts[new Random().Next(posts.Length)];
                    OtbTwitterFeed.Post(h, h.TrimStart('@'), body, "PlayerLeak");
                }
                catch { }

                try { UI.Notify("~g~Leaked.~s~ +$" + payout + " — but she will find out."); }
                catch { }
                try { OtbCrashTrail.Log("Sextape.leaked", "$" + payout + " arch=" + archLower); } catch { }

                // Mark the partner — her rep with player tanks and the leak
                // is kept in her KeyEvents record.
                try
                {
                    // Zeroes Interest, logs the leak with the current game time, and cuts
                    // RepWithMe by 50, clamped at -100. For example, -70 becomes -100.
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null)
                    {
                        if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                        rec.KeyEvents.Add("leaked_by_player@" + Game.GameTime.ToString());
                        rec.Interest = 0; // romance over
                        rec.RepWithMe = Math.Max(-100, rec.RepWithMe - 50);
                    }
                }
                catch { }
                // Provoke a pimp encounter over the leak
                try { OtbPimpEncounter.OnProvoked(partner, "leaked_tape"); } catch { }

                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Sextape.leak.ex", ex.Message); } catch { } return false; }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            // Loading happens here, so tapes from an earlier session only exist once OnTick has
            // run.
            EnsureLoaded();
            try
            {
                int now = SafeGameTime();
                foreach (TapeRecord t in _tapes.Values)
                {
                    if (!t.Leaked || t.RetaliationFired) continue;
                    // Elapsed game time since the leak.
                    int elapsed = now - t.LeakedAtGameTime;
                    // Game timer restarted since the leak was saved: count the delay from now.
                    if (elapsed < 0) { t.LeakedAtGameTime = now; elapsed = 0; }
                    // The per-partner delay is recomputed from the fingerprint's hash code, not
                    // stored. For example, a hash remainder of 1,000,000 gives 2,880,000 +
                    // 1,000,000 = 3,880,000 ms.
                    int retaliateAt = RETALIATION_MIN_MS + (Math.Abs(t.PartnerFingerprint.GetHashCode()) % (RETALIATION_MAX_MS - RETALIATION_MIN_MS));
                    if (elapsed < retaliateAt) continue;
                    // The flag is set before spawning, so an exception in the spawn cannot make it
                    // fire again.
                    t.RetaliationFired = true;
                    SpawnRetaliation(t);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Sextape.tick.ex", ex.Message); } catch { } }

            int tickMs = Environment.TickCount;
            // This throttle uses real tick time, not game time. The first tick persists
            // immediately because the timestamp starts at 0.
            if (_lastPersistAtMs == 0 || tickMs - _lastPersistAtMs > PERSIST_GAP_MS) { _lastPersistAtMs = tickMs; try { Persist(); } catch { } }
        }

        /// <summary>
        /// Does nothing without an existing player ped. The tape is used only for the log line, and
        /// the spawn itself is delegated with a fixed type and reason.
        /// </summary>
        private static void SpawnRetaliation(TapeRecord tape)
        {
            try
            {
                Ped ply = LSL.player?.Character;
                if (ply == null || !ply.Exists()) return;
                try { UI.Notify("~r~Someone's coming for you.~s~ Tape leak — she found out."); } catch { }
                // Force a revenge spawn near the player
                try
                {
                    OtbStreetJustice.ForceSpawnNow("CivilianRevenge", "sextape leak");
                }
                catch { }
                try { OtbCrashTrail.Log("Sextape.retaliation", tape.PartnerFingerprint); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Stored beside the resolved ini file. If that fails, it falls back to a "scripts" folder,
        /// or a bare file name.
        /// </summary>
        private static string FilePath
        {
            get
            {
                try
                {
                    string scripts = "scripts";
                    try { scripts = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? scripts; } catch { }
                    return Path.Combine(scripts, "OtbSextape.txt");
                }
                catch { return "OtbSextape.txt"; }
            }
        }

        /// <summary>
        /// Lines starting with '#' and lines with fewer than eight tab fields are skipped. Numeric
        /// and bool fields use TryParse, so bad values load as 0 or false. A later line with the
        /// same fingerprint overwrites an earlier one, and file records overwrite same-key records
        /// captured before the load.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                    string[] p = line.Split('\t');
                    if (p.Length < 8) continue;
                    TapeRecord t = new TapeRecord { PartnerFingerprint = p[0] };
                    int.TryParse(p[1], out t.CapturedAtGameTime);
                    t.PartnerArchetype = p[2];
                    t.Location = p[3];
                    bool.TryParse(p[4], out t.Leaked);
                    int.TryParse(p[5], out t.LeakedAtGameTime);
                    bool.TryParse(p[6], out t.RetaliationFired);
                    int.TryParse(p[7], out t.PayoutDollars);
                    _tapes[t.PartnerFingerprint] = t;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file each time. The two header lines start with '#', so EnsureLoaded
        /// skips them. Bools are written as "True" or "False", which bool.TryParse reads back.
        /// </summary>
        public static void Persist()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# OtbSextape snapshot " + DateTime.Now.ToString());
                sb.AppendLine("# fp\tcapturedGT\tarch\tloc\tleaked\tleakedGT\tretaliated\tpayout");
                foreach (TapeRecord t in _tapes.Values)
                {
                    sb.Append(t.PartnerFingerprint).Append('\t')
                      .Append(t.CapturedAtGameTime).Append('\t')
                      .Append(t.PartnerArchetype ?? "").Append('\t')
                      .Append(t.Location ?? "").Append('\t')
                      .Append(t.Leaked).Append('\t')
                      .Append(t.LeakedAtGameTime).Append('\t')
                      .Append(t.RetaliationFired).Append('\t')
                      .AppendLine(t.PayoutDollars.ToString());
                }
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 if the game timer cannot be read.
        /// </summary>
        private static int SafeGameTime()
        {
            try { return Game.GameTime; } catch { return 0; }
        }

        /// <summary>
        /// Reports the total tape count and how many are leaked. Returns "?" on failure.
        /// </summary>
        public static string DiagSummary()
        {
            try
            {
                int leaked = 0;
                foreach (TapeRecord t in _tapes.Values) if (t.Leaked) leaked++;
                return "tapes=" + _tapes.Count + " leaked=" + leaked;
            }
            catch { return "?"; }
        }
    }
}
