namespace RaldaLia
{
	/// <summary>
	/// Text-drawing helpers that differ between the menu library and the game API's own UI
	/// elements.
	/// </summary>
	internal static class NativeUiCompat
	{
		/// <summary>Turns the drop shadow of an on-screen text element on or off.</summary>
		public static void SetShadow(GTA.UI.TextElement text, bool on)
		{
			if (text == null) return;
			text.Shadow = on;
		}
	}
}
