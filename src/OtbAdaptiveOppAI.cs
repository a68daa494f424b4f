/*
 * Keeps per-gang memory for opposing crews in two static ledgers: a table that learns which
 * approach tactic pays off, and a fight record of wins, losses and zones. A hunt starts with
 * ChooseHunterTactic, and then RegisterHunterVehicle opens a session keyed by vehicle handle.
 * Pressure and bailout notes raise that session's pending reward, and an engagement or expiry
 * closes it, nudging the tactic's score toward the reward. RecordFight feeds the fight ledger,
 * which together with faction heat sets the retaliation tier, weapon and labels. Save and Load
 * round-trip both ledgers through XML; open sessions are never written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using GTA;

namespace RaldaLia
{
    // Adaptive AI foundation.
    //
    // This deliberately rides on top of the hardened ambient/chase loops instead
    // of replacing their task logic. GTA scripted tasks are easy to wedge, so the
    // first adaptive layer is a bandit-style policy: choose a tactic, watch the
    // result, remember it, and gently bias future approach plans.
    internal static class OtbAdaptiveOppAI
    {
        /// <summary>
        /// The six approach styles the policy scores; AllTactics and Baseline enumerate them, and
        /// Describe turns each into a short phrase.
        /// </summary>
        public enum Tactic
        {
            Cruise,
            WideCircle,
            SlowRoll,
            Cutoff,
            DismountProbe,
            HardChase
        }

        /// <summary>
        /// Outcomes passed to RecordFight; Flee is the only winning outcome without its own counter
        /// in FightRecord.
        /// </summary>
        public enum FightOutcome
        {
            Beatdown,
            Kill,
            Flee,
            Loss
        }

        /// <summary>
        /// Score is a moving average of session rewards, starting from Baseline; Trials counts
        /// closed sessions and Wins those closed by an engagement. Only Score affects the choice of
        /// tactic.
        /// </summary>
        private sealed class TacticStat
        {
            public float Score;
            public int Trials;
            public int Wins;
        }

        // Per-gang fight ledger.
        private sealed class FightRecord
        {
            /// <summary>
            /// RecordFight keeps Fights equal to Wins plus Losses, since each outcome adds to
            /// exactly one of them; values from Load are taken as written.
            /// </summary>
            public int Fights;
            public int Wins;
            public int Losses;
            public int Beatdowns;
            public int Kills;
            /// <summary>
            /// Environment.TickCount at the last RecordFight; it is not saved, so it stays 0 after
            /// Load.
            /// </summary>
            public int LastFightAtMs;
            public string LastOutcome = "";
            public string LastZone = "";
            /// <summary>
            /// Fight count per trimmed zone code, compared case-insensitively; fights with a blank
            /// zone count in Fights but not here.
            /// </summary>
            public readonly Dictionary<string, int> ByZone = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One open hunt for one vehicle: Reward builds up from pressure and bailout notes and is
        /// folded into the final reward when the session closes.
        /// </summary>
        private sealed class HuntSession
        {
            public string Gang = "";
            public Tactic Tactic;
            public int StartedAtMs;
            public bool Engaged;
            public float Reward;
        }

        /// <summary>
        /// Learning rate for CloseSession: each closed session moves a tactic's score 22% of the
        /// way toward its reward.
        /// </summary>
        private const float Alpha = 0.22f;
        /// <summary>
        /// Chance per choice to pick a random tactic instead of the best score; ContextBias also
        /// reuses this value as a 0.18 bias.
        /// </summary>
        private const float ExploreChance = 0.18f;
        /// <summary>
        /// Both gang maps compare keys case-insensitively and receive trimmed names, so differences
        /// in case or surrounding spaces land on one entry.
        /// </summary>
        private static readonly Dictionary<string, FightRecord> _fights =
            new Dictionary<string, FightRecord>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Dictionary<Tactic, TacticStat>> _brains =
            new Dictionary<string, Dictionary<Tactic, TacticStat>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Open hunts keyed by vehicle handle; registering the same handle again replaces the old
        /// session without updating any score.
        /// </summary>
        private static readonly Dictionary<int, HuntSession> _sessions = new Dictionary<int, HuntSession>();
        /// <summary>
        /// Shared generator for exploration, score jitter and the default weapon pick.
        /// </summary>
        private static readonly Random _rng = new Random();

        /// <summary>
        /// Epsilon-greedy choice: 18% of the time it returns a random tactic suited to the player's
        /// mode. Otherwise it adds ContextBias and up to 0.08 of random jitter to each learned
        /// score and takes the highest. For a fresh gang, with the player driving in turf, Cutoff
        /// scores 0.04+0.18=0.22 and WideCircle 0.08+0.08=0.16, so jitter can still flip them. Any
        /// exception yields Cruise.
        /// </summary>
        public static Tactic ChooseHunterTactic(string gang, bool inTurf, bool playerInVehicle)
        {
            try
            {
                // Creates the gang's table at baseline scores on first sight, so every tactic has
                // an entry for the lookups below.
                Dictionary<Tactic, TacticStat> brain = BrainFor(gang);
                if (_rng.NextDouble() < ExploreChance)
                    return RandomTactic(playerInVehicle);

                Tactic best = Tactic.Cruise;
                float bestScore = float.MinValue;
                foreach (Tactic tactic in AllTactics())
                {
                    float score = brain[tactic].Score + ContextBias(tactic, inTurf, playerInVehicle);
                    // Jitter lies in [0, 0.08), so near-equal tactics can alternate, but a lead of
                    // 0.08 or more always wins.
                    score += (float)(_rng.NextDouble() * 0.08);
                    if (score > bestScore)
                    {
                        best = tactic;
                        bestScore = score;
                    }
                }
                return best;
            }
            catch { return Tactic.Cruise; }
        }

        /// <summary>
        /// Opens a session after ChooseHunterTactic. Handle 0 is ignored, and a blank gang is
        /// stored as Unknown, the same key BrainFor uses.
        /// </summary>
        public static void RegisterHunterVehicle(int vehicleHandle, string gang, Tactic tactic)
        {
            try
            {
                if (vehicleHandle == 0) return;
                _sessions[vehicleHandle] = new HuntSession
                {
                    Gang = string.IsNullOrWhiteSpace(gang) ? "Unknown" : gang,
                    Tactic = tactic,
                    StartedAtMs = Environment.TickCount,
                    Engaged = false,
                    Reward = 0f
                };
                // Ensures the table exists now, so Save includes this gang even if the session
                // never closes.
                BrainFor(gang);
            }
            catch { }
        }

        /// <summary>
        /// Each call adds at least 0.02, even for zero or negative amounts, and the running reward
        /// is capped at 0.65; unknown or already-closed handles are ignored.
        /// </summary>
        public static void NoteHunterPressure(int vehicleHandle, float amount, string reason = "")
        {
            try
            {
                HuntSession session;
                if (!_sessions.TryGetValue(vehicleHandle, out session)) return;
                session.Reward = Math.Min(0.65f, session.Reward + Math.Max(0.02f, amount));
            }
            catch { }
        }

        /// <summary>
        /// Only the first engagement counts. The session closes as a win with reward 1.05 plus
        /// pending pressure, so with 0.3 pending, a tactic at 0.04 moves to
        /// 0.04+0.22*(1.35-0.04)≈0.328.
        /// </summary>
        public static void NoteHunterEngaged(int vehicleHandle)
        {
            try
            {
                HuntSession session;
                if (!_sessions.TryGetValue(vehicleHandle, out session)) return;
                if (session.Engaged) return;
                session.Engaged = true;
                CloseSession(vehicleHandle, 1.05f + session.Reward, true);
            }
            catch { }
        }

        /// <summary>
        /// Adds 0.35, capped at 0.8, without closing; a later engagement or expiry settles the
        /// session. This cap lets the pending reward sit above the 0.65 pressure cap.
        /// </summary>
        public static void NoteHunterBailout(int vehicleHandle)
        {
            try
            {
                HuntSession session;
                if (!_sessions.TryGetValue(vehicleHandle, out session)) return;
                session.Reward = Math.Min(0.8f, session.Reward + 0.35f);
            }
            catch { }
        }

        /// <summary>
        /// Closes as a non-win with reward -0.25 plus 45% of the pending reward. With nothing
        /// pending that is -0.25, and even the 0.8 maximum gives only 0.11, so an expiry pulls a
        /// score down unless it is already below that value.
        /// </summary>
        public static void NoteHunterExpired(int vehicleHandle)
        {
            try
            {
                HuntSession session;
                if (!_sessions.TryGetValue(vehicleHandle, out session)) return;
                CloseSession(vehicleHandle, -0.25f + (session.Reward * 0.45f), false);
            }
            catch { }
        }

        /// <summary>
        /// Unlisted values, Cruise included, fall to the generic phrase.
        /// </summary>
        public static string Describe(Tactic tactic)
        {
            switch (tactic)
            {
                case Tactic.WideCircle: return "wide around the block";
                case Tactic.SlowRoll: return "slow enough to watch corners";
                case Tactic.Cutoff: return "toward your exits";
                case Tactic.DismountProbe: return "like they may step out";
                case Tactic.HardChase: return "fast and direct";
                default: return "through the area";
            }
        }

        // A fight just happened between the player and a gang.
        // Wins count beatdowns, kills, and flights; losses are the gang besting
        // the player.
        public static void RecordFight(string gang, string zoneCode, FightOutcome outcome)
        {
            try
            {
                // Blank gang names are dropped here rather than filed under Unknown as BrainFor
                // does.
                if (string.IsNullOrWhiteSpace(gang)) return;
                string key = gang.Trim();
                BrainFor(key); // keep the tactic ledger warm for this gang
                FightRecord rec;
                if (!_fights.TryGetValue(key, out rec))
                {
                    rec = new FightRecord();
                    _fights[key] = rec;
                }
                // Fights and the matching Wins or Losses counter always move together; Kill and
                // Beatdown also bump their own counters.
                rec.Fights++;
                switch (outcome)
                {
                    case FightOutcome.Beatdown: rec.Wins++; rec.Beatdowns++; break;
                    case FightOutcome.Kill: rec.Wins++; rec.Kills++; break;
                    case FightOutcome.Flee: rec.Wins++; break;
                    case FightOutcome.Loss: rec.Losses++; break;
                }
                rec.LastOutcome = outcome.ToString();
                // The zone is trimmed, and an empty zone still overwrites LastZone, which removes
                // the "last on" part from summaries.
                string z = string.IsNullOrWhiteSpace(zoneCode) ? "" : zoneCode.Trim();
                rec.LastZone = z;
                rec.LastFightAtMs = Environment.TickCount;
                if (z.Length > 0)
                {
                    // TryGetValue leaves zc at 0 for a new zone, so the first fight there stores
                    // 1.
                    int zc; rec.ByZone.TryGetValue(z, out zc);
                    rec.ByZone[z] = zc + 1;
                }
                // Logging failures are swallowed, so the ledger update above stands either way.
                try { OtbCrashTrail.Log("FightLedger.record", key + " " + outcome.ToString() + " @" + z + " (W" + rec.Wins + "/L" + rec.Losses + ")"); } catch { }
            }
            catch { }
        }

        // Short record line, e.g. "7-3 (10 fights, last on ZONE)".
        public static string FightSummary(string gang)
        {
            try
            {
                // Returns empty for blank names, unknown gangs or zero fights, so callers can test
                // for an empty string.
                if (string.IsNullOrWhiteSpace(gang)) return "";
                FightRecord rec;
                if (!_fights.TryGetValue(gang.Trim(), out rec) || rec.Fights == 0) return "";
                return rec.Wins + "-" + rec.Losses + " (" + rec.Fights + " fights" +
                       (string.IsNullOrEmpty(rec.LastZone) ? "" : ", last on " + rec.LastZone) + ")";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Uses the same lookup as FightSummary, trimmed and case-insensitive, and is true only
        /// when at least one fight is recorded.
        /// </summary>
        public static bool HasFightHistory(string gang)
        {
            try
            {
                FightRecord rec;
                return !string.IsNullOrWhiteSpace(gang) && _fights.TryGetValue(gang.Trim(), out rec) && rec.Fights > 0;
            }
            catch { return false; }
        }

        // A gang's fight record and heat mapped to a get-back grade.
        // Signals: wins and kills plus heat, minus losses.
        //   0 first round vs them on record: pistols
        //   1 smarter after wins or heat: automatic pistols
        //   2 escalated: SMGs
        //   3 heavy: rifles to the shotys
        public static int RetaliationTier(string gang)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gang)) return 0;
                int heat = 0;
                // If the heat lookup fails, heat stays 0 and the tier rests on the fight ledger
                // alone.
                try { heat = OtbFactionHeat.TierFor(gang); } catch { }
                int wins = 0, kills = 0, losses = 0;
                FightRecord rec;
                if (_fights.TryGetValue(gang.Trim(), out rec) && rec != null)
                {
                    wins = Math.Max(0, rec.Wins);
                    kills = Math.Max(0, rec.Kills);
                    losses = Math.Max(0, rec.Losses);
                }
                // A Kill counts twice here, once through Wins and once through Kills; heat adds
                // points only above 2.
                int score = wins + kills + Math.Max(0, heat - 2);
                // Example: 4 wins including 2 kills, heat 3 and 3 losses give 4+2+1=7, minus 3 =
                // 4, which is tier 1.
                if (losses > 0) score = Math.Max(0, score - losses);
                // Heat alone can force a tier: heat 3, 4, or 5 and up reaches tier 1, 2 or 3,
                // however many losses there are.
                if (score >= 9 || heat >= 5) return 3;
                if (score >= 5 || heat >= 4) return 2;
                if (score >= 2 || heat >= 3) return 1;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Picks uniformly from a three-weapon pool for the current tier. A seeded Random passed in
        /// makes the pick repeatable; otherwise the shared generator is used. Tier 0 and any
        /// exception give the plain pistol.
        /// </summary>
        public static WeaponHash RetaliationWeapon(string gang, Random picker = null)
        {
            try
            {
                picker = picker ?? _rng;
                int tier = RetaliationTier(gang);
                if (tier >= 3)
                {
                    WeaponHash[] heavy =
                    {
                        HashConstants.Weapon.AssaultRifle,
                        HashConstants.Weapon.CarbineRifle,
                        WeaponHash.PumpShotgun
                    };
                    return heavy[picker.Next(heavy.Length)];
                }
                if (tier == 2)
                {
                    WeaponHash[] smg =
                    {
                        WeaponHash.MicroSMG,
                        WeaponHash.CompactRifle,
                        HashConstants.Weapon.MiniSMG
                    };
                    return smg[picker.Next(smg.Length)];
                }
                if (tier == 1)
                {
                    WeaponHash[] autoPistol =
                    {
                        WeaponHash.APPistol,
                        HashConstants.Weapon.MachinePistol,
                        HashConstants.Weapon.HeavyPistol
                    };
                    return autoPistol[picker.Next(autoPistol.Length)];
                }
                return WeaponHash.Pistol;
            }
            catch { return WeaponHash.Pistol; }
        }

        /// <summary>
        /// Tiers 2 and 3 map to the seasoned threat tier, tiers 0 and 1 to green.
        /// </summary>
        public static OtbThreatTier.Tier RetaliationThreatTier(string gang)
        {
            try
            {
                int tier = RetaliationTier(gang);
                return tier >= 2 ? OtbThreatTier.Tier.GangSeasoned : OtbThreatTier.Tier.GangGreen;
            }
            catch { return OtbThreatTier.Tier.GangGreen; }
        }

        /// <summary>
        /// Labels follow the weapon pools of RetaliationWeapon tier by tier; the bare fallback
        /// appears only if an exception escapes.
        /// </summary>
        public static string RetaliationLabel(string gang)
        {
            try
            {
                switch (RetaliationTier(gang))
                {
                    case 3: return "heavy get-back: rifles and shotguns";
                    case 2: return "escalated get-back: SMGs";
                    case 1: return "smarter get-back: automatic pistols";
                    default: return "first get-back: pistols";
                }
            }
            catch { return "get-back"; }
        }

        /// <summary>
        /// Writes one Gang element per tactic table, with a Tactic child for each tactic and a
        /// Fight child when that gang has fights. Fight records are reached only through the tactic
        /// tables, which RecordFight always creates alongside them.
        /// </summary>
        public static XElement Save()
        {
            XElement root = new XElement("OppAI");
            try
            {
                foreach (KeyValuePair<string, Dictionary<Tactic, TacticStat>> kv in _brains)
                {
                    XElement g = new XElement("Gang", new XAttribute("name", kv.Key ?? ""));
                    foreach (KeyValuePair<Tactic, TacticStat> ts in kv.Value)
                    {
                        TacticStat s = ts.Value;
                        g.Add(new XElement("Tactic",
                            new XAttribute("name", ts.Key.ToString()),
                            new XAttribute("score", s.Score.ToString("0.###", CultureInfo.InvariantCulture)),
                            new XAttribute("trials", s.Trials),
                            new XAttribute("wins", s.Wins)));
                    }
                    FightRecord rec;
                    if (_fights.TryGetValue(kv.Key ?? "", out rec) && rec.Fights > 0)
                    {
                        XElement f = new XElement("Fight",
                            new XAttribute("fights", rec.Fights),
                            new XAttribute("wins", rec.Wins),
                            new XAttribute("losses", rec.Losses),
                            new XAttribute("beatdowns", rec.Beatdowns),
                            new XAttribute("kills", rec.Kills),
                            new XAttribute("lastOutcome", rec.LastOutcome ?? ""),
                            new XAttribute("lastZone", rec.LastZone ?? ""));
                        foreach (KeyValuePair<string, int> z in rec.ByZone)
                            f.Add(new XElement("Zone", new XAttribute("code", z.Key ?? ""), new XAttribute("n", z.Value)));
                        g.Add(f);
                    }
                    root.Add(g);
                }
            }
            catch { }
            // If an exception occurs, the partly built root is still returned.
            return root;
        }

        /// <summary>
        /// Replaces all state. Tables, sessions and fights are cleared first, so hunts open before
        /// the load are forgotten and later notes for their handles do nothing. A null root leaves
        /// everything empty.
        /// </summary>
        public static void Load(XElement root)
        {
            try
            {
                _brains.Clear();
                _sessions.Clear();
                _fights.Clear();
                if (root == null) return;
                foreach (XElement g in root.Elements("Gang"))
                {
                    string name = (string)g.Attribute("name") ?? "Unknown";
                    // Starts from baselines, so tactics missing from the file, or attributes that
                    // fail to parse, keep their default values.
                    Dictionary<Tactic, TacticStat> brain = BrainFor(name);
                    foreach (XElement t in g.Elements("Tactic"))
                    {
                        string tacticName = (string)t.Attribute("name") ?? "";
                        Tactic tactic;
                        // Names that are not Tactic members are skipped.
                        if (!Enum.TryParse(tacticName, out tactic)) continue;
                        TacticStat s = brain[tactic];
                        s.Score = ReadFloat(t, "score", s.Score);
                        s.Trials = ReadInt(t, "trials", s.Trials);
                        s.Wins = ReadInt(t, "wins", s.Wins);
                    }
                    XElement f = g.Element("Fight");
                    if (f != null)
                    {
                        FightRecord rec = new FightRecord
                        {
                            Fights = ReadInt(f, "fights", 0),
                            Wins = ReadInt(f, "wins", 0),
                            Losses = ReadInt(f, "losses", 0),
                            Beatdowns = ReadInt(f, "beatdowns", 0),
                            Kills = ReadInt(f, "kills", 0),
                            LastOutcome = (string)f.Attribute("lastOutcome") ?? "",
                            LastZone = (string)f.Attribute("lastZone") ?? ""
                        };
                        foreach (XElement z in f.Elements("Zone"))
                        {
                            string code = (string)z.Attribute("code") ?? "";
                            if (code.Length > 0) rec.ByZone[code] = ReadInt(z, "n", 0);
                        }
                        // Uses the same trimmed key that BrainFor used above, so the two ledgers
                        // line up.
                        _fights[string.IsNullOrWhiteSpace(name) ? "Unknown" : name.Trim()] = rec;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears all three maps; the next lookup for any gang rebuilds its table at baseline
        /// scores.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                _brains.Clear();
                _sessions.Clear();
                _fights.Clear();
            }
            catch { }
        }

        // Read-only view of the fight ledger, one line per gang.
        public static List<KeyValuePair<string, string>> AllFightLines()
        {
            // Lines look like "7W-3L (2bd/4k) @ZONE". Flee wins show only in the W count, and the
            // brackets appear only when there is a beatdown or a kill.
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            try
            {
                foreach (KeyValuePair<string, FightRecord> kv in _fights)
                {
                    FightRecord rec = kv.Value;
                    if (rec == null || rec.Fights == 0) continue;
                    string line = rec.Wins + "W-" + rec.Losses + "L";
                    if (rec.Beatdowns > 0 || rec.Kills > 0)
                        line += " (" + rec.Beatdowns + "bd/" + rec.Kills + "k)";
                    if (!string.IsNullOrEmpty(rec.LastZone))
                        line += " @" + rec.LastZone;
                    list.Add(new KeyValuePair<string, string>(kv.Key, line));
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Applies one moving-average step to the session's tactic and then removes the session, so
        /// each hunt updates a score at most once.
        /// </summary>
        private static void CloseSession(int vehicleHandle, float reward, bool win)
        {
            try
            {
                HuntSession session;
                if (!_sessions.TryGetValue(vehicleHandle, out session)) return;
                // session.Gang is untrimmed, but BrainFor trims, so this reaches the same table
                // created at registration.
                Dictionary<Tactic, TacticStat> brain = BrainFor(session.Gang);
                TacticStat stat = brain[session.Tactic];
                stat.Score = stat.Score + (Alpha * (reward - stat.Score));
                stat.Trials++;
                if (win) stat.Wins++;
                _sessions.Remove(vehicleHandle);
                try
                {
                    OtbCrashTrail.Log("OppAI.learn",
                        session.Gang + " " + session.Tactic.ToString() +
                        " reward=" + reward.ToString("0.00", CultureInfo.InvariantCulture) +
                        " score=" + stat.Score.ToString("0.00", CultureInfo.InvariantCulture));
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Lazily creates a gang's table with every tactic at its Baseline score; blank names share
        /// the Unknown table.
        /// </summary>
        private static Dictionary<Tactic, TacticStat> BrainFor(string gang)
        {
            string key = string.IsNullOrWhiteSpace(gang) ? "Unknown" : gang.Trim();
            Dictionary<Tactic, TacticStat> brain;
            if (_brains.TryGetValue(key, out brain)) return brain;
            brain = new Dictionary<Tactic, TacticStat>();
            foreach (Tactic tactic in AllTactics())
            {
                brain[tactic] = new TacticStat
                {
                    Score = Baseline(tactic),
                    Trials = 0,
                    Wins = 0
                };
            }
            _brains[key] = brain;
            return brain;
        }

        /// <summary>
        /// The order matters for ChooseHunterTactic: on an exact tie the earlier tactic stays best,
        /// because only a strictly higher score replaces it.
        /// </summary>
        private static IEnumerable<Tactic> AllTactics()
        {
            yield return Tactic.Cruise;
            yield return Tactic.WideCircle;
            yield return Tactic.SlowRoll;
            yield return Tactic.Cutoff;
            yield return Tactic.DismountProbe;
            yield return Tactic.HardChase;
        }

        /// <summary>
        /// On foot, the pool leaves out Cutoff and HardChase; in a vehicle, it leaves out
        /// DismountProbe. Exploration therefore never tries those tactics in the other mode.
        /// </summary>
        private static Tactic RandomTactic(bool playerInVehicle)
        {
            Tactic[] onFoot = { Tactic.Cruise, Tactic.WideCircle, Tactic.SlowRoll, Tactic.DismountProbe };
            Tactic[] vehicle = { Tactic.Cruise, Tactic.WideCircle, Tactic.Cutoff, Tactic.HardChase, Tactic.SlowRoll };
            Tactic[] pool = playerInVehicle ? vehicle : onFoot;
            return pool[_rng.Next(pool.Length)];
        }

        /// <summary>
        /// Applied only at choice time and never stored. For example, on foot in turf a fresh
        /// DismountProbe scores 0.02+0.16+0.08=0.26, ahead of SlowRoll at 0.05+0.12=0.17.
        /// </summary>
        private static float ContextBias(Tactic tactic, bool inTurf, bool playerInVehicle)
        {
            float bias = 0f;
            if (playerInVehicle)
            {
                if (tactic == Tactic.Cutoff) bias += ExploreChance;
                if (tactic == Tactic.HardChase) bias += 0.14f;
                if (tactic == Tactic.DismountProbe) bias -= ExploreChance;
            }
            else
            {
                if (tactic == Tactic.SlowRoll) bias += 0.12f;
                if (tactic == Tactic.DismountProbe) bias += 0.16f;
                if (tactic == Tactic.HardChase) bias -= 0.12f;
            }
            if (inTurf)
            {
                if (tactic == Tactic.WideCircle) bias += 0.08f;
                if (tactic == Tactic.DismountProbe) bias += 0.08f;
            }
            return bias;
        }

        /// <summary>
        /// Starting scores give fresh gangs a mild preference, WideCircle highest and HardChase
        /// slightly negative, until learned rewards outweigh it.
        /// </summary>
        private static float Baseline(Tactic tactic)
        {
            switch (tactic)
            {
                case Tactic.WideCircle: return 0.08f;
                case Tactic.SlowRoll: return 0.05f;
                case Tactic.Cutoff: return 0.04f;
                case Tactic.DismountProbe: return 0.02f;
                case Tactic.HardChase: return -0.02f;
                default: return 0f;
            }
        }

        /// <summary>
        /// A missing attribute casts to null, which TryParse rejects, so missing and unparsable
        /// values both return the fallback.
        /// </summary>
        private static float ReadFloat(XElement el, string attr, float fallback)
        {
            try
            {
                string raw = (string)el.Attribute(attr);
                float v;
                if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Same fallback rule as ReadFloat, for integers; values outside the int range also fall
        /// back.
        /// </summary>
        private static int ReadInt(XElement el, string attr, int fallback)
        {
            try
            {
                string raw = (string)el.Attribute(attr);
                int v;
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }
            return fallback;
        }
    }
}
