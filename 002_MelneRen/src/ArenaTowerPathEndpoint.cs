/*
 * Hooks the game's navigation path system with Harmony. ArenaExpiredPathPatch makes OnPathComplete
 * call ArenaLargeUnitNavigation.Repair right after the seeker modifier pass, and its prefix skips
 * callbacks whose owning entity is gone or has no target. ArenaTowerPathEndpoint reroutes the
 * ABPath.Construct call in OnUpdate through its own Construct, passing the requesting entity
 * along. That lets tower destinations snap to a footprint edge and bridge waypoints from
 * ArenaBridgeGuidance replace the endpoint. Both transpilers throw unless exactly one call site
 * matches, so a changed game method fails at patch time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS.AI.Systems;
using Pathfinding;
using Unity.Entities;
using UnityEngine;

[HarmonyPatch(typeof(CalculateNavPathSystem), "OnPathComplete")]
internal static class ArenaExpiredPathPatch {
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions) {
        var modifiers = AccessTools.Method(typeof(Seeker), "RunModifiers",
            new[] { typeof(Seeker.ModifierPass), typeof(Path) });
        var repair = AccessTools.Method(typeof(ArenaLargeUnitNavigation), nameof(ArenaLargeUnitNavigation.Repair));
        var ids = AccessTools.Field(typeof(CalculateNavPathSystem), "m_pathIDs");
        int replaced = 0;
        foreach (var instruction in instructions) {
            // The original call is emitted first so that the injected code runs after RunModifiers
            // returns.
            yield return instruction;
            if (!instruction.Calls(modifiers)) continue;
            // After the modifier pass, let large units repair the path
            // of its owning entity.
            yield return new CodeInstruction(OpCodes.Ldarg_1); // path
            yield return new CodeInstruction(OpCodes.Ldarg_0); // route system
            yield return new CodeInstruction(OpCodes.Ldfld, ids);
            yield return new CodeInstruction(OpCodes.Call, repair);
            replaced++;
        }
        if (replaced != 1) {
            throw new InvalidOperationException(
                "Expected one native navigation modifier pass.");
        }
    }
    // Paths whose owner vanished or lost its target are dropped instead of
    // being assigned to a possibly recycled ID.
    private static bool Prefix(Path path, Dictionary<int, Entity> ___m_pathIDs) {
        // When the mode is not selected, the original method runs unchanged.
        if (!MelneRen.Selected) return true;
        // An unknown path ID skips the original, and there is nothing to remove.
        if (!___m_pathIDs.TryGetValue((int)path.pathID, out var entity))
            return false;
        var manager = World.Active.GetExistingManager<EntityManager>();
        if (manager == null || !manager.Exists(entity)
            || !manager.HasComponent<Landfall.TABS.AI.Components.Tags.HasTargetTag>(entity)) {
            ___m_pathIDs.Remove((int)path.pathID);
            return false;
        }
        // Usable results go to the original handler unchanged.
        if (path.CompleteState == PathCompleteState.Partial
            || path.CompleteState == PathCompleteState.Complete) return true;
        // A failed path is still handled while the target has a ground position.
        var target = manager.GetComponentData<Landfall.TABS.AI.Components.Tags.HasTargetTag>(entity).Target;
        if (target != Entity.Null && manager.Exists(target)
            && manager.HasComponent<Landfall.TABS.AI.Components.GroundPosition>(target))
            return true;
        // Any other failed path releases its ID and is not processed.
        ___m_pathIDs.Remove((int)path.pathID);
        return false;
    }
}

[HarmonyPatch(typeof(CalculateNavPathSystem), "OnUpdate")]
internal static class ArenaTowerPathEndpoint {
    // Routes path requests through Construct together with the requesting
    // entity, so tower endpoints and bridge waypoints can be applied.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
                                                           MethodBase originalMethod) {
        // The check reads the original method's IL locals at patch time.
        var locals = originalMethod.GetMethodBody()?.LocalVariables;
        // Local 1 holds the requesting entity; fail loudly if that changes.
        if (locals == null || locals.Count < 2 || locals[1].LocalType != typeof(Entity))
            throw new InvalidOperationException("TABS navigation source local changed.");
        var original = AccessTools.Method(typeof(ABPath), nameof(ABPath.Construct),
            new[] { typeof(Vector3), typeof(Vector3), typeof(OnPathDelegate) });
        var replacement = AccessTools.Method(typeof(ArenaTowerPathEndpoint),
            nameof(Construct), new[] { typeof(Vector3), typeof(Vector3),
                                       typeof(OnPathDelegate), typeof(Entity) });
        int replaced = 0;
        foreach (var instruction in instructions) {
            if (instruction.Calls(original)) {
                // Ldloc_1 pushes the entity as a fourth argument after start, end and callback.
                // The static call is then retargeted to Construct below.
                yield return new CodeInstruction(OpCodes.Ldloc_1);
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }
            yield return instruction;
        }
        if (replaced != 1)
            throw new InvalidOperationException("Expected one TABS navigation path constructor.");
    }

    /// <summary>
    /// Only applies while the mode is selected and a session exists; otherwise it builds the plain
    /// path.
    /// </summary>
    internal static ABPath Construct(Vector3 start, Vector3 end,
                                     OnPathDelegate callback, Entity source) {
        if (MelneRen.Selected && ArenaSession.Current) {
            foreach (var tower in ArenaSession.Current.Towers) {
                if (!tower || tower.Destroyed) continue;
                Vector3 exact = tower.GroundPosition;
                // A tower matches only when the end lies within 0.05 of its ground position in
                // both x and z.
                if (Mathf.Abs(end.x - exact.x) > 0.05f || Mathf.Abs(end.z - exact.z) > 0.05f) continue;
                // Preserve the destination height rather than assuming the
                // global ground plane at zero.
                var body = ArenaBridgeGuidance.Actor(source);
                Bounds footprint = tower.DamageBounds;
                if (body && ArenaLargeUnitBody.IsLarge(body))
                    footprint = ArenaIceGiantTowerPassage.CrownObstacle(body, footprint);
                else footprint.Expand(new Vector3(0.8f, 0f, 0.8f));
                // If start already lies inside the footprint, ClosestPoint returns it unchanged.
                end = footprint.ClosestPoint(new Vector3(start.x, exact.y, start.z));
                end.y = exact.y;
                // Only the first matching tower adjusts the endpoint.
                break;
            }
            // The adjusted tower endpoint is what TryWaypoint tests against the far bank. Any
            // waypoint then replaces it.
            if (ArenaBridgeGuidance.TryWaypoint(source, start, end, out var waypoint)) end = waypoint;
        }
        return ABPath.Construct(start, end, callback);
    }
}
