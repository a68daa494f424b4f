// Jobs J19, J20, J39 (traffic stops and warrants, arrest and jail, collisions): through LSL as the script host ticks it.
using System.Linq;
using System.Threading;
using GTA;
using GTA.Math;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    public class JobsStopsJailTests
    {
        private static Ped Me => Game.Player.Character;

        // J19: an open warrant on the player's name; a cop within sight of the car runs the plate (LPR) and pulls the player over.
        [Fact]
        public void J19_WarrantIsHitByTheLicencePlateReader()
        {
            var host = ModHost.Start();
            host.Run("tick 5");
            Vehicle v = World.CreateVehicle(new Model("sultan"), Me.Position + new Vector3(3, 0, 0), 0f);
            Me.SetIntoVehicle(v, VehicleSeat.Driver);
            OtbWarrantSystem.AddWarrant("Unpaid court fees (Disorderly Conduct)", 400, "");
            host.Run("ped s_m_y_cop_01 20");
            for (int i = 0; i < 10 && !ModHost.Logged("LPR HIT"); i++) { Thread.Sleep(600); host.Run("tick 2"); }
            Assert.True(ModHost.Logged("LPR HIT"), string.Join("\n", StubHost.LogLines));
            for (int i = 0; i < 80; i++) { Thread.Sleep(500); host.Run("tick 2"); }
            System.Console.WriteLine(string.Join("\n", StubHost.LogLines.Skip(0)));
            Assert.True(false);
        }
    }
}
