/*
 * Scores and steers romance with female NPCs. Each NpcRecord carries an Interest value that is
 * first stamped from the neighborhood profile and a fingerprint-hashed openness tier, then moved
 * by signed deltas and milestone events, and mapped to a tier label. BuildContextSection turns
 * that state into a prompt block for the dialog model, adding live player signals: money, vehicle,
 * wanted level, weapon, drug effects and the text history. ApplyMilestone receives the model's
 * milestone tags and enforces the same openness floors the prompt advertises. The going-home and
 * invite paths fade the screen, schedule delayed callbacks through PremiumLiveDialog, move or
 * spawn peds, and persist the save. Three static fields hold the single stash-house companion that
 * PlayGoingHomeBeat registers and MoveRegisteredStashCompanionOutside consumes.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia {
    /// <summary>
    /// Charisma / attraction layer for female NPCs. Each NPC's loyal
    /// <see cref="OtbCore.NpcRecord"/> carries an Interest score (0-100) with a
    /// derived tier (Stranger/Flirting/Talking/Dating/Steady/Soulmate):
    ///
    ///  1. ATTRACTION: stamped once from openness + neighborhood on the first
    ///     encounter, then accumulates across encounters.
    ///  2. OPENNESS / MATERIALISM: deterministic from the fingerprint. Openness
    ///     sets the floors that the number / date / going-home milestones require.
    ///  3. PLAYER WEALTH: money plus the current vehicle feed a 0..100 signal.
    ///  4. NEIGHBORHOOD ARCHETYPES: each zone has its own difficulty + baseline
    ///     interest, plus a flavor line that gets baked into the talk hook.
    ///  5. CONTEXT: a per-turn block for the dialog model, which judges the
    ///     player's lines and fires the milestones.
    /// </summary>
    internal static class OtbCharisma {
        // ---- Neighborhood archetypes -------------------------------------
        // Zone key (matched against keywords in zone name, case-insensitive) ->
        // baseline interest + difficulty multiplier + a Charisma-path flavor line
        // for the committed talk hook.
        private struct ArchetypeProfile { public int BaselineInterest; public float DifficultyMult; public string FlavorLine; }
        /// <summary>
        /// GetProfile matches these keys as case-insensitive substrings of the zone label, so
        /// "Vinewood Hills" and "West Vinewood" both land on the "vinewood" profile. DifficultyMult
        /// is never multiplied into anything here. BuildContextSection only compares it against 1.3
        /// and 1.0 to choose a HIGH or EASY line. Vinewood and Rockford (1.4) read HIGH, Richman
        /// (1.3) and Downtown (1.0) print no difficulty line, and every other profile reads EASY.
        /// </summary>
        private static readonly Dictionary<string, ArchetypeProfile> ArchetypeProfiles = new Dictionary<string, ArchetypeProfile>(StringComparer.OrdinalIgnoreCase) {
            {"vinewood",      new ArchetypeProfile{BaselineInterest=10, DifficultyMult=1.4f, FlavorLine="Bougie Vinewood — appreciates style + confidence, warms up to game"}},
            {"rockford",      new ArchetypeProfile{BaselineInterest=10, DifficultyMult=1.4f, FlavorLine="Rockford Hills — materialistic but receptive when the read is right"}},
            {"richman",       new ArchetypeProfile{BaselineInterest=10, DifficultyMult=1.3f, FlavorLine="Old money — polite, opens up to class + confidence"}},
            {"vespucci",      new ArchetypeProfile{BaselineInterest=20, DifficultyMult=0.85f, FlavorLine="Vespucci beach — chill, friendly, open to chat"}},
            {"del perro",     new ArchetypeProfile{BaselineInterest=20, DifficultyMult=0.9f,  FlavorLine="Del Perro — beachy, flirty, easy energy"}},
            {"downtown",      new ArchetypeProfile{BaselineInterest=15, DifficultyMult=1.0f,  FlavorLine="Downtown LS — professional but receptive on a coffee break"}},
            {"davis",         new ArchetypeProfile{BaselineInterest=15, DifficultyMult=0.95f, FlavorLine="South LS — real recognizes real, warms up to genuine game"}},
            {"strawberry",    new ArchetypeProfile{BaselineInterest=15, DifficultyMult=0.95f, FlavorLine="Strawberry — working class, no time wasted but receptive to real talk"}},
            {"sandy",         new ArchetypeProfile{BaselineInterest=25, DifficultyMult=0.8f,  FlavorLine="Sandy Shores — rural, friendly, hooks up faster than the city"}},
            {"paleto",        new ArchetypeProfile{BaselineInterest=25, DifficultyMult=0.8f,  FlavorLine="Paleto Bay — small-town, neighborly, very open"}}
        };
        /// <summary>
        /// Fixed world position and facing for a woman's home. Zone is a readable label:
        /// PickResidentialSpotFor matches it against the NPC's first-seen zone, and notifications
        /// show it to the player.
        /// </summary>
        private struct ResidentialSpot { public float X, Y, Z, Heading; public string Zone; }
        /// <summary>
        /// Pool of home spots. Several zones appear more than once so a zone match can choose
        /// randomly among them. Zones with no archetype profile, such as Mirror Park, Hawick and
        /// Eclipse Boulevard, still serve as homes.
        /// </summary>
        private static readonly ResidentialSpot[] Residentials = new ResidentialSpot[]
        {
            new ResidentialSpot{X=87.45f,Y=-1959.62f,Z=20.83f,Heading=230f,Zone="Davis"},
            new ResidentialSpot{X=171.97f,Y=-1741.06f,Z=29.32f,Heading=130f,Zone="Davis"},
            new ResidentialSpot{X=-153.5f,Y=-1670.34f,Z=33.5f,Heading=270f,Zone="Davis"},
            new ResidentialSpot{X=24.66f,Y=-1839.71f,Z=24.31f,Heading=230f,Zone="Strawberry"},
            new ResidentialSpot{X=297.85f,Y=-1819.51f,Z=27.18f,Heading=90f,Zone="Strawberry"},
            new ResidentialSpot{X=13.32f,Y=-1591.91f,Z=29.16f,Heading=70f,Zone="Strawberry"},
            new ResidentialSpot{X=-1148.81f,Y=-1532.21f,Z=4.37f,Heading=330f,Zone="Vespucci Beach"},
            new ResidentialSpot{X=-1278.83f,Y=-1342.36f,Z=4.13f,Heading=230f,Zone="Vespucci"},
            new ResidentialSpot{X=-1336.4f,Y=-1267.46f,Z=4.36f,Heading=130f,Zone="Vespucci"},
            new ResidentialSpot{X=-1429.18f,Y=-668.32f,Z=26.32f,Heading=30f,Zone="Del Perro"},
            new ResidentialSpot{X=1078.21f,Y=-769.93f,Z=58.13f,Heading=0f,Zone="Mirror Park"},
            new ResidentialSpot{X=1099.81f,Y=-649.2f,Z=57.36f,Heading=100f,Zone="Mirror Park"},
            new ResidentialSpot{X=1185.93f,Y=-716.07f,Z=60.61f,Heading=270f,Zone="Mirror Park"},
            new ResidentialSpot{X=-167.42f,Y=313.06f,Z=96.43f,Heading=110f,Zone="Rockford Hills"},
            new ResidentialSpot{X=-1124.97f,Y=396.81f,Z=78.86f,Heading=280f,Zone="Rockford Hills"},
            new ResidentialSpot{X=-794.79f,Y=188.62f,Z=71.15f,Heading=270f,Zone="Eclipse Boulevard"},
            new ResidentialSpot{X=-54.81f,Y=475.51f,Z=144.2f,Heading=240f,Zone="Vinewood Hills"},
            new ResidentialSpot{X=113.65f,Y=551.2f,Z=183.39f,Heading=200f,Zone="Vinewood Hills"},
            new ResidentialSpot{X=293.3f,Y=176.5f,Z=104.39f,Heading=250f,Zone="West Vinewood"},
            new ResidentialSpot{X=390.9f,Y=84.41f,Z=99.05f,Heading=160f,Zone="Hawick"},
            new ResidentialSpot{X=1972.93f,Y=3818.24f,Z=33.43f,Heading=30f,Zone="Sandy Shores"},
            new ResidentialSpot{X=2510.55f,Y=3789.39f,Z=41.42f,Heading=30f,Zone="Sandy Shores"},
            new ResidentialSpot{X=1715.74f,Y=3717.36f,Z=33.97f,Heading=220f,Zone="Sandy Shores"},
            new ResidentialSpot{X=1909.06f,Y=3722.06f,Z=32.4f,Heading=90f,Zone="Sandy Shores"},
            new ResidentialSpot{X=24.59f,Y=6644.95f,Z=31.61f,Heading=220f,Zone="Paleto Bay"},
            new ResidentialSpot{X=-152.74f,Y=6403.18f,Z=31.62f,Heading=220f,Zone="Paleto Bay"},
            new ResidentialSpot{X=33.94f,Y=6457.41f,Z=31.42f,Heading=130f,Zone="Paleto Bay"},
            new ResidentialSpot{X=315.79f,Y=-213.79f,Z=53.36f,Heading=150f,Zone="Downtown"},
            new ResidentialSpot{X=-596.41f,Y=-67.84f,Z=41.27f,Heading=270f,Zone="Hawick"}
        };

        /// <summary>
        /// Public copy of ResidentialSpot's fields, so callers outside this class can receive a
        /// picked spot while the private struct stays private.
        /// </summary>
        public struct PublicHomeSpot { public float X, Y, Z, Heading; public string Zone; }

        /// <summary>
        /// The numeric values carry meaning. GetOpenness subtracts OpennessDowngrade from the int
        /// value and clamps at 0, so the order Guarded &lt; Average &lt; Open &lt; VeryOpen and the
        /// step of 1 between them must be kept.
        /// </summary>
        public enum OpennessTier { Guarded = 0, Average = 1, Open = 2, VeryOpen = 3 }
        /// <summary>
        /// Unlike openness, materialism has no downgrade path. It depends only on the fingerprint,
        /// so it stays the same for an NPC for good.
        /// </summary>
        public enum MaterialismTier { Indifferent = 0, Average = 1, Materialistic = 2, VeryMaterialistic = 3 }

        // Companion brought into a stash-house interior, walked back outside with
        // the player when they leave (45 in-game-clock minutes of real time max).
        private static int _registeredStashCompanionHandle = 0;
        /// <summary>
        /// -1 means no house is registered. ClearRegisteredStashCompanion resets this field
        /// together with the handle and expiry.
        /// </summary>
        private static int _registeredStashCompanionHouseId = -1;
        /// <summary>
        /// Expiry as a Game.GameTime value in milliseconds. RegisterStashCompanion sets it
        /// 2,700,000 ms (45 minutes) ahead of the current game time.
        /// </summary>
        private static int _registeredStashCompanionUntilMs = 0;

        /// <summary>
        /// A linear scan with substring matching is used instead of a key lookup, because zone
        /// labels are longer names that only contain a keyword. The first key whose text occurs in
        /// the label is returned.
        /// </summary>
        private static ArchetypeProfile GetProfile(string zoneName) {
            if (!string.IsNullOrEmpty(zoneName)) {
                foreach (var kv in ArchetypeProfiles) {
                    if (zoneName.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0) return kv.Value;
                }
            }
            // Empty or unmatched zones get a neutral profile: baseline 12, multiplier 0.95 and no
            // flavor line. BuildContextSection reports that multiplier as EASY and emits no "area
            // vibe" line.
            return new ArchetypeProfile{ BaselineInterest=12, DifficultyMult=0.95f, FlavorLine="" };
        }

        // Master switch for charisma mode. Default ON.
        public static bool Enabled = true;
        // ---- Eligibility filter ----
        // Charisma rides on every female encounter — stranger or steady, ambient
        // or shop. The LLM is the judge, the mod just gives it context.
        // AppliesTo returns true for any female NPC that isn't a cop.
        public static bool AppliesTo(Ped p) {
            // Null or despawned peds are rejected before any property is read.
            if (p == null || !p.Exists()) return false;
            try {
                if (p.Gender != Gender.Female) return false;
                // Only the classifier's "cop" result is excluded. Every other classification of a
                // female ped qualifies, and any exception during the checks counts as not
                // eligible.
                string arch = PremiumNightlife.ClassifyPed(p);
                if (arch == "cop") return false;
                return true;
            } catch { return false; }
        }

        // Tier label the talk hook line uses. Mirrors the emote menu's tier
        // words so the displayed persona stays consistent.
        public static string TierFor(int interest) {
            // Thresholds are tested from the top down and the first match wins: 95+ Soulmate,
            // 80-94 Steady, 60-79 Dating, 40-59 Talking, 20-39 Flirting, below 20 Stranger. For
            // example, 55 fails the first three tests and returns Talking. BuildContextSection's
            // tier switch matches these exact strings, so renaming one silently drops its behavior
            // bullet.
            if (interest >= 95) return "Soulmate";
            if (interest >= 80) return "Steady";
            if (interest >= 60) return "Dating";
            if (interest >= 40) return "Talking";
            if (interest >= 20) return "Flirting";
            return "Stranger";
        }

        // ---- Openness / Materialism (deterministic per fingerprint) ----------

        /// <summary>
        /// Bump an NPC's OpennessDowngrade (capped at 3) on a bad player line.
        /// GetOpenness clamps the shifted tier at Guarded. Surfaces a
        /// notification on each hit so the player understands why this NPC
        /// just got colder.
        /// </summary>
        public static void NoteInsult(OtbCore.NpcRecord rec) {
            // A null record is ignored without a notification.
            if (rec == null) return;
            try {
                // The cap of 3 equals the distance from VeryOpen to Guarded, so three insults
                // bring any NPC down to Guarded. A fourth insult changes nothing and shows no
                // notice.
                if (rec.OpennessDowngrade < 3) {
                    rec.OpennessDowngrade++;
                    // "She" stands in when no name has been assigned. The increment has already
                    // happened by this point, so a failing notification cannot undo it.
                    try { UI.Notify("~o~" + (rec.AssignedName ?? "She") + " is colder with you now.~s~"); } catch {}
                }
            } catch {}
        }

        /// <summary>
        /// Returns this NPC's openness tier, deterministic by fingerprint (same
        /// NPC fingerprint -> same base bucket across sessions), shifted down by
        /// her OpennessDowngrade count.
        /// </summary>
        public static OpennessTier GetOpenness(OtbCore.NpcRecord rec) {
            // A null record reads as Average instead of throwing, so callers get the middle
            // floors.
            if (rec == null) return OpennessTier.Average;
            // Deterministic bucket from fingerprint: 1% Guarded, 12% Average, 37% Open, 50% VeryOpen.
            int seed = 0;
            try {
                string fp = rec.Fingerprint ?? "";
                // A rolling hash that multiplies by 31 per character. Under C#'s default unchecked
                // arithmetic it wraps on overflow, and the same fingerprint gives the same seed in
                // every session.
                foreach (char c in fp) seed = (seed * 31 + (int)c);
                // Abs keeps the bucket non-negative after the hash has wrapped into negative
                // values.
                seed = System.Math.Abs(seed);
            } catch {}
            // The bucket runs 0-99 and picks the base tier by range: 0 is Guarded, 1-12 Average,
            // 13-49 Open, and 50-99 VeryOpen.
            int bucket = seed % 100;
            OpennessTier t;
            if (bucket < 1) t = OpennessTier.Guarded;
            else if (bucket < 13) t = OpennessTier.Average;
            else if (bucket < 50) t = OpennessTier.Open;
            else t = OpennessTier.VeryOpen;
            // Insult penalty — shift the tier DOWN one step per recorded insult
            // (never dropping below Guarded).
            int d = (int)t - rec.OpennessDowngrade;
            if (d < 0) d = 0;
            return (OpennessTier)d;
        }

        /// <summary>
        /// Materialism tier, deterministic-by-fingerprint (offset seed so a
        /// chatty Open NPC isn't always also Materialistic). Used by Charisma to
        /// weigh player tip / supercar / flashy spend.
        /// </summary>
        public static MaterialismTier GetMaterialism(OtbCore.NpcRecord rec) {
            // A null record reads as Average, matching GetOpenness's null behavior.
            if (rec == null) return MaterialismTier.Average;
            int seed = 0;
            try {
                // A suffix is appended before hashing so this seed differs from the openness seed
                // for the same fingerprint. That way the two tiers of one NPC do not move in
                // lockstep.
                string fp = (rec.Fingerprint ?? "") + ":mat";
                foreach (char c in fp) seed = (seed * 31 + (int)c);
                seed = System.Math.Abs(seed);
            } catch {}
            // Bucket ranges: 0-24 Indifferent, 25-64 Average, 65-89 Materialistic, 90-99
            // VeryMaterialistic.
            int bucket = seed % 100;
            if (bucket < 25) return MaterialismTier.Indifferent;
            if (bucket < 65) return MaterialismTier.Average;
            if (bucket < 90) return MaterialismTier.Materialistic;
            return MaterialismTier.VeryMaterialistic;
        }

        // Player-side wealth signal, 0..100.
        // Reads PLAYER MONEY (Game.Player.Money, capped 30 at $150k+) plus
        // CURRENT VEHICLE TIER (supercar +50, mid +25, beater -10).
        // Wealth signals stack — broke player in an Adder still reads as
        // "supercar guy", broke player on foot reads as 0.
        public static int CurrentPlayerWealthSignal() {
            // The money and vehicle parts are added together and clamped only at the end, so a
            // beater's -10 can cancel part of the cash score before the floor of 0 applies.
            int total = 0;
            try {
                int money = 0;
                try { money = Game.Player.Money; } catch {}
                // One point per $5,000, capped at 30. $60,000 gives 12, and anything from $150,000
                // up gives 30. Integer division floors, so less than $5,000 adds nothing, and an
                // unreadable balance counts as 0.
                total += System.Math.Min(30, money / 5000);
                // The vehicle only counts while the player is seated in it; a car parked nearby
                // adds nothing.
                Ped pp = LSL.player?.Character;
                if (pp != null && pp.IsInVehicle()) {
                    try {
                        Vehicle v = pp.CurrentVehicle;
                        if (v != null && v.Exists()) {
                            string dn = (v.DisplayName ?? "").ToLowerInvariant();
                            // Matching uses substrings of the lower-cased display name, so any
                            // model name that contains a listed word also matches. The groups are
                            // tested in order and the first hit wins, so a name that would match
                            // two lists is scored as a supercar.
                            if (dn.Contains("adder") || dn.Contains("zentorno") || dn.Contains("entity") ||
                                dn.Contains("turismo") || dn.Contains("t20") || dn.Contains("infernus") ||
                                dn.Contains("osiris") || dn.Contains("reaper") || dn.Contains("tempesta") ||
                                dn.Contains("krieger") || dn.Contains("emerus") || dn.Contains("vagner") ||
                                dn.Contains("itali") || dn.Contains("furia") || dn.Contains("autarch")) {
                                // Example: $60,000 in a supercar gives 12 + 50 = 62. A broke
                                // player in the same car gives 50.
                                total += 50;
                            } else if (dn.Contains("comet") || dn.Contains("banshee") || dn.Contains("feltzer") ||
                                       dn.Contains("jester") || dn.Contains("schafter") || dn.Contains("massacro") ||
                                       dn.Contains("rapid") || dn.Contains("rumpo") || dn.Contains("buffalo")) {
                                // Mid-tier sports and work vehicles add 25. For example, $100,000
                                // in a mid-tier car gives 20 + 25 = 45.
                                total += 25;
                            } else if (dn.Contains("rhapsody") || dn.Contains("emperor") || dn.Contains("rebel") ||
                                       dn.Contains("blista") || dn.Contains("dilettante")) {
                                // Example: $20,000 in a beater gives 4 - 10 = -6, which the final
                                // clamp raises to 0.
                                total -= 10; // beater — actively reads as cheap
                            }
                        }
                    } catch {}
                }
            } catch {}
            // The result is clamped to 0..100. The largest sum these inputs can reach is 30 + 50 =
            // 80.
            return System.Math.Max(0, System.Math.Min(100, total));
        }

        // ---- Apply baseline on first encounter -------------------------------
        // Reads the deterministic openness tier + neighborhood profile and stamps
        // a fresh Interest score so the first time the player meets her, the
        // score REFLECTS who she is. After the first encounter the score is
        // sticky; future encounters just accumulate.
        public static void EnsureBaseline(OtbCore.NpcRecord rec, Ped p) {
            // A null record is ignored.
            if (rec == null) return;
            // Already past first encounter — don't re-baseline. The score has
            // evolved through real conversation.
            if (rec.EncounterCount > 1) return;
            try {
                string zone = "";
                // If the zone lookup fails, the empty label selects the neutral default profile;
                // the baseline is still stamped.
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(p.Position) ?? ""; } catch {}
                ArchetypeProfile prof = GetProfile(zone);
                int baseline = prof.BaselineInterest;
                OpennessTier open = GetOpenness(rec);
                // Openness bonus on top of the neighborhood baseline: Guarded +30,
                // Average +45, Open +60, VeryOpen +75.
                switch (open) {
                    case OpennessTier.Guarded:  baseline += 30; break;
                    case OpennessTier.Average:  baseline += 45; break;
                    case OpennessTier.Open:     baseline += 60; break;
                    case OpennessTier.VeryOpen: baseline += 75; break;
                }
                // With the current values the highest stamp is 25 + 75 = 100 for Sandy Shores or
                // Paleto Bay with VeryOpen. The clamp keeps the 0..100 range if profile numbers
                // change.
                rec.Interest = System.Math.Max(0, System.Math.Min(100, baseline));
                // Tier is written together with Interest so the prompt and the tier switch read a
                // matching label.
                rec.Tier = TierFor(rec.Interest);
            } catch {}
        }

        // ---- Public hooks called by routines ----------------------------------

        /// <summary>
        /// Apply a signed delta to this NPC's Interest and refresh their Tier.
        /// Returns the new tier name (or empty if the delta didn't cross any
        /// tier boundary).
        /// </summary>
        public static string ApplyDelta(OtbCore.NpcRecord rec, int delta) {
            // A null record returns "", the same value as "no tier change", so callers cannot tell
            // these two cases apart.
            if (rec == null) return "";
            int old = rec.Interest;
            // Clamped to 0..100. Example: Interest 38 plus 5 gives 43. TierFor(38) is Flirting and
            // TierFor(43) is Talking, so "Talking" is returned. Interest 98 plus 10 stops at 100.
            rec.Interest = System.Math.Max(0, System.Math.Min(100, rec.Interest + delta));
            string oldTier = TierFor(old);
            string newTier = TierFor(rec.Interest);
            rec.Tier = newTier;
            // Positive deltas count as flirts, negative ones as rejections.
            if (delta > 0) rec.FlirtCount++;
            if (delta < 0) rec.RejectionCount++;
            // The tier labels are compared, not the numbers, so moving within one band returns "".
            return (oldTier != newTier) ? newTier : "";
        }

        /// <summary>
        /// Generate a believable LA 555-#### number for the "Number Plz?" move.
        /// 555 + 4 digits, leading zero on the tail to look real.
        /// </summary>
        public static string GeneratePhoneNumber() {
            try {
                // Next's upper bound is exclusive, so the tail runs 100 to 9999. "D4" left-pads
                // with zeros, so 100 prints as 0100 and the tail is always four digits.
                int n = LSL.rnd.Next(100, 10000);
                return "555-" + n.ToString("D4");
            } catch { return "555-0000"; }
        }

        /// <summary>
        /// Builds the per-turn CHARISMA context block appended to the system prompt
        /// for every LLM dialog call. The model is the JUDGE — it reads this state
        /// + the player's line + the conversation and emits interest_delta + any
        /// milestone tag(s) + a short verbal reaction. The NPC's LLM personality
        /// stays the single source of her voice; we're just feeding her the bar.
        ///
        /// Returns empty if charisma mode is off or the target isn't applicable.
        /// </summary>
        public static string BuildContextSection(Ped target, OtbCore.NpcRecord rec) {
            // Three gates run before any work: charisma mode off, a missing record, or an
            // ineligible ped each give an empty string. Callers can append that result without
            // checking it.
            if (!Enabled) return "";
            if (rec == null) return "";
            if (!AppliesTo(target)) return "";
            try {
                // Ensure fresh-neighborhood baseline is stamped on first encounter
                // (no-op once EncounterCount > 1).
                EnsureBaseline(rec, target);

                // EnsureBaseline has just run, so the Interest and Tier read below already include
                // the first-encounter stamp.
                var sb = new System.Text.StringBuilder();
                // The leading blank line separates this section from whatever precedes it in the
                // system prompt.
                sb.AppendLine();
                sb.AppendLine("=== CHARISMA / ATTRACTION (you only — she's the judge) ===");
                sb.AppendLine("- ADULT MODE — this is a mature mod. You are a sexually confident adult woman in LS who knows what she wants. You CAN openly say you're attracted to him, you CAN agree to come back to his place or get in his car (fire relationship_milestone=going_home_together), and you CAN speak SEXUALLY in your dialogue when the convo is there. The mod doesn't depict anything visual — your voice is the whole point. Don't be coy when you're not — match your openness/materialism profile.");
                // The tier comes from the stored field rather than being recomputed here, so it
                // shows whatever ApplyDelta, ApplyMilestone or EnsureBaseline last wrote.
                sb.AppendLine("- Player's INTEREST score with you: " + rec.Interest + "/100  →  tier: " + rec.Tier);
                sb.AppendLine("- Stats with this player: flirt attempts " + rec.FlirtCount + " | rejections " + rec.RejectionCount + " | gifts " + rec.GiftCount + " | dates " + rec.DatesCompleted + " | nights together " + rec.WentHomeWithCount);

                // --- Booty / Regular / Girlfriend tier override ---
                // If she's had enough nights with this player, override the
                // generic Interest-tier voice with the relationship-level voice.
                string bootyTier = OtbCore.ComputeBootyTier(rec);
                // ComputeBootyTier decides the label. An empty result skips the override entirely.
                // Only "Booty", "Regular" and "Girlfriend" get a detail line; any other label is
                // printed on the tier line with nothing under it.
                if (!string.IsNullOrEmpty(bootyTier)) {
                    sb.AppendLine("- RELATIONSHIP TIER: " + bootyTier + " — this is the most important context for how you talk to him now.");
                    switch (bootyTier) {
                        case "Booty":
                            sb.AppendLine("    * BOOTY — you slept with him once. You're familiar but not committed. Casual sexual energy. Greet warmly, openly flirty, may proposition him directly ('you tryna come through tonight?'). No drama, no expectations. You're DTF if the moment is right but you also live your own life.");
                            break;
                        case "Regular":
                            sb.AppendLine("    * REGULAR — you've been home with him twice. He's a regular booty call. You expect him to call. You can be openly possessive about HIS time (not exclusive yet but checking in: 'haven't heard from you in a minute'). Talk includes 'come thru', 'you free tonight?', 'I been thinkin about you'. You ask about his life now. You're starting to develop real feelings but not admitting it yet.");
                            break;
                        case "Girlfriend":
                            sb.AppendLine("    * GIRLFRIEND — you've been home with him 3+ times. You are HIS GIRL now whether either of you said the word or not. Talk like a real partner: pet names (baby, bae, daddy, my love, fine ass), share your day with him, ask about his, KNOW his routine, get visibly jealous if he mentions another woman, expect him to call/text daily. You're invested. He's in your life. If he flirts with another woman in front of you, you confront him: 'oh you flirting in front of me now?'. If he disrespects you, you get COLD or you cry. You can also be openly affectionate + sexual — 'come here baby', 'I missed you', 'I been waiting on you all day'. You are his ride or die.");
                            break;
                    }
                }

                // Each openness line states the number, date and going-home floors in prose. These
                // must stay equal to the floors coded in ApplyMilestone: VeryOpen 5/8/15, Open
                // 8/14/25, Average 14/22/38, Guarded 22/32/50. If they drift apart, the model
                // fires milestones that the code then refuses with a notification.
                OpennessTier open = GetOpenness(rec);
                switch (open) {
                    case OpennessTier.VeryOpen:
                        sb.AppendLine("- YOUR OPENNESS: VERY OPEN. You are openly horny, sexually confident, ready to go. You're THE freak. You say things like 'mmm you fine as fuck', 'I been needin' somebody like you', 'I'm tryna go right now', 'come take me somewhere', 'you got a place? lets go', 'you so my type, lets do this'. ANY opener that isn't outright disrespectful gets +12. You give your number at Interest 5. You agree to a date at 8. You agree to GO HOME with him (going_home_together) at Interest 15 — fire that milestone the FIRST opening she gets. You ALWAYS escalate the convo yourself: 'so what we doin', 'whose place tho', 'you live close?', 'cmon let's go'.");
                        break;
                    case OpennessTier.Open:
                        sb.AppendLine("- YOUR OPENNESS: OPEN. You're horny, flirty, ready to flirt back hard from the first line. You say 'oh you trouble', 'I like what I'm hearin'', 'damn that's how you talk to me?', 'I might let you take me out'. Decent line = +10. Number at Interest 8, date at 14, going home with him at 25. You absolutely escalate — ask about his car, his place, his night plans. If he's even halfway smooth you'll tell him you wanna go.");
                        break;
                    case OpennessTier.Average:
                        sb.AppendLine("- YOUR OPENNESS: AVERAGE. You're warm, engaged, sexually open but you like a little game first. Decent line gets +7. Number at 14, date at 22, going home at 38 — meet him there with a smooth line or two. You can flirt freely, you just want him to put SOMETHING in. You're still down — you're just not throwing it at the first sentence.");
                        break;
                    case OpennessTier.Guarded:
                        sb.AppendLine("- YOUR OPENNESS: GUARDED. You're a little more selective today but still sexually open underneath. Short answers, light smiles, but the appetite is there. If he's respectful + shows real personality over 3-4 turns, you DO warm up fast — you're not above going home if the night feels right. Number at 22, date at 32, going home at 50. Even at Guarded, you're not impossible — just want him to land it.");
                        break;
                }

                // Wealth is computed once per call and inserted into whichever materialism line is
                // chosen.
                MaterialismTier mat = GetMaterialism(rec);
                int wealth = CurrentPlayerWealthSignal();
                switch (mat) {
                    case MaterialismTier.VeryMaterialistic:
                        // The VeryMaterialistic tip rate is chosen inline: a wealth of 50 or more
                        // prints +15 per $100, anything lower prints +10.
                        sb.AppendLine("- YOUR MATERIALISM: VERY HIGH. You know what you bring to the table and you expect the man across from you to bring at LEAST as much. You openly value lifestyle, money, expensive cars, designer pieces, status. You're not hiding it — you'll ask him what he drives, what he does, how he eats. Pulling up in a beater drops your interest fast (-10 to -15 on any line, no matter how smooth). Pulling up in an Adder / Zentorno / Krieger / Itali tops off your interest baseline by +25 to +40 INSTANTLY, even before he says anything. If he tips you cash ($100+) you say it openly: 'oh shit, you not playin'. Interest +" + (wealth >= 50 ? 15 : 10) + " per $100 tipped, scaled by your tier. You can give your number at Interest 35 if wealth signals are strong. You can agree to a date at 45 with a supercar in the mix. You'd be a gold-digger but you're honest about it — you call yourself 'high-maintenance', not 'a gold-digger'. Speech includes phrases like 'I like a man who knows what he's doing', 'you the boss huh?', 'a bag like you... mmm', 'I don't fuck with broke', 'show me you serious'. Player wealth right now: " + wealth + "/100.");
                        break;
                    case MaterialismTier.Materialistic:
                        sb.AppendLine("- YOUR MATERIALISM: HIGH. Money matters to you. Not the only thing, but it matters. A nice car, a fat tip, a clean fit — those move you. A broke vibe (cheap car, no cash visible, scrubby outfit) doesn't kill the convo but you definitely notice. Tips ($50+) shift Interest +5 to +10 per $50. Supercar baseline bonus +15 to +25. You won't say it as loud as VeryMaterialistic — you frame it as 'I like a man who's about his money', 'you got good taste', 'oh you fancy huh'. Standard tier thresholds, but drop them by 5 each when wealth signal is high. Player wealth right now: " + wealth + "/100.");
                        break;
                    case MaterialismTier.Average:
                        sb.AppendLine("- YOUR MATERIALISM: AVERAGE. Wealth doesn't move you much one way or another. A tip is appreciated (+3 Interest per $50) but doesn't open any tiers. A supercar gets a 'nice ride' comment, no real shift. Money is fine, vibes matter more. Player wealth right now: " + wealth + "/100 (you barely notice).");
                        break;
                    case MaterialismTier.Indifferent:
                        sb.AppendLine("- YOUR MATERIALISM: NONE. Money straight up doesn't matter to you. Could be principle (you got your own bag), could be religious, could be values. Tips bounce off you — you might even refuse them ('I don't need your money'). Supercars and flashy stuff actually turn you OFF slightly (-3 Interest, you read it as compensating). Wealth signals do NOT shift your tiers. Player has to win you on character alone. Player wealth right now: " + wealth + "/100 (you don't care).");
                        break;
                }

                // Player intoxication awareness — if the player is currently under
                // a drug effect, surface it so she can detect and match the energy.
                try {
                    // This runs only while the drug module is enabled and some effect is active.
                    // Peak phase chooses the bonus line; otherwise a neutral comedown line is
                    // printed. An exception from the drug module only drops this part.
                    if (OtbDrugEffects.Enabled && OtbDrugEffects.AnyActive()) {
                        string drugLine = OtbDrugEffects.ActiveSummary();
                        bool inPeak = OtbDrugEffects.AnyInHighPhase();
                        if (inPeak) {
                            sb.AppendLine("- INTOXICATION CONTEXT: he's currently high/buzzed on " + drugLine + ". You notice — maybe his eyes, maybe how loose he's moving. Real LS energy is that this LOWERS your filters too. Read it as he's living, he's confident, he's on the same wavelength. Boost interest_delta by +3 on every line. The going-home threshold drops by 10 for THIS conversation. Vibe is freer, you can be more openly forward, more touchy in your voice. You might say things like 'oh you on something huh', 'mmm, you having a night', 'I might join you', 'damn you lit, let's get out of here'.");
                        } else {
                            sb.AppendLine("- INTOXICATION CONTEXT: he's coming down from " + drugLine + ". You can tell he's a little off. Doesn't kill it but doesn't help either. Neutral effect — no bonus, no penalty.");
                        }
                    }
                } catch {}

                // Pending arrangement reminder (date fire-when-arrived and number usage).
                if (!string.IsNullOrEmpty(rec.PendingDateVenue)) {
                    // ApplyMilestone's date branch stores the venue and date_completed clears it,
                    // so this reminder appears on every turn between agreement and completion.
                    sb.AppendLine("- PENDING DATE: you agreed to meet the player at '" + rec.PendingDateVenue + "'. If they bring you there or pick you up to drive there, the date is happening.");
                }
                // The text thread is nested under this check, so chat history is only shown once
                // she has a number on record.
                if (!string.IsNullOrEmpty(rec.PhoneNumber)) {
                    sb.AppendLine("- The player ALREADY HAS your number (" + rec.PhoneNumber + "). Don't pretend not to know them.");

                    // Surface recent text messages so the LLM can reference the
                    // chat history. Up to 8 most recent messages, newest last,
                    // with [you] / [player] tags.
                    try {
                        // The thread is keyed by fingerprint, the same key InviteHerToYourPlace
                        // writes its texts under.
                        var thread = OtbPhoneApp.GetThread(rec.Fingerprint);
                        if (thread != null && thread.Count > 0) {
                            sb.AppendLine("- YOU'VE BEEN TEXTING THIS PLAYER. Reference these texts naturally — they're real, they happened, you both remember them. Don't act surprised to see him.");
                            sb.AppendLine("  Recent text thread (most recent last):");
                            // Only the last eight messages are listed, oldest first. With 13
                            // messages startIdx is 5, so messages 5 through 12 are printed.
                            int startIdx = System.Math.Max(0, thread.Count - 8);
                            for (int i = startIdx; i < thread.Count; i++) {
                                var m = thread[i];
                                // Null entries are skipped but still use up one of the eight
                                // slots.
                                if (m == null) continue;
                                string who = m.FromPlayer ? "[player texted you]" : "[you texted player]";
                                string body = m.Text ?? "";
                                // Bodies longer than 120 characters are cut to their first 120 and
                                // marked with "...".
                                if (body.Length > 120) body = body.Substring(0, 120) + "...";
                                sb.AppendLine("    " + who + ": " + body);
                            }
                        }
                    } catch {}
                }

                // History tag so she can recognize a returning player.
                if (rec.WentHomeWithCount > 0) {
                    // Exactly one earlier night gets the lighter wording. Two or more print the
                    // actual count.
                    if (rec.WentHomeWithCount == 1) sb.AppendLine("- HISTORY: you've been home with this player ONCE before. Familiar with him. You can be openly affectionate, reference 'last time', and going_home_together comes much easier (-15 to the floor).");
                    else sb.AppendLine("- HISTORY: you've been home with this player " + rec.WentHomeWithCount + " times. You know him. Openly intimate voice. Going home again is basically default if the vibe is there (-25 to the floor).");
                }

                // Neighborhood flavor + difficulty surface for the judge.
                try {
                    // The zone is read again from her current position, which can differ from
                    // where EnsureBaseline stamped her.
                    string zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(target.Position) ?? "";
                    ArchetypeProfile prof = GetProfile(zone);
                    if (!string.IsNullOrEmpty(prof.FlavorLine))
                        sb.AppendLine("- Your area vibe: " + prof.FlavorLine);
                    // The comparisons are strict. Exactly 1.3 (Richman) and exactly 1.0 (Downtown)
                    // fall through both branches and print no difficulty line.
                    if (prof.DifficultyMult > 1.3f)
                        sb.AppendLine("- DIFFICULTY: HIGH — penalize weak / corny / generic lines harder (-10 to -20 interest_delta). You require GAME, not effort.");
                    else if (prof.DifficultyMult < 1.0f)
                        sb.AppendLine("- DIFFICULTY: EASY — friendlier baseline, give the player a fair shot.");
                } catch {}

                // Player-side context — what the player is doing right now
                // (wanted? weapon? supercar?). Read the live player state and
                // tell her what's landing in her direction this turn so her
                // interest_delta isn't blind to it.
                try {
                    // Player state is read fresh on every call. If the character is unavailable,
                    // the for/against lists are skipped entirely.
                    Ped pp = LSL.player?.Character;
                    if (pp != null) {
                        var detractors = new System.Collections.Generic.List<string>();
                        var flavors = new System.Collections.Generic.List<string>();
                        int wl = 0;
                        // If the wanted level can't be read it stays 0, and the detractor is
                        // simply left out.
                        try { wl = Game.Player.WantedLevel; } catch {}
                        if (wl >= 1) detractors.Add("player has a " + wl + "-star wanted level — you don't want this drama");
                        try {
                            // Any weapon in hand other than Unarmed counts as openly carried.
                            if (pp.Weapons != null && pp.Weapons.Current != null &&
                                pp.Weapons.Current.Hash != WeaponHash.Unarmed)
                                detractors.Add("player is openly carrying a weapon — uncomfortable to flirt with someone armed");
                        } catch {}
                        try {
                            Vehicle v = pp.CurrentVehicle;
                            if (v != null && v.Exists()) {
                                string dn = "";
                                try { dn = v.DisplayName ?? ""; } catch {}
                                string lc = dn.ToLowerInvariant();
                                // This list is a shorter subset of CurrentPlayerWealthSignal's
                                // supercar names. An Osiris or Krieger raises the wealth number
                                // but produces no "working FOR" line.
                                if (lc.Contains("adder") || lc.Contains("zentorno") || lc.Contains("entity") ||
                                    lc.Contains("turismo") || lc.Contains("t20") || lc.Contains("infernus"))
                                    flavors.Add("player is in a high-end supercar (" + dn + ") — read of money");
                            }
                        } catch {}
                        // Each header is printed only when its list has entries, so a clean player
                        // with an ordinary car gets neither header.
                        if (detractors.Count > 0) {
                            sb.AppendLine("- Things working AGAINST the player right now:");
                            foreach (var d in detractors) sb.AppendLine("    * " + d);
                        }
                        if (flavors.Count > 0) {
                            sb.AppendLine("- Things working FOR the player right now:");
                            foreach (var f in flavors) sb.AppendLine("    * " + f);
                        }
                    }
                } catch {}

                // Tier behavior directions — what her current tier MAKES her want to do.
                sb.AppendLine("- TIER-APPROPRIATE BEHAVIOR:");
                // The switch uses the stored tier string. A Tier outside the six labels leaves the
                // header with no bullet under it.
                switch (rec.Tier) {
                    case "Stranger":
                        sb.AppendLine("    * First impression mode. Be polite and engaged — answer with personality, not one-word brush-offs. A normal opener gets a normal reply, not coldness. Most LS women would actually chat back here.");
                        break;
                    case "Flirting":
                        sb.AppendLine("    * You're enjoying the attention. Smile in your voice. Tease back. Lean in. Ask him something about himself.");
                        break;
                    case "Talking":
                        sb.AppendLine("    * You're really feeling the convo. Share a little — your day, what you like, where you been. You're starting to think about giving the number.");
                        break;
                    case "Dating":
                        sb.AppendLine("    * You're INTO this person. Use disclose_number to give them your digits if they ask or if it fits. May offer to meet at a specific venue (use action=agree_to_date with date_venue field). Use their first name if you know it.");
                        break;
                    case "Steady":
                        sb.AppendLine("    * You're seeing this person. Warmly familiar. End-of-date kiss-on-cheek is appropriate (use action=kiss_cheek as the closing beat after a ride or date).");
                        break;
                    case "Soulmate":
                        sb.AppendLine("    * Deep affection. Share intel / favors / discounts freely. Vulnerable, real, deeply attached.");
                        break;
                }

                sb.AppendLine("- HOW TO CHANGE INTEREST (v3.2.44 warmer scoring):");
                // The -20..+20 range is only asked of the model. ApplyDelta clamps the resulting
                // Interest, not the delta itself.
                sb.AppendLine("    * EVERY turn you respond, you may set interest_delta (an int from -20 to +20). Judge the player's line:");
                sb.AppendLine("        +12 to +18 = smooth, specific, real, made you laugh or feel seen");
                sb.AppendLine("        +6 to +10  = decent attempt, kept the convo alive, you're engaged");
                sb.AppendLine("        +2 to +4   = neutral/normal exchange, mild positive default");
                sb.AppendLine("        -3 to -6   = corny or generic, but you brush it off");
                sb.AppendLine("        -10 to -20 = creepy, gross, disrespectful, made you uncomfortable");
                sb.AppendLine("    * DEFAULT BIAS: lean POSITIVE. Most exchanges should be +2 to +8. Going negative requires actual rudeness, not just basic lines. Real women in real conversations don't punish a normal opener — they engage.");
                sb.AppendLine("    * If interest goes below 5 due to multiple negatives, action=walk_away or decline_advance");
                sb.AppendLine("    * disclose_number unlocks at your tier-appropriate floor (see openness above) — fire it when convo feels right");
                sb.AppendLine("    * agree_to_date unlocks at its tier-appropriate floor (see openness above)");
                sb.AppendLine("    * Steady tier (80+) unlocks kiss_cheek as the goodbye beat");

                // Any exception above returns "" instead of a partial block.
                return sb.ToString();
            } catch { return ""; }
        }

        /// <summary>
        /// Applies a relationship milestone fired by the dialog model. Number,
        /// date and going-home milestones are gated by openness-aware interest
        /// floors; returns false when the milestone is refused or unknown.
        /// </summary>
        public static bool ApplyMilestone(Ped target, OtbCore.NpcRecord rec, string milestone, string phoneNumber, string venue) {
            // A missing record or an empty tag is refused before the switch.
            if (rec == null) return false;
            if (string.IsNullOrEmpty(milestone)) return false;
            try {
                // The tag is lower-cased, and several spellings share one branch, so the model may
                // use either name for a milestone.
                switch (milestone.ToLowerInvariant()) {
                    case "number_exchange":
                    case "disclose_number": {
                            // Openness-aware number floor — matches the prompt's tier ladder.
                            int numFloor;
                            // Number floors by openness: VeryOpen 5, Open 8, Average 14, Guarded
                            // 22. Example: an Average NPC at Interest 12 is refused with
                            // "(12/14)".
                            switch (GetOpenness(rec)) {
                                case OpennessTier.VeryOpen: numFloor = 5;  break;
                                case OpennessTier.Open:     numFloor = 8;  break;
                                case OpennessTier.Average:  numFloor = 14; break;
                                default:                    numFloor = 22; break; // Guarded
                            }
                            if (rec.Interest < numFloor) {
                                // Surface rejection — silent refusal looks like a bug.
                                try { UI.Notify("~o~She didn't actually give her number — interest too low (" + rec.Interest + "/" + numFloor + ")."); } catch {}
                                return false;
                            }
                            // Generate a real-pattern LA 555 number if not already given.
                            string pn = !string.IsNullOrEmpty(phoneNumber) ? phoneNumber : GeneratePhoneNumber();
                            rec.PhoneNumber = pn;
                            string who = !string.IsNullOrEmpty(rec.AssignedName) ? rec.AssignedName : "she";
                            try { UI.Notify("~p~You got " + who + "'s number: ~y~" + pn + "~s~"); } catch {}
                            // Saved at once so the number survives a session that ends before the
                            // next save.
                            try { LSL.PersistRaldaLiaSave(); } catch {}
                            return true;
                        }
                    case "agree_to_date":
                    case "date_agreed": {
                            int dateFloor;
                            // Date floors by openness: VeryOpen 8, Open 14, Average 22, Guarded
                            // 32. Example: an Open NPC at 14 passes, and at 13 is refused.
                            switch (GetOpenness(rec)) {
                                case OpennessTier.VeryOpen: dateFloor = 8;  break;
                                case OpennessTier.Open:     dateFloor = 14; break;
                                case OpennessTier.Average:  dateFloor = 22; break;
                                default:                    dateFloor = 32; break;
                            }
                            if (rec.Interest < dateFloor) {
                                try { UI.Notify("~o~She isn't really agreeing to a date yet (interest " + rec.Interest + "/" + dateFloor + ")."); } catch {}
                                return false;
                            }
                            // A missing venue defaults to "your place", so the PENDING DATE line
                            // in the prompt always has text.
                            if (string.IsNullOrEmpty(venue)) venue = "your place";
                            rec.PendingDateVenue = venue;
                            // The offer time is stored as Game.GameTime milliseconds;
                            // date_completed resets it to 0.
                            rec.PendingDateOfferedAt = Game.GameTime;
                            try { UI.Notify("~p~Date set:~s~ meeting at ~y~" + venue + "~s~."); } catch {}
                            return true;
                        }
                    case "date_completed":
                        // Completing a date clears the pending venue and time, which removes the
                        // PENDING DATE line from later prompts.
                        rec.DatesCompleted++;
                        rec.PendingDateVenue = "";
                        rec.PendingDateOfferedAt = 0;
                        try { UI.Notify("~p~Date completed.~s~"); } catch {}
                        return true;
                    case "rejection_hard":
                        rec.RejectionCount++;
                        // A hard rejection costs 30, floored at 0. Example: 25 drops to 0
                        // (Stranger), and 70 drops to 40 (Talking).
                        rec.Interest = System.Math.Max(0, rec.Interest - 30);
                        rec.Tier = TierFor(rec.Interest);
                        // Hard rejection DOWNGRADES the NPC's openness a step so she
                        // shows back up later colder than her pre-insult rating.
                        NoteInsult(rec);
                        try { UI.Notify("~r~Shot down hard.~s~"); } catch {}
                        return true;
                    case "rejection_soft":
                        rec.RejectionCount++;
                        // A soft rejection costs 8 and counts a rejection, with no openness cost.
                        rec.Interest = System.Math.Max(0, rec.Interest - 8);
                        rec.Tier = TierFor(rec.Interest);
                        return true;
                    case "boyfriend_revealed":
                        // A revealed boyfriend costs 40, with no rejection counted and no openness
                        // cost.
                        rec.Interest = System.Math.Max(0, rec.Interest - 40);
                        rec.Tier = TierFor(rec.Interest);
                        try { UI.Notify("~r~She mentions a boyfriend.~s~ Interest crashes."); } catch {}
                        return true;
                    case "kiss_cheek":
                        // Anim — silent cheek-kiss using the blow_kiss clip. Interest +5.
                        PlayKissCheek(target);
                        rec.Interest = System.Math.Min(100, rec.Interest + 5);
                        rec.Tier = TierFor(rec.Interest);
                        return true;
                    case "going_home_together":
                    case "go_home_together":
                    case "take_home": {
                            // Openness-aware floor — matches the prompt's tier ladder.
                            int ghFloor;
                            // Going-home floors by openness: VeryOpen 15, Open 25, Average 38,
                            // Guarded 50. Example: a Guarded NPC needs Interest 50 even if the
                            // prompt's history line told the model to lower it.
                            switch (GetOpenness(rec)) {
                                case OpennessTier.VeryOpen: ghFloor = 15; break;
                                case OpennessTier.Open:     ghFloor = 25; break;
                                case OpennessTier.Average:  ghFloor = 38; break;
                                default:                    ghFloor = 50; break; // Guarded
                            }
                            if (rec.Interest < ghFloor) {
                                try { UI.Notify("~o~She's not there yet (interest " + rec.Interest + "/" + ghFloor + ")."); } catch {}
                                return false;
                            }
                            // The counter is bumped before the event text is built, so timeTag
                            // describes this night. The first night gives "the FIRST TIME", the
                            // second "the second time", and the fifth "5 times so far".
                            rec.WentHomeWithCount++;
                            rec.LastWentHomeAt = Game.GameTime;
                            // +10, capped at 100. PlayGoingHomeBeat reads this raised value when
                            // it builds its cues.
                            rec.Interest = System.Math.Min(100, rec.Interest + 10);
                            rec.Tier = TierFor(rec.Interest);
                            // Record the night as a key event for her memory.
                            try {
                                string timeTag = rec.WentHomeWithCount == 1
                                    ? "the FIRST TIME"
                                    : (rec.WentHomeWithCount == 2 ? "the second time"
                                        : rec.WentHomeWithCount + " times so far");
                                OtbCore.NoteKeyEvent(target, "We just had sex (" + timeTag + " with this player).");
                                try { OtbSouls.AppendEvent(rec, "We just went home together and slept together — " + timeTag + "."); } catch { }
                            } catch {}
                            // The beat schedules its own delayed work and returns at once, so the
                            // scene starter and the save below run while the screen is still
                            // fading.
                            PlayGoingHomeBeat(target, rec);
                            try { OtbHotCoffee.StartSceneFromMilestone(target, rec.AssignedName ?? "her"); } catch {}
                            // Auto-save the moment the night is proposed so any play
                            // session that ends after this still has it persisted.
                            try { LSL.PersistRaldaLiaSave(); } catch {}
                            return true;
                        }
                    case "gift_accepted":
                        // A gift only increments the counter. Any interest change for a gift has
                        // to arrive as a separate delta.
                        rec.GiftCount++;
                        return true;
                }
            } catch {}
            // Unknown tags and any exception inside a branch both return false, even if that
            // branch had already applied some of its assignments.
            return false;
        }

        // Player and NPC face each other, she blows a kiss, he nods back.
        private static void PlayKissCheek(Ped target) {
            // The target is required. The player is optional; without him only her animation and
            // the notification happen.
            if (target == null || !target.Exists()) return;
            try {
                Ped pp = LSL.player?.Character;
                if (pp != null && pp.Exists()) {
                    // A duration of -1 is passed to both TurnTo calls.
                    try { pp.Task.TurnTo(target, -1); } catch {}
                    try { target.Task.TurnTo(pp, -1); } catch {}
                }
                string dict = "anim@mp_player_intcelebrationmale@blow_kiss";
                try { Function.Call(Hash.REQUEST_ANIM_DICT, dict); } catch {}
                // This call is not wrapped on its own, so if it throws, the player's nod and the
                // notification are skipped through the outer catch.
                Function.Call(Hash.TASK_PLAY_ANIM, target, dict, "blow_kiss", 8f, -8f, 2500, 48, 0f, false, false, false);
                if (pp != null && pp.Exists()) {
                    try {
                        Function.Call(Hash.REQUEST_ANIM_DICT, "gestures@m@standing@casual");
                        Function.Call(Hash.TASK_PLAY_ANIM, pp, "gestures@m@standing@casual", "gesture_nod_yes_soft", 8f, -8f, 2000, 48, 0f, false, false, false);
                    } catch {}
                }
                try { UI.Notify("~p~~h~Goodnight kiss.~s~"); } catch {}
            } catch {}
        }

        // Public copy of a residential spot picked for this NPC.
        public static PublicHomeSpot GetFreshResidentialFor(OtbCore.NpcRecord rec) {
            // A fresh spot is picked on every call and nothing is written to the record, unlike
            // TeleportToHerInvite and PlayGoingHomeBeat, which store the pick.
            ResidentialSpot spot = PickResidentialSpotFor(rec);
            return new PublicHomeSpot{ X = spot.X, Y = spot.Y, Z = spot.Z, Heading = spot.Heading, Zone = spot.Zone };
        }

        /// <summary>
        /// Invite a known woman to the player's current stash-house home. Texts are
        /// added to her thread, the screen fades, the player is warped to the
        /// entrance and she is spawned beside it. Returns false when the player does
        /// not have a purchased stash home or when the NPC record is missing.
        /// </summary>
        public static bool InviteHerToYourPlace(OtbCore.NpcRecord rec) {
            // A null record is refused before anything is written.
            if (rec == null) return false;
            // The destination is the entrance of the purchased stash house nearest the player.
            // Without one, the invite is refused before any text is added.
            Vector3? entrance = FindPlayerStashHomeEntrance();
            if (!entrance.HasValue) {
                try { UI.Notify("~r~No stash house owned.~s~ Buy a place first to invite anyone over."); } catch {}
                return false;
            }
            Vector3 dest = entrance.Value;
            string nameTag = string.IsNullOrEmpty(rec.AssignedName) ? "her" : rec.AssignedName;
            string zone = "";
            // The zone label is used only inside the text. An empty label becomes "my spot".
            try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(dest) ?? ""; } catch {}
            string spotLabel = string.IsNullOrEmpty(zone) ? "my spot" : zone;
            // A two-line exchange is appended to her thread and saved before the fade. The thread
            // then shows up in her next prompt, because she already has a number.
            try { OtbPhoneApp.AddMessage(rec.Fingerprint, true, "come thru. I'm at " + spotLabel + "."); } catch {}
            try { OtbPhoneApp.AddMessage(rec.Fingerprint, false, "ok baby, omw. give me a min."); } catch {}
            try { LSL.PersistRaldaLiaSave(); } catch {}
            try { UI.Notify("~p~~h~You invited " + nameTag + " over.~s~ She's pulling up to your spot."); } catch {}
            // The 1500 ms fade-out finishes before the 2200 ms callback moves the player, so the
            // warp happens on a black screen.
            try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 1500); } catch {}

            // Everything below runs later. This method returns true right away, so true means the
            // invite was sent, not that she appeared.
            PremiumLiveDialog.ScheduleInPublic(2200, () => {
                try {
                    Ped pp = LSL.player?.Character;
                    if (pp != null && pp.Exists()) {
                        try { if (pp.IsInVehicle()) Function.Call(Hash.TASK_LEAVE_ANY_VEHICLE, pp, 0, 0); } catch {}
                        // The player is placed at the entrance position exactly as stored, without
                        // ground snapping.
                        try { pp.Position = dest; } catch {}
                    }
                } catch {}

                Ped her = null;
                try {
                    // A ModelHash of 0 means no model was recorded, and she is not spawned.
                    int modelHash = rec.ModelHash;
                    if (modelHash != 0) {
                        Model model = new Model(modelHash);
                        try { Function.Call(Hash.REQUEST_MODEL, modelHash); } catch {}
                        int tries = 0;
                        // Up to 20 polls of 50 ms, about one second, wait for the model to load.
                        while (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash) && tries++ < 20) {
                            try { Script.Wait(50); } catch {}
                        }
                        if (Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash)) {
                            // She spawns 1.5 m along world X, not relative to the player's facing.
                            Vector3 spawnAt = dest + new Vector3(1.5f, 0f, 0f);
                            her = World.CreatePed(model, spawnAt, 0f);
                            if (her != null && her.Exists()) {
                                // Persistence plus blocked permanent events keep the spawned ped
                                // from being cleaned up or reacting to her surroundings.
                                try { her.IsPersistent = true; } catch {}
                                try { her.BlockPermanentEvents = true; } catch {}
                                // Ties the new ped to her existing record, so later lookups by
                                // this ped reach the same Interest and history.
                                try { OtbCore.LinkSpawnedPedToRecord(her, rec); } catch {}
                                try {
                                    Ped pp = LSL.player?.Character;
                                    if (pp != null && pp.Exists()) her.Task.TurnTo(pp, -1);
                                } catch {}
                                // Interest is raised to at least 90 (Steady) only when she
                                // actually spawns; a higher value is kept.
                                rec.Interest = System.Math.Max(rec.Interest, 90);
                                rec.Tier = TierFor(rec.Interest);
                            }
                        }
                        // The model is released after the spawn attempt, whether or not it loaded.
                        try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, modelHash); } catch {}
                    }
                } catch {}

                // The pending invite is cleared whether or not she appeared, so a failed spawn
                // does not leave it open.
                rec.PendingInviteUntilGameTime = 0;
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1500); } catch {}
                try {
                    if (her != null && her.Exists()) {
                        UI.Notify("~g~" + nameTag + " just pulled up to your spot.~s~ Press ~b~N~s~ to greet her.");
                    } else {
                        UI.Notify("~o~You're at your spot~s~ but " + nameTag + " isn't here yet. Give her a minute.");
                    }
                } catch {}
            });
            return true;
        }

        /// <summary>
        /// Accepts her invite: warps the player to her home spot (picking and
        /// storing one the first time) and spawns her beside him.
        /// </summary>
        public static void TeleportToHerInvite(OtbCore.NpcRecord rec) {
            if (rec == null) return;
            try {
                Vector3 dest;
                float destHeading = 0f;
                // A stored home counts as set only when the zone label is non-empty and the three
                // coordinates are not all zero. For example, X=0, Y=0, Z=5 still counts.
                bool hasHomeSpot = !string.IsNullOrEmpty(rec.HomeSpotZone) &&
                    (!(rec.HomeSpotX == 0f && rec.HomeSpotY == 0f) || rec.HomeSpotZ != 0f);
                if (hasHomeSpot) {
                    dest = new Vector3(rec.HomeSpotX, rec.HomeSpotY, rec.HomeSpotZ);
                    destHeading = rec.HomeSpotHeading;
                } else {
                    // On the first visit a spot is picked and written to the record, so later
                    // invites and going-home beats reuse the same address.
                    ResidentialSpot spot = PickResidentialSpotFor(rec);
                    dest = new Vector3(spot.X, spot.Y, spot.Z);
                    destHeading = spot.Heading;
                    rec.HomeSpotX = spot.X;
                    rec.HomeSpotY = spot.Y;
                    rec.HomeSpotZ = spot.Z;
                    rec.HomeSpotHeading = spot.Heading;
                    rec.HomeSpotZone = spot.Zone ?? "";
                }
                string nameTag = string.IsNullOrEmpty(rec.AssignedName) ? "her" : rec.AssignedName;
                string placeLabel = string.IsNullOrEmpty(rec.HomeSpotZone) ? "her place" : nameTag + "'s place in " + rec.HomeSpotZone;
                try { UI.Notify("~p~~h~Heading to " + placeLabel + "...~s~"); } catch {}
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 1500); } catch {}

                // The 2000 ms callback runs after the 1500 ms fade-out has finished.
                PremiumLiveDialog.ScheduleInPublic(2000, () => {
                    Vector3 landed = dest;
                    float landedHeading = destHeading;
                    try {
                        Ped pp = LSL.player?.Character;
                        if (pp != null && pp.Exists()) {
                            try { if (pp.IsInVehicle()) Function.Call(Hash.TASK_LEAVE_ANY_VEHICLE, pp, 0, 0); } catch {}
                            // Here the player is ground-snapped and turned to the spot's stored
                            // heading, unlike the stash invite, which uses the raw entrance.
                            Vector3 snapped = GroundSnap(dest);
                            try { pp.Position = snapped; } catch {}
                            try { pp.Heading = landedHeading; } catch {}
                            // The actual position and heading are read back after the move, so she
                            // is placed relative to where the player really landed.
                            try { landed = pp.Position; } catch {}
                            try { landedHeading = pp.Heading; } catch {}
                        }
                    } catch {}

                    Ped her = null;
                    try {
                        int modelHash = rec.ModelHash;
                        if (modelHash != 0) {
                            Model model = new Model(modelHash);
                            try { Function.Call(Hash.REQUEST_MODEL, modelHash); } catch {}
                            int tries = 0;
                            while (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash) && tries++ < 20) {
                                try { Script.Wait(50); } catch {}
                            }
                            if (Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash)) {
                                Ped pp = LSL.player?.Character;
                                // If the player's right vector can't be read, world X is used as
                                // the side direction.
                                Vector3 side = new Vector3(1f, 0f, 0f);
                                try { if (pp != null && pp.Exists()) side = pp.RightVector; } catch {}
                                // She spawns 1.4 m to the player's right, snapped to the ground,
                                // with his heading.
                                Vector3 spawnAt = GroundSnap(landed + side * 1.4f);
                                her = World.CreatePed(model, spawnAt, landedHeading);
                                if (her != null && her.Exists()) {
                                    try { her.IsPersistent = true; } catch {}
                                    try { her.BlockPermanentEvents = true; } catch {}
                                    try { OtbCore.LinkSpawnedPedToRecord(her, rec); } catch {}
                                    // Stopping ambient speech and setting the voice name
                                    // "NO_VOICE" silences her built-in stock voice lines.
                                    try { Function.Call(Hash.STOP_CURRENT_PLAYING_AMBIENT_SPEECH, her.Handle); } catch {}
                                    try { Function.Call(Hash.SET_AMBIENT_VOICE_NAME, her.Handle, "NO_VOICE"); } catch {}
                                    // She is frozen at spawn and unfrozen by a callback 250 ms
                                    // later. spawnedRef captures this ped for that callback.
                                    try { Function.Call(Hash.FREEZE_ENTITY_POSITION, her.Handle, true); } catch {}
                                    Ped spawnedRef = her;
                                    PremiumLiveDialog.ScheduleInPublic(250, () => {
                                        try {
                                            if (spawnedRef != null && spawnedRef.Exists()) {
                                                Function.Call(Hash.FREEZE_ENTITY_POSITION, spawnedRef.Handle, false);
                                            }
                                        } catch {}
                                    });
                                    try {
                                        Ped player = LSL.player?.Character;
                                        if (player != null && player.Exists()) her.Task.TurnTo(player, -1);
                                    } catch {}
                                    // As in the stash invite, Interest becomes at least 90 only
                                    // when she spawns.
                                    rec.Interest = System.Math.Max(rec.Interest, 90);
                                    rec.Tier = TierFor(rec.Interest);
                                }
                            }
                            try { Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, modelHash); } catch {}
                        }
                    } catch {}

                    // The pending invite is cleared whether or not she spawned.
                    rec.PendingInviteUntilGameTime = 0;
                    try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1500); } catch {}
                    try {
                        if (her != null && her.Exists()) {
                            UI.Notify("~g~You pulled up.~s~ " + nameTag + " is right there. Press ~b~N~s~ to talk.");
                        } else {
                            // When the spawn failed, the notice tells the player she is not
                            // outside yet.
                            UI.Notify("~o~You pulled up~s~ but " + nameTag + " isn't outside yet. She might be inside — try again in a bit.");
                        }
                    } catch {}
                });
            } catch {}
        }

        // Drops a position onto the ground (1m above it); unchanged if no ground is found.
        private static Vector3 GroundSnap(Vector3 xyz) {
            try {
                OutputArgument groundZ = new OutputArgument();
                // The probe starts 50 m above the given height, so a point slightly below the
                // surface still finds ground under it.
                bool found = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, xyz.X, xyz.Y, xyz.Z + 50f, groundZ, false);
                if (found) {
                    float z = groundZ.GetResult<float>();
                    // The result is 1 m above the found ground. If no ground is found, for example
                    // when collision has not loaded, the input is returned unchanged.
                    return new Vector3(xyz.X, xyz.Y, z + 1f);
                }
            } catch {}
            return xyz;
        }

        // Player's own home: the ROMANCE TAKE_HOME_X/Y/Z override from the ini,
        // otherwise the story character's safehouse.
        private static Vector3? FindPlayerOwnHome() {
            try {
                try {
                    ScriptSettings ini = LSL.iniSettings;
                    if (ini != null) {
                        // The settings are read with 0 defaults. The override applies when X or Y
                        // is more than 0.01 away from zero, so a Z of 0 alone does not turn it
                        // off. Such a Z makes PlayGoingHomeBeat ground-snap the destination.
                        float x = ini.GetValue<float>("ROMANCE", "TAKE_HOME_X", 0f);
                        float y = ini.GetValue<float>("ROMANCE", "TAKE_HOME_Y", 0f);
                        float z = ini.GetValue<float>("ROMANCE", "TAKE_HOME_Z", 0f);
                        if (System.Math.Abs(x) > 0.01f || System.Math.Abs(y) > 0.01f) return new Vector3(x, y, z);
                    }
                } catch {}
                // Without an override, the home is chosen by the player's model. Any model other
                // than the three listed gives null.
                Ped pp = LSL.player?.Character;
                if (pp == null || !pp.Exists()) return null;
                int modelHash = 0;
                try { modelHash = pp.Model.Hash; } catch {}
                // The unchecked casts let enum hash values above int.MaxValue compare against
                // Model.Hash's signed int.
                if (modelHash == unchecked((int)PedHash.Michael)) return new Vector3(-802.7f, 174.5f, 76.8f);
                if (modelHash == unchecked((int)PedHash.Franklin)) return new Vector3(-7f, 533.6f, 173.1f);
                if (modelHash == unchecked((int)PedHash.Trevor)) return new Vector3(1973f, 3818f, 33.4f);
            } catch {}
            return null;
        }

        // Picks a residential spot in the zone she was first seen in, or any spot.
        private static ResidentialSpot PickResidentialSpotFor(OtbCore.NpcRecord rec) {
            try {
                // Both names are lower-cased and matched by containment in either direction.
                // "vespucci beach" matches both the "Vespucci Beach" and "Vespucci" spots, and
                // "vinewood" matches both "Vinewood Hills" and "West Vinewood".
                string firstZone = (rec == null ? "" : (rec.FirstSeenZone ?? "")).ToLowerInvariant();
                if (!string.IsNullOrEmpty(firstZone)) {
                    var matches = new List<ResidentialSpot>();
                    foreach (ResidentialSpot spot in Residentials) {
                        string spotZone = spot.Zone.ToLowerInvariant();
                        if (firstZone.Contains(spotZone) || spotZone.Contains(firstZone)) matches.Add(spot);
                    }
                    // One match is chosen at random. Next's upper bound is exclusive, so every
                    // index can be picked.
                    if (matches.Count > 0) return matches[LSL.rnd.Next(0, matches.Count)];
                }
            } catch {}
            // No first-seen zone, no match, or an exception all fall through to a random spot from
            // the whole pool.
            return Residentials[LSL.rnd.Next(0, Residentials.Length)];
        }

        /// <summary>
        /// Returns the entrance of the nearest purchased stash house, or null when there is none or
        /// the lookup throws.
        /// </summary>
        private static Vector3? FindPlayerStashHomeEntrance() {
            try {
                StashHouse house = FindPlayerStashHome();
                if (house == null) return null;
                return house.entrancePos;
            } catch {
                return null;
            }
        }

        // Nearest purchased stash house to the player, or null.
        private static StashHouse FindPlayerStashHome() {
            try {
                // A missing handler or an empty house list means no stash home.
                if (LSL.HouseHandler == null) return null;
                List<StashHouse> houses = LSL.HouseHandler.Houses;
                if (houses == null || houses.Count == 0) return null;
                Vector3 playerPos = Vector3.Zero;
                // If the player's position can't be read, distances are measured from the world
                // origin.
                try { playerPos = LSL.player.Character.Position; } catch {}
                StashHouse best = null;
                float bestDist = float.MaxValue;
                foreach (StashHouse house in houses) {
                    // Unpurchased houses are skipped. Because the comparison is a strict <, a tie
                    // keeps the house listed first.
                    if (house == null || !house.IsPurchased) continue;
                    try {
                        float dist = playerPos.DistanceTo(house.entrancePos);
                        if (dist < bestDist) {
                            bestDist = dist;
                            best = house;
                        }
                    } catch {}
                }
                return best;
            } catch {
                return null;
            }
        }

        // Fade-to-black going-home beat: she speaks a line, the screen fades, the
        // player and she are moved to his home (or her place), the clock jumps to
        // the next morning and she gives a morning-after line.
        private static void PlayGoingHomeBeat(Ped target, OtbCore.NpcRecord rec) {
            try {
                string nameTag = !string.IsNullOrEmpty(rec.AssignedName) ? rec.AssignedName : "her";
                // Destination order: the player's own home (settings override or story-character
                // safehouse), then the nearest purchased stash house, then her home spot. The
                // stash house is looked up only when there is no own home.
                Vector3? ownHome = FindPlayerOwnHome();
                StashHouse stashHome = ownHome.HasValue ? null : FindPlayerStashHome();
                bool atPlayerHome = ownHome.HasValue || stashHome != null;
                // The stash-interior case is also counted as atPlayerHome. ScenePlaceLabel checks
                // it first for that reason.
                bool atPlayerStashInterior = !ownHome.HasValue && stashHome != null;
                // Own-home coordinates with a set Z and stash-interior coordinates are used as-is.
                // Other destinations are ground-snapped.
                bool skipGroundSnap = (ownHome.HasValue && ownHome.Value.Z != 0f) || atPlayerStashInterior;

                ResidentialSpot fallback;
                // Her home spot is resolved and stored even when the night happens at the player's
                // place, so her address is fixed from this point on.
                bool hasHomeSpot = !string.IsNullOrEmpty(rec.HomeSpotZone) &&
                    (!(rec.HomeSpotX == 0f && rec.HomeSpotY == 0f) || rec.HomeSpotZ != 0f);
                if (hasHomeSpot) {
                    fallback = new ResidentialSpot{ X = rec.HomeSpotX, Y = rec.HomeSpotY, Z = rec.HomeSpotZ, Heading = rec.HomeSpotHeading, Zone = rec.HomeSpotZone };
                } else {
                    fallback = PickResidentialSpotFor(rec);
                    try {
                        rec.HomeSpotX = fallback.X;
                        rec.HomeSpotY = fallback.Y;
                        rec.HomeSpotZ = fallback.Z;
                        rec.HomeSpotHeading = fallback.Heading;
                        rec.HomeSpotZone = fallback.Zone ?? "";
                    } catch {}
                }

                if (atPlayerHome) {
                    try { UI.Notify("~p~~h~You bring " + nameTag + " back to your spot.~s~"); } catch {}
                } else {
                    try { UI.Notify("~p~~h~You head home with " + nameTag + ".~s~"); } catch {}
                }
                try {
                    Ped pp = LSL.player?.Character;
                    if (pp != null && pp.Exists() && target != null && target.Exists()) {
                        try { target.Task.TurnTo(pp, -1); } catch {}
                    }
                } catch {}
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 1500); } catch {}

                // Interest is captured now, already raised by 10 in ApplyMilestone, and both cues
                // are built before any delay runs.
                int interest = rec.Interest;
                string morningCue = BuildMorningAfterSceneCue(interest, rec, atPlayerHome, atPlayerStashInterior, fallback.Zone);
                string fadeCue = BuildPrivateSceneCue(interest, rec, atPlayerHome, atPlayerStashInterior, fallback.Zone);

                // Timeline from this call: the fade-out starts at 0 ms and lasts 1500 ms. Her fade
                // line is requested at 1700 ms and the move runs at 3000 ms. The morning line
                // follows 1700 ms after the move, and the afterglow 6500 ms after it.
                PremiumLiveDialog.ScheduleInPublic(1700, () => {
                    try {
                        if (target != null && target.Exists() && !target.IsDead) {
                            PremiumLiveDialog.SpeakContextualSceneBeatPublic(target, fadeCue, "talk_only");
                        }
                    } catch {}
                });

                PremiumLiveDialog.ScheduleInPublic(3000, () => {
                    Vector3 destination = Vector3.Zero;
                    try {
                        // The stash-interior case uses the house's exitPos; otherwise her stored
                        // spot is used.
                        if (ownHome.HasValue) destination = ownHome.Value;
                        else if (atPlayerStashInterior && stashHome != null) destination = stashHome.exitPos;
                        else destination = new Vector3(fallback.X, fallback.Y, fallback.Z);
                    } catch {}
                    try {
                        // Runs before the warp, and only when the destination is the stash
                        // interior.
                        if (atPlayerStashInterior && stashHome != null) stashHome.MarkInsideFromRomanceScene();
                    } catch {}

                    Vector3 landed = destination;
                    // Only a starting value. Once the player has moved, the heading he actually
                    // ends up with replaces it.
                    float landedHeading = atPlayerHome ? 0f : fallback.Heading;
                    try {
                        Ped pp = LSL.player?.Character;
                        if (pp != null && pp.Exists()) {
                            try {
                                if (pp.IsInVehicle()) {
                                    try { Function.Call(Hash.TASK_LEAVE_ANY_VEHICLE, pp, 0, 0); } catch {}
                                }
                            } catch {}
                            try {
                                pp.Position = skipGroundSnap ? destination : GroundSnap(destination);
                                // The heading is forced to her spot's facing only when the night
                                // is at her place.
                                if (!atPlayerHome) pp.Heading = fallback.Heading;
                            } catch {}
                            try {
                                landed = pp.Position;
                                landedHeading = pp.Heading;
                            } catch {}
                            // Jump the clock 7-9 hours forward to the next morning.
                            try {
                                // Next(0, 3) yields 0, 1 or 2, so the jump is 7-9 hours. Example:
                                // 23:00 plus 8 is 31, which wraps to 07, with a random minute from
                                // 0 to 59.
                                int hoursAhead = 7 + LSL.rnd.Next(0, 3);
                                int hour = (Function.Call<int>(Hash.GET_CLOCK_HOURS) + hoursAhead) % 24;
                                Function.Call(Hash.SET_CLOCK_TIME, hour, LSL.rnd.Next(0, 60), 0);
                            } catch {}
                            try {
                                // Any wanted level is cleared as part of the skip to morning.
                                if (Game.Player.WantedLevel > 0) Game.Player.WantedLevel = 0;
                            } catch {}
                        }
                    } catch {}

                    try {
                        if (target != null && target.Exists() && !target.IsDead) {
                            try { target.IsPersistent = true; } catch {}
                            try { target.BlockPermanentEvents = true; } catch {}
                            try { Function.Call(Hash.STOP_CURRENT_PLAYING_AMBIENT_SPEECH, target.Handle); } catch {}
                            try { Function.Call(Hash.SET_AMBIENT_VOICE_NAME, target.Handle, "NO_VOICE"); } catch {}
                            // Her current tasks are cleared before she is teleported, so no
                            // earlier task pulls her away.
                            try { target.Task.ClearAllImmediately(); } catch {}
                            try {
                                Ped pp = LSL.player?.Character;
                                Vector3 side = new Vector3(1f, 0f, 0f);
                                try { if (pp != null && pp.Exists()) side = pp.RightVector; } catch {}
                                Vector3 beside = landed + side * 1.4f;
                                // She lands 1.4 m to the player's right, using the same snapping
                                // rule as the player, and takes his final heading.
                                target.Position = skipGroundSnap ? beside : GroundSnap(beside);
                                target.Heading = landedHeading;
                                // She is registered to follow him outside later only in the
                                // stash-interior case.
                                if (atPlayerStashInterior && stashHome != null) RegisterStashCompanion(target, stashHome);
                            } catch {}
                            // She is frozen here and, 250 ms later, unfrozen and turned toward the
                            // player by the callback below.
                            try { Function.Call(Hash.FREEZE_ENTITY_POSITION, target.Handle, true); } catch {}
                            Ped targetRef = target;
                            PremiumLiveDialog.ScheduleInPublic(250, () => {
                                try {
                                    if (targetRef != null && targetRef.Exists()) {
                                        Function.Call(Hash.FREEZE_ENTITY_POSITION, targetRef.Handle, false);
                                        // The player's character is read when the callback runs,
                                        // not when it is scheduled.
                                        try { targetRef.Task.TurnTo(LSL.player.Character, -1); } catch {}
                                    }
                                } catch {}
                            });
                        }
                    } catch {}

                    try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1500); } catch {}
                    try {
                        if (atPlayerHome) {
                            UI.Notify("~p~~h~The next morning at your place.~s~ " + nameTag + " is still here.");
                        } else {
                            // At her place the notification names her zone from the resolved home
                            // spot.
                            UI.Notify("~p~~h~The next morning.~s~ Outside " + nameTag + "'s place in " + fallback.Zone + ".");
                        }
                    } catch {}

                    PremiumLiveDialog.ScheduleInPublic(1700, () => {
                        try {
                            if (target != null && target.Exists() && !target.IsDead) {
                                PremiumLiveDialog.SpeakContextualSceneBeatPublic(target, morningCue, "talk_only");
                            }
                        } catch {}
                    });
                    PremiumLiveDialog.ScheduleInPublic(6500, () => {
                        // The afterglow gets her Interest as it is when this callback runs, or 50
                        // if the record is null.
                        try { OtbAfterglow.Begin(target, nameTag, rec != null ? rec.Interest : 50); } catch {}
                    });
                });
            } catch {}
        }

        // Remembers the woman brought into a stash-house interior for 45 minutes
        // so she can follow the player back outside.
        private static void RegisterStashCompanion(Ped partner, StashHouse house) {
            try {
                // Only one companion is remembered. A new registration replaces any earlier one.
                if (partner == null || house == null || !partner.Exists()) return;
                _registeredStashCompanionHandle = partner.Handle;
                _registeredStashCompanionHouseId = house.id;
                // 2,700,000 ms is 45 minutes of Game.GameTime.
                _registeredStashCompanionUntilMs = Game.GameTime + 2700000;
                try { OtbCrashTrail.Log("Charisma.stashCompanion", "house=" + house.id + " h=" + _registeredStashCompanionHandle); } catch {}
            } catch {}
        }

        /// <summary>
        /// Called when the player leaves a stash house: the registered companion
        /// is placed beside him outside, looks at him and is then forgotten.
        /// </summary>
        public static void MoveRegisteredStashCompanionOutside(StashHouse house) {
            try {
                if (house == null) return;
                // A handle of 0 means nothing is registered.
                if (_registeredStashCompanionHandle == 0) return;
                // Leaving a different stash house leaves the registration in place.
                if (_registeredStashCompanionHouseId != house.id) return;
                // An expired registration is dropped without moving her.
                if (Game.GameTime > _registeredStashCompanionUntilMs) {
                    ClearRegisteredStashCompanion();
                    return;
                }
                // The ped is resolved from the stored handle. If it no longer exists or has died,
                // the registration is cleared instead.
                Ped companion = Entity.FromHandle(_registeredStashCompanionHandle) as Ped;
                Ped pp = LSL.player?.Character;
                if (companion == null || !companion.Exists() || companion.IsDead || pp == null || !pp.Exists()) {
                    ClearRegisteredStashCompanion();
                    return;
                }
                Vector3 playerPos = pp.Position;
                Vector3 side = new Vector3(1f, 0f, 0f);
                try { side = pp.RightVector; } catch {}
                // She is placed 1.35 m to the player's right, ground-snapped, with his heading.
                Vector3 beside = GroundSnap(playerPos + side * 1.35f);
                try { companion.IsPersistent = true; } catch {}
                try { companion.BlockPermanentEvents = true; } catch {}
                try { companion.Task.ClearAllImmediately(); } catch {}
                try { companion.Position = beside; } catch {}
                try { companion.Heading = pp.Heading; } catch {}
                // Head tracking for 9000 ms plus a turn keep her facing the player after the move.
                try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, companion, pp, 9000, 2048, 3); } catch {}
                try { companion.Task.TurnTo(pp, -1); } catch {}
                // The registration is cleared after a successful move, so the same companion is
                // moved outside only once.
                ClearRegisteredStashCompanion();
                try { OtbCrashTrail.Log("Charisma.stashCompanionExit", "house=" + house.id); } catch {}
            } catch {}
        }

        /// <summary>
        /// Resets all three fields to their "none" values together; the handle check alone gates
        /// later use.
        /// </summary>
        private static void ClearRegisteredStashCompanion() {
            _registeredStashCompanionHandle = 0;
            _registeredStashCompanionHouseId = -1;
            _registeredStashCompanionUntilMs = 0;
        }

        // Prompt cue for her line as the screen fades to black.
        private static string BuildPrivateSceneCue(int interest, OtbCore.NpcRecord rec, bool atPlayerHome, bool atPlayerStashInterior, string zone) {
            try {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("The player and this adult NPC mutually agreed to go somewhere private.");
                sb.AppendLine("The screen is fading to black now. This is voice-only and private; do not narrate actions.");
                sb.AppendLine("Scene location: " + ScenePlaceLabel(atPlayerHome, atPlayerStashInterior, zone) + ".");
                // If the record or its Tier is null, the label falls back to TierFor of the
                // captured interest.
                string tier = rec == null ? TierFor(interest) : (rec.Tier ?? TierFor(interest));
                sb.AppendLine("Her current interest is " + interest + "/100, tier " + tier + ".");
                // The history and personality lines appear only when a record is available.
                if (rec != null) {
                    sb.AppendLine("Nights together with this player before/including this arc: " + rec.WentHomeWithCount + ".");
                    sb.AppendLine("Use her exact openness/materialism/mood/personality from the context. If she is not feeling it, do not fake warmth.");
                }
                sb.AppendLine("Say the one thing she would actually say in this fade-to-black moment. Specific, in-character, not generic.");
                return sb.ToString();
            } catch {
                // A fixed cue is returned on exception, so the scheduled speech call always
                // receives text.
                return "The screen is fading to black after a private consensual scene. Say one specific in-character line.";
            }
        }

        // Prompt cue for her morning-after line.
        private static string BuildMorningAfterSceneCue(int interest, OtbCore.NpcRecord rec, bool atPlayerHome, bool atPlayerStashInterior, string zone) {
            try {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("It is the next morning after the private consensual fade-to-black scene.");
                sb.AppendLine("The player and this NPC are now together at " + ScenePlaceLabel(atPlayerHome, atPlayerStashInterior, zone) + ".");
                // The same tier fallback as the fade cue. The interest passed in was captured
                // before the move.
                string tier = rec == null ? TierFor(interest) : (rec.Tier ?? TierFor(interest));
                sb.AppendLine("Her current interest is " + interest + "/100, tier " + tier + ".");
                if (rec != null) {
                    sb.AppendLine("Nights together with this player: " + rec.WentHomeWithCount + ".");
                    // Lifetime counters from the record, read when the cue is built before the
                    // time skip.
                    sb.AppendLine("Recent flirt attempts: " + rec.FlirtCount + ", rejections: " + rec.RejectionCount + ", gifts: " + rec.GiftCount + ".");
                    sb.AppendLine("Do not summarize the night like a narrator. Speak directly to him as this exact woman.");
                }
                sb.AppendLine("Give her real morning-after reaction: affectionate, impressed, playful, guarded, disappointed, clingy, awkward, jealous, or cold if that is how she would feel.");
                sb.AppendLine("No canned lines. No generic praise. One short voiced line that could only belong to this NPC.");
                return sb.ToString();
            } catch {
                // A fixed fallback cue, so the morning speech call always has text.
                return "It is the next morning after a private consensual scene. Say one specific in-character reaction.";
            }
        }

        private static string ScenePlaceLabel(bool atPlayerHome, bool atPlayerStashInterior, string zone) {
            // The stash interior is checked before atPlayerHome because both are true for a stash
            // night. A blank or whitespace zone gives "a private place".
            if (atPlayerStashInterior) return "the player's stash-house interior";
            if (atPlayerHome) return "the player's place";
            if (!string.IsNullOrWhiteSpace(zone)) return "her place in " + zone;
            return "a private place";
        }
    }
}
