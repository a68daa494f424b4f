using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RaldaLia
{
    /// <summary>
    /// What the streets know about how the player moves: counts of kills, robberies, drug sales,
    /// legit deals, arrests, tweets and spend on women, plus the slang the player uses in live
    /// dialog. From these come the notoriety score, the dominant archetype
    /// (killer / robber / money_maker / balanced), the spend tier and the LLM prompt block.
    /// Saved as its own &lt;OtbPlayerProfile&gt; section of the main save (Save / Load).
    /// </summary>
    internal static class OtbPlayerProfile
    {
        public static bool Enabled = true;

        private static readonly object _lock = new object();

        public static int RobberiesCommitted { get; private set; }
        public static int DrugSalesCompleted { get; private set; }
        public static int LegitDealsCompleted { get; private set; }

        private static long _drugEarnings;
        private static int _kills, _copKills, _civKills, _gangKills, _headshots;
        private static int _arrests;
        private static int _tweets, _hotTweets;
        private static long _spentOnWomen;
        private static readonly Dictionary<string, int> _slang = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Street slang counted in the player's lines (the register the NPC prompts use).</summary>
        private static readonly string[] SlangTerms =
        {
            "on god", "no cap", "fasho", "finna", "deadass", "lowkey", "highkey", "twin", "cuh", "bruh",
            "fam", "homie", "dawg", "bro", "yo", "aight", "bet", "ima", "lemme", "opp", "opps", "slide",
            "ong", "fr", "bussin", "drip", "plug", "gang", "cuz", "nah", "ayo", "wassup",
        };

        private static readonly Regex[] SlangPatterns = SlangTerms
            .Select(t => new Regex(@"\b" + Regex.Escape(t) + @"\b", RegexOptions.IgnoreCase | RegexOptions.Compiled))
            .ToArray();

        // ---------------------------------------------------------------
        // Counters

        public static void NoteRobbery()
        {
            if (!Enabled) return;
            lock (_lock) RobberiesCommitted++;
        }

        public static void NoteDrugSale(long earned)
        {
            if (!Enabled) return;
            lock (_lock)
            {
                DrugSalesCompleted++;
                if (earned > 0) _drugEarnings += earned;
            }
        }

        /// <summary>kind is "civ", "cop" or "gang" (OtbEventBus PlayerKill).</summary>
        public static void NoteKill(bool headshot, string kind)
        {
            if (!Enabled) return;
            lock (_lock)
            {
                _kills++;
                if (headshot) _headshots++;
                switch ((kind ?? "").ToLowerInvariant())
                {
                    case "cop": _copKills++; break;
                    case "civ": _civKills++; break;
                    default: _gangKills++; break;
                }
            }
        }

        public static void NoteArrest()
        {
            if (!Enabled) return;
            lock (_lock) _arrests++;
        }

        /// <summary>hot = the tweet talks violence or disrespect (OtbEventBus word check).</summary>
        public static void NoteTweet(bool hot)
        {
            if (!Enabled) return;
            lock (_lock)
            {
                _tweets++;
                if (hot) _hotTweets++;
            }
        }

        public static void NoteSpendOnWoman(int cost)
        {
            if (!Enabled) return;
            if (cost <= 0) return;
            lock (_lock) _spentOnWomen += cost;
        }

        /// <summary>Counts the slang terms in one line the player said in live dialog.</summary>
        public static void NoteUtterance(string text)
        {
            if (!Enabled) return;
            if (string.IsNullOrWhiteSpace(text)) return;
            lock (_lock)
            {
                for (int i = 0; i < SlangTerms.Length; i++)
                {
                    int n = SlangPatterns[i].Matches(text).Count;
                    if (n <= 0) continue;
                    int cur;
                    _slang.TryGetValue(SlangTerms[i], out cur);
                    _slang[SlangTerms[i]] = cur + n;
                }
            }
        }

        // ---------------------------------------------------------------
        // Derived values

        /// <summary>
        /// How loud the player's name is. Cop kills weigh 6, civilian kills 3, other kills 2,
        /// headshots 1 more, robberies 2, arrests 3, hot tweets 1 and every 4 drug sales 1. Callers
        /// read it against 25 / 30 / 40 / 50 / 60 / 70 / 80 / 100 steps.
        /// </summary>
        public static int NotorietyScore()
        {
            lock (_lock)
            {
                long score = _copKills * 6L + _civKills * 3L + _gangKills * 2L + _headshots
                    + RobberiesCommitted * 2L + _arrests * 3L + _hotTweets + DrugSalesCompleted / 4;
                return (int)Math.Min(int.MaxValue, score);
            }
        }

        /// <summary>
        /// "killer", "robber" or "money_maker" when one style makes up at least half of what the
        /// player has done (kills x2, robberies x3, sales and deals x1) and there is enough of it
        /// (a weighted total of 6); otherwise "balanced".
        /// </summary>
        public static string GetDominantArchetype()
        {
            lock (_lock)
            {
                int killer = _kills * 2;
                int robber = RobberiesCommitted * 3;
                int money = DrugSalesCompleted + LegitDealsCompleted;
                int total = killer + robber + money;
                if (total < 6) return "balanced";
                if (killer * 2 >= total && killer >= robber && killer >= money) return "killer";
                if (robber * 2 >= total && robber >= money) return "robber";
                if (money * 2 >= total) return "money_maker";
                return "balanced";
            }
        }

        /// <summary>0 below $5,000 spent on women, 1 from $5,000, 2 from $25,000, 3 from $100,000.</summary>
        public static int SpendTier()
        {
            lock (_lock)
            {
                if (_spentOnWomen >= 100000) return 3;
                if (_spentOnWomen >= 25000) return 2;
                if (_spentOnWomen >= 5000) return 1;
                return 0;
            }
        }

        /// <summary>The player's most used slang, e.g. "twin x4, on god x2"; "" before any.</summary>
        public static string ComputeSlangFingerprint()
        {
            lock (_lock)
            {
                if (_slang.Count == 0) return "";
                return string.Join(", ", _slang
                    .Where(kv => kv.Value > 0)
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .Take(6)
                    .Select(kv => kv.Key + " x" + kv.Value));
            }
        }

        /// <summary>LLM context block; "" while nothing has been recorded.</summary>
        public static string BuildPromptBlock()
        {
            int notoriety = NotorietyScore();
            string arch = GetDominantArchetype();
            int tier = SpendTier();
            string slang = ComputeSlangFingerprint();
            lock (_lock)
            {
                if (_kills == 0 && RobberiesCommitted == 0 && DrugSalesCompleted == 0 && LegitDealsCompleted == 0
                    && _arrests == 0 && _tweets == 0 && _spentOnWomen == 0 && slang.Length == 0)
                    return "";
                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== PLAYER PROFILE (what the streets know about how the player moves) ===");
                string label = notoriety >= 80 ? "infamous" : notoriety >= 50 ? "known everywhere"
                    : notoriety >= 25 ? "known around" : notoriety > 0 ? "small name" : "unknown";
                sb.AppendLine("Style: " + arch + " | notoriety " + notoriety + " (" + label + ")");
                sb.AppendLine("Record: " + _kills + " kills (" + _copKills + " cops, " + _civKills + " civilians, " + _gangKills + " gang), "
                    + RobberiesCommitted + " robberies, " + DrugSalesCompleted + " drug sales ($" + _drugEarnings.ToString("N0") + "), "
                    + LegitDealsCompleted + " legit deals, " + _arrests + " arrests.");
                if (_tweets > 0)
                    sb.AppendLine("Online: " + _tweets + " tweets, " + _hotTweets + " of them talking heat.");
                if (tier > 0)
                    sb.AppendLine("Spends on women: tier " + tier + " of 3 (" + (tier == 3 ? "big spender" : tier == 2 ? "generous" : "pays") + ").");
                if (slang.Length > 0)
                    sb.AppendLine("Player's own slang: " + slang + ". Hood NPCs can mirror a little of it; others notice it.");
                return sb.ToString();
            }
        }

        // ---------------------------------------------------------------
        // Reset and persistence

        public static void Wipe()
        {
            lock (_lock)
            {
                RobberiesCommitted = 0;
                DrugSalesCompleted = 0;
                LegitDealsCompleted = 0;
                _drugEarnings = 0;
                _kills = _copKills = _civKills = _gangKills = _headshots = 0;
                _arrests = 0;
                _tweets = _hotTweets = 0;
                _spentOnWomen = 0;
                _slang.Clear();
            }
        }

        public static XElement Save()
        {
            lock (_lock)
            {
                var el = new XElement("OtbPlayerProfile",
                    new XAttribute("robs", RobberiesCommitted),
                    new XAttribute("sales", DrugSalesCompleted),
                    new XAttribute("earned", _drugEarnings),
                    new XAttribute("deals", LegitDealsCompleted),
                    new XAttribute("kills", _kills),
                    new XAttribute("cops", _copKills),
                    new XAttribute("civs", _civKills),
                    new XAttribute("gang", _gangKills),
                    new XAttribute("hs", _headshots),
                    new XAttribute("arrests", _arrests),
                    new XAttribute("tweets", _tweets),
                    new XAttribute("hot", _hotTweets),
                    new XAttribute("women", _spentOnWomen));
                foreach (var kv in _slang)
                    el.Add(new XElement("Slang", new XAttribute("w", kv.Key), new XAttribute("n", kv.Value)));
                return el;
            }
        }

        /// <summary>Clears the profile, then reads the element; a null element leaves it empty.</summary>
        public static void Load(XElement el)
        {
            Wipe();
            if (el == null) return;
            lock (_lock)
            {
                try
                {
                    RobberiesCommitted = (int?)el.Attribute("robs") ?? 0;
                    DrugSalesCompleted = (int?)el.Attribute("sales") ?? 0;
                    _drugEarnings = (long?)el.Attribute("earned") ?? 0;
                    LegitDealsCompleted = (int?)el.Attribute("deals") ?? 0;
                    _kills = (int?)el.Attribute("kills") ?? 0;
                    _copKills = (int?)el.Attribute("cops") ?? 0;
                    _civKills = (int?)el.Attribute("civs") ?? 0;
                    _gangKills = (int?)el.Attribute("gang") ?? 0;
                    _headshots = (int?)el.Attribute("hs") ?? 0;
                    _arrests = (int?)el.Attribute("arrests") ?? 0;
                    _tweets = (int?)el.Attribute("tweets") ?? 0;
                    _hotTweets = (int?)el.Attribute("hot") ?? 0;
                    _spentOnWomen = (long?)el.Attribute("women") ?? 0;
                    foreach (var s in el.Elements("Slang"))
                    {
                        string w = (string)s.Attribute("w");
                        int n = (int?)s.Attribute("n") ?? 0;
                        if (!string.IsNullOrEmpty(w) && n > 0) _slang[w] = n;
                    }
                }
                catch (Exception ex) { try { OtbCrashTrail.Log("PlayerProfile.load.ex", ex.Message); } catch { } }
            }
        }
    }
}
