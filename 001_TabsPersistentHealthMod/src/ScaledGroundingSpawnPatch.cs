/*
 * Runs scaled-unit grounding on every unit that the UnitBlueprint Spawn overload taking a ref Unit
 * produces, after any other postfixes on that method.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod;

[HarmonyPatch]
internal static class ScaledGroundingSpawnPatch
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        // Single throws unless exactly one declared Spawn overload takes a ref Unit parameter.
        return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).Single(method =>
            method.Name == "Spawn" && method.GetParameters().Any(parameter => parameter.ParameterType == typeof(Unit).MakeByRefType()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Unit unitToSpawn) => ScaledUnitGrounding.Spawn(unitToSpawn);
}
