/*
 * Keeps a gang's threat list and, on each check, commits free members to threats not yet answered,
 * preferring those in the gang's base area. RespondingTo and ThreatsAtHome build a new filtered
 * list on every access.
 */
using GTA;
using GTA.Math;
using System.Collections.Generic;
using System.Linq;

namespace RaldaLia.Gangs
{
	internal class ThreatHandler
	{
		public List<Threat> Threats = new List<Threat> ();
		internal List<Threat> RespondingTo { get => Threats.Where (t => t.Responding).ToList(); }
		internal int ThreatCount { get => Threats.Count; }
		internal void CheckForNewThreats (Gang _g)
		{
			if (Threats.Count <= 0)
			{
				return;
			}

			// Free members are the total less those tied to answered threats; e.g. 10 members with
			// 4 allocated leaves 6.
			int totAllocated = GangUtilities.AllocatedMemberCount (_g);
			int memAvaliable = (_g.TotalMembers - totAllocated);
			if (memAvaliable <= 0)
			{
				return;
			}

			List<Threat> atHomeBase = ThreatsAtHome (_g);
			// With no threats at home, every threat becomes a candidate.
			if (atHomeBase.Count == 0)
			{
				atHomeBase = Threats;
			}

			foreach(Threat t in atHomeBase)
			{
				// Threats are taken in list order, and one too big for the remaining members is
				// skipped while later smaller ones can still be answered: with 6 free and levels
				// 4, 3, 2, the 4 is answered, the 3 skipped, the 2 answered, leaving 0.
				if (t.Responding == false && t.HasMembersForResponce (memAvaliable))
				{
					RespondToThreat (t, t.Level);
					memAvaliable -= t.Level;
				}
				if (memAvaliable == 0)
				{
					break;
				}
			}
		}

		internal void RespondToThreats ()
		{
			return;
		}

		internal List<Threat> ThreatsAtHome (Gang _g)
		{
			return Threats.Where (t => t.Area == _g.BaseArea).ToList ();
		}

		private void RespondToThreat (Threat _threat, int _members)
		{
			_threat.SetResponding (true, _members);
		}

		internal void AddThreat (Area _area, Vector3 _pos, Ped _ped, int _lvl)
		{
			Threats.Add (new Threat (_area, _pos, _ped, _lvl));
		}

		internal void RemoveThreat (Threat _threat)
		{
			// Removing a threat also frees its allocated members, since allocations are only
			// counted from threats still in the list.
			Threats.Remove (_threat);
		}
	}
}
