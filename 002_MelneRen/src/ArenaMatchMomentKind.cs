/// <summary>
/// Kinds of match moments, from None at zero to ExtraTime at nine.
/// </summary>
internal enum ArenaMatchMomentKind
{
    None,
    Battle,
    DoubleGold,
    TripleGold,
    Warning,
    Countdown,
    Overtime,
    Tiebreaker,
    MatchOver,
    ExtraTime,
}
