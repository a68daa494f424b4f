/*
 * One danger a gang can answer: its area, position, the ped behind it, and its level, which is
 * both the number of members needed and the number assigned when the gang responds.
 */
using GTA;
using GTA.Math;

namespace RaldaLia.Gangs
{
	internal class Threat
	{
		internal Area Area;
		public int Level { get; private set; }
		private Vector3 Pos;
		private Ped TargetPed;

		public bool Responding { get; private set; }
		public int Allocated { get; private set; }

		public Threat (Area area, Vector3 pos, Ped targetPed, int level)
		{
			this.Area = area;
			Pos = pos;
			Level = level;
			TargetPed = targetPed;
		}

		public bool HasMembersForResponce (int _Members)
		{
			// E.g. a level 3 threat can be answered with 3 or more free members.
			return (_Members >= Level);
		}

		public void SetResponding (bool _resp, int _alloc)
		{
			Responding = _resp;
			Allocated = _alloc;
		}
	}
}
