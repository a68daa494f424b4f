/*
 * Keeps an in-memory, case-insensitive table of win/loss tallies per gang, updated by RecordWin
 * and RecordLoss and read back through GetRecord, OneLine or AllRecords. Each record call creates
 * the gang's entry on first use, bumps a counter, moves the signed streak, stamps the game time
 * and logs a summary line. ToXml and FromXml round-trip the whole table as G elements under a
 * BeefStats element. FromXml clears existing records first, so loading replaces rather than
 * merges. Most failures are swallowed by empty catch blocks, so callers see default values instead
 * of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using RaldaLia;

namespace RaldaLia
{
    /// <summary>
    /// Per-gang win-loss record with a streak counter.
    ///
    /// State:
    ///   - Per-gang W-L-streak dict, keyed by gang name (case-insensitive).
    ///   - Wins increment on RecordWin, losses increment on RecordLoss.
    ///   - CurrentStreak tracks consecutive outcomes: positive =
    ///     consecutive wins, negative = consecutive losses, 0 =
    ///     fresh start.
    ///
    /// Save/load: ToXml / FromXml write and read a BeefStats element.
    ///
    /// Reset clears every record.
    /// </summary>
    internal static class OtbBeefStats
    {
        public static bool Enabled = true;

        /// <summary>
        /// OrdinalIgnoreCase makes differently cased spellings of a gang share one record, keyed by
        /// the spelling that was first stored.
        /// </summary>
        private static readonly Dictionary<string, GangRecord> records =
            new Dictionary<string, GangRecord>(StringComparer.OrdinalIgnoreCase);

        internal sealed class GangRecord
        {
            public int Wins;
            public int Losses;
            public int CurrentStreak;       // +N wins, -N losses, 0 fresh
            public int BestWinStreak;       // lifetime best
            public int LastResultAtGameTime;
        }

        public static void RecordWin(string gang)
        {
            if (string.IsNullOrEmpty(gang)) return;
            try
            {
                GangRecord rec;
                if (!records.TryGetValue(gang, out rec))
                {
                    rec = new GangRecord();
                    records[gang] = rec;
                }
                rec.Wins++;
                // A win after any losses restarts the streak at 1 rather than adding to the
                // negative value: a streak of -3 becomes 1, and a streak of 2 becomes 3.
                rec.CurrentStreak = rec.CurrentStreak >= 0
                    ? rec.CurrentStreak + 1
                    : 1;
                // BestWinStreak only rises here, and RecordLoss never lowers it.
                if (rec.CurrentStreak > rec.BestWinStreak) rec.BestWinStreak = rec.CurrentStreak;
                // Reading the game time has its own try, so a failure there still keeps the
                // counted win and the log call.
                try { rec.LastResultAtGameTime = Game.GameTime; } catch { }
                try
                {
                    OtbCrashTrail.Log(
                        "BeefStats.win",
                        gang + " (" + rec.Wins + "W-" + rec.Losses + "L, streak "
                        + rec.CurrentStreak + ")");
                }
                catch { }
            }
            catch { }
        }

        public static void RecordLoss(string gang)
        {
            if (string.IsNullOrEmpty(gang)) return;
            try
            {
                GangRecord rec;
                if (!records.TryGetValue(gang, out rec))
                {
                    rec = new GangRecord();
                    records[gang] = rec;
                }
                rec.Losses++;
                // Mirror of the win rule: a streak of 2 becomes -1, and -2 becomes -3.
                // BestWinStreak is left alone.
                rec.CurrentStreak = rec.CurrentStreak <= 0
                    ? rec.CurrentStreak - 1
                    : -1;
                try { rec.LastResultAtGameTime = Game.GameTime; } catch { }
                try
                {
                    OtbCrashTrail.Log(
                        "BeefStats.loss",
                        gang + " (" + rec.Wins + "W-" + rec.Losses + "L, streak "
                        + rec.CurrentStreak + ")");
                }
                catch { }
            }
            catch { }
        }

        public static (int Wins, int Losses, int CurrentStreak, int BestWinStreak)
            GetRecord(string gang)
        {
            // An unknown gang returns all zeros. A null gang makes TryGetValue throw
            // ArgumentNullException, which is caught, so it also yields zeros.
            try
            {
                GangRecord rec;
                if (records.TryGetValue(gang, out rec) && rec != null)
                    return (rec.Wins, rec.Losses, rec.CurrentStreak, rec.BestWinStreak);
            }
            catch { }
            return (0, 0, 0, 0);
        }

        /// <summary>
        /// Exposes the live dictionary rather than a copy, and GangRecord fields are mutable, so
        /// callers can change stored values through it.
        /// </summary>
        public static IReadOnlyDictionary<string, GangRecord> AllRecords => records;

        public static string OneLine(string gang)
        {
            var (w, l, s, _) = GetRecord(gang);
            // A gang with no recorded results gives an empty string. With 5 wins, 2 losses and a
            // streak of -2, the result is the gang name followed by "5W-2L (L2)".
            if (w + l == 0) return "";
            string streakSuffix = s > 0
                ? " (W" + s + ")"
                : s < 0
                    ? " (L" + Math.Abs(s) + ")"
                    : "";
            return gang + " " + w + "W-" + l + "L" + streakSuffix;
        }

        public static XElement ToXml()
        {
            var el = new XElement("BeefStats");
            try
            {
                foreach (var kv in records)
                {
                    if (kv.Value == null) continue;
                    // Attribute names n, w, l, s, b and t must match the ones FromXml reads back.
                    el.Add(new XElement("G",
                        new XAttribute("n", kv.Key ?? ""),
                        new XAttribute("w", kv.Value.Wins),
                        new XAttribute("l", kv.Value.Losses),
                        new XAttribute("s", kv.Value.CurrentStreak),
                        new XAttribute("b", kv.Value.BestWinStreak),
                        new XAttribute("t", kv.Value.LastResultAtGameTime)
                    ));
                }
            }
            catch { }
            return el;
        }

        public static void FromXml(XElement x)
        {
            // The clear comes before the null check, so FromXml(null) wipes all records.
            records.Clear();
            if (x == null) return;
            try
            {
                foreach (var g in x.Elements("G"))
                {
                    // Entries without a name are skipped. A numeric attribute that can't be parsed
                    // throws inside the loop, which stops loading and keeps only the entries read
                    // before it.
                    string n = (string)g.Attribute("n") ?? "";
                    if (string.IsNullOrEmpty(n)) continue;
                    // A repeated name, compared case-insensitively, overwrites the earlier entry.
                    records[n] = new GangRecord
                    {
                        Wins = (int?)g.Attribute("w") ?? 0,
                        Losses = (int?)g.Attribute("l") ?? 0,
                        CurrentStreak = (int?)g.Attribute("s") ?? 0,
                        BestWinStreak = (int?)g.Attribute("b") ?? 0,
                        LastResultAtGameTime = (int?)g.Attribute("t") ?? 0
                    };
                }
            }
            catch { }
        }

        public static void Reset()
        {
            try { records.Clear(); } catch { }
        }

    }
}
