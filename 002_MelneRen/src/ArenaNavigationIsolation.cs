/*
 * While arena mode is on, Harmony patches from other plugins that match navigation name rules are
 * removed, and matching gameplay settings are forced to their "Off" option; leaving arena puts
 * both back. Install prefixes Harmony's internal wrapper rebuild so that each rebuild passes
 * through FilterWrapper. While Active, FilterWrapper moves blocked patches into a per-method
 * store; while restoring, it merges them back. SetArena drives the switch by re-patching the
 * affected methods so the filter runs. Plugin runtime components with navigation names also get a
 * prefix that skips their update-style methods during arena, and the menu and save patches stop
 * locked settings from being changed or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

internal static class ArenaNavigationIsolation
{
    /// <summary>
    /// Patches taken off each original while Active, keyed by that original; an entry is stored
    /// only when at least one patch was removed.
    /// </summary>
    static readonly Dictionary<MethodBase, PatchInfo> suspended = new Dictionary<MethodBase, PatchInfo>();
    /// <summary>
    /// Value and DisableChanges as they were before a setting's first lock, so restoring returns
    /// the pre-arena state even if the setting was locked many times.
    /// </summary>
    static readonly Dictionary<SettingsInstance, SettingState> settings = new Dictionary<SettingsInstance, SettingState>();
    /// <summary>
    /// Assemblies already scanned, so repeated DiscoverRuntimes calls patch each assembly only
    /// once.
    /// </summary>
    static readonly HashSet<Assembly> inspected = new HashSet<Assembly>();
    /// <summary>
    /// Open-instance delegate to the non-public OverrideValueText, bound once when the type
    /// initializes.
    /// </summary>
    static readonly Action<MenuSettingsButton, string> valueText =
        (Action<MenuSettingsButton, string>)Delegate.CreateDelegate(
            typeof(Action<MenuSettingsButton, string>),
            AccessTools.Method(typeof(MenuSettingsButton), "OverrideValueText"));
    static Harmony harmony;
    /// <summary>
    /// True only while SetArena re-patches stored originals, which sends FilterWrapper into its
    /// merge branch.
    /// </summary>
    static bool restoring;

    internal static bool Active { get; private set; }
    internal static int SuspendedTargets { get { return suspended.Count; } }

    sealed class SettingState
    {
        internal int Value;
        internal bool Disabled;
    }

    internal static void Install(Harmony owner)
    {
        harmony = owner;
        // UpdateWrapper runs whenever Harmony rebuilds a method's patches; a Priority.Last prefix
        // lets FilterWrapper edit the PatchInfo before the wrapper is built, and a missing binding
        // throws rather than leaving filtering silently off.
        var dispatch = AccessTools.Method(typeof(Harmony).Assembly.GetType("HarmonyLib.PatchFunctions"),
            "UpdateWrapper", new[] { typeof(MethodBase), typeof(PatchInfo) });
        if (dispatch == null) throw new MissingMethodException("Harmony navigation isolation binding changed.");
        harmony.Patch(dispatch, new HarmonyMethod(typeof(ArenaNavigationIsolation), nameof(FilterWrapper)) { priority = Priority.Last });
        DiscoverRuntimes();
    }

    /// <summary>
    /// Does nothing before Install; Release calls it with false.
    /// </summary>
    internal static void SetArena(bool arena)
    {
        if (harmony == null) return;
        // Active is set before any re-patching because FilterWrapper reads it during each rebuild.
        Active = arena;
        if (arena)
        {
            DiscoverRuntimes();
            foreach (var original in Harmony.GetAllPatchedMethods().ToArray())
            {
                var patches = Harmony.GetPatchInfo(original);
                if (patches != null && patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers)
                    .Concat(patches.Finalizers).Concat(patches.ILManipulators).Any(p => ForeignNavigation(original, p)))
                    new PatchProcessor(harmony, original).Patch();
            }
            SyncSettings();
            return;
        }

        restoring = true;
        try
        {
            // The normal lifecycle restores load order and priorities once foreign patches are present.
            foreach (var original in suspended.Keys.ToArray()) new PatchProcessor(harmony, original).Patch();
            suspended.Clear();
        }
        finally
        {
            restoring = false;
            // Runs in finally, so settings are restored even if a re-patch throws.
            RestoreSettings();
        }
    }

    internal static void Release() { SetArena(false); }

    static bool ForeignNavigation(MethodBase original, Patch patch)
    {
        var f = patch.PatchMethod;
        // This plugin's own patches are never suppressed, whether they are matched by owner id or
        // by assembly.
        if (patch.owner == "ixmeren.melneren" || f?.DeclaringType?.Assembly == typeof(MelneRen).Assembly) return false;
        return ArenaNavigationPolicy.Suppress(original.DeclaringType?.FullName, f?.DeclaringType?.FullName, f?.Name);
    }

    /// <summary>
    /// Replaces a patch that has the same owner and method, appends any other, and then orders by
    /// Patch.index; for example, existing [A@0] plus saved [B@1, A@0] gives [A, B].
    /// </summary>
    static Patch[] Merge(Patch[] existing, Patch[] saved)
    {
        var result = new List<Patch>(existing);
        foreach (var patch in saved)
        {
            int index = result.FindIndex(p => p.owner == patch.owner && p.PatchMethod == patch.PatchMethod);
            if (index < 0) result.Add(patch); else result[index] = patch;
        }
        return result.OrderBy(p => p.index).ToArray();
    }

    /// <summary>
    /// Returns the array unchanged when nothing is blocked; otherwise it merges the blocked patches
    /// into saved, so repeated rebuilds do not duplicate them, and returns the rest.
    /// </summary>
    static Patch[] Filter(MethodBase original, Patch[] patches, ref Patch[] saved)
    {
        var blocked = patches.Where(p => ForeignNavigation(original, p)).ToArray();
        if (blocked.Length == 0) return patches;
        saved = Merge(saved, blocked);
        return patches.Where(p => !ForeignNavigation(original, p)).ToArray();
    }

    /// <summary>
    /// Runs on every wrapper rebuild in the process, so a navigation patch that another plugin adds
    /// during arena is also suspended.
    /// </summary>
    static void FilterWrapper(MethodBase original, PatchInfo patchInfo)
    {
        if (!Active && !restoring) return;
        if (Active)
        {
            // A fresh PatchInfo starts with empty lists, and the length sum below relies on that.
            if (!suspended.TryGetValue(original, out var info)) info = new PatchInfo();
            patchInfo.prefixes = Filter(original, patchInfo.prefixes, ref info.prefixes);
            patchInfo.postfixes = Filter(original, patchInfo.postfixes, ref info.postfixes);
            patchInfo.transpilers = Filter(original, patchInfo.transpilers, ref info.transpilers);
            patchInfo.finalizers = Filter(original, patchInfo.finalizers, ref info.finalizers);
            patchInfo.ilmanipulators = Filter(original, patchInfo.ilmanipulators, ref info.ilmanipulators);
            if (info.prefixes.Length + info.postfixes.Length + info.transpilers.Length + info.finalizers.Length + info.ilmanipulators.Length > 0)
                suspended[original] = info;
            return;
        }
        // Only originals that lost patches while Active are changed here.
        if (!suspended.TryGetValue(original, out var saved)) return;
        patchInfo.prefixes = Merge(patchInfo.prefixes, saved.prefixes);
        patchInfo.postfixes = Merge(patchInfo.postfixes, saved.postfixes);
        patchInfo.transpilers = Merge(patchInfo.transpilers, saved.transpilers);
        patchInfo.finalizers = Merge(patchInfo.finalizers, saved.finalizers);
        patchInfo.ilmanipulators = Merge(patchInfo.ilmanipulators, saved.ilmanipulators);
    }

    /// <summary>
    /// As a prefix, returning false during arena skips the original; a skipped getter such as
    /// get_IsSteering then returns its default, false.
    /// </summary>
    static bool RuntimeAllowed() { return !Active; }
    /// <summary>
    /// Walks base classes in turn; the plugin check comes first because a plugin reaches
    /// MonoBehaviour too.
    /// </summary>
    static bool RuntimeType(Type type)
    {
        // A plugin also inherits MonoBehaviour.
        for (Type parent = type.BaseType; parent != null; parent = parent.BaseType)
        {
            if (parent.FullName == "BepInEx.BaseUnityPlugin") return false;
            if (parent == typeof(MonoBehaviour) || parent.FullName == "Unity.Entities.ComponentSystemBase") return true;
        }
        return false;
    }

    static void DiscoverRuntimes()
    {
        // Assemblies loaded after installation are otherwise missed.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.IsDynamic || assembly == typeof(MelneRen).Assembly || inspected.Contains(assembly)) continue;
            string location;
            try { location = assembly.Location; } catch (NotSupportedException) { continue; }
            // The trailing separator keeps a sibling folder whose name merely starts with the
            // plugin folder's name from matching.
            string managed = Paths.PluginPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!location.StartsWith(managed, StringComparison.OrdinalIgnoreCase)) continue;
            inspected.Add(assembly);
            // Some loader assemblies expose a type that cannot be reflected.
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types.Where(type => ArenaNavigationPolicy.RuntimeNavigation(type.Name) && RuntimeType(type)))
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => !m.IsAbstract && !m.ContainsGenericParameters && m.GetMethodBody() != null && ArenaNavigationPolicy.RuntimeEntry(m.Name)))
                    harmony.Patch(method, new HarmonyMethod(typeof(ArenaNavigationIsolation), nameof(RuntimeAllowed)) { priority = Priority.First });
            // This one plugin's SetEnabled(int), if present, is blocked during arena so it cannot
            // switch its feature back on.
            var setting = AccessTools.Method(assembly.GetType("Tabs.PersistentHealth.Mod.BetterTracingPlugin", false), "SetEnabled", new[] { typeof(int) });
            if (setting != null) harmony.Patch(setting, new HarmonyMethod(typeof(ArenaNavigationIsolation), nameof(SettingAllowed)) { priority = Priority.First });
        }
    }

    /// <summary>
    /// During arena, the call is skipped and every gameplay setting is re-locked.
    /// </summary>
    static bool SettingAllowed()
    {
        if (!Active) return true;
        SyncSettings();
        return false;
    }

    /// <summary>
    /// Reads the handler's private gameplay settings array; a missing handler or field leaves
    /// everything unchanged.
    /// </summary>
    static void SyncSettings()
    {
        var settings = ServiceLocator.GetService<GlobalSettingsHandler>();
        var values = settings == null ? null : AccessTools.Field(typeof(GlobalSettingsHandler), "m_gameplaySettings")?.GetValue(settings) as SettingsInstance[];
        if (values != null)
            foreach (var setting in values) LockSetting(setting);
    }

    /// <summary>
    /// True only while Active and when the setting has an off option; callers use that to block a
    /// change or a save, or to relabel the button, and the first lock records the original state.
    /// </summary>
    internal static bool LockSetting(SettingsInstance setting)
    {
        if (!Active) return false;
        int off = ArenaNavigationPolicy.OffOption(setting);
        if (off < 0) return false;
        if (!settings.ContainsKey(setting))
            settings[setting] = new SettingState { Value = setting.currentValue, Disabled = setting.DisableChanges };
        setting.currentValue = off;
        setting.DisableChanges = true;
        return true;
    }

    internal static void ShowDisabled(MenuSettingsButton button)
    {
        valueText(button, "Off (MelneRen)");
    }

    /// <summary>
    /// Writes back every recorded setting and then forgets them, so the next arena records fresh
    /// values.
    /// </summary>
    static void RestoreSettings()
    {
        foreach (var pair in settings)
        {
            pair.Key.currentValue = pair.Value.Value;
            pair.Key.DisableChanges = pair.Value.Disabled;
        }
        settings.Clear();
    }
}

[HarmonyPatch(typeof(MenuSettingsButton), "Init")]
static class ArenaNavigationSettingInit
{
    // Lock the stored value before Init maps currentValue onto a button.
    static void Prefix(SettingsInstance __0)
    {
        ArenaNavigationIsolation.LockSetting(__0);
    }

    // Run after apply code assigns the stored current value.
    static void Postfix(MenuSettingsButton __instance)
    {
        if (ArenaNavigationIsolation.LockSetting(__instance.settingsInstance))
            ArenaNavigationIsolation.ShowDisabled(__instance);
    }
}

[HarmonyPatch]
static class ArenaNavigationSettingChange
{
    /// <summary>
    /// Every declared overload with these names is patched.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        return AccessTools.GetDeclaredMethods(typeof(MenuSettingsButton))
            .Where(method => method.Name == "UpdateValue" || method.Name == "Increment" ||
                             method.Name == "OpenOptionsPopUp");
    }

    /// <summary>
    /// While locked, the change is skipped and the button keeps showing the Off label.
    /// </summary>
    static bool Prefix(MenuSettingsButton __instance)
    {
        if (!ArenaNavigationIsolation.LockSetting(__instance.settingsInstance))
            return true;
        ArenaNavigationIsolation.ShowDisabled(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(SettingsInstance), "SaveSettings")]
static class ArenaNavigationSettingSave
{
    /// <summary>
    /// Skipping the save keeps the forced Off value from being persisted.
    /// </summary>
    static bool Prefix(SettingsInstance __instance)
    {
        return !ArenaNavigationIsolation.LockSetting(__instance);
    }
}

internal static class ArenaNavigationPolicy
{
    /// <summary>
    /// Each entry matches as a case-insensitive substring anywhere in the name.
    /// </summary>
    static readonly string[] navigationNames =
    {
        "Tracing", "Pathfinding", "Navigation", "NavPath", "PathSystem", "PathAssist", "PathRecovery",
        "GroundRoute", "ObstacleAvoidance", "FleeDistanceAi", "FleePath", "FleeMono", "StandaloneFlee",
        "FormationTravel"
    };

    internal static bool NavigationName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var navigationName in navigationNames)
            if (name.IndexOf(navigationName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so any Pathfinding.* type matches, but an AI.Systems type
    /// must also contain NavPath or PathSystem.
    /// </summary>
    internal static bool NativeRoute(string type)
    {
        return type != null &&
               (type.StartsWith("Pathfinding.", StringComparison.Ordinal) ||
                type.StartsWith("Landfall.TABS.AI.Systems.", StringComparison.Ordinal) &&
                (type.IndexOf("NavPath", StringComparison.Ordinal) >= 0 ||
                 type.IndexOf("PathSystem", StringComparison.Ordinal) >= 0));
    }

    /// <summary>
    /// Any patch on a native route is suppressed outright, before the UnitAPI exception applies.
    /// For example, target Landfall.TABS.AI.UnitAPI with patch type Mod.FleePathPatch gives target
    /// true, and NavigationName("FleePathPatch") is true, so the patch is suppressed.
    /// </summary>
    internal static bool Suppress(string targetType, string patchType, string patchMethod)
    {
        if (NativeRoute(targetType)) return true;
        bool target = targetType != null && (targetType.StartsWith("Landfall.TABS.AI.", StringComparison.Ordinal) ||
                      targetType.StartsWith("EzECS.", StringComparison.Ordinal) ||
                      targetType == "Landfall.TABS.Unit" ||
                      NavigationName(targetType.Substring(targetType.LastIndexOf('.') + 1)));
        // Only the last segment of each type name is tested.
        string patch = patchType == null ? null : patchType.Substring(patchType.LastIndexOf('.') + 1);
        // Keep Better Tracing's own initialization patch on UnitAPI.
        if (targetType == "Landfall.TABS.AI.UnitAPI" && patch == "BetterTracingSafetyInitPatch") return false;
        return target && (NavigationName(patch) || NavigationName(patchMethod));
    }

    /// <summary>
    /// Excludes tool and UI types; for example, "PathfindingEditorWindow" matches a navigation name
    /// but is rejected for "Editor".
    /// </summary>
    internal static bool RuntimeNavigation(string name)
    {
        return NavigationName(name) && name.IndexOf("Editor", StringComparison.OrdinalIgnoreCase) < 0 &&
               name.IndexOf("Picker", StringComparison.OrdinalIgnoreCase) < 0 &&
               name.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) < 0 &&
               name.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Exact, case-sensitive names, including property getters.
    /// </summary>
    internal static bool RuntimeEntry(string method)
    {
        return method == "Update" || method == "FixedUpdate" || method == "LateUpdate" ||
               method == "OnUpdate" || method == "OnPathComplete" ||
               method == "OnCollisionEnter" || method == "OnCollisionStay" ||
               method == "RestingContact" || method == "ObserveMovement" ||
               method == "AdjustDirection" || method == "AdjustSpeed" || method == "OverrideMovementSpeed" ||
               method == "OverrideLookDirection" || method == "ApplyMovementSafety" ||
               method == "TryStartSteering" || method == "get_IsSteering" || method == "get_IsApplying" ||
               method == "get_Applying";
    }

    /// <summary>
    /// Returns the index of the first option named Off or Disabled, ignoring case, so options
    /// ["On","Off"] give 1; it returns -1 for a non-navigation key or when no such option exists.
    /// </summary>
    internal static int OffOption(SettingsInstance setting)
    {
        if (setting == null || setting.options == null || !NavigationName(setting.m_settingsKey)) return -1;
        for (int index = 0; index < setting.options.Length; index++)
            if (string.Equals(setting.options[index], "Off", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(setting.options[index], "Disabled", StringComparison.OrdinalIgnoreCase)) return index;
        return -1;
    }
}
