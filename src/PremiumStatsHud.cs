/*
 * Keeps running totals of the player's deals and event outcomes and draws them as a text panel for
 * premium users. Other code reports events through the Note methods, which bump static counters.
 * Tick is meant to run every frame: it reads the toggle control and, when the panel should show,
 * calls Render. Render builds the lines from the counters plus TopArchetype, BestZone and
 * SessionDuration, and paints each one with DrawText. Save and Load move only the lifetime
 * counters and the per-archetype map to and from XML, so the session counters begin at zero each
 * time the script loads.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Control = GTA.Control;

namespace RaldaLia
{
    internal static class PremiumStatsHud
    {
        public static bool Enabled = true;
        public static int ToggleControl = 167;   // (167 = F6)
        public static int ToggleMode = 1;        // 0=hold, 1=press_toggle
        public static int Anchor = 0;            // 0=Top Right, 1=Top Left

        public static int LifetimeDeals = 0;
        public static long LifetimeEarned = 0;
        /// <summary>
        /// Deal count per archetype name, matched ignoring case so names that differ only in case
        /// share one entry; Load clears and refills it.
        /// </summary>
        public static Dictionary<string, int> DealsByArchetype = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public static int CaribbeanRunsCompleted = 0;
        public static int FedRaidsSurvived = 0;
        public static int RivalsScattered = 0;
        public static int SupplyShortagesUsed = 0;

        /// <summary>
        /// Save does not write the session counters, so they restart at zero on every script load.
        /// </summary>
        public static int SessionDeals = 0;
        public static long SessionEarned = 0;
        /// <summary>
        /// Captured once, when the class's static fields are initialized, and used as the zero
        /// point for SessionDuration.
        /// </summary>
        private static readonly int SessionStartGameTime = Game.GameTime;

        /// <summary>
        /// Latched visibility for press-toggle mode; it persists between frames and is ignored in
        /// hold mode.
        /// </summary>
        private static bool toggled = false;

        /// <summary>
        /// Each sale adds one deal and the amount to both the lifetime and session totals, then
        /// bumps the archetype entry. Exceptions are swallowed so a reporting call never disrupts
        /// its caller.
        /// </summary>
        public static void NoteSale(string archetypeName, long amount)
        {
            try
            {
                LifetimeDeals++;
                SessionDeals++;
                LifetimeEarned += amount;
                SessionEarned += amount;

                // Null or empty names are counted under "Unknown". A missing key starts from zero,
                // so the first sale of a type stores 1.
                string k = string.IsNullOrEmpty(archetypeName) ? "Unknown" : archetypeName;
                int v;
                if (!DealsByArchetype.TryGetValue(k, out v)) v = 0;
                DealsByArchetype[k] = v + 1;
            }
            catch { }
        }

        public static void NoteCaribbeanRunCompleted()
        {
            try { CaribbeanRunsCompleted++; } catch { }
        }

        public static void NoteFedRaidSurvived()
        {
            try { FedRaidsSurvived++; } catch { }
        }

        public static void NoteRivalScattered()
        {
            try { RivalsScattered++; } catch { }
        }

        public static void NoteSupplyShortageUsed()
        {
            try { SupplyShortagesUsed++; } catch { }
        }

        public static void LoadFromIni(ScriptSettings ini)
        {
            // Each key falls back to the same default as the field initializer when it is absent.
            Enabled = ini.GetValue<bool>("STATS_HUD", "ENABLED", true);
            ToggleControl = ini.GetValue<int>("STATS_HUD", "TOGGLE_CONTROL", 167);
            ToggleMode = ini.GetValue<int>("STATS_HUD", "TOGGLE_MODE", 1);
            Anchor = ini.GetValue<int>("STATS_HUD", "ANCHOR", 0);
        }

        public static void Tick()
        {
            if (!Enabled) return;
            // Non-premium players still get feedback: pressing the toggle asks PremiumLicense to
            // show its locked notice, and nothing is drawn.
            if (!LSL.IsPremium)
            {
                try
                {
                    if (RaldaLia.Compat.GameCompat.IsControlJustPressed(2, (Control)ToggleControl))
                    {
                        PremiumLicense.NotifyLockedOnce("Stats HUD");
                    }
                }
                catch { }
                return;
            }

            bool show;
            try
            {
                // Mode 1 flips on the frame the control goes down, so one press shows the panel
                // and the next hides it; any other mode shows it only while the control is held.
                if (ToggleMode == 1)
                {
                    if (RaldaLia.Compat.GameCompat.IsControlJustPressed(2, (Control)ToggleControl)) toggled = !toggled;
                    show = toggled;
                }
                else
                {
                    show = RaldaLia.Compat.GameCompat.IsControlPressed(2, (Control)ToggleControl);
                }
            }
            catch { show = false; }

            if (!show) return;

            // Drawing errors are swallowed so one bad frame does not break the caller's tick.
            try { Render(); } catch { }
        }

        /// <summary>
        /// Returns the archetype with the highest count, along with that count. The strict
        /// greater-than keeps the first one met on ties. An empty map returns "—" with 0, which
        /// makes Render leave out the deals suffix.
        /// </summary>
        private static string TopArchetype(out int topCount)
        {
            string top = "—";
            topCount = 0;
            foreach (KeyValuePair<string, int> kv in DealsByArchetype)
            {
                if (kv.Value > topCount)
                {
                    topCount = kv.Value;
                    top = kv.Key;
                }
            }
            return top;
        }

        /// <summary>
        /// Picks the area with the highest Reputation, skipping null entries, and shows that
        /// reputation rounded to a whole number, so 72.6 prints as "(rep 73)". No areas, or any
        /// failure, yields "—".
        /// </summary>
        private static string BestZone()
        {
            try
            {
                if (LSL.areas == null || LSL.areas.Count == 0) return "—";
                float best = float.MinValue;
                string bestName = "—";
                foreach (Area a in LSL.areas)
                {
                    if (a == null) continue;
                    if (a.Reputation > best)
                    {
                        best = a.Reputation;
                        bestName = a.Name + " (rep " + a.Reputation.ToString("0") + ")";
                    }
                }
                return bestName;
            }
            catch { return "—"; }
        }

        /// <summary>
        /// Elapsed game time since SessionStartGameTime in whole hours and minutes, with seconds
        /// dropped. For example, 3,725,000 ms is 3725 s, which gives "1h 2m"; under an hour only
        /// minutes show, such as "45m".
        /// </summary>
        private static string SessionDuration()
        {
            try
            {
                int ms = Game.GameTime - SessionStartGameTime;
                int totalSec = ms / 1000;
                int hours = totalSec / 3600;
                int mins = (totalSec % 3600) / 60;
                if (hours > 0) return hours.ToString() + "h " + mins.ToString() + "m";
                return mins.ToString() + "m";
            }
            catch { return "—"; }
        }

        private static string FormatMoney(long n)
        {
            // Invariant culture gives comma grouping regardless of the player's locale, so 1234567
            // prints as "$1,234,567".
            try { return "$" + n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture); }
            catch { return "$" + n.ToString(); }
        }

        /// <summary>
        /// Builds the panel text fresh on each call, using ~b~, ~y~ and ~g~ colour codes and ~s~ to
        /// reset to the default colour.
        /// </summary>
        private static void Render()
        {
            int topCount;
            string top = TopArchetype(out topCount);

            var lines = new List<string>
            {
                "~b~RaldaLia Premium Stats~s~",
                "",
                "Total deals     ~y~" + LifetimeDeals.ToString("N0"),
                "Total earned    ~g~" + FormatMoney(LifetimeEarned),
                "Top archetype   ~y~" + top + (topCount > 0 ? " (" + topCount.ToString() + " deals)" : ""),
                "Best zone       ~y~" + BestZone(),
                "",
                "Session deals   ~y~" + SessionDeals.ToString("N0"),
                "Session earned  ~g~" + FormatMoney(SessionEarned),
                "Session time    ~y~" + SessionDuration(),
                "",
                "Caribbean runs  ~y~" + CaribbeanRunsCompleted.ToString(),
                "Raids survived  ~y~" + FedRaidsSurvived.ToString(),
                "Rivals scattered~y~" + RivalsScattered.ToString()
            };

            // These are layout-space values that DrawText converts with OtbUiSprites.NormX and
            // NormY. Anchor 0 puts the panel at x 1510; any other value puts it at x 30.
            int x = Anchor == 0 ? 1510 : 30;
            int y = 200;
            int width = 380;
            int lineHeight = 24;
            int padding = 12;
            // Height grows with the line count: the 14 lines give 12*2 + 14*24 = 360.
            int height = padding * 2 + lines.Count * lineHeight;

            try
            {
                // The background is drawn before the text lines, with alpha 160 of 255 so it is
                // semi-transparent.
                OtbUiSprites.FillRect(x, y, width, height, System.Drawing.Color.FromArgb(160, 0, 0, 0));
            }
            catch { }

            int drawY = y + padding;
            foreach (string line in lines)
            {
                // A line that fails is skipped on its own, but drawY still advances so later lines
                // keep their slots; the empty strings act as spacers.
                try { DrawText(line, x + padding, drawY, width - padding * 2); } catch { }
                drawY += lineHeight;
            }
        }

        /// <summary>
        /// Sets font, scale, colour, shadow and outline for the next text command, then draws one
        /// string at a point converted from layout coordinates. These style settings apply to a
        /// single text draw, so they are repeated for every line.
        /// </summary>
        private static void DrawText(string text, int x, int y, int width)
        {
            try
            {
                Function.Call(Hash.SET_TEXT_FONT, 0);
                // The base scale of 0.36 passes through OtbUiSprites.TextScale and is then applied
                // equally to both axes.
                float s = OtbUiSprites.TextScale(0.36f);
                Function.Call(Hash.SET_TEXT_SCALE, s, s);
                Function.Call(Hash.SET_TEXT_COLOUR, 240, 240, 240, 255);
                Function.Call(Hash.SET_TEXT_DROP_SHADOW);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                // The "STRING" format with a player-name substring lets the game display arbitrary
                // text with its ~ colour codes; null becomes an empty string.
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text ?? "");
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, OtbUiSprites.NormX(x), OtbUiSprites.NormY(y));
            }
            catch { }
        }

        /// <summary>
        /// Writes the lifetime totals as child elements and each archetype as an Entry with name
        /// and count attributes. If building fails, an empty PremiumStats element is returned.
        /// </summary>
        public static XElement Save()
        {
            try
            {
                var root = new XElement("PremiumStats");
                root.Add(new XElement("LifetimeDeals", LifetimeDeals));
                root.Add(new XElement("LifetimeEarned", LifetimeEarned));
                root.Add(new XElement("CaribbeanRunsCompleted", CaribbeanRunsCompleted));
                root.Add(new XElement("FedRaidsSurvived", FedRaidsSurvived));
                root.Add(new XElement("RivalsScattered", RivalsScattered));
                root.Add(new XElement("SupplyShortagesUsed", SupplyShortagesUsed));

                var byArch = new XElement("DealsByArchetype");
                foreach (KeyValuePair<string, int> kv in DealsByArchetype)
                {
                    byArch.Add(new XElement("Entry",
                        new XAttribute("name", kv.Key),
                        new XAttribute("count", kv.Value)));
                }
                root.Add(byArch);
                return root;
            }
            catch { return new XElement("PremiumStats"); }
        }

        /// <summary>
        /// Missing elements read as 0 through nullable casts. A malformed number throws and is
        /// caught, so fields set before it keep their new values while the rest keep their old
        /// ones.
        /// </summary>
        public static void Load(XElement el)
        {
            if (el == null) return;
            try
            {
                LifetimeDeals = (int?)el.Element("LifetimeDeals") ?? 0;
                LifetimeEarned = (long?)el.Element("LifetimeEarned") ?? 0;
                CaribbeanRunsCompleted = (int?)el.Element("CaribbeanRunsCompleted") ?? 0;
                FedRaidsSurvived = (int?)el.Element("FedRaidsSurvived") ?? 0;
                RivalsScattered = (int?)el.Element("RivalsScattered") ?? 0;
                SupplyShortagesUsed = (int?)el.Element("SupplyShortagesUsed") ?? 0;

                // The archetype map is cleared before reading, so saved entries replace the
                // current ones rather than merge with them. Unnamed entries are skipped, and a
                // repeated name keeps its last count.
                DealsByArchetype.Clear();
                var by = el.Element("DealsByArchetype");
                if (by != null)
                {
                    foreach (XElement e in by.Elements("Entry"))
                    {
                        string name = (string)e.Attribute("name") ?? "";
                        int count = (int?)e.Attribute("count") ?? 0;
                        if (!string.IsNullOrEmpty(name)) DealsByArchetype[name] = count;
                    }
                }
            }
            catch { }
        }
    }
}
