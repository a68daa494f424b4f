/*
 * Queues delayed memorial scenes after a gang member or an officer is killed, then builds a ring
 * of mourners with a map blip at the kill site once the delay has passed and the player is close,
 * and releases them after a short window. QueueFuneral and QueueCopFuneral add entries to one
 * shared static pending list. OnTick, throttled by Environment.TickCount, walks that list to tear
 * down, drop or fire entries against Game.GameTime. SpawnFuneral builds the scene and posts the
 * feed and grudge follow-ups, and DespawnFuneral releases it. ToXml and FromXml carry the pending
 * list across saves.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    internal static class OtbFunerals
    {
        /// <summary>
        /// When false, QueueFuneral, QueueCopFuneral and OnTick return at once, but entries already
        /// pending stay in the list; ForceFireNextFuneral and the XML methods do not check it.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Both bounds feed rng.Next(min, max), whose upper bound is exclusive, so an entry fires
        /// 1,440,000 to 4,319,999 ms of game time after queueing; the minimum is also reused by
        /// OnTick as the grace period for entries that never spawned.
        /// </summary>
        private const int FUNERAL_DELAY_MIN_MS = 1440000;     // 24 real minutes
        private const int FUNERAL_DELAY_MAX_MS = 4320000;     // 72 real minutes
        /// <summary>
        /// ExpiresAtGameTime is FireAtGameTime plus this window, e.g. fire 2,000,000 gives expiry
        /// 2,180,000.
        /// </summary>
        private const int FUNERAL_ACTIVE_WINDOW_MS = 180000;  // 3 real minutes — funeral only lingers this long after firing
        /// <summary>
        /// Measured in Environment.TickCount milliseconds, not game time, so it paces OnTick passes
        /// only.
        /// </summary>
        private const int TICK_INTERVAL_MS = 12000;
        /// <summary>
        /// Compared with the straight 3D distance between the scene anchor and the player.
        /// </summary>
        private const float PLAYER_RANGE_FOR_SPAWN = 150f;   // don't show funeral at a neighborhood away
        /// <summary>
        /// OnTick derives the active count by counting Spawned entries still in the pending list.
        /// </summary>
        private const int MAX_ACTIVE_FUNERALS = 1;

        // PendingFuneral tracks a queued memorial — fires later at the kill scene.
        // Delayed so the consequence surfaces as a "they buried one of theirs" story beat
        // rather than an instant overreaction.
        internal sealed class PendingFuneral
        {
            public string GangName;
            public string VictimName;
            /// <summary>
            /// The kill position as queued; SpawnFuneral may snap the scene to a nearby safe
            /// coordinate but does not write it back here.
            /// </summary>
            public Vector3 SceneAnchor;
            public string Zone;
            /// <summary>
            /// Game.GameTime milliseconds at which the entry becomes due; FromXml caps it on load.
            /// </summary>
            public int FireAtGameTime;
            public int ExpiresAtGameTime;
            /// <summary>
            /// Set by SpawnFuneral after its mourner loop, even if no mourner could be created; it
            /// is saved and restored by the XML methods.
            /// </summary>
            public bool Spawned;
            public bool IsCop; // true = LSPD funeral (victim was a cop), false = gang
            /// <summary>
            /// Zero means no blip is held; DespawnFuneral resets it to zero after deleting the
            /// blip.
            /// </summary>
            public int SceneBlipHandle;
            /// <summary>
            /// Ped handles that DespawnFuneral matches against world peds; ToXml does not write
            /// them, so a reloaded spawned entry has none.
            /// </summary>
            public List<int> SpawnedHandles = new List<int>();
        }

        /// <summary>
        /// Shared by every method here in insertion order; OnTick removes from it,
        /// ForceFireNextFuneral reads index 0, and FromXml replaces its contents.
        /// </summary>
        private static readonly List<PendingFuneral> pending = new List<PendingFuneral>();

        // DEV/QA: skip the queued delay and spawn the next queued funeral
        // right beside the player so you can verify the dispatch works.
        public static void ForceFireNextFuneral()
        {
            try
            {
                // Takes the oldest entry at index 0 without looking at its Spawned flag or fire
                // time.
                PendingFuneral next = pending.Count > 0 ? pending[0] : null;
                if (next == null)
                {
                    try { UI.Notify("~o~No pending funerals.~s~ Kill a gang ped first."); } catch { }
                    return;
                }
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null) return;
                // Moving the anchor 8 m on X and Y puts it about 11.3 m from the player, well
                // inside PLAYER_RANGE_FOR_SPAWN; SpawnFuneral may still snap it to a safe
                // coordinate.
                next.SceneAnchor = player.Position + new Vector3(8f, 8f, 0f);
                // Rewriting both times keeps OnTick's teardown rule in force: expiry becomes now
                // plus 180,000, so the forced scene is released after three minutes like a normal
                // one.
                next.FireAtGameTime = Game.GameTime;
                next.ExpiresAtGameTime = Game.GameTime + FUNERAL_ACTIVE_WINDOW_MS;
                // Calling SpawnFuneral directly skips OnTick's quota, active cap and distance
                // checks.
                try { SpawnFuneral(next); } catch { }
                try { UI.Notify("~b~Funeral force-spawned~s~ for " + (next.GangName ?? "unknown") + " near you."); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Funerals.forceFire.ex", ex.Message); } catch { }
            }
        }
        /// <summary>
        /// One generator serves queue delays, mourner counts, placement jitter and model picks; the
        /// offset only shifts the tick-based seed.
        /// </summary>
        private static readonly Random rng = new Random(Environment.TickCount + 53);
        /// <summary>
        /// Zero means no pass has run yet, so the first OnTick call skips the throttle.
        /// </summary>
        private static int lastTickAtMs = 0;

        // ─── PUBLIC API ───

        public static void QueueFuneral(string gangName, string victimName, Vector3 scenePos, string zone)
        {
            // Adds one gang entry with a random delay unless disabled, the gang name is empty, or
            // a similar entry is already close in time; a missing victim name becomes "a homie"
            // and a null zone becomes "".
            if (!Enabled) return;
            if (string.IsNullOrEmpty(gangName)) return;
            try
            {
                int now = Game.GameTime;
                int fireAt = now + rng.Next(FUNERAL_DELAY_MIN_MS, FUNERAL_DELAY_MAX_MS);
                // De-dup: if a pending funeral for this gang in this zone is already queued within 30 min, skip
                foreach (PendingFuneral existing in pending)
                {
                    // The window is compared with the freshly drawn time, not the kill time: an
                    // entry firing at 3,000,000 blocks a new draw of 4,500,000 (gap 1,500,000) but
                    // not 4,900,000 (gap 1,900,000). Spawned entries still in the list count too.
                    if (existing != null && existing.GangName == gangName && existing.Zone == zone && Math.Abs(existing.FireAtGameTime - fireAt) < 1800000)
                    {
                        try { OtbCrashTrail.Log("Funerals.clustered", gangName + " in " + zone); } catch { }
                        return;
                    }
                }
                pending.Add(new PendingFuneral
                {
                    GangName = gangName,
                    IsCop = false,
                    VictimName = string.IsNullOrEmpty(victimName) ? "a homie" : victimName,
                    SceneAnchor = scenePos,
                    Zone = zone ?? "",
                    FireAtGameTime = fireAt,
                    ExpiresAtGameTime = fireAt + FUNERAL_ACTIVE_WINDOW_MS,
                    Spawned = false
                });
                // Logs the raw victim name, not the defaulted one stored above.
                try { OtbCrashTrail.Log("Funerals.queued", gangName + " for " + victimName + " in " + zone); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Funerals.queue.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Cop entries ignore zone: any pending cop entry whose fire time is within 1,800,000 ms of
        /// the new draw blocks it citywide. GangName is fixed to "LSPD" and IsCop set, which makes
        /// SpawnFuneral pick the cop pool, blip and post.
        /// </summary>
        public static void QueueCopFuneral(string victimName, Vector3 scenePos, string zone)
        {
            if (!Enabled) return;
            try
            {
                int fireAt = Game.GameTime + rng.Next(FUNERAL_DELAY_MIN_MS, FUNERAL_DELAY_MAX_MS);
                foreach (PendingFuneral existing in pending)
                    if (existing != null && existing.IsCop && Math.Abs(existing.FireAtGameTime - fireAt) < 1800000) return;
                pending.Add(new PendingFuneral
                {
                    GangName = "LSPD", IsCop = true,
                    VictimName = string.IsNullOrEmpty(victimName) ? "an officer" : victimName,
                    SceneAnchor = scenePos, Zone = zone ?? "",
                    FireAtGameTime = fireAt, ExpiresAtGameTime = fireAt + FUNERAL_ACTIVE_WINDOW_MS, Spawned = false
                });
                try { OtbCrashTrail.Log("Funerals.queuedCop", (victimName ?? "officer") + " in " + zone); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Funerals.queueCop.ex", ex.Message); } catch { } }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // An exception from either transition check is swallowed and the pass continues to
                // the next gate.
                if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive)
                    return;
            }
            catch { }
            if (OtbCombatPressure.IsHot()) return; // hold off while combat is hot
            try
            {
                int now = Environment.TickCount;
                // With a last pass at 100,000, a call at 108,000 returns and one at 112,000 runs;
                // the stamp is written before the conversation and quota gates, so a pass they
                // block still waits a full interval.
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                lastTickAtMs = now;
                try { if (PremiumLiveDialog.IsConversationActive()) return; } catch { }
                // The shared spawn quota is asked only after the cheaper gates have passed.
                if (!OtbSpawnQuota.TryClaim("funerals")) return;

                // Count how many are already up
                int activeCount = 0;
                // Counted once before the loop; a scene torn down below does not lower the count,
                // so a new one fires at the earliest on the next pass.
                foreach (PendingFuneral p in pending)
                    if (p != null && p.Spawned) activeCount++;

                // Find a due pending whose scene is within 150m of the player
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                // Stays at zero when no player is found, but the player null check below stops any
                // fire in that case.
                Vector3 playerPos = Vector3.Zero;
                try { if (player != null) playerPos = player.Position; } catch { }
                int gameNow = Game.GameTime;

                // Walking backwards keeps indices valid across RemoveAt and means the newest due
                // entry in range is the one that fires.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    PendingFuneral p = pending[i];
                    if (p == null) { pending.RemoveAt(i); continue; }

                    // Tear down a fired funeral once its active window is over
                    if (p.Spawned && gameNow > p.ExpiresAtGameTime)
                    {
                        try { DespawnFuneral(p); } catch { }
                        pending.RemoveAt(i);
                        continue;
                    }
                    // An entry firing at 2,000,000 expires at 2,180,000 and, if never spawned, is
                    // dropped once game time passes 3,620,000, so a due funeral waits about 27
                    // minutes for the player to come within range.
                    if (!p.Spawned && gameNow > p.ExpiresAtGameTime + FUNERAL_DELAY_MIN_MS)
                    {
                        // never fired (player never came near) and lingered too long — drop it
                        pending.RemoveAt(i);
                        continue;
                    }
                    if (p.Spawned) continue;
                    if (gameNow < p.FireAtGameTime) continue;  // not yet time
                    // The cap and player checks come after the removal steps so cleanup keeps
                    // running while a funeral is up.
                    if (activeCount >= MAX_ACTIVE_FUNERALS) continue;
                    if (player == null) continue;

                    // Proximity gate
                    float dist = p.SceneAnchor.DistanceTo(playerPos);
                    if (dist > PLAYER_RANGE_FOR_SPAWN) continue;

                    // SpawnFuneral logs its own failures, but an exception escaping it lands here.
                    // The count bump and break allow at most one fire per pass; if SpawnFuneral
                    // returned early without setting Spawned, the entry stays and is retried on a
                    // later pass.
                    try { SpawnFuneral(p); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("Funerals.spawn.ex", ex.Message); } catch { } }
                    activeCount++;
                    break;
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Funerals.tick.ex", ex.Message); } catch { } }
        }

        // ─── SPAWN ───

        private static void SpawnFuneral(PendingFuneral p)
        {
            try
            {
                // ModelPoolForGang returns a non-empty pool for any name, so the empty check only
                // matters if the pools change.
                string[] pool = p.IsCop ? CopModelPool() : ModelPoolForGang(p.GangName);
                if (pool == null || pool.Length == 0) return;
                int count = rng.Next(3, 7);  // 3-6 mourners

                // Snap scene anchor to a safe spot on the ground
                Vector3 sceneCenter = p.SceneAnchor;
                try
                {
                    OutputArgument safePos = new OutputArgument();
                    // The safe coordinate is used only when the output is non-zero; a zero result
                    // or any exception keeps the raw anchor.
                    Function.Call(Hash.GET_SAFE_COORD_FOR_PED, sceneCenter.X, sceneCenter.Y, sceneCenter.Z, true, safePos, 16);
                    Vector3 gz = safePos.GetResult<Vector3>();
                    if (gz != Vector3.Zero) sceneCenter = gz;
                }
                catch { }

                // Blip at the funeral scene so the player can locate it
                try
                {
                    // The blip marks the snapped center, and a failure in any styling or labelling
                    // step is swallowed, leaving the blip in place with default settings.
                    Blip casketBlip = World.CreateBlip(sceneCenter);
                    if (casketBlip != null)
                    {
                        // Police funerals use the police officer sprite; gang funerals keep 121.
                        try { if (p.IsCop) casketBlip.Sprite = BlipSprite.PoliceOfficer; else casketBlip.Sprite = (BlipSprite)121; } catch { }
                        try { casketBlip.Color = p.IsCop ? (BlipColor)66 : BlipColorForGang(p.GangName); } catch { }
                        // A non-short-range blip shows on the map at any distance, so the player
                        // can find the scene from afar.
                        try { casketBlip.IsShortRange = false; } catch { }
                        try
                        {
                            Function.Call((Hash)0xF9113A30DE5C6670, "STRING");
                            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, p.IsCop ? "Police Funeral" : (p.GangName + " Funeral"));
                            Function.Call((Hash)0xBC38B49BCB83BC9B, casketBlip);
                        }
                        catch { }
                        // Stored so DespawnFuneral can rebuild and delete the blip later.
                        p.SceneBlipHandle = casketBlip.Handle;
                    }
                }
                catch { }

                for (int i = 0; i < count; i++)
                {
                    // Each mourner gets an even share of the circle plus up to ±0.5 rad of jitter;
                    // with 4 mourners the base angles are 0, π/2, π and 3π/2, each at a 1.6 m
                    // radius.
                    double angle = (i * (Math.PI * 2.0 / count)) + (rng.NextDouble() - 0.5);
                    Vector3 mp = sceneCenter + new Vector3((float)(Math.Cos(angle) * 1.6f), (float)(Math.Sin(angle) * 1.6f), 0f);
                    // SpawnPed returns null when the model will not load, so the scene can end up
                    // with fewer mourners than drawn, or none.
                    Ped mourner = SpawnPed(pool[rng.Next(pool.Length)], mp);
                    if (mourner == null) continue;
                    p.SpawnedHandles.Add(mourner.Handle);
                    // Leaves the ped under the game's own cleanup; DespawnFuneral later marks it
                    // as no longer needed.
                    try { mourner.IsPersistent = false; } catch { }
                    if (!p.IsCop)
                    {
                        // apply gang drip so mourners look like the gang (cops already wear uniforms)
                        try { OtbGangDrip.ApplyTo(mourner, p.GangName); } catch { }
                    }
                    // Face the casket
                    try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_COORD, mourner, sceneCenter.X, sceneCenter.Y, sceneCenter.Z, (-1)); } catch { }
                    try
                    {
                        // The dictionary is requested and checked at once with no wait, so if it
                        // is not yet loaded that mourner plays no animation. Only mourner 0
                        // kneels; the rest use the standing dictionary, which is requested but not
                        // checked.
                        Function.Call(Hash.REQUEST_ANIM_DICT, "amb@world_human_mourner_kneel@male@base");
                        if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "amb@world_human_mourner_kneel@male@base"))
                        {
                            if (i == 0) mourner.Task.PlayAnimation("amb@world_human_mourner_kneel@male@base", "base", 8f, -1, AnimationFlags.Loop);
                            else
                            {
                                // Standing with hands behind
                                Function.Call(Hash.REQUEST_ANIM_DICT, "amb@world_human_guard_stand@male@base");
                                mourner.Task.PlayAnimation("amb@world_human_guard_stand@male@base", "idle_a", 8f, -1, AnimationFlags.Loop);
                            }
                        }
                    }
                    catch { }
                }
                // Set even when no mourner spawned, so OnTick will not try this entry again and
                // tears it down at expiry.
                p.Spawned = true;
                try { UI.Notify(p.IsCop ? ("~b~Police funeral nearby~s~ — burying " + p.VictimName + ".") : ("~b~Memorial nearby~s~ — they're burying " + p.VictimName + ". Tread careful.")); } catch { }
                try { OtbCrashTrail.Danger("Funerals.spawned", (p.IsCop ? "LSPD" : p.GangName) + " for " + p.VictimName + " count=" + p.SpawnedHandles.Count); } catch { }

                // Twitter: cops eulogize the fallen brother (a sympathy wave); a gang buries
                // one of its own with a retaliation promise.
                if (p.IsCop)
                {
                    try { OtbTwitterFeed.Post("@LSPD", "LSPD", "Today we laid Officer " + p.VictimName + " to rest. End of watch. We do not forget our own.", "Cop", "", null); } catch { }
                }
                else
                {
                    try
                    {
                        // The lookup returns the first matching record, not a random one; with no
                        // match the post uses the fallback handle and name.
                        var victimNpc = FindRandomNpcInGang(p.GangName);
                        string handle = victimNpc != null ? OtbTwitterFeed.HandleFor(victimNpc) : "@anon_dvs";
                        string vName = victimNpc?.AssignedName ?? "Homie";
                        OtbTwitterFeed.Post(handle, vName,
                            "laying " + p.VictimName + " to rest today. " + p.GangName + " forever. whoever did this gon answer for it.",
                            "GangYN", p.GangName, null, true);
                    }
                    catch { }
                    // The funeral IS the memorial — "you buried one of ours." Give the set a
                    // concrete, citable principal beyond rep/respect.
                    try { OtbFactionGrudges.NoteOffense(p.GangName, "Player put " + p.VictimName + " in a casket. The set buried one of theirs.", 10); } catch { }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Funerals.spawn.outer", ex.Message); } catch { } }
        }

        /// <summary>
        /// Deletes the scene blip if it still exists, then finds each stored mourner handle by
        /// scanning all world peds and releases that ped. Peds that no longer exist are skipped
        /// without error, and the scan is repeated for every handle.
        /// </summary>
        private static void DespawnFuneral(PendingFuneral p)
        {
            try
            {
                if (p.SceneBlipHandle != 0)
                {
                    try
                    {
                        Blip b = new Blip(p.SceneBlipHandle);
                        if (b.Exists()) b.Delete();
                    }
                    catch { }
                    p.SceneBlipHandle = 0;
                }
                foreach (int h in p.SpawnedHandles)
                {
                    try
                    {
                        Ped[] pl = World.GetAllPeds();
                        if (pl == null) { continue; }
                        foreach (Ped px in pl)
                        {
                            if (px == null) { continue; }
                            try
                            {
                                if (px.Exists() && px.Handle == h)
                                {
                                    // The ped is released to the game rather than deleted, so a
                                    // mourner can stay visible until the engine removes it.
                                    px.MarkAsNoLongerNeeded();
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static Ped SpawnPed(string modelName, Vector3 pos)
        {
            try
            {
                // Returns null when the model is still not loaded after the request, or on any
                // exception; the model is released whether or not a ped is made.
                Model m = new Model(modelName);
                // Request waits up to one second, so a model that still is not resident after that
                // makes this spawn return null.
                if (!m.IsLoaded) { try { m.Request(1000); } catch { } }
                if (!m.IsLoaded) { try { m.MarkAsNoLongerNeeded(); } catch { } return null; }
                // If CreatePed gives null, failures in the realism calls are swallowed and the
                // null reaches SpawnFuneral's check.
                Ped px = World.CreatePed(m, pos, 0f);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                try { OtbPedRealism.RandomizeOutfit(px); } catch { }
                try { OtbPedRealism.SetRandomAmbientVoice(px, true); } catch { }
                return px;
            }
            catch { return null; }
        }

        private static OtbCore.NpcRecord FindRandomNpcInGang(string gangName)
        {
            try
            {
                // Matches the upper-cased FirstSeenZone by substring for four gang names compared
                // by exact case, plus a soul archetype containing "gang"; e.g. zone "Davis Ave"
                // becomes "DAVIS AVE", which matches "Families". Other gang names never match, so
                // their posts use the fallback handle.
                foreach (OtbCore.NpcRecord r in OtbCore.AllNpcRecords())
                {
                    if (r == null) continue;
                    string z = (r.FirstSeenZone ?? "").ToUpperInvariant();
                    bool matchesZone = (gangName == "Families" && (z.Contains("DAVIS") || z.Contains("GROVE") || z.Contains("CHAM")))
                                    || (gangName == "Ballas" && (z.Contains("FORUM") || z.Contains("STRAW")))
                                    || (gangName == "Vagos" && z.Contains("RANCHO"))
                                    || (gangName == "Marabunta" && (z.Contains("EAST") || z.Contains("ELYSI")));
                    if (matchesZone && (r.SoulArchetype ?? "").ToLowerInvariant().Contains("gang")) return r;
                }
            }
            catch { }
            return null;
        }

        // ─── GANG-AUTHENTIC MODEL POOLS ───
        // Funeral mourners dress in their gang's colors/style so the funeral reads as "their
        // gang is dressed up" rather than random civilians standing around a casket.
        private static string[] ModelPoolForGang(string gangName)
        {
            // Lower-casing makes the match case-insensitive; names with no case, including an
            // empty or null name, get the single default model, and the Aztecas pool shares one
            // model with the Vagos pool.
            string lower = (gangName ?? "").ToLowerInvariant();
            switch (lower)
            {
                case "ballas":
                    return new[] { "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01" };
                case "families":
                    return new[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "vagos":
                    return new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "marabunta":
                case "marabunta grande":
                    return new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" };
                case "aztecas":
                    return new[] { "g_m_y_azteca_01", "g_m_y_mexgoon_01" };
                case "the lost mc":
                case "lost":
                    return new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" };
                case "triads":
                    return new[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02" };
                default:
                    return new[] { "g_m_y_ballasout_01" };
            }
        }

        // Cop funeral pool — uniformed officers mourning a fallen brother. Deliberately no
        // gang gear.
        private static string[] CopModelPool()
        {
            return new[] { "s_m_y_cop_01", "s_f_y_cop_01", "s_m_y_sheriff_01" };
        }

        private static BlipColor BlipColorForGang(string gang)
        {
            // Lower-cased like the model pools; unknown or null names give white.
            string lower = (gang ?? "").ToLowerInvariant();
            switch (lower)
            {
                case "ballas":
                case "triads": return BlipColor.Red;
                case "families":
                case "marabunta":
                case "marabunta grande":
                case "aztecas": return BlipColor.Blue;
                case "vagos": return (BlipColor)66;
                default: return BlipColor.White;
            }
        }

        // ─── PERSIST ───

        public static System.Xml.Linq.XElement ToXml()
        {
            // Writes one F element per non-null entry with short attribute names; SpawnedHandles
            // and SceneBlipHandle are not written. An exception mid-loop returns the elements
            // added so far.
            var root = new System.Xml.Linq.XElement("Funerals");
            try
            {
                foreach (PendingFuneral p in pending)
                {
                    if (p == null) continue;
                    root.Add(new System.Xml.Linq.XElement("F",
                        new System.Xml.Linq.XAttribute("g", p.GangName ?? ""),
                        new System.Xml.Linq.XAttribute("v", p.VictimName ?? ""),
                        new System.Xml.Linq.XAttribute("z", p.Zone ?? ""),
                        new System.Xml.Linq.XAttribute("x", p.SceneAnchor.X),
                        new System.Xml.Linq.XAttribute("y", p.SceneAnchor.Y),
                        new System.Xml.Linq.XAttribute("zc", p.SceneAnchor.Z),
                        new System.Xml.Linq.XAttribute("fa", p.FireAtGameTime),
                        new System.Xml.Linq.XAttribute("ex", p.ExpiresAtGameTime),
                        new System.Xml.Linq.XAttribute("sp", p.Spawned ? 1 : 0),
                        new System.Xml.Linq.XAttribute("cop", p.IsCop ? 1 : 0)));
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(System.Xml.Linq.XElement x)
        {
            // Clearing first means a null element leaves the list empty. Missing attributes
            // default to "" or 0.
            pending.Clear();
            if (x == null) return;
            try
            {
                foreach (var f in x.Elements("F"))
                {
                    // Bad attribute text makes the explicit cast throw, and the catch below keeps
                    // only the entries read before it.
                    pending.Add(new PendingFuneral
                    {
                        GangName = (string)f.Attribute("g") ?? "",
                        VictimName = (string)f.Attribute("v") ?? "",
                        Zone = (string)f.Attribute("z") ?? "",
                        SceneAnchor = new Vector3(
                            (float?)f.Attribute("x") ?? 0f,
                            (float?)f.Attribute("y") ?? 0f,
                            (float?)f.Attribute("zc") ?? 0f),
                        FireAtGameTime = Math.Min((int?)f.Attribute("fa") ?? 0, Game.GameTime + FUNERAL_DELAY_MAX_MS),
                        ExpiresAtGameTime = Math.Min((int?)f.Attribute("ex") ?? 0, Game.GameTime + FUNERAL_DELAY_MAX_MS + FUNERAL_ACTIVE_WINDOW_MS),
                        Spawned = ((int?)f.Attribute("sp") ?? 0) == 1,
                        IsCop = ((int?)f.Attribute("cop") ?? 0) == 1,
                    });
                }
            }
            catch { }
        }
    }
}
