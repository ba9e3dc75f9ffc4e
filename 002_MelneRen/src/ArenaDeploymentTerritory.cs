/*
 * Keeps track, for each side, of which lane pockets fallen enemy towers have opened, and uses that
 * to decide where the side may deploy. opened holds one bit per lane, 1 for negative z and 2 for
 * positive z. TowerFell and Reset change these bits, clear the cached regions and increase Version
 * so callers can tell that something changed. Allows tests a single point, Regions builds cached
 * rectangles for ArenaPlacementSearch, and RestrictedField lists the areas still closed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class ArenaDeploymentTerritory
{
    private readonly byte[] opened = new byte[2];
    private readonly ArenaPlacementSearch.Region[][] regions = new ArenaPlacementSearch.Region[2][];

    internal int Version { get; private set; }
    /// <summary>
    /// An out-of-range side always reads as closed.
    /// </summary>
    internal bool PocketOpen(int side, bool negativeLane) => side >= 0 && side < 2 && (opened[side] & (negativeLane ? 1 : 2)) != 0;

    internal bool TowerFell(int towerIndex, float laneZ)
    {
        // A laneZ of exactly 0 cannot choose a lane, so the fall is ignored.
        if (towerIndex < 0 || towerIndex >= 6 || towerIndex % 3 == 0 || !Finite(laneZ) || laneZ == 0) return false;
        // Towers 0 to 2 belong to side 0 and 3 to 5 to side 1; a fallen tower opens ground for the
        // other side. The indices 0 and 3, the Kings, never open anything.
        int side = 1 - towerIndex / 3;
        byte bit = (byte)(laneZ < 0 ? 1 : 2);
        // A second fall in a lane that is already open changes nothing and leaves Version as it
        // was.
        if ((opened[side] & bit) != 0) return false;
        opened[side] |= bit;
        regions[side] = null;
        Version++;
        return true;
    }

    internal void Reset()
    {
        opened[0] = opened[1] = 0;
        regions[0] = regions[1] = null;
        Version++;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal const float Bank = 1.990224f;
    internal const float FieldEnd = 24.448175f;
    internal const float HalfWidth = 13.211855f;
    internal const float PocketEnd = 9.476208f;
    internal const float BridgeHalfLength = 2.97432f;
    internal const float BridgeInnerZ = 5.331744f;
    internal const float BridgeOuterZ = 9.209375f;

    /// <summary>
    /// Checks in order: the bridge of an open lane, then the side's own limits, then enemy ground
    /// in the pocket band. In that band the distance into enemy ground must lie between Bank and
    /// PocketEnd, so for side 0 a point at x 5, z -3 needs the negative lane open. A point at z 0
    /// is accepted if either lane is open.
    /// </summary>
    internal bool Allows(int side, Vector3 point)
    {
        if (side < 0 || side > 1 || !Finite(point.x) || !Finite(point.y) || !Finite(point.z)) return false;
        if (PocketOpen(side, point.z < 0) && BridgeSurface(point)) return true;
        if (ArenaPlacementLimits.Allows(side, point)) return true;
        if (!ArenaPlacementLimits.Allows(1 - side, point)) return false;
        float enemyDistance = side == 0 ? point.x : -point.x;
        if (enemyDistance < Bank || enemyDistance > PocketEnd) return false;
        if (point.z != 0) return PocketOpen(side, point.z < 0);
        return PocketOpen(side, true) || PocketOpen(side, false);
    }

    internal static bool BridgeSurface(Vector3 point)
    {
        float depth = Math.Abs(point.z);
        return Math.Abs(point.x) <= BridgeHalfLength && depth >= BridgeInnerZ && depth <= BridgeOuterZ &&
            point.y >= ArenaMapScale.Height(11.93f) && point.y <= ArenaMapScale.Height(12.6f);
    }

    private static ArenaPlacementSearch.Region BridgeRegion(bool negativeLane) => negativeLane
        ? new ArenaPlacementSearch.Region(-BridgeHalfLength, BridgeHalfLength, -BridgeOuterZ, -BridgeInnerZ)
        : new ArenaPlacementSearch.Region(-BridgeHalfLength, BridgeHalfLength, BridgeInnerZ, BridgeOuterZ);

    /// <summary>
    /// Returns the cached array itself, built from the side's own half, its rear strip, and for
    /// each open lane the pocket rectangle and its bridge.
    /// </summary>
    internal ArenaPlacementSearch.Region[] Regions(int side)
    {
        if (side < 0 || side > 1) return Array.Empty<ArenaPlacementSearch.Region>();
        if (regions[side] != null) return regions[side];
        var list = new List<ArenaPlacementSearch.Region>
        {
            side == 0 ? new ArenaPlacementSearch.Region(-FieldEnd, -Bank, -HalfWidth, HalfWidth)
                      : new ArenaPlacementSearch.Region(Bank, FieldEnd, -HalfWidth, HalfWidth),
            side == 0 ? RearRegion(-1) : RearRegion(1)
        };
        // The pocket's x range on the enemy's half: Bank to PocketEnd for side 0, and -PocketEnd
        // to -Bank for side 1.
        float inner = side == 0 ? Bank : -PocketEnd, outer = side == 0 ? PocketEnd : -Bank;
        if (PocketOpen(side, true)) { list.Add(new ArenaPlacementSearch.Region(inner, outer, -HalfWidth, 0)); list.Add(BridgeRegion(true)); }
        if (PocketOpen(side, false)) { list.Add(new ArenaPlacementSearch.Region(inner, outer, 0, HalfWidth)); list.Add(BridgeRegion(false)); }
        return regions[side] = list.ToArray();
    }

    /// <summary>
    /// Built again on every call: the pockets that are still closed, plus enemy ground from
    /// PocketEnd out to 24.74.
    /// </summary>
    internal ArenaPlacementSearch.Region[] RestrictedField(int side)
    {
        if (side < 0 || side > 1) return Array.Empty<ArenaPlacementSearch.Region>();
        var roads = new List<ArenaPlacementSearch.Region>();
        float inner = side == 0 ? Bank : -PocketEnd, outer = side == 0 ? PocketEnd : -Bank;
        if (!PocketOpen(side, true)) roads.Add(new ArenaPlacementSearch.Region(inner, outer, -HalfWidth, 0));
        if (!PocketOpen(side, false)) roads.Add(new ArenaPlacementSearch.Region(inner, outer, 0, HalfWidth));
        float far = 24.741934f;
        roads.Add(side == 0
            ? new ArenaPlacementSearch.Region(PocketEnd, far, -HalfWidth, HalfWidth)
            : new ArenaPlacementSearch.Region(-far, -PocketEnd, -HalfWidth, HalfWidth));
        return roads.ToArray();
    }

    private static ArenaPlacementSearch.Region RearRegion(int sign) => sign < 0
        ? new ArenaPlacementSearch.Region(-24.741934f, -24.411457f, -13.197167f, 13.197167f)
        : new ArenaPlacementSearch.Region(24.411457f, 24.741934f, -13.197167f, 13.197167f);
}
