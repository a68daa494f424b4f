/*
 * Chooses a random canned social-media post for a named role and turns it into finished text. The
 * main Pick looks up the role's pool through PoolFor and draws one line with the shared Random
 * under a lock. It then rewrites gun wording in that raw line to match the kill method's verb, and
 * fills {VIC}, {ZONE}, {WEAPON}, {HANDLE}, {GANG}, {SET}, {CNT}, {VERB} and {HOODVERB} with caller
 * values or fixed defaults. The two shorter Pick overloads forward to it with blank verbs, so
 * their output keeps each template's gun wording. The rewrite runs before token filling, so it
 * changes template text but never a caller's name, zone or handle.
 */
namespace RaldaLia {
internal static class OtbTweetFallbacks {
    /// <summary>
    /// Pick a contextual fallback without any method-specific overrides.
    /// </summary>
    public static string Pick(string role, string victim, string zone, string weapon,
                              string handle, string gang, string set, int killCount = 0) {
        // Passes an empty verb and hoodVerb, so RewriteMethodLanguage returns the template
        // unchanged and FillTokens writes its default "killed" for any {VERB} or {HOODVERB}.
        // killCount defaults to 0, so {CNT} prints "0" when the caller leaves it out.
        return Pick(role, victim, zone, weapon, handle, gang, set, killCount, "", "");
    }

    /// <summary>
    /// Pick a contextual fallback with method-specific overrides (VERB + HOODVERB).
    /// Pipeline: pick raw template -> rewrite method words (ridden->shot,
    /// shooting variants) using VERB -> fill {TOKENS}.
    /// </summary>
    public static string Pick(string role, string victim, string zone, string weapon,
                              string handle, string gang, string set, int killCount,
                              string verb, string hoodVerb) {
        // PoolFor sends unknown, null or empty roles to BystanderReactPool, so a mistyped role
        // name still yields a post, drawn from the bystander pool instead of the intended one.
        string[] pool = PoolFor(role);
        // Second fallback before indexing: a null pool would throw on Length, and an empty pool
        // would make rng.Next(0) return 0 and pool[0] throw, so either case is swapped for the
        // bystander pool.
        if (pool == null || pool.Length == 0) pool = BystanderReactPool;
        string pick;
        // System.Random is not thread-safe and rng is shared by every caller, so the draw is taken
        // under a lock on it; unsynchronised concurrent Next calls can corrupt its state. Next(n)
        // returns 0 to n-1 with equal odds, so a pool of 10 lines gives each index 0 to 9 the same
        // chance.
        lock (rng) pick = pool[rng.Next(pool.Length)];
        // The rewrite must come before filling. If it ran afterwards, a victim name, zone or
        // handle containing the word "shot" would be rewritten too. Placeholders are uppercase
        // words in braces, so none of the lowercase rewrite patterns can match inside them.
        pick = RewriteMethodLanguage(pick, verb, hoodVerb);
        // The verb pair is passed again so that {VERB} and {HOODVERB} placeholders print the same
        // words the rewrite just used.
        return FillTokens(pick, victim, zone, weapon, handle, gang, set, killCount, verb, hoodVerb);
    }

    /// <summary>Pick a generic fallback without needing context (for tiny cases like remember-line).</summary>
    public static string Pick(string role) {
        // Every context value is blank except the handle, so FillTokens supplies its defaults:
        // {VIC} "one of ours", {ZONE} "the block", {WEAPON} "the iron", {GANG} and {SET} "the
        // set", {CNT} "0". For example, role "gang_beatdown" with the line "they beat the bro down
        // on {ZONE} smh." comes out as "they beat the bro down on the block smh.".
        return Pick(role, "", "", "", "@YOU", "", "", 0);
    }

    /// <summary>
    /// Replaces the nine {TOKEN} placeholders with context values and substitutes a fixed phrase
    /// for each blank value, so none of these nine placeholders is left in the output.
    /// </summary>
    private static string FillTokens(string s, string victim, string zone,
                                     string weapon, string handle, string gang, string set, int killCount,
                                     string verb, string hoodVerb) {
        try {
            // A null or empty template yields "" instead of throwing on the first Replace.
            if (string.IsNullOrEmpty(s)) return "";
            // Only null or empty counts as blank here. A whitespace-only value such as " " is
            // inserted as given, because IsNullOrEmpty does not trim.
            string v = string.IsNullOrEmpty(victim) ? "one of ours" : victim;
            string z = string.IsNullOrEmpty(zone) ? "the block" : zone;
            string w = string.IsNullOrEmpty(weapon) ? "the iron" : weapon;
            string h = string.IsNullOrEmpty(handle) ? "@YOU" : handle;
            string g = string.IsNullOrEmpty(gang) ? "the set" : gang;
            // {SET} falls back to the already-defaulted gang value, not to a phrase of its own.
            // With gang "G" and no set, both tokens read "G"; with neither, both read "the set".
            string st = string.IsNullOrEmpty(set) ? g : set;
            // No range check is made. A negative count is printed with its sign, and the default 0
            // prints "0".
            string ct = killCount.ToString();
            // A blank verb prints as "killed" wherever a template carries {VERB}.
            string verbOut = string.IsNullOrEmpty(verb) ? "killed" : verb;
            // {HOODVERB} falls back to the resolved verb, which may itself be the "killed"
            // default. This mirrors the hv fallback in RewriteMethodLanguage.
            string hoodVerbOut = string.IsNullOrEmpty(hoodVerb) ? verbOut : hoodVerb;
            // Each Replace is ordinal and case-sensitive and replaces every occurrence, so "{vic}"
            // stays as typed and "{VIC} my heart. {VIC} my heart." gets the name twice. The steps
            // run in order on the growing result, so text inserted by an earlier step is scanned
            // again by the later steps.
            return s
                .Replace("{VIC}", v)
                .Replace("{ZONE}", z)
                .Replace("{WEAPON}", w)
                .Replace("{HANDLE}", h)
                .Replace("{GANG}", g)
                .Replace("{SET}", st)
                .Replace("{CNT}", ct)
                .Replace("{VERB}", verbOut)
                .Replace("{HOODVERB}", hoodVerbOut);
        } catch {
            // Any exception returns the unfilled template instead of propagating, so the caller
            // still gets a post, possibly with literal {TOKEN} text in it.
            return s ?? "";
        }
    }

    /// <summary>
    /// Rewrites default gun-shot words in the picked template to match the method
    /// used in the kill. If verb == "shot" (or blank) the template is returned
    /// unchanged. Otherwise, "shot" tokens in phrases like "fatal shooting",
    /// "got shot", "shot dead", "shot up", "was shot" are replaced with the
    /// method-specific verb. Keeps casual slang (hit/caught/dipped) intact.
    /// </summary>
    private static string RewriteMethodLanguage(string s, string verb, string hoodVerb) {
        try {
            // A null template comes back as "", which FillTokens then also returns unchanged as
            // "".
            if (string.IsNullOrEmpty(s)) return "";
            // Only the exact lowercase string "shot" counts as the gun case. The comparison is
            // ordinal, so "Shot" goes through the rewrite and is inserted wherever a phrase
            // matches, for example "got Shot".
            if (string.IsNullOrEmpty(verb) || verb == "shot") return s;
            string v = verb;
            // Without a hoodVerb, "shot up" collapses to the plain verb: with verb "stabbed",
            // "shot up" becomes "stabbed" and the "up" is dropped.
            string hv = string.IsNullOrEmpty(hoodVerb) ? verb : hoodVerb;
            // Order matters in this chain because string.Replace is ordinal and case-sensitive,
            // and each step works on the output of the one before it. The longer phrases have to
            // come before the bare "shot" at the end, or that final step would consume them first.
            // The final step replaces only the whole word "shot", and skips it after "a " or "your ".
            // For example, "shot up" must be replaced before "shot", or it would become verb +
            // " up". "fatal shooting" must come before "shooting" so it becomes "fatal
            // killing" rather than the generic form. Once "shooting" has run, "shootings" already
            // reads "killings", so the "shootings" step finds nothing. Uppercase forms such as
            // "SHOT" are never touched. Example with verb "stabbed" and hoodVerb "cut up": "got
            // shot" becomes "got stabbed", "shot dead" becomes "stabbed dead", and "shot up"
            // becomes "cut up".
            string r = s
                .Replace("fatal shooting", "fatal killing")
                .Replace("shooting", "killing")
                .Replace("shootings", "killings")
                .Replace("shots fired", "violence reported")
                .Replace("got shot", "got " + v)
                .Replace("was shot", "was " + v)
                .Replace("being shot", "being " + v)
                .Replace("fatally shot", v)
                .Replace("shot dead", v + " dead")
                .Replace("shot up", hv);
            // Runs after the phrase steps, so it only sees leftover bare words. The \b on both
            // sides excludes "shots", "shooter" and "shotgun". The lookbehind keeps noun uses such
            // as "caught a shot" and "missed your shot at me" unchanged, while "they shot my baby"
            // becomes "they stabbed my baby" for verb "stabbed". A match evaluator inserts v
            // literally; a plain replacement string would read "$" in the verb as a group
            // reference.
            r = System.Text.RegularExpressions.Regex.Replace(r, @"(?<!\b(?:a|your) )\bshot\b", m => v);
            return r;
        } catch {
            // On any failure the raw template is returned with its gun wording intact, and Pick
            // still passes it on to FillTokens, so the post is not lost.
            return s ?? "";
        }
    }

    /// <summary>
    /// Maps a role string to its template pool by exact, case-sensitive match. "Ally_Hype" or "
    /// ally_hype" with a leading space lands on the bystander fallback at the end.
    /// </summary>
    private static string[] PoolFor(string role) {
        if (string.IsNullOrEmpty(role)) return BystanderReactPool;
        switch (role) {
            // Three roles share one pool: background gang taunts and replies draw the same
            // opposing-side lines as opp_grudge.
            case "opp_grudge":
            case "background_gang_taunt":
            case "background_gang_reply": return OppGrudgePool;
            case "ally_hype":             return AllyHypePool;
            case "victim_homie_grief":    return HomieGriefPool;
            case "gang_beatdown":             return GangBeatdownPool;
            case "gang_duck":                 return GangDuckPool;
            case "gang_survivor_getback":     return GangSurvivorGetbackPool;
            case "gang_survivor_letitride":   return GangSurvivorLetItRidePool;
            case "witness_beatdown":          return WitnessBeatdownPool;
            case "victim_family_grief":   return FamilyGriefPool;
            case "bystander_react":       return BystanderReactPool;
            case "civ_bystander_shooting": return CivShootingWitnessPool;
            case "news_civ_shooting":      return NewsCivShootingPool;
            // One officer killing is covered by three pools, one each for the police voice, news
            // outlets and civilians; the spree roles below are split the same way into news,
            // civilian and political pools.
            case "lspd_cop_down":          return LspdCopDownPool;
            case "news_cop_shooting":      return NewsCopShootingPool;
            case "civ_cop_killed_reaction":return CivCopKilledPool;
            case "spree_news":             return SpreeNewsPool;
            case "spree_civ":              return SpreeCivPool;
            case "spree_pol":              return SpreePoliticalPool;
            case "anti_player_dm":        return AntiPlayerDmPool;
            case "city_misc_morning":     return CityMiscMorningPool;
            case "city_misc_general":     return CityMiscGeneralPool;
            case "city_milestone":        return CityMilestonePool;
            case "ls_streets_milestone":  return StreetsMilestonePool;
        }
        // Reached for any non-empty role that none of the cases above names.
        return BystanderReactPool;
    }

    /// <summary>
    /// One generator is shared by every Pick call and is only used inside the lock in Pick. Seeding
    /// from TickCount, the milliseconds since system start, plus 31 gives a different sequence for
    /// runs started at different moments. The type initializer sets every static field here before
    /// any Pick runs, so the order of rng and the pools in the source does not matter.
    /// </summary>
    private static readonly System.Random rng = new System.Random(System.Environment.TickCount + 31);

    // Gang beatdown posts — "we got it cracking" vibe when we give a 1v1 beatdown instead of a kill.
    // Victim ended up KO'd (not dead) — set saw the bro get handled hand-to-hand.
    public static readonly string[] GangBeatdownPool = new string[] {
        "they let {HANDLE} put hands on the bro on {ZONE}?? we gotta get it cracking.",
        "caught {VIC} lackin with the HANDS. run dat fade again {HANDLE}, we waitin on {ZONE}.",
        "fade went bad for us today. next one ain't hands. on {GANG}.",
        "{HANDLE} really knocked my homie out. pull back up {ZONE}, this round different.",
        "ain't no way they stretched one of ours bare hands. we gotta get it crackin NOW.",
        "ok {HANDLE} got hands. cool. bring it to {ZONE} again n see what happen.",
        "they beat the bro down on {ZONE} smh. it's a problem now.",
        "my guy got dropped in a fade. {HANDLE} you better hope it stay hands.",
        "respect the hands but you woke the whole {GANG} up. run it back.",
        "knocked out in OUR hood?? everybody slide to {ZONE}. run dat fade.",
        "{HANDLE} put the bro to sleep. aight. we comin to collect.",
        "hands or not that's disrespect on {ZONE}. {GANG} don't forget.",
        "lil bro got caught in a one on one. it's whatever. we gotta get it cracking.",
        "they beat my homie up n walked off. {HANDLE} pull up {ZONE}, let's go again.",
        "fists today, somethin else tomorrow. on {GANG} {HANDLE}.",
        "they really fade'd the bro and dipped. {ZONE} hot now {HANDLE}.",
    };

    // Gang duck posts — roles reversed. vic is someone on OUR set that FAILED a hand-to-hand
    // fade. the killer IS the victim ({HANDLE}). tone: trash-talk "bitch they ducked" vibe.
    public static readonly string[] GangDuckPool = new string[] {
        "{HANDLE} really DUCKED the fade on {ZONE} LMAOO. run dat fade coward.",
        "bro talked all that then RAN. {HANDLE} a whole bitch.",
        "you don't want this work {HANDLE}. seen you bounce off {ZONE}.",
        "{HANDLE} pulled up then pulled OFF when it was hands. soft.",
        "we said run the fade n {HANDLE} hit the corner runnin LMAO.",
        "all that mouth n {HANDLE} ducked. pull back up {ZONE} we waitin.",
        "{HANDLE} scared of the HANDS. that's crazy. on {GANG}.",
        "bro really ran from a one on one. {HANDLE} you a clown.",
        "seen {HANDLE} speed walk away from {ZONE}. no heart.",
        "you ducked {GANG} today {HANDLE}. whole hood laughin.",
        "imagine duckin a fair fade. {HANDLE} ain't built like that.",
        "{HANDLE} ran so fast you'd think it was shots. it was just HANDS.",
        "no fade no nothin, {HANDLE} just left. weak.",
        "come back to {ZONE} when you grow some {HANDLE}. run dat fade.",
        "{HANDLE} a internet gangsta. ducked the second it got real.",
        "we gotta get it cracking but {HANDLE} keep runnin. coward szn.",
    };

    /// <summary>
    /// Survivor posts that promise retaliation. Lines here use "shot" wording, so with a non-gun
    /// verb they are rewritten the same way as every other pool, for example "bro really shot me"
    /// becomes "bro really " + verb + " me".
    /// </summary>
    public static readonly string[] GangSurvivorGetbackPool = new string[] {
        "caught a shot from {HANDLE} on {ZONE} n i'm STILL here. on bro it's on now.",
        "{HANDLE} hit me n i lived. big mistake. {GANG} comin for you.",
        "i'm dumpin back, {HANDLE} you a dead man walkin. on my dead homies.",
        "you shoulda made sure {HANDLE}. now it's get back. {ZONE} hot for you.",
        "they got me but i'm breathin. {HANDLE} gon feel this one. on {GANG}.",
        "caught me slippin, didn't catch me sleepin. {HANDLE} it's smoke forever.",
        "still standin after that {HANDLE}?? you woke the whole {GANG} up.",
        "i took one for the set n i'm comin back times two. {HANDLE} watch.",
        "{HANDLE} put a hole in me n i'm postin bout it. that's how you know it's on.",
        "you missed your shot at me {HANDLE}. i won't miss mine. {ZONE}.",
        "lived thru that, now {HANDLE} a target til it's done. on {GANG}.",
        "bro really shot me n thought it was over LMAO. it just started {HANDLE}.",
    };

    /// <summary>
    /// Drawn for role gang_survivor_letitride; its lines use only {HANDLE} and {ZONE}. With a
    /// non-gun verb such as "stabbed", "shot me on {ZONE}" becomes "stabbed me on {ZONE}" and "shot
    /// at, survived" becomes "stabbed at, survived". "caught a shot" stays as written because of
    /// the "a " guard in the final regex.
    /// </summary>
    public static readonly string[] GangSurvivorLetItRidePool = new string[] {
        "caught one from {HANDLE} but i'm good. it's whatever, that's the streets.",
        "shot me on {ZONE} n i'm still up. ain't even trippin, on to the next.",
        "i lived. {HANDLE} got lucky i'm built different. it is what it is.",
        "took one n kept it pushin. no point chasin it, life too short.",
        "{HANDLE} caught me but i'm breathin so we good. movin different now.",
        "that coulda been it for real. i'm just glad i'm here. it's whatever.",
        "caught a shot, walked it off. lettin the streets handle that one.",
        "i'm too old for the back n forth. lived thru it, that's a W to me.",
        "shot at, survived, blessed. ain't givin {HANDLE} no more of my energy.",
        "it is what it is. {HANDLE} got one off, i'm still standin. on to better.",
    };

    // Bystander witness — a third party describes what just happened.
    public static readonly string[] WitnessBeatdownPool = new string[] {
        "yo i just watched {HANDLE} DROP a {GANG} on {ZONE} 💀 that was crazy",
        "bruh {HANDLE} just knocked a {GANG} OUT cold on {ZONE}. i saw the whole thing.",
        "on {ZONE} rn {HANDLE} just stretched one of them {GANG} boys with the hands omg",
        "naw {HANDLE} really fade'd a {GANG} on {ZONE} n walked off LMAO i seen it",
        "somebody check on that {GANG}, {HANDLE} just put him to SLEEP on {ZONE} 😭",
        "just saw {HANDLE} beat a {GANG} down on {ZONE}. hands only. it was bad.",
        "{HANDLE} got HANDS bro. just dropped a {GANG} right in front of me on {ZONE}.",
        "lmaooo {HANDLE} knocked that {GANG} out cold on {ZONE}, his homies not gon like that",
        "i was RIGHT THERE, {HANDLE} dropped a {GANG} on {ZONE} clean. crazy work.",
        "yo it just went down on {ZONE}, {HANDLE} stretched a {GANG} with the hands 💀",
    };

    /// <summary>
    /// Drawn for victim_family_grief; its templates use {VIC}, {ZONE} and {HANDLE}. Several lines
    /// repeat {VIC}, and every occurrence is filled. A bare "shot", as in "whoever shot {VIC}" or
    /// "they shot my baby in {ZONE}", is rewritten to the kill verb. Without a victim name, each
    /// {VIC} reads "one of ours".
    /// </summary>
    public static readonly string[] FamilyGriefPool = new string[] {
        "y'all took my baby. {VIC} was finna turn it around. i can't.",
        "they got my son. {VIC} was 19. nineteen years old.",
        "i told {VIC} not to go down {ZONE}. why he ain't listen. why.",
        "they killed my baby boy. {VIC} ain't even hurt nobody.",
        "i raised him better than them streets. {VIC} my world.",
        "my only son. gone. lord why my baby.",
        "{VIC} called me last night talking bout we gone get out the hood. now this.",
        "i been crying since 4am. {VIC} my heart. {VIC} my heart.",
        "mama lost her only son today. {ZONE} took him from me.",
        "they shot my baby in {ZONE}. he was coming home. that's it. just coming home.",
        "my brother gone. {VIC} was the strongest one in our family.",
        "rip my big bro {VIC} 💔 forever 19. forever.",
        "i'm picking out a casket for my brother today. {VIC} was 23.",
        "yall ain't got NO idea what {VIC} meant to this family. NO IDEA.",
        "to whoever did this to my brother {VIC} — God see everything.",
        "my brother was a DAD. who gone tell his daughter daddy ain't coming home.",
        "{VIC} was my COUSIN. blood. who out here doing this to OUR family.",
        "they smoked my lil cuz {VIC} on {ZONE}. just turned 20 last month.",
        "spent every summer with {VIC} since we was 6. how is he gone.",
        "my cuzzin {VIC} was a real one. didn't deserve none of this.",
        "auntie heartbroken. {VIC} like my own son. raised him after my sister passed.",
        "i held {VIC} when he was a baby. i'm burying him this week. how.",
        "yall keep killing our nephews and sons. when it gone end.",
        "my son is dead. that's my SON. {VIC} my only son.",
        "i taught {VIC} how to ride a bike. now i'm paying for his funeral.",
        "you don't bury your kids. that ain't how this s'posed to go.",
        "my boy {VIC} was finally getting his life together. now this.",
        "grandma raised that boy. {VIC} was MY GRANDSON. lord please.",
        "i prayed over {VIC} every night since he was born. it wasn't enough.",
        "who gone tell {VIC} babies they daddy not coming home. WHO.",
        "{VIC} had a 2 year old. now she gone grow up without him.",
        "this city eats our children. {VIC} just the latest. when it stop.",
        "another funeral. another candlelight. another mama crying.",
        "los santos really turned into a graveyard for young Black men.",
        "i'm tired. i'm so tired. lost {VIC} today. how many more.",
        "to that {HANDLE} on here bragging — God see you. He always see.",
        "yall posting laughing emojis under my son death. burn in hell.",
        "whoever shot {VIC} better never sleep peaceful again ON GOD.",
        "the police ain't gone do nothing. they never do. justice gone be in the next life.",
        "i don't believe this. somebody tell me {VIC} alive somewhere.",
        "this can't be real. i just talked to {VIC} yesterday morning.",
        "i keep waiting for {VIC} to walk through this door. he ain't coming.",
        "they showing his picture on the news. it don't even look like him.",
        "lord receive {VIC} into your arms. he was a good boy.",
        "psalm 23 on repeat. {VIC} walk with you now.",
        "God don't make no mistakes but i don't understand this one.",
        "going live tomorrow with funeral details for {VIC}. cashapp in bio.",
        "donations open for {VIC} funeral. we ain't got nothing. please.",
        "viewing wednesday at 6. {VIC} laid in white. open casket.",
        "candlelight vigil sunday at {ZONE}. bring a flame for {VIC}.",
        "{HANDLE} you a coward. shot my baby in the back.",
        "i pray everyday somebody find {HANDLE} and do him like he did {VIC}.",
        "twelve gone catch you {HANDLE}. and if they don't, GOD will.",
        "{VIC} was a artist. was finna drop a album. now we never gone hear it.",
        "everybody loved {VIC}. ask anybody on {ZONE}. EVERYBODY.",
        "{VIC} fed the whole block. always shared whatever he had.",
        "my son worked TWO jobs. didn't sleep. trying to make it out. for what.",
        "yall need to put them GUNS DOWN. how many more mamas. HOW MANY.",
        "we burying babies. BABIES. when this gone stop.",
        "every weekend somebody mama crying. somebody sister hurting.",
        "found a photo of {VIC} at 7 years old smiling. that smile gone now.",
        "looking through old voicemails. {VIC} voice. i'm not okay.",
        "his room still smell like him. i can't go in there.",
    };

    public static readonly string[] HomieGriefPool = new string[] {
        "rip {VIC} 🕊\uFE0F that's my brother. {HANDLE} got something coming.",
        "{VIC} was my dawg from day one. blood gone spill for this.",
        "they got my twin. {VIC} ate with me. fought with me. {ZONE} ain't never gone be the same.",
        "lost a real one today. {VIC} forever 19. ima keep his name alive.",
        "salute my brother {VIC}. them paint cans gone be on the wall by sundown.",
        "forever young {VIC} 🕯\uFE0F pour out on the curb tonight",
        "rip the bro {VIC}. that's my picture on the chain till i die.",
        "long live {VIC} 🕊\uFE0F🕊\uFE0F thats my god brother",
        "{HANDLE} you fucked up. caught the wrong one. ain't nothing on the wall but smoke.",
        "tell {HANDLE} i KNOW where his mama stay. it's that easy.",
        "ima see {HANDLE} in his sleep. ON {SET}. ON GOD.",
        "they want a war. they got one. {SET} up forever.",
        "we know who did it. {HANDLE} ass don't sleep no more. we got eyes everywhere.",
        "{ZONE} stand up for {VIC}. we ride at midnight.",
        "no work tonight. paying respects only. tomorrow we move.",
        "candlelight on {ZONE} tonight 8pm. bring red. (or blue, depending on set)",
        "everybody pull up to {VIC} mama crib tomorrow. show her love.",
        "i just talked to {VIC} 2 hours ago bro. 2 HOURS.",
        "we was finna eat together tonight. now he gone. no this aint real.",
        "{VIC} answered his phone this morning. now he answering Gods.",
        "my brother. my MOTHERFUCKING BROTHER. {VIC} gone.",
        "{HANDLE} caught {VIC} slipping with that {WEAPON}. he gone learn we slip back.",
        "the {WEAPON} hit different when its YOUR brother on the receiving end.",
        "WHOLE {GANG} clicking up. {VIC} was family. we move as one.",
        "if you {GANG} and ain't at the vigil tonight, you NOT {GANG}. period.",
        "we grew up on {ZONE} together. {VIC} my first real friend. forever brothers.",
        "{VIC} stood ten toes when i caught my case. now i gotta stand ten toes for him.",
        "they don't make em like {VIC} no more. real ones leaving real fast.",
        "another star to the sky. {VIC} you up there with KD and them now.",
        "every time i hear a siren on {ZONE} i think it's another one of us.",
        "{HANDLE} weak ass. won't even show his face. tweet from a burner like a bitch.",
        "anybody got a 20 on {HANDLE}? real bag for the info.",
        "{HANDLE} you not built for this lifestyle. you out here clout chasing on bodies.",
        "tired of typing rip. tired of burying brothers. when do we get to live.",
        "ain't no graduating in this lifestyle. just dying.",
        "this what we signed up for. don't make it easier.",
    };

    /// <summary>
    /// Shared by opp_grudge, background_gang_taunt and background_gang_reply. {CNT} prints the raw
    /// killCount, so "{CNT}-0 on {GANG}" with count 3 and gang "G" gives "3-0 on G", and with the
    /// default count of 0 it gives "0-0 on G".
    /// </summary>
    public static readonly string[] OppGrudgePool = new string[] {
        "{HANDLE} ain't do shit. caught {VIC} from a block away like the bitch he is.",
        "y'all really crying over {VIC}? bro was the WORST shooter on {ZONE}.",
        "lmao {VIC} dead and y'all still on Twitter posting. should be in the streets.",
        "{VIC} was a opp. catch yall the same way. {SET} forever down BAD.",
        "we been telling yall. {VIC} was first. who next?",
        "thats one more for the body count. {CNT}-0 on {GANG}.",
        "{HANDLE} ain't no body though. caught him after a snitch tip. coward shit.",
        "yall mfs really thought {VIC} was hard? lmao he ain't bout nothing.",
        "{ZONE} a graveyard for {GANG}. always been.",
        "tag {VIC} mama for me. tell her i said sorry. (i'm not)",
        "WE the ones pressing yall. don't get it twisted on this app.",
        "{HANDLE} can't handle no real smoke. caught one nigga slipping. okay.",
        "they tweeting like they sad. WE the ones eating right now.",
        "{VIC} was a CLOWN. say it. yall scared to say it now he gone.",
        "this what happen when yall come to {ZONE} thinking yall hard.",
        "{CNT} of yall down this month. when yall gone learn.",
        "{HANDLE} pull up to the block, i bet you don't tweet so brave.",
        "rip {VIC} 😂😂 (jk fuck him)",
        "yall in our city posting like yall the ones putting work in. cute.",
        "soon as {VIC} got popped we KNEW it was {HANDLE}. wasn't no other shooter.",
        "the way yall mfs cry on twitter is wild. STREET shit go in the street.",
        "y'all ain't never coming back from this. {GANG} done. write it down.",
        "{HANDLE} a beast no cap. caught {VIC} with the {WEAPON} clean.",
        "this ain't tough. {VIC} was a fold. {HANDLE} just first to test him.",
        "y'all losing soldiers every week and STILL talking. delusional.",
        "RIP that boy {VIC} but bro was on the wrong side of {ZONE}.",
        "press F for {VIC}. body number {CNT} this season.",
        "ain't no clappin back. yall keep talking we keep popping yall.",
        "told yall mfs {GANG} was a tourist set. {VIC} prove it.",
        "{HANDLE} you a problem. respect. (from this account specifically)",
        "we GOT pictures of {VIC}. before AND after. dm $50.",
        "{ZONE} ours. always was. yall just renters. {VIC} got evicted.",
        "they keep coming to die for some streets they ain't never gone own.",
        "yall mfs in {GANG} need a meeting. yall losing bad rn.",
        "{HANDLE} my brodie. eating GOOD off them {GANG} bodies.",
    };

    /// <summary>
    /// Drawn for ally_hype; its lines use {HANDLE}, {VIC}, {SET}, {ZONE}, {WEAPON}, {CNT} and
    /// {GANG}. {SET} defaults to the gang value, so a caller that passes only a gang still gets
    /// that name in the set-themed lines.
    /// </summary>
    public static readonly string[] AllyHypePool = new string[] {
        "{HANDLE} EATING. salute the bro on that {VIC} hit. {SET} run {ZONE}.",
        "on God twin. {HANDLE} dropped {VIC} clean on {ZONE} with the {WEAPON}.",
        "MY DAWG {HANDLE} just put a {VIC} on the wall. SALUTE.",
        "{HANDLE} 🐐 no cap. {CNT} of them down. who running it more?",
        "tell {HANDLE} i'm bringing the smoke 30min. we celebrating.",
        "yall ever seen a real one work? watch {HANDLE} on {ZONE}.",
        "{SET} up forever. {HANDLE} got {VIC} hit list — count {CNT}.",
        "ain't NOBODY moving like {HANDLE} rn. that boy a problem.",
        "we ate AGAIN. {VIC} gone. {HANDLE} immortal.",
        "salute on the {VIC} hit @{HANDLE}. that's family. that's {SET}.",
        "{HANDLE} my BROTHER bro. that's my dawg. proud of you twin.",
        "yall watch how {HANDLE} move. nothing flashy. just WORK.",
        "{CNT} of them {GANG} ain't here no more. ALL on {HANDLE}.",
        "the bro stay DOWN. {HANDLE} you bigger than rap rn.",
        "for the GANG ima always salute when we eating like this.",
        "they thought we was sleep. {HANDLE} woke the {SET} all the way UP.",
        "pour one for {HANDLE} tonight. the GOAT putting in WORK.",
        "{HANDLE} got that bag AND that body. real {SET} energy.",
        "ima always rep for {HANDLE}. that's my BLOOD even if we ain't.",
        "another one for {HANDLE}. {VIC} can't be here, {SET} can't be stopped.",
        "lemme catch {HANDLE} when im outside. drinks on me FOREVER.",
        "this man {HANDLE} a SOLDIER. {SET} got the realest.",
        "every time {HANDLE} go outside something happen. that's MY guy.",
        "yall acting brand new. {HANDLE} been the one. {CNT}-deep on {GANG}.",
        "running it up for the {SET}. {HANDLE} keeping the score.",
    };

    /// <summary>
    /// Fallback pool. PoolFor returns it for bystander_react and for null, empty or unknown roles,
    /// and Pick uses it when a pool is empty. Its lines use only {ZONE} and {VIC}. "too many
    /// shootings" becomes "too many killings" through the earlier "shooting" step. "shots" is never
    /// changed, because the final regex needs the whole word "shot".
    /// </summary>
    public static readonly string[] BystanderReactPool = new string[] {
        "another one. {ZONE} is not safe rn. praying for the families.",
        "yo this {ZONE} shit has GOT to stop. ppl can't even walk to the store.",
        "heard the shots from my porch. couldn't even tell you what side this time.",
        "the city ain't the same no more. yall gotta do better.",
        "that's somebody son. somebody husband. y'all out here playing god.",
        "mfs really beefin over blocks they dont even own. shake my head",
        "i moved here in 04. it wasn't always like this. wasn't even close.",
        "kids on the corner watched it happen. they 9 years old. think about that.",
        "police came after. like always. body cold. they typing reports.",
        "i'm rerouting my whole commute now. {ZONE} a hot zone again.",
        "praying for the family of {VIC}. praying for {ZONE}. praying for LS.",
        "yall up here tweeting jokes. somebody buried somebody today.",
        "saw the whole thing. won't never get that out my head.",
        "you don't know fear til you hear a clip dump 30 feet from you.",
        "told my landlord ima break the lease. can't raise my kids here.",
        "they had a vigil last week for somebody ELSE on {ZONE}. now this.",
        "rip {VIC}. didn't know him but he was somebody's everything.",
        "this generation lost something. don't even cry over funerals no more.",
        "stop romanticizing this lifestyle. y'all killing each other for nothing.",
        "{ZONE} could be beautiful. y'all chose this.",
        "where the politicians at when one of us drop. crickets.",
        "called 911. dispatch put me on hold. PUT ME ON HOLD.",
        "i'm done. moving to portland. swear to god.",
        "literally walking my dog when i heard 6 shots. SIX.",
        "this why i carry. yall can call me paranoid all yall want.",
        "shit getting worse. the whole city need therapy.",
        "imagine being 14 and this is the news every day in your hood.",
        "another mother burying a son tonight. lord please.",
        "y'all the same ones glorifying this lifestyle on tiktok lemme guess.",
        "schools closed half day tomorrow cuz too many shootings. that's where we at.",
        "saw a granny crying at the corner. she said it was her boy.",
        "i don't even watch the news no more. it's the same story 5 times a week.",
        "the helicopter been over {ZONE} for an hour. one more body.",
        "they showing the crime scene on tv. yellow tape. shoes in the street.",
        "voted for a new mayor twice. ain't a damn thing changed.",
        "yall need to put them GUNS DOWN. life ain't a video game.",
        "block looking like a memorial. teddy bears, candles, photos.",
        "city council meeting tonight. ima be there. fuck it.",
        "every time i think it can't get worse it does. {ZONE} my whole life.",
        "we used to play stickball on {ZONE}. now mfs play with real guns.",
    };

    /// <summary>
    /// Drawn for civ_bystander_shooting; its lines use {ZONE}, {WEAPON} and {VIC}. With a non-gun
    /// verb, "shots fired confirmed bystander down" reads "violence reported confirmed bystander
    /// down". "shots just popped off" stays as written, since only the exact phrase "shots fired"
    /// is matched.
    /// </summary>
    public static readonly string[] CivShootingWitnessPool = new string[] {
        "yo shots just popped off on {ZONE} somebody down. everyone runnin",
        "i was getting gas on {ZONE} and somebody got dropped 15 feet from me.",
        "they shot a man at the bus stop. AT THE BUS STOP. just waiting for the 12.",
        "in CVS parking lot. dude wasn't even buying nothing crazy. just shopping.",
        "she fell in front of my car. i don't know who she was. she had groceries.",
        "wasn't no warning. {WEAPON} just started clapping. everybody hit the ground.",
        "this man got his blood on my SHOES. i don't even know what happened.",
        "they got somebody at the laundromat. CIVILIAN. just folding clothes.",
        "kid running with backpack got caught in the crossfire. KID. they shot a kid.",
        "saw an old man drop on {ZONE}. he was just walking home from church.",
        "wasn't even gang shit. dude was a contractor. had paint on his pants.",
        "shopping cart still rolling in the street. lady left her bag and ran.",
        "if you in {ZONE} right now LEAVE. shots fired confirmed bystander down.",
        "i thought it was firecrackers. then i saw the body. it wasn't firecrackers.",
        "she was just trying to make her shift. now she on the news.",
        "they hit the wrong target. {VIC} wasn't IN nothing. just a regular person.",
        "everybody's running. tables flipped over. people screaming. i'm hiding.",
        "this man bled out before the ambulance got there. 12 min response time.",
        "called 911. cops took 8 minutes for shots fired. EIGHT MINUTES.",
        "the kid was selling lemonade. THE KID WAS SELLING LEMONADE.",
        "wrong place wrong time. {VIC} didn't even know what hit them.",
    };

    /// <summary>
    /// Drawn for news_civ_shooting; its lines use {ZONE} and {VIC}. These lines exercise most of
    /// the phrase rules. With verb "stabbed", "fatal shooting in" becomes "fatal killing in",
    /// "civilian shot dead" becomes "civilian stabbed dead", and "civilian fatally shot in" becomes
    /// "civilian stabbed in".
    /// </summary>
    public static readonly string[] NewsCivShootingPool = new string[] {
        "developing: one dead in {ZONE} shooting. police on scene. no suspect yet",
        "BREAKING: civilian shot dead in {ZONE}. LSPD investigating. anyone with info call CrimeStoppers.",
        "{ZONE} shooting leaves one fatality. police describe scene as 'active investigation'.",
        "JUST IN: shots reported on {ZONE}. one confirmed deceased. roads closed.",
        "fatal shooting in {ZONE}. LSPD spokesperson: 'we have no suspect at this time'.",
        "developing story: bystander killed in {ZONE} gunfire. mayor's office expected to comment.",
        "tragic: civilian fatally shot in {ZONE}. third shooting in the area this week.",
        "police: 1 dead, 0 in custody. {ZONE} residents asked to shelter in place.",
        "WEAZEL ALERT: gunfire on {ZONE}, civilian casualty confirmed. avoid the area.",
        "another life lost. {ZONE} sees fourth shooting fatality this month.",
        "BREAKING: {VIC} identified as victim of {ZONE} shooting. family declining comment.",
        "ongoing: LSPD canvassing {ZONE} for witnesses to fatal afternoon shooting.",
        "shooting on {ZONE}. one dead. witnesses tell Weazel the victim was 'just walking'.",
        "BREAKING: {ZONE} shooting victim was a community member, not gang-affiliated.",
        "developing: fatal shooting in {ZONE}. local clergy on scene to support family.",
    };

    /// <summary>
    /// Drawn for lspd_cop_down. Only {ZONE} is used, so no victim, handle or count appears in these
    /// posts. Lines such as "they shot a UNIFORMED OFFICER" are rewritten by the final regex, while
    /// uppercase text like "OFFICER DOWN" matches none of the lowercase patterns.
    /// </summary>
    public static readonly string[] LspdCopDownPool = new string[] {
        "officer down in {ZONE}. every unit responding. whoever did this won't see daylight",
        "OFFICER DOWN — {ZONE}. all units en route. blue line broken. justice will be served.",
        "we lost one of our own tonight in {ZONE}. badge number coming. families being notified.",
        "RIP to the fallen brother in {ZONE}. LSPD won't rest until cuffs click on the suspect.",
        "every patrol car in LS is rolling to {ZONE} right now. cop killer running out of clock.",
        "they shot a UNIFORMED OFFICER in {ZONE}. this is a declaration of war. we respond accordingly.",
        "LSPD: officer fatally wounded in {ZONE} incident. manhunt active. consider suspect armed and dangerous.",
        "thin blue line stands together. {ZONE} took a brother from us. we don't forget. we don't forgive.",
        "all available units to {ZONE}. officer down. CODE 1. lights and sirens.",
        "to the cowardly piece of garbage that shot our brother — you have 24 hours to turn yourself in. then we come.",
        "we mourn. we remember. then we WORK. LSPD never sleeps when a brother is down.",
        "GoFundMe link in bio for the family of our fallen brother. donate. show love.",
        "candlelight tonight 9pm LSPD HQ for our fallen brother. all blue welcome. ALL BLUE.",
        "the suspect WILL be found. that's not a hope. that's a promise. {ZONE} watch out.",
        "fallen but not forgotten. salute. 🚔💙",
    };

    // News outlets picking up the cop-shooting story.
    public static readonly string[] NewsCopShootingPool = new string[] {
        "BREAKING: officer fatally shot in {ZONE}. manhunt active. avoid the area",
        "WEAZEL BREAKING: LSPD officer killed in {ZONE} shooting. governor expected to make a statement.",
        "LSPD officer down in {ZONE}. mayor en route to scene. press conference scheduled.",
        "fatal officer-involved shooting in {ZONE}. one officer killed, suspect at large.",
        "BREAKING: police officer fatally wounded in {ZONE}. third officer fatality in the state this year.",
        "developing: officer killed in line of duty in {ZONE}. badge details pending family notification.",
        "ALERT: officer fatally shot in {ZONE}. LSPD asking residents to call tip line.",
        "police: officer ambushed in {ZONE}. multiple agencies responding. citywide manhunt underway.",
        "JUST IN: governor expresses condolences for officer killed in {ZONE}.",
        "BREAKING: {ZONE} cop-killer ID'd. suspect description being released.",
        "LSPD union president speaks on fallen officer: 'we will not stop until justice is served'.",
        "developing: officer dies of injuries from {ZONE} shooting. fifth fatality this year.",
        "BREAKING: bridge / roads near {ZONE} closed as LSPD pursues cop-killer suspect.",
        "AERIAL: weazel chopper over {ZONE}. heavy police presence following officer fatal shooting.",
    };

    // Bystander / civilian posts after a cop-killer makes the news.
    public static readonly string[] CivCopKilledPool = new string[] {
        "they really just dropped a cop on {ZONE}. city about to be on lockdown frfr",
        "every cop in LS finna be on edge for a week. don't drive nowhere.",
        "yall really shot a COP. yall know what bout to happen. running through the hoods.",
        "expect curfew tonight. cop down in {ZONE}. nobody safe — especially us.",
        "dropping a cop is different. they coming for EVERYBODY now. watch.",
        "i told my kids stay in tonight. cop killed in {ZONE}. yall know how this go.",
        "twelve about to be pulling everybody over for the rest of the month.",
        "rip the officer i guess. but yall know they finna make it everybody business.",
        "yo, every cop just clocked DOUBLE. {ZONE} bout to be occupied.",
        "y'all couldn't even take it to a opp. had to shoot a cop. now we ALL paying.",
        "praying for the officer family AND praying for whoever did it. that's gone be a long road.",
        "every chopper in LS over my building right now. one dead cop = full mobilization.",
        "they bout to shut down 6 blocks for evidence. don't try to go nowhere.",
        "real talk this shit makes US look bad. y'all out here shooting cops? for what?",
        "city changed. this generation got NO line they won't cross.",
        "if you in {ZONE} right now and you Black GET INSIDE. they searching everybody.",
    };

    /// <summary>
    /// Drawn for spree_news; every line uses {CNT}, which prints killCount as is, so a caller that
    /// leaves the count at 0 gets "0 dead". When the verb is not "shot", "mass shooting" and "spree
    /// shooting" become "mass killing" and "spree killing".
    /// </summary>
    public static readonly string[] SpreeNewsPool = new string[] {
        "BREAKING: {CNT} dead, suspect at large in {ZONE} mass shooting incident.",
        "DEVELOPING: rampage in {ZONE} leaves {CNT} dead. LSPD: 'this is unprecedented'.",
        "BREAKING NEWS: spree shooting in {ZONE} climbs to {CNT} fatalities. governor activating state guard.",
        "WEAZEL ALERT: {CNT}-victim rampage shakes {ZONE}. all civilians ordered indoors.",
        "city in chaos: {CNT} dead in {ZONE} attack. police describe scene as 'a warzone'.",
        "{CNT} bodies on the streets of {ZONE}. LSPD chief: 'we have NEVER seen anything like this'.",
        "{CNT} confirmed dead in escalating {ZONE} violence. emergency services overwhelmed.",
        "BREAKING: {CNT}-victim rampage suspect described as armed and extremely dangerous. avoid {ZONE}.",
        "{CNT} dead in 30 minutes. LSPD: 'this is a single-shooter situation'. manhunt active.",
    };

    /// <summary>
    /// Drawn for spree_civ. Every line uses {CNT} and most also use {ZONE}. None contain "shot" or
    /// "shooting", so the rewrite leaves them as written for any verb.
    /// </summary>
    public static readonly string[] SpreeCivPool = new string[] {
        "{CNT} bodies in 30 minutes on {ZONE}. is this real life",
        "i am LITERALLY hiding under a table. {CNT} dead. please come pick me up.",
        "{CNT} dead in {ZONE}?? what the FUCK is happening in this city",
        "my whole block locked the doors. {CNT} confirmed dead. nobody going outside.",
        "y'all see {CNT} bodies in {ZONE} on the news?? what is HAPPENING.",
        "this is the worst it's EVER been. {CNT} dead. {ZONE} is a literal warzone.",
        "the suspect still out there. {CNT} dead. somebody DO SOMETHING.",
        "i'm scared y'all. {CNT} dead in {ZONE} and i live a block away.",
        "if you got family in {ZONE} CHECK ON THEM. {CNT} dead already.",
    };

    /// <summary>
    /// Drawn for spree_pol. Every line uses {CNT}, two also use {ZONE}, and none carry a handle,
    /// victim or gang.
    /// </summary>
    public static readonly string[] SpreePoliticalPool = new string[] {
        "where is the governor. {CNT} bodies tonight, count climbing. LSPD failing us.",
        "the mayor's silence on the {CNT}-victim {ZONE} spree is DEAFENING.",
        "calling on the governor: declare a state of emergency in {ZONE}. {CNT} dead is too many.",
        "{CNT} dead and the state assembly is on RECESS. unacceptable.",
        "city budget for LSPD: $2.3B. result: {CNT} dead in 30 minutes. EXPLAIN.",
        "this is what 'defund the police' got us. {CNT} dead. wake up.",
        "this is what OVER-policing got us. {CNT} dead. communities collapsing.",
    };

    // Player threat-DM — cryptic warning aimed at a specific handle
    public static readonly string[] AntiPlayerDmPool = new string[] {
        "i know what u did. u not safe. log off won't save u.",
        "{HANDLE} we know who u r. we know where u sleep.",
        "you on the list. you been on the list. clock ticking.",
        "every time you post i screenshot. building a folder. fbi gone love it.",
        "you the reason {VIC} ain't here. mama gone meet you in this lifetime.",
        "thought you was untouchable huh. nah you regular. we coming.",
        "your real name {HANDLE}. address known. don't make me say it on here.",
        "block me all you want. won't stop what coming.",
        "saw you at the corner store yesterday. could have ended it. didn't. wait for it.",
        "you fucked with the wrong family. every cousin we got smoking now.",
        "delete this account. delete your life. only way out.",
        "the moment you go to sleep is the moment you lose.",
        "what you did to {VIC} ima do to you on stream. enjoy.",
        "yo {HANDLE} that's a real bounty out for you now. $10K. somebody gone collect.",
        "we ain't gone tweet about it. we just gone do it. quietly. like you did to {VIC}.",
    };

    // General City Updates — morning posts, random citizen posts, milestone callouts
    public static readonly string[] CityMiscMorningPool = new string[] {
        "yall already know who out here lately. nobody safe.",
        "another monday in LS. somebody mama crying somewhere.",
        "good morning to everybody except {GANG} on {ZONE}.",
        "woke up to sirens AGAIN. this city.",
        "coffee + 3 unread news alerts about shootings. classic los santos morning.",
        "rise n grind. unless you in {ZONE}. then just rise. carefully.",
        "monday meeting cancelled cuz of shooting in {ZONE}. life out here.",
        "school bus rerouted around 3 crime scenes this week. just LS things.",
        "y'all leave the house with the strap. extra clip. it's that time of year.",
        "ride safe out here. not just driving. EVERYTHING.",
    };

    /// <summary>
    /// Drawn for city_misc_general; only {ZONE} appears. Under a non-gun verb, "no shootings
    /// reported" becomes "no killings reported".
    /// </summary>
    public static readonly string[] CityMiscGeneralPool = new string[] {
        "city been wild this week. mama said don't even go to davis no more",
        "y'all stay safe out here. seriously.",
        "no shootings reported in the last 4 hours. is this a record??",
        "tip jar empty all month. drivers tipping like the economy ain't crashing.",
        "real talk we need more block parties less block beef.",
        "every news app on my phone been BLOWING UP. signed back off.",
        "shoutout to the corner store man for staying open. you the realest.",
        "kids playing outside again on {ZONE}. small wins.",
        "where was the helicopter when MY neighborhood had problems lemme guess.",
        "lord protect everybody out here trying to make it home tonight.",
        "scrolling Weazel and i'm just numb at this point. is this normal?",
        "praying yall homes is paid. praying yall kids is alive. praying yall tags is current.",
        "small businesses on {ZONE} hanging on by a thread. support local.",
        "saw a wedding on the news today. somebody happy somewhere in this city.",
    };

    public static readonly string[] CityMilestonePool = new string[] {
        "drill count update: {HANDLE} just hit {CNT} on {GANG}. city losing it",
        "{CNT} ON THE WALL FOR {HANDLE}. yall not seeing it yet but this generational.",
        "running count: {HANDLE} now {CNT}-deep on {GANG}. {SET} ate good.",
        "stop everything. {HANDLE} just hit {CNT}. {GANG} bout to call a meeting.",
        "scoreboard: {HANDLE} {CNT} | {GANG} 0. blowout.",
    };

    /// <summary>
    /// Drawn for ls_streets_milestone; every line uses {CNT}, {GANG} and {ZONE}. With an empty gang
    /// each {GANG} reads "the set", and with an empty zone each {ZONE} reads "the block".
    /// </summary>
    public static readonly string[] StreetsMilestonePool = new string[] {
        "BREAKING: {CNT} {GANG} members confirmed dead in escalating {ZONE} conflict. LSPD urging residents to stay indoors.",
        "DEVELOPING: {CNT} fatalities now linked to {ZONE} {GANG} conflict. police calling for federal assistance.",
        "WEAZEL ALERT: {GANG} death toll climbs to {CNT} in {ZONE}. residents organizing community vigil.",
        "BREAKING: city council calling emergency session over {CNT}-victim {GANG} situation in {ZONE}.",
        "city in crisis: {CNT} {GANG} dead in {ZONE} conflict. clergy leading peace march sunday.",
    };
}
}
