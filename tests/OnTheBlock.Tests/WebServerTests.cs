/*
 * Runs the mod in a child ScriptHost process from a temporary scripts folder with the web phone
 * switched on, and checks its HTTP routes. The fixture copies the needed assemblies and data files
 * and writes an ini carrying the overlay flag and a free port before it starts the host. Tests
 * drive the host with Send and poll with WaitFor because the process ticks on its own. Dispose
 * asks the host to quit and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace OnTheBlock.Tests
{
    // The web phone server as the game starts it: ScriptHost.exe loads the mod from a scripts folder
    // whose OnTheBlock.ini has USE_WEB_OVERLAY_FOR_PHONE=true, LSL starts OtbWebServer, and the tests
    // talk HTTP to it. A child process keeps the mod's static state apart from the other tests.
    public sealed class WebHostFixture : IDisposable
    {
        /// <summary>
        /// A loopback port found free by the probe below and written into the copied ini as
        /// WEB_OVERLAY_PORT.
        /// </summary>
        public readonly int Port;
        private readonly Process _host;
        private readonly string _root;

        public WebHostFixture()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // A unique folder per fixture keeps parallel or repeated runs from sharing files;
            // Dispose deletes it.
            _root = Path.Combine(Path.GetTempPath(), "otb-web-" + Guid.NewGuid().ToString("N"));
            string scripts = Path.Combine(_root, "scripts");
            Directory.CreateDirectory(scripts);
            // Copies only OnTheBlock.dll, NativeUI.dll, System.Speech.dll and any NAudio assembly,
            // not the test assemblies.
            foreach (string f in Directory.GetFiles(bin, "*.dll").Where(f => new[] { "OnTheBlock.dll", "NativeUI.dll", "System.Speech.dll" }
                .Contains(Path.GetFileName(f)) || Path.GetFileName(f).StartsWith("NAudio")))
                File.Copy(f, Path.Combine(scripts, Path.GetFileName(f)));
            foreach (string f in Directory.GetFiles(Path.Combine(bin, "OnTheBlock"), "*", SearchOption.AllDirectories))
            {
                // Cutting the bin prefix keeps the OnTheBlock/ subfolder layout under scripts.
                // TrimEnd lets bin end with or without a separator, and +1 skips the separator
                // itself.
                string to = Path.Combine(scripts, f.Substring(bin.TrimEnd('/', '\\').Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Only the two overlay lines are rewritten and every other setting is kept. A key
            // missing from the source ini is not added.
            string[] ini = File.ReadAllLines(Path.Combine(bin, "OnTheBlock.ini")).Select(l =>
                l.StartsWith("USE_WEB_OVERLAY_FOR_PHONE=") ? "USE_WEB_OVERLAY_FOR_PHONE=true" :
                l.StartsWith("WEB_OVERLAY_PORT=") ? "WEB_OVERLAY_PORT=" + Port : l).ToArray();
            File.WriteAllLines(Path.Combine(scripts, "OnTheBlock.ini"), ini);

            string exe = Path.Combine(bin, "ScriptHost.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the executable runs through mono with its path as the first argument; the
            // quoted scripts folder is always the last argument.
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "\"" + scripts + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all lets Mono resolve Windows-style paths and case differences in the
            // mod's file access.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            _host = Process.Start(psi);
            // Output and errors are read and dropped so the redirected pipes never fill and stall
            // the host.
            _host.OutputDataReceived += (s, e) => { };
            _host.ErrorDataReceived += (s, e) => { };
            _host.BeginOutputReadLine();
            _host.BeginErrorReadLine();
        }

        public void Send(string commands)
        {
            // Each call writes one line, so embedded newlines send several host commands; Flush
            // makes the host see them at once.
            _host.StandardInput.WriteLine(commands);
            _host.StandardInput.Flush();
        }

        public string Get(string path) => new WebClient().DownloadString("http://127.0.0.1:" + Port + path);

        public string Post(string path, string body) => new WebClient().UploadString("http://127.0.0.1:" + Port + path, "POST", body);

        /// <summary>Polls the route until the answer contains the text (the host runs on its own).</summary>
        public string WaitFor(string path, string text)
        {
            string last = "";
            // Up to 150 tries 200 ms apart, about 30 seconds. Connection errors while the server
            // is still starting are swallowed, and the last answer is returned even without a
            // match so the caller's assertion shows it.
            for (int i = 0; i < 150; i++)
            {
                try { last = Get(path); if (last.Contains(text)) return last; } catch (WebException) { }
                Thread.Sleep(200);
            }
            return last;
        }

        public void Dispose()
        {
            // Quit and a closed stdin should end the host; after 5 seconds it is killed. Errors
            // are ignored so teardown cannot fail the run.
            try { Send("quit"); _host.StandardInput.Close(); if (!_host.WaitForExit(5000)) _host.Kill(); } catch { }
            try { Directory.Delete(_root, true); } catch { }
        }
    }

    public class WebServerTests : IClassFixture<WebHostFixture>
    {
        private readonly WebHostFixture _web;

        public WebServerTests(WebHostFixture web) { _web = web; }

        [Fact]
        public void State_ShowsThePlayersMoneyAndName()
        {
            // (A wanted level set from the host is cleared by the police code within a moment unless
            // a witness reported a crime, so the test reads money, which stays.)
            _web.Send("money 4321\ntick 20");

            // The money only shows once the host has run the command and ticked, so the route is
            // polled.
            string state = _web.WaitFor("/api/state", "\"money\":4321");

            Assert.Contains("\"money\":4321", state);
            Assert.Contains("\"playerName\":\"@", state);
        }

        [Fact]
        public void Reply_IsStoredAsPlayerMessageInTheThread()
        {
            // Waiting for playerName ensures the server is up before the POST, which has no retry.
            _web.WaitFor("/api/state", "playerName");

            // The fingerprint in the path names the thread; the reply must come back stored as a
            // player message and the thread must appear in the DM list.
            string ok = _web.Post("/api/dms/web_test_fp/reply", "{\"text\":\"on my way\"}");

            Assert.Equal("{\"ok\":true}", ok);
            Assert.Contains("\"text\":\"on my way\",\"fromPlayer\":true", _web.Get("/api/dms/web_test_fp"));
            Assert.Contains("\"fingerprint\":\"web_test_fp\"", _web.Get("/api/dms"));
        }
    }
}
