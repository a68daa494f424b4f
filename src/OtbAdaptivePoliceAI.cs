/*
 * Learns police pursuit tactics per agency while the player is wanted and steers nearby police
 * units with them. OnTick runs at most every 3200 ms and walks up to four nearby cops. Each cop's
 * vehicle, or the cop itself when on foot, gets one session with a tactic. The tactic is picked
 * epsilon-greedily from that agency's learned scores plus a bias for the situation. Units are then
 * given drive or walk tasks toward a destination that depends on the tactic, and they earn reward
 * by getting close to the player. Closing a session folds its reward into the agency's score as a
 * moving average, and Save/Load carry those scores through XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static class OtbAdaptivePoliceAI
    {
        /// <summary>
        /// Off by default; OnTick does nothing until something sets this.
        /// </summary>
        public static bool Enabled = false;

        public enum Tactic
        {
            AreaSearch = 0,
            SlowApproach = 1,
            ParallelTrack = 2,
            Cutoff = 3,
            HoldPerimeter = 4,
            ContactCover = 5
        }

        /// <summary>
        /// Learned value of one tactic for one agency. Score is an exponential moving average of
        /// session rewards and starts at Baseline. Trials counts closed sessions and Wins counts
        /// those closed on contact.
        /// </summary>
        private sealed class TacticStat
        {
            public float Score;
            public int Trials;
            public int Wins;
        }

        /// <summary>
        /// State for one unit's current attempt. The key in _sessions is a vehicle handle for
        /// drivers and a ped handle for foot officers. Reward builds up from proximity, is capped
        /// at 0.65, and is added into the final reward when the session closes.
        /// </summary>
        private sealed class UnitSession
        {
            public Tactic Tactic;
            public int StartedAtMs;
            public int LastTaskAtMs;
            public int LastPressureAtMs;
            public float Reward;
            public string Agency = "LSPD";
        }

        /// <summary>
        /// Maps an agency key, matched case-insensitively, to its score table. BrainFor creates
        /// entries on demand, and they are what Save writes.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<Tactic, TacticStat>> _brains =
            new Dictionary<string, Dictionary<Tactic, TacticStat>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, UnitSession> _sessions = new Dictionary<int, UnitSession>();
        private static readonly Random _rng = new Random();
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// Remembers whether the last processed tick saw a wanted level, so the wanted-cleared
        /// expiry runs only once on that transition.
        /// </summary>
        private static bool _wasWanted = false;

        private const int TICK_INTERVAL_MS = 3200;
        private const int SESSION_TTL_MS = 90000;
        private const int MAX_UNITS_PER_TICK = 4;
        /// <summary>
        /// Probability that ChooseTactic skips the scores and picks from RandomTactic instead.
        /// </summary>
        private const float ExploreChance = 0.16f;
        /// <summary>
        /// Learning rate for the score update. For example, with a score of 0.08 and a reward of
        /// 1.2, the new score is 0.08 + 0.2 × (1.2 − 0.08) = 0.304.
        /// </summary>
        private const float Alpha = 0.20f;

        public static void OnTick()
        {
            if (!Enabled) return;

            int now = Environment.TickCount;
            // A value of zero means no tick has run yet, so the first call always goes through.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = now;

            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead)
                {
                    // If the player is dead or missing, every open session is closed as a loss
                    // with a base reward of −0.15.
                    ExpireAll(-0.15f);
                    _wasWanted = false;
                    return;
                }

                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { }
                if (wanted <= 0)
                {
                    // If the wanted level has just dropped to zero, open sessions close with a
                    // small positive base of 0.05 plus some of their own reward, though none of
                    // them count as wins.
                    if (_wasWanted) ExpireAll(0.05f);
                    _wasWanted = false;
                    return;
                }
                _wasWanted = true;

                bool liveFix = false;
                try { liveFix = OtbPoliceKnowledge.HasRecentVisual; } catch { }
                bool playerInVehicle = false;
                try { playerInVehicle = player.IsInVehicle(); } catch { }

                Ped[] peds = null;
                try { peds = OtbNearbyCache.GetCached(95f); } catch { }
                if (peds == null) return;

                int pokedVehicles = 0;
                // The counter covers both drivers and foot officers, so at most four units get
                // tasks per tick. Cops beyond the cap wait for a later tick.
                for (int i = 0; i < peds.Length && pokedVehicles < MAX_UNITS_PER_TICK; i++)
                {
                    Ped cop = peds[i];
                    if (!IsValidCop(cop, player)) continue;

                    Vehicle veh = null;
                    try { if (cop.IsInVehicle()) veh = cop.CurrentVehicle; } catch { }

                    if (veh != null && veh.Exists())
                    {
                        Ped driver = null;
                        try { driver = veh.Driver; } catch { }
                        // Only the cop who is driving steers the vehicle, and passengers are
                        // skipped. This way each vehicle is handled once even when several
                        // occupants are in the cached list.
                        if (driver != null && driver.Exists() && driver.Handle == cop.Handle)
                        {
                            DrivePoliceVehicle(veh, cop, player, wanted, liveFix, playerInVehicle, now);
                            pokedVehicles++;
                        }
                    }
                    else if (!playerInVehicle)
                    {
                        MoveFootOfficer(cop, player, wanted, liveFix, now);
                        pokedVehicles++;
                    }
                }

                // Pruning runs only on ticks that reached the unit loop.
                Prune(now);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AdaptivePolice.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Gives a police vehicle a drive task toward its session's tactic destination, at most
        /// once every 11 seconds per vehicle. Afterwards it credits pressure reward when the
        /// vehicle is near the player. With a live visual and a distance under 55 m, the session
        /// closes as a win, so the next tick picks a fresh tactic for that vehicle.
        /// </summary>
        private static void DrivePoliceVehicle(Vehicle vehicle, Ped driver, Ped player, int wanted, bool liveFix, bool playerInVehicle, int now)
        {
            try
            {
                int vh = vehicle.Handle;
                string agency = AgencyFor(driver);
                UnitSession s = SessionFor(vh, agency, wanted, liveFix, playerInVehicle, now);

                if (s.LastTaskAtMs != 0 && now - s.LastTaskAtMs < 11000) return;

                Vector3 pPos = player.Position;
                Vector3 searchCenter = pPos;
                try { searchCenter = OtbPoliceKnowledge.GetSearchCenter(pPos); } catch { }

                Vector3 dest = DestinationFor(s.Tactic, player, pPos, searchCenter, liveFix);
                // A zero vector only comes from the catch in DestinationFor, and in that case no
                // task is issued this time.
                if (dest == Vector3.Zero) return;

                // These defaults apply to AreaSearch, which has no case of its own below.
                float speed = 13f;
                int drivingStyle = 786603;
                float stopDist = 22f;
                switch (s.Tactic)
                {
                    case Tactic.SlowApproach:
                        speed = 8f;
                        drivingStyle = 786603;
                        stopDist = 16f;
                        break;
                    case Tactic.ParallelTrack:
                        speed = liveFix ? 18f : 12f;
                        drivingStyle = 786603;
                        stopDist = 22f;
                        break;
                    case Tactic.Cutoff:
                        speed = 23f;
                        drivingStyle = 1074528293;
                        stopDist = 18f;
                        break;
                    case Tactic.HoldPerimeter:
                        speed = 10f;
                        drivingStyle = 786603;
                        stopDist = 12f;
                        break;
                    case Tactic.ContactCover:
                        speed = 15f;
                        drivingStyle = 786603;
                        stopDist = 10f;
                        break;
                }

                try
                {
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                        driver, vehicle,
                        dest.X, dest.Y, dest.Z,
                        speed, 0, 0, drivingStyle, stopDist, 1f);
                }
                catch { }

                s.LastTaskAtMs = now;
                float d = vehicle.Position.DistanceTo(pPos);
                // Pressure reward is given at most once every 12 seconds. Within 35 m it adds
                // 0.18, and within 75 m it adds 0.08. For example, three close passes give 0.18 ×
                // 3 = 0.54, and a fourth is capped at 0.65.
                if (d < 75f && (s.LastPressureAtMs == 0 || now - s.LastPressureAtMs > 12000))
                {
                    s.LastPressureAtMs = now;
                    s.Reward = Math.Min(0.65f, s.Reward + (d < 35f ? 0.18f : 0.08f));
                }

                if (liveFix && d < 55f)
                    CloseSession(vh, 0.9f + s.Reward, true);
            }
            catch { }
        }

        /// <summary>
        /// Tasks a foot officer at most once every 9 seconds. With a live visual inside 40 m, the
        /// officer seeks cover from the player and aims at them. That adds 0.12 reward, and inside
        /// 25 m it closes the session as a win worth 0.75 plus the reward. Otherwise the officer
        /// walks on the navmesh toward the tactic's destination.
        /// </summary>
        private static void MoveFootOfficer(Ped cop, Ped player, int wanted, bool liveFix, int now)
        {
            try
            {
                int ch = cop.Handle;
                string agency = AgencyFor(cop);
                UnitSession s = SessionFor(ch, agency, wanted, liveFix, false, now);

                if (s.LastTaskAtMs != 0 && now - s.LastTaskAtMs < 9000) return;

                Vector3 pPos = player.Position;
                Vector3 cPos = cop.Position;
                float d = cPos.DistanceTo(pPos);

                if (liveFix && d < 40f)
                {
                    try { Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, cop, player, 6000, false); } catch { }
                    try { Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, cop, player, 2500, false); } catch { }
                    s.LastTaskAtMs = now;
                    s.Reward = Math.Min(0.65f, s.Reward + 0.12f);
                    if (d < 25f) CloseSession(ch, 0.75f + s.Reward, true);
                    return;
                }

                Vector3 searchCenter = pPos;
                try { searchCenter = OtbPoliceKnowledge.GetSearchCenter(pPos); } catch { }
                Vector3 dest = DestinationFor(s.Tactic, player, pPos, searchCenter, liveFix);
                if (dest == Vector3.Zero) return;

                try { cop.Task.FollowNavMeshTo(dest, null, -1, 1.0f, 0, 3f); } catch { }
                s.LastTaskAtMs = now;
            }
            catch { }
        }

        /// <summary>
        /// Returns the existing session for a handle unchanged. The tactic is chosen only when the
        /// session is created, so later changes in wanted level or visual do not affect it until
        /// the session closes.
        /// </summary>
        private static UnitSession SessionFor(int handle, string agency, int wanted, bool liveFix, bool playerInVehicle, int now)
        {
            UnitSession s;
            if (_sessions.TryGetValue(handle, out s)) return s;

            Tactic tactic = ChooseTactic(agency, wanted, liveFix, playerInVehicle);
            s = new UnitSession
            {
                Agency = agency,
                Tactic = tactic,
                StartedAtMs = now,
                LastTaskAtMs = 0,
                LastPressureAtMs = 0,
                Reward = 0f
            };
            _sessions[handle] = s;
            try { OtbCrashTrail.Log("AdaptivePolice.pick", agency + " " + tactic + " wl=" + wanted + " visual=" + liveFix); } catch { }
            return s;
        }

        /// <summary>
        /// Explores with a probability of 0.16. Otherwise it takes the tactic with the highest
        /// learned score plus ContextBias plus a random jitter in [0, 0.07). For example, a fresh
        /// brain with no visual gives AreaSearch 0.08 + 0.18 = 0.26 and HoldPerimeter 0.06 + 0.16 =
        /// 0.22. That gap is larger than the jitter, so AreaSearch wins. At wanted level 4 or
        /// higher, HoldPerimeter gets 0.30, and either tactic can win.
        /// </summary>
        private static Tactic ChooseTactic(string agency, int wanted, bool liveFix, bool playerInVehicle)
        {
            try
            {
                // This call also creates the agency's score table on first use, even when the
                // choice ends up being an exploration.
                Dictionary<Tactic, TacticStat> brain = BrainFor(agency);
                if (_rng.NextDouble() < ExploreChance) return RandomTactic(liveFix, playerInVehicle);

                Tactic best = Tactic.AreaSearch;
                float bestScore = float.MinValue;
                foreach (Tactic t in AllTactics())
                {
                    float score = brain[t].Score + ContextBias(t, wanted, liveFix, playerInVehicle);
                    score += (float)(_rng.NextDouble() * 0.07);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = t;
                    }
                }
                return best;
            }
            catch { return Tactic.AreaSearch; }
        }

        /// <summary>
        /// Turns a tactic into a target point snapped to a road. Without a live visual,
        /// SlowApproach circles the search center rather than the player's actual position.
        /// ParallelTrack picks left or right at random on each call.
        /// </summary>
        private static Vector3 DestinationFor(Tactic tactic, Ped player, Vector3 playerPos, Vector3 searchCenter, bool liveFix)
        {
            try
            {
                switch (tactic)
                {
                    case Tactic.SlowApproach:
                        return SnapRoad(OffsetAround(liveFix ? playerPos : searchCenter, 25f, 70f));

                    case Tactic.ParallelTrack:
                        return SnapRoad(ProjectSide(player, playerPos, 75f, _rng.Next(2) == 0 ? -45f : 45f));

                    case Tactic.Cutoff:
                        return SnapRoad(ProjectAhead(player, playerPos, 115f));

                    case Tactic.HoldPerimeter:
                        return SnapRoad(OffsetAround(searchCenter, 85f, 145f));

                    case Tactic.ContactCover:
                        return SnapRoad(OffsetAround(playerPos, 18f, 45f));

                    default:
                        return SnapRoad(OffsetAround(searchCenter, 45f, 115f));
                }
            }
            catch { return Vector3.Zero; }
        }

        /// <summary>
        /// Returns a point on a horizontal ring around the center, at a random angle and a distance
        /// in [min, max). Math.Max keeps the span at least 1 when max is not above min. Z is kept
        /// from the center.
        /// </summary>
        private static Vector3 OffsetAround(Vector3 center, float min, float max)
        {
            float angle = (float)(_rng.NextDouble() * Math.PI * 2.0);
            float dist = min + (float)(_rng.NextDouble() * Math.Max(1f, max - min));
            return center + new Vector3(
                (float)Math.Cos(angle) * dist,
                (float)Math.Sin(angle) * dist,
                0f);
        }

        private static Vector3 ProjectAhead(Ped player, Vector3 pos, float dist)
        {
            try
            {
                Vector3 f = player != null ? player.ForwardVector : new Vector3(0f, 1f, 0f);
                // Falls back to +Y when the forward vector is near zero, so the projection always
                // moves the point.
                if (f.LengthSquared() < 0.001f) f = new Vector3(0f, 1f, 0f);
                return pos + f * dist;
            }
            catch { return pos; }
        }

        private static Vector3 ProjectSide(Ped player, Vector3 pos, float forwardDist, float sideDist)
        {
            try
            {
                Vector3 f = player != null ? player.ForwardVector : new Vector3(0f, 1f, 0f);
                if (f.LengthSquared() < 0.001f) f = new Vector3(0f, 1f, 0f);
                // This is the forward vector rotated a quarter-turn clockwise in the XY plane. For
                // example, facing (0,1,0) gives right = (1,0,0), so a forward distance of 75 and a
                // side distance of 45 give pos + (45, 75, 0).
                Vector3 right = new Vector3(f.Y, -f.X, 0f);
                return pos + f * forwardDist + right * sideDist;
            }
            catch { return pos; }
        }

        private static Vector3 SnapRoad(Vector3 hint)
        {
            try
            {
                OutputArgument outPos = new OutputArgument();
                Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE,
                    hint.X, hint.Y, hint.Z, outPos, 1, 3f, 0);
                Vector3 snapped = outPos.GetResult<Vector3>();
                // A zero result is treated as "no node found", and the unsnapped hint is used
                // instead.
                return snapped == Vector3.Zero ? hint : snapped;
            }
            catch { return hint; }
        }

        private static bool IsValidCop(Ped cop, Ped player)
        {
            try
            {
                if (cop == null || player == null) return false;
                if (!cop.Exists() || cop.IsDead) return false;
                if (cop == player) return false;
                // A ped counts as a cop if either the register classifies it or the general police
                // check accepts it.
                return OtbCopRegister.ClassifyPed(cop) != OtbCopRegister.CopKind.None || LsFunctions.IsPolice(cop);
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps the register's classification name to an agency key by substring, tested in order:
        /// Sheriff, then Noose or Swat, then Fib. Anything else, including errors, maps to LSPD.
        /// </summary>
        private static string AgencyFor(Ped cop)
        {
            try
            {
                OtbCopRegister.CopKind k = OtbCopRegister.ClassifyPed(cop);
                string label = k.ToString();
                if (string.IsNullOrWhiteSpace(label) || label == "None") return "LSPD";
                if (label.IndexOf("Sheriff", StringComparison.OrdinalIgnoreCase) >= 0) return "LASD";
                if (label.IndexOf("Noose", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf("Swat", StringComparison.OrdinalIgnoreCase) >= 0) return "NOOSE";
                if (label.IndexOf("Fib", StringComparison.OrdinalIgnoreCase) >= 0) return "FIB";
            }
            catch { }
            return "LSPD";
        }

        /// <summary>
        /// Applies the reward to the session's agency and tactic with the Alpha moving average,
        /// updates Trials and Wins, and removes the session. Unknown handles are ignored, so
        /// closing the same session twice has no effect.
        /// </summary>
        private static void CloseSession(int handle, float reward, bool win)
        {
            try
            {
                UnitSession s;
                if (!_sessions.TryGetValue(handle, out s)) return;

                Dictionary<Tactic, TacticStat> brain = BrainFor(s.Agency);
                TacticStat stat = brain[s.Tactic];
                stat.Score = stat.Score + Alpha * (reward - stat.Score);
                stat.Trials++;
                if (win) stat.Wins++;
                _sessions.Remove(handle);

                try { OtbCrashTrail.Log("AdaptivePolice.learn", s.Agency + " " + s.Tactic + " reward=" + reward.ToString("0.00", CultureInfo.InvariantCulture)); } catch { }
            }
            catch { }
        }

        private static void ExpireAll(float baseReward)
        {
            try
            {
                // The keys are copied first because CloseSession removes entries while this loop
                // runs.
                List<int> handles = new List<int>(_sessions.Keys);
                foreach (int h in handles)
                {
                    UnitSession s;
                    if (_sessions.TryGetValue(h, out s))
                        CloseSession(h, baseReward + s.Reward * 0.35f, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Closes sessions whose entity no longer exists or that are older than 90 seconds. These
        /// close as losses with −0.10 plus 30% of their reward, so a session with no pressure
        /// lowers its tactic's score.
        /// </summary>
        private static void Prune(int now)
        {
            try
            {
                List<int> handles = new List<int>(_sessions.Keys);
                foreach (int h in handles)
                {
                    UnitSession s;
                    if (!_sessions.TryGetValue(h, out s)) continue;
                    bool exists = false;
                    try { exists = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h); } catch { }
                    if (!exists || now - s.StartedAtMs > SESSION_TTL_MS)
                        CloseSession(h, -0.10f + s.Reward * 0.30f, false);
                }
            }
            catch { }
        }

        private static Dictionary<Tactic, TacticStat> BrainFor(string agency)
        {
            // The key is trimmed and blank names fall back to LSPD. Together with the
            // case-insensitive dictionary, this means " lasd" and "LASD" share one table.
            string key = string.IsNullOrWhiteSpace(agency) ? "LSPD" : agency.Trim();
            Dictionary<Tactic, TacticStat> b;
            if (_brains.TryGetValue(key, out b)) return b;

            b = new Dictionary<Tactic, TacticStat>();
            foreach (Tactic t in AllTactics())
                b[t] = new TacticStat { Score = Baseline(t), Trials = 0, Wins = 0 };
            _brains[key] = b;
            return b;
        }

        private static IEnumerable<Tactic> AllTactics()
        {
            yield return Tactic.AreaSearch;
            yield return Tactic.SlowApproach;
            yield return Tactic.ParallelTrack;
            yield return Tactic.Cutoff;
            yield return Tactic.HoldPerimeter;
            yield return Tactic.ContactCover;
        }

        private static Tactic RandomTactic(bool liveFix, bool playerInVehicle)
        {
            // Without a visual, only the two search-style tactics are drawn, with even odds.
            if (!liveFix) return _rng.Next(2) == 0 ? Tactic.AreaSearch : Tactic.HoldPerimeter;
            Tactic[] pickers = playerInVehicle
                ? new[] { Tactic.ParallelTrack, Tactic.Cutoff, Tactic.HoldPerimeter, Tactic.AreaSearch }
                : new[] { Tactic.SlowApproach, Tactic.ContactCover, Tactic.HoldPerimeter, Tactic.AreaSearch };
            return pickers[_rng.Next(pickers.Length)];
        }

        /// <summary>
        /// Adds situational preference on top of the learned score. There are three exclusive
        /// cases: no visual, visual with the player in a vehicle, and visual with the player on
        /// foot. HoldPerimeter gets an extra 0.08 at wanted level 4 or higher in every case.
        /// </summary>
        private static float ContextBias(Tactic tactic, int wanted, bool liveFix, bool playerInVehicle)
        {
            float bias = 0f;
            if (!liveFix)
            {
                if (tactic == Tactic.AreaSearch) bias += 0.18f;
                if (tactic == Tactic.HoldPerimeter) bias += 0.16f;
                if (tactic == Tactic.Cutoff) bias -= 0.20f;
            }
            else if (playerInVehicle)
            {
                if (tactic == Tactic.Cutoff) bias += wanted >= 3 ? 0.20f : 0.08f;
                if (tactic == Tactic.ParallelTrack) bias += 0.16f;
                if (tactic == Tactic.ContactCover) bias -= 0.15f;
            }
            else
            {
                if (tactic == Tactic.ContactCover) bias += 0.20f;
                if (tactic == Tactic.SlowApproach) bias += 0.14f;
                if (tactic == Tactic.Cutoff) bias -= 0.10f;
            }
            if (wanted >= 4 && tactic == Tactic.HoldPerimeter) bias += 0.08f;
            return bias;
        }

        /// <summary>
        /// These are the starting scores for new agency tables. AreaSearch starts highest and
        /// Cutoff lowest.
        /// </summary>
        private static float Baseline(Tactic tactic)
        {
            switch (tactic)
            {
                case Tactic.AreaSearch: return 0.08f;
                case Tactic.HoldPerimeter: return 0.06f;
                case Tactic.SlowApproach: return 0.04f;
                case Tactic.ParallelTrack: return 0.03f;
                case Tactic.ContactCover: return 0.02f;
                case Tactic.Cutoff: return 0.00f;
            }
            return 0f;
        }

        /// <summary>
        /// Reads an attribute as an invariant-culture float, and returns the fallback when the
        /// attribute is missing or cannot be parsed.
        /// </summary>
        private static float ReadFloat(XElement el, string attr, float fallback)
        {
            try
            {
                string v = (string)el.Attribute(attr);
                float f;
                if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
            }
            catch { }
            return fallback;
        }

        private static int ReadInt(XElement el, string attr, int fallback)
        {
            try
            {
                string v = (string)el.Attribute(attr);
                int i;
                if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Writes every agency table that has been created, one Tactic element per entry, with the
        /// score rounded to three decimals. Open sessions are not saved.
        /// </summary>
        public static XElement Save()
        {
            XElement root = new XElement("PoliceAI");
            try
            {
                foreach (KeyValuePair<string, Dictionary<Tactic, TacticStat>> brain in _brains)
                {
                    XElement a = new XElement("Agency", new XAttribute("name", brain.Key ?? "LSPD"));
                    foreach (KeyValuePair<Tactic, TacticStat> kv in brain.Value)
                    {
                        TacticStat s = kv.Value;
                        a.Add(new XElement("Tactic",
                            new XAttribute("name", kv.Key.ToString()),
                            new XAttribute("score", s.Score.ToString("0.###", CultureInfo.InvariantCulture)),
                            new XAttribute("trials", s.Trials),
                            new XAttribute("wins", s.Wins)));
                    }
                    root.Add(a);
                }
            }
            catch { }
            return root;
        }

        public static void Load(XElement root)
        {
            try
            {
                // Both tables are cleared before the null check, so loading null acts as a reset.
                _brains.Clear();
                _sessions.Clear();
                if (root == null) return;

                foreach (XElement a in root.Elements("Agency"))
                {
                    string agency = (string)a.Attribute("name") ?? "LSPD";
                    // Going through BrainFor seeds baselines first. As a result, tactics or
                    // attributes missing from the XML keep their baseline or current values.
                    Dictionary<Tactic, TacticStat> b = BrainFor(agency);
                    foreach (XElement t in a.Elements("Tactic"))
                    {
                        string name = (string)t.Attribute("name") ?? "";
                        Tactic tactic;
                        // Names that are not a Tactic are skipped rather than ending the load.
                        if (!Enum.TryParse(name, out tactic)) continue;
                        TacticStat s = b[tactic];
                        s.Score = ReadFloat(t, "score", s.Score);
                        s.Trials = ReadInt(t, "trials", s.Trials);
                        s.Wins = ReadInt(t, "wins", s.Wins);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears learned scores and open sessions, but leaves the tick throttle timestamp
        /// unchanged.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                _brains.Clear();
                _sessions.Clear();
                _wasWanted = false;
            }
            catch { }
        }
    }
}
