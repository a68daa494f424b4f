namespace RaldaLia
{
	/// <summary>
	/// Animation dictionary and clip names for the witness reactions (OtbAnimWitness). Each pair
	/// is a dictionary followed by a clip from it, and both are in the anim catalog
	/// (OtbAnimLibrary), so OtbAnimDispatcher.Play resolves them to known entries.
	/// </summary>
	internal static class Dicts
	{
		/// <summary>Standing casual gestures (male set).</summary>
		public const string GestureMpArmIG = "gestures@m@standing@casual";
		/// <summary>Hard point at the person faced: the cop singling out, the rival calling out, the ally laughing at.</summary>
		public const string MpArmIG = "gesture_you_hard";

		/// <summary>Phone handling.</summary>
		public const string CellphoneBeast = "cellphone@";
		/// <summary>Phone turned sideways, as when filming.</summary>
		public const string Cellphone = "cellphone_horizontal_in";
	}
}
