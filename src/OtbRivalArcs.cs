/*
 * Runs a per-gang rival storyline fed by the player's kill counts. NotifyPlayerKill may create a
 * Rival and post its introduction tweet. OnTick, throttled, calls StepRival, which moves the rival
 * through its stages as that gang's body count rises and posts threats on game-time intervals. At
 * the drop stage it picks a road point, adds a blip and schedules an armed ped. The arc ends in
 * NotifyPedKilled (Resolved) or SettleGang (Settled), or ExpireDrop sends it back to TitForTat.
 * All methods share the static rivals list, and ToXml/FromXml save and restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// RIVAL ARCS. Once the player has 5+ kills on a gang, a named NPC rival emerges.
    /// Arc: introduction tweet → threats (every 10:00 game, then tit-for-tat every 7:00) →
    /// drop location tweet × 10 min → rival spawns with minimap blip → kill = arc resolved (mourn
    /// tweet) OR player doesn't show (expiration tweet, rival continues).
    /// </summary>
    internal static class OtbRivalArcs
    {
        /// <summary>
        /// Master switch checked by NotifyPlayerKill, OnTick and SettleGang; NotifyPedKilled and
        /// the persistence methods ignore it.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// One shared generator for names, tags, motives, tweet picks, drop angles and the revenge
        /// roll.
        /// </summary>
        private static readonly Random rng = new Random();

        /// <summary>
        /// Saved as its int value by ToXml and cast back by FromXml, so reordering members changes
        /// what saved arcs load as. Resolved means killed and Settled means squashed; both count as
        /// finished everywhere except NotifyPedKilled, which skips only Resolved.
        /// </summary>
        public enum Stage { Introduction, TitForTat, DropLocation, Resolved, Settled }

        public sealed class Rival
        {
            public string Id;
            public string Gang;
            public string Name;
            public string Handle;
            public string SetTag;
            public string Backstory;
            public Stage Stage;
            public int CreatedAtGameTime;
            public int LastTweetAtGameTime;
            /// <summary>
            /// Game.GameTime stamp taken when the current drop was placed; StepRival expires the
            /// drop 600,000 ms after it.
            /// </summary>
            public int DropLocationAtGameTime;
            public Vector3 DropLocation;
            public string DropLabel;
            /// <summary>
            /// Handle of the drop blip, 0 when there is none; every path that removes the blip
            /// resets it to 0 so a stale handle is never deleted twice.
            /// </summary>
            public int DropBlipHandle;
            public bool DropExpired;
            public bool PlayerKilled;
            /// <summary>
            /// Fingerprint of the spawned rival ped, set in SpawnRivalPed; NotifyPedKilled compares
            /// it first and falls back to the name.
            /// </summary>
            public string DeathFingerprint;
        }

        /// <summary>
        /// Holds finished rivals too, until OnTick prunes them; only one unfinished rival per gang
        /// is allowed by NotifyPlayerKill.
        /// </summary>
        private static readonly List<Rival> rivals = new List<Rival>();
        /// <summary>
        /// Keyed case-insensitively so "Ballas" and "ballas" share one cooldown. Values are
        /// Environment.TickCount stamps, not game time, and the map is not saved by ToXml.
        /// </summary>
        private static readonly Dictionary<string, int> _lastEmergeByGang = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 86,400,000 ms. Used both as the real-time emerge cooldown and as the game-time delay
        /// before finished rivals are pruned.
        /// </summary>
        private const int EMERGE_COOLDOWN_MS = 24 * 60 * 60 * 1000;
        /// <summary>
        /// 0 means "never ticked", which lets the first OnTick call through without waiting.
        /// </summary>
        private static int _lastTickAtMs = 0;
        private const int TICK_INTERVAL_MS = 30 * 1000;

        private static readonly string[] RIVAL_FIRSTS = new string[] { "Lil", "Big", "Young", "OG", "BG", "Lil Baby", "Yung" };
        private static readonly string[] RIVAL_LASTS = new string[] { "Devil", "Drac", "Smoke", "Murk", "Chop", "Demon", "Glock", "Spazz", "Reek", "Bompton", "Jugg", "Roach", "Hitta", "Wop", "Tank", "Stretch", "Cuzzo", "Tre" };
        private static readonly string[] RIVAL_MOTIVES = new string[]
        {
            "lost his blood cousin to you in '24. came up swearing revenge",
            "ran the block before you started picking off his crew",
            "studied your set, knows your routine, been planning for months",
            "rose through the ranks fast — taking you down made his name",
            "you killed his right hand. now he's the right hand turned hammer",
            "saw the WSHH clips of you and made you his target",
            "got out of prison 6 months ago and your name was on his list day one",
            "his daughter's father got killed by your set. he reps the daughter",
            "owes the connect a bag — taking you out is his clearance"
        };
        /// <summary>
        /// {{P}} becomes the player handle and {{NICK}} a fixed phrase in FireThreatTweet; lines
        /// without placeholders are posted as written.
        /// </summary>
        private static readonly string[] THREATS = new string[]
        {
            "yall sleep on me cause I been quiet. I ain't been quiet. I been watchin",
            "every body {{P}} catch is one closer to me",
            "{{P}} ain't make it to next month. on bro",
            "I was just at the spot {{P}} smoked {{NICK}} at. tracking",
            "{{P}} got 47 bodies. I'm bout to be 48 OR I'm makin him 48",
            "{{P}} mama prolly missing him already and we ain't even started"
        };

        // ─── Kill counter per gang ─────────────────────────────────────────
        public static void NotifyPlayerKill(string gang)
        {
            // Runs on every player kill; it only ever creates a rival, it never advances an
            // existing one.
            if (!Enabled || string.IsNullOrEmpty(gang)) return;
            try
            {
                int bc = 0;
                try { bc = OtbBodyCount.GetCountForGang(gang); } catch { }
                if (bc < 5) return; // need 5 kills per gang minimum before any rival emerges

                // Check no active rival for this gang
                foreach (Rival r in rivals)
                {
                    if (r == null) continue;
                    if (!string.Equals(r.Gang, gang, StringComparison.OrdinalIgnoreCase)) continue;
                    if (r.Stage == Stage.Resolved || r.Stage == Stage.Settled) continue;
                    return; // existing rival active for this gang
                }

                // Cooldown check
                int nowMs = Environment.TickCount;
                // Subtracting int TickCount values keeps the difference correct across the
                // counter's wrap. Example: last 1,000, now 3,600,000 gives 3,599,000, under the
                // cooldown, so nothing emerges.
                if (_lastEmergeByGang.TryGetValue(gang, out int lastMs) && (nowMs - lastMs) < EMERGE_COOLDOWN_MS) return;

                // Stamped before EmergeRival runs, so the cooldown starts even if creating the
                // rival throws.
                _lastEmergeByGang[gang] = nowMs;
                EmergeRival(gang);
            }
            catch { }
        }

        /// <summary>
        /// Builds a Rival with random name, set tag and motive, adds it to the list, then tweets
        /// and notifies. Stage starts at Introduction and the tick loop takes over from there.
        /// </summary>
        private static void EmergeRival(string gang)
        {
            try
            {
                string first = RIVAL_FIRSTS[rng.Next(RIVAL_FIRSTS.Length)];
                string last = RIVAL_LASTS[rng.Next(RIVAL_LASTS.Length)];
                string name = first + " " + last;
                string setTag = PickSetTag(gang);
                // Example: "Lil Baby" + "Tank" with tag "OFB" gives "@lil_baby_tank_ofb". With no
                // tag, gang "Marabunta" gives the suffix "mar"; a gang shorter than three
                // characters uses all of it.
                string handle = "@" + (name.ToLowerInvariant().Replace(" ", "_")) + "_" + (string.IsNullOrEmpty(setTag) ? gang.ToLowerInvariant().Substring(0, Math.Min(3, gang.Length)) : setTag.ToLowerInvariant());
                string motive = RIVAL_MOTIVES[rng.Next(RIVAL_MOTIVES.Length)];

                // The Id is "RV-" plus the first 8 hex digits of a new GUID and serves as the post
                // id for the intro; other tweets append suffixes to it.
                Rival r = new Rival
                {
                    Id = "RV-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    Gang = gang,
                    Name = name,
                    Handle = handle,
                    SetTag = setTag,
                    Backstory = motive,
                    Stage = Stage.Introduction,
                    CreatedAtGameTime = Game.GameTime
                };
                rivals.Add(r);

                // Fire INTRODUCTION tweet immediately at emerge; the arc unfolds in game-time ticks below.
                FireIntroTweet(r);

                try { UI.Notify("~r~A RIVAL EMERGED~s~ — " + name + " (" + gang + ") put your name in the streets."); } catch { }
                try { OtbCrashTrail.Log("RivalArcs.emerge", name + " / " + gang); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("RivalArcs.emerge.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Posts one of six random callouts. The set tag is used when present, otherwise the gang
        /// name.
        /// </summary>
        private static void FireIntroTweet(Rival rv)
        {
            try
            {
                string pHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string[] intros = new string[]
                {
                    pHandle + " keep slidin on my set. that's MY family. you next on the list",
                    "yall hear bout " + pHandle + "? he aint making it past summer. on " + (rv.SetTag ?? rv.Gang),
                    pHandle + " got me real ones in caskets. I been quiet. that's about to change",
                    "they call me " + rv.Name + ". " + pHandle + " know that name now",
                    pHandle + " on my list. I don't sleep til you do",
                    rv.Backstory + ". " + pHandle + " owe me a body. I'm collecting"
                };
                string body = intros[rng.Next(intros.Length)];
                try
                {
                    // The post id is the bare rival Id; threat, drop, expiry and settle posts add
                    // their own suffixes so each post gets a distinct id.
                    OtbTwitterFeed.Post(rv.Handle, rv.Name, body, "Homie", rv.Gang, "", true, false, rv.Id, null, false, false);
                    try { OtbPersonaVoice.RecordTweet(rv.Handle, body); } catch { }
                    try { OtbTwitterFeed.FireImportantTweetFeedback("RIVAL: " + rv.Name + " called you out", "grief"); } catch { }
                }
                catch { }
                // Stamped even if posting failed, so the first threat in Introduction comes
                // 600,000 ms of game time after emergence.
                rv.LastTweetAtGameTime = Game.GameTime;
            }
            catch { }
        }

        // ─── Per-tick stage driver ─────────────────────────────────────────
        public static void OnTick()
        {
            if (!Enabled) return;
            // No stage work at all while combat pressure is hot or in grace; the 30-second stamp
            // is not touched, so the next calm tick runs at once.
            if (OtbCombatPressure.IsHotOrGrace()) return;
            int nowMs = Environment.TickCount;
            // Throttled by real time (Environment.TickCount), while the stage timers inside
            // StepRival use Game.GameTime.
            if (_lastTickAtMs != 0 && (nowMs - _lastTickAtMs) < TICK_INTERVAL_MS) return;
            _lastTickAtMs = nowMs;
            // The interval stamp is already set, so a refused spawn-quota claim still skips the
            // next 30 seconds.
            if (!OtbSpawnQuota.TryClaim("rivalarcs")) return;
            int nowGT = 0;
            try { nowGT = Game.GameTime; } catch { }

            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = rivals.Count - 1; i >= 0; i--)
            {
                Rival rv = rivals[i];
                if (rv == null) { rivals.RemoveAt(i); continue; }
                // Finished rivals are removed once 86,400,000 ms of game time has passed since
                // their last tweet; until then they still block nothing, since NotifyPlayerKill
                // ignores finished stages.
                if (rv.Stage == Stage.Resolved || rv.Stage == Stage.Settled)
                {
                    // Cleanup after a day
                    if ((nowGT - rv.LastTweetAtGameTime) > EMERGE_COOLDOWN_MS) rivals.RemoveAt(i);
                    continue;
                }
                // Each rival is stepped in its own try, so one failing arc does not stop the rest.
                try { StepRival(rv, nowGT); }
                catch (Exception ex) { try { OtbCrashTrail.Log("RivalArcs.step.ex", ex.Message); } catch { } }
            }
        }

        /// <summary>
        /// Stage moves are driven purely by that gang's total body count: 10 moves Introduction to
        /// TitForTat, 15 moves TitForTat to DropLocation. Timers then decide when to tweet or
        /// expire.
        /// </summary>
        private static void StepRival(Rival rv, int nowGT)
        {
            int gangKills = 0;
            try { gangKills = OtbBodyCount.GetCountForGang(rv.Gang); } catch { }

            // Advance stage based on player progress (gang body count tracks effort)
            if (rv.Stage == Stage.Introduction && gangKills >= 10)
            {
                // No return here, so the switch below runs with the new stage on the same tick and
                // the 420,000 ms TitForTat interval is checked at once against the intro or last
                // threat stamp.
                rv.Stage = Stage.TitForTat;
                try { OtbCrashTrail.Log("RivalArcs.stage", rv.Name + " → TitForTat"); } catch { }
            }
            else if (rv.Stage == Stage.TitForTat && gangKills >= 15)
            {
                // DropExpired is cleared before DropLocation so StepRival's expiry check applies
                // to the new drop. ExpireDrop later puts the stage back to TitForTat, and because
                // the count is still 15 or more, the next step picks a fresh drop.
                rv.Stage = Stage.DropLocation;
                rv.DropExpired = false;
                DropLocation(rv);
                return; // skip the tick-tweet this round
            }

            switch (rv.Stage)
            {
                case Stage.Introduction:
                    // 600,000 ms of Game.GameTime since the last tweet, which the intro tweet or
                    // the previous threat stamped.
                    if ((nowGT - rv.LastTweetAtGameTime) > 10 * 60 * 1000) // 10 game-min
                    {
                        FireThreatTweet(rv);
                        rv.LastTweetAtGameTime = nowGT;
                    }
                    break;
                case Stage.TitForTat:
                    if ((nowGT - rv.LastTweetAtGameTime) > 7 * 60 * 1000)
                    {
                        FireThreatTweet(rv);
                        rv.LastTweetAtGameTime = nowGT;
                        // 30% chance to also queue a revenge encounter
                        if (rng.Next(100) < 30)
                        {
                            // rng.Next(100) gives 0 to 99, so values 0 to 29 queue revenge: a 30%
                            // chance per threat tweet.
                            try { OtbStreetJustice.QueueRevenge(rv.Gang, rv.Name); } catch { }
                        }
                    }
                    break;
                case Stage.DropLocation:
                    // Wait for player to act or 10 min expiration
                    if (!rv.DropExpired && (nowGT - rv.DropLocationAtGameTime) > 10 * 60 * 1000)
                    {
                        // Runs once per drop, because ExpireDrop sets DropExpired and moves the
                        // stage back to TitForTat.
                        ExpireDrop(rv);
                    }
                    break;
            }
        }

        /// <summary>
        /// Does not stamp LastTweetAtGameTime; both callers in StepRival do that right after.
        /// </summary>
        private static void FireThreatTweet(Rival rv)
        {
            try
            {
                string pHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string body = THREATS[rng.Next(THREATS.Length)];
                body = body.Replace("{{P}}", pHandle);
                body = body.Replace("{{NICK}}", "ya homie");
                try
                {
                    // The random four hex digits after "-T" give every threat post its own id
                    // under the rival's Id.
                    OtbTwitterFeed.Post(rv.Handle, rv.Name, body, "Homie", rv.Gang, "", true, false, rv.Id + "-T" + Guid.NewGuid().ToString("N").Substring(0, 4), null, false, false);
                    try { OtbPersonaVoice.RecordTweet(rv.Handle, body); } catch { }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Places the drop point, blip and tweet, then schedules the ped. If there is no live
        /// player character it returns before any of this, leaving the stage at DropLocation with
        /// the old drop stamp.
        /// </summary>
        private static void DropLocation(Rival rv)
        {
            try
            {
                Ped p = null;
                try { p = LSL.player?.Character; } catch { }
                if (p == null || !p.Exists()) return;
                Vector3 playerPos = p.Position;

                // Pick a road node 300-800m from player; fall back to the player's position.
                Vector3 drop = Vector3.Zero;
                // Up to 8 probes; the loop stops at the first one that finds a road node, since
                // drop is no longer zero.
                for (int i = 0; i < 8 && drop == Vector3.Zero; i++)
                {
                    float ang = (float)(rng.NextDouble() * Math.PI * 2);
                    float dist = 300f + (float)(rng.NextDouble() * 500.0);
                    // Angle is uniform over 0 to 2π and distance over 300 to 800 m. Example: angle
                    // 0 and distance 300 probe 300 m along +X at the player's height.
                    var probe = new Vector3(playerPos.X + (float)Math.Cos(ang) * dist, playerPos.Y + (float)Math.Sin(ang) * dist, playerPos.Z);
                    try
                    {
                        OutputArgument oa = new OutputArgument();
                        // The resulting node position comes back through the output argument; a
                        // zero vector is taken to mean no node was found.
                        Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE, probe.X, probe.Y, probe.Z, oa, 1, 3.0f, 0);
                        Vector3 onRoad = oa.GetResult<Vector3>();
                        if (onRoad != Vector3.Zero) drop = onRoad;
                    }
                    catch { }
                }
                // Falls back to the player's own position when all 8 probes fail or throw.
                if (drop == Vector3.Zero) drop = playerPos;

                string label = "";
                try { label = WorldCompat.GetZoneNameLabel(drop) ?? ""; } catch { }

                rv.DropLocation = drop;
                // "the block" stands in when the zone label is empty, so the tweet and blip text
                // always have a place name.
                rv.DropLabel = string.IsNullOrEmpty(label) ? "the block" : label;
                rv.DropLocationAtGameTime = Game.GameTime;

                // Create minimap blip
                try
                {
                    Blip b = World.CreateBlip(drop);
                    if (b != null)
                    {
                        b.Sprite = BlipSprite.Hostile;
                        try { b.Color = BlipColor.Red; } catch { }
                        // The begin, add-text and end calls must run in this order for the blip to
                        // get the custom name.
                        try { Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING"); } catch { }
                        try { Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, rv.Name + " — rival drop"); } catch { }
                        try { Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, b); } catch { }
                        // Kept so ExpireDrop, NotifyPedKilled or SettleGang can delete the blip
                        // later; FromXml does not restore it.
                        rv.DropBlipHandle = b.Handle;
                    }
                }
                catch { }

                // DM the player with the drop-location tweet
                string pHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string body = "aight " + pHandle + ". " + rv.DropLabel + ". solo. no homies. 10 minutes. don't be late. don't bring nobody. or stay scared.";
                try
                {
                    OtbTwitterFeed.Post(rv.Handle, rv.Name, body, "Homie", rv.Gang, "", true, false, rv.Id + "-D", null, false, false);
                    try { OtbPersonaVoice.RecordTweet(rv.Handle, body); } catch { }
                    try { OtbTwitterFeed.FireImportantTweetFeedback(rv.Name + " dropped location: " + rv.DropLabel, "grief"); } catch { }
                    try { UI.Notify("~r~" + rv.Name + " DROPPED LOCATION~s~ — " + rv.DropLabel + " — minimap marker live for 10 min."); } catch { }
                }
                catch { }

                // Stamped here so the drop tweet counts as the latest post for pruning after the
                // arc ends.
                rv.LastTweetAtGameTime = Game.GameTime;

                // Spawn the rival ped 2 sec after dropping.
                OtbMainThread.ScheduleIn(2000, () =>
                {
                    // The lambda captures rv, so the ped spawns at the DropLocation stored on this
                    // rival even if the list changes in the meantime.
                    try { SpawnRivalPed(rv); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("RivalArcs.spawn.ex", ex.Message); } catch { } }
                });

                try { OtbCrashTrail.Log("RivalArcs.drop", rv.Name + " @ " + rv.DropLabel); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Spawns one armed, persistent ped from the gang's model pool at the stored drop point,
        /// records its fingerprint for kill matching and sends it at the player.
        /// </summary>
        private static void SpawnRivalPed(Rival rv)
        {
            try
            {
                string[] pool = ModelPoolForGang(rv.Gang);
                if (pool == null || pool.Length == 0) return;
                string modelName = pool[rng.Next(pool.Length)];
                Model m = new Model(modelName);
                if (!m.IsLoaded)
                {
                    try { m.Request(1000); } catch { }
                }
                // The model request waits up to one second. If it is still not loaded after
                // that wait, no ped spawns for this drop.
                if (!m.IsLoaded) { try { m.MarkAsNoLongerNeeded(); } catch { } return; }
                Ped ped = World.CreatePed(m, rv.DropLocation, 0f);
                // Released right after CreatePed; the ped keeps its model while it exists.
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (ped == null) return;
                // Persistent so the rival ped stays in the world until killed or removed
                // elsewhere.
                try { ped.IsPersistent = true; } catch { }
                try { OtbGangDrip.ApplyTo(ped, rv.Gang); } catch { }
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, ped, 453432689, 200, false, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 46, true); } catch { }
                try { Function.Call(Hash.SET_PED_ACCURACY, ped, 55); } catch { }
                // A hash of 0 skips the relationship-group call, leaving the ped in its default
                // group.
                uint gangHash = OtbFactionRel.HashFor(rv.Gang);
                if (gangHash != 0)
                {
                    try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped, gangHash); } catch { }
                }
                // NPC naming codex. Rival ped carries their canonical name + fingerprint.
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(ped);
                    if (rec != null) rec.AssignedName = rv.Name;
                    // Empty when no record comes back; NotifyPedKilled then can only match this
                    // rival by name.
                    rv.DeathFingerprint = rec?.Fingerprint ?? "";
                }
                catch { }
                // Immediately aggro the player
                try
                {
                    Ped pl = LSL.player?.Character;
                    // AlwaysFight makes the ped keep attacking rather than flee.
                    if (pl != null) ped.Task.Combat(pl, default(TaskCombatFlags), TaskThreatResponseFlags.AlwaysFight);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Marks the drop as missed, removes the blip, posts the taunt and returns the arc to
        /// TitForTat. Any ped already spawned is left where it is.
        /// </summary>
        private static void ExpireDrop(Rival rv)
        {
            try
            {
                // Set first so StepRival's expiry check cannot run again for this drop.
                rv.DropExpired = true;
                // Delete blip
                if (rv.DropBlipHandle != 0)
                {
                    try { Blip b = new Blip(rv.DropBlipHandle); if (b.Exists()) b.Delete(); } catch { }
                    rv.DropBlipHandle = 0;
                }
                string pHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string body = "thought so " + pHandle + ". all that body count and you couldn't pull up. I'll be on the block. you scared.";
                try
                {
                    OtbTwitterFeed.Post(rv.Handle, rv.Name, body, "Homie", rv.Gang, "", true, false, rv.Id + "-X", null, false, false);
                    try { OtbPersonaVoice.RecordTweet(rv.Handle, body); } catch { }
                    try { UI.Notify("~y~" + rv.Name + " drop EXPIRED~s~ — he's calling you scared."); } catch { }
                }
                catch { }
                // Resets the threat clock, so the next TitForTat threat comes 420,000 ms after the
                // expiry.
                rv.LastTweetAtGameTime = Game.GameTime;
                // Still alive till next tit-for-tat cycle
                rv.Stage = Stage.TitForTat;
            }
            catch { }
        }

        // Called when a ped dies. Match by fingerprint or name.
        public static void NotifyPedKilled(string killedFingerprint, string killedName)
        {
            // Called when a ped dies. It resolves at most one rival: the first unfinished match,
            // after which the loop breaks.
            try
            {
                foreach (Rival rv in rivals)
                {
                    // Only Resolved is skipped, so a Settled rival can still be matched and
                    // switched to Resolved by a kill.
                    if (rv == null || rv.Stage == Stage.Resolved) continue;
                    bool hit = false;
                    // Both sides must be non-empty to match, so an empty fingerprint on a rival
                    // with no ped never matches an empty incoming one.
                    if (!string.IsNullOrEmpty(killedFingerprint) && string.Equals(killedFingerprint, rv.DeathFingerprint, StringComparison.Ordinal)) hit = true;
                    // Name fallback is case-insensitive, so any dead ped whose assigned name
                    // equals the rival's name resolves the arc.
                    if (!hit && !string.IsNullOrEmpty(killedName) && string.Equals(killedName, rv.Name, StringComparison.OrdinalIgnoreCase)) hit = true;
                    if (!hit) continue;
                    rv.Stage = Stage.Resolved;
                    rv.PlayerKilled = true;
                    // Remove blip
                    if (rv.DropBlipHandle != 0)
                    {
                        try { Blip b = new Blip(rv.DropBlipHandle); if (b.Exists()) b.Delete(); } catch { }
                        rv.DropBlipHandle = 0;
                    }
                    // Mourn tweet from drama persona
                    string pHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                    string body = "yall hear? " + rv.Name + " just got dropped by " + pHandle + ". " + rv.Gang + " in mourning. he was a real one.";
                    try
                    {
                        // Post as drama persona reporting
                        OtbTwitterFeed.Post("@DrillScene_LS", "Drill Scene LS", body, "Civilian", "", "", false, false, "", null, true, false);
                        try { OtbPersonaVoice.RecordTweet("@DrillScene_LS", body); } catch { }
                        try { OtbTwitterFeed.FireImportantTweetFeedback("RIVAL DOWN: " + rv.Name, "kill"); } catch { }
                        try { UI.Notify("~g~RIVAL DOWN~s~ — " + rv.Name + " is in the casket. " + rv.Gang + " set on edge."); } catch { }
                    }
                    catch { }
                    try { OtbCrashTrail.Log("RivalArcs.killed", rv.Name); } catch { }
                    rv.LastTweetAtGameTime = Game.GameTime;
                    // Stamp set before break so OnTick prunes this rival 86,400,000 ms of game
                    // time after the mourn tweet.
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Ends the first unfinished rival of the gang without a kill. Its Settled stage keeps it
        /// out of StepRival and lets NotifyPlayerKill create a new rival once the cooldown allows.
        /// </summary>
        public static void SettleGang(string gang)
        {
            if (!Enabled || string.IsNullOrEmpty(gang)) return;
            try
            {
                foreach (Rival rv in rivals)
                {
                    if (rv == null) continue;
                    if (!string.Equals(rv.Gang, gang, StringComparison.OrdinalIgnoreCase)) continue;
                    if (rv.Stage == Stage.Resolved || rv.Stage == Stage.Settled) continue;
                    rv.Stage = Stage.Settled;
                    // Remove blip if still live
                    if (rv.DropBlipHandle != 0)
                    {
                        try { Blip b = new Blip(rv.DropBlipHandle); if (b.Exists()) b.Delete(); } catch { }
                        rv.DropBlipHandle = 0;
                    }
                    // Squash tweet — rival acknowledges the settle
                    string pHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                    string body = "aight " + pHandle + " got hands, I'll give him that. we squared up, it's settled. no more smoke from me.";
                    try
                    {
                        OtbTwitterFeed.Post(rv.Handle, rv.Name, body, "Homie", rv.Gang, "", false, false, rv.Id + "-S", null, false, false);
                        try { OtbPersonaVoice.RecordTweet(rv.Handle, body); } catch { }
                        try { UI.Notify("~g~SQUASHED~s~ — " + rv.Name + " is letting it go. respect."); } catch { }
                    }
                    catch { }
                    try { OtbCrashTrail.Log("RivalArcs.settled", gang + " / " + rv.Name); } catch { }
                    rv.LastTweetAtGameTime = Game.GameTime;
                    // Only one rival is settled per call; the one-active-per-gang rule means there
                    // is normally only one to find.
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches the lowercased gang name; any other name, including null, gets a single Ballas
        /// model, so a pool is always returned.
        /// </summary>
        private static string[] ModelPoolForGang(string gang)
        {
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas": return new string[] { "g_m_y_ballaorig_01", "g_m_y_ballasout_01", "g_m_y_ballaeast_01" };
                case "families": return new string[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "vagos": return new string[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "marabunta": return new string[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02" };
                case "the lost mc":
                // "the lost mc" and "lost" share one pool.
                case "lost": return new string[] { "g_m_y_lost_01", "g_m_y_lost_02" };
                case "triads": return new string[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02" };
                default: return new string[] { "g_m_y_ballaorig_01" };
            }
        }

        /// <summary>
        /// Only Ballas, Families and Vagos have tags; the empty string makes EmergeRival build the
        /// handle suffix from the gang name.
        /// </summary>
        private static string PickSetTag(string gang)
        {
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas": return new string[] { "FF6", "OFB", "K-tray", "R90s" }[rng.Next(4)];
                case "families": return new string[] { "DNC", "CGF", "FF", "GSF" }[rng.Next(4)];
                case "vagos": return new string[] { "EVL", "SSV", "L13" }[rng.Next(3)];
                default: return "";
            }
        }

        // ─── Persistence ──────────────────────────────────────────────────
        public static System.Xml.Linq.XElement ToXml()
        {
            // Every rival is written, finished ones included, so restored arcs keep their stage
            // and timing.
            System.Xml.Linq.XElement root = new System.Xml.Linq.XElement("RivalArcs");
            try
            {
                foreach (Rival rv in rivals)
                {
                    if (rv == null) continue;
                    // Short attribute names must match the ones FromXml reads. Stage is written as
                    // its int, and the blip handle is not saved.
                    root.Add(new System.Xml.Linq.XElement("R",
                        new System.Xml.Linq.XAttribute("id", rv.Id ?? ""),
                        new System.Xml.Linq.XAttribute("g", rv.Gang ?? ""),
                        new System.Xml.Linq.XAttribute("n", rv.Name ?? ""),
                        new System.Xml.Linq.XAttribute("h", rv.Handle ?? ""),
                        new System.Xml.Linq.XAttribute("st", rv.SetTag ?? ""),
                        new System.Xml.Linq.XAttribute("bs", rv.Backstory ?? ""),
                        new System.Xml.Linq.XAttribute("s", (int)rv.Stage),
                        new System.Xml.Linq.XAttribute("ca", rv.CreatedAtGameTime),
                        new System.Xml.Linq.XAttribute("lt", rv.LastTweetAtGameTime),
                        new System.Xml.Linq.XAttribute("dt", rv.DropLocationAtGameTime),
                        new System.Xml.Linq.XAttribute("dx", rv.DropLocation.X),
                        new System.Xml.Linq.XAttribute("dy", rv.DropLocation.Y),
                        new System.Xml.Linq.XAttribute("dz", rv.DropLocation.Z),
                        new System.Xml.Linq.XAttribute("dl", rv.DropLabel ?? ""),
                        new System.Xml.Linq.XAttribute("ex", rv.DropExpired ? 1 : 0),
                        new System.Xml.Linq.XAttribute("pk", rv.PlayerKilled ? 1 : 0),
                        new System.Xml.Linq.XAttribute("df", rv.DeathFingerprint ?? "")));
                }
            }
            catch { }
            // If a write throws, the root is returned holding the rivals added before the failure.
            return root;
        }

        /// <summary>
        /// Rebuilds the list from saved "R" elements. Missing attributes become empty strings, zero
        /// or false, and a missing stage becomes Introduction.
        /// </summary>
        public static void FromXml(System.Xml.Linq.XElement x)
        {
            // Cleared before the null check, so loading null leaves no rivals; the emerge
            // cooldowns are not touched.
            rivals.Clear();
            if (x == null) return;
            try
            {
                foreach (System.Xml.Linq.XElement el in x.Elements("R"))
                {
                    // DropBlipHandle is forced to 0 because blip handles do not survive a reload;
                    // a rival restored in DropLocation has no blip until a new drop is placed.
                    rivals.Add(new Rival
                    {
                        Id = (string)el.Attribute("id") ?? "",
                        Gang = (string)el.Attribute("g") ?? "",
                        Name = (string)el.Attribute("n") ?? "",
                        Handle = (string)el.Attribute("h") ?? "",
                        SetTag = (string)el.Attribute("st") ?? "",
                        Backstory = (string)el.Attribute("bs") ?? "",
                        Stage = (Stage)((int?)el.Attribute("s") ?? 0),
                        CreatedAtGameTime = (int?)el.Attribute("ca") ?? 0,
                        // Stamps from an earlier session's clock are capped at now, so tweets and
                        // the drop expiry do not wait for the restarted timer to catch up.
                        LastTweetAtGameTime = Math.Min((int?)el.Attribute("lt") ?? 0, Game.GameTime),
                        DropLocationAtGameTime = Math.Min((int?)el.Attribute("dt") ?? 0, Game.GameTime),
                        DropLocation = new Vector3((float?)el.Attribute("dx") ?? 0, (float?)el.Attribute("dy") ?? 0, (float?)el.Attribute("dz") ?? 0),
                        DropLabel = (string)el.Attribute("dl") ?? "",
                        DropExpired = ((int?)el.Attribute("ex") ?? 0) != 0,
                        PlayerKilled = ((int?)el.Attribute("pk") ?? 0) != 0,
                        DeathFingerprint = (string)el.Attribute("df") ?? "",
                        DropBlipHandle = 0
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears rivals and emerge cooldowns, so any gang with 5 or more kills can produce a rival
        /// again on the next kill.
        /// </summary>
        public static void Reset()
        {
            try { rivals.Clear(); _lastEmergeByGang.Clear(); } catch { }
        }
    }
}
