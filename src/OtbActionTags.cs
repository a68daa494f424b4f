/*
 * Pulls bracketed action tags out of a line of speech and returns the text with them removed.
 * Uppercase tags with an optional numeric argument are matched, and only whitelisted names are
 * kept. Each is recorded once, in order of appearance, with its argument. Whitelisted tags are
 * then stripped and runs of spaces collapsed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GTA;

namespace RaldaLia
{
    internal static class OtbActionTags
    {
        public struct FiredTag
        {
            public string Tag;     // canonical form, ALL-CAPS (e.g. "HANDSUP")
            public int    Arg;     // 0 if no @ARG, else the integer
            public FiredTag(string tag, int arg) { Tag = tag; Arg = arg; }
        }

        private static readonly HashSet<string> Whitelist = new HashSet<string>(StringComparer.Ordinal)
        {
            "HANDSUP", "FLEE", "FOLLOW", "GIVEMONEY", "ROBPLAYER",
            "ATTACK", "BECOMEHOMIE"
        };

        /// <summary>
        /// Matching is case-sensitive. An argument longer than seven digits does not match, so that
        /// tag never fires, though DanglingRx still strips it.
        /// </summary>
        private static readonly Regex TagRx = new Regex(
            @"\[([A-Z]+)(?:@(\d{1,7}))?\]",
            RegexOptions.Compiled);

        // Removes whitelisted tags, including malformed leftovers, e.g. "[HANDSUP" left behind or "[FOLLOW@]" with no number.
        private static readonly Regex DanglingRx = new Regex(
            @"\[(HANDSUP|FLEE|FOLLOW|GIVEMONEY|ROBPLAYER|ATTACK|BECOMEHOMIE)(@\d*)?\]?",
            RegexOptions.Compiled);

        private static readonly Regex DoubleSpace = new Regex(@"  +", RegexOptions.Compiled);

        /// <summary>
        /// fired stays null when the speech is empty or holds no whitelisted tag, and tags outside
        /// the whitelist stay in the returned text. Example: "Hands up [HANDSUP] now [FLEE@30]"
        /// fires HANDSUP with 0 and FLEE with 30, and returns "Hands up now".
        /// </summary>
        public static string ExtractAndStrip(string speech, out List<FiredTag> fired)
        {
            fired = null;
            if (string.IsNullOrEmpty(speech)) return speech;

            try
            {
                List<FiredTag> firedList = null;
                HashSet<string> seen = null;

                foreach (Match m in TagRx.Matches(speech))
                {
                    string name = m.Groups[1].Value;
                    if (!Whitelist.Contains(name)) continue;

                    if (seen == null)
                    {
                        seen = new HashSet<string>(StringComparer.Ordinal);
                        firedList = new List<FiredTag>();
                    }
                    if (seen.Contains(name)) continue; // fire each tag once per line

                    seen.Add(name);
                    int arg = 0;
                    if (m.Groups[2].Success)
                    {
                        int.TryParse(m.Groups[2].Value, out arg);
                    }
                    firedList.Add(new FiredTag(name, arg));
                }

                fired = firedList;

                string cleaned = DanglingRx.Replace(speech, "");
                cleaned = DoubleSpace.Replace(cleaned, " ").Trim();
                // If the line held only tags, the trimmed original, tags included, is returned
                // instead of an empty string.
                return string.IsNullOrWhiteSpace(cleaned) ? speech.Trim() : cleaned;
            }
            catch
            {
                return speech;
            }
        }
    }
}
