/*
 * Keeps a shared, static list of warrants against the player and decides when police notice them.
 * Warrants come in through AddWarrant, directly from callers or from the pursuit tracker when a
 * chase ends. AddWarrant stamps the vehicle's model and colors when the plate fits, then announces
 * the warrant through several other systems. OnTick is the per-frame entry: it finishes pursuits
 * first, then lets hit-and-run BOLOs go cold, then runs a throttled plate-read scan that hands a
 * matching vehicle seen by a nearby cop to an ambient warrant stop. Payment and clearing methods
 * remove records, and Save/Load move the list to and from XML attributes.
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
    /// <summary>
    /// Outstanding warrants + license-plate-reader (LPR) detection.
    /// A warrant can come from a fled traffic stop, an unpaid bench warrant, or a fleeing-felony
    /// evasion. Each warrant carries the plate that was on the suspect vehicle when the issue
    /// happened, so subsequent plate-reads can match and trigger a felony stop.
    /// </summary>
    internal static class OtbWarrantSystem
    {
        /// <summary>
        /// Mutable record for one warrant. A default of empty string, 0 or -1 means the detail is
        /// unknown, and the matching and describing code checks for those defaults before it uses a
        /// field.
        /// </summary>
        public sealed class Warrant
        {
            public string Reason = "";
            public int    FineAmount = 0;
            /// <summary>
            /// Set from Game.GameTime when the warrant is added, and restored as-is by Load.
            /// </summary>
            public int    IssuedGameTime = 0;
            /// <summary>
            /// Empty means the warrant is not tied to a plate. It can then match only through
            /// IdentityKnown, on any vehicle.
            /// </summary>
            public string PlateAtIssue = "";
            public bool   ResistArrest = false;
            /// <summary>
            /// Only consulted for plateless warrants, where it decides whether the warrant follows
            /// the player regardless of car.
            /// </summary>
            public bool   IdentityKnown = false;
            /// <summary>SHVDN <c>Model.Hash</c> of the suspect vehicle at issue. 0 = unknown.</summary>
            public int    VehicleModelHash = 0;
            /// <summary>SHVDN <c>DisplayName</c> e.g. <c>"Buffalo"</c>. Empty when unknown.</summary>
            public string VehicleModelName = "";
            /// <summary>Native GTA color id for the primary color (0-159). -1 = unknown.</summary>
            public int    PrimaryColorAtIssue = -1;
            /// <summary>Native GTA color id for the secondary color (0-159). -1 = unknown.</summary>
            public int    SecondaryColorAtIssue = -1;
        }

        /// <summary>
        /// Minimum gap between plate-read scans in OnTick, measured in Environment.TickCount
        /// milliseconds.
        /// </summary>
        private const int LPR_INTERVAL_MS = 3000;
        /// <summary>
        /// After a plate-read stop fires, no new one can fire for this long, even if the next scan
        /// still sees a match.
        /// </summary>
        private const int LPR_COOLDOWN_MS = 60000;

        /// <summary>
        /// Kept in insertion order. PayAllOutstanding pays in this order, and GetActiveForPlayer
        /// returns hits in it, so the first hit is the oldest matching warrant.
        /// </summary>
        private static readonly List<Warrant> _warrants = new List<Warrant>();
        /// <summary>
        /// A value of 0 means never run. The throttles test for 0 explicitly so the first tick is
        /// never held back.
        /// </summary>
        private static int _lastLprTickAtMs = 0;
        private static int _lastFireLprStopAtMs = 0;
        private static int _lastBoloEvadeCheckAtMs = 0;
        public static int OutstandingCount { get { return _warrants.Count; } }
        /// <summary>
        /// Recomputed on every read. For example, fines of 2500 and 7500 give 10000.
        /// </summary>
        public static int OutstandingFinesTotal
        {
            get
            {
                int total = 0;
                foreach (Warrant w in _warrants) total += w.FineAmount;
                return total;
            }
        }
        /// <summary>
        /// Wraps the live list rather than a copy, so readers see later additions and removals.
        /// </summary>
        public static IReadOnlyList<Warrant> All { get { return _warrants; } }

        /// <summary>
        /// Plate-string matching. A plateless warrant is a hit only when its identity is known. A
        /// plated warrant is a hit when the plate equals currentPlate, ignoring case. A null
        /// currentPlate therefore matches only the plateless, identity-known warrants.
        /// </summary>
        public static List<Warrant> GetActiveForPlayer(string currentPlate)
        {
            List<Warrant> hits = new List<Warrant>();
            // Callers always get a non-null list, empty when nothing is outstanding.
            if (_warrants.Count == 0) return hits;
            try
            {
                foreach (Warrant w in _warrants)
                {
                    if (string.IsNullOrEmpty(w.PlateAtIssue))
                    {
                        if (w.IdentityKnown) hits.Add(w);
                        continue;
                    }
                    if (string.Equals(w.PlateAtIssue, currentPlate, StringComparison.OrdinalIgnoreCase))
                        hits.Add(w);
                }
            }
            catch { }
            return hits;
        }

        /// <summary>
        /// Vehicle-aware overload. Reads the plate of the given vehicle and matches it against each
        /// warrant's plate. Warrants without a plate match only when the suspect's identity is known.
        /// </summary>
        public static List<Warrant> GetActiveForPlayer(Vehicle currentVehicle)
        {
            // Same rules as the string overload, but it reads the plate itself from the native
            // call.
            List<Warrant> hits = new List<Warrant>();
            if (_warrants.Count == 0) return hits;
            try
            {
                // The plate stays empty when the vehicle is null, gone, or the native throws. Only
                // plateless, identity-known warrants can match then.
                string plate = "";
                if (currentVehicle != null && currentVehicle.Exists())
                {
                    try { plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, currentVehicle) ?? ""; }
                    catch { }
                }
                foreach (Warrant w in _warrants)
                {
                    bool plateMatch = false;
                    // Both sides must be non-empty, so an empty plate read can never equal a
                    // warrant's empty plate.
                    if (!string.IsNullOrEmpty(plate) && !string.IsNullOrEmpty(w.PlateAtIssue)
                        && string.Equals(w.PlateAtIssue, plate, StringComparison.OrdinalIgnoreCase))
                        plateMatch = true;

                    // The plateless check runs whatever the vehicle is, so a known-identity
                    // warrant is a hit even when the player is on foot.
                    if (string.IsNullOrEmpty(w.PlateAtIssue))
                    {
                        if (w.IdentityKnown) hits.Add(w);
                        continue;
                    }
                    else if (plateMatch) hits.Add(w);
                }
            }
            catch { }
            return hits;
        }

        /// <summary>
        /// Every other add path funnels into this method. The fine is clamped to zero or more.
        /// IdentityKnown is true when the caller says so or when InferIdentityKnown finds a
        /// matching keyword in a plateless reason.
        /// </summary>
        public static void AddWarrant(string reason, int fineAmount, string plate, bool resistArrest = false, bool identityKnown = false)
        {
            try
            {
                Warrant w = new Warrant
                {
                    Reason = reason ?? "",
                    FineAmount = Math.Max(0, fineAmount),
                    IssuedGameTime = Game.GameTime,
                    PlateAtIssue = plate ?? "",
                    ResistArrest = resistArrest,
                    IdentityKnown = identityKnown || InferIdentityKnown(reason, plate, resistArrest)
                };
                // Runs before the warrant joins the list, and only stamps model and colors when
                // the player's current or last vehicle carries this exact plate.
                TryAttachCurrentVehicleSignature(w);
                // The record is stored before any announcement, and each announcement sits in its
                // own try. A failing UI or tracker call therefore cannot stop the warrant from
                // existing or block the calls after it.
                _warrants.Add(w);
                try
                {
                    // The tracker key is derived from the reason's hash, so two warrants with the
                    // same reason share one key. The final two arguments are passed to the tracker
                    // unexplained here.
                    OtbSituationTracker.Register("warrant_" + Math.Abs((reason ?? "").GetHashCode()),
                        OtbSituationTracker.Kind.Police,
                        "Warrant issued",
                        (reason ?? "open warrant") + ", $" + fineAmount.ToString("N0") + " pending.",
                        "F9 opens Money Owed, change car/plate/color if this is vehicle-bound",
                        12,
                        300000);
                }
                catch { }
                try
                {
                    OtbToast.Show(OtbToast.Severity.Police, "Warrant issued",
                        (reason ?? "open warrant") + ", $" + fineAmount.ToString("N0") + " pending.", "police", 5200);
                }
                catch { }
                try
                {
                    Vector3 scenePos = new Vector3();
                    // If the position read throws, the director gets the zero vector as the scene.
                    try { scenePos = LSL.player.Character.Position; } catch { }
                    OtbLifeDirector.RecordWarrant(reason, fineAmount, plate, scenePos);
                }
                catch { }
                try
                {
                    string footer = WarrantFooter(w);
                    // The case card shows the clamped fine, not the raw argument.
                    string body = (reason ?? "open warrant") + ", $" + Math.Max(0, fineAmount).ToString("N0") + " pending";
                    OtbVisualPolish.ShowCaseFileCard("Warrant issued", body, footer);
                }
                catch { }
                try { OtbCrashTrail.Log("WarrantSys.add", "reason=" + reason + " fine=" + fineAmount + " plate=" + plate + " veh=" + DescribeVehicleBolo(w)); } catch { }
            }
            catch { }
        }
        /// <summary>
        /// Vehicle overload. It reads the plate, delegates to the string overload, and then stamps
        /// the signature straight from this vehicle. That stamp works even if the vehicle is no
        /// longer the player's current or last one.
        /// </summary>
        public static void AddWarrant(string reason, int fineAmount, Vehicle vehicle, bool resistArrest = false, bool identityKnown = false)
        {
            try
            {
                string plate = "";
                if (vehicle != null && vehicle.Exists())
                {
                    try { plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, vehicle) ?? ""; }
                    catch { }
                }
                AddWarrant(reason, fineAmount, plate, resistArrest, identityKnown);
                // Assumes the warrant just appended is the last entry in the list.
                if (_warrants.Count > 0 && vehicle != null && vehicle.Exists())
                    AttachVehicleSignature(_warrants[_warrants.Count - 1], vehicle);
            }
            catch { AddWarrant(reason, fineAmount, "", resistArrest, identityKnown); }
        }

        /// <summary>
        /// Collections warrants are plateless and identity-known, so they match on any vehicle.
        /// They are deduplicated by reason substring.
        /// </summary>
        public static void AddCollectionsWarrant(string reason, int fineAmount)
        {
            try
            {
                // This is a substring test, so an existing reason that merely contains this one
                // also counts as a duplicate.
                if (HasWarrantReason(reason)) return;
                AddWarrant(reason, fineAmount, "", false, true);
                try { OtbCrashTrail.Log("WarrantSys.collections", "reason=" + reason + " fine=" + fineAmount); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive substring search over every reason.
        /// </summary>
        public static bool HasWarrantReason(string reasonContains)
        {
            try
            {
                // IndexOf with an empty string returns 0, so without this guard an empty query
                // would match every warrant.
                if (string.IsNullOrEmpty(reasonContains)) return false;
                return _warrants.Any(w => (w.Reason ?? "").IndexOf(reasonContains, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch { return false; }
        }

        /// <summary>Clears outstanding warrant records whose reason contains the text without charging cash.</summary>
        public static int ClearWarrantsByReason(string reasonContains)
        {
            // Returns the number removed, which is 0 for an empty query or no match.
            int cleared = 0;
            try
            {
                if (string.IsNullOrEmpty(reasonContains)) return 0;
                // Walks backwards so that RemoveAt does not shift the entries still waiting to be
                // visited.
                for (int i = _warrants.Count - 1; i >= 0; i--)
                {
                    if ((_warrants[i].Reason ?? "").IndexOf(reasonContains, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _warrants.RemoveAt(i);
                    cleared++;
                }
                if (cleared > 0)
                    try { OtbCrashTrail.Log("WarrantSys.clearReason", "reason=" + reasonContains + " count=" + cleared); } catch { }
            }
            catch { }
            return cleared;
        }

        /// <summary>
        /// Settles only the first warrant, in list order, whose reason contains the text. A null
        /// query becomes empty and so matches the first warrant with any reason.
        /// </summary>
        public static bool PayWarrant(string reasonContains, bool deductCash = true)
        {
            try
            {
                Warrant w = _warrants.FirstOrDefault(x => !string.IsNullOrEmpty(x.Reason) &&
                    x.Reason.IndexOf(reasonContains ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
                if (w == null) return false;
                if (deductCash)
                {
                    int cash = 0;
                    try { cash = Game.Player.Money; } catch { }
                    // If the player is short of cash, the warrant stays and the method returns
                    // false without touching money.
                    if (cash < w.FineAmount) return false;
                    try { Game.Player.Money = cash - w.FineAmount; } catch { }
                }
                // With deductCash false the warrant is removed with no charge.
                _warrants.Remove(w);
                try { OtbToast.Show(OtbToast.Severity.Money, "Fine paid", "$" + w.FineAmount.ToString("N0") + " deducted.", "money", 3200); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Pays warrants in order until the player's cash runs short, deducting each fine.
        /// Returns the total cash deducted.</summary>
        public static int PayAllOutstanding()
        {
            // Works on a local copy of cash and writes it back once at the end.
            int totalPaid = 0;
            try
            {
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                // Iterates a snapshot so that removing from _warrants does not break the
                // enumeration.
                List<Warrant> snapshot = _warrants.ToList();
                foreach (Warrant w in snapshot)
                {
                    // Stops at the first fine the player cannot afford, even if later ones are
                    // cheaper. With cash 3000 and fines [2500, 1000, 200], it pays 2500, leaves
                    // 500, and stops at 1000, so the 200 stays.
                    if (cash < w.FineAmount) break;
                    cash -= w.FineAmount;
                    totalPaid += w.FineAmount;
                    _warrants.Remove(w);
                }
                // Written back even when nothing was paid, in which case the value is unchanged.
                try { Game.Player.Money = cash; } catch { }
                if (totalPaid > 0)
                    try { OtbToast.Show(OtbToast.Severity.Money, "Fines cleared", "$" + totalPaid.ToString("N0") + " paid.", "money", 3400); } catch { }
                // The all-clear toast and the tracker clear happen only once the list is
                // completely empty.
                if (_warrants.Count == 0)
                {
                    try { OtbSituationTracker.Clear("warrants"); } catch { }
                    try { OtbToast.Show(OtbToast.Severity.Money, "Paper cleared", "no outstanding warrants.", "money", 3600); } catch { }
                }
            }
            catch { }
            return totalPaid;
        }

        /// <summary>Adds an automatic evasion warrant when a player flees a traffic stop. Triple the
        /// original fine (at least 1500), with the vehicle that just fled as the BOLO. The vehicle's
        /// model and colors at issue are stamped onto the warrant.</summary>
        public static void NoteEvasion(Vehicle veh, string originalReason, int originalFine)
        {
            try
            {
                string plate = "";
                if (veh != null && veh.Exists())
                    try { plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? ""; } catch { }
                // Triples the fine with a floor of 1500. A 400 fine becomes 1500, and an 800 fine
                // becomes 2400.
                int evasionFine = Math.Max(1500, originalFine * 3);
                string reason = "Felony evasion (" + (originalReason ?? "stop") + ")";
                // Passes the vehicle so model and colors are stamped from it, marks resisting
                // arrest, and leaves identity to inference.
                AddWarrant(reason, evasionFine, veh, true, false);
                // Shows the plate read here, which is empty when the vehicle was missing.
                try { UI.Notify("~r~~h~BOLO ISSUED~h~~s~ on " + plate + " — felony evading."); } catch { }
            }
            catch { }
        }

        /// <summary>Tracks the wanted-level high-water mark across a pursuit. When the wanted level drops
        /// back to zero and the player is neither dead nor being arrested, a pursuit of at least 8 seconds
        /// and 2 stars issues an evasion warrant sized off the peak star count, at most once per cooldown.
        /// Runs BEFORE the LPR tick so any new warrant gets caught in the same frame.</summary>
        private static int  _peakWantedThisPursuit = 0;
        /// <summary>
        /// True from the first tick with a wanted level until the tick it returns to zero. The
        /// capture fields below belong to that span.
        /// </summary>
        private static bool _inPursuit = false;
        /// <summary>
        /// A two-state machine. A nonzero wanted level starts or extends a pursuit, and a zero
        /// level ends it and decides whether to issue warrants. The plate, start position and zone
        /// are captured only once, at the start.
        /// </summary>
        private static void TickPursuitTracker()
        {
            try
            {
                Ped player = null;
                try { player = Game.Player?.Character; } catch { }
                // Without a live player ped the state is left exactly as it was.
                if (player == null || !player.Exists()) return;
                int curWanted = 0;
                try { curWanted = Game.Player.WantedLevel; } catch { }
                if (curWanted > 0)
                {
                    if (!_inPursuit)
                    {
                        // The capture fields are reset before they are read, so a failed read
                        // leaves empty or zero values instead of ones from the previous pursuit.
                        _inPursuit = true;
                        _peakWantedThisPursuit = curWanted;
                        _pursuitStartedAtGT = Game.GameTime;
                        _pursuitStartPos = Vector3.Zero;
                        _pursuitPlate = "";
                        _pursuitZoneLabel = "";
                        try
                        {
                            // The plate comes from the vehicle at the start of the chase.
                            // Switching cars mid-pursuit does not change it, and starting on foot
                            // leaves it empty.
                            if (player.IsInVehicle())
                            {
                                Vehicle curVeh = player.CurrentVehicle;
                                if (curVeh != null && curVeh.Exists())
                                    _pursuitPlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, curVeh) ?? "";
                            }
                        }
                        catch { }
                        try { _pursuitStartPos = player.Position; } catch { }
                        try { _pursuitZoneLabel = (Compat.WorldCompat.GetZoneNameLabel(_pursuitStartPos) ?? ""); } catch { }
                    }
                    else
                    {
                        // Tracks only the maximum, so a peak of 4 that falls to 2 before escape
                        // still counts as 4.
                        if (curWanted > _peakWantedThisPursuit) _peakWantedThisPursuit = curWanted;
                    }
                }
                else
                {
                    if (_inPursuit)
                    {
                        bool playerDead = false;
                        try { playerDead = player.IsDead; } catch { }
                        bool arrestedLike = false;
                        try { arrestedLike = Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player, true); } catch { }
                        // The duration is measured in game time, unlike the LPR throttles, which
                        // use Environment.TickCount.
                        int pursuitMs = Game.GameTime - _pursuitStartedAtGT;
                        int peakStars = _peakWantedThisPursuit;
                        // All pursuit state is cleared before any early return, so every drop to
                        // zero ends the pursuit whatever the outcome. The locals keep the captured
                        // values for the checks below.
                        _inPursuit = false;
                        int localPeakStars = peakStars;
                        Vector3 localStart = _pursuitStartPos;
                        string  localPlate = _pursuitPlate;
                        string  localZone  = _pursuitZoneLabel;
                        _peakWantedThisPursuit = 0;
                        _pursuitStartPos = Vector3.Zero;
                        _pursuitPlate = "";
                        _pursuitZoneLabel = "";
                        if (playerDead) return;
                        if (arrestedLike) return;
                        // Chases shorter than 8 seconds or peaking below 2 stars never produce a
                        // warrant.
                        if (pursuitMs < 8000) return;
                        if (localPeakStars < 2) return;
                        int now = Game.GameTime;
                        // Because _lastEvasionAtGT starts at -999999, the first qualifying escape
                        // always passes. The stamp is taken only after every other gate has
                        // passed.
                        if ((now - _lastEvasionAtGT) < EVASION_REPEAT_COOLDOWN_MS) return;
                        _lastEvasionAtGT = now;
                        int fineAmount; string reason;
                        // The default covers 5 stars and above. A 3-star escape gives 7500 and the
                        // 3-star reason.
                        switch (localPeakStars)
                        {
                            case 2: fineAmount = 2500;  reason = "Felony evasion (2-star pursuit)"; break;
                            case 3: fineAmount = 7500;  reason = "Felony evasion (3-star pursuit)"; break;
                            case 4: fineAmount = 20000; reason = "Aggravated felony evasion (4-star pursuit)"; break;
                            default: fineAmount = 50000;reason = "Federal evasion warrant (5-star pursuit)"; break;
                        }
                        // A zone label such as a district name is appended to the reason text, so
                        // it also appears in later reason-substring searches.
                        if (!string.IsNullOrEmpty(localZone)) reason += " — " + localZone;
                        bool anchored = false;
                        if (!string.IsNullOrEmpty(localPlate))
                        {
                            // Uses the string overload, so model and colors are stamped only if
                            // the player's current or last vehicle still carries that plate.
                            AddWarrant(reason + " (vehicle BOLO)", fineAmount, localPlate, true, false);
                            anchored = true;
                        }
                        else
                        {
                            string plateBasis = "";
                            // The plate-evidence result is only logged. No warrant is added on
                            // this path.
                            try { OtbSuspectProfile.HasVehiclePlateEvidenceNear(localStart, 180f, out plateBasis); }
                            catch { }
                            try { OtbCrashTrail.Log("WarrantSys.evasion_no_plate", "peak=" + localPeakStars + " basis=" + plateBasis); } catch { }
                        }
                        // At 3 stars or more, a second, plateless, identity-known warrant may be
                        // added at half the fine, for example 10000 for 4 stars. It then matches
                        // on any vehicle.
                        if (localPeakStars >= 3)
                        {
                            string idBasis = "";
                            bool idKnown = false;
                            try { idKnown = OtbSuspectProfile.HasPersonIdentityEvidenceNear(localStart, 180f, out idBasis); }
                            catch { }
                            if (idKnown)
                            {
                                string idReason = "Identified fugitive - outstanding " + localPeakStars + "-star pursuit";
                                if (!string.IsNullOrEmpty(idBasis)) idReason += " (" + idBasis + ")";
                                AddWarrant(idReason, fineAmount / 2, "", true, true);
                                anchored = true;
                            }
                            else
                            {
                                try { OtbCrashTrail.Log("WarrantSys.no_person_id", "peak=" + localPeakStars + " scene=" + localStart + " basis=" + idBasis); } catch { }
                            }
                        }
                        // With neither a plate warrant nor an identity warrant, nothing is
                        // recorded and the case ends here.
                        if (!anchored)
                        {
                            try { OtbToast.Show(OtbToast.Severity.Police, "Suspect escaped", "case stays unknown: no plate or identity proof.", "police", 5200); } catch { }
                            try { OtbCrashTrail.Log("WarrantSys.evasion_unidentified", "peak=" + localPeakStars + " ms=" + pursuitMs + " zone=" + localZone); } catch { }
                            return;
                        }
                        try { OtbToast.Show(OtbToast.Severity.Police, "Suspect escaped", "BOLO active. stay off the radar.", "police", 5200); } catch { }
                        try { OtbCrashTrail.Log("WarrantSys.evasion_issued", "peak=" + localPeakStars + " ms=" + pursuitMs + " plate=" + localPlate + " zone=" + localZone); } catch { }
                    }
                }
            }
            catch { }
        }
        private const int EVASION_REPEAT_COOLDOWN_MS = 60000;
        private static int  _pursuitStartedAtGT = 0;
        private static Vector3 _pursuitStartPos = Vector3.Zero;
        private static string  _pursuitPlate = "";
        private static string  _pursuitZoneLabel = "";
        /// <summary>
        /// Far enough in the past that the first cooldown check always passes. Wipe restores it.
        /// </summary>
        private static int  _lastEvasionAtGT = -999999;

        /// <summary>Build a human-readable headline for a warrant the player is currently being matched against,
        /// combining the warrant reason with the plate and BOLO description.</summary>
        public static string DescribeForVehicle(Warrant w, Vehicle veh)
        {
            try
            {
                if (w == null) return "";
                string reason = w.Reason ?? "";
                if (string.IsNullOrEmpty(w.PlateAtIssue) && w.VehicleModelHash == 0)
                    return reason;
                string actualPlate = "";
                int actualPrimary = -1;
                if (veh != null && veh.Exists())
                {
                    try { actualPlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? ""; }
                    catch { }
                    try
                    {
                        OutputArgument pA = new OutputArgument();
                        OutputArgument sA = new OutputArgument();
                        Function.Call(Hash.GET_VEHICLE_COLOURS, veh, pA, sA);
                        actualPrimary = pA.GetResult<int>();
                    }
                    catch { }
                }
                // A warrant plate "ABC123" matches a live plate "abc123", because the comparison
                // ignores case.
                bool plateMatched = !string.IsNullOrEmpty(w.PlateAtIssue)
                    && string.Equals(w.PlateAtIssue, actualPlate, StringComparison.OrdinalIgnoreCase);
                // Color ids within 2 of each other count as the same color, so 27 and 29 match but
                // 27 and 30 do not. Either side being -1 means no color match.
                bool colorMatched = w.PrimaryColorAtIssue >= 0 && actualPrimary >= 0
                    && Math.Abs(w.PrimaryColorAtIssue - actualPrimary) <= 2;
                string boloSummary = DescribeVehicleBolo(w);
                // With plate and color both matching, the full BOLO is shown, for example "reason
                // | BOLO: red Buffalo plate ABC123".
                if (plateMatched && colorMatched)
                    return reason + " | BOLO: " + boloSummary;
                else if (plateMatched)
                    return reason + " | plate " + w.PlateAtIssue + " still hot; original BOLO was " + boloSummary;
                else if (!string.IsNullOrEmpty(w.PlateAtIssue))
                    return reason + " | original hot plate " + w.PlateAtIssue;
                else
                    return reason;
            }
            catch { return w != null ? (w.Reason ?? "") : ""; }
        }

        /// <summary>
        /// Falls back to the player's last vehicle when on foot. It stamps nothing unless that
        /// vehicle's plate equals the warrant plate, so another car's model is never recorded.
        /// </summary>
        private static void TryAttachCurrentVehicleSignature(Warrant w)
        {
            try
            {
                if (w == null || string.IsNullOrEmpty(w.PlateAtIssue)) return;
                Vehicle veh = null;
                Ped player = Game.Player?.Character;
                if (player != null && player.Exists())
                {
                    try { if (player.IsInVehicle()) veh = player.CurrentVehicle; }
                    catch { }
                    if (veh == null)
                    {
                        try { veh = player.LastVehicle; }
                        catch { }
                    }
                }
                if (veh == null || !veh.Exists()) return;
                string vehPlate = "";
                try { vehPlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? ""; }
                catch { }
                if (!string.Equals(vehPlate, w.PlateAtIssue, StringComparison.OrdinalIgnoreCase)) return;
                AttachVehicleSignature(w, veh);
            }
            catch { }
        }

        /// <summary>
        /// Overwrites any earlier signature. Each read is guarded separately, so a failed color
        /// read can still leave the model stored.
        /// </summary>
        private static void AttachVehicleSignature(Warrant w, Vehicle veh)
        {
            try
            {
                if (w == null || veh == null || !veh.Exists()) return;
                try { w.VehicleModelHash = veh.Model.Hash; } catch { }
                try { w.VehicleModelName = (veh.DisplayName ?? ""); } catch { }
                try
                {
                    OutputArgument pA = new OutputArgument();
                    OutputArgument sA = new OutputArgument();
                    Function.Call(Hash.GET_VEHICLE_COLOURS, veh, pA, sA);
                    w.PrimaryColorAtIssue   = pA.GetResult<int>();
                    w.SecondaryColorAtIssue = sA.GetResult<int>();
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Any non-empty plate means the warrant is vehicle-bound, never identity-known. Otherwise
        /// the lowercased reason is checked for keywords by substring, and any single hit makes it
        /// known.
        /// </summary>
        private static bool InferIdentityKnown(string reason, string plate, bool resistArrest)
        {
            try
            {
                if (!string.IsNullOrEmpty(plate)) return false;
                string t = (reason ?? "").ToLowerInvariant();
                if (t.Contains("identified")) return true;
                if (t.Contains("court")) return true;
                if (t.Contains("collections")) return true;
                if (t.Contains("rent")) return true;
                if (t.Contains("eviction")) return true;
                if (t.Contains("unpaid traffic")) return true;
                if (t.Contains("unpaid ticket")) return true;
                if (t.Contains("probation")) return true;
                if (t.Contains("bail")) return true;
                if (t.Contains("in your name")) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Precedence is plate, then person warrant, then a vehicle model with neither, then
        /// "unconfirmed suspect".
        /// </summary>
        private static string WarrantFooter(Warrant w)
        {
            try
            {
                if (w == null) return "warrant";
                if (!string.IsNullOrEmpty(w.PlateAtIssue)) return "plate " + w.PlateAtIssue;
                if (w.IdentityKnown) return "person warrant";
                if (w.VehicleModelHash != 0) return "vehicle BOLO";
            }
            catch { }
            return "unconfirmed suspect";
        }

        /// <summary>Human-readable warrant vehicle BOLO. Combines the locked primary color with the vehicle model
        /// (DisplayName, e.g. "Buffalo") and the plate if known. Falls back to "vehicle" on a sparse record.</summary>
        public static string DescribeVehicleBolo(Warrant w)
        {
            try
            {
                if (w == null) return "vehicle";
                List<string> parts = new List<string>();
                if (w.PrimaryColorAtIssue >= 0) parts.Add(ColorWord(w.PrimaryColorAtIssue));
                if (!string.IsNullOrEmpty(w.VehicleModelName)) parts.Add(w.VehicleModelName);
                else if (w.VehicleModelHash != 0) parts.Add("vehicle");
                if (!string.IsNullOrEmpty(w.PlateAtIssue)) parts.Add("plate " + w.PlateAtIssue);
                return parts.Count == 0 ? "vehicle" : string.Join(" ", parts);
            }
            catch { return "vehicle"; }
        }

        /// <summary>Native GTA-V vehicle color id to English word. The mapping covers the
        /// named families of the standard palette (black, gray, red, dark red, yellow, orange, green,
        /// blue, purple, pink, white) plus a wildcard fallback. Tolerance for
        /// the warrant-vs-current color check is applied at the call site, not here.</summary>
        public static string ColorWord(int id)
        {
            // Only the listed ids get a named word. Every other id, including -1, falls to
            // "colored".
            switch (id)
            {
                case 0: case 132: return "black";
                case 1: case 2: case 3: case 4: case 5: case 6: case 7: case 8: return "gray";
                case 11: case 12: case 27: return "red";
                case 13: case 14: case 28: case 29: case 47: return "dark red";
                case 33: case 34: case 35: case 36: return "yellow";
                case 38: case 39: case 40: return "orange";
                case 49: case 50: case 51: case 52: case 53: case 54: case 55: case 64: case 65: return "green";
                case 61: case 62: case 63: case 66: case 67: case 68: case 69: case 70: case 71: return "blue";
                case 75: case 76: return "purple";
                case 88: case 89: return "pink";
                case 111: case 112: return "white";
                default: return "colored";
            }
        }

        /// <summary>
        /// Writes one W element per warrant. idKnown is stored as 1 or 0, and resist as boolean
        /// text. On any failure an empty Warrants element is returned, so callers always get an
        /// element.
        /// </summary>
        public static System.Xml.Linq.XElement Save()
        {
            try
            {
                System.Xml.Linq.XElement el = new System.Xml.Linq.XElement("Warrants");
                foreach (Warrant w in _warrants)
                {
                    el.Add(new System.Xml.Linq.XElement("W",
                        new System.Xml.Linq.XAttribute("reason", w.Reason ?? ""),
                        new System.Xml.Linq.XAttribute("fine", w.FineAmount),
                        new System.Xml.Linq.XAttribute("plate", w.PlateAtIssue ?? ""),
                        new System.Xml.Linq.XAttribute("issued", w.IssuedGameTime),
                        new System.Xml.Linq.XAttribute("resist", w.ResistArrest),
                        new System.Xml.Linq.XAttribute("idKnown", w.IdentityKnown ? 1 : 0),
                        new System.Xml.Linq.XAttribute("vehHash", w.VehicleModelHash),
                        new System.Xml.Linq.XAttribute("vehModel", w.VehicleModelName ?? ""),
                        new System.Xml.Linq.XAttribute("primary", w.PrimaryColorAtIssue),
                        new System.Xml.Linq.XAttribute("secondary", w.SecondaryColorAtIssue)));
                }
                return el;
            }
            catch { return new System.Xml.Linq.XElement("Warrants"); }
        }

        /// <summary>
        /// Clears the list first, so a null element leaves no warrants.
        /// </summary>
        public static void Load(System.Xml.Linq.XElement el)
        {
            _warrants.Clear();
            if (el == null) return;
            try
            {
                // Each record has its own try, so a malformed W is skipped while the rest still
                // load.
                foreach (System.Xml.Linq.XElement w in el.Elements("W"))
                {
                    try
                    {
                        Warrant rec = new Warrant
                        {
                            Reason = (string)w.Attribute("reason") ?? "",
                            FineAmount = (int?)w.Attribute("fine") ?? 0,
                            PlateAtIssue = (string)w.Attribute("plate") ?? "",
                            IssuedGameTime = (int?)w.Attribute("issued") ?? 0,
                            ResistArrest = (bool?)w.Attribute("resist") ?? false,
                            IdentityKnown = w.Attribute("idKnown") != null ? ((int?)w.Attribute("idKnown") ?? 0) == 1 : InferIdentityKnown((string)w.Attribute("reason") ?? "", (string)w.Attribute("plate") ?? "", (bool?)w.Attribute("resist") ?? false),
                            VehicleModelHash = (int?)w.Attribute("vehHash") ?? 0,
                            VehicleModelName = (string)w.Attribute("vehModel") ?? "",
                            PrimaryColorAtIssue = (int?)w.Attribute("primary") ?? -1,
                            SecondaryColorAtIssue = (int?)w.Attribute("secondary") ?? -1
                        };
                        _warrants.Add(rec);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>DEV-only: erases every outstanding warrant. This method performs no gating itself.</summary>
        public static void DEV_ClearAll()
        {
            // Empties only the list. Pursuit state and timers stay as they are, unlike in Wipe.
            _warrants.Clear();
        }

        /// <summary>
        /// Resets the list, the LPR timers, the pursuit capture and the evasion cooldown to their
        /// starting values.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                _warrants.Clear();
                _lastLprTickAtMs          = 0;
                _lastFireLprStopAtMs      = 0;
                _inPursuit                = false;
                _peakWantedThisPursuit    = 0;
                _pursuitStartedAtGT       = 0;
                _pursuitStartPos          = Vector3.Zero;
                _pursuitPlate             = "";
                _pursuitZoneLabel         = "";
                _lastEvasionAtGT          = -999999;
            }
            catch { }
        }

        public static void OnTick()
        {
            // The pursuit tracker runs first so that an evasion warrant issued this tick can be
            // matched by the scan below.
            TickPursuitTracker();
            TickBoloEvasionClear();
            try
            {
                int now = Environment.TickCount;
                // The timestamp is updated before the remaining checks, so a tick that bails out
                // later still uses up its 3-second interval.
                if (_lastLprTickAtMs != 0 && now - _lastLprTickAtMs < LPR_INTERVAL_MS) return;
                _lastLprTickAtMs = now;
                if (_warrants.Count == 0) return;
                // Holds further plate-read stops for 60 seconds after one fires.
                if (_lastFireLprStopAtMs != 0 && now - _lastFireLprStopAtMs < LPR_COOLDOWN_MS) return;
                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists() || !player.IsAlive) return;
                if (!player.IsInVehicle()) return;
                Vehicle veh = null;
                try { veh = player.CurrentVehicle; } catch { }
                if (veh == null || !veh.Exists()) return;
                string plate = "";
                try { plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? ""; } catch { }
                // Only the vehicle the player is sitting in is matched, never a last vehicle.
                List<Warrant> matches = GetActiveForPlayer(veh);
                if (matches.Count == 0) return;
                Ped[] nearby = null;
                // The scan covers peds within 80 units of the player.
                try { nearby = World.GetNearbyPeds(player, 80.0f); } catch { }
                if (nearby == null) return;
                Ped adjacentCop = null;
                foreach (Ped p in nearby)
                {
                    if (p == null || !p.Exists()) continue;
                    if (p.IsDead) continue;
                    if (p == player) continue;
                    bool isCop = false;
                    // Treats a ped type of 6 as police.
                    try { isCop = Function.Call<int>(Hash.GET_PED_TYPE, p) == 6; } catch { }
                    if (!isCop) continue;
                    bool inSight = false;
                    // The cop must have a clear line of sight to the player's vehicle, not just be
                    // nearby. The first such cop ends the search.
                    try { inSight = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, p, veh, 17); } catch { }
                    if (inSight) { adjacentCop = p; break; }
                }
                if (adjacentCop == null) return;
                // The cooldown starts only when a stop actually fires.
                _lastFireLprStopAtMs = now;
                // Only the first hit, the oldest matching warrant, is described and passed to the
                // stop.
                string descParts = DescribeForVehicle(matches[0], veh);
                try { UI.Notify("~o~LPR HIT~s~ — " + descParts); } catch { }
                try
                {
                    OtbAmbientEncounters.ExternallyTriggerWarrantStop(veh, descParts);
                }
                catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("WarrantSys.lpr.ex", ex.Message); } catch { } }
        }

        /// <summary>Lets a hit-and-run BOLO go cold. A warrant that carries both a plate and a vehicle
        /// signature, whose reason mentions a hit-and-run, and whose model matches the player's current
        /// vehicle is cleared once the player's vehicle has BOTH a different plate and a primary color more
        /// than 2 ids away from the one recorded at issue. All other warrants keep holding.</summary>
        private static void TickBoloEvasionClear()
        {
            // Runs at most every 5 seconds, on its own timer separate from the LPR scan.
            try
            {
                int now = Environment.TickCount;
                if (_lastBoloEvadeCheckAtMs != 0 && now - _lastBoloEvadeCheckAtMs < 5000) return;
                _lastBoloEvadeCheckAtMs = now;
                if (_warrants.Count == 0) return;

                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists() || !player.IsAlive) return;
                if (!player.IsInVehicle()) return;
                Vehicle veh = null;
                try { veh = player.CurrentVehicle; } catch { }
                if (veh == null || !veh.Exists()) return;

                // Resolve the player's current paint signature (model hash + primary color).
                int currentHash = 0;
                try { currentHash = veh.Model.Hash; } catch { }
                string currentPlate = "";
                try { currentPlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? ""; } catch { }
                int currentPrimary = -1;
                try
                {
                    OutputArgument primaryOut = new OutputArgument();
                    OutputArgument secondaryOut = new OutputArgument();
                    Function.Call(Hash.GET_VEHICLE_COLOURS, veh, primaryOut, secondaryOut);
                    currentPrimary = primaryOut.GetResult<int>();
                }
                catch { }
                // A model or color read failure skips the whole pass rather than treating the
                // values as changed.
                if (currentHash == 0 || currentPrimary < 0) return;

                // Iterates backwards because matching warrants are removed in place.
                for (int i = _warrants.Count - 1; i >= 0; i--)
                {
                    Warrant w = _warrants[i];
                    if (w == null) continue;
                    // Only hit-and-run warrants with both a vehicle signature and a plate can go cold.
                    if (w.VehicleModelHash == 0 || string.IsNullOrEmpty(w.PlateAtIssue)) continue;
                    if ((w.Reason ?? "").IndexOf("Hit-and-run", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Only the same model can wash a BOLO. Changing to a different car keeps the
                    // warrant.
                    if (w.VehicleModelHash != currentHash) continue;
                    // Only when BOTH the color shifted beyond ±2 AND the plate changed do we wash it.
                    bool plateChanged = !string.Equals(w.PlateAtIssue, currentPlate, StringComparison.OrdinalIgnoreCase);
                    bool colorShifted = w.PrimaryColorAtIssue >= 0 && Math.Abs(w.PrimaryColorAtIssue - currentPrimary) > 2;
                    // A warrant with primary 27 and plate "ABC123", on a same-model car now
                    // painted 29, stays, because the difference is only 2. Repainted to 70 with
                    // plate "XYZ", it is cleared.
                    if (!plateChanged || !colorShifted) continue;
                    // The description is captured before removal so the toast can quote the old
                    // BOLO.
                    string priorDesc = DescribeVehicleBolo(w);
                    _warrants.RemoveAt(i);
                    try { OtbToast.Show(OtbToast.Severity.Police, "BOLO gone cold", "new color and new plates beat the description (" + priorDesc + ").", "police", 5200); } catch { }
                    try { OtbCrashTrail.Log("WarrantSys.boloEvaded", "reason=" + w.Reason); } catch { }
                }
            }
            catch { }
        }
    }
}
