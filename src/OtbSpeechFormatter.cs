using System;
using System.Text.RegularExpressions;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// ElevenLabs v3 audio-tag formatter. Shapes plain English NPC dialogue
    /// with personality-driven stutters, fillers and streetlingo. When the
    /// model contains "v3", expressions are converted into audio cues like
    /// [laughs], [angrily], [whispers] derived from the NPC's mood scalars;
    /// otherwise any audio tags are stripped.
    ///
    /// Format only — caller decides whether to invoke.
    /// </summary>
    internal static class OtbSpeechFormatter
    {
        public static bool Enabled = true;

        /// <summary>
        /// Probability that a stutter-prone ped (personality contains
        /// "stutter", "broken" or "interrupts") gets a first-word stutter.
        /// </summary>
        public static int StutterChancePct = 70;

        /// <summary>
        /// Adds filler words ("Like...", "Uh...", "I mean...") to peds with
        /// rambling/valley-dude/nervous personalities.
        /// </summary>
        public static int FillerChancePct = 30;

        /// <summary>
        /// Adds [nervously] / [angrily] / [warmly] etc. text cues based on
        /// dominant mood axis. Captures mood in the performance instead of
        /// only the words.
        /// </summary>
        public static int MoodTagChancePct = 35;

        /// <summary>
        /// Miami cholo dialect bias. Probability a Miami-voiced ped gets a
        /// streetlingo opener prepended.
        /// </summary>
        public static int MiamiFillerChancePct = 45;

        /// <summary>
        /// Probability a Miami-voiced ped gets one Miami streetlingo
        /// interjection mid-sentence (" bro", " dawg", " fam").
        /// </summary>
        public static int MiamiInterjectionChancePct = 20;

        /// <summary>
        /// Miami streetlingo openers. Mixed English + Miami-dialect hallmarks.
        /// </summary>
        private static readonly string[] MiamiOpeners = new string[]
        {
            "Yo", "Bro", "Dawg", "Aye", "Oye", "Mira",
            "Dale", "Listen", "Check it", "Real shit", "Ya tu sabes"
        };

        private static readonly string[] MiamiInterjections = new string[]
        {
            "bro", "papi", "fam", "dawg", "twin"
        };

        /// <summary>
        /// Format a sentence. Returns the original text untouched when
        /// Enabled is false or the text is blank.
        /// </summary>
        public static string Format(string rawText, Ped ped, string model)
        {
            if (!Enabled) return rawText;
            if (string.IsNullOrWhiteSpace(rawText)) return rawText;

            try
            {
                OtbCore.NpcRecord rec = null;
                // With no record, personality-based stutters and fillers are skipped, and the
                // Miami check stays false.
                try { rec = OtbCore.GetOrCreateRecord(ped); } catch { }

                bool isV3 = !string.IsNullOrEmpty(model)
                    && model.IndexOf("v3", StringComparison.OrdinalIgnoreCase) >= 0;

                bool isMiami = false;
                try
                {
                    if (rec != null && !string.IsNullOrEmpty(rec.AssignedVoiceId))
                        isMiami = OtbVoices.IsMiamiVoice(rec.AssignedVoiceId);
                }
                catch { }

                string text = rawText.Trim();

                // Seed from fingerprint + text so the same line always formats
                // the same way.
                int seed = StableHash((rec != null ? rec.Fingerprint : null) + ":" + text);
                Random r = new Random(seed);

                // Each r.Next call moves the seeded sequence on, so adding, removing or reordering
                // these checks changes what every later step picks for the same line.
                if (rec != null && IsStutterPersonality(rec) && r.Next(0, 100) < StutterChancePct)
                {
                    text = InjectFirstWordStutter(text, r);
                }

                // The Miami opener and the personality filler are mutually exclusive; Miami voices
                // never get a filler when the opener roll succeeds.
                if (isMiami && r.Next(0, 100) < MiamiFillerChancePct)
                {
                    string opener = PickMiamiOpener(r);
                    if (!string.IsNullOrEmpty(opener)) text = opener + ", " + text;
                }
                else if (rec != null && ShouldInjectFiller(rec) && r.Next(0, 100) < FillerChancePct)
                {
                    string filler = PickFiller(rec, r);
                    if (!string.IsNullOrEmpty(filler)) text = filler + ", " + text;
                }

                // This runs after the opener, so the ", " added by an opener or filler, or a
                // stutter's em-dash, gives the interjection a place to go.
                if (isMiami && r.Next(0, 100) < MiamiInterjectionChancePct)
                {
                    text = InjectMiamiInterjection(text, r);
                }

                if (isV3)
                {
                    // Expressions are converted before the mood tag is added, so the tag itself is
                    // never rewritten.
                    text = ConvertExpressionsToTags(text);
                    if (ped != null && r.Next(0, 100) < MoodTagChancePct)
                    {
                        string tag = PickMoodTag(ped, r);
                        if (!string.IsNullOrEmpty(tag)) text = tag + " " + text;
                    }
                }
                else
                {
                    // Non-v3 output has every bracketed span removed, including square brackets in
                    // the dialogue itself.
                    text = StripAudioTags(text);
                }

                // Pauses are added last so the em-dashes added by the stutter and the opener's ",
                // " are both in place when the pauses are inserted.
                text = AddNaturalPauses(text);
                return text;
            }
            catch
            {
                // Any failure returns the untrimmed original text, with none of the formatting.
                return rawText;
            }
        }

        // ---------------------------------------------------------------
        // Internal helpers

        private static bool IsStutterPersonality(OtbCore.NpcRecord rec)
        {
            if (rec == null) return false;
            string v = rec.PersonalityVerbosity ?? "";
            string t = rec.PersonalityTalkativeness ?? "";
            return v.IndexOf("stutter", StringComparison.OrdinalIgnoreCase) >= 0
                || v.IndexOf("broken", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("stutter", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("interrupts", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ShouldInjectFiller(OtbCore.NpcRecord rec)
        {
            if (rec == null) return false;
            string t = rec.PersonalityTalkativeness ?? "";
            string v = rec.PersonalityVerbosity ?? "";
            string e = rec.PersonalityEnergy ?? "";
            return t.IndexOf("rambling", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("interrupts", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("stutter", StringComparison.OrdinalIgnoreCase) >= 0
                || v.IndexOf("'like'", StringComparison.OrdinalIgnoreCase) >= 0
                || v.IndexOf("nervously", StringComparison.OrdinalIgnoreCase) >= 0
                || e.IndexOf("tweaked", StringComparison.OrdinalIgnoreCase) >= 0
                || e.IndexOf("hyped", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Duplicate the first one or two characters of the first word with
        /// an em-dash between them. "Yo" -&gt; "Y— Yo", "Listen" -&gt;
        /// "Li— Listen". Keeps the rest of the sentence punctuation-shape
        /// intact.
        /// </summary>
        private static string InjectFirstWordStutter(string text, Random r)
        {
            try
            {
                int firstSpace = text.IndexOf(' ');
                string firstWord = firstSpace < 0 ? text : text.Substring(0, firstSpace);
                string rest = firstSpace < 0 ? "" : text.Substring(firstSpace);
                if (firstWord.Length == 0) return text;
                if (firstWord.Length == 1)
                {
                    return firstWord + "— " + firstWord + rest;
                }
                // The stub is at most two characters and always shorter than the word: "Hi" gives
                // "H— Hi", "Listen" gives "Li— Listen".
                int halfLen = Math.Min(2, firstWord.Length - 1);
                string stub = firstWord.Substring(0, halfLen);
                return stub + "— " + firstWord + rest;
            }
            catch { return text; }
        }

        /// <summary>
        /// Cholo / streetlingo opener. Applied to Miami-voiced peds.
        /// </summary>
        private static string PickMiamiOpener(Random r)
        {
            try { return MiamiOpeners[r.Next(0, MiamiOpeners.Length)]; }
            catch { return ""; }
        }

        /// <summary>
        /// Drop a Miami streetlingo term ("bro", "papi", "fam", "dawg",
        /// "twin") into the middle of the sentence at the first comma.
        /// </summary>
        private static string InjectMiamiInterjection(string text, Random r)
        {
            try
            {
                string tag = MiamiInterjections[r.Next(0, MiamiInterjections.Length)];
                int commaIdx = -1;
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    // An em-dash counts as the insertion point too, so a stuttered line gets the
                    // term right after the stutter stub.
                    if (ch == ',' || ch == '—') { commaIdx = i; break; }
                }
                // Without a comma or em-dash the line is left alone, so the roll above is used up
                // with no change.
                if (commaIdx < 0) return text; // no mid-point
                string prefix = text.Substring(0, commaIdx + 1);
                string suffix = text.Substring(commaIdx + 1);
                // "Yo, what up" becomes "Yo, bro, what up".
                return prefix + " " + tag + "," + suffix;
            }
            catch { return text; }
        }

        private static string PickFiller(OtbCore.NpcRecord rec, Random r)
        {
            // The checks run in order, so a verbosity naming both 'like' and nervous gets valley
            // fillers.
            string v = rec.PersonalityVerbosity ?? "";
            string e = rec.PersonalityEnergy ?? "";
            // Pick a filler that fits the ped's voice.
            if (v.IndexOf("'like'", StringComparison.OrdinalIgnoreCase) >= 0
                || v.IndexOf("valley", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string[] valleyFillers = new string[] { "Like", "Like, um", "I mean, like", "It's like" };
                return valleyFillers[r.Next(0, valleyFillers.Length)];
            }
            if (v.IndexOf("nervous", StringComparison.OrdinalIgnoreCase) >= 0
                || v.IndexOf("anxious", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string[] nervousFillers = new string[] { "Uh", "Um", "Uhh", "I mean", "Well" };
                return nervousFillers[r.Next(0, nervousFillers.Length)];
            }
            if (e.IndexOf("tweaked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string[] tweakedFillers = new string[] { "Yo", "Aye", "Listen", "Check it" };
                return tweakedFillers[r.Next(0, tweakedFillers.Length)];
            }
            string[] generic = new string[] { "Uh", "Um", "Well", "I mean", "Look", "Hmm", "Yeah" };
            return generic[r.Next(0, generic.Length)];
        }

        private static string ConvertExpressionsToTags(string text)
        {
            try
            {
                // \b anchors whole words only, so "haha" inside a longer word such as "hahaha"
                // still matches through haha+, but "shehe" does not.
                text = Regex.Replace(text, @"\b(haha+|hehe+|lol|lmao)\b", "[laughs]", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\b(ugh+|sigh|hmph)\b", "[sighs]", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\b(yawn+)\b", "[yawns]", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\b(hmm+)\b", "[thinking]", RegexOptions.IgnoreCase);
                // The asterisk forms run after the word rules; "*laughs*" is untouched by those
                // because "laughs" is not in their lists.
                text = Regex.Replace(text, @"\*laughs\*", "[laughs]", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\*sighs\*", "[sighs]", RegexOptions.IgnoreCase);
            }
            catch { }
            return text;
        }

        private static string PickMoodTag(Ped ped, Random r)
        {
            try
            {
                OtbCore.Mood m = OtbCore.GetMood(ped);
                if (m == null) return "";
                // Thresholds are checked in priority order, anger, then fear, then intoxication,
                // so a ped high on several axes gets the first that matches; the 40-level checks
                // pass only half the time.
                if (m.Anger >= 70) return "[angrily]";
                if (m.Anger >= 40 && r.Next(0, 2) == 0) return "[irritated]";
                if (m.Fear >= 70) return "[whispers]";
                if (m.Fear >= 40 && r.Next(0, 2) == 0) return "[nervously]";
                if (m.Intox >= 70) return "[slurred]";
                if (m.Intox >= 40 && r.Next(0, 2) == 0) return "[slowly]";
                if (m.Arousal >= 60 && r.Next(0, 2) == 0) return "[flirty]";
                // Trust is the weakest cue, taken one time in three.
                if (m.Trust >= 60 && r.Next(0, 3) == 0) return "[warmly]";
            }
            catch { }
            return "";
        }

        private static string StripAudioTags(string text)
        {
            try { return Regex.Replace(text, @"\[[^\]]+\]", ""); }
            catch { return text; }
        }

        /// <summary>
        /// Replaces ellipses and dashes with &lt;break time="..."/&gt; pause
        /// tags (0.4s for ellipses, 0.25s for em-dashes, 0.18s for spaced
        /// hyphens) and collapses double spaces.
        /// </summary>
        private static string AddNaturalPauses(string text)
        {
            try
            {
                // The three-dot form is replaced first; each pause is padded with spaces, and the
                // loop below collapses the doubles.
                text = text.Replace("...", " <break time=\"0.4s\" /> ");
                text = text.Replace("…", " <break time=\"0.4s\" /> ");
                text = text.Replace("—", " <break time=\"0.25s\" /> ");
                // Only hyphens with spaces on both sides become pauses, so hyphenated words stay
                // intact.
                text = text.Replace(" - ", " <break time=\"0.18s\" /> ");
                while (text.Contains("  ")) text = text.Replace("  ", " ");
            }
            catch { }
            return text;
        }

        private static int StableHash(string s)
        {
            // Null or empty input hashes to 0; in practice the ":" separator means Format never
            // passes an empty string.
            if (string.IsNullOrEmpty(s)) return 0;
            unchecked
            {
                int h = 23;
                // unchecked lets the multiply overflow and wrap, which keeps the hash the same
                // across runs, unlike string.GetHashCode on some runtimes.
                foreach (char c in s) h = h * 31 + c;
                return h;
            }
        }
    }
}
