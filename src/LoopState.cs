/*
 * Five states a loop can be in, stored as byte values 0 to 4.
 */
namespace RaldaLia
{
	public enum LoopState : byte
	{
		Open = 0,
		Nudged = 1,
		Resolved = 2,
		Broken = 3,
		Decayed = 4,
	}
}
