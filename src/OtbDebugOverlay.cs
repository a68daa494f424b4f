using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// IN-GAME DEBUG OVERLAY.
    ///
    /// QA tool: hotkey-toggleable top-left overlay showing live diag of
    /// the newer subsystems, drawn with text natives. No external tools required.
    ///
    /// HOTKEY COMBO: Shift+F1 cycles modes: OFF -> FULL -> COMPACT -> OFF.
    ///   "Game.IsKeyPressed(Keys.F1) && Game.IsKeyPressed(Keys.ShiftKey)"
    /// Edge-detected so each combo firing cycles modes once.
    ///
    /// VISUAL:
    ///   Top-left, light text on a translucent black background (alpha 175).
    ///   FULL mode: title, zone mood and subsystem diag lines.
    ///   COMPACT mode: title, zone mood, dominant mood + last canon.
    ///
    /// PERFORMANCE GUARD:
    ///   Refreshes text every 250ms (4x/sec) instead of every tick
    ///   to avoid stressing the render path. Rendering itself is a no-op when
    ///   the overlay is in OFF mode -- single check per tick.
    ///
    /// DATA SOURCES (all read-only diagnostics, no new state introduced):
    ///   OtbAttentionField.DiagSummary()       -- attention layer count
    ///   OtbReactionPropagator.{Inbox,Last}*   -- propagator queue + last event
    ///   OtbAmbientActing.DiagSummary()        -- background actions taken
    ///   OtbAttentionMemory.DiagSummary()      -- per-subject Carmen memory
    ///   OtbPlayerProfile.ComputeSlangFingerprint()  -- player lingo (live, not cached)
    ///   OtbCanon.LatestFactForDiag()          -- newest video_canon fact
    ///   OtbSocialTemperature.TryGetSnapshot()  -- 8-axis zone mood
    ///   OtbMainThread.TotalQueued/Drained      -- centralization scoreboard
    /// </summary>
    internal static class OtbDebugOverlay
    {
        public static bool Enabled = true;

        public enum Mode { Off, Full, Compact }
        public static Mode CurrentMode = Mode.Off;

        private static bool _comboHeldLastFrame = false;
        private static int _lastRefreshAtMs = 0;
        private const int REFRESH_GAP_MS = 250;
        /// <summary>
        /// Starts empty so Render draws nothing until the first rebuild.
        /// </summary>
        private static string[] _cachedLines = new string[0];

        // Tick-time tracking (last 60 samples). Feeds the overlay's Tick line.
        public static void NoteTickDurationMs(int ms)
        {
            try
            {
                // Keeps at most the 60 newest samples for the average; the maximum is never reset,
                // so it covers the whole session.
                _recentTickMs.Enqueue(ms);
                while (_recentTickMs.Count > 60) _recentTickMs.Dequeue();
                if (ms > _maxTickMs) _maxTickMs = ms;
            }
            catch {}
        }

        /// <summary>
        /// Capacity 120 is only a preallocation; the trim above holds it to 60.
        /// </summary>
        private static readonly Queue<int> _recentTickMs = new Queue<int>(120);
        private static int _maxTickMs = 0;

        // ---------- MAIN ENTRY ----------
        public static void OnTick()
        {
            if (!Enabled) return;

            // EDGE-DETECT COMBO. Shift+F1 (or LShift/RShift+F1).
            try
            {
                // Check ANY shift variant before declaring shift held.
                bool shift =
                    Game.IsKeyPressed(Keys.ShiftKey) ||
                    Game.IsKeyPressed(Keys.LShiftKey) ||
                    Game.IsKeyPressed(Keys.RShiftKey);
                bool f1 = Game.IsKeyPressed(Keys.F1);
                bool comboHeld = shift && f1;
                if (comboHeld && !_comboHeldLastFrame)
                {
                    // Cycles Off, Full, Compact and back, following the enum order; adding a
                    // member means changing the modulus.
                    CurrentMode = (Mode)(((int)CurrentMode + 1) % 3);
                    try { UI.Notify("~b~OtbDebugOverlay:~s~ " + CurrentMode.ToString()); } catch {}
                }
                // Stored every tick so holding the combo advances one mode only; release and press
                // again to step.
                _comboHeldLastFrame = comboHeld;
            }
            catch {}

            // PERF GUARD: skip text rebuild and render entirely when OFF.
            if (CurrentMode == Mode.Off) return;

            // THROTTLE rebuild: 4 Hz refresh, render every tick.
            int now = Environment.TickCount;
            // Subtraction stays correct across the tick-count wraparound because int arithmetic
            // wraps; the first check passes at once since the stamp starts at zero.
            if (_lastRefreshAtMs == 0 || now - _lastRefreshAtMs >= REFRESH_GAP_MS)
            {
                _lastRefreshAtMs = now;
                try { RebuildLines(); }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("DebugOverlay.refresh.ex", ex.Message); } catch {}
                }
            }

            // Render every tick (text natives), using cached lines.
            try { Render(); }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DebugOverlay.render.ex", ex.Message); } catch {}
            }
        }

        // ---------- REBUILD ----------
        private static void RebuildLines()
        {
            List<string> lines = new List<string>();
            try
            {
                // Line 0: title (always)
                lines.Add("OnTheBlock DEBUG  v3.2.327  [" + CurrentMode.ToString() + "]");

                // Line 1: zone + 8-axis mood summary
                Ped p = null;
                // Without a player the position stays at the origin, so the zone label comes from
                // there.
                try { p = LSL.player?.Character; } catch {}
                Vector3 pos = Vector3.Zero;
                if (p != null)
                {
                    try { pos = p.Position; } catch {}
                }
                string zone = "";
                try { zone = WorldCompat.GetZoneNameLabel(pos) ?? ""; } catch {}
                string moodLine = "Zone: " + (string.IsNullOrEmpty(zone) ? "(none)" : zone);
                if (!string.IsNullOrEmpty(zone))
                {
                    float[] raw, bl, tr;
                    if (OtbSocialTemperature.TryGetSnapshot(zone, out raw, out bl, out tr))
                    {
                        string[] shortNames = OtbSocialTemperature.MoodLabels();
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        // Assumes the labels, baseline and trend arrays are at least as long as
                        // the raw array.
                        for (int i = 0; i < raw.Length; i++)
                        {
                            if (i > 0) sb.Append(' ');
                            float vsBase = raw[i] - bl[i];
                            // Marks a reading at least 15 above its zone baseline with "*" and at
                            // least 30 with "!"; for example raw 72 with baseline 40 gives 32,
                            // shown as "!".
                            string mark = vsBase >= 30f ? "!" : (vsBase >= 15f ? "*" : "");
                            sb.Append(shortNames[i]).Append(':').Append(raw[i].ToString("F0"));
                            // Trend is shown only when above 0.5, so flat or falling moods show no
                            // suffix.
                            if (tr[i] > 0.5f) sb.Append("(+").Append(tr[i].ToString("F0")).Append(")");
                            if (!string.IsNullOrEmpty(mark)) sb.Append(mark);
                        }
                        moodLine = "Zone: " + zone + "  " + sb.ToString();
                    }
                }
                lines.Add(moodLine);

                if (CurrentMode == Mode.Compact)
                {
                    // Compact: zone mood already shown; add dominant mood + canon line.
                    if (!string.IsNullOrEmpty(zone))
                    {
                        var dom = OtbSocialTemperature.DominantAboveBaseline(zone);
                        lines.Add("Dominant: " + dom.Key.ToString() + " (+" + dom.Value.ToString("F0") + ")");
                    }
                    var compactFact = OtbCanon.LatestFactForDiag();
                    if (compactFact != null)
                    {
                        // Game time in ms turned to whole seconds; a fact stamped 4500 ms ago
                        // shows "4s ago".
                        int compactAge = (Game.GameTime - compactFact.GameTimeMs) / 1000;
                        string cb = compactFact.CanonText ?? "";
                        if (cb.Length > 50) cb = cb.Substring(0, 50) + "...";
                        lines.Add("Canon: [" + compactFact.Sev.ToString() + "] " + compactAge.ToString() + "s ago: " + cb);
                    }
                    // Compact returns early, so the cache must be set here as well as at the end.
                    _cachedLines = lines.ToArray();
                    return; // COMPACT done
                }

                // FULL: attention layer
                lines.Add("Attention: " + OtbAttentionField.DiagSummary());

                // Reaction propagator view
                int msAgo = OtbReactionPropagator.LastEventAtMs == 0 ? -1 : (Environment.TickCount - OtbReactionPropagator.LastEventAtMs) / 1000;
                lines.Add("Reactions: total=" + OtbReactionPropagator.TotalEventsProcessed.ToString()
                    + " applied=" + OtbReactionPropagator.TotalReactionsApplied.ToString()
                    + " inbox=" + OtbReactionPropagator.InboxDepth().ToString()
                    + " last=" + OtbReactionPropagator.LastEventKind.ToString()
                    + (msAgo >= 0 ? " (" + msAgo.ToString() + "s ago)" : ""));

                // AmbientActing
                lines.Add("AmbActing: " + OtbAmbientActing.DiagSummary());

                // Attention memory (Carmen)
                lines.Add("AttMem: " + OtbAttentionMemory.DiagSummary());

                // Slang fingerprint (live compute, capped to 60 chars)
                string fp = "";
                try { fp = OtbPlayerProfile.ComputeSlangFingerprint(); } catch {}
                if (string.IsNullOrEmpty(fp)) fp = "(no slang yet)";
                lines.Add("Lingo: " + (fp.Length > 60 ? fp.Substring(0, 60) + "..." : fp));

                // Canon facts
                var fact = OtbCanon.LatestFactForDiag();
                if (fact != null)
                {
                    int ageMs = (Game.GameTime - fact.GameTimeMs) / 1000;
                    string ct = fact.CanonText ?? "";
                    if (ct.Length > 60) ct = ct.Substring(0, 60) + "...";
                    lines.Add("Canon: [" + fact.Sev.ToString() + "/" + fact.Kind.ToString() + "] " + ageMs.ToString() + "s ago: " + ct);
                }
                else
                {
                    lines.Add("Canon: (no facts yet)");
                }

                // Convo target suspicion
                int lockedHandle = 0;
                try { lockedHandle = PremiumLiveDialog.GetLockedPedHandlePublic(); } catch {}
                if (lockedHandle != 0)
                {
                    string fpConvo = "";
                    try
                    {
                        Entity e = Entity.FromHandle(lockedHandle);
                        Ped lp = e as Ped;
                        if (lp != null && lp.Exists())
                        {
                            OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(lp);
                            if (rec != null) fpConvo = rec.Fingerprint ?? "";
                        }
                    }
                    catch {}
                    // Zero suspicion is shown when the locked ped is gone or has no fingerprint.
                    int raw = 0; float weighted = 0f;
                    if (!string.IsNullOrEmpty(fpConvo))
                    {
                        raw = OtbAttentionMemory.GetRawCount(fpConvo);
                        weighted = OtbAttentionMemory.GetWeightedScore(fpConvo);
                    }
                    lines.Add("Convo: h=" + lockedHandle.ToString() + " susp=" + raw.ToString() + "/" + weighted.ToString("F1"));
                }
                else
                {
                    lines.Add("Convo: (none)");
                }

                // Main-thread centralization scoreboard
                lines.Add("MainThread: queued=" + OtbMainThread.TotalQueued.ToString()
                    + " drained=" + OtbMainThread.TotalDrained.ToString()
                    + " dropped=" + OtbMainThread.TotalDropped.ToString());

                // Tick health
                int avg = 0;
                // Integer mean truncates; samples 3, 4 and 4 sum to 11 and show 3 ms.
                try { if (_recentTickMs.Count > 0) { int sum = 0; foreach (int v in _recentTickMs) sum += v; avg = sum / _recentTickMs.Count; } } catch {}
                lines.Add("Tick: avg=" + avg.ToString() + "ms max=" + _maxTickMs.ToString() + "ms");
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DebugOverlay.build.ex", ex.Message); } catch {}
                // Lines built before the failure are kept, with the error appended last.
                lines.Add("(error: " + ex.Message + ")");
            }

            _cachedLines = lines.ToArray();
        }

        // ---------- RENDER ----------
        private static void Render()
        {
            if (_cachedLines == null || _cachedLines.Length == 0) return;

            const float charH = 0.022f; // ~22px at 1080p, generous for screenshot legibility
            float padY = 0.005f;
            float padX = 0.005f;
            float left = 0.005f;
            float top = 0.05f;
            int lines = _cachedLines.Length;

            // Background: black at alpha 175, drawn with DRAW_RECT (center-based).
            float rectW = 0.36f;
            // Height spans every line plus padding top and bottom; 9 lines give 9*0.022 + 0.01 =
            // 0.208 of screen height.
            float rectH = lines * charH + padY * 2f;
            float rectCenterX = left + rectW * 0.5f;
            // DRAW_RECT takes a center point; shifting up by half a line lines the box up with the
            // text baselines drawn from top.
            float rectCenterY = top + rectH * 0.5f - charH * 0.5f;
            try
            {
                Function.Call(Hash.DRAW_RECT, rectCenterX, rectCenterY, rectW, rectH,
                    0, 0, 0, 175);
            }
            catch {}

            // Text via natives:
            //   SET_TEXT_FONT(4)
            //   SET_TEXT_SCALE(0.28f, 0.28f)
            //   SET_TEXT_COLOUR(r, g, b, alpha)
            //   SET_TEXT_OUTLINE()
            //   BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING")
            //   ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(text)
            //   END_TEXT_COMMAND_DISPLAY_TEXT(x, y)
            for (int i = 0; i < lines; i++)
            {
                string t = _cachedLines[i] ?? "";
                float y = top + i * charH;
                try
                {
                    // Text state is set again for each line because the display call uses it up.
                    Function.Call(Hash.SET_TEXT_FONT, 4);
                    Function.Call(Hash.SET_TEXT_SCALE, 0.28f, 0.28f);
                    if (i == 0)
                    {
                        // Title row is drawn in a warm colour, fully opaque; other rows are light
                        // grey and slightly transparent.
                        Function.Call(Hash.SET_TEXT_COLOUR, 255, 220, 100, 255);
                    }
                    else
                    {
                        Function.Call(Hash.SET_TEXT_COLOUR, 235, 235, 235, 230);
                    }
                    Function.Call(Hash.SET_TEXT_OUTLINE);
                    Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                    Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, t);
                    Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, (left + padX), y);
                }
                catch {}
            }
        }
    }
}
