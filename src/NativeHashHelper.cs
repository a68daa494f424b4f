using GTA.Native;

namespace RaldaLia
{
	/// <summary>
	/// Turns a native hash written as a 64-bit literal into the Hash that Function.Call takes. The
	/// conversion itself lives in Compat.NativeCompat.ToHash.
	/// </summary>
	internal static class NativeHashHelper
	{
		public static Hash FromLong(long value)
		{
			return Compat.NativeCompat.ToHash(value);
		}
	}
}
