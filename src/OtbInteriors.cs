// OnTheBlock - interior warps.
//
// On foot, approach a door marker and press E: the screen fades, the player is
// teleported INSIDE, the fade returns, and back at the interior a walk-out
// marker + prompt lets you leave. Set Enabled = false (INI INTERIORS ENABLED)
// to turn the warps off.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GTA;
using GTA.Native;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Runs a small state machine. Outside, door markers and prompts are shown. Enter fades out and
    /// schedules the teleport, which sets _active. While _active is set, only the exit marker is
    /// handled, until Exit or Wipe clears it.
    /// </summary>
    internal static class OtbInteriors
    {
        /// <summary>
        /// One warp point: Door is the outside prompt spot and the place Exit returns to, and
        /// Inside is both the teleport target and the exit marker.
        /// </summary>
        private sealed class Interior
        {
            public string Name;
            public string Category;
            public Vector3 Door;
            public Vector3 Inside;
            public bool RequiresIpl;
            public string[] Ipls;
            /// <summary>
            /// The interior id pinned on entry, kept so Exit can unpin it; 0 means nothing is
            /// pinned.
            /// </summary>
            public int LiveId;
        }

        /// <summary>
        /// When false, OnTick returns before doing anything, but door blips that already exist are
        /// left in place.
        /// </summary>
        public static bool Enabled = true;
        // Door-prompt trigger radius in metres (INI DOOR_RADIUS).
        public static float DoorRadius = 2f;
        public static bool DebugCapture;

        /// <summary>
        /// Builds an entry with RequiresIpl false and Ipls left null, so Enter requests no IPLs and
        /// uses the shorter settle delay.
        /// </summary>
        private static Interior NoIpl(string n, string cat,
                                   float dx, float dy, float dz, float ix, float iy, float iz)
        {
            return new Interior { Name = n, Category = cat,
                Door = new Vector3(dx, dy, dz), Inside = new Vector3(ix, iy, iz), RequiresIpl = false };
        }

        /// <summary>
        /// List order matters: OnTick prompts doors in this order and stops at the first one
        /// entered, and the K test warp cycles through entries in this order.
        /// </summary>
        private static readonly List<Interior> TABLE = new List<Interior>
        {
            // Studio: no IPL; Inside is the studio's own interior coordinate.
            NoIpl("OnTheBlock Studio", "Studio", 1003.0f, -780.0f, 41.0f, -999.2f, -68.77f, -99f),
            new Interior { Name = "Diamond Casino", Category = "Casino",
                Door = new Vector3(935.0f, 46.0f, 81.1f), Inside = new Vector3(1100.0f, 220.0f, -50.0f),
                RequiresIpl = true, Ipls = new string[] { "vw_casino_main" } },
            new Interior { Name = "Arcade", Category = "Arcade",
                Door = new Vector3(-1280.0f, -290.0f, 36.0f), Inside = new Vector3(2730.0f, -380.0f, -50.0f),
                RequiresIpl = true, Ipls = new string[] { "ch_dlc_arcade" } },

            // Executive office: Inside is the office's root point.
            new Interior { Name = "Executive Office", Category = "Office",
                Door = new Vector3(-141.0f, -620.0f, 35.0f), Inside = new Vector3(-138.3f, -629.6f, 170.6f),
                RequiresIpl = true, Ipls = new string[] { "ex_dt1_02_office_01a" } }
        };

        /// <summary>
        /// Non-null from the moment the teleport is applied until Exit, Wipe, or the 200 m drift
        /// check clears it. While set, door prompts are not processed.
        /// </summary>
        private static Interior _active;
        /// <summary>
        /// _busy covers a fade/teleport in progress and makes OnTick skip everything after debug
        /// capture. _canExit keeps the exit prompt off right after arrival, because the player
        /// lands on the exit marker itself.
        /// </summary>
        private static bool _busy, _canExit;
        /// <summary>
        /// Game time of arrival inside, used for the 6-second exit unlock.
        /// </summary>
        private static int _activeSinceMs;
        private static bool _capKeyPrev, _warpKeyPrev;
        /// <summary>
        /// Increments on every K test warp and is taken modulo the table size, so it wraps through
        /// the entries.
        /// </summary>
        private static int _warpIdx;

        // Permanent door blips on the world map (name-shown) so the player can
        // find each warp entrance. Yellow, short-range.
        private static readonly List<Blip> _doorBlips = new List<Blip>();
        private static bool _doorBlipsMade;

        private static void EnsureDoorBlips()
        {
            if (_doorBlipsMade) return;
            // The flag is set before the loop, so an interior whose blip fails is not retried
            // until RemoveDoorBlips resets it.
            _doorBlipsMade = true;
            foreach (Interior it in TABLE)
            {
                try
                {
                    Blip b = World.CreateBlip(it.Door);
                    if (b == null) continue;
                    // Each setter has its own try, so a failing property still leaves the blip
                    // created and tracked for removal.
                    try { b.Color = BlipColor.Yellow3; } catch { }
                    try { b.IsShortRange = true; } catch { }
                    try { b.Name = it.Name; } catch { }
                    _doorBlips.Add(b);
                }
                catch { }
            }
        }

        private static void RemoveDoorBlips()
        {
            foreach (Blip b in _doorBlips)
            {
                try { if (b != null && b.Exists()) b.Delete(); } catch { }
            }
            _doorBlips.Clear();
            // Cleared so the next OnTick rebuilds the blips through EnsureDoorBlips.
            _doorBlipsMade = false;
        }

        public static void LoadFromIni(ScriptSettings ini)
        {
            // Each read has its own try; a failed read keeps the field's current value, and a
            // missing key gives the default shown.
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("INTERIORS", "ENABLED", true); } catch { }
            try { DoorRadius = ini.GetValue<float>("INTERIORS", "DOOR_RADIUS", 2f); } catch { }
            try { DebugCapture = ini.GetValue<bool>("INTERIORS", "DEBUG_CAPTURE", false); } catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                EnsureDoorBlips();
                Ped pc = LSL.player == null ? null : LSL.player.Character;
                // Nothing happens without a living player ped, and this covers both the inside and
                // outside branches.
                if (pc == null || !pc.Exists() || pc.IsDead) return;
                // Do not warp the player into an interior mid police
                // transition. Warps resume right after handoff/release.
                try
                {
                    // If either police transition is running, the whole tick is skipped, including
                    // debug capture and drawing the markers.
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive
                        || OtbCriminalRecord.IsSentenceTransitionActive) return;
                }
                catch { }
                // Debug capture runs before the _busy check; its K warp checks _busy and _active
                // itself.
                if (DebugCapture) TickDebug(pc);
                if (_busy) return;
                Vector3 pos = pc.Position;

                if (_active != null)
                {
                    float d = pos.DistanceTo(_active.Inside);
                    // More than 200 m from Inside counts as having left by other means. State is
                    // dropped without the fade, teleport, unpin or IPL steps that Exit performs.
                    if (d > 200f) { _active = null; _busy = false; _canExit = false; return; }
                    // With the default radius of 2, the exit unlocks once the player has been more
                    // than 3 m from Inside, or once more than 6000 ms have passed since arrival,
                    // whichever happens first.
                    if (d > DoorRadius + 1f || Game.GameTime - _activeSinceMs > 6000) _canExit = true;
                    Marker(_active.Inside, 178, 34, 34);
                    // The prompt shows only after unlock, within DoorRadius of the Inside point.
                    if (_canExit && d < DoorRadius)
                    {
                        Help("Press ~INPUT_CONTEXT~ to leave " + _active.Name);
                        if (Pressed()) Exit(_active);
                    }
                    return;
                }

                bool inVeh = false;
                try { inVeh = pc.IsInVehicle(); } catch { }
                if (inVeh) return;

                foreach (Interior it in TABLE)
                {
                    float d = pos.DistanceTo(it.Door);
                    if (d > 25f) continue;
                    // Markers show within 25 m, but the prompt and key check only within
                    // DoorRadius.
                    Marker(it.Door, 30, 144, 255);
                    if (d < DoorRadius)
                    {
                        Help("Press ~INPUT_CONTEXT~ to enter " + it.Name);
                        // Break ends the loop after an entry, so one press cannot start a second
                        // Enter on another nearby door.
                        if (Pressed()) { Enter(it); break; }
                    }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Interiors.tick.ex", ex.Message); } catch { }
            }
        }

        // resolve door marker -> real interior, fade/teleport in, fade back
        private static void Enter(Interior it)
        {
            // Set at once so OnTick and the K warp stay idle until the scheduled fade-in clears
            // it.
            _busy = true;
            try { OtbCrashTrail.Log("Interiors.enter", it.Name); } catch { }

            // Fade out; IPLs are requested only on entry.
            try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 500); } catch { }
            if (it.RequiresIpl && it.Ipls != null)
            {
                foreach (string ipl in it.Ipls)
                {
                    try { Function.Call(Hash.REQUEST_IPL, ipl); } catch { }
                }
            }
            // IPL interiors get 1600 ms for the requested IPLs to load before the interior is
            // looked up; others get 800 ms.
            int settle = it.RequiresIpl ? 1600 : 800;

            OtbMainThread.ScheduleIn(settle, () =>
            {
                try
                {
                    Ped p = LSL.player == null ? null : LSL.player.Character;
                    if (p == null || !p.Exists()) { _busy = false; FadeIn(); return; }

                    int iid = 0;
                    try { iid = Function.Call<int>(Hash.GET_INTERIOR_AT_COORDS, it.Inside.X, it.Inside.Y, it.Inside.Z); }
                    catch { }
                    // An id of 0 aborts only IPL interiors: their IPLs are removed, the player is
                    // told, and the screen fades back with no teleport. An entry without IPLs
                    // still warps when the lookup returns 0.
                    if (iid == 0 && it.RequiresIpl)
                    {
                        try { OtbCrashTrail.Log("Interiors.enter.noInterior", it.Name); } catch { }
                        if (it.Ipls != null) foreach (string ipl in it.Ipls)
                            { try { Function.Call(Hash.REMOVE_IPL, ipl); } catch { } }
                        try { UI.Notify("~r~Couldn't load " + it.Name + " right now.~s~ Try again."); } catch { }
                        _busy = false; FadeIn(); return;
                    }
                    // Pinned only when an id was found, and LiveId is recorded so Exit can unpin
                    // the same interior.
                    try { if (iid != 0) { Function.Call(Hash.PIN_INTERIOR_IN_MEMORY, iid); it.LiveId = iid; } } catch { }

                    try { Function.Call(Hash.SET_ENTITY_COORDS, p, it.Inside.X, it.Inside.Y, it.Inside.Z, false, false, false, true); }
                    catch { }
                    _active = it;
                    _canExit = false;
                    _activeSinceMs = Game.GameTime;
                    try { UI.Notify("~b~Inside " + it.Name + ".~s~ Walk back to the marker and press the interact key to leave."); }
                    catch { }
                    // _busy stays set until this fade-in runs 450 ms after the teleport, so no
                    // prompt is handled while the screen is dark.
                    OtbMainThread.ScheduleIn(450, () => { FadeIn(); _busy = false; });
                }
                catch { _active = null; _canExit = false; _busy = false; FadeIn(); }
            });
        }

        // teleport back outside, unpin the interior and drop its IPLs
        private static void Exit(Interior it)
        {
            _busy = true;
            try { OtbCrashTrail.Log("Interiors.exit", it.Name); } catch { }
            try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 500); } catch { }
            // Waits 700 ms after starting the fade-out before the interior is unpinned and the
            // player is moved.
            OtbMainThread.ScheduleIn(700, () =>
            {
                try
                {
                    Ped p = LSL.player == null ? null : LSL.player.Character;
                    try { if (it.LiveId != 0) Function.Call(Hash.UNPIN_INTERIOR, it.LiveId); } catch { }
                    if (it.RequiresIpl && it.Ipls != null)
                    {
                        foreach (string ipl in it.Ipls)
                            { try { Function.Call(Hash.REMOVE_IPL, ipl); } catch { } }
                    }
                    if (p != null && p.Exists())
                    {
                        // The player lands on the Door point, inside its prompt radius, so the
                        // entry prompt reappears. Re-entry needs a fresh just-pressed Context
                        // after _busy clears.
                        try { Function.Call(Hash.SET_ENTITY_COORDS, p, it.Door.X, it.Door.Y, it.Door.Z, false, false, false, true); }
                        catch { }
                    }
                    // LiveId goes back to 0 so a later Enter pins again from scratch.
                    it.LiveId = 0;
                    _active = null;
                    _canExit = false;
                    OtbMainThread.ScheduleIn(450, () => { FadeIn(); _busy = false; });
                }
                catch { _active = null; _canExit = false; _busy = false; FadeIn(); }
            });
        }

        // ---------------- debug capture (INI INTERIORS DEBUG_CAPTURE=true) ---------------
        // J  -> print + log the player's CURRENT position/heading (walk the doors,
        //       press J at each to get its coords, then paste into TABLE).
        // K  -> one-shot test-warp to the next interior in TABLE, to verify the
        //       Inside coords render a real walkable interior.
        private static void TickDebug(Ped pc)
        {
            try
            {
                bool jd = false;
                try { jd = Game.IsKeyPressed(System.Windows.Forms.Keys.J); } catch { }
                if (jd && !_capKeyPrev)
                {
                    Vector3 c = pc.Position;
                    float h = 0f;
                    try { h = pc.Heading; } catch { }
                    // For a position of 1003, -780, 41 with heading 90, the line reads "1003.00f,
                    // -780.00f, 41.00f   heading 90.0".
                    string line = c.X.ToString("F2") + "f, " + c.Y.ToString("F2") + "f, " + c.Z.ToString("F2")
                        + "f   heading " + h.ToString("F1");
                    try { UI.Notify("~y~coord:~s~ " + line); } catch { }
                    // Every capture is appended to the same log file, one line per press.
                    try { System.IO.File.AppendAllText(LSL.DataFile("OnTheBlock_interior_coords.log"), line + Environment.NewLine); }
                    catch { }
                }
                _capKeyPrev = jd;

                bool kd = false;
                try { kd = Game.IsKeyPressed(System.Windows.Forms.Keys.K); } catch { }
                // A test warp starts only on a new K press, when no warp is running and the player
                // is not inside an interior.
                if (kd && !_warpKeyPrev && !_busy && _active == null && TABLE.Count > 0)
                {
                    // For example, with three entries, presses pick indexes 0, 1, 2, 0 and so on,
                    // while _warpIdx keeps counting up.
                    Interior it = TABLE[_warpIdx % TABLE.Count]; _warpIdx++;
                    try { UI.Notify("~y~test-warp:~s~ " + it.Name); } catch { }
                    Enter(it);
                }
                _warpKeyPrev = kd;
            }
            catch { }
        }

        private static void Marker(Vector3 p, int r, int g, int b)
        {
            try
            {
                // The cylinder's base sits 0.95 below the point; it is 0.7 wide, 0.6 tall, and
                // drawn at alpha 150 of 255.
                World.DrawMarker(MarkerType.VerticalCylinder,
                    new Vector3(p.X, p.Y, p.Z - 0.95f),
                    Vector3.Zero, Vector3.Zero, new Vector3(0.7f, 0.7f, 0.6f),
                    System.Drawing.Color.FromArgb(150, r, g, b));
            }
            catch { }
        }

        private static void Help(string s)
        {
            try
            {
                // The message goes through the generic "STRING" help format as a single substring,
                // so the ~INPUT_CONTEXT~ token in it is passed through as part of the text.
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, -1);
            }
            catch { }
        }

        private static bool Pressed()
        {
            // Only the frontend group's just-pressed Context counts here, unlike OtbInput, which
            // also checks disabled and gameplay-group controls.
            try { return RaldaLia.Compat.GameCompat.IsControlJustPressed(2, GTA.Control.Context); }
            catch { return false; }
        }

        private static void FadeIn() { try { Function.Call(Hash.DO_SCREEN_FADE_IN, 500); } catch { } }

        // Removes the door blips and, if the player is inside, unpins the
        // interior and returns the player to its door.
        public static void Wipe()
        {
            try
            {
                RemoveDoorBlips();
                if (_active != null)
                {
                    // The interior is kept in a local before _active is cleared, so it can still
                    // be unpinned and its Door used for the move-out.
                    Interior owned = _active;
                    _active = null; _busy = false; _canExit = false;
                    try { if (owned.LiveId != 0) Function.Call(Hash.UNPIN_INTERIOR, owned.LiveId); }
                    catch { }
                    try
                    {
                        Ped p = LSL.player == null ? null : LSL.player.Character;
                        if (p != null) Function.Call(Hash.SET_ENTITY_COORDS, p,
                            owned.Door.X, owned.Door.Y, owned.Door.Z, false, false, false, true);
                    }
                    catch { }
                    // Fades in whether or not the move succeeded, so a Wipe during a faded-out
                    // warp does not leave the screen dark.
                    FadeIn();
                }
            }
            catch { }
        }

        public static void Reset()
        {
            // Does the same work as Wipe.
            Wipe();
        }
    }
}
