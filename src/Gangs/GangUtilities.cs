/*
 * Shared gang data and rules: an id-to-name table of gangs, and checks that let a gang buy one
 * member at a fixed cost while it is under its member limit. AllocatedMemberCount sums the members
 * committed to threats the gang is answering.
 */
using System.Collections.Generic;

namespace RaldaLia.Gangs
{
	internal static class GangUtilities
	{
		public static Dictionary<int, string> RaldaLiaGangs = new Dictionary<int, string> ()
		{
			{ 0, "Armenian Mob" },
			{ 1, "Aztecas" },
			{ 2, "Ballas" },
			{ 3, "Families" },
			{ 4, "Kkangpae" },
			{ 5, "The Lost MC" },
			{ 6, "Madrazo Cartel" },
			{ 7, "Marabunta Grande" },
			{ 8, "Madrazo Cartel" },
			{ 9, "Marabunta Grande" },
			{ 10, "Triads" },
			{ 11, "Vagos" },
		};

		/// <summary>
		/// At 10000 per member, a gang holding 100000 can buy ten members before CanGangGrow
		/// refuses.
		/// </summary>
		private const int memberCost = 10000;
		public const int moneyCap = 999999999;
		public const int memberCap = 100;

		public static bool CanGangGrow (Gang _g)
		{
			if (memberCost > _g.Money)
			{
				return false;
			}
			return (_g.MaxMembers > _g.TotalMembers);
		}

		public static void GrowGang (Gang _g)
		{
			// Does no checks of its own; call CanGangGrow first, or the count can pass MaxMembers
			// and money can go negative.
			_g.TotalMembers += 1;
			_g.Money -= memberCost;
		}

		public static int AllocatedMemberCount (Gang _g)
		{
			int total = 0;
			foreach(Threat t in _g.ThreatHandler.RespondingTo)
			{
				total += t.Allocated;
			}
			return total;
		}
	}
}
