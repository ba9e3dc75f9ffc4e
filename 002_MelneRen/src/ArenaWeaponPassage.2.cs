/*
 * Lets units' held items pass through arena towers and placeable buildings by switching off
 * physics collisions. At most every 0.2 s, Apply gathers solid tower and building colliders as
 * team-tagged walls and separates each held item not yet handled. A signature over the walls
 * decides when handled items are processed again.
 */
using System.Collections.Generic;
using UnityEngine;

internal sealed class ArenaWeaponPassage
{
    /// <summary>
    /// found is reused for tower parts, building parts and in Separate; Separate runs only after
    /// the wall loops finish.
    /// </summary>
    private readonly HashSet<Holdable> done = new HashSet<Holdable>(); private readonly List<KeyValuePair<Collider, Landfall.TABS.Team>> walls = new List<KeyValuePair<Collider, Landfall.TABS.Team>>(); private readonly List<Collider> found = new List<Collider>(); private readonly List<Holdable> held = new List<Holdable>();
    private int signature; private float next;
    internal void Apply(System.Collections.Generic.IEnumerable<ArenaTower> towers, UnityEngine.SceneManagement.Scene scene)
    {
        if (Time.time < next)
        {
            return;
        }
        next = Time.time + .2f; walls.Clear(); int sum = 0;
        foreach (var tower in towers) { if (tower && !tower.Destroyed && tower.Unit) { Add(tower.DamageCollider, tower.Unit.Team, ref sum); foreach (var part in new[] { tower.Visual, tower.Cannon }) { if (part) { part.GetComponentsInChildren(true, found); foreach (var c in found) { Add(c, tower.Unit.Team, ref sum); } } } } }
        foreach (var building in ArenaPlaceableBuilding.Active) { if (!building || !building.Unit) { continue; } building.GetComponentsInChildren(true, found); foreach (var c in found) { if (!c.GetComponentInParent<Holdable>()) { Add(c, building.Unit.Team, ref sum); } } }
        // An equal signature means the same colliders in the same order, so only destroyed items
        // are pruned; any change clears done and every item is separated again.
        sum = sum * 31 + walls.Count; if (sum != signature) { signature = sum; done.Clear(); } else { done.RemoveWhere(item => !item); } if (walls.Count == 0) { return; }
        var units = Unity.Entities.World.Active?.GetExistingManager<Landfall.TABS.AI.Systems.TeamSystem>()?.GetAllUnits();
        if (units == null) { return; }
        foreach (var unit in units) { if (!unit || unit.gameObject.scene != scene || ArenaPreviewNative.IsSample(unit) || ArenaTowerDefender.Is(unit) || unit.GetComponent<ArenaTower>() || ArenaHealingTargets.IsBuilding(unit)) { continue; } unit.GetComponentsInChildren(true, held); foreach (var holdable in held) { if (holdable && done.Add(holdable)) { Separate(holdable, unit.Team); } } }
    }
    private void Add(Collider collider, Landfall.TABS.Team team, ref int sum)
    {
        if (!collider || collider.isTrigger) { return; }
        walls.Add(new KeyValuePair<Collider, Landfall.TABS.Team>(collider, team)); sum = sum * 31 + collider.GetInstanceID();
    }
    private void Separate(Holdable item, Landfall.TABS.Team team)
    {
        // Melee-only items, with a MeleeWeapon and no RangeWeapon, pass only their own team's
        // walls; every other holdable passes all walls.
        bool meleeWeapon = item.GetComponentInChildren<MeleeWeapon>(true) && !item.GetComponentInChildren<RangeWeapon>(true); item.GetComponentsInChildren(true, found);
        foreach (var collider in found)
        {
            if (!collider || collider.isTrigger) { continue; }
            foreach (var wall in walls)
                if ((!meleeWeapon || wall.Value == team) && wall.Key && Physics.GetIgnoreCollision(collider, wall.Key) == false)
                    Physics.IgnoreCollision(collider, wall.Key, true);
        }
    }
}
