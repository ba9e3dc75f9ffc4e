/// <summary>
/// ArenaSpellBody.Kind values: 0 Whirlpool, 1 Boulder, 2 Bomb, 4 Radioactive Zone, 5 Solar
/// Maelstrom and 6 Orbital Cannon are written as numbers by their registrations.
/// </summary>
internal static class ArenaSpellKind
{
    internal const int Lightning = 3;
}
