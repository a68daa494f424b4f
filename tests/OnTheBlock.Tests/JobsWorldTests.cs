// Jobs J29-J44 (gore, street crime, living world, romance/social, vehicles, money, admin, licence):
// one short test per job through LSL as the script host ticks it, with input made for the test.
using System.Linq;
using GTA;
using GTA.Math;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    public class JobsWorldTests
    {
        private static Ped Me => Game.Player.Character;

        private static Ped PedAt(float dist, string model = "a_m_y_downtown_01")
            => World.CreatePed(new Model(model), Me.Position + Me.ForwardVector * dist, 0f);

        private static string Screen => string.Join("\n", StubHost.LastFrameText);

        // J29: R (held across the 500 ms gore scan) bandages a hurt player back up.
        [Fact]
        public void J29_HoldingRWhenHurtBandagesThePlayer()
        {
            var host = ModHost.Start();
            host.Run("tick 10");
            // Game time starts over with each test's world: forget the last session's gore-scan and heal stamps.
            SetStatic(typeof(OtbMoreGore), "lastScanAtMs", 0);
            SetStatic(typeof(OtbMoreGore), "lastHealAtMs", 0);
            host.Run("hurt 80");
            host.Run("hold R");
            for (int i = 0; i < 30 && !ModHost.Logged("Bandaging up"); i++) host.Run("wait 500");
            host.Run("release R");
            Assert.True(ModHost.Logged("Bandaging up"));
            System.Threading.Thread.Sleep(250);
            host.Run("tick 1");
            Assert.True(Me.Health > 120);
        }

        // J30: Shift+R next to a civilian takes his cash (off the gang blocks, where a local may be a member and resist).
        [Fact]
        public void J30_ShiftRRobsTheNearestCivilian()
        {
            var host = ModHost.Start();
            host.Run("tick 10", "money 0", "move 800 -1000 29.3");
            PedAt(2f);
            host.Run("tick 2", "press Shift+R", "tick 5");
            Assert.True(Game.Player.Money >= 50 && Game.Player.Money <= 500, "money " + Game.Player.Money);
            Assert.True(ModHost.Logged("~g~+$" + Game.Player.Money));
        }

        // J30: a driver seated in his car beside the player is not a street robbery target.
        [Fact]
        public void J30_ShiftRDoesNotRobADriverInHisCar()
        {
            var host = ModHost.Start();
            // The 1.5 s gap after a robbery counts on real time: forget an earlier test's robbery.
            SetStatic(typeof(OtbRobberyTracker), "_lastRobAtMs", System.Environment.TickCount - 60000);
            host.Run("tick 10", "money 0", "move 800 -1000 29.3", "vehicle asea 2 a_m_y_downtown_01", "tick 2", "hold Shift+R");
            // The key check itself: an earlier test's jail sentence may still hold the world's ticks back.
            OtbRobberyTracker.OnTick();
            host.Run("release Shift+R", "tick 5");
            Assert.Equal(0, Game.Player.Money);
            Assert.True(ModHost.Logged("No one to rob nearby."));
        }

        // J31 (premium): NPC jobs come only out of Live AI Dialog; N next to a ped is refused.
        [Fact]
        public void J31_TalkingToAPedForAJobIsRefusedByTheGate()
        {
            var host = ModHost.Start();
            ModHost.ForgetUpsells();
            PedAt(2f);
            host.Run("tick 10", "press N", "tick 10", "wait 5000");
            Assert.True(ModHost.Logged("Live AI Dialog~s~ requires ~y~OnTheBlock Premium"));
            Assert.False(ModHost.Logged("Job offer"));
        }

        // J32: street life spawns events around the player and announces them.
        [Fact]
        public void J32_StreetEventSpawnsNearThePlayer()
        {
            var host = ModHost.Start();
            FreshStreetEvents();
            int before = World.GetAllPeds().Length;
            host.Run("tick 30", "wait 3000");
            Assert.True(ModHost.Logged("~b~Street~s~:"));
            Assert.True(World.GetAllPeds().Length > before);
        }

        // J33: the crowd cap (more than 80 peds within 100 m) holds back new street-event spawns.
        [Fact]
        public void J33_CrowdCapHoldsBackStreetEventSpawns()
        {
            var host = ModHost.Start();
            for (int i = 0; i < 90; i++) PedAt(10f + i % 30);
            FreshStreetEvents();
            int before = World.GetAllPeds().Length;
            host.Run("tick 30", "wait 3000");
            Assert.False(ModHost.Logged("~b~Street~s~:"));
            Assert.Equal(before, World.GetAllPeds().Length);
        }

        // J34 (premium): romance runs on Live AI Dialog; the typed-dialog control next to a woman is refused.
        [Fact]
        public void J34_TypedDialogWithAWomanIsRefusedByTheGate()
        {
            var host = ModHost.Start();
            ModHost.ForgetUpsells();
            PedAt(2f, "a_f_y_hipster_01");
            host.Run("tick 5", "control 121", "tick 5");
            Assert.True(ModHost.Logged("Live AI Dialog~s~ requires ~y~OnTheBlock Premium"));
            Assert.False(ModHost.Logged("[keyboard]"));
        }

        // J35: stopped in the car with a woman seated, the free 1/2/3 car menu comes up (as with
        // LIVE_DIALOG_NEGOTIATION_ENABLED=false).
        [Fact]
        public void J35_StoppedCarWithAWomanSeatedShowsTheCarMenu()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            OtbCarIntimacyMenu.LiveDialogNegotiationEnabled = OtbCarServiceNegotiation.Enabled = false;
            host.Run("vehicle sultan 2 - a_f_y_hipster_01", "control 23", "tick 2");
            System.Threading.Thread.Sleep(1600);
            host.Run("tick 2");
            Assert.True(ModHost.Logged("1~s~ Hand $"));
            host.Run("press Back", "tick 2");
            OtbCarIntimacyMenu.LiveDialogNegotiationEnabled = OtbCarServiceNegotiation.Enabled = true;
            Assert.True(ModHost.Logged("Cancelled."));
        }

        // J35: with the negotiation on (the default) and no price agreed, the stop still falls back
        // to the 1/2/3 car menu. The menu's timers are set by hand: stopped 1.6 s ago, and no 30 s
        // reshow gap left over from J35 above or for it.
        [Fact]
        public void J35_NoAgreedPriceFallsBackToTheCarMenu()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            OtbCarIntimacyMenu.LiveDialogNegotiationEnabled = OtbCarServiceNegotiation.Enabled = true;
            host.Run("vehicle sultan 2 - a_f_y_hipster_01", "control 23", "speed 5", "tick 2", "speed 0", "tick 2");
            SetCarMenuTimer("_carStoppedSinceMs", System.Environment.TickCount - 1600);
            SetCarMenuTimer("_lastShownAtMs", 0);
            host.Run("tick 2");
            Assert.True(ModHost.Logged("1~s~ Hand $"));
            host.Run("speed 5", "tick 2");
            SetCarMenuTimer("_lastShownAtMs", 0);
        }

        private static void SetCarMenuTimer(string field, int value) =>
            typeof(OtbCarIntimacyMenu).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, value);

        // J35: B next to a hooker starts a Hot Coffee scene: she names her price, it is paid, the scene slides in.
        [Fact]
        public void J35_BNextToAHookerStartsAHotCoffeeScene()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "money 5000");
            PedAt(1.5f, "a_f_y_hooker_01");
            host.Run("tick 2", "press B", "tick 2");
            Assert.True(ModHost.Logged("Sliding to"), string.Join("\n", StubHost.LogLines));
            Assert.True(Game.Player.Money < 5000);
        }

        // J36: Shift+D next to a ped walks both into a dance and warms the ped up to the player.
        [Fact]
        public void J36_ShiftDDancesWithTheNearestPed()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            Ped p = PedAt(2f);
            host.Run("press Shift+D", "tick 2");
            System.Threading.Thread.Sleep(2100);
            host.Run("tick 2");
            Assert.True(ModHost.Logged("Vibin'"));
            Assert.True(OtbCore.GetOrCreateRecord(p).RepWithMe > 0);
        }

        // J37: J in the driver seat hands the wheel to Autodrive; J again takes it back.
        [Fact]
        public void J37_JInTheDriverSeatStartsAndStopsAutodrive()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "vehicle sultan 2", "control 23", "tick 2", "press J", "tick 5");
            Assert.True(ModHost.Logged("Autodrive:~s~ cruising"));
            System.Threading.Thread.Sleep(700);
            host.Run("press J", "tick 5");
            Assert.True(ModHost.Logged("Autodrive off."));
        }

        // J37: a tank below full drains while the player drives an ordinary car (no trainer refill).
        [Fact]
        public void J37_FuelDrainsWhileDriving()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "vehicle sultan 2", "control 23", "tick 2");
            OtbFuel.SetVehicleFuel(Me.CurrentVehicle, 50f);
            host.Run("speed 20", "tick 30");
            Assert.True(Me.CurrentVehicle.FuelLevel < 50f, "fuel " + Me.CurrentVehicle.FuelLevel);
        }

        // J38: surrendering (H held 2 real seconds) with witnesses to a killing on file gets the player arrested,
        // which impounds their last car; E at the Mission Row clerk signs it out for its fee.
        [Fact]
        public void J38_ArrestImpoundsTheCarAndTheClerkReleasesIt()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "move -800 -150 38", "vehicle sultan 2", "control 23", "control 23",
                "ped a_f_y_hipster_01 10", "ped a_m_y_hipster_01 12", "ped a_f_y_tourist_01 8", "ped a_m_y_downtown_01 4", "tick 2");
            System.Threading.Thread.Sleep(1100);
            host.Run("tick 2", "kill");
            System.Threading.Thread.Sleep(1100);
            host.Run("tick 2", "wanted 2", "hold H");
            for (int i = 0; i < 8 && OtbImpoundSystem.Count == 0; i++) { System.Threading.Thread.Sleep(800); host.Run("tick 2"); }
            Assert.True(ModHost.Logged("is being taken to Mission Row impound"), string.Join("\n", StubHost.LogLines));
            host.Run("release H", "money 10000", "move 408.2 -1625.9 29.3", "tick 3", "control Context", "tick 3");
            Assert.Equal(0, OtbImpoundSystem.Count);
            Assert.True(Game.Player.Money < 10000);
        }

        // J38: with a car waiting in impound, getting into another car shows the impound row on its vehicle status card.
        [Fact]
        public void J38_VehicleCardShowsTheImpoundRow()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "vehicle sultan 2", "control 23", "control 23");
            OtbImpoundSystem.ImpoundArrestVehicle("Resisting / Failure to Comply");
            host.Run("move 800 -1000 29.3", "vehicle asea 2", "control 23", "tick 1");
            Assert.Contains("Impound: 1 waiting", Screen);
        }

        // J40: E at a Fleeca counter opens the bank; depositing moves cash into the saved balance.
        [Fact]
        public void J40_DepositAtFleecaMovesCashIntoTheSavedBalance()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "money 1000", "move 149.96 -1040.78 29.37", "tick 2", "control Context", "tick 2");
            Assert.True(ModHost.Logged("FLEECA LEGION SQUARE"));
            host.Run("press Down", "tick 1", "press Enter", "tick 2", "press Escape", "tick 1");
            Assert.True(ModHost.Logged("~g~Deposited $"));
            Assert.True(Game.Player.Money < 1000);
            LSL.PersistRaldaLiaSave();
            Assert.Contains("Banking", LSL.RaldaLiaSave.Root.Elements().Select(e => e.Name.LocalName));
        }

        // J40: F9's Pay All settles an open case with one fee; the case's other rows were priced before it changed.
        [Fact]
        public void J40_PayAllPaysOneFeeForAnOpenCase()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "money 100000");
            OtbDetectiveCases.FromXml(System.Xml.Linq.XElement.Parse("<DetectiveCases><C id=\"T1\" k=\"shooting\" ev=\"3\" it=\"999999999\" /></DetectiveCases>"));
            host.Run("press F9", "tick 1", "press Up", "tick 1", "press Up", "tick 1", "press Up", "tick 1", "press Enter", "tick 2");
            Assert.Equal(100000 - 12000, Game.Player.Money);
            host.Run("press Escape", "tick 1");
            OtbDetectiveCases.Reset();
        }

        // J41: E at Burger Shot opens the counter menu; a quick meal costs cash and heals.
        [Fact]
        public void J41_QuickMealAtBurgerShotHeals()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "money 500", "move 82.0 -1746.0 29.6", "tick 2");
            Me.Health = 150;
            host.Run("control Context", "tick 2", "press Enter", "tick 5");
            Assert.True(ModHost.Logged("FAST FOOD"));
            Assert.True(ModHost.Logged("Meal handled"));
            Assert.Equal(485, Game.Player.Money);
            Assert.True(Me.Health > 150);
        }

        // J42: Shift+F3 selective wipe with its default rows clears the Twitter feed.
        [Fact]
        public void J42_SelectiveWipeClearsTheFeed()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            OtbTwitterFeed.Post("@testsubject", "Test Subject", "wipe me");
            Assert.True(OtbTwitterFeed.Count > 0);
            host.Run("press Shift+F3", "tick 2");
            for (int i = 0; i < 9; i++) host.Run("press Down", "tick 1");
            host.Run("press Enter", "tick 2");
            Assert.True(ModHost.Logged("Selective wipe complete"));
            Assert.Equal(0, OtbTwitterFeed.Count);
        }

        // J43: work queued from a background thread runs on the next tick; the overlay counts it.
        [Fact]
        public void J43_QueuedWorkRunsOnTheMainThreadAndShowsInTheOverlay()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            int mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId, ranOn = -1;
            var t = new System.Threading.Thread(() => OtbMainThread.ScheduleOnMainThread(() => ranOn = System.Threading.Thread.CurrentThread.ManagedThreadId));
            t.Start(); t.Join();
            Assert.Equal(-1, ranOn);
            host.Run("tick 1");
            Assert.Equal(mainThread, ranOn);
            host.Run("press Shift+F1", "tick 2");
            Assert.Contains("MainThread: queued=", Screen);
        }

        // J44: without a licence key the gate stays shut, offline, and F6 shows the supporter toast.
        [Fact]
        public void J44_NoLicenceKeyKeepsTheGateShutWithoutANetworkCall()
        {
            var host = ModHost.Start();
            Assert.False(LSL.IsPremium);
            Assert.Equal("no license configured", PremiumLicense.LastError);
            PremiumLicense.Initialize("SOME-KEY", "", "", true);
            Assert.False(PremiumLicense.IsLicensed);
            Assert.Equal("demo", PremiumLicense.Tier);
            Assert.Equal("no license configured", PremiumLicense.LastError);
            host.Run("tick 5", "control 167", "tick 2");
            Assert.Contains("Supporter feature", Screen);
        }

        // Street events pace themselves in real time (one every 2-3 minutes, at most 2 alive, ticked by the
        // 500 ms world-B gate), and the spawn budget counts claims over 5 s and caches the crowd for 1 s:
        // start as a fresh session would.
        private static void FreshStreetEvents()
        {
            SetStatic(typeof(OtbSpawnQuota), "_lastSceneCheckMs", 0);
            ((System.Collections.Generic.Queue<int>)typeof(OtbSpawnQuota).GetField("_recentSpawnTicksMs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            SetStatic(typeof(OtbStreetEvents), "nextSpawnAtMs", 0);
            SetStatic(typeof(OtbStreetEvents), "lastTickAtMs", 0);
            var active = typeof(OtbStreetEvents).GetField("active", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            ((System.Collections.IList)active.GetValue(null)).Clear();
            System.Threading.Thread.Sleep(600);
        }

        private static void SetStatic(System.Type t, string field, object value)
            => t.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, value);
    }
}
