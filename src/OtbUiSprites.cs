/*
 * Draws sprites and flat rectangles laid out on a 1920x1080 design canvas by converting pixel
 * positions into the normalized screen fractions that the native draw calls take. Texture
 * dictionaries are requested once each and recorded in a shared, locked set. A sprite draw is
 * skipped until its dictionary reports loaded. Layout derives a virtual width from the live aspect
 * ratio, shrinks the canvas on screens narrower than 16:9 down to a floor scale, and centers it
 * horizontally. The panel helpers prefer a commonmenu texture and fall back to a plain rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.UI;

namespace RaldaLia {
    internal static class OtbUiSprites {
        /// <summary>
        /// Names are compared case-insensitively, so "CommonMenu" and "commonmenu" count as one
        /// request for as long as this static class lives.
        /// </summary>
        private static readonly HashSet<string> _requestedDicts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();
        private static readonly string[] AlwaysLoad = {
            "commonmenu", "cellphone", "mphud", "web_lifeinvader",
        };
        public static void PreloadAll() {
            try {
                foreach (string d in AlwaysLoad) Request(d);
                try { OtbCrashTrail.Log("UiSprites.preload", "requested " + AlwaysLoad.Length + " dicts"); } catch { }
            } catch { }
        }
        public static void Request(string dictName) {
            if (string.IsNullOrEmpty(dictName)) return;
            try {
                lock (_lock) {
                    // The check and the add share one lock, so only one caller passes for a given
                    // name. The name is recorded before the native request, so a request that
                    // throws is not retried.
                    if (_requestedDicts.Contains(dictName)) return;
                    _requestedDicts.Add(dictName);
                }
                Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, dictName, true);
            } catch { }
        }
        public static bool IsLoaded(string dictName) {
            try { return Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, dictName); }
            catch { return false; }
        }
        private const float REF_W = 1920f;
        private const float REF_H = 1080f;
        private const float MIN_UI_SCALE = 0.68f;
        /// <summary>
        /// Returns the live width/height ratio only when it lies strictly between 0.5 and 4.
        /// Otherwise, or if reading the resolution throws, it returns 16:9.
        /// </summary>
        private static float CurrentAspect() {
            try {
                Size res = Screen.Resolution;
                if (res.Width > 0 && res.Height > 0) {
                    float a = (float)res.Width / res.Height;
                    if (a > 0.5f && a < 4f) return a;
                }
            } catch { }
            return 1920f / 1080f;
        }
        private static float VirtualWidth() {
            // For example, 1280x1024 gives aspect 1.25 and a virtual width of 1350, while
            // 2560x1080 gives 2560.
            return REF_H * CurrentAspect();
        }
        private static float CanvasScale() {
            // Screens at 16:9 or wider keep scale 1. For a 1350 virtual width the scale is
            // 1350/1920 ≈ 0.703. For a 1200 width, 0.625 is raised to the 0.68 floor.
            float vw = VirtualWidth();
            if (vw >= REF_W) return 1f;
            return Math.Max(MIN_UI_SCALE, vw / REF_W);
        }
        private static float CanvasOffsetX() {
            float vw = VirtualWidth();
            float canvasW = REF_W * CanvasScale();
            // At 2560 wide the canvas stays 1920, so it is offset 320 to center it. Under the
            // floor the canvas (1305.6) is wider than 1200, and the negative gap clamps to 0.
            return Math.Max(0f, (vw - canvasW) * 0.5f);
        }
        public static float NormX(float x) {
            float vw = VirtualWidth();
            // On a 2560-wide screen, x = 960 maps to (320 + 960) / 2560 = 0.5, the horizontal
            // center.
            return (CanvasOffsetX() + x * CanvasScale()) / Math.Max(1f, vw);
        }
        public static float NormY(float y) {
            // Vertical positions get no offset, so a shrunk canvas stays anchored at the top.
            return (y * CanvasScale()) / REF_H;
        }
        public static float NormW(float w) {
            return (w * CanvasScale()) / Math.Max(1f, VirtualWidth());
        }
        public static float NormH(float h) {
            return (h * CanvasScale()) / REF_H;
        }
        public static float TextScale(float scale) {
            return scale * CanvasScale();
        }
        public static bool IsFullscreenRect(int x, int y, int w, int h) {
            // Tests raw canvas pixels before any scaling. It is true when a rectangle covers the
            // whole canvas from its origin.
            return x <= 0 && y <= 0 && w >= 1920 && h >= 1080;
        }
        public static void DrawSprite(string dictName, string textureName, int x, int y, int w, int h, Color color,
            float rotation = 0f) {
            try {
                Request(dictName);
                // Right after the first request this is usually false, so nothing is drawn until
                // streaming finishes.
                if (!IsLoaded(dictName)) return;
                // The native calls take a center point, hence x + w/2. Full-canvas rectangles skip
                // scaling and use center 0.5 and size 1, so they cover the real screen even when
                // the canvas is shrunk or offset.
                float cx = IsFullscreenRect(x, y, w, h) ? 0.5f : NormX(x + w / 2f);
                float cy = IsFullscreenRect(x, y, w, h) ? 0.5f : NormY(y + h / 2f);
                float nw = IsFullscreenRect(x, y, w, h) ? 1f : NormW(w);
                float nh = IsFullscreenRect(x, y, w, h) ? 1f : NormH(h);
                Function.Call(Hash.DRAW_SPRITE, dictName, textureName,
                    cx, cy, nw, nh, rotation,
                    (int)color.R, (int)color.G, (int)color.B, (int)color.A);
            } catch { }
        }
        public static void FillRect(int x, int y, int w, int h, Color color) {
            try {
                float cx = IsFullscreenRect(x, y, w, h) ? 0.5f : NormX(x + w / 2f);
                float cy = IsFullscreenRect(x, y, w, h) ? 0.5f : NormY(y + h / 2f);
                float nw = IsFullscreenRect(x, y, w, h) ? 1f : NormW(w);
                float nh = IsFullscreenRect(x, y, w, h) ? 1f : NormH(h);
                Function.Call(Hash.DRAW_RECT, cx, cy, nw, nh,
                    (int)color.R, (int)color.G, (int)color.B, (int)color.A);
            } catch { }
        }
        // -- Convenience helpers ----------------------------------------
        public static bool IsReady() {
            try { return IsLoaded("commonmenu"); }
            catch { return false; }
        }
        public static void DrawGradientPanel(int x, int y, int w, int h, Color tint) {
            try {
                if (IsLoaded("commonmenu")) { DrawSprite("commonmenu", "gradient_bgd", x, y, w, h, tint); return; }
            } catch { }
            FillRect(x, y, w, h, tint);
        }

        public static void DrawNavPanel(int x, int y, int w, int h, Color tint) {
            try {
                if (IsLoaded("commonmenu")) { DrawSprite("commonmenu", "gradient_nav", x, y, w, h, tint); return; }
            } catch { }
            FillRect(x, y, w, h, tint);
        }

        public static void DrawDivider(int x, int y, int w, Color tint) {
            try {
                // The sprite divider is 2 pixels tall, while the fallback rectangle is 1.
                if (IsLoaded("commonmenu")) { DrawSprite("commonmenu", "gradient_divider", x, y, w, 2, tint); return; }
            } catch { }
            FillRect(x, y, w, 1, tint);
        }

        public static void DrawProfilePic(int x, int y, int size, Color tint, string letter = "?") {
            try {
                if (IsLoaded("commonmenu")) {
                    DrawSprite("commonmenu", "gradient_bgd", x, y, size, size, tint);
                    return;
                }
            } catch { }
            FillRect(x, y, size, size, tint);
        }

        public static void DrawVerified(int x, int y, int size, Color color) {
            try {
                if (IsLoaded("commonmenu")) { DrawSprite("commonmenu", "gradient_bgd", x, y, size, size, color); return; }
            } catch { }
            FillRect(x, y, size, size, color);
        }

        public static void DrawFullBackdrop(Color tint) {
            try {
                // A 1920x1080 rectangle at the origin takes the full-screen path in the draw
                // methods.
                if (IsLoaded("commonmenu")) { DrawSprite("commonmenu", "gradient_bgd", 0, 0, 1920, 1080, tint); return; }
            } catch { }
            FillRect(0, 0, 1920, 1080, tint);
        }
    }
}
