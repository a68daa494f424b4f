/*
 * Holds the live-dialog configuration as mutable static fields with built-in defaults, which
 * LoadFromIni overwrites from a ScriptSettings INI, mostly from the LIVE_DIALOG section. While
 * loading, it trims strings, lowercases engine names, clamps two prompt-size limits, rejects
 * malformed URLs and copies several flags into other static modules such as police, phone and
 * reactions. Many reads sit in their own try/catch, so a failed read keeps that field's current
 * value and loading continues. As its last step it reads the config file's text directly to fill
 * the two archetype-to-voice dictionaries. Until LoadFromIni runs, every field holds its
 * initializer value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Initializer values mirror the fallbacks passed to GetValue in LoadFromIni, so behaviour
        /// is the same before loading and when a key is absent.
        /// </summary>
        public static bool Enabled = true;
        public static int PushToTalkControl = 249;
        public static int PushToTalkPadControl = 19;
        public static int TextDialogControl = 121;
        public static float MaxTalkDistanceM = 12f;
        public static float AutoGreetDistanceM = 5f;
        public static bool AutoGreetEnabled = true;
        public static string Model = "claude-haiku-4-5";
        /// <summary>
        /// An empty string here is the unset state; LoadFromIni keeps it empty when the key is
        /// missing or null.
        /// </summary>
        public static string AmbientModel = "";
        public static string AnthropicApiKey = "";

        /// <summary>
        /// These LLM_* strings default to empty and are only trimmed on load; LlmBaseUrl is also
        /// cleared when it holds nothing but a scheme word.
        /// </summary>
        public static string LlmBaseUrl = "";
        public static string LlmApiKey = "";
        public static string LlmModel = "";
        public static string LlmReasoningEffort = "";
        public static bool LlmCompactPrompt = true;
        public static bool LlmJsonMode = true;
        /// <summary>
        /// Kept within 600..8000 by LoadFromIni; the initializer value already lies inside that
        /// range.
        /// </summary>
        public static int LlmCompactSceneChars = 3500;
        /// <summary>
        /// Kept within 2..8 by LoadFromIni.
        /// </summary>
        public static int LlmCompactHistoryTurns = 4;
        /// <summary>
        /// Stored lowercase after loading, so comparisons against it can use plain lowercase
        /// literals.
        /// </summary>
        public static string TtsEngine = "sapi";
        public static string PttMode = "handsfree";
        public static double VadStartRms = 500.0;
        public static bool BargeInEnabled = false;
        public static double BargeInRms = 1200.0;
        public static int BargeInFrames = 6;
        public static bool OpenMicEnabled = false;
        public static double OpenMicDistanceM = 4.5;
        public static double OpenMicFacingDot = 0.6;
        public static double OpenMicOnsetRms = 600.0;
        public static int OpenMicOnsetFrames = 3;
        public static double OpenMicCarRangeM = 9.0;
        public static double OpenMicCarFacingDot = 0.55;
        public static double OpenMicCarPedRangeM = 6.0;
        public static double OpenMicCarLookAheadDot = 0.7;
        private static bool speechInitialized = false;
        public static int MicStallMs = 3000;
        public static double VadEndRms = 250.0;
        public static bool MicCleanupEnabled = false;
        public static double MicGain = 1.5;
        public static double MicNoiseGateAmp = 250.0;
        public static bool MicHighpassEnabled = true;
        public static int VadPostTtsGraceMs = 300;
        public static int VadSilenceTailMs = 450;
        public static int VadMinUtteranceMs = 400;
        public static int VadMaxUtteranceMs = 15000;
        /// <summary>
        /// Stored lowercase after loading, and switched from "sapi" to "groq" when a Groq key is
        /// configured.
        /// </summary>
        public static string SttEngine = "sapi";
        public static string OpenAiApiKey = "";
        public static string GroqApiKey = "";
        public static string WhisperModel = "gpt-4o-mini-transcribe";
        public static string GroqModel = "whisper-large-v3-turbo";
        public static string AccurateWhisperModel = "whisper-large-v3";
        public static bool DictationLlmCleanup = true;
        public static string ElevenLabsApiKey = "";
        public static string ElevenLabsVoiceId = "pNInz6obpgDQGcFmaJgB";
        public static string ElevenLabsVoiceIdMale = "pNInz6obpgDQGcFmaJgB";
        public static string ElevenLabsVoiceIdFemale = "EXAVITQu4vr4xnSDxMaL";
        public static string ElevenLabsModel = "eleven_flash_v2_5";
        public static string CartesiaApiKey = "";

        public static string CartesiaModelId = "sonic-3.5";

        public static string CartesiaApiVersion = "2024-11-13";

        public static string CartesiaEndpoint = "https://api.cartesia.ai/tts/bytes";

        public static string CartesiaVoiceIdMale = "97ee05ca-ddd5-40bd-a944-f40e7bb4b2bf";

        public static string CartesiaVoiceIdFemale = "694f9389-aac1-45b6-b726-9d9369183238";

        public static string CartesiaDefaultVoiceId = "db5ef473-cd75-4a72-995d-2ea7ebe919d1";

        public static int CartesiaMp3Bitrate = 96;

        public static int CartesiaSampleRate = 22050;
        /// <summary>
        /// Both maps compare keys case-insensitively, so archetype lookups ignore case. They are
        /// cleared and refilled by LoadVoiceMapSection on every LoadFromIni call.
        /// </summary>
        public static Dictionary<string, string> VoiceIdByArchetype = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, string> SapiVoiceByArchetype = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static bool PlayTalkAnimation = true;
        public static string DefaultPersona = "You are talking to the player of a criminal-lifestyle mod in Los Santos. Fictional context.";
        public static int MaxResponseTokens = 200;
        public static string SapiCulture = "en-US";
        public static string SapiVoiceName = "";
        public static int SapiRate = 0;
        /// <summary>
        /// Overwrites the fields above from the INI. Reads that are not inside a try block let any
        /// exception from the reader leave this method before the remaining settings load,
        /// including the voice maps at the end.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            Enabled = ini.GetValue<bool>("LIVE_DIALOG", "ENABLED", true);
            PushToTalkControl = ini.GetValue<int>("LIVE_DIALOG", "PUSH_TO_TALK_CONTROL", 249);
            PushToTalkPadControl = ini.GetValue<int>("LIVE_DIALOG", "PUSH_TO_TALK_PAD_CONTROL", 19);
            TextDialogControl = ini.GetValue<int>("LIVE_DIALOG", "TEXT_DIALOG_CONTROL", 121);
            MaxTalkDistanceM = ini.GetValue<float>("LIVE_DIALOG", "MAX_TALK_DISTANCE_M", 12f);
            AutoGreetDistanceM = ini.GetValue<float>("LIVE_DIALOG", "AUTO_GREET_DISTANCE_M", 5f);
            AutoGreetEnabled = ini.GetValue<bool>("LIVE_DIALOG", "AUTO_GREET_ENABLED", true);
            // A null read falls back to the same default as the missing-key case, and the value is
            // trimmed so stray spaces in the INI do not end up in the model name.
            Model = (ini.GetValue<string>("LIVE_DIALOG", "MODEL", "claude-haiku-4-5") ?? "claude-haiku-4-5").Trim();
            AmbientModel = (ini.GetValue<string>("LIVE_DIALOG", "AMBIENT_MODEL", "") ?? "").Trim();
            AnthropicApiKey = (ini.GetValue<string>("LIVE_DIALOG", "ANTHROPIC_API_KEY", "") ?? "").Trim();
            LlmBaseUrl = (ini.GetValue<string>("LIVE_DIALOG", "LLM_BASE_URL", "") ?? "").Trim();
            // A base URL that is exactly "http" or "https" (any case) is logged and then reset to
            // empty, so the rest of the code sees the same value as an unset URL.
            if (string.Equals(LlmBaseUrl, "https", StringComparison.OrdinalIgnoreCase)
                || string.Equals(LlmBaseUrl, "http", StringComparison.OrdinalIgnoreCase))
            {
                // Logging is wrapped so that a logging failure cannot stop the configuration load.
                try
                {
                    OtbConvoLog.Log("Config.llmBaseUrlTruncated",
                        "LLM_BASE_URL was ':'-truncated to \"" + LlmBaseUrl + "\" — write it without https://");
                }
                catch { }
                LlmBaseUrl = "";
            }
            LlmApiKey = (ini.GetValue<string>("LIVE_DIALOG", "LLM_API_KEY", "") ?? "").Trim();
            LlmModel = (ini.GetValue<string>("LIVE_DIALOG", "LLM_MODEL", "") ?? "").Trim();
            LlmReasoningEffort = (ini.GetValue<string>("LIVE_DIALOG", "LLM_REASONING_EFFORT", "") ?? "").Trim();

            // Each read below has its own try, so a failure keeps the field's previous value and
            // the next setting still loads.
            try { LlmCompactPrompt = ini.GetValue<bool>("LIVE_DIALOG", "LLM_COMPACT_PROMPT", true); }
            catch { }
            try { LlmJsonMode = ini.GetValue<bool>("LIVE_DIALOG", "LLM_JSON_MODE", true); }
            catch { }
            // Clamped to 600..8000: for example, 100 becomes 600, 9000 becomes 8000 and 3500 stays
            // 3500.
            try { LlmCompactSceneChars = Math.Max(600, Math.Min(8000, ini.GetValue<int>("LIVE_DIALOG", "LLM_COMPACT_SCENE_CHARS", 3500))); }
            catch { }
            // Clamped to 2..8: for example, 1 becomes 2 and 12 becomes 8.
            try { LlmCompactHistoryTurns = Math.Max(2, Math.Min(8, ini.GetValue<int>("LIVE_DIALOG", "LLM_COMPACT_HISTORY_TURNS", 4))); }
            catch { }

            // These modules receive a lookup delegate of the form (section, key) to string, with
            // "" as the default, and parse their own keys. Any exception they throw is swallowed
            // here.
            try { OtbSafeMode.LoadFromIni((s, k) => ini.GetValue<string>(s, k, "")); }
            catch { }

            try { OtbCopSearchBehavior.LoadFromIni((s, k) => ini.GetValue<string>(s, k, "")); }
            catch { }

            try { OtbDisguise.LoadFromIni((s, k) => ini.GetValue<string>(s, k, "")); }
            catch { }

            try { OtbLicense.LoadFromIni((s, k) => ini.GetValue<string>(s, k, "")); }
            catch { }
            // Settings owned by other static classes are written straight into them from the
            // LIVE_DIALOG section.
            try { OtbPhoneApp.UseWebOverlayForPhone = ini.GetValue<bool>("LIVE_DIALOG", "USE_WEB_OVERLAY_FOR_PHONE", false); }
            catch { }
            try { OtbWebServer.Port = ini.GetValue<int>("LIVE_DIALOG", "WEB_OVERLAY_PORT", 39871); }
            catch { }

            // One INI key drives two separate flags, so negotiation stays either on or off in both
            // places.
            try
            {
                bool neg = ini.GetValue<bool>("LIVE_DIALOG", "LIVE_DIALOG_NEGOTIATION_ENABLED", true);
                OtbCarServiceNegotiation.Enabled = neg;
                OtbCarIntimacyMenu.LiveDialogNegotiationEnabled = neg;
            }
            catch { }
            // Lowercasing means "SAPI", "Sapi" and "sapi" all select the same engine.
            TtsEngine = (ini.GetValue<string>("LIVE_DIALOG", "TTS_ENGINE", "sapi") ?? "sapi").Trim().ToLowerInvariant();
            PttMode = (ini.GetValue<string>("LIVE_DIALOG", "PTT_MODE", "handsfree") ?? "handsfree").Trim().ToLowerInvariant();
            // Values are read as float and widened to the double fields. A failed read leaves the
            // initializer value or the value from an earlier load.
            try { VadStartRms = ini.GetValue<float>("LIVE_DIALOG", "VAD_START_RMS", 500f); }
            catch { }
            try { BargeInEnabled = ini.GetValue<bool>("LIVE_DIALOG", "BARGE_IN", false); }
            catch { }
            try { BargeInRms = ini.GetValue<float>("LIVE_DIALOG", "BARGE_IN_RMS", 1200f); }
            catch { }
            try { BargeInFrames = ini.GetValue<int>("LIVE_DIALOG", "BARGE_IN_FRAMES", 6); }
            catch { }
            try { OpenMicEnabled = ini.GetValue<bool>("LIVE_DIALOG", "OPEN_MIC", false); }
            catch { }
            try { OpenMicDistanceM = ini.GetValue<float>("LIVE_DIALOG", "OPEN_MIC_DISTANCE_M", 4.5f); }
            catch { }
            try { OpenMicFacingDot = ini.GetValue<float>("LIVE_DIALOG", "OPEN_MIC_FACING_DOT", 0.6f); }
            catch { }
            try { OpenMicOnsetRms = ini.GetValue<float>("LIVE_DIALOG", "OPEN_MIC_ONSET_RMS", 600f); }
            catch { }
            try { OpenMicOnsetFrames = ini.GetValue<int>("LIVE_DIALOG", "OPEN_MIC_ONSET_FRAMES", 3); }
            catch { }
            try { OpenMicCarRangeM = ini.GetValue<float>("LIVE_DIALOG", "OPEN_MIC_CAR_RANGE_M", 9.0f); }
            catch { }
            try { OpenMicCarFacingDot = ini.GetValue<float>("LIVE_DIALOG", "OPEN_MIC_CAR_FACING_DOT", 0.55f); }
            catch { }
            try { OpenMicCarPedRangeM = ini.GetValue<float>("LIVE_DIALOG", "OPEN_MIC_CAR_PED_RANGE_M", 6.0f); }
            catch { }
            try { OpenMicCarLookAheadDot = ini.GetValue<float>("LIVE_DIALOG", "OPEN_MIC_CAR_LOOKAHEAD_DOT", 0.7f); }
            catch { }

            // Timing values are in milliseconds and are stored without clamping.
            try { MicStallMs = ini.GetValue<int>("LIVE_DIALOG", "MIC_STALL_MS", 3000); }
            catch { }
            try { VadEndRms = ini.GetValue<float>("LIVE_DIALOG", "VAD_END_RMS", 250f); }
            catch { }
            try { MicCleanupEnabled = ini.GetValue<bool>("LIVE_DIALOG", "MIC_CLEANUP_ENABLED", false); }
            catch { }
            try { MicGain = ini.GetValue<float>("LIVE_DIALOG", "MIC_GAIN", 1.5f); }
            catch { }
            try { MicNoiseGateAmp = ini.GetValue<float>("LIVE_DIALOG", "MIC_NOISE_GATE_AMP", 250f); }
            catch { }
            try { MicHighpassEnabled = ini.GetValue<bool>("LIVE_DIALOG", "MIC_HIGHPASS_ENABLED", true); }
            catch { }
            try { VadPostTtsGraceMs = ini.GetValue<int>("LIVE_DIALOG", "VAD_POST_TTS_GRACE_MS", 300); }
            catch { }
            try { VadSilenceTailMs = ini.GetValue<int>("LIVE_DIALOG", "VAD_SILENCE_TAIL_MS", 450); }
            catch { }
            try { VadMinUtteranceMs = ini.GetValue<int>("LIVE_DIALOG", "VAD_MIN_UTTERANCE_MS", 400); }
            catch { }
            try { VadMaxUtteranceMs = ini.GetValue<int>("LIVE_DIALOG", "VAD_MAX_UTTERANCE_MS", 15000); }
            catch { }
            SttEngine = (ini.GetValue<string>("LIVE_DIALOG", "STT_ENGINE", "sapi") ?? "sapi").Trim().ToLowerInvariant();
            OpenAiApiKey = (ini.GetValue<string>("LIVE_DIALOG", "OPENAI_API_KEY", "") ?? "").Trim();
            GroqApiKey = (ini.GetValue<string>("LIVE_DIALOG", "GROQ_API_KEY", "") ?? "").Trim();
            WhisperModel = (ini.GetValue<string>("LIVE_DIALOG", "WHISPER_MODEL", "gpt-4o-mini-transcribe") ?? "gpt-4o-mini-transcribe").Trim();
            GroqModel = (ini.GetValue<string>("LIVE_DIALOG", "GROQ_MODEL", "whisper-large-v3-turbo") ?? "whisper-large-v3-turbo").Trim();

            // Auto-upgrade: STT_ENGINE=sapi with a non-empty GROQ_API_KEY gives "groq". Any other
            // engine name, or an empty key, leaves SttEngine unchanged. This runs after both
            // values are read, so their order in the INI does not matter.
            if (SttEngine == "sapi" && !string.IsNullOrEmpty(GroqApiKey)) SttEngine = "groq";
            AccurateWhisperModel = (ini.GetValue<string>("LIVE_DIALOG", "ACCURATE_WHISPER_MODEL", "whisper-large-v3") ?? "whisper-large-v3").Trim();
            // This read has no try/catch, unlike the neighbouring boolean reads.
            DictationLlmCleanup = ini.GetValue<bool>("LIVE_DIALOG", "DICTATION_LLM_CLEANUP", true);

            // These reads come from the POLICE section and share a single try. If one of them
            // throws, the assignments after it in this block are skipped and those flags keep
            // their previous values.
            try
            {
                OtbPoliceTactical.SuppressVanillaWanted = ini.GetValue<bool>("POLICE", "SUPPRESS_VANILLA_WANTED", true);
                OtbPoliceTactical.Enabled = ini.GetValue<bool>("POLICE", "TACTICAL_POLICE_ENABLED", true);
                OtbPoliceTactical.DescriptionMatchRequired = ini.GetValue<bool>("POLICE", "DESCRIPTION_MATCH_REQUIRED", true);

                OtbPolicePrecinct.Enabled = ini.GetValue<bool>("POLICE", "PRECINCT_DISPATCH_ENABLED", true);
            }
            catch { }
            ElevenLabsApiKey = (ini.GetValue<string>("LIVE_DIALOG", "ELEVENLABS_API_KEY", "") ?? "").Trim();
            // A null read here gives an empty voice id rather than the default passed to GetValue.
            ElevenLabsVoiceId = (ini.GetValue<string>("LIVE_DIALOG", "ELEVENLABS_VOICE_ID", "pNInz6obpgDQGcFmaJgB") ?? "").Trim();
            ElevenLabsVoiceIdMale = (ini.GetValue<string>("LIVE_DIALOG", "ELEVENLABS_VOICE_ID_MALE", "pNInz6obpgDQGcFmaJgB") ?? "").Trim();
            ElevenLabsVoiceIdFemale = (ini.GetValue<string>("LIVE_DIALOG", "ELEVENLABS_VOICE_ID_FEMALE", "EXAVITQu4vr4xnSDxMaL") ?? "").Trim();
            ElevenLabsModel = (ini.GetValue<string>("LIVE_DIALOG", "ELEVENLABS_MODEL", "eleven_flash_v2_5") ?? "eleven_flash_v2_5").Trim();
            // No range check is applied, so whatever integer the INI holds is used as the response
            // token limit.
            MaxResponseTokens = ini.GetValue<int>("LIVE_DIALOG", "MAX_RESPONSE_TOKENS", 200);
            SapiCulture = (ini.GetValue<string>("LIVE_DIALOG", "SAPI_CULTURE", "en-US") ?? "en-US").Trim();
            SapiVoiceName = (ini.GetValue<string>("LIVE_DIALOG", "SAPI_VOICE_NAME", "") ?? "").Trim();
            SapiRate = ini.GetValue<int>("LIVE_DIALOG", "SAPI_RATE", 0);
            CartesiaApiKey = (ini.GetValue<string>("LIVE_DIALOG", "CARTESIA_API_KEY", "") ?? "").Trim();
            CartesiaModelId = (ini.GetValue<string>("LIVE_DIALOG", "CARTESIA_MODEL_ID", "sonic-3.5") ?? "sonic-3.5").Trim();
            CartesiaApiVersion = (ini.GetValue<string>("LIVE_DIALOG", "CARTESIA_API_VERSION", "2024-11-13") ?? "2024-11-13").Trim();
            string epIn = (ini.GetValue<string>("LIVE_DIALOG", "CARTESIA_ENDPOINT", "") ?? "").Trim();
            if (epIn.StartsWith("https://") || epIn.StartsWith("http://"))
            {
                CartesiaEndpoint = epIn;
            }
            else
            {
                // Anything else, including an empty or missing key, resets to the built-in
                // endpoint instead of keeping an earlier value.
                CartesiaEndpoint = "https://api.cartesia.ai/tts/bytes";
            }
            // These Cartesia defaults are the fields' current values, so a missing key keeps
            // whatever an earlier load or the initializer set.
            CartesiaVoiceIdMale = (ini.GetValue<string>("LIVE_DIALOG", "CARTESIA_VOICE_ID_MALE", CartesiaVoiceIdMale) ?? CartesiaVoiceIdMale).Trim();
            CartesiaVoiceIdFemale = (ini.GetValue<string>("LIVE_DIALOG", "CARTESIA_VOICE_ID_FEMALE", CartesiaVoiceIdFemale) ?? CartesiaVoiceIdFemale).Trim();
            CartesiaDefaultVoiceId = (ini.GetValue<string>("LIVE_DIALOG", "CARTESIA_DEFAULT_VOICE_ID", CartesiaDefaultVoiceId) ?? CartesiaDefaultVoiceId).Trim();
            CartesiaMp3Bitrate = ini.GetValue<int>("LIVE_DIALOG", "CARTESIA_MP3_BITRATE", CartesiaMp3Bitrate);
            CartesiaSampleRate = ini.GetValue<int>("LIVE_DIALOG", "CARTESIA_SAMPLE_RATE", CartesiaSampleRate);
            // The persona is replaced only by a non-empty value. A blank key keeps the previous
            // persona rather than clearing it.
            string personaIn = (ini.GetValue<string>("LIVE_DIALOG", "DEFAULT_PERSONA", "") ?? "").Trim();
            if (!string.IsNullOrEmpty(personaIn)) DefaultPersona = personaIn;
            PlayTalkAnimation = ini.GetValue<bool>("LIVE_DIALOG", "PLAY_TALK_ANIMATION", true);

            try { OtbReactions.Enabled = ini.GetValue<bool>("LIVE_DIALOG", "REACTIONS_ENABLED", true); }
            catch { }

            try { OtbMercenary.Enabled = ini.GetValue<bool>("LIVE_DIALOG", "MERCENARY_ENABLED", true); }
            catch { }
            try { OtbPlugNetwork.Enabled = ini.GetValue<bool>("LIVE_DIALOG", "PLUG_NETWORK_ENABLED", true); }
            catch { }

            try { OtbDrugEffects.Enabled = ini.GetValue<bool>("LIVE_DIALOG", "DRUG_EFFECTS_ENABLED", true); }
            catch { }

            try { OtbHeadlines.Enabled = ini.GetValue<bool>("LIVE_DIALOG", "HEADLINES_ENABLED", true); }
            catch { }

            try { OtbPhoneApp.Enabled = ini.GetValue<bool>("LIVE_DIALOG", "PHONE_APP_ENABLED", true); }
            catch { }
            // Sets the LipSyncEnabled field declared at the end of this class part.
            try { LipSyncEnabled = ini.GetValue<bool>("LIVE_DIALOG", "LIP_SYNC_ENABLED", true); }
            catch { }
            try
            {
                // The key name is parsed case-insensitively into a Keys value, so "right" and
                // "Right" both give Keys.Right. A name that does not parse leaves ToggleKey
                // unchanged.
                string keyCfg = ini.GetValue<string>("LIVE_DIALOG", "PHONE_APP_KEY", "Right");
                if (!string.IsNullOrEmpty(keyCfg))
                {
                    Keys k;
                    if (Enum.TryParse<Keys>(keyCfg, true, out k)) OtbPhoneApp.ToggleKey = k;
                }
            }
            catch { }
            try
            {
                // The configured handle is passed to the feed as read; any formatting happens
                // inside SetPlayerHandle.
                string handle = ini.GetValue<string>("LIVE_DIALOG", "TWITTER_HANDLE", "@YOU");
                OtbTwitterFeed.SetPlayerHandle(handle);
            }
            catch { }
            // The voice maps are loaded last and come from the raw INI text, not from
            // ScriptSettings.
            LoadVoiceMapSection("LIVE_DIALOG_VOICES_ELEVENLABS", VoiceIdByArchetype);
            LoadVoiceMapSection("LIVE_DIALOG_VOICES_SAPI", SapiVoiceByArchetype);
        }

        /// <summary>
        /// Fills target with key=value pairs from one named section of the INI file at
        /// LSL.ResolveIniPath(). The map is cleared first, so a missing file or missing section
        /// leaves it empty. Any exception is swallowed, which keeps the pairs parsed up to that
        /// point.
        /// </summary>
        private static void LoadVoiceMapSection(string section, Dictionary<string, string> target)
        {
            target.Clear();
            try
            {
                string configFilePath = LSL.ResolveIniPath();
                if (!File.Exists(configFilePath)) return;
                string[] lines = File.ReadAllLines(configFilePath);
                // Lines before the first section header carry an empty section, which never
                // matches the wanted header.
                string currentSection = "";
                // Headers are matched as whole bracketed lines, case-insensitively:
                // "[live_dialog_voices_sapi]" matches, but "[ LIVE_DIALOG_VOICES_SAPI ]" with
                // inner spaces does not.
                string wanted = "[" + section + "]";

                foreach (string raw in lines)
                {
                    // Lines are trimmed before all checks, so indented comments and headers are
                    // still recognised.
                    string line = (raw ?? "").Trim();
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    // Whole-line comments starting with ';' or '#' are skipped; text after a value
                    // on the same line is kept as part of that value.
                    if (line.StartsWith(";") || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Every header, wanted or not, updates currentSection, so reading stops
                        // once a later section begins and starts again if the wanted section
                        // appears a second time.
                        currentSection = line;
                        continue;
                    }

                    if (!string.Equals(currentSection, wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The split is at the first '=', so a value may itself contain '='. For
                    // example, "gangster = a=b" gives key "gangster" and value "a=b".
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                    {
                        continue;
                    }

                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    // Pairs with an empty key or empty value are dropped. A repeated key,
                    // including one that differs only in case, overwrites the earlier entry, so
                    // the last occurrence wins.
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(val))
                    {
                        target[key] = val;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Read by the lip-sync logic elsewhere in this class; LoadFromIni sets it from
        /// LIP_SYNC_ENABLED, defaulting to true.
        /// </summary>
        public static bool LipSyncEnabled = true;
    }
}
