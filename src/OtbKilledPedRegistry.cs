/*
 * Keeps a shared, session-wide tally of killed peds keyed by integer model hash, all held in one
 * static dictionary. NoteKill turns the victim's hash into a snake-case name via the PedHash enum,
 * derives a display variant and a faction from substring tables run on a reordered match key, then
 * bumps that model's count, shows a notification and writes a trail log line. All, TopN and the
 * totals read the same dictionary. Save and Load convert it to and from a KilledPedRegistry XML
 * element, and Load replaces rather than merges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Tracks every unique ped model the player has killed during this session,
    /// with a per-model kill count, a humanised variant name and an inferred
    /// faction. Save() / Load() serialise the registry to XML.
    /// </summary>
    internal static class OtbKilledPedRegistry
    {
        /// <summary>
        /// Only NoteKill checks this flag; reads, Wipe, Save and Load still work while it is false.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// One entry per distinct model hash. The three name fields are fixed when the model is
        /// first killed; later kills only update Count and LastKillGameTime.
        /// </summary>
        public sealed class KillEntry
        {
            public int     ModelHash;
            public string  ModelName   = "";
            public string  VariantName = "";
            public string  Faction     = "";
            public int     Count       = 0;
            public int     LastKillGameTime = 0;
        }

        private static readonly Dictionary<int, KillEntry> _byHash
            = new Dictionary<int, KillEntry>();

        /// <summary>
        /// Called from the kill handler. Resolves model hash to a name and
        /// logs the kill. The optional factionHint is the faction string
        /// supplied for the victim; when it is empty the faction is guessed
        /// from the model name.
        /// </summary>
        public static void NoteKill(Ped victim, string factionHint)
        {
            if (!Enabled) return;
            try
            {
                if (victim == null) return;
                int h = 0;
                // A failed hash read leaves h at 0, and 0 is treated as "no model", so the kill is
                // not recorded at all.
                try { h = victim.Model.Hash; } catch { }
                if (h == 0) return;

                string modelName = ResolveModelName(victim);
                string variant   = HumanReadableVariant(modelName, factionHint);
                // A non-empty hint always wins. A null or empty hint falls back to the model
                // guess, which may itself be "" for unmatched models.
                string fac       = string.IsNullOrEmpty(factionHint)
                    ? FactionFromModel(modelName) : factionHint;

                KillEntry entry;
                // The names are set only on the first kill of a model. A later kill of the same
                // model with a different factionHint still shows and keeps the first faction and
                // variant.
                if (!_byHash.TryGetValue(h, out entry))
                {
                    entry = new KillEntry {
                        ModelHash   = h,
                        ModelName   = modelName ?? "",
                        VariantName = variant   ?? modelName ?? "Unknown",
                        Faction     = fac       ?? ""
                    };
                    _byHash[h] = entry;
                }
                // This runs for new entries too, so a freshly created entry reaches Count 1 here.
                entry.Count++;
                entry.LastKillGameTime = Game.GameTime;

                // Toast every kill so the player sees a running tally per model.
                try
                {
                    // An empty faction drops the parenthesised tag entirely. The ~r~, ~y~, ~o~ and
                    // ~s~ tokens are the game's colour codes, with ~s~ resetting to the default
                    // colour.
                    string alsoTag = string.IsNullOrEmpty(entry.Faction)
                        ? "" : $" ({entry.Faction})";
                    var killsToast =
                        $"~r~Dropped:~s~ ~y~{entry.VariantName}~s~{alsoTag}   " +
                        $"~o~total: {entry.Count}~s~";
                    UI.Notify(killsToast);
                }
                catch { }

                // A logging failure is swallowed so it cannot undo the count already recorded.
                try { OtbCrashTrail.Log("KilledPedReg.note",
                                          $"mdl={modelName} variant={variant} " +
                                          $"faction={fac} count={entry.Count}"); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// ToList gives callers a new list each time, but the KillEntry objects inside it are the
        /// live ones, so their Count keeps changing as later kills arrive.
        /// </summary>
        public static IReadOnlyList<KillEntry> All
            => _byHash.Values.ToList();

        /// <summary>Clears the in-memory kill registry. The registry is
        /// rebuilt by future kills as usual.</summary>
        public static void Wipe()
        {
            try { _byHash.Clear(); }
            catch { }
        }

        /// <summary>Unique model count over the session.</summary>
        public static int TotalUniqueModelsKilled => _byHash.Count;

        /// <summary>Total kills tracked this session (sum of per-model counts).</summary>
        public static int TotalKillsTracked
        {
            get
            {
                int n = 0;
                foreach (var e in _byHash.Values) n += e.Count;
                return n;
            }
        }

        /// <summary>Top-N highest-count entries.</summary>
        public static List<KillEntry> TopN(int n)
        {
            try
            {
                // Ordering is highest count first, with ties broken by the most recent kill.
                // Example: C(5,t=50), B(3,t=200), A(3,t=100) gives C, B, A. Take returns
                // everything when n exceeds the entry count and nothing when n is zero or
                // negative.
                return _byHash.Values
                              .OrderByDescending(e => e.Count)
                              .ThenByDescending(e => e.LastKillGameTime)
                              .Take(n)
                              .ToList();
            }
            catch { return new List<KillEntry>(); }
        }

        /// <summary>Resolve PedHash for the model into its enum name. Falls
        /// back to a hex tag if it's a custom/streamed ped the enum doesn't
        /// know.</summary>
        public static string ResolveModelName(Ped p)
        {
            try
            {
                if (p == null) return "";
                // Every kill scans the whole PedHash enum linearly, and the first member with a
                // matching value supplies the name.
                int hi = p.Model.Hash;
                // Iterate every known PedHash to find a match.
                foreach (PedHash ph in Enum.GetValues(typeof(PedHash)))
                {
                    if ((int)ph == hi)
                    {
                        // Convert the enum name to a snake-case form
                        // (cosmetic; the registry key is the integer hash).
                        string camel = ph.ToString();
                        return DecamelToModelName(camel);
                    }
                }
                // An unmatched model gets an eight-digit hex tag from its two's-complement bits,
                // e.g. hash -1 becomes model_0xFFFFFFFF. ToMatchKey leaves such tags unchanged
                // because they do not end in three single-letter parts.
                return $"model_0x{hi:X8}";
            }
            catch { return ""; }
        }

        /// <summary>"BallaOrig01GMY" → "balla_orig_01_g_m_y". Cheap regex-free
        /// conversion for naming.</summary>
        private static string DecamelToModelName(string camel)
        {
            if (string.IsNullOrEmpty(camel)) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < camel.Length; i++)
            {
                char ch = camel[i];
                // A new word starts at every upper-case letter and at the first digit of a digit
                // run. Tracing "BallaOrig01GMY": O, 0, G, M and Y each get an underscore, but 1
                // follows a digit and does not. Consecutive capitals therefore become one-letter
                // words.
                bool startsNewWord =
                    i > 0 && (char.IsUpper(ch) ||
                              (char.IsDigit(ch) && !char.IsDigit(camel[i - 1])));
                if (startsNewWord) sb.Append('_');
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>"balla_orig_01_g_m_y" → "g_m_y_ballaorig_01", the game's own
        /// model-name layout, used only for matching.</summary>
        private static string ToMatchKey(string modelName)
        {
            string lc = modelName.ToLowerInvariant();
            string[] parts = lc.Split('_');
            int n = parts.Length;
            // The reorder applies only to names of at least four parts whose last three parts are
            // single characters. Anything else is matched in its lower-cased form.
            if (n < 4 || parts[n - 1].Length != 1 || parts[n - 2].Length != 1 || parts[n - 3].Length != 1)
                return lc;
            // The three single-letter tail parts move to the front. The remaining parts are joined
            // without separators, except that an underscore is kept before a part starting with a
            // digit. Example: balla_orig_01_g_m_y becomes g_m_y_ballaorig_01, which is why keys
            // like ballaorig and lost_01 can match.
            var sb = new System.Text.StringBuilder(parts[n - 3] + "_" + parts[n - 2] + "_" + parts[n - 1] + "_");
            for (int i = 0; i < n - 3; i++)
            {
                if (i > 0 && parts[i].Length > 0 && char.IsDigit(parts[i][0])) sb.Append('_');
                sb.Append(parts[i]);
            }
            return sb.ToString();
        }

        /// <summary>Best-effort humanised variant. Looks for well-known
        /// substrings in the model name to produce a flavour-rich string,
        /// falling back to the raw name. Used for the toast line.</summary>
        public static string HumanReadableVariant(string modelName, string factionHint)
        {
            // Matching is by substring on the game-style model name. Order matters: a specific key must
            // come before any broader key it contains.
            if (string.IsNullOrEmpty(modelName)) return "Unknown Ped";
            // Every check below runs against this key, not against modelName. Changing the key
            // layout changes what every substring test can hit.
            string lc = ToMatchKey(modelName);

            // Specific gang hints (highest specificity first).
            if (lc.Contains("ballasout"))     return "Ballas Outcast";
            if (lc.Contains("ballaorig"))     return "Ballas OG";
            if (lc.Contains("ballaeast"))     return "East Ballas";
            if (lc.Contains("balla"))         return "Ballas";
            if (lc.Contains("famca"))         return "Carson Avenue Family";
            if (lc.Contains("famdnf"))        return "Davis Neighborhood Family";
            if (lc.Contains("famfor"))        return "Forum Drive Family";
            if (lc.Contains("fam"))           return "Families";
            if (lc.Contains("mexgoon"))       return "Vagos Soldier";
            if (lc.Contains("vagos"))         return "Vagos";
            if (lc.Contains("pologoon"))      return "Madrazo Polo Boy";
            if (lc.Contains("salvagoon"))     return "Marabunta Grande";
            // These keys depend on the underscore that ToMatchKey keeps before digit groups, e.g.
            // g_m_y_lost_01.
            if (lc.Contains("lost_01"))       return "Lost MC Member";
            if (lc.Contains("lost_02"))       return "Lost MC Prospect";
            if (lc.Contains("lost_03"))       return "Lost MC Veteran";
            if (lc.Contains("strpunk"))       return "Street Punk";
            if (lc.Contains("armgoon"))       return "Armenian Goon";
            if (lc.Contains("korboss"))       return "Kkangpae Boss";
            if (lc.Contains("korlieut"))      return "Kkangpae Lieutenant";
            if (lc.Contains("chigoon"))       return "Triad Soldier";
            if (lc.Contains("aztecas"))       return "Aztecas Soldier";
            if (lc.Contains("calle18") || lc.Contains("eighteenth")) return "18th Street Gangster";
            if (lc.Contains("rurmeth"))       return "Rural Meth Head";
            if (lc.Contains("methhead"))      return "Methhead";
            if (lc.Contains("hillbilly"))     return "Hillbilly";
            if (lc.Contains("highsec"))       return "Suit Professional";
            if (lc.Contains("armoured"))      return "Armored Pro";
            // These four local-civilian labels append the hint when one is given, e.g. "South
            // Central Civilian (Ballas affiliate)".
            if (lc.Contains("soucent"))       return "South Central Civilian"
                                                    + (string.IsNullOrEmpty(factionHint) ? "" : $" ({factionHint} affiliate)");
            if (lc.Contains("stbla"))         return "South LS Local"
                                                    + (string.IsNullOrEmpty(factionHint) ? "" : $" ({factionHint} affiliate)");
            if (lc.Contains("dhill"))         return "Davis Hill Local"
                                                    + (string.IsNullOrEmpty(factionHint) ? "" : $" ({factionHint} affiliate)");
            if (lc.Contains("stlat"))         return "Latino Local"
                                                    + (string.IsNullOrEmpty(factionHint) ? "" : $" ({factionHint} affiliate)");
            if (lc.Contains("mexthug"))       return "Mexican Thug";
            if (lc.Contains("mexrural"))      return "Mexican Rural";
            if (lc.Contains("mexcntry"))      return "Mexican Country";
            if (lc.Contains("mexlabor"))      return "Mexican Laborer";

            // Cop / law model variants.
            if (lc.Contains("s_m_y_cop"))     return "LSPD Patrol";
            if (lc.Contains("s_m_y_sherif"))  return "Sheriff Deputy";
            if (lc.Contains("s_m_y_swat"))    return "SWAT";
            if (lc.Contains("s_m_m_fib"))     return "FIB Agent";
            if (lc.Contains("s_m_m_marine"))  return "Marine";
            if (lc.Contains("s_m_y_marine"))  return "Marine";
            if (lc.Contains("s_m_y_armymech"))return "Army Mechanic";
            if (lc.Contains("s_m_y_secur"))   return "Security Guard";
            if (lc.Contains("s_m_m_pilot"))   return "Pilot";

            // Generic civilian variants.
            if (lc.StartsWith("a_m_y_")) return "Young Male Civilian";
            if (lc.StartsWith("a_m_m_")) return "Mid-Aged Male Civilian";
            if (lc.StartsWith("a_m_o_")) return "Older Male Civilian";
            if (lc.StartsWith("a_f_y_")) return "Young Female Civilian";
            if (lc.StartsWith("a_f_m_")) return "Mid-Aged Female Civilian";
            if (lc.StartsWith("a_f_o_")) return "Older Female Civilian";
            if (lc.Contains("madrazo"))   return "Martin Madrazo";
            if (lc.Contains("strickler")) return "Juan Strickler";
            if (lc.Contains("baygor"))    return "Baygor";

            // The fallback is the caller's original snake-case name, not the reordered match key.
            return modelName;
        }

        /// <summary>Guess a faction string from a model name when no hint
        /// was provided.</summary>
        public static string FactionFromModel(string modelName)
        {
            if (string.IsNullOrEmpty(modelName)) return "";
            string lc = ToMatchKey(modelName);
            // The keys here are broader than in HumanReadableVariant: any key containing "fam" or
            // "lost" matches. pologoon is grouped under Vagos, and models such as marine, security
            // or pilot yield "".
            if (lc.Contains("balla"))                            return "Ballas";
            if (lc.Contains("fam"))                              return "Families";
            if (lc.Contains("mexgoon") || lc.Contains("vagos") ||
                lc.Contains("pologoon"))                         return "Vagos";
            if (lc.Contains("salvagoon"))                        return "Marabunta Grande";
            if (lc.Contains("lost"))                             return "The Lost MC";
            if (lc.Contains("strpunk"))                          return "Street Punks";
            if (lc.Contains("armgoon"))                          return "Armenian Mob";
            if (lc.Contains("korboss"))                          return "Kkangpae";
            if (lc.Contains("korlieut"))                         return "Kkangpae";
            if (lc.Contains("chigoon"))                          return "Triads";
            if (lc.Contains("aztecas"))                          return "Aztecas";
            if (lc.Contains("calle18") || lc.Contains("eighteenth")) return "18th Street Gang";
            if (lc.Contains("hillbilly") || lc.Contains("rurmeth") ||
                lc.Contains("methhead"))                         return "Rednecks";
            if (lc.Contains("highsec") || lc.Contains("armoured")) return "Professionals";
            if (lc.Contains("s_m_y_cop") || lc.Contains("s_m_y_sherif") ||
                lc.Contains("s_m_y_swat") || lc.Contains("s_m_m_fib"))
                                                                 return "Law Enforcement";
            return "";
        }

        // ---- Persistence ----

        public static System.Xml.Linq.XElement Save()
        {
            try
            {
                // Writes one K element per entry with attributes hash, mdl, var, fac, cnt and
                // last, in dictionary enumeration order.
                var el = new System.Xml.Linq.XElement("KilledPedRegistry");
                foreach (var kv in _byHash)
                {
                    var e = kv.Value;
                    el.Add(new System.Xml.Linq.XElement("K",
                        new System.Xml.Linq.XAttribute("hash",   e.ModelHash),
                        new System.Xml.Linq.XAttribute("mdl",    e.ModelName ?? ""),
                        new System.Xml.Linq.XAttribute("var",    e.VariantName ?? ""),
                        new System.Xml.Linq.XAttribute("fac",    e.Faction ?? ""),
                        new System.Xml.Linq.XAttribute("cnt",    e.Count),
                        new System.Xml.Linq.XAttribute("last",   e.LastKillGameTime)));
                }
                return el;
            }
            catch
            {
                // Any exception discards the partially built element and returns an empty root, so
                // callers never receive a half-written registry.
                return new System.Xml.Linq.XElement("KilledPedRegistry");
            }
        }

        public static void Load(System.Xml.Linq.XElement el)
        {
            // The clear runs before the null check, so Load(null) leaves the registry empty rather
            // than untouched.
            _byHash.Clear();
            if (el == null) return;
            try
            {
                foreach (var k in el.Elements("K"))
                {
                    // Each K element is parsed on its own. An attribute that is not a valid
                    // integer makes the cast throw, and only that entry is skipped.
                    try
                    {
                        // A missing attribute becomes 0 or "" through the nullable casts and ??.
                        var entry = new KillEntry {
                            ModelHash        = (int?)k.Attribute("hash")   ?? 0,
                            ModelName        = (string)k.Attribute("mdl")  ?? "",
                            VariantName      = (string)k.Attribute("var")  ?? "",
                            Faction          = (string)k.Attribute("fac")  ?? "",
                            Count            = (int?)k.Attribute("cnt")    ?? 0,
                            LastKillGameTime = (int?)k.Attribute("last")   ?? 0
                        };
                        // Entries with hash 0 are dropped, matching NoteKill's rule. A duplicate
                        // hash keeps the last K element read.
                        if (entry.ModelHash != 0) _byHash[entry.ModelHash] = entry;
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
