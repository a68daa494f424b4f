/*
 * Gives nearby NPCs a simple daily routine by sending each one toward a home or job district based
 * on the in-game clock. OnTick takes a snapshot of nearby peds every few seconds and walks it with
 * a cursor, one ped per tick, handing each to TryRoutePed. That method loads the ped's persistent
 * record and fills any missing routine fields through EnsureRoutine, which derives them from a
 * hash of the fingerprint. It then checks the shift against the clock, compares the ped's current
 * zone to the wanted one and asks for a path to that zone's anchor. A per-handle cooldown map,
 * shared with IsRoutingPed, stops the same ped from being re-routed too often.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia {
    /// <summary>
    /// Lightweight schedule layer for generated NPCs. Identity is the stable
    /// NpcRecord fingerprint, not a SHVDN handle. The routine is deterministic and
    /// cursor-bounded. It only gives a ped a new task when the ped is not in an
    /// active conversation or committed action, is not on route cooldown, and its
    /// current zone does not match the desired role for the local time.
    /// </summary>
    internal static class OtbDailyRoutine {
        /// <summary>
        /// Checked first in OnTick, so clearing it stops all routing without losing the snapshot or
        /// cooldown state.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// The snapshot is refreshed at most once per this many milliseconds, and each refresh
        /// restarts the cursor at zero.
        /// </summary>
        const int REFRESH_MS = 5000;
        /// <summary>
        /// After a successful path request the ped is skipped for this long, and IsRoutingPed
        /// reports true for the same window.
        /// </summary>
        const int ROUTE_COOLDOWN_MS = 90000;
        /// <summary>
        /// With a budget of one, a snapshot of N peds takes N ticks to walk, unless a refresh
        /// restarts it first.
        /// </summary>
        const int PER_TICK_PED_BUDGET = 1;
        const float SCAN_RADIUS = 42f;

        /// <summary>
        /// Destination points keyed by zone label, compared case-insensitively; a wanted zone with
        /// no entry here is never routed.
        /// </summary>
        static readonly Dictionary<string, Vector3> _anchors =
            new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase) {
                { "Davis", new Vector3(102f, -1940f, 20f) },
                { "Strawberry", new Vector3(276f, -1558f, 29f) },
                { "Rancho", new Vector3(491f, -1888f, 25f) },
                { "La Mesa", new Vector3(821f, -1034f, 26f) },
                { "Pillbox Hill", new Vector3(219f, -864f, 30f) },
                { "Downtown", new Vector3(160f, -1004f, 29f) },
                { "Del Perro", new Vector3(-1434f, -586f, 30f) },
                { "Rockford Hills", new Vector3(-702f, -919f, 19f) },
                { "Vinewood", new Vector3(314f, 180f, 103f) },
                { "Vinewood Hills", new Vector3(-575f, 491f, 108f) },
                { "Sandy Shores", new Vector3(1694f, 3592f, 35f) },
                { "Paleto Bay", new Vector3(-112f, 6466f, 31f) }
            };

        /// <summary>
        /// Random home pool used when the first-seen zone has neither an anchor nor a fallback;
        /// every entry has an anchor.
        /// </summary>
        static readonly string[] _homeZones = {
            "Davis", "Strawberry", "Rancho", "La Mesa", "Del Perro",
            "Rockford Hills", "Vinewood", "Vinewood Hills", "Sandy Shores", "Paleto Bay"
        };
        /// <summary>
        /// Eight job districts, all with anchors and no duplicates, so stepping to the next index
        /// always gives a different zone.
        /// </summary>
        static readonly string[] _jobZones = {
            "Downtown", "Pillbox Hill", "La Mesa", "Rockford Hills", "Vinewood",
            "Del Perro", "Davis", "Sandy Shores"
        };
        // Maps sub-zone names to a district anchor, used as home when the
        // first-seen zone has no anchor of its own. Exact anchors above win first.
        static readonly Dictionary<string, string> _fallbackHomeForZone =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "El Burro Heights", "Davis" }, { "El Burro", "Davis" },
                { "Cypress Flats", "La Mesa" },
                { "Murrieta Heights", "Strawberry" }, { "Mission Row", "Strawberry" },
                { "Textile City", "Strawberry" }, { "Little Seoul", "Strawberry" },
                { "La Puerta", "Strawberry" }, { "Chamberlain Hills", "Davis" },
                { "Grove Street", "Davis" }, { "Forum Drive", "Davis" },
                { "Vespucci Beach", "Del Perro" }, { "Vespucci", "Del Perro" },
                { "Vespucci Canals", "Del Perro" }, { "Puerto Del Sol", "Del Perro" },
                { "Hawick", "Vinewood" }, { "Downtown Vinewood", "Vinewood" },
                { "East Vinewood", "Vinewood" }, { "West Vinewood", "Vinewood" },
                { "Mirror Park", "Vinewood" }, { "Banham Canyon", "Rockford Hills" },
                { "Banham Canyon Dr", "Rockford Hills" }, { "Tongva Hills", "Vinewood Hills" },
                { "Tongva Valley", "Vinewood Hills" }, { "Pacific Bluffs", "Rockford Hills" },
                { "Morningwood", "Rockford Hills" }, { "Richman", "Rockford Hills" },
                { "Richman Glen", "Rockford Hills" }, { "GWC and Golfing Society", "Rockford Hills" },
                { "Chumash", "Paleto Bay" }, { "Pacific Ocean", "Paleto Bay" },
                { "Galilee", "Paleto Bay" }, { "Procopio Beach", "Paleto Bay" },
                { "Paleto Forest", "Paleto Bay" }, { "Paleto Cove", "Paleto Bay" },
                { "Mount Chiliad", "Paleto Bay" }, { "Mount Gordo", "Paleto Bay" },
                { "Mount Josiah", "Paleto Bay" }, { "Raton Canyon", "Paleto Bay" },
                { "Tataviam Mountains", "Paleto Bay" }, { "Grapeseed", "Sandy Shores" },
                { "Stab City", "Sandy Shores" }, { "Grand Senora Desert", "Sandy Shores" },
                { "Sandy Shores Airfield", "Sandy Shores" }, { "Harmony", "Sandy Shores" },
                { "Land Act Reservoir", "Sandy Shores" }, { "Alamo Sea", "Sandy Shores" },
                { "Pillbox Hill", "Davis" }, { "Legion Square", "Davis" },
                { "Strawberry Ave", "Strawberry" }
            };

        /// <summary>
        /// Maps a ped handle to the tick count before which it must not be routed again.
        /// </summary>
        static readonly Dictionary<int, int> _nextRouteAtByHandle =
            new Dictionary<int, int>();
        /// <summary>
        /// Snapshot, cursor and refresh time are shared between ticks; Wipe resets all three.
        /// </summary>
        static Ped[] _nearby = null;
        static int _nearbyCursor = 0;
        static int _lastRefreshAtMs = 0;

        public static void OnTick() {
            if (!Enabled) return;
            try {
                int now = Environment.TickCount;
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null || !player.Exists() || player.IsDead) return;
                if (_nearby == null ||
                    unchecked(now - _lastRefreshAtMs) >= REFRESH_MS) {
                    _lastRefreshAtMs = now;
                    _nearbyCursor = 0;
                    try { _nearby = OtbNearbyCache.GetCached(SCAN_RADIUS); }
                    catch { _nearby = null; }
                    // Bounds memory by dropping every cooldown once more than 256 handles pile up,
                    // which makes those peds eligible again.
                    if (_nextRouteAtByHandle.Count > 256) _nextRouteAtByHandle.Clear();
                }
                // Once the cursor passes the end, nothing runs until the next refresh.
                if (_nearby == null || _nearbyCursor >= _nearby.Length) return;
                int processed = 0;
                while (_nearbyCursor < _nearby.Length &&
                       processed < PER_TICK_PED_BUDGET) {
                    Ped ped = _nearby[_nearbyCursor++];
                    processed++;
                    TryRoutePed(ped, player, now);
                }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("DailyRoutine.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Fills in routine fields for existing NpcRecords that lack them.
        /// </summary>
        public static void MigrateExistingRecords() {
            try {
                int changed = 0;
                foreach (OtbCore.NpcRecord rec in OtbCore.AllNpcRecords()) {
                    if (EnsureRoutine(rec)) changed++;
                }
                if (changed > 0) {
                    try { OtbCrashTrail.Log("DailyRoutine.migrate", "records=" + changed); }
                    catch { }
                }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("DailyRoutine.migrate.ex", ex.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Returns true only when it wrote new routine fields, which is what MigrateExistingRecords
        /// counts; records without a model hash or fingerprint are left alone.
        /// </summary>
        public static bool EnsureRoutine(OtbCore.NpcRecord rec) {
            if (rec == null || rec.ModelHash == 0 ||
                string.IsNullOrEmpty(rec.Fingerprint)) return false;
            // A generated shift never has equal start and end, so a record filled here is not
            // regenerated on later calls.
            if (!string.IsNullOrEmpty(rec.HomeZone) &&
                !string.IsNullOrEmpty(rec.JobZone) &&
                !string.IsNullOrEmpty(rec.WeekdayPattern) &&
                rec.ShiftEnd != rec.ShiftStart) return false;

            // The same fingerprint always yields the same seed, and so the same home, job and
            // shift.
            int seed = StableHash(rec.Fingerprint);
            rec.HomeZone = PickHomeZone(rec.FirstSeenZone, seed);
            rec.JobZone = PickJobZone(seed, rec.HomeZone);
            // One value in eight gives a night shift, starting between minute 1200 and 1289 and
            // ending between 240 and 329, so start is always greater than end and the shift wraps
            // past midnight.
            int sched = Positive(seed / 17) % 8;
            if (sched == 0) {
                rec.WeekdayPattern = "night";
                rec.ShiftStart = 1200 + Positive(seed / 29) % 90;
                rec.ShiftEnd = 240 + Positive(seed / 31) % 90;
            } else {
                // 1 is weekend, 2 or 3 is retail, 4 is flex and 5 to 7 is weekdays.
                rec.WeekdayPattern = sched == 1 ? "weekend" :
                    sched == 2 || sched == 3 ? "retail" :
                    sched == 4 ? "flex" : "weekdays";
                rec.ShiftStart = 420 + Positive(seed / 23) % 240; // 07:00–11:00
                // The end lands 420 to 599 minutes after the start, at most 659 + 599 = 1258, so
                // day shifts never wrap; for example, a start of 420 plus 420 gives an end of 840.
                rec.ShiftEnd = (rec.ShiftStart + 420 + Positive(seed / 37) % 180) % 1440;
            }
            return true;
        }

        /// <summary>
        /// Setting the snapshot to null forces a fresh scan on the next tick.
        /// </summary>
        public static void Wipe() {
            try {
                _nearby = null;
                _nearbyCursor = 0;
                _lastRefreshAtMs = 0;
                _nextRouteAtByHandle.Clear();
            } catch { }
        }

        /// <summary>
        /// True while a successful route's cooldown is still running for this handle; handle 0 is
        /// always false.
        /// </summary>
        public static bool IsRoutingPed(int handle) {
            try {
                int until;
                return handle != 0 && _nextRouteAtByHandle.TryGetValue(handle, out until) &&
                       unchecked(until - Environment.TickCount) > 0;
            } catch { return false; }
        }

        /// <summary>
        /// Skips the player, peds in a live conversation, peds with a committed action and peds on
        /// cooldown, in that order, before any record is touched. The cooldown is stamped only when
        /// the path request succeeds, so a failed request is retried when the cursor next reaches
        /// the ped.
        /// </summary>
        static void TryRoutePed(Ped ped, Ped player, int now) {
            try {
                if (ped == null || ped == player || !ped.Exists()) return;
                int handle = ped.Handle;
                if (handle == 0) return;
                try { if (PremiumLiveDialog.IsActiveConvoTarget(handle)) return; } catch { }
                try { if (OtbActionCommitment.IsCommitted(handle)) return; } catch { }
                int until;
                if (_nextRouteAtByHandle.TryGetValue(handle, out until) &&
                    unchecked(until - now) > 0) return;
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecordForRoutine(ped);
                if (rec == null) return;
                EnsureRoutine(rec);
                string role = IsWorkingNow(rec) ? "job" : "home";
                string wanted = role == "job" ? rec.JobZone : rec.HomeZone;
                if (string.IsNullOrEmpty(wanted)) return;
                string current = "";
                // If the zone lookup fails, the label stays empty, ZoneMatches returns false and
                // the ped is routed anyway.
                try { current = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(ped.Position) ?? ""; }
                catch { }
                if (ZoneMatches(current, wanted)) return;
                Vector3 anchor;
                if (!TryGetAnchor(wanted, out anchor)) return;
                if (OtbAmbientBehavior.TryPathToRoutineDestination(ped, anchor, role)) {
                    _nextRouteAtByHandle[handle] = now + ROUTE_COOLDOWN_MS;
                    try {
                        OtbCrashTrail.Log("DailyRoutine.route",
                            "fp=" + rec.Fingerprint + " role=" + role +
                            " from=" + current + " to=" + wanted);
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Reads the game clock as a minute of the day from 0 to 1439. For a wrapping shift from
        /// 1230 to 270, minute 60 counts as working. The day test uses the current clock day, so
        /// the hours after midnight of a night shift are judged against the next day. Any exception
        /// means "home".
        /// </summary>
        static bool IsWorkingNow(OtbCore.NpcRecord rec) {
            try {
                int day = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_WEEK);
                int minute = Function.Call<int>(Hash.GET_CLOCK_HOURS) * 60 +
                             Function.Call<int>(Hash.GET_CLOCK_MINUTES);
                if (!WorksOnDay(rec.WeekdayPattern, day)) return false;
                // Start greater than end marks a shift that crosses midnight, so either side of
                // midnight counts as working.
                if (rec.ShiftStart > rec.ShiftEnd)
                    return minute >= rec.ShiftStart || minute < rec.ShiftEnd;
                return minute >= rec.ShiftStart && minute < rec.ShiftEnd;
            } catch { return false; }
        }

        static bool WorksOnDay(string pattern, int day) {
            if (pattern == "weekend") return day == 0 || day == 6;
            if (pattern == "retail") return day != 1; // closed Monday
            if (pattern == "flex") return day != 0 && day != 3; // off Sunday and Wednesday
            // The "weekdays" and "night" patterns, and any unknown pattern, work only on days 1 to
            // 5.
            return day >= 1 && day <= 5;
        }

        /// <summary>
        /// Prefers the first-seen zone when it has its own anchor, then its district fallback, and
        /// otherwise picks from the home pool by seed.
        /// </summary>
        static string PickHomeZone(string origin, int seed) {
            if (!string.IsNullOrEmpty(origin) && _anchors.ContainsKey(origin)) return origin;
            string district;
            if (!string.IsNullOrEmpty(origin) &&
                _fallbackHomeForZone.TryGetValue(origin, out district)) return district;
            return _homeZones[Positive(seed) % _homeZones.Length];
        }

        static string PickJobZone(int seed, string home) {
            // If the seeded job matches home, it takes the next entry, wrapping from index 7 to 0;
            // for example, index 6 "Davis" with home Davis becomes index 7 "Sandy Shores".
            string job = _jobZones[Positive(seed / 11) % _jobZones.Length];
            if (string.Equals(job, home, StringComparison.OrdinalIgnoreCase))
                job = _jobZones[(Positive(seed / 11) + 1) % _jobZones.Length];
            return job;
        }

        /// <summary>
        /// A null zone is looked up as empty; when nothing matches, the anchor is Vector3.Zero and
        /// the result is false, so the caller skips the ped.
        /// </summary>
        static bool TryGetAnchor(string zone, out Vector3 anchor) {
            if (_anchors.TryGetValue(zone ?? "", out anchor)) return true;
            foreach (KeyValuePair<string, Vector3> kv in _anchors) {
                if (ZoneMatches(zone, kv.Key)) { anchor = kv.Value; return true; }
            }
            anchor = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Empty or null on either side never matches, so an unknown current zone always counts as
        /// "not there yet".
        /// </summary>
        static bool ZoneMatches(string actual, string expected) {
            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected)) return false;
            if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// This is 32-bit FNV-1a over the UTF-16 characters, masked to a non-negative value so seed
        /// divisions and modulo stay non-negative.
        /// </summary>
        static int StableHash(string text) {
            unchecked {
                uint h = 2166136261;
                string s = text ?? "";
                for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619;
                return (int)(h & int.MaxValue);
            }
        }
        /// <summary>
        /// Math.Abs throws on int.MinValue, so that single value is mapped to int.MaxValue.
        /// </summary>
        static int Positive(int value) {
            return value == int.MinValue ? int.MaxValue : Math.Abs(value);
        }
    }
}
