using System.IO;
using System.Linq;
using GTA;
using Xunit;

namespace OnTheBlock.Tests
{
    // Jobs J01 (phone), J02 (contacts), J04 (help), J05 (status HUD) and J38's phone DMV, driven through the host.
    // J05's premium HUD gate (F6, control 167) is JobsWorldTests.J44's: its notice shows once per session.
    public class JobsUiTests
    {
        static bool Drawn(string text) => StubHost.LastFrameText.Any(l => l.Contains(text));

        // Starts on a save holding the phone's walkthrough state and the given NPC records.
        static ScriptHost.Host StartWithSave(bool onboarded, string records = "")
        {
            System.Threading.Thread.Sleep(400); // the phone drops toggles closer than 350 ms apart
            File.WriteAllText(Path.Combine(ModHost.Dir, "RaldaLiaSave.xml"),
                "<RaldaLiaSave><OtbCore><Records>" + records + "</Records><TwitterFeed nextId=\"1\" onboarded=\"" +
                (onboarded ? 1 : 0) + "\" /></OtbCore></RaldaLiaSave>");
            return ModHost.Start(freshSave: false);
        }

        [Fact]
        public void LeftOpensPhoneWalkthroughThenTabsAndEscapeCloses()
        {
            var host = StartWithSave(onboarded: false);
            host.Run("tick 30", "press Left", "tick 3");
            Assert.True(Drawn("01 / 03"));
            host.Run("press Tab", "tick 2", "press Tab", "tick 2", "press Tab", "tick 2");
            Assert.True(Drawn("NAVIGATION") && Drawn("TRENDING"));
            host.Run("press Tab", "tick 2");
            Assert.True(Drawn("ENTER to open"));
            host.Run("press Escape", "tick 2");
            Assert.False(Drawn("NAVIGATION"));
        }

        [Fact]
        public void ContactMeetupGivesToastAndTextingIsRefused()
        {
            var host = StartWithSave(onboarded: true,
                "<R fp=\"JU-KEISHA\" name=\"Keisha\" nd=\"true\" phone=\"555-0123\" tier=\"Friend\" g=\"f\" />");
            host.Run("tick 30", "press Left", "tick 3", "press Tab", "tick 2", "press Tab", "tick 2");
            Assert.True(Drawn("Keisha") && Drawn("555-0123"));
            host.Run("press M", "tick 3");
            Assert.True(Drawn("Meetup requested"));
            host.Run("press C", "tick 3", "press Enter", "tick 3");
            Assert.True(Drawn("Couldn't call"));
            Assert.False(ModHost.Logged("[keyboard]"));
            host.Run("press Escape", "tick 2");
        }

        [Fact]
        public void F10TogglesControlsHub()
        {
            var host = ModHost.Start();
            host.Run("tick 30", "press F10", "tick 3");
            Assert.True(Drawn("ONTHEBLOCK CONTROLS") && Drawn("Money And Police"));
            host.Run("press F10", "tick 3");
            Assert.False(Drawn("ONTHEBLOCK CONTROLS"));
        }

        [Fact]
        public void TabHoldShowsStatsPanel()
        {
            var host = ModHost.Start();
            host.Run("tick 30");
            System.Threading.Thread.Sleep(50); // the panel redraws at most every 30 ms of real time
            host.Run("hold Tab", "tick 1");
            Assert.True(Drawn("OnTheBlock STATS") && Drawn("BODY COUNT"));
        }

        // A HUD draw lasts one frame, so the held panel is drawn on every frame, however fast they come.
        [Fact]
        public void TabHoldDrawsStatsPanelOnEveryFrame()
        {
            var host = ModHost.Start();
            host.Run("tick 30", "hold Tab");
            for (int i = 0; i < 5; i++)
            {
                host.Run("tick 1");
                Assert.True(Drawn("OnTheBlock STATS"));
            }
        }

        // J38: phone More > Vehicle services registers the car at hand for $600, each car by its own plate
        // (here, not beside JobsWorldTests' arrest: the phone stays shut while a sentence is under way).
        [Fact]
        public void DmvRegistersTwoCarsEachByItsOwnPlate()
        {
            var host = StartWithSave(onboarded: true);
            host.Run("tick 30", "money 1300");
            var cars = new Vehicle[2];
            for (int c = 0; c < 2; c++)
            {
                System.Threading.Thread.Sleep(400); // the phone drops toggles closer than 350 ms apart
                host.Run("move " + c * 150 + " -1700 29.3", "vehicle sultan 4", "press Left", "tick 3");
                cars[c] = World.GetClosestVehicle(Game.Player.Character.Position, 8f);
                for (int i = 0; i < 6; i++) host.Run("press Tab", "tick 2");
                for (int i = 0; i < 11; i++) host.Run("press Down", "tick 1");
                host.Run("press Enter", "tick 3", "press Down", "tick 1", "press Enter", "tick 3", "press Escape", "tick 2");
            }
            Assert.All(cars, v => Assert.True(RaldaLia.OtbVehicleRegistry.IsRegisteredToPlayer(v)));
            Assert.NotEqual(cars[0].Mods.LicensePlate, cars[1].Mods.LicensePlate);
            Assert.Equal(100, Game.Player.Money);
        }

        // J38: a fake tag fitted from the phone to the car at hand clears its stolen flags; driving it
        // then does not report it stolen again.
        [Fact]
        public void FakeTaggedCarIsNotReportedStolenWhenDriven()
        {
            var host = StartWithSave(onboarded: true);
            host.Run("tick 30", "money 1000", "move 0 -1700 29.3", "vehicle sultan 4", "press Left", "tick 3");
            Vehicle car = World.GetClosestVehicle(Game.Player.Character.Position, 8f);
            for (int i = 0; i < 6; i++) host.Run("press Tab", "tick 2");
            for (int i = 0; i < 11; i++) host.Run("press Down", "tick 1");
            host.Run("press Enter", "tick 3");
            for (int i = 0; i < 5; i++) host.Run("press Down", "tick 1");
            host.Run("press Enter", "tick 3", "press Escape", "tick 2", "control 23");
            System.Threading.Thread.Sleep(1100); // the registry checks the car once a real second
            host.Run("tick 3");
            Assert.True(ModHost.Logged("Fake tag fitted") && Game.Player.Character.IsInVehicle());
            Assert.False(RaldaLia.OtbVehicleRegistry.IsStolen(car));
        }

        // J01 settings (Shift+F4): unticking "Live mid-fight tweets (in beef)" leaves the beef duel module on.
        [Fact]
        public void UntickingLiveMidFightTweetsLeavesBeefDuelOn()
        {
            var host = ModHost.Start();
            host.Run("tick 30", "press Shift+F4", "tick 3", "press Down", "tick 2", "press Enter", "tick 3");
            for (int i = 0; i < 7; i++) host.Run("press Down", "tick 1");
            host.Run("press Enter", "tick 3", "press Escape", "tick 2", "press Escape", "tick 2");
            Assert.True(ModHost.Logged("[ ] Live mid-fight tweets (in beef)"));
            Assert.True(RaldaLia.OtbBeefDuel.Enabled);
        }
    }
}
