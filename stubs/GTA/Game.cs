// Stand-in for the game scripting API's static game/world access (Game, World, Script, GameplayCamera, Audio)
// and GTA.Chrono's game clock, backed by the in-memory world (WorldState) and StubHost.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
	/// <summary>
	/// Imitates the scripting API's static game and world calls over the in-memory WorldState and
	/// StubHost: input, timing and logging go to StubHost, entity queries filter WorldState, and
	/// some map, drawing and sound calls return fixed values or do nothing.
	/// </summary>
	public static class Game
	{
		public static int GameTime => StubHost.GameTime;

		public static int FrameCount => StubHost.FrameCount;

		/// <summary>Seconds the last frame took.</summary>
		public static float LastFrameTime => StubHost.LastFrameTime;

		public static Player Player => WorldState.Player;

		public static int MaxWantedLevel
		{
			get { return WorldState.MaxWantedLevel; }
			set { WorldState.MaxWantedLevel = System.Math.Max(0, System.Math.Min(value, 5)); }
		}

		/// <summary>
		/// Always false in this stub, and WaypointPosition is always Vector3.Zero; in the game both
		/// follow the waypoint the player has set on the map.
		/// </summary>
		public static bool IsWaypointActive => false;

		public static bool IsKeyPressed(Keys key)
		{
			return StubHost.IsKeyDown(key);
		}

		public static bool IsControlJustPressed(Control control)
		{
			return StubHost.IsControlJustPressed(control);
		}

		/// <summary>The game's name hash: Jenkins one-at-a-time over the lower-cased name.</summary>
		public static int GenerateHash(string input)
		{
			if (input == null)
			{
				return 0;
			}
			uint hash = 0;
			foreach (byte b in Encoding.UTF8.GetBytes(input.ToLowerInvariant()))
			{
				unchecked
				{
					hash += b;
					hash += hash << 10;
					hash ^= hash >> 6;
				}
			}
			unchecked
			{
				hash += hash << 3;
				hash ^= hash >> 11;
				hash += hash << 15;
			}
			return unchecked((int)hash);
		}

		/// <summary>The on-screen keyboard: nobody types in the stand-in, so the text given as default comes back.</summary>
		public static string GetUserInput(WindowTitle windowTitle, string defaultText, int maxLength)
		{
			string text = StubHost.Typed.Count > 0 ? StubHost.Typed.Dequeue() : defaultText;
			StubHost.Log("[keyboard] " + windowTitle + " -> \"" + text + "\"");
			return text;
		}
	}

	public static class World
	{
		public static Weather Weather => WorldState.Weather;

		public static Vector3 WaypointPosition => Vector3.Zero;

		private static IEnumerable<T> All<T>() where T : Entity
		{
			return WorldState.Entities.Values.OfType<T>().ToList();
		}

		private static bool ModelMatches(Entity e, Model[] models)
		{
			return models == null || models.Length == 0 || models.Contains(e.Model);
		}

		private static T[] Nearby<T>(Vector3 position, float radius, Model[] models, Entity except = null) where T : Entity
		{
			return All<T>().Where(e => e != except && e.Position.DistanceTo(position) <= radius && ModelMatches(e, models)).ToArray();
		}

		public static Ped[] GetNearbyPeds(Ped ped, float radius, params Model[] models)
		{
			return Nearby<Ped>(ped.Position, radius, models, ped);
		}

		public static Ped[] GetNearbyPeds(Vector3 position, float radius, params Model[] models)
		{
			return Nearby<Ped>(position, radius, models);
		}

		public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius, params Model[] models)
		{
			return Nearby<Vehicle>(position, radius, models);
		}

		public static Prop[] GetNearbyProps(Vector3 position, float radius, params Model[] models)
		{
			return Nearby<Prop>(position, radius, models);
		}

		public static Ped[] GetAllPeds(params Model[] models)
		{
			return All<Ped>().Where(e => ModelMatches(e, models)).ToArray();
		}

		public static Vehicle[] GetAllVehicles(params Model[] models)
		{
			return All<Vehicle>().Where(e => ModelMatches(e, models)).ToArray();
		}

		public static Blip[] GetAllBlips()
		{
			return WorldState.Blips.Keys.Select(h => new Blip(h)).ToArray();
		}

		public static Vehicle GetClosestVehicle(Vector3 position, float radius)
		{
			return Nearby<Vehicle>(position, radius, null).OrderBy(v => v.Position.DistanceTo(position)).FirstOrDefault();
		}

		public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
		{
			return model.IsValid ? new Ped(model, position, heading) : null;
		}

		private static readonly string[] RandomPedModels = { "a_m_y_downtown_01", "a_f_y_hipster_01", "a_m_m_business_01", "a_f_m_bevhills_01", "a_m_y_stbla_01", "a_f_y_genhot_01" };
		private static readonly Random Rng = new Random();

		public static Ped CreateRandomPed(Vector3 position)
		{
			return CreatePed(new Model(RandomPedModels[Rng.Next(RandomPedModels.Length)]), position, (float)(Rng.NextDouble() * 360.0));
		}

		public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
		{
			return model.IsValid ? new Vehicle(model, position, heading) : null;
		}

		public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
		{
			// The dynamic and placeOnGround flags are ignored in this stub, so the prop stays at
			// the given height, unlike the game, which can place it on the ground.
			return model.IsValid ? new Prop(model, position, 0f) : null;
		}

		public static Prop CreateProp(Model model, Vector3 position, Vector3 rotation, bool dynamic, bool placeOnGround)
		{
			return model.IsValid ? new Prop(model, position, rotation.Z) : null;
		}

		public static Blip CreateBlip(Vector3 position)
		{
			return Blip.Create(null, position);
		}

		public static Blip CreateBlip(Vector3 position, float radius)
		{
			return Blip.Create(null, position, radius);
		}

		public static RelationshipGroup AddRelationshipGroup(string name)
		{
			RelationshipGroup g = new RelationshipGroup(Game.GenerateHash(name));
			WorldState.RelationshipGroups.Add(g.Hash);
			return g;
		}

		/// <summary>The stand-in world has no collision geometry: rays hit nothing.</summary>
		public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags options, Entity ignoreEntity = null)
		{
			return new RaycastResult(null);
		}

		/// <summary>Without a street map the position itself is the nearest street point.</summary>
		public static Vector3 GetNextPositionOnStreet(Vector3 position, bool unoccupied = false)
		{
			return position;
		}

		public static Vector3 GetNextPositionOnSidewalk(Vector3 position)
		{
			return position;
		}

		public static string GetStreetName(Vector2 position)
		{
			// Always an empty string in this stub, where the game gives the name of the street at
			// that position.
			return string.Empty;
		}

		public static string GetZoneDisplayName(Vector3 position)
		{
			return Native.Function.Call<string>(Native.Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z);
		}

		/// <summary>Outside every named zone the game reports the whole state.</summary>
		public static string GetZoneLocalizedName(Vector3 position)
		{
			string code = GetZoneDisplayName(position);
			return Native.Function.Zones.FirstOrDefault(z => z.Item1 == code)?.Item6 ?? "San Andreas";
		}

		/// <summary>
		/// The body is empty in this stub, so nothing is drawn; in the game the marker shows for
		/// the current frame.
		/// </summary>
		public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, Color color,
			bool bobUpAndDown = false, bool faceCamera = false, bool rotateY = false, string textueDict = null, string textureName = null, bool drawOnEntity = false)
		{
		}
	}

	public abstract class Script
	{
		public event EventHandler Tick;
		public event KeyEventHandler KeyDown;
		public event KeyEventHandler KeyUp;
		public event EventHandler Aborted;

		/// <summary>Milliseconds between ticks (0 = every frame).</summary>
		public int Interval { get; set; }

		/// <summary>Pauses the script; in the stand-in the game clock moves on by that time.</summary>
		public static void Wait(int ms)
		{
			StubHost.AdvanceTime(ms);
		}

		internal void OnTick() => Tick?.Invoke(this, EventArgs.Empty);
		internal void OnKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
		internal void OnKeyUp(KeyEventArgs e) => KeyUp?.Invoke(this, e);
		internal void OnAborted() => Aborted?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>The camera follows behind the player's head, looking where the player faces.</summary>
	public static class GameplayCamera
	{
		public static Vector3 Direction => Game.Player.Character.ForwardVector;

		public static Vector3 Position => Game.Player.Character.Position - Direction * 3.5f + new Vector3(0f, 0f, 1.2f);

		/// <summary>Pitch, roll, yaw in degrees.</summary>
		public static Vector3 Rotation => new Vector3(0f, 0f, Game.Player.Character.Heading);
	}

	public static class Audio
	{
		/// <summary>
		/// Only logs the sound name in this stub; the game plays the frontend sound.
		/// </summary>
		public static void PlaySoundFrontendAndForget(string soundFile, string soundSet)
		{
			StubHost.Log("[sound] " + soundFile + (string.IsNullOrEmpty(soundSet) ? "" : " (" + soundSet + ")"));
		}
	}
}

namespace GTA.Chrono
{
	public struct GameClockTime
	{
		internal GameClockTime(TimeSpan t)
		{
			Hour = t.Hours;
			Minute = t.Minutes;
			Second = t.Seconds;
		}

		public int Hour { get; }

		public int Minute { get; }

		public int Second { get; }
	}

	/// <summary>The in-game clock: starts at noon on the first day and runs 30 times faster than game time (2 s = 1 game minute).</summary>
	public static class GameClock
	{
		private static readonly DateTime Start = new DateTime(2025, 6, 1, 12, 0, 0);

		public static DateTime Now => Start.AddMilliseconds((double)(StubHost.GameTime - StubHost.StartGameTime) * 30.0);

		public static GameClockTime TimeOfDay => new GameClockTime(Now.TimeOfDay);
	}
}
