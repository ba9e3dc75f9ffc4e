/*
 * Finds the companion tracing assembly by name and drives its runtime plugin through reflection.
 * Is accepts either assembly name, and Find prefers "BetterTracing". Bundled resolves the plugin's
 * Activate and Deactivate methods, which SetArena and Active rely on.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

internal static class ArenaBetterTracing
{
    internal const string RuntimeGuid = "ixmeren.melneren.unit_runtime";
    private const string RuntimeAssembly = "MelneRen.UnitRuntime";
    private static MethodInfo activate, deactivate;
    private static bool bound;

    internal static bool Is(Assembly assembly)
    {
        if (assembly == null || assembly.IsDynamic)
        {
            return false;
        }

        string name = assembly.GetName().Name;
        return name == "BetterTracing" || name == RuntimeAssembly;
    }

    internal static Assembly Find()
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies();
        // An exact "BetterTracing" match wins, and any assembly accepted by Is is the fallback.
        return loaded.FirstOrDefault(assembly => !assembly.IsDynamic && assembly.GetName().Name == "BetterTracing")
            ?? loaded.FirstOrDefault(Is);
    }

    internal static Type Type(string name)
    {
        // Returns null when no matching assembly is loaded or the type is absent.
        return Find()?.GetType("Tabs.PersistentHealth.Mod." + name, false);
    }

    internal static bool Bundled
    {
        get
        {
            // The lookup happens once; its result, found or not, is reused for every later call.
            if (!bound)
            {
                bound = true;
                var runtime = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(assembly => !assembly.IsDynamic && assembly.GetName().Name == "MelneRen.UnitRuntime")
                    ?.GetType("Tabs.PersistentHealth.Mod.ArenaUnitRuntimePlugin", false);
                activate = AccessTools.Method(runtime, "Activate");
                deactivate = AccessTools.Method(runtime, "Deactivate");
            }

            return activate != null && deactivate != null;
        }
    }

    internal static void SetArena(bool arena)
    {
        if (Bundled)
        {
            (arena ? activate : deactivate).Invoke(null, null);
        }
    }

    /// <summary>
    /// Reads the plugin type's static Active property; a missing property reads as false.
    /// </summary>
    internal static bool Active => Bundled && (bool)(AccessTools.Property(activate.DeclaringType, "Active")?.GetValue(null, null) ?? false);
}
