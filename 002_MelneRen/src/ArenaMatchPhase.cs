/// <summary>
/// Match phases; numeric comparisons see Tiebreaker (four) above Finished (three).
/// </summary>
internal enum ArenaMatchPhase
{
    Lobby,
    Battle,
    Overtime,
    Finished,
    Tiebreaker,
}
