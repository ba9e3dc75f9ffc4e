/*
 * Replaces the game's win-condition search for MelneRen modes with a reflection scan of every
 * loaded assembly. The Harmony prefix hands the game's entry dictionary to Populate. Populate
 * takes each assembly's types from Types and keeps subclasses of WinCondition that carry
 * WinConditionIDAttribute, keyed by short type name. Load and reflection errors become warnings
 * instead of stopping the scan.
 */
using Landfall.TABS.WinConditions;
using HarmonyLib;
using Landfall.TABS.GameMode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal static class ArenaWinConditionDiscovery
{
    internal static System.Collections.Generic.IEnumerable<System.Type> Types(System.Reflection.Assembly assembly, System.Action<string> warn)
    {
        // Dynamic assemblies are skipped. A partly loadable assembly yields only the types that
        // did load, without their null slots.
        if (assembly == null || assembly.IsDynamic) return System.Type.EmptyTypes;
        try { return assembly.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException error)
        {
            if (warn != null) warn("MelneRen win-condition scan kept loadable types from " + assembly.FullName + ": " + error.Message);
            return (error.Types ?? System.Type.EmptyTypes).Where(type => type != null);
        }
        catch (System.Exception error)
        {
            if (warn != null) warn("MelneRen win-condition scan skipped unreadable assembly " + assembly.FullName + ": " + error.Message);
            return System.Type.EmptyTypes;
        }
    }

    internal static void Populate(
        System.Collections.Generic.Dictionary<string, WinConditionEntry> entries,
        System.Collections.Generic.IEnumerable<System.Reflection.Assembly> assemblies,
        System.Action<string> warn)
    {
        foreach (System.Reflection.Assembly assembly in assemblies)
            foreach (System.Type type in Types(assembly, warn))
        {
            // The try sits inside the loop, so a type whose inspection throws is skipped with a
            // warning while the scan goes on.
            try
            {
                if (type == null || !type.IsSubclassOf(typeof(WinCondition))) continue;
                WinConditionIDAttribute attribute = type.GetCustomAttribute<WinConditionIDAttribute>();
                if (attribute == null)
                {
                    if (warn != null) warn("MelneRen skipped win condition without WinConditionIDAttribute: " + type.FullName);
                    continue;
                }
                WinConditionEntry existing;
                // Keys are short names, so same-named classes in different namespaces collide and
                // the first one met wins, including any entry already present. Meeting the same
                // type again gives no warning.
                if (entries.TryGetValue(type.Name, out existing))
                {
                    if (existing.WinConditionType != type && warn != null) warn("MelneRen kept the first win-condition identifier " + type.Name + "; duplicate: " + type.FullName);
                    continue;
                }
                entries.Add(type.Name, new WinConditionEntry { DisplayName = attribute.DisplayName, WinConditionType = type });
            }
            catch (System.Exception error)
            {
                if (warn != null) warn("MelneRen skipped unreadable win condition " + type.FullName + ": " + error.Message);
            }
        }
    }
}

/// <summary>
/// Harmony fills the triple-underscore parameters from the finder's private fields m_gameMode and
/// m_winConditionEntries; the ref lets a null dictionary be replaced on the instance.
/// </summary>
[HarmonyPatch(typeof(WinConditionFinder), "FindWinConditions")]
internal static class ArenaWinConditionDiscoveryPatch
{
    /// <summary>
    /// Runs before other prefixes and skips the game's own search only for MelneRen modes,
    /// scanning every loaded assembly instead.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    internal static bool Prefix(BaseGameMode ___m_gameMode, ref System.Collections.Generic.Dictionary<string, WinConditionEntry> ___m_winConditionEntries)
    {
        if (!(___m_gameMode is MelneRenGameMode)) return true;
        if (___m_winConditionEntries == null) ___m_winConditionEntries = new System.Collections.Generic.Dictionary<string, WinConditionEntry>();
        // The dictionary is not cleared, so entries already present keep their names over scanned
        // types.
        ArenaWinConditionDiscovery.Populate(___m_winConditionEntries, System.AppDomain.CurrentDomain.GetAssemblies(), UnityEngine.Debug.LogWarning);
        return false;
    }
}
