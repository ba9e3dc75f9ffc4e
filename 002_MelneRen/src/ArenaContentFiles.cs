global using Main = MelneRen;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DM;
using Landfall.TABS;

/// <summary>
/// Data a card seeds once into the game's custom-content folder, at &lt;directory&gt;/&lt;folder&gt;/&lt;name&gt;.
/// Files are only ever created new (ArenaBuildingContentFiles.WriteNew) or rewritten from their own
/// previous bytes.
/// </summary>
internal static class FileData
{
    internal static bool DataExists(string directory, string name)
    {
        return Directory.Exists(directory) && Directory.EnumerateFiles(directory, name, SearchOption.AllDirectories).Any();
    }

    /// <summary>Writes the mod's bytes for the data unless a file is already there.</summary>
    internal static bool CreateDataFromMod(Assembly mod, string directory, string name, Func<byte[]> read, string folder)
    {
        return ArenaBuildingContentFiles.WriteNew(Path.Combine(directory, folder, name), read());
    }

    /// <summary>
    /// Rewrites the data from its current bytes: the file when it exists, else the mod's embedded
    /// resource of that name. A null result, or no starting bytes, leaves everything as it was.
    /// </summary>
    internal static bool CreateDataFromBytes(Assembly mod, string directory, string name, Func<byte[], byte[]> change, string folder)
    {
        string path = Path.Combine(directory, folder, name);
        byte[] current = File.Exists(path) ? File.ReadAllBytes(path) : Resource(mod, name);
        byte[] changed = current == null ? null : change(current);
        if (changed == null) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(partial, changed);
        if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path);
        return true;
    }

    private static byte[] Resource(Assembly mod, string name)
    {
        using (Stream stream = mod.GetManifestResourceStream(name))
        {
            if (stream == null) return null;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}

internal static class ArenaFactory
{
    /// <summary>Registers the arena's original Forge card (the template of every building card) if it is not yet.</summary>
    internal static UnitBlueprint LoadOriginalForgeCard()
    {
        ArenaBuildingUnits.Ensure(ContentDatabase.Instance());
        return ArenaBuildingUnits.Forge;
    }
}

internal static class ArenaContentDirectory
{
    extension(ContentDatabase database)
    {
        /// <summary>The game's custom-content folder, which holds its Units and Factions folders.</summary>
        internal string GameDirectory => Path.GetDirectoryName(ArenaBuildingNames.UnitRoot().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    /// <summary>Adds a card to the loaded Arena Buildings faction, once.</summary>
    internal static void AddCardToFactions(this MelneRen plugin, UnitBlueprint card, DatabaseID id, string assetDirectory)
    {
        if (!card) return;
        foreach (Faction faction in ContentDatabase.Instance().GetAllFactions())
            if (faction && faction.Entity.GUID == ArenaBuildingContent.FactionId && faction.Units != null && !faction.Units.Any(unit => unit && unit.Entity.GUID == id))
            {
                faction.Units = faction.Units.Concat(new[] { card }).ToArray();
                plugin.LogBuilding("Added " + card.Entity.Name + " (" + id + ", art in " + assetDirectory + ") to " + faction.Entity.Name + ".");
            }
    }
}
