/*
 * Runs a single timed drug cook. TryStartCook checks the batch size, charges cash for materials
 * and fills the one shared CookState. Tick polls that state once a second until its game-time
 * deadline. Finish then rolls the bust chance and hands the yield to the player's carry, spilling
 * any remainder into the current safehouse stash. Every method reads and resets the same static
 * state, so only one batch can exist at a time. Save writes an active cook as XML, and Load
 * restores it and re-anchors the deadline to the real time elapsed since the recorded UTC start.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Linq;
using System.Windows.Forms;
using System.Speech.Synthesis;
using NativeUI;
using GTA.UI;
using System.Media;
using NAudio.Wave;
using GTA.Math;
using GTA.Native;
using System.Xml.Linq;

namespace RaldaLia
{
    // ============================================================
    // Instant-lab style cook: chemicals at safehouse (SHOPS DIALOG), cook timer, collect batch.
    // Cook yield: 56g → 50g, 28g → 25g product (~90% of ordered).
    // Each operation has its own INI knob (independent).
    // ============================================================
    internal static class OtbDrugLab
    {
        /// <summary>
        /// Holds the one in-flight batch. CookStartGameTime and CookEndGameTime are Game.GameTime
        /// milliseconds, which is why the wall-clock StartedUtc is kept alongside them for reloads.
        /// </summary>
        public sealed class CookState
        {
            public bool Active;
            public string DrugKey;
            public int OrderedGrams;
            public int YieldGrams;
            public int CookStartGameTime;
            public int CookEndGameTime;
            public string StartedUtc; // wall-clock anchor, survives save/reload across sessions
            public int DurationMs;
        }

        // ---------------- INI knobs ----------------
        public static bool Enabled = true;
        public static int CookMinutesReal = 10;       // real minutes of cooking per batch
        public static int MaterialCostDivisor = 56;   // chem $ per gram = max(1, dealerUnitPrice / this)
        public static int YieldPercent = 90;          // % of ordered grams that come out (56 → 50g)
        public static float BustChance = 0.05f;       // chance the batch is ruined and lost
        public static int MinGrams = 28;
        public static int MaxGrams = 112;
        public static int GramStep = 28;

        private static readonly CookState state = new CookState();

        /// <summary>
        /// Reads the COOK section, falling back to the current field values. It then clamps the
        /// divisor to at least 1 so the cost division cannot divide by zero, YieldPercent into
        /// 1..100, and GramStep to at least 1. MinGrams, MaxGrams and BustChance are used as read.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            Enabled = ini.GetValue<bool>("COOK", "ENABLED", true);
            CookMinutesReal = ini.GetValue<int>("COOK", "COOK_MINUTES", CookMinutesReal);
            MaterialCostDivisor = ini.GetValue<int>("COOK", "MATERIAL_COST_DIVISOR", MaterialCostDivisor);
            YieldPercent = ini.GetValue<int>("COOK", "YIELD_PCT", YieldPercent);
            BustChance = ini.GetValue<float>("COOK", "BUST_CHANCE", BustChance);
            MinGrams = ini.GetValue<int>("COOK", "MIN_GRAMS", MinGrams);
            MaxGrams = ini.GetValue<int>("COOK", "MAX_GRAMS", MaxGrams);
            GramStep = ini.GetValue<int>("COOK", "GRAM_STEP", GramStep);
            if (MaterialCostDivisor < 1) MaterialCostDivisor = 1;
            if (YieldPercent < 1) YieldPercent = 1;
            if (YieldPercent > 100) YieldPercent = 100;
            if (GramStep < 1) GramStep = 1;
        }

        // ---------------- cost model ----------------
        public static int MaterialCostPerGram(string drugKey)
        {
            int dealerUnit = LSL.GetDealerUnitPrice(drugKey);
            // Integer division truncates before the floor of 1 applies. A dealer unit price of
            // 1120 with divisor 56 gives 20 per gram, while a price of 30 gives 0, which becomes
            // 1.
            return Math.Max(1, dealerUnit / MaterialCostDivisor);
        }

        /// <summary>
        /// Linear in grams: 28 grams at 20 per gram costs 560.
        /// </summary>
        public static int MaterialCostFor(string drugKey, int grams) { return MaterialCostPerGram(drugKey) * grams; }

        /// <summary>Product grams produced from an ordered chemical load. 56 → 50g, 28 → 25g.</summary>
        public static int YieldFor(int grams)
        {
            // The cast truncates toward zero, so at 90 percent 56 gives 50.4 and becomes 50, and
            // 28 gives 25.2 and becomes 25. The floor of 1 keeps very small batches from yielding
            // nothing.
            int y = (int)(grams * (YieldPercent / 100f));
            return Math.Max(1, y);
        }

        /// <summary>True while a cook timer is running.</summary>
        public static bool IsCooking { get { return state.Active; } }

        // ---------------- start cook (called from SHOPS DIALOG) ----------------
        public static bool TryStartCook(string drugKey, int grams)
        {
            if (!Enabled) { Notify("~o~Cook:~s~ disabled in INI."); return false; }
            if (state.Active) { Notify("~o~Cook:~s~ a batch is already cooking. Collect it first."); return false; }
            // With the defaults 28/112/28, only 28, 56, 84 and 112 pass. A 30 gram order fails the
            // step check even though it is inside the range.
            if (grams < MinGrams || grams > MaxGrams || (GramStep > 0 && (grams % GramStep) != 0))
            {
                Notify("~o~Cook:~s~ invalid batch size.");
                return false;
            }

            // The resolved key, not the raw argument, is used for pricing and is stored in state,
            // so Finish and the save data see the canonical name.
            string resolved; if (!LSL.TryResolveDrugKey(drugKey, out resolved)) { Notify("~r~Cook:~s~ unknown product."); return false; }

            int matCost = MaterialCostFor(resolved, grams);

            // Player pays chems from cash.
            if (Game.Player.Money < matCost) { Notify("~r~Cook:~s~ need $" + LsFunctions.IntToMoney(matCost) + " for materials (you have $" + LsFunctions.IntToMoney(Game.Player.Money) + ")."); return false; }
            // Cash is taken only after every check has passed and before the state turns active,
            // so a rejected order costs nothing.
            Game.Player.Money -= matCost;

            int nowGT = Game.GameTime;
            // Minutes are clamped to at least 1, so the default 10 gives 600000 ms.
            int durMs = Math.Max(1, CookMinutesReal) * 60000;
            state.Active = true;
            state.DrugKey = resolved;
            state.OrderedGrams = grams;
            state.YieldGrams = YieldFor(grams);
            state.CookStartGameTime = nowGT;
            state.CookEndGameTime = nowGT + durMs;
            state.DurationMs = durMs;
            // The round-trip "o" format pairs with the RoundtripKind parse in
            // RebaseTimerAfterLoad.
            state.StartedUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            // A sound failure is swallowed so it cannot abort a cook that is already paid for and
            // started.
            try { LsFunctions.PlayTheSound(); } catch { }
            Notify("~g~Cook started:~s~ " + state.YieldGrams + "g " + resolved + " in ~y~" + CookMinutesReal + " min~s~. Cost ~r~$" + LsFunctions.IntToMoney(matCost) + "~s~.");
            return true;
        }

        // ---------------- per-frame ----------------
        public static void Tick()
        {
            // While disabled, an active cook is never finished. Its deadline stays fixed and is
            // checked again once the feature is back on.
            if (!Enabled) return;
            if (!state.Active) return;
            int now = Game.GameTime;
            // After a load, lastTickGameTime is 0, so the first check after RebaseTimerAfterLoad
            // runs at once.
            if (now - lastTickGameTime < 1000) return; // 1s ticks are plenty for a 10-real-min cook
            lastTickGameTime = now;
            if (now >= state.CookEndGameTime) Finish();
        }

        private static void Finish()
        {
            string drug = state.DrugKey;
            int qty = state.YieldGrams;
            bool busted = false;
            // A BustChance of 0.05 ruins about one batch in twenty. If the random source throws,
            // the batch counts as not busted.
            try { busted = BustChance > 0f && LSL.rnd.NextDouble() < BustChance; } catch { }

            if (busted)
            {
                Notify("~r~Cook ruined:~s~ the batch went bad (" + qty + "g " + drug + " lost).");
                ClearState();
                return;
            }

            // carry overflow goes to the current safehouse stash.
            int pocket = 0, bag = 0, overflow = 0;
            // If the carry call throws, the whole yield becomes overflow so it still gets a chance
            // at the stash.
            try { LSL.TryAddPlayerDrugCarry(drug, qty, out pocket, out bag, out overflow); }
            catch { overflow = qty; }

            if (overflow > 0)
            {
                // The stash is used only when HouseHandler reports a current house. Otherwise the
                // overflow is reported but stored nowhere.
                StashHouse inHouse = LSL.HouseHandler != null ? LSL.HouseHandler.CurrentHouse : null;
                if (inHouse != null)
                {
                    try
                    {
                        // The amount is added and then the house is saved so the change persists.
                        // If either step throws, the message reports the overflow as lost.
                        inHouse.AdjustDrugAmount(drug, overflow);
                        LSL.HouseHandler.SaveHouse(inHouse);
                        Notify("~b~Cook done:~s~ " + pocket + "g to pocket, " + bag + "g to gym bag, ~y~" + overflow + "g~s~ to safehouse stash.");
                    }
                    catch
                    {
                        Notify("~b~Cook done:~s~ " + pocket + "g pocket / " + bag + "g bag; " + overflow + "g lost (no stash room).");
                    }
                }
                else
                {
                    Notify("~o~Cook done:~s~ " + pocket + "g pocket / " + bag + "g bag. " + overflow + "g couldn't fit (carry full, not at a safehouse).");
                }
            }
            else
            {
                Notify("~g~Cook done:~s~ " + pocket + "g " + drug + " pocket-ready" + (bag > 0 ? " and " + bag + "g in the gym bag." : "."));
            }

            try { LsFunctions.PlayTheSound(); } catch { }
            // State is cleared on both the busted and the delivered path, which is what lets
            // TryStartCook accept the next batch.
            ClearState();
        }

        private static int lastTickGameTime = 0;

        private static void ClearState()
        {
            state.Active = false;
            state.DrugKey = null;
            state.OrderedGrams = 0;
            state.YieldGrams = 0;
            state.CookStartGameTime = 0;
            state.CookEndGameTime = 0;
            state.StartedUtc = null;
            state.DurationMs = 0;
        }

        /// <summary>
        /// Notification errors are swallowed so a UI failure never interrupts starting or finishing
        /// a cook.
        /// </summary>
        private static void Notify(string msg) { try { UI.Notify(msg); } catch { } }

        // ---------------- save / load ----------------
        public static XElement Save()
        {
            // When nothing is cooking, the element has no Cook child, and Load reads that as no
            // cook.
            XElement x = new XElement("OtbCook");
            if (state.Active)
                x.Add(new XElement("Cook",
                    new XAttribute("active", state.Active),
                    new XAttribute("drug", state.DrugKey ?? ""),
                    new XAttribute("ordered", state.OrderedGrams),
                    new XAttribute("yield", state.YieldGrams),
                    new XAttribute("startGT", state.CookStartGameTime),
                    new XAttribute("endGT", state.CookEndGameTime),
                    new XAttribute("durMs", state.DurationMs),
                    new XAttribute("startedUtc", state.StartedUtc ?? "")));
            return x;
        }

        /// <summary>Loaded active cook stays active; if real time elapsed since StartedUtc, completes on next tick.</summary>
        public static void Load(XElement el)
        {
            // Starts from a cleared state, so an in-memory cook never survives a load, including
            // on null input or a missing Cook child.
            ClearStateSilent();
            if (el == null) return;
            XElement c = el.Element("Cook");
            if (c == null) return;
            try
            {
                bool active = (bool?)c.Attribute("active") ?? false;
                if (!active) return;
                state.Active = true;
                state.DrugKey = (string)c.Attribute("drug") ?? "";
                state.OrderedGrams = (int?)c.Attribute("ordered") ?? 0;
                state.YieldGrams = (int?)c.Attribute("yield") ?? 0;
                state.CookStartGameTime = (int?)c.Attribute("startGT") ?? 0;
                state.CookEndGameTime = (int?)c.Attribute("endGT") ?? 0;
                // A record without durMs takes the current COOK_MINUTES setting.
                state.DurationMs = (int?)c.Attribute("durMs") ?? (Math.Max(1, CookMinutesReal) * 60000);
                state.StartedUtc = (string)c.Attribute("startedUtc") ?? "";
                // A record with no drug key or no positive yield is discarded rather than left to
                // finish with nothing.
                if (string.IsNullOrEmpty(state.DrugKey) || state.YieldGrams <= 0) { ClearStateSilent(); return; }

                // Re-anchor game-time window to real elapsed wall-clock since cook start.
                RebaseTimerAfterLoad();
            }
            catch { ClearStateSilent(); }
        }

        /// <summary>
        /// Only the wall-clock start decides the remaining time, and the saved game-time values are
        /// replaced. For example, a 600000 ms cook started 4 real minutes ago keeps 360000 ms, so
        /// it ends 6 minutes of game time from now. More than the full duration elapsed gives 0, so
        /// the cook finishes on the next Tick. A start time in the future counts as no time
        /// elapsed, and a missing or unparsable start restarts the full duration.
        /// </summary>
        private static void RebaseTimerAfterLoad()
        {
            int nowGT = Game.GameTime;
            long remainingMs = state.DurationMs;
            DateTime started;
            if (!string.IsNullOrEmpty(state.StartedUtc) && DateTime.TryParse(state.StartedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out started))
            {
                long elapsed = (long)(DateTime.UtcNow - started).TotalMilliseconds;
                if (elapsed < 0) elapsed = 0;
                remainingMs = state.DurationMs - elapsed;
            }
            else
            {
                remainingMs = state.DurationMs;
            }
            if (remainingMs < 0) remainingMs = 0;
            state.CookStartGameTime = nowGT;
            // Math.Min keeps the long-to-int cast from overflowing.
            state.CookEndGameTime = nowGT + (int)Math.Min(remainingMs, int.MaxValue);
            lastTickGameTime = 0;
        }

        private static void ClearStateSilent()
        {
            state.Active = false;
            state.DrugKey = null;
            state.OrderedGrams = 0;
            state.YieldGrams = 0;
            state.CookStartGameTime = 0;
            state.CookEndGameTime = 0;
            state.StartedUtc = null;
            state.DurationMs = 0;
        }
    }
}
