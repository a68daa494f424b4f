/*
 * Drives small mood-matched behaviours on nearby pedestrians from a per-frame OnTick that does
 * real work at most once every two seconds while Enabled is set. Each pass first drops tracked
 * peds that have died, vanished, entered combat, fled, boarded a vehicle or been locked by the
 * live-dialog system. It then reads the dominant mood of the player's zone and, if that mood
 * stands far enough above baseline, walks the cached nearby-ped list. Each eligible ped off
 * cooldown is classified into a coarse Context, PickAct draws a weighted act from that mood's
 * pack, and the act's Apply delegate issues native tasks and may publish a reaction event. Packs
 * and the gesture dictionary request are set up lazily on the first enabled tick, and all state
 * sits in static collections with no locking.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    // Ambient acting.
    //
    // Every 2 s, scan the environment (radius 30 m). Curate eligible
    // peds (existing, alive, not in combat, not in a vehicle, not
    // fleeing, not the player). Per actor, pick a mood-keyed ACT from a
    // small pack — a one-shot animation, a quick task, or a brief state
    // shift (walk away, glance back, scan). Cooldown per actor 20-45 s
    // so no single ped performs constantly.
    //
    // The whole point: the world stops feeling like 30 extras needed
    // for a street, and starts feeling like a district with people in
    // different emotional weather.
    //
    // Each act pack is keyed by mood. When a chosen act has no matching
    // actor in range, it's skipped silently — no fallback to "everyone
    // does it." Acts are deliberately small.
    internal static class OtbAmbientActing
    {
        /// <summary>
        /// Master switch, off by default: OnTick returns at once until some caller sets it, and
        /// nothing in this class sets it.
        /// </summary>
        public static bool Enabled = false;

        /// <summary>
        /// Minimum spacing between working passes; calls in between return right after the
        /// lazy-setup steps and the gap check.
        /// </summary>
        private const int TICK_GAP_MS = 2000;
        /// <summary>
        /// Radius in metres handed to OtbNearbyCache.GetCached; which peds come back, and in what
        /// order, is decided there.
        /// </summary>
        private const float SCAN_RADIUS = 30.0f;
        /// <summary>
        /// Upper bound on acts applied in one pass, checked on every loop iteration together with
        /// the mood-based allowance and the time budget.
        /// </summary>
        private const int MAX_ACTIVE_ACTORS = 12;
        /// <summary>
        /// Cooldown bounds are fed to Random.Next, whose upper bound is exclusive, so a ped that
        /// just acted waits 20000 to 44999 ms before it can be picked again.
        /// </summary>
        private const int COOLDOWN_MIN_MS = 20000;
        private const int COOLDOWN_MAX_MS = 45000;
        /// <summary>
        /// Checked before each ped, so one slow Classify or Apply can still run past it; the loop
        /// only stops at the next ped.
        /// </summary>
        private const int PER_TICK_BUDGET_MS = 25;     // not per row: total
        /// <summary>
        /// Smallest amount the dominant mood must sit above its zone baseline: a delta of 14.9 ends
        /// the pass, while 15 lets it through with an allowance of 2 peds.
        /// </summary>
        private const int MIN_MOOD_DELTA = 15;
        /// <summary>
        /// Multiplier on the weight of the act a ped performed last time, so a 3.0 act that would
        /// repeat is drawn with weight 0.75; repeats become rarer but are not forbidden.
        /// </summary>
        private const float REPEAT_TAG_WEIGHT_BIAS = 0.25f;

        // Per-actor cooldown map: pedHandle -> next-eligible-act ms.
        private static readonly Dictionary<int, ActState> _actors = new Dictionary<int, ActState>();
        /// <summary>
        /// Tick count of the last working pass; 0 doubles as never ran.
        /// </summary>
        private static int _lastTickAtMs = 0;

        /// <summary>
        /// Single shared generator for cooldowns, act choice and the workout variant, seeded from
        /// the tick count so separate sessions draw different sequences. System.Random has no
        /// internal locking; every use here is on the OnTick path or inside the act delegates it
        /// calls.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount ^ 0x4CEA);

        // ---- Enums + state ----

        // Compact actor context — coarse enough to avoid 30 distinct
        // pack tables, fine enough to avoid giving a gang member a
        // civilian's "look at phone first" act.
        public enum Context
        {
            /// <summary>
            /// Gang and cop kinds each split on whether the ped's current weapon is anything other
            /// than unarmed, as read in Classify.
            /// </summary>
            GangArmed,
            GangUnarmed,
            CopArmed,
            CopOnFoot,
            Civilian,
            CivilianGrouped,        // 2+ nearby peds within 5 m (loose crowd)
            BumLike,                // model name starts with a_m_o_ or contains tramp
            Tourist,                // tourist model name
            /// <summary>
            /// Returned only when Classify itself throws; OnTick skips such peds, but by then each
            /// one has already used a slot of the per-tick allowance.
            /// </summary>
            Unknown,
        }

        /// <summary>
        /// Bookkeeping for one tracked ped, stored in _actors under its handle. An entry is created
        /// the first time an eligible ped is reached in the scan, even if no act ends up applied,
        /// and is removed only by CullInterrupted.
        /// </summary>
        private sealed class ActState
        {
            public int PedHandle;
            /// <summary>
            /// Tick count before which the ped is skipped; 0 means it has not completed an act yet
            /// and may act at once, which also stays the case after an Apply throws.
            /// </summary>
            public int NextActAtMs;
            public OtbSocialTemperature.Mood LastMood;
            /// <summary>
            /// Tag of the last successful act, passed to PickAct to damp repeats; it starts empty,
            /// so a new ped gets no damping.
            /// </summary>
            public string LastTag = "";
            public int FirstSeenAtMs;
        }

        // ---- Act pack ----

        // Each act: weight (selection probability mass), the Context[]
        // it accepts, and an Apply delegate that takes the ped. The
        // acts are deliberately too small to interfere with player
        // entitlement.
        private sealed class ActDef
        {
            /// <summary>
            /// Used for repeat damping and in crash-trail log lines; tags are compared by exact
            /// string equality.
            /// </summary>
            public string Tag;
            /// <summary>
            /// Relative chance within the eligible subset of a pack: only acts whose Allowed set
            /// contains the ped's Context share the total, and a weight of zero or less drops the
            /// act.
            /// </summary>
            public float Weight;
            /// <summary>
            /// PickAct calls Contains on this directly, so an entry without it makes the pick for
            /// that whole pack fail and return null.
            /// </summary>
            public HashSet<Context> Allowed;
            /// <summary>
            /// Runs synchronously inside OnTick; an exception is caught and logged there, and the
            /// ped's cooldown and last tag are then left unchanged.
            /// </summary>
            public Action<Ped, Ped> Apply;        // (actor, player)
            public int ExpectedDurationMs;        // soft estimate
        }

        /// <summary>
        /// Mood to act list, filled by BuildPacks; a mood without an entry makes OnTick return
        /// before any ped is scanned.
        /// </summary>
        private static readonly Dictionary<OtbSocialTemperature.Mood, List<ActDef>> _packs
            = new Dictionary<OtbSocialTemperature.Mood, List<ActDef>>();
        /// <summary>
        /// Set by OnTick only after BuildPacks returns, so the packs are built once per session.
        /// </summary>
        private static bool _packsBuilt = false;

        // ---- Tick ----

        public static void OnTick()
        {
            if (!Enabled) return;
            // Both one-time setups sit ahead of the gap check and outside the try block below.
            if (!_packsBuilt) { BuildPacks(); _packsBuilt = true; }
            if (!_dictsRequested) { RequestDicts(); _dictsRequested = true; }

            // One timestamp is read per pass and reused for the gap check, new ActState entries
            // and cooldown deadlines, so every actor handled in a pass shares the same now.
            int now = Environment.TickCount;
            // Subtraction keeps the gap right when Environment.TickCount wraps past int.MaxValue.
            // The first tick runs right away while _lastTickAtMs is still at its 0 start value.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_GAP_MS) return;
            // Stamped before any early exit below, so a pass that bails out on a missing player,
            // empty zone or calm mood still waits the full gap before trying again.
            _lastTickAtMs = now;

            // Start of the time budget; the loop compares fresh TickCount readings against it.
            int tickStart = now;

            try
            {
                // Culled before the player and mood checks, so stale entries are dropped even on
                // passes that do nothing else.
                CullInterrupted();

                // Pull dominant mood once at the front of the tick.
                Ped player = null;
                // LSL.player may be null or its Character getter may throw; either leaves player
                // null and ends the pass.
                try { player = LSL.player?.Character; }
                catch { }
                if (player == null || !player.Exists())
                    return;
                if (player.IsDead) return;

                string zone = "";
                // A null or failing zone lookup becomes an empty label and ends the pass, because
                // the mood lookup is keyed by zone.
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(player.Position) ?? ""; }
                catch { }
                if (string.IsNullOrEmpty(zone)) return;

                // Pair of the mood standing highest above its baseline in this zone and by how
                // much; both parts come from this one call for the rest of the pass.
                KeyValuePair<OtbSocialTemperature.Mood, float> dom = OtbSocialTemperature.DominantAboveBaseline(zone);
                if (dom.Value < MIN_MOOD_DELTA) return; // baseline zone — nothing to do

                List<ActDef> pack;
                // A mood with no pack, or an empty one, ends the pass before any ped is scanned or
                // tracked.
                if (!_packs.TryGetValue(dom.Key, out pack) || pack == null || pack.Count == 0) return;

                // Rate control — high-intensity moods can take a few extra
                // actors per tick, but the throttle keeps total cost bounded.
                int perTickAllowance = dom.Value >= 50f ? 5 : (dom.Value >= 30f ? 3 : 2);

                // Scan environment.
                Ped[] scan = OtbNearbyCache.GetCached(SCAN_RADIUS);
                if (scan == null || scan.Length == 0) return;

                // Counts acts whose Apply returned without throwing; only these set a cooldown and
                // feed the batch log line.
                int actsThisTick = 0;
                // Counts peds that passed eligibility and cooldown, whether or not an act is then
                // applied. With a delta of 35 the allowance is 3, so the scan stops after the
                // third such ped even if Classify returned Unknown for all three; 55 would allow 5
                // and 20 would allow 2.
                int activeActors = 0;
                foreach (Ped ped in scan)
                {
                    if (Environment.TickCount - tickStart > PER_TICK_BUDGET_MS) break;
                    if (activeActors >= perTickAllowance) break;
                    if (actsThisTick >= MAX_ACTIVE_ACTORS) break;
                    // Ineligible peds are dropped before any bookkeeping, so they never get an
                    // _actors entry.
                    if (!IsEligible(ped, player)) continue;

                    int h;
                    // Reading the handle can throw for a ped that has gone away since the scan;
                    // such peds are skipped, as is handle 0.
                    try { h = ped.Handle; } catch { continue; }
                    if (h == 0) continue;

                    ActState state;
                    if (_actors.TryGetValue(h, out state))
                    {
                        // Still cooling down: skipped without counting toward the allowance.
                        if (state.NextActAtMs != 0 && now < state.NextActAtMs) continue;
                    }
                    else
                    {
                        // New entries start with NextActAtMs 0, so the ped may act in this same
                        // pass.
                        state = new ActState { PedHandle = h, FirstSeenAtMs = now, LastMood = dom.Key };
                        _actors[h] = state;
                    }
                    activeActors++;

                    // Context is worked out again every time a ped is reached, since its weapon or
                    // the crowd around it can change between passes.
                    Context ctx = Classify(ped);
                    if (ctx == Context.Unknown) continue;

                    // Draws from this mood's pack only; null means no act there accepts this
                    // context, and the ped is left without a cooldown, so it is reconsidered next
                    // pass.
                    ActDef act = PickAct(pack, ctx, state.LastTag);
                    if (act == null) continue;

                    try
                    {
                        // Apply runs first; tag, mood and cooldown are stored only after it
                        // returns, so a throwing act leaves the ped's state as it was and it can
                        // be tried again next pass.
                        act.Apply(ped, player);
                        state.LastTag = act.Tag;
                        state.LastMood = dom.Key;
                        // With now at 100000 the next act can come no earlier than 120000 and no
                        // later than 144999.
                        state.NextActAtMs = now + _rng.Next(COOLDOWN_MIN_MS, COOLDOWN_MAX_MS);
                        actsThisTick++;
                    }
                    catch (Exception ex)
                    {
                        // Failure is logged with the act tag; the nested try keeps a logging
                        // failure from escaping the loop.
                        try { OtbCrashTrail.Log("AmbActing.apply.ex", act.Tag + ": " + ex.Message); } catch { }
                    }
                }

                // One aggregate record per tick instead of per-actor traces.
                if (actsThisTick > 0)
                {
                    try
                    {
                        // One summary line per productive pass: the mood, its delta rounded to a
                        // whole number, acts applied and the size of the tracking map.
                        OtbCrashTrail.Log("AmbActing.batch",
                            "mood=" + dom.Key
                            + " delta=" + dom.Value.ToString("F0")
                            + " applied=" + actsThisTick
                            + " tracked=" + _actors.Count);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Any other failure in the pass is logged and swallowed here instead of leaving
                // OnTick.
                try { OtbCrashTrail.Log("AmbActing.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Removes tracked peds that can no longer be treated as idle ambient actors. Each handle
        /// is resolved again; a missing, dead or unreadable ped is dropped, as is one now in
        /// combat, fleeing, in a vehicle or locked by PremiumLiveDialog. Removal also discards the
        /// ped's cooldown, so if it later becomes eligible again it starts fresh and may act at
        /// once.
        /// </summary>
        private static void CullInterrupted()
        {
            try
            {
                // Handles are gathered first and removed after the loop, because changing a
                // Dictionary while enumerating it throws.
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, ActState> kv in _actors)
                {
                    int handle = kv.Key;
                    bool interrupted = false;
                    try
                    {
                        Ped ped = Entity.FromHandle(handle) as Ped;
                        if (ped == null || !ped.Exists())
                            interrupted = true;
                        else
                        {
                            // A throwing IsDead counts as interrupted, while throwing combat, flee
                            // or vehicle checks are ignored and leave the ped tracked.
                            try { if (ped.IsDead) interrupted = true; }
                            catch { interrupted = true; }
                            if (!interrupted)
                            {
                                try { if (ped.IsInCombat) interrupted = true; }
                                catch { }
                            }
                            if (!interrupted)
                            {
                                try { if (ped.IsFleeing) interrupted = true; }
                                catch { }
                            }
                            if (!interrupted)
                            {
                                try { if (ped.IsInVehicle()) interrupted = true; }
                                catch { }
                            }
                            try
                            {
                                // The lock check runs even after another test has already marked
                                // the ped, but it only changes the result when nothing else did.
                                int locked = PremiumLiveDialog.GetLockedPedHandlePublic();
                                if (!interrupted && locked == handle) interrupted = true;
                            }
                            catch { }
                        }
                    }
                    catch { interrupted = true; }

                    if (interrupted) stale.Add(handle);
                }
                foreach (int s in stale) _actors.Remove(s);
            }
            catch { }
        }

        /// <summary>
        /// Decides whether a ped may be considered in this pass. The existence and death checks
        /// fail closed, rejecting the ped if they throw, while the later state checks fail open and
        /// treat a throwing property as not set. A ped is also rejected if its handle is the
        /// live-dialog lock, it is routed by OtbDailyRoutine, it is committed to an action,
        /// LSL.CheckIfPedUsed reports it, or it has permanent events blocked.
        /// </summary>
        private static bool IsEligible(Ped p, Ped player)
        {
            if (p == null) return false;
            try { if (!p.Exists()) return false; } catch { return false; }
            try { if (p.IsDead) return false; } catch { return false; }
            try { if (p.Equals(player)) return false; } catch { }
            try { if (p.IsInVehicle()) return false; } catch { }
            try { if (p.IsInCombat) return false; } catch { }
            try { if (p.IsFleeing) return false; } catch { }
            try { if (p.IsRagdoll) return false; } catch { }
            try { if (p.IsInjured) return false; } catch { }
            try
            {
                // Handle 0 skips the three handle-keyed lookups but still runs the last two
                // checks; any throw in this block, including reading the handle itself, leaves the
                // ped eligible.
                int handle = p.Handle;
                if (handle != 0 && handle == PremiumLiveDialog.GetLockedPedHandlePublic()) return false;
                if (handle != 0 && OtbDailyRoutine.IsRoutingPed(handle)) return false;
                if (handle != 0 && OtbActionCommitment.IsCommitted(handle)) return false;
                try { if (LSL.CheckIfPedUsed(p, true, true)) return false; } catch { }
                try { if (p.BlockPermanentEvents) return false; } catch { }
            }
            catch { }
            return true;
        }

        // ---- Context classification ----

        // Ped type picks out the cop family; a small model-name list picks
        // out gang, bum and tourist models; the rest falls through to a
        // coarse civilian class.
        private static Context Classify(Ped p)
        {
            try
            {
                // Stays -1 when GET_PED_TYPE throws, which matches none of the cop types, so the
                // ped falls through to the model-name checks.
                int pedType = -1;
                try { pedType = Function.Call<int>(Hash.GET_PED_TYPE, p); } catch { }

                bool armed = false;
                try
                {
                    // Armed means a current weapon exists and its hash is not Unarmed; a null
                    // Weapons or a throw counts as unarmed.
                    if (p.Weapons != null && p.Weapons.Current != null && p.Weapons.Current.Hash != WeaponHash.Unarmed)
                        armed = true;
                }
                catch { }

                // Cop family: ped types 6, 27 and 29.
                if (pedType == 6 || pedType == 27 || pedType == 29) return armed ? Context.CopArmed : Context.CopOnFoot;

                // Model name via the hash -> name map.
                bool gangNamedModel = false;
                try
                {
                    int hash = p.Model.Hash;
                    // Only models in InitModelNameMap's list resolve to a name; any other model
                    // yields an empty label and goes straight to the crowd test.
                    string label = ModelName(hash);
                    if (!string.IsNullOrEmpty(label))
                    {
                        // The gang prefix only sets a flag; the bum and tourist tests after it
                        // still run and return first, so their order decides any label that
                        // matches more than one.
                        if (label.StartsWith("g_")) gangNamedModel = true;   // gang models prefix
                        // Every a_m_o_ name in the list, the two acult models included, comes out
                        // BumLike.
                        if (label.StartsWith("a_m_o_")) return Context.BumLike;
                        if (label.Contains("tramp")) return Context.BumLike;
                        if (label.Contains("tourist")) return Context.Tourist;
                    }
                }
                catch { }

                // Gang is decided only after the bum and tourist returns; g_m_y_lost_01 with a
                // pistol drawn, for example, comes out GangArmed.
                if (gangNamedModel) return armed ? Context.GangArmed : Context.GangUnarmed;

                // Civilian coarse class — grouped if 2+ peds within 5 m.
                bool grouped = false;
                try
                {
                    // A second native query per civilian, on top of the shared scan, made each
                    // time the ped is classified.
                    Ped[] nearby = World.GetNearbyPeds(p, 5f);
                    if (nearby != null && nearby.Length >= 2) grouped = true;
                }
                catch { }
                return grouped ? Context.CivilianGrouped : Context.Civilian;
            }
            catch
            {
                // Reached only if something outside the inner try blocks throws; OnTick then skips
                // the ped.
                return Context.Unknown;
            }
        }

        // ---- Pack construction ----

        // Model-hash → model-name lookup. Built lazily from a known string list.
        private static readonly Dictionary<int, string> _modelNameCache = new Dictionary<int, string>();
        /// <summary>
        /// Flips true on the first miss in ModelName, after which the candidate list is never
        /// hashed again.
        /// </summary>
        private static bool _mapInitialized = false;

        /// <summary>
        /// Resolves a model hash to a name from the cache; on a miss it makes sure the fixed list
        /// has been hashed in, then looks once more. Misses are not stored, so an unknown model
        /// costs two lookups on every call.
        /// </summary>
        private static string ModelName(int hash)
        {
            string name;
            if (_modelNameCache.TryGetValue(hash, out name)) return name;
            InitModelNameMap();
            if (_modelNameCache.TryGetValue(hash, out name)) return name;
            return "";
        }

        private static void InitModelNameMap()
        {
            if (_mapInitialized) return;
            // Set before the loop, so a failure partway through does not cause a rebuild.
            _mapInitialized = true;
            string[] candidates = new string[]
            {
                "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01",
                "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01",
                "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03",
                "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03",
                "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03",
                "g_m_y_azteca_01", "g_m_m_chigoon_01", "g_m_m_chigoon_02",
                "a_m_o_tramp_01", "a_m_o_acult_01", "a_m_o_acult_02",
                "u_m_y_tourist_01", "s_m_m_tourist_01",
            };
            foreach (string n in candidates)
            {
                try
                {
                    // Game.GenerateHash gives the engine's hash for a name, the same value
                    // Model.Hash reports, which is what lets ModelName look up p.Model.Hash.
                    int h = Game.GenerateHash(n);
                    _modelNameCache[h] = n;
                }
                catch { }
            }
        }

        /// <summary>
        /// Weighted random choice among the acts of one pack that accept the ped's context. Each
        /// accepted act adds its weight, cut to a quarter if its tag matches the ped's last act; r
        /// is drawn uniformly in [0, total) and the first act whose running sum reaches r wins. A
        /// Civilian in a Fear zone sees phone_nervous 3.0, brisk_exit 2.5, scan_around 2.0 and
        /// hands_easy 1.0, total 8.5; if its last act was phone_nervous, that weight becomes 0.75
        /// and the total 6.25.
        /// </summary>
        private static ActDef PickAct(List<ActDef> pack, Context ctx, string lastTag)
        {
            try
            {
                List<KeyValuePair<ActDef, float>> eligible = new List<KeyValuePair<ActDef, float>>();
                float total = 0f;
                foreach (ActDef a in pack)
                {
                    if (!a.Allowed.Contains(ctx)) continue;
                    float w = a.Weight;
                    if (!string.IsNullOrEmpty(lastTag) && a.Tag == lastTag) w *= REPEAT_TAG_WEIGHT_BIAS;
                    if (w <= 0f) continue;
                    eligible.Add(new KeyValuePair<ActDef, float>(a, w));
                    total += w;
                }
                // Null when no act accepts the context or every weight is zero or less; OnTick
                // then skips the ped.
                if (eligible.Count == 0 || total <= 0f) return null;
                float r = (float)(_rng.NextDouble() * total);
                float acc = 0f;
                foreach (KeyValuePair<ActDef, float> kv in eligible)
                {
                    acc += kv.Value;
                    // In the 6.25 example, r = 2.0 passes the first sum 0.75 and is reached by the
                    // second, 3.25, so brisk_exit is chosen.
                    if (r <= acc) return kv.Key;
                }
                // Covers float rounding leaving r a hair above the final sum by returning the last
                // eligible act.
                return eligible[eligible.Count - 1].Key;
            }
            catch { return null; }
        }

        // Animation dictionaries the pack references, requested once at
        // the first OnTick.
        private static readonly string[] PRELOAD_DICTS = new string[]
        {
            "gestures@m@standing@casual",        // gesture_point, gesture_easy_now
        };
        /// <summary>
        /// Set by OnTick once RequestDicts has run, so the startup request is made once;
        /// PlayGesture requests again whenever the dictionary is not loaded.
        /// </summary>
        private static bool _dictsRequested = false;

        /// <summary>
        /// Only issues load requests and does not wait for them, so the dictionary may still be
        /// loading when the first gesture act is chosen.
        /// </summary>
        private static void RequestDicts()
        {
            foreach (string d in PRELOAD_DICTS)
            {
                try { Function.Call(Hash.REQUEST_ANIM_DICT, d); } catch { }
            }
        }

        /// <summary>
        /// Fills _packs with one list per handled mood: Fear, Tension, PolicePressure, Grief,
        /// Celebration and Instability. Clear runs first, so a second call replaces entries rather
        /// than adding to them. Most acts start a world scenario in place for a fixed time, some
        /// add a look-at or a turn toward the player, and several publish a micro event with the
        /// actor's handle, position and a radius through OtbReactionPropagator.
        /// </summary>
        private static void BuildPacks()
        {
            _packs.Clear();

            // FEAR — people scanning, stepping back, glancing.
            _packs[OtbSocialTemperature.Mood.Fear] = new List<ActDef>
            {
                new ActDef
                {
                    // The scenario and the look-at are issued back to back: the look-at lasts 4000
                    // ms while the scenario runs for 22000 ms.
                    Tag = "phone_nervous", Weight = 3.0f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.CivilianGrouped, Context.Tourist },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) =>
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_STAND_MOBILE", 22000, true);
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, plr, 4000, 2048, 2);
                    }
                },
                new ActDef
                {
                    Tag = "brisk_exit", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.CivilianGrouped, Context.Tourist, Context.BumLike },
                    ExpectedDurationMs = 12000,
                    Apply = (p, plr) =>
                    {
                        // Heads 30 m straight away from the player on the horizontal plane: a ped
                        // 5 m east of the player gets a raw target 30 m further east, before mood
                        // and sidewalk adjustment.
                        Vector3 pos = p.Position;
                        Vector3 plrPos = plr.Position;
                        Vector3 dir = pos - plrPos; dir.Z = 0f;
                        // If normalizing throws, dir keeps the unscaled offset from the player.
                        try { dir = dir.Normalized * 30f; } catch { }
                        Vector3 raw = pos + dir;
                        // Sidewalk-aware target.
                        Vector3 target = OtbSpatialField.AdjustTargetForMood(p, raw, OtbSocialTemperature.Mood.Fear, plrPos);
                        // The snap runs after the mood adjustment, so the walk target always comes
                        // out of the sidewalk helper.
                        target = OtbPedRealism.SnapToSidewalk(target, 15f);
                        p.Task.FollowNavMeshTo(target, null, -1, 0.25f, FollowNavMeshFlags.Default, 40000f);
                        // Urgency lift to 1.35×.
                        try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, p, 1.35f); } catch { }
                        {
                            // The handle falls back to 0 if it can't be read; the flee event is
                            // still published at the ped's position with a 20 m radius.
                            int fleeH = 0;
                            try { fleeH = p.Handle; } catch { }
                            OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.CivilianFleeing, fleeH, p.Position, 20f);
                        }
                    }
                },
                new ActDef
                {
                    Tag = "scan_around", Weight = 2.0f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.CivilianGrouped, Context.Tourist, Context.GangUnarmed },
                    ExpectedDurationMs = 6000,
                    Apply = (p, plr) =>
                    {
                        // The head tracks the player while the body turns 80 degrees from its
                        // current heading, giving a look around rather than a face-off.
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, plr, 5000, 2048, 2);
                        Function.Call(Hash.TASK_ACHIEVE_HEADING, p, p.Heading + 80f, 2500);
                    }
                },
                new ActDef
                {
                    Tag = "stare_back", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.GangArmed, Context.GangUnarmed },
                    ExpectedDurationMs = 9000,
                    Apply = (p, plr) =>
                    {
                        // Turn, stand still and look-at are separate native calls in this order;
                        // the look-at duration matches the 9000 ms stand.
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, plr, 2000);
                        Function.Call(Hash.TASK_STAND_STILL, p, 9000);
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, plr, 9000, 2048, 2);
                    }
                },
                new ActDef
                {
                    Tag = "hands_easy", Weight = 1.0f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.Tourist },
                    ExpectedDurationMs = 4000,
                    Apply = (p, plr) => PlayGesture(p, "gesture_easy_now")
                },
            };

            // TENSION — watchfulness, guarded posture, hand tells.
            _packs[OtbSocialTemperature.Mood.Tension] = new List<ActDef>
            {
                new ActDef
                {
                    // Stand still, then turn to face the player, with a 14 s look-at; the
                    // Staredown event also carries the player's position as the target of the
                    // stare.
                    Tag = "gang_staredown", Weight = 3.0f,
                    Allowed = new HashSet<Context> { Context.GangArmed, Context.GangUnarmed },
                    ExpectedDurationMs = 14000,
                    Apply = (p, plr) =>
                    {
                        Function.Call(Hash.TASK_STAND_STILL, p, 14000);
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, plr, 2000);
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, plr, 14000, 2048, 2);
                        int fromH = 0;
                        try { fromH = p.Handle; } catch { }
                        OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.Staredown, fromH, p.Position, plr.Position, 18f);
                    }
                },
                new ActDef
                {
                    Tag = "lean_watching", Weight = 2.0f,
                    Allowed = new HashSet<Context> { Context.GangUnarmed, Context.Civilian },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_LEANING", 22000, true)
                },
                new ActDef
                {
                    Tag = "smoke_watch", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.GangUnarmed, Context.Civilian, Context.BumLike },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) =>
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_SMOKING", 22000, true);
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, plr, 8000, 2048, 2);
                    }
                },
                new ActDef
                {
                    Tag = "arms_crossed_guard", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.GangArmed, Context.CopArmed, Context.CopOnFoot },
                    ExpectedDurationMs = 16000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_GUARD_STAND", 16000, true)
                },
                new ActDef
                {
                    Tag = "pointing_arg", Weight = 1.0f,
                    Allowed = new HashSet<Context> { Context.CivilianGrouped, Context.GangUnarmed },
                    ExpectedDurationMs = 4000,
                    Apply = (p, plr) =>
                    {
                        // If the gesture dictionary is not loaded yet, PlayGesture does nothing,
                        // but the Argument event is still published and the act still counts as
                        // applied.
                        PlayGesture(p, "gesture_point");
                        int argueH = 0;
                        try { argueH = p.Handle; } catch { }
                        OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.Argument, argueH, p.Position, 18f);
                    }
                },
                new ActDef
                {
                    Tag = "hangout_eye", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.GangUnarmed, Context.CivilianGrouped },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) =>
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_HANG_OUT_STREET", 22000, true);
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, plr, 6000, 2048, 2);
                    }
                },
            };

            // POLICE_PRESSURE — uniformed officers idle and scan.
            _packs[OtbSocialTemperature.Mood.PolicePressure] = new List<ActDef>
            {
                new ActDef
                {
                    // Idle scenario plus a CopWatching event at a 22 m radius; cop_scan below
                    // publishes the same event at 25 m.
                    Tag = "cop_idle_alert", Weight = 3.5f,
                    Allowed = new HashSet<Context> { Context.CopOnFoot, Context.CopArmed },
                    ExpectedDurationMs = 24000,
                    Apply = (p, plr) =>
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_COP_IDLES", 24000, true);
                        int copH = 0;
                        try { copH = p.Handle; } catch { }
                        OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.CopWatching, copH, p.Position, 22f);
                    }
                },
                new ActDef
                {
                    Tag = "cop_scan", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.CopOnFoot, Context.CopArmed },
                    ExpectedDurationMs = 12000,
                    Apply = (p, plr) =>
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_GUARD_STAND", 12000, true);
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, plr, 12000, 2048, 2);
                        int copH = 0;
                        try { copH = p.Handle; } catch { }
                        OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.CopWatching, copH, p.Position, 25f);
                    }
                },
                new ActDef
                {
                    Tag = "cop_binoculars", Weight = 0.7f,
                    Allowed = new HashSet<Context> { Context.CopArmed },
                    ExpectedDurationMs = 18000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_BINOCULARS", 18000, true)
                },
                new ActDef
                {
                    Tag = "gang_nervous_exit", Weight = 3.0f,
                    Allowed = new HashSet<Context> { Context.GangUnarmed, Context.GangArmed },
                    ExpectedDurationMs = 16000,
                    Apply = (p, plr) =>
                    {
                        // Two-stage act: a 7000 ms dealer scenario now, then a flee scheduled 7500
                        // ms later, just after the scenario's set time. The handle, not the Ped
                        // object, is captured for later, and a 0 handle skips scheduling, so the
                        // ped then only loiters.
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_DRUG_DEALER", 7000, true);
                        int actorH = 0;
                        try { actorH = p.Handle; } catch { }
                        if (actorH != 0)
                        {
                            // The callback runs later through OtbMainThread; the ped may have been
                            // deleted or killed in between, hence the fresh lookup and checks, and
                            // the cooldown set by OnTick already covers this delayed flee.
                            OtbMainThread.ScheduleIn(7500, () =>
                            {
                                try
                                {
                                    Ped ped = Entity.FromHandle(actorH) as Ped;
                                    if (ped == null || !ped.Exists() || ped.IsDead) return;
                                    // ClearAll stops whatever the ped is doing before the walk is
                                    // issued; its failure is ignored.
                                    try { ped.Task.ClearAll(); }
                                    catch { }
                                    // The flee direction uses the player's position at callback
                                    // time, since plr is captured and read then; the target is 25
                                    // m away, snapped to sidewalk.
                                    Vector3 dirFlee = ped.Position - plr.Position; dirFlee.Z = 0f;
                                    try { dirFlee = dirFlee.Normalized * 25f; } catch { }
                                    ped.Task.FollowNavMeshTo(OtbPedRealism.SnapToSidewalk(ped.Position + dirFlee, 15f), null, -1, 0.25f, FollowNavMeshFlags.Default, 40000f);
                                    // Urgency lift to 1.25× for "sprint" feel.
                                    try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ped, 1.25f); } catch { }
                                }
                                catch { }
                            });
                        }
                    }
                },
                new ActDef
                {
                    Tag = "civ_speedwalk", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.Tourist, Context.CivilianGrouped },
                    ExpectedDurationMs = 12000,
                    Apply = (p, plr) =>
                    {
                        // Same away-from-player route as brisk_exit, but 25 m long, adjusted for
                        // PolicePressure, with a 1.2 times move rate and an 18 m flee event.
                        Vector3 pos = p.Position;
                        Vector3 plrPos = plr.Position;
                        Vector3 dir = pos - plrPos; dir.Z = 0f;
                        try { dir = dir.Normalized * 25f; } catch { }
                        Vector3 raw = pos + dir;
                        Vector3 target = OtbSpatialField.AdjustTargetForMood(p, raw, OtbSocialTemperature.Mood.PolicePressure, plrPos);
                        target = OtbPedRealism.SnapToSidewalk(target, 15f);
                        // Nav walk + urgency lift to 1.2×.
                        p.Task.FollowNavMeshTo(target, null, -1, 0.25f, FollowNavMeshFlags.Default, 40000f);
                        try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, p, 1.2f); } catch { }
                        {
                            int fleeH = 0;
                            try { fleeH = p.Handle; } catch { }
                            OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.CivilianFleeing, fleeH, p.Position, 18f);
                        }
                    }
                },
                new ActDef
                {
                    Tag = "civ_phone_cautious", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.Tourist },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_STAND_MOBILE", 22000, true)
                },
            };

            // GRIEF — slow, still, often huddled.
            _packs[OtbSocialTemperature.Mood.Grief] = new List<ActDef>
            {
                new ActDef
                {
                    Tag = "mourning", Weight = 3.0f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.CivilianGrouped, Context.BumLike, Context.GangUnarmed },
                    ExpectedDurationMs = 30000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_MOURNING", 30000, true)
                },
                new ActDef
                {
                    Tag = "bench_headdown", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.BumLike },
                    ExpectedDurationMs = 30000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_BENCH", 30000, true)
                },
                new ActDef
                {
                    Tag = "bum_slumped", Weight = 2.0f,
                    Allowed = new HashSet<Context> { Context.BumLike, Context.Civilian },
                    ExpectedDurationMs = 30000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_BUM_SLUMPED", 30000, true)
                },
                new ActDef
                {
                    Tag = "huddle_face_partner", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.CivilianGrouped },
                    ExpectedDurationMs = 14000,
                    Apply = (p, plr) =>
                    {
                        // The partner is the first ped within 5 m that is not the actor, not the
                        // player and not dead, in whatever order GetNearbyPeds returns them.
                        Ped partner = null;
                        try
                        {
                            Ped[] peds = World.GetNearbyPeds(p, 5f);
                            if (peds != null)
                            {
                                foreach (Ped other in peds)
                                {
                                    if (other == null) continue;
                                    // A throwing comparison skips that candidate instead of ending
                                    // the search.
                                    try { if (other.Equals(p) || other.Equals(plr) || other.IsDead) continue; } catch { continue; }
                                    partner = other;
                                    break;
                                }
                            }
                        }
                        catch { }

                        // Only a found partner gets the facing tasks and a GriefClusterFormed
                        // event; otherwise the ped just stands still for 10 s and nothing is
                        // published.
                        if (partner != null)
                        {
                            try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, partner, 2000); } catch { }
                            try { Function.Call(Hash.TASK_STAND_STILL, p, 14000); } catch { }
                            try { Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, partner, 14000, 2048, 2); } catch { }
                            int griefH = 0;
                            try { griefH = p.Handle; } catch { }
                            OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.GriefClusterFormed, griefH, p.Position, 18f);
                        }
                        else
                        {
                            try { Function.Call(Hash.TASK_STAND_STILL, p, 10000); } catch { }
                        }
                    }
                },
                new ActDef
                {
                    Tag = "low_energy_idle", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.GangUnarmed },
                    ExpectedDurationMs = 18000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_STAND_IMPATIENT", 18000, true)
                },
                new ActDef
                {
                    Tag = "grief_phone", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.CivilianGrouped },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_STAND_MOBILE", 22000, true)
                },
            };

            // CELEBRATION — social play/dance behavior.
            _packs[OtbSocialTemperature.Mood.Celebration] = new List<ActDef>
            {
                new ActDef
                {
                    Tag = "dance_solo", Weight = 3.0f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.Tourist, Context.CivilianGrouped },
                    ExpectedDurationMs = 26000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_DANCE", 26000, true)
                },
                new ActDef
                {
                    Tag = "party_group", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.CivilianGrouped },
                    ExpectedDurationMs = 28000,
                    Apply = (p, plr) =>
                    {
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_PARTYING", 28000, true);
                        int celebH = 0;
                        try { celebH = p.Handle; } catch { }
                        OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.LoudCelebration, celebH, p.Position, 20f);
                    }
                },
                new ActDef
                {
                    Tag = "cheer", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.GangUnarmed, Context.Tourist },
                    ExpectedDurationMs = 9000,
                    Apply = (p, plr) =>
                    {
                        // Publishes the same LoudCelebration event as party_group, but with a
                        // smaller 15 m radius.
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_CHEERING", 9000, true);
                        int cheerH = 0;
                        try { cheerH = p.Handle; } catch { }
                        OtbReactionPropagator.Publish(OtbReactionPropagator.MicroEvent.LoudCelebration, cheerH, p.Position, 15f);
                    }
                },
                new ActDef
                {
                    Tag = "drink_socialize", Weight = 2.0f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.GangUnarmed, Context.CivilianGrouped },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_DRINKING", 22000, true)
                },
                new ActDef
                {
                    Tag = "filming", Weight = 2.0f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.Tourist },
                    ExpectedDurationMs = 18000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_PAPARAZZI", 18000, true)
                },
                new ActDef
                {
                    Tag = "tourist_phone", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.Tourist, Context.Civilian },
                    ExpectedDurationMs = 20000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_TOURIST_MOBILE", 20000, true)
                },
                new ActDef
                {
                    Tag = "musician", Weight = 1.0f,
                    Allowed = new HashSet<Context> { Context.BumLike },
                    ExpectedDurationMs = 30000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_MUSICIAN", 30000, true)
                },
                new ActDef
                {
                    Tag = "hang_street", Weight = 1.8f,
                    Allowed = new HashSet<Context> { Context.GangUnarmed, Context.CivilianGrouped },
                    ExpectedDurationMs = 26000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_HANG_OUT_STREET", 26000, true)
                },
                new ActDef
                {
                    Tag = "workout", Weight = 0.7f,
                    Allowed = new HashSet<Context> { Context.BumLike, Context.Civilian },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) =>
                    {
                        // Either variant, with equal odds, from the shared generator.
                        string sc = (_rng.Next(2) == 0) ? "WORLD_HUMAN_PUSH_UPS" : "WORLD_HUMAN_SIT_UPS";
                        Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, sc, 22000, true);
                    }
                },
            };

            // INSTABILITY — odd, attention-seeking, slightly unpredictable.
            _packs[OtbSocialTemperature.Mood.Instability] = new List<ActDef>
            {
                new ActDef
                {
                    Tag = "stupor", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.BumLike },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_STUPOR", 22000, true)
                },
                new ActDef
                {
                    Tag = "bum_standing", Weight = 2.5f,
                    Allowed = new HashSet<Context> { Context.BumLike },
                    ExpectedDurationMs = 25000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_BUM_STANDING", 25000, true)
                },
                new ActDef
                {
                    Tag = "smoking_pot", Weight = 2.0f,
                    Allowed = new HashSet<Context> { Context.GangUnarmed, Context.BumLike, Context.Civilian },
                    ExpectedDurationMs = 25000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_SMOKING_POT", 25000, true)
                },
                new ActDef
                {
                    Tag = "drug_dealing", Weight = 1.8f,
                    Allowed = new HashSet<Context> { Context.GangUnarmed },
                    ExpectedDurationMs = 20000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_DRUG_DEALER", 20000, true)
                },
                new ActDef
                {
                    Tag = "leaning_wasted", Weight = 1.5f,
                    Allowed = new HashSet<Context> { Context.BumLike, Context.Civilian },
                    ExpectedDurationMs = 22000,
                    Apply = (p, plr) => Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_LEANING", 22000, true)
                },
                new ActDef
                {
                    Tag = "random_scan", Weight = 1.0f,
                    Allowed = new HashSet<Context> { Context.Civilian, Context.GangUnarmed, Context.Tourist },
                    ExpectedDurationMs = 5000,
                    Apply = (p, plr) =>
                    {
                        // Turns 120 degrees from the current heading over 2000 ms while looking at
                        // the player for 4000 ms.
                        Function.Call(Hash.TASK_ACHIEVE_HEADING, p, p.Heading + 120f, 2000);
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, plr, 4000, 2048, 2);
                    }
                },
            };
        }

        // Gesture dispatch: plays only once the gesture dict is loaded;
        // otherwise requests it and skips this time.
        private static void PlayGesture(Ped p, string animName)
        {
            try
            {
                // Hard-coded to the one dictionary in PRELOAD_DICTS; the two names must stay the
                // same.
                string dict = "gestures@m@standing@casual";

                bool loaded = false;
                try { loaded = GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, dict); }
                catch { }
                // When the dictionary is not loaded, the request is repeated and the gesture
                // skipped; nothing is thrown, so OnTick still records the act and starts the
                // cooldown.
                if (!loaded)
                {
                    try { GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, dict); } catch { }
                    return;
                }

                // Plays for 4000 ms with blend-in 4.0 and blend-out -1.0; the flag value and
                // trailing arguments are passed unchanged.
                GTA.Native.Function.Call(
                    GTA.Native.Hash.TASK_PLAY_ANIM, p, dict, animName, 4.0f, -1.0f, 4000, 49, 0.0f, false, false, false);
            }
            catch { }
        }

        // ---- Diagnostics ----

        public static string DiagSummary()
        {
            try
            {
                // Reports the tracked actor count and the number of mood packs, which stays 0
                // until the first enabled tick builds them; any failure yields a question mark.
                return "tracked=" + _actors.Count + " packs=" + _packs.Count;
            }
            catch { return "?"; }
        }
    }
}
