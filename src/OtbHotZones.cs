using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using LSL = RaldaLia.LSL;

namespace RaldaLia
{
    /// <summary>
    /// V3.4 Hot Zone heat registry. Tracks recent crimes by zone name with a
    /// rolling game-time window. When ≥3 crimes land in a zone within 7
    /// in-game days, the zone tags as "hot" and the player is notified.
    /// Other systems query IsZoneHot / IsCurrentZoneHot to react to it.
    ///
    /// "Zone" key is the WorldCompat.GetZoneNameLabel(pos) result.
    /// </summary>
    internal static class OtbHotZones
    {
        public static bool Enabled = true;

        private sealed class ZoneHeat
        {
            public string ZoneName;
            /// <summary>
            /// Each entry is a Game.GameTime stamp in milliseconds. RegisterCrime and OnTick trim
            /// out any stamp older than the window.
            /// </summary>
            public List<int> CrimeTimes = new List<int>();
            public bool IsHot;
            public int LastCrimeAtGameTime;
            public int HotSinceGameTime;
        }

        /// <summary>
        /// Keys ignore case, so zone labels that differ only in case share one heat entry.
        /// </summary>
        private static readonly Dictionary<string, ZoneHeat> _zones
            = new Dictionary<string, ZoneHeat>(StringComparer.OrdinalIgnoreCase);

        // 7 in-game days = 7 * 24 * 60 * 1000 ms of GTA's GetGameTime.
        // 3 crimes in that window flags a zone hot. After the zone goes
        // 30 in-game days with NO new crimes, it cools off automatically.
        private const int HOT_THRESHOLD_CRIMES = 3;
        /// <summary>
        /// 7*24*60*1000 is 10,080,000 ms. This treats one in-game minute as 1,000 ms of game time.
        /// </summary>
        private const int HOT_WINDOW_GAMETIME_MS = 7 * 24 * 60 * 1000;    // 7 days
        /// <summary>
        /// 43,200,000 ms. This still fits in an int, but it stretches the window far past the 7-day
        /// hot window.
        /// </summary>
        private const int HOT_DECAY_GAMETIME_MS  = 30 * 24 * 60 * 1000;   // 30 days

        private static int _lastTickAtMs = 0;
        private const int TICK_INTERVAL_MS = 60000;  // 1 minute

        public static void RegisterCrime(Vector3 scenePos)
        {
            if (!Enabled) return;
            try
            {
                string zone = "";
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(scenePos) ?? ""; } catch { }
                // A blank zone label drops the crime entirely, so crimes outside any labelled zone
                // never count toward heat.
                if (string.IsNullOrWhiteSpace(zone)) return;

                int nowMs = Game.GameTime;
                ZoneHeat z;
                if (!_zones.TryGetValue(zone, out z))
                {
                    z = new ZoneHeat { ZoneName = zone };
                    _zones[zone] = z;
                }
                z.CrimeTimes.Add(nowMs);
                z.LastCrimeAtGameTime = nowMs;

                // Drop crimes older than the window — rolling counter, not
                // a permanent tally, so heat cools as the player lays low.
                int cutoff = nowMs - HOT_WINDOW_GAMETIME_MS;
                // Trimming happens after the add, so the current crime always counts. Example:
                // stamps at 0, 5M and 11M leave two once 0 falls past the cutoff.
                z.CrimeTimes.RemoveAll(t => t < cutoff);

                // The zone flips to hot only once. Further crimes while hot just extend
                // LastCrimeAtGameTime and do not notify again.
                if (!z.IsHot && z.CrimeTimes.Count >= HOT_THRESHOLD_CRIMES)
                {
                    z.IsHot = true;
                    z.HotSinceGameTime = nowMs;
                    try { UI.Notify("~r~" + zone + " IS HOT~s~ — locals are watching, cops patrolling, stores closing up on you."); } catch { }
                    try { OtbCrashTrail.Log("HotZones.flipped", zone + " (" + z.CrimeTimes.Count + " crimes)"); } catch { }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("HotZones.register.ex", ex.Message); } catch { } }
        }

        public static bool IsZoneHot(string zoneName)
        {
            if (!Enabled) return false;
            if (string.IsNullOrWhiteSpace(zoneName)) return false;
            ZoneHeat z;
            return _zones.TryGetValue(zoneName, out z) && z != null && z.IsHot;
        }

        public static bool IsCurrentZoneHot()
        {
            try
            {
                Vector3 p = LSL.player?.Character?.Position ?? Vector3.Zero;
                string zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(p) ?? "";
                return IsZoneHot(zone);
            }
            catch { return false; }
        }

        // Cool off — un-flag zones with no crimes in the last HOT_DECAY_GAMETIME_MS.
        // Fires roughly once per minute of real time.
        public static void OnTick()
        {
            if (!Enabled) return;
            // The throttle uses real time (TickCount), while the cutoffs below use game time.
            // Fewer than 60 s of real time between calls does nothing.
            int nowMs = Environment.TickCount;
            if (_lastTickAtMs != 0 && nowMs - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = nowMs;
            try
            {
                int gameMs = Game.GameTime;
                int cooldownCutoff = gameMs - HOT_DECAY_GAMETIME_MS;
                int windowCutoff = gameMs - HOT_WINDOW_GAMETIME_MS;
                foreach (var kv in _zones)
                {
                    var z = kv.Value;
                    if (z == null) continue;
                    // Roll the window
                    z.CrimeTimes.RemoveAll(t => t < windowCutoff);
                    // Cool off
                    if (z.IsHot && z.LastCrimeAtGameTime < cooldownCutoff)
                    {
                        z.IsHot = false;
                        // Clearing the list means three new crimes are needed to make the zone hot
                        // again.
                        z.CrimeTimes.Clear();
                        try { UI.Notify("~g~" + z.ZoneName + " cooled off~s~ — heat decayed after a clean stretch."); } catch { }
                        try { OtbCrashTrail.Log("HotZones.cooled", z.ZoneName); } catch { }
                    }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("HotZones.tick.ex", ex.Message); } catch { } }
        }

        public static XElement ToXml()
        {
            XElement root = new XElement("HotZones");
            try
            {
                foreach (var kv in _zones)
                {
                    var z = kv.Value;
                    if (z == null) continue;
                    XElement zx = new XElement("Z",
                        new XAttribute("n", z.ZoneName ?? ""),
                        new XAttribute("h", z.IsHot ? 1 : 0),
                        new XAttribute("hs", z.HotSinceGameTime),
                        new XAttribute("lc", z.LastCrimeAtGameTime));
                    foreach (int t in z.CrimeTimes) zx.Add(new XElement("c", t));
                    root.Add(zx);
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(XElement x)
        {
            // The registry is wiped before parsing, so a null or broken element leaves it empty,
            // or only partly filled if parsing throws midway.
            _zones.Clear();
            if (x == null) return;
            try
            {
                foreach (var zx in x.Elements("Z"))
                {
                    var z = new ZoneHeat
                    {
                        ZoneName = (string)zx.Attribute("n") ?? "",
                        IsHot = ((int?)zx.Attribute("h") ?? 0) == 1,
                        HotSinceGameTime = (int?)zx.Attribute("hs") ?? 0,
                        LastCrimeAtGameTime = (int?)zx.Attribute("lc") ?? 0
                    };
                    foreach (var c in zx.Elements("c")) z.CrimeTimes.Add((int)c);
                    // Entries without a name are dropped. A duplicate name keeps the last entry
                    // read.
                    if (!string.IsNullOrEmpty(z.ZoneName)) _zones[z.ZoneName] = z;
                }
                // Stamps from an earlier session can sit ahead of the current game timer; shift
                // them back so the newest one lands on now and relative ages are kept.
                int nowMs = Game.GameTime;
                int maxMs = int.MinValue;
                foreach (var z in _zones.Values)
                {
                    maxMs = Math.Max(maxMs, Math.Max(z.LastCrimeAtGameTime, z.HotSinceGameTime));
                    foreach (int t in z.CrimeTimes) maxMs = Math.Max(maxMs, t);
                }
                if (maxMs > nowMs)
                {
                    int shift = nowMs - maxMs;
                    foreach (var z in _zones.Values)
                    {
                        z.LastCrimeAtGameTime += shift;
                        z.HotSinceGameTime += shift;
                        for (int i = 0; i < z.CrimeTimes.Count; i++) z.CrimeTimes[i] += shift;
                    }
                }
            }
            catch { }
        }
    }
}
