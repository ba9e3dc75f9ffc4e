/*
 * Reports whether `parts` names every index from 0 to `count - 1` at least once, with duplicates
 * ignored and any out-of-range index failing the check.
 */
using System.Collections.Generic;

internal static class ArenaPreviewCoverage
{
    internal static bool Complete(int count, IEnumerable<int> parts)
    {
        // A zero or negative count can never be covered, so it fails rather than counting as
        // trivially complete.
        if (count <= 0) return false;
        var seen = new bool[count];
        int missing = count;
        foreach (int part in parts)
        {
            if (part < 0 || part >= count) return false;
            if (!seen[part])
            {
                seen[part] = true;
                missing--;
            }
        }
        return missing == 0;
    }
}
