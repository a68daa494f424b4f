/*
 * Draws short-lived HUD cards for police pressure, the current vehicle, city memories, case files
 * and a tag for a nearby known NPC. OnTick calls every Draw method once per frame with the same
 * timestamp. The public Show methods only store text and an expiry time in static fields, and the
 * Draw methods read those fields back. Nothing is drawn while AnyMenuOpen reports a menu or phone
 * call. Layout uses pixel coordinates on a 1920x1080 canvas that OtbUiSprites converts, and each
 * step swallows its own exceptions so one failing card never stops the others.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using RaldaLia;
using Font = GTA.UI.Font;
namespace RaldaLia
{
    // Presentation layer for OnTheBlock. It draws compact diagetic cards only; gameplay state
    // remains owned by the dedicated systems (police, vehicles, bills, NPC memory, Messages).
    internal static class OtbVisualPolish
    {
        /// <summary>
        /// Card layout in canvas pixels. The case-file card reuses MemoryY and moves below the
        /// memory card when both are visible.
        /// </summary>
        private const int CardX = 28;
        private const int PoliceY = 92;
        private const int VehicleY = 202;
        private const int MemoryY = 390;
        private const int CardW = 386;

        /// <summary>
        /// Handle of the last vehicle seen. It is not reset when the player leaves, so getting back
        /// into the same vehicle does not pop the card again.
        /// </summary>
        private static int _lastVehicleHandle;
        /// <summary>
        /// Expiry time on the Environment.TickCount clock; the vehicle card draws while now is at
        /// or before it.
        /// </summary>
        private static int _vehicleCardUntilMs;
        private static string _vehicleReason = "";
        /// <summary>
        /// Cached card rows, rebuilt at most every 500 ms; null forces a rebuild on the next drawn
        /// frame.
        /// </summary>
        private static List<string> _vehicleLines;
        private static int _vehicleLinesAtMs;
        /// <summary>
        /// Warrant hits from the last rebuild; any value above zero switches the card accent to the
        /// warning colour.
        /// </summary>
        private static int _vehicleHits;

        /// <summary>
        /// Memory card text; an expiry of zero means it has never been shown.
        /// </summary>
        private static string _memoryTitle = "";
        private static string _memoryBody = "";
        private static string _memoryZone = "";
        private static int _memoryUntilMs;

        private static string _caseTitle = "";
        private static string _caseBody = "";
        private static string _caseFooter = "";
        private static int _caseUntilMs;

        /// <summary>
        /// The nearby-NPC scan runs every 700 ms, and each successful scan extends the tag by 1400
        /// ms, so the tag stays up while an eligible ped stays nearest.
        /// </summary>
        private static int _lastNpcScanAtMs;
        private static OtbCore.NpcRecord _tagRecord;
        private static int _tagUntilMs;

        // Cached values so we don't re-call expensive polls every frame.
        private static int _warrantCountCache;
        /// <summary>
        /// Zero means the warrant count has never been polled.
        /// </summary>
        private static int _warrantCountAtMs;

        // Pressure banner toggle state — a 6s toast flashes when the player enters a pressure
        // state (wanted change or questioning), then hides again.
        private static int _pressureSig = int.MinValue;
        private static int _pressureShowUntilMs;
        private const int PRESSURE_TOAST_MS = 6000;

        /// <summary>
        /// Draw transient poses. Menu/world pools remain alive underneath when a NativeUI menu
        /// opens, so suppress every pose while any known OTB menu is active.
        /// </summary>
        public static void OnTick()
        {
            try
            {
                if (AnyMenuOpen())
                    return;

                // One timestamp is shared by every card so all expiry checks in a frame agree.
                int now = Environment.TickCount;
                DrawPressure(now);
                DrawVehicleStatus(now);
                DrawMemory(now);
                DrawCaseFile(now);
                DrawEarnedNpcTag(now);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each check has its own try, so a check that throws counts as closed and the rest are
        /// still consulted. An ongoing phone call also counts as an open menu.
        /// </summary>
        public static bool AnyMenuOpen()
        {
            try { if (LSL.LsMenuPool != null && LSL.LsMenuPool.IsAnyMenuOpen()) return true; }
            catch { }

            try { if (OtbPaymentsHub.IsOpen) return true; }
            catch { }
            try { if (OtbBanking.IsOpen) return true; }
            catch { }
            try { if (OtbWorldBusinesses.IsOpen) return true; }
            catch { }
            try { if (OtbAutoInsurance.IsOpen) return true; }
            catch { }
            try { if (OtbBigPhoneUI.IsOpen) return true; }
            catch { }
            try { if (OtbPlayerClique.IsMenuOpen) return true; }
            catch { }
            try { if (OtbDissStudio.IsMenuOpen) return true; }
            catch { }

            try { if (Function.Call<bool>(Hash.IS_MOBILE_PHONE_CALL_ONGOING)) return true; }
            catch { }

            return false;
        }

        /// <summary>
        /// The reason becomes the card footer. The card shows for 6200 ms, but only while the
        /// player is in a vehicle, and entering a different vehicle overwrites both the reason and
        /// the timer.
        /// </summary>
        public static void ShowVehicleCardNow(string reason = "")
        {
            try
            {
                _vehicleReason = string.IsNullOrWhiteSpace(reason) ? "vehicle check" : reason.Trim();
                _vehicleCardUntilMs = Environment.TickCount + 6200;
            }
            catch { }
        }

        /// <summary>
        /// The fields are assigned before the emptiness check, so a call with an empty title and an
        /// empty body replaces the text but leaves the expiry unchanged. Otherwise the card shows
        /// for 6800 ms.
        /// </summary>
        public static void ShowCityMemoryCard(string title, string body, string zone = "")
        {
            try
            {
                _memoryTitle = Clean(title);
                _memoryBody = Clean(body);
                _memoryZone = Clean(zone);
                if (string.IsNullOrEmpty(_memoryTitle) && string.IsNullOrEmpty(_memoryBody))
                    return;
                _memoryUntilMs = Environment.TickCount + 6800;
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as the memory card, with a 7000 ms lifetime and Info styling.
        /// </summary>
        public static void ShowCaseFileCard(string title, string body, string footer = "")
        {
            try
            {
                _caseTitle = Clean(title);
                _caseBody = Clean(body);
                _caseFooter = Clean(footer);
                if (string.IsNullOrEmpty(_caseTitle) && string.IsNullOrEmpty(_caseBody))
                    return;
                _caseUntilMs = Environment.TickCount + 7000;
            }
            catch { }
        }

        // ───────────────────── Cards ─────────────────────

        private static void DrawPressure(int now)
        {
            try
            {
                // Falls back to 0 if the read throws, which reads as no wanted level.
                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; }
                catch { }

                bool questioning = false;
                try { questioning = LSL.DrugInvestigationActive; }
                catch { }

                // Count active warrants ONCE per second.
                if (_warrantCountAtMs == 0 || now - _warrantCountAtMs > 1000)
                {
                    // The timestamp is stored before the poll, so a poll that throws still waits a
                    // full second and the previous count is kept.
                    _warrantCountAtMs = now;
                    try { _warrantCountCache = OtbWarrantSystem.OutstandingCount; }
                    catch { }
                }
                int activeWarrants = _warrantCountCache;

                // Soft red screen tint only under heavy pressure.
                if (wanted >= 3)
                {
                    // The tint covers the whole canvas at alpha 26 of 255.
                    DrawRect(0, 0, 1920, 1080, Color.FromArgb(26, 180, 40, 42));
                }

                // Toggle logic — any wanted/questioning CHANGE pops a brief 6s banner so the
                // player still sees the state shift without the permanent clutter.
                int sig = wanted * 1000 + (questioning ? 500 : 0);
                // The signature encodes both inputs. Wanted 2 with questioning gives 2500, and
                // without questioning it gives 2000. Any change restarts the toast, but only when
                // the new state has questioning or a wanted level.
                if (sig != _pressureSig)
                {
                    // Checked before overwriting, because after the assignment the sentinel is
                    // gone.
                    bool firstFrame = _pressureSig == int.MinValue;
                    _pressureSig = sig;
                    if (!firstFrame && (questioning || wanted > 0))
                        _pressureShowUntilMs = now + PRESSURE_TOAST_MS;
                }

                // Zero means a toast has never been triggered since the game loaded.
                if (_pressureShowUntilMs == 0 || now >= _pressureShowUntilMs) return;
                if (!questioning && wanted <= 0 && !(activeWarrants > 0)) return; // nothing to toast

                // The message order is questioning, then wanted level, then paperwork. The
                // paperwork text appears only when a toast is still running after wanted and
                // questioning have cleared while warrants remain.
                string body = questioning
                    ? "Questioning active. Keep pockets clean and hands visible."
                    : wanted > 0
                        ? "Wanted level " + wanted + ". Units are tracking you."
                        : "Open paperwork. Traffic stops can turn serious.";
                // Pluralised by count, for example 1 gives "1 active warrant" and 3 gives "3
                // active warrants".
                string footer = (activeWarrants > 0 ? activeWarrants + " active warrant" + (activeWarrants == 1 ? "" : "s") : "no open warrant hit")
                                + "  |  details in F9";
                // The pressure card uses a fixed alpha with no fade in or out.
                DrawCard(CardX, PoliceY, CardW, 104, "POLICE PRESSURE", body, footer, OtbDesign.Info, 0.94f);
            }
            catch { }
        }

        private static void DrawVehicleStatus(int now)
        {
            try
            {
                Ped ped = Game.Player?.Character;
                // Leaving the vehicle only hides the card. The timer keeps running, so the card
                // reappears if the player re-enters before it expires.
                if (ped == null || !ped.Exists() || !ped.IsInVehicle()) return;
                Vehicle veh = ped.CurrentVehicle;
                if (veh == null || !veh.Exists()) return;

                int handle = 0;
                try { handle = veh.Handle; } catch { }
                // A handle of 0, for example when the read failed, never counts as a new vehicle.
                if (handle != 0 && handle != _lastVehicleHandle)
                {
                    _lastVehicleHandle = handle;
                    _vehicleReason = "vehicle check";
                    _vehicleCardUntilMs = now + 5600;
                    // Clearing the cache makes the new vehicle's rows build on this frame and not
                    // up to 500 ms later.
                    _vehicleLines = null;
                }

                if (now > _vehicleCardUntilMs) return;

                // Registry, bills and warrant lookups run at most twice a second and not every
                // frame.
                if (_vehicleLines == null || now - _vehicleLinesAtMs > 500)
                {
                    _vehicleLinesAtMs = now;
                    string plate = Plate(veh);
                    string name = VehicleLabel(veh);
                    bool mine = false;
                    bool stolen = false;
                    bool insured = false;
                    try { mine = OtbVehicleRegistry.IsRegisteredToPlayer(veh); }
                    catch { }
                    try { stolen = OtbVehicleRegistry.IsStolen(veh); }
                    catch { }
                    try { insured = OtbBills.HasVehicleInsurance; }
                    catch { }
                    int warrantHits = 0;
                    try { warrantHits = OtbWarrantSystem.GetActiveForPlayer(veh).Count; }
                    catch { }
                    // Stored so the accent colour stays consistent between rebuilds.
                    _vehicleHits = warrantHits;

                    // Owner text is chosen in order: "you", then the registry's owner name, then
                    // "reported owner" when stolen, otherwise "unregistered".
                    string owner = mine ? "you" : "";
                    try { if (string.IsNullOrEmpty(owner)) owner = OtbVehicleRegistry.GetRegisteredOwnerName(veh); }
                    catch { }
                    if (string.IsNullOrEmpty(owner)) owner = stolen ? "reported owner" : "unregistered";
                    _vehicleLines = new List<string>
                    {
                        name + " | plate " + (string.IsNullOrEmpty(plate) ? "none" : plate),
                        "Owner: " + owner,
                        "Registry: " + (mine ? "registered" : (stolen ? "stolen flag" : "not in your name")),
                        "Insurance: " + (insured ? "current" : "past due"),
                        "Warrants: " + (warrantHits > 0 ? warrantHits + " active hit" + (warrantHits == 1 ? "" : "s") : "clear"),
                    };
                    // The optional impound row makes at most six rows, which is exactly what the
                    // 186 px card fits.
                    if (OtbImpoundSystem.Count > 0)
                        _vehicleLines.Add("Impound: " + OtbImpoundSystem.Count + " waiting");
                }

                // The footer shows the reason, either "vehicle check" or the text passed to
                // ShowVehicleCardNow.
                DrawListCard(CardX, VehicleY, CardW, 186, "VEHICLE STATUS",
                             _vehicleLines, _vehicleReason,
                             _vehicleHits > 0 ? OtbDesign.Warning : OtbDesign.Gold,
                             0.94f);
            }
            catch { }
        }

        /// <summary>
        /// The fade follows the fixed 6800 ms lifetime set by ShowCityMemoryCard.
        /// </summary>
        private static void DrawMemory(int now)
        {
            if (_memoryUntilMs == 0 || now > _memoryUntilMs) return;
            string zone = string.IsNullOrEmpty(_memoryZone) ? "city memory" : _memoryZone;
            DrawCard(CardX, MemoryY, CardW, 104,
                     string.IsNullOrEmpty(_memoryTitle) ? "CITY MEMORY" : _memoryTitle.ToUpperInvariant(),
                     _memoryBody, zone, OtbDesign.Magenta,
                     Fade(_memoryUntilMs - now, 6800));
        }

        private static void DrawCaseFile(int now)
        {
            if (_caseUntilMs == 0 || now > _caseUntilMs) return;
            // When the memory card is visible the case card drops to 512 (390 + 122), which leaves
            // 18 px below the 104 px memory card.
            int y = _memoryUntilMs != 0 && now <= _memoryUntilMs ? MemoryY + 122 : MemoryY;
            DrawCard(CardX, y, CardW, 112,
                     string.IsNullOrEmpty(_caseTitle) ? "CASE FILE" : _caseTitle.ToUpperInvariant(),
                     _caseBody, _caseFooter, OtbDesign.Info,
                     Fade(_caseUntilMs - now, 7000));
        }

        private static void DrawEarnedNpcTag(int now)
        {
            try
            {
                // The scan uses the cached nearby list and runs only every 700 ms.
                if (_lastNpcScanAtMs == 0 || now - _lastNpcScanAtMs > 700)
                {
                    _lastNpcScanAtMs = now;
                    _tagRecord = FindEarnedRecord();
                    // A failed scan sets the expiry to 0, which hides the tag at once.
                    _tagUntilMs = _tagRecord == null ? 0 : now + 1400;
                }

                if (_tagRecord == null || now > _tagUntilMs) return;

                string name = OtbCore.DisplayNameFor(_tagRecord, "Stranger");
                // Uses SoulArchetype when no tier is set; if both are empty the tier prefix is
                // left out.
                string tier = !string.IsNullOrEmpty(_tagRecord.Tier)
                              ? _tagRecord.Tier
                              : _tagRecord.SoulArchetype;
                // The count shown is clamped at 0, but the plural test uses the raw value. For
                // example, 1 gives "1 encounter" and 4 gives "4 encounters".
                string line = "Rep " + _tagRecord.RepWithMe + " | " + Math.Max(0, _tagRecord.EncounterCount) + " encounter" + (_tagRecord.EncounterCount == 1 ? "" : "s");
                if (!string.IsNullOrEmpty(tier)) line = tier + " | " + line;

                int w = 420;
                // Centres the 420 px tag horizontally: (1920 - 420) / 2 = 750.
                int x = (1920 - w) / 2;
                int y = 820;
                DrawRect(x + 5, y + 7, w, 64, Color.FromArgb(120, 0, 0, 0));
                DrawRect(x, y, w, 64, Color.FromArgb(206, 12, 14, 22));
                DrawRect(x, y, 4, 64, WithAlpha(OtbDesign.Gold, 0.95f));
                DrawText(name, x + 18, y + 10, 0.42f, OtbDesign.TextPrimary, Font.ChaletComprimeCologne);
                DrawText(line, x + 18, y + 38, 0.29f, OtbDesign.TextMuted);
            }
            catch { }
        }

        /// <summary>
        /// Picks the living ped nearest the player from OtbNearbyCache.GetCached(6f), skipping the
        /// player. The 999 starting distance is an upper bound any cached ped beats.
        /// </summary>
        private static OtbCore.NpcRecord FindEarnedRecord()
        {
            try
            {
                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists()) return null;
                Vector3 here = player.Position;
                Ped best = null;
                float bestDist = 999f;
                // Use the cached nearby scan instead of per-frame World.GetNearbyPeds.
                foreach (Ped ped in OtbNearbyCache.GetCached(6f))
                {
                    if (ped == null || !ped.Exists()) continue;
                    if (ped == player) continue;
                    try { if (ped.IsDead) continue; }
                    catch { }
                    float d = ped.Position.DistanceTo(here);
                    if (d < bestDist)
                    {
                        best = ped;
                        bestDist = d;
                    }
                }

                if (best == null) return null;
                OtbCore.NpcRecord record;
                // Only existing records are used; a ped without one gets no tag.
                if (!OtbCore.TryGetExistingRecord(best, out record) || record == null) return null;
                // Skipped only when every condition holds: under two encounters, zero rep, no
                // phone, no key events and tier "Stranger" in any case. A null tier becomes "", so
                // such a record still shows.
                if (record.EncounterCount < 2 && record.RepWithMe == 0 &&
                    string.IsNullOrEmpty(record.PhoneNumber) &&
                    (record.KeyEvents == null || record.KeyEvents.Count == 0) &&
                    string.Equals(record.Tier ?? "", "Stranger", StringComparison.OrdinalIgnoreCase))
                    return null;
                return record;
            }
            catch
            {
                return null;
            }
        }

        // ───────────────────── Drawing helpers ─────────────────────

        private static void DrawCard(int x, int y, int w, int h, string title, string body, string footer, Color accent, float alpha)
        {
            try
            {
                // Clamped to 0..1 so WithAlpha never scales above the design colour's own alpha.
                alpha = Math.Max(0f, Math.Min(1f, alpha));
                // Drop shadow offset by (5,7) at 42% of the card alpha.
                DrawRect(x + 5, y + 7, w, h, WithAlpha(Color.Black, alpha * 0.42f));
                DrawRect(x, y, w, h, WithAlpha(OtbDesign.ObsidianFloating, alpha));
                DrawRect(x, y, 4, h, WithAlpha(accent, alpha));
                DrawRect(x, y, w, 1, WithAlpha(OtbDesign.ObsidianBorder, alpha));

                DrawText(title ?? "", x + 18, y + 12, 0.38f, WithAlpha(OtbDesign.TextPrimary, alpha), Font.ChaletComprimeCologne);
                int yy = y + 44;
                // The body wraps to at most two rows of 47 characters, 20 px apart, starting 44 px
                // below the top.
                foreach (string line in Wrap(body, 47, 2))
                {
                    DrawText(line, x + 18, yy, 0.29f, WithAlpha(OtbDesign.TextMuted, alpha));
                    yy += 20;
                }
                // The footer sits 24 px above the bottom edge in the accent colour.
                if (!string.IsNullOrEmpty(footer))
                    DrawText(footer, x + 18, y + h - 24, 0.25f, WithAlpha(accent, alpha));
            }
            catch { }
        }

        private static void DrawListCard(int x, int y, int w, int h, string title, List<string> lines, string footer, Color accent, float alpha)
        {
            try
            {
                // Draws the frame, title and footer with an empty body, so the rows below take the
                // body area.
                DrawCard(x, y, w, h, title, "", footer, accent, alpha);
                int yy = y + 44;
                // Rows pass through Clean, so colour tokens in the cached text never reach the
                // screen.
                foreach (string raw in lines ?? new List<string>())
                {
                    DrawText(Clean(raw), x + 18, yy, 0.275f, WithAlpha(OtbDesign.TextMuted, alpha));
                    yy += 20;
                    // Rows stop once the next one would sit inside the footer band. For the 186 px
                    // vehicle card, rows start at y+44, and six 20 px rows fit above the footer at y+162.
                    if (yy > y + h - 30) break;
                }
            }
            catch { }
        }

        private static string Plate(Vehicle veh)
        {
            // A null plate from the native becomes an empty string, and the caller shows "none".
            try { return (Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? "").Trim(); }
            catch { return ""; }
        }

        private static string VehicleLabel(Vehicle veh)
        {
            try
            {
                // Uses the model's display name; null or empty gives "Vehicle".
                string name = Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, veh.Model.Hash);
                return string.IsNullOrEmpty(name) ? "Vehicle" : Clean(name);
            }
            catch { return "Vehicle"; }
        }

        /// <summary>
        /// Fades in over the first 250 ms and out over the last 350 ms. Example with duration 6800:
        /// remaining 6700 means used is 100, giving 0.4; remaining 200 gives about 0.57; a negative
        /// remaining clamps to 0.
        /// </summary>
        private static float Fade(int remaining, int duration)
        {
            if (duration <= 0) return 1f;
            if (remaining < 350) return Math.Max(0f, remaining / 350f);
            int used = duration - remaining;
            if (used < 250) return Math.Max(0f, used / 250f);
            return 1f;
        }

        private static string Clean(string s)
        {
            // Removes only the listed colour tokens and turns dashes into commas, so "Ok - done"
            // becomes "Ok, done".
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("~r~", "")
                .Replace("~g~", "")
                .Replace("~b~", "")
                .Replace("~o~", "")
                .Replace("~p~", "")
                .Replace("~y~", "")
                .Replace("~s~", "")
                .Replace("—", ", ")
                .Replace("–", ", ")
                .Replace(" - ", ", ")
                .Trim();
        }

        /// <summary>
        /// Fills lines word by word. A single word longer than maxChars still gets its own line.
        /// </summary>
        private static List<string> Wrap(string text, int maxChars, int maxLines)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            string[] words = text.Split(' ');
            string current = "";
            foreach (string word in words)
            {
                string w = word ?? "";
                // Empty pieces from repeated spaces are skipped.
                if (w.Length == 0) continue;
                string next = current.Length == 0 ? w : current + " " + w;
                if (next.Length > maxChars && current.Length > 0)
                {
                    lines.Add(current);
                    current = w;
                    // Once maxLines is full, the word that overflowed and every later word are
                    // dropped.
                    if (lines.Count >= maxLines) break;
                }
                else
                {
                    current = next;
                }
            }
            if (lines.Count < maxLines && current.Length > 0) lines.Add(current);
            // The last line is cut only if it is longer than maxChars - 3. With 47, a 46-character
            // line becomes 44 characters plus "...". Text dropped after a short last line gets no
            // marker.
            if (lines.Count == maxLines && lines[maxLines - 1].Length > maxChars - 3)
                lines[maxLines - 1] = lines[maxLines - 1].Substring(0, Math.Max(0, maxChars - 3)) + "...";
            return lines;
        }

        private static Color WithAlpha(Color c, float alphaMul)
        {
            // Scales the colour's own alpha and clamps the result to 0..255.
            int a = Math.Max(0, Math.Min(255, (int)(c.A * alphaMul)));
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        private static void DrawText(string text, int x, int y, float scale, Color color, Font font = Font.ChaletLondon, Alignment align = Alignment.Left)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                float nx = OtbUiSprites.NormX(x);
                float ny = OtbUiSprites.NormY(y);

                // Only four fonts are mapped; any other Font value falls back to the same value as
                // ChaletLondon.
                int font4 = 0;
                switch (font)
                {
                    case Font.ChaletLondon:          font4 = 0; break;
                    case Font.HouseScript:           font4 = 1; break;
                    case Font.ChaletComprimeCologne: font4 = 4; break;
                    case Font.Pricedown:             font4 = 7; break;
                }
                Function.Call(Hash.SET_TEXT_FONT, font4);

                float xs = OtbUiSprites.TextScale(scale);
                Function.Call(Hash.SET_TEXT_SCALE, xs, xs);
                Function.Call(Hash.SET_TEXT_COLOUR, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call(Hash.SET_TEXT_DROP_SHADOW);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                // Centring, justification and wrap are reset on every call, so each draw starts
                // from known settings before alignment is applied.
                Function.Call(Hash.SET_TEXT_CENTRE, false);
                Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, false);
                Function.Call(Hash.SET_TEXT_WRAP, 0f, 1f);
                if (align == Alignment.Center)
                {
                    Function.Call(Hash.SET_TEXT_CENTRE, true);
                }
                else if (align == Alignment.Right)
                {
                    Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
                    // For right alignment the wrap ends at nx, so the text's right edge lands at
                    // the given x.
                    Function.Call(Hash.SET_TEXT_WRAP, 0f, nx);
                }

                // The text goes in as one literal substring, so it is shown as given and not
                // looked up as a label.
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, nx, ny);
            }
            catch { }
        }

        private static void DrawRect(int x, int y, int w, int h, Color color)
        {
            // Coordinates stay in canvas pixels; OtbUiSprites does the conversion.
            try { OtbUiSprites.FillRect(x, y, w, h, color); }
            catch { }
        }
    }
}
