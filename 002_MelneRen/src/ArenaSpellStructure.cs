/// <summary>Identifies structure units such as towers and placed buildings.</summary>
internal static class ArenaSpellStructure
{
    /// <summary>
    /// True for a unit with a tower or placeable-building component, otherwise decided by
    /// BuildingKinds.Stationary; null or destroyed units never count.
    /// </summary>
    internal static bool Is(Landfall.TABS.Unit unit)
    {
        if (!unit)
            return false;
        if (unit.GetComponent<ArenaTower>() || unit.GetComponent<ArenaPlaceableBuilding>())
            return true;
        return MelneRenLocal.BuildingKinds.Stationary(unit);
    }

    /// <summary>
    /// Stricter than Is: only an ArenaTower component qualifies.
    /// </summary>
    internal static bool CrownTower(Landfall.TABS.Unit unit)
    {
        return unit && unit.GetComponent<ArenaTower>();
    }
}
