using System;
using GTA;

namespace RaldaLia {
    /// <summary>
    /// Streams mission-relevant models into memory so first-encounter spawns
    /// don't stall on disk I/O. Targets models referenced across deep-dive
    /// systems (detectives, police, tension peds and vehicles, hunter
    /// bikes). Re-issues the model requests every 5 minutes so the engine's
    /// streaming doesn't evict the warm pages.
    /// </summary>
    internal static class OtbModelWarmer {
        /// <summary>
        /// Detective and law-enforcement ped models, held warm between cases.
        /// </summary>
        private static readonly string[] DETECTIVE_MODELS = new string[] {
            "s_m_m_fibsec_01",
            "s_m_m_highsec_01",
            "s_m_m_fiboffice_01",
            "s_m_m_fiboffice_02",
            "ig_lestercrest",
            "s_m_y_cop_01",
        };

        /// <summary>
        /// Tension-system ped models. The spawn-stall is visible when one of
        /// these loads in the middle of a run.
        /// </summary>
        private static readonly string[] TENSION_PED_MODELS = new string[] {
            "a_m_y_hipster_01",
            "a_m_y_business_01",
            "a_m_y_business_02",
            "a_m_y_skater_01",
        };

        /// <summary>Tension-system vehicle models.</summary>
        private static readonly string[] TENSION_VEHICLE_MODELS = new string[] {
            "manana",
            "primo",
            "tornado",
            "buccaneer",
            "chino",
        };

        /// <summary>Hunter bike pair.</summary>
        private static readonly string[] HUNTER_VEHICLE_MODELS = new string[] {
            "pcj",
            "daemon",
        };

        /// <summary>Police heli and SWAT ped.</summary>
        private static readonly string[] POLICE_MODELS = new string[] {
            "polmav",
            "s_m_y_swat_01",
        };

        /// <summary>
        /// Holds Environment.TickCount from the last refresh. 0 means no refresh has happened since
        /// load.
        /// </summary>
        private static int _lastRefreshAtMs = 0;
        /// <summary>
        /// 5 * 60 * 1000 = 300000 ms, far enough under int.MaxValue that it cannot overflow.
        /// </summary>
        private const int REFRESH_INTERVAL_MS = 5 * 60 * 1000;

        /// <summary>Always-warm the baseline set.</summary>
        public static void WarmAll() {
            // The outer catch only logs. A failure partway through leaves the earlier models
            // requested and the later ones skipped until the next refresh.
            try {
                foreach (var m in DETECTIVE_MODELS) TryRequest(m);
                foreach (var m in TENSION_PED_MODELS) TryRequest(m);
                foreach (var m in TENSION_VEHICLE_MODELS) TryRequest(m);
                foreach (var m in HUNTER_VEHICLE_MODELS) TryRequest(m);
                foreach (var m in POLICE_MODELS) TryRequest(m);
                // The counts logged are the list lengths, not how many requests went through,
                // because TryRequest swallows its failures.
                try { OtbCrashTrail.Log("ModelWarmer.warmed",
                    "detective=" + DETECTIVE_MODELS.Length
                    + " tensionPeds=" + TENSION_PED_MODELS.Length
                    + " tensionVeh=" + TENSION_VEHICLE_MODELS.Length
                    + " hunterVeh=" + HUNTER_VEHICLE_MODELS.Length
                    + " police=" + POLICE_MODELS.Length);
                } catch { }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("ModelWarmer.warmAll.ex", ex.Message); } catch { }
            }
        }

        /// <summary>Per-tick coarse refresh — re-issues the model requests
        /// every 5 minutes so the engine keeps the pages pinned. Cheap.</summary>
        public static void OnTick() {
            try {
                int now = Environment.TickCount;
                // Subtracting ticks before comparing keeps the check correct when
                // Environment.TickCount wraps negative. With the stamp at 0 (no refresh yet), the
                // first refresh runs at once.
                if (_lastRefreshAtMs != 0 && now - _lastRefreshAtMs < REFRESH_INTERVAL_MS) return;
                _lastRefreshAtMs = now;
                WarmAll();
            } catch { }
        }

        /// <summary>
        /// Each request is wrapped on its own, so one bad model name never stops the rest of the
        /// list from being requested.
        /// </summary>
        private static void TryRequest(string modelName) {
            try {
                Model mdl = new Model(modelName);
                // Model.Request queues a streaming load but doesn't block.
                // Once the engine has the model in memory, future
                // CreateVehicle / CreatePed calls hit the cache.
                mdl.Request();
            } catch { }
        }
    }
}
