// Stand-in for the script host's side of the game scripting API: the state a real game would hold
// (clock, frames, keys, controls, drawn text, log) that the other stand-ins read and a host program drives.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
	public static class StubHost
	{
		/// <summary>Game time at start; the real game clock is well past zero once a save is loaded.</summary>
		public const int StartGameTime = 100000;

		public static readonly List<string> LogLines = new List<string>();
		/// <summary>Lines the host typed ahead for the next on-screen keyboard.</summary>
		public static readonly Queue<string> Typed = new Queue<string>();
		public static List<string> LastFrameText = new List<string>();
		private static List<string> frameText = new List<string>();

		private static readonly HashSet<Keys> keysDown = new HashSet<Keys>();
		private static readonly HashSet<Control> controlsHeld = new HashSet<Control>();
		private static readonly HashSet<Control> controlsJustPressed = new HashSet<Control>();
		private static readonly HashSet<Control> controlsJustReleased = new HashSet<Control>();

		internal static int GameTime = StartGameTime;
		internal static int FrameCount;
		internal static float LastFrameTime;
		internal static int FrameStartTime = StartGameTime;
		/// <summary>Victim handle -> the handle of the entity whose damage killed it.</summary>
		internal static readonly Dictionary<int, int> Killers = new Dictionary<int, int>();
		/// <summary>Victim handle -> the weapon its killer held (a vehicle or prop kills with none).</summary>
		internal static readonly Dictionary<int, WeaponHash> CausesOfDeath = new Dictionary<int, WeaponHash>();
		/// <summary>Game time the player died at, or -1 while alive; the game respawns him a few seconds later.</summary>
		private static int playerDiedAt = -1;
		/// <summary>Where the game respawns a dead player: Central Los Santos Medical Center.</summary>
		private static readonly Vector3 Hospital = new Vector3(340.2f, -1396.2f, 32.5f);

		/// <summary>The attacker hurts the victim (for tests): the world remembers who did it, and who killed it with what.</summary>
		public static void Damage(Entity victim, Entity attacker, int amount)
		{
			victim.DamagedBy.Add(attacker.Handle);
			victim.Health -= amount;
			if (!victim.IsDead) return;
			Killers[victim.Handle] = attacker.Handle;
			CausesOfDeath[victim.Handle] = (attacker as Ped)?.Weapons.Current.Hash ?? 0;
		}

		/// <summary>The vehicle rolls straight ahead at this many m/s (a world fact; the stand-in has no physics of its own).</summary>
		public static void Drive(Vehicle v, float mps)
		{
			v.Velocity = v.ForwardVector * mps;
		}

		/// <summary>The game's enter-vehicle control: the ped gets out of its vehicle, or into the nearest one within 5 m,
		/// at the wheel when it is free, else on a free seat. Returns the vehicle it then sits in, or null.</summary>
		public static Vehicle EnterOrLeaveVehicle(Ped ped)
		{
			if (ped.IsInVehicle())
			{
				ped.LeaveCurrentVehicle();
				return null;
			}
			Vehicle v = World.GetClosestVehicle(ped.Position, 5f);
			for (int s = -1; v != null && s < v.PassengerCapacity && !ped.IsInVehicle(); s++)
			{
				if (v.IsSeatFree((VehicleSeat)s)) ped.SetIntoVehicle(v, (VehicleSeat)s);
			}
			return ped.CurrentVehicle;
		}

		public static void Log(string line)
		{
			lock (LogLines)
			{
				LogLines.Add(line);
			}
			Console.Out.WriteLine(line);
		}

		/// <summary>Text drawn on screen during this frame.</summary>
		public static void DrawText(string text)
		{
			frameText.Add(text);
		}

		public static void BeginFrame()
		{
			FrameCount++;
			frameText = new List<string>();
			// The game respawns a dead player alive, at full health, at a hospital 5 s later.
			Ped me = WorldState.Player.Character;
			if (!me.IsDead) playerDiedAt = -1;
			else if (playerDiedAt < 0) playerDiedAt = GameTime;
			else if (GameTime - playerDiedAt >= 5000)
			{
				me.Health = me.MaxHealth;
				me.Position = Hospital;
			}
		}

		public static void EndFrame()
		{
			LastFrameText = frameText;
			// A one-frame press is let go again, so it counts as just released during the next frame.
			controlsJustReleased.Clear();
			foreach (Control c in controlsJustPressed) if (!controlsHeld.Contains(c)) controlsJustReleased.Add(c);
			controlsJustPressed.Clear();
			LastFrameTime = (GameTime - FrameStartTime) / 1000f;
			FrameStartTime = GameTime;
		}

		public static bool IsKeyDown(Keys k)
		{
			if (k == Keys.None)
			{
				return false;
			}
			Keys code = k & Keys.KeyCode;
			return (code == Keys.None || keysDown.Contains(code)) && ModifiersDown(k);
		}

		private static bool ModifiersDown(Keys k)
		{
			return ((k & Keys.Shift) == 0 || keysDown.Contains(Keys.ShiftKey))
				&& ((k & Keys.Control) == 0 || keysDown.Contains(Keys.ControlKey))
				&& ((k & Keys.Alt) == 0 || keysDown.Contains(Keys.Menu));
		}

		public static void SetKey(Keys k, bool down)
		{
			k &= Keys.KeyCode;
			if (down)
			{
				keysDown.Add(k);
			}
			else
			{
				keysDown.Remove(k);
			}
			// Left/right variants also count as the generic modifier key, as the game reports them.
			Keys generic = k == Keys.LShiftKey || k == Keys.RShiftKey ? Keys.ShiftKey
				: k == Keys.LControlKey || k == Keys.RControlKey ? Keys.ControlKey
				: k == Keys.LMenu || k == Keys.RMenu ? Keys.Menu : Keys.None;
			if (generic != Keys.None)
			{
				if (down) keysDown.Add(generic); else keysDown.Remove(generic);
			}
		}

		/// <summary>The modifier state as WinForms reports it (Shift/Control/Alt bits).</summary>
		public static Keys Modifiers
		{
			get
			{
				Keys m = Keys.None;
				if (keysDown.Contains(Keys.ShiftKey)) m |= Keys.Shift;
				if (keysDown.Contains(Keys.ControlKey)) m |= Keys.Control;
				if (keysDown.Contains(Keys.Menu)) m |= Keys.Alt;
				return m;
			}
		}

		public static bool IsControlPressed(Control c)
		{
			return controlsHeld.Contains(c) || controlsJustPressed.Contains(c);
		}

		public static bool IsControlJustPressed(Control c)
		{
			return controlsJustPressed.Contains(c);
		}

		public static bool IsControlJustReleased(Control c)
		{
			return controlsJustReleased.Contains(c);
		}

		/// <summary>The control counts as just pressed (and pressed) during the next frame.</summary>
		public static void PressControl(Control c)
		{
			controlsJustPressed.Add(c);
		}

		public static void SetControl(Control c, bool held)
		{
			if (held)
			{
				if (!controlsHeld.Contains(c)) controlsJustPressed.Add(c);
				controlsHeld.Add(c);
			}
			else
			{
				if (controlsHeld.Remove(c)) controlsJustReleased.Add(c);
			}
		}

		public static void AdvanceTime(int ms)
		{
			if (ms > 0)
			{
				GameTime += ms;
			}
		}

		/// <summary>The task the ped was last given through Ped.Task (method name and arguments), or null.</summary>
		public static string LastTask(Ped ped)
		{
			return ped?.Task.LastTask;
		}

		public static void RaiseTick(Script script)
		{
			script.OnTick();
		}

		public static void RaiseKeyDown(Script script, KeyEventArgs e)
		{
			script.OnKeyDown(e);
		}

		public static void RaiseKeyUp(Script script, KeyEventArgs e)
		{
			script.OnKeyUp(e);
		}

		public static void RaiseAborted(Script script)
		{
			script.OnAborted();
		}

		/// <summary>A fresh world, keys and controls (for tests); the game clock runs on, as in one game session.</summary>
		public static void Reset()
		{
			lock (LogLines)
			{
				LogLines.Clear();
			}
			LastFrameText = new List<string>();
			frameText = new List<string>();
			keysDown.Clear();
			Typed.Clear();
			controlsHeld.Clear();
			controlsJustPressed.Clear();
			controlsJustReleased.Clear();
			FrameStartTime = GameTime;
			LastFrameTime = 0f;
			Killers.Clear();
			CausesOfDeath.Clear();
			WorldState.Reset();
		}
	}
}
