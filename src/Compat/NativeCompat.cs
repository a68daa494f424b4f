using GTA;
using GTA.Native;
using System.Linq;

namespace RaldaLia.Compat
{
	/// <summary>
	/// ScriptHookVDotNet v3 Function.Call uses InputArgument[] and long/uint hashes.
	/// </summary>
	internal static class NativeCompat
	{
		public static Hash ToHash(long value)
		{
			unchecked
			{
				// Native hashes are 64-bit. The unchecked conversion keeps hashes given as
				// negative long values, which map to the same 64-bit pattern.
				return (Hash)(ulong)value;
			}
		}

		public static InputArgument Arg(object value)
		{
			// Arguments that are already InputArgument are passed through unwrapped.
			return value is InputArgument ia ? ia : new InputArgument(value);
		}

		public static void Call(long hash, params object[] args)
		{
			// A null argument array is passed on as null rather than as an empty array.
			Function.Call(ToHash(hash), args != null ? args.Select(Arg).ToArray() : null);
		}

		public static T Call<T>(long hash, params object[] args)
		{
			return Function.Call<T>(ToHash(hash), args != null ? args.Select(Arg).ToArray() : null);
		}
	}
}
