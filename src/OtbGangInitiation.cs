using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// GTA-side ceremony for gang affiliation: the player gets jumped in by
    /// 4 members of the chosen faction.
    ///
    /// The screen fades out, the player is moved to the faction's back lot,
    /// 4 unarmed members spawn around him and fight him. If he drops the
    /// whole squad, or at least 2 of them after 60 seconds, he's officially in.
    /// If he dies or 90 seconds pass, the affiliation is revoked.
    ///
    /// Reward on success:
    ///   - Faction marked as initiated (no second beat-in).
    ///   - Tweet volley from faction OGs vouching for the new member.
    ///   - Rival factions hold a grudge and tweet back.
    ///   - Progress signal via PlayerProfile, then the save is persisted.
    ///
    /// Penalty on failure:
    ///   - Umbrella faction and set name are cleared.
    ///   - "YOU DIDN'T MAKE IT." message HUD, then the save is persisted.
    /// </summary>
    internal static class OtbGangInitiation
    {
        public static bool Enabled = true;

        /// <summary>
        /// This set is keyed by trimmed umbrella names, holds state in memory only, and is emptied
        /// by Wipe.
        /// </summary>
        private static readonly HashSet<string> _alreadyInitiated =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Pre-defined back-lot ceremony sites per faction.</summary>
        private static readonly Dictionary<string, Vector3> _spotsByFaction =
            new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase)
            {
                // Grove Street envelope – Grove Street back alley
                { "Families",         new Vector3(  88f, -1958f, 20f) },
                { "Grove Families",   new Vector3(  88f, -1958f, 20f) },
                { "Forum Families",   new Vector3(  88f, -1958f, 20f) },
                // Ballas envelope
                { "Ballas",           new Vector3( 109f, -1937f, 20f) },
                { "Front Yard Ballas",new Vector3( 109f, -1937f, 20f) },
                { "Kilo Tray Ballas", new Vector3( 109f, -1937f, 20f) },
                // Vagos envelope – East Side back yard
                { "Vagos",            new Vector3(1000f, -1875f, 30f) },
                { "East Side Vagos",  new Vector3(1000f, -1875f, 30f) },
                // Marabunte envelope
                { "Marabunte",        new Vector3( 850f, -1690f, 30f) },
                { "Marabunte Grande", new Vector3( 850f, -1690f, 30f) },
                // Aztec envelope
                { "Aztecas",          new Vector3(1150f, -1520f, 35f) },
                // Lost MC envelope
                { "Lost MC",          new Vector3(1980f, 3819f, 32f) },
                // Korean
                { "Korean",           new Vector3(-700f, -795f, 23f) },
                { "Kkangpae",         new Vector3(-700f, -795f, 23f) },
                // Armenian
                { "Armenian",         new Vector3(1090f, -350f, 68f) },
            };

        /// <summary>Fallback for factions with no explicit spot defined.
        /// Use the Grove envelope; cheap and zero-risk for the player.</summary>
        private static readonly Vector3 DEFAULT_SPOT = new Vector3(88f, -1958f, 20f);

        /// <summary>Model arrays per faction for the 4-member jump-in squad.</summary>
        private static readonly Dictionary<string, int[]> _modelsByFaction =
            new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "Families",   new[] { 1498487340, -1041188101, -686732133, 1118013318 } },
                { "Ballas",     new[] { 1606028407, 1032082801, 1983599238, -870126607 } },
                { "Vagos",      new[] { -619494093, 896413230, 1468537746, -592004567 } },
                { "Marabunte",  new[] { -2067159885, -1446995098 } },
                { "Lost MC",    new[] { -1230338610, -1852518909, -435998264 } },
                { "Korean",     new[] { 268536469, 281061242 } },
                { "Armenian",   new[] { -781039234, -1322317031 } },
            };

        /// <summary>
        /// This state is shared by TryStart, the scheduled spawn callback, OnTick and
        /// EndInitiation; only one ceremony runs at a time.
        /// </summary>
        private static bool _active = false;
        private static int _startedAtMs = 0;
        private static List<int> _memberHandles = new List<int>();
        private static string _activeFaction = "";

        /// <summary>Resets all initiation state, including the already-initiated factions.</summary>
        public static void Wipe()
        {
            try
            {
                // Wipe resets bookkeeping only and does not touch any members already spawned.
                _alreadyInitiated.Clear();
                _active = false;
                _startedAtMs = 0;
                _activeFaction = "";
                try { _memberHandles.Clear(); }
                catch { }
            }
            catch { }
        }

        /// <summary>Tries to start the initiation ceremony for a faction.
        /// Returns true if the ceremony started, false otherwise (disabled, already
        /// running, already initiated, or no player).</summary>
        public static bool TryStart(string umbrellaFaction, string setName)
        {
            if (!Enabled) return false;
            if (_active) return false;
            if (string.IsNullOrEmpty(umbrellaFaction)) return false;
            // The key is trimmed before lookups. HasBeenInitiated does not trim, so a padded name
            // there will not match.
            string key = umbrellaFaction.Trim();
            if (_alreadyInitiated.Contains(key))
            {
                try { UI.Notify("~y~Already initiated into " + key + ".~s~ No second beat-in."); }
                catch { }
                return false;
            }

            try
            {
                Vector3 spot;
                // Factions without a spot use DEFAULT_SPOT. This choice is independent of the
                // model fallback below, so a faction can get its own spot with Families models.
                if (!_spotsByFaction.TryGetValue(key, out spot))
                {
                    spot = DEFAULT_SPOT;
                }

                int[] modelPool;
                // A missing, null or empty pool falls back to the Families models, so modelPool is
                // never empty when the spawn loop indexes it.
                if (!_modelsByFaction.TryGetValue(key, out modelPool) || modelPool == null || modelPool.Length == 0)
                {
                    // default to Families for unknown factions – wearing the local hood
                    modelPool = _modelsByFaction["Families"];
                }

                Ped player = LSL.player?.Character;
                if (player == null) return false;

                // Brief countdown signal; HUD msg
                try { UI.Notify("~p~~h~You picked " + key + ".~s~ Time to get jumped in. They want to see what you got."); }
                catch { }

                // Fade the screen out to set the scene
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 1500); }
                catch { } // best-effort

                // _active is raised before the squad exists, so a second TryStart during the 2 s
                // delay is rejected. OnTick starts monitoring right away with an empty handle
                // list.
                _active = true;
                // The clock starts here, not when the squad appears. The 60 s and 90 s thresholds
                // include the 2 s delay and any model-loading waits.
                _startedAtMs = Environment.TickCount;
                _memberHandles.Clear();
                _activeFaction = key;

                // Spawn the squad 2s later, once the screen is dark.
                int playerHandle = player.Handle;
                // These locals are what the delayed callback captures. The static fields may be
                // reset by EndInitiation or Wipe before it runs.
                int[] modelsCopy = modelPool;
                Vector3 spotCopy = spot;
                string keyCopy = key;
                string setNameCopy = setName ?? "";
                OtbMainThread.ScheduleIn(2000, () =>
                {
                    try
                    {
                        // The player is re-resolved from the stored handle after the delay.
                        // Without that check, a player ped that vanished in the meantime would end
                        // the ceremony as a failure too late.
                        Ped pReLease = Entity.FromHandle(playerHandle) as Ped;
                        if (pReLease == null || !pReLease.Exists())
                        {
                            EndInitiation("noPlayer", false);
                            return;
                        }

                        // Move the player to the back-lot spot
                        try
                        {
                            // The leave-vehicle task is only issued; the position is set right
                            // after, without waiting for the exit to finish.
                            if (pReLease.IsInVehicle())
                                Function.Call(Hash.TASK_LEAVE_ANY_VEHICLE, pReLease, 0, 0);
                        } catch { }
                        try { pReLease.Position = spotCopy; } catch { }
                        try { pReLease.Heading = 0f; } catch { }

                        System.Random rnd = new System.Random();
                        int squadSize = 4;
                        for (int i = 0; i < squadSize; i++)
                        {
                            try
                            {
                                // Models are drawn with repetition. Pools of two or three entries
                                // will repeat within a squad of four.
                                int modelHash = modelsCopy[rnd.Next(modelsCopy.Length)];
                                try { Function.Call(Hash.REQUEST_MODEL, modelHash); } catch { }
                                int wait = 0;
                                // Each model gets at most 20 polls of 50 ms, about 1 s. A model
                                // still unloaded after that is skipped, so the squad can be
                                // smaller than four.
                                while (wait++ < 20 && !Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash))
                                {
                                    try { GTA.Script.Wait(50); } catch { }
                                }
                                if (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash)) continue;

                                // The angle is i*π/2, so the four members stand at 0°, 90°, 180°
                                // and 270°. At radius 2.5 their offsets are (2.5,0), (0,2.5),
                                // (-2.5,0) and (0,-2.5) around the spot.
                                float angle = (float)(i * Math.PI / 2);
                                Vector3 spawnPos = spotCopy + new Vector3(
                                    (float)Math.Cos(angle) * 2.5f,
                                    (float)Math.Sin(angle) * 2.5f,
                                    0f);
                                Ped m = World.CreatePed(new Model(modelHash), spawnPos, 0f);
                                if (m == null || !m.Exists()) continue;

                                // Persistence keeps the members from despawning mid-fight.
                                // BlockPermanentEvents keeps ambient reactions from overriding the
                                // combat task.
                                try { m.IsPersistent = true; m.BlockPermanentEvents = true; }
                                catch { }

                                // Strip every weapon so the beat-in stays hands only.
                                try
                                {
                                    // Every WeaponHash enum value is removed, not just what the
                                    // model carries, so default loadouts of any faction model are
                                    // covered.
                                    foreach (WeaponHash wh in Enum.GetValues(typeof(WeaponHash)))
                                    {
                                        if (wh == WeaponHash.Unarmed) continue;
                                        try { Function.Call(Hash.REMOVE_WEAPON_FROM_PED, m, (uint)wh); }
                                        catch { }
                                    }
                                }
                                catch { }

                                // Combat: max-aggression toward player
                                try
                                {
                                    Function.Call(Hash.TASK_COMBAT_PED, m, pReLease, 0, 16 /* CF_AGGRESSIVE */);
                                } catch { }

                                // Combat attributes and low accuracy
                                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m, 5, false); } catch { }
                                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m, 46, true /* ALWAYS_FIGHT */); } catch { }
                                try { Function.Call(Hash.SET_PED_ACCURACY, m, 5); } catch { }

                                _memberHandles.Add(m.Handle);
                            }
                            catch { }
                        }

                        // Fade back in on the squad
                        try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1500); } catch { }
                        try { UI.Notify("~r~JUMPED IN.~s~ Take the beating. Don't die. Don't run."); }
                        catch { }

                        try { OtbCrashTrail.Log("GangInit.start",
                            "faction=" + keyCopy + " members=" + _memberHandles.Count); }
                        catch { }
                    }
                    catch (Exception exStart)
                    {
                        try { OtbCrashTrail.Log("GangInit.start.ex", exStart.Message); }
                        catch { }
                        try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1000); }
                        catch { }
                        EndInitiation("startEx", false);
                    }
                });

                return true;
            }
            catch (Exception exOuter)
            {
                try { OtbCrashTrail.Log("GangInit.entry.ex", exOuter.Message); }
                catch { }
                return false;
            }
        }

        /// <summary>Per-tick monitor for the active jump-in. Checks the timer,
        /// the player's state and the squad, and evaluates outcomes.</summary>
        public static void OnTick()
        {
            if (!_active) return;
            try
            {
                int now = Environment.TickCount;
                // Environment.TickCount wraps to negative after about 24.8 days of uptime. The int
                // subtraction still gives the true elapsed time across the wrap: int.MaxValue-999
                // to int.MinValue+1000 gives 2000.
                int elapsedMs = now - _startedAtMs;

                Ped p = LSL.player?.Character;
                if (p == null || !p.Exists())
                {
                    EndInitiation("noPlayer", false);
                    return;
                }
                if (p.IsDead)
                {
                    EndInitiation("playerDied", false);
                    return;
                }

                // Did we put the squad in the dirt?
                int deadCount = 0;
                int aliveCount = 0;
                foreach (int mh in _memberHandles)
                {
                    Entity e = Entity.FromHandle(mh);
                    Ped mm = e as Ped;
                    if (mm != null && mm.Exists())
                    {
                        // A member below 30 health counts as down even if still alive. A handle
                        // that no longer resolves to an existing ped, such as a despawned member,
                        // also counts toward deadCount.
                        if (mm.IsDead || mm.Health < 30) deadCount++;
                        else aliveCount++;
                    }
                    else deadCount++;
                }

                // Dropped all of squad, or 2+ after 60s — success.
                if (_memberHandles.Count > 0 &&
                    (deadCount >= _memberHandles.Count || (elapsedMs > 60000 && deadCount >= 2)))
                {
                    EndInitiation("success", true);
                    return;
                }

                // 90s elapsed without dropping enough of the squad ends the ceremony.
                if (elapsedMs > 90000)
                {
                    // When any member spawned, 2+ downs after 60 s already succeeded above. So
                    // with a non-empty squad this branch is reached with deadCount below 2 and
                    // resolves as failure.
                    EndInitiation("timeout", deadCount >= 2);
                    return;
                }
            }
            catch (Exception exTick)
            {
                try { OtbCrashTrail.Log("GangInit.tick.ex", exTick.Message); }
                catch { }
                EndInitiation("tickEx", false);
            }
        }

        /// <summary>Cleans up the ceremony, applies the reward/penalty, and fires the
        /// matching tweets. After this, _active is false again.</summary>
        private static void EndInitiation(string reason, bool success)
        {
            try
            {
                try { OtbCrashTrail.Log("GangInit.end", "reason=" + reason + " success=" + success); }
                catch { }

                // Clean up squad — release surviving members so they don't loiter forever
                foreach (int mh in _memberHandles)
                {
                    Entity e = Entity.FromHandle(mh);
                    Ped m = e as Ped;
                    // Only living members are released back to the world; dead ones are left as
                    // they are.
                    if (m != null && m.Exists() && !m.IsDead)
                    {
                        try { m.Task.ClearAll(); } catch { }
                        try { m.BlockPermanentEvents = false; m.IsPersistent = false; } catch { }
                        try { m.MarkAsNoLongerNeeded(); } catch { }
                    }
                }

                // If _activeFaction is empty, neither branch runs; the ceremony just ends and
                // state resets.
                if (success && !string.IsNullOrEmpty(_activeFaction))
                {
                    // The set is case-insensitive, so a later TryStart for the same faction in any
                    // casing is refused.
                    _alreadyInitiated.Add(_activeFaction);
                    try { UI.Notify("~g~~h~YOU'RE IN.~s~ Officially " + _activeFaction + " now. Block knows your face."); }
                    catch { }

                    // Tweet volley — primary vouch from a faction OG handle,
                    // then 1-2 co-signs from the faction itself.
                    FireInitiationTweetVolley(_activeFaction);
                    try { NotifyRivalFactions(_activeFaction); } catch { }
                    try { OtbBlockBosses.MarkInitiated(_activeFaction); } catch { }

                    try { OtbPlayerProfile.NoteRobbery(); } catch { }

                    try { OtbPlayerProfile.NoteRobbery(); } catch { }
                    try { LSL.PersistRaldaLiaSave(); } catch { }
                }
                else if (!success && !string.IsNullOrEmpty(_activeFaction))
                {
                    // Failed — clear the umbrella affiliation. Player can try again later.
                    try
                    {
                        // Failure clears both the umbrella faction and the set name, even though
                        // only the umbrella faction keyed this ceremony.
                        OtbPlayerGang.PlayerUmbrellaFaction = "";
                        OtbPlayerGang.PlayerSetName = "";
                    }
                    catch { }
                    try { UI.Notify("~r~~h~YOU DIDN'T MAKE IT.~s~ Affiliation revoked. Try again when you're ready."); }
                    catch { }
                    try { LSL.PersistRaldaLiaSave(); } catch { }
                }
            }
            catch { }

            // This reset sits outside the try, so _active drops and the handles clear even if the
            // reward or penalty step throws.
            _active = false;
            _memberHandles.Clear();
            _activeFaction = "";
        }

        /// <summary>True while a jump-in is currently in progress.</summary>
        public static bool IsActive() { return _active; }

        /// <summary>True if the player has already been initiated into the faction.</summary>
        public static bool HasBeenInitiated(string faction)
        {
            // A null or empty faction is reported as not initiated rather than looked up.
            if (string.IsNullOrEmpty(faction)) return false;
            return _alreadyInitiated.Contains(faction);
        }

        /// <summary>Tweet vocabulary volley fired the moment the player beats in. Up to three
        /// staggered tweets: a primary "we put homie on" from a faction OG handle,
        /// then a co-sign and occasionally a 2nd co-sign from other faction handles.</summary>
        private static readonly string[] PRIMARY_VOUCH_LINES = new string[] {
            "just put a lil homie on the set. solid hand, real one.",
            "made it official tonight. one of us now. blood in.",
            "lil bro held it down. we put him on. don't try him.",
            "another solid one with us. y'all already know.",
            "got a new lil bro. he took the hands. official.",
            "verified tonight. that's family. handle accordingly.",
            "we put bro on the hood tonight. he earned it.",
            "lil homie walked in, walked out one of ours. respect."
        };

        private static readonly string[] COSIGN_LINES = new string[] {
            "fasho. I was there. dude held it down for real.",
            "co-sign. he official.",
            "y'all heard. that's family now.",
            "vouch. real one.",
            "verified by me too. don't disrespect.",
            "co-sign. he ate them hands and kept comin.",
            "ya boy stood on it. respect.",
            "I'll vouch. he held his."
        };

        private static readonly string[] ENEMY_RESPONSE_LINES = new string[] {
            "I see what they did. one more enemy on the list.",
            "another mark to add. duly noted.",
            "they keep recruitin. we keep clappin.",
            "noted. we got smoke for that whole side now.",
            "y'all heard. fresh meat on the other side.",
            "I peeped that. new face to remember.",
            "another reason to ride. that side already short."
        };

        /// <summary>Per-faction rival list. Every time the player beats into faction X,
        /// the listed rivals take a grudge hit and post a single response tweet
        /// 90–240 seconds later — only the most direct rivals of X.</summary>
        private static readonly Dictionary<string, string[]> _factionRivals = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Families",   new[] { "Ballas", "Vagos" } },
            { "Ballas",     new[] { "Families", "Vagos" } },
            { "Vagos",      new[] { "Ballas", "Families", "Marabunte" } },
            { "Marabunte",  new[] { "Vagos", "Aztecas" } },
            { "Aztecas",    new[] { "Marabunte", "Vagos" } },
            { "Lost MC",    new[] { "Marabunte" } },
        };

        private static void FireInitiationTweetVolley(string faction)
        {
            try
            {
                string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@you";
                System.Random rnd = new System.Random();

                // Tweet 1 from "OG" name of the faction
                string factionAlias = faction.ToLower().Replace(" ", "_");
                string primary = PRIMARY_VOUCH_LINES[rnd.Next(PRIMARY_VOUCH_LINES.Length)];
                // rnd.Next(100, 9999) yields 100 to 9998, giving handles like "@og_ballas_4521".
                string aliasHandle = "@og_" + factionAlias + "_" + rnd.Next(100, 9999).ToString();
                try { OtbTwitterFeed.Post(aliasHandle, "OG " + faction, primary, "Gang", "", "", true, false, ""); }
                catch { }

                // 60–180s later, post a co-sign from a faction OG.
                int cosignDelay = 60000 + rnd.Next(120000);
                string cosignBody = COSIGN_LINES[rnd.Next(COSIGN_LINES.Length)];
                string ogHandle = "@" + factionAlias + "_og_" + rnd.Next(100, 9999).ToString();
                // The co-sign is posted from a background task after the delay, not from the game
                // script thread.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await System.Threading.Tasks.Task.Delay(cosignDelay); }
                    catch { }
                    try { OtbTwitterFeed.Post(ogHandle, faction + " OG", cosignBody, "Gang", "", "", true, false, ""); }
                    catch { }
                });

                // 50% chance of a 2nd co-signer 180–300s after the primary
                if (rnd.Next(100) < 50)
                {
                    // 180000 + Next(120000) gives 180 to 300 s, so the second co-sign always lands
                    // at or after the latest first co-sign.
                    int secondDelay = 180000 + rnd.Next(120000);
                    string second = COSIGN_LINES[rnd.Next(COSIGN_LINES.Length)];
                    string ogHandle2 = "@solid_" + factionAlias + "_" + rnd.Next(100, 9999).ToString();
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try { await System.Threading.Tasks.Task.Delay(secondDelay); }
                        catch { }
                        try { OtbTwitterFeed.Post(ogHandle2, "Solid " + faction, second, "Gang", "", "", true, false, ""); }
                        catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("GangInit.tweetVolley.ex", ex.Message); }
                catch { }
            }
        }

        /// <summary>After a successful beat-in, lowers the grudge of every direct rival
        /// faction, schedules one response tweet from each, and tells the player
        /// which rivals are now on alert.</summary>
        private static void NotifyRivalFactions(string playerFaction)
        {
            try
            {
                string[] rivals;
                // Factions with no rival entry, such as Korean or Armenian, get no grudge change,
                // no rival tweets and no alert notice.
                if (!_factionRivals.TryGetValue(playerFaction, out rivals)) return;

                System.Random rnd = new System.Random();
                foreach (string rival in rivals)
                {
                    // Each direct rival takes the same -20 grudge step once per successful
                    // initiation.
                    try { OtbFactionGrudges.AdjustGrudge(rival, -20); }
                    catch { }

                    // 90000 + Next(150000) gives 90 to 240 s per rival, drawn separately for each
                    // rival.
                    int delay = 90000 + rnd.Next(150000);
                    string enemyHandle = "@" + rival.ToLower().Replace(" ", "_") + "_og_" + rnd.Next(100, 9999).ToString();
                    string enemyBody = ENEMY_RESPONSE_LINES[rnd.Next(ENEMY_RESPONSE_LINES.Length)];
                    // A per-iteration copy is captured for the delayed post, so each task keeps
                    // its own rival name.
                    string rivalCopy = rival;
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try { await System.Threading.Tasks.Task.Delay(delay); }
                        catch { }
                        try { OtbTwitterFeed.Post(enemyHandle, rivalCopy + " OG", enemyBody, "Gang", "", "", true, false, ""); }
                        catch { }
                    });
                }

                try
                {
                    UI.Notify("~r~Rivals on alert~s~ — " + string.Join(", ", rivals) + " now treat you on sight.");
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("GangInit.notifyRivals.ex", ex.Message); }
                catch { }
            }
        }

        public static string DiagSummary()
        {
            // A fallback of "?" keeps diagnostics from throwing.
            try { return "active=" + _active + " faction=" + _activeFaction + " inits=" + _alreadyInitiated.Count; }
            catch { return "?"; }
        }
    }
}
