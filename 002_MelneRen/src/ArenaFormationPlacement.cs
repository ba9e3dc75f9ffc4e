/*
 * Plans floor points for a formation of troops dropped at a cursor, then moves the spawned units
 * onto them. Plan turns each member's offset by the side's facing and adds it to the cursor. It
 * asks the session to resolve a point that is placeable, clear, and apart from the points already
 * picked. If any member fails, it returns null. Apply matches units to members, with the primary
 * as member 0 and the others by blueprint and nearness. It then shifts them onto the planned
 * floors and rewrites FormationCompanion slots through reflection.
 */
using System.Collections.Generic;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

internal sealed class ArenaFormationPlacement
{
    /// <summary>
    /// Indexed like members; Floors[i] is the ground point chosen for members[i].
    /// </summary>
    internal readonly UnityEngine.Vector3[] Floors;
    private readonly IList<ArenaPreviewFormation.Member> members;
    private readonly UnityEngine.Vector3 cursor;
    private readonly UnityEngine.Quaternion facing;

    private ArenaFormationPlacement(IList<ArenaPreviewFormation.Member> members, UnityEngine.Vector3 cursor, int side)
    {
        this.members = members;
        this.cursor = cursor;
        // Side 0 faces +90° yaw; every other side faces -90°.
        facing = UnityEngine.Quaternion.Euler(0f, side == 0 ? 90 : -90, 0f);
        Floors = new UnityEngine.Vector3[members.Count];
    }

    internal static ArenaFormationPlacement? Plan(
        ArenaSession session, int side, IList<ArenaPreviewFormation.Member> members, UnityEngine.Vector3 cursor)
    {
        if (members.Count == 0)
            return null;
        var plan = new ArenaFormationPlacement(members, cursor, side);
        // A single member whose blueprint goes over buildings needs only the placement check, and
        // takes the floor under the cursor without the clearance or spacing search.
        if (members.Count == 1 && ArenaSpellPlacement.OverBuildings(members[0].Blueprint))
        {
            if (!session.CanPlaceTroop(side, members[0].Blueprint, cursor))
                return null;
            plan.Floors[0] = ArenaSpellPlacement.Floor(cursor);
            return plan;
        }

        // Each chosen floor must be placeable, clear, and apart from the floors already chosen.
        var radii = new float[members.Count];
        for (int index = 0; index < members.Count; index++)
        {
            var member = members[index];
            var footprint = new ArenaPlacementTargeting.UnitFootprint(member.Blueprint);
            // The spacing radius is half the smaller footprint half-extent, but at least 0.35.
            // HalfX 1.2 and HalfZ 0.8 give 0.4. HalfX 0.5 and HalfZ 0.6 give 0.25, raised to 0.35.
            radii[index] = UnityEngine.Mathf.Max(0.35f, UnityEngine.Mathf.Min(
                footprint.HalfX, footprint.HalfZ) * 0.5f);
            var desired = cursor + plan.facing * member.Position;
            // The result is written straight into Floors[index]. Earlier indices are already
            // filled, which the overlap loop below relies on.
            if (!session.ResolveTroopPosition(side, member.Blueprint, desired, point =>
            {
                if (!session.CanPlaceTroop(side, member.Blueprint, point) ||
                    !session.HasTroopClearance(side, point, radii[index] + 0.05f))
                    return false;
                for (int overlap = 0; overlap < index; overlap++)
                {
                    // Only horizontal distance counts. Radii 0.35 and 0.4 need the floors at least
                    // 0.75 apart.
                    var offset = point - plan.Floors[overlap];
                    offset.y = 0f;
                    float limit = radii[index] + radii[overlap];
                    if (offset.sqrMagnitude < limit * limit)
                        return false;
                }
                return true;
            }, out plan.Floors[index]))
                return null;
        }
        return plan;
    }

    internal void Apply(Unit primary, Scene scene)
    {
        // Candidates are every Unit under the spawned roots, or under the primary's own object
        // when there are none, with duplicates removed.
        var all = (primary.spawnedObjects ?? new[] { primary.gameObject })
            .Where(r => r).SelectMany(r => r.GetComponentsInChildren<Unit>()).Distinct().ToList();
        if (!all.Contains(primary))
            all.Insert(0, primary);
        var used = new HashSet<Unit>();
        var assigned = new Unit?[members.Count];
        for (int index = 0; index < members.Count; index++)
        {
            var desired = cursor + facing * members[index].Position;
            // Member 0 always takes the primary. Each other member takes the nearest unused unit
            // with its blueprint, or null if none is left, and that member is then skipped.
            assigned[index] = index == 0 ? primary : all
                .Where(u => u && !used.Contains(u) && u!.unitBlueprint == members[index].Blueprint)
                .OrderBy(u => (u!.transform.position - desired).sqrMagnitude).FirstOrDefault();
            if (assigned[index]) used.Add(assigned[index]!);
        }
        for (int index = 0; index < assigned.Length; index++)
        {
            var unit = assigned[index];
            if (!unit) continue;
            // The unit is shifted by a delta that puts it 0.1 above its floor.
            Move(unit!, Floors[index] + UnityEngine.Vector3.up * 0.1f - unit!.transform.position);
            // Only root objects are moved into the given scene; children follow their parent.
            if (unit!.transform.parent == null)
                SceneManager.MoveGameObjectToScene(unit!.gameObject, scene);
            ArenaBridgeGuidance.Remember(unit!, Floors[index]);
        }
        // Realign formation companions to their owner at the current travel facing.
        foreach (var unit in all)
        {
            if (!unit) continue;
            foreach (var component in unit!.GetComponents<UnityEngine.Component>())
            {
                // Companions are matched by full type name, so that type is never referenced
                // directly.
                if (!component || component!.GetType().FullName != "Tabs.PersistentHealth.Mod.FormationCompanion")
                    continue;
                var owner = AccessTools.Field(component!.GetType(), "Owner")?.GetValue(component) as Unit;
                if (!owner)
                    continue;
                var group = AccessTools.Field(component!.GetType(), "TravelGroup")?.GetValue(component);
                // The group's TravelFacing is used when readable; otherwise the placement facing
                // is used.
                var groupFacing = group == null ? facing
                    : AccessTools.Field(group.GetType(), "TravelFacing")?.GetValue(group) as UnityEngine.Quaternion?
                      ?? facing;
                // The offset from the owner is expressed in the group's facing frame and flattened
                // to the ground plane.
                var local = UnityEngine.Quaternion.Inverse(groupFacing) *
                    (unit!.transform.position - owner!.transform.position);
                local.y = 0f;
                AccessTools.Field(component!.GetType(), "LocalSlot")?.SetValue(component, local);
            }
        }
        // Pushes the moved transforms to physics before any later query or step.
        UnityEngine.Physics.SyncTransforms();
    }

    private static void Move(Unit unit, UnityEngine.Vector3 delta)
        => ArenaMountedBody.Shift(unit, delta);
}
