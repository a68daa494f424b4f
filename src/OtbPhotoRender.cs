/*
 * Draws image files on screen each frame through two ScriptHookV exports. DrawPhoto creates a
 * cache entry per path on first use, then loads it with createTexture, retrying at spaced
 * intervals up to a limit and probing the aspect ratio with System.Drawing. Once loaded, it fits
 * the image inside the requested rect, gives it a per-frame draw index and draws it for about one
 * frame, so callers must call it every frame to keep it visible. A missing DLL or export sets a
 * flag that makes all later calls return false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using GTA;
using LSL = RaldaLia.LSL;

namespace RaldaLia
{
    /// <summary>
    /// Draws a .jpg/.png file on screen through ScriptHookV's createTexture()
    /// and drawTexture() exports. Each path is loaded once (cached by path) and
    /// re-used every frame; failed loads are retried a limited number of times.
    /// </summary>
    internal static class OtbPhotoRender
    {
        // Per-frame draw index; resets when the frame count changes.
        private static int _instanceIndex;
        /// <summary>
        /// Minimum gap between load attempts after the first.
        /// </summary>
        private const int RETRY_INTERVAL_MS = 1500;
        /// <summary>
        /// Fourteen attempts 1500 ms apart span at least 19.5 s before a path is given up for the
        /// session.
        /// </summary>
        private const int MAX_TRIES = 14;
        /// <summary>
        /// Set once the DLL or createTexture export is missing; never reset.
        /// </summary>
        private static bool _apiBroken;

        /// <summary>
        /// Load state per path; Id and LoadedOk decide whether drawing happens.
        /// </summary>
        private sealed class CachedTex
        {
            public int Id = -1;          // <0 = not loaded
            public float Aspect = 16f / 9f;
            public bool Failed;
            public bool LoadedOk;        // texture uploaded
            public int LastTryMs;
            /// <summary>
            /// Counts load attempts; once it reaches MAX_TRIES no more are made.
            /// </summary>
            public int Tries;
        }
        /// <summary>
        /// Keys ignore case, so the same file with different casing shares one texture.
        /// </summary>
        private static readonly Dictionary<string, CachedTex> _cache =
            new Dictionary<string, CachedTex>(StringComparer.OrdinalIgnoreCase);
        private static int _lastFrame = -1;

        /// <summary>
        /// The path is marshalled as an ANSI C string.
        /// </summary>
        [DllImport("ScriptHookV.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, CharSet = CharSet.Ansi)]
        private static extern int createTexture([MarshalAs(UnmanagedType.LPStr)] string fileName);

        [DllImport("ScriptHookV.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void drawTexture(int id, int index, int level, int time,
            float sizeX, float sizeY, float centerX, float centerY,
            float posX, float posY, float rotation, float screenHeightScaleFactor,
            float r, float g, float b, float a);

        /// <summary>
        /// Draw a .jpg/.png file inside the pixel rect (x,y,w,h), preserving
        /// aspect ratio (contained, centered). Returns false on any failure so
        /// consumers can fall back to their existing placeholder.
        /// </summary>
        public static bool DrawPhoto(string path, int x, int y, int w, int h)
        {
            if (_apiBroken) return false;
            try
            {
                // Rects 4 pixels or smaller on either side are rejected.
                if (string.IsNullOrEmpty(path) || w <= 4 || h <= 4) return false;
                if (!_cache.TryGetValue(path, out CachedTex tex))
                {
                    tex = new CachedTex();
                    _cache[path] = tex;
                }
                // Loading is attempted only while no texture id exists.
                if (!tex.LoadedOk && tex.Id < 0)
                {
                    int nowMs = Environment.TickCount;
                    // The first attempt runs at once; later ones need both tries left and 1500 ms
                    // since the last try.
                    if ((tex.Tries == 0) || ((tex.Tries < MAX_TRIES) && (nowMs - tex.LastTryMs >= RETRY_INTERVAL_MS)))
                    {
                        tex.LastTryMs = nowMs;
                        tex.Tries++;
                        try
                        {
                            // A missing file counts as a try, so a file written late can still
                            // load on a later retry.
                            if (!System.IO.File.Exists(path))
                            {
                                tex.Failed = true;
                                if (tex.Tries >= MAX_TRIES)
                                {
                                    try { OtbCrashTrail.Log("PhotoRender.fileMissing", path); } catch { }
                                }
                            }
                            else
                            {
                                try
                                {
                                    using (Image probe = Image.FromFile(path))
                                        tex.Aspect = probe.Height > 0 ? (float)probe.Width / probe.Height : 16f / 9f;
                                }
                                catch { /* aspect default 16:9; upload still proceeds */ }
                                // A negative id means the upload failed and is retried later.
                                int id = createTexture(path);
                                if (id >= 0)
                                {
                                    tex.Id = id;
                                    tex.LoadedOk = true;
                                    tex.Failed = false;
                                }
                                else
                                {
                                    tex.Failed = true;
                                    if (tex.Tries >= MAX_TRIES)
                                    {
                                        try { OtbCrashTrail.Log("PhotoRender.createTexFail", path); } catch { }
                                    }
                                }
                            }
                        }
                        catch (DllNotFoundException)
                        {
                            // Stop calling into ScriptHookV for the rest of the session.
                            _apiBroken = true;
                            // Returns at once; the outer check at the top stops all later calls.
                            try { OtbCrashTrail.Log("PhotoRender.apiMissing", "ScriptHookV.dll not found"); } catch { }
                            return false;
                        }
                        catch (EntryPointNotFoundException)
                        {
                            _apiBroken = true;
                            try { OtbCrashTrail.Log("PhotoRender.apiMissing", "createTexture not exported by this ScriptHook"); } catch { }
                            return false;
                        }
                        catch (Exception loadEx)
                        {
                            // Other load errors count as a try and are logged only on the last
                            // allowed attempt.
                            tex.Failed = true;
                            if (tex.Tries >= MAX_TRIES)
                            {
                                try { OtbCrashTrail.Log("PhotoRender.loadEx", loadEx.Message); } catch { }
                            }
                        }
                    }
                }
                // Still loading or given up: the caller draws its own placeholder.
                if (!tex.LoadedOk || tex.Id < 0) return false;

                // Contain: fit the photo inside the rect, centered.
                float rectAspect = (float)w / Math.Max(1, h);
                int dw = w, dh = h;
                // Example: a 400x300 rect (1.33) with a 16:9 photo (1.78) keeps width 400 and gets
                // height 225.
                if (tex.Aspect > rectAspect) dh = (int)(w / tex.Aspect);
                else dw = (int)(h * tex.Aspect);
                // Centers the fitted size: in that example dy = y + 37 and dx = x.
                int dx = x + (w - dw) / 2;
                int dy = y + (h - dh) / 2;

                int frame = 0;
                try { frame = GTA.Game.FrameCount; } catch { frame = Environment.TickCount; }
                // Each draw in the same frame gets the next index 0, 1, 2, starting again at 0 on
                // a new frame.
                if (frame != _lastFrame) { _lastFrame = frame; _instanceIndex = 0; }
                int index = _instanceIndex++;

                int lifeMs = 60;
                // Lifetime covers the last frame plus 20 ms, e.g. 16 ms frames give 36 ms, with 16
                // ms as the floor.
                try { lifeMs = Math.Max(16, (int)(GTA.Game.LastFrameTime * 1000f) + 20); } catch { }

                // Screen aspect, passed as drawTexture's height scale factor.
                float phoneAspect = 1280f / 720f;
                try
                {
                    Size res = GTA.UI.Screen.Resolution;
                    // Falls back to 1280/720 if the resolution cannot be read or has zero height.
                    if (res.Height > 0) phoneAspect = res.Width / (float)res.Height;
                }
                catch { }

                // The 0.5 pivot anchors the texture's center on the center of the fitted rect.
                drawTexture(tex.Id, index, 0, lifeMs,
                    OtbUiSprites.NormW(dw), OtbUiSprites.NormH(dh),
                    0.5f, 0.5f,
                    OtbUiSprites.NormX(dx + dw * 0.5f), OtbUiSprites.NormY(dy + dh * 0.5f),
                    0f, phoneAspect,
                    1f, 1f, 1f, 1f);
                return true;
            }
            catch
            {
                // Any other failure, including errors from the draw call, returns false.
                return false;
            }
        }
    }
}
