/*
 * Simulates off-screen life for cached NPC records on a throttled cadence. OnTick lets at most one
 * pass through per minute of system tick time, and counts the passes. Each pass runs the personal
 * sweep. Every fifth pass also sends a faction rumor to some GangYN records, and every tenth pass
 * sends a block rumor to some records that share one first-seen zone. All three steps read their
 * own copy of OtbCore.AllNpcRecords and write through OtbCore.DriftMoodTowardBaseline and
 * OtbSouls.AppendEvent. Exceptions are caught at nearly every step, so one failing record or call
 * does not end the rest of the pass.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Living-world background loop. Two layers:
    /// 
    /// PERSONAL — picks a slice of cached NpcRecords per tick, drifts Mood toward
    /// Baseline, and occasionally appends a small archetype-flavored event line
    /// to a known person.
    /// 
    /// FACTION — every 5 ticks, picks a faction and emits a generic
    /// "territory move" line onto gang records. Every 10 ticks a block-level
    /// line goes to records first seen in one zone.
    /// </summary>
    internal static class OtbBackgroundLife
    {
        /// <summary>
        /// When false, OnTick returns before it touches the timestamp or the counter, so turning it
        /// back on resumes the same faction and hood schedule.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Measured against Environment.TickCount, which is real elapsed milliseconds. The
        /// five-minute recency check in SweepPedEvents uses game time instead.
        /// </summary>
        private const int TICK_INTERVAL_MS = 60000;            // minimum milliseconds between ticks
        /// <summary>
        /// With 100 cached records, each pass visits 30 of them after the shuffle. With 12 records,
        /// all 12 are visited.
        /// </summary>
        private const int RECORDS_PER_TICK = 30;               // walk at most this many per pass
        /// <summary>
        /// Compared against rng.Next(0, 100), which yields 0 to 99, so only the values 0 to 3 pass:
        /// 4 chances in 100.
        /// </summary>
        private const int EVENT_CHANCE_PERCENT = 4;            // 4% per visited record per tick
        /// <summary>
        /// The counter is incremented before the modulo check, so the first faction roll comes on
        /// pass 5. That is at least four minutes after the first pass, because the first pass runs
        /// at once.
        /// </summary>
        private const int FACTION_EVENT_EVERY_N_TICKS = 5;
        /// <summary>
        /// Pass 10 and its multiples satisfy both schedules, so those passes roll a faction event
        /// and then a hood event.
        /// </summary>
        private const int HOOD_EVENT_EVERY_N_TICKS = 10;       // bigger ambient move

        /// <summary>
        /// Zero means no pass has run yet. If a pass happens to store a tick count of exactly 0,
        /// the next call also treats it as never run and goes through at once.
        /// </summary>
        private static int lastTickAtMs = 0;
        /// <summary>
        /// Used only for the modulo schedules. It grows by one per pass.
        /// </summary>
        private static int tickCounter = 0;
        /// <summary>
        /// A single generator shared by the shuffle, every roll and every pick, created once so
        /// that passes continue one sequence instead of reseeding.
        /// </summary>
        private static readonly Random rng = new Random();

        public static void OnTick()
        {
            // Checked before the interval gate, so calls made while disabled use up no interval.
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Integer subtraction keeps the interval correct when TickCount wraps negative.
                // Because lastTickAtMs starts at 0 (never run), the first pass runs at once.
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                // Stored before any work runs, so a pass that throws part-way still waits a full
                // minute before the next one.
                lastTickAtMs = now;
                tickCounter++;

                // The sweep always runs first. The faction and hood rolls then take fresh copies
                // of the records, so the sweep's shuffle does not affect them.
                SweepPedEvents();
                if (tickCounter % FACTION_EVENT_EVERY_N_TICKS == 0)
                {
                    // Wrapped in its own try, so a failure here does not skip the hood roll that
                    // follows.
                    try { RollFactionEvent(); } catch { }
                }
                if (tickCounter % HOOD_EVENT_EVERY_N_TICKS == 0)
                {
                    try { RollHoodEvent(); } catch { }
                }
            }
            catch { }
        }

        // ----------------- Ped sweep -----------------

        private static void SweepPedEvents()
        {
            // Copying into a new list lets the shuffle reorder the copy and leave the collection
            // returned by OtbCore as it was.
            List<OtbCore.NpcRecord> cache = null;
            try { cache = new List<OtbCore.NpcRecord>(OtbCore.AllNpcRecords()); } catch { }
            // The list is null when enumerating the records threw, and empty when there are none.
            // Either way the pass does no mood drift.
            if (cache == null || cache.Count == 0) return;

            // Shuffle so different ticks see different records.
            Shuffle(cache, rng);
            // Because the list was just shuffled, taking the first entries gives a random sample
            // without repeats.
            int take = Math.Min(RECORDS_PER_TICK, cache.Count);

            for (int i = 0; i < take; i++)
            {
                OtbCore.NpcRecord rec = cache[i];
                // Null entries still count toward the take limit, so a pass can visit fewer than
                // 30 real records.
                if (rec == null) continue;

                try
                {
                    // Skip records that were seen recently — those are already in the
                    // player's eye, no need to invent extra context. Background events
                    // are for NPCs who've been OUT of frame for a while.
                    int age = GTA.Game.GameTime - rec.LastSeenGameTime;
                    // The value is in game-time milliseconds: 300000 ms is 5 minutes. A record
                    // seen at 10:00 is first eligible for a background event at 10:05. A negative
                    // age is a stamp from an earlier session's clock, so that record is not recent.
                    if (age >= 0 && age < 300000) continue; // 5 min — gives player time to spot it

                    // Drift mood over time — this is the "everyone eventually cools off" simulation.
                    try
                    {
                        // The 4 is passed to OtbCore unchanged. Drift runs on every eligible
                        // visit, before the event roll and whatever its result, so records cool
                        // down even on passes where nothing is appended.
                        OtbCore.DriftMoodTowardBaseline(rec.Fingerprint, 4);
                    }
                    catch { }

                    // Small chance to emit a personal context line.
                    if (rng.Next(0, 100) >= EVENT_CHANCE_PERCENT) continue;

                    // Reached on about 4 of every 100 eligible visits. With 30 eligible visits in
                    // a pass, that averages about 1.2 appended lines.
                    string personalEvent = PickPersonalEvent(rec);
                    // Empty is what PickPersonalEvent returns if its pick throws, and it is
                    // skipped here instead of being appended.
                    if (string.IsNullOrEmpty(personalEvent)) continue;

                    // Append to soul event log.
                    try
                    {
                        // The chosen line is appended as-is, with no prefix. The faction and hood
                        // lines get "Set update:" and "Block update:" prefixes.
                        OtbSouls.AppendEvent(rec, personalEvent);
                    }
                    catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// One pool per archetype, selected by PickPersonalEvent. Every pool is non-empty, which
        /// the random index in the pick depends on.
        /// </summary>
        private static readonly string[] GangYnEvents = new string[]
        {
            "my cousin caught a body last week and bounced to ATL.",
            "the opps shot up the gas station, somebody died, we still don't know who pulled.",
            "my twin came home from doing a year — we threw him a welcome-home.",
            "got a new connect, work been moving twice as fast.",
            "my baby moms tried to take me to court for back child support.",
            "the set lost two more this month — too many funerals.",
            "started recording some music with my homie, might drop a single.",
            "the spot got raided but we had nothing in there that morning, blessing.",
            "caught a charge but the case got dropped on a tech.",
            "my OG came home, he back on the block trying to find his footing.",
            "my mama moved out the hood, finally got her a house out in the valley.",
            "got my GED last week, nobody know yet."
        };

        private static readonly string[] HustlerEvents = new string[]
        {
            "closed out my biggest month yet — got a stack saved.",
            "my supplier got knocked, gotta find a new connect quick.",
            "opened a small business in my mama's name to launder through.",
            "a regular customer flaked on their tab, I gotta collect.",
            "got my driver's license back after the suspension.",
            "applied to community college, taking accounting in the fall.",
            "my girlfriend found my burner phone, we had a long talk.",
            "flipped a deal that almost went sideways but I came out clean.",
            "saving for a down payment on a fourplex, three months out."
        };

        private static readonly string[] CopEvents = new string[]
        {
            "my partner got promoted to detective, I'm happy for him but jealous.",
            "caught a domestic call that's been stuck in my head all week.",
            "IA opened a complaint on me, looks like nothing but it's stress.",
            "made a clean collar on a corner-store robbery suspect.",
            "the wife wants me to take the lieutenant exam, I keep dragging my feet.",
            "a kid I arrested years ago aged out and is back on the streets.",
            "got commended by the captain for response time on a hot call.",
            "missed my kid's recital because of an overtime mandate.",
            "saved a guy from his own car wreck on the 5, paramedics took credit."
        };

        private static readonly string[] BougieEvents = new string[]
        {
            "my Pilates instructor moved to a new studio in Burton, the parking is a nightmare.",
            "hosted a charity dinner for the children's hospital — raised $80K.",
            "my decorator messed up the upholstery order, we are NOT speaking.",
            "got featured in a Vinewood magazine, the photos came out terrible.",
            "my oldest had a breakdown at boarding school, flew out to bring them home.",
            "the family attorney is finalizing my prenup amendment, finally.",
            "booked a wellness retreat in Cabo for next month — I deserve it.",
            "caught my trainer hitting on the neighbor, fired him."
        };

        private static readonly string[] WhiteCollarEvents = new string[]
        {
            "my quarterly review came back lukewarm, gunning for a promotion in Q2.",
            "closed the deal I've been chasing for six months, $40M term.",
            "survived another round of layoffs by the skin of my teeth.",
            "my mentor announced retirement, I'm scrambling to find new sponsorship.",
            "got the corner office. Finally.",
            "the HR investigation cleared me but the rumor is still spreading.",
            "working on a side project I haven't told my boss about.",
            "my partner left for a competitor, I'm still here, paying the mortgage."
        };

        private static readonly string[] ElderEvents = new string[]
        {
            "my doctor put me on a new blood pressure med, side effects are rough.",
            "my grandbaby graduated middle school, I cried during the ceremony.",
            "buried another one of my church family last Sunday.",
            "the city finally fixed the pothole on my block after three years of calls.",
            "got my pension cost-of-living bump, going to take it easy this winter.",
            "my son came over for the first time in eight months, we talked.",
            "the new restaurant on the corner is decent, surprised me.",
            "the rats found their way into my kitchen again, called the exterminator."
        };

        private static readonly string[] ServiceEvents = new string[]
        {
            "my schedule got cut to part-time, looking for a second job.",
            "a regular tipped me $100 cash on a $30 ticket — bought groceries with it.",
            "the new manager is on a power trip, half the staff is quitting.",
            "got a raise, $1.25 an hour. Took the family out to celebrate.",
            "my car broke down, taking the bus until I can save for the repair.",
            "applied to nursing school, waiting to hear back.",
            "someone shoplifted on my shift, manager blamed me, almost got fired.",
            "finally finished paying off the credit card from last year."
        };

        private static readonly string[] JunkieEvents = new string[]
        {
            "made it twelve days clean, then I didn't.",
            "got into the methadone program, the counselor is decent.",
            "my last dealer got picked up, found a new one out in the Vespucci lot.",
            "slept inside last night for the first time in two weeks — a friend's couch.",
            "my sister called, first time in a year. I cried after.",
            "overdosed on Saturday, the EMTs hit me with Narcan, I'm back.",
            "found $20 in a coat I forgot about, that was a good day.",
            "got an infection in my arm, the urgent care fixed it free of charge."
        };

        private static readonly string[] SexWorkerEvents = new string[]
        {
            "signed up for nursing school, two semesters until I'm done.",
            "a regular proposed. I said no but kept the ring receipt.",
            "the bouncer got fired, new one is sketchy, I might leave the club.",
            "had my best week ever, $4200 in cash, all going in the savings.",
            "got tested last week, came back clean. Always do but always nervous.",
            "a client tried to pull some shit, the bouncer handled it.",
            "my mama still thinks I'm a bartender. Brought her flowers Sunday.",
            "started lifting at the gym in Burton, feeling stronger."
        };

        private static readonly string[] CivilianEvents = new string[]
        {
            "my landlord raised the rent by $300, looking for a new place.",
            "got a flat tire on the freeway, AAA took two hours.",
            "my partner got a promotion, we went out for sushi.",
            "the kid started kindergarten, cried in the parking lot.",
            "finally finished paying off the student loans.",
            "the gym membership autorenewed and I forgot to cancel, mad about it.",
            "got Covid again, light symptoms, just tired.",
            "adopted a rescue dog from the shelter on Innocence Blvd."
        };

        /// <summary>
        /// Chooses a pool by exact, case-sensitive match on SoulArchetype. A null value, or any
        /// unlisted spelling such as "gangyn", falls through to CivilianEvents. It then returns one
        /// line picked uniformly from that pool.
        /// </summary>
        private static string PickPersonalEvent(OtbCore.NpcRecord rec)
        {
            string archetype = rec.SoulArchetype ?? "Civilian";
            string[] pool;
            switch (archetype)
            {
                case "GangYN": pool = GangYnEvents; break;
                case "Hustler": pool = HustlerEvents; break;
                case "Cop": pool = CopEvents; break;
                case "Bougie": pool = BougieEvents; break;
                case "WhiteCollar": pool = WhiteCollarEvents; break;
                case "Elder": pool = ElderEvents; break;
                case "Service": pool = ServiceEvents; break;
                case "Junkie": pool = JunkieEvents; break;
                case "SexWorker": pool = SexWorkerEvents; break;
                default: pool = CivilianEvents; break;
            }

            // The upper bound of rng.Next is exclusive, so an 8-line pool yields an index from 0
            // to 7.
            try { return pool[rng.Next(0, pool.Length)]; }
            catch { return ""; }
        }

        // ----------------- Faction event -----------------

        private static readonly string[] FactionNames = new string[]
        {
            "Families", "Ballas", "Vagos", "Marabunta Grande", "The Lost MC"
        };

        /// <summary>
        /// The only token these lines use is {opp}. Lines without it reach records with no
        /// substitution.
        /// </summary>
        private static readonly string[] FactionEventLines = new string[]
        {
            "the {opp} just slid on our block, somebody caught one in the leg.",
            "we lost a homie to a drive-by — the {opp} we think.",
            "our OG got out of the count, back on the block.",
            "the set hosted a function in the park, all the day-1s pulled up.",
            "federal task force been sweating us, three got knocked.",
            "a youngin from the set just got put on by the OGs.",
            "a peace treaty meeting got set with {opp} — nobody really believes it but the OGs trying.",
            "a body got dropped on {opp}'s side, we ain't claiming it but the streets know."
        };

        private static readonly string[] HoodEventLines = new string[]
        {
            "the corner store on the block got robbed, owner shot.",
            "a new trap house opened up on the next street over.",
            "city dropped a new patrol squad on us this week.",
            "a kid from the elementary school got hit by a car, recovering.",
            "a block party went down last weekend, the whole hood pulled up.",
            "somebody set the trash dumpster on fire behind the apartments.",
            "a celebrity was filming a music video three blocks over.",
            "the youth center finally reopened after the funding fight."
        };

        /// <summary>
        /// Draws a faction, a line and a different opposing faction. It gives the finished line to
        /// roughly 30% of GangYN records and logs the faction with the number of records it picked.
        /// </summary>
        private static void RollFactionEvent()
        {
            // Pick a faction + a faction-flavored event line.
            // Just emit a generic "territory move" announcement —
            // ambient noise that gives the player the feeling the world is moving.
            string faction = FactionNames[rng.Next(0, FactionNames.Length)];
            string pattern = FactionEventLines[rng.Next(0, FactionEventLines.Length)];
            // Draws again until the opponent differs from the first faction. Each draw succeeds
            // with probability 4/5, and FactionNames has to keep at least two distinct entries for
            // this loop to end.
            string otherFaction = FactionNames[rng.Next(0, FactionNames.Length)];
            while (otherFaction == faction) otherFaction = FactionNames[rng.Next(0, FactionNames.Length)];

            // String.Replace leaves text without the token unchanged, so the {faction} replacement
            // has no effect on lines that never contain it. The chosen faction name still goes to
            // the crash trail log.
            string line = pattern.Replace("{faction}", faction).Replace("{opp}", otherFaction);

            // Drop this onto a few random GangYN records as a recent-rumor.
            // (Faction events feel best when they hit the people who'd actually know.)
            List<OtbCore.NpcRecord> cache = null;
            try { cache = new List<OtbCore.NpcRecord>(OtbCore.AllNpcRecords()); } catch { }
            // An empty list simply yields zero hits and a log entry.
            if (cache == null) return;

            int hits = 0;
            foreach (OtbCore.NpcRecord rec in cache)
            {
                if (rec == null) continue;
                // Uses the same case-sensitive archetype string as PickPersonalEvent.
                if (rec.SoulArchetype != "GangYN") continue;
                // Each GangYN record is selected independently. With 20 such records, about 6 get
                // the line on average, and it can be none.
                if (rng.Next(0, 100) >= 30) continue;
                try
                {
                    OtbSouls.AppendEvent(rec, "Set update: " + line);
                }
                catch { }
                // Counts the records selected for the line, which is the number logged.
                hits++;
            }
            try { OtbCrashTrail.Log("BackgroundLife.factionEvent", faction + " hit=" + hits.ToString()); } catch { }
        }

        /// <summary>
        /// Chooses one hood line and one first-seen zone, then appends the line to about half of
        /// the records first seen in that zone.
        /// </summary>
        private static void RollHoodEvent()
        {
            // Generic ambient local article — applies to anyone in a known block.
            // We don't know which zone the player's last visited — so just drop it
            // on a fraction of records that have a non-null FirstSeenZone.
            string line = HoodEventLines[rng.Next(0, HoodEventLines.Length)];

            List<OtbCore.NpcRecord> cache = null;
            try { cache = new List<OtbCore.NpcRecord>(OtbCore.AllNpcRecords()); } catch { }
            if (cache == null || cache.Count == 0) return;

            // Find one zone with records and broadcast there.
            List<string> zoneSet = new List<string>();
            // Collects distinct zones so that each zone is equally likely, whatever its size.
            // Zones with 90 records and with 10 records each have a 1 in 2 chance.
            foreach (OtbCore.NpcRecord rec in cache)
            {
                if (rec == null) continue;
                if (string.IsNullOrEmpty(rec.FirstSeenZone)) continue;
                if (!zoneSet.Contains(rec.FirstSeenZone)) zoneSet.Add(rec.FirstSeenZone);
            }
            // Records exist but none has a zone, so there is nowhere to send the line.
            if (zoneSet.Count == 0) return;
            string zone = zoneSet[rng.Next(0, zoneSet.Count)];

            int hits = 0;
            foreach (OtbCore.NpcRecord rec in cache)
            {
                if (rec == null) continue;
                // The chosen zone is never empty, so records with a null or empty zone can never
                // match here.
                if (rec.FirstSeenZone != zone) continue;
                // Each matching record has an independent 50% chance. A zone with 10 records
                // averages 5 hits.
                if (rng.Next(0, 100) >= 50) continue;
                try
                {
                    OtbSouls.AppendEvent(rec, "Block update: " + line);
                }
                catch { }
                hits++;
            }
            try { OtbCrashTrail.Log("BackgroundLife.hoodEvent", zone + " hit=" + hits.ToString()); } catch { }
        }

        // ----------------- Helpers -----------------

        private static void Shuffle<T>(List<T> list, Random r)
        {
            // Fisher–Yates shuffle. It walks from the last index down and swaps each position with
            // a uniformly chosen index from 0 to i, which makes every ordering equally likely.
            // Lists of 0 or 1 items skip the loop.
            try
            {
                for (int i = list.Count - 1; i > 0; i--)
                {
                    // The bound is i + 1 because Next excludes its maximum. Including i lets an
                    // element stay in place, which the uniform result requires.
                    int j = r.Next(0, i + 1);
                    T tmp = list[i];
                    list[i] = list[j];
                    list[j] = tmp;
                }
            }
            catch { }
        }
    }
}
