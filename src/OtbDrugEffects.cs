/*
 * Keeps a list of the player's active drug doses and turns them into gameplay changes. Use looks
 * up a profile in a case-insensitive table, takes the grams from inventory and rolls for overdose.
 * Otherwise it adds a timed ActiveEffect, replacing any earlier dose of the same drug. OnTick,
 * called every frame, moves each effect from high to comedown to expiry, multiplies the movement
 * factors of all effects together, sets accuracy and drains health once a second. ClearAll resets
 * the multipliers, BuildContextSection describes the current doses as text, and Save and Load
 * carry the effect list through XML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Drug-effect engine: maps gram-based substances to in-game visual + movement
    /// modifiers so the player FEELS impairment rather than just seeing a line in the
    /// context pack. Effects last for a set duration per drug, with a comedown
    /// afterward. NPCs also see the high (via the context section) and react.
    ///
    /// IMPLEMENTATION: screen-effect and movement natives are invoked through the
    /// generic Function.Call(Hash, args).
    /// </summary>
    internal static class OtbDrugEffects
    {
        /// <summary>
        /// Static tuning for one substance. Instances live only in the Profiles table, and the
        /// shown code only reads their fields.
        /// </summary>
        public sealed class DrugProfile
        {
            /// <summary>
            /// Canonical spelling, used both as the inventory key and as ActiveEffect.DrugName, so
            /// a lowercase argument to Use still maps to one stored name.
            /// </summary>
            public string Name;
            public int HighDurationMs;          // how long the effect sticks
            public int ComedownDurationMs;      // intensity taper after the high ends
            public float SprintMult;             // 1.0 = normal; >1 = faster
            public float MoveRateMult;           // 1.0 = normal; >1 = faster
            public float AimAccuracyDelta;       // -X = shakier; +X = (rare) sharpened
            public float DamageResistance;       // 0..1; higher = take less damage
            public float HpDrainPerSecHigh;      // negative = drains HP while high
            public float HpDrainPerSecCool;      // drain during comedown
            public float SprintMultCool;          // comedown sprint (typically lower)
            public float MoveRateMultCool;        // comedown move rate
            public string ScreenEffectHigh;      // GTA visual while high
            public string ScreenEffectCool;      // GTA visual during comedown
            public int OverdoseChancePct;        // base % chance per heavy hit
            public int GramsPerUse;              // typically 1g
            public bool SlowMoOnHit;             // rare hero-hit moment for heroin/fent
        }

        /// <summary>
        /// One running dose. Times are absolute Game.GameTime stamps in milliseconds, so each phase
        /// check is a plain comparison with the current clock.
        /// </summary>
        public sealed class ActiveEffect
        {
            public string DrugName;
            public int StartedAtGameTime;
            public int HighEndsAt;
            public int ComedownEndsAt;
            /// <summary>
            /// Set once, when HighEndsAt passes, and never set back, so an effect only moves
            /// forward through its phases.
            /// </summary>
            public bool InComedown;
            /// <summary>
            /// Name of the screen effect currently started for this dose, or empty.
            /// ApplyScreenEffect and ClearScreenEffect read it so they stop the right effect.
            /// </summary>
            public string ActiveScreenEffect = "";
        }

        public static bool Enabled = true;

        // -------- per-drug profile table --------
        // Numbers tuned to feel distinct per substance. Weed subtle, cocaine/crack
        // stamina, meth nonstoppable, heroin cool, fent close-call territory.
        private static readonly Dictionary<string, DrugProfile> Profiles = new Dictionary<string, DrugProfile>(StringComparer.OrdinalIgnoreCase)
        {
            { "Weed",     new DrugProfile { Name = "Weed",     HighDurationMs = 300000,  ComedownDurationMs = 120000,
                               SprintMult = 0.92f, MoveRateMult = 0.95f,
                               AimAccuracyDelta = -10f, DamageResistance = 0.05f,
                               HpDrainPerSecHigh = 0f, HpDrainPerSecCool = 0f,
                               SprintMultCool = 0.97f, MoveRateMultCool = 0.97f,
                               ScreenEffectHigh = "DrugsMichaelAliensFightIn", ScreenEffectCool = "",
                               OverdoseChancePct = 0, GramsPerUse = 1, SlowMoOnHit = false } },
            { "Cocaine",  new DrugProfile { Name = "Cocaine",  HighDurationMs = 180000,  ComedownDurationMs = 240000,
                               SprintMult = 1.18f, MoveRateMult = 1.12f,
                               AimAccuracyDelta = 15f, DamageResistance = 0.10f,
                               HpDrainPerSecHigh = 0f, HpDrainPerSecCool = -0.5f,
                               SprintMultCool = 0.80f, MoveRateMultCool = 0.85f,
                               ScreenEffectHigh = "Rampage", ScreenEffectCool = "DeathFailMPDark",
                               OverdoseChancePct = 2, GramsPerUse = 1, SlowMoOnHit = false } },
            { "Crack",    new DrugProfile { Name = "Crack",    HighDurationMs = 90000,   ComedownDurationMs = 300000,
                               SprintMult = 1.25f, MoveRateMult = 1.15f,
                               AimAccuracyDelta = 20f, DamageResistance = 0.15f,
                               HpDrainPerSecHigh = 0f, HpDrainPerSecCool = -1.0f,
                               SprintMultCool = 0.70f, MoveRateMultCool = 0.78f,
                               ScreenEffectHigh = "Rampage", ScreenEffectCool = "DeathFailMPDark",
                               OverdoseChancePct = 5, GramsPerUse = 1, SlowMoOnHit = false } },
            { "Meth",     new DrugProfile { Name = "Meth",     HighDurationMs = 480000,  ComedownDurationMs = 360000,
                               SprintMult = 1.30f, MoveRateMult = 1.20f,
                               AimAccuracyDelta = 10f, DamageResistance = 0.10f,
                               HpDrainPerSecHigh = -0.3f, HpDrainPerSecCool = -0.8f,
                               SprintMultCool = 0.65f, MoveRateMultCool = 0.75f,
                               ScreenEffectHigh = "DrugsMichaelAliensFightIn", ScreenEffectCool = "DeathFailMPDark",
                               OverdoseChancePct = 3, GramsPerUse = 1, SlowMoOnHit = false } },
            { "Heroin",   new DrugProfile { Name = "Heroin",   HighDurationMs = 240000,  ComedownDurationMs = 360000,
                               SprintMult = 0.85f, MoveRateMult = 0.85f,
                               AimAccuracyDelta = -5f, DamageResistance = 0.50f,
                               HpDrainPerSecHigh = 0f, HpDrainPerSecCool = -0.5f,
                               SprintMultCool = 0.85f, MoveRateMultCool = 0.85f,
                               ScreenEffectHigh = "ChopVision", ScreenEffectCool = "DeathFailMPDark",
                               OverdoseChancePct = 8, GramsPerUse = 1, SlowMoOnHit = true } },
            { "Fentanyl", new DrugProfile { Name = "Fentanyl", HighDurationMs = 90000,   ComedownDurationMs = 240000,
                               SprintMult = 0.80f, MoveRateMult = 0.80f,
                               AimAccuracyDelta = -15f, DamageResistance = 0.70f,
                               HpDrainPerSecHigh = 0f, HpDrainPerSecCool = -1.5f,
                               SprintMultCool = 0.80f, MoveRateMultCool = 0.80f,
                               ScreenEffectHigh = "ChopVision", ScreenEffectCool = "DeathFailMPDark",
                               OverdoseChancePct = 20, GramsPerUse = 1, SlowMoOnHit = true } },
        };

        /// <summary>
        /// Holds at most one entry per drug name, because Use removes any earlier dose of the same
        /// drug before adding the new one. Use, OnTick, ClearAll and Load all modify it.
        /// </summary>
        private static readonly List<ActiveEffect> active = new List<ActiveEffect>();

        // -------- public surface --------

        public static bool AnyActive()
        {
            try { return active != null && active.Count > 0; }
            catch { return false; }
        }

        public static bool AnyInHighPhase()
        {
            try
            {
                if (active == null) return false;
                // The first entry not yet in comedown makes the answer true; an empty list gives
                // false.
                foreach (ActiveEffect eff in active)
                    if (!eff.InComedown) return true;
                return false;
            }
            catch { return false; }
        }

        public static string ActiveSummary()
        {
            try
            {
                // Returns an empty string when nothing is active, so callers can append the result
                // without checking.
                if (active == null || active.Count == 0) return "";
                List<string> parts = new List<string>();
                // Produces text such as "Cocaine, Weed (comedown)".
                foreach (ActiveEffect eff in active)
                    parts.Add(eff.DrugName + (eff.InComedown ? " (comedown)" : ""));
                return string.Join(", ", parts);
            }
            catch { return ""; }
        }

        /// <summary>Apply a drug to the player. Deducts inventory, fires overdose check,
        /// schedules high + comedown effects.</summary>
        public static bool Use(string drugName)
        {
            if (!Enabled) return false;
            if (string.IsNullOrEmpty(drugName)) return false;
            DrugProfile profile;
            // Unknown names are rejected before any inventory is touched.
            if (!Profiles.TryGetValue(drugName, out profile)) return false;

            int have = 0;
            // If the inventory read throws, have stays 0, and the check below then refuses the
            // dose.
            try { have = LSL.GetPlayerInventoryAmount(profile.Name); } catch { }
            if (have < profile.GramsPerUse)
            {
                try { UI.Notify("~r~Not enough " + profile.Name + ".~s~ Need " + profile.GramsPerUse + "g, have " + have + "g."); } catch { }
                return false;
            }
            // The grams are taken before the overdose roll, so an overdose still uses up the dose.
            try { LSL.TrySetPlayerInventoryAmount(profile.Name, have - profile.GramsPerUse); } catch { }

            // Overdose roll BEFORE applying the high — heavy hits kill.
            if (profile.OverdoseChancePct > 0 && LSL.rnd.Next(0, 100) < profile.OverdoseChancePct)
            {
                // Next(0, 100) returns 0 to 99, so a roll below the percent fires that many times
                // in a hundred; Fentanyl's 20 fires on 0 through 19. This path returns true but
                // adds no ActiveEffect, so no high follows the overdose.
                TriggerOverdose(profile);
                return true;
            }

            int now = Game.GameTime;
            // Example: Cocaine used at GameTime 10000 gives HighEndsAt 190000 and ComedownEndsAt
            // 430000.
            var effNew = new ActiveEffect
            {
                DrugName = profile.Name,
                StartedAtGameTime = now,
                HighEndsAt = now + profile.HighDurationMs,
                ComedownEndsAt = now + profile.HighDurationMs + profile.ComedownDurationMs,
                InComedown = false,
                ActiveScreenEffect = ""
            };
            // If a previous effect of the same drug is still active, reset its timer
            // (don't double-stack — additive HP drain would kill the player).
            try
            {
                // The loop walks backwards so RemoveAt does not shift an index it has yet to
                // visit. The old dose's screen effect is stopped first so it does not keep running
                // untracked.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(active[i].DrugName, profile.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        ClearScreenEffect(active[i]);
                        active.RemoveAt(i);
                    }
                }
            }
            catch { }
            active.Add(effNew);
            // ApplyScreenEffect returns early on an empty name, so a profile without a high effect
            // starts nothing here.
            ApplyScreenEffect(effNew, profile.ScreenEffectHigh);

            // Heroin/fentanyl produce a hero-moment slow-mo for a second after the hit.
            if (profile.SlowMoOnHit)
            {
                try
                {
                    // Sends 0.4 now and schedules 1.0 for 1000 ms later through PremiumLiveDialog.
                    GTA.Native.Function.Call(NativeHashHelper.FromLong(2107831375318018078L), 0.4f);
                    PremiumLiveDialog.ScheduleInPublic(1000, () =>
                    {
                        try { GTA.Native.Function.Call(NativeHashHelper.FromLong(2107831375318018078L), 1.0f); } catch { }
                    });
                }
                catch { }
            }
            // Integer division rounds down: the 90000 ms of Crack and Fentanyl reports 1 min, and
            // Weed's 300000 reports 5.
            try { UI.Notify("~p~You hit the " + profile.Name + ".~s~ Effects active for " + (profile.HighDurationMs / 60000) + " min."); } catch { }
            return true;
        }

        private static void TriggerOverdose(DrugProfile profile)
        {
            try { UI.Notify("~r~OVERDOSE.~s~ You hit too hard."); } catch { }
            // Force ragdoll + big HP hit + dark screen. Simple but lethal.
            Ped p = null;
            try { p = LSL.player.Character; } catch { }
            // With no player, the notice still shows but nothing else happens.
            if (p == null || !p.Exists()) return;
            try { GTA.Native.Function.Call(NativeHashHelper.FromLong(-5865380420870110134L), p, 30000, 30000, 0, true, true, false); } catch { }
            // Health is floored at 1: 100 drops to 40, and 50 drops to 1.
            try { p.Health = Math.Max(1, p.Health - 60); } catch { }
            // Darkness effect kept briefly so the player can recover visually.
            try { ApplyScreenEffect(null, "DeathFailMPDark", 30000); } catch { }
        }

        /// <summary>
        /// Clock stamp of the last drain. Because it starts at 0, the first tick after the clock
        /// passes 1000 ms drains at once.
        /// </summary>
        private static int lastHpDrainTickAt = 0;
        /// <summary>
        /// Fraction of a hit point that is owed but not yet subtracted. After each drain it is
        /// below 1.
        /// </summary>
        private static float hpDrainCarry = 0f;

        public static void OnTick()
        {
            if (!Enabled) return;
            // With no effects, OnTick does nothing. The multipliers are therefore reset only by
            // the ClearAll below, on the tick the last effect ends.
            if (active.Count == 0) return;
            try
            {
                int now = Game.GameTime;
                Ped p = LSL.player?.Character;
                if (p == null || !p.Exists()) return;
                // The gap must be strictly more than 1000 ms, so at a steady frame rate drains
                // land one frame over a second apart.
                bool shouldDrainThisTick = (now - lastHpDrainTickAt) > 1000;
                if (shouldDrainThisTick) lastHpDrainTickAt = now;

                // Aggregate effects across all active drugs. Multiply sprint/move rates
                // (cumulative with weed-while-cocaine mixing), add aim jitter, sum HP drain.
                float sprintMultFactor = 1.0f;
                float moveRateMultFactor = 1.0f;
                float aimDelta = 0f;
                float resistSum = 0f;
                float hpDrain = 0f;

                // The backward loop lets entries be removed mid-walk. One entry can pass both
                // phase checks in a single tick when the clock is already past ComedownEndsAt, for
                // example after a long pause; it then shows the comedown notice and the end notice
                // together.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    ActiveEffect eff = active[i];
                    DrugProfile prof;
                    // A name missing from Profiles, such as one read by Load, is dropped without a
                    // notice.
                    if (!Profiles.TryGetValue(eff.DrugName, out prof))
                    {
                        ClearScreenEffect(eff);
                        active.RemoveAt(i);
                        continue;
                    }

                    // Transition to comedown
                    if (!eff.InComedown && now >= eff.HighEndsAt)
                    {
                        eff.InComedown = true;
                        ApplyScreenEffect(eff, prof.ScreenEffectCool);
                        try { UI.Notify("~o~Comedown:~s~ " + prof.Name + " effects wearing off."); } catch { }
                    }
                    // End effect entirely
                    if (eff.InComedown && now >= eff.ComedownEndsAt)
                    {
                        ClearScreenEffect(eff);
                        active.RemoveAt(i);
                        try { UI.Notify("~b~" + prof.Name + " effects ended.~s~"); } catch { }
                        continue;
                    }

                    if (!eff.InComedown)
                    {
                        // The factors multiply: Cocaine high (1.18) with Weed high (0.92) gives a
                        // sprint factor of about 1.086.
                        sprintMultFactor *= prof.SprintMult;
                        moveRateMultFactor *= prof.MoveRateMult;
                        aimDelta += prof.AimAccuracyDelta;
                        resistSum += prof.DamageResistance;
                        hpDrain += prof.HpDrainPerSecHigh;
                    }
                    else
                    {
                        // Comedown changes no aim and no resistance; it only slows movement and
                        // adds drain.
                        sprintMultFactor *= prof.SprintMultCool;
                        moveRateMultFactor *= prof.MoveRateMultCool;
                        hpDrain += prof.HpDrainPerSecCool;
                    }
                }

                // When the last dose expires this tick, the multipliers are reset to normal.
                if (active.Count == 0) { ClearAll(); return; }

                // Player sprint + move-rate multipliers are re-applied every tick.
                try { GTA.Native.Function.Call(NativeHashHelper.FromLong(7905078105765137929L), Game.Player.Handle, sprintMultFactor); } catch { }
                // Both multipliers are sent every tick, so while any effect is active they
                // overwrite whatever the game held before.
                try { GTA.Native.Function.Call(NativeHashHelper.FromLong(602347721261201873L), p, moveRateMultFactor); } catch { }
                // Aim accuracy shifted by the combined delta, clamped to 0..100.
                if (aimDelta != 0f)
                {
                    // Accuracy is 50 plus the summed delta: Weed high (-10) with Cocaine high
                    // (+15) gives 55, and Fentanyl high alone gives 35. A sum of exactly zero
                    // leaves accuracy untouched.
                    try { p.Accuracy = (int)Math.Max(0, Math.Min(100, 50f + aimDelta)); } catch { }
                }

                // 1Hz HP drain (applied once per second regardless of frame rate).
                if (shouldDrainThisTick && hpDrain < 0f)
                {
                    try
                    {
                        // Fractional drains accumulate across seconds. For example, Meth's high
                        // drain of -0.3 costs 1 HP roughly every three to four seconds.
                        hpDrainCarry += -hpDrain;
                        // Example: Fentanyl's comedown drains 1.5 a second, so seconds alternate
                        // between 1 HP and 2 HP, with the carry going 0.5, then 2.0.
                        int dmg = (int)Math.Floor(hpDrainCarry);
                        hpDrainCarry -= dmg;
                        // The floor of 1 keeps the drain from killing the player.
                        if (dmg > 0) p.Health = Math.Max(1, p.Health - dmg);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static void ClearAll()
        {
            try
            {
                // Stops each tracked screen effect before emptying the list. The overdose darkness
                // has no ActiveEffect, so it is not in the list.
                foreach (ActiveEffect eff in active) ClearScreenEffect(eff);
                active.Clear();
                Ped p = LSL.player?.Character;
                if (p != null && p.Exists())
                {
                    try { GTA.Native.Function.Call(NativeHashHelper.FromLong(7905078105765137929L), Game.Player.Handle, 1.0f); } catch { }
                    try { GTA.Native.Function.Call(NativeHashHelper.FromLong(602347721261201873L), p, 1.0f); } catch { }
                }
            }
            catch { }
        }

        // -------- screen effect helpers (raw native invocation) --------

        private static void ApplyScreenEffect(ActiveEffect eff, string effectName, int durationMs = 0)
        {
            // An empty name, such as Weed's comedown effect, leaves whatever effect this dose
            // already had in place.
            if (string.IsNullOrEmpty(effectName)) return;
            try
            {
                // Clear any existing screen effect of the prior phase before applying.
                if (eff != null && !string.IsNullOrEmpty(eff.ActiveScreenEffect) && eff.ActiveScreenEffect != effectName)
                {
                    try { GTA.Native.Function.Call(NativeHashHelper.FromLong(0x068E835A1D0DC0E3L), eff.ActiveScreenEffect); }
                    catch { }
                }
                // Start the effect (name, duration, looped)
                GTA.Native.Function.Call(NativeHashHelper.FromLong(0x2206BF9A37B7F724L), effectName, durationMs, false);
                // Only a non-null eff records the name. With a null eff, as from TriggerOverdose,
                // the started effect is not recorded anywhere.
                if (eff != null) eff.ActiveScreenEffect = effectName;
            }
            catch { }
        }

        private static void ClearScreenEffect(ActiveEffect eff)
        {
            // Clearing twice does nothing more, because the name is blanked after the first call.
            if (eff == null || string.IsNullOrEmpty(eff.ActiveScreenEffect)) return;
            try { GTA.Native.Function.Call(NativeHashHelper.FromLong(0x068E835A1D0DC0E3L), eff.ActiveScreenEffect); }
            catch { }
            eff.ActiveScreenEffect = "";
        }

        // -------- context injection --------

        public static string BuildContextSection()
        {
            // Returns an empty string when disabled or idle, so the caller's context gets no
            // header.
            if (!Enabled || active.Count == 0) return "";
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== PLAYER IS CURRENTLY HIGH (you can see it) ===");
                foreach (ActiveEffect eff in active)
                {
                    // Writes one line per dose, worded by its phase.
                    string phase = eff.InComedown ? "coming down off" : "high on";
                    sb.AppendLine("- The player is " + phase + " " + eff.DrugName +
                                  " right now. React to it — it's visible in their eyes, their pace, their behavior.");
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        // -------- persistence --------

        public static XElement Save()
        {
            try
            {
                XElement root = new XElement("OtbDrugEffects");
                foreach (ActiveEffect eff in active)
                {
                    // The attribute names are short; Load reads these same keys, so renaming one
                    // means changing both.
                    root.Add(new XElement("E",
                        new XAttribute("d", eff.DrugName ?? ""),
                        new XAttribute("st", eff.StartedAtGameTime),
                        new XAttribute("he", eff.HighEndsAt),
                        new XAttribute("ce", eff.ComedownEndsAt),
                        new XAttribute("ic", eff.InComedown),
                        new XAttribute("se", eff.ActiveScreenEffect ?? "")));
                }
                return root;
            }
            catch { return new XElement("OtbDrugEffects"); }
        }

        public static void Load(XElement el)
        {
            if (el == null) return;
            try
            {
                // ClearAll runs first so loaded doses replace the current ones rather than join
                // them; the multipliers stay normal until the next OnTick.
                ClearAll();
                foreach (XElement kid in el.Elements("E"))
                {
                    // Each element has its own try, so one bad element is skipped without losing
                    // the rest.
                    try
                    {
                        // An explicit XAttribute cast yields null for a missing attribute, and the
                        // ?? fallbacks turn that into a default, so a partial element still loads.
                        var eff = new ActiveEffect
                        {
                            DrugName = (string)kid.Attribute("d") ?? "",
                            StartedAtGameTime = (int?)kid.Attribute("st") ?? 0,
                            HighEndsAt = (int?)kid.Attribute("he") ?? 0,
                            ComedownEndsAt = (int?)kid.Attribute("ce") ?? 0,
                            InComedown = (bool?)kid.Attribute("ic") ?? false,
                            ActiveScreenEffect = (string)kid.Attribute("se") ?? ""
                        };
                        // A dose stamped on an earlier session's clock is moved to start now, so
                        // it does not last until the restarted timer catches up.
                        int shift = Math.Min(0, Game.GameTime - eff.StartedAtGameTime);
                        // Example: a saved start of 500000 with a current clock of 20000 gives a
                        // shift of -480000, moving the start to 20000 and both end times by the
                        // same amount. A start earlier than the clock gives a shift of 0, keeping
                        // the stamps.
                        eff.StartedAtGameTime += shift;
                        eff.HighEndsAt += shift;
                        eff.ComedownEndsAt += shift;
                        // Entries without a drug name are not added to the list.
                        if (!string.IsNullOrEmpty(eff.DrugName)) active.Add(eff);
                        // Re-apply the screen effect if the session resumes mid-high.
                        if (!string.IsNullOrEmpty(eff.ActiveScreenEffect))
                            try { GTA.Native.Function.Call(NativeHashHelper.FromLong(0x2206BF9A37B7F724L), eff.ActiveScreenEffect, 0, false); } catch { }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
