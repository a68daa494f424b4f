namespace RaldaLia
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using GTA;
    using GTA.Math;
    using GTA.Native;

    /// <summary>
    /// NPC Attention Memory.
    /// Synthetic-witness mechanism: when a canon-fact is broadcast near a
    /// scene, bumps "noticed-the-player" counters on every nearby NPC who
    /// had clear LOS to the scene. Counters decay over time. When an NPC
    /// reaches a threshold they become suspicious — they probe the player
    /// even though they have NO KNOWLEDGE of any event.
    ///
    /// This is the GTA-correct way to simulate "everyone saw the cops come
    /// to me" without ambient-crime spam. Byproduct-free, no random dice
    /// rolls, no false-positives. Fires only on player-linked events
    /// (cops, federal, robbery, kills with witnesses).
    /// </summary>
    internal static class OtbAttentionMemory
    {
        public static bool Enabled = true;
        public sealed class NoticeRecord
        {
            public string  Fingerprint = "";
            public int     RawCount;
            public float   WeightedScore;
            public int     LastNoticedAtGameTime;
            public int     FirstNoticedAtGameTime;
            public string  LastNoticedZone = "";
        }

        /// <summary>
        /// Keyed by the NPC fingerprint, case-insensitively, so fingerprints differing only in
        /// letter case share one record.
        /// </summary>
        private static readonly Dictionary<string, NoticeRecord> _records =
            new Dictionary<string, NoticeRecord>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();
        private static bool _canonSubscribed = false;
        private static bool _loaded = false;
        /// <summary>
        /// Keyed by fingerprint with default (case-sensitive) comparison, unlike _records. Entries
        /// are never removed, and it is not saved, so cooldowns reset on reload.
        /// </summary>
        private static readonly Dictionary<string, int> _lastBumpAtMs = new Dictionary<string, int>();
        private static int _lastPersistAtMs = 0;
        /// <summary>Spatial radius around the ANCHOR (player) for witness gathering.
        /// Tightened from 50 → 30 m so we catch only the immediate 1-2 NPCs near
        /// the player, not the whole neighborhood.</summary>
        private const float PROXIMITY_RADIUS_TO_PLAYER = 30f;
        /// <summary>Soft check: scene must be within 50 m of player for this
        /// event to count as "happened around them". If cop raid is at -550
        /// Alta and player is at Strawberry, no bump fires.</summary>
        private const float PROXIMITY_RADIUS_TO_SCENE = 50f;
        /// <summary>Max NPCs to bump per event. Caps DB growth even if dense
        /// LOS sweep would otherwise return 15 NPCs.</summary>
        private const int   MAX_NOTICES_PER_EVENT = 6;
        /// <summary>Per-NPC cooldown between bumps. Prevents the same NPC
        /// from being bumped by every cop-AI beat or every retask. Default
        /// 60 s.</summary>
        private const int   DOUBLE_BUMP_COOLDOWN_MS = 60000;
        /// <summary>
        /// Gap between disk snapshots, in Environment.TickCount milliseconds (real time, not game
        /// time).
        /// </summary>
        private const int   PERSIST_GAP_MS = 30000;
        /// <summary>
        /// 90 game-minutes. A score halves once per this much game time after the last notice.
        /// </summary>
        private const int   DECAY_HALF_LIFE_GAMETIME_MS = 5400000;

        // Severity weight per fact kind. Heavier kinds (kill, federal) bump more.
        private static float SeverityWeight(OtbCanon.FactKind kind)
        {
            switch (kind)
            {
                case OtbCanon.FactKind.Kill:         return 1.0f;
                case OtbCanon.FactKind.FederalRaid:  return 1.5f;
                case OtbCanon.FactKind.Robbery:      return 0.5f;
                case OtbCanon.FactKind.Detective:    return 0.4f;
                default:                             return 0.3f;
            }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            EnsureLoaded();
            EnsureCanonSubscribed();
            // Periodic persist (every ~30s, lightweight)
            int now = Environment.TickCount;
            // Subtraction rather than comparing absolute values keeps this correct when TickCount
            // wraps past int.MaxValue. The first tick after start always persists, because
            // _lastPersistAtMs is still at its 0 start value.
            if (_lastPersistAtMs == 0 || now - _lastPersistAtMs > PERSIST_GAP_MS)
            {
                _lastPersistAtMs = now;
                // The stamp is set before Persist, so a failing write is retried only after the
                // next gap and not on every tick.
                try { Persist(); } catch { }
            }
        }

        private static void EnsureCanonSubscribed()
        {
            if (_canonSubscribed) return;
            // The flag is set before the attempt, so a subscription that throws is never retried
            // this session.
            _canonSubscribed = true;
            try
            {
                OtbCanon.Subscribe(OnCanonFact);
                try { OtbCrashTrail.Log("AttMem.subscribed", ""); } catch {}
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AttMem.sub.ex", ex.Message); } catch {}
            }
        }

        /// <summary>
        /// Runs for every broadcast fact. Kinds outside the four player-linked ones return before
        /// any game query.
        /// </summary>
        private static void OnCanonFact(OtbCanon.Fact f)
        {
            if (!Enabled || f == null) return;
            // Only player-linked kinds count as "they saw the player around".
            bool playerLinked = (f.Kind == OtbCanon.FactKind.Kill
                               || f.Kind == OtbCanon.FactKind.Robbery
                               || f.Kind == OtbCanon.FactKind.Detective
                               || f.Kind == OtbCanon.FactKind.FederalRaid);
            if (!playerLinked) return;

            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                // Skip if player is dead — they couldn't be "noticed" anymore.
                if (player.IsDead) return;
                Vector3 px = player.Position;
                // Soft check: SCENE must be near PLAYER (within
                // PROXIMITY_RADIUS_TO_SCENE). If cop raid at Alta St. is fired
                // while player is working Strawberry, no synthetic witnesses
                // fire because nobody near them observed anything.
                if (f.ScenePos != Vector3.Zero
                    && px.DistanceTo(f.ScenePos) > PROXIMITY_RADIUS_TO_SCENE)
                    return;

                // Find nearby NPCs. Cache hit at 30 m radius — small enough
                // that we can ask for direct LOS per NPC cheaply.
                Ped[] nearby = OtbNearbyCache.GetCached(PROXIMITY_RADIUS_TO_PLAYER);
                if (nearby == null || nearby.Length == 0) return;

                int bumped = 0;
                int now = Environment.TickCount;
                float weight = SeverityWeight(f.Kind);
                foreach (Ped p in nearby)
                {
                    // Only successful bumps count toward the cap, so peds rejected by the witness,
                    // fingerprint, cooldown or LOS checks do not use up slots.
                    if (bumped >= MAX_NOTICES_PER_EVENT) break; // cap synth victims per event
                    if (!IsValidWitness(p, player)) continue;

                    string fp = "";
                    try
                    {
                        OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(p);
                        fp = rec?.Fingerprint ?? "";
                    }
                    catch { continue; }
                    if (string.IsNullOrEmpty(fp)) continue;

                    // Per-NPC cooldown — bump each NPC at most once every
                    // DOUBLE_BUMP_COOLDOWN_MS = 60s. Without this, every
                    // CrimeResponse re-task / GoTo / Kill order fires Observed,
                    // which fires OtbCanon.Observed, which fires this. Result
                    // was peds being "noticed" 5-15 times in seconds.
                    if (_lastBumpAtMs.TryGetValue(fp, out int lastTs)
                        && (now - lastTs) < DOUBLE_BUMP_COOLDOWN_MS)
                        continue;
                    // The cooldown stamp is written before the LOS check. A ped that could not see
                    // the player still cannot be bumped by another event for 60 s.
                    _lastBumpAtMs[fp] = now;

                    // LOS check via native (HAS_ENTITY_CLEAR_LOS_TO_ENTITY).
                    bool see = false;
                    try
                    {
                        // Last argument 17 is the trace flags passed to the native. A throw leaves
                        // see false, which counts as no line of sight.
                        see = Function.Call<bool>(
                            unchecked((Hash)0xFCDFF7B72D23A1ACUL),
                            (Entity)p, (Entity)player, 17);
                    }
                    catch { }
                    if (!see) continue;

                    BumpNotice(fp, weight, f.ZoneLabel);
                    bumped++;
                }

                if (bumped > 0)
                {
                    try { OtbCrashTrail.Log("AttMem.bumped",
                        "kind=" + f.Kind + " n=" + bumped + " weight=" + weight.ToString("F1")); } catch {}
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AttMem.canon.ex", ex.Message); } catch {}
            }
        }

        private static bool IsValidWitness(Ped p, Ped player)
        {
            if (p == null) return false;
            try { if (!p.Exists()) return false; } catch { return false; }
            try { if (p.IsDead) return false; } catch { return false; }
            // Unlike the Exists and IsDead checks, an exception here or on the vehicle check does
            // not reject the ped.
            try { if (p.Equals(player)) return false; } catch { }
            try { if (p.IsInVehicle()) return false; } catch { }
            try
            {
                // Peds whose native type is 6, 18 or 20 are excluded as witnesses. On an exception
                // the ped is still accepted.
                int rt = Function.Call<int>(unchecked((Hash)0xFF059E1E4C01E63CUL), (Entity)p);
                if (rt == 6 || rt == 18 || rt == 20) return false;
            }
            catch { }
            return true;
        }

        private static void BumpNotice(string fp, float weight, string zone)
        {
            lock (_lock)
            {
                // On first notice, FirstNoticedAtGameTime is stamped. That field is not saved, so
                // reloaded records keep it at 0.
                if (!_records.TryGetValue(fp, out var rec))
                {
                    rec = new NoticeRecord
                    {
                        Fingerprint = fp,
                        FirstNoticedAtGameTime = SafeGameTime(),
                    };
                    _records[fp] = rec;
                }
                rec.RawCount++;
                // The stored score is decayed to the current game time before each new weight is
                // added, and decay is applied again when the score is read.
                rec.WeightedScore = CurrentWeightedScore(rec) + weight;
                rec.LastNoticedAtGameTime = SafeGameTime();
                // An empty zone keeps the previous zone instead of erasing it.
                if (!string.IsNullOrEmpty(zone)) rec.LastNoticedZone = zone;
            }
        }

        /// <summary>
        /// Returns 0 if the game clock cannot be read. A record stamped with 0 then looks old and
        /// decays quickly.
        /// </summary>
        private static int SafeGameTime()
        {
            try { return Game.GameTime; }
            catch { return 0; }
        }

        /// <summary>Decay-adjusted score at query time (computed from elapsed game time
        /// since the last notice). Does NOT mutate the persisted record.</summary>
        private static float CurrentWeightedScore(NoticeRecord rec)
        {
            if (rec == null) return 0f;
            try
            {
                int nowGT = SafeGameTime();
                // Clamped to 0 in case game time is lower than the stored stamp; stamps loaded
                // from an earlier session are capped at load time.
                int elapsedMs = Math.Max(0, nowGT - rec.LastNoticedAtGameTime);
                // half-life 90 game-minutes = 5,400,000 ms so stale
                // noticed-the-player marks fade before they accumulate
                // into permanent suspicion.
                double decayed = rec.WeightedScore * Math.Pow(0.5, elapsedMs / (double)DECAY_HALF_LIFE_GAMETIME_MS);
                return (float)decayed;
            }
            catch { return rec.WeightedScore; }
        }

        public static int GetRawCount(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return 0;
            lock (_lock)
            {
                return _records.TryGetValue(fingerprint, out var rec) ? rec.RawCount : 0;
            }
        }

        public static float GetWeightedScore(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return 0f;
            lock (_lock)
            {
                return _records.TryGetValue(fingerprint, out var rec) ? CurrentWeightedScore(rec) : 0f;
            }
        }

        // ---------- PROMPT-BLOCK ----------
        // When this NPC's score crosses the "noticed" thresholds, build a
        // prompt fragment that injects "you think you've seen this player
        // around. ask if they're legit." — this is the synthetic suspicion.

        public static string BuildPromptBlock(string fingerprint)
        {
            if (!Enabled || string.IsNullOrEmpty(fingerprint)) return "";
            NoticeRecord rec;
            lock (_lock)
            {
                // Only the lookup is locked. The record is read below without the lock, while
                // BumpNotice may be changing it.
                if (!_records.TryGetValue(fingerprint, out rec)) return "";
            }
            float score = CurrentWeightedScore(rec);
            // Both a raw count of at least 2 and a decayed score of at least 1.2 are needed.
            // Example: two kills (2.0) pass, two robberies (1.0) do not.
            if (rec.RawCount < 2 || score < 1.2f) return "";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== YOUR SUSPICION FROM PROXIMITY (this is gut, not knowledge) ===");
            sb.AppendLine("You don't KNOW this player did anything. But you've noticed them around when bad stuff");
            sb.AppendLine("happened nearby. Specifically:");
            sb.AppendLine("  * Seen at " + rec.RawCount + " incident" + (rec.RawCount == 1 ? "" : "s") + " (score " + score.ToString("F1") + ").");
            if (!string.IsNullOrEmpty(rec.LastNoticedZone))
                sb.AppendLine("  * Most recently in: " + rec.LastNoticedZone + ".");
            // Tiers use the decayed score: at least 4.5 is convinced, at least 2.5 is suspicious,
            // and anything else from 1.2 upward is mild.
            if (score >= 4.5f)
            {
                sb.AppendLine("  * That's not random anymore. You're CONVINCED something's off about them.");
                sb.AppendLine("  * Be guarded. Short answers. Don't volunteer info. Eye them.");
                sb.AppendLine("  * Work in a line EARLY (turn 1 or 2) like:");
                sb.AppendLine("    'every damn time something pop off, you in the area. that ain't no coincidence.'");
                sb.AppendLine("    or 'I keep seein' you when shit go left. start to make a person wonder.'");
                sb.AppendLine("    or 'man, you got that energy. trouble follows you, huh?'");
                sb.AppendLine("    Phrase it your own way. Don't be polite about it.");
            }
            else if (score >= 2.5f)
            {
                sb.AppendLine("  * It's becoming a pattern. You're getting suspicious.");
                sb.AppendLine("  * Work in a line like 'you again? you stay around the action, huh' or");
                sb.AppendLine("    'I keep seein' you. you live nearby or what?' — said with a slight squint,");
                sb.AppendLine("    not friendly, not hostile. Watchful.");
            }
            else
            {
                sb.AppendLine("  * Mild — just enough to color your tone. Not friendly, not openly suspicious.");
                sb.AppendLine("  * Optional throwaway: 'you again, huh' once during the convo. Subtle.");
            }
            return sb.ToString();
        }

        // ---------- PERSISTENCE ----------

        private static string FilePath
        {
            get
            {
                try
                {
                    string baseDir = "scripts";
                    try { baseDir = System.IO.Path.GetDirectoryName(LSL.ResolveIniPath()) ?? baseDir; }
                    catch { }
                    return System.IO.Path.Combine(baseDir, "OtbAttentionMemory.txt");
                }
                catch { return "OtbAttentionMemory.txt"; }
            }
        }

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set first, so a failed read is not retried and the memory starts empty
            // for the session.
            _loaded = true;
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                string[] lines = System.IO.File.ReadAllLines(FilePath);
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                    string[] parts = line.Split('\t');
                    // Lines with fewer than five tab-separated fields are skipped silently. Counts
                    // or times that fail to parse load as 0.
                    if (parts.Length < 5) continue;
                    var rec = new NoticeRecord { Fingerprint = parts[0], LastNoticedZone = parts[4] };
                    int.TryParse(parts[1], out rec.RawCount);
                    // Parsed with the invariant culture to match Persist's "F2" format, so the
                    // decimal point survives locales that use a comma.
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out rec.WeightedScore);
                    int.TryParse(parts[3], out rec.LastNoticedAtGameTime);
                    // A stamp from an earlier session's clock is capped at now, so decay starts.
                    rec.LastNoticedAtGameTime = Math.Min(rec.LastNoticedAtGameTime, SafeGameTime());
                    lock (_lock) _records[rec.Fingerprint] = rec;
                }
                try { OtbCrashTrail.Log("AttMem.load", "records=" + _records.Count); } catch {}
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("AttMem.load.ex", ex.Message); } catch {}
            }
        }

        public static void Persist()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Lines beginning with '#' are skipped on load, so these two header lines never
                // become records.
                sb.AppendLine("# OtbAttentionMemory snapshot " + DateTime.Now.ToString());
                sb.AppendLine("# fingerprint\trawCount\tweightedScore\tlastNoticedGT\tlastZone");
                lock (_lock)
                {
                    foreach (var r in _records.Values)
                    {
                        sb.Append(r.Fingerprint).Append('\t')
                          .Append(r.RawCount).Append('\t')
                          .Append(r.WeightedScore.ToString("F2", CultureInfo.InvariantCulture)).Append('\t')
                          .Append(r.LastNoticedAtGameTime).Append('\t')
                          .AppendLine(r.LastNoticedZone ?? "");
                    }
                }
                // Whole-file overwrite on each save. Scores are saved undecayed, with two
                // decimals.
                System.IO.File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        public static string DiagSummary()
        {
            try
            {
                lock (_lock) return "records=" + _records.Count;
            }
            catch { return "?"; }
        }
    }
}
