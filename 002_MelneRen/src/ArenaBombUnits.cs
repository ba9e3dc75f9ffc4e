/*
 * Registers the Bomb spell as new game content by cloning the Whirlpool spell's unit base and
 * blueprint. It gives the clones fixed database IDs, the bomb icon, model and placement footprint,
 * and puts them into the content database's private dictionaries through reflection. Ensure is
 * guarded: registering blocks re-entry, and failed blocks retries after one error. RegisterEditor
 * runs Ensure and then offers the blueprint as a base in the unit editor. Is recognises bomb
 * blueprints by their spell body's Kind of 2.
 */
using System;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

internal static class ArenaBombUnits
{
    internal static readonly DatabaseID BaseId = new DatabaseID(1739210401, 121);
    internal static readonly DatabaseID TemplateId = new DatabaseID(1739210401, 122);
    internal static readonly DatabaseID SavedId = new DatabaseID(-2, 1739210508);
    internal static UnitBlueprint Blueprint;
    static bool registering, failed;

    internal static bool Is(UnitBlueprint blueprint)
    {
        GameObject Base = blueprint ? blueprint.UnitBase : null;
        return Base && Base.GetComponent<ArenaSpellBody>()?.Kind == 2;
    }

    internal static void Ensure(DM.ContentDatabase database)
    {
        // Registration needs the Whirlpool blueprint and a loaded Landfall database; otherwise it
        // waits for a later call.
        if (Blueprint || registering || failed || !ArenaSpellUnits.Whirlpool || database?.LandfallContentDatabase == null) return;
        registering = true;
        GameObject Storage = null;
        try
        {
            // The bomb assets and the explosion cache are prepared first; an exception from either
            // is caught below and marks failure.
            ArenaBombAssets.Ensure();
            ArenaBombExplosion.Prepare(database);
            LandfallContentDatabase Content = database.LandfallContentDatabase;
            var Bases = (System.Collections.Generic.Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBases").GetValue(Content);
            var Blueprints = (System.Collections.Generic.Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBlueprints").GetValue(Content);
            var Assets = (System.Collections.Generic.Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(typeof(AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // Any of the four IDs already taken aborts before anything is added, so existing
            // entries are never overwritten.
            if (Bases.ContainsKey(BaseId) || Blueprints.ContainsKey(TemplateId) || Assets.ContainsKey(BaseId) || Assets.ContainsKey(TemplateId)) throw new InvalidOperationException("Bomb content identity is occupied; existing content was preserved.");

            // The inactive storage keeps the cloned base dormant across scene loads.
            Storage = new GameObject("Arena Bomb prefab storage"); Storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(Storage);

            UnitBlueprint Source = ArenaSpellUnits.Whirlpool;
            GameObject Base = UnityEngine.Object.Instantiate(Source.UnitBase, Storage.transform, false); Base.name = "A Bomb! (spell)";
            Unit Unit = Base.GetComponent<Unit>();
            ArenaSpellBody Body = Base.GetComponent<ArenaSpellBody>();
            // Whirlpool's visual is removed before the bomb model replaces it.
            if (Body.Visual) { Body.Visual.SetActive(false); UnityEngine.Object.Destroy(Body.Visual); }
            Body.Kind = 2;
            DatabaseEntity Entity = Unit.Entity.ShallowCopy();
            Entity.GUID = BaseId; Entity.Name = Base.name; Entity.SetSpriteIcon(ArenaBombAssets.Icon);
            AccessTools.Field(typeof(Unit), "m_entity").SetValue(Unit, Entity);
            Body.Visual = ArenaBombAssets.StaticModel(Base.transform);
            // The square is boxed into an object so the reflection writes land on that one
            // instance, which is then assigned back to the unit.
            object Square = Unit.PlacementSquare;
            // Example: 2.2 × 0.36 = 0.792 wide and 2.95 × 0.36 ≈ 1.062 tall; the offset is half
            // that height, so the box sits on the ground.
            AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(Square, new Vector3(2.2f, 2.95f, 2.2f) * ArenaBombRules.ModelScale);
            AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(Square, new Vector3(0f, 1.475f, 0f) * ArenaBombRules.ModelScale);
            AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(Unit, Square);
            AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(Unit, ArenaBombAssets.Hull.Mesh);

            UnitBlueprint Blueprint = UnityEngine.Object.Instantiate(Source); Blueprint.name = "A Bomb!";
            DatabaseEntity BlueprintEntity = Source.Entity.ShallowCopy();
            BlueprintEntity.GUID = TemplateId; BlueprintEntity.Name = Blueprint.name; BlueprintEntity.SetSpriteIcon(ArenaBombAssets.Icon);
            AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(Blueprint, BlueprintEntity);
            Blueprint.UnitBase = Base;
            // Health, damage and attack speed are fixed at neutral values, and movement speed is
            // zero.
            Blueprint.health = 1f;
            Blueprint.damageMultiplier = 1f;
            Blueprint.attackSpeedMultiplier = 1f;
            Blueprint.movementSpeedMuiltiplier = 0f;
            Blueprint.customCost = 200;
            Blueprint.useCustomCost = true;
            // The {0:0} placeholder renders 60f as "60".
            Blueprint.UnitDescription = string.Format("MelneRen spell. Falls with an unlit fuse, lights on landing, then bursts for 75 area damage at 1x Damage. Attack Speed changes fuse speed; Size changes the bomb and its small radius. Crown towers take {0:0}% spell damage; troops and placed buildings take full damage. Normal troop placement rules; no enemy-territory placement. Health, weapons and Movement Speed are unused. No HP bar.", 60f);
            Unit.unitBlueprint = Blueprint; ArenaBuildingUnits.Silence(Blueprint); ArenaPlaceableBuilding.Freeze(Base);
            // All four entries are added only after every step above has succeeded, so a failure
            // leaves the dictionaries untouched.
            Bases.Add(BaseId, Base); Blueprints.Add(TemplateId, Blueprint); Assets.Add(BaseId, Base); Assets.Add(TemplateId, Blueprint);
            ArenaBombUnits.Blueprint = Blueprint;
            MelneRen.Instance.LogBuilding("Registered A Bomb!: editable 75-damage, 2-gold spell; .792m bomb, 1.215m radius, 2-second fall.");
        }
        catch (Exception ExceptionBomb)
        {
            // A failure is permanent for the session, and the partly built storage is destroyed.
            failed = true; if (Storage) UnityEngine.Object.Destroy(Storage);
            MelneRen.Instance.LogBuilding("Bomb registration failed: " + ExceptionBomb, true);
        }
        finally { registering = false; }
    }

    internal static void RegisterEditor(UnitEditorManager editor)
    {
        Ensure(ContentDatabase.Instance());
        // Skips when registration failed, when the editor list is empty, or when a base with the
        // same UnitBase is already listed.
        if (!Blueprint || editor.UnitBases == null || editor.UnitBases.Length == 0 || editor.UnitBases.Any(Existing => Existing.UnitBaseBlueprint && Existing.UnitBaseBlueprint.UnitBase == Blueprint.UnitBase)) return;
        // The new entry copies the placement restriction of the first existing base.
        editor.UnitBases = editor.UnitBases.Concat(new[] { new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = Blueprint, BaseDisplayName = "A Bomb! (spell)", BaseIcon = ArenaBombAssets.Icon, UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction } }).ToArray();
    }
}
