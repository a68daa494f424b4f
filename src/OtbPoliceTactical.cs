using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// OTB Police Tactical AI — the most atmospheric/immersive subsystem.
    ///
    /// Three things the player wants:
    ///   1. LSPD reacts to crimes like actual police, not robots.
    ///   2. Witnesses exist and can be silenced: observers have a delay
    ///      before they call 911 — kill them and you stay clean.
    ///   3. The suspect's outfit / car become BOLO data ("BOLO issued").
    ///      Changing the outfit or swapping the vehicle makes dispatch
    ///      lose track of the suspect.
    ///
    /// The system is layered on top of OtbPoliceKnowledge and OtbPolicePrecinct —
    /// it doesn't re-implement those, it just generates the events that feed them.
    /// </summary>
    internal static class OtbPoliceTactical
    {
        // BOLO descriptions expire after 15 minutes of game time.
        private const int BOLO_TTL_MS = 900_000;
        /// <summary>
        /// Throttled with Environment.TickCount, so the BOLO subtitle repeats at most every 12 s of
        /// real time, even while game time is paused or scaled.
        /// </summary>
        private const int BOLO_HUD_INTERVAL_MS = 12_000;
        private const float WITNESS_RANGE_M = 60f;
        /// <summary>
        /// A live witness who gets more than 200 m from the scene before calling is cancelled.
        /// Witnesses are first picked within 60 m, so they must move at least 140 m further out.
        /// </summary>
        private const float WITNESS_CANCEL_FLEE_M = 200f;

        /// <summary>
        /// When false, OnTick returns at once. Crimes, witnesses and BOLOs stay frozen, not
        /// cleared, until it is set back to true.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>When true, the vanilla wanted level is cleared unless a reported
        /// crime is on file and the player still counts as matching it.</summary>
        public static bool SuppressVanillaWanted = true;

        /// <summary>Clean-coverup gate. When true, a reported crime only counts against
        /// the player while they still match a BOLO by outfit hash OR vehicle signature.
        /// Change clothes / swap car and dispatch loses track.
        /// Set false to count any reported crime as a match.</summary>
        public static bool DescriptionMatchRequired = true;

        // ---- Crime events & witness queue ----------------------------

        internal enum CrimeKind
        {
            CivilianKill,       // shot/killed a non-gang civilian
            GangMemberKill,     // killed a gang member
            GunshotInArea,
            VehicularHomicide,  // ran someone over
            Assault,            // shoved / struck a civilian
            AssaultGang,        // shoved / struck a gang member
        }

        internal sealed class WitnessRef
        {
            public int Handle;            // entity handle of the witness
            public string Fingerprint;    // NPC fingerprint (best-effort identity)
            public int CallAtGameTime;    // when the 911 will be made, if not cancelled
            public bool CallPlaced;       // true once 911 has been placed
            public bool Cancelled;        // true if silenced (killed/left area)
            public Vector3 LastKnownPos;
        }

        internal sealed class CrimeEvent
        {
            public CrimeKind Kind;
            public Vector3 ScenePos;
            public int OccurredAtGameTime;
            public int Severity;
            public bool Reported;
            public List<WitnessRef> Witnesses = new List<WitnessRef>();
        }

        /// <summary>
        /// Holds only crimes with at least one witness. Entries are removed when all witnesses are
        /// silenced, or 60 s after the crime once it has been reported.
        /// </summary>
        private static readonly List<CrimeEvent> activeCrimes = new List<CrimeEvent>();

        // ---- BOLO description ----------------------------------------

        internal sealed class Bolo
        {
            public int PlayerModelHash;
            public int OutfitSignatureHash;   // componentVariations as one comparable int
            public int VehicleModelHash;
            public int VehiclePrimaryColor;
            public int Severity;
            public int IssuedAtGameTime;
            public int ExpiresAtGameTime;
            public string Description;        // "5-star priority: Black male suspect, white Stallion."
        }

        /// <summary>
        /// Newest BOLO is last. The HUD line always shows activeBolos[Count - 1].
        /// </summary>
        private static readonly List<Bolo> activeBolos = new List<Bolo>();
        private static int lastBoloHudShownAt = 0;

        // ---- Entry points --------------------------------------------

        private static int lastScanAtMs = 0;
        /// <summary>
        /// Measured with Environment.TickCount, not Game.GameTime. Wrap-around is handled by
        /// comparing the difference, not absolute values.
        /// </summary>
        private const  int SCAN_INTERVAL_MS = 1500;

        // Cache: ped handles we've already processed as a death event, so we
        // don't double-fire on the same corpse. Capped at 800 entries.
        private static readonly HashSet<int> processedDeathHandles = new HashSet<int>();
        private const  int MAX_PROCESSED_DEATHS_CACHE = 800;

        /// <summary>
        /// Per-tick polling. Every SCAN_INTERVAL_MS the crime detector looks at
        /// OtbNearbyCache for dead peds and checks whether the player killed them;
        /// if so, a crime is registered. Active crime state (witness call-window
        /// expiry, BOLO match, vanilla wanted suppression) advances on every call.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            // Subtraction against lastScanAtMs stays correct across TickCount wrap, because both
            // are int and the difference is what gets compared.
            int now = Environment.TickCount;
            try
            {
                // Death scans cost native calls per nearby ped, so they run about every 1.5 s.
                // Witness timers and wanted suppression still run every tick.
                if (lastScanAtMs == 0 || (now - lastScanAtMs) >= SCAN_INTERVAL_MS)
                {
                    lastScanAtMs = now;
                    try { DetectNewCrimes(); } catch { }
                }
                // Must run before SuppressIfNoActiveReport so a call placed this tick marks the
                // crime Reported before the wanted level is judged.
                try { TickActiveCrimes(); }      catch { }
                try { SuppressIfNoActiveReport(); } catch { }
            }
            catch { }
        }

        private static void DetectNewCrimes()
        {
            Ped pl = null;
            try { pl = LSL.player?.Character; } catch { }
            if (pl == null || !pl.Exists()) return;
            int plHandle = 0;
            try { plHandle = pl.Handle; } catch { }
            if (plHandle == 0) return;

            // Only peds within 100 m are checked. A kill further away is never attributed, and
            // RegisterCrime also drops anything more than 30 m from the player.
            Ped[] peds = OtbNearbyCache.GetCached(100f);
            if (peds == null) return;

            foreach (var deceased in peds)
            {
                if (deceased == null) continue;
                bool deceasedExists = false;
                try { deceasedExists = deceased.Exists(); } catch { }
                if (!deceasedExists) continue;

                bool deceasedIsDead = false;
                try { deceasedIsDead = OtbKillMethod.IsActuallyDead(deceased); } catch { }
                if (!deceasedIsDead) continue;

                int victimHandle = 0;
                try { victimHandle = deceased.Handle; } catch { }
                if (victimHandle == 0) continue;
                // The player's own corpse is never treated as a victim.
                if (victimHandle == plHandle) continue;

                // Already attributed? Skip.
                if (processedDeathHandles.Contains(victimHandle)) continue;

                // Player kill detection (Hash.GET_PED_SOURCE_OF_DEATH).
                bool playerKilled = false;
                try
                {
                    // First attribution source. It only counts if the returned handle equals the
                    // player's handle exactly.
                    int sourceHandle = Function.Call<int>(
                        unchecked((Hash)(-7797782309011950964L)),
                        deceased);
                    if (sourceHandle == plHandle) playerKilled = true;
                }
                catch { }

                // Fallback: was the ped damaged by the player?
                if (!playerKilled)
                {
                    try
                    {
                        // Second check, only when the first did not attribute the death. A ped the
                        // player damaged but someone else killed can still count here.
                        bool byPlayer = Function.Call<bool>(
                            unchecked((Hash)(-4004430328424792840L)),
                            deceased,
                            pl,
                            true);
                        if (byPlayer) playerKilled = true;
                    }
                    catch { }
                }

                // Mark the corpse as processed so it isn't attributed twice.
                processedDeathHandles.Add(victimHandle);
                // Every dead ped is added, whether or not the player killed it, so unrelated
                // corpses are not rechecked every scan.
                if (processedDeathHandles.Count > MAX_PROCESSED_DEATHS_CACHE)
                {
                    try
                    {
                        // Drop a quarter of the entries to keep the cache bounded.
                        int[] snap = new int[processedDeathHandles.Count];
                        processedDeathHandles.CopyTo(snap);
                        // HashSet order is not insertion order, so the dropped quarter is
                        // arbitrary. Example: 801 entries drops 200, leaving 601.
                        for (int i = 0; i < snap.Length / 4; i++) processedDeathHandles.Remove(snap[i]);
                    }
                    catch { }
                }

                // Non-player deaths stop here, after they have been cached.
                if (!playerKilled) continue;

                // Classify.
                bool isGangVictim = false;
                try { isGangVictim = PremiumNightlife.GetGangProfile(deceased) != null; }
                catch { }

                bool isCopVictim = false;
                try { isCopVictim = LsFunctions.IsPolice(deceased); } catch { }

                CrimeKind kind = CrimeKind.CivilianKill;
                // Severity is later clamped to 1..5 and is also passed as the wanted level in
                // FireDispatch.
                int severity = 3;
                if (isCopVictim)
                {
                    // Killed an officer: heavier response.
                    kind = CrimeKind.CivilianKill;
                    severity = 4;
                }
                else if (isGangVictim)
                {
                    kind = CrimeKind.GangMemberKill;
                    severity = 2; // gangs snitch less — slight bonus tolerance
                }
                else
                {
                    kind = CrimeKind.CivilianKill;
                    severity = 3;
                }

                Vector3 scene = Vector3.Zero;
                try { scene = deceased.Position; } catch { }

                try
                {
                    // Logs before the distance check in RegisterCrime, so a kill logged here may
                    // still be skipped as too far.
                    OtbCrashTrail.Danger("PoliceTactical.detected_kill",
                        "kind=" + kind.ToString() + " sev=" + severity.ToString());
                }
                catch { }

                RegisterCrime(kind, scene, severity, victimHandle);
            }
        }

        /// <summary>
        /// Register a crime around the scene (only when the player is within 30m of it).
        /// Witnesses are scanned within 60m; depending on the zone's snitch culture some
        /// stay silent, the rest get a randomized "call window" during which they could
        /// still snitch. If a witness is killed or flees far from the scene, they're
        /// silenced and don't contribute.
        /// </summary>
        private static void RegisterCrime(CrimeKind kind, Vector3 scenePos, int severity, int victimHandle)
        {
            // pl is only null-checked here. Existence is not checked; a failing position read
            // falls into the catch and the crime still registers.
            Ped pl = null;
            try { pl = LSL.player?.Character; } catch { }
            if (pl == null) return;
            try
            {
                Vector3 playerPos = pl.Position;
                float fdx = playerPos.X - scenePos.X, fdy = playerPos.Y - scenePos.Y, fdz = playerPos.Z - scenePos.Z;
                float fd2 = fdx*fdx + fdy*fdy + fdz*fdz;
                // Squared distance avoids a square root. 30 m gives 900. A player 31 m away (961)
                // leaves no crime at all.
                if (fd2 > 30f*30f)
                {
                    try { OtbCrashTrail.Log("PoliceTactical.crime_skip_far",
                        "kind=" + kind.ToString() + " dist=" + Math.Sqrt(fd2).ToString("F1")); } catch { }
                    return;
                }
            }
            catch { }

            var ev = new CrimeEvent
            {
                Kind = kind,
                ScenePos = scenePos,
                OccurredAtGameTime = Game.GameTime,
                Severity = Math.Max(1, Math.Min(5, severity)),
            };

            // Scan nearby peds for witnesses.
            Ped[] peds = null;
            try { peds = World.GetNearbyPeds(scenePos, WITNESS_RANGE_M); } catch { }
            if (peds == null) return;

            // A fresh Random per crime is seeded from the clock, so two crimes registered in the
            // same tick can roll identical delays.
            var rnd = new Random();

            // Snitch culture of the zone scales the call delay and the chance
            // that a witness never calls.
            OtbZoneSnitchCulture.Profile zone = OtbZoneSnitchCulture.ForScene(scenePos);
            // Turns the zone's silence probability into a whole percent. For example, 0.25 becomes
            // 25, and rnd.Next(0, 100) < 25 skips about a quarter of witnesses.
            int silenceRollPct = (int)System.Math.Round((double)(zone.SilenceProbability * 100f));

            foreach (var p in peds)
            {
                if (p == null) continue;
                int h = 0;
                try { h = p.Handle; } catch { }
                if (h == 0) continue;
                // The victim is excluded even if still flagged alive, so the victim cannot be
                // their own witness.
                if (h == victimHandle) continue;

                bool isDead = false;
                try { isDead = p.IsDead; } catch { }
                if (isDead) continue;

                // pl is already known to be non-null here.
                if (pl != null && p == pl) continue;

                // Peds riding in the player's own vehicle don't count as witnesses.
                try
                {
                    bool inSameVehicle = false;
                    if (p.IsInVehicle() && pl != null && pl.IsInVehicle())
                    {
                        // Compares the two CurrentVehicle values with ==. Any exception in this
                        // block is swallowed, and the ped is then kept as a witness.
                        inSameVehicle = p.CurrentVehicle == pl.CurrentVehicle;
                    }
                    if (inSameVehicle) continue;
                }
                catch { }

                // If the position read fails, the witness is placed at the origin. dist then
                // measures from there and can be large.
                Vector3 wpos = Vector3.Zero;
                try { wpos = p.Position; } catch { }
                float dist = wpos.DistanceTo(scenePos);

                // Each witness waits its turn — closer NPCs call faster.
                // Killing a witness before their window expires silences them.
                int baseDelay = (int)(dist * 200f);
                int jitter    = rnd.Next(8000, 35000);
                // The delay is rolled before the silence check, so silent witnesses still consume
                // random numbers.
                int callDelay = (int)((jitter + baseDelay) * zone.DelayScale);

                // Some witnesses never call, depending on the zone.
                if (rnd.Next(0, 100) < silenceRollPct) continue;

                // Left as "" when no record is available. The fingerprint is stored but not read
                // anywhere in this class.
                string fingerprint = "";
                try
                {
                    OtbCore.NpcRecord rec2 = OtbCore.GetOrCreateRecord(p);
                    if (rec2 != null) fingerprint = rec2.Fingerprint;
                } catch { }

                ev.Witnesses.Add(new WitnessRef
                {
                    Handle            = h,
                    Fingerprint       = fingerprint,
                    CallAtGameTime    = Game.GameTime + callDelay,
                    LastKnownPos      = wpos,
                });
            }

            // Also reached when every ped in range was filtered or rolled silent. No crime is
            // queued, so nothing can be reported later.
            if (ev.Witnesses.Count == 0)
            {
                try
                {
                    string zeroMsg = "~g~No witnesses.~s~ Clean job — get the fuck out.";
                    // Vigilant zones get the alternate line only when more than one ped was in
                    // range. The victim alone does not count.
                    if (zone.Tier == OtbZoneSnitchCulture.Culture.Vigilant && peds.Length > 1)
                        zeroMsg = "~g~Nobody saw nothin'.~s~ " + zone.UiTone;
                    UI.Notify(zeroMsg);
                }
                catch { }
                try
                {
                    OtbCrashTrail.Log("PoliceTactical.noWitnesses",
                        "kind=" + kind.ToString() + " zone=" + zone.Tier.ToString());
                }
                catch { }
                return;
            }

            // Witnesses exist — feed the crime into the active queue. The 911
            // dispatch happens later when the earliest witness's call window
            // expires (and they're still alive and around).
            activeCrimes.Add(ev);

            // Immediate visible cue, worded by the zone's snitch culture.
            try
            {
                int firstWitnessCallDelayMs = 0;
                try
                {
                    // Seeded from index 0, which is safe because Count is at least 1 here.
                    int earliestCallAt = ev.Witnesses[0].CallAtGameTime;
                    foreach (var w in ev.Witnesses)
                        if (w.CallAtGameTime < earliestCallAt) earliestCallAt = w.CallAtGameTime;
                    // Shows the earliest of all witness windows. Witnesses later silenced do not
                    // change this figure.
                    firstWitnessCallDelayMs = earliestCallAt - Game.GameTime;
                }
                catch { }
                // Integer division truncates. For example, 12999 ms shows as "12s".
                int firstWitnessCallDelaySec = firstWitnessCallDelayMs / 1000;
                string notifyText;
                if (zone.Tier == OtbZoneSnitchCulture.Culture.Vigilant)
                {
                    notifyText = zone.UiTone + " First call in ~" + firstWitnessCallDelaySec.ToString() + "s.";
                }
                else if (zone.Tier == OtbZoneSnitchCulture.Culture.NoSnitch)
                {
                    notifyText = "~y~" + ev.Witnesses.Count.ToString() + " saw it but most ain't talking.~s~ Earliest 911 in ~" + firstWitnessCallDelaySec.ToString() + "s.";
                }
                else
                {
                    notifyText = "~y~Witnesses: " + ev.Witnesses.Count.ToString() +
                                 "~s~. Earliest 911 call in ~" + firstWitnessCallDelaySec.ToString() +
                                 "s. Silence them or leave the area.";
                }
                UI.Notify(notifyText);
            }
            catch { }
        }

        /// <summary>Walk active crimes and any whose witness call-windows expired
        /// (and who are still alive + around) now produce a 911. Single dispatch
        /// per scene — multiple witnesses fire once, with the earliest as the
        /// authoritative call.</summary>
        private static void TickActiveCrimes()
        {
            if (activeCrimes.Count == 0) return;
            int now = Game.GameTime;

            // Iterates backwards so RemoveAt(i) does not shift entries that are still to be
            // visited.
            for (int i = activeCrimes.Count - 1; i >= 0; i--)
            {
                CrimeEvent c = activeCrimes[i];
                if (c == null) { activeCrimes.RemoveAt(i); continue; }

                bool anyCallPending = false;
                foreach (var w in c.Witnesses)
                {
                    // Witness state only moves one way: pending, then placed or cancelled. Neither
                    // flag is ever cleared.
                    if (w.CallPlaced || w.Cancelled) continue;

                    bool alive = false;
                    try
                    {
                        Entity e = Entity.FromHandle(w.Handle);
                        if (e == null || !e.Exists()) alive = false;
                        else if (e.IsDead) alive = false;
                        else alive = true;
                    }
                    catch { alive = false; }

                    // A witness who is dead, despawned, or whose handle no longer resolves is
                    // cancelled for good.
                    if (!alive) { w.Cancelled = true; continue; }

                    try
                    {
                        Entity p = Entity.FromHandle(w.Handle);
                        if (p != null && p.Exists())
                        {
                            Vector3 wpos = Vector3.Zero;
                            try { wpos = p.Position; } catch { }
                            float fleeDist = wpos.DistanceTo(c.ScenePos);
                            // The flee check runs before the timer check, so a witness can be
                            // cancelled even after their window has passed, as long as no call was
                            // placed.
                            if (fleeDist > WITNESS_CANCEL_FLEE_M) { w.Cancelled = true; continue; }
                            w.LastKnownPos = wpos;
                        }
                    }
                    catch { }

                    // Game.GameTime is used here, so the window only runs while game time
                    // advances.
                    if (now < w.CallAtGameTime) { anyCallPending = true; continue; }

                    // Place the call.
                    w.CallPlaced = true;
                    if (!c.Reported)
                    {
                        c.Reported = true;
                        FireDispatch(c);
                    }
                }

                // Once reported, a crime counts as settled here, so only unreported crimes need
                // the per-witness scan.
                bool allSilenced = c.Reported;
                if (!allSilenced)
                {
                    allSilenced = true;
                    foreach (var w in c.Witnesses)
                    {
                        // A crime with any witness still pending is left in the queue.
                        if (!w.Cancelled && !w.CallPlaced) { allSilenced = false; break; }
                    }
                }

                // Reported crimes stay 60 s after the crime occurred, not after the call. That
                // time keeps anyReported true for the BOLO and wanted logic.
                if (c.Reported && now - c.OccurredAtGameTime > 60_000)
                {
                    activeCrimes.RemoveAt(i);
                }
                else if (allSilenced && !c.Reported)
                {
                    // All witnesses silenced/fled without calling. No 911 fired —
                    // this is the "clean coverup" path.
                    try { UI.Notify("~g~All witnesses silenced or fled.~s~ No 911 call. You're clear."); }
                    catch { }
                    try
                    {
                        OtbCrashTrail.Log("PoliceTactical.allWitnessesSilenced",
                            "kind=" + c.Kind.ToString());
                    }
                    catch { }
                    // Unreported crimes whose witnesses all dropped out are removed at once. No
                    // BOLO or wanted level is ever applied for them.
                    activeCrimes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Apply the wanted-level reaction and register the crime in
        /// OtbPoliceKnowledge, the BOLO list and the precinct dispatch.
        /// </summary>
        private static void FireDispatch(CrimeEvent ev)
        {
            try
            {
                try
                {
                    OtbCrashTrail.Danger("PoliceTactical.dispatch",
                        "kind=" + ev.Kind.ToString() + " sev=" + ev.Severity.ToString());
                }
                catch { }

                try { UI.Notify("~r~911 CALLED.~s~ Witness reported it. Dispatch incoming."); }
                catch { }

                // Add the crime scene as a fresh sighting in OtbPoliceKnowledge.
                try
                {
                    OtbPoliceKnowledge.ReportCrimeScene(ev.ScenePos, "911 " + ev.Kind.ToString(), true);
                }
                catch { }

                // BOLO snapshot — captures the player's CURRENT clothing and vehicle.
                // A player who changes outfit or vehicle afterwards loses the match.
                try
                {
                    // The snapshot is taken at call time, not crime time. Clothes changed between
                    // the crime and the call are what get recorded.
                    Bolo freshBolo = SnapshotPlayerBolo(ev.Severity);
                    if (freshBolo != null)
                    {
                        activeBolos.Add(freshBolo);
                        try { UI.ShowSubtitle("~r~BOLO ISSUED:~s~ " + freshBolo.Description, 8000); }
                        catch { }
                    }
                }
                catch { }

                // Push the native wanted level for the severity and apply it now.
                Function.Call(unchecked((Hash)4179087318742194779L),
                    Game.Player,
                    ev.Severity,
                    false);
                Function.Call(
                    unchecked((Hash)(-2258605908370141841L)),
                    Game.Player,
                    false);

                // Hand the scene to the precinct module, with the handles of
                // the witnesses who are still around.
                string reason;
                switch (ev.Kind)
                {
                    case CrimeKind.CivilianKill:        reason = "homicide — civilian down at the scene"; break;
                    case CrimeKind.GangMemberKill:      reason = "shots fired, gang-affiliated victim"; break;
                    case CrimeKind.GunshotInArea:       reason = "shots fired in a populated area"; break;
                    case CrimeKind.VehicularHomicide:   reason = "vehicular homicide"; break;
                    case CrimeKind.Assault:             reason = "assault in progress, civilian struck"; break;
                    case CrimeKind.AssaultGang:         reason = "fight between gang members on the block"; break;
                    default:                            reason = "a disturbance was reported"; break;
                }
                // Witnesses who were cancelled before the call are left out. Placed and
                // still-pending witnesses are both passed on.
                var witnessHandles = new List<int>();
                try
                {
                    foreach (var w in ev.Witnesses)
                    {
                        if (w != null && !w.Cancelled) witnessHandles.Add(w.Handle);
                    }
                }
                catch { }
                try
                {
                    OtbPolicePrecinct.DispatchToScene(ev.ScenePos, ev.Severity, reason, witnessHandles);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>Snapshot the player's current exterior into a Bolo record:
        /// model, clothing components and the current vehicle's model and
        /// primary color, plus a readable description.</summary>
        private static Bolo SnapshotPlayerBolo(int severity)
        {
            try
            {
                Ped pl = LSL.player?.Character;
                if (pl == null || !pl.Exists()) return null;

                int modelHash = 0;
                try { modelHash = pl.Model.Hash; } catch { }

                // Composite outfit signature — combines clothing components 0..11.
                // Order matters: same items in the same slots produce the same hash.
                // A player who swaps a jacket loses the signature match.
                int outfitSig = 17;
                try
                {
                    int[] compIds = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
                    foreach (var c in compIds)
                    {
                        int drawable = 0, texture = 0;
                        try { drawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, pl, c); }
                        catch { }
                        try { texture  = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION,  pl, c); }
                        catch { }
                        // Each slot is packed as drawable*256 + texture. A texture id of 256 or
                        // more would overlap the next drawable value.
                        outfitSig = outfitSig * 31 + ((drawable << 8) + texture);
                    }
                }
                catch { }

                // Left at 0 when the player has no vehicle. A zero VehicleModelHash is treated as
                // "no vehicle" and never matches.
                int vehicleHash = 0;
                int vehColor    = 0;
                string vehLabel = "no vehicle";
                try
                {
                    Vehicle v = OtbVehicleSignatures.GetCurrentPlayerVehicle();
                    if (v != null && v.Exists())
                    {
                        try { vehicleHash = v.Model.Hash; } catch { }
                        try
                        {
                            var primOut = new OutputArgument();
                            var secOut  = new OutputArgument();
                            Function.Call(unchecked((Hash)(-6803753825365622356L)),
                                v, primOut, secOut);
                            // Only the primary colour is kept. The secondary output is read into
                            // secOut and then discarded.
                            vehColor = primOut.GetResult<int>();
                        }
                        catch { }
                        try { vehLabel = ColorWord(vehColor) + " " + v.DisplayName; }
                        catch { vehLabel = ColorWord(vehColor) + " car"; }
                    }
                }
                catch { }

                string desc = BuildBoloDescription(modelHash, vehLabel, severity);

                return new Bolo
                {
                    PlayerModelHash        = modelHash,
                    OutfitSignatureHash    = outfitSig,
                    VehicleModelHash       = vehicleHash,
                    VehiclePrimaryColor    = vehColor,
                    Severity               = severity,
                    IssuedAtGameTime       = Game.GameTime,
                    ExpiresAtGameTime      = Game.GameTime + BOLO_TTL_MS,
                    Description            = desc,
                };
            }
            catch { return null; }
        }

        /// <summary>Build a dispatcher-flavor BOLO line: priority, appearance, vehicle.</summary>
        private static string BuildBoloDescription(int modelHash, string vehLabel, int severity)
        {
            string person = DescribePedAppearance(modelHash);
            string stars  = severity + "-star priority: " + person + ", " + vehLabel + ".";
            return stars;
        }

        /// <summary>Crude ethnicity / gender inference. Known story-character models get a
        /// fixed line; otherwise the player's model name is checked for hints. Lightweight
        /// heuristic — the ethnicity word is best-bet only and left out when nothing is decisive.</summary>
        private static string DescribePedAppearance(int modelHash)
        {
            // Known story-character shortcuts.
            try
            {
                // These fixed models bypass the ped-based inference below.
                if (modelHash == 225514697)  return "white male, Vinewood Hills";
                if (modelHash == -1692214353) return "Black male, Davis area";
                if (modelHash == -1686040670) return "white male, Sandy Shores";
                if (modelHash == 1885233650) return "male suspect";
                if (modelHash == -1667301416) return "female suspect";
            }
            catch { }

            // Generic: derive from the current player ped.
            string base_ = "person";
            string ethnicityWord = "";
            try
            {
                Ped pl = LSL.player?.Character;
                if (pl != null && pl.Exists())
                {
                    bool isMale = false;
                    try { isMale = Function.Call<bool>(Hash.IS_PED_MALE, pl); }
                    catch { }
                    base_ = isMale ? "male" : "female";
                    string mName = "";
                    // The inference reads the live player ped, not the modelHash passed in. The
                    // two agree only while the model has not changed since the snapshot.
                    try { mName = pl.Model.ToString() ?? ""; } catch { }
                    mName = mName.ToLowerInvariant();
                    // Checks run in order and the first hit wins. No hit leaves the ethnicity word
                    // empty, giving "male suspect" or "female suspect".
                    if      (mName.Contains("_b_") || mName.EndsWith("_b")) ethnicityWord = "Black ";
                    else if (mName.Contains("_h_") || mName.EndsWith("_h")) ethnicityWord = "Hispanic ";
                    else if (mName.Contains("_w_") || mName.EndsWith("_w")) ethnicityWord = "white ";
                    else if (mName.Contains("_a_") || mName.EndsWith("_a")) ethnicityWord = "Asian ";
                    else if (mName.Contains("balla") || mName.Contains("famca") || mName.Contains("famdn") || mName.Contains("davis") || mName.Contains("strpunk")) ethnicityWord = "Black ";
                    else if (mName.Contains("vagos") || mName.Contains("hispanic") || mName.Contains("salton") || mName.Contains("mex"))    ethnicityWord = "Hispanic ";
                    else if (mName.Contains("lost") || mName.Contains("biker") || mName.Contains("redneck") || mName.Contains("hick") || mName.Contains("rural"))  ethnicityWord = "white ";
                    else if (mName.Contains("chin") || mName.Contains("korean") || mName.Contains("japan") || mName.Contains("asian") || mName.Contains("triad"))    ethnicityWord = "Asian ";
                }
            }
            catch { }
            return ethnicityWord + base_ + " suspect";
        }

        /// <summary>Map vehicle primary color id → human-readable word for BOLO description.
        /// GTA V's color ids are sparse; this lists the most common ones used by NPCs and
        /// player land/sport cars.</summary>
        private static string ColorWord(int id)
        {
            switch (id)
            {
                case 0:  return "black";
                case 1: case 2: return "charcoal";
                case 3: case 4: case 5: case 6: return "gray";
                case 7:  return "silver";
                case 8:  return "light gray";
                case 11: case 12: case 27: return "red";
                case 13: case 14: return "dark red";
                case 28: case 29: case 47: return "burgundy";
                case 33: case 34: case 35: return "yellow";
                case 36: return "gold";
                case 38: case 39: case 40: return "orange";
                case 49: case 50: case 51: case 52: return "green";
                case 53: return "lime green";
                case 54: case 55: case 64: case 65: return "dark green";
                case 61: case 62: case 63: return "blue";
                case 70: case 71: return "dark blue";
                case 75: case 76: return "purple";
                case 88: case 89: return "pink";
                case 111: case 112: return "white";
                // Any id not listed reads as "colored".
                default: return "colored";
            }
        }

        /// <summary>Returns true when the player STILL matches a live BOLO — same model and
        /// either the same outfit signature or the same vehicle model with a close paint id.
        /// When the player has visibly changed up, this returns false and the dispatcher
        /// loses track.</summary>
        private static bool PlayerStillMatchesAnyBolo()
        {
            try
            {
                if (activeBolos.Count == 0) return false;

                // Expire stale ones silently first.
                int now = Game.GameTime;
                for (int i = activeBolos.Count - 1; i >= 0; i--)
                    if (activeBolos[i].ExpiresAtGameTime < now) activeBolos.RemoveAt(i);
                if (activeBolos.Count == 0) return false;

                Ped pl = LSL.player?.Character;
                if (pl == null || !pl.Exists()) return false;

                int modelHash = 0;
                try { modelHash = pl.Model.Hash; } catch { }

                // Must be computed exactly as in SnapshotPlayerBolo.
                int outfitSig = 17;
                try
                {
                    int[] compIds = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
                    foreach (var c in compIds)
                    {
                        int drawable = 0, texture = 0;
                        try { drawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, pl, c); }
                        catch { }
                        try { texture  = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION,  pl, c); }
                        catch { }
                        outfitSig = outfitSig * 31 + ((drawable << 8) + texture);
                    }
                }
                catch { }

                int vehicleHash = 0;
                int vehColor    = 0;
                try
                {
                    Vehicle v = OtbVehicleSignatures.GetCurrentPlayerVehicle();
                    if (v != null && v.Exists())
                    {
                        try { vehicleHash = v.Model.Hash; } catch { }
                        try
                        {
                            var primOut = new OutputArgument();
                            var secOut  = new OutputArgument();
                            Function.Call(unchecked((Hash)(-6803753825365622356L)),
                                v, primOut, secOut);
                            vehColor = primOut.GetResult<int>();
                        }
                        catch { }
                    }
                }
                catch { }

                // Match if ANY active BOLO has the same model AND (outfit sig OR vehicle hash match).
                foreach (var b in activeBolos)
                {
                    // A changed player model always breaks the match, whatever the outfit or
                    // vehicle.
                    if (b.PlayerModelHash != modelHash) continue;
                    bool outfitMatches   = b.OutfitSignatureHash == outfitSig;
                    bool vehicleMatches  = b.VehicleModelHash != 0 && b.VehicleModelHash == vehicleHash
                                           && Math.Abs(b.VehiclePrimaryColor - vehColor) <= 2;
                    if (outfitMatches || vehicleMatches) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>External trigger: a physical assault (shove / strike) occurred.
        /// Registers a 911-eligible crime event keyed by whether the victim is
        /// gang-affiliated.</summary>
        public static void ReportAssault(Vector3 scenePos, bool victimIsGangMember, int severity, int victimHandle)
        {
            try
            {
                if (!Enabled) return;
                // Same 1..5 clamp that RegisterCrime applies again.
                severity = Math.Max(1, Math.Min(5, severity));
                CrimeKind kind = victimIsGangMember ? CrimeKind.AssaultGang : CrimeKind.Assault;
                try
                {
                    OtbCrashTrail.Danger("PoliceTactical.assault_reported",
                        "kind=" + kind.ToString() + " sev=" + severity.ToString());
                }
                catch { }
                // The 30 m player-distance rule in RegisterCrime also applies to reported
                // assaults.
                RegisterCrime(kind, scenePos, severity, victimHandle);
            }
            catch { }
        }

        // ---- Save round-trip -----------------------------------------
        public static XElement ToXml()
        {
            var x = new XElement("Bolos");
            try
            {
                foreach (var b in activeBolos)
                {
                    if (b == null) continue;
                    // Only BOLOs are saved. Active crimes and pending witnesses are not, so they
                    // are lost on load.
                    x.Add(new XElement("B",
                        new XAttribute("pm", b.PlayerModelHash),
                        new XAttribute("of", b.OutfitSignatureHash),
                        new XAttribute("vm", b.VehicleModelHash),
                        new XAttribute("vc", b.VehiclePrimaryColor),
                        new XAttribute("s",  b.Severity),
                        new XAttribute("i",  b.IssuedAtGameTime),
                        new XAttribute("e",  b.ExpiresAtGameTime),
                        new XAttribute("d",  b.Description ?? "")));
                }
            }
            catch { }
            return x;
        }

        public static void FromXml(XElement x)
        {
            // Cleared first, so loading a null or empty element leaves no BOLOs.
            activeBolos.Clear();
            if (x == null) return;
            try
            {
                int now = Game.GameTime;
                foreach (var el in x.Elements("B"))
                {
                    // An expiry from an earlier session's clock is capped at one BOLO lifetime.
                    int expires = Math.Min((int?)el.Attribute("e") ?? 0, now + BOLO_TTL_MS);
                    // Times are compared against Game.GameTime at load. A missing "e" attribute
                    // reads as 0 and is skipped whenever game time is above 0.
                    if (expires <= now) continue;  // skip expired
                    activeBolos.Add(new Bolo
                    {
                        PlayerModelHash     = (int?)el.Attribute("pm") ?? 0,
                        OutfitSignatureHash = (int?)el.Attribute("of") ?? 0,
                        VehicleModelHash    = (int?)el.Attribute("vm") ?? 0,
                        VehiclePrimaryColor = (int?)el.Attribute("vc") ?? 0,
                        Severity            = (int?)el.Attribute("s")  ?? 0,
                        IssuedAtGameTime    = (int?)el.Attribute("i")  ?? 0,
                        ExpiresAtGameTime   = expires,
                        Description         = (string)el.Attribute("d") ?? "",
                    });
                }
            }
            catch { }
        }

        // ---- BOLO HUD + Vanilla Wanted Level Suppression ------------

        // Frame-to-frame state for BOLO match transitions.
        private static bool lastFrameBoloMatched = false;
        // Becomes true once the follow-up has been queued for the current
        // "report on file but match lost" episode; resets when no report remains.
        private static bool followupQueuedForCurrentReport = false;

        /// <summary>Shows the throttled BOLO HUD line, queues the LSPD follow-up when the
        /// player stops matching the BOLO, and clears stray vanilla wanted levels when
        /// no crime is pending or matched.</summary>
        private static void SuppressIfNoActiveReport()
        {
            // Turning this off also disables the BOLO HUD line and the follow-up, because they
            // live in this method.
            if (!SuppressVanillaWanted) return;

            bool anyReported = false;
            foreach (var c in activeCrimes) if (c != null && c.Reported) { anyReported = true; break; }

            // ---- BOLO match logic (two modes) ----
            // DescriptionMatchRequired = TRUE: the player must still match a stored
            //   BOLO by outfit or vehicle signature.
            // DescriptionMatchRequired = FALSE: any reported crime counts as a match.
            bool boloSignatureMatch = false;
            if (DescriptionMatchRequired)
            {
                try { boloSignatureMatch = PlayerStillMatchesAnyBolo(); }
                catch { }
            }
            else
            {
                // In this mode the match always equals anyReported. The true-to-false follow-up
                // below can then never fire, because it needs both anyReported and a broken match.
                boloSignatureMatch = anyReported;
            }

            // Throttled HUD line for the newest BOLO.
            try
            {
                int hudNow = Environment.TickCount;
                if (anyReported && activeBolos.Count > 0 && (lastBoloHudShownAt == 0 || (hudNow - lastBoloHudShownAt) >= BOLO_HUD_INTERVAL_MS))
                {
                    lastBoloHudShownAt = hudNow;
                    Bolo latest = activeBolos[activeBolos.Count - 1];
                    string status = boloSignatureMatch ? "~r~ACTIVE~s~" : "~g~LOST TRACK~s~";
                    UI.ShowSubtitle("Dispatch BOLO " + status + ": " + latest.Description, 3500);
                }
            }
            catch { }

            // ---- Frame-to-frame transition detection ----
            // TRUE match → FALSE match transition = player just changed up.
            // Queue the LSPD follow-up once per episode.
            try
            {
                // Only a transition counts. A player who already mismatched when the report
                // arrived never matched on a prior tick, so no follow-up is queued.
                if (anyReported && lastFrameBoloMatched && !boloSignatureMatch
                    && !followupQueuedForCurrentReport)
                {
                    followupQueuedForCurrentReport = true;
                    // Match just broke -> cops lose visual on the suspect.
                    try { OtbPoliceKnowledge.LoseVisual("BOLO mismatch"); }
                    catch { }
                    // Pick the first reported crime scene from activeCrimes.
                    CrimeEvent freshest = null;
                    foreach (var c in activeCrimes)
                    {
                        // Takes the first reported crime in list order, which is the oldest still
                        // queued, not necessarily the newest.
                        if (c != null && c.Reported) { freshest = c; break; }
                    }
                    if (freshest != null)
                    {
                        string areaLabel = "";
                        try
                        {
                            areaLabel = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(freshest.ScenePos) ?? "";
                        }
                        catch { }

                        string incidentType;
                        switch (freshest.Kind)
                        {
                            case CrimeKind.CivilianKill:      incidentType = "homicide"; break;
                            case CrimeKind.GangMemberKill:    incidentType = "shooting"; break;
                            case CrimeKind.GunshotInArea:     incidentType = "shots-fired call"; break;
                            case CrimeKind.VehicularHomicide: incidentType = "vehicular homicide"; break;
                            case CrimeKind.Assault:           incidentType = "assault"; break;
                            case CrimeKind.AssaultGang:       incidentType = "gang altercation"; break;
                            default:                          incidentType = "disturbance"; break;
                        }

                        try
                        {
                            OtbLspdFollowup.QueueFollowup(freshest.ScenePos, areaLabel, incidentType,
                                                          freshest.Severity, "Mission Row");
                        }
                        catch { }
                    }
                }
                // No report left on file → allow the follow-up to fire again next time.
                if (!anyReported && followupQueuedForCurrentReport)
                {
                    followupQueuedForCurrentReport = false;
                }
                // Updated every tick, including ticks with no report.
                lastFrameBoloMatched = boloSignatureMatch;
            }
            catch { }

            // With a report on file and the player matching, the native wanted level is left
            // alone.
            if (anyReported && boloSignatureMatch) return;  // let cops respond normally

            // Skip while crimes are still pending.
            if (activeCrimes != null && activeCrimes.Count > 0) return;

            // Throttle cleanup to ~250ms so native calls aren't made every tick.
            try
            {
                int _now = Environment.TickCount;
                // Real-time throttle of 250 ms, separate from the scan timer.
                if (lastWantedCleanupAt != 0 && (_now - lastWantedCleanupAt) < 250) return;
                lastWantedCleanupAt = _now;
                int level = 0;
                try { level = Game.Player.WantedLevel; }
                catch { }
                if (level > 0)
                {
                    Game.Player.WantedLevel = 0;
                    try { Function.Call(unchecked((Hash)(-2258605908370141841L)), Game.Player, false); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Declared after use. Static fields start at 0 regardless of where they appear in the
        /// class.
        /// </summary>
        private static int lastWantedCleanupAt = 0;
    }
}
