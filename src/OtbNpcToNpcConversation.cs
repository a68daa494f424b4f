/*
 * Walks one ped over to another and turns their meeting into a voiced two-line exchange. TryStart
 * checks the pair, stores it in static fields and issues a go-to task. Approach then reschedules
 * itself every 400 ms until the pair is within talking range, gives up if either ped is gone or
 * dead or after 25 s, and otherwise sends a prompt to OtbLlmWorker. The reply reaches Play on the
 * main thread, which parses it, voices both lines and notes key events. The shared _busy flag
 * keeps a second exchange from starting while one is under way.
 */
using System;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// NPC-to-NPC exchange on the player's order: the speaker walks up to the other ped, they
    /// face each other, and a short two-line exchange about the topic is generated and voiced.
    /// One exchange at a time; it steps itself through OtbMainThread.
    /// </summary>
    internal static class OtbNpcToNpcConversation
    {
        public static bool Enabled = true;

        private const float MAX_START_DIST_M = 40f;
        private const float TALK_DIST_M = 2.2f;
        private const int STEP_MS = 400;
        private const int APPROACH_TIMEOUT_MS = 25000;
        /// <summary>
        /// Longer than the approach timeout because it also has to cover the wait for the model
        /// reply after the peds meet.
        /// </summary>
        private const int BUSY_TIMEOUT_MS = 60000;

        private static bool _busy = false;
        private static int _startedAtMs = 0;
        private static Ped _a, _b;
        private static string _topic = "";

        public static bool TryStart(Ped a, Ped b, string topic)
        {
            if (!Enabled || a == null || b == null) return false;
            try
            {
                // A busy flag older than 60 s is treated as stale and overwritten, so a reply that
                // never comes cannot block new exchanges.
                if (_busy && Environment.TickCount - _startedAtMs < BUSY_TIMEOUT_MS) return false;
                if (!a.Exists() || a.IsDead || !b.Exists() || b.IsDead) return false;
                if (a.Handle == b.Handle) return false;
                if (a.Position.DistanceTo(b.Position) > MAX_START_DIST_M) return false;

                _a = a; _b = b;
                _topic = (topic ?? "").Trim();
                _busy = true;
                _startedAtMs = Environment.TickCount;
                try { a.Task.ClearAll(); } catch { }
                // The walk stops 0.4 m short, at 1.8 m, so the ped settles inside the 2.2 m range
                // that Approach checks rather than at its edge.
                try { Function.Call(Hash.TASK_GO_TO_ENTITY, a, b, -1, TALK_DIST_M - 0.4f, 1.4f, 0, 0); } catch { }
                try { OtbCrashTrail.Log("NpcToNpc.start", "a=" + a.Handle + " b=" + b.Handle); } catch { }
                // The first distance check comes 400 ms after the go-to task is issued.
                OtbMainThread.ScheduleIn(STEP_MS, Approach);
                return true;
            }
            catch (Exception ex)
            {
                _busy = false;
                try { OtbCrashTrail.Log("NpcToNpc.start.ex", ex.Message); } catch { }
                return false;
            }
        }

        private static void Approach()
        {
            if (!_busy) return;
            try
            {
                if (_a == null || !_a.Exists() || _a.IsDead || _b == null || !_b.Exists() || _b.IsDead) { _busy = false; return; }
                // Measured from TryStart, so the 25 s limit includes the whole walk.
                if (Environment.TickCount - _startedAtMs > APPROACH_TIMEOUT_MS) { _busy = false; return; }
                if (_a.Position.DistanceTo(_b.Position) > TALK_DIST_M)
                {
                    OtbMainThread.ScheduleIn(STEP_MS, Approach);
                    return;
                }
                try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, _a, _b, 2000); } catch { }
                try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, _b, _a, 2000); } catch { }

                // Copied into locals so the reply callback still uses this pair, even if a later
                // TryStart replaces the fields after the busy timeout.
                Ped a = _a, b = _b;
                string nameA = NameOf(a), nameB = NameOf(b);
                string sys = "You write a short spoken exchange between two people on the street in Los Santos. " +
                             "Return exactly two lines and nothing else: 'A: ...' then 'B: ...'. Max 20 words per line. No narration, no quotes.";
                string user = "A is " + nameA + " (" + GenderOf(a) + "). B is " + nameB + " (" + GenderOf(b) + ").\n" +
                              "The player sent A over to B with this:\n" + _topic + "\n" +
                              "Write A's line to B carrying that out in A's own voice, then B's honest reaction in B's own voice.";
                // The callback is moved onto the main thread because Play calls game functions.
                OtbLlmWorker.RequestUnique(
                    () => OtbLlmWorker.SimpleClaudeCall(sys, user, 200),
                    text => OtbMainThread.ScheduleOnMainThread(() => Play(a, b, nameA, nameB, text)));
            }
            catch (Exception ex)
            {
                _busy = false;
                try { OtbCrashTrail.Log("NpcToNpc.step.ex", ex.Message); } catch { }
            }
        }

        private static void Play(Ped a, Ped b, string nameA, string nameB, string text)
        {
            try
            {
                string lineA = "", lineB = "";
                foreach (var raw in (text ?? "").Split('\n'))
                {
                    string l = raw.Trim();
                    // Only the first A: and first B: lines are kept, with the prefix dropped. For
                    // example, "a: hey there" becomes "hey there".
                    if (l.StartsWith("A:", StringComparison.OrdinalIgnoreCase) && lineA.Length == 0) lineA = l.Substring(2).Trim();
                    else if (l.StartsWith("B:", StringComparison.OrdinalIgnoreCase) && lineB.Length == 0) lineB = l.Substring(2).Trim();
                }
                // Also covers a reply that arrived but had no A: line.
                if (lineA.Length == 0)
                {
                    // No model reply: they still talk it over, silently.
                    try { UI.Notify("~c~" + nameA + " talks it over with " + nameB + ".~s~"); } catch { }
                    _busy = false;
                    return;
                }
                Say(a, nameA, lineA);
                if (lineB.Length > 0)
                {
                    // The gap matches the subtitle duration used in Say: 1500 ms plus 55 ms per
                    // character. For example, a 40-character line gives 3700 ms, so B starts after
                    // A's subtitle clears.
                    int gap = 1500 + lineA.Length * 55;
                    // The busy flag stays set until B has spoken.
                    OtbMainThread.ScheduleIn(gap, () => { Say(b, nameB, lineB); _busy = false; });
                }
                else _busy = false;
                try { OtbCore.NoteKeyEvent(a, "Went to talk to " + nameB + " for the player: " + lineA); } catch { }
                try { if (lineB.Length > 0) OtbCore.NoteKeyEvent(b, nameA + " came up and said: " + lineA + " I answered: " + lineB); } catch { }
            }
            catch { _busy = false; }
        }

        private static void Say(Ped p, string name, string line)
        {
            // Either ped may have died or been removed during the gap before its line.
            if (p == null || !p.Exists() || p.IsDead) return;
            try { UI.ShowSubtitle("~b~" + name + ":~s~ " + line, 1500 + line.Length * 55); } catch { }
            try { PremiumLiveDialog.PublicSpeakAsPed(p, line); } catch { }
        }

        private static string NameOf(Ped p)
        {
            try
            {
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(p);
                if (rec != null && !string.IsNullOrEmpty(rec.AssignedName)) return rec.AssignedName;
            }
            catch { }
            // Used when the ped has no record or no assigned name.
            return GenderOf(p) == "woman" ? "a woman" : "a man";
        }

        private static string GenderOf(Ped p)
        {
            // Any gender other than Female, and any failure reading it, counts as "man".
            try { return p.Gender == Gender.Female ? "woman" : "man"; } catch { return "man"; }
        }
    }
}
