/*
 * Holds the tuning values for the heat bars, loads them from the HEATBAR section of a settings
 * object, and supplies the math the bars share each frame: stepping a shown fill toward its
 * target, clamping to 0..1 and picking a colour band. Loaded values are sanitized, keeping the
 * previous value on unusable input.
 */
using GTA;
using System;
using System.Drawing;

namespace RaldaLia.HeatBars
{
	internal static class HeatBarSettings
	{
		private const string SectionName = "HEATBAR";

		/// <summary>
		/// Allowed ranges for loaded values; the float loaders take the absolute value before
		/// clamping into them.
		/// </summary>
		private const float MinRate = 0.0001f;
		private const float MaxRate = 0.5f;
		private const float MinMultiplier = 0.1f;
		private const float MaxMultiplier = 5.0f;
		private const float MinAlertThreshold = 0.01f;
		private const float MaxAlertThreshold = 0.4f;
		private const int MinAlertCooldownSeconds = 5;
		private const int MaxAlertCooldownSeconds = 600;

		/// <summary>
		/// These defaults stay in force when no settings are loaded or a key is absent, because
		/// each current value is passed as the fallback.
		/// </summary>
		public static float RepSmoothingRate { get; private set; } = 0.03f;
		public static float TerritorySmoothingRate { get; private set; } = 0.02f;
		public static float FallRateMultiplier { get; private set; } = 1.0f;
		public static bool TerritoryAlertNotifications { get; private set; } = true;
		public static float TerritoryAlertDropThreshold { get; private set; } = 0.08f;
		public static int TerritoryAlertCooldownMs { get; private set; } = 25000;
		public static bool DebugOverlayEnabled { get; private set; } = false;

		public static void LoadFromIni(ScriptSettings settings)
		{
			// A null settings object leaves every value as it is.
			if (settings == null)
			{
				return;
			}

			RepSmoothingRate = SanitizeRate(settings.GetValue<float>(SectionName, "RepSmoothingRate", RepSmoothingRate), RepSmoothingRate);
			TerritorySmoothingRate = SanitizeRate(settings.GetValue<float>(SectionName, "TerritorySmoothingRate", TerritorySmoothingRate), TerritorySmoothingRate);
			FallRateMultiplier = SanitizeMultiplier(settings.GetValue<float>(SectionName, "FallRateMultiplier", FallRateMultiplier), FallRateMultiplier);
			TerritoryAlertNotifications = settings.GetValue<bool>(SectionName, "TerritoryAlertNotifications", TerritoryAlertNotifications);
			TerritoryAlertDropThreshold = SanitizeAlertThreshold(settings.GetValue<float>(SectionName, "TerritoryAlertDropThreshold", TerritoryAlertDropThreshold), TerritoryAlertDropThreshold);
			// The cooldown is read in seconds but stored in milliseconds, so the current value is
			// divided for the default and the result multiplied back; e.g. 30 becomes 30000.
			int cooldownSec = settings.GetValue<int>(SectionName, "TerritoryAlertCooldownSeconds", TerritoryAlertCooldownMs / 1000);
			TerritoryAlertCooldownMs = SanitizeCooldownSeconds(cooldownSec, TerritoryAlertCooldownMs / 1000) * 1000;
			DebugOverlayEnabled = settings.GetValue<bool>(SectionName, "DebugOverlay", DebugOverlayEnabled);
		}

		private static float SanitizeRate(float value, float fallback)
		{
			if (float.IsNaN(value) || float.IsInfinity(value))
			{
				return fallback;
			}
			// Negatives are made positive before clamping: -0.2 becomes 0.2 and 2 becomes 0.5; NaN
			// or infinity keeps the fallback.
			return Math.Max(MinRate, Math.Min(MaxRate, Math.Abs(value)));
		}

		private static float SanitizeMultiplier(float value, float fallback)
		{
			if (float.IsNaN(value) || float.IsInfinity(value))
			{
				return fallback;
			}
			return Math.Max(MinMultiplier, Math.Min(MaxMultiplier, Math.Abs(value)));
		}

		private static float SanitizeAlertThreshold(float value, float fallback)
		{
			if (float.IsNaN(value) || float.IsInfinity(value))
			{
				return fallback;
			}
			return Math.Max(MinAlertThreshold, Math.Min(MaxAlertThreshold, Math.Abs(value)));
		}

		private static int SanitizeCooldownSeconds(int seconds, int fallback)
		{
			// Zero or negative seconds keep the previous cooldown rather than clamping up to 5;
			// 1000 becomes 600.
			if (seconds <= 0)
			{
				return fallback;
			}
			return Math.Max(MinAlertCooldownSeconds, Math.Min(MaxAlertCooldownSeconds, seconds));
		}

		public static void ToggleDebugOverlay()
		{
			DebugOverlayEnabled = !DebugOverlayEnabled;
		}

		public static void SetDebugOverlay(bool enabled)
		{
			DebugOverlayEnabled = enabled;
		}

		/// <summary>
		/// Smooth rate in both directions; slow fall uses FallRateMultiplier (down only).
		/// </summary>
		public static float Approach(float current, float target, float rate)
		{
			// Rate is kept at least MinRate so a zero or negative rate still moves the fill.
			float safeRate = Math.Max(MinRate, rate);

			if (current < target)
			{
				// Rising uses the plain rate and stops at the target, e.g. 0.40 toward 0.50 at
				// 0.03 gives 0.43.
				return Math.Min(current + safeRate, target);
			}

			// Falling, or already equal, scales the rate by FallRateMultiplier and stops at the
			// target; e.g. 0.50 toward 0.20 at 0.03 with multiplier 2 gives 0.44.
			float fallRate = safeRate * FallRateMultiplier;
			return Math.Max(current - fallRate, target);
		}

		public static float Clamp01(float value)
		{
			// NaN or infinite input reads as empty rather than full.
			if (float.IsNaN(value) || float.IsInfinity(value))
			{
				return 0f;
			}
			return Math.Max(0f, Math.Min(1f, value));
		}

		public static System.Drawing.Color HeatColor(float normalized)
		{
			float value = Clamp01(normalized);
			// Three bands at the same alpha of 180: 0.75 and up, 0.45 up to 0.75, and below 0.45.
			if (value >= 0.75f)
			{
				return System.Drawing.Color.FromArgb (180, 39, 174, 96);
			}

			if (value >= 0.45f)
			{
				return System.Drawing.Color.FromArgb (180, 241, 196, 15);
			}

			return System.Drawing.Color.FromArgb (180, 231, 76, 60);
		}
	}
}
