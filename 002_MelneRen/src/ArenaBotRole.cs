/*
 * Bit flags for bot roles; each base value is a distinct power of two, so roles combine bitwise.
 */
using System;
[Flags]
internal enum ArenaBotRole
{
    None = 0,
    Tank = 1,
    Ranged = 2,
    Melee = 4,
    Swarm = 8,
    Siege = 16,
    Spell = 32,
    AreaSpell = 64,
    RollingSpell = 128,
    DefenceBuilding = 256,
    EconomyBuilding = 512,
    SpawnerBuilding = 1024,
    HealSpell = 2048,
    /// <summary>
    /// Boulder and FixedPoint reuse the RollingSpell and AreaSpell bits, so each compares equal to
    /// its counterpart.
    /// </summary>
    Boulder = RollingSpell, FixedPoint = AreaSpell,
}
