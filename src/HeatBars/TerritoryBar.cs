/*
 * Shows how much of the current area the player controls and flags an attack when that control
 * drops sharply. Each tick reads the area at LSL.areaIndex, compares its control with last tick's
 * to update attack state, then eases the shown fill toward the real value. With no valid area the
 * fill drains toward zero and attack tracking resets. While under attack the bar colour flashes.
 */
using NativeUI;
using System.Drawing;

namespace RaldaLia.HeatBars
{
	// this shows player gang turf, not wanted level

	internal static class TerritoryBar
	{
		private static readonly BarTimerBar tBar = new BarTimerBar("Territory");
		private static float displayedPercentage = 0.5f;
		public static bool Displayed = false;
		/// <summary>
		/// -1 marks no earlier reading, so the first tick after a reset only records a baseline.
		/// </summary>
		private static float lastActualTerritory = -1f;
		private static int attackStartGameTime = 0;
		private static int lastAlertGameTime = 0;
		private static bool isUnderAttack = false;

		/// <summary>
		/// The attack flag stays set at least this long after the last large drop.
		/// </summary>
		private const int AttackHoldMilliseconds = 7000;

		private static readonly Color AlertPulseColor = Color.FromArgb (220, 192, 57, 43);

		internal static float DisplayedFill => displayedPercentage;
		internal static float TargetFill => GetCurrentPercentage();
		internal static bool UnderAttack => isUnderAttack;

		public static void Toggle()
		{
			if(Displayed)
			{
				BarHandler.RemoveBar(tBar);
				Displayed = false;
			}
			else
			{
				BarHandler.AddBar(tBar);
				Displayed = true;
				tBar.BackgroundColor = System.Drawing.Color.Black;
				displayedPercentage = GetCurrentPercentage();
				// Seeding the baseline here keeps the first tick from comparing against a reading
				// from an earlier display.
				lastActualTerritory = displayedPercentage;
			}
		}

		public static void Tick()
		{
			if(Displayed) 
			{
				if (LSL.areaIndex < 0 || !(LSL.areas.Count > LSL.areaIndex))
				{
					// The multiplier is applied here and again inside Approach, since a target of
					// 0 is never above the fill; e.g. rate 0.02 and multiplier 2 drain 0.08 per
					// tick.
					displayedPercentage = HeatBarSettings.Approach(
						displayedPercentage,
						0f,
						HeatBarSettings.TerritorySmoothingRate * HeatBarSettings.FallRateMultiplier);
					tBar.Percentage = displayedPercentage;
					tBar.ForegroundColor = HeatBarSettings.HeatColor(displayedPercentage);
					// Clearing the flag and baseline means returning to an area starts without a
					// false drop.
					ResetAttackState();
				}
				else
				{
					Area currentArea = LSL.areas[LSL.areaIndex];
					float actualControl = HeatBarSettings.Clamp01(currentArea.TerritoryControl);
					HandleAttackState(currentArea, actualControl);

					displayedPercentage = HeatBarSettings.Approach(
						displayedPercentage,
						actualControl,
						HeatBarSettings.TerritorySmoothingRate);
					tBar.Percentage = displayedPercentage;
					tBar.ForegroundColor = DisplayColor(displayedPercentage);
				}
			}
		}

		private static float GetCurrentPercentage()
		{
			if (LSL.areaIndex < 0 || !(LSL.areas.Count > LSL.areaIndex))
			{
				return 0f;
			}

			return HeatBarSettings.Clamp01(LSL.areas[LSL.areaIndex].TerritoryControl);
		}

		private static void HandleAttackState(Area area, float actualControl)
		{
			if (lastActualTerritory < 0f)
			{
				lastActualTerritory = actualControl;
				return;
			}

			// Drop is measured tick to tick, so a slow decline that stays under the threshold each
			// tick never triggers; 0.60 to 0.50 is a 0.10 drop and triggers at the default 0.08.
			float drop = lastActualTerritory - actualControl;

			if (drop >= HeatBarSettings.TerritoryAlertDropThreshold)
			{
				isUnderAttack = true;
				attackStartGameTime = GTA.Game.GameTime;

				// Notifications are limited by the cooldown, separately from the attack flag,
				// which restarts its hold on every large drop.
				if (HeatBarSettings.TerritoryAlertNotifications
					&& (GTA.Game.GameTime - lastAlertGameTime) >= HeatBarSettings.TerritoryAlertCooldownMs)
				{
					lastAlertGameTime = GTA.Game.GameTime;
					// A blank or missing area name falls back to generic text.
					string areaName = string.IsNullOrWhiteSpace(area?.Name) ? "your turf" : area.Name;
					UI.Notify($"~r~Territory under attack in ~b~{areaName}~s~!");
				}
			}
			else if (isUnderAttack && (GTA.Game.GameTime - attackStartGameTime) >= AttackHoldMilliseconds)
			{
				// Clears only once AttackHoldMilliseconds have passed with no new large drop.
				isUnderAttack = false;
			}

			lastActualTerritory = actualControl;
		}

		private static System.Drawing.Color DisplayColor(float normalizedFill)
		{
			System.Drawing.Color baseColor = HeatBarSettings.HeatColor(normalizedFill);
			// GameTime / 250 steps every 250 ms, so testing its low bit alternates the alert
			// colour and the normal colour in 250 ms halves.
			if (isUnderAttack && ((GTA.Game.GameTime / 250) & 1) == 0)
			{
				return AlertPulseColor;
			}
			return baseColor;
		}

		private static void ResetAttackState()
		{
			isUnderAttack = false;
			lastActualTerritory = -1f;
		}
	}
}
