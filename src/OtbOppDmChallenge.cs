/*
 * Runs a single meetup challenge that starts from a DM. When a hostile or gang DM contains meetup
 * wording, Start picks a spot for the resolved gang, marks it with a blip and a waypoint, and
 * posts the opp's reply. The pending challenge lives in the static _active field, and OnTick polls
 * it every tick. Once the player comes within 85 units, SpawnConfrontation creates one unarmed
 * brawler or two to three armed gang peds near the spot. OnTick then ends the challenge as a
 * player win, an opp win, a no-show or a silent timeout, and Clear drops the state.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Every public entry point wraps its work in try/catch, so a failure here never propagates
    /// into the calling script.
    /// </summary>
    internal static class OtbOppDmChallenge
    {
        /// <summary>
        /// Null when no challenge is pending; Start assigns it and only Clear sets it back to null.
        /// </summary>
        private static Challenge _active;
        /// <summary>
        /// Time the player has to come within 85 units after Start. 600000 ms is ten minutes of
        /// game time, after which a no-show is posted.
        /// </summary>
        private const int ARRIVAL_WINDOW_MS = 600000;
        /// <summary>
        /// Maximum life of a spawned confrontation. It counts from the spawn because
        /// SpawnConfrontation resets StartedAtMs. 720000 ms is twelve minutes, after which the
        /// challenge is dropped with no result post.
        /// </summary>
        private const int CONFRONT_LIFE_MS = 720000;

        /// <summary>
        /// Entry point for a DM the player sent. It starts a challenge only when
        /// ShouldStartChallenge accepts it, and it passes playerInitiated so the opp's reply reads
        /// as accepting the invitation.
        /// </summary>
        public static void OnPlayerDm(string handle, string name, string fp, string arch, string gang, bool hostile, string body)
        {
            try
            {
                if (!ShouldStartChallenge(hostile, gang, body)) return;
                Start(handle, name, fp, arch, gang, body, true);
            }
            catch { }
        }

        /// <summary>
        /// Entry point for an opp's reply. Unlike the player path, a gang alone is not enough here:
        /// the sender must be hostile and the message must contain meetup wording.
        /// </summary>
        public static void OnOppDmReply(string handle, string name, string fp, string arch, string gang, bool hostile, string body)
        {
            try
            {
                if (!hostile) return;
                if (!HasLocationChallengeLanguage(body)) return;
                Start(handle, name, fp, arch, gang, body, false);
            }
            catch { }
        }

        /// <summary>
        /// Per-tick state machine. Before the spawn it checks distance and then the arrival
        /// deadline. After the spawn it checks in a fixed order, so if the last ped dies on the
        /// same tick as the player, the player win is posted.
        /// </summary>
        public static void OnTick()
        {
            try
            {
                if (_active == null) return;
                // With no live player ped the whole tick is skipped, so no deadline is acted on
                // until a player ped exists again.
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;

                int now = Game.GameTime;
                if (!_active.Spawned)
                {
                    // Starts at an unreachable distance so that a failed position read counts as
                    // not arrived instead of triggering the spawn.
                    float dist = 99999f;
                    try { dist = player.Position.DistanceTo(_active.Spot); } catch { }
                    // Spawning happens on the first tick inside 85 units, and the early return
                    // skips the deadline check on that tick.
                    if (dist <= 85f)
                    {
                        SpawnConfrontation(player);
                        return;
                    }
                    // The arrival deadline only applies before the spawn; once peds exist, only
                    // the life limit below can expire the challenge.
                    if (now >= _active.DeadlineAtMs)
                    {
                        PostNoShow();
                        Clear();
                        return;
                    }
                }
                else
                {
                    // AllPedsDead returns false when no ped handles were recorded, so a
                    // confrontation whose spawns all failed can only end by player death or by the
                    // life limit.
                    if (AllPedsDead())
                    {
                        PostPlayerWin();
                        Clear();
                        return;
                    }
                    bool playerDead = false;
                    try { playerDead = player.IsDead; } catch { }
                    if (playerDead)
                    {
                        PostOppWin();
                        Clear();
                        return;
                    }
                    // Timeout with no post at all. For example, if the peds spawned at 100000 ms,
                    // the challenge clears on the first tick after 820000 ms.
                    if ((now - _active.StartedAtMs) > CONFRONT_LIFE_MS)
                    {
                        Clear();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Both public resets route to Clear, which drops any pending challenge without posting a
        /// result.
        /// </summary>
        public static void Reset() => Clear();
        public static void Wipe() => Clear();

        private static bool ShouldStartChallenge(bool hostile, string gang, string body)
        {
            // A non-hostile sender still qualifies when a gang is given; the message is rejected
            // only when both are missing.
            if (!hostile && string.IsNullOrWhiteSpace(gang)) return false;
            if (string.IsNullOrWhiteSpace(body)) return false;
            return HasLocationChallengeLanguage(body);
        }

        /// <summary>
        /// A case-insensitive substring test on the lowered body. "drop" only counts together with
        /// "loc", "addy" or "pin", so "drop the pin" matches but "drop it" does not. A null body is
        /// treated as empty and fails.
        /// </summary>
        private static bool HasLocationChallengeLanguage(string body)
        {
            string t = (body ?? "").ToLowerInvariant();
            return (t.Contains("drop") && (t.Contains("loc") || t.Contains("addy") || t.Contains("pin"))) ||
                   t.Contains("send addy") || t.Contains("send the addy") || t.Contains("send location") ||
                   t.Contains("where you at") || t.Contains("pull up") || t.Contains("slide") ||
                   t.Contains("meet me") || t.Contains("link up") || t.Contains("come outside") ||
                   t.Contains("run the fade") || t.Contains("fight me") || t.Contains("shoot it out");
        }

        /// <summary>
        /// Creates the challenge record, the map marker and the waypoint, then posts the opp's DM
        /// and a grudge note. It returns without changes when a challenge is already pending or no
        /// spot could be picked.
        /// </summary>
        private static void Start(string handle, string name, string fp, string arch, string gang, string body, bool playerInitiated)
        {
            try
            {
                // PostNoShow, PostPlayerWin and PostOppWin each set ResultPosted just before
                // OnTick calls Clear. So in practice this blocks any new challenge until the
                // current one has been cleared.
                if (_active != null && !_active.ResultPosted)
                {
                    try { UI.Notify("~o~Opp DM:~s~ you already have a live drop. Pull up or let it expire."); } catch { }
                    return;
                }

                // The gang comes from the argument or is guessed from the message text, with
                // Ballas as the fallback, so it is never empty.
                string resolvedGang = ResolveGang(gang, body);
                Vector3 spot = PickChallengeSpot(resolvedGang, out string label);
                // Vector3.Zero signals that no spot could be picked, and the challenge is
                // abandoned before any state is set.
                if (spot == Vector3.Zero) return;

                // An empty handle gets a generated one. For example, gang "Ballas" lowers to
                // "ballas", is cut to "balla" and gives "@opp_balla_417"; the display name then
                // falls back to "opp_balla_417".
                string normalizedHandle = NormalizeHandle(handle, resolvedGang);
                // Mode is "fight" when IsFightOnly matches and "shootout" otherwise, so "fight me"
                // both starts a challenge and selects fight mode. The arrival deadline is fixed
                // here at ten minutes after now.
                _active = new Challenge
                {
                    Handle = normalizedHandle,
                    Name = string.IsNullOrWhiteSpace(name) ? normalizedHandle.TrimStart('@') : name,
                    Fingerprint = fp ?? "",
                    Archetype = string.IsNullOrWhiteSpace(arch) ? "GangYN" : arch,
                    Gang = resolvedGang,
                    Mode = IsFightOnly(body) ? "fight" : "shootout",
                    Spot = spot,
                    Label = label,
                    StartedAtMs = Game.GameTime,
                    DeadlineAtMs = Game.GameTime + ARRIVAL_WINDOW_MS
                };

                // The blip's handle is stored instead of the object so SpawnConfrontation or Clear
                // can delete the blip later. A failure to create the blip does not stop the
                // challenge.
                try
                {
                    Blip b = World.CreateBlip(spot);
                    if (b != null)
                    {
                        try { b.Sprite = (BlipSprite)390; } catch { }
                        try { b.Color = BlipColor.Red; } catch { }
                        try { b.IsShortRange = false; } catch { }
                        try { b.Scale = 1.15f; } catch { }
                        try { b.Name = "Opp drop: " + _active.Name; } catch { }
                        _active.BlipHandle = b.Handle;
                    }
                }
                catch { }
                try { Function.Call(Hash.SET_NEW_WAYPOINT, spot.X, spot.Y); } catch { }

                // Player-initiated challenges get an accepting reply, while opp-initiated ones get
                // a taunt that names the spot.
                string msg = playerInitiated
                    ? "bet. pull up to " + label + ". don't start typing if you ain't coming."
                    : "i'm at " + label + ". pull up then.";
                // Sends the reply as a DM from the challenge's opp identity, using the normalized
                // handle and resolved gang.
                try { OtbTwitterFeed.AddDmPublic(_active.Handle, _active.Name, _active.Fingerprint, _active.Archetype, _active.Gang, true, msg, false); } catch { }
                try { UI.Notify("~r~Opp dropped a location:~s~ " + label + ". Waypoint set."); } catch { }
                // Records a grudge against the resolved gang with weight 8; a player win later
                // adds 25.
                try { OtbFactionGrudges.NoteOffense(_active.Gang, "Player and an opp dropped locations in DMs.", 8); } catch { }
            }
            catch (Exception ex)
            {
                // Exceptions are logged under a tag and are not rethrown.
                try { OtbCrashTrail.Log("OppDm.start.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Runs once per challenge. Spawned is set before anything else, so a failure partway
        /// through cannot cause a second spawn on later ticks.
        /// </summary>
        private static void SpawnConfrontation(Ped player)
        {
            try
            {
                if (_active == null || _active.Spawned) return;
                _active.Spawned = true;
                // Restarting the clock here makes CONFRONT_LIFE_MS count from the spawn instead of
                // from the DM.
                _active.StartedAtMs = Game.GameTime;
                // The spot marker is removed on arrival; the leader ped gets its own blip in
                // SpawnHostile.
                if (_active.BlipHandle != 0)
                {
                    try { new Blip(_active.BlipHandle).Delete(); } catch { }
                    _active.BlipHandle = 0;
                }

                string[] pool = ModelPoolForGang(_active.Gang);
                // Fight mode spawns one ped. Otherwise Next(2, 4) yields 2 or 3, because its upper
                // bound is exclusive.
                int count = (_active.Mode == "fight") ? 1 : rng.Next(2, 4);
                for (int i = 0; i < count; i++)
                {
                    // Each ped is scattered up to 4 units on X and Y around the spot, then moved
                    // to a usable position by SafePedSpot. Only the first ped is the leader.
                    Vector3 spawn = SafePedSpot(_active.Spot + new Vector3((float)(rng.NextDouble() * 8 - 4), (float)(rng.NextDouble() * 8 - 4), 0f));
                    Ped p = SpawnHostile(pool[rng.Next(pool.Length)], spawn, player, i == 0);
                    // Only successful spawns are tracked, and AllPedsDead and Clear both work from
                    // this list.
                    if (p != null) _active.PedHandles.Add(p.Handle);
                }

                try
                {
                    UI.Notify("~r~" + _active.Name + " is here.~s~ " + (_active.Mode == "fight" ? "Run the fade." : "Watch the hands."));
                }
                catch { }
                if (_active.Mode != "fight")
                {
                    // Only shootouts raise a gunshot dispatch at the spot; fist fights stay quiet.
                    try { OtbGunshotPoliceDispatch.NotifyGunshot(_active.Spot, "911 callers reporting shots fired at an arranged meetup", 4); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("OppDm.spawn.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Loads the model, then creates, dresses and arms one hostile ped and tasks it against the
        /// player. It returns null when the model fails to load or creation fails, and the caller
        /// then skips that ped.
        /// </summary>
        private static Ped SpawnHostile(string modelName, Vector3 pos, Ped player, bool leader)
        {
            try
            {
                Model m = new Model(modelName);
                // After the request, the model is polled up to 30 times with 20 ms waits, roughly
                // 600 ms. Script.Wait yields the script, so the spawning tick stalls until the
                // model loads or the polling runs out.
                m.Request(800);
                int tries = 0;
                while (!m.IsLoaded && tries < 30)
                {
                    Script.Wait(20);
                    tries++;
                }
                if (!m.IsLoaded)
                {
                    try { m.MarkAsNoLongerNeeded(); } catch { }
                    return null;
                }

                Ped p = World.CreatePed(m, pos, 0f);
                // The model request is released right after creation, whether or not the ped was
                // created.
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (p == null) return null;

                // The peds are made persistent so the game does not despawn them mid-fight.
                // Clear releases them afterwards.
                try { p.IsPersistent = true; } catch { }
                try { p.BlockPermanentEvents = true; } catch { }
                try { OtbPedRealism.RandomizeOutfit(p); } catch { }
                try { OtbPedRealism.SetRandomAmbientVoice(p, true); } catch { }
                // _active is null-checked at each use because this method reads it for gang, name
                // and mode; with no challenge the gang passed on is empty.
                try { OtbGangDrip.ApplyTo(p, _active != null ? _active.Gang : ""); } catch { }
                try
                {
                    // A zero hash is skipped, which leaves the ped's relationship group unchanged.
                    uint hash = OtbFactionRel.HashFor(_active != null ? _active.Gang : "");
                    if (hash != 0u) Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p, hash);
                }
                catch { }

                // Only the leader carries the challenge's name and archetype in its NPC record,
                // with the name already disclosed, and gets a red blip labelled with that name.
                if (leader)
                {
                    try
                    {
                        OtbCore.NpcRecord r = OtbCore.GetOrCreateRecord(p);
                        if (r != null && _active != null)
                        {
                            r.AssignedName = _active.Name;
                            r.NameDisclosed = true;
                            r.SoulArchetype = string.IsNullOrWhiteSpace(_active.Archetype) ? "GangYN" : _active.Archetype;
                        }
                    }
                    catch { }
                    try { LsFunctions.AddBlip(p, BlipColor.Red, "Opp: " + (_active != null ? _active.Name : "target"), false, false); } catch { }
                }

                // Fight mode strips all weapons and sets up a melee fight. A shootout gives each
                // ped a pistol with 180 rounds, with the leader at accuracy 52 and the others at
                // 42.
                if (_active != null && _active.Mode == "fight")
                {
                    try { Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, p, true); } catch { }
                    if (player != null)
                    {
                        try { p.Task.FightAgainst(player); } catch { }
                    }
                }
                else
                {
                    try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, (int)WeaponHash.Pistol, 180, false, true); } catch { }
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); } catch { }
                    try { Function.Call(Hash.SET_PED_COMBAT_RANGE, p, 2); } catch { }
                    try { Function.Call(Hash.SET_PED_ACCURACY, p, leader ? 52 : 42); } catch { }
                    if (player != null)
                    {
                        try { p.Task.Combat(player, TaskCombatFlags.None, (TaskThreatResponseFlags)16); } catch { }
                    }
                }
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only when at least one ped was recorded and none is still alive. A handle that no
        /// longer resolves, a ped that no longer exists, and a failed alive check all count as
        /// down.
        /// </summary>
        private static bool AllPedsDead()
        {
            try
            {
                if (_active == null || _active.PedHandles.Count == 0) return false;
                foreach (int handle in _active.PedHandles)
                {
                    Ped p = null;
                    try { p = Entity.FromHandle(handle) as Ped; } catch { }
                    if (p == null) continue;
                    bool aliveHere = false;
                    try { aliveHere = p.Exists() && !p.IsDead; } catch { }
                    if (aliveHere) return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// ResultPosted is set before posting, so the flag holds even if a feed call throws. The
        /// opp posts publicly that the player never showed and also follows up by DM.
        /// </summary>
        private static void PostNoShow()
        {
            if (_active == null) return;
            _active.ResultPosted = true;
            try
            {
                // Falls back to "@YOU" when the feed has no player handle.
                string text = (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " had the addy and still ain't show. internet fingers.";
                OtbTwitterFeed.Post(_active.Handle, _active.Name, text, _active.Archetype, _active.Gang, null, true, false, _active.Fingerprint, null, false, false);
                OtbTwitterFeed.AddDmPublic(_active.Handle, _active.Name, _active.Fingerprint, _active.Archetype, _active.Gang, true, "you ducked. keep that same energy online.", false);
            }
            catch { }
        }

        private static void PostPlayerWin()
        {
            if (_active == null) return;
            _active.ResultPosted = true;
            try
            {
                string text = "heard " + _active.Name + " got left at " + _active.Label + ". DMs got real quiet after that.";
                // The player's win is reported from a neutral civilian account, while the opp
                // still sends a threatening DM.
                OtbTwitterFeed.Post("@LSStreets", "LS Streets", text, "Civilian", "", null, false, false, "", null, true, false);
                OtbTwitterFeed.AddDmPublic(_active.Handle, _active.Name, _active.Fingerprint, _active.Archetype, _active.Gang, true, "ain't nobody forgot this. watch your back.", false);
                // A win adds weight 25 to the gang grudge, against 8 for starting the challenge.
                try { OtbFactionGrudges.NoteOffense(_active.Gang, "Player pulled up from DMs and won the meetup.", 25); } catch { }
            }
            catch { }
        }

        private static void PostOppWin()
        {
            if (_active == null) return;
            _active.ResultPosted = true;
            try
            {
                // An opp win gets a single public brag from the opp, with no follow-up DM.
                string text = "told " + (OtbTwitterFeed.PlayerHandle ?? "@YOU") + " pull up and they got packed at " + _active.Label + ".";
                OtbTwitterFeed.Post(_active.Handle, _active.Name, text, _active.Archetype, _active.Gang, null, true, false, _active.Fingerprint, null, false, false);
            }
            catch { }
        }

        /// <summary>
        /// The marker is only deleted if its handle is still set, because SpawnConfrontation zeroes
        /// it after removing the marker itself. Each ped is handled in its own try, so one bad
        /// handle does not stop the rest.
        /// </summary>
        private static void Clear()
        {
            try
            {
                if (_active != null && _active.BlipHandle != 0)
                {
                    try { new Blip(_active.BlipHandle).Delete(); } catch { }
                }
                if (_active != null)
                {
                    foreach (int h in _active.PedHandles)
                    {
                        try
                        {
                            Ped p = Entity.FromHandle(h) as Ped;
                            if (p == null || !p.Exists()) continue;
                            p.AttachedBlip?.Delete();
                            p.IsPersistent = false;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // _active is nulled even if deleting the blip fails, so a stale challenge can never
            // stay stuck. The spawned peds are released here and their blips deleted.
            _active = null;
        }

        /// <summary>
        /// A trimmed explicit gang wins. Otherwise the first keyword in the order below decides, so
        /// a body naming both "balla" and "grove" resolves to Ballas, and no match also gives
        /// Ballas.
        /// </summary>
        private static string ResolveGang(string gang, string body)
        {
            if (!string.IsNullOrWhiteSpace(gang)) return gang.Trim();
            string t = (body ?? "").ToLowerInvariant();
            if (t.Contains("balla")) return "Ballas";
            if (t.Contains("famil") || t.Contains("grove")) return "Families";
            if (t.Contains("vago") || t.Contains("varrio")) return "Vagos";
            if (t.Contains("marabunta") || t.Contains("salva")) return "Marabunta";
            if (t.Contains("azteca")) return "Aztecas";
            if (t.Contains("lost")) return "The Lost MC";
            if (t.Contains("triad")) return "Triads";
            return "Ballas";
        }

        /// <summary>
        /// Plain substring checks on the lowered body: "box", for instance, also matches inside
        /// longer words.
        /// </summary>
        private static bool IsFightOnly(string body)
        {
            string t = (body ?? "").ToLowerInvariant();
            return t.Contains("fight") || t.Contains("fade") || t.Contains("box") || t.Contains("hands");
        }

        /// <summary>
        /// An explicit handle only gains a leading "@". A generated one removes spaces from the
        /// gang, lowers it, cuts it to five characters and appends Next(100, 999), which yields a
        /// number from 100 to 998.
        /// </summary>
        private static string NormalizeHandle(string handle, string gang)
        {
            if (!string.IsNullOrWhiteSpace(handle)) return handle.StartsWith("@") ? handle : "@" + handle;
            string g = (gang ?? "opp").Replace(" ", "").ToLowerInvariant();
            if (g.Length > 5) g = g.Substring(0, 5);
            return "@opp_" + g + "_" + rng.Next(100, 999);
        }

        /// <summary>
        /// Looks up candidate spots by the lowered gang name. A gang outside the table gets the
        /// street position nearest a point offset 250 and 100 units from the player. Any exception
        /// returns Vector3.Zero with the label "the block".
        /// </summary>
        private static Vector3 PickChallengeSpot(string gang, out string label)
        {
            label = "the block";
            try
            {
                (Vector3, string)[] spots;
                switch ((gang ?? "").ToLowerInvariant())
                {
                    case "ballas":
                        spots = new[] { (new Vector3(82f, -1955f, 21f), "Forum Drive"),
                                        (new Vector3(-44f, -1655f, 29f), "Strawberry Ave"),
                                        (new Vector3(112f, -1933f, 21f), "Forum and 4th") };
                        break;
                    case "families":
                        spots = new[] { (new Vector3(-148f, -1647f, 34f), "Davis and Chamberlain"),
                                        (new Vector3(95f, -1788f, 27f), "Grove Street"),
                                        (new Vector3(-50f, -1543f, 30f), "Chamberlain Hills") };
                        break;
                    case "vagos":
                        spots = new[] { (new Vector3(401f, -1995f, 23f), "Rancho projects"),
                                        (new Vector3(478f, -1773f, 28f), "El Burro"),
                                        (new Vector3(360f, -1992f, 24f), "Rancho courtyard") };
                        break;
                    case "marabunta":
                        spots = new[] { (new Vector3(478f, -1773f, 28f), "El Burro Heights"),
                                        (new Vector3(795f, -2156f, 29f), "La Mesa freight yards") };
                        break;
                    case "aztecas":
                        spots = new[] { (new Vector3(401f, -1995f, 23f), "Rancho courtyards"),
                                        (new Vector3(361f, -2041f, 22f), "Jamestown Street") };
                        break;
                    case "the lost mc":
                        spots = new[] { (new Vector3(983f, -135f, 74f), "Vinewood club lot"),
                                        (new Vector3(992f, -82f, 78f), "East Vinewood") };
                        break;
                    case "triads":
                        spots = new[] { (new Vector3(-720f, -148f, 37f), "Little Seoul alley"),
                                        (new Vector3(-818f, -1083f, 11f), "Vespucci back lot") };
                        break;
                    default:
                        spots = new[] { (World.GetNextPositionOnStreet(LSL.player.Character.Position + new Vector3(250f, 100f, 0f), true), "nearby block") };
                        break;
                }

                // Picks uniformly among the gang's spots and takes the label before the point is
                // adjusted by SafePedSpot.
                var picked = spots[rng.Next(spots.Length)];
                label = picked.Item2;
                return SafePedSpot(picked.Item1);
            }
            catch { return Vector3.Zero; }
        }

        /// <summary>
        /// Tries the game's safe ped coordinate first, then the nearest street position, and
        /// finally the raw point. A zero result from either query is treated as a failure and falls
        /// through.
        /// </summary>
        private static Vector3 SafePedSpot(Vector3 raw)
        {
            try
            {
                OutputArgument loc = new OutputArgument();
                if (Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, raw.X, raw.Y, raw.Z, true, loc, 16))
                {
                    Vector3 safe = loc.GetResult<Vector3>();
                    if (safe != Vector3.Zero) return safe;
                }
            }
            catch { }
            try
            {
                Vector3 road = World.GetNextPositionOnStreet(raw, true);
                if (road != Vector3.Zero) return road;
            }
            catch { }
            return raw;
        }

        /// <summary>
        /// Uses the same lowered gang keys as PickChallengeSpot, and unknown gangs get one Ballas
        /// model. Every branch returns a non-empty array, which the random index in
        /// SpawnConfrontation relies on.
        /// </summary>
        private static string[] ModelPoolForGang(string gang)
        {
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas": return new[] { "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01" };
                case "families": return new[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "vagos": return new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "marabunta": return new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" };
                case "aztecas": return new[] { "g_m_y_azteca_01" };
                case "the lost mc": return new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" };
                case "triads": return new[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02" };
                default: return new[] { "g_m_y_ballaeast_01" };
            }
        }

        /// <summary>
        /// One shared generator for spot choice, ped count, spawn scatter, model choice and
        /// generated handles.
        /// </summary>
        private static readonly Random rng = new Random();

        /// <summary>
        /// Mutable record of the pending challenge. Entities are kept as integer handles and
        /// re-resolved whenever they are needed.
        /// </summary>
        private sealed class Challenge
        {
            /// <summary>
            /// Both times are Game.GameTime milliseconds; StartedAtMs is overwritten when the peds
            /// spawn.
            /// </summary>
            public int DeadlineAtMs;
            public int StartedAtMs;
            public int BlipHandle;
            public bool Spawned;
            /// <summary>
            /// Set by the result posters just before Clear discards the record; Start checks it
            /// together with _active.
            /// </summary>
            public bool ResultPosted;
            public string Handle = "";
            public string Name = "";
            public string Fingerprint = "";
            public string Archetype = "GangYN";
            public string Gang = "";
            public string Mode = "shootout";
            public Vector3 Spot = Vector3.Zero;
            public string Label = "the block";
            public readonly List<int> PedHandles = new List<int>();
        }
    }
}
