/*
 * Each tick, draws a line from every currently shooting ped to its last recorded weapon impact
 * point: first the player, then at most eight other living peds taken from a cached list within 60
 * units. The player's line is pale yellow and the others are orange. Nothing is drawn while
 * disabled through the INI setting or while a surrender or sentence transition is active. Each
 * game call is wrapped so that a failure skips only that step.
 */
using System.Drawing;
using System.Linq;
using System.Media;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;
using NAudio.Wave;
using Control = GTA.Control;
using Font = GTA.UI.Font;

using NAudio.Wave.SampleProviders;
using System.Speech.Synthesis;
using System.Runtime.Versioning;

namespace RaldaLia
{
    // ═══════════════════════════════════════════════════════════════
    //  TRACERS — when the player or a nearby ped fires a weapon, a
    //  line is drawn from their hand to the last impact point.
    //  Helps spot who is shooting during a crossfire.
    // ═══════════════════════════════════════════════════════════════
    internal static class OtbTracers
    {
        public static bool Enabled = true;

        public static void LoadFromIni(ScriptSettings ini)
        {
            // The current value serves as the default for a missing key, and any read error leaves
            // Enabled unchanged.
            try { Enabled = ini.GetValue<bool>("TRACERS", "ENABLED", Enabled); }
            catch { }
        }

        private const int MAX_SHOOTERS = 8;
        private const float SCAN_RADIUS = 60f;

        public static void OnTick()
        {
            if (!Enabled) return;
            try { if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }
            try
            {
                Ped playerPed = Game.Player?.Character;
                if ((Entity)(object)playerPed == (Entity)null || !playerPed.Exists()) return;

                // Player tracer (always)
                DrawTracerFor(playerPed, 255, 225, 130);

                // Nearby living peds other than the player
                Ped[] nearby = OtbNearbyCache.GetCached(SCAN_RADIUS);
                if (nearby == null) return;
                int playerHandle = ((PoolObject)playerPed).Handle;
                int drawn = 0;
                foreach (Ped p in nearby)
                {
                    // drawn counts peds that pass the filters, not peds that are firing; with ten
                    // living others, only the first eight are checked even if the ninth is
                    // shooting.
                    if (drawn >= MAX_SHOOTERS) break;
                    if ((Entity)(object)p == (Entity)null || !((PoolObject)p).Exists() || ((Entity)p).IsDead) continue;
                    // The cached list may contain the player, who was already handled above.
                    if (((PoolObject)p).Handle == playerHandle) continue;
                    drawn++;
                    DrawTracerFor(p, 255, 160, 70);
                }
            }
            catch { }
        }

        private static void DrawTracerFor(Ped ped, int r, int g, int b)
        {
            try
            {
                bool firing = false;
                try { firing = ped.IsShooting; } catch { }
                if (!firing) return;

                Vector3 target = Vector3.Zero;
                try
                {
                    OutputArgument outArg = new OutputArgument();
                    // The impact point is taken only when the native reports one; otherwise target
                    // stays zero.
                    if (Function.Call<bool>(Hash.GET_PED_LAST_WEAPON_IMPACT_COORD, ped, outArg)) target = outArg.GetResult<Vector3>();
                }
                catch { }
                // A zero target means no usable impact, so no line is drawn.
                if (target == Vector3.Zero) return;

                Vector3 origin;
                try
                {
                    origin = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, ped, 28422, 0f, 0f, 0f);
                    // If the bone lookup returns zero, the origin falls back to half a unit ahead
                    // of and half a unit above the ped's position.
                    if (origin == Vector3.Zero) origin = ped.Position + ped.ForwardVector * 0.5f + new Vector3(0f, 0f, 0.5f);
                }
                catch { origin = ped.Position; }

                // Alpha 200 of 255 makes the line slightly translucent.
                try { Function.Call(Hash.DRAW_LINE, origin.X, origin.Y, origin.Z, target.X, target.Y, target.Z, r, g, b, 200); }
                catch { }
            }
            catch { }
        }
    }
}
