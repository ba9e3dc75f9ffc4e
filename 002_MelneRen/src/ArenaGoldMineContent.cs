/* -------------------- SHARED GOLD MINE CONTENT ------------------------- */

internal static class ArenaGoldMineContent
{
    private static bool preparing;
    private static bool ready;

    /// <summary>
    /// Currently does nothing.
    /// </summary>
    internal static void Ensure(DM.ContentDatabase database)
    {
    }
}
