using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// New-player onboarding: a short sequence of cards that plays the first time a
    /// player loads the mod, then never again (flag file OnTheBlock_OnboardingSeen.flag).
    /// Explains the phone + the core loop.
    /// </summary>
    internal static class OtbOnboarding
    {
        /// <summary>
        /// The flag file's presence is all that matters; its text is never read back.
        /// </summary>
        private const string SeenFileName = "OnTheBlock_OnboardingSeen.flag";
        private const int CardW = 660;
        private const int CardH = 330;

        // ---- The cards. E advances, Q skips the rest. ----
        // Windowed Title + Lines + Footer cards; the last card's advance dismisses.
        private sealed class Card { public string Title; public string[] Lines; public string Footer; }
        private static readonly Card[] Cards = new[]
        {
            new Card { Title = "WELCOME TO ONTHEBLOCK", Lines = new[] {
                "Los Santos runs on reputation now. Peds remember you,",
                "gangs hold grudges, police keep paperwork on you, and",
                "your phone sits at the center of all of it.",
                "",
                "Three quick cards, then the city is yours." },
                Footer = "the block is watching" },
            new Card { Title = "YOUR PHONE AND KEYS", Lines = new[] {
                "LEFT ARROW opens your phone: feed, DMs, contacts, rep.",
                "Live AI conversations with NPCs unlock with Supporter.",
                "F9 opens Money Owed: warrants, fines, cases, bills.",
                "T posts to your feed. E interacts when prompted." },
                Footer = "everything else is taught when it happens" },
            new Card { Title = "THE COME UP", Lines = new[] {
                "Call Hector to get product moving, then start dealing.",
                "Heat is real: witnesses describe your car, plates get",
                "scanned, and an arrest impounds your ride at Mission Row.",
                "Make money, make a name, watch your back." },
                Footer = "good luck out there" },
        };
        /// <summary>
        /// -1 means not shown yet. Values 0..Cards.Length-1 are the visible card. Cards.Length or
        /// more means done or skipped.
        /// </summary>
        private static int _stage = -1;          // -1 = waiting to show first card
        private static bool _checkedDisk;
        private static bool _seenBefore;         // flag said already-onboarded (never shows)
        private static int _eligibleAtMs;        // first-tick-based delay before card 1
        /// <summary>
        /// Reset on every card change, so both the fade-in and the key grace restart per card.
        /// </summary>
        private static int _shownAtMs;           // when the current card appeared (input grace)

        // One-time setup hints pass: first due 15s after the player is up, pushed back
        // 5s at a time while an onboarding card is on screen, then marked done.
        private static bool _hintsDone;
        private static int _hintsAtMs;

        public static void OnTick()
        {
            try
            {
                int now = Environment.TickCount;
                Ped p = null;
                try { p = Game.Player?.Character; } catch { }
                if (p == null || !p.Exists()) return;
                // Runs before the completion check so the hints pass still advances after
                // onboarding is finished or was already seen.
                TickSetupHints(now);
                if (_stage >= Cards.Length) return; // onboarding complete / skipped
                if (!_checkedDisk)
                {
                    _checkedDisk = true;
                    // Disk is checked once per session. An I/O error counts as not seen, so the
                    // cards would show again.
                    try { _seenBefore = File.Exists(LSL.DataFile(SeenFileName)); } catch { _seenBefore = false; }
                    // The first card waits 6s after the first tick with a live player.
                    _eligibleAtMs = now + 6000 /* mod settle */;
                }
                // Jumping straight to the done stage means later ticks return early without
                // touching disk again.
                if (_seenBefore) { _stage = Cards.Length; return; }
                if (_stage < 0)
                {
                    if (now < _eligibleAtMs) return;
                    _stage = 0;
                    _shownAtMs = now;
                    PlayNavSound();
                }

                DrawCard(Cards[_stage], _stage, now);

                // Disable E and Q as game controls while the card is open and read them
                // through the disabled-control checks: E advances, Q skips.
                try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 51, true); } catch { } // INPUT_CONTEXT (E)
                // The controls are disabled every tick while a card is open, because disabling
                // only lasts for the current frame.
                try { Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 52, true); } catch { } // INPUT_CONTEXT_SECONDARY (Q)
                // Input-arrival grace: ignore keys for a beat after a card shows so a held
                // key left over from whatever the player was doing can't insta-skip it.
                if (now - _shownAtMs < 350) return;
                bool back = false, accept = false;
                try { back = Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 51); } catch { } // INPUT_CONTEXT (E)
                try { accept = Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 52); } catch { } // INPUT_CONTEXT_SECONDARY (Q)
                // Q is checked before E, so pressing both in the same frame skips the rest.
                if (accept) { Finish(); return; }
                if (back)
                {
                    _stage++;
                    _shownAtMs = now;
                    PlayNavSound();
                    // Advancing past the last card finishes, which writes the flag.
                    if (_stage >= Cards.Length) Finish();
                }
            }
            catch { }
        }

        /// <summary>Mark onboarding complete (flag on disk) and drop a quiet "you're set" prompt.</summary>
        private static void Finish()
        {
            _stage = Cards.Length;
            // If this write fails, the cards show again on the next load.
            try { File.WriteAllText(LSL.DataFile(SeenFileName), "seen " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")); } catch { }
            try { OtbToast.Show(OtbToast.Severity.System, "You're set", "press LEFT ARROW any time to open your phone.", "tap", 5200); } catch { }
            try { OtbCrashTrail.Log("Onboarding.done", ""); } catch { }
        }

        // One-time setup hints (see OnTick). Independent of the onboarding flag, so
        // players who already onboarded go through it once too.
        private static void TickSetupHints(int now)
        {
            try
            {
                if (_hintsDone) return;
                if (_hintsAtMs == 0)
                {
                    // The first tick only schedules the hint 15s ahead. A TickCount that lands
                    // exactly on 0 would schedule it again.
                    _hintsAtMs = now + 15000;
                    return;
                }
                if (now < _hintsAtMs) return;
                // While a card is visible the hint is pushed back 5s at a time, so it never
                // overlaps the onboarding.
                if (_stage >= 0 && _stage < Cards.Length)
                {
                    _hintsAtMs = now + 5000;
                    return;
                }
                _hintsDone = true;
            }
            catch { }
        }

        // ---- windowed onboarding cards ---------------------------------
        private static void DrawCard(Card card, int index, int now)
        {
            try
            {
                if (card == null) return;
                int age = Math.Max(0, now - _shownAtMs);
                // Fades in over 240ms: at age 120 fade is 0.5, and from 240 on it is 1.
                float fade = Math.Min(1f, age / 240f);
                DrawRect(0, 0, 1920, 1080, WithAlpha(System.Drawing.Color.Black, fade * 0.38f));
                // x=630 centers the 660px card on a 1920 width ((1920-660)/2).
                int x = 630, y = 335, w = CardW, h = CardH;
                DrawRect(x + 6, y + 8, w, h, WithAlpha(System.Drawing.Color.Black, fade * 0.46f));
                DrawRect(x, y, w, h, WithAlpha(OtbDesign.ObsidianFloating, fade));
                DrawRect(x, y, 5, h, WithAlpha(OtbDesign.Gold, fade));
                DrawRect(x, y, w, 1, WithAlpha(OtbDesign.ObsidianBorder, fade));
                DrawRect(x, y + h - 1, w, 1, WithAlpha(OtbDesign.ObsidianBorder, fade));
                DrawRect(x + w - 1, y, 1, h, WithAlpha(OtbDesign.ObsidianBorder, fade));
                DrawText(card.Title ?? "", x + 28, y + 20, 0.62f, WithAlpha(OtbDesign.TextPrimary, fade), GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                int ty = y + 84;
                foreach (string line in card.Lines ?? new string[0])
                {
                    if (!string.IsNullOrEmpty(line)) DrawText(line, x + 28, ty, 0.31f, WithAlpha(OtbDesign.TextMuted, fade), GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Left);
                    ty += 26;
                }
                if (!string.IsNullOrEmpty(card.Footer)) DrawText(card.Footer, x + 28, y + h - 58, 0.27f, WithAlpha(OtbDesign.Gold, fade), GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Left);
                for (int i = 0; i < Cards.Length; i++)
                {
                    System.Drawing.Color dot = (i == index) ? OtbDesign.Gold : OtbDesign.ObsidianBorder;
                    // Dots are right-aligned: the last dot sits at x+w-28 and each earlier one is
                    // 18px further left. With 3 cards the first dot is at x+w-64.
                    DrawRect(x + w - 28 - (Cards.Length - 1 - i) * 18, y + h - 50, 10, 10, WithAlpha(dot, fade));
                }
                DrawText("E / A  next        Q / B  skip", x + 28, y + h - 32, 0.27f, WithAlpha(OtbDesign.TextDim, fade), GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Left);
            }
            catch { }
        }

        private static void PlayNavSound()
        {
            try { Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET", 1); } catch { }
        }

        private static System.Drawing.Color WithAlpha(System.Drawing.Color c, float alphaMul)
        {
            // Clamped to 0..255 because a multiplier above 1 or below 0 would make FromArgb throw.
            int a = Math.Max(0, Math.Min(255, (int)(c.A * alphaMul)));
            return System.Drawing.Color.FromArgb(a, c.R, c.G, c.B);
        }

        // Draws a string at a pixel coordinate (1920x1080 basis). Center = centered
        // horizontally on x; Right = right-justified against x; default is left-aligned.
        private static void DrawText(string text, int x, int y, float scale, System.Drawing.Color color, GTA.UI.Font font = GTA.UI.Font.ChaletLondon, GTA.UI.Alignment align = GTA.UI.Alignment.Left)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                float nx = OtbUiSprites.NormX(x);
                float ny = OtbUiSprites.NormY(y);
                // Fonts not listed in the switch fall back to id 0.
                int fontId = 0;
                switch (font)
                {
                    case GTA.UI.Font.ChaletLondon: fontId = 0; break;
                    case GTA.UI.Font.HouseScript: fontId = 1; break;
                    case GTA.UI.Font.ChaletComprimeCologne: fontId = 4; break;
                    case GTA.UI.Font.Pricedown: fontId = 7; break;
                }
                Function.Call(Hash.SET_TEXT_FONT, fontId);
                float s = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, s, s);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_DROP_SHADOW);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                // Centre and right-justify are reset on every call because the native text state
                // carries over from earlier draws.
                Function.Call(Hash.SET_TEXT_CENTRE, false);
                Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, false);
                Function.Call(Hash.SET_TEXT_WRAP, 0f, 1f);
                if (align == GTA.UI.Alignment.Center)
                {
                    Function.Call(Hash.SET_TEXT_CENTRE, true);
                }
                else if (align == GTA.UI.Alignment.Right)
                {
                    Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
                    // With right-justify, the wrap end is the right edge, so nx becomes the right
                    // boundary of the text.
                    Function.Call(Hash.SET_TEXT_WRAP, 0f, nx);
                }
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, nx, ny);
            }
            catch { }
        }

        private static void DrawRect(int x, int y, int w, int h, System.Drawing.Color color)
        {
            try { OtbUiSprites.FillRect(x, y, w, h, color); } catch { }
        }
    }
}
