/*
 * Shows the player's reputation as a bar whose fill eases toward a 0..1 value mapped from the
 * reputation number. Toggle adds or removes the bar from the shared pool and, when showing, snaps
 * the fill to the current value so it does not ease from an old one.
 */
using NativeUI;
using System;

namespace RaldaLia.HeatBars
{
	// displays players reputation

	internal static class PlayerHeatBar
	{
		private static BarTimerBar aBar = new BarTimerBar("Player Rep");
		public static bool Displayed = false;
		private static float displayedPercentage = 0f;

		internal static float DisplayedFill => displayedPercentage;
		internal static float TargetFill => GetCurrentPercentage();

		public static void Toggle()
		{
			if (Displayed)
			{
				BarHandler.RemoveBar(aBar);
				Displayed = false;
			}
			else
			{
				aBar.BackgroundColor = System.Drawing.Color.Black;
				BarHandler.AddBar(aBar);
				Displayed = true;
				displayedPercentage = GetCurrentPercentage();
			}
		}

		public static void Tick()
		{ 
			if(Displayed)
			{
				float targetPercentage = GetCurrentPercentage();
				displayedPercentage = HeatBarSettings.Approach(
					displayedPercentage,
					targetPercentage,
					HeatBarSettings.RepSmoothingRate);
				aBar.Percentage = displayedPercentage;
				// Colour follows the shown fill rather than the target, so it changes band as the
				// bar moves.
				aBar.ForegroundColor = HeatBarSettings.HeatColor(displayedPercentage);
			}
		}

		private static float GetCurrentPercentage()
		{
			return NormalizeRep(LSL.dealer1Rep);
		}

		private static float NormalizeRep(double reputation)
		{
			// Zero or negative reputation shows an empty bar.
			if (reputation <= 0)
			{
				return 0f;
			}

			// Saturating curve: 325 gives about 0.63, 650 about 0.86, and any positive amount
			// stays below 1.
			double normalized = 1.0 - Math.Exp(-reputation / 325.0);
			if (double.IsNaN(normalized) || double.IsInfinity(normalized))
			{
				normalized = 0.0;
			}

			return (float)Math.Max(0.0, Math.Min(1.0, normalized));
		}
	}
}
