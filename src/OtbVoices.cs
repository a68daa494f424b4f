using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// ElevenLabs voice roster.
    ///
    /// Each NPC gets a voice picked from a role-appropriate pool. Picking is
    /// deterministic by fingerprint hash so the same NPC always sounds the same.
    /// </summary>
    internal static class OtbVoices
    {
        // ---- Master roster ----

        private const string Adam = "pNInz6obpgDQGcFmaJgB";
        private const string Antoni = "ErXwobaYiN019PkySvjV";
        private const string Arnold = "VR6AewLTigWG4xSOukaG";
        private const string Bill = "pqHfZKP75CvOlQylNhV4";
        private const string Brian = "nPczCjzI2devNBz1zQrb";
        private const string Callum = "N2lVS1w4EtoT3dr4eOWO";
        private const string Charlie = "IKne3meq5aSn9XLyUdCD";
        private const string Chris = "iP95p4xoKVk53GoZ742B";
        private const string Clyde = "2EiwWnXFnvU5JabPnv8n";
        private const string Daniel = "onwK4e9ZLuTAKqWW03F9";
        private const string Dave = "CYw3kZ02Hs0563khs1Fj";
        private const string Drew = "29vD33N1CtxCmqQRPOHJ";
        private const string Eric = "cjVigY5qzO86Huf0OWal";
        private const string Ethan = "g5CIjZEefAph4nQFvHAz";
        private const string Fin = "D38z5RcWu1voky8WS1ja";
        private const string George = "JBFqnCBsd6RMkjVDRZzb";
        private const string Giovanni = "zcAOhNBS3c14rBihAFp1";
        private const string Harry = "SOYHLrjzK2X1ezoPC6cr";
        private const string James = "ZQe5CZNOzWyzPSCn5a3c";
        private const string Jeremy = "bVMeCyTHy58xNoL34h3p";
        private const string Joseph = "Zlb1dXrM653N07WRdFW3";
        private const string Josh = "TxGEqnHWrfWFTfGW9XjX";
        private const string Liam = "TX3LPaxmHKxFdv7VOQHJ";
        private const string Michael = "flq6f7yk4E4fJM5XTYuZ";
        private const string Patrick = "ODq5zmih8GrVes37Dizd";
        private const string Paul = "5Q0t7uMcjvnagumLfvZi";
        private const string Roger = "CwhRBWXzGAHq8TQ4Fs17";
        private const string Sam = "yoZ06aMxZJJ28mfd3POQ";
        private const string Thomas = "GBv7mTt0atIp3Br8iCZE";
        private const string Will = "bIHbv24MWmeRgasZH58o";

        // ==========================================================================
        // MIAMI 305 voice slots
        // ==========================================================================
        // These stay placeholder strings until real voice IDs are set.
        // Miami305IsConfigured() keeps every placeholder out of the picks until then.
        private const string Miami305_Placeholder = "MIAMI_VOICE_NOT_SET_YET";
        private const string Miami305_Cloned = "MIAMI_VOICE_NOT_SET_YET";

        // ==========================================================================
        // FEMALE ROSTER
        // ==========================================================================
        private const string Alice = "Xb7hH8MSUJpSbSDYk0k2";
        private const string Aria = "9BWtsMINqrJLrRacOk9x";
        private const string Charlotte = "XB0fDUnXU5powFXDhCwa";
        private const string Domi = "AZnzlk1XvdvUeBnXmlld";
        private const string Gigi = "jBpfuIE2acCO8z3wKNLl";
        private const string Glinda = "z9fAnlkpzviPz146aGWa";
        private const string Grace = "oWAxZDx7w5VEj9dCyTzz";
        private const string Jessica = "cgSgspJ2msm6clMCkdW9";
        private const string Jessie = "t0jbNlBVZ17f02VDIeMI";
        private const string Lily = "pFZP5JQG7iQjIQuC4Bku";
        private const string Matilda = "XrExE9yKIg1WjnnlVkGX";
        private const string Mimi = "zrHiDhphv9ZnVXBqCLjz";
        private const string Nicole = "piTKgcLEGmPE4e6mEKli";
        private const string Rachel = "21m00Tcm4TlvDq8ikWAM";
        private const string Sarah = "EXAVITQu4vr4xnSDxMaL";
        private const string Serena = "pMsXgVXv3BLzUgSXRplE";

        /// <summary>
        /// True only when real Miami 305 voice IDs have been provided (non-empty,
        /// not the "MIAMI_VOICE_NOT_SET_YET" sentinel, at least 15 characters).
        /// </summary>
        private static bool Miami305IsConfigured()
        {
            // All three checks read the single placeholder slot. Miami305_Male holds only that
            // value, so replacing it with a real ID of 15 or more characters enables the 305 pool
            // everywhere.
            return !string.IsNullOrEmpty(Miami305_Placeholder)
                && !string.Equals(Miami305_Placeholder, "MIAMI_VOICE_NOT_SET_YET", StringComparison.OrdinalIgnoreCase)
                && Miami305_Placeholder.Length >= 15;
        }

        /// <summary>
        /// True when the given voice ID belongs to the Miami 305 pool
        /// (always false while the pool is not configured).
        /// </summary>
        public static bool IsMiamiVoice(string voiceId)
        {
            if (string.IsNullOrEmpty(voiceId)) return false;
            // While unconfigured, no ID can match, not even the sentinel value stored in the pool.
            if (!Miami305IsConfigured()) return false;
            try
            {
                foreach (var v in Miami305_Male)
                    if (string.Equals(v, voiceId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        // ---- Public API ----

        /// <summary>
        /// Picks the voice for a ped: first by model name, then by the ped's
        /// classified role, and finally falls back to the given defaults.
        /// The pick within a pool is hashed off `fingerprint`.
        /// </summary>
        public static string PickVoiceForPed(Ped p, string fingerprint, string maleDefault, string femaleDefault, string globalDefault)
        {
            // A null ped skips both gender-based defaults.
            if (p == null) return globalDefault;
            try
            {
                bool female = false;
                // If the gender cannot be read, the ped is treated as male for every pool choice.
                try { female = p.Gender == Gender.Female; } catch { }

                // ============================================================
                // DIRECT MODEL-MATCH TIER (highest priority, runs FIRST)
                // ============================================================
                string modelName = "";
                try
                {
                    var m = p.Model;
                    string s = ((object)m).ToString();
                    if (s != null)
                    {
                        int colon = s.IndexOf(':');
                        // The text after the first colon is kept as the model name. If there is no
                        // colon, or the colon is the last character, the whole string is used. The
                        // result is lowercased because every pattern below is lowercase.
                        if (colon >= 0 && colon < s.Length - 1) s = s.Substring(colon + 1).Trim();
                        modelName = s.ToLowerInvariant();
                    }
                }
                catch { }

                // The model tier runs before the role tier, so a ped classified as a cop but
                // wearing a biker model still gets the biker pool.
                string[] matched = MatchModelToPool(modelName, female);

                if (matched != null && matched.Length > 0)
                {
                    return PickFromPool(matched, fingerprint);
                }

                // Role-aware tier.
                string label = "civilian";
                // A classifier failure or a null label falls back to "civilian", which still
                // reaches a civilian pool below.
                try { label = PremiumNightlife.ClassifyPed(p) ?? "civilian"; } catch { }

                string[] pool = SelectRolePool(p, label, female, modelName);
                if (pool != null && pool.Length > 0)
                {
                    return PickFromPool(pool, fingerprint);
                }

                // No pool matched. Fall back to the given defaults.
                if (female && !string.IsNullOrEmpty(femaleDefault)) return femaleDefault;
                if (!female && !string.IsNullOrEmpty(maleDefault)) return maleDefault;
                return globalDefault;
            }
            catch { return globalDefault; }
        }

        /// <summary>
        /// Direct model-name → voice-pool matching for faction and area model
        /// families, so those peds don't fall through to the generic civilian pool.
        ///
        /// Returns null when no pattern matches so the caller falls through
        /// to role-aware → civilian.
        /// </summary>
        private static String[] MatchModelToPool(string modelName, bool isFemale)
        {
            if (string.IsNullOrEmpty(modelName)) return null;
            try
            {
                // Lost MC members, bikers & Trampbeach → OUTLAW BIKER pool always,
                // even for women (the model is the model).
                if (modelName.Contains("lost_") || modelName.Contains("biker") || modelName.Contains("trampbeac"))
                {
                    return OutlawBiker_Male;
                }
                if (modelName.Contains("tramp"))
                {
                    return isFemale ? Junkie_Female : Junkie_Male;
                }
                if (modelName.Contains("mexgoon") || modelName.Contains("salv") ||
                    modelName.Contains("vagos"))
                {
                    // Mexican gang → LATINO FLAVOR
                    return isFemale ? LatinoFlavor_Female : LatinoFlavor_Male;
                }
                if (modelName.Contains("korboss") || modelName.Contains("korean") || modelName.Contains("chigoon"))
                {
                    // Korean gang → Asian mob
                    return AsianMob_Male;
                }
                if (modelName.Contains("armgoon"))
                {
                    // Armenian gang goons → GANG_MALE_BOSS
                    return GangMale_Boss;
                }
                // Construction / ranger / garbage / mechanic / dock worker
                if (modelName.Contains("constr") || modelName.Contains("ranger") ||
                    modelName.Contains("garbage") || modelName.Contains("mechan") ||
                    modelName.Contains("dockw"))
                {
                    return CivilianMale_Working;
                }
                // Miami 305 area models — male peds only, and only once the 305 pool is configured.
                if (!isFemale && Miami305IsConfigured() &&
                    (modelName.Contains("vespucci") || modelName.Contains("delperro") || modelName.Contains("del_perro") ||
                     modelName.Contains("yumber") || modelName.Contains("salton")))
                {
                    return Miami305_Male;
                }
                // Beach bum / hippy → HIPPY / YOUNG_HYPE
                if (modelName.Contains("beach") || modelName.Contains("hipy") || modelName.Contains("hippy"))
                {
                    if (!isFemale)
                    {
                        return Miami305IsConfigured() ? Miami305_Male : CivilianMale_YoungHype;
                    }
                    return CivilianFemale_YoungFlirty;
                }
                // Business / CEO / executive / lawyer / rich
                if (modelName.Contains("busi") || modelName.Contains("ceo") || modelName.Contains("exec") || modelName.Contains("lawyer") || modelName.Contains("rich"))
                {
                    return isFemale ? BougieFemale : BougieMale;
                }
                // Vinewood / downtown
                if (modelName.Contains("vinewood") || modelName.Contains("downtown") || modelName.Contains("rocoff"))
                {
                    return isFemale ? BougieFemale : BougieMale;
                }
                // Paleto / Sandy hillbilly → Outlaw Biker male (raspy country-rebel vibe)
                if (modelName.Contains("hillbilly") || modelName.Contains("paleto") || modelName.Contains("sandy") || modelName.Contains("country"))
                {
                    return OutlawBiker_Male;
                }
                // Junkie / druggie / dealer → JUNKIES
                if (modelName.Contains("junkie") || modelName.Contains("druggie") || modelName.Contains("dealer_01"))
                {
                    return isFemale ? Junkie_Female : Junkie_Male;
                }
                // Elderly / senior / geriatric
                if (modelName.Contains("old") || modelName.Contains("senior") || modelName.Contains("geriat"))
                {
                    return isFemale ? CivilianFemale_Old : CivilianMale_Old;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Role matching is case-insensitive, and a null role is treated as empty, which falls to
        /// the civilian default.
        /// </summary>
        private static string[] SelectRolePool(Ped p, string role, bool isFemale, string modelName)
        {
            // Pick the role pool. Unmapped roles fall back to a civilian pool.
            switch ((role ?? "").ToLowerInvariant())
            {
                case "cop":
                    return isFemale ? Authoritative_Female : Authoritative_Male;
                case "stripper":
                    return Stripper_Pool;
                case "hooker":
                    return Hooker_Pool;
                case "bartender":
                case "vendor":
                    return isFemale ? Vendor_Female : Vendor_Male;
                case "junkie":
                    return isFemale ? Junkie_Female : Junkie_Male;
                case "gang_member":
                    // Boss / OG / lieutenant models get the boss pool.
                    if (!isFemale && (modelName.Contains("boss") || modelName.Contains("og") || modelName.Contains("lieut")))
                    {
                        return GangMale_Boss;
                    }
                    return isFemale ? GangFemale_Hard : GangMale_Hard;
                case "gang":
                    return isFemale ? GangFemale_Hard : GangMale_Hard;
                case "civilian":
                default:
                    // Decide civilian subclass by ped handle.
                    int ck = System.Math.Abs(p != null ? p.Handle : 0) % 5;
                    if (isFemale)
                    {
                        if (ck == 0) return CivilianFemale_Old;
                        if (ck == 1) return CivilianFemale_Working;
                        return CivilianFemale_YoungFlirty;
                    }
                    else
                    {
                        if (ck == 0) return CivilianMale_Old;
                        if (ck == 1) return CivilianMale_Working;
                        return CivilianMale_YoungHype;
                    }
            }
        }

        private static string PickFromPool(string[] pool, string fingerprint)
        {
            // An empty string is returned for a missing pool. The caller checks for non-empty
            // pools first, so this is reached only by a direct call.
            if (pool == null || pool.Length == 0) return "";
            // Hash by fingerprint so the same NPC consistently lands on the
            // same voice across calls.
            int h = string.IsNullOrEmpty(fingerprint) ? 0 : StableHash(fingerprint);
            // Math.Abs throws OverflowException when h is int.MinValue. Inside PickVoiceForPed
            // that exception lands in the outer catch and returns globalDefault. Otherwise the
            // index is in [0, pool.Length). For example, fingerprint "ab" hashes to 25208, and
            // 25208 % 7 = 1, so a seven-voice pool gives its second entry.
            int idx = (System.Math.Abs(h)) % pool.Length;
            return pool[idx];
        }

        /// <summary>
        /// Per-archetype ElevenLabs voice_settings:
        ///   stability → similarity_boost → style → speed
        /// with a per-fingerprint deterministic jitter added on top
        /// (stability ±0.075, speed ±0.05, style ±0.04, similarity ±0.04),
        /// so the same NPC consistently gets the same delivery while
        /// different NPCs land on slightly different points.
        ///
        /// Only voice_settings are produced here, never a voice_id.
        /// </summary>
        public static Dictionary<string, object> VoiceSettingsFor(Ped p)
        {
            string label = "civilian";
            string fingerprint = "";
            try
            {
                label = PremiumNightlife.ClassifyPed(p) ?? "civilian";
                // The fingerprint stays empty if the record or its fingerprint is missing. The
                // empty value then feeds the shared jitter seed described below.
                OtbCore.NpcRecord __otbVsRec = OtbCore.GetOrCreateRecord(p);
                if (__otbVsRec != null) fingerprint = __otbVsRec.Fingerprint ?? "";
            }
            catch { }

            // Default (civilian) tuning.
            double stability = 0.40, similarityBoost = 0.70, style = 0.15, speed = 1.05;

            // These labels must stay in step with the cases in SelectRolePool. A label missing
            // here keeps the civilian tuning, even if it has its own voice pool.
            switch ((label ?? "").ToLowerInvariant())
            {
                case "cop":
                    // Measured, professional, authoritative.
                    stability = 0.65; similarityBoost = 0.75; style = 0.10; speed = 1.00;
                    break;
                case "stripper":
                    // Playful, high variance.
                    stability = 0.30; similarityBoost = 0.75; style = 0.25; speed = 1.00;
                    break;
                case "hooker":
                    stability = 0.35; similarityBoost = 0.70; style = 0.20; speed = 1.10;
                    break;
                case "gang_member":
                case "gang":
                    // Street / hard: lower stability, faster cadence.
                    stability = 0.30; similarityBoost = 0.70; style = 0.22; speed = 1.10;
                    break;
                case "junkie":
                    // Slightly broken, irregular cadence.
                    stability = 0.20; similarityBoost = 0.65; style = 0.30; speed = 1.15;
                    break;
                case "bartender":
                case "vendor":
                    // Friendly service voice.
                    stability = 0.50; similarityBoost = 0.70; style = 0.10; speed = 1.05;
                    break;
                case "civilian":
                default:
                    break;
            }

            // Miami 305 voices get their own tuning.
            try
            {
                OtbCore.NpcRecord __otbVsRec305 = OtbCore.GetOrCreateRecord(p);
                // When the assigned voice is a Miami 305 voice, the role tuning above is replaced
                // entirely before jitter is added. IsMiamiVoice returns false until the pool is
                // configured, so this branch is skipped for now.
                if (__otbVsRec305 != null && !string.IsNullOrEmpty(__otbVsRec305.AssignedVoiceId) && IsMiamiVoice(__otbVsRec305.AssignedVoiceId))
                {
                        stability = 0.32;
                        similarityBoost = 0.78;
                        style = 0.28;
                        speed = 1.12;
                }
            }
            catch { }

            // ---- Per-fingerprint jitter ----
            // Seeded on the stable per-NPC fingerprint so the same NPC gets the
            // same delivery across encounters; results are clamped afterwards.
            try
            {
                // The suffix keeps the jitter seed separate from the voice-pick hash of the bare
                // fingerprint. A ped with an empty fingerprint still hashes ":voice_jitter", so
                // all such peds share one jitter.
                int jSeed = StableHash(fingerprint + ":voice_jitter");
                System.Random jRand = new System.Random(jSeed);
                // The four NextDouble draws are consumed in a fixed order. Reordering or inserting
                // a draw shifts every NPC's deltas, even with the same seed.
                double stDelta  = (jRand.NextDouble() - 0.5) * 0.15;   // ±0.075
                double spDelta  = (jRand.NextDouble() - 0.5) * 0.10;   // ±0.05
                double styDelta = (jRand.NextDouble() - 0.5) * 0.08;   // ±0.04
                double siDelta  = (jRand.NextDouble() - 0.5) * 0.08;   // ±0.04
                // The clamps hold each value inside its allowed band after jitter. Junkie
                // stability 0.20 minus the full 0.075 gives 0.125, which stays above the 0.05
                // floor.
                stability       = System.Math.Max(0.05, System.Math.Min(0.95, stability       + stDelta));
                speed           = System.Math.Max(0.70, System.Math.Min(1.30, speed           + spDelta));
                style           = System.Math.Max(0.00, System.Math.Min(0.80, style           + styDelta));
                similarityBoost = System.Math.Max(0.20, System.Math.Min(0.95, similarityBoost + siDelta));
            }
            catch { }

            // The key names are the voice_settings field names sent to ElevenLabs. Every value is
            // a double.
            return new Dictionary<string, object>
            {
                { "stability", stability },
                { "similarity_boost", similarityBoost },
                { "style", style },
                { "speed", speed },
            };
        }

        private static int StableHash(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            unchecked
            {
                // Polynomial hash over UTF-16 chars, seed 23, multiplier 31, wrapping on overflow.
                // "ab" gives 23*31+97 = 810, then 810*31+98 = 25208. Changing the seed, the
                // multiplier or the char order reassigns every NPC's voice and jitter.
                int h = 23;
                foreach (char c in s)
                    h = h * 31 + c;
                return h;
            }
        }

        // ---- Voice tables ----

        // Male gang rough (MALE + HARD).
        private static readonly string[] GangMale_Hard = new[] {
            Sam, Clyde, Josh, Brian, Callum, Drew
        };

        // Male gang boss (HARD + MALE + AUTHORITATIVE).
        private static readonly string[] GangMale_Boss = new[] {
            Brian, Roger, Daniel, Joseph, Bill, Clyde, James
        };

        // Male civilian (MODERN, younger, hype).
        private static readonly string[] CivilianMale_YoungHype = new[] {
            Will, Chris, Eric, Antoni, Charlie, Adam, Liam
        };

        // Civilian working-class male.
        private static readonly string[] CivilianMale_Working = new[] {
            Adam, Antoni, Eric, Paul, Thomas, Drew, Bill
        };

        // Civilian older male.
        private static readonly string[] CivilianMale_Old = new[] {
            Bill, Brian, Daniel, George, Paul, Michael, Roger
        };

        // Anxious / nervous male.
        private static readonly string[] CivilianMale_Anxious = new[] {
            Harry, Ethan, Fin, Jeremy
        };

        // Cops / authority (CLASSIC + AUTHORITATIVE).
        private static readonly string[] Authoritative_Male = new[] {
            Roger, James, Bill, Brian, Daniel, Arnold, Liam
        };

        // Wealthy / elegant male.
        private static readonly string[] BougieMale = new[] {
            Drew, Joseph, Roger, Daniel, George, Dave, James
        };

        // Biker rough (raspy, gritty, country rebel).
        private static readonly string[] OutlawBiker_Male = new[] {
            Clyde, Fin, Sam, Arnold, Brian
        };

        // Latino influence.
        private static readonly string[] LatinoFlavor_Male = new[] {
            Giovanni, Antoni, Adam
        };

        // Asian mob.
        private static readonly string[] AsianMob_Male = new[] {
            Roger, Daniel, James, Joseph, Thomas
        };

        // Junkie / gritty male.
        private static readonly string[] Junkie_Male = new[] {
            Ethan, Harry, Fin, Jeremy
        };

        // Female gang or hard (HARD + FEMALE).
        private static readonly string[] GangFemale_Hard = new[] {
            Domi, Jessie, Mimi, Grace
        };

        // Civilian female flirty / youth.
        private static readonly string[] CivilianFemale_YoungFlirty = new[] {
            Jessica, Lily, Sarah, Charlotte, Gigi, Aria, Alice, Nicole
        };

        // Civilian working-class female.
        private static readonly string[] CivilianFemale_Working = new[] {
            Sarah, Aria, Rachel, Charlotte, Matilda, Serena, Grace
        };

        // Mature / older female.
        private static readonly string[] CivilianFemale_Old = new[] {
            Matilda, Rachel, Serena, Grace, Charlotte, Jessie
        };

        // Wealthy / elegant female.
        private static readonly string[] BougieFemale = new[] {
            Charlotte, Serena, Matilda, Alice, Sarah, Rachel
        };

        // Anxious / fragile female.
        private static readonly string[] CivilianFemale_Anxious = new[] {
            Glinda, Lily, Nicole, Gigi
        };

        // Latino female.
        private static readonly string[] LatinoFlavor_Female = new[] {
            Mimi, Sarah
        };

        // Authoritative female cops.
        private static readonly string[] Authoritative_Female = new[] {
            Domi, Rachel, Aria, Sarah, Charlotte
        };

        // Stripper archetype.
        private static readonly string[] Stripper_Pool = new[] {
            Jessica, Lily, Charlotte, Mimi, Gigi, Nicole, Sarah, Aria
        };

        // Hooker archetype.
        private static readonly string[] Hooker_Pool = new[] {
            Mimi, Jessie, Grace, Matilda, Domi
        };

        // Junkie female picks.
        private static readonly string[] Junkie_Female = new[] {
            Glinda, Lily, Jessie, Nicole
        };

        // Bartender / Vendor archetype: friendly service voices.
        private static readonly string[] Vendor_Male = new[] {
            Giovanni, Joseph, Eric, Thomas, Antoni, Drew
        };

        // Miami 305 pool; holds only the placeholder until real IDs are set.
        private static readonly string[] Miami305_Male = new[] {
            Miami305_Placeholder
        };

        private static readonly string[] Vendor_Female = new[] {
            Sarah, Charlotte, Rachel, Aria, Matilda
        };
    }
}
