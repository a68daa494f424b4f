using System;
using System.Collections.Generic;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Keyboard pull-up trigger: pressing P (with no shift modifier) forces an opposing-faction
    /// squad to converge on the player, so the player can trigger a fight on demand.
    /// Cooldown: FIRE_COOLDOWN_MS prevents spamming. If OtbStreetJustice.ForceSpawnNow
    /// can't spawn the squad, we DON'T start the cooldown so the player can retry
    /// immediately elsewhere.
    /// </summary>
    internal static class OtbDropPin
    {
        public static bool Enabled = true;
        private const int FIRE_COOLDOWN_MS = 8000;
        private static bool _comboHeldLastFrame = false;
        private static int _lastFireAtMs = Environment.TickCount - FIRE_COOLDOWN_MS;
        private static readonly string[] FALLBACK_OPP_POOL = new string[]
        {
            "Ballas", "Vagos", "Marabunta Grande", "The Lost MC"
        };
        /// <summary>
        /// The +13 offset separates this seed from other generators seeded from TickCount in the
        /// same millisecond.
        /// </summary>
        private static readonly System.Random _rng = new System.Random(Environment.TickCount + 13);

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                bool pHeld = false;
                // Any shift key counts, so Shift+P stays free for other bindings.
                bool shiftHeld = false;
                // Each key probe is caught separately, so a failed read counts as not held instead
                // of aborting the tick.
                try { pHeld = GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.P); } catch { }
                try
                {
                    shiftHeld = GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.ShiftKey)
                             || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.LShiftKey)
                             || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.RShiftKey);
                }
                catch { }
                bool combo = pHeld && !shiftHeld;
                // Edge-trigger: only fire on the rising edge (P just got pressed).
                if (combo && !_comboHeldLastFrame)
                {
                    if (!IsTextInputBlocking()) TryDropPin();
                }
                _comboHeldLastFrame = pHeld;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DropPin.tick.ex", ex.Message); } catch { } }
        }

        /// <summary>Block while text input is active so typing 'p' doesn't fire.</summary>
        private static bool IsTextInputBlocking()
        {
            try
            {
                int result = GTA.Native.Function.Call<int>(NativeHashHelper.FromLong(0x0CF2B696BBF945AEL));
                // A zero result is treated as text input being active. If the native throws, input
                // is assumed free and the press goes through.
                if (result == 0) return true;
            }
            catch { }
            return false;
        }

        private static void TryDropPin()
        {
            int now = Environment.TickCount;
            // Subtracting tick counts keeps the check correct when TickCount wraps past
            // int.MaxValue.
            if (now - _lastFireAtMs < FIRE_COOLDOWN_MS)
            {
                // Rounds up so the message never says 0s. For example, 2500 ms left gives
                // 2500/1000+1 = 3s.
                int remainingS = (FIRE_COOLDOWN_MS - (now - _lastFireAtMs)) / 1000 + 1;
                try { UI.Notify("~y~Pull-up cooling down~s~ — " + remainingS + "s left."); } catch { }
                return;
            }
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead)
                {
                    try { UI.Notify("~r~Can't drop pin right now.~s~"); } catch { }
                    return;
                }

                // --- Premium-app convo gate ---
                try
                {
                    if (PremiumLiveDialog.IsConversationActive())
                    {
                        try { UI.Notify("~y~Finish this convo first.~s~"); } catch { }
                        return;
                    }
                }
                catch { }

                // Pick a target gang from the player's active beefs if possible; fall back to a
                // generic opposing-gang pool so we always have someone to send.
                string chosenOpp = PickOppGang();
                // Guards against a beef list that holds an empty or null name.
                if (string.IsNullOrEmpty(chosenOpp)) chosenOpp = "Ballas";

                // Post a taunting tweet from an opposing-gang handle about the dropped pin.
                // Best-effort: if posting fails, the force-spawn still fires.
                try
                {
                    // For example, "Marabunta Grande" becomes "@op_marabunta_grande_4821". Spaces
                    // are replaced so the handle stays one token.
                    string noiseHandle = "@op_" + chosenOpp.ToLowerInvariant().Replace(" ", "_")
                                       + "_" + _rng.Next(100, 9999).ToString();
                    string playerH = OtbTwitterFeed.PlayerHandle ?? "@you";
                    string[] taunts = new string[]
                    {
                        playerH + " dropped a pin. we slidin.",
                        "say less " + playerH + " — pullin up RIGHT NOW.",
                        "thanks for the addy " + playerH + ". outside in 2.",
                        playerH + " want the smoke? you got it. movin.",
                        "got that location " + playerH + ". don't run."
                    };
                    string tauntText = taunts[_rng.Next(taunts.Length)];
                    OtbTwitterFeed.Post(
                        noiseHandle,
                        noiseHandle.TrimStart('@'),
                        tauntText,
                        "GangYN",
                        chosenOpp,
                        "",
                        true,
                        false,
                        "",
                        null,
                        false,
                        false);
                }
                catch { /* live notification best-effort */ }

                // The cooldown starts only on a real spawn. A failed spawn leaves _lastFireAtMs
                // alone so the player can retry right away, although the taunt has already been
                // posted.
                bool fired = OtbStreetJustice.ForceSpawnNow(chosenOpp, "you dropped your location");
                if (fired)
                {
                    _lastFireAtMs = now;
                    try { OtbCrashTrail.Log("DropPin.fired", "gang=" + chosenOpp); } catch { }
                }
                else
                {
                    try { UI.Notify("~r~Couldn't spawn squad — try a different spot.~s~"); } catch { }
                    try { OtbCrashTrail.Log("DropPin.spawn_failed", "gang=" + chosenOpp); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DropPin.fire.ex", ex.Message); } catch { }
            }
        }

        private static string PickOppGang()
        {
            try
            {
                // Active beefs are preferred over the fixed pool, so the squad matches a gang the
                // player actually has a grudge with.
                List<string> beefed = OtbFactionGrudges.GetActiveBeefedGangs(20);
                if (beefed != null && beefed.Count > 0)
                    return beefed[_rng.Next(beefed.Count)];
            }
            catch { }
            try { return FALLBACK_OPP_POOL[_rng.Next(FALLBACK_OPP_POOL.Length)]; }
            catch { }
            // Reached only if indexing the pool throws. This keeps the result non-null.
            return "Ballas";
        }
    }
}
