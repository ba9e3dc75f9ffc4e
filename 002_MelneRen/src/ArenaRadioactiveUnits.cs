/*
 * Registers the spell content once. It clones the Whirlpool spell's prefab under a hidden,
 * persistent root and retags its spell body as kind 4. It gives the clone new entity IDs, an icon,
 * a model and a placement square, then clones the blueprint to point at that prefab. Both are
 * inserted into the content database's private dictionaries through reflection. The registering
 * flag blocks reentry, failed stops retries after an exception, and RegisterEditor then adds the
 * blueprint to the unit editor's base list once.
 */
using UnityEngine;using System;using System.Collections.Generic;using System.IO;using System.Linq;
using HarmonyLib;using ToyBox;using DFCommonMethods;
using Landfall.TABS;using Landfall.TABS.UnitEditor;

/// <summary>
/// The spell content: one synthetic spell body and one blueprint clone,
/// registered in the content database. Vanilla blueprints are never mutated.
/// </summary>
internal static class ArenaRadioactiveUnits
{
    /// <summary>
    /// BaseId keys the prefab and TemplateId the blueprint, both in the database and in the asset
    /// loader.
    /// </summary>
    internal static readonly DatabaseID BaseId=new DatabaseID(1739210401,125);
    internal static readonly DatabaseID TemplateId=new DatabaseID(1739210401,126);
    internal static readonly DatabaseID SavedId=new DatabaseID(-2,1739210511);
    internal static UnitBlueprint Blueprint;
    static bool registering,failed;
    /// <summary>
    /// A null blueprint or a base without ArenaSpellBody gives false.
    /// </summary>
    internal static bool Is(UnitBlueprint blueprint){var o=blueprint?blueprint.UnitBase:null;return o&&o.GetComponent<ArenaSpellBody>()?.Kind==4;}
    internal static void Ensure(DM.ContentDatabase database)
    {
        // Does nothing once registered, while registering, after a failure, without the Whirlpool
        // source, or without the Landfall content database.
        if(Blueprint||registering||failed||!ArenaSpellUnits.Whirlpool||database?.LandfallContentDatabase==null)return;
        registering=true;GameObject storage=null;
        try
        {
            ArenaRadioactiveAssets.Ensure();
            var landfall=database.LandfallContentDatabase;
            var bases=(Dictionary<DatabaseID,GameObject>)AccessTools.Field(typeof(DM.LandfallContentDatabase),"m_unitBases").GetValue(landfall);
            var blueprints=(Dictionary<DatabaseID,UnitBlueprint>)AccessTools.Field(typeof(DM.LandfallContentDatabase),"m_unitBlueprints").GetValue(landfall);
            var assets=(Dictionary<DatabaseID,UnityEngine.Object>)AccessTools.Field(typeof(DM.AssetLoader),"m_nonStreamableAssets").GetValue(database.AssetLoader);
            // The throw is caught below, which sets failed, so occupied IDs are never overwritten
            // and registration is not tried again.
            if(bases.ContainsKey(BaseId)||blueprints.ContainsKey(TemplateId)||assets.ContainsKey(BaseId)||assets.ContainsKey(TemplateId))throw new InvalidOperationException("Radioactive Zone content identity is occupied; existing content was preserved.");
            // A permanent, inactive storage root keeps the prefab alive across
            // scene teardown.
            storage=new GameObject("Arena Radioactive Zone prefab storage");storage.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(storage);
            var source=ArenaSpellUnits.Whirlpool;
            // The inactive parent keeps the copy from running as a live unit.
            var propCopy=UnityEngine.Object.Instantiate(source.UnitBase,storage.transform,false);propCopy.name="Radioactive Zone (spell)";
            var copyUnit=propCopy.GetComponent<Unit>();var copyBody=propCopy.GetComponent<ArenaSpellBody>();
            // The source's visual child is disabled and destroyed; the spell's
            // own static model replaces it below.
            if(copyBody.Visual){copyBody.Visual.SetActive(false);UnityEngine.Object.Destroy(copyBody.Visual);}
            copyBody.Kind=4;
            // The shallow copy gets BaseId and the new name and is written into the private
            // m_entity field.
            var entity=copyUnit.Entity.ShallowCopy();entity.GUID=BaseId;entity.Name=propCopy.name;
            entity.SetSpriteIcon(ArenaRadioactiveAssets.Icon);
            AccessTools.Field(typeof(Unit),"m_entity").SetValue(copyUnit,entity);
            copyBody.Visual=ArenaRadioactiveAssets.StaticModel(propCopy.transform);
            object placed=copyUnit.PlacementSquare;
            // Gives the spell a flat 6.8 by 6.8 footprint raised 0.15; the placement object is
            // written back into m_placementSquare afterwards.
            AccessTools.Field(typeof(PlacementSquare),"m_size").SetValue(placed,new Vector3(6.8f,.3f,6.8f));
            AccessTools.Field(typeof(PlacementSquare),"m_offset").SetValue(placed,new Vector3(0,.15f,0));
            AccessTools.Field(typeof(Unit),"m_placementSquare").SetValue(copyUnit,placed);
            AccessTools.Field(typeof(Unit),"m_placementMesh").SetValue(copyUnit,ArenaRadioactiveAssets.ModelMesh);
            // The blueprint is instantiated from the source, so the source blueprint's fields are
            // left unchanged.
            var template=UnityEngine.Object.Instantiate(source);template.name="Radioactive Zone";
            var templateEntity=source.Entity.ShallowCopy();templateEntity.GUID=TemplateId;templateEntity.Name=template.name;
            templateEntity.SetSpriteIcon(ArenaRadioactiveAssets.Icon);
            AccessTools.Field(typeof(UnitBlueprint),"m_entity").SetValue(template,templateEntity);
            template.UnitBase=propCopy;
            // Neutral multipliers, because health, movement and weapons are unused.
            template.health=1;template.damageMultiplier=1;template.attackSpeedMultiplier=1;template.movementSpeedMuiltiplier=1;
            template.customCost=500;template.useCustomCost=true;
            // The figures in this text are literals: 10 and ForTarget(10,true) are not read from
            // the card stats.
            template.UnitDescription=string.Format("MelneRen spell. 5 gold; 3.4m radius, matching the current R. Plasma Orb area. Five ticks, one second apart, {0:0.##} troop and building / {1:0.##} crown tower damage each. Uses the Farmer Potion Seller native stacking debuff: doses per personally received hit are 1,1,1,2,4. Overlapping zones and real potions add to existing effect strength. Numeric damage, interval, tick count, radius and cost are editable. Health, movement, weapons and ordinary troop HP bars are unused.",10f,ArenaSpellDamage.ForTarget(10f,true));
            copyUnit.unitBlueprint=template;
            ArenaBuildingUnits.Silence(template);ArenaPlaceableBuilding.Freeze(propCopy);
            // Dictionary.Add would throw on a duplicate key, but all four keys were checked above.
            bases.Add(BaseId,propCopy);blueprints.Add(TemplateId,template);
            assets.Add(BaseId,propCopy);assets.Add(TemplateId,template);Blueprint=template;
            MelneRen.Instance.LogBuilding("Registered Radioactive Zone: 5 gold, 10 damage x 5 ticks, native stacking Potion Seller effect.",false);
        }
        catch(Exception exception){failed=true;if(storage)UnityEngine.Object.Destroy(storage);MelneRen.Instance.LogBuilding("Radioactive Zone registration failed: "+exception,true);}
        finally{registering=false;}
    }
    internal static void RegisterEditor(UnitEditorManager editor)
    {
        Ensure(DM.ContentDatabase.Instance());
        if(!Blueprint||editor.UnitBases==null||editor.UnitBases.Length==0)return;
        // Returns early if any editor entry already uses this prefab, so repeated calls add
        // nothing.
        if(editor.UnitBases.Any(b=>b.UnitBaseBlueprint&&b.UnitBaseBlueprint.UnitBase==Blueprint.UnitBase))return;
        // The new entry copies its base restriction from the first existing entry.
        editor.UnitBases=editor.UnitBases.Concat(new UnitEditorManager.UnitBaseWrapper[]{new UnitEditorManager.UnitBaseWrapper{UnitBaseBlueprint=Blueprint,BaseDisplayName="Radioactive Zone (spell)",BaseIcon=ArenaRadioactiveAssets.Icon,UnitBaseRestriction=editor.UnitBases[0].UnitBaseRestriction}}).ToArray();
    }
}
