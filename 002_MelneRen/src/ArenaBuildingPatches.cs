/*
 * Harmony patches that make the mod's tower units behave as buildings inside the game. Each read
 * of the content database instance ensures the units and content of every building family. The
 * unit editor registers those families before both Start and LoadUnit. Spawning a tower blueprint
 * turns off random size and then configures the spawned building. After that, weapon, voice,
 * attack, sound, freeze and ground-position calls are intercepted for any unit that carries an
 * ArenaPlaceableBuilding.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using UnityEngine;

[HarmonyPatch(typeof(DM.ContentDatabase), nameof(DM.ContentDatabase.Instance))]
internal static class ArenaBuildingDatabasePatch
{
  /// <summary>
  /// This postfix runs on every read of Instance, not once, so each Ensure call is reached on every
  /// access; each family's units come just before its content.
  /// </summary>
  private static void Postfix(DM.ContentDatabase __result)
  {
    ArenaBuildingUnits.Ensure(__result);
    ArenaBuildingContent.Ensure(__result);
    ArenaGoldMineUnits.Ensure(__result);
    ArenaGoldMineContent.Ensure(__result);
    ArenaMysteriousBarrelsUnits.Ensure(__result);
    ArenaMysteriousBarrelsContent.Ensure(__result);
    ArenaNecromancyUnits.Ensure(__result);
    ArenaNecromancyContent.Ensure(__result);
    ArenaMummyCoffinUnits.Ensure(__result);
    ArenaMummyCoffinContent.Ensure(__result);
  }
}

[HarmonyPatch(typeof(UnitEditorManager), "Start")]
internal static class ArenaBuildingEditorPatch
{
  /// <summary>
  /// Priority.Last places this prefix after any other prefixes on Start.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  private static void Prefix(UnitEditorManager __instance)
  {
    Register(__instance);
  }

  internal static void Register(UnitEditorManager editor)
  {
    ArenaBuildingUnits.RegisterEditor(editor); ArenaGoldMineUnits.RegisterEditor(editor); ArenaMysteriousBarrelsUnits.RegisterEditor(editor); ArenaNecromancyUnits.RegisterEditor(editor); ArenaMummyCoffinUnits.RegisterEditor(editor);
  }
}

[HarmonyPatch(typeof(UnitEditorManager), "LoadUnit")]
internal static class ArenaBuildingEditorLoadPatch
{
  /// <summary>
  /// LoadUnit registers again, so the families are registered on each unit load as well as at
  /// editor start.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  private static void Prefix(UnitEditorManager __instance) => ArenaBuildingEditorPatch.Register(__instance);
}

[HarmonyPatch]
internal static class ArenaBuildingSpawnPatch
{
  // The spawn overload that hands back the spawned unit by reference.
  static MethodBase TargetMethod()
  {
    // Single throws if no declared Spawn overload, or more than one, takes a Unit by reference,
    // and the patch then cannot be applied.
    return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint))
      .Single(m => m.Name == "Spawn" && m.GetParameters().Any(p => p.ParameterType == typeof(Unit).MakeByRefType()));
  }

  // Towers never get a random size.
  static void Prefix(UnitBlueprint __instance)
  {
    if (!ArenaBuildingUnits.Is(__instance)) return;
    // The flag is written onto the blueprint itself before the original Spawn reads it.
    __instance.forceNoRandomSize = true;
  }

  static void Postfix(Unit unitToSpawn)
  {
    // After Spawn returns, the by-ref parameter holds the spawned unit; the Unity bool check
    // covers both null and destroyed objects.
    ArenaPlaceableBuilding building = unitToSpawn ? unitToSpawn.GetComponent<ArenaPlaceableBuilding>() : null;
    if (building) building.Configure();
  }
}

// A building body that may not attack gets no weapon outside the unit editor.
[HarmonyPatch(typeof(UnitBlueprint), "SetWeapon")]
internal static class ArenaBuildingNoWeaponPatch
{
  static bool Prefix(UnitBlueprint __instance, bool isUnitEditor, ref Weapon __result)
  {
    ArenaPlaceableBuilding body = ArenaBuildingUnits.Body(__instance);
    // In the unit editor the original still runs, so the weapon appears there even for bodies that
    // may not attack.
    if (!body || body.AllowAttack || isUnitEditor) return true;
    // Returning false skips the original SetWeapon, and the caller receives a null weapon.
    __result = null;
    return false;
  }

  // Armed buildings hand their weapon to a bastion or slingshot attack; unarmed ones disable it.
  static void Postfix(Unit unit, Weapon __result)
  {
    // A null weapon from the prefix ends the postfix here.
    ArenaPlaceableBuilding body = unit ? unit.GetComponent<ArenaPlaceableBuilding>() : null;
    if (!body || !__result) return;
    if (body.AllowAttack)
    {
      ArenaBastionAttack bastion = unit.GetComponent<ArenaBastionAttack>();
      if (bastion) bastion.Mount(__result);
      ArenaSlingshotAttack slingshot = unit.GetComponent<ArenaSlingshotAttack>();
      if (slingshot) slingshot.Mount(__result);
    }
    else
    {
      // For a body that may not attack, this is reached only when the original ran, as in the
      // editor; the weapon is hidden but not removed.
      __result.gameObject.SetActive(false);
    }
  }
}

[HarmonyPatch(typeof(UnitBlueprint), "ValidateAudioPaths")]
internal static class ArenaBuildingNoVoicePatch
{
  static bool Prefix(UnitBlueprint __instance)
  {
    // Towers skip the original audio-path validation entirely and are silenced instead.
    if (!ArenaBuildingUnits.Is(__instance)) return true;
    ArenaBuildingUnits.Silence(__instance);
    return false;
  }
}

// A building that may not attack never runs the attack action.
[HarmonyPatch(typeof(Unit), "Attack")]
internal static class ArenaBuildingNoAttackPatch
{
  static bool Prefix(Unit __instance)
  {
    ArenaPlaceableBuilding body = __instance.GetComponent<ArenaPlaceableBuilding>();
    // Ordinary units and armed buildings fall through to the original Attack.
    return !body || body.AllowAttack;
  }
}

[HarmonyPatch]
internal static class ArenaBuildingNativeSoundPatch
{
  static IEnumerable<MethodBase> TargetMethods()
  {
    // One prefix covers all three sound methods.
    return new[] { "PlayVocalSound", "PlayFootSound", "PlayDeathSound" }.Select(n => AccessTools.Method(typeof(UnitSounds), n));
  }

  static bool Prefix(UnitSounds __instance)
  {
    return !ArenaBuildingUnits.Is(__instance);
  }
}

// Buildings stay frozen whenever the body is frozen or unfrozen.
[HarmonyPatch]
internal static class ArenaBuildingFreezePatch
{
  static IEnumerable<MethodBase> TargetMethods()
  {
    return new[] { "FreezeBody", "UnfreezeBody" }.Select(n => AccessTools.Method(typeof(Unit), n));
  }

  static void Postfix(Unit __instance)
  {
    // Because this runs after both FreezeBody and UnfreezeBody, an unfreeze leaves a tower frozen
    // again.
    if (ArenaBuildingUnits.Is(__instance)) ArenaPlaceableBuilding.Freeze(__instance.gameObject);
  }
}

[HarmonyPatch(typeof(UnitAPI), "GetGroundPosition")]
internal static class ArenaBuildingGroundPatch
{
  // A building reports its own position as its ground position.
  static void Postfix(UnitAPI __instance, ref Vector3 __result)
  {
    ArenaPlaceableBuilding pad = __instance.GetComponent<ArenaPlaceableBuilding>();
    // Units without the component keep the original result.
    if (pad) __result = pad.transform.position;
  }
}
