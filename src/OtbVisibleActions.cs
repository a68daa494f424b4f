/*
 * Plays short visible gestures on game peds: phone calls, texting, pointing, note-taking,
 * searches, robbery threats, holstering, cash counting and bag transfers. Each one combines
 * upper-body animations, props attached to hand bones and delayed follow-up steps. Every public
 * method gates on IsPedOk and swallows exceptions, so a failed animation, native call or prop
 * never reaches the caller. Follow-ups are queued with OtbMainThread.ScheduleIn and re-resolve
 * peds from integer handles through Entity.FromHandle, so they skip quietly if the ped has gone or
 * died. Props made by AttachPropToHand schedule their own deletion, and the phone methods also
 * return the prop handle.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static class OtbVisibleActions
    {
        /// <summary>
        /// Hand bone tags that AttachPropToHand converts to a bone index with GET_PED_BONE_INDEX;
        /// its leftHand flag picks which one.
        /// </summary>
        private const int BONE_TAG_PH_R_HAND = 28422;
        private const int BONE_TAG_PH_L_HAND = 18905;

        /// <summary>
        /// Loops the listen clip for durationMs with a phone prop that is removed 350 ms after the
        /// clip ends, then schedules a short switch clip near the end. With the default 6500 the
        /// switch comes at 5850 ms; with 1500 the Max holds it at 1200 ms. Returns the prop handle,
        /// or 0 if the ped was unusable or the prop failed.
        /// </summary>
        public static int PlayPhoneCall(Ped ped, int durationMs = 6500, string reason = "")
        {
            if (!IsPedOk(ped)) return 0;
            int propHandle = 0;
            try
            {
                TryPlayAnim(ped, "cellphone@", "cellphone_call_listen_base", durationMs,
                    AnimationFlags.Loop | AnimationFlags.UpperBodyOnly);
                propHandle = AttachPropToHand(ped, "prop_amb_phone", false,
                    new Vector3(0.1f, 0.02f, -0.02f), new Vector3(80, 0, 0), durationMs + 350);
                // An int handle is captured instead of the Ped so the callback can re-resolve it
                // later; SafeHandle gives 0 if the handle read throws.
                int h = SafeHandle(ped);
                OtbMainThread.ScheduleIn(Math.Max(1200, durationMs - 650), () =>
                {
                    try
                    {
                        Ped p = Entity.FromHandle(h) as Ped;
                        if (IsPedOk(p))
                            TryPlayAnim(p, "cellphone@", "cellphone_call_to_text", 900, AnimationFlags.UpperBodyOnly);
                    }
                    catch { }
                });
                try { OtbCrashTrail.Log("Visible.phone", reason + " h=" + h); } catch { }
            }
            catch { }
            return propHandle;
        }

        /// <summary>
        /// Runs three stages: an intro clip capped at 2200 ms, a read loop from 900 ms and an exit
        /// clip near the end. With the default 4200 the read loop runs 3300 ms from 900 ms and the
        /// exit starts at 3550 ms. The prop outlives the whole sequence by 350 ms.
        /// </summary>
        public static int PlayTexting(Ped ped, int durationMs = 4200, string reason = "")
        {
            if (!IsPedOk(ped)) return 0;
            int propHandle = 0;
            try
            {
                TryPlayAnim(ped, "cellphone@", "cellphone_text_in", Math.Min(2200, durationMs), AnimationFlags.UpperBodyOnly);
                propHandle = AttachPropToHand(ped, "prop_amb_phone", false,
                    new Vector3(0.1f, 0.02f, -0.02f), new Vector3(80, 0, 0), durationMs + 350);
                int h = SafeHandle(ped);
                OtbMainThread.ScheduleIn(900, () =>
                {
                    try
                    {
                        Ped p = Entity.FromHandle(h) as Ped;
                        if (IsPedOk(p))
                            TryPlayAnim(p, "cellphone@", "cellphone_text_read_base",
                                Math.Max(1200, durationMs - 900), AnimationFlags.Loop | AnimationFlags.UpperBodyOnly);
                    }
                    catch { }
                });
                // For short durations the Max keeps the exit after the 900 ms read start; 1000
                // gives an exit at 1400 ms rather than 350 ms.
                OtbMainThread.ScheduleIn(Math.Max(1400, durationMs - 650), () =>
                {
                    try
                    {
                        Ped p = Entity.FromHandle(h) as Ped;
                        if (IsPedOk(p))
                            TryPlayAnim(p, "cellphone@", "cellphone_text_out", 850, AnimationFlags.UpperBodyOnly);
                    }
                    catch { }
                });
                try { OtbCrashTrail.Log("Visible.text", reason + " h=" + h); } catch { }
            }
            catch { }
            return propHandle;
        }

        /// <summary>
        /// A null target only skips the turn. The gesture dictionary and clip are both chosen by
        /// the same IsLikelyFemale test on the model name.
        /// </summary>
        public static void PlayPointAt(Ped actor, Entity target, int durationMs = 1900)
        {
            if (!IsPedOk(actor)) return;
            try
            {
                if (target != null) actor.Task.TurnTo(target, 650);
                string dict = IsLikelyFemale(actor) ? "gestures@f@standing@casual" : "gestures@m@standing@casual";
                string clip = IsLikelyFemale(actor) ? "gesture_come_here_soft" : "gesture_them_hard";
                TryPlayAnim(actor, dict, clip, durationMs, AnimationFlags.UpperBodyOnly);
            }
            catch { }
        }

        /// <summary>
        /// Reuses the 4600 ms texting sequence and drops its prop handle, because the prop deletes
        /// itself. The subtitle appears only for a non-blank number, trimmed.
        /// </summary>
        public static void PlayShowPhoneNumber(Ped ped, string phoneNumber)
        {
            if (!IsPedOk(ped)) return;
            try
            {
                PlayTexting(ped, 4600, "show_number");
                if (!string.IsNullOrWhiteSpace(phoneNumber))
                {
                    try { UI.ShowSubtitle("~p~Number saved:~s~ " + phoneNumber.Trim(), 3800); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as PlayShowPhoneNumber, with a 4300 ms texting sequence and the venue text.
        /// </summary>
        public static void PlayDateText(Ped ped, string venue)
        {
            if (!IsPedOk(ped)) return;
            try
            {
                PlayTexting(ped, 4300, "date_text");
                if (!string.IsNullOrWhiteSpace(venue))
                {
                    try { UI.ShowSubtitle("~p~Meetup pinned:~s~ " + venue.Trim(), 3600); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Loops the clipboard base clip with a notepad in the right hand and a pencil in the left.
        /// Both props are deleted by their own timers 300 ms after durationMs, so their handles are
        /// not kept.
        /// </summary>
        public static void PlayClipboardOrNotes(Ped ped, Entity faceTarget = null, int durationMs = 3800)
        {
            if (!IsPedOk(ped)) return;
            try
            {
                if (faceTarget != null) ped.Task.TurnTo(faceTarget, 750);
                TryPlayAnim(ped, "amb@world_human_clipboard@male@base", "base",
                    durationMs, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly);
                AttachPropToHand(ped, "prop_notepad_01", false,
                    new Vector3(0.08f, 0.02f, -0.03f), new Vector3(15, 5, 85), durationMs + 300);
                AttachPropToHand(ped, "prop_pencil_01", true,
                    new Vector3(0.08f, 0.01f, -0.02f), new Vector3(80, 0, 10), durationMs + 300);
            }
            catch { }
        }

        /// <summary>
        /// Both peds turn to each other and the suspect loops hands up for the full duration. After
        /// 700 ms the officer turns again and loops the clipboard clip for max(1800, durationMs -
        /// 700), so the default 4500 gives 3800 ms. No props are attached here.
        /// </summary>
        public static void PlaySearchBeat(Ped officer, Ped suspect, int durationMs = 4500)
        {
            if (!IsPedOk(officer) || !IsPedOk(suspect)) return;
            try
            {
                suspect.Task.TurnTo(officer, 650);
                officer.Task.TurnTo(suspect, 650);
                TryPlayAnim(suspect, "random@arrests", "idle_2_hands_up", durationMs,
                    AnimationFlags.Loop | AnimationFlags.UpperBodyOnly);
                OtbMainThread.ScheduleIn(700, () =>
                {
                    try
                    {
                        // Handles are read from the captured Ped objects when the callback runs;
                        // if either ped has vanished, IsPedOk fails and the callback returns.
                        Ped o = Entity.FromHandle(SafeHandle(officer)) as Ped;
                        Ped s = Entity.FromHandle(SafeHandle(suspect)) as Ped;
                        if (!IsPedOk(o) || !IsPedOk(s)) return;
                        o.Task.TurnTo(s, 500);
                        TryPlayAnim(o, "amb@world_human_clipboard@male@base", "base",
                            Math.Max(1800, durationMs - 700), AnimationFlags.Loop | AnimationFlags.UpperBodyOnly);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The robber is armed and aims for durationMs. The victim's hands-up starts 450 ms later
        /// and lasts durationMs - 450, so both end together; the default 6500 gives 6050 ms.
        /// </summary>
        public static void PlayRobberyThreat(Ped robber, Ped victim, int durationMs = 6500)
        {
            if (!IsPedOk(robber) || !IsPedOk(victim)) return;
            try
            {
                robber.Task.TurnTo(victim, 400);
                victim.Task.TurnTo(robber, 400);
                EnsureArmed(robber, WeaponHash.Pistol);
                // The aim is in its own try so a failing native still lets the victim's hands-up
                // be scheduled.
                try { Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, (Entity)robber, (Entity)victim, durationMs, false); }
                catch { }
                OtbMainThread.ScheduleIn(450, () =>
                {
                    try
                    {
                        Ped v = Entity.FromHandle(SafeHandle(victim)) as Ped;
                        if (IsPedOk(v))
                            TryPlayAnim(v, "random@arrests", "idle_2_hands_up", durationMs - 450,
                                AnimationFlags.Loop | AnimationFlags.UpperBodyOnly);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The robber is optional and only used to turn the victim. The cash count of 1400 ms
        /// starts at max(900, durationMs - 1400); with the default 4200 it starts at 2800 ms and
        /// ends as the hands-up clip does.
        /// </summary>
        public static void PlayRobbedCompliance(Ped victim, Ped robber, int durationMs = 4200)
        {
            if (!IsPedOk(victim)) return;
            try
            {
                if (IsPedOk(robber))
                {
                    victim.Task.TurnTo(robber, 500);
                }
                TryPlayAnim(victim, "random@arrests", "idle_2_hands_up", durationMs,
                    AnimationFlags.Loop | AnimationFlags.UpperBodyOnly);
                OtbMainThread.ScheduleIn(Math.Max(900, durationMs - 1400), () =>
                {
                    try
                    {
                        Ped v = Entity.FromHandle(SafeHandle(victim)) as Ped;
                        if (IsPedOk(v)) PlayCashCount(v, 1400);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Arming always happens. Turning and aiming happen only when the target ped is usable, so
        /// durationMs affects only the aim task.
        /// </summary>
        public static void PlayThreatDraw(Ped actor, Ped threatTarget = null, int durationMs = 2600)
        {
            if (!IsPedOk(actor)) return;
            try
            {
                EnsureArmed(actor, WeaponHash.Pistol);
                if (IsPedOk(threatTarget))
                {
                    actor.Task.TurnTo(threatTarget, 450);
                    try { Function.Call(Hash.TASK_AIM_GUN_AT_ENTITY, (Entity)actor, (Entity)threatTarget, durationMs, false); }
                    catch { }
                }
            }
            catch { }
        }

        public static void PlayHolster(Ped actor, int durationMs = 1200)
        {
            if (!IsPedOk(actor)) return;
            try
            {
                // Selects Unarmed and forces the switch at once (last argument true) before the
                // hand-down gesture.
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, (Entity)actor, (uint)WeaponHash.Unarmed, true);
                TryPlayAnim(actor, "gestures@m@standing@casual", "gesture_hand_down", durationMs,
                    AnimationFlags.UpperBodyOnly);
            }
            catch { }
        }

        /// <summary>
        /// Acts on the player character from LSL.player and does nothing if it or the vehicle is
        /// missing. Opens door index 5, turns to the vehicle, plays the carry idle with a bag prop
        /// chosen by puttingIn, then shuts the door 350 ms after the clip. With the default 2600
        /// the bag is deleted at 2800 ms and the door shuts at 2950 ms.
        /// </summary>
        public static void PlayStashVehicleTransfer(Vehicle vehicle, bool puttingIn, int durationMs = 2600)
        {
            try
            {
                Ped p = LSL.player != null ? LSL.player.Character : null;
                if (!IsPedOk(p) || vehicle == null || !vehicle.Exists()) return;
                try { Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, vehicle.Handle, 5, false, false); }
                catch { }
                p.Task.TurnTo(vehicle, 500);
                TryPlayAnim(p, "anim@heists@box_carry@", "idle", durationMs, AnimationFlags.UpperBodyOnly);
                AttachPropToHand(p, puttingIn ? "prop_big_bag_01" : "prop_cs_heist_bag_02", false,
                    new Vector3(0.2f, 0.04f, -0.06f), new Vector3(85, 10, 90), durationMs + 200);
                OtbMainThread.ScheduleIn(durationMs + 350, () =>
                {
                    try
                    {
                        // The captured Vehicle is checked again because it may have been removed
                        // during the delay.
                        if (vehicle != null && vehicle.Exists())
                            Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, vehicle.Handle, 5, false);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Player-only variant with no vehicle: a low pickup clip plus the same bag choice, with
        /// the prop removed 200 ms after the clip.
        /// </summary>
        public static void PlaySafehouseTransfer(bool puttingIn, int durationMs = 2300)
        {
            try
            {
                Ped p = LSL.player != null ? LSL.player.Character : null;
                if (!IsPedOk(p)) return;
                TryPlayAnim(p, "pickup_object", "pickup_low", durationMs, AnimationFlags.UpperBodyOnly);
                AttachPropToHand(p, puttingIn ? "prop_big_bag_01" : "prop_cs_heist_bag_02", false,
                    new Vector3(0.2f, 0.04f, -0.06f), new Vector3(85, 10, 90), durationMs + 200);
            }
            catch { }
        }

        /// <summary>
        /// Pairs the clip with a cash-note prop in the right hand; the prop goes 200 ms after
        /// durationMs.
        /// </summary>
        public static void PlayCashCount(Ped ped, int durationMs = 2600)
        {
            if (!IsPedOk(ped)) return;
            try
            {
                TryPlayAnim(ped, "anim@amb@business@bgen@bgen_no_work@",
                    "leaning_phone_both_hands_idle_a_inspector", durationMs, AnimationFlags.UpperBodyOnly);
                AttachPropToHand(ped, "prop_anim_cash_note", false,
                    new Vector3(0.08f, 0.02f, -0.02f), new Vector3(80, 0, 0), durationMs + 200);
            }
            catch { }
        }

        /// <summary>
        /// True only for a non-null, existing, living ped; any exception counts as false. This is
        /// the gate used by every method and every delayed callback.
        /// </summary>
        public static bool IsPedOk(Ped ped)
        {
            try { return ped != null && ped.Exists() && !ped.IsDead; }
            catch { return false; }
        }

        /// <summary>
        /// Requests the model for up to 500 ms and returns 0 if it is still not loaded. It spawns
        /// the prop 0.65 above the ped, makes it persistent and attaches it to the chosen hand
        /// bone. It schedules DeleteEntityHandle after cleanupMs; with cleanupMs of 0 or less no
        /// removal is scheduled. Returns the prop handle or 0.
        /// </summary>
        private static int AttachPropToHand(Ped ped, string modelName, bool leftHand,
            Vector3 offset, Vector3 rotation, int cleanupMs)
        {
            if (!IsPedOk(ped) || string.IsNullOrWhiteSpace(modelName)) return 0;
            Prop prop = null;
            try
            {
                Model m = new Model(modelName);
                try { m.Request(500); } catch { }
                if (!m.IsLoaded) return 0;
                prop = World.CreateProp(m, ped.Position + new Vector3(0, 0, 0.65f), Vector3.Zero, false, false);
                if (prop == null || !prop.Exists()) return 0;
                // The prop is persistent, so the scheduled DeleteEntityHandle is what removes it.
                try { prop.IsPersistent = true; } catch { }
                int bone = Function.Call<int>(Hash.GET_PED_BONE_INDEX,
                    (Entity)ped, leftHand ? BONE_TAG_PH_L_HAND : BONE_TAG_PH_R_HAND);
                Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, (Entity)prop, (Entity)ped, bone,
                    offset.X, offset.Y, offset.Z, rotation.X, rotation.Y, rotation.Z,
                    true, true, false, false, 2, true);
                // Captured as an int so the deletion callback re-resolves the entity instead of
                // holding the Prop.
                int propHandle = SafeHandle(prop);
                if (cleanupMs > 0)
                {
                    OtbMainThread.ScheduleIn(cleanupMs, () => DeleteEntityHandle(propHandle));
                }
                // Only the model request is released; the spawned prop stays.
                try { m.MarkAsNoLongerNeeded(); } catch { }
                return propHandle;
            }
            catch
            {
                // If attaching threw after the prop was created, it is deleted here so no stray
                // prop is left at the ped.
                try { if (prop != null && prop.Exists()) prop.Delete(); } catch { }
                return 0;
            }
        }

        /// <summary>
        /// Detaches before deleting. A 0 handle or an entity that no longer exists is a no-op, so a
        /// repeat call does nothing.
        /// </summary>
        private static void DeleteEntityHandle(int handle)
        {
            if (handle == 0) return;
            try
            {
                Entity e = Entity.FromHandle(handle);
                if (e != null && e.Exists())
                {
                    try { Function.Call(Hash.DETACH_ENTITY, e, true, true); } catch { }
                    try { e.Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Requests the dictionary, then checks up to five times with four 15 ms waits between
        /// checks (loops runs 0 to 3), about 60 ms in all. It plays the clip even if the dictionary
        /// is still not loaded; if Wait throws the loop breaks and still tries to play. The 8 is
        /// the blend-in speed.
        /// </summary>
        private static void TryPlayAnim(Ped ped, string dict, string clip, int durationMs, AnimationFlags flags)
        {
            if (!IsPedOk(ped) || string.IsNullOrWhiteSpace(dict) || string.IsNullOrWhiteSpace(clip)) return;
            try
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, dict);
                int loops = 0;
                while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict) && loops++ < 4)
                {
                    try { Script.Wait(15); }
                    catch { break; }
                }
                try { ped.Task.PlayAnimation(dict, clip, 8f, durationMs, flags); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Any current weapon other than Unarmed counts as armed; otherwise the fallback is given
        /// with 80 rounds and equipped. BestWeapon is then selected, which can be a different
        /// weapon than the fallback. If reading the weapon throws, hasGun stays false and the
        /// fallback is given.
        /// </summary>
        private static void EnsureArmed(Ped ped, WeaponHash fallback)
        {
            if (!IsPedOk(ped)) return;
            try
            {
                bool hasGun = false;
                try
                {
                    hasGun = ped.Weapons != null && ped.Weapons.Current != null
                             && ped.Weapons.Current.Hash != WeaponHash.Unarmed;
                }
                catch { }
                if (!hasGun) ped.Weapons.Give(fallback, 80, true, true);
                try { ped.Weapons.Select(ped.Weapons.BestWeapon); }
                catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, (Entity)ped, 46, true); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Tests the lower-cased model name for "_f_" or "female"; any exception returns false, so
        /// those peds get the male gesture set.
        /// </summary>
        private static bool IsLikelyFemale(Ped ped)
        {
            try
            {
                string m = ped.Model.ToString().ToLowerInvariant();
                return m.Contains("_f_") || m.Contains("female");
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 for null or when reading the handle throws; DeleteEntityHandle treats 0 as
        /// nothing to delete.
        /// </summary>
        private static int SafeHandle(PoolObject obj)
        {
            try { return obj != null ? obj.Handle : 0; }
            catch { return 0; }
        }
    }
}
