/*
 * Runs a timed custody scene for the local player after an arrest and then hands control back
 * through a caller-supplied callback. StartCustodyIntake picks an intake point, either from a
 * custom jail map XML found on disk, from ini coordinates, or from the default vanilla
 * coordinates, then clears the wanted level and fades the screen out. OnTick must then be called
 * every frame: after a short delay it spawns guards, a cruiser and queued map props, places the
 * player, and later keeps them inside and counts down to release. Complete tears the scene down
 * and invokes the callback. All state is held in static fields, so only one intake can run at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// OTB-only booking/custody handoff.
    ///
    /// It prefers a Menyoo/custom OnTheBlock jail XML when one is present, and
    /// falls back to the vanilla Bolingbroke custody wing.
    /// </summary>
    internal static class OtbJailSystem
    {
        /// <summary>
        /// Master switch checked by StartCustodyIntake; when false no intake starts and the caller
        /// gets false back.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// When false, ResolveIntake skips all XML detection and uses the configured or default
        /// intake coordinates.
        /// </summary>
        public static bool UseCustomJail = true;
        public static bool AutoDetectMenyooJail = true;
        public static bool AutoDetectMapEditorJail = true;
        /// <summary>
        /// Gates StartCustomMapPropLoad; when false no MapObject props are queued even if a map
        /// file was found.
        /// </summary>
        public static bool LoadCustomJailProps = true;

        // Vanilla Bolingbroke custody intake area used as a stock processing scene
        // when no custom jail XML is installed/configured.  Configurable through
        // ini "PRISON / JAIL_INTAKE_X/Y/Z".
        private static Vector3 _configuredIntake = new Vector3(1690.612f, 2604.468f, 45.169f);
        /// <summary>
        /// Only used when ini coordinates were supplied or as the default heading; map-derived
        /// intakes compute no heading and get 0.
        /// </summary>
        private static float _configuredHeading = 270f;
        /// <summary>
        /// Set by LoadFromIni once any intake coordinate is non-zero; ResolveIntake then prefers
        /// these coordinates over a map center.
        /// </summary>
        private static bool _hasConfiguredCoords = false;

        /// <summary>
        /// Hold time in milliseconds before automatic release, before the per-day addition;
        /// LoadFromIni clamps it to 8000..120000.
        /// </summary>
        private static int _baseHoldMs = 18000;
        /// <summary>
        /// Extra milliseconds added per sentence day, clamped to 0..15000.
        /// </summary>
        private static int _perDayHoldMs = 2200;
        /// <summary>
        /// Upper cap on the whole hold; StartCustodyIntake takes the minimum of this and base plus
        /// per-day time.
        /// </summary>
        private static int _maxHoldMs = 52000;
        /// <summary>
        /// Distance in metres the player may stray from the intake point before KeepPlayerInside
        /// pulls them back; never below 20.
        /// </summary>
        private static float _custodyRadius = 85f;
        /// <summary>
        /// Maximum number of map props queued for one intake; clamped to 80..1500.
        /// </summary>
        private static int _customJailPropLimit = 700;
        /// <summary>
        /// Preferred radius around the intake for choosing props; StartCustomMapPropLoad falls back
        /// to nearest-overall when too few lie inside it.
        /// </summary>
        private static float _customJailPropRadius = 150f;

        /// <summary>
        /// True from a successful StartCustodyIntake until Complete; blocks a second intake and
        /// makes OnTick a no-op when false.
        /// </summary>
        private static bool _active;
        private static int _startedAtMs;
        private static int _releaseAtMs;
        /// <summary>
        /// 0 means the screen is fading out and nothing has spawned yet; 1 means the scene is built
        /// and the countdown is running.
        /// </summary>
        private static int _stage;
        /// <summary>
        /// Tick of the last help-text refresh; 0 forces an immediate refresh on the first stage-1
        /// tick.
        /// </summary>
        private static int _lastHelpAtMs;
        /// <summary>
        /// Tick of the last guard retask pass; 0 lets MaintainGuards run on its first call.
        /// </summary>
        private static int _lastRetaskAtMs;
        /// <summary>
        /// Tick at which the player's post-placement freeze ends; 0 means no freeze is pending.
        /// </summary>
        private static int _freezePlayerUntilMs;
        private static int _days;
        private static string _charge = "";
        /// <summary>
        /// Either a fixed label such as "vanilla-bolingbroke" or "ini", or "filename:fullpath" for
        /// a detected map, optionally prefixed with "ini+"; SourcePath later extracts the path from
        /// it.
        /// </summary>
        private static string _source = "";
        /// <summary>
        /// Invoked once by Complete after the scene is cleared; its presence also decides whether
        /// Complete restores police behaviour itself.
        /// </summary>
        private static Action _onComplete;
        private static Vector3 _intakePos;
        private static float _intakeHeading;

        /// <summary>
        /// Entities created for the current scene; CleanupScene empties these lists either by
        /// deleting the entities or by handing them to LSL.entitiesCleanUp.
        /// </summary>
        private static readonly List<Ped> _guards = new List<Ped>();
        private static readonly List<Vehicle> _vehicles = new List<Vehicle>();
        private static readonly List<Prop> _mapProps = new List<Prop>();
        /// <summary>
        /// Props still to be created, ordered nearest-first; drained in batches so a large map does
        /// not spawn in one frame.
        /// </summary>
        private static readonly Queue<MapPropSpec> _pendingMapProps = new Queue<MapPropSpec>();
        /// <summary>
        /// Ensures props are queued at most once per intake; reset by StartCustodyIntake.
        /// </summary>
        private static bool _mapPropLoadAttempted;
        private static string _loadedMapPropSource = "";
        /// <summary>
        /// Tick of the last "map missing" log entry, so the message appears at most every 180
        /// seconds.
        /// </summary>
        private static int _lastMissingMapToastAtMs;

        public static bool IsActive { get { return _active; } }

        /// <summary>
        /// Reads the PRISON section key by key; each read has its own try so one bad value leaves
        /// the rest and keeps that field's current value. Integer timings and limits are clamped to
        /// fixed ranges, and the radii are floored at 20 m. For example BOOKING_SCENE_MS=5000
        /// becomes 8000, and CUSTODY_RADIUS_M=10 becomes 20. A null settings object changes
        /// nothing.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("PRISON", "ENABLED", true); } catch { }
            try { UseCustomJail = ini.GetValue<bool>("PRISON", "USE_CUSTOM_JAIL", true); } catch { }
            try { AutoDetectMenyooJail = ini.GetValue<bool>("PRISON", "AUTO_DETECT_MENYOO_JAIL", true); } catch { }
            try { AutoDetectMapEditorJail = ini.GetValue<bool>("PRISON", "AUTO_DETECT_MAPEDITOR_JAIL", true); } catch { }
            try { LoadCustomJailProps = ini.GetValue<bool>("PRISON", "LOAD_CUSTOM_JAIL_PROPS", true); } catch { }
            try { _baseHoldMs = Clamp(ini.GetValue<int>("PRISON", "BOOKING_SCENE_MS", 18000), 8000, 120000); } catch { }
            try { _perDayHoldMs = Clamp(ini.GetValue<int>("PRISON", "PER_DAY_SCENE_MS", 2200), 0, 15000); } catch { }
            try { _maxHoldMs = Clamp(ini.GetValue<int>("PRISON", "MAX_SCENE_MS", 52000), 15000, 180000); } catch { }
            try { _custodyRadius = Math.Max(20f, ini.GetValue<float>("PRISON", "CUSTODY_RADIUS_M", 85f)); } catch { }
            try { _customJailPropLimit = Clamp(ini.GetValue<int>("PRISON", "CUSTOM_JAIL_PROP_LIMIT", 700), 80, 1500); } catch { }
            try { _customJailPropRadius = Math.Max(20f, ini.GetValue<float>("PRISON", "CUSTOM_JAIL_PROP_RADIUS_M", 150f)); } catch { }
            try
            {
                float x = ini.GetValue<float>("PRISON", "JAIL_INTAKE_X", 0f);
                float y = ini.GetValue<float>("PRISON", "JAIL_INTAKE_Y", 0f);
                float z = ini.GetValue<float>("PRISON", "JAIL_INTAKE_Z", 0f);
                float h = ini.GetValue<float>("PRISON", "JAIL_INTAKE_HEADING", 270f);
                // Coordinates are treated as configured only when at least one axis differs from
                // zero by more than 0.01, so the default 0,0,0 means "not set" and the heading is
                // then ignored too.
                if (Math.Abs(x) > 0.01f || Math.Abs(y) > 0.01f || Math.Abs(z) > 0.01f)
                {
                    _configuredIntake = new Vector3(x, y, z);
                    _configuredHeading = h;
                    _hasConfiguredCoords = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns false without side effects when disabled, when an intake is already running, or
        /// when no intake point resolves. On success it records the charge, sentence and callback,
        /// computes the release time, mutes police, and starts an 800 ms fade-out. No entities are
        /// spawned here; that waits for OnTick stage 0 so it happens under a black screen.
        /// </summary>
        public static bool StartCustodyIntake(string charge, int days, Action onComplete)
        {
            try
            {
                if (!Enabled || _active) return false;

                Vector3 pos;
                float heading;
                string src;
                // ResolveIntake returns true on every path, so in practice this only guards
                // against a future change there.
                if (!ResolveIntake(out pos, out heading, out src)) return false;

                _active = true;
                _stage = 0;
                _startedAtMs = Environment.TickCount;
                _lastHelpAtMs = 0;
                _lastRetaskAtMs = 0;
                _freezePlayerUntilMs = 0;
                // A blank or null charge is shown as "booking"; other values are trimmed for the
                // notifications and help text.
                _charge = string.IsNullOrWhiteSpace(charge) ? "booking" : charge.Trim();
                _days = Math.Max(0, days);
                _onComplete = onComplete;
                _intakePos = pos;
                _intakeHeading = heading;
                _source = src ?? "unknown";
                // Example: with defaults, 5 days gives 18000 + 5*2200 = 29000 ms, under the 52000
                // cap; 20 days gives 18000 + 44000 = 62000, capped to 52000. Negative days count
                // as 0.
                _releaseAtMs = _startedAtMs + Math.Min(_maxHoldMs, _baseHoldMs + (Math.Max(0, _days) * _perDayHoldMs));
                _mapPropLoadAttempted = false;
                _loadedMapPropSource = "";
                _pendingMapProps.Clear();

                // Zeroing the maximum wanted level and setting both ignore flags stops police and
                // bystanders reacting during the scene; OnTick reapplies these every frame.
                try { GTA.Game.MaxWantedLevel = 0; } catch { }
                try { GTA.Game.Player.WantedLevel = 0; } catch { }
                try { GTA.Game.Player.Wanted.SetPoliceIgnorePlayer(true); } catch { }
                try { GTA.Game.Player.Wanted.SetEveryoneIgnorePlayer(true); } catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 800); } catch { }

                // Any exception in setup rolls back _active and the callback so a later call can
                // try again.
                try { OtbCrashTrail.Log("Jail.start", "charge=" + _charge + " days=" + _days.ToString() + " source=" + _source + " pos=" + Vec(_intakePos)); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Jail.start.ex", ex.Message); } catch { }
                _active = false;
                _onComplete = null;
                return false;
            }
        }

        /// <summary>
        /// Must run once per frame while active. Each tick it re-suppresses wanted state and
        /// disables combat controls, because these settings do not persist between frames. Stage 0
        /// waits 900 ms so the 800 ms fade-out finishes, then builds the scene, places and freezes
        /// the player, and fades in. In stage 1 it handles the freeze timeout, keeps the player in
        /// range, streams props, retasks guards, and releases on timeout or on the context key. A
        /// missing player or any exception ends the scene through Complete.
        /// </summary>
        public static void OnTick()
        {
            if (!_active) return;
            try
            {
                int now = Environment.TickCount;
                Ped player = null;
                try { player = GTA.Game.Player?.Character; } catch { }
                // Without a living player character there is nothing to hold, so the scene ends
                // and the callback still runs.
                if (player == null || !player.Exists()) { Complete(); return; }

                // Arrest/custody should not leave the player drawing stock police fire.
                try { GTA.Game.Player.WantedLevel = 0; } catch { }
                try { GTA.Game.MaxWantedLevel = 0; } catch { }
                try { GTA.Game.Player.Wanted.SetPoliceIgnorePlayer(true); } catch { }
                try { GTA.Game.Player.Wanted.SetEveryoneIgnorePlayer(true); } catch { }
                try { Function.Call((Hash)0xF25DF915FA38C5F3UL, player, true); } catch { }
                DisableCustodyCombatControls();

                // The 900 ms delay is slightly longer than the 800 ms fade-out started in
                // StartCustodyIntake, so spawning and teleporting happen off-screen.
                if (_stage == 0 && now - _startedAtMs >= 900)
                {
                    try { GTA.Native.Function.Call((Hash)0x41B4893843BBDB74UL, "restrictedareas"); } catch { }
                    try { GTA.Native.Function.Call((Hash)0x41B4893843BBDB74UL, "re_prison"); } catch { }
                    try { GTA.Native.Function.Call((Hash)0x07503F7948F491A7UL, _intakePos.X, _intakePos.Y, _intakePos.Z); } catch { }
                    SpawnCustodyScene();
                    // SpawnCustodyScene has already created up to 204 props; this adds up to 260
                    // more before fade-in, and the rest stream at 14 per tick.
                    SpawnSomeCustomMapProps(260);
                    PlacePlayer(player);
                    // The player stays frozen for 2.2 s after placement, giving nearby props and
                    // collision time to appear before they can move.
                    _freezePlayerUntilMs = now + 2200;
                    try { GTA.Native.Function.Call(Hash.FREEZE_ENTITY_POSITION, player, true); } catch { }
                    try { GTA.Native.Function.Call(Hash.DO_SCREEN_FADE_IN, 1000); } catch { }
                    try { UI.Notify("~b~Booked into custody~s~ - " + _charge + "."); } catch { }
                    _stage = 1;
                    _lastHelpAtMs = 0;
                    // Returning here defers all stage-1 work to the next frame.
                    return;
                }

                if (_stage < 1) return;

                // Unfreezes on the first tick at or after the deadline and then clears the
                // deadline, so FREEZE_ENTITY_POSITION is no longer called each frame.
                if (_freezePlayerUntilMs != 0)
                {
                    try { GTA.Native.Function.Call(Hash.FREEZE_ENTITY_POSITION, player, now < _freezePlayerUntilMs); } catch { }
                    if (now >= _freezePlayerUntilMs) _freezePlayerUntilMs = 0;
                }

                KeepPlayerInside(player);
                MaintainCustomMapProps(now);
                MaintainGuards(now);
                DrawCustodyMarker();

                // Help text is re-shown about every 2.4 s rather than every frame; 0 forces the
                // first display.
                if (_lastHelpAtMs == 0 || now - _lastHelpAtMs > 2400)
                {
                    _lastHelpAtMs = now;
                    // Whole seconds left, rounded down and never negative; for example 7999 ms
                    // left shows 7, which already switches to the release message.
                    int remaining = Math.Max(0, (_releaseAtMs - now) / 1000);
                    try
                    {
                        string extra = "~b~County jail:~s~ " + _charge + " | processing " + remaining.ToString() + "s";
                        if (remaining <= 8) extra = "~g~Release processing:~s~ property return and discharge.";
                        LsFunctions.DisplayHelpText(extra + "  Press ~INPUT_CONTEXT~ to finish.");
                    }
                    catch { }
                }

                bool skip = false;
                try
                {
                    // The context key only ends the scene after 6.5 s have passed since
                    // StartCustodyIntake, which also covers the 0.9 s spawn delay.
                    skip = GameCompat.IsControlJustPressed(2, GTA.Control.Context) && now - _startedAtMs > 6500;
                }
                catch { }

                if (now >= _releaseAtMs || skip)
                {
                    Complete();
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Jail.tick.ex", ex.Message); } catch { }
                // Any failure mid-tick ends the scene rather than leaving the player frozen or
                // unreachable.
                Complete();
            }
        }

        /// <summary>
        /// Always succeeds and starts from the configured (or default) coordinates. With
        /// UseCustomJail on and ini coordinates set, those coordinates are kept and a detected map
        /// file only extends the source label, so its props can still be loaded. Without ini
        /// coordinates, a detected map supplies both position and heading. Otherwise the default
        /// coordinates are used and a throttled log entry notes the missing map. With UseCustomJail
        /// off, no detection runs and the source stays "vanilla-bolingbroke" even if ini
        /// coordinates are in use.
        /// </summary>
        private static bool ResolveIntake(out Vector3 pos, out float heading, out string source)
        {
            pos = _configuredIntake;
            heading = _configuredHeading;
            source = "vanilla-bolingbroke";

            try
            {
                if (UseCustomJail)
                {
                    Vector3 mapPos;
                    float mapHeading;
                    string mapSource;

                    if (_hasConfiguredCoords)
                    {
                        source = "ini";

                        // Only the source label changes here; mapPos and mapHeading are discarded
                        // in favour of the ini coordinates.
                        if ((AutoDetectMenyooJail || AutoDetectMapEditorJail) && TryResolveCustomJailMap(out mapPos, out mapHeading, out mapSource))
                            source = "ini+" + mapSource;

                        return true;
                    }

                    if ((AutoDetectMenyooJail || AutoDetectMapEditorJail) && TryResolveCustomJailMap(out mapPos, out mapHeading, out mapSource))
                    {
                        pos = mapPos;
                        heading = mapHeading;
                        source = mapSource;
                        return true;
                    }

                    int now = Environment.TickCount;
                    // Logs at most once every 180 seconds, since each new intake would otherwise
                    // repeat the same message.
                    if (_lastMissingMapToastAtMs == 0 || now - _lastMissingMapToastAtMs > 180000)
                    {
                        _lastMissingMapToastAtMs = now;
                        try { OtbCrashTrail.Log("Jail.map.missing", "No Jail.xml/h5.xml/PT1.xml/p7.xml custom jail map found; using vanilla custody fallback"); } catch { }
                    }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Walks the candidate files in order and returns the first that exists and yields a usable
        /// center; later candidates are not read. The source string is "filename:fullpath", which
        /// SourcePath splits on the first colon to recover the path for prop loading. Returns false
        /// with zeroed outputs when nothing qualifies.
        /// </summary>
        private static bool TryResolveCustomJailMap(out Vector3 pos, out float heading, out string source)
        {
            pos = Vector3.Zero;
            heading = 0f;
            source = "";

            try
            {
                foreach (string path in CandidateJailMapPaths())
                {
                    try
                    {
                        // Per-file errors are swallowed so one unreadable file does not stop the
                        // search through later candidates.
                        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                        if (TryParseXmlMapCenter(path, out pos, out heading))
                        {
                            source = Path.GetFileName(path) + ":" + path;
                            try { OtbCrashTrail.Log("Jail.map.found", source + " pos=" + Vec(pos)); } catch { }
                            return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Builds the full list eagerly and then yields it, so the order below is the search
        /// priority: files in the scripts folder and its OnTheBlock subfolder first, then the
        /// parent folder, then the Spooner folder including any top-level names containing "jail"
        /// or "prison". Which groups appear depends on the two auto-detect flags.
        /// </summary>
        private static IEnumerable<string> CandidateJailMapPaths()
        {
            // Paths are normalised with GetFullPath and compared case-insensitively, so the same
            // file listed twice, for example Spooner\Jail.xml directly and through the
            // "*jail*.xml" scan, is tried only once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> candidates = new List<string>();

            // Any path that GetFullPath rejects is silently skipped rather than aborting the whole
            // list.
            Action<string> add = delegate(string p)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(p)) return;
                    string full = Path.GetFullPath(p);
                    if (seen.Add(full)) candidates.Add(full);
                }
                catch { }
            };

            try
            {
                string scripts = LSL.ScriptsDirectory;
                if (AutoDetectMenyooJail)
                {
                    add(Path.Combine(scripts, "OnTheBlock", "Jail.xml"));
                    add(Path.Combine(scripts, "Jail.xml"));
                }
                if (AutoDetectMapEditorJail)
                {
                    add(Path.Combine(scripts, "OnTheBlock", "h5.xml"));
                    add(Path.Combine(scripts, "OnTheBlock", "PT1.xml"));
                    add(Path.Combine(scripts, "OnTheBlock", "p7.xml"));
                    add(Path.Combine(scripts, "OnTheBlock", "bigjail.xml"));
                    add(Path.Combine(scripts, "h5.xml"));
                    add(Path.Combine(scripts, "PT1.xml"));
                    add(Path.Combine(scripts, "p7.xml"));
                    add(Path.Combine(scripts, "bigjail.xml"));
                }

                // The game root is taken as the scripts folder's parent; if there is none, the
                // root-level and Spooner candidates are skipped.
                var parent = Directory.GetParent(scripts);
                string root = parent != null ? parent.FullName : "";
                if (!string.IsNullOrEmpty(root))
                {
                    if (AutoDetectMapEditorJail)
                    {
                        add(Path.Combine(root, "h5.xml"));
                        add(Path.Combine(root, "PT1.xml"));
                        add(Path.Combine(root, "p7.xml"));
                        add(Path.Combine(root, "bigjail.xml"));
                    }

                    if (AutoDetectMenyooJail)
                    {
                        add(Path.Combine(root, "menyooStuff", "Spooner", "Jail.xml"));
                        string spooner = Path.Combine(root, "menyooStuff", "Spooner");
                        if (Directory.Exists(spooner))
                        {
                            string[] jailFiles = Directory.GetFiles(spooner, "*jail*.xml", SearchOption.TopDirectoryOnly);
                            for (int i = 0; i < jailFiles.Length; i++) add(jailFiles[i]);

                            // Scan only direct Spooner files whose names hint prison.
                            string[] prisonFiles = Directory.GetFiles(spooner, "*prison*.xml", SearchOption.TopDirectoryOnly);
                            for (int i = 0; i < prisonFiles.Length; i++) add(prisonFiles[i]);
                        }
                    }
                }
            }
            catch { }

            foreach (string s in candidates) yield return s;
        }

        /// <summary>
        /// Collects every element that reads as a coordinate, drops any outside ±12000 horizontally
        /// or ±3000 vertically, and requires at least three survivors. It narrows them to one floor
        /// cluster and takes the per-axis median, which resists outlying props better than an
        /// average. The result is lifted 1 m so the player is not placed inside the floor. Heading
        /// is always 0 here. Load or parse failures are logged and return false.
        /// </summary>
        private static bool TryParseXmlMapCenter(string path, out Vector3 pos, out float heading)
        {
            pos = Vector3.Zero;
            heading = 0f;
            try
            {
                XDocument doc = XDocument.Load(path);
                List<Vector3> points = new List<Vector3>();

                foreach (XElement el in doc.Descendants())
                {
                    try
                    {
                        Vector3 v;
                        if (!TryReadPositionElement(el, out v)) continue;
                        if (Math.Abs(v.X) > 12000f || Math.Abs(v.Y) > 12000f || Math.Abs(v.Z) > 3000f) continue;
                        points.Add(v);
                    }
                    catch { }
                }

                // Fewer than three points is treated as not a usable map, so detection moves on to
                // the next file.
                if (points.Count < 3) return false;

                List<Vector3> cluster = ChoosePlayableInteriorCluster(points);

                float x = Median(cluster.Select(p => p.X));
                float y = Median(cluster.Select(p => p.Y));
                // Example: Z values 20, 21 and 30 give a median of 21, so the player is placed at
                // Z 22.
                float z = Median(cluster.Select(p => p.Z)) + 1.0f;
                pos = new Vector3(x, y, z);
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Jail.map.parse.ex", Path.GetFileName(path) + " | " + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Chooses one group of points to center on. Only points with Z below 5 are binned; if
        /// fewer than 10 exist, all points are used unchanged. Otherwise the low points are grouped
        /// into 10 m bins by rounding Z/10, bins with under 20 points are dropped, and the highest
        /// remaining bin wins. Example: Z 4.2 rounds to bin 0 and Z -12 to bin -10, so a bin-0
        /// group of 25 points beats a bin -10 group of 40. If no bin reaches 20 points, or anything
        /// throws, the full list is returned.
        /// </summary>
        private static List<Vector3> ChoosePlayableInteriorCluster(List<Vector3> points)
        {
            try
            {
                List<Vector3> landPoints = points.Where(p => p.Z < 5f).ToList();
                // Too few low points to bin meaningfully, so the caller centers on everything.
                if (landPoints.Count < 10) return points;

                // Work in 10 m Z bins over land-ish Z values (<5).
                var bins = landPoints.GroupBy(p => (int)Math.Round(p.Z / 10f) * 10)
                                 .Select(g => new { Bin = g.Key, Points = g.ToList(), Count = g.Count() })
                                 .Where(g => g.Count >= 20)
                                 .OrderByDescending(g => g.Bin) // prefer higher floors
                                 .ToList();

                if (bins.Count > 0) return bins[0].Points;
            }
            catch { }
            return points; // fallback
        }

        /// <summary>
        /// Accepts two shapes. In attribute form, X, Y and Z attributes on any element qualify, but
        /// when the element name lacks "position", "coords" or an exact "pos", at least one
        /// coordinate must have a magnitude of 360 or more. So &lt;Scale X="1" Y="1" Z="1"/&gt; is
        /// rejected while &lt;Foo X="1200" Y="-40" Z="30"/&gt; passes. The child-element form is
        /// accepted only for those known names. All name matching is case-insensitive.
        /// </summary>
        private static bool TryReadPositionElement(XElement el, out Vector3 v)
        {
            v = Vector3.Zero;
            try
            {
                string n = el.Name.LocalName.ToLowerInvariant();
                bool known = n.Contains("position") || n == "pos" || n.Contains("coords");

                // Attribute form: <Position X="1" Y="2" Z="3" /> or lower-case x/y/z.
                float x, y, z;
                if (TryGetFloat(el, "x", out x) && TryGetFloat(el, "y", out y) && TryGetFloat(el, "z", out z))
                {
                    // Unknown-name gate: require at least one coordinate that looks like
                    // a world/interior coordinate (>= 360) so generic "scale/color" rows
                    // don't qualify.
                    if (!known && Math.Abs(x) < 360f && Math.Abs(y) < 360f && Math.Abs(z) < 360f) return false;
                    v = new Vector3(x, y, z);
                    return true;
                }

                // Child-element form: <Position><X>1</X><Y>2</Y><Z>3</Z></Position>.
                // Only known position element names qualify here.
                if (!known) return false;

                // Uses the first X, Y and Z children; a missing or unparsable one rejects the
                // element.
                if (TryGetChildFloat(el, "X", out x) && TryGetChildFloat(el, "Y", out y) && TryGetChildFloat(el, "Z", out z))
                {
                    v = new Vector3(x, y, z);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only the first attribute whose name matches case-insensitively is tried; parsing uses
        /// invariant culture, so "1.5" reads the same on any system locale.
        /// </summary>
        private static bool TryGetFloat(XElement el, string attr, out float value)
        {
            value = 0f;
            try
            {
                foreach (XAttribute a in el.Attributes())
                {
                    if (!string.Equals(a.Name.LocalName, attr, StringComparison.OrdinalIgnoreCase)) continue;
                    return float.TryParse(a.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same rule as TryGetFloat but for child element text: the first matching child decides,
        /// and nested markup contributes its concatenated text.
        /// </summary>
        private static bool TryGetChildFloat(XElement el, string child, out float value)
        {
            value = 0f;
            try
            {
                foreach (XElement c in el.Elements())
                {
                    if (!string.Equals(c.Name.LocalName, child, StringComparison.OrdinalIgnoreCase)) continue;
                    return float.TryParse(c.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Clears tasks first so an arrest animation or other task does not fight the teleport; if
        /// the immediate clear throws, it tries the normal clear instead. It also restores full
        /// health.
        /// </summary>
        private static void PlacePlayer(Ped player)
        {
            try
            {
                if (player == null || !player.Exists()) return;
                try { player.Task.ClearAllImmediately(); }
                catch { try { player.Task.ClearAll(); } catch { } }

                try { player.Position = _intakePos; } catch { }
                try { player.Heading = _intakeHeading; } catch { }
                try { player.Health = player.MaxHealth; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Builds the scene around _intakePos. It first deletes leftovers, then queues and creates
        /// the first map props, then adds two prison guards, two booking officers and one cruiser.
        /// The guard offsets are added on world axes and do not rotate with the intake heading.
        /// </summary>
        private static void SpawnCustodyScene()
        {
            try
            {
                // Passing true deletes anything still tracked from an earlier scene, unlike the
                // hand-off used by Complete.
                CleanupScene(true);
                StartCustomMapPropLoad();
                // Two budgets in a row simply create up to 204 props in total; both draw from the
                // same nearest-first queue.
                SpawnSomeCustomMapProps(24);
                SpawnSomeCustomMapProps(180);
                SpawnGuard("s_m_m_prisguard_01", new Vector3(2.5f, 2f, 0f), "Jail Guard");
                SpawnGuard("s_m_m_prisguard_01", new Vector3(-2.5f, 2f, 0f), "Jail Guard");
                SpawnGuard("s_m_y_cop_01", new Vector3(0f, -4f, 0f), "Booking Officer");
                SpawnGuard("s_f_y_cop_01", new Vector3(4f, -2f, 0f), "Booking Officer");
                SpawnCruiser();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Jail.spawn.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Runs at most once per intake. The prop file is the one named in _source, so nothing is
        /// queued for "vanilla-bolingbroke" or plain "ini" sources because neither names an
        /// existing file. Props within the configured radius are queued nearest-first up to the
        /// limit. If fewer than 40 fall inside the radius, the nearest props are taken from the
        /// whole file instead, still up to the limit.
        /// </summary>
        private static void StartCustomMapPropLoad()
        {
            try
            {
                if (!LoadCustomJailProps || _mapPropLoadAttempted) return;
                _mapPropLoadAttempted = true;

                string intakePath = SourcePath(_source);
                if (string.IsNullOrWhiteSpace(intakePath) || !File.Exists(intakePath)) return;

                List<MapPropSpec> specs = ParseMapEditorProps(intakePath);
                if (specs.Count == 0) return;

                // Nearest props around the intake first, capped by the configured limit.
                List<MapPropSpec> ordered = specs.Where(s => s.Position.DistanceTo(_intakePos) <= _customJailPropRadius)
                                                 .OrderBy(s => s.Position.DistanceTo(_intakePos))
                                                 .Take(_customJailPropLimit)
                                                 .ToList();
                // Example: with a 150 m radius and only 12 props inside it, the queue becomes the
                // 700 nearest props, or fewer if the file has fewer, regardless of distance.
                if (ordered.Count < 40)
                {
                    ordered = specs.OrderBy(s => s.Position.DistanceTo(_intakePos))
                                   .Take(_customJailPropLimit)
                                   .ToList();
                }

                foreach (MapPropSpec spec in ordered) _pendingMapProps.Enqueue(spec);
                _loadedMapPropSource = intakePath;
                try { OtbCrashTrail.Log("Jail.props.queue", Path.GetFileName(intakePath) + " queued=" + ordered.Count.ToString() + " total=" + specs.Count.ToString() + " intake=" + Vec(_intakePos)); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Jail.props.queue.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Reads every element named MapObject at any depth. Each one becomes a spec when its Type
        /// is blank or "Prop", its Hash parses as a signed 32-bit integer, and its Position has X,
        /// Y and Z children within the world bounds. A missing Rotation becomes zero, and a missing
        /// or unparsable Dynamic becomes false. Entries that fail are skipped one by one; a load
        /// failure is logged and yields an empty list.
        /// </summary>
        private static List<MapPropSpec> ParseMapEditorProps(string path)
        {
            List<MapPropSpec> specs = new List<MapPropSpec>();
            try
            {
                XDocument doc = XDocument.Load(path);
                foreach (XElement el in doc.Descendants().Where(e => string.Equals(e.Name.LocalName, "MapObject", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        string type = ChildText(el, "Type");
                        // Entries typed as anything other than Prop, such as vehicles or peds, are
                        // skipped; an absent Type still counts as a prop.
                        if (!string.IsNullOrWhiteSpace(type) && !type.Equals("Prop", StringComparison.OrdinalIgnoreCase)) continue;

                        int hash;
                        if (!int.TryParse(ChildText(el, "Hash"), NumberStyles.Integer, CultureInfo.InvariantCulture, out hash)) continue;

                        Vector3 pos;
                        if (!TryReadVectorChild(el, "Position", out pos)) continue;
                        if (Math.Abs(pos.X) > 12000f || Math.Abs(pos.Y) > 12000f || Math.Abs(pos.Z) > 3000f) continue;

                        Vector3 rot;
                        if (!TryReadVectorChild(el, "Rotation", out rot)) rot = Vector3.Zero;

                        bool dynamic = false;
                        // If the text is not "true" or "false", TryParse leaves dynamic false, so
                        // such props spawn static.
                        bool.TryParse(ChildText(el, "Dynamic"), out dynamic);

                        specs.Add(new MapPropSpec
                        {
                            Hash = hash,
                            Position = pos,
                            Rotation = rot,
                            Dynamic = dynamic
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Jail.props.parse.ex", Path.GetFileName(path) + " | " + ex.Message); } catch { }
            }
            return specs;
        }

        /// <summary>
        /// Creates up to 14 more props per tick until the queue is empty, and logs the final prop
        /// count once, on the tick that drains the queue.
        /// </summary>
        private static void MaintainCustomMapProps(int now)
        {
            try
            {
                if (_pendingMapProps.Count <= 0) return;
                SpawnSomeCustomMapProps(14);
                if (_pendingMapProps.Count == 0)
                {
                    try { OtbCrashTrail.Log("Jail.props.loaded", Path.GetFileName(_loadedMapPropSource) + " props=" + _mapProps.Count.ToString()); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Dequeues specs until it has created budget props or the queue is empty. Specs whose
        /// model is invalid, absent from the game files, or still not loaded after the 80 ms
        /// request are dropped, not requeued, and do not count against the budget. So one call can
        /// consume more entries than its budget. Each created prop is made persistent, frozen and
        /// tracked for cleanup.
        /// </summary>
        private static void SpawnSomeCustomMapProps(int budget)
        {
            int created = 0;
            while (created < budget && _pendingMapProps.Count > 0)
            {
                MapPropSpec spec = _pendingMapProps.Dequeue();
                try
                {
                    Model model = new Model(spec.Hash);
                    if (!model.IsValid || !model.IsInCdImage)
                        continue;

                    try { model.Request(80); } catch { }
                    // A model that is not loaded within the request window is abandoned here; the
                    // spec is already dequeued and is not retried.
                    if (!model.IsLoaded)
                        continue;

                    Prop prop = World.CreateProp(model, spec.Position, spec.Rotation, spec.Dynamic, false);
                    try { model.MarkAsNoLongerNeeded(); } catch { }
                    // The model is released right after creation, whether or not the prop exists,
                    // since the created prop no longer needs the request held.
                    if (prop == null || !prop.Exists()) continue;

                    prop.IsPersistent = true;
                    try { Function.Call(Hash.FREEZE_ENTITY_POSITION, prop, true); } catch { }

                    _mapProps.Add(prop);
                    created++;
                }
                catch { }
            }
        }

        /// <summary>
        /// Spawns a ped at the intake plus the given offset, facing the intake point. It makes the
        /// ped persistent, blocks its reaction to ambient events, arms it with a pistol, and sets
        /// it to stand still indefinitely. It adds a small blue blip named by label and tracks the
        /// ped for MaintainGuards and cleanup. The model request waits up to 800 ms; if creation
        /// fails nothing is tracked.
        /// </summary>
        private static void SpawnGuard(string modelName, Vector3 offset, string label)
        {
            try
            {
                Vector3 pos = _intakePos + offset;
                Model m = new Model(modelName);
                try { m.Request(800); } catch { }
                Ped p = World.CreatePed(m, pos, HeadingTo(pos, _intakePos));
                if (p == null || !p.Exists()) return;
                p.IsPersistent = true;
                p.BlockPermanentEvents = true;
                p.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                try { Function.Call((Hash)0xBB03C38DD3FB7FFDUL, p, true); } catch { }
                try { Function.Call((Hash)0xB128377056A54E2AUL, p, false); } catch { }
                try { p.Weapons.Give(WeaponHash.Pistol, 80, false, true); } catch { }
                try { p.Task.StandStill(-1); } catch { }
                try
                {
                    Blip b = LsFunctions.EnsureBlip(p);
                    if (b != null) { b.Name = label; b.Color = BlipColor.Blue2; b.Scale = 0.55f; }
                }
                catch { }
                _guards.Add(p);
            }
            catch { }
        }

        /// <summary>
        /// Parks one persistent police car 7 m east and 7 m south of the intake on world axes, with
        /// the intake heading and its siren off; tracked for cleanup.
        /// </summary>
        private static void SpawnCruiser()
        {
            try
            {
                Vector3 pos = _intakePos + new Vector3(7f, -7f, 0f);
                Model m = new Model("police");
                try { m.Request(600); } catch { }
                Vehicle v = World.CreateVehicle(m, pos, _intakeHeading);
                if (v == null || !v.Exists()) return;
                v.IsPersistent = true;
                try { v.IsSirenActive = false; } catch { }
                _vehicles.Add(v);
            }
            catch { }
        }

        /// <summary>
        /// Runs at most every 3.5 s. Walking the list backwards lets dead or deleted guards be
        /// removed in place without skipping the next entry. Guards more than 18 m from the intake
        /// are sent back toward it; nearer ones are told to face the player for 1.8 s.
        /// </summary>
        private static void MaintainGuards(int now)
        {
            if (_lastRetaskAtMs != 0 && now - _lastRetaskAtMs < 3500) return;
            _lastRetaskAtMs = now;
            for (int i = _guards.Count - 1; i >= 0; i--)
            {
                try
                {
                    Ped p = _guards[i];
                    if (p == null || !p.Exists() || p.IsDead) { _guards.RemoveAt(i); continue; }
                    p.IsPersistent = true;
                    p.BlockPermanentEvents = true;
                    if (p.Position.DistanceTo(_intakePos) > 18f)
                    {
                        try { Function.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, p, _intakePos.X, _intakePos.Y, _intakePos.Z, 1.2f, 0, false, 786603, 0f); } catch { }
                    }
                    else
                    {
                        try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, GTA.Game.Player.Character, 1800); } catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Outside the custody radius the player is notified and moved to 1.5 m along +Y from the
        /// intake, so they do not land on the marker point itself. Inside the radius nothing
        /// happens.
        /// </summary>
        private static void KeepPlayerInside(Ped player)
        {
            try
            {
                if (player.Position.DistanceTo(_intakePos) <= _custodyRadius) return;
                try { UI.Notify("~o~Custody officer:~s~ stay inside processing."); } catch { }
                try { player.Position = _intakePos + new Vector3(0f, 1.5f, 0f); } catch { }
                try { player.Heading = _intakeHeading; } catch { }
            }
            catch { }
        }

        private static void DrawCustodyMarker()
        {
            try
            {
                // Markers only last one frame, so OnTick redraws this every tick; it sits 1 m
                // below the intake point.
                Function.Call(Hash.DRAW_MARKER, 1, _intakePos.X, _intakePos.Y, _intakePos.Z - 1f,
                    0f, 0f, 0f, 0f, 0f, 0f, 1.4f, 1.4f, 0.5f, 60, 130, 255, 95, false, true, 2, false, 0, 0, false);
            }
            catch { }
        }

        /// <summary>
        /// Keep mission custody from firing common combat controls.
        /// This is local-player control blocking only; NPCs/native mission logic
        /// are left alone.
        /// </summary>
        private static void DisableCustodyCombatControls()
        {
            // Disabled controls reset each frame, which is why OnTick calls this on every tick,
            // including stage 0.
            try
            {
                // Attack/aim/weapon select/reload/melee only.
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 25, true);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 37, true);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 45, true);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 140, true);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 141, true);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 142, true);
            }
            catch { }
        }

        /// <summary>
        /// Ends the scene in a fixed order: take and clear the callback, fade out and pause 800 ms,
        /// hand entities to cleanup, reset state, unfreeze the player, and clear the wanted level.
        /// Without a callback it restores police reactions, sets the maximum wanted level to 5, and
        /// fades in. With one, the player stays ignored and the screen stays dark for the callback
        /// to handle. The callback runs last, after _active is false, so it may start a new intake;
        /// if it throws, the screen is faded back in.
        /// </summary>
        private static void Complete()
        {
            Action cb = null;
            try { cb = _onComplete; } catch { }
            bool hadCallback = cb != null;
            // Clearing before the wait and cleanup means a second call to Complete finds no
            // callback and cannot run it twice.
            _onComplete = null;

            // Fade out and pause so cleanup runs under a black screen.
            try { GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_OUT, 700); } catch { }
            // Blocks this script for 800 ms so the 700 ms fade-out is finished before entities
            // vanish.
            try { GTA.Script.Wait(800); } catch { }

            // Passing false queues the entities on LSL.entitiesCleanUp rather than deleting them
            // immediately.
            CleanupScene(false);
            _active = false;
            _stage = 0;
            _freezePlayerUntilMs = 0;
            try
            {
                Ped player = GTA.Game.Player?.Character;
                if (player != null && player.Exists()) Function.Call(Hash.FREEZE_ENTITY_POSITION, player, false);
            }
            catch { }
            try { GTA.Game.Player.WantedLevel = 0; } catch { }
            // Without a callback nobody else would undo the suppression applied at start, so it is
            // undone here.
            if (!hadCallback)
            {
                // Without a completion callback, restore normal police behaviour here.
                try { GTA.Game.Player.Wanted.SetPoliceIgnorePlayer(false); } catch { }
                try { GTA.Game.Player.Wanted.SetEveryoneIgnorePlayer(false); } catch { }
                try { GTA.Game.MaxWantedLevel = 5; } catch { }
                try { GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_IN, 800); } catch { }
            }
            else
            {
                // The completion callback decides when police behaviour is restored;
                // keep the player ignored until then.
                try { GTA.Game.Player.Wanted.SetPoliceIgnorePlayer(true); } catch { }
                try { GTA.Game.Player.Wanted.SetEveryoneIgnorePlayer(true); } catch { }
                try { GTA.Game.MaxWantedLevel = 0; } catch { }
            }
            try { OtbCrashTrail.Log("Jail.complete", "charge=" + _charge + " source=" + _source); } catch { }
            _charge = "";
            _days = 0;
            _source = "";

            try
            {
                if (cb != null) cb();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Jail.callback.ex", ex.Message); } catch { }
                // A failing callback would otherwise leave the screen faded out, since the
                // callback branch skips the fade-in.
                try { GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_IN, 800); } catch { }
            }
        }

        /// <summary>
        /// Empties all scene lists and the pending prop queue. With delete true the entities are
        /// deleted at once; with false they are passed to LSL.entitiesCleanUp. Guard blips are
        /// always deleted directly. Entities that no longer exist are skipped but still dropped
        /// from the lists.
        /// </summary>
        private static void CleanupScene(bool delete)
        {
            // The loop walks a copy, so the list can be cleared afterwards whatever the loop does.
            foreach (Ped p in _guards.ToList())
            {
                try
                {
                    if (p == null || !p.Exists()) continue;
                    Blip b = p.AttachedBlip;
                    try { if (b != null && b.Exists()) b.Delete(); } catch { }
                    if (delete) p.Delete(); else LSL.entitiesCleanUp.Add(p);
                }
                catch { }
            }
            _guards.Clear();

            foreach (Vehicle v in _vehicles.ToList())
            {
                try
                {
                    if (v == null || !v.Exists()) continue;
                    if (delete) v.Delete(); else LSL.entitiesCleanUp.Add(v);
                }
                catch { }
            }
            _vehicles.Clear();

            foreach (Prop pr in _mapProps.ToList())
            {
                try
                {
                    if (pr == null || !pr.Exists()) continue;
                    if (delete) pr.Delete(); else LSL.entitiesCleanUp.Add(pr);
                }
                catch { }
            }
            _mapProps.Clear();
            // Clearing the queue stops MaintainCustomMapProps from spawning leftover props after
            // the scene ends.
            _pendingMapProps.Clear();
        }

        /// <summary>
        /// Heading in degrees from one point toward another, using the game convention where 0
        /// faces +Y. Example: from the origin toward (1, 0) gives atan2(1, 0) = 90°, negated to
        /// -90. On an exception it falls back to the intake heading.
        /// </summary>
        private static float HeadingTo(Vector3 from, Vector3 to)
        {
            try
            {
                Vector3 d = to - from;
                return (float)(Math.Atan2(d.X, d.Y) * -180.0 / Math.PI);
            }
            catch { return _intakeHeading; }
        }

        /// <summary>
        /// Limits v to [min, max]; for example Clamp(200000, 15000, 180000) returns 180000.
        /// </summary>
        private static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
        /// <summary>
        /// Sorts a copy and takes the middle value, or the mean of the two middle values for even
        /// counts. Examples: {1, 5, 3} gives 3, {1, 2, 3, 4} gives 2.5, and an empty sequence gives
        /// 0.
        /// </summary>
        private static float Median(IEnumerable<float> values)
        {
            List<float> vals = values.OrderBy(v => v).ToList();
            if (vals.Count == 0) return 0f;
            int mid = vals.Count / 2;
            return vals.Count % 2 == 0 ? (vals[mid - 1] + vals[mid]) / 2f : vals[mid];
        }
        /// <summary>
        /// Formats a vector for the log with one decimal per axis in invariant culture, for example
        /// "1690.6,2604.5,45.2".
        /// </summary>
        private static string Vec(Vector3 v) { return v.X.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "," + v.Y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "," + v.Z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Recovers the file path from a "filename:fullpath" source by cutting at the first colon.
        /// Example: "h5.xml:C:\Game\h5.xml" and "ini+h5.xml:C:\Game\h5.xml" both give
        /// "C:\Game\h5.xml", since the first colon falls before the drive letter's colon. Labels
        /// without a colon come back unchanged.
        /// </summary>
        private static string SourcePath(string source)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(source)) return "";
                int idx = source.IndexOf(':');
                if (idx >= 0 && idx + 1 < source.Length) return source.Substring(idx + 1);
                return source;
            }
            catch { return ""; }
        }
        /// <summary>
        /// Returns the text of the first direct child whose name matches case-insensitively, or an
        /// empty string when there is none.
        /// </summary>
        private static string ChildText(XElement el, string name)
        {
            try
            {
                foreach (XElement c in el.Elements())
                {
                    if (string.Equals(c.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)) return c.Value ?? "";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Checks each direct child with the given name in turn and returns the first that has
        /// parsable X, Y and Z children; otherwise value stays zero and the result is false.
        /// </summary>
        private static bool TryReadVectorChild(XElement el, string child, out Vector3 value)
        {
            value = Vector3.Zero;
            try
            {
                foreach (XElement c in el.Elements())
                {
                    if (!string.Equals(c.Name.LocalName, child, StringComparison.OrdinalIgnoreCase)) continue;
                    float x, y, z;
                    if (TryGetChildFloat(c, "X", out x) && TryGetChildFloat(c, "Y", out y) && TryGetChildFloat(c, "Z", out z))
                    {
                        value = new Vector3(x, y, z);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// One queued prop read from a MapObject entry: a signed model hash, world position,
        /// rotation in degrees, and whether it spawns as a dynamic object.
        /// </summary>
        private sealed class MapPropSpec
        {
            public int Hash;
            public Vector3 Position;
            public Vector3 Rotation;
            public bool Dynamic;
        }
    }
}
