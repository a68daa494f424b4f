/*
 * Gives a model's bounding-box size as its max corner minus its min corner, or a zero vector for a
 * null model.
 */
using GTA;
using GTA.Math;

namespace RaldaLia.Compat
{
	internal static class ModelCompatExtensions
	{
		public static Vector3 GetDimensions(this Model model)
		{
			if (model == null)
			{
				return Vector3.Zero;
			}

			Vector3 min = default;
			Vector3 max = default;
			model.GetDimensions(out min, out max);
			// E.g. min (-1,-2,0) and max (1,2,3) give a size of (2,4,3).
			return max - min;
		}
	}
}
