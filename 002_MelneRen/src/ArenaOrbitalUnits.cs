/*
 * Registers the Orbital Cannon as a new card. It clones the Whirlpool spell's unit base and
 * blueprint into a hidden, persistent storage object, then adds the clones under fixed IDs to the
 * native content dictionaries, which it reaches through reflection. The copies receive
 * shallow-copied entity records with new IDs, names and icon, along with a new body kind, visual,
 * placement square, placement mesh, stats and description. Ensure succeeds at most once, and a
 * failure blocks every later attempt. RegisterEditor then adds the resulting base to the unit
 * editor's list once.
 */
using System;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

/// <summary>
/// Template-clone registration for the Orbital Cannon: shallow entity copies,
/// explicit blueprint identity, no native blueprint asset mutated.
/// </summary>
static class ArenaOrbitalUnits
{
    /// <summary>
    /// Registration refuses to proceed when either BaseId or TemplateId is already present.
    /// </summary>
    internal static readonly DatabaseID BaseId = new DatabaseID(1739210401, 137);
    internal static readonly DatabaseID TemplateId = new DatabaseID(1739210401, 138);
    internal static readonly DatabaseID SavedId = new DatabaseID(-2, 1739210517);
    internal static UnitBlueprint Blueprint;
    /// <summary>
    /// registering guards against re-entry while Ensure runs; failed stays set, so later calls
    /// return at once.
    /// </summary>
    static bool registering, failed;

    /// <summary>
    /// Kind 6 is the value Ensure writes to the cloned spell body.
    /// </summary>
    internal static bool Is(UnitBlueprint blueprint) => blueprint && blueprint.UnitBase && blueprint.UnitBase.GetComponent<ArenaSpellBody>()?.Kind == 6;

    internal static void Ensure(DM.ContentDatabase database)
    {
        // Nothing happens until the Whirlpool blueprint and the native database both exist.
        if (Blueprint || registering || failed || !ArenaSpellUnits.Whirlpool || database?.LandfallContentDatabase == null) return;
        registering = true; GameObject storage = null;
        try
        {
            ArenaOrbitalAssets.Ensure();
            var native = database.LandfallContentDatabase;
            // These are private dictionaries fetched by field name. A missing field or a
            // mismatched cast throws into the catch below.
            var bases = (System.Collections.Generic.Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(DM.LandfallContentDatabase), "m_unitBases").GetValue(native);
            var blueprints = (System.Collections.Generic.Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(DM.LandfallContentDatabase), "m_unitBlueprints").GetValue(native);
            var assets = (System.Collections.Generic.Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(typeof(DM.AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // A collision in any lookup aborts before anything is created, leaving existing
            // entries untouched.
            if (bases.ContainsKey(BaseId) || blueprints.ContainsKey(TemplateId) || assets.ContainsKey(BaseId) || assets.ContainsKey(TemplateId)) throw new InvalidOperationException("Orbital Cannon content identity is occupied; existing content was preserved.");

            // The storage object is kept inactive so the cloned base does not run as a live unit,
            // and DontDestroyOnLoad keeps it across scene loads.
            storage = new GameObject("Arena Orbital Cannon prefab storage"); storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(storage);
            UnitBlueprint source = ArenaSpellUnits.Whirlpool;
            var baseClone = UnityEngine.Object.Instantiate(source.UnitBase, storage.transform, false);
            baseClone.name = "Orbital Cannon (spell)";
            var unit = baseClone.GetComponent<Unit>();
            var body = baseClone.GetComponent<ArenaSpellBody>();
            // The Whirlpool's visual is hidden at once, because Destroy only takes effect later,
            // and the cannon's static model then replaces it.
            if (body.Visual) { body.Visual.SetActive(false); UnityEngine.Object.Destroy(body.Visual); }
            body.Kind = 6;
            // The shallow copy lets the GUID, name and icon change without editing the source's
            // entity object; it is then written into the private field.
            var entity = unit.Entity.ShallowCopy();
            entity.GUID = BaseId; entity.Name = baseClone.name; entity.SetSpriteIcon(ArenaOrbitalAssets.Icon);
            AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, entity);
            body.Visual = ArenaOrbitalAssets.StaticModel(baseClone.transform);
            // Holding the square as an object makes the reflected writes change one instance,
            // which is then stored back; this works whether the type is a struct or a class.
            object square = unit.PlacementSquare;
            AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(square, new Vector3(6f, 0.3f, 6f));
            AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(square, new Vector3(0f, 0.15f, 0f));
            AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, square);
            AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(unit, ArenaOrbitalAssets.MarkMesh);

            // Instantiate copies the blueprint, so the edits below apply to the copy.
            var blueprint = UnityEngine.Object.Instantiate(source);
            blueprint.name = "Orbital Cannon";
            var entry = source.Entity.ShallowCopy();
            entry.GUID = TemplateId; entry.Name = blueprint.name; entry.SetSpriteIcon(ArenaOrbitalAssets.Icon);
            AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(blueprint, entry);
            blueprint.UnitBase = baseClone;
            // Neutral multipliers, so the card's stats come from its own settings rather than
            // scaling.
            blueprint.health = 1f; blueprint.damageMultiplier = 1f; blueprint.attackSpeedMultiplier = 1f; blueprint.movementSpeedMuiltiplier = 1f;
            blueprint.customCost = 600; blueprint.useCustomCost = true;
            blueprint.UnitDescription = string.Format(
                "MelneRen spell. 6 gold, placeable anywhere. Marks the ground, then after {0:0.##} s a red beam strikes from the sky: {1} pulses of {2:0.##} damage every {3:0.##} s ({4:0.##} to crown towers). Troops in the beam are slowed {5:0}%. The last pulse sets everything in the beam on fire (native fire-arrow burn, {6:0.##} damage over {7:0.##} s). Every number is editable.",
                2.5f, 8, 60f, 0.4f,
                ArenaSpellDamage.ForTarget(60f, true), 80f, 200f, 4f);
            // Points the cloned base back at its new blueprint.
            unit.unitBlueprint = blueprint;
            ArenaBuildingUnits.Silence(blueprint);
            ArenaPlaceableBuilding.Freeze(baseClone);

            // Entries are added only after every clone step has succeeded.
            bases.Add(BaseId, baseClone); blueprints.Add(TemplateId, blueprint);
            assets.Add(BaseId, baseClone); assets.Add(TemplateId, blueprint);
            Blueprint = blueprint;
            MelneRen.Instance.LogBuilding("Registered Orbital Cannon: 6 gold, 8 x 60 beam pulses, 80% slow, last-pulse fire.", false);
        }
        catch (Exception error)
        {
            failed = true;
            // Destroying the storage object also removes the cloned base parented under it.
            if (storage) UnityEngine.Object.Destroy(storage);
            MelneRen.Instance.LogBuilding("Orbital Cannon registration failed: " + error, true);
        }
        finally { registering = false; }
    }

    internal static void RegisterEditor(UnitEditorManager editor)
    {
        Ensure(DM.ContentDatabase.Instance());
        // Stops when registration failed, when the editor has no entry to borrow restrictions
        // from, or when this base is already listed, so repeated calls add it only once.
        if (!Blueprint || editor.UnitBases == null || editor.UnitBases.Length == 0 || editor.UnitBases.Any(b => b.UnitBaseBlueprint && b.UnitBaseBlueprint.UnitBase == Blueprint.UnitBase)) return;
        // The placement restriction is copied from the editor's first entry.
        editor.UnitBases = editor.UnitBases.Concat(new[] { new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = Blueprint, BaseDisplayName = "Orbital Cannon (spell)", BaseIcon = ArenaOrbitalAssets.Icon, UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction } }).ToArray();
    }
}
