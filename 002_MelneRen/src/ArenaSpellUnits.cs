/*
 * Builds a Whirlpool spell unit by cloning the "Club" blueprint and its unit base, stripping them
 * down, and writing both straight into the content database's private dictionaries through
 * reflection. A Harmony postfix on the ContentDatabase Instance getter starts this registration,
 * along with the other arena Ensure calls. Editor patches add the blueprint to the unit editor's
 * base list but hide its button in the base grid. Further patches stop spell blueprints from
 * building weapons outside the editor, and re-freeze the spell body whenever a unit unfreezes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

internal static class ArenaSpellUnits
{
    /// <summary>
    /// BaseId keys the body prefab and TemplateId keys the blueprint. Both go into the same
    /// loaded-asset dictionary, so they must differ from each other and from every existing key.
    /// </summary>
    internal static readonly DatabaseID BaseId = new DatabaseID(1739210401, 109), TemplateId = new DatabaseID(1739210401, 110);
    internal static readonly DatabaseID SavedId = new DatabaseID(-2, 1739210505);
    /// <summary>
    /// Set only after every dictionary insert has run; once it is non-null, Ensure returns
    /// immediately.
    /// </summary>
    internal static UnitBlueprint Whirlpool;
    /// <summary>
    /// registering blocks a re-entrant call while a run is in progress. failed stops any further
    /// attempt after an exception, so a broken registration is not retried on every database
    /// access.
    /// </summary>
    private static bool registering, failed;
    /// <summary>
    /// Inactive parent kept across scene loads that holds the cloned body prefab; it is destroyed
    /// if registration throws.
    /// </summary>
    private static GameObject storage;
    /// <summary>
    /// True only when the blueprint's unit base carries an ArenaSpellBody; a null blueprint or a
    /// null base gives false.
    /// </summary>
    internal static bool Is(UnitBlueprint bp) { var owner = bp && bp.UnitBase ? bp.UnitBase : null; return owner && owner.GetComponent<ArenaSpellBody>(); }

    internal static void Ensure(ContentDatabase database)
    {
        if (Whirlpool || registering || failed || !MelneRen.Instance || database?.LandfallContentDatabase == null) return;
        registering = true;
        try
        {
            var content = database.LandfallContentDatabase;
            UnitBlueprint club = content.GetUnitBlueprints().FirstOrDefault(bp => bp && bp.name == "Club");
            // A missing Club blueprint returns without setting failed, so a later database access
            // tries again.
            if (!club || !club.UnitBase) return;
            ArenaWhirlpoolAssets.Ensure();
            // These are the private lookup tables, so inserting into them makes the two IDs
            // resolve without any normal asset loading.
            var bases = (Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBases").GetValue(content);
            var blueprints = (Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBlueprints").GetValue(content);
            var loaded = (Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(typeof(AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // Any existing key throws into the catch, which marks failed and destroys storage
            // instead of overwriting other content.
            if (bases.ContainsKey(BaseId) || blueprints.ContainsKey(TemplateId) || loaded.ContainsKey(BaseId) || loaded.ContainsKey(TemplateId)) throw new InvalidOperationException("Whirlpool content identity is already registered.");
            storage = new GameObject("Arena spell prefab storage"); storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(storage);
            // Parenting under the inactive storage object keeps the clone inactive in the
            // hierarchy, so it behaves as a prefab rather than a live unit.
            GameObject body = UnityEngine.Object.Instantiate(club.UnitBase, storage.transform, false); body.name = "Whirlpool (spell)";
            body.transform.localPosition = Vector3.zero; body.transform.localRotation = Quaternion.identity; body.transform.localScale = Vector3.one;
            Unit unit = body.GetComponent<Unit>();
            // The entity gets BaseId and a new name and is written back into the private m_entity
            // field, so the body identifies as its own database entry.
            DatabaseEntity entity = unit.Entity.ShallowCopy(); entity.GUID = BaseId; entity.Name = "Whirlpool (spell)"; entity.SetUnlockKey("");
            entity.SetSpriteIcon(ArenaWhirlpoolAssets.Icon); AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, entity);
            // Every inherited renderer, collider, LOD group and spawn effect is switched off
            // before the Whirlpool model is attached, so only that model stays visible.
            foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
            foreach (Collider colliderItem in body.GetComponentsInChildren<Collider>(true)) colliderItem.enabled = false;
            foreach (LODGroup lod in body.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            foreach (PlacementSpawnEffects effect in body.GetComponentsInChildren<PlacementSpawnEffects>(true)) effect.gameObject.SetActive(false);
            GameObject visual = ArenaWhirlpoolAssets.StaticModel(body.transform); body.AddComponent<ArenaSpellBody>().Visual = visual;
            // Footprint is 6.6 by 6.6 and 0.25 high; the 0.125 offset is half that height, which
            // lifts the box to sit on the ground. The edited object is then assigned back to
            // m_placementSquare.
            object placement = unit.PlacementSquare; AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(placement, new Vector3(6.6f, .25f, 6.6f));
            AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(placement, new Vector3(0, .125f, 0)); AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, placement);
            AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(unit, ArenaWhirlpoolAssets.Batches[0].Mesh); ArenaPlaceableBuilding.Freeze(body);
            // The blueprint starts as a clone of Club; the lines below clear everything that would
            // otherwise spawn with it.
            UnitBlueprint spell = UnityEngine.Object.Instantiate(club); spell.name = "R. Whirlpool";
            DatabaseEntity spellEntity = club.Entity.ShallowCopy(); spellEntity.GUID = TemplateId; spellEntity.Name = spell.name; spellEntity.SetUnlockKey("");
            spellEntity.SetSpriteIcon(ArenaWhirlpoolAssets.Icon); AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(spell, spellEntity); spell.UnitBase = body;
            spell.fistRef = spell.LeftWeapon = spell.RightWeapon = null; spell.RightWeaponData = spell.LeftWeaponData = null; spell.leftProjectile = spell.rightProjectile = null; spell.Mount = null;
            spell.SetNoCustomRider(); AccessTools.Field(typeof(UnitBlueprint), "Riders").SetValue(spell, Array.Empty<UnitBlueprint>());
            spell.m_props = Array.Empty<GameObject>(); spell.m_propData = Array.Empty<PropItemData>(); spell.objectsToSpawnAsChildren = Array.Empty<GameObject>();
            // Health 1, unit multipliers and a movement multiplier of 0. Size is fixed at 1 with
            // random sizing forced off, and the cost is fixed at 300 through useCustomCost.
            spell.health = 1; spell.damageMultiplier = spell.attackSpeedMultiplier = 1; spell.movementSpeedMuiltiplier = 0;
            spell.sizeMultiplier = spell.minSizeRandom = spell.maxSizeRandom = 1; spell.forceNoRandomSize = true; spell.customCost = 300; spell.useCustomCost = true;
            spell.UnitDescription = "MelneRen spell. Orbits enemy troops and deals 20 area damage every 0.5 seconds at 1x stats. Damage and attack speed multiply those values. Size changes the radius. Health, weapons and movement do not affect casts. Place anywhere inside the arena.";
            // Pointing the body's unitBlueprint at the spell links the prefab back to its own
            // blueprint.
            ArenaBuildingUnits.Silence(spell); unit.unitBlueprint = spell;
            // Whirlpool is assigned last, so an exception in any Add leaves it null.
            bases.Add(BaseId, body); blueprints.Add(TemplateId, spell); loaded.Add(BaseId, body); loaded.Add(TemplateId, spell); Whirlpool = spell;
            MelneRen.Instance.LogBuilding("Registered editable Whirlpool spell body. Arena casts use no Unit, HP bar, AI or colliders.");
        }
        catch (Exception exc) { failed = true; if (storage) UnityEngine.Object.Destroy(storage); MelneRen.Instance.LogBuilding("Whirlpool registration failed: " + exc, true); }
        finally { registering = false; }
    }
}

/// <summary>
/// Marks a unit base as a spell body for Is. Renderers under Visual are the only ones Freeze leaves
/// on.
/// </summary>
internal sealed class ArenaSpellBody : MonoBehaviour
{
    public GameObject Visual; public int Kind;
    /// <summary>
    /// Reapplies the freeze when a placed instance starts.
    /// </summary>
    private void Start() { Freeze(); }
    internal void Freeze()
    {
        ArenaPlaceableBuilding.Freeze(gameObject);
        // If Visual is null, every renderer is hidden.
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) if (!Visual || !renderer.transform.IsChildOf(Visual.transform)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
        foreach (Collider colliderItem in GetComponentsInChildren<Collider>(true)) colliderItem.enabled = false;
    }
}

[HarmonyPatch(typeof(ContentDatabase), "Instance"), HarmonyPriority(Priority.Last)]
internal static class ArenaSpellDatabasePatch
{
    /// <summary>
    /// Runs on every read of ContentDatabase.Instance. ArenaSpellUnits.Ensure returns at once after
    /// a success or a failure.
    /// </summary>
    private static void Postfix(ContentDatabase __result)
    {
        ArenaSpellUnits.Ensure(__result); ArenaBoulderUnits.Ensure(__result); ArenaBombUnits.Ensure(__result); ArenaLightningUnits.Ensure(__result); ArenaRadioactiveUnits.Ensure(__result); ArenaSolarUnits.Ensure(__result); ArenaOrbitalUnits.Ensure(__result); ArenaSpellContent.Ensure(__result); ArenaBoulderContent.Ensure(__result); ArenaBombContent.Ensure(__result); ArenaLightningContent.Ensure(__result); ArenaRadioactiveContent.Ensure(__result); ArenaSolarContent.Ensure(__result); ArenaOrbitalContent.Ensure(__result);
    }
}

/// <summary>
/// Register runs at editor Start and again before LoadUnit, so the wrapper is present whichever
/// runs first.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), "Start"), HarmonyPriority(Priority.Last)] internal static class ArenaSpellEditorPatch { private static void Prefix(UnitEditorManager __instance) { Register(__instance); } internal static void Register(UnitEditorManager editor)
{
    UnitBlueprint bp = ArenaSpellUnits.Whirlpool;
    // The check on UnitBase keeps repeated calls from adding a second Whirlpool entry.
    if (!bp || editor.unitBaseBlueprints.Any(b => b.UnitBaseBlueprint && b.UnitBaseBlueprint.UnitBase == bp.UnitBase)) return;
    UnitEditorManager.UnitBaseWrapper[] wrappers = editor.unitBaseBlueprints;
    UnitEditorManager.UnitBaseWrapper first = wrappers.FirstOrDefault(b => ArenaBuildingUnits.Kind(b.UnitBaseBlueprint) != 0) ?? wrappers.FirstOrDefault();
    if (first == null) return;
    int n = wrappers.Length; Array.Resize(ref wrappers, n + 1);
    // Instantiating the wrapper leaves the template untouched, while the copy points at the
    // Whirlpool blueprint with access level 0 and the Default unlock condition.
    UnitEditorManager.UnitBaseWrapper wrapper = ScriptableObject.Instantiate(first); wrapper.displayName = "Whirlpool"; wrapper.accessLevel = 0; wrapper.Condition = UnitEditorManager.UnitBaseUnlocked.Default; wrapper.UnitBaseBlueprint = bp;
    wrappers[n] = wrapper; editor.unitBaseBlueprints = wrappers;
    MelneRen.Instance.LogBuilding("Loaded Whirlpool locally in the existing Units editor tab; central deck trays do not change.");
}}
[HarmonyPatch(typeof(UnitEditorManager), "LoadUnit"), HarmonyPriority(Priority.Last)] internal static class ArenaSpellEditorLoadPatch { private static void Prefix(UnitEditorManager __instance) { ArenaSpellEditorPatch.Register(__instance); } }

[HarmonyPatch(typeof(UnitEditorUnitBaseGrid), "SpawnUnitBaseButtons"), HarmonyPriority(Priority.Last)]
internal static class ArenaSpellBaseChoicesPatch
{
    /// <summary>
    /// Buttons pair with wrappers by index, and the loop covers only the shorter length; for
    /// example, 5 wrappers and 4 buttons gives i from 3 down to 0. It runs backwards so RemoveAt
    /// never shifts an index still to be checked. Each spell base's button is deactivated and
    /// dropped from the list.
    /// </summary>
    private static void Postfix(UnitEditorManager.UnitBaseWrapper[] unitBaseWrappers, List<UnitEditorUnitBaseButton> ___baseButtons) { for (int i = Math.Min(unitBaseWrappers.Length, ___baseButtons.Count) - 1; i >= 0; i--) if (ArenaSpellUnits.Is(unitBaseWrappers[i].UnitBaseBlueprint)) { UnitEditorUnitBaseButton b = ___baseButtons[i]; if (b) b.gameObject.SetActive(false); ___baseButtons.RemoveAt(i); } }
}

/// <summary>
/// Outside the unit editor, a spell blueprint returns a null weapon and the original SetWeapon is
/// skipped. Inside the editor, the original runs.
/// </summary>
[HarmonyPatch(typeof(UnitBlueprint), "SetWeapon"), HarmonyPriority(Priority.Last)] internal static class ArenaSpellNoWeaponPatch { private static bool Prefix(UnitBlueprint __instance, bool isUnitEditor, ref Weapon __result) { if (!ArenaSpellUnits.Is(__instance) || isUnitEditor) return true; __result = null; return false; } }
/// <summary>
/// Any unfreeze of a spell body is immediately undone, which also re-hides the renderers that lie
/// outside Visual.
/// </summary>
[HarmonyPatch(typeof(Unit), "UnfreezeBody"), HarmonyPriority(Priority.Last)] internal static class ArenaSpellFreezePatch { private static void Postfix(Unit __instance) { ArenaSpellBody b = __instance.GetComponent<ArenaSpellBody>(); if (b) b.Freeze(); } }
