using System;
using System.Text.RegularExpressions;

namespace RaldaLia
{
    /// <summary>
    /// Cleans model text before it is spoken, shown as a subtitle or stored as a reply. The
    /// prompt asks for words only, with [[laugh]] / [[sigh]] as the one allowed markup for an
    /// audible laugh or sigh (PremiumLiveDialog.Anthropic.cs). Sanitize drops everything else the model
    /// slips in (stage directions in (), [] or **, markdown, wrapping quotes) and keeps those
    /// markers; at playback they are either removed (StripNonverbal) or turned into the Cartesia
    /// engine's own tag (CartesiaNonverbal).
    /// </summary>
    internal static class OtbSpeechSanitizer
    {
        private static readonly Regex NonverbalMarker = new Regex(@"\[\[\s*(laugh|sigh)[a-z]*\s*\]\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Single brackets only: a [ that is part of a [[...]] marker is not matched.
        private static readonly Regex BracketDirection = new Regex(@"(?<!\[)\[[^\[\]]{0,60}\](?!\])", RegexOptions.Compiled);
        private static readonly Regex ParenDirection = new Regex(@"\([^()]{0,60}\)", RegexOptions.Compiled);
        private static readonly Regex AsteriskDirection = new Regex(@"\*[^*\n]{1,60}\*", RegexOptions.Compiled);
        private static readonly Regex Heading = new Regex(@"^[ \t]*#+[ \t]*", RegexOptions.Multiline | RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"[ \t]{2,}", RegexOptions.Compiled);
        private static readonly Regex SpaceBeforePunct = new Regex(@"\s+([,.!?;:])", RegexOptions.Compiled);

        /// <summary>
        /// Words-only text for speech and subtitles. Null becomes "". The [[laugh]] / [[sigh]]
        /// markers stay for the TTS step.
        /// </summary>
        public static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string t = s.Replace("\r\n", "\n").Replace('\r', '\n');
            // Code fences and markdown emphasis or heading marks.
            t = t.Replace("```json", "").Replace("```", "");
            t = t.Replace("**", "").Replace("__", "");
            // Stage directions in any of the three forms the prompt forbids.
            t = BracketDirection.Replace(t, " ");
            t = ParenDirection.Replace(t, " ");
            t = AsteriskDirection.Replace(t, " ");
            t = t.Replace("*", "");
            t = Heading.Replace(t, "");
            // Line breaks are read as a pause, not spoken.
            t = t.Replace("\n", " ");
            t = Tidy(t);
            // One pair of wrapping quotes is removed.
            if (t.Length >= 2 && ((t[0] == '"' && t[t.Length - 1] == '"') || (t[0] == '\u201C' && t[t.Length - 1] == '\u201D')))
                t = t.Substring(1, t.Length - 2).Trim();
            return t;
        }

        /// <summary>Removes the [[laugh]] / [[sigh]] markers, for engines and subtitles that cannot voice them.</summary>
        public static string StripNonverbal(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            return Tidy(NonverbalMarker.Replace(s, " "));
        }

        /// <summary>
        /// Cartesia transcript: [[laugh]] becomes the engine's [laughter] tag. A sigh has no
        /// Cartesia tag, so it is removed.
        /// </summary>
        public static string CartesiaNonverbal(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            string t = NonverbalMarker.Replace(s, m =>
                m.Groups[1].Value.StartsWith("laugh", StringComparison.OrdinalIgnoreCase) ? " [laughter] " : " ");
            return Tidy(t);
        }

        private static string Tidy(string t)
        {
            t = Spaces.Replace(t, " ");
            t = SpaceBeforePunct.Replace(t, "$1");
            return t.Trim();
        }
    }
}
