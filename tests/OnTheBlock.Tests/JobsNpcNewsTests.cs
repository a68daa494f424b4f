using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GTA;
using GTA.Math;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    // Jobs J08, J09 and J11 (what NPCs know, NPC-initiated encounters, city news), driven through LSL as the script host ticks it.
    public class JobsNpcNewsTests
    {
        // J08: a ped the player meets gets a named record that the save keeps in its OtbCore section.
        [Fact]
        public void J08_MetPedGetsANamedRecordKeptInTheSave()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            Ped p = World.CreatePed(new Model("a_m_y_downtown_01"), Game.Player.Character.Position + new Vector3(3, 0, 0), 0f);
            // The nearby scan that meets peds runs every 4.5 real seconds.
            OtbCore.NpcRecord rec = null;
            for (int i = 0; i < 12 && !OtbCore.TryGetExistingRecord(p, out rec); i++) { host.Run("tick 2"); Thread.Sleep(500); }
            Assert.NotNull(rec);
            Assert.False(string.IsNullOrEmpty(rec.AssignedName));
            host.Run("quit");
            string save = File.ReadAllText(Path.Combine(ModHost.Dir, "RaldaLiaSave.xml"));
            Assert.Contains(rec.Fingerprint, save);
            Assert.Contains(rec.AssignedName, save);
        }

        // J09: a named woman who likes the player walks up: "X is trying to get your attention.", her opener from the women's lines.
        [Fact]
        public void J09_NamedPedWhoLikesThePlayerApproaches()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            for (int k = 0; k < 6; k++)
            {
                Ped p = World.CreatePed(new Model("a_f_y_beach_01"), Game.Player.Character.Position + new Vector3(3 + k, 2, 0), 0f);
                var rec = OtbCore.GetOrCreateRecord(p);
                rec.AssignedName = "Keisha";
                rec.Interest = 20;
            }
            for (int i = 0; i < 60 && !ModHost.Logged("is trying to get your attention"); i++) { host.Run("tick 2"); Thread.Sleep(500); }
            Assert.True(ModHost.Logged("~s~ is trying to get your attention."), string.Join("\n", StubHost.LogLines));
            const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Static;
            var said = (Dictionary<int, string>)typeof(PremiumLiveDialog).GetField("openerSeedByPed", Priv).GetValue(null);
            var pool = (string[])typeof(OtbNpcApproach).GetField("FemaleOpenerPool", Priv).GetValue(null);
            Assert.Contains(pool, l => said.ContainsValue(l.Replace("{name}", "Keisha")));
        }

        // J11: between 08:00 and 11:00 game time the @HoodMorningBrief posts the night's summary.
        [Fact]
        public void J11_MorningBriefPostsBetweenEightAndEleven()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            Thread.Sleep(300);
            host.Run("tick 2");
            OtbTwitterFeed.WipeFeed();
            // The clock starts at noon; 2 s of game time is one game minute: jump to 09:00 the next day.
            StubHost.AdvanceTime(21 * 60 * 2000);
            Assert.Equal(9, GTA.Chrono.GameClock.TimeOfDay.Hour);
            // The brief checks the clock every 30 real seconds.
            for (int i = 0; i < 45 && !OtbTwitterFeed.Recent.Any(t => t.AuthorHandle == "@HoodMorningBrief"); i++) { host.Run("tick 2"); Thread.Sleep(1000); }
            var brief = OtbTwitterFeed.Recent.FirstOrDefault(t => t.AuthorHandle == "@HoodMorningBrief");
            Assert.NotNull(brief);
            Assert.Contains("HOOD MORNING BRIEF", brief.Body);
        }
    }
}
