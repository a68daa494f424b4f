/*
 * Starts scripted dance scenes between the player character and nearby peds. A per-frame Shift+D
 * check leads to the mutual dance, and public Trigger methods handle stripper sets, group parties,
 * lap dances, slow dances, twerk circles, romantic shows and paid dances, while ResolveAction maps
 * dialog action names to a DanceKind. Triggers first run gates such as the master switch, the
 * shared 15 s player cooldown, ped state, combat pressure, distance, relationship values or cash,
 * and only then touch any state. Most of them walk peds toward a meeting spot and schedule the
 * actual animation a couple of seconds later through OtbMainThread.ScheduleIn. All triggers share
 * two pieces of static state: _lastPlayerActionAtMs and the per-handle _lastActionPerPedAtMs
 * dictionary, both written once a trigger has passed its gates. A looped clip is ended by a second
 * scheduled callback that looks the ped up again by handle, and a dict that fails to load falls
 * back to the WORLD_HUMAN_DANCE scenario.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using UI = GTA.UI.Notification;

namespace RaldaLia
{
    /// <summary>
    /// Player and NPCs can dance together. Mutual dance animation when the
    /// player presses a hotkey near an eligible NPC.
    ///
    /// Eligibility:
    ///   - Ped within MAX_PED_DISTANCE of player
    ///   - Ped not in combat / fleeing (no dancing while shooting)
    ///   - Per-NPC cooldown (75s)
    ///
    /// Effect when triggered:
    ///   - Both peds play WORLD_HUMAN_DANCE for 25s (mutual)
    ///   - Small rep boost with that NPC (they enjoyed dancing with you)
    ///   - Fact plants for memory
    ///   - HUD toast confirms
    /// </summary>
    internal static class OtbDanceActions
    {
        /// <summary>
        /// Master switch read at the top of OnTick and of every Trigger method. When it is false,
        /// OnTick returns at once, the bool triggers return false and TriggerStripperPerformance
        /// just returns.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Gates only the Shift+D path in OnTick. The edge-detect flag is still updated while this
        /// is off, and the public Trigger methods ignore it.
        /// </summary>
        public static bool HotkeyEnabled = true;

        /// <summary>
        /// Both peds in TriggerMutual run WORLD_HUMAN_DANCE for this long. TriggerPaidDance reuses
        /// it as the duration of its $50–99 tier.
        /// </summary>
        private const int MUTUAL_DURATION_MS = 25000;           // 25s mutual dance
        /// <summary>
        /// Minimum gap between actions on the same ped handle, compared against
        /// _lastActionPerPedAtMs. The dictionary is shared, so a mutual dance also blocks a
        /// romantic or paid dance on that ped for 75 s.
        /// </summary>
        private const int PER_NPC_COOLDOWN_MS = 75000;          // 75s per NPC
        /// <summary>
        /// Global gap between successful triggers. TriggerStripperPerformance neither checks nor
        /// sets it.
        /// </summary>
        private const int PLAYER_COOLDOWN_MS = 15000;           // 15s player can't spam
        /// <summary>
        /// Radius in metres for the hotkey scan and for the distance checks of the mutual, romantic
        /// and paid dances.
        /// </summary>
        private const float MAX_PED_DISTANCE = 4.5f;

        /// <summary>
        /// Action vocabulary. Each kind routes differently.
        /// </summary>
        public enum DanceKind
        {
            /// <summary>
            /// The numeric values are explicit, so they stay fixed if members are reordered.
            /// ResolveAction is the only code in this class that produces them, and nothing here
            /// branches on them.
            /// </summary>
            Stripper = 0,      // solo stripper performance
            Mutual = 1,        // player + NPC dance together
            GroupParty = 2,    // several NPCs converge, party scenario
            LapDance = 3,      // VIP private session in strip-club lounge
            SlowDance = 4,     // close romantic 1:1
            TwerkCircle = 5,   // female NPCs form party circle around player
            RomanticDance = 6, // tier-scaled show for the player's partner
            PaidDance = 7,     // pay an NPC to dance
        }

        // Performance duration for full strip set — 90s of in-place dancing.
        private const int STRIPPER_PERFORMANCE_MS = 90000;

        // Native pole-dance dict, 4 stylized clips — pd_dance_01..04.
        private const string POLE_DICT = "mini@strip_club@pole_dance@pole_dance1";
        /// <summary>
        /// An index is drawn with _rng.Next(Length), giving 0..3, so each of the four clips is
        /// equally likely.
        /// </summary>
        private static readonly string[] POLE_ANIMS = new string[]
        {
            "pd_dance_01", "pd_dance_02", "pd_dance_03", "pd_dance_04"
        };

        // Private-dance clips; one is picked at random per set.
        private static readonly (string dict, string anim)[] PRIVATE_DANCES = new (string dict, string anim)[]
        {
            ("mini@strip_club@private_dance@part1", "priv_dance_p1"),
            ("mini@strip_club@private_dance@part2", "priv_dance_p2"),
            ("mini@strip_club@private_dance@part3", "priv_dance_p3"),
        };

        // Idle dance variants from the 'mini@strip_club@idles' set.
        private static readonly (string dict, string anim)[] STRIPPER_IDLES = new (string dict, string anim)[]
        {
            ("mini@strip_club@idles@stripper@idle_a", "idle_a"),
            ("mini@strip_club@idles@stripper@idle_b", "idle_b"),
            ("mini@strip_club@idles@stripper@idle_c", "idle_c"),
        };

        // Pole proximity test — 3m radius lets us decide private dance vs pole-dance.
        private const float POLE_PROXIMITY = 3f;
        /// <summary>
        /// Fixed world points checked by StripperNearPole. A stripper within POLE_PROXIMITY of any
        /// one of them gets a pole clip.
        /// </summary>
        private static readonly Vector3[] POLE_POSITIONS = new Vector3[]
        {
            new Vector3(108.1f, -1294.5f, 28.8f),  // main stage pole
            new Vector3(112.7f, -1289f, 28.8f),    // side stage pole
            new Vector3(105f, -1289f, 28.8f),      // back stage pole
        };

        // Hotkey edge-detect.
        private static bool _comboHeldLastFrame = false;

        // Per-NPC last-action timestamp. Keyed by NPC handle.
        private static readonly Dictionary<int, int> _lastActionPerPedAtMs = new Dictionary<int, int>();

        // Player's last action timestamp (rate-limit).
        private static int _lastPlayerActionAtMs = unchecked(Environment.TickCount - PLAYER_COOLDOWN_MS);

        // RNG for dance variety.
        private static readonly Random _rng = new Random(unchecked(Environment.TickCount ^ 17628));

        // Lap-dance lounges — strip-club back-room seat positions.
        // Three known seat clusters; nearest-to-player wins.
        private const float LAP_LOUNGE_RADIUS = 4f;
        /// <summary>
        /// TriggerLapDance searches these in order. The entry closest to the player wins and must
        /// lie within LAP_LOUNGE_RADIUS. It becomes the player's seat, and a point 0.6 m along +Y
        /// from it becomes the stripper's walk target.
        /// </summary>
        private static readonly Vector3[] LAP_DANCE_LOUNGES = new Vector3[]
        {
            new Vector3(100.5f, -1295.5f, 28.8f),   // back-room seat 1
            new Vector3(108.5f, -1300f, 28.8f),     // back-room seat 2
            new Vector3(114f, -1297.5f, 28.8f),     // back-room seat 3
        };

        // ============================================================
        // Tick — check hotkey each frame
        // ============================================================
        public static void OnTick()
        {
            // Meant to be called once per frame. Any exception from key polling is swallowed, so
            // no failure escapes into the caller's tick.
            if (!Enabled) return;
            try
            {
                // Any of the generic, left or right Shift key codes counts as Shift being held.
                bool shiftHeld = GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey)
                    || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.LShiftKey)
                    || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.RShiftKey);
                bool dKey = GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.D);

                bool combo = shiftHeld && dKey;
                // Fires only on the rising edge. Holding Shift+D for many frames triggers once,
                // and another trigger needs either key released for at least one frame.
                // TriggerMutual then applies its own 15 s player cooldown on top.
                if (HotkeyEnabled && combo && !_comboHeldLastFrame)
                {
                    TryHotkeyDance();
                }
                // Stored every frame, even while HotkeyEnabled is false. Re-enabling the hotkey
                // while the keys are held therefore does not fire at once.
                _comboHeldLastFrame = combo;
            }
            catch { }
        }

        /// <summary>
        /// Picks the hotkey target. It uses the dialog's locked ped when that handle resolves to an
        /// existing Ped, otherwise the closest eligible ped from FindEligibleNearby. It then hands
        /// the ped to TriggerMutual, which still applies its own distance, combat, reputation and
        /// cooldown gates even to a locked ped.
        /// </summary>
        private static void TryHotkeyDance()
        {
            try
            {
                // Prefer the LOCKED ped: if a ped is locked in the dialog,
                // use it directly; otherwise fall through to the nearest scan.
                int lockedHandle = 0;
                // A zero handle means no ped is locked. If the call throws, lockedHandle stays 0
                // and the nearby scan is used instead.
                try { lockedHandle = PremiumLiveDialog.GetLockedPedHandlePublic(); }
                catch { }

                Ped nearestPed = null;
                if (lockedHandle != 0)
                {
                    try
                    {
                        // FromHandle may return a non-Ped entity or one that has since been
                        // removed. Both cases leave nearestPed null, so the scan runs.
                        Entity e = Entity.FromHandle(lockedHandle);
                        Ped p = e as Ped;
                        if (p != null && p.Exists()) nearestPed = p;
                    }
                    catch { }
                }
                if (nearestPed == null) nearestPed = FindEligibleNearby();
                if (nearestPed == null)
                {
                    try { UI.Notify("~y~Nobody close to dance with.~s~"); }
                    catch { }
                    return;
                }
                // The bool result is ignored here. TriggerMutual's own notifications tell the
                // player why a dance did not start.
                TriggerMutual(nearestPed);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.hotkey.ex", ex.Message); } catch { }
            }
        }

        // ============================================================
        // Stripper-specific solo dance
        // ============================================================
        // Fired from the dance dialog option "Request a dance" / "Dance for me"
        // when the selected ped is a stripper. Plays a 90s solo dance: pole
        // clips when she stands near a pole, otherwise a private dance or idle
        // clip. Cooldown shared per-NPC.
        public static void TriggerStripperPerformance(Ped stripper)
        {
            // Gates: Enabled master switch, ped exists and is alive,
            // per-ped cooldown.
            if (!Enabled || stripper == null) return;
            try
            {
                // The earlier null test only covers the managed reference. Whether the game ped
                // still exists or is dead is checked here, inside the try.
                if (!stripper.Exists()) return;
                if (stripper.IsDead) return;

                // TickCount wraps after about 24.8 days. The unchecked subtraction nowMs - lastMs
                // still gives the true elapsed milliseconds across that wrap, as long as the real
                // gap is shorter than that span.
                int nowMs = unchecked(Environment.TickCount);
                int handle = 0;
                try { handle = stripper.Handle; } catch { }

                // A zero handle skips the cooldown and is never stored below, so such a ped is not
                // rate-limited. Example: a last set at 10000 and now at 70000 give 60000 < 75000,
                // so the request is refused.
                if (handle != 0 &&
                    _lastActionPerPedAtMs.TryGetValue(handle, out int lastMs) &&
                    nowMs - lastMs < PER_NPC_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~She just finished a set. Give her a minute.~s~"); }
                    catch { }
                    return;
                }

                // Pole clip near a pole; otherwise 60% private dance, 40% idle dance.
                string dict;
                string anim;
                bool onPole = false;
                try
                {
                    // If reading the position throws inside StripperNearPole, it returns false and
                    // a non-pole clip is chosen.
                    if (StripperNearPole(stripper))
                    {
                        dict = POLE_DICT;
                        anim = POLE_ANIMS[_rng.Next(POLE_ANIMS.Length)];
                        onPole = true;
                    }
                    else
                    {
                        // _rng.Next(100) returns 0..99. Values 0..59 (60 of 100) choose a private
                        // dance and 60..99 an idle clip.
                        if (_rng.Next(100) < 60)
                        {
                            var pick = PRIVATE_DANCES[_rng.Next(PRIVATE_DANCES.Length)];
                            dict = pick.dict; anim = pick.anim;
                        }
                        else
                        {
                            var pick = STRIPPER_IDLES[_rng.Next(STRIPPER_IDLES.Length)];
                            dict = pick.dict; anim = pick.anim;
                        }
                    }
                }
                catch
                {
                    // Reached only if the selection throws. It assigns both locals, so they are
                    // definitely set before PlayLooped.
                    var pick = PRIVATE_DANCES[0];
                    dict = pick.dict; anim = pick.anim;
                }

                // PlayLooped may wait up to about 200 ms for the dict inside this call. If the
                // dict never loads, it starts the dance scenario instead of the chosen clip.
                PlayLooped(stripper, dict, anim, STRIPPER_PERFORMANCE_MS);
                // Idle picks are also labelled "private", so the notification and the log only
                // tell pole apart from non-pole.
                string kind = onPole ? "pole" : "private";
                try { UI.Notify("~p~Show time~s~ — " + kind + " dance, " + (STRIPPER_PERFORMANCE_MS / 1000).ToString() + "s set."); }
                catch { }
                try { OtbCrashTrail.Log("Dance.stripper", kind + " dict=" + dict + " anim=" + anim); } catch { }
                // The timestamp is written only after the clip has started. If anything above
                // throws, the catch skips this line and the ped is not put on cooldown. The player
                // cooldown is left untouched.
                if (handle != 0) _lastActionPerPedAtMs[handle] = nowMs;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.stripper.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns true as soon as any pole point lies within POLE_PROXIMITY (3 m, inclusive) of
        /// the ped. A failed position read returns false.
        /// </summary>
        private static bool StripperNearPole(Ped stripper)
        {
            try
            {
                Vector3 p = stripper.Position;
                foreach (Vector3 pos in POLE_POSITIONS)
                {
                    if (p.DistanceTo(pos) <= POLE_PROXIMITY) return true;
                }
            }
            catch { }
            return false;
        }

        // ============================================================
        // Public API
        // ============================================================
        public static bool TriggerMutual(Ped npc)
        {
            // Validates the player and the npc, walks the npc toward a spot between them, turns
            // the player toward it, and schedules both to start WORLD_HUMAN_DANCE 2 s later. It
            // returns true once the dance is scheduled, which is also when both cooldowns are
            // stamped. Gate order decides which message the player sees: player cooldown,
            // existence, combat, combat pressure, distance, reputation, then the per-NPC cooldown.
            if (!Enabled) return false;

            try
            {
                // One reading serves the player check and both stamps. _lastPlayerActionAtMs
                // starts at load time minus 15000, so now minus it is already at least 15000 and
                // the first request passes.
                int nowMs = unchecked(Environment.TickCount);

                // Player rate limit
                if ((nowMs - _lastPlayerActionAtMs) < PLAYER_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Catch your breath first.~s~"); } catch { }
                    return false;
                }

                // A missing or dead player character, or a missing or dead npc, ends the call with
                // false and no notification.
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return false;
                if (player.IsDead) return false;
                if (npc == null || !npc.Exists()) return false;
                if (npc.IsDead) return false;

                // No dancing while fighting
                if (npc.IsInCombat || npc.IsFleeing)
                {
                    try { UI.Notify("~r~Not the time.~s~"); } catch { }
                    return false;
                }

                // Combat-pressure gate.
                try
                {
                    // A hot combat pressure returns false silently. If the check itself throws,
                    // the gate is treated as open.
                    if (OtbCombatPressure.IsHot()) return false;
                }
                catch { }

                // Distance check
                float dist = npc.Position.DistanceTo(player.Position);
                // The limit is inclusive: exactly 4.5 m still passes.
                if (dist > MAX_PED_DISTANCE)
                {
                    try { UI.Notify("~y~Too far. Get closer.~s~"); } catch { }
                    return false;
                }

                // Relationship gate (enemies don't dance with you).
                try
                {
                    OtbCore.NpcRecord rec0 = OtbCore.GetOrCreateRecord(npc);
                    // Only a reputation below -10 refuses, so -10 itself passes. A failing record
                    // lookup is swallowed and the dance goes ahead.
                    if (rec0 != null && rec0.RepWithMe < -10)
                    {
                        try { UI.Notify("~r~They ain't tryna dance with you.~s~"); }
                        catch { }
                        return false;
                    }
                }
                catch { }

                // Per-NPC cooldown check
                int npcHandle = 0;
                try { npcHandle = npc.Handle; } catch { }
                // Checked after the reputation gate, so a disliked npc shows the relationship
                // message even while on cooldown.
                if (npcHandle != 0 &&
                    _lastActionPerPedAtMs.TryGetValue(npcHandle, out int lastNpcActionMs) &&
                    (nowMs - lastNpcActionMs) < PER_NPC_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Already danced with them recently.~s~"); } catch { }
                    return false;
                }

                // Capture player + npc world positions, compute the midpoint,
                // and send the npc there before firing the WORLD_HUMAN_DANCE
                // scenarios so the two dancers end up close together.
                Vector3 playerPos = player.Position;
                Vector3 npcPos    = npc.Position;
                // Example: a player at (0,0,0) and an npc at (3,0,0) give the midpoint (1.5,0,0).
                Vector3 midpoint  = (playerPos + npcPos) * 0.5f;
                // Direction from player toward npc (how they'd converge).
                Vector3 fromPlayerToNpc = npcPos - playerPos;
                // Flattened so the facing headings ignore any height difference between the two
                // peds.
                fromPlayerToNpc.Z = 0f;
                try { fromPlayerToNpc = fromPlayerToNpc.Normalized; }
                catch { fromPlayerToNpc = new Vector3(1f, 0f, 0f); }
                // Target the npc lands AT is half of the gap past midpoint, so
                // the npc still walks INTO the midpoint zone (not past it).
                float arrivalGap = 1.3f; // metres ahead of midpoint along toPlayer
                // Continuing the example, direction (1,0,0) times 0.65 puts the npc's target at
                // (2.15,0,0). That is 0.65 m past the midpoint on the npc's side, so the npc moves
                // 0.85 m and ends about 2.15 m from the player.
                Vector3 npcArrive = midpoint + (fromPlayerToNpc * (arrivalGap * 0.5f));
                try
                {
                    // arg[2] = heading: face INWARD (toward player side, which
                    // is the negated fromPlayerToNpc unit vector for the NPC).
                    npc.Task.GoStraightTo(npcArrive, 2000, HeadingFromVector(-fromPlayerToNpc), 0.1f);
                }
                catch { }
                // Player also faces inward (toward npc) so the dyads read as
                // face-to-face when both reach the mid zone.
                try
                {
                    // In the example, HeadingFromVector((1,0,0)) gives 270 for the player. The npc
                    // was sent with HeadingFromVector((-1,0,0)) = 90, so the two headings are 180
                    // degrees apart.
                    Function.Call(Hash.SET_ENTITY_HEADING, player, HeadingFromVector(fromPlayerToNpc), 1500);
                }
                catch { }

                // Schedule actual dance start ~2s after the npc begins moving
                // so she has time to physically arrive.
                OtbMainThread.ScheduleIn(2000, () =>
                {
                    // Runs 2 s later through OtbMainThread.ScheduleIn. It captures the Ped objects
                    // themselves, so both are checked again for existence and death before
                    // anything is applied.
                    try
                    {
                        if (!player.Exists() || player.IsDead) return;
                        if (!npc.Exists() || npc.IsDead) return;
                        // ClearAll drops the pending GoStraightTo and any other task, so each
                        // scenario starts wherever that ped stands now.
                        try { player.Task.ClearAll(); } catch { }
                        try { npc.Task.ClearAll(); } catch { }
                        // The two scenarios start one after the other in the same callback with
                        // the same duration, so the pair begins together.
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                            player, "WORLD_HUMAN_DANCE", MUTUAL_DURATION_MS, true);
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                            npc, "WORLD_HUMAN_DANCE", MUTUAL_DURATION_MS, true);
                        try { UI.Notify("~p~Vibin'~s~ — dance set with the homie."); } catch { }
                        try
                        {
                            OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(npc);
                            if (rec != null)
                            {
                                // Reputation rises by 4, capped at 100: 98 becomes 100, not 102.
                                rec.RepWithMe = Math.Min(100, rec.RepWithMe + 4);
                                if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                                rec.KeyEvents.Add("danced_with@" + unchecked(GTA.Game.GameTime).ToString());
                                // Keeps at most 12 events by dropping the oldest entry at index 0
                                // after each add.
                                if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                            }
                        }
                        catch { }
                        try
                        {
                            string zone = "";
                            try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                            // An empty zone label only drops the " on <zone>" suffix from the fact
                            // text. The fact is still published at the player's current position.
                            OtbCanon.Publish(OtbCanon.FactKind.Deal, "@you", "homie",
                                "", zone, player.Position,
                                "Player and a homie danced" + (string.IsNullOrEmpty(zone) ? "" : " on " + zone) + ".");
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("Dance.mutual.apply.ex", ex.Message); } catch { }
                    }
                });

                // Stamped when the dance is scheduled, not in the callback. The cooldowns
                // therefore apply even if the delayed dance never starts.
                _lastPlayerActionAtMs = nowMs;
                if (npcHandle != 0) _lastActionPerPedAtMs[npcHandle] = nowMs;
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.mutual.ex", ex.Message); } catch { }
                return false;
            }
        }

        // ============================================================
        // PlayLooped
        // ============================================================
        // Requests the anim dict, plays the clip looped on the ped and clears
        // it after durationMs. Falls back to the WORLD_HUMAN_DANCE scenario
        // when the dict does not load in time.
        private static void PlayLooped(Ped ped, string dict, string anim, int durationMs)
        {
            // Blocks the calling script with Script.Wait while polling the dict, so a caller on
            // the tick path pauses for up to about 200 ms. On success the clip plays with loop
            // flag 1 and an open-ended duration. A scheduled ClearAnimation after durationMs is
            // what ends it.
            try
            {
                // Request + await the dict before playing the clip.
                try { Function.Call(Hash.REQUEST_ANIM_DICT, dict); } catch { }
                int waited = 0;
                bool loaded = false;
                // Polls in 20 ms steps while waited goes 0, 20, ..., 180, so there are at most 10
                // checks and 10 waits. If a check throws, loaded keeps its previous value.
                while (waited < 200)
                {
                    try { loaded = (bool)Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict); }
                    catch { }
                    if (loaded) break;
                    try { Script.Wait(20); } catch { }
                    waited += 20;
                }
                // The fallback scenario gets durationMs directly, so it needs no scheduled clear.
                if (!loaded)
                {
                    try { OtbCrashTrail.Log("Dance.dict.fail", dict); } catch { }
                    // Fall back to native scenario — better than no animation.
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                        ped, "WORLD_HUMAN_DANCE", durationMs, true);
                    return;
                }

                // Clear any in-flight scenario first so the clip start is clean.
                try { ped.Task.ClearAll(); } catch { }
                // durationMs=-1 = loop until told otherwise; the scheduled
                // ClearAnimation below stops it at the requested duration.
                Function.Call(Hash.TASK_PLAY_ANIM,
                    ped, dict, anim, 8.0f, -8.0f, -1, 1, 0f, false, false, false);

                // Capture the handle, not the Ped reference; re-resolve it via
                // Entity.FromHandle when the clear fires.
                int handle = 0;
                // If reading the handle fails, the clip keeps looping and no stop is scheduled.
                try { handle = ped.Handle; } catch { }
                if (handle != 0)
                {
                    OtbMainThread.ScheduleIn(durationMs, () =>
                    {
                        try
                        {
                            // Looking the ped up again by handle lets the callback skip a ped that
                            // was removed or has died. Only this dict/anim pair is cleared, so any
                            // other task the ped picked up meanwhile is left alone.
                            Entity entity = Entity.FromHandle(handle);
                            Ped targetPed = entity as Ped;
                            if (targetPed != null && targetPed.Exists() && !targetPed.IsDead)
                            {
                                try { targetPed.Task.ClearAnimation(dict, anim); }
                                catch { }
                            }
                        }
                        catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.play.ex", dict + ": " + ex.Message); } catch { }
            }
        }

        // Vector→heading (degrees) for SET_ENTITY_HEADING / Task.GoStraightTo.
        // GTA heading 0 = north (+Y), 90 = east (+X). Convert a unit vector.
        private static float HeadingFromVector(Vector3 dir)
        {
            try
            {
                // atan2(-x, y) measures the angle from +Y. Examples: (0,1) gives 0, (-1,0) gives
                // atan2(1,0) = 90, and (0,-1) gives 180. The input need not be unit length,
                // because atan2 depends only on direction.
                double h = Math.Atan2((double)(-dir.X), (double)dir.Y);
                double deg = h * 180.0 / Math.PI;
                float f = (float)deg;
                // Negative results wrap into 0..360. For (1,0), atan2(-1,0) = -90 becomes 270.
                if (f < 0f) f += 360f;
                return f;
            }
            catch { return 0f; }
        }

        // Requests the anim dict and waits briefly; returns true once it is loaded.
        private static bool TryRequestDict(string dict)
        {
            // Same polling as PlayLooped with a 220 ms budget: waited runs 0..200 in 20 ms steps,
            // giving up to 11 checks. It blocks the calling script while waiting, and every caller
            // here invokes it from a scheduled callback. Any exception, including one from the
            // request, gives false. Most callers treat false as "use WORLD_HUMAN_DANCE instead".
            try
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, dict);
                int waited = 0;
                while (waited < 220)
                {
                    bool loaded = false;
                    try { loaded = (bool)Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict); }
                    catch { }
                    if (loaded) return true;
                    try { Script.Wait(20); } catch { }
                    waited += 20;
                }
                return false;
            }
            catch { return false; }
        }

        // ============================================================
        // FindEligibleNearby — closest peds that aren't me and aren't busy
        // ============================================================
        private static Ped FindEligibleNearby()
        {
            try
            {
                // Returns the nearest ped within MAX_PED_DISTANCE that is not the player, exists
                // and is alive, and, where those flags can be read, is not in combat, fleeing or
                // in a vehicle. It returns null when nobody qualifies or when anything outside the
                // loop throws.
                Ped player = LSL.player?.Character;
                if (player == null) return null;
                Ped[] nearby = World.GetNearbyPeds(player, MAX_PED_DISTANCE);
                if (nearby == null) return null;

                Ped best = null;
                float bestDist = float.MaxValue;
                Vector3 pp = player.Position;

                foreach (Ped p in nearby)
                {
                    if (p == null) continue;
                    // A ped whose identity or existence check throws is skipped. A throw from the
                    // combat/vehicle check below is swallowed instead, so that ped stays a
                    // candidate.
                    try { if (p.Equals(player)) continue; }
                    catch { continue; }
                    try { if (!p.Exists() || p.IsDead) continue; }
                    catch { continue; }
                    try { if (p.IsInCombat || p.IsFleeing || p.IsInVehicle()) continue; }
                    catch { }
                    float d;
                    try { d = p.Position.DistanceTo(pp); }
                    catch { continue; }
                    // GetNearbyPeds gets the same radius, but the distance is measured again here
                    // with the same inclusive test the triggers use.
                    if (d > MAX_PED_DISTANCE) continue;
                    // Strict less-than keeps the first ped found when two are tied on distance.
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = p;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        // ============================================================
        // Action vocabulary resolver
        // ============================================================
        // Maps a dialog action_name to its DanceKind. Returns null for
        // unknown actions so the caller can no-op cleanly.
        public static DanceKind? ResolveAction(string actionName)
        {
            // Null or empty input returns null before the switch is reached.
            if (string.IsNullOrEmpty(actionName)) return null;
            // Lower-casing with the invariant culture and then trimming makes matching ignore case
            // and surrounding spaces: " Lap_Dance " resolves to LapDance. Otherwise matching is
            // exact, so "dance_for_me" maps to Stripper while "dance_for_me_baby" maps to
            // RomanticDance. A whitespace-only name trims to empty and falls through to null.
            string key = actionName.ToLowerInvariant().Trim();
            switch (key)
            {
                // Strippers.
                case "request_dance":
                case "dance_for_me":
                case "perform":
                    return DanceKind.Stripper;

                // Generic mutual homie dance.
                case "dance_with":
                case "dance_together":
                case "lets_dance":
                    return DanceKind.Mutual;

                // Party scenario.
                case "group_dance":
                case "block_party":
                case "throw_party":
                case "everybody_dance":
                    return DanceKind.GroupParty;

                // VIP lounge private session.
                case "lap_dance":
                case "private_session":
                case "vip_dance":
                    return DanceKind.LapDance;

                // Close 1:1 romantic.
                case "slow_dance":
                case "hold_me":
                case "romance_dance":
                    return DanceKind.SlowDance;

                // Female crowd circle.
                case "twerk_circle":
                case "throw_it_up":
                case "shake_it_for_me":
                    return DanceKind.TwerkCircle;

                // Romantic dance for a partner; tier varies by interest.
                case "romantic_dance":
                case "private_show":
                case "dance_for_me_baby":
                case "shake_for_me":
                case "twerk_for_me":
                    return DanceKind.RomanticDance;

                // Paid dance for a female NPC. Tiers: $20+ basic, $50+ twerk,
                // $100+ full, $200+ premium. Acceptance odds rise with the offer.
                case "paid_dance":
                case "pay_to_dance":
                case "pay_to_twerk":
                case "tip_to_dance":
                case "tip_to_twerk":
                case "offer_for_dance":
                    return DanceKind.PaidDance;
            }
            return null;
        }

        // ============================================================
        // TriggerGroupParty — nearby peds converge for a party scenario
        // ============================================================
        public static bool TriggerGroupParty()
        {
            // Gathers up to four nearby peds and sends each to a point on a ring around the
            // player. The dancers start their party or dance scenarios 2.5 s later and the
            // player's dance starts 2.3 s later. Only the player cooldown is used; per-NPC times
            // are neither checked nor stamped. Returns true once everything is scheduled.
            if (!Enabled) return false;
            try
            {
                int nowMs = unchecked(Environment.TickCount);
                if ((nowMs - _lastPlayerActionAtMs) < PLAYER_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Catch your breath first.~s~"); } catch { }
                    return false;
                }

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return false;

                // Combat-pressure gate.
                try
                {
                    if (OtbCombatPressure.IsHot()) return false;
                }
                catch { }

                // Find up to 4 eligible peds within 8m of player.
                Ped[] pool = null;
                // The 8 m radius is wider than MAX_PED_DISTANCE, and there is no later distance
                // check, so the native's radius is the only range limit.
                try { pool = World.GetNearbyPeds(player, 8f); }
                catch { }
                if (pool == null) return false;

                var dancers = new System.Collections.Generic.List<Ped>();
                Vector3 centerPos = player.Position;
                foreach (Ped p in pool)
                {
                    if (p == null) continue;
                    // The empty-then-else form keeps a ped only when it is not the player, exists
                    // and is alive. An exception skips the ped.
                    try { if (!p.Equals(player) && p.Exists() && !p.IsDead) { } else continue; }
                    catch { continue; }
                    // Excludes peds in combat, fleeing or in a vehicle. Unlike the previous check,
                    // a throw here is swallowed and the ped is kept.
                    try { if (!p.IsInCombat && !p.IsFleeing && !p.IsInVehicle()) { } else continue; }
                    catch { }
                    // Skip cops / firefighters / medics — don't dance with them at a party.
                    try
                    {
                        int pt = Function.Call<int>(Hash.GET_PED_TYPE, p);
                        // Ped types are compared as raw numbers from GET_PED_TYPE. A failed read
                        // keeps the ped.
                        if (pt == 6 || pt == 21 || pt == 20) continue; // COP / FIREMAN / MEDIC
                    }
                    catch { }
                    // Skip armed peds.
                    try
                    {
                        // A ped is skipped when its current weapon's hash differs from this single
                        // constant. A ped whose weapon data cannot be read is kept.
                        if (p.Weapons?.Current != null && p.Weapons.Current.Hash != (WeaponHash)0xA2719263) continue;
                    }
                    catch { }
                    dancers.Add(p);
                    // Peds are taken in the order GetNearbyPeds returns them, not by distance, and
                    // collection stops at four.
                    if (dancers.Count >= 4) break;
                }

                if (dancers.Count < 1)
                {
                    try { UI.Notify("~y~Nobody around to party with.~s~"); }
                    catch { }
                    return false;
                }

                // Dispatch each to a ring position around the player.
                int k = 0;
                foreach (Ped d in dancers)
                {
                    int idx = k++;
                    // Base angles are spread evenly and then nudged by up to 0.3 rad of random
                    // jitter. With four dancers the base angles are 0, pi/2, pi and 3pi/2. With
                    // one dancer, Max(2, count) makes the step pi, so that dancer sits at angle 0
                    // plus jitter.
                    double theta = (idx * (2.0 * System.Math.PI / System.Math.Max(2, dancers.Count)))
                        + (_rng.NextDouble() * 0.3);
                    // The radius is drawn uniformly from 1.6..2.6 m per dancer, so dancers do not
                    // stand on a perfect circle.
                    float radius = 1.6f + (float)(_rng.NextDouble() * 1.0);
                    Vector3 offset = new Vector3(
                        (float)(System.Math.Cos(theta) * radius),
                        (float)(System.Math.Sin(theta) * radius),
                        0f);
                    Vector3 arrive = centerPos + offset;
                    // Heading 0 is passed for every dancer, so none of them turns toward the
                    // player on arrival. The 2200 ms walk timeout ends before the 2500 ms scenario
                    // delay.
                    try { d.Task.GoStraightTo(arrive, 2200, 0f, 0.1f); }
                    catch { }
                    // Copied into a per-iteration local for the closure. The scenario choice is
                    // also drawn now, once per dancer, and captured with it.
                    Ped capturedD = d;
                    // 55% PARTYING, 45% DANCE — mixed scenarios for variety.
                    bool partyScenario = _rng.Next(100) < 55;
                    OtbMainThread.ScheduleIn(2500, () =>
                    {
                        try
                        {
                            // Each dancer is checked again when its own callback runs and skipped
                            // alone if gone or dead. The scenario lasts 30000 ms.
                            if (!capturedD.Exists() || capturedD.IsDead) return;
                            try { capturedD.Task.ClearAll(); } catch { }
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                capturedD,
                                partyScenario ? "WORLD_HUMAN_PARTYING" : "WORLD_HUMAN_DANCE",
                                30000, true);
                        }
                        catch { }
                    });
                }

                // Player also dances.
                OtbMainThread.ScheduleIn(2300, () =>
                {
                    try
                    {
                        if (!player.Exists() || player.IsDead) return;
                        try { player.Task.ClearAll(); } catch { }
                        // The player starts 200 ms before the dancers. The notification counts
                        // every collected dancer, including any whose callback later skips them.
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                            player, "WORLD_HUMAN_DANCE", 30000, true);
                        try { UI.Notify("~p~Block party~s~ — " + dancers.Count.ToString() + " dancin' with you."); }
                        catch { }
                    }
                    catch { }
                });

                // Canon publish — feeds crowd memory.
                try
                {
                    string zone = "";
                    try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(centerPos) ?? ""; } catch { }
                    // The fact is published at scheduling time, centred on the player's position
                    // as read before anyone moved.
                    OtbCanon.Publish(OtbCanon.FactKind.BlockEvent, "@you", "block_party",
                        "", zone, centerPos,
                        "Block party broke out" + (string.IsNullOrEmpty(zone) ? "" : " on " + zone) + ".");
                }
                catch { }

                // Only the player cooldown is stamped, so the gathered peds stay open to
                // per-NPC-gated triggers right away.
                _lastPlayerActionAtMs = nowMs;
                try { OtbCrashTrail.Log("Dance.groupparty", "n=" + dancers.Count.ToString()); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.group.ex", ex.Message); } catch { }
                return false;
            }
        }

        // ============================================================
        // TriggerLapDance — VIP private session near nearest lounge
        // ============================================================
        // Cost: $50 from the player's money. Sends the stripper to the closest
        // back-room seat, seats the player and plays the lap-dance clip.
        public static bool TriggerLapDance(Ped stripper)
        {
            // Returns false silently for a null or missing stripper, a dead ped, a disabled switch
            // or the player cooldown. Only the lounge and cash gates show notifications. The
            // per-NPC cooldown is written at the end but not checked here.
            if (!Enabled || stripper == null) return false;
            try
            {
                int nowMs = unchecked(Environment.TickCount);
                if ((nowMs - _lastPlayerActionAtMs) < PLAYER_COOLDOWN_MS) return false;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return false;
                if (!stripper.Exists() || stripper.IsDead) return false;

                Vector3 pp = player.Position;
                Vector3 nearestLounge = Vector3.Zero;
                float nearestDist = float.MaxValue;
                // Linear search for the lounge closest to the player, not to the stripper.
                // Example: a player 3 m from seat 2 and farther from the others picks seat 2 and
                // passes the 4 m limit.
                foreach (Vector3 lounge in LAP_DANCE_LOUNGES)
                {
                    float d = pp.DistanceTo(lounge);
                    if (d < nearestDist) { nearestDist = d; nearestLounge = lounge; }
                }
                if (nearestDist > LAP_LOUNGE_RADIUS)
                {
                    try { UI.Notify("~y~Lap dance needs a VIP lounge.~s~ Find a back-room seat at Vanilla Unicorn."); }
                    catch { }
                    return false;
                }

                // $50 cost gate.
                int lapCost = 50;
                // A failed money read leaves playerCash at 0, which fails the $50 check, so the
                // session is refused.
                int playerCash = 0;
                try { playerCash = GTA.Game.Player.Money; } catch { }
                if (playerCash < lapCost)
                {
                    try { UI.Notify("~r~Not enough cash~s~ — lap dance is $" + lapCost.ToString() + "."); }
                    catch { }
                    return false;
                }
                // The cash is taken here, before the stripper walks and before the 2.7 s callback.
                // The callback's existence checks can still end the scene without starting it.
                try { GTA.Game.Player.Money = playerCash - lapCost; }
                catch { }
                try { UI.Notify("~p~Private session~s~ — -$" + lapCost.ToString() + "."); }
                catch { }

                // The stripper's target is 0.6 m along +Y from the seat. The player is seated at
                // the seat point itself.
                Vector3 seatDest = nearestLounge + new Vector3(0f, 0.6f, 0f);
                try { stripper.Task.GoStraightTo(seatDest, 2500, 0f, 0.1f); }
                catch { }

                // 2700 ms leaves a margin after the 2500 ms walk timeout before both peds are
                // cleared and posed.
                OtbMainThread.ScheduleIn(2700, () =>
                {
                    try
                    {
                        if (!player.Exists() || player.IsDead) return;
                        if (!stripper.Exists() || stripper.IsDead) return;
                        // ClearAll on both peds removes the walk task. The player is then put into
                        // the chair scenario at the lounge point with heading 0 for
                        // STRIPPER_PERFORMANCE_MS.
                        try { player.Task.ClearAll(); } catch { }
                        try { stripper.Task.ClearAll(); } catch { }

                        // Seat the player at the lounge.
                        Function.Call(Hash.TASK_START_SCENARIO_AT_POSITION,
                            player, "PROP_HUMAN_SEAT_CHAIR",
                            nearestLounge.X, nearestLounge.Y, nearestLounge.Z,
                            0f, STRIPPER_PERFORMANCE_MS, true, false);

                        // Stripper plays long lap-dance variant against the seated player.
                        string dict = "mini@strip_club@lap_dance@ld_girl_a_song_a_p1";
                        string anim = "ld_girl_a_song_a_p1_f";
                        // The dict loads inside the callback, so the clip can start up to about
                        // 220 ms after the player sits.
                        if (TryRequestDict(dict))
                        {
                            Function.Call(Hash.TASK_PLAY_ANIM,
                                stripper, dict, anim, 8.0f, -8.0f, -1, 1, 0f, false, false, false);
                            int strippperHandle = 0;
                            try { strippperHandle = stripper.Handle; } catch { }
                            if (strippperHandle != 0)
                            {
                                // Clears the lap-dance clip 90 s after it starts, looking the
                                // handle up again so a removed or dead stripper is ignored. The
                                // player's chair scenario ends on its own duration.
                                OtbMainThread.ScheduleIn(STRIPPER_PERFORMANCE_MS, () =>
                                {
                                    try
                                    {
                                        Entity e = Entity.FromHandle(strippperHandle);
                                        Ped targetPed = e as Ped;
                                        if (targetPed != null && targetPed.Exists() && !targetPed.IsDead)
                                        {
                                            try { targetPed.Task.ClearAnimation(dict, anim); }
                                            catch { }
                                        }
                                    }
                                    catch { }
                                });
                            }
                        }
                        else
                        {
                            // When the dict does not load, the generic dance scenario runs with
                            // the same 90 s length.
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                stripper, "WORLD_HUMAN_DANCE", STRIPPER_PERFORMANCE_MS, true);
                        }
                        try { UI.Notify("~p~Lap dance~s~ — 90s VIP session."); }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("Dance.lap.ex", ex.Message); } catch { }
                    }
                });

                // Both stamps happen at scheduling time, after the cash has already been taken.
                _lastPlayerActionAtMs = nowMs;
                int strHandle = 0;
                try { strHandle = stripper.Handle; } catch { }
                if (strHandle != 0) _lastActionPerPedAtMs[strHandle] = nowMs;

                try { OtbCrashTrail.Log("Dance.lap", "cost=$" + lapCost.ToString()); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.lap.outer.ex", ex.Message); } catch { }
                return false;
            }
        }

        // ============================================================
        // TriggerSlowDance — close 1:1 romantic dance, partner walks INTO zone
        // ============================================================
        // Dispatches the partner close to the player; both peds face each
        // other and dance. Requires a female partner with interest >= 40 or
        // rep >= 30.
        public static bool TriggerSlowDance(Ped partner)
        {
            // Gate order: switch and null, player cooldown (silent), existence, combat pressure
            // (silent), female partner, interest or reputation, then per-NPC cooldown. There is no
            // distance check, so the partner walks in from wherever she stands for up to 2.4 s.
            if (!Enabled || partner == null) return false;
            try
            {
                int nowMs = unchecked(Environment.TickCount);
                if ((nowMs - _lastPlayerActionAtMs) < PLAYER_COOLDOWN_MS) return false;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return false;
                if (!partner.Exists() || partner.IsDead) return false;

                // Combat-pressure gate.
                try
                {
                    if (OtbCombatPressure.IsHot()) return false;
                }
                catch { }

                bool partnerIsFemale = false;
                try { partnerIsFemale = partner.Gender == Gender.Female; }
                catch { }
                if (!partnerIsFemale)
                {
                    try { UI.Notify("~y~Slow dance is for a romantic partner.~s~"); }
                    catch { }
                    return false;
                }

                // Interest gate — won't slow-dance with strangers. Either
                // interest or rep with the player opens it.
                int rec_interest = 0;
                int rec_rep = 0;
                try
                {
                    OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(partner);
                    if (r != null) { rec_interest = r.Interest; rec_rep = r.RepWithMe; }
                }
                catch { }
                // Either threshold opens the gate. Interest 40 with rep 0 passes, and so does
                // interest 0 with rep 30; interest 39 with rep 29 is refused. A failed record read
                // leaves both at 0, which refuses.
                if (rec_interest < 40 && rec_rep < 30)
                {
                    try { UI.Notify("~y~Y'all aren't there yet.~s~ Build the vibe first."); }
                    catch { }
                    return false;
                }

                int partnerHandle = 0;
                try { partnerHandle = partner.Handle; } catch { }
                int lastSlowMs;
                if (partnerHandle != 0 &&
                    _lastActionPerPedAtMs.TryGetValue(partnerHandle, out lastSlowMs) &&
                    (nowMs - lastSlowMs) < PER_NPC_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Already slow dancin' with them recently.~s~"); }
                    catch { }
                    return false;
                }

                // Position pair mid-zone, both peds facing each other.
                Vector3 pp = player.Position;
                Vector3 pd;
                // The player's forward vector is flattened and normalised. If that throws, +X is
                // used instead.
                try { pd = player.ForwardVector; pd.Z = 0f; pd = pd.Normalized; }
                catch { pd = new Vector3(1f, 0f, 0f); }
                // Example: a player at (0,0) facing +Y gives the partner target (0,1.2).
                Vector3 partnerArrive = pp + pd * 1.2f;  // 1.2m close — romantic intimate gap

                try
                {
                    float facing = 0f;
                    try { facing = player.Heading; } catch { }
                    // Her target heading is the player's plus 180, wrapped into 0..360: 300
                    // becomes 120 and 90 becomes 270, so she arrives facing the player.
                    float backwards = (facing + 180f) % 360f;
                    partner.Task.GoStraightTo(partnerArrive, 2400, backwards, 0.1f);
                }
                catch { }
                try
                {
                    Function.Call(Hash.SET_ENTITY_HEADING, player, System.Math.Max(0f, player.Heading), 1200);
                }
                catch { }

                // The callback fires 200 ms before the 2400 ms walk timeout runs out, and ClearAll
                // then cancels any walk still in progress.
                OtbMainThread.ScheduleIn(2200, () =>
                {
                    try
                    {
                        if (!player.Exists() || player.IsDead) return;
                        if (!partner.Exists() || partner.IsDead) return;
                        try { player.Task.ClearAll(); } catch { }
                        try { partner.Task.ClearAll(); } catch { }

                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                            player, "WORLD_HUMAN_DANCE", 40000, true);
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                            partner, "WORLD_HUMAN_DANCE", 40000, true);
                        try { UI.Notify("~p~Slow dance~s~ — close hold."); }
                        catch { }
                        try
                        {
                            OtbCore.NpcRecord rec2 = OtbCore.GetOrCreateRecord(partner);
                            if (rec2 != null)
                            {
                                // Reputation rises by 8 and interest by 3, each capped at 100: a
                                // rep of 95 becomes 100.
                                rec2.RepWithMe = Math.Min(100, rec2.RepWithMe + 8);
                                rec2.Interest  = Math.Min(100, rec2.Interest + 3);
                                if (rec2.KeyEvents == null) rec2.KeyEvents = new List<string>();
                                rec2.KeyEvents.Add("slow_danced@" + unchecked(GTA.Game.GameTime).ToString());
                            }
                        }
                        catch { }
                        // Relationship memory chain.
                        try { OtbRelationshipMemory.OnIntimateAct(player, partner, "slow_danced"); } catch { }
                        // Community heat for slow_danced.
                        try
                        {
                            string z1 = "";
                            try { z1 = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                            OtbCanon.Publish(OtbCanon.FactKind.Deal, "@you", "lover", "", z1, player.Position,
                                "Player slow-danced with somebody" + (string.IsNullOrEmpty(z1) ? "" : " on " + z1) + ".");
                        } catch { }
                    }
                    catch { }
                });

                // Stamped at scheduling time, so both cooldowns hold even if the callback later
                // returns early.
                _lastPlayerActionAtMs = nowMs;
                if (partnerHandle != 0) _lastActionPerPedAtMs[partnerHandle] = nowMs;
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.slow.ex", ex.Message); } catch { }
                return false;
            }
        }

        // ============================================================
        // TriggerTwerkCircle — female NPCs form party circle around player
        // ============================================================
        // Picks up to 3 female peds within 6m, dispatches each to a different
        // angle around player on a 1.4m ring, plays a private-dance clip for 40s.
        // Cost: $25 per dancer.
        public static bool TriggerTwerkCircle()
        {
            // Collects up to three female peds within 6 m and charges $25 each before dispatch. It
            // walks them onto a 1.4 m ring facing the player and starts the private-dance clip 2.4
            // s later for 40 s. Like the group party, it uses only the player cooldown and neither
            // checks nor stamps per-NPC times.
            if (!Enabled) return false;
            try
            {
                int nowMs = unchecked(Environment.TickCount);
                if ((nowMs - _lastPlayerActionAtMs) < PLAYER_COOLDOWN_MS) return false;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return false;

                // Combat-pressure gate.
                try
                {
                    if (OtbCombatPressure.IsHot()) return false;
                }
                catch { }

                Ped[] pool = null;
                // A 6 m radius with no further distance filter.
                try { pool = World.GetNearbyPeds(player, 6f); }
                catch { }
                if (pool == null) return false;

                var dancers = new System.Collections.Generic.List<Ped>();
                foreach (Ped p in pool)
                {
                    if (p == null) continue;
                    try { if (!p.Equals(player) && p.Exists() && !p.IsDead) { } else continue; }
                    catch { continue; }
                    try { if (!p.IsInCombat && !p.IsFleeing && !p.IsInVehicle()) { } else continue; }
                    catch { }
                    // Female only for crowd circle.
                    try { if (p.Gender != Gender.Female) continue; }
                    catch { continue; }
                    // Cops/firefighters/medics excluded.
                    try
                    {
                        // The same raw ped-type exclusion as the group party; a failed read keeps
                        // the candidate. Armed peds are not filtered here.
                        int pt = Function.Call<int>(Hash.GET_PED_TYPE, p);
                        if (pt == 6 || pt == 21 || pt == 20) continue;
                    }
                    catch { }
                    dancers.Add(p);
                    // Takes the first three qualifying peds in pool order, not the nearest three.
                    if (dancers.Count >= 3) break;
                }
                if (dancers.Count < 1)
                {
                    try { UI.Notify("~y~Nobody to twerk with around here.~s~"); }
                    catch { }
                    return false;
                }

                // Per-dancer cost gate.
                int perCost   = 25;
                // The cost scales with the final dancer count: one dancer costs 25 and three cost
                // 75. The count is fixed before charging, so the whole amount is taken even if a
                // dancer later drops out.
                int totalCost = perCost * dancers.Count;
                int squadCash = 0;
                try { squadCash = GTA.Game.Player.Money; } catch { }
                if (squadCash < totalCost)
                {
                    try { UI.Notify("~r~Not enough cash~s~ — $" + totalCost.ToString() + " for " + dancers.Count.ToString() + "."); }
                    catch { }
                    return false;
                }
                // Money is set from the earlier read minus the total. A failed read left squadCash
                // at 0, which already refused any non-empty circle above.
                try { GTA.Game.Player.Money = squadCash - totalCost; }
                catch { }

                // Dispatch ring.
                Vector3 centerPos = player.Position;
                int j = 0;
                foreach (Ped d in dancers)
                {
                    int idx = j++;
                    // No jitter here. Three dancers stand at 0, 120 and 240 degrees, two at 0 and
                    // 180, and a single dancer at angle 0, because Max(2, count) makes the step
                    // pi.
                    double theta = idx * (2.0 * System.Math.PI / System.Math.Max(2, dancers.Count));
                    float radius = 1.4f;
                    Vector3 offset = new Vector3((float)(System.Math.Cos(theta) * radius),
                                                 (float)(System.Math.Sin(theta) * radius),
                                                 0f);
                    Vector3 arrive = centerPos + offset;
                    try
                    {
                        // The heading vector (-cos, -sin) points from the ring spot back to the
                        // centre, so each dancer arrives facing the player. Example: theta 0 puts
                        // her 1.4 m along +X, and HeadingFromVector((-1,0)) gives 90.
                        d.Task.GoStraightTo(arrive, 2200, HeadingFromVector(new Vector3(
                            (float)-System.Math.Cos(theta),
                            (float)-System.Math.Sin(theta),
                            0f)), 0.1f);
                    }
                    catch { }
                    Ped captured = d;
                    // Each dancer has her own callback 2.4 s later, by which time the 2200 ms walk
                    // timeout has expired.
                    OtbMainThread.ScheduleIn(2400, () =>
                    {
                        try
                        {
                            if (!captured.Exists() || captured.IsDead) return;
                            try { captured.Task.ClearAll(); } catch { }

                            // Loop the private-dance clip for 40s, cleared by handle.
                            string dict = "mini@strip_club@private_dance@part1";
                            string anim = "priv_dance_p1";
                            // If the dict loads, the clip loops until the 40 s clear; otherwise
                            // the scenario runs 40 s on its own. Each dancer's callback requests
                            // the dict again, which can add up to about 220 ms per callback.
                            if (TryRequestDict(dict))
                            {
                                Function.Call(Hash.TASK_PLAY_ANIM,
                                    captured, dict, anim, 8.0f, -8.0f, -1, 1, 0f, false, false, false);
                                int dancerHandle = 0;
                                try { dancerHandle = captured.Handle; } catch { }
                                if (dancerHandle != 0)
                                {
                                    OtbMainThread.ScheduleIn(40000, () =>
                                    {
                                        try
                                        {
                                            Entity e = Entity.FromHandle(dancerHandle);
                                            Ped cp = e as Ped;
                                            if (cp != null && cp.Exists() && !cp.IsDead)
                                            {
                                                try { cp.Task.ClearAnimation(dict, anim); }
                                                catch { }
                                            }
                                        }
                                        catch { }
                                    });
                                }
                            }
                            else
                            {
                                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                    captured, "WORLD_HUMAN_DANCE", 40000, true);
                            }
                        }
                        catch { }
                    });
                }

                // Shown right after scheduling, before any dancer has arrived.
                try { UI.Notify("~p~Twerk circle~s~ — " + dancers.Count.ToString() + " up. -$" + totalCost.ToString() + "."); }
                catch { }

                _lastPlayerActionAtMs = nowMs;

                // Canon publish — female crowd circle feeds audience memory.
                try
                {
                    string zone = "";
                    try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(centerPos) ?? ""; } catch { }
                    OtbCanon.Publish(OtbCanon.FactKind.BlockEvent, "@you", "twerk_circle",
                        "", zone, centerPos,
                        "Twerk circle popped off" + (string.IsNullOrEmpty(zone) ? "" : " on " + zone) + ".");
                }
                catch { }

                try { OtbCrashTrail.Log("Dance.twerk", "n=" + dancers.Count.ToString()); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.twerk.ex", ex.Message); } catch { }
                return false;
            }
        }

        // ============================================================
        // TriggerRomanticDance: tier-scaled show for the player
        // ============================================================
        // Fires when the player picks "Just for you" / "Shake it for me" / etc
        // on a female partner within reach (interest >= 40).
        //   - Tier varies by interest (<60 talking / 60+ dating / 80+ steady / 95+ soulmate)
        //   - She walks up to 1.5m in front of the player, facing them.
        public static bool TriggerRomanticDance(Ped partner)
        {
            // Needs an existing, calm, nearby female partner with interest of at least 40 and no
            // recent action on her handle. She is sent 1.5 m in front of the player, and 2.5 s
            // later a tier clip or scenario starts. Interest and reputation rise in that same
            // callback. The cooldown and combat-pressure gates are silent.
            if (!Enabled || partner == null) return false;
            try
            {
                int nowMs = unchecked(Environment.TickCount);
                if ((nowMs - _lastPlayerActionAtMs) < PLAYER_COOLDOWN_MS) return false;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return false;
                if (!partner.Exists() || partner.IsDead) return false;
                // These flags are read outside a local try, so an exception here reaches the outer
                // catch and returns false after logging.
                if (partner.IsInCombat || partner.IsFleeing || partner.IsInVehicle())
                {
                    try { UI.Notify("~r~Not the moment.~s~"); } catch { }
                    return false;
                }

                // Combat-pressure gate.
                try
                {
                    if (OtbCombatPressure.IsHot()) return false;
                }
                catch { }

                float dist = partner.Position.DistanceTo(player.Position);
                if (dist > MAX_PED_DISTANCE)
                {
                    try { UI.Notify("~y~Too far.~s~ Get closer."); } catch { }
                    return false;
                }

                bool partnerIsFemale = false;
                try { partnerIsFemale = partner.Gender == Gender.Female; }
                catch { }
                if (!partnerIsFemale)
                {
                    try { UI.Notify("~y~Romantic dance is for your partner.~s~"); }
                    catch { }
                    return false;
                }

                // Interest gate.
                int interest = 0;
                try
                {
                    OtbCore.NpcRecord rec0 = OtbCore.GetOrCreateRecord(partner);
                    if (rec0 != null) interest = rec0.Interest;
                }
                catch { }
                // Interest of 40..59 still passes and becomes the "talking" tier below; only
                // values under 40 are refused. A failed record read leaves interest at 0, which
                // refuses.
                if (interest < 40)
                {
                    try { UI.Notify("~y~She ain't there yet.~s~ Build the vibe first."); }
                    catch { }
                    return false;
                }

                // Per-NPC cooldown — no replays.
                int handle = 0;
                try { handle = partner.Handle; } catch { }
                int last;
                // The cooldown is shared per handle, so a mutual, slow, lap, stripper or paid
                // dance on the same ped within 75 s also blocks this.
                if (handle != 0 && _lastActionPerPedAtMs.TryGetValue(handle, out last) &&
                    (nowMs - last) < PER_NPC_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~She just performed.~s~ Give her a sec."); } catch { }
                    return false;
                }

                Vector3 ppos = player.Position;
                float playerHeading = 0f;
                try { playerHeading = player.Heading; } catch { }

                // Dispatch her 1.5m in front of the player, facing them.
                double theta = playerHeading * System.Math.PI / 180.0;
                // Unit vector for the player's heading under the same convention as
                // HeadingFromVector: heading 0 gives (0,1) and heading 90 gives (-1,0). Example: a
                // player at (10,10) with heading 90 sends her to (8.5,10).
                Vector3 toward = new Vector3(
                    (float)(-System.Math.Sin(theta)),
                    (float)(System.Math.Cos(theta)),
                    0f);
                Vector3 arrive = ppos + toward * 1.5f;
                // The heading is turned by 180 and wrapped, so in the example she arrives facing
                // 270, back toward the player.
                float facingPlayer = (playerHeading + 180f) % 360f;
                try { partner.Task.GoStraightTo(arrive, 2400, facingPlayer, 0.1f); }
                catch { }
                // Player faces her so the dance reads face-to-face.
                try { Function.Call(Hash.SET_ENTITY_HEADING, player, playerHeading, 1200); }
                catch { }

                string tierLabel;
                string dict;
                string anim;
                int durationMs = 35000;
                // Tier by interest: 95 and up gets a random private clip for 50 s, 80..94 part1
                // and 60..79 part2 for 35 s, and 40..59 gets no clip. Example: interest 85 gives
                // "steady" with priv_dance_p1.
                if (interest >= 95)
                {
                    tierLabel = "soulmate";
                    (string d, string a) = PRIVATE_DANCES[_rng.Next(PRIVATE_DANCES.Length)];
                    dict = d; anim = a;
                    durationMs = 50000;
                }
                else if (interest >= 80)
                {
                    tierLabel = "steady";
                    dict = "mini@strip_club@private_dance@part1";
                    anim = "priv_dance_p1";
                }
                else if (interest >= 60)
                {
                    tierLabel = "dating";
                    dict = "mini@strip_club@private_dance@part2";
                    anim = "priv_dance_p2";
                }
                else
                {
                    // Below cut-line: we still fire the low-key talking beat.
                    tierLabel = "talking";
                    // A null dict makes the callback skip TryRequestDict and run the scenario for
                    // 35 s.
                    dict = null; anim = null;
                }

                string label = tierLabel;
                int captureDuration = durationMs;
                // The callback uses the tier chosen now and only checks again that both peds still
                // exist and are alive.
                OtbMainThread.ScheduleIn(2500, () =>
                {
                    try
                    {
                        if (!player.Exists() || player.IsDead) return;
                        if (!partner.Exists() || partner.IsDead) return;
                        try { partner.Task.ClearAll(); } catch { }
                        // The && short-circuit means TryRequestDict runs only for clip tiers. A
                        // clip tier whose dict fails to load also drops to the scenario branch.
                        if (dict != null && TryRequestDict(dict))
                        {
                            Function.Call(Hash.TASK_PLAY_ANIM,
                                partner, dict, anim, 8.0f, -8.0f, -1, 1, 0f, false, false, false);
                            int pnrHandle = 0;
                            try { pnrHandle = partner.Handle; } catch { }
                            if (pnrHandle != 0)
                            {
                                string capDict = dict;
                                string capAnim = anim;
                                // Clears the exact clip after the tier duration (35 s or 50 s),
                                // looking the ped up again by handle.
                                OtbMainThread.ScheduleIn(captureDuration, () =>
                                {
                                    try
                                    {
                                        Entity e = Entity.FromHandle(pnrHandle);
                                        Ped pd2 = e as Ped;
                                        if (pd2 != null && pd2.Exists() && !pd2.IsDead)
                                        {
                                            try { pd2.Task.ClearAnimation(capDict, capAnim); }
                                            catch { }
                                        }
                                    }
                                    catch { }
                                });
                            }
                        }
                        else
                        {
                            // Low-key dance for the talking tier or a missing dict.
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                partner, "WORLD_HUMAN_DANCE", captureDuration, true);
                        }
                        try { UI.Notify("~p~Just for you~s~ — " + label + " tier show."); }
                        catch { }
                        try { OtbCrashTrail.Log("Dance.romantic", label + " interest=" + interest.ToString()); }
                        catch { }
                        try
                        {
                            OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(partner);
                            if (r != null)
                            {
                                // Interest rises by 2 and reputation by 5, each capped at 100. The
                                // event string carries the tier label after a colon.
                                r.Interest = Math.Min(100, r.Interest + 2);
                                r.RepWithMe = Math.Min(100, r.RepWithMe + 5);
                                if (r.KeyEvents == null) r.KeyEvents = new List<string>();
                                r.KeyEvents.Add("danced_for_me@" + unchecked(GTA.Game.GameTime).ToString() + ":" + label);
                                if (r.KeyEvents.Count > 12) r.KeyEvents.RemoveAt(0);
                            }
                        }
                        catch { }

                        // Relationship memory chain.
                        try { OtbRelationshipMemory.OnIntimateAct(player, partner, "danced_for_me"); } catch { }
                        // Community heat for romantic_dance.
                        try
                        {
                            string zoneLabel = "";
                            try { zoneLabel = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                            OtbCanon.Publish(OtbCanon.FactKind.Deal, "@you", "partner", "", zoneLabel, player.Position,
                                "Player got a private show from a partner" + (string.IsNullOrEmpty(zoneLabel) ? "" : " on " + zoneLabel) + ".");
                        } catch { }
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("Dance.romantic.apply.ex", ex.Message); } catch { }
                    }
                });

                // The stamps happen now, before the 2.5 s callback. The interest logged inside the
                // callback is the value read at the gate.
                _lastPlayerActionAtMs = nowMs;
                if (handle != 0) _lastActionPerPedAtMs[handle] = nowMs;
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.romantic.ex", ex.Message); } catch { }
                return false;
            }
        }

        // ============================================================
        // TriggerPaidDance: pay-to-dance for a female NPC
        // ============================================================
        // Amount passed as int `offered`. Tier scales with the offer; the
        // acceptance chance depends on wanted level, area mood, rep, whether
        // she is the locked ped and the offer size. Cash is only taken when
        // she accepts.
        public static bool TriggerPaidDance(Ped npc, int offered)
        {
            // Gates run in order: switch, player cooldown, ped state, combat pressure, female,
            // distance, per-NPC cooldown, amount, cash. Offers under $20 end with a scoff;
            // otherwise a weighted roll decides. On acceptance the cash is taken, a tier is picked
            // from the amount, the npc walks 1.3 m in front of the player and the clip starts 2.5
            // s later. True covers scoff, decline and acceptance alike.
            if (!Enabled || npc == null) return false;
            try
            {
                int nowMs = unchecked(Environment.TickCount);
                if ((nowMs - _lastPlayerActionAtMs) < PLAYER_COOLDOWN_MS) return false;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return false;
                if (!npc.Exists() || npc.IsDead) return false;
                if (npc.IsInCombat || npc.IsFleeing || npc.IsInVehicle())
                {
                    try { UI.Notify("~r~Not the moment.~s~"); } catch { }
                    return false;
                }

                // Combat-pressure gate.
                try
                {
                    if (OtbCombatPressure.IsHot()) return false;
                }
                catch { }

                bool isFemale = false;
                try { isFemale = npc.Gender == Gender.Female; } catch { }
                if (!isFemale)
                {
                    try { UI.Notify("~y~He ain't doin' that.~s~"); } catch { }
                    return false;
                }

                float dist = npc.Position.DistanceTo(player.Position);
                if (dist > MAX_PED_DISTANCE)
                {
                    try { UI.Notify("~y~Too far. Get closer first.~s~"); } catch { }
                    return false;
                }

                // Per-NPC cooldown — paid dance under same shared cooldown.
                int handle = 0;
                try { handle = npc.Handle; } catch { }
                int last;
                if (handle != 0 && _lastActionPerPedAtMs.TryGetValue(handle, out last) &&
                    (nowMs - last) < PER_NPC_COOLDOWN_MS)
                {
                    try { UI.Notify("~y~Already paid her recently.~s~"); } catch { }
                    return false;
                }

                // Amount sanity — nothing offered, nothing happens.
                int amount = Math.Max(0, offered);
                // Negative offers were floored to 0 just above, so both 0 and negative amounts
                // stop here.
                if (amount < 1)
                {
                    try { UI.Notify("~y~Offer her something first.~s~ (No amount specified.)"); }
                    catch { }
                    return false;
                }

                // Player's cash on hand. Cost-gate.
                int playerCash = 0;
                try { playerCash = GTA.Game.Player.Money; } catch { }
                // An offer above the cash on hand is refused. A failed money read counts as $0.
                if (playerCash < amount)
                {
                    try { UI.Notify("~r~Can't cover that.~s~ Only $" + playerCash.ToString() + " in pocket."); }
                    catch { }
                    return false;
                }

                // Under $20 she scoffs; no cash changes hands.
                if (amount < 20)
                {
                    try { UI.Notify("~r~She scoffs.~s~ \"$" + amount.ToString() + "? Get outta here.\""); }
                    catch { }
                    try
                    {
                        OtbCore.NpcRecord scoffRec = OtbCore.GetOrCreateRecord(npc);
                        if (scoffRec != null) scoffRec.Interest = Math.Max(0, scoffRec.Interest - 2);
                    }
                    catch { }
                    // A scoff stamps only the player cooldown, so the same npc can be asked again
                    // after 15 s rather than 75 s. Her interest drops by 2, floored at 0.
                    _lastPlayerActionAtMs = nowMs;
                    return true;  // fire succeeded, just no payoff
                }

                // Acceptance chance — base 70%, shaped by the situation.
                int acceptChance = 70;
                // A wanted level above zero costs 25 points.
                try { if (GTA.Game.Player.WantedLevel > 0) acceptChance -= 25; }
                catch { }
                try
                {
                    string zone = "";
                    try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                    float[] current, baseline, extra;
                    if (!string.IsNullOrEmpty(zone) && OtbSocialTemperature.TryGetSnapshot(zone, out current, out baseline, out extra))
                    {
                        if (current != null && baseline != null && current.Length > 2 && baseline.Length > 2)
                        {
                            // Compares the third element of the zone's current and baseline
                            // arrays; a rise above 40 costs 20 points. A missing zone label, no
                            // snapshot, or arrays of length 2 or less leave the chance unchanged.
                            float rise = current[2] - baseline[2];
                            if (rise > 40f) acceptChance -= 20;
                        }
                    }
                }
                catch { }
                try
                {
                    OtbCore.NpcRecord repRec = OtbCore.GetOrCreateRecord(npc);
                    // A reputation above 40 lowers the chance by 15. A failed record read changes
                    // nothing.
                    if (repRec != null && repRec.RepWithMe > 40) acceptChance -= 15;
                }
                catch { }
                try
                {
                    int lockedHandle = PremiumLiveDialog.GetLockedPedHandlePublic();
                    // Adds 10 when this npc is the ped locked in the dialog. A zero locked handle
                    // never matches, and neither does a ped whose handle read failed and stayed 0.
                    if (lockedHandle != 0 && lockedHandle == handle) acceptChance += 10;
                }
                catch { }
                // The offer bonuses stack: $100..199 adds 10 and $200 or more adds 20.
                if (amount >= 100) acceptChance += 10;
                if (amount >= 200) acceptChance += 10;
                // Clamped to 5..95. Example: $150 while wanted, with the npc locked, gives 70 - 25
                // + 10 + 10 = 65. The best case of 70 + 10 + 10 + 10 = 100 clamps to 95.
                if (acceptChance < 5) acceptChance = 5;
                if (acceptChance > 95) acceptChance = 95;
                // Next(100) returns 0..99 and acceptance needs roll < acceptChance, so a chance of
                // 65 accepts on 65 of the 100 values.
                int roll = _rng.Next(100);
                if (roll >= acceptChance)
                {
                    try { UI.Notify("~r~She declined.~s~ \"Not today, baby.\""); }
                    catch { }
                    try
                    {
                        OtbCore.NpcRecord declineRec = OtbCore.GetOrCreateRecord(npc);
                        if (declineRec != null) declineRec.Interest = Math.Max(0, declineRec.Interest - 1);
                    }
                    catch { }
                    // No cash deducted on refusal.
                    _lastPlayerActionAtMs = nowMs;
                    // A decline stamps both cooldowns and lowers interest by 1, floored at 0.
                    if (handle != 0) _lastActionPerPedAtMs[handle] = nowMs;
                    return true;
                }

                // Cash deduction.
                try { GTA.Game.Player.Money = playerCash - amount; }
                catch { }

                // Tier resolution by cash amount.
                bool premium = false;
                string tierLabel;
                string dict;
                string anim;
                int durationMs = 35000;
                // Tiers by amount: $200 and up gets a random private clip for 45 s, $100..199
                // part1 for 35 s, $50..99 part2 for 25 s, and $20..49 the generic scenario for 10
                // s.
                if (amount >= 200)
                {
                    tierLabel = "premium"; premium = true;
                    (string d, string a) = PRIVATE_DANCES[_rng.Next(PRIVATE_DANCES.Length)];
                    dict = d; anim = a;
                    durationMs = 45000;
                }
                else if (amount >= 100)
                {
                    tierLabel = "full";
                    dict = "mini@strip_club@private_dance@part1";
                    anim = "priv_dance_p1";
                }
                else if (amount >= 50)
                {
                    tierLabel = "twerk";
                    dict = "mini@strip_club@private_dance@part2";
                    anim = "priv_dance_p2";
                    durationMs = MUTUAL_DURATION_MS;
                }
                else
                {
                    tierLabel = "basic";
                    // $20-49 → generic dance scenario.
                    dict = null; anim = null;
                    durationMs = 10000;
                }

                // Close-range approach so the dance reads face-to-face.
                float playerHeading = 0f;
                try { playerHeading = player.Heading; } catch { }
                double theta = playerHeading * System.Math.PI / 180.0;
                // Same heading-to-vector conversion as in TriggerRomanticDance, with a 1.3 m gap
                // instead of 1.5 m.
                Vector3 toward = new Vector3(
                    (float)(-System.Math.Sin(theta)),
                    (float)(System.Math.Cos(theta)),
                    0f);
                Vector3 arrive = player.Position + toward * 1.3f;
                float facingPlayer = (playerHeading + 180f) % 360f;
                try { npc.Task.GoStraightTo(arrive, 2400, facingPlayer, 0.1f); }
                catch { }
                try { Function.Call(Hash.SET_ENTITY_HEADING, player, playerHeading, 1200); }
                catch { }

                try { UI.Notify("~g~Accepted~s~ — $" + amount.ToString() + " for a " + tierLabel + " set."); }
                catch { }

                int captureDuration = durationMs;
                string capDict = dict;
                string capAnim = anim;
                // The callback checks only the npc again. The record and canon updates below run
                // for every accepted tier once that check passes.
                OtbMainThread.ScheduleIn(2500, () =>
                {
                    try
                    {
                        if (!npc.Exists() || npc.IsDead) return;
                        try { npc.Task.ClearAll(); } catch { }
                        // A null dict (the basic tier) skips the request and goes to the scenario
                        // branch.
                        if (capDict != null && TryRequestDict(capDict))
                        {
                            Function.Call(Hash.TASK_PLAY_ANIM,
                                npc, capDict, capAnim, 8.0f, -8.0f, -1, 1, 0f, false, false, false);
                            int npcHandle = 0;
                            try { npcHandle = npc.Handle; } catch { }
                            if (npcHandle != 0)
                            {
                                string fDict = capDict;
                                string fAnim = capAnim;
                                OtbMainThread.ScheduleIn(captureDuration, () =>
                                {
                                    try
                                    {
                                        Entity e = Entity.FromHandle(npcHandle);
                                        Ped pd = e as Ped;
                                        if (pd != null && pd.Exists() && !pd.IsDead)
                                        {
                                            try { pd.Task.ClearAnimation(fDict, fAnim); }
                                            catch { }
                                        }
                                    }
                                    catch { }
                                });
                            }
                            // Premium tier switches to another private dance every
                            // 12s inside the same window.
                            if (premium)
                            {
                                // Beats fall 12, 24 and 36 s after the clip starts. All three fit
                                // inside the 45 s premium window, and the break stops any beat at
                                // or past the duration.
                                for (int beat = 1; beat <= 3; beat++)
                                {
                                    int beatMs = beat * 12000;
                                    if (beatMs >= captureDuration) break;
                                    // Each beat looks the ped up again by handle and draws a fresh
                                    // random private clip. It restarts the ped on that clip only
                                    // if its dict loads; otherwise the current clip keeps playing.
                                    OtbMainThread.ScheduleIn(beatMs, () =>
                                    {
                                        try
                                        {
                                            Entity e2 = Entity.FromHandle(npcHandle);
                                            Ped p2 = e2 as Ped;
                                            if (p2 == null || !p2.Exists() || p2.IsDead) return;
                                            (string d2, string a2) = PRIVATE_DANCES[_rng.Next(PRIVATE_DANCES.Length)];
                                            if (TryRequestDict(d2))
                                            {
                                                try { p2.Task.ClearAll(); } catch { }
                                                Function.Call(Hash.TASK_PLAY_ANIM,
                                                    p2, d2, a2, 8.0f, -8.0f, -1, 1, 0f, false, false, false);
                                            }
                                        }
                                        catch { }
                                    });
                                }
                            }
                        }
                        else
                        {
                            // Generic dance for the $20-49 tier or a missing dict.
                            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE,
                                npc, "WORLD_HUMAN_DANCE", captureDuration, true);
                        }

                        // Interest boost — paying = real interest.
                        try
                        {
                            OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(npc);
                            if (r != null)
                            {
                                r.Interest = Math.Min(100, r.Interest + 1);
                                if (r.KeyEvents == null) r.KeyEvents = new List<string>();
                                r.KeyEvents.Add("paid_dance@" + unchecked(GTA.Game.GameTime).ToString()
                                    + ":$" + amount.ToString() + ":" + tierLabel);
                                if (r.KeyEvents.Count > 12) r.KeyEvents.RemoveAt(0);
                            }
                        }
                        catch { }

                        // Community heat for paid_dance.
                        try
                        {
                            string z2 = "";
                            try { z2 = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; } catch { }
                            OtbCanon.Publish(OtbCanon.FactKind.Deal, "@you", "freelancer", "", z2, player.Position,
                                "Player paid for a " + tierLabel + " dance" + (string.IsNullOrEmpty(z2) ? "" : " on " + z2) + ".");
                        } catch { }
                    }
                    catch (Exception ex)
                    {
                        try { OtbCrashTrail.Log("Dance.paid.apply.ex", ex.Message); } catch { }
                    }
                });

                // Stamped after scheduling, so both cooldowns cover the accepted case even if the
                // callback later returns early.
                _lastPlayerActionAtMs = nowMs;
                if (handle != 0) _lastActionPerPedAtMs[handle] = nowMs;
                try { OtbCrashTrail.Log("Dance.paid", "tier=" + tierLabel + " $" + amount.ToString()
                    + " chance=" + acceptChance.ToString() + " roll=" + roll.ToString()); }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Dance.paid.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>One-line summary for /otbdiag.</summary>
        public static string DiagSummary()
        {
            try
            {
                // Counts the distinct handles ever stamped. The dictionary is private and this
                // class only adds or overwrites entries, so the count does not fall when peds
                // disappear.
                return "tracked=" + _lastActionPerPedAtMs.Count.ToString();
            }
            catch { return "?"; }
        }
    }
}
