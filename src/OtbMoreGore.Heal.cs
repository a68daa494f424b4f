using GTA;

namespace RaldaLia {
    internal static partial class OtbMoreGore {
        /// <summary>
        /// Polls HealKey on the gore scan (every 500 ms). A press starts the self-heal; a key held
        /// down asks again at most once a second, and RequestSelfHealFromAction applies its own
        /// cooldown and checks.
        /// </summary>
        private static void TickPlayerHeal(int now) {
            bool down = false;
            try { down = Game.IsKeyPressed(HealKey); } catch { }
            if (!down) return;
            if (now - lastHealKeyAtMs < 1000) return;
            lastHealKeyAtMs = now;
            RequestSelfHealFromAction();
        }
    }
}
