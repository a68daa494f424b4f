using System;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace RaldaLia
{
// OtbAutodrive
//
// Press J (configurable AUTODRIVE/KEY) in a car you are driving and an AI
// drives for you:
//   - If a waypoint is set, it drives you to it and stops.
//   - If not, it cruises at the set speed until deactivated; a waypoint set
//     mid-cruise is picked up.
// Press J again to take the wheel back.
//
// Gamepad: hold RB (PAD_HOLD_CONTROL) in a vehicle and press:
//   RB + Up/Down -> faster / slower by SPEED_STEP_MPH
//   RB + Left    -> tap: start / stop; hold (STYLE_HOLD_MS): toggle
//                   style  (normal  <->  aggressive)
// Keyboard while Autodrive is active: OemCloseBrackets / OemOpenBrackets / K
// for faster / slower / style. Keys and controls are configurable in
// the [AUTODRIVE] section of the ini (PAD_HOLD_CONTROL, PAD_PRESS_CONTROL,
// PAD_FASTER_CONTROL, PAD_SLOWER_CONTROL, PAD_STYLE_CONTROL, STYLE_HOLD_MS).
internal static class OtbAutoDrive
{
    public static bool Enabled = true;                                       // AUTODRIVE/ENABLED
    public static Keys ToggleKey = Keys.J;                                   // AUTODRIVE/KEY (code name, e.g. J, OemBackslash). Keyboard-only, not pad.
    public static Keys FasterKey = Keys.OemCloseBrackets;                    // AUTODRIVE/KEY_FASTER. Keyboard-only.
    public static Keys SlowerKey = Keys.OemOpenBrackets;                     // AUTODRIVE/KEY_SLOWER. Keyboard-only.
    public static Keys StyleKey = Keys.K;                                    // AUTODRIVE/KEY_STYLE. Keyboard-only.
    public static int PadHoldControl = 76;                                   // PAD_HOLD_CONTROL: RB (0 = no pad chord)
    public static int PadPressControl = 174;                                 // PAD_PRESS_CONTROL: Left (tap = start/stop, hold = style)
    public static int PadFasterControl = 27;                                 // PAD_FASTER_CONTROL: Up
    public static int PadSlowerControl = 173;                                // PAD_SLOWER_CONTROL: Down
    // 0 = none; >0 = RB + this control -> style flip
    public static int PadStyleControl = 0;
    public static int StyleHoldMs = 500;                                     // STYLE_HOLD_MS: RB+Left hold time for the style flip (min 250)
    public static float SpeedMph = 45f;                                      // AUTODRIVE/SPEED_MPH
    public static float SpeedStepMph = 5f;                                   // AUTODRIVE/SPEED_STEP_MPH
    public static string Style = "normal";                                   // AUTODRIVE/STYLE ("normal" | "aggressive")

    /// <summary>
    /// Any exception leaves the fields read so far changed and the rest at their current values.
    /// </summary>
    public static void LoadFromIni(GTA.ScriptSettings ini)
    {
        try
        {
            Enabled = ini.GetValue<bool>("AUTODRIVE", "ENABLED", true);
            SpeedMph = ini.GetValue<float>("AUTODRIVE", "SPEED_MPH", 45f);
            SpeedStepMph = ini.GetValue<float>("AUTODRIVE", "SPEED_STEP_MPH", 5f);
            Style = ini.GetValue<string>("AUTODRIVE", "STYLE", "normal") ?? "normal";
            PadHoldControl = ini.GetValue<int>("AUTODRIVE", "PAD_HOLD_CONTROL", 76);
            PadPressControl = ini.GetValue<int>("AUTODRIVE", "PAD_PRESS_CONTROL", 174);
            PadFasterControl = ini.GetValue<int>("AUTODRIVE", "PAD_FASTER_CONTROL", 27);
            PadSlowerControl = ini.GetValue<int>("AUTODRIVE", "PAD_SLOWER_CONTROL", 173);
            PadStyleControl = ini.GetValue<int>("AUTODRIVE", "PAD_STYLE_CONTROL", 0);
            StyleHoldMs = ini.GetValue<int>("AUTODRIVE", "STYLE_HOLD_MS", 500);
            ToggleKey = ParseKey(ini.GetValue<string>("AUTODRIVE", "KEY", "J"), Keys.J);
            FasterKey = ParseKey(ini.GetValue<string>("AUTODRIVE", "KEY_FASTER", "OemCloseBrackets"), Keys.OemCloseBrackets);
            SlowerKey = ParseKey(ini.GetValue<string>("AUTODRIVE", "KEY_SLOWER", "OemOpenBrackets"), Keys.OemOpenBrackets);
            StyleKey = ParseKey(ini.GetValue<string>("AUTODRIVE", "KEY_STYLE", "K"), Keys.K);
        }
        catch { }
    }

    private static Keys ParseKey(string raw, Keys fallback)
    {
        // Names are case-insensitive; an empty, null or unknown name falls back to the given
        // default. A numeric string also parses as a Keys value.
        try { return (Keys)Enum.Parse(typeof(Keys), (raw ?? "").Trim(), true); }
        catch { return fallback; }
    }

    private enum Mode { Off, Waypoint, Cruise }
    private static Mode _mode = Mode.Off;
    private static GTA.Math.Vector3 _dest;
    private static int _lastRetargetMs;
    private static bool _keyWasDown;
    private static int _lastToggleMs;               // shared tap-debounce (keyboard + pad)
    private static int _padLeftDownAtMs;            // >0 = time RB+Left went down (decides tap vs hold)
    private static bool _padLeftStyleFired;         // style flip already fired for this hold
    private static bool _fasterWas;
    private static bool _slowerWas;
    private static bool _styleWas;

    private static float SpeedMs
    {
        // Speeds below 5 mph are raised to 5 before conversion; e.g. the default 45 mph gives 45 *
        // 0.44704 = 20.1168 m/s.
        get { return Math.Max(5f, SpeedMph) * 0.44704f; }   // mph -> m/s, never slower than 5 mph
    }

    private static bool IsAggressive
    {
        get { return string.Equals(Style, "aggressive", StringComparison.OrdinalIgnoreCase); }
    }

    // drivingStyle bits for the native car-mission driver
    private static int DrivingStyle
    {
        get { return IsAggressive ? 2883621 : 786603; }
    }

    public static void OnTick()
    {
        if (!Enabled) return;
        try
        {
            Ped player = Game.Player != null ? Game.Player.Character : null;
            if (player == null || !player.Exists() || player.IsDead)
            {
                // Leaving the game ped dead or missing ends any active drive without a
                // notification.
                if (_mode != Mode.Off) StopNow(player, true);
                return;
            }

            bool inVeh = false;
            GTA.Vehicle veh = null;
            try
            {
                inVeh = player.IsInVehicle();
                if (inVeh) veh = player.CurrentVehicle;
            }
            catch { }

            if (_mode != Mode.Off)
            {
                // Cancel if the state has gone stale (no longer in that car).
                if (!inVeh || veh == null || !veh.Exists() || veh.IsDead)
                {
                    StopNow(player, true);
                    return;
                }
                int s = PollPrimaryInputs(inVeh);
                // Stopping returns before AdjustInputs, so speed or style keys on the same frame
                // are ignored.
                if (s == 1) { StopNow(player, false); return; }   // tap J (or RB+Left tap) -> stop
                if (s == 2) FlipStyle(player);                    // RB+Left hold (or style control) -> style flip
                AdjustInputs(player);   // faster / slower, no disengage
                TickActive(player, veh);
                return;
            }

            // Inactive: start only while driving (driver seat) a car.
            if (!inVeh || veh == null) { _keyWasDown = KeyDownNow(); _padLeftDownAtMs = 0; return; }
            bool driverIsMe = false;
            try { driverIsMe = veh.Driver == player; } catch { }
            if (!driverIsMe) { _keyWasDown = KeyDownNow(); _padLeftDownAtMs = 0; return; }
            int f = PollPrimaryInputs(inVeh);
            if (f == 1) Start(player, veh);
            else if (f == 2) FlipStyle(player);
        }
        catch { }
    }

    // Keyboard toggle key state.
    private static bool KeyDownNow()
    {
        try { return Game.IsKeyPressed(ToggleKey); }
        catch { return false; }
    }

    // Pad chord gate: true while RB (PadHoldControl) is held in a vehicle and no menu is open.
    // While it is open, the chord controls are disabled so the game ignores them.
    private static bool PadChordArmed(bool inVehicle)
    {
        // A control value of 0 or less disables the pad chord entirely.
        if (!inVehicle || PadHoldControl <= 0) return false;
        try
        {
            bool menuOpen = false;
            try { menuOpen = LSL.LsMenuPool.IsAnyMenuOpen(); } catch { }
            if (menuOpen) return false;   // let the menu UI own the pad while it's up
            // The chord controls are disabled only while RB is held, so outside the chord the game
            // still uses Left/Up/Down normally.
            if (!Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, PadHoldControl)) return false;   // RB not held
            // Disable the chord controls so the game does not act on them while RB is held.
            if (PadPressControl > 0) Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, PadPressControl, true);
            if (PadFasterControl > 0) Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, PadFasterControl, true);
            if (PadSlowerControl > 0) Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, PadSlowerControl, true);
            if (PadStyleControl > 0) Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, PadStyleControl, true);
            return true;
        }
        catch { return false; }
    }

    // Just-pressed check on a disabled control.
    private static bool PadChordPressed(int control)
    {
        if (control <= 0) return false;
        // The chord controls are disabled while armed, so only the DISABLED variants of the
        // control queries report them.
        try { return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, control); }
        catch { return false; }
    }

    private static bool PadChordDown(int control)
    {
        if (control <= 0) return false;
        try { return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, control); }
        catch { return false; }
    }

    // Returns: 0 = nothing, 1 = start/stop press, 2 = style-flip press.
    private static int PollPrimaryInputs(bool inVehicle)
    {
        int now = Environment.TickCount;
        bool kb = KeyDownNow();
        bool kbTap = kb && !_keyWasDown;
        _keyWasDown = kb;
        // Keyboard and pad taps share _lastToggleMs, so a second toggle from either source within
        // 600 ms of the last one is ignored.
        if (kbTap && (_lastToggleMs == 0 || now - _lastToggleMs >= 600)) { _lastToggleMs = now; return 1; }

        bool padArmed = PadChordArmed(inVehicle);
        // RB+Left: released before the hold time is a tap (start/stop),
        // held past it fires the style flip once.
        bool padLDown = padArmed && PadChordDown(PadPressControl);
        if (padLDown)
        {
            // First frame with RB+Left down only records the time; the tap-or-hold decision waits
            // for release or for the hold threshold, so a hold never also counts as a tap.
            if (_padLeftDownAtMs == 0) { _padLeftDownAtMs = now; _padLeftStyleFired = false; }
            else if (!_padLeftStyleFired && now - _padLeftDownAtMs >= Math.Max(250, StyleHoldMs))
            { _padLeftStyleFired = true; return 2; }
        }
        else if (_padLeftDownAtMs != 0)
        {
            // A release after the style flip already fired is not a tap, so holding to change
            // style never also starts or stops Autodrive.
            bool tap = !_padLeftStyleFired;
            _padLeftDownAtMs = 0; _padLeftStyleFired = false;
            if (tap && (_lastToggleMs == 0 || now - _lastToggleMs >= 600)) { _lastToggleMs = now; return 1; }   // RB+LEFT tap -> start/stop
        }

        // The optional style control is checked only after the RB+Left logic, so a tap or hold
        // result on the same frame wins and this press is dropped.
        if (padArmed && PadStyleControl > 0 && PadChordPressed(PadStyleControl)) return 2;
        return 0;
    }

    // Style flip — normal  <->  aggressive, re-tasks the live drive if Autodrive is running.
    private static void FlipStyle(Ped player)
    {
        // Any Style value other than "aggressive" (case-insensitive) flips to "aggressive", so an
        // unknown ini value counts as normal.
        Style = IsAggressive ? "normal" : "aggressive";
        // Outside an active drive only the stored style changes; it takes effect at the next Start
        // or reroute.
        if (_mode != Mode.Off && player != null)
        {
            try { Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, player, DrivingStyle); }
            catch { }
        }
        try { UI.Notify("~g~Autodrive:~s~ " + (IsAggressive ? "~r~aggressive~s~ driving" : "calm driving")); }
        catch { }
    }

    // RB+Up/Down (pad) or OemCloseBrackets/OemOpenBrackets (keyboard) nudge speed; K (keyboard) flips style. Polled while Autodrive is already driving — doesn't disengage.
    private static void AdjustInputs(Ped player)
    {
        try
        {
            int dir = 0; bool flipStyle = false;
            bool dF = false, dS = false, dC = false;
            try { dF = Game.IsKeyPressed(FasterKey); } catch { }
            try { dS = Game.IsKeyPressed(SlowerKey); } catch { }
            try { dC = Game.IsKeyPressed(StyleKey); } catch { }
            if (dF && !_fasterWas) dir = 1;
            // Slower is checked after faster, so pressing both on the same frame slows down; the
            // pad checks below likewise override the keyboard.
            if (dS && !_slowerWas) dir = -1;
            if (dC && !_styleWas) flipStyle = true;
            _fasterWas = dF; _slowerWas = dS; _styleWas = dC;
            // RB + Up/Down = speed (PadFasterControl/PadSlowerControl).
            if (PadChordArmed(true))
            {
                if (PadChordPressed(PadFasterControl)) dir = 1;
                if (PadChordPressed(PadSlowerControl)) dir = -1;
            }
            if (dir != 0)
            {
                // Speed is clamped to 10..120 mph only when nudged; a value from the ini outside
                // that range stays in effect until the first nudge, e.g. 130 with step 5 goes to
                // 120 after one "faster" press.
                SpeedMph = Math.Max(10f, Math.Min(120f, SpeedMph + dir * SpeedStepMph));
                try { Function.Call(Hash.SET_DRIVE_TASK_CRUISE_SPEED, player, SpeedMs); }       // live retune
                catch { }
                try { UI.Notify("~g~Autodrive:~s~ " + ((int)SpeedMph) + " mph"); }
                catch { }
            }
            if (flipStyle) FlipStyle(player);
        }
        catch { }
    }

    private static void Start(Ped player, GTA.Vehicle veh)
    {
        try
        {
            // Treat the adjust keys as already held, so a key that is down at
            // engagement does not fire on the first active frame.
            _styleWas = _slowerWas = _fasterWas = true;
            bool wp = false; try { wp = Game.IsWaypointActive; } catch { }
            if (wp)
            {
                _dest = World.WaypointPosition;
                _mode = Mode.Waypoint;
                IssueDriveTo(player, veh, _dest);
                try { UI.Notify("~g~Autodrive:~s~ heading to your waypoint. RB+Up/Down speed, hold RB+Left for style."); }
                catch { }
            }
            else
            {
                _mode = Mode.Cruise;
                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, player, veh, SpeedMs, DrivingStyle); }
                catch { }
                try { UI.Notify("~g~Autodrive:~s~ cruising. RB+Up/Down speed, hold RB+Left for style, tap to stop."); }
                catch { }
            }
            // Starts the 2 s retarget timer from engagement, so the first arrival or waypoint
            // check comes two seconds after start.
            _lastRetargetMs = Environment.TickCount;
            try { OtbCrashTrail.Log("AutoDrive.start", _mode.ToString()); }
            catch { }
        }
        catch { }
    }

    // Re-check arrival and the waypoint every 2 seconds.
    private static void TickActive(Ped player, GTA.Vehicle veh)
    {
        int now = Environment.TickCount;
        // Arrival and waypoint changes are only checked every 2000 ms; speed and style input is
        // still handled every frame above this.
        if (now - _lastRetargetMs < 2000) return;                       // ~0.5 Hz retask
        _lastRetargetMs = now;
        try
        {
            if (_mode == Mode.Waypoint)
            {
                GTA.Math.Vector3 here = player.Position;
                float dx = here.X - _dest.X, dy = here.Y - _dest.Y;
                // Distance is measured in the horizontal plane only, so height differences at the
                // waypoint do not delay arrival; 22 m compared squared (484) to avoid a square
                // root.
                if (dx * dx + dy * dy < 22f * 22f)                       // arrived (22 m)
                {
                    // Mode is set to Off before braking, so OnTick stops treating the car as
                    // driven and the next tap starts a fresh drive.
                    _mode = Mode.Off;
                    // Brake to a stop, then clear the task once the brake has run.
                    try { Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, player, veh, 27, 2500); }   // brake to stop
                    catch { }
                    // The handle is captured now so the delayed clear only applies if the same ped
                    // is still the player 2600 ms later, just after the 2500 ms brake action.
                    int ph = player.Handle;
                    try
                    {
                        OtbMainThread.ScheduleIn(2600, () =>
                        {
                            try
                            {
                                Ped cur = Game.Player != null ? Game.Player.Character : null;
                                if (cur != null && cur.Handle == ph) cur.Task.ClearAll();
                            }
                            catch { }
                        });
                    }
                    catch
                    {
                        // If scheduling fails, the task is cleared at once, cutting the brake
                        // action short.
                        try { player.Task.ClearAll(); } catch { }
                    }
                    try { UI.Notify("~g~Autodrive:~s~ you have arrived."); }
                    catch { }
                    try { OtbCrashTrail.Log("AutoDrive.arrived", ""); }
                    catch { }
                    return;
                }
                // Retarget if the waypoint moved by more than 30 m.
                bool wp = false; try { wp = Game.IsWaypointActive; } catch { }
                if (wp)
                {
                    GTA.Math.Vector3 nd = World.WaypointPosition;
                    float mx = nd.X - _dest.X, my = nd.Y - _dest.Y;
                    // The waypoint must move more than 30 m (900 squared) before a reroute, so
                    // small shifts do not re-issue the drive task.
                    if (mx * mx + my * my > 30f * 30f)
                    {
                        _dest = nd;
                        IssueDriveTo(player, veh, _dest);
                        try { UI.Notify("~g~Autodrive:~s~ rerouting to the new waypoint."); }
                        catch { }
                    }
                }
            }
            else if (_mode == Mode.Cruise)
            {
                // If a waypoint appears mid-cruise, switch to drive-to-waypoint.
                bool wp = false; try { wp = Game.IsWaypointActive; } catch { }
                if (wp)
                {
                    _dest = World.WaypointPosition;
                    _mode = Mode.Waypoint;
                    IssueDriveTo(player, veh, _dest);
                    try { UI.Notify("~g~Autodrive:~s~ waypoint set, heading there."); }
                    catch { }
                }
            }
        }
        catch { }
    }

    private static void IssueDriveTo(Ped player, GTA.Vehicle veh, GTA.Math.Vector3 dest)
    {
        try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, player, veh, dest.X, dest.Y, dest.Z, SpeedMs, DrivingStyle, 18f); }
        catch { }
    }

    private static void StopNow(Ped player, bool silent)
    {
        _mode = Mode.Off;
        try { if (player != null) player.Task.ClearAll(); }
        catch { }
        if (!silent)
        {
            try { UI.Notify("~y~Autodrive off.~s~ You have the wheel."); }
            catch { }
        }
        try { OtbCrashTrail.Log("AutoDrive.stop", silent ? "auto" : "manual"); }
        catch { }
    }
}
}
