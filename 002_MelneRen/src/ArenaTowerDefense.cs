/*
 * Each physics step, this component picks a target for a tower and turns its two defenders'
 * positions into patrol headings and speeds, which other code reads through Speed and Heading by
 * slot. Attach creates one controller per tower, links it as the tower's Defense and builds a
 * hierarchy of invisible box barriers around the rooftop deck. The speeds are zeroed at the start
 * of every step, so any unmet condition leaves both defenders at rest. Stop clears the target,
 * restores peer collisions and destroys the barriers, and OnDestroy also removes the defenders.
 */
using HarmonyLib;
using Landfall.TABS;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

/// <summary>
/// Within each Unity event phase, this runs after scripts that keep the default order of 0.
/// </summary>
[DefaultExecutionOrder(850)]
internal sealed class ArenaTowerDefense : MonoBehaviour
{
    /// <summary>
    /// Indexed by defender slot 0 or 1 and rewritten in every FixedUpdate.
    /// </summary>
    private readonly float[] speeds = new float[2];
    private readonly Vector3[] headings = new Vector3[2];
    /// <summary>
    /// Apply is called from RefreshCollisions, and Restore from Stop.
    /// </summary>
    private readonly ArenaRooftopPeerCollisions peers = new ArenaRooftopPeerCollisions();
    private GameObject guards;

    internal ArenaTower Owner { get; private set; }
    internal Unit Target { get; private set; }
    internal Vector3 Center { get; private set; }
    internal float DeckY { get; private set; }
    internal ArenaPairedPatrol Patrol { get; private set; }

    /// <summary>
    /// Returns the tower's existing controller if it has one. The patrol belt is the smaller
    /// horizontal extent minus 1.2, but never below 0.4. For example, extents of 3 and 2.5 give
    /// 1.3, and extents of 1 give -0.2, which is clamped to 0.4.
    /// </summary>
    internal static ArenaTowerDefense Attach(ArenaTower owner, float deck)
    {
        if (owner.Defense) return owner.Defense;
        var defense = owner.gameObject.AddComponent<ArenaTowerDefense>();
        defense.Owner = owner;
        defense.DeckY = deck;
        var center = owner.BodyBounds.center;
        center.y = deck;
        defense.Center = center;
        // This cage wall is inside the silhouette, and the body fills almost
        // the whole deck. Patrols stay on its separate narrower rooftop belt.
        defense.Patrol = new ArenaPairedPatrol(Mathf.Max(0.4f,
            Mathf.Min(owner.BodyBounds.extents.x, owner.BodyBounds.extents.z) - 1.2f));
        owner.Defense = defense;
        defense.CreateGuards();
        return defense;
    }

    /// <summary>
    /// Converts the patrol's XZ offset into a world point at deck height.
    /// </summary>
    internal Vector3 Goal(int slot)
    {
        var goal = Patrol.Goal(slot);
        return Center + new Vector3(goal.X, 0, goal.Z);
    }

    internal float Speed(int slot) => speeds[slot];

    internal Vector3 Heading(int slot) => headings[slot];

    internal void RefreshCollisions() =>
        peers.Apply(Owner.Defenders[0]?.Actor, Owner.Defenders[1]?.Actor);

    /// <summary>
    /// Gives the main rig's horizontal offset from the deck center; height is dropped.
    /// </summary>
    private ArenaPairedPatrol.Point Position(ArenaTowerDefender defender)
    {
        var relative = defender.Actor.data.mainRig.position - Center;
        return new ArenaPairedPatrol.Point(relative.x, relative.z);
    }

    // The native ready loop turns the actor to its movement vector after the
    // command is written. Do not idle an otherwise ready defender while that
    // turn is in progress; native dodge/projectile actions still veto movement.
    private bool Facing(ArenaTowerDefender defender, int slot) =>
        Vector3.Angle(defender.Actor.Input.Direction.forward, headings[slot]) < 25f;

    /// <summary>
    /// A boulder block returns before Target is recomputed, so the previous target is kept; the
    /// first guard instead clears it. Both defenders must be ready, or nothing advances.
    /// </summary>
    private void FixedUpdate()
    {
        speeds[0] = speeds[1] = 0f;
        if (!Owner || Owner.Destroyed || !Owner.Ready || !MelneRen.Selected)
        { Target = null; return; }
        if (ArenaBoulderStatus.Blocks(Owner.Unit)) return;
        Target = ArenaTowerTargets.Find(Owner, Target, ArenaTowerCombatPolicy.PrincessRange);
        var first = Owner.Defenders[0];
        var second = Owner.Defenders[1];
        if (!first || !second || !first.ReadyToDefend || !second.ReadyToDefend) return;
        var a = Position(first);
        var b = Position(second);
        bool idle = !Target;
        Patrol.Advance(a, b, idle);
        var aHeading = Patrol.Heading(a, 0);
        var bHeading = Patrol.Heading(b, 1);
        headings[0] = new Vector3(aHeading.X, 0, aHeading.Z);
        headings[1] = new Vector3(bHeading.X, 0, bHeading.Z);
        Patrol.Speeds(a, b, idle, Facing(first, 0), Facing(second, 1),
            out speeds[0], out speeds[1]);
    }

    /// <summary>
    /// With safe = smaller extent - 0.35, an extent of 2 gives safe = 1.65. That makes a 3.3 by 3.3
    /// floor slab whose top sits at deck height, with walls at ±1.65 that are 3.66 long, 3.6 tall
    /// and span from -0.2 to 3.4 above the deck. The extra 0.36 in length closes the corners.
    /// </summary>
    private void CreateGuards()
    {
        guards = new GameObject("Arena rooftop safety");
        // The world position is kept on reparenting, then set explicitly to the deck center.
        guards.transform.SetParent(Owner.Visual.transform, true);
        guards.transform.position = Center;
        float safe = Mathf.Min(Owner.BodyBounds.extents.x, Owner.BodyBounds.extents.z) - 0.35f;
        Guard("floor", new Vector3(0, -0.12f, 0), new Vector3(safe * 2, 0.24f, safe * 2));
        for (int side = -1; side <= 1; side += 2)
        {
            Guard("front/back", new Vector3(side * safe, 1.6f, 0), new Vector3(0.18f, 3.6f, safe * 2 + 0.36f));
            Guard("sides", new Vector3(0, 1.6f, side * safe), new Vector3(safe * 2 + 0.36f, 3.6f, 0.18f));
        }
    }

    /// <summary>
    /// Adds one child barrier with a box collider of the given size at a local offset from the
    /// guard root.
    /// </summary>
    private void Guard(string name, Vector3 offset, Vector3 size)
    {
        var go = new GameObject("Rooftop invisible " + name) { layer = 2 };
        go.transform.SetParent(guards.transform, false);
        go.transform.localPosition = offset;
        go.AddComponent<ArenaRooftopBarrier>();
        var collider = go.AddComponent<BoxCollider>();
        collider.size = size;
    }

    /// <summary>
    /// Nulling guards means a repeated call skips the destroy.
    /// </summary>
    internal void Stop()
    {
        speeds[0] = speeds[1] = 0f;
        Target = null;
        peers.Restore();
        if (guards) { Destroy(guards); guards = null; }
    }

    private void OnDestroy()
    {
        Stop();
        if (Owner)
            foreach (var defender in Owner.Defenders) if (defender) defender.Remove();
    }
}
