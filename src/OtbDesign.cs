/*
 * Holds shared colors, sizes and animation timings as static members, so all code in the assembly
 * reads the same values; nothing here changes state or needs calls in a set order.
 */
using System.Drawing;

namespace RaldaLia
{
    /// <summary>
    /// On The Block design tokens.
    /// </summary>
    internal static class OtbDesign
    {
        /// <summary>
        /// Each FromArgb call takes alpha first, then red, green and blue, each 0 to 255; Color is
        /// not a compile-time constant, so these are static readonly rather than const.
        /// </summary>
        public static readonly Color Obsidian = Color.FromArgb(255, 8, 9, 13);
        public static readonly Color ObsidianElevated = Color.FromArgb(255, 17, 19, 26);
        /// <summary>
        /// Alpha 245 leaves this surface slightly see-through, unlike the opaque 255 entries.
        /// </summary>
        public static readonly Color ObsidianFloating = Color.FromArgb(245, 27, 30, 41);
        public static readonly Color ObsidianBorder = Color.FromArgb(255, 42, 46, 61);

        public static readonly Color Magenta = Color.FromArgb(255, 224, 64, 200);
        public static readonly Color MagentaDim = Color.FromArgb(255, 148, 54, 255);
        /// <summary>
        /// Alpha 56 makes this a faint wash of Magenta's own red, green and blue.
        /// </summary>
        public static readonly Color MagentaGlow = Color.FromArgb(56, 224, 64, 200);

        public static readonly Color Gold = Color.FromArgb(255, 242, 201, 76);
        public static readonly Color GoldDim = Color.FromArgb(255, 184, 144, 30);

        public static readonly Color WhiteHot = Color.FromArgb(255, 255, 56, 88);
        public static readonly Color WhiteHotDim = Color.FromArgb(255, 184, 35, 58);

        public static readonly Color Success = Color.FromArgb(255, 43, 209, 128);
        public static readonly Color Warning = Color.FromArgb(255, 245, 166, 35);
        public static readonly Color Info = Color.FromArgb(255, 77, 184, 255);

        /// <summary>
        /// Alpha 50 keeps this tint mostly transparent.
        /// </summary>
        public static readonly Color PoliceTint = Color.FromArgb(50, 27, 62, 140);

        public static readonly Color TextPrimary = Color.FromArgb(255, 242, 244, 248);
        public static readonly Color TextMuted = Color.FromArgb(255, 138, 143, 163);
        public static readonly Color TextDim = Color.FromArgb(255, 92, 97, 115);
        /// <summary>
        /// Same channels as Obsidian, giving dark text on bright accent fills.
        /// </summary>
        public static readonly Color TextOnAccent = Color.FromArgb(255, 8, 9, 13);

        public const int ToastWidth = 360;
        public const int ToastGap = 8;

        /// <summary>
        /// The durations are 1, 2, 3 and 5 times 120 ms.
        /// </summary>
        public const int DurationFastMs = 120;
        public const int DurationBaseMs = 240;
        public const int DurationMidMs = 360;
        public const int DurationSlowMs = 600;
    }
}
