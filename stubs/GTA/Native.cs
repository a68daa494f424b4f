// Stand-in for the native-call layer of the game scripting API (namespace GTA.Native):
// the Hash enum (names src calls; values are a 64-bit FNV-1a hash of the name, distinct only),
// InputArgument / OutputArgument and Function.Call. Natives that read or change what the world
// stand-in models answer from it; every other native does nothing and returns default(T).
using System;
using System.Collections.Generic;
using System.Text;
using GTA.Chrono;
using GTA.Math;

namespace GTA.Native
{
	public enum Hash : ulong
	{
		ADD_RELATIONSHIP_GROUP = 0x5EEE0F09CEDAE8D3,
		ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = 0xA1E5AA528AF9D234,
		ADVANCE_CLOCK_TIME_TO = 0x5F502C7588495C80,
		APPLY_DAMAGE_TO_PED = 0xAF8806A2557065D5,
		APPLY_FORCE_TO_ENTITY = 0xB8D372F74107A941,
		ATTACH_ENTITY_TO_ENTITY = 0x7727906847765474,
		ATTACH_VEHICLE_TO_TOW_TRUCK = 0xCB231C8263A9330C,
		BEGIN_TEXT_COMMAND_DISPLAY_HELP = 0x2641E467A59BAE77,
		BEGIN_TEXT_COMMAND_DISPLAY_TEXT = 0xEBA8AF7E5E9341C3,
		BEGIN_TEXT_COMMAND_PRINT = 0xC47CF900F88D3832,
		BEGIN_TEXT_COMMAND_SET_BLIP_NAME = 0xA939CCFACE470995,
		CAN_PED_SEE_HATED_PED = 0x01EFAA221D8AA1CA,
		CAN_PED_SEE_PED = 0x5EFF05E7E244BCD9,
		CLEAR_ENTITY_LAST_DAMAGE_ENTITY = 0xDC15DA404A4BAE93,
		CLEAR_PED_PROP = 0xC6D8153258498364,
		CLEAR_PED_SECONDARY_TASK = 0xB13608CCA7CB4CFB,
		CLEAR_PED_TASKS = 0x105907E6E97D14B1,
		CLEAR_PED_TASKS_IMMEDIATELY = 0x1B46E85193C335D4,
		CREATE_CAM = 0xD80B2C32BB62DCD5,
		CREATE_PED_INSIDE_VEHICLE = 0x0B8EB66ACE3FA157,
		DELETE_PED = 0x6F8B95145C8E7914,
		DESTROY_CAM = 0xBCDC2805BD86871D,
		DETACH_ENTITY = 0xFABEC79E900758B0,
		DISABLE_ALL_CONTROL_ACTIONS = 0x1617F7D758E08345,
		DISABLE_CONTROL_ACTION = 0xEF319D74238C2870,
		DISABLE_PLAYER_FIRING = 0x5F267648F6889741,
		DISPLAY_ONSCREEN_KEYBOARD = 0x59A4A4B08283A891,
		DOES_ENTITY_EXIST = 0xB792A508B0B9E54E,
		DO_SCREEN_FADE_IN = 0x3244FDDEE9ECA11E,
		DO_SCREEN_FADE_OUT = 0x463447C772FD187F,
		DRAW_LINE = 0xB832461D40676BD6,
		DRAW_MARKER = 0xA259F34C5E86F66E,
		DRAW_RECT = 0xDFBAD592321DA372,
		DRAW_SPRITE = 0x7CCE422E33CFF75D,
		ENABLE_DISPATCH_SERVICE = 0x44CBD73DBEE0D719,
		END_TEXT_COMMAND_DISPLAY_HELP = 0x547DBC85091E6AD3,
		END_TEXT_COMMAND_DISPLAY_TEXT = 0xE502D0EB61828B17,
		END_TEXT_COMMAND_PRINT = 0xF2366FB186FFC50E,
		END_TEXT_COMMAND_SET_BLIP_NAME = 0xDE310FE84B7CF5D1,
		FREEZE_ENTITY_POSITION = 0xB0A2D454E0D43BA2,
		GET_CLOCK_DAY_OF_MONTH = 0xC551BFCF6D7D494C,
		GET_CLOCK_DAY_OF_WEEK = 0x09BBC96BAC217056,
		GET_CLOCK_HOURS = 0x859369F77FBECA4A,
		GET_CLOCK_MINUTES = 0xF04BBAF26123CB18,
		GET_CLOCK_MONTH = 0xA63DB10E69DF5047,
		GET_CLOCK_SECONDS = 0x1EAFA5F0AF82F5A8,
		GET_CLOCK_YEAR = 0xF200648625B8D9C6,
		GET_CLOSEST_VEHICLE_NODE = 0xAC1537BD03D0D959,
		GET_CLOSEST_VEHICLE_NODE_WITH_HEADING = 0xC343484CB1A0A9B7,
		GET_DISPLAY_NAME_FROM_VEHICLE_MODEL = 0xA219AD796DB1898C,
		GET_ENTITY_ATTACHED_TO = 0xFC1B237053AD54AC,
		GET_ENTITY_CAN_BE_DAMAGED = 0xEB77B9B112F2B3CE,
		GET_ENTITY_MAX_HEALTH = 0xB920CEB3C46EBBB1,
		GET_ENTITY_MODEL = 0xBB088285BB4F5921,
		GET_ENTITY_PLAYER_IS_FREE_AIMING_AT = 0xA4F86C76B894EAF7,
		GET_ENTITY_SPEED = 0x83EDD34B1AFFA13F,
		GET_GROUND_Z_FOR_3D_COORD = 0x87F9D60DA20F5B56,
		GET_HASH_KEY = 0x15FC343BFA7D41DC,
		GET_INTERIOR_AT_COORDS = 0x0D394DFD22129E87,
		GET_INTERIOR_FROM_ENTITY = 0xEB475C4D75EFA36D,
		GET_IS_VEHICLE_PRIMARY_COLOUR_CUSTOM = 0x75C61A3282CB4F87,
		GET_NAME_OF_ZONE = 0x82F49F91539586B8,
		GET_NTH_CLOSEST_VEHICLE_NODE = 0xBB2830BC956E2E46,
		GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS = 0xB783B942BBBB74B7,
		GET_NUMBER_OF_PED_PROP_DRAWABLE_VARIATIONS = 0x721096D3BC2E8421,
		GET_NUMBER_OF_PED_PROP_TEXTURE_VARIATIONS = 0x3D40DAB3A6C9C016,
		GET_NUMBER_OF_PED_TEXTURE_VARIATIONS = 0x479881F159D423F0,
		GET_ONSCREEN_KEYBOARD_RESULT = 0xF5A715B4C879B785,
		GET_PED_BONE_COORDS = 0xFEECB82BF462263B,
		GET_PED_BONE_INDEX = 0x71805085F93B2B67,
		GET_PED_CAUSE_OF_DEATH = 0x0E4559403D06E9CE,
		GET_PED_DRAWABLE_VARIATION = 0xB7BC08BF314EB102,
		GET_PED_GROUP_INDEX = 0xDDCB8E886302D3F2,
		GET_PED_IN_VEHICLE_SEAT = 0xFF1AE66218F1F4D6,
		GET_PED_LAST_DAMAGE_BONE = 0xB243D27A21BDCE65,
		GET_PED_LAST_WEAPON_IMPACT_COORD = 0x6445C7C8C861E898,
		GET_PED_PALETTE_VARIATION = 0xAE665FDB2152AA0F,
		GET_PED_PROP_INDEX = 0xD1D716AE75F9B1A8,
		GET_PED_PROP_TEXTURE_INDEX = 0xC59C26E4037F7204,
		GET_PED_RELATIONSHIP_GROUP_HASH = 0x6334DADF84C39FF5,
		GET_PED_SOURCE_OF_DEATH = 0x93C8B64DEB84728C,
		GET_PED_TEXTURE_VARIATION = 0xCCA7F2898BECD307,
		GET_PED_TYPE = 0x77F4965C0B7D0D62,
		GET_PLAYER_GROUP = 0x58093CA3EEDD1809,
		GET_PLAYER_WANTED_LEVEL = 0x0ECEF920B90F40CC,
		GET_SAFE_COORD_FOR_PED = 0x7A17525F72228E75,
		GET_SCREEN_COORD_FROM_WORLD_COORD = 0x8708C7E5D9B6B9DE,
		GET_SCRIPT_TASK_STATUS = 0x6EC1BF4131C6CC0C,
		GET_SELECTED_PED_WEAPON = 0x65A67F1841D7D344,
		GET_VEHICLE_BODY_HEALTH = 0xF6B7FA0DE492AE4C,
		GET_VEHICLE_CLASS = 0xA88BF4008D69202F,
		GET_VEHICLE_COLOURS = 0x3CB14646FED0C19A,
		GET_VEHICLE_CUSTOM_PRIMARY_COLOUR = 0x56A965E9631C0908,
		GET_VEHICLE_DIRT_LEVEL = 0x06FE1908B4E4F525,
		GET_VEHICLE_ENGINE_HEALTH = 0xADE13D58DC3EEDFA,
		GET_VEHICLE_EXTRA_COLOURS = 0xBFE6A0AF0EFAA81F,
		GET_VEHICLE_NUMBER_PLATE_TEXT = 0x419CBDA656BA30CB,
		GET_VEHICLE_NUMBER_PLATE_TEXT_INDEX = 0x6257B11CFEAD10D8,
		GET_VEHICLE_PED_IS_IN = 0xEC09360FF7019AE7,
		GET_VEHICLE_PETROL_TANK_HEALTH = 0x99993093621489CF,
		GIVE_WEAPON_TO_PED = 0xBD1474E1A067875D,
		HAS_ANIM_DICT_LOADED = 0x87B14A26FFA18C5A,
		HAS_ENTITY_BEEN_DAMAGED_BY_ANY_VEHICLE = 0x99BAA644D3CF5C48,
		HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY = 0xC86D67D52A707CF8,
		HAS_ENTITY_BEEN_KILLED_BY_ENTITY = 0x554CBCEC73B51660,
		HAS_ENTITY_CLEAR_LOS_TO_ENTITY = 0x90FBBEBF20293FBE,
		HAS_ENTITY_CLEAR_LOS_TO_ENTITY_IN_FRONT = 0x7C3A0B2714BF70D0,
		HAS_MODEL_LOADED = 0x8B51AD32ED0C0BA3,
		HAS_NAMED_PTFX_ASSET_LOADED = 0xC976420D0354F949,
		HAS_PED_BEEN_DAMAGED_BY_WEAPON = 0x83EF9A8C76B42565,
		HAS_PED_GOT_WEAPON_COMPONENT = 0x4E5BA8B72783A201,
		HAS_STREAMED_TEXTURE_DICT_LOADED = 0x883953D8A1DB142A,
		HIDE_HUD_AND_RADAR_THIS_FRAME = 0xE01F5B1624568EF9,
		IS_BULLET_IN_AREA = 0xF042E5CDC7DAE600,
		IS_CONTROL_JUST_PRESSED = 0x5E44D250B5A54487,
		IS_CONTROL_JUST_RELEASED = 0x99891A260BC621C0,
		IS_CONTROL_PRESSED = 0x545BC1EA8083799A,
		IS_CUTSCENE_ACTIVE = 0xAB47A9EB44A42C55,
		IS_DISABLED_CONTROL_JUST_PRESSED = 0x64919B2949DB0DEA,
		IS_DISABLED_CONTROL_JUST_RELEASED = 0x695E33E74EC8CA97,
		IS_DISABLED_CONTROL_PRESSED = 0xBD10E28F3D5D1609,
		IS_ENTITY_DEAD = 0x9DED196013082E84,
		IS_ENTITY_ON_FIRE = 0xF5116A469A022EC4,
		IS_ENTITY_ON_SCREEN = 0x5F62D1FB587563C4,
		IS_ENTITY_PLAYING_ANIM = 0xD9963AB786485AB8,
		IS_ENTITY_TALKING = 0x5438A1405CF8C998,
		IS_MOBILE_PHONE_CALL_ONGOING = 0xE0A1B6036D6325F2,
		IS_PED_ARMED = 0xD223D36173132157,
		IS_PED_A_PLAYER = 0x2CB8B46569AD0A6D,
		IS_PED_BEING_STUNNED = 0x6EC3ABA09048BDFF,
		IS_PED_FATALLY_INJURED = 0x0D4F43F1A0C5953B,
		IS_PED_GROUP_MEMBER = 0x7FF18158E732FAD2,
		IS_PED_HURT = 0xF287E641F4C97E6D,
		IS_PED_IN_COMBAT = 0xA5B620B42041B0DC,
		IS_PED_IN_MELEE_COMBAT = 0x78582B8A4A6D5109,
		IS_PED_MALE = 0x97EAD528AC462551,
		IS_PED_MODEL = 0x64C7496FF2216919,
		IS_PED_RAGDOLL = 0x1190E5FA0D7BA457,
		IS_PED_SHOOTING = 0x9E3BFE532F11877D,
		IS_PLAYER_BEING_ARRESTED = 0x9BC7E71165C1B9FC,
		IS_PLAYER_FREE_AIMING = 0x4CF9148B075BF980,
		IS_PLAYER_FREE_AIMING_AT_ENTITY = 0x386304D7B1617862,
		IS_POINT_ON_ROAD = 0x458EDBB1C60CA96B,
		IS_SCREEN_FADED_OUT = 0xC8C14757496B4BAC,
		IS_SCREEN_FADING_OUT = 0xC4D7A8A6735842A1,
		IS_SPHERE_VISIBLE = 0x7029410054404C5E,
		IS_VEHICLE_ENGINE_RUNNING = 0x7A2B6668C9176831,
		IS_VEHICLE_SIREN_ON = 0x1173DA014377B090,
		IS_VEHICLE_STOLEN = 0xC77587474E495C1C,
		IS_VEHICLE_STOPPED_AT_TRAFFIC_LIGHTS = 0x856C30E6DB77F34E,
		NETWORK_ADD_PED_TO_SYNCHRONISED_SCENE = 0xF404FB7C638BDBB8,
		NETWORK_CREATE_SYNCHRONISED_SCENE = 0x8F31B716030BBCF5,
		NETWORK_START_SYNCHRONISED_SCENE = 0xEBE90531427E9C71,
		PIN_INTERIOR_IN_MEMORY = 0x22CC05E7E4AD3CE1,
		PLACE_OBJECT_ON_GROUND_PROPERLY = 0x5130E69A9913FFF4,
		PLAY_FACIAL_ANIM = 0x968450DC77E11FEC,
		PLAY_PAIN = 0x80510CADD7F8187C,
		PLAY_PED_AMBIENT_SPEECH_NATIVE = 0x825AAACE1CC0776D,
		PLAY_SOUND_FRONTEND = 0xAD95839223476C78,
		POINT_CAM_AT_COORD = 0x014DC1EF9F64C849,
		POINT_CAM_AT_ENTITY = 0xB9E29D63CE721283,
		REMOVE_ALL_PED_WEAPONS = 0x0CB4606B356ACEA9,
		REMOVE_IPL = 0x1805EB0DF36A6081,
		REMOVE_PED_FROM_GROUP = 0xFB2BB54B818BBE40,
		REMOVE_WEAPON_FROM_PED = 0x8CA5BDB8091CAC49,
		RENDER_SCRIPT_CAMS = 0xFB43C3084257105A,
		REQUEST_ANIM_DICT = 0x807458A9356A19C3,
		REQUEST_ANIM_SET = 0xEE9D3239A6EEB161,
		REQUEST_COLLISION_AT_COORD = 0x8409AD96BD86D809,
		REQUEST_IPL = 0xAAEF743E7A28F616,
		REQUEST_MODEL = 0x07233640465CACF4,
		REQUEST_NAMED_PTFX_ASSET = 0x92633FAFEF9C3F60,
		REQUEST_SCRIPT_AUDIO_BANK = 0xA9D3ED756007DF3C,
		REQUEST_STREAMED_TEXTURE_DICT = 0xA46E217F95069AFF,
		RESET_ENTITY_ALPHA = 0xA23F238B614E8D29,
		SET_AMBIENT_VOICE_NAME = 0xDB015E9B129F4045,
		SET_BLIP_AS_SHORT_RANGE = 0x4CF96D8A06E40417,
		SET_BLIP_COLOUR = 0x044B71277FB664D0,
		SET_BLIP_ROUTE = 0x499211603D1F9441,
		SET_BLIP_ROUTE_COLOUR = 0xD529155983DF9B4E,
		SET_BLIP_SCALE = 0xD51E4CBD2BFDAE76,
		SET_BLOCKING_OF_NON_TEMPORARY_EVENTS = 0xAC31C19E570070F7,
		SET_CAM_ACTIVE = 0x58752BA4737E3ED6,
		SET_CAM_COORD = 0xB3DB25CF62A80175,
		SET_CLOCK_TIME = 0x7ECF83994E489886,
		SET_CURRENT_PED_WEAPON = 0x8EFE88BD7F494844,
		SET_DRIVER_ABILITY = 0xAFA2AE29AB182DD3,
		SET_DRIVER_AGGRESSIVENESS = 0x7052A7535EC393D4,
		SET_DRIVE_TASK_CRUISE_SPEED = 0x9AD77CB1AEE29592,
		SET_DRIVE_TASK_DRIVING_STYLE = 0xEAF4E1A6734DBA4E,
		SET_ENTITY_AS_MISSION_ENTITY = 0xC2E983F54D9B6199,
		SET_ENTITY_COLLISION = 0x69E7870829A573C8,
		SET_ENTITY_COORDS = 0x2B71BB3B5C463486,
		SET_ENTITY_HEADING = 0xC82D5EAF2F67546E,
		SET_ENTITY_MAX_HEALTH = 0x8700F98234BF7925,
		SET_ENTITY_VISIBLE = 0x7DA3CC992ED22D92,
		SET_HELI_BLADES_FULL_SPEED = 0xB62BF9D22E395EE2,
		SET_MODEL_AS_NO_LONGER_NEEDED = 0x177CB28B2078FA94,
		SET_NEW_WAYPOINT = 0xDCA67474B87BBD70,
		SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME = 0xCC37851FEDD6B898,
		SET_PED_ACCURACY = 0x614542DEECE0C0BB,
		SET_PED_AS_COP = 0xDE351001BB40128B,
		SET_PED_AS_ENEMY = 0xAB2E01D5A044C6A5,
		SET_PED_AS_GROUP_MEMBER = 0xEC384E57733EF981,
		SET_PED_AS_NO_LONGER_NEEDED = 0x6A0DA32ECD9A6468,
		SET_PED_CAN_BE_DRAGGED_OUT = 0x4024BE5DF4AD960E,
		SET_PED_CAN_BE_TARGETTED = 0x7F7C1DDF32A29D39,
		SET_PED_CAN_SWITCH_WEAPON = 0x08A06FFD08BCA25E,
		SET_PED_COMBAT_ABILITY = 0x85EB9A70FDB48933,
		SET_PED_COMBAT_ATTRIBUTES = 0xE23E80B2B313EDC2,
		SET_PED_COMBAT_MOVEMENT = 0x9D65C0D89E06A706,
		SET_PED_COMBAT_RANGE = 0x97FD44EE66183524,
		SET_PED_COMPONENT_VARIATION = 0x051F9101860EEDD7,
		SET_PED_DENSITY_MULTIPLIER_THIS_FRAME = 0xD531B9FD26FDAC67,
		SET_PED_DROPS_WEAPON = 0x52794E3A45473FE1,
		SET_PED_FLEE_ATTRIBUTES = 0xBDB234658FCCE54A,
		SET_PED_INTO_VEHICLE = 0x705CE45BFD84DFAF,
		SET_PED_KEEP_TASK = 0x1F7A112401C3C3F9,
		SET_PED_MOVEMENT_CLIPSET = 0x9FA2F36EC31AE346,
		SET_PED_MOVE_RATE_OVERRIDE = 0x811E987D07AF5D33,
		SET_PED_NEVER_LEAVES_GROUP = 0x449F7668A640DFED,
		SET_PED_PATH_AVOID_FIRE = 0x6BCD65F08CB874D4,
		SET_PED_PATH_CAN_USE_LADDERS = 0x3842DF2D2A0AD376,
		SET_PED_PATH_PREFER_TO_AVOID_WATER = 0xABB5F831FF59FA2E,
		SET_PED_PROP_INDEX = 0x89020A1A95762CA4,
		SET_PED_RANDOM_COMPONENT_VARIATION = 0x02271688FC15FC73,
		SET_PED_RELATIONSHIP_GROUP_HASH = 0xA0A03F3E1ED860C1,
		SET_PED_SHOOT_RATE = 0x5008D4D1C200A23C,
		SET_PED_SPHERE_DEFENSIVE_AREA = 0x0AC72D31866C03CF,
		SET_PED_TO_RAGDOLL = 0xBED0E5B4C4AE55D7,
		SET_PLAYER_INVINCIBLE = 0x5FE9423C66C637E7,
		SET_PLAYER_WANTED_LEVEL = 0x39FF19C64EF7DA5B,
		SET_PLAYER_WANTED_LEVEL_NOW = 0xE0A7D1E497FFCD6F,
		SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME = 0x63D1BEF84CFEEEEA,
		SET_RELATIONSHIP_BETWEEN_GROUPS = 0x8475FA6A2C0F557A,
		SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME = 0xB0ED0A972474F85E,
		SET_TEXT_CENTRE = 0x9FC7CCADCED14C77,
		SET_TEXT_COLOUR = 0x6126CF7E3C1D5BD8,
		SET_TEXT_DROPSHADOW = 0x567C98D3D14B1F25,
		SET_TEXT_DROP_SHADOW = 0xA8B34D40EF681212,
		SET_TEXT_EDGE = 0x4D30A0A68FBCA9D9,
		SET_TEXT_FONT = 0xE4772EAEE100FE41,
		SET_TEXT_JUSTIFICATION = 0xBF621E1762DE81F6,
		SET_TEXT_OUTLINE = 0x046BFD4D6C15BE22,
		SET_TEXT_RIGHT_JUSTIFY = 0x11B7E5E5950A7E65,
		SET_TEXT_SCALE = 0x556B3141F577646E,
		SET_TEXT_WRAP = 0xEFE451317F108DA0,
		SET_VEHICLE_BODY_HEALTH = 0xF502A807AF2D3CE8,
		SET_VEHICLE_COLOURS = 0x8D56F93C5A443716,
		SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME = 0x8747B0127DBADC02,
		SET_VEHICLE_DIRT_LEVEL = 0x7D088D5E5838A1F9,
		SET_VEHICLE_DOORS_LOCKED = 0x8F67CD9DD12F4FF1,
		SET_VEHICLE_DOOR_OPEN = 0x3E0DFDB1FA8BFF6E,
		SET_VEHICLE_DOOR_SHUT = 0x8EBD349BDF57CFE4,
		SET_VEHICLE_ENGINE_HEALTH = 0x60B4DBC02527941E,
		SET_VEHICLE_ENGINE_ON = 0x1888116990712AF1,
		SET_VEHICLE_EXTRA_COLOURS = 0x82BF05D337D9E8E3,
		SET_VEHICLE_FORWARD_SPEED = 0xFE8F6B2C9442D5E6,
		SET_VEHICLE_HANDBRAKE = 0xA3D1B3C6BB62E5C7,
		SET_VEHICLE_HAS_BEEN_OWNED_BY_PLAYER = 0xDD14A7DE1983D730,
		SET_VEHICLE_IS_STOLEN = 0x064D5ED242CA1225,
		SET_VEHICLE_LIGHTS = 0xA0CBE998625158F0,
		SET_VEHICLE_LIVERY = 0x2AC90A0ABFDAE466,
		SET_VEHICLE_NUMBER_PLATE_TEXT = 0x77866EE00845BFD7,
		SET_VEHICLE_NUMBER_PLATE_TEXT_INDEX = 0x6DB087B1F8995294,
		SET_VEHICLE_ON_GROUND_PROPERLY = 0xE53120B050949EFE,
		SET_VEHICLE_SEARCHLIGHT = 0x3A3033AF73221BEF,
		SET_VEHICLE_SIREN = 0x1F45570C6C3D226A,
		SET_VEHICLE_TYRE_BURST = 0x2B1F7D36A14D5A6E,
		SET_VEHICLE_UNDRIVEABLE = 0x15FEEEA4BEA60E86,
		SET_VEHICLE_WINDOW_TINT = 0xC6148FC418653F5B,
		START_PARTICLE_FX_NON_LOOPED_AT_COORD = 0x68A96CBADF6E1265,
		START_PARTICLE_FX_NON_LOOPED_ON_PED_BONE = 0x3254439DFD75123C,
		STOP_ANIM_TASK = 0x0C0F53369FB6D09D,
		STOP_CURRENT_PLAYING_AMBIENT_SPEECH = 0x20E50C3AAC3E5AAC,
		TASK_ACHIEVE_HEADING = 0xB57941D2BBBACF05,
		TASK_AIM_GUN_AT_COORD = 0x45A89BB7D1D62127,
		TASK_AIM_GUN_AT_ENTITY = 0x83E55310D51751F1,
		TASK_COMBAT_HATED_TARGETS_AROUND_PED = 0xD13975EC47227367,
		TASK_COMBAT_PED = 0x0B1CE2335744CBD3,
		TASK_DRIVE_BY = 0xBB22035FD34C8489,
		TASK_ENTER_VEHICLE = 0xAA45621329E9AF7E,
		TASK_FOLLOW_NAV_MESH_TO_COORD = 0xA3A07DE6481EA078,
		TASK_FOLLOW_TO_OFFSET_OF_ENTITY = 0xD0F8542038C96E78,
		TASK_GO_TO_COORD_ANY_MEANS = 0x9D04395BC7649E3B,
		TASK_GO_TO_ENTITY = 0x804C80C8D7455DA1,
		TASK_GUARD_CURRENT_POSITION = 0x01BAEE9B4F797CDA,
		TASK_HANDS_UP = 0xFD2DC14DFEDEC2B3,
		TASK_HELI_MISSION = 0xC61F5FD9D4ECA4F4,
		TASK_LEAVE_ANY_VEHICLE = 0x97EF9AAB2A391426,
		TASK_LEAVE_VEHICLE = 0xECDC3A0B3D5A31DB,
		TASK_LOOK_AT_COORD = 0x771A8E1BCBA6D77C,
		TASK_LOOK_AT_ENTITY = 0xBF7C0F2FE4E8A680,
		TASK_PAUSE = 0x415DFDB83300B0E9,
		TASK_PLAY_ANIM = 0xD38A8C7378D43025,
		TASK_REACT_AND_FLEE_PED = 0xEB7175661BD56E25,
		TASK_SEEK_COVER_FROM_PED = 0x7826D61BB7EC33BC,
		TASK_SMART_FLEE_COORD = 0x88C0530F65CA4CE5,
		TASK_SMART_FLEE_PED = 0xDA895120DEA36AAD,
		TASK_STAND_STILL = 0x52AE3C2A7532FEB2,
		TASK_START_SCENARIO_AT_POSITION = 0xA651042EC8CB8B38,
		TASK_START_SCENARIO_IN_PLACE = 0xE1D6AE6958E61464,
		TASK_SWAP_WEAPON = 0xFCDB9CACB707BD1F,
		TASK_TURN_PED_TO_FACE_COORD = 0xB9F17A9E18C7B58E,
		TASK_TURN_PED_TO_FACE_ENTITY = 0xD31D2C5455F3A7BA,
		TASK_VEHICLE_CHASE = 0x13FF44F9540F5D6A,
		TASK_VEHICLE_DRIVE_TO_COORD = 0xC3E95794735C0B86,
		TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE = 0x99B2120A16C82712,
		TASK_VEHICLE_DRIVE_WANDER = 0x7F7FACE685EBA520,
		TASK_VEHICLE_FOLLOW = 0xC439736E52076699,
		TASK_VEHICLE_MISSION_PED_TARGET = 0xF2C67B364FBB32F4,
		TASK_VEHICLE_TEMP_ACTION = 0x7D0A72BC48F00FF5,
		TASK_WANDER_IN_AREA = 0xD96FA6D5DB5F481E,
		UNPIN_INTERIOR = 0x639D8FF1DEF6FC5A,
		UNREGISTER_PED_HEADSHOT = 0xBB6790E6F95DA510,
		UPDATE_ONSCREEN_KEYBOARD = 0x0CF2B696BBF945AE,
		USE_PARTICLE_FX_ASSET = 0xD64E67A1873694E9,
	}

	public class InputArgument
	{
		// Entities, players and blips travel as their handle, models and groups as their hash,
		// enums as their number, as they would on the native stack.
		internal object Value;

		public InputArgument(object value)
		{
			switch (value)
			{
				case InputArgument ia: Value = ia.Value; break;
				case Entity e: Value = e.Handle; break;
				case Player p: Value = p.Handle; break;
				case Blip b: Value = b.Handle; break;
				case Model m: Value = m.Hash; break;
				case RelationshipGroup g: Value = g.Hash; break;
				case Enum en: Value = Convert.ToInt64(en); break;
				default: Value = value; break;
			}
		}

		public static implicit operator InputArgument(bool value) => new InputArgument(value);
		public static implicit operator InputArgument(byte value) => new InputArgument((int)value);
		public static implicit operator InputArgument(int value) => new InputArgument(value);
		public static implicit operator InputArgument(uint value) => new InputArgument(value);
		public static implicit operator InputArgument(long value) => new InputArgument(value);
		public static implicit operator InputArgument(ulong value) => new InputArgument(value);
		public static implicit operator InputArgument(float value) => new InputArgument(value);
		public static implicit operator InputArgument(double value) => new InputArgument((float)value);
		public static implicit operator InputArgument(string value) => new InputArgument(value);
		public static implicit operator InputArgument(Enum value) => new InputArgument(value);
		public static implicit operator InputArgument(Entity value) => new InputArgument(value);
		public static implicit operator InputArgument(Player value) => new InputArgument(value);
		public static implicit operator InputArgument(Blip value) => new InputArgument(value);
		public static implicit operator InputArgument(Model value) => new InputArgument(value);
		public static implicit operator InputArgument(RelationshipGroup value) => new InputArgument(value);
		public static unsafe implicit operator InputArgument(void* value) => new InputArgument(new IntPtr(value));

		internal int Int
		{
			get
			{
				switch (Value)
				{
					case null: return 0;
					case bool b: return b ? 1 : 0;
					case string _: return 0;
					case IntPtr p: return (int)p.ToInt64();
					case OutputArgument o: return o.Int;
					default: try { return unchecked((int)Convert.ToInt64(Value)); } catch { return unchecked((int)Convert.ToUInt64(Value)); }
				}
			}
		}

		internal float Float
		{
			get { try { return Value == null || Value is string ? 0f : Convert.ToSingle(Value); } catch { return 0f; } }
		}

		internal string Text => Value as string ?? "";
	}

	/// <summary>
	/// In the game API an output argument reads back what the native wrote; here GetResult only
	/// returns Value, which GET_SAFE_COORD_FOR_PED is the sole native in Invoke to set, so any
	/// other output argument gives its initial value, or default(T) (an empty string for string)
	/// when built empty.
	/// </summary>
	public class OutputArgument : InputArgument
	{
		public OutputArgument() : base(null) { }
		public OutputArgument(object initialValue) : base(initialValue) { }

		public T GetResult<T>() => Function.As<T>(Value);
	}

	public static class Function
	{
		public static void Call(Hash hash, params InputArgument[] arguments)
		{
			Invoke(hash, arguments ?? new InputArgument[0]);
		}

		public static T Call<T>(Hash hash, params InputArgument[] arguments)
		{
			return As<T>(Invoke(hash, arguments ?? new InputArgument[0]));
		}

		internal static T As<T>(object value)
		{
			if (value == null)
				return typeof(T) == typeof(string) ? (T)(object)"" : default(T);
			if (value is T t) return t;
			try
			{
				Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (type.IsEnum) return (T)Enum.ToObject(type, Convert.ToInt64(value));
				if (type == typeof(uint) && value is int i) return (T)(object)unchecked((uint)i);
				if (type == typeof(int) && value is uint u) return (T)(object)unchecked((int)u);
				return (T)Convert.ChangeType(value, type);
			}
			catch { return default(T); }
		}

		// Text command being built (BEGIN_TEXT_COMMAND_* ... END_TEXT_COMMAND_*).
		static string _textKind;
		static readonly StringBuilder _text = new StringBuilder();
		static string _lastHelp, _lastPrint;
		static string _keyboardText;
		static readonly Dictionary<int, int> _disabledAt = new Dictionary<int, int>();
		static int _allDisabledAt = -1;

		// Zone code, min X, min Y, max X, max Y, the zone's name in the game's text.
		internal static readonly Tuple<string, float, float, float, float, string>[] Zones =
		{
			Tuple.Create("CHAMH", -300f, -1800f, -50f, -1450f, "Chamberlain Hills"),
			Tuple.Create("DAVIS", -200f, -2100f, 250f, -1620f, "Davis"),
			Tuple.Create("STRAW", -300f, -1620f, 250f, -1250f, "Strawberry"),
			Tuple.Create("RANCHO", 250f, -2100f, 600f, -1450f, "Rancho"),
			Tuple.Create("DOWNT", 0f, -1100f, 400f, -600f, "Downtown"),
		};

		// Interiors placed by the IPLs src requests: the IPL, the interior's centre. One exists there while its IPL is requested.
		static readonly Tuple<string, Vector3>[] IplInteriors =
		{
			Tuple.Create("vw_casino_main", new Vector3(1100f, 220f, -50f)),
			Tuple.Create("ch_dlc_arcade", new Vector3(2730f, -380f, -50f)),
			Tuple.Create("ex_dt1_02_office_01a", new Vector3(-138.3f, -629.6f, 170.6f)),
		};
		static readonly HashSet<string> _ipls = new HashSet<string>();

		static bool IsDisabled(int control) =>
			_allDisabledAt == StubHost.FrameCount || (_disabledAt.TryGetValue(control, out int f) && f == StubHost.FrameCount);

		static Entity Ent(InputArgument[] a, int i) => i < a.Length ? Entity.FromHandle(a[i].Int) : null;
		static int I(InputArgument[] a, int i) => i < a.Length ? a[i].Int : 0;
		static float F(InputArgument[] a, int i) => i < a.Length ? a[i].Float : 0f;

		static object Invoke(Hash hash, InputArgument[] a)
		{
			Entity e;
			switch (hash)
			{
				case Hash.DOES_ENTITY_EXIST:
					e = Ent(a, 0);
					return e != null && e.Exists();
				case Hash.IS_ENTITY_DEAD:
					e = Ent(a, 0);
					return e != null && e.IsDead;
				// The stand-in keeps no damage-proofing: every entity can be damaged.
				case Hash.GET_ENTITY_CAN_BE_DAMAGED:
					return Ent(a, 0) != null;
				case Hash.IS_VEHICLE_ENGINE_RUNNING:
					return Ent(a, 0) is Vehicle ev && ev.IsEngineRunning;
				// The stand-in models no petrol tank damage: a vehicle's tank is whole.
				case Hash.GET_VEHICLE_PETROL_TANK_HEALTH:
					return Ent(a, 0) is Vehicle ? 1000f : 0f;
				case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY:
					e = Ent(a, 0);
					return e != null && e.HasBeenDamagedBy(Ent(a, 1));
				// Nothing stands between entities on the stand-in's open ground.
				case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY:
					return Ent(a, 0) != null && Ent(a, 1) != null;
				// Ped type by model: 6 cop, 27 SWAT, else a civilian (4 male, 5 female).
				case Hash.GET_PED_TYPE:
					e = Ent(a, 0);
					if (e == null) return 0;
					foreach (string swat in new[] { "s_m_y_swat", "Swat01" }) if (e.Model.NameStartsWith(swat)) return 27;
					foreach (string cop in new[] { "s_m_y_cop", "s_f_y_cop", "s_m_y_sheriff", "s_f_y_sheriff", "s_m_y_hwaycop", "Cop01", "Sheriff01", "Hwaycop01" })
						if (e.Model.NameStartsWith(cop)) return 6;
					return e.Model.IsFemaleName ? 5 : 4;
				// The stand-in world is flat open ground: the asked spot is already safe for a ped.
				case Hash.GET_SAFE_COORD_FOR_PED:
					// In the game this native can search around the asked point and return false
					// when it finds no spot; here arguments 3 and 5 are ignored, the fifth
					// argument is filled only when it is an OutputArgument, and the call always
					// reports success.
					if (a.Length > 4 && a[4] is OutputArgument safe) safe.Value = new Vector3(F(a, 0), F(a, 1), F(a, 2));
					return true;
				case Hash.IS_PED_FATALLY_INJURED:
					e = Ent(a, 0);
					return e != null && e.IsDead;
				case Hash.GET_PED_SOURCE_OF_DEATH:
					e = Ent(a, 0);
					// The game's native gives the killer's entity handle; here it comes from the
					// host's record, so a living ped, or a dead one the host recorded no killer
					// for, gives 0.
					return e != null && e.IsDead && StubHost.Killers.TryGetValue(e.Handle, out int killer) ? killer : 0;
				case Hash.GET_PED_CAUSE_OF_DEATH:
					e = Ent(a, 0);
					// Likewise the cause comes from the host's record rather than the game, and is
					// 0 for a living ped or one with no recorded cause.
					return e != null && e.IsDead && StubHost.CausesOfDeath.TryGetValue(e.Handle, out WeaponHash cause) ? (uint)cause : 0u;
				case Hash.SET_ENTITY_COORDS:
					e = Ent(a, 0);
					if (e != null) e.Position = new Vector3(F(a, 1), F(a, 2), F(a, 3));
					return null;
				case Hash.SET_ENTITY_HEADING:
					e = Ent(a, 0);
					if (e != null) e.Heading = F(a, 1);
					return null;
				case Hash.GET_ENTITY_SPEED:
					e = Ent(a, 0);
					return e != null ? e.Speed : 0f;
				case Hash.GET_ENTITY_MAX_HEALTH:
					e = Ent(a, 0);
					return e != null ? e.MaxHealth : 0;
				case Hash.SET_ENTITY_MAX_HEALTH:
					e = Ent(a, 0);
					if (e != null) e.MaxHealth = I(a, 1);
					return null;
				case Hash.GET_ENTITY_MODEL:
					e = Ent(a, 0);
					return e != null ? e.Model.Hash : 0;
				case Hash.DELETE_PED:
					e = Ent(a, 0);
					if (e != null) e.Delete();
					return null;
				case Hash.CREATE_PED_INSIDE_VEHICLE:
					// The game's native also takes a ped type as second argument and network flags
					// after the seat; this stub ignores them, reads the model hash from the third
					// argument and the seat from the fourth, and gives 0 when the first argument
					// is not a vehicle.
					Ped seated = (Ent(a, 0) as Vehicle)?.CreatePedOnSeat((VehicleSeat)I(a, 3), new Model(I(a, 2)));
					return seated != null ? seated.Handle : 0;

				case Hash.GET_PLAYER_WANTED_LEVEL:
					// Unlike the game, these wanted-level natives ignore their player argument and
					// always act on Game.Player.
					return Game.Player.WantedLevel;
				case Hash.SET_PLAYER_WANTED_LEVEL:
					Game.Player.Wanted.SetWantedLevel(I(a, 1), I(a, 2) != 0);
					return null;
				case Hash.SET_PLAYER_WANTED_LEVEL_NOW:
					Game.Player.Wanted.ApplyWantedLevelChangeNow(I(a, 1) != 0);
					return null;

				case Hash.GET_HASH_KEY:
					return Game.GenerateHash(a.Length > 0 ? a[0].Text : "");

				case Hash.REQUEST_MODEL:
					new Model(I(a, 0)).Request();
					return null;
				case Hash.HAS_MODEL_LOADED:
					return new Model(I(a, 0)).IsLoaded;
				case Hash.SET_MODEL_AS_NO_LONGER_NEEDED:
					new Model(I(a, 0)).MarkAsNoLongerNeeded();
					return null;
				// Animations, textures and effects are not streamed in the stand-in world.
				case Hash.HAS_ANIM_DICT_LOADED:
				case Hash.HAS_STREAMED_TEXTURE_DICT_LOADED:
				case Hash.HAS_NAMED_PTFX_ASSET_LOADED:
					return true;

				// Map zones: a few boxes of the south side of the city; elsewhere the whole state.
				case Hash.GET_NAME_OF_ZONE:
					foreach (var z in Zones)
						if (F(a, 0) >= z.Item2 && F(a, 0) < z.Item4 && F(a, 1) >= z.Item3 && F(a, 1) < z.Item5) return z.Item1;
					return "SANAND";

				case Hash.REQUEST_IPL:
					// The game streams the IPL's map data; here the name is only kept in a set
					// that GET_INTERIOR_AT_COORDS reads, and removing a name that was never
					// requested does nothing.
					_ipls.Add(a.Length > 0 ? a[0].Text : "");
					return null;
				case Hash.REMOVE_IPL:
					_ipls.Remove(a.Length > 0 ? a[0].Text : "");
					return null;
				// The interior id is the IPL's place in the list, counted from 1; 0 is no interior.
				case Hash.GET_INTERIOR_AT_COORDS:
					for (int i = 0; i < IplInteriors.Length; i++)
						if (_ipls.Contains(IplInteriors[i].Item1) && IplInteriors[i].Item2.DistanceTo(new Vector3(F(a, 0), F(a, 1), F(a, 2))) < 50f) return i + 1;
					return 0;

				// Each vehicle carries its plate in its mods (VehicleModCollection.LicensePlate).
				case Hash.GET_VEHICLE_NUMBER_PLATE_TEXT:
					return (Ent(a, 0) as Vehicle)?.Mods.LicensePlate;
				case Hash.SET_VEHICLE_NUMBER_PLATE_TEXT:
					if (Ent(a, 0) is Vehicle pv) pv.Mods.LicensePlate = a.Length > 1 ? a[1].Text : "";
					return null;

				// The in-game clock (month 0 = January, day of week 0 = Sunday, as the game counts).
				case Hash.GET_CLOCK_HOURS: return GameClock.Now.Hour;
				case Hash.GET_CLOCK_MINUTES: return GameClock.Now.Minute;
				case Hash.GET_CLOCK_SECONDS: return GameClock.Now.Second;
				case Hash.GET_CLOCK_DAY_OF_MONTH: return GameClock.Now.Day;
				case Hash.GET_CLOCK_MONTH: return GameClock.Now.Month - 1;
				case Hash.GET_CLOCK_YEAR: return GameClock.Now.Year;
				case Hash.GET_CLOCK_DAY_OF_WEEK: return (int)GameClock.Now.DayOfWeek;

				// A disabled control reads as released this frame, except through the DISABLED variants.
				case Hash.DISABLE_CONTROL_ACTION:
					// The game's native takes a control group first and a related-actions flag
					// third; this stub ignores both and keys the disable by the control number
					// alone.
					_disabledAt[I(a, 1)] = StubHost.FrameCount;
					return null;
				case Hash.DISABLE_ALL_CONTROL_ACTIONS:
					_allDisabledAt = StubHost.FrameCount;
					return null;
				case Hash.IS_CONTROL_PRESSED:
					// As in every control read here, the control group in the first argument is
					// ignored.
					return !IsDisabled(I(a, 1)) && StubHost.IsControlPressed((Control)I(a, 1));
				case Hash.IS_CONTROL_JUST_PRESSED:
					return !IsDisabled(I(a, 1)) && StubHost.IsControlJustPressed((Control)I(a, 1));
				case Hash.IS_DISABLED_CONTROL_PRESSED:
					return StubHost.IsControlPressed((Control)I(a, 1));
				case Hash.IS_DISABLED_CONTROL_JUST_PRESSED:
					return StubHost.IsControlJustPressed((Control)I(a, 1));
				case Hash.IS_CONTROL_JUST_RELEASED:
					return !IsDisabled(I(a, 1)) && StubHost.IsControlJustReleased((Control)I(a, 1));
				case Hash.IS_DISABLED_CONTROL_JUST_RELEASED:
					return StubHost.IsControlJustReleased((Control)I(a, 1));

				// The on-screen keyboard finishes (1) at once, as Game.GetUserInput: with the text the host
				// typed beforehand (`type TEXT`), else the default text (4th argument).
				case Hash.DISPLAY_ONSCREEN_KEYBOARD:
					_keyboardText = StubHost.Typed.Count > 0 ? StubHost.Typed.Dequeue() : a.Length > 3 ? a[3].Text : "";
					StubHost.Log("[keyboard] " + (a.Length > 1 ? a[1].Text : "") + " -> \"" + _keyboardText + "\"");
					return null;
				case Hash.UPDATE_ONSCREEN_KEYBOARD:
					return _keyboardText != null ? 1 : -1;
				case Hash.GET_ONSCREEN_KEYBOARD_RESULT:
					return _keyboardText;

				// Unlike the game, nothing is drawn: display text goes to StubHost.DrawText, help
				// and subtitles go to the host log, and a built blip name is dropped.
				case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT: _textKind = "text"; _text.Clear(); return null;
				case Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP: _textKind = "help"; _text.Clear(); return null;
				case Hash.BEGIN_TEXT_COMMAND_PRINT: _textKind = "print"; _text.Clear(); return null;
				case Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME: _textKind = "blip"; _text.Clear(); return null;
				case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
					if (_textKind != null && a.Length > 0) _text.Append(a[0].Text);
					return null;
				case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
					if (_textKind == "text") StubHost.DrawText(_text.ToString());
					_textKind = null;
					return null;
				case Hash.END_TEXT_COMMAND_DISPLAY_HELP:
					// The game shows help each frame it is called; here it is logged only when the
					// text differs from the last help logged, so a prompt rebuilt every frame
					// appears once, and subtitles below are handled the same way.
					if (_textKind == "help" && _text.ToString() != _lastHelp) { _lastHelp = _text.ToString(); StubHost.Log("[help] " + _lastHelp); }
					_textKind = null;
					return null;
				case Hash.END_TEXT_COMMAND_PRINT:
					if (_textKind == "print" && _text.ToString() != _lastPrint) { _lastPrint = _text.ToString(); StubHost.Log("[subtitle] " + _lastPrint); }
					_textKind = null;
					return null;
				case Hash.END_TEXT_COMMAND_SET_BLIP_NAME:
					// The game would give the blip the built name; this stub discards the text.
					_textKind = null;
					return null;
			}
			return null;
		}
	}
}
