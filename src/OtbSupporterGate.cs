using GTA;
using GTA.UI;

namespace RaldaLia
{
    // OtbSupporterGate — supporter pay-gate (disabled).
    //
    // The conversational systems, features, and game knowledge are open to
    // anyone who installs the mod. The class and its public CanRun /
    // TickBlockedNotice API stay so callers don't need to change.
    internal static class OtbSupporterGate
    {
        /// <summary>
        /// Const false, and CanRun always returns true whatever this says.
        /// </summary>
        public const bool RequiresSupporter = false;

        private static int _lastNoticeAtMs;
        private const int NOTICE_INTERVAL_MS = 15_000;

        public static bool CanRun()
        {
            // Gate disabled — supporter codes removed.
            return true;
        }

        /// <summary>
        /// Kept as a no-op so existing per-tick callers still compile and run.
        /// </summary>
        public static void TickBlockedNotice()
        {
            // No-op — gate disabled, no notice.
        }
    }
}
