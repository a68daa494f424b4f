/*
 * Keeps a register of vehicle records keyed by plate and uses it to track per-car ownership, theft
 * flags, tags, insurance and car-note debt. OnTick runs at most once a second and starts three
 * background jobs on their own timers: the owned-car respawn sweep, insurance billing, and
 * registration and note billing. It then updates the record of the car the player is sitting in: a
 * first entry may file a stolen report, and driving time adds up and can auto-register the car.
 * Mutators get or create a record through EnsureRecord, change its flags, then call
 * CaptureSnapshot to copy the plate, position, paint, mods and health back onto it. Save and Load
 * turn every record into XML attributes and back, and SpawnOwnedVehicle rebuilds a parked
 * registered car from that snapshot through ApplySavedSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Real GTA V vehicle registry — tracks EVERY unique vehicle instance
    /// the player has driven, keyed by license plate.
    ///
    ///   • Each car has a unique RegInfo record (plate + driven time).
    ///   • With AutoRegisterByDriving on, a car becomes REGISTERED TO YOU
    ///     only after you've driven it for SECONDS_TO_REGISTER seconds of
    ///     cumulative time.
    ///   • Once registered, plate-specific. Garaging works by plate.
    ///   • Registration tags, insurance and car notes are kept per plate.
    /// </summary>
    internal static class OtbVehicleRegistry
    {
        /// <summary>
        /// Total counted driving seconds a car needs before AutoRegisterByDriving registers it,
        /// which is five minutes of ticks at or above REG_TICK_DRIVE_MIN_SPEED.
        /// </summary>
        private const float SECONDS_TO_REGISTER = 300f;

        /// <summary>
        /// Speed threshold for counting driving time. A tick where the car moves slower than this
        /// adds nothing to SecondsDriven, so sitting in a stopped car never counts toward
        /// registration.
        /// </summary>
        private const float REG_TICK_DRIVE_MIN_SPEED = 1f;

        /// <summary>
        /// Minimum gap, in Environment.TickCount milliseconds, between two owned-vehicle respawn
        /// sweeps.
        /// </summary>
        private const int OWNED_SWEEP_MS = 4000;

        /// <summary>
        /// Days between insurance premium charges. Each charge, paid or missed, moves
        /// InsuranceNextDueDay forward by this amount.
        /// </summary>
        private const int VEHICLE_POLICY_PERIOD_DAYS = 7;

        /// <summary>
        /// Radius around a saved park position. The player must be within it for an owned car to be
        /// respawned there, unless a caller forces the spawn.
        /// </summary>
        private const float OWNED_SPAWN_DISTANCE = 220f;

        /// <summary>
        /// When false, OnTick files no stolen reports for cars that are not registered to the
        /// player.
        /// </summary>
        public static bool ReportStolenEnabled = true;

        /// <summary>
        /// Length of one registration term in TodayStamp days. It is also the cap on overdue days
        /// that ProcessVehicleAdmin charges for.
        /// </summary>
        private const int REGISTRATION_PERIOD_DAYS = 30;

        /// <summary>
        /// Base charge put into RegistrationBalance when tags expire. Each overdue day adds 15 on
        /// top.
        /// </summary>
        private const int REGISTRATION_RENEWAL_FEE = 280;

        /// <summary>
        /// The DMV, fake-tag, VIN-scrub and plate-transfer prices are only exposed through the
        /// read-only properties below. No method in this class deducts them, so callers must take
        /// the money themselves.
        /// </summary>
        private const int DMV_REGISTRATION_COST = 600;

        private const int FAKE_TAG_COST = 850;

        private const int VIN_SCRUB_COST = 2200;

        private const int PLATE_TRANSFER_COST = 300;

        /// <summary>
        /// Days between car-note charges. ProcessVehicleAdmin moves CarNoteNextDueDay forward by
        /// this amount for each period it bills.
        /// </summary>
        private const int CAR_NOTE_PERIOD_DAYS = 7;

        /// <summary>
        /// Cash that StartTitleLoan adds to the player's money when it opens a loan.
        /// </summary>
        private const int TITLE_LOAN_PAYOUT = 2500;

        /// <summary>
        /// Debt a title loan creates. It is twice the payout, so the player repays 5000 after
        /// receiving 2500.
        /// </summary>
        private const int TITLE_LOAN_BALANCE = 5000;

        /// <summary>
        /// Weekly note charge. A 5000 balance takes 11 charges of 420, then a final charge of 380,
        /// because a charge never takes more than the balance left.
        /// </summary>
        private const int TITLE_LOAN_WEEKLY = 420;

        /// <summary>
        /// Read-only views of the price constants, so menus can show them while the values stay
        /// fixed at runtime.
        /// </summary>
        public static int RegistrationRenewalFee => REGISTRATION_RENEWAL_FEE;

        public static int DmvRegistrationCost => DMV_REGISTRATION_COST;

        public static int FakeTagCost => FAKE_TAG_COST;

        public static int VinScrubCost => VIN_SCRUB_COST;

        public static int PlateTransferCost => PLATE_TRANSFER_COST;

        public static int TitleLoanPayout => TITLE_LOAN_PAYOUT;

        public static int TitleLoanBalance => TITLE_LOAN_BALANCE;

        public static int TitleLoanWeekly => TITLE_LOAN_WEEKLY;

        /// <summary>
        /// Mutable record for one plate. It holds identity, theft flags, a respawn snapshot, and
        /// per-car insurance, registration and finance state. The same object is the dictionary
        /// value, so a change made through any accessor that returns it is seen by every other
        /// method and written by Save.
        /// </summary>
        public sealed class RegInfo
        {
            public string Plate = "";

            public string Model = "";

            /// <summary>
            /// Added to by OnTick from the real milliseconds between ticks while the car moves. It
            /// drives auto-registration and is raised to at least SECONDS_TO_REGISTER when a car is
            /// force-registered or parked.
            /// </summary>
            public float SecondsDriven = 0f;

            /// <summary>
            /// Main ownership flag. MarkStolen and ApplyFakeTag clear it, and OwnedVehicles, the
            /// billing sweeps and the debt rows only see records where it is true.
            /// </summary>
            public bool Registered = false;

            /// <summary>
            /// The register's own theft flag. IsStolen ORs it with the game's stolen flag, and
            /// while it is set the car cannot auto-register.
            /// </summary>
            public bool Stolen = false;

            public bool Reported = false;  // we already fired a police report

            public bool WarrantPending = false;  // waiting for wanted level to roll

            /// <summary>
            /// Generated from the plate's hash in EnsureRecord. It is shown as the legal owner of
            /// cars that are not registered to the player.
            /// </summary>
            public string OwnerName = "";

            /// <summary>
            /// Game.GameTime at the last sighting or snapshot. OwnedVehicles lists the newest first
            /// by this value.
            /// </summary>
            public int LastSeenGameTime = 0;

            /// <summary>
            /// Entity handle from the last snapshot or spawn. Save does not write it, so it is 0
            /// after Load until the car is snapshotted or spawned again.
            /// </summary>
            internal int RuntimeHandle = 0;

            // ─── Persistable spawn snapshot ──────────────────────────
            // Saved by plate so registered cars can be respawned
            // by plate later (plate-keyed, not STOP_AND_SAVE).
            public int ModelHash = 0;
            /// <summary>
            /// Set by CaptureSnapshot. MaintainOwnedVehicles only respawns records with Parked true
            /// and a nonzero ModelHash, and TryRepossession clears it so an impounded car is not
            /// rebuilt.
            /// </summary>
            public bool Parked = false;
            /// <summary>
            /// The park position defaults to the world origin. SpawnOwnedVehicle refuses any
            /// position within 0.1 of the origin, so a record without a real snapshot is not
            /// spawned there.
            /// </summary>
            public float ParkX = 0f;
            public float ParkY = 0f;
            public float ParkZ = 0f;
            public float ParkHeading = 0f;
            /// <summary>
            /// Colour and tint fields use -1 to mean not captured. ApplySavedSnapshot skips any
            /// value below zero, so a partial record leaves the spawned car's own defaults in
            /// place.
            /// </summary>
            public int PrimaryColor = -1;
            public int SecondaryColor = -1;
            public int WindowTint = -1;

            // Per-car vehicle insurance, so a fresh replacement car must
            // be insured again.
            public string InsuranceProvider = "";
            public string InsuranceTier = "";
            /// <summary>
            /// Premium charged each period. HasCoveredPolicy requires it to be above zero, so a
            /// policy with a zero premium gives no cover.
            /// </summary>
            public int InsuranceWeekly = 0;
            /// <summary>
            /// Upper limit on what the player pays per claim in TryFileVehicleClaimForCurrentCar.
            /// </summary>
            public int InsuranceDeductible = 0;
            /// <summary>
            /// TodayStamp day of the next premium charge. A value of 0 means no billing schedule,
            /// and ProcessVehicleInsurance skips such records.
            /// </summary>
            public int InsuranceNextDueDay = 0;
            /// <summary>
            /// Unpaid premiums pile up here, one weekly amount for each missed period.
            /// </summary>
            public int InsuranceBalance = 0;
            /// <summary>
            /// Count of missed premiums in a row. At 2 or more the policy shows as lapsed and gives
            /// no cover, at 4 InsuranceCanceled is set, and a successful charge resets the count to
            /// 0.
            /// </summary>
            public int InsuranceMissed = 0;
            /// <summary>
            /// A cancelled policy is no longer billed. Paying its balance removes the policy
            /// instead of reinstating it.
            /// </summary>
            public bool InsuranceCanceled = false;

            // Vehicle registration, DMV provenance, and finance. Keep this on
            // the exact RegInfo so swapping cars cannot transfer a clean title.
            public int RegistrationIssuedDay = 0;
            /// <summary>
            /// TodayStamp day the tags expire. A value of 0 means no expiry date, which
            /// IsRegistrationCurrent and RegistrationLabel treat as valid.
            /// </summary>
            public int RegistrationExpiresDay = 0;
            /// <summary>
            /// Renewal debt that ProcessVehicleAdmin raises once per expiry. While it is above
            /// zero, no further charge is added.
            /// </summary>
            public int RegistrationBalance = 0;
            public int RegistrationMissed = 0;
            /// <summary>
            /// Free text shown by the labels. When the car is registered, an empty value is shown
            /// as a plain DMV title.
            /// </summary>
            public string TitleStatus = "";
            /// <summary>
            /// A fake tag makes registration never current and stops OnTick from filing stolen
            /// reports for the car. A VIN scrub keeps the car registered but changes its ownership
            /// label.
            /// </summary>
            public bool FakeTag = false;
            public bool VinScrubbed = false;
            /// <summary>
            /// Set after 3 missed note charges. Once misses reach 4, ProcessVehicleAdmin calls
            /// TryRepossession.
            /// </summary>
            public bool RepoPending = false;
            /// <summary>
            /// The car note is billed only while the weekly amount, the next due day and the
            /// balance are all above zero.
            /// </summary>
            public int CarNoteWeekly = 0;
            public int CarNoteBalance = 0;
            public int CarNoteNextDueDay = 0;
            public int CarNoteMissed = 0;

            // A broader spawn snapshot. Older registered vehicles keep
            // defaults and are completed the next time the player drives
            // them. Values are persisted by plate.
            public int PlateType = -1;
            /// <summary>
            /// Pearlescent and wheel colours are read and written together through the
            /// extra-colours native.
            /// </summary>
            public int PearlescentColor = -1;
            public int WheelColor = -1;
            public int WheelType = -1;
            public int RimColor = -1;
            public int TrimColor = -1;
            public int DashboardColor = -1;
            /// <summary>
            /// Colours are stored as A,R,G,B decimal text by ColorToString. An empty or badly
            /// formed string is ignored when the snapshot is applied.
            /// </summary>
            public string TireSmokeColor = "";
            public string NeonColor = "";
            /// <summary>
            /// Float snapshot values use -1 for not captured. BodyHealth and EngineHealth are
            /// applied only when above zero.
            /// </summary>
            public float DirtLevel = -1f;
            public float BodyHealth = -1f;
            public float EngineHealth = -1f;
            public float FuelLevel = -1f;
            /// <summary>
            /// Stored as 1 or 0 so that -1 can mean not captured.
            /// </summary>
            public int CanTiresBurst = -1;
            public int Livery = -1;
            /// <summary>
            /// Custom-tyre variation of the front-wheel mod, reapplied together with that mod's
            /// index.
            /// </summary>
            public bool CustomTire = false;
            /// <summary>
            /// Keyed by enum member name so Save can use the keys as XML element names.
            /// ApplySavedSnapshot parses the names back and skips any that no longer match an enum
            /// member.
            /// </summary>
            public Dictionary<string, int> Mods = new Dictionary<string, int>();
            public Dictionary<string, bool> ToggleMods = new Dictionary<string, bool>();
            public Dictionary<string, bool> Neons = new Dictionary<string, bool>();
        }

        /// <summary>
        /// One insurance option the player can buy. ApplyVehicleInsurance copies its premium and
        /// deductible onto the RegInfo, so an existing policy keeps its numbers if the catalog
        /// entry later changes.
        /// </summary>
        public sealed class VehiclePolicyPlan
        {
            /// <summary>
            /// Provider and tier joined with a pipe. It is used as the policy id in the insurance
            /// log line.
            /// </summary>
            public string Key => Provider + "|" + Tier;

            public string Provider = "";

            public string Tier = "";

            public int WeeklyPremium = 0;

            public int Deductible = 0;

            public string Blurb = "";
        }

        /// <summary>
        /// Plan catalog is a flat list of (provider, tier, premium,
        /// deductible, blurb), ordered by provider. Cheaper providers
        /// carry higher deductibles.
        /// </summary>
        public static readonly VehiclePolicyPlan[] VehiclePolicyCatalog =
        {
            new VehiclePolicyPlan { Provider = "Davis Discount Auto", Tier = "Liability", WeeklyPremium = 175, Deductible = 2500, Blurb = "Cheap legal cover. High deductible, but cops see valid insurance." },
            new VehiclePolicyPlan { Provider = "Davis Discount Auto", Tier = "Standard", WeeklyPremium = 340, Deductible = 1500, Blurb = "Budget cover with a lower deductible." },
            new VehiclePolicyPlan { Provider = "Davis Discount Auto", Tier = "Full",     WeeklyPremium = 560, Deductible = 900,  Blurb = "Davis's best plan. Still Davis, but it works." },
            new VehiclePolicyPlan { Provider = "Pillbox Mutual",      Tier = "Liability", WeeklyPremium = 220, Deductible = 1800, Blurb = "Solid liability cover from a real adjuster's office." },
            new VehiclePolicyPlan { Provider = "Pillbox Mutual",      Tier = "Standard", WeeklyPremium = 420, Deductible = 1000, Blurb = "Balanced daily-driver coverage." },
            new VehiclePolicyPlan { Provider = "Pillbox Mutual",      Tier = "Full",     WeeklyPremium = 690, Deductible = 600,  Blurb = "Low deductible, fast claims." },
            new VehiclePolicyPlan { Provider = "Vinewood Shield",     Tier = "Liability", WeeklyPremium = 290, Deductible = 1200, Blurb = "Premium liability for people who like calls answered." },
            new VehiclePolicyPlan { Provider = "Vinewood Shield",     Tier = "Standard", WeeklyPremium = 540, Deductible = 700,  Blurb = "Premium cover for premium drivers." },
            new VehiclePolicyPlan { Provider = "Vinewood Shield",     Tier = "Full",     WeeklyPremium = 880, Deductible = 300,  Blurb = "Top shelf policy, lowest deductible." }
        };

        /// <summary>
        /// Holds one RegInfo per plate, with case-insensitive keys that always go through
        /// NormalizePlate first, so "ab-12" and "AB12" reach the same record. To change a record's
        /// plate, remove the old key and insert the new one, as TryChangePlate and
        /// TransferPlateFromOwned do.
        /// </summary>
        private static readonly Dictionary<string, RegInfo> _byPlate = new Dictionary<string, RegInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Environment.TickCount of the last OnTick that ran. A value of 0 means no tick has run
        /// yet, so the first tick counts as one second.
        /// </summary>
        private static int _lastTickAtMs = 0;

        private static int _lastDriveAtMs = 0;

        /// <summary>
        /// Plate of the car the player sat in on the previous tick. A different plate marks a new
        /// entry and triggers the stolen-report check, and the value is cleared whenever the player
        /// is on foot.
        /// </summary>
        private static string _lastDrivePlate = "";

        /// <summary>
        /// Last run times of the respawn sweep, insurance billing and admin billing. Each uses 0
        /// for never run, and Wipe resets all of them.
        /// </summary>
        private static int _lastOwnedSweepAtMs = 0;

        private static int _lastInsuranceBillAtMs = 0;

        private static int _lastVehicleAdminAtMs = 0;

        /// <summary>
        /// Random source that GeneratePlate draws plate numbers from.
        /// </summary>
        private static readonly Random _rng = new Random();

        // If true, cars become REGISTERED after the player drives them
        // for SECONDS_TO_REGISTER. If false, ownership is purely manual.
        public static bool AutoRegisterByDriving = false;

        /// <summary>
        /// Name pools for RandomOwnerName. The first name is picked by the seed modulo this array's
        /// length, and the surname by the seed divided by 7 modulo the other array's length.
        /// </summary>
        private static readonly string[] _ownerFirsts =
        {
            "Maria", "Robert", "Jose", "James", "Linda", "Michael",
            "Patricia", "David", "Jennifer", "John", "Susan", "Daniel",
            "Carlos", "Karen", "Marcus", "Crystal", "Andre", "Tanya",
            "Devon", "Latoya", "Trey", "Latrell", "Felicia", "Quan"
        };

        private static readonly string[] _ownerLasts =
        {
            "Hernandez", "Williams", "Johnson", "Brown", "Davis",
            "Martinez", "Anderson", "Taylor", "Thomas", "Jackson",
            "White", "Harris", "Robinson", "Walker", "Allen", "Young",
            "King", "Booker", "Holloway", "Carter", "Reed", "Bryant",
            "Bell", "Ortiz"
        };

        // ═══════════════════════════════════════════════════════════════
        // PUBLIC QUERIES
        // ═══════════════════════════════════════════════════════════════

        public static bool IsRegisteredToPlayer(Vehicle veh)
        {
            // Checks the stash car first, then the record for the plate. A car with no readable
            // plate or no record counts as not registered, and any exception also returns false.
            try
            {
                if (veh == null || !veh.Exists()) return false;

                // A stash-spawned drug car is registered to the player even
                // before it becomes a roster entry.
                try
                {
                    // The match is by entity handle, so the stash car passes even when its plate
                    // has no record or only an unregistered one.
                    if (LSL.pStashVehicle?.drugCar != null && LSL.pStashVehicle.drugCar != null
                        && LSL.pStashVehicle.drugCar.Handle == veh.Handle) return true;
                }
                catch {}

                // Only the Registered flag decides the answer here. A car with a fake tag or
                // expired tags still counts as registered if the flag is set.
                string plate = GetPlate(veh);
                if (string.IsNullOrEmpty(plate)) return false;
                if (_byPlate.TryGetValue(plate, out RegInfo r))
                    return r.Registered;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when either the game's stolen flag or the record's Stolen flag is set. A
        /// failing native call counts as not stolen, and the check falls through to the record.
        /// </summary>
        public static bool IsStolen(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return false;
                bool engineStolen = false;
                try { engineStolen = Function.Call<bool>(Hash.IS_VEHICLE_STOLEN, veh); }
                catch {}
                if (engineStolen) return true;
                // Our own report flag
                string plate = GetPlate(veh);
                if (!string.IsNullOrEmpty(plate) && _byPlate.TryGetValue(plate, out RegInfo r))
                    if (r.Stolen) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// For registered cars this returns the player's ID-card name, otherwise a generated owner
        /// name. For an unknown plate it creates a record through EnsureRecord, so just asking adds
        /// the car to the register and to the next Save.
        /// </summary>
        public static string GetRegisteredOwnerName(Vehicle veh)
        {
            try
            {
                if (IsRegisteredToPlayer(veh))
                {
                    try { return OtbPlayerIdentity.BuildIdCard()?.FullName ?? "you"; }
                    catch { return "you"; }
                }
                string plate = GetPlate(veh);
                // A car with no plate gets the name for seed 0, which is the first entry of each
                // name pool.
                if (string.IsNullOrEmpty(plate)) return RandomOwnerName(0);
                if (!_byPlate.TryGetValue(plate, out RegInfo r))
                    r = EnsureRecord(veh);
                // Fills in a name for records loaded without one, using the same plate-hash seed
                // as EnsureRecord.
                if (string.IsNullOrEmpty(r.OwnerName))
                    r.OwnerName = RandomOwnerName(plate.GetHashCode());
                return r.OwnerName;
            }
            catch { return "an unknown party"; }
        }

        /// <summary>
        /// GetPlate already normalizes, and normalizing again changes nothing because the text is
        /// already only upper-case letters and digits.
        /// </summary>
        public static string CurrentPlate(Vehicle veh)
        {
            return NormalizePlate(GetPlate(veh));
        }

        /// <summary>
        /// Returns a new list of registered records each call, newest LastSeenGameTime first, with
        /// ties broken by model and then plate. Because the list is a copy, the sweeps can change
        /// records while looping over it.
        /// </summary>
        public static List<RegInfo> OwnedVehicles()
        {
            try
            {
                return _byPlate.Values
                    .Where(r => r != null && r.Registered)
                    .OrderByDescending(r => r.LastSeenGameTime)
                    .ThenBy(r => r.Model ?? "")
                    .ThenBy(r => r.Plate ?? "")
                    .ToList();
            }
            catch { return new List<RegInfo>(); }
        }

        // ───────────────────────────────────────────────────────────
        // Vehicle panel / MDT proof accessors
        // ───────────────────────────────────────────────────────────
        public static RegInfo GetInfo(Vehicle veh)
        {
            // Creates a record for a plate not seen before. Returns null for a missing vehicle or
            // an empty plate.
            try { return EnsureRecord(veh); }
            catch { return null; }
        }

        public static RegInfo GetInfoByPlate(string plate)
        {
            try
            {
                // Normalizes the argument so the lookup matches the stored keys. Unlike GetInfo,
                // it returns null rather than creating a record.
                plate = NormalizePlate(plate);
                if (string.IsNullOrEmpty(plate)) return null;
                return _byPlate.TryGetValue(plate, out RegInfo r) ? r : null;
            }
            catch { return null; }
        }

        public static bool IsRegistrationCurrent(Vehicle veh)
        {
            try
            {
                // EnsureRecord may create a new unregistered record, which the overload below
                // reports as not current.
                RegInfo r = EnsureRecord(veh);
                return IsRegistrationCurrent(r);
            }
            catch { return false; }
        }

        public static bool IsRegistrationCurrent(RegInfo r)
        {
            try
            {
                // Registration is current only for a registered car without a fake tag. An expiry
                // of zero means no date was ever set and counts as valid. Otherwise the expiry day
                // itself still counts, so expiry 749010 is current on day 749010 but not on
                // 749011.
                if (r == null || !r.Registered || r.FakeTag) return false;
                if (r.RegistrationExpiresDay <= 0) return true;
                return r.RegistrationExpiresDay >= TodayStamp();
            }
            catch { return false; }
        }

        public static string RegistrationLabel(RegInfo r)
        {
            try
            {
                if (r == null) return "no registration record";
                if (r.FakeTag) return "fake tag/no DMV return";
                if (!r.Registered) return "not registered to driver";
                string title = string.IsNullOrEmpty(r.TitleStatus) ? "DMV title" : r.TitleStatus;
                if (r.RegistrationExpiresDay <= 0) return title + ", valid";
                // Days left is a difference of TodayStamp values. Expiry 749010 checked on day
                // 749013 gives -3 and the text "EXPIRED tags (3 days)", while exactly 1 day left
                // uses the singular "day".
                int left = r.RegistrationExpiresDay - TodayStamp();
                if (left < 0) return title + ", EXPIRED tags (" + Math.Abs(left) + " day" + (Math.Abs(left) == 1 ? "" : "s") + ")";
                return title + ", tags valid " + left + " day" + (left == 1 ? "" : "s");
            }
            catch { return "registration unavailable"; }
        }

        public static string OwnershipLabel(RegInfo r)
        {
            try
            {
                if (r == null) return "unknown";
                // The checks run in priority order: a fake tag beats a VIN scrub, which beats the
                // title text. A car flagged both ways is therefore labelled as a fake tag.
                if (r.FakeTag) return "fake tag";
                if (r.VinScrubbed) return "VIN scrubbed title";
                if (r.Registered) return string.IsNullOrEmpty(r.TitleStatus) ? "legal DMV title" : r.TitleStatus;
                return string.IsNullOrEmpty(r.OwnerName) ? "not yours" : "registered to " + r.OwnerName;
            }
            catch { return "unknown"; }
        }

        public static string MdtProofLine(Vehicle veh)
        {
            try
            {
                // Joins the registration and insurance labels into one line. It creates a record
                // for a plate not seen before.
                RegInfo r = EnsureRecord(veh);
                if (r == null) return "REG: none | INS: none";
                return "REG: " + RegistrationLabel(r) + " | INS: " + InsuranceLabel(r);
            }
            catch { return "REG/INS unavailable"; }
        }

        public static string InsuranceLabel(RegInfo r)
        {
            try
            {
                // A policy needs both a provider and a tier to be shown. Without either, the car
                // is reported as uninsured whatever the other insurance fields hold.
                if (r == null || string.IsNullOrEmpty(r.InsuranceProvider) || string.IsNullOrEmpty(r.InsuranceTier))
                    return "uninsured";
                if (r.InsuranceCanceled)
                    return r.InsuranceProvider + " " + r.InsuranceTier + " CANCELLED" +
                           (r.InsuranceBalance > 0 ? " ($" + r.InsuranceBalance.ToString("N0") + " due)" : "");
                // Two or more missed premiums show as LAPSED, the same threshold HasCoveredPolicy
                // uses to deny cover.
                string part = r.InsuranceMissed >= 2 ? " LAPSED" : "";
                return r.InsuranceProvider + " " + r.InsuranceTier + " $" + r.InsuranceWeekly.ToString("N0") + "/wk" + part;
            }
            catch { return "uninsured"; }
        }

        public static bool CurrentVehicleHasCoveredPolicy()
        {
            try
            {
                // Only the car the player is sitting in is checked, so on foot the result is
                // false.
                Ped me = Game.Player?.Character;
                if (me == null || !me.Exists() || !me.IsInVehicle()) return false;
                return HasCoveredPolicy(me.CurrentVehicle);
            }
            catch { return false; }
        }

        public static bool HasCoveredPolicy(Vehicle veh)
        {
            try
            {
                // Cover needs a registered car with a provider, a positive premium, no
                // cancellation and fewer than 2 missed premiums. An unregistered car never has
                // cover, even if a policy is stored on its record.
                RegInfo r = EnsureRecord(veh);
                return r != null && r.Registered && !string.IsNullOrEmpty(r.InsuranceProvider)
                       && r.InsuranceWeekly > 0 && !r.InsuranceCanceled && r.InsuranceMissed < 2;
            }
            catch { return false; }
        }

        public static bool TryFileVehicleClaimForCurrentCar(int damages, out int playerPays)
        {
            // playerPays starts as the full damage, floored at zero, so callers can use it even
            // when the claim is refused.
            playerPays = Math.Max(0, damages);
            try
            {
                Ped me = Game.Player?.Character;
                if (me == null || !me.Exists() || !me.IsInVehicle()) return false;
                Vehicle veh = me.CurrentVehicle;
                RegInfo r = EnsureRecord(veh);
                if (r == null || !r.Registered || !HasCoveredPolicy(veh)) return false;
                // The player pays the smaller of the damage and the deductible. With a 1500
                // deductible, 4000 damage costs 1500, 800 damage costs 800, and negative damage
                // costs 0.
                playerPays = Math.Min(Math.Max(0, damages), Math.Max(0, r.InsuranceDeductible));
                try { OtbCrashTrail.Log("VehReg.claim", "plate=" + r.Plate + " damages=" + damages + " deductible=" + playerPays); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        // ═══════════════════════════════════════════════════════════════
        // MUTATORS — called by crime/garage/traffic hooks
        // ═══════════════════════════════════════════════════════════════

        public static void MarkStolen(Vehicle veh, string reportedBy = "")
        {
            // Sets the record's Stolen flag, removes registration, then sets the game's stolen
            // flag too. Reported and WarrantPending are left as they are, so callers decide
            // whether a report is pending.
            try
            {
                RegInfo r = EnsureRecord(veh);
                if (r == null) return;
                r.Stolen = true;
                r.Registered = false;

                try { Function.Call(Hash.SET_VEHICLE_IS_STOLEN, veh, true); }
                catch {}

                try { OtbCrashTrail.Log("VehReg.stolen", "plate=" + r.Plate + " by=" + reportedBy); }
                catch {}
            }
            catch {}
        }

        /// <summary>
        /// Makes the car the player's own: it clears the theft and fake-tag flags, sets a title if
        /// there is none, starts a new term if there is none or it has run out, and raises driven
        /// time to the threshold before taking a snapshot. RegisterViaDmv, StartTitleLoan and
        /// ApplyVehicleInsurance all call this first.
        /// </summary>
        public static void ForceRegister(Vehicle veh)
        {
            try
            {
                RegInfo r = EnsureRecord(veh);
                if (r == null) return;
                r.Registered = true;
                r.Stolen = false;
                r.Reported = false;
                r.WarrantPending = false;
                r.FakeTag = false;
                if (string.IsNullOrEmpty(r.TitleStatus)) r.TitleStatus = "DMV title";
                int now = TodayStamp();
                if (r.RegistrationIssuedDay <= 0) r.RegistrationIssuedDay = now;
                // An unexpired term is kept as it is. On day 749001, expiry 749020 stays the same,
                // while 749000 becomes 749031.
                if (r.RegistrationExpiresDay <= 0 || r.RegistrationExpiresDay < now) r.RegistrationExpiresDay = now + REGISTRATION_PERIOD_DAYS;
                r.SecondsDriven = Math.Max(r.SecondsDriven, SECONDS_TO_REGISTER);
                CaptureSnapshot(veh, r, true);
                try { Function.Call(Hash.SET_VEHICLE_IS_STOLEN, veh, false); }
                catch {}
                try { OtbCrashTrail.Log("VehReg.register", "plate=" + r.Plate + " forced"); }
                catch {}
            }
            catch {}
        }

        // Garage hook: register AND persist the current car by plate.
        public static bool SaveParkingSpot(Vehicle veh)
        {
            // Works like ForceRegister, but leaves FakeTag alone and only sets an expiry when none
            // exists, so expired tags stay expired. Making the entity persistent keeps the game
            // from removing the parked car.
            try
            {
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;
                r.Registered = true;
                r.Stolen = false;
                r.Reported = false;
                r.WarrantPending = false;
                if (string.IsNullOrEmpty(r.TitleStatus)) r.TitleStatus = "DMV title";
                int now = TodayStamp();
                if (r.RegistrationIssuedDay <= 0) r.RegistrationIssuedDay = now;
                if (r.RegistrationExpiresDay <= 0) r.RegistrationExpiresDay = now + REGISTRATION_PERIOD_DAYS;
                r.SecondsDriven = Math.Max(r.SecondsDriven, SECONDS_TO_REGISTER);
                CaptureSnapshot(veh, r, true);
                try { veh.IsPersistent = true; } catch {}
                try { Function.Call(Hash.SET_VEHICLE_IS_STOLEN, veh, false); } catch {}
                try { OtbCrashTrail.Log("VehReg.park", "plate=" + r.Plate + " pos=" + r.ParkX.ToString("F1") + "," + r.ParkY.ToString("F1")); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// With registerToPlayer false, the car loses its theft flags but keeps its current
        /// registration state. A title and an expiry are filled in only when registering.
        /// </summary>
        public static bool ClearStolen(Vehicle veh, bool registerToPlayer = true)
        {
            try
            {
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;
                if (registerToPlayer) r.Registered = true;
                r.Stolen = false;
                r.Reported = false;
                r.WarrantPending = false;
                if (registerToPlayer && string.IsNullOrEmpty(r.TitleStatus)) r.TitleStatus = "DMV title";
                int now = TodayStamp();
                if (registerToPlayer && r.RegistrationExpiresDay <= 0) r.RegistrationExpiresDay = now + REGISTRATION_PERIOD_DAYS;
                CaptureSnapshot(veh, r, true);
                try { Function.Call(Hash.SET_VEHICLE_IS_STOLEN, veh, false); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Moves the record to a new plate, both on the vehicle and in the dictionary. An empty
        /// request gets a generated plate, and a requested plate that another record already holds
        /// is swapped for a generated one instead of taking that record over. Returns false when
        /// the vehicle has no plate to start from.
        /// </summary>
        public static bool TryChangePlate(Vehicle veh, string requestedPlate, bool registerToPlayer, bool clearStolen, out string oldPlate, out string newPlate)
        {
            oldPlate = "";
            newPlate = "";
            try
            {
                if (veh == null || !veh.Exists()) return false;
                oldPlate = NormalizePlate(GetPlate(veh));
                if (string.IsNullOrEmpty(oldPlate)) return false;
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;

                string target = NormalizePlate(requestedPlate);
                if (string.IsNullOrEmpty(target)) target = GeneratePlate();
                // Asking for the car's own current plate is allowed and simply rewrites the same
                // key.
                if (!string.Equals(target, oldPlate, StringComparison.OrdinalIgnoreCase) && _byPlate.ContainsKey(target))
                {
                    target = GeneratePlate();
                }

                // The plate is written both through the native and through the mods wrapper. Each
                // write has its own try, so one failing does not stop the other.
                try { Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, veh, target); }
                catch {}
                try { veh.Mods.LicensePlate = target; }
                catch {}

                // The old key must be removed before the record is stored under the new one, or
                // the same record would be reachable under two plates.
                _byPlate.Remove(oldPlate);
                r.Plate = target;
                if (registerToPlayer) r.Registered = true;
                if (clearStolen)
                {
                    r.Stolen = false;
                    r.Reported = false;
                    r.WarrantPending = false;
                    try { Function.Call(Hash.SET_VEHICLE_IS_STOLEN, veh, false); } catch {}
                }
                // CaptureSnapshot reads the plate back from the vehicle into r.Plate, so the
                // stored plate is whatever the game reports after the change.
                CaptureSnapshot(veh, r, true);
                _byPlate[target] = r;
                newPlate = target;
                try { OtbCrashTrail.Log("VehReg.replate", oldPlate + "=>" + newPlate); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        public static bool RegisterViaDmv(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return false;
                // ForceRegister does the basic registration, then the fields below reset the car's
                // history. A fake-tag or VIN-scrubbed car comes out with a clean DMV title, a new
                // 30-day term and no renewal debt. The repo hold is cleared, but the note balance
                // stays.
                ForceRegister(veh);
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;
                int now = TodayStamp();
                r.TitleStatus = "DMV title";
                r.FakeTag = false;
                r.VinScrubbed = false;
                r.RepoPending = false;
                r.RegistrationIssuedDay = now;
                r.RegistrationExpiresDay = now + REGISTRATION_PERIOD_DAYS;
                r.RegistrationBalance = 0;
                r.RegistrationMissed = 0;
                CaptureSnapshot(veh, r, true);
                try { OtbCrashTrail.Log("VehReg.dmv", VehicleLabel(r)); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        public static bool RenewRegistration(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return false;
                // Renewal is refused for unregistered cars and cars with a fake tag.
                RegInfo r = EnsureRecord(veh);
                if (r == null || !r.Registered || r.FakeTag) return false;
                int now = TodayStamp();
                r.RegistrationIssuedDay = now;
                // The new term extends from the later of today and the current expiry, so renewing
                // early keeps the unused days. Expiry 749010 renewed on day 749001 becomes 749040,
                // while an expired 748990 renewed that day becomes 749031.
                r.RegistrationExpiresDay = Math.Max(now, r.RegistrationExpiresDay) + REGISTRATION_PERIOD_DAYS;
                r.RegistrationBalance = 0;
                r.RegistrationMissed = 0;
                if (string.IsNullOrEmpty(r.TitleStatus)) r.TitleStatus = "DMV title";
                CaptureSnapshot(veh, r, true);
                try { OtbCrashTrail.Log("VehReg.renew", VehicleLabel(r)); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        public static bool ApplyFakeTag(Vehicle veh, out string oldPlate, out string newPlate)
        {
            oldPlate = "";
            newPlate = "";
            try
            {
                // TryChangePlate is called with registration off and theft flags cleared, so the
                // new plate starts clean. The record is then made unregistered with a made-up
                // owner, and because FakeTag is set OnTick will not report the car as stolen.
                if (!TryChangePlate(veh, null, false, true, out oldPlate, out newPlate)) return false;
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;
                r.Registered = false;
                r.FakeTag = true;
                r.VinScrubbed = false;
                r.TitleStatus = "Fake tag";
                r.OwnerName = RandomOwnerName(newPlate.GetHashCode());
                // Zeroing the expiry and the debt takes the car out of registration billing.
                // IsRegistrationCurrent still returns false because FakeTag is set.
                r.RegistrationIssuedDay = 0;
                r.RegistrationExpiresDay = 0;
                r.RegistrationBalance = 0;
                r.RegistrationMissed = 0;
                CaptureSnapshot(veh, r, true);
                try { OtbCrashTrail.Log("VehReg.fakeTag", oldPlate + "=>" + newPlate); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        public static bool VinScrub(Vehicle veh, out string oldPlate, out string newPlate)
        {
            oldPlate = "";
            newPlate = "";
            try
            {
                // Uses the same plate swap as a fake tag, but the car stays registered with a new
                // 30-day term and a scrubbed title. It therefore stays in OwnedVehicles and in its
                // billing.
                if (!TryChangePlate(veh, null, true, true, out oldPlate, out newPlate)) return false;
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;
                int now = TodayStamp();
                r.Registered = true;
                r.FakeTag = false;
                r.VinScrubbed = true;
                r.TitleStatus = "VIN scrubbed title";
                r.RegistrationIssuedDay = now;
                r.RegistrationExpiresDay = now + REGISTRATION_PERIOD_DAYS;
                r.RegistrationBalance = 0;
                r.RegistrationMissed = 0;
                CaptureSnapshot(veh, r, true);
                try { OtbCrashTrail.Log("VehReg.vinScrub", oldPlate + "=>" + newPlate); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Moves a registered plate from a garage record onto another vehicle. The source record,
        /// and any live car carrying it, get a new generated plate. The target's record drops its
        /// old key, takes the source plate, is registered with a new term and is stored under that
        /// plate. Each record keeps its own insurance and finance fields, so those stay with the
        /// physical car.
        /// </summary>
        public static bool TransferPlateFromOwned(string sourcePlate, Vehicle target, out string message)
        {
            message = "";
            try
            {
                sourcePlate = NormalizePlate(sourcePlate);
                if (string.IsNullOrEmpty(sourcePlate) || target == null || !target.Exists())
                {
                    message = "No source plate or target vehicle.";
                    return false;
                }
                if (!_byPlate.TryGetValue(sourcePlate, out RegInfo sourceRec) || sourceRec == null || !sourceRec.Registered)
                {
                    message = "That source plate is not in your garage.";
                    return false;
                }

                string targetOld = NormalizePlate(GetPlate(target));
                if (string.Equals(sourcePlate, targetOld, StringComparison.OrdinalIgnoreCase))
                {
                    message = "That plate is already on this vehicle.";
                    return false;
                }
                RegInfo targetRec = EnsureRecord(target);
                if (targetRec == null)
                {
                    message = "Target vehicle did not produce a plate record.";
                    return false;
                }

                // The replacement plate is chosen before any key moves, and GeneratePlate's random
                // picks skip plates already in the dictionary.
                string replacement = GeneratePlate();
                Vehicle oldLive = FindLiveVehicle(sourcePlate);
                if (oldLive != null && oldLive.Exists())
                {
                    try { Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, oldLive, replacement); }
                    catch {}
                    try { oldLive.Mods.LicensePlate = replacement; }
                    catch {}
                }

                // The source key is removed before the target record is stored under the same
                // plate. The source record then lives on under its replacement plate instead of
                // being overwritten.
                _byPlate.Remove(sourcePlate);
                sourceRec.Plate = replacement;
                sourceRec.TitleStatus = string.IsNullOrEmpty(sourceRec.TitleStatus) ? "DMV title" : sourceRec.TitleStatus;
                _byPlate[replacement] = sourceRec;
                // The target's previous plate key is dropped. Its record object is re-keyed below
                // rather than created again.
                if (!string.IsNullOrEmpty(targetOld)) _byPlate.Remove(targetOld);

                try { Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, target, sourcePlate); }
                catch {}
                try { target.Mods.LicensePlate = sourcePlate; }
                catch {}

                targetRec.Plate = sourcePlate;
                targetRec.Registered = true;
                targetRec.Stolen = false;
                targetRec.Reported = false;
                targetRec.WarrantPending = false;
                targetRec.FakeTag = false;
                targetRec.VinScrubbed = false;
                targetRec.TitleStatus = "DMV plate transfer";
                int now = TodayStamp();
                targetRec.RegistrationIssuedDay = now;
                targetRec.RegistrationExpiresDay = now + REGISTRATION_PERIOD_DAYS;
                CaptureSnapshot(target, targetRec, true);
                _byPlate[sourcePlate] = targetRec;
                message = "Transferred " + sourcePlate + " to this vehicle. Old vehicle now has " + replacement + ".";
                try { OtbCrashTrail.Log("VehReg.plateTransfer", message); }
                catch {}
                return true;
            }
            catch
            {
                message = "Plate transfer failed.";
                return false;
            }
        }

        /// <summary>
        /// Registers the car, opens a note of TITLE_LOAN_BALANCE billed weekly, and pays
        /// TITLE_LOAN_PAYOUT in cash. A car that still owes on a note is refused, so loans cannot
        /// stack on one plate.
        /// </summary>
        public static bool StartTitleLoan(Vehicle veh)
        {
            try
            {
                if (veh == null || !veh.Exists()) return false;
                ForceRegister(veh);
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;
                // This refusal comes after ForceRegister, so the car ends up registered even when
                // no loan is opened.
                if (r.CarNoteBalance > 0) return false;
                r.CarNoteBalance = TITLE_LOAN_BALANCE;
                r.CarNoteWeekly = TITLE_LOAN_WEEKLY;
                r.CarNoteMissed = 0;
                // The first charge is due one note period after today.
                r.CarNoteNextDueDay = TodayStamp() + CAR_NOTE_PERIOD_DAYS;
                r.RepoPending = false;
                try { Game.Player.Money = Game.Player.Money + TITLE_LOAN_PAYOUT; }
                catch {}
                CaptureSnapshot(veh, r, true);
                try { OtbCrashTrail.Log("VehReg.titleLoan", VehicleLabel(r) + " balance=" + r.CarNoteBalance); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Registers the car and replaces any existing policy with the chosen plan. The new policy
        /// starts with no debt and no misses, and its first premium is due one policy period later.
        /// </summary>
        public static bool ApplyVehicleInsurance(Vehicle veh, VehiclePolicyPlan plan)
        {
            try
            {
                if (veh == null || !veh.Exists() || plan == null) return false;
                ForceRegister(veh);
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;

                r.InsuranceProvider = plan.Provider ?? "";
                r.InsuranceTier = plan.Tier ?? "";
                r.InsuranceWeekly = Math.Max(0, plan.WeeklyPremium);
                r.InsuranceDeductible = Math.Max(0, plan.Deductible);
                r.InsuranceNextDueDay = TodayStamp() + VEHICLE_POLICY_PERIOD_DAYS;
                r.InsuranceBalance = 0;
                r.InsuranceMissed = 0;
                r.InsuranceCanceled = false;
                CaptureSnapshot(veh, r, true);
                try { OtbCrashTrail.Log("VehReg.policy", r.Plate + "|" + plan.Key); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Clears every insurance field, including any unpaid balance, so this car's insurance debt
        /// row disappears. Nothing is charged.
        /// </summary>
        public static bool CancelVehicleInsurance(Vehicle veh)
        {
            try
            {
                RegInfo r = EnsureRecord(veh);
                if (r == null) return false;
                r.InsuranceProvider = "";
                r.InsuranceTier = "";
                r.InsuranceWeekly = 0;
                r.InsuranceDeductible = 0;
                r.InsuranceNextDueDay = 0;
                r.InsuranceBalance = 0;
                r.InsuranceMissed = 0;
                r.InsuranceCanceled = false;
                return true;
            }
            catch { return false; }
        }

        // ═══════════════════════════════════════════════════════════════
        // TICK
        // ═══════════════════════════════════════════════════════════════
        public static void OnTick()
        {
            // Runs at most once per second of Environment.TickCount. dtMs is the real gap since
            // the last run, so a 1300 ms gap adds 1.3 driven seconds, and the first run after
            // start or Wipe assumes 1000 ms.
            try
            {
                int nowMs = Environment.TickCount;
                if (_lastTickAtMs != 0 && nowMs - _lastTickAtMs < 1000) return;
                int dtMs = _lastTickAtMs == 0 ? 1000 : nowMs - _lastTickAtMs;
                _lastTickAtMs = nowMs;

                Ped me = Game.Player?.Character;
                if (me == null || !me.Exists()) return;

                // The three background jobs run before any vehicle logic, each with its own
                // throttle and try. A failure in one does not stop the others or the driving
                // update.
                try { MaintainOwnedVehicles(me, nowMs); }
                catch { }

                try { ProcessVehicleInsurance(nowMs); }
                catch { }

                try { ProcessVehicleAdmin(nowMs); }
                catch { }

                // Getting out clears the last plate, so getting back in counts as a new entry.
                // Reported stops the report from repeating.
                if (!me.IsInVehicle()) { _lastDrivePlate = ""; return; }

                Vehicle veh = null;
                try { veh = me.CurrentVehicle; } catch { }
                if (veh == null || !veh.Exists()) return;
                // A wrecked car gets no record update.
                if (veh.IsDead) return;

                string plate = GetPlate(veh);
                if (string.IsNullOrEmpty(plate)) return;

                RegInfo r = EnsureRecord(veh);
                if (r == null) return;

                r.LastSeenGameTime = Game.GameTime;
                // Registered cars are snapshotted on every tick. This keeps their respawn
                // position, paint and mods current and marks them parked where they are.
                if (r.Registered) CaptureSnapshot(veh, r, true);

                // The stolen check runs once per entry. With reporting on, an unregistered car
                // without a fake tag is reported on first entry. That also sets Stolen through
                // MarkStolen, so such a car cannot reach auto-registration below.
                if (plate != _lastDrivePlate)
                {
                    _lastDrivePlate = plate;

                    if (ReportStolenEnabled
                        && !r.Reported
                        && !r.FakeTag
                        && !IsRegisteredToPlayer(veh))
                    {
                        ReportStolenVehicle(veh, r, plate);
                    }
                }

                // A pending warrant is filed only once the player actually has a wanted level.
                // Clearing WarrantPending first makes it a one-time filing.
                if (r.Reported && r.WarrantPending)
                {
                    int wanted = 0;
                    try { wanted = Game.Player.WantedLevel; }
                    catch { }
                    if (wanted > 0)
                    {
                        r.WarrantPending = false;
                        try { OtbWarrantSystem.AddWarrant("Grand theft auto (plate " + plate + ")", TITLE_LOAN_PAYOUT, plate, false, false); }
                        catch { }
                    }
                }

                float speed = 0f;
                try { speed = veh.Speed; } catch { }

                // Driving time adds up only while the car moves at REG_TICK_DRIVE_MIN_SPEED or
                // more. Auto-registration then needs the option on, no existing registration, no
                // Stolen flag and 300 seconds in total.
                if (speed >= REG_TICK_DRIVE_MIN_SPEED)
                {
                    r.SecondsDriven += dtMs / 1000f;
                    if (AutoRegisterByDriving
                        && !r.Registered
                        && !r.Stolen
                        && r.SecondsDriven >= SECONDS_TO_REGISTER)
                    {
                        r.Registered = true;
                        try { Function.Call(Hash.SET_VEHICLE_IS_STOLEN, veh, false); } catch {}
                        try { UI.Notify("~g~Vehicle registered to you~s~ — " + plate); } catch {}
                        try { OtbCrashTrail.Log("VehReg.auto-register", "plate=" + plate + " secs=" + r.SecondsDriven.ToString("F0")); }
                        catch {}
                    }
                }

                try
                {
                    // Copies the game's stolen flag into the record after the auto-register check,
                    // so it only blocks auto-registration from the next tick on. This line only
                    // ever sets Stolen, never clears it.
                    if (Function.Call<bool>(Hash.IS_VEHICLE_STOLEN, veh)) r.Stolen = true;
                }
                catch {}
            }
            catch {}
        }

        /// <summary>
        /// A carjacking sets the theft flags directly, without filing a police report.
        /// </summary>
        public static void NoteCarjack(Vehicle veh)
        {
            MarkStolen(veh, "carjack");
        }

        // ═══════════════════════════════════════════════════════════════
        // PRIVATE
        // ═══════════════════════════════════════════════════════════════

        private static void ReportStolenVehicle(Vehicle veh, RegInfo r, string plate)
        {
            // Marks the record as reported and stolen, arms a warrant that OnTick files once the
            // player is wanted, and reports a crime scene at the car's position.
            try
            {
                if (r == null || veh == null) return;
                // Reported is set first, so later ticks skip this car even if a step below throws.
                r.Reported = true;

                // Mark the vehicle officially stolen via natives (no wanted boost).
                MarkStolen(veh, "took a vehicle that isn't theirs");
                r.WarrantPending = true;
                try
                {
                    Vector3 loc = veh.Position;
                    OtbPoliceKnowledge.ReportCrimeScene(loc, "stolen vehicle", false);
                }
                catch { }
                try { OtbCrashTrail.Log("VehReg.reportedStolen", "plate=" + plate); }
                catch {}
            }
            catch {}
        }

        /// <summary>
        /// Clears all records and resets every timer to its never-run state. The public switches
        /// AutoRegisterByDriving and ReportStolenEnabled keep their values.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                _byPlate.Clear();
                _lastTickAtMs = 0;
                _lastDriveAtMs = 0;
                _lastDrivePlate = "";
                _lastOwnedSweepAtMs = 0;
                _lastInsuranceBillAtMs = 0;
                _lastVehicleAdminAtMs = 0;
            }
            catch {}
        }

        // Debt formatter used by the payments hub.
        // Each row pays from Game.Player.Money.
        public static List<OtbPaymentsHub.DebtRow> CollectDebtRows()
        {
            // Builds one row per debt on registered cars, in this order: registration renewal,
            // insurance balance, car note. Each row's Pay closure holds its own RegInfo, so paying
            // acts on that exact record even if its plate has changed since.
            List<OtbPaymentsHub.DebtRow> rows = new List<OtbPaymentsHub.DebtRow>();
            try
            {
                foreach (RegInfo v in OwnedVehicles().Where(v => v != null && v.RegistrationBalance > 0).ToList())
                {
                    // Copied into a local so each closure holds its own record.
                    RegInfo rr = v;
                    rows.Add(new OtbPaymentsHub.DebtRow
                    {
                        Category = "Vehicle Liens",
                        Label = "registration renewal - " + VehicleLabel(rr),
                        Detail = "Expired tags tied to this exact plate. Pay to renew DMV registration for " + REGISTRATION_PERIOD_DAYS + " days.",
                        Amount = rr.RegistrationBalance,
                        Priority = 42,
                        Pay = () => PayRegistrationBalance(rr)
                    });
                }
                foreach (RegInfo v in OwnedVehicles().Where(v => v != null && v.InsuranceBalance > 0).ToList())
                {
                    RegInfo rr = v;
                    // The detail text follows the billing thresholds: cancelled is checked first,
                    // then 2 or more misses shows as lapsed.
                    rows.Add(new OtbPaymentsHub.DebtRow
                    {
                        Category = "Vehicle Liens",
                        Label = "vehicle insurance - " + VehicleLabel(rr),
                        Detail = rr.InsuranceCanceled
                            ? "This vehicle policy was cancelled after too many missed premiums. Pay the balance, then buy a new policy."
                            : rr.InsuranceMissed >= 2
                            ? "This vehicle policy is lapsed. Pay the balance to make the car insured again."
                            : "Per-car insurance premium. Two missed payments lapse this vehicle's policy.",
                        Amount = rr.InsuranceBalance,
                        Priority = 44,
                        Pay = () => PayVehicleInsuranceBalance(rr)
                    });
                }
                foreach (RegInfo v in OwnedVehicles().Where(v => v != null && v.CarNoteBalance > 0).ToList())
                {
                    RegInfo rr = v;
                    // Note rows change their label and text while RepoPending is set. The amount
                    // is always the full remaining balance.
                    rows.Add(new OtbPaymentsHub.DebtRow
                    {
                        Category = "Vehicle Liens",
                        Label = (rr.RepoPending ? "repo hold - " : "car note - ") + VehicleLabel(rr),
                        Detail = rr.RepoPending
                            ? "This exact vehicle is marked for repossession. Pay the note balance to clear the repo hold."
                            : "Weekly car-note/title-loan balance. Three missed payments puts the vehicle on repo watch.",
                        Amount = rr.CarNoteBalance,
                        Priority = 45,
                        Pay = () => PayCarNoteBalance(rr)
                    });
                }
            }
            catch {}
            return rows;
        }

        // Pull a Vehicle out of the world by plate.
        public static Vehicle FindLiveVehicle(string plate)
        {
            // Scans every vehicle in the world, comparing normalized plates, and returns the first
            // match. Returns null if nothing matches or on any error. The sweeps run this once per
            // owned record.
            try
            {
                plate = NormalizePlate(plate);
                if (string.IsNullOrEmpty(plate)) return null;
                foreach (Vehicle v in World.GetAllVehicles())
                {
                    if (v == null || !v.Exists()) continue;
                    string vp = NormalizePlate(GetPlate(v));
                    if (string.Equals(vp, plate, StringComparison.OrdinalIgnoreCase)) return v;
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// Returns a live car with the plate if one exists. Otherwise it spawns one from the
        /// snapshot, but without forceSpawn only when the player is within OWNED_SPAWN_DISTANCE of
        /// the park spot. Unknown or unregistered plates give null.
        /// </summary>
        public static Vehicle SpawnOrFindOwnedVehicle(string plate, bool forceSpawn)
        {
            try
            {
                plate = NormalizePlate(plate);
                RegInfo r = GetInfoByPlate(plate);
                if (r == null || !r.Registered) return null;
                Vehicle live = FindLiveVehicle(plate);
                if (live != null) return live;
                if (!forceSpawn && !PlayerNearPark(r, OWNED_SPAWN_DISTANCE)) return null;
                return SpawnOwnedVehicle(r);
            }
            catch { return null; }
        }

        private static string GetPlate(Vehicle veh)
        {
            try
            {
                // Returns an empty string for a missing entity or a failed native, which callers
                // check as no plate.
                return NormalizePlate(Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Finds the record for the vehicle's plate, or creates an unregistered one with the model,
        /// model hash, a generated owner and the current game time. Returns null only for an empty
        /// plate or an exception. Records are never removed here, so every vehicle passed in stays
        /// in the register and is saved.
        /// </summary>
        private static RegInfo EnsureRecord(Vehicle veh)
        {
            try
            {
                string plate = GetPlate(veh);
                if (string.IsNullOrEmpty(plate)) return null;
                if (!_byPlate.TryGetValue(plate, out RegInfo r))
                {
                    string model = "";
                    try { model = veh.DisplayName ?? ""; }
                    catch {}
                    r = new RegInfo
                    {
                        Plate = plate,
                        Model = model,
                        ModelHash = SafeModelHash(veh),
                        SecondsDriven = 0f,
                        Registered = false,
                        Stolen = false,
                        OwnerName = RandomOwnerName(plate.GetHashCode()),
                        LastSeenGameTime = Game.GameTime
                    };
                    _byPlate[plate] = r;
                }
                return r;
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies the vehicle's current plate, model, position and look onto the record. Every call
        /// in this class passes parked as true. Most reads have their own try, so one failing read
        /// keeps that field's old value while the rest still update.
        /// </summary>
        private static void CaptureSnapshot(Vehicle veh, RegInfo r, bool parked)
        {
            try
            {
                if (veh == null || r == null || !veh.Exists()) return;
                // The record's plate is overwritten from the vehicle, but its dictionary key is
                // not. Methods that change plates move the key themselves.
                r.Plate = NormalizePlate(GetPlate(veh));
                try { r.Model = veh.DisplayName ?? r.Model ?? ""; }
                catch {}
                r.ModelHash = SafeModelHash(veh);
                Vector3 pos = veh.Position;
                r.ParkX = pos.X;
                r.ParkY = pos.Y;
                r.ParkZ = pos.Z;
                try { r.ParkHeading = veh.Heading; }
                catch {}
                r.Parked = parked;
                r.LastSeenGameTime = Game.GameTime;
                r.RuntimeHandle = veh.Handle;
                try
                {
                    VehicleModCollection mods = veh.Mods;
                    try { mods.InstallModKit(); }
                    catch {}
                    try { r.PrimaryColor = (int)mods.PrimaryColor; }
                    catch {}
                    try { r.SecondaryColor = (int)mods.SecondaryColor; }
                    catch {}
                    try { r.WindowTint = (int)mods.WindowTint; }
                    catch {}
                    try { r.WheelType = (int)mods.WheelType; }
                    catch {}
                    try { r.RimColor = (int)mods.RimColor; }
                    catch {}
                    try { r.TrimColor = (int)mods.TrimColor; }
                    catch {}
                    try { r.DashboardColor = (int)mods.DashboardColor; }
                    catch {}
                    try { r.Livery = mods.Livery; }
                    catch {}
                    try { r.TireSmokeColor = ColorToString(mods.TireSmokeColor); }
                    catch {}
                    try { r.NeonColor = ColorToString(mods.NeonLightsColor); }
                    catch {}
                    try { r.PlateType = Function.Call<int>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, veh); }
                    catch {}
                    try
                    {
                        OutputArgument outPearl = new OutputArgument();
                        OutputArgument outWheel = new OutputArgument();
                        Function.Call(Hash.GET_VEHICLE_EXTRA_COLOURS, veh, outPearl, outWheel);
                        r.PearlescentColor = outPearl.GetResult<int>();
                        r.WheelColor = outWheel.GetResult<int>();
                    }
                    catch {}
                    try { r.DirtLevel = veh.DirtLevel; }
                    catch {}
                    try { r.BodyHealth = veh.BodyHealth; }
                    catch {}
                    try { r.EngineHealth = veh.EngineHealth; }
                    catch {}
                    try { r.FuelLevel = veh.FuelLevel; }
                    catch {}
                    try { r.CanTiresBurst = veh.CanTiresBurst ? 1 : 0; }
                    catch {}
                    // Mods are rebuilt from scratch on each snapshot. Slots with an index below
                    // zero are not stored, so a removed mod also disappears from the record.
                    r.Mods.Clear();
                    foreach (VehicleModType t in Enum.GetValues(typeof(VehicleModType)))
                    {
                        try
                        {
                            VehicleMod m = mods[t];
                            if (m == null || m.Index < 0) continue;
                            r.Mods[t.ToString()] = m.Index;
                            // Both spellings of the enum member name are checked, so the test
                            // works whichever name the enum defines.
                            if (t.ToString() == "FrontWheel" || t.ToString() == "FrontWheels")
                            {
                                try { r.CustomTire = m.Variation; }
                                catch {}
                            }
                        }
                        catch {}
                    }
                    r.ToggleMods.Clear();
                    foreach (VehicleToggleModType t in Enum.GetValues(typeof(VehicleToggleModType)))
                    {
                        try
                        {
                            VehicleToggleMod m = mods[t];
                            if (m != null) r.ToggleMods[t.ToString()] = m.IsInstalled;
                        }
                        catch {}
                    }
                    r.Neons.Clear();
                    foreach (VehicleNeonLight light in Enum.GetValues(typeof(VehicleNeonLight)))
                    {
                        try { r.Neons[light.ToString()] = mods.IsNeonLightsOn(light); }
                        catch {}
                    }
                }
                catch {}
            }
            catch {}
        }

        /// <summary>
        /// Returns 0 when the model cannot be read. A record with 0 is never spawned by
        /// MaintainOwnedVehicles or SpawnOwnedVehicle.
        /// </summary>
        private static int SafeModelHash(Vehicle veh)
        {
            try { Model m = veh.Model; return m.Hash; }
            catch { return 0; }
        }

        /// <summary>
        /// Reverse of CaptureSnapshot for a freshly spawned car: it sets the plate, colours, plate
        /// style, wear and mods from the record, skipping values of -1 or empty. Each step has its
        /// own try, so one rejected value does not stop the rest.
        /// </summary>
        private static void ApplySavedSnapshot(Vehicle veh, RegInfo r)
        {
            try
            {
                if (veh == null || r == null || !veh.Exists()) return;
                VehicleModCollection mods = veh.Mods;
                try { mods.InstallModKit(); }
                catch {}
                try { Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, veh, r.Plate ?? ""); }
                catch {}
                try { if (!string.IsNullOrEmpty(r.Plate)) mods.LicensePlate = r.Plate; }
                catch {}
                try { if (r.PrimaryColor >= 0) mods.PrimaryColor = (VehicleColor)r.PrimaryColor; }
                catch {}
                try { if (r.SecondaryColor >= 0) mods.SecondaryColor = (VehicleColor)r.SecondaryColor; }
                catch {}
                // Both extra colours go through one native call. When only one was captured, the
                // other is sent as 0.
                try { if (r.PearlescentColor >= 0 || r.WheelColor >= 0) Function.Call(Hash.SET_VEHICLE_EXTRA_COLOURS, veh, Math.Max(0, r.PearlescentColor), Math.Max(0, r.WheelColor)); }
                catch {}
                try { if (r.PlateType >= 0) Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, veh, r.PlateType); }
                catch {}
                try { if (r.WindowTint >= 0) mods.WindowTint = (VehicleWindowTint)r.WindowTint; }
                catch {}
                try { if (r.WheelType >= 0) mods.WheelType = (VehicleWheelType)r.WheelType; }
                catch {}
                try { if (r.RimColor >= 0) mods.RimColor = (VehicleColor)r.RimColor; }
                catch {}
                try { if (r.TrimColor >= 0) mods.TrimColor = (VehicleColor)r.TrimColor; }
                catch {}
                try { if (r.DashboardColor >= 0) mods.DashboardColor = (VehicleColor)r.DashboardColor; }
                catch {}
                try { if (r.Livery >= 0) mods.Livery = r.Livery; }
                catch {}
                try { if (TryParseColor(r.TireSmokeColor, out Color smoke)) mods.TireSmokeColor = smoke; }
                catch {}
                try { if (TryParseColor(r.NeonColor, out Color neon)) mods.NeonLightsColor = neon; }
                catch {}
                try { if (r.DirtLevel >= 0f) veh.DirtLevel = r.DirtLevel; }
                catch {}
                try { if (r.BodyHealth > 0f) veh.BodyHealth = Math.Max(SECONDS_TO_REGISTER, r.BodyHealth); }
                catch {}
                try { if (r.EngineHealth > 0f) veh.EngineHealth = Math.Max(SECONDS_TO_REGISTER, r.EngineHealth); }
                catch {}
                try { if (r.FuelLevel >= 0f) veh.FuelLevel = r.FuelLevel; }
                catch {}
                try { if (r.FuelLevel >= 0f) OtbFuel.SetVehicleFuel(veh, r.FuelLevel); }
                catch {}
                try { if (r.CanTiresBurst >= 0) veh.CanTiresBurst = r.CanTiresBurst > 0; }
                catch {}
                // Loops over a copy of the dictionary. Key names that do not parse as the current
                // enum are skipped instead of failing the restore.
                foreach (KeyValuePair<string, int> kv in r.Mods.ToList())
                {
                    if (!Enum.TryParse<VehicleModType>(kv.Key, false, out VehicleModType type)) continue;
                    try
                    {
                        VehicleMod m = mods[type];
                        if (m == null || kv.Value < 0) continue;
                        m.Index = kv.Value;
                        if (r.CustomTire && (type.ToString() == "FrontWheel" || type.ToString() == "FrontWheels"))
                        {
                            try { m.Variation = true; }
                            catch {}
                        }
                    }
                    catch {}
                }
                foreach (KeyValuePair<string, bool> kv in r.ToggleMods.ToList())
                {
                    if (!Enum.TryParse<VehicleToggleModType>(kv.Key, false, out VehicleToggleModType type)) continue;
                    try
                    {
                        VehicleToggleMod m = mods[type];
                        if (m != null) m.IsInstalled = kv.Value;
                    }
                    catch {}
                }
                foreach (KeyValuePair<string, bool> kv in r.Neons.ToList())
                {
                    if (!Enum.TryParse<VehicleNeonLight>(kv.Key, false, out VehicleNeonLight light)) continue;
                    try { mods.SetNeonLightsOn(light, kv.Value); }
                    catch {}
                }
            }
            catch {}
        }

        /// <summary>
        /// Writes the colour as decimal "A,R,G,B", so opaque red becomes 255,255,0,0. TryParseColor
        /// reads the same order.
        /// </summary>
        private static string ColorToString(Color c)
        {
            try { return c.A.ToString() + "," + c.R.ToString() + "," + c.G.ToString() + "," + c.B.ToString(); }
            catch { return ""; }
        }

        /// <summary>
        /// Accepts exactly four comma-separated integers and clamps each to 0..255, so
        /// "255,300,-5,10" gives A255 R255 G0 B10. Empty or badly formed text returns false and
        /// leaves Color.Empty.
        /// </summary>
        private static bool TryParseColor(string raw, out Color c)
        {
            c = Color.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(raw)) return false;
                string[] parts = raw.Split(',');
                if (parts.Length != 4) return false;
                int a, r, g, b;
                if (!int.TryParse(parts[0], out a)) return false;
                if (!int.TryParse(parts[1], out r)) return false;
                if (!int.TryParse(parts[2], out g)) return false;
                if (!int.TryParse(parts[3], out b)) return false;
                c = Color.FromArgb(ClampByte(a), ClampByte(r), ClampByte(g), ClampByte(b));
                return true;
            }
            catch { return false; }
        }

        private static int ClampByte(int v)
        {
            return Math.Max(0, Math.Min(255, v));
        }

        /// <summary>
        /// Pays the whole insurance balance at once, or nothing if the player lacks the money or
        /// the money cannot be set. A lapsed policy is reinstated with its next premium one policy
        /// period away. A cancelled one is removed entirely, so the player must buy a new plan.
        /// </summary>
        private static bool PayVehicleInsuranceBalance(RegInfo r)
        {
            try
            {
                if (r == null || r.InsuranceBalance <= 0) return false;
                int money = 0;
                try { money = Game.Player.Money; } catch {}
                if (money < r.InsuranceBalance) return false;
                try { Game.Player.Money = money - r.InsuranceBalance; }
                catch { return false; }

                // Read before the reset so the notification matches the state that was paid off.
                bool wasLapsed = r.InsuranceMissed >= 2;
                bool wasCanceled = r.InsuranceCanceled;
                r.InsuranceBalance = 0;
                r.InsuranceMissed = 0;
                r.InsuranceNextDueDay = TodayStamp() + VEHICLE_POLICY_PERIOD_DAYS;
                if (wasCanceled)
                {
                    r.InsuranceCanceled = false;
                    r.InsuranceProvider = "";
                    r.InsuranceTier = "";
                    r.InsuranceWeekly = 0;
                    r.InsuranceDeductible = 0;
                    r.InsuranceNextDueDay = 0;
                }
                try
                {
                    UI.Notify(wasCanceled
                        ? "~g~Vehicle insurance balance paid:~s~ " + VehicleLabel(r) + ". Buy a new policy to drive covered."
                        : wasLapsed ? "~g~Vehicle policy reinstated:~s~ " + VehicleLabel(r)
                        : "~g~Vehicle premium paid:~s~ " + VehicleLabel(r));
                }
                catch {}
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Paying renewal debt starts a new 30-day term from today, however long the tags were
        /// expired.
        /// </summary>
        private static bool PayRegistrationBalance(RegInfo r)
        {
            try
            {
                if (r == null || r.RegistrationBalance <= 0) return false;
                int money = 0;
                try { money = Game.Player.Money; } catch {}
                if (money < r.RegistrationBalance) return false;
                try { Game.Player.Money = money - r.RegistrationBalance; }
                catch { return false; }
                r.RegistrationBalance = 0;
                r.RegistrationMissed = 0;
                int now = TodayStamp();
                r.RegistrationIssuedDay = now;
                r.RegistrationExpiresDay = now + REGISTRATION_PERIOD_DAYS;
                if (string.IsNullOrEmpty(r.TitleStatus)) r.TitleStatus = "DMV title";
                try { UI.Notify("~g~Tags renewed:~s~ " + VehicleLabel(r) + " is valid for " + REGISTRATION_PERIOD_DAYS + " days."); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Clears the whole note in one payment and lifts the repo hold, or does nothing if the
        /// player cannot cover the full balance.
        /// </summary>
        private static bool PayCarNoteBalance(RegInfo r)
        {
            try
            {
                if (r == null || r.CarNoteBalance <= 0) return false;
                int money = 0;
                try { money = Game.Player.Money; } catch {}
                if (money < r.CarNoteBalance) return false;
                try { Game.Player.Money = money - r.CarNoteBalance; }
                catch { return false; }
                r.CarNoteBalance = 0;
                r.CarNoteMissed = 0;
                r.CarNoteWeekly = 0;
                r.CarNoteNextDueDay = 0;
                r.RepoPending = false;
                try { UI.Notify("~g~Car note cleared:~s~ " + VehicleLabel(r) + " is out of repo status."); }
                catch {}
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs at most every 7 seconds of tick time. For each registered car, it raises renewal
        /// debt once when the tags have expired, then bills the car note for every period that has
        /// come due.
        /// </summary>
        private static void ProcessVehicleAdmin(int now)
        {
            try
            {
                if (_lastVehicleAdminAtMs != 0 && now - _lastVehicleAdminAtMs < 7000) return;
                _lastVehicleAdminAtMs = now;
                int today = TodayStamp();

                foreach (RegInfo r in OwnedVehicles().ToList())
                {
                    if (r == null) continue;

                    // The RegistrationBalance check makes this a one-time charge per expiry. Once
                    // debt exists nothing more is added until it is paid, and paying also sets a
                    // new expiry.
                    if (r.Registered && !r.FakeTag && r.RegistrationExpiresDay > 0
                        && r.RegistrationExpiresDay < today && r.RegistrationBalance <= 0)
                    {
                        // Overdue days are capped at the 30-day term. 5 days late gives 280 + 5*15
                        // = 355, and 40 days late gives 280 + 30*15 = 730.
                        int overdueDays = Math.Min(REGISTRATION_PERIOD_DAYS, today - r.RegistrationExpiresDay);
                        r.RegistrationMissed++;
                        r.RegistrationBalance = REGISTRATION_RENEWAL_FEE + Math.Max(0, overdueDays) * 15;
                        try { UI.Notify("~o~Expired tags:~s~ " + VehicleLabel(r) + " renewal due $" + r.RegistrationBalance.ToString("N0") + "."); }
                        catch {}
                        try { OtbCrashTrail.Log("VehReg.tagsExpired", VehicleLabel(r) + " due=" + r.RegistrationBalance); }
                        catch {}
                    }

                    if (r.CarNoteWeekly > 0 && r.CarNoteNextDueDay > 0 && r.CarNoteBalance > 0)
                    {
                        // Catches up on missed periods, at most 8 per run, leaving any further
                        // overdue periods for later runs. Each period either takes min(weekly,
                        // balance) from cash or counts a miss, and the due day moves forward one
                        // period either way.
                        int guard = 0;
                        while (r.CarNoteNextDueDay <= today && guard++ < 8)
                        {
                            // The final charge is capped at the remaining balance, so 380 left
                            // with a 420 weekly charge takes only 380.
                            int due = Math.Min(Math.Max(0, r.CarNoteWeekly), Math.Max(0, r.CarNoteBalance));
                            int money = 0;
                            try { money = Game.Player.Money; } catch {}
                            if (due > 0 && money >= due)
                            {
                                try { Game.Player.Money = money - due; } catch {}
                                r.CarNoteBalance = Math.Max(0, r.CarNoteBalance - due);
                                r.CarNoteMissed = 0;
                                try { UI.Notify("~g~Car note paid:~s~ " + VehicleLabel(r) + " $" + due.ToString("N0") + "."); }
                                catch {}
                            }
                            else
                            {
                                r.CarNoteMissed++;
                                // Three misses in a row set the repo hold. A successful charge
                                // later resets the miss count but does not clear RepoPending.
                                if (r.CarNoteMissed >= 3) r.RepoPending = true;
                                try { UI.Notify(r.RepoPending ? "~r~Repo watch:~s~ " + VehicleLabel(r) + " has missed " + r.CarNoteMissed + " payments." : "~o~Car note missed:~s~ " + VehicleLabel(r) + " $" + r.CarNoteBalance.ToString("N0") + " remains."); }
                                catch {}
                            }
                            r.CarNoteNextDueDay += CAR_NOTE_PERIOD_DAYS;
                        }
                        // Repossession is tried after the catch-up loop, once misses reach 4. It
                        // is retried on later runs while these conditions still hold.
                        if (r.RepoPending && r.CarNoteMissed >= 4) TryRepossession(r);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Runs at most every 5 seconds. It bills each active policy for every week that has come
        /// due, up to 8 per run. If the player has the cash the premium is paid, otherwise it is
        /// added to the balance and counted as a miss.
        /// </summary>
        private static void ProcessVehicleInsurance(int now)
        {
            try
            {
                if (_lastInsuranceBillAtMs != 0 && now - _lastInsuranceBillAtMs < 5000) return;
                _lastInsuranceBillAtMs = now;
                int today = TodayStamp();

                foreach (RegInfo r in OwnedVehicles().ToList())
                {
                    // Skips records with no provider, premium or schedule, and skips cancelled
                    // policies, so a cancellation stops billing from the next run.
                    if (r == null || string.IsNullOrEmpty(r.InsuranceProvider)
                        || r.InsuranceWeekly <= 0 || r.InsuranceNextDueDay <= 0
                        || r.InsuranceCanceled) continue;
                    int guard = 0;
                    while (r.InsuranceNextDueDay <= today && guard++ < 8)
                    {
                        int amount = Math.Max(0, r.InsuranceWeekly);
                        if (amount > 0)
                        {
                            int money = 0;
                            try { money = Game.Player.Money; } catch {}
                            if (money >= amount)
                            {
                                try { Game.Player.Money = money - amount; } catch {}
                                r.InsuranceMissed = 0;
                                try { UI.Notify("~g~Vehicle insurance paid:~s~ " + VehicleLabel(r) + " $" + amount.ToString("N0") + "/wk."); }
                                catch {}
                            }
                            else
                            {
                                r.InsuranceMissed++;
                                r.InsuranceBalance += amount;
                                // At 4 misses in a row the policy is cancelled. A 340 premium
                                // missed four times leaves a balance of 1360.
                                if (r.InsuranceMissed >= 4) r.InsuranceCanceled = true;
                                try { UI.Notify(r.InsuranceCanceled ? "~r~Vehicle policy cancelled:~s~ " + VehicleLabel(r) + ". Pay the balance, then buy a new policy."
                                    : r.InsuranceMissed >= 2 ? "~r~Vehicle policy lapsed:~s~ " + VehicleLabel(r) + ". Pay F9 to reinstate."
                                    : "~o~Vehicle premium past due:~s~ " + VehicleLabel(r) + " $" + r.InsuranceBalance.ToString("N0") + "."); }
                                catch {}
                            }
                        }
                        r.InsuranceNextDueDay += VEHICLE_POLICY_PERIOD_DAYS;
                    }
                }
            }
            catch {}
        }

        // Respawns registered, parked vehicles at their last parked
        // transform when the player is near and no live copy exists.
        private static void MaintainOwnedVehicles(Ped player, int now)
        {
            // Every OWNED_SWEEP_MS, respawns each parked, registered car in range of the player
            // that has no live copy in the world. Checking for a live car by plate prevents
            // duplicates as long as the spawned car keeps its plate.
            try
            {
                if (player == null || (_lastOwnedSweepAtMs != 0 && now - _lastOwnedSweepAtMs < OWNED_SWEEP_MS)) return;
                _lastOwnedSweepAtMs = now;

                foreach (RegInfo r in OwnedVehicles().ToList())
                {
                    if (r == null || !r.Parked || r.ModelHash == 0) continue;
                    if (!PlayerNearPark(r, OWNED_SPAWN_DISTANCE)) continue;
                    if (FindLiveVehicle(r.Plate) != null) continue;
                    SpawnOwnedVehicle(r);
                }
            }
            catch {}
        }

        /// <summary>
        /// Impounds the live car with the record's plate unless the player is sitting in it. A car
        /// that is not in the world is left alone, so a later run tries again.
        /// </summary>
        private static void TryRepossession(RegInfo r)
        {
            try
            {
                if (r == null || string.IsNullOrEmpty(r.Plate)) return;
                Vehicle live = FindLiveVehicle(r.Plate);
                if (live != null && live.Exists())
                {
                    Ped me = Game.Player?.Character;
                    if (me != null && me.Exists() && me.IsInVehicle()
                        && me.CurrentVehicle != null && me.CurrentVehicle.Handle == live.Handle) return;
                    try { OtbImpoundSystem.ImpoundVehicle(live, "Repossession lien"); }
                    catch {}
                    // Clearing Parked stops MaintainOwnedVehicles from respawning the impounded
                    // car.
                    r.Parked = false;
                    r.RepoPending = true;
                    try { UI.Notify("~r~Vehicle repossessed:~s~ " + VehicleLabel(r) + " is at impound until the note is cleared."); }
                    catch {}
                    try { OtbCrashTrail.Log("VehReg.repo", VehicleLabel(r)); }
                    catch {}
                }
            }
            catch {}
        }

        /// <summary>
        /// Straight-line distance from the player to the saved park position. Returns false when
        /// the player character is missing.
        /// </summary>
        private static bool PlayerNearPark(RegInfo r, float dist)
        {
            try
            {
                Ped me = Game.Player?.Character;
                if (me == null || !me.Exists()) return false;
                return me.Position.DistanceTo(new Vector3(r.ParkX, r.ParkY, r.ParkZ)) <= dist;
            }
            catch { return false; }
        }

        /// <summary>
        /// Creates the car at the saved position and heading, then restores its snapshot. Returns
        /// null if the model hash is 0, is not a vehicle, does not load within the 1000 ms request,
        /// or the saved position is the world origin. The new car is marked not stolen and
        /// persistent, and its handle is stored on the record.
        /// </summary>
        private static Vehicle SpawnOwnedVehicle(RegInfo r)
        {
            try
            {
                if (r == null || r.ModelHash == 0) return null;
                Model car = new Model(r.ModelHash);
                if (!car.IsInCdImage || !car.IsVehicle) return null;
                car.Request(1000);
                if (!car.IsLoaded) return null;
                Vector3 pos = new Vector3(r.ParkX, r.ParkY, r.ParkZ);
                if (pos.DistanceTo(Vector3.Zero) < 0.1f) return null;
                Vehicle veh = World.CreateVehicle(car, pos, r.ParkHeading);
                if (veh == null || !veh.Exists()) return null;
                try { veh.Mods.InstallModKit(); }
                catch {}
                // The plate is set here before ApplySavedSnapshot, which sets it again along with
                // the rest.
                try { Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, veh, r.Plate); }
                catch {}
                try { veh.Mods.LicensePlate = r.Plate; }
                catch {}
                ApplySavedSnapshot(veh, r);
                try { Function.Call(Hash.SET_VEHICLE_IS_STOLEN, veh, false); } catch {}
                try { veh.IsPersistent = true; } catch {}
                r.RuntimeHandle = veh.Handle;
                try { OtbCrashTrail.Log("VehReg.spawnOwned", VehicleLabel(r)); }
                catch {}
                return veh;
            }
            catch { return null; }
        }

        /// <summary>
        /// Makes up to 30 random tries at a plate of OTB plus a number from 1000 to 9998 that is
        /// not already in the register. The fallback takes its number from GameTime modulo 9000
        /// plus 1000 and is not checked against existing plates.
        /// </summary>
        private static string GeneratePlate()
        {
            try
            {
                for (int i = 0; i < 30; i++)
                {
                    string p = "OTB" + _rng.Next(1000, 9999).ToString();
                    if (!_byPlate.ContainsKey(p)) return p;
                }
            }
            catch {}
            return "OTB" + ((Game.GameTime % 9000) + 1000).ToString();
        }

        private static string NormalizePlate(string plate)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(plate)) return "";
                // Upper-cases the text, keeps only letters and digits, and cuts it to 8
                // characters, so " ab-12 cd " becomes "AB12CD". Spaces and punctuation therefore
                // never make two plates different.
                plate = new string(plate.ToUpperInvariant().Where(char.IsLetterOrDigit).Take(8).ToArray());
                return plate.Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Gives the model name followed by the plate in brackets. A blank model shows as
        /// "vehicle", and a blank plate drops the brackets.
        /// </summary>
        public static string VehicleLabel(RegInfo r)
        {
            try
            {
                if (r == null) return "vehicle";
                string model = string.IsNullOrWhiteSpace(r.Model) ? "vehicle" : r.Model;
                string plate = string.IsNullOrWhiteSpace(r.Plate) ? "" : " [" + r.Plate.Trim() + "]";
                return model + plate;
            }
            catch { return "vehicle"; }
        }

        /// <summary>
        /// Turns the in-game date into one integer, counting 372 per year and 31 per month, so day
        /// counts can be taken by subtraction. Year 1, month 5, day 10 gives 372 + 155 + 10 = 537.
        /// Months shorter than 31 days leave unused numbers at their end, so a span that crosses
        /// one counts extra days. Returns 0 if the clock cannot be read.
        /// </summary>
        private static int TodayStamp()
        {
            try
            {
                int y = Function.Call<int>(Hash.GET_CLOCK_YEAR);
                int mo = Function.Call<int>(Hash.GET_CLOCK_MONTH);
                int d = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
                return y * 372 + mo * 31 + d;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Builds a repeatable name from a seed: the first name at |seed| mod the first list's
        /// length, the surname at (|seed| / 7) mod the second's. Seed 100 uses entries 4 and 14.
        /// Math.Abs throws for int.MinValue, which falls into the catch and returns the fixed
        /// fallback name.
        /// </summary>
        private static string RandomOwnerName(int seed)
        {
            try
            {
                int idx = Math.Abs(seed);
                string first = _ownerFirsts[idx % _ownerFirsts.Length];
                string last = _ownerLasts[(idx / 7) % _ownerLasts.Length];
                return first + " " + last;
            }
            catch { return "Unknown Owner"; }
        }

        // ═══════════════════════════════════════════════════════════════
        // SAVE / LOAD — registered cars survive across sessions along
        // with the player's plate-level ownership.
        // ═══════════════════════════════════════════════════════════════

        public static XElement Save()
        {
            // Writes one V element per record with every field as an attribute, plus optional
            // Mods, ToggleMods and Neons children named after enum members. RuntimeHandle is not
            // written. Any exception returns an empty root, which drops every record from that
            // save.
            try
            {
                XElement root = new XElement("VehReg");
                foreach (KeyValuePair<string, RegInfo> kv in _byPlate)
                {
                    RegInfo r = kv.Value;
                    XElement x = new XElement("V",
                        new XAttribute("plate", r.Plate ?? ""),
                        new XAttribute("model", r.Model ?? ""),
                        new XAttribute("secs", r.SecondsDriven),
                        new XAttribute("reg", r.Registered),
                        new XAttribute("stolen", r.Stolen),
                        new XAttribute("reported", r.Reported),
                        new XAttribute("pending", r.WarrantPending),
                        new XAttribute("owner", r.OwnerName ?? ""),
                        new XAttribute("hash", r.ModelHash),
                        new XAttribute("parked", r.Parked),
                        new XAttribute("x", r.ParkX),
                        new XAttribute("y", r.ParkY),
                        new XAttribute("z", r.ParkZ),
                        new XAttribute("h", r.ParkHeading),
                        new XAttribute("pc", r.PrimaryColor),
                        new XAttribute("sc", r.SecondaryColor),
                        new XAttribute("tint", r.WindowTint),
                        new XAttribute("insProvider", r.InsuranceProvider ?? ""),
                        new XAttribute("insTier", r.InsuranceTier ?? ""),
                        new XAttribute("insWeekly", r.InsuranceWeekly),
                        new XAttribute("insDeduct", r.InsuranceDeductible),
                        new XAttribute("insNext", r.InsuranceNextDueDay),
                        new XAttribute("insBalance", r.InsuranceBalance),
                        new XAttribute("insMissed", r.InsuranceMissed),
                        new XAttribute("insCanceled", r.InsuranceCanceled),
                        new XAttribute("regIssued", r.RegistrationIssuedDay),
                        new XAttribute("regExpires", r.RegistrationExpiresDay),
                        new XAttribute("regBalance", r.RegistrationBalance),
                        new XAttribute("regMissed", r.RegistrationMissed),
                        new XAttribute("title", r.TitleStatus ?? ""),
                        new XAttribute("fakeTag", r.FakeTag),
                        new XAttribute("vinScrub", r.VinScrubbed),
                        new XAttribute("repo", r.RepoPending),
                        new XAttribute("noteWeekly", r.CarNoteWeekly),
                        new XAttribute("noteBalance", r.CarNoteBalance),
                        new XAttribute("noteNext", r.CarNoteNextDueDay),
                        new XAttribute("noteMissed", r.CarNoteMissed),
                        new XAttribute("plateType", r.PlateType),
                        new XAttribute("pearl", r.PearlescentColor),
                        new XAttribute("wheelColor", r.WheelColor),
                        new XAttribute("wheelType", r.WheelType),
                        new XAttribute("rim", r.RimColor),
                        new XAttribute("trim", r.TrimColor),
                        new XAttribute("dash", r.DashboardColor),
                        new XAttribute("smoke", r.TireSmokeColor ?? ""),
                        new XAttribute("neon", r.NeonColor ?? ""),
                        new XAttribute("dirt", r.DirtLevel),
                        new XAttribute("body", r.BodyHealth),
                        new XAttribute("engine", r.EngineHealth),
                        new XAttribute("fuel", r.FuelLevel),
                        new XAttribute("tiresBurst", r.CanTiresBurst),
                        new XAttribute("livery", r.Livery),
                        new XAttribute("customTire", r.CustomTire)
                    );
                    if (r.Mods.Count > 0)
                    {
                        XElement mods = new XElement("Mods");
                        foreach (KeyValuePair<string, int> mod in r.Mods)
                            mods.Add(new XElement(mod.Key, mod.Value));
                        x.Add(mods);
                    }
                    if (r.ToggleMods.Count > 0)
                    {
                        XElement toggles = new XElement("ToggleMods");
                        foreach (KeyValuePair<string, bool> toggle in r.ToggleMods)
                            toggles.Add(new XElement(toggle.Key, toggle.Value));
                        x.Add(toggles);
                    }
                    if (r.Neons.Count > 0)
                    {
                        XElement neons = new XElement("Neons");
                        foreach (KeyValuePair<string, bool> neon in r.Neons)
                            neons.Add(new XElement(neon.Key, neon.Value));
                        x.Add(neons);
                    }
                    root.Add(x);
                }
                return root;
            }
            catch { return new XElement("VehReg"); }
        }

        /// <summary>
        /// Replaces the whole register. It is cleared before the null check, so passing null leaves
        /// it empty. Missing attributes take the same defaults as a new RegInfo, money and day
        /// fields are clamped to zero or more, and a bad record is skipped without stopping the
        /// rest.
        /// </summary>
        public static void Load(XElement el)
        {
            _byPlate.Clear();
            if (el == null) return;
            try
            {
                foreach (XElement x in el.Elements("V"))
                {
                    try
                    {
                        RegInfo r = new RegInfo
                        {
                            Plate = (string)x.Attribute("plate") ?? "",
                            Model = (string)x.Attribute("model") ?? "",
                            SecondsDriven = (float?)x.Attribute("secs") ?? 0f,
                            Registered = (bool?)x.Attribute("reg") ?? false,
                            Stolen = (bool?)x.Attribute("stolen") ?? false,
                            Reported = (bool?)x.Attribute("reported") ?? false,
                            WarrantPending = (bool?)x.Attribute("pending") ?? false,
                            OwnerName = (string)x.Attribute("owner") ?? "",
                            ModelHash = (int?)x.Attribute("hash") ?? 0,
                            Parked = (bool?)x.Attribute("parked") ?? false,
                            ParkX = (float?)x.Attribute("x") ?? 0f,
                            ParkY = (float?)x.Attribute("y") ?? 0f,
                            ParkZ = (float?)x.Attribute("z") ?? 0f,
                            ParkHeading = (float?)x.Attribute("h") ?? 0f,
                            PrimaryColor = (int?)x.Attribute("pc") ?? -1,
                            SecondaryColor = (int?)x.Attribute("sc") ?? -1,
                            WindowTint = (int?)x.Attribute("tint") ?? -1,
                            InsuranceProvider = (string)x.Attribute("insProvider") ?? "",
                            InsuranceTier = (string)x.Attribute("insTier") ?? "",
                            InsuranceWeekly = Math.Max(0, (int?)x.Attribute("insWeekly") ?? 0),
                            InsuranceDeductible = Math.Max(0, (int?)x.Attribute("insDeduct") ?? 0),
                            InsuranceNextDueDay = Math.Max(0, (int?)x.Attribute("insNext") ?? 0),
                            InsuranceBalance = Math.Max(0, (int?)x.Attribute("insBalance") ?? 0),
                            InsuranceMissed = Math.Max(0, (int?)x.Attribute("insMissed") ?? 0),
                            InsuranceCanceled = (bool?)x.Attribute("insCanceled") ?? false,
                            RegistrationIssuedDay = Math.Max(0, (int?)x.Attribute("regIssued") ?? 0),
                            RegistrationExpiresDay = Math.Max(0, (int?)x.Attribute("regExpires") ?? 0),
                            RegistrationBalance = Math.Max(0, (int?)x.Attribute("regBalance") ?? 0),
                            RegistrationMissed = Math.Max(0, (int?)x.Attribute("regMissed") ?? 0),
                            TitleStatus = (string)x.Attribute("title") ?? "",
                            FakeTag = (bool?)x.Attribute("fakeTag") ?? false,
                            VinScrubbed = (bool?)x.Attribute("vinScrub") ?? false,
                            RepoPending = (bool?)x.Attribute("repo") ?? false,
                            CarNoteWeekly = Math.Max(0, (int?)x.Attribute("noteWeekly") ?? 0),
                            CarNoteBalance = Math.Max(0, (int?)x.Attribute("noteBalance") ?? 0),
                            CarNoteNextDueDay = Math.Max(0, (int?)x.Attribute("noteNext") ?? 0),
                            CarNoteMissed = Math.Max(0, (int?)x.Attribute("noteMissed") ?? 0),
                            PlateType = (int?)x.Attribute("plateType") ?? -1,
                            PearlescentColor = (int?)x.Attribute("pearl") ?? -1,
                            WheelColor = (int?)x.Attribute("wheelColor") ?? -1,
                            WheelType = (int?)x.Attribute("wheelType") ?? -1,
                            RimColor = (int?)x.Attribute("rim") ?? -1,
                            TrimColor = (int?)x.Attribute("trim") ?? -1,
                            DashboardColor = (int?)x.Attribute("dash") ?? -1,
                            TireSmokeColor = (string)x.Attribute("smoke") ?? "",
                            NeonColor = (string)x.Attribute("neon") ?? "",
                            DirtLevel = (float?)x.Attribute("dirt") ?? -1f,
                            BodyHealth = (float?)x.Attribute("body") ?? -1f,
                            EngineHealth = (float?)x.Attribute("engine") ?? -1f,
                            FuelLevel = (float?)x.Attribute("fuel") ?? -1f,
                            CanTiresBurst = (int?)x.Attribute("tiresBurst") ?? -1,
                            Livery = (int?)x.Attribute("livery") ?? -1,
                            CustomTire = (bool?)x.Attribute("customTire") ?? false
                        };
                        // Mod, toggle and neon entries whose value fails to parse are skipped one
                        // by one.
                        try
                        {
                            foreach (XElement modEl in x.Element("Mods")?.Elements() ?? Enumerable.Empty<XElement>())
                            {
                                if (int.TryParse(modEl.Value, out int idx)) r.Mods[modEl.Name.LocalName] = idx;
                            }
                            foreach (XElement toggleEl in x.Element("ToggleMods")?.Elements() ?? Enumerable.Empty<XElement>())
                            {
                                if (bool.TryParse(toggleEl.Value, out bool on)) r.ToggleMods[toggleEl.Name.LocalName] = on;
                            }
                            foreach (XElement neonEl in x.Element("Neons")?.Elements() ?? Enumerable.Empty<XElement>())
                            {
                                if (bool.TryParse(neonEl.Value, out bool on)) r.Neons[neonEl.Name.LocalName] = on;
                            }
                        }
                        catch {}
                        // Plates are normalized before keying. A record whose plate normalizes to
                        // empty is dropped, and when two records share a normalized plate the
                        // later one wins.
                        r.Plate = NormalizePlate(r.Plate);
                        if (!string.IsNullOrEmpty(r.Plate)) _byPlate[r.Plate] = r;
                    }
                    catch {}
                }
            }
            catch {}
        }
    }
}
