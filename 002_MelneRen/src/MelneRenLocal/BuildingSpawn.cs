/*
 * Hooks spawning, ECS initialisation, body freeze and unfreeze, movement speed and ground
 * position. Stationary units get a BuildingRuntime this way and never move. Attach is called from
 * several of these hooks and reuses any component already present.
 */
namespace MelneRenLocal {
using HarmonyLib;
using Landfall.TABS;
using System.Linq;
using System.Reflection;

[HarmonyPatch]
internal static class BuildingSpawnPatch {
  /// <summary>
  /// Picks the only Spawn overload that has a by-ref Unit parameter; Single throws if none or more
  /// than one matches, which stops this patch from applying.
  /// </summary>
  private static MethodBase TargetMethod() =>
    AccessTools.GetDeclaredMethods(typeof(UnitBlueprint))
      .Single(m => m.Name == "Spawn"
        && m.GetParameters().Any(p => p.ParameterType == typeof(Unit).MakeByRefType()));
  private static void Postfix(Unit unitToSpawn) => BuildingRuntime.Attach(unitToSpawn);
}

[HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "InitializeECSUnit")]
internal static class BuildingInitializePatch {
  private static void Postfix(Landfall.TABS.AI.UnitAPI __instance)
    => BuildingRuntime.Attach(__instance.GetComponent<Unit>());
}

[HarmonyPatch]
internal static class BuildingFreezePatch {
  private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    => new[] { "FreezeBody", "UnfreezeBody" }
      .Select(n => AccessTools.Method(typeof(Unit), n));
  /// <summary>
  /// The game's freeze or unfreeze can reset body state, so the lock and pose restore are applied
  /// again right after it.
  /// </summary>
  private static void Postfix(Unit __instance) {
    if (!BuildingKinds.Stationary(__instance)) return;
    BuildingRuntime.Attach(__instance);
    __instance.GetComponent<BuildingRuntime>()?.Freeze(true);
  }
}

[HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "SetMovementSpeed")]
internal static class BuildingMovementGuardPatch {
  [HarmonyPriority(Priority.Last)]
  [HarmonyAfter("prinolin.staycombatfix", "ixmeren.tabs.better_tracing",
    "ixmeren.melneren.unit_runtime")]
  private static void Prefix(Landfall.TABS.AI.UnitAPI __instance, ref float movementSpeed) {
    Unit unit = __instance.GetComponent<Unit>();
    if (BuildingKinds.Stationary(unit) || BuildingKinds.OnlyBuildings(unit)
        && !BuildingTargeting.HasObjective(unit)) movementSpeed = 0f;
  }
  /// <summary>
  /// Clears the input direction after the game has set the speed.
  /// </summary>
  private static void Postfix(Landfall.TABS.AI.UnitAPI __instance) {
    Unit unit = __instance.GetComponent<Unit>();
    if (BuildingKinds.Stationary(unit) && unit.Input)
      unit.Input.inputDirection = UnityEngine.Vector3.zero;
  }
}

[HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "GetGroundPosition")]
internal static class BuildingGroundPatch {
  private static void Postfix(Landfall.TABS.AI.UnitAPI __instance,
      ref UnityEngine.Vector3 __result) {
    // Stationary units report their transform position as ground.
    if (BuildingKinds.Stationary(__instance.GetComponent<Unit>()))
      __result = __instance.transform.position;
  }
}
}
