/*
 * Turns a dialogue outcome into game effects: mood, reputation, memory notes, money, drug
 * inventory and faction reactions for the ped being talked to. It also supplies canned fallback
 * lines when no generated speech is available, and builds the instruction prompt for the language
 * model that writes NPC replies. ApplyOtbConsequences maps an action string onto OtbCore and
 * faction calls. ExecuteSale, ExecuteDealerPurchase, GiveDrug and GiveCash move goods and cash
 * between the player and the ped, and most of them end in a handoff animation or a notification.
 * The speech helpers share the per-handle last-line dictionary and the face-target dictionary with
 * the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GTA;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Applies the relationship side effects of one resolved action; it moves no money or
        /// drugs. The action is matched case-insensitively, and an unknown action falls through the
        /// switch with no effect. Each gang-rep, vehicle-signature and faction-response call has
        /// its own empty catch, so a failure there still lets the mood and rep changes already
        /// applied stand.
        /// </summary>
        private static void ApplyOtbConsequences(GTA.Ped target, string action, int agreedPrice, int tipAmount)
        {
            // A missing or despawned ped gets no effects at all, so callers can pass a stale
            // reference without checks.
            if (target == null || !target.Exists()) return;
            // A null action becomes an empty string, so the switch matches no case and nothing
            // happens.
            string act = (action ?? "").ToLowerInvariant();
            switch (act)
            {
                case "execute_sale":
                case "give_drug":
                    // This is only the trust part of a sale; the fear +15 for drug hand-offs is
                    // added after the switch, so these two actions end up at fear +15, trust +8.
                    OtbCore.BumpMood(target,
                        fear: 0, anger: 0, trust: 8);
                    OtbCore.AdjustPersonalRep(target, +3);
                    OtbCore.NoteKeyEvent(target, "Sold them drugs.");
                    try
                    {
                        // The ped may belong to no gang; a null profile skips the gang-rep change
                        // but keeps the personal effects above.
                        PremiumNightlife.GangProfile gp = PremiumNightlife.GetGangProfile(target);
                        if (gp != null) OtbCore.AdjustGangRep(gp.Name, +1);
                    }
                    catch { }
                    break;
                case "give_cash":
                    OtbCore.BumpMood(target,
                        fear: -5, anger: 0, trust: 5);
                    OtbCore.AdjustPersonalRep(target, +2);
                    OtbCore.NoteKeyEvent(target, "Player gave me cash $" + tipAmount + ".");
                    // Materialism/charisma path: a person tuned as materialistic LIKES cash and respects the bag.
                    try
                    {
                        // The interest bonus only applies to peds that OtbCharisma covers; all
                        // other peds keep just the base mood and rep bump.
                        if (OtbCharisma.AppliesTo(target))
                        {
                            OtbCore.NpcRecord cha = OtbCore.GetOrCreateRecord(target);
                            // A zero or negative tip skips the materialism bonus even though the
                            // mood and rep changes above still apply.
                            if (cha != null && tipAmount > 0)
                            {
                                OtbCharisma.MaterialismTier mt = OtbCharisma.GetMaterialism(cha);
                                // Each tier turns a percentage of the tip into interest, with a
                                // cap, using integer division. For example, a $100 tip gives 15
                                // for VeryMaterialistic, 3 for Average and 0 for Indifferent. A
                                // $400 tip gives 60 for VeryMaterialistic, which is capped to 30.
                                int gift = 0;
                                switch (mt)
                                {
                                    case OtbCharisma.MaterialismTier.VeryMaterialistic:
                                        gift = Math.Min(30, tipAmount * 15 / 100);
                                        break;
                                    case OtbCharisma.MaterialismTier.Materialistic:
                                        gift = Math.Min(MAX_TURNS_PER_PED, tipAmount * 10 / 100);
                                        break;
                                    case OtbCharisma.MaterialismTier.Average:
                                        // Small tips round down to nothing here: $20 * 3 / 100 =
                                        // 0, so an average ped shows no notification for it.
                                        gift = Math.Min(5, tipAmount * 3 / 100);
                                        break;
                                    case OtbCharisma.MaterialismTier.Indifferent:
                                        gift = 0;
                                        break;
                                }
                                // The notification only fires when interest actually changed, so a
                                // tip that rounds to zero stays silent.
                                if (gift > 0)
                                {
                                    OtbCharisma.ApplyDelta(cha, gift);
                                    try { UI.Notify("~p~Interest +" + gift + "~s~ (she felt the bag — materialism: " + mt + ")"); } catch { }
                                }
                            }
                        }
                    }
                    catch { }
                    break;
                case "tip":
                case "pay_player":
                case "take_from_ped":
                    // These three actions share a small fear-and-trust bump and add no memory note
                    // or reputation change.
                    OtbCore.BumpMood(target,
                        fear: +3, anger: 0, trust: 2);
                    break;
                case "rob_ped":
                    // The player just robbed the ped at gunpoint: fear+30,
                    // anger+60, affinity-50, personal rep -25 and the ped's
                    // faction loses 10 gang rep.
                    OtbCore.BumpMood(target,
                        fear: 30, anger: 60, trust: -50);
                    OtbCore.AdjustPersonalRep(target, -25);
                    OtbCore.NoteKeyEvent(target, "Player ROBBED them at gunpoint.");
                    try
                    {
                        PremiumNightlife.GangProfile gpRob = PremiumNightlife.GetGangProfile(target);
                        if (gpRob != null) OtbCore.AdjustGangRep(gpRob.Name, -10);
                    }
                    catch { }
                    // Vehicle signature capture: ped remembers the ride; faction gossip spreads it.
                    try
                    {
                        // The record is fetched or created so the ped can store the vehicle
                        // signature even if it had no record before this robbery.
                        OtbCore.NpcRecord robRec = OtbCore.GetOrCreateRecord(target);
                        // If the player is on foot this is null, and both signature writes are
                        // skipped.
                        GTA.Vehicle robVeh = OtbVehicleSignatures.GetCurrentPlayerVehicle();
                        if (robRec != null && robVeh != null)
                            OtbVehicleSignatures.RecordPedSig(robRec, robVeh, "player robbed me at gunpoint while in this ride");
                        // The ped's own signature and the faction-wide one are recorded
                        // separately, so the faction can recognise the car even after this ped is
                        // gone.
                        PremiumNightlife.GangProfile robGp = PremiumNightlife.GetGangProfile(target);
                        if (robGp != null && robVeh != null)
                            OtbVehicleSignatures.RecordFactionSig(robGp.Name, robVeh, "player robbed one of ours from this ride");
                    }
                    catch { }
                    // Rally the ped's faction against the player.
                    try { OtbFactionResponse.ReinforceFactionAgainstPlayer(target, "rob"); }
                    catch { }
                    break;
                // Attack outweighs rob_ped in fear, trust and reputation loss (fear +60, trust
                // -60, personal -40, gang -15) but has less anger (+30 against +60).
                case "attack":
                    OtbCore.BumpMood(target,
                        fear: 60, anger: 30, trust: -60);
                    OtbCore.AdjustPersonalRep(target, -40);
                    OtbCore.NoteKeyEvent(target, "Player attacked them.");
                    try
                    {
                        PremiumNightlife.GangProfile gpAtk = PremiumNightlife.GetGangProfile(target);
                        if (gpAtk != null) OtbCore.AdjustGangRep(gpAtk.Name, -15);
                    }
                    catch { }
                    // Vehicle signature capture for 'attack': if the player is
                    // in a vehicle, the ped and its faction remember that car.
                    try
                    {
                        // This is the same signature capture as for robbery, with wording that
                        // marks the event as an attack.
                        OtbCore.NpcRecord attRec = OtbCore.GetOrCreateRecord(target);
                        GTA.Vehicle attVeh = OtbVehicleSignatures.GetCurrentPlayerVehicle();
                        if (attRec != null && attVeh != null)
                            OtbVehicleSignatures.RecordPedSig(attRec, attVeh, "player jumped me and was in this ride");
                        PremiumNightlife.GangProfile attGp = PremiumNightlife.GetGangProfile(target);
                        if (attGp != null && attVeh != null)
                            OtbVehicleSignatures.RecordFactionSig(attGp.Name, attVeh, "player jumped one of ours from this ride");
                    }
                    catch { }
                    // Rally the ped's faction against the player, as for rob_ped.
                    try { OtbFactionResponse.ReinforceFactionAgainstPlayer(target, "attack"); }
                    catch { }
                    break;
                // Friendly gestures lower fear slightly and raise trust, and they are not written
                // to memory.
                case "handshake":
                case "high_five":
                    OtbCore.BumpMood(target,
                        fear: -3, anger: 0, trust: 6);
                    OtbCore.AdjustPersonalRep(target, +1);
                    break;
                // A completed favour gives the largest single trust gain here (+20) plus gang rep,
                // but no personal-rep change.
                case "complete_favor":
                    OtbCore.BumpMood(target,
                        fear: 0, anger: 0, trust: 20);
                    try
                    {
                        PremiumNightlife.GangProfile gpr = PremiumNightlife.GetGangProfile(target);
                        if (gpr != null) OtbCore.AdjustGangRep(gpr.Name, +3);
                    }
                    catch { }
                    break;
                // A failed favour raises fear as well as lowering trust, and leaves reputation
                // untouched.
                case "fail_favor":
                    OtbCore.BumpMood(target,
                        fear: 10, anger: 0, trust: -10);
                    break;
                // Only the ped is affected; no gang rep is touched even if the officer has a gang
                // profile.
                case "bribe_cop":
                    OtbCore.BumpMood(target,
                        fear: 0, anger: 0, trust: 2);
                    OtbCore.NoteKeyEvent(target, "Took a bribe from this player.");
                    break;
                case "walk_away":
                    // NPC opted out without committing to anything. Mild affinity dip.
                    // Walk-away also clears any vehicle-collision state for this ped.
                    try { OtbCarCollision.OnWalkAway(target); } catch { }
                    OtbCore.BumpMood(target,
                        fear: 0, anger: 0, trust: -3);
                    break;
                case "hire_shooter":
                    // The ped took the shooter job; this only updates the ped's mood.
                    OtbCore.BumpMood(target,
                        fear: -3, anger: 0, trust: 6);
                    OtbCore.AdjustPersonalRep(target, +4);
                    OtbCore.NoteKeyEvent(target, "The player hired me as a shooter for $" + agreedPrice + ". I'm on their payroll.");
                    break;
                // The command actions and the date and number milestones below only add memory
                // notes, with no mood change.
                case "command_shoot":
                    OtbCore.NoteKeyEvent(target, "Player called the play — I lit up the target they pointed out.");
                    break;
                case "command_hold_fire":
                    OtbCore.NoteKeyEvent(target, "Player told me to fall back / hold fire mid-engagement.");
                    break;
                case "command_dismiss":
                    OtbCore.NoteKeyEvent(target, "The player dismissed me off contract after I worked for them. Paid up.");
                    break;
                case "give_weapon":
                    OtbCore.BumpMood(target,
                        fear: 0, anger: 0, trust: 4);
                    OtbCore.NoteKeyEvent(target, "Player handed me a weapon. Strapped me up.");
                    break;
                case "npc_use_drug":
                    // Player approved the ped to sample a drug; this only
                    // updates the relationship-side mood.
                    OtbCore.BumpMood(target,
                        fear: 0, anger: 0, trust: 5);
                    OtbCore.AdjustPersonalRep(target, +2);
                    OtbCore.NoteKeyEvent(target, "Player gave me a sample of their work to try in front of them.");
                    break;
                // These relationship milestones only become memory notes here; any other state for
                // them is handled elsewhere.
                case "agree_to_date":
                    OtbCore.NoteKeyEvent(target, "I agreed to a date with the player.");
                    break;
                case "disclose_number":
                    OtbCore.NoteKeyEvent(target, "Gave the player my number — texting now.");
                    break;
                case "kiss_cheek":
                    OtbCore.NoteKeyEvent(target, "We kissed — light, on the cheek.");
                    break;
            }

            // Every completed drug hand-off adds an extra mood bump.
            if (act == "execute_sale" || act == "give_drug")
            {
                // This runs after the switch's own case body, so both bumps land on the same ped
                // in sequence.
                OtbCore.BumpMood(target,
                    fear: 15, anger: 0, trust: 0);
            }
        }
        /// <summary>
        /// Sells drugs to the ped through the regular street-sale pipeline when the ped is a known
        /// customer, and through a direct inventory and cash transfer otherwise. Bad terms or too
        /// little stock stop the sale with a red notification before anything changes.
        /// </summary>
        private static void ExecuteSale(GTA.Ped target, string drug, int amountGrams, int agreedPrice)
        {
            if (target == null || !target.Exists()) return;
            // A sale with no drug name is rejected before any inventory lookup.
            if (String.IsNullOrEmpty(drug))
            {
                try { UI.Notify("~r~Sale: no drug specified."); } catch { }
                return;
            }
            // Zero or negative grams or price are rejected, so later code can assume a positive
            // amount and price.
            if (amountGrams <= 0 || agreedPrice <= 0)
            {
                try { UI.Notify("~r~Sale: bad terms (amount=" + amountGrams + "g, price=$" + agreedPrice + ")."); } catch { }
                return;
            }
            // The stock check happens before customer matching, so neither path starts with too
            // little inventory.
            int have = LSL.GetPlayerInventoryAmount(drug);
            if (have < amountGrams)
            {
                try { UI.Notify("~r~Sale failed:~s~ you only have " + have + "g of " + drug + " (needed " + amountGrams + "g)."); } catch { }
                return;
            }
            // Prefer the regular street-sale pipeline when the ped is a known
            // customer. If ped isn't in LSL.customers we fall back to direct
            // inventory mutation so the deal still lands.
            Customer matched = null;
            // An exception while scanning the customer list is swallowed and leaves matched null,
            // which sends the sale to the direct path.
            try
            {
                if (LSL.customers != null)
                    foreach (Customer c in LSL.customers)
                    {
                        if (c == null) continue;
                        // The first customer entry for this ped wins, and null entries are
                        // skipped.
                        if (c.Ped == target) { matched = c; break; }
                    }
            }
            catch { }
            if (matched != null)
            {
                // The customer's requested amount is overwritten with the negotiated grams so the
                // pipeline sells exactly what was agreed.
                try { matched.amount = amountGrams; } catch { }
                // Hand the actual Drug object over: look up the matching Drug
                // by name unless matched.Drug already is that drug.
                try
                {
                    // The drug lookup only happens when the customer has no drug or a different
                    // one, comparing names case-insensitively.
                    if (matched.Drug == null
                        || !String.Equals(matched.Drug.Name, drug, StringComparison.OrdinalIgnoreCase))
                    {
                        System.Collections.Generic.List<Drug> drugs = LsFunctions.LsDrugs();
                        Drug found = null;
                        if (drugs != null)
                            foreach (Drug d in drugs)
                                if (d != null && String.Equals(d.Name, drug, StringComparison.OrdinalIgnoreCase))
                                { found = d; break; }
                        // If no drug of that name is known, the customer keeps its previous Drug,
                        // so the pipeline may sell whatever it already held.
                        if (found != null) matched.Drug = found;
                    }
                }
                catch { }
                // The sale counts as in-vehicle if either the ped or the player character is in a
                // vehicle; any error reading this defaults to on-foot.
                bool inVeh = false;
                try { inVeh = target.IsInVehicle() || (LSL.player != null && LSL.player.Character != null && LSL.player.Character.IsInVehicle()); } catch { }
                try
                {
                    // The pipeline gets no agreedPrice, so in this path the price comes from the
                    // pipeline's own logic, not the negotiated figure.
                    LsFunctions.MakeStreetSale(matched, inVeh);
                    try { UI.Notify("~g~Voice deal closed:~s~ " + amountGrams + "g " + drug + "."); } catch { }
                }
                catch (Exception ex)
                {
                    try { UI.Notify("~r~Voice sale pipeline error:~s~ " + ex.Message); } catch { }
                    // Only fall back to the direct path if the pipeline outright threw.
                    FallbackDirectSale(target, drug, amountGrams, agreedPrice);
                }
            }
            else
            {
                // Peds who are not in the customer list always get the direct transfer.
                FallbackDirectSale(target, drug, amountGrams, agreedPrice);
            }
        }
        /// <summary>
        /// Does the sale directly: it takes grams from inventory, adds the price to the player,
        /// takes the price from the ped and bumps area reputation. It is also reached after a
        /// pipeline exception, so it checks the inventory again rather than trusting the caller's
        /// check.
        /// </summary>
        private static void FallbackDirectSale(GTA.Ped target, string drug, int amountGrams, int agreedPrice)
        {
            // Any exception in the core transfer is swallowed, and steps already done are not
            // rolled back.
            try
            {
                int have = LSL.GetPlayerInventoryAmount(drug);
                if (have < amountGrams)
                {
                    try { UI.Notify("~r~Sale failed:~s~ you only have " + have + "g of " + drug + "."); } catch { }
                    return;
                }
                // The inventory is set to an absolute value computed from the earlier read, not
                // decremented in place.
                LSL.TrySetPlayerInventoryAmount(drug, have - amountGrams);
                // The player gets the full agreed price whatever the ped actually holds.
                Game.Player.Money += agreedPrice;
                // The ped's cash is floored at zero, so a ped with less than the price ends at 0
                // rather than negative.
                try { target.Money = Math.Max(0, target.Money - agreedPrice); } catch { }
                // Area rep bump so follow-up sales / trade logic sees the transaction.
                try
                {
                    // Area rep only changes when the current area index is valid; an index of -1
                    // or one past the end skips it.
                    if (LSL.areas != null && LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count)
                    {
                        // The bump scales as price / 200, capped at 5. For example, a $600 sale
                        // gives +3.0 and a $2000 sale would give 10, which is capped to 5.
                        float repBump = Math.Min(5f, (float)agreedPrice / 200f);
                        LSL.areas[LSL.areaIndex].Reputation = LSL.areas[LSL.areaIndex].Reputation + repBump;
                    }
                }
                catch { }
                // The HUD sale is recorded under a fixed customer label because the ped has no
                // Customer entry on this path.
                try { PremiumStatsHud.NoteSale("Voice Customer", agreedPrice); } catch { }
                // If the animation throws, the same text is shown as a plain notification so the
                // player still sees the sale.
                try { PlayHandoffAnimation(target, "drug", "~g~Sale: " + amountGrams + "g " + drug + " for $" + agreedPrice + "~s~ (voice deal)."); }
                catch { try { UI.Notify("~g~Sale: " + amountGrams + "g " + drug + " for $" + agreedPrice + "~s~ (voice deal)."); } catch { } }
            }
            catch { }
        }

        // ----------------------------------------------------------------
        // Inverse of ExecuteSale: player BUYS drug from the ped. The player
        // pays, the ped pockets the cash and the drug lands in the player's
        // inventory. No area-rep change.
        // ----------------------------------------------------------------
        private static void ExecuteDealerPurchase(GTA.Ped target, string drug, int amountGrams, int agreedPrice)
        {
            // The outer catch shows any unexpected error as a purchase-error toast instead of
            // letting it escape.
            try
            {
                // Unlike ExecuteSale, this does not check that the ped exists, only that the drug,
                // amount and price are valid.
                if (String.IsNullOrEmpty(drug) || amountGrams <= 0 || agreedPrice <= 0)
                {
                    try { UI.Notify("~o~Buy: bad terms (need drug, amount, price)."); } catch { }
                    return;
                }
                int money = 0;
                // If reading the wallet fails, money stays 0 and the affordability check below
                // rejects the buy.
                try { money = Game.Player.Money; } catch { }
                if (money < agreedPrice)
                {
                    try { UI.Notify("~r~Buy failed:~s~ you only have $" + money + ", need $" + agreedPrice + "."); } catch { }
                    return;
                }
                // Wallet flow: player pays out, dealer pockets the cash.
                try { Game.Player.Money -= agreedPrice; } catch { }
                // The ped receives the price; the Max(0, ...) only matters if the ped's balance
                // was already negative.
                try { target.Money = Math.Max(0, target.Money + agreedPrice); } catch { }
                try
                {
                    // Inventory is raised by the bought grams after the money has moved; a failure
                    // here is swallowed, so the cash transfer stands even if no drug is added.
                    int have = LSL.GetPlayerInventoryAmount(drug);
                    LSL.TrySetPlayerInventoryAmount(drug, have + amountGrams);
                }
                catch { }
                // The handoff label is the toast; the fallback notification drops the voice-deal
                // suffix.
                try { PlayHandoffAnimation(target, "drug", "~g~Bought:~s~ " + amountGrams + "g " + drug + " for $" + agreedPrice + " (voice deal)."); }
                catch { try { UI.Notify("~g~Bought:~s~ " + amountGrams + "g " + drug + " for $" + agreedPrice); } catch { } }
                // OTB note so the dealer remembers this transaction direction.
                try { OtbCore.NoteKeyEvent(target, "sold player " + amountGrams + "g of " + drug + " for $" + agreedPrice); } catch { }
            }
            catch (Exception ex)
            {
                try { UI.Notify("~r~Purchase error: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Takes drugs from the player's inventory for the ped with no payment; the ped's mood
        /// effects come from ApplyOtbConsequences. The target is not checked for null here, so only
        /// the animation call can fail on a missing ped, and that failure falls back to a toast.
        /// </summary>
        private static void GiveDrug(GTA.Ped target, string drug, int amountGrams)
        {
            // Empty drug names and non-positive amounts are rejected before the inventory is
            // touched.
            if (String.IsNullOrEmpty(drug) || amountGrams <= 0)
            {
                try { UI.Notify("~o~Give: bad terms."); } catch { }
                return;
            }
            int have = LSL.GetPlayerInventoryAmount(drug);
            if (have < amountGrams)
            {
                try { UI.Notify("~r~Give failed:~s~ only " + have + "g of " + drug + " in stock."); } catch { }
                return;
            }
            // Stock is removed before the animation, so the give stays done even if the animation
            // fails.
            LSL.TrySetPlayerInventoryAmount(drug, have - amountGrams);
            // Direction marker (player -> ped).
            try { PlayHandoffAnimation(target, "drug", "~b~You handed off~s~ " + amountGrams + "g " + drug + " ~s~to the ped."); }
            catch { try { UI.Notify("~b~You handed off~s~ " + amountGrams + "g " + drug + " ~s~to the ped."); } catch { } }
        }
        /// <summary>
        /// Moves cash from the player to the ped's wallet with no floor on either side beyond the
        /// affordability check.
        /// </summary>
        private static void GiveCash(GTA.Ped target, int amount)
        {
            // A zero or negative amount returns silently, without a notification.
            if (amount <= 0) return;
            // For example, giving $500 while holding $320 fails with "short by $180" and nothing
            // moves.
            if (Game.Player.Money < amount)
            {
                try { UI.Notify("~r~Give failed:~s~ short by $" + (amount - Game.Player.Money)); } catch { }
                return;
            }
            // Money leaves the player before the ped's wallet is set; if setting the ped's money
            // throws, the player's loss stays.
            Game.Player.Money -= amount;
            try { target.Money = target.Money + amount; } catch { }
            // Direction marker (player -> ped): cash leaves the player's pocket
            // and goes to the ped's wallet.
            try { PlayHandoffAnimation(target, "cash", "~b~You handed~s~ ~g~$" + amount + "~s~ to the ped."); }
            catch { try { UI.Notify("~b~You handed~s~ ~g~$" + amount + "~s~ to the ped."); } catch { } }
        }

        /// <summary>
        /// Delegates with handle -1. Because only handle 0 disables repeat tracking, all callers of
        /// this overload share one last-line slot stored under -1.
        /// </summary>
        private static string PickFallback(params string[] options)
        {
            return PickFallbackAvoidRepeat(-1, options);
        }
        /// <summary>
        /// Picks a random line and tries not to repeat the last fallback line for the same ped
        /// handle. It returns "..." for no options and falls back to options[0] on any error.
        /// </summary>
        private static string PickFallbackAvoidRepeat(int handle, params string[] options)
        {
            try
            {
                // An empty or null option list gives an ellipsis instead of throwing.
                if (options == null || options.Length == 0) return "...";
                string previous = "";
                // If this handle has no entry, TryGetValue leaves previous null, and no candidate
                // compares equal to null.
                if (handle != 0) _lastFallbackSpeechByHandle.TryGetValue(handle, out previous);
                string candidate = null;
                // At most four draws are made; if every draw repeats the previous line, the last
                // draw is kept anyway, so a repeat is unlikely but still possible.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    candidate = options[_fallbackRng.Next(options.Length)];
                    // With a single option there is nothing to avoid, so the first draw is
                    // accepted at once.
                    if (options.Length <= 1 || !String.Equals(candidate, previous, StringComparison.OrdinalIgnoreCase))
                        break;
                }
                // Only non-blank picks are remembered, so an empty option never becomes the line
                // to avoid.
                if (handle != 0 && !String.IsNullOrWhiteSpace(candidate))
                    _lastFallbackSpeechByHandle[handle] = candidate;
                // Candidate is always set after the loop; the ?? options[0] only covers a null
                // entry in the array.
                return candidate ?? options[0];
            }
            catch { return (options != null && options.Length > 0) ? options[0] : "..."; }
        }
        /// <summary>
        /// Maps an action to a few short in-character lines so the ped still says something when no
        /// generated speech is available. Actions are grouped by intent, such as leaving, refusing,
        /// agreeing, moving, weapons, paying or thanking, and any action not listed gets the
        /// neutral default.
        /// </summary>
        private static string FallbackSpeechForAction(string action, int handle, int emptyCount)
        {
            // A null action is treated as talk_only, which has no case of its own and so lands on
            // the default lines.
            string act = (action ?? "talk_only").ToLowerInvariant();
            switch (act)
            {
                case "walk_away":
                case "flee_area":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, I'm out.",
                        "Yeah, we done here.",
                        "I'm gone.",
                        "Later.");
                case "refuse":
                case "refuse_act":
                case "decline_service":
                case "deny_fault":
                    return PickFallbackAvoidRepeat(handle,
                        "Nah.",
                        "Nah, I'm good.",
                        "Can't do that.",
                        "Nah, not happenin.");
                case "attack":
                case "threaten_collision":
                    return PickFallbackAvoidRepeat(handle,
                        "You done fucked up now.",
                        "Aight, bet.",
                        "Say less.");
                case "agree_price":
                case "accept_deal":
                case "accept_service":
                case "accept_offer":
                case "execute_sale":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, bet.",
                        "Say less.",
                        "We good.",
                        "Done deal.");
                case "follow_me":
                case "lead_the_way":
                case "drive_me_there":
                case "getaway_driver":
                case "steal_vehicle":
                case "carjack_vehicle":
                case "drive_to_waypoint":
                case "bodyguard_mode":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, lead the way.",
                        "I'm right behind you.",
                        "Let's move.");
                case "drive_faster":
                    return PickFallbackAvoidRepeat(handle,
                        "Hold on then.",
                        "Aight, I'm punchin it.",
                        "Say less, we movin.");
                case "drive_slower":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, I got you.",
                        "Cool, I'm easing up.",
                        "Bet, slowin down.");
                case "draw_weapon":
                case "aim_weapon":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, I'm ready.",
                        "Say less.",
                        "I got it covered.");
                case "holster_weapon":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, chill.",
                        "I'm puttin it away.",
                        "Bet, it's down.");
                case "instigate_npc":
                case "send_to_talk":
                case "confront_ped":
                case "ask_ped":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, I'll go ask.",
                        "Say less, I'll go talk to them.",
                        "Bet, let me see what's up.");
                case "wait_here":
                case "guard_position":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, I'll hold it down.",
                        "I got this spot.",
                        "I'm posted.");
                case "hands_up":
                case "get_on_ground":
                case "drop_weapon":
                case "back_off":
                    return PickFallbackAvoidRepeat(handle,
                        "Aight, aight, chill.",
                        "Easy, easy.",
                        "I'm cool, I'm cool.");
                case "give_cash":
                case "tip":
                case "pay_player":
                case "pay_damages":
                    return PickFallbackAvoidRepeat(handle,
                        "Here.",
                        "Take it.",
                        "We square.");
                case "thank":
                case "show_respect":
                case "handshake":
                case "high_five":
                    return PickFallbackAvoidRepeat(handle,
                        "Good lookin.",
                        "Preciate it.",
                        "Respect.");
                // This covers talk_only and every action not named above.
                default:
                    return PickFallbackAvoidRepeat(handle,
                        "Yeah.",
                        "Aight.",
                        "I hear you.");
            }
        }

        /// <summary>
        /// Builds the system prompt for an OpenAI-style chat model: fixed role and JSON rules, then
        /// the current scene trimmed to a character budget. Tight mode uses a shorter ruleset that
        /// lists more action and key names in compact form, returns early and caps the scene at the
        /// smaller of LlmCompactSceneChars and 2200.
        /// </summary>
        private static string BuildOpenAiCompatLiveDialogPrompt(string dynamicScene, bool tightBudget = false)
        {
            // A 4096-char starting capacity covers the fixed rules; a longer scene just grows the
            // builder.
            StringBuilder sb = new StringBuilder(4096);
            // Tight mode returns from inside this block, so the full ruleset below is only built
            // when tightBudget is false.
            if (tightBudget)
            {
                // Tiny-local-model mode optimizes for natural one-liners and
                // valid JSON. The big rulebook belongs only in full mode.
                sb.AppendLine("You are ONE specific GTA V Los Santos NPC, not a chatbot. Use CURRENT SCENE only; do not know the player's name, crimes, gang, phone, or history unless it says you know.");
                sb.AppendLine("Your spoken line must feel unique to THIS ped's mood/personality/context. Short natural speech: 1 sentence, max 20 words. Never repeat generic filler.");
                // Both modes require speech as the first key, so the reply can be parsed with
                // speech before action.
                sb.AppendLine("Return compact JSON only. First key speech. Required: {\"speech\":\"...\",\"action\":\"talk_only\"}.");
                // The names listed here are the JSON keys the reply parser reads; a key not listed
                // is unlikely to be produced by the model.
                sb.AppendLine("Optional gameplay keys when needed: npc_name, interest_delta, relationship_milestone, phone_number, date_venue, service_tier, price, agreed_price, tip_amount, drug, amount_grams, vehicle_id, seat, ped_target_id, weapon_choice, anim_intent, anim_ms, favor_description, memory_note, open_loop_kind, open_loop_subject.");
                sb.AppendLine("Actions: talk_only, refuse, walk_away, flee_area, attack, square_up, agreed_fight, follow_me, wait_here, lead_the_way, enter_player_vehicle, enter_vehicle, call_ride, call_for_help, drive_to_waypoint, drive_faster, drive_slower, draw_weapon, aim_weapon, holster_weapon, command_shoot, command_hold_fire, hire_shooter, play_animation, instigate_npc, give_cash, pay_player, agree_price, execute_sale, buy_from_dealer, quote_service, accept_service, accept_deal, decline_service, refuse_act, car_intimate_low, car_intimate_mid, car_intimate_full, disclose_name, flirt, disclose_number, agree_to_date, kiss_cheek, going_home_together, pay_damages, accept_offer, deny_fault, threaten_collision.");
                sb.AppendLine("Intent rules: if you tell the player your name, action=disclose_name and set npc_name exactly. If you agree to ride/come with/get in the player's car, action=enter_player_vehicle. If you share your number, action=disclose_number, relationship_milestone=number_exchange, phone_number like 555-0142. If you agree to link/date later, action=agree_to_date plus date_venue. If you agree to go private/home, action=going_home_together plus that milestone.");
                sb.AppendLine("If in-car service negotiation is active, use quote_service/accept_service/accept_deal/decline_service/refuse_act with service_tier=hand|head|full|anal and price/tip_amount. If already agreed and player says start/do it in car, use car_intimate_low|mid|full.");
                // The -20..20 range tells the model what size of interest change to report each
                // turn when charisma context exists.
                sb.AppendLine("If attraction/charisma context exists, include interest_delta -20..20 every turn. Honor context/tier/consent: if not willing, refuse/decline_service with a real reason.");
                sb.AppendLine("Use CURRENT CONVERSATION BRAIN like human working memory: latest state beats older snippets; remember agreements, prices, names, promises, refusals, threats, and feelings without reciting the log.");
                sb.AppendLine("Set memory_note for any new concrete fact worth remembering. Set open_loop_kind/open_loop_subject for unresolved asks, promises, debts, grudges, plans, or favors.");
                sb.AppendLine("If the player asks you to physically do something and you agree, use the action or play_animation with anim_intent; do not leave it as talk_only. If they ask you to approach/talk to/confront/ask/flirt with another nearby ped, use instigate_npc with ped_target_id and favor_description. Use accept_deal only for real paid/drug/service terms, never as generic yes.");
                sb.AppendLine("If target/action is unclear, ask one brief in-character question with action=talk_only.");
                sb.AppendLine();
                // The compact scene is capped by both the compact char budget and
                // 2200 chars, whichever is smaller.
                sb.Append(TrimForPrompt(dynamicScene ?? "", Math.Min(LlmCompactSceneChars, 2200)));
                // The result is the rules, one blank line, then the trimmed scene, with nothing
                // after it.
                return sb.ToString();
            }
            sb.AppendLine("You are a specific human NPC in GTA V Los Santos. Not a chatbot. Stay in character.");
            sb.AppendLine("Read the CURRENT SCENE/context and answer only as this NPC would answer right now.");
            sb.AppendLine("Do not know the player's name, gang, crimes, phone number, or history unless the context explicitly says you know it.");
            sb.AppendLine("Keep speech short, natural, spoken, and complete: usually 1 sentence, max 22 words.");
            sb.AppendLine("Use modern Los Santos street/casual speech only when it fits the NPC. Do not overuse slang.");
            sb.AppendLine("No markdown, no code fence, no analysis, no stage-direction brackets, no [[sighs]].");
            // The full-mode prompt states the output format rules more strictly than tight mode:
            // one JSON object, no markdown, no code fence.
            sb.AppendLine("Return exactly ONE valid JSON object. The first key MUST be speech.");
            sb.AppendLine("Required schema: {\"speech\":\"what the NPC says out loud\",\"action\":\"talk_only\"}");
            sb.AppendLine("Optional keys when needed: memory_note, drug, amount_grams, agreed_price, tip_amount, direction, distance_m, vehicle_id, seat, npc_name, interest_delta, relationship_milestone, date_venue, phone_number, ped_target_id, weapon_choice, anim_intent, anim_ms, favor_description, job_description, job_reward, job_target_zone, crew_role.");
            sb.AppendLine("Common actions: talk_only, refuse, walk_away, flee_area, attack, threaten_collision, agree_price, accept_deal, accept_offer, accept_service, decline_service, execute_sale, follow_me, lead_the_way, enter_player_vehicle, wait_here, guard_position, call_ride, call_for_help, drive_me_there, getaway_driver, drive_to_waypoint, drive_faster, drive_slower, bodyguard_mode, recruit_crew, call_crew, dismiss_crew, command_shoot, command_hold_fire, command_dismiss, draw_weapon, aim_weapon, holster_weapon, give_cash, tip, pay_player, pay_damages, hands_up, get_on_ground, drop_weapon, back_off, thank, show_respect, handshake, high_five, play_animation, instigate_npc, offer_job, accept_job.");
            sb.AppendLine("If the player asks you to physically do something and you agree, use play_animation with anim_intent and ped_target_id when a target is specified. If they ask you to approach/talk to/confront/ask/flirt with another nearby ped, use instigate_npc with ped_target_id and favor_description.");
            sb.AppendLine("If the player hired you for lethal work and points out a target, use command_shoot with ped_target_id. If unsure, ask briefly and action=talk_only.");
            sb.AppendLine("If there is no real action to perform, action=talk_only. Never leave speech empty.");
            sb.AppendLine();
            // Because tight mode has already returned, this path always uses LlmCompactSceneChars
            // as the scene budget.
            int sceneBudget = tightBudget
                ? Math.Min(LlmCompactSceneChars, 2200)
                : LlmCompactSceneChars;
            // A null scene becomes an empty string, so the prompt still ends cleanly with just the
            // rules.
            sb.Append(TrimForPrompt(dynamicScene ?? "", sceneBudget));
            return sb.ToString();
        }

        // Convenience overloads; they delegate with action="talk_only".
        private static void SpeakResponse(string text) => SpeakResponse(text, null, "talk_only");
        /// <summary>
        /// With no ped given, the one-argument overload passes null as the speaker.
        /// </summary>
        private static void SpeakResponse(string text, GTA.Ped speakingPed) => SpeakResponse(text, speakingPed, "talk_only");
        /// <summary>
        /// This is the public entry point for speaking a line with a chosen action outside the
        /// dialogue loop.
        /// </summary>
        public static void SpeakOneShotPublic(string text, GTA.Ped speakingPed, string action) => SpeakResponse(text, speakingPed, action);

        // Speaks a line while the ped faces another ped: a temporary
        // speechFaceTargetByHandle entry is set and removed again after
        // the estimated speech duration.
        public static void SpeakOneShotToPedPublic(string text, GTA.Ped speakingPed, GTA.Ped faceTarget, string action)
        {
            // A null speaker returns at once; here nothing is spoken, unlike the overloads that
            // allow a null ped.
            if (speakingPed == null) return;
            try
            {
                int sid = 0;
                // If reading the handle throws, sid stays 0 and the facing setup is skipped, but
                // the line is still spoken.
                try { sid = speakingPed.Handle; } catch { }
                // A face target is only set for a valid handle and a living target, so no ped is
                // turned toward a dead or despawned one.
                if (sid != 0 && faceTarget != null)
                {
                    bool ftAlive = false;
                    try { ftAlive = faceTarget.Exists() && !faceTarget.IsDead; } catch { }
                    if (ftAlive)
                    {
                        // This overwrites any earlier face target for this speaker, so the newest
                        // call decides where the ped looks.
                        speechFaceTargetByHandle[sid] = faceTarget;
                        // Hold the face for at least the duration of the
                        // spoken line so the ped doesn't turn away mid-sentence.
                        int faceHoldMs = Math.Max(2500, Math.Min(9000, EstimateSpeechDurationMs(text) + 1800));
                        // The target is copied into a local so the scheduled callback compares
                        // against the ped that was set here.
                        GTA.Ped capturedFace = faceTarget;
                        // The callback runs later through ScheduleIn, after this method has
                        // returned and the line has started.
                        ScheduleIn(faceHoldMs, () =>
                        {
                            try
                            {
                                GTA.Ped cur;
                                // The entry is only removed if it still points at the same ped, so
                                // a newer face target set by a later call is not cleared by this
                                // earlier timer.
                                if (speechFaceTargetByHandle.TryGetValue(sid, out cur) && cur != null
                                    && capturedFace != null && cur.Handle == capturedFace.Handle)
                                {
                                    // Removing the entry ends the forced facing for this speaker.
                                    speechFaceTargetByHandle.Remove(sid);
                                }
                            }
                            catch { try { speechFaceTargetByHandle.Remove(sid); } catch { } }
                        });
                    }
                }
            } catch { }
            // The line is spoken even if the facing setup failed, because any error there is
            // caught above.
            SpeakResponse(text, speakingPed, action);
        }
        /// <summary>
        /// A public wrapper so other classes can trigger the handoff animation, including the
        /// ped-to-player direction.
        /// </summary>
        public static void PlayHandoffAnimationPublic(GTA.Ped target, string propKind, string labelForToast, bool fromPedToPlayer = false)
            => PlayHandoffAnimation(target, propKind, labelForToast, fromPedToPlayer);
        /// <summary>
        /// Feeds text to the dialogue handler as if the player had said it, for example from other
        /// systems. It is ignored for a missing ped, blank text or while a request is already
        /// running.
        /// </summary>
        public static void HandleSyntheticUserTextPublic(GTA.Ped target, string playerText)
        {
            // The null check comes before the try so that Exists() is never called on a null
            // reference.
            if (target == null) return;
            try
            {
                // A despawned ped is dropped silently instead of starting a conversation with
                // nobody.
                if (!target.Exists()) return;
                if (string.IsNullOrWhiteSpace(playerText)) return;
                if (requestInFlight) return; // never nest — would corrupt one-shot request plumbing
                HandleUserText(target, playerText);
            }
            catch { }
        }
    }
}
