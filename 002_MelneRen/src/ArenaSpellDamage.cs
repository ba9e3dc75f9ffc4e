/// <summary>Applies spell damage rules (e.g., crown towers take less damage).</summary>
internal static class ArenaSpellDamage
{
    internal const float CrownTowerMultiplier = 0.6f;

    /// <summary>
    /// Main towers take 60% of spell damage, so 100 becomes 60.
    /// </summary>
    internal static float ForTarget(float damage, bool crownTower)
    {
        return crownTower ? damage * CrownTowerMultiplier : damage;
    }
}
