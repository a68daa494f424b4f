/*
 * Tracks witnesses filming the player. Each gets a random deadline in game time, with an on-map
 * blip where one can be added. TrackRecordingWitness queues a Pending entry. OnTick, throttled to
 * one pass per three seconds of real time, drops the entry with no post if the witness no longer
 * exists or is dead. Otherwise, once the deadline passes, it posts a clip line to the Twitter
 * feed. Either way the blip is removed and the entry leaves the list.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Cell-phone video recorder.
    ///
    /// A witness who films the player gets a red blip and a timer of 30–180s.
    /// If the witness is killed or gone before the timer runs out, the video is
    /// cancelled; otherwise a clip is posted to the feed.
    ///
    /// Polls every 3s instead of every tick — entity lookups are real cost in a
    /// single-frame budget, and a few seconds of delay is invisible to the
    /// player anyway.
    /// </summary>
    internal static class OtbViralRecorder
    {
        /// <summary>
        /// Checked by both TrackRecordingWitness and OnTick; turning it off stops new tracking and
        /// freezes existing entries.
        /// </summary>
        public static bool Enabled = true;
        private const int TICK_INTERVAL_MS = 3000;

        /// <summary>
        /// The queue shared by TrackRecordingWitness and OnTick; entries leave it only inside
        /// OnTick.
        /// </summary>
        private static readonly List<Pending> _pending = new List<Pending>();
        private static int _lastTickAtMs = 0;
        private static readonly Random rng = new Random();

        private sealed class Pending
        {
            public string IncidentId;
            public int WitnessHandle;
            /// <summary>
            /// Measured against Game.GameTime, unlike the poll throttle, which uses
            /// Environment.TickCount.
            /// </summary>
            public int PostAtGameTime;
            public bool Posted;
            public int BlipHandle;          // 0 if none
            public Vector3 ScenePos;
            public string ZoneLabel;        // cached at append time so the post line doesn't re-query
        }

        /// <summary>
        /// Silently does nothing while disabled; every failure is caught and logged, so callers
        /// never see an exception.
        /// </summary>
        public static void TrackRecordingWitness(string incidentId, int witnessHandle, Vector3 scenePos)
        {
            if (!Enabled) return;
            try
            {
                // rng.Next(150) yields 0–149, so ttl is 30–179 seconds; e.g. 70 gives ttl 100 and
                // a post 100000 ms of game time from now.
                int ttl = 30 + rng.Next(150);
                int postAt = Game.GameTime + ttl * 1000;
                var p = new Pending
                {
                    IncidentId = incidentId,
                    WitnessHandle = witnessHandle,
                    PostAtGameTime = postAt,
                    Posted = false,
                    ScenePos = scenePos,
                };
                // If the lookup throws, ZoneLabel stays null and the posted line will show an
                // empty place name.
                try { p.ZoneLabel = Compat.WorldCompat.GetZoneNameLabel(scenePos) ?? "the block"; }
                catch { }
                // Try to drop a red on-map blip on the recorder.
                try
                {
                    // The blip is optional; if the handle is not a live ped, BlipHandle stays 0
                    // and RemoveBlip later skips it.
                    Ped wp = Entity.FromHandle(witnessHandle) as Ped;
                    if (wp != null && wp.Exists())
                    {
                        Blip b = wp.AddBlip();
                        if (b != null)
                        {
                            try { b.Color = BlipColor.Red; } catch { }
                            try { b.Sprite = BlipSprite.Standard; } catch { }
                            try { b.IsShortRange = true; } catch { }
                            try { p.BlipHandle = b.Handle; } catch { }
                        }
                    }
                } catch { }
                _pending.Add(p);
                try { UI.Notify("~r~Witness recording you~s~ — KO them in " + ttl + "s or it goes viral."); } catch { }
                try { OtbCrashTrail.Log("ViralRecorder.tracked", "inc=" + incidentId + " witness=" + witnessHandle + " postIn=" + ttl + "s"); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("ViralRecorder.track.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Meant to run every frame; the throttle makes most calls return at once.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // A zero stamp means no pass has run yet, so the first call always proceeds.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = now;
            try
            {
                int gNow = Game.GameTime;
                // Iterating backward lets RemoveAt drop the current entry without skipping the
                // next one.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    var p = _pending[i];
                    if (p == null) { _pending.RemoveAt(i); continue; }
                    if (p.Posted) { _pending.RemoveAt(i); continue; }

                    // Resolution check — witness dead or despawned cancels the
                    // video silently.
                    bool resolved = true;
                    try
                    {
                        Ped wp = Entity.FromHandle(p.WitnessHandle) as Ped;
                        if (wp != null && wp.Exists() && !wp.IsDead)
                        {
                            // This branch is entered only when the ped is alive, so resolved
                            // becomes false; only a living, existing witness keeps the entry
                            // pending.
                            resolved = wp.IsDead; // dead = video cancel. living but down stays
                        }
                        else resolved = true; // gone doesn't post a video
                    } catch { resolved = true; }

                    if (resolved)
                    {
                        // Clear HasViralVideo on the profile so dialog/arrest doesn't
                        // counter with "your face's already viral".
                        ClearViralOnProfile(p.IncidentId);
                        RemoveBlip(p.BlipHandle);
                        try { UI.Notify("~g~Witness silenced.~s~ The video never went up."); } catch { }
                        try { OtbCrashTrail.Log("ViralRecorder.witnessSilenced", "inc=" + p.IncidentId); } catch { }
                        _pending.RemoveAt(i);
                        continue;
                    }

                    // Posting and removal happen in the same pass, so the Posted check above
                    // catches entries only if one were left marked.
                    if (gNow >= p.PostAtGameTime)
                    {
                        PostVideoToFeed(p);
                        p.Posted = true;
                        RemoveBlip(p.BlipHandle);
                        _pending.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("ViralRecorder.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Builds a random poster handle and message and sends them to the feed and persona voice;
        /// any failure is logged and the entry is still treated as posted.
        /// </summary>
        private static void PostVideoToFeed(Pending p)
        {
            try
            {
                // Handle look: @hood_eyes, @ls_clipper, @viral_lsv. Variant on
                // numeric suffix so two clips don't share a handle.
                string[] pool = { "@hood_eyes", "@ls_clipper", "@viral_lsv", "@onthebloc", "@los_santos_post" };
                string baseHandle = pool[rng.Next(pool.Length)];
                // rng.Next(100, 999) gives 100–998; e.g. "@ls_clipper" becomes "@ls_clipper_412".
                string h = baseHandle + "_" + rng.Next(100, 999);
                // Continuing the example, "@ls_clipper_412" displays as "ls clipper 412".
                string displayName = h.TrimStart('@').Replace("_", " ");
                // Falls back to a fixed handle when the feed has no player handle.
                string scumHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string[] lines =
                {
                    "yo this nigga " + scumHandle + " just hit a lick at " + p.ZoneLabel + ". got the whole thing on video 🎥",
                    "VIRAL: " + scumHandle + " caught on cam at " + p.ZoneLabel + " — opps about to be lookin for him",
                    "somebody just dropped one in " + p.ZoneLabel + " and I got it on my phone. wild out here.",
                    p.ZoneLabel + " shooting — caught it on my IG live. RIP.",
                    "AINT NO WAY " + scumHandle + " did this at " + p.ZoneLabel + " in broad daylight 😭"
                };
                string text = lines[rng.Next(lines.Length)];
                // The same handle and text go to the persona voice next, so both stay consistent
                // for this clip.
                try { OtbTwitterFeed.Post(h, displayName, text, "Civilian", "", "", false, false, "", null, false, false); } catch { }
                try { OtbPersonaVoice.RecordTweet(h, text); } catch { }
                try { UI.Notify("~r~Video went viral~s~ — your face is on the timeline. Description sticks even if you change clothes."); } catch { }
                try { OtbCrashTrail.Log("ViralRecorder.posted", "inc=" + p.IncidentId + " handle=" + h); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("ViralRecorder.post.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Only the first profile whose IncidentId matches exactly, case-sensitive, is cleared;
        /// later matches are left as they are.
        /// </summary>
        private static void ClearViralOnProfile(string incidentId)
        {
            try
            {
                foreach (var p in OtbSuspectProfile.All)
                {
                    if (p != null && p.IncidentId == incidentId)
                    {
                        p.HasViralVideo = false;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A handle of 0 means no blip was created, so nothing is deleted.
        /// </summary>
        private static void RemoveBlip(int blipHandle)
        {
            try
            {
                if (blipHandle != 0)
                {
                    // Rewraps the stored handle and deletes only if the game still has that blip.
                    Blip b = new Blip(blipHandle);
                    if (b.Exists()) b.Delete();
                }
            } catch { }
        }
    }
}
