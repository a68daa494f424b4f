/*
 * Entity extensions that freeze position and test for a named bone, treating a null entity as a
 * no-op or false.
 */
using GTA;

namespace RaldaLia.Compat
{
	internal static class EntityCompatExtensions
	{
		public static void FreezePosition(this Entity entity, bool frozen)
		{
			if (entity == null)
			{
				return;
			}

			entity.IsPositionFrozen = frozen;
		}

		public static bool HasBone(this Entity entity, string boneName)
		{
			// Short-circuits, so a null entity or a null bone collection gives false instead of
			// throwing.
			return entity != null && entity.Bones != null && entity.Bones.Contains(boneName);
		}
	}
}
