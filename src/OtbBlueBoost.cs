using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// OtbBlueBoost — periodic "drip the blue into nearby Families" pass
    /// for Davis + Chamberlain Hills (The Block). OtbGangDrip.ApplyTo is
    /// generic, so the zone check lives here.
    ///
    /// Runs every 2.5s, at most MAX_PER_RUN peds per run.
    /// </summary>
    internal static class OtbBlueBoost
    {
        public static bool Enabled = true;
        private const int RUN_INTERVAL_MS = 2500;
        /// <summary>
        /// This cap counts only peds actually dripped; skipped peds do not use up the quota.
        /// </summary>
        private const int MAX_PER_RUN = 4;             // hard cap: 4 Families drips per 2.5s
        private const float SCAN_RADIUS = 80f;
        private static int _lastRunMs;

        // Zone names (GET_NAME_OF_ZONE) where this boost applies.
        private static readonly HashSet<string> BlueZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DAVIS", "CHAMH"
        };

        // Dedupe so a ped doesn't get drip-applied on every run.
        private static readonly HashSet<int> _dripped = new HashSet<int>();

        public static void LoadFromIni(GTA.ScriptSettings ini)
        {
            try { Enabled = ini.GetValue<bool>("BLUE_BOOST", "ENABLED", Enabled); }
            catch { }
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                if (OtbPoliceProtocol.IsSurrenderTransitionActive ||
                    OtbCriminalRecord.IsSentenceTransitionActive) return;
            }
            catch { }

            int now;
            try { now = Game.GameTime; } catch { return; }
            if (now - _lastRunMs < RUN_INTERVAL_MS) return;
            _lastRunMs = now;

            try
            {
                Ped player = Game.Player?.Character;
                if (player == null || !player.Exists()) return;
                Vector3 pos = player.Position;

                string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pos.X, pos.Y, pos.Z) ?? "";
                // The code must exactly match a listed zone code, ignoring case; neighbouring
                // zones get no boost.
                if (!BlueZones.Contains(zone))
                {
                    // Off-zone — clear dedupe so a re-entry refreshes immediately.
                    if (_dripped.Count > 0) _dripped.Clear();
                    return;
                }

                Ped[] peds = OtbNearbyCache.GetCached(SCAN_RADIUS);
                if (peds == null) return;
                int applied = 0;
                foreach (Ped p in peds)
                {
                    if (applied >= MAX_PER_RUN) break;
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    int handle = p.Handle;
                    if (_dripped.Contains(handle)) continue;

                    bool used = true;
                    // If the check throws, the ped is treated as used and skipped, to avoid
                    // restyling peds other systems own.
                    try { used = LSL.CheckIfPedUsed(p, false, false); }
                    catch { used = true; }
                    if (used) continue;

                    bool isFam = false;
                    try
                    {
                        var prof = PremiumNightlife.GetGangProfile(p);
                        isFam = prof != null && string.Equals(prof.Name, "Families", StringComparison.OrdinalIgnoreCase);
                    }
                    catch { }
                    if (!isFam) continue;

                    try { OtbGangDrip.ApplyTo(p, "Families"); }
                    catch { }
                    _dripped.Add(handle);
                    applied++;
                }
                // Handles are cleared in bulk past 200, so peds already dressed may be dripped
                // again on later runs.
                if (_dripped.Count > 200) _dripped.Clear();
            }
            catch { }
        }
    }
}
