/*
 * Owns the pool of on-screen timer bars and drives them each frame: each bar class first updates
 * its fill, then the pool is drawn only when it holds at least one bar, with an optional text
 * overlay of raw, target and shown values. Bars enter and leave the pool through AddBar and
 * RemoveBar, called from their Toggle methods.
 */
using NativeUI;
using System.Drawing;
using System.Text;

namespace RaldaLia.HeatBars
{
	internal static class BarHandler
	{
		private static TimerBarPool BarPool  = new TimerBarPool();

		public static void Tick()
		{
			// Bars update before drawing so this frame shows their new fill; a bar that is not
			// shown returns without work.
			AreaHeatBar.Tick();
			TerritoryBar.Tick();
			PlayerHeatBar.Tick();
			// An empty pool skips both drawing and the debug overlay.
			if (BarPool.ToList().Count > 0)
			{
				BarPool.Draw();
				if (HeatBarSettings.DebugOverlayEnabled)
				{
					DrawDebugOverlay();
				}
			}
		}

		public static void AddBar(BarTimerBar _bar)
		{
			BarPool.Add(_bar);
		}

		public static void RemoveBar(BarTimerBar _bar)
		{
			BarPool.Remove(_bar);
		}

		private static void DrawDebugOverlay()
		{
			Area area = null;
			// Guards against an index of -1 or past the end of the area list; then the overlay
			// shows no area name.
			if (LSL.areaIndex >= 0 && LSL.areaIndex < LSL.areas.Count)
			{
				area = LSL.areas[LSL.areaIndex];
			}

			float repTarget = AreaHeatBar.TargetFill;
			float repDisplay = AreaHeatBar.DisplayedFill;
			// A missing area reads as 0 for both raw reputation and territory.
			double repRaw = (double)(area?.Reputation ?? 0f);

			float terTarget = TerritoryBar.TargetFill;
			float terDisplay = TerritoryBar.DisplayedFill;
			float terRaw = area?.TerritoryControl ?? 0f;

			float pRepTarget = PlayerHeatBar.TargetFill;
			float pRepDisplay = PlayerHeatBar.DisplayedFill;
			double pRepRaw = LSL.dealer1Rep;

			var sb = new StringBuilder();
			sb.AppendLine("[Heat Bar Debug]");
			string areaLabel = area?.Name ?? "(no area)";
			sb.AppendLine($"Area: {areaLabel}");
			sb.AppendLine($"  Rep raw: {repRaw:F1} | target: {repTarget:P1} | display: {repDisplay:P1}");
			sb.AppendLine($"  Territory raw: {terRaw:P1} | target: {terTarget:P1} | display: {terDisplay:P1}");
			sb.AppendLine($"Player Rep raw: {pRepRaw:F1} | target: {pRepTarget:P1} | display: {pRepDisplay:P1}");
			sb.AppendLine($"Smoothing rep: {HeatBarSettings.RepSmoothingRate:F3} | territory: {HeatBarSettings.TerritorySmoothingRate:F3}");
			sb.AppendLine($"Fall multiplier: {HeatBarSettings.FallRateMultiplier:F2} | Alert threshold: {HeatBarSettings.TerritoryAlertDropThreshold:P1}");
			// Integer division shows the cooldown in whole seconds, e.g. 25000 ms shows as 25s.
			sb.AppendLine($"Under attack: {(TerritoryBar.UnderAttack ? "YES" : "no")} | alert cooldown: {HeatBarSettings.TerritoryAlertCooldownMs / 1000}s");

			var text = new GTA.UI.TextElement(
				sb.ToString(),
				OverlayPosition(),
				0.35f,
				Color.FromArgb (220, 245, 245, 245));
			text.Font = GTA.UI.Font.ChaletComprimeCologne;
			
			NativeUiCompat.SetShadow (text, true);
			text.Draw();
		}

		private static PointF OverlayPosition()
		{
			Size screen = GTA.UI.Screen.Resolution;
			float x = 30f;
			// Anchors the text 30 pixels from the left and 280 above the bottom, e.g. y of 800 on
			// a 1080-high screen.
			float y = screen.Height - 280f;
			return new PointF(x, y);
		}
	}
}
