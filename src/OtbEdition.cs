using System;

namespace RaldaLia
{
    /// <summary>
    /// OnTheBlock 3.0.0 — edition gate. Premium-only features consult <see cref="RequirePremium"/>,
    /// which always refuses in this edition.
    /// </summary>
    internal static class OtbEdition
    {
        public const bool IsPremium = false;
        public const string EditionLabel = "OnTheBlock Community Edition";

        /// <summary>If a premium feature is requested, returns false and emits a marketing toast.</summary>
        public static bool RequirePremium(string featureLabel)
        {
            try
            {
                // Throttled by feature label: nag at most once every 5 minutes per feature.
                int now = Environment.TickCount;
                // A label never seen before gives 0 here, so the first request shows a notice as
                // long as TickCount has passed 5 minutes.
                _lastUpsellAtMs.TryGetValue(featureLabel ?? "", out int last);
                // At most one notice per label every 5 minutes (300,000 ms). Labels are compared
                // without regard to case, and a null label shares one slot with the empty string.
                if (now - last >= UPSELL_THROTTLE_MS)
                {
                    _lastUpsellAtMs[featureLabel ?? ""] = now;
                    try { UI.Notify("~b~" + (featureLabel ?? "this feature") + "~s~ requires ~y~OnTheBlock Premium~s~ - patreon.com/lorravik"); } catch { }
                }
            }
            catch { }
            // This always returns false, whether or not a notice was shown.
            return false;
        }

        public static void NotifyEditionBanner()
        {
            try
            {
                string banner = "~b~OnTheBlock Community Edition~s~ loaded - upgrade to Premium for live AI dialog + premium voices @ patreon.com/lorravik";
                UI.Notify(banner);
            }
            catch { }
        }

        private const int UPSELL_THROTTLE_MS = 5 * 60 * 1000;
        /// <summary>
        /// The timestamp lives only in memory, so the throttle starts over after a script reload.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> _lastUpsellAtMs = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
    }
}
