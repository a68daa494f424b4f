/*
 * The constructor prepares shared static state: relationship groups, smuggling settings and the
 * licence key. It then runs module start-up, reads the save and hands its root to the dealing and
 * module loaders. Each frame refreshes the player fields and area, then runs dealing, module ticks
 * and the shared menu pool in that order. On abort the modules shut down, the save is rewritten
 * with a backup of the previous file, and every entity listed in entitiesCleanUp is deleted. Other
 * classes read and write these static fields directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// The script the host creates. The constructor finds the scripts folder beside the DLL,
    /// loads OnTheBlock.ini and RaldaLiaSave.xml, and hooks Tick, KeyDown and Aborted.
    /// The drug-dealing part of this class is in LSL.Dealing.cs; the module joins fill in the
    /// partial methods StartModules/LoadModules/TickModules/KeyDownModules/SaveModules/AbortModules.
    /// </summary>
    public partial class LSL : Script
    {
        private const string IniFileName = "OnTheBlock.ini";
        private const string SaveFileName = "RaldaLiaSave.xml";

        /// <summary>
        /// Reassigned from Game.Player on every frame in OnTickInner.
        /// </summary>
        public static Player player;
        public static Random rnd = new Random();
        /// <summary>
        /// Updated only while the player's ped exists, so otherwise it keeps the last known
        /// position.
        /// </summary>
        public static Vector3 playerPos;
        public static ScriptSettings iniSettings;
        public static string ScriptsDirectory;
        public static XDocument RaldaLiaSave;
        public static MenuPool LsMenuPool;
        public static RelationshipGroup rival_enemy;
        public static RelationshipGroup rival_nutral;
        public static RelationshipGroup playerRelationship;
        public static RelationshipGroup CustomerRel;
        /// <summary>
        /// Each entity still existing here is deleted when the script is aborted, and the list is
        /// then cleared.
        /// </summary>
        public static List<Entity> entitiesCleanUp = new List<Entity>();
        public static List<Vector3> CaribbeanSupplyPoints = new List<Vector3>();
        /// <summary>
        /// Read from the ONTHEBLOCK BLIPS_ENABLED key, with true when the key is absent.
        /// </summary>
        public static bool EnableBlips = true;

        /// <summary>Premium modules run only with a licence that PremiumLicense has validated.</summary>
        public static bool IsPremium => PremiumLicense.IsLicensed;

        /// <summary>
        /// Makes OnTick log only its first exception; later ones are dropped for the life of the
        /// script. A throwing frame still skips the rest of OnTickInner.
        /// </summary>
        private bool _tickErrorLogged = false;

        static partial void StartModules();
        static partial void LoadModules(XElement root);
        static partial void TickModules();
        static partial void KeyDownModules(KeyEventArgs e);
        static partial void SaveModules(XElement root);
        static partial void AbortModules();

        /// <summary>
        /// Order matters. iniSettings must be set before LoadSmuggling, the licence and
        /// StartModules read it. LoadSave must come before LoadModules, which reads
        /// RaldaLiaSave.Root. The events are hooked last, so no tick runs on half-built state.
        /// </summary>
        public LSL()
        {
            ScriptsDirectory = FindScriptsDirectory();
            // A failure here is ignored, so DataFile paths can point to a folder that was never
            // created.
            try { Directory.CreateDirectory(Path.Combine(ScriptsDirectory, "OnTheBlock")); } catch { }
            iniSettings = ScriptSettings.Load(ResolveIniPath());

            // These are recreated even though field initialisers already set them, so a new script
            // instance starts with an empty cleanup list.
            rnd = new Random();
            player = Game.Player;
            entitiesCleanUp = new List<Entity>();
            LsMenuPool = new MenuPool();
            CreateRelationshipGroups();
            EnableBlips = iniSettings.GetValue<bool>("ONTHEBLOCK", "BLIPS_ENABLED", true);
            LoadSmuggling(iniSettings);

            string key = iniSettings.GetValue<string>("LIVE_DIALOG", "LICENSE_KEY", "");
            // LIVE_DIALOG is checked first; ONTHEBLOCK is used only when that key is empty or
            // absent.
            if (string.IsNullOrEmpty(key)) key = iniSettings.GetValue<string>("ONTHEBLOCK", "LICENSE_KEY", "");
            PremiumLicense.Initialize(key, iniSettings.GetValue<string>("ONTHEBLOCK", "DISCORD_ID", ""),
                iniSettings.GetValue<string>("LIVE_DIALOG", "LICENSE_VERIFY_URL", ""), false);

            StartModules();
            LoadSave();
            InitDealing();
            LoadModules(RaldaLiaSave.Root);

            Tick += OnTick;
            KeyDown += OnKeyDown;
            Aborted += OnAborted;
            try { OtbCrashTrail.Log("LSL.start", "ini=" + ResolveIniPath() + " premium=" + IsPremium); } catch { }
        }

        /// <summary>
        /// Returns the folder of the loaded assembly. If the location is empty or cannot be read,
        /// it falls back to the relative path scripts, which is resolved against the working
        /// directory.
        /// </summary>
        private static string FindScriptsDirectory()
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(LSL).Assembly.Location);
                if (!string.IsNullOrEmpty(dir)) return dir;
            }
            catch { }
            return "scripts";
        }

        /// <summary>Full path of OnTheBlock.ini beside the mod's DLL.</summary>
        public static string ResolveIniPath()
        {
            // Uses the cached ScriptsDirectory and computes it only when called before the
            // constructor has set it.
            return Path.Combine(ScriptsDirectory ?? FindScriptsDirectory(), IniFileName);
        }

        /// <summary>Path of a file in the data folder scripts/OnTheBlock/.</summary>
        public static string DataFile(string name)
        {
            return Path.Combine(ScriptsDirectory ?? FindScriptsDirectory(), "OnTheBlock", name);
        }

        /// <summary>Path of a menu sprite in scripts/OnTheBlock/sprites/.</summary>
        public static string SpriteFile(string name)
        {
            return Path.Combine(ScriptsDirectory ?? FindScriptsDirectory(), "OnTheBlock", "sprites", name);
        }

        /// <summary>Sets the menu banner from a sprite file when the file exists.</summary>
        public static bool TrySetBanner(UIMenu menu, string file)
        {
            try
            {
                string p = SpriteFile(file);
                if (menu == null || !File.Exists(p)) return false;
                menu.SetBannerType(p);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Menu offset that puts a 431-wide menu at the right edge of the 1080-high frame
        /// (capped at 16:9), 25 px from the edge.
        /// </summary>
        public static System.Drawing.Point RightMenuOffset()
        {
            try
            {
                float aspect = 16f / 9f;
                try
                {
                    System.Drawing.Size res = GTA.UI.Screen.Resolution;
                    // A zero or failed resolution read keeps the 16:9 default.
                    if (res.Width > 0 && res.Height > 0) aspect = (float)res.Width / res.Height;
                }
                catch { }
                // The frame width is measured in units of a 1080-high frame. For example, 16:9
                // gives 1920 - 431 - 25 = 1464, and 4:3 gives 1440 - 456 = 984. Wider screens are
                // capped, so 21:9 also gives 1464.
                int x = (int)(1080f * Math.Min(aspect, 16f / 9f) - 431f - 25f);
                // Clamped to 0 so a very narrow aspect cannot push the menu past the left edge.
                return new System.Drawing.Point(Math.Max(0, x), 0);
            }
            catch { return new System.Drawing.Point(0, 0); }
        }

        /// <summary>
        /// Needs the player's ped to exist. The player's current group is used as is, and each new
        /// group gets one relationship level toward it: hate, neutral or respect.
        /// </summary>
        private static void CreateRelationshipGroups()
        {
            playerRelationship = Game.Player.Character.RelationshipGroup;
            rival_enemy = World.AddRelationshipGroup("OTB_RIVAL_ENEMY");
            rival_nutral = World.AddRelationshipGroup("OTB_RIVAL_NEUTRAL");
            CustomerRel = World.AddRelationshipGroup("OTB_CUSTOMER");
            RaldaLia.Compat.WorldCompat.SetRelationshipBetweenGroups(Relationship.Hate, rival_enemy, playerRelationship, true);
            RaldaLia.Compat.WorldCompat.SetRelationshipBetweenGroups(Relationship.Neutral, rival_nutral, playerRelationship, true);
            RaldaLia.Compat.WorldCompat.SetRelationshipBetweenGroups(Relationship.Respect, CustomerRel, playerRelationship, true);
        }

        /// <summary>[SMUGGLING_RUN] settings of PremiumCaribbean and the [SMUGGLING_DROPS] points.</summary>
        private static void LoadSmuggling(ScriptSettings ini)
        {
            // Each key defaults to the current PremiumCaribbean value, so a missing key leaves
            // that setting unchanged.
            PremiumCaribbean.Enabled = ini.GetValue<bool>("SMUGGLING_RUN", "ENABLED", PremiumCaribbean.Enabled);
            PremiumCaribbean.DrugKey = ini.GetValue<string>("SMUGGLING_RUN", "DRUG", PremiumCaribbean.DrugKey);
            PremiumCaribbean.CooldownGameMin = ini.GetValue<int>("SMUGGLING_RUN", "COOLDOWN_GAME_MIN", PremiumCaribbean.CooldownGameMin);
            PremiumCaribbean.WholesalePricePerUnit = ini.GetValue<int>("SMUGGLING_RUN", "WHOLESALE_PRICE_PER_UNIT", PremiumCaribbean.WholesalePricePerUnit);
            PremiumCaribbean.UnitsPerTrip = ini.GetValue<int>("SMUGGLING_RUN", "UNITS_PER_TRIP", PremiumCaribbean.UnitsPerTrip);
            PremiumCaribbean.PursuitBoats = ini.GetValue<int>("SMUGGLING_RUN", "PURSUIT_BOATS", PremiumCaribbean.PursuitBoats);
            PremiumCaribbean.PursuitHelis = ini.GetValue<int>("SMUGGLING_RUN", "PURSUIT_HELIS", PremiumCaribbean.PursuitHelis);
            PremiumCaribbean.FreshCargoSaleBonus = ini.GetValue<float>("SMUGGLING_RUN", "FRESH_CARGO_SALE_BONUS", PremiumCaribbean.FreshCargoSaleBonus);
            PremiumCaribbean.FreshCargoDurationGameMin = ini.GetValue<int>("SMUGGLING_RUN", "FRESH_CARGO_DURATION_GAME_MIN", PremiumCaribbean.FreshCargoDurationGameMin);
            PremiumCaribbean.DespawnDistanceM = ini.GetValue<float>("SMUGGLING_RUN", "DESPAWN_DISTANCE_M", PremiumCaribbean.DespawnDistanceM);

            CaribbeanSupplyPoints = new List<Vector3>();
            // Drops are numbered 1 to COUNT; for example, COUNT=2 reads DROP1_X, _Y, _Z and
            // DROP2_X, _Y, _Z. A missing coordinate reads as 0, and an absent, zero or negative
            // COUNT leaves the list empty.
            int count = ini.GetValue<int>("SMUGGLING_DROPS", "COUNT", 0);
            for (int i = 1; i <= count; i++)
            {
                CaribbeanSupplyPoints.Add(new Vector3(
                    ini.GetValue<float>("SMUGGLING_DROPS", "DROP" + i + "_X", 0f),
                    ini.GetValue<float>("SMUGGLING_DROPS", "DROP" + i + "_Y", 0f),
                    ini.GetValue<float>("SMUGGLING_DROPS", "DROP" + i + "_Z", 0f)));
            }
        }

        private static string SavePath()
        {
            // The save file lives in the same folder as the INI.
            return Path.Combine(Path.GetDirectoryName(ResolveIniPath()), SaveFileName);
        }

        private static void LoadSave()
        {
            RaldaLiaSave = null;
            try
            {
                string path = SavePath();
                // A missing file leaves RaldaLiaSave null, and a parse error is logged. In both
                // cases the fallback below creates an empty RaldaLiaSave root, which LoadModules
                // can read.
                if (File.Exists(path)) RaldaLiaSave = XDocument.Load(path);
            }
            catch (Exception ex) { try { OtbCrashTrail.Danger("LSL.load.ex", ex.Message); } catch { } }
            if (RaldaLiaSave == null || RaldaLiaSave.Root == null)
                RaldaLiaSave = new XDocument(new XElement("RaldaLiaSave"));
        }

        /// <summary>
        /// Rebuilds the sections of the save from the current state and writes RaldaLiaSave.xml
        /// beside the INI. The previous file is kept as RaldaLiaSave.xml.bak.
        /// </summary>
        public static void PersistRaldaLiaSave()
        {
            try
            {
                if (RaldaLiaSave == null || RaldaLiaSave.Root == null)
                    RaldaLiaSave = new XDocument(new XElement("RaldaLiaSave"));
                // The sections are built fresh, then each replaces the element of the same name, so
                // repeated saves do not pile up copies and unknown elements are left as they are.
                XElement root = RaldaLiaSave.Root;
                // Scratch container that only collects the rebuilt sections; it is never written
                // itself.
                XElement fresh = new XElement(root.Name);
                SaveDealing(fresh);
                SaveModules(fresh);
                foreach (XElement el in fresh.Elements())
                    root.Elements(el.Name).Remove();
                root.Add(fresh.Elements());
                string path = SavePath();
                // The backup is overwritten on each save with the file as it was before this
                // write. If the copy throws, the new save is not written.
                if (File.Exists(path)) File.Copy(path, path + ".bak", true);
                RaldaLiaSave.Save(path);
            }
            catch (Exception ex) { try { OtbCrashTrail.Danger("LSL.save.ex", ex.Message); } catch { } }
        }

        private void OnTick(object sender, EventArgs e)
        {
            try { OnTickInner(); }
            catch (Exception ex)
            {
                if (_tickErrorLogged) return;
                _tickErrorLogged = true;
                try { OtbCrashTrail.DangerForce("LSL.tick.ex", ex.ToString()); } catch { }
            }
        }

        private static void OnTickInner()
        {
            OtbTickPhase.NextFrame();
            player = Game.Player;
            Ped ch = player?.Character;
            if (ch != null && ch.Exists()) playerPos = ch.Position;
            UpdateAreaIndex();
            TickDealing();
            TickModules();
            // Menus are processed after all ticks, so a menu changed by a tick this frame is drawn
            // and takes input in the same frame.
            LsMenuPool.ProcessMenus();
        }

        /// <summary>
        /// Key exceptions are logged each time they occur, unlike tick exceptions, which are logged
        /// once.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try { KeyDownModules(e); }
            catch (Exception ex) { try { OtbCrashTrail.Log("LSL.key.ex", ex.Message); } catch { } }
        }

        private void OnAborted(object sender, EventArgs e)
        {
            try { AbortModules(); } catch (Exception ex) { try { OtbCrashTrail.Log("LSL.abort.ex", ex.Message); } catch { } }
            // Written after AbortModules, so anything those shutdown calls change is reflected in
            // the save. It also comes before tracked entities are deleted.
            PersistRaldaLiaSave();
            foreach (Entity ent in entitiesCleanUp)
            {
                // Each deletion is isolated, so one failing handle does not stop the rest from
                // being deleted.
                try { if (ent != null && ent.Exists()) ent.Delete(); } catch { }
            }
            entitiesCleanUp.Clear();
            // Flushed last so entries logged during abort and save are written out.
            try { OtbCrashTrail.FlushNow(); } catch { }
        }
    }
}
