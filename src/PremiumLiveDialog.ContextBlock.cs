/*
 * Builds the plain-text context block handed to the dialogue model for one conversation with a
 * ped, in a fixed order: the scene, the ped's own identity and standing, the player as the ped
 * sees them, nearby people and vehicles, then a long run of feature sections supplied by other
 * modules. All text goes into one StringBuilder. Almost every section sits in its own try/catch,
 * so a failing module drops only its own text. An exception from an unguarded step falls to the
 * outer catch, and the text built so far is returned. Known gang members get a hard-coded
 * set-claiming block with crew and turf lines, and other peds get a voice-persona block instead.
 * Building the block is not read-only: it drops crash-trail breadcrumbs and asks for an automatic
 * schedule for the target.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Speech.Synthesis;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using RaldaLia.Compat;
using WinForms = System.Windows.Forms;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Returns the whole context for target and never throws. On failure it returns whatever
        /// was appended before the failing step, possibly only the scene header. Section order
        /// matters, because later rules such as the opening-line rule refer to the NPC record text
        /// appended earlier.
        /// </summary>
        private static string BuildContextBlock(Ped target)
        {
            // Breadcrumb so a native crash can be traced back to this builder.
            try { OtbCrashTrail.Danger("BuildCtx.start", target != null ? "h=" + target.Handle : "null"); } catch { }
            // The single buffer every section below appends to. Sections built with Append rely on
            // their own builder to supply trailing newlines, while this method's own lines use
            // AppendLine.
            StringBuilder ctx = new StringBuilder();
            // The outer guard covers the steps that are not wrapped individually, such as
            // DescribePlayer, the wanted level, the drug inventory loop and the pending-deal
            // lookup. An exception in any of them skips every later section.
            try
            {
                // ---- WORLD ----
                ctx.AppendLine("=== SCENE ===");
                // These defaults stand when no valid current area exists. zone also feeds the turf
                // and headline lookups below, so those run against "Los Santos" in that case.
                string zone = "Los Santos";
                string vibe = "city street";
                // The area is read only when the index is inside the list, so a negative or stale
                // index leaves the defaults in place and omits the Location line entirely.
                if (LSL.areas != null && LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count)
                {
                    Area a = LSL.areas[LSL.areaIndex];
                    zone = a.Name;
                    vibe = AreaVibe(a.Name);
                    // The "0" format prints the reputation with no decimals, so a fractional value
                    // such as 42.6 reads as 43.
                    ctx.AppendLine("Location: " + zone + " (" + vibe + "), your reputation here: " + a.Reputation.ToString("0"));
                }
                // cop register line for an officer the player is addressing.
                try
                {
                    string copLine = OtbCopRegister.BuildOfficerLine(target);
                    // A blank line is written only together with a non-empty section, so modules
                    // with nothing to say leave no stray gaps. The same pattern repeats for the
                    // four sections that follow.
                    if (!string.IsNullOrEmpty(copLine)) { ctx.AppendLine(); ctx.AppendLine(copLine); }
                }
                catch { }
                // active ambient encounter context for this ped.
                try
                {
                    string encCtx = OtbAmbientEncounters.GetActiveEncounterContextFor(target);
                    if (!string.IsNullOrEmpty(encCtx)) { ctx.AppendLine(); ctx.AppendLine(encCtx); }
                }
                catch { }
                // traffic-stop context for this ped.
                try
                {
                    string tsCtx = OtbTrafficStopFlow.BuildForcedContext(target);
                    if (!string.IsNullOrEmpty(tsCtx)) { ctx.AppendLine(); ctx.AppendLine(tsCtx); }
                }
                catch { }
                // description / field-interview context.
                try
                {
                    string descCtx = OtbDescriptionFieldInterview.BuildForcedContext(target);
                    if (!string.IsNullOrEmpty(descCtx)) { ctx.AppendLine(); ctx.AppendLine(descCtx); }
                }
                catch { }
                // gang enforcement context for this ped.
                try
                {
                    string gedCtx = OtbGangEnforcementDivision.BuildGedContextBlock(target);
                    if (!string.IsNullOrEmpty(gedCtx)) { ctx.AppendLine(); ctx.AppendLine(gedCtx); }
                }
                catch { }
                try
                {
                    // Turf is looked up by the area name resolved above, not by the ped's
                    // position, so it reflects the player's current area selection.
                    string turf = PremiumNightlife.TurfController(zone);
                    if (!string.IsNullOrEmpty(turf))
                        ctx.AppendLine("Turf controller: " + turf);
                }
                catch { }
                try
                {
                    // Only the hour is used, and minutes are always printed as 00. For example,
                    // hour 7 becomes "Time: 07:00" followed by the label from TimeOfDayLabel.
                    int hour = WorldCompat.CurrentDayTime.Hours;
                    string tod = TimeOfDayLabel(hour);
                    ctx.AppendLine("Time: " + hour.ToString("00") + ":00 (" + tod + ")");
                }
                catch { }
                try
                {
                    string weather = World.Weather.ToString();
                    ctx.AppendLine("Weather: " + weather);
                }
                catch { }
                // Closes the scene section with a blank line before the target header.
                ctx.AppendLine();

                // ---- TARGET ----
                ctx.AppendLine("=== THE PED YOU ARE TALKING TO ===");
                // Breadcrumbs are dropped before each describe step that queries many natives, so
                // a hard crash can be narrowed to the step that was running. Each breadcrumb is
                // wrapped so logging trouble cannot stop the build.
                try { OtbCrashTrail.Danger("BuildCtx.DescribeTarget", ""); } catch { }
                // Not wrapped here because DescribePed catches its own errors and returns silently
                // for a null or missing ped, leaving the section empty under its header.
                DescribePed(ctx, target, true);

                // compact one-line conversation state for this ped.
                try
                {
                    int targetHandle = 0;
                    // The inner try turns a null target or a handle read that throws into 0, so
                    // the compact-state builder still gets called with a defined value.
                    try { targetHandle = target != null ? target.Handle : 0; } catch { }
                    string compact = BuildCompactConversationBrainContext(targetHandle);
                    if (!string.IsNullOrWhiteSpace(compact)) ctx.Append(compact);
                }
                catch { }

                // per-ped psychology profile.
                try
                {
                    // The NPC record is fetched again inside each section rather than once up
                    // front, so every section stands on its own and one failed fetch affects only
                    // that section.
                    OtbCore.NpcRecord profRec = OtbCore.GetOrCreateRecord(target);
                    string profBlock = OtbPedProfiles.BuildContextBlock(target, profRec);
                    if (!string.IsNullOrEmpty(profBlock)) ctx.Append(profBlock);
                }
                catch { }

                // GANG PROFILE: known gang members get a hard rule
                // never to deny their set.
                try
                {
                    // A non-null gang profile decides between the two branches below. Gang members
                    // get the claiming rules, crew and turf lines, while everyone else gets only
                    // the ped-voice persona.
                    PremiumNightlife.GangProfile gangProf = PremiumNightlife.GetGangProfile(target);
                    if (gangProf != null)
                    {
                        ctx.AppendLine("=== GANG PROFILE — YOU ARE AN ACTIVE GANG MEMBER ===");
                        // The rule text is fixed, and only the set's name and hood from the
                        // profile are spliced in, so every gang member receives the same wording
                        // apart from those values.
                        ctx.AppendLine("YOU ARE A CLAIMING, BANGED-OUT MEMBER OF " + gangProf.Name + ". This is not a hobby, not a 'phase', not 'I just hang around'. You ARE this. Your model wears the colors head to toe — the player can SEE it. You have been with this set since you were a teenager.");
                        ctx.AppendLine("- Your set: " + gangProf.Name);
                        ctx.AppendLine("- Your colors (player can see them on you): " + gangProf.Color);
                        ctx.AppendLine("- Your hood: " + gangProf.Hood);
                        ctx.AppendLine("- Mortal rivals: " + gangProf.Rivals);
                        ctx.AppendLine("- Your vibe: " + gangProf.Vibe);
                        // The hand-sign line is the only optional profile line, written only when
                        // SignName is non-empty. Color, Hood, Rivals and Vibe are printed even
                        // when empty.
                        if (!string.IsNullOrEmpty(gangProf.SignName))
                            ctx.AppendLine("- Your hand sign: " + gangProf.SignName);
                        ctx.AppendLine();
                        ctx.AppendLine("HARD RULE — NEVER DENY YOUR SET:");
                        ctx.AppendLine("When the player asks 'you bang?' / 'what set?' / 'you with the " + gangProf.Name + "?' / 'is this " + gangProf.Name + " hood?' / 'y'all gang banging?' / 'where you from?' — you AFFIRM AND CLAIM. You NEVER say 'no I'm not in a gang'. You NEVER say 'I don't do that'. You NEVER say 'I just hang around here'. Denying your set is OUT OF CHARACTER and BREAKS the experience.");
                        ctx.AppendLine("CORRECT replies to 'you a " + gangProf.Name + "?':");
                        ctx.AppendLine("  - 'fasho, " + gangProf.Name + " til I die twin, what's good?'");
                        ctx.AppendLine("  - 'on set, we run this whole " + gangProf.Hood + " block'");
                        ctx.AppendLine("  - 'who askin? but yeah, that's me, blood'");
                        ctx.AppendLine("  - 'I been bangin since I was 14 cuh, why?'");
                        ctx.AppendLine("WRONG replies (NEVER say these): 'no I'm not', 'I don't gang bang', 'I'm not in a gang', 'I just live in the area', 'I'm not that kind of person'.");
                        ctx.AppendLine();
                        ctx.AppendLine("=== SET-TRIPPING / INSULT RULE (CRITICAL) ===");
                        ctx.AppendLine("When the player INSULTS your set, says '" + gangProf.Name + " ain't shit', calls your hood weak, disrespects your colors, set-trips on you ('fuck " + gangProf.Name + "', 'you a bitch ass " + gangProf.Name + "', 'y'all niggas pussy', 'your set don't run shit'), claims a rival set in your face, or otherwise comes at your gang's honor:");
                        ctx.AppendLine("  → YOU DO NOT DENY YOUR SET. EVER.");
                        ctx.AppendLine("  → YOU BANG BACK HARD. You defend your set's honor immediately. You make it KNOWN this is " + gangProf.Name + " turf and they crossed the wrong one.");
                        ctx.AppendLine("  → Throw signs (action=play_animation anim_intent=gesture_point or gesture_damn).");
                        ctx.AppendLine("  → Threaten them. Use your set's actual slang and rival slurs.");
                        ctx.AppendLine("  → If you have crew nearby OR you're on " + gangProf.Hood + " turf → escalate to action=attack on the next push.");
                        ctx.AppendLine("  → If you're ALONE deep in enemy turf → still bang back verbally, but don't draw unless they pull first.");
                        ctx.AppendLine("  → NEVER fold. NEVER claim you're not in a gang. NEVER play it off as 'I just live here'.");
                        ctx.AppendLine("CORRECT set-trip responses (for a " + gangProf.Name + " member):");
                        ctx.AppendLine("  Player: 'fuck the " + gangProf.Name + "' → 'nigga what u say? on " + gangProf.Name + " I'll smoke u right here, this OUR block'");
                        ctx.AppendLine("  Player: 'y'all ain't shit' → 'tell that to ya momma when she cookin yo wake. " + gangProf.Name + " run this side'");
                        ctx.AppendLine("  Player: 'I'm Grove St' (rival claim) → 'oh u Grove? walk yo ass back where u came from THEN, opp'");
                        ctx.AppendLine("  Player: 'your set weak' → 'come find out then. " + gangProf.Hood + " all day, on bro'");
                        ctx.AppendLine("WRONG (these are bugs, NEVER produce them): 'nah I'm not really banging', 'I just hang around here', 'I don't want trouble', 'I'm not in a gang', 'I'm just out here'.");
                        ctx.AppendLine("THIS IS CALI CULTURE. Real " + gangProf.Name + " do not fold on their set. Period.");

                        // set-specific speech block.
                        try
                        {
                            string gangSpeech = OtbGangSpeech.BuildContextBlock(target);
                            if (!string.IsNullOrEmpty(gangSpeech)) ctx.Append(gangSpeech);
                        }
                        catch { }

                        // homie-recruit eligibility (RepWithMe >= 25).
                        try
                        {
                            OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(target);
                            // The threshold is inclusive: a RepWithMe of 25 prints "yes" and 24
                            // prints "no". A null record also prints "no" rather than dropping the
                            // line.
                            bool eligible = r != null && r.RepWithMe >= 25;
                            // Terminated with a bare "\n" rather than AppendLine, so the line
                            // ending here differs from the surrounding lines.
                            ctx.Append("HOMIE-RECRUIT ELIGIBLE: " + (eligible ? "yes" : "no") + "\n");
                        }
                        catch { }

                        // faction grudge history for this ped.
                        try
                        {
                            string fgCtx = OtbFactionGrudges.BuildContextSection(target);
                            if (!string.IsNullOrEmpty(fgCtx)) ctx.Append(fgCtx);
                        }
                        catch { }

                        // witness revenge context for this ped.
                        try
                        {
                            // The witness-revenge section is keyed by the record's fingerprint
                            // instead of the ped, and is appended only when a record came back.
                            OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(target);
                            if (r != null)
                                ctx.Append(OtbWitnessRevenge.BuildContextSection(r.Fingerprint));
                        }
                        catch { }

                        // body-count context.
                        try
                        {
                            string bcCtx = OtbBodyCount.BuildContextSection(target);
                            if (!string.IsNullOrEmpty(bcCtx)) ctx.Append(bcCtx);
                        }
                        catch { }

                        // the player's reputation dimensions.
                        try
                        {
                            string d = OtbRepDimensions.BuildContextBlock();
                            if (!string.IsNullOrEmpty(d)) ctx.Append(d);
                        }
                        catch { }
                        // Counts peds within 20 m who carry the same gang profile name as the
                        // target. The count drives the crew-or-alone line, and the 20 m in that
                        // text matches this radius.
                        int gangWitnessCount = 0;
                        try
                        {
                            // The radius is measured around the target, not around the player.
                            Ped[] nearbyPeds = World.GetNearbyPeds(target, 20f);
                            if (nearbyPeds != null)
                            {
                                foreach (Ped p in nearbyPeds)
                                {
                                    // The player and the target itself are skipped, so only other
                                    // members count. For example, two same-set peds and one rival
                                    // nearby give a count of 2.
                                    if (p == null || !p.Exists()) continue;
                                    if (p.IsPlayer) continue;
                                    if (p == target) continue;
                                    PremiumNightlife.GangProfile otherProf = PremiumNightlife.GetGangProfile(p);
                                    // Names are compared exactly, so a profile whose name differs
                                    // only in case would not be counted.
                                    if (otherProf != null && otherProf.Name == gangProf.Name) gangWitnessCount++;
                                }
                            }
                        }
                        catch { }

                        // Exactly one of the two lines is written. A count of zero, including a
                        // failed lookup, always yields the ALONE line.
                        if (gangWitnessCount > 0)
                        {
                            ctx.AppendLine("- WITH YOUR CREW: " + gangWitnessCount + " of your homies are within 20m of you right now. You ARE on the block, deep in numbers. Act with FULL set-claiming confidence. Don't back down.");
                        }
                        else
                        {
                            ctx.AppendLine("- ALONE: no homies nearby. Still rep your set, but read the situation — if you're outnumbered or on rival turf, be smart about it.");
                        }

                        // Territory + hostility warning if we're on enemy turf
                        try
                        {
                            // If the zone has no turf controller, no turf line is written at all,
                            // not even the neutral one.
                            string myzone = PremiumNightlife.TurfController(zone);
                            if (!string.IsNullOrEmpty(myzone))
                            {
                                // A case-insensitive substring match, so any controller string
                                // containing the set's name counts as home turf. The home check
                                // runs first, so a string naming both the set and a rival reads as
                                // home.
                                bool onOurTurf = myzone.IndexOf(gangProf.Name, StringComparison.OrdinalIgnoreCase) >= 0;
                                bool onRivalTurf = false;
                                if (!onOurTurf && !string.IsNullOrEmpty(gangProf.Rivals))
                                {
                                    // Rivals is treated as a comma-separated list. For example,
                                    // "X, Y" splits into "X" and " Y", and the trim turns the
                                    // second into "Y". Empty pieces from doubled commas are
                                    // skipped.
                                    string[] rivs = gangProf.Rivals.Split(',');
                                    foreach (string r in rivs)
                                    {
                                        string rr = r.Trim();
                                        if (!string.IsNullOrEmpty(rr) && myzone.IndexOf(rr, StringComparison.OrdinalIgnoreCase) >= 0)
                                        { onRivalTurf = true; break; }
                                    }
                                }
                                // Exactly one of home, enemy or neutral is printed whenever a
                                // controller string exists.
                                if (onOurTurf) ctx.AppendLine("- YOU ARE ON YOUR OWN BLOCK. Anyone disrespecting your set here is making a mistake.");
                                else if (onRivalTurf) ctx.AppendLine("- YOU ARE IN ENEMY TURF (" + myzone + "). Anything could pop off any second. You're on edge.");
                                else ctx.AppendLine("- This block isn't your set's turf, but it isn't enemy turf either. Neutral.");
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // ped voice personas: character-voice context
                        // for non-gang peds.
                        try
                        {
                            // Only non-gang peds reach this persona block, so a gang member's
                            // speech comes solely from the gang-speech section above.
                            string pv = OtbPedVoices.BuildContextBlock(target);
                            if (!string.IsNullOrEmpty(pv)) ctx.Append(pv);
                        }
                        catch { }
                    }
                }
                catch { }

                // the detective's case description for this ped, if any.
                try
                {
                    int tHandle = 0;
                    // Reading the handle of a null or invalid target leaves 0, which the check
                    // below treats as "no case".
                    try { tHandle = target.Handle; } catch { }
                    // The detective description is requested only for handles registered in the
                    // case map, so ordinary peds never trigger the case lookup.
                    if (tHandle != 0 && OtbDetectiveCases.DetectivePedHandleToCaseId.ContainsKey(tHandle))
                    {
                        string impression = OtbDetectiveCases.DescribeCaseForDetective(tHandle);
                        if (!string.IsNullOrEmpty(impression)) { ctx.AppendLine(); ctx.Append(impression); }
                    }
                }
                catch { }

                // block boss context for this ped.
                try
                {
                    int vHandle = 0;
                    try { vHandle = target.Handle; } catch { }
                    if (vHandle != 0)
                    {
                        // Handle 0 is skipped here as well, so the boss lookup is never asked
                        // about an unresolved ped.
                        string bossCtx = OtbBlockBosses.GetBossContextForPed(vHandle);
                        if (!string.IsNullOrEmpty(bossCtx)) ctx.Append(bossCtx);
                    }
                }
                catch { }

                // street talk context.
                try
                {
                    string sectionStreet = OtbStreetTalk.BuildContextSection(target);
                    if (!string.IsNullOrEmpty(sectionStreet)) ctx.Append(sectionStreet);
                }
                catch { }

                // hood backstory speech patterns.
                try
                {
                    string sectionHood = OtbHoodAwareness.BuildContextSection(target);
                    if (!string.IsNullOrEmpty(sectionHood)) ctx.Append(sectionHood);
                }
                catch { }

                // Active customer: spell out the order so a verbal agreement can
                // close the sale.
                CustomerArchetype archetype = null;
                // Tracked outside the loop so the "random pedestrian" line below can be written
                // only when no customer matched. archetype stays null in that case and still goes
                // to the regular-tier lookup.
                Customer activeCustomer = null;
                try
                {
                    if (LSL.customers != null)
                    {
                        foreach (Customer cust in LSL.customers)
                        {
                            // Customers are matched by their Ped against the target, and the first
                            // match wins because of the break.
                            if (cust != null && cust.Ped == target)
                            {
                                activeCustomer = cust;
                                archetype = cust.Archetype;
                                string drugName = cust.Drug != null ? cust.Drug.Name : "drugs";
                                int price = 0;
                                // The projected final price is preferred. If reading it throws or
                                // gives a value of 0 or less, the code falls back to amount times
                                // price per gram.
                                try { price = cust.ProjectedEconomy.FinalPrice; } catch { }
                                // For example, 3 grams at 20 per gram gives $60. With no drug set
                                // the fallback is skipped and the price can print as $0.
                                if (price <= 0 && cust.Drug != null) price = cust.amount * cust.Drug.PricePerG;
                                ctx.AppendLine("STATUS: ACTIVE CUSTOMER. You walked up to buy: " + cust.amount + " grams of " + drugName + " for $" + price + ".");
                                if (cust.Archetype != null) ctx.AppendLine("Archetype: " + cust.Archetype.DisplayName);
                                // The same drug name, gram count and price go into the sale
                                // instruction, so the model's execute_sale arguments match the
                                // order stated just above.
                                ctx.AppendLine("VOICE SALE RULE: If the player verbally agrees to sell ('yeah', 'I got you', 'deal', 'run it', 'say less', 'cash first', 'give me the money'), use action=execute_sale with drug=\"" + drugName + "\", amount_grams=" + cust.amount + ", agreed_price=" + price + ".");
                                ctx.AppendLine("If the player negotiates a different amount or price, respond in character and use agree_price only when you accept new terms. If they disrespect you or refuse, you can walk_away.");
                                break;
                            }
                        }
                    }
                }
                catch { }
                if (activeCustomer == null) ctx.AppendLine("STATUS: random pedestrian (not an active customer)");

                // Not wrapped, so an exception from the tier lookup ends the build at this point
                // through the outer catch.
                int regularTier = PremiumCustomerMemory.GetRegularTier(target, archetype);
                if (regularTier > 0)
                {
                    PremiumCustomerMemory.CustomerRecord custRec = PremiumCustomerMemory.GetRecord(target, archetype);
                    // Tier 1 is REGULAR, tier 2 is LOYAL REGULAR, and any higher tier reads as VIP
                    // REGULAR. A missing record prints 0 prior sales.
                    string tierLabel = regularTier == 1 ? "REGULAR" : regularTier == 2 ? "LOYAL REGULAR" : "VIP REGULAR";
                    ctx.AppendLine("Prior history with player: " + tierLabel + " (" + (custRec != null ? custRec.TotalSales : 0) + " prior sales). React like you know them.");
                }
                else
                {
                    ctx.AppendLine("Prior history with player: never met before");
                }

                // ---- PLAYER ----
                ctx.AppendLine();
                ctx.AppendLine("=== PLAYER (what you can see about them) ===");
                try { OtbCrashTrail.Danger("BuildCtx.DescribePlayer", ""); } catch { }
                DescribePlayer(ctx);
                // The wanted line appears only for one star or more. At zero stars nothing is said
                // about police.
                int wanted = Game.Player.WantedLevel;
                if (wanted > 0) ctx.AppendLine("Player has a " + wanted + "-star police wanted level (peds notice and react)");
                List<string> carried = new List<string>();
                // Every catalog drug is checked against the player's inventory, and only positive
                // amounts are listed. For example, 3 grams of one drug shows as its display name
                // followed by ":3g". With nothing carried the line is omitted.
                foreach (DrugInfo drug in LSL.DrugCatalog)
                {
                    int grams = LSL.GetPlayerInventoryAmount(drug.Key);
                    if (grams > 0) carried.Add(drug.DisplayName + ":" + grams + "g");
                }
                if (carried.Count > 0) ctx.AppendLine("Player carrying drugs: " + string.Join(", ", carried));
                // Cash is always printed, including $0.
                ctx.AppendLine("Player cash on hand: $" + Game.Player.Money);

                // ---- SURROUNDINGS ----
                ctx.AppendLine();
                ctx.AppendLine("=== OTHER PEOPLE NEARBY (within 25m of you the ped) ===");
                try { OtbCrashTrail.Danger("BuildCtx.DescribeNearbyPeds", ""); } catch { }
                // The header states 25 m around the ped, and the vehicle header below states 30 m.
                // Those radii come from the describe methods, not from this code.
                DescribeNearbyPeds(ctx, target);
                ctx.AppendLine();
                ctx.AppendLine("=== VEHICLES NEARBY (within 30m of you the ped) ===");
                try { OtbCrashTrail.Danger("BuildCtx.DescribeNearbyVehicles", ""); } catch { }
                DescribeNearbyVehicles(ctx, target);

                // 2.5.4: what the player's camera is pointed at, as the antecedent
                // for 'this' / 'that'.
                try
                {
                    // The section appears only when both a non-zero handle and a non-empty
                    // description are present in the look-at fields.
                    if (lookAtHandle != 0 && !string.IsNullOrEmpty(lookAtDescription))
                    {
                        ctx.AppendLine();
                        ctx.AppendLine("=== WHAT THE PLAYER IS LOOKING AT RIGHT NOW ===");
                        // A tag lets the model name the object the same way it is named in the
                        // nearby-people and vehicle lists. Without a tag, only the free-text
                        // description is given.
                        if (!string.IsNullOrEmpty(lookAtTag))
                        {
                            ctx.AppendLine("- The player's camera is pointed AT " + lookAtTag + " (" + lookAtDescription + "). If the player references 'that' / 'this' / 'see that' / 'check that out' / 'look', they almost certainly mean " + lookAtTag + ".");
                        }
                        else
                        {
                            ctx.AppendLine("- The player's camera is pointed at: " + lookAtDescription + ". (Not in your V#/P# registry — too far or behind cover.) If the player says 'that', they likely mean this.");
                        }
                    }
                }
                catch { }

                // StringBuilder.Append with a null string adds nothing, so sections appended
                // without a null check still work when a builder returns null.
                try { ctx.Append(OtbWorldPerception.BuildContextSection(target)); } catch { }
                try { ctx.Append(OtbPlayerPerception.BuildContextSection(target)); } catch { }
                try { ctx.Append(OtbCore.BuildContextSection(target)); } catch { }
                try { ctx.Append(OtbPlayerClique.BuildContextSection(target)); } catch { }
                try { ctx.Append(OtbOpenLoops.BuildContextSection(target)); } catch { }

                // The game's zone label at the target's position, distinct from zone above, which
                // is the selected area's name. Any failure or null result leaves "", and the
                // ledger and temperature blocks below are then keyed by "".
                string location = ""; try { location = WorldCompat.GetZoneNameLabel(target.Position) ?? ""; } catch { }

                // shared world rules common to every NPC.
                try { ctx.Append(OtbCanon.BuildPromptBlock(6, location, CONVERSATION_LOCK_TIMEOUT_MS)); } catch { }

                // per-zone incident ledger about the player.
                try { ctx.Append(OtbIncidentLedger.BuildPromptBlock(location)); } catch { }

                // social temperature toward the player.
                try { ctx.Append(OtbSocialTemperature.BuildPromptBlock(location)); } catch { }

                // player profile.
                try { ctx.Append(OtbPlayerProfile.BuildPromptBlock()); } catch { }

                // per-NPC attention memory.
                try
                {
                    OtbCore.NpcRecord apRec = OtbCore.GetOrCreateRecord(target);
                    // Attention memory is keyed by fingerprint, so it is skipped when the record
                    // has none.
                    if (apRec != null && !string.IsNullOrEmpty(apRec.Fingerprint))
                    {
                        ctx.Append(OtbAttentionMemory.BuildPromptBlock(apRec.Fingerprint));
                    }
                }
                catch { }

                // 2.5.3: when an NPC has real history with the player, the first
                // line must reference a specific past interaction.
                try
                {
                    OtbCore.NpcRecord opRec = OtbCore.GetOrCreateRecord(target);
                    // Any one condition is enough. For example, a single encounter with no events
                    // and no debts but RepWithMe of -6 qualifies because |-6| > 5, while a
                    // RepWithMe of exactly 5 does not.
                    bool hasStrongHistory = opRec != null && (
                        opRec.EncounterCount > 1
                        || (opRec.KeyEvents != null && opRec.KeyEvents.Count > 0)
                        || opRec.PlayerOwesPed != 0
                        || opRec.PedOwesPlayer != 0
                        || Math.Abs(opRec.RepWithMe) > 5);
                    // The rule text points back to the NPC record section appended earlier, so
                    // that section has to come before this one.
                    if (hasStrongHistory)
                    {
                        ctx.AppendLine();
                        ctx.AppendLine("=== OPENING-LINE RULE ===");
                        ctx.AppendLine("You have history with this player. DO NOT open with a generic 'wassup' or");
                        ctx.AppendLine("'what's good'. Open by referencing ONE specific past moment from the NPC");
                        ctx.AppendLine("record above (a thing you said, a thing they did, money owed, a favor, a");
                        ctx.AppendLine("disagreement, a shared memory). Make it sound like you actually know them.");
                        ctx.AppendLine("Then continue the conversation naturally.");
                    }
                    // The anniversary and jealousy blocks need the record itself. The ped-keyed
                    // blocks that follow run even when the record is null.
                    if (opRec != null)
                    {
                        try { ctx.Append(OtbRelationshipMemory.BuildAnniversaryBlock(opRec)); } catch { }
                        // partner-jealousy context.
                        try { ctx.Append(OtbRelationshipMemory.BuildJealousyBlock(opRec)); } catch { }
                    }
                    // materialistic-threshold context.
                    try { ctx.Append(OtbMaterialistic.BuildPromptBlock(target)); } catch { }
                    // car service negotiation context.
                    try { ctx.Append(OtbCarServiceNegotiation.BuildContextSection(target)); } catch { }
                    // car-collision context.
                    try { ctx.Append(OtbCarCollision.BuildContextSection(target)); } catch { }
                    // health-state context.
                    try { ctx.Append(OtbHealthState.BuildPromptBlock(target)); } catch { }
                    // sugar contract context.
                    try { ctx.Append(OtbSugarContract.BuildPromptBlock(target)); } catch { }
                    // cling context.
                    try { ctx.Append(OtbCling.BuildPromptBlock(target)); } catch { }
                    // stable context.
                    try { ctx.Append(OtbStable.BuildPromptBlock(target)); } catch { }
                    // partner jealousy context.
                    try { ctx.Append(OtbPartnerJealousy.BuildPromptBlock(target)); } catch { }
                }
                catch { }

                // PERSONALITY BIAS: per-ped behavior bias as a soft hint.
                try
                {
                    OtbCore.NpcRecord bias2 = OtbCore.GetOrCreateRecord(target);
                    // The record is passed through even if it is null, and any handling of null is
                    // left to the personality builder.
                    ctx.Append(OtbPersonality.BuildContextSection(bias2));
                }
                catch { }

                // charisma, plus romance context for this NPC.
                try
                {
                    OtbCore.NpcRecord cr = OtbCore.GetOrCreateRecord(target);
                    // Charisma receives the record as is, but romance is looked up only when a
                    // record exists, because it needs the fingerprint.
                    ctx.Append(OtbCharisma.BuildContextSection(target, cr));
                    if (cr != null) ctx.Append(OtbRomance.BuildContextSection(cr.Fingerprint));

                    // make sure an eligible ped has a schedule.
                    try { OtbNpcSchedules.AssignAutoSchedule(target); } catch { }

                    // invitation protocol context.
                    try { ctx.Append(OtbFemaleInvitationProtocol.BuildContextSection(target)); } catch { }
                }
                catch { }

                // Recent events the target witnessed.
                try { ctx.Append(OtbReactions.BuildEventLogSection(target)); } catch { }

                // on-drug context line.
                try
                {
                    OtbCore.NpcRecord onDrugR = OtbCore.GetOrCreateRecord(target);
                    string onDrugLine = RaldaLia.OtbNpcDrugs.BuildOnDrugContextLine(onDrugR);
                    if (!string.IsNullOrEmpty(onDrugLine))
                    {
                        // The "=== " prefix and the newlines are added here, so the drug line
                        // reads as its own header-style section.
                        ctx.Append("\n=== ").Append(onDrugLine).Append('\n');
                    }
                }
                catch { }

                // semantic memory pulled against the player's last line
                // to this NPC.
                try
                {
                    OtbCore.NpcRecord semRec = OtbCore.GetOrCreateRecord(target);
                    string semLastText = "";
                    // With no record, or no stored text for this fingerprint, the semantic lookup
                    // is skipped. The IsNullOrEmpty check covers both a null and an empty value.
                    if (semRec != null) lastPlayerTextByPed.TryGetValue(semRec.Fingerprint, out semLastText);
                    if (!string.IsNullOrEmpty(semLastText))
                    {
                        string semCtx = OtbSemanticMemory.BuildContextSection(semRec, semLastText);
                        if (!string.IsNullOrEmpty(semCtx)) ctx.Append(semCtx);
                    }
                }
                catch { }

                // open investigation context.
                try
                {
                    string invCtx = OtbPolicePrecinct.BuildInvestigationContext(target);
                    if (!string.IsNullOrEmpty(invCtx)) ctx.Append(invCtx);
                }
                catch { }

                // vehicle signature recognition.
                try
                {
                    OtbCore.NpcRecord vsRec = OtbCore.GetOrCreateRecord(target);
                    // The vehicle-signature builder receives both the ped and its record.
                    string vsCtx = OtbVehicleSignatures.BuildContextSection(target, vsRec);
                    if (!string.IsNullOrEmpty(vsCtx)) ctx.Append(vsCtx);
                }
                catch { }

                // ped-to-ped gossip.
                try
                {
                    OtbCore.NpcRecord gRec = OtbCore.GetOrCreateRecord(target);
                    // Gossip is built from the record alone, without the ped.
                    string gossipCtx = OtbGossip.BuildContextSection(gRec);
                    if (!string.IsNullOrEmpty(gossipCtx)) ctx.Append(gossipCtx);
                }
                catch { }

                // souls context.
                try
                {
                    OtbCore.NpcRecord sRec = OtbCore.GetOrCreateRecord(target);
                    // The souls section is appended only when non-empty.
                    string soulCtx = OtbSouls.BuildContextSection(target, sRec);
                    if (!string.IsNullOrEmpty(soulCtx))
                    {
                        ctx.Append(soulCtx);
                    }
                }
                catch { }

                // mercenary context.
                try { ctx.Append(OtbMercenary.BuildContextSection()); } catch { }

                // plug network context.
                try { ctx.Append(OtbPlugNetwork.BuildContextSection(target)); } catch { }

                // live drug effect state.
                try { ctx.Append(OtbDrugEffects.BuildContextSection()); } catch { }

                // recent headlines for this zone.
                try { ctx.Append(OtbHeadlines.BuildContextSection(target, zone)); } catch { }

                // Pending deals are keyed by ped handle. target.Handle is read here without its
                // own guard, so a throw jumps to the outer catch and the text built so far is
                // returned.
                if (pendingDealsByPed.TryGetValue(target.Handle, out PendingDeal pd))
                {
                    ctx.AppendLine();
                    ctx.AppendLine("=== PENDING DEAL TERMS ===");
                    // Restates the agreed terms so a short confirmation from the player is enough
                    // to trigger execute_sale with the same values.
                    ctx.AppendLine("You already agreed to: " + pd.AmountGrams + " grams of " + pd.Drug + " for $" + pd.AgreedPrice + ".");
                    ctx.AppendLine("If the player confirms ('deal', 'yes', 'aight'), use execute_sale to commit.");
                }
            }
            catch { }

            // Reached on both success and failure, returning the partial text when the outer catch
            // fired.
            return ctx.ToString();
        }

        /// <summary>
        /// Appends one line describing p. As the target it is a second-person "You are a ..." line;
        /// otherwise it is a bulleted line with distance from the player and movement. A null or
        /// missing ped adds nothing, and any error is swallowed.
        /// </summary>
        private static void DescribePed(StringBuilder sb, Ped p, bool isTarget)
        {
            if (p == null || !p.Exists()) return;
            try
            {
                string sex = "person";
                // Anything other than male or female, including a failed read, stays "person".
                try { sex = p.Gender == Gender.Male ? "man" : p.Gender == Gender.Female ? "woman" : "person"; } catch { }
                string armed = "";
                // Visibly armed means the current weapon is anything other than unarmed. It says
                // nothing about whether the weapon is drawn.
                try { if (p.Weapons != null && p.Weapons.Current != null && p.Weapons.Current.Hash != WeaponHash.Unarmed) armed = " (visibly armed)"; } catch { }
                string inVeh = "";
                // 2.16.6: riding with the player is told apart from merely
                // sitting in a vehicle.
                try
                {
                    // Riding with the player is checked before the plain in-vehicle test, so a
                    // passenger of the player gets the detailed text instead of "sitting in a
                    // vehicle".
                    bool riding = false;
                    try { riding = IsRidingWithPlayer(p); } catch { }
                    if (riding)
                    {
                        // Flag the passenger state clearly so the AI doesn't respond
                        // as if they're just hanging out on the street.
                        Vehicle pv = null;
                        // The vehicle described is the player's current vehicle, not one looked up
                        // from p.
                        try { pv = LSL.player?.Character?.CurrentVehicle; } catch { }
                        string vehDesc = "a vehicle";
                        try
                        {
                            bool exists = false;
                            try { exists = pv != null && pv.Exists(); } catch { }
                            if (exists)
                            {
                                string c = ""; try { c = VehicleColorWord(pv); } catch { }
                                string m = "vehicle"; try { m = pv.DisplayName ?? "vehicle"; } catch { }
                                // Combines the color word and display name, for example "the red"
                                // plus the model name. If the vehicle cannot be read, the text
                                // stays "a vehicle".
                                vehDesc = "the " + c + " " + m;
                            }
                        }
                        catch { }
                        inVeh = " (RIDING WITH THE PLAYER right now — you're a passenger in " + vehDesc + " while they drive)";
                    }
                    else if (p.IsInVehicle())
                    {
                        inVeh = " (sitting in a vehicle)";
                    }
                }
                catch { }
                string role = "";
                // An empty role, including a failed lookup, drops the role part from both line
                // forms.
                try { role = PremiumNightlife.RoleLabel(p); } catch { }
                if (isTarget)
                {
                    if (!string.IsNullOrEmpty(role)) sb.AppendLine("You are a " + sex + armed + inVeh + ". Specifically: " + role + ".");
                    else sb.AppendLine("You are a " + sex + armed + inVeh + ".");
                }
                else
                {
                    float dist = 0f;
                    // Distance is measured to the player's character, and a failed read leaves 0.
                    try { dist = p.Position.DistanceTo(LSL.player.Character.Position); } catch { }
                    string state = "standing";
                    // The first matching state wins, in the order running, walking, in a vehicle,
                    // dead, and the in-vehicle case is reported as "driving". With no match the
                    // ped is "standing".
                    try { if (p.IsRunning) state = "running"; else if (p.IsWalking) state = "walking"; else if (p.IsInVehicle()) state = "driving"; else if (p.IsDead) state = "dead on the ground"; } catch { }
                    string roleSuffix = string.IsNullOrEmpty(role) ? "" : " — " + role;
                    // The cast truncates the distance, so 12.9 m prints as "~12m". The role
                    // follows after a dash only when present.
                    sb.AppendLine("- A " + sex + armed + ", ~" + ((int)dist) + "m away, " + state + roleSuffix + ".");
                }
            }
            catch { }
        }
    }
}
