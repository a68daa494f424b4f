namespace RaldaLia.Shots
{
	/// <summary>
	/// State of the shot offer prompt. While an offer is open it owns the controller, so the
	/// push-to-talk pad binding is ignored (PremiumLiveDialog.LockAndHandsfree.cs).
	/// </summary>
	internal static class ShotHandler
	{
		public static bool ShotOffers = false;
	}
}
