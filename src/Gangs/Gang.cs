/*
 * Holds one gang's name, cash, member counts, base area, dealers and threat tracker. The
 * constructor caps the member limit at 100 and then caps the member count at that limit, so the
 * two setters must run in that order.
 */
using GTA;
using System.Collections.Generic;

namespace RaldaLia.Gangs
{
	public class Gang
	{
		internal string Name;
		internal int Money = 100000;
		internal int MaxMembers;
		internal int TotalMembers;
		internal Area BaseArea;
		internal ThreatHandler ThreatHandler = new ThreatHandler ();

		internal List<AreaDealer> AreaDealers = new List<AreaDealer> ();

		public Gang (string _name, int _money, int _maxMem, int _totalMem,  string _baseArea)
		{
			Name = _name;
			Money = _money;
			// Must run before SetTotalMembers, which clamps against MaxMembers; reversed, it would
			// compare against the default 0 and cap any positive count to 0.
			SetMaxMembers (_maxMem);
			SetTotalMembers (_totalMem);
			BaseArea = LsFunctions.GetAreaFromString (_baseArea);
		}

		private void OnTick ()
		{
			// Passes this gang so the handler can read its member count and base area.
			ThreatHandler.CheckForNewThreats (this);
		}

		private void SetTotalMembers (int _totalMem)
		{
			if (_totalMem > MaxMembers)
			{
				TotalMembers = MaxMembers;
			}
			else
			{
				TotalMembers = _totalMem;
			}
		}

		private void SetMaxMembers (int _maxMem)
		{
			// Only the upper end is capped: 150 becomes 100, while a negative value is kept as
			// given.
			if (_maxMem > 100)
			{
				MaxMembers = 100;
			}
			else
			{
				MaxMembers = _maxMem;
			}
		}

		private void Patrol (Ped _target)
		{
			// The target argument is unused; this calls the same spawn helper as DriveBy with the
			// player's character, passing false where DriveBy passes true.
			LsFunctions.SpawnDriveBy (LSL.player.Character, false);
		}

		private void DriveBy (Ped _target)
		{
			LsFunctions.SpawnDriveBy (LSL.player.Character, true);
		}
	}
}
