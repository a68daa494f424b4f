/*
 * Stages random street robberies of the player character and plays each one out as a small state
 * machine. OnTick runs at most one full check every four seconds. It rejects the moment on any
 * blocking condition, scores how exposed the player is, rolls a chance from that score, then picks
 * a nearby ped or spawns one and hands it to BeginStickup. BeginStickup stores the single
 * Encounter in _enc and starts PollEncounter, which reschedules itself every 200 ms and moves
 * AdvanceEncounter through the Phase values until Depart. EndEncounter then releases the robber
 * and starts the cooldown. Three counters persist in a text file beside the assembly.
 */
using System;
using System.IO;
using System.Reflection;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    
    
    /// <summary>
    /// All state is static, so at most one encounter exists at a time. A nonzero
    /// _activeRobberHandle is what keeps both OnTick and TryBeginDirectedRobbery from starting
    /// another.
    /// </summary>
    internal static class OtbStickup
    {
        
        /// <summary>
        /// Gates only the random trigger in OnTick. A running encounter keeps polling, and
        /// TryBeginDirectedRobbery starts one, whatever this flag holds.
        /// </summary>
        public static bool Enabled;
        
        /// <summary>
        /// Minimum gap between two full evaluations in OnTick. It is also how long the Demand
        /// subtitle stays on screen.
        /// </summary>
        private const int TICK_INTERVAL_MS = 4000;
        
        /// <summary>
        /// Delay between two polls of the encounter state machine, so every phase timeout below is
        /// checked only in steps of about this size.
        /// </summary>
        private const int POLL_MS = 200;
        
        /// <summary>
        /// ResolveOnNerve uses this value, 30, as the multiplier on how far the robber's health has
        /// fallen below half.
        /// </summary>
        private const float SCAN_RADIUS = 30f;
        
        /// <summary>
        /// An approaching robber moves on to DrawWeapon once he is within this distance and also
        /// has line of sight to the player.
        /// </summary>
        private const float CONFRONT_RANGE = 4.5f;
        
        private const float CONFRONT_LEAVE_DIST = 40f;
        
        /// <summary>
        /// In React, the player getting farther away than this counts as running, which ends either
        /// in resistance or a clean breakaway.
        /// </summary>
        private const float PANIC_RESIST_DIST = 12f;
        
        /// <summary>
        /// While the player stays within PANIC_RESIST_DIST without pressing anything, React waits
        /// this long and then resolves the robbery as compliance.
        /// </summary>
        private const int HOLD_MS = 9000;
        
        /// <summary>
        /// Time spent in DrawWeapon before Demand, measured from entering the phase. It is also
        /// passed as the duration of the turn-to-face task.
        /// </summary>
        private const int DRAW_MS = 700;
        
        /// <summary>
        /// Minimum gap between reissued aim tasks when MaintainStickupAim is called without force.
        /// </summary>
        private const int AIM_REFRESH_MS = 1200;
        
        /// <summary>
        /// Once an encounter has run this long since StartedAtMs, PollEncounter forces Depart, so
        /// no encounter outlives it by more than one poll.
        /// </summary>
        private const int ENCOUNTER_SAFETY_MS = 45000;
        
        /// <summary>
        /// Approach gives up and departs if the robber has not reached CONFRONT_RANGE with line of
        /// sight within this time. This covers the robber's own 12 s GoTo task running out first.
        /// </summary>
        private const int APPROACH_TIMEOUT_MS = 15000;
        
        /// <summary>
        /// Cooldown between the end of one encounter and the next random trigger. LoadFromIni sets
        /// it from seconds with a 10 s floor.
        /// </summary>
        private static int _playerRobCooldownMs;
        
        /// <summary>
        /// Minimum gap after a successful spawn before OnTick proceeds again. It only matters when
        /// the timers have been reset, because the 4 s throttle is longer.
        /// </summary>
        private const int GLOBAL_DEBOUNCE_MS = 1500;
        
        /// <summary>
        /// Cash above this, but not above 10000, adds one point to the slipping score. Above 10000
        /// adds two.
        /// </summary>
        private static int _flashCashThreshold;
        
        /// <summary>
        /// Ceiling on the cash a random encounter may take, kept between 0 and 300 by LoadFromIni.
        /// BeginStickup lowers the per-encounter cap to it.
        /// </summary>
        private static int _haulCap;
        
        /// <summary>
        /// Minimum slipping score before the chance roll happens. LoadFromIni keeps it at 1 or
        /// more.
        /// </summary>
        private static int _triggerScore;
        
        /// <summary>
        /// Base probability that a player who runs off during React is treated as resisting. It
        /// grows by 0.04 per score point above 4.
        /// </summary>
        private const double CONFRONT_POPOFF_CHANCE = 0.35;
        
        /// <summary>
        /// Handle of the current robber, or zero when no encounter is live. EndEncounter and Reset
        /// set it back to zero.
        /// </summary>
        private static int _activeRobberHandle;
        
        /// <summary>
        /// Copied from the encounter. ReleaseRobber handles peds this class spawned differently
        /// from existing peds it took over.
        /// </summary>
        private static bool _activeRobberSpawned;
        
        /// <summary>
        /// TickCount when the last encounter ended. Zero means no cooldown is pending.
        /// </summary>
        private static int _lastStickupAtMs;
        
        /// <summary>
        /// TickCount of the last successful robber spawn, used for GLOBAL_DEBOUNCE_MS.
        /// </summary>
        private static int _lastSpawnAtMs;
        
        /// <summary>
        /// TickCount of the last OnTick call that got past the throttle. Zero lets the next call
        /// through at once.
        /// </summary>
        private static int _lastTickMs;
        
        /// <summary>
        /// Count of encounters resolved by compliance, including ones where the player had no cash
        /// to take.
        /// </summary>
        public static int TimesStuckUp;
        
        /// <summary>
        /// Sum of the amounts TakeCash set out to take.
        /// </summary>
        public static long CashLostToStickups;
        
        /// <summary>
        /// Count of encounters resolved through ResolveResist, whether the robber then fought or
        /// fled.
        /// </summary>
        public static int TimesFoughtOff;
        
        /// <summary>
        /// Stats file placed in the script assembly's directory, or in the working directory when
        /// that cannot be found.
        /// </summary>
        private static readonly string StatsPath;
        
        /// <summary>
        /// One shared generator for the trigger roll, nerve, demand lines and the run-away
        /// resistance roll.
        /// </summary>
        private static readonly System.Random rng;
        
        /// <summary>
        /// Weapon given to the robber and selected whenever he aims.
        /// </summary>
        private const uint WEAPON_PISTOL = 453432689u;
        
        /// <summary>
        /// Selected to keep the robber's weapon out of sight during Approach and after a compliant
        /// robbery.
        /// </summary>
        private const uint WEAPON_UNARMED = 2725352035u;
        
        /// <summary>
        /// One line is drawn at random each time an encounter passes through Demand.
        /// </summary>
        private static readonly string[] _demandLines;
        
        /// <summary>
        /// Normal order is Approach, DrawWeapon, Demand, React, then ResolveComply or
        /// ResolveResist, then Depart. Approach, DrawWeapon and React can jump to ResolveResist,
        /// Approach and React can go straight to Depart, and the safety timeout forces Depart from
        /// any phase.
        /// </summary>
        private enum Phase
        {
            
            /// <summary>
            /// The robber walks toward the player with his weapon hidden.
            /// </summary>
            Approach,
            
            /// <summary>
            /// Repeated each poll until DRAW_MS passes: tasks cleared, turn issued, pistol
            /// equipped, aim forced.
            /// </summary>
            DrawWeapon,
            
            /// <summary>
            /// Runs for a single poll: speaks the line, shows the notices and moves to React.
            /// </summary>
            Demand,
            
            /// <summary>
            /// Waits for the player to comply, resist, run, or stand still until HOLD_MS.
            /// </summary>
            React,
            
            /// <summary>
            /// Takes the cash once, then sends the robber fleeing.
            /// </summary>
            ResolveComply,
            
            /// <summary>
            /// Lets ResolveOnNerve choose between fighting and fleeing.
            /// </summary>
            ResolveResist,
            
            /// <summary>
            /// Terminal phase: AdvanceEncounter returns false and PollEncounter calls EndEncounter.
            /// </summary>
            Depart,
        }
        
        /// <summary>
        /// State of one robbery. Only the instance in _enc is ever acted on.
        /// </summary>
        private sealed class Encounter
        {
            
            /// <summary>
            /// Kept as a handle so each poll re-resolves the ped, and the encounter ends once it no
            /// longer exists.
            /// </summary>
            public int RobberHandle;
            
            /// <summary>
            /// Gang name shown as the subtitle speaker, or "Stickup" when blank. A non-empty gang
            /// also raises the base nerve.
            /// </summary>
            public string Gang = "";
            
            public OtbStickup.Phase State;
            
            /// <summary>
            /// Time the current phase was entered. Every per-phase timeout is measured from it.
            /// </summary>
            public int StateAtMs;
            
            /// <summary>
            /// Time the encounter began, used only for ENCOUNTER_SAFETY_MS.
            /// </summary>
            public int StartedAtMs;
            
            /// <summary>
            /// Starts at 45 to 79 without a gang or 75 to 109 with one, plus 15 when lethal.
            /// ResolveOnNerve subtracts penalties and compares the result with 50.
            /// </summary>
            public float Nerve;
            
            /// <summary>
            /// Most the robber can take on compliance. TakeCash clamps it again to 0 to 300.
            /// </summary>
            public int Cap;
            
            /// <summary>
            /// When set, running off in React always counts as resistance, and resistance always
            /// ends with the robber fighting.
            /// </summary>
            public bool Lethal;
            
            public bool Spawned;
            
            /// <summary>
            /// Slipping score, raised or fixed at 5 for directed robberies. Each point above 4 adds
            /// 0.04 to the run-away resistance chance.
            /// </summary>
            public int Score;
            
            /// <summary>
            /// Makes sure the payout or fight-off, and its counter increment, happen at most once
            /// per encounter.
            /// </summary>
            public bool Resolved;
            
            /// <summary>
            /// Time of the last aim task, starting at 0. It throttles unforced calls to
            /// MaintainStickupAim.
            /// </summary>
            public int LastAimAtMs;
            
            /// <summary>
            /// When true, ReleaseRobber leaves an existing ped's current flee or combat task in
            /// place instead of clearing it and sending him to wander.
            /// </summary>
            public bool KeepTaskOnEnd;
        }
        
        /// <summary>
        /// The live encounter, or null. A scheduled poll that finds null stops without doing
        /// anything.
        /// </summary>
        private static OtbStickup.Encounter _enc;
        
        /// <summary>
        /// Set in OnTick when comply is pressed during React, used up by the next React poll, and
        /// cleared by BeginStickup so an earlier press cannot carry over.
        /// </summary>
        private static bool _complyLatched;
        
        /// <summary>
        /// Sets the same defaults LoadFromIni falls back to, then tries to read saved counters. A
        /// failed load leaves them at zero.
        /// </summary>
        static OtbStickup()
        {
            OtbStickup.Enabled = false;
            OtbStickup._playerRobCooldownMs = 120000;
            OtbStickup._flashCashThreshold = 2000;
            OtbStickup._haulCap = 300;
            OtbStickup._triggerScore = 4;
            
            OtbStickup._activeRobberHandle = 0;
            OtbStickup._activeRobberSpawned = false;
            OtbStickup._lastStickupAtMs = 0;
            OtbStickup._lastSpawnAtMs = 0;
            OtbStickup._lastTickMs = 0;
            OtbStickup.TimesStuckUp = 0;
            OtbStickup.CashLostToStickups = 0L;
            OtbStickup.TimesFoughtOff = 0;
            
            // Assembly.Location's directory can be null, in which case "." keeps the path relative
            // to the working directory.
            OtbStickup.StatsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "OnTheBlock_Stickup_Stats.txt");
            OtbStickup.rng = new System.Random();
            OtbStickup._demandLines = new string[]
            {
                "Run me everything in your pockets, NOW.",
                "Empty it out, fool. Don\'t play with me.",
                "You slippin out here. Hand it over.",
                "Up it. Phone, cash, all of it.",
                "You ain\'t from round here. Pay the tax."
            };
            
            OtbStickup._enc = null;
            try
            {
                // Errors from the stats file are swallowed so the static constructor never throws.
                OtbStickup.LoadStats();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Meant to be called often. The comply check comes before every gate, so it keeps working
        /// while an encounter runs even if Enabled is false or the throttle is closed.
        /// </summary>
        public static void OnTick()
        {
            // IsComplyPressed reports a press only for the frame it happens, so latching it here
            // keeps the 200 ms poll from missing a press made between polls.
            if (OtbStickup._enc != null && OtbStickup._enc.State == OtbStickup.Phase.React && OtbStickup.IsComplyPressed())
            {
                OtbStickup._complyLatched = true;
            }
            if (!OtbStickup.Enabled)
            {
                return;
            }
            
            // Any exception is logged and abandons this evaluation only.
            try
            {
                try
                {
                    // Another system's surrender or sentencing transition skips the whole check.
                    // If the query itself throws, the check goes on.
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive)
                    {
                        return;
                    }
                }
                catch
                {
                }
                
                // Differences between TickCount values stay correct across its wraparound, because
                // int subtraction wraps the same way.
                int now = Environment.TickCount;
                // The throttle comes before the cheaper gates, and _lastTickMs is set even when a
                // later gate rejects, so a full evaluation happens at most once per 4 s.
                if (OtbStickup._lastTickMs != 0 && now - OtbStickup._lastTickMs < OtbStickup.TICK_INTERVAL_MS)
                {
                    return;
                }
                OtbStickup._lastTickMs = now;
                
                // An encounter is already running.
                if (OtbStickup._activeRobberHandle != 0)
                {
                    return;
                }
                // Example: with the default 120 s cooldown, a robbery that ended at tick 500000
                // blocks new ones until tick 620000.
                if (OtbStickup._lastStickupAtMs != 0 && now - OtbStickup._lastStickupAtMs < OtbStickup._playerRobCooldownMs)
                {
                    return;
                } 
                if (OtbStickup._lastSpawnAtMs != 0 && now - OtbStickup._lastSpawnAtMs < OtbStickup.GLOBAL_DEBOUNCE_MS)
                {
                    return;
                }
                
                try
                {
                    // No robberies during combat pressure or its grace period.
                    if (OtbCombatPressure.IsHotOrGrace())
                    {
                        return;
                    }
                }
                catch
                {
                }
                try
                {
                    // No robberies while a conversation is running.
                    if (PremiumLiveDialog.IsConversationActive())
                    {
                        return;
                    }
                }
                catch
                {
                }
                
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead)
                {
                    return;
                }
                int wantedNow = 0;
                try
                {
                    // If reading the wanted level fails, it is treated as 0. Any wanted level
                    // stops the check.
                    wantedNow = Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, (Player)Game.Player);
                }
                catch
                {
                }
                if (wantedNow >= 1)
                {
                    return;
                }
                try
                {
                    // The player must be on foot. This also makes the on-foot point in the score
                    // almost certain.
                    if (player.IsInVehicle())
                    {
                        return;
                    }
                }
                catch
                {
                }
                
                int group = 0;
                try
                {
                    // Any nonzero value read from this native into group stops the check. A failed
                    // read leaves 0 and lets it pass.
                    group = Function.Call<int>((Hash)0x2107BA504071A6BB, player);
                }
                catch
                {
                }
                if (group != 0)
                {
                    return;
                }
                
                string zoneGang;
                bool crewPresent;
                bool inGangTurf;
                // ComputeSlippingScore also reports the owning gang of the zone and whether crew
                // or turf apply. OnTick uses these to scale the chance.
                int score = OtbStickup.ComputeSlippingScore(player, out zoneGang, out crewPresent, out inGangTurf);
                if (score < OtbStickup._triggerScore)
                {
                    return;
                }
                
                // 0.04 per point above 3, capped at 0.30: score 4 gives 0.04, 8 gives 0.20, 11 or
                // more gives 0.30. If TRIGGER_SCORE is set below 4, a score of 3 or less gives 0
                // and never triggers.
                double chance = Math.Max(0, Math.Min(0.30, 0.04 * (score - 3)));
                if (crewPresent)
                {
                    // Example: score 6 gives 0.12. With an active crew that becomes 0.036, and
                    // outside gang turf as well it becomes 0.0054.
                    chance *= 0.3;
                }
                if (!inGangTurf)
                {
                    chance *= 0.15;
                }
                // NextDouble lies in [0, 1), so the check continues only when the roll lands below
                // chance. A chance of 0 always returns here.
                if (OtbStickup.rng.NextDouble() >= chance)
                {
                    return;
                }
                
                string gang;
                bool spawned;
                // Null when no existing ped qualifies and no spawn was possible. The spawn quota,
                // model loading or creation can each fail.
                Ped robber = OtbStickup.PickRobber(player, zoneGang, out gang, out spawned);
                if (robber == null)
                {
                    return;
                }
                
                // The score picks the default cash cap and can make the encounter lethal.
                OtbStickup.BeginStickup(robber, gang, score, spawned);
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("Stickup.tick.ex", ex.Message);
                }
                catch
                {
                }
            }
        }
        
        /// <summary>
        /// Every key lives in the STICKUP section, and missing keys use the defaults. If reading
        /// throws partway, values assigned before that point are kept. The counters are then
        /// reloaded from the file, replacing the in-memory values whenever the file exists.
        /// </summary>
        public static void LoadFromIni(GTA.ScriptSettings ini)
        {
            try
            {
                if (ini == null)
                {
                    return;
                }
                OtbStickup.Enabled = ini.GetValue<bool>("STICKUP", "ENABLED", false);
                OtbStickup._flashCashThreshold = ini.GetValue<int>("STICKUP", "FLASH_CASH_THRESHOLD", 2000);
                int cc = ini.GetValue<int>("STICKUP", "HAUL_CAP", 300);
                // Example: HAUL_CAP 500 becomes 300. HAUL_CAP 0 makes every random encounter take
                // nothing, yet TimesStuckUp still counts them.
                OtbStickup._haulCap = Math.Max(0, Math.Min(300, cc));
                int cd = ini.GetValue<int>("STICKUP", "PLAYER_ROB_COOLDOWN_SEC", 120);
                // Seconds become milliseconds with a 10 s floor, so 5 gives 10000.
                OtbStickup._playerRobCooldownMs = Math.Max(10, cd) * 1000;
                OtbStickup._triggerScore = Math.Max(1, ini.GetValue<int>("STICKUP", "TRIGGER_SCORE", 4));
            }
            catch
            {
            }
            try
            {
                OtbStickup.LoadStats();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Starts an encounter with a chosen ped for other code. It skips Enabled, scoring, the
        /// chance roll, the cooldown and the debounce. It refuses only a missing or dead robber or
        /// player, or a live encounter. True means BeginStickup was called, and BeginStickup
        /// catches its own errors.
        /// </summary>
        public static bool TryBeginDirectedRobbery(Ped robber, int cap, string gang = "")
        {
            bool ok;
            try
            {
                if (robber == null || !robber.Exists() || robber.IsDead)
                    ok = false;
                else if (OtbStickup._activeRobberHandle != 0)
                    ok = false;
                else
                {
                    Ped player = LSL.player?.Character;
                    if (player == null || !player.Exists() || player.IsDead)
                    {
                        ok = false;
                    }
                    else
                    {
                        // With no gang given, the robber's gang profile supplies one. If there is
                        // none, the gang stays blank and the robber gets the lower base nerve.
                        if (string.IsNullOrWhiteSpace(gang))
                        {
                            try
                            {
                                PremiumNightlife.GangProfile g = PremiumNightlife.GetGangProfile(robber);
                                if (g != null)
                                {
                                    gang = g.Name ?? "";
                                }
                            }
                            catch
                            {
                            }
                        }
                        // The cap is clamped to 20..300, so 0 becomes 20 and 500 becomes 300. It
                        // is passed as capOverride, so HAUL_CAP does not lower it.
                        int c = Math.Max(20, Math.Min(300, (int)cap));
                        // A fixed score of 5 is below the lethal threshold of 6, so lethality can
                        // come only from DecideIntent. It also puts the run-away resistance chance
                        // at 0.39. Passing spawned as false makes ReleaseRobber treat the ped as
                        // one it took over.
                        OtbStickup.BeginStickup(robber, gang ?? "", 5, false, c);
                        ok = true;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("Stickup.direct.ex", ex.Message);
                }
                catch
                {
                }
                ok = false;
            }
            return ok;
        }
        
        /// <summary>
        /// Clears the encounter and all timers. Zeroing _lastStickupAtMs lets the next tick pass
        /// the cooldown check at once. Statistics are kept.
        /// </summary>
        public static void Reset()
        {
            try
            {
                // ReleaseRobber reads _activeRobberHandle and _enc.KeepTaskOnEnd, so it must run
                // before they are cleared.
                OtbStickup.ReleaseRobber();
            }
            catch
            {
            }
            // A poll already scheduled will find _enc null and stop without calling EndEncounter.
            OtbStickup._enc = null;
            OtbStickup._activeRobberHandle = 0;
            OtbStickup._activeRobberSpawned = false;
            
            OtbStickup._lastStickupAtMs = 0;
            OtbStickup._lastSpawnAtMs = 0;
            OtbStickup._lastTickMs = 0;
        }
        
        /// <summary>
        /// Clears everything Reset clears, zeroes the three counters and writes them, so the file
        /// also reads zero afterwards.
        /// </summary>
        public static void Wipe()
        {
            OtbStickup.Reset();
            OtbStickup.TimesStuckUp = 0;
            OtbStickup.CashLostToStickups = 0L;
            OtbStickup.TimesFoughtOff = 0;
            try
            {
                OtbStickup.SaveStats();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Points: on foot 1, no crew and no friendly ped nearby 2, health under 40% 2, in an owned
        /// zone 2, gang rep at or below -60 2 or at or below -30 1, the value read into hour at
        /// night 1, cash above 10000 2 or above the threshold 1, for at most 12. Each check sits in
        /// its own try, so a failure just forfeits its points. Example: alone on foot at night in
        /// turf with rep -40 and 3000 cash scores 8.
        /// </summary>
        private static int ComputeSlippingScore(Ped pc, out string zoneGang, out bool crewPresent, out bool inGangTurf)
        {
            zoneGang = "";
            crewPresent = false;
            inGangTurf = false;
            int score = 0;
            try
            {
                string zone = "";
                try
                {
                    // A failed lookup leaves the zone empty. That skips both the zero-score exits
                    // and the turf points.
                    zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pc.Position.X, pc.Position.Y, pc.Position.Z) ?? "";
                }
                catch
                {
                }
                
                try
                {
                    if (!string.IsNullOrEmpty(zone))
                    {
                        // A zone the player has captured, or one owned by the player's own
                        // faction, returns 0 with the out values still at their defaults. OnTick
                        // then stops, since its trigger score is at least 1. This comparison is
                        // case-sensitive.
                        if (OtbBlockTakeover.IsPlayerCaptured(zone))
                        {
                            return 0;
                        }
                        string cover = OtbGangTerritory.ZoneOwnerGang(zone);
                        string pf = OtbPlayerGang.PlayerUmbrellaFaction ?? "";
                        if (!string.IsNullOrEmpty(cover) && cover == pf)
                        {
                            return 0;
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    if (!pc.IsInVehicle()) score++;
                }
                catch
                {
                }
                
                bool crew = false;
                try
                {
                    crew = OtbCrew.HasActiveCrew();
                }
                catch
                {
                }
                crewPresent = crew;
                bool friend = false;
                try
                {
                    // Counts peds sharing the player's relationship group. Either that or an
                    // active crew removes the two isolation points.
                    friend = OtbStickup.FriendlyPedsNear(pc) > 0;
                }
                catch
                {
                }
                if (!crew && !friend)
                {
                    score += 2;
                }
                try
                {
                    int hp = pc.Health;
                    int mx = pc.MaxHealth;
                    // Example: 70 of 200 health is 0.35, so two points. A health of 0 earns
                    // nothing.
                    if (mx > 0 && hp > 0 && (hp / (float)mx) < 0.4f)
                    {
                        score += 2;
                    }
                }
                catch
                {
                }
                
                try
                {
                    if (!string.IsNullOrEmpty(zone))
                    {
                        // A non-empty owner marks the player as in gang turf and names the gang
                        // that OnTick passes to PickRobber and BeginStickup.
                        string owner = OtbGangTerritory.ZoneOwnerGang(zone);
                        if (!string.IsNullOrEmpty(owner))
                        {
                            inGangTurf = true;
                            zoneGang = owner;
                            score += 2;
                            int rep = 0;
                            try
                            {
                                rep = OtbCore.GetGangRep(owner);
                            }
                            catch
                            {
                            }
                            // Reputation with the owning gang adds two points at or below -60, one
                            // point from -59 to -30, and none above that.
                            if (rep <= -60)
                            {
                                score += 2;
                            }
                            else
                            {
                                if (rep <= -30)
                                {
                                    score++;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                
                try
                {
                    // The value read from this native goes into hour. Values 20 to 23 and 0 to 5
                    // add a point.
                    int hour = Function.Call<int>((Hash)0x25223CA6B4D20B7F);
                    if (hour >= 20 || hour < 6)
                    {
                        score++;
                    }
                }
                catch
                {
                }
                
                try
                {
                    // Example: with the default threshold of 2000, a player with 2500 gets one
                    // point, 12000 gets two, and 2000 gets none.
                    int money = Game.Player.Money;
                    if (money > 10000)
                        score += 2;
                    else if (money > OtbStickup._flashCashThreshold)
                        score++;
                }
                catch
                {
                }
            }
            catch
            {
            }
            return score;
        }
        
        /// <summary>
        /// Counts live, non-police peds from the cached 20-unit pool whose relationship group hash
        /// matches pc's. It is used for the player when scoring and for the robber in
        /// ResolveOnNerve. If pc's hash cannot be read, peds are compared against 0.
        /// </summary>
        private static int FriendlyPedsNear(Ped pc)
        {
            int n = 0;
            try
            {
                Ped[] pool = OtbNearbyCache.GetCached(20f);
                if (pool == null)
                {
                    return 0;
                }
                int mg = 0;
                try
                {
                    mg = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, pc);
                }
                catch
                {
                }
                for (int i = 0; i < pool.Length; i++)
                {
                    Ped p = pool[i];
                    // pc itself is in the pool and must not count as its own friend.
                    if (p == null || p == pc)
                    {
                        continue;
                    }
                    try
                    {
                        if (!p.Exists() || p.IsDead)
                        {
                            continue;
                        }
                        if (LsFunctions.IsPolice(p))
                        {
                            continue;
                        }
                        if (Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, p) == mg)
                        {
                            n++;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return n;
        }
        
        /// <summary>
        /// Prefers the nearest qualifying ped from the cached 30-unit pool. Only when none
        /// qualifies does it spawn a new one, which needs a spawn-quota claim. The returned gang
        /// comes from the zone when known, otherwise from the chosen ped's profile. It is left
        /// blank for a spawned ped.
        /// </summary>
        private static Ped PickRobber(Ped pc, string zoneGang, out string gang, out bool spawned)
        {
            gang = zoneGang ?? "";
            spawned = false;
            try
            {
                Ped[] pool = OtbNearbyCache.GetCached(30f);
                if (pool != null)
                {
                    Vector3 mine = pc.Position;
                    Ped best = null;
                    // Starting one unit past the pool radius lets any pooled ped win the first
                    // comparison. Because the comparison is strict, a tie keeps the earlier ped in
                    // the pool.
                    float bestDist = (30f + 1f);
                    for (int i = 0; i < pool.Length; i++)
                    {
                        Ped p = pool[i];
                        if (p == null)
                        {
                            continue;
                        }
                        try
                        {
                            if (!p.Exists() || p.IsDead)
                            {
                                continue;
                            }
                            if (p.IsPlayer || !p.IsHuman)
                            {
                                continue;
                            }
                            if (LsFunctions.IsPolice(p))
                            {
                                continue;
                            }
                            if (p.IsInVehicle())
                            {
                                continue;
                            }
                            if (p.IsInCombat || p.IsFleeing)
                            {
                                continue;
                            }
                            // Peds already under OtbGangIntent control are left to it.
                            if (OtbGangIntent.IsManaged(p.Handle))
                            {
                                continue;
                            }
                            try
                            {
                                // Peds in the player's relationship group are treated as friendly
                                // and skipped.
                                if (Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, p) == Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, pc))
                                {
                                    continue;
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                int myGroup = Function.Call<int>(Hash.GET_PED_GROUP_INDEX, pc);
                                // A group index of -1 means the player leads no group, so the
                                // membership check is skipped.
                                if (myGroup != -1 && Function.Call<bool>(Hash.IS_PED_GROUP_MEMBER, p, myGroup))
                                {
                                    continue;
                                }
                            }
                            catch
                            {
                            }
                            
                            bool member = false;
                            string pg = "";
                            try
                            {
                                PremiumNightlife.GangProfile prof = PremiumNightlife.GetGangProfile(p);
                                if (prof != null) pg = prof.Name ?? "";
                                member = !string.IsNullOrEmpty(pg);
                            }
                            catch
                            {
                            }
                            try
                            {
                                string myFaction = OtbPlayerGang.PlayerUmbrellaFaction ?? "";
                                // A ped whose gang profile matches the player's faction, ignoring
                                // case, is never chosen.
                                if (!string.IsNullOrEmpty(myFaction) && member && string.Equals(pg, myFaction, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                            }
                            catch
                            {
                            }
                            bool blocky = false;
                            try
                            {
                                // A ped with no gang profile still qualifies when this native,
                                // called with argument 7, returns true.
                                blocky = Function.Call<bool>((Hash)0x475768A975D5AD17, p, 7);
                            }
                            catch
                            {
                            }
                            if (!(member || blocky))
                            {
                                continue;
                            }
                            float dd = p.Position.DistanceTo(mine);
                            if (dd < bestDist)
                            {
                                bestDist = dd;
                                best = p;
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (best != null)
                    {
                        // The zone's owner takes priority as the gang name. The ped's own profile
                        // fills in only when the zone had none.
                        if (string.IsNullOrEmpty(gang))
                        {
                            try
                            {
                                PremiumNightlife.GangProfile prof = PremiumNightlife.GetGangProfile(best);
                                if (prof != null) gang = prof.Name ?? "";
                            }
                            catch
                            {
                            }
                        }
                        spawned = false;
                        return best;
                    }
                }
            }
            catch
            {
            }
            
            try
            {
                bool okSpawn = false;
                try
                {
                    // With no quota claim there is no spawn, and OnTick gives up for this
                    // evaluation.
                    okSpawn = OtbSpawnQuota.TryClaim("stickup");
                }
                catch
                {
                }
                if (!okSpawn)
                {
                    return null;
                }
                Vector3 spot = pc.Position;
                // A random point about 18 units away, moved to the nearest vehicle node when one
                // is found. A zero result from the node lookup is ignored and the random point is
                // kept.
                Vector3 at = spot.Around(18f);
                try
                {
                    OutputArgument oa = new OutputArgument();
                    if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, at.X, at.Y, at.Z, oa, 1, 3f, 0f))
                    {
                        Vector3 rd = oa.GetResult<Vector3>();
                        if (rd != Vector3.Zero)
                            at = rd;
                    }
                }
                catch
                {
                }
                Ped made = null;
                try
                {
                    // Request is not waited on. If the model is not loaded yet, no ped is created
                    // and null is returned, and a later evaluation can succeed once it has loaded.
                    Model mdl = new Model((PedHash)0x23B88069u);
                    if (!mdl.IsLoaded)
                    {
                        mdl.Request();
                    }
                    if (mdl.IsLoaded)
                    {
                        made = World.CreatePed(mdl, at);
                        try
                        {
                            mdl.MarkAsNoLongerNeeded();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                if (made == null || !made.Exists())
                {
                    return null;
                }
                
                try
                {
                    // Persistence keeps the game from removing the robber mid-encounter.
                    // ReleaseRobber later decides whether to let him go.
                    made.IsPersistent = true;
                }
                catch
                {
                }
                try
                {
                    // The default here only sets the look. The returned gang stays blank, so the
                    // encounter uses the lower base nerve and the "Stickup" speaker label.
                    OtbGangDrip.ApplyTo(made, string.IsNullOrEmpty(gang) ? "Ballas" : gang);
                }
                catch
                {
                }
                try
                {
                    OtbThreatTier.Apply(made, OtbThreatTier.Tier.GangSeasoned);
                }
                catch
                {
                }
                
                try
                {
                    OtbFactionRel.MakeCopHuntedAttacker(made);
                }
                catch
                {
                }
                // Set only after a successful spawn, so failed attempts do not delay the next
                // evaluation.
                OtbStickup._lastSpawnAtMs = Environment.TickCount;
                spawned = true;
                return made;
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("Stickup.pick.ex", ex.Message);
                }
                catch
                {
                }
            }
            return null;
        }
        
        /// <summary>
        /// Claims the single encounter slot, prepares the robber and starts polling. The first
        /// state check happens one poll later. Example caps: with capOverride 0, score 4 gives
        /// min(300, 200) = 200 and score 8 gives min(300, 320) = 300. A positive override is
        /// clamped to 20..300 instead.
        /// </summary>
        private static void BeginStickup(Ped robber, string gang, int score, bool spawned, int capOverride = 0)
        {
            try
            {
                int now = Environment.TickCount;
                int robberHandle = robber.Handle;
                
                bool lethal;
                try
                {
                    // Lethal when the score is 6 or more, or when the gang's intent comes back
                    // lethal. If DecideIntent throws, only the score decides.
                    lethal = score >= 6 || OtbGangIntent.DecideIntent(gang) == OtbGangIntent.Intent.Lethal;
                }
                catch
                {
                    lethal = score >= 6;
                }
                int cap = capOverride > 0
                    ? Math.Max(20, Math.Min(300, capOverride))
                    : Math.Min(OtbStickup._haulCap, 80 + score * 30);
                // rng.Next(0, 35) adds 0 to 34. Example: a gang robber with a roll of 10 who is
                // lethal gets 75 + 10 + 15 = 100.
                float nerve = (!string.IsNullOrEmpty(gang) ? 75f : 45f) + OtbStickup.rng.Next(0, 35);
                if (lethal)
                {
                    nerve += 15f;
                }
                OtbStickup.Encounter e = new OtbStickup.Encounter();
                e.RobberHandle = robberHandle;
                e.State = (OtbStickup.Phase.Approach);
                e.StateAtMs = now;
                e.StartedAtMs = now;
                e.Gang = gang ?? "";
                e.Nerve = nerve;
                e.Cap = cap;
                e.Lethal = lethal;
                e.Spawned = spawned;
                e.Score = score;
                OtbStickup._enc = e;
                // Cleared so a comply press left over from an earlier encounter cannot resolve
                // this one.
                OtbStickup._complyLatched = false;
                OtbStickup._activeRobberHandle = robberHandle;
                OtbStickup._activeRobberSpawned = spawned;
                
                try
                {
                    // Registers the robber with no amount. TakeCash registers him again with the
                    // actual take.
                    OtbVendettaTracker.MarkRobber(robber, 0);
                }
                catch
                {
                }
                try
                {
                    // Turned back off in ReleaseRobber for both spawned and existing robbers.
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, robber, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, robber, true);
                }
                catch
                {
                }
                try
                {
                    // The pistol is given here, but the next call selects unarmed, so the robber
                    // walks up without a visible gun.
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, robber, OtbStickup.WEAPON_PISTOL, 90, false, false);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, robber, OtbStickup.WEAPON_UNARMED, true);
                }
                catch
                {
                }
                Ped player = LSL.player?.Character;
                if (player != null)
                {
                    try
                    {
                        // The offset is (0, 2.2, 0) from the player with a 12 s task timeout.
                        // Approach's own 15 s timeout handles a robber who stops short.
                        robber.Task.GoTo((Entity)player, new Vector3(0f, 2.2f, 0f), 12000);
                    }
                    catch
                    {
                    }
                }
                
                try
                {
                    OtbCrashTrail.Log("Stickup.begin", (gang ?? "opp") + " score=" + score + (spawned ? " spawned" : " retasked") + (lethal ? " lethal" : ""));
                }
                catch
                {
                }
                try
                {
                    OtbConvoLog.Log("Stickup.begin", "gang=" + gang + " score=" + score + " cap=" + cap);
                }
                catch
                {
                }
                // Any exception before this point leaves no poll running. _enc and the handle may
                // already be set by then.
                OtbStickup.PollEncounter();
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("Stickup.beginEnc.ex", ex.Message);
                }
                catch
                {
                }
            }
        }
        
        /// <summary>
        /// Each callback reschedules the next one only when AdvanceEncounter returns true. Every
        /// other outcome except a null _enc ends in EndEncounter: a lost ped, a transition, false
        /// from AdvanceEncounter, or an exception. If scheduling itself throws, the encounter ends
        /// at once.
        /// </summary>
        private static void PollEncounter()
        {
            try
            {
                OtbMainThread.ScheduleIn(OtbStickup.POLL_MS, () =>
                {
                    try
                    {
                        OtbStickup.Encounter e = OtbStickup._enc;
                        if (e == null)
                        {
                            return;
                        }
                        try
                        {
                            // Surrender or sentencing ends the robbery immediately, with no payout
                            // and no counters changed.
                            if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive)
                            {
                                OtbStickup.EndEncounter();
                                return;
                            }
                        }
                        catch
                        {
                        }
                        Ped robber = Entity.FromHandle(e.RobberHandle) as Ped;
                        Ped player = LSL.player?.Character;
                        // A dead or vanished robber or player ends the encounter. With spawned
                        // robbers this also marks the body as no longer needed.
                        if (robber == null || player == null || !robber.Exists() || !player.Exists() || robber.IsDead || player.IsDead)
                        {
                            OtbStickup.EndEncounter();
                            return;
                        }
                        int now = Environment.TickCount;
                        // After 45 s the phase is forced to Depart, so this same poll's
                        // AdvanceEncounter returns false and the encounter ends.
                        if ((now - e.StartedAtMs) > OtbStickup.ENCOUNTER_SAFETY_MS)
                        {
                            if (e.State != (OtbStickup.Phase.Depart))
                            {
                                e.State = (OtbStickup.Phase.Depart);
                                e.StateAtMs = now;
                            }
                        }
                        // Distance is measured once per poll and shared by all the range checks in
                        // AdvanceEncounter.
                        float d = robber.Position.DistanceTo(player.Position);
                        bool keepPolling = OtbStickup.AdvanceEncounter(e, robber, player, d, now);
                        if (keepPolling)
                        {
                            OtbStickup.PollEncounter();
                        }
                        else
                        {
                            OtbStickup.EndEncounter();
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            OtbCrashTrail.Log("Stickup.poll.ex", ex.Message);
                        }
                        catch
                        {
                        }
                        OtbStickup.EndEncounter();
                    }
                });
            }
            catch
            {
                try
                {
                    OtbStickup.EndEncounter();
                }
                catch
                {
                }
            }
        }
        
        /// <summary>
        /// Performs one step per poll and returns false only in Depart. Most transitions just set
        /// the phase, and its effects run on the next poll 200 ms later. So a React decision takes
        /// effect one poll later, and the encounter ends on the poll after that.
        /// </summary>
        private static bool AdvanceEncounter(OtbStickup.Encounter e, Ped robber, Ped player, float d, int now)
        {
            OtbStickup.Phase step = e.State;
            switch (step)
            {
                case OtbStickup.Phase.Approach:
                {
                    // Checked first, so aiming at or hitting the robber while he walks up skips
                    // the demand and goes straight to resolving.
                    if (OtbStickup.DetectResistance(robber, player, d))
                    {
                        e.State = (OtbStickup.Phase.ResolveResist);
                        e.StateAtMs = now;
                        return true;
                    }
                    bool has = false;
                    try
                    {
                        // Both conditions must hold. A robber in range without this line-of-sight
                        // result keeps approaching until the timeout.
                        has = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY_IN_FRONT, robber, player, 17);
                    }
                    catch
                    {
                    }
                    if (d <= OtbStickup.CONFRONT_RANGE && has)
                    {
                        e.State = (OtbStickup.Phase.DrawWeapon);
                        e.StateAtMs = now;
                    }
                    else
                    {
                        // StateAtMs still holds the start time while in Approach, so this measures
                        // the whole walk-up.
                        if ((now - e.StateAtMs) > OtbStickup.APPROACH_TIMEOUT_MS)
                        {
                            e.State = (OtbStickup.Phase.Depart);
                            e.StateAtMs = now;
                        }
                    }
                    return true;
                }
                case OtbStickup.Phase.DrawWeapon:
                {
                    if (OtbStickup.DetectResistance(robber, player, d))
                    {
                        e.State = (OtbStickup.Phase.ResolveResist);
                        e.StateAtMs = now;
                        return true;
                    }
                    // Runs on every DrawWeapon poll. With 200 ms polls and DRAW_MS 700, that is
                    // about four times, at 200, 400, 600 and 800 ms, before Demand.
                    OtbStickup.DrawAndAim(e, robber, player, now);
                    if ((now - e.StateAtMs) >= OtbStickup.DRAW_MS)
                    {
                        e.State = (OtbStickup.Phase.Demand);
                        e.StateAtMs = now;
                    }
                    return true;
                }
                case OtbStickup.Phase.Demand:
                {
                    // Forced, so the aim is fresh when the line is spoken, whatever LastAimAtMs
                    // holds.
                    OtbStickup.MaintainStickupAim(e, robber, player, now, true);
                    string line = OtbStickup._demandLines[OtbStickup.rng.Next(OtbStickup._demandLines.Length)];
                    string g = string.IsNullOrWhiteSpace(e.Gang) ? "Stickup" : e.Gang;
                    try
                    {
                        // The subtitle lasts TICK_INTERVAL_MS, 4 s, so it usually covers the first
                        // React polls.
                        Screen.ShowSubtitle("~r~" + g + "~s~: \"" + line + "\"", OtbStickup.TICK_INTERVAL_MS);
                    }
                    catch
                    {
                    }
                    try
                    {
                        PremiumLiveDialog.PublicSpeakAsPed(robber, line);
                    }
                    catch
                    {
                    }
                    try
                    {
                        UI.Notify("~r~You got caught slipping.~s~ " + g + " is on you.");
                    }
                    catch
                    {
                    }
                    // Demand passes to React within this single poll, so the line and notices
                    // appear only once per encounter.
                    OtbStickup.ShowStickupHelp();
                    e.State = (OtbStickup.Phase.React);
                    e.StateAtMs = now;
                    return true;
                }
                case OtbStickup.Phase.React:
                {
                    OtbStickup.MaintainStickupAim(e, robber, player, now, false);
                    OtbStickup.ShowStickupHelp();
                    // Comply is checked before resistance, so pressing comply on the same poll as
                    // shooting counts as compliance.
                    if (OtbStickup._complyLatched || OtbStickup.IsComplyPressed())
                    {
                        OtbStickup._complyLatched = false;
                        e.State = (OtbStickup.Phase.ResolveComply);
                        e.StateAtMs = now;
                        return true;
                    }
                    if (OtbStickup.DetectResistance(robber, player, d))
                    {
                        e.State = (OtbStickup.Phase.ResolveResist);
                        e.StateAtMs = now;
                        return true;
                    }
                    // Example: at score 7 a non-lethal robber treats a player who ran as resisting
                    // with probability 0.35 + 0.12 = 0.47. Otherwise the player breaks away with
                    // no payout and no counter change.
                    if (d > OtbStickup.PANIC_RESIST_DIST)
                    {
                        bool resist = e.Lethal || OtbStickup.rng.NextDouble() < (OtbStickup.CONFRONT_POPOFF_CHANCE + 0.04 * Math.Max(0, e.Score - 4));
                        if (resist)
                        {
                            e.State = (OtbStickup.Phase.ResolveResist);
                            e.StateAtMs = now;
                            return true;
                        }
                        try
                        {
                            Screen.ShowSubtitle("~g~You broke away.~s~", 1800);
                        }
                        catch
                        {
                        }
                        e.State = (OtbStickup.Phase.Depart);
                        e.StateAtMs = now;
                        return true;
                    }
                    else
                    {
                        // Staying within 12 units without acting for more than 9 s is treated as
                        // compliance.
                        if ((now - e.StateAtMs) > OtbStickup.HOLD_MS)
                        {
                            e.State = (OtbStickup.Phase.ResolveComply);
                            e.StateAtMs = now;
                        }
                    }
                    return true;
                }
                case OtbStickup.Phase.ResolveComply:
                {
                    if (!e.Resolved)
                    {
                        // Runs even when the player has no cash. TakeCash then takes nothing, but
                        // TimesStuckUp still goes up.
                        OtbStickup.TakeCash(robber, e.Cap);
                        e.Resolved = true;
                        OtbStickup.TimesStuckUp++;
                        try
                        {
                            OtbStickup.SaveStats();
                        }
                        catch
                        {
                        }
                        // Stops ReleaseRobber from clearing the flee task set below for a ped that
                        // was taken over.
                        e.KeepTaskOnEnd = true;
                        try
                        {
                            Function.Call(Hash.CLEAR_PED_TASKS, robber);
                        }
                        catch
                        {
                        }
                        try
                        {
                            Function.Call(Hash.SET_CURRENT_PED_WEAPON, robber, OtbStickup.WEAPON_UNARMED, true);
                        }
                        catch
                        {
                        }
                        try
                        {
                            robber.Task.ReactAndFlee(player);
                        }
                        catch
                        {
                        }
                    }
                    e.State = (OtbStickup.Phase.Depart);
                    e.StateAtMs = now;
                    return true;
                }
                case OtbStickup.Phase.ResolveResist:
                {
                    if (!e.Resolved)
                    {
                        // Both the fight and the flee outcome count as fought off.
                        OtbStickup.ResolveOnNerve(e, robber, player);
                        e.Resolved = true;
                        OtbStickup.TimesFoughtOff++;
                        try
                        {
                            OtbStickup.SaveStats();
                        }
                        catch
                        {
                        }
                    }
                    e.State = (OtbStickup.Phase.Depart);
                    e.StateAtMs = now;
                    return true;
                }
                case OtbStickup.Phase.Depart:
                {
                    // False tells PollEncounter to stop and call EndEncounter.
                    return false;
                }
                default:
                {
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Clearing tasks first cancels the approach GoTo, so the turn and the forced aim take
        /// over. Giving the pistol with its last argument true and then selecting it brings the gun
        /// out.
        /// </summary>
        private static void DrawAndAim(OtbStickup.Encounter e, Ped robber, Ped player, int now)
        {
            try
            {
                Function.Call(Hash.CLEAR_PED_TASKS, robber);
            }
            catch
            {
            }
            try
            {
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, robber, player, OtbStickup.DRAW_MS);
            }
            catch
            {
            }
            try
            {
                Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, robber, true);
            }
            catch
            {
            }
            try
            {
                Function.Call(Hash.GIVE_WEAPON_TO_PED, robber, OtbStickup.WEAPON_PISTOL, 120, false, true);
            }
            catch
            {
            }
            try
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, robber, OtbStickup.WEAPON_PISTOL, true);
            }
            catch
            {
            }
            OtbStickup.MaintainStickupAim(e, robber, player, now, true);
        }
        
        /// <summary>
        /// With force the throttle is skipped. Otherwise the aim task is reissued at most every 1.2
        /// s. Each task lasts 11.5 s, well beyond the refresh gap.
        /// </summary>
        private static void MaintainStickupAim(OtbStickup.Encounter e, Ped robber, Ped player, int now, bool force)
        {
            try
            {
                if (!force)
                {
                    if ((now - e.LastAimAtMs) < OtbStickup.AIM_REFRESH_MS)
                    {
                        return;
                    }
                }
                try
                {
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, robber, OtbStickup.WEAPON_PISTOL, true);
                }
                catch
                {
                }
                try
                {
                    Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, robber, player, 11500, false);
                }
                catch
                {
                }
                // Updated only on reissue, so unforced calls measure from the last real aim.
                e.LastAimAtMs = now;
            }
            catch
            {
            }
        }
        
        private static void ShowStickupHelp()
        {
            try
            {
                // Shown in Demand and again on every React poll.
                LsFunctions.DisplayHelpText("~INPUT_CONTEXT~ comply. Aim, shoot, swing, or run to resist.");
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Reports a press only on the frame it happens. If the compat wrapper throws, the raw
        /// control query is tried, and false comes back only when both fail.
        /// </summary>
        private static bool IsComplyPressed()
        {
            try
            {
                return GameCompat.IsControlJustPressed(2, Control.Context);
            }
            catch
            {
            }
            try
            {
                return Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 2, 51);
            }
            catch
            {
            }
            return false;
        }
        
        /// <summary>
        /// Resistance is any of these: the player free-aiming at this robber, or shooting at
        /// anything, within 28 units; melee combat within 8 units; or the robber having been
        /// damaged by the player at any distance. Aiming at some other ped within 28 does not
        /// count.
        /// </summary>
        private static bool DetectResistance(Ped robber, Ped player, float d)
        {
            try
            {
                bool shot = false;
                try
                {
                    // Gates both aim and shooting. Past 28 units neither counts, though damage
                    // still does.
                    shot = (player.IsShooting || Game.Player.IsAiming) && d < 28f;
                }
                catch
                {
                }
                if (shot)
                {
                    if (Game.Player.IsAiming)
                    {
                        try
                        {
                            if (Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player))
                            {
                                OutputArgument oa = new OutputArgument();
                                // The output argument holds the aimed-at entity's handle, which is
                                // compared with the robber's.
                                if (Function.Call<bool>(Hash.GET_ENTITY_PLAYER_IS_FREE_AIMING_AT, Game.Player, oa))
                                {
                                    Entity te = Entity.FromHandle(oa.GetResult<int>());
                                    if (te != null && te.Handle == robber.Handle)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Shooting counts even when the aim target is someone else.
                    if (player.IsShooting)
                    {
                        return true;
                    }
                }
                bool shoved = false;
                try
                {
                    shoved = Function.Call<bool>(Hash.IS_PED_IN_MELEE_COMBAT, player);
                }
                catch
                {
                }
                // Melee anywhere within 8 units counts, even against another ped.
                if (shoved && d < 8f)
                {
                    return true;
                }
                bool swung = false;
                try
                {
                    swung = robber.HasBeenDamagedBy(player);
                }
                catch
                {
                }
                if (swung)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
        
        /// <summary>
        /// Nerve minus penalties: health below half costs (0.5 - fraction) * 30, so 20% health
        /// costs 9; no friendly ped near the robber costs 4; an active player crew costs 8. The
        /// robber fights if lethal or if 50 or more remains. Example: a gang robber's floor of 75,
        /// minus the full 27, is 48, so he flees.
        /// </summary>
        private static void ResolveOnNerve(OtbStickup.Encounter e, Ped robber, Ped player)
        {
            try
            {
                float score = e.Nerve;
                try
                {
                    // The health fraction is kept between 0 and 1, and MaxHealth is at least 1 so
                    // the division stays finite.
                    float frac = Math.Max(0f, Math.Min(1f, robber.Health / Math.Max(1f, (float)robber.MaxHealth)));
                    if (frac < 0.5f)
                        score -= (0.5f - frac) * OtbStickup.SCAN_RADIUS;
                }
                catch
                {
                }
                // Friends are counted in the robber's own relationship group, not the player's.
                int friends = OtbStickup.FriendlyPedsNear(robber);
                if (friends == 0)
                {
                    score -= 4f;
                }
                bool crew = false;
                try
                {
                    crew = OtbCrew.HasActiveCrew();
                }
                catch
                {
                }
                if (crew)
                {
                    score -= 8f;
                }
                bool violent = e.Lethal || (score >= 50f);
                if (violent)
                {
                    // Both branches keep the new task so ReleaseRobber does not override it.
                    e.KeepTaskOnEnd = true;
                    try
                    {
                        Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, robber, true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        // 200 rounds, drawn at once.
                        Function.Call(Hash.GIVE_WEAPON_TO_PED, robber, OtbStickup.WEAPON_PISTOL, 200, false, true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_CURRENT_PED_WEAPON, robber, OtbStickup.WEAPON_PISTOL, true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, robber, 5, true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, robber, 46, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Marks the attacker for police attention, as a spawned robber was marked
                        // at creation.
                        OtbFactionRel.MakeCopHuntedAttacker(robber);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_PED_COMBAT_ABILITY, robber, 2);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, robber, 2);
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Direct combat against the player with the given flag values.
                        robber.Task.Combat(player, (TaskCombatFlags)0, (TaskThreatResponseFlags)16);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Screen.ShowSubtitle("~r~Wrong move.~s~", 2500);
                    }
                    catch
                    {
                    }
                    try
                    {
                        OtbCrashTrail.Log("Stickup.resist", "shoot nerve=" + (int)score);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    e.KeepTaskOnEnd = true;
                    try
                    {
                        // Strips every weapon, which matches the subtitle about dropping the gun.
                        Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, robber, true);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, robber, 0, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Flee from the player up to 120 units with no time limit.
                        Function.Call(Hash.TASK_SMART_FLEE_PED, robber, player, 120f, (-1), false, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Screen.ShowSubtitle("~g~He folded.~s~ Dropped his strap and ran.", 2500);
                    }
                    catch
                    {
                    }
                    try
                    {
                        OtbCrashTrail.Log("Stickup.resist", "flee nerve=" + (int)score);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbCrashTrail.Log("Stickup.resolve.ex", ex.Message);
                }
                catch
                {
                }
            }
        }
        
        /// <summary>
        /// take = min(max(20, cash / 10), cash, cap clamped to 0..300). Example: cash 5000 with cap
        /// 200 gives 200; cash 150 gives 20; cash 10 gives 10; cap 0 takes nothing. A zero or
        /// negative balance returns before any notice.
        /// </summary>
        private static void TakeCash(Ped robber, int cap)
        {
            try
            {
                int have = 0;
                try
                {
                    have = Game.Player.Money;
                }
                catch
                {
                }
                if (have <= 0)
                {
                    return;
                }
                int c = Math.Min(300, Math.Max(0, cap));
                int pct = Math.Max(20, have / 10);
                int take = Math.Min(pct, Math.Min(have, c));
                if (take <= 0)
                {
                    return;
                }
                // Reads the balance before and after writing it. If it dropped by less than take,
                // the remainder is subtracted again. Example: before 1000, take 100, after 950
                // leads to another 50 off.
                int before = Game.Player.Money;
                try
                {
                    Game.Player.Money = Math.Max(0, before - take);
                }
                catch
                {
                }
                int after = Game.Player.Money;
                int loss = before - after;
                if (loss < take)
                {
                    try
                    {
                        Game.Player.Money = Math.Max(0, Game.Player.Money - (take - loss));
                    }
                    catch
                    {
                    }
                }
                try
                {
                    if (robber != null)
                    {
                        // The amount taken is added to the robber's own money.
                        robber.Money = robber.Money + take;
                    }
                }
                catch
                {
                }
                try
                {
                    UI.Notify("~r~-$" + take + "~s~ taken. You got taxed for slippin.");
                }
                catch
                {
                }
                // Adds the computed take, not the measured drop in the player's balance.
                OtbStickup.CashLostToStickups = OtbStickup.CashLostToStickups + (long)take;
                try
                {
                    OtbConvoLog.Log("Stickup.taxed", "$" + take);
                }
                catch
                {
                }
                try
                {
                    OtbCore.NoteKeyEvent(robber, "Robbed the player of $" + take + ".");
                }
                catch
                {
                }
                try
                {
                    // Registers the robber again, now with the amount, after BeginStickup
                    // registered him with 0.
                    OtbVendettaTracker.MarkRobber(robber, take);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// ReleaseRobber runs before the slot is cleared because it reads the handle and _enc. The
        /// cooldown counts from the end of the encounter, not its start.
        /// </summary>
        private static void EndEncounter()
        {
            try
            {
                OtbStickup.ReleaseRobber();
            }
            catch
            {
            }
            OtbStickup._enc = null;
            OtbStickup._activeRobberHandle = 0;
            OtbStickup._activeRobberSpawned = false;
            OtbStickup._lastStickupAtMs = Environment.TickCount;
        }
        
        /// <summary>
        /// Spawned robbers: on a vendetta list they stay persistent and keep their task, otherwise
        /// they are marked no longer needed. Existing robbers: on a vendetta list they are made
        /// persistent and keep their task; otherwise, unless KeepTaskOnEnd is set, their tasks are
        /// cleared and they wander. Either way events are unblocked again.
        /// </summary>
        private static void ReleaseRobber()
        {
            int h = OtbStickup._activeRobberHandle;
            if (h == 0)
            {
                return;
            }
            try
            {
                Entity e = Entity.FromHandle(h);
                if (e == null || !e.Exists())
                {
                    return;
                }
                bool keep = false;
                try
                {
                    // Every resolve path sets KeepTaskOnEnd. Clearing and wandering therefore
                    // applies to encounters that end unresolved, such as a timeout, a breakaway,
                    // an interruption or Reset.
                    keep = OtbStickup._enc != null && OtbStickup._enc.KeepTaskOnEnd;
                }
                catch
                {
                }
                bool shitList = false;
                try
                {
                    Ped rp = e as Ped;
                    shitList = rp != null && OtbVendettaTracker.IsVendettaTarget(rp);
                }
                catch
                {
                }
                if (OtbStickup._activeRobberSpawned)
                {
                    Ped rp = e as Ped;
                    if (rp != null)
                    {
                        try
                        {
                            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, rp, false);
                        }
                        catch
                        {
                        }
                    }
                    if (shitList)
                    {
                        try
                        {
                            e.IsPersistent = true;
                        }
                        catch
                        {
                        }
                        Ped pk = e as Ped;
                        if (pk != null)
                        {
                            try
                            {
                                pk.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // Hands the spawned ped back to the game, which may then remove it.
                            e.MarkAsNoLongerNeeded();
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    Ped rp = e as Ped;
                    if (rp != null)
                    {
                        try
                        {
                            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, rp, false);
                        }
                        catch
                        {
                        }
                        if (shitList)
                        {
                            try
                            {
                                e.IsPersistent = true;
                            }
                            catch
                            {
                            }
                            try
                            {
                                rp.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            if (!keep)
                            {
                                try
                                {
                                    rp.Task.ClearAll();
                                }
                                catch
                                {
                                }
                                try
                                {
                                    rp.Task.WanderAround();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        
        private static void SaveStats()
        {
            try
            {
                // One key=value line per counter, ending in \n, in the format LoadStats reads.
                // Write failures are ignored.
                File.WriteAllText(OtbStickup.StatsPath, "TimesStuckUp=" + OtbStickup.TimesStuckUp + "\nCashLostToStickups=" + OtbStickup.CashLostToStickups + "\nTimesFoughtOff=" + OtbStickup.TimesFoughtOff + "\n");
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Leaves the counters unchanged when the file is missing. Each line is split at its first
        /// '='. Blank lines, lines with no key and unknown keys are skipped. A value that will not
        /// parse sets its counter to 0, because TryParse writes 0 on failure.
        /// </summary>
        private static void LoadStats()
        {
            try
            {
                if (!File.Exists(OtbStickup.StatsPath))
                {
                    return;
                }
                string[] lines = File.ReadAllLines(OtbStickup.StatsPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i];
                    if (string.IsNullOrEmpty(ln))
                    {
                        continue;
                    }
                    int eq = ln.IndexOf('=');
                    if (eq <= 0)
                    {
                        continue;
                    }
                    string k = ln.Substring(0, eq);
                    string v = ln.Substring(eq + 1);
                    if (k == "TimesStuckUp")
                    {
                        int.TryParse(v, out OtbStickup.TimesStuckUp);
                    }
                    else
                    {
                        if (k == "CashLostToStickups")
                        {
                            long.TryParse(v, out OtbStickup.CashLostToStickups);
                        }
                        else
                        {
                            if (k == "TimesFoughtOff")
                            {
                                int.TryParse(v, out OtbStickup.TimesFoughtOff);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
