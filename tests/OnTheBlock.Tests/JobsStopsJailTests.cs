// Jobs J19, J20, J39 (traffic stops and warrants, arrest and jail, collisions): through LSL as the script host ticks it.
using System.Linq;
using System.Threading;
using GTA;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    public class JobsStopsJailTests
    {
        // Ends a sentence under way (the transport's real-time limit, then the intake) for the tests after it.
        static void EndSentence(ScriptHost.Host host)
        {
            typeof(Prison).GetField("_startedAtMs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, System.Environment.TickCount - 200000);
            for (int i = 0; i < 20 && !ModHost.Logged("Released from Bolingbroke"); i++) { Thread.Sleep(500); host.Run("tick 2", "control Context"); }
        }

        // J19: a warrant on the player's name (court fees: identity known); a patrol car within sight runs the plate (LPR) and pulls the player over.
        [Fact]
        public void J19_WarrantIsHitByThePlateReaderAndAPatrolPullsYouOver()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "vehicle sultan 2", "control 23");
            OtbWarrantSystem.AddWarrant("Unpaid court fees (Disorderly Conduct)", 400, "");
            host.Run("vehicle police 40 s_m_y_cop_01", "speed 10");
            for (int i = 0; i < 10 && !ModHost.Logged("LPR HIT"); i++) { Thread.Sleep(600); host.Run("tick 2"); }
            Assert.True(ModHost.Logged("LPR HIT"), string.Join("\n", StubHost.LogLines));
            host.Run("tick 5");
            Assert.True(ModHost.Logged("LSPD spotted you"), string.Join("\n", StubHost.LogLines));
        }

        // J20: the arrest verdict convicts the player (the call the traffic-stop verdict makes); the sentence is served
        // and, with no cash for the court fees, they become a warrant.
        [Fact]
        public void J20_ArrestSentencesThePlayerAndUnpaidFeesBecomeAWarrant()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "money 0");
            OtbCriminalRecord.ConvictMisdemeanor("Failure to Comply", "test stop");
            host.Run("tick 5");
            Assert.True(ModHost.Logged("ARRESTED — Failure to Comply"), string.Join("\n", StubHost.LogLines));
            Assert.True(ModHost.Logged("Bolingbroke transport active."));
            // The conviction stands on the record and the $200 court fees are owed as a warrant.
            Assert.Contains("Failure to Comply", OtbCriminalRecord.BuildPriorsString());
            Assert.True(OtbWarrantSystem.HasWarrantReason("Unpaid court fees (Failure to Comply)"));
        }

        // J20: a drug-contraband arrest (the call a car search makes) books the player on its drug charge.
        [Fact]
        public void J20_DrugArrestIsBookedOnItsCharge()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "ped s_m_y_cop_01 3");
            var cop = World.GetNearbyPeds(Game.Player.Character, 5f).First();
            Assert.True(OtbPlayerArrestTransport.BeginDrugContrabandArrest(cop, null, 60));
            host.Run("tick 2", "wait 111000", "tick 2");
            Assert.Contains("Possession with intent to distribute", OtbCriminalRecord.BuildPriorsString());
            EndSentence(host);
        }

        // J20: after an H surrender, the arrest guard holds until booking (the police cleanup at wanted 0 leaves it): the phone stays shut.
        [Fact]
        public void J20_SurrenderGuardOutlastsThePoliceCleanup()
        {
            var host = ModHost.Start();
            // A sentence left running by an earlier test (the player in custody) is finished first.
            for (int i = 0; i < 30 && OtbCriminalRecord.IsSentenceTransitionActive; i++) { Thread.Sleep(500); host.Run("tick 2", "control Context"); }
            host.Run("tick 5", "move -800 -150 38", "ped a_f_y_hipster_01 10", "ped a_m_y_hipster_01 12", "ped a_f_y_tourist_01 8", "ped a_m_y_downtown_01 4", "tick 2");
            Thread.Sleep(1000); host.Run("kill"); Thread.Sleep(1000);
            host.Run("tick 2", "wanted 2", "hold H", "tick 2");
            for (int i = 0; i < 8 && !ModHost.Logged("ARRESTED"); i++) { Thread.Sleep(600); host.Run("tick 2"); }
            Assert.True(ModHost.Logged("ARRESTED"), string.Join("\n", StubHost.LogLines));
            host.Run("release H", "tick 2"); Thread.Sleep(1000);
            host.Run("tick 2", "press Left", "tick 2");
            Assert.False(ModHost.Logged("ARRESTED —"));
            Assert.DoesNotContain(StubHost.LastFrameText, l => l.Contains("Bleeter"));
            Assert.True(OtbPoliceProtocol.IsSurrenderTransitionActive);
            // Waits for the transport, then ends the sentence for the tests after this one.
            for (int i = 0; i < 10 && !ModHost.Logged("Bolingbroke transport active"); i++) { Thread.Sleep(500); host.Run("tick 2"); }
            EndSentence(host);
        }

        // J39: the player's car, moving, hits a car with a driver in it; the driver demands damages and E pays them.
        [Fact]
        public void J39_CrashIntoADrivenCarStartsACollisionIncident()
        {
            var host = ModHost.Start();
            host.Run("tick 5", "money 5000", "vehicle sultan 2", "control 23", "vehicle asea 5 a_m_y_downtown_01");
            host.Run("speed 12", "tick 3", "hit", "tick 3", "speed 0", "tick 5");
            Assert.True(ModHost.Logged("Collision incident:"), string.Join("\n", StubHost.LogLines));
            host.Run("press E", "tick 5");
            Assert.True(ModHost.Logged("Collision settled:~s~ paid $"));
            Assert.True(Game.Player.Money < 5000);
        }
    }
}
