/*
 * Builds the Mummy Coffin as a new placeable building by cloning the Forge building's prefab and
 * blueprint, swapping in the coffin model, footprint, stats and decay, then inserting both into
 * the game's content dictionaries under fixed IDs. Ensure performs at most one successful
 * registration, and a failure blocks later attempts. Is recognises coffin blueprints by the
 * ArenaMummyCoffin component on their prefab. RegisterEditor calls Ensure and then adds the coffin
 * to the unit editor's base list once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using DM;
using HarmonyLib;
using UnityEngine;

internal static class ArenaMummyCoffinUnits
{
    /// <summary>
    /// Fixed IDs for the prefab and the blueprint; Ensure refuses to register if any content
    /// already uses them.
    /// </summary>
    internal static readonly DatabaseID BaseId = new DatabaseID(1739210401, 135);
    internal static readonly DatabaseID TemplateId = new DatabaseID(1739210401, 136);
    internal static readonly DatabaseID SavedId = new DatabaseID(-2, 1739210516);
    /// <summary>
    /// Set only after a full registration; Ensure and RegisterEditor both treat it as the done
    /// flag.
    /// </summary>
    internal static UnitBlueprint Blueprint;
    /// <summary>
    /// registering blocks re-entry while Ensure runs; failed stays set after any exception, so
    /// registration is not retried.
    /// </summary>
    private static bool registering, failed;

    internal static bool Is(UnitBlueprint bp)
    {
        var prefab = bp ? bp.UnitBase : null;
        // False for a null blueprint or a prefab without the coffin component.
        return (bool)prefab && (bool)prefab.GetComponent<ArenaMummyCoffin>();
    }

    internal static void Ensure(ContentDatabase database)
    {
        // Without the Forge blueprint as source or a loaded Landfall database this returns
        // quietly, so a later call can still register.
        if ((bool)Blueprint || registering || failed || !(bool)ArenaBuildingUnits.Forge || database?.LandfallContentDatabase == null) return;
        registering = true; GameObject staging = null;
        try
        {
            ArenaMummyCoffinAssets.Ensure();
            var content = database.LandfallContentDatabase;
            // The private dictionaries are read by reflection and added to directly.
            var bases = (Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBases").GetValue(content);
            var blueprints = (Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBlueprints").GetValue(content);
            var assets = (Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(typeof(AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // A clash throws, and the catch below turns it into a permanent failure with the
            // existing entries untouched.
            if (bases.ContainsKey(BaseId) || blueprints.ContainsKey(TemplateId) || assets.ContainsKey(BaseId) || assets.ContainsKey(TemplateId))
                throw new InvalidOperationException("Mummy Coffin identity is occupied; existing content was preserved.");

            // The cloned prefab lives under an inactive holder kept across scene loads, so it
            // stays a dormant template.
            staging = new GameObject("Arena Mummy Coffin prefab storage"); staging.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(staging);
            var source = ArenaBuildingUnits.Forge;
            var prefab = UnityEngine.Object.Instantiate(source.UnitBase, staging.transform, false);
            prefab.name = "Mummy Coffin (building)";
            var unit = prefab.GetComponent<Unit>();
            var placeable = prefab.GetComponent<ArenaPlaceableBuilding>();
            // The Forge's visual is hidden and destroyed before being replaced, so the clone shows
            // only the coffin model.
            if ((bool)placeable.Visual) { placeable.Visual.SetActive(false); UnityEngine.Object.Destroy(placeable.Visual); }
            placeable.Fire = null;
            placeable.ChimneyRadius = 0;
            placeable.ChimneyPosition = Vector3.zero;
            placeable.AllowAttack = false;
            placeable.LocalBodies = null;
            placeable.Visual = ArenaMummyCoffinAssets.Model(prefab.transform);
            placeable.LocalMin = ArenaMummyCoffinAssets.Min;
            placeable.LocalMax = ArenaMummyCoffinAssets.Max;
            placeable.AssetRevision = ArenaMummyCoffinAssets.Revision;
            prefab.AddComponent<ArenaMummyCoffin>();

            // GUID, name and icon are set on ShallowCopy's result rather than on the Forge's
            // entity, and written back through the private field.
            var entity = unit.Entity.ShallowCopy(); entity.GUID = BaseId; entity.Name = prefab.name; entity.SetSpriteIcon(ArenaMummyCoffinAssets.Icon);
            AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, entity);
            var square = unit.PlacementSquare;
            // Footprint from the model bounds: size is Max minus Min and offset their midpoint, so
            // Min (-1, 0, -0.5) and Max (1, 2, 0.5) give size (2, 2, 1) and offset (0, 1, 0).
            AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(square, placeable.LocalMax - placeable.LocalMin);
            AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(square, (placeable.LocalMin + placeable.LocalMax) * 0.5f);
            AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, square);
            AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(unit, ArenaMummyCoffinAssets.PlacementMesh);

            var blueprint = UnityEngine.Object.Instantiate(source);
            blueprint.name = "Mummy Coffin";
            var bpEntity = source.Entity.ShallowCopy(); bpEntity.GUID = TemplateId; bpEntity.Name = blueprint.name; bpEntity.SetSpriteIcon(ArenaMummyCoffinAssets.Icon);
            AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(blueprint, bpEntity);
            blueprint.UnitBase = prefab;
            blueprint.health = ArenaMummyCoffinRules.Health;
            // customCost is GoldCost times 100, 300 for 3 gold.
            blueprint.customCost = ArenaMummyCoffinRules.GoldCost * 100;
            blueprint.useCustomCost = true;
            blueprint.fistRef = null;
            blueprint.LeftWeapon = blueprint.RightWeapon = null;
            blueprint.RightWeaponData = blueprint.LeftWeaponData = null;
            blueprint.leftProjectile = blueprint.rightProjectile = null;
            blueprint.damageMultiplier = 1.0f;
            // Zero movement speed and a fixed size at ModelScale with random sizing off; health
            // loss over time comes from BuildingMovement at DecayPercent.
            blueprint.movementSpeedMuiltiplier = 0.0f;
            blueprint.sizeMultiplier = blueprint.minSizeRandom = blueprint.maxSizeRandom = ArenaMummyCoffinRules.ModelScale;
            blueprint.forceNoRandomSize = true;
            blueprint.UnitDescription = "Mummy Coffin. 3 gold, 250 HP. When an enemy troop comes within 6 m, the lid bursts open, black light pours out and black tentacles drag the enemy inside. A trapped enemy takes 5% of its maximum HP per second and cannot act or be targeted. One enemy at a time; when it dies inside, the coffin grabs again. Loses 2.7% of its maximum HP each second. When destroyed it falls on its back and releases a surviving captive. Edit damage, trigger range, timings, size, health, cost, deployment delay and decay in Stats.";
            blueprint.MovementComponents = new List<IMovementComponent> { new MelneRenLocal.BuildingMovement { DecayKind = 0, DecayPerSecond = ArenaMummyCoffinRules.DecayPercent } };
            // The stat values carry the rule defaults on the blueprint; the description text
            // repeats the same numbers and does not follow them.
            var values = new ArenaCardStats.Values();
            values.Numbers[ArenaCardStat.MaxHealthDpsPercent] = ArenaMummyCoffinRules.MaxHealthDpsPercent;
            values.Numbers[ArenaCardStat.AttackRange] = ArenaMummyCoffinRules.Range;
            values.Numbers[ArenaCardStat.AttackWindup] = ArenaMummyCoffinRules.Windup;
            values.Numbers[ArenaCardStat.GrabTime] = ArenaMummyCoffinRules.GrabTime;
            values.Numbers[ArenaCardStat.PullTime] = ArenaMummyCoffinRules.PullTime;
            values.Numbers[ArenaCardStat.Interval] = ArenaMummyCoffinRules.DamageInterval;
            values.Numbers[ArenaCardStat.RetargetDelay] = ArenaMummyCoffinRules.RetargetDelay;
            values.Numbers[ArenaCardStat.HealthDecayPercent] = ArenaMummyCoffinRules.DecayPercent;
            ArenaCardStats.Set(blueprint, values);
            // The prefab's unit points back at the new blueprint, linking prefab and blueprint
            // both ways.
            unit.unitBlueprint = blueprint;
            ArenaBuildingUnits.Silence(blueprint);
            ArenaPlaceableBuilding.Freeze(prefab);
            // Entries go in only after prefab and blueprint are fully built, and Blueprint is set
            // last, so Ensure's early return fires only after this point.
            bases.Add(BaseId, prefab); blueprints.Add(TemplateId, blueprint); assets.Add(BaseId, prefab); assets.Add(TemplateId, blueprint);
            Blueprint = blueprint;
            MelneRen.Instance.LogBuilding("Registered Mummy Coffin: 3 gold, 250 HP, 6 m trigger range, 5% maximum HP per second while trapped, 2.7% decay.", false);
        }
        catch (Exception e)
        {
            failed = true;
            // Destroying the holder also removes the cloned prefab under it.
            if ((bool)staging) UnityEngine.Object.Destroy(staging);
            MelneRen.Instance.LogBuilding("Mummy Coffin registration failed: " + e, true);
        }
        finally { registering = false; }
    }

    internal static void RegisterEditor(UnitEditorManager editor)
    {
        Ensure(ContentDatabase.Instance());
        // Skips when registration failed, when the editor lists no bases, or when an entry already
        // points at the coffin prefab, so repeated calls add it only once.
        if (!(bool)Blueprint || editor.UnitBases == null || editor.UnitBases.Length == 0 ||
            editor.UnitBases.Any(b => b.UnitBaseBlueprint && b.UnitBaseBlueprint.UnitBase == Blueprint.UnitBase)) return;
        editor.UnitBases = editor.UnitBases.Concat(new[] { new UnitEditorManager.UnitBaseWrapper {
            UnitBaseBlueprint = Blueprint, BaseDisplayName = "Mummy Coffin (building)",
            BaseIcon = ArenaMummyCoffinAssets.Icon, UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction }}).ToArray();
    }
}
