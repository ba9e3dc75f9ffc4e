/*
 * Decides which colliders a tower-combat projectile flies through and whether sight between an
 * attacker and its target is clear. TowerOf resolves a collider to its tower through an ArenaTower
 * above it or through an ArenaTowerSurface that Bind places. Friendly, AlliedTroop and
 * ThroughShield each judge a single collider, and ProjectilePasses and SightPasses combine them in
 * a fixed order. Trace then asks SightPasses about each ray hit, nearest first, until one blocks.
 */
using Landfall.TABS;
using UnityEngine;

internal static class ArenaFriendlyTowerCombat
{
    /// <summary>
    /// Rolled once per shield and projectile, so about two shots in five pass a given enemy shield.
    /// </summary>
    internal const float ShieldFailChance = 0.40f;

    /// <summary>
    /// Lets TowerOf resolve colliders under the tower's visual and cannon. An existing surface is
    /// reused and repointed, and missing parts are skipped.
    /// </summary>
    internal static void Bind(ArenaTower tower)
    {
        GameObject[] parts = { tower.Visual, tower.Cannon };
        foreach (GameObject part in parts)
        {
            if (part)
            {
                ArenaTowerSurface surface = part.GetComponent<ArenaTowerSurface>();
                if (!surface)
                    surface = part.AddComponent<ArenaTowerSurface>();
                surface.Tower = tower;
            }
        }
    }

    internal static ArenaTower TowerOf(Collider collider)
    {
        if (!collider)
            return null;
        ArenaTower tower = collider.GetComponentInParent<ArenaTower>();
        if (tower)
            return tower;
        ArenaTowerSurface surface = collider.GetComponentInParent<ArenaTowerSurface>();
        return surface ? surface.Tower : null;
    }

    /// <summary>
    /// True only in MelneRen mode, for a living structure of the team: a tower not destroyed, a
    /// live placeable building, or a stationary unit that is not dead. The first kind found
    /// decides.
    /// </summary>
    internal static bool Friendly(Collider collider, Team team)
    {
        if (!MelneRen.Selected || !collider)
            return false;

        ArenaTower tower = TowerOf(collider);
        if (tower)
            return !tower.Destroyed && tower.Unit && tower.Unit.Team == team;

        ArenaPlaceableBuilding placeable =
            collider.GetComponentInParent<ArenaPlaceableBuilding>();
        if (placeable)
            return placeable.Alive && placeable.Unit && placeable.Unit.Team == team;

        Unit unit = collider.GetComponentInParent<Unit>();
        return MelneRenLocal.BuildingKinds.Stationary(unit)
            && unit.data && !unit.data.Dead && unit.Team == team;
    }

    internal static bool AlliedTroop(Collider collider, Team team)
    {
        Unit unit = collider.GetComponentInParent<Unit>();
        return unit && unit.Team == team && !ArenaHealingTargets.IsBuilding(unit);
    }

    /// <summary>
    /// A shield here is a Holdable with Armor whose name contains "shield", held by an enemy. The
    /// roll is cached on the projectile per shield, so repeated contacts reuse it and only a
    /// different shield rolls again.
    /// </summary>
    private static bool ThroughShield(Collider collider, Team team,
        ArenaTowerProjectile permit)
    {
        Holdable held = collider.GetComponentInParent<Holdable>();
        if (!held || !held.GetComponent<Armor>()
            || held.name.IndexOf("shield", System.StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        Unit owner = held.holderData
            ? held.holderData.unit : collider.GetComponentInParent<Unit>();
        if (!owner || owner.Team == team)
            return false;
        if (permit.Shield != held)
        {
            permit.Shield = held;
            permit.ThroughShield = Random.value < ShieldFailChance;
        }
        return permit.ThroughShield;
    }

    /// <summary>
    /// True means the projectile ignores the collider. River barriers always pass, tower
    /// projectiles then apply their shot flags in order, and anything left passes only as a
    /// friendly structure.
    /// </summary>
    internal static bool ProjectilePasses(Collider collider, Team team,
        Component projectile)
    {
        if (!MelneRen.Selected || !projectile || !collider)
            return false;
        if (collider.GetComponent<ArenaRiverBarrier>())
            return true;
        ArenaTowerProjectile actual = projectile.GetComponentInParent<ArenaTowerProjectile>();
        if (actual)
        {
            if (actual.Shot.ThroughAllTowers && (TowerOf(collider)
                || collider.GetComponent<ArenaRooftopBarrier>()))
                return true;
            if (actual.Shot.ThroughAllies && AlliedTroop(collider, team))
                return true;
            if (ThroughShield(collider, team, actual))
                return true;
            // Through-buildings shots pass every building except the one they aim at, checked both
            // for placeable buildings and for stationary units.
            ArenaPlaceableBuilding hitBuilding = actual.Shot.ThroughBuildings
                ? collider.GetComponentInParent<ArenaPlaceableBuilding>() : null;
            if (hitBuilding
                && hitBuilding != actual.Shot.BuildingTarget)
                return true;
            Unit hitBuildingUnit = actual.Shot.ThroughBuildings
                ? collider.GetComponentInParent<Unit>() : null;
            if (MelneRenLocal.BuildingKinds.Stationary(hitBuildingUnit)
                && hitBuildingUnit != actual.Shot.LocalBuildingTarget)
                return true;
        }
        return Friendly(collider, team);
    }

    internal static bool TryProjectileTeam(Component projectile, out Team team)
    {
        // The team is assigned before any check, so callers should read it only when the result is
        // true, which needs a Red or Blue holder.
        team = Team.Red;
        if (!MelneRen.Selected || !projectile)
            return false;
        TeamHolder holder = projectile.GetComponentInParent<TeamHolder>();
        if (!holder)
            return false;
        team = holder.team;
        return team == Team.Red || team == Team.Blue;
    }

    /// <summary>
    /// With a tower, any collider resolving to it is a hit. Otherwise the collider's unit must be
    /// the target, and with neither given nothing counts.
    /// </summary>
    private static bool TargetHit(Collider collider, ArenaTower tower, Unit target)
    {
        if (!tower)
            return target && collider.GetComponentInParent<Unit>() == target;
        return TowerOf(collider) == tower;
    }

    internal static bool TowerShooter(Unit unit)
    {
        return unit && (ArenaTowerDefender.Is(unit)
            || unit.GetComponent<ArenaTower>());
    }

    private static bool SightPasses(Collider collider, Unit attacker, bool allTowers,
        Unit target, bool structuresOnly)
    {
        // True means the collider does not block; the attacker's own colliders never do.
        if (collider.GetComponentInParent<Unit>() == attacker)
            return true;
        if (MelneRen.Selected && collider.GetComponent<ArenaRiverBarrier>())
            return true;
        // Lock sight only concerns structures, so units that are not stationary and not part of a
        // tower or placeable building never block it.
        if (structuresOnly && !TowerOf(collider)
            && !collider.GetComponentInParent<ArenaPlaceableBuilding>())
        {
            Unit positioner = collider.GetComponentInParent<Unit>();
            if (positioner && !MelneRenLocal.BuildingKinds.Stationary(positioner))
                return true;
        }
        // && binds tighter than ||, so friendly structures pass for every attacker, while towers
        // and rooftop barriers pass only for tower defenders.
        if (allTowers && (TowerOf(collider)
            || collider.GetComponent<ArenaRooftopBarrier>())
            || Friendly(collider, attacker.Team))
            return true;
        if (MelneRen.Selected && AlliedTroop(collider, attacker.Team))
            return true;
        if (MelneRen.Selected && TowerShooter(attacker)
            && (collider.GetComponentInParent<ArenaPlaceableBuilding>()
            || MelneRenLocal.BuildingKinds.Stationary(
                collider.GetComponentInParent<Unit>())))
            return !target || collider.GetComponentInParent<Unit>() != target;
        return false;
    }

    internal static bool ClearSight(Unit attacker, Vector3 from, Vector3 to,
        int mask, ArenaTower tower = null, Unit target = null)
    {
        return Trace(attacker, from, to, mask, tower, target, false);
    }

    /// <summary>
    /// Differs from ClearSight only in letting mobile units through.
    /// </summary>
    internal static bool ClearLockSight(Unit attacker, Vector3 from, Vector3 to,
        int mask, ArenaTower tower, Unit target)
    {
        return Trace(attacker, from, to, mask, tower, target, true);
    }

    private static bool Trace(Unit attacker, Vector3 from, Vector3 to, int mask,
        ArenaTower tower, Unit target, bool structuresOnly)
    {
        if (MelneRen.Selected && attacker
            && attacker.GetComponent<ArenaPlaceableBuilding>())
            mask |= LayerMask.GetMask("Default");
        bool allTowers = MelneRen.Selected && ArenaTowerDefender.Is(attacker);
        Vector3 delta = to - from;
        // With a tower target the ray runs 0.15 past the aim point, so it still reaches the
        // tower's collider.
        float distance = delta.magnitude + (tower ? 0.15f : 0f);
        if (distance <= 0.0001f)
            return true;
        // If nothing is hit, sight is clear. If the nearest hit blocks, it decides alone, by
        // whether it is the target.
        if (!Physics.Raycast(from, delta, out RaycastHit first, distance, mask,
            QueryTriggerInteraction.Ignore))
            return true;
        if (!SightPasses(first.collider, attacker, allTowers, target, structuresOnly))
            return TargetHit(first.collider, tower, target);
        // The nearest hit passed, so all hits are walked in order of distance; sorting is needed
        // because RaycastAll returns them in no set order. Example: if an allied troop at 3 m
        // passes and an enemy tower at 10 m does not, TargetHit on that tower gives the answer.
        RaycastHit[] hits = Physics.RaycastAll(from, delta, distance,
            mask, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
            if (!SightPasses(hit.collider, attacker, allTowers, target, structuresOnly))
                return TargetHit(hit.collider, tower, target);
        return true;
    }
}
