/*
 * Named handles for the ped models, weapons, firing patterns and pickup type the mod uses. Ped
 * models, one firing pattern and the pickup type are raw hash numbers cast to the library's enums,
 * while the weapons and the other firing pattern reuse members the library already names.
 */
namespace RaldaLia
{
	internal static class HashConstants
	{
		internal static class Ped
		{
			/// <summary>
			/// Each ped entry wraps an unsigned hash in PedHash so it can be passed wherever a
			/// model hash is expected.
			/// </summary>
			public static readonly GTA.PedHash EnemyVariantA = (GTA.PedHash)2618542997u;
			public static readonly GTA.PedHash EnemyVariantB = (GTA.PedHash)2431602996u;
			public static readonly GTA.PedHash WeaponDealer = (GTA.PedHash)3882958867u;
			public static readonly GTA.PedHash WeaponDealerEscort = (GTA.PedHash)3310258058u;
			public static readonly GTA.PedHash StashGuardA = (GTA.PedHash)2374966032u;
			public static readonly GTA.PedHash StashGuardB = (GTA.PedHash)2680682039u;
			public static readonly GTA.PedHash StashGuardC = (GTA.PedHash)4017173934u;
			public static readonly GTA.PedHash StashGuardD = (GTA.PedHash)2974087609u;
			public static readonly GTA.PedHash PrisonGuard = (GTA.PedHash)2340239206u;
			public static readonly GTA.PedHash DealerBodyguard = (GTA.PedHash)4058522530u;
		}

		internal static class Weapon
		{
			/// <summary>
			/// These alias existing WeaponHash members so callers can reach every weapon through
			/// this one class.
			/// </summary>
			public static readonly GTA.WeaponHash AssaultRifle = GTA.WeaponHash.AssaultRifle;
			public static readonly GTA.WeaponHash CarbineRifle = GTA.WeaponHash.CarbineRifle;
			public static readonly GTA.WeaponHash HeavyPistol = GTA.WeaponHash.HeavyPistol;
			public static readonly GTA.WeaponHash Pistol50 = GTA.WeaponHash.Pistol50;
			public static readonly GTA.WeaponHash MiniSMG = GTA.WeaponHash.MiniSMG;
			public static readonly GTA.WeaponHash MachinePistol = GTA.WeaponHash.MachinePistol;
		}

		internal static class FiringPattern
		{
			public static readonly GTA.FiringPattern RifleFullAuto = GTA.FiringPattern.FullAuto;
			/// <summary>
			/// unchecked lets a negative literal be cast into the enum while keeping the same
			/// 32-bit pattern.
			/// </summary>
			public static readonly GTA.FiringPattern DriveByCloseRange = unchecked((GTA.FiringPattern)(-753768974));
		}

		internal static class Pickup
		{
			public static readonly GTA.PickupType CustomScriptPickup = unchecked((GTA.PickupType)(-1888453608));
		}
	}
}
