// Test helper: starts the mod the way the example script host does, from the test's output folder
// (OnTheBlock.dll, OnTheBlock.ini and the OnTheBlock/ data folder), on a fresh stand-in world.
using System.IO;
using System.Linq;
using GTA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnTheBlock.Tests
{
    internal static class ModHost
    {
        public static string Dir => Path.GetDirectoryName(typeof(RaldaLia.LSL).Assembly.Location);

        public static ScriptHost.Host Start(bool freshSave = true)
        {
            StubHost.Reset();
            if (freshSave) File.Delete(Path.Combine(Dir, "RaldaLiaSave.xml"));
            var host = new ScriptHost.Host();
            host.Load(Dir);
            return host;
        }

        public static void Run(this ScriptHost.Host host, params string[] commands)
        {
            foreach (string c in commands) host.Execute(c);
        }

        public static bool Logged(string text) => StubHost.LogLines.Any(l => l.Contains(text));

        // The premium notice is throttled per feature for 5 minutes: it is made last shown 5 minutes ago,
        // whatever the machine's uptime (Environment.TickCount).
        public static void ForgetUpsells() =>
            ((System.Collections.IDictionary)typeof(RaldaLia.OtbEdition).GetField("_lastUpsellAtMs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .GetValue(null))["Live AI Dialog"] = System.Environment.TickCount - 300000;
    }
}
