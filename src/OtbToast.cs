/*
 * Queues short on-screen notifications and draws them each frame as a top-right stack. Show cleans
 * the text, fills in a default sound and minimum duration, and adds the toast to a lock-guarded
 * list capped at three, evicting one entry when full with Threat and Police toasts favoured to
 * stay. OnTick prunes expired entries, snapshots the list under the lock, then plays each toast's
 * sound the first time it is seen and draws it with a fade and slide based on its age. The
 * remaining helpers pick colours and sounds, wrap text and call the drawing natives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.UI;
using Font = GTA.UI.Font;

namespace RaldaLia
{
    /// <summary>
    /// Custom animated notifications styled like the vanilla GTA V
    /// notification stack (top-right), but in branded Obsidian.
    /// </summary>
    internal static class OtbToast
    {
        /// <summary>
        /// Selects the default sound, accent and background colours, and whether an entry is
        /// favoured to survive eviction (Threat and Police).
        /// </summary>
        public enum Severity
        {
            Info = 0,
            Money = 1,
            Social = 2,
            Threat = 3,
            Police = 4,
            System = 5
        }

        private const int MaxToasts = 3;
        private const int DefaultDurationMs = 4000;

        /// <summary>
        /// The snapshot holds the same instances as the list, so SoundPlayed set during rendering
        /// persists across frames.
        /// </summary>
        private sealed class Toast
        {
            public Severity Severity;
            public string Title;
            public string Body;
            public string Sound;
            public int DurationMs;
            public int CreatedAtMs;
            public bool SoundPlayed;
        }

        /// <summary>
        /// Guards _toasts between Show and OnTick; drawing reads only the snapshot taken under it.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly List<Toast> _toasts = new List<Toast>();

        /// <summary>
        /// A null or empty sound picks the severity default, and duration is raised to at least
        /// 1200 ms, so 500 becomes 1200. Normalizing happens before the emptiness test, so a title
        /// made only of colour tokens counts as empty and nothing is queued.
        /// </summary>
        public static void Show(Severity severity, string title, string body = "", string sound = null, int durationMs = DefaultDurationMs)
        {
            try
            {
                Toast t = new Toast
                {
                    Severity = severity,
                    Title = Normalize(title),
                    Body = Normalize(body),
                    Sound = string.IsNullOrEmpty(sound) ? DefaultSound(severity) : sound,
                    DurationMs = Math.Max(1200, durationMs),
                    CreatedAtMs = Environment.TickCount
                };
                if (string.IsNullOrEmpty(t.Title) && string.IsNullOrEmpty(t.Body)) return;

                lock (_lock)
                {
                    // FindDropIndex never returns a negative index, so when the list is full one
                    // entry is removed and the new toast is always added.
                    if (_toasts.Count >= MaxToasts)
                    {
                        int drop = FindDropIndex(severity);
                        if (drop >= 0) _toasts.RemoveAt(drop);
                    }
                    if (_toasts.Count < MaxToasts) _toasts.Add(t);
                    // Each accepted toast is also recorded in phone settings as "title — body", or
                    // the title alone when the body is empty.
                    try { OtbPhoneSettings.RecordNotification(string.IsNullOrEmpty(t.Body) ? t.Title : t.Title + " — " + t.Body); } catch { }
                }
            }
            catch { }
        }

        public static void ShowDm(string handle, string preview = null)
        {
            string who = string.IsNullOrEmpty(handle) ? "@anon" : handle;
            string body = string.IsNullOrWhiteSpace(preview) ? who + " sent you a DM." : who + ": " + preview;
            Show(Severity.Social, "DM", body, "dm");
        }

        public static void ShowTagged(string handle, string preview)
        {
            Show(Severity.Social, "Tagged", (string.IsNullOrEmpty(handle) ? "@anon" : handle) + " posted about you.", "dm");
        }

        public static void ShowThreat(string title, string body)
        {
            Show(Severity.Threat, title, body, "threat", 5000);
        }

        public static void OnTick()
        {
            try
            {
                // skip render frame if photo capture is imminent.
                // The notification popup would otherwise be burned into
                // the saved JPG since vanilla HUD draws are part of the
                // backbuffer at capture time.
                try { if (OtbPhotoCapture.CaptureImminent) return; } catch { }
                // Expired entries are removed back to front so RemoveAt does not shift indices
                // still to be visited; drawing then runs outside the lock.
                Toast[] snapshot;
                int now = Environment.TickCount;
                lock (_lock)
                {
                    for (int i = _toasts.Count - 1; i >= 0; i--)
                    {
                        if (now - _toasts[i].CreatedAtMs > _toasts[i].DurationMs) _toasts.RemoveAt(i);
                    }
                    snapshot = _toasts.ToArray();
                }

                // Snapshot order is insertion order, so the oldest surviving toast takes index 0
                // at the top of the stack.
                for (int i = 0; i < snapshot.Length; i++)
                {
                    PlaySoundOnce(snapshot[i]);
                    RenderToast(snapshot[i], i, now);
                }
            }
            catch { }
        }

        /// <summary>
        /// For an incoming Threat or Police toast, returns the first entry that is neither;
        /// otherwise, or when every entry is Threat or Police, returns 0, the oldest.
        /// </summary>
        private static int FindDropIndex(Severity incoming)
        {
            try
            {
                bool important = incoming == Severity.Threat || incoming == Severity.Police;
                for (int i = 0; i < _toasts.Count; i++)
                {
                    if (_toasts[i].Severity != Severity.Threat && _toasts[i].Severity != Severity.Police)
                    {
                        if (important) return i;
                    }
                }
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Strips the seven colour tokens and turns em dashes, en dashes and spaced hyphens into
        /// commas: "~r~Busted - run~s~" becomes "Busted, run".
        /// </summary>
        private static string Normalize(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return "";
                string clean = s.Replace("~r~", "")
                                .Replace("~g~", "")
                                .Replace("~b~", "")
                                .Replace("~o~", "")
                                .Replace("~p~", "")
                                .Replace("~y~", "")
                                .Replace("~s~", "");
                return clean.Replace("—", ", ")
                            .Replace("–", ", ")
                            .Replace(" - ", ", ")
                            .Replace("...", "...")
                            .Trim();
            }
            catch { return s ?? ""; }
        }

        /// <summary>
        /// System and any unlisted severity map to "tap", which PlaySoundOnce has no case for, so
        /// it plays its NAV_UP_DOWN default.
        /// </summary>
        private static string DefaultSound(Severity severity)
        {
            switch (severity)
            {
                case Severity.Money: return "money";
                case Severity.Social: return "dm";
                case Severity.Threat: return "threat";
                case Severity.Police: return "police";
                case Severity.System: return "tap";
                default: return "tap";
            }
        }

        private static void PlaySoundOnce(Toast t)
        {
            try
            {
                if (t == null || t.SoundPlayed) return;
                // The flag is set before the native call so a call that throws is not retried
                // every frame.
                t.SoundPlayed = true;
                string sound = "NAV_UP_DOWN";
                string set = "HUD_FRONTEND_DEFAULT_SOUNDSET";
                // Matching is case-insensitive; unrecognised keys keep the NAV_UP_DOWN default set
                // above.
                switch ((t.Sound ?? "").ToLowerInvariant())
                {
                    case "money":
                        sound = "PICK_UP";
                        set = "HUD_FRONTEND_DEFAULT_SOUNDSET";
                        break;
                    case "dm":
                    case "social":
                        sound = "Text_Arrive_Tone";
                        set = "Phone_SoundSet_Default";
                        break;
                    case "threat":
                    case "police":
                        sound = "ERROR";
                        set = "HUD_FRONTEND_DEFAULT_SOUNDSET";
                        break;
                }
                Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, sound, set, 1);
            }
            catch { }
        }

        private static void RenderToast(Toast t, int index, int now)
        {
            try
            {
                // For a 4000 ms toast: fade-in over 280 ms (age 140 gives 0.5 and slide -6), full
                // opacity until age 3780, then fade-out over 220 ms (age 3890 gives 0.5); OnTick
                // prunes it once age passes 4000.
                int age = Math.Max(0, now - t.CreatedAtMs);
                int remaining = Math.Max(0, age - Math.Max(0, t.DurationMs - 220));
                float fadeIn = Math.Min(1f, age / 280f);
                float fadeOut = remaining <= 0 ? 1f : Math.Max(0f, 1f - (remaining / 220f));
                float alpha = Math.Max(0f, Math.Min(1f, fadeIn * fadeOut));
                int slide = (int)((1f - fadeIn) * -12f);

                // Coordinates use a 1920-wide reference space: x = 1920 - 360 - 28 = 1532. A toast
                // with a body is 94 tall, so index 1 sits at y = 88 + 1 * 102 = 190.
                int w = 360;
                int h = string.IsNullOrEmpty(t.Body) ? 70 : 94;
                int x = 1920 - w - 28;
                int y = 88 + index * (h + 8) + slide;

                Color accent = BorderFor(t.Severity, alpha);
                Color bg = BgFor(t.Severity, alpha);
                Color title = WithAlpha(OtbDesign.TextPrimary, alpha);
                Color body = WithAlpha(OtbDesign.TextMuted, alpha);

                // Drawn in order: shadow offset by (4, 6) at 44% of the alpha, background, 4-wide
                // accent strip on the left, then 1-wide top, bottom and right borders.
                DrawRect(x + 4, y + 6, w, h, WithAlpha(Color.Black, alpha * 0.44f));
                DrawRect(x, y, w, h, bg);
                DrawRect(x, y, 4, h, accent);
                DrawRect(x, y, w, 1, WithAlpha(OtbDesign.ObsidianBorder, alpha));
                DrawRect(x, y + h - 1, w, 1, WithAlpha(OtbDesign.ObsidianBorder, alpha));
                DrawRect(x + w - 1, y, 1, h, WithAlpha(OtbDesign.ObsidianBorder, alpha));

                DrawText(t.Title ?? "", x + 18, y + 14, 0.42f, title, Font.ChaletComprimeCologne, Alignment.Left);
                if (!string.IsNullOrEmpty(t.Body))
                {
                    // Body is wrapped to at most two lines of about 44 characters, starting at y +
                    // 46 and spaced 20 apart.
                    var lines = WrapText(t.Body, 44, 2);
                    int ty = y + 46;
                    foreach (string ln in lines)
                    {
                        DrawText(ln, x + 18, ty, 0.30f, body, Font.ChaletLondon, Alignment.Left);
                        ty += 20;
                    }
                }
            }
            catch { }
        }

        private static Color BorderFor(Severity severity, float a)
        {
            switch (severity)
            {
                case Severity.Money: return WithAlpha(OtbDesign.Gold, a);
                case Severity.Social: return WithAlpha(OtbDesign.Magenta, a);
                case Severity.Threat: return WithAlpha(OtbDesign.WhiteHot, a);
                case Severity.Police: return WithAlpha(OtbDesign.Info, a);
                case Severity.System: return WithAlpha(OtbDesign.TextMuted, a);
                default: return WithAlpha(OtbDesign.Info, a);
            }
        }

        private static Color BgFor(Severity severity, float a)
        {
            // System gets the elevated shade and every other severity the floating one; Police
            // then keeps that alpha but swaps RGB for 22, 31, 50.
            Color bg = severity == Severity.System ? OtbDesign.ObsidianElevated : OtbDesign.ObsidianFloating;
            if (severity == Severity.Police) bg = Color.FromArgb(bg.A, 22, 31, 50);
            return WithAlpha(bg, a);
        }

        private static Color WithAlpha(Color c, float alphaMul)
        {
            // Multiplies the existing alpha and clamps to 0..255: alpha 200 at 0.44 gives 88.
            int a = Math.Max(0, Math.Min(255, (int)(c.A * alphaMul)));
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        /// <summary>
        /// Greedy wrap: a word joins the current line while it stays within maxChars, and a single
        /// word longer than that still gets its own line. Empty pieces from repeated spaces are
        /// skipped, and once maxLines lines are filled, the remaining words are dropped.
        /// </summary>
        private static List<string> WrapText(string text, int maxChars, int maxLines)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            string[] words = text.Split(' ');
            string cur = "";
            foreach (string raw in words)
            {
                string word = raw ?? "";
                if (word.Length == 0) continue;
                string next = cur.Length == 0 ? word : cur + " " + word;
                if (next.Length > maxChars && cur.Length > 0)
                {
                    lines.Add(cur);
                    cur = word;
                    if (lines.Count >= maxLines) break;
                }
                else cur = next;
            }
            if (lines.Count < maxLines && cur.Length > 0) lines.Add(cur);
            // If the last allowed line exceeds maxChars - 3 (41 for 44), it is cut to 41
            // characters plus "...", giving exactly 44.
            if (lines.Count == maxLines && lines[maxLines - 1].Length > maxChars - 3)
                lines[maxLines - 1] = lines[maxLines - 1].Substring(0, Math.Max(0, maxChars - 3)) + "...";
            return lines;
        }

        private static void DrawText(string text, int x, int y, float scale, Color color, Font font = Font.ChaletLondon, Alignment align = Alignment.Left)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                float nx = OtbUiSprites.NormX(x);
                float ny = OtbUiSprites.NormY(y);
                // Maps the Font enum to a native font index; fonts without a case keep 0, the same
                // index as ChaletLondon.
                int fontId = 0;
                switch (font)
                {
                    case Font.ChaletLondon: fontId = 0; break;
                    case Font.HouseScript: fontId = 1; break;
                    case Font.Monospace: fontId = 2; break;
                    case Font.ChaletComprimeCologne: fontId = 4; break;
                    case Font.Pricedown: fontId = 7; break;
                }
                Function.Call(Hash.SET_TEXT_FONT, fontId);
                float ts = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, ts, ts);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_DROP_SHADOW);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.SET_TEXT_CENTRE, false);
                Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, false);
                // Centring, right-justify and full-width wrap are reset on every call so the
                // alignment branch below starts from known values.
                Function.Call(Hash.SET_TEXT_WRAP, 0.0f, 1.0f);
                if (align == Alignment.Center) Function.Call(Hash.SET_TEXT_CENTRE, true);
                else if (align == Alignment.Right)
                {
                    Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
                    // Right alignment wraps at nx, so the text ends at x instead of starting
                    // there.
                    Function.Call(Hash.SET_TEXT_WRAP, 0.0f, nx);
                }
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, nx, ny);
            }
            catch { }
        }

        private static void DrawRect(int x, int y, int w, int h, Color color)
        {
            try { OtbUiSprites.FillRect(x, y, w, h, color); }
            catch { }
        }
    }
}
