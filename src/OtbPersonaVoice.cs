using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace RaldaLia
{
    /// <summary>
    /// Remembers how each feed account writes. Every post is recorded with RecordTweet(handle,
    /// text); BuildVoiceCard(handle) turns the account's recent posts into a short "voice card"
    /// for the LLM prompt, so the same account keeps the same voice across replies. Saved inside
    /// the &lt;OtbCore&gt; section as &lt;PersonaVoice&gt; (ToXml / FromXml).
    /// </summary>
    internal static class OtbPersonaVoice
    {
        public static bool Enabled = true;

        private const int MAX_POSTS_PER_HANDLE = 8;
        private const int MAX_HANDLES = 300;
        private const int MAX_POST_CHARS = 280;

        private sealed class Voice
        {
            public readonly List<string> Posts = new List<string>();
            public long LastSeq;
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Voice> _byHandle = new Dictionary<string, Voice>(StringComparer.OrdinalIgnoreCase);
        private static long _seq;

        public static void RecordTweet(string handle, string text)
        {
            if (!Enabled) return;
            if (string.IsNullOrWhiteSpace(handle) || string.IsNullOrWhiteSpace(text)) return;
            string h = handle.Trim();
            // Control characters cannot be written to the XML save, so they become spaces.
            string t = new string(text.Select(c => c < ' ' ? ' ' : c).ToArray()).Trim();
            if (t.Length > MAX_POST_CHARS) t = t.Substring(0, MAX_POST_CHARS);
            lock (_lock)
            {
                Voice v;
                if (!_byHandle.TryGetValue(h, out v))
                {
                    // The account not heard from for the longest is dropped to make room.
                    if (_byHandle.Count >= MAX_HANDLES)
                    {
                        string oldest = _byHandle.OrderBy(kv => kv.Value.LastSeq).First().Key;
                        _byHandle.Remove(oldest);
                    }
                    v = new Voice();
                    _byHandle[h] = v;
                }
                v.Posts.Add(t);
                if (v.Posts.Count > MAX_POSTS_PER_HANDLE) v.Posts.RemoveAt(0);
                v.LastSeq = ++_seq;
            }
        }

        /// <summary>
        /// Voice card for the handle: post length, casing, punctuation and emoji habits, repeated
        /// words and the latest posts as examples. "" for an account with no recorded posts.
        /// </summary>
        public static string BuildVoiceCard(string handle)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(handle)) return "";
            List<string> posts;
            lock (_lock)
            {
                Voice v;
                if (!_byHandle.TryGetValue(handle.Trim(), out v) || v.Posts.Count == 0) return "";
                posts = new List<string>(v.Posts);
            }

            int words = 0, letters = 0, lower = 0, exclaims = 0, emojiPosts = 0, hashtagPosts = 0;
            var wordCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string p in posts)
            {
                bool emoji = false;
                foreach (char c in p)
                {
                    if (char.IsLetter(c)) { letters++; if (char.IsLower(c)) lower++; }
                    if (c == '!') exclaims++;
                    if (char.IsSurrogate(c)) emoji = true;
                }
                if (emoji) emojiPosts++;
                if (p.IndexOf('#') >= 0) hashtagPosts++;
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string raw in p.Split(new[] { ' ', '\t', '\n', '\r', ',', '.', '!', '?', '"', ':', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    words++;
                    string w = raw.ToLowerInvariant().Trim('\'', '(', ')', '*');
                    // Words of three letters or more, counted once per post, so a phrase the
                    // account keeps coming back to stands out.
                    if (w.Length < 3 || w.StartsWith("@") || w.StartsWith("http")) continue;
                    if (seen.Add(w)) { int n; wordCounts.TryGetValue(w, out n); wordCounts[w] = n + 1; }
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("VOICE CARD for " + handle.Trim() + " (stay consistent with how this account already posts):");
            sb.AppendLine("- Length: about " + Math.Max(1, words / posts.Count) + " words a post.");
            string casing = letters == 0 ? "mixed" : lower * 100 / letters >= 90 ? "all lowercase" : lower * 100 / letters <= 40 ? "lots of CAPS" : "normal casing";
            sb.AppendLine("- Casing: " + casing + (exclaims > posts.Count ? ", heavy on exclamation marks" : "") + ".");
            if (emojiPosts > 0 || hashtagPosts > 0)
                sb.AppendLine("- Uses " + (emojiPosts > 0 ? "emoji in " + emojiPosts + " of " + posts.Count + " posts" : "")
                    + (emojiPosts > 0 && hashtagPosts > 0 ? " and " : "")
                    + (hashtagPosts > 0 ? "hashtags in " + hashtagPosts + " of " + posts.Count + " posts" : "") + ".");
            var repeated = wordCounts.Where(kv => kv.Value >= 2).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(6).Select(kv => kv.Key).ToList();
            if (repeated.Count > 0)
                sb.AppendLine("- Keeps saying: " + string.Join(", ", repeated) + ".");
            sb.AppendLine("- Recent posts:");
            for (int i = posts.Count - 1, shown = 0; i >= 0 && shown < 3; i--, shown++)
                sb.AppendLine("    \"" + posts[i] + "\"");
            return sb.ToString();
        }

        public static void Reset()
        {
            lock (_lock)
            {
                _byHandle.Clear();
                _seq = 0;
            }
        }

        public static XElement ToXml()
        {
            var root = new XElement("PersonaVoice");
            lock (_lock)
            {
                foreach (var kv in _byHandle.OrderBy(kv => kv.Value.LastSeq))
                {
                    var h = new XElement("H", new XAttribute("h", kv.Key));
                    foreach (string p in kv.Value.Posts) h.Add(new XElement("T", p));
                    root.Add(h);
                }
            }
            return root;
        }

        /// <summary>Replaces the store with the saved accounts; their order is kept as recency.</summary>
        public static void FromXml(XElement e)
        {
            lock (_lock)
            {
                _byHandle.Clear();
                _seq = 0;
                if (e == null) return;
                foreach (var h in e.Elements("H"))
                {
                    string handle = (string)h.Attribute("h");
                    if (string.IsNullOrWhiteSpace(handle)) continue;
                    var v = new Voice();
                    foreach (var t in h.Elements("T"))
                    {
                        string p = (string)t;
                        if (!string.IsNullOrWhiteSpace(p)) v.Posts.Add(p);
                    }
                    while (v.Posts.Count > MAX_POSTS_PER_HANDLE) v.Posts.RemoveAt(0);
                    if (v.Posts.Count == 0) continue;
                    v.LastSeq = ++_seq;
                    _byHandle[handle] = v;
                }
            }
        }
    }
}
