/*
 * Turns gameplay events into recorded incidents, then plays out delayed follow-ups for them.
 * Event-bus handlers and the public Record methods each write one entry into OtbIncidentLedger
 * with a kind, severity, title, detail and zone. OnTick, throttled to once per 8 s, asks the
 * ledger for pending beats and delivers one. The first stage posts a social-feed line; later
 * stages push mood into OtbSocialTemperature and, for severe incidents, show on-screen cards.
 * After each beat the ledger is told when the next one is due.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// City drama coordinator. The events decide what happened; this layer makes
    /// consequences readable: record the incident, put city gossip in the feed,
    /// push social-temperature memory, and sometimes deliver a local follow-up.
    /// </summary>
    internal static class OtbLifeDirector
    {
        public static bool Enabled = true;

        /// <summary>
        /// Seeded from the tick count; it chooses feed lines and beat delays.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount + 475);
        private const int TICK_MS = 8000;
        private static int _lastTickAtMs;
        /// <summary>
        /// Guards EnsureSubscribed so handlers are attached once. It is set before subscribing, so
        /// a failed subscription is not retried.
        /// </summary>
        private static bool _subscribed;

        public static void EnsureSubscribed()
        {
            if (_subscribed) return;
            _subscribed = true;
            try
            {
                OtbEventBus.Subscribe<OtbEventBus.PlayerKill>(OnPlayerKill);
                OtbEventBus.Subscribe<OtbEventBus.PlayerArrested>(OnPlayerArrested);
                OtbEventBus.Subscribe<OtbEventBus.WantedLevelChanged>(OnWantedChanged);
                OtbEventBus.Subscribe<OtbEventBus.DetectiveCaseOpened>(OnDetectiveCaseOpened);
                OtbEventBus.Subscribe<OtbEventBus.DetectiveMurdered>(OnDetectiveMurdered);
                try { OtbCrashTrail.Log("LifeDirector.subscribed", "event bus"); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("LifeDirector.sub.ex", ex.Message); } catch { } }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            EnsureSubscribed();
            // The ledger tick runs on every call, before the 8 s throttle below.
            try { OtbIncidentLedger.OnTick(); } catch { }
            int now = Environment.TickCount;
            // A zero timestamp means no beat has been attempted yet, so the first call goes
            // straight through.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_MS) return;
            _lastTickAtMs = now;
            try
            {
                int gameNow = GTA.Game.GameTime;
                // Ledger lookups use game time, while the throttle uses Environment.TickCount.
                List<OtbIncidentLedger.Incident> due = OtbIncidentLedger.PendingDirectorBeats(gameNow, 1);
                if (due == null || due.Count == 0) return;
                // Only the first returned incident is delivered per throttled tick; the break
                // stops the loop after it.
                foreach (OtbIncidentLedger.Incident inc in due)
                {
                    DeliverBeat(inc);
                    break;
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("LifeDirector.tick.ex", ex.Message); } catch { } }
        }

        public static void RecordDrugInvestigation(string message, Vector3 pos)
        {
            try
            {
                string zone = Zone(pos);
                // A null or empty message falls back to a generic handoff line; the incident
                // always has Medium severity.
                OtbIncidentLedger.Record(OtbIncidentLedger.IncidentKind.DrugInvestigation, OtbIncidentLedger.IncidentSeverity.Medium,
                    "Narcotics stop", string.IsNullOrEmpty(message) ? "Police questioned somebody after a handoff." : message,
                    zone, pos, "", "", "");
            }
            catch { }
        }

        public static void RecordWarrant(string reason, int fineAmount, string plate, Vector3 pos)
        {
            try
            {
                string zone = Zone(pos);
                // Negative fines show as $0 and the number is grouped by the current culture.
                // Under a US culture, 12500 becomes "$12,500 pending", with ", plate ABC123"
                // appended when a plate is given.
                string money = "$" + Math.Max(0, fineAmount).ToString("N0") + " pending";
                if (!string.IsNullOrEmpty(plate)) money += ", plate " + plate.Trim();
                OtbIncidentLedger.Record(OtbIncidentLedger.IncidentKind.Warrant,
                    fineAmount >= 5000 ? OtbIncidentLedger.IncidentSeverity.High : OtbIncidentLedger.IncidentSeverity.Medium,
                    "Warrant issued", (reason ?? "open warrant") + ", " + money, zone, pos, "", plate ?? "", reason ?? "");
            }
            catch { }
        }

        public static void RecordCollision(string vehicleLabel, int damages, string archetype, string faction, Vector3 pos)
        {
            try
            {
                string zone = Zone(pos);
                string detail = "Crash dispute over $" + Math.Max(0, damages).ToString("N0") + " damage";
                if (!string.IsNullOrEmpty(vehicleLabel)) detail += " to a " + vehicleLabel;
                if (!string.IsNullOrEmpty(archetype)) detail += ", driver type " + archetype;
                OtbIncidentLedger.Record(OtbIncidentLedger.IncidentKind.Collision,
                    string.Equals(archetype, "gang", StringComparison.OrdinalIgnoreCase) ? OtbIncidentLedger.IncidentSeverity.High : OtbIncidentLedger.IncidentSeverity.Low,
                    "Crash dispute", detail, zone, pos, faction ?? "", "", "");
            }
            catch { }
        }

        private static void OnPlayerKill(OtbEventBus.PlayerKill e)
        {
            if (e == null) return;
            try
            {
                string zone = Zone(e.ScenePos);
                OtbIncidentLedger.IncidentKind kind = OtbIncidentLedger.IncidentKind.Kill;
                OtbIncidentLedger.IncidentSeverity sev = OtbIncidentLedger.IncidentSeverity.High;
                string title;
                string detail;
                // Cop kills are Critical; civilian and gang kills keep the High default. The gang
                // branch puts the victim's gang in the title when one is known.
                if (e.IsCop)
                {
                    title = "Officer killed";
                    detail = "LSPD is treating the scene as a cop murder.";
                    sev = OtbIncidentLedger.IncidentSeverity.Critical;
                }
                else if (e.IsCivilian)
                {
                    title = "Civilian killed";
                    detail = string.IsNullOrEmpty(e.VictimName) ? "A bystander was killed." : e.VictimName + " was killed.";
                }
                else
                {
                    title = string.IsNullOrEmpty(e.VictimGang) ? "Gang member killed" : e.VictimGang + " member killed";
                    detail = string.IsNullOrEmpty(e.VictimName) ? "Street violence reported." : e.VictimName + " was killed.";
                }
                OtbIncidentLedger.Record(kind, sev, title, detail, zone, e.ScenePos, e.VictimGang ?? "", "", e.VictimFingerprint ?? "");
            }
            catch { }
        }

        private static void OnPlayerArrested(OtbEventBus.PlayerArrested e)
        {
            try
            {
                // The event carries no position, so the player's current position and zone are
                // used.
                Vector3 pos = PlayerPos();
                OtbIncidentLedger.Record(OtbIncidentLedger.IncidentKind.Arrest, OtbIncidentLedger.IncidentSeverity.Medium,
                    "Player booked", "Booked at wanted level " + Math.Max(0, e != null ? e.WantedAtArrest : 0) +
                    ", fine $" + Math.Max(0, e != null ? e.FineAmount : 0).ToString("N0"),
                    Zone(pos), pos, "", "", "");
            }
            catch { }
        }

        private static void OnWantedChanged(OtbEventBus.WantedLevelChanged e)
        {
            // Only rises to level 2 or higher are recorded: 1 to 3 gives Medium, 3 to 5 gives
            // High, and 3 to 2 is ignored.
            if (e == null || e.NewLevel <= e.OldLevel || e.NewLevel < 2) return;
            try
            {
                Vector3 pos = PlayerPos();
                OtbIncidentLedger.Record(OtbIncidentLedger.IncidentKind.Wanted,
                    e.NewLevel >= 4 ? OtbIncidentLedger.IncidentSeverity.High : OtbIncidentLedger.IncidentSeverity.Medium,
                    "Police heat rising", "Wanted level climbed to " + e.NewLevel + ".", Zone(pos), pos, "", "", "");
            }
            catch { }
        }

        private static void OnDetectiveCaseOpened(OtbEventBus.DetectiveCaseOpened e)
        {
            if (e == null) return;
            try
            {
                // The case id goes in the last field, where kill incidents store the victim
                // fingerprint.
                OtbIncidentLedger.Record(OtbIncidentLedger.IncidentKind.Detective, OtbIncidentLedger.IncidentSeverity.High,
                    "Detective case opened", (string.IsNullOrEmpty(e.CrimeKind) ? "case" : e.CrimeKind) + " assigned to " + (e.DetectiveName ?? "detectives"),
                    Zone(e.ScenePos), e.ScenePos, "", "", e.CaseId ?? "");
            }
            catch { }
        }

        private static void OnDetectiveMurdered(OtbEventBus.DetectiveMurdered e)
        {
            try
            {
                // As with arrests, the location comes from the player rather than the event.
                Vector3 pos = PlayerPos();
                OtbIncidentLedger.Record(OtbIncidentLedger.IncidentKind.Detective, OtbIncidentLedger.IncidentSeverity.Critical,
                    "Detective killed", ((e != null ? e.DetectiveName : null) ?? "A detective") + " was killed during an active case.",
                    Zone(pos), pos, "", "", (e != null ? e.CaseId : null) ?? "");
            }
            catch { }
        }

        private static void DeliverBeat(OtbIncidentLedger.Incident inc)
        {
            if (inc == null) return;
            try
            {
                // Stage 0 is the social-feed beat; every later stage is a world beat.
                if (inc.DirectorStage == 0) DeliverSocialBeat(inc);
                else DeliverWorldBeat(inc);
                // Delays are in milliseconds with an exclusive upper bound: 2 to 5 minutes after
                // the social beat, 5 to 10 minutes after a world beat. The stage is read before
                // AdvanceDirectorBeat is called.
                int next = inc.DirectorStage == 0 ? _rng.Next(120000, 300000) : _rng.Next(300000, 600000);
                OtbIncidentLedger.AdvanceDirectorBeat(inc, next);
                try { OtbCrashTrail.Log("LifeDirector.beat", inc.Kind + " stage=" + inc.DirectorStage + " title=" + inc.Title); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("LifeDirector.beat.ex", ex.Message); } catch { }
                // A failed beat is rescheduled 3 minutes out instead of staying due on the next
                // tick.
                try { OtbIncidentLedger.AdvanceDirectorBeat(inc, 180000); } catch { }
            }
        }

        private static void DeliverSocialBeat(OtbIncidentLedger.Incident inc)
        {
            try
            {
                // Incidents without a zone read as "the city" in the post text.
                string zone = string.IsNullOrEmpty(inc.Zone) ? "the city" : inc.Zone;
                string text;
                // These defaults apply to collisions and the default branch; the other kinds
                // override handle and name.
                string handle = "@LSWatch";
                string name = "LS Watch";
                switch (inc.Kind)
                {
                    case OtbIncidentLedger.IncidentKind.Kill:
                        handle = "@ls_streets"; name = "LS Streets";
                        text = Pick("People still whispering about " + inc.Title.ToLowerInvariant() + " in " + zone + ".",
                            zone + " been moving different since that body dropped.",
                            "Whole block heard about " + inc.Title.ToLowerInvariant() + ". Nobody saying names.");
                        break;
                    case OtbIncidentLedger.IncidentKind.DrugInvestigation:
                        handle = "@lspd_watch"; name = "LSPD Watch";
                        text = Pick("Patrols asking about handoffs around " + zone + ".",
                            "Narcotics units been circling " + zone + ". Move careful.",
                            "Somebody called in street dealing near " + zone + ".");
                        break;
                    case OtbIncidentLedger.IncidentKind.Warrant:
                        handle = "@courtwatch_ls"; name = "Court Watch LS";
                        // Warrant posts reuse the detail text, cut to 120 characters.
                        text = "New paperwork hit the system, " + Trim(inc.Detail, 120) + ".";
                        break;
                    case OtbIncidentLedger.IncidentKind.Collision:
                        text = Pick("Somebody arguing over crash money in " + zone + ".",
                            "Fender bender turned into a whole street scene around " + zone + ".",
                            "Insurance talk got loud in " + zone + ".");
                        break;
                    default:
                        text = inc.Title + " around " + zone + ". " + Trim(inc.Detail, 90);
                        break;
                }
                // Any failure in the feed call is swallowed, so DeliverBeat still advances the
                // beat.
                try { OtbTwitterFeed.Post(handle, name, text, "Civilian", inc.Gang ?? "", null, false, false, "", null, true, false); } catch { }
            }
            catch { }
        }

        private static void DeliverWorldBeat(OtbIncidentLedger.Incident inc)
        {
            try
            {
                string zone = inc.Zone ?? "";
                // Mood pushes need a zone. With no zone this block is skipped, but the severity
                // check below still runs.
                if (!string.IsNullOrEmpty(zone))
                {
                    switch (inc.Kind)
                    {
                        case OtbIncidentLedger.IncidentKind.Kill:
                            // Kills push three moods at once: tension 8, grief 6 and police
                            // pressure 5, all tagged "life_director".
                            OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Tension, 8f, "life_director");
                            OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Grief, 6f, "life_director");
                            OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.PolicePressure, 5f, "life_director");
                            break;
                        case OtbIncidentLedger.IncidentKind.DrugInvestigation:
                            OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.PolicePressure, 8f, "narcotics_attention");
                            OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Tension, 4f, "narcotics_attention");
                            break;
                        case OtbIncidentLedger.IncidentKind.Collision:
                            OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.Tension, 3f, "crash_dispute");
                            break;
                        case OtbIncidentLedger.IncidentKind.Wanted:
                        // These four kinds share one push of police pressure 7.
                        case OtbIncidentLedger.IncidentKind.Warrant:
                        case OtbIncidentLedger.IncidentKind.Detective:
                        case OtbIncidentLedger.IncidentKind.Police:
                            OtbSocialTemperature.Push(zone, OtbSocialTemperature.Mood.PolicePressure, 7f, "paperwork");
                            break;
                    }
                }

                // High, or anything later in the severity enum's order, shows both a toast and a
                // city memory card, with text trimmed to 90 and 110 characters.
                if (inc.Severity >= OtbIncidentLedger.IncidentSeverity.High)
                {
                    try { OtbToast.Show(OtbToast.Severity.Social, "City memory", Trim(inc.Title + ", " + inc.Detail, 90), "social", 4200); } catch { }
                    try { OtbVisualPolish.ShowCityMemoryCard("City memory", Trim(inc.Title + ", " + inc.Detail, 110), inc.Zone ?? ""); } catch { }
                }
            }
            catch { }
        }

        private static string Zone(Vector3 pos)
        {
            // Returns "" when the lookup fails or gives null. That later shows as "the city" in
            // posts and skips mood pushes.
            try { return WorldCompat.GetZoneNameLabel(pos) ?? ""; }
            catch { return ""; }
        }

        private static Vector3 PlayerPos()
        {
            // Falls back to the world origin when the player or character is unavailable.
            try { return LSL.player.Character.Position; }
            catch { return new Vector3(0f, 0f, 0f); }
        }

        private static string Pick(params string[] lines)
        {
            try
            {
                if (lines == null || lines.Length == 0) return "";
                // Chooses uniformly among the given lines; a null entry becomes "".
                return lines[_rng.Next(lines.Length)] ?? "";
            }
            catch { return ""; }
        }

        private static string Trim(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length <= max) return s;
            // The ellipsis counts toward max: with max 90, the first 87 characters are kept plus
            // "...", giving exactly 90.
            return s.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
