using System.IO;
using BepInEx;
using Landfall.TABS.Workshop;

/// <summary>
/// Where the arena buildings' seeded content and art live. Units and factions go to the game's own
/// custom-content folders (Factions beside Units), the icons ship in the plug-in's
/// Assets/Buildings, and the one-time markers sit in the mod's config folder.
/// </summary>
internal static class ArenaBuildingNames
{
    internal const string Prefix = "MelneRen buildings:";
    internal static string UnitRoot() { return CustomContentFilePaths.UnitDirectoryPath; }
    internal static string FactionRoot()
    { return Path.Combine(Path.GetDirectoryName(UnitRoot().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), "Factions"); }
    internal static string AssetRoot()
    { return Path.Combine(Path.GetDirectoryName(typeof(MelneRen).Assembly.Location), "Assets", "Buildings"); }
    internal static string MarkerPath() { return Path.Combine(Paths.ConfigPath, "MelneRen", "buildings-seeded.txt"); }
    internal static string SlingshotMarkerPath() { return Path.Combine(Paths.ConfigPath, "MelneRen", "slingshot-seeded.txt"); }
}

/// <summary>Reach against a building: the tower melee reach, lengthened by a longer melee weapon in either hand.</summary>
internal static class ArenaBuildingAttackReach
{
    internal static float Effective(float melee, float leftReach, float rightReach)
    {
        return System.Math.Max(melee, System.Math.Max(leftReach, rightReach));
    }
}
