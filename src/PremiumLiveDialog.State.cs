/*
 * Declares, with no methods, the static state that the other parts of the partial
 * PremiumLiveDialog class share. This covers mic-cleanup and voice-activity tuning values that are
 * not read from the INI, fixed word lists, and the flags, counters and timestamps of the current
 * conversation session. Per-ped memory lives in dictionaries and sets keyed by integer ped handle,
 * next to the lists of pending rides and scheduled actions. Separate lock objects are declared for
 * dictation, recent utterances, voice-activity detection and TTS, and a concurrent action queue is
 * named for the main thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using NAudio.Wave;

namespace RaldaLia
{
    // Runtime state of the live dialog, shared by all the other PremiumLiveDialog pieces.
    internal static partial class PremiumLiveDialog
    {
        // One chat turn of a ped's conversation history.
        private class Turn
        {
            public string Role;
            public string Text;
            public int RecordedAtGameTime;
        }

        // A deal the ped agreed to but that has not been handed over yet; expires after PENDING_DEAL_TTL_MS.
        private class PendingDeal
        {
            public string Drug;
            public int AmountGrams;
            public int AgreedPrice;
            public int CreatedAtGameTime;
        }

        private sealed partial class StrongArmPayout
        {
            public int take;
        }

        // ---- Mic cleanup settings (not in the INI) ----
        private static bool MicAgcEnabled = false;
        /// <summary>
        /// Pre-emphasis and the adaptive gate start disabled, like AGC above; the values that
        /// follow are their fixed tuning constants.
        /// </summary>
        private static bool MicPreEmphasisEnabled = false;
        private static bool MicAdaptiveGate = false;
        /// <summary>
        /// A value of 0.97 lies in the usual 0.9 to 1.0 range for a first-order pre-emphasis
        /// filter, which boosts high frequencies relative to low ones.
        /// </summary>
        private static double MicPreEmphasisCoef = 0.97;
        private static double MicAgcTargetRms = 3000.0;
        /// <summary>
        /// A gain cap of 4, paired with the 3000 RMS target above; _agcCurrentGain below starts at
        /// 1, which leaves the level unchanged.
        /// </summary>
        private static double MicAgcMaxGain = 4.0;
        /// <summary>
        /// Two frames of hysteresis: a level change must last over consecutive frames before the
        /// detector changes state, so a single loud or quiet frame does not flip it.
        /// </summary>
        private static int VadHysteresisFrames = 2;
        private static bool TtsNonverbalsEnabled = true;
        /// <summary>
        /// Three OpenAI voice names per list, with male and female voices kept apart.
        /// </summary>
        private static readonly string[] OPENAI_VOICES_MALE = { "onyx", "echo", "fable" };
        private static readonly string[] OPENAI_VOICES_FEMALE = { "nova", "shimmer", "alloy" };
        /// <summary>
        /// Short stock phrases such as "thanks for watching" or "you", which Whisper is known to
        /// produce from silence or noise. Every entry is lowercase.
        /// </summary>
        private static readonly string[] WhisperHallucinations =
        {
            "thank you", "thanks", "thank you very much", "thanks for watching", "thank you for watching",
            "please subscribe", "like and subscribe", "see you next time", "bye", "you", "okay", "so", "uh", "um"
        };
        /// <summary>
        /// Each phrase is listed both with and without the apostrophe, as in "i don't bang" and "i
        /// dont bang", and every entry is lowercase.
        /// </summary>
        private static readonly string[] _gangDenialPatterns =
        {
            "i don't bang", "i dont bang", "i don't gangbang", "i'm not in a gang", "im not in a gang",
            "i ain't in a gang", "i aint in a gang", "i ain't in no gang", "i aint in no gang",
            "not in a gang", "not a gang member", "not affiliated", "i don't claim", "i dont claim", "i'm not gang", "im not gang"
        };

        // ---- Conversation / session ----
        private static int lockedPedHandle;
        private static int lockExpiresAtGameTime;
        private static int lastLockRefreshAtGameTime;
        private static int lastDialogActionAtGameTime;
        private static bool pedSpeaking;
        private static int pedSpeakingSetAtMs;
        /// <summary>
        /// Each busy flag has a companion SetAtMs field that records when it was raised, for
        /// example requestInFlight with requestInFlightSetAtMs and pedSpeaking with
        /// pedSpeakingSetAtMs.
        /// </summary>
        private static bool requestInFlight;
        private static int requestInFlightSetAtMs;
        private static bool requestedThisSession;
        private static int currentSessionId;
        /// <summary>
        /// Starts at -1 so that it cannot equal currentSessionId, which starts at 0.
        /// </summary>
        private static int speechAlreadyFiredForSessionId = -1;
        private static bool llmStreamActive;
        private static int llmStreamActiveSetAtMs;
        private static Ped currentTalkTarget;
        private static int _convoEndedAtMs;
        private static int _lastSilencedPedHandle;
        private static string _pendingPedSubtitleText;
        private static string _pendingPedSubtitleLabel;
        private static int lastAutoSaveAtGameTime;
        private static int lastDeepCleanAtGameTime;
        private static int cleanRefreshStreak;
        private static int _lastStateCacheRefreshAtMs;
        private static int _lastFeedLogicAtMs;
        private static int _lastSlowFeedLogicAtMs;
        private static int _lastFacePlayerAtMs;
        /// <summary>
        /// The queue is concurrent, so Actions can be enqueued from background threads without
        /// taking a lock.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> mainThreadQueue = new System.Collections.Concurrent.ConcurrentQueue<Action>();

        // ---- Per-ped memory ----
        private static readonly Dictionary<int, List<Turn>> historyByPed = new Dictionary<int, List<Turn>>();
        /// <summary>
        /// Ped memory is keyed by the integer ped handle, not by the Ped object.
        /// </summary>
        private static readonly Dictionary<int, PendingDeal> pendingDealsByPed = new Dictionary<int, PendingDeal>();
        private static readonly Dictionary<int, string> conversationBrainByPed = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> openerSeedByPed = new Dictionary<int, string>();
        /// <summary>
        /// Unlike the neighbouring maps, this one is keyed by a string rather than a handle.
        /// </summary>
        private static readonly Dictionary<string, string> lastPlayerTextByPed = new Dictionary<string, string>();
        private static readonly HashSet<int> greetedCustomerHandles = new HashSet<int>();
        /// <summary>
        /// The fired-handle sets hold each handle at most once, so a membership test can mark a
        /// per-ped event as already done.
        /// </summary>
        private static readonly HashSet<int> firedGiveHandles = new HashSet<int>();
        private static readonly HashSet<int> firedHomieHandles = new HashSet<int>();
        private static readonly HashSet<int> firedRobHandles = new HashSet<int>();
        private static readonly List<PendingRide> pendingRides = new List<PendingRide>();
        private static readonly List<ScheduledAction> scheduledActions = new List<ScheduledAction>();

        // ---- Look-at target and nearby ids for the prompt ----
        private static int lookAtHandle;
        private static int lookAtUpdatedAt;
        private static string lookAtTag = "";
        private static string lookAtDescription = "";
        private static readonly Dictionary<string, int> nearbyPedIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> nearbyVehicleIds = new Dictionary<string, int>();

        // ---- Mic input / push-to-talk / dictation ----
        private static bool listening;
        private static bool whisperRecording;
        private static bool handsfreeActive;
        private static bool dictationActive;
        private static readonly object dictationLock = new object();
        private static int lastMicAudioMs;
        private static int lastMicRearmMs;
        private static int micRearmFailCount;
        private static bool _firstAudioLogged;
        private static bool _speechFailLogged;
        private static bool _nKeyWasPressed;
        private static bool _nKeyQueuedFromKeyDown;
        private static readonly Queue<string> recentUserUtterances = new Queue<string>();
        private static readonly object recentUtterancesLock = new object();

        // ---- Open mic ----
        private static bool openMicArming;
        private static Ped openMicTarget;
        private static int openMicOnsetConsecutive;
        private static bool openMicOnsetFired;
        private static int openMicLastEngageHandle;
        private static int openMicLastEngageAtMs;

        // ---- Mic cleanup filter state ----
        private static float _adaptiveNoiseFloor = 200f;
        /// <summary>
        /// Filter state starts with a noise floor of 200 and a gain of 1, meaning an unchanged
        /// level; the previous-sample fields start at zero.
        /// </summary>
        private static float _agcCurrentGain = 1f;
        private static float _hpfPrevX;
        private static float _hpfPrevY;
        private static float _preEmphPrev;
        private static int _diagBufferCount;
        private static int _diagLastLogAtMs;

        // ---- Voice activity detection ----
        private static readonly object vadLock = new object();
        private static bool vadInUtterance;
        private static int vadUtteranceStartedAt;
        private static int vadSilenceStartedAt;
        private static int vadConsecutiveLoudFrames;
        private static int bargeConsecutiveLoudFrames;
        private static int vadPostTtsGraceUntil;
        private static int vadLastFlushAt;
        private static MemoryStream vadUtteranceBuf;
        private static WaveFileWriter vadUtteranceWriter;
        /// <summary>
        /// These are parallel arrays of VadPreRollFrames entries. Together with vadPreRollHead and
        /// vadPreRollFilled they take the shape of a ring of captured frames and their byte
        /// lengths.
        /// </summary>
        private static readonly byte[][] vadPreRoll = new byte[VadPreRollFrames][];
        private static readonly int[] vadPreRollLens = new int[VadPreRollFrames];
        private static int vadPreRollHead;
        private static int vadPreRollFilled;
        private static byte[] pendingVadFlushBytes;
        private static Ped pendingVadFlushTarget;
        private static int pendingVadFlushDurationMs;
        private static int pendingVadFlushSilenceMs;
        private static int pendingVadFlushStoredAtMs;

        // ---- TTS / playback / lip sync ----
        private static readonly object ttsLockSync = new object();
        private static long ttsLockHeldSinceTickMs;
        private static int pendingWasapiDisposes;
        private static long _lastWasapiCreatedAtMs;
        private static int ttsClipsPlayed;
        private static int _lastPurgeAtTurn;
        private static int streamElementsConsecutiveFailures;
        private static string[] sapiAllVoices;
        private static string[] sapiMaleVoices;
        private static string[] sapiFemaleVoices;
        private static int lipSyncPedHandle;
        private static int lipSyncStartedForLockHandle;
        private static int lipSyncLastStoppedHandle;
        private static int lipSyncLastStoppedAt;
        /// <summary>
        /// Per-handle timestamps and face targets for speaking peds, keyed by handle in the same
        /// way as the per-ped memory above.
        /// </summary>
        private static readonly Dictionary<int, int> lastTalkAnimAtByHandle = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> lastSpeechActingAtByHandle = new Dictionary<int, int>();
        private static readonly Dictionary<int, Ped> speechFaceTargetByHandle = new Dictionary<int, Ped>();
        private static readonly Dictionary<int, int> _emptySpeechFallbackCountByHandle = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> _lastFallbackSpeechByHandle = new Dictionary<int, string>();
        private static readonly Random _fallbackRng = new Random();
        private static readonly Random _gangGuardRng = new Random();
    }
}
