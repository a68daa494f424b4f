using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// WITNESS REPORT — pedestrians who saw the player's crime are tracked and
    /// report it after a short randomized delay (20–45s).
    ///
    /// Flow: TrackWitness → the witness gets a map blip and flees instead of
    /// standing next to the crime → once the delay runs out they "report" and
    /// the incident counts as described.
    ///
    /// KILL THE WITNESS = KILL THE EVIDENCE:
    ///   - kill/incapacitate a pending witness → silenced (logged)
    ///   - once EVERY witness of an incident is silenced and nobody filed a
    ///     description, the suspect profile spawned by that incident goes inactive
    ///   - if ANY witness already reported, the incident stands (can't un-report)
    /// </summary>
    internal static class OtbWitnessReport
    {
        public static bool Enabled = true;
        private static readonly List<Pending> _pending = new List<Pending>();
        /// <summary>One tally per witnessed crime incident: how many witnesses
        /// spawned, how many were silenced (killed/incapacitated) before they
        /// reported. Drives the evidence cancellation.</summary>
        private static readonly Dictionary<string, Tally> _tallies = new Dictionary<string, Tally>();
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// Witness checks run at most once per 3000 ms of wall clock, so every timing below has up
        /// to 3 s of granularity.
        /// </summary>
        private const int TICK_INTERVAL_MS = 3000;
        private static readonly Random rng = new Random();

        private sealed class Pending
        {
            public string IncidentId;
            public int WitnessHandle;
            public int ReportAtGameTime;   // GameTime ms
            public int BlipHandle;
            public Vector3 ScenePos;
            /// <summary>
            /// 0 means not ragdolling; it is set on the first tick a ragdoll is seen and reset on
            /// any tick without one.
            /// </summary>
            public int RagdollSinceMs;     // start of a continuous ragdoll, so a transient IsRagdoll spike is debounced
        }

        private sealed class Tally
        {
            public int Total;          // witnesses spawned for the incident
            public int Silenced;       // killed / incapacitated before reporting
            public bool AnyReported;   // at least one witness made it in
        }

        public static void TrackWitness(string incidentId, int witnessHandle, Vector3 scenePos)
        {
            if (!Enabled) return;
            try
            {
                // Next(26) returns 0..25, so the delay is 20..45 s inclusive.
                int delaySec = 20 + rng.Next(26); // 20–45s
                var p = new Pending
                {
                    IncidentId = incidentId,
                    WitnessHandle = witnessHandle,
                    ReportAtGameTime = Game.GameTime + delaySec * 1000,
                    ScenePos = scenePos
                };

                // Add a map blip on the witness so the player can see who saw
                // and target them to silence them.
                try
                {
                    var w = (Ped)GTA.Entity.FromHandle(witnessHandle);
                    if (w != null && w.Exists() && !w.IsDead)
                    {
                        var blip = w.AddBlip();
                        if (blip != null)
                        {
                            try { blip.Color = BlipColor.Yellow; } catch { }
                            try { blip.Sprite = BlipSprite.Standard; } catch { }
                            try { blip.IsShortRange = true; } catch { }
                            try { p.BlipHandle = blip.Handle; } catch { }
                        }
                        // Tell them to leg it so they don't just stand there next to the crime.
                        try
                        {
                            var player = Game.Player.Character;
                            // The flee lasts 8 s longer than the report delay, e.g. 20 s delay
                            // gives a 28 000 ms flee, so the witness is still running when the
                            // report falls due.
                            Function.Call(Hash.TASK_SMART_FLEE_PED, w, player, 120.0f, (delaySec + 8) * 1000, false, false);
                        }
                        catch { }
                    }
                }
                catch { }

                // Register the witness against the incident so silencing every
                // witness before any reports can cancel the evidence.
                try
                {
                    Tally t;
                    // Total counts every tracked witness even if the ped was missing or dead at
                    // tracking time; such an entry later resolves as silenced on the next tick.
                    if (!_tallies.TryGetValue(incidentId, out t)) { t = new Tally(); _tallies[incidentId] = t; }
                    t.Total++;
                }
                catch { }

                _pending.Add(p);
                try { UI.Notify("~o~Witness!~s~ They saw it and are running to report you — silence them before they do."); } catch { }
                try { OtbCrashTrail.Log("WitnessReport.tracked", "inc=" + incidentId + " w=" + witnessHandle + " reportIn=" + delaySec + "s"); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("WitnessReport.track.ex", ex.Message); } catch { } }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            // Uses Environment.TickCount for the throttle but Game.GameTime for report deadlines,
            // so pausing the game does not advance report timers.
            int now = Environment.TickCount;
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = now;

            try
            {
                int currGt = Game.GameTime;
                // Iterates backwards so RemoveAt(i) does not shift entries that are still to be
                // visited.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    var p = _pending[i];
                    if (p == null) { _pending.RemoveAt(i); continue; }

                    // If the witness was killed / incapacitated, the pending report dies.
                    Ped w = null;
                    bool exists = false, dead = false, ragdoll = false;
                    try
                    {
                        w = (Ped)GTA.Entity.FromHandle(p.WitnessHandle);
                        exists = (w != null) && w.Exists();
                        if (exists)
                        {
                            dead = w.IsDead;
                            try { ragdoll = w.IsRagdoll; } catch { }
                        }
                    }
                    catch { exists = false; }   // entity gone
                    // Dead, sustained ragdoll, or low health → silenced before they could phone it in.
                    bool lowHealth = false;
                    if (exists && !dead)
                    {
                        if (ragdoll)
                        {
                            // Sustained-ragdoll debounce: require continuous ragdoll for
                            // TICK_INTERVAL_MS before treating it as a real knockdown.
                            if (p.RagdollSinceMs == 0) p.RagdollSinceMs = now;
                            // A ragdoll counts only if it was seen on two throttled ticks at least
                            // 3000 ms apart; a ragdoll seen on just one tick is ignored.
                            if (now - p.RagdollSinceMs >= TICK_INTERVAL_MS) lowHealth = true;
                        }
                        else p.RagdollSinceMs = 0;
                        // Health at or below 102 is treated as a knockdown even without death or
                        // ragdoll.
                        try { if (w.Health <= 102) lowHealth = true; } catch { }
                    }
                    // Silencing is checked before the deadline, so a witness downed after the
                    // delay has expired still counts as silenced, not reported.
                    if (dead || lowHealth)
                    {
                        RemoveBlip(p.BlipHandle);
                        OnWitnessSilenced(p.IncidentId);
                        try { UI.Notify("~g~Witness silenced.~s~"); } catch { }
                        try { OtbCrashTrail.Log("WitnessReport.silenced", "inc=" + p.IncidentId); } catch { }
                        _pending.RemoveAt(i);
                        continue;
                    }

                    // Report once the delay has run out, or when the witness is gone.
                    if (exists && currGt < p.ReportAtGameTime)
                    {
                        continue; // not due yet, keep waiting
                    }

                    RemoveBlip(p.BlipHandle);
                    OnWitnessReported(p.IncidentId);
                    _pending.RemoveAt(i);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("WitnessReport.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>A witness was downed before filing — only cancel the
        /// evidence once EVERY witness for the incident is silenced before
        /// anyone reported.</summary>
        private static void OnWitnessSilenced(string incidentId)
        {
            try
            {
                Tally t;
                // Incidents already cancelled were removed from _tallies, so silencing further
                // witnesses for them does nothing.
                if (!_tallies.TryGetValue(incidentId, out t)) return;
                t.Silenced++;
                // Once any witness has reported the tally stays in place but can never cancel;
                // with Total 3, cancellation needs 3 silenced and none reported.
                if (!t.AnyReported && t.Silenced >= t.Total) {
                    CancelIncidentEvidence(incidentId);
                    _tallies.Remove(incidentId);
                }
            }
            catch { }
        }

        private static void OnWitnessReported(string incidentId)
        {
            try
            {
                Tally t;
                if (_tallies.TryGetValue(incidentId, out t)) t.AnyReported = true;
            }
            catch { }
        }

        /// <summary>Every witness silenced, no description: deactivate the
        /// suspect profile the incident spawned.</summary>
        private static void CancelIncidentEvidence(string incidentId)
        {
            try
            {
                var snapshot = OtbSuspectProfile.All;
                foreach (var p in snapshot)
                {
                    if (p != null && p.IncidentId == incidentId)
                    {
                        try { p.Active = false; } catch { }
                        try { p.DeactivatedReason = "witness_silenced"; } catch { }
                        try { p.HasViralVideo = false; } catch { }
                        try { UI.Notify("~g~No witnesses left.~s~ Nobody filed a description — they've got nothing on you."); } catch { }
                        try { OtbCrashTrail.Log("WitnessReport.evidenceCancelled", "inc=" + incidentId); } catch { }
                        // Only the first matching suspect profile for the incident is deactivated.
                        return;
                    }
                }
            }
            catch { }
        }

        private static void RemoveBlip(int blipHandle)
        {
            try
            {
                if (blipHandle != 0)
                {
                    // Handle 0 marks a witness that never got a blip.
                    var b = new Blip(blipHandle);
                    if (b.Exists()) b.Delete();
                }
            }
            catch { }
        }

        // Hard-clear all witness state — pending reports, blips and tallies.
        public static void Wipe()
        {
            try
            {
                for (int i = 0; i < _pending.Count; i++)
                {
                    try { RemoveBlip(_pending[i].BlipHandle); } catch { }
                }
                _pending.Clear();
                _tallies.Clear();
                // Resetting the throttle stamp lets the next OnTick run its checks immediately.
                _lastTickAtMs = 0;
            }
            catch { }
        }
    }
}
