/*
 * Keeps an in-memory list of convictions and runs the sentence that follows each one. Each
 * conviction is recorded and its court fees are taken from cash or turned into a warrant. Then
 * either a prison transport is started, or a short local intake scene plays before the clock is
 * advanced and the player is released. When transport starts, release happens later through
 * chained callbacks: transport, then jail intake, then final release. The serving flag and a
 * tick-based guard deadline stay set across those steps. Records are written to and read back from
 * XML through Save and Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static class OtbCriminalRecord
    {
        /// <summary>
        /// One record per logged incident or conviction; petty entries carry zero days and zero
        /// fees, and these are the fields Save writes and Load restores by attribute name.
        /// </summary>
        public sealed class Conviction
        {
            public string Charge = "";
            public int DaysServed = 0;
            public int CourtFeesUsd = 0;
            /// <summary>
            /// Holds Game.GameTime at the moment of recording, which is game time rather than a
            /// calendar date.
            /// </summary>
            public int GameTimeAtArrest = 0;
            public string Notes = "";
        }

        /// <summary>
        /// Shared by every entry point and kept in insertion order; BuildPriorsString depends on
        /// that order when two charges tie on days served.
        /// </summary>
        private static readonly List<Conviction> _convictions = new List<Conviction>();
        /// <summary>
        /// Set true when ServeSentence begins and cleared by whichever release path finishes; when
        /// a transport starts it stays true across the callbacks.
        /// </summary>
        private static bool _servingSentence;
        /// <summary>
        /// An Environment.TickCount deadline that keeps IsSentenceTransitionActive true for a short
        /// while after the flag clears; 0 means no deadline is set.
        /// </summary>
        private static int _sentenceTransitionGuardUntilMs;

        public static IReadOnlyList<Conviction> All => _convictions;

        /// <summary>
        /// True while any part of a sentence is in progress, whether here or in the transport,
        /// prison or jail systems. If reading any of those throws, it falls back to the local flag
        /// alone.
        /// </summary>
        public static bool IsSentenceTransitionActive
        {
            get
            {
                try
                {
                    if (_servingSentence) return true;
                    // Subtracting before comparing keeps the check correct when TickCount wraps
                    // past int.MaxValue; a deadline set 6000 ms ahead gives a positive difference
                    // for the next six seconds and zero or less after.
                    if (_sentenceTransitionGuardUntilMs != 0 && _sentenceTransitionGuardUntilMs - Environment.TickCount > 0) return true;
                    if (OtbPlayerArrestTransport.IsActive) return true;
                    if (Prison.Started) return true;
                    return OtbJailSystem.IsActive;
                }
                catch { return _servingSentence; }
            }
        }

        public static int TotalConvictions => _convictions.Count;

        /// <summary>
        /// Petty entries add nothing here since their DaysServed is 0.
        /// </summary>
        public static int TotalDaysServed
        {
            get
            {
                int sum = 0;
                foreach (var c in _convictions) sum += c.DaysServed;
                return sum;
            }
        }

        /// <summary>Log a petty / non-prison incident (verbal warning, light jaywalk, etc.).</summary>
        public static void LogPetty(string charge, string notes = "")
        {
            // Only records the entry; no fade, fee, impound or clock change follows, and null
            // charge or notes become empty strings.
            try
            {
                _convictions.Add(new Conviction
                {
                    Charge = charge ?? "",
                    DaysServed = 0,
                    CourtFeesUsd = 0,
                    GameTimeAtArrest = Game.GameTime,
                    Notes = notes ?? ""
                });
                try { OtbCrashTrail.Log("CrimRec.petty", charge); } catch { }
            }
            catch { }
        }

        /// <summary>Convict + prison: 1-3 days, court fees in dollars.</summary>
        public static void ConvictMisdemeanor(string charge, string notes = "")
        {
            // Fixed range of 1 to 3 days with a flat 200 in court fees.
            Convict(charge, 1, 3, 200, notes, false);
        }

        /// <summary>Convict + prison: 3-15 days, court fees in dollars.</summary>
        public static void ConvictFelony(string charge, string notes = "", int daysOverride = 0)
        {
            // A positive override pins min and max to the same value, so Convict's random roll
            // adds nothing; zero or negative keeps the 3 to 15 day range.
            int min = daysOverride > 0 ? daysOverride : 3;
            int max = daysOverride > 0 ? daysOverride : 15;
            Convict(charge, min, max, 1500, notes, true);
        }

        public static void BookAndServeFixed(string charge, int days, int courtFees, string notes = "")
        {
            try
            {
                // Unlike Convict, the day count is used as given with negatives clamped to 0, and
                // a blank charge gets a default label so notices and logs always show one.
                var c = new Conviction
                {
                    Charge = string.IsNullOrWhiteSpace(charge) ? "Arrest Booking" : charge.Trim(),
                    DaysServed = Math.Max(0, days),
                    CourtFeesUsd = Math.Max(0, courtFees),
                    GameTimeAtArrest = Game.GameTime,
                    Notes = notes ?? ""
                };
                _convictions.Add(c);
                try { OtbCrashTrail.Log("CrimRec.book_fixed", "charge=" + c.Charge + " days=" + c.DaysServed + " fees=" + c.CourtFeesUsd); } catch { }
                // Serving is wrapped on its own so a failure during the scene still leaves the
                // record in the list.
                try { ServeSentence(c); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrimRec.book_fixed.ex", ex.Message); } catch { }
            }
        }

        private static void Convict(string charge, int daysMin, int daysMax, int courtFees, string notes, bool isFelony)
        {
            try
            {
                var rand = new System.Random();
                // rand.Next(n) returns 0 to n-1, so days falls in daysMin..daysMax inclusive: for
                // 1 and 3, Next(3) gives 0-2 and days 1-3. Max(1, …) keeps the argument positive
                // if max is below min, which then yields daysMin.
                int days = daysMin + rand.Next(Math.Max(1, daysMax - daysMin + 1));
                var c = new Conviction
                {
                    Charge = charge ?? "",
                    DaysServed = days,
                    CourtFeesUsd = courtFees,
                    GameTimeAtArrest = Game.GameTime,
                    Notes = notes ?? ""
                };
                _convictions.Add(c);
                // isFelony affects only this log entry; days and fees come from the caller.
                try { OtbCrashTrail.Log("CrimRec.convict", "charge=" + charge + " days=" + days + " felony=" + isFelony); } catch { }

                try { ServeSentence(c); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Serves the sentence: collects court fees, then either hands off to the
        /// prison transport or runs a short Bolingbroke intake, advances the clock
        /// by the days served and releases the player at the police station.
        /// </summary>
        private static void ServeSentence(Conviction rec)
        {
            // Tells the finally block whether this method owns the cleanup; once a transport
            // starts, the release callbacks clear the flag instead.
            bool transportStarted = false;
            try
            {
                _servingSentence = true;
                // A four-minute guard covers the scene and any transport hand-off; each release
                // path later replaces it with a 6-second tail.
                _sentenceTransitionGuardUntilMs = Environment.TickCount + 240000;
                try { OtbCrashTrail.DangerForce("CrimRec.serve.begin", rec.Charge ?? ""); } catch { }

                // Close the phone UIs before the scene.
                try { OtbPhoneApp.ForceCloseForWorldTransition("sentence"); } catch { }
                try { OtbBigPhoneUI.ForceCloseForWorldTransition("sentence"); } catch { }
                try { OtbPhoneMenu.Close(); } catch { }

                // Tidy scene — short pause so the player sees the sentence kicking in.
                try { UI.Notify("~r~ARRESTED — " + rec.Charge + "~s~. Serving " + rec.DaysServed + " days."); } catch { }
                // The fade comes first so impound, fees, teleport and clock changes all run behind
                // a dark screen.
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 1200); } catch { }
                try { Script.Wait(1300); } catch { }

                // Impound the vehicle tied to the arrest.
                try { OtbImpoundSystem.ImpoundArrestVehicle(rec.Charge); } catch { }

                // Court fees: paid from cash if it covers them, otherwise a warrant is issued.
                try { int cash = 0; try { cash = Game.Player.Money; } catch { } if (cash >= rec.CourtFeesUsd) try { Game.Player.Money = cash - rec.CourtFeesUsd; } catch { } else try { OtbWarrantSystem.AddWarrant("Unpaid court fees (" + rec.Charge + ")", rec.CourtFeesUsd, "", false, false); } catch { } } catch { }

                // Fees are settled above, before this hand-off, so they apply whether or not
                // transport starts; for example $150 cash against $200 in fees leaves cash
                // untouched and issues a warrant. If transport starts, the return skips the local
                // scene and clock advance, and finally leaves the flag set.
                transportStarted = TryStartPrisonTransport(rec);
                if (transportStarted) return;

                // Ends with the screen faded out, so the clock advance and teleport below happen
                // unseen.
                ShowBolingbrokeIntake(rec);

                // Advance the clock one hour at a time for every hour of the sentence.
                try
                {
                    // Each call moves the clock to the next whole hour, so days*24 calls land on
                    // the same hour that many days later; 2 days means 48 calls, and 0 days skips
                    // the loop.
                    int hours = rec.DaysServed * 24;
                    while (hours-- > 0)
                    {
                        try { Function.Call(Hash.ADVANCE_CLOCK_TIME_TO, GetNextHour(), 0, 0); } catch { }
                    }
                }
                catch { }

                // Wellness wash + release
                try { Game.Player.WantedLevel = 0; } catch { }
                try
                {
                    var p = Game.Player.Character;
                    if (p != null && p.Exists()) p.Health = p.MaxHealth;
                }
                catch { }
                try
                {
                    var p = Game.Player.Character;
                    if (p != null && p.Exists())
                    {
                        // Same release point that CompleteSentenceReleaseFinal uses, so both
                        // release paths end in one place.
                        p.Position = new Vector3(438f, -1018f, 27.7f);
                        p.Heading = 0f;
                    }
                }
                catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1500); } catch { }
                try { Script.Wait(1600); } catch { }
                try { UI.Notify("~g~Released from Bolingbroke~s~ — " + rec.DaysServed + " days served. Court fees: $" + rec.CourtFeesUsd + "."); } catch { }
                try { OtbCrashTrail.DangerForce("CrimRec.serve.end", rec.Charge ?? ""); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrimRec.serve.ex", ex.Message); } catch { }
                // Fades back in so an exception partway through does not leave the screen black.
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 800); } catch { }
            }
            finally
            {
                if (!transportStarted)
                {
                    _servingSentence = false;
                    // The 6-second tail keeps IsSentenceTransitionActive true just after release,
                    // and the phone UIs are closed again in case one opened during the scene.
                    _sentenceTransitionGuardUntilMs = Environment.TickCount + 6000;
                    try { OtbPhoneApp.ForceCloseForWorldTransition("sentence.end"); } catch { }
                    try { OtbBigPhoneUI.ForceCloseForWorldTransition("sentence.end"); } catch { }
                    try { OtbPhoneMenu.Close(); } catch { }
                }
            }
        }

        private static bool TryStartPrisonTransport(Conviction rec)
        {
            try
            {
                // Prison receives the callback and decides when release continues; a null rec
                // passes an empty charge and 0 days.
                bool started = Prison.StartSentenceTransport(rec?.Charge ?? "", rec?.DaysServed ?? 0, () => CompleteSentenceReleaseAfterTransport(rec));
                if (started)
                {
                    try { UI.Notify(OtbJailSystem.IsActive ? "~b~Jail intake active.~s~ Stay in custody until processing finishes." : "~b~Bolingbroke transport active.~s~ Stay in custody until intake finishes."); } catch { }
                    try { OtbCrashTrail.Log("CrimRec.transport.started", rec?.Charge ?? ""); } catch { }
                    return true;
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrimRec.transport.ex", ex.Message); } catch { }
            }
            // Reached on a refused start or an exception, either of which sends ServeSentence down
            // the local intake path.
            return false;
        }

        private static void CompleteSentenceReleaseAfterTransport(Conviction rec)
        {
            bool startedIntake = false;
            try
            {
                // Resets the guard to 160 seconds for the intake stage. It also caps wanted level
                // at 0 and makes everyone ignore the player until CompleteSentenceReleaseFinal
                // restores these.
                _sentenceTransitionGuardUntilMs = Environment.TickCount + 160000;
                try { Game.MaxWantedLevel = 0; } catch { }
                try { Game.Player.WantedLevel = 0; } catch { }
                try { Game.Player.Wanted.SetPoliceIgnorePlayer(true); } catch { }
                try { Game.Player.Wanted.SetEveryoneIgnorePlayer(true); } catch { }

                // If jail intake starts, release is deferred again to its callback, and the return
                // leaves the flag set for it.
                if (OtbJailSystem.StartCustodyIntake(rec?.Charge ?? "", rec?.DaysServed ?? 0, () => CompleteSentenceReleaseFinal(rec, "jail_intake")))
                {
                    startedIntake = true;
                    try { OtbCrashTrail.Log("CrimRec.transport.intake", rec?.Charge ?? ""); } catch { }
                    return;
                }

                // With no intake, release runs immediately, and it clears the flag itself.
                CompleteSentenceReleaseFinal(rec, "transport_no_intake");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrimRec.transport.release.ex", ex.Message); } catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 800); } catch { }
            }
            finally
            {
                // Skips cleanup while intake owns the release or jail is still active; after a
                // direct final release this repeats the same resets.
                if (!startedIntake && !OtbJailSystem.IsActive)
                {
                    _servingSentence = false;
                    _sentenceTransitionGuardUntilMs = Environment.TickCount + 6000;
                    try { OtbPhoneApp.ForceCloseForWorldTransition("sentence.transport.end"); } catch { }
                    try { OtbBigPhoneUI.ForceCloseForWorldTransition("sentence.transport.end"); } catch { }
                    try { OtbPhoneMenu.Close(); } catch { }
                }
            }
        }

        private static void CompleteSentenceReleaseFinal(Conviction rec, string source)
        {
            try
            {
                // A 20-second guard spans the fade-out, clock advance and fade-in.
                _sentenceTransitionGuardUntilMs = Environment.TickCount + 20000;
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 700); } catch { }
                try { Script.Wait(800); } catch { }

                try
                {
                    // On the transport path the clock is advanced here, since ServeSentence
                    // returned before its own loop; Max keeps negative days at zero hours.
                    int hours = Math.Max(0, (rec?.DaysServed ?? 0) * 24);
                    while (hours-- > 0)
                    {
                        try { Function.Call(Hash.ADVANCE_CLOCK_TIME_TO, GetNextHour(), 0, 0); } catch { }
                    }
                }
                catch { }

                try { Game.Player.WantedLevel = 0; } catch { }
                // Puts back the wanted cap that CompleteSentenceReleaseAfterTransport lowered to
                // 0; it is set to 5 whichever path called this.
                try { Game.MaxWantedLevel = 5; } catch { }
                try
                {
                    var p = Game.Player.Character;
                    if (p != null && p.Exists())
                    {
                        // Unfreezing lets the ped move again if custody left its position frozen,
                        // before the teleport below.
                        try { Function.Call(Hash.FREEZE_ENTITY_POSITION, p, false); } catch { }
                        try { p.Health = p.MaxHealth; } catch { }
                        p.Position = new Vector3(438f, -1018f, 27.7f);
                        p.Heading = 0f;
                    }
                }
                catch { }
                try { Game.Player.Wanted.SetPoliceIgnorePlayer(false); } catch { }
                try { Game.Player.Wanted.SetEveryoneIgnorePlayer(false); } catch { }
                try { Game.Player.SetControlState(true); } catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 1500); } catch { }
                try { Script.Wait(1600); } catch { }
                try { UI.Notify("~g~Released from Bolingbroke~s~ - " + (rec?.DaysServed ?? 0) + " days served. Court fees: $" + (rec?.CourtFeesUsd ?? 0) + "."); } catch { }
                try { OtbCrashTrail.DangerForce("CrimRec.serve.end", (rec?.Charge ?? "") + " source=" + source); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrimRec.release_final.ex", ex.Message); } catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 800); } catch { }
            }
            finally
            {
                // Runs even if release threw, so the transport-based sentence always ends with the
                // flag cleared and the short guard set.
                _servingSentence = false;
                _sentenceTransitionGuardUntilMs = Environment.TickCount + 6000;
                try { OtbPhoneApp.ForceCloseForWorldTransition("sentence.final.end"); } catch { }
                try { OtbBigPhoneUI.ForceCloseForWorldTransition("sentence.final.end"); } catch { }
                try { OtbPhoneMenu.Close(); } catch { }
            }
        }

        private static void ShowBolingbrokeIntake(Conviction rec)
        {
            try
            {
                // Request the prison-area map data before we warp the player there.
                try { Function.Call(Hash.REQUEST_IPL, "restrictedareas"); } catch { }
                try { Function.Call(Hash.REQUEST_IPL, "re_prison"); } catch { }

                var p = Game.Player.Character;
                // Without a player ped the scene is skipped and the screen stays faded out from
                // ServeSentence, which still runs its release and fade-in.
                if (p == null || !p.Exists()) return;

                // Park the player near the Bolingbroke front intake desk
                try { p.Task.ClearAll(); } catch { }
                try { p.Position = new Vector3(1690.612f, 2604.468f, 45.169f); } catch { }
                try { p.Heading = 270f; } catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 900); } catch { }
                try { Script.Wait(1100); } catch { }

                // Booking recap subtitle
                try { UI.ShowSubtitle("~b~Bolingbroke intake:~s~ Booked on " + (rec?.Charge ?? "the charge") + ". Processing your sentence.", 3500); } catch { }
                try { UI.Notify("~o~Booked into Bolingbroke.~s~ Sentence processing..."); } catch { }
                try { Script.Wait(3600); } catch { }

                // Short screen-dim before the time-compression kicks in
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 900); } catch { }
                try { Script.Wait(1000); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CrimRec.prison_intake.ex", ex.Message); } catch { }
                // Leaves the screen dark, the same state a normal intake ends in, before
                // ServeSentence continues with the clock advance.
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 500); } catch { }
            }
        }

        /// <summary>
        /// Wraps 23 to 0; if the native call throws, 12 is returned and the clock advances to noon
        /// instead.
        /// </summary>
        private static int GetNextHour()
        {
            try
            {
                int now = Function.Call<int>(Hash.GET_CLOCK_HOURS);
                return (now + 1) % 24;
            }
            catch { return 12; }
        }

        /// <summary>Aggregate priors string: charges grouped, sorted by days served.</summary>
        public static string BuildPriorsString()
        {
            try
            {
                if (_convictions.Count == 0) return "";
                // Groups by exact charge text, sums days per group and sorts by total days,
                // highest first; ties keep first-seen order. For example, Theft with 2 days, Theft
                // with 3 days and a petty Jaywalk give "Theft x2 (served 5 days); Jaywalk".
                var grouped = _convictions
                    .GroupBy(c => c.Charge)
                    .Select(g => new { Charge = g.Key, Count = g.Count(), Days = g.Sum(c => c.DaysServed) })
                    .OrderByDescending(g => g.Days)
                    .ToList();
                var entries = new System.Collections.Generic.List<string>();
                foreach (var t in grouped)
                {
                    string entry = t.Charge;
                    if (t.Count > 1) entry += " x" + t.Count;
                    if (t.Days > 0) entry += " (served " + t.Days + " days)";
                    entries.Add(entry);
                }
                return String.Join("; ", entries);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Each record becomes a C element whose attribute names Load reads back; on any exception
        /// an empty root is returned.
        /// </summary>
        public static XElement Save()
        {
            try
            {
                var root = new XElement("CriminalRecord");
                foreach (var c in _convictions)
                {
                    root.Add(new XElement("C",
                        new XAttribute("charge", c.Charge ?? ""),
                        new XAttribute("days", c.DaysServed),
                        new XAttribute("fees", c.CourtFeesUsd),
                        new XAttribute("at", c.GameTimeAtArrest),
                        new XAttribute("notes", c.Notes ?? "")));
                }
                return root;
            }
            catch { return new XElement("CriminalRecord"); }
        }

        public static void Wipe()
        {
            try { _convictions.Clear(); } catch { }
        }

        public static void Load(XElement el)
        {
            // The list is cleared first, so a null element leaves the record empty.
            _convictions.Clear();
            if (el == null) return;
            try
            {
                foreach (var c in el.Elements("C"))
                {
                    // A non-integer value makes the int? cast throw, which drops only that entry
                    // and keeps loading the rest.
                    try
                    {
                        _convictions.Add(new Conviction
                        {
                            Charge = (string)c.Attribute("charge") ?? "",
                            DaysServed = (int?)c.Attribute("days") ?? 0,
                            CourtFeesUsd = (int?)c.Attribute("fees") ?? 0,
                            GameTimeAtArrest = (int?)c.Attribute("at") ?? 0,
                            Notes = (string)c.Attribute("notes") ?? ""
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
