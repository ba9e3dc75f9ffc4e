/*
 * Prepares the Soul Eater content once: it loads the forge card, makes sure the assets and unit
 * exist, and creates a card image and a faction entry in the game directory when they are missing.
 * It then adds a card to factions for each loaded blueprint whose GUID matches SavedId. The
 * preparing flag blocks nested calls while setup runs. The ready flag is set only after every step
 * succeeds, so a failed attempt is logged and a later call tries again.
 */
using System;
using System.IO;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

/// <summary>Idempotent database setup for the Soul Eater card.</summary>
internal static class ArenaNecromancyContent
{
    private static bool preparing;
    private static bool ready;

    internal static void Ensure(ContentDatabase database)
    {
        if (ready || preparing || database == null) return;
        preparing = true;
        try
        {
            ArenaFactory.LoadOriginalForgeCard();

            // Assets and unit registration run before the faction data and card lookups below,
            // which refer to the Soul Eater unit.
            ArenaNecromancyAssets.Ensure();
            ArenaNecromancyUnits.Ensure(database);

            if (!FileData.DataExists(database.GameDirectory, "ArenaNecromancyShrineCard.png"))
                FileData.CreateDataFromMod(typeof(Main).Assembly, database.GameDirectory,
                    "ArenaNecromancyShrineCard.png", () =>
                    File.ReadAllBytes(Path.Combine(
                        ArenaNecromancyAssets.DirectoryPath, "NecromancyShrine_Card.png")), "Images");

            if (!FileData.DataExists(database.GameDirectory, "ArenaNecromancyShrineFaction"))
                FileData.CreateDataFromBytes(typeof(Main).Assembly, database.GameDirectory,
                    "ArenaNecromancyShrineFaction", bytes =>
                {
                    SerializedFaction sf = DatabaseSerializer.Deserialize<SerializedFaction>(bytes);
                    DatabaseID[] units = sf.units ?? Array.Empty<DatabaseID>();
                    // When SavedId is already listed, the callback returns null instead of
                    // serialized bytes, so repeated runs never append a second copy.
                    if (units.Contains(ArenaNecromancyUnits.SavedId)) return null;
                    sf.units = units.Concat(new[] { ArenaNecromancyUnits.SavedId }).ToArray();
                    return DatabaseSerializer.Serialize(sf);
                }, "Factions");

            foreach (UnitBlueprint u in database.LandfallContentDatabase.Units)
                if (u && u.Entity.GUID == ArenaNecromancyUnits.SavedId)
                    MelneRen.Instance.AddCardToFactions(u, ArenaNecromancyUnits.SavedId,
                        ArenaNecromancyAssets.DirectoryPath);
            // This is reached only if no step above threw; any exception skips it and leaves the
            // next call free to retry.
            ready = true;
        }
        catch (Exception e)
        {
            MelneRen.Instance.LogBuilding("Soul Eater database setup failed: " + e, true);
        }
        finally { preparing = false; }
    }
}
