/*
 * Tracks, for each named area, how much the player has sold against a growing rival presence, and
 * moves control of the area between neutral, the player and rival gangs; it does this only for
 * premium users while enabled. NoteSale adds sold grams and can capture a zone for the player.
 * Tick is throttled to a game-minute interval: it decays player volume, grows rival volume, hands
 * zones to a random rival once rivals pull far enough ahead, and pays daily income for player-held
 * zones. GetSaleMultiplier lets pricing code apply a bonus in owned zones. All state lives in one
 * case-insensitive map keyed by area name, which Save and Load round-trip through XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    internal static class PremiumTurfWars
    {
        /// <summary>
        /// Tick finds rivals by excluding Neutral and Player, so any member added here becomes a
        /// possible random rival controller.
        /// </summary>
        public enum Faction
        {
            Neutral = 0,
            Player = 1,
            Rival_DavisFamilies = 2,
            Rival_Vagos = 3,
            Rival_Ballas = 4,
            Rival_AzltecaCartel = 5
        }

        /// <summary>
        /// Contest state for one area. PlayerVolumeGrams is decaying sold volume, RivalVolumeGrams
        /// only grows, and control changes when one exceeds the other by a threshold.
        /// </summary>
        public sealed class ZoneState
        {
            public string AreaName;
            public Faction Controller = Faction.Neutral;
            public float PlayerVolumeGrams;
            public float RivalVolumeGrams;
            public int LastTickGameTime;
            /// <summary>
            /// Counts the times the player has captured this zone.
            /// </summary>
            public int CaptureCount;
            public Blip Marker;
        }

        public static bool Enabled = true;

        /// <summary>
        /// Tuning values, overwritten by LoadFromIni. The thresholds are compared against the
        /// difference between player and rival volume, not against the raw totals.
        /// </summary>
        public static float PLAYER_CAPTURE_THRESHOLD_GRAMS = 200f;
        public static float RIVAL_CAPTURE_THRESHOLD_GRAMS = 400f;
        public static float RIVAL_EXPANSION_PER_TICK_GRAMS = 8f;
        public static float DECAY_PER_TICK_GRAMS = 1f;
        public static int TICK_GAME_MIN = 10;
        public static int DAILY_INCOME_PER_OWNED_ZONE = 250;
        public static float OWNED_ZONE_SALE_BONUS = 1.1f;

        // 1 GTA-V game-minute = 2 real seconds.
        private const int MS_PER_GAME_MIN = 2000;

        /// <summary>
        /// Keys ignore case, so each area keeps one state however callers case its name.
        /// </summary>
        private static readonly Dictionary<string, ZoneState> zoneStates = new Dictionary<string, ZoneState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at 0, so the first Tick does its work once GameTime reaches one interval (20,000
        /// ms with defaults).
        /// </summary>
        private static int lastTickGameTime = 0;
        /// <summary>
        /// -1 means no day has been seen yet; the first Tick records today's day without paying.
        /// </summary>
        private static int lastDailyIncomeGameDay = -1;

        public static void LoadFromIni(ScriptSettings ini)
        {
            Enabled = ini.GetValue<bool>("TURF_WARS", "ENABLED", true);
            PLAYER_CAPTURE_THRESHOLD_GRAMS = ini.GetValue<float>("TURF_WARS", "PLAYER_CAPTURE_THRESHOLD_GRAMS", 200f);
            RIVAL_CAPTURE_THRESHOLD_GRAMS = ini.GetValue<float>("TURF_WARS", "RIVAL_CAPTURE_THRESHOLD_GRAMS", 400f);
            RIVAL_EXPANSION_PER_TICK_GRAMS = ini.GetValue<float>("TURF_WARS", "RIVAL_EXPANSION_PER_TICK_GRAMS", 8f);
            DECAY_PER_TICK_GRAMS = ini.GetValue<float>("TURF_WARS", "DECAY_PER_TICK_GRAMS", 1f);
            TICK_GAME_MIN = ini.GetValue<int>("TURF_WARS", "TICK_GAME_MIN", 10);
            DAILY_INCOME_PER_OWNED_ZONE = ini.GetValue<int>("TURF_WARS", "DAILY_INCOME_PER_OWNED_ZONE", 250);
            OWNED_ZONE_SALE_BONUS = ini.GetValue<float>("TURF_WARS", "OWNED_ZONE_SALE_BONUS", 1.1f);
        }

        /// <summary>
        /// Null or empty names map to "Unknown". A new state starts Neutral with zero volumes.
        /// </summary>
        public static ZoneState GetOrCreate(string areaName)
        {
            if (string.IsNullOrEmpty(areaName)) areaName = "Unknown";
            ZoneState zs;
            if (!zoneStates.TryGetValue(areaName, out zs))
            {
                zs = new ZoneState { AreaName = areaName };
                zoneStates[areaName] = zs;
            }
            return zs;
        }

        /// <summary>
        /// Ignored for non-premium, disabled or unnamed sales. Capture compares the margin: for
        /// example, player 250 g against rival 40 g gives 210, which meets the default 200, so the
        /// player becomes controller and one capture is counted. Sales in a zone the player already
        /// owns only add volume.
        /// </summary>
        public static void NoteSale(string areaName, int grams)
        {
            if (!LSL.IsPremium) return;
            if (!Enabled) return;
            if (string.IsNullOrEmpty(areaName)) return;
            ZoneState zs = GetOrCreate(areaName);
            zs.PlayerVolumeGrams += grams;

            if (zs.Controller != Faction.Player
                && (zs.PlayerVolumeGrams - zs.RivalVolumeGrams) >= PLAYER_CAPTURE_THRESHOLD_GRAMS)
            {
                zs.Controller = Faction.Player;
                zs.CaptureCount++;
                try
                {
                    UI.Notify("~g~TURF CAPTURED:~s~ you now control ~y~" + areaName + "~s~. +10% sale prices + $" + DAILY_INCOME_PER_OWNED_ZONE.ToString() + "/day passive income.");
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the configured bonus (1.1 by default) only for zones the player controls;
        /// unknown zones, non-premium players and a disabled feature all give 1.
        /// </summary>
        public static float GetSaleMultiplier(string areaName)
        {
            if (!LSL.IsPremium || !Enabled) return 1f;
            if (string.IsNullOrEmpty(areaName)) return 1f;
            ZoneState zs;
            if (zoneStates.TryGetValue(areaName, out zs) && zs.Controller == Faction.Player)
            {
                return OWNED_ZONE_SALE_BONUS;
            }
            return 1f;
        }

        /// <summary>
        /// Does its work at most once per TICK_GAME_MIN game minutes, each counted as 2000 ms of
        /// GameTime, so the defaults give one pass every 20 s. Only areas in LSL.areas are
        /// processed; states that NoteSale creates for other names never decay or change hands.
        /// </summary>
        public static void Tick()
        {
            if (!LSL.IsPremium) return;
            if (!Enabled) return;
            if (LSL.areas == null || LSL.areas.Count == 0) return;

            int now = Game.GameTime;
            if ((now - lastTickGameTime) < (TICK_GAME_MIN * MS_PER_GAME_MIN)) return;
            lastTickGameTime = now;

            foreach (Area a in LSL.areas)
            {
                if (a == null) continue;
                try
                {
                    ZoneState zs = GetOrCreate(a.Name);

                    if (zs.PlayerVolumeGrams > 0f)
                    {
                        // Decay is clamped at zero so player volume never goes negative.
                        zs.PlayerVolumeGrams = Math.Max(0f, zs.PlayerVolumeGrams - DECAY_PER_TICK_GRAMS);
                    }

                    // Outside player control, rivals gain the full amount each tick. With
                    // defaults, a neutral zone with no player volume reaches the 400 margin after
                    // 50 ticks.
                    if (zs.Controller != Faction.Player)
                    {
                        zs.RivalVolumeGrams += RIVAL_EXPANSION_PER_TICK_GRAMS;
                        // Only a Neutral zone is taken here; a zone already held by a rival keeps
                        // its controller while rival volume keeps rising.
                        if ((zs.RivalVolumeGrams - zs.PlayerVolumeGrams) >= RIVAL_CAPTURE_THRESHOLD_GRAMS
                            && zs.Controller == Faction.Neutral)
                        {
                            // pick a random rival
                            Array vals = Enum.GetValues(typeof(Faction));
                            Faction[] rivals = vals.Cast<Faction>().Where(f => f != Faction.Neutral && f != Faction.Player).ToArray();
                            // LSL.rnd picks uniformly among the rival members.
                            zs.Controller = rivals[LSL.rnd.Next(rivals.Length)];
                            try
                            {
                                UI.Notify("~r~TURF LOST:~s~ rivals took control of ~y~" + a.Name + "~s~.");
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // In a player zone, rivals gain half as fast (4 g per tick with defaults),
                        // so player volume must keep pace to hold the rival margin below
                        // RIVAL_CAPTURE_THRESHOLD_GRAMS.
                        zs.RivalVolumeGrams += RIVAL_EXPANSION_PER_TICK_GRAMS * 0.5f;
                        // When the zone flips, CaptureCount and player volume are left unchanged.
                        if ((zs.RivalVolumeGrams - zs.PlayerVolumeGrams) >= RIVAL_CAPTURE_THRESHOLD_GRAMS)
                        {
                            Array vals = Enum.GetValues(typeof(Faction));
                            Faction[] rivals = vals.Cast<Faction>().Where(f => f != Faction.Neutral && f != Faction.Player).ToArray();
                            zs.Controller = rivals[LSL.rnd.Next(rivals.Length)];
                            try
                            {
                                UI.Notify("~r~TURF FLIPPED:~s~ rivals counter-captured ~y~" + a.Name + "~s~. Push back to retake it.");
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            try
            {
                // Daily income keys off a change in the in-game day of month rather than elapsed
                // time, so a day change seen at a tick pays once, however many days have passed.
                int today = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_DAY_OF_MONTH);
                if (lastDailyIncomeGameDay < 0) lastDailyIncomeGameDay = today;
                if (today != lastDailyIncomeGameDay)
                {
                    lastDailyIncomeGameDay = today;
                    int owned = zoneStates.Values.Count(z => z.Controller == Faction.Player);
                    if (owned > 0)
                    {
                        // For example, three owned zones at the default 250 pay 750, which is
                        // added straight to the player's money.
                        int payout = owned * DAILY_INCOME_PER_OWNED_ZONE;
                        Game.Player.Money += payout;
                        try
                        {
                            UI.Notify("~g~Turf income:~s~ +$" + payout.ToString() + " from " + owned.ToString() + " controlled zones.");
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static void RefreshBlip(Area area, ZoneState zs)
        {
            try
            {
                if (zs.Marker == null)
                {
                    if (area.Drugs != null && area.Drugs.Count > 0 && area.Drugs[0].Customer != null)
                    {
                        Vector3 pos = area.Drugs[0].Customer.Position;
                        if (pos.LengthSquared() < 0.01f) return;
                        zs.Marker = GTA.World.CreateBlip(pos);
                        if (zs.Marker != null) zs.Marker.Sprite = BlipSprite.Standard;
                    }
                }
                if (zs.Marker == null) return;
                switch (zs.Controller)
                {
                    case Faction.Player: zs.Marker.Color = BlipColor.Green; break;
                    case Faction.Neutral: zs.Marker.Color = BlipColor.White; break;
                    default: zs.Marker.Color = BlipColor.Red; break;
                }
                try { zs.Marker.Name = "Turf: " + zs.Controller.ToString() + " (" + area.Name + ")"; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Counts every zone the player currently holds, including zones not in LSL.areas.
        /// </summary>
        public static int OwnedZoneCount()
        {
            return zoneStates.Values.Count(z => z.Controller == Faction.Player);
        }

        /// <summary>
        /// Produces "name:Controller" pairs joined by commas in map order; the result is empty when
        /// no zones are known.
        /// </summary>
        public static string CurrentZoneControlSummary()
        {
            var bits = new List<string>();
            foreach (KeyValuePair<string, ZoneState> kv in zoneStates)
            {
                bits.Add(kv.Key + ":" + kv.Value.Controller.ToString());
            }
            return string.Join(", ", bits);
        }

        /// <summary>
        /// Stores the income day on the root and one Zone element per state; the blip and timing
        /// fields are not saved.
        /// </summary>
        public static XElement Save()
        {
            var root = new XElement("TurfWars");
            root.Add(new XAttribute("lastDay", lastDailyIncomeGameDay));
            foreach (KeyValuePair<string, ZoneState> kv in zoneStates)
            {
                ZoneState zs = kv.Value;
                root.Add(new XElement("Zone",
                    new XAttribute("name", zs.AreaName ?? ""),
                    new XAttribute("controller", zs.Controller.ToString()),
                    new XAttribute("playerVol", zs.PlayerVolumeGrams),
                    new XAttribute("rivalVol", zs.RivalVolumeGrams),
                    new XAttribute("captures", zs.CaptureCount)));
            }
            return root;
        }

        /// <summary>
        /// Clears all zones before the null check, so a missing element leaves no turf state. The
        /// float and int casts read back the XML formatting that Save writes.
        /// </summary>
        public static void Load(XElement el)
        {
            zoneStates.Clear();
            if (el == null) return;
            try
            {
                // A missing lastDay resets to -1, so the next Tick records the current day without
                // paying.
                lastDailyIncomeGameDay = (int?)el.Attribute("lastDay") ?? -1;
                foreach (XElement e in el.Elements("Zone"))
                {
                    string name = (string)e.Attribute("name") ?? "";
                    if (string.IsNullOrEmpty(name)) continue;
                    var zs = new ZoneState { AreaName = name };
                    string c = (string)e.Attribute("controller") ?? "Neutral";
                    // Because TryParse's result is ignored, an unparsable controller leaves parsed
                    // at its default value, Neutral.
                    Faction parsed; Enum.TryParse<Faction>(c, out parsed);
                    zs.Controller = parsed;
                    zs.PlayerVolumeGrams = (float?)e.Attribute("playerVol") ?? 0f;
                    zs.RivalVolumeGrams = (float?)e.Attribute("rivalVol") ?? 0f;
                    zs.CaptureCount = (int?)e.Attribute("captures") ?? 0;
                    zoneStates[name] = zs;
                }
            }
            catch { }
        }
    }
}
