using System;
using GTA;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Mood-driven spatial destinations. Fear pushes peds away from nearby
    /// peds (panic scatter); celebration and grief pull them toward the
    /// nearest neighbor; police pressure holds them back from the hotspot.
    ///
    /// Also exposes the spacing/density multipliers consumers need.
    /// </summary>
    internal static class OtbSpatialField
    {
        /// <summary>
        /// Target crowd spacing (meters) between peds near this hotspot.
        /// Default 3.5m; grief tightens to 2m; police pressure 5m (people
        /// give cops room); fear spreads out to 7m.
        /// </summary>
        public static float TargetSpacing(OtbSocialTemperature.Mood mood)
        {
            // Moods not listed here fall back to the 3.5m default.
            switch (mood)
            {
                case OtbSocialTemperature.Mood.Grief:        return 2.0f;
                case OtbSocialTemperature.Mood.Celebration:  return 2.5f;
                case OtbSocialTemperature.Mood.Tension:      return 4.5f;
                case OtbSocialTemperature.Mood.PolicePressure: return 5.0f;
                case OtbSocialTemperature.Mood.Fear:         return 7.0f;
                case OtbSocialTemperature.Mood.Instability:  return 4.0f;
                default:                                      return 3.5f;
            }
        }

        /// <summary>
        /// Multiplier applied to ped density at this hotspot/mood.
        /// 1.0 = normal; &lt;1.0 thin the crowd out (people leave); &gt;1.0 the
        /// crowd packs in.
        /// </summary>
        public static float DensityMultiplier(OtbSocialTemperature.Mood mood, float delta)
        {
            // delta is clamped at 60, so the mood effect ramps in linearly and caps there; e.g.
            // Fear at delta 30 gives 1 - 0.55 * 0.5 = 0.725, and any delta of 60 or more gives
            // 0.45. A negative delta is not clamped and pushes the result the other way.
            float k = Math.Min(1f, delta / 60f);
            switch (mood)
            {
                // With k at most 1, the ped multiplier stays within 0.45 (Fear) and 1.4
                // (Celebration).
                case OtbSocialTemperature.Mood.Fear:           return 1f - 0.55f * k;       // -55%
                case OtbSocialTemperature.Mood.PolicePressure: return 1f - 0.35f * k;       // -35%
                case OtbSocialTemperature.Mood.Grief:          return 1f - 0.15f * k;       // -15%
                case OtbSocialTemperature.Mood.Celebration:    return 1f + 0.4f * k;        // +40%
                case OtbSocialTemperature.Mood.Tension:        return 1f - 0.1f * k;        // -10%
                case OtbSocialTemperature.Mood.Instability:    return 1f - 0.2f * k;        // -20% (chaos clears away)
                default:                                        return 1f;
            }
        }

        /// <summary>
        /// Same idea for vehicle pool sizing. Fear clears traffic; celebration
        /// keeps lowriders cruising; default 1.0.
        /// </summary>
        public static float VehicleDensityMultiplier(OtbSocialTemperature.Mood mood, float delta)
        {
            // Same 60-point ramp as the ped multiplier; the vehicle range is 0.65 to 1.2, and
            // moods not listed stay at 1.0.
            float k = Math.Min(1f, delta / 60f);
            switch (mood)
            {
                case OtbSocialTemperature.Mood.Fear:           return 1f - 0.35f * k;
                case OtbSocialTemperature.Mood.PolicePressure: return 1f - 0.2f * k;
                case OtbSocialTemperature.Mood.Celebration:    return 1f + 0.2f * k;
                default:                                        return 1f;
            }
        }

        /// <summary>
        /// Adjust a spawn target so the crowd takes the mood's geometric
        /// shape:
        ///   - Celebration / Grief: pull target toward the nearest existing
        ///     ped so the crowd clusters.
        ///   - Fear: push target 3m away from the nearest ped (panic flee).
        ///   - PolicePressure: push target away from center (people step
        ///     back from cops).
        ///   - Neutral: leave target alone.
        /// </summary>
        public static Vector3 AdjustTargetForMood(Ped p, Vector3 rawTarget,
            OtbSocialTemperature.Mood mood, Vector3 hotspot)
        {
            if (p == null) return rawTarget;
            try
            {
                Vector3 pos = p.Position;
                switch (mood)
                {
                    case OtbSocialTemperature.Mood.Celebration:
                    case OtbSocialTemperature.Mood.Grief:
                    {
                        // Pull toward nearest existing cluster member(s).
                        Vector3 cluster = NearestNeighborPos(p, 20f);
                        // Vector3.Zero doubles as "no neighbor found", so a neighbor standing
                        // exactly at the world origin is treated as none.
                        if (cluster == Vector3.Zero) return rawTarget;
                        // The pull is measured from the raw target, not the ped, so a target 10m
                        // from the neighbor moves 3m closer.
                        Vector3 pull = cluster - rawTarget;
                        // Don't move *onto* the cluster — go 30% of the way.
                        return rawTarget + pull * 0.30f;
                    }
                    case OtbSocialTemperature.Mood.Fear:
                    {
                        // Push target radially away from the nearest ped.
                        Vector3 threat = NearestNeighborPos(p, 8f);
                        if (threat == Vector3.Zero) return rawTarget;
                        Vector3 dir = rawTarget - threat;
                        // Flattening Z keeps the push horizontal, so a neighbor above or below
                        // does not move the target up or down.
                        dir.Z = 0f;
                        // A zero-length direction (target right on the neighbor) can fail to
                        // normalize; the raw target is kept then.
                        try { dir = dir.Normalized * 3.0f; } catch { return rawTarget; }
                        return rawTarget + dir;
                    }
                    case OtbSocialTemperature.Mood.PolicePressure:
                    {
                        // Shift the target 6m further out along the line from
                        // the hotspot center to the ped.
                        Vector3 toCenter = pos - hotspot;
                        toCenter.Z = 0f;
                        // Within 1m of the center the direction is unreliable, so no push is
                        // applied.
                        if (toCenter.LengthSquared() < 1f) return rawTarget;
                        try { toCenter = toCenter.Normalized * 6f; }
                        catch { return rawTarget; }
                        return rawTarget + toCenter;
                    }
                    default:
                        return rawTarget;
                }
            }
            catch { return rawTarget; }
        }

        /// <summary>
        /// Position of the closest existing ped within radius (or
        /// Vector3.Zero if none).
        /// </summary>
        private static Vector3 NearestNeighborPos(Ped p, float radius)
        {
            try
            {
                // The radius sets what counts as a neighbor: 20m for clustering and only 8m for
                // the fear push.
                Ped[] nearby = World.GetNearbyPeds(p, radius);
                if (nearby == null) return Vector3.Zero;
                float best = float.MaxValue;
                Vector3 bestPos = Vector3.Zero;
                Vector3 myPos = p.Position;
                foreach (Ped other in nearby)
                {
                    if (other == null) continue;
                    // Every per-ped check skips that ped on an exception, so one bad handle never
                    // aborts the scan.
                    try { if (other.Equals(p)) continue; } catch { continue; }
                    try { if (!other.Exists() || other.IsDead) continue; }
                    catch { continue; }
                    Vector3 op;
                    try { op = other.Position; } catch { continue; }
                    float d = myPos.DistanceTo(op);
                    if (d < best) { best = d; bestPos = op; }
                }
                // Returns Vector3.Zero when every nearby ped was skipped.
                return bestPos;
            }
            catch { return Vector3.Zero; }
        }
    }
}
