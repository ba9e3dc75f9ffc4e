/// <summary>
/// Holds a single compile-time flag, Seeds, fixed at false.
/// </summary>
internal static class ArenaPublicContent
{
    internal const bool Seeds = false;
}
