using GTA;
using GTA.Native;
using System;
using System.Windows.Forms;

namespace RaldaLia
{
    /// <summary>OTB STATS PANEL — stylized HUD overlay (Tab-hold + phone App).
    /// <para>
    /// DESIGN GOAL: feel like an in-game mobile APP, not debug output. Big clean
    /// dark rectangle with monochrome type and a single accent color for section
    /// headers. Reads at a glance:
    /// </para>
    /// <code>
    ///   ┌────────────────┐
    ///   │ @handle        │
    ///   │ 232K followers │
    ///   │                │
    ///   │ ◉ BODY COUNT   │
    ///   │ 292 civilians  │
    ///   │ 0 gang · 0 cop │
    ///   │                │
    ///   │ ◉ ROBBERIES    │
    ///   │ ...            │
    ///   │                │
    ///   │ ◉ FACTIONS     │
    ///   │ Ballas  24 dead│
    ///   │ Families 12 dead│
    ///   └────────────────┘
    /// </code>
    /// <para>
    /// DRAW: GTA V HUD natives only — DRAW_RECT + SET_TEXT_FONT + SET_TEXT_SCALE +
    /// SET_TEXT_COLOUR + SET_TEXT_DROP_SHADOW + BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING").
    /// Redrawn while Tab held or panel latched.
    /// </para>
    /// <para>
    /// TOGGLE: hold [Tab] (game-key) to show; release to hide. Or phone App: OTB STATS
    /// stays open until Esc / Backspace / cancel. Either way suppressed while the LS menu is open.
    /// </para>
    /// </summary>
    internal static class OtbStatsPanel
    {
        /// <summary>
        /// Checked on every tick; when false, the panel is never drawn.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// HUD draws last one frame, so the panel is drawn on every tick while shown; the
        /// timestamp below is only refreshed at most once every 30 real ms.
        /// </summary>
        private const int REPEAT_MS = 30;
        private static int _lastDrawAtMs = 0;
        private static bool _latchedOpen;
        private static int _latchedAtMs;

        /// <summary>
        /// Latches the panel open until it is dismissed; the timestamp starts the 400 ms grace
        /// period below.
        /// </summary>
        public static void OpenFromPhone() { _latchedOpen = true; _latchedAtMs = Environment.TickCount; }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                bool suppressed = false;
                try { if (LSL.LsMenuPool != null && LSL.LsMenuPool.IsAnyMenuOpen()) suppressed = true; } catch { }
                // An open LS menu hides the panel and also drops the latch, so the phone-opened
                // panel does not come back afterward.
                if (suppressed) { _latchedOpen = false; return; }

                bool show = false;
                try { show = GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Tab); } catch { }
                if (_latchedOpen)
                {
                    show = true;
                    // For the first 400 ms after opening, dismiss keys are ignored, so the press
                    // that opened the app cannot close it straight away.
                    if (Environment.TickCount - _latchedAtMs > 400)
                    {
                        bool dismiss = false;
                        try { dismiss = GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Escape) || GTA.Game.IsKeyPressed(System.Windows.Forms.Keys.Back); } catch { }
                        try { dismiss = dismiss || GTA.Game.IsControlJustPressed(GTA.Control.FrontendCancel) || GTA.Game.IsControlJustPressed(GTA.Control.PhoneCancel); } catch { }
                        if (dismiss) { _latchedOpen = false; return; }
                    }
                }
                if (!show) return;

                int now = Environment.TickCount;
                // TickCount subtraction, which stays correct across the counter's wraparound.
                if ((now - _lastDrawAtMs) >= REPEAT_MS) _lastDrawAtMs = now;
                Draw();
            }
            catch { }
        }

        private static void Draw()
        {
            try
            {
                // ── Layout constants (screen space — top-right corner) ──
                const float panelX = 0.69f;      // left edge (x)
                // DrawRect takes a centre point, so panelX + 0.15 centres the 0.30-wide box. Its
                // height is fixed at 0.50, from y 0.20 to 0.70, however many rows follow.
                const float topY0 = 0.20f;       // top edge (y)
                // Width 0.30 → x goes 0.69..0.99 (ends at 99% of screen, small margin)

                // ── Background ──
                // Single solid dark rect. One layer = no halftone/dither artifacts.
                DrawRect(panelX + 0.15f, topY0 + 0.25f, 0.30f, 0.50f, 0, 0, 0, 200);

                // y is the running top of the next text row; each row adds its own line height.
                float y = topY0 + 0.012f;

                // ── Header: title, then handle + followers ──
                DrawText("⚡ OnTheBlock STATS", panelX + 0.012f, y, 0.45f, 255, 255, 255, bold: true);
                y += 0.030f;
                string handle = OtbTwitterFeed.PlayerHandle ?? "@YOU";
                // Derived from kills and not from any stored count; see SafeGetFollowers.
                int followers = SafeGetFollowers();
                DrawText(handle + "   " + Format(followers) + " followers", panelX + 0.012f, y, 0.35f, 180, 220, 255, bold: false);
                y += 0.024f;

                // ── CONFIRMED FACTION label ──
                // Shows the player's inferred set; if none, falls back to "unaffiliated".
                // When confirmed, renders in green.
                string confirmedGang = "";
                string confirmedSetName = "";
                try { confirmedGang = OtbBodyCount.InferPlayerClaimedGang() ?? ""; } catch { }
                try { confirmedSetName = OtbBodyCount.InferPlayerSetName() ?? ""; } catch { }
                if (!string.IsNullOrEmpty(confirmedGang))
                {
                    string setLine = string.IsNullOrEmpty(confirmedSetName)
                        ? "Set: " + confirmedGang + " (auto)"
                        : "Set: " + confirmedSetName;
                    DrawText(setLine, panelX + 0.012f, y, 0.34f, 120, 255, 120, bold: false);
                    y += 0.024f;
                }
                else
                {
                    // Shown only when no gang is inferred. If there is a gang but no set name, the
                    // gang is shown with "(auto)".
                    DrawText("Set: unaffiliated [Shift+G to pick]", panelX + 0.012f, y, 0.30f, 180, 180, 180, bold: false);
                    y += 0.024f;
                }

                // A thin divider is centred on the panel, 0.28 wide, which leaves 0.01 at each
                // side.
                DrawRect(panelX + 0.15f, y + 0.001f, 0.28f, 0.0015f, 180, 180, 180, 255);
                y += 0.010f;

                // ── BODY COUNT section ──
                int civ = 0, cop = 0, gangTotal = 0;
                try
                {
                    civ = OtbBodyCount.CivilianKills;
                    cop = OtbBodyCount.CopKills;
                    gangTotal = OtbBodyCount.TotalGangKills;
                }
                catch { }

                DrawText("BODY COUNT", panelX + 0.012f, y, 0.36f, 255, 200, 80, bold: true);
                y += 0.022f;
                DrawText("  Gang: " + gangTotal, panelX + 0.012f, y, 0.32f, 230, 230, 230);
                y += 0.020f;
                DrawText("  Civilian: " + civ, panelX + 0.012f, y, 0.32f, 230, 230, 230);
                y += 0.020f;
                DrawText("  Cop: " + cop, panelX + 0.012f, y, 0.32f, 230, 230, 230);
                y += 0.026f;

                // ── ROBBERIES section ──
                int robs = 0, hustles = 0, deals = 0;
                try { robs = OtbPlayerProfile.RobberiesCommitted; } catch { }
                try { hustles = OtbPlayerProfile.DrugSalesCompleted; } catch { }
                try { deals = OtbPlayerProfile.LegitDealsCompleted; } catch { }

                DrawText("ROBBERIES", panelX + 0.012f, y, 0.36f, 255, 200, 80, bold: true);
                y += 0.022f;
                DrawText("  Total stickups: " + robs, panelX + 0.012f, y, 0.32f, 230, 230, 230);
                y += 0.026f;

                // ── HUSTLE section ──
                DrawText("HUSTLE", panelX + 0.012f, y, 0.36f, 255, 200, 80, bold: true);
                y += 0.022f;
                DrawText("  Drug sales: " + hustles, panelX + 0.012f, y, 0.32f, 230, 230, 230);
                y += 0.020f;
                DrawText("  Legit deals: " + deals, panelX + 0.012f, y, 0.32f, 230, 230, 230);
                y += 0.026f;

                // ── TOP KILLED VARIANTS — which variant of each gang gets popped ──
                try
                {
                    // Shows up to 8 rows at 0.018 each; the section is left out entirely when the
                    // list is empty.
                    var top = OtbKilledPedRegistry.TopN(8);
                    if (top.Count > 0)
                    {
                        DrawText("TOP KILLED VARIANTS", panelX + 0.012f, y, 0.36f, 255, 200, 80, bold: true);
                        y += 0.022f;
                        foreach (var e in top)
                        {
                            // "LostMC_Girl_1   x3   ·LostMC" — collapse faction to same line.
                            string faction = string.IsNullOrEmpty(e.Faction) ? "" : "  · " + e.Faction;
                            string line = "  " + e.VariantName + faction + "   x" + e.Count;
                            DrawText(line, panelX + 0.012f, y, 0.28f, 220, 224, 230, bold: false);
                            y += 0.018f;
                        }
                        y += 0.008f;
                    }
                }
                catch { }

                // ── YOUR STYLE — archetype label (OTB identity) ──
                string arch = "balanced";
                try { arch = OtbPlayerProfile.GetDominantArchetype() ?? "balanced"; } catch { }
                string archLabel = arch == "killer" ? "KILLER" :
                                   arch == "robber" ? "ROBBERY BOY" :
                                   arch == "money_maker" ? "MONEY MAKER" : "BALANCED";
                // The colour tints the matching channel: red for killer, green for money maker,
                // blue for robber, and grey for anything else.
                byte ar = (byte)(arch == "killer" ? 255 : 180);
                byte ag = (byte)(arch == "money_maker" ? 230 : 180);
                byte ab = (byte)(arch == "robber" ? 230 : 180);
                DrawText("YOUR STYLE: " + archLabel, panelX + 0.012f, y, 0.34f, ar, ag, ab, bold: true);
                y += 0.026f;

                // ── FACTIONS — fixed list (Lost MC + Triads included) ──
                DrawText("FACTIONS", panelX + 0.012f, y, 0.36f, 255, 200, 80, bold: true);
                y += 0.022f;
                // This fixed order sets the row order. A faction is shown only if it has deaths or
                // a grudge.
                string[] topFactions = { "Families", "Ballas", "Vagos", "Marabunta Grande", "Aztecas", "Lost MC", "Triads" };
                foreach (string gng in topFactions)
                {
                    int deaths = 0; int grudge = 0;
                    try { deaths = OtbBodyCount.GetCountForGang(gng); } catch { }
                    try { grudge = OtbFactionGrudges.GetGrudge(gng); } catch { }
                    // skip gangs with 0 deaths AND 0 grudge (no relevance).
                    if (deaths == 0 && grudge == 0) continue;
                    DrawText(gng, panelX + 0.012f, y, 0.30f, 220, 220, 220);
                    DrawText(deaths.ToString() + " dead", panelX + 0.14f, y, 0.28f, 255, 130, 130);
                    // GRUDGE BAR — horizontal rail. Red bar grows LEFT (negative),
                    // green bar grows RIGHT (positive) from the rail's center.
                    float barX = panelX + 0.205f;           // bar left edge x.
                    float barCy = y + 0.008f;               // align with gang name row.
                    float barW = 0.080f;                    // total bar width.
                    float barThk = 0.010f;                  // bar height (thin, like a notification rail).
                    // Gray rail (always visible).
                    DrawRect(barX + barW * 0.5f, barCy, barW, barThk, 60, 60, 60, 220);
                    // Grudge is scaled over 100, so ±100 fills one half of the rail. Values beyond
                    // ±100 overrun past the rail's end.
                    float ratio = Math.Abs(grudge) / 100f;
                    if (grudge < 0)
                    {
                        // Red bar grows left from center.
                        float barPx = barW * 0.5f * ratio;
                        // Centre shifted left by half the fill so its right edge sits on the rail
                        // centre. For example, grudge -50 gives a 0.02 fill centred at barX +
                        // 0.03.
                        DrawRect(barX + barW * 0.5f - barPx * 0.5f, barCy, barPx, barThk, 230, 40, 40, 230);
                    }
                    else if (grudge > 0)
                    {
                        // Green bar grows right from center.
                        float barPx = barW * 0.5f * ratio;
                        // Mirror of the red case: the left edge sits on the rail centre.
                        DrawRect(barX + barW * 0.5f + barPx * 0.5f, barCy, barPx, barThk, 40, 200, 80, 230);
                    }
                    // Numeric label — right of bar.
                    DrawText(grudge.ToString(), barX + barW + 0.005f, y, 0.26f,
                        grudge < 0 ? (byte)255 : (byte)160,
                        grudge < 0 ? (byte)150 : (byte)255,
                        160, bold: false);
                    y += 0.020f;
                }
                y += 0.008f;

                // CASES OPEN — open detective case count.
                int openCases = 0;
                try { openCases = OtbDetectiveCases.OpenCaseCount; } catch { }
                DrawText("CASES OPEN: " + openCases, panelX + 0.012f, y, 0.32f,
                    openCases > 0 ? (byte)255 : (byte)200,
                    openCases > 0 ? (byte)180 : (byte)200, (byte)80, bold: true);
                y += 0.022f;

                // BEEF W-L — show counts for gangs with at least 1 fight.
                try
                {
                    var beefRecords = OtbBeefStats.AllRecords;
                    if (beefRecords != null && beefRecords.Count > 0)
                    {
                        DrawText("BEEF W-L", panelX + 0.012f, y, 0.34f, 255, 200, 80, bold: true);
                        y += 0.020f;
                        foreach (var kv in beefRecords)
                        {
                            if (kv.Value == null) continue;
                            int total = kv.Value.Wins + kv.Value.Losses;
                            // Gangs with no wins or losses are skipped even though they have a
                            // record.
                            if (total == 0) continue;
                            // A positive streak is shown as wins, a negative one as losses, and
                            // zero shows nothing.
                            string streak = kv.Value.CurrentStreak > 0
                                ? "W" + kv.Value.CurrentStreak
                                : kv.Value.CurrentStreak < 0
                                    ? "L" + Math.Abs(kv.Value.CurrentStreak)
                                    : "";
                            DrawText("  " + kv.Key + ": " + kv.Value.Wins + "W-" + kv.Value.Losses + "L  " + streak,
                                panelX + 0.012f, y, 0.28f, 220, 220, 220);
                            y += 0.018f;
                        }
                    }
                }
                catch { }

                // FIGHT LOG — entries from OtbAdaptiveOppAI.
                try
                {
                    var fightLines = OtbAdaptiveOppAI.AllFightLines();
                    if (fightLines != null && fightLines.Count > 0)
                    {
                        DrawText("FIGHT LOG", panelX + 0.012f, y, 0.34f, 255, 200, 80, bold: true);
                        y += 0.020f;
                        foreach (var kv in fightLines)
                        {
                            DrawText("  " + kv.Key + ": " + kv.Value,
                                panelX + 0.012f, y, 0.28f, 220, 220, 220);
                            y += 0.018f;
                        }
                    }
                }
                catch { }

                // TRENDING ticker — one line at end.
                try
                {
                    string trending = OtbTrendingTopics.OneLine();
                    if (!string.IsNullOrEmpty(trending))
                    {
                        y += 0.010f;
                        // Cut to 50 characters plus "..." so a long topic stays on a single line.
                        DrawText(trending.Length > 50 ? trending.Substring(0, 50) + "..." : trending,
                            panelX + 0.012f, y, 0.26f, 180, 220, 255, bold: false);
                        y += 0.020f;
                    }
                }
                catch { }

                // ── Footer hint ──
                y += 0.010f;
                // The hint follows the open mode: the latched panel shows close keys, while the
                // Tab-held panel shows how to open it.
                DrawText(_latchedOpen ? "[Esc / B to close]" : "[hold Tab  •  or phone ▸ MORE ▸ stats]",
                    panelX + 0.012f, y, 0.24f, 140, 140, 140);
            }
            catch { }
        }

        private static int SafeGetFollowers()
        {
            try
            {
                int total = 0;
                // 100 per gang kill plus 10 per civilian kill; for example, 3 gang and 5 civilian
                // kills give 350.
                try { total = OtbBodyCount.TotalGangKills * 100 + OtbBodyCount.CivilianKills * 10; } catch { }
                return total;
            }
            catch { return 0; }
        }

        private static string Format(int n)
        {
            // One decimal is dropped when it is zero. For example, 1500 gives "1.5K", 2000 gives
            // "2K" and 1234567 gives "1.2M"; the decimal mark follows the current culture.
            if (n >= 1000000) return (n / 1000000.0).ToString("0.#") + "M";
            if (n >= 1000) return (n / 1000.0).ToString("0.#") + "K";
            return n.ToString();
        }

        // ═══════════════════════════════════════════════════════════════════════
        //                      HUD NATIVE HELPERS
        // ═══════════════════════════════════════════════════════════════════════

        private static void DrawRect(float cx, float cy, float w, float h, int r, int g, int b, int a)
        {
            try { Function.Call(GTA.Native.Hash.DRAW_RECT, cx, cy,
                w, h,
                r, g, b, a); } catch { }
        }

        /// <summary>
        /// Empty text is skipped before any native is called, so no half-built text command is left
        /// open.
        /// </summary>
        private static void DrawText(string text, float x, float y, float scale, int r, int g, int b, bool bold = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                Function.Call(GTA.Native.Hash.SET_TEXT_FONT, (bold ? 4 : 0)); // font 4 for bold, font 0 for regular.
                Function.Call(GTA.Native.Hash.SET_TEXT_SCALE, scale, scale);
                Function.Call(GTA.Native.Hash.SET_TEXT_COLOUR, r, g,
                    b, 255);
                Function.Call(GTA.Native.Hash.SET_TEXT_DROP_SHADOW);
                // "STRING" plus a player-name substring shows arbitrary text without a label
                // entry; the three text-command calls must stay in this order.
                Function.Call(GTA.Native.Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(GTA.Native.Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(GTA.Native.Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
            }
            catch { }
        }
    }
}
