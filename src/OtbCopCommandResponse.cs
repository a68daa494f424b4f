/*
 * Turns recognised police speech into delayed player compliance. OnCopSpeechReady checks that the
 * speaker classifies as a cop and that the text matches a keyword from the ordered PATTERNS table.
 * It then schedules ExecuteCommand 1.5 seconds later on the main thread, passing only the cop's
 * handle and the command kind. ExecuteCommand re-checks the player, skips an armed player, looks
 * the cop up again and sends each command to native tasks or a Play helper; some cases also give
 * the cop a matching action. Each stage catches its own exceptions and logs breadcrumbs to
 * OtbCrashTrail instead of throwing.
 */
using System;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// "Comply with orders" — when a cop speaks a recognised command ("get out of the car",
    /// "hands up", etc.) the player OBEYS the command after a short delay instead of
    /// ignoring it, with a matching animation and, where it fits, a reaction from the cop.
    /// </summary>
    internal static class OtbCopCommandResponse
    {
        /// <summary>
        /// Checked only when speech arrives. Turning it off stops new commands from being
        /// scheduled, but a command already scheduled still runs, because ExecuteCommand does not
        /// read this flag.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Entry point for a cop's finished line of speech. It returns without scheduling when
        /// disabled, when the speaker is null or the text is empty, when the speaker classifies as
        /// CopKind.None, or when DetectCommand finds no keyword.
        /// </summary>
        public static void OnCopSpeechReady(Ped speaker, string text)
        {
            if (!Enabled) return;
            // The cast to object makes this a plain reference check, bypassing any equality
            // operator defined on Ped.
            if ((object)speaker == null || string.IsNullOrEmpty(text)) return;
            try
            {
                var d = OtbCopRegister.ClassifyPed(speaker);
                if (d == OtbCopRegister.CopKind.None) return;
                var cmd = DetectCommand(text);
                if (cmd == CommandKind.None) return;

                // Only the integer handle goes into the lambda. ExecuteCommand rebuilds the entity
                // when the delay ends, so a cop that has gone by then simply resolves to null
                // there.
                int copHandle = speaker.Handle;
                // The 1500 ms delay gives the spoken line time to land before the player reacts.
                OtbMainThread.ScheduleIn(1500, () => ExecuteCommand(copHandle, cmd));
                try { OtbCrashTrail.Log("CopCmd.scheduled", "cmd=" + cmd.ToString()); } catch { }
                return;
            }
            catch (Exception e) { try { OtbCrashTrail.Log("CopCmd.entry.ex", e.Message); } catch { } }
        }

        // Substring-keyed command vocabulary. Order matters — first hit wins.
        private static readonly (string kw, CommandKind kind)[] PATTERNS = new[]
        {
            ("license and registration", CommandKind.LicenseAndReg),
            ("license and reg",          CommandKind.LicenseAndReg),
            ("registration",             CommandKind.LicenseAndReg),
            ("your license",             CommandKind.LicenseAndReg),
            ("paperwork",                CommandKind.LicenseAndReg),
            ("show me your id",          CommandKind.LicenseAndReg),
            ("see some id",              CommandKind.LicenseAndReg),
            ("id please",                CommandKind.LicenseAndReg),
            ("hands up",                 CommandKind.HandsUp),
            ("put your hands up",        CommandKind.HandsUp),
            ("hands in the air",         CommandKind.HandsUp),
            ("hands where i can see",    CommandKind.HandsUp),
            ("get your hands up",        CommandKind.HandsUp),
            ("hands on the wheel",       CommandKind.HandsOnWheel),
            ("hands on the steering",    CommandKind.HandsOnWheel),
            ("keep your hands on the wheel", CommandKind.HandsOnWheel),
            ("hands on your head",       CommandKind.HandsOnHead),
            ("hands behind your head",   CommandKind.HandsOnHead),
            ("interlock your fingers",   CommandKind.HandsOnHead),
            ("step out",                 CommandKind.StepOutVehicle),
            ("get out the vehicle",      CommandKind.StepOutVehicle),
            ("get out the car",          CommandKind.StepOutVehicle),
            ("exit the vehicle",         CommandKind.StepOutVehicle),
            ("out the car",              CommandKind.StepOutVehicle),
            ("out of the car",           CommandKind.StepOutVehicle),
            ("out of the vehicle",       CommandKind.StepOutVehicle),
            ("on the ground",            CommandKind.OnTheGround),
            ("down on your knees",       CommandKind.Kneel),
            ("get down",                 CommandKind.OnTheGround),
            ("lay down",                 CommandKind.OnTheGround),
            ("face down",                CommandKind.OnTheGround),
            ("get on the floor",         CommandKind.OnTheGround),
            ("on your knees",            CommandKind.Kneel),
            ("get on your knees",        CommandKind.Kneel),
            ("kneel down",               CommandKind.Kneel),
            ("knees",                    CommandKind.Kneel),
            ("turn around",              CommandKind.TurnAround),
            ("face the wall",            CommandKind.TurnAround),
            ("face the car",             CommandKind.TurnAround),
            ("turn the other way",       CommandKind.TurnAround),
            ("stay in the vehicle",      CommandKind.StayInVehicle),
            ("stay in the car",          CommandKind.StayInVehicle),
            ("don't move",               CommandKind.StayInVehicle),
            ("freeze",                   CommandKind.StayInVehicle),
        };

        /// <summary>
        /// DetectCommand returns None when nothing matches. Every other member has its own case in
        /// ExecuteCommand's switch.
        /// </summary>
        public enum CommandKind
        {
            None,
            LicenseAndReg,
            HandsUp,
            HandsOnWheel,
            HandsOnHead,
            StepOutVehicle,
            OnTheGround,
            Kneel,
            TurnAround,
            StayInVehicle,
        }

        /// <summary>
        /// Lowercases the text with the invariant culture and returns the kind of the first
        /// PATTERNS entry whose keyword appears anywhere in it. For example, "Get down on your
        /// knees!" hits "down on your knees" before reaching "get down", so it yields Kneel, not
        /// OnTheGround. "Freeze!" yields StayInVehicle. Any exception also yields None.
        /// </summary>
        private static CommandKind DetectCommand(string text)
        {
            if (string.IsNullOrEmpty(text)) return CommandKind.None;
            try
            {
                string t = text.ToLowerInvariant();
                foreach (var (kw, k) in PATTERNS)
                    if (t.Contains(kw)) return k;
            }
            catch { }
            return CommandKind.None;
        }

        /// <summary>
        /// Runs on the main thread once the scheduled delay has passed, so everything is checked
        /// again here rather than trusted from scheduling time.
        /// </summary>
        private static void ExecuteCommand(int copHandle, CommandKind cmd)
        {
            try
            {
                var player = LSL.player?.Character;
                // The player may have died or despawned during the 1.5 s delay.
                if (player == null || !player.Exists() || player.IsDead) return;

                // An armed player gets no compliance animation.
                try
                {
                    var w = player.Weapons.Current;
                    // Any current weapon other than Unarmed cancels the command. If reading the
                    // weapon throws, the empty catch lets the command go ahead.
                    if (w != null && w.Hash != WeaponHash.Unarmed)
                    {
                        try { OtbCrashTrail.Log("CopCmd.skip.armed", "player armed, no animation"); } catch { }
                        return;
                    }
                }
                catch { }

                var copEnt = Entity.FromHandle(copHandle);
                // The as cast gives null when the handle no longer resolves to a ped. That is why
                // every cop reaction below is guarded, while the player's own part still plays.
                var cop = copEnt as Ped;

                switch (cmd)
                {
                    case CommandKind.LicenseAndReg:
                        // Player hands over ID.
                        PlayLicenseHandoff(player, cop);
                        // The 3200 ms clipboard action slightly outlasts the 3000 ms handoff clip.
                        try { if (cop != null) OtbVisibleActions.PlayClipboardOrNotes(cop, player, 3200); } catch { }
                        break;
                    case CommandKind.HandsUp:
                        // The player holds hands up for 15000 ms, and the cop aims at the player
                        // for the same 15000 ms.
                        try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_HANDS_UP, player, 15000, 0, -1, false); } catch { }
                        if (cop != null)
                        {
                            try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_AIM_GUN_AT_ENTITY, cop, player, 15000, 0); } catch { }
                        }
                        break;
                    case CommandKind.HandsOnWheel:
                        PlayHandsOnWheel(player);
                        break;
                    case CommandKind.HandsOnHead:
                        PlayHandsOnHead(player);
                        try { if (cop != null) OtbVisibleActions.PlaySearchBeat(cop, player, 4500); } catch { }
                        break;
                    case CommandKind.StepOutVehicle:
                        try
                        {
                            // Only applies while seated; a player already on foot gets nothing
                            // here except the log line.
                            if (player.IsInVehicle())
                            {
                                GTA.Native.Function.Call(GTA.Native.Hash.TASK_LEAVE_ANY_VEHICLE, player, 0, 0);
                            }
                        }
                        catch { }
                        break;
                    case CommandKind.OnTheGround:
                        PlayOnTheGround(player);
                        break;
                    case CommandKind.Kneel:
                        PlayKneel(player);
                        break;
                    case CommandKind.TurnAround:
                        if (cop != null)
                        {
                            // Turns the player toward the cop over 2000 ms. Without a cop, nothing
                            // happens.
                            try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY, player, cop, 2000); } catch { }
                        }
                        break;
                    case CommandKind.StayInVehicle:
                        // A 5000 ms pause keeps the player still.
                        try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_PAUSE, player, 5000); } catch { }
                        break;
                }
                // Logged even when a case did nothing, such as TurnAround with no cop.
                try { OtbCrashTrail.Log("CopCmd.executed", "cmd=" + cmd.ToString()); } catch { }
                return;
            }
            catch (Exception e) { try { OtbCrashTrail.Log("CopCmd.execute.ex", e.Message); } catch { } }
        }

        /// <summary>
        /// Requests mp_common and polls until it loads. If it is still not loaded after the poll,
        /// neither ped animates. Once loaded, the player plays the give half of the pair and the
        /// cop plays the take half, both for 3000 ms.
        /// </summary>
        private static void PlayLicenseHandoff(Ped player, Ped cop)
        {
            try
            {
                string dict = "mp_common";
                string anim = "givetake1_a";
                try { GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, dict); } catch { }
                int w = 0;
                // w takes the values 0 to 14 before the bound fails, so there are at most 15 waits
                // of 20 ms, about 300 ms. This blocks the calling script while it waits.
                while (w++ < 15 && !GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, dict))
                {
                    try { GTA.Script.Wait(20); } catch { }
                }
                if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, dict))
                {
                    // Blend in 8, blend out -8, 3000 ms duration and flag 0.
                    try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, player, dict, anim, 8.0f, -8.0f, 3000, 0, 0.0f, false, false, false); } catch { }
                        if (cop != null)
                    {
                        try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, cop, dict, "givetake1_b", 8.0f, -8.0f, 3000, 0, 0.0f, false, false, false); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// In a vehicle, an 8000 ms pause keeps the player holding still. On foot, it falls back to
        /// hands up for the same 8000 ms.
        /// </summary>
        private static void PlayHandsOnWheel(Ped player)
        {
            try
            {
                if (player.IsInVehicle())
                {
                    try
                    {
                        GTA.Native.Function.Call(GTA.Native.Hash.TASK_PAUSE, player, 8000);
                    }
                    catch { }
                }
                else
                {
                    try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_HANDS_UP, player, 8000, 0, -1, false); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the same 15 × 20 ms dictionary poll, then always raises the player's hands for
        /// 15000 ms. This is longer than the cop's 4500 ms search beat.
        /// </summary>
        private static void PlayHandsOnHead(Ped player)
        {
            try
            {
                string dict = "random@arrests";
                string anim = "kneeling_arrest_get_up";
                try { GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, dict); } catch { }
                int w = 0;
                while (w++ < 15 && !GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, dict))
                {
                    try { GTA.Script.Wait(20); } catch { }
                }
                try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_HANDS_UP, player, 15000, 0, -1, true); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Plays the busted idle directly, with no request or poll. A duration of -1 with flag 1
        /// (loop) leaves it running until another task replaces it.
        /// </summary>
        private static void PlayOnTheGround(Ped player)
        {
            try
            {
                try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, player, "random@arrests@busted", "idle_a", 8.0f, -8.0f, -1, 1, 0.0f, false, false, false); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same bounded poll as the other helpers. If the dictionary loads, the kneeling
        /// idle loops indefinitely (duration -1, flag 1). Otherwise the player falls back to hands
        /// up for 10000 ms, so they still visibly comply.
        /// </summary>
        private static void PlayKneel(Ped player)
        {
            try
            {
                string dict = "random@arrests";
                string anim = "kneeling_arrest_idle";
                try { GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, dict); } catch { }
                int w = 0;
                while (w++ < 15 && !GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, dict))
                {
                    try { GTA.Script.Wait(20); } catch { }
                }
                if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, dict))
                {
                    try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, player, dict, anim, 8.0f, -8.0f, -1, 1, 0.0f, false, false, false); } catch { }
                }
                else
                {
                    try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_HANDS_UP, player, 10000, 0, -1, true); } catch { }
                }
            }
            catch { }
        }
    }
}
