using NativeUI;
using System;

namespace RaldaLia.HeatBars
{
	// displays the reputation of the current area

	internal static class AreaHeatBar
	{
		private static readonly BarTimerBar rBar = new BarTimerBar("Area Rep");
		public static bool Displayed = false;
		private static float displayedPercentage = 0f;

		internal static float DisplayedFill => displayedPercentage;
		internal static float TargetFill => GetCurrentPercentage();

		public static void Toggle()
		{
			if (Displayed)
			{
				BarHandler.RemoveBar(rBar);
				Displayed = false;
			}
			else
			{
				rBar.BackgroundColor = System.Drawing.Color.Black;
				BarHandler.AddBar(rBar);
				Displayed = true;
				// The bar starts at the current value so it doesn't animate up from zero when
				// shown.
				displayedPercentage = GetCurrentPercentage();
			}
		}

		public static void Tick()
		{
			if (Displayed)
			{
				// With no valid area the target is 0, so the bar drains at the fall rate.
				float targetPercentage = GetCurrentPercentage();
				displayedPercentage = HeatBarSettings.Approach(
					displayedPercentage,
					targetPercentage,
					HeatBarSettings.RepSmoothingRate);
				rBar.Percentage = displayedPercentage;
				rBar.ForegroundColor = HeatBarSettings.HeatColor(displayedPercentage);
			}
		}

		private static float GetCurrentPercentage()
		{
			if (LSL.areaIndex < 0 || !(LSL.areas.Count > LSL.areaIndex))
			{
				return 0f;
			}

			return NormalizeRep(LSL.areas[LSL.areaIndex].Reputation);
		}

		private static float NormalizeRep(double reputation)
		{
			if (reputation <= 0)
			{
				return 0f;
			}

			// Saturating curve like the player bar, on the smaller area scale (a sale adds up to 5,
			// a rival expansion takes 35): reputation 35 gives about 0.30, 100 about 0.63, 300
			// about 0.95, and it never reaches 1.
			double normalized = 1.0 - Math.Exp(-reputation / 100.0);
			if (double.IsNaN(normalized) || double.IsInfinity(normalized))
			{
				normalized = 0.0;
			}

			return (float)Math.Max(0.0, Math.Min(1.0, normalized));
		}
	}
}
