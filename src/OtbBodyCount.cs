using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace RaldaLia
{
    // BODY COUNT.
    //
    // Owns the player's kill counters (gang / civilian / cop) and fans each
    // registered kill out to gossip / heat / radio / funerals / crime scenes /
    // TwitFace. Also builds the prompt context section used by OtbSoulSway and
    // OtbPremiumNightlife (BuildContextSection / InferPlayerClaimedGang).
    internal static class OtbBodyCount
    {
        // Per-gang kill counters keyed by gang name.
        private static readonly Dictionary<string, int> killsByGang =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static int civilianKills = 0;
        private static int copKills = 0;
        // Game time of the last kill registered against each gang.
        private static readonly Dictionary<string, int> lastKillAtByGang =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static bool Enabled = true;

        public static void Reset()
        {
            // The counters and the per-gang times are cleared together, so a gang can't keep a
            // last-kill time without a count.
            try
            {
                killsByGang.Clear();
                lastKillAtByGang.Clear();
                civilianKills = 0;
                copKills = 0;
            }
            catch { }
        }

        // Register a killing of someone tied to a known gang. Counter +1.
        public static void RegisterGangKill(string gangName, string victimName)
        {
            RegisterGangKill(gangName, victimName, null);
        }

        // Capture the cause for gang kills as well and fan it out to every
        // downstream consumer.
        public static void RegisterGangKill(string gangName, string victimName, Ped victimPed)
        {
            if (!Enabled) return;
            // A null or empty gang name counts nothing and fans nothing out. Use
            // RegisterCivilianKill for kills with no gang.
            if (string.IsNullOrEmpty(gangName)) return;
            try
            {
                // The method defaults to Unknown, so the counter and every notice below still run
                // even if classifying the ped throws or the ped is null.
                OtbKillMethod.Method method = OtbKillMethod.Method.Unknown;
                try
                {
                    method = OtbKillMethod.Classify(victimPed);
                    OtbKillMethod.StashLast(method);
                }
                catch { }

                // TryGetValue leaves cur at 0 for a gang seen for the first time, so the first
                // kill stores 1. The key comparison ignores case, so "Ballas" and "ballas" share
                // one counter.
                int cur;
                killsByGang.TryGetValue(gangName, out cur);
                killsByGang[gangName] = cur + 1;
                // This keeps the game time of the latest kill per gang. It is saved as the t
                // attribute in ToXml.
                lastKillAtByGang[gangName] = Game.GameTime;
                int total = killsByGang[gangName];

                try { OtbCrashTrail.Danger("BodyCount.gangKill", gangName + " total=" + total + " cause=" + OtbKillMethod.CauseLabel(method)); } catch { }

                try { OtbKilledPedRegistry.NoteKill(victimPed, gangName); }
                catch { }

                // HUD breadcrumb so the player sees the body count tick.
                try { UI.Notify("~r~Body count~s~: " + total + " " + gangName + (total == 1 ? "" : "s") + " down. ~o~Cause:~s~ " + OtbKillMethod.CauseLabel(method) + "."); } catch { }

                // TwitFace — use the enriched variant when we have a victim ped
                // so the report can include cause of death.
                try
                {
                    // The enriched feed post needs the ped for cause of death. Without it, the
                    // plain post gets only the name and total.
                    if (victimPed != null)
                        OtbTwitterFeed.OnBodyCountKillEnriched(gangName, total, victimName, victimPed);
                    else
                        OtbTwitterFeed.OnBodyCountKill(gangName, total, victimName);
                }
                catch { }

                // RADIO NEWS — every confirmed gang kill gets a slot
                // in the rotation.
                try
                {
                    var pk = LSL.player?.Character;
                    // With no player character, the position falls back to Vector3.Zero. The
                    // radio, funeral and scene calls still run, tied to that origin.
                    GTA.Math.Vector3 pp = pk != null ? pk.Position : GTA.Math.Vector3.Zero;
                    string zLbl = "";
                    try { zLbl = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pp) ?? ""; } catch { }
                    // Radio, funeral and crime scene share one try. If the radio or funeral call
                    // throws, the calls after it are skipped for this kill. The crime scene has
                    // its own inner guard.
                    OtbRadioNews.ReportGangKill(gangName, zLbl);
                    try { OtbHeadlines.NotifyGangAttack(gangName, zLbl); } catch { }

                    // FUNERAL — every gang kill queues a funeral tied to the
                    // victim's gang.
                    OtbFunerals.QueueFuneral(gangName, victimName, pp, zLbl);

                    // CRIME SCENE — every gang kill queues a crime scene.
                    try { OtbCrimeSceneManager.QueueScene(pp, zLbl, 2); }
                    catch { }
                }
                catch { }

                // VICTIM-GANG HEARTBEAT. Find an NPC who is in the victim's
                // gang and broadcast a "we putting in WORK" line via OtbGossip.
                // Candidates (see IsGangRecord):
                //   - NPC has GangAffiliationName set, OR
                //   - NPC's SoulArchetype is "GangYN"
                // An exact gang match wins; otherwise the first candidate is used.
                try
                {
                    string hypeLine =
                        "yo, that boy out here putting " + gangName + "s in the ground — that's "
                        + total + " on the set now";

                    OtbCore.NpcRecord pulled = null;
                    try
                    {
                        OtbCore.NpcRecord anyGang = null;
                        // One pass over the records. The first gang-like record is kept as a
                        // fallback, and an exact affiliation match ends the search early. If
                        // nobody qualifies, pulled stays null and nothing is broadcast.
                        foreach (var rec in OtbCore.AllNpcRecords())
                        {
                            // Records without an assigned name are skipped, so the gossip line
                            // always has a named speaker.
                            if (rec == null || string.IsNullOrEmpty(rec.AssignedName)) continue;
                            if (!IsGangRecord(rec)) continue;
                            if (anyGang == null) anyGang = rec;
                            // Exact gang match wins immediately.
                            if (!string.IsNullOrEmpty(rec.GangAffiliationName)
                                && string.Equals(rec.GangAffiliationName, gangName, StringComparison.OrdinalIgnoreCase))
                            {
                                pulled = rec;
                                break;
                            }
                        }
                        if (pulled == null) pulled = anyGang;
                    }
                    catch { pulled = null; }

                    if (pulled != null)
                    {
                        try { OtbGossip.BroadcastEvent(pulled, hypeLine, 4, true); }
                        catch { }
                    }
                }
                catch { }

                // When the player's claimed gang differs from the victim's gang,
                // bump the grudge of the player's gang by +3.
                try
                {
                    string playerGang = InferPlayerClaimedGang();
                    // Nothing happens when no gang is claimed or the player hit their own gang.
                    // Only a kill on a different gang raises the player's gang grudge.
                    if (!string.IsNullOrEmpty(playerGang)
                        && !string.Equals(playerGang, gangName, StringComparison.OrdinalIgnoreCase))
                    {
                        try { OtbFactionGrudges.AdjustGrudge(playerGang, +3); }
                        catch { }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("BodyCount.gang.ex", ex.Message); } catch { }
            }
        }

        public static void RegisterCivilianKill()
        {
            RegisterCivilianKill(null);
        }

        public static void RegisterCivilianKill(Ped victimPed)
        {
            if (!Enabled) return;
            try
            {
                OtbKillMethod.Method method = OtbKillMethod.Method.Unknown;
                try
                {
                    method = OtbKillMethod.Classify(victimPed);
                    OtbKillMethod.StashLast(method);
                }
                catch { }

                // The counter goes up before any notice, so the notice, feed and log all show the
                // new total. For example, the first kill reads "body #1".
                civilianKills++;
                try { OtbCrashTrail.Log("BodyCount.civ", "total=" + civilianKills + " method=" + method + " cause=" + OtbKillMethod.CauseLabel(method)); } catch { }

                try { UI.Notify("~r~Civilian killed~s~: body #" + civilianKills + ". ~o~Cause:~s~ " + OtbKillMethod.CauseLabel(method) + "."); } catch { }

                try { OtbTwitterFeed.OnCivilianKillEnriched(civilianKills, victimPed); }
                catch { }

                // Record the specific ped that just died.
                try { OtbKilledPedRegistry.NoteKill(victimPed, ""); }
                catch { }

                // CRIME SCENE — civilian kill.
                try
                {
                    var pk = LSL.player?.Character;
                    GTA.Math.Vector3 pp = pk != null ? pk.Position : GTA.Math.Vector3.Zero;
                    string zLbl = "";
                    try { zLbl = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pp) ?? ""; } catch { }
                    OtbCrimeSceneManager.QueueScene(pp, zLbl, 1);
                    try { OtbRadioNews.ReportCivilianKill(zLbl); } catch { }
                } catch { }
            }
            catch { }
        }

        public static void RegisterCopKill()
        {
            RegisterCopKill(null);
        }

        public static void RegisterCopKill(Ped victimPed)
        {
            if (!Enabled) return;
            try
            {
                OtbKillMethod.Method method = OtbKillMethod.Method.Unknown;
                try
                {
                    method = OtbKillMethod.Classify(victimPed);
                    OtbKillMethod.StashLast(method);
                }
                catch { }

                copKills++;
                try { OtbCrashTrail.Danger("BodyCount.cop", "total=" + copKills + " method=" + method + " cause=" + OtbKillMethod.CauseLabel(method)); } catch { }

                try { UI.Notify("~r~Officer down~s~: #" + copKills + ". ~o~Cause:~s~ " + OtbKillMethod.CauseLabel(method) + "."); } catch { }

                try { OtbTwitterFeed.OnCopKillEnriched(copKills, victimPed); }
                catch { }

                // Record the specific ped that just died.
                try { OtbKilledPedRegistry.NoteKill(victimPed, "Law Enforcement"); }
                catch { }

                // Federal escalation trigger.
                try { OtbFederalEscalation.OnCopKilled(); }
                catch { }

                // FUNERAL — cop deaths get their own funeral.
                try
                {
                    var pk = LSL.player?.Character;
                    GTA.Math.Vector3 pp = pk != null ? pk.Position : GTA.Math.Vector3.Zero;
                    string zLbl = "";
                    try { zLbl = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pp) ?? ""; } catch { }
                    string deadName = "";
                    // If the ped is missing or has no record, the cop funeral gets an empty name.
                    // GetOrCreateRecord may create a record for the dead ped.
                    try { deadName = victimPed != null ? (OtbCore.GetOrCreateRecord(victimPed)?.AssignedName ?? "") : ""; } catch { }
                    OtbFunerals.QueueCopFuneral(deadName, pp, zLbl);

                    // CRIME SCENE — cop death is the heaviest.
                    try { OtbCrimeSceneManager.QueueScene(pp, zLbl, 3); }
                    catch { }
                }
                catch { }
            }
            catch { }
        }

        // ----- Read-side accessors ---------------------------------------

        public static int GetCountForGang(string gangName)
        {
            // Null and empty names read as 0 without a lookup, because a null key would throw.
            if (string.IsNullOrEmpty(gangName)) return 0;
            int v;
            killsByGang.TryGetValue(gangName, out v);
            return v;
        }

        public static int TotalGangKills
        {
            get
            {
                int total = 0;
                // This sums every gang counter. It is called on each context build, so it costs
                // one pass over the gangs.
                try { foreach (int v in killsByGang.Values) total += v; } catch { }
                return total;
            }
        }

        public static int CivilianKills { get { return civilianKills; } }
        public static int CopKills { get { return copKills; } }

        // ----- Player gang inference -------------------------------------
        //
        // Uses the manually chosen gang when set; otherwise picks the faction
        // with the highest positive grudge value. Returns "" when none has
        // one, so callers can skip the rival-gang flavour.

        public static string InferPlayerClaimedGang()
        {
            try
            {
                // Honor the interactive planner's choice first.
                try
                {
                    // The manual faction is returned as it is, even if it is empty. Callers treat
                    // "" as meaning the player has no claimed gang.
                    if (OtbPlayerGang.IsManuallySet) return OtbPlayerGang.PlayerUmbrellaFaction;
                }
                catch { }
                // This list order is the tie-break. A faction that is not in the list can only be
                // returned through the manual choice above.
                string[] ordered = new[] { "Families", "Ballas", "Vagos", "Marabunta", "Lost", "Aztecas" };
                string best = "";
                int bestRep = 0;
                foreach (string f in ordered)
                {
                    int g = 0;
                    try { g = OtbFactionGrudges.GetGrudge(f); } catch { }
                    // Positive values only.
                    if (g > bestRep) { bestRep = g; best = f; }
                }
                return best;
            }
            catch { return ""; }
        }

        public static string InferPlayerSetName()
        {
            try
            {
                if (OtbPlayerGang.IsManuallySet && !string.IsNullOrEmpty(OtbPlayerGang.PlayerSetName))
                    return OtbPlayerGang.PlayerSetName;
            }
            catch { }
            return "";
        }

        // ----- Prompt context section ------------------------------------
        //
        // Called by OtbSoulSway / OtbPremiumNightlife when the soul prompt is
        // being built for an NPC. Returns either a "your kills → their guy"
        // flavour section (if the NPC's faction matches the player's claimed
        // set), a "you've been killing our set" section (if the player has
        // bodies tied to the NPC's faction), or a general rumor section when
        // the player has enough bodies overall. Otherwise empty.
        public static string BuildContextSection(Ped target)
        {
            if (!Enabled) return "";
            if (target == null) return "";
            try
            {
                string npcGang = "";
                try
                {
                    var prof = PremiumNightlife.GetGangProfile(target);
                    if (prof != null) npcGang = prof.Name;
                }
                catch { }
                // Only peds with a gang profile get any section, so the rumor case C never reaches
                // non-gang NPCs.
                if (string.IsNullOrEmpty(npcGang)) return "";

                string playerGang = InferPlayerClaimedGang();
                int killsOnThem = GetCountForGang(npcGang);
                int killsTotal = TotalGangKills;

                // Case A — we're talking to OUR OWN GUY and they know we've
                // been putting in work.
                if (!string.IsNullOrEmpty(playerGang)
                    && string.Equals(playerGang, npcGang, StringComparison.OrdinalIgnoreCase))
                {
                    string setName = InferPlayerSetName();
                    string setLabel = string.IsNullOrEmpty(setName) ? npcGang : (setName + " — under " + npcGang);

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine();
                    sb.AppendLine("=== STREET REP — YOUR HOMIE ON A KILLING SPREE ===");
                    sb.AppendLine("This player is rolling with YOUR set (" + setLabel + "). Word's out on the block — they've been putting in WORK:");
                    AppendBreakdown(sb);
                    sb.AppendLine("- HOW TO ACT: lean into the respect. You'd dap them up before saying anything. Reference a specific kill if it makes sense. They EARNED their stripes the hard way. Address them like a brother who's been eating.");
                    if (!string.IsNullOrEmpty(setName))
                        sb.AppendLine("- The player explicitly reps " + setName + ". Reference THAT set name (or its short tag) -- not the generic faction. They want you to know they're " + setName + ".");
                    // The opener names Vagos whenever the player has any kills on the NPC's own
                    // gang, whichever gang that is. Otherwise it says "opps".
                    sb.AppendLine("- Sample openers: 'on God twin, the streets been talking, you out here doing it for the set', 'I heard you popped them " + (killsOnThem > 0 ? "Vagos boys" : "opps") + " last week, that's family', 'salute, you bigger than rap right now'");
                    sb.AppendLine("=== END STREET REP ===");
                    return sb.ToString();
                }

                // Case B — we're talking to a rival faction member AND the
                // player has bodies on that faction. Make the hostility
                // personal.
                if (killsOnThem > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine();
                    sb.AppendLine("=== STREET INTEL — THIS PLAYER HAS BODIES ON YOUR SET ===");
                    // Tiers: 1–2 kills is "put work in", 3–4 is "hunting us", and 5 or more is
                    // "one-man war".
                    sb.AppendLine("Word's been spreading. This player has " + killsOnThem + " confirmed kill" + (killsOnThem == 1 ? "" : "s") + " against " + npcGang + ". " + (killsOnThem >= 5 ? "They're a one-man war on the set." : killsOnThem >= 3 ? "They've been hunting us." : "They've put work in on us recently."));
                    sb.AppendLine("- HOW TO ACT: This is on top of the faction grudge. You're not just hostile, you're SPECIFICALLY hunting THIS PLAYER. Reference the kill count if you've heard about it. 'I know who you is, you the cat that smoked X of our boys'.");
                    sb.AppendLine("- If grudge isn't already MAX, this should push you into 'pull a weapon, no negotiation' territory.");
                    sb.AppendLine("=== END STREET INTEL ===");
                    return sb.ToString();
                }

                // Case C — the player has bodies, but not on this NPC's set.
                // Note it as street news but don't escalate hard.
                if (killsTotal >= 3)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine();
                    sb.AppendLine("=== STREET RUMOR ===");
                    sb.AppendLine("Word travels — this player has " + killsTotal + " known bodies on various sets (not yours). They're known. Most folks step lighter around them.");
                    sb.AppendLine("- HOW TO ACT: respectful caution. Don't disrespect them — they're not on YOUR set's bad side but you've heard the rep.");
                    sb.AppendLine("=== END STREET RUMOR ===");
                    return sb.ToString();
                }
            }
            catch { }
            return "";
        }

        private static void AppendBreakdown(StringBuilder sb)
        {
            try
            {
                foreach (var kv in killsByGang)
                {
                    // Only positive counters are listed. Civilian and cop lines are added only
                    // when they are non-zero, so a player with no kills adds just the header and
                    // the guidance lines.
                    if (kv.Value <= 0) continue;
                    sb.AppendLine("- " + kv.Key + " bodies: " + kv.Value);
                }
                if (civilianKills > 0) sb.AppendLine("- Civilian bodies: " + civilianKills);
                if (copKills > 0) sb.AppendLine("- Cop bodies: " + copKills + " (LSPD has a file open but no evidence)");
            }
            catch { }
        }

        // Identifies "is this NPC usually on the gang?" — relaxed criteria:
        //   - GangAffiliationName set, OR
        //   - SoulArchetype is "GangYN"
        private static bool IsGangRecord(OtbCore.NpcRecord r)
        {
            if (r == null) return false;
            try
            {
                if (!string.IsNullOrEmpty(r.GangAffiliationName)) return true;
                // Name matching ignores case, the same as the gang counters.
                if (string.Equals(r.SoulArchetype, "GangYN", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch { return false; }
        }

        // ----- Persistence ------------------------------------------------

        public static XElement ToXml()
        {
            // Civilian and cop totals are always written, even at zero, so FromXml can read them
            // without checking whether they are present.
            XElement x = new XElement("BodyCount",
                new XAttribute("civ", civilianKills),
                new XAttribute("cop", copKills));
            try
            {
                foreach (var kv in killsByGang)
                {
                    // Gangs at zero or below are not written, so a load can never bring back a
                    // zero entry. The t attribute is 0 when no time was recorded for that gang.
                    if (kv.Value <= 0) continue;
                    int lastAt;
                    x.Add(new XElement("G",
                        new XAttribute("n", kv.Key ?? ""),
                        new XAttribute("k", kv.Value),
                        new XAttribute("t", lastKillAtByGang.TryGetValue(kv.Key, out lastAt) ? lastAt : 0)));
                }
            }
            catch { }
            return x;
        }

        public static void FromXml(XElement x)
        {
            // Counters are cleared before the null check, so loading a null element leaves the
            // tally at zero instead of keeping the previous session's numbers.
            killsByGang.Clear();
            lastKillAtByGang.Clear();
            civilianKills = 0;
            copKills = 0;
            if (x == null) return;
            try
            {
                // A missing or empty attribute falls back to 0 through the nullable cast. A
                // present but non-numeric value throws, and the catch then leaves the counters
                // that were already read in place. That can be a partial restore.
                civilianKills = (int?)x.Attribute("civ") ?? 0;
                copKills = (int?)x.Attribute("cop") ?? 0;
                foreach (XElement el in x.Elements("G"))
                {
                    string name = (string)el.Attribute("n") ?? "";
                    int k = (int?)el.Attribute("k") ?? 0;
                    int t = (int?)el.Attribute("t") ?? 0;
                    if (string.IsNullOrEmpty(name)) continue;
                    // A blank or missing name is skipped, so a name never maps to an unnamed
                    // bucket; a repeated name overwrites the earlier entry, so the last G element
                    // wins.
                    killsByGang[name] = k;
                    lastKillAtByGang[name] = t;
                }
            }
            catch { }
        }
    }
}
