using System;

namespace RaldaLia
{
    /// <summary>
    /// In-game wipe: the Shift+End purge that returns the player to a clean baseline without a
    /// game restart. The work lives in OtbNuclearPurge; this is the hook ticked from
    /// PremiumLiveDialog.Tick.
    /// </summary>
    internal static class OtbInGameWipe
    {
        public static void OnTick()
        {
            try { OtbNuclearPurge.OnTick(); }
            catch (Exception ex) { try { OtbCrashTrail.Log("InGameWipe.tick.ex", ex.Message); } catch { } }
        }
    }
}
