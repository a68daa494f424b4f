/*
 * Starts the mod through ModHost and checks that LSL is loaded, runs the tick 60 command without
 * an "exception in" log line and reports the community edition. It then checks that a debt written
 * by PersistRaldaLiaSave is read back by a fresh host.
 */
using System.Linq;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostStartsLslAndTicksItWithoutError()
        {
            var host = ModHost.Start();
            host.Run("tick 60");
            Assert.Contains(host.Scripts, s => s is LSL);
            Assert.DoesNotContain(GTA.StubHost.LogLines, l => l.Contains("exception in"));
            Assert.True(ModHost.Logged("Community Edition"));
            Assert.False(LSL.IsPremium);
        }

        [Fact]
        public void SaveWrittenByPersistIsReadBackByANewLsl()
        {
            ModHost.Start();
            LSL.dealer1Debt = 1234;
            LSL.PersistRaldaLiaSave();
            LSL.dealer1Debt = 0;
            // freshSave false keeps the save file, so the only source of 1234 is the file just
            // written.
            ModHost.Start(freshSave: false);
            Assert.Equal(1234, LSL.dealer1Debt);
        }
    }
}
