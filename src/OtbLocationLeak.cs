using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
namespace RaldaLia
{
    /// <summary>
    /// HOOD TWITTER LOCATION LEAK SYSTEM.
    ///
    /// WHAT THIS DOES
    /// 1. PLAYER-LEAK PIPE: when the player's tweet carries a photo marker
    ///    or names a location, roll a grudge-scaled chance for the opp
    ///    faction holding the biggest grudge to tweet back and send a
    ///    street-justice squad.
    /// 2. NPC-BAIT SPAWNER: every 6-12 real minutes, pick an opp faction
    ///    (highest grudge, else random) and spawn 2-4 gang peds in its home
    ///    zone with a red blip and a "come find out" tweet. They walk toward
    ///    the player once he is within 55m and fight inside 30m or when hit.
    ///    Despawns after 5 real minutes.
    /// </summary>
    internal static class OtbLocationLeak
    {
        /// <summary>
        /// Checked at the top of both public entry points; turning it off stops new leaks and new
        /// bait, and also freezes an active bait until it is turned back on.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Starts only after a leak roll succeeds. Tweets that fail the roll do not reset it.
        /// </summary>
        private const int LEAK_COOLDOWN_MS = 90 * 1000;
        /// <summary>
        /// Zero lets the first tweet through once TickCount is 90s past zero. Right after a
        /// TickCount wrap, the subtraction still gives the correct elapsed time.
        /// </summary>
        private static int _lastLeakAtMs = 0;

        // ── NPC-bait timing ──
        //
        // Engine: when _activeBait == null and now >= _nextBaitAtMs, try to
        // spawn a bait squad in an opp faction's home zone. The squad posts a
        // tweet right away. After 5 real-time minutes the bait despawns.

        private const int BAIT_INTERVAL_MIN_MS = 6 * 60 * 1000;
        /// <summary>
        /// Random.Next treats this upper bound as exclusive, so the gap is 6 minutes up to just
        /// under 12.
        /// </summary>
        private const int BAIT_INTERVAL_MAX_MS = 12 * 60 * 1000;
        private static int _nextBaitAtMs = 0;

        // First-spawn delay after init — don't surprise the player the moment
        // the mod loads. Gives the world ~4 min to settle.
        private static int _initAtMs = 0;
        /// <summary>
        /// Counted from the first OnTick, not from mod load.
        /// </summary>
        private const int FIRST_BAIT_DELAY_MS = 4 * 60 * 1000;

        /// <summary>
        /// Only one bait exists at a time. A non-null _activeBait blocks all new spawns until
        /// DespawnBait clears it.
        /// </summary>
        private sealed class ActiveBait
        {
            public Vector3 SpawnPos;
            public int    SpawnedAtMs;
            /// <summary>
            /// Fixed at spawn, so engaging the squad does not extend its lifetime.
            /// </summary>
            public int    DespawnAtMs;   // 5 real min from spawn
            /// <summary>
            /// Zero means no blip was created, and DespawnBait skips deleting it.
            /// </summary>
            public int    BlipHandle;
            public List<int> PedHandles = new List<int>();
            public string OppFaction    = "";
            /// <summary>
            /// Once set, engagement checks stop for the rest of the bait's life, so combat tasks
            /// are issued only once.
            /// </summary>
            public bool   PlayerEngaged = false;
            /// <summary>
            /// Makes the walk-toward tasks fire only once. Engagement can still happen after this
            /// is set.
            /// </summary>
            public bool   Advancing     = false;
        }
        /// <summary>
        /// Entries in _modelsByFaction and _baitZonesByFaction use OrdinalIgnoreCase, so callers
        /// may pass any casing of a faction name.
        /// </summary>
        private static ActiveBait _activeBait = null;

        /// <summary>
        /// Shared by all rolls here. It is only used from the script thread.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount);

        // ── Gang model pools per opp faction ──
        private static readonly Dictionary<string, string[]> _modelsByFaction =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "Ballas",    new[] { "g_m_y_ballasout_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01" } },
                { "Families",  new[] { "g_m_y_famca_01",     "g_m_y_famdnf_01", "g_m_y_famfor_01" } },
                { "Vagos",     new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" } },
                { "Lost MC",   new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" } },
                { "Marabunta", new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" } },
            };

        // ── Bait spawn zones — opp faction heartland centers ──
        private static readonly Dictionary<string, string[]> _baitZonesByFaction =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "Ballas",    new[] { "Chamberlain Hills", "Strawberry", "Davis" } },
                { "Families",  new[] { "Davis",             "Forum Drive", "Strawberry" } },
                { "Vagos",     new[] { "Rancho",            "El Burro Heights" } },
                { "Lost MC",   new[] { "Sandy Shores",      "Stab City", "Grapeseed" } },
                { "Marabunta", new[] { "Mission Row",       "Cypress Flats" } },
            };

        // =====================================================================
        // PUBLIC ENTRY POINTS
        // =====================================================================

        /// <summary>
        /// Decides whether the player's tweet gave away their location; if so
        /// rolls a grudge-scaled chance to fire the opp retaliation pipeline.
        /// </summary>
        public static void OnPlayerTweet(string body, object tweetObj)
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // The subtraction stays correct across an Environment.TickCount wrap, where a
                // direct comparison of times would not.
                if (_lastLeakAtMs != 0 && now - _lastLeakAtMs < LEAK_COOLDOWN_MS) return;

                // Looks for the photo marker in two encodings: the raw literal here, and the emoji
                // below. Either one counts.
                bool hasPhoto = !string.IsNullOrEmpty(body) && body.IndexOf("[ð\u009F\u0093·", StringComparison.Ordinal) >= 0;
                // body can be null here, so this check guards it again before calling Contains.
                if (!hasPhoto) hasPhoto = body != null && body.Contains("📷");
                bool mentionsLoc = ContainsLocationTell(body);
                if (!hasPhoto && !mentionsLoc) return;

                string bestOpp = PickHighestGrudgeOpp();
                // PickHighestGrudgeOpp returns empty when every grudge is zero or less. In that
                // case a random faction is picked instead.
                if (string.IsNullOrEmpty(bestOpp)) bestOpp = RandomOppFaction();
                int chance = ChanceFromGrudge(bestOpp, hasPhoto, mentionsLoc);
                // chance is between 18 and 85, so Next(100) < chance fires with chance% odds.
                if (_rng.Next(100) >= chance) return;

                // The cooldown starts before the squad spawn, so a failed spawn still uses up the
                // next 90 seconds.
                _lastLeakAtMs = now;
                FirePlayerLeakResponse(bestOpp, hasPhoto);
            }
            catch { }
        }

        /// <summary>
        /// Drives both the bait-spawn cadence and the active bait lifecycle.
        /// Cheap when idle.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                if (_initAtMs == 0)
                {
                    _initAtMs = now;
                    _nextBaitAtMs = now + FIRST_BAIT_DELAY_MS;
                }

                // Active bait — update engage/despawn state.
                if (_activeBait != null)
                {
                    // Runs every tick until expiry, even after the player has engaged.
                    CheckBaitEngagement();
                    if (now >= _activeBait.DespawnAtMs)
                    {
                        DespawnBait("expired");
                    }
                    // No new spawn is scheduled while a bait is active. _nextBaitAtMs may already
                    // be in the past, so the next spawn can happen right after this bait despawns.
                    return;
                }

                // Spawn-cadence gate.
                if (now < _nextBaitAtMs) return;
                // The next spawn is scheduled before the attempt. Early returns in TrySpawnBait
                // therefore wait a full interval, except when every ped fails, which shortens the
                // wait to 15s.
                _nextBaitAtMs = now + _rng.Next(BAIT_INTERVAL_MIN_MS, BAIT_INTERVAL_MAX_MS);

                TrySpawnBait();
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("LocLeak.tick.ex", ex.Message); } catch { } }
        }

        // =====================================================================
        // PLAYER-LEAK PIPE
        // =====================================================================

        private static void FirePlayerLeakResponse(string oppFaction, bool hasPhoto)
        {
            try
            {
                // Rival's coded response — a public "I know where that is, pull up" tweet.
                string rivalHandle = "@" + oppFaction.ToLowerInvariant().Replace(" ", "_") + "_og_" + _rng.Next(100, 9999).ToString();
                // Falls back to a placeholder handle if the player has no handle yet.
                string who = OtbTwitterFeed.PlayerHandle ?? "@you";
                string[] variants = hasPhoto
                    ? new[] { "I know where dat photo at " + who + ". slidin.",
                              who + " just gave us the addy with that pic lmao. otw.",
                              "thanks for the screenshot fool " + who + ". outside in 3.",
                              "we know that block " + who + ". pull up time." }
                    : new[] { who + " just told on himself. movin.",
                              "addy located. " + who + " on watch.",
                              who + " runnin his mouth, time to shut it." };
                string rivalBody = variants[_rng.Next(variants.Length)];
                // The tweet goes out before the squad spawn is attempted, so it appears even if no
                // squad spawns.
                try { OtbTwitterFeed.Post(rivalHandle, rivalHandle.TrimStart('@'), rivalBody, "GangYN", oppFaction, "", true, false, ""); } catch { }

                // ACTUAL world effect — opps locate the player and send a response squad.
                bool spawned = OtbStreetJustice.ForceSpawnNow(oppFaction, "leaked your location on social media");

                try { OtbCrashTrail.Log("LocLeak.player.fired", "faction=" + oppFaction + " photo=" + hasPhoto + " spawn=" + spawned); } catch { }
                // The notice shows only when a squad was actually spawned, so the player is never
                // warned about an attack that isn't coming.
                if (spawned)
                {
                    try { UI.Notify("~r~Opps got your location.~s~ Squad sliding on you NOW."); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Example: photo plus location with grudge 50 gives 18+30+15+35 = 98, capped to 85. With
        /// no photo, location only and grudge 0, it is 33.
        /// </summary>
        private static int ChanceFromGrudge(string oppFaction, bool hasPhoto, bool mentionsLoc)
        {
            try
            {
                int baseChance = 18;
                if (hasPhoto)    baseChance += 30;
                if (mentionsLoc) baseChance += 15;
                int grudge = 0;
                try { grudge = OtbFactionGrudges.GetGrudge(oppFaction); } catch { }
                // A negative grudge lowers the chance.
                baseChance += Math.Min(35, grudge); // grudge adds to chance, capped at +35
                return Math.Min(85, baseChance);
            }
            catch { return 25; }
        }

        /// <summary>
        /// Plain substring matching, so short cues like "at the", "trap" and "spot" match inside
        /// ordinary sentences. Most tweets with those words count as a location tell.
        /// </summary>
        private static bool ContainsLocationTell(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            string lower = body.ToLowerInvariant();
            // Beat-block names + "spot" / "at the X" markers → location burn.
            string[] cues = new[] {
                "davis", "chamberlain", "strawberry", "forum", "rancho", "vinewood", "del perro",
                "vespucci", "sandy shores", "paleto", "grove", "ballas hood", "famfor", "trap",
                "spot", "the block", "on the corner", "right here at", "at the", "near the",
                "outside the", "by the"
            };
            foreach (string c in cues) if (lower.Contains(c)) return true;
            return false;
        }

        // =====================================================================
        // NPC-BAIT SPAWNER
        // =====================================================================

        private static void TrySpawnBait()
        {
            try
            {
                Ped player = LSL.player?.Character;
                // No spawn while the player is dead or missing. The interval has already been
                // rolled, so the next try comes after that full interval.
                if (player == null || !player.Exists() || player.IsDead) return;

                string bestOpp = PickHighestGrudgeOpp();
                if (string.IsNullOrEmpty(bestOpp)) bestOpp = RandomOppFaction();

                // Spawn inside the opp faction's home zone.
                Vector3 spawnPos = PickBaitSpawnInZone(bestOpp);
                // Vector3.Zero is the error sentinel from PickBaitSpawnInZone.
                if (spawnPos == Vector3.Zero) return;
                // Don't spawn on top of the player.
                if (spawnPos.DistanceTo(player.Position) < 60f) return;

                // Pick squad composition — 2-4 peds, mix of pistol + bat.
                if (!_modelsByFaction.TryGetValue(bestOpp, out string[] models) || models.Length == 0) return;

                // Despawn time is 5 minutes from creation, and the game timer plays no part in it.
                var bait = new ActiveBait
                {
                    OppFaction  = bestOpp,
                    SpawnPos    = spawnPos,
                    SpawnedAtMs = Environment.TickCount,
                    DespawnAtMs = Environment.TickCount + (5 * 60 * 1000),
                };

                // Only peds that actually exist count; no tweet or blip without them.
                _activeBait = bait;
                int squadSize = 2 + _rng.Next(3); // 2-4
                // Each ped is offset up to ±3m in X and Y from spawnPos, at the same Z.
                for (int i = 0; i < squadSize; i++)
                {
                    string model = models[_rng.Next(models.Length)];
                    Vector3 p = new Vector3(
                        spawnPos.X + (float)((_rng.NextDouble() - 0.5) * 6.0),
                        spawnPos.Y + (float)((_rng.NextDouble() - 0.5) * 6.0),
                        spawnPos.Z);
                    Ped op = SpawnOpp(model, p);
                    // SpawnOpp returns null for models that are not streamed in yet, so the squad
                    // can end up smaller than squadSize.
                    if (op != null) bait.PedHandles.Add(op.Handle);
                }

                // The request made in SpawnOpp can finish by the time of the retry.
                if (bait.PedHandles.Count == 0)
                {
                    // Every model in the pool failed to load. Short-backoff retry
                    // so the next roll re-picks a fresh model instead of ratholing
                    // on the same one.
                    _activeBait = null;
                    _nextBaitAtMs = Environment.TickCount + 15_000;
                    try { OtbCrashTrail.Log("LocLeak.bait.modelPending", bestOpp); } catch { }
                    return;
                }

                // Blip only attaches once at least one bait ped actually exists.
                try
                {
                    // The blip marks the squad's spawn point and does not move with the peds.
                    var blip = World.CreateBlip(spawnPos);
                    if (blip != null)
                    {
                        // Sprite number 84 is used as given.
                        blip.Sprite = (BlipSprite)84;
                        blip.Color  = BlipColor.Red;
                        blip.Scale  = 0.9f;
                        blip.IsShortRange = true;
                        blip.Name = bestOpp + " posted up";
                        bait.BlipHandle = blip.Handle;
                    }
                }
                catch { }

                // Also set before the spawn loop, so SpawnOpp tags peds with this bait's
                // faction; it is cleared there again if no ped exists.
                _activeBait = bait;

                // Tweet from the bait faction — "come find out".
                string oppHandle = "@" + bestOpp.ToLowerInvariant().Replace(" ", "_") + "_og_" + _rng.Next(100, 9999).ToString();
                string[] phrases = new[] {
                    "posted at the " + ZoneShortLabel(bestOpp) + " spot. any opps wanna pull up?",
                    "out here on " + ZoneShortLabel(bestOpp) + ". come find out.",
                    "we slidin in " + ZoneShortLabel(bestOpp) + " right now. show your face.",
                    "anybody got smoke? we at the " + ZoneShortLabel(bestOpp) + " spot.",
                    "outside in " + ZoneShortLabel(bestOpp) + ". don't be no bitch." };
                string body = phrases[_rng.Next(phrases.Length)];
                try { OtbTwitterFeed.Post(oppHandle, oppHandle.TrimStart('@'), body, "GangYN", bestOpp, "", true, false, ""); } catch { }

                try { UI.Notify("~r~" + bestOpp + "~s~ posted up and leaked their spot — red blip on the map. Slide on them or let it ride; they bounce in 5 minutes."); }
                catch { }

                try { OtbCrashTrail.Log("LocLeak.bait.spawned", "faction=" + bestOpp + " peds=" + bait.PedHandles.Count + " pos=" + spawnPos.X.ToString("F0") + "," + spawnPos.Y.ToString("F0")); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("LocLeak.bait.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Engagement is measured from SpawnPos, not from the peds' current positions, so it stays
        /// fixed even while they walk toward the player.
        /// </summary>
        private static void CheckBaitEngagement()
        {
            try
            {
                // Once engaged, this returns early each tick, so combat tasks are not reissued.
                if (_activeBait == null || _activeBait.PlayerEngaged) return;
                Ped player = LSL.player?.Character;
                if (player == null) return;
                // player.Exists is not checked here. Any exception falls through to the outer
                // catch.
                float dist = player.Position.DistanceTo(_activeBait.SpawnPos);

                // Did the player shoot/hit one of the bait peds? Engage immediately.
                bool playerHitBait = false;
                try
                {
                    foreach (int h in _activeBait.PedHandles)
                    {
                        Ped op = GTA.Entity.FromHandle(h) as GTA.Ped;
                        if (op == null || !op.Exists())
                        {
                            // Ped despawned externally — skip.
                        }
                        else if (op.IsDead || Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, op, player, true))
                        {
                            playerHitBait = true;
                            break;
                        }
                    }
                }
                catch { }

                // Two-stage engagement:
                //   Advance (30-55m): bait sees player and walks toward him.
                //   Engage (<30m)  OR  player attacked a bait ped: fight.
                if (!playerHitBait && !_activeBait.Advancing && dist < 55f && dist >= 30f)
                {
                    _activeBait.Advancing = true;
                    bool spoke = false;
                    foreach (int h in _activeBait.PedHandles)
                    {
                        try
                        {
                            Ped op = GTA.Entity.FromHandle(h) as GTA.Ped;
                            if (op == null || !op.Exists() || op.IsDead) continue;
                            try { op.Task.ClearAll(); } catch { }
                            // Brave walk toward the player, eyes locked on him.
                            try { Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, op, "move_m@brave", 0.25f); } catch { }
                            // Walks toward the player with a timeout of -1.
                            try { Function.Call(Hash.TASK_GO_TO_ENTITY, op, player, -1, 8f, 2f, 1073741824, 0); } catch { }
                            try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, op, player, -1, 2048, 3); } catch { }
                            // Only the first live ped speaks, so the line is not repeated by the
                            // whole squad.
                            if (!spoke)
                            {
                                spoke = true;
                                try { PremiumLiveDialog.PublicSpeakAsPed(op, "Aye! You the one tweeting all that? Walk over here then."); } catch { }
                            }
                        }
                        catch { }
                    }
                    try { UI.Notify("~o~The opps see you.~s~ They're walking down."); } catch { }
                    try { OtbCrashTrail.Log("LocLeak.bait.advance", "d=" + dist.ToString("F0")); } catch { }
                    // Returns so that advancing and engaging never happen on the same tick.
                    return;
                }

                if (playerHitBait || dist < 30f)
                {
                    // Set before the tasks are issued, so a failure inside the loop still counts
                    // as engaged.
                    _activeBait.PlayerEngaged = true;
                    foreach (int h in _activeBait.PedHandles)
                    {
                        try
                        {
                            Ped op = GTA.Entity.FromHandle(h) as GTA.Ped;
                            if (op == null || !op.Exists() || op.IsDead) continue;
                            // Let them react to events again and set them up to fight.
                            try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, op, false); } catch { }
                            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, op, 17, false); } catch { }
                            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, op, 46, true); } catch { }
                            // Value 2 is the professional ability level.
                            try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, op, 2); } catch { } // professional
                            try { op.Task.FightAgainst(player, -1); } catch { }
                            try { Function.Call(Hash.TASK_COMBAT_PED, op, player, 0, 16); } catch { }
                        }
                        catch { }
                    }
                    try { UI.Notify("~r~Opps spotted you.~s~ Get yo strap up."); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Blip and peds are released, and the crash log is written, before _activeBait is cleared.
        /// </summary>
        private static void DespawnBait(string reason)
        {
            try
            {
                if (_activeBait == null) return;
                // Remove the map blip first.
                try
                {
                    if (_activeBait.BlipHandle != 0)
                    {
                        try { new GTA.Blip(_activeBait.BlipHandle).Delete(); } catch { }
                    }
                }
                catch { }
                foreach (int h in _activeBait.PedHandles)
                {
                    try
                    {
                        Ped op = GTA.Entity.FromHandle(h) as GTA.Ped;
                        // Peds that are already gone are skipped. Live ones are released to the
                        // engine, not deleted.
                        if (op == null || !op.Exists()) continue;
                        try { op.MarkAsNoLongerNeeded(); } catch { }
                    }
                    catch { }
                }
                try { OtbCrashTrail.Log("LocLeak.bait.despawn", "reason=" + reason); } catch { }
            }
            catch { }
            // This sits outside the try so that an exception never leaves a stale bait blocking
            // future spawns.
            _activeBait = null;
        }

        /// <summary>
        /// Returns null without waiting when the model is not loaded. The Request call only starts
        /// streaming.
        /// </summary>
        private static GTA.Ped SpawnOpp(string modelName, Vector3 pos)
        {
            try
            {
                // Give up on models that aren't streamed in yet instead of blocking.
                Model model = new Model(modelName);
                if (!model.IsLoaded)
                {
                    try { model.Request(); } catch { }
                }
                if (!model.IsLoaded)
                {
                    // Keeps the request pending so a later retry can find the model loaded.
                    try { model.Request(); } catch { }
                    return null;
                }

                Ped p = World.CreatePed(model, pos, 0f);
                // The model can be released once the ped exists.
                try { model.MarkAsNoLongerNeeded(); } catch { }

                if (p == null) return null;

                // Kept persistent so the engine does not clean the peds up before expiry or
                // DespawnBait.
                try { p.IsPersistent = true; } catch { }
                // Keeps the peds from fleeing or reacting before engagement. CheckBaitEngagement
                // lifts this.
                try { p.BlockPermanentEvents = true; } catch { }
                // The raw native hash and its arguments are used as given.
                try { Function.Call((Hash)0x70A2D1137C8ED7C9, p, 0, false); } catch { }

                // Default weapons: two-thirds pistol, one-third bat for melee flavor.
                int starter = _rng.Next(3) == 0 ? unchecked((int)0x958A4A8F) /* bat */ : 453432689 /* pistol */;
                // Gives 200 ammo. The last two arguments control hidden and equip-now.
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, starter, 200, false, true); } catch { }

                try { OtbFactionGrudges.MarkAsGangPed(p, _activeBait != null ? _activeBait.OppFaction : "Unknown Opps"); } catch { }
                try
                {
                    // A 50/50 split between a post-up idle and guarding within 8m.
                    if (_rng.Next(2) == 0) OtbPedRealism.PostUpHere(p);
                    else                   OtbPedRealism.GuardThisSpot(p, 8f);
                }
                catch { }
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Unknown factions fall back to the default anchor. This method returns Vector3.Zero only
        /// when it throws.
        /// </summary>
        private static Vector3 PickBaitSpawnInZone(string faction)
        {
            try
            {
                // Spawn anchor per faction, inside opp heartland. Peds cluster
                // around one spot so the player can find and clear them.
                Vector3 anchor;
                switch (faction.ToLowerInvariant())
                {
                    case "ballas":    anchor = new Vector3( 85f, -1958f, 21f); break; // Strawberry / Davis
                    case "families":  anchor = new Vector3(-30f, -1858f, 25f); break; // Davis / Forum Drive
                    case "vagos":     anchor = new Vector3(330f, -2050f, 21f); break; // Rancho
                    case "lost mc":   anchor = new Vector3( 15f, 3700f,    39f); break; // Stab City exit
                    case "marabunta": anchor = new Vector3(465f, -1500f,   29f); break; // Mission Row
                    // Default anchor for any faction not listed above.
                    default:          anchor = new Vector3(  0f, -1850f,   25f); break;
                }
                // ±30m XY jitter around the anchor.
                float jx = (float)((_rng.NextDouble() - 0.5) * 60.0);
                // NextDouble−0.5 lies in [−0.5, 0.5), so times 60 this gives roughly ±30m.
                float jy = (float)((_rng.NextDouble() - 0.5) * 60.0);
                Vector3 pos = new Vector3(anchor.X + jx, anchor.Y + jy, anchor.Z);

                // Snap Z to ground: probe from 50m above the point and take the
                // first solid Z below. If it fails, keep the anchor Z.
                try
                {
                    var gz = new OutputArgument();
                    bool ok = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD,
                                                  pos.X, pos.Y, pos.Z + 50f, gz, false);
                    if (ok)
                    {
                        float gzV = gz.GetResult<float>();
                        // A ground Z of zero or less is rejected, and the anchor Z is kept.
                        if (gzV > 0f) pos = new Vector3(pos.X, pos.Y, gzV);
                    }
                }
                catch { }
                return pos;
            }
            catch { return Vector3.Zero; }
        }

        // =====================================================================
        // HELPERS
        // =====================================================================

        private static string ZoneShortLabel(string faction)
        {
            // The label is random per call, so each ZoneShortLabel call in the phrase array can
            // pick a different zone.
            if (_baitZonesByFaction.TryGetValue(faction, out string[] z) && z.Length > 0)
                return z[_rng.Next(z.Length)];
            return "block";
        }

        /// <summary>
        /// Ties go to the earlier name in this list because the comparison is strict.
        /// </summary>
        private static string PickHighestGrudgeOpp()
        {
            try
            {
                string[] opps = new[] { "Ballas", "Families", "Vagos", "Lost MC", "Marabunta" };
                string best = "";
                int bestG = -1;
                foreach (string f in opps)
                {
                    int g = 0;
                    try { g = OtbFactionGrudges.GetGrudge(f); } catch { }
                    if (g > bestG) { bestG = g; best = f; }
                }
                // Empty unless some faction has a grudge above zero.
                return bestG > 0 ? best : "";
            }
            catch { return ""; }
        }

        private static string RandomOppFaction()
        {
            // This pool leaves out Marabunta, so that faction only comes up through grudge.
            string[] opps = new[] { "Ballas", "Families", "Vagos", "Lost MC" };
            return opps[_rng.Next(opps.Length)];
        }
    }
}
