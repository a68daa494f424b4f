using System.Linq;
using System.Threading;
using GTA;
using GTA.Math;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    // Jobs J17-J28 (police, the law, gangs, kill aftermath) and J42's reset of the kill tallies, driven through LSL as the script host ticks it.
    public class JobsLawGangTests
    {
        // A ped of this model stands near the player, then the player shoots it dead.
        // The kill scans are paced on real time (one a second), hence the sleeps.
        static Ped KillNear(ScriptHost.Host host, string model)
        {
            Ped me = Game.Player.Character;
            Ped p = World.CreatePed(new Model(model), me.Position + new Vector3(4, 0, 0), 0f);
            host.Run("tick 2");
            Thread.Sleep(1100);
            host.Run("tick 2", "kill Pistol");
            Thread.Sleep(1100);
            host.Run("tick 2");
            return p;
        }

        // J17 + issue 8: ditching the car mid-pursuit forms a perimeter; the news and the hood post it.
        [Fact]
        public void J17_DitchingTheCarInAPursuitPostsNewsAndHoodReaction()
        {
            var host = ModHost.Start();
            // The feed takes posts on the thread it last ticked on (it ticks four times a real second).
            host.Run("tick 5");
            Thread.Sleep(300);
            host.Run("tick 2");
            Vehicle v = World.CreateVehicle(new Model("sultan"), Game.Player.Character.Position + new Vector3(3, 0, 0), 0f);
            Game.Player.Character.SetIntoVehicle(v, VehicleSeat.Driver);
            OtbTwitterFeed.WipeFeed();
            host.Run("wanted 2", "tick 5", "move 0 30 0", "tick 5");
            var posts = OtbTwitterFeed.Recent;
            Assert.Contains(posts, t => t.AuthorName == "LS News Desk" || t.AuthorName == "WCTR Breaking" || t.AuthorName == "LSPD Press");
            // The hood reaction is posted under its own handle as the display name.
            Assert.Contains(posts, t => t.AuthorName == t.AuthorHandle.TrimStart('@'));
        }

        // Issue 8: the K-9 unit's toast (sound/durationMs) is shown when the unit rolls out.
        [Fact]
        public void J17_K9UnitShowsItsToast()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            OtbK9Unit.Enabled = true;
            // The spawn throttle (combat pressure, spawns per 5 real seconds) carries over from earlier tests.
            OtbSpawnQuota.Enabled = false;
            try
            {
                Assert.True(OtbK9Unit.Begin(Game.Player.Character));
                host.Run("tick 2");
                Assert.Contains(StubHost.LastFrameText, t => t.Contains("K-9 unit"));
            }
            finally { OtbK9Unit.Enabled = false; OtbSpawnQuota.Enabled = true; }
        }

        // J18: passers-by off the gang blocks (where most witnesses keep quiet) see a killing; one calls 911 and dispatch puts out a BOLO.
        [Fact]
        public void J18_WitnessCalls911AndABoloIsIssued()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "move -800 -150 38", "ped a_f_y_hipster_01 10", "ped a_m_y_hipster_01 12", "ped a_f_y_tourist_01 8", "ped a_m_y_hipster_01 6");
            KillNear(host, "a_m_y_downtown_01");
            // The crime scans are paced on real time as well as game time.
            for (int i = 0; i < 24 && !ModHost.Logged("BOLO ISSUED:"); i++) { host.Run("wait 5000"); Thread.Sleep(300); }
            Assert.True(ModHost.Logged("911 CALLED."), string.Join("\n", StubHost.LogLines));
            Assert.True(ModHost.Logged("BOLO ISSUED:"));
        }

        // J21: Shift+F6 opens the detective responses menu.
        [Fact]
        public void J21_ShiftF6OpensDetectiveResponses()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "press Shift+F6", "tick 2");
            Assert.True(ModHost.Logged("[menu] Detective Responses"));
        }

        // J21: a detective on scene who dies at someone else's hands is not pinned on the player.
        [Fact]
        public void J21_DetectiveKilledBySomeoneElseIsNotPinnedOnThePlayer()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            Ped me = Game.Player.Character;
            OtbDetectiveCases.QueueCaseForKill(me.Position + new Vector3(8, 0, 0), "homicide", "", "");
            var c = OtbDetectiveCases.AllCases().Last();
            c.InvestigateAtGameTime = Game.GameTime;
            // The spawn budget is shared with the street events of the fresh world: keep it out of the way.
            OtbSpawnQuota.Enabled = false;
            try
            {
                Thread.Sleep(4100);
                host.Run("tick 2");
                Ped det = (Ped)Entity.FromHandle(c.DetectivePedHandle);
                StubHost.Damage(det, World.CreatePed(new Model("a_m_y_downtown_01"), det.Position + new Vector3(2, 0, 0), 0f), 1000);
                Thread.Sleep(4100);
                host.Run("tick 2");
                Assert.True(det.IsDead);
            }
            finally { OtbSpawnQuota.Enabled = true; }
            Assert.False(ModHost.Logged("YOU KILLED"));
            Assert.True(Game.Player.WantedLevel < 5);
        }

        // J23: killing a Ballas member costs standing with the Ballas.
        [Fact]
        public void J23_KillingAGangMemberRaisesThatGangsGrudge()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            OtbFactionGrudges.Reset();
            KillNear(host, "g_m_y_ballasout_01");
            Assert.True(ModHost.Logged("Faction grudge:~s~ Ballas just lost a member"));
            Assert.True(OtbFactionGrudges.GetGrudge("Ballas") < 0);
        }

        // J24: P drops a pin: the gang the player beefs with slides on them.
        [Fact]
        public void J24_DropPinSendsTheBeefedGangsSquad()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            OtbFactionGrudges.Reset();
            OtbFactionGrudges.AdjustGrudge("Ballas", -60);
            // Ballas are around, so their models are already streamed in.
            foreach (string m in new[] { "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01" }) new Model(m).Request();
            host.Run("press P", "tick 5");
            Assert.True(ModHost.Logged("Ballas SLIDIN ON YOU"));
        }

        // J25: Shift+F5 opens the draft recap menu.
        [Fact]
        public void J25_ShiftF5OpensTheDraftRecap()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "press Shift+F5", "tick 2");
            Assert.True(ModHost.Logged("[menu] Tweet Draft"));
        }

        // Shift+G, then Ballas, then the umbrella pick (index 0 of the Ballas sets).
        static readonly string[] JoinBallas = { "press Shift+G", "tick 2", "press Down", "tick 1", "press Down", "tick 1", "press Enter", "tick 2", "press Enter", "tick 2" };

        // J27: the "Your Gang" menu puts the player with the gang they pick.
        [Fact]
        public void J27_YourGangMenuPicksTheGang()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            host.Run(JoinBallas);
            Assert.True(ModHost.Logged("[menu] Your Gang"));
            Assert.True(ModHost.Logged("You're with Ballas"), string.Join("\n", StubHost.LogLines));
            Assert.Equal("Ballas", OtbPlayerGang.PlayerUmbrellaFaction);
        }

        // J26: killing the owners of the block you stand on starts taking it for your set.
        [Fact]
        public void J26_KillOnAnotherSetsBlockStartsTheTakeover()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "move 86 -1923 21", "tick 5");
            host.Run(JoinBallas);
            KillNear(host, "g_m_y_famca_01");
            Assert.True(ModHost.Logged("Taking the block:~s~ 10%"), string.Join("\n", StubHost.LogLines));
        }

        // J28: a kill is counted and announced.
        [Fact]
        public void J28_AGangKillIsCounted()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            int before = OtbBodyCount.TotalGangKills;
            KillNear(host, "g_m_y_ballasout_01");
            Assert.Equal(before + 1, OtbBodyCount.TotalGangKills);
            Assert.True(ModHost.Logged("Ballas down. ~o~Cause:~s~ gunshot wounds."));
        }

        // J28: the kill tally names a dead officer by his model's variant.
        [Fact]
        public void J28_AKilledCopIsNamedByHisVariant()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            KillNear(host, "s_m_y_cop_01");
            Assert.True(ModHost.Logged("Dropped:~s~ ~y~LSPD Patrol"), string.Join("\n", StubHost.LogLines));
        }

        // J42: after two kills a reset zeroes the body count; the bodies still lying there are not counted again.
        [Fact]
        public void J42_ResetDoesNotCountTheSameBodiesAgain()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "move 800 -1000 29.3"); // off the gang blocks, where a local counts as a set member
            int before = OtbBodyCount.CivilianKills;
            KillNear(host, "a_m_y_downtown_01");
            KillNear(host, "a_m_y_downtown_01");
            Assert.Equal(before + 2, OtbBodyCount.CivilianKills);
            OtbFactionGrudges.Reset();
            OtbBodyCount.Reset();
            Thread.Sleep(1100);
            host.Run("tick 2");
            Assert.Equal(0, OtbBodyCount.CivilianKills);
        }

        // J22: E beside an on-foot officer, then pointing someone out, passes a tip and pays.
        [Fact]
        public void J22_TipToAnOfficerIsPassedAndPaid()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "ped g_m_y_ballasout_01 12", "ped s_m_y_cop_01 3", "tick 3");
            Thread.Sleep(1100);
            host.Run("tick 3", "control Context", "tick 3", "press Enter", "tick 5");
            Assert.True(ModHost.Logged("[help] Press ~INPUT_CONTEXT~ to give the officer a tip."));
            Assert.True(ModHost.Logged("Tip passed."));
        }
    }
}
