/*
 * Gives each victim fingerprint a stored full name and nickname, and returns the stored pair on
 * later calls. GetOrAssign looks in the assigned map first. On a miss it calls PickUniqueFull,
 * which chooses a name pool by gang name, then PickUniqueNick, and records the results in two
 * case-insensitive sets of names already handed out. ToXml and FromXml write and rebuild that
 * shared state, including both sets, and Reset empties it.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Unique victim names.
    ///
    /// Each victim fingerprint gets a first + last name and a nickname. The
    /// victim's gang picks the name pool: Vagos/Aztecas/Marabunta → Latino,
    /// Triads → Asian, The Lost MC → biker, anything else → the default pool.
    /// Nicknames come from one shared pool. Used names are tracked so no two
    /// victims share a full name or a nickname; once a pool is used up, a
    /// numeric suffix keeps them unique. Assignments save and load as XML.
    /// </summary>
    internal static class OtbVictimNames
    {
        /// <summary>
        /// Shared by both pickers; the +137 offset only shifts the seed away from the raw tick
        /// count.
        /// </summary>
        private static readonly Random rng = new Random(Environment.TickCount + 137);
        /// <summary>
        /// Keyed case-insensitively, so "ABC" and "abc" resolve to one victim; the First slot
        /// actually holds the whole full name built by PickUniqueFull.
        /// </summary>
        private static readonly Dictionary<string, (string First, string Nick)> assigned
            = new Dictionary<string, (string First, string Nick)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds every full name handed out or loaded, compared ignoring case, and is what
        /// PickUniqueFull tests candidates against.
        /// </summary>
        private static readonly HashSet<string> usedFulls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same role as usedFulls, but for nicknames; repeated entries in the nickname pool still
        /// end up assigned at most once because of this set.
        /// </summary>
        private static readonly HashSet<string> usedNicks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ---- Name pools -------------------------------------------------
        private static readonly string[] BlackFirsts = new[]
        {
            "Trayvon","Marquis","Demetrius","Tyrell","Jermaine","Darnell","Antoine","Davonte","Jamarion","Tariq",
            "Malik","Devonte","Rashawn","Latrell","Jaquan","Keshawn","Terrell","Andre","Dontay","Lavon",
            "Cordell","Tevin","Marquise","Quintrell","Deonte","Jaylen","Tyree","Demarcus","Darius","Trayshawn",
            "Marquan","Treyvon","Jamarcus","Reginald","Tyshawn","Davion","Cedrick","Kentrell","Quinton","Donyell",
            "Markell","Jadon","Daquan","Khalil","Jamir","Rashad","Tayshaun","Devontae","Marvin","Kareem",
            "Jaylin","Tremaine","Donovan","Jalen","Cortez","Damien","Eric","Lamar","Roosevelt","Mookie",
            "Vernon","Stanley","Aubrey","Maurice","Greg","Roderick","Anthony","Curtis","Reggie","Calvin",
            "Bernard","Lawrence"
        };

        private static readonly string[] BlackLasts = new[]
        {
            "Carter","Ellis","Hayes","Mitchell","Robinson","Brooks","Bell","Banks","Jackson","Hall",
            "Sanders","Davis","Thomas","Foster","Wallace","Bryant","Coleman","Tucker","Murray","Crawford",
            "Daniels","Watkins","Owens","Holmes","Lee","Roberts","Stewart","Walker","Cooper","Reed",
            "Powell","Greene","Henderson","Patterson","Gordon","Perry","Long","Spencer","Burns","Holloway",
            "Carr","Rivers","Adams","Mason","Wright"
        };

        private static readonly string[] LatinoFirsts = new[]
        {
            "Carlos","Jorge","Miguel","Diego","Hector","Ramon","Jose","Javier","Eduardo","Roberto",
            "Luis","Manuel","Pedro","Andres","Cesar","Marco","Antonio","Raul","Salvador","Ricardo",
            "Alejandro","Fernando","Sergio","Esteban","Daniel","Mario","Jesus","Octavio","Rodrigo","Armando",
            "Ernesto","Refugio","Jaime","Reyes","Adan","Cuauhtemoc","Joaquin","Felipe","Cipriano","Tomas",
            "Beto","Chuy","Lalo","Memo"
        };

        private static readonly string[] LatinoLasts = new[]
        {
            "Hernandez","Rodriguez","Lopez","Martinez","Garcia","Sanchez","Ramirez","Cruz","Flores","Gomez",
            "Diaz","Reyes","Morales","Ortiz","Gutierrez","Chavez","Ruiz","Alvarez","Mendoza","Rivera",
            "Vasquez","Castillo","Jimenez","Moreno","Romero","Herrera","Aguilar","Vargas","Salazar","Soto",
            "Contreras","Pena","Maldonado"
        };

        private static readonly string[] AsianFirsts = new[]
        {
            "Wei","Ming","Hieu","Jin","Chen","Bo","Hao","Liang","Feng","Tao",
            "Jian","Tien","Quoc","Trang","Linh","Anh","Khoa","Lam","Tuan","Phuoc"
        };

        private static readonly string[] AsianLasts = new[]
        {
            "Cheng","Wong","Chen","Liu","Wang","Zhang","Tran","Nguyen","Lee","Park",
            "Vu","Pham","Le","Huang","Lin","Sun","Wu","Zhou","Hsu","Tsai"
        };

        private static readonly string[] BikerFirsts = new[]
        {
            "Bobby","Dale","Hank","Earl","Cole","Buck","Gus","Hoss","Cooter","Trip",
            "Wade","Ray","Tex","Otis","Cleetus","Roy","Wesley","Beau","Dane","Dutch"
        };

        private static readonly string[] BikerLasts = new[]
        {
            "Johnston","McAllister","Cooper","Hayes","Brennan","Walker","Hunt","Carr","Burnett","Glass",
            "Crowe","Frost","Whitlock","Pierce","Yates","Doyle","Brock"
        };

        // Nicknames — shared by every gang.
        private static readonly string[] CaliNicks = new[]
        {
            "Lil Cuz","Lil Tre","Lil Smoke","Lil Drac","Lil Loon","Lil Buck","Lil Mac","Lil Rondo","Lil Spazz","Lil Jugg",
            "Lil Stack","Lil Glizzy","Lil Hav","Lil Doe","Lil Boogie","Lil Skoob","Lil Snoop","Lil Yella","Lil Reek","Lil Murk",
            "Lil Quan","Lil Twin","Big Cuz","Big Drac","Big Loon","Big Snoop","Big Sleep","Big Smacks","Big Reek","Big Tre",
            "Big Stretch","Big Pop","Big Bump","Big Murder","Big Cuzzo","Lil Damu","Lil B-Doe","Lil Saint","Lil Plug","Lil Pirex",
            "Lil Rocco","Lil Banks","Lil Bompton","Lil Hitta","Lil Stack","Lil Money","Lil Smoke","Lil Dap","Lil Twin","Big Damu",
            "Big Bompton","Big Pirex","Big Banks","Big Hitta","Tray","Mookie","Pook","Pup","Tank","Dub",
            "Smurf","Vamp","Snoop","Loon","Boogie","Yella","Hitta","Wop","Reek","Cuzzo",
            "Pug","Slime","Demon","Glizzy","Murda","Twin","Sleepy","Killa","Ace","Banks",
            "Goon","Rondo","Spazz","Jugg","Roach","Ace","Marvo","K-Dot","BG","Lonzo",
            "Tweezy","JuJu","Choppa","Bando","Bash","Pop","Dap","Trip","Skoob","Yung",
            "Bowwow","Rondo","Hot","Lil Hot","Tray-8","Tray-Six","Pop Out","Set Up","Run It","Get Bag",
            "Stick","Drac","Two-Two","OG Slim","OG Tre","OG Cuz","OG Mookie","OG Twin","Lil Cyco","Lil Sleepy",
            "Lil Pelon","Lil Smiley","Lil Looney","Lil Bandido","Lil Trav","Lil Joker","Lil Loco","Lil Memo","Lil Beto","Lil Chuy",
            "Lil Lalo","Pelon","Sleepy","Smiley","Looney","Bandido","Joker","Loco","Cyco","Trav",
            "Bouncer","Solo","Sniper","Smoker","Solo","Casper","Pulga","Boxer","Risky","Tex",
            "Hoss","Diesel","Wrench","Hammer","Cobra","Rebel","Snake","Stomper","Rust","Twelve",
            "Dragon","Si-Fu","Tiger","Boss","Iron","Jet","Knife"
        };

        // ---- Public API --------------------------------------------------
        public static (string FullName, string Nick) GetOrAssign(string fingerprint, string gangName)
        {
            // An empty fingerprint gets a tick-based key, so each such call usually creates a new
            // victim rather than reusing one.
            if (string.IsNullOrEmpty(fingerprint))
                fingerprint = "anon-" + Math.Abs(Environment.TickCount).ToString();
            try
            {
                // Returning early keeps an existing victim's name stable and leaves the used sets
                // untouched.
                if (assigned.TryGetValue(fingerprint, out var pair)) return pair;
                string fullName = PickUniqueFull(gangName);
                string nick = PickUniqueNick();
                // The pair is stored before the used sets are filled; both must be updated
                // together so later picks avoid these names.
                assigned[fingerprint] = (fullName, nick);
                usedFulls.Add(fullName);
                usedNicks.Add(nick);
                return (fullName, nick);
            }
            catch { return ("Unknown", "OG"); }
        }

        /// <summary>
        /// Returns a first and last name not yet in usedFulls, drawing from the pool pair chosen by
        /// gang name.
        /// </summary>
        private static string PickUniqueFull(string gangName)
        {
            string[] firsts, lasts;
            // Matching is on the lowercased gang name, so "Vagos" and "VAGOS" both select the
            // Latino pools; null, empty or unknown names fall to the default pools.
            switch ((gangName ?? "").ToLowerInvariant())
            {
                case "vagos":
                case "aztecas":
                case "marabunta":
                case "marabunta grande":
                    firsts = LatinoFirsts;
                    lasts = LatinoLasts;
                    break;
                case "triads":
                    firsts = AsianFirsts;
                    lasts = AsianLasts;
                    break;
                case "the lost mc":
                    firsts = BikerFirsts;
                    lasts = BikerLasts;
                    break;
                default:
                    firsts = BlackFirsts;
                    lasts = BlackLasts;
                    break;
            }

            // Random draws can repeat, so this may give up before every combination is used. The
            // Triad pools give 20 × 20 = 400 pairs and the biker pools 20 × 17 = 340.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                string f = firsts[rng.Next(firsts.Length)];
                string l = lasts[rng.Next(lasts.Length)];
                string candidate = f + " " + l;
                if (!usedFulls.Contains(candidate)) return candidate;
            }
            // Pool exhausted — add a numeric suffix to stay unique.
            for (int i = 2; i < 9999; i++)
            {
                string f = firsts[rng.Next(firsts.Length)];
                string l = lasts[rng.Next(lasts.Length)];
                // Each i from 2 upward is tried once with a fresh random pair, e.g. "Wade Hunt 2",
                // then "Ray Glass 3"; the first candidate not yet used is returned.
                string candidate = f + " " + l + " " + i.ToString();
                if (!usedFulls.Contains(candidate)) return candidate;
            }
            // Reached only if all those suffixed draws were already taken.
            return "Anon Smith " + Environment.TickCount.ToString();
        }

        /// <summary>
        /// Same two-stage scheme as PickUniqueFull, but over the single shared nickname pool, with
        /// no gang input.
        /// </summary>
        private static string PickUniqueNick()
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                string candidate = CaliNicks[rng.Next(CaliNicks.Length)];
                if (!usedNicks.Contains(candidate)) return candidate;
            }
            // Once the pool runs dry, suffix-stack.
            for (int i = 2; i < 9999; i++)
            {
                // Suffixes look like "Tank 2"; as with full names, i increases each try rather
                // than per base nickname.
                string candidate = CaliNicks[rng.Next(CaliNicks.Length)] + " " + i.ToString();
                if (!usedNicks.Contains(candidate)) return candidate;
            }
            // Last resort once every suffixed nickname draw collided.
            return "OG " + Environment.TickCount.ToString();
        }

        /// <summary>
        /// Clears the map and both sets together so no stale names keep blocking new picks.
        /// </summary>
        public static void Reset()
        {
            try { assigned.Clear(); usedFulls.Clear(); usedNicks.Clear(); }
            catch { }
        }

        /// <summary>
        /// Always returns a VictimNames element; if enumeration throws, it holds whatever V
        /// children were added before the failure.
        /// </summary>
        public static System.Xml.Linq.XElement ToXml()
        {
            var x = new System.Xml.Linq.XElement("VictimNames");
            try
            {
                // Each V element stores fp (fingerprint), f (full name) and n (nickname), with
                // null written as an empty attribute.
                foreach (var kv in assigned)
                    x.Add(new System.Xml.Linq.XElement("V",
                        new System.Xml.Linq.XAttribute("fp", kv.Key ?? ""),
                        new System.Xml.Linq.XAttribute("f", kv.Value.First ?? ""),
                        new System.Xml.Linq.XAttribute("n", kv.Value.Nick ?? "")));
            }
            catch { }
            return x;
        }

        /// <summary>
        /// Replaces all current state with the saved entries; the used sets are rebuilt only from
        /// what the XML contains.
        /// </summary>
        public static void FromXml(System.Xml.Linq.XElement x)
        {
            // Clearing comes before the null check, so passing null leaves an empty state rather
            // than the previous one.
            assigned.Clear(); usedFulls.Clear(); usedNicks.Clear();
            if (x == null) return;
            try
            {
                foreach (var el in x.Elements("V"))
                {
                    string fp = (string)el.Attribute("fp") ?? "";
                    string f = (string)el.Attribute("f") ?? "";
                    string n = (string)el.Attribute("n") ?? "";
                    // Entries without a fingerprint are dropped, since they could never be looked
                    // up.
                    if (string.IsNullOrEmpty(fp)) continue;
                    // A later V with the same fingerprint, ignoring case, overwrites the earlier
                    // one, but both names stay in the used sets.
                    assigned[fp] = (f, n);
                    if (!string.IsNullOrEmpty(f)) usedFulls.Add(f);
                    if (!string.IsNullOrEmpty(n)) usedNicks.Add(n);
                }
            }
            catch { }
        }
    }
}
