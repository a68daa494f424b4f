using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// "Waking back at home."
    ///
    /// When the player comes back to life after dying, they are moved to the
    /// nearest safehouse they have bought, with a "You woke up" notification.
    ///
    /// Mechanism:
    ///   1. Track the transition dead(t-1) && alive(t), which marks the game's
    ///      own respawn.
    ///   2. If no surrender / sentence transition is running and the player owns
    ///      a house, relocation is scheduled SETTLE_MS later.
    ///   3. On that tick, if the player is still alive, the screen fades out, the
    ///      player is moved to the house entrance and the screen fades back in.
    /// </summary>
    static class OtbHomeRespawn
    {
        // Tick settle: wait this many ms after detecting return-to-life before relocating
        // (gives GTA's auto-respawn time to finish before we override)
        const int SETTLE_MS = 1500;

        public static bool Enabled = true;

        /// <summary>
        /// Holds the previous tick's death state; the dead-to-alive edge, not the alive state,
        /// triggers a relocation.
        /// </summary>
        static bool _wasDead = false;
        static int  _relocateAtMs = 0;            // 0 = not waiting
        static Vector3 _pendingHome = Vector3.Zero;
        static bool _relocating = false;

        /// <summary>Load ENABLED from the ini section <c>[HOME_RESPAWN]</c>.</summary>
        public static void LoadFromIni(GTA.ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("HOME_RESPAWN", "ENABLED", Enabled); } catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            // Relocate blocks in Script.Wait, so this guard keeps a re-entered tick from starting
            // a second relocation while the fade and move are in progress.
            if (_relocating) return;

            Ped pc = null;
            try { pc = LSL.player?.Character; } catch { }
            if (pc == null || !pc.Exists()) return;

            bool nowDead = false;
            try { nowDead = pc.IsDead; } catch { }

            int now;
            try { now = Game.GameTime; } catch { now = 0; }

            // Phase 1: waiting to relocate after detecting return-to-life
            if (_relocateAtMs != 0)
            {
                // Phase 1 returns early on every tick while waiting, so a second death in the
                // settle window cannot schedule another move; _wasDead is still updated so the
                // next dead-to-alive edge is detected cleanly.
                if (now >= _relocateAtMs)
                {
                    _relocateAtMs = 0;
                    // The player may have died again during the settle window; only a still-alive
                    // player is moved, otherwise the pending relocation is dropped.
                    if (!nowDead) Relocate(pc);
                }
                _wasDead = nowDead;
                return;
            }

            // Phase 2: detect transition dead → alive. Schedule the relocation.
            if (_wasDead && !nowDead)
            {
                // Was dead last tick, now alive — possible auto-respawn event
                bool surrenderActive = false;
                try { surrenderActive = OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive; } catch { }

                if (!surrenderActive)
                {
                    Vector3 home = NearestPurchasedHome(pc);
                    if (home != Vector3.Zero)
                    {
                        _pendingHome = home;
                        // GameTime of 0 (read failed) is replaced by 1 so the deadline is never 0,
                        // because a zero _relocateAtMs means "not waiting" and would silently
                        // cancel the relocation.
                        _relocateAtMs = (now == 0 ? 1 : now) + SETTLE_MS;
                    }
                }
            }

            _wasDead = nowDead;
        }

        static void Relocate(Ped pc)
        {
            _relocating = true;
            try
            {
                // Honor surrender / sentence transition guards
                try
                {
                    // The surrender / sentence check is repeated here because either transition
                    // may have started during the SETTLE_MS wait after scheduling.
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive ||
                        OtbCriminalRecord.IsSentenceTransitionActive) return;
                }
                catch { }

                // Vector3.Zero is the "no home" sentinel, so a house whose entrance lies exactly
                // at the origin can never be a respawn target.
                if (_pendingHome == Vector3.Zero) return;

                // Screen fade out
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 400); } catch { }
                // Wait slightly longer than the 400 ms fade so the teleport happens on a fully
                // black screen.
                try { Script.Wait(450); } catch { }

                // Set position
                try
                {
                    pc.Position = _pendingHome;
                }
                catch { }

                try { Script.Wait(250); } catch { }

                // Screen fade in
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 500); } catch { }

                // Notify
                try { UI.Notify("~b~You woke up back at your safehouse.~s~"); } catch { }
                try { OtbCrashTrail.Log("HomeRespawn", "respawned at safehouse"); } catch { }
            }
            catch
            {
                // Best-effort: if anything fails, at least unfade the camera so the player can move
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 200); } catch { }
            }
            finally
            {
                // Cleared in finally so every exit path, including the early returns above, leaves
                // no stale target and re-enables OnTick.
                _pendingHome = Vector3.Zero;
                _relocating = false;
            }
        }

        /// <summary>
        /// Find the entrance of the purchased StashHouse nearest to the player.
        /// Returns Vector3.Zero if no purchased home exists.
        /// </summary>
        static Vector3 NearestPurchasedHome(Ped pc)
        {
            try
            {
                StashHouseHandler sh = LSL.HouseHandler;
                if (sh == null || sh.Houses == null) return Vector3.Zero;

                Vector3 playerPos = Vector3.Zero;
                try { playerPos = pc.Position; } catch { }

                Vector3 nearest = Vector3.Zero;
                float nearestDist = float.MaxValue;
                // Linear scan keeps the smallest distance; on ties the first house in list order
                // wins. If the position read failed, distances are measured from the origin.
                foreach (var h in sh.Houses)
                {
                    if (h == null || !h.IsPurchased) continue;

                    try
                    {
                        // A house whose distance throws is skipped rather than aborting the whole
                        // search.
                        float d = playerPos.DistanceTo(h.entrancePos);
                        if (d < nearestDist)
                        {
                            nearestDist = d;
                            nearest = h.entrancePos;
                        }
                    }
                    catch { }
                }

                // Stays Vector3.Zero when no purchased house exists, which the caller reads as "do
                // not relocate".
                return nearest;
            }
            catch { return Vector3.Zero; }
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Unsolicited homie recruitment offers
    //
    // An NPC from the player's own gang walks up to the player and asks to
    // join the crew, without a corner or text prompt. Fires when the player's
    // fame / notoriety crosses milestones. Accept/reject via keypress.
    //
    // Lifecycle:
    //   OnTick:
    //     1. TickPending — if there's an open offer, check B/N press or expire 25s
    //     2. Every 90s — poll for player notoriety milestones
    //     3. On a new milestone (or a 5% roll once score reaches 100), walk up
    //        a nearby candidate NPC who is a member of the player's gang and
    //        not already in the crew
    //
    // Never fires when the crew is at cap (max 4).
    // ═══════════════════════════════════════════════════════════════════════
    internal static class OtbHomieRecruitOffers
    {
        public static bool Enabled = true;

        // Cadence
        const int POLL_INTERVAL_MS         = 90000;   // 90s between milestone polls
        /// <summary>
        /// Only set when an offer actually begins, so failed polls (no candidate, no roll) do not
        /// start the 4-minute cooldown.
        /// </summary>
        const int OFFER_COOLDOWN_MS        = 240000;  // 4 min between approaches (rate-limit)
        const int OFFER_DECISION_WINDOW_MS = 25000;   // 25s response window

        // Milestone thresholds — fame. Each fires once per session (latched in HashSet).
        static readonly int[] MILESTONES = new int[] { 25, 50, 100, 200 };
        /// <summary>
        /// Latched milestones are kept only in memory, so every milestone can fire again after a
        /// script reload.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> _firedMilestones
            = new System.Collections.Generic.HashSet<int>();

        static int _lastPollAtMs = 0;
        static int _lastOfferAtMs = 0;

        // Pending offer state
        class PendingOffer
        {
            public int    PedHandle;
            public string Motivation;
            public int    ExpiresAtMs;
        }
        static PendingOffer _pending = null;

        // Idle motivations per tier — flavor-driven, distinct from corner-sell phrasing.
        // First milestone (25 fame): curious-stranger
        static readonly string[] FIRST_MOTIVATIONS = new string[] {
            "Yo. I been watching how you move. I'm tryna get down with whatever you got going.",
            "I respect what you doin out here. Lemme put work in with y'all.",
            "Bruh, I'm tired of working for nothing. You eatin — let me eat too.",
            "I got no set, no people. You runnin somethin real. I'm in if you'll have me."
        };
        // Second milestone (50 fame): war/beef-driven
        static readonly string[] SECOND_MOTIVATIONS = new string[] {
            "The opps killed my lil cousin last month. I heard you been touchin them. I want in.",
            "I owe somebody money and they ain't playin. I work for you, I get the protection.",
            "I been in the joint for 4 years. Came home to nothin. Y'all my family now if you'll let me.",
            "Heard you ran them niggas out of Strawberry last week. I want in on the next one."
        };
        // Third milestone (100 fame): respect / legacy
        static readonly string[] THIRD_MOTIVATIONS = new string[] {
            "Bruh, the whole hood is talkin bout you. I gotta be on this side of it.",
            "My pops was a real one and they took him from me 5 years ago. You the only one out here actually doin somethin.",
            "I been savin to flip my own pack but ain't nobody plug me. You the one. Lemme run for you.",
            "They put a hit on my brother. I need shooters. You got shooters. We can be useful to each other."
        };
        // Fourth milestone (200 fame): legendary homie
        static readonly string[] FOURTH_MOTIVATIONS = new string[] {
            "I been a shooter for 15 years. Three sets disbanded under me. Y'all the real deal — I'm the last piece you need.",
            "Just got out the feds. Done sitting on the bench. Put me on, I'll show you why they call me what they call me.",
            "My whole bloodline used to run this block before they got smoked off. I'm bringin it back through you.",
            "I'm the dude opps cross the street to avoid. You don't need me to ASK to join. You need me, period."
        };
        // Generic fallback
        static readonly string[] GENERIC_MOTIVATIONS = new string[] {
            "Y'all hiring? I want in.",
            "I'm with whatever you're doing. Just put me on.",
            "I been needin a fam like this. Lemme prove I belong."
        };

        // Starter-name pool for the new homie.
        // Each accepted offer assigns NPC.AssignedName from this pool if the
        // NPC didn't already have one.
        static readonly string[] STARTER_NAMES = new string[] {
            "Trell",   "Marcus", "DeShawn", "Quan",   "Tay",    "JuJu",
            "Boog",    "Mooka",  "Shooter", "Wavy",   "Khalil", "Rico",
            "Tre",     "Frank",  "Block",   "Smoke",  "Rambo",  "Mac",
            "Cuzz",    "Tank",   "Dre",     "Pook",   "Lo",     "Snipe"
        };

        static void TickPending()
        {
            if (_pending == null) return;
            try
            {
                int now = Environment.TickCount;
                // Environment.TickCount is also the source of ExpiresAtMs; GameTime is not mixed
                // in here.
                if (now > _pending.ExpiresAtMs)
                {
                    ExpireOffer("timed out");
                    return;
                }

                // Resolve ped by handle
                Ped target = null;
                try
                {
                    var e = Entity.FromHandle(_pending.PedHandle);
                    var p = e as Ped;
                    if (p != null) target = p;
                }
                catch { }
                // A despawned or dead recruit closes the offer at once instead of waiting out the
                // 25 s window.
                if (target == null || !target.Exists() || target.IsDead)
                {
                    ExpireOffer("ped gone");
                    return;
                }

                // Keypress reads — edge-trigger so holding doesn't fire multiple times
                bool bHeld = false, nHeld = false;
                try { bHeld = Game.IsKeyPressed(System.Windows.Forms.Keys.B); } catch { }
                try { nHeld = Game.IsKeyPressed(System.Windows.Forms.Keys.N); } catch { }
                // Both controls are disabled on every tick the offer is open, since a disable
                // lasts only for the current frame.
                try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 47, true); } catch { }  // suppress control 47 while the offer is open
                try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 51, true); } catch { }  // suppress control 51 while the offer is open

                // Edge-triggered: acts only on the tick the key goes down, so a held key resolves
                // the offer once. B takes priority if both go down on the same tick.
                if (bHeld && !_bHeldLast) { AcceptOffer(target); }
                else if (nHeld && !_nHeldLast) { RejectOffer(target); }

                _bHeldLast = bHeld;
                _nHeldLast = nHeld;
            }
            catch { }
        }
        /// <summary>
        /// Previous-tick key states for the edge trigger; they persist across offers, so a key
        /// still held from before a new offer must be released first.
        /// </summary>
        static bool _bHeldLast = false;
        static bool _nHeldLast = false;

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // Always process pending even between polls
                TickPending();

                int now = Environment.TickCount;
                // Subtraction keeps working after TickCount wraps negative. With _lastPollAtMs at
                // 0 (never polled) the first poll runs at once.
                if (_lastPollAtMs != 0 && now - _lastPollAtMs < POLL_INTERVAL_MS) return;
                _lastPollAtMs = now;

                // Gate: player must have a clique (otherwise no one cares)
                if (!OtbPlayerClique.IsFounded) return;
                // Gate: crew not at cap
                if (OtbCrew.Count >= 4) return;
                // Gate: cooldown between recruit-offer events (rate-limit)
                if (_lastOfferAtMs != 0 && now - _lastOfferAtMs < OFFER_COOLDOWN_MS) return;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return;
                if (player.IsInCombat || player.IsFleeing) return;
                if (player.IsInVehicle()) return;

                // Hot or grace → no walk-up recruiting (would look like an attack)
                try { if (OtbCombatPressure.IsHotOrGrace()) return; } catch { }

                // Resolve current notoriety milestone
                int fame = 0;
                try { fame = OtbPlayerClique.CliqueFame; } catch { }
                int notori = 0;
                try { notori = OtbPlayerProfile.NotorietyScore(); } catch { }
                // The higher of fame and notoriety drives milestones, e.g. fame 30 and notoriety
                // 120 gives score 120, which crosses 25, 50 and 100.
                int score = Math.Max(fame, notori);

                // Crossed a NEW milestone? (each fires once)
                int  firedMilestone = 0;
                // Only the lowest unfired milestone is taken per poll, so a score of 120 walks
                // through 25, 50, 100 on successive offers, each at least 4 minutes apart.
                foreach (int t in MILESTONES)
                {
                    if (score >= t && !_firedMilestones.Contains(t))
                    {
                        firedMilestone = t;
                        break;
                    }
                }

                // Otherwise: 5% chance to fire once score reaches 100 (variety)
                bool fireOffer = false;
                if (firedMilestone > 0) fireOffer = true;
                else if (score >= 100)
                {
                    // A fresh Random per call is seeded from the clock; polls are 90 s apart, so
                    // repeated seeds are not a concern here.
                    int roll = new Random().Next(100);
                    if (roll < 5) fireOffer = true;
                }

                if (!fireOffer) return;

                // Find a candidate NPC nearby — member of the player's gang, not in the crew
                Ped candidate = PickRecruitCandidate(player);
                if (candidate == null) return;

                string motivation = PickMotivation(firedMilestone);
                BeginOffer(player, candidate, motivation);
                // The milestone is latched only after a candidate was found, so a milestone with
                // nobody nearby is retried on the next poll.
                if (firedMilestone > 0) _firedMilestones.Add(firedMilestone);
                _lastOfferAtMs = now;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("HomieRecruitOffers.tick.ex", ex.Message); } catch { } }
        }

        static Ped PickRecruitCandidate(Ped player)
        {
            try
            {
                Ped[] nearby = null;
                // The cache is tried first; World.GetNearbyPeds is used only when the cache yields
                // null, not when it yields an empty array.
                try { nearby = OtbNearbyCache.GetCached(40f); } catch { }
                if (nearby == null)
                {
                    try { nearby = World.GetNearbyPeds(player, 40f); } catch { }
                }
                if (nearby == null) return null;

                Vector3 me = player.Position;
                int myHandle = 0;
                try { myHandle = player.Handle; } catch { }

                // Compute hash for the player's family so we can reject rival-gang NPCs.
                uint myFamilyHash = 0u;
                try
                {
                    string fn = OtbPlayerGang.PlayerUmbrellaFaction ?? "";
                    if (!string.IsNullOrEmpty(fn)) myFamilyHash = OtbFactionRel.HashFor(fn);
                }
                catch { }

                Ped best = null;
                float bestD = float.MaxValue;
                foreach (Ped p in nearby)
                {
                    if (p == null) continue;
                    int h = 0;
                    try { h = p.Handle; } catch { }
                    // Handle 0 marks a ped whose handle could not be read; the player's own ped is
                    // excluded too.
                    if (h == 0 || h == myHandle) continue;
                    try { if (!p.Exists() || p.IsDead) continue; } catch { continue; }
                    try { if (p.IsInVehicle() || p.IsInCombat || p.IsFleeing || p.IsRagdoll) continue; } catch { continue; }

                    // Skip law-enforcement ped types (cop, SWAT, army).
                    try
                    {
                        int pedType = Function.Call<int>(Hash.GET_PED_TYPE, p);
                        if (pedType == 6 || pedType == 27 || pedType == 29) continue;
                    }
                    catch { }

                    try
                    {
                        var rec = OtbCore.GetOrCreateRecord(p);
                        if (rec != null && OtbCrew.IsInCrew(rec.Fingerprint)) continue; // already recruited
                    }
                    catch { }

                    try
                    {
                        uint pFam = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, p.Handle);
                        // A recognized gang other than the player's is a rival — never a recruit
                        if (myFamilyHash != 0 && pFam != 0 && pFam != myFamilyHash)
                        {
                            string[] gangNamesCheck = new string[] {
                                "Families", "Ballas", "Vagos", "Marabunta Grande", "Aztecas", "The Lost MC", "Triads"
                            };
                            bool isGangFaction = false;
                            foreach (string gn in gangNamesCheck)
                            {
                                try { if (OtbFactionRel.HashFor(gn) == pFam) { isGangFaction = true; break; } }
                                catch { }
                            }
                            if (isGangFaction) continue;
                        }
                    }
                    catch { }

                    // Gender: male only
                    try { if (p.Gender != Gender.Male) continue; } catch { }

                    // Must be a gang member, and from the player's own gang when one is set
                    try
                    {
                        if (!OtbGangSpeech.IsGangMember(p)) continue;
                        string myGang = OtbPlayerGang.PlayerUmbrellaFaction ?? "";
                        if (!string.IsNullOrEmpty(myGang))
                        {
                            PremiumNightlife.GangProfile profile = PremiumNightlife.GetGangProfile(p);
                            if (profile == null || !string.Equals(profile.Name, myGang, StringComparison.OrdinalIgnoreCase)) continue;
                        }
                    }
                    catch { continue; }

                    float d = 100f;
                    try { d = p.Position.DistanceTo(me); } catch { }
                    // Accepted band is 4 to 30 m, narrower than the 40 m search radius; the
                    // nearest ped in the band wins.
                    if (d > 30f) continue; // close enough to talk to
                    if (d < 4f) continue;   // too close — implies they bumped into us
                    if (d < bestD) { bestD = d; best = p; }
                }
                return best;
            }
            catch { return null; }
        }

        static string PickMotivation(int milestone)
        {
            string[] pool;
            switch (milestone)
            {
                case 25:  pool = FIRST_MOTIVATIONS;  break;
                case 50:  pool = SECOND_MOTIVATIONS; break;
                case 100: pool = THIRD_MOTIVATIONS;  break;
                case 200: pool = FOURTH_MOTIVATIONS; break;
                // Milestone 0 (a random 5% roll) and any unlisted value use the generic pool.
                default:  pool = GENERIC_MOTIVATIONS; break;
            }
            try { return pool[new Random().Next(pool.Length)]; }
            catch { return "Yo, I been watching how you move. I'm tryna get down."; }
        }

        static void BeginOffer(Ped player, Ped candidate, string motivation)
        {
            try
            {
                int h = 0;
                try { h = candidate.Handle; } catch { }
                // The handle is captured now because the scheduled callback and the pending offer
                // re-resolve the ped by handle later.
                if (h == 0) return;

                // Face + walk toward the player
                try { candidate.BlockPermanentEvents = true; } catch { }
                try { candidate.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }
                // Persistence and blocked events keep the ped from despawning or reacting to
                // ambient events during the 25 s decision window.
                try { candidate.IsPersistent = true; } catch { }

                // Walk to the player.
                try
                {
                    Function.Call(Hash.TASK_GO_TO_ENTITY,
                        candidate.Handle, player.Handle, -1, 2.0f, 1.5f, 0, 0);
                }
                catch { }

                // After 2.0s, face the player.
                OtbMainThread.ScheduleIn(2000, () =>
                {
                    try
                    {
                        Ped pc = LSL.player?.Character;
                        if (pc == null) return;
                        Entity e = GTA.Entity.FromHandle(h);
                        var p = e as Ped;
                        if (p == null) return;
                        if (!p.Exists() || p.IsDead) return;
                        try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p.Handle, pc.Handle, 1500); } catch { }
                    }
                    catch { }
                });

                // Set only after the walk was issued; a failure earlier leaves no pending offer.
                _pending = new PendingOffer {
                    PedHandle  = h,
                    Motivation = motivation,
                    ExpiresAtMs = Environment.TickCount + OFFER_DECISION_WINDOW_MS
                };

                try { UI.Notify("~b~Homie wants in:~s~ \"" + motivation + "\""); } catch { }
                try { UI.Notify("~g~[B] put him on~s~     ~r~[N] tell him no~s~"); } catch { }
                try { OtbCrashTrail.Log("HomieRecruitOffers.begin", "h=" + h); } catch { }
            }
            catch { }
        }

        static void AcceptOffer(Ped target)
        {
            try
            {
                // Every recruited NPC gets a name.
                try
                {
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                    // An existing name is kept; only unnamed records get a starter name, and names
                    // may repeat between recruits.
                    if (rec != null && string.IsNullOrEmpty(rec.AssignedName))
                    {
                        rec.AssignedName = PickStarterName();
                    }
                }
                catch { }

                // Arm the recruit with a pistol and a seasoned gang threat tier.
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, target.Handle, (uint)WeaponHash.Pistol, 200, false, true); } catch { }
                try { OtbThreatTier.Apply(target, OtbThreatTier.Tier.GangSeasoned); } catch { }

                // Join the player's group and relationship group.
                try
                {
                    Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, target.Handle, Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player.Handle));
                    Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, target.Handle, true);
                    Ped pc = LSL.player?.Character;
                    if (pc != null)
                    {
                        // Putting the recruit in the player's relationship group keeps it from
                        // treating the player's side as hostile.
                        Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, target.Handle, Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, pc.Handle));
                    }
                }
                catch { }

                try { OtbCrew.Recruit(target, OtbCrew.Role.Shooter); } catch { }
                try
                {
                    Ped pc = LSL.player?.Character;
                    if (pc != null) target.Task.FollowToOffsetFromEntity(pc, new Vector3(0f, -1f, 0f), 1.8f, -1, 1.5f, true);
                }
                catch { }

                try { UI.Notify("~g~New homie:~s~ on the team."); } catch { }
                // Reads _pending before it is cleared below; if _pending were already null this
                // throws, and the catch swallows it.
                try { OtbCrashTrail.Log("HomieRecruitOffers.accept", "h=" + _pending.PedHandle); } catch { }
            }
            catch { }
            // Cleared outside the try so the offer always closes, even if any step above failed.
            _pending = null;
        }

        static void RejectOffer(Ped target)
        {
            try
            {
                try { target.BlockPermanentEvents = false; } catch { }
                try { target.Task.WanderAround(); } catch { }
                try { UI.Notify("~o~Told him no.~s~"); } catch { }
                try { OtbCrashTrail.Log("HomieRecruitOffers.reject", "h=" + _pending.PedHandle); } catch { }
            }
            catch { }
            // Cleared outside the try so a failure while dismissing the ped still closes the
            // offer.
            _pending = null;
        }

        static void ExpireOffer(string why)
        {
            try
            {
                Ped target = null;
                try
                {
                    var e = Entity.FromHandle(_pending.PedHandle);
                    var p = e as Ped;
                    if (p != null) target = p;
                }
                catch { }
                if (target != null && target.Exists())
                {
                    try { target.BlockPermanentEvents = false; } catch { }
                    try { target.Task.WanderAround(); } catch { }
                }
                try { UI.Notify("~o~Recruit walked off.~s~ (" + why + ")"); } catch { }
                try { OtbCrashTrail.Log("HomieRecruitOffers.expire", why); } catch { }
            }
            catch { }
            // Cleared outside the try so a timed-out or vanished recruit always ends the offer.
            _pending = null;
        }

        static string PickStarterName()
        {
            try
            {
                System.Random rng = new System.Random();
                return STARTER_NAMES[rng.Next(STARTER_NAMES.Length)];
            }
            catch { return "Homie"; }
        }
    }

    internal static class OtbHomiesHype
    {
        public static bool Enabled = true;
        static readonly Random rng = new Random();

        public static void OnPlayerKill(string victimGang, string victimName, string victimNickname)
        {
            if (!Enabled) return;
            // Hype fires only when the player set their gang by hand, and never for kills of their
            // own gang.
            if (!OtbPlayerGang.IsManuallySet) return;
            if (string.IsNullOrEmpty(victimGang)) return;
            string playerGang = OtbPlayerGang.PlayerUmbrellaFaction ?? "";
            if (string.Equals(playerGang, victimGang, StringComparison.OrdinalIgnoreCase)) return;

            // Runs off the game thread so the 1.5 to 3.5 s sleeps between posts do not stall the
            // tick.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Posts 1 or 2 messages per kill.
                    int n = 1 + rng.Next(2);
                    for (int i = 0; i < n; i++)
                    {
                        string handle = RandomHomieName();
                        // Gang prefix is at most 3 characters, e.g. "Ballas" gives "bal"; an empty
                        // gang gives an empty prefix rather than throwing.
                        string twitterHandle = "@" + handle.ToLowerInvariant().Replace(" ", "_") + "_" + playerGang.ToLowerInvariant().Substring(0, Math.Min(3, playerGang.Length)) + rng.Next(10, 999);
                        // Event id is the hash modulo 99999, zero-padded to 5 digits, e.g. 42
                        // gives "00042".
                        string ev = "SYN-HOMIE-HYPE-" + (Math.Abs((handle + i + victimName + DateTime.UtcNow.Ticks).GetHashCode()) % 99999).ToString("D5");
                        string text = ComposeHype(playerGang, victimGang, string.IsNullOrEmpty(victimNickname) ? victimName : victimNickname);
                        try
                        {
                            OtbTwitterFeed.Post(twitterHandle, handle, text, "Ally", playerGang, null, false, false, ev, null, false, false);
                            try { OtbPersonaVoice.RecordTweet(twitterHandle, text); } catch { }
                        }
                        catch { }
                        System.Threading.Thread.Sleep(1500 + rng.Next(2000));
                    }
                    try { OtbCrashTrail.Log("HomiesHype.fired", playerGang + " on " + victimGang); } catch { }
                }
                catch { }
            });
        }

        static string ComposeHype(string playerGang, string victimGang, string victimTag)
        {
            string[] t = new string[]
            {
                "twin caught one of them " + victimGang + " niggas slippin. salute " + (OtbTwitterFeed.PlayerHandle ?? "@YOU"),
                "yall see what twin did to " + victimTag + "? " + playerGang + " run this",
                (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " on demon time today. " + victimGang + " keep losin",
                "another " + victimGang + " down. " + playerGang + " up. salute " + (OtbTwitterFeed.PlayerHandle ?? "@YOU"),
                "thats my dawg. " + victimTag + " thought it was sweet. wasn't",
                "we keep eatin. " + playerGang + " on top. " + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " a problem"
            };
            // The shared rng is also used from the background task; only one hype task's draws are
            // shown here.
            return t[rng.Next(t.Length)];
        }

        static string RandomHomieName()
        {
            string[] names = new string[]
            {
                "Twin", "Cuz", "Bigs", "Killa", "Tre", "Smoke", "Marlo", "DJ",
                "Lonzo", "Boots", "Ace", "Champ", "Reek", "Slim", "Trigga",
                "Loaf", "Real"
            };
            return names[rng.Next(names.Length)];
        }
    }
}
