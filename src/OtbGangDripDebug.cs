/*
 * Debug probe for ped clothing, active only when DebugCycle is set from the INI. Each tick it
 * detects fresh presses of P, U and O. P spawns a stand-still, invincible test ped from a fixed
 * model list, and U and O step that ped's component 11 drawable or texture. _target, _comp, _draw
 * and _tex persist between ticks; SpawnNext resets them and calls Apply. Apply wraps the indexes
 * by counts queried from natives, sets the variation and reports it by notification, a log file
 * and the crash trail.
 */
using System;
using System.Windows.Forms;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Interactive drawable+texture probe for gang apparel debugging.
    /// Off by default; enable with DEBUG_CYCLE in the GANGDRIP section.
    ///
    ///     P = spawn the next test model in front of the player
    ///         (previous spawn auto-deletes), component 11 at
    ///         drawable 0 + texture 0
    ///     U = next drawable, texture 0 (spawns first if none)
    ///     O = same drawable, next texture
    ///
    /// Drawable + texture counts are read via Native calls before apply
    /// to wrap modulo the maximum. Each step is notified, appended to
    /// the cycle log and written to the crash trail.
    /// </summary>
    internal static class OtbGangDripDebug
    {
        /// <summary>
        /// Read only by OnTick; set from the GANGDRIP section's DEBUG_CYCLE key.
        /// </summary>
        public static bool DebugCycle = false;
        private static readonly string[] _testModels = new string[]{
            "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01",
            "g_m_y_ballaorig_01", "g_m_y_ballasout_01", "g_m_y_ballaeast_01"
        };

        private static int _spawnIdx = 0;
        private static Ped _spawned;
        private static Ped _target;
        private static int _comp = 11, _draw = 0, _tex = 0;
        /// <summary>
        /// Key states from the previous tick. A key acts only on the tick it goes down, so holding
        /// it down acts once.
        /// </summary>
        private static bool _uPrev, _oPrev, _pPrev;

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { DebugCycle = ini.GetValue<bool>("GANGDRIP", "DEBUG_CYCLE", false); } catch { }
        }

        public static void OnTick()
        {
            if (!DebugCycle) return;
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc == null || !pc.Exists() || pc.IsDead) return;
                // No probing while either surrender or sentence transition is running.
                try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }

                bool P = false, U = false, O = false;
                try { P = Game.IsKeyPressed(Keys.P); } catch { }
                try { U = Game.IsKeyPressed(Keys.U); } catch { }
                try { O = Game.IsKeyPressed(Keys.O); } catch { }

                // Only one action runs per tick, with precedence P, then U, then O.
                if (P && !_pPrev) SpawnNext(pc);
                else if (U && !_uPrev)
                {
                    // U without a live target restarts the model list at its first entry.
                    if (_target == null || !_target.Exists()) { _spawnIdx = 0; SpawnNext(pc); }
                    else { _comp = 11; _draw++; _tex = 0; Apply(); }
                }
                else if (O && !_oPrev)
                {
                    // O is ignored until a ped has been spawned.
                    if (_target != null && _target.Exists()) { _comp = 11; _tex++; Apply(); }
                }

                // Saved on every tick, including ticks that took no action, so edge detection
                // stays accurate.
                _pPrev = P; _uPrev = U; _oPrev = O;
            }
            catch { }
        }

        private static void SpawnNext(Ped pc)
        {
            try
            {
                try { if (_spawned != null && _spawned.Exists()) _spawned.Delete(); } catch { }
                _spawned = null;

                // The index keeps counting and wraps by modulo, so the seventh spawn returns to
                // the first model.
                string name = _testModels[_spawnIdx % _testModels.Length];
                _spawnIdx++;
                Model m = new Model(name);
                try { m.Request(500); } catch { }
                int spins = 0;
                // Waits up to 25 × 20 ms, about half a second, for the model to load. Script.Wait
                // pauses this script meanwhile.
                while (!m.IsLoaded && spins < 25) { try { Script.Wait(20); } catch { } spins++; }
                if (!m.IsLoaded) { try { UI.Notify("~r~gangdrip:~s~ " + name + " load fail"); } catch { } return; }

                Vector3 fwd;
                try { fwd = pc.ForwardVector; } catch { fwd = new Vector3(0f, 1f, 0f); }
                Vector3 pos = pc.Position + fwd * 2.2f;
                Ped npc = World.CreatePed(m, pos);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (npc == null) { try { UI.Notify("~r~gangdrip:~s~ spawn fail"); } catch { } return; }

                try { npc.IsPersistent = true; } catch { }
                try { npc.IsInvincible = true; } catch { }
                try { Function.Call(Hash.SET_PED_AS_ENEMY, npc, false); } catch { }
                try { Function.Call(Hash.SET_PED_CAN_BE_TARGETTED, npc, false); } catch { }
                try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, npc, true); } catch { }
                try { npc.Task.StandStill(-1); } catch { }
                // Faces the ped toward the player. For example, a player heading of 270 gives (450
                // % 360) = 90.
                try { npc.Heading = (pc.Heading + 180f) % 360f; } catch { }

                _spawned = npc; _target = npc;
                _comp = 11; _draw = 0; _tex = 0;
                Apply();
            }
            catch { }
        }

        private static void Apply()
        {
            try
            {
                if (_target == null || !_target.Exists()) return;
                int maxDraws = SafeCount(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, _comp, -1);
                // The double modulo also wraps negative values. For example, _draw 5 with 5
                // drawables becomes 0.
                if (maxDraws > 0) _draw = ((_draw % maxDraws) + maxDraws) % maxDraws;
                else _draw = 0;
                // The texture count depends on the drawable, so it is queried only after _draw has
                // been wrapped.
                int maxTex = SafeCount(Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS, _comp, _draw);
                if (maxTex > 0) _tex = ((_tex % maxTex) + maxTex) % maxTex;
                else _tex = 0;

                try { Function.Call(Hash.SET_PED_COMPONENT_VARIATION, _target, _comp, _draw, _tex, 0); } catch { }

                // Each upper bound is shown as count - 1, floored at 0 when a count query failed.
                string msg = ModelName() + "  comp" + _comp + "  draw=" + _draw + "/" + Math.Max(0, maxDraws - 1)
                    + "  tex=" + _tex + "/" + Math.Max(0, maxTex - 1);
                try { UI.Notify("~y~" + msg); } catch { }
                try { File.AppendAllText(LSL.DataFile("OnTheBlock_gangdrip_cycle.log"), msg + Environment.NewLine); } catch { }
                try { OtbCrashTrail.Log("GangDrip.debug", msg); } catch { }
            }
            catch { }
        }

        private static int SafeCount(Hash h, int a, int b)
        {
            try
            {
                // A negative b selects the two-argument form used for drawable counts. Any
                // exception returns 0, which makes Apply use index 0.
                return b < 0 ? Function.Call<int>(h, _target, a) : Function.Call<int>(h, _target, a, b);
            }
            catch { return 0; }
        }

        private static string ModelName()
        {
            try
            {
                Model m = _target.Model;
                // The model hash is printed through the PedHash enum, and "?" is returned if
                // reading the model throws.
                PedHash hh = (PedHash)(uint)m.Hash;
                return hh.ToString();
            }
            catch { return "?"; }
        }
    }
}
