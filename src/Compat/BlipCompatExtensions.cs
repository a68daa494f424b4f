/*
 * Adds a Remove extension on Blip that deletes the blip and does nothing for a null one.
 */
using GTA;

namespace RaldaLia.Compat
{
	internal static class BlipCompatExtensions
	{
		public static void Remove(this Blip blip)
		{
			if (blip != null)
			{
				blip.Delete();
			}
		}
	}
}
