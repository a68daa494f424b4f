using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GTA;
using GTA.UI;
using GTA.Native;
using LSL = RaldaLia.LSL;

namespace RaldaLia
{
    /// <summary>
    /// Photo capture for the phone: hide the HUD, snapshot the game window and
    /// save a small JPEG to scripts/OnTheBlock/photos/. The next post within
    /// 5 min picks up that photo.
    ///
    /// Hotkey: Shift+P. The photo is attached to the NEXT post you publish;
    /// cleared after 5 minutes if nothing consumes it.
    /// </summary>
    internal static class OtbPhotoCapture
    {
        /// <summary>
        /// Per-session switch, also exposed in the phone Settings menu; when false neither the
        /// hotkey nor stale-photo cleanup runs.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// 5 min x 60 s x 1000 ms = 300000 ms.
        /// </summary>
        private const int PHOTO_TTL_MS = 5 * 60 * 1000;

        // Pending photo path the next Tweet picks up; cleared after consumed OR 5 min.
        public static string PendingPhotoPath = "";
        /// <summary>
        /// Environment.TickCount value at capture time; elapsed time is computed by subtraction.
        /// </summary>
        public static int PendingPhotoSetAtMs = 0;

        // In-memory gallery of recent captures (newest first, capped at 10).
        // Distinct from PendingPhotoPath, which is a one-shot attach-to-next-tweet slot.
        private const int GALLERY_CAP = 10;
        private static readonly System.Collections.Generic.List<string> _gallery =
            new System.Collections.Generic.List<string>();

        /// <summary>
        /// Returns a copy, so callers cannot change the stored gallery and see a fixed snapshot.
        /// </summary>
        public static System.Collections.Generic.List<string> Gallery
        {
            get
            {
                return new System.Collections.Generic.List<string>(_gallery);
            }
        }

        private static void RememberInGallery(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Newest first; the loop drops the oldest entries so at most GALLERY_CAP (10)
                // paths are kept.
                _gallery.Insert(0, path);
                while (_gallery.Count > GALLERY_CAP) _gallery.RemoveAt(_gallery.Count - 1);
            }
            catch { }
        }

        private static string PhotosDir
        {
            get
            {
                try
                {
                    string scriptsDir = "scripts";
                    try
                    {
                        // Photos go beside the ini file's folder; if that cannot be resolved, the
                        // relative "scripts" folder is used.
                        scriptsDir = System.IO.Path.GetDirectoryName(RaldaLia.LSL.ResolveIniPath()) ?? scriptsDir;
                    }
                    catch { }
                    string dir = System.IO.Path.Combine(scriptsDir, "OnTheBlock", "photos");
                    try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }
                    return dir;
                }
                catch
                {
                    return "scripts/OnTheBlock/photos";
                }
            }
        }

        /// <summary>True while a capture is queued and the HUD is being hidden for it.</summary>
        public static bool CaptureImminent { get { return _pendingHudHideFrames >= 0; } }

        private static bool _wasComboHeld = false;
        /// <summary>
        /// -1 means no capture is queued; 2, 1 and 0 count down the frames where the HUD is hidden.
        /// </summary>
        private static int _pendingHudHideFrames = -1;

        /// <summary>
        /// Each frame: catch Shift+P and queue the capture. The HUD is hidden for
        /// a few frames before the screen is grabbed so it stays out of the shot.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                bool combo = false;
                // Any Shift variant with P counts as the chord.
                try { combo = Game.IsKeyPressed(Keys.P) && (Game.IsKeyPressed(Keys.ShiftKey) || Game.IsKeyPressed(Keys.LShiftKey) || Game.IsKeyPressed(Keys.RShiftKey)); } catch { }
                if (combo && !_wasComboHeld)
                {
                    // First frame of the chord: queue the capture a few frames out.
                    _pendingHudHideFrames = 2;
                }
                _wasComboHeld = combo;
                // With a start value of 2, the HUD is hidden on three frames and the capture runs
                // on the third, when the HUD is already gone.
                if (_pendingHudHideFrames >= 0)
                {
                    // Hide HUD and radar this frame; capture on the last queued frame.
                    try { GTA.Native.Function.Call(GTA.Native.Hash.HIDE_HUD_AND_RADAR_THIS_FRAME); } catch { }
                    if (_pendingHudHideFrames == 0)
                    {
                        CapturePhoto();
                    }
                    // Goes to -1 after the capture frame, which ends CaptureImminent.
                    _pendingHudHideFrames--;
                }
                // Stale-photo cleanup.
                try
                {
                    // Clears the slot after 300000 ms even if no post consumed it; the file on
                    // disk is left in place.
                    if (!string.IsNullOrEmpty(PendingPhotoPath) && (Environment.TickCount - PendingPhotoSetAtMs) > PHOTO_TTL_MS)
                    {
                        PendingPhotoPath = "";
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Capture the game window's client area with Graphics.CopyFromScreen
        /// after finding its rect via PInvoke. Saves to photos/photo_(timestamp).jpg.
        /// </summary>
        public static void CapturePhoto()
        {
            try
            {
                // The millisecond part in the name keeps two captures within the same second from
                // overwriting each other.
                string path = System.IO.Path.Combine(PhotosDir, "photo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg");
                // The foreground window is assumed to be the game; if another window has focus,
                // that window is captured instead.
                IntPtr hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return;
                RECT rect;
                // Client rect excludes borders and the title bar, so left and top are 0 and only
                // the size is used.
                if (!GetClientRect(hwnd, out rect)) return;
                int w = rect.right - rect.left;
                int h = rect.bottom - rect.top;
                if (w <= 0 || h <= 0) return;
                POINT topLeft = new POINT { X = 0, Y = 0 };
                // Turns client (0,0) into a screen position, since CopyFromScreen works in screen
                // coordinates.
                ClientToScreen(hwnd, ref topLeft);
                using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(topLeft.X, topLeft.Y, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy);
                        // Down-sample to at most 1280 wide to keep the file small.
                        int targetW = Math.Min(1280, w);
                        // Keeps the aspect ratio; example: 2560x1440 becomes 1280 x
                        // (1440*1280/2560) = 720. The long cast stops h*targetW overflowing.
                        int targetH = Math.Max(1, (int)((long)h * targetW / w));
                        ImageCodecInfo jpg = null;
                        try
                        {
                            foreach (var ici in ImageCodecInfo.GetImageEncoders())
                                if (ici.FormatID == ImageFormat.Jpeg.Guid) { jpg = ici; break; }
                        }
                        catch { }
                        // Without a JPEG encoder, the full-size frame is saved as PNG, even though
                        // the path ends in .jpg.
                        if (jpg != null)
                        {
                            using (Bitmap scaled = new Bitmap(bmp, new Size(targetW, targetH)))
                            {
                                using (var ep = new EncoderParameters(1))
                                {
                                    ep.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                                    scaled.Save(path, jpg, ep);
                                }
                            }
                        }
                        else
                        {
                            bmp.Save(path, ImageFormat.Png);
                        }
                    }
                }
                // Set only after a successful save, so a failed capture never leaves a path
                // pointing at a missing file.
                PendingPhotoPath = path;
                PendingPhotoSetAtMs = Environment.TickCount;
                try { UI.Notify("~b~📷 Photo captured.~s~ Tweet within 5 min to attach it."); } catch { }
                try { OtbCrashTrail.Log("PhotoCapture.saved", path); } catch { }

                // Offer the photo to any detective case near the player, then
                // add it to the gallery.
                try
                {
                    GTA.Ped me = LSL.player?.Character;
                    if (me != null && me.Exists())
                    {
                        GTA.Math.Vector3 mp = me.Position;
                        // The same path can be both attached to a nearby case and kept as the
                        // pending post photo.
                        OtbDetectiveCases.TryAttachPhotoToNearbyCase(mp, path);
                    }
                }
                catch { }
                try { RememberInGallery(path); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("PhotoCapture.fail", ex.Message); } catch { }
                try { UI.Notify("~r~Photo capture failed:~s~ " + ex.Message); } catch { }
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int left; public int top; public int right; public int bottom; }
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        private static string VisionDir
        {
            get
            {
                try
                {
                    string scriptsDir = "scripts";
                    try { scriptsDir = System.IO.Path.GetDirectoryName(RaldaLia.LSL.ResolveIniPath()) ?? scriptsDir; }
                    catch { }
                    string dir = System.IO.Path.Combine(scriptsDir, "OnTheBlock", "vision");
                    try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }
                    return dir;
                }
                catch { return "scripts/OnTheBlock/vision"; }
            }
        }

        /// <summary>
        /// Grab a small frame (at most 768 wide) into the vision folder as a
        /// timestamped vision_*.jpg, deleting vision frames older than 20 minutes.
        /// Returns the saved path, or "" on failure.
        /// </summary>
        public static string CaptureFrameForVision()
        {
            try
            {
                string dir = VisionDir;
                try
                {
                    foreach (var f in System.IO.Directory.GetFiles(dir, "vision_*.jpg"))
                    {
                        // Frames older than 20 minutes are removed before each new save, which
                        // keeps the folder from growing.
                        try { if ((DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(f)).TotalMinutes > 20) System.IO.File.Delete(f); } catch { }
                    }
                }
                catch { }
                string path = System.IO.Path.Combine(dir, "vision_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg");
                IntPtr hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return "";
                RECT rect;
                if (!GetClientRect(hwnd, out rect)) return "";
                int w = rect.right - rect.left;
                int h = rect.bottom - rect.top;
                if (w <= 0 || h <= 0) return "";
                POINT topLeft = new POINT { X = 0, Y = 0 };
                ClientToScreen(hwnd, ref topLeft);
                using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(topLeft.X, topLeft.Y, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy);
                        // Same capture path as CapturePhoto but smaller (at most 768 wide) and
                        // lower quality (65), and it does not touch the pending photo or the
                        // gallery.
                        int targetW = Math.Min(768, w);
                        int targetH = Math.Max(1, (int)((long)h * targetW / w));
                        ImageCodecInfo jpg = null;
                        try
                        {
                            foreach (var ici in ImageCodecInfo.GetImageEncoders())
                                if (ici.FormatID == ImageFormat.Jpeg.Guid) { jpg = ici; break; }
                        }
                        catch { }
                        if (jpg != null)
                        {
                            using (Bitmap scaled = new Bitmap(bmp, new Size(targetW, targetH)))
                            {
                                using (var ep = new EncoderParameters(1))
                                {
                                    ep.Param[0] = new EncoderParameter(Encoder.Quality, 65L);
                                    scaled.Save(path, jpg, ep);
                                }
                            }
                        }
                        else
                        {
                            bmp.Save(path, ImageFormat.Png);
                        }
                    }
                }
                try { OtbCrashTrail.Log("VisionCapture.saved", path); } catch { }
                // Callers get "" on any failure and must check for it before using the path.
                return path;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("VisionCapture.fail", ex.Message); } catch { }
                return "";
            }
        }

        /// <summary>
        /// Tweet composer hook: pop the pending photo so the next post consumes it.
        /// Returns "" if nothing's pending or stale (>5 min).
        /// </summary>
        public static string ConsumePending()
        {
            try
            {
                if (string.IsNullOrEmpty(PendingPhotoPath)) return "";
                // The age is checked again here, so a stale path is refused even if OnTick has not
                // yet cleared it.
                if ((Environment.TickCount - PendingPhotoSetAtMs) > PHOTO_TTL_MS)
                {
                    PendingPhotoPath = "";
                    return "";
                }
                string p = PendingPhotoPath;
                // One-shot: the slot is emptied so only one post gets the photo.
                PendingPhotoPath = "";
                return p;
            }
            catch { return ""; }
        }
    }
}
