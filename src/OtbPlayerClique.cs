/*
 * Runs a player-founded clique on top of the crew roster. A Shift+C panel offers keys to found the
 * clique, recruit or spawn members, ride, attack nearby rival-faction peds, answer homie callouts
 * or get-backs, and send hit squads into a fixed roster of rival hoods. Shared static state links
 * these paths: per-rival grudge counts, clique fame with once-only milestone posts, per-member
 * handles, archetypes and heat, one live marked target tracked by ped and blip handle, and a
 * fallen-member debt board. OnTick runs the social beats, death detection and target upkeep every
 * tick, then reads menu input. Save and Load round-trip the lasting parts as XML.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Speech.Synthesis;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Font = GTA.UI.Font;

namespace RaldaLia
{
    /// <summary>
    /// Player-founded clique system.
    ///
    /// The player names and founds a clique, then from the Clique menu can:
    ///   - See the clique identity (name, fame, member handles)
    ///   - See rival cliques (named per faction)
    ///   - Recruit nearby homies, ride with the crew, hit nearby opps
    ///   - Answer homie callouts and get-backs for fallen members
    ///   - Send the crew on a rival clique's turf
    ///   - Track beef per rival
    /// </summary>
    internal static class OtbPlayerClique
    {
        // ============================ state ==============================

        public const int FAME_THRESHOLD_TO_FOUND = 30;

        /// <summary>
        /// Master switch read at the top of OnTick and PumpEveryFrame. When false, no menu input,
        /// member posts, death tracking, target upkeep or drawing runs, but the public API methods
        /// below still work when other systems call them.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>Founded clique name. Empty until player names it.</summary>
        public static string CliqueName = "";

        /// <summary>Beef count per rival clique name.</summary>
        private static readonly Dictionary<string, int> _cliqueGrudges = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Total fame earned by the clique. Crossing the
        /// milestones fires reputation tweets.</summary>
        public static int CliqueFame = 0;

        /// <summary>
        /// Milestones already announced. BumpFame adds a value here before firing it, so each
        /// threshold posts at most once until Wipe or Load clears the set, even if fame falls below
        /// a threshold and climbs past it again.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _firedFameMilestones = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Ascending thresholds walked by BumpFame in this order. FireMilestoneTweet picks its
        /// wording band from the crossed value: 25 uses the first band, 50 and 100 the second, 250
        /// and 500 the third, and 1000 the last.
        /// </summary>
        private static readonly int[] FAME_MILESTONES = { 25, 50, 100, 250, 500, 1000 };

        // ==================== V59.6 member handles + identity ====================
        /// <summary>V59.6 — per-member assigned Twitter handle,
        /// keyed by the NPC fingerprint (CrewMember.Fingerprint). Format
        /// is "@<clique_prefix>_<first_name>" — first-name only so the
        /// handle is short and Twitter-shaped.</summary>
        private static readonly Dictionary<string, string> _memberHandles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>V59.6 — archetype mirroring. A recruit's archetype
        /// usually mirrors the player's dominant profile archetype.</summary>
        private static readonly Dictionary<string, string> _memberArchetypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>V59.6 — per-(member × rival) heat. 0..100. Bumps when
        /// the crew engages a rival, on callouts and on dispatches.</summary>
        private static readonly Dictionary<string, int> _memberOppHeat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>V59.6 — per-member last-tweet wall-clock so the per-
        /// member cooldown actually means something.</summary>
        private static readonly Dictionary<string, int> _memberLastTweetAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>V59.6 — last-tick timestamp for the member-ambient-
        /// tweet beat. Separate from the per-member stamps so the global
        /// rate-limit can fire even if a single member is hot.</summary>
        private static int _lastMemberAmbientTweetAt = 0;

        /// <summary>Session-only state from the last member callout that was accepted.</summary>
        private static int _lastMemberCalloutAt = 0;
        /// <summary>
        /// Game-time deadline in ms for answering the current homie callout. MaybeMemberSocialTick
        /// sets it 180000 ms ahead, AcceptMemberCallout sets it to 0, and no new callout is rolled
        /// while the game timer is still at or below it.
        /// </summary>
        private static int _activeCalloutUntil = 0;
        /// <summary>
        /// Fingerprint of the member who raised the callout. When the callout is accepted or its
        /// target dies, it picks who gets the heat bump and who posts, with a random member as
        /// fallback if that member has left the roster.
        /// </summary>
        private static string _activeCalloutMemberFp = "";
        /// <summary>
        /// Rival name shared by the callout flow and every spawned marked target.
        /// ResolveCalloutTargetKilled looks the rival up by this string, so it must match an entry
        /// in Rivals for grudge, fame or debt credit to land.
        /// </summary>
        private static string _activeCalloutRivalName = "";
        /// <summary>
        /// Ped handle of the single live marked target, 0 when there is none. Every spawn path
        /// calls CleanupCalloutTarget and then overwrites this field, so a new target always
        /// replaces tracking of the old one.
        /// </summary>
        private static int _activeCalloutTargetHandle = 0;
        /// <summary>
        /// Blip handle of the marked target, kept apart from the ped handle so CleanupCalloutTarget
        /// can delete the blip by handle even after the ped no longer exists.
        /// </summary>
        private static int _activeCalloutTargetBlipHandle = 0;
        /// <summary>
        /// Display name of the marked target, used in notices and passed to MarkRivalIdentityDead
        /// on death. That method matches nicknames, so the death is recorded only when this name is
        /// an identity's nickname.
        /// </summary>
        private static string _activeCalloutTargetName = "";
        /// <summary>
        /// Game time of the last "Target visible" notice. TickCalloutTarget waits 10000 ms between
        /// notices, and each new target resets it to 0 so the first notice can fire as soon as the
        /// player is in range.
        /// </summary>
        private static int _lastCalloutTargetPingAt = 0;

        // ==================== V59.8 fallen-member get-back ====================
        private sealed class FallenDebt
        {
            /// <summary>
            /// One blood debt for a dead crew member. Closed debts stay in the list and are saved.
            /// ActiveFallenDebt offers only open debts with a rival name, newest first, and
            /// FindDebt finds a debt by this Id through _activeGetBackDebtId.
            /// </summary>
            public string Id;
            public string Fingerprint;
            public string MemberName;
            public string MemberHandle;
            public string RivalName;
            public string RivalFaction;
            public string KillerName;
            /// <summary>
            /// Game time in ms when the debt was recorded. ActiveFallenDebt sorts on it, so with
            /// several open debts the [H] key answers the most recent death first.
            /// </summary>
            public int CreatedAt;
            /// <summary>
            /// Set by ResolveFallenGetBack and never cleared again. RegisterMemberDeath reuses only
            /// open debts for a fingerprint, and ResolveCalloutTargetKilled credits a get-back only
            /// while this is false.
            /// </summary>
            public bool Closed;
            public int ClosedAt;
        }

        /// <summary>
        /// A crew member's hit-squad ped spawned by SendCliqueHitAtPed or SpawnCliqueCrewAt.
        /// TickMemberDeathMemory polls it so that a death opens a debt against the rival it was
        /// sent at. TrackDeployedMember keeps one entry per fingerprint.
        /// </summary>
        private sealed class ActiveDeployedMember
        {
            public int Handle;
            public string Fingerprint;
            public string Name;
            public string RivalName;
            public string TargetLabel;
            /// <summary>
            /// Game time at spawn. TickMemberDeathMemory drops entries older than 1200000 ms
            /// without checking whether the ped died, so a death after that point is only caught
            /// through the roster's LastSpawnedHandle pass.
            /// </summary>
            public int SpawnedAt;
        }


        /// <summary>
        /// A named rival ped created for callouts, get-backs and dispatches. The list is saved, so
        /// nicknames carry over across loads, and MarkRivalIdentityDead flips Dead by matching
        /// Nickname. Fallback nicknames are numbered from the list size.
        /// </summary>
        private sealed class RivalTargetIdentity
        {
            public string Id;
            public string RivalName;
            public string RivalFaction;
            public string FullName;
            public string Nickname;
            public string Role;
            public int CreatedAt;
            public bool Dead;
        }

        // Debt board: real-gang heat is remembered, not fresh every spawn.
        private static readonly System.Collections.Generic.List<FallenDebt> _fallenDebts = new System.Collections.Generic.List<FallenDebt>();
        /// <summary>
        /// Fingerprints whose death has already been handled. RegisterMemberDeath adds a
        /// fingerprint before any other work, so each member is processed at most once. Load
        /// refills the set from saved debts so old deaths are not registered again.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _handledDeadMemberFps = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Live hit-squad deployments polled every tick. TickMemberDeathMemory walks a copy of this
        /// list, because it removes entries while it loops.
        /// </summary>
        private static readonly System.Collections.Generic.List<ActiveDeployedMember> _activeDeployedMembers = new System.Collections.Generic.List<ActiveDeployedMember>();
        /// <summary>
        /// Grows with every named rival spawn, including lookouts and defenders, and nothing here
        /// trims it. Its Count also numbers fallback nicknames, so with 12 entries stored the next
        /// fallback is "Opp 012".
        /// </summary>
        private static readonly System.Collections.Generic.List<RivalTargetIdentity> _rivalTargetIdentities = new System.Collections.Generic.List<RivalTargetIdentity>();
        /// <summary>
        /// Per-rival queue of the last six 10-unit grid cells used as spawn spots, keyed by rival
        /// name without regard to case. FindFreshRivalHoodPedSpot checks it so that back-to-back
        /// spawns for the same rival land in different cells.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Queue<string>> _recentRivalSpotKeys = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Queue<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// First names given by PickStarterName to spawned members whose core record has no
        /// assigned name yet. They feed BuildMemberHandle, so "Boog" becomes
        /// "@&lt;prefix&gt;_boog".
        /// </summary>
        private static readonly string[] STARTER_NAMES = new string[]
        {
            "Trell","Marcus","DeShawn","Quan","Tay","JuJu","Boog","Mooka","Shooter","Wavy",
            "Khalil","Rico","Tre","Frank","Block","Smoke","Rambo","Mac","Cuzz","Tank",
            "Dre","Pook","Lo","Snipe"
        };
        /// <summary>
        /// Id of the debt whose get-back target is currently marked, or empty.
        /// ResolveCalloutTargetKilled reads it to decide whether a target kill closes that debt or
        /// counts as an ordinary callout kill.
        /// </summary>
        private static string _activeGetBackDebtId = "";

        // ==================== state ====================

        private static bool _menuOpen = false;
        /// <summary>
        /// Shift+C combo state from the previous tick. Comparing against it makes the menu toggle
        /// once per press instead of flipping on every tick the keys stay down.
        /// </summary>
        private static bool _shiftCHeldLast = false;
        /// <summary>
        /// Previous-tick states of the menu letter keys. OnTick compares each one with the current
        /// state so that a held key triggers its action once, on the press, rather than on every
        /// tick.
        /// </summary>
        private static bool _nKeyHeldLast = false;
        private static bool _rKeyHeldLast = false;
        private static bool _dKeyHeldLast = false;
        private static bool _cKeyHeldLast = false;
        private static bool _xKeyHeldLast = false;
        private static bool _hKeyHeldLast = false;
        private static bool _tKeyHeldLast = false;
        private static bool _lKeyHeldLast = false;
        private static bool _bKeyHeldLast = false;
        /// <summary>
        /// Index into Rivals chosen with the digit keys. It starts at 0, so the first roster entry
        /// is the default target until the player picks another. PrimeHuntBackForFaction can also
        /// move it, and SelectedRivalName resets it to 0 when it is out of range.
        /// </summary>
        private static int _selectedRivalIdx = 0;
        /// <summary>
        /// Previous states of digit keys 1 to 9, at indices 0 to 8, so a rival is selected once per
        /// key press.
        /// </summary>
        private static readonly bool[] _numKeyHeld = new bool[9];

        /// <summary>
        /// Twelve fallback names that FoundWithUserInput picks from at random when the on-screen
        /// keyboard is cancelled or returns only whitespace.
        /// </summary>
        private static readonly string[] _cliqueNamePool = new string[]
        {
            "21 Wave","Trap Boyz","Block Mafia","Drillas","9 Trey Squad",
            "Money Gang","No Capz","Stack Ave","Bando Boys","Hot Boys",
            "Pyrex Gang","Booth Boys"
        };

        // ==================== RIVAL CLIQUE ROSTER ====================

        /// <summary>V59.3 — known rival clique names per faction.
        /// The HoodAnchor is the rival's spawn anchor for crew-on-hit
        /// dispatches.</summary>
        public sealed class RivalClique
        {
            /// <summary>
            /// Full display name. It is the key for grudges, member heat, spot memory, debts and
            /// FindRival lookups, so renaming an entry orphans any saved state under the old name.
            /// ShortRivalName cuts it at the dash for short labels.
            /// </summary>
            public string Name;
            /// <summary>
            /// Faction string matched loosely through FactionMatches against gang profiles, victim
            /// factions and the player's own umbrella faction, so "Marabunta Grande" also matches
            /// "Marabunta".
            /// </summary>
            public string ParentFaction;
            /// <summary>
            /// Centre of the rival's hood. Spawn spots scatter in rings around it, crew members
            /// dispatched by SpawnCliqueCrewAt start 12 units out from it, and PickRivalForFaction
            /// prefers the anchor nearest a victim.
            /// </summary>
            public Vector3 HoodAnchor;
            /// <summary>
            /// Model names picked at random for targets, lookouts and defenders. The named-target
            /// paths return early when this array is null or empty.
            /// </summary>
            public string[] PedModels;
        }

        /// <summary>
        /// Built on first access to Rivals and never rebuilt afterwards. Roster order fixes the
        /// [1-9] numbering, the default selection at index 0, and which entry wins when two rivals
        /// tie on grudge.
        /// </summary>
        private static List<RivalClique> _rivals;
        public static IReadOnlyList<RivalClique> Rivals
        {
            get
            {
                if (_rivals == null) InitRivals();
                return _rivals;
            }
        }

        private static void InitRivals()
        {
            // Eight fixed entries. The menu shows at most nine, so every entry gets a digit key,
            // in this order, and three factions have more than one clique that
            // FindHottestRivalForFaction has to choose between.
            _rivals = new List<RivalClique>
            {
                // Ballas — Front Yard block around (-30,-1858,25)
                new RivalClique {
                    Name = "Forum Drive Ballas — Murder Squad",
                    ParentFaction = "Ballas",
                    HoodAnchor = new Vector3(-30f, -1858f, 25f),
                    PedModels = new[] { "g_m_y_ballasout_01", "g_m_y_ballaorig_01" }
                },
                new RivalClique {
                    Name = "Front Yard Ballas — Big Homies",
                    ParentFaction = "Ballas",
                    HoodAnchor = new Vector3(85f, -1958f, 21f),
                    PedModels = new[] { "g_m_y_ballasout_01", "g_m_y_ballaorig_01" }
                },
                new RivalClique {
                    Name = "Kilo Tray Ballas — Bezerker Set",
                    ParentFaction = "Ballas",
                    HoodAnchor = new Vector3(120f, -1900f, 21f),
                    PedModels = new[] { "g_m_y_ballasout_01", "g_m_y_ballaorig_01" }
                },
                // Vagos — Rancho / Davis Vagos territory
                new RivalClique {
                    Name = "Rancho Vagos — Calle 17",
                    ParentFaction = "Vagos",
                    HoodAnchor = new Vector3(330f, -2050f, 21f),
                    PedModels = new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" }
                },
                new RivalClique {
                    Name = "East Side Playboys — La Tercera",
                    ParentFaction = "Vagos",
                    HoodAnchor = new Vector3(382f, -1900f, 25f),
                    PedModels = new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02" }
                },
                // Marabunta
                new RivalClique {
                    Name = "Marabunta — South Central Locos",
                    ParentFaction = "Marabunta Grande",
                    HoodAnchor = new Vector3(465f, -1500f, 29f),
                    PedModels = new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" }
                },
                // Lost MC — Stab City chapter
                new RivalClique {
                    Name = "Lost MC — Stab City Chapter",
                    ParentFaction = "The Lost MC",
                    HoodAnchor = new Vector3(15f, 3700f, 39f),
                    PedModels = new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" }
                },
                // Families — Grove Street
                new RivalClique {
                    Name = "Grove St. Families — OG Set",
                    ParentFaction = "Families",
                    HoodAnchor = new Vector3(-30f, -1700f, 30f),
                    PedModels = new[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" }
                }
            };
        }

        // ==================== PUBLIC API ====================

        /// <summary>True iff the player has founded their clique
        /// (named it). Used as a gate for "send crew on hit".</summary>
        public static bool IsFounded => !string.IsNullOrEmpty(CliqueName);

        /// <summary>True iff the player hasn't founded a clique yet.</summary>
        public static bool CanFound()
        {
            // Founding is a one-time step. The answer flips back to true only after Disband or
            // Wipe clears CliqueName.
            return !IsFounded;
        }

        /// <summary>Founds the player's clique with the supplied name.
        /// Empty / whitespace name is ignored.</summary>
        public static bool Found(string name)
        {
            try
            {
                // A second Found call is refused while a name is set, so renaming requires Disband
                // or Wipe first. Whitespace-only names are refused too, which leaves the clique
                // unfounded.
                if (IsFounded) return false;
                if (string.IsNullOrWhiteSpace(name)) return false;
                // Stored trimmed, and IsFounded treats any non-empty string as founded.
                CliqueName = name.Trim();
                try { UI.Notify("~g~Clique founded:~s~ " + CliqueName + " — go put in work."); } catch { }
                // The announcement post falls back to "the set" when the player has no set name
                // and to "@you" when there is no player handle. Any failure is swallowed, so
                // founding still succeeds.
                try
                {
                    string set = "";
                    try { set = OtbPlayerGang.PlayerSetName ?? ""; } catch { }
                    if (string.IsNullOrEmpty(set)) set = "the set";
                    string tweetText = "we callin it official. " + CliqueName + " out of " + set + ". opps stand down.";
                    string authorHandle = OtbTwitterFeed.PlayerHandle ?? "@you";
                    try { OtbTwitterFeed.Post(authorHandle, "You", tweetText, "Player", "", "", false, true, "", null, false, false); } catch { }
                } catch { }

                // V59.5 — day-one set member. One random dude from the
                // player's faction pool spawns near them, joins the
                // clique, and follows them as their first recruit.
                try { SpawnStarterHomie(); } catch (System.Exception exSpawn) {
                    try { OtbCrashTrail.Log("PlayerClique.starter.ex", exSpawn.Message); } catch { }
                }
                try { OtbCrashTrail.Log("PlayerClique.found", CliqueName); } catch { }
                // Returns true once the name is stored, whether or not the starter homie spawned
                // or the posts went out. The starter spawn's failures are only logged.
                return true;
            }
            catch { return false; }
        }

        /// <summary>V59.5 — pick a friendly model matching
        /// the player's set + spawn it near the player as a clique
        /// member. Independent players get the general hoodie pool.</summary>
        private static void SpawnStarterHomie()
        {
            try
            {
                // Returns quietly without a live player ped. Nothing is recorded, so the clique
                // stays founded without a starter homie.
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;
                string[] pool = PickStarterModelPool();
                if (pool == null || pool.Length == 0) return;
                // A fresh Random per call gives a uniform pick from the faction pool returned by
                // PickStarterModelPool.
                string mdl = pool[new System.Random().Next(pool.Length)];
                Vector3 baseAt = player.Position;
                float heading = player.Heading;
                // Heading is in degrees. Converting to radians and offsetting by (cos, sin) times
                // 4 puts the spawn 4 units from the player. For example, heading 90 gives an
                // offset of (0, 4, 0).
                double headRad = heading * System.Math.PI / 180.0;
                Vector3 at = baseAt + new Vector3((float)(System.Math.Cos(headRad) * 4.0), (float)(System.Math.Sin(headRad) * 4.0), 0f);
                Model m = new Model(mdl);
                // After the request, the loop below polls up to 40 times with 20 ms waits, about
                // 800 ms, and blocks this script meanwhile. If the model is still unloaded it is
                // released and the spawn is abandoned.
                m.Request(1000);
                int tries = 0;
                while (!m.IsLoaded && tries < 40) { Script.Wait(20); tries++; }
                if (!m.IsLoaded) { try { m.MarkAsNoLongerNeeded(); } catch { } return; }
                Ped homie = World.CreatePed(m, at, 0f);
                // The model request is released as soon as the ped exists, so the model does not
                // stay pinned.
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (homie == null) return;
                // Persistence keeps the game from cleaning the ped up, and blocked permanent
                // events stop ambient reactions from overriding his task.
                // KeepTaskWhenMarkedAsNoLongerNeeded keeps the follow task if he is released
                // later.
                try { homie.IsPersistent = true; } catch { }
                try { homie.BlockPermanentEvents = true; } catch { }
                try { homie.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }
                // Put him in the player's group for good and share the
                // player's relationship group.
                try
                {
                    // Puts him in the player's ped group for good and gives him the player's
                    // relationship group hash, so group and relationship logic treat him as on the
                    // player's side.
                    Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, homie,
                                  Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player));
                    Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, homie, true);
                    Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, homie,
                                  Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player));
                }
                catch { }
                try
                {
                    // The weapon is given by raw hash with 200 rounds. The same hash arms spawned
                    // recruits and the rival targets configured below.
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, homie, 453432689, 200, false, true);
                }
                catch { }
                try { OtbThreatTier.Apply(homie, OtbThreatTier.Tier.GangSeasoned); } catch { }
                // Follows the player at offset (0, -1, 0) at speed 1.8, with timeout -1 (no
                // limit), follow distance 1.5, and persistent following.
                try { homie.Task.FollowToOffsetFromEntity(player, new Vector3(0f, -1f, 0f), 1.8f, -1, 1.5f, true); }
                catch { }
                // Mirror them into the formal crew roster.
                try
                {
                    // A starter name is assigned only when the core record has none, then the ped
                    // goes to OtbCrew.Recruit as a Shooter. No handle or archetype is cached here.
                    // EnsureAllMemberIdentities fills them in later from the roster, and the
                    // Shooter role maps to the killer archetype.
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(homie);
                    if (rec != null)
                    {
                        if (string.IsNullOrEmpty(rec.AssignedName))
                            rec.AssignedName = PickStarterName();
                    }
                    OtbCrew.Recruit(homie, OtbCrew.Role.Shooter);
                }
                catch { }
                try { UI.Notify("~g~Day-one homie joined your clique.~s~ Press the crew-call hotkey to bring him to you wherever you go."); } catch { }
                try { OtbCrashTrail.Log("PlayerClique.starter.spawn", mdl); } catch { }
            }
            catch (System.Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.starter.spawn.ex", ex.Message); } catch { }
            }
        }

        /// <summary>Picks a starter NPC model matching the player's set
        /// (falls back to general hoodies when set is Independent).</summary>
        public static string[] PickStarterModelPool()
        {
            // The switch is keyed by the exact umbrella faction string and is case-sensitive,
            // unlike IsRecruitable, which lowercases. Any unlisted or empty faction gets the
            // default street pool.
            string set = "";
            try { set = OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
            switch (set)
            {
                case "Families":
                    return new[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "Ballas":
                    return new[] { "g_m_y_ballasout_01", "g_m_y_ballaeast_01", "g_m_y_ballaorig_01" };
                case "Vagos":
                    return new[] { "g_m_y_mexgang_01", "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "Marabunta Grande":
                    return new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03" };
                case "Aztecas":
                    return new[] { "g_m_y_azteca_01", "g_m_y_mexgoon_01" };
                case "The Lost MC":
                    return new[] { "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03" };
                case "Triads":
                    return new[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02", "g_m_y_strpunk_01" };
                // Used for independent players and for any faction not named above.
                default:
                    return new[] { "g_m_y_strpunk_01", "g_m_y_strpunk_02", "a_m_y_hipster_01", "a_m_y_skater_01" };
            }
        }

        private static string PickStarterName()
        {
            // Uniform pick from STARTER_NAMES. "Homie" is returned only if the pick throws.
            try { return STARTER_NAMES[new System.Random().Next(STARTER_NAMES.Length)]; }
            catch { return "Homie"; }
        }

        private static RivalTargetIdentity CreateRivalTargetIdentity(RivalClique rival, string role)
        {
            try
            {
                if (rival == null) return null;
                // The Id is "RT-" plus the first 10 characters of a GUID in N format, which is 32
                // hex digits without dashes.
                string id = "RT-" + System.Guid.NewGuid().ToString("N").Substring(0, 10);
                string pedName = "rival-target-" + id;
                // The victim-name lookup is keyed by a made-up ped name built from the Id, so each
                // identity asks for its own entry. The faction falls back to the rival's name and
                // then to an empty string. Item1 is used as the full name and Item2 as the
                // nickname.
                var victimName = OtbVictimNames.GetOrAssign(pedName, rival.ParentFaction ?? rival.Name ?? "");
                var ident = new RivalTargetIdentity
                {
                    Id = id,
                    RivalName = rival.Name ?? "",
                    RivalFaction = rival.ParentFaction ?? "",
                    FullName = victimName.Item1 ?? "",
                    Nickname = victimName.Item2 ?? "",
                    Role = string.IsNullOrWhiteSpace(role) ? "target" : role.Trim(),
                    CreatedAt = Game.GameTime,
                    Dead = false
                };
                // The fallback nickname is numbered from the list size before this identity is
                // added. With 7 identities already stored it becomes "Opp 007". The full name then
                // copies the nickname if it is also blank.
                if (string.IsNullOrWhiteSpace(ident.Nickname))
                    ident.Nickname = "Opp " + _rivalTargetIdentities.Count.ToString("D3");
                if (string.IsNullOrWhiteSpace(ident.FullName))
                    ident.FullName = ident.Nickname;
                // Every identity is kept, lookouts and defenders included, so the saved list grows
                // with each spawn.
                _rivalTargetIdentities.Add(ident);
                try { OtbCrashTrail.Log("PlayerClique.rivalIdentity", ident.RivalName + " | " + ident.Nickname + " | " + ident.Role); } catch { }
                return ident;
            }
            catch { return null; }
        }

        private static string DisplayNameForRivalIdentity(RivalTargetIdentity ident, RivalClique rival, string fallbackRole)
        {
            try
            {
                // Prefers the identity's nickname. Otherwise it returns the short rival name plus
                // the role, for example "Rancho Vagos lookout", or "opp lookout" when no rival is
                // given.
                if (ident != null && !string.IsNullOrWhiteSpace(ident.Nickname))
                    return ident.Nickname;
                string gang = rival != null ? ShortRivalName(rival.Name) : "opp";
                string role = string.IsNullOrWhiteSpace(fallbackRole) ? "target" : fallbackRole;
                return gang + " " + role;
            }
            catch { return "opp target"; }
        }

        private static void MarkRivalIdentityDead(string nickname)
        {
            try
            {
                // Only the first living identity whose nickname matches, ignoring case, is marked
                // dead. A full name or a composed label such as "Rancho Vagos target" matches
                // nothing.
                if (string.IsNullOrWhiteSpace(nickname)) return;
                foreach (var ident in _rivalTargetIdentities)
                {
                    if (ident == null || ident.Dead) continue;
                    if (string.Equals(ident.Nickname, nickname, StringComparison.OrdinalIgnoreCase))
                    {
                        ident.Dead = true;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>Clears the founded clique back to the unfounded
        /// state.</summary>
        public static void Disband()
        {
            try
            {
                // Only the name is cleared. Fame, grudges, handles, heat and debts all remain, and
                // most actions check IsFounded and go idle, so founding again picks up the old
                // fame and beef board.
                if (!IsFounded) return;
                string prev = CliqueName;
                CliqueName = "";
                try { UI.Notify("~o~Clique disbanded:~s~ " + prev + "."); } catch { }
            }
            catch { }
        }

        /// <summary>V59.9 — TOTAL clique wipe (no undo). Resets
        /// every clique-tied state to factory: name cleared,
        /// fame zeroed, all grudges/handles/heat dropped, fallen-member
        /// debt board emptied, deployed-member tracking emptied. This
        /// function ONLY touches state that lives inside OtbPlayerClique
        /// itself.</summary>
        public static void Wipe()
        {
            try
            {
                CliqueName = "";
                CliqueFame = 0;
                _cliqueGrudges.Clear();
                _memberHandles.Clear();
                _memberArchetypes.Clear();
                _memberOppHeat.Clear();
                _memberLastTweetAt.Clear();
                _firedFameMilestones.Clear();
                _fallenDebts.Clear();
                _handledDeadMemberFps.Clear();
                _activeDeployedMembers.Clear();
                _rivalTargetIdentities.Clear();
                _recentRivalSpotKeys.Clear();
                _activeGetBackDebtId = "";
                _activeCalloutUntil = 0;
                _activeCalloutMemberFp = "";
                _activeCalloutRivalName = "";
                // Called last so the tracked target's blip is deleted and the target handle is
                // zeroed. The target ped itself is not deleted here.
                CleanupCalloutTarget();
            }
            catch { }
        }

        // ==================== V59.6 HANDLE + ARCHETYPE HELPERS ====================

        /// <summary>Returns the clique's handle prefix (e.g. "choppa" for
        /// "@choppa_wavy"), taken from the player's handle. Falls back to
        /// "choppa" when the player has no handle.</summary>
        public static string GetCliqueHandlePrefix()
        {
            try
            {
                string ph = OtbTwitterFeed.PlayerHandle ?? "";
                if (string.IsNullOrEmpty(ph)) return "choppa";
                // Keeps the part of the player handle before the first underscore: "@choppa_wavy"
                // gives "choppa". A handle without an underscore is used whole, and so is one
                // whose only underscore is its first character, since the index must be above 0.
                string stripped = ph.TrimStart('@');
                int idx = stripped.IndexOf('_');
                if (idx > 0) return stripped.Substring(0, idx);
                return stripped;
            }
            catch { return "choppa"; }
        }

        /// <summary>Returns @<prefix>_<lowercase-first-name> for a member.
        /// First-name only — Twitter-shaped and short. If first name is
        /// empty we fall back to "<prefix>_homie".</summary>
        public static string BuildMemberHandle(string memberName)
        {
            try
            {
                string prefix = GetCliqueHandlePrefix();
                // Only the first word is used, keeping letters and digits. With prefix "choppa",
                // "J.J. Rivers" gives "@choppa_jj" and a null name gives "@choppa_homie". A name
                // made only of symbols also falls back to "homie".
                string first = (memberName ?? "homie").Trim();
                int sp = first.IndexOf(' ');
                if (sp > 0) first = first.Substring(0, sp);
                var sb = new System.Text.StringBuilder();
                foreach (char c in first.ToLowerInvariant())
                    if (char.IsLetterOrDigit(c)) sb.Append(c);
                string firstSafe = sb.Length > 0 ? sb.ToString() : "homie";
                return "@" + prefix + "_" + firstSafe;
            }
            catch { return "@choppa_homie"; }
        }

        /// <summary>Returns the member's handle (cached at recruit time)
        /// or empty if none yet.</summary>
        public static string GetMemberHandle(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return "";
            // Empty when the member never got an identity. Some callers build a fallback handle
            // themselves in that case, and those fallbacks are not cached.
            return _memberHandles.TryGetValue(fingerprint, out var h) ? h : "";
        }

        /// <summary>Returns the member's archetype or "balanced".</summary>
        public static string GetMemberArchetype(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return "balanced";
            return _memberArchetypes.TryGetValue(fingerprint, out var a) ? a : "balanced";
        }

        /// <summary>V59.6 — makes sure a member has a cached handle and
        /// archetype; existing entries are kept.</summary>
        public static void EnsureMemberIdentity(
            string fingerprint, string memberName, string roleOrArchetype = "")
        {
            try
            {
                if (string.IsNullOrEmpty(fingerprint)) return;
                // Existing non-empty entries are kept, so a handle built at recruit time survives
                // later prefix changes until RefreshAllMemberHandles rewrites it.
                if (!_memberHandles.ContainsKey(fingerprint) ||
                    string.IsNullOrEmpty(_memberHandles[fingerprint]))
                    _memberHandles[fingerprint] = BuildMemberHandle(memberName);
                // The archetype comes from the role or archetype name passed in: Lookout gives
                // robber, and Plug gives money_maker. Anything unmapped rolls a mirrored archetype
                // once, and that result then sticks.
                if (!_memberArchetypes.ContainsKey(fingerprint) ||
                    string.IsNullOrEmpty(_memberArchetypes[fingerprint]))
                    _memberArchetypes[fingerprint] = NormalizeMemberArchetype(roleOrArchetype);
            }
            catch { }
        }

        private static string NormalizeMemberArchetype(string roleOrArchetype)
        {
            // Accepts either a role enum name or an archetype string, lowercased, so "Shooter" and
            // "killer" both give killer.
            string s = (roleOrArchetype ?? "").Trim().ToLowerInvariant();
            switch (s)
            {
                case "killer":
                case "shooter":
                    return "killer";
                case "robber":
                case "lookout":
                case "driver":
                    return "robber";
                case "money_maker":
                case "plug":
                    return "money_maker";
                default:
                    // Anything else, including an empty string or "balanced", becomes a fresh
                    // random mirror pick.
                    try { return AssignMirrorArchetype(); } catch { return "balanced"; }
            }
        }

        /// <summary>Maps the player's dominant profile archetype to one of
        /// the NPC archetypes. A new recruit mirrors that archetype 70% of
        /// the time; otherwise (or when the player is balanced) it is a
        /// random pick of killer / robber / money_maker.</summary>
        public static string AssignMirrorArchetype()
        {
            try
            {
                string dom = "balanced";
                try { dom = OtbPlayerProfile.GetDominantArchetype() ?? "balanced"; } catch { }
                var rnd = new System.Random();
                // If the dominant archetype is "robber" and the roll is 0 to 69, the result is
                // "robber". A roll of 70 to 99, or a balanced player, draws evenly from the three
                // names. The dominant value is returned exactly as the profile reports it.
                if (dom != "balanced" && rnd.Next(100) < 70) return dom;
                string[] pool = { "killer", "robber", "money_maker" };
                return pool[rnd.Next(pool.Length)];
            }
            catch { return "balanced"; }
        }

        /// <summary>Re-assigns handles for every member of the active
        /// crew roster based on the current prefix, so PlayerHandle
        /// renames cascade.</summary>
        public static void RefreshAllMemberHandles()
        {
            try
            {
                var roster = OtbCrew.Members;
                if (roster == null) return;
                foreach (var m in roster)
                {
                    if (m == null || string.IsNullOrEmpty(m.Fingerprint)) continue;
                    // Overwrites every roster entry unconditionally, unlike EnsureMemberIdentity.
                    // Fingerprints no longer on the roster keep their old handles in the map.
                    _memberHandles[m.Fingerprint] = BuildMemberHandle(m.Name);
                }
            }
            catch { }
        }

        // ==================== FAME ====================

        /// <summary>Bumps clique fame (never below zero). Fires notoriety
        /// tweets at the milestone thresholds.</summary>
        public static void BumpFame(int delta, string reason = "")
        {
            try
            {
                // Fame moves only while the clique is founded, and a zero delta returns before
                // anything is logged.
                if (!IsFounded) return;
                if (delta == 0) return;
                int pre = CliqueFame;
                // With no upper cap, fame 3 with a delta of -10 becomes 0, and later milestones
                // are checked against the clamped value.
                CliqueFame = Math.Max(0, CliqueFame + delta);
                try { OtbCrashTrail.Log("PlayerClique.fame", "delta=" + delta + " new=" + CliqueFame + " reason=" + reason); } catch { }
                // Fire reputation tweet for newly-crossed milestones.
                foreach (int ms in FAME_MILESTONES)
                {
                    // A milestone fires only when this bump crosses it and it has never fired
                    // before. One large bump can cross several: going from 40 to 120 fires 50 and
                    // then 100, in array order.
                    if (pre < ms && CliqueFame >= ms && _firedFameMilestones.Add(ms))
                    {
                        FireMilestoneTweet(ms);
                    }
                }
            }
            catch { }
        }

        /// <summary>Posts a fame-milestone tweet from a random hood-news
        /// handle acknowledging the clique.</summary>
        private static void FireMilestoneTweet(int milestone)
        {
            try
            {
                var rnd = new System.Random();
                // Builds four random news-style handles with a numeric suffix from 100 to 9998 and
                // posts from one of them.
                string[] tags = { "@hood_intel_" + rnd.Next(100, 9999), "@og_blockwatcher_" + rnd.Next(100, 9999), "@street_pulse_" + rnd.Next(100, 9999), "@cornerboy_" + rnd.Next(100, 9999) };
                string tag = tags[rnd.Next(tags.Length)];
                string[] body;
                // The milestone value chooses a wording band, not the current fame, so a bump from
                // 20 to 60 posts in the 25 band for the 25 milestone and then in the next band for
                // 50.
                if (milestone <= 25)
                {
                    body = new[] {
                        CliqueName + " makin a lil name for themself out here.",
                        "who " + CliqueName + " is? hearin that name a lot lately.",
                        CliqueName + " puttin in work. respect."
                    };
                }
                else if (milestone <= 100)
                {
                    body = new[] {
                        CliqueName + " runnin shit. opps better duck.",
                        "every block talkin about " + CliqueName + " rn.",
                        "shoutout " + CliqueName + " — gettin to the bag.",
                        CliqueName + " on demon time. opps droppin like flies."
                    };
                }
                else if (milestone <= 500)
                {
                    body = new[] {
                        CliqueName + " is one of the most active sets in LS rn.",
                        "no opp safe with " + CliqueName + " active. that's facts.",
                        CliqueName + " body count crazy. legendary status.",
                        "feds prolly got a folder on " + CliqueName + " by now."
                    };
                }
                else
                {
                    body = new[] {
                        CliqueName + " written into LS history at this point. RICO incoming.",
                        "they should make a documentary on " + CliqueName + ". insane run.",
                        "if you ain't " + CliqueName + " or scared of " + CliqueName + " you don't matter out here."
                    };
                }
                string text = body[rnd.Next(body.Length)];
                // The display name is the tag without its "@".
                try { OtbTwitterFeed.Post(tag, tag.TrimStart('@'), text, "Civilian", "", "", true, false, "", null, false, false); } catch { }
                // Shows the current fame, which can already be past the milestone when one bump
                // crossed it.
                try { UI.Notify("~b~Clique fame milestone:~s~ " + CliqueName + " at " + CliqueFame + " — the hood is talking."); } catch { }
            }
            catch { }
        }

        /// <summary>Called from natural kill detection. Gang kills are
        /// worth more than civilians, cops more still; headshots double.</summary>
        public static void OnPlayerKill(bool headshot, string victimKind)
        {
            if (!IsFounded) return;
            // Points: 1 for a civilian, 3 for a gang member, 5 for a cop. A headshot doubles them,
            // so a gang headshot gives 6 and a cop headshot 10. Any other victimKind string counts
            // as a civilian.
            int pts = 1;
            if (string.Equals(victimKind, "gang", StringComparison.OrdinalIgnoreCase)) pts = 3;
            else if (string.Equals(victimKind, "cop", StringComparison.OrdinalIgnoreCase)) pts = 5;
            if (headshot) pts *= 2;
            BumpFame(pts, "player kill " + victimKind);
        }

        /// <summary>Called from on-demand dispatch resolution. +8 fame
        /// per dispatch delivered.</summary>
        public static void OnDispatchDelivered(string rivalCliqueName, int copsKilledHint)
        {
            if (!IsFounded) return;
            // A flat +8 per dispatch. copsKilledHint does not change the amount.
            BumpFame(8, "dispatch on " + rivalCliqueName);
        }

        /// <summary>Called from natural drug-sale detection. +1 fame per
        /// sale.</summary>
        public static void OnDrugSale(long earned)
        {
            if (!IsFounded) return;
            // A flat +1 per sale, whatever the amount earned.
            BumpFame(1, "drug sale");
        }

        // ==================== RECRUIT POOL (V59.4) ====================

        /// <summary>V59.4 — Recruit the nearest gang ped matching the
        /// player's set into the crew roster, or, if none is in range,
        /// spawn a fresh set member and recruit him.</summary>
        public static bool TryRecruitNearestGangPed()
        {
            try
            {
                // Recruiting needs a founded clique. The notice points at Shift+C, which toggles
                // the menu where [N] founds it.
                if (!IsFounded) { try { UI.Notify("~r~Found a clique first~s~ (Shift+C)."); } catch { } return false; }
                Ped player = LSL.player?.Character;
                if (player == null) return false;
                Ped[] nearby = null;
                // Scans 45 units around the player. If the query throws, the array stays null and
                // the loop walks an empty list.
                try { nearby = World.GetNearbyPeds(player, 45f); } catch { }
                Ped bestPed = null;
                float bestDist = float.MaxValue;
                foreach (Ped p in nearby ?? new Ped[0])
                {
                    if (p == null) continue;
                    bool alive = false;
                    try { alive = p.Exists() && !p.IsDead; } catch { }
                    if (!alive) continue;
                    if (p == player) continue;
                    string model = "";
                    // The PedHash enum name of the model. When a hash has no named enum entry, C#
                    // returns its number as text, which fails the G_M_ test below.
                    try { model = ((PedHash)p.Model.Hash).ToString(); } catch { }
                    // Enum names such as "Famca01GMY" are turned into "G_M_Y_Famca01" form.
                    if (model.Length > 3 && (model.EndsWith("GMY", StringComparison.Ordinal) || model.EndsWith("GMM", StringComparison.Ordinal)))
                        model = "G_M_" + model.Substring(model.Length - 1) + "_" + model.Substring(0, model.Length - 3);
                    // Only peds whose model name starts with G_M_ are considered before the
                    // faction check.
                    if (string.IsNullOrEmpty(model) || !model.StartsWith("G_M_", StringComparison.OrdinalIgnoreCase)) continue;
                    // IsRecruitable checks the converted name. For a Families player,
                    // "G_M_Y_Famca01" contains "famca" and is accepted. Under the default branch
                    // only names starting g_m_y_ pass, so G_M_M_ models are skipped there.
                    if (!IsRecruitable(model)) continue;
                    float d = float.MaxValue; try { d = p.Position.DistanceTo(player.Position); } catch { }
                    // Keeps the nearest match. On a distance tie, the first ped scanned stays.
                    if (d < bestDist) { bestDist = d; bestPed = p; }
                }
                // With no candidate in range, the method spawns a fresh set member instead. That
                // path enforces the four-member cap.
                if (bestPed == null)
                {
                    return SpawnAndRecruitSetMember();
                }

                // The archetype is rolled first and then mapped to a role, so the roster role and
                // the cached archetype agree. For example, money_maker becomes Plug.
                string archetype = AssignMirrorArchetype();
                OtbCrew.Role role = ArchetypeToRole(archetype);
                bool ok = false;
                try { ok = OtbCrew.Recruit(bestPed, role); } catch { }
                if (ok)
                {
                    string recruitName = "homie"; string fp = "";
                    // Name and fingerprint are read from the core record after Recruit. Without a
                    // fingerprint, the handle is still announced and used for the post but is not
                    // cached.
                    try { var rec = OtbCore.GetOrCreateRecord(bestPed); recruitName = rec?.AssignedName ?? "homie"; fp = rec?.Fingerprint ?? ""; } catch { }
                    string handle = BuildMemberHandle(recruitName);
                    if (!string.IsNullOrEmpty(fp)) { _memberHandles[fp] = handle; _memberArchetypes[fp] = archetype; }
                    try { UI.Notify("~g~" + recruitName + "~s~ (" + handle + ") joined " + CliqueName + " as a ~y~" + PrettyArchetype(archetype) + "~s~."); } catch { }
                    try
                    {
                        string tweet = PickWelcomeTweet(archetype);
                        try { OtbTwitterFeed.Post(handle, handle.TrimStart('@'), tweet, "GangYN", "", "", true, false, "", null, false, false); } catch { }
                    }
                    catch { }
                    // +2 fame per successful recruit.
                    try { BumpFame(2, "recruit"); } catch { }
                }
                return ok;
            }
            catch { return false; }
        }

        /// <summary>Spawned recruit — no nearby pool to draw from, so
        /// spawn a set member near the player, recruit him, and assign a
        /// member handle + archetype. Capped at 4 crew members.</summary>
        private static bool SpawnAndRecruitSetMember()
        {
            try
            {
                // Counts the whole roster, so with four members the player must dismiss one before
                // this path will spawn another.
                if (OtbCrew.Count >= 4)
                {
                    try { UI.Notify("~o~Your crew's full~s~ (4). Dismiss someone before putting on another."); } catch { }
                    return false;
                }

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return false;

                string[] pool = PickStarterModelPool();
                if (pool == null || pool.Length == 0) return false;
                string mdl = pool[new System.Random().Next(pool.Length)];

                Vector3 baseAt = player.Position;
                float heading = player.Heading;
                double headRad = heading * System.Math.PI / 180.0;
                // Same spawn offset as the starter: 4 units from the player along (cos, sin) of
                // the heading in radians.
                Vector3 at = baseAt + new Vector3((float)(System.Math.Cos(headRad) * 4.0), (float)(System.Math.Sin(headRad) * 4.0), 0f);

                Model m = new Model(mdl);
                m.Request(1000);
                int tries = 0;
                // The model load waits up to 40 polls of 20 ms. A failed load returns false
                // without spawning anything.
                while (!m.IsLoaded && tries < 40) { Script.Wait(20); tries++; }
                if (!m.IsLoaded) { try { m.MarkAsNoLongerNeeded(); } catch { } return false; }
                Ped homie = World.CreatePed(m, at, 0f);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (homie == null) return false;
                try { homie.IsPersistent = true; } catch { }
                try { homie.BlockPermanentEvents = true; } catch { }
                try { homie.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }
                // Same identity lock as the starter homie: player's group,
                // never leaves it, player's relationship group.
                try
                {
                    // Same group lock as the starter homie, so spawned recruits follow the
                    // player's group and share his relationship group.
                    Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, homie,
                                  Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player));
                    Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, homie, true);
                    Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, homie,
                                  Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player));
                }
                catch { }
                try
                {
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, homie, 453432689, 200, false, true);
                }
                catch { }
                try { OtbThreatTier.Apply(homie, OtbThreatTier.Tier.GangSeasoned); } catch { }
                try { homie.Task.FollowToOffsetFromEntity(player, new Vector3(0f, -1f, 0f), 1.8f, -1, 1.5f, true); }
                catch { }

                string archetype = AssignMirrorArchetype();
                OtbCrew.Role role = ArchetypeToRole(archetype);

                // The record is named before Recruit, as in the starter path, so the handle built
                // below uses a real first name rather than "homie".
                string recruitName = "homie"; string fp = "";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(homie);
                    if (rec != null)
                    {
                        if (string.IsNullOrEmpty(rec.AssignedName))
                            rec.AssignedName = PickStarterName();
                        recruitName = rec.AssignedName ?? "homie";
                        fp = rec.Fingerprint ?? "";
                    }
                }
                catch { }

                bool ok = false;
                try { ok = OtbCrew.Recruit(homie, role); } catch { }
                // A failed Recruit undoes the spawn: the ped leaves the player's group, loses
                // persistence and is deleted, so no follower is left outside the roster.
                if (!ok)
                {
                    try { Function.Call(Hash.REMOVE_PED_FROM_GROUP, homie); } catch { }
                    try { homie.IsPersistent = false; } catch { }
                    try { homie.Delete(); } catch { }
                    return false;
                }

                // The handle and archetype are cached only with a fingerprint. The notice and post
                // go out either way.
                string handle = BuildMemberHandle(recruitName);
                if (!string.IsNullOrEmpty(fp))
                {
                    _memberHandles[fp] = handle;
                    _memberArchetypes[fp] = archetype;
                }
                try { UI.Notify("~g~" + recruitName + "~s~ (" + handle + ") from your set pulled up and joined " + CliqueName + " as a ~y~" + PrettyArchetype(archetype) + "~s~."); } catch { }
                try
                {
                    string tweet = PickWelcomeTweet(archetype);
                    OtbTwitterFeed.Post(handle, handle.TrimStart('@'), tweet, "GangYN", "", "", true, false, "", null, false, false);
                }
                catch { }
                // +2 fame per spawned recruit, the same as recruiting a nearby ped.
                try { BumpFame(2, "recruit-spawn"); } catch { }
                try { OtbCrashTrail.Log("PlayerClique.recruitSpawn", mdl); } catch { }
                return true;
            }
            catch (System.Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.recruitSpawn.ex", ex.Message); } catch { }
                return false;
            }
        }

        private static OtbCrew.Role ArchetypeToRole(string archetype)
        {
            // Reverses the role-to-archetype mapping for the three known archetypes. Any other
            // value, "balanced" included, becomes Shooter.
            switch ((archetype ?? "").ToLowerInvariant())
            {
                case "killer": return OtbCrew.Role.Shooter;
                case "robber": return OtbCrew.Role.Lookout;
                case "money_maker": return OtbCrew.Role.Plug;
                default: return OtbCrew.Role.Shooter;
            }
        }

        private static string PrettyArchetype(string a)
        {
            // Display labels for the menu and notices. An unknown or balanced archetype shows as
            // "soldier".
            switch ((a ?? "").ToLowerInvariant())
            {
                case "killer": return "killer";
                case "robber": return "robbery boy";
                case "money_maker": return "money maker";
                default: return "soldier";
            }
        }

        private static string PickWelcomeTweet(string archetype)
        {
            // Four lines per archetype, with the generic set for anything else. CliqueName is
            // built into each line at call time.
            var rnd = new System.Random();
            string[] body;
            switch ((archetype ?? "").ToLowerInvariant())
            {
                case "killer":
                    body = new[] {
                        "joined " + CliqueName + ". opps got a new problem on the block.",
                        CliqueName + " in this. body bags incoming, ain't no warnings.",
                        "on the set with " + CliqueName + ". switch on, safety off.",
                        "with " + CliqueName + " now. y'all niggas already know how I move."
                    };
                    break;
                case "robber":
                    body = new[] {
                        "officially " + CliqueName + ". every stickup got a homie now.",
                        CliqueName + " on. nothin off limits — chains, bags, doors.",
                        "ridin with " + CliqueName + ". if it's loose, it's gone.",
                        "joined the squad. " + CliqueName + " takin shit ALL day."
                    };
                    break;
                case "money_maker":
                    body = new[] {
                        "official " + CliqueName + ". time to flood the block.",
                        "with " + CliqueName + " now. moves only, no L's.",
                        CliqueName + " in. addy goin up, traps stayin open.",
                        "joined " + CliqueName + ". serving the city by sunup."
                    };
                    break;
                default:
                    body = new[] {
                        "officially " + CliqueName + " for life. let's get to work.",
                        "new chapter — " + CliqueName + " on the rise. opps duck.",
                        "joined the family. " + CliqueName + " run this block now.",
                        CliqueName + " til my heart stop beatin. on bro."
                    };
                    break;
            }
            return body[rnd.Next(body.Length)];
        }

        /// <summary>Recruitable = nearby peds whose model matches the
        /// player's UmbrellaFaction (e.g. player's "Families" umbrella
        /// → G_M_Y_FamCA / FamFor / FamDnf recruitable). Players without
        /// a known set can recruit any G_M_Y_ gang model.</summary>
        private static bool IsRecruitable(string mdl)
        {
            // Matches by substring on the lowercased model name. The faction is lowercased before
            // the switch, so "Families" and "families" behave the same. Aztecas, Triads and unset
            // factions take the default branch, which accepts any name starting with g_m_y_.
            string set = ""; try { set = OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
            string lower = mdl.ToLowerInvariant();
            switch (set.ToLowerInvariant())
            {
                case "families":
                    return lower.Contains("famca") || lower.Contains("famdn") || lower.Contains("famfor");
                case "ballas":
                    return lower.Contains("balla");
                case "vagos":
                    return lower.Contains("mexgoon") || lower.Contains("pologoon");
                case "marabunta grande":
                    return lower.Contains("salvagoon");
                case "the lost mc":
                    return lower.Contains("lost");
                default:
                    return lower.StartsWith("g_m_y_");
            }
        }


        // ==================== V59.5 — SUMMON + NEARBY COMBAT ====================

        /// <summary>Summon existing clique members to ride with the player
        /// without spawning extras. It does not auto-hit rivals or random
        /// peds.</summary>
        public static void SummonMembersRide()
        {
            try
            {
                if (!IsFounded) { try { UI.Notify("~r~Found a clique first.~s~"); } catch { } return; }
                if (OtbCrew.Count == 0) { try { UI.Notify("~r~Empty roster.~s~ Recruit homies first."); } catch { } return; }
                // Every roster member gets a cached handle and archetype before one is picked to
                // post.
                EnsureAllMemberIdentities();
                OtbCrew.RideWithPlayer();
                var sender = PickCrewMember();
                // A random member posts about the selected or hottest rival, subject to the
                // 120-second per-member cooldown in PostMemberTweet, which can silently skip the
                // post.
                if (sender != null) PostMemberTweet(sender, PickSelectedOrHotRival(), "ride");
                try { UI.Notify("~g~Clique:~s~ homies are riding with you."); } catch { }
            }
            catch (System.Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.ride.ex", ex.Message); } catch { }
            }
        }

        /// <summary>Engage actual nearby rival-set peds. Selection prefers the live
        /// callout target, then nearby peds recognized as rival factions.
        /// Peds that don't map to a rival clique are never targeted.</summary>
        public static bool CommandMembersAttackNearbyOpps()
        {
            try
            {
                if (!IsFounded) { try { UI.Notify("~r~Found a clique first.~s~"); } catch { } return false; }
                if (OtbCrew.Count == 0) { try { UI.Notify("~r~Empty roster.~s~ Recruit homies first."); } catch { } return false; }
                EnsureAllMemberIdentities();
                Ped player = LSL.player?.Character;
                if (player == null) return false;
                Vector3 pPos = player.Position;

                Ped target = null;
                RivalClique foundRival = null;
                float best = 9999f;

                // 1) Best target: the actual ped near the player marked by the live callout.
                try
                {
                    // The live marked target wins whenever it is within 140 units, even if a
                    // recognized opp stands closer, because the scan below runs only when no
                    // target was found here.
                    Ped calloutPed = GetActiveCalloutTarget();
                    if (calloutPed != null)
                    {
                        float d = calloutPed.Position.DistanceTo(pPos);
                        if (d <= 140f)
                        {
                            target = calloutPed;
                            // The rival comes from the callout's stored name, or from the selected
                            // rival if that name no longer resolves.
                            foundRival = FindRival(_activeCalloutRivalName) ?? PickSelectedOrHotRival();
                            best = d;
                        }
                    }
                }
                catch { }

                // 2) Otherwise find the closest nearby ped that maps to a rival clique.
                if (target == null)
                {
                    Ped[] nearby = null;
                    // Tries the cached 80-unit scan first and queries the world directly only when
                    // the cache returns null.
                    try { nearby = OtbNearbyCache.GetCached(80f); } catch { }
                    if (nearby == null) { try { nearby = World.GetNearbyPeds(player, 80f); } catch { } }
                    if (nearby != null)
                    {
                        foreach (Ped p in nearby)
                        {
                            if (p == null || p == player) continue;
                            bool alive = false; try { alive = p.Exists() && !p.IsDead; } catch { }
                            if (!alive) continue;

                            // Peds without a gang profile, or from the player's own faction, map
                            // to null and are never targeted.
                            RivalClique rv = PickRivalForNearbyOpp(p);
                            if (rv == null) continue;

                            float dd = 9999f; try { dd = p.Position.DistanceTo(pPos); } catch { }
                            // best starts at 9999, so any recognized opp in the scan qualifies,
                            // and the closest one wins.
                            if (dd < best)
                            {
                                best = dd;
                                target = p;
                                foundRival = rv;
                            }
                        }
                    }
                }

                if (target == null || foundRival == null)
                {
                    try { UI.Notify("~y~No recognized opps nearby.~s~ Ride to a rival block or answer a callout."); } catch { }
                    return false;
                }

                // The number of crew the roster actually sent. Zero aborts with no grudge, fame or
                // heat change.
                int sent = OtbCrew.CommandAttackTarget(target);
                if (sent <= 0)
                {
                    try { UI.Notify("~r~Crew could not engage right now.~s~"); } catch { }
                    return false;
                }

                // A successful engage gives +2 grudge, +2 fame and +2 heat for every roster member
                // against that rival.
                BumpGrudge(foundRival.Name, 2);
                BumpFame(2, "crew engaged nearby opp " + foundRival.Name);
                foreach (var m in OtbCrew.Members)
                {
                    if (m == null) continue;
                    BumpMemberHeat(m.Fingerprint, foundRival.Name, 2);
                }
                var sender = PickCrewMember();
                if (sender != null) PostMemberTweet(sender, foundRival, "engage");
                // Uses the target's own name only when the engaged ped is the marked callout
                // target, and the rival clique name otherwise.
                string liveTargetName = target != null && target.Handle == _activeCalloutTargetHandle && !string.IsNullOrEmpty(_activeCalloutTargetName)
                    ? _activeCalloutTargetName
                    : foundRival.Name;
                try { UI.Notify("~r~Clique:~s~ " + sent + " homies engaging " + liveTargetName + "."); } catch { }
                try { OtbCrashTrail.Log("PlayerClique.nearbyOpp", "rival=" + foundRival.Name + " sent=" + sent); } catch { }
                return true;
            }
            catch (System.Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.nearbyOpp.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>Answers an open get-back debt or the active homie callout.
        /// Used by the H key on the menu.</summary>
        private static bool AcceptMemberCallout()
        {
            try
            {
                // First priority: slide for a fallen homie.
                var debt = ActiveFallenDebt();
                if (debt != null)
                {
                    // An open debt takes priority. If its get-back target cannot be spawned, the
                    // method falls through to the ordinary callout below.
                    if (AcceptFallenGetBack(debt)) return true;
                }

                int now = 0; try { now = Game.GameTime; } catch { }
                // A callout is live while its rival name is set and the game timer has not passed
                // _activeCalloutUntil. Reading the time can fail, leaving 0, which counts as
                // within the window.
                if (string.IsNullOrEmpty(_activeCalloutRivalName) || now > _activeCalloutUntil)
                {
                    try { UI.Notify("~y~No active homie callout or get-back debt right now.~s~"); } catch { }
                    return false;
                }
                var rv = FindRival(_activeCalloutRivalName);
                if (rv == null) return false;
                EnsureAllMemberIdentities();
                OtbCrew.RideWithPlayer();
                // +1 grudge for the rival and +3 heat for the member who raised the callout.
                BumpGrudge(rv.Name, 1);
                if (!string.IsNullOrEmpty(_activeCalloutMemberFp)) BumpMemberHeat(_activeCalloutMemberFp, rv.Name, 3);
                // Point the waypoint at a fresh hood spot for this rival, avoiding
                // spots used recently.
                try
                {
                    // The seed mixes tick count, game time and the rival name's hash. Index 7 aims
                    // at an outer ring about 28.5 to 34.5 units from the anchor before the native
                    // snaps it.
                    var rnd = new System.Random(Environment.TickCount ^ Game.GameTime ^ rv.Name.GetHashCode());
                    var rFresh = FindFreshRivalHoodPedSpot(rv, 7, rnd);
                    if (rFresh != Vector3.Zero) Function.Call(Hash.SET_NEW_WAYPOINT, rFresh.X, rFresh.Y);
                }
                catch { }
                // Falls back to a random member if the caller has left the roster, and may be null
                // with an empty roster.
                var member = FindCrewMember(_activeCalloutMemberFp) ?? PickCrewMember();
                // Spawns the marked target, which also sets the waypoint to the target's own spot,
                // replacing the one set just above when the spawn succeeds.
                try { SpawnCalloutTarget(rv, member); }
                catch (System.Exception exTarget) { try { OtbCrashTrail.Log("PlayerClique.callout.target.ex", exTarget.Message); } catch { } }
                if (member != null) PostMemberTweet(member, rv, "accept");
                try { UI.Notify("~g~Callout accepted:~s~ " + rv.Name + " target marked. Hit the red target, not randoms."); } catch { }
                try { OtbRepDimensions.OnHomieHelped(); } catch { }
                try { OtbCrashTrail.Log("PlayerClique.callout.accept", "rival=" + rv.Name + " fp=" + _activeCalloutMemberFp); } catch { }
                // Closing the window removes the callout line from the menu and lets
                // MaybeMemberSocialTick roll the next one after its 12-minute gap. The rival name
                // stays set for the target's credit.
                _activeCalloutUntil = 0;
                return true;
            }
            catch { return false; }
        }

        private static void SpawnCalloutTarget(RivalClique rival, OtbCrew.CrewMember caller)
        {
            try
            {
                if (rival == null || rival.PedModels == null || rival.PedModels.Length == 0) return;
                // Drops tracking of any previous marked target first, so at most one target is
                // ever tracked.
                CleanupCalloutTarget();

                // Seed with GUID/time, and pick a fresh hood spot that avoids
                // recent spawn-spot keys for this rival.
                var rnd = new System.Random(Environment.TickCount ^ Game.GameTime ^ System.Guid.NewGuid().GetHashCode());
                // Index 0 starts at the innermost ring, 4 to 10 units from the hood anchor, before
                // the fresh-spot retries push outward.
                Vector3 pos = FindFreshRivalHoodPedSpot(rival, 0, rnd);
                string mdl = rival.PedModels[rnd.Next(rival.PedModels.Length)];
                Ped gangster = SpawnPed(mdl, pos);
                if (gangster == null) return;
                // Minted as "shot caller". The identity's nickname becomes the tracked display
                // name below.
                var tIdent = CreateRivalTargetIdentity(rival, "shot caller");
                _activeCalloutTargetHandle = gangster.Handle;
                _activeCalloutTargetName = DisplayNameForRivalIdentity(tIdent, rival, "shot caller");
                _activeCalloutRivalName = rival.Name ?? "";
                _lastCalloutTargetPingAt = 0;
                // Primary configuration: combat ability 2, a red TARGET tag, and a core-record
                // name matching the display name.
                ConfigureRivalTargetPed(gangster, rival, _activeCalloutTargetName, true);
                try
                {
                    // Red crosshair blip shown map-wide rather than short range. Its handle is
                    // stored so CleanupCalloutTarget can delete it.
                    var blip = LsFunctions.EnsureBlip(gangster);
                    if (blip != null && blip.Exists())
                    {
                        blip.Sprite = BlipSprite.Crosshair;
                        blip.Color = BlipColor.Red;
                        blip.Name = "TARGET: " + ShortRivalName(rival.Name);
                        blip.Scale = 1.15f;
                        blip.IsShortRange = false;
                        _activeCalloutTargetBlipHandle = blip.Handle;
                    }
                }
                catch { }
                // One or two lookouts, since rnd.Next(2) is 0 or 1, placed on rings 1 and 2. They
                // are configured and told to guard, but their handles are not tracked, so their
                // deaths do not resolve the callout.
                int helpers = 1 + rnd.Next(2);
                for (int i = 0; i < helpers; i++)
                {
                    Vector3 sp = FindFreshRivalHoodPedSpot(rival, i + 1, rnd);
                    string mdl2 = rival.PedModels[rnd.Next(rival.PedModels.Length)];
                    Ped lookout = SpawnPed(mdl2, sp);
                    if (lookout == null) continue;
                    var lIdent = CreateRivalTargetIdentity(rival, "lookout");
                    ConfigureRivalTargetPed(lookout, rival, DisplayNameForRivalIdentity(lIdent, rival, "lookout"), false);
                    try { lookout.Task.GuardCurrentPosition(); } catch { }
                }
                // GPS points at the target spot; the red target blip and red
                // marker are the real "that one" indicator nearby.
                try { Function.Call(Hash.SET_NEW_WAYPOINT, pos.X, pos.Y); } catch { }
                try
                {
                    string memberHandle = caller != null ? GetMemberHandle(caller.Fingerprint) : "";
                    if (string.IsNullOrEmpty(memberHandle)) memberHandle = "your homie";
                    UI.Notify("~r~Target ID'd:~s~ " + _activeCalloutTargetName + ". " + memberHandle + " marked him red.");
                }
                catch { }
                try { OtbCrashTrail.Log("PlayerClique.callout.target", "rival=" + rival.Name + " target=" + _activeCalloutTargetName + " h=" + _activeCalloutTargetHandle); }
                catch { }
            }
            catch { }
        }


        /// <summary>V59.8 — currently-cycled rival name from the menu state.
        /// Used by other systems to pick a default target when the player
        /// doesn't manually pick one.</summary>
        public static string SelectedRivalName()
        {
            try
            {
                if (Rivals.Count == 0) return "";
                // Resets an out-of-range index back to 0 as a side effect.
                if (_selectedRivalIdx < 0 || _selectedRivalIdx >= Rivals.Count) _selectedRivalIdx = 0;
                return Rivals[_selectedRivalIdx]?.Name ?? "";
            }
            catch { return ""; }
        }

        public static string SelectedRivalFaction()
        {
            try
            {
                if (Rivals.Count == 0) return "";
                if (_selectedRivalIdx < 0 || _selectedRivalIdx >= Rivals.Count) _selectedRivalIdx = 0;
                return Rivals[_selectedRivalIdx]?.ParentFaction ?? "";
            }
            catch { return ""; }
        }

        public static bool SpawnRapperOppForFaction(string parentFaction, string artistName, string handle, bool setWaypoint)
        {
            try
            {
                // Picks the highest-grudge rival of the given faction, falling back to the
                // selected rival when the faction matches no roster entry.
                var rival = FindHottestRivalForFaction(parentFaction) ?? PickSelectedOrHotRival();
                if (rival == null) return false;
                // Also moves the menu selection to that rival and adds +1 grudge, without setting
                // a waypoint.
                PrimeHuntBackForFaction(rival.ParentFaction, false);
                // A blank handle becomes a slug of the artist name, for example "Lil Opp" gives
                // "@lil_opp".
                string h = string.IsNullOrWhiteSpace(handle) ? "@" + SlugHandle(artistName) : handle;
                string display = string.IsNullOrWhiteSpace(artistName) ? "opp rapper" : artistName;
                // An artist name without "target" or "shot caller" in it skips identity creation,
                // so the marked target carries the artist name as given.
                var spawned = SpawnNamedRivalTarget(rival, display, h, setWaypoint, System.Drawing.Color.FromArgb(255, 255, 45, 70));
                if (spawned != null)
                {
                    try { OtbDissTracks.RegisterSpawnedOppRapper(spawned, rival.ParentFaction, display, h); } catch { }
                }
                return spawned != null;
            }
            catch { return false; }
        }

        public static bool SpawnSelectedRivalTarget(string label, bool setWaypoint)
        {
            try
            {
                var rival = PickSelectedOrHotRival();
                if (rival == null) return false;
                // The default label ends in "target", which makes SpawnNamedRivalTarget mint a
                // named identity and show its nickname instead of the label.
                var p = SpawnNamedRivalTarget(rival, string.IsNullOrWhiteSpace(label) ? ShortRivalName(rival.Name) + " target" : label,
                    "TARGET: " + ShortRivalName(rival.Name), setWaypoint, System.Drawing.Color.FromArgb(255, 255, 45, 70));
                return p != null;
            }
            catch { return false; }
        }

        public static int SendCliqueHitAtPed(Ped target, string targetLabel)
        {
            try
            {
                if (!IsFounded)
                {
                    try { UI.Notify("~r~Found a clique first.~s~"); } catch { }
                    return 0;
                }
                if (OtbCrew.Count == 0)
                {
                    try { UI.Notify("~r~Empty roster.~s~ Recruit homies first."); } catch { }
                    return 0;
                }
                // A dead or missing target returns 0 without any notice.
                if (target == null || !target.Exists() || target.IsDead) return 0;
                Ped player = LSL.player?.Character;
                if (player == null) return 0;

                Vector3 targetPos = target.Position;
                // The rival is read from the target's gang profile, falling back to the selected
                // rival. Grudge +2 is applied before any spawn, so it stands even if no member
                // spawns.
                RivalClique rival = PickRivalForNearbyOpp(target) ?? PickSelectedOrHotRival();
                if (rival != null) BumpGrudge(rival.Name, 2);

                int sent = 0;
                // Takes the first four roster members at most, in roster order. Each one is
                // spawned as an extra ped from its stored model; no ped already following the
                // player is moved or removed.
                int max = Math.Min(OtbCrew.Members.Count, 4);
                for (int i = 0; i < max; i++)
                {
                    var member = OtbCrew.Members[i];
                    if (member == null || string.IsNullOrWhiteSpace(member.ModelName)) continue;
                    // Spawn points sit 90 degrees apart on a 24-unit ring around the target.
                    Vector3 spawnPos = FindHitSquadSpawn(targetPos, i);
                    Ped p = SpawnPed(member.ModelName, spawnPos);
                    if (p == null) continue;
                    try { p.IsPersistent = true; } catch { }
                    try { p.BlockPermanentEvents = false; } catch { }
                    // Armed with a different raw weapon hash than the recruits, with 250 rounds.
                    // Combat and flee attributes are set by raw index.
                    try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, 736523883, 250, false, true); } catch { }
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false); } catch { }
                    try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); } catch { }
                    try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }
                    try { OtbThreatTier.Apply(p, OtbThreatTier.Tier.PlayerHireLow); } catch { }
                    // The green name tag uses the member's cached handle and lasts 70000 ms,
                    // longer than the 45000 ms cleanup scheduled below.
                    try { OtbWorldNameTags.Register(p, GetMemberHandle(member.Fingerprint), "clique hit squad", System.Drawing.Color.FromArgb(255, 80, 220, 110), 70000); } catch { }
                    // FightAgainst is tried first, and Combat is used only if that call throws.
                    try { p.Task.FightAgainst(target, -1); }
                    catch
                    {
                        try { p.Task.Combat(target, TaskCombatFlags.None, TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed); } catch { }
                    }
                    // The handle is captured as an int, so the delayed callback looks the ped up
                    // again when it runs instead of holding the object.
                    int captured = p.Handle;
                    TrackDeployedMember(captured, member, rival, targetLabel);
                    // After 45 seconds, a squad ped that is still alive runs off and is released.
                    // Dead ones are left for TickMemberDeathMemory, which turns the death into a
                    // debt.
                    OtbMainThread.ScheduleIn(45000, () => CleanupHitPed(captured));
                    sent++;
                }

                if (sent > 0)
                {
                    string who = string.IsNullOrWhiteSpace(targetLabel) ? "marked target" : targetLabel;
                    try { UI.Notify("~r~Hit sent:~s~ " + sent + " homies moving on " + who + "."); } catch { }
                    try
                    {
                        var sender = PickCrewMember();
                        if (sender != null && rival != null) PostMemberTweet(sender, rival, "engage");
                    }
                    catch { }
                    try { OtbCrashTrail.Log("PlayerClique.markedHit", "sent=" + sent + " label=" + who); } catch { }
                }
                return sent;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.markedHit.ex", ex.Message); } catch { }
                return 0;
            }
        }

        private static Ped SpawnNamedRivalTarget(RivalClique rival, string name, string tagTitle, bool setWaypoint, Color accent)
        {
            try
            {
                if (rival == null || rival.PedModels == null || rival.PedModels.Length == 0) return null;
                // Replaces any current marked target. A get-back debt id set by the caller
                // survives, because CleanupCalloutTarget does not touch it.
                CleanupCalloutTarget();
                var rnd = new System.Random(Environment.TickCount ^ Game.GameTime ^ System.Guid.NewGuid().GetHashCode());
                Vector3 pos = FindFreshRivalHoodPedSpot(rival, 0, rnd);
                string mdl = rival.PedModels[rnd.Next(rival.PedModels.Length)];
                Ped p = SpawnPed(mdl, pos);
                if (p == null) return null;

                RivalTargetIdentity ident = null;
                // Blank or generic labels containing "target" or "shot caller" get a minted
                // identity and its nickname. A specific name, such as a killer's or an artist's,
                // is used as given.
                if (string.IsNullOrWhiteSpace(name) ||
                    name.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("shot caller", StringComparison.OrdinalIgnoreCase) >= 0)
                    ident = CreateRivalTargetIdentity(rival, "target");

                _activeCalloutTargetHandle = p.Handle;
                _activeCalloutTargetName = ident != null
                    ? DisplayNameForRivalIdentity(ident, rival, "target")
                    : (string.IsNullOrWhiteSpace(name) ? ShortRivalName(rival.Name) + " target" : name);
                _activeCalloutRivalName = rival.Name ?? "";
                _lastCalloutTargetPingAt = 0;
                ConfigureRivalTargetPed(p, rival, _activeCalloutTargetName, true);
                // A second tag with the caller's title and accent, lasting 720000 ms, registered
                // after ConfigureRivalTargetPed's own 600000 ms TARGET tag.
                try { OtbWorldNameTags.Register(p, tagTitle, _activeCalloutTargetName, accent, 720000); } catch { }

                try
                {
                    var blip = LsFunctions.EnsureBlip(p);
                    if (blip != null && blip.Exists())
                    {
                        blip.Sprite = BlipSprite.Crosshair;
                        blip.Color = BlipColor.Red;
                        blip.Name = tagTitle;
                        blip.Scale = 1.15f;
                        blip.IsShortRange = false;
                        _activeCalloutTargetBlipHandle = blip.Handle;
                    }
                }
                catch { }

                // The waypoint is optional here, unlike the callout path, which always sets one.
                if (setWaypoint)
                {
                    try { Function.Call(Hash.SET_NEW_WAYPOINT, pos.X, pos.Y); } catch { }
                }
                try { UI.Notify("~r~Located:~s~ " + _activeCalloutTargetName + " at " + ShortRivalName(rival.Name) + " hangout."); } catch { }
                return p;
            }
            catch { return null; }
        }

        /// <summary>Dresses, arms and names a rival target or lookout so the
        /// player and the name-tag system recognize him.</summary>
        private static void ConfigureRivalTargetPed(Ped p, RivalClique rival, string name, bool isPrimary)
        {
            try
            {
                if (p == null || rival == null) return;
                try { p.IsPersistent = true; } catch { }
                try { p.BlockPermanentEvents = true; } catch { }
                try { OtbGangDrip.ApplyTo(p, rival.ParentFaction); } catch { }
                try { OtbFactionGrudges.MarkAsGangPed(p, rival.ParentFaction); } catch { }
                // The relationship group is applied only when the faction maps to a non-zero hash.
                // Otherwise the ped keeps its default group.
                uint relHash = OtbFactionRel.HashFor(rival.ParentFaction);
                if (relHash != 0u)
                {
                    try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p, relHash); } catch { }
                }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); } catch { }
                // The primary target gets combat ability 2 and lookouts get 1.
                try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, (isPrimary ? 2 : 1)); } catch { }
                try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, 453432689, 220, false, true); } catch { }
                try { OtbThreatTier.Apply(p, isPrimary ? OtbThreatTier.Tier.GangSeasoned : OtbThreatTier.Tier.GangSeasoned); } catch { }
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(p);
                    if (rec != null)
                    {
                        // Overwrites the core record's name so other systems read the same name as
                        // the tag shows.
                        rec.AssignedName = name;
                        rec.SoulArchetype = "GangYN";
                    }
                }
                catch { }
                try
                {
                    OtbWorldNameTags.Register(p, isPrimary ? "TARGET" : "LOOKOUT", name,
                        isPrimary ? System.Drawing.Color.FromArgb(255, 255, 45, 70) : System.Drawing.Color.FromArgb(255, 250, 180, 60), 600000);
                }
                catch { }
                // Records the identification as a key event on the ped's core record.
                try { OtbCore.NoteKeyEvent(p, "Identified as " + name + " from " + rival.Name + ". The player pulled up on this exact target."); } catch { }
            }
            catch { }
        }

        /// <summary>Per-tick upkeep of the live callout target: red marker
        /// overhead, proximity ping, and the target opening fire once he
        /// sees the player up close.</summary>
        private static void TickCalloutTarget()
        {
            try
            {
                // GetActiveCalloutTarget drops tracking when the ped no longer exists, so a target
                // that despawns ends the callout without any credit.
                Ped target = GetActiveCalloutTarget();
                if (target == null) return;
                // Death is found by polling. Credit runs only once, because
                // ResolveCalloutTargetKilled ends in cleanup that zeroes the handle.
                if (target.IsDead)
                {
                    ResolveCalloutTargetKilled();
                    return;
                }
                Vector3 tPos = target.Position;
                try
                {
                    // Drawn on every tick, 1.35 units above the ped's position, in red. A native
                    // marker lasts only the frame it is drawn in, so it has to be redrawn each
                    // tick.
                    Function.Call(Hash.DRAW_MARKER,
                        2, tPos.X, tPos.Y, (tPos.Z + 1.35f),
                        0f, 0f, 0f,
                        0f, 0f, 0f,
                        0.55f, 0.55f, 0.55f,
                        255, 45, 60, 210,
                        false, true, 2, false,
                        0, 0, false);
                }
                catch { }
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null) return;
                float dist = 9999f;
                try { dist = tPos.DistanceTo(player.Position); } catch { }
                int now = 0;
                try { now = Game.GameTime; } catch { }
                // Within 110 units, the notice repeats at most once every 10000 ms.
                if (dist <= 110f && now - _lastCalloutTargetPingAt > 10000)
                {
                    _lastCalloutTargetPingAt = now;
                    try { UI.Notify("~r~Target visible:~s~ " + _activeCalloutTargetName + " is the one. Red marker, red blip."); } catch { }
                }
                // Within 75 units, with clear line of sight and not already fighting, the target
                // is ordered to attack the player.
                if (dist <= 75f)
                {
                    try
                    {
                        if (Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, target, player, 17) && !target.IsInCombat)
                            target.Task.Combat(player, TaskCombatFlags.None, TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static Ped GetActiveCalloutTarget()
        {
            try
            {
                // A zero handle means no target. A handle that no longer resolves to a live entity
                // clears both the ped and the blip tracking.
                if (_activeCalloutTargetHandle == 0) return null;
                Ped p = Entity.FromHandle(_activeCalloutTargetHandle) as Ped;
                if (p == null || !p.Exists())
                {
                    CleanupCalloutTarget();
                    return null;
                }
                return p;
            }
            catch { return null; }
        }

        private static void ResolveCalloutTargetKilled()
        {
            try
            {
                string rivalName = _activeCalloutRivalName ?? "";
                var rival = FindRival(rivalName);
                if (rival != null)
                {
                    // The identity is marked dead by display name, then grudge +5. With an open
                    // get-back debt the kill closes it. Otherwise it pays +6 fame and +4 heat to
                    // the member who raised the callout.
                    MarkRivalIdentityDead(_activeCalloutTargetName);
                    BumpGrudge(rival.Name, 5);
                    var debt = FindDebt(_activeGetBackDebtId);
                    if (debt != null && !debt.Closed)
                    {
                        ResolveFallenGetBack(debt, rival);
                    }
                    else
                    {
                        BumpFame(6, "callout target hit " + rival.Name);
                        if (!string.IsNullOrEmpty(_activeCalloutMemberFp)) BumpMemberHeat(_activeCalloutMemberFp, rival.Name, 4);
                        try { PostMemberTweet(FindCrewMember(_activeCalloutMemberFp) ?? PickCrewMember(), rival, "engage"); } catch { }
                        try { UI.Notify("~g~Target down:~s~ " + _activeCalloutTargetName + ". Beef with " + rival.Name + " went up."); } catch { }
                    }
                    try { OtbCrashTrail.Log("PlayerClique.callout.targetDown", "rival=" + rival.Name + " target=" + _activeCalloutTargetName); } catch { }
                }
                // Cleanup runs on every path, including the catch, so the same dead ped is not
                // resolved again next tick.
                CleanupCalloutTarget();
            }
            catch
            {
                CleanupCalloutTarget();
            }
        }

        private static void CleanupCalloutTarget()
        {
            try
            {
                if (_activeCalloutTargetBlipHandle != 0)
                {
                    try
                    {
                        // The blip is rebuilt from its stored handle and deleted if it still
                        // exists. The ped itself is left in the world with its persistence
                        // unchanged.
                        Blip blip = new Blip(_activeCalloutTargetBlipHandle);
                        if (blip != null && blip.Exists()) blip.Delete();
                    }
                    catch { }
                }
                _activeCalloutTargetHandle = 0;
                _activeCalloutTargetBlipHandle = 0;
                _activeCalloutTargetName = "";
                _lastCalloutTargetPingAt = 0;
            }
            catch { }
        }

        // ==================== V59.9 — RIVAL / HIT HELPERS ====================

        private static Vector3 FindRivalHoodPedSpot(Vector3 anchor, int index, System.Random rng)
        {
            try
            {
                if (rng == null) rng = new System.Random();
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    float ang = (float)(rng.NextDouble() * Math.PI * 2.0);
                    // The radius grows 3.5 units per index, plus up to 6 units of jitter. Index 0
                    // gives 4 to 10 units, and index 2 gives 11 to 17.
                    float dist = 4f + index * 3.5f + (float)(rng.NextDouble() * 6.0);
                    Vector3 scatter = anchor + new Vector3((float)Math.Cos(ang) * dist, (float)Math.Sin(ang) * dist, 0f);
                    OutputArgument opr = new OutputArgument();
                    // The native snaps the scatter point to a ped-safe coordinate. Results at the
                    // zero vector, or 35 units or more from the anchor, are rejected and retried,
                    // up to 8 attempts.
                    Function.Call(Hash.GET_SAFE_COORD_FOR_PED,
                        scatter.X, scatter.Y, scatter.Z,
                        true, opr, 0);
                    Vector3 safePos = opr.GetResult<Vector3>();
                    if (safePos != Vector3.Zero && safePos.DistanceTo(anchor) < 35f)
                    {
                        // Z is replaced with the ground height so the ped does not spawn in the
                        // air or underground.
                        try { safePos.Z = LsFunctions.GetGroundHeightOrDefault(safePos); } catch { }
                        return safePos;
                    }
                }
            }
            catch { }
            // After eight misses, falls back to the anchor itself, dropped to ground height.
            Vector3 a = anchor + new Vector3(0f, 0f, 0f);
            try { a.Z = LsFunctions.GetGroundHeightOrDefault(a); } catch { }
            return a;
        }

        private static Vector3 FindFreshRivalHoodPedSpot(RivalClique rival, int index, System.Random rng)
        {
            try
            {
                if (rival == null) return Vector3.Zero;
                string rk = rival.Name ?? rival.ParentFaction ?? "rival";
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    // Each retry raises the ring index, pushing the search outward. Starting from
                    // index 0, the attempts use rings 0, 1, 2 and so on up to 11.
                    Vector3 pos = FindRivalHoodPedSpot(rival.HoodAnchor, index + attempt, rng);
                    // Accepts the first spot whose 10-unit grid cell is not among the rival's last
                    // six, and records it.
                    string key = SpotKey(pos);
                    if (!WasRecentRivalSpot(rk, key))
                    {
                        RememberRivalSpot(rk, key);
                        return pos;
                    }
                }
                // If all 12 tries land in recent cells, a plain spot is used anyway and still
                // recorded, so the call always returns a position.
                Vector3 fallback = FindRivalHoodPedSpot(rival.HoodAnchor, index, rng);
                RememberRivalSpot(rk, SpotKey(fallback));
                return fallback;
            }
            catch
            {
                try { return FindRivalHoodPedSpot(rival.HoodAnchor, index, rng); } catch { return Vector3.Zero; }
            }
        }

        private static string SpotKey(Vector3 pos)
        {
            try
            {
                // Rounds to 10-unit cells. Position (-34.6, -1861.2) gives "-3,-186", so two spots
                // a few units apart usually share a key.
                int ix = (int)Math.Round(pos.X / 10f);
                int iy = (int)Math.Round(pos.Y / 10f);
                return ix + "," + iy;
            }
            catch { return "0,0"; }
        }

        private static bool WasRecentRivalSpot(string rivalKey, string spotKey)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rivalKey) || string.IsNullOrWhiteSpace(spotKey)) return false;
                Queue<string> q;
                if (!_recentRivalSpotKeys.TryGetValue(rivalKey, out q) || q == null) return false;
                // A rival with no queue yet has no recent spots, so any cell counts as fresh.
                return q.Contains(spotKey);
            }
            catch { return false; }
        }

        private static void RememberRivalSpot(string rivalKey, string spotKey)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rivalKey) || string.IsNullOrWhiteSpace(spotKey)) return;
                Queue<string> q;
                if (!_recentRivalSpotKeys.TryGetValue(rivalKey, out q) || q == null)
                {
                    q = new Queue<string>();
                    _recentRivalSpotKeys[rivalKey] = q;
                }
                // Once more than six keys are held the oldest is dropped, so a cell becomes usable
                // again after six newer spawns for that rival.
                q.Enqueue(spotKey);
                while (q.Count > 6) q.Dequeue();
            }
            catch { }
        }

        private static Vector3 FindHitSquadSpawn(Vector3 targetPos, int index)
        {
            try
            {
                // The angle is index times 90 degrees plus TickCount times 0.001 radians. The four
                // spots form a square on a 24-unit ring that turns about one radian per second of
                // uptime.
                float ang = (float)(index * Math.PI / 2.0 + Environment.TickCount * 0.001);
                Vector3 scatter = targetPos + new Vector3((float)Math.Cos(ang) * 24f, (float)Math.Sin(ang) * 24f, 0f);
                OutputArgument opr = new OutputArgument();
                Function.Call(Hash.GET_SAFE_COORD_FOR_PED,
                    scatter.X, scatter.Y, scatter.Z,
                    true, opr, 0);
                Vector3 safePos = opr.GetResult<Vector3>();
                // Accepted within 45 units of the target. Otherwise the fallback is a point 16 + 2
                // × index units along +X from the target.
                if (safePos != Vector3.Zero && safePos.DistanceTo(targetPos) < 45f)
                {
                    try { safePos.Z = LsFunctions.GetGroundHeightOrDefault(safePos); } catch { }
                    return safePos;
                }
            }
            catch { }
            Vector3 fb = targetPos + new Vector3(16f + index * 2f, 0f, 0f);
            try { fb.Z = LsFunctions.GetGroundHeightOrDefault(fb); } catch { }
            return fb;
        }

        private static void CleanupHitPed(int handle)
        {
            try
            {
                Ped p = Entity.FromHandle(handle) as Ped;
                if (p == null || !p.Exists()) return;
                // Dead peds are left alone so TickMemberDeathMemory can still find them and
                // register the death.
                if (p.IsDead) return;
                Ped player = null; try { player = LSL.player?.Character; } catch { }
                Vector3 myPos = p.Position;
                Vector3 runTo = myPos;
                if (player != null && player.Exists())
                {
                    Vector3 pp = player.Position;
                    // Points away from the player. When the ped is within 1 unit of the player it
                    // uses +X instead, then aims the run 70 units out.
                    Vector3 away = myPos - pp;
                    if (away.Length() < 1f) away = new Vector3(1f, 0f, 0f);
                    try { away.Normalize(); } catch { }
                    runTo = myPos + away * 70f;
                }
                try { p.Task.RunTo(runTo, true, -1); } catch { }
                try { p.MarkAsNoLongerNeeded(); } catch { }
            }
            catch { }
        }

        private static void TrackDeployedMember(int handle, OtbCrew.CrewMember member, RivalClique rival, string targetLabel)
        {
            try
            {
                if (handle == 0 || member == null || string.IsNullOrWhiteSpace(member.Fingerprint)) return;
                // Makes sure the member has a cached handle before any death post uses it.
                EnsureMemberIdentity(member.Fingerprint, member.Name, member.Role.ToString());
                // Replaces older entries with the same handle or fingerprint, so a member deployed
                // twice is watched only at the newest ped.
                _activeDeployedMembers.RemoveAll(x => x == null || x.Handle == handle || string.Equals(x.Fingerprint, member.Fingerprint, StringComparison.OrdinalIgnoreCase));
                _activeDeployedMembers.Add(new ActiveDeployedMember
                {
                    Handle = handle,
                    Fingerprint = member.Fingerprint,
                    Name = string.IsNullOrWhiteSpace(member.Name) ? "Homie" : member.Name,
                    RivalName = rival != null ? (rival.Name ?? "") : "",
                    TargetLabel = targetLabel ?? "",
                    SpawnedAt = SafeGameTime()
                });
            }
            catch { }
        }

        private static void TickMemberDeathMemory()
        {
            try
            {
                if (!IsFounded) return;
                EnsureAllMemberIdentities();

                // Walks a copy because entries are removed while iterating.
                var active = _activeDeployedMembers.ToList();
                foreach (var d in active)
                {
                    if (d == null) continue;
                    // 20 minutes is plenty for a hit and not endless stale memory.
                    if (SafeGameTime() - d.SpawnedAt > 1200000)
                    {
                        _activeDeployedMembers.Remove(d);
                        continue;
                    }
                    // A ped that can no longer be found drops its entry without registering a
                    // death.
                    var p = FindPedByHandle(d.Handle);
                    if (p == null)
                    {
                        _activeDeployedMembers.Remove(d);
                        continue;
                    }
                    bool dead = false;
                    try { dead = p.IsDead; } catch { }
                    if (!dead) continue;
                    // A dead deployed ped counts as the member's death, and the entry's rival and
                    // label become the fallbacks for blame.
                    RegisterMemberDeath(d.Fingerprint, d.Name, p, d.RivalName, d.TargetLabel);
                    _activeDeployedMembers.Remove(d);
                }

                // Second pass: catches crew members who died while the tracked
                // handle list was stale, but who still have LastSpawnedHandle.
                foreach (var m in OtbCrew.Members.ToList())
                {
                    if (m == null || string.IsNullOrWhiteSpace(m.Fingerprint)) continue;
                    if (_handledDeadMemberFps.Contains(m.Fingerprint)) continue;
                    // A LastSpawnedHandle of 0 means the member has no ped to check.
                    if (m.LastSpawnedHandle == 0) continue;
                    var p = FindPedByHandle(m.LastSpawnedHandle);
                    if (p == null) continue;
                    bool dead = false;
                    try { dead = p.IsDead; } catch { }
                    if (!dead) continue;
                    // This path has no rival hint, so blame comes from the killer's faction or
                    // from the current selection.
                    RegisterMemberDeath(m.Fingerprint, m.Name, p, "", "");
                }
            }
            catch { }
        }

        private static void RegisterMemberDeath(string fingerprint, string memberName, Ped body, string fallbackRivalName, string targetLabel)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fingerprint)) return;
                if (_handledDeadMemberFps.Contains(fingerprint)) return;
                // Marked as handled before any lookup, so even if no rival resolves below, this
                // fingerprint is never processed again.
                _handledDeadMemberFps.Add(fingerprint);

                var roster = FindCrewMember(fingerprint);
                // The current roster name wins over the deployment snapshot. A blank name falls
                // back to "Homie".
                if (roster != null && !string.IsNullOrWhiteSpace(roster.Name)) memberName = roster.Name;
                if (string.IsNullOrWhiteSpace(memberName)) memberName = "Homie";
                string handle = GetMemberHandle(fingerprint);
                if (string.IsNullOrWhiteSpace(handle)) handle = BuildMemberHandle(memberName);

                Ped killer = null;
                // Blame starts from the ped that killed the body. The killer's gang profile maps
                // to a rival, and his core-record name becomes KillerName.
                try { killer = LsFunctions.GetKiller(body); } catch { }
                RivalClique rival = null;
                string killerName = "";
                if (killer != null && killer.Exists())
                {
                    try { rival = PickRivalForNearbyOpp(killer); } catch { }
                    try
                    {
                        var rec = OtbCore.GetOrCreateRecord(killer);
                        if (rec != null && !string.IsNullOrWhiteSpace(rec.AssignedName)) killerName = rec.AssignedName;
                    }
                    catch { }
                }
                // Blame falls back to the deployment's rival and then to the selected or hottest
                // rival. With none, the method returns after marking the fingerprint handled.
                if (rival == null && !string.IsNullOrWhiteSpace(fallbackRivalName)) rival = FindRival(fallbackRivalName);
                if (rival == null) rival = PickSelectedOrHotRival();
                if (rival == null) return;
                if (string.IsNullOrWhiteSpace(killerName)) killerName = ShortRivalName(rival.Name) + " shooter";

                // An open debt for the same member is reused, so repeated registrations never
                // stack debts.
                var existing = _fallenDebts.FirstOrDefault(d => d != null && !d.Closed && string.Equals(d.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new FallenDebt
                    {
                        Id = "FD-" + SafeGameTime() + "-" + Math.Abs(fingerprint.GetHashCode()),
                        Fingerprint = fingerprint,
                        MemberName = memberName,
                        MemberHandle = handle,
                        RivalName = rival.Name ?? "",
                        RivalFaction = rival.ParentFaction ?? "",
                        KillerName = killerName,
                        CreatedAt = SafeGameTime(),
                        Closed = false,
                        ClosedAt = 0
                    };
                    // The Id is "FD-" plus the game time and the absolute value of the
                    // fingerprint's hash.
                    _fallenDebts.Add(existing);
                }

                // A homie dying is serious gang heat.
                BumpGrudge(rival.Name, 8);
                // +8 grudge and +8 member heat against the rival, the largest single bumps in this
                // class.
                BumpMemberHeat(fingerprint, rival.Name, 8);

                // Remove the dead member from the active roster so the player cannot keep trying to ride a dead body.
                try { OtbCrew.Dismiss(fingerprint); } catch { }

                // The post comes from a random remaining member after the dead one has been
                // dismissed, or from the player if none remain.
                try { PostFallenMemberTweet(existing); } catch { }
                try { UI.Notify("~r~Homie killed:~s~ " + memberName + ". " + rival.Name + " owes blood. Shift+C then [H] to slide for him."); } catch { }
                try { OtbCrashTrail.Log("PlayerClique.memberKilled", "fp=" + fingerprint + " name=" + memberName + " rival=" + rival.Name + " killer=" + killerName + " target=" + targetLabel); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.memberKilled.ex", ex.Message); } catch { }
            }
        }

        private static FallenDebt ActiveFallenDebt()
        {
            try
            {
                // Skips closed debts and debts without a rival name, then takes the newest by
                // CreatedAt.
                return _fallenDebts
                    .Where(d => d != null && !d.Closed && !string.IsNullOrWhiteSpace(d.RivalName))
                    .OrderByDescending(d => d.CreatedAt)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        private static bool AcceptFallenGetBack(FallenDebt debt)
        {
            try
            {
                if (debt == null || debt.Closed) return false;
                // The rival falls back from the debt's stored name, to the hottest clique of its
                // faction, to the selected or hottest rival, so a renamed roster entry still
                // yields a target.
                var rival = FindRival(debt.RivalName) ?? FindHottestRivalForFaction(debt.RivalFaction) ?? PickSelectedOrHotRival();
                if (rival == null) return false;

                EnsureAllMemberIdentities();
                try { OtbCrew.RideWithPlayer(); } catch { }
                // +2 grudge when the get-back is accepted, before the +5 and +6 paid when the
                // target falls.
                BumpGrudge(rival.Name, 2);

                // Set before spawning. SpawnNamedRivalTarget clears the previous target but leaves
                // this id, which ResolveCalloutTargetKilled later reads.
                _activeGetBackDebtId = debt.Id ?? "";
                string killerName = string.IsNullOrWhiteSpace(debt.KillerName) ? ("killer of " + debt.MemberName) : debt.KillerName;
                // Neither the killer's name nor its fallbacks contain "target", so the marked name
                // shows as given. The tag title is "GET BACK: " plus the member's first name.
                var target = SpawnNamedRivalTarget(
                    rival,
                    killerName,
                    "GET BACK: " + ShortMemberName(debt.MemberName),
                    true,
                    System.Drawing.Color.FromArgb(255, 255, 45, 70));
                if (target == null)
                {
                    // A failed spawn clears the id, so a later plain callout kill is not mistaken
                    // for this get-back.
                    _activeGetBackDebtId = "";
                    return false;
                }

                try { PostGetBackEnRouteTweet(debt, rival); } catch { }
                try { UI.Notify("~r~Get-back active:~s~ " + killerName + " marked for " + debt.MemberName + "."); } catch { }
                try { OtbCrashTrail.Log("PlayerClique.getBack.accept", "debt=" + debt.Id + " rival=" + rival.Name + " member=" + debt.MemberName); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.getBack.accept.ex", ex.Message); } catch { }
                return false;
            }
        }

        private static void ResolveFallenGetBack(FallenDebt debt, RivalClique rival)
        {
            try
            {
                if (debt == null || debt.Closed) return;
                // Closed before any reward is paid, so a repeated call returns at the check above.
                debt.Closed = true;
                debt.ClosedAt = SafeGameTime();
                _activeGetBackDebtId = "";
                if (rival != null)
                {
                    // +6 grudge on top of the +5 from the kill, and +12 fame. Without a rival,
                    // only +10 fame is paid.
                    BumpGrudge(rival.Name, 6);
                    BumpFame(12, "get back for " + debt.MemberName + " on " + rival.Name);
                }
                else BumpFame(10, "get back for " + debt.MemberName);

                try { PostGetBackClosedTweet(debt, rival); } catch { }
                try { UI.Notify("~g~Get-back complete:~s~ you slid for " + debt.MemberName + "."); } catch { }
                try { OtbCrashTrail.Log("PlayerClique.getBack.closed", "debt=" + debt.Id + " rival=" + (rival != null ? rival.Name : debt.RivalName)); } catch { }
            }
            catch { }
        }

        private static FallenDebt FindDebt(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id)) return null;
                // Id match ignores case. A blank id, the usual state when no get-back is active,
                // finds nothing.
                return _fallenDebts.FirstOrDefault(d => d != null && string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        private static void PostFallenMemberTweet(FallenDebt debt)
        {
            try
            {
                if (debt == null) return;
                string fromHandle = "";
                string fromName = "You";
                try
                {
                    // Posts as a random current member using the cached or a freshly built handle,
                    // or as the player when the roster is empty.
                    var m = PickCrewMember();
                    if (m != null)
                    {
                        fromHandle = GetMemberHandle(m.Fingerprint);
                        if (string.IsNullOrWhiteSpace(fromHandle)) fromHandle = BuildMemberHandle(m.Name);
                        fromName = fromHandle.TrimStart('@');
                    }
                }
                catch { }
                if (string.IsNullOrWhiteSpace(fromHandle))
                {
                    fromHandle = OtbTwitterFeed.PlayerHandle ?? "@you";
                    fromName = "You";
                }
                string who = ShortMemberName(debt.MemberName);
                string rname = string.IsNullOrWhiteSpace(debt.RivalName) ? "the opps" : debt.RivalName;
                string[] bodies = {
                    "RIP " + who + ". " + rname + " know what they did. get-back mandatory.",
                    "lost " + who + " behind this street shit. ain't no peace with " + rname + ".",
                    who + " went out solid. we ain't typing too much. " + rname + " got a debt."
                };
                // Seeded by game time plus the name's hash to pick one of three lines.
                var rnd = new System.Random(SafeGameTime() + who.GetHashCode());
                string text = bodies[rnd.Next(bodies.Length)];
                // The author kind and the two flags switch on whether the player is the author,
                // and the post carries the rival faction and the dead member's fingerprint.
                try { OtbTwitterFeed.Post(fromHandle, fromName, text, fromName == "You" ? "Player" : "GangYN", debt.RivalFaction ?? "", "", fromName != "You", fromName == "You", debt.Fingerprint ?? "", null, false, false); }
                catch { }
            }
            catch { }
        }

        private static void PostGetBackEnRouteTweet(FallenDebt debt, RivalClique rival)
        {
            try
            {
                string me = OtbTwitterFeed.PlayerHandle ?? "@you";
                string who = ShortMemberName(debt.MemberName);
                string rname = rival != null ? rival.Name : debt.RivalName;
                string selfBody = "we found who did " + who + ". " + CliqueName + " sliding for bro.";
                try { OtbTwitterFeed.Post(me, "You", selfBody, "Player", "", "", false, true, "", null, false, false); }
                catch { }
                // The rival-side handle is the slugged rival name plus "_watch", so "Rancho Vagos
                // — Calle 17" gives "@rancho_vagos__calle_17_watch".
                string rh = "@" + SlugHandle(rname) + "_watch";
                string rivalBody = "heard " + CliqueName + " lookin for get-back. " + rname + " still outside.";
                try { OtbTwitterFeed.Post(rh, rname, rivalBody, "GangYN", rival != null ? rival.ParentFaction : debt.RivalFaction, "", true, false, "", null, false, false); }
                catch { }
            }
            catch { }
        }

        private static void PostGetBackClosedTweet(FallenDebt debt, RivalClique rival)
        {
            try
            {
                string me = OtbTwitterFeed.PlayerHandle ?? "@you";
                string who = ShortMemberName(debt.MemberName);
                string rname = rival != null ? rival.Name : debt.RivalName;
                string[] bodies = {
                    "slid for " + who + ". get-back complete. " + CliqueName + " don't forget.",
                    "got my get back for " + who + ". " + rname + " felt that.",
                    "for " + who + ". every time. " + CliqueName + " stood on business.",
                    "they thought " + who + " was just a headline. nah. we answered."
                };
                // Seeded like the fallen-member post plus 31, so the two picks do not move in
                // step.
                var rnd = new System.Random(SafeGameTime() + who.GetHashCode() + 31);
                string text = bodies[rnd.Next(bodies.Length)];
                try { OtbTwitterFeed.Post(me, "You", text, "Player", "", "", false, true, "", null, false, false); } catch { }
            }
            catch { }
        }

        private static Ped FindPedByHandle(int handle)
        {
            try
            {
                if (handle == 0) return null;
                // Tries the direct handle lookup first. The full world scan is a slower fallback
                // for when that lookup does not give a live ped.
                Ped p = Entity.FromHandle(handle) as Ped;
                if (p != null && p.Exists()) return p;
            }
            catch { }
            try
            {
                Ped[] peds = World.GetAllPeds();
                if (peds == null) return null;
                foreach (var x in peds)
                {
                    if (x == null) continue;
                    try { if (x.Exists() && x.Handle == handle) return x; } catch { }
                }
            }
            catch { }
            return null;
        }

        private static int SafeGameTime()
        {
            // Falls back to the system tick count if the game timer cannot be read.
            try { return Game.GameTime; } catch { return Environment.TickCount; }
        }

        private static string ShortMemberName(string name)
        {
            try
            {
                // Returns the first word, so "Trell Jackson" gives "Trell". A blank name gives
                // "bro".
                if (string.IsNullOrWhiteSpace(name)) return "bro";
                string s = name.Trim();
                int sp = s.IndexOf(' ');
                if (sp > 0) s = s.Substring(0, sp);
                return string.IsNullOrWhiteSpace(s) ? "bro" : s;
            }
            catch { return "bro"; }
        }

        private static string SlugHandle(string s)
        {
            try
            {
                // Lowercases, keeps letters and digits, turns spaces, underscores and hyphens into
                // "_", drops everything else, then trims "_" from both ends. "Rancho Vagos — Calle
                // 17" gives "rancho_vagos__calle_17".
                if (string.IsNullOrWhiteSpace(s)) return "opp_artist";
                var sb = new System.Text.StringBuilder();
                foreach (char c in s.ToLowerInvariant())
                {
                    if (char.IsLetterOrDigit(c)) sb.Append(c);
                    else if (c == ' ' || c == '_' || c == '-') sb.Append('_');
                }
                string r = sb.ToString().Trim('_');
                return string.IsNullOrWhiteSpace(r) ? "opp_artist" : r;
            }
            catch { return "opp_artist"; }
        }

        private static string ShortRivalName(string full)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(full)) return "rival";
                var s = full.Trim();
                // Cuts at the em dash first, then at an ASCII hyphen. "Lost MC — Stab City
                // Chapter" gives "Lost MC". A dash at index 0 leaves the name whole.
                int dash = s.IndexOf('—');
                if (dash < 0) dash = s.IndexOf('-');
                if (dash > 0) s = s.Substring(0, dash).Trim();
                return string.IsNullOrWhiteSpace(s) ? full.Trim() : s;
            }
            catch { return full ?? "rival"; }
        }

        /// <summary>V59.6 — rate-limit + beat-fire the unprompted
        /// member tweet beat and the homie callout. Ambient: once per
        /// ~7 min, ~35% chance. Callout: once per ~12 min, ~22% chance,
        /// 3-minute window to accept.</summary>
        private static void MaybeMemberSocialTick()
        {
            try
            {
                if (!IsFounded || OtbCrew.Count == 0) return;
                int now = 0; try { now = Game.GameTime; } catch { }
                // Skips until the game timer reads above zero.
                if (now <= 0) return;
                EnsureAllMemberIdentities();

                // Ambient member banter roughly every 7 min.
                if (now - _lastMemberAmbientTweetAt > 420000)
                {
                    // After the 7-minute gap, the 35% roll repeats on every tick and the stamp
                    // moves only on success, so a post usually follows within a few ticks rather
                    // than once per gap.
                    var rnd = new System.Random(now ^ CliqueFame);
                    if (rnd.Next(100) < 35)
                    {
                        var member = PickCrewMember();
                        var rival = PickSelectedOrHotRival();
                        if (member != null && rival != null)
                            PostMemberTweet(member, rival, "ambient");
                        // The stamp is set even when no member or rival was available, so that gap
                        // restarts anyway.
                        _lastMemberAmbientTweetAt = now;
                    }
                }

                // ~12 min between callouts: a random member asks the clique
                // for help with a rival.
                if (now - _lastMemberCalloutAt > 720000 && now > _activeCalloutUntil)
                {
                    // The seed is now + 77, separate from the ambient roll's seed. After a
                    // 12-minute gap it rolls 22% every tick until a callout opens.
                    var rnd = new System.Random(now + 77);
                    if (rnd.Next(100) < 22)
                    {
                        var member = PickCrewMember();
                        var rival = PickSelectedOrHotRival();
                        if (member != null && rival != null)
                        {
                            _activeCalloutMemberFp = member.Fingerprint ?? "";
                            _activeCalloutRivalName = rival.Name ?? "";
                            // Opens a 180000 ms window. The menu's callout line and the [H] key
                            // check against this deadline.
                            _activeCalloutUntil = now + 180000; // 3-min window to accept
                            _lastMemberCalloutAt = now;
                            // +1 heat for the calling member when the callout opens. Accepting
                            // adds 3 more and a target kill adds 4.
                            BumpMemberHeat(_activeCalloutMemberFp, rival.Name, 1);
                            PostMemberTweet(member, rival, "callout");
                            try { UI.Notify("~p~Homie callout:~s~ " + GetMemberHandle(member.Fingerprint) + " wants help with " + rival.Name + ". Shift+C then [H]."); } catch { }
                        }
                    }
                }
            }
            catch { }
        }

        private static void EnsureAllMemberIdentities()
        {
            try
            {
                // Passes each member's role name, so the roles Shooter, Lookout and Plug map
                // straight to archetypes.
                foreach (var m in OtbCrew.Members)
                {
                    if (m == null) continue;
                    EnsureMemberIdentity(m.Fingerprint, m.Name, m.Role.ToString());
                }
            }
            catch { }
        }

        private static RivalClique PickRivalForNearbyOpp(Ped p)
        {
            try
            {
                // The gang profile decides the faction. No profile or a blank name returns null,
                // and so does a faction matching the player's own umbrella, so allies never count
                // as opps.
                var gp = PremiumNightlife.GetGangProfile(p);
                if (gp == null || string.IsNullOrWhiteSpace(gp.Name)) return null;
                string own = "";
                try { own = OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
                if (!string.IsNullOrWhiteSpace(own) && FactionMatches(gp.Name, own)) return null;
                // Highest grudge wins. Ties keep roster order because OrderByDescending is a
                // stable sort.
                return Rivals.Where(r => r != null && FactionMatches(r.ParentFaction, gp.Name))
                            .OrderByDescending(r => GetGrudge(r.Name))
                            .FirstOrDefault();
            }
            catch { return null; }
        }

        private static RivalClique PickSelectedOrHotRival()
        {
            try
            {
                // The selected index wins whenever it is in range, which it is unless the roster
                // is empty. The grudge ranking is only a fallback.
                if (Rivals.Count > 0 && _selectedRivalIdx >= 0 && _selectedRivalIdx < Rivals.Count)
                    return Rivals[_selectedRivalIdx];
                return Rivals.OrderByDescending(r => GetGrudge(r.Name)).FirstOrDefault();
            }
            catch { return null; }
        }

        private static RivalClique FindRival(string name)
        {
            try
            {
                // Exact name match ignoring case. A null or unknown name gives null.
                return Rivals.FirstOrDefault(r => r != null && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        public static string RivalLabelForFaction(string parentFaction)
        {
            try
            {
                var r = FindHottestRivalForFaction(parentFaction);
                // Falls back to the raw faction text, or "rivals" when that is null.
                return r != null ? r.Name : (parentFaction ?? "rivals");
            }
            catch { return parentFaction ?? "rivals"; }
        }

        public static bool PrimeHuntBackForFaction(string parentFaction, bool setWaypoint)
        {
            try
            {
                var r = FindHottestRivalForFaction(parentFaction);
                if (r == null) return false;
                // Moves the menu selection to the hottest clique of the faction, so later
                // dispatches and default targets aim there.
                int idx = Rivals.ToList().FindIndex(x => x != null && string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) _selectedRivalIdx = idx;
                // +1 grudge each time, which can also keep this clique ahead in later
                // hottest-rival picks.
                BumpGrudge(r.Name, 1);
                if (setWaypoint)
                {
                    try
                    {
                        var rnd = new System.Random(Environment.TickCount ^ Game.GameTime ^ r.Name.GetHashCode());
                        // Ring index 7 puts the waypoint in the outer part of the hood, and the
                        // spot is recorded as recently used.
                        Vector3 spot = FindFreshRivalHoodPedSpot(r, 7, rnd);
                        if (spot != Vector3.Zero) Function.Call(Hash.SET_NEW_WAYPOINT, spot.X, spot.Y);
                    }
                    catch { }
                }
                try { OtbCrashTrail.Log("PlayerClique.primeHuntBack", "faction=" + parentFaction + " rival=" + r.Name + " waypoint=" + setWaypoint); } catch { }
                return true;
            }
            catch { return false; }
        }

        private static RivalClique FindHottestRivalForFaction(string parentFaction)
        {
            try
            {
                var all = Rivals.Where(r => r != null && FactionMatches(r.ParentFaction, parentFaction)).ToList();
                if (all.Count == 0) return null;
                // Highest grudge first, then name ascending on ties, so with no beef "Forum Drive
                // Ballas" sorts ahead of "Front Yard Ballas".
                return all.OrderByDescending(r => GetGrudge(r.Name)).ThenBy(r => r.Name ?? "").FirstOrDefault();
            }
            catch { return null; }
        }

        private static OtbCrew.CrewMember PickCrewMember()
        {
            try
            {
                var roster = OtbCrew.Members;
                var pool = roster == null ? null : roster.Where(m => m != null && !string.IsNullOrEmpty(m.Fingerprint)).ToList();
                if (pool == null || pool.Count == 0) return null;
                // Seeded by game time plus pool size, so two calls in the same tick with the same
                // pool return the same member.
                var rnd = new System.Random(Game.GameTime + pool.Count);
                return pool[rnd.Next(pool.Count)];
            }
            catch { return null; }
        }

        private static OtbCrew.CrewMember FindCrewMember(string fingerprint)
        {
            try
            {
                if (string.IsNullOrEmpty(fingerprint)) return null;
                foreach (var m in OtbCrew.Members)
                    if (m != null && string.Equals(m.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)) return m;
            }
            catch { }
            return null;
        }

        private static string MemberHeatKey(string fp, string rivalName)
        {
            // Gives keys such as "fp|Rancho Vagos — Calle 17". The same string is saved in the B
            // elements.
            return fp + "|" + rivalName;
        }

        private static void BumpMemberHeat(string fp, string rivalName, int delta)
        {
            try
            {
                if (string.IsNullOrEmpty(fp) || string.IsNullOrEmpty(rivalName)) return;
                string k = MemberHeatKey(fp, rivalName);
                _memberOppHeat.TryGetValue(k, out var cur);
                // Clamped to 0 to 100. Heat 98 plus 8 stays at 100, and a missing key starts from
                // 0.
                _memberOppHeat[k] = Math.Max(0, Math.Min(100, cur + delta));
            }
            catch { }
        }

        /// <summary>Posts a single tweet from a clique member, using the
        /// member's handle. Cooldown is per-member (120s).</summary>
        private static void PostMemberTweet(OtbCrew.CrewMember m, RivalClique rival, string kind)
        {
            try
            {
                if (m == null || rival == null) return;
                // Caches the member's handle and archetype first, so the handle below is normally
                // non-empty.
                EnsureMemberIdentity(m.Fingerprint, m.Name, m.Role.ToString());

                int now = 0; try { now = Game.GameTime; } catch { }
                _memberLastTweetAt.TryGetValue(m.Fingerprint ?? "", out int prev);
                // A missing stamp reads as 0, so while the game timer is under 120000 ms no member
                // can post. Once past it, each member posts at most once per 120000 ms.
                if (now > 0 && now - prev < 120000) return;
                // The stamp is written before the text is chosen, so it counts even if the post
                // call fails.
                _memberLastTweetAt[m.Fingerprint ?? ""] = now;

                string handle = GetMemberHandle(m.Fingerprint);
                if (string.IsNullOrEmpty(handle))
                    handle = BuildMemberHandle(m.Name);

                string body;
                // Seeded by the game time plus the handle's hash, so members posting in the same
                // tick get different lines.
                var rnd = new System.Random(now + handle.GetHashCode());

                // Picks a line set by kind. Any kind other than callout, accept, engage or ride,
                // including "ambient", uses the last set.
                if (kind == "callout")
                {
                    // Clique member pinging the clique — someone's beefin.
                    string[] bodies = {
                        rival.Name + " outside talkin spicy. who ridin?",
                        "seen " + rival.Name + " movin loose. pull up if we on that.",
                        "need backup on " + rival.Name + ". ain't lettin this one slide."
                    };
                    body = bodies[rnd.Next(bodies.Length)];
                }
                else if (kind == "accept")
                {
                    string[] bodies = {
                        "we en route. " + CliqueName + " ain't duckin " + rival.Name + ".",
                        "got the call answered. everybody buckle in.",
                        "say less. " + rival.Name + " know what time it is."
                    };
                    body = bodies[rnd.Next(bodies.Length)];
                }
                else if (kind == "engage")
                {
                    string[] bodies = {
                        "ran into " + rival.Name + " in traffic. pressure got applied.",
                        rival.Name + " got caught lackin around us.",
                        CliqueName + " outside. tell " + rival.Name + " tighten up."
                    };
                    body = bodies[rnd.Next(bodies.Length)];
                }
                else if (kind == "ride")
                {
                    string[] bodies = {
                        "ridin with " + CliqueName + ". phones down, eyes open.",
                        "in the car with the team. city feel different tonight.",
                        "when " + CliqueName + " calls, we move."
                    };
                    body = bodies[rnd.Next(bodies.Length)];
                }
                else
                {
                    string[] bodies = {
                        rival.Name + " been quiet all day.",
                        "if it's up with " + rival.Name + ", it's stuck.",
                        "heard " + rival.Name + " still talkin. tell em we in traffic.",
                        CliqueName + " outside. opps know the route."
                    };
                    body = bodies[rnd.Next(bodies.Length)];
                }

                // Tagged with the rival's faction and the member's fingerprint.
                try { OtbTwitterFeed.Post(handle, handle.TrimStart('@'), body, "GangYN", rival.ParentFaction, "", true, false, m.Fingerprint ?? "", null, false, false); }
                catch { }
            }
            catch { }
        }

        // ==================== CLIQUE-AWARE CREW HIT ====================

        /// <summary>Called from the menu's "dispatch crew" key. Spawns named
        /// rival defenders in the rival's hood plus up to 4 of the player's
        /// actual clique members (from the crew roster), weapons drawn, set
        /// to fight the first defender. Fame and grudges bump on each
        /// dispatch.</summary>
        public static bool SendCrewOnHit(string targetCliqueName)
        {
            try
            {
                if (!IsFounded) { try { UI.Notify("~r~Found a clique first.~s~"); } catch { } return false; }
                if (OtbCrew.Count == 0)
                {
                    try { UI.Notify("~r~Empty roster.~s~ Recruit homies first."); } catch { }
                    return false;
                }

                // Exact full-name match ignoring case. A short label such as "Rancho Vagos" does
                // not resolve.
                var rival = Rivals.FirstOrDefault(r => string.Equals(r.Name, targetCliqueName, StringComparison.OrdinalIgnoreCase));
                if (rival == null) { try { UI.Notify("~r~Unknown rival clique.~s~"); } catch { } return false; }

                // Spawns the defenders and the crew. Zero crew spawned aborts before any grudge or
                // fame change.
                int sent = SpawnCliqueCrewAt(rival);
                if (sent == 0)
                {
                    try { UI.Notify("~r~Couldn't dispatch — try another spot.~s~"); } catch { }
                    return false;
                }

                // +4 grudge, +8 fame through OnDispatchDelivered, and +3 heat for every roster
                // member.
                BumpGrudge(rival.Name, 4);
                OnDispatchDelivered(rival.Name, 0);
                // V59.6 — every roster member gets a heat bump
                // against the targeted rival, and a random member tweets
                // about the hit.
                foreach (var m in OtbCrew.Members)
                {
                    if (m == null) continue;
                    EnsureMemberIdentity(m.Fingerprint, m.Name, m.Role.ToString());
                    BumpMemberHeat(m.Fingerprint, rival.Name, 3);
                }
                // The random pick goes straight in. PostMemberTweet ignores a null member.
                try { PostMemberTweet(PickCrewMember(), rival, "engage"); } catch { }

                // Player tweet plus a rival-side reply.
                try
                {
                    string fromHandle = OtbTwitterFeed.PlayerHandle ?? "@you";
                    string playerText = CliqueName + " on " + rival.Name + " right NOW. drop the location niggas.";
                    try { OtbTwitterFeed.Post(fromHandle, "You", playerText, "Player", "", "", false, true, "", null, false, false); }
                    catch { }
                    // Rival-side caller.
                    string rh = "@" + rival.Name.ToLowerInvariant().Replace(" ", "_").Replace("—", "").Replace("--", "");
                    string rText = "y'all really sent the crew? we waitin. " + CliqueName + " gettin smoked.";
                    try { OtbTwitterFeed.Post(rh, rival.Name, rText, "GangYN", rival.ParentFaction, "", true, false, "", null, false, false); }
                    catch { }
                }
                catch { }

                try { UI.Notify("~r~" + CliqueName + " on " + rival.Name + "~s~ — " + sent + " homies sliding."); } catch { }
                try { OtbCrashTrail.Log("PlayerClique.sendHit", "target=" + rival.Name + " sent=" + sent); } catch { }
                return true;
            }
            catch { return false; }
        }

        private static int SpawnCliqueCrewAt(RivalClique rival)
        {
            try
            {
                var rnd = new System.Random();

                // Named rival defenders at fresh hood spots first.
                int rivalCount = 3 + rnd.Next(3);
                // Defenders spawn first, 3 to 5 of them from 3 + Next(3), so the crew has someone
                // to fight. Their handles are collected in spawn order.
                List<int> rivalHandlesForCombat = new List<int>();
                for (int i = 0; i < rivalCount; i++)
                {
                    string mdl = rival.PedModels[rnd.Next(rival.PedModels.Length)];
                    Vector3 sp = FindFreshRivalHoodPedSpot(rival, i, rnd);
                    Ped p = SpawnPed(mdl, sp);
                    if (p != null)
                    {
                        // The first defender is minted as "target" and the rest as "defender". The
                        // nickname sets both the core-record name and the red tag.
                        var ident = CreateRivalTargetIdentity(rival, i == 0 ? "target" : "defender");
                        string displayName = DisplayNameForRivalIdentity(ident, rival, i == 0 ? "target" : "defender");
                        try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, 453432689, 200, false, true); }
                        catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false); }
                        catch { }
                        try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); }
                        catch { }
                        try { OtbFactionGrudges.MarkAsGangPed(p, rival.ParentFaction); } catch { }
                        try
                        {
                            var rec = OtbCore.GetOrCreateRecord(p);
                            if (rec != null)
                            {
                                rec.AssignedName = displayName;
                                rec.SoulArchetype = "GangYN";
                            }
                        }
                        catch { }
                        try { OtbWorldNameTags.Register(p, i == 0 ? "TARGET" : "DEFENDER", displayName, System.Drawing.Color.FromArgb(255, 255, 45, 70), 600000); } catch { }
                        try { OtbCore.NoteKeyEvent(p, "Named rival defender " + displayName + " from " + rival.Name + "."); } catch { }
                        rivalHandlesForCombat.Add(p.Handle);
                    }
                }

                int sent = 0;
                // Members spawn 12 units from the anchor at 0, 90, 180 and 270 degrees by index,
                // at the anchor's height without ground snapping.
                int max = Math.Min(OtbCrew.Members.Count, 4);
                for (int i = 0; i < max; i++)
                {
                    var member = OtbCrew.Members[i];
                    if (member == null || string.IsNullOrEmpty(member.ModelName)) continue;
                    var spawnPos = new Vector3(
                        rival.HoodAnchor.X + (float)(Math.Cos(i * Math.PI / 2) * 12.0),
                        rival.HoodAnchor.Y + (float)(Math.Sin(i * Math.PI / 2) * 12.0),
                        rival.HoodAnchor.Z
                    );
                    Ped p = SpawnPed(member.ModelName, spawnPos);
                    if (p != null)
                    {
                        try { p.IsPersistent = true; } catch { }
                        try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, 736523883, 250, false, true); }
                        catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false); }
                        catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, false); }
                        catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, 2); }
                        catch { }
                        try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); }
                        catch { }
                        // Every member is sent at the first defender that spawned. With no
                        // defenders, members spawn with no fight order.
                        if (rivalHandlesForCombat.Count > 0)
                        {
                            var first = Entity.FromHandle(rivalHandlesForCombat[0]) as Ped;
                            if (first != null)
                            {
                                try { p.Task.FightAgainst(first, -1); }
                                catch { }
                            }
                        }
                        // Tracked with the rival name as the label, so a death here opens a debt
                        // against this clique.
                        TrackDeployedMember(p.Handle, member, rival, rival.Name);
                        sent++;
                    }
                }

                try
                {
                    // Red map marker at a fresh spot using ring index 9, named for the rival.
                    var garage = World.CreateBlip(FindFreshRivalHoodPedSpot(rival, 9, rnd));
                    if (garage != null)
                    {
                        garage.Sprite = BlipSprite.Rampage;
                        garage.Color = BlipColor.Red;
                        garage.Name = "Slide on " + rival.Name;
                        garage.Scale = 1f;
                    }
                }
                catch { }

                // Counts only crew members spawned. Defenders are not included.
                return sent;
            }
            catch { return 0; }
        }

        /// <summary>Spawn a ped by model name in the world. Returns null
        /// on load failure.</summary>
        private static Ped SpawnPed(string modelName, Vector3 pos)
        {
            try
            {
                Model m = new Model(modelName);
                m.Request(1000);
                int tries = 0;
                // The load polls up to 40 times with 20 ms waits, blocking the script, and returns
                // null if the model never loads.
                while (!m.IsLoaded && tries < 40) { Script.Wait(20); tries++; }
                if (!m.IsLoaded) return null;
                Ped p = World.CreatePed(m, pos, 0f);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                return p;
            }
            catch { return null; }
        }

        // ==================== BEEF / GRUDGE TRACKING ====================

        public static int GetGrudge(string cliqueName)
        {
            if (string.IsNullOrEmpty(cliqueName)) return 0;
            // An unknown or empty name reads as 0 grudge.
            return _cliqueGrudges.TryGetValue(cliqueName, out int v) ? v : 0;
        }

        public static void BumpGrudge(string cliqueName, int delta)
        {
            if (string.IsNullOrEmpty(cliqueName)) return;
            try
            {
                _cliqueGrudges.TryGetValue(cliqueName, out int cur);
                // Floored at zero with no upper cap. A missing entry starts from 0.
                _cliqueGrudges[cliqueName] = Math.Max(0, cur + delta);
            }
            catch { }
        }

        /// <summary>V59.9 — called when the player kills (or orders a kill
        /// for) a rival-faction ped. Maps the faction to a specific rival
        /// clique in our roster and bumps clique grudge, member heat and
        /// clique fame.</summary>
        public static void NoteRivalKill(string parentFaction, string victimName, Ped victim, bool orderedHit)
        {
            try
            {
                if (!IsFounded) return;
                if (string.IsNullOrWhiteSpace(parentFaction)) return;
                // Picks the clique of that faction whose hood anchor is nearest the victim, or the
                // first roster match when the victim has no position.
                var rival = PickRivalForFaction(parentFaction, victim);
                if (rival == null) return;
                int before = GetGrudge(rival.Name);
                // Ordered hits weigh more: +5 grudge and fame against +3, and +4 heat for a random
                // member against +2.
                int delta = orderedHit ? 5 : 3;
                // Matches the victim name against nicknames, so a victim known only by a full name
                // stays alive in the list.
                MarkRivalIdentityDead(victimName);
                BumpGrudge(rival.Name, delta);
                BumpFame(orderedHit ? 5 : 3, orderedHit ? ("ordered hit on " + rival.Name) : ("rival kill " + rival.Name));
                int after = GetGrudge(rival.Name);
                // A random member of the clique tells the world about it.
                try
                {
                    var killer = PickCrewMember();
                    if (killer != null)
                    {
                        BumpMemberHeat(killer.Fingerprint, rival.Name, orderedHit ? 4 : 2);
                        PostMemberTweet(killer, rival, orderedHit ? "engage" : "ambient");
                    }
                }
                catch { }
                try { UI.Notify("~r~Beef meter:~s~ " + CliqueName + " vs " + rival.Name + " +" + delta + " (" + after + ")."); }
                catch { }
                try { OtbCrashTrail.Log("PlayerClique.rivalKill", "faction=" + parentFaction + " rival=" + rival.Name + " before=" + before + " after=" + after + " ordered=" + orderedHit + " victim=" + victimName); }
                catch { }
            }
            catch { }
        }

        // ==================== EXPORT FOR OTHER SYSTEMS ====================

        /// <summary>Other systems read this to enrich their output
        /// when the player has a founded clique. Returns an empty
        /// string when not founded.</summary>
        public static string BuildContextSection(Ped target)
        {
            try
            {
                if (!IsFounded) return "";
                var sb = new System.Text.StringBuilder();

                string privateSetLabel = "";
                string primaryFactionLabel = "";
                try { privateSetLabel = OtbPlayerGang.PlayerSetName ?? ""; } catch { }
                try { primaryFactionLabel = OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
                // The display label prefers the private set name. The matching label prefers the
                // umbrella faction and falls back to the set name.
                string setLabel = !string.IsNullOrWhiteSpace(privateSetLabel) ? privateSetLabel : primaryFactionLabel;
                string actualSetLabel = !string.IsNullOrWhiteSpace(primaryFactionLabel) ? primaryFactionLabel : setLabel;
                if (string.IsNullOrWhiteSpace(setLabel)) setLabel = "their own set";

                sb.AppendLine();
                sb.AppendLine("=== PLAYER CLIQUE / STREET REPUTATION ===");
                sb.AppendLine("- The player's clique is " + CliqueName + ", out of " + setLabel + ".");
                sb.AppendLine("- Clique fame: " + CliqueFame + " (" + FameLabel(CliqueFame) + "). People in the street may know the name even if they have not met the player.");

                // Active beef board across rivals
                var topBeefs = _cliqueGrudges
                    .Where(kv => kv.Value > 0)
                    .OrderByDescending(kv => kv.Value)
                    .Take(5)
                    .ToList();
                // The top five positive grudges, highest first, each printed on its own line.
                if (topBeefs.Count > 0)
                {
                    sb.AppendLine("- Active beef board:");
                    foreach (var kv in topBeefs)
                    {
                        sb.AppendLine("    * " + CliqueName + " vs " + kv.Key + ": heat " + kv.Value + "/100.");
                    }
                }

                // Per-NPC override: if their faction is a rival we have
                // beef with, tell them about the beef; if it is the
                // player's own set, tell them they recognize the clique.
                try
                {
                    var gp = PremiumNightlife.GetGangProfile(target);
                    if (gp != null && !string.IsNullOrEmpty(gp.Name))
                    {
                        // For the NPC being spoken to, a beef line appears when their faction maps
                        // to a rival with grudge above zero, and a recognition line when it
                        // matches the player's own set. Both can appear.
                        var match = PickRivalForFaction(gp.Name, target);
                        if (match != null)
                        {
                            int beefWith = GetGrudge(match.Name);
                            if (beefWith > 0)
                            {
                                sb.AppendLine("- YOU know " + CliqueName + " has active beef with your side through " + match.Name + " (heat " + beefWith + "). Treat that as current street politics.");
                            }
                        }
                        if (FactionMatches(gp.Name, actualSetLabel))
                        {
                            sb.AppendLine("- YOU recognize " + CliqueName + " as the player's clique under your broader set. Talk like you know the work they have been putting in.");
                        }
                    }
                }
                catch { }

                sb.AppendLine("- If the player asks about " + CliqueName + ", answer like the name exists in Los Santos. Do not act confused unless fame is very low; even then you can say you heard the name starting to buzz.");

                return sb.ToString();
            }
            catch { return ""; }
        }

        private static RivalClique PickRivalForFaction(string parentFaction, Ped victim)
        {
            try
            {
                var matches = Rivals.Where(r => r != null && FactionMatches(r.ParentFaction, parentFaction)).ToList();
                if (matches.Count == 0) return null;
                // If victim is near a specific rival hood anchor, prefer that one.
                Vector3 pos = Vector3.Zero;
                try { if (victim != null && victim.Exists()) pos = victim.Position; } catch { }
                // Without a live victim position, the first roster match is returned.
                if (pos != Vector3.Zero)
                {
                    // The nearest hood anchor wins, so a Ballas victim near (85, -1958) maps to
                    // the Front Yard clique.
                    return matches
                        .OrderBy(r => {
                            try { return r.HoodAnchor.DistanceTo(pos); }
                            catch { return float.MaxValue; }
                        })
                        .FirstOrDefault();
                }
                return matches[0];
            }
            catch { return null; }
        }

        private static bool FactionMatches(string a, string b)
        {
            string na = NormalizeFaction(a);
            string nb = NormalizeFaction(b);
            if (string.IsNullOrEmpty(na) || string.IsNullOrEmpty(nb)) return false;
            if (na == nb) return true;
            // Substring match in either direction: "Families" and "Grove Street Families"
            // normalize to "families" and "grove street families", and so they match.
            return na.Contains(nb) || nb.Contains(na);
        }

        private static string NormalizeFaction(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            string x = s.ToLowerInvariant().Trim();
            // Removes every "the " and every dot, turns hyphens into spaces, then maps long names
            // to short forms. "The Lost MC" becomes "lost mc" and then "lost".
            x = x.Replace("the ", "").Replace(".", "").Replace("-", " ");
            x = x.Replace("marabunta grande", "marabunta");
            x = x.Replace("lost mc", "lost");
            x = x.Replace("los santos vagos", "vagos");
            return x.Trim();
        }

        private static string FameLabel(int fame)
        {
            // Tiers at 25, 50, 100, 250 and 500, so 120 reads "known active set". The menu header
            // uses the same cut points with its own wording.
            if (fame >= 500) return "citywide legend";
            if (fame >= 250) return "feared";
            if (fame >= 100) return "known active set";
            if (fame >= 50)  return "respected";
            if (fame >= 25)  return "buzzing";
            return "new name";
        }

        // ==================== PER-FRAME MENU ====================

        public static bool IsMenuOpen => _menuOpen;

        public static void PumpEveryFrame()
        {
            // Draws only while open. Control suppression runs again here so the panel keeps the
            // controls every frame, not just on script ticks.
            if (!Enabled) return;
            if (!_menuOpen) return;
            try
            {
                SuppressMenuControls();
                DrawMenu();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.pump.ex", ex.Message); } catch { }
            }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                bool shiftHeld = false, cHeld = false;
                try { shiftHeld = Game.IsKeyPressed(Keys.ShiftKey); } catch { }
                try { cHeld = Game.IsKeyPressed(Keys.C); } catch { }
                bool combo = shiftHeld && cHeld;
                // Toggles only on the tick the Shift+C combo becomes held, so holding it does not
                // flicker the menu.
                if (combo && !_shiftCHeldLast) _menuOpen = !_menuOpen;
                _shiftCHeldLast = combo;

                // V59.6 — member ambient tweets and homie callouts.
                try { MaybeMemberSocialTick(); } catch { }

                // V59.8 — fallen-member memory + live callout target.
                // Runs before the modal menu logic because fallen members
                // have their own living debt until paid.
                try { TickMemberDeathMemory(); } catch { }
                // Social beats, death tracking and target upkeep run every tick whether or not the
                // menu is open. Everything below needs the menu.
                try { TickCalloutTarget(); } catch { }

                if (!_menuOpen) return;

                // Esc closes the modal so the HUD doesn't sit stuck on
                // screen if the player needs the keyboard.
                try { if (Game.IsKeyPressed(Keys.Escape)) { _menuOpen = false; return; } }
                catch { }

                // Suppress combat action controls while the menu is open.
                try
                {
                    // Raw control indices disabled on group 0 in addition to the shared list in
                    // SuppressMenuControls.
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 140, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 141, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 263, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 75, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 86, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 51, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 52, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 23, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 33, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 32, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 34, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 35, true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 45, true);
                }
                catch { }
                SuppressMenuControls();

                // Menu key handlers.
                bool nHeld = false;
                // Letter keys count only without Shift, so pressing Shift+C to toggle the menu
                // never also fires [C].
                try { nHeld = Game.IsKeyPressed(Keys.N) && !shiftHeld; }
                catch { }
                bool rHeld = false;
                try { rHeld = Game.IsKeyPressed(Keys.R) && !shiftHeld; }
                catch { }
                bool dHeld = false;
                try { dHeld = Game.IsKeyPressed(Keys.D) && !shiftHeld; }
                catch { }
                bool cKey = false;
                try { cKey = Game.IsKeyPressed(Keys.C) && !shiftHeld; }
                catch { }
                bool xKey = false;
                try { xKey = Game.IsKeyPressed(Keys.X) && !shiftHeld; }
                catch { }
                bool hKey = false;
                try { hKey = Game.IsKeyPressed(Keys.H) && !shiftHeld; }
                catch { }
                bool tKey = false;
                try { tKey = Game.IsKeyPressed(Keys.T) && !shiftHeld; }
                catch { }
                bool lKey = false;
                try { lKey = Game.IsKeyPressed(Keys.L) && !shiftHeld; }
                catch { }
                bool bKey = false;
                try { bKey = Game.IsKeyPressed(Keys.B) && !shiftHeld; }
                catch { }
                // [N] does anything only before founding.
                if (nHeld && !_nKeyHeldLast && !IsFounded) FoundWithUserInput();
                if (rHeld && !_rKeyHeldLast) TryRecruitNearestGangPed();
                if (cKey && !_cKeyHeldLast) SummonMembersRide();
                if (xKey && !_xKeyHeldLast) CommandMembersAttackNearbyOpps();
                if (hKey && !_hKeyHeldLast) AcceptMemberCallout();
                // Dispatch goes to the selected rival index, checked against the roster size.
                if (dHeld && !_dKeyHeldLast && IsFounded && Rivals.Count > 0 && _selectedRivalIdx < Rivals.Count)
                    SendCrewOnHit(Rivals[_selectedRivalIdx].Name);
                if (tKey && !_tKeyHeldLast) OtbDissTracks.FirePlayerDissAtSelectedRival();
                if (lKey && !_lKeyHeldLast) OtbDissTracks.LocateLastOppRapper();
                if (bKey && !_bKeyHeldLast) OtbDissTracks.MarkAimedNpcForCliqueHit();
                // Last states are stored after the handlers run, so each press triggers once.
                _nKeyHeldLast = nHeld;
                _rKeyHeldLast = rHeld;
                _dKeyHeldLast = dHeld;
                _cKeyHeldLast = cHeld;
                _xKeyHeldLast = xKey;
                _hKeyHeldLast = hKey;
                _tKeyHeldLast = tKey;
                _lKeyHeldLast = lKey;
                _bKeyHeldLast = bKey;
                // 1-9 keys to pick which rival the dispatch targets.
                for (int i = 0; i < Math.Min(9, Rivals.Count); i++)
                {
                    // '1' + i gives character codes 49 to 57, which equal Keys.D1 to Keys.D9, the
                    // top-row digits.
                    Keys k = (Keys)(int)('1' + i);
                    bool held = false;
                    try { held = Game.IsKeyPressed(k); }
                    catch { }
                    if (held && !_numKeyHeld[i]) _selectedRivalIdx = i;
                    _numKeyHeld[i] = held;
                }

                // Also drawn from PumpEveryFrame, so the panel appears on both the tick and the
                // frame paths.
                DrawMenu();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PlayerClique.tick.ex", ex.Message); } catch { }
            }
        }

        // FoundWithUserInput drives the standard GTA V on-screen keyboard:
        // temporarily close the Clique menu (so the editbox has the frame),
        // DISPLAY_ONSCREEN_KEYBOARD with TIP9, poll until it resolves,
        // GET_ONSCREEN_KEYBOARD_RESULT, reopen the Clique menu. On cancel or
        // empty input it falls back to a random name pool so the player
        // always ends up with a working clique.
        private static void FoundWithUserInput()
        {
            try
            {
                // Close the Clique menu so its DrawText/DrawRect don't sit
                // on top of the editbox while the user types.
                _menuOpen = false;

                // The typed name starts empty, so a failed keyboard path falls through to the
                // random pool.
                string typed = "";
                try
                {
                    // DISPLAY_ONSCREEN_KEYBOARD(0, "FMMC_KEY_TIP9", "", "", "", "", "", 30)
                    Function.Call(Hash.DISPLAY_ONSCREEN_KEYBOARD,
                        0,
                        "FMMC_KEY_TIP9",
                        "",                      // default text
                        "",
                        "",
                        "",
                        "",
                        30);   // 30-char max

                    // Poll until the editbox resolves.
                    while (true)
                    {
                        // A native that throws is treated as status 2 so the loop cannot spin
                        // forever. Script.Wait(0) yields one frame per pass, so this tick is held
                        // here until the editbox closes.
                        int status = 0;
                        try { status = Function.Call<int>(Hash.UPDATE_ONSCREEN_KEYBOARD); }
                        catch { status = 2; }
                        if (status != 0) break;       // 0 = still editing, anything else is done
                        Script.Wait(0);
                    }

                    // The result is trimmed. A null result, cancelled input or whitespace all end
                    // up empty.
                    try { typed = Function.Call<string>(Hash.GET_ONSCREEN_KEYBOARD_RESULT) ?? ""; }
                    catch { typed = ""; }
                    typed = (typed ?? "").Trim();
                }
                catch { /* keyboard path failed; fall through to pool */ }

                // No name typed or cancelled → fall back to the name pool.
                if (string.IsNullOrWhiteSpace(typed))
                {
                    var rnd = new System.Random();
                    // A random name from the pool, so the player is always founded after [N]
                    // unless Found rejects it.
                    typed = _cliqueNamePool[rnd.Next(_cliqueNamePool.Length)];
                    try { UI.Notify("~y~No name entered — using random:~s~ " + typed); } catch { }
                }

                // The menu is reopened before Found runs, so the panel comes back whether or not
                // founding succeeds.
                _menuOpen = true;
                Found(typed);
            }
            catch
            {
                // Worst case: re-open the menu so existing key handlers
                // still work even if everything here threw.
                _menuOpen = true;
            }
        }

        private static void SuppressMenuControls()
        {
            // Suppress the gameplay actions (fire, aim, melee, weapon
            // cycle, cover, phone, camera, vehicle actions, ...) on both
            // control groups while the modal is open.
            try
            {
                // The same list is disabled on control groups 0 and 2 on each call. Disabling
                // lasts one frame, so it is repeated every frame the menu is open.
                int[] all = { 21, 22, 23, 24, 25, 26, 30, 31, 32, 33, 34, 35, 44, 45, 51, 52, 58, 75, 86,
                              140, 141, 142, 143, 257, 263, 264,
                              199, 200, 201, 202, 203, 204, 205, 206, 207,
                              172, 173, 174, 175, 176, 177, 178, 179,
                              14, 15, 16, 17, 37, 68, 69, 70, 91, 92, 99, 100, 114, 115, 116,
                              59, 60, 61, 62, 63, 64, 71, 72, 76, 80, 81, 82, 85, 87, 88, 89, 90 };
                for (int i = 0; i < all.Length; i++)
                {
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, all[i], true);
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, all[i], true);
                }
            }
            catch { }
        }

        // Clique panel in the upper-right: header, set line, crew roster,
        // key hints, open callouts/get-backs, then the rival list.
        private static void DrawMenu()
        {
            try
            {
                int visibleRivals = Math.Min(9, Rivals.Count);
                int memberCount = OtbCrew.Members?.Count ?? 0;
                // Panel height is estimated from the row counts. With 2 members and 8 rivals it is
                // 285 + 36 + 60 + 288 + 30 = 699.
                int panelH = 285 + memberCount * 18 + 60 + visibleRivals * 36 + 30;
                int headerW = 700;
                // Coordinates are on a 1920-wide reference canvas. The panel is 700 wide and ends
                // 20 from the right edge, so it starts at x = 1200.
                int headerX = 1920 - headerW - 20;

                // Dark background, then a 2-pixel gold line at the bottom and a 3-pixel gold bar
                // on the left edge.
                DrawRect(headerX, 0f, headerW, panelH,
                    Color.FromArgb(235, 12, 14, 20));
                DrawRect(headerX, panelH,
                    headerW, 2, Color.FromArgb(255, 250, 180, 60));
                DrawRect(headerX, 0f, 3, panelH,
                    Color.FromArgb(255, 250, 180, 60));

                DrawText("MY CLIQUE", headerX + 20, 14, 0.7f,
                    Color.FromArgb(255, 250, 180, 60), Font.Pricedown);

                // Founded clique name with the set it is out of.
                string setHeader = "";
                // Shows the set name, or the umbrella faction when the set name is null.
                try { setHeader = OtbPlayerGang.PlayerSetName ?? OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
                if (IsFounded)
                {
                    DrawText(CliqueName + (string.IsNullOrEmpty(setHeader) ? "" : "  ·  out of " + setHeader),
                        headerX + 20, 56, 0.42f,
                        Color.FromArgb(255, 220, 224, 230));
                }
                else
                {
                    int pnLine = 0; try { pnLine = OtbPlayerProfile.NotorietyScore(); } catch { }
                    DrawText(
                        "Not founded   ·   press [N] to name + start your clique   ·   notoriety " + pnLine.ToString(),
                        headerX + 20, 56, 0.36f, Color.FromArgb(255, 80, 220, 100));
                }

                // V59.6 — crew size + fame + per-member handles.
                int crewSize = 0;
                try { crewSize = OtbCrew.Count; } catch { }
                // Rank words for the header: under 25 unknown, under 50 buzzin, under 100
                // respected, under 250 feared, under 500 legendary, otherwise untouchable.
                string fameRankLine = CliqueFame < 25 ? "unknown"
                    : CliqueFame < 50 ? "buzzin"
                    : CliqueFame < 100 ? "respected"
                    : CliqueFame < 250 ? "feared"
                    : CliqueFame < 500 ? "legendary"
                    : "untouchable";
                DrawText(
                    "Crew: " + crewSize + " homie" + (crewSize == 1 ? "" : "s") +
                    "   ·   Fame: " + CliqueFame + " (" + fameRankLine + ")",
                    headerX + 20, 88, 0.32f, Color.FromArgb(255, 168, 178, 192));

                // Per-member line: <handle>  ·  <archetype>.
                try
                {
                    if (OtbCrew.Members != null && OtbCrew.Members.Count > 0)
                    {
                        // Player archetype mirror line.
                        string pArch = "balanced";
                        try { pArch = OtbPlayerProfile.GetDominantArchetype() ?? "balanced"; } catch { }
                        DrawText("Your style: " + PrettyArchetype(pArch) + "  (recruits inherit this)",
                            headerX + 20, 108, 0.26f, Color.FromArgb(255, 168, 178, 192));
                        int row = 0;
                        foreach (var m in OtbCrew.Members)
                        {
                            if (m == null) continue;
                            string mHandle = GetMemberHandle(m.Fingerprint);
                            if (string.IsNullOrEmpty(mHandle))
                                mHandle = "@" + GetCliqueHandlePrefix() + "_" + (m.Name ?? "homie").ToLowerInvariant().Replace(" ", "");
                            string mArch = GetMemberArchetype(m.Fingerprint);
                            string memberLine = "  " + mHandle + "  ·  " + PrettyArchetype(mArch);
                            DrawText(memberLine,
                                headerX + 20, 128 + row * 18, 0.24f, Color.FromArgb(255, 200, 210, 220));
                            row++;
                        }
                    }
                }
                catch { }

                int recruitCandidateLines = OtbCrew.Members?.Count ?? 0;
                // Hint rows follow the member rows. With 2 members the first hint sits at 128 + 36
                // + 16 = 180 and the second at 204.
                int keyHintY = 128 + recruitCandidateLines * 18 + 16;
                DrawText(
                    "[N] name clique  ·  [R] recruit nearest homie  ·  [1-9] pick rival  ·  [D] dispatch  ·  [Esc] close",
                    headerX + 20, keyHintY, 0.26f, Color.FromArgb(255, 168, 178, 192));
                int secondHintY = keyHintY + 24;
                DrawText(
                    "[C] call/ride  |  [X] hit nearby opps  |  [H] answer homie callout",
                    headerX + 20, secondHintY, 0.25f, Color.FromArgb(255, 168, 178, 192));
                DrawText(
                    "[T] diss selected rival  |  [L] locate last opp rapper  |  [B] mark aimed bounty",
                    headerX + 20, secondHintY + 22, 0.25f, Color.FromArgb(255, 168, 178, 192));

                // Surface open get-backs and the active member callout.
                int calloutLines = 0;
                try
                {
                    int nowW = Game.GameTime;
                    var debtPrompt = ActiveFallenDebt();
                    if (debtPrompt != null)
                    {
                        calloutLines++;
                        DrawText("GET-BACK OPEN: slide for " + ShortMemberName(debtPrompt.MemberName) + " vs " + debtPrompt.RivalName + " - press [H]",
                            headerX + 20, secondHintY + 46, 0.27f, Color.FromArgb(255, 255, 80, 80));
                    }
                    if (!string.IsNullOrEmpty(_activeCalloutRivalName) && nowW <= _activeCalloutUntil)
                    {
                        calloutLines++;
                        string memberHandle = GetMemberHandle(_activeCalloutMemberFp);
                        if (string.IsNullOrEmpty(memberHandle)) memberHandle = "a homie";
                        // The callout line drops to offset 70 when a get-back line already took
                        // offset 46.
                        DrawText("ACTIVE CALLOUT: " + memberHandle + " wants help with " + _activeCalloutRivalName + " - press [H]",
                            headerX + 20, secondHintY + (debtPrompt != null ? 70 : 46), 0.27f, Color.FromArgb(255, 230, 150, 255));
                    }
                }
                catch { }

                // The rival list starts below the callout lines. With 2 members and both lines
                // shown, bodyY = 204 + 76 + 24 = 304.
                int bodyY = secondHintY + 76 + Math.Max(0, calloutLines - 1) * 24;

                DrawText("RIVAL CLIQUES", headerX + 20, bodyY, 0.36f,
                    Color.FromArgb(255, 250, 180, 60));

                int rivalRowY = bodyY + 32;
                for (int i = 0; i < visibleRivals; i++)
                {
                    var r = Rivals[i];
                    // The selected rival is drawn in yellow. The [n] label is the digit key that
                    // selects it.
                    Color rowColor = (i == _selectedRivalIdx) ? Color.FromArgb(255, 250, 230, 90) : Color.FromArgb(255, 220, 224, 230);
                    int grudge = GetGrudge(r.Name);
                    string row = "[" + (i + 1) + "] " + r.Name + "   grudge=" + grudge;
                    DrawText(row, headerX + 24, rivalRowY, 0.32f, rowColor);
                    rivalRowY += 34;
                }
            }
            catch { }
        }

        private static void DrawRect(float x, float y, float w, float h, Color c)
        {
            try
            {
                // DRAW_RECT takes a normalized centre and size, so the pixel rectangle is
                // converted to its centre point. A rectangle flagged as full screen maps straight
                // to (0.5, 0.5, 1, 1).
                float fx = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 0.5f : OtbUiSprites.NormX(x + w / 2f);
                float fy = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 0.5f : OtbUiSprites.NormY(y + h / 2f);
                float fw = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 1f : OtbUiSprites.NormW(w);
                float fh = OtbUiSprites.IsFullscreenRect((int)x, (int)y, (int)w, (int)h) ? 1f : OtbUiSprites.NormH(h);
                Function.Call(Hash.DRAW_RECT, fx, fy, fw, fh, (int)c.R, (int)c.G, (int)c.B, (int)c.A);
            }
            catch { }
        }

        private static void DrawText(string text, float x, float y, float scale, Color color, Font font = Font.ChaletLondon)
        {
            try
            {
                // Font, scale, colour, drop shadow and outline are set before each draw call.
                Function.Call(Hash.SET_TEXT_FONT, (int)font);
                float ts = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, ts, ts);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                // Black drop shadow + outline for contrast.
                Function.Call(Hash.SET_TEXT_DROPSHADOW, 0, 0, 0, 0, 255);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                // Literal text is passed through the "STRING" label with a player-name substring,
                // drawn at the normalized top-left position.
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text ?? "");
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, OtbUiSprites.NormX(x), OtbUiSprites.NormY(y));
            }
            catch { }
        }

        // ==================== SAVE/LOAD ====================

        public static XElement Save()
        {
            try
            {
                // Short element names: G grudges, H handles, A archetypes, B heat, T post stamps,
                // M milestones, RT identities, RS spot keys, F debts.
                var root = new XElement("PlayerClique",
                    new XAttribute("name", CliqueName ?? ""),
                    new XAttribute("fame", CliqueFame));
                foreach (var kv in _cliqueGrudges)
                    root.Add(new XElement("G",
                        new XAttribute("c", kv.Key),
                        new XAttribute("v", kv.Value)));
                // V59.6 — persist member handles + archetypes + oppheat + last-tweet clocks
                // so a save/load round-trip doesn't churn handles every
                // session.
                foreach (var kv in _memberHandles)
                    root.Add(new XElement("H",
                        new XAttribute("fp", kv.Key),
                        new XAttribute("h", kv.Value)));
                foreach (var kv in _memberArchetypes)
                    root.Add(new XElement("A",
                        new XAttribute("fp", kv.Key),
                        new XAttribute("a", kv.Value)));
                foreach (var kv in _memberOppHeat)
                    root.Add(new XElement("B",
                        new XAttribute("k", kv.Key),
                        new XAttribute("v", kv.Value)));
                foreach (var kv in _memberLastTweetAt)
                    root.Add(new XElement("T",
                        new XAttribute("fp", kv.Key),
                        new XAttribute("t", kv.Value)));
                // Saved so milestones already announced stay silent after a load.
                foreach (int ms in _firedFameMilestones)
                    root.Add(new XElement("M", new XAttribute("v", ms)));
                // V59.9 named rival targets — persisted so the same
                // identities are recognized after a save/load round-trip.
                foreach (var ident in _rivalTargetIdentities)
                {
                    if (ident == null) continue;
                    root.Add(new XElement("RT",
                        new XAttribute("id", ident.Id ?? ""),
                        new XAttribute("r", ident.RivalName ?? ""),
                        new XAttribute("rf", ident.RivalFaction ?? ""),
                        new XAttribute("f", ident.FullName ?? ""),
                        new XAttribute("n", ident.Nickname ?? ""),
                        new XAttribute("role", ident.Role ?? ""),
                        new XAttribute("c", ident.CreatedAt),
                        new XAttribute("dead", ident.Dead)));
                }
                // Spot keys are written in queue order, oldest first, so RememberRivalSpot on load
                // rebuilds the same order and the same six-key limit.
                foreach (var r in _recentRivalSpotKeys)
                {
                    if (r.Value == null) continue;
                    foreach (var spot in r.Value)
                    {
                        root.Add(new XElement("RS",
                            new XAttribute("r", r.Key ?? ""),
                            new XAttribute("s", spot ?? "")));
                    }
                }

                // V59.8 — fallen-member debts survive save/load.
                foreach (var d in _fallenDebts)
                {
                    if (d == null) continue;
                    // Closed debts are saved too, so their fingerprints reach the handled set
                    // again on load.
                    root.Add(new XElement("F",
                        new XAttribute("id", d.Id ?? ""),
                        new XAttribute("fp", d.Fingerprint ?? ""),
                        new XAttribute("n", d.MemberName ?? ""),
                        new XAttribute("h", d.MemberHandle ?? ""),
                        new XAttribute("r", d.RivalName ?? ""),
                        new XAttribute("rf", d.RivalFaction ?? ""),
                        new XAttribute("k", d.KillerName ?? ""),
                        new XAttribute("c", d.CreatedAt),
                        new XAttribute("done", d.Closed),
                        new XAttribute("closed", d.ClosedAt)));
                }
                // Any exception while saving returns a bare PlayerClique element, which loads as
                // an unfounded clique.
                return root;
            }
            catch { return new XElement("PlayerClique"); }
        }

        public static void Load(XElement el)
        {
            // Clears all saved collections before reading, so a null element leaves an empty,
            // unfounded clique.
            _cliqueGrudges.Clear();
            _memberHandles.Clear();
            _memberArchetypes.Clear();
            _memberOppHeat.Clear();
            _memberLastTweetAt.Clear();
            _firedFameMilestones.Clear();
            _fallenDebts.Clear();
            _handledDeadMemberFps.Clear();
            _activeDeployedMembers.Clear();
            _rivalTargetIdentities.Clear();
            _recentRivalSpotKeys.Clear();
            _activeGetBackDebtId = "";
            CliqueFame = 0;
            if (el == null) { CliqueName = ""; return; }
            try
            {
                CliqueName = (string)el.Attribute("name") ?? "";
                // A missing fame attribute loads as 0. Milestones restored below keep fame from
                // re-announcing thresholds it already passed.
                CliqueFame = (int?)el.Attribute("fame") ?? 0;
                foreach (var g in el.Elements("G"))
                {
                    try
                    {
                        string n = (string)g.Attribute("c") ?? "";
                        int v = (int?)g.Attribute("v") ?? 0;
                        // Empty clique names are skipped. Values are taken as stored, without the
                        // zero floor.
                        if (!string.IsNullOrEmpty(n)) _cliqueGrudges[n] = v;
                    }
                    catch { }
                }
                // V59.6 — restore handle + archetype + heat + clock state.
                foreach (var h in el.Elements("H"))
                {
                    try
                    {
                        string fp = (string)h.Attribute("fp") ?? "";
                        string v = (string)h.Attribute("h") ?? "";
                        // Only complete pairs are restored. Members without a handle get one
                        // rebuilt by EnsureMemberIdentity later.
                        if (!string.IsNullOrEmpty(fp) && !string.IsNullOrEmpty(v))
                            _memberHandles[fp] = v;
                    }
                    catch { }
                }
                foreach (var a in el.Elements("A"))
                {
                    try
                    {
                        string fp = (string)a.Attribute("fp") ?? "";
                        string v = (string)a.Attribute("a") ?? "";
                        if (!string.IsNullOrEmpty(fp) && !string.IsNullOrEmpty(v))
                            _memberArchetypes[fp] = v;
                    }
                    catch { }
                }
                foreach (var b in el.Elements("B"))
                {
                    try
                    {
                        string k = (string)b.Attribute("k") ?? "";
                        int v = (int?)b.Attribute("v") ?? 0;
                        // Zero heat is not restored, since a missing key already reads as zero.
                        if (!string.IsNullOrEmpty(k) && v > 0)
                            _memberOppHeat[k] = v;
                    }
                    catch { }
                }
                foreach (var t in el.Elements("T"))
                {
                    try
                    {
                        string fp = (string)t.Attribute("fp") ?? "";
                        int v = (int?)t.Attribute("t") ?? 0;
                        // A zero timestamp means "never tweeted" and is skipped. Stamps ahead of
                        // the current game timer are skipped too. The per-member cooldown then
                        // starts open after load.
                        if (!string.IsNullOrEmpty(fp) && v > 0 && v <= SafeGameTime())
                            _memberLastTweetAt[fp] = v;
                    }
                    catch { }
                }
                foreach (var m in el.Elements("M"))
                {
                    // Only positive milestone values are restored.
                    try { int ms = (int?)m.Attribute("v") ?? 0; if (ms > 0) _firedFameMilestones.Add(ms); }
                    catch { }
                }
                // V59.9 named rival targets — restore so identities
                // recognize the same dude after a save/load round-trip.
                foreach (var rt in el.Elements("RT"))
                {
                    try
                    {
                        var ident = new RivalTargetIdentity
                        {
                            Id = (string)rt.Attribute("id") ?? "",
                            RivalName = (string)rt.Attribute("r") ?? "",
                            RivalFaction = (string)rt.Attribute("rf") ?? "",
                            FullName = (string)rt.Attribute("f") ?? "",
                            Nickname = (string)rt.Attribute("n") ?? "",
                            Role = (string)rt.Attribute("role") ?? "",
                            CreatedAt = (int?)rt.Attribute("c") ?? 0,
                            Dead = (bool?)rt.Attribute("dead") ?? false
                        };
                        // Identities with neither a nickname nor a full name are dropped.
                        if (!string.IsNullOrWhiteSpace(ident.Nickname) || !string.IsNullOrWhiteSpace(ident.FullName))
                            _rivalTargetIdentities.Add(ident);
                    }
                    catch { }
                }
                foreach (var rs in el.Elements("RS"))
                {
                    try
                    {
                        // Goes through RememberRivalSpot, so the six-key limit per rival holds
                        // even for an edited save.
                        string rk = (string)rs.Attribute("r") ?? "";
                        string sk = (string)rs.Attribute("s") ?? "";
                        if (!string.IsNullOrWhiteSpace(rk) && !string.IsNullOrWhiteSpace(sk))
                            RememberRivalSpot(rk, sk);
                    }
                    catch { }
                }

                // V59.8 — restore fallen debts.
                foreach (var ft in el.Elements("F"))
                {
                    try
                    {
                        var d = new FallenDebt
                        {
                            Id = (string)ft.Attribute("id") ?? "",
                            Fingerprint = (string)ft.Attribute("fp") ?? "",
                            MemberName = (string)ft.Attribute("n") ?? "",
                            MemberHandle = (string)ft.Attribute("h") ?? "",
                            RivalName = (string)ft.Attribute("r") ?? "",
                            RivalFaction = (string)ft.Attribute("rf") ?? "",
                            KillerName = (string)ft.Attribute("k") ?? "",
                            CreatedAt = (int?)ft.Attribute("c") ?? 0,
                            Closed = (bool?)ft.Attribute("done") ?? false,
                            ClosedAt = (int?)ft.Attribute("closed") ?? 0
                        };
                        // A missing id is rebuilt from a hash of fingerprint, member name and
                        // rival name, so FindDebt still has a key.
                        if (string.IsNullOrWhiteSpace(d.Id)) d.Id = "FD-load-" + Math.Abs((d.Fingerprint + d.MemberName + d.RivalName).GetHashCode());
                        // Every saved debt's fingerprint, open or closed, goes into the handled
                        // set so that member's death is not registered a second time.
                        if (!string.IsNullOrWhiteSpace(d.Fingerprint)) _handledDeadMemberFps.Add(d.Fingerprint);
                        // Debts with neither a member name nor a rival name are dropped.
                        if (!string.IsNullOrWhiteSpace(d.MemberName) || !string.IsNullOrWhiteSpace(d.RivalName))
                            _fallenDebts.Add(d);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
