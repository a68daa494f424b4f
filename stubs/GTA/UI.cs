// Stand-in for the game scripting API's GTA.UI screen output (Screen, Notification, TextElement, CustomSprite):
// what the player would see goes to the console log and the frame's drawn text through StubHost.
using System.Drawing;

namespace GTA.UI
{
	public static class Screen
	{
		public static Size Resolution => new Size(1920, 1080);

		public static void ShowSubtitle(string message, int duration = 2500)
		{
			StubHost.Log("[subtitle] " + message);
		}

		public static void FadeOut(int time)
		{
			StubHost.Log("[screen] fade out " + time + " ms");
		}

		public static void FadeIn(int time)
		{
			StubHost.Log("[screen] fade in " + time + " ms");
		}
	}

	public static class Notification
	{
		private static int nextHandle = 1;

		/// <summary>Shows a feed notification and returns its handle.</summary>
		public static int Show(string message, bool blinking = false)
		{
			StubHost.Log("[notification] " + message);
			return nextHandle++;
		}

		public static void Notify(string message)
		{
			Show(message);
		}
	}

	public class TextElement
	{
		private readonly string caption;

		public TextElement(string caption, PointF position, float scale, Color color)
		{
			this.caption = caption;
		}

		public Font Font { get; set; }

		public bool Shadow { get; set; }

		public void Draw()
		{
			StubHost.DrawText(caption);
		}
	}

	public class CustomSprite
	{
		private readonly string filename;

		public CustomSprite(string filename, SizeF size, PointF position, Color color)
		{
			this.filename = filename;
		}

		public void Draw()
		{
			StubHost.DrawText("[sprite " + System.IO.Path.GetFileName(filename) + "]");
		}
	}
}
