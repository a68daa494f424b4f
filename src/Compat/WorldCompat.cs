using GTA;
using GTA.Chrono;
using GTA.Math;
using System;

namespace RaldaLia.Compat
{
	/// <summary>
	/// v3 helpers for world queries that moved off static World class.
	/// </summary>
	internal static class WorldCompat
	{
		public static TimeSpan CurrentDayTime
		{
			get
			{
				GameClockTime time = GameClock.TimeOfDay;
				// Keeps only hours, minutes and seconds of the game clock, with no day part.
				return new TimeSpan (time.Hour, time.Minute, time.Second);
			}
		}

		/// <summary>
		/// v2 World.GetZoneName returned internal zone code.
		/// No exact v3 equivalent; GetZoneLocalizedName is the closest API helper.
		/// </summary>
		public static string GetZoneName(Vector3 position)
		{
			// Gives the localized zone name, not the internal zone code.
			return World.GetZoneLocalizedName(position);
		}

		public static string GetZoneNameLabel(Vector3 position)
		{
			return World.GetZoneDisplayName(position);
		}

		public static Vector3 GetWaypointPosition()
		{
			return World.WaypointPosition;
		}

		public static void SetRelationshipBetweenGroups(
			Relationship relationship,
			RelationshipGroup sourceGroup,
			RelationshipGroup targetGroup,
			bool bidirectionally)
		{
			// A group with hash 0 is treated as unset and the call is skipped.
			if (sourceGroup.Hash == 0 || targetGroup.Hash == 0)
			{
				return;
			}

			sourceGroup.SetRelationshipBetweenGroups(targetGroup, relationship, bidirectionally);
		}

		public static void RemoveRelationshipGroup(RelationshipGroup group)
		{
			// Removal is skipped for an unset group with hash 0.
			if (group.Hash == 0)
			{
				return;
			}

			group.Remove();
		}
	}
}
