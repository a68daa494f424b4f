// Stand-in for the NativeUI timer bars (the bars shown above the minimap): drawn as host text.
using System.Collections.Generic;
using System.Drawing;
using GTA;

namespace NativeUI
{
	public abstract class TimerBarBase
	{
		protected TimerBarBase(string label) { Label = label; }

		public string Label { get; set; }

		internal abstract string Render();
	}

	public class BarTimerBar : TimerBarBase
	{
		public BarTimerBar(string label) : base(label) { }

		/// <summary>Fill from 0 to 1.</summary>
		public float Percentage { get; set; }
		public Color BackgroundColor { get; set; }
		public Color ForegroundColor { get; set; }

		internal override string Render() => Label + " " + (int)System.Math.Round(Percentage * 100f) + "%";
	}

	public class TimerBarPool
	{
		readonly List<TimerBarBase> _bars = new List<TimerBarBase>();

		public List<TimerBarBase> ToList() => _bars;

		public void Add(TimerBarBase timer) { _bars.Add(timer); }

		public void Remove(TimerBarBase timer) { _bars.Remove(timer); }

		public void Draw()
		{
			foreach (var bar in _bars) StubHost.DrawText(bar.Render());
		}
	}
}
