/*
 * Registers the Soul Eater building by cloning the forge building's prefab and blueprint. It
 * replaces the model, placement footprint and stats, adds the ArenaNecromancy component, and
 * inserts both objects into private content dictionaries through reflection. After an error,
 * failed stays set and the partial prefab is destroyed, so registration is not attempted again.
 * RegisterEditor calls Ensure and then appends the blueprint to the unit editor's base list once.
 * Is recognises any blueprint whose base carries ArenaNecromancy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using UnityEngine;

/// <summary>A shrine building with two independent, retargetable drain hands.</summary>
internal static class ArenaNecromancyUnits
{
    internal static readonly DatabaseID BaseId = new DatabaseID(1739210401, 133);
    internal static readonly DatabaseID TemplateId = new DatabaseID(1739210401, 134);
    internal static readonly DatabaseID SavedId = new DatabaseID(-2, 1739210515);
    internal static UnitBlueprint Blueprint;
    private static bool registering, failed;

    internal static bool Is(UnitBlueprint bp)
    {
        GameObject prefab = bp ? bp.UnitBase : null;
        // Unity's object truth test treats destroyed objects as missing, so a destroyed prefab or
        // a missing component gives false.
        return prefab && prefab.GetComponent<ArenaNecromancy>();
    }

    internal static void Ensure(ContentDatabase database)
    {
        // Skips when already registered, already registering, already failed, when the forge
        // blueprint is unavailable, or when there is no database.
        if (Blueprint || registering || failed || !ArenaBuildingUnits.Forge || database?.LandfallContentDatabase == null) return;
        registering = true;
        GameObject prefab = null;
        try
        {
            ArenaNecromancyAssets.Ensure();
            LandfallContentDatabase db = database.LandfallContentDatabase;
            var prefabs = (Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBases").GetValue(db);
            var units = (Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBlueprints").GetValue(db);
            var fallback = (Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(typeof(AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // All three dictionaries are checked before anything is added, so an ID already in use
            // aborts the whole registration rather than replacing existing content.
            if (prefabs.ContainsKey(BaseId) || units.ContainsKey(TemplateId) || fallback.ContainsKey(BaseId) || fallback.ContainsKey(TemplateId))
                throw new InvalidOperationException("Soul Eater identity is occupied; existing content was preserved.");

            prefab = new GameObject("Arena Soul Eater prefab storage");
            // The clone sits under an inactive parent that is kept across scene loads.
            prefab.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(prefab);
            UnitBlueprint forgeBlueprint = ArenaBuildingUnits.Forge;
            GameObject body = UnityEngine.Object.Instantiate(forgeBlueprint.UnitBase, prefab.transform, false);
            body.name = "Soul Eater (building)";
            Unit unit = body.GetComponent<Unit>(); var logic = body.GetComponent<ArenaPlaceableBuilding>();
            // Destroy is deferred to the end of the frame, so the forge visual is also deactivated
            // to hide it at once.
            if (logic.Visual) { logic.Visual.SetActive(false); UnityEngine.Object.Destroy(logic.Visual); }
            logic.Fire = null; logic.ChimneyRadius = 0f; logic.ChimneyPosition = Vector3.zero; logic.AllowAttack = false; logic.LocalBodies = null;
            logic.Visual = ArenaNecromancyAssets.Model(body.transform); logic.LocalMin = ArenaNecromancyAssets.Min; logic.LocalMax = ArenaNecromancyAssets.Max;
            logic.AssetRevision = ArenaNecromancyAssets.Revision; body.AddComponent<ArenaNecromancy>();
            // The body gets its own entity carrying BaseId, written through the private m_entity
            // field.
            DatabaseEntity bodyEntity = unit.Entity.ShallowCopy(); bodyEntity.GUID = BaseId; bodyEntity.Name = body.name; bodyEntity.SetSpriteIcon(ArenaNecromancyAssets.Icon);
            AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, bodyEntity);
            // The placement square is sized to the model's bounds and centred on them. Example:
            // Min (-1,0,-1) and Max (1,2,1) give size (2,2,2) and offset (0,1,0). The edited
            // square is then written back to m_placementSquare.
            object square = unit.PlacementSquare; AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(square, logic.LocalMax - logic.LocalMin);
            AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(square, (logic.LocalMin + logic.LocalMax) * .5f); AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, square); AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(unit, ArenaNecromancyAssets.PlacementMesh);

            UnitBlueprint bp = UnityEngine.Object.Instantiate(forgeBlueprint); bp.name = "Soul Eater";
            DatabaseEntity entity = forgeBlueprint.Entity.ShallowCopy();
            entity.GUID = TemplateId; entity.Name = bp.name; entity.SetSpriteIcon(ArenaNecromancyAssets.Icon);
            AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(bp, entity);
            bp.UnitBase = body; bp.health = ArenaNecromancyRules.Health; bp.customCost = 500; bp.useCustomCost = true;
            // Zero movement, fixed size and no weapons or projectiles leave a stationary unit that
            // never fights with the forge's gear.
            bp.damageMultiplier = 1f; bp.movementSpeedMuiltiplier = 0f; bp.sizeMultiplier = bp.minSizeRandom = bp.maxSizeRandom = 1f; bp.forceNoRandomSize = true; bp.LeftWeapon = bp.RightWeapon = bp.fistRef = null; bp.LeftWeaponData = bp.RightWeaponData = null; bp.leftProjectile = bp.rightProjectile = null;
            bp.UnitDescription = "Soul Eater. 5 gold, 220 HP, 7 m range. Up to two flowing green beams each deal 5% of a different enemy's maximum HP per connected second, using native damage and resistances. A single enemy receives one beam and normal damage. The hand follows its primary target; the orb stays active while either enemy is connected and turns gray and drops after both are lost. Configured self-damage is halved while at least one beam is connected; incoming enemy damage is unchanged. Edit beam percentage, range, attack delay, extension time, pulse interval, retarget pause, hand turn speed, size, health, cost, deployment delay and optional lifetime decay in Stats.";
            bp.MovementComponents = new List<IMovementComponent> { new MelneRenLocal.BuildingMovement { DecayKind = 0, DecayPerSecond = 0f } };
            // The defaults from ArenaNecromancyRules are stored on the blueprint as editable card
            // stats.
            var values = new ArenaCardStats.Values();
            values.Numbers[ArenaCardStat.MaxHealthDpsPercent] = ArenaNecromancyRules.MaxHealthDpsPercent;
            values.Numbers[ArenaCardStat.AttackRange] = ArenaNecromancyRules.Range;
            values.Numbers[ArenaCardStat.AttackWindup] = ArenaNecromancyRules.Windup;
            values.Numbers[ArenaCardStat.BeamExtension] = ArenaNecromancyRules.Extension;
            values.Numbers[ArenaCardStat.Interval] = ArenaNecromancyRules.TickInterval;
            values.Numbers[ArenaCardStat.RetargetDelay] = ArenaNecromancyRules.RetargetDelay;
            values.Numbers[ArenaCardStat.HealthDecayPercent] = ArenaNecromancyRules.DecayPercent;
            values.Numbers[ArenaCardStat.HandTurnSpeed] = ArenaNecromancyRules.HandTurnSpeed;
            ArenaCardStats.Set(bp, values);
            unit.unitBlueprint = bp; ArenaBuildingUnits.Silence(bp); ArenaPlaceableBuilding.Freeze(body);

            // The same body and blueprint go into both the content dictionaries and the loader's
            // non-streamable assets.
            prefabs.Add(BaseId, body); units.Add(TemplateId, bp); fallback.Add(BaseId, body); fallback.Add(TemplateId, bp);
            // Blueprint is assigned only after every step succeeds, and Ensure treats it as the
            // sign that registration is done.
            Blueprint = bp;
            MelneRen.Instance.LogBuilding("Registered Soul Eater: 5 gold, 220 HP, 7 m range, 5% maximum HP per second; saved editable stats.", false);
        }
        catch (Exception e)
        {
            // failed stays true, so later Ensure calls return at once instead of retrying.
            failed = true; if (prefab) UnityEngine.Object.Destroy(prefab);
            MelneRen.Instance.LogBuilding("Soul Eater registration failed: " + e, true);
        }
        finally { registering = false; }
    }

    internal static void RegisterEditor(UnitEditorManager editor)
    {
        Ensure(DM.ContentDatabase.Instance());
        // Returns when registration did not succeed, when the editor has no bases, or when a base
        // with this unit base was already added.
        if (!Blueprint || editor.UnitBases == null || editor.UnitBases.Length == 0 || editor.UnitBases.Any(b => b.UnitBaseBlueprint && b.UnitBaseBlueprint.UnitBase == Blueprint.UnitBase)) return;
        // The new entry copies its placement restriction from the editor's first existing base.
        editor.UnitBases = editor.UnitBases.Concat(new[] { new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = Blueprint, BaseDisplayName = "Soul Eater (building)", BaseIcon = ArenaNecromancyAssets.Icon, UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction } }).ToArray();
    }
}
