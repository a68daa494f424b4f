/*
 * Drives the mod end to end through the stub script host: each test starts it with ModHost.Start,
 * feeds text commands through host.Run, and checks the log (ModHost.Logged), the last frame's
 * on-screen text (StubHost.LastFrameText) and the mod's static state. Game time moves only as
 * commands tick frames, so a wait runs as many frames as its span needs. Static values such as
 * LSL.dealer1Debt, the pending order or a lab's Owned flag carry from one test to the next, so
 * tests set them before use or put them back after. One test checks carry, payment and price rules
 * directly, without driving frames.
 */
using System.Linq;
using GTA;
using RaldaLia;
using Xunit;

namespace OnTheBlock.Tests
{
    public class JobsDrugTests
    {
        // J13: Hector's menu takes an order, it is paid and picked up at his spot, and a street customer buys.
        [Fact]
        public void HectorOrderIsPickedUpAndSoldToAStreetCustomer()
        {
            var host = ModHost.Start();
            // Debt, the pending order and the carried drugs are cleared so the purchase starts
            // from nothing, which the 28 and 240 checks below rely on.
            LSL.dealer1Debt = 0;
            LSL.NewOrder.ResetOrder();
            LSL.ClearPlayerDrugCarry();
            // Cash first, then the player stands at the spot and scripts run 30 frames; Context is
            // pressed for one frame, two more frames pass, and Enter is pressed once before the
            // menu is walked down.
            host.Run("money 20000", "move 85 -1958 20.75", "tick 30", "control Context", "tick 2", "press Enter", "tick 1");
            for (int i = 0; i < 8; i++) host.Run("press Down", "tick 1"); // down to "Place Order"
            // wait 31000 ticks frames until game time has moved 31 seconds, about 940 frames at
            // the host's default 33 ms; Context then picks the order up.
            host.Run("press Enter", "tick 2", "wait 31000", "control Context", "tick 2");
            Assert.True(ModHost.Logged("Picked up:~s~ 1 oz Weed"));
            // One ounce is expected as 28 in inventory, and the 240 taken from the 20000 is the
            // order's whole price.
            Assert.Equal(28, LSL.GetPlayerInventoryAmount("Weed"));
            Assert.Equal(20000 - 240, Game.Player.Money);

            Area davis = LSL.areas.First(a => a.Name == "Davis");
            // Up to five attempts: each spawns a pedestrian 12 m ahead, waits in 5-second
            // game-time steps (at most 150 s) for a customer, then walks up and presses Context;
            // the loop stops once a sale is logged.
            for (int tries = 0; tries < 5 && !ModHost.Logged("~g~Sold~s~"); tries++)
            {
                host.Run("ped a_m_y_downtown_01 12");
                for (int w = 0; w < 30 && LSL.customers.Count == 0; w++) host.Run("wait 5000");
                // First throws if no customer arrived within the wait, failing the test here
                // instead of at the asserts below.
                Customer c = LSL.customers.First();
                Vector3Move(host, c.Ped.Position);
                host.Run("tick 1", "control Context", "tick 1");
            }
            Assert.True(ModHost.Logged("~g~Sold~s~"));
            Assert.True(LSL.GetPlayerInventoryAmount("Weed") < 28);
            Assert.True(Game.Player.Money > 20000 - 240);
            Assert.True(davis.Reputation > 0f && davis.Heat > 0f);
        }

        private static void Vector3Move(ScriptHost.Host host, GTA.Math.Vector3 p)
        {
            // Puts the player 1 m further along Y than the point, not on it; invariant formatting
            // keeps '.' decimals for the host's invariant-culture number parsing.
            host.Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "move {0} {1} {2}", p.X, p.Y + 1f, p.Z));
        }

        // J13: the rules money and inventory rest on: carry capacity, paying with cash and credit, prices.
        [Fact]
        public void CarryPaymentAndPriceRules()
        {
            ModHost.Start();
            int pocket, bag, overflow;
            // The expected values fit the pocket's free room going first: 112 - 50 = 62 to the
            // pocket and 38 to the bag; with 1000 held only 1008 - 1000 = 8 more fits, so 92
            // overflows.
            LSL.SplitCarry(100, 50, 112, 896, out pocket, out bag, out overflow);
            Assert.Equal(new[] { 62, 38, 0 }, new[] { pocket, bag, overflow });
            LSL.SplitCarry(100, 1000, 112, 896, out pocket, out bag, out overflow);
            Assert.Equal(new[] { 0, 8, 92 }, new[] { pocket, bag, overflow });

            int cash, credit;
            // 600 cash plus 400 credit covers 1000; in the second call 400 cash plus at most 500
            // credit is 900, short of 1000, so it fails and both outputs are 0.
            Assert.True(DrugOrder.SplitPayment(1000, 600, 500, out cash, out credit));
            Assert.Equal(new[] { 600, 400 }, new[] { cash, credit });
            Assert.False(DrugOrder.SplitPayment(1000, 400, 500, out cash, out credit));
            Assert.Equal(new[] { 0, 0 }, new[] { cash, credit });

            // Credit left is CreditBase less the debt, and 0 once the debt passes CreditBase; debt
            // and reputation go back to 0 afterwards for later tests.
            LSL.dealer1Rep = 0; LSL.dealer1Debt = 1500;
            Assert.Equal(LSL.CreditBase - 1500, LSL.DealerCreditLeft());
            LSL.dealer1Debt = LSL.CreditBase + 1;
            Assert.Equal(0, LSL.DealerCreditLeft());
            LSL.dealer1Debt = 0;

            // 900 at reputation 0; at reputation 1000, 765 is 900 less 15%, with "Coke" expected
            // to price the same drug as "cocaine".
            Assert.Equal(900, LSL.GetDealerUnitPrice("cocaine"));
            LSL.dealer1Rep = 1000;
            Assert.Equal(765, LSL.GetDealerUnitPrice("Coke"));
            LSL.dealer1Rep = 0;

            // Base 105 = 7 x 15; final 105 x 1.2 x 1.3 = 163.8, expected rounded to 164.
            var e = LsFunctions.SaleEconomy.Compute(7, 15, 1.2f, 1.3f);
            Assert.Equal(105, e.BasePrice);
            Assert.Equal(164, e.FinalPrice);
        }

        // J14: Shift+B opens the drug toggles, a number key turns a drug on, R resets to the five core drugs.
        [Fact]
        public void ShiftBTogglesDrugsLive()
        {
            var host = ModHost.Start();
            // With the defaults, 5 of the 8 drugs are on; D6 is the 6 key on the main row,
            // expected to switch on Fentanyl.
            host.Run("tick 5", "press Shift+B", "tick 1");
            Assert.Contains(StubHost.LastFrameText, t => t.Contains("5 of 8 drugs enabled"));
            host.Run("press D6", "tick 1");
            Assert.True(ModHost.Logged("~g~Enabled~s~ Fentanyl"));
            Assert.True(LSL.IsDrugEnabledByIni("Fentanyl"));
            // R goes back to the defaults, and after Escape the toggle screen's title must be gone
            // from the frame text.
            host.Run("press R", "tick 1", "press Escape", "tick 1");
            Assert.False(LSL.IsDrugEnabledByIni("Fentanyl"));
            Assert.DoesNotContain(StubHost.LastFrameText, t => t.Contains("DRUG TOGGLES"));
        }

        // J15: without premium an owned lab produces nothing and a Hector order is not sent to a lab.
        [Fact]
        public void LabsStayShutWithoutPremium()
        {
            var host = ModHost.Start();
            Assert.False(LSL.IsPremium);
            // The lab is marked owned directly and set back at the end, since this static state
            // outlives the test.
            PremiumProduction.GetOrCreate("WeedFarm").Owned = true;
            LSL.NewOrder.ResetOrder();
            host.Run("money 20000", "move 85 -1958 20.75", "tick 30", "control Context", "tick 2", "press Enter", "tick 1");
            for (int i = 0; i < 8; i++) host.Run("press Down", "tick 1");
            // Two minutes of game time, well past the 30 seconds the dealer names, so any lab
            // pickup or lab output has had time to appear.
            host.Run("press Enter", "tick 2", "wait 120000");
            Assert.False(PremiumProduction.HasPendingHectorLabPickup);
            Assert.True(ModHost.Logged("Give me 30 seconds"));
            Assert.Equal(0, PremiumProduction.GetOrCreate("WeedFarm").BufferGrams);
            PremiumProduction.GetOrCreate("WeedFarm").Owned = false;
            LSL.NewOrder.ResetOrder();
        }

        // J15: "Buy Meth Lab" in Hector's menu is refused without a licence: no money taken, no lab owned.
        [Fact]
        public void BuyingALabFromHectorIsRefusedWithoutPremium()
        {
            var host = ModHost.Start();
            LSL.NewOrder.ResetOrder();
            host.Run("money 100000", "move 85 -1958 20.75", "tick 30", "control Context", "tick 2");
            for (int i = 0; i < 11; i++) host.Run("press Down", "tick 1"); // down to "Buy Meth Lab"
            host.Run("press Enter", "tick 2");
            Assert.Contains(StubHost.LastFrameText, t => t.Contains("Production labs unlocks"));
            // The full 100000 still on hand shows nothing was charged.
            Assert.Equal(100000, Game.Player.Money);
            Assert.False(PremiumProduction.GetOrCreate("MethLab").Owned);
        }

        // J16: without premium the street-market add-ons stay out: no turf capture, every price factor 1.
        [Fact]
        public void StreetMarketAddOnsStayOutWithoutPremium()
        {
            var host = ModHost.Start();
            // A large sale noted for Davis, then a game minute, gives a capture every chance to
            // happen.
            PremiumTurfWars.NoteSale("Davis", 1000);
            host.Run("wait 60000");
            Assert.False(ModHost.Logged("TURF CAPTURED"));
            Assert.Equal(1f, PremiumTurfWars.GetSaleMultiplier("Davis"));
            Assert.Equal(1f, PremiumDynamicEvents.GetDrugSalePriceMultiplier("Weed"));
            Assert.False(PremiumDynamicEvents.IsShortageActive);
        }
    }
}
