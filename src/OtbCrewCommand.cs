/*
 * Turns ALT plus R, V, X or Z into crew orders and shows a command panel while ALT is held. OnTick
 * is the per-frame entry: it reads the keys, blocks the game's own handling of the pressed command
 * keys, fires an order only on the frame a key goes down, and then draws the overlay. Four static
 * flags hold each key's state from the previous tick, so the logic relies on OnTick being called
 * once per frame. The attack order takes the ped under the camera's aim, or else the nearest ped
 * fighting the player, hands it to OtbCrew and tags it on the nametag overlay.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Font = GTA.UI.Font;

namespace RaldaLia
{
    /// <summary>
    /// Hold <b>ALT</b> and press a key to command your crew, each order fired
    /// the instant it's pressed:
    ///   • <b>R</b> — follow / regroup on me.
    ///   • <b>V</b> — attack whoever you're aiming at.
    ///   • <b>X</b> — hold position.
    ///   • <b>Z</b> — stand down.
    /// </summary>
    internal static class OtbCrewCommand
    {
        /// <summary>
        /// Checked first in OnTick; when false, nothing is read, drawn or reset, so the edge flags
        /// keep the values they had when it was turned off.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Used as the intersect mask for the aim raycast in FindAimedPed, where the player ped is
        /// the entity the ray ignores.
        /// </summary>
        const IntersectFlags RayHitsAll = (IntersectFlags)511;

        /// <summary>
        /// Previous-tick state, one flag per command key; a command fires only when its key is down
        /// now and its flag is false.
        /// </summary>
        static bool _vLast, _rLast, _xLast, _zLast;

        // ---------- per-frame logic ----------

        public static void OnTick()
        {
            if (!Enabled) return;
            // An exception escaping the tick is logged by message only and then swallowed, so one
            // bad frame does not stop the script; the logging call is guarded as well.
            try { _OnTick(); }
            catch (Exception ex) { try { OtbCrashTrail.Log("CrewCommand.tick.ex", ex.Message); } catch { } }
        }

        static void _OnTick()
        {
            // hold ALT (either side)
            bool mod = false;
            try
            {
                // Any of the generic, left or right ALT key codes counts; if the key query throws,
                // mod stays false and the tick acts as if ALT were up.
                mod = Game.IsKeyPressed(System.Windows.Forms.Keys.Menu)
                    || Game.IsKeyPressed(System.Windows.Forms.Keys.LMenu)
                    || Game.IsKeyPressed(System.Windows.Forms.Keys.RMenu);
            }
            catch { }

            bool hasCrew = false;
            try { hasCrew = OtbCrew.Count > 0; } catch { }
            // Without ALT or with an empty crew all four flags are cleared, so letting go of ALT
            // re-arms every command: holding R, releasing ALT and pressing it again fires follow a
            // second time.
            if (!mod || !hasCrew)
            {
                _zLast = _xLast = _rLast = _vLast = false;
                return;
            }

            // never fire over another open panel
            try { if (OtbBigPhoneUI.IsOpen) { _zLast = _xLast = _rLast = _vLast = false; return; } } catch { }
            // While the phone UI or the clique menu is open, the flags are cleared and nothing is
            // fired or drawn, so ALT combinations typed there never reach the crew.
            try { if (OtbPlayerClique.IsMenuOpen) { _zLast = _xLast = _rLast = _vLast = false; return; } } catch { }

            bool d = false, r = false, x = false, z = false;
            try { d = Game.IsKeyPressed(System.Windows.Forms.Keys.V); } catch { }
            try { r = Game.IsKeyPressed(System.Windows.Forms.Keys.R); } catch { }
            try { x = Game.IsKeyPressed(System.Windows.Forms.Keys.X); } catch { }
            try { z = Game.IsKeyPressed(System.Windows.Forms.Keys.Z); } catch { }

            // keep the game's own actions on the command keys from firing too
            try
            {
                // The blocking calls run on every frame a key is held, not only on the fresh
                // press, so the game's action stays blocked as long as the key is down; R blocks
                // two controls, the others one each.
                if (r)
                {
                    Function.Call((Hash)0xFE99B66D079CF6BC, 0, 45, true);
                    Function.Call((Hash)0xFE99B66D079CF6BC, 0, 140, true);
                }
                if (x) Function.Call((Hash)0xFE99B66D079CF6BC, 0, 36, true);
                if (d) Function.Call((Hash)0xFE99B66D079CF6BC, 0, 0, true);
                if (z) Function.Call((Hash)0xFE99B66D079CF6BC, 0, 26, true);
            }
            catch { }

            // fire ONLY on the fresh press (edge), never per-frame while held
            if (r && !_rLast) { try { OtbCrew.FollowMe(); } catch { } }
            if (d && !_vLast) AttackAimedTarget();
            if (x && !_xLast) { try { OtbCrew.HoldPosition(); } catch { } }
            if (z && !_zLast) { try { OtbCrew.StandDown(); } catch { } }

            // Saved after the orders so the next tick compares against this frame; a key held for
            // many frames therefore fires once.
            _rLast = r; _vLast = d; _xLast = x; _zLast = z;

            DrawOverlay();
        }

        /// <summary>
        /// Tries the aimed ped first and the nearest hostile second; with neither, a hint is shown
        /// and no order is sent.
        /// </summary>
        static void AttackAimedTarget()
        {
            try
            {
                Ped target = FindAimedPed();
                if (target == null) target = FindNearestThreat();
                if (target == null)
                {
                    try { UI.Notify("~y~Crew:~s~ aim at someone, then Alt+V to send them on him."); } catch { }
                    return;
                }
                int sent = 0;
                // The result is taken as how many crew members got the order; a throw leaves it at
                // 0 and leads to the 'nobody could move' notice.
                try { sent = OtbCrew.CommandAttackTarget(target); } catch { }
                if (sent > 0)
                {
                    // mark them on the nametag overlay
                    string who = "target";
                    try
                    {
                        // The name shown is the record's AssignedName when it is non-blank;
                        // otherwise the tag and the notice say 'target'.
                        OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                        if (rec != null && !string.IsNullOrWhiteSpace(rec.AssignedName))
                            who = rec.AssignedName;
                    }
                    catch { }
                    try { OtbWorldNameTags.Register(target, "CREW TARGET", who, Color.FromArgb(255, 255, 60, 60), 30000); }
                    catch { }
                    try { UI.Notify("~r~Crew:~s~ " + sent + " moving on " + who + "."); } catch { }
                }
                else
                {
                    try { UI.Notify("~o~Crew:~s~ nobody could move on that target right now."); } catch { }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("CrewCommand.attack.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// The ped in the middle of the screen: a ray down the gameplay camera,
        /// then falling back to the nearest ped close to that ray.
        /// </summary>
        static Ped FindAimedPed()
        {
            try
            {
                // With no player ped this returns null, and the attack falls through to
                // FindNearestThreat.
                Ped player = LSL.player != null ? LSL.player.Character : null;
                if (player == null || !player.Exists()) return null;

                Vector3 origin = GameplayCamera.Position;
                Vector3 dir = GameplayCamera.Direction;
                // The ray runs 85 units along the camera's facing; a live, non-crew ped hit
                // directly is returned without any scoring.
                Vector3 far = origin + dir * 85f;
                RaycastResult hit = World.Raycast(origin, far, RayHitsAll, player);

                Entity hitEntity = null;
                try { hitEntity = hit.HitEntity; } catch { }
                Ped raycastPed = hitEntity as Ped;
                if (raycastPed != null && raycastPed.Exists() && !raycastPed.IsDead
                    && !raycastPed.Equals(player) && !OtbCrew.IsInCrewPed(raycastPed))
                    return raycastPed;

                Ped[] nearby = null;
                // The fallback search covers peds within 35 of the player, although the distance
                // test below allows up to 45 measured from the camera.
                try { nearby = World.GetNearbyPeds(player, 35f, System.Array.Empty<Model>()); } catch { }
                if (nearby == null) return null;

                Ped best = null;
                float bestScore = 9999f;
                foreach (Ped p in nearby)
                {
                    if (p == null || p.Equals(player)) continue;
                    bool live = false; try { live = p.Exists() && !p.IsDead; } catch { }
                    if (!live) continue;
                    if (OtbCrew.IsInCrewPed(p)) continue;
                    Vector3 to = p.Position - origin;
                    float dist = to.Length();
                    // Peds nearer than 1 unit to the camera are skipped, which also keeps
                    // Normalize away from a near-zero vector.
                    if (dist < 1f || dist > 45f) continue;
                    try { to.Normalize(); } catch { }
                    // how close to the camera axis this ped is (1 = dead ahead)
                    float cos = Vector3.Dot(dir, to);
                    if (cos < 0.965f) continue; // outside a ~15deg cone
                    // The angle term dominates: a ped at cos 0.99 and 20 away scores 1.0 + 0.2 =
                    // 1.2 and beats one at cos 0.97 only 5 away, which scores 3.0 + 0.05 = 3.05;
                    // distance only breaks near-ties.
                    float score = (1f - cos) * 100f + dist * 0.01f;
                    if (score < bestScore) { bestScore = score; best = p; }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fallback when nobody is aimed at: the nearest ped already in combat
        /// with the player.
        /// </summary>
        static Ped FindNearestThreat()
        {
            try
            {
                Ped player = LSL.player != null ? LSL.player.Character : null;
                if (player == null) return null;
                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(player, 35f, System.Array.Empty<Model>()); } catch { }
                if (nearby == null) return null;

                Ped best = null;
                float bestDist = 9999f;
                foreach (Ped p in nearby)
                {
                    if (p == null || p.Equals(player)) continue;
                    bool live = false; try { live = p.Exists() && !p.IsDead; } catch { }
                    if (!live) continue;
                    if (OtbCrew.IsInCrewPed(p)) continue;
                    bool inCombat = false;
                    try { inCombat = p.IsInCombatAgainst(player); } catch { }
                    // Only peds the game reports as in combat against the player are kept, so
                    // bystanders are never picked here.
                    if (!inCombat) continue;
                    float dist = 9999f;
                    // If the distance read throws, the ped keeps 9999, which cannot beat the
                    // starting bestDist, so it is never chosen.
                    try { dist = p.Position.DistanceTo(player.Position); } catch { }
                    if (dist < bestDist) { bestDist = dist; best = p; }
                }
                return best;
            }
            catch { return null; }
        }

        // ---------- overlay ----------

        static void DrawOverlay()
        {
            try
            {
                // Either count stays 0 if its call throws, and the heading then shows that 0 in
                // the 'n out / m' text.
                int out_ = 0, total = 0;
                try { out_ = OtbCrew.ActiveCount(); } catch { }
                try { total = OtbCrew.Count; } catch { }

                // A dark 540 by 212 box with a 6-wide green stripe along its left edge; the key
                // rows below sit 38 apart, starting at y 866.
                DrawRect(40, 800, 540, 212, Color.FromArgb(180, 8, 10, 16));
                DrawRect(40, 800, 6, 212, Color.FromArgb(255, 80, 220, 110));
                DrawText("CREW COMMAND  ("
                    + out_ + " out / "
                    + total + ")", 64, 812, 0.46f, Color.FromArgb(255, 235, 245, 255), Font.ChaletComprimeCologne, Alignment.Left);
                DrawText("[R]  follow / regroup on me", 64, 866, 0.34f, Color.FromArgb(255, 210, 220, 230), Font.ChaletLondon, Alignment.Left);
                DrawText("[V]  attack who I aim at", 64, 904, 0.34f, Color.FromArgb(255, 255, 150, 150), Font.ChaletLondon, Alignment.Left);
                DrawText("[X]  hold position", 64, 942, 0.34f, Color.FromArgb(255, 210, 220, 230), Font.ChaletLondon, Alignment.Left);
                DrawText("[Z]  stand down", 64, 980, 0.34f, Color.FromArgb(255, 210, 220, 230), Font.ChaletLondon, Alignment.Left);
            }
            catch { }
        }

        static void DrawRect(int x, int y, int w, int h, Color c)
        {
            try
            {
                bool full = OtbUiSprites.IsFullscreenRect(x, y, w, h);
                // DRAW_RECT takes a centre, so the corner is shifted by half the size: x 40 with
                // width 540 gives 310, and y 800 with height 212 gives 906, before normalising; a
                // rect that IsFullscreenRect accepts covers the whole screen.
                float cx = full ? 0.5f : OtbUiSprites.NormX(x + w / 2f);
                float cy = full ? 0.5f : OtbUiSprites.NormY(y + h / 2f);
                float nw = full ? 1f : OtbUiSprites.NormW(w);
                float nh = full ? 1f : OtbUiSprites.NormH(h);
                Function.Call(Hash.DRAW_RECT, cx, cy, nw, nh, (int)c.R, (int)c.G, (int)c.B, (int)c.A);
            }
            catch { }
        }

        static void DrawText(string text, int x, int y, float scale, Color color, Font font, Alignment align)
        {
            try
            {
                // Null or empty text returns before any text state is set.
                if (string.IsNullOrEmpty(text)) return;
                float fx = OtbUiSprites.NormX(x);
                float fy = OtbUiSprites.NormY(y);
                // Only three fonts get their own id (ChaletComprimeCologne 4, Monospace 2,
                // Pricedown 7); every other font becomes 0, including the ChaletLondon used for
                // the key rows.
                int fontId = font == Font.ChaletComprimeCologne ? 4 : (font == Font.Monospace ? 2 : (font == Font.Pricedown ? 7 : 0));
                // 0x66E0276CC5F6AA9A SET_TEXT_FONT
                Function.Call((Hash)0x66E0276CC5F6AA9A, fontId);
                // 0x07C837F9A01C34C9 SET_TEXT_SCALE (float, float) — v3 native surface
                float renderScale = OtbUiSprites.TextScale(scale);
                // The one converted scale is passed for both arguments.
                Function.Call((Hash)0x07C837F9A01C34C9, renderScale, renderScale);
                Function.Call((Hash)0xBE6B23FFA53FB442, (int)color.R, (int)color.G, (int)color.B, (int)color.A);
                Function.Call((Hash)0x465C84BC39F1C351, 0, 0, 0, 0, 255); // SET_TEXT_DROPSHADOW
                Function.Call((Hash)0x2513DFB0FB8400FE); // SET_TEXT_OUTLINE
                Function.Call((Hash)0xC02F4DBFB51D988B, false); // SET_TEXT_CENTRE
                Function.Call((Hash)0x25FBB336DF1804CB, "STRING"); // SET_TEXT_ENTRY "STRING"
                Function.Call((Hash)0x6C188BE134E074AA, text);
                Function.Call((Hash)0xCD015E5BB0D96A57, fx, fy);
            }
            catch { }
        }
    }
}
