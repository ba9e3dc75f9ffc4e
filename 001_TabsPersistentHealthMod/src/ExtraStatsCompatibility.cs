/*
 * Maps a saved movement type name onto the loaded MeleeDistanceMovement. When the trimmed text
 * before the first comma matches its full name, the current assembly-qualified name is returned;
 * otherwise the input comes back unchanged.
 */
using System;

namespace Tabs.PersistentHealth.Mod
{
    internal static class ExtraStatsCompatibility
    {
        internal static string MovementTypeName(string savedTypeName)
        {
            if (string.IsNullOrWhiteSpace(savedTypeName)) return savedTypeName;
            int comma = savedTypeName.IndexOf(',');
            if (comma < 0 || !string.Equals(savedTypeName.Substring(0, comma)
                .Trim(), typeof(MeleeDistanceMovement).FullName, StringComparison.Ordinal)) return savedTypeName;
            return typeof(MeleeDistanceMovement).AssemblyQualifiedName;
        }
    }
}
