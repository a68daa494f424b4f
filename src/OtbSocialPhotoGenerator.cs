/*
 * Attaches a screen grab to an NPC's post only when that NPC is found alive within 35 m of the
 * player and is on screen, returning the saved file path or "" in every other case. The author is
 * found by comparing the post's fingerprint, case-insensitively, with the existing record of each
 * nearby ped. The captured frame is moved into an OnTheBlock/photos folder next to the INI file,
 * under a name built from the handle and a millisecond timestamp. One static timestamp enforces a
 * one-minute gap across all authors, and any exception is logged to the crash trail and returns
 * "".
 */
using System;
using System.IO;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// "Posted up" photos for NPC posts: when the author is standing on screen near the player at
    /// the moment they post, the frame is grabbed (through OtbPhotoCapture) and attached to the
    /// post. Returns "" whenever there is no shot to take.
    /// </summary>
    internal static class OtbSocialPhotoGenerator
    {
        public static bool Enabled = true;

        private const float AUTHOR_RANGE_M = 35f;
        private const int MIN_GAP_MS = 60000;
        /// <summary>
        /// Zero means no photo has been taken yet, so the first call is never throttled; it is set
        /// only after a file has actually been moved, so failed attempts do not start the gap.
        /// </summary>
        private static int _lastPhotoAtMs = 0;

        public static string TryCreatePostedUpPhoto(string handle, string name, string archetype, string gang,
            string fingerprint, string body, bool hostile)
        {
            if (!Enabled || string.IsNullOrEmpty(fingerprint)) return "";
            try
            {
                int now = Environment.TickCount;
                if (_lastPhotoAtMs != 0 && now - _lastPhotoAtMs < MIN_GAP_MS) return "";
                Ped pl = LSL.player?.Character;
                if (pl == null || !pl.Exists()) return "";

                Ped author = null;
                foreach (Ped p in World.GetNearbyPeds(pl, AUTHOR_RANGE_M))
                {
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    OtbCore.NpcRecord rec;
                    if (!OtbCore.TryGetExistingRecord(p, out rec) || rec == null) continue;
                    if (!string.Equals(rec.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)) continue;
                    author = p;
                    break;
                }
                if (author == null) return "";
                bool onScreen = false;
                try { onScreen = author.IsOnScreen; } catch { }
                if (!onScreen) return "";

                string frame = OtbPhotoCapture.CaptureFrameForVision();
                if (string.IsNullOrEmpty(frame) || !File.Exists(frame)) return "";

                string scriptsDir = "scripts";
                try { scriptsDir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? scriptsDir; } catch { }
                string dir = Path.Combine(scriptsDir, "OnTheBlock", "photos");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Example: handle "@Big/Mo" loses its leading @, and the invalid '/' becomes '_',
                // giving a file named postedup_Big_Mo_ followed by the timestamp and .jpg.
                string safe = (handle ?? "anon").TrimStart('@');
                foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                string path = Path.Combine(dir, "postedup_" + safe + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg");
                // Moved out of the vision folder, whose frames are deleted after 20 minutes.
                File.Move(frame, path);
                _lastPhotoAtMs = now;
                try { OtbCrashTrail.Log("SocialPhoto.postedUp", (handle ?? "") + (hostile ? " hostile" : "") + " " + path); } catch { }
                return path;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SocialPhoto.ex", ex.Message); } catch { }
                return "";
            }
        }
    }
}
