/*
 * Every 0.2 seconds Apply rebuilds a list of arena tower and placed-building colliders, then makes
 * Unity physics ignore contact between those colliders and the held items and arm bones of
 * eligible units in the given scene. A hash of the wall colliders' instance IDs detects when the
 * wall set has changed, and a change makes every already-tracked eligible unit be reprocessed at
 * once. Otherwise a unit is first handled one second after it is seen and then every three
 * seconds, with its next time kept in the due dictionary. Pass decides, wall by wall, whether a
 * collider may go through.
 */
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

internal sealed class ArenaWeaponPassage
{
    /// <summary>
    /// A collider that units may be let through, with its owner's team; Damage marks tower damage
    /// colliders and building colliders, which melee gear of other teams still hits.
    /// </summary>
    private struct Wall
    {
        internal Collider Collider;
        internal Team Team;
        internal bool Damage;
    }
    private const float FirstPair = 1f, Recheck = 3f;
    /// <summary>
    /// Compared case-insensitively against rigidbody names after any trailing "(...)" suffix is cut
    /// off.
    /// </summary>
    private static readonly HashSet<string> armRigs = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "Arm_Left", "Arm_Right", "Elbow_Left", "Elbow_Right", "Hand_Left", "Hand_Right"
    };
    /// <summary>
    /// Maps each unit to the time of its next pass; entries for destroyed units are pruned on each
    /// Apply.
    /// </summary>
    private readonly Dictionary<Unit, float> due = new Dictionary<Unit, float>();
    private readonly List<Unit> gone = new List<Unit>();
    private readonly List<Wall> walls = new List<Wall>();
    private readonly List<Collider> found = new List<Collider>();
    private readonly List<Holdable> held = new List<Holdable>();
    /// <summary>
    /// Hash of the previous wall set, compared against the new one to spot changes.
    /// </summary>
    private int signature;
    private float next;

    internal void Apply(System.Collections.Generic.IEnumerable<ArenaTower> towers, Scene scene)
    {
        // Throttle: the work runs at most once per 0.2 seconds of game time.
        if (Time.time < next)
            return;
        next = Time.time + 0.2f;
        walls.Clear();
        var hash = 0;
        foreach (var tower in towers)
        {
            if (!tower || tower.Destroyed || !tower.Unit)
                continue;
            Add(tower.DamageCollider, tower.Unit.Team, true, ref hash);
            // Visual and cannon colliders are non-damage walls, so every unit's gear passes them.
            foreach (var part in new[] { tower.Visual, tower.Cannon })
            {
                if (!part)
                    continue;
                part.GetComponentsInChildren(true, found);
                foreach (var collider in found)
                    Add(collider, tower.Unit.Team, false, ref hash);
            }
        }
        foreach (var defense in ArenaPlaceableBuilding.Active)
        {
            if (!defense || !defense.Unit)
                continue;
            // Building colliders under a Holdable are skipped so that a building's own weapon is
            // not treated as a wall.
            defense.GetComponentsInChildren(true, found);
            foreach (var collider in found)
                if (!collider.GetComponentInParent<Holdable>())
                    Add(collider, defense.Unit.Team, true, ref hash);
        }
        // Mixing in the count tells an empty set apart from the others; for example, IDs 5 and 7
        // give 5, then 5*31+7 = 162, then 162*31+2 = 5024.
        hash = hash * 31 + walls.Count;
        var changed = hash != signature;
        signature = hash;
        // Dead keys are collected first because the dictionary cannot be changed while it is being
        // enumerated.
        gone.Clear();
        foreach (var item in due)
            if (!item.Key)
                gone.Add(item.Key);
        foreach (var unit in gone)
            due.Remove(unit);
        if (walls.Count == 0)
            return;
        var all = World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits();
        if (all == null)
            return;
        foreach (var unit in all)
        {
            if (!unit || unit.gameObject.scene != scene || ArenaPreviewNative.IsSample(unit))
                continue;
            if (ArenaTowerDefender.Is(unit) || unit.GetComponent<ArenaTower>() || ArenaHealingTargets.IsBuilding(unit) || !unit.data || unit.data.Dead)
                continue;
            // A newly seen unit is only scheduled here, so its first pass comes one second later.
            if (!due.TryGetValue(unit, out var next))
            {
                due[unit] = Time.time + FirstPair;
                continue;
            }
            else if (!changed && Time.time < next)
                continue;
            else
                due[unit] = Time.time + Recheck;
            // Collects every Holdable in the unit's hierarchy, inactive ones included, into the
            // shared list.
            unit.GetComponentsInChildren(true, held);
            foreach (var item in held)
                if (item)
                    Separate(item, unit.Team);
            // Units that ArenaIceGiantTowerPassage reports keep their arm collisions.
            if (!ArenaIceGiantTowerPassage.Is(unit))
                Arms(unit);
        }
    }

    private void Add(Collider collider, Team team, bool damage, ref int sum)
    {
        if (!collider || collider.isTrigger)
            return;
        walls.Add(new Wall { Collider = collider, Team = team, Damage = damage });
        // This is the same rolling hash with multiplier 31 as the count step, so the order of
        // towers and colliders affects the result.
        sum = sum * 31 + collider.GetInstanceID();
    }

    /// <summary>
    /// Non-melee gear passes every wall. Melee gear passes non-damage walls, and damage walls only
    /// of its own team, so it still strikes enemy towers and buildings.
    /// </summary>
    private bool Pass(Wall wall, Team team, bool melee) =>
        wall.Collider && (!melee || !wall.Damage || wall.Team == team);

    private void Separate(Holdable item, Team team)
    {
        // An item counts as melee only when it has a MeleeWeapon and no RangeWeapon anywhere below
        // it.
        var melee = item.GetComponentInChildren<MeleeWeapon>(true) && !item.GetComponentInChildren<RangeWeapon>(true);
        item.GetComponentsInChildren(true, found);
        foreach (var collider in found)
        {
            if (!collider || collider.isTrigger)
                continue;
            // GetIgnoreCollision is checked first so that pairs already ignored are not set again.
            foreach (var wall in walls)
                if (Pass(wall, team, melee) && !Physics.GetIgnoreCollision(collider, wall.Collider))
                    Physics.IgnoreCollision(collider, wall.Collider, true);
        }
    }

    private void Arms(Unit unit)
    {
        // Arms use the unit's overall attack type, not that of any single item.
        var melee = !ArenaCombatWeapons.HasRangedAttack(unit);
        unit.GetComponentsInChildren(true, found);
        foreach (var collider in found)
        {
            // Held-item colliders are left to Separate, and only colliders with a rigidbody can be
            // bones.
            if (!collider || collider.isTrigger || collider.GetComponentInParent<Holdable>())
                continue;
            var body = collider.attachedRigidbody;
            if (!body)
                continue;
            // For example, a body named "Hand_Left (1)" becomes "Hand_Left".
            var name = body.name;
            var paren = name.IndexOf('(');
            if (paren >= 0)
                name = name.Substring(0, paren).TrimEnd();
            // The parent Unit check drops bones that belong to a unit nested inside this one.
            if (!armRigs.Contains(name) || collider.GetComponentInParent<Unit>() != unit)
                continue;
            foreach (var wall in walls)
                if (Pass(wall, unit.Team, melee) && !Physics.GetIgnoreCollision(collider, wall.Collider))
                    Physics.IgnoreCollision(collider, wall.Collider, true);
        }
    }
}
