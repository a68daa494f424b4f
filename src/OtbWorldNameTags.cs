/*
 * Draws floating labels above chosen peds. Register stores a title, body, accent colour and expiry
 * keyed by the ped's handle, and Remove drops that entry. OnTick needs to run every frame, because
 * the native rectangle and text draws last only one frame. On each tick it draws the live tags
 * within 75 m of the player and purges tags that have expired or whose ped is gone or dead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    internal static class OtbWorldNameTags
    {
        private sealed class Tag
        {
            public int Handle;
            public string Title = "";
            public string Body = "";
            public Color Accent;
            public int ExpiresAtMs;
        }

        /// <summary>
        /// Keyed by ped handle, so registering the same ped again replaces its earlier tag instead
        /// of adding a second one.
        /// </summary>
        private static readonly Dictionary<int, Tag> _tags = new Dictionary<int, Tag>();

        /// <summary>
        /// The lifetime is floored at 15000 ms. For example, durationMs 5000 still gives a 15 s
        /// tag, and the default of 600000 gives 10 minutes. A missing or nonexistent ped is
        /// ignored.
        /// </summary>
        public static void Register(Ped ped, string title, string body, Color accent, int durationMs = 600000)
        {
            try
            {
                if (ped == null || !ped.Exists()) return;
                int h = ped.Handle;
                _tags[h] = new Tag
                {
                    Handle = h,
                    Title = title ?? "",
                    Body = body ?? "",
                    Accent = accent,
                    ExpiresAtMs = Environment.TickCount + Math.Max(15000, durationMs)
                };
            }
            catch { }
        }

        public static void Remove(Ped ped)
        {
            try
            {
                if (ped == null) return;
                _tags.Remove(ped.Handle);
            }
            catch { }
        }

        public static void OnTick()
        {
            try
            {
                // Returns before touching the player when nothing is registered, so the per-frame
                // cost is near zero while no tags exist.
                if (_tags.Count == 0) return;
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null || !player.Exists()) return;
                int now = Environment.TickCount;
                Vector3 pp = player.Position;
                // Handles are collected and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                List<int> stale = new List<int>();
                foreach (var kv in _tags)
                {
                    Tag t = kv.Value;
                    if (t == null || now > t.ExpiresAtMs)
                    {
                        stale.Add(kv.Key);
                        continue;
                    }
                    Ped ped = null;
                    try { ped = Entity.FromHandle(t.Handle) as Ped; } catch { }
                    if (ped == null || !ped.Exists() || ped.IsDead)
                    {
                        stale.Add(kv.Key);
                        continue;
                    }
                    // Defaults to 9999 so that a failed position read hides the tag for this frame
                    // instead of drawing it.
                    float dist = 9999f;
                    try { dist = ped.Position.DistanceTo(pp); } catch { }
                    if (dist > 75f) continue;
                    DrawTag(ped, t, dist);
                }
                foreach (int h in stale) _tags.Remove(h);
            }
            catch { }
        }

        /// <summary>
        /// Projects a point 1.25 m above the ped into normalized screen space and returns if that
        /// point is off screen. Alpha is 255 minus twice the distance, clamped to 90..235: at 10 m
        /// it gives 235, at 50 m it gives 155, and at 75 m it gives 105.
        /// </summary>
        private static void DrawTag(Ped ped, Tag t, float dist)
        {
            try
            {
                Vector3 pos = ped.Position + new Vector3(0f, 0f, 1.25f);
                var sx = new OutputArgument();
                var sy = new OutputArgument();
                bool ok = Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD,
                    pos.X, pos.Y, pos.Z, sx, sy);
                if (!ok) return;
                float x = sx.GetResult<float>();
                float y = sy.GetResult<float>();
                float alpha = Math.Max(90f, Math.Min(235f, 255f - (dist * 2f)));
                int a = (int)alpha;
                // DRAW_RECT positions by centre, so this 0.044-tall panel spans from y-0.044 to y.
                // The thin accent strip centred at y-0.045 overlaps its top edge. The panel's
                // alpha is capped at 210, and the body text fades 35 below the title, floored at
                // 80.
                DrawRect(x, y - 0.022f, 0.150f, 0.044f, Color.FromArgb(Math.Min(210, a), 10, 12, 18));
                DrawRect(x, y - 0.045f, 0.150f, 0.004f, Color.FromArgb(a, t.Accent.R, t.Accent.G, t.Accent.B));
                DrawText(t.Title, x, y - 0.041f, 0.31f, Color.FromArgb(a, 255, 255, 255), GTA.UI.Font.ChaletComprimeCologne);
                if (!string.IsNullOrWhiteSpace(t.Body))
                    DrawText(t.Body, x, y - 0.021f, 0.24f, Color.FromArgb(Math.Max(80, a - 35), 185, 195, 210), GTA.UI.Font.ChaletLondon);
            }
            catch { }
        }

        private static void DrawRect(float x, float y, float w, float h, Color c)
        {
            try
            {
                Function.Call(Hash.DRAW_RECT, x, y, w, h, (int)c.R, (int)c.G, (int)c.B, (int)c.A);
            }
            catch { }
        }

        /// <summary>
        /// Sets font, scale, centring, colour and outline, then submits the text as one literal
        /// "STRING" component drawn centred at x, y; null text draws as empty.
        /// </summary>
        private static void DrawText(string text, float x, float y, float scale, Color color, GTA.UI.Font font)
        {
            try
            {
                Function.Call(Hash.SET_TEXT_FONT, (int)font);
                Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
                Function.Call(Hash.SET_TEXT_CENTRE, true);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text ?? "");
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
            }
            catch { }
        }
    }
}
