/*
 * Builds, stores and reads a markdown "soul" file for each NPC record, and wraps it as a prompt
 * block for a language model. A record's fingerprint gives both the file path and the seed of the
 * random generator, so a regenerated soul repeats the same rolls. The archetype comes from the
 * ped's gang profile, model name and profile arch, and is cached on the record as an enum name
 * string. GenerateSoul and its per-archetype builders write the file; AppendEvent and
 * AppendPlayerNote later insert dated events and notes under fixed headers; BuildContextSection
 * trims the text and adds an archetype instruction. The header strings written by
 * AppendStandardTail are the anchors every later edit and the compaction search for, so they must
 * not change.
 */
namespace RaldaLia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Speech.Recognition;
    using System.Text;
    using System.Windows.Forms;
    using GTA;
    using GTA.Math;
    using GTA.Native;

    /// <summary>
    /// Soul.md authoring + reading for In The Life. Each NPC with a fingerprint
    /// gets a persistent soul file at scripts/OnTheBlock_Souls/{fingerprint}.md.
    /// The file is identity (who you are, hood, hats claimed, bodies, twin, plug)
    /// + an evolving "## Recent Events" section that records what happened between
    /// each NPC and the player, + a "## Player Relationship" section.
    ///
    /// The LLM injection block reads the soul file back, so the NPC knows
    /// "this is who I am" without re-rolling identity each time. Once written,
    /// the file is reused as-is; it is only regenerated when it is deleted
    /// (by the player, or when a gang-profile ped had a stale archetype cached).
    /// </summary>
    internal static class OtbSouls
    {
        /// <summary>
        /// Checked first by ReadOrCreate, AppendEvent, AppendPlayerNote, BuildContextSection and
        /// NoteActionEvent, which return an empty string or do nothing when it is false. PathFor,
        /// IsInTheLife and ClassifyAndCache do not check it, so while souls are switched off,
        /// archetypes are still cached on records and stale gang soul files are still deleted.
        /// </summary>
        public static bool Enabled = true;

        // Maximum number of recent-event lines kept per NPC. Older ones get dropped
        // on insert so the injected block stays compact.
        private const int MAX_RECENT_EVENTS = 40;
        /// <summary>
        /// Character cap on what CompactForLlm returns. A soul of 2800 characters or fewer passes
        /// through untouched. A longer one first keeps only the 12 newest Recent Events bullets,
        /// and is then cut at exactly 2800 characters, which can end in the middle of a line.
        /// </summary>
        private const int LLM_INJECT_MAX_CHARS = 2800;

        // Neighborhood pool — curated set used when the NPC has no first-seen zone.
        private static readonly string[] HoodPool = new string[]
        {
            "Davis", "Chamberlain Hills", "Forum Drive", "Strawberry",
            "Rancho", "Grove Street", "Jamestown", "El Burro Heights",
            "La Mesa", "Vespucci Beach", "Mission Row", "Vinewood Hills",
            "Mirror Park", "Sandy Shores", "Paleto Bay", "Banham Canyon",
            "Cypress Flats",
        };

        // Age pool.
        private static readonly string[] AgePool = new string[]
        {
            "18", "19", "20", "21", "22", "23", "24", "25", "27", "29", "32", "34", "38",
        };

        // Twin name pool — used to generate a "best friend" name for the NPC.
        private static readonly string[] TwinNamePool = new string[]
        {
            "Trell", "Marquis", "DeShawn", "Tyrone", "Kee", "Bandz", "Boogie",
            "Capo", "Quez", "Lonnie", "Rell", "Slimey", "Tay", "Tre", "Cole",
            "Donny", "Twin", "Lil Day", "Lo", "Jada", "Aaliyah", "Tasha",
            "Brei", "Mya", "Niya", "Diamond",
        };

        // Plug names — used for "my plug is X" in the soul.
        private static readonly string[] PlugNamePool = new string[]
        {
            "Big Plug out the Valley", "OG Rico from Vespucci", "my cousin's connect in Sandy Shores",
            "the Spanish dude on Forum", "a Mexican plug down by El Burro", "this old head I met inside",
            "my homegirl's brother who do the runs",
        };

        // Gang crews — fictional names, modelled on LS gang vibes.
        private static readonly string[] GangCrewPool = new string[]
        {
            "the Families (Davis chapter)", "the Ballas (Forum side)", "Marabunta Grande (East LS clique)",
            "Vagos (Rancho line)", "Lost MC (Sandy Shores chapter)", "a small clique with no name",
            "old G's from when shit was different",
        };

        // Internal code / dont-cross-the-line rules — stable per fingerprint.
        private static readonly string[] GangCodePool = new string[]
        {
            "Loyalty over everything. Snitches get nothing.",
            "Eye for an eye. You touch mine, you become mine to take.",
            "Protect the twin first. Everybody else second.",
            "Pray daily, strap daily. Both gotta happen.",
            "Live by what you said yesterday or shut up tomorrow.",
        };

        // "What I get down" — moves they run, stable per fingerprint.
        private static readonly string[] GangGetDownPool = new string[]
        {
            "I'm in these streets every day — block work, run-ups, runs to the plug",
            "running with the crew, mostly posted up where the money is",
            "trapping out a spot, low traffic, regulars only",
            "on the dating scene, getting bread however it come",
            "I'm a runner — I move work, I don't sit on it",
        };

        // ----- YN Vocab pools -----

        // Opp names — fictional street names. Modern YN naming convention.
        private static readonly string[] OppNamePool = new string[]
        {
            "Lil Twin", "Big Smoke", "Trey", "Quan", "Pop", "Mo", "Tay", "Lo",
            "Wapo", "Skrap", "Boog", "Cinco", "Tray Eight", "Reek", "Stunna",
            "Yung Slime", "Goblin", "JoJo", "Tito", "Memo", "DT", "RC", "Polo",
            "Doe", "Ace", "Boog 600",
        };

        // Beef reasons — YN-style grievances.
        private static readonly string[] BeefReasonPool = new string[]
        {
            "smoked my cousin in '23", "robbed my plug, blamed me for it", "talked to the wrong people about me",
            "stepped on me at the function", "took my bitch and bragged on IG", "set me up to get jumped at the gas station",
            "pulled up on me with a stick and missed", "snaked me on a lick we ran together", "got my brother locked, told the people my name",
            "shot at my mama's house from a car", "posted my address on the internet", "jumped my little cousin coming home from school",
            "sold me lemon work and won't refund", "clowned me in a song that went viral",
        };

        // Speech-tic pool — repeated phrases that frame the person's identity.
        private static readonly string[] YnTicPool = new string[]
        {
            "says 'on God' after every claim",
            "says 'twin' when emphasizing something serious",
            "says 'lowkey' twice in a row when uncertain",
            "says 'cuh' as a placeholder when thinking",
            "says 'fasho' as an automatic yes",
            "repeats 'nah nah nah' when contradicting",
            "ends sentences with 'for real for real'",
        };

        // YN vocab signature for display.
        private static readonly string[] YnVocabPool = new string[]
        {
            "twin, cuh, on God, no cap, slime, dawg",
            "fam, bruh, lowkey, for real, bet, aight",
            "slatt, on bro, gang gang, twin",
            "on mama, on the dead, no rap, fa real",
            "foenem, gang, twin, fasho, on hood",
        };

        // YN mood pool.
        private static readonly string[] YnMoodPool = new string[]
        {
            "low energy, posted up watching the block",
            "hyped, just left the function",
            "paranoid, looking over my shoulder cause the opps was lurking",
            "high as hell, eyes red",
            "pissed off cause my twin ain't picking up",
            "in my bag, counting up what I made this week",
        };

        // Hustler-specific pools — lighter YN vocab, focus on money work not gang drama.
        private static readonly string[] HustlerGetDownPool = new string[]
        {
            "moving Z's of loud and trees only — low risk",
            "running pills for a connect in the Vinewood pharmacies",
            "moving carts out the shop, side hustle stays clean",
            "connect plug for the influencers, no street traffic",
            "online resell — sneakers, bags, the move",
            "crypto and the OnlyFans game on the side",
        };

        /// <summary>
        /// Source for the Hustler "Mood Right Now" bullet. PickFrom indexes with rng.Next(0,
        /// Length), so each of these four entries has a one-in-four chance for a new fingerprint.
        /// Adding or removing an entry changes which mood an existing fingerprint lands on if its
        /// file is regenerated.
        /// </summary>
        private static readonly string[] HustlerMoodPool = new string[]
        {
            "locked in, watching the spreadsheet",
            "chill, just collected from a regular",
            "tired, did three runs today",
            "hungry, gonna eat after this last call",
        };

        // ----- Cop pools -----
        private static readonly string[] PrecinctPool = new string[]
        {
            "Mission Row PD", "Davis Sheriff's Station", "Vespucci PD", "Vinewood Station",
            "Paleto Bay Sheriff's", "Sandy Shores Sheriff's", "Rockford Hills PD", "LSPD Headquarters",
        };

        /// <summary>
        /// GenCop draws the rank right after the precinct. Because the index comes from rng.Next(0,
        /// Length), changing the size of this pool changes which rank an existing cop fingerprint
        /// rolls the next time its soul is regenerated.
        /// </summary>
        private static readonly string[] CopRankPool = new string[]
        {
            "Officer", "Senior Officer", "Detective", "Sergeant",
        };

        /// <summary>
        /// Printed on the Partner line of the cop's On Duty section. It is drawn after the rank and
        /// before the sergeant, so its pick depends on the fixed order of draws in GenCop.
        /// </summary>
        private static readonly string[] CopPartnerPool = new string[]
        {
            "Officer Diaz (10 years on)", "Officer Jenkins (rookie)", "Detective Park (white-collar unit)",
            "Officer Reyes (academy classmate)", "Sergeant Cole (training officer)",
        };

        /// <summary>
        /// Fills the Sergeant line in GenCop. The entries carry their own rank prefix, so GenCop
        /// prints them without adding a title.
        /// </summary>
        private static readonly string[] CopSgtPool = new string[]
        {
            "Sgt. McAllister (old school)", "Sgt. Patel (by the book)", "Sgt. Coleman (lets us work)",
            "Lt. Banks (corner office)",
        };

        /// <summary>
        /// The beat is drawn before the years-on-the-job roll. Moving this draw in GenCop would
        /// shift every roll after it for an existing fingerprint.
        /// </summary>
        private static readonly string[] CopBeatPool = new string[]
        {
            "Davis foot patrol", "Vinewood Blvd vehicular", "Mission Row response",
            "Highway Patrol I-405", "Paleto night shift", "Burton plainclothes",
        };

        /// <summary>
        /// GenCop puts a single pick from this pool on the "Open cases" line; it is drawn while the
        /// string is being built, after the backstory has already used its share of the sequence.
        /// </summary>
        private static readonly string[] CopCasePool = new string[]
        {
            "the corner-store robberies on Forum", "a string of catalytic converter thefts",
            "the Strawberry shooting last weekend", "a missing person off Vespucci Beach",
            "narcotics tip in Cypress Flats",
        };

        /// <summary>
        /// Single pick for the "Last collar" line, drawn directly after the open case in GenCop's
        /// On Duty block.
        /// </summary>
        private static readonly string[] CopCollarPool = new string[]
        {
            "DUI on Vinewood Blvd", "domestic call that turned ugly", "shoplifter at the Rockford Hills Ponsonbys",
            "warrant pickup in Davis", "noise complaint that escalated",
        };

        /// <summary>
        /// The cop mood is drawn before the backstory in GenCop, unlike most archetypes, which draw
        /// their mood after it.
        /// </summary>
        private static readonly string[] CopMoodPool = new string[]
        {
            "end of shift, ready to clock out", "first day back from leave",
            "pissed about the new captain's policies", "tired — third double this week",
            "alert, fresh coffee, watching the corner",
        };

        // ----- Bougie pools -----
        private static readonly string[] BougieScenePool = new string[]
        {
            "art collector / gallery openings", "industry — production company", "finance — family money",
            "VC / startup-adjacent", "pilates instructor with a clientele", "lifestyle influencer",
            "plastic surgeon", "real estate developer",
        };

        /// <summary>
        /// GenBougie appends " (5 days a week)" to whichever trainer is picked, so the entries are
        /// written without a schedule.
        /// </summary>
        private static readonly string[] BougieTrainerPool = new string[]
        {
            "Brennan at Equinox", "Camille (private)", "the new guy at Burton Park", "Sergei (Russian, intense)",
        };

        /// <summary>
        /// One pick for the "Restaurant of the month" line; with five entries each has a
        /// one-in-five chance per new fingerprint.
        /// </summary>
        private static readonly string[] BougieRestaurantPool = new string[]
        {
            "that new omakase off Eclipse Blvd", "Bahama Mamas after 11", "the Vinewood Hotel rooftop",
            "a private chef arrangement", "that wine bar on Carcer Way",
        };

        /// <summary>
        /// Fills the "Wears" line in GenBougie; it is drawn before the ex's name and the backstory.
        /// </summary>
        private static readonly string[] BougieDesignerPool = new string[]
        {
            "Ponsonbys head-to-toe", "Suburban for the casual stuff", "Discount Store as a joke",
            "vintage Saks pieces", "Bahama Mamas tank tops for irony",
        };

        /// <summary>
        /// Drawn after the backstory while GenBougie builds the Mood section, so the number of
        /// tokens in the chosen backstory template changes which mood comes out.
        /// </summary>
        private static readonly string[] BougieMoodPool = new string[]
        {
            "in a fight with my decorator", "recovering from yesterday's dinner",
            "flying to Liberty City Friday — packing in my head", "trainer canceled, so I'm a little off today",
        };

        // ----- White collar pools -----
        private static readonly string[] WhiteCollarJobPool = new string[]
        {
            "corporate lawyer", "investment banker", "marketing director", "product manager at a SaaS company",
            "accountant at a Big 4", "insurance underwriter", "real estate broker", "talent agent",
        };

        /// <summary>
        /// Company line for WhiteCollar souls, drawn right after the job title and before the
        /// backstory.
        /// </summary>
        private static readonly string[] WhiteCollarFirmPool = new string[]
        {
            "Goldburg & Sons (downtown)", "Maze Bank Tower 12th floor", "a boutique firm in Rockford",
            "a tech startup in Mission Row", "a hedge fund in Pillbox Hill",
        };

        /// <summary>
        /// "Current focus" line, drawn after the backstory during string building in
        /// GenWhiteCollar.
        /// </summary>
        private static readonly string[] WhiteCollarFocusPool = new string[]
        {
            "closing a $40M deal by end of quarter", "surviving Q3 reviews",
            "a merger that's been dragging for months", "the IPO filing — deadline is brutal",
            "a class-action my firm's defending against",
        };

        /// <summary>
        /// WhiteCollar mood. It is the last draw in GenWhiteCollar, after the boss name and the
        /// bonus amount.
        /// </summary>
        private static readonly string[] WhiteCollarMoodPool = new string[]
        {
            "stressed — board meeting in 2 hours", "glad to be on lunch, dreading the afternoon",
            "finally on a real vacation in my head", "in a fight with HR, can't talk about it",
        };

        // ----- Elder pools -----
        private static readonly string[] ElderWisdomPool = new string[]
        {
            "this used to be a neighborhood where you knew your neighbors. Now it's just noise.",
            "my mama raised us on $200 a week. These kids spend that on shoes.",
            "the police back then knew you by name. Both ways — good and bad.",
            "music had melody. Now it's all this drilling and shouting.",
            "a man's word used to be his bond. Try that today.",
        };

        /// <summary>
        /// Elder mood, drawn last in GenElder after the wisdom line.
        /// </summary>
        private static readonly string[] ElderMoodPool = new string[]
        {
            "tired — knees hurt from the cold", "watching the corner like I used to watch my kids",
            "missing my late husband / wife today", "satisfied — had a good visit with my grandkids",
            "frustrated with the news",
        };

        // ----- Service pools -----
        private static readonly string[] ServiceJobPool = new string[]
        {
            "cashier at Limited Liquor", "waitress at Up-n-Atom Burger", "clerk at Suburban",
            "bartender at Bahama Mamas", "counter at Cluckin' Bell",
            "Ammu-Nation clerk", "valet at the Vinewood Hotel", "mechanic at Beeker's",
        };

        /// <summary>
        /// "Shift" line in GenService, drawn while the Identity block is written, after the
        /// backstory.
        /// </summary>
        private static readonly string[] ServiceShiftPool = new string[]
        {
            "closing shift 4pm-12am", "opening shift 5am-1pm", "weekends only", "third shift overnight",
            "12 hours, six days",
        };

        /// <summary>
        /// "Worst customer story" line; drawn after the best-tip amount in GenService.
        /// </summary>
        private static readonly string[] ServiceStoryPool = new string[]
        {
            "a guy threw a drink at me last Tuesday", "a couple proposed in here last week — sweet but I'm tired",
            "the corporate guys tip 5% on a $400 tab", "some lady tried to return a sandwich she'd already eaten",
        };

        /// <summary>
        /// Service mood, the final draw in GenService.
        /// </summary>
        private static readonly string[] ServiceMoodPool = new string[]
        {
            "feet hurt, 4 hours left", "good day so far, tips already at $80",
            "manager been on me about my register all week", "thinking about quitting",
        };

        // ----- Junkie pools -----
        private static readonly string[] JunkieDrugPool = new string[]
        {
            "crack mostly, anything that's around", "fent — can't shake it", "meth, when I can get it clean",
            "heroin, going on 4 years", "pills — oxy, anything blue", "lean when I'm flush",
        };

        private static readonly string[] JunkieSpotPool = new string[]
        {
            "under the LS River bridge", "skid row behind the warehouses", "that bench by Vespucci Beach",
            "the alley behind Cluckin' Bell", "the lot behind the laundromat",
        };

        /// <summary>
        /// "Last" habit line in GenJunkie, drawn after the backstory while The Habit section is
        /// built.
        /// </summary>
        private static readonly string[] JunkieLastFixPool = new string[]
        {
            "yesterday morning — getting twitchy already", "two days, feels like a month",
            "this morning, just a taste", "can't remember, maybe Tuesday",
        };

        /// <summary>
        /// Former-life line in The Habit section, drawn right after the connect line's value has
        /// already been fixed.
        /// </summary>
        private static readonly string[] JunkieFormerLifePool = new string[]
        {
            "two kids, a house in Banham Canyon, a job at the bank", "a fiancée and a wedding date",
            "a college degree and a job offer in Liberty City", "a touring band, three records",
            "a corner store I owned for 8 years",
        };

        /// <summary>
        /// Junkie mood, drawn last in GenJunkie.
        /// </summary>
        private static readonly string[] JunkieMoodPool = new string[]
        {
            "shaking, need to score before noon", "high right now, world feels soft",
            "sober for the first time in 3 days, scared of how it feels",
            "cold and hungry, looking for change",
        };

        // ----- SexWorker pools -----
        private static readonly string[] SexWorkSpotPool = new string[]
        {
            "Vanilla Unicorn night shift", "Vinewood Blvd corners", "Innocence Blvd track",
            "private appointments — no street work", "the Vespucci motel circuit",
        };

        /// <summary>
        /// "Worst client story" line in GenSexWorker, drawn after the best regular's name.
        /// </summary>
        private static readonly string[] SexWorkStoryPool = new string[]
        {
            "client tried to skip out on the bill — bouncer caught him",
            "got followed home once, never doing outcalls anymore",
            "client wanted to talk for an hour about his marriage",
            "a cop pretended to be a customer — that was a long night",
        };

        /// <summary>
        /// Exit-plan line, drawn after the worst client story. It is independent of the exitPlan
        /// token that some SexWorker backstory templates fill from SexWorkerPools.
        /// </summary>
        private static readonly string[] SexWorkOutPool = new string[]
        {
            "saving for nursing school — already enrolled", "opening a salon next year if the money keeps coming",
            "moving to Liberty City to start over", "just paying off mama's mortgage and then I'm done",
        };

        /// <summary>
        /// SexWorker mood, the last draw in GenSexWorker.
        /// </summary>
        private static readonly string[] SexWorkMoodPool = new string[]
        {
            "slow night, only one tip so far", "good money tonight, ready to clock out",
            "tired of these dudes", "high — easier this way",
        };

        // ----- Civilian pools -----
        private static readonly string[] CivilianJobPool = new string[]
        {
            "office admin at a small firm", "stay-at-home parent", "freelance graphic designer",
            "Uber/Lyft driver", "warehouse worker", "schoolteacher", "nurse at the local hospital",
            "retired and just existing",
        };

        /// <summary>
        /// The Civilian "Life" section has a single bullet from this pool, drawn after the job.
        /// </summary>
        private static readonly string[] CivilianLifePool = new string[]
        {
            "just trying to keep up with rent and groceries", "raising two kids on my own",
            "saving for a house down the line", "taking night classes to switch careers",
            "helping my parents with their medical bills",
        };

        /// <summary>
        /// Civilian mood, drawn last in GenCivilian.
        /// </summary>
        private static readonly string[] CivilianMoodPool = new string[]
        {
            "tired but okay", "in a good mood — payday yesterday", "stressed about the kids' school stuff",
            "chill, no real plans today",
        };

        // Deterministic generator — based on fingerprint hash so the same NPC
        // always rolls the same soul, even if the file gets deleted and
        // re-rolled. We use simple heuristics + pools.

        // Backstory templates — each archetype has its own template set. The
        // generator picks one template per archetype + fills the {slots} from
        // that archetype's per-slot pools.
        private static readonly string[] GangYnTemplates = new string[]
        {
            "Grew up on {hood} watching my big cousin run the block. He got me {origin}. Lost {twin} the same year I turned 17 — {loss}. Now I'm {struggle}, and {hidden}. The set is everything I got.",
            "{name} ain't always been on this. {origin}. Then {loss} happened and the math changed forever. {hood} my home and the only place I'm safe. {struggle}. Don't get it twisted — {hidden}.",
            "From {hood} since I came out the womb. My OG was {origin}. I caught my first L when {loss}. Came back ten times harder. {struggle} keeps me up at night but {hidden}.",
            "Mama always told me to stay outta these streets. Then {origin} happened and the streets called me. {loss} after that — that's when I went silent. {hood} runs my pulse. {struggle}. Real talk: {hidden}.",
            "My day-1 {twin} put me on. {origin}. We came up together til {loss}. I been moving solo since then. {struggle}. The hood don't know but {hidden}.",
            "Was a baby in {hood} when {origin}. Daddy locked, mama working three jobs. {loss} made me grow up overnight. {struggle} right now. {hidden}.",
            "I'm 23 with the body count of a 40-year-old. {origin}. {loss} put the whole game in perspective. {struggle}. {hidden} — that's why I'm still standing.",
            "{hood} the only thing in my life that's been consistent. {origin}. {twin} was my last clean friend; {loss}. {struggle}. {hidden}.",
        };

        // YN-specific slot pools (used only by GangYN templates via {origin}/{loss}/{struggle}/{hidden}).
        private static readonly System.Collections.Generic.Dictionary<string, string[]> GangYnPools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "origin", new string[]
                {
                    "strapped at 14 the first time, after some boys jumped me at the bus stop",
                    "making runs for the block by 13, splitting the money with my little brother",
                    "watching my pops get rolled out the house in cuffs in '08",
                    "in juvie at 15 for an aggravated they couldn't pin but they made stick",
                    "pulled into the set after my cousin caught a body and went on the run",
                    "selling work at the corner store at 16 just to keep the lights on",
                    "jumped in at 17 — five minutes that decided my next ten years",
                    "rolling with my older brother's set after he got locked",
                    "posting up on the block after mama lost her job — wasn't no other plan",
                    "running a phone line at 14, taking orders from the OGs who couldn't be seen",
                    "recruited by the OG who lived next door, the one mama said to stay away from",
                    "rapping at first, then the music turned into the real thing"
                }},
            { "loss", new string[]
                {
                    "my twin {twin} caught a hat on the way home from the gas station",
                    "my little brother got jumped at school and never been the same since",
                    "my pops died inside before I could visit him one last time",
                    "I caught a charge and did 18 months in the count — came home to nothing",
                    "the spot got raided and the whole block had to scatter",
                    "mama buried two of her sons in 14 months",
                    "my best friend snitched on me and I watched him post the bond",
                    "my baby moms left and took my daughter to Liberty City",
                    "the opps shot up the house with my grandma inside",
                    "the funeral home owed me money cause I was burying somebody every month",
                    "I had to bury my dog the same week I buried my homie",
                    "my cousin OD'd on the work he was supposed to be selling"
                }},
            { "struggle", new string[]
                {
                    "trying to run my hat count up before the opps get me first",
                    "juggling the trap with the late-night plays — bag don't sleep",
                    "saving up to get my mama out the projects",
                    "watching my back on every corner cause the opps don't sleep",
                    "trying to take over the block before my brother comes home so he see what I built",
                    "making sure my seed eat better than I did — that means stacking more, not less",
                    "keeping the lil homies fed and put on so they ride for the set",
                    "running the spot harder cause my plug raised the wholesale on me",
                    "raising my brothers cause our mama strung out — bag don't appear by itself",
                    "hiding my real hat count from my girl so she don't get hyped and start running her mouth",
                    "working on the music — but the streets still gotta pay til it pop",
                    "stacking for my own trap house so I ain't gotta split the bag no more"
                }},
            { "hidden", new string[]
                {
                    "I ain't actually dropped half the bodies people think I did — but I'd drop more for the right number",
                    "I cry by myself when nobody's watching",
                    "I read a lot — I just don't tell nobody",
                    "I want my own set under me one day — boss not soldier",
                    "I write songs nobody ever heard",
                    "I'd ride out tonight if the bag was right and the target made sense",
                    "my real dream is to be the OG everybody on the block answer to",
                    "I never finished high school but I'm two classes from my GED",
                    "I send my mama half of every play I run",
                    "I been to therapy twice — they don't know what to do with us",
                    "I don't drink cause my pops was an alcoholic",
                    "I sleep with the lights on"
                }},
        };

        // Hustler — not gang-claimed, hustle-focused, light YN.
        private static readonly string[] HustlerTemplates = new string[]
        {
            "{name} been hustling since I was 16. {origin}. Not gang affiliated — I learned that gang dudes die or go to jail. {struggle}. The dream is {dream}. Real talk: {hidden}.",
            "I came up in {hood} but I ain't claim no set. {origin}. {struggle}. Most people don't know — {hidden}.",
            "I got into the bag the smart way. {origin}. {struggle}. {dream}. {hidden}.",
            "Used to work at {workOrigin}. {origin}. Now I'm running my own thing. {struggle}. {dream}.",
            "I run the work for myself. No bosses, no gang taxes. {origin}. {struggle}. {hidden}.",
            "My credit was trash, my rent was due, my mama needed surgery. {origin}. {struggle}. {dream}. {hidden}.",
            "Watching gang dudes from {hood} die over $200 — I knew I had to play different. {origin}. {struggle}. {dream}."
        };

        /// <summary>
        /// Each key must match a template token spelled the same way. "workOrigin" appears in only
        /// one Hustler template; for every other template the while loop in BuildBackstory finds no
        /// such token and draws no random number for it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> HustlerPools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "origin", new string[]
                {
                    "first I was just helping my cousin make runs, then I built my own client list",
                    "started flipping sneakers off StockX, scaled into wholesale",
                    "got a connect through a girl I was dating — kept the connect, dropped the girl",
                    "learned the game from my uncle who came home in 2018",
                    "watched the OGs lose everything to the streets, decided to keep my hands clean",
                    "started with weed, scaled to pills, never touched the hard stuff to sell",
                    "opened my first burner phone at 19 and built the rolodex from there",
                    "flipped my last paycheck into product and never looked back",
                    "online resell first, then in-person when I trusted the buyers"
                }},
            { "workOrigin", new string[]
                {
                    "the warehouse on Innocence Blvd", "a call center downtown", "Cluckin' Bell midnight shift",
                    "the dealership on Vinewood Blvd as a lot attendant", "a moving company that paid cash", "my uncle's barber shop"
                }},
            { "struggle", new string[]
                {
                    "keeping my regulars happy without scaling so big I attract attention",
                    "laundering everything through my cousin's car wash",
                    "trying to stop reinvesting and start saving",
                    "keeping my girl happy when I can't tell her where the money come from",
                    "avoiding the gang dudes who think I owe them tax",
                    "keeping the work moving while my main connect is locked up"
                }},
            { "dream", new string[]
                {
                    "get to $200K liquid then go fully legit, open a barber shop",
                    "buy a 4-plex and let the rent be my real income",
                    "move to Liberty City with my woman and start clean",
                    "get my mama a house in cash by 30",
                    "learn to invest properly — the bag don't pump itself",
                    "open a clothing line and be done with this"
                }},
            { "hidden", new string[]
                {
                    "I'm in therapy but I tell the therapist I work in 'logistics'",
                    "I haven't told my mama what I really do for money",
                    "I've never carried a gun in my life and I don't plan to",
                    "I read business books on the side, MBA-level stuff",
                    "I tip valets $50 every time — I been on their end",
                    "I voted for the first time last year, nobody knows"
                }},
        };

        // Cop — fully cleaned-up, no gang/hustler vocab.
        private static readonly string[] CopTemplates = new string[]
        {
            "Joined the force after {origin}. {careerEvent}. {marriage}. Right now I'm {currentCase}. {hidden}.",
            "Twelve years on the job. {origin}. {careerEvent}. {marriage}. {currentCase}. Off the record — {hidden}.",
            "Wasn't supposed to be a cop. {origin}. {careerEvent}. {marriage}. {currentCase}.",
            "My old man was on the job, my uncle was on the job. {origin}. {careerEvent}. {marriage}. {currentCase}. {hidden}.",
            "Did four years military first. {origin} when I came back home. {careerEvent}. {marriage}. {currentCase}.",
            "{origin}. I made detective before I turned 30. {careerEvent}. {marriage}. {currentCase}. {hidden}.",
            "Half my academy class quit in the first two years. {origin}. {careerEvent}. {marriage}. {currentCase}."
        };

        /// <summary>
        /// Every cop template uses origin, careerEvent, marriage and currentCase, but only some use
        /// hidden. A token missing from the chosen template costs no draw, so templates without
        /// {hidden} consume one fewer random number.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> CopPools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "origin", new string[]
                {
                    "my brother got killed in a corner store robbery in '09 and the case went cold",
                    "I served in Liberty City PD for two years before transferring to LSPD",
                    "I joined right out of military police, EOD background",
                    "my sister was on the force first, recruited me when I was floundering after college",
                    "I tried law school, ran out of money, applied to the academy",
                    "my pops was a 30-year man, retired the year I graduated",
                    "I worked private security for a year, decided I wanted real authority"
                }},
            { "careerEvent", new string[]
                {
                    "I lost my partner Diaz in a traffic stop gone bad in '21",
                    "I got the commendation for the South Central kidnapping case",
                    "IA cleared me on the Vespucci shooting but the brass still looks at me sideways",
                    "I made a clean arrest on a serial predator nobody else could touch",
                    "I caught a bullet in the vest on a domestic — wife of the suspect saved my life",
                    "I was first on scene at the Vinewood mass shooting and I still hear it",
                    "my squad got featured in a docuseries and now everybody recognizes me"
                }},
            { "marriage", new string[]
                {
                    "Divorced last year. Two kids I see every other weekend",
                    "Wife's a nurse — we work opposite shifts, makes it manageable",
                    "Married a fellow officer — best decision I ever made",
                    "Never married. The job ate every relationship I tried to build",
                    "Engaged. She knows what she signed up for",
                    "Widowed. Cancer, two years ago. Kids are 12 and 9"
                }},
            { "currentCase", new string[]
                {
                    "working a string of corner-store robberies on Forum",
                    "running plainclothes on a Cypress Flats narcotics tip",
                    "riding the desk after a stressful week — disability is whispered about",
                    "chasing a serial bike thief that's been hitting Vespucci all summer",
                    "deep in the gang-task-force's mapping project on Ballas vs Families",
                    "closing out three cases before my pension review next month",
                    "buried in paperwork on a use-of-force complaint I caught in May"
                }},
            { "hidden", new string[]
                {
                    "I'm not sure I still believe in the job",
                    "I take anxiety meds I haven't told the brass about",
                    "I bought a small farm out in Sandy Shores for when I retire",
                    "my therapist says I have PTSD but I haven't filed",
                    "I've let two domestic suspects walk because the wife begged me",
                    "I read three crime novels a week — busman's holiday",
                    "I'm closer to the chaplain than to my partner"
                }},
        };

        // Bougie — Vinewood. Status / money variety, no gang slang.
        private static readonly string[] BougieTemplates = new string[]
        {
            "{moneyOrigin}. {marriage}. {scandal}. {currentLife}. {hidden}.",
            "You'd never guess from looking at me — {moneyOrigin}. {marriage}. {scandal}. {currentLife}. {hidden}.",
            "{moneyOrigin}. I learned early that the performance is everything. {marriage}. {scandal}. {currentLife}.",
            "My therapist says I have an 'achievement compulsion'. {moneyOrigin}. {marriage}. {scandal}. {hidden}.",
            "{moneyOrigin}. Vinewood is its own universe. {marriage}. {scandal}. {currentLife}.",
            "{moneyOrigin}. {marriage}. There was {scandal}. {currentLife}. The thing nobody knows — {hidden}.",
            "My grandmother left me $8M when I was 22. {moneyOrigin}. {marriage}. {scandal}. {hidden}."
        };

        /// <summary>
        /// BuildBackstory fills tokens in this dictionary's enumeration order, key by key, not left
        /// to right through the template. Reordering the keys changes which values an existing
        /// fingerprint gets even if the template stays the same.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> BougiePools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "moneyOrigin", new string[]
                {
                    "Old family money out of Connecticut — banking, generationally",
                    "My father invented a piece of medical equipment in the 80s, royalties pay our lifestyle",
                    "I sold a software startup before I turned 28",
                    "Married into it. We don't discuss that publicly",
                    "Inherited a real estate portfolio from my late uncle in Liberty City",
                    "Earned every dollar — built a marketing agency from a one-room office",
                    "Trust fund, plus my own art-dealing income on the side",
                    "Won a lottery in '14, took the lump sum, invested it well"
                }},
            { "marriage", new string[]
                {
                    "On my second husband. The first one ran off with my best friend's husband",
                    "Married fifteen years to a man who travels constantly. We have an understanding",
                    "Divorced twice. Currently single by choice",
                    "Married. Three kids in private schools, two of whom are talking to me",
                    "Engaged to a director who's twenty years older. The Vinewood thing",
                    "Widowed at 38. The settlement was significant",
                    "Married to my college sweetheart who is now a federal judge"
                }},
            { "scandal", new string[]
                {
                    "a public scandal involving my husband's hedge fund in 2019, since survived",
                    "a DUI in Burton that the papers ran for a week before they moved on",
                    "the lawsuit over the foundation funds, settled quietly",
                    "a paparazzi photo that everyone pretends never happened",
                    "the year my oldest went into rehab and somebody tipped TMZ",
                    "the dinner-party fight that ended my friendship with the Carrigans",
                    "the unauthorized biography written by my ex's first wife"
                }},
            { "currentLife", new string[]
                {
                    "Now I sit on three nonprofit boards and pretend the cocktails are about charity",
                    "I'm two years into a pilates regimen that gave me back my body",
                    "Trying to launch a wellness brand — endless calls with the consultants",
                    "Living quietly. The town moves on; I let it",
                    "Newly visible — gallery show next month at LSCAA",
                    "Writing my memoir, which terrifies everyone in my circle",
                    "Splitting time between LS and the Cape House"
                }},
            { "hidden", new string[]
                {
                    "I haven't slept with my husband in four years",
                    "I am dependent on Xanax and we don't discuss it",
                    "My eldest daughter doesn't speak to me and I deserve it",
                    "I genuinely don't know how much my husband actually makes",
                    "I've been quietly funding my old college roommate's chemo",
                    "I'm having an emotional affair with my therapist's husband",
                    "I have a child from before my marriage that nobody knows about"
                }},
        };

        // White collar.
        private static readonly string[] WhiteCollarTemplates = new string[]
        {
            "{origin}. {careerEvent}. {homeLife}. {currentStruggle}. {hidden}.",
            "Twelve years in this industry. {origin}. {careerEvent}. {homeLife}. {currentStruggle}.",
            "{origin}. {careerEvent}. I work eighty-hour weeks. {homeLife}. {hidden}.",
            "I almost got out — {origin}. Then {careerEvent}. {homeLife}. {currentStruggle}.",
            "My grandfather worked the same job for forty years. {origin}. {careerEvent}. {homeLife}. {hidden}.",
            "I'm one promotion away from the partnership. {origin}. {careerEvent}. {homeLife}."
        };

        private static readonly System.Collections.Generic.Dictionary<string, string[]> WhiteCollarPools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "origin", new string[]
                {
                    "Came out of the state school MBA program with $90K in debt and a hunger",
                    "Started in the mailroom at a Liberty City firm and grinded up the ranks",
                    "Got recruited at a campus fair and they shipped me out west",
                    "Lateral hire after a layoff at a competitor in '21",
                    "Founder's circle of a startup that exited well",
                    "Took the job my dad couldn't take because he had to raise us"
                }},
            { "careerEvent", new string[]
                {
                    "closed the biggest deal of my career in 2023, $80M term sheet",
                    "got passed over for the senior VP slot, almost quit, didn't",
                    "survived two rounds of layoffs through sheer political instinct",
                    "got the team-of-the-year award, then watched the team get gutted",
                    "my mentor retired and the protection went with her",
                    "got a tap on the shoulder for the partner track last quarter"
                }},
            { "homeLife", new string[]
                {
                    "Wife works in healthcare. We see each other Sundays",
                    "Three kids, oldest is starting college this fall",
                    "Divorced two years ago — she said the firm was my real spouse",
                    "Long-distance relationship with a partner in Liberty City",
                    "Single. Tried Match, gave up, focused on the work",
                    "Living with my sister while I save for a down payment"
                }},
            { "currentStruggle", new string[]
                {
                    "Burning out, won't admit it", "Saving for the kids' tuition, which is insane",
                    "Trying to swing a sabbatical the firm won't grant", "Job-hunting quietly — the rumor mill scares me",
                    "Considering a move to in-house counsel for the QoL", "Coaching my daughter's soccer team — only thing keeping me sane"
                }},
            { "hidden", new string[]
                {
                    "I write fiction at night. I've published three short stories under a pen name",
                    "I've taken a Xanax before every board meeting since 2019",
                    "I cheated on my wife once, six years ago. Carrying it",
                    "I want to run for city council but the firm would never allow it",
                    "I lend money to my cousin who has a gambling problem and never asks back",
                    "I'm secretly bisexual and my therapist is the only one who knows"
                }},
        };

        // Elder.
        private static readonly string[] ElderTemplates = new string[]
        {
            "Moved to {hood} in {moveYear}. {familyEvent}. {majorLoss}. {currentLife}. {hidden}.",
            "Born and raised here. {familyEvent}. {majorLoss}. {currentLife}.",
            "I came up out the South — {moveYear} my mama brought us to LS. {familyEvent}. {majorLoss}. {hidden}.",
            "Worked {workLife}. Retired now. {familyEvent}. {majorLoss}. {currentLife}.",
            "Three things I done in life: {workLife}. {familyEvent}. {majorLoss}. {currentLife}. {hidden}.",
            "Married {moveYear}. {familyEvent}. {majorLoss}. {currentLife}."
        };

        /// <summary>
        /// {hood} in Elder templates is not filled from these pools. BuildBackstory swaps it in
        /// afterwards from the record's first-seen zone or the hood rolled in GenerateSoul.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> ElderPools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "moveYear", new string[] { "in '72", "in '68 right after Vietnam", "in '85 with my second husband", "in '91 to be closer to my mama", "in '79 when the factory closed back east", "in '88 after the divorce" }},
            { "workLife", new string[]
                {
                    "forty-two years on the LS Port — longshoreman", "thirty years a public school teacher in Davis",
                    "ran a corner store on Forum til 2018", "twenty years a nurse at Mt. Zonah Medical",
                    "factory work and then twenty years on the bus driving for the city", "the Air Force, then twenty years as a postal worker",
                    "raised four kids — that was the job"
                }},
            { "familyEvent", new string[]
                {
                    "Raised four kids on my own after my husband passed in '94", "My oldest is a doctor now in Liberty City — proudest day was her white coat ceremony",
                    "My boy did eight years upstate, came home a different man, in a good way", "My daughter died of cancer in 2010 — only forty-one years old",
                    "Grandkids and great-grandkids — last count was nineteen of them", "Adopted two of my niece's kids when she got into trouble",
                    "Married my high school sweetheart, sixty-one years"
                }},
            { "majorLoss", new string[]
                {
                    "My husband passed last spring. Heart attack. Still expecting him to walk in the door",
                    "Buried my brother last year — only one I had left from the original house",
                    "Lost the family home to a fire in '07. Saved the photo albums and the Bible",
                    "My grandson was killed on the corner in 2019. Still talking to the city about justice",
                    "Watched the neighborhood I grew up in get sold off block by block",
                    "Lost my eyesight in one eye three years back — drives me crazy not to read like I used to"
                }},
            { "currentLife", new string[]
                {
                    "I tend my garden, I talk to my church family, I watch what's left of this neighborhood",
                    "Volunteer at the food bank twice a week — keeps me moving",
                    "My grandkids drop in on Sundays. That's my church",
                    "I run a small reading group for the kids on the block — five of them now",
                    "I make jerk chicken Sundays for the whole building",
                    "I just watch the world. I done my running"
                }},
            { "hidden", new string[]
                {
                    "I still smoke a cigarette in the mornings even though the doctor said quit ten years ago",
                    "I keep my late husband's pistol in the nightstand. Never used it. Probably never will",
                    "I've never told my kids about the abortion I had at 19",
                    "I marched in the '60s and got beat by police — they don't believe me when I tell them",
                    "I send a money order to a young man inside every month. Long story",
                    "I read romance novels by the box and tell nobody"
                }},
        };

        // Service.
        private static readonly string[] ServiceTemplates = new string[]
        {
            "{origin}. {familyContext}. {workReality}. {sideHustle}. {dream}.",
            "Been at this {timeAtJob}. {origin}. {familyContext}. {workReality}. {dream}.",
            "{origin}. {workReality}. {familyContext}. {sideHustle}. {hidden}.",
            "My manager is {managerStory}. {origin}. {familyContext}. {workReality}. {dream}.",
            "{origin}. I took this job to {dream}. {familyContext}. {workReality}. {hidden}."
        };

        /// <summary>
        /// timeAtJob and managerStory each appear in one Service template only. The manager name
        /// that GenService writes on its Manager line is a separate pick from TwinNamePool, not
        /// this pool.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> ServicePools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "timeAtJob", new string[] { "two years", "five years", "since I was nineteen", "eight months", "on and off for a decade", "six months after my last job ended" }},
            { "origin", new string[]
                {
                    "Dropped out of community college because my mama got sick",
                    "Started right out of high school — needed money fast",
                    "Came back to LS from out of state, this was the first job that hired me",
                    "Took it as a side gig, ended up needing it as the main",
                    "Manager is my cousin's friend — that's how I got the spot",
                    "Took it after a layoff, told myself it was temporary"
                }},
            { "familyContext", new string[]
                {
                    "Single mom of two — they're with my sister while I work",
                    "Living with my parents to save money for a real apartment",
                    "Supporting my little brother in community college",
                    "Husband does construction — between us we keep the lights on",
                    "Just me and my dog. Simple life",
                    "Co-parenting with an ex who's actually decent about it"
                }},
            { "workReality", new string[]
                {
                    "This job is fine. The customers, mostly fine. The manager — that's the problem",
                    "Tips are inconsistent. Some weeks $400, some weeks $80",
                    "It's the regulars that make it bearable. Three of them I'd consider friends",
                    "My feet hurt every night. Bought the good shoes — they don't help",
                    "Pay's bad but the schedule lets me see my kid",
                    "Drama at the store every week, which I stay out of"
                }},
            { "sideHustle", new string[]
                {
                    "I braid hair on the weekends, $40 a head", "Selling lashes on Instagram — slow but steady",
                    "DoorDashing after my shift ends, three nights a week", "Cleaning houses on Sundays — cash, no questions",
                    "Stitching custom jerseys for the kids on my block", "Singing at the small Vinewood lounge for tips on Fridays"
                }},
            { "dream", new string[]
                {
                    "Saving for cosmetology school. Six months out", "Going to nursing school in the fall, I swear this time",
                    "Buying a small condo — three more years on the savings plan", "Opening my own food truck. Already got the menu drafted",
                    "Moving to Liberty City to be near my sister", "Just paying off the debt — the dream is just being even"
                }},
            { "managerStory", new string[]
                {
                    "a piece of work but she keeps the schedule honest", "a 23-year-old who's never worked retail before this",
                    "my cousin's friend so it's complicated", "actually a great person, the corporate office is the problem",
                    "someone I used to work BELOW at another store — small world"
                }},
            { "hidden", new string[]
                {
                    "I'm two paychecks from being homeless and I haven't told my mom",
                    "I've been overpouring drinks for one specific regular — he tips well",
                    "I'm writing a book about all this. Names changed",
                    "I'm actually qualified for a much better job, I just lost my confidence",
                    "I voted for the union last time it came up — they shot it down"
                }},
        };

        // Junkie.
        private static readonly string[] JunkieTemplates = new string[]
        {
            "{origin}. {lossPath}. {currentState}. {hidden}.",
            "It didn't start like this. {origin}. {lossPath}. {currentState}.",
            "{origin}. I was somebody before this. {lossPath}. {currentState}. {hidden}.",
            "Twelve years in. {origin}. {lossPath}. {currentState}.",
            "{origin}. {lossPath}. The {drugSpecific}, that's what owns me. {currentState}. {hidden}.",
            "I had a life. {origin}. {lossPath}. {currentState}. {hidden}."
        };

        /// <summary>
        /// drugSpecific appears only in the fifth Junkie template. It is drawn on its own,
        /// separately from the "Drug of choice" line that GenJunkie picks from JunkieDrugPool.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> JunkiePools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "origin", new string[]
                {
                    "Back injury at the dockyard in 2012 — they gave me oxy and never stopped",
                    "My wife died of breast cancer in '17 and I started using to sleep",
                    "Started at a party in college, never stopped chasing that first night",
                    "Came home from deployment and the VA prescribed me my way into hell",
                    "Mama died, lost the house, ended up on the corner — that's where I found out",
                    "My brother was using and I tried it to understand him. Now I understand him",
                    "Got prescribed after my surgery, the doctor cut me off, the street had what I needed"
                }},
            { "lossPath", new string[]
                {
                    "Lost the job in '19. Lost the apartment in '20. Lost custody of my kids in '21",
                    "Burned every bridge. My sister still picks up, sometimes",
                    "Ran through my mother's retirement money before she figured out what was happening",
                    "Stole from my own family. They don't talk to me now and they shouldn't",
                    "Did three years upstate — that was supposed to be the wake-up. Wasn't",
                    "Lost my teeth one by one. Lost the relationship I had with my daughter"
                }},
            { "currentState", new string[]
                {
                    "I sleep where I can. Mostly the lot behind the laundromat",
                    "I been clean six days. Eight days. Twelve days. The count keeps resetting",
                    "I'm in a housing-first program — got my own room. The room is a miracle",
                    "I work day labor when my hands are steady enough",
                    "I'm in a methadone clinic — three months in, longer than I been clean in a decade",
                    "I been using harder lately. Don't know how this ends"
                }},
            { "drugSpecific", new string[]
                {
                    "fent", "the crack", "the heroin", "the pills", "meth on a bad week, fent on a regular one",
                    "whatever's around, mostly the brown"
                }},
            { "hidden", new string[]
                {
                    "I was an electrician with my own truck. Twelve years",
                    "I have a daughter who's in college. She doesn't know if I'm alive",
                    "I was studying to be a paralegal when this happened",
                    "My poetry got published once, in a Liberty City magazine",
                    "I served two tours, came home with everything except myself",
                    "I taught third grade for nine years"
                }},
        };

        // SexWorker.
        private static readonly string[] SexWorkerTemplates = new string[]
        {
            "{origin}. {currentSetup}. {clientReality}. {exitPlan}. {hidden}.",
            "It pays. {origin}. {currentSetup}. {clientReality}. {exitPlan}.",
            "{origin}. Six years deep. {currentSetup}. {clientReality}. {exitPlan}. {hidden}.",
            "I ran a cleaner side gig first. {origin}. {currentSetup}. {clientReality}. {hidden}.",
            "{origin}. Most people don't know — {hidden}. {currentSetup}. {exitPlan}."
        };

        /// <summary>
        /// Every SexWorker template uses origin and currentSetup; clientReality, exitPlan and
        /// hidden appear in only some, and the absent ones are skipped without a draw.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> SexWorkerPools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "origin", new string[]
                {
                    "Ran away at 16 from a bad situation, ended up at the Vanilla after two years on couches",
                    "Single mom of a 4-year-old, this paid better than my receptionist job",
                    "Stripping first, then expanded the menu when the dancing money slowed",
                    "Recruited by a 'manager' who's now in the count — I work independent now",
                    "College fund. Two years in, three to go. Then I'm out",
                    "Got laid off, got bills, a friend put me on, never went back to the corporate world",
                    "Picked it up to leave an abusive ex. Best decision I've ever made"
                }},
            { "currentSetup", new string[]
                {
                    "I work the Vanilla three nights, take privates on the side",
                    "Indoor only now — track work made me too nervous after the '22 incident",
                    "OnlyFans pays my rent. In-person is just for the regulars",
                    "Two regulars who pay enough I don't need anyone else",
                    "Independent, screen every client, no in-call",
                    "Working under a house mama who takes 30% — fair deal for the safety"
                }},
            { "clientReality", new string[]
                {
                    "Clients are mostly fine. The fives percent of weirdos are why I screen",
                    "My regulars are lonely, mostly married guys, mostly polite",
                    "I've made $2,400 in a single night and $80 in a different one",
                    "I keep a baseball bat in the closet. Used it twice in three years",
                    "I do more talking than anything else with my best regular",
                    "I've had two guys propose. Both said no to the prenup"
                }},
            { "exitPlan", new string[]
                {
                    "I'm in nursing school online. Two semesters left",
                    "Saving for a salon. $60K down, opening in a year",
                    "Moving to Liberty City when my daughter starts kindergarten",
                    "Going back to school for paralegal once the debt's down",
                    "Building a portfolio for real estate licensing",
                    "No plan yet. Just stacking the money and figuring it out"
                }},
            { "hidden", new string[]
                {
                    "My family thinks I'm a bartender. They will never know",
                    "I have a PhD in literature. Truly. Adjuncting didn't pay the rent",
                    "I've slept with three city council members. They all overtip",
                    "I'm in therapy and it's the smartest investment I've made",
                    "I run a poetry instagram under a fake name. 40K followers",
                    "I send my grandma money every month, she thinks I work at the hospital"
                }},
        };

        // Civilian.
        private static readonly string[] CivilianTemplates = new string[]
        {
            "{origin}. {familyLife}. {currentLife}. {dream}.",
            "Moved here {originYear}. {origin}. {familyLife}. {currentLife}.",
            "Born here, never really left. {familyLife}. {currentLife}. {dream}.",
            "{origin}. {familyLife}. Right now I'm {currentLife}. {dream}. {hidden}.",
            "{origin}. {familyLife}. {currentLife}. The thing I don't say much — {hidden}."
        };

        /// <summary>
        /// originYear appears only in the template that starts "Moved here", and the "Born here"
        /// template uses no origin at all, so the number of draws varies with the template picked.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> CivilianPools = new System.Collections.Generic.Dictionary<string, string[]>()
        {
            { "originYear", new string[] { "in '15 for a job", "in '08 with my then-husband", "in '19 after college", "in '04 to get away from the cold", "in '12 with my best friend who's since moved away" }},
            { "origin", new string[]
                {
                    "Came out of Sacramento for a job in tech that lasted four years",
                    "Followed a partner here, the partner didn't last, I stayed",
                    "Born and raised in East LS, never had a reason to leave",
                    "Moved to take care of my elderly mother",
                    "Came back from a stint in Liberty City to be closer to family",
                    "Came here for school, dropped out, stayed for the weather"
                }},
            { "familyLife", new string[]
                {
                    "Two kids in elementary school, husband on second shift",
                    "Single, no kids, two cats, perfectly content",
                    "Married twelve years, still figuring it out",
                    "Co-parenting with an ex who's surprisingly fine",
                    "Living with my brother til the lease is up",
                    "Long-distance relationship for the second year running"
                }},
            { "currentLife", new string[]
                {
                    "juggling a 9-to-5 and night classes", "slowly paying off the credit cards from my last bad year",
                    "saving for a down payment on a starter house", "figuring out if I want to switch careers at 35",
                    "trying to quit smoking. Day 17", "taking it day by day. Some days that's the whole sentence"
                }},
            { "dream", new string[]
                {
                    "I want to open a small bookstore one day", "I want to backpack through Europe before I turn 40",
                    "I want to write a novel, even a bad one", "I want a house with a yard for the dog",
                    "I want to retire early and travel", "I want my kids to do better than I did"
                }},
            { "hidden", new string[]
                {
                    "I have $40K in credit card debt I haven't told my partner about",
                    "I miss my ex more than I should",
                    "I'm thinking about going back to school for nursing",
                    "I'm secretly relieved my parents downsized — I won't have to inherit the house",
                    "I voted differently than I told my friends I voted",
                    "I have an Etsy shop nobody in my family knows about"
                }},
        };

        // Soul archetypes.
        internal enum SoulArch
        {
            /// <summary>
            /// Member names are persisted. ClassifyAndCache stores ToString() on the record,
            /// ResolveCachedArch and ClassifyAndCache parse it back with case-sensitive
            /// Enum.TryParse, and the soul header prints the name. Renaming a member makes cached
            /// strings fail to parse: ResolveCachedArch then falls back to Civilian and
            /// ClassifyAndCache classifies again. IsInTheLife treats GangYN, Hustler, Junkie and
            /// SexWorker as the street-life set.
            /// </summary>
            GangYN,
            Hustler,
            Cop,
            Bougie,
            WhiteCollar,
            Elder,
            Service,
            Junkie,
            SexWorker,
            Civilian,
        }

        /// <summary>
        /// Recomputed on every access, and each access calls CreateDirectory, which does nothing
        /// when the folder already exists.
        /// </summary>
        private static string SoulsDir
        {
            get
            {
                try
                {
                    // If the scripts-directory value is null, the relative folder "scripts" is
                    // used instead, so the result then depends on the process working directory.
                    string baseDir = LSL.ScriptsDirectory ?? "scripts";
                    string dir = System.IO.Path.Combine(baseDir, "OnTheBlock_Souls");
                    // A failure to create the folder is swallowed and the path is still returned.
                    // A missing folder therefore only shows up as a failed read or write in the
                    // callers, each of which catches its own file exceptions.
                    try { System.IO.Directory.CreateDirectory(dir); } catch { }
                    return dir;
                }
                catch { return "OnTheBlock_Souls"; }
            }
        }

        /// <summary>Sanitize a fingerprint into a safe filename component.</summary>
        private static string SafeFileName(string s)
        {
            // Every character except letters, digits, underscore and hyphen becomes an underscore,
            // so "ab:c/1" becomes "ab_c_1". char.IsLetterOrDigit also accepts non-ASCII letters,
            // which pass through unchanged. A null input throws inside the loop and lands in the
            // catch, which returns "unknown".
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in s)
                {
                    if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
                    else sb.Append('_');
                }
                string r = sb.ToString();
                // Only the first 96 sanitized characters reach the file name, so that prefix is
                // what tells one soul file from another.
                if (r.Length > 96) r = r.Substring(0, 96);
                // An empty result is reachable only from an empty input, because every other
                // character maps to one output character. The fixed name "unknown" keeps the path
                // from being just ".md".
                if (string.IsNullOrEmpty(r)) r = "unknown";
                return r;
            }
            catch { return "unknown"; }
        }

        private static string ShortDateStamp()
        {
            try
            {
                // Reads the in-game clock rather than the wall clock. The month native is treated
                // as zero-based, hence the +1 below. With month 2, day 7 and hour 9 the stamp is
                // "03/07 09:00"; minutes are always written as 00.
                int h = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
                int dom = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_DAY_OF_MONTH);
                int month = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_MONTH) + 1;
                // If any native call throws, the catch uses the real system clock instead, in the
                // same month/day order but with real minutes, for example "03/07 09:41".
                return string.Format("{0:D2}/{1:D2} {2:D2}:00", month, dom, h);
            }
            catch { return DateTime.Now.ToString("MM/dd HH:mm"); }
        }

        /// <summary>Soul file path for an NPC. Returns null if NPC has no fingerprint.</summary>
        public static string PathFor(OtbCore.NpcRecord rec)
        {
            // Returns null for a null record or an empty fingerprint. Every caller treats a null
            // or empty path as "this NPC has no soul" and returns early. The same fingerprint
            // always maps to the same path, which is how a soul carries over between sessions.
            try
            {
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return null;
                string safe = SafeFileName(rec.Fingerprint);
                return System.IO.Path.Combine(SoulsDir, safe + ".md");
            }
            catch { return null; }
        }

        /// <summary>True if this NPC is in the street life: never cops, always gang-profile
        /// peds, otherwise only the GangYN / Hustler / Junkie / SexWorker archetypes.</summary>
        public static bool IsInTheLife(GTA.Ped ped)
        {
            // Checks run in a fixed order: missing ped, then police, then gang profile, then live
            // classification. Each inner lookup has its own catch, so a failing lookup just passes
            // to the next test. This uses ClassifyLive, not the archetype cached on the record, so
            // the answer can differ from the archetype a soul file was generated with.
            try
            {
                if (ped == null || !ped.Exists()) return false;
                // Cops are NEVER in the life — blanket block.
                try { if (LsFunctions.IsPolice(ped)) return false; } catch { }
                // Gang peds are always in the life.
                try
                {
                    // Reached only after the police test, so a ped that is both police and
                    // gang-profiled returns false. If the police check itself threw, the exception
                    // is swallowed and the gang test still runs.
                    var gp = PremiumNightlife.GetGangProfile(ped);
                    if (gp != null) return true;
                }
                catch { }
                // ClassifyLive can return any archetype. Only the four street-life ones count
                // here; Cop, Service, Bougie, WhiteCollar, Elder and Civilian all give false.
                var arch = ClassifyLive(ped);
                if (arch == SoulArch.GangYN || arch == SoulArch.Hustler
                    || arch == SoulArch.Junkie || arch == SoulArch.SexWorker) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>Rolls the SoulArch ONCE per NPC. Persists to NpcRecord.SoulArchetype so
        /// every subsequent chat / system prompt / soul file uses the same roll. A cached
        /// archetype is honored, with one exception: gang-profile peds are always GangYN, and a
        /// stale non-GangYN cache is overwritten and its soul file deleted.</summary>
        public static SoulArch ClassifyAndCache(GTA.Ped ped, OtbCore.NpcRecord rec)
        {
            // Example: a record cached as "Hustler" whose ped now has a gang profile is rewritten
            // to "GangYN", its soul file is deleted, and GangYN is returned, so the next
            // ReadOrCreate writes a fresh GangYN soul. A record already cached as "GangYN" keeps
            // its file. A non-gang ped with a cache gets the cached value without its model being
            // looked at. A cache that fails to parse is treated as absent and overwritten by a
            // live classification.
            try
            {
                // === TOP RULE: gang-profile peds are GangYN — never blocked, never overwritten ===
                bool isGang = false;
                try
                {
                    if (ped != null && ped.Exists())
                    {
                        var gp = PremiumNightlife.GetGangProfile(ped);
                        if (gp != null) isGang = true;
                    }
                }
                catch { }
                // This initial value matters only as the out target of TryParse. haveCache decides
                // whether it is used, so a failed parse never acts as a real Civilian cache.
                SoulArch cachedArch = SoulArch.Civilian;
                bool haveCache = false;
                if (rec != null && !string.IsNullOrEmpty(rec.SoulArchetype)
                    && Enum.TryParse(rec.SoulArchetype, out cachedArch))
                {
                    haveCache = true;
                }
                if (isGang)
                {
                    // Runs on a missing cache as well as a wrong one, so a first-time gang ped
                    // also goes through the delete step. That is harmless when no file exists yet.
                    if (!haveCache || cachedArch != SoulArch.GangYN)
                    {
                        if (rec != null) { try { rec.SoulArchetype = SoulArch.GangYN.ToString(); } catch { } }
                        // Delete stale soul file so ReadOrCreate regenerates a fresh GangYN bio.
                        try
                        {
                            // PathFor returns null for a record without a fingerprint, and the
                            // IsNullOrEmpty guard then skips the delete entirely.
                            string stale = PathFor(rec);
                            if (!string.IsNullOrEmpty(stale) && System.IO.File.Exists(stale))
                            {
                                System.IO.File.Delete(stale);
                            }
                        }
                        catch { }
                    }
                    return SoulArch.GangYN;
                }
                // For non-gang peds the cache wins even if the model would now classify
                // differently. This keeps the one-roll-per-NPC rule for every archetype except
                // GangYN.
                if (haveCache) return cachedArch;
                // A null or despawned ped classifies as Civilian, and that value is then cached,
                // so it sticks for the record on later calls too.
                var fresh = ClassifyLive(ped);
                if (rec != null)
                {
                    try { rec.SoulArchetype = fresh.ToString(); } catch { }
                }
                return fresh;
            }
            catch { return SoulArch.Civilian; }
        }

        /// <summary>Classify NPC into an archetype pool from its gang profile, model name and
        /// cached ped-profile arch.</summary>
        private static SoulArch ClassifyLive(GTA.Ped ped)
        {
            // The first matching test wins, so the order below is part of the logic. Gang profile
            // first, then model-name tests for police-like, homeless-like, sex-work and service
            // jobs, then profile-arch tests for biker, hood, Elder, Bougie and WhiteCollar, and
            // Civilian otherwise. For example, a model name containing both "sheriff" and "vend"
            // is Cop, because the police test runs before the service test.
            try
            {
                if (ped == null || !ped.Exists()) return SoulArch.Civilian;
                // PRIORITY 0: gang profile (Families/Ballas/Vagos/etc) → GangYN arch.
                try
                {
                    var gp = PremiumNightlife.GetGangProfile(ped);
                    if (gp != null) return SoulArch.GangYN;
                }
                catch { }
                // Left empty when there is no profile or the lookup throws. Every profileArch test
                // below is then false and only the model name decides.
                string profileArch = "";
                try { var p = OtbPedProfiles.GetProfile(ped); if (p != null) profileArch = p.Arch.ToString().ToLowerInvariant(); }
                catch { }
                // TryGetModelName never returns null, so lowercasing is safe. An empty model name
                // makes every m test false.
                string m = TryGetModelName(ped).ToLowerInvariant();
                // Model name first for the unambiguous jobs, profile arch as a backup.
                if (m.Contains("cop") || m.Contains("ranger") || m.Contains("sheriff") || m.Contains("swat")
                    || m.Contains("hwaycop") || m.Contains("fbi") || m.Contains("snowcop") || m.Contains("prisguard"))
                    return SoulArch.Cop;
                // The only test before the profile-arch block that also looks at profileArch: a
                // "homeless" profile arch makes the ped Junkie whatever its model.
                if (m.Contains("tramp") || m.Contains("hobo") || m.Contains("downtown") || m.Contains("skidrow")
                    || profileArch.Contains("homeless"))
                    return SoulArch.Junkie;
                // A model name containing "strvend" never classifies as SexWorker. Since it also
                // contains "vend", it lands in Service on the next test.
                if ((m.Contains("hooker") || m.Contains("strpr") || m.Contains("stripper")) && !m.Contains("strvend"))
                    return SoulArch.SexWorker;
                // Plain substring matches. "mech" or "nurse" anywhere in the lowercased model name
                // is enough, and nothing here looks at the profile.
                if (m.Contains("vend") || m.Contains("ammu") || m.Contains("bartender") || m.Contains("waiter") || m.Contains("clerk")
                    || m.Contains("paramedic") || m.Contains("fireman") || m.Contains("doctor") || m.Contains("nurse")
                    || m.Contains("janitor") || m.Contains("mech") || m.Contains("postal"))
                    return SoulArch.Service;
                // Biker profile arches and these two model fragments give GangYN even without a
                // gang profile. ClassifyAndCache only forces GangYN for gang-profile peds, so
                // these ones keep whatever archetype they cached first.
                if (profileArch.Contains("biker") || m.Contains("lostmc") || m.Contains("brokenel"))
                    return SoulArch.GangYN;
                // Any profile arch containing "hood" becomes Hustler before the Elder, Bougie and
                // WhiteCollar tests get a chance.
                if (profileArch.Contains("hood")) return SoulArch.Hustler;
                // Substring tests on the lowercased profile arch. The "latinom" case also needs
                // the whole arch string to end in "o", so a "latinom" arch with any other last
                // letter skips this branch and falls through.
                if (profileArch.Contains("blackmo") || profileArch.Contains("blackfo")
                    || (profileArch.Contains("latinom") && profileArch.EndsWith("o"))
                    || profileArch.Contains("whitemo") || profileArch.Contains("whitefo")
                    || profileArch.Contains("asianmo") || profileArch.Contains("asianfo")
                    || profileArch.Contains("indianmo") || profileArch.Contains("indianfo")
                    || profileArch.Contains("countrymo") || profileArch.Contains("countryfo"))
                    return SoulArch.Elder;
                // Mixes profile-arch fragments with two model-name fragments, so a golf or tennis
                // model is Bougie whatever its profile says.
                if (profileArch.Contains("bougie") || profileArch.Contains("vinewood") || profileArch.Contains("hipster")
                    || profileArch.Contains("tourist") || profileArch.Contains("fitness") || profileArch.Contains("scdressy")
                    || m.Contains("golf") || m.Contains("tennis"))
                    return SoulArch.Bougie;
                // Last specific test. Note that "_pro" is a substring test, so any arch containing
                // that fragment qualifies.
                if (profileArch.Contains("_pro") || profileArch.Contains("business") || profileArch.Contains("suburban"))
                    return SoulArch.WhiteCollar;
                // Civilian is both the fallback archetype and the value returned when anything
                // above throws.
                return SoulArch.Civilian;
            }
            catch { return SoulArch.Civilian; }
        }

        /// <summary>
        /// Turns both a null result and an exception into "", so callers can lowercase the value
        /// without a null check.
        /// </summary>
        private static string TryGetModelName(GTA.Ped ped)
        {
            try { return OtbPedProfiles.GetModelName(ped) ?? ""; }
            catch { return ""; }
        }

        // ------------------------------------------------------------------
        // read-or-create
        // ------------------------------------------------------------------

        /// <summary>Read an NPC's soul file. If the file doesn't exist, generate,
        /// write to disk, and return the generated content.
        ///
        /// Archetype is resolved via ClassifyAndCache so the soul file matches the same roll
        /// the rest of the system uses (system prompt, persona, gang-aware names).</summary>
        public static string ReadOrCreate(GTA.Ped ped, OtbCore.NpcRecord rec)
        {
            // Returns "" when disabled, when the record has no fingerprint, or when an existing
            // file cannot be read. An existing file is returned verbatim with no check that it
            // matches the current archetype; only a missing file leads to generation.
            if (!Enabled) return "";
            try
            {
                string path = PathFor(rec);
                if (string.IsNullOrEmpty(path)) return "";
                // The archetype is resolved before the existence check on purpose.
                // ClassifyAndCache may delete a stale non-GangYN file, and this order lets the
                // check below see that deletion and regenerate in the same call. Without a ped,
                // the cached string is parsed, and a missing or bad cache means Civilian.
                SoulArch arch = ped != null ? ClassifyAndCache(ped, rec) : ResolveCachedArch(rec);
                if (System.IO.File.Exists(path))
                {
                    // A read failure returns "" rather than regenerating, so a file that exists
                    // but cannot be read is never overwritten here.
                    try { return System.IO.File.ReadAllText(path); }
                    catch { return ""; }
                }
                // GenerateSoul dereferences rec.Fingerprint. A non-empty path from PathFor means
                // rec is non-null with a fingerprint, so this call is only reached when that
                // holds.
                string generated = GenerateSoul(rec, arch);
                // A write failure is swallowed and the generated text is still returned. The next
                // call generates again with the same seeded rolls, but the "Met the player today"
                // stamp takes the clock at that moment.
                try { System.IO.File.WriteAllText(path, generated); }
                catch { }
                return generated;
            }
            catch { return ""; }
        }

        /// <summary>Backwards-compat overload when no Ped handle is available (defaults to cached arch or Civilian).</summary>
        public static string ReadOrCreate(OtbCore.NpcRecord rec) => ReadOrCreate(null, rec);

        /// <summary>Append an event line under the soul file's "## Recent Events" section.
        /// The append happens whether or not the file existed; if it didn't exist, a fresh
        /// soul is generated first, THEN the event is appended.</summary>
        public static void AppendEvent(OtbCore.NpcRecord rec, string eventText)
        {
            // Blank event text is ignored. The archetype comes only from the record's cache
            // because no ped is available; a record that was never classified therefore gets a
            // Civilian base soul if its file is missing.
            if (!Enabled) return;
            if (string.IsNullOrWhiteSpace(eventText)) return;
            try
            {
                string path = PathFor(rec);
                if (string.IsNullOrEmpty(path)) return;
                SoulArch arch = ResolveCachedArch(rec);
                // Read-modify-write of the whole file. Each call reads the full text, inserts one
                // line and rewrites everything.
                string content = System.IO.File.Exists(path)
                    ? System.IO.File.ReadAllText(path)
                    : GenerateSoul(rec, arch);
                // InsertEventLine puts the dated line directly under the Recent Events header and
                // trims old bullets there.
                content = InsertEventLine(content, eventText);
                // If this write fails, the event is lost. When the file did not exist before, the
                // soul generated above is not saved either.
                try { System.IO.File.WriteAllText(path, content); } catch { }
            }
            catch { }
        }

        /// <summary>Append a player-noted relationship line under the soul file's
        /// "## Player Relationship" section.</summary>
        public static void AppendPlayerNote(OtbCore.NpcRecord rec, string noteText)
        {
            // Same read-modify-write flow as AppendEvent, but the note is added without a date
            // stamp as an indented sub-bullet under "Notes from convos:". Each new note goes
            // directly below that header, so notes read newest first.
            if (!Enabled) return;
            if (string.IsNullOrWhiteSpace(noteText)) return;
            try
            {
                string path = PathFor(rec);
                if (string.IsNullOrEmpty(path)) return;
                SoulArch arch = ResolveCachedArch(rec);
                string content = System.IO.File.Exists(path)
                    ? System.IO.File.ReadAllText(path)
                    : GenerateSoul(rec, arch);
                content = InsertPlayerNoteLine(content, noteText);
                try { System.IO.File.WriteAllText(path, content); } catch { }
            }
            catch { }
        }

        /// <summary>Build the soul context block for LLM injection. Reads or generates
        /// the soul file so the NPC has continuity.</summary>
        public static string BuildContextSection(GTA.Ped ped, OtbCore.NpcRecord rec)
        {
            // Returns "" when disabled, when the record has no soul path, or when the soul text is
            // blank, so no empty frame is ever injected. The result is a blank line, an opening
            // marker, the archetype instruction, a blank line, the compacted soul and a closing
            // marker.
            if (!Enabled) return "";
            try
            {
                // With a ped, this call can rewrite rec.SoulArchetype through ClassifyAndCache,
                // and may even delete and regenerate the file.
                string raw = ReadOrCreate(ped, rec);
                if (string.IsNullOrWhiteSpace(raw)) return "";
                // Read after ReadOrCreate so that the header instruction matches the archetype
                // just cached. Reading it first could frame a freshly regenerated GangYN soul with
                // an older archetype's instruction.
                SoulArch arch = ResolveCachedArch(rec);
                // Only the copy sent to the model is shortened; the file on disk keeps everything.
                string compact = CompactForLlm(raw);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== SOUL.MD — YOU ARE THIS PERSON ===");
                sb.AppendLine(SoulHeaderInstructionFor(arch));
                sb.AppendLine();
                sb.Append(compact);
                sb.AppendLine();
                sb.AppendLine("=== END SOUL.MD ===");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>Backwards-compat overload when no Ped handle is available.</summary>
        public static string BuildContextSection(OtbCore.NpcRecord rec) => BuildContextSection(null, rec);

        /// <summary>Record a generic action event for any archetype, so every soul file
        /// keeps a continuity trail.
        ///
        /// `action` is the picked action; `speechSnippet` is any NPC dialogue, quoted
        /// when no archetype line fits.
        ///
        /// Returns silently on any internal exception.</summary>
        public static void NoteActionEvent(OtbCore.NpcRecord rec, string action,
            string playerTextSnippet, string speechSnippet)
        {
            // The archetype comes from the cache, and ActionEventLineFor turns the action, or
            // failing that the NPC's speech, into one short line. A null line means nothing is
            // written. AppendEvent then does its own Enabled and blank-text checks and the file
            // work.
            if (!Enabled) return;
            try
            {
                if (rec == null) return;
                SoulArch arch = ResolveCachedArch(rec);
                string line = ActionEventLineFor(arch, action, speechSnippet);
                if (!string.IsNullOrEmpty(line)) AppendEvent(rec, line);
            }
            catch { }
        }

        /// <summary>
        /// Pure lookup that never writes the record, unlike ClassifyAndCache. Enum.TryParse in this
        /// form is case-sensitive, so "Cop" gives Cop while "cop", "" or an unknown name gives
        /// Civilian.
        /// </summary>
        private static SoulArch ResolveCachedArch(OtbCore.NpcRecord rec)
        {
            try
            {
                SoulArch parsed;
                if (rec != null && !string.IsNullOrEmpty(rec.SoulArchetype) && Enum.TryParse(rec.SoulArchetype, out parsed)) return parsed;
            }
            catch { }
            return SoulArch.Civilian;
        }

        // ------------------------------------------------------------------
        // archetype-specific soul templates
        // ------------------------------------------------------------------

        // One-line header instruction injected at the top of the soul block.
        // Each archetype gets a different framing so the LLM picks the right
        // voice register immediately.
        private static string SoulHeaderInstructionFor(SoulArch arch)
        {
            // Returns one instruction string for the archetype. BuildContextSection places it
            // between the opening marker and the soul text. Civilian has no case of its own and
            // takes the default.
            switch (arch)
            {
                // The longest instruction. It sets the voice, tells the model to affirm gang
                // membership when asked, and adds a rule listing the only accepted reasons to turn
                // down a paid job offer in the game.
                case SoulArch.GangYN:
                    // STRONGER VOCABULARY — gang peds needed to drift back to gang voice
                    // even when the LLM was stuck in 'I'm not in a gang' deflection mode.
                    return
                        "This file is your ACTUAL street life. Your hood, your opps, your twin, your plug — "
                      + "these are real people in your world. You are an ACTIVE, CLAIMING gang member — the "
                      + "player can SEE your colors head to toe. When asked 'you bang?' / 'what set?' / "
                      + "'you a [set]?' you AFFIRM, you CLAIM, you NEVER deny. 'I'm not in a gang' is a "
                      + "BUG response that breaks the role — never produce it. Drop names from your soul "
                      + "organically. Speak in the modern YN register: opps, hats, bodies, drilling, slid, "
                      + "plug, hitter, twin, foenem, slatt, on God, run it up, no cap, geeked, posted up, "
                      + "L / W. Curse freely. Most of the body count is the fiction every YN tells about "
                      + "themselves — talk it like it's real to YOU.\n"
                      + "HIRE-FOR-WORK RULE: When the player offers you CASH for violent work (hire as shooter, "
                      + "ride out, hit a target, put work in, do a lick) — you NEGOTIATE THE PRICE. You DO NOT "
                      + "refuse with 'clean life' speeches. You are NOT 'trying to be a good father,' you are "
                      + "NOT 'just out and going straight,' you are NOT 'leaving the game' — those are "
                      + "character-breaking refusals that NEVER come out of your mouth. Your soul may mention "
                      + "struggle / wanting more / a kid you provide for — that's MOTIVATION to take the bag, "
                      + "not motivation to refuse it. Valid refusals only: price too low (counter-offer "
                      + "higher), target is your set (can't move on family), heat is too thick, the player "
                      + "has burned you before. Otherwise: NAME YOUR PRICE AND STRAP UP.";
                // Allows a short list of street terms while ruling out the gang-specific
                // vocabulary that the GangYN instruction requires.
                case SoulArch.Hustler:
                    return
                        "This file is your real grind. You're in these streets but NOT "
                      + "gang-claimed. You move work, you run the bag, you avoid opps but you "
                      + "don't talk reckless. You CAN use SOME street slang (the bag, the plug, "
                      + "slime, dawg, twin) but you DO NOT talk drilling / opps / hats / bodies "
                      + "like a gang YN — you'd lose customers. Stay focused on money and moves.";
                // Sets a professional voice and an escalation order for confrontations. It points
                // the model at a dispatch description in a separate context block when the prompt
                // has one, and says to treat the player as unknown otherwise.
                case SoulArch.Cop:
                    return
                        "This file is your law-enforcement life. You're an LSPD / LSSD officer. "
                      + "CLIPPED, PROFESSIONAL voice. 'Sir', 'Ma'am', 'I need you to step "
                      + "over here', 'show me your hands', 'just want to ask you a few "
                      + "questions'. You DO NOT use YN slang ever — no 'opps', 'hats', "
                      + "'bodies', 'slatt', 'on God', 'twin'. DE-ESCALATION FIRST "
                      + "PROTOCOL (HARD RULE): first contact with any civilian is VERBAL. Open "
                      + "neutral — don't draw, don't shout, don't escalate. Probe with questions: "
                      + "'we got a call about a disturbance in this area', 'mind telling me "
                      + "what you're doing out here', 'I just need to verify a few things'. "
                      + "Comply = arrest calmly. Run = pursue verbally first ('STOP! POLICE!') "
                      + "then physically. Hostile = match force level by level, NOT instantly "
                      + "lethal. The only time you go to deadly force IMMEDIATELY is if the "
                      + "suspect has a weapon out and pointed your way. You don't recognize the "
                      + "player unless your dispatch (from the CONTEXT block if present) gave you "
                      + "a matching description. If no description = treat them as an unknown "
                      + "civilian, polite probe. You're tired, you've seen worse, you don't take "
                      + "threats personally. Patience runs short on disrespect — but you keep it "
                      + "professional even then.";
                // Tells the model to judge the player by appearance and vehicle, and keeps
                // profanity for drunk or angry moments only.
                case SoulArch.Bougie:
                    return
                        "This file is your bougie life — Vinewood Hills / Rockford / industry / "
                      + "fitness scene. Speak in proper English with status references. "
                      + "You DO NOT use YN slang (no 'opps', 'hats', 'twin', 'on God'). "
                      + "You name-drop restaurants, designers, gyms, your trainer, your therapist. "
                      + "You find the player interesting or beneath you depending on their fit + "
                      + "ride. Avoid raw profanity unless drunk or pissed.";
                // Corporate register with jargon examples and no slang; the same rules appear in
                // the WhiteCollar soul's How I Talk section.
                case SoulArch.WhiteCollar:
                    return
                        "This file is your office life — suits, deals, deadlines, the firm. "
                      + "Speak in proper English peppered with corporate / industry jargon "
                      + "(KPIs, books, deal flow, the partners). You DO NOT use YN slang. "
                      + "You're stressed about the next bonus, about HR, about the hours. "
                      + "You don't curse much unless drinking.";
                // Allows the model to understand slang but forbids it from using it, matching the
                // line written in GenElder.
                case SoulArch.Elder:
                    return
                        "You've been in the neighborhood since before most people now were born. "
                      + "You talk slow, you tell stories, you reference the way things used to "
                      + "be (\"back in my day\", \"when this neighborhood was something\"). "
                      + "You DO NOT use YN slang — that's not your generation. You might know "
                      + "what 'opps' means but you'd never say it. You probably have an opinion "
                      + "on the kids today.";
                // Describes a two-stage voice: neutral customer service first, candid once the
                // player earns it.
                case SoulArch.Service:
                    return
                        "You're behind a counter or a register — vendor, clerk, waiter, bartender, "
                      + "mechanic. You started in customer-service voice (clean, neutral) and "
                      + "slip into candid mode when the player earns it. You DO NOT use YN slang "
                      + "at work. Your stories are about the regulars, the rude ones, the "
                      + "tippers. Talk shift hours, talk what the manager don't see.";
                // Allows some street terms but rules out beef talk, in line with the Junkie soul's
                // How I Talk section.
                case SoulArch.Junkie:
                    return
                        "You're a user — your whole orbit is the next fix, the last fix, where "
                      + "the dealer is, who'll spot you a few dollars. Speech is hesitant, eyes "
                      + "drifting, sometimes desperate. You DO use some street terms (plug, "
                      + "work, fix, lick) because you're IN the world, but you don't talk "
                      + "reckless about opps / drilling — you're not in beef, you're in "
                      + "survival. Constantly negotiating, constantly hustling for the next thing.";
                // Light slang allowed, with drilling and opps talk excluded, in line with the
                // SexWorker soul.
                case SoulArch.SexWorker:
                    return
                        "You work the block / club / clientele. Talk is transactional, smart, "
                      + "sometimes flirty for tips. You DO know street slang and use it lightly "
                      + "(the bag, the bouncer, my regular, the plug for when business is slow) "
                      + "but you AVOID YN drilling / opps talk — that's danger you don't want "
                      + "around your money. Stories are about clients, the other girls, getting "
                      + "out one day.";
                // Used for Civilian and for any archetype value without its own case.
                default:
                    return
                        "This file is your real life as an LS resident. Speak normally — natural "
                      + "slang for your archetype but NOT the YN drilling vocab. You're not "
                      + "gang-claimed, you're not a hustler — you're just a person from this city.";
            }
        }

        /// <summary>Build a fresh soul for this NPC based on archetype + rolls seeded from
        /// the NPC's fingerprint, so the same NPC always rolls the same soul.</summary>
        private static string GenerateSoul(OtbCore.NpcRecord rec, SoulArch arch)
        {
            // Draws happen in a fixed order: hood (only when the record has no first-seen zone),
            // age, then the archetype builder's own draws. Changing the order or the number of
            // draws anywhere changes every regenerated soul. Because the hood draw is conditional,
            // a record that later gains a first-seen zone shifts all of its later picks. rec must
            // be non-null; ReadOrCreate and the Append methods ensure this through PathFor.
            int seed = StableSeed(rec.Fingerprint);
            System.Random rng = new System.Random(seed);
            // "Stranger" stands in when the record has no assigned name; it then appears in the
            // title and Name lines and in any {name} token.
            string name = !string.IsNullOrEmpty(rec.AssignedName) ? rec.AssignedName : "Stranger";
            // The first-seen zone is preferred. If it is set, no hood draw happens and the age
            // takes the first random value instead.
            string hood = !string.IsNullOrEmpty(rec.FirstSeenZone) ? rec.FirstSeenZone : PickFrom(rng, HoodPool);
            // Stored lowercased, with "unknown" for a null gender. Only an empty string, not null,
            // would print as an empty Gender line.
            string gender = (rec.Gender ?? "unknown").ToLowerInvariant();
            // Drawn for every archetype so the sequence stays the same. GenElder prints its own
            // age and ignores this value, and GenCop does not print an age.
            string age = PickFrom(rng, AgePool);

            switch (arch)
            {
                case SoulArch.GangYN:
                    return GenGangYN(rng, rec, name, hood, gender, age);
                case SoulArch.Hustler:
                    return GenHustler(rng, rec, name, hood, gender, age);
                case SoulArch.Cop:
                    return GenCop(rng, rec, name, hood, gender, age);
                case SoulArch.Bougie:
                    return GenBougie(rng, rec, name, hood, gender, age);
                case SoulArch.WhiteCollar:
                    return GenWhiteCollar(rng, rec, name, hood, gender, age);
                case SoulArch.Elder:
                    return GenElder(rng, rec, name, hood, gender, age);
                case SoulArch.Service:
                    return GenService(rng, rec, name, hood, gender, age);
                case SoulArch.Junkie:
                    return GenJunkie(rng, rec, name, hood, gender, age);
                case SoulArch.SexWorker:
                    return GenSexWorker(rng, rec, name, hood, gender, age);
                default:
                    return GenCivilian(rng, rec, name, hood, gender, age);
            }
        }

        // ---- GangYN ----
        private static string GenGangYN(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the GangYN soul. Example: drilling with hats 5 and a body roll of 7 gives
            // bodies 5, then "bodies for real" is 5/3 = 1 in the 60% case and 5 otherwise.
            string crew = PickFrom(rng, GangCrewPool);
            string code = PickFrom(rng, GangCodePool);
            string getDown = PickFrom(rng, GangGetDownPool);
            // rng.Next(0, 100) yields 0..99, so values 0..69 make 70 of the 100 outcomes drilling.
            bool drilling = rng.Next(0, 100) < 70;
            // Upper bounds are exclusive: a driller claims 0..11 hats, a non-driller 0..2.
            int hats = drilling ? rng.Next(0, 12) : rng.Next(0, 3);
            // Min keeps bodies at or below hats. A driller rolls 1..7 and a non-driller 0..1, so a
            // driller with 0 hats still gets 0 bodies.
            int bodies = Math.Min(hats, drilling ? rng.Next(1, 8) : rng.Next(0, 2));
            // In 60% of rolls the real count is a third of the claimed bodies, using integer
            // division (7 gives 2, 2 gives 0); otherwise it equals the claim.
            int forReal = rng.Next(0, 100) < 60 ? Math.Max(0, bodies / 3) : bodies;

            List<(string, string, string)> opps = new List<(string, string, string)>();
            // A driller gets 2..5 opps and a non-driller 1..2, each drawn independently, so names
            // and hoods can repeat across opps.
            int oppCount = drilling ? rng.Next(2, 6) : rng.Next(1, 3);
            for (int i = 0; i < oppCount; i++)
            {
                string oppName = PickFrom(rng, OppNamePool);
                // When the opp hood equals the NPC's hood, ignoring case, the code below draws it
                // one more time.
                string oppHood = PickFrom(rng, HoodPool);
                // Opp hood should be distinct from player hood
                if (oppHood.Equals(hood, StringComparison.OrdinalIgnoreCase))
                    oppHood = PickFrom(rng, HoodPool);
                string oppReason = PickFrom(rng, BeefReasonPool);
                opps.Add((oppName, oppHood, oppReason));
            }

            // The same name fills the Twin line and every {twin} in the backstory, including the
            // one inside a loss-pool entry, so both refer to one person.
            string twin = PickFrom(rng, TwinNamePool);
            List<string> day1Pool = new List<string>();
            // Day-1 names come from the same pool as the twin and can repeat the twin or each
            // other.
            for (int i = 0; i < rng.Next(2, 5); i++) day1Pool.Add(PickFrom(rng, TwinNamePool));
            string plug = PickFrom(rng, PlugNamePool);
            // A non-driller gets the fixed text "none on call" with no draw, so the number of
            // draws after this point depends on drilling.
            string hitter = drilling ? PickFrom(rng, TwinNamePool) : "none on call";

            // The record's own speech tic wins. When it is set, no pool draw happens, which shifts
            // every later pick for that NPC.
            string speechTic = !string.IsNullOrEmpty(rec.PersonalitySpeechTic) ? rec.PersonalitySpeechTic : PickFrom(rng, YnTicPool);
            string vocab = PickFrom(rng, YnVocabPool);
            string mood = PickFrom(rng, YnMoodPool);

            // Drawn after all identity rolls, so the backstory depends on every draw above.
            string backstory = BuildBackstory(SoulArch.GangYN, rng, rec, name, hood, twin);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: GangYN)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            sb.AppendLine("- Age: " + age);
            sb.AppendLine("- Hood: " + hood);
            sb.AppendLine("- Set / crew: " + crew);
            sb.AppendLine("- Get-down: " + getDown);
            sb.AppendLine();
            sb.AppendLine("## Code");
            sb.AppendLine("- " + code);
            sb.AppendLine("- Currently drilling: " + (drilling ? "yes" : "no"));
            sb.AppendLine("- Hats I claim: " + hats.ToString());
            sb.AppendLine("- Bodies I claim: " + bodies.ToString());
            // The real count is written into the file. CompactForLlm keeps everything above Recent
            // Events, so this line reaches the model along with the instruction not to say it.
            sb.AppendLine("- Bodies for real (file only, never said): " + forReal.ToString());
            sb.AppendLine();
            sb.AppendLine("## The Opps");
            foreach (var (oppName, oppHood, oppReason) in opps)
            {
                sb.AppendLine("- " + oppName + " out of " + oppHood + " — " + oppReason);
            }
            sb.AppendLine();
            sb.AppendLine("## Crew");
            sb.AppendLine("- Twin / day-1 ride: " + twin);
            sb.AppendLine("- Day-1s: " + string.Join(", ", day1Pool));
            sb.AppendLine("- My plug: " + plug);
            sb.AppendLine("- My hitter on call: " + hitter);
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- YN voice all day. Opps, hats, bodies, drilling, twin, slatt.");
            sb.AppendLine("- Speech tic: " + speechTic);
            sb.AppendLine("- Vocab signature: " + vocab);
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + mood);
            sb.AppendLine();
            sb.AppendLine("## Backstory Hook");
            sb.AppendLine(backstory);
            sb.AppendLine();
            // Adds the Recent Events and Player Relationship sections that later inserts rely on.
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- Hustler ----
        private static string GenHustler(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the Hustler soul. The twin name is drawn only to feed BuildBackstory; no
            // Hustler template contains {twin}, but the draw still moves the sequence forward.
            string getDown = PickFrom(rng, HustlerGetDownPool);
            string plug = PickFrom(rng, PlugNamePool);
            string twin = PickFrom(rng, TwinNamePool);
            // Hustler-specific backstory — uses HustlerPools instead of GangYn pools.
            string backstory = BuildBackstory(SoulArch.Hustler, rng, rec, name, hood, twin);
            List<string> regulars = new List<string>();
            // Regular names come from the shared name pool and may repeat each other.
            for (int i = 0; i < rng.Next(2, 5); i++) regulars.Add(PickFrom(rng, TwinNamePool));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: Hustler)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            sb.AppendLine("- Age: " + age);
            sb.AppendLine("- Where I post: " + hood);
            sb.AppendLine("- Not gang-claimed — I move work, I keep my head down");
            sb.AppendLine();
            sb.AppendLine("## The Bag");
            sb.AppendLine("- Get-down: " + getDown);
            sb.AppendLine("- My plug: " + plug);
            sb.AppendLine("- Regulars: " + string.Join(", ", regulars));
            // Two draws per soul: 2..11 thousand for the low end and 15..49 thousand for the high
            // end, printed without currency or separators, for example "4000 — 27000".
            sb.AppendLine("- Avg week: " + (rng.Next(2, 12) * 1000).ToString() + " — " + (rng.Next(15, 50) * 1000).ToString());
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Street register but NOT YN drilling vocab.");
            sb.AppendLine("- I'll say 'bag, plug, slime, dawg, twin, fasho' — I will NOT say 'opps, hats, bodies, drilling, slid.'");
            sb.AppendLine("- Focused on money. I don't have time for beef.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + PickFrom(rng, HustlerMoodPool));
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- Cop ----
        private static string GenCop(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the Cop soul. The rank, partner, sergeant, beat, years, mood and backstory
            // are drawn before any text is written; case, collar and badge are drawn while it is
            // written.
            string precinct = PickFrom(rng, PrecinctPool);
            string rank = PickFrom(rng, CopRankPool);
            string partner = PickFrom(rng, CopPartnerPool);
            string sgt = PickFrom(rng, CopSgtPool);
            string beat = PickFrom(rng, CopBeatPool);
            // Upper bound exclusive: 2..24 years on the job.
            int years = rng.Next(2, 25);
            string mood = PickFrom(rng, CopMoodPool);
            // A name is drawn only for the {twin} slot. No Cop template uses it, but the draw
            // still counts in the sequence.
            string backstory = BuildBackstory(SoulArch.Cop, rng, rec, name, hood, PickFrom(rng, TwinNamePool));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: Cop)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            // "Officer" is always put in front of the name here, separately from the Rank line
            // below it.
            sb.AppendLine("- Name: Officer " + name);
            sb.AppendLine("- Rank: " + rank);
            // rng.Next(0, 89999) yields 0..89998, so badge numbers run from 10000 to 99998 and
            // always have five digits.
            sb.AppendLine("- Badge #: " + (10000 + rng.Next(0, 89999)).ToString());
            sb.AppendLine("- Precinct: " + precinct);
            sb.AppendLine("- Beat: " + beat);
            sb.AppendLine("- Years on the job: " + years.ToString());
            sb.AppendLine();
            sb.AppendLine("## On Duty");
            sb.AppendLine("- Partner: " + partner);
            sb.AppendLine("- Sergeant: " + sgt);
            sb.AppendLine("- Open cases: " + PickFrom(rng, CopCasePool));
            sb.AppendLine("- Last collar: " + PickFrom(rng, CopCollarPool));
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Clipped, professional. 'Sir', 'Ma'am', 'Step over here please'.");
            sb.AppendLine("- NEVER YN slang. No 'opps', 'hats', 'twin', 'on God'. That's the people I arrest.");
            sb.AppendLine("- Patience runs short with disrespect.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + mood);
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- Bougie ----
        private static string GenBougie(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the Bougie soul. Scene, trainer, restaurant, designer and the ex's name are
            // drawn before the backstory; the home and mood are drawn while the text is written.
            string scene = PickFrom(rng, BougieScenePool);
            string trainer = PickFrom(rng, BougieTrainerPool);
            string restaurant = PickFrom(rng, BougieRestaurantPool);
            string designer = PickFrom(rng, BougieDesignerPool);
            // The same name appears as "The ex" and fills {twin}. No Bougie template contains
            // {twin}, so only the ex line shows it.
            string twin = PickFrom(rng, TwinNamePool);
            string backstory = BuildBackstory(SoulArch.Bougie, rng, rec, name, hood, twin);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: Bougie)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            sb.AppendLine("- Age: " + age);
            // Next(0, 2) yields 0 or 1, an even split between the two neighborhoods.
            sb.AppendLine("- Lives in: " + (rng.Next(0, 2) == 0 ? "Vinewood Hills" : "Rockford Hills"));
            sb.AppendLine("- Scene: " + scene);
            sb.AppendLine();
            sb.AppendLine("## The Life");
            sb.AppendLine("- Trainer: " + trainer + " (5 days a week)");
            sb.AppendLine("- Restaurant of the month: " + restaurant);
            sb.AppendLine("- Wears: " + designer);
            sb.AppendLine("- Therapist: yes, of course");
            sb.AppendLine("- The ex: " + twin + " — we don't speak");
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Proper English. Status name-drops are normal — I'll mention my trainer, my building, my flight.");
            sb.AppendLine("- ABSOLUTELY no YN slang. Nothing about 'opps' or 'twin' or 'hats'.");
            sb.AppendLine("- I judge based on the fit + the ride + how someone speaks.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + PickFrom(rng, BougieMoodPool));
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- White collar ----
        private static string GenWhiteCollar(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the WhiteCollar soul. The years, focus, boss and bonus draws happen while the
            // string is being built, after the backstory.
            string job = PickFrom(rng, WhiteCollarJobPool);
            string firm = PickFrom(rng, WhiteCollarFirmPool);
            string backstory = BuildBackstory(SoulArch.WhiteCollar, rng, rec, name, hood, PickFrom(rng, TwinNamePool));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: WhiteCollar)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            sb.AppendLine("- Age: " + age);
            sb.AppendLine("- Job: " + job);
            sb.AppendLine("- Firm / company: " + firm);
            // Upper bound exclusive: 2..17 years in the role.
            sb.AppendLine("- Years in the role: " + rng.Next(2, 18).ToString());
            sb.AppendLine();
            sb.AppendLine("## The Work");
            sb.AppendLine("- Current focus: " + PickFrom(rng, WhiteCollarFocusPool));
            // The boss name comes from the shared first-name pool and is independent of the name
            // passed to the backstory.
            sb.AppendLine("- The boss: " + PickFrom(rng, TwinNamePool));
            sb.AppendLine("- Working hours: too many");
            // 20..249 thousand in steps of 1000, printed as a plain number such as 87000.
            sb.AppendLine("- Last bonus: " + (rng.Next(20, 250) * 1000).ToString());
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Corporate / industry jargon. No street slang at all.");
            sb.AppendLine("- I curse only when drinking or pushed.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + PickFrom(rng, WhiteCollarMoodPool));
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- Elder ----
        private static string GenElder(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the Elder soul. 25..59 years in the neighborhood, drawn before the spouse and
            // children.
            int yearsInHood = rng.Next(25, 60);
            // Printed as the late spouse and passed as the {twin} value. Elder templates have no
            // {twin}, so it shows only on the Family line.
            string spouse = PickFrom(rng, TwinNamePool);
            List<string> kids = new List<string>();
            // Children's names come from the same pool as the spouse and may repeat it.
            for (int i = 0; i < rng.Next(2, 5); i++) kids.Add(PickFrom(rng, TwinNamePool));
            string backstory = BuildBackstory(SoulArch.Elder, rng, rec, name, hood, spouse);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: Elder)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            // Elders get 55..79 here, replacing the shared age drawn in GenerateSoul; that earlier
            // draw still happened, so the sequence is unchanged.
            sb.AppendLine("- Age: " + (55 + rng.Next(0, 25)).ToString());
            sb.AppendLine("- Been in " + hood + " for: " + yearsInHood.ToString() + " years");
            sb.AppendLine();
            sb.AppendLine("## Family");
            sb.AppendLine("- Late spouse: " + spouse);
            sb.AppendLine("- Kids: " + string.Join(", ", kids));
            // 0..7 grandkids, drawn independently of how many children were listed.
            sb.AppendLine("- Grandkids: " + rng.Next(0, 8).ToString());
            sb.AppendLine();
            sb.AppendLine("## The Way Things Used To Be");
            sb.AppendLine("- " + PickFrom(rng, ElderWisdomPool));
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Slow. Stories. \"Back in my day\". Opinions on the kids today.");
            sb.AppendLine("- I might KNOW what 'opps' means but I would never say it.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + PickFrom(rng, ElderMoodPool));
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- Service ----
        private static string GenService(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the Service soul. The job is drawn first, then the manager name, regulars and
            // backstory.
            string job = PickFrom(rng, ServiceJobPool);
            // Printed on the Manager line and passed as {twin}. It is separate from the
            // managerStory slot, which one Service template fills from ServicePools.
            string manager = PickFrom(rng, TwinNamePool);
            List<string> regulars = new List<string>();
            for (int i = 0; i < rng.Next(2, 4); i++) regulars.Add(PickFrom(rng, TwinNamePool));
            string backstory = BuildBackstory(SoulArch.Service, rng, rec, name, hood, manager);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: Service)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            sb.AppendLine("- Age: " + age);
            sb.AppendLine("- Job: " + job);
            sb.AppendLine("- Shift: " + PickFrom(rng, ServiceShiftPool));
            sb.AppendLine();
            sb.AppendLine("## At Work");
            sb.AppendLine("- Manager: " + manager);
            sb.AppendLine("- Regulars: " + string.Join(", ", regulars));
            // 50..499 dollars, since the upper bound is exclusive.
            sb.AppendLine("- Best tip ever: $" + rng.Next(50, 500).ToString());
            sb.AppendLine("- Worst customer story: " + PickFrom(rng, ServiceStoryPool));
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Service voice up top, slides candid once you tip / earn it.");
            sb.AppendLine("- No YN slang at work. Some street talk after hours.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + PickFrom(rng, ServiceMoodPool));
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- Junkie ----
        private static string GenJunkie(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the Junkie soul. The connect comes from the same plug pool as GangYN and
            // Hustler souls.
            string drug = PickFrom(rng, JunkieDrugPool);
            string spot = PickFrom(rng, JunkieSpotPool);
            string connect = PickFrom(rng, PlugNamePool);
            // The name drawn for {twin} is never shown, because no Junkie template contains that
            // token.
            string backstory = BuildBackstory(SoulArch.Junkie, rng, rec, name, hood, PickFrom(rng, TwinNamePool));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: Junkie)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            sb.AppendLine("- Age: " + age);
            sb.AppendLine("- Where I'm at: " + spot);
            sb.AppendLine();
            sb.AppendLine("## The Habit");
            sb.AppendLine("- Drug of choice: " + drug);
            sb.AppendLine("- Last fix: " + PickFrom(rng, JunkieLastFixPool));
            sb.AppendLine("- My plug: " + connect);
            sb.AppendLine("- What I had before all this: " + PickFrom(rng, JunkieFormerLifePool));
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Hesitant, broken sentences, eyes drifting. Hustling for change.");
            sb.AppendLine("- I use street terms (plug, work, lick) but I'm NOT in beef. I avoid all that.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + PickFrom(rng, JunkieMoodPool));
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- SexWorker ----
        private static string GenSexWorker(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the SexWorker soul. The workplace is drawn first, then the name printed as
            // the bouncer.
            string spot = PickFrom(rng, SexWorkSpotPool);
            // Printed as the bouncer and passed as {twin}, which no SexWorker template uses.
            string manager = PickFrom(rng, TwinNamePool);
            string backstory = BuildBackstory(SoulArch.SexWorker, rng, rec, name, hood, manager);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: SexWorker)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            sb.AppendLine("- Age: " + age);
            sb.AppendLine("- Where I work: " + spot);
            sb.AppendLine();
            sb.AppendLine("## The Block");
            sb.AppendLine("- Bouncer: " + manager);
            // Drawn independently of the bouncer, so both lines can show the same name.
            sb.AppendLine("- Best regular: " + PickFrom(rng, TwinNamePool));
            sb.AppendLine("- Worst client story: " + PickFrom(rng, SexWorkStoryPool));
            sb.AppendLine("- Dream of getting out: " + PickFrom(rng, SexWorkOutPool));
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Street-smart, transactional, flirty when there's money in it.");
            sb.AppendLine("- Light street slang OK but never YN drilling vocab — that brings problems I don't need.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + PickFrom(rng, SexWorkMoodPool));
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        // ---- Civilian ----
        private static string GenCivilian(System.Random rng, OtbCore.NpcRecord rec, string name, string hood, string gender, string age)
        {
            // Builds the Civilian soul, the default for anything unclassified. A name is drawn
            // only to feed {twin}, which no Civilian template uses.
            string backstory = BuildBackstory(SoulArch.Civilian, rng, rec, name, hood, PickFrom(rng, TwinNamePool));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Soul of " + name + "  (archetype: Civilian)");
            sb.AppendLine();
            sb.AppendLine("## Identity");
            sb.AppendLine("- Name: " + name);
            sb.AppendLine("- Gender: " + gender);
            sb.AppendLine("- Age: " + age);
            sb.AppendLine("- Hood: " + hood);
            // The Civilian job is printed under the "Get-down" label used by GangYN souls.
            sb.AppendLine("- Get-down: " + PickFrom(rng, CivilianJobPool));
            sb.AppendLine();
            sb.AppendLine("## Life");
            sb.AppendLine("- " + PickFrom(rng, CivilianLifePool));
            sb.AppendLine();
            sb.AppendLine("## How I Talk");
            sb.AppendLine("- Regular casual speech. Some slang depending on my background, but NOT YN drilling vocab.");
            sb.AppendLine();
            sb.AppendLine("## Mood Right Now");
            sb.AppendLine("- " + PickFrom(rng, CivilianMoodPool));
            sb.AppendLine();
            sb.AppendLine("## Backstory");
            sb.AppendLine(backstory);
            sb.AppendLine();
            AppendStandardTail(sb, name);
            return sb.ToString();
        }

        /// <summary>Standard tail appended to every archetype soul: Recent Events log + Player Relationship.</summary>
        private static void AppendStandardTail(StringBuilder sb, string name)
        {
            // These three header strings are the anchors for InsertEventLine, TrimEventsSection,
            // InsertPlayerNoteLine and CompactForLlm. Renaming one makes those methods append a
            // new section at the end instead of editing in place. Player Relationship comes last,
            // so it is where the events work area ends.
            sb.AppendLine("## Recent Events");
            // The first event bullet, stamped at generation time; later events are inserted above
            // it, so it stays the oldest.
            sb.AppendLine("- " + ShortDateStamp() + ": Met the player today.");
            sb.AppendLine();
            sb.AppendLine("## Player Relationship");
            sb.AppendLine("- Trust: 0 (we just met)");
            sb.AppendLine("- Interest: 0");
            // InsertPlayerNoteLine inserts notes directly below this line.
            sb.AppendLine("- Notes from convos:");
            sb.AppendLine();
        }

        /// <summary>Map an action verb to an archetype-appropriate event line. Returns null if
        /// there is nothing useful to record.</summary>
        private static string ActionEventLineFor(SoulArch arch, string action, string speechSnippet)
        {
            // Actions are compared in lowercase, as exact strings. The archetype-specific lines
            // are tried first; an unmatched action breaks out to the generic switch. For example
            // GangYN with "give_cash" gets its own line, while Hustler with "give_cash" has no
            // case in either switch and falls to the quoted speech snippet or null.
            string a = (action ?? "").ToLowerInvariant();
            string snippet = "";
            if (!string.IsNullOrWhiteSpace(speechSnippet))
            {
                snippet = speechSnippet.Trim();
                // Snippets longer than 80 characters are cut to 80 and "..." is added, so a
                // 100-character line is stored as 83 characters.
                if (snippet.Length > 80) snippet = snippet.Substring(0, 80) + "...";
            }
            // Per-archetype phrasing of common action events. Keep each line short.
            switch (arch)
            {
                // GangYN has no talk_only case, so plain talk falls through to the snippet quote.
                case SoulArch.GangYN:
                    switch (a)
                    {
                        case "execute_sale": return "player bought work from me on the block";
                        case "give_cash": return "player slid me bread, no cap";
                        case "rob_ped":   return "player rolled up and took my shit";
                        case "attack":    return "we got into it, fists up";
                        case "flirt":     return "we was flirting, real eye-contact shit";
                        case "npc_use_drug": return "I tried what the player on, right in front of him";
                    }
                    break;
                // Cop lines are written as report phrasing; an npc_use_drug action has no Cop case
                // and goes to the generic switch.
                case SoulArch.Cop:
                    switch (a)
                    {
                        case "give_cash": return "the subject attempted to slip me cash — not on my watch";
                        case "rob_ped":   return "the suspect produced a weapon and removed property from my person";
                        case "attack":    return "altercation with the subject — physical control needed";
                        case "flirt":     return "the civilian made an inappropriate comment toward me";
                        case "talk_only": return "interviewed a civilian on the corner";
                    }
                    break;
                // Bougie covers the same five actions as Cop; any other action goes to the generic
                // switch.
                case SoulArch.Bougie:
                    switch (a)
                    {
                        case "give_cash": return "this person actually tried to hand me cash — bizarre";
                        case "rob_ped":   return "I was held up. Calling my security firm.";
                        case "attack":    return "this person attacked me. Filing a police report.";
                        case "flirt":     return "they were flirting. They were not my type.";
                        case "talk_only": return "small talk with a stranger downtown";
                    }
                    break;
                // WhiteCollar has no attack or flirt line, so those actions record only a speech
                // snippet, if there is one.
                case SoulArch.WhiteCollar:
                    switch (a)
                    {
                        case "give_cash": return "stranger offered me cash. Hard pass.";
                        case "rob_ped":   return "got mugged. HR's going to love this incident report.";
                        case "talk_only": return "brief street conversation between meetings";
                    }
                    break;
                // Elder covers cash, robbery and talk only.
                case SoulArch.Elder:
                    switch (a)
                    {
                        case "give_cash": return "young person handed me a few dollars — sweet of them";
                        case "rob_ped":   return "this generation. Got robbed walking to the store.";
                        case "talk_only": return "talked with one of the young folks. Patient kid.";
                    }
                    break;
                // Service covers the same three actions as Elder.
                case SoulArch.Service:
                    switch (a)
                    {
                        case "give_cash": return "customer tipped me well — bless them";
                        case "rob_ped":   return "got jumped after my shift. Manager wants me to file.";
                        case "talk_only": return "customer asked me something off-menu";
                    }
                    break;
                // The Junkie branch is the only one besides GangYN with an npc_use_drug line.
                case SoulArch.Junkie:
                    switch (a)
                    {
                        case "give_cash":     return "somebody actually gave me a few bucks — getting my fix tonight";
                        case "rob_ped":       return "got rolled. Lost the little I had.";
                        case "npc_use_drug":  return "got a sample off the player — needed that BAD";
                        case "talk_only":     return "managed to hold a real conversation today";
                    }
                    break;
                // SexWorker has flirt and talk lines but no attack line.
                case SoulArch.SexWorker:
                    switch (a)
                    {
                        case "give_cash": return "got tipped without even working for it — good vibe";
                        case "rob_ped":   return "client robbed me. Telling the bouncer.";
                        case "flirt":     return "client was flirting — could go either way for them";
                        case "talk_only": return "regular small talk between shifts";
                    }
                    break;
            }
            // Default for any archetype: generic action lines, else quote the NPC's
            // speech snippet if there is one.
            switch (a)
            {
                // Reached by every archetype, including Hustler and Civilian, which have no block
                // of their own, and by any archetype whose own block had no match.
                case "buy_from_dealer":
                case "sell_to_player":
                    return "I sold the player some product";
                case "give_drug": return "player handed me some shit to hold";
                case "tip": return "I tipped the player from my pocket";
                case "pay_player": return "I had to pay the player out";
                case "walk_away": return "I bounced from the convo";
                case "recruit_dealer": return "I got put on with the player as a hired plug";
                case "hire_shooter": return "the player put me on as a hitter";
                case "command_shoot": return "the player called the play, somebody had to catch it";
                case "disclose_number": return "I let the player save my number";
                case "kiss_cheek": return "we kissed — light, just on the cheek";
                case "agree_to_date": return "I agreed to link up with the player on a date";
                case "give_weapon": return "the player handed me a tool";
                // The generic switch has no case for give_cash, rob_ped or the other per-archetype
                // actions, so for archetypes without those cases they quote the snippet too.
                default:
                    // Null means "nothing to record"; NoteActionEvent then skips the file write.
                    if (!string.IsNullOrEmpty(snippet)) return "I told player: \"" + snippet + "\"";
                    return null;
            }
        }

        // ------------------------------------------------------------------
        // file surgery
        // ------------------------------------------------------------------

        private static string InsertEventLine(string content, string eventText)
        {
            // Example: for "## Recent Events" followed by two bullets, the new "- 03/07 09:00:
            // text" line is placed right under the header, above both. Sections therefore read
            // newest first, which TrimEventsSection and CompactForLlm rely on.
            try
            {
                int idx = content.IndexOf("## Recent Events", StringComparison.Ordinal);
                // Without the header, a fresh section is appended at the end of the file, after
                // two line breaks; no trimming happens on this path.
                if (idx < 0)
                    return content + "\n\n## Recent Events\n- " + ShortDateStamp() + ": " + eventText + "\n";
                // Find the next line-start after the section header
                int headerEnd = content.IndexOf('\n', idx);
                // Covers a header that is the last text in the file with no line break after it;
                // the split then falls at the end of the content.
                if (headerEnd < 0) headerEnd = content.Length - 1;
                string before = content.Substring(0, headerEnd + 1);
                string after = content.Substring(headerEnd + 1);
                // The date comes from ShortDateStamp at insert time, on the in-game clock when the
                // natives answer.
                string newEvent = "- " + ShortDateStamp() + ": " + eventText + "\n";
                // Trim retired lines if the section is getting too large
                after = TrimEventsSection(after);
                // The cap is applied to the bullets already in the section, and the new bullet is
                // then put in front of them, so the newest line is never the one dropped.
                return before + newEvent + after;
            }
            catch { return content; }
        }

        /// <summary>
        /// The work area runs to the first "\n## ", the start of the next section. At or under 40
        /// bullets the text comes back unchanged. Above that, the first 40 bullets, which are the
        /// newest, are kept, followed by the non-blank non-bullet lines and the rest of the file.
        /// With 45 bullets, the five oldest are dropped.
        /// </summary>
        private static string TrimEventsSection(string afterHeader)
        {
            // Trim lines until total bullet count <= MAX. Lines starting with '- ' count.
            try
            {
                int workStop = afterHeader.IndexOf("\n## ", StringComparison.Ordinal);
                string workArea;
                string tail;
                if (workStop < 0)
                {
                    workArea = afterHeader;
                    tail = "";
                }
                else
                {
                    workArea = afterHeader.Substring(0, workStop);
                    tail = afterHeader.Substring(workStop);
                }
                // Splitting on '\n' alone leaves any '\r' on the lines. The "- " prefix test still
                // works because it looks only at the start of each line.
                string[] lines = workArea.Split(new[] { '\n' });
                List<string> bullets = new List<string>();
                List<string> others = new List<string>();
                foreach (var l in lines)
                {
                    // Indented lines such as "  - x" do not start with "- ", so they count as
                    // other lines and never count toward the cap.
                    if (l.StartsWith("- ")) bullets.Add(l);
                    else others.Add(l);
                }
                if (bullets.Count <= MAX_RECENT_EVENTS) return afterHeader;
                // Keep newest N bullets at the front (we insert at top of section so
                // bullets list is newest-first).
                List<string> kept = bullets.Take(MAX_RECENT_EVENTS).ToList();
                StringBuilder bb = new StringBuilder();
                foreach (var k in kept) bb.AppendLine(k);
                // Non-bullet lines are moved below all kept bullets, and blank lines are dropped,
                // only when a trim actually happens.
                foreach (var o in others.Where(s => !string.IsNullOrWhiteSpace(s))) bb.AppendLine(o);
                // The tail starts with "\n## ", so after the last AppendLine there is one blank
                // line before the next header.
                return bb.ToString() + tail;
            }
            catch { return afterHeader; }
        }

        /// <summary>
        /// Three paths. With no Player Relationship section, the section is added at the end with
        /// its own notes header. With the section but no notes header, the note goes at the end of
        /// the section. Otherwise the note goes directly under "Notes from convos:".
        /// </summary>
        private static string InsertPlayerNoteLine(string content, string noteText)
        {
            try
            {
                int idx = content.IndexOf("## Player Relationship", StringComparison.Ordinal);
                // The new section includes its own "Notes from convos:" header, so later notes for
                // this soul take the normal path.
                if (idx < 0)
                    return content + "\n\n## Player Relationship\n- Notes from convos:\n  - " + noteText + "\n";
                // Find the "Notes from convos:" line and insert under it.
                int notesIdx = content.IndexOf("Notes from convos:", idx, StringComparison.Ordinal);
                // The notes header is searched only from the section start onward, so the same
                // text earlier in the file does not match.
                if (notesIdx < 0)
                {
                    // No notes header — append at end of the section
                    int endOfSection = content.IndexOf("\n## ", idx + 1, StringComparison.Ordinal);
                    // With no later section, the note is placed at the very end of the file.
                    if (endOfSection < 0) endOfSection = content.Length;
                    return content.Substring(0, endOfSection) + "\n  - " + noteText + content.Substring(endOfSection);
                }
                int lineEnd = content.IndexOf('\n', notesIdx);
                // The notes header is the last text, with no line break after it; the note is
                // appended after it.
                if (lineEnd < 0) return content + "\n  - " + noteText;
                string before = content.Substring(0, lineEnd + 1);
                string after = content.Substring(lineEnd + 1);
                // Inserting under the header each time puts the newest note first, the same order
                // as events.
                return before + "  - " + noteText + "\n" + after;
            }
            catch { return content; }
        }

        /// <summary>Shrink the soul for LLM injection: keep everything before Recent Events,
        /// only the newest 12 event bullets, and everything after, capped at the max length.</summary>
        private static string CompactForLlm(string raw)
        {
            // Example: a 4500-character soul with 30 events becomes everything above Recent
            // Events, the header with its 12 newest bullets, and the Player Relationship section.
            // If that is still over 2800 characters, it is cut there. Non-bullet lines inside the
            // events section are dropped in the process.
            try
            {
                // Short souls are returned unchanged, including every event bullet.
                if (raw.Length <= LLM_INJECT_MAX_CHARS) return raw;
                int recentIdx = raw.IndexOf("## Recent Events", StringComparison.Ordinal);
                // Without an events header there is nothing to shorten selectively, so it falls
                // back to a plain cut.
                if (recentIdx < 0) return raw.Substring(0, LLM_INJECT_MAX_CHARS);
                // Find following ## section
                int nextSection = raw.IndexOf("\n## ", recentIdx + 1, StringComparison.Ordinal);
                string head = raw.Substring(0, recentIdx);
                // When Recent Events is the last section, the whole rest of the file counts as
                // events and the tail is empty.
                string recent = nextSection < 0 ? raw.Substring(recentIdx) : raw.Substring(recentIdx, nextSection - recentIdx);
                string tail = nextSection < 0 ? "" : raw.Substring(nextSection);
                // Trim recent events to the newest 12 bullets
                var lines = recent.Split(new[] { '\n' }).ToList();
                // Because events are inserted at the top, the first 12 bullets are the 12 newest.
                var bullets = lines.Where(l => l.StartsWith("- ")).Take(12).ToList();
                // The header is rebuilt from scratch, so whatever text followed it on the header
                // line is dropped.
                StringBuilder rebuilt = new StringBuilder("## Recent Events\n");
                foreach (var b in bullets) rebuilt.AppendLine(b);
                string compact = head + rebuilt.ToString() + tail;
                // The final cut may fall inside the Player Relationship section and drop its
                // latest lines.
                if (compact.Length > LLM_INJECT_MAX_CHARS) compact = compact.Substring(0, LLM_INJECT_MAX_CHARS);
                return compact;
            }
            catch { return raw.Length > LLM_INJECT_MAX_CHARS ? raw.Substring(0, LLM_INJECT_MAX_CHARS) : raw; }
        }

        // ------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------

        /// <summary>Deterministic string hash for soul seeding.</summary>
        private static int StableSeed(string fingerprint)
        {
            // Each character is folded in as hash = hash * 31 + code, starting from 17 and
            // wrapping on overflow inside unchecked. For "ab": 17*31+97 = 624, then 624*31+98 =
            // 19442. The value depends only on the characters, so a fingerprint gives the same
            // seed on every run.
            try
            {
                // A fixed fallback seed. GenerateSoul is only reached with a non-empty
                // fingerprint, so this path is for other callers.
                if (string.IsNullOrEmpty(fingerprint)) return 12345;
                unchecked
                {
                    int hash = 17;
                    const int PRIME = 31;
                    foreach (char c in fingerprint) hash = hash * PRIME + c;
                    // int.MinValue has no positive counterpart — avoid the Math.Abs exception.
                    if (hash == int.MinValue) hash = 12345;
                    // int.MinValue was replaced above, so Math.Abs cannot throw and the seed is
                    // never negative.
                    return Math.Abs(hash);
                }
            }
            catch { return 12345; }
        }

        /// <summary>
        /// One draw per call, with an index from 0 to Length-1. An empty pool makes Next(0, 0)
        /// return 0 and the indexing throw; the catch then returns "" because the length is 0. A
        /// null pool also gives "".
        /// </summary>
        private static string PickFrom(System.Random rng, string[] pool)
        {
            try { return pool[rng.Next(0, pool.Length)]; }
            catch { return pool != null && pool.Length > 0 ? pool[0] : ""; }
        }

        // ------------------------------------------------------------------
        // per-soul backstory generator
        //
        // Picks one template for the archetype, then fills each {token} from the
        // archetype's slot pools (one pick per occurrence), and finally swaps in
        // the runtime {name}, {hood} and {twin} values.
        // ------------------------------------------------------------------
        private static string BuildBackstory(
            SoulArch arch,
            System.Random rng,
            OtbCore.NpcRecord rec,
            string name,
            string hood,
            string twin)
        {
            // Uses one draw to pick the template, then one draw per occurrence of each pool token,
            // key by key in the dictionary's enumeration order. Example: the Cop template "Wasn't
            // supposed to be a cop..." holds four tokens, so it uses five draws in all. A token
            // that is in neither the pools nor name, hood or twin stays in the bio as literal
            // text.
            try
            {
                string[] templates;
                Dictionary<string, string[]> pools;
                switch (arch)
                {
                    case SoulArch.GangYN:      { var s = GangYnTemplates;      var d = GangYnPools;      templates = s; pools = d; break; }
                    case SoulArch.Hustler:     { var s = HustlerTemplates;     var d = HustlerPools;     templates = s; pools = d; break; }
                    case SoulArch.Cop:         { var s = CopTemplates;         var d = CopPools;         templates = s; pools = d; break; }
                    case SoulArch.Bougie:      { var s = BougieTemplates;      var d = BougiePools;      templates = s; pools = d; break; }
                    case SoulArch.WhiteCollar: { var s = WhiteCollarTemplates; var d = WhiteCollarPools; templates = s; pools = d; break; }
                    case SoulArch.Elder:       { var s = ElderTemplates;       var d = ElderPools;       templates = s; pools = d; break; }
                    case SoulArch.Service:     { var s = ServiceTemplates;     var d = ServicePools;     templates = s; pools = d; break; }
                    case SoulArch.Junkie:      { var s = JunkieTemplates;      var d = JunkiePools;      templates = s; pools = d; break; }
                    case SoulArch.SexWorker:   { var s = SexWorkerTemplates;   var d = SexWorkerPools;   templates = s; pools = d; break; }
                    default:                   { var s = CivilianTemplates;    var d = CivilianPools;    templates = s; pools = d; break; }
                }
                // All callers pass template arrays that are not empty, so this index is always
                // valid; an empty array would throw and fall to the catch.
                string baseTemplate = templates[rng.Next(0, templates.Length)];
                string bio = baseTemplate;
                foreach (var kv in pools)
                {
                    string token = "{" + kv.Key + "}";
                    // The loop repeats while the token remains, so a template that uses the same
                    // token twice gets two separate picks.
                    while (bio.IndexOf(token, StringComparison.Ordinal) >= 0)
                    {
                        string picked = kv.Value[rng.Next(0, kv.Value.Length)];
                        // Replace the FIRST occurrence only, so each occurrence gets its own pick.
                        int tokStart = bio.IndexOf(token, StringComparison.Ordinal);
                        // Only the first occurrence is replaced each time, so each occurrence gets
                        // its own pick instead of one pick copied everywhere.
                        bio = bio.Substring(0, tokStart) + picked + bio.Substring(tokStart + token.Length);
                    }
                }
                // Late swap for {name}, {hood} and {twin} — these are runtime per-NPC, not pool ones.
                bio = bio.Replace("{name}", name).Replace("{hood}", hood).Replace("{twin}", twin);
                // Name, hood and twin are filled after the pools because a pool value can itself
                // contain {twin}, as one GangYN loss entry does; replacing them last catches those
                // too. On any exception the bio is "", and the soul is still written, with an
                // empty backstory section.
                return bio;
            }
            catch
            {
                // Last-resort fallback — never throw from a backstory builder.
                return "";
            }
        }
    }
}
