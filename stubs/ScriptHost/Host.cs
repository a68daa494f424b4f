// Stand-in for the game's script host: loads the mod's Script classes and turns typed commands into
// what the game would give them (ticks, keys, controls, passing time, world facts).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace ScriptHost
{
	public class Host
	{
		private sealed class Loaded
		{
			public Script Script;
			public int NextTick;
		}

		private readonly List<Loaded> scripts = new List<Loaded>();
		private string scriptsDir;

		/// <summary>Game time each frame takes (ms).</summary>
		public int FrameMs { get; set; } = 33;

		public IReadOnlyList<Script> Scripts => scripts.Select(s => s.Script).ToList();

		public bool Quit { get; private set; }

		private static void Say(string line)
		{
			StubHost.Log("[host] " + line);
		}

		/// <summary>Loads every dll in the folder and creates each Script subclass in it.</summary>
		public void Load(string dir)
		{
			scriptsDir = Path.GetFullPath(dir);
			AppDomain.CurrentDomain.AssemblyResolve += ResolveFromScripts;
			if (!Directory.Exists(scriptsDir))
			{
				Say("no scripts folder: " + scriptsDir);
				return;
			}
			// Only compiled .dll files are loaded, in name order; the real script host also
			// compiles .cs and .vb script files found in the scripts folder.
			foreach (string file in Directory.GetFiles(scriptsDir, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
			{
				// The host's own GTA.dll is the one scripts must bind to.
				if (string.Equals(Path.GetFileName(file), "GTA.dll", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				Assembly asm;
				try
				{
					asm = Assembly.LoadFrom(file);
				}
				catch (Exception e)
				{
					Say("skipped " + Path.GetFileName(file) + ": " + e.Message);
					continue;
				}
				Type[] types;
				try
				{
					types = asm.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					types = e.Types.Where(t => t != null).ToArray();
				}
				foreach (Type t in types.Where(t => t.IsClass && !t.IsAbstract && typeof(Script).IsAssignableFrom(t)))
				{
					try
					{
						Script s = (Script)Activator.CreateInstance(t);
						scripts.Add(new Loaded { Script = s, NextTick = Game.GameTime });
						Say("started " + t.FullName + " (" + Path.GetFileName(file) + ")");
					}
					catch (Exception e)
					{
						Say("failed to start " + t.FullName + ": " + (e.InnerException ?? e));
					}
				}
			}
		}

		private Assembly ResolveFromScripts(object sender, ResolveEventArgs args)
		{
			string name = new AssemblyName(args.Name).Name;
			if (name == "GTA")
			{
				return typeof(Script).Assembly;
			}
			string path = scriptsDir == null ? null : Path.Combine(scriptsDir, name + ".dll");
			return path != null && File.Exists(path) ? Assembly.LoadFrom(path) : null;
		}

		/// <summary>One game frame: time moves on, every script whose interval has passed ticks.</summary>
		public void Tick()
		{
			StubHost.BeginFrame();
			StubHost.AdvanceTime(FrameMs);
			foreach (Loaded l in scripts.ToList())
			{
				if (Game.GameTime < l.NextTick)
				{
					continue;
				}
				l.NextTick = Game.GameTime + System.Math.Max(0, l.Script.Interval);
				// A script whose Tick throws is only logged and keeps ticking at its next
				// interval; the real script host terminates a script after an unhandled exception.
				try
				{
					StubHost.RaiseTick(l.Script);
				}
				catch (Exception e)
				{
					Say("exception in " + l.Script.GetType().FullName + ".Tick: " + e);
				}
			}
			StubHost.EndFrame();
		}

		private void ForEachScript(Action<Script> raise, string what)
		{
			foreach (Loaded l in scripts.ToList())
			{
				try
				{
					raise(l.Script);
				}
				catch (Exception e)
				{
					Say("exception in " + l.Script.GetType().FullName + "." + what + ": " + e);
				}
			}
		}

		/// <summary>"Shift+F4" -> F4 with the Shift modifier; key names as System.Windows.Forms.Keys.</summary>
		public static Keys ParseKeys(string text)
		{
			Keys result = Keys.None;
			foreach (string part in text.Split('+'))
			{
				string p = part.Trim();
				switch (p.ToLowerInvariant())
				{
					case "shift": result |= Keys.Shift; continue;
					case "ctrl":
					case "control": result |= Keys.Control; continue;
					case "alt": result |= Keys.Alt; continue;
				}
				result |= (Keys)Enum.Parse(typeof(Keys), p, true);
			}
			return result;
		}

		private static IEnumerable<Keys> HeldKeys(Keys keyData)
		{
			if ((keyData & Keys.Shift) != 0) yield return Keys.ShiftKey;
			if ((keyData & Keys.Control) != 0) yield return Keys.ControlKey;
			if ((keyData & Keys.Alt) != 0) yield return Keys.Menu;
			if ((keyData & Keys.KeyCode) != Keys.None) yield return keyData & Keys.KeyCode;
		}

		public void KeyDown(Keys keyData)
		{
			foreach (Keys k in HeldKeys(keyData)) StubHost.SetKey(k, true);
			ForEachScript(s => StubHost.RaiseKeyDown(s, new KeyEventArgs(keyData)), "KeyDown");
		}

		public void KeyUp(Keys keyData)
		{
			foreach (Keys k in HeldKeys(keyData)) StubHost.SetKey(k, false);
			ForEachScript(s => StubHost.RaiseKeyUp(s, new KeyEventArgs(keyData)), "KeyUp");
		}

		private static GTA.Control ParseControl(string text)
		{
			return (GTA.Control)Enum.Parse(typeof(GTA.Control), text, true);
		}

		private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

		private static Vector3 InFront(float dist)
		{
			Ped me = Game.Player.Character;
			return me.Position + me.ForwardVector * dist;
		}

		/// <summary>The living ped nearest the player (within 50 m), or null.</summary>
		private static Ped NearestPed()
		{
			Ped me = Game.Player.Character;
			return World.GetNearbyPeds(me.Position, 50f).Where(x => x != me && !x.IsDead)
				.OrderBy(x => x.Position.DistanceTo(me.Position)).FirstOrDefault();
		}

		public const string Help =
			"commands: press KEY | hold KEY | release KEY   (Keys names, modifiers like Shift+F4)\n" +
			"          control NAME [hold|release]          (GTA.Control name or number; plain = pressed for one frame)\n" +
			"          tick [N] | wait MS | screen | type TEXT     (TEXT answers the next on-screen keyboard)\n" +
			"          ped [model] [dist] | vehicle [model] [dist] | kill [WEAPON] | hurt N | move X Y Z | wanted N | money N | speed MPS | where\n" +
			"          vehicle MODEL DIST DRIVER|- [PASSENGER]  (peds seated in it) | control 23 (in/out of the nearest vehicle) | hit\n" +
			"          quit";

		/// <summary>Runs one command line; returns false once the host has quit.</summary>
		public bool Execute(string commandLine)
		{
			string[] a = (commandLine ?? "").Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (a.Length == 0 || a[0].StartsWith("#"))
			{
				return !Quit;
			}
			try
			{
				switch (a[0].ToLowerInvariant())
				{
					// Key input comes from these commands rather than a keyboard: press holds the
					// key through exactly one frame and then lets it go.
					case "press":
						{
							Keys k = ParseKeys(a[1]);
							KeyDown(k);
							Tick();
							KeyUp(k);
							break;
						}
					case "hold":
						KeyDown(ParseKeys(a[1]));
						break;
					case "release":
						KeyUp(ParseKeys(a[1]));
						break;
					case "control":
						{
							GTA.Control c = ParseControl(a[1]);
							string mode = a.Length > 2 ? a[2].ToLowerInvariant() : "";
							if (mode == "hold") StubHost.SetControl(c, true);
							else if (mode == "release") StubHost.SetControl(c, false);
							else
							{
								StubHost.PressControl(c);
								if ((int)c == 23) Say("in " + (StubHost.EnterOrLeaveVehicle(Game.Player.Character)?.ToString() ?? "no vehicle"));
								Tick();
							}
							break;
						}
					case "tick":
						{
							int n = a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1;
							for (int i = 0; i < n; i++) Tick();
							break;
						}
					case "wait":
						{
							int end = Game.GameTime + int.Parse(a[1], CultureInfo.InvariantCulture);
							while (Game.GameTime < end) Tick();
							break;
						}
					case "ped":
						{
							Model m = new Model(a.Length > 1 ? a[1] : "a_m_y_downtown_01");
							Ped p = World.CreatePed(m, InFront(a.Length > 2 ? F(a[2]) : 5f), Game.Player.Character.Heading + 180f);
							Say(p == null ? "no ped created" : "ped #" + p.Handle + " " + m + " at " + p.Position);
							break;
						}
					case "vehicle":
						{
							Model m = new Model(a.Length > 1 ? a[1] : "sultan");
							Vehicle v = World.CreateVehicle(m, InFront(a.Length > 2 ? F(a[2]) : 6f), Game.Player.Character.Heading);
							// Ped models seated at the wheel and beside it ("-" for none).
							for (int i = 3; v != null && i < System.Math.Min(a.Length, 5); i++)
								if (a[i] != "-") v.CreatePedOnSeat(i == 3 ? VehicleSeat.Driver : VehicleSeat.Passenger, new Model(a[i]));
							Say(v == null ? "no vehicle created" : "vehicle #" + v.Handle + " " + m + " at " + v.Position);
							break;
						}
					case "kill":
						{
							// The player kills the nearest living ped with the weapon in hand, or first draws the one named.
							Ped p = NearestPed();
							if (a.Length > 1) Game.Player.Character.Weapons.Give((WeaponHash)Enum.Parse(typeof(WeaponHash), a[1], true), 100, true, true);
							if (p != null) StubHost.Damage(p, Game.Player.Character, p.Health + 100);
							Say(p == null ? "nobody to kill" : "killed ped #" + p.Handle + " " + p.Model);
							break;
						}
					case "hit":
						{
							// The player's vehicle and the nearest other vehicle (within 20 m) collide, each damaged by the other.
							Vehicle mine = Game.Player.Character.CurrentVehicle;
							Vehicle other = mine == null ? null : World.GetNearbyVehicles(mine.Position, 20f).Where(x => x != mine)
								.OrderBy(x => x.Position.DistanceTo(mine.Position)).FirstOrDefault();
							if (other != null)
							{
								StubHost.Damage(mine, other, 100);
								StubHost.Damage(other, mine, 100);
							}
							Say(other == null ? "nothing to hit" : "vehicle #" + mine.Handle + " hit vehicle #" + other.Handle + " " + other.Model);
							break;
						}
					case "hurt":
						{
							// The nearest living ped hurts the player (with nobody near, the player just loses the health); at 0 the player dies.
							Ped me = Game.Player.Character, p = NearestPed();
							int n = int.Parse(a[1], CultureInfo.InvariantCulture);
							if (p != null) StubHost.Damage(me, p, n); else me.Health -= n;
							Say("player health " + me.Health + (p == null ? "" : ", hurt by ped #" + p.Handle) + (me.IsDead ? ": dead" : ""));
							break;
						}
					case "move":
						Game.Player.Character.Position = new Vector3(F(a[1]), F(a[2]), F(a[3]));
						Say("player at " + Game.Player.Character.Position);
						break;
					case "where":
						Say("player at " + Game.Player.Character.Position + " heading " + Game.Player.Character.Heading + ", game time " + Game.GameTime);
						break;
					case "wanted":
						Game.Player.WantedLevel = int.Parse(a[1], CultureInfo.InvariantCulture);
						Say("wanted level " + Game.Player.WantedLevel);
						break;
					case "type":
						StubHost.Typed.Enqueue(commandLine.Trim().Substring(4).Trim());
						Say("typed ahead: " + StubHost.Typed.Peek());
						break;
					case "speed":
						{
							Vehicle v = Game.Player.Character.CurrentVehicle;
							if (v != null) StubHost.Drive(v, F(a[1]));
							Say(v == null ? "not in a vehicle" : "vehicle #" + v.Handle + " at " + F(a[1]) + " m/s");
							break;
						}
					case "money":
						Game.Player.Money = int.Parse(a[1], CultureInfo.InvariantCulture);
						Say("money " + Game.Player.Money);
						break;
					case "screen":
						Say("screen (" + StubHost.LastFrameText.Count + " texts):");
						foreach (string t in StubHost.LastFrameText) StubHost.Log("  | " + t.Replace("\n", "\n  | "));
						break;
					case "help":
						StubHost.Log(Help);
						break;
					case "quit":
					case "exit":
						Abort();
						break;
					default:
						Say("unknown command: " + a[0] + " (try help)");
						break;
				}
			}
			catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is OverflowException)
			{
				Say("bad command '" + commandLine.Trim() + "': " + e.Message);
			}
			return !Quit;
		}

		/// <summary>Stops all scripts (Aborted), as the game does on exit.</summary>
		public void Abort()
		{
			if (Quit)
			{
				return;
			}
			Quit = true;
			ForEachScript(StubHost.RaiseAborted, "Aborted");
			Say("quit");
		}
	}
}
