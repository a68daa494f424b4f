using System;
using System.Collections.Generic;
using System.Linq;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// SOCIAL FAMILIARITY — peds talk about what they've heard.
    ///
    /// When an NPC commits a memorable event (sold a bag to a dealer, litted
    /// a bloc corner during a beef, killed a rival, lost a fight to a cop,
    /// bought a gun, ran from a store), that event gets a gossip phrase
    /// attached. Known NPC records that are socially relevant to the source
    /// (same archetype / gender / first-seen zone / home zone) record
    /// "yeah I heard [name] did X..." in their context.
    ///
    /// When the player finally meets one of those witnesses and presses E,
    /// their LLM has the source name + event in their system prompt. The
    /// converse opens with "yo, [source] told me you did X" / "so you the
    /// one [source] was talking about?" — the recognition lands.
    ///
    /// SAVE-PERSISTABLE:
    ///   ToXml() / FromXml() serialize the gossipByFingerprint dictionary
    ///   so the social grid can survive save+restart.
    ///
    /// NON-BIASED — works the same regardless of which crew / zone /
    /// archetype the source is from. A Ballas hustler's fight gets
    /// gossiped to a Sideshow junkie witness as readily as to a Ballas
    /// crew-mate.
    /// </summary>
    internal static class OtbGossip
    {
        /// <summary>
        /// Checked by BroadcastEvent and BuildContextSection; FromXml and ToXml ignore it.
        /// </summary>
        public static bool Enabled = true;

        // gossipByFingerprint: witness's fingerprint -> list of pending gossip
        // entries the witness has heard from peers. We cap per-witness count
        // so a 30-NPC fight doesn't flood one ped's context.
        private static readonly Dictionary<string, List<GossipEntry>> gossipByFingerprint
            = new Dictionary<string, List<GossipEntry>>(StringComparer.Ordinal);

        internal sealed class GossipEntry
        {
            public string SourceFingerprint;
            public string SourceName;
            public string EventText;
            /// <summary>
            /// Drives both eviction (lowest goes first) and display order (highest shown first).
            /// </summary>
            public int Severity;       // 1=minor, 2=moderate, 3=notable, 4=rare/legendary
            /// <summary>
            /// Game.GameTime in milliseconds; saved raw and moved onto the current clock on load.
            /// </summary>
            public int GameTimeReceived;
        }

        private const int MAX_GOSSIP_PER_RECEIVER = 8;
        private const int MAX_BROADCAST_TARGETS = 10;
        /// <summary>
        /// Measured in GameTime milliseconds: 30 × 24 × 60 × 1000 = 43,200,000.
        /// </summary>
        private const int MAX_GOSSIP_DAYS_OLD = 30;     // gossip older than 30 days of game time gets dropped

        // ----- BROADCAST EVENT -----
        // Called once, when someone commits the event. We scan all known
        // NPC records and gossip to up to MAX_BROADCAST_TARGETS witnesses
        // that pass the SocialRelevance filter.
        public static void BroadcastEvent(OtbCore.NpcRecord sourceRec, string gossipPhrase, int severity, bool streetPolitics = false)
        {
            if (!Enabled) return;
            if (sourceRec == null) return;
            if (string.IsNullOrWhiteSpace(gossipPhrase)) return;
            try
            {
                string sourceName = string.IsNullOrEmpty(sourceRec.AssignedName) ? "somebody" : sourceRec.AssignedName;
                // Every entry from one broadcast shares this timestamp.
                int now = Game.GameTime;
                // Scan persistent records, not the runtime SpawnedPeds list.
                var potentialWitnesses = OtbCore.AllNpcRecords();
                if (potentialWitnesses == null) return;
                int passed = 0;
                foreach (var witness in potentialWitnesses)
                {
                    if (witness == null) continue;
                    // The source never gossips to itself about its own event.
                    if (witness.Fingerprint == sourceRec.Fingerprint) continue;
                    int score = SocialRelevance(sourceRec, witness, streetPolitics);
                    if (score <= 0) continue;
                    var entry = new GossipEntry
                    {
                        SourceFingerprint = sourceRec.Fingerprint,
                        SourceName = sourceName,
                        EventText = gossipPhrase,
                        Severity = severity,
                        GameTimeReceived = now
                    };
                    List<GossipEntry> bag;
                    if (!gossipByFingerprint.TryGetValue(witness.Fingerprint, out bag))
                    {
                        bag = new List<GossipEntry>();
                        gossipByFingerprint[witness.Fingerprint] = bag;
                    }
                    // The entry is added before the cap check; a new low-severity entry can be
                    // evicted right away.
                    bag.Add(entry);
                    // Cap per-witness gossip count — keep the lowest-severity
                    // entries dropped first if we're over cap.
                    if (bag.Count > MAX_GOSSIP_PER_RECEIVER)
                    {
                        // Sorts the stored list in place; display order does not depend on it,
                        // since BuildContextSection re-orders.
                        bag.Sort((a, b) =>
                        {
                            // Sort by severity ASC (low first), break ties by age (oldest first)
                            int c = a.Severity.CompareTo(b.Severity);
                            if (c != 0) return c;
                            return a.GameTimeReceived.CompareTo(b.GameTimeReceived);
                        });
                        // Only one entry is removed, which holds the cap at 8 because each add
                        // goes over it by at most one.
                        bag.RemoveAt(0);
                    }
                    passed++;

                    // Only witnesses that passed count toward the 10; the self-skip and zero-score
                    // skips do not.
                    if (passed >= MAX_BROADCAST_TARGETS) break;
                }
            }
            catch { }
        }

        // ----- BUILD A CONTEXT SECTION FROM GOSSIP -----
        // Pulls up to 4 gossip entries (highest severity, then most recent)
        // and formats them as readable lines that the LLM can weave into
        // one bit of recognition.
        public static string BuildContextSection(OtbCore.NpcRecord rec)
        {
            try
            {
                if (!Enabled) return "";
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return "";
                List<GossipEntry> bag;
                if (!gossipByFingerprint.TryGetValue(rec.Fingerprint, out bag)) return "";
                if (bag == null || bag.Count == 0) return "";

                int now = Game.GameTime;
                // Old entries are pruned only when a context is built, not at broadcast or save
                // time.
                int cutoff = now - (MAX_GOSSIP_DAYS_OLD * 24 * 60 * 1000);
                bag.RemoveAll(g => g.GameTimeReceived < cutoff);
                // The key is removed once the bag is empty, so saves do not hold empty witnesses.
                if (bag.Count == 0) { gossipByFingerprint.Remove(rec.Fingerprint); return ""; }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== STREET TALK YOU HEARD ABOUT THIS PLAYER ===");
                sb.AppendLine("You haven't met this player personally yet — but you've HEARD about them through the grapevine. Open the conversation with recognition, like you've been waiting for them to show up. Drop the source's name naturally — \"yo, [source] told me about you\" / \"so you the one [source] been talkin about?\" Don't recite the gossip list verbatim — reference ONE specific thing.");
                sb.AppendLine();

                // Shows at most 4 entries: highest severity first, newest first within a severity.
                var recent = bag.OrderByDescending(g => g.Severity)
                                .ThenByDescending(g => g.GameTimeReceived)
                                .Take(4);
                foreach (var g in recent)
                {
                    string when = FormatRelative(now - g.GameTimeReceived);
                    sb.AppendLine("- " + g.SourceName + " told you " + when + ": \"" + g.EventText + "\"");
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        // ----- ARCHETYPE FILTER -----
        // IsStreetArchetype() whitelist — the kinds of NPCs a gang or
        // junkie or hustler would actually tell each other about over a
        // beef. Used by SocialRelevance when streetPolitics is set.
        private static bool IsStreetArchetype(OtbCore.NpcRecord rec)
        {
            try
            {
                if (rec == null) return false;
                string a = (rec.SoulArchetype ?? "").Trim();
                if (a.Length == 0) return false;
                // Exact match after trimming, and case-sensitive.
                return a == "GangYN" || a == "Hustler" || a == "Junkie"
                    || a == "SexWorker" || a == "BlockBoss";
            }
            catch { return false; }
        }

        // ----- RELEVANCE FILTER -----
        // Returns 0 if candidate isn't gossip-relevant to source, else
        // a relevance score. Used to gate who hears about an event.
        // Scoring: same archetype +2, same gender +1, same first-seen
        // zone +3, same home zone +2; a score of 3 or more counts.
        // streetPolitics=true tightens the rule: only street-class
        // archetypes (gang/hustler/junkie/sex worker/block boss) count.
        private static int SocialRelevance(OtbCore.NpcRecord source, OtbCore.NpcRecord candidate, bool streetPolitics = false)
        {
            try
            {
                // With street politics on, a non-street candidate is rejected before any scoring.
                if (streetPolitics && !IsStreetArchetype(candidate)) return 0;
                int score = 0;
                // An empty source archetype never matches, even against an empty candidate, and
                // the same holds for gender and zones.
                bool sameArchetype = !string.IsNullOrEmpty(source.SoulArchetype)
                    && source.SoulArchetype == candidate.SoulArchetype;
                if (sameArchetype)
                {
                    score += 2;
                }
                if (!string.IsNullOrEmpty(source.Gender) && source.Gender == candidate.Gender)
                {
                    score += 1;
                }
                // Same first-seen zone = they were both first noticed in the
                // same neighborhood.
                string srcZone = (source.FirstSeenZone ?? "").ToLowerInvariant();
                // Zones are compared without regard to case, unlike archetype and gender.
                string candZone = (candidate.FirstSeenZone ?? "").ToLowerInvariant();
                if (!string.IsNullOrEmpty(srcZone) && srcZone == candZone)
                {
                    score += 3;
                }
                // Or they both CALL the same zone home.
                string srcHome = (source.HomeSpotZone ?? "").ToLowerInvariant();
                string candHome = (candidate.HomeSpotZone ?? "").ToLowerInvariant();
                if (!string.IsNullOrEmpty(srcHome) && srcHome == candHome)
                {
                    score += 2;
                }
                // Examples: same archetype plus same gender is 3 and passes; same home zone alone
                // is 2 and fails; same first-seen zone alone is 3 and passes.
                return score >= 3 ? score : 0;
            }
            catch { return 0; }
        }

        // ----- RELATIVE TIME FORMATTER -----
        private static string FormatRelative(int diffMs)
        {
            try
            {
                // Truncates downward: 119,999 ms gives "1 min ago", and a negative difference
                // gives "just now".
                if (diffMs < 60 * 1000) return "just now";
                int mins = diffMs / (60 * 1000);
                if (mins < 60) return mins + " min ago";
                int hours = mins / 60;
                if (hours < 24) return hours + (hours == 1 ? " hour ago" : " hours ago");
                int days = hours / 24;
                return days + (days == 1 ? " day ago" : " days ago");
            }
            catch { return "earlier"; }
        }

        // ----- SAVE-LOAD HOOKS -----

        public static System.Xml.Linq.XElement ToXml()
        {
            var root = new System.Xml.Linq.XElement("Gossip");
            try
            {
                foreach (var kvp in gossipByFingerprint)
                {
                    // Empty bags are left out, so a round trip does not create them.
                    if (kvp.Value == null || kvp.Value.Count == 0) continue;
                    var recEl = new System.Xml.Linq.XElement("R",
                        new System.Xml.Linq.XAttribute("fp", kvp.Key));
                    foreach (var g in kvp.Value)
                    {
                        recEl.Add(new System.Xml.Linq.XElement("G",
                            new System.Xml.Linq.XAttribute("sfp", g.SourceFingerprint ?? ""),
                            new System.Xml.Linq.XAttribute("sn", g.SourceName ?? ""),
                            new System.Xml.Linq.XAttribute("ev", g.EventText ?? ""),
                            new System.Xml.Linq.XAttribute("sv", g.Severity),
                            new System.Xml.Linq.XAttribute("gt", g.GameTimeReceived)));
                    }
                    root.Add(recEl);
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(System.Xml.Linq.XElement x)
        {
            // Cleared before the null check, so loading a save with no Gossip element wipes gossip
            // that is in memory.
            gossipByFingerprint.Clear();
            if (x == null) return;
            try
            {
                foreach (var recEl in x.Elements("R"))
                {
                    string fp = (string)recEl.Attribute("fp") ?? "";
                    // Records with no fingerprint are dropped, since they could not be looked up.
                    if (string.IsNullOrEmpty(fp)) continue;
                    var list = new List<GossipEntry>();
                    foreach (var g in recEl.Elements("G"))
                    {
                        list.Add(new GossipEntry
                        {
                            SourceFingerprint = (string)g.Attribute("sfp") ?? "",
                            SourceName = (string)g.Attribute("sn") ?? "",
                            EventText = (string)g.Attribute("ev") ?? "",
                            Severity = (int?)g.Attribute("sv") ?? 0,
                            GameTimeReceived = (int?)g.Attribute("gt") ?? 0
                        });
                    }
                    // Loaded bags are not capped or pruned here, so an edited save can hold more
                    // than 8 until the next broadcast.
                    if (list.Count > 0) gossipByFingerprint[fp] = list;
                }
                // Times from an earlier session's clock are shifted back so the newest lands on
                // now and relative ages are kept, letting old gossip expire.
                int now = Game.GameTime;
                int newest = gossipByFingerprint.Values.SelectMany(l => l).Select(g => g.GameTimeReceived).DefaultIfEmpty(now).Max();
                if (newest > now) foreach (var g in gossipByFingerprint.Values.SelectMany(l => l)) g.GameTimeReceived += now - newest;
            }
            catch { }
        }
    }
}
