/*
 * Gives blueprints that carry formation data companion units. Harmony patches on
 * UnitBlueprint.Spawn spawn each listed member around the leader, set it on the ground, and tie it
 * to the leader through FormationSpawnGroup, FormationCompanion and FormationTravelController
 * components. Cost patches add member costs to a blueprint's cost. Freeze, brush-place and
 * brush-remove patches carry the leader's freezing, registration and removal over to its members.
 * Thread-static GUID sets stop a blueprint that lists itself, directly or through nested
 * formations, from recursing. UnitFormationStats stores per-member stat overrides as versioned
 * JSON, builds a cached modified blueprint copy from them, and makes editor stat wrappers for
 * drafting those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using TFBGames;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod;

internal static class UnitFormationRuntime
{
    /// <summary>
    /// GUIDs of blueprints whose Spawn is running on this thread. A member whose blueprint is on
    /// this path is spawned only when it is a copy without EquipmentFullUnit.
    /// </summary>
    [ThreadStatic] private static HashSet<DatabaseID>? s_spawnPath;
    /// <summary>
    /// GUIDs of blueprints whose cost is being summed on this thread, used the same way by
    /// AddMemberCost.
    /// </summary>
    [ThreadStatic] private static HashSet<DatabaseID>? s_costPath;

    internal static bool Enter(UnitBlueprint blueprint)
    {
        s_spawnPath ??= new HashSet<DatabaseID>();
        // Returns false when this blueprint is already spawning further up the stack, so that
        // nested call's Postfix skips its members.
        return s_spawnPath.Add(blueprint.Entity.GUID);
    }

    internal static void Exit(UnitBlueprint blueprint, bool entered)
    {
        // Only the call that added the GUID removes it, so the outer entry stays in place through
        // nested calls for the same blueprint.
        if (entered) s_spawnPath?.Remove(blueprint.Entity.GUID);
    }

    internal static Vector3 WorldPosition(
        Vector3 origin,
        Quaternion facing,
        FormationMember member
    )
    {
        // Rotates the member's local offset by the facing and adds the origin. For example, a
        // facing of 90° about Y turns an offset of (0,0,2) into (2,0,0).
        return origin + facing * member.LocalPosition;
    }

    // Takes the nearest hit below the point; near-vertical faces, loose objects and units are ignored.
    internal static Vector3 GroundPosition(Vector3 desired, float originalHeight)
    {
        // Casts from 5 above the leader's height down 40 units against every layer, ignoring
        // triggers. With originalHeight 10, surfaces between y 15 and y -25 can be hit.
        var hits = Physics.RaycastAll(
            new Vector3(desired.x, originalHeight + 5.0f, desired.z),
            Vector3.down,
            40.0f,
            ~0,
            QueryTriggerInteraction.Ignore
        );
        var best = float.PositiveInfinity;
        // With no usable hit, the desired position is returned unchanged, height included.
        var point = desired;
        foreach (var hit in hits)
        {
            // A normal whose y is at most 0.05 belongs to a wall or an underside, not a floor.
            if (hit.normal.y <= 0.05f)
                continue;
            if (hit.collider.attachedRigidbody != null)
                continue;
            if (hit.collider.GetComponentInParent<Unit>() != null)
                continue;
            if (hit.distance >= best)
                continue;
            best = hit.distance;
            point = hit.point;
        }

        return point;
    }

    internal static void SpawnMembers(
        UnitBlueprint blueprint,
        Vector3 origin,
        Quaternion facing,
        Team team,
        Unit? parent,
        bool campaignUnit,
        ref GameObject[]? objects
    )
    {
        var formation = UnitFormationData.Get(blueprint);
        // Without a spawned leader or with an empty formation, nothing spawns and objects stays as
        // Spawn returned it.
        if (parent == null || formation is null || formation.units.Count == 0)
            return;
        // Starts from the leader's own objects, so the final array lists the leader and its
        // companions together.
        var spawned = new List<GameObject>(objects ?? Array.Empty<GameObject>());
        // Each call adds a fresh group holding the leader, its facing and the units spawned below.
        var group = parent.gameObject.AddComponent<FormationSpawnGroup>();
        group.Leader = parent;
        group.TravelFacing = facing;
        foreach (var member in formation.units)
        {
            var original = UnitFormationData.ResolveMember(member);
            if (original?.UnitBase == null)
            {
                BetterTracingPlugin.LogPluginWarning(
                    $"Missing companion {member.unit} for {blueprint.Name}."
                );
                continue;
            }

            // && binds before ||. A member spawns when it is a copy without EquipmentFullUnit, or
            // when its blueprint is not already spawning on this thread. s_spawnPath is non-null
            // here because the Prefix's Enter ran first.
            if (member.IsCopy && !member.EquipmentFullUnit || !s_spawnPath.Contains(original.Entity.GUID))
            {
                try
                {
                    var spawnPosition = GroundPosition(
                        WorldPosition(origin, facing, member),
                        origin.y
                    );
                    var spawnRotation = facing * Quaternion.Euler(0, member.rotation, 0);
                    // This Spawn is patched too, so a member with its own formation spawns its
                    // companions first and returns them in objectsSpawned.
                    var objectsSpawned =
                        original.Spawn(
                            spawnPosition,
                            spawnRotation,
                            team,
                            out var unitSpawned,
                            1,
                            campaignUnit
                        ) ?? Array.Empty<GameObject>();
                    foreach (var @object in objectsSpawned)
                    {
                        // Skips null entries and objects already collected, such as ones a nested
                        // formation returned.
                        if (@object == null || spawned.Contains(@object))
                            continue;
                        spawned.Add(@object);
                        var unit = @object.GetComponent<Unit>();
                        if (unit == null)
                            continue;
                        group.Members.Add(unit);

                        var companion = unit.GetComponent<FormationCompanion>() ?? unit.gameObject.AddComponent<FormationCompanion>();
                        // A unit already in a group from a nested formation passes its earlier
                        // slot to ComposeSlot; a fresh one starts from zero. The group and owner
                        // are then overwritten, so the outermost leader ends up owning every
                        // nested companion.
                        companion.LocalSlot = UnitFormationMovement.ComposeSlot(member, companion.TravelGroup != null ? companion.LocalSlot : Vector3.zero);
                        companion.TravelGroup = group;
                        companion.Owner = parent;
                        var controller = unit.GetComponent<FormationTravelController>()
                            ?? unit.gameObject.AddComponent<FormationTravelController>();
                        controller.Initialize(unit, companion);
                    }
                }
                catch (Exception exception)
                {
                    // A failing member is logged and skipped, and the rest of the formation still
                    // spawns.
                    BetterTracingPlugin.LogPluginWarning(
                        $"Could not spawn companion {original.Name}: {exception.Message}"
                    );
                }
            }
        }
        // The merged array replaces the leader's spawnedObjects and goes back to Spawn's caller
        // through the ref.
        objects = spawned.ToArray();
        parent.spawnedObjects = objects;
    }

    /// <summary>
    /// Nested members are costed through the patched GetUnitCost again. s_costPath stops a
    /// blueprint that is already being costed on this thread from recursing.
    /// </summary>
    internal static uint AddMemberCost(UnitBlueprint blueprint, uint original)
    {
        var formation = UnitFormationData.Get(blueprint);
        if (formation is null || formation.units.Count == 0)
            return original;
        s_costPath ??= new HashSet<DatabaseID>();
        var visiting = blueprint.Entity.GUID;
        // Re-entry for a blueprint already on the cost path returns the base cost without members.
        if (!s_costPath.Add(visiting))
            return original;
        try
        {
            ulong total = original;
            foreach (var member in formation.units)
            {
                var unit = UnitFormationData.ResolveMember(member);
                // Uses the same rule as spawning. A copy without EquipmentFullUnit always counts;
                // any other member counts only if its blueprint is not on the cost path.
                if (unit != null && (member.IsCopy && !member.EquipmentFullUnit || !s_costPath.Contains(unit.Entity.GUID)))
                    total += unit.GetUnitCost(true);
            }
            // Summing in ulong avoids wrap-around. For example, 100 plus two members of
            // 2,000,000,000 gives 4,000,000,100, which is clamped to 2,147,483,647.
            return (uint)Math.Min((ulong)int.MaxValue, total);
        }
        finally
        {
            // The finally block clears the entry even when a member's cost throws.
            s_costPath.Remove(visiting);
        }
    }

    internal static void FreezeMembers(Unit parent)
    {
        // Members are frozen through their own patched FreezeBody, which lands here again. The
        // Owner check ends that second pass at the member.
        if (parent.GetComponent<FormationCompanion>()?.Owner != null)
            return;
        var group = parent.GetComponent<FormationSpawnGroup>();
        if (group == null)
            return;
        foreach (var member in group.Members)
            if (member != null)
                member.FreezeBody();
    }

    /// <summary>
    /// With spawned true, gives each member a runtime reference, a placement box for non-riders,
    /// and an OnUnitSpawned call. With false, removes each member from the ECS TeamSystem and calls
    /// OnUnitRemoved.
    /// </summary>
    internal static void RegisterMembers(
        Unit? root,
        bool spawned,
        BrushBehaviourBase? brush = null
    )
    {
        var group = root?.GetComponent<FormationSpawnGroup>();
        if (group == null)
            return;
        var mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
        var references = ServiceLocator.GetService<RuntimeReferenceService>();
        foreach (var member in group.Members)
        {
            if (member == null)
                continue;
            if (spawned)
            {
                member.RuntimeReference ??= references?.CreateReference(member);
                if (!member.IsRider && brush is not null)
                {
                    // PlaceUnitBox is found by reflection, and the call is skipped when no such
                    // method exists.
                    AccessTools
                        .Method(typeof(BrushBehaviourBase), "PlaceUnitBox")
                        ?.Invoke(brush, new object[] { member });
                }
                // Members are reported under the leader's team. root is non-null here because a
                // group was found on it.
                mode?.OnUnitSpawned(member, root!.Team);
            }
            else
            {
                var entity = member.GetComponent<GameObjectEntity>();
                // Entity removal needs an active ECS world and an entity manager on the member.
                if (World.Active is not null && entity?.EntityManager is not null)
                {
                    World.Active
                        .GetExistingManager<TeamSystem>()
                        ?.RemoveEntity(entity.Entity, member.Team, member);
                }
                mode?.OnUnitRemoved(member, root!.Team);
            }
        }
    }

    /// <summary>
    /// As a Harmony prefix, true lets RemoveUnitInternal run and false skips it. Removing a
    /// companion is redirected through the ref to its owner, so the whole formation goes with the
    /// leader.
    /// </summary>
    internal static bool PrepareRemoval(ref Unit unit)
    {
        var owner = unit?.GetComponent<FormationCompanion>()?.Owner;
        if (owner != null)
            unit = owner;
        var group = unit?.GetComponent<FormationSpawnGroup>();
        if (group == null)
            return true;
        // A second removal of the same group is skipped, so members are not unregistered twice.
        if (group.RemovalRequested)
            return false;
        group.RemovalRequested = true;
        RegisterMembers(unit, false);
        return true;
    }
}

[HarmonyPatch]
internal static class FormationSpawnPatch
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        // Picks the one Spawn overload that has a ref Unit parameter. Single throws if there are
        // none or several.
        return AccessTools
            .GetDeclaredMethods(typeof(UnitBlueprint))
            .Single(method =>
                method.Name == "Spawn"
                && method
                    .GetParameters()
                    .Any(parameter => parameter.ParameterType == typeof(Unit).MakeByRefType())
            );
    }

    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Prefix(UnitBlueprint __instance, out bool __state)
    {
        // __state tells Postfix and Finalizer whether this is the outermost spawn of this
        // blueprint.
        __state = UnitFormationRuntime.Enter(__instance);
    }

    /// <summary>
    /// Harmony binds these parameters by name to the patched method's own parameters, so posistion
    /// must stay as written.
    /// </summary>
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Postfix(
        UnitBlueprint __instance,
        Vector3 posistion,
        Quaternion rotation,
        Team team,
        Unit? unitToSpawn,
        bool isCampaignUnit,
        bool __state,
        ref GameObject[]? __result
    )
    {
        if (__state)
            UnitFormationRuntime.SpawnMembers(
                __instance,
                posistion,
                rotation,
                team,
                unitToSpawn,
                isCampaignUnit,
                ref __result
            );
    }

    /// <summary>
    /// Runs whether or not Spawn threw, so the path entry is always cleared. Returning the
    /// exception lets it propagate unchanged.
    /// </summary>
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Exception? Finalizer(
        UnitBlueprint __instance,
        bool __state,
        Exception __exception
    )
    {
        UnitFormationRuntime.Exit(__instance, __state);
        return __exception;
    }
}

[HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.GetUnitCost), new Type[] { typeof(bool) })]
internal static class FormationCostPatch
{
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Postfix(UnitBlueprint __instance, ref uint __result)
    {
        // A custom or forced cost is left exact; only a computed cost gets member costs added.
        if (!__instance.useCustomCost && __instance.forceCost == 0)
            __result = UnitFormationRuntime.AddMemberCost(__instance, __result);
    }
}

[HarmonyPatch(typeof(UnitBlueprint), "GetAutoCost", new Type[] { typeof(bool) })]
internal static class FormationAutoCostPatch
{
    // Depth of GetUnitCost calls on this thread, kept by FormationCostScopePatch.
    [ThreadStatic] internal static int InUnitCost;

    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Postfix(UnitBlueprint __instance, ref uint __result)
    {
        // While GetUnitCost is running, this result is left alone because FormationCostPatch adds
        // members to the outer result. A direct GetAutoCost call adds them here.
        if (InUnitCost == 0)
            __result = UnitFormationRuntime.AddMemberCost(__instance, __result);
    }
}

[HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.GetUnitCost), new Type[] { typeof(bool) })]
internal static class FormationCostScopePatch
{
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Prefix() => FormationAutoCostPatch.InUnitCost++;

    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Exception? Finalizer(Exception __exception)
    {
        // Decrements even when GetUnitCost throws, keeping the counter balanced.
        FormationAutoCostPatch.InUnitCost--;
        return __exception;
    }
}

[HarmonyPatch(typeof(Unit), nameof(Unit.FreezeBody))]
internal static class FormationFreezePatch
{
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Postfix(Unit __instance) => UnitFormationRuntime.FreezeMembers(__instance);
}

[HarmonyPatch(typeof(BrushBehaviourBase), "Place")]
internal static class FormationBrushPlacePatch
{
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Postfix(BrushBehaviourBase __instance, Unit __result)
    {
        // Registers the placed leader's companions, passing along the brush that placed them.
        UnitFormationRuntime.RegisterMembers(__result, true, __instance);
    }
}

[HarmonyPatch(typeof(UnitPlacementBrush), nameof(UnitPlacementBrush.RemoveUnitInternal))]
internal static class FormationRemovePatch
{
    [MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Prefix(ref Unit unit) => UnitFormationRuntime.PrepareRemoval(ref unit);
}

/// <summary>
/// JSON form of member stat overrides. fields and values are parallel arrays, and only version 1 is
/// read.
/// </summary>
[Serializable]
public sealed class SerializedFormationStats
{
    public string[]? fields;
    public float[]? values;
    public int version = 1;
}

internal static class UnitFormationStats
{
    /// <summary>
    /// Maps unitStat enum values to blueprint field names. FieldName returns null for any value not
    /// listed here.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [0] = nameof(UnitBlueprint.health),
        [1] = nameof(UnitBlueprint.sizeMultiplier),
        [2] = nameof(UnitBlueprint.massMultiplier),
        [3] = nameof(UnitBlueprint.movementSpeedMuiltiplier),
        [4] = nameof(UnitBlueprint.attackSpeedMultiplier),
        [5] = nameof(UnitBlueprint.damageMultiplier),
        [10] = nameof(UnitBlueprint.ArmLimitMultiplier),
        [11] = nameof(UnitBlueprint.balanceMultiplier),
    };
    private static readonly HashSet<string> StatNames = new(Names.Values);
    /// <summary>
    /// Reflected private fields that are null if absent. Writes to Riders and CostCache are then
    /// skipped, and CreateDraft throws without CurrentValue.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? Riders = AccessTools.Field(typeof(UnitBlueprint), "Riders");
    private static readonly System.Reflection.FieldInfo? CostCache = AccessTools.Field(typeof(UnitBlueprint), "calculatedCost");
    private static readonly System.Reflection.FieldInfo? CurrentValue = AccessTools.Field(typeof(UnitEditorManager.StatsWrapper), "currentValue");
    /// <summary>
    /// Marks wrappers made by CreateDraft. Weak keys let discarded wrappers be collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UnitEditorManager.StatsWrapper, object> Drafts = new();

    internal static string? FieldName(UnitEditorManager.StatsWrapper? wrapper) =>
        wrapper is not null && Names.TryGetValue((int)wrapper.unitStat, out var name) ? name : null;

    /// <summary>
    /// Throws for any name outside the eight handled here, whereas Write ignores such names.
    /// </summary>
    internal static float Read(UnitBlueprint blueprint, string name) =>
        name switch
        {
            nameof(UnitBlueprint.health) => blueprint.health,
            nameof(UnitBlueprint.sizeMultiplier) => blueprint.sizeMultiplier,
            nameof(UnitBlueprint.massMultiplier) => blueprint.massMultiplier,
            nameof(UnitBlueprint.movementSpeedMuiltiplier) => blueprint.movementSpeedMuiltiplier,
            nameof(UnitBlueprint.attackSpeedMultiplier) => blueprint.attackSpeedMultiplier,
            nameof(UnitBlueprint.damageMultiplier) => blueprint.damageMultiplier,
            nameof(UnitBlueprint.ArmLimitMultiplier) => blueprint.ArmLimitMultiplier,
            nameof(UnitBlueprint.balanceMultiplier) => blueprint.balanceMultiplier,
            _ => throw new ArgumentException("Unknown companion stat.", nameof(name)),
        };

    private static void Write(UnitBlueprint blueprint, string name, float value)
    {
        switch (name)
        {
            case nameof(UnitBlueprint.health): blueprint.health = value; break;
            case nameof(UnitBlueprint.sizeMultiplier): blueprint.sizeMultiplier = value; break;
            case nameof(UnitBlueprint.massMultiplier): blueprint.massMultiplier = value; break;
            case nameof(UnitBlueprint.movementSpeedMuiltiplier): blueprint.movementSpeedMuiltiplier = value; break;
            case nameof(UnitBlueprint.attackSpeedMultiplier): blueprint.attackSpeedMultiplier = value; break;
            case nameof(UnitBlueprint.damageMultiplier): blueprint.damageMultiplier = value; break;
            case nameof(UnitBlueprint.ArmLimitMultiplier): blueprint.ArmLimitMultiplier = value; break;
            case nameof(UnitBlueprint.balanceMultiplier): blueprint.balanceMultiplier = value; break;
        }
    }

    /// <summary>
    /// Returns an empty map for null or empty text, a version other than 1, missing arrays, or JSON
    /// that fails to parse (which is logged). Arrays of unequal length are paired up to the shorter
    /// one. Unknown names and non-finite values are dropped, and a repeated name keeps its last
    /// value.
    /// </summary>
    internal static Dictionary<string, float> ReadOverrides(string? json)
    {
        var result = new Dictionary<string, float>();
        if (string.IsNullOrEmpty(json))
            return result;
        try
        {
            var serialized = UnityEngine.JsonUtility.FromJson<SerializedFormationStats>(json);
            if (serialized?.version != 1 || serialized.fields is null || serialized.values is null)
                return result;
            for (int index = 0; index < Math.Min(serialized.fields.Length, serialized.values.Length); index++)
            {
                var name = serialized.fields[index];
                if (name is not null && StatNames.Contains(name) && FormationMember.Finite(serialized.values[index]))
                    result[name] = serialized.values[index];
            }
        }
        catch (Exception exception)
        {
            BetterTracingPlugin.LogPluginWarning("Could not read companion stats: " + exception.Message);
        }
        return result;
    }

    internal static string? WriteOverrides(Dictionary<string, float> values)
    {
        // Ordinal sorting gives one JSON text per set of values, which keeps Resolve's string
        // comparison stable. An empty map becomes null, meaning no overrides.
        var names = values.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();
        return names.Length == 0
            ? null
            : UnityEngine.JsonUtility.ToJson(new SerializedFormationStats { fields = names, values = names.Select(name => values[name]).ToArray() });
    }

    /// <summary>
    /// Clearing the cached fields makes the next Resolve rebuild the modified blueprint.
    /// </summary>
    internal static void Commit(FormationMember member, string? json)
    {
        member.statsJson = json;
        member.StatsBlueprint = null;
        member.StatsSource = null;
        member.ResolvedStatsJson = null;
    }

    internal static UnitBlueprint Resolve(FormationMember member, UnitBlueprint source)
    {
        if (source == null || string.IsNullOrEmpty(member.statsJson))
            return source;
        // A cache hit needs the same source object and identical JSON text.
        if (member.StatsBlueprint != null && member.StatsSource == source && member.ResolvedStatsJson == member.statsJson)
            return member.StatsBlueprint;
        var overrides = ReadOverrides(member.statsJson);
        // JSON with no usable entries falls back to the source and is not cached.
        if (overrides.Count == 0)
            return source;

        try
        {
            // Works on a copy, so the source blueprint is not written to. Formation data, riders
            // and mount are carried over explicitly.
            var copy = UnitFormationData.CreateCopy(source, default);
            var copiedSource = UnitFormationData.ResolveSource(copy);
            UnitFormationData.Set(copiedSource, UnitFormationData.Get(source));
            Riders?.SetValue(copiedSource, source.UnitRiders);
            copiedSource.Mount = source.Mount;
            foreach (var pair in overrides)
                Write(copiedSource, pair.Key, pair.Value);
            if (overrides.ContainsKey(nameof(UnitBlueprint.movementSpeedMuiltiplier)))
            {
                // With a speed of 2, Lerp(2, 1, 0.8) is 1.2, so animation runs at 1.2 and steps at
                // 1/1.2 ≈ 0.83. The animation change is a fifth of the speed change.
                copiedSource.animationMultiplier = Mathf.Lerp(copiedSource.movementSpeedMuiltiplier, 1.0f, 0.8f);
                copiedSource.stepMultiplier = 1.0f / Mathf.Lerp(copiedSource.movementSpeedMuiltiplier, 1.0f, 0.8f);
            }
            // Resets calculatedCost on the copy so its cost is worked out again for the changed
            // stats.
            CostCache?.SetValue(copiedSource, false);
            member.StatsSource = source;
            member.ResolvedStatsJson = member.statsJson;
            member.StatsBlueprint = copiedSource;
            return copiedSource;
        }
        catch (Exception exception)
        {
            // On failure, the source is used and the cache is left as it was, so the next call
            // tries again.
            BetterTracingPlugin.LogPluginWarning("Could not apply companion stats: " + exception.Message);
            return source;
        }
    }

    /// <summary>
    /// Builds an editor stat wrapper that takes the template's range and mode and uses value as its
    /// default. It is recorded in Drafts so SetDraftValue will accept it.
    /// </summary>
    internal static UnitEditorManager.StatsWrapper CreateDraft(UnitEditorManager.StatsWrapper template, float value)
    {
        if (CurrentValue is null)
            throw new InvalidOperationException("The native stat value field is unavailable.");
        var wrapper = new UnitEditorManager.StatsWrapper
        {
            name = template.name,
            description = template.description,
            unitStat = template.unitStat,
            defaultValue = value,
            minValue = template.minValue,
            maxValue = template.maxValue,
            statsMode = template.statsMode,
        };
        wrapper.Initialize();
        Drafts.Add(wrapper, new object());
        return wrapper;
    }

    internal static bool SetDraftValue(UnitEditorManager.StatsWrapper wrapper, float value)
    {
        // Returns false for wrappers not made by CreateDraft. For drafts it returns true even when
        // a non-finite value is ignored.
        if (!Drafts.TryGetValue(wrapper, out _))
            return false;
        if (FormationMember.Finite(value))
            CurrentValue!.SetValue(wrapper, value);
        return true;
    }
}
