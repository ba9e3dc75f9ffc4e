/*
 * Keeps rider settings for the unit open in the unit editor and pushes them onto blueprints
 * through Harmony hooks. Each UnitEditorManager gets an Editor record, created on first use and
 * dropped on clear or destroy. It holds settings for each body, the defaults first seen for them,
 * and any cloned body blueprints. LoadUnit is bracketed by BeginLoad/EndLoad, so profiles reset
 * and the incoming unit's data wins. RespawnUnit pushes a thread-static scope, so SetCustomRider,
 * SetNoCustomRider and Spawn on the current body re-apply the editor settings. Save checks a
 * draft, stores it, syncs the manager's private rider fields and triggers a respawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal static class UnitRiderRuntime
{
    /// <summary>
    /// Weak keys let an Editor go away with its manager even if Clear never runs; Clear also
    /// removes it, after restoring cloned bodies.
    /// </summary>
    static readonly ConditionalWeakTable<UnitEditorManager, Editor> Editors = new();
    /// <summary>
    /// Reflection handles to private manager fields; the casts below read them as int, bool and
    /// DatabaseID.
    /// </summary>
    static readonly FieldInfo BaseIndex = AccessTools.Field(typeof(UnitEditorManager), "currentUnitBase");
    static readonly FieldInfo HasRider = AccessTools.Field(typeof(UnitEditorManager), "m_hasRider");
    static readonly FieldInfo Rider = AccessTools.Field(typeof(UnitEditorManager), "m_currentRider");
    /// <summary>
    /// Innermost active respawn. Each Scope links to the one it replaced, so nested respawns unwind
    /// in order. ThreadStatic keeps one chain per thread.
    /// </summary>
    [ThreadStatic] static Scope _scope;

    /// <summary>
    /// Per-manager state. Profiles holds the live, editable settings for each body GameObject.
    /// Defaults holds a clone taken when each profile was first made. Bodies pairs each original
    /// wrapper with the clone that replaced it in UnitBases.
    /// </summary>
    sealed class Editor
    {
        internal GameObject PendingBody;
        internal UnitRiderSettings Pending;
        /// <summary>
        /// Depth of nested LoadUnit calls. While it is above zero, Clear and the game's single
        /// rider choice are ignored, and only PendingBody may be copied or applied.
        /// </summary>
        internal int Loading;
        internal readonly Dictionary<GameObject, UnitRiderSettings> Profiles = new();
        internal readonly Dictionary<GameObject, UnitRiderSettings> Defaults = new();
        internal readonly List<(UnitEditorManager.UnitBaseWrapper Original, UnitEditorManager.UnitBaseWrapper Copy)> Bodies = new();
    }

    /// <summary>
    /// Handle for one load or respawn. Ended lets EndLoad count a load down once, although both the
    /// postfix and the finalizer call it.
    /// </summary>
    internal sealed class Scope
    {
        internal Scope Previous;
        internal UnitEditorManager Manager;
        internal bool Ended;
    }

    /// <summary>
    /// Returns the selected body's blueprint. It returns null when the private index is out of
    /// range (for example -1, or equal to the array length) or the array is null.
    /// </summary>
    internal static UnitBlueprint Body(UnitEditorManager manager)
    {
        if (manager == null) return null;
        var index = (int)BaseIndex.GetValue(manager);
        return index >= 0 && index < (manager.UnitBases?.Length ?? 0) ? manager.UnitBases[index]?.UnitBaseBlueprint : null;
    }

    /// <summary>
    /// Returns the live settings object for the current body, creating it on first request. Callers
    /// change it in place, so it is not a snapshot.
    /// </summary>
    internal static UnitRiderSettings ForEditor(UnitEditorManager manager)
    {
        var blueprint = Body(manager);
        if (blueprint?.UnitBase == null) return null;
        var editor = Editors.GetValue(manager, _ => new Editor());
        if (!editor.Profiles.TryGetValue(blueprint.UnitBase, out var settings))
        {
            // A body whose load is in progress starts from a clone of the data read at BeginLoad;
            // any other body starts from what its blueprint carries. Defaults gets its own clone,
            // so later edits to the profile leave it untouched.
            settings = editor.PendingBody == blueprint.UnitBase && editor.Pending != null
                ? editor.Pending.Clone() : UnitRiderData.From(blueprint);
            if (settings == null) return null;
            editor.Profiles.Add(blueprint.UnitBase, settings);
            editor.Defaults[blueprint.UnitBase] = settings.Clone();
        }
        return settings;
    }

    /// <summary>
    /// Makes sure a profile exists, then returns a copy of its creation-time default, so callers
    /// can compare or reset without changing it. Returns null when there is no body.
    /// </summary>
    internal static UnitRiderSettings Baseline(UnitEditorManager manager)
    {
        ForEditor(manager);
        var blueprint = Body(manager);
        return blueprint?.UnitBase != null && Editors.TryGetValue(manager, out var editor)
            && editor.Defaults.TryGetValue(blueprint.UnitBase, out var baseline) ? baseline.Clone() : null;
    }

    /// <summary>
    /// Folds the base and every rider slot into one int, so a change can be spotted by comparing
    /// numbers. Since * binds tighter than ^, baseMod 1 and baseId 2 start as (1*397)^2 = 399. Each
    /// slot then mixes in its mod, id and copy hash in turn. riderMods is indexed up to the length
    /// of riderIds.
    /// </summary>
    internal static int RevisionHash(UnitEditorManager manager)
    {
        var settings = ForEditor(manager);
        if (settings == null) return 0;
        var hash = settings.baseMod * 397 ^ settings.baseId;
        for (var i = 0; i < settings.riderIds.Length; i++)
            hash = ((hash * 397 ^ settings.riderMods[i]) * 397 ^ settings.riderIds[i]) * 397 ^ settings.CopyHash(i);
        return hash;
    }

    /// <summary>
    /// Only the outermost load wipes profiles, so a nested load keeps what the outer one built. The
    /// incoming blueprint's rider data is captured here, and ForEditor later seeds that body's
    /// profile from it.
    /// </summary>
    internal static Scope BeginLoad(UnitEditorManager manager, UnitBlueprint source)
    {
        var editor = Editors.GetValue(manager, _ => new Editor());
        if (editor.Loading == 0) { editor.Profiles.Clear(); editor.Defaults.Clear(); }
        editor.PendingBody = source?.UnitBase;
        editor.Pending = UnitRiderData.From(source);
        editor.Loading++;
        return new Scope { Manager = manager };
    }

    internal static void EndLoad(Scope scope)
    {
        // On a normal return both the postfix and the finalizer reach here. Ended turns the second
        // call into a no-op, and the clamp keeps the depth from going below zero.
        if (scope == null || scope.Ended) return;
        scope.Ended = true;
        if (Editors.TryGetValue(scope.Manager, out var editor)) editor.Loading = Math.Max(0, editor.Loading - 1);
    }

    /// <summary>
    /// Undoes OwnBody: puts each original wrapper back where its clone sits, destroys the cloned
    /// blueprints and drops all state. Does nothing while a load is in progress, so the profiles
    /// and pending data set up by BeginLoad survive a clear inside it.
    /// </summary>
    internal static void Clear(UnitEditorManager manager)
    {
        if (manager == null || !Editors.TryGetValue(manager, out var editor) || editor.Loading > 0) return;
        foreach (var pair in editor.Bodies)
        {
            // A clone that is no longer in the array is not swapped back, but its blueprint is
            // still destroyed.
            var index = Array.IndexOf(manager.UnitBases ?? Array.Empty<UnitEditorManager.UnitBaseWrapper>(), pair.Copy);
            if (index >= 0) manager.UnitBases[index] = pair.Original;
            if (pair.Copy.UnitBaseBlueprint != null) UnityEngine.Object.Destroy(pair.Copy.UnitBaseBlueprint);
        }
        Editors.Remove(manager);
    }

    /// <summary>
    /// Swaps the selected body for a private copy, so ApplyBody writes rider data onto the copy
    /// rather than the shared asset. A wrapper already recorded as a copy is left alone, so each
    /// body is copied once.
    /// </summary>
    static void OwnBody(UnitEditorManager manager)
    {
        var original = Body(manager);
        if (original?.UnitBase == null) return;
        var editor = Editors.GetValue(manager, _ => new Editor());
        // During a load, only the body being loaded is copied.
        if (editor.Loading > 0 && editor.PendingBody != original.UnitBase) return;
        var index = (int)BaseIndex.GetValue(manager);
        var wrapper = manager.UnitBases[index];
        if (editor.Bodies.Any(pair => ReferenceEquals(pair.Copy, wrapper))) return;
        var clone = new UnitEditorManager.UnitBaseWrapper
        {
            UnitBaseBlueprint = CloneBody(original),
            BaseIcon = wrapper.BaseIcon,
            BaseDisplayName = wrapper.BaseDisplayName,
            UnitBaseRestriction = wrapper.UnitBaseRestriction,
        };
        // The clone keeps the original's database GUID, so lookups by id still find this body.
        if (original.Entity != null) clone.UnitBaseBlueprint.Entity.GUID = original.Entity.GUID;
        // A new array is assigned rather than the old one being changed, so anything else holding
        // the old array still sees the original wrapper.
        manager.UnitBases = manager.UnitBases.ToArray();
        manager.UnitBases[index] = clone;
        editor.Bodies.Add((wrapper, clone));
    }

    /// <summary>
    /// Instantiate copies the asset, then the references are set explicitly. Props get their own
    /// array, so later changes don't reach the source's, and each mod data store copies its entries
    /// across.
    /// </summary>
    static UnitBlueprint CloneBody(UnitBlueprint source)
    {
        var copy = UnityEngine.Object.Instantiate(source);
        copy.name = source.name;
        copy.UnitBase = source.UnitBase;
        copy.RightWeapon = source.RightWeapon;
        copy.LeftWeapon = source.LeftWeapon;
        copy.fistRef = source.fistRef;
        copy.m_props = (source.m_props ?? Array.Empty<GameObject>()).ToArray();
        copy.rightProjectile = source.rightProjectile;
        copy.leftProjectile = source.leftProjectile;
        UnitFormationData.Set(copy, UnitFormationData.Get(source));
        UnitDefaultsData.Inherit(copy, source); UnitWeaponData.Copy(copy, source); UnitAbilityData.Copy(copy, source);
        FleeDistanceData.Copy(copy, source); UnitBehaviourData.Copy(copy, source); UnitBaseData.Copy(copy, source);
        UnitRiderData.Copy(copy, source);
        return copy;
    }

    /// <summary>
    /// Order matters: the profile must exist and the body must be owned before the scope is pushed
    /// and the settings are applied to the copy.
    /// </summary>
    internal static Scope BeginRespawn(UnitEditorManager manager)
    {
        ForEditor(manager); OwnBody(manager);
        var scope = new Scope { Previous = _scope, Manager = manager }; _scope = scope;
        ApplyBody(manager);
        return scope;
    }

    /// <summary>
    /// Pops only when this scope is on top, so the finalizer's second call after the postfix does
    /// nothing.
    /// </summary>
    internal static void EndRespawn(Scope scope) { if (scope != null && ReferenceEquals(_scope, scope)) _scope = scope.Previous; }

    /// <summary>
    /// Runs after the game sets or removes a rider. While the edited body is respawning, the mod's
    /// settings are applied again over the game's choice.
    /// </summary>
    internal static void NativeRiderSet(UnitBlueprint blueprint)
    {
        var manager = _scope?.Manager; if (manager != null && blueprint == Body(manager)) ApplyBody(manager);
    }

    /// <summary>
    /// While respawning, the edited body gets the editor's settings. Any other blueprint uses its
    /// own stored data, and only when that data fits the catalog rules for its base.
    /// </summary>
    internal static void BeforeSpawn(UnitBlueprint blueprint)
    {
        var manager = _scope?.Manager;
        if (manager != null && blueprint == Body(manager)) ApplyBody(manager);
        else { var data = UnitRiderData.Get(blueprint); if (UnitRiderData.Matches(data, UnitRiderCatalog.For(blueprint?.UnitBase))) UnitRiderData.Apply(blueprint, data); }
    }

    static void ApplyBody(UnitEditorManager manager)
    {
        var blueprint = Body(manager);
        if (blueprint?.UnitBase == null) return;
        // While loading, a body other than the pending one is left unchanged, so stale settings
        // are not written onto it.
        if (Editors.TryGetValue(manager, out var editor) && editor.Loading > 0 && editor.PendingBody != blueprint.UnitBase) return;
        var data = ForEditor(manager);
        if (data == null) return;
        UnitRiderData.Apply(blueprint, data);
        SyncChoice(manager, data);
    }

    /// <summary>
    /// Mirrors slot 0 into the manager's private rider flag and id, then refreshes the UI. No rider
    /// maps to false and a default DatabaseID. It returns early when both already match, so the UI
    /// updates only on a change.
    /// </summary>
    static void SyncChoice(UnitEditorManager manager, UnitRiderSettings data)
    {
        var rider = data.Resolve(0);
        var id = rider?.Entity?.GUID ?? new DatabaseID();
        if ((bool)HasRider.GetValue(manager) == (rider != null) && (DatabaseID)Rider.GetValue(manager) == id) return;
        HasRider.SetValue(manager, rider != null);
        Rider.SetValue(manager, id);
        manager.UIManager?.UpdateRider(rider);
    }

    /// <summary>
    /// Stamps the editor's settings onto the blueprint that GetBlueprint returns, when they fit
    /// that blueprint's base.
    /// </summary>
    internal static void Blueprint(UnitEditorManager manager, UnitBlueprint unit)
    {
        var data = ForEditor(manager);
        if (UnitRiderData.Matches(data, UnitRiderCatalog.For(unit?.UnitBase))) UnitRiderData.Set(unit, data);
    }

    /// <summary>
    /// Records the rider picked through the game's single rider control in slot 0. It is ignored
    /// during a load, so a choice made while loading does not overwrite the pending data.
    /// </summary>
    internal static void SingleChoice(UnitEditorManager manager, UnitBlueprint rider)
    {
        if (Editors.TryGetValue(manager, out var editor) && editor.Loading > 0) return;
        var data = ForEditor(manager);
        if (data == null || data.slots.Length == 0) return;
        data.Put(0, rider?.Entity?.GUID ?? new DatabaseID());
    }

    /// <summary>
    /// Commits a draft only when the live profile still equals the one the caller opened with and
    /// the draft fits the base's rules. Every filled slot must also hold a rider allowed there that
    /// creates no cycle with the current unit's id. On success it stores a clone, refreshes the
    /// rider fields and cost cache, and respawns the unit. False means nothing changed.
    /// </summary>
    internal static bool Save(UnitEditorManager manager, UnitRiderSettings opening, UnitRiderSettings draft)
    {
        var current = ForEditor(manager);
        var rules = UnitRiderCatalog.For(Body(manager)?.UnitBase);
        if (current == null || !current.Same(opening) || !UnitRiderData.Matches(draft, rules)) return false;
        for (var i = 0; i < rules.Slots.Length; i++)
        {
            // An id of zero marks an empty slot, which needs no check.
            if (draft.At(i).m_ID == 0) continue;
            var rider = draft.Resolve(i);
            if (!UnitRiderCatalog.CanRide(rider, rules.Slots[i]) || UnitFormationData.WouldCreateCycle(rider, manager.GetCurrentID())) return false;
        }
        // Stores a clone keyed by rules.Asset, so the caller's draft stays detached from the
        // stored profile.
        Editors.GetValue(manager, _ => new Editor()).Profiles[rules.Asset] = draft.Clone();
        SyncChoice(manager, draft); UnitCreatorCostCache.Clear(manager);
        // Invoking RespawnUnit by reflection goes through the respawn patch below, which applies
        // the stored profile.
        AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(manager, null);
        return true;
    }
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadUnit), typeof(UnitBlueprint))]
static class RiderEditorLoadPatch
{
    /// <summary>
    /// Priority.Last puts this prefix after other prefixes on LoadUnit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [HarmonyPriority(Priority.Last)]
    static void Prefix(UnitEditorManager __instance, UnitBlueprint blueprint, out UnitRiderRuntime.Scope __state)
        => __state = UnitRiderRuntime.BeginLoad(__instance, blueprint);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitRiderRuntime.Scope __state) => UnitRiderRuntime.EndLoad(__state);

    /// <summary>
    /// The finalizer runs even when LoadUnit throws, so the load depth is always released.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Finalizer(UnitRiderRuntime.Scope __state) => UnitRiderRuntime.EndLoad(__state);
}

/// <summary>
/// Clearing the unit and destroying the editor both restore original bodies and drop the editor's
/// state.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.ClearUnit))]
static class RiderEditorClearPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(UnitEditorManager __instance) => UnitRiderRuntime.Clear(__instance);
}

[HarmonyPatch(typeof(UnitEditorManager), "OnDestroy")]
static class RiderEditorDestroyPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(UnitEditorManager __instance) => UnitRiderRuntime.Clear(__instance);
}

[HarmonyPatch(typeof(UnitEditorManager), "RespawnUnit")]
static class RiderEditorRespawnPatch
{
    /// <summary>
    /// Priority.First puts this ahead of other prefixes. While a unit is being tested the original
    /// respawn is skipped, and the null state makes the postfix and finalizer no-ops.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [HarmonyPriority(Priority.First)]
    static bool Prefix(UnitEditorManager __instance, out UnitRiderRuntime.Scope __state)
    {
        __state = null;
        if (UnitEditorManager.isTestingUnit) return false;
        __state = UnitRiderRuntime.BeginRespawn(__instance);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitRiderRuntime.Scope __state) => UnitRiderRuntime.EndRespawn(__state);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Finalizer(UnitRiderRuntime.Scope __state) => UnitRiderRuntime.EndRespawn(__state);
}

/// <summary>
/// Both native rider setters trigger a re-apply, so the mod's settings override either.
/// </summary>
[HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetCustomRider))]
static class RiderNativeCustomPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitBlueprint __instance) => UnitRiderRuntime.NativeRiderSet(__instance);
}

[HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetNoCustomRider))]
static class RiderNativeDefaultPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitBlueprint __instance) => UnitRiderRuntime.NativeRiderSet(__instance);
}

[HarmonyPatch]
static class RiderEditorSpawnPatch
{
    /// <summary>
    /// Picks the first declared Spawn overload that has a parameter named spawnRiders; First throws
    /// when no such overload exists.
    /// </summary>
    static System.Reflection.MethodBase TargetMethod()
        => AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).First(m => m.Name == nameof(UnitBlueprint.Spawn)
            && m.GetParameters().Any(p => p.Name == "spawnRiders"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    [HarmonyPriority(Priority.Last)]
    static void Prefix(UnitBlueprint __instance)
        => UnitRiderRuntime.BeforeSpawn(__instance);
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SetRider))]
static class RiderSingleChoicePatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(UnitEditorManager __instance, UnitBlueprint m_unit) => UnitRiderRuntime.SingleChoice(__instance, m_unit);
}

/// <summary>
/// Priority.Last runs this postfix after other postfixes on GetBlueprint.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
static class RiderEditorBlueprintPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    [HarmonyPriority(Priority.Last)]
    static void Postfix(UnitEditorManager __instance, UnitBlueprint __result) => UnitRiderRuntime.Blueprint(__instance, __result);
}
