/// <summary>
/// Ways a match can end, with None as zero, the default.
/// </summary>
internal enum ArenaMatchEnd
{
    None,
    King,
    Crowns,
    SuddenDeath,
    Tiebreaker,
    Draw,
}
