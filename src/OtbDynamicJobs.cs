/*
 * Keeps an in-memory list of jobs that NPCs offer the player and moves each one from Offered to
 * Accepted, then to Completed or Failed. OfferJob sorts the description into a kind, picks a
 * target point and appends the job. AcceptJob marks it Accepted and puts a yellow map blip on the
 * target. OnTick, called repeatedly, expires jobs that are past their deadline and completes
 * accepted ones once the player stands near the target. Completing pays the reward and raises the
 * offerer's reputation, while failing lowers it. ToXml and FromXml save and restore the open jobs
 * along with the id counter, so ids keep increasing across loads.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Native;
using GTA.Math;

namespace RaldaLia
{
    internal static class OtbDynamicJobs
    {
        /// <summary>
        /// OfferJob and OnTick check this flag. When it is false, no new offers are made and no
        /// expiry or completion runs, but AcceptJob still works on existing offers.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Minimum real time in milliseconds between two full passes of OnTick; calls in between
        /// return at once.
        /// </summary>
        private const int TICK_INTERVAL_MS = 4000;
        /// <summary>
        /// Distance in world units under which the player counts as having reached an accepted
        /// job's target.
        /// </summary>
        private const float COMPLETION_RADIUS = 6f;
        /// <summary>
        /// Minutes from the offer until the job expires. Accepting the job does not extend this
        /// deadline.
        /// </summary>
        private const int DEFAULT_EXPIRY_MIN = 30;

        public enum JobKind { Delivery, Pickup, Surveil, Collect, Eliminate, Generic }
        public enum JobState { Offered, Accepted, Completed, Failed }

        /// <summary>
        /// One job record. Its fields are public and the methods below change them in place.
        /// </summary>
        internal sealed class Job
        {
            public string Id;
            public string OffererFingerprint;
            public string OffererName;
            public string Description;
            public int Reward;
            public JobKind Kind;
            public JobState State;
            /// <summary>
            /// Vector3.Zero means no target was resolved. Such a job gets no blip and cannot
            /// complete; it can only expire.
            /// </summary>
            public Vector3 TargetPos;
            public string TargetZone;
            public int AcceptedAtGameTime; // 0 if not yet accepted
            /// <summary>
            /// Deadline in game-clock milliseconds, compared against Game.GameTime in OnTick.
            /// </summary>
            public int ExpiresAtGameTime;
            /// <summary>
            /// Set only in AcceptJob and deleted on completion or failure. ToXml does not save it.
            /// </summary>
            public Blip BlipObj;
        }

        /// <summary>
        /// Jobs in the order they were added. Completed jobs stay here until the next FromXml,
        /// while OnTick removes expired offers and failed jobs.
        /// </summary>
        private static readonly List<Job> active = new List<Job>();
        /// <summary>
        /// Source of job ids. ToXml saves it so that restored ids and new ids do not collide.
        /// </summary>
        private static int nextId = 1;
        /// <summary>
        /// Environment.TickCount of the last full tick. A value of 0 lets the first call run at
        /// once.
        /// </summary>
        private static int lastTickAtMs = 0;

        // Register a new job. Returns the job id (or null on failure).
        // - offerer      = the NPC who is offering the job
        // - description  = short human text of what to do
        // - reward       = dollar payout on completion
        // - targetZone   = optional zone/area name (for resolving a target position)
        // - targetPedDescription = optional description of a target ped (currently unused)
        public static string OfferJob(Ped offerer, string description, int reward, string targetZone, string targetPedDescription)
        {
            if (!Enabled) return null;
            try
            {
                if (offerer == null || string.IsNullOrWhiteSpace(description)) return null;
                // The offerer's fingerprint and name fall back to "anon" and "Someone" when no
                // record comes back.
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(offerer);
                string fp = rec?.Fingerprint ?? "anon";
                string nm = rec?.AssignedName ?? "Someone";

                JobKind kind = ClassifyJob(description);
                // The offerer is passed as the fallback, so an empty or unknown zone still yields
                // a point near them.
                Vector3 target = ResolveTargetPos(targetZone, offerer);

                // Ids look like J1, J2 and so on.
                string id = "J" + (nextId++);
                // The stored reward is raised to at least 50, so an offer of 20 is stored as 50.
                // The deadline is set DEFAULT_EXPIRY_MIN minutes of game time ahead.
                Job j = new Job
                {
                    Id = id,
                    OffererFingerprint = fp,
                    OffererName = nm,
                    Description = description.Trim(),
                    Reward = Math.Max(50, reward),
                    Kind = kind,
                    State = JobState.Offered,
                    TargetPos = target,
                    TargetZone = targetZone ?? "",
                    ExpiresAtGameTime = Game.GameTime + DEFAULT_EXPIRY_MIN * 60 * 1000
                };
                active.Add(j);

                // The notification and the log call are wrapped separately, so a UI or logging
                // failure cannot undo the job that was already added.
                try { UI.Notify("~b~Job offer~s~ from " + nm + ": " + description + " ($" + reward + ")."); } catch { }
                try { OtbCrashTrail.Log("Jobs.offer", id + " kind=" + kind + " reward=" + reward); } catch { }
                return id;
            }
            catch (Exception ex)
            {
                // Only code before active.Add can throw out to here, so a null result means no job
                // was stored.
                try { OtbCrashTrail.Log("Jobs.offer.ex", ex.Message); } catch { }
                return null;
            }
        }

        // Mark an offered job as accepted (player agrees). Spawns a minimal waypoint blip.
        public static bool AcceptJob(string id)
        {
            try
            {
                Job j = FindJob(id);
                if (j == null) return false;
                // Only an Offered job can be accepted. A second accept, or one on a completed or
                // failed job, returns false.
                if (j.State != JobState.Offered) return false;
                j.State = JobState.Accepted;
                j.AcceptedAtGameTime = Game.GameTime;

                // Drop a blip so the player knows where to go.
                try
                {
                    if (j.TargetPos != Vector3.Zero)
                    {
                        Blip b = World.CreateBlip(j.TargetPos);
                        b.Color = BlipColor.Yellow;
                        // Passing false keeps the blip on the minimap at any distance rather than
                        // only when nearby.
                        try { Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, b, false); } catch { }
                        try
                        {
                            // These three text-command calls must run in this order to give the
                            // blip its display name, "Job: " plus the offerer's name.
                            Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING");
                            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "Job: " + j.OffererName);
                            Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, b);
                        }
                        catch { }
                        // The blip is stored even if naming it failed, so Complete or Fail can
                        // still delete it.
                        j.BlipObj = b;
                    }
                }
                catch { }

                try { UI.Notify("~g~Job accepted~s~: " + j.Description + " — head to the waypoint."); } catch { }
                return true;
            }
            catch { return false; }
        }

        // Returns the most recently offered job that the player hasn't accepted yet.
        public static Job MostRecentOffered()
        {
            // Jobs are appended, so scanning from the end finds the newest Offered job first.
            // Returns null when no job is still offered.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                Job j = active[i];
                if (j != null && j.State == JobState.Offered) return j;
            }
            return null;
        }

        // Per-frame tick. Checks completion (player within radius of target while Accepted) and
        // expires stale offered jobs.
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Throttles on real time rather than game time. For example, with the last tick at
                // 10000 and now at 12500, 2500 is below 4000, so the call returns.
                if (lastTickAtMs != 0 && (now - lastTickAtMs) < TICK_INTERVAL_MS) return;
                lastTickAtMs = now;

                Ped pp = null;
                // If the player is unavailable, pp stays null and the completion checks are
                // skipped, but expiry still runs.
                try { pp = LSL.player != null ? LSL.player.Character : null; } catch { }
                Vector3 pos = Vector3.Zero;
                try { if (pp != null) pos = pp.Position; } catch { }

                int gameNow = Game.GameTime;
                // Iterates backwards so that RemoveAt(i) does not shift entries that have not been
                // visited yet.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    Job j = active[i];
                    if (j == null) { active.RemoveAt(i); continue; }

                    // Expiry is checked before completion, so an accepted job past its deadline
                    // fails even if the player is on the target in the same pass.
                    if (gameNow > j.ExpiresAtGameTime && j.State != JobState.Completed)
                    {
                        // Accepted jobs are failed and kept in the list. Any other non-completed
                        // job, whether Offered or already Failed, is removed, so a failed job
                        // drops out on the next pass.
                        if (j.State == JobState.Accepted) Fail(j, "timed out");
                        else { try { OtbCrashTrail.Log("Jobs.expired_offered", j.Id); } catch { } active.RemoveAt(i); }
                        continue;
                    }

                    if (j.State == JobState.Accepted && pp != null && j.TargetPos != Vector3.Zero)
                    {
                        // Full 3D distance, so a difference in height counts toward the radius.
                        float d = pos.DistanceTo(j.TargetPos);
                        if (d < COMPLETION_RADIUS)
                        {
                            Complete(j);
                        }
                    }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Jobs.tick.ex", ex.Message); } catch { } }
        }

        private static void Complete(Job job)
        {
            try
            {
                // The state is set first, so the job counts as Completed even if payment or the
                // notification throws.
                job.State = JobState.Completed;
                // Pay player.
                try
                {
                    Ped pp = LSL.player != null ? LSL.player.Character : null;
                    // Money is added to Game.Player, but only when LSL.player has a character.
                    if (pp != null) Game.Player.Money = Game.Player.Money + job.Reward;
                }
                catch { }
                try { UI.Notify("~g~Job complete~s~: " + job.Description + " (+$" + job.Reward + ")"); } catch { }
                try { OtbCrashTrail.Danger("Jobs.complete", job.Id + " reward=" + job.Reward); } catch { }
                // Clean up blip; offerer rep goes up.
                try
                {
                    // Clearing BlipObj after the delete keeps a later call from deleting it again.
                    if (job.BlipObj != null) { try { job.BlipObj.Delete(); } catch { } job.BlipObj = null; }
                }
                catch { }
                try
                {
                    if (!string.IsNullOrEmpty(job.OffererFingerprint))
                    {
                        // Only the first record with a matching fingerprint changes. Reputation
                        // rises by 8 and is capped at 100, so 95 becomes 100.
                        foreach (OtbCore.NpcRecord r in OtbCore.AllNpcRecords())
                        {
                            if (r != null && r.Fingerprint == job.OffererFingerprint)
                            {
                                r.RepWithMe = Math.Min(100, r.RepWithMe + 8);
                                break;
                            }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Works like Complete but without payment. Reputation falls by 6 and is floored at -100,
        /// so -97 becomes -100.
        /// </summary>
        private static void Fail(Job job, string reason)
        {
            try
            {
                job.State = JobState.Failed;
                try { UI.Notify("~r~Job failed~s~: " + job.Description + " (" + reason + ")"); } catch { }
                try { OtbCrashTrail.Log("Jobs.fail", job.Id + " " + reason); } catch { }
                try
                {
                    if (job.BlipObj != null) { try { job.BlipObj.Delete(); } catch { } job.BlipObj = null; }
                }
                catch { }
                try
                {
                    if (!string.IsNullOrEmpty(job.OffererFingerprint))
                    {
                        foreach (OtbCore.NpcRecord r in OtbCore.AllNpcRecords())
                        {
                            if (r != null && r.Fingerprint == job.OffererFingerprint)
                            {
                                r.RepWithMe = Math.Max(-100, r.RepWithMe - 6);
                                break;
                            }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        private static Job FindJob(string id)
        {
            // A null or empty id returns null without scanning. If ids repeat, such as several
            // "J?" from FromXml, the first match wins.
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                foreach (Job j in active) if (j != null && j.Id == id) return j;
            }
            catch { }
            return null;
        }

        private static JobKind ClassifyJob(string desc)
        {
            // Matching is by substring, and the first rule that matches wins. For example, "pick
            // up and deliver the package" is classed as Delivery.
            string s = (desc ?? "").ToLowerInvariant();
            if (s.Contains("deliver") || s.Contains("drop off") || s.Contains("drop-off") || s.Contains("drop this")) return JobKind.Delivery;
            if (s.Contains("pick up") || s.Contains("pickup") || s.Contains("grab")) return JobKind.Pickup;
            if (s.Contains("watch") || s.Contains("surveil") || s.Contains("scope")) return JobKind.Surveil;
            if (s.Contains("collect") || s.Contains("debt") || s.Contains("owe me")) return JobKind.Collect;
            if (s.Contains("kill") || s.Contains("hit") || s.Contains("body") || s.Contains("smoke")) return JobKind.Eliminate;
            return JobKind.Generic;
        }

        // Try to resolve a target string like "downtown", "Vinewood", "the docks" to a known
        // landmark Vector3. Falls back to a position near the offerer if nothing matches.
        private static Vector3 ResolveTargetPos(string zoneName, Ped fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(zoneName))
                {
                    // Upper-case substring tests run in a fixed order and the first hit wins. For
                    // example, "Grove Street" gives (70, -1860, 23).
                    string z = zoneName.ToUpperInvariant();
                    if (z.Contains("DAVIS")) return new Vector3(90f, -1950f, 21f);
                    if (z.Contains("CHAMHILL") || z.Contains("CHAMBER")) return new Vector3(-180f, -1582f, 35f);
                    if (z.Contains("STRAW")) return new Vector3(154f, -1750f, 30f);
                    if (z.Contains("GROVE") || z.Contains("FORUM")) return new Vector3(70f, -1860f, 23f);
                    if (z.Contains("VINEWOOD")) return new Vector3(292f, 180f, 104f);
                    if (z.Contains("ROCKFORD")) return new Vector3(-1300f, -440f, 36f);
                    if (z.Contains("VESPUCCI")) return new Vector3(-1370f, -1060f, 6f);
                    if (z.Contains("LITTLE SEOUL") || z.Contains("SEOUL")) return new Vector3(-686f, -870f, 23f);
                    if (z.Contains("MIRROR")) return new Vector3(990f, -160f, 75f);
                    if (z.Contains("DEL PERRO")) return new Vector3(-1670f, -300f, 51f);
                    if (z.Contains("DOCKS") || z.Contains("PORT")) return new Vector3(990f, -2920f, 5f);
                    if (z.Contains("AIRPORT") || z.Contains("LSIA")) return new Vector3(-1031f, -2730f, 13f);
                    if (z.Contains("SANDY") || z.Contains("SANDY SHORES")) return new Vector3(1697f, 3585f, 35f);
                    if (z.Contains("PALETO")) return new Vector3(-380f, 6045f, 31f);
                    if (z.Contains("BEACH")) return new Vector3(-1370f, -1060f, 6f);
                }
            }
            catch { }
            // Fallback: near the offerer.
            try
            {
                // Picks a random direction and a distance of 300 to 600 units from the offerer,
                // keeping the offerer's height; an angle of 0 with a distance of 450 puts the
                // target 450 units along +X. If the offerer's position cannot be read, the result
                // is Vector3.Zero.
                Vector3 here = fallback.Position;
                Random r = new Random();
                double angle = r.NextDouble() * Math.PI * 2.0;
                double dist = 300 + r.NextDouble() * 300;
                return new Vector3(here.X + (float)(Math.Cos(angle) * dist), here.Y + (float)(Math.Sin(angle) * dist), here.Z);
            }
            catch { return Vector3.Zero; }
        }

        // Persistence helpers.
        public static XElement ToXml()
        {
            XElement root = new XElement("DynJobs", new XAttribute("nextId", nextId));
            try
            {
                foreach (Job j in active)
                {
                    if (j == null) continue;
                    // Only Offered and Accepted jobs are written. Kind and state are stored as
                    // integers, so reordering JobKind or JobState changes how saved data is read.
                    if (j.State != JobState.Offered && j.State != JobState.Accepted) continue;
                    root.Add(new XElement("J",
                        new XAttribute("id", j.Id ?? ""),
                        new XAttribute("ofp", j.OffererFingerprint ?? ""),
                        new XAttribute("ofn", j.OffererName ?? ""),
                        new XAttribute("d", j.Description ?? ""),
                        new XAttribute("rw", j.Reward),
                        new XAttribute("k", (int)j.Kind),
                        new XAttribute("s", (int)j.State),
                        new XAttribute("tx", j.TargetPos.X),
                        new XAttribute("ty", j.TargetPos.Y),
                        new XAttribute("tz", j.TargetPos.Z),
                        new XAttribute("z", j.TargetZone ?? ""),
                        new XAttribute("at", j.AcceptedAtGameTime),
                        new XAttribute("ex", j.ExpiresAtGameTime)
                    ));
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(XElement x)
        {
            // The list is cleared before the null check, so FromXml(null) empties it but leaves
            // nextId unchanged.
            active.Clear();
            if (x == null) return;
            try
            {
                // A missing nextId attribute resets the counter to 1.
                nextId = x.Attribute("nextId") != null ? (int?)x.Attribute("nextId") ?? 1 : 1;
                foreach (XElement e in x.Elements("J"))
                {
                    // Missing attributes get defaults: kind Delivery, state Offered, reward 100
                    // (not raised to 50) and a zero position. A malformed number throws into the
                    // catch below, which keeps the jobs read before it.
                    Job j = new Job
                    {
                        Id = (string)e.Attribute("id") ?? "J?",
                        OffererFingerprint = (string)e.Attribute("ofp") ?? "",
                        OffererName = (string)e.Attribute("ofn") ?? "Someone",
                        Description = (string)e.Attribute("d") ?? "",
                        Reward = e.Attribute("rw") != null ? (int?)e.Attribute("rw") ?? 100 : 100,
                        Kind = e.Attribute("k") != null ? (JobKind)((int?)e.Attribute("k") ?? 0) : JobKind.Delivery,
                        State = e.Attribute("s") != null ? (JobState)((int?)e.Attribute("s") ?? 0) : JobState.Offered,
                        TargetPos = new Vector3(
                            e.Attribute("tx") != null ? (float?)e.Attribute("tx") ?? 0f : 0f,
                            e.Attribute("ty") != null ? (float?)e.Attribute("ty") ?? 0f : 0f,
                            e.Attribute("tz") != null ? (float?)e.Attribute("tz") ?? 0f : 0f),
                        TargetZone = (string)e.Attribute("z") ?? "",
                        AcceptedAtGameTime = e.Attribute("at") != null ? (int?)e.Attribute("at") ?? 0 : 0,
                        ExpiresAtGameTime = Math.Min((int?)e.Attribute("ex") ?? int.MaxValue, Game.GameTime + DEFAULT_EXPIRY_MIN * 60 * 1000)
                    };
                    // The deadline above is capped at 30 game minutes from now, and a missing "ex"
                    // attribute yields exactly that. For example, a saved 9,000,000 with now at
                    // 1,000,000 becomes 2,800,000. A restored Accepted job has no blip.
                    active.Add(j);
                }
            }
            catch { }
        }
    }
}
