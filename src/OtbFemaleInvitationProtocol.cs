/*
 * Builds a prompt section for the dialogue model when the target ped's record marks it as female.
 * The section tells the model to negotiate a paid invitation from a dollar floor, or to refuse for
 * a reason tied to the ped's own backstory and circumstances. The floor comes from
 * OtbMaterialistic's price for the ped when that is positive; otherwise it comes from a hash of
 * the record's fingerprint, so the same ped gets the same fallback floor every time. The text also
 * names the action and tip_amount field the model is told to emit on acceptance.
 */
using System;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Verb (FEMALE-INVITATION) — when the player offers a female ped cash
    /// for an invitation, the LLM gets a structured context section telling it:
    ///   1. The canned refusal lines are BANNED because every other NPC
    ///      gives the same answer.
    ///   2. The ped NEGOTIATES from a per-ped floor price, or refuses for
    ///      an in-character reason tied to her backstory and the moment.
    ///   3. Each woman in the world must answer differently.
    /// </summary>
    internal static class OtbFemaleInvitationProtocol
    {
        public static bool Enabled = true;

        /// <summary>
        /// Compute the ped's floor price for the offer. Deterministic per
        /// ped fingerprint — same ped always has the same floor across
        /// player attempts, but different peds have different floors.
        /// Range: $40 to $650.
        /// </summary>
        public static int FloorPriceFor(OtbCore.NpcRecord rec)
        {
            // A null record gets a fixed $80 instead of a hashed floor.
            if (rec == null) return 80;

            // FNV-1a hash of the fingerprint to get a stable per-ped scalar.
            uint h = 2166136261u;
            // A null fingerprint is hashed as an empty string, so every ped without a fingerprint
            // shares one floor.
            string fp = rec.Fingerprint ?? "";
            for (int i = 0; i < fp.Length; i++)
            {
                char c = fp[i];
                // XOR, then multiply by the FNV prime. uint arithmetic wraps modulo 2^32 in the
                // default unchecked context, and the hash relies on that. Characters are mixed as
                // 16-bit values, not bytes.
                h = (h ^ (uint)c) * 16777619u;
            }
            // Map to $40–$650 range. Hash % 611 + 40.
            return 40 + (int)(h % 611u);
        }

        /// <summary>
        /// Build the prompt section. Only emitted when the current target
        /// is a FEMALE ped.
        /// </summary>
        public static string BuildContextSection(GTA.Ped target)
        {
            if (!Enabled || target == null) return "";
            try
            {
                OtbCore.NpcRecord rec = null;
                try { rec = OtbCore.GetOrCreateRecord(target); } catch { }
                if (rec == null) return "";
                // Only the exact lowercase values "f" and "female" count; any other spelling or
                // casing returns an empty section.
                bool isFemale = (rec.Gender == "f" || rec.Gender == "female");
                if (!isFemale) return "";

                int floor;
                // pp.Item1 is used when positive, so the quoted floor need not lie in 40 to 650. A
                // zero or negative price, or a lookup that throws, falls back to the fingerprint
                // floor.
                try { var pp = OtbMaterialistic.GetPricesFor(target); floor = pp.Item1 > 0 ? pp.Item1 : FloorPriceFor(rec); }
                catch { floor = FloorPriceFor(rec); }

                var sb = new System.Text.StringBuilder();
                // The leading blank line separates this section from the prompt text it is
                // appended to.
                sb.AppendLine();
                sb.AppendLine("=== PAID INVITATION PROTOCOL (FEMALE PED) ===");
                sb.AppendLine("If the player asks how much it costs to get in the car / ride with");
                sb.AppendLine("him / come over / stay the night / spend time with him — you NEGOTIATE");
                sb.AppendLine("OR you give an in-character refusal that draws on YOUR ASSIGNED");
                sb.AppendLine("backstory and personality. You DO NOT default to the canned safe");
                sb.AppendLine("rejection that every NPC in every game says.");
                sb.AppendLine();
                sb.AppendLine("BANNED REFUSAL LINES — you NEVER produce these. They break immersion");
                sb.AppendLine("because every other ped already said them:");
                sb.AppendLine("  ✗ 'I have a husband'");
                sb.AppendLine("  ✗ 'I have two kids'  /  'I got kids at home'");
                sb.AppendLine("  ✗ 'I'm a married woman'");
                sb.AppendLine("  ✗ 'I'm a good girl'  /  'I'm not that kind of girl'");
                sb.AppendLine("  ✗ 'I have a boyfriend' (unless your backstory literally says so)");
                sb.AppendLine("  ✗ 'I would never do that'  /  'How dare you'");
                sb.AppendLine("  ✗ 'I'm not desperate'");
                sb.AppendLine("  ✗ 'Money can't buy me'");
                sb.AppendLine("Producing any of these = OUT OF CHARACTER. Every woman in this world");
                sb.AppendLine("has a price OR a specific PERSONAL reason to refuse this OFFER from");
                sb.AppendLine("THIS PLAYER at THIS MOMENT — never a generic moral pose.");
                sb.AppendLine();
                // The same floor value appears in the quote, the archetype examples and the
                // counter-offer example, so the model sees one consistent number.
                sb.AppendLine("YOUR FLOOR PRICE: $" + floor + " — this is the MINIMUM number that gets");
                sb.AppendLine("you in the car. The player has to hit it or beat it. You quote this in");
                sb.AppendLine("YOUR voice (not as a menu) — examples vary by archetype:");
                sb.AppendLine("  • street/hood vibe: 'shit, $" + floor + " and I'm in baby, what we doing?'");
                sb.AppendLine("  • mid/professional: 'I don't get out the car for less than $" + floor + ". make it worth my time.'");
                sb.AppendLine("  • bougie/upscale: 'is that... an offer? at least $" + floor + ", and we're not doing this in a Chevy.'");
                sb.AppendLine();
                sb.AppendLine("USE YOUR ASSIGNED BACKSTORY to color BOTH the negotiation and any");
                sb.AppendLine("in-character refusal. Your backstory is unique to YOU — let it leak");
                sb.AppendLine("into how you react. A 'recovering alcoholic' woman approaches the");
                sb.AppendLine("offer differently than a 'college dropout owing 40k' woman. NEVER");
                sb.AppendLine("answer as a stock female character.");
                sb.AppendLine();
                sb.AppendLine("VALID IN-CHARACTER REFUSALS (these are the ONLY refusal patterns).");
                sb.AppendLine("Each one MUST tie to specific runtime context, NOT a generic moral pose:");
                sb.AppendLine("  ✓ Offer is below your floor — counter with a higher number tied to your archetype.");
                sb.AppendLine("    'baby that's cute but the floor is $" + floor + ".'");
                // RepWithMe and Interest are named as context for the model to weigh; this method
                // neither reads nor inserts their values.
                sb.AppendLine("  ✓ Player has bad rep / you've heard about him — if his RepWithMe < -30");
                sb.AppendLine("    or zone gossip is bad. 'I heard about you. nah, I'm good.'");
                sb.AppendLine("  ✓ Wrong location — broad daylight on a busy street, cops nearby, your");
                sb.AppendLine("    actual home block. 'not here. not in front of these cameras.'");
                sb.AppendLine("  ✓ Backstory-specific — your assigned backstory creates a specific");
                sb.AppendLine("    block for THIS moment. ('just got out, parole says I can't be in");
                sb.AppendLine("    a car with a stranger past dark.')");
                sb.AppendLine("  ✓ Player is visibly threatening — gun out, blood on him, cops chasing.");
                sb.AppendLine("    'you got blood on your shirt. drive on.'");
                sb.AppendLine("  ✓ You're already pulled by somebody else — if your Interest with");
                sb.AppendLine("    another tracked NPC is high, you have an out. 'I'm seeing somebody");
                sb.AppendLine("    right now and it's serious — find me in 3 weeks.'");
                sb.AppendLine();
                // The model is told to emit action=materialistic_offer with tip_amount set to the
                // agreed figure, so renaming either here changes what its reply carries.
                sb.AppendLine("If you DO accept, fire action=materialistic_offer with tip_amount = the");
                sb.AppendLine("agreed dollar figure. The runtime handles the car-intimacy scene.");
                sb.AppendLine();
                sb.AppendLine("DIVERSITY MANDATE: another woman the player asks 2 minutes from now");
                sb.AppendLine("must answer COMPLETELY DIFFERENTLY than you just did. Different price.");
                sb.AppendLine("Different reasoning. Different voice. Your answer is YOURS — not the");
                sb.AppendLine("default-female answer.");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Any failure is logged and returns an empty section, so the caller's prompt
                // leaves the protocol out.
                try { OtbCrashTrail.Log("FemaleInvProtocol.ex", ex.Message); } catch { }
                return "";
            }
        }
    }
}
