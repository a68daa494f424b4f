/*
 * Small runner objects nested in PremiumLiveDialog, each holding the values it needs in public
 * fields and doing one deferred action in Run or Apply. The actions are a cash payout to the
 * player, speaking a line through one of four text-to-speech paths, and scene steps: an animation,
 * turning a ped, a prop, giving or taking cash, and clearing a ped's tasks. The caller fills the
 * fields before calling Run; Run only reads them. Most runners wrap their work in try/catch, so a
 * failure ends that step quietly instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Speech.Synthesis;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        private sealed partial class StrongArmPayout
        {
            internal void Apply()
            {
                // Money and notification sit in separate try blocks, so a failed money write still
                // shows the notification.
                try { GTA.Game.Player.Money += take; } catch { }
                try { UI.Notify("~b~They strong-armed a bystander for ~g~$" + take + "~s~."); } catch { }
            }
        }

        /// <summary>
        /// The speech runners hold this object, not a string, so the text is read only when Run
        /// executes; any change to it before then is what gets spoken.
        /// </summary>
        private sealed class SpokenLine
        {
            public string text;
        }

        private sealed class ElevenLabsSpeech
        {
            public string voiceId;
            public Dictionary<string, object> settings;
            public Ped capturedPed;
            public int capturedPedHandle;
            public string formattedText;
            public SpokenLine line;

            internal void Run()
            {
                try
                {
                    SpeakViaElevenLabs(line.text, voiceId, settings, capturedPed, capturedPedHandle, formattedText);
                }
                catch (Exception ex)
                {
                    // Logging has its own try so that a logging failure cannot escape the catch
                    // block.
                    try { OtbCrashTrail.Log("ElevenLabs.bgTaskFail", ex.Message); } catch { }
                }
            }
        }

        private sealed class StreamElementsSpeech
        {
            public Ped capturedPed;
            public string voiceId;
            public SpokenLine line;

            internal void Run()
            {
                try
                {
                    SpeakViaStreamElements(line.text, capturedPed, voiceId);
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("StreamElements.bgTaskFail", ex.Message); } catch { }
                }
            }
        }

        private sealed class OpenAiSpeech
        {
            public Ped capturedPed;
            public string voiceId;
            public int capturedPedHandle;
            public SpokenLine line;

            internal void Run()
            {
                try
                {
                    SpeakViaOpenAi(line.text, capturedPed, voiceId, capturedPedHandle);
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("OpenAiTts.bgTaskFail", ex.Message); } catch { }
                }
            }
        }

        private sealed class CartesiaSpeech
        {
            public string voiceId;
            public Ped capturedPed;
            public int capturedPedHandle;
            public SpokenLine line;

            internal void Run()
            {
                // Logged before the speech call, so the log shows this runner was reached even
                // when the call then throws.
                try { OtbConvoLog.Log("SpeakResponse.cartesia.taskRunEntered", ""); } catch { }
                try
                {
                    SpeakViaCartesia(line.text, voiceId, capturedPed, capturedPedHandle);
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("Cartesia.bgTaskFail", ex.Message); } catch { }
                    // This second log adds the exception type name to the message.
                    try { OtbConvoLog.Log("Cartesia.bgTaskFail", ex.GetType().Name + ": " + ex.Message); } catch { }
                }
            }
        }

        private sealed class SceneAnimStep
        {
            public Ped capturedActor;
            public string capturedDict;
            public string capturedName;
            public int capturedMs;

            internal void Run() => SceneRun_Anim(capturedActor, capturedDict, capturedName, capturedMs);
        }

        private sealed class SceneTurnStep
        {
            public Ped capturedActor;
            public Ped capturedAt;

            internal void Run()
            {
                try
                {
                    bool actorReady = false;
                    bool targetReady = false;
                    // Each readiness check has its own try; if Exists or IsDead throws, the flag
                    // stays false and the turn is skipped. The actor must exist and be alive,
                    // while the target only has to exist.
                    try { actorReady = capturedActor != null && capturedActor.Exists() && !capturedActor.IsDead; } catch { }
                    try { targetReady = capturedAt != null && capturedAt.Exists(); } catch { }
                    // TurnTo is called with a duration of -1.
                    if (actorReady && targetReady) capturedActor.Task.TurnTo(capturedAt, -1);
                }
                catch { }
            }
        }

        private sealed class ScenePropStep
        {
            public Ped capturedActor;
            public string capturedModel;
            public int capturedHold;

            internal void Run() => SceneRun_Prop(capturedActor, capturedModel, capturedHold);
        }

        private sealed class GiveCashStep
        {
            public int capturedAmt;
            public Ped capturedTarget;

            internal void Run()
            {
                try
                {
                    // No partial payment: with $50 on hand and capturedAmt 100, the method returns
                    // and nothing changes.
                    if (GTA.Game.Player.Money < capturedAmt) return;
                    // The player's money is taken before the target is credited, and the credit
                    // and the handoff animation each have their own try.
                    GTA.Game.Player.Money -= capturedAmt;
                    try { capturedTarget.Money = capturedTarget.Money + capturedAmt; } catch { }
                    try
                    {
                        PlayHandoffAnimation(capturedTarget, "cash", "~b~You gave~s~ ~g~$" + capturedAmt + "~s~.");
                    }
                    catch { }
                }
                catch { }
            }
        }

        private sealed class TakeCashStep
        {
            public int capturedAmt;
            public Ped capturedTarget;

            internal void Run()
            {
                try
                {
                    int before = 0;
                    int after = 0;
                    // The credit is checked by reading money before and after the write. For
                    // example, before 1000 and capturedAmt 200, but after reads 1100: gained is
                    // 100, so the missing 100 is added again.
                    try { before = GTA.Game.Player.Money; } catch { }
                    try { GTA.Game.Player.Money = before + capturedAmt; } catch { }
                    try { after = GTA.Game.Player.Money; } catch { }
                    int gained = after - before;
                    if (gained < capturedAmt)
                    {
                        try { GTA.Game.Player.Money = GTA.Game.Player.Money + (capturedAmt - gained); } catch { }
                    }
                    // The target's money is clamped at zero, so a target holding 50 with
                    // capturedAmt 200 ends at 0, while the player still gains the full 200.
                    try { capturedTarget.Money = Math.Max(0, capturedTarget.Money - capturedAmt); } catch { }
                    try
                    {
                        PlayHandoffAnimation(capturedTarget, "cash", "~g~+$" + capturedAmt + "~s~ from the ped.", true);
                    }
                    catch
                    {
                        // If the handoff animation throws, the player still gets a plain
                        // notification of the amount.
                        try { UI.Notify("~g~+$" + capturedAmt + "~s~ from the ped (no anim)."); } catch { }
                    }
                }
                catch { }
            }
        }

        private sealed class ClearTasksStep
        {
            public Ped capturedActor;

            internal void Run()
            {
                try
                {
                    // Clearing is skipped for a ped that is in a vehicle, committed to an action,
                    // or active in car intimacy, so those tasks are not interrupted. Each check
                    // defaults to false if it throws, so a failing check does not block the clear.
                    if (capturedActor == null || !capturedActor.Exists()) return;
                    bool inVehicle = false;
                    try { inVehicle = capturedActor.IsInVehicle(); } catch { }
                    bool committed = false;
                    try { committed = OtbActionCommitment.IsCommitted(capturedActor.Handle); } catch { }
                    bool intimate = false;
                    try { intimate = OtbCarIntimacy.IsActiveFor(capturedActor); } catch { }
                    if (inVehicle || committed || intimate) return;
                    capturedActor.Task.ClearAll();
                }
                catch { }
            }
        }
    }
}
