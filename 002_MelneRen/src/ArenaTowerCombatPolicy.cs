/*
 * Holds tile-based tower range rules and scales them to the real arena. Calibrate rescales the
 * princess and king ranges from measured distances. CombatDistance measures a weighted elliptical
 * distance from a target's circular shell. TargetDistance softens that distance toward the
 * target's center, and InRange compares any such distance against a range.
 */
using System;

internal static class ArenaTowerCombatPolicy
{
    internal const float Tile = 1.8f;
    internal const float PrincessSeparationTiles = 11f;
    internal const float KingBankDistanceTiles = 12f;
    internal const float PrincessAttackTiles = 7.5f;
    internal const float PrincessBodyTiles = 1f;
    internal const float KingAttackTiles = 7f;
    internal const float KingBodyTiles = 1.4f;
    internal const float TroopBodyTiles = .5f;
    internal const float PrincessCoverageTiles = 8.5f;
    internal const float KingCoverageTiles = 8.4f;

    /// <summary>
    /// By default this is 8.5 tiles of 1.8 units, which is 15.3; the king default is 8.4 × 1.8 =
    /// 15.12.
    /// </summary>
    internal static float PrincessRange { get; private set; }
        = PrincessCoverageTiles * Tile;
    internal static float PrincessLateralRange { get; private set; }
        = PrincessCoverageTiles * Tile;
    internal static float KingRange { get; private set; }
        = KingCoverageTiles * Tile;
    /// <summary>
    /// Derived on every read, so it follows any calibration: the princess lateral range scaled by
    /// 8.4/8.5.
    /// </summary>
    internal static float KingLateralRange
        => PrincessLateralRange * (KingCoverageTiles / PrincessCoverageTiles);
    internal const float KingInterval = 1.1f;
    internal const float KingFirstShot = .5f;
    internal const float KingDamage = 50f;
    internal const float AccuracyErrorMultiplier = .02f;

    /// <summary>
    /// Example: a separation of 22 gives a tile width of 2 and a lateral range of 17. A bridge
    /// approach of 16 gives a rooftop floor of 16.5, so the range is max(17, 16.5) = 17. A king
    /// bank distance of 24 gives 8.4 × 24 / 12 = 16.8. Nothing is assigned until every check
    /// passes, so a throw leaves the previous ranges intact.
    /// </summary>
    internal static void Calibrate(float bridgeApproachDistance,
        float princessTowerSeparation, float kingBankDistance)
    {
        if (!PositiveFinite(bridgeApproachDistance))
        {
            throw new ArgumentOutOfRangeException(
                nameof(bridgeApproachDistance));
        }
        if (!PositiveFinite(princessTowerSeparation))
        {
            throw new ArgumentOutOfRangeException(
                nameof(princessTowerSeparation));
        }
        if (!PositiveFinite(kingBankDistance))
        {
            throw new ArgumentOutOfRangeException(nameof(kingBankDistance));
        }
        float tileWidth = princessTowerSeparation / PrincessSeparationTiles;
        float lateral = PrincessCoverageTiles * tileWidth;
        float rooftopFloor = bridgeApproachDistance + tileWidth * .25f;
        float range = Math.Max(lateral, rooftopFloor);
        float king = KingCoverageTiles * kingBankDistance / KingBankDistanceTiles;
        if (!PositiveFinite(lateral) || !PositiveFinite(range) || !PositiveFinite(king))
        {
            throw new ArgumentOutOfRangeException(nameof(princessTowerSeparation));
        }
        PrincessRange = range;
        PrincessLateralRange = lateral;
        KingRange = king;
    }
    /// <summary>Weighted elliptical distance from the target's circular
    /// shell. The nearest shell point is found by bisecting its scale.</summary>
    internal static float CombatDistance(float longitudinalDelta, float lateralDelta,
        float targetRadius = 0f, bool king = false)
    {
        if (!Finite(longitudinalDelta) || !Finite(lateralDelta) ||
            !Finite(targetRadius) || targetRadius < 0f)
        {
            return float.PositiveInfinity;
        }

        double x = longitudinalDelta;
        double y = lateralDelta;
        // The weight stretches the lateral axis by range over lateral range. It is 1 for both
        // defaults, which makes the distance circular.
        double weight = king ?
            KingRange / KingLateralRange :
            PrincessRange / PrincessLateralRange;
        double weight2 = weight * weight;
        double rho = Math.Sqrt(x * x + y * y);
        // A point inside the target's circle is at distance zero.
        if (rho <= targetRadius)
        {
            return 0f;
        }

        if (targetRadius > 0f)
        {
            double low = 0d;
            // This bisects the scale for 28 iterations to find the shell point nearest the query
            // point. The scaled point shrinks as the scale grows, so a point still outside the
            // radius raises the lower bound.
            double high = Math.Max(1d, weight2) * rho / targetRadius;
            for (int iteration = 0; iteration < 28; iteration++)
            {
                double scale = (low + high) * .5d;
                double scaledX = x / (1d + scale);
                double scaledY = weight2 * y / (weight2 + scale);
                if (scaledX * scaledX + scaledY * scaledY >
                    (double)targetRadius * targetRadius)
                {
                    low = scale;
                }
                else
                {
                    high = scale;
                }
            }

            double wideScale = (low + high) * .5d;
            // What remains is the offset from the shell point. With weight 1 it reduces to rho
            // minus radius, so rho 10 with radius 2 gives 8.
            x *= wideScale / (1d + wideScale);
            y *= wideScale / (weight2 + wideScale);
        }
        return (float)Math.Sqrt(x * x + weight2 * y * y);
    }

    /// <summary>A real unit contacts the facing side of its collider, not its
    /// center.</summary>
    internal static float TargetDistance(float longitudinalDelta, float lateralDelta,
        float physicalRadius, bool king = false)
    {
        // This returns the smaller of the shell distance and the center distance minus half a tile
        // of range. By default that half tile is 15.3 × 0.5 / 8.5 = 0.9. For a center at distance
        // 10 with radius 0.5, the result is min(9.5, 9.1) = 9.1.
        float exactCachedBoundary = CombatDistance(
            longitudinalDelta, lateralDelta, physicalRadius, king);
        if (!Finite(exactCachedBoundary))
        {
            return float.PositiveInfinity;
        }
        float rearHalf = (king ? KingRange : PrincessRange) *
            .5f / (king ? KingCoverageTiles : PrincessCoverageTiles);
        float softenedPhysicalSurface = Math.Max(0f,
            CombatDistance(longitudinalDelta, lateralDelta, 0f, king) - rearHalf);
        return Math.Min(exactCachedBoundary, softenedPhysicalSurface);
    }

    private static bool Finite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool PositiveFinite(float value) =>
        Finite(value) && value > 0f;

    /// <summary>Keeps a rooftop shot just inside the princess range.</summary>
    internal static float RooftopWeaponDistance(float physicalDistance) =>
        Math.Min(physicalDistance, PrincessRange - .01f);

    /// <summary>
    /// NaN, infinite or negative distances and non-positive ranges always count as out of range.
    /// </summary>
    internal static bool InRange(float combatDistance, float range) =>
        Finite(combatDistance) && combatDistance >= 0f &&
        PositiveFinite(range) && combatDistance <= range;
}
