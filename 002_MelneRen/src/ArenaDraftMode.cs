/// <summary>
/// Draft modes; Normal aliases Normals, so both equal zero.
/// </summary>
internal enum ArenaDraftMode
{
    Normals,
    Normal = Normals,
    Draft,
    RngDraft,
}
