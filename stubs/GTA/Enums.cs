// Stand-in for the enums of the game scripting API (namespaces GTA and GTA.UI) that src uses.
// Values: game control indices for Control; model/weapon hashes are the game's name hashes (joaat),
// so they agree with GET_HASH_KEY / Game.GenerateHash; the rest carry plain distinct values.
using System;

namespace GTA
{
	[Flags]
	public enum AnimationFlags
	{
		None = 0,
		Loop = 1,
		UpperBodyOnly = 16,
		AllowRotation = 32,
	}

	public enum BlipColor
	{
		White = 0,
		Red = 1,
		Green = 2,
		Blue = 3,
		Yellow = 5,
		Blue2 = 38,
		Yellow3 = 46,
	}

	public enum BlipSprite
	{
		Standard = 1,
		PoliceOfficer = 58,
		PoliceCar = 56,
		Store = 52,
		Rampage = 84,
		Crosshair = 119,
		Hostile = 303,
		Boat = 427,
		DollarSign = 431,
	}

	public enum Control
	{
		Aim = 25,
		Context = 51,
		VehicleAim = 68,
		PhoneUp = 172,
		PhoneDown = 173,
		PhoneLeft = 174,
		PhoneRight = 175,
		PhoneSelect = 176,
		PhoneCancel = 177,
		PhoneOption = 178,
		PhoneExtraOption = 179,
		FrontendDown = 187,
		FrontendUp = 188,
		FrontendLeft = 189,
		FrontendRight = 190,
		FrontendPause = 199,
		FrontendAccept = 201,
		FrontendCancel = 202,
		FrontendX = 203,
		FrontendY = 204,
		FrontendLb = 205,
		FrontendRb = 206,
	}

	public enum DrivingStyle
	{
		Normal = 786603,
	}

	public enum EnterVehicleFlags
	{
		None = 0,
	}

	public enum FiringPattern : uint
	{
		FullAuto = 0xC6EE6B4Cu,
	}

	public enum FollowNavMeshFlags
	{
		None = 0,
		Default = 0,
	}

	public enum Gender
	{
		Male,
		Female,
	}

	public enum GetGroundHeightMode
	{
		Normal = 0,
	}

	[Flags]
	public enum IntersectFlags
	{
		Everything = 511,
	}

	[Flags]
	public enum LeaveVehicleFlags
	{
		None = 0,
		BailOut = 4096,
	}

	public enum MarkerType
	{
		VerticalCylinder = 1,
	}

	public enum PedHash : uint
	{
		Michael = 0x0D7114C9u,
		Franklin = 0x9B22DBAFu,
		Trevor = 0x9B810FA2u,
		Cop01SMY = 0x5E3DA4A4u,
		Business01AMY = 0xC99F21C4u,
		GenStreet01AMO = 0xAD54E7A8u,
	}

	public enum PedMoveBlendRatio
	{
		Walk = 1,
	}

	/// <summary>
	/// This stub declares no members, unlike the scripting API's PickupType, which lists the game's
	/// pickup types; a value here can only come from a cast.
	/// </summary>
	public enum PickupType : uint
	{
	}

	public enum Relationship
	{
		Respect = 1,
		Neutral = 3,
		Hate = 5,
	}

	public enum SetPlayerControlFlags
	{
		None = 0,
	}

	[Flags]
	public enum TaskCombatFlags
	{
		None = 0,
	}

	[Flags]
	public enum TaskThreatResponseFlags
	{
		CanFightArmedPedsWhenNotArmed = 1,
		AlwaysFight = 2,
		AlwaysCombat = 4,
		ReaffirmScriptedMission = 8,
	}

	public enum VehicleColor
	{
		MetallicBlack = 0,
	}

	public enum VehicleHash : uint
	{
		Ambulance = 0x45D56ADAu,
		Dinghy = 0x3D961290u,
		Maverick = 0x9D0450CAu,
		Police = 0x79FBB0C5u,
		Predator = 0xE2E7D4ABu,
	}

	public enum VehicleLockStatus
	{
		None = 0,
		Unlocked = 1,
		Locked = 2,
	}

	// The vehicle registry walks these with Enum.GetValues and stores the member names.
	public enum VehicleModType
	{
		Spoilers = 0,
		FrontBumper = 1,
		RearBumper = 2,
		SideSkirt = 3,
		Exhaust = 4,
		Frame = 5,
		Grille = 6,
		Hood = 7,
		Fender = 8,
		RightFender = 9,
		Roof = 10,
		Engine = 11,
		Brakes = 12,
		Transmission = 13,
		Horns = 14,
		Suspension = 15,
		Armor = 16,
		FrontWheel = 23,
		RearWheel = 24,
		Livery = 48,
	}

	public enum VehicleNeonLight
	{
		Left = 0,
		Right = 1,
		Front = 2,
		Back = 3,
	}

	public enum VehicleSeat
	{
		Driver = -1,
		Passenger = 0,
		LeftRear = 1,
		RightRear = 2,
	}

	public enum VehicleToggleModType
	{
		Turbo = 18,
		TireSmoke = 20,
		XenonHeadlights = 22,
	}

	/// <summary>
	/// Empty in this stub, unlike the scripting API, which names the wheel categories (sport,
	/// muscle and so on); only cast numbers can stand for them here.
	/// </summary>
	public enum VehicleWheelType
	{
	}

	/// <summary>
	/// Empty in this stub, unlike the scripting API, which names each window tint level; any tint
	/// here is a bare cast number.
	/// </summary>
	public enum VehicleWindowTint
	{
	}

	public enum WeaponHash : uint
	{
		APPistol = 0x22D8FE39u,
		AssaultRifle = 0xBFEFFF6Du,
		Bat = 0x958A4A8Fu,
		Bottle = 0xF9E6AA4Bu,
		CarbineRifle = 0x83BF0278u,
		CompactRifle = 0x624FE830u,
		Crowbar = 0x84BD7BFDu,
		Dagger = 0x92A27487u,
		FireExtinguisher = 0x060EC506u,
		Firework = 0x7F7497E5u,
		Flare = 0x497FACC3u,
		Flashlight = 0x8BB05FD7u,
		GolfClub = 0x440E4788u,
		Grenade = 0x93E220BDu,
		GrenadeLauncher = 0xA284510Bu,
		Hammer = 0x4E875F73u,
		Hatchet = 0xF9DCBF2Du,
		HeavyPistol = 0xD205520Eu,
		HomingLauncher = 0x63AB0442u,
		Knife = 0x99B507EAu,
		KnuckleDuster = 0xD8DF3C3Cu,
		Machete = 0xDD5DF8D9u,
		MachinePistol = 0xDB1AA450u,
		MicroSMG = 0x13532244u,
		MiniSMG = 0xBD248B55u,
		Minigun = 0x42BF8A85u,
		Molotov = 0x24B17070u,
		Nightstick = 0x678B81B1u,
		PetrolCan = 0x34A67B97u,
		PipeBomb = 0xBA45E8B8u,
		Pistol = 0x1B06D571u,
		Pistol50 = 0x99AEEB3Bu,
		PoolCue = 0x94117305u,
		ProximityMine = 0xAB564B93u,
		PumpShotgun = 0x1D073A89u,
		RPG = 0xB1CA77B1u,
		SMG = 0x2BE6766Bu,
		SawnOffShotgun = 0x7846A318u,
		SniperRifle = 0x05FC3C11u,
		StickyBomb = 0x2C3731D9u,
		SwitchBlade = 0xDFE37640u,
		Unarmed = 0xA2719263u,
		Wrench = 0x19044EE0u,
	}

	public enum Weather
	{
		Raining = 6,
		ThunderStorm = 7,
		Clearing = 8,
	}

	public enum WindowTitle
	{
		FMMC_KEY_TIP10,
	}
}

namespace GTA.UI
{
	public enum Alignment
	{
		Center = 0,
		Left = 1,
		Right = 2,
	}

	public enum Font
	{
		ChaletLondon = 0,
		HouseScript = 1,
		Monospace = 2,
		ChaletComprimeCologne = 4,
		Pricedown = 7,
	}
}
