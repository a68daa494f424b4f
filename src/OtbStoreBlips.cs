using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>Spawns a map blip for every store/shop in the weed economy. Trigger data lives in
    /// <c>OnTheBlock_StoreBlips.xml</c> (resolved through the data file path). The file has one
    /// &lt;blip/&gt; per purchase/sell node with the marker position, sprite, name, and (optionally)
    /// color. If the file is missing, the miss is logged and nothing else happens.
    ///
    /// Blips are created once per session and are not touched again on later ticks.
    /// There is one spawn pass after the world has loaded, guarded by one flag.</summary>
    internal static class OtbStoreBlips
    {
        /// <summary>Registry default: <b>true</b>. Store blips are placed unless the INI
        /// turns them off.</summary>
        public static bool Enabled = true;

        /// <summary>
        /// Owns every blip this class created; Reset removes exactly these, so a blip built outside
        /// this list is never torn down here.
        /// </summary>
        private static readonly List<Blip> _blips = new List<Blip>();
        /// <summary>
        /// Set after the first attempt, success or failure; only Reset clears it, which allows
        /// another spawn pass.
        /// </summary>
        private static bool _spawned;

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            // A missing or unreadable key leaves Enabled true, so blips stay on by default.
            try { Enabled = ini.GetValue<bool>("STOREBLIPS", "ENABLED", true); } catch { }
        }

        public static void OnTick()
        {
            if (!Enabled || _spawned) return;
            try
            {
                Ped pp = LSL.player?.Character;
                // Returns without setting _spawned, so the check repeats every tick until a live
                // player ped exists.
                if (pp == null || !pp.Exists()) return;   // no world yet — try again next tick
                EnsureBlips();                            // once: from data
                _spawned = true;
            }
            catch (Exception _ex) { _spawned = true;   // failing once shouldn't jackhammer
                try { OtbCrashTrail.Log("StoreBlips.tick.ex", _ex.Message); } catch { } }
        }

        private static void EnsureBlips()
        {
            string p;
            try { p = LSL.DataFile("OnTheBlock_StoreBlips.xml"); } catch { return; }
            if (string.IsNullOrEmpty(p) || !File.Exists(p))
            {
                try { OtbCrashTrail.Log("StoreBlips.nofile", p ?? ""); } catch { }
                return;
            }
            var rows = Parse(p);
            int built = 0;
            foreach (Row r in rows)
            {
                try
                {
                    Blip b = World.CreateBlip(r.Pos);
                    // A blip that failed to create is skipped and not counted, so the logged total
                    // can be lower than the row count.
                    if (b == null || !b.Exists()) continue;
                    // Each property is set on its own, so an invalid sprite or colour value does
                    // not stop the name or range from being applied.
                    try { b.Sprite = (BlipSprite)r.Sprite; } catch { }
                    try { b.Name = r.Name; } catch { }
                    try { b.Color = (BlipColor)r.Color; } catch { }
                    try { Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, b, r.ShortRange); } catch { }
                    _blips.Add(b);
                    built++;
                }
                catch { }
            }
            // Logged as built/parsed, e.g. "7/9" when two of nine rows gave no blip.
            try { OtbCrashTrail.Log("StoreBlips.made", built.ToString() + "/" + rows.Count.ToString()); } catch { }
        }

        private static List<Row> Parse(string path)
        {
            var rows = new List<Row>();
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                XmlNodeList nodes = doc.SelectNodes("//blip");
                if (nodes == null) return rows;
                foreach (XmlNode n in nodes)
                {
                    try
                    {
                        // Node attributes are read below without a null check, so attribute-less
                        // nodes have to be dropped here.
                        if (n.Attributes == null) continue;   // a node with no attributes is junk
                        string nm = StringAttr(n, "name", "Store");
                        // Entries named Weed Farm are skipped; that place gets no store blip.
                        if (nm.Equals("Weed Farm", StringComparison.OrdinalIgnoreCase)) continue;
                        float x = FloatAttr(n, "x"), y = FloatAttr(n, "y"), z = FloatAttr(n, "z");
                        // F returns 0 for an absent or unparsable coordinate, so an entry at
                        // exactly the origin is treated as having no position and is dropped.
                        if (x == 0f && y == 0f && z == 0f) continue;   // missing position attributes
                        var row = new Row
                        {
                            Pos = new Vector3(x, y, z),
                            Sprite = (int)FloatAttr(n, "sprite", (float)(int)BlipSprite.Store),
                            Name = nm,
                            Color = (int)FloatAttr(n, "color", (float)(int)BlipColor.White),
                            ShortRange = StringAttr(n, "shortrange", "false").Equals("true",
                                StringComparison.OrdinalIgnoreCase)
                        };
                        rows.Add(row);
                    }
                    catch { }   // one bad row must not lose the rest
                }
            }
            catch (Exception _ex) { try { OtbCrashTrail.Log("StoreBlips.parse.ex", _ex.Message); } catch { } }
            // On a load or XPath failure this is empty or holds only the rows read before the
            // error.
            return rows;
        }

        private static float FloatAttr(XmlNode n, string attr, float def = 0f)
        {
            try
            {
                var a = n.Attributes[attr];   // .Attributes can be null
                if (a == null) return def;
                // Invariant culture keeps "12.5" parsing the same on systems whose locale uses a
                // comma as the decimal separator.
                return float.Parse(a.Value, CultureInfo.InvariantCulture);
            }
            catch { return def; }
        }

        private static string StringAttr(XmlNode n, string attr, string def)
        {
            try { var a = n.Attributes[attr]; return a == null ? def : a.Value; } catch { return def; }
        }

        /// <summary>Tears down created blips through the script-side Compat extension.</summary>
        public static void Reset()
        {
            try { foreach (Blip b in _blips) { try { BlipCompatExtensions.Remove(b); } catch { } } } catch { }
            _blips.Clear();
            // After a reset, the next OnTick builds the blips again from the file.
            _spawned = false;
        }

        private sealed class Row
        {
            public Vector3 Pos;
            public int Sprite;
            public string Name;
            public int Color;
            public bool ShortRange;
        }
    }
}
