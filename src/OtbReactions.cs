using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// World-event reactions for every nearby ped: mood nudge plus a short witness log the
    /// chat prompt can reference.
    ///
    /// Tick-driven scanner runs ~1 Hz and detects environmental changes:
    ///   • Rain starts / rain stops (Weather transitions)
    ///   • Player draws/holsters a weapon
    ///   • Player starts aiming (at a specific ped or in general)
    ///   • Player's wanted level rises or drops
    ///   • A police siren is active nearby
    ///   • Player fires a gun
    ///
    /// Reactions:
    ///   • Each nearby ped gets a mood nudge (anger/fear/trust) via OtbCore
    ///   • Each nearby ped gets a one-line event stored for its chat prompt
    ///
    /// The siren reaction has a cooldown so it doesn't re-fire while the siren keeps playing.
    /// </summary>
    internal static class OtbReactions
    {
        public static bool Enabled = true;

        // ─── Per-ped event log (last 5 events, 2-min retention) ───
        // Drives the "you noticed things" block in the chat prompt so civilians can
        // reference what just happened around them.
        private sealed class PedEventLog
        {
            public List<TimedEvent> Events = new List<TimedEvent>();
        }
        private sealed class TimedEvent
        {
            public int GameTime;
            public string Description;
        }
        private static readonly Dictionary<int, PedEventLog> eventLogs = new Dictionary<int, PedEventLog>();
        private const int EVENT_RETENTION_MS = 120000;
        private const int MAX_EVENTS_PER_PED = 5;

        private static int lastScanGameTime = 0;
        private const int SCAN_INTERVAL_MS = 1000;

        // Weather state tracking
        private static bool prevRaining = false;
        // Player weapon tracking
        private static WeaponHash prevPlayerWeapon = WeaponHash.Unarmed;
        private static bool prevPlayerAiming = false;
        // Wanted-level tracking
        private static int prevPlayerWantedLevel = 0;
        // Gunshot/siren cooldowns (don't re-fire for the same still-playing event)
        private static int lastGunshotHeardAt = 0;
        private static int lastSirenHeardAt = 0;

        // Returns the handle of the ped the player is currently aiming at (0 = none).
        private static Func<int> lookAtHandleAccessor = () => 0;
        private static readonly string[] FlinchOpts = new string[]
        {
            "gestures@m@standing@casual#gesture_damn",
            "gestures@m@standing@casual#gesture_easy_now",
            "gestures@m@standing@casual#gesture_no_way"
        };
        private static bool flinchDictRequested = false;

        /// <summary>
        /// Called every tick, but the actual scan only does work every SCAN_INTERVAL_MS.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Game.GameTime;
            // Subtraction keeps the 1 s throttle correct when GameTime wraps past int.MaxValue;
            // the stamp is taken before the conversation check, so a skipped scan still waits a
            // full interval.
            if (now - lastScanGameTime < SCAN_INTERVAL_MS) return;
            lastScanGameTime = now;

            // If a conversation is in progress, skip — interrupting mid-conversation would be a
            // poor user experience.
            try { if (PremiumLiveDialog.IsConversationActive()) return; } catch {}

            // ─── Environmental event detection ───
            try { ScanWorld(); } catch {}

            // Prune stale events across all logs.
            try { PruneOldEvents(now); } catch {}
        }

        /// <summary>
        /// Each detector compares against the previous scan's stored state, so an event fires only
        /// on the transition, not for every second the condition holds.
        /// </summary>
        private static void ScanWorld()
        {
            Ped p = null;
            try { p = LSL.player?.Character; } catch {}
            if (p == null || !p.Exists()) return;
            Vector3 here = p.Position;

            // ─── Rain detection ───
            bool isRaining = false;
            try
            {
                Weather w = World.Weather;
                // Clearing is counted as rain, so a Raining-to-Clearing change fires nothing;
                // "rain stopped" comes only when the weather leaves all three states.
                isRaining = w == Weather.Raining || w == Weather.ThunderStorm || w == Weather.Clearing;
            }
            catch {}

            if (isRaining && !prevRaining)
            {
                BroadcastNearbyPedEvent(here, 30f,
                    "rain just started falling",
                    anger: 5, fear: 0, trust: 0);
            }
            else if (!isRaining && prevRaining)
            {
                BroadcastNearbyPedEvent(here, 30f, "rain just stopped", anger: -3, fear: 0, trust: 0);
            }
            // Stored even when the weather read threw, since a failed read leaves isRaining false;
            // a read failure while raining is then reported as "rain just stopped".
            prevRaining = isRaining;

            // ─── Player weapon-draw detection ───
            bool ourInVeh = false;
            try { ourInVeh = p.IsInVehicle(); } catch {}
            WeaponHash curWep = WeaponHash.Unarmed;
            try { if (p.Weapons != null && p.Weapons.Current != null) curWep = p.Weapons.Current.Hash; } catch {}
            bool nowArmed = curWep != WeaponHash.Unarmed;
            // A swap between two weapons changes the hash but fires neither event, because both
            // branches need one side to be Unarmed.
            if (curWep != prevPlayerWeapon)
            {
                // Inside a vehicle the change is still recorded below, so getting out already
                // armed fires nothing.
                if (!ourInVeh)
                {
                    if (prevPlayerWeapon == WeaponHash.Unarmed && nowArmed)
                    {
                        BroadcastNearbyPedEvent(here, 18f,
                            "the player just pulled out a weapon",
                            anger: 10, fear: 40, trust: -15);
                    }
                    else if (prevPlayerWeapon != WeaponHash.Unarmed && !nowArmed)
                    {
                        BroadcastNearbyPedEvent(here, 18f,
                            "the player put their weapon away",
                            anger: 0, fear: -10, trust: 3);
                    }
                }
                // Updated whether or not an event fired, so the next scan compares against the
                // current weapon.
                prevPlayerWeapon = curWep;
            }

            // ─── Player starts aiming ───
            // If a specific ped is under the player's aim, that ped gets a direct "aiming AT YOU"
            // event and flinches; otherwise everyone nearby gets a generic event.
            bool aimingHeld = false;
            // Aim only counts while armed and on foot; the control is sampled once per scan, so an
            // aim shorter than the 1 s interval can be missed.
            try { aimingHeld = !ourInVeh && nowArmed && Compat.GameCompat.IsControlPressed(0, GTA.Control.Aim); } catch {}
            // Rising edge only: holding aim produces one event until aim is released for at least
            // one scan.
            if (aimingHeld && !prevPlayerAiming)
            {
                try
                {
                    // With the default accessor this is always 0, so without
                    // SetLookAtHandleAccessor every aim goes down the generic broadcast path.
                    int handle = lookAtHandleAccessor.Invoke();
                    if (handle != 0)
                    {
                        // Direct-target event: the specific ped gets a strong fear nudge.
                        PushPedEventByHandle(handle,
                            "the player is AIMING A WEAPON AT YOU RIGHT NOW",
                            anger: 0, fear: 80, trust: -50);
                        // Only the aimed-at ped flinches.
                        try
                        {
                            // FindPedByHandle enumerates every ped, which is affordable here
                            // because this only runs on the aim rising edge.
                            Ped fh = FindPedByHandle(handle);
                            if (fh != null && fh.Exists())
                            {
                                TriggerFlinch(fh);
                            }
                        }
                        catch {}
                    }
                    else
                    {
                        // No specific target — generic event for everyone nearby.
                        BroadcastNearbyPedEvent(here, 18f,
                            "the player is aiming a weapon",
                            anger: 0, fear: 25, trust: -10);
                    }
                }
                catch {}
            }
            prevPlayerAiming = aimingHeld;

            // ─── Wanted level transitions ───
            int wl = 0; try { wl = Game.Player.WantedLevel; } catch {}
            // A rise from 1 to 3 stars fires once with wl = 3; each further rise on a later scan
            // fires again.
            if (wl > prevPlayerWantedLevel)
            {
                // Player just gained stars — anyone within 25 u notices.
                BroadcastNearbyPedEvent(here, 25f,
                    "the player just got " + wl.ToString() + " star(s) wanted level — sirens are coming",
                    anger: 0, fear: 20, trust: 0);
                // Let the headline system know about the rise in wanted level.
                try
                {
                    string zone = WorldCompat.GetZoneNameLabel(here);
                    // Sent only on rises, never on drops.
                    OtbHeadlines.NotifyWantedSpike(wl, zone);
                }
                catch {}
            }
            else if (wl < prevPlayerWantedLevel)
            {
                BroadcastNearbyPedEvent(here, 25f,
                    "the player just lost their wanted level — they're clean now",
                    anger: 0, fear: -10, trust: 3);
            }
            // Stored after both branches so a level held steady produces no repeated events.
            prevPlayerWantedLevel = wl;

            // ─── Gunshot detection ───
            // Only the player's own shooting is checked here.
            bool anyGunshotFired = false;
            try
            {
                // IsShooting is sampled once per second, so bursts between scans are missed and
                // one shot can show on at most one scan.
                if (Game.Player.Character != null && Game.Player.Character.IsShooting)
                {
                    anyGunshotFired = true;
                    // Recorded here but not read anywhere in this class; the gunshot branch has no
                    // cooldown.
                    lastGunshotHeardAt = Game.GameTime;
                }
            }
            catch {}
            if (anyGunshotFired)
            {
                BroadcastNearbyPedEvent(here, 60f,
                    "a gunshot just rang out",
                    anger: 5, fear: 30, trust: 0);
                // Gunshots also make everyone close by flinch.
                BroadcastNearbyFlinch(here, 30f);
            }

            // ─── Siren detection — any police-family ped in a vehicle with the siren on ───
            bool anySirenHeard = false;
            try
            {
                // The siren scan covers 80 u while the resulting event only reaches 60 u, so a
                // siren heard out at 80 u still triggers the broadcast to peds within 60 u.
                Ped[] peds = World.GetNearbyPeds(p, 80f);
                if (peds != null)
                {
                    foreach (Ped w in peds)
                    {
                        if (w == null || !w.Exists()) continue;
                        try
                        {
                            if (LsFunctions.IsPolice(w))
                            {
                                if (w.IsInVehicle())
                                {
                                    try
                                    {
                                        Vehicle cv = w.CurrentVehicle;
                                        if (cv != null && cv.Exists())
                                        {
                                            bool sirenOn = false;
                                            try { sirenOn = GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_VEHICLE_SIREN_ON, cv); } catch {}
                                            if (sirenOn)
                                            {
                                                anySirenHeard = true;
                                                // One active siren is enough, so the scan stops at
                                                // the first match.
                                                break;
                                            }
                                        }
                                    }
                                    catch {}
                                }
                            }
                        }
                        catch {}
                    }
                }
            }
            catch {}
            // 8 s cooldown: a siren that keeps playing re-fires at most once per 8 s, around every
            // eighth or ninth scan.
            if (anySirenHeard && Game.GameTime - lastSirenHeardAt > 8000)
            {
                lastSirenHeardAt = Game.GameTime;
                BroadcastNearbyPedEvent(here, 60f,
                    "a police siren is wailing nearby",
                    anger: 5, fear: 10, trust: 0);
            }
        }

        /// <summary>Broadcast an event to every living ped near the player that is within
        /// [radius] of [origin]. Allies and peds sitting in the player's vehicle are skipped.
        /// The mood deltas are scaled by the ped's class (gang, cop, stripper, vendor, ...).</summary>
        public static void BroadcastNearbyPedEvent(Vector3 origin, float radius, string description,
                                                    int anger = 0, int fear = 0, int trust = 0)
        {
            try
            {
                // Peds are gathered around the player, not around origin; the distance check below
                // then also trims them to radius from origin.
                Ped[] peds = World.GetNearbyPeds(LSL.player.Character, radius);
                if (peds == null) return;
                Vehicle our = null;
                try { our = LSL.player?.Character?.CurrentVehicle; } catch {}
                foreach (Ped w in peds)
                {
                    if (w == null || !w.Exists()) continue;
                    if (w.IsPlayer) continue;
                    try
                    {
                        try
                        {
                            // The continue sits inside a try, which is allowed, and still skips
                            // this ped.
                            if (OtbMercenary.IsAllied(w)) continue;
                        }
                        catch {}
                        // Skip any ped sitting in the player's current vehicle.
                        if (our != null && our.Exists() && w.IsInVehicle())
                        {
                            try
                            {
                                Vehicle wv = w.CurrentVehicle;
                                // Handles are compared because two wrappers of the same vehicle
                                // need not be the same object.
                                if (wv != null && wv.Handle == our.Handle) continue;
                            }
                            catch {}
                        }
                        float dist = w.Position.DistanceTo(origin);
                        if (dist > radius) continue;
                        bool alive = false;
                        try { alive = w.Exists() && !w.IsDead; } catch { }
                        if (!alive) continue;
                        // Each ped starts from the caller's deltas, so one ped's class scaling
                        // never affects the next.
                        int ang = anger, fr = fear, tr = trust;
                        try
                        {
                            string tier = "civilian";
                            try
                            {
                                tier = PremiumNightlife.ClassifyPed(w) ?? "civilian";
                            }
                            catch
                            {
                                tier = "civilian";
                            }
                            switch (tier)
                            {
                                case "gang_member":
                                    // Used to violence — fear strongly reduced
                                    fr = (int)(fear * 0.15);
                                    tr = (int)(trust * 0.4);
                                    // Anger escalates on a scare: someone's in their hood
                                    if (fear > 0) ang = anger + 5;
                                    break;
                                case "gang":
                                    fr = (int)(fear * 0.35);
                                    tr = (int)(trust * 0.6);
                                    break;
                                case "cop":
                                    // Cops barely scare and shift trust less.
                                    fr = (int)(fear * 0.05);
                                    tr = (int)(trust * 0.3);
                                    break;
                                case "stripper":
                                case "hooker":
                                    // Only fear is scaled for these classes; anger and trust pass
                                    // through unchanged.
                                    fr = (int)(fear * 0.65);
                                    break;
                                case "vendor":
                                case "bartender":
                                    fr = (int)(fear * 0.85);
                                    break;
                                default:
                                    // Civilian baseline: deltas as given by the caller.
                                    break;
                            }
                        }
                        catch {}
                        // Reached even when classification threw, in which case the unscaled
                        // civilian deltas are used.
                        try { PushPedEvent(w, description, ang, fr, tr); }
                        catch { }
                    }
                    catch {}
                }
            }
            catch {}
        }

        /// <summary>Push an event directly onto a specific ped's log, and apply a mood nudge.</summary>
        public static void PushPedEvent(Ped p, string description, int anger = 0, int fear = 0, int trust = 0)
        {
            // Logs are keyed by handle; a handle reused by a new ped inherits the old log until it
            // is pruned after 2 min.
            if (p == null || !p.Exists()) return;
            try
            {
                int h = p.Handle;
                if (!eventLogs.TryGetValue(h, out PedEventLog log))
                {
                    log = new PedEventLog();
                    eventLogs[h] = log;
                }
                log.Events.Add(new TimedEvent { GameTime = Game.GameTime, Description = description });
                while (log.Events.Count > MAX_EVENTS_PER_PED) log.Events.RemoveAt(0);

                // Mood nudge — only applies if at least one of the numbers is non-zero.
                if (anger != 0 || fear != 0 || trust != 0)
                {
                    // Skipping the all-zero call keeps descriptive events from touching mood.
                    try { OtbCore.BumpMood(p, anger, fear, trust, 0, 0); }
                    catch { }
                }
            }
            catch {}
        }

        /// <summary>Bind the function that returns the handle of the ped the player is aiming at.</summary>
        public static void SetLookAtHandleAccessor(Func<int> getter)
        {
            // A null getter is ignored, so the accessor can never be null when OnTick invokes it.
            if (getter != null) lookAtHandleAccessor = getter;
        }

        /// <summary>Push an event directly onto a specific ped's log by handle. No-op if the ped
        /// is no longer in the world.</summary>
        private static void PushPedEventByHandle(int handle, string description, int anger = 0, int fear = 0, int trust = 0)
        {
            if (handle == 0) return;
            try
            {
                Ped ped = FindPedByHandle(handle);
                if (ped != null) PushPedEvent(ped, description, anger, fear, trust);
            }
            catch { }
        }

        /// <summary>Find a ped in the world by its handle. Slow (enumerates all
        /// peds) so we only do this on aim entry, not per tick.</summary>
        private static Ped FindPedByHandle(int handle)
        {
            try
            {
                Ped[] all = World.GetAllPeds();
                if (all == null) return null;
                foreach (Ped q in all)
                {
                    if (q == null || !q.Exists()) continue;
                    // Linear search over all peds; returns the first live match or null.
                    if (q.Handle == handle) return q;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Find every ped in radius and trigger a flinch on each. Used for gunshot
        /// events — anyone nearby who heard it reacts. The player's own peds aren't excluded
        /// (they're also flinchable — sound-driven behavior).</summary>
        private static void BroadcastNearbyFlinch(Vector3 origin, float radius)
        {
            try
            {
                Ped[] peds = World.GetNearbyPeds(LSL.player.Character, radius);
                if (peds == null) return;
                foreach (Ped w in peds)
                {
                    if (w == null || !w.Exists()) continue;
                    if (w.IsPlayer) continue;
                    try
                    {
                        float dist = w.Position.DistanceTo(origin);
                        if (dist > radius) continue;
                        // Unlike the event broadcast, allies and passengers are not filtered out.
                        TriggerFlinch(w);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>Play a startled reaction on a ped: a random 1.5 s gesture animation
        /// on the upper body. Skipped while the animation dictionary isn't loaded yet.</summary>
        private static void TriggerFlinch(Ped p)
        {
            if (p == null) return;
            bool alive = false;
            try { alive = p.Exists(); } catch { }
            if (!alive) return;
            try
            {
                // Already in a vehicle or ragdoll = no flinch (it would look stupid).
                if (p.IsInVehicle()) return;
                if (p.IsDead) return;
                if (p.IsRagdoll) return;

                // Next's upper bound is exclusive, so every entry in FlinchOpts can be picked.
                string pick = FlinchOpts[LSL.rnd.Next(0, FlinchOpts.Length)];
                int sep = pick.IndexOf('#');
                // Each entry needs a '#'; without one IndexOf gives -1 and Substring throws, which
                // is caught and drops the flinch.
                string dict = pick.Substring(0, sep);
                string clip = pick.Substring(sep + 1);
                // The request is made once, using the dict of the first pick; all three entries
                // share that dict, so the single request covers them.
                if (!flinchDictRequested)
                {
                    // First-time load: ask the game to load the dict once.
                    try { GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, dict); } catch { }
                    flinchDictRequested = true;
                }
                bool loaded = false;
                try { loaded = GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, dict); } catch { }
                // While the dict loads, flinches are simply lost rather than queued.
                if (!loaded) return; // dict not ready yet, skip this flinch

                // Re-validate ped still alive/exists before the TASK call — ped could die
                // between flinch trigger and the task firing.
                bool ok = false;
                try { ok = p.Exists() && !p.IsDead; } catch { }
                if (!ok) return;

                // 1500 ms duration; flag 48 is the upper-body, secondary-task combination the
                // summary describes.
                try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, p, dict, clip, 8f, -8f, 1500, 48, 0f, false, false, false); } catch { }
            }
            catch { }
        }

        /// <summary>Drop entries older than the retention window. Cheap, runs at SCAN_INTERVAL.</summary>
        private static void PruneOldEvents(int now)
        {
            try
            {
                // Keys are copied first because removing from the dictionary while enumerating it
                // would throw.
                List<int> dyingPeds = new List<int>(eventLogs.Keys);
                foreach (int h in dyingPeds)
                {
                    PedEventLog log = eventLogs[h];
                    // Subtraction keeps the 120 s age test valid across GameTime wrap.
                    log.Events.RemoveAll(e => now - e.GameTime > EVENT_RETENTION_MS);
                    if (log.Events.Count == 0) eventLogs.Remove(h);
                }
            }
            catch {}
        }

        /// <summary>Build a chat-prompt section listing what this ped has witnessed recently.
        /// Returns "" when the ped has no recorded events.</summary>
        public static string BuildEventLogSection(Ped p)
        {
            if (p == null || !p.Exists()) return "";
            try
            {
                int h = p.Handle;
                if (!eventLogs.TryGetValue(h, out PedEventLog log)) return "";
                if (log.Events.Count == 0) return "";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== RECENT EVENTS YOU NOTICED ===");
                int now = Game.GameTime;
                foreach (TimedEvent ev in log.Events)
                {
                    // Dividing by SCAN_INTERVAL_MS turns ms into seconds only while that interval
                    // stays 1000; an event 45,300 ms old reads "45s ago".
                    int secondsAgo = Math.Max(0, (now - ev.GameTime) / SCAN_INTERVAL_MS);
                    sb.AppendLine("- (" + secondsAgo + "s ago) " + ev.Description);
                }
                sb.AppendLine("- Reference these naturally if relevant ('that gunshot just now? you good?'). Don't list them robotically.");
                return sb.ToString();
            }
            catch { return ""; }
        }
    }
}
