/*
 * Keeps per-ped lists of unfinished threads (debts, credits, promises, asks, grudges, bonds) on
 * the NPC record and turns the hottest of them into a prompt section. Open and OpenFromLlm add a
 * loop or merge it into a matching active one, then cap the list size. ResolveByKind and
 * BreakByKind close the newest active loop of a kind and adjust the ped's personal rep.
 * BuildContextSection filters active loops by cooldown and staleness, sorts them by effective
 * heat, which grows with game minutes since opening, and stamps each line it emits so later calls
 * skip it. Settings are shared static fields that LoadFromIni overwrites.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace RaldaLia
{
    internal static class OtbOpenLoops
    {
        /// <summary>
        /// Game time in ms counted as one game minute; every minute-based setting is multiplied by
        /// or divided by this.
        /// </summary>
        private const int GAME_MIN_MS = 2000;

        // config knobs (read from "OTB_LOOPS" ini section)
        public static bool LoopsEnabled = true;
        public static int MaxLoopsPerPed = 6;
        public static int HeatRisePerGameMin = 2;         // heat/loop per game minute
        public static int MentionCooldownGameMin = 20;    // a nudged loop re-injects only after this long
        public static int MaxInjectedPerTurn = 2;
        public static int BondStaleAfterGameMin = 120;
        public static double DecayBondPerGameMin = 1.0;

        /// <summary>
        /// Each key is read in its own try, so a bad value leaves only that field at its previous
        /// value. Counts that would break selection are floored at 1, the rest at 0; the decay rate
        /// is read as float and widened.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { LoopsEnabled = ini.GetValue<bool>("OTB_LOOPS", "LOOPS_ON", true); } catch { }
            try { MaxLoopsPerPed = Math.Max(1, ini.GetValue<int>("OTB_LOOPS", "MAX_LOOPS_PER_PED", 6)); } catch { }
            try { HeatRisePerGameMin = Math.Max(0, ini.GetValue<int>("OTB_LOOPS", "HEAT_RISE_PER_GAME_MIN", 2)); } catch { }
            try { MentionCooldownGameMin = Math.Max(0, ini.GetValue<int>("OTB_LOOPS", "MENTION_COOLDOWN_GAME_MIN", 20)); } catch { }
            try { MaxInjectedPerTurn = Math.Max(1, ini.GetValue<int>("OTB_LOOPS", "MAX_INJECTED_PER_TURN", 2)); } catch { }
            try { BondStaleAfterGameMin = Math.Max(1, ini.GetValue<int>("OTB_LOOPS", "BOND_STALE_AFTER_GAME_MIN", 120)); } catch { }
            try { DecayBondPerGameMin = Math.Max(0.0, ini.GetValue<float>("OTB_LOOPS", "DECAY_BOND_PER_GAME_MIN", 1.0f)); } catch { }
        }

        // called when a loaded record gets its loops back (defensive: clamp + normalize)
        public static void NormalizeOnLoad(OtbLoop lp)
        {
            if (lp == null) return;
            try
            {
                // If GameTime throws, now stays 0, and any positive stamp below is then treated as
                // being in the future.
                int now = 0;
                try { now = Game.GameTime; } catch { }
                if (lp.Heat > 100) lp.Heat = (byte)100;
                // A stamp ahead of the clock is pulled back to one game minute before now, so its
                // elapsed time starts near one minute instead of zero; e.g. now 10000 gives 8000.
                if (lp.OpenedGameTime > now) lp.OpenedGameTime = Math.Max(0, now - GAME_MIN_MS);
                // Zero is what BuildContextSection reads as never mentioned, so this loop is
                // eligible right away.
                if (lp.LastNudgedGameTime > now) lp.LastNudgedGameTime = 0;
                if (string.IsNullOrEmpty(lp.Subject)) lp.Subject = "";
            }
            catch { }
        }

        // severity 0..4  ->  weight 0.6 .. 1.6
        private static double SeverityWeight(byte sev)
        {
            // Severity is clamped to 0..4 before weighting; e.g. severity 2 gives 0.6 + 0.5 = 1.1,
            // and anything above 4 gives 1.6.
            return 0.6 + (Math.Max(0, Math.Min(4, (int)sev)) * 0.25);
        }

        // game minutes elapsed since the given game time
        private static double GameMinSince(int sinceGameTime)
        {
            try
            {
                int now = Game.GameTime;
                // A clock at or behind the stamp yields 0 rather than negative minutes.
                if (now <= sinceGameTime) return 0.0;
                return (now - sinceGameTime) / (double)GAME_MIN_MS;
            }
            catch { return 0.0; }
        }

        // effective heat now: base heat + rise*gameMin*severityWeight, minus BOND decay, clamp 0..100
        public static int EffectiveHeat(OtbLoop lp)
        {
            if (lp == null) return 0;
            try
            {
                // Computed fresh on every call; stored Heat is never changed here. Example: Heat
                // 45, severity 2, rise 2, opened 20 game minutes ago gives 45 + 2*20*1.1 = 89; a
                // Bond with decay 1.0 would drop to 69.
                double elapsedGameMin = GameMinSince(lp.OpenedGameTime);
                double weight = SeverityWeight(lp.Severity);
                double heat = lp.Heat + (HeatRisePerGameMin * elapsedGameMin * weight);
                if (lp.Kind == LoopKind.Bond)
                    heat -= DecayBondPerGameMin * elapsedGameMin;
                if (heat < 0.0) heat = 0.0;
                if (heat > 100.0) heat = 100.0;
                return (int)Math.Round(heat);
            }
            catch { return lp.Heat; }
        }

        /// <summary>
        /// Resolved and Broken loops stay in the list but are skipped by dedupe, closing and prompt
        /// building, and are evicted first.
        /// </summary>
        private static bool IsActive(OtbLoop lp)
        {
            return lp != null && (lp.State == LoopState.Open || lp.State == LoopState.Nudged);
        }

        // open a loop on ped (creates/gets record). dedupes on (Kind + subject), else evicts down to MaxLoopsPerPed.
        public static OtbLoop Open(Ped ped, LoopKind kind, string subject, sbyte charge, byte severity, int amount = 0)
        {
            // Returns null when disabled, when the ped or record is missing, or when anything
            // throws.
            if (!LoopsEnabled || ped == null) return null;
            try
            {
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(ped);
                if (rec == null) return null;
                if (rec.Loops == null) rec.Loops = new List<OtbLoop>();

                // Trimmed and cut to 70 characters before the dedupe comparison, so subjects
                // differing only past that point merge.
                string safeSubject = (subject ?? "").Trim();
                if (safeSubject.Length > 70) safeSubject = safeSubject.Substring(0, 70);

                // dedupe: same Kind + same subject (ignore case) reopens the existing active loop
                foreach (OtbLoop existing in rec.Loops)
                {
                    if (!IsActive(existing)) continue;
                    if (existing.Kind != kind) continue;
                    // A match only gains 5 stored heat, capped at 100; this call's charge,
                    // severity and amount are ignored and no loop is added.
                    if (string.Equals((existing.Subject ?? ""), safeSubject, StringComparison.OrdinalIgnoreCase))
                    {
                        existing.Heat = (byte)Math.Min(100, existing.Heat + 5);
                        return existing;
                    }
                }

                int now = 0;
                try { now = Game.GameTime; } catch { }

                // Starting heat is 25 + 10 per severity step: severity 1 gives 35, 2 gives 45, and
                // 8 or more hits the cap.
                OtbLoop lp = new OtbLoop
                {
                    Kind = kind,
                    Charge = charge,
                    OpenedGameTime = now,
                    LastNudgedGameTime = 0,
                    State = LoopState.Open,
                    Heat = (byte)Math.Min(100, 25 + (severity * 10)),
                    Severity = severity,
                    Subject = safeSubject,
                    Amount = Math.Max(0, amount)
                };
                rec.Loops.Add(lp);

                // keep the record's money balances informed (high-water mark)
                try
                {
                    // Balances only rise to the largest single amount seen; separate debts are not
                    // summed.
                    if (kind == LoopKind.Debt && amount > 0)
                        rec.PlayerOwesPed = Math.Max(rec.PlayerOwesPed, amount);
                    else if (kind == LoopKind.Credit && amount > 0)
                        rec.PedOwesPlayer = Math.Max(rec.PedOwesPlayer, amount);
                }
                catch { }

                // Checked after adding, and removes at most one loop per call. Inactive loops
                // score -1 so the first of them is dropped; otherwise the active loop with the
                // lowest effective heat goes, the earliest one on ties, which can be the loop just
                // added.
                if (rec.Loops.Count > MaxLoopsPerPed)
                {
                    // drop an inactive loop first, else the lowest-effective-heat active loop
                    OtbLoop weakest = null;
                    int weakestHeat = int.MaxValue;
                    foreach (OtbLoop candidate in rec.Loops)
                    {
                        int h = (IsActive(candidate)) ? EffectiveHeat(candidate) : -1;
                        if (h < weakestHeat) { weakestHeat = h; weakest = candidate; }
                    }
                    if (weakest != null) rec.Loops.Remove(weakest);
                }

                return lp;
            }
            catch { return null; }
        }

        // LLM-friendly open. Severity/charge derived from kind strings; subject sanitized first.
        public static void OpenFromLlm(Ped ped, string kindStr, string subject)
        {
            if (!LoopsEnabled || ped == null) return;
            try
            {
                string safeSubject = subject ?? "";
                // If sanitizing throws, the raw subject is kept; a subject that sanitizes to blank
                // opens nothing.
                try { safeSubject = OtbSpeechSanitizer.Sanitize(safeSubject); } catch { }
                if (string.IsNullOrWhiteSpace(safeSubject)) return;

                LoopKind kind;
                sbyte charge;
                byte severity;
                // Null or unknown kind strings fall back to Ask. Amount is always 0 here, so the
                // money balances are never touched.
                switch ((kindStr ?? "").Trim().ToLowerInvariant())
                {
                    case "credit": kind = LoopKind.Credit; charge = +15; severity = 1; break;
                    case "debt": kind = LoopKind.Debt; charge = -15; severity = 1; break;
                    case "promise": kind = LoopKind.Promise; charge = -30; severity = 1; break;
                    case "grudge": kind = LoopKind.Grudge; charge = -45; severity = 2; break;
                    case "bond": kind = LoopKind.Bond; charge = +15; severity = 1; break;
                    default: kind = LoopKind.Ask; charge = -20; severity = 1; break;
                }

                Open(ped, kind, safeSubject, charge, severity, 0);
            }
            catch { }
        }

        // settle the most-recent ACTIVE loop of this kind and adjust the ped's personal rep accordingly.
        public static void ResolveByKind(Ped ped, LoopKind kind)
        {
            ApplyOutcome(ped, kind, resolved: true);
        }

        public static void BreakByKind(Ped ped, LoopKind kind)
        {
            ApplyOutcome(ped, kind, resolved: false);
        }

        /// <summary>
        /// Shared by ResolveByKind and BreakByKind; does nothing when no active loop of that kind
        /// exists.
        /// </summary>
        private static void ApplyOutcome(Ped ped, LoopKind kind, bool resolved)
        {
            if (!LoopsEnabled || ped == null) return;
            try
            {
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(ped);
                if (rec == null || rec.Loops == null) return;

                OtbLoop target = null;
                // Scans from the end so the most recently added active loop of the kind is chosen.
                for (int i = rec.Loops.Count - 1; i >= 0; i--)
                {
                    if (IsActive(rec.Loops[i]) && rec.Loops[i].Kind == kind)
                    {
                        target = rec.Loops[i];
                        break;
                    }
                }
                if (target == null) return;

                target.State = resolved ? LoopState.Resolved : LoopState.Broken;

                // Only the size of the charge counts, not its sign: a grudge at -45 gives +15 when
                // resolved and -20 when broken, a credit at +15 gives +15 or -15.
                int magnitude = Math.Min(15, Math.Abs((int)target.Charge));
                int personalDelta = resolved ? magnitude : -Math.Min(20, Math.Abs((int)target.Charge));
                try { OtbCore.AdjustPersonalRep(ped, personalDelta); } catch { }
            }
            catch { }
        }

        // prompt section listing the hottest open loops. Caps + cooldown + staleness applied.
        public static string BuildContextSection(Ped target)
        {
            if (!LoopsEnabled || target == null) return "";
            try
            {
                // Asking for context on a ped with no record goes through GetOrCreateRecord like
                // the other entry points.
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                if (rec == null || rec.Loops == null || rec.Loops.Count == 0) return "";

                int now = 0;
                try { now = Game.GameTime; } catch { }
                // With the default 20 game minutes this is 40000 ms.
                int cooldownMs = MentionCooldownGameMin * GAME_MIN_MS;

                List<OtbLoop> eligible = new List<OtbLoop>();
                foreach (OtbLoop lp in rec.Loops)
                {
                    if (!IsActive(lp)) continue;
                    // A zero stamp means never mentioned, so it skips the cooldown check.
                    if (lp.LastNudgedGameTime > 0 && (now - lp.LastNudgedGameTime) < cooldownMs) continue;
                    // Old bonds are left out of the prompt but stay active and still count toward
                    // the per-ped cap.
                    if (lp.Kind == LoopKind.Bond && GameMinSince(lp.OpenedGameTime) > BondStaleAfterGameMin) continue;
                    eligible.Add(lp);
                }
                if (eligible.Count == 0) return "";

                // Hottest first; effective heat is recomputed for every comparison against the
                // current clock.
                eligible.Sort((a, b) => EffectiveHeat(b).CompareTo(EffectiveHeat(a)));

                int injected = Math.Min(MaxInjectedPerTurn, eligible.Count);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== UNFINISHED BETWEEN YOU AND THIS PERSON ===");
                sb.AppendLine("These are real threads from your past dealings with this player. You MAY bring ONE up if it fits naturally. Do not list them, do not nag, let it color your intent.");

                for (int i = 0; i < injected; i++)
                {
                    OtbLoop lp = eligible[i];
                    sb.AppendLine("- " + LineFor(lp));

                    // Building the section counts as mentioning the loop whether or not the model
                    // brings it up, so it is skipped on later calls until the cooldown passes; its
                    // state is left unchanged.
                    lp.LastNudgedGameTime = now;
                }

                return sb.ToString();
            }
            catch { return ""; }
        }

        private static string LineFor(OtbLoop lp)
        {
            // A blank subject is replaced by a generic phrase so every line still reads as a
            // sentence.
            string subject = string.IsNullOrWhiteSpace(lp.Subject) ? "something between you two" : lp.Subject;
            switch (lp.Kind)
            {
                case LoopKind.Debt:
                    // The amount, wrapped in ~r~ and ~s~ tags, appears only when it is positive;
                    // otherwise the line just names the subject.
                    return "The player still owes you" + (lp.Amount > 0 ? " ~r~$" + lp.Amount + "~s~" : "") + " for " + subject + ". You can press on it if it feels right.";
                case LoopKind.Credit:
                    return "You owe the player for " + subject + ". They might call it in, and you should make good.";
                case LoopKind.Promise:
                    return "The player promised you " + subject + " and never followed through. You can reference it without harping.";
                case LoopKind.Ask:
                    return "You asked the player to " + subject + " and never got a real answer. You can follow up if it comes up.";
                case LoopKind.Grudge:
                    return "You are still holding a grudge over " + subject + ". Let it sit under your tone; you can bring it up if pushed.";
                case LoopKind.Bond:
                    return "You and the player had a moment over " + subject + ". You can warmly nod to it.";
                default:
                    return "There is unfinished business over " + subject + ".";
            }
        }
    }
}
