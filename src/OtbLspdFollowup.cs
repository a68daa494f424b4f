/*
 * Texts the player about past crimes from an LSPD detective after a delay, with no ped spawned.
 * QueueFollowup records a qualifying incident with a game-timer deadline. OnTick, throttled by
 * real time, delivers each record once its deadline passes and then drops it. Delivery creates or
 * reuses one detective phone contact, adds the message, saves the game and shows a notification.
 * ToXml and FromXml carry the pending records across a save, and FromXml replaces the whole list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using LSL = RaldaLia.LSL;

namespace RaldaLia
{
    /// <summary>
    /// LSPD DETECTIVE FOLLOWUP SYSTEM.
    ///
    /// After a qualifying incident, a random LSPD detective texts the
    /// player 120-240 seconds later on the game timer: "We had a [crime
    /// description] in [zone] last week. Just need a few minutes. Come by
    /// the precinct." Once per queued incident.
    ///
    /// Pure text only — NO walk-up, NO ped spawned near the player.
    /// </summary>
    internal static class OtbLspdFollowup
    {
        public static bool Enabled = true;

        internal sealed class PendingFollowup
        {
            public Vector3 ScenePos;
            public string  ZoneLabel;
            public string  CrimeDescription;
            public int     Severity;
            /// <summary>
            /// Compared against Game.GameTime, not Environment.TickCount, so real time spent paused
            /// or loading does not count toward delivery.
            /// </summary>
            public int     FireAtGameTime;   // GTA Game.GameTime ms at which to deliver
            public string  DetectiveName;
            public string  PrecinctName;
        }

        private static readonly List<PendingFollowup> pending = new List<PendingFollowup>();

        /// <summary>
        /// Starts one full interval in the past so the very first OnTick passes the throttle at
        /// once; unchecked keeps this from failing when TickCount is near int.MinValue.
        /// </summary>
        private static int lastTickAtMs = unchecked(Environment.TickCount - TICK_INTERVAL_MS);

        private static readonly string[] DetectiveNames = new[] {
            "Det. Morrison", "Det. Reyes", "Det. Park",
            "Det. Coleman", "Det. Banks", "Det. McAllister",
            "Det. Patel", "Det. Diaz"
        };

        /// <summary>
        /// Schedules ONE followup per call. Incidents near an already
        /// pending followup are skipped.
        /// </summary>
        public static void QueueFollowup(Vector3 scenePos, string zoneLabel,
                                         string crimeDescription, int severity, string precinctName)
        {
            if (!Enabled) return;
            try
            {
                // Severity threshold — only meaningful crimes warrant real follow-ups.
                if (severity < 3) return;

                foreach (var f in pending)
                {
                    // An incident within 80 m of any pending scene is dropped entirely rather than
                    // merged, so only the earlier record's text is sent.
                    if (f != null && f.ScenePos.DistanceTo(scenePos) < 80f) return; // dedupe near-duplicates
                }

                var rng = new Random();
                var p = new PendingFollowup
                {
                    ScenePos = scenePos,
                    ZoneLabel = zoneLabel ?? "",
                    CrimeDescription = crimeDescription ?? "an incident",
                    Severity = severity,
                    FireAtGameTime = GTA.Game.GameTime + 120000 + rng.Next(0, 120000),
                    DetectiveName = DetectiveNames[rng.Next(0, DetectiveNames.Length)],
                    PrecinctName = precinctName ?? "the precinct"
                };
                pending.Add(p);
                try { OtbCrashTrail.Log("LspdFollowup.queued", "sev=" + severity + " zone=" + (zoneLabel ?? "?")); } catch { }
            }
            catch { }
        }

        private const int TICK_INTERVAL_MS = 5000;

        /// <summary>
        /// Every detective shares this one contact key, so all followups land in the same phone
        /// thread whatever detective name they carry.
        /// </summary>
        private const string LspdFingerprint = "system_lspd_detective_001";

        public static void OnTick()
        {
            if (!Enabled) return;
            // Throttle to TICK_INTERVAL_MS of real time; the delivery gate
            // below uses the game timer.
            int now = Environment.TickCount;
            // Int subtraction wraps, so the 5000 ms gap stays correct when TickCount rolls over.
            if (now - lastTickAtMs < TICK_INTERVAL_MS) return;
            lastTickAtMs = now;
            try
            {
                int gameNow = GTA.Game.GameTime;
                // Walks backward so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var f = pending[i];
                    if (f == null) { pending.RemoveAt(i); continue; }
                    if (gameNow < f.FireAtGameTime) continue;
                    // The record is removed even if sending throws, because FireFollowupText
                    // catches its own errors; each followup is attempted once.
                    FireFollowupText(f);
                    pending.RemoveAt(i);
                }
            }
            catch { }
        }

        private static void FireFollowupText(PendingFollowup p)
        {
            try
            {
                EnsureLspdContact(p.DetectiveName, p.PrecinctName);
                var loc = string.IsNullOrEmpty(p.ZoneLabel) ? "the area" : p.ZoneLabel;
                var body = p.DetectiveName + " here, " + p.PrecinctName + ". We had " +
                    "a " + p.CrimeDescription + " in " + loc +
                    " last week. Just need a few minutes of your time. " +
                    "Come by the precinct at your convenience.";
                // The boolean false passed to AddMessage is taken here as an incoming message.
                try { OtbPhoneApp.AddMessage(LspdFingerprint, false, body); } catch { }
                // Persist right away so the message survives a hard exit.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { UI.Notify("~b~New message~s~ from " + p.DetectiveName + " — open The Plug to read."); } catch { }
                try { OtbCrashTrail.Log("LspdFollowup.fired", p.DetectiveName); } catch { }
            }
            catch { }
        }

        private static void EnsureLspdContact(string detectiveName, string precinctName)
        {
            try
            {
                // Masking with 0x3FF gives 0 to 1023, % 900 gives 0 to 899, and adding 100 gives
                // 100 to 999; a masked 950 becomes 150 and the number "555-0150".
                var synthNum = "555-0" + (100 + ((LspdFingerprint.GetHashCode() & 0x3FF) % 900)).ToString("D3");
                // The name passed in applies when the contact is first created; later detectives
                // reuse the same key.
                OtbCore.GetOrCreateSynthetic(LspdFingerprint, detectiveName, "Cop", synthNum);
            }
            catch { }
        }

        public static XElement ToXml()
        {
            var lspd = new XElement("LspdFollowups");
            try
            {
                foreach (var p in pending)
                {
                    if (p == null) continue;
                    lspd.Add(new XElement("F",
                        new XAttribute("sx", p.ScenePos.X),
                        new XAttribute("sy", p.ScenePos.Y),
                        new XAttribute("sz", p.ScenePos.Z),
                        new XAttribute("z",  p.ZoneLabel ?? ""),
                        new XAttribute("d",  p.CrimeDescription ?? ""),
                        new XAttribute("s",  p.Severity),
                        new XAttribute("at", p.FireAtGameTime),
                        new XAttribute("dn", p.DetectiveName ?? ""),
                        new XAttribute("pn", p.PrecinctName ?? "")
                    ));
                }
            }
            catch { }
            return lspd;
        }

        public static void FromXml(XElement x)
        {
            // Clearing first means a null or empty element leaves no followups pending.
            pending.Clear();
            if (x == null) return;
            try
            {
                foreach (var f in x.Elements("F"))
                {
                    pending.Add(new PendingFollowup
                    {
                        ScenePos = new Vector3(
                            (float?)f.Attribute("sx") ?? 0f,
                            (float?)f.Attribute("sy") ?? 0f,
                            (float?)f.Attribute("sz") ?? 0f),
                        ZoneLabel = (string)f.Attribute("z") ?? "",
                        CrimeDescription = (string)f.Attribute("d") ?? "",
                        Severity = (int?)f.Attribute("s") ?? 0,
                        FireAtGameTime = Math.Min((int?)f.Attribute("at") ?? 0, GTA.Game.GameTime + 120000 + 120000),
                        DetectiveName = (string)f.Attribute("dn") ?? "Det. Morrison",
                        PrecinctName = (string)f.Attribute("pn") ?? "the precinct"
                    });
                }
            }
            catch { }
        }
    }
}
