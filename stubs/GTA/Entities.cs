// Stand-in for the game scripting API's world objects (PoolObject, Entity, Ped, Vehicle, Prop, Blip, Player,
// Model, RelationshipGroup, weapons, tasks, vehicle mods): a small in-memory world kept by WorldState.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA.Math;

namespace GTA
{
	/// <summary>Everything that exists in the stand-in world, by handle.</summary>
	internal static class WorldState
	{
		internal static readonly Dictionary<int, Entity> Entities = new Dictionary<int, Entity>();
		internal static readonly Dictionary<int, BlipData> Blips = new Dictionary<int, BlipData>();
		internal static readonly Dictionary<long, Relationship> Relationships = new Dictionary<long, Relationship>();
		internal static readonly HashSet<int> RelationshipGroups = new HashSet<int>();
		internal static readonly HashSet<int> LoadedModels = new HashSet<int>();
		internal static int NextHandle = 1;
		internal static int NextBlipHandle = 1;
		internal static Player Player;
		internal static int MaxWantedLevel = 5;
		internal static Weather Weather;

		internal static readonly Vector3 PlayerStart = new Vector3(-48f, -1757f, 29.4f);

		internal static int NewHandle()
		{
			// Handles go up in steps like the game's pool handles, never reused within a session.
			int h = NextHandle * 256 + 2;
			NextHandle++;
			return h;
		}

		static WorldState()
		{
			Reset();
		}

		internal static void Reset()
		{
			Entities.Clear();
			Blips.Clear();
			Relationships.Clear();
			RelationshipGroups.Clear();
			LoadedModels.Clear();
			NextBlipHandle = 1;
			MaxWantedLevel = 5;
			Weather = default(Weather);
			Ped character = new Ped(new Model(PedHash.Franklin), PlayerStart, 0f);
			character.IsPersistent = true;
			character.RelationshipGroup = new RelationshipGroup(Game.GenerateHash("PLAYER"));
			Player = new Player(character);
		}
	}

	public abstract class PoolObject
	{
		public int Handle { get; protected set; }

		public abstract bool Exists();

		public abstract void Delete();
	}

	public sealed class EntityBoneCollection
	{
		private static readonly string[] PedBones =
		{
			"SKEL_ROOT", "SKEL_Pelvis", "SKEL_Spine0", "SKEL_Spine1", "SKEL_Spine2", "SKEL_Spine3", "SKEL_Neck_1", "SKEL_Head", "IK_Head",
			"SKEL_L_Clavicle", "SKEL_L_UpperArm", "SKEL_L_Forearm", "SKEL_L_Hand", "SKEL_R_Clavicle", "SKEL_R_UpperArm", "SKEL_R_Forearm", "SKEL_R_Hand",
			"SKEL_L_Thigh", "SKEL_L_Calf", "SKEL_L_Foot", "SKEL_R_Thigh", "SKEL_R_Calf", "SKEL_R_Foot", "IK_L_Hand", "IK_R_Hand", "PH_L_Hand", "PH_R_Hand",
		};

		private static readonly string[] VehicleBones =
		{
			"chassis", "chassis_dummy", "bodyshell", "bonnet", "boot", "engine", "exhaust", "windscreen", "steeringwheel",
			"door_dside_f", "door_pside_f", "door_dside_r", "door_pside_r", "seat_dside_f", "seat_pside_f", "seat_dside_r", "seat_pside_r",
			"wheel_lf", "wheel_rf", "wheel_lr", "wheel_rr", "headlight_l", "headlight_r", "taillight_l", "taillight_r", "platelight",
		};

		private readonly Entity owner;

		internal EntityBoneCollection(Entity owner)
		{
			this.owner = owner;
		}

		public bool Contains(string boneName)
		{
			// This stub knows only these bone names, and a Prop has none, so Contains is false for
			// any other bone. The game knows many more bones per model.
			string[] bones = owner is Ped ? PedBones : owner is Vehicle ? VehicleBones : new string[0];
			return boneName != null && bones.Any(b => string.Equals(b, boneName, StringComparison.OrdinalIgnoreCase));
		}
	}

	public abstract class Entity : PoolObject
	{
		private Vector3 position;
		private int health;
		internal readonly HashSet<int> DamagedBy = new HashSet<int>();

		protected Entity(Model model, Vector3 position, float heading, int health)
		{
			Handle = WorldState.NewHandle();
			Model = model;
			this.position = position;
			Heading = heading;
			this.health = health;
			MaxHealth = health;
			WorldState.Entities[Handle] = this;
		}

		/// <summary>The live entity with this handle, or null.</summary>
		public static Entity FromHandle(int handle)
		{
			Entity e;
			return WorldState.Entities.TryGetValue(handle, out e) ? e : null;
		}

		public Model Model { get; }

		public virtual Vector3 Position
		{
			get { return position; }
			set { position = value; }
		}

		private float heading;

		public float Heading
		{
			get { return heading; }
			set
			{
				float h = value % 360f;
				heading = h < 0f ? h + 360f : h;
			}
		}

		public Vector3 ForwardVector
		{
			get
			{
				double rad = Heading * System.Math.PI / 180.0;
				return new Vector3((float)-System.Math.Sin(rad), (float)System.Math.Cos(rad), 0f);
			}
		}

		public Vector3 RightVector
		{
			get
			{
				double rad = Heading * System.Math.PI / 180.0;
				return new Vector3((float)System.Math.Cos(rad), (float)System.Math.Sin(rad), 0f);
			}
		}

		public virtual Vector3 Velocity { get; internal set; }

		public float Speed => Velocity.Length();

		public int Health
		{
			get { return health; }
			set { health = value < 0 ? 0 : value; }
		}

		public int MaxHealth { get; set; }

		public bool IsDead => !Exists() || health <= 0;

		public bool IsAlive => !IsDead;

		public bool IsPersistent { get; set; }

		public bool IsPositionFrozen { get; set; }

		public bool IsInvincible { get; set; }

		public bool IsCollisionEnabled { get; set; } = true;

		public bool IsRecordingCollisions { get; set; }

		public EntityBoneCollection Bones => new EntityBoneCollection(this);

		/// <summary>Near enough to the player to be drawn.</summary>
		public bool IsOnScreen
		{
			get
			{
				Ped me = WorldState.Player?.Character;
				// In this stub this is true within 120 m of the player, whatever the camera faces.
				// The game instead tests whether the entity is actually rendered on screen.
				return Exists() && me != null && me.Position.DistanceTo(Position) < 120f;
			}
		}

		public Blip AttachedBlip
		{
			get
			{
				foreach (KeyValuePair<int, BlipData> b in WorldState.Blips)
				{
					if (b.Value.Entity == this)
					{
						return new Blip(b.Key);
					}
				}
				return null;
			}
		}

		public Blip AddBlip()
		{
			return Blip.Create(this, Position);
		}

		public bool HasBeenDamagedBy(Entity entity)
		{
			return entity != null && DamagedBy.Contains(entity.Handle);
		}

		public override bool Exists()
		{
			return WorldState.Entities.ContainsKey(Handle);
		}

		/// <summary>Script no longer needs it; the world may clean it up (the stand-in keeps it).</summary>
		public void MarkAsNoLongerNeeded()
		{
			IsPersistent = false;
		}

		public override void Delete()
		{
			if (!WorldState.Entities.Remove(Handle))
			{
				return;
			}
			foreach (int b in WorldState.Blips.Where(kv => kv.Value.Entity == this).Select(kv => kv.Key).ToList())
			{
				WorldState.Blips.Remove(b);
			}
			OnDeleted();
		}

		internal virtual void OnDeleted()
		{
		}

		public override string ToString()
		{
			return GetType().Name + "#" + Handle + " " + Model;
		}
	}

	public sealed class Ped : Entity
	{
		private Vehicle vehicle;

		internal Ped(Model model, Vector3 position, float heading)
			: base(model, position, heading, 200)
		{
			Task = new TaskInvoker(this);
			Weapons = new WeaponCollection();
			Gender = model.IsFemaleName ? Gender.Female : Gender.Male;
		}

		public TaskInvoker Task { get; }

		public WeaponCollection Weapons { get; }

		public Gender Gender { get; }

		public RelationshipGroup RelationshipGroup { get; set; }

		public override Vector3 Position
		{
			get { return vehicle != null && vehicle.Exists() ? vehicle.Position : base.Position; }
			set
			{
				LeaveCurrentVehicle();
				base.Position = value;
			}
		}

		public override Vector3 Velocity
		{
			get { return vehicle != null && vehicle.Exists() ? vehicle.Velocity : base.Velocity; }
		}

		public bool IsPlayer => WorldState.Player != null && WorldState.Player.Character == this;

		/// <summary>
		/// In this stub this is decided by a model-name prefix, unlike ScriptHookVDotNet, which
		/// asks the game whether the ped is human.
		/// </summary>
		public bool IsHuman => !Model.NameStartsWith("a_c_");

		public int Money { get; set; }

		public int Armor { get; set; }

		public int Accuracy { get; set; } = 50;

		public int ShootRate { get; set; } = 100;

		public FiringPattern FiringPattern { get; set; }

		public bool CanSwitchWeapons { get; set; } = true;

		public bool BlockPermanentEvents { get; set; }

		public bool AlwaysKeepTask { get; set; }

		public bool KeepTaskWhenMarkedAsNoLongerNeeded { get; set; }

		public bool IsInjured => IsDead || Health < 100;

		public bool IsInCombat => IsAlive && Task.CombatTarget != null && Task.CombatTarget.IsAlive;

		public bool IsInCombatAgainst(Ped target)
		{
			return IsInCombat && Task.CombatTarget == target;
		}

		public bool IsFleeing => IsAlive && Task.Fleeing;

		/// <summary>
		/// This and the five flags below are fixed at false in this stub, where the game reports
		/// the ped's actual state.
		/// </summary>
		public bool IsShooting => false;

		public bool IsRagdoll => false;

		public bool IsGettingUp => false;

		public bool IsWalking => false;

		public bool IsRunning => false;

		public bool IsSprinting => false;

		public Vehicle CurrentVehicle => vehicle != null && vehicle.Exists() ? vehicle : null;

		public Vehicle LastVehicle { get; private set; }

		public bool IsStopped => Speed < 0.1f;

		public bool IsInVehicle()
		{
			return CurrentVehicle != null;
		}

		public bool IsInVehicle(Vehicle v)
		{
			return v != null && CurrentVehicle == v;
		}

		public void SetIntoVehicle(Vehicle v, VehicleSeat seat)
		{
			if (v == null || !v.Exists())
			{
				return;
			}
			LeaveCurrentVehicle();
			Ped occupant = v.GetPedOnSeat(seat);
			if (occupant != null)
			{
				occupant.LeaveCurrentVehicle();
			}
			v.Seats[seat] = this;
			vehicle = v;
			LastVehicle = v;
		}

		internal void LeaveCurrentVehicle()
		{
			if (vehicle == null)
			{
				return;
			}
			Vehicle v = vehicle;
			base.Position = v.Position + v.RightVector * -1.5f;
			foreach (VehicleSeat s in v.Seats.Where(kv => kv.Value == this).Select(kv => kv.Key).ToList())
			{
				v.Seats.Remove(s);
			}
			vehicle = null;
		}

		internal override void OnDeleted()
		{
			LeaveCurrentVehicle();
		}
	}

	public sealed class Vehicle : Entity
	{
		internal readonly Dictionary<VehicleSeat, Ped> Seats = new Dictionary<VehicleSeat, Ped>();

		internal Vehicle(Model model, Vector3 position, float heading)
			: base(model, position, heading, 1000)
		{
			Mods = new VehicleModCollection();
		}

		public string DisplayName => Model.ToString().ToUpperInvariant();

		public VehicleModCollection Mods { get; }

		public Ped Driver => GetPedOnSeat(VehicleSeat.Driver);

		/// <summary>
		/// This stub returns fixed counts, unlike the game, which reads the seat count from the
		/// vehicle model.
		/// </summary>
		public int PassengerCapacity => Model.IsBike ? 1 : Model.IsBoat || Model.IsHelicopter ? 3 : 3;

		public Ped GetPedOnSeat(VehicleSeat seat)
		{
			Ped p;
			return Seats.TryGetValue(seat, out p) && p.Exists() && p.CurrentVehicle == this ? p : null;
		}

		public bool IsSeatFree(VehicleSeat seat)
		{
			return GetPedOnSeat(seat) == null;
		}

		public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
		{
			Ped p = World.CreatePed(model, Position, Heading);
			if (p != null)
			{
				p.SetIntoVehicle(this, seat);
			}
			return p;
		}

		public float FuelLevel { get; set; } = 65f;

		public float BodyHealth { get; set; } = 1000f;

		public float EngineHealth { get; set; } = 1000f;

		public float DirtLevel { get; set; }

		/// <summary>
		/// A fixed value in this stub, where the game reports the engine's actual RPM.
		/// </summary>
		public float CurrentRPM => IsEngineRunning ? 0.2f : 0f;

		/// <summary>
		/// In this stub the engine runs only when there is a driver. In the game the engine has its
		/// own on/off state, with or without a driver.
		/// </summary>
		public bool IsEngineRunning => Driver != null && EngineHealth > 0f;

		public bool IsDriveable { get; set; } = true;

		public bool CanTiresBurst { get; set; } = true;

		public bool IsSirenActive { get; set; }

		public bool IsSirenSilent { get; set; }

		public VehicleLockStatus LockStatus { get; set; } = VehicleLockStatus.Unlocked;

		internal override void OnDeleted()
		{
			foreach (Ped p in Seats.Values.ToList())
			{
				p.LeaveCurrentVehicle();
			}
		}
	}

	public sealed class Prop : Entity
	{
		internal Prop(Model model, Vector3 position, float heading)
			: base(model, position, heading, 1000)
		{
		}
	}

	internal sealed class BlipData
	{
		internal Entity Entity;
		internal Vector3 Position;
		internal float Radius;
		internal BlipSprite Sprite = BlipSprite.Standard;
		internal BlipColor Color = BlipColor.White;
		internal string Name;
		internal float Scale = 1f;
		internal bool IsShortRange;
		internal bool ShowRoute;
		internal int Alpha = 255;
		internal bool IsFriendly;
	}

	/// <summary>A map blip by handle; several Blip objects may refer to the same blip.</summary>
	public sealed class Blip : PoolObject
	{
		public Blip(int handle)
		{
			Handle = handle;
		}

		internal static Blip Create(Entity entity, Vector3 position, float radius = 0f)
		{
			int handle = WorldState.NextBlipHandle++;
			WorldState.Blips[handle] = new BlipData { Entity = entity, Position = position, Radius = radius };
			return new Blip(handle);
		}

		private BlipData Data
		{
			get
			{
				BlipData d;
				return WorldState.Blips.TryGetValue(Handle, out d) ? d : new BlipData();
			}
		}

		public override bool Exists()
		{
			return WorldState.Blips.ContainsKey(Handle);
		}

		public override void Delete()
		{
			WorldState.Blips.Remove(Handle);
		}

		public Vector3 Position
		{
			get { BlipData d = Data; return d.Entity != null && d.Entity.Exists() ? d.Entity.Position : d.Position; }
			set { Data.Position = value; }
		}

		public BlipSprite Sprite { get { return Data.Sprite; } set { Data.Sprite = value; } }

		public BlipColor Color { get { return Data.Color; } set { Data.Color = value; } }

		public string Name { get { return Data.Name; } set { Data.Name = value; } }

		public float Scale { get { return Data.Scale; } set { Data.Scale = value; } }

		public bool IsShortRange { get { return Data.IsShortRange; } set { Data.IsShortRange = value; } }

		public bool ShowRoute { get { return Data.ShowRoute; } set { Data.ShowRoute = value; } }

		public int Alpha { get { return Data.Alpha; } set { Data.Alpha = value; } }

		public bool IsFriendly { get { return Data.IsFriendly; } set { Data.IsFriendly = value; } }
	}

	public struct Model : IEquatable<Model>
	{
		private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

		public Model(int hash)
		{
			Hash = hash;
		}

		public Model(string name)
			: this(Game.GenerateHash(name))
		{
			Remember(Hash, name);
		}

		public Model(PedHash hash)
			: this((int)hash)
		{
			Remember(Hash, hash.ToString());
		}

		public Model(VehicleHash hash)
			: this((int)hash)
		{
			Remember(Hash, hash.ToString());
		}

		private static void Remember(int hash, string name)
		{
			if (hash != 0 && !string.IsNullOrEmpty(name))
			{
				lock (Names)
				{
					if (!Names.ContainsKey(hash) || !Enum.IsDefined(typeof(PedHash), (uint)hash) && !Enum.IsDefined(typeof(VehicleHash), (uint)hash))
					{
						Names[hash] = name;
					}
				}
			}
		}

		public int Hash { get; }

		private string Name
		{
			get
			{
				string n;
				lock (Names)
				{
					if (Names.TryGetValue(Hash, out n)) return n;
				}
				if (Enum.IsDefined(typeof(PedHash), (uint)Hash)) return ((PedHash)(uint)Hash).ToString();
				if (Enum.IsDefined(typeof(VehicleHash), (uint)Hash)) return ((VehicleHash)(uint)Hash).ToString();
				return null;
			}
		}

		internal bool NameStartsWith(string prefix)
		{
			string n = Name;
			return n != null && n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Game model names mark female peds with "_f_"; PedHash names end in a 3-letter code whose middle letter is F.</summary>
		internal bool IsFemaleName
		{
			get
			{
				string n = Name;
				if (n == null) return false;
				if (n.IndexOf("_f_", StringComparison.OrdinalIgnoreCase) >= 0) return true;
				return n.Length > 3 && char.IsUpper(n[n.Length - 3]) && n[n.Length - 2] == 'F' && char.IsUpper(n[n.Length - 1]);
			}
		}

		public bool IsValid => Hash != 0;

		/// <summary>
		/// True for any nonzero hash in this stub, unlike the game, which checks that the model
		/// exists in its files.
		/// </summary>
		public bool IsInCdImage => Hash != 0;

		public bool IsLoaded
		{
			get { lock (WorldState.LoadedModels) return WorldState.LoadedModels.Contains(Hash); }
		}

		public bool Request()
		{
			if (!IsValid)
			{
				return false;
			}
			lock (WorldState.LoadedModels) WorldState.LoadedModels.Add(Hash);
			return true;
		}

		public bool Request(int timeout)
		{
			// This stub ignores the timeout and counts the model as loaded at once.
			// ScriptHookVDotNet instead waits up to the timeout for the game to load the model and
			// returns whether it did.
			return Request();
		}

		public void MarkAsNoLongerNeeded()
		{
			lock (WorldState.LoadedModels) WorldState.LoadedModels.Remove(Hash);
		}

		public bool IsVehicle => Enum.IsDefined(typeof(VehicleHash), (uint)Hash) || KnownVehicleName;

		private bool KnownVehicleName
		{
			get
			{
				string n = Name;
				return n != null && VehicleKinds.ContainsKey(n);
			}
		}

		// Kinds of the vehicle models the mod names; other vehicle models count as cars.
		private static readonly Dictionary<string, char> VehicleKinds = new Dictionary<string, char>(StringComparer.OrdinalIgnoreCase)
		{
			{ "dinghy", 'o' }, { "predator", 'o' }, { "maverick", 'h' }, { "polmav", 'h' }, { "buzzard", 'h' }, { "frogger", 'h' },
			{ "bati", 'b' }, { "akuma", 'b' }, { "sanchez", 'b' }, { "policeb", 'b' }, { "faggio", 'b' }, { "bmx", 'b' },
			{ "luxor", 'p' }, { "shamal", 'p' }, { "cuban800", 'p' }, { "police", 'c' }, { "police2", 'c' }, { "police3", 'c' }, { "ambulance", 'c' },
		};

		private char Kind
		{
			get
			{
				char k;
				string n = Name;
				return n != null && VehicleKinds.TryGetValue(n, out k) ? k : (IsVehicle ? 'c' : '\0');
			}
		}

		public bool IsCar => Kind == 'c';

		public bool IsBike => Kind == 'b';

		public bool IsBoat => Kind == 'o';

		public bool IsHelicopter => Kind == 'h';

		public bool IsPlane => Kind == 'p';

		/// <summary>Bounding box of the model, around its origin.</summary>
		public void GetDimensions(out Vector3 minimum, out Vector3 maximum)
		{
			// This stub returns fixed boxes, unlike the game, which returns the model's real
			// bounds.
			Vector3 half = IsVehicle ? new Vector3(1f, 2.4f, 0.8f) : NameStartsWith("prop_") || Kind != '\0' ? new Vector3(0.5f, 0.5f, 0.5f) : new Vector3(0.4f, 0.3f, 1f);
			if (IsPed) half = new Vector3(0.4f, 0.3f, 1f);
			minimum = -half;
			maximum = half;
		}

		private bool IsPed => Enum.IsDefined(typeof(PedHash), (uint)Hash) || NameStartsWith("a_") || NameStartsWith("s_") || NameStartsWith("g_") || NameStartsWith("u_") || NameStartsWith("ig_") || NameStartsWith("cs_") || NameStartsWith("mp_");

		public static implicit operator Model(int hash) => new Model(hash);
		public static implicit operator Model(string name) => new Model(name);
		public static implicit operator Model(PedHash hash) => new Model(hash);
		public static implicit operator Model(VehicleHash hash) => new Model(hash);

		public static bool operator ==(Model a, Model b) => a.Hash == b.Hash;
		public static bool operator !=(Model a, Model b) => a.Hash != b.Hash;

		public bool Equals(Model other) => Hash == other.Hash;
		public override bool Equals(object obj) => obj is Model m && Equals(m);
		public override int GetHashCode() => Hash;

		public override string ToString()
		{
			return Name ?? "0x" + ((uint)Hash).ToString("X8");
		}
	}

	public struct RelationshipGroup : IEquatable<RelationshipGroup>
	{
		public RelationshipGroup(int hash)
		{
			Hash = hash;
		}

		public int Hash { get; }

		public void SetRelationshipBetweenGroups(RelationshipGroup targetGroup, Relationship relationship, bool bidirectionally = false)
		{
			WorldState.Relationships[Key(Hash, targetGroup.Hash)] = relationship;
			if (bidirectionally)
			{
				WorldState.Relationships[Key(targetGroup.Hash, Hash)] = relationship;
			}
		}

		public void Remove()
		{
			WorldState.RelationshipGroups.Remove(Hash);
			int h = Hash;
			foreach (long k in WorldState.Relationships.Keys.Where(k => (int)(k >> 32) == h || (int)k == h).ToList())
			{
				WorldState.Relationships.Remove(k);
			}
		}

		internal static long Key(int a, int b) => ((long)a << 32) | (uint)b;

		public bool Equals(RelationshipGroup other) => Hash == other.Hash;
		public override bool Equals(object obj) => obj is RelationshipGroup g && Equals(g);
		public override int GetHashCode() => Hash;
	}

	public struct RaycastResult
	{
		internal RaycastResult(Entity hitEntity)
		{
			HitEntity = hitEntity;
			DidHit = hitEntity != null;
		}

		public bool DidHit { get; }

		public Entity HitEntity { get; }
	}

	public sealed class Weapon
	{
		internal Weapon(WeaponHash hash)
		{
			Hash = hash;
		}

		public WeaponHash Hash { get; }

		internal int Ammo;
	}

	public sealed class WeaponCollection
	{
		private readonly List<Weapon> weapons = new List<Weapon>();
		private Weapon current = new Weapon(WeaponHash.Unarmed);

		public Weapon Current => current;

		/// <summary>The last weapon given that is not fists.</summary>
		public Weapon BestWeapon => weapons.LastOrDefault(w => w.Hash != WeaponHash.Unarmed) ?? new Weapon(WeaponHash.Unarmed);

		public Weapon Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
		{
			Weapon w = weapons.FirstOrDefault(x => x.Hash == hash);
			if (w == null)
			{
				w = new Weapon(hash);
				weapons.Add(w);
			}
			w.Ammo += ammoCount;
			if (equipNow)
			{
				current = w;
			}
			return w;
		}

		public bool Select(Weapon weapon)
		{
			return weapon != null && Select(weapon.Hash);
		}

		public bool Select(WeaponHash hash)
		{
			if (hash == WeaponHash.Unarmed)
			{
				current = new Weapon(WeaponHash.Unarmed);
				return true;
			}
			Weapon w = weapons.FirstOrDefault(x => x.Hash == hash);
			if (w == null)
			{
				return false;
			}
			current = w;
			return true;
		}
	}

	/// <summary>Ped tasks: each call records what the ped was told to do last.</summary>
	public sealed class TaskInvoker
	{
		private readonly Ped ped;

		internal TaskInvoker(Ped ped)
		{
			this.ped = ped;
		}

		internal string LastTask;
		internal Ped CombatTarget;
		internal bool Fleeing;

		/// <summary>
		/// In this stub tasks only record what was asked, and no ped moves or fights. In the game a
		/// task drives the ped's behaviour.
		/// </summary>
		private void Set(string task, Ped combatTarget = null, bool fleeing = false)
		{
			LastTask = task;
			CombatTarget = combatTarget;
			Fleeing = fleeing;
		}

		private static string Name(Entity e) => e == null ? "null" : "#" + e.Handle;

		public void ClearAll() => Set(null);
		public void ClearAllImmediately() => Set(null);
		/// <summary>
		/// Empty body in this stub; in the game this clears the ped's secondary task.
		/// </summary>
		public void ClearSecondary() { }
		public void ClearAnimation(string animDict, string animName) => Set(null);
		public void TurnTo(Entity target, int duration = -1) => Set("TurnTo " + Name(target));
		public void Combat(Ped target, TaskCombatFlags combatFlags = 0, TaskThreatResponseFlags threatResponseFlags = 0) => Set("Combat " + Name(target), target);
		public void FightAgainst(Ped target, int duration = -1) => Set("FightAgainst " + Name(target), target);
		public void FollowNavMeshTo(Vector3 position, PedMoveBlendRatio? moveBlendRatio = null, int timeBeforeWarp = -1, float distanceToSlide = 0.25f, FollowNavMeshFlags navMeshFlags = FollowNavMeshFlags.Default, float finalHeading = 40000f) => Set("FollowNavMeshTo " + position);
		public void LeaveVehicle() => LeaveVehicle(LeaveVehicleFlags.None);
		public void LeaveVehicle(LeaveVehicleFlags flags) => Set("LeaveVehicle " + flags);
		public void LeaveVehicle(Vehicle vehicle, bool closeDoor) => Set("LeaveVehicle " + Name(vehicle));
		public void WanderAround() => Set("WanderAround");
		public void WanderAround(Vector3 position, float radius) => Set("WanderAround " + position + " r=" + radius);
		public void EnterVehicle(Vehicle vehicle, VehicleSeat seat = VehicleSeat.Driver, int timeout = -1, float speed = 1f, EnterVehicleFlags flag = EnterVehicleFlags.None) => Set("EnterVehicle " + Name(vehicle) + " " + seat);
		public void FollowToOffsetFromEntity(Entity target, Vector3 offset, float movementSpeed, int timeout = -1, float distanceToFollow = 10f, bool persistFollowing = true) => Set("FollowToOffsetFromEntity " + Name(target));
		public void PlayAnimation(string animDict, string animName, float blendInSpeed, int duration, AnimationFlags flags) => Set("PlayAnimation " + animDict + " " + animName);
		public void GoStraightTo(Vector3 position, int timeout = -1, float targetHeading = 0f, float distanceToSlide = 0f) => Set("GoStraightTo " + position);
		public void GoTo(Vector3 position, int timeout = -1) => Set("GoTo " + position);
		public void GoTo(Entity target, Vector3 offset = default(Vector3), int timeout = -1) => Set("GoTo " + Name(target));
		public void LookAt(Entity target, int duration = -1) { LastTask = "LookAt " + Name(target); }
		public void LookAt(Vector3 position, int duration = -1) { LastTask = "LookAt " + position; }
		public void ReactAndFlee(Ped ped) => Set("ReactAndFlee " + Name(ped), null, true);
		public void StandStill(int duration) => Set("StandStill " + duration);
		public void GuardCurrentPosition() => Set("GuardCurrentPosition");
		public void ChatTo(Ped ped) => Set("ChatTo " + Name(ped));
		public void RunTo(Vector3 position, bool ignorePaths = false, int timeout = -1) => Set("RunTo " + position);
		public void UseMobilePhone(int duration) => Set("UseMobilePhone " + duration);
		public void HandsUp(int duration) => Set("HandsUp " + duration);
		public void VehicleChase(Ped target) => Set("VehicleChase " + Name(target), target);
	}

	public sealed class Wanted
	{
		private int pending = -1;

		internal int Level;
		internal bool PoliceIgnore;
		internal bool EveryoneIgnore;

		public int WantedLevel => Level;

		public void SetWantedLevel(int level, bool delayLawResponse)
		{
			pending = level;
		}

		public void ApplyWantedLevelChangeNow(bool delayLawResponse)
		{
			if (pending >= 0)
			{
				Level = System.Math.Max(0, System.Math.Min(pending, WorldState.MaxWantedLevel));
				pending = -1;
			}
		}

		public void SetPoliceIgnorePlayer(bool toggle) => PoliceIgnore = toggle;

		public void SetEveryoneIgnorePlayer(bool toggle) => EveryoneIgnore = toggle;
	}

	public sealed class Player
	{
		internal Player(Ped character)
		{
			Character = character;
			Wanted = new Wanted();
		}

		public Ped Character { get; }

		public int Handle => 0;

		public int Money { get; set; }

		public Wanted Wanted { get; }

		public int WantedLevel
		{
			get { return Wanted.Level; }
			set { Wanted.Level = System.Math.Max(0, System.Math.Min(value, WorldState.MaxWantedLevel)); }
		}

		public bool IsAiming => StubHost.IsControlPressed(Control.Aim);

		internal bool CanControlCharacter = true;

		public void SetControlState(bool on, SetPlayerControlFlags flags = SetPlayerControlFlags.None)
		{
			CanControlCharacter = on;
		}
	}

	public sealed class VehicleMod
	{
		public int Index { get; set; } = -1;

		public bool Variation { get; set; }
	}

	public sealed class VehicleToggleMod
	{
		public bool IsInstalled { get; set; }
	}

	public sealed class VehicleModCollection
	{
		private readonly Dictionary<VehicleModType, VehicleMod> mods = new Dictionary<VehicleModType, VehicleMod>();
		private readonly Dictionary<VehicleToggleModType, VehicleToggleMod> toggles = new Dictionary<VehicleToggleModType, VehicleToggleMod>();
		private readonly HashSet<VehicleNeonLight> neons = new HashSet<VehicleNeonLight>();
		internal bool KitInstalled;

		public VehicleMod this[VehicleModType type]
		{
			get
			{
				VehicleMod m;
				if (!mods.TryGetValue(type, out m)) mods[type] = m = new VehicleMod();
				return m;
			}
		}

		public VehicleToggleMod this[VehicleToggleModType type]
		{
			get
			{
				VehicleToggleMod m;
				if (!toggles.TryGetValue(type, out m)) toggles[type] = m = new VehicleToggleMod();
				return m;
			}
		}

		public void InstallModKit() => KitInstalled = true;

		private static readonly Random Plates = new Random();

		/// <summary>Each new vehicle gets a random plate as in the game: two digits, three letters, three digits.</summary>
		public string LicensePlate { get; set; } = Plates.Next(100).ToString("D2") + (char)('A' + Plates.Next(26)) + (char)('A' + Plates.Next(26)) + (char)('A' + Plates.Next(26)) + Plates.Next(1000).ToString("D3");

		public VehicleColor PrimaryColor { get; set; }

		public VehicleColor SecondaryColor { get; set; }

		public VehicleColor RimColor { get; set; }

		public VehicleColor TrimColor { get; set; }

		public VehicleColor DashboardColor { get; set; }

		public int Livery { get; set; } = -1;

		public Color NeonLightsColor { get; set; } = Color.White;

		public Color TireSmokeColor { get; set; } = Color.White;

		public VehicleWheelType WheelType { get; set; }

		public VehicleWindowTint WindowTint { get; set; }

		public bool IsNeonLightsOn(VehicleNeonLight light) => neons.Contains(light);

		public void SetNeonLightsOn(VehicleNeonLight light, bool on)
		{
			if (on) neons.Add(light); else neons.Remove(light);
		}
	}
}
