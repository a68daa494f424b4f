/*
 * Holds the shared static state for the phone app partial class. It contains the on/off flag, the
 * current AppState, and per-screen scroll offsets and selection indices. It also has per-key
 * boolean flags, timing counters kept in game-time and millisecond values, and message threads and
 * headshot jobs keyed by fingerprint. The rest is several colour palettes, pools of canned
 * incoming text lines, and the small data types for texts, contacts, roster entries and web-facing
 * thread views. TextMessage is the only type here that converts itself to and from XML.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    internal static partial class OtbPhoneApp
    {
        /// <summary>
        /// Public and writable from outside the class. It starts as true, so the app is enabled
        /// unless another part of the program clears it.
        /// </summary>
        public static bool Enabled = true;
        private static int feedScrollOffset = 0;   // first visible row in Feed
        private static int feedSelectedIdx = 0;
        private static int twitterScrollOffset = 0; // first visible feed post
        private static int homeSelectedIdx = 0;
        /// <summary>
        /// Per-key flags, one per key name, all starting false. Each holds one bool of the previous
        /// frame's key state, so any code comparing against it must update it every frame it reads
        /// it.
        /// </summary>
        private static bool leftKeyHeldLastFrame = false;
        private static bool rightKeyHeldLastFrame = false;
        private static int twitterSelectedIdx = 0; // selected feed post

        private static bool rKeyHeldLastFrame = false;

        private static bool lKeyHeldLastFrame = false;
        
        private static bool yKeyHeldLastFrame = false;
        
        private static bool fKeyHeldLastFrame = false;
        private static bool mKeyHeldLastFrame = false;
        private static bool qKeyHeldLastFrame = false;
        private static bool nKeyHeldLastFrame = false;
        private static int notifScrollOffset = 0;  // first visible notification row

        private static int dmListSelectedIdx = 0;
        private static string activeDmHandle = "";
        private static int dmChatScrollOffset = 0;
        private static bool wKeyHeldLastFrame = false;
        private static bool aKeyHeldLastFrame = false;
        private static bool sKeyHeldLastFrame = false;
        private static bool dKeyHeldLastFrame = false;
        
        /// <summary>
        /// The four number-key flags follow the same one-bool-per-key pattern as the letter and
        /// arrow flags around them.
        /// </summary>
        private static bool num1KeyHeldLastFrame = false;
        private static bool num2KeyHeldLastFrame = false;
        private static bool num3KeyHeldLastFrame = false;
        private static bool num4KeyHeldLastFrame = false;

        /// <summary>
        /// Starts as AppState.Closed, which is also the enum's zero value. A default-initialised
        /// AppState therefore reads as Closed too.
        /// </summary>
        private static AppState state = AppState.Closed;
        private static int rosterScrollOffset = 0;
        private static int selectedIdx = 0;

        /// <summary>
        /// Public so the binding can be reassigned at runtime. The default is the Right arrow key
        /// from System.Windows.Forms.Keys.
        /// </summary>
        public static Keys ToggleKey = Keys.Right;   // phone open/close
        public static bool UseWebOverlayForPhone = false;

        private static bool toggleKeyHeldLastFrame = false;
        private static bool upKeyHeldLastFrame = false;
        private static bool downKeyHeldLastFrame = false;
        private static bool enterKeyHeldLastFrame = false;
        private static bool escKeyHeldLastFrame = false;
        private static bool tKeyHeldLastFrame = false;
        private static bool tabKeyHeldLastFrame = false;
        private static bool gKeyHeldLastFrame = false;
        private static bool hKeyHeldLastFrame = false;
        private static bool vKeyHeldLastFrame = false;

        /// <summary>
        /// Paired with dictationStartedAtGameTime, which stores the game time at which the
        /// dictating flag was raised.
        /// </summary>
        private static bool dictating = false;
        private static int dictationStartedAtGameTime = 0;

        /// <summary>
        /// Selects which entry of threadsByFingerprint the chat screen works with. chatScrollOffset
        /// is an index into that thread's rows.
        /// </summary>
        private static string activeChatFingerprint = "";
        private static int chatScrollOffset = 0;

        /// <summary>
        /// Declared volatile, so a write from one thread is visible to reads on another without
        /// being held in a cached copy. It does not make a check-then-set on it atomic.
        /// </summary>
        private static volatile bool textRequestInFlight = false;
        private static int textRequestStartedAtGameTime = 0;

        /// <summary>
        /// Keys use OrdinalIgnoreCase, so fingerprints differing only in letter case share one
        /// list. For example, "AbC1" and "abc1" resolve to the same thread.
        /// </summary>
        private static readonly Dictionary<string, List<TextMessage>> threadsByFingerprint =
            new Dictionary<string, List<TextMessage>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same case-insensitive key rule as threadsByFingerprint, so at most one
        /// HeadshotJob exists per fingerprint regardless of casing.
        /// </summary>
        private static readonly Dictionary<string, HeadshotJob> activeHeadshotJobs =
            new Dictionary<string, HeadshotJob>(StringComparer.OrdinalIgnoreCase);
        private static int lastHeadshotPumpAtMs = 0;

        private static bool loggedHeadshotGenerationDisabled = false;

        /// <summary>
        /// A fixed point at the world origin's X and Y with Z set to -500.
        /// </summary>
        private static readonly Vector3 HEADSHOT_HIDE_POS = new Vector3(0f, 0f, -500f);

        /// <summary>
        /// These three ints are timestamps held as plain ints. cachedGameTime keeps a game-time
        /// value in a field so it can be read without a fresh query.
        /// </summary>
        private static int lastInboundCheckAtMs = 0;
        private static int lastInboundFiredAtMs = 0;
        private static int cachedGameTime = 0;

        /// <summary>
        /// Alpha 0xEB is 235 of 255, which is about 0.92. The other panel and bubble colours with
        /// alpha below 0xFF are likewise partly transparent.
        /// </summary>
        private static readonly Color BgPanel = Color.FromArgb(0xEB, 0x0E, 0x10, 0x15);   // rgba(14,16,21,0.92)
        private static readonly Color BgRaised = Color.FromArgb(0xFF, 0x1A, 0x1D, 0x24);
        private static readonly Color BgInput = Color.FromArgb(0xFF, 0x25, 0x29, 0x32);
        private static readonly Color AccentTeal = Color.FromArgb(0xFF, 0x00, 0xC8, 0x96);
        /// <summary>
        /// Same RGB as AccentTeal with alpha 0xBE (190 of 255), about 75% opacity. AccentGoldDim
        /// does the same for AccentGold at 0xB4 (180).
        /// </summary>
        private static readonly Color AccentTealDim = Color.FromArgb(0xBE, 0x00, 0xC8, 0x96);
        private static readonly Color AccentGold = Color.FromArgb(0xFF, 0xD4, 0xA8, 0x57);
        private static readonly Color AccentGoldDim = Color.FromArgb(0xB4, 0xD4, 0xA8, 0x57);
        private static readonly Color Divider = Color.FromArgb(0xFF, 0x25, 0x28, 0x30);
        private static readonly Color TextPrimary = Color.FromArgb(0xFF, 0xF4, 0xF4, 0xF7);
        private static readonly Color TextSecondary = Color.FromArgb(0xF0, 0x90, 0x99, 0xA8);
        private static readonly Color TextMuted = Color.FromArgb(0xDC, 0x5A, 0x62, 0x70);
        private static readonly Color BubbleMe = Color.FromArgb(0xF5, 0x0F, 0x4D, 0x3C);
        private static readonly Color BubbleHer = Color.FromArgb(0xF5, 0x1F, 0x23, 0x29);

        /// <summary>
        /// Aliases that copy earlier colours. Static field initialisers run in textual order within
        /// this file, so these must stay below BgPanel, BgRaised, Divider and AccentTeal. Placed
        /// above them, they would capture the default, empty Color.
        /// </summary>
        private static readonly Color BgDark = BgPanel;
        private static readonly Color HeaderGreen = BgRaised;
        private static readonly Color HeaderGreenDark = Divider;
        private static readonly Color AccentGreen = AccentTeal;
        /// <summary>
        /// Same teal as AccentTeal at alpha 0xB4. The two stripe colours reuse BgRaised's RGB at
        /// alpha 0x28 (40) and 0x14 (20), giving two faint alternating shades.
        /// </summary>
        private static readonly Color RowSelected = Color.FromArgb(0xB4, 0x00, 0xC8, 0x96);
        private static readonly Color RowStripeA = Color.FromArgb(0x28, 0x1A, 0x1D, 0x24);
        private static readonly Color RowStripeB = Color.FromArgb(0x14, 0x1A, 0x1D, 0x24);
        private static readonly Color FooterBar = Color.FromArgb(0xFF, 0x12, 0x15, 0x1B);

        private static string _phoneSpriteDir = null;

        /// <summary>
        /// A separate fully opaque palette. Several entries, such as V4_Teal, V4_Out, V4_Red,
        /// V4_Gold, V4_Purple and V4_Blue, hold the same ARGB values as their V3_ and CD_
        /// counterparts.
        /// </summary>
        private static readonly Color V4_Bg     = Color.FromArgb(0xFF, 0x08, 0x0B, 0x12);
        private static readonly Color V4_BgRow  = Color.FromArgb(0xFF, 0x0C, 0x10, 0x18);
        private static readonly Color V4_Card   = Color.FromArgb(0xFF, 0x16, 0x1C, 0x28);
        private static readonly Color V4_Sel    = Color.FromArgb(0xFF, 0x00, 0xB4, 0x82);
        private static readonly Color V4_Teal   = Color.FromArgb(0xFF, 0x1F, 0xE0, 0xA8);
        private static readonly Color V4_Out    = Color.FromArgb(0xFF, 0x12, 0x6B, 0x4E);
        private static readonly Color V4_Red    = Color.FromArgb(0xFF, 0xFF, 0x4A, 0x5C);
        private static readonly Color V4_Gold   = Color.FromArgb(0xFF, 0xE0, 0xB9, 0x5C);
        private static readonly Color V4_Purple = Color.FromArgb(0xFF, 0xBC, 0x78, 0xFF);
        private static readonly Color V4_Blue   = Color.FromArgb(0xFF, 0x6D, 0xBD, 0xFF);
        private static readonly Color V4_Fg     = Color.FromArgb(0xFF, 0xF5, 0xF7, 0xFC);
        private static readonly Color V4_Fg2    = Color.FromArgb(0xFF, 0xA5, 0xAF, 0xC3);
        private static readonly Color V4_Fg3    = Color.FromArgb(0xFF, 0x69, 0x73, 0x87);
        private static readonly Color V4_Hair   = Color.FromArgb(0xFF, 0x20, 0x26, 0x34);

        /// <summary>
        /// V3_TealDim is the only colour in this group with reduced alpha, 0x24 (36 of 255), over
        /// V3_Teal's RGB.
        /// </summary>
        private static readonly Color V3_Bg        = Color.FromArgb(0xFF, 0x0A, 0x0D, 0x14);
        private static readonly Color V3_Panel     = Color.FromArgb(0xFF, 0x14, 0x19, 0x26);
        private static readonly Color V3_Panel2    = Color.FromArgb(0xFF, 0x1B, 0x21, 0x30);
        private static readonly Color V3_Panel3    = Color.FromArgb(0xFF, 0x23, 0x2A, 0x3C);
        private static readonly Color V3_Hairline  = Color.FromArgb(0xFF, 0x1D, 0x24, 0x33);
        private static readonly Color V3_HairlineHard = Color.FromArgb(0xFF, 0x2A, 0x32, 0x4A);
        private static readonly Color V3_Teal      = Color.FromArgb(0xFF, 0x1F, 0xE0, 0xA8);
        private static readonly Color V3_TealDeep  = Color.FromArgb(0xFF, 0x00, 0xA8, 0x7B);
        private static readonly Color V3_TealDim   = Color.FromArgb(0x24, 0x1F, 0xE0, 0xA8);
        private static readonly Color V3_Out       = Color.FromArgb(0xFF, 0x12, 0x6B, 0x4E);
        private static readonly Color V3_OutText   = Color.FromArgb(0xFF, 0xEB, 0xF7, 0xF0);
        private static readonly Color V3_Verified  = Color.FromArgb(0xFF, 0x6D, 0xBD, 0xFF);
        private static readonly Color V3_Gold      = Color.FromArgb(0xFF, 0xE0, 0xB9, 0x5C);
        private static readonly Color V3_Red       = Color.FromArgb(0xFF, 0xFF, 0x4A, 0x5C);
        private static readonly Color V3_Yellow    = Color.FromArgb(0xFF, 0xFF, 0xD2, 0x4A);
        private static readonly Color V3_Purple    = Color.FromArgb(0xFF, 0xBC, 0x78, 0xFF);
        private static readonly Color V3_Fg        = Color.FromArgb(0xFF, 0xF1, 0xF4, 0xFA);
        private static readonly Color V3_Fg2       = Color.FromArgb(0xFF, 0x8E, 0x97, 0xAC);
        private static readonly Color V3_Fg3       = Color.FromArgb(0xFF, 0x5A, 0x63, 0x79);
        private static readonly Color V3_Fg4       = Color.FromArgb(0xFF, 0x3D, 0x44, 0x56);
        private static readonly Color V3_ReadCheck = Color.FromArgb(0xFF, 0x67, 0xE2, 0xFF);

        /// <summary>
        /// Matches the V3_ palette value for value where names overlap. It adds CD_Bg2, CD_OutDeep
        /// and CD_Blue, which have no V3_ counterpart.
        /// </summary>
        private static readonly Color CD_Bg           = Color.FromArgb(0xFF, 0x0A, 0x0D, 0x14);
        private static readonly Color CD_Bg2          = Color.FromArgb(0xFF, 0x0E, 0x12, 0x1B);
        private static readonly Color CD_Panel        = Color.FromArgb(0xFF, 0x14, 0x19, 0x26);
        private static readonly Color CD_Panel2       = Color.FromArgb(0xFF, 0x1B, 0x21, 0x30);
        private static readonly Color CD_Panel3       = Color.FromArgb(0xFF, 0x23, 0x2A, 0x3C);
        private static readonly Color CD_Hairline     = Color.FromArgb(0xFF, 0x1D, 0x24, 0x33);
        private static readonly Color CD_HairlineHard = Color.FromArgb(0xFF, 0x2A, 0x32, 0x4A);
        private static readonly Color CD_Teal         = Color.FromArgb(0xFF, 0x1F, 0xE0, 0xA8);
        private static readonly Color CD_TealDeep     = Color.FromArgb(0xFF, 0x00, 0xA8, 0x7B);
        private static readonly Color CD_TealDim      = Color.FromArgb(0x24, 0x1F, 0xE0, 0xA8);
        private static readonly Color CD_Out          = Color.FromArgb(0xFF, 0x12, 0x6B, 0x4E);
        private static readonly Color CD_OutDeep      = Color.FromArgb(0xFF, 0x0A, 0x4C, 0x37);
        private static readonly Color CD_Blue         = Color.FromArgb(0xFF, 0x2E, 0x8B, 0xF5);
        private static readonly Color CD_Gold         = Color.FromArgb(0xFF, 0xE0, 0xB9, 0x5C);
        private static readonly Color CD_Verified     = Color.FromArgb(0xFF, 0x6D, 0xBD, 0xFF);
        private static readonly Color CD_Red          = Color.FromArgb(0xFF, 0xFF, 0x4A, 0x5C);
        private static readonly Color CD_Yellow       = Color.FromArgb(0xFF, 0xFF, 0xD2, 0x4A);
        private static readonly Color CD_Purple       = Color.FromArgb(0xFF, 0xBC, 0x78, 0xFF);
        private static readonly Color CD_Fg           = Color.FromArgb(0xFF, 0xF1, 0xF4, 0xFA);
        private static readonly Color CD_Fg2          = Color.FromArgb(0xFF, 0x8E, 0x97, 0xAC);
        private static readonly Color CD_Fg3          = Color.FromArgb(0xFF, 0x5A, 0x63, 0x79);
        private static readonly Color CD_Fg4          = Color.FromArgb(0xFF, 0x3D, 0x44, 0x56);

        /// <summary>
        /// TabActive and TabInactive carry the same ARGB as V3_Teal and V3_Fg3. TabBarBg equals
        /// V4_Bg, and TabBarHairline equals V3_Hairline.
        /// </summary>
        private static readonly Color TabActive   = Color.FromArgb(0xFF, 0x1F, 0xE0, 0xA8);
        private static readonly Color TabInactive = Color.FromArgb(0xFF, 0x5A, 0x63, 0x79);
        private static readonly Color TabBarBg    = Color.FromArgb(0xFF, 0x08, 0x0B, 0x12);
        private static readonly Color TabBarHairline = Color.FromArgb(0xFF, 0x1D, 0x24, 0x33);

        /// <summary>
        /// Six invite lines. Any random pick from this pool must stay within indexes 0 to 5.
        /// </summary>
        private static readonly string[] IncomingGirlfriendInviteLines = new string[]
        {
            "come thru baby, I'm at the spot",
            "come over rn. I been waitin.",
            "my place. tonight. don't make me ask twice.",
            "swing by, I got somethin for you",
            "head to my place. door's open for you.",
            "come thru when you can, I'll be home"
        };

        /// <summary>
        /// Eleven lines. The other pools below hold 5, 7, 4, 4 and 4 entries in declaration order,
        /// so index ranges differ per pool.
        /// </summary>
        private static readonly string[] IncomingGirlfriendLines = new string[]
        {
            "where you at baby?", "i miss u", "u up?", "thinking about you", "call me when you free", "don't forget about me out here", "you better not be with another bitch", "bring food when you come", "why you so quiet today", "answer your phone", "can't wait to see you later"
        };
        private static readonly string[] IncomingRegularInviteLines = new string[]
        {
            "u tryna come thru?", "come over if you up", "swing by, ima be home", "ima be at my spot if u wanna pull up", "link at my place tonight?"
        };
        private static readonly string[] IncomingRegularLines = new string[]
        {
            "haven't heard from u in a min", "u free tonight?", "wyd", "i been thinkin bout you ngl", "you ever gonna hit me up again or", "text me back when you can", "missin you a little"
        };
        private static readonly string[] IncomingBootyInviteLines = new string[]
        {
            "u tryna come thru?", "come keep me company at my spot", "link tonight? my place.", "come over real quick"
        };
        private static readonly string[] IncomingBootyLines = new string[]
        {
            "wyd tonight", "i'm bored", "u up?", "what u doing rn"
        };
        private static readonly string[] IncomingStrangerLines = new string[]
        {
            "hey who is this again", "this still your number?", "random thought... wyd", "hey stranger"
        };

        /// <summary>
        /// One chat line. FromPlayer separates sent from received, and SentAtGameTime is a plain
        /// int timestamp.
        /// </summary>
        public sealed class TextMessage
        {
            public bool FromPlayer;
            public string Text;
            public int SentAtGameTime;

            /// <summary>
            /// Serialises to a compact element. For example, FromPlayer true, SentAtGameTime 12000
            /// and Text "hi" give an m element with p="1", t="12000" and text content hi. A null
            /// Text is written as empty content.
            /// </summary>
            public XElement ToXml()
            {
                return new XElement("m",
                    new XAttribute("p", FromPlayer ? 1 : 0),
                    new XAttribute("t", SentAtGameTime),
                    new XText(Text ?? ""));
            }
            /// <summary>
            /// Rebuilds a message from the element ToXml produces and returns null instead of
            /// throwing on bad input.
            /// </summary>
            public static TextMessage FromXml(XElement el)
            {
                // A null element yields null, so callers loading a list must skip null results.
                if (el == null) return null;
                try
                {
                    // The explicit int cast on a missing "p" attribute throws, and so does a
                    // non-numeric "p" or "t". The catch turns either into a null result. A missing
                    // "t" is allowed and falls back to 0 through the nullable cast.
                    return new TextMessage
                    {
                        FromPlayer = (int)el.Attribute("p") != 0,
                        SentAtGameTime = (int?)el.Attribute("t") ?? 0,
                        Text = el.Value ?? ""
                    };
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// One pending headshot task stored in activeHeadshotJobs. TempPed holds a game Ped
        /// reference alongside the model hash, the handle value and a millisecond start stamp.
        /// </summary>
        private sealed class HeadshotJob
        {
            public string Fingerprint;
            public int ModelHash;
            /// <summary>
            /// Stored as a plain int rather than an enum, so the meaning of each value is fixed
            /// only by the code that reads and writes it.
            /// </summary>
            public int State;
            public Ped TempPed;
            public int HeadshotHandle;
            public int StartedAtMs;
        }

        /// <summary>
        /// A flat summary of one thread for a web-facing view. Times are ages in seconds rather
        /// than game-time stamps.
        /// </summary>
        public sealed class WebThreadInfo
        {
            public string Fingerprint;
            public string Name;
            public string Preview;
            public int Unread;
            public int LastSentAgeSec;
        }

        /// <summary>
        /// One message in the web-facing form, mirroring TextMessage's FromPlayer and Text with an
        /// age in seconds in place of SentAtGameTime.
        /// </summary>
        public sealed class WebMessage
        {
            public string Text;
            public bool FromPlayer;
            public int AgeSec;
        }

        /// <summary>
        /// A texting contact. Interest is an int and Tier a string, and both are read only by code
        /// outside this declaration.
        /// </summary>
        internal sealed class Contact
        {
            public string Fingerprint;
            public string DisplayName;
            public string PhoneNumber;
            public int Interest;
            public string Tier;
            public int LastSeenGameTime;
            public bool IsFemale;
        }

        /// <summary>
        /// A per-person record keyed by Fingerprint, with counters and string tiers. HasPhone
        /// records whether a phone is stored for that person.
        /// </summary>
        internal sealed class RosterEntry
        {
            public string Fingerprint;
            public string DisplayName;
            public bool IsFemale;
            public int EncounterCount;
            public string CharismaTier;
            public string BootyTier;
            public int WentHomeWithCount;
            public bool HasPhone;
            public int LastSeenGameTime;
            public string Zone;
        }

        /// <summary>
        /// Screens have explicit numeric values, so stored or compared numbers stay stable if
        /// members are reordered. Closed is 0, the enum default.
        /// </summary>
        public enum AppState
        {
            Closed = 0,
            Home = 1,
            ContactList = 2,
            ChatView = 3,
            Roster = 4,
            Feed = 5,
            Twitter = 6,
            TwitterOnboarding = 7,
            TwitterDMList = 8,
            TwitterDMChat = 9,
            TwitterNotifications = 10,
        }
    }
}
