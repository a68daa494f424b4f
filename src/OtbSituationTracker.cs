/*
 * Builds a small on-screen panel listing at most three current player situations, merging entries
 * that other code registers with live readings polled from game state and other systems. OnTick
 * checks CanRender, re-collects at most every 1250 ms, and draws only while a visibility window is
 * open. Collect drops expired registered entries, appends the live ones, sorts by priority then
 * title and keeps the top three. RefreshPulseState opens a 9 s window when that list's signature
 * changes, and ShouldRender opens a 12 s window every five minutes. All state is static and
 * shared, and Wipe resets it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RaldaLia
{
    internal static class OtbSituationTracker
    {
        /// <summary>
        /// When false, OnTick returns at once, so nothing is collected or drawn; Register and Clear
        /// still change the stored entries.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Minimum gap between collections, so the snapshot can lag game state by up to this long.
        /// </summary>
        private const int CollectIntervalMs = 1250;
        /// <summary>
        /// Caps the rows kept in _snapshot, which also bounds the panel height in Render.
        /// </summary>
        private const int MaxVisible = 3;
        /// <summary>
        /// Gap between periodic re-shows while the snapshot stays the same.
        /// </summary>
        private const int PulseIntervalMs = 300000;
        /// <summary>
        /// How long a periodic pulse keeps the panel on screen.
        /// </summary>
        private const int PulseVisibleMs = 12000;
        /// <summary>
        /// How long a changed snapshot keeps the panel on screen.
        /// </summary>
        private const int ChangeVisibleMs = 9000;

        /// <summary>
        /// Picks the accent colour through ColorFor, and its numeric value is part of the snapshot
        /// signature.
        /// </summary>
        public enum Kind
        {
            Info,
            Money,
            Social,
            Threat,
            Police,
            System
        }

        /// <summary>
        /// Keys compare case-insensitively, so "Debt" and "debt" name the same entry; Register
        /// overwrites and Clear removes.
        /// </summary>
        private static readonly Dictionary<string, Situation> _transient = new Dictionary<string, Situation>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilt on each collect; BuildSignature, ShouldRender and Render read it.
        /// </summary>
        private static readonly List<Situation> _snapshot = new List<Situation>();
        /// <summary>
        /// Zero means no collect yet, which forces one on the next tick.
        /// </summary>
        private static int _lastCollectAtMs = 0;
        /// <summary>
        /// Zero means no pulse is scheduled; RefreshPulseState and ShouldRender schedule one.
        /// </summary>
        private static int _nextPulseAtMs = 0;
        /// <summary>
        /// Tick count until which the panel may draw; zero keeps it hidden.
        /// </summary>
        private static int _visibleUntilMs = 0;
        /// <summary>
        /// Signature of the last non-empty snapshot; empty means there was nothing to show.
        /// </summary>
        private static string _lastSnapshotSignature = "";

        /// <summary>
        /// One candidate row; entries from Register persist in _transient, while the live builders
        /// create fresh ones on each collect.
        /// </summary>
        private sealed class Situation
        {
            public string Key = "";
            public Kind Kind = Kind.Info;
            public string Title = "";
            public string Detail = "";
            public string Hint = "";
            /// <summary>
            /// Lower values sort first, so an active hunt at 8 outranks one wanted star at 25.
            /// </summary>
            public int Priority = 100;
            /// <summary>
            /// Absolute Environment.TickCount value; zero means the entry is never expired by
            /// Collect.
            /// </summary>
            public int ExpiresAtMs = 0;
            public bool Dynamic = false;
        }

        /// <summary>
        /// Adds or replaces a registered entry; a blank key is ignored and the texts pass through
        /// Clean. The lifetime is at least 5000 ms, so ttlMs 1000 at tick 50000 expires at 55000.
        /// The entry shows up only at the next collect, up to 1250 ms later.
        /// </summary>
        public static void Register(string key, Kind kind, string title, string detail, string hint, int priority = 60, int ttlMs = 120000)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(key)) return;
                int now = Environment.TickCount;
                _transient[key] = new Situation
                {
                    Key = key,
                    Kind = kind,
                    Title = Clean(title),
                    Detail = Clean(detail),
                    Hint = Clean(hint),
                    Priority = priority,
                    ExpiresAtMs = now + Math.Max(5000, ttlMs),
                    Dynamic = false
                };
            }
            catch { }
        }

        /// <summary>
        /// The removed entry can stay on screen until the next collect rebuilds _snapshot.
        /// </summary>
        public static void Clear(string key)
        {
            try { if (!string.IsNullOrWhiteSpace(key)) _transient.Remove(key); }
            catch { }
        }

        /// <summary>
        /// Per-call driver: gate on CanRender, collect when the interval has passed, then draw if
        /// the visibility window is open.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                if (!CanRender()) return;
                int now = Environment.TickCount;
                if (_lastCollectAtMs == 0 || now - _lastCollectAtMs >= CollectIntervalMs)
                {
                    _lastCollectAtMs = now;
                    Collect(now);
                }
                // The && keeps ShouldRender, which can schedule a pulse, from running while the
                // snapshot is empty.
                if (_snapshot.Count > 0 && ShouldRender(now)) Render(now);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the next call tries again from the same state.
                try { OtbCrashTrail.Log("SituationTracker.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// After this, the next OnTick collects at once and any non-empty snapshot counts as new,
        /// opening the 9 s change window.
        /// </summary>
        public static void Wipe()
        {
            try
            {
                _transient.Clear();
                _snapshot.Clear();
                _lastCollectAtMs = 0;
                _nextPulseAtMs = 0;
                _visibleUntilMs = 0;
                _lastSnapshotSignature = "";
            }
            catch { }
        }

        /// <summary>
        /// Returns false while the phone UI or a live dialog is open, the screen is faded or fading
        /// out, a cutscene runs, or the player's ped is missing or dead. Each external check has
        /// its own catch, so one that throws is skipped rather than hiding the panel.
        /// </summary>
        private static bool CanRender()
        {
            try
            {
                try { if (OtbBigPhoneUI.IsOpen) return false; } catch { }
                try { if (PremiumLiveDialog.IsConversationActive()) return false; } catch { }
                try { if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_SCREEN_FADED_OUT)) return false; } catch { }
                try { if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_SCREEN_FADING_OUT)) return false; } catch { }
                try { if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_CUTSCENE_ACTIVE)) return false; } catch { }
                var ped = GTA.Game.Player?.Character;
                if (ped == null || !ped.Exists() || !ped.IsAlive) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds _snapshot from registered and live entries, then updates the pulse state from
        /// it.
        /// </summary>
        private static void Collect(int now)
        {
            var raw = new List<Situation>();

            // Transient entries drop out once their time to live has passed.
            try
            {
                // ToList copies the keys so entries can be removed without breaking the
                // enumeration.
                foreach (string key in _transient.Keys.ToList())
                {
                    var s = _transient[key];
                    // An entry with ExpiresAtMs of zero is kept on every collect; Register
                    // itself always sets a positive offset from now.
                    if (s == null || (s.ExpiresAtMs != 0 && now > s.ExpiresAtMs))
                    {
                        _transient.Remove(key);
                        continue;
                    }
                    raw.Add(s);
                }
            }
            catch { }

            // Each builder catches its own exceptions and adds at most one entry, so a failing
            // source drops only its own row.
            AddWanted(raw);
            AddWarrants(raw);
            AddDebts(raw);
            AddDetectiveCases(raw);
            AddImpound(raw);
            AddDms(raw);
            AddClique(raw);
            AddActiveHunt(raw);

            // Keep the strip short: highest priority first, at most three.
            _snapshot.Clear();
            // Entries without a title are skipped; e.g. priorities 8, 12, 28 and 65 keep the first
            // three and drop the DM row.
            _snapshot.AddRange(raw
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Title))
                .OrderBy(s => s.Priority)
                .ThenBy(s => s.Title)
                .Take(MaxVisible));

            // This is a low ambient "right now" pulse, not a permanent HUD.
            // Show when a new signal appears, and again every five minutes.
            RefreshPulseState(now);
        }

        /// <summary>
        /// An empty snapshot clears all timing state. A new signature opens the change window and
        /// pushes the next pulse five minutes out; an unchanged one only makes sure a pulse is
        /// scheduled. Going from one wanted star to two keeps the title "Police attention", so
        /// nothing reappears; going to three changes the title to "Active pursuit" and reopens the
        /// panel.
        /// </summary>
        private static void RefreshPulseState(int now)
        {
            try
            {
                string sig = BuildSignature();
                if (string.IsNullOrEmpty(sig))
                {
                    _lastSnapshotSignature = "";
                    _visibleUntilMs = 0;
                    _nextPulseAtMs = 0;
                    return;
                }
                if (!string.Equals(sig, _lastSnapshotSignature, StringComparison.Ordinal))
                {
                    _lastSnapshotSignature = sig;
                    _visibleUntilMs = now + ChangeVisibleMs;
                    _nextPulseAtMs = now + PulseIntervalMs;
                    return;
                }
                if (_nextPulseAtMs == 0) _nextPulseAtMs = now + PulseIntervalMs;
            }
            catch { }
        }

        /// <summary>
        /// A change at tick 0 shows the panel until 9000; if nothing changes, the pulse at 300000
        /// shows it again until 312000 and schedules the next one at 600000.
        /// </summary>
        private static bool ShouldRender(int now)
        {
            try
            {
                if (_snapshot.Count <= 0) return false;
                if (_nextPulseAtMs == 0) _nextPulseAtMs = now + PulseIntervalMs;
                if (now >= _nextPulseAtMs)
                {
                    _visibleUntilMs = now + PulseVisibleMs;
                    _nextPulseAtMs = now + PulseIntervalMs;
                }
                return _visibleUntilMs != 0 && now <= _visibleUntilMs;
            }
            catch { return false; }
        }

        /// <summary>
        /// Key, title and numeric kind per row, in sorted order; Detail is left out, so a new debt
        /// amount alone does not reopen the panel, while a reorder does.
        /// </summary>
        private static string BuildSignature()
        {
            try
            {
                if (_snapshot.Count <= 0) return "";
                return string.Join("|", _snapshot.Select(s => s.Key + ":" + s.Title + ":" + ((int)s.Kind).ToString()));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Three or more stars become a top-priority pursuit row (5); one or two become a quieter
        /// row (25), e.g. "2 wanted stars live."
        /// </summary>
        private static void AddWanted(List<Situation> list)
        {
            try
            {
                int stars = GTA.Game.Player.WantedLevel;
                if (stars <= 0) return;
                list.Add(new Situation
                {
                    Key = "wanted",
                    Kind = Kind.Police,
                    Title = stars >= 3 ? "Active pursuit" : "Police attention",
                    Detail = stars + " wanted star" + (stars == 1 ? "" : "s") + " live.",
                    Hint = stars >= 3 ? "break line of sight" : "lay low",
                    Priority = stars >= 3 ? 5 : 25,
                    Dynamic = true
                });
            }
            catch { }
        }

        /// <summary>
        /// The plate is added only while the player sits in a vehicle; if that lookup throws, the
        /// row is still added without it.
        /// </summary>
        private static void AddWarrants(List<Situation> list)
        {
            try
            {
                int open = OtbWarrantSystem.OutstandingCount;
                if (open <= 0) return;
                int fines = OtbWarrantSystem.OutstandingFinesTotal;
                string plate = "";
                try
                {
                    var ped = GTA.Game.Player?.Character;
                    if (ped != null && ped.Exists() && ped.IsInVehicle())
                        plate = GTA.Native.Function.Call<string>(GTA.Native.Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, ped.CurrentVehicle) ?? "";
                }
                catch { }
                list.Add(new Situation
                {
                    Key = "warrants",
                    Kind = Kind.Police,
                    Title = open == 1 ? "Open warrant" : open + " open warrants",
                    Detail = "$" + fines.ToString("N0") + " pending" + (string.IsNullOrEmpty(plate) ? "" : ", plate " + plate) + ".",
                    Hint = "F9 money owed",
                    Priority = 12,
                    Dynamic = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Negative amounts count as zero in the total but still count as items, so rows of 200,
        /// -50 and 100 read "$300 across 3 items." A "Bills" row switches the hint to the
        /// escalation warning.
        /// </summary>
        private static void AddDebts(List<Situation> list)
        {
            try
            {
                var rows = OtbPaymentsHub.CollectAll();
                int total = rows.Sum(r => Math.Max(0, r.Amount));
                if (total <= 0) return;
                bool bills = rows.Any(r => string.Equals(r.Category, "Bills", StringComparison.OrdinalIgnoreCase));
                bool hector = rows.Any(r => string.Equals(r.Category, "Hector Debt", StringComparison.OrdinalIgnoreCase));
                list.Add(new Situation
                {
                    Key = "debts",
                    Kind = Kind.Money,
                    Title = "Money owed",
                    Detail = "$" + total.ToString("N0") + " across " + rows.Count + " item" + (rows.Count == 1 ? "" : "s") + ".",
                    Hint = bills ? "F9 payments, bills can escalate" : (hector ? "F9 payments" : "F9 payments"),
                    Priority = 28,
                    Dynamic = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Adds one row whose title carries the open case count, at priority 18.
        /// </summary>
        private static void AddDetectiveCases(List<Situation> list)
        {
            try
            {
                int open = OtbDetectiveCases.OpenCaseCount;
                if (open <= 0) return;
                list.Add(new Situation
                {
                    Key = "cases",
                    Kind = Kind.Police,
                    Title = open == 1 ? "Detective case open" : open + " detective cases",
                    Detail = "investigators are building paperwork.",
                    Hint = "F6 respond, F7 review",
                    Priority = 18,
                    Dynamic = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Adds one row with the impounded vehicle count, at priority 35.
        /// </summary>
        private static void AddImpound(List<Situation> list)
        {
            try
            {
                int impounded = OtbImpoundSystem.Count;
                if (impounded <= 0) return;
                list.Add(new Situation
                {
                    Key = "impound",
                    Kind = Kind.Police,
                    Title = impounded == 1 ? "Vehicle in impound" : impounded + " vehicles impounded",
                    Detail = "Mission Row has your ride.",
                    Hint = "Mission Row impound",
                    Priority = 35,
                    Dynamic = true
                });
            }
            catch { }
        }

        /// <summary>
        /// At priority 65 this is the lowest-ranked live row, so it is the first one cut when more
        /// than three compete.
        /// </summary>
        private static void AddDms(List<Situation> list)
        {
            try
            {
                int unread = OtbTwitterFeed.UnreadDmCount;
                if (unread <= 0) return;
                list.Add(new Situation
                {
                    Key = "dms",
                    Kind = Kind.Social,
                    Title = unread == 1 ? "Unread DM" : unread + " unread DMs",
                    Detail = "somebody is hitting your line.",
                    Hint = "Left Arrow phone",
                    Priority = 65,
                    Dynamic = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Offers founding only before a clique exists and once notoriety reaches 30; if the score
        /// read throws, it counts as 0 and nothing is added.
        /// </summary>
        private static void AddClique(List<Situation> list)
        {
            try
            {
                if (!OtbPlayerClique.IsFounded)
                {
                    int score = 0;
                    try { score = OtbPlayerProfile.NotorietyScore(); } catch { }
                    if (score >= 30)
                    {
                        list.Add(new Situation
                        {
                            Key = "clique_ready",
                            Kind = Kind.Social,
                            Title = "Clique ready",
                            Detail = "your name is loud enough to found a set.",
                            Hint = "Shift+C claim it",
                            Priority = 55,
                            Dynamic = true
                        });
                    }
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Either a vehicle or a ped count above zero adds the row, but the detail reports only
        /// shooters, so two cars with no peds and no gang label read "rivals active, 0 shooters."
        /// </summary>
        private static void AddActiveHunt(List<Situation> list)
        {
            try
            {
                int gangCars = OtbActiveHunt.ActiveHunterVehicleCount;
                int shooters = OtbActiveHunt.ActiveHunterPedCount;
                if (gangCars <= 0 && shooters <= 0) return;
                string gangLabel = OtbActiveHunt.ActiveHunterGangSummary;
                list.Add(new Situation
                {
                    Key = "active_hunt",
                    Kind = Kind.Threat,
                    Title = "Opps searching",
                    Detail = (string.IsNullOrEmpty(gangLabel) ? "rivals" : gangLabel) + " active, " + shooters + " shooter" + (shooters == 1 ? "" : "s") + ".",
                    Hint = "lose them or Shift+C hunt back",
                    Priority = 8,
                    Dynamic = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Height is header plus one row per entry plus padding, so three rows give 34 + 156 + 12 =
        /// 202 px. The shadow is drawn first and offset by (5, 7) so the panel covers all but its
        /// lower-right edge.
        /// </summary>
        private static void Render(int now)
        {
            try
            {
                // Obsidian panel with one magenta edge.
                int x = 24, y = 168, w = 382, header = 34, row = 52;
                int h = header + _snapshot.Count * row + 12;
                DrawRect(x + 5, y + 7, w, h, Color.FromArgb(80, 0, 0, 0));
                DrawRect(x, y, w, h, Color.FromArgb(205, OtbDesign.ObsidianElevated));
                DrawRect(x, y, 3, h, Color.FromArgb(230, OtbDesign.Magenta));
                DrawText("ACTIVE", x + 14, y + 9, 0.30f, OtbDesign.TextMuted, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                DrawText("F10 help", x + w - 14, y + 9, 0.24f, OtbDesign.TextDim, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Right);

                int yy = y + header;
                for (int i = 0; i < _snapshot.Count; i++)
                {
                    var s = _snapshot[i];
                    Color accent = ColorFor(s.Kind);
                    DrawRect(x + 11, yy + 8, 5, 36, accent);
                    DrawText(s.Title, x + 24, yy + 3, 0.34f, OtbDesign.TextPrimary, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Left);
                    string line = s.Detail;
                    // Only the top row carries its hint, which keeps the lower rows to a single
                    // detail line.
                    if (i == 0 && !string.IsNullOrEmpty(s.Hint)) line = line + "  " + s.Hint + ".";
                    // Long detail lines are cut to 52 characters so they stay inside the 382 px
                    // panel.
                    DrawText(Short(line, 52), x + 24, yy + 26, 0.25f, OtbDesign.TextMuted, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Left);
                    yy += row;
                }
            }
            catch { }
        }

        /// <summary>
        /// Info and any other unlisted kind fall through to the success colour.
        /// </summary>
        private static Color ColorFor(Kind kind)
        {
            switch (kind)
            {
                case Kind.Money: return OtbDesign.Gold;
                case Kind.Social: return OtbDesign.Magenta;
                case Kind.Threat: return OtbDesign.WhiteHot;
                case Kind.Police: return OtbDesign.Info;
                case Kind.System: return OtbDesign.TextMuted;
                default: return OtbDesign.Success;
            }
        }

        /// <summary>
        /// Strips the listed colour codes and turns spaced hyphens and both dash characters into ",
        /// ". Null or whitespace gives "". Only Register uses it, so live entries keep their text
        /// as built.
        /// </summary>
        private static string Clean(string s)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(s)) return "";
                return s.Replace("~r~", "").Replace("~g~", "").Replace("~b~", "").Replace("~o~", "")
                        .Replace("~p~", "").Replace("~y~", "").Replace("~s~", "")
                        .Replace(" - ", ", ").Replace("—", ", ").Replace("–", ", ").Trim();
            }
            catch { return s ?? ""; }
        }

        /// <summary>
        /// A 60-character line with max 52 keeps its first 49 characters, trims trailing spaces and
        /// appends "...", giving at most 52.
        /// </summary>
        private static string Short(string s, int max)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return "";
                return s.Length > max ? s.Substring(0, Math.Max(0, max - 3)).TrimEnd() + "..." : s;
            }
            catch { return s ?? ""; }
        }

        /// <summary>
        /// DRAW_RECT takes a normalised centre and size, so the pixel top-left corner is turned
        /// into a centre point; a rect that OtbUiSprites treats as fullscreen is drawn at the
        /// screen centre with full size instead.
        /// </summary>
        private static void DrawRect(int x, int y, int w, int h, Color c)
        {
            try
            {
                float cx = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 0.5f : OtbUiSprites.NormX(x + w / 2f);
                float cy = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 0.5f : OtbUiSprites.NormY(y + h / 2f);
                float nw = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 1f : OtbUiSprites.NormW(w);
                float nh = OtbUiSprites.IsFullscreenRect(x, y, w, h) ? 1f : OtbUiSprites.NormH(h);
                GTA.Native.Function.Call(GTA.Native.Hash.DRAW_RECT, cx, cy, nw, nh, c.R, c.G, c.B, c.A);
            }
            catch { }
        }

        /// <summary>
        /// The SET_TEXT calls apply to the next display command, so they must all come before
        /// BEGIN_TEXT_COMMAND_DISPLAY_TEXT. Fonts map ChaletComprimeCologne to 4, Monospace to 2,
        /// Pricedown to 7 and all others to 0. Centre and right-justify are reset to false each
        /// call, and right alignment sets the wrap end to cx so the text ends at x.
        /// </summary>
        private static void DrawText(string text, int x, int y, float scale, Color color, GTA.UI.Font font, GTA.UI.Alignment align)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                float cx = OtbUiSprites.NormX(x), cy = OtbUiSprites.NormY(y);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_FONT,
                    font == GTA.UI.Font.ChaletComprimeCologne ? 4 :
                    (font == GTA.UI.Font.Monospace ? 2 :
                    (font == GTA.UI.Font.Pricedown ? 7 : 0)));
                float s = OtbUiSprites.TextScale(scale);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_SCALE, s, s);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_COLOUR, color.R, color.G, color.B, color.A);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_DROPSHADOW, 0, 0, 0, 0, 255);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_OUTLINE);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_CENTRE, false);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_RIGHT_JUSTIFY, false);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_WRAP, 0.0f, 1.0f);
                if (align == GTA.UI.Alignment.Center) GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_CENTRE, true);
                else if (align == GTA.UI.Alignment.Right)
                {
                    GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_RIGHT_JUSTIFY, true);
                    GTA.Native.Function.Call(GTA.Native.Hash.SET_TEXT_WRAP, 0.0f, cx);
                }
                GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                GTA.Native.Function.Call(GTA.Native.Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                GTA.Native.Function.Call(GTA.Native.Hash.END_TEXT_COMMAND_DISPLAY_TEXT, cx, cy);
            }
            catch { }
        }
    }
}
