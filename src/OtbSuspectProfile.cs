/*
 * Records who committed each crime by snapshotting the player's clothing and vehicle when an
 * incident opens, then adding witness reports whose detail depends on a computed fidelity score.
 * OpenIncident puts a Profile into the shared static list, AddWitness appends reports and rebuilds
 * the consolidated description, and MatchScore compares any ped against an active profile. The
 * clothing and vehicle-change hooks switch masked, unrecorded profiles to inactive, and the
 * evidence queries only look at active profiles near a scene. ToXml and FromXml carry the list
 * across sessions, keeping only the first seen plate per profile rather than the witness list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Suspect Profile System.
    /// <para>
    /// When the cop tier responds to a crime, a <see cref="Profile"/> captures
    /// the suspect's appearance / vehicle / license plate AT THE MOMENT of the
    /// crime. The profile is the source of truth for "who do we look for".
    /// </para>
    /// <para>
    /// Each witness within a radius records a <see cref="WitnessReport"/>
    /// describing what they actually saw, with a fidelity score (0-100)
    /// based on distance/observed time/camera-vs-eyes. Consolidated description =
    /// the most-detailed witness wins.
    /// </para>
    /// <para>
    /// Critical behavior — when the player swaps clothes or vehicle
    /// AFTER the crime, the appearance evidence becomes stale. We deactivate
    /// THOSE profiles whose suspect was already covered at the crime moment.
    /// If the player puts a mask on after the crime, the
    /// profile's <c>OriginalLook.FaceCovered</c> reflects what was captured
    /// AT the crime — we never overwrite it.
    /// </para>
    /// <para>Toggle: <see cref="Enabled"/> (default ON).</para>
    /// </summary>
    internal static class OtbSuspectProfile
    {
        /// <summary>
        /// Only OpenIncident and AddWitness check this flag. MatchScore, the change hooks and the
        /// evidence queries still run over existing profiles when it is false.
        /// </summary>
        public static bool Enabled = true;

        // ------------------------------------------------------------------
        // Internal data model.
        // ------------------------------------------------------------------

        public sealed class PlayerLook
        {
            /// <summary>
            /// These are raw values captured at crime time. MatchScore compares TorsoDrawable,
            /// TorsoTexture and LegsDrawable directly against a candidate's current component
            /// variations, so they must come from the same slots the matcher reads: 11 for torso
            /// and 4 for legs.
            /// </summary>
            public uint ModelHash;
            public string Gender;          // "male" | "female"
            public string Build;           // "thin" | "average" | "heavy"
            public bool FaceCovered;       // facial mask / ski mask captured at crime
            public int TorsoDrawable;
            public int TorsoTexture;
            public int LegsDrawable;
            public int LegsTexture;
            public int FeetDrawable;
            public int HeadPropDrawable;
            public int HeadPropTexture;
            /// <summary>
            /// Both color names come from ColorNameForTexture using only the texture index, so two
            /// different garments that share a texture index get the same name.
            /// </summary>
            public string TopColor;        // human-readable color name from texture/torso
            public string BottomColor;
        }

        /// <summary>
        /// A Profile holds null here rather than an empty snapshot when the player was on foot at
        /// the crime. MatchScore and OnPlayerSwappedVehicle branch on that null.
        /// </summary>
        public sealed class VehicleSnapshot
        {
            public string ModelName;       // vehicle display name
            public uint ModelHash;
            public string Class;           // vehicle class as string
            /// <summary>
            /// MatchScore compares this raw paint index, not the name. The *ColorName fields are
            /// collapsed buckets produced by ColorNameForVehiclePaint.
            /// </summary>
            public int PrimaryColor;       // GTA vehicle paint enum
            public int SecondaryColor;
            public string PrimaryColorName;
            public string SecondaryColorName;
            /// <summary>
            /// This is the plate text as returned by the plate native. MatchScore compares it by
            /// exact string equality.
            /// </summary>
            public string Plate;
            public bool PlayerWasDriver;
        }

        /// <summary>
        /// Each report is one witness's view. The Seen* values are copied from the profile's
        /// original snapshot and degraded by FidelityScore: below a threshold a field is blanked,
        /// or, for the top color, replaced by "dark".
        /// </summary>
        public sealed class WitnessReport
        {
            /// <summary>
            /// Holds the game handle at report time. Reports rebuilt by FromXml leave it at 0.
            /// </summary>
            public int WitnessHandle;
            public float DistanceM;
            public float ObservedSeconds;
            public bool HadCameraView;
            public bool RecordedToSocial;  // witness recorded the scene for social media
            public int FidelityScore;      // 0-100; see ComputeFidelity
            public string SeenGender;
            public string SeenBuild;
            public string SeenTopColor;
            public string SeenBottomColor;
            public bool SeenFaceCovered;
            public string SeenVehicleModel;
            public string SeenVehicleColor;
            public string SeenPlate;       // empty if they didn't read it
        }

        /// <summary>
        /// Each profile is one incident. Profiles are only added by OpenIncident and FromXml, and
        /// only removed by Reset or FromXml, so inactive ones stay in the list and the queries skip
        /// them.
        /// </summary>
        public sealed class Profile
        {
            public string IncidentId;
            public int OpenedAtGameTime;
            public Vector3 SceneOrigin;
            public string ZoneLabel;
            public string CrimeKind;       // "bank_shooter_main", "burglary_apt_full_combat", etc.

            public PlayerLook OriginalLook;
            public VehicleSnapshot OriginalVehicle;
            public List<WitnessReport> Witnesses = new List<WitnessReport>();
            /// <summary>
            /// RebuildConsolidated recomputes the description and fidelity on every AddWitness.
            /// FromXml restores both from saved attributes without recomputing them.
            /// </summary>
            public string ConsolidatedDescription;
            public int ConsolidatedFidelity;       // fidelity of the most-detailed witness
            /// <summary>
            /// No method here sets an existing profile back to true once it is false. MatchScore
            /// and both evidence queries ignore an inactive profile.
            /// </summary>
            public bool Active = true;             // false once player changed appearance/vehicle
            /// <summary>
            /// AddWitness sets this when any witness recorded to social media. It shields the
            /// profile from both change hooks and lowers the fidelity bar in
            /// HasPersonIdentityEvidenceNear from 55 to 40.
            /// </summary>
            public bool HasViralVideo;             // any social video captured this incident
            public string DeactivatedReason;       // populated when Active flips false
        }

        /// <summary>
        /// This is shared, unsynchronized state for every static member. ActiveProfiles and All
        /// expose this same list instance, so adding or clearing while a caller enumerates them
        /// throws from the List enumerator.
        /// </summary>
        private static readonly List<Profile> profiles = new List<Profile>();
        private static readonly System.Random rng = new System.Random();

        // ------------------------------------------------------------------
        // Public API — open / witness / match / refresh
        // ------------------------------------------------------------------

        /// <summary>
        /// Open a new suspect profile at the crime moment. Snapshots the
        /// player's current clothing, vehicle, plate. Returns null if
        /// disabled — callers must tolerate the null return.
        /// </summary>
        public static Profile OpenIncident(string crimeKind, Vector3 scene)
        {
            if (!Enabled) return null;
            try
            {
                // The id is "INC-" plus the first 8 hex characters of a new GUID. Both snapshot
                // methods catch their own failures, so a partly read look or a null vehicle still
                // yields a profile.
                Profile p = new Profile
                {
                    IncidentId = "INC-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    OpenedAtGameTime = Game.GameTime,
                    SceneOrigin = scene,
                    CrimeKind = crimeKind ?? "incident",
                    OriginalLook = SnapshotPlayerLook(),
                    OriginalVehicle = SnapshotPlayerVehicle(),
                };
                // The zone label is best effort. If the lookup throws, the label stays null; if it
                // returns null, the label becomes an empty string.
                try { p.ZoneLabel = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(scene) ?? ""; } catch { }
                // The profile is stored before logging, so a logging failure cannot lose it.
                profiles.Add(p);
                try
                {
                    OtbCrashTrail.Log("SuspectProfile.opened",
                        p.IncidentId + " | "
                        + (p.OriginalLook?.Gender ?? "?") + " "
                        + (p.OriginalLook?.TopColor ?? "?") + " top, "
                        + (p.OriginalVehicle?.PrimaryColorName ?? "no veh") + " "
                        + (p.OriginalVehicle?.ModelName));
                }
                catch { }
                return p;
            }
            catch (Exception ex)
            {
                // Exceptions from the initializer or from Add land here, and the caller gets null,
                // the same as when the system is disabled.
                try { OtbCrashTrail.Log("SuspectProfile.open.ex", ex.Message); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Add a witness to an open profile. Computes fidelity from distance,
        /// observed-seconds, and camera-vs-eyes. If the witness recorded the
        /// scene to social media, mark the profile as having viral video.
        /// </summary>
        public static void AddWitness(Profile p, Ped witness, float distanceM, float observedSeconds, bool hadCameraView, bool recordedToSocial)
        {
            if (!Enabled || p == null || witness == null) return;
            try
            {
                // Fidelity is computed once and stored, and all the threshold tests below read it.
                // For example, 10 m for 3 s without a camera gives 40 + 15 + 5 = 60.
                int fidelity = ComputeFidelity(distanceM, observedSeconds, hadCameraView);
                WitnessReport r = new WitnessReport
                {
                    WitnessHandle = witness.Handle,
                    DistanceM = distanceM,
                    ObservedSeconds = observedSeconds,
                    HadCameraView = hadCameraView,
                    RecordedToSocial = recordedToSocial,
                    FidelityScore = fidelity,
                };
                // Gender and face coverage are copied at any fidelity, colors need 30, and build
                // needs 50. At 20 m for 1 s (20 + 5 + 5 = 30) the witness gets top and bottom
                // colors but no build.
                if (p.OriginalLook != null)
                {
                    r.SeenGender = p.OriginalLook.Gender;
                    r.SeenTopColor = fidelity >= 30 ? p.OriginalLook.TopColor : "dark";
                    r.SeenBottomColor = fidelity >= 30 ? p.OriginalLook.BottomColor : "";
                    r.SeenBuild = fidelity >= 50 ? p.OriginalLook.Build : "";
                    r.SeenFaceCovered = p.OriginalLook.FaceCovered;
                }
                // The thresholds are color at 25, model at 40 and plate at 80. Without a camera,
                // reaching 80 needs a distance under 5 m and at least 3 s observed (60 + 15 + 5);
                // a camera gives 95.
                if (p.OriginalVehicle != null)
                {
                    // Vehicle visibility — only witnesses with camera or close eyes
                    // can read the plate; mid-distance witnesses get color + model only.
                    r.SeenVehicleModel = fidelity >= 40 ? p.OriginalVehicle.ModelName : "";
                    r.SeenVehicleColor = fidelity >= 25 ? p.OriginalVehicle.PrimaryColorName : "";
                    r.SeenPlate = fidelity >= 80 ? p.OriginalVehicle.Plate : "";
                }
                // Reports are appended in arrival order. That order decides ties in
                // RebuildConsolidated and which plate BestSeenPlate returns.
                p.Witnesses.Add(r);
                if (recordedToSocial) p.HasViralVideo = true;
                // Rebuilding here keeps ConsolidatedFidelity and ConsolidatedDescription current
                // after each added report.
                RebuildConsolidated(p);
                try
                {
                    OtbCrashTrail.Log("SuspectProfile.witness",
                        p.IncidentId + " fid=" + fidelity
                        + " plate=" + (string.IsNullOrEmpty(r.SeenPlate) ? "no" : "yes")
                        + (recordedToSocial ? " VIRAL" : ""));
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SuspectProfile.witness.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Score how close <paramref name="candidate"/> looks to a profile.
        /// Reads: current clothing components, current vehicle, plate.
        /// Returns 0-100. Null or inactive profile returns 0.
        /// </summary>
        public static int MatchScore(Profile p, Ped candidate)
        {
            if (p == null || candidate == null) return 0;
            if (!p.Active) return 0;
            try
            {
                // score collects points and weight is the maximum possible for the categories
                // checked, so a perfect match reaches score equal to weight, which is 100 percent.
                // Weight is 65 without an original vehicle and 100 with one.
                int score = 0;
                int weight = 0;

                // Gender (cheap, 1 native call).
                weight += 10;
                try
                {
                    bool isFemale = false;
                    // This uses the same ped-type test as SnapshotPlayerLook. If the native
                    // throws, the candidate counts as male.
                    try { isFemale = Function.Call<int>(Hash.GET_PED_TYPE, candidate) == 5; }
                    catch { }
                    string candidateGender = isFemale ? "female" : "male";
                    // A null OriginalLook or a null Gender never equals "male" or "female", so
                    // this category scores zero in that case.
                    if (candidateGender == p.OriginalLook?.Gender) score += 10;
                }
                catch { }

                // Face-coverage (mask) — most important for matching the
                // "masked robber" archetype.
                weight += 15;
                try
                {
                    bool candidateMasked = IsFaceCovered(candidate);
                    // Points go to agreement, not to being masked: an unmasked candidate matches
                    // an unmasked profile just as a masked one matches a masked profile. A null
                    // OriginalLook makes the right side null, so no points are given.
                    if (candidateMasked == p.OriginalLook?.FaceCovered) score += 15;
                }
                catch { }

                // Torso drawable + texture — top color.
                weight += 40;
                try
                {
                    // Torso drawable and texture must both match for 30 points. The legs drawable
                    // alone gives 10, and the legs texture is not compared. A native failure skips
                    // the rest of this block, losing any award not yet added.
                    int torsoD = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, candidate, 11);
                    int torsoT = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, candidate, 11);
                    if (p.OriginalLook != null && torsoD == p.OriginalLook.TorsoDrawable && torsoT == p.OriginalLook.TorsoTexture) score += 30;
                    int legsD = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, candidate, 4);
                    if (p.OriginalLook != null && legsD == p.OriginalLook.LegsDrawable) score += 10;
                }
                catch { }

                // Vehicle match (only if both player at crime AND candidate have one).
                if (p.OriginalVehicle != null)
                {
                    // The 35 weight is added whenever the profile has a vehicle, even if the
                    // candidate is on foot. An on-foot candidate therefore tops out at 65 of 100.
                    weight += 35;
                    try
                    {
                        bool candidateInVeh = false;
                        try { candidateInVeh = candidate.IsInVehicle(); } catch { }
                        if (candidateInVeh && p.OriginalVehicle != null)
                        {
                            Vehicle cv = candidate.CurrentVehicle;
                            if (cv != null)
                            {
                                uint cmh = 0;
                                // The native returns a signed int, and the unchecked cast
                                // reinterprets its bits as a uint. This matches ModelHash, which
                                // was captured the same way.
                                try { cmh = (uint)(int)Function.Call<int>(Hash.GET_ENTITY_MODEL, cv); } catch { }
                                if (cmh == p.OriginalVehicle.ModelHash) score += 20;
                                int primary = 0;
                                try
                                { OutputArgument a1 = new OutputArgument(); OutputArgument a2 = new OutputArgument(); Function.Call(Hash.GET_VEHICLE_COLOURS, cv, a1, a2); primary = a1.GetResult<int>(); }
                                catch { }
                                // Only the raw primary paint index is compared. If the color read
                                // fails, primary stays 0, which equals a stored primary of 0.
                                if (primary == p.OriginalVehicle.PrimaryColor) score += 10;
                                string plate = "";
                                try { plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, cv) ?? ""; } catch { }
                                // An empty plate never scores, and the comparison is exact,
                                // including spacing.
                                if (!string.IsNullOrEmpty(plate) && plate == p.OriginalVehicle.Plate) score += 5;
                            }
                        }
                    }
                    catch { }
                }

                // The result is a rounded percentage. A no-vehicle profile where gender, mask and
                // legs match but the top differs gives 35 of 65, which is 53.8, returned as 54.
                return weight == 0 ? 0 : (int)Math.Round(score * 100.0 / weight);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Deactivate any active profile whose suspect was already masked at the
        /// crime moment, unless the incident was recorded on video.
        /// Called when the player changes clothes.
        /// </summary>
        public static int OnPlayerChangedClothes()
        {
            // Only profiles masked at the crime are deactivated here. Unmasked profiles stay
            // active through a clothing change, and viral ones are kept regardless of masking.
            int flagged = 0;
            foreach (Profile p in profiles)
            {
                if (!p.Active) continue;
                if (p.HasViralVideo) continue; // recorded faces always 'live' as clue
                if (p.OriginalLook != null && p.OriginalLook.FaceCovered)
                {
                    p.Active = false;
                    p.DeactivatedReason = "clothing_change_masked_originally";
                    flagged++;
                }
            }
            // This method logs only when something changed, unlike OnPlayerSwappedVehicle, which
            // logs on every call.
            if (flagged > 0)
            {
                try { OtbCrashTrail.Log("SuspectProfile.clothesChange", "deactivated=" + flagged); } catch { }
            }
            return flagged;
        }

        /// <summary>
        /// Deactivate any active profile that has an original vehicle and
        /// whose suspect was masked at the crime moment, unless the incident
        /// was recorded on video. Called when the player swaps vehicles.
        /// Players without an original vehicle never get flagged here.
        /// </summary>
        public static int OnPlayerSwappedVehicle()
        {
            // The rule matches OnPlayerChangedClothes with one extra gate: a profile opened on
            // foot is never touched here.
            int flagged = 0;
            foreach (Profile p in profiles)
            {
                if (!p.Active) continue;
                if (p.HasViralVideo) continue;
                if (p.OriginalVehicle == null) continue;
                if (p.OriginalLook != null && p.OriginalLook.FaceCovered)
                {
                    p.Active = false;
                    p.DeactivatedReason = "vehicle_swap_masked_originally";
                    flagged++;
                }
            }
            try { OtbCrashTrail.Log("SuspectProfile.vehicleSwap", "deactivated=" + flagged + " active=" + ActiveCount); } catch { }
            return flagged;
        }

        public static int ActiveCount
        {
            // Counts by scanning the full list on each read.
            get { int n = 0; foreach (Profile p in profiles) if (p.Active) n++; return n; }
        }

        public static IEnumerable<Profile> ActiveProfiles
        {
            // This is a lazy iterator over the live list. Active is read during enumeration, and
            // changing the list in that time throws.
            get
            {
                foreach (Profile p in profiles)
                {
                    if (p.Active) yield return p;
                }
            }
        }

        /// <summary>
        /// Public read-only view of the raw (possibly stale) profile list —
        /// for diagnostics. Treat as immutable; do not add/remove profiles
        /// outside OpenIncident/Reset/FromXml.
        /// </summary>
        public static IReadOnlyList<Profile> All { get { return profiles; } }

        /// <summary>
        /// True if an active suspect profile near scene supports Person identity.
        /// Evidence must come from an unmasked witness description or viral video.
        /// </summary>
        public static bool HasPersonIdentityEvidenceNear(Vector3 scene, float radius, out string basis)
        {
            // basis is reset on every exit path, so callers see an empty string unless the method
            // returns true.
            basis = "";
            try
            {
                foreach (Profile p in profiles)
                {
                    if (p == null || !p.Active) continue;
                    if (!IsNearScene(p, scene, radius)) continue;
                    // The starting value is ConsolidatedFidelity, which FromXml restores without
                    // its witnesses, raised to the highest witness score. A negative value clamps
                    // to 0.
                    int fidelity = Math.Max(0, p.ConsolidatedFidelity);
                    bool originalMasked = p.OriginalLook != null && p.OriginalLook.FaceCovered;
                    bool witnessMasked = false;
                    bool hasWitness = false;
                    foreach (WitnessReport w in p.Witnesses)
                    {
                        if (w == null) continue;
                        hasWitness = true;
                        if (w.FidelityScore > fidelity) fidelity = w.FidelityScore;
                        if (w.SeenFaceCovered) witnessMasked = true;
                    }
                    // A witness who saw a mask marks the profile masked even if the snapshot did
                    // not; with no witnesses, only the snapshot decides. AddWitness copies
                    // FaceCovered from the snapshot, so the two agree for in-session reports.
                    if (hasWitness) originalMasked |= witnessMasked;
                    // The tests run in order, and the first qualifying profile in list order wins.
                    // For example, an unmasked snapshot with a 60-fidelity witness passes the
                    // first test, and a viral profile whose best witness scored 45 passes the
                    // second.
                    if (!originalMasked && fidelity >= 55) { basis = "unmasked face witness description"; return true; }
                    if (!originalMasked && p.HasViralVideo && fidelity >= 40) { basis = "viral video with visible face"; return true; }
                    if (!originalMasked && fidelity >= 90) { basis = "high-fidelity witness identification"; return true; }
                }
            }
            catch { }
            basis = "";
            return false;
        }

        /// <summary>
        /// Masking does not matter here: any active nearby profile with a plate read counts. That
        /// includes the report FromXml rebuilds from a saved plate.
        /// </summary>
        public static bool HasVehiclePlateEvidenceNear(Vector3 scene, float radius, out string basis)
        {
            basis = "";
            try
            {
                foreach (Profile p in profiles)
                {
                    if (p == null || !p.Active) continue;
                    if (!IsNearScene(p, scene, radius)) continue;
                    // BestSeenPlate returns the first plate in witness order, so basis names that
                    // plate.
                    string plate = BestSeenPlate(p);
                    if (!string.IsNullOrEmpty(plate)) { basis = "witness plate read " + plate; return true; }
                }
            }
            catch { }
            basis = "";
            return false;
        }

        private static bool IsNearScene(Profile p, Vector3 scene, float radius)
        {
            try
            {
                if (p == null) return false;
                // A zero vector on either side counts as near any scene, so profiles loaded
                // without sx/sy/sz match every scene. The radius is floored at 1 m, so a zero or
                // negative radius still accepts profiles within 1 m.
                if (scene == Vector3.Zero || p.SceneOrigin == Vector3.Zero) return true;
                return p.SceneOrigin.DistanceTo(scene) <= Math.Max(1f, radius);
            }
            catch { return false; }
        }

        private static string BestSeenPlate(Profile p)
        {
            try
            {
                if (p == null || p.Witnesses == null) return "";
                foreach (WitnessReport w in p.Witnesses)
                {
                    if (w == null) continue;
                    // The first non-empty plate in insertion order wins. Fidelity is not compared
                    // because AddWitness only fills SeenPlate at 80 or above.
                    if (!string.IsNullOrEmpty(w.SeenPlate)) return w.SeenPlate;
                }
            }
            catch { }
            return "";
        }

        private static bool IsFaceCovered(Ped p)
        {
            try
            {
                // The OtbDisguise detector is tried first and its result is returned as is. Only
                // an exception from it falls through to reading component slot 1.
                if (p == null || !p.Exists()) return false;
                // Use OtbDisguise's hybrid detector if available.
                try { return OtbDisguise.IsPedFaceCovered(p); }
                catch { }
                // Fallback: component 1 (masks).
                int drawable = 0;
                try { drawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, 1); } catch { }
                // Any positive drawable in slot 1 counts as covered. A failed read leaves 0, which
                // reports uncovered.
                return drawable > 0;
            }
            catch { return false; }
        }

        private static int ComputeFidelity(float distanceM, float observedSeconds, bool hadCameraView)
        {
            // A camera view bypasses the distance and time factors entirely.
            if (hadCameraView) return 95; // phone in hand, eyes on the suspect
            int distFactor; // 0-60
            // The distance buckets use exclusive upper bounds: exactly 5 m falls into the 40
            // bucket, and exactly 30 m into the 5 bucket.
            if (distanceM < 5f) distFactor = 60;
            else if (distanceM < 15f) distFactor = 40;
            else if (distanceM < 30f) distFactor = 20;
            else distFactor = 5;
            // Each observed second gives 5 points, capped at 30 after 6 s. The int cast truncates,
            // so 1.9 s gives 9.
            int secFactor = (int)Math.Min(30f, observedSeconds * 5f); // 0-30
            // The constant 5 sets the floor, so a 40 m sighting lasting 0 s scores 10. An eye
            // witness can reach at most 60 + 30 + 5 = 95, the same as a camera.
            return Math.Min(95, distFactor + secFactor + 5);
        }

        private static PlayerLook SnapshotPlayerLook()
        {
            // The look is filled as far as possible. With no player, the defaults remain (null
            // strings, zero ints, not covered), and an exception midway keeps the fields already
            // set.
            PlayerLook look = new PlayerLook();
            try
            {
                Ped p = LSL.player?.Character;
                if (p == null) return look;
                look.ModelHash = (uint)(int)Function.Call<int>(Hash.GET_ENTITY_MODEL, p);
                // Gender is set before the type check, so a failing native leaves "male".
                look.Gender = "male";
                try
                {
                    // Ped type 5 = civilian female.
                    if (Function.Call<int>(Hash.GET_PED_TYPE, p) == 5) look.Gender = "female";
                }
                catch { }
                look.Build = "average"; // default — physical build is not read from any native
                // Slots 11 and 4 are the ones MatchScore reads back, so changing the slot here
                // means changing it there too.
                look.TorsoDrawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, 11);
                look.TorsoTexture = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, p, 11);
                look.LegsDrawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, 4);
                look.LegsTexture = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, p, 4);
                look.FeetDrawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, 6);
                look.HeadPropDrawable = Function.Call<int>(Hash.GET_PED_PROP_INDEX, p, 0);
                look.HeadPropTexture = Function.Call<int>(Hash.GET_PED_PROP_TEXTURE_INDEX, p, 0);
                // Face coverage is frozen at this moment, and later mask changes do not alter the
                // profile.
                look.FaceCovered = IsFaceCovered(p);
                // Colors are named from texture indices alone; see ColorNameForTexture.
                look.TopColor = ColorNameForTexture(look.TorsoTexture);
                look.BottomColor = ColorNameForTexture(look.LegsTexture);
            }
            catch { }
            return look;
        }

        private static VehicleSnapshot SnapshotPlayerVehicle()
        {
            try
            {
                // With the player on foot, or with no player, there is no vehicle snapshot at all.
                // MatchScore and OnPlayerSwappedVehicle read that null as no vehicle evidence.
                Ped p = LSL.player?.Character;
                if (p == null) return null;
                if (!p.IsInVehicle()) return null;
                Vehicle v = p.CurrentVehicle;
                if (v == null) return null;
                VehicleSnapshot snap = new VehicleSnapshot();
                // Each field is read in its own try, so one failing native leaves that field at
                // its default while the rest of the snapshot is still returned.
                try { snap.ModelHash = (uint)(int)Function.Call<int>(Hash.GET_ENTITY_MODEL, v); } catch { }
                try { snap.ModelName = v.DisplayName ?? ""; } catch { }
                try
                {
                    OutputArgument primaryOut = new OutputArgument();
                    OutputArgument secondaryOut = new OutputArgument();
                    Function.Call(Hash.GET_VEHICLE_COLOURS, v, primaryOut, secondaryOut);
                    snap.PrimaryColor = primaryOut.GetResult<int>();
                    snap.SecondaryColor = secondaryOut.GetResult<int>();
                }
                catch { }
                // If the color read failed, both indexes stay 0 and are named through the same
                // table.
                snap.PrimaryColorName = ColorNameForVehiclePaint(snap.PrimaryColor);
                snap.SecondaryColorName = ColorNameForVehiclePaint(snap.SecondaryColor);
                try { snap.Plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v) ?? ""; } catch { }
                // The driver check compares entities with Equals, and any failure leaves it false.
                try { snap.PlayerWasDriver = v.Driver != null && v.Driver.Equals(p); } catch { }
                return snap;
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks witnesses in order and takes fields from each report that beats the best score so
        /// far; ties keep the earlier report. A text field is only replaced when the better report
        /// has it non-empty, so an earlier, weaker report's value survives where a better one left
        /// it blank.
        /// </summary>
        private static void RebuildConsolidated(Profile p)
        {
            try
            {
                int best = 0;
                string bestGender = "?";
                string bestTop = "";
                string bestBottom = "";
                string bestPlate = "";
                string bestVehColor = "";
                string bestVehModel = "";
                bool bestMasked = false;
                foreach (WitnessReport r in p.Witnesses)
                {
                    if (r.FidelityScore > best)
                    {
                        best = r.FidelityScore;
                        if (!string.IsNullOrEmpty(r.SeenGender)) bestGender = r.SeenGender;
                        if (!string.IsNullOrEmpty(r.SeenTopColor)) bestTop = r.SeenTopColor;
                        if (!string.IsNullOrEmpty(r.SeenBottomColor)) bestBottom = r.SeenBottomColor;
                        if (!string.IsNullOrEmpty(r.SeenPlate)) bestPlate = r.SeenPlate;
                        if (!string.IsNullOrEmpty(r.SeenVehicleColor)) bestVehColor = r.SeenVehicleColor;
                        if (!string.IsNullOrEmpty(r.SeenVehicleModel)) bestVehModel = r.SeenVehicleModel;
                        // Unlike the text fields, the mask flag is taken from the best report even
                        // when it is false.
                        bestMasked = r.SeenFaceCovered;
                    }
                }
                // With no witnesses the fidelity is 0 and the description is just "?".
                p.ConsolidatedFidelity = best;
                StringBuilder sb = new StringBuilder();
                // For example, a best report at 35 on a male in a red top and blue bottom, in a
                // car, yields "male, red top, blue bottom, driving black vehicle", because the
                // model needs 40 and the plate 80. Build never appears in the description.
                sb.Append(bestGender);
                if (bestMasked) sb.Append(", masked");
                if (!string.IsNullOrEmpty(bestTop)) sb.Append(", ").Append(bestTop).Append(" top");
                if (!string.IsNullOrEmpty(bestBottom)) sb.Append(", ").Append(bestBottom).Append(" bottom");
                if (!string.IsNullOrEmpty(bestVehColor) || !string.IsNullOrEmpty(bestVehModel))
                {
                    sb.Append(", driving ");
                    if (!string.IsNullOrEmpty(bestVehColor)) sb.Append(bestVehColor).Append(" ");
                    // Without a model name the word "vehicle" is used, so a color on its own still
                    // reads naturally.
                    if (!string.IsNullOrEmpty(bestVehModel)) sb.Append(bestVehModel); else sb.Append("vehicle");
                }
                if (!string.IsNullOrEmpty(bestPlate)) sb.Append(", plate ").Append(bestPlate);
                p.ConsolidatedDescription = sb.ToString();
            }
            catch { }
        }

        private static string ColorNameForTexture(int texIdx)
        {
            // GTA V doesn't expose color name from clothing texture; we
            // bucket texture indexes into approximate names.
            // This is an approximation — exact RGB isn't readable without
            // per-drawable texture mapping, which costs more than it's worth.
            switch (texIdx % 6)
            {
                case 0: return "dark";
                case 1: return "white";
                case 2: return "red";
                case 3: return "blue";
                case 4: return "green";
                case 5: return "yellow";
                default: return "neutral";
            }
        }

        private static string ColorNameForVehiclePaint(int colorIdx)
        {
            // Collapse common GTA V paint enum values into readable
            // lookout buckets; anything else is "unknown".
            switch (colorIdx)
            {
                // Unlisted indexes map to "unknown". MatchScore compares raw indexes, so these
                // names only feed descriptions and saved data.
                case 0: case 1: case 11: case 147:
                    return "black";
                case 27: case 28: case 132:
                    return "white";
                case 127: case 134:
                    return "silver";
                case 3: case 4: case 5: case 17: case 80: case 92:
                    return "red";
                case 64: case 65: case 70: case 73:
                    return "blue";
                case 53: case 55: case 56: case 152:
                    return "green";
                case 88: case 89: case 90: case 91:
                    return "yellow";
                case 38: case 39: case 40:
                    return "orange";
                case 76: case 77: case 78:
                    return "purple";
                case 8: case 9: case 32:
                    return "gray";
                default:
                    return "unknown";
            }
        }

        // ------------------------------------------------------------------
        // Reset
        // ------------------------------------------------------------------

        public static void Reset()
        {
            // Clears every profile, active or not. The list instance is kept, so any reference
            // taken from All sees it empty.
            try { profiles.Clear(); } catch { }
            try { OtbCrashTrail.Log("SuspectProfile.reset", "cleared"); } catch { }
        }
        /// <summary>
        /// An alias for Reset with identical behavior.
        /// </summary>
        public static void Wipe() { Reset(); }

        // ------------------------------------------------------------------
        // Persistence — profiles survive between sessions.
        // Stable schema; missing attributes => defaults.
        // ------------------------------------------------------------------
        public static System.Xml.Linq.XElement ToXml()
        {
            // A root element is always returned, and an exception partway through leaves only the
            // profiles already written.
            System.Xml.Linq.XElement root = new System.Xml.Linq.XElement("SuspectProfiles");
            try
            {
                foreach (Profile p in profiles)
                {
                    if (p == null) continue;
                    PlayerLook look = p.OriginalLook;
                    VehicleSnapshot veh = p.OriginalVehicle;
                    // Witness reports are not written; only the first seen plate survives, as
                    // plateSeen. Per-witness fidelity is lost on reload, though fid and vir keep
                    // the summary.
                    System.Xml.Linq.XElement pe = new System.Xml.Linq.XElement("P",
                        new System.Xml.Linq.XAttribute("id", p.IncidentId ?? ""),
                        new System.Xml.Linq.XAttribute("at", p.OpenedAtGameTime),
                        new System.Xml.Linq.XAttribute("sx", p.SceneOrigin.X),
                        new System.Xml.Linq.XAttribute("sy", p.SceneOrigin.Y),
                        new System.Xml.Linq.XAttribute("sz", p.SceneOrigin.Z),
                        new System.Xml.Linq.XAttribute("crime", p.CrimeKind ?? ""),
                        new System.Xml.Linq.XAttribute("masked", look != null && look.FaceCovered ? 1 : 0),
                        new System.Xml.Linq.XAttribute("plateSeen", BestSeenPlate(p)),
                        new System.Xml.Linq.XAttribute("act", p.Active ? 1 : 0),
                        new System.Xml.Linq.XAttribute("vir", p.HasViralVideo ? 1 : 0),
                        new System.Xml.Linq.XAttribute("fid", p.ConsolidatedFidelity),
                        new System.Xml.Linq.XAttribute("desc", p.ConsolidatedDescription ?? "")
                    );
                    // Look and vehicle attributes are only written when present. FromXml treats a
                    // missing or zero vHash as no vehicle.
                    if (look != null)
                    {
                        pe.Add(new System.Xml.Linq.XAttribute("gen", look.Gender ?? ""));
                        pe.Add(new System.Xml.Linq.XAttribute("bld", look.Build ?? ""));
                        pe.Add(new System.Xml.Linq.XAttribute("mh", look.ModelHash.ToString()));
                        pe.Add(new System.Xml.Linq.XAttribute("torsoD", look.TorsoDrawable));
                        pe.Add(new System.Xml.Linq.XAttribute("torsoT", look.TorsoTexture));
                        pe.Add(new System.Xml.Linq.XAttribute("legsD", look.LegsDrawable));
                        pe.Add(new System.Xml.Linq.XAttribute("legsT", look.LegsTexture));
                        pe.Add(new System.Xml.Linq.XAttribute("feetD", look.FeetDrawable));
                        pe.Add(new System.Xml.Linq.XAttribute("propD", look.HeadPropDrawable));
                        pe.Add(new System.Xml.Linq.XAttribute("propT", look.HeadPropTexture));
                        pe.Add(new System.Xml.Linq.XAttribute("topC", look.TopColor ?? ""));
                        pe.Add(new System.Xml.Linq.XAttribute("botC", look.BottomColor ?? ""));
                    }
                    if (veh != null)
                    {
                        // Hashes are written as unsigned decimal text and read back with
                        // ParseUint.
                        pe.Add(new System.Xml.Linq.XAttribute("vHash", veh.ModelHash.ToString()));
                        pe.Add(new System.Xml.Linq.XAttribute("vName", veh.ModelName ?? ""));
                        pe.Add(new System.Xml.Linq.XAttribute("vClass", veh.Class ?? ""));
                        pe.Add(new System.Xml.Linq.XAttribute("vPrim", veh.PrimaryColor));
                        pe.Add(new System.Xml.Linq.XAttribute("vSec", veh.SecondaryColor));
                        pe.Add(new System.Xml.Linq.XAttribute("vPrimN", veh.PrimaryColorName ?? ""));
                        pe.Add(new System.Xml.Linq.XAttribute("vSecN", veh.SecondaryColorName ?? ""));
                        pe.Add(new System.Xml.Linq.XAttribute("vPlate", veh.Plate ?? ""));
                        pe.Add(new System.Xml.Linq.XAttribute("vDrv", veh.PlayerWasDriver ? 1 : 0));
                    }
                    root.Add(pe);
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(System.Xml.Linq.XElement x)
        {
            // The list is cleared before the null check, so passing null empties all profiles.
            profiles.Clear();
            if (x == null) return;
            try
            {
                foreach (System.Xml.Linq.XElement pe in x.Elements("P"))
                {
                    // A look object is always created, even for profiles saved without one.
                    // Missing ints become 0, strings become empty, and masked becomes false.
                    PlayerLook look = new PlayerLook
                    {
                        FaceCovered = (int?)pe.Attribute("masked") == 1,
                        Gender = (string)pe.Attribute("gen") ?? "",
                        Build = (string)pe.Attribute("bld") ?? "",
                        ModelHash = ParseUint((string)pe.Attribute("mh")),
                        TorsoDrawable = (int?)pe.Attribute("torsoD") ?? 0,
                        TorsoTexture = (int?)pe.Attribute("torsoT") ?? 0,
                        LegsDrawable = (int?)pe.Attribute("legsD") ?? 0,
                        LegsTexture = (int?)pe.Attribute("legsT") ?? 0,
                        FeetDrawable = (int?)pe.Attribute("feetD") ?? 0,
                        HeadPropDrawable = (int?)pe.Attribute("propD") ?? 0,
                        HeadPropTexture = (int?)pe.Attribute("propT") ?? 0,
                        TopColor = (string)pe.Attribute("topC") ?? "",
                        BottomColor = (string)pe.Attribute("botC") ?? ""
                    };
                    // A missing act means active, and a missing vir means no video.
                    // ConsolidatedFidelity and the description are restored as saved rather than
                    // rebuilt.
                    Profile p = new Profile
                    {
                        IncidentId = (string)pe.Attribute("id") ?? "",
                        OpenedAtGameTime = (int?)pe.Attribute("at") ?? 0,
                        SceneOrigin = new Vector3((float?)pe.Attribute("sx") ?? 0f, (float?)pe.Attribute("sy") ?? 0f, (float?)pe.Attribute("sz") ?? 0f),
                        CrimeKind = (string)pe.Attribute("crime") ?? "",
                        OriginalLook = look,
                        Active = ((int?)pe.Attribute("act") ?? 1) == 1,
                        HasViralVideo = (int?)pe.Attribute("vir") == 1,
                        ConsolidatedFidelity = (int?)pe.Attribute("fid") ?? 0,
                        ConsolidatedDescription = (string)pe.Attribute("desc") ?? ""
                    };
                    uint vHash = ParseUint((string)pe.Attribute("vHash"));
                    // A vehicle hash that is 0 or unparseable means the profile had no vehicle, so
                    // OriginalVehicle stays null.
                    if (vHash != 0)
                    {
                        p.OriginalVehicle = new VehicleSnapshot
                        {
                            ModelHash = vHash,
                            ModelName = (string)pe.Attribute("vName") ?? "",
                            Class = (string)pe.Attribute("vClass") ?? "",
                            PrimaryColor = (int?)pe.Attribute("vPrim") ?? 0,
                            SecondaryColor = (int?)pe.Attribute("vSec") ?? 0,
                            PrimaryColorName = (string)pe.Attribute("vPrimN") ?? "",
                            SecondaryColorName = (string)pe.Attribute("vSecN") ?? "",
                            Plate = (string)pe.Attribute("vPlate") ?? "",
                            PlayerWasDriver = (int?)pe.Attribute("vDrv") == 1
                        };
                    }
                    // Synthesize a witness so the plate evidence is
                    // still readable on the next session even though no actual
                    // witness was tracked from the prior run.
                    string plateSeen = (string)pe.Attribute("plateSeen") ?? "";
                    if (!string.IsNullOrEmpty(plateSeen))
                    {
                        // The rebuilt report gets fidelity 80, the plate threshold in AddWitness,
                        // but no gender or colors. If AddWitness later runs on this profile,
                        // RebuildConsolidated counts it as an 80-fidelity witness.
                        p.Witnesses.Add(new WitnessReport { SeenPlate = plateSeen, FidelityScore = 80 });
                    }
                    // Parsing stops at the first exception, leaving the profiles read so far
                    // loaded.
                    profiles.Add(p);
                }
            }
            catch { }
        }

        private static uint ParseUint(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Null, empty or non-numeric text yields 0, which FromXml treats as absent.
            try { uint u; return uint.TryParse(s, out u) ? u : 0; } catch { return 0; }
        }
    }
}
