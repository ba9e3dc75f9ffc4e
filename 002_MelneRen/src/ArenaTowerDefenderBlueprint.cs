using System;
using System.IO;
using DM;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

// Tower D's own workshop file is the source of truth. A serializer, GUID or
// asset-load failure is fatal: silently substituting another faction unit
// would quietly change what the player asked for.
internal static class ArenaTowerDefenderBlueprint
{
    internal static string SavedPath(UnitBlueprint source)
    {
        // Built-in units have no file, so null makes Create serialize the blueprint in memory.
        if (!source.IsCustomUnit)
            return null;
        if (!string.IsNullOrEmpty(source.FilePath))
            return source.FilePath;
        string guid = source.Entity.GUID.ToString();
        return Path.Combine(CustomContentFilePaths.UnitDirectoryPath,
            guid, guid + CustomContentFilePaths.FileEndingUnit);
    }

    internal static UnitBlueprint Create(UnitBlueprint source, string saved)
    {
        SerializedUnitBlueprint fields = saved == null
            ? source.SerializedUnit(default(DatabaseID))
            : JsonUtility.FromJson<SerializedUnitBlueprint>(saved);
        // A mismatched id means the file holds a different unit; a zero base means no body can be
        // built.
        if (fields == null || fields.m_id != source.Entity.GUID ||
            fields.m_unitBase == default(DatabaseID))
        {
            throw new InvalidOperationException(
                "The saved rooftop unit is incomplete or belongs to a different unit.");
        }
        ContentDatabase content = ContentDatabase.Instance();
        UnitBlueprint blueprint = UnitBlueprint.DeserializedUnit(
            fields,
            content.AssetLoader,
            content.LandfallContentDatabase);
        if (!blueprint.UnitBase)
        {
            // The half-built blueprint is destroyed so a failed load does not leave it behind.
            UnityEngine.Object.Destroy(blueprint);
            throw new InvalidOperationException(
                "The saved rooftop unit has no available unit base.");
        }
        // Size randomness is removed so every defender has the same size, which suits the fixed
        // roof geometry.
        blueprint.minSizeRandom = blueprint.maxSizeRandom = 1f;
        // A defender deliberately fights neither authored team, so the stock
        // elimination queries must leave it invisible across the whole match.
        blueprint.excludeFromWinCondition = true;
        return blueprint;
    }
}
