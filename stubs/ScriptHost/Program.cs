// Stand-in for the game's script host: console entry point (mono ScriptHost.exe [scriptsDir]).
using System;
using System.IO;

namespace ScriptHost
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string dir = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts");
			dir = Path.GetFullPath(dir);
			// The game runs with its own folder (the one holding scripts/) as working directory.
			string gameDir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
			if (!string.IsNullOrEmpty(gameDir) && Directory.Exists(gameDir))
			{
				Directory.SetCurrentDirectory(gameDir);
			}
			Host host = new Host();
			host.Load(dir);
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				if (!host.Execute(line))
				{
					return 0;
				}
			}
			host.Abort();
			return 0;
		}
	}
}
