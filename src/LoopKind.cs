/*
 * Six kinds of loop, stored as byte values 0 to 5.
 */
namespace RaldaLia
{
	public enum LoopKind : byte
	{
		Debt = 0,
		Credit = 1,
		Promise = 2,
		Ask = 3,
		Grudge = 4,
		Bond = 5,
	}
}
