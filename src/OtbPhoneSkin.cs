/*
 * Holds two fixed sets of phone copy and accent colors and one selector between them. Every public
 * property reads through Active at call time, so after SetSkin the next read by any consumer
 * returns the other set, with no copies to refresh. SetSkin selects Classic only for "classic"
 * (trimmed, any case); any other input, including null or empty, selects the default.
 */
using System;
using System.Drawing;

namespace RaldaLia
{
    /// <summary>
    /// Two themed phone skins:
    ///
    ///   BLEETER      the default. Feed/DM apps use the Bleeter/Lifeinvader copy,
    ///                a "(B)" feed glyph and amber/blue accents.
    ///   OTB_CLASSIC  the original OTB presentation (Tweet/Retweet copy,
    ///                "News Feed"/"Messages", magenta accents), opted in via
    ///                SetSkin("classic").
    ///
    /// Every consumer reads through the Active def so a skin switch re-themes
    /// consistently.
    /// </summary>
    internal static class OtbPhoneSkin
    {
        /// <summary>
        /// Only two skins exist; Active maps Classic to one def and every other value to the
        /// default.
        /// </summary>
        public enum SkinId { Bleeter, Classic }

        /// <summary>
        /// The default def is used until SetSkin selects Classic.
        /// </summary>
        private static SkinId _active = SkinId.Bleeter;
        public static SkinId Skin { get { return _active; } }
        /// <summary>
        /// Resolved on each read, so no consumer holds a stale def.
        /// </summary>
        private static SkinDef Active { get { return _active == SkinId.Classic ? Classic : Bleeter; } }

        // Bleeter = amber "bleet"; Lifeinvader = blue.
        private static readonly Color BleeterAmber      = Color.FromArgb(0xFF, 245, 184,  56);
        /// <summary>
        /// Same hue as the main accent, about 70% of its RGB values (176/245, 128/184).
        /// </summary>
        private static readonly Color BleeterAmberDim   = Color.FromArgb(0xFF, 176, 128,  28);
        private static readonly Color LifeinvaderBlue   = Color.FromArgb(0xFF,  66, 138, 245);

        /// <summary>
        /// Fields are public and mutable; the two instances below are the only ones created here
        /// and are shared by all readers.
        /// </summary>
        internal sealed class SkinDef
        {
            public string BrandName, FeedName, FeedTagline, FeedNavLabel;
            public string MessagesName, MessagesNavLabel;
            public string PostNoun, PostNounPlural, PostVerb, ComposeLabel;
            public string RepostVerb, ReplyVerb, LikeNoun;
            public string FeedGlyph;
            public Color  FeedAccent, FeedAccentDim, MessagesAccent;
        }

        /// <summary>
        /// Default def: branded copy, a text glyph for the feed, and a separate color for the
        /// messages app.
        /// </summary>
        private static readonly SkinDef Bleeter = new SkinDef()
        {
            BrandName = "Bleeter", FeedName = "Bleeter", FeedTagline = "Bleets from the streets",
            FeedNavLabel = "Bleeter",
            MessagesName = "Lifeinvader", MessagesNavLabel = "Lifeinvader",
            PostNoun = "Bleet", PostNounPlural = "Bleets", PostVerb = "Bleet", ComposeLabel = "Bleet",
            RepostVerb = "Rebleet", ReplyVerb = "Reply", LikeNoun = "Like",
            FeedGlyph = "(B)",
            FeedAccent = BleeterAmber, FeedAccentDim = BleeterAmberDim,
            MessagesAccent = LifeinvaderBlue,
        };

        /// <summary>
        /// FeedGlyph is empty here, so consumers get "" rather than null; the dim accent is the
        /// same magenta at alpha 170 instead of a darker opaque color.
        /// </summary>
        private static readonly SkinDef Classic = new SkinDef()
        {
            // Original OTB brand/copy: Tweet/Retweet terms and the magenta accent.
            BrandName = "OnTheBlock", FeedName = "News Feed", FeedTagline = "Live posts from the streets",
            FeedNavLabel = "Feed",
            MessagesName = "Messages", MessagesNavLabel = "Messages",
            PostNoun = "Tweet", PostNounPlural = "Tweets", PostVerb = "Tweet", ComposeLabel = "Compose",
            RepostVerb = "Retweet", ReplyVerb = "Reply", LikeNoun = "Like",
            FeedGlyph = "",
            FeedAccent = OtbDesign.Magenta,
            FeedAccentDim = Color.FromArgb(170, OtbDesign.Magenta.R, OtbDesign.Magenta.G, OtbDesign.Magenta.B),
            MessagesAccent = OtbDesign.Magenta,
        };

        // ------------------------------------------------------------------
        // Read-through accessors (consumers read these, never hardcode)
        // ------------------------------------------------------------------
        public static string BrandName      { get { return Active.BrandName; } }
        public static string FeedName       { get { return Active.FeedName; } }
        public static string FeedTagline    { get { return Active.FeedTagline; } }
        public static string FeedNavLabel   { get { return Active.FeedNavLabel; } }
        public static string MessagesName   { get { return Active.MessagesName; } }
        public static string MessagesNavLabel {get { return Active.MessagesNavLabel; } }
        public static string PostNoun       { get { return Active.PostNoun; } }
        public static string PostNounPlural { get { return Active.PostNounPlural; } }
        public static string PostVerb       { get { return Active.PostVerb; } }
        public static string ComposeLabel   { get { return Active.ComposeLabel; } }
        public static string RepostVerb     { get { return Active.RepostVerb; } }
        public static string ReplyVerb      { get { return Active.ReplyVerb; } }
        public static string LikeNoun       { get { return Active.LikeNoun; } }
        public static string FeedGlyph      { get { return Active.FeedGlyph; } }
        public static Color  FeedAccent     { get { return Active.FeedAccent; } }
        public static Color  FeedAccentDim  { get { return Active.FeedAccentDim; } }
        public static Color  MessagesAccent { get { return Active.MessagesAccent; } }
        /// <summary>
        /// Lower-cases the active noun, e.g. "Tweet" gives "tweet"; "post" is used only if PostNoun
        /// is null.
        /// </summary>
        public static string PostNounLower  { get { return (Active.PostNoun ?? "post").ToLowerInvariant(); } }

        /// <summary>Apply the skin id; anything unrecognised = Bleeter.</summary>
        public static void SetSkin(string raw)
        {
            // " Classic " selects Classic; "bleeter", "", null or any typo select the default, so
            // every call overwrites the previous choice.
            if (!string.IsNullOrWhiteSpace(raw)
                && raw.Trim().Equals("classic", StringComparison.OrdinalIgnoreCase))
            {
                _active = SkinId.Classic; // opt-in only
            }
            else
            {
                _active = SkinId.Bleeter; // default; anything unset/unknown = Bleeter
            }
        }
    }
}
