/// <summary>
/// How a player's cards are chosen.
/// </summary>
internal enum ArenaDraftMode
{
    Normals,
    Draft,
    RngDraft,
}
