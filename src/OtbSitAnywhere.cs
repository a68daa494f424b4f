/*
 * Lets the player sit anywhere by starting a randomly chosen seated scenario at their own
 * position, then stand again on movement input or a menu action. RequestSitFromAction checks the
 * player's state and calls StartSitting. Tick, while the isSitting flag is set, polls movement
 * keys and calls StopSitting. The isSitting flag is the only state that links these paths.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// OtbSitAnywhere — sit down on a wall/bench/stoop from the Actions menu.
    /// Uses TASK_START_SCENARIO_AT_POSITION to play a built-in seated scenario
    /// without needing to find a chair prop. Moving (W/A/S/D), sprinting or
    /// jumping stands back up. Not available in a vehicle or during combat.
    /// </summary>
    internal static class OtbSitAnywhere
    {
        public static bool Enabled = true;
        public static System.Windows.Forms.Keys SitKey = System.Windows.Forms.Keys.T;

        private static bool isSitting = false;
        private static int lastKeyAtMs = 0;
        private static int sitStartedAtMs = 0;

        /// <summary>
        /// One of these scenarios is picked at random on each sit.
        /// </summary>
        private static readonly string[] SIT_SCENARIOS = new string[]
        {
            "PROP_HUMAN_SEAT_BENCH",
            "WORLD_HUMAN_SEAT_LEDGE",
            "WORLD_HUMAN_PICNIC",
            "PROP_HUMAN_SEAT_CHAIR_MP_PLAYER"
        };

        /// <summary>
        /// Seeded from the tick count plus an offset, so picks differ between sessions.
        /// </summary>
        private static readonly Random rng = new Random(Environment.TickCount + 211);

        public static void Tick()
        {
            if (!Enabled) return;
            try
            {
                // Polling happens only while seated, so Tick costs nothing otherwise.
                if (!isSitting) return;
                Ped ply = LSL.player?.Character;
                if (ply == null) return;
                // Any input → stand up.
                bool moving = Game.IsKeyPressed(System.Windows.Forms.Keys.Space)
                           || Game.IsKeyPressed(System.Windows.Forms.Keys.LShiftKey)
                           || Game.IsKeyPressed(System.Windows.Forms.Keys.W)
                           || Game.IsKeyPressed(System.Windows.Forms.Keys.A)
                           || Game.IsKeyPressed(System.Windows.Forms.Keys.S)
                           || Game.IsKeyPressed(System.Windows.Forms.Keys.D);
                // Any one of Space, left Shift, W, A, S or D is enough to stand up.
                if (moving)
                {
                    StopSitting(ply);
                }
            }
            catch { }
        }

        private static void StartSitting(Ped ply)
        {
            try
            {
                string scenario = SIT_SCENARIOS[rng.Next(SIT_SCENARIOS.Length)];
                Vector3 pos = ply.Position;
                float h = ply.Heading;
                // Places the scenario half a unit below the player's position, facing the current
                // heading, rather than at a chair or bench prop.
                Function.Call(Hash.TASK_START_SCENARIO_AT_POSITION, ply, scenario, pos.X, pos.Y, pos.Z - 0.5f, h, 0, true, true);
                // The flag is set only after the task call, so a throwing call leaves the player
                // counted as standing.
                isSitting = true;
                sitStartedAtMs = Game.GameTime;
                UI.Notify("~b~Sat down.~s~ Press T to stand. Sprint/jump also stands.");
            }
            catch { }
        }

        private static void StopSitting(Ped ply)
        {
            try
            {
                // Clears the scenario at once, with no exit animation. If the call throws,
                // isSitting stays true and the next Tick tries again.
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, ply);
                isSitting = false;
                UI.Notify("~b~Standing up.~s~");
            }
            catch { }
        }

        public static bool IsSitting => isSitting;

        /// <summary>Public entry point: player picks "Sit Down" from the
        /// Actions menu.</summary>
        public static void RequestSitFromAction()
        {
            // Refuses when the player is in a vehicle (with a notice), in combat, or already
            // sitting.
            try
            {
                Ped ply = LSL.player?.Character;
                if (ply == null) return;
                if (ply.IsInVehicle()) { UI.Notify("~y~Get out of the car first~s~"); return; }
                if (ply.IsInCombat) return;
                if (isSitting) return;
                StartSitting(ply);
            }
            catch { }
        }

        public static void RequestStandFromAction()
        {
            try
            {
                Ped ply = LSL.player?.Character;
                if (ply == null) return;
                // Does nothing when the player is not sitting, so repeated menu presses are
                // harmless.
                if (!isSitting) return;
                StopSitting(ply);
            }
            catch { }
        }
    }
}
