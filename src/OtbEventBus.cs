/*
 * Routes game events to handlers keyed by the generic type argument given to Subscribe and
 * Publish, and runs them inline from Publish, logging each handler's failure to the crash trail so
 * the remaining handlers still run. WireDefaultSubscribers is guarded to run once and registers
 * the built-in reactions. Kills feed the player profile, canon facts, reputation, rival arcs,
 * detective cases, hot zones and a witness scan. Tweets, wanted-level rises, arrests and detective
 * events adjust profile counters, heat and canon. OpenSuspectProfileForKill opens an incident at a
 * kill scene and registers up to eight nearby peds as witnesses, using separate rules for law peds
 * and bystanders. The only shared state is the static handler registry and the wired flag, and
 * handlers run in the order they were subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldaLia
{
    /// <summary>
    /// EVENT BUS — synchronous fan-out for major in-game events. Lets modules decouple: kills,
    /// tweets, arrests, deaths can be RECORDED once + REACTED OFF across the whole codebase without
    /// each emitter importing every consumer.
    ///
    /// Usage:
    ///   OtbEventBus.Subscribe&lt;PlayerKill&gt;(e => ...);
    ///   OtbEventBus.Publish(new PlayerKill { VictimGang = "Ballas", ScenePos = pos });
    ///
    /// Rules:
    ///   - SYNCHRONOUS — handlers run inline on the publisher's thread. Keep them fast.
    ///   - EXCEPTIONS are caught + logged per-handler — one bad subscriber can never break another.
    ///   - When no subscribers are registered for a type, Publish is a single dict lookup.
    /// </summary>
    internal static class OtbEventBus
    {
        // ─────────────────────────────────────────────────────────────────────
        // CONTROL
        // ─────────────────────────────────────────────────────────────────────
        public static bool Enabled = true;

        // ─────────────────────────────────────────────────────────────────────
        // REGISTRY — type → list of subscriber delegates
        // ─────────────────────────────────────────────────────────────────────
        private static readonly Dictionary<Type, List<Delegate>> _subs = new Dictionary<Type, List<Delegate>>();
        /// <summary>
        /// Set to true before any registration happens, so a second call returns at once even if
        /// the first call threw partway through, and the default handlers are never added twice.
        /// </summary>
        private static bool _wired = false;

        // ─────────────────────────────────────────────────────────────────────
        // EVENT CLASSES — call sites instantiate these
        // ─────────────────────────────────────────────────────────────────────
        public sealed class PlayerKill
        {
            public string VictimGang;
            public string VictimName;
            public string VictimFingerprint;
            public GTA.Math.Vector3 ScenePos;
            public bool IsCivilian;
            public bool IsCop;
            public int GameTime;
        }

        public sealed class PlayerTweetPosted
        {
            public string Body;
            public string TweetId;
            public int GameTime;
        }

        public sealed class WantedLevelChanged
        {
            /// <summary>
            /// The default wiring reacts only when NewLevel is greater than OldLevel, so drops and
            /// equal levels are ignored.
            /// </summary>
            public int OldLevel;
            public int NewLevel;
            public int GameTime;
        }

        public sealed class PlayerArrested
        {
            public int WantedAtArrest;
            public int FineAmount;
            public int GameTime;
        }

        public sealed class PlayerDeath
        {
            public GTA.Math.Vector3 DeathPos;
            public string KilledByGang;
            /// <summary>
            /// No default handler reads this field, because the PlayerDeath subscriber is empty.
            /// </summary>
            public int FinalBodyCount;
            public int GameTime;
        }

        public sealed class DetectiveCaseOpened
        {
            public string CaseId;
            public GTA.Math.Vector3 ScenePos;
            public string CrimeKind;
            public string DetectiveName;
            public int GameTime;
        }

        public sealed class DetectiveMurdered
        {
            public string CaseId;
            public string DetectiveName;
            public int GameTime;
        }

        // ─── Generic log/info event for paperwork tails ─────────────────────
        public sealed class GenericLog
        {
            public string Topic;
            public string Detail;
        }

        // ─────────────────────────────────────────────────────────────────────
        // PUBLIC API
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Subscribe to events of type T. Handlers run synchronously on Publish.</summary>
        public static void Subscribe<T>(Action<T> handler) where T : class
        {
            // A null handler is ignored silently and nothing is registered.
            if (handler == null) return;
            try
            {
                List<Delegate> list;
                // The first subscription for a type creates that type's list and later ones append
                // to it. Duplicates are not checked, so a delegate subscribed twice runs twice per
                // Publish.
                if (!_subs.TryGetValue(typeof(T), out list))
                {
                    list = new List<Delegate>();
                    _subs[typeof(T)] = list;
                }
                list.Add(handler);
            }
            catch { }
        }

        /// <summary>Publish an event to every subscriber of type T. Inline + exception-isolated.</summary>
        public static void Publish<T>(T evt) where T : class
        {
            // When the bus is disabled or the event is null, the event is dropped without any log
            // entry.
            if (!Enabled || evt == null) return;
            try
            {
                List<Delegate> list;
                // With no subscriber for T, Publish returns after this single lookup.
                if (!_subs.TryGetValue(typeof(T), out list) || list == null) return;
                Delegate[] snapshot;
                // The list is copied under a lock on the list itself. A handler that subscribes to
                // the same type during a publish changes the live list but not this pass, so the
                // new handler first runs on the next Publish.
                lock (list) { snapshot = list.ToArray(); }
                foreach (Delegate d in snapshot)
                {
                    // The cast holds because Subscribe<T> only ever stores Action<T> values under
                    // typeof(T).
                    try { ((Action<T>)d)(evt); }
                    catch (Exception ex)
                    {
                        // The log names the event type and the handler's declaring type, or "?"
                        // when that is null, plus the message. The loop then moves on to the next
                        // handler.
                        try { OtbCrashTrail.Log("EventBus.subscriber.ex",
                            typeof(T).Name + " → " + (d.Method?.DeclaringType?.Name ?? "?") + " : " + ex.Message); }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch handles failures in the lookup or the copy. In that case none
                // of the remaining handlers run for this event.
                try { OtbCrashTrail.Log("EventBus.publish.ex", ex.Message); }
                catch { }
            }
        }

        public static int SubscriberCount<T>() where T : class
        {
            try
            {
                List<Delegate> list;
                // Returns 0 for a type that was never subscribed. Duplicate registrations are
                // counted separately.
                return _subs.TryGetValue(typeof(T), out list) ? (list?.Count ?? 0) : 0;
            }
            catch { return 0; }
        }

        // ─────────────────────────────────────────────────────────────────────
        // WIRE DEFAULT SUBSCRIBERS — runs once
        // Connects existing modules so kills automatically update reputation,
        // tweets automatically update profile, etc.
        // ─────────────────────────────────────────────────────────────────────
        public static void WireDefaultSubscribers()
        {
            // A one-shot guard, so repeated calls add no more handlers.
            if (_wired) return;
            _wired = true;
            try
            {
                // Kill event → rep dimensions + profile + canon + cases + witnesses
                Subscribe<PlayerKill>(e =>
                {
                    try
                    {
                        // Civilian outranks cop here, so a kill with both flags set is noted as
                        // "civ". Anything that is neither is "gang".
                        string kind = e.IsCivilian ? "civ" : (e.IsCop ? "cop" : "gang");
                        // Headshot detection — last kill method snapshot from OtbKillMethod.
                        bool hs = false;
                        // hs stays false if reading the last method throws.
                        try { hs = (OtbKillMethod.LastMethod == OtbKillMethod.Method.Headshot); }
                        catch { }
                        OtbPlayerProfile.NoteKill(hs, kind);
                    }
                    catch { }
                    // CANONICAL: kill becomes immutable fact
                    try
                    {
                        // zone stays empty when the lookup throws or returns null, and the
                        // summaries below then fall back to "Los Santos" or "the area".
                        string zone = "";
                        try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(e.ScenePos) ?? ""; }
                        catch { }
                        // An empty or null victim name becomes "someone", both in the summary and
                        // as the canon subject.
                        string victimLabel = string.IsNullOrEmpty(e.VictimName) ? "someone" : e.VictimName;
                        string summary;
                        string kind;
                        if (e.IsCop)
                        {
                            summary = "Player smoked a cop in " + (string.IsNullOrEmpty(zone) ? "Los Santos" : zone) + ".";
                            kind = "cop";
                        }
                        else if (e.IsCivilian)
                        {
                            summary = "Player killed a civilian (" + victimLabel + ") in " + (string.IsNullOrEmpty(zone) ? "Los Santos" : zone) + ".";
                            kind = "civ";
                        }
                        else
                        {
                            // For example, VictimName "Tre", VictimGang "Ballas" and zone "Davis"
                            // give "Player caught a body — Tre (Ballas) — in Davis." An empty gang
                            // drops the parenthesised part.
                            summary = "Player caught a body — " + victimLabel +
                                      (string.IsNullOrEmpty(e.VictimGang) ? "" : " (" + e.VictimGang + ")") +
                                      " — in " + (string.IsNullOrEmpty(zone) ? "the area" : zone) + ".";
                            kind = "gang";
                        }
                        // Extra fact data carries the same victim kind chosen for the summary.
                        var jd = new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "victimKind", kind },
                        };
                        // The actor is the fixed handle "@you", and the gang and zone are passed
                        // as empty strings when missing.
                        OtbCanon.Publish(
                            OtbCanon.FactKind.Kill,
                            "@you",
                            victimLabel,
                            e.VictimGang ?? "",
                            zone,
                            e.ScenePos,
                            summary,
                            jd);
                    }
                    catch { }
                    // Let the diss-track system check whether the victim was a known rapper.
                    try { OtbDissTracks.NotifyPossibleRapperKilled(e.VictimFingerprint, e.VictimName, e.VictimGang, e.ScenePos); }
                    catch { }
                    // Gang-affiliated victim
                    if (!e.IsCivilian && !e.IsCop && !string.IsNullOrEmpty(e.VictimGang))
                    {
                        // This block runs only for a victim that is neither civilian nor cop and
                        // has a non-empty gang. A non-civilian, non-cop victim without a gang
                        // therefore reaches only the profile, canon and diss-track steps.
                        try { OtbLivingBlock.NotifyKill(e.ScenePos, e.VictimGang, e.VictimFingerprint); }
                        catch { }
                        // GANG-LEVEL COHERENCE — the player's killing is a STANCE about that GANG
                        try { OtbRepDimensions.OnGangKill(e.VictimGang); }
                        catch { }
                        // RIVAL ARCS — every kill is a beat of an ongoing feud
                        try { OtbRivalArcs.NotifyPlayerKill(e.VictimGang); }
                        catch { }
                        // This is a second rival-arcs notification keyed on the individual ped
                        // rather than the gang.
                        try { OtbRivalArcs.NotifyPedKilled(e.VictimFingerprint, e.VictimName); }
                        catch { }
                        try
                        {
                            // Crime kind comes from the last kill method.
                            bool isGangVictim = !string.IsNullOrEmpty(e.VictimGang) && !e.IsCivilian;
                            // Inside this block isGangVictim is always true, because the block
                            // already requires a gang and a non-civilian victim.
                            string crimeKind = OtbKillMethod.ToCrimeKind(OtbKillMethod.LastMethod, isGangVictim);
                            OtbDetectiveCases.QueueCaseForKill(
                                e.ScenePos,
                                crimeKind,
                                e.VictimGang,
                                e.VictimName);
                        }
                        catch { }
                        // The third argument is passed as an empty string.
                        try { OtbHomiesHype.OnPlayerKill(e.VictimGang, e.VictimName, ""); }
                        catch { }
                        // SUSPECT PROFILE — open / extend the active incident at this scene
                        // so any witnesses + viral video can attach to it.
                        try { OpenSuspectProfileForKill(e.ScenePos, OtbKillMethod.ToCrimeKind(OtbKillMethod.LastMethod, true)); }
                        catch { }
                        // BODY-DROP TERRITORY — bump crime intensity at scene
                        try { OtbHotZones.RegisterCrime(e.ScenePos); }
                        catch { }
                    }
                    // The civilian, cop and gang blocks are independent ifs, so each one whose
                    // condition holds runs in turn.
                    if (e.IsCivilian)
                    {
                        try { OtbRepDimensions.OnCivilianKill(); } catch { }
                        // Empty gang and fingerprint tell the living block that the kill had no
                        // gang victim.
                        try { OtbLivingBlock.NotifyKill(e.ScenePos, "", ""); } catch { }
                        try
                        {
                            // Civilian cases pass false for the gang flag and an empty gang.
                            OtbDetectiveCases.QueueCaseForKill(
                                e.ScenePos,
                                OtbKillMethod.ToCrimeKind(OtbKillMethod.LastMethod, false),
                                "",
                                e.VictimName);
                        }
                        catch { }
                        try { OpenSuspectProfileForKill(e.ScenePos, OtbKillMethod.ToCrimeKind(OtbKillMethod.LastMethod, false)); }
                        catch { }
                        try { OtbHotZones.RegisterCrime(e.ScenePos); }
                        catch { }
                    }
                    if (e.IsCop)
                    {
                        try { OtbRepDimensions.OnCopKill(); } catch { }
                        try { OtbLivingBlock.NotifyKill(e.ScenePos, "", ""); } catch { }
                        // The crime kind is prefixed with "officer ", and that string is passed on
                        // to the ledger entry when a cop witnesses the kill.
                        try { OpenSuspectProfileForKill(e.ScenePos, "officer " + OtbKillMethod.ToCrimeKind(OtbKillMethod.LastMethod, false)); }
                        catch { }
                        try { OtbHotZones.RegisterCrime(e.ScenePos); }
                        catch { }
                    }
                });

                // Tweet event → profile tone counter
                Subscribe<PlayerTweetPosted>(e =>
                {
                    try
                    {
                        // A null body is treated as empty, so the keyword test simply finds
                        // nothing.
                        string body = e.Body ?? "";
                        string low = body.ToLowerInvariant();
                        // Matches are plain substrings of the lowercased text. For example,
                        // "nobody home" contains "body" and counts as hot.
                        bool hot = (low.Contains("fuck") || low.Contains("bitch") || low.Contains("pussy") ||
                                    low.Contains("smoke") || low.Contains("pull up") || low.Contains("opp") ||
                                    low.Contains("slide") || low.Contains("kill") || low.Contains("body") ||
                                    low.Contains("clap"));
                        OtbPlayerProfile.NoteTweet(hot);
                        if (hot)
                        {
                            // If the feed has no player handle, the author falls back to "@you".
                            string auth = OtbTwitterFeed.PlayerHandle ?? "@you";
                            // Only hot tweets become canon facts. The quoted body is cut to 80
                            // characters plus "..." when it is longer.
                            OtbCanon.Publish(
                                OtbCanon.FactKind.Tweet,
                                auth,
                                "",
                                "",
                                "",
                                default(GTA.Math.Vector3),
                                auth + " posted heat online: \"" + (body.Length > 80 ? body.Substring(0, 80) + "..." : body) + "\"",
                                null);
                        }
                    }
                    catch { }
                });

                // Wanted level changed → nudge heat dimension
                Subscribe<WantedLevelChanged>(e =>
                {
                    // For example, going from wanted level 1 to 3 bumps Heat by (3−1)×5 = 10.
                    if (e.NewLevel > e.OldLevel)
                    {
                        try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Heat, (e.NewLevel - e.OldLevel) * 5, "wanted up"); }
                        catch { }
                    }
                });

                // Arrested → decay heat (you're in custody), bump arrest count
                Subscribe<PlayerArrested>(e =>
                {
                    // Each step has its own try, so a failing heat bump still lets the arrest
                    // count and the canon fact go through.
                    try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Heat, -50, "arrested"); } catch { }
                    try { OtbPlayerProfile.NoteArrest(); } catch { }
                    try
                    {
                        OtbCanon.Publish(
                            OtbCanon.FactKind.Arrest,
                            "@you",
                            "",
                            "",
                            "",
                            default(GTA.Math.Vector3),
                            "Player got booked by LSPD.",
                            null);
                    }
                    catch { }
                });

                // Player death → no default reaction
                Subscribe<PlayerDeath>(e =>
                {
                });

                // Detective case opened → small heat bump
                Subscribe<DetectiveCaseOpened>(e =>
                {
                    // Every opened case adds a flat 3 heat.
                    try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Heat, 3, "case opened"); } catch { }
                });

                // Detective murdered → heat, fear and civilian hate bumps
                Subscribe<DetectiveMurdered>(e =>
                {
                    // A detective's murder adds to three axes, each in its own try so one failure
                    // doesn't block the others.
                    try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Heat, 40, "killed a detective"); } catch { }
                    // COP-KILLER REP — putting a badge in the ground
                    try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Fear, 15, "cop killer rep"); } catch { }
                    try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.CivilianHate, 10, "cop killer civilians hate"); } catch { }
                });

                // This is logged only when every Subscribe call above returned without throwing.
                try { OtbCrashTrail.Log("EventBus.wired", "default subscribers attached"); } catch { }
            }
            catch (Exception ex)
            {
                // An exception here leaves _wired true, so the handlers registered before the
                // failure stay and wiring is not retried.
                try { OtbCrashTrail.Log("EventBus.wire.ex", ex.Message); }
                catch { }
            }
        }

        /// <summary>Pure-safe: opens (or extends) the active suspect profile at the kill scene,
        /// then scans for cops + uninvolved peds within witness radius and registers
        /// each as a witness with their report distance. Cops get the longest report
        /// distance.</summary>
        static void OpenSuspectProfileForKill(GTA.Math.Vector3 scenePos, string crimeKind)
        {
            try
            {
                // The scan does nothing while suspect profiles are disabled or when no incident
                // can be opened.
                if (!OtbSuspectProfile.Enabled) return;
                OtbSuspectProfile.Profile p = OtbSuspectProfile.OpenIncident(crimeKind, scenePos);
                if (p == null) return;
                GTA.Ped me = null;
                // If the player ped cannot be read, myH stays 0 and every line-of-sight test below
                // is false.
                try { me = LSL.player?.Character; }
                catch { }
                int myH = 0;
                try { if (me != null) myH = me.Handle; }
                catch { }
                GTA.Ped[] peds = null;
                try { peds = GTA.World.GetNearbyPeds(scenePos, 50f); }
                catch { peds = null; }
                if (peds == null) return;
                // A new Random is created for each scan and is used only for the video/photo roll.
                var rng = new System.Random();
                // Suppressor check once for cheaper per-ped logic.
                bool suppressorOn = false;
                // The suppressor state is read once per scan. It shrinks the distances at which
                // cops notice and lowers the bystander report and recording odds.
                try { suppressorOn = OtbWeaponEvidence.PlayerHasSuppressorEquippedNear(scenePos, 14f); }
                catch { }
                // One counter caps cops and bystanders together at eight witnesses.
                int added = 0;
                // One officer report per crime event, not one per cop.
                bool copReportedThisEvent = false;
                for (int i = 0; i < peds.Length; i++)
                {
                    GTA.Ped ped = peds[i];
                    if (ped == null) continue;
                    try
                    {
                        // Peds that no longer exist, are dead, or are the player are skipped, as
                        // are peds whose checks throw.
                        try { if (!ped.Exists()) continue; } catch { continue; }
                        try { if (ped.IsDead) continue; } catch { continue; }
                        try { if (ped.Handle == myH) continue; } catch { continue; }
                        GTA.Math.Vector3 pp = default(GTA.Math.Vector3);
                        try { pp = ped.Position; }
                        catch { continue; }
                        float dist = pp.DistanceTo(scenePos);
                        if (dist > 50f) continue;
                        int relGroup = 0;
                        // The integer result of this native call is treated as a relationship
                        // group and is 0 if the call throws.
                        try { relGroup = GTA.Native.Function.Call<int>(unchecked((GTA.Native.Hash)(-70476366192974276L)), ped); }
                        catch { }
                        bool isCopRel = (relGroup == 6 || relGroup == 27 || relGroup == 29);
                        // If the law classifier sees the ped as law, treat them as law too.
                        try
                        {
                            if (!isCopRel)
                            {
                                isCopRel = OtbCopRegister.ClassifyPed(ped) != OtbCopRegister.CopKind.None;
                            }
                        }
                        catch { }
                        if (isCopRel)
                        {
                            // Cops witness with clear line of sight to the player, or when close and facing the scene.
                            bool heardExact = false;
                            // This native result is the same one the bystander path stores as
                            // hasLos, and it is false when the player ped is unknown.
                            try { heardExact = me != null && GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-225189090236849748L)), ped, me, 17); }
                            catch { }
                            bool facing = false;
                            try
                            {
                                GTA.Math.Vector3 toVic = scenePos - pp;
                                if (toVic.LengthSquared() > 0.0001f)
                                {
                                    GTA.Math.Vector3 fwd = ped.ForwardVector;
                                    toVic.Normalize();
                                    // Only X and Y are used, so height is ignored. A positive dot
                                    // product means the scene lies within 90° of the ped's forward
                                    // direction.
                                    facing = (fwd.X * toVic.X + fwd.Y * toVic.Y) > 0f;
                                }
                            }
                            catch { }
                            // For example, a cop 12 m away who is facing the scene but has no
                            // line-of-sight result is skipped with a suppressor on (12 ≥ 10) but
                            // counted without one (12 < 18).
                            if (!heardExact && !(dist < (suppressorOn ? 10f : 18f) && facing)) continue;
                            // Law witnesses get a fixed report distance of 6, and the first flag
                            // marks them as law.
                            OtbSuspectProfile.AddWitness(p, ped, dist, 6f, true, false);
                            // Cops file reports — a stage hint for the detective case, not a solve.
                            if (!copReportedThisEvent)
                            {
                                // Only the first qualifying cop adds detective evidence and a
                                // ledger entry. Any further cops are still added as witnesses and
                                // logged.
                                copReportedThisEvent = true;
                                try { OtbDetectiveCases.AddEvidenceForRecentScene(scenePos, 60f, 2, "officer witnessed shooting"); }
                                catch { }
                                // Record the officer-witnessed crime in the proven crime ledger.
                                try { OtbProvenCrimeLedger.RegisterOfficerWitnessedCrime(crimeKind ?? "shooting", scenePos,
                                    "cop witness dist=" + ((int)dist) + " los=" + heardExact); }
                                catch { }
                            }
                            try { OtbCrashTrail.Log("SuspectProfile.copWitness",
                                "cop saw kill dist=" + ((int)dist) + " los=" + heardExact); }
                            catch { }
                            added++;
                            // Hitting eight witnesses ends the scan, even when there are peds
                            // left.
                            if (added >= 8) break;
                            continue;
                        }
                        // Peds in combat are skipped only as bystanders. Law peds were already
                        // handled above regardless of combat.
                        try { if (ped.IsInCombat) continue; } catch { }
                        bool seenKill = false;
                        try
                        {
                            if (me != null)
                            {
                                GTA.Math.Vector3 toVictim = scenePos - pp;
                                if (toVictim.LengthSquared() > 0.0001f)
                                {
                                    GTA.Math.Vector3 fwd = ped.ForwardVector;
                                    toVictim.Normalize();
                                    float dot = fwd.X * toVictim.X + fwd.Y * toVictim.Y;
                                    // A bystander sees the kill when the line-of-sight result is
                                    // true and they are not turned away (dot > −0.25), or when
                                    // they are under 8 m away and clearly facing the scene (dot >
                                    // 0.30) without line of sight.
                                    bool hasLos = GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)(-225189090236849748L)), ped, me, 17);
                                    // Clear line of sight and not facing away, or within 8 m
                                    // and facing the scene even without line of sight.
                                    seenKill = (hasLos && dot > -0.25f) || (dist < 8f && dot > 0.30f);
                                }
                            }
                        }
                        catch { seenKill = false; }
                        if (!seenKill) continue;
                        // Closer witnesses report more strongly. For example, at 20 m the value is
                        // 2, and with a suppressor beyond 12 m it drops to 2 × 0.6 = 1.2.
                        float reportDist = dist < 10f ? 5f : dist < 25f ? 2f : 0.5f;
                        if (suppressorOn && dist > 12f) reportDist *= 0.6f;
                        // Each bystander has a 30% chance of having video or a photo, or 15% with
                        // a suppressor on.
                        bool hasVidPhoto = rng.Next(100) < (suppressorOn ? 15 : 30);
                        OtbSuspectProfile.AddWitness(p, ped, dist, reportDist, false, hasVidPhoto);
                        // Track the witness; those with video are also tracked as recorders.
                        try { OtbWitnessReport.TrackWitness(p.IncidentId, ped.Handle, scenePos); }
                        catch { }
                        if (hasVidPhoto)
                        {
                            // Witnesses with video are also tracked as recorders under the same
                            // incident id.
                            try { OtbViralRecorder.TrackRecordingWitness(p.IncidentId, ped.Handle, scenePos); }
                            catch { }
                        }
                        added++;
                        if (added >= 8) break;
                    }
                    catch { }
                }
                // The summary logs the witness count, the profile's consolidated description and
                // whether it holds viral video.
                try { OtbCrashTrail.Log("SuspectProfile.witnessScan",
                    "n=" + added + " desc=" + (p.ConsolidatedDescription ?? "?") +
                    " viral=" + p.HasViralVideo.ToString()); }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SuspectProfile.openKill.ex", ex.Message); }
                catch { }
            }
        }
    }
}
