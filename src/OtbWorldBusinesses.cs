/*
 * Adds usable businesses to the game world. A fixed table of locations gets map blips and ground
 * markers. Standing at one of a location's points and pressing the context control opens a
 * NativeUI menu of paid services: meals, treatment, workouts, a clothes wash or nightclub
 * spending. OnTick runs the throttled proximity scan and opens menus, while PumpEveryFrame must
 * run every frame to draw and drive the open menu. Some locations also offer a backroom stash run,
 * tracked each tick in the shared _active state, which pays cash once its spawned hostiles are
 * dead. Only the per-location cooldown table is written by Save and restored by Load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    internal static class OtbWorldBusinesses
    {
        /// <summary>
        /// Master switch read from the ini. When false, both OnTick and PumpEveryFrame return at
        /// once, so no markers, menus or backroom runs are processed.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Only gates EnsureBlips. Turning it off after blips exist does not remove them.
        /// </summary>
        public static bool BlipsEnabled = true;

        /// <summary>
        /// Distance in metres from an interaction point within which the help prompt shows and the
        /// context key opens the menu.
        /// </summary>
        private const float MARKER_RADIUS = 3.6f;
        private const int TICK_MS = 250;
        /// <summary>
        /// Counted in TodayStamp units, which step by one per in-game calendar day.
        /// </summary>
        private const int HEIST_COOLDOWN_DAYS = 3;
        private const uint WEAPON_PISTOL = 453432689u;
        private const uint WEAPON_BAT = 2508868239u;

        private enum Kind { Restaurant, FastFood, Diner, Hospital, Gym, Laundromat, Nightclub }

        /// <summary>
        /// One business location. Points are the interaction spots that get markers and accept the
        /// key press. Pos places the map blip and stands in when Points is null or empty. Backroom
        /// is the stash position and stays Vector3.Zero when not set.
        /// </summary>
        private sealed class Spot
        {
            public string Key;
            public string Name;
            public Kind Type;
            public Vector3 Pos;
            public Vector3[] Points;
            public Vector3 Backroom;
            public int Sprite;
            public int Color;
            public bool HasBackroom;
        }

        /// <summary>
        /// Result of NearestSpotPoint: the location, which of its points was closest, and how far
        /// that point is from the player.
        /// </summary>
        private sealed class SpotHit
        {
            public Spot Spot;
            public Vector3 Point;
            public float Distance;
        }

        /// <summary>
        /// State of the single running backroom stash hit. Hostiles stores entity handles rather
        /// than Ped objects; each tick resolves them again through Entity.FromHandle, so peds that
        /// despawned simply read as not alive.
        /// </summary>
        private sealed class ActiveBackroom
        {
            public string Key;
            public string Name;
            public Vector3 StashPos;
            public int StartedAtMs;
            public int RewardCash;
            public bool RewardReady;
            public readonly List<int> Hostiles = new List<int>();
        }

        private static readonly Spot[] SPOTS =
        {
            new Spot { Key = "burger_davis", Name = "Burger Shot Davis", Type = Kind.FastFood,
                Pos = new Vector3(82.0f, -1746.0f, 29.6f),
                Points = new[] { new Vector3(82.0f, -1746.0f, 29.6f), new Vector3(86.6f, -1734.8f, 29.3f), new Vector3(91.2f, -1730.2f, 29.3f) },
                Backroom = new Vector3(74.0f, -1739.0f, 29.7f), Sprite = 52, Color = 17, HasBackroom = true },
            new Spot { Key = "upnatom_mirror", Name = "Up-n-Atom Mirror Park", Type = Kind.FastFood,
                Pos = new Vector3(1152.3f, -980.6f, 46.4f),
                Points = new[] { new Vector3(1152.3f, -980.6f, 46.4f), new Vector3(1154.1f, -983.2f, 46.4f), new Vector3(1159.5f, -987.1f, 46.4f) },
                Backroom = new Vector3(1143.0f, -989.0f, 46.2f), Sprite = 52, Color = 17, HasBackroom = true },
            new Spot { Key = "hornys_vinewood", Name = "Horny's Vinewood", Type = Kind.Restaurant,
                Pos = new Vector3(1241.6f, -366.4f, 69.1f),
                Points = new[] { new Vector3(1241.6f, -366.4f, 69.1f), new Vector3(1243.7f, -367.6f, 69.1f), new Vector3(1246.1f, -371.0f, 69.1f) },
                Backroom = new Vector3(1234.0f, -371.5f, 69.1f), Sprite = 52, Color = 17, HasBackroom = false },
            new Spot { Key = "yellowjack", Name = "Yellow Jack Inn", Type = Kind.Diner,
                Pos = new Vector3(1994.3f, 3048.5f, 47.2f),
                Points = new[] { new Vector3(1994.3f, 3048.5f, 47.2f), new Vector3(1986.9f, 3054.8f, 47.2f), new Vector3(1983.8f, 3053.5f, 47.2f) },
                Backroom = new Vector3(1986.4f, 3054.2f, 47.2f), Sprite = 93, Color = 47, HasBackroom = true },
            new Spot { Key = "pillbox", Name = "Pillbox Medical", Type = Kind.Hospital,
                Pos = new Vector3(298.9f, -584.7f, 43.3f),
                Points = new[] { new Vector3(298.9f, -584.7f, 43.3f), new Vector3(307.7f, -595.1f, 43.3f), new Vector3(315.2f, -581.3f, 43.3f) },
                Sprite = 61, Color = 1, HasBackroom = false },
            new Spot { Key = "zonah", Name = "Mt Zonah Medical", Type = Kind.Hospital,
                Pos = new Vector3(-675.0f, 326.5f, 83.1f),
                Points = new[] { new Vector3(-675.0f, 326.5f, 83.1f), new Vector3(-679.4f, 331.8f, 83.1f), new Vector3(-669.9f, 321.2f, 83.1f) },
                Sprite = 61, Color = 1, HasBackroom = false },
            new Spot { Key = "muscle_sands", Name = "Muscle Sands Gym", Type = Kind.Gym,
                Pos = new Vector3(-1202.8f, -1566.9f, 4.6f),
                Points = new[] { new Vector3(-1202.8f, -1566.9f, 4.6f), new Vector3(-1205.0f, -1562.1f, 4.6f), new Vector3(-1199.7f, -1571.1f, 4.6f) },
                Sprite = 311, Color = 5, HasBackroom = false },
            new Spot { Key = "chamberlain_gym", Name = "Chamberlain Courts Gym", Type = Kind.Gym,
                Pos = new Vector3(-47.8f, -1283.3f, 29.2f),
                Points = new[] { new Vector3(-47.8f, -1283.3f, 29.2f), new Vector3(-43.7f, -1280.0f, 29.2f), new Vector3(-50.7f, -1276.5f, 29.2f) },
                Sprite = 311, Color = 5, HasBackroom = false },
            new Spot { Key = "strawberry_laundry", Name = "Strawberry Laundromat", Type = Kind.Laundromat,
                Pos = new Vector3(88.4f, -1554.2f, 29.6f),
                Points = new[] { new Vector3(88.4f, -1554.2f, 29.6f), new Vector3(95.1f, -1555.5f, 29.6f), new Vector3(82.7f, -1558.6f, 29.6f) },
                Backroom = new Vector3(80.0f, -1559.6f, 29.6f), Sprite = 85, Color = 3, HasBackroom = true },
            new Spot { Key = "bahama", Name = "Bahama Mamas West", Type = Kind.Nightclub,
                Pos = new Vector3(-1388.9f, -586.0f, 30.2f),
                Points = new[] { new Vector3(-1388.9f, -586.0f, 30.2f), new Vector3(-1393.0f, -591.4f, 30.3f), new Vector3(-1396.9f, -599.5f, 30.3f) },
                Sprite = 121, Color = 27, HasBackroom = false },
            new Spot { Key = "tequilala", Name = "Tequi-la-la", Type = Kind.Nightclub,
                Pos = new Vector3(-562.7f, 286.6f, 82.2f),
                Points = new[] { new Vector3(-562.7f, 286.6f, 82.2f), new Vector3(-555.1f, 286.4f, 82.2f), new Vector3(-560.0f, 280.6f, 82.2f) },
                Sprite = 121, Color = 27, HasBackroom = false }
        };

        /// <summary>
        /// Environment.TickCount of the last full scan. Zero means none yet, which lets the first
        /// OnTick call run the scan immediately.
        /// </summary>
        private static int _lastTickAtMs = 0;
        /// <summary>
        /// Rebuilt by BuildMenu and replaced with an empty pool by CloseMenu. PumpEveryFrame
        /// therefore only ever draws the menu that was built last.
        /// </summary>
        private static MenuPool _pool;
        private static UIMenu _menu;
        private static bool _blipsSpawned = false;
        private static readonly List<Blip> _blips = new List<Blip>();
        /// <summary>
        /// Maps Spot.Key to the TodayStamp from which that backroom can be hit again. Keys compare
        /// case-insensitively, so a key loaded with different casing still matches its spot.
        /// </summary>
        private static readonly Dictionary<string, int> _backroomNextDay = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null when no backroom run is in progress. StartBackroom refuses to start a second run
        /// while this is set.
        /// </summary>
        private static ActiveBackroom _active;
        private static readonly Random rng = new Random();

        /// <summary>
        /// Ped models picked at random by SpawnHostile for the backroom defenders.
        /// </summary>
        private static readonly string[] GANG_MODELS = new[]
        {
            "g_m_y_ballaorig_01", "g_m_y_famca_01", "g_m_y_mexgang_01", "g_m_y_salvagoon_01", "g_m_y_lost_01"
        };

        /// <summary>
        /// True only while a menu exists and is visible. OnTick checks this to skip prompts and key
        /// handling, so the context key cannot reopen a menu on top of itself.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                try { return _menu != null && _menu.Visible; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Each key is read in its own try, so a bad value for one setting leaves that field
        /// unchanged without affecting the other.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("WORLD_BUSINESSES", "ENABLED", true); } catch { }
            try { BlipsEnabled = ini.GetValue<bool>("WORLD_BUSINESSES", "BLIPS_ENABLED", true); } catch { }
        }

        /// <summary>
        /// Must be called every frame, because NativeUI only draws and handles input for the menu
        /// during ProcessMenus. Escape or Backspace goes through CloseMenu, which also drops the
        /// menu and pool, not just hides them.
        /// </summary>
        public static void PumpEveryFrame()
        {
            if (!Enabled) return;
            try { if (_pool != null) _pool.ProcessMenus(); } catch { }
            try
            {
                if (_menu != null && _menu.Visible &&
                    (Game.IsKeyPressed(Keys.Escape) || Game.IsKeyPressed(Keys.Back)))
                {
                    CloseMenu();
                }
            }
            catch { }
        }

        /// <summary>
        /// Per-tick driver. It advances any backroom run first, then throttles the business scan.
        /// The scan finds the nearest interaction point within 55 m, draws that location's markers,
        /// and opens its menu when the player is within MARKER_RADIUS and presses the context
        /// control.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                TickActiveBackroom(now);
                if (_lastTickAtMs != 0 && (now - _lastTickAtMs) < TICK_MS && !Pressed()) return;
                // The backroom raid is ticked above this throttle on purpose: its pickup marker,
                // help text and key press need every frame, while the business scan below only
                // runs once per TICK_MS (250 ms), or on the frame the context key is pressed, so
                // a one-frame press is never missed. Subtracting TickCount values keeps the interval
                // right even after the counter wraps negative.
                _lastTickAtMs = now;

                // Nothing is scanned while the player character is missing or dead, or while the
                // police surrender or sentencing transition is running.
                Ped pc = LSL.player?.Character;
                if (pc == null || !pc.Exists() || pc.IsDead) return;
                try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }

                // Runs before the IsOpen check, so blips still get created on a tick where a menu
                // is already showing.
                EnsureBlips();
                if (IsOpen) return;

                Vector3 pos = pc.Position;
                // The 55 m search radius matches the marker draw distance in DrawSpotMarkers.
                // Beyond it, no marker is drawn and no prompt can appear.
                SpotHit hit = NearestSpotPoint(pos, 55.0f);
                if (hit == null || hit.Spot == null) return;
                DrawSpotMarkers(hit.Spot, pos);
                if (hit.Distance <= MARKER_RADIUS)
                {
                    ShowHelp("Press ~INPUT_CONTEXT~ at " + hit.Spot.Name);
                    if (Pressed())
                    {
                        OpenMenu(hit.Spot);
                    }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WorldBiz.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Builds a fresh menu for the chosen location each time, so text such as the backroom
        /// cooldown day reflects the moment of opening.
        /// </summary>
        private static void OpenMenu(Spot spot)
        {
            if (spot == null) return;
            try
            {
                BuildMenu(spot);
                if (_menu != null) _menu.Visible = true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WorldBiz.open.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Discards the menu and leaves an empty pool. IsOpen then reads false, and the next OnTick
        /// scan can prompt again.
        /// </summary>
        private static void CloseMenu()
        {
            try { if (_menu != null) _menu.Visible = false; } catch { }
            _menu = null;
            _pool = new MenuPool();
        }

        /// <summary>
        /// Creates the pool and menu, then adds the actions for the location's Kind. Restaurant,
        /// FastFood and Diner all share the meal actions. A backroom entry is added only when
        /// HasBackroom is set, and a Leave item always comes last.
        /// </summary>
        private static void BuildMenu(Spot spot)
        {
            _pool = new MenuPool();
            _menu = new UIMenu(spot.Name, SubtitleFor(spot.Type), MenuOffset());
            _pool.Add(_menu);

            switch (spot.Type)
            {
                case Kind.Restaurant:
                case Kind.FastFood:
                case Kind.Diner:
                    AddAction("Quick meal - $15", "Restore a little health and settle in for a second.", () => BuyMeal(15, 18, spot));
                    AddAction("Full plate - $45", "Bigger health bump. Good before a long night.", () => BuyMeal(45, 45, spot));
                    break;
                case Kind.Hospital:
                    AddAction("Emergency treatment - $500", "Restore health and armor at the front desk.", () => HospitalTreatment(500));
                    AddAction("Clinic checkup - $400", "Uses the existing health-state clinic treatment if you need it.", () => ClinicCheck(400));
                    break;
                case Kind.Gym:
                    AddAction("Quick workout - $25", "Small armor/health bump and a little discipline rep.", () => Workout(25, false));
                    AddAction("Hard session - $75", "Bigger armor bump, but it takes longer.", () => Workout(75, true));
                    break;
                case Kind.Laundromat:
                    AddAction("Wash outfit - $20", "Counts as a clothing change for masked suspect descriptions.", () => WashClothes(20));
                    break;
                case Kind.Nightclub:
                    AddAction("Buy a drink - $25", "A little social buffer, no heavy mechanics.", () => NightclubDrink(25));
                    AddAction("Work the room - $150", "Spend money to raise social clout a little.", () => WorkRoom(150));
                    break;
            }

            // The backroom description is worked out once at build time. StartBackroom checks the
            // cooldown again when the item is chosen, so the text cannot let a dry backroom start.
            if (spot.HasBackroom)
            {
                int day = TodayStamp();
                int next = 0;
                // TryGetValue leaves next at 0 for a location never hit, and 0 is never above a
                // valid stamp, so such a backroom shows as available.
                _backroomNextDay.TryGetValue(spot.Key, out next);
                string desc = next > day ? "Backroom is dry until day " + next + "."
                                         : "Start a small backroom stash hit. Hostiles defend it.";
                AddAction("Backroom stash", desc, () => StartBackroom(spot));
            }

            UIMenuItem close = new UIMenuItem("Leave", "Close this menu.");
            _menu.AddItem(close);
            // Every item registers its own OnItemSelect handler, and each handler compares the
            // selected item by reference, so only the matching handler acts.
            _menu.OnItemSelect += delegate(UIMenu m, UIMenuItem item, int idx)
            {
                if (item == close) CloseMenu();
            };
            _menu.RefreshIndex();
        }

        /// <summary>
        /// Adds a menu item whose handler runs the action only for that exact item. An exception
        /// thrown by the action is logged and swallowed, so one failing service does not break the
        /// menu.
        /// </summary>
        private static void AddAction(string label, string desc, Action action)
        {
            UIMenuItem item = new UIMenuItem(label, desc);
            _menu.AddItem(item);
            _menu.OnItemSelect += delegate(UIMenu m, UIMenuItem selected, int idx)
            {
                if (selected != item) return;
                try { if (action != null) action(); } catch (Exception ex) { try { OtbCrashTrail.Log("WorldBiz.action.ex", ex.Message); } catch { } }
            };
        }

        /// <summary>
        /// Charges first and stops if Pay fails. Health is capped at 200. For example, 190 health
        /// plus the full plate's 45 becomes 200, not 235.
        /// </summary>
        private static void BuyMeal(int cost, int health, Spot spot)
        {
            if (!Pay(cost)) return;
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc != null && pc.Exists()) pc.Health = Math.Min(200, pc.Health + health);
                // Lowers the CivilianHate reputation axis by one on every meal, alongside the
                // health gain.
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.CivilianHate, -1, "kept it normal at " + spot.Name); } catch { }
                UI.Notify("~g~Meal handled.~s~ Health up at " + spot.Name + ".");
            }
            catch { }
        }

        /// <summary>
        /// Sets health to 200 and raises armour to at least 50 without lowering a higher value. For
        /// example, 80 armour stays 80 and 20 becomes 50.
        /// </summary>
        private static void HospitalTreatment(int cost)
        {
            if (!Pay(cost)) return;
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc != null && pc.Exists())
                {
                    pc.Health = 200;
                    pc.Armor = Math.Max(pc.Armor, 50);
                }
                UI.Notify("~g~Treated.~s~ Doctors patched you up.");
            }
            catch { }
        }

        /// <summary>
        /// Tries the health-state treatment first. Only when that returns false is the fallback
        /// cost charged for a flat 25 health, capped at 200. If it returns true, no money is taken
        /// here.
        /// </summary>
        private static void ClinicCheck(int fallbackCost)
        {
            try
            {
                bool usedExisting = false;
                try { usedExisting = OtbHealthState.TryGetTreatment(); } catch { }
                if (usedExisting) return;
                if (!Pay(fallbackCost)) return;
                Ped pc = LSL.player?.Character;
                if (pc != null && pc.Exists()) pc.Health = Math.Min(200, pc.Health + 25);
                UI.Notify("~b~Clinic check complete.~s~ No major issue found.");
            }
            catch { }
        }

        /// <summary>
        /// Pays, then adds health and armour. Quick gives 8 health and 10 armour; hard gives 20 and
        /// 25. Health is capped at 200 and armour at 100. Respect rises by 1 or 2.
        /// </summary>
        private static void Workout(int cost, bool hard)
        {
            if (!Pay(cost)) return;
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc != null && pc.Exists())
                {
                    pc.Health = Math.Min(200, pc.Health + (hard ? 20 : 8));
                    pc.Armor = Math.Min(100, pc.Armor + (hard ? 25 : 10));
                    // Plays a flex scenario in place. The scheduled callback clears all tasks
                    // after 2.5 s, or 4.5 s for a hard session, to end the pose.
                    try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, pc, "WORLD_HUMAN_MUSCLE_FLEX", 0, true); } catch { }
                    OtbMainThread.ScheduleIn(hard ? 4500 : 2500, delegate
                    {
                        try { if (pc != null && pc.Exists()) pc.Task.ClearAll(); } catch { }
                    });
                }
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Respect, hard ? 2 : 1, "gym session"); } catch { }
                UI.Notify(hard ? "~g~Hard workout done.~s~ You feel stronger." : "~g~Quick workout done.~s~");
            }
            catch { }
        }

        /// <summary>
        /// Pays, then reports how many masked suspect descriptions OtbSuspectProfile dropped for
        /// the change of clothes. A failure in that call is reported as zero cleared.
        /// </summary>
        private static void WashClothes(int cost)
        {
            if (!Pay(cost)) return;
            try
            {
                int cleared = 0;
                try { cleared = OtbSuspectProfile.OnPlayerChangedClothes(); } catch { }
                UI.Notify(cleared > 0
                    ? "~g~Fresh outfit.~s~ " + cleared + " masked suspect description(s) went cold."
                    : "~b~Fresh outfit.~s~ No masked suspect descriptions cleared.");
            }
            catch { }
        }

        /// <summary>
        /// The only effect besides the charge is 5 health, capped at 200.
        /// </summary>
        private static void NightclubDrink(int cost)
        {
            if (!Pay(cost)) return;
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc != null && pc.Exists()) pc.Health = Math.Min(200, pc.Health + 5);
                UI.Notify("~p~Drink served.~s~ The room sees you.");
            }
            catch { }
        }

        /// <summary>
        /// No character check here: the purchase only moves the Clout and WomenAppeal reputation
        /// axes, by 2 and 1.
        /// </summary>
        private static void WorkRoom(int cost)
        {
            if (!Pay(cost)) return;
            try
            {
                OtbRepDimensions.Bump(OtbRepDimensions.Axis.Clout, 2, "worked nightclub room");
                OtbRepDimensions.Bump(OtbRepDimensions.Axis.WomenAppeal, 1, "nightlife social proof");
                UI.Notify("~p~You worked the room.~s~ More people know your face.");
            }
            catch { }
        }

        /// <summary>
        /// Starts a stash run after checking, in order, the location's cooldown, that no run is
        /// active, and that a player character exists. It then closes the menu, spawns 2 to 4
        /// hostiles around the stash, and commits the run and cooldown only if at least one of them
        /// spawned.
        /// </summary>
        private static void StartBackroom(Spot spot)
        {
            try
            {
                if (spot == null || !spot.HasBackroom) return;
                int today = TodayStamp();
                int next = 0;
                _backroomNextDay.TryGetValue(spot.Key, out next);
                if (next > today)
                {
                    UI.Notify("~y~Backroom is dry.~s~ Come back later.");
                    return;
                }
                if (_active != null)
                {
                    UI.Notify("~y~You already have a backroom stash active.");
                    return;
                }

                Ped pc = LSL.player?.Character;
                if (pc == null || !pc.Exists()) return;
                CloseMenu();

                ActiveBackroom run = new ActiveBackroom();
                run.Key = spot.Key;
                run.Name = spot.Name;
                // Falls back to 3 m east of Pos when the location has no Backroom position set.
                run.StashPos = spot.Backroom == Vector3.Zero ? spot.Pos + new Vector3(3.0f, 0.0f, 0.0f) : spot.Backroom;
                run.StartedAtMs = Environment.TickCount;
                // Next(0, 1300) yields 0 to 1299, so the reward ranges from $700 to $1,999.
                run.RewardCash = 700 + rng.Next(0, 1300);

                // Next(0, 3) yields 0 to 2, giving 2, 3 or 4 hostiles.
                int count = 2 + rng.Next(0, 3);
                for (int i = 0; i < count; i++)
                {
                    // Lines the hostiles up along X at -1.2, 0, 1.2 and 2.4 m for i = 0 to 3. Each
                    // gets a whole-metre Y offset from -2 to 2.
                    Vector3 offset = new Vector3((i - 1) * 1.2f, (float)rng.Next(-2, 3), 0.0f);
                    Ped hostile = SpawnHostile(run.StashPos + offset, pc);
                    if (hostile == null) continue;
                    run.Hostiles.Add(hostile.Handle);
                }

                // If no hostile could be created, the function returns before the cooldown is
                // written or the run becomes active, so the player can try again at once.
                if (run.Hostiles.Count == 0)
                {
                    UI.Notify("~y~Backroom looked empty.~s~ No action here.");
                    return;
                }

                _active = run;
                // The cooldown is set at the start, not on success. A run that is abandoned or
                // times out still uses up the backroom for HEIST_COOLDOWN_DAYS.
                _backroomNextDay[spot.Key] = today + HEIST_COOLDOWN_DAYS;
                // Saves immediately so the new cooldown survives a reload even if the run is never
                // finished.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { OtbCrashTrail.Log("WorldBiz.backroom.start", spot.Name + " hostiles=" + run.Hostiles.Count); } catch { }
                UI.Notify("~r~Backroom stash is active.~s~ Clear the room, then grab the pickup.");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WorldBiz.backroom.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Creates one armed gang ped at pos and sets it to attack the player. It returns null if
        /// the model does not load within 900 ms or the ped does not exist. Each later setup step
        /// has its own try, so a failed native call leaves the ped spawned but less configured.
        /// </summary>
        private static Ped SpawnHostile(Vector3 pos, Ped pc)
        {
            try
            {
                string name = GANG_MODELS[rng.Next(GANG_MODELS.Length)];
                Model model = new Model(name);
                // Request waits up to the given milliseconds. The extra IsLoaded check catches a
                // request that returned without the model being ready.
                if (!model.Request(900) || !model.IsLoaded) return null;
                Ped p = World.CreatePed(model, pos, 0.0f);
                // The model is released right after CreatePed, because the spawned ped keeps what
                // it needs.
                try { model.MarkAsNoLongerNeeded(); } catch { }
                if (p == null || !p.Exists()) return null;

                try { p.Armor = 25; } catch { }
                try
                {
                    // About 65% of hostiles get the pistol and the rest get the bat, each with 90
                    // rounds passed to the give-weapon call.
                    uint weapon = rng.NextDouble() < 0.65 ? WEAPON_PISTOL : WEAPON_BAT;
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, p, weapon, 90, false, true);
                }
                catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 5, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, 1); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, p, 2); } catch { }
                try { OtbFactionRel.MakeCopHuntedAttacker(p); } catch { }
                try { p.Task.Combat(pc, TaskCombatFlags.None, TaskThreatResponseFlags.ReaffirmScriptedMission); } catch { }
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs every tick before the scan throttle. The run is cleaned up if the player moves more
        /// than 260 m from the stash or 180000 ms (3 minutes) pass since the start. Once no hostile
        /// is alive, it draws the stash marker and lets the context key within 2.2 m collect the
        /// reward.
        /// </summary>
        private static void TickActiveBackroom(int now)
        {
            try
            {
                if (_active == null) return;
                Ped pc = LSL.player?.Character;
                // Without a player character the run is dropped by clearing _active directly, not
                // through CleanupBackroom.
                if (pc == null || !pc.Exists())
                {
                    _active = null;
                    return;
                }
                // Elapsed time is a TickCount subtraction, which stays correct across the
                // counter's wraparound for runs shorter than about 24 days.
                if (pc.Position.DistanceTo(_active.StashPos) > 260.0f || (now - _active.StartedAtMs) > 180000)
                {
                    CleanupBackroom();
                    return;
                }

                bool anyAlive = false;
                // Stops at the first hostile that still exists and is alive. Missing or dead
                // handles count as cleared.
                for (int i = _active.Hostiles.Count - 1; i >= 0; i--)
                {
                    Ped p = Entity.FromHandle(_active.Hostiles[i]) as Ped;
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    anyAlive = true;
                    break;
                }

                if (!anyAlive)
                {
                    _active.RewardReady = true;
                    // The marker is drawn 0.95 m below the stash, as in Marker, so the cylinder
                    // sits on the ground instead of floating at its centre.
                    World.DrawMarker(MarkerType.VerticalCylinder,
                        new Vector3(_active.StashPos.X, _active.StashPos.Y, _active.StashPos.Z - 0.95f),
                        Vector3.Zero, Vector3.Zero, new Vector3(0.8f, 0.8f, 0.6f),
                        Color.FromArgb(165, 60, 220, 90), false, false, false, null, null, false);

                    if (pc.Position.DistanceTo(_active.StashPos) < 2.2f)
                    {
                        ShowHelp("Press ~INPUT_CONTEXT~ to grab the backroom stash");
                        if (Pressed()) FinishBackroom();
                    }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WorldBiz.backroom.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Pays the stored reward and raises Fear and Heat by 2 each. Any exception still reaches
        /// CleanupBackroom through the catch, so a failed payout never leaves the run active.
        /// </summary>
        private static void FinishBackroom()
        {
            try
            {
                if (_active == null) return;
                int cash = Math.Max(0, _active.RewardCash);
                // Negative money is treated as zero before adding the reward. For example, -50
                // plus a 900 reward gives 900.
                Game.Player.Money = Math.Max(0, Game.Player.Money) + cash;
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Fear, 2, "backroom stash hit"); } catch { }
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Heat, 2, "backroom stash hit"); } catch { }
                UI.Notify("~g~Backroom stash hit:~s~ $" + cash.ToString("N0") + " lifted from " + _active.Name + ".");
                try { OtbCrashTrail.Log("WorldBiz.backroom.finish", _active.Name + " cash=" + cash); } catch { }
                CleanupBackroom();
            }
            catch { CleanupBackroom(); }
        }

        /// <summary>
        /// Releases every hostile that is still alive so the game may despawn it; dead ones are
        /// left alone. _active is set to null outside the try, so the run always ends even if
        /// releasing throws.
        /// </summary>
        private static void CleanupBackroom()
        {
            try
            {
                if (_active != null)
                {
                    foreach (int handle in _active.Hostiles)
                    {
                        try
                        {
                            Entity e = Entity.FromHandle(handle);
                            if (e != null && e.Exists() && !e.IsDead) e.MarkAsNoLongerNeeded();
                        }
                        catch { }
                    }
                }
            }
            catch { }
            _active = null;
        }

        /// <summary>
        /// Deducts cost and returns true only when the player has at least that much, so an exact
        /// balance pays down to 0. Negative money counts as 0. A failure returns false, so callers
        /// never apply an effect without charging.
        /// </summary>
        private static bool Pay(int cost)
        {
            try
            {
                int money = Math.Max(0, Game.Player.Money);
                if (money < cost)
                {
                    UI.Notify("~r~Need $" + cost.ToString("N0") + "~s~.");
                    return false;
                }
                Game.Player.Money = money - cost;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same nearest-location search as NearestSpotPoint, but returns only the location. Any
        /// location whose closest point is not strictly under range yields null.
        /// </summary>
        private static Spot NearestSpot(Vector3 pos, float range)
        {
            Spot best = null;
            float bestD = range;
            foreach (Spot s in SPOTS)
            {
                try
                {
                    float d = NearestSpotPointDistance(s, pos);
                    if (d < bestD) { bestD = d; best = s; }
                }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// Scans every point of every location and keeps the strictly closest point under range. A
        /// tie keeps the one found first. Returns null when nothing is within range. A location
        /// that throws is skipped, not fatal.
        /// </summary>
        private static SpotHit NearestSpotPoint(Vector3 pos, float range)
        {
            SpotHit best = null;
            float bestD = range;
            foreach (Spot s in SPOTS)
            {
                try
                {
                    foreach (Vector3 p in SpotPoints(s))
                    {
                        float d = p.DistanceTo(pos);
                        if (d < bestD)
                        {
                            bestD = d;
                            best = new SpotHit { Spot = s, Point = p, Distance = d };
                        }
                    }
                }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// Returns float.MaxValue when a location has no usable points, so it never wins a nearest
        /// comparison.
        /// </summary>
        private static float NearestSpotPointDistance(Spot spot, Vector3 pos)
        {
            float best = float.MaxValue;
            try
            {
                foreach (Vector3 p in SpotPoints(spot))
                {
                    float d = p.DistanceTo(pos);
                    if (d < best) best = d;
                }
            }
            catch { }
            return best;
        }

        /// <summary>
        /// Yields the location's Points. Pos is yielded only when Points is null or empty, so every
        /// location offers at least one point.
        /// </summary>
        private static IEnumerable<Vector3> SpotPoints(Spot spot)
        {
            if (spot == null) yield break;
            bool any = false;
            if (spot.Points != null)
            {
                foreach (Vector3 p in spot.Points)
                {
                    any = true;
                    yield return p;
                }
            }
            if (!any) yield return spot.Pos;
        }

        /// <summary>
        /// Draws markers only for the nearest location, one per point within 55 m, tinted by its
        /// Kind.
        /// </summary>
        private static void DrawSpotMarkers(Spot spot, Vector3 playerPos)
        {
            try
            {
                Color c = ColorFor(spot.Type);
                foreach (Vector3 p in SpotPoints(spot))
                {
                    if (p.DistanceTo(playerPos) <= 55.0f) Marker(p, c);
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates one short-range map blip per location at Pos, at most once. The flag is set even
        /// if creation throws partway, so a failure is not retried every tick. If blips are
        /// disabled, the flag stays unset, so enabling them later still spawns the blips.
        /// </summary>
        private static void EnsureBlips()
        {
            if (_blipsSpawned || !BlipsEnabled) return;
            try
            {
                foreach (Spot s in SPOTS)
                {
                    Blip b = World.CreateBlip(s.Pos);
                    if (b == null || !b.Exists())
                    {
                        continue;
                    }
                    try { b.Sprite = (BlipSprite)s.Sprite; } catch { }
                    try { b.Color = (BlipColor)s.Color; } catch { }
                    try { b.Name = s.Name; } catch { }
                    try { Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, b, true); } catch { }
                    _blips.Add(b);
                }
            }
            catch { }
            _blipsSpawned = true;
        }

        /// <summary>
        /// Subtitle shown under the location name in its menu. Restaurant takes the default branch.
        /// </summary>
        private static string SubtitleFor(Kind k)
        {
            switch (k)
            {
                case Kind.Hospital: return "MEDICAL";
                case Kind.Gym: return "TRAINING";
                case Kind.Laundromat: return "CLEANUP";
                case Kind.Nightclub: return "NIGHTLIFE";
                case Kind.Diner: return "DINER";
                case Kind.FastFood: return "FAST FOOD";
                default: return "RESTAURANT";
            }
        }

        /// <summary>
        /// Marker tint per Kind, all at alpha 155. Restaurant, FastFood and Diner share the default
        /// green.
        /// </summary>
        private static Color ColorFor(Kind k)
        {
            switch (k)
            {
                case Kind.Hospital: return Color.FromArgb(155, 220, 45, 45);
                case Kind.Gym: return Color.FromArgb(155, 245, 205, 70);
                case Kind.Laundromat: return Color.FromArgb(155, 80, 170, 255);
                case Kind.Nightclub: return Color.FromArgb(155, 190, 60, 240);
                default: return Color.FromArgb(155, 60, 220, 90);
            }
        }

        /// <summary>
        /// Packs the in-game year, month and day into one integer that rises as the calendar moves
        /// forward, so cooldowns compare with a plain &gt;. Year 1, month 2, day 3 gives 372 + 62 +
        /// 3 = 437, and three days later gives 440. If the natives fail, it returns 0, which makes
        /// every stored cooldown look unexpired.
        /// </summary>
        private static int TodayStamp()
        {
            try
            {
                int y = Function.Call<int>(Hash.GET_CLOCK_YEAR);
                int m = Function.Call<int>(Hash.GET_CLOCK_MONTH);
                int d = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
                return y * 372 + m * 31 + d;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Writes one Backroom element per cooldown entry, with its key and next stamp. Expired
        /// entries are kept as well.
        /// </summary>
        public static XElement Save()
        {
            XElement root = new XElement("WorldBusinesses");
            try
            {
                foreach (KeyValuePair<string, int> kv in _backroomNextDay)
                {
                    root.Add(new XElement("Backroom",
                        new XAttribute("key", kv.Key ?? ""),
                        new XAttribute("next", kv.Value)));
                }
            }
            catch { }
            return root;
        }

        /// <summary>
        /// Clears the cooldowns before reading, so loading a null element leaves none. Entries with
        /// a blank key or a next value of 0 or less are skipped.
        /// </summary>
        public static void Load(XElement el)
        {
            _backroomNextDay.Clear();
            if (el == null) return;
            try
            {
                foreach (XElement n in el.Elements("Backroom"))
                {
                    string key = (string)n.Attribute("key") ?? "";
                    int next = (int?)n.Attribute("next") ?? 0;
                    if (!string.IsNullOrWhiteSpace(key) && next > 0) _backroomNextDay[key] = next;
                }
            }
            catch { }
        }

        /// <summary>
        /// Ends any run, closes the menu and also forgets every backroom cooldown.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                CleanupBackroom();
                _backroomNextDay.Clear();
                CloseMenu();
            }
            catch { }
        }

        /// <summary>
        /// Like Wipe but keeps the cooldown table, so backrooms stay dry across a reset.
        /// </summary>
        public static void Reset()
        {
            try
            {
                CleanupBackroom();
                CloseMenu();
            }
            catch { }
        }

        /// <summary>
        /// Draws a 0.75 m wide cylinder sunk 0.95 m below the point so it sits on the ground at the
        /// interaction spot.
        /// </summary>
        private static void Marker(Vector3 p, Color c)
        {
            try
            {
                World.DrawMarker(MarkerType.VerticalCylinder,
                    new Vector3(p.X, p.Y, p.Z - 0.95f),
                    Vector3.Zero, Vector3.Zero, new Vector3(0.75f, 0.75f, 0.6f),
                    c, false, false, false, null, null, false);
            }
            catch { }
        }

        /// <summary>
        /// Shows the given text as the game's help message using the begin, add component and end
        /// text-command sequence. Callers call it on each tick while the condition holds.
        /// </summary>
        private static void ShowHelp(string s)
        {
            try
            {
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, false, -1);
            }
            catch { }
        }

        /// <summary>
        /// Uses just-pressed semantics, so holding the key fires on only one frame. That matters
        /// because the same key both opens menus and collects the stash.
        /// </summary>
        private static bool Pressed()
        {
            try { return RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.Context); }
            catch { return false; }
        }

        /// <summary>
        /// Gives the menu's top-left position in pixels against a 1080-pixel-high reference. The
        /// width is clamped to 16:9, so wider screens get the same x as 16:9. At 16:9 the width is
        /// 1920 and x = 1920 - 431 - 25 = 1464. At 4:3 the width is 1440 and x = 984.
        /// </summary>
        private static Point MenuOffset()
        {
            try
            {
                float aspect = 16.0f / 9.0f;
                try
                {
                    Size rez = GTA.UI.Screen.Resolution;
                    if (rez.Width > 0 && rez.Height > 0) aspect = rez.Width / (float)rez.Height;
                }
                catch { }
                const float REF_ASPECT = 16.0f / 9.0f;
                float effectiveAspect = Math.Min(aspect, REF_ASPECT);
                const int LEFT_REFERENCE_X = 431;
                const int TOP_MARGIN = 25;
                float fixedWidthRef = 1080f * effectiveAspect;
                int x = (int)(fixedWidthRef - LEFT_REFERENCE_X - TOP_MARGIN);
                return new Point(Math.Max(0, x), 0);
            }
            catch { return new Point(0, 0); }
        }
    }
}
