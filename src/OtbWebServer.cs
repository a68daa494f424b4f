/*
 * Runs a loopback HTTP server inside the game script that serves the phone overlay's static files,
 * photos and a small JSON API, and opens or closes the overlay window. Start tries a raw
 * TcpListener first and an HttpListener second; each has its own background accept thread that
 * hands requests to pool tasks, and both share one 8-slot semaphore that caps concurrent requests.
 * Both request paths reject /api/ calls whose Host or Origin isn't this loopback port, then route
 * photos, API calls and static files the same way. Game values reach the handlers only through a
 * lock-guarded cache that RefreshStateCache fills on the main thread and BuildStateJson copies
 * out. The per-tick methods (Left-arrow poll, health check) run on the main thread, and the health
 * check restarts the server through Stop and Start when the port stops answering.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// OnTheBlock Web Overlay Server.
    ///
    /// Architecture:
    ///
    /// 1. At boot: start a listener on http://127.0.0.1:PORT/ (plain TCP first,
    ///    HttpListener as a fallback).
    /// 2. Background thread: accepts requests and dispatches each to a handler
    ///    that reads a thread-safe state cache (populated on the main thread by
    ///    RefreshStateCache). The HTTP handlers never read from the GTA native
    ///    API directly — those calls aren't thread safe.
    /// 3. The Left-arrow poll toggles the overlay flag; OpenOverlay launches or
    ///    closes a browser --app= window.
    /// 4. Static files (HTML/CSS/JS) come from the web root folder next to
    ///    OnTheBlock.ini.
    ///
    /// Exceptions are caught and logged to the crash trail.
    /// </summary>
    internal static class OtbWebServer
    {
        /// <summary>
        /// Start returns immediately while this is false, and so does every health-check restart,
        /// so clearing it keeps the server down.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Read each time it is used, by the listeners at bind time, by the health probe and by
        /// IsLocalAuthority, so all of them follow the current value.
        /// </summary>
        public static int Port    = 39871;
        public static string Prefix => "http://127.0.0.1:" + Port + "/";

        /// <summary>
        /// True while the phone overlay should be visible. Exposed to the web page
        /// through the /api/overlay/* routes.
        /// </summary>
        public static bool OverlayVisible = false;

        /// <summary>
        /// Toggle the overlay in response to the in-game back arrow key.
        /// Logs the action so we can see in the crash trail whether the
        /// back-arrow actually fired.
        /// </summary>
        public static void ToggleOverlayInGame()
        {
            OverlayVisible = !OverlayVisible;
            try { OtbCrashTrail.Log("WebServer.overlayToggle", "visible=" + OverlayVisible); } catch { }
            try { OtbConvoLog.Log("WebServer.overlayToggle", "visible=" + OverlayVisible); } catch { }
            try
            {
                // The "~b~" and "~s~" markers are in-game notification colour codes, not text
                // shown to the player.
                UI.Notify(OverlayVisible
                    ? "~b~OnTheBlock OS~s~ — opening overlay"
                    : "~b~OnTheBlock OS~s~ — closed");
            }
            catch { /* UI calls can fail mid-cutscene; ignore */ }
        }

        // Edge-detection state for the Left-arrow poll.
        private static bool _leftWasPressed = false;

        /// <summary>
        /// Poll the Left arrow key in-game. Detects a rising edge (just pressed)
        /// and toggles the overlay. While `OtbVisualPolish.AnyMenuOpen()` reports
        /// an open in-game menu, the key is left to that menu and no toggle happens.
        ///
        /// Limitations: GTA.Game.IsKeyPressed only sees keys when the GTA V
        /// window is the foreground window. When OnTheBlock OS is opened as a
        /// separate browser --app= window, GTA V loses focus and this poll can't
        /// see Left arrow until the player clicks back on the GTA V window.
        /// </summary>
        public static void TickLeftArrowPoll()
        {
            try
            {
                bool nowPressed = false;
                // Any failure leaves nowPressed false, which the edge logic below treats as a
                // released key.
                try { nowPressed = GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Left); }
                catch { /* IsKeyPressed may not be supported on every build */ }

                bool menuOpen = false;
                try { menuOpen = OtbVisualPolish.AnyMenuOpen(); } catch { }

                // The previous-state field is still updated while a menu is open, so a key held
                // while the menu closes is not seen as a fresh press afterwards.
                if (menuOpen) { _leftWasPressed = nowPressed; return; }

                // Rising edge only: previous false and now true toggles once; holding the key over
                // many ticks gives true/true and does nothing until it is released and pressed
                // again.
                if (nowPressed && !_leftWasPressed)
                {
                    try { OtbConvoLog.Log("LEFT.polled", "rising edge detected"); } catch { }
                    ToggleOverlayInGame();
                }
                _leftWasPressed = nowPressed;
            }
            catch { /* never crash the tick */ }
        }

        /// <summary>
        /// Periodic port-health check. Lightweight TcpClient connect with a 500ms
        /// timeout; if the port doesn't answer, the server is stopped and started
        /// again.
        /// </summary>
        private static int _lastHealthCheckAtMs = 0;
        /// <summary>
        /// Ten seconds between probes; each probe can block the calling tick for up to 500 ms.
        /// </summary>
        private const int HEALTH_CHECK_INTERVAL_MS = 10000;   // 10 seconds
        public static void TickHealthCheck()
        {
            try
            {
                // Milliseconds since system start, so only differences between two readings mean
                // anything.
                int now = Environment.TickCount;
                // Zero means no check has run yet, so the first call always probes. Example: last
                // check at 5000, now 12000 gives 7000 < 10000 and returns; at 15000 the gap is
                // 10000 and the probe runs.
                if (_lastHealthCheckAtMs != 0 && now - _lastHealthCheckAtMs < HEALTH_CHECK_INTERVAL_MS) return;
                _lastHealthCheckAtMs = now;

                bool portHealthy = false;
                try
                {
                    using (var probe = new System.Net.Sockets.TcpClient())
                    {
                        // The probe opens a real connection to our own listener, which the accept
                        // loop handles like any request; the using block closes it as soon as the
                        // check ends.
                        var ar = probe.BeginConnect(IPAddress.Loopback, Port, null, null);
                        // If the connect does not complete within 500 ms the port is treated as
                        // unresponsive.
                        if (ar.AsyncWaitHandle.WaitOne(500))
                        {
                            // EndConnect throws when the connection was refused, so reaching
                            // portHealthy = true means the handshake finished.
                            try { probe.EndConnect(ar); portHealthy = true; }
                            catch { /* connection refused */ }
                        }
                    }
                }
                catch { }

                // An unhealthy port triggers a full restart, which includes the web-root and asset
                // check inside Start.
                if (!portHealthy)
                {
                    try { OtbConvoLog.Log("WebServer.healthCheck",
                        "port " + Port + " not responsive — restarting server"); } catch { }
                    // Stop already clears _running; the reset of the mode string below is needed
                    // because Start returns early while _running is true.
                    Stop();
                    _running = false;
                    _serverMode = "none";
                    Start();
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WebServer.healthCheck.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Try to launch the native overlay app (OnTheBlock.Overlay.exe) placed
        /// alongside OnTheBlock.ini. If it isn't there, or is already running,
        /// this only logs and returns.
        /// </summary>
        public static void EnsureOverlayProcessLaunched()
        {
            try
            {
                // Fallback directory if the ini path can't be resolved; it is relative, so it then
                // depends on the process working directory.
                string scriptsDir = "scripts";
                try { scriptsDir = System.IO.Path.GetDirectoryName(LSL.ResolveIniPath()) ?? scriptsDir; }
                catch { /* keep default */ }

                // The helper executable is expected in the same folder as the ini file.
                string overlayExe = System.IO.Path.Combine(scriptsDir, "OnTheBlock.Overlay.exe");
                if (!System.IO.File.Exists(overlayExe))
                {
                    try { OtbCrashTrail.Log("WebServer.overlayMissing",
                        "OnTheBlock.Overlay.exe not found at " + overlayExe); } catch { }
                    return;   // nothing to launch
                }

                // Check if already running
                try
                {
                    // The name is matched without the ".exe" suffix; any running instance, even
                    // from another folder, counts and stops a second launch.
                    var running = Process.GetProcessesByName("OnTheBlock.Overlay");
                    if (running != null && running.Length > 0)
                    {
                        try { OtbCrashTrail.Log("WebServer.overlayAlreadyRunning",
                            "found " + running.Length + " process(es)"); } catch { }
                        return;   // already up — don't stack overlays
                    }
                }
                catch { }

                // Exceptions from the launch fall to the outer catch and are only logged.
                Process.Start(overlayExe);
                try { OtbCrashTrail.Log("WebServer.overlayLaunched", overlayExe); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WebServer.launchOverlay.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Open the OnTheBlock OS window. Calling this again while the window
        /// is open closes it, so the player can pop in/out without closing the
        /// browser window manually.
        ///
        /// The overlay is Edge (or Chrome) in --app= mode, a chromeless window
        /// without address bar or tabs. Without either browser the URL opens in
        /// the default browser.
        /// </summary>
        private static Process _overlayProc = null;
        public static void OpenOverlay()
        {
            try
            {
                // Toggle: if the overlay is already open, close it. If it's
                // closed, fall through and re-open.
                try
                {
                    // A stored process that has already exited falls through and opens a new
                    // window; HasExited can throw for some process handles, which the surrounding
                    // catch also turns into a reopen.
                    if (_overlayProc != null && !_overlayProc.HasExited)
                    {
                        // Polite close first, then Kill, each in its own try so that a failure of
                        // one still lets the other run and the field is cleared.
                        try { _overlayProc.CloseMainWindow(); } catch { /* ignore; we'll Kill below */ }
                        try { _overlayProc.Kill(); } catch { /* take it down */ }
                        _overlayProc = null;
                        try { UI.Notify("~b~OnTheBlock OS~s~ closed"); } catch { }
                        return;
                    }
                }
                catch { /* process may have died; fall through to re-open */ }

                // The window points at the server root, which the static handler maps to
                // index.html.
                string url = Prefix;
                // Edge --app= chromeless, sized like a phone (420 wide × 900 tall).
                string edgeArgs = "--app=" + url
                                + " --window-size=420,900"
                                + " --window-position=80,60";

                // Paths are tried in order and the first existing executable wins; nothing checks
                // that the server is running before launching.
                string[] edgePaths = new[]
                {
                    @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                    @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                };
                // The loop returns on the first hit, so only one window is started per call.
                foreach (string p in edgePaths)
                {
                    if (System.IO.File.Exists(p))
                    {
                        _overlayProc = System.Diagnostics.Process.Start(p, edgeArgs);
                        try { UI.Notify("~b~OnTheBlock OS~s~ opened (Edge app-mode)"); } catch { }
                        return;
                    }
                }

                // Fallback: Chrome --app=
                string[] chromePaths = new[]
                {
                    @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                    @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                };
                foreach (string p in chromePaths)
                {
                    if (System.IO.File.Exists(p))
                    {
                        // The same argument string built above is passed to this browser, giving
                        // it the same app mode, size and position.
                        _overlayProc = System.Diagnostics.Process.Start(p, edgeArgs);
                        try { UI.Notify("~b~OnTheBlock OS~s~ opened (Chrome app-mode)"); } catch { }
                        return;
                    }
                }

                // Last resort: plain URL via shell-execute, which opens in the
                // user's default browser as a regular tab.
                _overlayProc = System.Diagnostics.Process.Start(url);
                // Process.Start on a URL can return null when no new process is created; the field
                // is then null, so the next call opens again instead of closing.
                try { UI.Notify("~o~OnTheBlock OS~s~ opened in default browser (install Edge for app-mode chromeless window)"); } catch { }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in-game; _overlayProc keeps whatever value it had
                // before the failing step.
                try { OtbCrashTrail.Log("WebServer.openOverlay.ex", ex.Message); } catch { }
                try { UI.Notify("~r~OnTheBlock OS failed to open:~s~ " + ex.Message); } catch { }
            }
        }

        // -------- Lifecycle --------

        private static HttpListener _listener = null;
        /// <summary>
        /// Accept thread for the HttpListener path; it is not joined on Stop and exits on its own
        /// once _running is false.
        /// </summary>
        private static Thread       _listenerThread = null;
        // Plain-TCP listener, tried first: it only needs the loopback adapter
        // and no URL ACL. We hand-roll a minimal HTTP/1.1 reader/writer that
        // answers with CORS headers so the overlay window's fetch calls work.
        private static System.Net.Sockets.TcpListener _tcpListener = null;
        /// <summary>
        /// Accept thread for the TCP path; only one of the two listeners is started per Start call.
        /// </summary>
        private static Thread _tcpListenerThread = null;
        /// <summary>
        /// 32 KiB cap on the request line plus headers in the TCP reader; reading past 32768 bytes
        /// aborts the request.
        /// </summary>
        private const int MAX_HEADER_BYTES = 32 * 1024;
        /// <summary>
        /// 1 MiB (1,048,576 bytes) cap on request bodies in both request paths.
        /// </summary>
        private const int MAX_BODY_BYTES = 1024 * 1024;
        /// <summary>
        /// Volatile because the accept threads read it in their loop condition while the main
        /// thread sets it in Start and Stop.
        /// </summary>
        private static volatile bool _running = false;
        /// <summary>
        /// Set by Start before binding and read by ResolveStaticPath on worker threads; an empty
        /// value makes static lookups fail and answer 404.
        /// </summary>
        private static string _webRoot = "";
        /// <summary>
        /// Static, so the missing-assets toast appears at most once per script session even though
        /// the health check keeps calling Start.
        /// </summary>
        private static bool _assetsMissingToasted = false;
        /// <summary>
        /// One of "none", "TcpListener" or "HttpListener"; here it only feeds the start log lines.
        /// </summary>
        private static string _serverMode = "none";
        // Caps the number of requests handled at the same time.
        private static readonly System.Threading.SemaphoreSlim _tcpClientSlots = new System.Threading.SemaphoreSlim(8, 8);

        /// <summary>
        /// Resolve the absolute path to `scripts/` (where OnTheBlock.ini lives)
        /// then point at the OnTheBlock/web/ subfolder. Falls back to
        /// "scripts\OnTheBlock\web" if the ini path can't resolve.
        /// </summary>
        public static string WebRoot
        {
            get
            {
                try
                {
                    // Resolved lazily on first read; Start overwrites the field with a fresh
                    // resolution anyway.
                    if (string.IsNullOrEmpty(_webRoot)) _webRoot = ResolveWebRoot();
                    return _webRoot ?? "";
                }
                catch { return _webRoot ?? ""; }
            }
        }

        /// <summary>
        /// All three of index.html, app.css and app.js must exist in the web root; a missing one,
        /// an empty root or an exception gives false.
        /// </summary>
        public static bool HasRequiredWebAssets()
        {
            try
            {
                string root = WebRoot;
                if (string.IsNullOrEmpty(root)) return false;
                return System.IO.File.Exists(System.IO.Path.Combine(root, "index.html")) &&
                       System.IO.File.Exists(System.IO.Path.Combine(root, "app.css")) &&
                       System.IO.File.Exists(System.IO.Path.Combine(root, "app.js"));
            }
            catch { return false; }
        }

        private static string ResolveWebRoot()
        {
            string scriptsDir = "scripts";
            // GetDirectoryName of the ini path gives the folder holding it; on null or an
            // exception the relative "scripts" default is used.
            try { scriptsDir = System.IO.Path.GetDirectoryName(LSL.ResolveIniPath()) ?? scriptsDir; }
            catch { /* keep default */ }
            // We ship the HTML directly in scripts/OnTheBlock/web/, so that's
            // the canonical location — no copy step, no fallback gymnastics.
            return System.IO.Path.Combine(scriptsDir, "OnTheBlock", "web");
        }

        public static void Start()
        {
            // Guarding on _running makes repeated calls no-ops while a listener is up, which the
            // health check relies on when the port still answers.
            if (!Enabled || _running) return;
            try
            {
                // Resolve web root FIRST so the asset check runs against the
                // exact same path the server would serve from.
                try
                {
                    // Assigned before the asset check because HasRequiredWebAssets goes through
                    // WebRoot, which would otherwise keep a previously cached path.
                    _webRoot = ResolveWebRoot();
                    if (!HasRequiredWebAssets())
                    {
                        // No phone assets: stop here and tell the player once,
                        // instead of serving an empty overlay.
                        try { OtbCrashTrail.Log("WebServer.assetsMissing", _webRoot); } catch { }
                        if (!_assetsMissingToasted)
                        {
                            _assetsMissingToasted = true;
                            try
                            {
                                OtbToast.Show(OtbToast.Severity.System,
                                    "OnTheBlock OS not loaded",
                                    "phone assets aren't where they should be. check that " +
                                    "scripts\\OnTheBlock\\web\\ has index.html, app.css, app.js. " +
                                    "drop the mod's web folder back in if it's missing.",
                                    "tap", 6500);
                            }
                            catch { }
                        }
                        // Returning here leaves _running false, so every later health check fails
                        // its probe and calls Start again, re-checking the assets each time.
                        return;
                    }
                } catch { }

                // Try the plain TcpListener first — it just needs the loopback
                // adapter and no admin rights. If that fails, fall back to
                // HttpListener.
                bool started = TryStartTcpFallback();
                // The HttpListener path is only tried when the TCP bind threw, for example because
                // the port is already taken.
                if (!started)
                {
                    try { OtbConvoLog.Log("WebServer.tcpFailed",
                        "TCP bind failed; trying HttpListener as last resort"); } catch { }
                    started = TryStartHttpListener();
                }

                if (started)
                {
                    // Both Try methods already set _running; setting it here again keeps it true
                    // on this path regardless of which one started.
                    _running = true;
                    try { OtbCrashTrail.Log("WebServer.start",
                        "listening on " + Prefix + " (mode=" + _serverMode + ")" +
                        " webRoot=" + _webRoot); } catch { }
                    try { OtbConvoLog.Log("WebServer.start",
                        "OK on " + Prefix + " mode=" + _serverMode); } catch { }
                }
                else
                {
                    try { OtbCrashTrail.Log("WebServer.start.fail",
                        "both HttpListener and TcpListener failed on port " + Port); } catch { }
                    try { OtbConvoLog.Log("WebServer.start.fail",
                        "could not bind port " + Port + " — overlay will never reach the mod"); } catch { }
                    try
                    {
                        UI.Notify("~r~OnTheBlock web server FAILED~s~ — overlay won't work. "
                                  + "Try a different WEB_OVERLAY_PORT in OnTheBlock.ini.");
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WebServer.start.ex", ex.Message); } catch { }
                try { OtbConvoLog.Log("WebServer.start.ex", ex.GetType().Name + ": " + ex.Message); } catch { }
                // Surface the failure loudly in-game so the user stops thinking
                // the script just does nothing silently.
                try
                {
                    UI.Notify("~r~OnTheBlock web overlay START EXCEPTION:~s~ " + ex.Message);
                }
                catch { }
                _running = false;
            }
        }

        /// <summary>
        /// Returns true only when the listener started and its thread launched; on any exception it
        /// closes the listener and clears _running.
        /// </summary>
        private static bool TryStartHttpListener()
        {
            try
            {
                _listener = new HttpListener();
                // The prefix must end with "/" for HttpListener, which Prefix guarantees.
                _listener.Prefixes.Add(Prefix);
                _listener.Start();
                // Must be true before the thread starts, or the thread's loop condition fails
                // immediately and it exits.
                _running = true;
                // Background thread, so it does not keep the game process alive on exit.
                _listenerThread = new Thread(ListenerLoop) { IsBackground = true, Name = "OtbWebServer-HL" };
                _listenerThread.Start();
                _serverMode = "HttpListener";
                return true;
            }
            catch (Exception ex)
            {
                try { OtbConvoLog.Log("WebServer.HttpListener.fail", ex.GetType().Name + ": " + ex.Message); } catch { }
                try { _listener?.Close(); } catch { }
                _listener = null;
                _running = false;
                return false;
            }
        }

        /// <summary>
        /// Binds only the loopback address on Port; a port already in use makes Start throw and
        /// this method return false.
        /// </summary>
        private static bool TryStartTcpFallback()
        {
            try
            {
                _tcpListener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, Port);
                _tcpListener.Start();
                // Set before the thread starts for the same reason as in the HttpListener path:
                // the loop checks it first.
                _running = true;
                _tcpListenerThread = new Thread(TcpListenerLoop) { IsBackground = true, Name = "OtbWebServer-TCP" };
                _tcpListenerThread.Start();
                _serverMode = "TcpListener";
                return true;
            }
            catch (Exception ex)
            {
                try { OtbConvoLog.Log("WebServer.TcpListener.fail", ex.GetType().Name + ": " + ex.Message); } catch { }
                try { _tcpListener?.Stop(); } catch { }
                _tcpListener = null;
                _running = false;
                return false;
            }
        }

        /// <summary>
        /// Runs on the dedicated background thread; each accepted client is handed to a pool task
        /// so a slow request doesn't block further accepts.
        /// </summary>
        private static void TcpListenerLoop()
        {
            // Stop nulls the listener and clears _running, so the loop ends after the pending
            // accept fails.
            while (_running && _tcpListener != null)
            {
                System.Net.Sockets.TcpClient client = null;
                try
                {
                    client = _tcpListener.AcceptTcpClient();
                }
                catch
                {
                    // Stopping the listener makes the blocked accept throw; with _running false
                    // the thread exits, otherwise the error is treated as transient and accepting
                    // continues.
                    if (!_running) return;
                    continue;
                }
                // Non-blocking slot grab: with all 8 slots taken the client is closed at once
                // without any HTTP response.
                if (!_tcpClientSlots.Wait(0))
                {
                    try { client.Close(); } catch { }
                    continue;
                }
                // The task owns both the client and the slot; the finally block returns both even
                // when handling throws.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        try { HandleTcpClient(client); }
                        catch (Exception ex)
                        {
                            try { OtbCrashTrail.Log("WebServer.tcp.handle.ex", ex.Message); } catch { }
                        }
                    }
                    finally
                    {
                        try { client?.Close(); } catch { }
                        try { _tcpClientSlots.Release(); } catch { }
                    }
                });
            }
        }

        /// <summary>
        /// Reads one request from the stream, picks a response by path, writes it with Connection:
        /// close and returns; the caller closes the socket.
        /// </summary>
        private static void HandleTcpClient(System.Net.Sockets.TcpClient client)
        {
            // A client that sends nothing for 3 seconds makes the read throw an IOException, which
            // the calling task logs.
            client.ReceiveTimeout = 3000;
            client.SendTimeout = 3000;
            using (var stream = client.GetStream())
            {
                string firstLine = "";
                int contentLength = 0;
                string hostHeader = "";
                string originHeader = "";

                // Read the header block byte by byte up to the blank line, so
                // the body stays in the stream for the read below.
                var headerBytes = new System.IO.MemoryStream();
                // ReadByte returns -1 when the peer closes, which ends the loop with whatever
                // header bytes arrived.
                int b;
                int newlines = 0;
                // Byte-at-a-time reads stop exactly at the end of the header block so no body
                // bytes are consumed by this loop.
                while ((b = stream.ReadByte()) >= 0)
                {
                    headerBytes.WriteByte((byte)b);
                    // Checked after each write, so the request fails on the 32769th header byte.
                    if (headerBytes.Length > MAX_HEADER_BYTES)
                        throw new InvalidDataException("Request headers too large.");
                    // Counts line feeds in a row, ignoring carriage returns: "\r\n\r\n" gives 1
                    // then 2 and stops; any other byte, such as the "H" of the next header line,
                    // resets the count to zero.
                    if (b == '\n')
                    {
                        newlines++;
                        if (newlines >= 2) break;
                    }
                    else if (b != '\r')
                    {
                        newlines = 0;
                    }
                }

                // Headers are decoded as ASCII; non-ASCII bytes become '?', so header values are
                // matched only on their ASCII content.
                string request = Encoding.ASCII.GetString(headerBytes.ToArray());
                // Split on '\n' only, so each line except possibly the last still ends with '\r',
                // which the Trim calls below strip.
                string[] lines = request.Split(new[] { '\n' });
                if (lines.Length > 0) firstLine = lines[0].TrimEnd('\r');

                // Locate Content-Length.
                foreach (string ln in lines)
                {
                    if (ln.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        // TryParse sets contentLength to 0 on bad input, so "Content-Length: abc"
                        // means no body is read; with repeated headers the last one wins.
                        int.TryParse(ln.Substring("Content-Length:".Length).Trim(), out contentLength);
                    }
                    else if (ln.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                    {
                        hostHeader = ln.Substring("Host:".Length).Trim();
                    }
                    else if (ln.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                    {
                        originHeader = ln.Substring("Origin:".Length).Trim();
                    }
                }
                // A negative or over-1 MiB declared length aborts before any buffer is allocated.
                if (contentLength < 0 || contentLength > MAX_BODY_BYTES)
                    throw new InvalidDataException("Request body too large.");

                string bodyStr = "";
                if (contentLength > 0)
                {
                    // The buffer is sized from the declared length, at most 1 MiB after the check
                    // above.
                    byte[] body = new byte[contentLength];
                    int got = 0;
                    while (got < contentLength)
                    {
                        int n = stream.Read(body, got, contentLength - got);
                        // If the client closes early the loop stops, and only the bytes actually
                        // received are decoded.
                        if (n <= 0) break;
                        got += n;
                    }
                    // The body is decoded as UTF-8 whatever the request's declared charset.
                    bodyStr = Encoding.UTF8.GetString(body, 0, got);
                }

                // Example: "POST /api/dms/x/reply HTTP/1.1" splits into method "POST" and path
                // "/api/dms/x/reply"; an empty request line yields method "" and path "/".
                string[] parts = firstLine.Split(new[] { ' ' });
                string method = parts.Length > 0 ? parts[0] : "GET";
                string path = parts.Length > 1 ? parts[1] : "/";

                // Compute response.
                int statusCode = 200;
                // Everything from the first "?" is dropped, so "/app.js?v=2" serves "/app.js".
                string respPath = StripQueryString(path);
                string respContentType;
                byte[] respBytes;
                // Computed once and used both to block foreign /api/ calls and to decide whether
                // to echo the Origin header.
                bool localRequest = IsLocalRequest(hostHeader, originHeader);

                // The local check comes first, so a foreign request to /api/photo/ also gets 403
                // rather than reaching the photo branch.
                if (respPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && !localRequest)
                {
                    respBytes = Encoding.UTF8.GetBytes("403");
                    respContentType = "text/plain";
                    statusCode = 403;
                }
                else if (respPath.StartsWith("/api/photo/", StringComparison.OrdinalIgnoreCase))
                {
                    // Photos are checked before the general /api/ branch because their paths also
                    // start with "/api/".
                    if (TryReadPhotoResponse(respPath, out respBytes, out respContentType))
                    {
                        statusCode = 200;
                    }
                    else
                    {
                        respBytes = Encoding.UTF8.GetBytes("404");
                        respContentType = "text/plain";
                        statusCode = 404;
                    }
                }
                else if (respPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                {
                    // Unknown API routes still come back with status 200 here, carrying an error
                    // JSON body; the HttpListener path answers 404 for them instead.
                    string json = DispatchApi(respPath, method, bodyStr);
                    respBytes = Encoding.UTF8.GetBytes(json);
                    respContentType = "application/json; charset=utf-8";
                }
                else
                {
                    // Static files are served for any method, not only GET.
                    if (respPath == "/" || respPath == "") respPath = "/index.html";
                    // Null means the path resolved outside the web root, for example "/../x", and
                    // it is answered like a missing file.
                    string safePath = ResolveStaticPath(respPath);
                    if (safePath == null)
                    {
                        respBytes = Encoding.UTF8.GetBytes("404");
                        respContentType = "text/plain";
                        statusCode = 404;
                    }
                    else if (System.IO.File.Exists(safePath))
                    {
                        respBytes = System.IO.File.ReadAllBytes(safePath);
                        respContentType = GuessContentType(safePath);
                    }
                    else
                    {
                        respBytes = Encoding.UTF8.GetBytes("404");
                        respContentType = "text/plain";
                        statusCode = 404;
                    }
                }

                // Only 200, 403 and 404 are produced above; the default text is there for any
                // other code.
                string statusText;
                switch (statusCode)
                {
                    case 200: statusText = "OK"; break;
                    case 403: statusText = "Forbidden"; break;
                    case 404: statusText = "Not Found"; break;
                    default:  statusText = "Error"; break;
                }

                // The Origin is echoed only for local requests that sent one, so same-origin page
                // loads without Origin get no CORS header.
                string corsLine = (localRequest && !string.IsNullOrEmpty(originHeader))
                    ? "Access-Control-Allow-Origin: " + originHeader + "\r\n"
                    : "";

                // Content-Length is the byte count of the encoded body, not its character count,
                // which matters for UTF-8 JSON with non-ASCII text.
                string resp = "HTTP/1.1 " + statusCode + " " + statusText + "\r\n" +
                              "Content-Type: " + respContentType + "\r\n" +
                              "Content-Length: " + respBytes.Length + "\r\n" +
                              corsLine +
                              "Connection: close\r\n" +
                              "\r\n";
                byte[] respHeader = Encoding.ASCII.GetBytes(resp);
                stream.Write(respHeader, 0, respHeader.Length);
                stream.Write(respBytes, 0, respBytes.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Route table for the TCP path; it mirrors HandleApiRequest but receives an already read
        /// body and always returns JSON text, with errors reported as an "error" field.
        /// </summary>
        private static string DispatchApi(string path, string method, string body)
        {
            try
            {
                // Methods are compared case-sensitively, so "get" does not match and falls through
                // to the unknown-route answer.
                if (path == "/api/state" && method == "GET") return BuildStateJson();
                if (path == "/api/feed"  && method == "GET") return BuildFeedJson();
                if (path == "/api/dms"   && method == "GET") return BuildDmListJson();
                if (path == "/api/overlay/visible" && method == "GET") return "{\"visible\":" + (OverlayVisible ? "true" : "false") + "}";
                if (path == "/api/overlay/show" && method == "POST") { OverlayVisible = true; return "{\"ok\":true}"; }
                if (path == "/api/overlay/hide" && method == "POST") { OverlayVisible = false; return "{\"ok\":true}"; }
                if (path == "/api/overlay/toggle" && method == "POST") { OverlayVisible = !OverlayVisible; return "{\"ok\":true,\"visible\":" + (OverlayVisible ? "true" : "false") + "}"; }

                // Any method reaches the DM routes. A path ending in "/reply" posts a message;
                // anything else under /api/dms/ reads that thread.
                if (path.StartsWith("/api/dms/", StringComparison.OrdinalIgnoreCase))
                {
                    string sub = path.Substring("/api/dms/".Length);
                    // Example: "/api/dms/ab%20c/reply" leaves sub "ab%20c/reply", the suffix is
                    // cut to "ab%20c", and decoding gives the fingerprint "ab c".
                    if (sub.EndsWith("/reply", StringComparison.OrdinalIgnoreCase))
                    {
                        sub = sub.Substring(0, sub.Length - "/reply".Length);
                        sub = DecodeRouteSegment(sub);
                        // The reply is acknowledged with ok even when the body had no "text" field
                        // and nothing was stored.
                        HandleDmReply(sub, body);
                        return "{\"ok\":true}";
                    }
                    else
                    {
                        sub = DecodeRouteSegment(sub);
                        return BuildDmThreadJson(sub);
                    }
                }
                return "{\"error\":\"unknown route\"}";
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WebServer.api.dispatch.ex", ex.Message); } catch { }
                // The exception message is escaped so that quotes or newlines in it keep the error
                // body valid JSON.
                return "{\"error\":\"" + JsonEscape(ex.Message) + "\"}";
            }
        }

        /// <summary>
        /// Safe to call when nothing is running; each listener is stopped in its own try so one
        /// failure doesn't keep the other up.
        /// </summary>
        public static void Stop()
        {
            // Cleared first so that accept loops unblocked by the listener shutdown see it and
            // exit instead of continuing.
            _running = false;
            try { _listener?.Stop(); } catch { }
            try { _listener?.Close(); } catch { }
            _listener = null;
            try { _tcpListener?.Stop(); } catch { }
            _tcpListener = null;
            // Don't Join — background thread will see _running=false on next
            // iteration and exit on its own.
        }

        // -------- Request loop --------

        private static void ListenerLoop()
        {
            // Same structure as the TCP loop, but a request that finds no free slot gets a 503
            // response instead of a bare close.
            while (_running && _listener != null)
            {
                HttpListenerContext ctx = null;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch
                {
                    if (!_running) return;
                    continue;
                }

                // The slot semaphore is shared with the TCP path, although only one listener runs
                // at a time.
                if (!_tcpClientSlots.Wait(0))
                {
                    try
                    {
                        ctx.Response.StatusCode = 503;
                        ctx.Response.Close();
                    }
                    catch { }
                    continue;
                }

                // Handler exceptions become a 500 response; the slot is always returned in
                // finally.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        try { HandleRequest(ctx); }
                        catch (Exception ex)
                        {
                            try { OtbCrashTrail.Log("WebServer.handle.ex", ex.Message); } catch { }
                            try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
                        }
                    }
                    finally
                    {
                        // HandleRequest and its helpers close the response themselves; only the
                        // slot is released here.
                        try { _tcpClientSlots.Release(); } catch { }
                    }
                });
            }
        }

        /// <summary>
        /// HttpListener counterpart of HandleTcpClient: same local check, then photo, API and
        /// static routing, writing through the context's response object.
        /// </summary>
        private static void HandleRequest(HttpListenerContext ctx)
        {
            // AbsolutePath excludes the query string, so no extra stripping is needed on this
            // path.
            string rawPath = ctx.Request.Url.AbsolutePath ?? "/";
            string method = ctx.Request.HttpMethod ?? "GET";

            // Headers missing from the request come back as null, which IsLocalRequest treats as
            // absent.
            if (rawPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) &&
                !IsLocalRequest(ctx.Request.Headers["Host"], ctx.Request.Headers["Origin"]))
            {
                try { ctx.Response.StatusCode = 403; ctx.Response.Close(); } catch { }
                return;
            }

            if (rawPath.StartsWith("/api/photo/", StringComparison.OrdinalIgnoreCase))
            {
                HandlePhotoRequest(ctx, rawPath);
                return;
            }

            if (rawPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                HandleApiRequest(ctx, rawPath, method);
                return;
            }

            string path = rawPath;
            // The empty-path case maps to index.html just as in the TCP path.
            if (path == "/" || path == "") path = "/index.html";

            try
            {
                string fullPath = ResolveStaticPath(path);
                // Paths escaping the web root and files that don't exist both answer 404.
                if (fullPath == null) { Write404(ctx); return; }
                if (!System.IO.File.Exists(fullPath)) { Write404(ctx); return; }

                ctx.Response.ContentType = GuessContentType(fullPath);
                ctx.Response.StatusCode = 200;
                byte[] bytes = System.IO.File.ReadAllBytes(fullPath);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WebServer.static.ex", ex.Message); } catch { }
                Write404(ctx);
            }
        }

        private static bool IsLocalAuthority(string authority)
        {
            return string.Equals(authority, "127.0.0.1:" + Port, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(authority, "localhost:" + Port, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLocalRequest(string host, string origin)
        {
            // A request with no Host header at all passes this step.
            if (!string.IsNullOrEmpty(host) && !IsLocalAuthority(host.Trim())) return false;
            // Requests without Origin, such as direct navigation or same-origin loads, are
            // accepted once Host passed.
            if (string.IsNullOrEmpty(origin)) return true;
            string o = origin.Trim();
            const string scheme = "http://";
            return o.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) &&
                   IsLocalAuthority(o.Substring(scheme.Length));
        }

        /// <summary>
        /// Maps a URL path into the web root and returns the absolute file path, or null when the
        /// result would leave the root or the path can't be resolved.
        /// </summary>
        private static string ResolveStaticPath(string path)
        {
            try
            {
                // An empty web root makes GetFullPath throw, which the catch turns into null and
                // thus a 404.
                string rootFull = System.IO.Path.GetFullPath(_webRoot ?? "");
                // Example: "/css/app.css" becomes "css\app.css" on Windows, then the combine below
                // gives the full path under the root.
                string relative = (path ?? "").TrimStart('/').Replace('/', System.IO.Path.DirectorySeparatorChar);
                string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, relative));
                // Comparing against the root plus a separator stops a sibling folder whose name
                // starts with the root's name from passing the prefix test.
                string rootWithSep = rootFull.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                                   + System.IO.Path.DirectorySeparatorChar;
                // GetFullPath has already collapsed any ".." segments, so "/../x" ends up outside
                // the root and is rejected here.
                if (!fullPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase)) return null;
                return fullPath;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null or empty input becomes "/", which the static branch maps to index.html.
        /// </summary>
        private static string StripQueryString(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return "/";
                int q = path.IndexOf('?');
                return q >= 0 ? path.Substring(0, q) : path;
            }
            catch { return path ?? "/"; }
        }

        /// <summary>
        /// Absolute path of the photos folder next to the ini; only files inside it can be served
        /// by the photo route.
        /// </summary>
        private static string PhotosRoot
        {
            get
            {
                try
                {
                    string scriptsDir = "scripts";
                    try { scriptsDir = System.IO.Path.GetDirectoryName(LSL.ResolveIniPath()) ?? scriptsDir; }
                    catch { }
                    return System.IO.Path.GetFullPath(System.IO.Path.Combine(scriptsDir, "OnTheBlock", "photos"));
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Accepts only existing .png, .jpg or .jpeg files inside the photos folder; fullPath stays
        /// "" on any failure.
        /// </summary>
        private static bool TryResolveServablePhoto(string photoPath, out string fullPath)
        {
            fullPath = "";
            try
            {
                if (string.IsNullOrWhiteSpace(photoPath)) return false;

                string root = PhotosRoot;
                if (string.IsNullOrEmpty(root)) return false;

                // A relative photoPath is resolved against the process working directory, not
                // against the photos folder.
                string resolved = System.IO.Path.GetFullPath(photoPath);
                string rootWithSep = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                                   + System.IO.Path.DirectorySeparatorChar;
                // The same root-plus-separator prefix test as for static files keeps resolved
                // paths inside the photos folder.
                if (!resolved.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Only the final extension counts, so "a.png.txt" yields ".txt" and is refused.
                string ext = System.IO.Path.GetExtension(resolved);
                if (!string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!System.IO.File.Exists(resolved)) return false;

                fullPath = resolved;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the URL the feed JSON hands to the page; an unservable or empty path gives "",
        /// which the page receives as an empty photoUrl.
        /// </summary>
        private static string BuildPhotoUrl(string photoPath)
        {
            try
            {
                string resolved;
                if (!TryResolveServablePhoto(photoPath, out resolved)) return "";

                // URL-safe Base64 of the absolute path: padding removed, "+" and "/" swapped for
                // "-" and "_" so the token is a single path segment. Example: a 5-byte path gives
                // 8 Base64 characters, one of them "=", trimmed to 7.
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(resolved))
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
                // The ".png" suffix is added for every image type; the route drops it and the
                // served content type comes from the real file extension.
                return "/api/photo/" + encoded + ".png";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reverses BuildPhotoUrl and then re-runs the same servability checks, so a hand-made
        /// token can't reach files outside the photos folder.
        /// </summary>
        private static bool TryResolvePhotoRoute(string routePath, out string fullPath)
        {
            fullPath = "";
            try
            {
                // The caller only routes paths starting with "/api/photo/", so the Substring has
                // enough characters to cut.
                string token = (routePath ?? "").Substring("/api/photo/".Length);
                int dot = token.LastIndexOf('.');
                // Base64url never contains ".", so the last dot is the suffix added by
                // BuildPhotoUrl; a token with no dot is used whole.
                if (dot > 0) token = token.Substring(0, dot);
                // The padding loop restores what BuildPhotoUrl trimmed: a 7-character token gets
                // one "=" to reach 8.
                token = token.Replace('-', '+').Replace('_', '/');
                while (token.Length % 4 != 0) token += "=";
                // Malformed Base64 throws here and ends in the catch, which reports the route as
                // not found.
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(token));
                return TryResolveServablePhoto(decoded, out fullPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// Shared by both request paths; false covers unresolvable tokens and read failures, and
        /// the callers answer 404 for it.
        /// </summary>
        private static bool TryReadPhotoResponse(string routePath, out byte[] body, out string contentType)
        {
            body = null;
            contentType = "image/png";
            try
            {
                string resolved;
                if (!TryResolvePhotoRoute(routePath, out resolved))
                    return false;

                // Content type follows the actual file, so a .jpg served under a ".png" URL is
                // still sent as image/jpeg.
                contentType = GuessContentType(resolved);
                body = System.IO.File.ReadAllBytes(resolved);
                return body != null;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WebServer.photo.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// HttpListener photo route: 404 when the photo can't be resolved or read, 500 when writing
        /// the response fails.
        /// </summary>
        private static void HandlePhotoRequest(HttpListenerContext ctx, string path)
        {
            try
            {
                byte[] body;
                string contentType;
                if (!TryReadPhotoResponse(path, out body, out contentType))
                {
                    Write404(ctx);
                    return;
                }

                ctx.Response.ContentType = contentType;
                ctx.Response.StatusCode = 200;
                string origin = ctx.Request.Headers["Origin"];
                // The local check in HandleRequest has already run, so the echoed Origin is absent
                // or local.
                if (!string.IsNullOrEmpty(origin)) ctx.Response.AddHeader("Access-Control-Allow-Origin", origin.Trim());
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WebServer.photo.http.ex", ex.Message); } catch { }
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// HttpListener route table, matching DispatchApi; differences are that the DM reply body
        /// is read here and unknown routes get 404.
        /// </summary>
        private static void HandleApiRequest(HttpListenerContext ctx, string path, string method)
        {
            try
            {
                // Every matched branch overwrites this; it is never sent as is.
                string json = "{}";
                if (path == "/api/state" && method == "GET")
                {
                    json = BuildStateJson();
                }
                else if (path == "/api/feed" && method == "GET")
                {
                    json = BuildFeedJson();
                }
                else if (path == "/api/overlay/visible" && method == "GET")
                {
                    json = "{\"visible\":" + (OverlayVisible ? "true" : "false") + "}";
                }
                else if (path == "/api/overlay/show" && method == "POST")
                {
                    OverlayVisible = true;
                    json = "{\"ok\":true}";
                }
                else if (path == "/api/overlay/hide" && method == "POST")
                {
                    OverlayVisible = false;
                    json = "{\"ok\":true}";
                }
                else if (path == "/api/overlay/toggle" && method == "POST")
                {
                    OverlayVisible = !OverlayVisible;
                    json = "{\"ok\":true,\"visible\":" + (OverlayVisible ? "true" : "false") + "}";
                }
                else if (path == "/api/dms" && method == "GET")
                {
                    json = BuildDmListJson();
                }
                else if (path.StartsWith("/api/dms/", StringComparison.OrdinalIgnoreCase))
                {
                    string tail = path.Substring("/api/dms/".Length);
                    if (tail.EndsWith("/reply", StringComparison.OrdinalIgnoreCase))
                    {
                        string fp = tail.Substring(0, tail.Length - "/reply".Length);
                        fp = DecodeRouteSegment(fp);
                        // The body is read only for reply routes; an over-limit body throws and
                        // the outer catch answers 500.
                        string requestBody = ReadRequestBodyLimited(ctx.Request);
                        HandleDmReply(fp, requestBody);
                        json = "{\"ok\":true}";
                    }
                    else
                    {
                        json = BuildDmThreadJson(DecodeRouteSegment(tail));
                    }
                }
                else
                {
                    // Unlike the TCP path, an unknown API route gets a bare 404 with no JSON body.
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    return;
                }

                ctx.Response.ContentType = "application/json; charset=utf-8";
                string origin = ctx.Request.Headers["Origin"];
                if (!string.IsNullOrEmpty(origin)) ctx.Response.AddHeader("Access-Control-Allow-Origin", origin.Trim());
                ctx.Response.StatusCode = 200;
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WebServer.api.ex", ex.Message); } catch { }
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Body is the three ASCII bytes "404"; no content type is set.
        /// </summary>
        private static void Write404(HttpListenerContext ctx)
        {
            try
            {
                ctx.Response.StatusCode = 404;
                byte[] bytes = Encoding.UTF8.GetBytes("404");
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        /// <summary>
        /// Maps a file extension to a content type, ignoring case: "photo.JPG" gives image/jpeg,
        /// and a name with no extension gives application/octet-stream.
        /// </summary>
        private static string GuessContentType(string path)
        {
            // GetExtension returns "" for a name without a dot, which falls to the default case.
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css":  return "text/css; charset=utf-8";
                case ".js":   return "application/javascript; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".png":  return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".svg":  return "image/svg+xml";
                case ".ico":  return "image/x-icon";
                default:      return "application/octet-stream";
            }
        }

        // -------- State cache (populated on main thread) --------

        private static readonly object _stateCacheLock = new object();
        /// <summary>
        /// Each field keeps its last good value until RefreshStateCache replaces the whole set
        /// under _stateCacheLock.
        /// </summary>
        private static int    _cachedMoney    = 0;
        private static int    _cachedWanted   = 0;
        private static string _cachedZone     = "";
        private static bool   _cachedZoneHot  = false;
        private static int    _cachedActiveProfiles = 0;
        /// <summary>
        /// Used until the first refresh, and again whenever the feed's handle is null or throws.
        /// </summary>
        private static string _cachedPlayerHandle = "@choppa_frank";

        /// <summary>
        /// Refresh state cache. Must be called on the main/render thread
        /// because GTA.Game.* is NOT thread-safe; every read is wrapped in
        /// try/catch.
        /// </summary>
        public static void RefreshStateCache()
        {
            // Each source is read in its own try, so one failing read leaves a default for that
            // value only and the rest still refresh.
            try
            {
                // Let the phone app refresh its own main-thread cache first.
                try { OtbPhoneApp.RefreshMainThreadCache(); } catch { }

                int money = 0;
                try { money = GTA.Game.Player.Money; } catch { }

                int wanted = 0;
                try { wanted = GTA.Game.Player.WantedLevel; } catch { }

                string zone = "";
                try
                {
                    // A missing player or character reads as the zero vector, which still gets a
                    // zone label.
                    var pos = LSL.player?.Character?.Position ?? new GTA.Math.Vector3();
                    zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pos) ?? "";
                }
                catch { }

                bool zoneHot = false;
                try { zoneHot = OtbHotZones.IsCurrentZoneHot(); } catch { }

                int activeCount = 0;
                try { activeCount = OtbSuspectProfile.ActiveCount; } catch { }

                string playerHandle = "@choppa_frank";
                try { playerHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank"; } catch { }

                // All values are gathered outside the lock and written together inside it, so a
                // reader never sees money from one refresh and zone from another.
                lock (_stateCacheLock)
                {
                    _cachedMoney          = money;
                    _cachedWanted         = wanted;
                    _cachedZone           = zone;
                    _cachedZoneHot        = zoneHot;
                    _cachedActiveProfiles = activeCount;
                    _cachedPlayerHandle   = playerHandle;
                }
            }
            catch { /* never propagate */ }
        }

        // -------- API handlers --------

        private static string BuildStateJson()
        {
            try
            {
                int    money;
                int    wanted;
                int    activeCount;
                string zone;
                string playerHandle;
                bool   zoneHot;
                // Copied under the lock and formatted outside it, so JSON building doesn't hold up
                // the main thread's refresh.
                lock (_stateCacheLock)
                {
                    money      = _cachedMoney;
                    wanted     = _cachedWanted;
                    zone       = _cachedZone;
                    zoneHot    = _cachedZoneHot;
                    activeCount= _cachedActiveProfiles;
                    playerHandle= _cachedPlayerHandle;
                }

                var sb = new StringBuilder();
                sb.Append("{");
                sb.Append("\"playerName\":\"").Append(JsonEscape(playerHandle)).Append("\",");
                sb.Append("\"money\":").Append(money).Append(",");
                sb.Append("\"wanted\":").Append(wanted).Append(",");
                sb.Append("\"zone\":\"").Append(JsonEscape(zone)).Append("\",");
                sb.Append("\"zoneHot\":").Append(zoneHot ? "true" : "false").Append(",");
                sb.Append("\"activeSuspectProfiles\":").Append(activeCount);
                sb.Append("}");
                return sb.ToString();
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>
        /// Builds {"tweets":[...]} from the feed snapshot; a failure part-way keeps what was
        /// appended so far and still closes the array.
        /// </summary>
        private static string BuildFeedJson()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("{\"tweets\":[");
                bool first = true;
                try
                {
                    var items = OtbTwitterFeed.SnapshotForWeb();
                    if (items != null)
                    {
                        foreach (var t in items)
                        {
                            if (!first) sb.Append(",");
                            first = false;
                            sb.Append("{");
                            sb.Append("\"handle\":\"").Append(JsonEscape(t.Handle)).Append("\",");
                            sb.Append("\"name\":\"").Append(JsonEscape(t.Name)).Append("\",");
                            sb.Append("\"body\":\"").Append(JsonEscape(t.Body)).Append("\",");
                            // The photo path is turned into a route token here; it is "" when the
                            // file is missing or outside the photos folder.
                            string photoUrl = BuildPhotoUrl(t.PhotoPath);
                            sb.Append("\"photoUrl\":\"").Append(JsonEscape(photoUrl)).Append("\",");
                            sb.Append("\"ageSec\":").Append(t.AgeSec).Append(",");
                            sb.Append("\"likes\":").Append(t.Likes).Append(",");
                            sb.Append("\"isPlayer\":").Append(t.IsPlayer ? "true" : "false");
                            sb.Append("}");
                        }
                    }
                }
                catch { /* fall through with empty array */ }
                // Reached even when the snapshot was null or threw, giving an empty array in those
                // cases.
                sb.Append("]}");
                return sb.ToString();
            }
            catch { return "{\"tweets\":[]}"; }
        }

        /// <summary>
        /// Same pattern as the feed: each thread becomes one object, with the fingerprint the page
        /// later sends back in /api/dms/ routes.
        /// </summary>
        private static string BuildDmListJson()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("{\"threads\":[");
                bool first = true;
                try
                {
                    var items = OtbPhoneApp.SnapshotThreadsForWeb();
                    if (items != null)
                    {
                        foreach (var th in items)
                        {
                            if (!first) sb.Append(",");
                            first = false;
                            sb.Append("{");
                            sb.Append("\"fingerprint\":\"").Append(JsonEscape(th.Fingerprint)).Append("\",");
                            sb.Append("\"name\":\"").Append(JsonEscape(th.Name)).Append("\",");
                            sb.Append("\"preview\":\"").Append(JsonEscape(th.Preview)).Append("\",");
                            sb.Append("\"unread\":").Append(th.Unread).Append(",");
                            sb.Append("\"lastSentAgeSec\":").Append(th.LastSentAgeSec);
                            sb.Append("}");
                        }
                    }
                }
                catch { }
                sb.Append("]}");
                return sb.ToString();
            }
            catch { return "{\"threads\":[]}"; }
        }

        /// <summary>
        /// The requested fingerprint is echoed back in the reply even when the thread snapshot is
        /// null or empty.
        /// </summary>
        private static string BuildDmThreadJson(string fingerprint)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("{\"fingerprint\":\"").Append(JsonEscape(fingerprint)).Append("\",");
                sb.Append("\"messages\":[");
                bool first = true;
                try
                {
                    var items = OtbPhoneApp.SnapshotThreadForWeb(fingerprint);
                    if (items != null)
                    {
                        foreach (var m in items)
                        {
                            if (!first) sb.Append(",");
                            first = false;
                            sb.Append("{");
                            sb.Append("\"text\":\"").Append(JsonEscape(m.Text)).Append("\",");
                            sb.Append("\"fromPlayer\":").Append(m.FromPlayer ? "true" : "false").Append(",");
                            sb.Append("\"ageSec\":").Append(m.AgeSec);
                            sb.Append("}");
                        }
                    }
                }
                catch { }
                sb.Append("]}");
                return sb.ToString();
            }
            catch { return "{\"messages\":[]}"; }
        }

        /// <summary>
        /// Stores the reply as a player message in the named thread; an empty or missing "text"
        /// value is dropped silently.
        /// </summary>
        private static void HandleDmReply(string fingerprint, string requestBody)
        {
            try
            {
                // The field name is matched ignoring case, so {"Text":"hi"} also works.
                string text = ExtractJsonString(requestBody, "text");
                if (string.IsNullOrEmpty(text)) return;
                // Store the reply in OtbPhoneApp's message store as a player message.
                try { OtbPhoneApp.AddMessage(fingerprint, true, text); } catch { }
                // Only the length of the text is logged, not its content.
                try { OtbCrashTrail.Log("WebServer.dmReply", "fp=" + fingerprint + " len=" + text.Length); } catch { }
            }
            catch { }
        }

        // -------- Tiny JSON helpers (no extra DLL deps) --------

        private static string DecodeRouteSegment(string value)
        {
            // Undoes percent-encoding in a route segment, for example "%40name" to "@name"; on a
            // decoding exception the raw value is returned unchanged.
            try { return Uri.UnescapeDataString(value ?? ""); }
            catch { return value ?? ""; }
        }

        /// <summary>
        /// Reads at most 1 MiB of the HttpListener request body and decodes it with the request's
        /// declared charset, UTF-8 when none is given.
        /// </summary>
        private static string ReadRequestBodyLimited(HttpListenerRequest request)
        {
            if (request == null) return "";
            // ContentLength64 is -1 when the length is unknown, which passes this check; the read
            // loop below enforces the cap in that case.
            if (request.ContentLength64 > MAX_BODY_BYTES) throw new InvalidDataException("Request body too large.");
            Encoding encoding = request.ContentEncoding ?? Encoding.UTF8;
            using (var ms = new System.IO.MemoryStream())
            {
                byte[] buf = new byte[8192];
                int n;
                while ((n = request.InputStream.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked before each write, so a body of exactly 1,048,576 bytes is accepted
                    // and one byte more throws.
                    if (ms.Length + n > MAX_BODY_BYTES) throw new InvalidDataException("Request body too large.");
                    ms.Write(buf, 0, n);
                }
                return encoding.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Escapes a value for a JSON string literal; null or empty gives "" and the caller
        /// supplies the surrounding quotes.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // Pulls a string field out of a small JSON body. Not a real parser;
        // request bodies are single top-level objects with string values
        // only, so a naive "field":"value" search is enough.
        private static string ExtractJsonString(string json, string field)
        {
            try
            {
                // Matches only the compact form "field":"value" with no whitespace around the
                // colon.
                string needle = "\"" + field + "\":\"";
                // The first occurrence wins, and a null json throws into the catch, returning "".
                int i = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                if (i < 0) return "";
                int s = i + needle.Length;
                int e = s;
                while (e < json.Length)
                {
                    // A backslash skips the following character, so an escaped quote doesn't end
                    // the value: for {"text":"a\"b"} the scan stops at the quote after b.
                    if (json[e] == '\\' && e + 1 < json.Length) { e += 2; continue; }
                    if (json[e] == '"') break;
                    e++;
                }
                // Only these escapes are undone, in this order; a missing closing quote takes the
                // value to the end of the body.
                return json.Substring(s, e - s).Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");
            }
            catch { return ""; }
        }
    }
}
