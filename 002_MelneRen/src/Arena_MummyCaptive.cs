/*
 * Freezes a unit and every live unit tied to it into one rigid captive that can be moved, scaled,
 * tilted and hidden, then either released or killed. Capture adds the component and runs Begin,
 * which collects the group, switches off AI, input, fall damage and colliders, makes every body
 * kinematic and records each body's pose relative to a feet-and-yaw anchor. Place rebuilds all
 * bodies from those recorded poses, and Hide turns off renderers and health bars. Release restores
 * the saved states and gives a hop velocity, while Died kills the other members. A static set
 * tracks every captured unit for Is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

internal sealed class ArenaMummyCaptive : MonoBehaviour
{
    /// <summary>
    /// Checks the count first so an empty set skips the hash lookup.
    /// </summary>
    internal static bool Is(Unit unit) => unit && all.Count > 0 && all.Contains(unit);
    internal Unit Unit { get; private set; }
    internal ArenaMummyCoffin Owner;
    internal float Height { get; private set; }
    internal float HalfWidth { get; private set; }
    internal Vector3 Feet { get; private set; }
    internal float Fit { get; private set; } = 1f;

    private Unit[] members;
    private bool[] fallDamage;
    private Rigidbody[] bodies;
    private bool[] kinematic;
    private Vector3[] localPositions;
    private Quaternion[] localRotations;
    private Collider[] colliders;
    private bool[] colliderStates;
    private Renderer[] renderers;
    private bool[] rendererStates;
    private Vector3 rootScale;
    private bool hidden;
    private bool released;
    /// <summary>
    /// Filled on the first StartYaw read and fixed from then on.
    /// </summary>
    private float? startYaw;
    private readonly List<GameObject> bars = new List<GameObject>();
    /// <summary>
    /// Shared by all captives; Forget removes entries and Clear empties it.
    /// </summary>
    private static readonly HashSet<Unit> all = new HashSet<Unit>();

    internal static ArenaMummyCaptive Capture(Unit unit, ArenaMummyCoffin owner)
    {
        var capture = unit.gameObject.AddComponent<ArenaMummyCaptive>();
        capture.Unit = unit;
        capture.Owner = owner;
        capture.Begin();
        return capture;
    }

    /// <summary>
    /// Breadth-first gather: the list grows while the index loop walks it, so newly added units are
    /// searched too. The seen set stops duplicates and cycles. Only living units whose
    /// ArenaMountedBody.Root is the starting unit are added, though the starting unit itself is
    /// always included.
    /// </summary>
    internal static List<Unit> Group(Unit unit)
    {
        var group = new List<Unit>{unit}; var seen = new HashSet<Unit>{unit};
        void add(Unit u) { if (u && u.data && !u.data.Dead && ArenaMountedBody.Root(u) == unit && seen.Add(u)) group.Add(u); }
        for (int index = 0; index < group.Count; index++)
        {
            var current = group[index];
            foreach (var child in current.GetComponentsInChildren<Unit>(true)) add(child);
            foreach (var child in current.spawnedObjects ?? Array.Empty<GameObject>()) if (child) foreach (var unitChild in child.GetComponentsInChildren<Unit>(true)) add(unitChild);
            var holder = current.GetComponent<RiderHolder>();
            if (holder && holder.riders != null) foreach (var rider in holder.riders) if (rider) foreach (var child in rider.GetComponentsInChildren<Unit>(true)) add(child);
        }
        return group;
    }

    /// <summary>
    /// Walks up the parent chain to the nearest Unit, returning null if there is none.
    /// </summary>
    private static Unit OwnerOf(Component component)
    {
        for (var t = component.transform; t; t = t.parent) { var u = t.GetComponent<Unit>(); if (u) return u; }
        return null;
    }

    private void Begin()
    {
        members = Group(Unit).ToArray(); var set = new HashSet<Unit>(members);
        fallDamage = new bool[members.Length];
        for (var i = 0; i < members.Length; i++)
        {
            // Members join the static set before anything else, so Is reports them at once. Their
            // AI is paused and their input zeroed.
            var member = members[i]; all.Add(member); member.api?.SetActive(false); if (member.Input) member.Input.inputDirection = Vector3.zero;
            // Saved by index, matching members, so Release can hand each flag back.
            fallDamage[i] = member.data.takeFallDamage; member.data.takeFallDamage = false;
        }
        var roots = members.SelectMany(ArenaDeploymentCollision.Roots).Where(r => r).Distinct().ToArray();
        // Keeps components that belong to no unit or to a group member, so parts of unrelated
        // units nested under these roots stay untouched.
        bool own(Component c) { var u = OwnerOf(c); return !u || set.Contains(u); }
        bodies = roots.SelectMany(r => r.GetComponentsInChildren<Rigidbody>(true)).Where(own).Distinct().ToArray();
        colliders = roots.SelectMany(r => r.GetComponentsInChildren<Collider>(true)).Where(own).Distinct().ToArray();
        renderers = roots.SelectMany(r => r.GetComponentsInChildren<Renderer>(true)).Where(own).Distinct().ToArray();
        // The bounds start as a point at the rig and are replaced by the first body renderer's
        // bounds. With no such renderer, Height clamps to 0.4 and HalfWidth to 0.15.
        var bounds = new Bounds(Unit.data.mainRig.position, Vector3.zero); bool have = false;
        foreach (var renderer in renderers) if (Body(renderer)) { if (!have) { bounds = renderer.bounds; have = true; } else bounds.Encapsulate(renderer.bounds); }
        Height = Mathf.Clamp(bounds.size.y, 0.4f, 12f); HalfWidth = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z), 0.15f, 6f);
        Feet = new Vector3(Unit.data.mainRig.position.x, bounds.min.y, Unit.data.mainRig.position.z);
        // Scale that fits the captive into a height of 2.6. For example, a height of 5.2 gives
        // 0.5, a height of 2 gives 1.3 clamped to 1, and a height of 12 gives about 0.22 clamped
        // to 0.25.
        Fit = Mathf.Clamp(2.6f / Height, 0.25f, 1f);
        rootScale = transform.localScale;
        kinematic = new bool[bodies.Length]; localPositions = new Vector3[bodies.Length]; localRotations = new Quaternion[bodies.Length];
        // Body poses are stored relative to the feet and the current facing at unit scale, so
        // Place can rebuild them at any location, yaw, pitch and scale.
        var anchor = Anchor(Feet, Yaw()); var inverse = anchor.inverse;
        for (var i = 0; i < bodies.Length; i++)
        {
            var body = bodies[i]; if (!body) continue;
            kinematic[i] = body.isKinematic;
            // Motion is cleared before the switch to kinematic so nothing carries over when the
            // body is released.
            if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            body.isKinematic = true;
            localPositions[i] = inverse.MultiplyPoint3x4(body.position);
            localRotations[i] = Quaternion.Inverse(anchor.rotation) * body.rotation;
        }
        colliderStates = colliders.Select(c => c && c.enabled).ToArray();
        foreach (var collider in colliders) if (collider) collider.enabled = false;
        foreach (var member in members) SetTag(member, false);
    }

    /// <summary>
    /// Counts only visible, active body meshes. It excludes particles, trails, lines, weapons and
    /// projectiles, so bounds reflect the unit's body alone.
    /// </summary>
    internal static bool Body(Renderer r) => r && r.enabled && r.gameObject.activeInHierarchy && r is not ParticleSystemRenderer && r is not TrailRenderer && r is not LineRenderer && !r.GetComponentInParent<Weapon>() && !r.GetComponentInParent<ProjectileHit>() && !r.GetComponentInParent<Rigidbody>()?.GetComponent<ProjectileHit>();

    private float Yaw()
    {
        var v = Unit.data.mainRig.transform.forward; v.y = 0;
        // When the rig faces almost straight up or down, the flattened forward vector is tiny and
        // the yaw falls back to 0.
        return v.sqrMagnitude > 0.01f ? Quaternion.LookRotation(v).eulerAngles.y : 0;
    }
    internal float StartYaw => startYaw ?? (startYaw = Yaw()).Value;
    private static Matrix4x4 Anchor(Vector3 feet, float yaw) => Matrix4x4.TRS(feet, Quaternion.Euler(0, yaw, 0), Vector3.one);

    /// <summary>
    /// Applies yaw, then pitch, around the feet. Stored local positions are scaled, but rotations
    /// are not. The root's localScale is scaled as well, and both the rigidbody and the transform
    /// are set so the new pose shows immediately.
    /// </summary>
    internal void Place(Vector3 feet, float yaw, float pitch, float scale)
    {
        // Does nothing once released or when the leader is gone.
        if (released || !Unit || !Unit.data) return;
        var target = Matrix4x4.TRS(feet, Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(pitch, 0, 0), Vector3.one * scale);
        if (Unit.transform.localScale != rootScale * scale) Unit.transform.localScale = rootScale * scale;
        for (var i = 0; i < bodies.Length; i++)
        {
            if (!bodies[i]) continue;
            var position = target.MultiplyPoint3x4(localPositions[i]);
            var rotation = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(pitch, 0, 0) * localRotations[i];
            bodies[i].position = position; bodies[i].rotation = rotation;
            bodies[i].transform.SetPositionAndRotation(position, rotation);
        }
    }

    internal void Hide()
    {
        if (hidden || released) return;
        hidden = true;
        // Renderer states are saved at hide time; Release restores them only if Hide ran.
        rendererStates = renderers.Select(r => r && r.enabled).ToArray();
        foreach (var renderer in renderers) if (renderer) renderer.enabled = false;
        foreach (var member in members) if (member) member.SetHealthBarActive(false);
        // Scans the whole scene for health bars. Only active bars of members are switched off and
        // remembered.
        foreach (var holder in UnityEngine.Object.FindObjectsOfType<ArenaHealthbarFacing>())
            if (holder && holder.Unit && members.Contains(holder.Unit) && holder.gameObject.activeSelf) { holder.gameObject.SetActive(false); bars.Add(holder.gameObject); }
    }

    internal void Release(Vector3 feet, float yaw, Vector3 hop)
    {
        // State is restored only while the leader is alive; otherwise the captive is just dropped
        // from the set and destroyed.
        if (released) return;
        if (Unit && Unit.data && !Unit.data.Dead)
        {
            // A pitch of 0 and a scale of 1 put the root back to its original size and upright.
            Place(feet, yaw, 0, 1);
            // Only bodies that were not kinematic before capture get the hop velocity.
            for (var i = 0; i < bodies.Length; i++) if (bodies[i]) { bodies[i].isKinematic = kinematic[i]; if (!kinematic[i]) { bodies[i].velocity = hop; bodies[i].angularVelocity = Vector3.zero; } }
            for (var i = 0; i < colliders.Length; i++) if (colliders[i]) colliders[i].enabled = colliderStates[i];
            if (rendererStates != null) for (var i = 0; i < renderers.Length; i++) if (renderers[i]) renderers[i].enabled = rendererStates[i];
            // The list is cleared after the loop, whether or not any bar was reactivated.
            foreach (var bar in bars) if (bar) bar.SetActive(true); bars.Clear();
            for (var i = 0; i < members.Length; i++)
            {
                var member = members[i]; if (!member || !member.data || member.data.Dead) continue;
                member.SetHealthBarActive(true); SetTag(member, true); member.api?.SetActive(true);
                // Fall damage is handed back one second later by ArenaMummyFallDamage, so the hop
                // landing does not hurt.
                member.gameObject.AddComponent<ArenaMummyFallDamage>().Value = fallDamage[i];
            }
            ArenaBridgeGuidance.Remember(Unit, feet);
        }
        released = true; Forget(); Destroy(this);
    }

    /// <summary>
    /// Hides the group and kills every other living member; the leader is skipped. Bodies stay
    /// kinematic and colliders stay off.
    /// </summary>
    internal void Died()
    {
        if (released) return;
        Hide(); released = true; Forget();
        foreach (var member in members)
        {
            if (!member || member == Unit || !member.data || member.data.Dead || !member.data.healthHandler) continue;
            member.data.health = 0;
            member.data.healthHandler.Die(null);
        }
        Destroy(this);
    }

    private void Forget()
    {
        // Both the members and the leader are removed, because the leader may be dead and so
        // absent from members.
        if (members != null) foreach (var member in members) if (member) all.Remove(member);
        if (Unit) all.Remove(Unit);
    }

    /// <summary>
    /// With present false, removes UnitTag, clears the unit's own target and clears any team unit's
    /// target that points at it. With present true, only UnitTag is re-added. Returns early when no
    /// live entity exists.
    /// </summary>
    internal static void SetTag(Unit unit, bool present)
    {
        var gameObjectEntity = unit ? unit.GetComponent<GameObjectEntity>() : null;
        if (!gameObjectEntity || gameObjectEntity.EntityManager == null || !gameObjectEntity.EntityManager.Exists(gameObjectEntity.Entity)) return;
        var manager = gameObjectEntity.EntityManager;
        if (!present)
        {
            if (manager.HasComponent<global::Landfall.TABS.AI.Components.Tags.UnitTag>(gameObjectEntity.Entity))
                manager.RemoveComponent<global::Landfall.TABS.AI.Components.Tags.UnitTag>(gameObjectEntity.Entity);
            if (manager.HasComponent<global::Landfall.TABS.AI.Components.Tags.HasTargetTag>(gameObjectEntity.Entity))
                manager.SetComponentData(gameObjectEntity.Entity, new global::Landfall.TABS.AI.Components.Tags.HasTargetTag { Target = Entity.Null });
            var teams = Unity.Entities.World.Active?.GetExistingManager<global::Landfall.TABS.AI.Systems.TeamSystem>();
            if (teams != null) foreach (var teamUnit in teams.GetAllUnits()) {
                var teamEntity = teamUnit ? teamUnit.GetComponent<GameObjectEntity>() : null;
                if (teamEntity && manager.Exists(teamEntity.Entity) && manager.HasComponent<global::Landfall.TABS.AI.Components.Tags.HasTargetTag>(teamEntity.Entity)
                    && manager.GetComponentData<global::Landfall.TABS.AI.Components.Tags.HasTargetTag>(teamEntity.Entity).Target == gameObjectEntity.Entity)
                    manager.SetComponentData(teamEntity.Entity, new global::Landfall.TABS.AI.Components.Tags.HasTargetTag { Target = Entity.Null });
            }
        }
        else
        {
            if (!manager.HasComponent<global::Landfall.TABS.AI.Components.Tags.UnitTag>(gameObjectEntity.Entity)) manager.AddComponent(gameObjectEntity.Entity, typeof(global::Landfall.TABS.AI.Components.Tags.UnitTag));
        }
    }

    /// <summary>
    /// Keeps the static set accurate if the component is destroyed without Release or Died.
    /// </summary>
    private void OnDestroy() { if (!released) Forget(); }
    internal static void Clear() => all.Clear();
}

/// <summary>
/// Holds fall damage off for one second of fixed time, then writes Value back and removes itself.
/// </summary>
internal sealed class ArenaMummyFallDamage : MonoBehaviour
{
    internal bool Value;
    private float age;
    private void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        if (age >= 1)
        {
            var u = GetComponent<Unit>(); if (u && u.data) u.data.takeFallDamage = Value;
            Destroy(this);
        }
    }
}
