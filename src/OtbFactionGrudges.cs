using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static class OtbFactionGrudges
    {
        public static bool Enabled = true;

        // gang name -> grudge score (-100..+100). 0 = no relationship.
        private static readonly Dictionary<string, int> grudges =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // gang name -> recent offenses (most recent last, capped)
        private static readonly Dictionary<string, List<string>> offenses =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // gang name -> last-offense time (game time); used for decay
        private static readonly Dictionary<string, int> lastOffenseAtGameTime =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Last decay tick. Each 10 game-minutes re-checks for offense-free gangs.
        private static int lastDecayTickAtGameTime = 0;
        private const int MAX_OFFENSES_PER_GANG = 12;
        private const int DECAY_PEACE_WINDOW_MS = 600000;  // 10 game-min of no offense
        private const int DECAY_RATE_INTERVAL_MS = 600000; // -1 every 10 game-min after window

        // Kill scan tracking — we walk pool peds near player and detect new bodies.
        private static readonly HashSet<int> creditedKillHandles = new HashSet<int>();
        private static int lastScanAtMs = 0;
        private const int SCAN_INTERVAL_MS = 1000;
        private const int MAX_CREDITED = 500;
        private const int MAX_TRACK_HANDLES = 800;

        /// <summary>
        /// External API: shifts a gang's score by the given delta
        /// (clamped to -100..+100) and stamps the time of the change.
        /// </summary>
        public static void AdjustGrudge(string gangName, int delta)
        {
            if (string.IsNullOrEmpty(gangName)) return;
            try
            {
                int cur = 0;
                grudges.TryGetValue(gangName, out cur);
                // The score is clamped after adding. For example, -90 with delta -50 gives -100,
                // and 95 with delta +15 gives 100.
                cur = Math.Max(-100, Math.Min(100, cur + delta));
                grudges[gangName] = cur;
                // Every change, including a positive one from PlayerBlessedSet, resets the peace
                // window that DecayTick measures from.
                try { lastOffenseAtGameTime[gangName] = Game.GameTime; }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Decay tick. Every 10 game-minutes, scan all grudges; any
        /// gang with no offense in the last 10 game-minutes drifts
        /// one step toward zero.
        /// </summary>
        private static void DecayTick()
        {
            try
            {
                int now = Game.GameTime;
                // Subtracting before comparing keeps the check correct even if the game clock
                // wraps. The first decay tick fires once GameTime reaches 600000, because
                // lastDecayTickAtGameTime starts at 0 and Reset puts it back to 0.
                if (now - lastDecayTickAtGameTime < DECAY_RATE_INTERVAL_MS) return;
                lastDecayTickAtGameTime = now;

                // The keys are copied first because assigning grudges[k] inside a foreach over
                // grudges.Keys would throw on the next MoveNext.
                var keys = new List<string>(grudges.Keys);
                foreach (string k in keys)
                {
                    int lastOff = 0;
                    // A gang with no stamp counts as last offended at time 0. FromXml never
                    // restores stamps, so gangs loaded from a save begin drifting as soon as
                    // GameTime is past the peace window.
                    if (!lastOffenseAtGameTime.TryGetValue(k, out lastOff)) lastOff = 0;
                    // If grudge recently took a hit, skip.
                    if (now - lastOff < DECAY_PEACE_WINDOW_MS) continue;

                    int g = grudges[k];
                    if (g == 0) continue;
                    // Each pass moves a score exactly one step toward zero and never past it. For
                    // example, -40 with no further offenses reaches 0 after 40 passes, about 400
                    // game-minutes.
                    int step = (g > 0) ? -1 : +1;
                    grudges[k] = g + step;
                }
            }
            catch { }
        }

        /// <summary>
        /// External helper for UI / debug — names of gangs the player
        /// has soured on (score at or below minus the given threshold).
        /// </summary>
        public static List<string> GetActiveBeefedGangs(int threshold = 30)
        {
            var outswr = new List<string>();
            try
            {
                foreach (var kv in grudges)
                {
                    // The threshold is treated as a magnitude: the default 30 selects gangs at -30
                    // or lower. Positive scores never qualify.
                    if (kv.Value <= -threshold) outswr.Add(kv.Key);
                }
            }
            catch { }
            return outswr;
        }

        public static int GetGrudge(string gangName)
        {
            if (string.IsNullOrEmpty(gangName)) return 0;
            try
            {
                int v = 0;
                grudges.TryGetValue(gangName, out v);
                return v;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Bookkeep a new offense — adjusts the score AND appends the
        /// human-readable line to the per-gang history (capped).
        /// </summary>
        public static void NoteOffense(string gangName, string description, int grudgeCost)
        {
            if (string.IsNullOrEmpty(gangName)) return;
            try
            {
                // Math.Abs means a cost passed with either sign always lowers the score. A
                // grudgeCost of 0 leaves the score unchanged but still restamps the offense time.
                AdjustGrudge(gangName, -Math.Abs(grudgeCost));

                // A blank description still costs score. Only the history line is skipped.
                if (string.IsNullOrWhiteSpace(description)) return;
                List<string> hist;
                if (!offenses.TryGetValue(gangName, out hist))
                {
                    hist = new List<string>();
                    offenses[gangName] = hist;
                }
                string stamp = ShortStamp() + ": " + description.Trim();
                hist.Add(stamp);
                while (hist.Count > MAX_OFFENSES_PER_GANG) hist.RemoveAt(0);
            }
            catch { }
        }

        /// <summary>
        /// Convenience: the player just killed someone wearing the
        /// gang's colors. Bumps the grudge hard.
        /// </summary>
        public static void PlayerKilledMember(string gangName, string optionalMemberName)
        {
            string who = string.IsNullOrEmpty(optionalMemberName) ? "one of ours" : optionalMemberName;
            // A kill costs 50, so two kills take a gang from 0 to -100, the "ON SIGHT" band.
            NoteOffense(gangName, $"Player smoked {who}.", 50);
        }

        /// <summary>
        /// Convenience: the player jumped a member of their gang.
        /// </summary>
        public static void PlayerAttackedMember(string gangName, string optionalMemberName)
        {
            string who = string.IsNullOrEmpty(optionalMemberName) ? "one of ours" : optionalMemberName;
            NoteOffense(gangName, $"Player jumped {who} — they survived.", 25);
        }

        /// <summary>
        /// Convenience: the player robbed a member (e.g. jacked their ride).
        /// </summary>
        public static void PlayerRobbedMember(string gangName, string optionalMemberName)
        {
            string who = string.IsNullOrEmpty(optionalMemberName) ? "one of ours" : optionalMemberName;
            NoteOffense(gangName, $"Player rolled up and robbed {who}.", 30);
        }

        /// <summary>
        /// Convenience: the player kicked the shit out of a member
        /// but didn't kill them. A smaller grudge hit than a kill.
        /// </summary>
        public static void PlayerBeatdownMember(string gangName, string optionalMemberName)
        {
            string who = string.IsNullOrEmpty(optionalMemberName) ? "one of ours" : optionalMemberName;
            // A beatdown costs 12, well under a kill. About three beatdowns from 0 reach the
            // "Wary" band at -25 (three give -36).
            NoteOffense(gangName, $"Player beat {who} unconscious with the hands — they lived.", 12);
        }

        /// <summary>
        /// Was this ped damaged by bare hands (unarmed)? Lets us split
        /// "you killed one" from "you beat one down". Best-effort.
        /// </summary>
        private static bool PlayerDamageWasHands(Ped p)
        {
            try
            {
                Ped player = LSL.player?.Character;
                if (p == null || player == null) return false;
                // This only checks whether the ped has ever been damaged by unarmed attacks. It
                // does not confirm the player was the one who did it.
                return Function.Call<bool>(Hash.HAS_PED_BEEN_DAMAGED_BY_WEAPON,
                    p, (uint)WeaponHash.Unarmed, 0);
            }
            catch { return false; }
        }

        /// <summary>
        /// Convenience: the player did something nice for this gang
        /// (delivered a favor, paid them cleanly, etc). Grudge goes UP.
        /// </summary>
        public static void PlayerBlessedSet(string gangName, string description)
        {
            if (string.IsNullOrEmpty(gangName)) return;
            // This adds 15 and also stamps lastOffenseAtGameTime, so a favour pauses decay the
            // same way an offense does.
            AdjustGrudge(gangName, +15);
            try
            {
                List<string> hist;
                if (!offenses.TryGetValue(gangName, out hist))
                {
                    hist = new List<string>();
                    offenses[gangName] = hist;
                }
                // Only a null description gets the fallback text. An empty or blank one is stored
                // as a bare stamp.
                string stamp = ShortStamp() + ": " + (description ?? "Player did right by the set.");
                hist.Add(stamp);
                while (hist.Count > MAX_OFFENSES_PER_GANG) hist.RemoveAt(0);
            }
            catch { }
        }

        // ────────────────── PROMPT INJECTION ──────────────────

        /// <summary>
        /// Returns the prompt block to append for an NPC. Empty
        /// string when there's no relevant grudge OR no gang profile.
        /// Safe behind any failure path.
        /// </summary>
        public static string BuildContextSection(Ped target)
        {
            if (!Enabled) return "";
            try
            {
                // Resolve the NPC's gang via the existing player-nightlife
                // gang profile helper. If they don't wear gang colors, no
                // section gets injected.
                var profile = PremiumNightlife.GetGangProfile(target);
                if (profile == null) return "";
                string gang = profile.Name;

                int grudge = GetGrudge(gang);
                List<string> recentOffenses = null;
                try { offenses.TryGetValue(gang, out recentOffenses); } catch { }

                // Suppress when neither axis has anything interesting:
                //   - no faction grudge AND
                //   - no personal fight history
                if (grudge == 0
                    && (recentOffenses == null || recentOffenses.Count == 0)
                    && !RaldaLia.OtbAdaptiveOppAI.HasFightHistory(gang)) return "";

                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== FACTION GRUDGE WITH THE PLAYER ===");
                sb.AppendLine("Your set (" + gang + ") has history with this player. The grudge applies to YOU even if you've never personally met them — gang business is collective.");
                // The score is printed against -100 even when it is positive, for example "20 /
                // -100".
                sb.AppendLine("- Grudge score: " + grudge.ToString() + " / -100");

                // Stance from score
                string stance = StanceFor(grudge);
                sb.AppendLine("- Default stance: " + stance);

                if (recentOffenses != null && recentOffenses.Count > 0)
                {
                    sb.AppendLine("- What they did to the set (most recent first):");
                    // newest first
                    int emitted = 0;
                    // This walks from the end of the list to print newest first, with at most 6 of
                    // the up to 12 stored lines.
                    for (int i = recentOffenses.Count - 1; i >= 0 && emitted < 6; i--, emitted++)
                    {
                        sb.AppendLine("    * " + recentOffenses[i]);
                    }
                }

                // Personal fight history — referenced when this specific
                // set happens to be one this player has actually fought.
                if (RaldaLia.OtbAdaptiveOppAI.HasFightHistory(gang))
                {
                    sb.AppendLine("- Fight record with the set: " + RaldaLia.OtbAdaptiveOppAI.FightSummary(gang)
                        + " — they know exactly how it went down; reference it if it fits the moment.");
                }

                sb.AppendLine("- HOW TO ACT: " + BehaviorFor(grudge));
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// The negative bands are checked first. Scores from -24 to 24 fall through to Neutral.
        /// BehaviorFor uses the same cut-offs and must stay in step.
        /// </summary>
        private static string StanceFor(int g)
        {
            if (g <= -75) return "ON SIGHT — this player is a confirmed enemy of the set, dead to us.";
            if (g <= -50) return "Hostile — the set has a real grudge, you talk shit and back away from any deal.";
            if (g <= -25) return "Wary — you've heard about this dude, you keep one hand free, you don't trust them.";
            if (g >= 50) return "Family — this player is blessed-by-the-set, treat them like a homie.";
            if (g >= 25) return "Friendly — the set knows this player did right by us. Respect on sight.";
            return "Neutral — no real history yet either way.";
        }

        private static string BehaviorFor(int g)
        {
            if (g <= -75)
                return "Pull a weapon FIRST chance you get. Open with a threat or just attack. Decline any deal and trash-talk. Use action=attack or action=walk_away with hostility. Quote a specific offense from the list above when you spit on them.";
            if (g <= -50)
                return "Open hostile but not violent FIRST — let them know you know what they did. Refuse to deal or help with anything. Try to escalate verbally; if they push back at all, action=attack is justified. Quote a specific offense in your speech.";
            if (g <= -25)
                return "Cold and guarded. Don't deal. Talk short. Make them feel the chill. Reference 'I heard about you' without naming the specific event unless they push.";
            if (g >= 50)
                return "Warm and familiar even if first personal meeting. 'You the cat who looked out for us — what you need?' Discount any deal, offer favors.";
            if (g >= 25)
                return "Friendly opener. Acknowledge the player did right by the set. Lean into the deal.";
            return "Default behavior per your normal personality.";
        }

        // ────────────────── HELPERS ──────────────────

        private static string ShortStamp()
        {
            try
            {
                int h = Function.Call<int>(Hash.GET_CLOCK_HOURS);
                int dom = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
                int mon = Function.Call<int>(Hash.GET_CLOCK_MONTH) + 1;
                // Only the hour is taken from the game clock, so minutes always print as 00. The
                // month gets +1 before it is shown.
                return string.Format("{0:D2}/{1:D2} {2:D2}:00", mon, dom, h);
            }
            catch { return DateTime.Now.ToString("MM/dd HH:mm"); }
        }

        // ────────────────── PERSISTENCE ──────────────────

        public static XElement ToXml()
        {
            var root = new XElement("FactionGrudges");
            try
            {
                foreach (var kv in grudges)
                {
                    var el = new XElement("F",
                        new XAttribute("n", kv.Key ?? ""),
                        new XAttribute("g", kv.Value));
                    List<string> hist;
                    // Only gangs that have a score entry are written. NoteOffense and
                    // PlayerBlessedSet always set a score first, so every history has one.
                    if (offenses.TryGetValue(kv.Key, out hist) && hist != null)
                    {
                        foreach (string line in hist)
                        {
                            if (!string.IsNullOrEmpty(line)) el.Add(new XElement("o", line));
                        }
                    }
                    root.Add(el);
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(XElement x)
        {
            // Both maps are cleared before the null check, so a null element loads as "no
            // grudges". lastOffenseAtGameTime is not cleared here.
            grudges.Clear();
            offenses.Clear();
            if (x == null) return;
            try
            {
                foreach (var el in x.Elements("F"))
                {
                    string n = (string)el.Attribute("n") ?? "";
                    // A missing g attribute loads as 0. A non-numeric one throws, and the catch
                    // keeps only the gangs read before it.
                    int g = (int?)el.Attribute("g") ?? 0;
                    if (string.IsNullOrEmpty(n)) continue;
                    grudges[n] = g;
                    var hist = new List<string>();
                    foreach (var ox in el.Elements("o"))
                    {
                        string line = ox.Value;
                        if (!string.IsNullOrEmpty(line)) hist.Add(line);
                    }
                    // Loaded histories are not trimmed to MAX_OFFENSES_PER_GANG. The next append
                    // trims them down to the cap.
                    if (hist.Count > 0) offenses[n] = hist;
                }
            }
            catch { }
        }

        public static void Reset()
        {
            try { grudges.Clear(); } catch { }
            try { offenses.Clear(); } catch { }
            try { lastOffenseAtGameTime.Clear(); } catch { }
            try { attackedHandlesThisLife.Clear(); } catch { }
            try { knockedOutHandlesThisLife.Clear(); } catch { }
            try { jackedVehicleHandles.Clear(); } catch { }
            try { livingGangByHandle.Clear(); } catch { }
            // The timers go back to 0 so the next decay check and the next scan run against a
            // fresh baseline.
            lastDecayTickAtGameTime = 0;
            lastScanAtMs = 0;
        }

        // ────────────────── PER-TICK SCAN ──────────────────
        // Walk nearby peds; for any that are now actually dead AND
        // wear a gang's color, check whether the player did it.
        // Bumps the grudge score and appends the offense string.

        private static readonly HashSet<int> attackedHandlesThisLife = new HashSet<int>();
        private static readonly HashSet<int> knockedOutHandlesThisLife = new HashSet<int>();
        private static readonly HashSet<int> jackedVehicleHandles = new HashSet<int>();

        /// <summary>
        /// Cache of "I saw this handle earlier and it was alive with
        /// these gang colors." Used to attribute a body to its gang
        /// when the profile lookup no longer finds it at death.
        /// </summary>
        private static readonly Dictionary<int, string> livingGangByHandle =
            new Dictionary<int, string>();
        /// <summary>
        /// When the cache has more entries than this, one entry is removed.
        /// </summary>
        private const int MAX_LIVING_CACHE = 600;

        private static readonly System.Random survRng = new System.Random();

        /// <summary>
        /// Public API so other modules can pre-register a faction-
        /// affiliated ped before the player kills it.
        /// </summary>
        public static void MarkAsGangPed(Ped p, string gangName)
        {
            try
            {
                if (p == null || !p.Exists()) return;
                if (string.IsNullOrEmpty(gangName)) return;
                int h = p.Handle;
                if (h == 0) return;
                livingGangByHandle[h] = gangName;
                if (livingGangByHandle.Count > MAX_LIVING_CACHE)
                {
                    // Dictionary key order is not specified, so this removes one entry whose
                    // position is not defined rather than the oldest. It only keeps the size
                    // bounded.
                    try { livingGangByHandle.Remove(livingGangByHandle.Keys.First()); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// The player shot at a gang-affiliated ped and they SURVIVED.
        /// The survivor rolls whether to want it back, based on the
        /// gang's grudge against the player and the player's fear rep.
        /// </summary>
        private static void FireSurvivorReaction(string gang, string memberName, Ped p)
        {
            if (string.IsNullOrEmpty(gang)) return;

            int fear = 0;
            try { fear = OtbRepDimensions.Get(OtbRepDimensions.Axis.Fear); }
            catch { }
            int grudgeVal = 0;
            try { grudgeVal = GetGrudge(gang); }
            catch { }
            // Only a negative score feeds unrest. A positive score counts as 0 here.
            int hostileMag = grudgeVal < 0 ? -grudgeVal : 0;

            // Falls back to GangYN for anonymous NPCs.
            string respClass = "GangYN";
            try
            {
                var rec = RaldaLia.OtbCore.GetOrCreateRecord(p);
                if (rec != null && !string.IsNullOrEmpty(rec.SoulArchetype))
                    respClass = rec.SoulArchetype;
            }
            catch { }

            // A hostile relationship with the player pushes unrest up;
            // a feared player keeps them off it.
            double pUnrest = 0.55
                           + (hostileMag / 300.0)
                           - (fear / 200.0);
            // Worked example: a score of -60 and fear 40 give 0.55 + 0.2 - 0.2 = 0.55, plus 0.08
            // for GangYN = 0.63. The result is then held to 0.05..0.95.
            if (string.Equals(respClass, "GangYN", StringComparison.OrdinalIgnoreCase)) pUnrest += 0.08;
            if (pUnrest < 0.05) pUnrest = 0.05;
            if (pUnrest > 0.95) pUnrest = 0.95;

            // On an unrest roll this costs 15 and stamps the offense. Otherwise the score is left
            // as PlayerAttackedMember already set it.
            bool unrest = survRng.NextDouble() < pUnrest;
            if (unrest)
            {
                // The shooting bites — grudge goes UP against the player.
                try
                {
                    NoteOffense(gang, "Player shot " + (string.IsNullOrEmpty(memberName) ? "one of theirs" : memberName)
                                + ", they lived and want it back.", 15);
                }
                catch { }
            }

            try
            {
                // The feed is told the outcome either way, so a survivor who lets it ride can
                // still be posted about.
                OtbTwitterFeed.OnGangSurvivorShot(gang, memberName, p, unrest);
            }
            catch { }

            // Personal notify — short, outcome-aware.
            try
            {
                UI.Notify(unrest
                    ? "~r~" + gang + " survivor:~s~ caught one and lived. he's on get-back."
                    : "~o~" + gang + " survivor:~s~ caught one and lived. he let it ride.");
            }
            catch { }

        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try { DecayTick(); }
            catch { }

            // Scans are paced on real milliseconds from Environment.TickCount, while decay above
            // runs on game time. Pausing the game freezes decay but not the scan timer.
            int now = Environment.TickCount;
            if (lastScanAtMs != 0 && now - lastScanAtMs < SCAN_INTERVAL_MS) return;
            lastScanAtMs = now;

            try
            {
                Ped player = null;
                try { player = LSL.player?.Character; }
                catch { }
                if (player == null || !player.Exists()) return;
                int playerHandle = 0;
                try { playerHandle = player.Handle; }
                catch { }
                if (playerHandle == 0) return;

                Ped[] peds = null;
                // Every pass below works on this single 80-unit snapshot. Peds that leave the
                // radius are never seen as dead by this module.
                try { peds = OtbNearbyCache.GetCached(80f); }
                catch { }
                if (peds == null) return;

                // PASS 1: record which nearby gang peds are alive right
                // now. We key by handle so the next pass can attribute
                // a vanished ped to the gang it last belonged to.
                try
                {
                    foreach (Ped p in peds)
                    {
                        if (p == null) continue;
                        bool ok = false;
                        try { ok = p.Exists() && !p.IsDead; } catch { }
                        if (!ok) continue;
                        int h = 0;
                        try { h = p.Handle; } catch { }
                        if (h == 0) continue;
                        // A handle is recorded once, at first sighting while alive. Later colour
                        // changes are not picked up until the entry is removed.
                        if (livingGangByHandle.ContainsKey(h)) continue;
                        string pg = "";
                        try
                        {
                            var prof = PremiumNightlife.GetGangProfile(p);
                            if (prof != null && !string.IsNullOrEmpty(prof.Name))
                                pg = prof.Name;
                        }
                        catch { }
                        // An empty name is stored for non-gang peds too, so they are not looked up
                        // again. Readers of this cache must treat "" as no gang.
                        livingGangByHandle[h] = pg;
                        if (livingGangByHandle.Count > MAX_LIVING_CACHE)
                        {
                            try { livingGangByHandle.Remove(livingGangByHandle.Keys.First()); }
                            catch { }
                        }
                    }
                }
                catch { }

                // PASS 2: detect attacks (living peds the player has
                // damaged) so Faction Grudges starts BEFORE the kill.
                // The gang is alerted on the hit and the kill follows up.
                try
                {
                    foreach (Ped p in peds)
                    {
                        if (p == null) continue;
                        bool ok = false;
                        try { ok = p.Exists() && !p.IsDead; } catch { }
                        if (!ok) continue;
                        int h = 0;
                        try { h = p.Handle; } catch { }
                        if (h == 0) continue;
                        // Each living handle triggers at most one attack or knockout reaction
                        // until it is trimmed from the set.
                        if (attackedHandlesThisLife.Contains(h)) continue;
                        bool hurt = false;
                        try
                        {
                            hurt = Function.Call<bool>(
                                Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, p, player, true);
                        }
                        catch { }
                        if (!hurt) continue;
                        string gang = "";
                        try
                        {
                            var prof = PremiumNightlife.GetGangProfile(p);
                            if (prof != null) gang = prof.Name;
                            else { string cached; if (livingGangByHandle.TryGetValue(h, out cached)) gang = cached; }
                        }
                        catch { }
                        if (string.IsNullOrEmpty(gang)) continue;
                        string memberName = "";
                        try
                        {
                            var rec = RaldaLia.OtbCore.GetOrCreateRecord(p);
                            if (rec != null && !string.IsNullOrEmpty(rec.AssignedName))
                                memberName = rec.AssignedName;
                        }
                        catch { }

                        // Knocked out with bare hands = a beatdown, so the
                        // gang reads it as "got dropped, still alive" not
                        // "got killed."
                        bool knockedOut = false;
                        try
                        {
                            knockedOut = OtbKillMethod.IsKnockedOutAlive(p)
                                && PlayerDamageWasHands(p);
                        }
                        catch { }
                        // A knockout only counts when the ped is out but alive and has unarmed
                        // damage. Otherwise, any damage by the player is handled as an attack in
                        // the else branch.
                        if (knockedOut && !knockedOutHandlesThisLife.Contains(h))
                        {
                            PlayerBeatdownMember(gang, memberName);
                            string beatdownZone = "";
                            try
                            {
                                Vector3 bpos = p.Position;
                                beatdownZone = Function.Call<string>(
                                    Hash.GET_NAME_OF_ZONE,
                                    bpos.X, bpos.Y, bpos.Z);
                            }
                            catch { }
                            try { RaldaLia.OtbAdaptiveOppAI.RecordFight(gang, beatdownZone, RaldaLia.OtbAdaptiveOppAI.FightOutcome.Beatdown); }
                            catch { }
                            try { RaldaLia.OtbRepDimensions.Bump(RaldaLia.OtbRepDimensions.Axis.Respect, 3, "won a fade vs " + gang); }
                            catch { }
                            // The player is settling the feud IN PERSON — clear the arc
                            // if the grudge isn't too raw.
                            try { if (GetGrudge(gang) > -30) RaldaLia.OtbRivalArcs.SettleGang(gang); } catch { }
                            // Also feed Twitter so the beatdown is heard
                            // about, not just kills.
                            try
                            {
                                OtbTwitterFeed.OnGangBeatdown(gang, memberName, p);
                            }
                            catch { }
                            // EYEWITNESSES — any onlooker in the scene may post it.
                            try { OtbTwitterFeed.OnPlayerKnockoutWitnessed(gang, memberName, p, beatdownZone); }
                            catch { }
                            try { UI.Notify("~o~You knocked out a " + gang +
                                ".~s~ They lived. Word travels."); }
                            catch { }
                            knockedOutHandlesThisLife.Add(h);
                            // Also mark as "attacked" so the separate
                            // attack pass doesn't fire a second notify
                            attackedHandlesThisLife.Add(h);
                            if (knockedOutHandlesThisLife.Count > MAX_TRACK_HANDLES)
                            {
                                try
                                {
                                    var first = knockedOutHandlesThisLife.First();
                                    knockedOutHandlesThisLife.Remove(first);
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            PlayerAttackedMember(gang, memberName);

                            // PERSONAL consequence — if the player's damage on this victim
                            // wasn't bare hands and the victim is still alive, they make
                            // their own call: come after the player, or let it ride.
                            bool armedHit = false;
                            // An armed hit means no unarmed damage recorded and the ped is not
                            // dead. Survivors of unarmed non-knockout hits get the plain notify
                            // instead.
                            try { armedHit = PlayerDamageWasHands(p) == false && !OtbKillMethod.IsActuallyDead(p); }
                            catch { }
                            if (armedHit)
                            {
                                try { FireSurvivorReaction(gang, memberName, p); }
                                catch { }
                            }
                            else
                            {
                                try
                                {
                                    UI.Notify("~o~Faction grudge:~s~ jumped a " + gang +
                                        ". they'll remember.");
                                }
                                catch { }
                            }
                            attackedHandlesThisLife.Add(h);
                            if (attackedHandlesThisLife.Count > MAX_TRACK_HANDLES)
                            {
                                try
                                {
                                    var first = attackedHandlesThisLife.First();
                                    attackedHandlesThisLife.Remove(first);
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }

                // PASS 3: jacking detection. If the player's current
                // vehicle has a gang-affiliated driver in the seat,
                // call it a jack of that gang.
                try
                {
                    Vehicle playerVeh = null;
                    try { playerVeh = player.CurrentVehicle; }
                    catch { }
                    if (playerVeh != null && playerVeh.Exists())
                    {
                        int vh = playerVeh.Handle;
                        // Each vehicle the player drives is checked once, whether or not a gang
                        // driver is found, so returning to it later never counts as a second jack.
                        if (!jackedVehicleHandles.Contains(vh)
                            && Function.Call<Ped>(Hash.GET_PED_IN_VEHICLE_SEAT, playerVeh, -1) == player)
                        {
                            Ped prevDriver = null;
                            try
                            {
                                // The player now holds the driver seat. A nearby ped whose last
                                // vehicle is this one, and who is out of it, counts as robbed.
                                foreach (Ped q in peds)
                                {
                                    if (q == null || q == player || !q.Exists() || q.IsInVehicle(playerVeh)) continue;
                                    Vehicle lastVeh = Function.Call<Vehicle>(Hash.GET_VEHICLE_PED_IS_IN, q, true);
                                    if (lastVeh != null && lastVeh == playerVeh) { prevDriver = q; break; }
                                }
                            }
                            catch { }
                            if (prevDriver != null && prevDriver != player
                                && prevDriver.Exists())
                            {
                                int ph = 0;
                                try { ph = prevDriver.Handle; }
                                catch { }
                                string gang = "";
                                try
                                {
                                    var prof = PremiumNightlife.GetGangProfile(prevDriver);
                                    if (prof != null) gang = prof.Name;
                                    else { string c; if (livingGangByHandle.TryGetValue(ph, out c)) gang = c; }
                                }
                                catch { }
                                if (!string.IsNullOrEmpty(gang))
                                {
                                    string memberName = "";
                                    try
                                    {
                                        var rec = RaldaLia.OtbCore.GetOrCreateRecord(prevDriver);
                                        if (rec != null && !string.IsNullOrEmpty(rec.AssignedName))
                                            memberName = rec.AssignedName;
                                    }
                                    catch { }
                                    PlayerRobbedMember(gang, memberName);
                                    try
                                    {
                                        UI.Notify("~o~Faction grudge:~s~ jacked a " + gang +
                                            " ride. they peeped you.");
                                    }
                                    catch { }
                                }
                            }
                            // The handle is recorded even when no gang was found, so a vehicle
                            // later driven by a gang member is not reconsidered.
                            jackedVehicleHandles.Add(vh);
                            if (jackedVehicleHandles.Count > MAX_TRACK_HANDLES)
                            {
                                try
                                {
                                    var first = jackedVehicleHandles.First();
                                    jackedVehicleHandles.Remove(first);
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }

                // PASS 4: walk every cached ped and decide who's now a
                // corpse this tick. If the killer is the player and the
                // gang is in our profile lookup OR our livingGangByHandle
                // cache (= we saw this handle alive earlier with these
                // colors), we credit the grudge.
                foreach (Ped p in peds)
                {
                    if (p == null) continue;
                    bool exists = false;
                    try { exists = p.Exists(); }
                    catch { }
                    if (!exists) continue;
                    // Only bodies that are actually dead continue past here. Knocked-out peds were
                    // handled in pass 2.
                    if (!OtbKillMethod.IsActuallyDead(p)) continue;

                    int handle = 0;
                    try { handle = p.Handle; }
                    catch { }
                    if (handle == 0) continue;
                    // This keeps each body from being credited again on later ticks while it stays
                    // in the cache.
                    if (creditedKillHandles.Contains(handle)) continue;

                    bool killedByPlayer = false;
                    Vector3 bodyPos = Vector3.Zero;
                    try
                    {
                        int playerKilling = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, p);
                        killedByPlayer = (playerKilling == playerHandle);
                    }
                    catch { }

                    // If the death source is not the player, any damage the player ever did to the
                    // ped counts as a player kill.
                    if (!killedByPlayer)
                    {
                        try
                        {
                            bool dg = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY,
                                p, player, true);
                            if (dg) killedByPlayer = true;
                        }
                        catch { }
                    }

                    if (!killedByPlayer) continue;

                    try
                    {
                        bodyPos = p.Position;
                    }
                    catch { }

                    // Cache kill method BEFORE the crime chain so witness
                    // queue / Twitter / gossiping pick it up.
                    try
                    {
                        // The method is stashed before the reactions below, because
                        // QueueCaseForKill reads LastMethod.
                        RaldaLia.OtbKillMethod.StashLast(RaldaLia.OtbKillMethod.Classify(p));
                    }
                    catch { }

                    // Find the gang this victim represented. First
                    // by profile lookup (still wearing colors at
                    // death) then by cached memory (the handle was
                    // alive earlier this session and we recorded
                    // its gang).
                    try
                    {
                        PremiumNightlife.GangProfile profile = PremiumNightlife.GetGangProfile(p);
                        if (profile == null)
                        {
                            string cachedGang;
                            if (livingGangByHandle.TryGetValue(handle, out cachedGang)
                                && !string.IsNullOrEmpty(cachedGang))
                            {
                                // We KNOW this handle was a gang ped
                                // because we saw it alive earlier.
                                // Use the cached name.
                                profile = new PremiumNightlife.GangProfile
                                {
                                    Name = cachedGang
                                };
                            }
                        }

                        // Either way, drop the handle from the cache
                        // so a future handle reuse can't re-credit a
                        // dead body under the wrong gang name.
                        try { livingGangByHandle.Remove(handle); }
                        catch { }

                        if (profile != null)
                        {
                            string memberName = "";
                            try
                            {
                                var rec = RaldaLia.OtbCore.GetOrCreateRecord(p);
                                if (rec != null && !string.IsNullOrEmpty(rec.AssignedName))
                                    memberName = rec.AssignedName;
                            }
                            catch { }

                            // Was the cause of death bare hands? Then it's
                            // logged as a beatdown, not a kill.
                            bool wasFade = false;
                            try
                            {
                                // If the death weapon was unarmed, it is logged as a beatdown, not
                                // a kill, so none of the kill chain below runs.
                                wasFade = Function.Call<uint>(Hash.GET_PED_CAUSE_OF_DEATH, p) == (uint)WeaponHash.Unarmed;
                            }
                            catch { }
                            if (wasFade)
                            {
                                // Treat as a beatdown, not a kill.
                                if (!knockedOutHandlesThisLife.Contains(handle))
                                {
                                    knockedOutHandlesThisLife.Add(handle);
                                    try { PlayerBeatdownMember(profile.Name, memberName); }
                                    catch { }
                                    if (knockedOutHandlesThisLife.Count > MAX_TRACK_HANDLES)
                                    {
                                        try { knockedOutHandlesThisLife.Remove(knockedOutHandlesThisLife.First()); }
                                        catch { }
                                    }
                                    string beatZone = "";
                                    try
                                    {
                                        beatZone = Function.Call<string>(Hash.GET_NAME_OF_ZONE,
                                            bodyPos.X, bodyPos.Y, bodyPos.Z);
                                    }
                                    catch { }
                                    // Personal honor-code memory: they remember how it went down and where.
                                    try { RaldaLia.OtbAdaptiveOppAI.RecordFight(profile.Name, beatZone, RaldaLia.OtbAdaptiveOppAI.FightOutcome.Beatdown); }
                                    catch { }
                                    // Personal dimension: respect climbs on a hands-only fade.
                                    try { RaldaLia.OtbRepDimensions.Bump(RaldaLia.OtbRepDimensions.Axis.Respect, 3, "beat down " + profile.Name); }
                                    catch { }
                                    // A fade is already face-to-face respect — settle the feud if
                                    // the grudge isn't too raw.
                                    try { if (GetGrudge(profile.Name) > -30) RaldaLia.OtbRivalArcs.SettleGang(profile.Name); } catch { }
                                    try { OtbTwitterFeed.OnGangBeatdown(profile.Name, memberName, p); }
                                    catch { }
                                }
                                // Mark as counted so the body isn't credited again.
                                creditedKillHandles.Add(handle);
                                // This skips the shared credit at the bottom, so the body was
                                // marked credited just above.
                                continue;
                            }

                            // Real kill (armed or melee-causing-death) — full chain.
                            PlayerKilledMember(profile.Name, memberName);
                            // Personal honor-code memory: they also remember how YOU fought them.
                            try
                            {
                                string kZone = Function.Call<string>(Hash.GET_NAME_OF_ZONE,
                                    bodyPos.X, bodyPos.Y, bodyPos.Z);
                                RaldaLia.OtbAdaptiveOppAI.RecordFight(profile.Name, kZone, RaldaLia.OtbAdaptiveOppAI.FightOutcome.Kill);
                            }
                            catch { }
                            // PUBLIC TURF ACCOUNTING — every gang-affiliated kill
                            // counts toward the block takeover ledger.
                            try { RaldaLia.OtbBlockTakeover.NoteGangKill(profile.Name); }
                            catch { }
                            // GANG WAR — every gang-affiliated kill in this gang's zone
                            // pushes the war throne toward this faction.
                            try
                            {
                                string zoneName = Function.Call<string>(Hash.GET_NAME_OF_ZONE,
                                    bodyPos.X,
                                    bodyPos.Y,
                                    bodyPos.Z);
                                RaldaLia.OtbGangWar.NoteKillInZone(profile.Name, zoneName);
                            }
                            catch { }
                            try
                            {
                                RaldaLia.OtbPlayerClique.NoteRivalKill(profile.Name, memberName, p, false);
                            }
                            catch { }
                            try
                            {
                                UI.Notify("~r~Faction grudge:~s~ " + profile.Name + " just lost a member to you. They won't forget.");
                            }
                            catch { }
                            try
                            {
                                OtbStreetJustice.QueueRevenge(profile.Name, memberName);
                            }
                            catch { }
                            try
                            {
                                OtbDetectiveCases.QueueCaseForKill(
                                    bodyPos,
                                    RaldaLia.OtbKillMethod.ToCrimeKind(RaldaLia.OtbKillMethod.LastMethod, true),
                                    profile.Name, memberName);
                            }
                            catch { }
                            // Celebrate/mourn the specific homie the player just killed.
                            try
                            {
                                OtbHomiesHype.OnPlayerKill(profile.Name, memberName, "");
                            }
                            catch { }
                            // RIVAL ARC — maybe fire an escalating rivalry story.
                            try { OtbRivalArcs.NotifyPlayerKill(profile.Name); } catch { }
                            // LIVING BLOCK — the block reads the fresh murder.
                            try
                            {
                                string vfpL = "";
                                try { RaldaLia.OtbCore.NpcRecord victimRecL = RaldaLia.OtbCore.GetOrCreateRecord(p); if (victimRecL != null) vfpL = victimRecL.Fingerprint ?? ""; } catch { }
                                RaldaLia.OtbLivingBlock.NotifyKill(bodyPos, profile.Name, vfpL);
                            }
                            catch { }
                            // REPUTATION DIMENSIONS — you earn the gang's hate.
                            try { RaldaLia.OtbRepDimensions.OnGangKill(profile.Name); }
                            catch { }
                            // REACTIVE WORLD BUS — every downstream system can react to
                            // the kill without coupling to OtbFactionGrudges directly.
                            try
                            {
                                string victimFpG = "";
                                try { RaldaLia.OtbCore.NpcRecord victimRecF = RaldaLia.OtbCore.GetOrCreateRecord(p); if (victimRecF != null) victimFpG = victimRecF.Fingerprint ?? ""; } catch { }
                                RaldaLia.OtbEventBus.Publish(new RaldaLia.OtbEventBus.PlayerKill
                                {
                                    VictimGang = profile.Name ?? "",
                                    VictimName = memberName ?? "",
                                    VictimFingerprint = victimFpG,
                                    ScenePos = bodyPos,
                                    IsCivilian = false,
                                    IsCop = false,
                                    GameTime = Game.GameTime,
                                });
                            }
                            catch { }
                            // RIVAL ARC — if this victim was part of an arc, let it resolve.
                            try
                            {
                                string vfpK = "";
                                try { RaldaLia.OtbCore.NpcRecord vRecK = RaldaLia.OtbCore.GetOrCreateRecord(p); if (vRecK != null) vfpK = vRecK.Fingerprint ?? ""; } catch { }
                                RaldaLia.OtbRivalArcs.NotifyPedKilled(vfpK, memberName);
                            }
                            catch { }
                            // REACTIVE WITNESSES — bystanders who saw the kill
                            // roll their own reaction.
                            try
                            {
                                OtbWitnessRevenge.RegisterKillWitnesses(p, profile.Name, memberName);
                            }
                            catch { }
                            // OTB body count — private running tally.
                            try { OtbBodyCount.RegisterGangKill(profile.Name, memberName, p); }
                            catch { }
                            // A gang kill disperses the nearby crowd.
                            try { if (bodyPos != Vector3.Zero) RaldaLia.OtbPedRealism.DisperseCrowd(bodyPos, 30f); }
                            catch { }
                            // CAR SIGNATURE — bias this gang against the
                            // whip you just came in.
                            try
                            {
                                Vehicle pVeh = RaldaLia.OtbVehicleSignatures.GetCurrentPlayerVehicle();
                                if (pVeh != null)
                                {
                                    string sigNote = "we lost " + (string.IsNullOrEmpty(memberName) ? "a homie" : memberName)
                                                   + " — player did it from this ride";
                                    RaldaLia.OtbVehicleSignatures.RecordFactionSig(
                                        profile.Name, pVeh, sigNote);
                                }
                            }
                            catch { }
                        }
                        else
                        {
                            // No gang profile. Classify by relationship
                            // group: cop, ambient gang, or civilian.
                            bool isCivilian = true;
                            bool isCop = false;
                            bool wasGangPed = false;
                            string gangLabel = "";
                            try
                            {
                                int rG = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, p);
                                // Relationship groups are compared by their hashed names. The
                                // first match wins, and COP is checked before the gang groups.
                                int cG = Function.Call<int>(Hash.GET_HASH_KEY, "COP");
                                int hpG = Function.Call<int>(Hash.GET_HASH_KEY, "HATES_PLAYER");
                                int aBG = Function.Call<int>(Hash.GET_HASH_KEY, "AMBIENT_GANG_BALLAS");
                                int aFG = Function.Call<int>(Hash.GET_HASH_KEY, "AMBIENT_GANG_FAMILY");
                                int aLG = Function.Call<int>(Hash.GET_HASH_KEY, "AMBIENT_GANG_LOST");
                                int aMG = Function.Call<int>(Hash.GET_HASH_KEY, "AMBIENT_GANG_MEXICAN");
                                int aSG = Function.Call<int>(Hash.GET_HASH_KEY, "AMBIENT_GANG_SALVA");
                                int aHG = Function.Call<int>(Hash.GET_HASH_KEY, "AMBIENT_GANG_HILLBILLY");
                                if (rG == cG) { isCop = true; isCivilian = false; }
                                else if (rG == hpG) { wasGangPed = true; isCivilian = false;  gangLabel = "Unknown Opps"; }
                                else if (rG == aBG) { wasGangPed = true; isCivilian = false;  gangLabel = "Ballas"; }
                                else if (rG == aFG) { wasGangPed = true; isCivilian = false;  gangLabel = "Families"; }
                                else if (rG == aLG) { wasGangPed = true; isCivilian = false;  gangLabel = "The Lost MC"; }
                                else if (rG == aMG) { wasGangPed = true; isCivilian = false;  gangLabel = "Vagos"; }
                                else if (rG == aSG) { wasGangPed = true; isCivilian = false;  gangLabel = "Marabunta Grande"; }
                                else if (rG == aHG) { wasGangPed = true; isCivilian = false;  gangLabel = "Backcountry"; }
                                // If still civilian, double-check with a
                                // second native check.
                                if (isCivilian)
                                {
                                    // The extra check runs only when no group matched, and it can
                                    // only relabel the ped as "Unknown Opps".
                                    try
                                    {
                                        bool secA = Function.Call<bool>((Hash)0x4757F00BC6323CFE, p, 7);
                                        if (secA) { wasGangPed = true; isCivilian = false; gangLabel = "Unknown Opps"; }
                                    }
                                    catch { }
                                }
                                // Exactly one body-count register runs: cop, gang or civilian.
                                if (isCop)
                                {
                                    OtbBodyCount.RegisterCopKill(p);
                                }
                                else if (wasGangPed)
                                {
                                    OtbBodyCount.RegisterGangKill(gangLabel, "", p);
                                    // BLOCK TAKEOVER — anonymous hostile peds (no
                                    // OTB gang lock) feed the throne too.
                                    try { OtbBlockTakeover.NoteHostileKillInZone(); }
                                    catch { }
                                    // GANG WAR — hostile-style kills (non-faction-locked peds)
                                    // also count toward the gang war in this zone.
                                    try
                                    {
                                        string zoneName = Function.Call<string>(Hash.GET_NAME_OF_ZONE,
                                            bodyPos.X,
                                            bodyPos.Y,
                                            bodyPos.Z);
                                        RaldaLia.OtbGangWar.NoteKillInZone(gangLabel ?? "", zoneName);
                                    }
                                    catch { }
                                }
                                else
                                {
                                    OtbBodyCount.RegisterCivilianKill(p);
                                }
                            }
                            catch { }
                            try
                            {
                                // Gang-labelled peds in this branch change neither reputation
                                // counter.
                                if (isCivilian) RaldaLia.OtbRepDimensions.OnCivilianKill();
                                else if (isCop) RaldaLia.OtbRepDimensions.OnCopKill();
                            }
                            catch { }
                            // OTB Life Block — the unlabelled kill (or cop kill) still
                            // heats the block immediately.
                            try { RaldaLia.OtbLivingBlock.NotifyKill(bodyPos, "", ""); }
                            catch { }
                            // DETECTIVE CASE FILES — a civilian homicide becomes a case.
                            if (isCivilian)
                            {
                                try
                                {
                                    string civName = "";
                                    try { RaldaLia.OtbCore.NpcRecord civRec = RaldaLia.OtbCore.GetOrCreateRecord(p); if (civRec != null && !string.IsNullOrEmpty(civRec.AssignedName)) civName = civRec.AssignedName; } catch { }
                                    // Only civilians open a case here. Cop and ambient gang deaths
                                    // do not.
                                    RaldaLia.OtbDetectiveCases.QueueCaseForKill(bodyPos, "homicide", "", civName);
                                }
                                catch { }
                            }
                            try
                            {
                                OtbEventBus.Publish(new OtbEventBus.PlayerKill
                                {
                                    VictimGang = wasGangPed ? gangLabel : "",
                                    VictimName = "",
                                    VictimFingerprint = "",
                                    ScenePos = bodyPos,
                                    IsCivilian = isCivilian,
                                    IsCop = isCop,
                                    GameTime = Game.GameTime,
                                });
                            }
                            catch { }
                        }
                    }
                    catch { }

                    // Every body that reaches this point is credited, even when a step above
                    // failed. Beatdown bodies were already credited and left earlier.
                    creditedKillHandles.Add(handle);
                    if (creditedKillHandles.Count > MAX_CREDITED)
                    {
                        // Trim one handle so the set stays bounded during a long session.
                        try
                        {
                            // Only one handle is dropped per credit, so the set stays at about
                            // MAX_CREDITED. HashSet order is not specified, so which handle goes
                            // is not defined.
                            int victimHandle = creditedKillHandles.First();
                            creditedKillHandles.Remove(victimHandle);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
