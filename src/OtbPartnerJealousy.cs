/*
 * Tracks, per female NPC fingerprint, whether she has a partner and how he reacts once the
 * player's intimacy with her is discovered. GetOrRollPartner derives the partner from a hash of
 * the fingerprint and caches it. OnIntimateAct rolls discovery, and ApplyFindOut posts a message
 * and may schedule a retaliation time. OnTick spawns an armed ped when that time passes. When the
 * spawn dies or disappears, OnPedKilled rolls the woman's reaction, which BuildPromptBlock turns
 * into prompt text. All state lives in two static dictionaries that EnsureLoaded fills once from a
 * tab-separated file and Persist rewrites about once a minute from OnTick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Partner jealousy. Some female NPCs already have a bf/husband
    /// (deterministic per fingerprint). If the player has intimate contact and
    /// the chance lands, the partner FINDS OUT. Four response styles:
    ///   - Calm:        passive-aggressive DM, becomes cold.
    ///   - Confrontational: angry DM, may come to find the player.
    ///   - Crazy:       hunts the player down with a pistol. Killable.
    ///   - Manipulative: blackmail demand (chance to extract cash).
    ///
    /// Killing the partner reveals the female's REACTION to the player:
    ///   - Grateful (left her bf up)
    ///   - Devastated (loved him — now alone)
    ///   - Hateful (she wants the player dead too)
    ///   - Conflicted (some days she loved him, some she hated him)
    ///
    /// Each variation creates a DIFFERENT downstream game world per save.
    /// </summary>
    internal static class OtbPartnerJealousy
    {
        /// <summary>
        /// Master switch checked by GetOrRollPartner, OnIntimateAct, OnTick, OnPedKilled and
        /// BuildPromptBlock; when false they return null, empty text or nothing.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Persist writes these by name and EnsureLoaded parses them by name, so renaming a member
        /// makes saved rows fall back to None while renumbering does not; None means no reaction
        /// has been rolled yet.
        /// </summary>
        public enum ReactionStyle
        {
            None = 0,
            Grateful = 1,
            Devastated = 2,
            Hateful = 3,
            Conflicted = 4,
            Cold = 5,
        }

        /// <summary>
        /// Chosen once per partner from bits of the fingerprint hash; Calm is also the value an
        /// unparseable saved style falls back to.
        /// </summary>
        public enum JealousyStyle
        {
            Calm = 0,
            Confrontational = 1,
            Crazy = 2,
            Manipulative = 3,
        }

        /// <summary>
        /// None records are cached too, so a woman rolled as single is never rerolled.
        /// </summary>
        public enum PartnerKind
        {
            None = 0,
            Boyfriend = 1,
            Husband = 2,
            Polyamorous = 3,  // rare 5%
        }

        /// <summary>
        /// Mutable per-woman record whose flags only move forward: FoundOut, an optional scheduled
        /// time, RetaliationFired, then Killed with its Reaction, each guarded so it happens at
        /// most once.
        /// </summary>
        public sealed class Partner
        {
            public string FemaleFingerprint;
            public string PartnerVirtualFp;     // OTB string like NPC fingerprint
            public string PartnerName;
            public PartnerKind Kind;
            public JealousyStyle Style;
            // Set when partner finds out
            public bool FoundOut;
            /// <summary>
            /// Game.GameTime milliseconds at discovery, or 0 if the clock read failed.
            /// </summary>
            public int FoundOutAtGameTime;
            /// <summary>
            /// Set just before the spawn attempt, so a spawn that fails is not retried.
            /// </summary>
            public bool RetaliationFired;
            public int RetaliationFireAtGameTime;   // when the partner shows up after the calm-down delay
            // Set if partner killed
            public bool Killed;
            public int KilledAtGameTime;
            /// <summary>
            /// Ped handle of the retaliation spawn; stays 0 until a spawn yields a nonzero handle.
            /// </summary>
            public int SpawnedHandle;
            public ReactionStyle Reaction = ReactionStyle.None;
        }

        // Keyed by female fingerprint
        static readonly Dictionary<string, Partner> _byFemaleFp = new Dictionary<string, Partner>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse map from live retaliation ped handles to the woman's fingerprint, so a dead
        /// handle can be traced back to its Partner record; OnPedKilled removes entries as it
        /// resolves them.
        /// </summary>
        static readonly Dictionary<int, string> _spawnedHandleToFemaleFp = new Dictionary<int, string>();

        /// <summary>
        /// 24 first names here and 16 last names below are indexed by different shifts of the
        /// fingerprint hash, so the same woman always yields the same partner name.
        /// </summary>
        static readonly string[] BF_FIRST_NAMES = {
            "Marcus","Jamal","Tyrell","DeShawn","Curtis","Andre","Devon","Reggie",
            "Jerome","Kareem","Anthony","Lamar","Diego","Carlos","Miguel","Antonio",
            "Mike","Chris","Brandon","Trevon","Maurice","Darnell","Demetrius","Ronnie"
        };
        static readonly string[] BF_LAST_NAMES = {
            "Williams","Jones","Davis","Brown","Johnson","Miller","Garcia","Rodriguez",
            "Hernandez","Wilson","Thomas","Jackson","White","Harris","Martin","Robinson"
        };

        /// <summary>
        /// Milliseconds in one in-game day, 2,880,000, from which the retaliation window is cut.
        /// </summary>
        const int GAME_DAY_MS = 48 * 60 * 1000;
        const int RETALIATION_MIN_MS = GAME_DAY_MS / 12;
        /// <summary>
        /// Window is 240,000 to 720,000 ms; since Random.Next's bound is exclusive, scheduled
        /// delays fall in 240,000..719,999.
        /// </summary>
        const int RETALIATION_MAX_MS = GAME_DAY_MS / 4;

        /// <summary>
        /// Environment.TickCount at the last save; starting at 0 means the first OnTick saves as
        /// soon as the machine has been up over a minute, after EnsureLoaded has run.
        /// </summary>
        static int _lastPersistAtMs = 0;

        /// <summary>
        /// Deterministic roll: does this female have a partner, and what kind?
        /// 50% no partner / 30% boyfriend / 15% husband / 5% polyamorous.
        /// </summary>
        public static Partner GetOrRollPartner(Ped p)
        {
            if (!Enabled || p == null) return null;
            try
            {
                // Any failure reading gender counts as not female, and non-female peds get null
                // rather than a None record.
                try { if (p.Gender != Gender.Female) return null; } catch { return null; }
                string fp = "";
                try {
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                } catch { }
                // Without a fingerprint from OtbCore there is nothing stable to hash, so no
                // partner is rolled.
                if (string.IsNullOrEmpty(fp)) return null;
                Partner existing;
                // Cached records win, including ones EnsureLoaded restored, so state such as
                // FoundOut survives reloads and the hash is consulted only once per woman.
                if (_byFemaleFp.TryGetValue(fp, out existing)) return existing;
                int hash = StableHash(fp);
                // The absolute hash modulo 100 picks the kind: 0-49 None, 50-79 Boyfriend, 80-94
                // Husband, 95-99 Polyamorous; a roll of 63, for example, gives a boyfriend.
                int roll = Math.Abs(hash) % 100;
                PartnerKind kind = PartnerKind.None;
                if (roll < 50) kind = PartnerKind.None;
                else if (roll < 80) kind = PartnerKind.Boyfriend;
                else if (roll < 95) kind = PartnerKind.Husband;
                else kind = PartnerKind.Polyamorous;

                // Single women are cached as a None record with no name or style, which every
                // caller treats as having no partner.
                if (kind == PartnerKind.None)
                {
                    Partner none = new Partner { FemaleFingerprint = fp, Kind = PartnerKind.None };
                    _byFemaleFp[fp] = none;
                    return none;
                }

                // Roll jealousy style — bias chaotic
                int sRoll = Math.Abs(hash >> 7) % 100;
                JealousyStyle style;
                // Style split on sRoll: 0-39 Calm, 40-69 Confrontational, 70-89 Crazy, 90-99
                // Manipulative; shifting the hash by 7 draws on different bits than the kind roll.
                if (sRoll < 40) style = JealousyStyle.Calm;
                else if (sRoll < 70) style = JealousyStyle.Confrontational;
                else if (sRoll < 90) style = JealousyStyle.Crazy;
                else style = JealousyStyle.Manipulative;

                // Name indices are abs(hash>>12) % 24 and abs(hash>>18) % 16.
                int fi = Math.Abs(hash >> 12) % BF_FIRST_NAMES.Length;
                int li = Math.Abs(hash >> 18) % BF_LAST_NAMES.Length;
                string name = BF_FIRST_NAMES[fi] + " " + BF_LAST_NAMES[li];
                // PartnerVirtualFp is the absolute hash as eight hex digits, so it is also stable
                // per woman and later seeds the Manipulative demand.
                Partner part = new Partner
                {
                    FemaleFingerprint = fp,
                    PartnerVirtualFp = "partner_" + Math.Abs(hash).ToString("X8"),
                    PartnerName = name,
                    Kind = kind,
                    Style = style,
                };
                _byFemaleFp[fp] = part;
                return part;
            }
            catch { return null; }
        }

        /// <summary>
        /// Called when an intimate interaction (sex, make out, kiss, or any
        /// escalated proximity action) occurs between player and a female.
        /// Rolls whether the partner finds out this time. Higher chance for
        /// public acts.
        /// </summary>
        public static void OnIntimateAct(Ped player, Ped femalePartner, string actionTag, bool isPublic)
        {
            if (!Enabled) return;
            try
            {
                // Rolling here means the first intimate act with a woman also fixes whether she
                // has a partner.
                Partner p = GetOrRollPartner(femalePartner);
                if (p == null || p.Kind == PartnerKind.None) return;
                if (p.FoundOut) return; // already known

                // Bigger chance for stronger signals.
                int baseChance = isPublic ? 10 : 5;
                // Percent chance built additively: 5 private or 10 public, +8 for a husband, +50
                // if the tag contains leaked, +20 for the listed affectionate tags. A public kiss
                // with a husband gives 10+8+20 = 38, so rolls 0-37 trigger discovery.
                if (p.Kind == PartnerKind.Husband) baseChance += 8;
                if (actionTag != null && actionTag.Contains("leaked")) baseChance += 50;
                // Tags are matched exactly and case-sensitively; any unlisted tag gets no bonus.
                if (actionTag == "kiss" || actionTag == "make_out" || actionTag == "hold_hands" || actionTag == "cuddle" || actionTag == "danced_with" || actionTag == "slow_danced")
                    baseChance += 20;

                // The roll is 0-99, and a value below baseChance means discovery.
                int roll = new Random().Next(100);
                if (roll >= baseChance) return;

                // FoundOut is set before ApplyFindOut, so the message and any scheduling happen
                // once per partner even when later acts occur.
                p.FoundOut = true;
                p.FoundOutAtGameTime = SafeGameTime();
                ApplyFindOut(p);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PartnerJealousy.act.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Runs once per discovery. Only Confrontational (40% of the time) and Crazy (every time)
        /// set RetaliationFireAtGameTime; Calm and Manipulative leave it 0, which OnTick reads as
        /// never.
        /// </summary>
        static void ApplyFindOut(Partner p)
        {
            try
            {
                // Fallback handle for the message text when the feed has no player handle.
                string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@you";
                // Drop a DM from the partner containing the threat.
                switch (p.Style)
                {
                    case JealousyStyle.Calm:
                        string calmMsg = "found out " + playerHandle + " out here with mine. ain't even mad. she ain't mine no more.";
                        // The poster handle is the partner name lowercased, with spaces turned
                        // into underscores and prefixed with @.
                        try { OtbTwitterFeed.Post("@" + p.PartnerName.Replace(" ", "_").ToLowerInvariant(), p.PartnerName, calmMsg, "Civilian", "", "", /*dm*/ false, false, "", null, false, false); } catch { }
                        try { UI.Notify("~y~" + p.PartnerName + " (her " + p.Kind.ToString().ToLowerInvariant() + ") found out.~s~ He's done with her."); } catch { }
                        break;
                    case JealousyStyle.Confrontational:
                        string confMsg = playerHandle + " I see what you doin with mine. step off OR pull up.";
                        try { OtbTwitterFeed.Post("@" + p.PartnerName.Replace(" ", "_").ToLowerInvariant(), p.PartnerName, confMsg, "Civilian", "", "", /*dm*/ true, false, "", null, false, false); } catch { }
                        try { UI.Notify("~o~" + p.PartnerName + " just hit you up~s~ — he's pissed."); } catch { }
                        // Roll chance to actually come. Random delay so it doesn't ambush.
                        if (new Random().Next(100) < 40)
                        {
                            // Due time is now plus 240,000 ms plus Random.Next(480,000), so
                            // between 240,000 and 719,999 ms of game time later.
                            p.RetaliationFireAtGameTime = SafeGameTime() + (RETALIATION_MIN_MS + new Random().Next(RETALIATION_MAX_MS - RETALIATION_MIN_MS));
                        }
                        break;
                    case JealousyStyle.Crazy:
                        string crazyMsg = playerHandle + " a DEAD man. that's my whole life you playin with. I find you I'm killin you.";
                        try { OtbTwitterFeed.Post("@" + p.PartnerName.Replace(" ", "_").ToLowerInvariant(), p.PartnerName, crazyMsg, "Civilian", "", "", /*dm*/ true, false, "", null, false, false); } catch { }
                        try { UI.Notify("~r~" + p.PartnerName + " is OUT FOR BLOOD.~s~ He's pulling up."); } catch { }
                        // Crazy partners always retaliate.
                        p.RetaliationFireAtGameTime = SafeGameTime() + (RETALIATION_MIN_MS + new Random().Next(RETALIATION_MAX_MS - RETALIATION_MIN_MS));
                        break;
                    case JealousyStyle.Manipulative:
                        // Demand cash.
                        int demand = 500 + (Math.Abs(StableHash(p.PartnerVirtualFp)) % 2500);
                        // Demand starts at 500 plus the partner-fingerprint hash modulo 2500
                        // (500..2999) and is floored to hundreds here, giving 500..2900; a
                        // remainder of 1837 gives 2337, then 2300. The same partner always asks
                        // the same amount.
                        demand = (demand / 100) * 100;
                        try { UI.Notify("~o~Phone buzz~s~ — \"" + p.PartnerName + ": send me $" + demand + " or I tell everyone what you doin with mine.\""); } catch { }
                        break;
                }
                try { OtbCrashTrail.Log("PartnerJealousy.found_out", p.PartnerName + " style=" + p.Style.ToString()); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Per-tick: fire any past-due retaliation spawns, clean up dead spawns.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            // Loading happens on the first enabled tick, before any save below, so the file is
            // read before Persist can overwrite it.
            EnsureLoaded();
            try
            {
                int now = SafeGameTime();
                // Fire scheduled retaliations.
                foreach (Partner p in _byFemaleFp.Values)
                {
                    if (p.Kind == PartnerKind.None) continue;
                    // Each partner spawns at most once: RetaliationFired is set before the spawn
                    // and checked here, and killed partners are skipped.
                    if (!p.FoundOut || p.RetaliationFired || p.Killed) continue;
                    // 0 is the unscheduled sentinel left by Calm, Manipulative and the
                    // Confrontational partners whose 40% roll failed.
                    if (p.RetaliationFireAtGameTime == 0) continue;
                    // Loaded rows had their times clamped at load, so they come due at most
                    // 720,000 ms of game time after loading.
                    if (now < p.RetaliationFireAtGameTime) continue;
                    p.RetaliationFired = true;
                    // Spawn partner near player.
                    SpawnPartnerRevenge(p);
                }

                // Cleanup spawned handles whose ped died / removed.
                List<int> toRemove = new List<int>();
                // Handles are collected first and resolved after the loop because OnPedKilled
                // removes entries, which would break enumeration of the same dictionary.
                foreach (KeyValuePair<int, string> kv in _spawnedHandleToFemaleFp)
                {
                    try
                    {
                        Entity e = Entity.FromHandle(kv.Key);
                        // A ped that no longer exists is resolved as killed too, so a despawned
                        // partner still gets a reaction rolled.
                        if (e == null || !e.Exists()) { toRemove.Add(kv.Key); continue; }
                        if (e.IsDead) { toRemove.Add(kv.Key); continue; }
                    }
                    catch { toRemove.Add(kv.Key); }
                }
                foreach (int h in toRemove) OnPedKilled(h);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PartnerJealousy.tick.ex", ex.Message); } catch { } }

            // Saving runs on Environment.TickCount rather than game time; casting the difference
            // to unsigned keeps the 60,000 ms test correct when TickCount wraps negative.
            int sysT = Environment.TickCount;
            if (unchecked((uint)(sysT - _lastPersistAtMs)) > 60000u)
            {
                _lastPersistAtMs = sysT;
                try { Persist(); } catch { }
            }
        }

        /// <summary>Spawn an angry partner ped near the player. Crazy or normal model.</summary>
        static void SpawnPartnerRevenge(Partner p)
        {
            try
            {
                // With no live player ped the retaliation is dropped, and because RetaliationFired
                // is already set it is not rescheduled.
                Ped playerPed = LSL.player != null ? LSL.player.Character : null;
                if (playerPed == null || !playerPed.Exists()) return;

                // Spawn 25-45m away from player.
                Vector3 basePos = playerPed.Position;
                Random rng = new Random();
                // Random angle on a ring 25 to 45 m out at the player's height; an angle of 0 and
                // a distance of 30 put him 30 m along +X.
                double angle = rng.NextDouble() * Math.PI * 2.0;
                float dist = 25f + (float)(rng.NextDouble() * 20);
                Vector3 target = basePos + new Vector3((float)Math.Cos(angle) * dist, (float)Math.Sin(angle) * dist, 0f);
                try
                {
                    OutputArgument resultRef = new OutputArgument();
                    // Asks the game for a walkable point near the ring position; a zero result
                    // counts as failure and the raw ring point is kept.
                    Function.Call(Hash.GET_SAFE_COORD_FOR_PED, target.X, target.Y, target.Z, true, resultRef, 16);
                    Vector3 found = resultRef.GetResult<Vector3>();
                    if (found != Vector3.Zero) target = found;
                }
                catch { }

                // Pick model: crazy partners get heavier models; normal 'jealous BF' uses regular male.
                string[] crazyModels = { "g_m_y_ballaeast_01", "g_m_y_famca_01", "g_m_y_mexgoon_01", "a_m_y_stbla_01", "a_m_y_stbla_02", "a_m_y_eastsa_01" };
                string[] normalModels = { "a_m_y_business_01", "a_m_y_business_02", "a_m_y_business_03", "a_m_y_stbla_01", "a_m_y_genstreet_01", "a_m_y_eastsa_01" };
                // Crazy partners draw from the first pool and every other style from the second.
                string modelName = p.Style == JealousyStyle.Crazy ? crazyModels[new Random().Next(crazyModels.Length)] : normalModels[new Random().Next(normalModels.Length)];
                Model pm = new Model(modelName);
                pm.Request(800);
                int timeout = 0;
                // Polls up to 30 times with 20 ms waits, about 600 ms, before giving up;
                // Script.Wait pauses this script's tick meanwhile.
                while (!pm.IsLoaded && timeout < 30) { try { Script.Wait(20); } catch { } timeout++; }
                if (!pm.IsLoaded) { try { pm.MarkAsNoLongerNeeded(); } catch { } return; }

                Ped ped = World.CreatePed(pm, target, 0f);
                // The model can be released as soon as the ped exists.
                try { pm.MarkAsNoLongerNeeded(); } catch { }
                if (ped == null) return;
                // Kept persistent so the game's population cleanup does not remove him, which
                // OnTick would otherwise resolve as a kill.
                try { ped.IsPersistent = true; } catch { }
                try { OtbPedRealism.RandomizeOutfit(ped); } catch { }
                // Pistol, 200 rounds, equipped.
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, ped, 453432689, 200, false, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 46, true); } catch { }
                try { Function.Call(Hash.SET_PED_ACCURACY, ped, 45); } catch { }
                try { ped.Task.Combat(playerPed, (TaskCombatFlags)0, (TaskThreatResponseFlags)16); } catch { }

                int h = 0;
                try { h = ped.Handle; } catch { }
                // Only a nonzero handle is mapped, since OnPedKilled ignores handle 0.
                if (h != 0)
                {
                    p.SpawnedHandle = h;
                    _spawnedHandleToFemaleFp[h] = p.FemaleFingerprint;
                }
                try { UI.Notify("~r~" + p.PartnerName + " is here.~s~ Her " + p.Kind.ToString().ToLowerInvariant() + " is coming for you."); } catch { }
                try { OtbCrashTrail.Log("PartnerJealousy.spawned", p.PartnerName + " model=" + modelName); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PartnerJealousy.spawn.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Called when a script-spawned ped dies. If it was the partner,
        /// record the REACTION the female should have to the player.
        /// </summary>
        public static void OnPedKilled(int killedPedHandle)
        {
            // Handles missing from the reverse map are ignored, so callers may pass any death
            // here.
            if (!Enabled || killedPedHandle == 0) return;
            try
            {
                string femaleFp;
                if (!_spawnedHandleToFemaleFp.TryGetValue(killedPedHandle, out femaleFp)) return;
                Partner p;
                if (!_byFemaleFp.TryGetValue(femaleFp, out p)) return;
                if (p.Killed) return; // already resolved
                p.Killed = true;
                p.KilledAtGameTime = SafeGameTime();
                _spawnedHandleToFemaleFp.Remove(killedPedHandle);

                // Roll reaction based on relationship + jealousy style.
                Random r = new Random();
                int roll = r.Next(100);
                ReactionStyle reaction;
                // Style is checked before kind, so a Crazy husband uses this table: 35% Grateful,
                // 25% Conflicted, 20% Devastated, 12% Cold, 8% Hateful.
                if (p.Style == JealousyStyle.Crazy)
                {
                    // She often was scared of him.
                    if (roll < 35) reaction = ReactionStyle.Grateful;
                    else if (roll < 60) reaction = ReactionStyle.Conflicted;
                    else if (roll < 80) reaction = ReactionStyle.Devastated;
                    else if (roll < 92) reaction = ReactionStyle.Cold;
                    else reaction = ReactionStyle.Hateful;
                }
                else if (p.Kind == PartnerKind.Husband)
                {
                    // Non-crazy husbands: 45% Devastated, 30% Hateful, 13% Conflicted, 7%
                    // Grateful, 5% Cold.
                    if (roll < 45) reaction = ReactionStyle.Devastated;
                    else if (roll < 75) reaction = ReactionStyle.Hateful;
                    else if (roll < 88) reaction = ReactionStyle.Conflicted;
                    else if (roll < 95) reaction = ReactionStyle.Grateful;
                    else reaction = ReactionStyle.Cold;
                }
                else
                {
                    // Boyfriends and polyamorous partners alike: 25% Devastated, 25% Hateful, 20%
                    // Cold, 20% Conflicted, 10% Grateful; a roll of 62 gives Cold.
                    if (roll < 25) reaction = ReactionStyle.Devastated;
                    else if (roll < 50) reaction = ReactionStyle.Hateful;
                    else if (roll < 70) reaction = ReactionStyle.Cold;
                    else if (roll < 90) reaction = ReactionStyle.Conflicted;
                    else reaction = ReactionStyle.Grateful;
                }
                // Rolled once and stored, so it is saved and stays fixed for BuildPromptBlock.
                p.Reaction = reaction;
                try { OtbCrashTrail.Log("PartnerJealousy.partner_killed", p.PartnerName + " reaction=" + reaction.ToString()); } catch { }
                try { UI.Notify("~o~Her " + p.Kind.ToString().ToLowerInvariant() + " is dead.~s~ How she takes it is on her now."); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Append a reaction-style prompt block to a female's utterance prompt.
        /// Surfaces the partner state so she reacts (or doesn't) naturally in
        /// conversation. Mostly relevant once the partner is dead.
        /// </summary>
        public static string BuildPromptBlock(Ped femalePartner)
        {
            if (!Enabled || femalePartner == null) return "";
            try
            {
                // This also rolls and caches a partner for a woman not seen before.
                Partner p = GetOrRollPartner(femalePartner);
                if (p == null || p.Kind == PartnerKind.None) return "";
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Three exclusive states in priority order: dead partner, then discovered, then
                // still secret; the dead branch returns early so the found-out text never follows
                // it.
                if (p.Killed)
                {
                    sb.AppendLine();
                    sb.AppendLine("=== YOUR " + p.Kind.ToString().ToUpperInvariant() + " (" + p.PartnerName + ") IS DEAD ===");
                    sb.AppendLine("The player KILLED him. You feel about it: " + p.Reaction.ToString().ToUpperInvariant() + ".");
                    // None has no case, so a killed record with no rolled reaction gets only the
                    // two header lines.
                    switch (p.Reaction)
                    {
                        case ReactionStyle.Grateful:
                            sb.AppendLine("He was holding you down / abusing you. You're FREE. Whisper-thank the player.");
                            sb.AppendLine("'I couldn't have done that. You did what I needed.' Lean closer to the player.");
                            break;
                        case ReactionStyle.Devastated:
                            sb.AppendLine("You're CRUSHED. Cry. Mourn. You may want to be alone, or want to be held.");
                            sb.AppendLine("'You took everything from me. He was MINE.' Don't be flirty. Don't be light.");
                            break;
                        case ReactionStyle.Hateful:
                            sb.AppendLine("You HATE the player now. You want him DEAD. Verbal threats. Get him close, then attack.");
                            sb.AppendLine("'I'll kill you for what you did.' Action=attack as soon as you can.");
                            break;
                        case ReactionStyle.Conflicted:
                            sb.AppendLine("Mixed feelings. Part of you knew it had to end. Part hates the player. Wavers.");
                            sb.AppendLine("'I don't even know how to feel.' Cold one turn, sad the next.");
                            break;
                        case ReactionStyle.Cold:
                            sb.AppendLine("You barely cared about him anyway. Practical. 'It is what it is.' Move on fast.");
                            break;
                    }
                    return sb.ToString();
                }
                if (p.FoundOut)
                {
                    sb.AppendLine();
                    sb.AppendLine("=== YOUR " + p.Kind.ToString().ToUpperInvariant() + " (" + p.PartnerName + ") KNOWS ABOUT YOU AND HIM ===");
                    sb.AppendLine("He's a " + p.Style.ToString().ToLowerInvariant() + " type and just found out the player has been with you.");
                    sb.AppendLine("If he's CRAZY → he's coming to kill the player and you're scared / guilty / both.");
                    sb.AppendLine("If he's CONFRONTATIONAL → he's pissed but not violent yet. You're stressed.");
                    sb.AppendLine("If he's CALM → it's basically over with him. You may be relieved or sad.");
                    sb.AppendLine("If he's MANIPULATIVE → he's blackmailing the player. You feel terrible.");
                    sb.AppendLine("Bring it up early. Don't act normal — he just found out.");
                }
                else
                {
                    sb.AppendLine();
                    sb.AppendLine("=== YOU HAVE A " + p.Kind.ToString().ToUpperInvariant() + " (" + p.PartnerName + ") ===");
                    sb.AppendLine("He doesn't know about the player. Yet. This is a secret on YOUR shoulders.");
                    sb.AppendLine("If the player asks if you're single, the answer is COMPLICATED — depending on your");
                    sb.AppendLine("personality you might lie ('I'm single'), evade ('it's complicated'), or admit");
                    sb.AppendLine("('I got someone'). Don't bring him up unprompted unless conscience pushes you to.");
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        static bool _canonSubscribed = false;
        public static void EnsureCanonSubscribed()
        {
            if (_canonSubscribed) return;
            // The flag is set before subscribing, so subscription is attempted once per session
            // even if Subscribe throws.
            _canonSubscribed = true;
            try
            {
                // Runs on every canon fact. Only Kill facts start a scan, and the fact is not
                // matched to a handle, so every tracked spawn is checked for death or removal.
                OtbCanon.Subscribe(delegate(OtbCanon.Fact f)
                {
                    if (f == null) return;
                    if (f.Kind != OtbCanon.FactKind.Kill) return;
                    // Find which spawned handles just died. Walk list.
                    List<int> snap = new List<int>();
                    foreach (KeyValuePair<int, string> kv in _spawnedHandleToFemaleFp)
                    {
                        try
                        {
                            Entity e = Entity.FromHandle(kv.Key);
                            if (e == null || !e.Exists() || e.IsDead) snap.Add(kv.Key);
                        }
                        catch { snap.Add(kv.Key); }
                    }
                    // Resolved after the scan for the same reason as in OnTick: OnPedKilled edits
                    // the dictionary being walked.
                    foreach (int h in snap) OnPedKilled(h);
                });
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PartnerJealousy.canonSub.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// 32-bit FNV-1a with the standard offset basis and prime, fed one UTF-16 char per step
        /// rather than per byte. Unlike string.GetHashCode it depends only on the text, which keeps
        /// partner rolls identical across sessions.
        /// </summary>
        static int StableHash(string s)
        {
            // unchecked lets the multiply wrap instead of throwing.
            unchecked
            {
                int h = (int)2166136261;
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
                return h;
            }
        }

        /// <summary>
        /// Saves next to the file LSL.ResolveIniPath returns, falling back to a scripts folder and
        /// then to a bare file name in the working directory.
        /// </summary>
        static string FilePath
        {
            get
            {
                try
                {
                    string dir = "scripts";
                    try { dir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? dir; } catch { }
                    return Path.Combine(dir, "OtbPartnerJealousy.txt");
                }
                catch { return "OtbPartnerJealousy.txt"; }
            }
        }
        static bool _loaded = false;

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // Marked loaded before reading, so a bad or missing file is not retried and the
            // session goes on with whatever is in memory.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                string[] lines = File.ReadAllLines(FilePath);
                foreach (string ln in lines)
                {
                    // Skips blank and # lines, which covers the header Persist writes.
                    if (string.IsNullOrEmpty(ln) || ln.StartsWith("#")) continue;
                    string[] f = ln.Split('\t');
                    // Rows need the first ten tab fields; fields 11 and 12 are optional, so
                    // shorter rows still load with KilledAtGameTime 0 and Reaction None.
                    if (f.Length < 10) continue;
                    Partner p = new Partner();
                    p.FemaleFingerprint = f[0];
                    p.PartnerVirtualFp = f[1];
                    p.PartnerName = f[2];
                    // Failed parses leave each field at its default: Kind None, Style Calm, flags
                    // false, times 0.
                    Enum.TryParse<PartnerKind>(f[3], out p.Kind);
                    Enum.TryParse<JealousyStyle>(f[4], out p.Style);
                    bool.TryParse(f[5], out p.FoundOut);
                    int.TryParse(f[6], out p.FoundOutAtGameTime);
                    bool.TryParse(f[7], out p.RetaliationFired);
                    // With a saved 5,000,000 and the clock now at 100,000, the clamp below yields
                    // 820,000.
                    int.TryParse(f[8], out p.RetaliationFireAtGameTime);
                    // A fire time from an earlier session's clock is pulled in to the longest delay.
                    if (p.RetaliationFireAtGameTime != 0) p.RetaliationFireAtGameTime = Math.Min(p.RetaliationFireAtGameTime, SafeGameTime() + RETALIATION_MAX_MS);
                    bool.TryParse(f[9], out p.Killed);
                    if (f.Length >= 11) int.TryParse(f[10], out p.KilledAtGameTime);
                    if (f.Length >= 12) Enum.TryParse<ReactionStyle>(f[11], out p.Reaction);
                    // Rows replace any entry already rolled in memory under the same fingerprint,
                    // compared case-insensitively.
                    _byFemaleFp[p.FemaleFingerprint] = p;
                }
            }
            catch { }
        }

        public static void Persist()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The header starts with #, so EnsureLoaded skips it.
                sb.AppendLine("# OtbPartnerJealousy snapshot " + DateTime.Now.ToString());
                foreach (Partner p in _byFemaleFp.Values)
                {
                    // One row per record, in the field order EnsureLoaded reads; enums and bools
                    // are written as names and True/False, which the TryParse calls accept.
                    sb.Append(p.FemaleFingerprint).Append('\t')
                      .Append(p.PartnerVirtualFp ?? "").Append('\t')
                      .Append(p.PartnerName ?? "").Append('\t')
                      .Append(p.Kind).Append('\t')
                      .Append(p.Style).Append('\t')
                      .Append(p.FoundOut).Append('\t')
                      .Append(p.FoundOutAtGameTime).Append('\t')
                      .Append(p.RetaliationFired).Append('\t')
                      .Append(p.RetaliationFireAtGameTime).Append('\t')
                      .Append(p.Killed).Append('\t')
                      .Append(p.KilledAtGameTime).Append('\t')
                      .AppendLine(p.Reaction.ToString());
                }
                // The whole file is rewritten each time from the in-memory dictionary.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when the game clock can't be read, the same value that marks a retaliation as
        /// unscheduled.
        /// </summary>
        static int SafeGameTime()
        {
            try { return Game.GameTime; } catch { return 0; }
        }

        public static string DiagSummary()
        {
            try
            {
                int withPartner = 0, found = 0, killed = 0;
                foreach (Partner p in _byFemaleFp.Values)
                {
                    // The found and killed counts below cover every record regardless of kind.
                    if (p.Kind != PartnerKind.None) withPartner++;
                    if (p.FoundOut) found++;
                    if (p.Killed) killed++;
                }
                return "tracked=" + _byFemaleFp.Count.ToString() + " w/partner=" + withPartner.ToString() + " found=" + found.ToString() + " killed=" + killed.ToString();
            }
            catch { return "?"; }
        }
    }
}
