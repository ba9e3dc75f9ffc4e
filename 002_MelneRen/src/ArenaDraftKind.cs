/// <summary>
/// Three draft categories, units, buildings and spells, numbered zero to two.
/// </summary>
internal enum ArenaDraftKind
{
    Units,
    Buildings,
    Spells,
}
